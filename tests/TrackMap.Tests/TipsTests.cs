/*
 * Drives the tip analysis with a replayed recording of braking zones and reads the per-turn
 * context text. Corner builds three rows per braking zone and Row formats one row, filling the
 * laps, distance, speed and pedal columns of Header and leaving the rest empty. The one test
 * learns a corner map on a full lap and compares the next lap against it. It then restarts the app
 * and expects the saved map to be matched again.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;

namespace TrackMap.Tests
{
    /// <summary>Tip analysis: corner passages per turn and the corner map kept in the track database.</summary>
    public class TipsTests
    {
        /// <summary>
        /// The third part of t.vel carries the speed in m/s: 60 and 25 m/s give the 216 and 90 km/h
        /// of the Corner summary.
        /// </summary>
        private const string Header = "time,c0.totalLaps,c0.lapDist,t.vel,t.brake,t.throttle,s.session,s.inRealtime,s.trackLength,c0.id,c0.isPlayer,t.trackName,fl.wear,fr.wear,rl.wear,rr.wear";
        /// <summary>
        /// The recording joins at 500 m of lap 1 (totalLaps 0) with tyre wear 0.9 to 0.6, which the
        /// turn context later shows as 90.0/80.0/70.0/60.0%.
        /// </summary>
        private const string Start = "0,0,500,0 0 60,0,1,1,1,5000,1,1,Spa,0.9,0.8,0.7,0.6";

        /// <summary>A braking zone from 216 to 90 km/h at the distance, one second long.</summary>
        private static IEnumerable<string> Corner(double time, int distance) => new[]
        {
            Row(time, "", distance, "", "1,0"),
            Row(time + 0.5, "", distance + 50, "0 0 25", ""),
            Row(time + 1, "", distance + 100, "0 0 60", "0,1"),
        };

        /// <summary>
        /// Invariant culture keeps the decimal point in times such as 17.5, so a locale's decimal
        /// comma cannot split the comma-separated row.
        /// </summary>
        private static string Row(double time, string laps, int distance, string vel, string pedals) =>
            string.Join(",", time.ToString(CultureInfo.InvariantCulture), laps, distance, vel, pedals);

        [Fact]
        public void LearnedCornerMapIsSavedAndUsedOnTheNextLapAndAfterRestart()
        {
            using (var app = new AppHarness())
            {
                // Lap 1 is joined at 500 m and misses the corner at 300 m, so lap 2 is learned. On
                // lap 3 turn 2 is braked for 40 m earlier and the throttle comes after its zone.
                app.Replay(new[] { Header, Start }
                    .Concat(Corner(1, 1000)).Concat(Corner(3, 2000)).Concat(Corner(5, 3000))
                    .Append(Row(7, "1", 10, "", ""))
                    .Concat(Corner(8, 300)).Concat(Corner(10, 1000)).Concat(Corner(12, 2000)).Concat(Corner(14, 3000))
                    .Append(Row(16, "2", 10, "", ""))
                    .Append(Row(17, "", 960, "", "1,0")).Append(Row(17.5, "", 1010, "0 0 25", "")).Append(Row(18.5, "", 1150, "0 0 60", "0,1"))
                    .ToArray());
                app.Load("Dashboard");
                app.RunTo(16.5);
                Assert.True(app.Logged("[TipsManager] Learned corner map saved to TrackDatabase | Track=Spa | Turns=4"));
                // Lap 2 (totalLaps 1) drove corners at 300, 1000, 2000 and 3000 m, hence Turns=4;
                // until that map was saved, turn 1 came from the automatic fallback.
                Assert.Contains("Corner source: Automatic fallback\nLatest lap: 2", TipsManager.Instance.GetTipContextForTurn(1));

                app.RunTo(19);
                string turn2 = TipsManager.Instance.GetTipContextForTurn(2);
                Assert.Contains("Corner source: TrackDatabase\nLatest lap: 3", turn2);
                Assert.Contains("Latest minimum speed: 90.0 km/h", turn2);
                // Turn 2 starts at 1000 m on lap 2 and lap 3 brakes at 960 m: 960 - 1000 = -40 m.
                Assert.Contains("Brake-point difference: -40.0 m", turn2);
                Assert.Contains("Throttle-reapply difference: 0.0 m", turn2);
                Assert.Contains("Tyre life FL/FR/RL/RR: 90.0/80.0/70.0/60.0%", turn2);

                app.Restart();
                app.Replay(new[] { Header, Start }.Concat(Corner(1, 2000)).Append(Row(3, "", 2500, "", "")).ToArray());
                app.Load("Dashboard");
                app.RunTo(4);
                Assert.True(app.Logged("[TipsManager] TrackDatabase matched | Track=Spa | Turns=4"));
                // After the restart only the 2000 m corner is driven, which the saved map numbers
                // as turn 3.
                Assert.Contains("Corner source: TrackDatabase\nLatest lap: 1", TipsManager.Instance.GetTipContextForTurn(3));
            }
        }
    }
}
