/*
 * Binds a UI Toolkit settings panel to preferences stored in PlayerPrefs, and runs a push-to-talk
 * input state machine each frame. On enable it looks up named elements, loads preferences, fills
 * the device dropdowns, pushes stored values into the controls without firing callbacks, and then
 * registers change handlers so later edits save at once. Update drives push-to-talk in two phases:
 * while waiting for a binding it scans Input System devices, legacy joystick buttons and keyboard
 * keys for a fresh press; otherwise it polls the bound control and raises PushToTalkStarted and
 * PushToTalkEnded through SetPushToTalkActive. A binding is stored either as a legacy KeyCode or
 * as a device product, a device layout and a relative control path, and the latter is re-resolved
 * against connected devices when needed. The overlay and install-folder sections forward clicks to
 * other components and show their state in labels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;

/// <summary>
/// Needs a UIDocument, either assigned or on the same GameObject. Each element field stays null
/// when its named element is missing, and the handlers guard their fields, so a layout without some
/// controls still runs the rest.
/// </summary>
public class AppSettingsController : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs keys. Renaming any of these strings leaves values saved under the old key
    /// unread, so those settings fall back to the defaults below.
    /// </summary>
    private const string PREF_PTT_MODE = "HyperLap_App_PTTMode";
    private const string PREF_PTT_DISPLAY = "HyperLap_App_PTTDisplay";
    private const string PREF_PTT_DEVICE_PRODUCT = "HyperLap_App_PTTDeviceProduct";
    private const string PREF_PTT_DEVICE_LAYOUT = "HyperLap_App_PTTDeviceLayout";
    /// <summary>
    /// Holds the control path relative to its device (see GetRelativeControlPath), so it can be
    /// looked up with TryGetChildControl on whichever matching device is connected later.
    /// </summary>
    private const string PREF_PTT_CONTROL_PATH = "HyperLap_App_PTTControlPath";
    /// <summary>
    /// Holds the KeyCode as an int. When present and not None, ResolveSavedPushToTalkBinding uses
    /// it ahead of the Input System keys.
    /// </summary>
    private const string PREF_PTT_LEGACY_KEY = "HyperLap_App_PTTLegacyKey";
    private const string PREF_MICROPHONE = "HyperLap_App_Microphone";
    private const string PREF_AUDIO_OUTPUT = "HyperLap_App_AudioOutput";
    private const string PREF_UI_SCALE = "HyperLap_App_UIScale";
    private const string PREF_START_WITH_WINDOWS = "HyperLap_App_StartWithWindows";
    private const string PREF_MINIMIZE_TO_TRAY = "HyperLap_App_MinimizeToTray";
    private const string PREF_RUN_IN_BACKGROUND = "HyperLap_App_RunInBackground";
    private const string PREF_DEBUG_LOGGING = "HyperLap_App_DebugLogging";

    /// <summary>
    /// ProcessPushToTalkInput compares the mode against this exact string. This value means toggle;
    /// any other value runs the hold-to-talk branch.
    /// </summary>
    private const string DEFAULT_PTT_MODE = "Toggle";
    /// <summary>
    /// Sentinel dropdown choice. GetUnityMicrophoneDeviceName turns it into null, which Unity's
    /// Microphone API takes as the default device.
    /// </summary>
    private const string SYSTEM_DEFAULT_DEVICE = "System Default";
    /// <summary>
    /// Percent. UI scale is clamped to 80–125 wherever it is read or applied, so 100 maps to a
    /// panel scale of 1.0.
    /// </summary>
    private const int DEFAULT_UI_SCALE = 100;

    [Header("UI")]
    [Tooltip("Mag leeg blijven wanneer dit script op hetzelfde GameObject staat als de UIDocument van DashboardUI.")]
    [SerializeField] private UIDocument uiDocument;

    // ─────────────── Push-to-Talk Settings ───────────────
    private Label labelPushToTalkBinding;
    private Button buttonBindPushToTalk;
    private Button buttonClearPushToTalk;
    private Label labelPushToTalkStatus;
    private DropdownField dropdownPushToTalkMode;

    // ─────────────── Audio Settings ───────────────
    private DropdownField dropdownMicrophone;
    private DropdownField dropdownAudioOutput;
    private Label labelMicrophoneStatus;
    private Button buttonTestMicrophone;

    // ─────────────── Application Settings ───────────────
    private SliderInt sliderUIScale;
    private Label labelUIScaleValue;
    private Toggle toggleStartWithWindows;
    private Toggle toggleMinimizeToTray;
    private Toggle toggleRunInBackground;
    private Toggle toggleDebugLogging;
    private Label labelAppSettingsSaveStatus;
    private Button buttonResetAppSettings;
    private Label labelLmuInstallationStatus;
    private Button buttonSelectLmuFolder;
    private Button buttonRepairLmuInstallation;

    // ─────────────── Overlay Settings ───────────────
    private Toggle toggleOverlayEnabled;
    private Toggle toggleOverlayPedals;
    private Toggle toggleOverlaySteering;
    private Toggle toggleOverlayGearRpm;
    private Toggle toggleOverlaySpeed;
    private Toggle toggleOverlayTyres;
    private SliderInt sliderOverlayOpacity;
    private Label labelOverlayOpacityValue;
    private SliderInt sliderOverlayScale;
    private Label labelOverlayScaleValue;
    private Button buttonEditOverlay;
    private Button buttonResetOverlay;
    private VisualElement overlayWidgetSettings;

    /// <summary>
    /// Changed only through SetPushToTalkActive, which also raises the start and end events, so
    /// this flag and the events stay in step.
    /// </summary>
    public bool IsPushToTalkActive { get; private set; }
    /// <summary>
    /// While true, Update scans for a new binding instead of processing push-to-talk.
    /// </summary>
    public bool IsWaitingForPushToTalkBinding { get; private set; }
    public bool MinimizeToTrayEnabled { get; private set; }
    public bool DebugLoggingEnabled { get; private set; }
    public string PushToTalkMode { get; private set; } = DEFAULT_PTT_MODE;
    public string CurrentMicrophone { get; private set; } = SYSTEM_DEFAULT_DEVICE;
    public string CurrentAudioOutput { get; private set; } = SYSTEM_DEFAULT_DEVICE;

    /// <summary>
    /// Raised only when IsPushToTalkActive actually changes. Handlers run synchronously inside
    /// Update or inside a UI callback.
    /// </summary>
    public event System.Action PushToTalkStarted;
    public event System.Action PushToTalkEnded;

    /// <summary>
    /// At most one of these two bindings is live. Saving either one clears the other, and
    /// GetBoundButtonPressed checks the legacy key first.
    /// </summary>
    private InputControl boundInputSystemControl;
    private KeyCode boundLegacyKey = KeyCode.None;
    /// <summary>
    /// The bound control's pressed state from the previous frame; press and release edges come from
    /// comparing against it.
    /// </summary>
    private bool previousBoundButtonPressed;
    /// <summary>
    /// Magnitude of each scanned control from the previous binding scan, keyed by control path. It
    /// lets non-button controls bind on a rising edge instead of on a value that was already held
    /// when binding started.
    /// </summary>
    private readonly Dictionary<string, float> bindingControlPreviousValues = new Dictionary<string, float>();
    /// <summary>
    /// Handle of the running microphone test, kept so a new test or a reset can stop it first.
    /// </summary>
    private Coroutine microphoneTestCoroutine;

    /// <summary>
    /// Looks up the UIDocument early. Running in background and ignoring focus in the Input System
    /// keep the bound control polled while the window is unfocused.
    /// </summary>
    private void Awake()
    {
        if (uiDocument == null)
        {
            uiDocument = GetComponent<UIDocument>();
        }

        Application.runInBackground = true;

        if (UnityEngine.InputSystem.InputSystem.settings != null)
        {
            UnityEngine.InputSystem.InputSystem.settings.backgroundBehavior =
                InputSettings.BackgroundBehavior.IgnoreFocus;
        }
    }

    /// <summary>
    /// Repeats the Awake setup because OnEnable can run again after a disable. The order of the
    /// calls below matters: prefs are loaded before SetupDeviceDropdowns checks the saved
    /// microphone against present devices, and the binding is resolved before the push-to-talk
    /// labels are refreshed.
    /// </summary>
    private void OnEnable()
    {
        Application.runInBackground = true;

        if (UnityEngine.InputSystem.InputSystem.settings != null)
        {
            UnityEngine.InputSystem.InputSystem.settings.backgroundBehavior =
                InputSettings.BackgroundBehavior.IgnoreFocus;
        }

        if (uiDocument == null)
        {
            uiDocument = GetComponent<UIDocument>();
        }

        if (uiDocument == null)
        {
            Debug.LogError("[AppSettings] UIDocument niet gevonden.");
            return;
        }

        var root = uiDocument.rootVisualElement;

        if (root == null)
        {
            Debug.LogError("[AppSettings] rootVisualElement is null.");
            return;
        }

        FindUIElements(root);
        LoadSettings();
        SetupDeviceDropdowns();
        ApplyLoadedSettings();
        RegisterUIEvents();
        ResolveSavedPushToTalkBinding();
        RefreshPushToTalkUI();
        RefreshLmuInstallationUI();
    }

    /// <summary>
    /// Binding detection and push-to-talk polling never run in the same frame, so the frame that
    /// detects a binding returns before any polling.
    /// </summary>
    private void Update()
    {
        if (IsWaitingForPushToTalkBinding)
        {
            DetectPushToTalkBinding();
            return;
        }

        ProcessPushToTalkInput();
    }

    /// <summary>
    /// Q returns null for a missing name or a type mismatch, so any of these fields may be null.
    /// The strings must match element names in the document's visual tree.
    /// </summary>
    private void FindUIElements(VisualElement root)
    {
        labelPushToTalkBinding = root.Q<Label>("LabelPushToTalkBinding");
        buttonBindPushToTalk = root.Q<Button>("ButtonBindPushToTalk");
        buttonClearPushToTalk = root.Q<Button>("ButtonClearPushToTalk");
        labelPushToTalkStatus = root.Q<Label>("LabelPushToTalkStatus");
        dropdownPushToTalkMode = root.Q<DropdownField>("DropdownPushToTalkMode");
        dropdownMicrophone = root.Q<DropdownField>("DropdownMicrophone");
        dropdownAudioOutput = root.Q<DropdownField>("DropdownAudioOutput");
        labelMicrophoneStatus = root.Q<Label>("LabelMicrophoneStatus");
        buttonTestMicrophone = root.Q<Button>("ButtonTestMicrophone");
        sliderUIScale = root.Q<SliderInt>("SliderUIScale");
        labelUIScaleValue = root.Q<Label>("LabelUIScaleValue");
        toggleStartWithWindows = root.Q<Toggle>("ToggleStartWithWindows");
        toggleMinimizeToTray = root.Q<Toggle>("ToggleMinimizeToTray");
        toggleRunInBackground = root.Q<Toggle>("ToggleRunInBackground");
        toggleDebugLogging = root.Q<Toggle>("ToggleDebugLogging");
        labelAppSettingsSaveStatus = root.Q<Label>("LabelAppSettingsSaveStatus");
        buttonResetAppSettings = root.Q<Button>("ButtonResetAppSettings");
        labelLmuInstallationStatus = root.Q<Label>("LabelLmuInstallationStatus");
        buttonSelectLmuFolder = root.Q<Button>("ButtonSelectLmuFolder");
        buttonRepairLmuInstallation = root.Q<Button>("ButtonRepairLmuInstallation");
        toggleOverlayEnabled = root.Q<Toggle>("ToggleOverlayEnabled");
        toggleOverlayPedals = root.Q<Toggle>("ToggleOverlayPedals");
        toggleOverlaySteering = root.Q<Toggle>("ToggleOverlaySteering");
        toggleOverlayGearRpm = root.Q<Toggle>("ToggleOverlayGearRpm");
        toggleOverlaySpeed = root.Q<Toggle>("ToggleOverlaySpeed");
        toggleOverlayTyres = root.Q<Toggle>("ToggleOverlayTyres");
        sliderOverlayOpacity = root.Q<SliderInt>("SliderOverlayOpacity");
        labelOverlayOpacityValue = root.Q<Label>("LabelOverlayOpacityValue");
        sliderOverlayScale = root.Q<SliderInt>("SliderOverlayScale");
        labelOverlayScaleValue = root.Q<Label>("LabelOverlayScaleValue");
        buttonEditOverlay = root.Q<Button>("ButtonEditOverlay");
        buttonResetOverlay = root.Q<Button>("ButtonResetOverlay");
        overlayWidgetSettings = root.Q<VisualElement>("OverlayWidgetSettings");
    }

    /// <summary>
    /// Reads only the values kept as properties; UI scale, startup, background and overlay values
    /// are read in ApplyLoadedSettings. Booleans are stored as 1 or 0, so minimize-to-tray defaults
    /// to on and debug logging to off when no key exists.
    /// </summary>
    private void LoadSettings()
    {
        PushToTalkMode = PlayerPrefs.GetString(PREF_PTT_MODE, DEFAULT_PTT_MODE);
        CurrentMicrophone = PlayerPrefs.GetString(PREF_MICROPHONE, SYSTEM_DEFAULT_DEVICE);
        CurrentAudioOutput = PlayerPrefs.GetString(PREF_AUDIO_OUTPUT, SYSTEM_DEFAULT_DEVICE);
        MinimizeToTrayEnabled = PlayerPrefs.GetInt(PREF_MINIMIZE_TO_TRAY, 1) == 1;
        DebugLoggingEnabled = PlayerPrefs.GetInt(PREF_DEBUG_LOGGING, 0) == 1;
    }

    private void ApplyLoadedSettings()
    {
        if (dropdownPushToTalkMode != null)
        {
            dropdownPushToTalkMode.SetValueWithoutNotify(PushToTalkMode);
        }

        // Clamped so a stored value outside the range shows and applies as its nearest bound, e.g.
        // 150 becomes 125.
        int savedUIScale = Mathf.Clamp(
            PlayerPrefs.GetInt(PREF_UI_SCALE, DEFAULT_UI_SCALE),
            80,
            125
        );

        // Scale is applied only when the slider exists, because ApplyUIScale returns early without
        // it.
        if (sliderUIScale != null)
        {
            sliderUIScale.SetValueWithoutNotify(savedUIScale);
            UpdateUIScaleLabel(savedUIScale);
            ApplyUIScale(savedUIScale);
        }

        bool startWithWindows = PlayerPrefs.GetInt(PREF_START_WITH_WINDOWS, 0) == 1;

        if (toggleStartWithWindows != null)
        {
            toggleStartWithWindows.SetValueWithoutNotify(startWithWindows);
        }

        if (toggleMinimizeToTray != null)
        {
            toggleMinimizeToTray.SetValueWithoutNotify(MinimizeToTrayEnabled);
        }

        // Defaults to on. The assignment below replaces the unconditional true from Awake and
        // OnEnable with the saved choice.
        bool runInBackground = PlayerPrefs.GetInt(PREF_RUN_IN_BACKGROUND, 1) == 1;

        if (toggleRunInBackground != null)
        {
            toggleRunInBackground.SetValueWithoutNotify(runInBackground);
        }

        Application.runInBackground = runInBackground;

        // The overlay handlers are registered here rather than in RegisterUIEvents. They hand each
        // value to OverlaySettings and make no PlayerPrefs call in this class.
        if (toggleOverlayEnabled != null)
        {
            toggleOverlayEnabled.RegisterValueChangedCallback(evt =>
            {
                SetOverlayMasterEnabled(evt.newValue);
            });
        }

        if (toggleOverlayPedals != null)
        {
            toggleOverlayPedals.RegisterValueChangedCallback(evt =>
            {
                OverlaySettings.PedalsEnabled = evt.newValue;
                SetSaveStatus("Pedal overlay setting saved.");
            });
        }

        if (toggleOverlaySteering != null)
        {
            toggleOverlaySteering.RegisterValueChangedCallback(evt =>
            {
                OverlaySettings.SteeringEnabled = evt.newValue;
                SetSaveStatus("Steering overlay setting saved.");
            });
        }

        if (toggleOverlayGearRpm != null)
        {
            toggleOverlayGearRpm.RegisterValueChangedCallback(evt =>
            {
                OverlaySettings.GearRpmEnabled = evt.newValue;
                SetSaveStatus("Gear and RPM overlay setting saved.");
            });
        }

        if (toggleOverlaySpeed != null)
        {
            toggleOverlaySpeed.RegisterValueChangedCallback(evt =>
            {
                OverlaySettings.SpeedEnabled = evt.newValue;
                SetSaveStatus("Speed overlay setting saved.");
            });
        }

        if (toggleOverlayTyres != null)
        {
            toggleOverlayTyres.RegisterValueChangedCallback(evt =>
            {
                OverlaySettings.TyresEnabled = evt.newValue;
                SetSaveStatus("Tyre overlay setting saved.");
            });
        }

        if (sliderOverlayOpacity != null)
        {
            sliderOverlayOpacity.RegisterValueChangedCallback(evt =>
            {
                // Opacity is kept as a fraction from 0.1 to 1.0. A slider value of 5 is clamped to
                // 10, stored as 0.1 and labelled 10%.
                int clampedOpacity = Mathf.Clamp(evt.newValue, 10, 100);
                OverlaySettings.Opacity = clampedOpacity / 100f;
                UpdateOverlayOpacityLabel(clampedOpacity);
                SetSaveStatus($"Overlay opacity saved at {clampedOpacity}%.");
            });
        }

        if (sliderOverlayScale != null)
        {
            sliderOverlayScale.RegisterValueChangedCallback(evt =>
            {
                // Scale is kept as a fraction from 0.5 to 2.0; e.g. a slider value of 150 is
                // stored as 1.5.
                int clampedScale = Mathf.Clamp(evt.newValue, 50, 200);
                OverlaySettings.Scale = clampedScale / 100f;
                UpdateOverlayScaleLabel(clampedScale);
                SetSaveStatus($"Overlay scale saved at {clampedScale}%.");
            });
        }

        if (toggleDebugLogging != null)
        {
            toggleDebugLogging.SetValueWithoutNotify(DebugLoggingEnabled);
        }

        // Runs after the overlay handlers are registered, but it fills the controls with
        // SetValueWithoutNotify, so none of those handlers fire.
        ApplyOverlaySettingsToUI();
        SetSaveStatus("Settings are saved automatically.");
    }

    private void SetupDeviceDropdowns()
    {
        SetupMicrophoneDropdown();
        SetupAudioOutputDropdown();
    }

    /// <summary>
    /// Builds the choices as the default sentinel followed by each named device once, skipping
    /// blank and duplicate names. A saved microphone that is no longer present falls back to the
    /// default in memory only; the stored preference is left as it was.
    /// </summary>
    private void SetupMicrophoneDropdown()
    {
        if (dropdownMicrophone == null)
        {
            return;
        }

        List<string> choices = new List<string> { SYSTEM_DEFAULT_DEVICE };

        string[] unityMicrophoneDevices = UnityEngine.Microphone.devices;

        if (unityMicrophoneDevices != null)
        {
            foreach (var deviceName in unityMicrophoneDevices)
            {
                if (string.IsNullOrWhiteSpace(deviceName))
                    continue;

                if (choices.Contains(deviceName))
                    continue;

                choices.Add(deviceName);
            }
        }

        dropdownMicrophone.choices = choices;

        if (!choices.Contains(CurrentMicrophone))
        {
            CurrentMicrophone = SYSTEM_DEFAULT_DEVICE;
        }

        dropdownMicrophone.SetValueWithoutNotify(CurrentMicrophone);
    }

    /// <summary>
    /// Offers only the default choice and overwrites the stored output preference with it every
    /// time it runs, so any earlier stored device name is replaced.
    /// </summary>
    private void SetupAudioOutputDropdown()
    {
        if (dropdownAudioOutput == null)
        {
            return;
        }

        dropdownAudioOutput.choices = new List<string> { SYSTEM_DEFAULT_DEVICE };
        CurrentAudioOutput = SYSTEM_DEFAULT_DEVICE;
        dropdownAudioOutput.SetValueWithoutNotify(SYSTEM_DEFAULT_DEVICE);
        PlayerPrefs.SetString(PREF_AUDIO_OUTPUT, SYSTEM_DEFAULT_DEVICE);
    }

    /// <summary>
    /// Each value handler below writes its preference and calls PlayerPrefs.Save at once, which is
    /// what the "saved automatically" status refers to.
    /// </summary>
    private void RegisterUIEvents()
    {
        buttonBindPushToTalk?.RegisterCallback<ClickEvent>(OnBindPushToTalkClicked);
        buttonClearPushToTalk?.RegisterCallback<ClickEvent>(OnClearPushToTalkClicked);
        buttonTestMicrophone?.RegisterCallback<ClickEvent>(OnTestMicrophoneClicked);
        buttonResetAppSettings?.RegisterCallback<ClickEvent>(OnResetSettingsClicked);
        buttonSelectLmuFolder?.RegisterCallback<ClickEvent>(OnSelectLmuFolderClicked);
        buttonRepairLmuInstallation?.RegisterCallback<ClickEvent>(OnRepairLmuInstallationClicked);
        buttonEditOverlay?.RegisterCallback<ClickEvent>(OnEditOverlayClicked);
        buttonResetOverlay?.RegisterCallback<ClickEvent>(OnResetOverlayClicked);

        if (dropdownPushToTalkMode != null)
        {
            dropdownPushToTalkMode.RegisterValueChangedCallback(evt =>
            {
                // A blank value falls back to the toggle mode.
                PushToTalkMode = string.IsNullOrWhiteSpace(evt.newValue)
                    ? DEFAULT_PTT_MODE
                    : evt.newValue;

                PlayerPrefs.SetString(PREF_PTT_MODE, PushToTalkMode);
                PlayerPrefs.Save();

                // Ending an active session on a mode change means the new mode always starts from
                // an inactive state, and PushToTalkEnded fires for the old session.
                if (IsPushToTalkActive)
                {
                    SetPushToTalkActive(false);
                }

                SetSaveStatus("Push-to-Talk behaviour saved.");
            });
        }

        if (dropdownMicrophone != null)
        {
            dropdownMicrophone.RegisterValueChangedCallback(evt =>
            {
                CurrentMicrophone = string.IsNullOrWhiteSpace(evt.newValue)
                    ? SYSTEM_DEFAULT_DEVICE
                    : evt.newValue;

                PlayerPrefs.SetString(PREF_MICROPHONE, CurrentMicrophone);
                PlayerPrefs.Save();

                // The previous test result describes the old device, so it is reset.
                if (labelMicrophoneStatus != null)
                {
                    labelMicrophoneStatus.text = "Not Tested";
                }

                SetSaveStatus("Microphone saved.");
            });
        }

        if (dropdownAudioOutput != null)
        {
            dropdownAudioOutput.RegisterValueChangedCallback(evt =>
            {
                // Whatever the user picks, the dropdown snaps back to the default, so the shown
                // and stored output both stay on the default device.
                CurrentAudioOutput = SYSTEM_DEFAULT_DEVICE;
                dropdownAudioOutput.SetValueWithoutNotify(SYSTEM_DEFAULT_DEVICE);

                PlayerPrefs.SetString(PREF_AUDIO_OUTPUT, SYSTEM_DEFAULT_DEVICE);
                PlayerPrefs.Save();

                SetSaveStatus("Audio output uses Windows System Default.");
            });
        }

        if (sliderUIScale != null)
        {
            sliderUIScale.RegisterValueChangedCallback(evt =>
            {
                // Clamped again in case the slider's own range is wider than 80–125.
                int value = Mathf.Clamp(evt.newValue, 80, 125);

                UpdateUIScaleLabel(value);
                ApplyUIScale(value);

                PlayerPrefs.SetInt(PREF_UI_SCALE, value);
                PlayerPrefs.Save();

                SetSaveStatus($"UI scale saved at {value}%.");
            });
        }

        if (toggleStartWithWindows != null)
        {
            toggleStartWithWindows.RegisterValueChangedCallback(evt =>
            {
                PlayerPrefs.SetInt(PREF_START_WITH_WINDOWS, evt.newValue ? 1 : 0);
                PlayerPrefs.Save();

                ApplyStartWithWindows(evt.newValue);
            });
        }

        if (toggleMinimizeToTray != null)
        {
            toggleMinimizeToTray.RegisterValueChangedCallback(evt =>
            {
                MinimizeToTrayEnabled = evt.newValue;
                PlayerPrefs.SetInt(PREF_MINIMIZE_TO_TRAY, evt.newValue ? 1 : 0);
                PlayerPrefs.Save();

                SetSaveStatus(
                    evt.newValue
                        ? "Minimize-to-tray preference saved."
                        : "Minimize-to-tray disabled."
                );
            });
        }

        // Takes effect immediately and stays in force until the next load reads the preference
        // again.
        if (toggleRunInBackground != null)
        {
            toggleRunInBackground.RegisterValueChangedCallback(evt =>
            {
                Application.runInBackground = evt.newValue;
                PlayerPrefs.SetInt(PREF_RUN_IN_BACKGROUND, evt.newValue ? 1 : 0);
                PlayerPrefs.Save();

                SetSaveStatus(
                    evt.newValue
                        ? "Background processing enabled."
                        : "Background processing disabled."
                );
            });
        }

        if (toggleDebugLogging != null)
        {
            toggleDebugLogging.RegisterValueChangedCallback(evt =>
            {
                DebugLoggingEnabled = evt.newValue;
                PlayerPrefs.SetInt(PREF_DEBUG_LOGGING, evt.newValue ? 1 : 0);
                PlayerPrefs.Save();

                SetSaveStatus(
                    evt.newValue
                        ? "Debug logging preference enabled."
                        : "Debug logging preference disabled."
                );
            });
        }
    }

    /// <summary>
    /// Ends any active session first, so PushToTalkEnded fires before input is read as a new
    /// binding. Current control magnitudes are snapshotted, so a trigger already held when binding
    /// starts is not taken as the binding. The bind button stays disabled until FinishBinding.
    /// </summary>
    private void OnBindPushToTalkClicked(ClickEvent evt)
    {
        if (IsPushToTalkActive)
        {
            SetPushToTalkActive(false);
        }

        IsWaitingForPushToTalkBinding = true;
        CaptureBindingControlStates();

        if (labelPushToTalkBinding != null)
        {
            labelPushToTalkBinding.text = "Press a button...";
        }

        if (labelPushToTalkStatus != null)
        {
            labelPushToTalkStatus.text =
                "Waiting for a steering wheel, controller or keyboard button...";
        }

        if (buttonBindPushToTalk != null)
        {
            buttonBindPushToTalk.SetEnabled(false);
        }
    }

    private void OnClearPushToTalkClicked(ClickEvent evt)
    {
        ClearPushToTalkBinding();
        SetSaveStatus("Push-to-Talk binding cleared.");
    }

    /// <summary>
    /// Cancels any pending bind, ends any active session and deletes every binding key, both Input
    /// System and legacy. Afterwards HasPushToTalkBinding returns false, and RefreshPushToTalkUI
    /// shows "Not Bound" because the display key is gone.
    /// </summary>
    private void ClearPushToTalkBinding()
    {
        IsWaitingForPushToTalkBinding = false;

        if (IsPushToTalkActive)
        {
            SetPushToTalkActive(false);
        }

        boundInputSystemControl = null;
        bindingControlPreviousValues.Clear();
        boundLegacyKey = KeyCode.None;
        previousBoundButtonPressed = false;

        PlayerPrefs.DeleteKey(PREF_PTT_DISPLAY);
        PlayerPrefs.DeleteKey(PREF_PTT_DEVICE_PRODUCT);
        PlayerPrefs.DeleteKey(PREF_PTT_DEVICE_LAYOUT);
        PlayerPrefs.DeleteKey(PREF_PTT_CONTROL_PATH);
        PlayerPrefs.DeleteKey(PREF_PTT_LEGACY_KEY);
        PlayerPrefs.Save();

        RefreshPushToTalkUI();
    }

    /// <summary>
    /// Runs once per frame while waiting. It checks Input System controls, then legacy joystick
    /// buttons 0–19, then other legacy keys, and binds the first hit. When the Input System and the
    /// legacy API both see the same press in one frame, the Input System control is the one bound.
    /// </summary>
    private void DetectPushToTalkBinding()
    {
        for (int deviceIndex = 0; deviceIndex < UnityEngine.InputSystem.InputSystem.devices.Count; deviceIndex++)
        {
            var device = UnityEngine.InputSystem.InputSystem.devices[deviceIndex];

            if (!IsAllowedBindingDevice(device))
            {
                continue;
            }

            for (int controlIndex = 0; controlIndex < device.allControls.Count; controlIndex++)
            {
                var control = device.allControls[controlIndex];

                if (!IsBindableInputSystemControl(control))
                {
                    continue;
                }

                // Buttons bind on the exact frame they go down.
                if (control is UnityEngine.InputSystem.Controls.ButtonControl button && button.wasPressedThisFrame)
                {
                    SaveInputSystemBinding(control);
                    return;
                }

                // Non-button controls bind on a rising edge across frames. A previous value of 0.1
                // and a current value of 0.9 binds; a control resting at 0.8 never binds, because
                // its previous value is already above 0.25.
                float currentMagnitude = GetInputControlMagnitude(control);
                // The path is used as the key when present, so same-named controls on different
                // devices do not overwrite each other's previous value.
                string controlKey = control.path ?? control.name;

                float previousMagnitude = 0f;
                // A control missing from the snapshot, such as one on a device plugged in during
                // binding, reads a previous value of 0, so it binds as soon as it reaches 0.75.
                bindingControlPreviousValues.TryGetValue(controlKey, out previousMagnitude);
                bindingControlPreviousValues[controlKey] = currentMagnitude;

                if (previousMagnitude <= 0.25f && currentMagnitude >= 0.75f)
                {
                    SaveInputSystemBinding(control);
                    return;
                }
            }
        }

        // Reached only when no Input System control triggered this frame.
        if (TryDetectLegacyJoystickBinding())
        {
            return;
        }

        // The full KeyCode enumeration runs only on frames where some key went down. Mouse buttons
        // and every Joystick-prefixed code are skipped; joystick buttons 0–19 are already handled
        // by the call above.
        if (Input.anyKeyDown)
        {
            var keyCodes = Enum.GetValues(typeof(KeyCode));

            for (int keyIndex = 0; keyIndex < keyCodes.Length; keyIndex++)
            {
                KeyCode key = (KeyCode)keyCodes.GetValue(keyIndex);

                if (!IsAllowedLegacyKey(key))
                {
                    continue;
                }

                if (IsLegacyJoystickKey(key))
                {
                    continue;
                }

                if (Input.GetKeyDown(key))
                {
                    SaveLegacyBinding(key);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Leaving out pointer devices keeps mouse clicks in the panel from being taken as a binding.
    /// Every other non-null device is accepted.
    /// </summary>
    private bool IsAllowedBindingDevice(InputDevice device)
    {
        if (device == null)
        {
            return false;
        }

        if (device is Mouse || device is Touchscreen || device is Pen)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Uses the same device filter, control filter and dictionary keys as DetectPushToTalkBinding,
    /// so every control that scan sees already has a starting value.
    /// </summary>
    private void CaptureBindingControlStates()
    {
        bindingControlPreviousValues.Clear();

        for (int deviceIndex = 0; deviceIndex < UnityEngine.InputSystem.InputSystem.devices.Count; deviceIndex++)
        {
            var device = UnityEngine.InputSystem.InputSystem.devices[deviceIndex];

            if (!IsAllowedBindingDevice(device))
            {
                continue;
            }

            for (int controlIndex = 0; controlIndex < device.allControls.Count; controlIndex++)
            {
                var control = device.allControls[controlIndex];

                if (!IsBindableInputSystemControl(control))
                {
                    continue;
                }

                string controlKey = control.path ?? control.name;
                bindingControlPreviousValues[controlKey] = GetInputControlMagnitude(control);
            }
        }
    }

    /// <summary>
    /// Rejects null, device-less, synthetic and noisy controls first. It then accepts any
    /// ButtonControl. For other leaf controls it searches the name, display name, layout and path
    /// together: any motion word in the list rejects the control, and otherwise one of the
    /// button-like words must appear. Because the list is checked first, a control whose path
    /// contains "trigger" but whose layout contains "axis" is rejected.
    /// </summary>
    private bool IsBindableInputSystemControl(InputControl control)
    {
        if (control == null || control.device == null || control.synthetic || control.noisy)
        {
            return false;
        }

        if (control is UnityEngine.InputSystem.Controls.ButtonControl)
        {
            return true;
        }

        // Controls with children are composites; only leaf controls are matched by name.
        if (control.children.Count > 0)
        {
            return false;
        }

        string searchableControl = (
            control.name + " " +
            control.displayName + " " +
            control.layout + " " +
            control.path
        ).ToLowerInvariant();

        string[] disallowed =
        {
            "axis",
            "stick",
            "rotation",
            "steering",
            "wheel",
            "pedal",
            "brake",
            "throttle",
            "clutch",
            "slider"
        };

        for (int i = 0; i < disallowed.Length; i++)
        {
            if (searchableControl.Contains(disallowed[i]))
            {
                return false;
            }
        }

        return searchableControl.Contains("button") ||
               searchableControl.Contains("trigger") ||
               searchableControl.Contains("paddle") ||
               searchableControl.Contains("shift") ||
               searchableControl.Contains("gear") ||
               searchableControl.Contains("press");
    }

    /// <summary>
    /// Returns a value from 0 to 1. Buttons give 1 or 0 from isPressed. Other controls try
    /// EvaluateMagnitude, which reports -1 when a control has no magnitude, so a negative, NaN or
    /// infinite result falls through to reading the raw value. Floats and doubles then give their
    /// clamped absolute value (-0.6 gives 0.6, 3 gives 1), and integer types and bools give 1 when
    /// non-zero or true. Any other value type, or an exception in both attempts, gives 0.
    /// </summary>
    private float GetInputControlMagnitude(InputControl control)
    {
        if (control == null)
        {
            return 0f;
        }

        if (control is UnityEngine.InputSystem.Controls.ButtonControl button)
        {
            return button.isPressed ? 1f : 0f;
        }

        try
        {
            float magnitude = control.EvaluateMagnitude();

            if (!float.IsNaN(magnitude) && !float.IsInfinity(magnitude) && magnitude >= 0f)
            {
                return Mathf.Clamp01(magnitude);
            }
        }
        catch
        {
            // Sommige exotische controls ondersteunen geen magnitude-evaluatie.
        }

        try
        {
            object value = control.ReadValueAsObject();

            if (value is float floatValue)
            {
                return Mathf.Clamp01(Mathf.Abs(floatValue));
            }

            if (value is double doubleValue)
            {
                return Mathf.Clamp01(Mathf.Abs((float)doubleValue));
            }

            if (value is int intValue)
            {
                return intValue != 0 ? 1f : 0f;
            }

            if (value is uint uintValue)
            {
                return uintValue != 0 ? 1f : 0f;
            }

            if (value is short shortValue)
            {
                return shortValue != 0 ? 1f : 0f;
            }

            if (value is byte byteValue)
            {
                return byteValue != 0 ? 1f : 0f;
            }

            if (value is bool boolValue)
            {
                return boolValue ? 1f : 0f;
            }
        }
        catch
        {
            // Sommige exotische controls ondersteunen geen type-gebaseerde waarde-evaluatie.
        }

        return 0f;
    }

    /// <summary>
    /// A non-button control counts as pressed from half magnitude, which lies between the 0.25 and
    /// 0.75 binding thresholds. A control bound by crossing 0.75 therefore reads as pressed in the
    /// same position.
    /// </summary>
    private bool IsInputSystemControlPressed(InputControl control)
    {
        if (control == null)
        {
            return false;
        }

        if (control is UnityEngine.InputSystem.Controls.ButtonControl button)
        {
            return button.isPressed;
        }

        return GetInputControlMagnitude(control) >= 0.5f;
    }

    /// <summary>
    /// Saves what is needed to find the control again after a restart: the product name for the
    /// first lookup pass, the layout for the fallback pass, and the device-relative path. The
    /// legacy key is deleted so ResolveSavedPushToTalkBinding does not pick it up.
    /// </summary>
    private void SaveInputSystemBinding(InputControl control)
    {
        if (control == null || control.device == null)
        {
            return;
        }

        InputDevice device = control.device;
        string controlPath = GetRelativeControlPath(device, control);
        // A null product or layout is saved as empty, which ResolveSavedPushToTalkBinding treats
        // as matching any device in that pass.
        string deviceProduct = device.description.product ?? "";
        string deviceLayout = device.layout ?? "";
        string display = BuildInputSystemBindingDisplay(device, control);

        PlayerPrefs.SetString(PREF_PTT_DISPLAY, display);
        PlayerPrefs.SetString(PREF_PTT_DEVICE_PRODUCT, deviceProduct);
        PlayerPrefs.SetString(PREF_PTT_DEVICE_LAYOUT, deviceLayout);
        PlayerPrefs.SetString(PREF_PTT_CONTROL_PATH, controlPath);
        PlayerPrefs.DeleteKey(PREF_PTT_LEGACY_KEY);
        PlayerPrefs.Save();

        // The live control is kept, so push-to-talk works right away without resolving it again
        // from prefs.
        boundInputSystemControl = control;
        bindingControlPreviousValues.Clear();
        boundLegacyKey = KeyCode.None;

        FinishBinding(display);
    }

    /// <summary>
    /// Strips the device path prefix: a device "/Joystick1" with a control "/Joystick1/button3"
    /// gives "button3". When the control path does not start with the device path plus a slash, the
    /// control's own name is returned instead.
    /// </summary>
    private string GetRelativeControlPath(InputDevice device, InputControl control)
    {
        if (device == null || control == null)
        {
            return "";
        }

        string devicePath = device.path;
        string controlPath = control.path;

        if (!string.IsNullOrWhiteSpace(devicePath) &&
            !string.IsNullOrWhiteSpace(controlPath) &&
            controlPath.StartsWith(devicePath + "/", StringComparison.OrdinalIgnoreCase))
        {
            return controlPath.Substring(devicePath.Length + 1);
        }

        return control.name;
    }

    /// <summary>
    /// Prefers display names and falls back to the layout and the internal name, giving text such
    /// as "Gamepad - Button South".
    /// </summary>
    private string BuildInputSystemBindingDisplay(InputDevice device, InputControl control)
    {
        string deviceName = !string.IsNullOrWhiteSpace(device.displayName)
            ? device.displayName
            : device.layout;

        string controlName = !string.IsNullOrWhiteSpace(control.displayName)
            ? control.displayName
            : control.name;

        return deviceName + " - " + controlName;
    }

    /// <summary>
    /// Walks the contiguous KeyCode range from JoystickButton0 to JoystickButton19. These codes
    /// report a press on any connected joystick, so the resulting binding is not tied to one
    /// device.
    /// </summary>
    private bool TryDetectLegacyJoystickBinding()
    {
        int firstJoystickButtonKeyCode = (int)KeyCode.JoystickButton0;
        int lastJoystickButtonKeyCode = (int)KeyCode.JoystickButton19;

        for (int keyCodeValue = firstJoystickButtonKeyCode; keyCodeValue <= lastJoystickButtonKeyCode; keyCodeValue++)
        {
            KeyCode joystickKeyCode = (KeyCode)keyCodeValue;

            if (Input.GetKeyDown(joystickKeyCode))
            {
                SaveLegacyBinding(joystickKeyCode);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Matches on the enum name, so both the any-joystick codes and per-joystick codes such as
    /// Joystick1Button0 are kept out of the keyboard scan.
    /// </summary>
    private bool IsLegacyJoystickKey(KeyCode key)
    {
        return key.ToString().StartsWith("Joystick", StringComparison.Ordinal);
    }

    /// <summary>
    /// None is refused because it marks "no binding"; mouse buttons are refused for the same reason
    /// pointer devices are left out of the Input System scan.
    /// </summary>
    private bool IsAllowedLegacyKey(KeyCode key)
    {
        switch (key)
        {
            case KeyCode.None:
            case KeyCode.Mouse0:
            case KeyCode.Mouse1:
            case KeyCode.Mouse2:
            case KeyCode.Mouse3:
            case KeyCode.Mouse4:
            case KeyCode.Mouse5:
            case KeyCode.Mouse6:
                return false;
        }

        return true;
    }

    /// <summary>
    /// Stores the key as an int, deletes the device keys, and drops any live Input System control,
    /// so GetBoundButtonPressed reads only this key.
    /// </summary>
    private void SaveLegacyBinding(KeyCode key)
    {
        boundLegacyKey = key;
        boundInputSystemControl = null;
        bindingControlPreviousValues.Clear();

        string display = GetFriendlyLegacyKeyName(key);

        PlayerPrefs.SetInt(PREF_PTT_LEGACY_KEY, (int)key);
        PlayerPrefs.SetString(PREF_PTT_DISPLAY, display);
        PlayerPrefs.DeleteKey(PREF_PTT_DEVICE_PRODUCT);
        PlayerPrefs.DeleteKey(PREF_PTT_DEVICE_LAYOUT);
        PlayerPrefs.DeleteKey(PREF_PTT_CONTROL_PATH);
        PlayerPrefs.Save();

        FinishBinding(display);
    }

    /// <summary>
    /// JoystickButton7 shows as "Steering Wheel / Controller Button 7", and Space shows as
    /// "Keyboard - Space".
    /// </summary>
    private string GetFriendlyLegacyKeyName(KeyCode key)
    {
        string keyName = key.ToString();

        if (keyName.StartsWith("JoystickButton", StringComparison.Ordinal))
        {
            string buttonNumber = keyName.Replace("JoystickButton", "");
            return "Steering Wheel / Controller Button " + buttonNumber;
        }

        return "Keyboard - " + keyName;
    }

    /// <summary>
    /// Shared end of both binding paths. Leaving binding mode hands Update back to
    /// ProcessPushToTalkInput, and the bind button is enabled again.
    /// </summary>
    private void FinishBinding(string display)
    {
        IsWaitingForPushToTalkBinding = false;
        // The button that was just bound is still held, so only its next press counts.
        previousBoundButtonPressed = true;

        if (buttonBindPushToTalk != null)
        {
            buttonBindPushToTalk.SetEnabled(true);
        }

        if (labelPushToTalkBinding != null)
        {
            labelPushToTalkBinding.text = display;
        }

        if (labelPushToTalkStatus != null)
        {
            labelPushToTalkStatus.text = "Bound to " + display + ".";
        }

        SetSaveStatus("Push-to-Talk button saved.");
    }

    /// <summary>
    /// Rebuilds the live binding from PlayerPrefs. A saved legacy key other than None is used as
    /// is. Otherwise the saved path is looked up in two passes, first on devices whose product
    /// matches, then on devices whose layout matches, and the first device with a child at that
    /// path wins. An empty saved product or layout matches every device in its pass. If nothing is
    /// found, the control stays null.
    /// </summary>
    private void ResolveSavedPushToTalkBinding()
    {
        boundInputSystemControl = null;
        boundLegacyKey = KeyCode.None;

        if (PlayerPrefs.HasKey(PREF_PTT_LEGACY_KEY))
        {
            // A stored 0 maps to KeyCode.None, so the lookup falls through to the Input System
            // keys.
            boundLegacyKey = (KeyCode)PlayerPrefs.GetInt(PREF_PTT_LEGACY_KEY, 0);

            if (boundLegacyKey != KeyCode.None)
            {
                return;
            }
        }

        string savedProduct = PlayerPrefs.GetString(PREF_PTT_DEVICE_PRODUCT, "");
        string savedLayout = PlayerPrefs.GetString(PREF_PTT_DEVICE_LAYOUT, "");
        string savedControlPath = PlayerPrefs.GetString(PREF_PTT_CONTROL_PATH, "");

        // With no saved path there is nothing for either pass to look up.
        if (string.IsNullOrWhiteSpace(savedControlPath))
        {
            return;
        }

        for (int i = 0; i < UnityEngine.InputSystem.InputSystem.devices.Count; i++)
        {
            var device = UnityEngine.InputSystem.InputSystem.devices[i];

            if (device == null)
            {
                continue;
            }

            string deviceProduct = device.description.product ?? "";

            if (!string.IsNullOrWhiteSpace(savedProduct) &&
                !string.Equals(savedProduct, deviceProduct, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            InputControl foundControl = device.TryGetChildControl(savedControlPath);

            if (foundControl != null)
            {
                boundInputSystemControl = foundControl;
                return;
            }
        }

        // Fallback for a connected device whose product string does not match the saved one, as
        // long as its layout and control path do.
        for (int i = 0; i < UnityEngine.InputSystem.InputSystem.devices.Count; i++)
        {
            var device = UnityEngine.InputSystem.InputSystem.devices[i];

            if (device == null)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(savedLayout) &&
                !string.Equals(savedLayout, device.layout, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            InputControl foundControl = device.TryGetChildControl(savedControlPath);

            if (foundControl != null)
            {
                boundInputSystemControl = foundControl;
                return;
            }
        }
    }

    /// <summary>
    /// Turns the polled state into edges. If the state goes not pressed, pressed, pressed, not
    /// pressed over four frames, toggle mode flips the session on the second frame only, while hold
    /// mode starts it on the second frame and ends it on the fourth. previousBoundButtonPressed is
    /// updated before the mode check, so it stays current in both modes.
    /// </summary>
    private void ProcessPushToTalkInput()
    {
        bool currentButtonPressed = GetBoundButtonPressed();

        bool buttonPressedThisFrame = currentButtonPressed && !previousBoundButtonPressed;
        bool buttonReleasedThisFrame = !currentButtonPressed && previousBoundButtonPressed;

        previousBoundButtonPressed = currentButtonPressed;

        // Exact string comparison with the toggle constant; any other value, expected or not, runs
        // the hold branch below.
        if (PushToTalkMode == DEFAULT_PTT_MODE)
        {
            if (buttonPressedThisFrame)
            {
                SetPushToTalkActive(!IsPushToTalkActive);
            }

            return;
        }

        if (buttonPressedThisFrame)
        {
            SetPushToTalkActive(true);
        }

        if (buttonReleasedThisFrame)
        {
            SetPushToTalkActive(false);
        }
    }

    /// <summary>
    /// Checks the legacy key first. When no Input System control is held but a path is saved, it
    /// tries resolution again on every frame, so a device connected after startup is picked up as
    /// soon as it appears.
    /// </summary>
    private bool GetBoundButtonPressed()
    {
        if (boundLegacyKey != KeyCode.None)
        {
            return Input.GetKey(boundLegacyKey);
        }

        if (boundInputSystemControl == null &&
            PlayerPrefs.HasKey(PREF_PTT_CONTROL_PATH))
        {
            ResolveSavedPushToTalkBinding();
        }

        return boundInputSystemControl != null &&
               IsInputSystemControlPressed(boundInputSystemControl);
    }

    /// <summary>
    /// Returns early when the state does not change, so PushToTalkStarted and PushToTalkEnded
    /// alternate and never fire twice in a row.
    /// </summary>
    private void SetPushToTalkActive(bool active)
    {
        if (IsPushToTalkActive == active)
        {
            return;
        }

        IsPushToTalkActive = active;

        if (active)
        {
            if (labelPushToTalkStatus != null)
            {
                labelPushToTalkStatus.text = "Listening... speak to HyperLap.";
            }

            PushToTalkStarted?.Invoke();
            return;
        }

        if (labelPushToTalkStatus != null)
        {
            // Checks both the live fields and the stored keys, so a saved binding whose device is
            // not connected still counts as bound for this text.
            labelPushToTalkStatus.text = HasPushToTalkBinding()
                ? "Ready. Press your Push-to-Talk button to speak."
                : "Click Bind Button, then press a steering wheel, controller or keyboard button.";
        }

        PushToTalkEnded?.Invoke();
    }

    private bool HasPushToTalkBinding()
    {
        if (boundLegacyKey != KeyCode.None || PlayerPrefs.HasKey(PREF_PTT_LEGACY_KEY))
        {
            return true;
        }

        if (boundInputSystemControl != null || PlayerPrefs.HasKey(PREF_PTT_CONTROL_PATH))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reads the saved display string rather than the live binding, so a stored binding shows even
    /// before its device is resolved. The "Not Bound" default is also what selects the unbound
    /// hint.
    /// </summary>
    private void RefreshPushToTalkUI()
    {
        string display = PlayerPrefs.GetString(PREF_PTT_DISPLAY, "Not Bound");

        if (labelPushToTalkBinding != null)
        {
            labelPushToTalkBinding.text = display;
        }

        if (buttonBindPushToTalk != null)
        {
            buttonBindPushToTalk.SetEnabled(true);
        }

        if (labelPushToTalkStatus != null)
        {
            labelPushToTalkStatus.text = display == "Not Bound"
                ? "Click Bind Button, then press a steering wheel, controller or keyboard button."
                : "Ready. Press your Push-to-Talk button to speak.";
        }
    }

    /// <summary>
    /// Stops any earlier test and ends its recording before starting a new one, so two tests never
    /// share the device.
    /// </summary>
    private void OnTestMicrophoneClicked(ClickEvent evt)
    {
        StopMicrophoneTest();
        microphoneTestCoroutine = StartCoroutine(TestMicrophoneRoutine());
    }

    /// <summary>
    /// Records a non-looping 2-second clip at 44100 Hz. It waits until the write position moves, up
    /// to 2 s real time, then 0.75 s more, reads back the latest samples and reports a signal when
    /// the peak absolute sample exceeds 0.0025. Every exit path inside the routine enables the
    /// button again and clears microphoneTestCoroutine.
    /// </summary>
    private IEnumerator TestMicrophoneRoutine()
    {
        if (labelMicrophoneStatus != null)
        {
            labelMicrophoneStatus.text = "Listening...";
        }

        if (buttonTestMicrophone != null)
        {
            buttonTestMicrophone.SetEnabled(false);
        }

        string[] devices = UnityEngine.Microphone.devices;

        if (devices == null || devices.Length == 0)
        {
            if (labelMicrophoneStatus != null)
            {
                labelMicrophoneStatus.text = "No Microphone Found";
            }

            if (buttonTestMicrophone != null)
            {
                buttonTestMicrophone.SetEnabled(true);
            }

            microphoneTestCoroutine = null;
            yield break;
        }

        // Null selects the default device, and the same value is passed to GetPosition and End so
        // that they address the recording that was started.
        string deviceName = GetUnityMicrophoneDeviceName();
        AudioClip clip = null;

        try
        {
            clip = UnityEngine.Microphone.Start(
                deviceName,
                false,
                2,
                44100
            );
        }
        catch (Exception e)
        {
            Debug.LogWarning("[AppSettings] Microphone test failed: " + e.Message);
        }

        if (clip == null)
        {
            if (labelMicrophoneStatus != null)
            {
                labelMicrophoneStatus.text = "Microphone Error";
            }

            if (buttonTestMicrophone != null)
            {
                buttonTestMicrophone.SetEnabled(true);
            }

            microphoneTestCoroutine = null;
            yield break;
        }

        // Real time keeps the timeout advancing even when Time.timeScale is zero.
        float timeoutAt = Time.realtimeSinceStartup + 2f;

        while (UnityEngine.Microphone.GetPosition(deviceName) <= 0 && Time.realtimeSinceStartup < timeoutAt)
        {
            yield return null;
        }

        yield return new WaitForSecondsRealtime(0.75f);

        int writePosition = UnityEngine.Microphone.GetPosition(deviceName);
        bool signalDetected = false;

        if (writePosition > 0)
        {
            // Reads at most 8192 floats that end at the write head. For mono with a write position
            // of 33075 (0.75 s), maxSamples is 8192 and startOffset is 33075 - 8192 = 24883, which
            // covers roughly the last 0.19 s.
            int channels = Mathf.Max(1, clip.channels);
            int maxSamples = Mathf.Min(writePosition * channels, 8192);

            if (maxSamples > 0)
            {
                float[] samples = new float[maxSamples];
                // startOffset counts sample frames while maxSamples counts interleaved values,
                // hence the division by channels.
                int startOffset = Mathf.Max(0, writePosition - (maxSamples / channels));

                if (clip.GetData(samples, startOffset))
                {
                    float peak = 0f;

                    for (int i = 0; i < samples.Length; i++)
                    {
                        float absoluteSample = Mathf.Abs(samples[i]);

                        if (absoluteSample > peak)
                        {
                            peak = absoluteSample;
                        }
                    }

                    signalDetected = peak > 0.0025f;
                }
            }
        }

        // Recording is ended whether or not a signal was found.
        UnityEngine.Microphone.End(deviceName);

        if (labelMicrophoneStatus != null)
        {
            labelMicrophoneStatus.text = signalDetected
                ? "Signal Detected"
                : "No Signal Detected";
        }

        if (buttonTestMicrophone != null)
        {
            buttonTestMicrophone.SetEnabled(true);
        }

        microphoneTestCoroutine = null;
    }

    /// <summary>
    /// A blank name or the sentinel gives null, which Unity's Microphone API uses for the default
    /// device.
    /// </summary>
    private string GetUnityMicrophoneDeviceName()
    {
        if (string.IsNullOrWhiteSpace(CurrentMicrophone) ||
            CurrentMicrophone == SYSTEM_DEFAULT_DEVICE)
        {
            return null;
        }

        return CurrentMicrophone;
    }

    /// <summary>
    /// Ends any recording on the currently selected device even when the coroutine has already
    /// finished. Exceptions from the Microphone calls are swallowed so that a reset or a new test
    /// carries on.
    /// </summary>
    private void StopMicrophoneTest()
    {
        if (microphoneTestCoroutine != null)
        {
            StopCoroutine(microphoneTestCoroutine);
            microphoneTestCoroutine = null;
        }

        try
        {
            string activeDevice = GetUnityMicrophoneDeviceName();

            if (Microphone.IsRecording(activeDevice))
            {
                Microphone.End(activeDevice);
            }
        }
        catch
        {
        }

        if (buttonTestMicrophone != null)
        {
            buttonTestMicrophone.SetEnabled(true);
        }
    }

    private void UpdateUIScaleLabel(int percent)
    {
        if (labelUIScaleValue != null)
        {
            labelUIScaleValue.text = $"{percent}%";
        }
    }

    /// <summary>
    /// Switches the PanelSettings to constant pixel size and sets its scale, e.g. 110 gives 1.1.
    /// PanelSettings is an asset, so every UIDocument that uses the same one is rescaled as well.
    /// </summary>
    private void ApplyUIScale(int percent)
    {
        if (sliderUIScale == null)
        {
            return;
        }

        if (uiDocument == null || uiDocument.panelSettings == null)
        {
            return;
        }

        // Clamped again so a caller passing an unchecked value still lands in 0.8–1.25.
        float scale = Mathf.Clamp(percent, 80, 125) / 100f;

        uiDocument.panelSettings.scaleMode = PanelScaleMode.ConstantPixelSize;
        uiDocument.panelSettings.scale = scale;
    }

    private void ApplyStartWithWindows(bool enabled)
    {
        if (DebugLoggingEnabled)
        {
            Debug.Log(
                $"[AppSettings] Start with Windows requested: {enabled}. " +
                "Registry integration is temporarily disabled."
            );
        }

        SetSaveStatus(
            enabled
                ? "Start with Windows saved. Startup integration is temporarily disabled."
                : "Start with Windows disabled."
        );
    }

    /// <summary>
    /// Copies OverlaySettings back into the controls without notifying, converting fractions to
    /// percents. It then syncs the widget enabled state, and sets the edit button caption from the
    /// first OverlayProcessManager found, if any.
    /// </summary>
    private void ApplyOverlaySettingsToUI()
    {
        bool masterEnabled = OverlaySettings.Enabled;

        toggleOverlayEnabled?.SetValueWithoutNotify(masterEnabled);
        toggleOverlayPedals?.SetValueWithoutNotify(OverlaySettings.PedalsEnabled);
        toggleOverlaySteering?.SetValueWithoutNotify(OverlaySettings.SteeringEnabled);
        toggleOverlayGearRpm?.SetValueWithoutNotify(OverlaySettings.GearRpmEnabled);
        toggleOverlaySpeed?.SetValueWithoutNotify(OverlaySettings.SpeedEnabled);
        toggleOverlayTyres?.SetValueWithoutNotify(OverlaySettings.TyresEnabled);

        // Rounded to whole percents for the integer slider, e.g. 0.333 gives 33.
        int opacityValue = Mathf.RoundToInt(OverlaySettings.Opacity * 100f);
        sliderOverlayOpacity?.SetValueWithoutNotify(opacityValue);
        UpdateOverlayOpacityLabel(opacityValue);

        int scaleValue = Mathf.RoundToInt(OverlaySettings.Scale * 100f);
        sliderOverlayScale?.SetValueWithoutNotify(scaleValue);
        UpdateOverlayScaleLabel(scaleValue);

        RefreshOverlayControlsEnabledState(masterEnabled);

        OverlayProcessManager manager = FindFirstObjectByType<OverlayProcessManager>();

        if (buttonEditOverlay != null)
        {
            buttonEditOverlay.text =
                manager != null && manager.IsEditModeRequested
                    ? "Finish Editing"
                    : "Edit Overlay";
        }
    }

    /// <summary>
    /// When a manager exists it receives the change; otherwise the value is written to
    /// OverlaySettings directly and a warning is logged. In both cases the widget controls are then
    /// enabled or disabled to match.
    /// </summary>
    private void SetOverlayMasterEnabled(bool enabled)
    {
        OverlayProcessManager manager = FindFirstObjectByType<OverlayProcessManager>();

        if (manager != null)
        {
            manager.SetOverlayEnabled(enabled);
        }
        else
        {
            OverlaySettings.Enabled = enabled;
            Debug.LogWarning("[AppSettings] OverlayProcessManager not found. " +
                             "Overlay preference was saved, but the process could not be started/stopped immediately.");
        }

        RefreshOverlayControlsEnabledState(enabled);
        SetSaveStatus(
            enabled
                ? "In-game overlay enabled. Use Borderless or Windowed Fullscreen in LMU."
                : "In-game overlay disabled."
        );
    }

    /// <summary>
    /// Reset stays available even while the overlay is off.
    /// </summary>
    private void RefreshOverlayControlsEnabledState(bool enabled)
    {
        overlayWidgetSettings?.SetEnabled(enabled);
        buttonEditOverlay?.SetEnabled(enabled);
        buttonResetOverlay?.SetEnabled(true);
    }

    private void UpdateOverlayOpacityLabel(int value)
    {
        if (labelOverlayOpacityValue != null)
        {
            labelOverlayOpacityValue.text = $"{value}%";
        }
    }

    private void UpdateOverlayScaleLabel(int value)
    {
        if (labelOverlayScaleValue != null)
        {
            labelOverlayScaleValue.text = $"{value}%";
        }
    }

    /// <summary>
    /// Requires the overlay to be enabled and a manager to exist. It starts the overlay process if
    /// it is not running, toggles edit mode, and sets the button caption from the state the manager
    /// returns.
    /// </summary>
    private void OnEditOverlayClicked(ClickEvent evt)
    {
        if (!OverlaySettings.Enabled)
        {
            SetSaveStatus("Enable the in-game overlay before editing its layout.");
            return;
        }

        OverlayProcessManager manager = FindFirstObjectByType<OverlayProcessManager>();

        if (manager == null)
        {
            SetSaveStatus("Overlay process manager is not available.");
            Debug.LogWarning("[AppSettings] OverlayProcessManager not found.");
            return;
        }

        if (!manager.IsOverlayRunning())
        {
            manager.StartOverlay();
        }

        bool editMode = manager.ToggleEditMode();

        if (buttonEditOverlay != null)
        {
            buttonEditOverlay.text = editMode ? "Finish Editing" : "Edit Overlay";
        }

        SetSaveStatus(
            editMode
                ? "Overlay Edit Mode enabled. Drag the widgets on your race screen."
                : "Overlay layout saved. Race Mode restored."
        );
    }

    /// <summary>
    /// Resets widget settings, asks the manager to reset the layout and to leave edit mode if edit
    /// mode was requested, and then refreshes the controls from the reset values.
    /// </summary>
    private void OnResetOverlayClicked(ClickEvent evt)
    {
        OverlaySettings.ResetWidgetSettings();

        OverlayProcessManager manager = FindFirstObjectByType<OverlayProcessManager>();

        if (manager != null)
        {
            manager.ResetOverlayLayout();

            if (manager.IsEditModeRequested)
            {
                manager.ExitEditMode();
            }
        }

        if (buttonEditOverlay != null)
        {
            buttonEditOverlay.text = "Edit Overlay";
        }

        ApplyOverlaySettingsToUI();
        SetSaveStatus("Overlay widgets and layout reset to defaults.");
    }

    /// <summary>
    /// Both LMU handlers call into the singleton, then show its StatusMessage both in the
    /// installation label and on the save status line.
    /// </summary>
    private void OnSelectLmuFolderClicked(ClickEvent evt)
    {
        if (LmuInstallationManager.Instance == null)
        {
            SetSaveStatus("LMU installation manager is not available.");
            return;
        }

        LmuInstallationManager.Instance.SelectInstallFolder();
        RefreshLmuInstallationUI();
        SetSaveStatus(LmuInstallationManager.StatusMessage);
    }

    private void OnRepairLmuInstallationClicked(ClickEvent evt)
    {
        if (LmuInstallationManager.Instance == null)
        {
            SetSaveStatus("LMU installation manager is not available.");
            return;
        }

        LmuInstallationManager.Instance.DetectAndConfigure();
        RefreshLmuInstallationUI();
        SetSaveStatus(LmuInstallationManager.StatusMessage);
    }

    /// <summary>
    /// Two-line label: the status message, then the install path, or a placeholder when none is
    /// set.
    /// </summary>
    private void RefreshLmuInstallationUI()
    {
        if (labelLmuInstallationStatus == null)
        {
            return;
        }

        string path = LmuInstallationManager.InstallPath;
        string displayPath = string.IsNullOrWhiteSpace(path) ? "No LMU folder selected" : path;

        labelLmuInstallationStatus.text =
            $"{LmuInstallationManager.StatusMessage}\n{displayPath}";
    }

    /// <summary>
    /// Stops the microphone test and clears the binding first, so an active session ends with
    /// PushToTalkEnded and no recording is left open. Every app preference is rewritten to its
    /// default, overlay settings are reset through OverlaySettings, and a single Save commits them
    /// all. The controls are then set without notifying, so none of the change handlers save again.
    /// </summary>
    private void OnResetSettingsClicked(ClickEvent evt)
    {
        StopMicrophoneTest();
        ClearPushToTalkBinding();

        PushToTalkMode = DEFAULT_PTT_MODE;
        CurrentMicrophone = SYSTEM_DEFAULT_DEVICE;
        CurrentAudioOutput = SYSTEM_DEFAULT_DEVICE;
        MinimizeToTrayEnabled = true;
        DebugLoggingEnabled = false;

        PlayerPrefs.SetString(PREF_PTT_MODE, DEFAULT_PTT_MODE);
        PlayerPrefs.SetString(PREF_MICROPHONE, SYSTEM_DEFAULT_DEVICE);
        PlayerPrefs.SetString(PREF_AUDIO_OUTPUT, SYSTEM_DEFAULT_DEVICE);
        PlayerPrefs.SetInt(PREF_UI_SCALE, DEFAULT_UI_SCALE);
        PlayerPrefs.SetInt(PREF_START_WITH_WINDOWS, 0);
        PlayerPrefs.SetInt(PREF_MINIMIZE_TO_TRAY, 1);
        PlayerPrefs.SetInt(PREF_RUN_IN_BACKGROUND, 1);
        PlayerPrefs.SetInt(PREF_DEBUG_LOGGING, 0);

        OverlaySettings.ResetToDefaults();

        PlayerPrefs.Save();

        if (dropdownPushToTalkMode != null)
        {
            dropdownPushToTalkMode.SetValueWithoutNotify(DEFAULT_PTT_MODE);
        }

        // Rebuilds the device choices, so the reset microphone is checked against the devices
        // present now.
        SetupDeviceDropdowns();

        if (sliderUIScale != null)
        {
            sliderUIScale.SetValueWithoutNotify(DEFAULT_UI_SCALE);
            UpdateUIScaleLabel(DEFAULT_UI_SCALE);
            ApplyUIScale(DEFAULT_UI_SCALE);
        }

        toggleStartWithWindows?.SetValueWithoutNotify(false);
        toggleMinimizeToTray?.SetValueWithoutNotify(true);

        if (toggleRunInBackground != null)
        {
            toggleRunInBackground.SetValueWithoutNotify(true);
        }

        Application.runInBackground = true;

        toggleDebugLogging?.SetValueWithoutNotify(false);
        ApplyOverlaySettingsToUI();

        // Stops any running overlay process once its settings have been reset.
        OverlayProcessManager manager = FindFirstObjectByType<OverlayProcessManager>();
        manager?.StopOverlay();

        if (labelMicrophoneStatus != null)
        {
            labelMicrophoneStatus.text = "Not Tested";
        }

        ApplyStartWithWindows(false);
        RefreshPushToTalkUI();

        SetSaveStatus("Application settings reset to defaults.");
    }

    /// <summary>
    /// One status line is shared by every section, and each call replaces the previous message.
    /// </summary>
    private void SetSaveStatus(string message)
    {
        if (labelAppSettingsSaveStatus == null)
        {
            return;
        }

        labelAppSettingsSaveStatus.text = message;
    }
}
