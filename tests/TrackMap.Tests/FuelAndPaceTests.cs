/*
 * Tests replay synthetic race telemetry built by Race, or written out by hand, and check the radio
 * calls and FuelStrategyTracker's text. Race writes three rows per lap, two seconds apart. The
 * first row carries every session column, and later rows carry only time, lap count, sector and
 * fuel or energy cells. Edited rows then mark a lap crossed under a different game phase, and a
 * two-car recording covers pace and fastest-lap calls.
 */
using System.Collections.Generic;
using Xunit;
using static System.FormattableString;

namespace TrackMap.Tests
{
    /// <summary>Fuel strategy and opponent pace calls on recorded sessions.</summary>
    public class FuelAndPaceTests
    {
        /// <summary>
        /// A race of maxLaps laps, one lap every 2 s: each entry is "fuel,energy" at the line (sector 1),
        /// optionally "|fuel,energy" set again at sector 2; sector 3 follows at 1.2 s.
        /// </summary>
        private static string[] Race(int maxLaps, params string[] laps)
        {
            // Only the first row fills the session columns: session 10, phase 5, the given lap
            // limit, track length 5000 and player car id 1 with a 100 s last lap. Later rows leave
            // those cells empty.
            var rows = new List<string> { "time,s.session,s.gamePhase,s.maxLaps,s.trackLength,c0.id,c0.isPlayer,c0.lastLapTime,c0.totalLaps,t.currentSector,t.fuel,t.virtualEnergy" };
            for (int lap = 0; lap < laps.Length; lap++)
            {
                string[] parts = laps[lap].Split('|');
                // For example, entry "8.4,0.9" at lap 2 gives "4,,,,,,,,2,0,8.4,0.9": time 4, two
                // laps done, sector 0, then fuel and energy.
                rows.Add(lap == 0 ? $"0,10,5,{maxLaps},5000,1,1,100,0,0,{parts[0]}" : $"{2 * lap},,,,,,,,{lap},0,{parts[0]}");
                // Invariant formats 2.6 as "2.6" in every culture. A comma decimal separator would
                // split the time across two CSV cells.
                rows.Add(Invariant($"{2 * lap + 0.6},,,,,,,,,1,{(parts.Length > 1 ? parts[1] : "")}"));
                rows.Add(Invariant($"{2 * lap + 1.2},,,,,,,,,2"));
            }
            return rows.ToArray();
        }

        [Fact]
        public void FuelCallsFollowTheTrackerEstimateAtTheLine()
        {
            using (var app = new AppHarness())
            {
                // Fuel drops 3 L and energy 0.05 per lap. The race target follows from these: 3600
                // s over the 100 s lap gives 36 laps, 36 × 3 L is 108 L, and 3 L/lap against
                // 5%/lap gives ratio 0.60.
                app.Replay(Race(10, "14.4,1", "11.4,0.95", "8.4,0.9", "5.4,0.85", "2.4,0.8"));
                app.Load("Dashboard");
                app.RunTo(10.5);

                Assert.Equal(new[]
                {
                    "Pit window is open. We need fuel to reach the finish.",
                    "One more lap, then box.",
                    "Box this lap. Fuel is at the limit.",
                }, app.Radio);
                var fuel = FuelStrategyTracker.Instance;
                Assert.Equal("Fuel is short by approximately 17.1 litres.", fuel.GetFuelAndEnergyStatusText());
                Assert.Equal("For 60 minutes: 36 estimated laps, 109.5 L fuel with reserve, Fuel Ratio 0.60.", fuel.GetRaceTargetText(60));
            }
        }

        /// <summary>
        /// In the first row fuel is refilled to 40 during lap 1. In the second, energy is refilled
        /// to 0.95. Clean laps still use 3 L and 5%, for example 0.925 down to 0.875, so the
        /// estimate must skip the refill lap.
        /// </summary>
        [Theory]
        [InlineData("14.4,1", "11.4,0.95|40,", "38.5,0.9", "35.5,0.85")]
        [InlineData("14.4,0.9", "11.4,0.85|,0.95", "8.4,0.925", "5.4,0.875")]
        public void LapWithARefillIsLeftOutOfTheFuelEstimate(params string[] laps)
        {
            using (var app = new AppHarness())
            {
                app.Replay(Race(0, laps));
                app.Load("Dashboard");
                app.RunTo(6.5);

                Assert.Equal("Fuel 3.00 L/lap, energy 5.00%/lap, fuel ratio 0.60.", FuelStrategyTracker.Instance.GetFuelAndEnergyStatusText());
            }
        }

        [Fact]
        public void LapAfterACrossingUnderYellowIsMeasuredFromThatCrossing()
        {
            using (var app = new AppHarness())
            {
                // Energy stays level, so only the estimate at the line can speak; lap 2 is crossed
                // under full-course yellow and 3 L go every lap, enough for the 15 laps left.
                string[] race = Race(19, "60,1", "57,1", "54,1", "51,1", "48,1");
                // Row 0 is the header and each lap adds three rows, so index 7 is lap 2's line row
                // and index 10 is lap 3's. The rewrites keep time, lap, sector and fuel but also
                // set the phase column.
                race[7] = "4,,6,,,,,,2,0,54,1";
                race[10] = "6,,5,,,,,,3,0,51,1";
                app.Replay(race);
                app.Load("Dashboard");
                app.RunTo(10);

                Assert.Empty(app.Radio);
            }
        }

        [Fact]
        public void OpponentPaceFastestLapAndQualifyingFinishAreCalled()
        {
            using (var app = new AppHarness())
            {
                // The player is second behind car 2. At 1 s both finish lap 1 with 100.5 s against
                // 100 s, which gives the five-tenths call. At 8 s the player's 99 s beats the
                // opponent's best of 99.8 s. At 10.5 s the player's finish status becomes 1.
                app.Replay(
                    "time,s.session,s.gamePhase,s.inRealtime,s.trackLength,c0.id,c0.isPlayer,c0.vehicleClass,c0.place,c0.totalLaps,c0.lapDist,c0.lastLapTime,c0.bestLapTime,c0.finishStatus,c1.id,c1.vehicleClass,c1.place,c1.totalLaps,c1.lapDist,c1.lastLapTime,c1.bestLapTime",
                    "0,5,5,1,5000,1,1,Hypercar,2,0,1000,0,0,0,2,Hypercar,1,0,1100,0,0",
                    "1,,,,,,,,,1,,100.5,100.5,,,,,1,,100,99.8",
                    "8,,,,,,,,,2,,99,99",
                    "10.5,,,,,,,,,,,,,1");
                app.Load("Dashboard");
                // Automatic opponent pace calls are switched on explicitly, after the scene has
                // loaded.
                OpponentPaceRadioController.Instance.SetAutomaticOpponentPaceEnabled(true);
                app.RunTo(13);

                Assert.Equal(new[]
                {
                    "Car ahead was five tenths faster last lap.",
                    "Fastest lap of this session so far.",
                    "That's qualifying complete. Fastest lap of the session. Outstanding job.",
                }, app.Radio);
            }
        }
    }
}
