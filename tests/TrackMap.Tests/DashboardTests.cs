/*
 * Tests load the dashboard scene, give it two frames, then drive it by element name with clicks,
 * value sets, key presses and replayed telemetry rows. Checks read resolved display style, USS
 * classes, label text, screen state and the singleton controllers. Tests that restart the harness
 * and load Dashboard again prove that a choice was stored, not only shown. Replayed telemetry is a
 * CSV header followed by rows whose first column is time; Frames and RunTo advance the app so the
 * scene's per-frame code can act on it.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityPlayer;
using Xunit;

namespace TrackMap.Tests
{
    /// <summary>The dashboard screen, driven by the player's typed commands on DashboardUI.uxml.</summary>
    public class DashboardTests
    {
        private static AppHarness OpenDashboard()
        {
            var app = new AppHarness();
            app.Load("Dashboard");
            app.Frames(2);
            return app;
        }

        /// <summary>
        /// A view counts as shown only when its resolved display is Flex. Find must return an
        /// element, because a missing name throws instead of yielding false.
        /// </summary>
        private static bool Shown(string name) => Commands.Find(name).resolvedStyle.display == DisplayStyle.Flex;

        private static bool HasClass(string name, string className) => Commands.Find(name).ClassListContains(className);

        /// <summary>
        /// Each row names the element clicked, the view expected, the page name for the radio
        /// label, and the card that should be marked active, or null for none.
        /// </summary>
        [Theory]
        [InlineData("NavLive", "ViewLive", "Live Assistant", null)]
        [InlineData("NavCoachSettings", "ViewCoachSettings", "Coach Settings", "CardCoachSettings")]
        [InlineData("NavVoiceCommands", "ViewVoiceCommands", "Voice Commands", null)]
        [InlineData("NavCoach", "ViewCoach", "AI Coach", "CardAICoach")]
        [InlineData("NavTelemetry", "ViewTelemetry", "Telemetry", null)]
        [InlineData("NavSettings", "ViewSettings", "App Settings", null)]
        [InlineData("CardStartLive", "ViewLive", "Live Assistant", null)]
        [InlineData("CardAICoach", "ViewCoach", "AI Coach", "CardAICoach")]
        public void NavigationShowsOnePageAtATime(string clicked, string view, string page, string activeCard)
        {
            using (AppHarness app = OpenDashboard())
            {
                Assert.True(Shown("ViewHome"));
                Commands.Click(clicked);
                app.Frames(1);

                string[] views = { "ViewHome", "ViewLive", "ViewCoachSettings", "ViewVoiceCommands", "ViewCoach", "ViewTelemetry", "ViewSettings" };
                // Exactly one of the seven views is shown: the filter must return only the
                // expected one.
                Assert.Equal(new[] { view }, views.Where(Shown));
                // The active nav item comes from the view name with "View" removed. For example,
                // "ViewCoach" gives "NavCoach", so clicking CardStartLive must still mark NavLive.
                Assert.True(HasClass("Nav" + view.Substring(4), "nav-item-active"));
                // FirstOrDefault returns null when neither card has card-active, which matches the
                // rows that expect no active card.
                Assert.Equal(activeCard, new[] { "CardCoachSettings", "CardAICoach" }.FirstOrDefault(c => HasClass(c, "card-active")));
                Assert.Equal("[Navigatie] Op " + page + " pagina", app.Text("RadioLabel"));

                // Going back home shows ViewHome again and hides the view that was opened.
                Commands.Click("NavHome");
                app.Frames(1);
                Assert.True(Shown("ViewHome"));
                Assert.False(Shown(view));
            }
        }

        [Fact]
        public void QuitButtonEndsTheApp()
        {
            using (AppHarness app = OpenDashboard())
            {
                Commands.Click("ButtonQuitApplication");
                Assert.True(Engine.QuitRequested);
            }
        }

        [Fact]
        public void VoiceAndVolumeAreSavedAndAppliedToTheRadio()
        {
            using (AppHarness app = OpenDashboard())
            {
                // Choosing a voice announces the switch in the radio label. A volume of 40 shows
                // "40%" and sets the manager's AudioSource to 0.4.
                Commands.Set("DropdownVoice", "Maya - Race Engineer");
                Assert.Equal("[Voice Engine] Switched to Maya.", app.Text("RadioLabel"));
                Commands.Set("SliderVolume", "40");
                Assert.Equal("40%", app.Text("LabelVolumeValue"));
                Assert.Equal(0.4f, HyperLapManager.Instance.GetComponent<AudioSource>().volume, 3);

                app.Restart();
                app.Load("Dashboard");
                app.Frames(2);
                // After the restart the voice and volume come back. The stable button repeats the
                // dropdown value with three spaces and an arrow.
                Assert.Equal("Maya - Race Engineer", app.Element<DropdownField>("DropdownVoice").value);
                Assert.Equal("Maya - Race Engineer   ▾", app.Text("DropdownVoiceStableButton"));
                Assert.Equal("40%", app.Text("LabelVolumeValue"));
                Assert.Equal(0.4f, HyperLapManager.Instance.GetComponent<AudioSource>().volume, 3);
            }
        }

        [Fact]
        public void SessionModeLabelsFollowTheDetectedSessionAndTheOverride()
        {
            using (AppHarness app = OpenDashboard())
            {
                // A single replayed row puts session 10 on the player car. The 125 frames give
                // detection time to update the labels.
                app.Replay("time,s.session,c0.id,c0.isPlayer", "0,10,1,1");
                app.Frames(125);
                Assert.Equal("Race", app.Text("LabelDetectedSession"));
                Assert.Equal("Race Mode", app.Text("LabelEffectiveSessionMode"));
                Assert.StartsWith("Auto detected a race.", app.Text("LabelSessionModeExplanation"));

                // A manual choice overrides the detection: both labels change, and
                // SessionModeController records Practice as the selected mode.
                Commands.Set("DropdownSessionMode", "Practice");
                Assert.Equal("Practice", app.Text("LabelDetectedSession"));
                Assert.Equal("Practice Mode", app.Text("LabelEffectiveSessionMode"));
                Assert.Equal("Manual Practice override. Position battle calls are disabled.", app.Text("LabelSessionModeExplanation"));
                Assert.Equal(HyperLapSessionMode.Practice, SessionModeController.Instance.SelectedMode);
            }
        }

        [Fact]
        public void CoachTogglesAndAnswerLengthAreSavedAndRead()
        {
            using (AppHarness app = OpenDashboard())
            {
                // The practice coach toggle is set to the opposite of its current value, so the
                // test holds whatever value was stored before. The string form is "true" or
                // "false".
                bool coachWasOn = PracticeCoachController.Instance.PracticeCoachEnabled;
                Commands.Set("TogglePracticeCoach", (!coachWasOn).ToString().ToLowerInvariant());
                Commands.Set("ToggleAutomaticOpponentPace", "true");
                // Choosing the short answer card announces it and moves the active class from the
                // medium card to the short one.
                Commands.Click("VoiceResponseShort");
                Assert.Equal("[Voice Questions] Response length: Short.", app.Text("RadioLabel"));
                Assert.True(HasClass("VoiceResponseShort", "voice-response-card-active"));
                Assert.False(HasClass("VoiceResponseMedium", "voice-response-card-active"));

                app.Restart();
                app.Load("Dashboard");
                app.Frames(2);
                Assert.Equal(!coachWasOn, PracticeCoachController.Instance.PracticeCoachEnabled);
                Assert.Equal(!coachWasOn, app.Element<Toggle>("TogglePracticeCoach").value);
                Assert.True(OpponentPaceRadioController.Instance.AutomaticOpponentPaceEnabled);
                Assert.True(HasClass("VoiceResponseShort", "voice-response-card-active"));
            }
        }

        [Fact]
        public void HomeListsTheSessionsAndTheCoachPageShowsTheLatest()
        {
            using (AppHarness app = OpenDashboard())
            {
                // The home page starts with three sessions, so the empty state stays hidden.
                Assert.Equal("3 SESSIONS", app.Text("HomeSessionCount"));
                Assert.False(Shown("HomeSessionsEmptyState"));
                VisualElement[] cards = Commands.Find("HomeSessionContainer").Children().ToArray();
                Assert.Equal(3, cards.Length);
                // The first card is the latest: it carries the latest class and its first three
                // labels are type, badge and track. Later cards lack the LATEST label.
                string[] latest = cards[0].Query<Label>().ToList().Select(l => l.text).ToArray();
                Assert.True(cards[0].ClassListContains("home-session-card-latest"));
                Assert.Equal(new[] { "RACE", "LATEST", "Imola" }, latest.Take(3));
                Assert.Contains("22", latest);
                Assert.Contains("Lap 4", latest);
                Assert.DoesNotContain("LATEST", cards[1].Query<Label>().ToList().Select(l => l.text));

                // The coach page shows the same latest session with the demo badge, its lap count
                // and its best lap.
                Commands.Click("NavCoach");
                app.Frames(1);
                Assert.Equal("Race • Imola", app.Text("CoachSessionTitle"));
                Assert.True(Shown("CoachDemoBadge"));
                Assert.Equal("Completed", app.Text("CoachSessionStatus"));
                Assert.Equal("22", app.Text("CoachLapsValue"));
                Assert.Equal("Lap 4", app.Text("CoachBestLapNumberValue"));

                SessionHistoryController history = SessionHistoryController.Instance;
                // Starting a real session and logging two events switches the coach page to it and
                // hides the demo badge. The home count drops to "1 SESSION".
                history.StartNewSession("Race", "Monza");
                history.RegisterRaceEvent("Traffic", "Passing now.");
                history.RegisterRaceEvent("Incident", "Contact at turn 1.");
                app.Frames(1);
                Assert.Equal("Race • Monza", app.Text("CoachSessionTitle"));
                Assert.False(Shown("CoachDemoBadge"));
                string[] rows = Commands.Find("CoachTimelineContainer").Query<Label>(className: "coach-timeline-event-title").ToList().Select(l => l.text).ToArray();
                // The timeline shows one row fewer than the session's timeline entries. The
                // Incident event has a row and the Traffic event does not.
                Assert.Equal(history.LastSession.timeline.Count - 1, rows.Length);
                Assert.Contains("Incident", rows);
                Assert.DoesNotContain("Traffic", rows);
                // The event count label uses the number of rows shown, not the number of timeline
                // entries.
                Assert.Equal(rows.Length + " EVENTS", app.Text("CoachTimelineEventCount"));
                Assert.Equal("1 SESSION", app.Text("HomeSessionCount"));
            }
        }

        [Fact]
        public void LanguageChoicesAreSaved()
        {
            using (AppHarness app = OpenDashboard())
            {
                // Language names are stored as codes: "Deutsch" becomes "de" and "Français"
                // becomes "fr". After the restart the dropdowns show the names again.
                Commands.Set("DropdownAppLanguage", "Deutsch");
                Commands.Set("DropdownCoachLanguage", "Français");
                Assert.Equal(("de", "fr"), (HyperLapLanguageSettings.AppLanguage, HyperLapLanguageSettings.CoachLanguage));

                app.Restart();
                app.Load("Dashboard");
                app.Frames(2);
                Assert.Equal("Deutsch", app.Element<DropdownField>("DropdownAppLanguage").value);
                Assert.Equal("Français", app.Element<DropdownField>("DropdownCoachLanguage").value);
            }
        }

        [Fact]
        public void F11SwitchesWindowModeAndArrowKeysDoNotMoveFocus()
        {
            using (AppHarness app = OpenDashboard())
            {
                // The app starts as a full-screen window. F11 switches to a 1280×720 window, and a
                // second F11 returns to full screen at 1920 wide.
                Assert.Equal(FullScreenMode.FullScreenWindow, Screen.fullScreenMode);
                Commands.Key("F11");
                app.Frames(1);
                Assert.Equal((FullScreenMode.Windowed, 1280, 720), (Screen.fullScreenMode, Screen.width, Screen.height));
                Commands.Key("F11");
                app.Frames(1);
                Assert.Equal((FullScreenMode.FullScreenWindow, 1920), (Screen.fullScreenMode, Screen.width));

                // With the quit button focused, DownArrow leaves the focus where it is.
                Button quit = app.Element<Button>("ButtonQuitApplication");
                quit.Focus();
                Commands.Key("DownArrow");
                app.Frames(1);
                Assert.Same(quit, quit.panel.focusedElement);
            }
        }

        [Fact]
        public void YellowFlagBannerBlinksDuringAFullCourseYellow()
        {
            using (AppHarness app = OpenDashboard())
            {
                // The phase column holds 5, changes to 6 at 3 s and returns to 5 at 6 s. The
                // banner is hidden before 3 s and hidden again by 6.5 s.
                app.Replay("time,s.gamePhase,c0.id,c0.isPlayer", "0,5,1,1", "3,6", "6,5");
                app.RunTo(2.5);
                Assert.True(HasClass("TelemetryYellowFlagAlert", "race-alert-hidden"));

                app.RunTo(3.3);
                // While the phase is 6, the telemetry and coach banners are both visible. The
                // blink-off class differs between 3.3 s and 3.8 s, so the banner is blinking.
                Assert.False(HasClass("TelemetryYellowFlagAlert", "race-alert-hidden"));
                Assert.False(HasClass("CoachYellowFlagAlert", "race-alert-hidden"));
                bool blinkOff = HasClass("TelemetryYellowFlagAlert", "race-alert-blink-off");
                app.RunTo(3.8);
                Assert.NotEqual(blinkOff, HasClass("TelemetryYellowFlagAlert", "race-alert-blink-off"));

                app.RunTo(6.5);
                Assert.True(HasClass("TelemetryYellowFlagAlert", "race-alert-hidden"));
            }
        }
    }
}
