/*
 * Tests drive the dashboard's settings page through the harness and check labels, control state
 * and the settings controller's properties. Each test opens the page with OpenSettings, then
 * clicks, sets values by element name, types keys or holds device keys, and steps frames so
 * per-frame code can react. Persistence is checked by restarting the harness and loading Dashboard
 * again, then reading the restored values. The microphone test sets an environment variable before
 * the harness is built and clears it afterwards, so the order of those calls matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityPlayer;
using Xunit;

namespace TrackMap.Tests
{
    /// <summary>The app settings page of the dashboard, driven by typed commands and key presses.</summary>
    public class AppSettingsTests
    {
        /// <summary>
        /// Sets or removes the microphone variable before constructing the harness, loads
        /// Dashboard, runs two frames and clicks the settings navigation item. A null argument
        /// removes the variable, so tests that pass nothing start without a microphone file. The
        /// caller owns the returned harness and disposes it with using.
        /// </summary>
        private static AppHarness OpenSettings(string microphoneWav = null)
        {
            Environment.SetEnvironmentVariable("UNITY_MICROPHONE_WAV", microphoneWav);
            var app = new AppHarness();
            app.Load("Dashboard");
            app.Frames(2);
            Commands.Click("NavSettings");
            return app;
        }

        /// <summary>
        /// Looked up again on every access, so after app.Restart it returns the controller of the
        /// reloaded scene rather than one from before the restart.
        /// </summary>
        private static AppSettingsController Settings => UnityEngine.Object.FindFirstObjectByType<AppSettingsController>();

        [Fact]
        public void PushToTalkBindsAKeyAndRaisesItsEventsInToggleAndHoldModes()
        {
            using (AppHarness app = OpenSettings())
            {
                // Records the order in which the controller raises its started and ended events,
                // so each mode can be checked by the exact sequence.
                var events = new List<string>();
                Settings.PushToTalkStarted += () => events.Add("started");
                Settings.PushToTalkEnded += () => events.Add("ended");

                // Clicking Bind puts the controller into a waiting state, and the label shows the
                // prompt until a button arrives.
                Commands.Click("ButtonBindPushToTalk");
                Assert.Equal("Press a button...", app.Text("LabelPushToTalkBinding"));
                // The key is held over three frames and then released. The press that creates the
                // binding must not also start push-to-talk, which the empty event list checks.
                Devices.HoldKey(KeyCode.Space);
                app.Frames(3);
                Devices.ReleaseKey(KeyCode.Space);
                app.Frames(1);
                Assert.Equal("Keyboard - Space", app.Text("LabelPushToTalkBinding"));
                Assert.Equal("Bound to Keyboard - Space.", app.Text("LabelPushToTalkStatus"));
                Assert.Empty(events);

                // In the default Toggle mode the first press starts listening and the second ends
                // it, giving exactly one started/ended pair.
                Commands.Key("Space");
                app.Frames(2);
                Assert.Equal("Listening... speak to HyperLap.", app.Text("LabelPushToTalkStatus"));
                Commands.Key("Space");
                app.Frames(2);
                Assert.Equal(new[] { "started", "ended" }, events);

                // In Hold mode push-to-talk stays active for as long as the key is held, ten
                // frames here. Releasing it raises ended, which makes the second pair.
                Commands.Set("DropdownPushToTalkMode", "Hold");
                Devices.HoldKey(KeyCode.Space);
                app.Frames(10);
                Assert.True(Settings.IsPushToTalkActive);
                Devices.ReleaseKey(KeyCode.Space);
                app.Frames(2);
                Assert.Equal(new[] { "started", "ended", "started", "ended" }, events);

                // After the restart the page is not opened through OpenSettings, yet the binding
                // and the Hold mode must come back from stored settings. Clearing the binding then
                // leaves a held Space without effect.
                app.Restart();
                app.Load("Dashboard");
                app.Frames(2);
                Assert.Equal("Keyboard - Space", app.Text("LabelPushToTalkBinding"));
                Assert.Equal("Hold", Settings.PushToTalkMode);
                Commands.Click("ButtonClearPushToTalk");
                Assert.Equal("Not Bound", app.Text("LabelPushToTalkBinding"));
                Devices.HoldKey(KeyCode.Space);
                app.Frames(2);
                Assert.False(Settings.IsPushToTalkActive);
            }
        }

        /// <summary>
        /// A mouse button is ignored and the controller keeps waiting. A joystick button binds and
        /// is shown by its display name. A null expected binding means nothing should bind.
        /// </summary>
        [Theory]
        [InlineData("Mouse0", null)]
        [InlineData("JoystickButton3", "Steering Wheel / Controller Button 3")]
        public void OnlyButtonsThatAreNotMouseButtonsBindPushToTalk(string pressed, string bound)
        {
            using (AppHarness app = OpenSettings())
            {
                Commands.Click("ButtonBindPushToTalk");
                Commands.Key(pressed);
                app.Frames(2);
                // When nothing binds, the label still shows the prompt and
                // IsWaitingForPushToTalkBinding stays true.
                Assert.Equal(bound ?? "Press a button...", app.Text("LabelPushToTalkBinding"));
                Assert.Equal(bound == null, Settings.IsWaitingForPushToTalkBinding);
            }
        }

        [Theory]
        [InlineData("speech", "Signal Detected")]
        [InlineData("silence", "No Signal Detected")]
        [InlineData(null, "No Microphone Found")]
        public void MicrophoneTestReportsWhatTheMicrophoneHears(string input, string status)
        {
            // Picks a spoken clip, a silence clip or no file. With null, OpenSettings leaves the
            // variable unset and no microphone is present.
            string wav = input == "speech" ? Wav.Speak("how much fuel do i have") : input == "silence" ? Wav.Silence(2) : null;
            using (AppHarness app = OpenSettings(wav))
            {
                List<string> choices = app.Element<DropdownField>("DropdownMicrophone").choices;
                // The dropdown lists one choice without a file and two with one, so one entry is
                // present even when no microphone exists.
                Assert.Equal(wav == null ? 1 : 2, choices.Count);
                Commands.Click("ButtonTestMicrophone");
                // Ninety frames give the test time to finish. Afterwards the status label holds
                // the result and the test button is enabled again.
                app.Frames(90);
                Assert.Equal(status, app.Text("LabelMicrophoneStatus"));
                Assert.True(app.Element<Button>("ButtonTestMicrophone").enabledSelf);
            }
            // Clearing after the using block keeps later tests in the same process from seeing
            // this test's microphone file.
            Environment.SetEnvironmentVariable("UNITY_MICROPHONE_WAV", null);
        }

        [Fact]
        public void UiScaleAndAppTogglesAreAppliedAndSaved()
        {
            using (AppHarness app = OpenSettings())
            {
                // A slider value of 110 appears as "110%" and becomes panel scale 1.1, compared to
                // three decimal places.
                Commands.Set("SliderUIScale", "110");
                Assert.Equal("110%", app.Text("LabelUIScaleValue"));
                Assert.Equal(1.1f, UnityEngine.Object.FindFirstObjectByType<UIDocument>().panelSettings.scale, 3);
                // Toggles take effect at once: run-in-background goes straight to
                // Application.runInBackground, and the tray toggle reports through the save status
                // label.
                Commands.Set("ToggleRunInBackground", "false");
                Assert.False(Application.runInBackground);
                Commands.Set("ToggleMinimizeToTray", "false");
                Assert.Equal("Minimize-to-tray disabled.", app.Text("LabelAppSettingsSaveStatus"));
                Commands.Set("ToggleDebugLogging", "true");
                Commands.Set("ToggleStartWithWindows", "true");

                // Every change made above must survive the restart: the scale label,
                // run-in-background, the tray toggle, debug logging and the start-with-system
                // toggle.
                app.Restart();
                app.Load("Dashboard");
                app.Frames(2);
                Assert.Equal("110%", app.Text("LabelUIScaleValue"));
                Assert.False(Application.runInBackground);
                Assert.False(app.Element<Toggle>("ToggleMinimizeToTray").value);
                Assert.True(Settings.DebugLoggingEnabled);
                Assert.True(app.Element<Toggle>("ToggleStartWithWindows").value);
            }
        }

        [Fact]
        public void OverlaySettingsAreSavedAndEditAndResetGoThroughTheOverlayManager()
        {
            using (AppHarness app = OpenSettings())
            {
                // The widget settings stay disabled while the overlay is off. Clicking Edit in
                // that state does not switch the button to its editing text.
                Assert.False(app.Element<VisualElement>("OverlayWidgetSettings").enabledSelf);
                Commands.Click("ButtonEditOverlay");
                Assert.Equal("Edit Overlay", app.Text("ButtonEditOverlay"));

                // Enabling the overlay writes OverlaySettings.Enabled and enables the widget
                // settings section.
                Commands.Set("ToggleOverlayEnabled", "true");
                Assert.True(OverlaySettings.Enabled);
                Assert.True(app.Element<VisualElement>("OverlayWidgetSettings").enabledSelf);
                // The sliders take percentages: 65 becomes opacity 0.65 and 150 becomes scale 1.5,
                // and the labels show "65%" and "150%".
                Commands.Set("ToggleOverlayPedals", "false");
                Commands.Set("SliderOverlayOpacity", "65");
                Commands.Set("SliderOverlayScale", "150");
                Assert.Equal(("65%", "150%"), (app.Text("LabelOverlayOpacityValue"), app.Text("LabelOverlayScaleValue")));
                Assert.Equal((false, 0.65f, 1.5f), (OverlaySettings.PedalsEnabled, OverlaySettings.Opacity, OverlaySettings.Scale));

                // With the overlay enabled, Edit asks the process manager for edit mode and the
                // button switches to "Finish Editing".
                OverlayProcessManager manager = UnityEngine.Object.FindFirstObjectByType<OverlayProcessManager>();
                Commands.Click("ButtonEditOverlay");
                Assert.Equal("Finish Editing", app.Text("ButtonEditOverlay"));
                Assert.True(manager.IsEditModeRequested);

                // Reset leaves edit mode, restores pedals on, 90% opacity and 100% scale, and
                // leaves the overlay enabled.
                Commands.Click("ButtonResetOverlay");
                Assert.False(manager.IsEditModeRequested);
                Assert.Equal("Edit Overlay", app.Text("ButtonEditOverlay"));
                Assert.Equal((true, "90%", "100%"), (app.Element<Toggle>("ToggleOverlayPedals").value, app.Text("LabelOverlayOpacityValue"), app.Text("LabelOverlayScaleValue")));
                Assert.True(OverlaySettings.Enabled);
            }
        }

        [Fact]
        public void RepairButtonFindsTheSimulatorFolderAndShowsIt()
        {
            // The LMU folder is created after the app has started, so the first status reads "not
            // found" until Repair searches again.
            using (AppHarness app = OpenSettings())
            using (var lmu = new LmuFolder())
            {
                Assert.StartsWith("LMU installation not found.", app.Text("LabelLmuInstallationStatus"));
                Commands.Click("ButtonRepairLmuInstallation");
                // After a successful search the status label shows the found root on a second
                // line, and the save status shows only the first line.
                Assert.Equal("LMU installation found.\n" + lmu.Root, app.Text("LabelLmuInstallationStatus"));
                Assert.Equal("LMU installation found.", app.Text("LabelAppSettingsSaveStatus"));

                // Moving the working directory to the temp folder must not change the result, so
                // the search cannot rely on the current directory.
                Environment.CurrentDirectory = Path.GetTempPath();
                Commands.Click("ButtonRepairLmuInstallation");
                Assert.Equal("LMU installation found.\n" + lmu.Root, app.Text("LabelLmuInstallationStatus"));
            }
        }

        [Fact]
        public void ResetAppSettingsRestoresTheDefaults()
        {
            using (AppHarness app = OpenSettings())
            {
                // Changes one value of each kind: push-to-talk mode, UI scale, a run toggle,
                // overlay on, overlay opacity and a key binding. Reset must undo all of them.
                Commands.Set("DropdownPushToTalkMode", "Hold");
                Commands.Set("SliderUIScale", "90");
                Commands.Set("ToggleRunInBackground", "false");
                Commands.Set("ToggleOverlayEnabled", "true");
                Commands.Set("SliderOverlayOpacity", "40");
                Commands.Click("ButtonBindPushToTalk");
                Commands.Key("Space");
                app.Frames(2);

                Commands.Click("ButtonResetAppSettings");
                Assert.Equal("Application settings reset to defaults.", app.Text("LabelAppSettingsSaveStatus"));
                // The defaults checked are Toggle mode, 100% scale, no binding and 90% overlay
                // opacity, along with run-in-background on and the overlay off.
                Assert.Equal(("Toggle", "100%", "Not Bound", "90%"),
                    (app.Element<DropdownField>("DropdownPushToTalkMode").value, app.Text("LabelUIScaleValue"), app.Text("LabelPushToTalkBinding"), app.Text("LabelOverlayOpacityValue")));
                Assert.True(Application.runInBackground);
                Assert.False(OverlaySettings.Enabled);
            }
        }

        [Fact]
        public void DropdownMenuOpensPicksAndClosesOnEscape()
        {
            using (AppHarness app = OpenSettings())
            {
                // The stable dropdown button opens an overlay element of option buttons. The one
                // matching the current value carries the selected class.
                Commands.Click("DropdownPushToTalkModeStableButton");
                VisualElement menu = Commands.Find("StableDropdownOverlay");
                Button[] options = menu.Query<Button>(className: "stable-dropdown-option").ToList().ToArray();
                Assert.Equal(new[] { "Toggle", "Hold" }, options.Select(o => o.text));
                Assert.True(options[0].ClassListContains("stable-dropdown-option-selected"));

                // The option is clicked by sending a ClickEvent straight to the element found by
                // class. Choosing it closes the overlay, sets the mode and relabels the button
                // with the value, three spaces and an arrow.
                options[1].SendEvent(new ClickEvent());
                Assert.Null(Commands.Find("StableDropdownOverlay"));
                Assert.Equal("Hold", Settings.PushToTalkMode);
                Assert.Equal("Hold   ▾", app.Text("DropdownPushToTalkModeStableButton"));

                Commands.Click("DropdownPushToTalkModeStableButton");
                Assert.NotNull(Commands.Find("StableDropdownOverlay"));
                // Escape closes a reopened menu without changing the chosen mode.
                Commands.Key("Escape");
                Assert.Null(Commands.Find("StableDropdownOverlay"));
                Assert.Equal("Hold", Settings.PushToTalkMode);
            }
        }
    }
}
