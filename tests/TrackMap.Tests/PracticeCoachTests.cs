using Xunit;

namespace TrackMap.Tests
{
    /// <summary>The practice coach on the radio, driven by recordings of short practice laps.</summary>
    public class PracticeCoachTests
    {
        private static readonly string[] CoachLines =
        {
            "Front lockup. Brake slightly earlier and release pressure more smoothly.",
            "Brake a little later and carry more entry speed.",
            "Good improvement. four tenths gained in sector 1.",
            "Lap invalid. Keep it within the track limits.",
        };

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void CoachCallsLockupCornerLapSummaryAndInvalidLapOnlyWhenEnabled(bool enabled)
        {
            using (var app = new AppHarness())
            {
                app.Replay(
                    "time,s.session,s.inRealtime,c0.id,c0.isPlayer,c0.totalLaps,c0.lastLapTime,c0.lastSector2,c0.curSector1,c0.curSector2,t.currentSector,c0.lapDist,t.vel,t.brake,t.throttle,fl.patchVelocity,fl.groundVelocity,fl.load",
                    "0,1,1,1,1,0,0,0,0,0,0,500,0 0 60,0,1,0,60,4000",
                    "1,,,,,,,,,,,1000,,1,0,,,",
                    "1.5,,,,,,,,,,,1050,0 0 25,,,,,",
                    "2,,,,,,,,,,,1100,0 0 60,0,1,,,",
                    "3,,,,,,,,,,,3000,,1,0,30,,",
                    "3.5,,,,,,,,,,,3050,0 0 25,,,0,,",
                    "4,,,,,,,,,,,3100,0 0 60,0,1,,,",
                    "5,,,,,1,100,,,,,,,,,,,",
                    "7,,,,,,,,,,,950,,1,0,,,",
                    "7.5,,,,,,,,,,,1000,0 0 20,,,,,",
                    "8,,,,,,,,,,,1100,0 0 60,0,1,,,",
                    "12,,,,,,,,30.2,,1,,,,,,,",
                    "15,,,,,,,,,65.3,2,,,,,,,",
                    "18,,,,,2,100.5,65.3,,,0,,,,,,,",
                    "19,,,,,,,,29.8,,1,,,,,,,",
                    "22,,,,,,,,,64.9,2,,,,,,,",
                    "25,,,,,3,100,64.9,,,0,,,,,,,",
                    "33,,,,,4,-1,,,,,,,,,,,");
                app.Load("Dashboard");
                PracticeCoachController.Instance.SetPracticeCoachEnabled(enabled);
                app.RunTo(35);

                foreach (string line in CoachLines)
                {
                    Assert.Equal(enabled, app.Radio.Contains(line));
                }
            }
        }

        [Fact]
        public void InvalidLapStreakGrowsOnNegativeTimesKeepsOnZeroAndResetsOnValidLap()
        {
            using (var app = new AppHarness())
            {
                app.Replay(
                    "time,s.session,s.inRealtime,c0.id,c0.isPlayer,c0.totalLaps,c0.lastLapTime",
                    "0,1,1,1,1,1,100",
                    "2,,,,,2,-1",
                    "6,,,,,3,0",
                    "10,,,,,4,-1",
                    "14,,,,,5,100",
                    "18,,,,,6,-1");
                app.Load("Dashboard");
                app.RunTo(20);

                Assert.Equal(
                    new[]
                    {
                        "Lap invalid. Keep it within the track limits.",
                        "Another invalid lap. Watch those track limits.",
                        "Lap invalid. Keep it within the track limits.",
                    },
                    app.Radio);
            }
        }

        [Theory]
        [InlineData("99", "1", true)]
        [InlineData("101", "1", false)]
        [InlineData("99", "0", false)]
        public void OnlyAFasterValidLapWithTwoCornersBecomesTheReference(string secondLapTime, string secondCornerBrake, bool secondLapIsReference)
        {
            using (var app = new AppHarness())
            {
                app.Replay(
                    "time,s.session,s.inRealtime,c0.id,c0.isPlayer,c0.totalLaps,c0.lastLapTime,c0.lapDist,t.vel,t.brake,t.throttle",
                    "0,1,1,1,1,0,0,500,0 0 60,0,1",
                    "1,,,,,,,1000,,1,0",
                    "1.5,,,,,,,1050,0 0 25,,",
                    "2,,,,,,,1100,0 0 60,0,1",
                    "3,,,,,,,3000,,1,0",
                    "3.5,,,,,,,3050,0 0 25,,",
                    "4,,,,,,,3100,0 0 60,0,1",
                    "5,,,,,1,100,,,,",
                    "6,,,,,,,1015,,1,0",
                    "6.5,,,,,,,1050,0 0 25,,",
                    "7,,,,,,,1100,0 0 60,0,1",
                    "8,,,,,,,3015,," + secondCornerBrake + ",0",
                    "8.5,,,,,,,3050,0 0 25,,",
                    "9,,,,,,,3100,0 0 60,0,1",
                    "10,,,,,2," + secondLapTime + ",,,,",
                    "11,,,,,,,985,,1,0",
                    "11.5,,,,,,,1050,0 0 25,,",
                    "12,,,,,,,1100,0 0 60,0,1");
                app.Load("Dashboard");
                app.RunTo(14);

                Assert.Equal(secondLapIsReference, app.Radio.Contains("You can brake a little later into this section."));
            }
        }
    }
}
