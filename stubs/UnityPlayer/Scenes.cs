// The scenes of the app, composed in code: what Unity's scene files would hold. This is the one
// place that says which components each scene has; the player and the tests load them by name.
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace UnityPlayer
{
    public static class Scenes
    {
        public static void RegisterAll()
        {
            SceneManager.RegisterSceneBuilder("Splash", BuildSplash);
            SceneManager.RegisterSceneBuilder("LicenseScene", BuildLicenseScene);
            SceneManager.RegisterSceneBuilder("Dashboard", BuildDashboard);
        }

        private static void BuildSplash()
        {
            var splash = new GameObject("SplashScreen").AddComponent<SplashScreenController>();
            Inspect(splash, "hyperLapLogo", PlaceholderLogo());
        }

        private static void BuildLicenseScene()
        {
            var ui = new GameObject("LicenseUI");
            ui.AddComponent<UIDocument>().visualTreeAsset = View("License.uxml");
            Inspect(ui.AddComponent<LicenseUIController>(), "hyperLapLogo", PlaceholderLogo());
        }

        /// <summary>The app behind the licence gate: telemetry, the race engineer and the screens.</summary>
        private static void BuildDashboard()
        {
            var systems = new GameObject("HyperLap");
            systems.AddComponent<HyperLapManager>();
            systems.AddComponent<LMUDataReader>();
            systems.AddComponent<SessionModeController>();
            systems.AddComponent<RadioPriorityManager>();
            systems.AddComponent<RaceContextController>();
            systems.AddComponent<FuelStrategyTracker>();
            systems.AddComponent<RaceRadioEvents>();
            systems.AddComponent<RaceBattleRadioController>();
            systems.AddComponent<OpponentPaceRadioController>();
            systems.AddComponent<TyreStrategyTracker>();
            systems.AddComponent<TrackDatabase>();
            systems.AddComponent<TipsManager>();
            systems.AddComponent<PracticeCoachController>();
            systems.AddComponent<SessionHistoryController>();
            systems.AddComponent<LMUSessionHistoryBridge>();
            systems.AddComponent<LmuInstallationManager>();
            systems.AddComponent<HyperLap.Overlay.TrackMap.LmuTrackMapLoader>();
            systems.AddComponent<OverlayProcessManager>();
            systems.AddComponent<OverlayTelemetrySender>();

            var voice = new GameObject("Voice");
            voice.AddComponent<VoiceInputController>();
            voice.AddComponent<RepeatCalls>();
            voice.AddComponent<VoiceQuestionsController>();
            PushToTalkRadioSFX radioSfx = voice.AddComponent<PushToTalkRadioSFX>();
            Inspect(radioSfx, "soundIN", PlaceholderClip("SoundIN"));
            Inspect(radioSfx, "soundOUT", PlaceholderClip("SoundOUT"));

            var ui = new GameObject("DashboardUI");
            UIDocument document = ui.AddComponent<UIDocument>();
            document.visualTreeAsset = View("DashboardUI.uxml");
            document.panelSettings = new PanelSettings();
            ui.AddComponent<DashboardController>();
            ui.AddComponent<AppSettingsController>();
            ui.AddComponent<RaceAlertUIController>();
            ui.AddComponent<DisableUIDeviceNavigation>();
            ui.AddComponent<WindowModeController>();
        }

        private static VisualTreeAsset View(string file) =>
            VisualTreeAsset.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UI", file));

        /// <summary>Missing art: a blank logo.</summary>
        private static Sprite PlaceholderLogo() => Sprite.Create(new Texture2D(512, 512), new Rect(0f, 0f, 512f, 512f), new Vector2(0.5f, 0.5f));

        /// <summary>Missing art: a blank quarter-second click.</summary>
        private static AudioClip PlaceholderClip(string name) => AudioClip.Create(name, 11025, 1, 44100, false);

        /// <summary>Sets a serialized field, as the scene file's inspector value would.</summary>
        private static void Inspect(object component, string field, object value)
        {
            // GetField gives null for a name that is neither a field of the component's own type
            // nor a public or protected inherited one, and then SetValue throws
            // NullReferenceException. Unity instead quietly drops scene values for fields it
            // cannot find, and it also serializes private fields declared in a base class, which
            // this lookup does not reach.
            component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(component, value);
        }
    }
}
