using System;
using System.Linq;
using Xunit;

namespace TrackMap.Tests
{
    /// <summary>The Dashboard's radio queue in front of the engineer's radio, and the session mode.</summary>
    public class RadioQueueTests
    {
        private const string LongLine = "Copy that. Repeating: the car behind is two tenths faster, keep it tidy and defend into turn one.";

        private static AppHarness Dashboard()
        {
            var app = new AppHarness();
            app.Load("Dashboard");
            app.Frames(1);
            return app;
        }

        /// <summary>Each call is "text|priority|source", requested in one frame.</summary>
        private static void Request(params string[] calls)
        {
            foreach (string[] call in calls.Select(c => c.Split('|')))
            {
                RadioPriorityManager.Instance.RequestDirectCall(call[0], (RadioPriority)Enum.Parse(typeof(RadioPriority), call[1]), call[2]);
            }
        }

        [Fact]
        public void CallsWaitWhileTheRadioIsBusyThenGoByPriority()
        {
            using (AppHarness app = Dashboard())
            {
                HyperLapManager.Instance.TriggerDirectRadioCall("Copy, repeating the last call.");
                Request("Tyres are up to temperature.|Low|TYRES");
                app.Frames(60);
                Request("Box this lap.|Critical|BOX");
                app.Frames(360);
                Assert.Equal(new[] { "Copy, repeating the last call.", "Box this lap.", "Tyres are up to temperature." }, app.Radio);
            }
        }

        [Theory]
        [InlineData(new[] { "Gained P3.|Normal|POSITION_GAINED", "Gained P2.|Low|POSITION_GAINED" }, new[] { "Gained P2." })]
        [InlineData(new[] { "Gap 1.2.|Normal|GAP", "Old tyres.|Low|TYRES", "New tyres.|Low|TYRES" }, new[] { "Gap 1.2.", "New tyres." })]
        [InlineData(new[] { "Now.|Critical|A", "Later.|Low|B", "Sooner.|High|C" }, new[] { "Now.", "Sooner.", "Later." })]
        [InlineData(new[] { "Lost P4.|Normal|POSITION_LOST", "Box.|High|BOX", "Tyres.|Low|TYRES" }, new[] { "Box.", "Tyres.", "Lost P4." })]
        public void QueueOrdersAndReplacesCalls(string[] calls, string[] said)
        {
            using (AppHarness app = Dashboard())
            {
                Request(calls);
                app.Frames(300);

                Assert.Equal(said, app.Radio);
            }
        }

        [Theory]
        [InlineData("TYRES", false)]
        [InlineData("POSITION_GAINED", true)]
        [InlineData("PIT_EXIT", true)]
        public void CallWaitingLongerThanItsLifetimeIsDropped(string source, bool said)
        {
            using (AppHarness app = Dashboard())
            {
                HyperLapManager.Instance.TriggerDirectRadioCall(LongLine);
                Request("Still there.|Normal|" + source);
                app.Frames(420);

                Assert.Equal(said, app.Radio.Contains("Still there."));
            }
        }

        [Theory]
        [InlineData(6, HyperLapSessionMode.Auto, "Qualifying", false)]
        [InlineData(2, HyperLapSessionMode.Race, "Practice", true)]
        public void AutoModeFollowsTheSimulatorSessionUnlessOverridden(int session, HyperLapSessionMode mode, string detected, bool raceMode)
        {
            using (var app = new AppHarness())
            {
                app.Replay("time,s.session,c0.id,c0.isPlayer", $"0,{session},1,1");
                app.Load("Dashboard");
                SessionModeController.Instance.SetSelectedMode(mode);
                app.Frames(3);

                Assert.Equal(detected, SessionModeController.Instance.DetectedSessionName);
                Assert.Equal(raceMode, SessionModeController.Instance.IsRaceMode);
            }
        }
    }
}
