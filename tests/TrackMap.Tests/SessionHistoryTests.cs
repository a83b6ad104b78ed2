using System.IO;
using System.Linq;
using UnityEngine;
using UnityPlayer;
using Xunit;

namespace TrackMap.Tests
{
    /// <summary>The session history: sessions recorded from the simulator, saved and loaded at the next start.</summary>
    public class SessionHistoryTests
    {
        private const string Header = "time,s.session,s.inRealtime,s.trackLength,c0.id,c0.isPlayer,t.trackName,c0.totalLaps,c0.lastLapTime,c0.lastSector1,c0.lastSector2,c0.inPits";
        private const string Start = "0,1,1,5000,1,1,Spa,0,0,0,0,0";

        private static SessionHistoryController History => SessionHistoryController.Instance;

        private static string[] Timeline(SessionHistoryData session) =>
            session.timeline.Select(e => e.title + ": " + e.description).ToArray();

        [Fact]
        public void SessionInTheReplayIsRecordedSavedAndLoadedAtTheNextStart()
        {
            using (var app = new AppHarness())
            {
                // Lap 1's time shows before its lap count, lap 2's after it.
                app.Replay(Header, Start,
                    "2,,,,,,,,,30", "3,,,,,,,,,,65", "4,,,,,,,,100", "4.5,,,,,,,1",
                    "5,,,,,,,,,29", "6,,,,,,,,,,63", "7,,,,,,,2", "7.5,,,,,,,,98",
                    "8,,,,,,,,,,,1", "9,,,,,,,,,,,0", "10,,0");
                app.Load("Dashboard");
                app.Frames(1);
                Assert.Equal(new[] { "Imola", "Le Mans", "Spa-Francorchamps" }, History.SessionHistory.Where(s => s.isDemoSession).Select(s => s.trackName));

                app.RunTo(13);
                SessionHistoryData session = History.LastSession;
                Assert.Equal(
                    new[]
                    {
                        "Session started: Telemetry connected.",
                        "Sector 1: Lap 1 • 30.000s", "Sector 2: Lap 1 • 35.000s", "Sector 3: Lap 1 • 35.000s", "Fastest lap: Lap 1 • 1:40.000",
                        "Sector 1: Lap 2 • 29.000s", "Sector 2: Lap 2 • 34.000s", "Sector 3: Lap 2 • 35.000s", "Fastest lap: Lap 2 • 1:38.000",
                        "Pit entry: Entered pit lane • Lap 2", "Pit exit: Returned to track • Lap 2",
                        "Session ended: Completed 2 laps. Best lap 1:38.000.",
                    },
                    Timeline(session));
                Assert.Equal(("Practice", "Spa", 2, 2, 98f, true), (session.sessionType, session.trackName, session.completedLaps, session.bestLapNumber, session.bestLapSeconds, session.isCompleted));
                Assert.True(File.Exists(Path.Combine(app.DataPath, "HyperLap_SessionHistory.json")));

                string recorded = JsonUtility.ToJson(session);
                app.Restart();
                app.Load("Dashboard");
                app.Frames(1);
                Assert.Equal(1, History.SessionCount);
                Assert.Equal(recorded, JsonUtility.ToJson(History.LastSession));
            }
        }
        [Fact]
        public void SessionQuitMidwayIsCompletedAtTheNextStart()
        {
            using (var app = new AppHarness())
            {
                app.Replay(Header, Start, "2,,,,,,,,,30", "3,,,,,,,,,,65", "4,,,,,,,1,100");
                app.Load("Dashboard");
                app.RunTo(6);
                Commands.Run("quit");
                app.Frames(1);
                Assert.Contains("Session ended", File.ReadAllText(Path.Combine(app.DataPath, "HyperLap_SessionHistory.json")));

                app.Restart();
                app.Load("Dashboard");
                app.Frames(1);
                Commands.Click("NavCoach");
                app.Frames(1);
                Assert.Equal("Completed", app.Text("CoachSessionStatus"));
            }
        }

        [Fact]
        public void OlderLastSessionFileIsTakenOverAsRealHistory()
        {
            using (var app = new AppHarness())
            {
                File.WriteAllText(Path.Combine(app.DataPath, "HyperLap_LastSession.json"),
                    "{\"lastSession\":{\"sessionId\":\"old\",\"sessionType\":\"Race\",\"trackName\":\"Monza\",\"completedLaps\":12,\"isDemoSession\":true}}");
                app.Load("Dashboard");
                app.Frames(1);

                Assert.Equal(new[] { "Monza" }, History.SessionHistory.Select(s => s.trackName));
                Assert.True(History.HasRealSession);
                Assert.Contains("Monza", File.ReadAllText(Path.Combine(app.DataPath, "HyperLap_SessionHistory.json")));
            }
        }

        [Fact]
        public void DemoSessionsAreNeverSaved()
        {
            using (var app = new AppHarness())
            {
                app.Load("Dashboard");
                app.Frames(1);
                History.SaveHistory();

                app.Restart();
                app.Load("Dashboard");
                app.Frames(1);
                Assert.Equal(3, History.SessionHistory.Count(s => s.isDemoSession));
                Assert.False(History.HasRealSession);
            }
        }

        [Theory]
        [InlineData(1, "Lap 1 • 1:40.000", "4,,,,,,,1,100")]
        [InlineData(1, "Lap 1 • 1:40.000", "4,,,,,,,,100", "5,,,,,,,1")]
        [InlineData(2, "Lap 2 • 1:40.000", "4,,,,,,,1,-1", "5,,,,,,,2,100")]
        public void LapCompletingOnTheLineCountsOnceAndOnlyAValidTimeIsBest(int completedLaps, string fastestLap, params string[] rows)
        {
            using (var app = new AppHarness())
            {
                app.Replay(new[] { Header, Start }.Concat(rows).ToArray());
                app.Load("Dashboard");
                app.RunTo(6);

                SessionHistoryData session = History.LastSession;
                Assert.Equal(completedLaps, session.completedLaps);
                Assert.Equal(new[] { fastestLap }, session.timeline.Where(e => e.title == "Fastest lap").Select(e => e.description));
            }
        }
    }
}
