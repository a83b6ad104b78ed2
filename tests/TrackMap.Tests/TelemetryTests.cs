/*
 * Checks the status text and log around connecting: with no telemetry the manager logs and shows a
 * waiting message, and once a one-row recording is replayed and 241 frames run, it reports
 * connected and logs the player's gear from the t.gear column.
 */
using Xunit;

namespace TrackMap.Tests
{
    /// <summary>The telemetry reader on the simulator stand-in's maps.</summary>
    public class TelemetryTests
    {
        [Fact]
        public void StatusWaitsForTheSimulatorThenConnects()
        {
            using (var app = new AppHarness())
            {
                app.Load("Dashboard");
                app.Frames(2);
                Assert.True(app.Logged("[HyperLapManager] HyperLap AI: Waiting for LMU Telemetry..."));
                Assert.Equal("HyperLap AI: Waiting for LMU Telemetry...", app.Text("RadioLabel"));
                Assert.False(app.Logged("Connected to LMU!"));

                app.Replay("time,s.session,s.gamePhase,c0.id,c0.isPlayer,t.gear", "0,1,5,7,1,3");
                app.Frames(241);
                Assert.True(app.Logged("[HyperLapManager] HyperLap AI: Connected to LMU!"));
                Assert.Equal("HyperLap AI: Connected to LMU!", app.Text("RadioLabel"));
                Assert.True(app.Logged("Gear: 3"));
            }
        }
    }
}
