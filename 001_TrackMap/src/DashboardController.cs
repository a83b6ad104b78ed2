/*
 * Runs a UI Toolkit dashboard. One frame after enable, it looks up named elements in the
 * UIDocument and wires the settings controls to PlayerPrefs and to singleton controllers found by
 * Instance or by a scene search. It also builds session history cards and a filtered coach
 * timeline. Navigation hides every page view, shows one, and rebuilds Home or Coach content when
 * that page opens. Each DropdownField with a parent is hidden and replaced by a button that opens
 * an overlay menu, so the hidden dropdown still holds the value and fires its change callbacks.
 * The controller events subscribed during setup are removed in OnDisable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.SceneManagement;

/// <summary>
/// Only one instance is kept. Awake destroys the GameObject of any later copy, and other code reads
/// the chosen voice id and response length through the read-only properties.
/// </summary>
public class DashboardController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake by the first instance to wake. Any later copy sees it already set and destroys
    /// itself.
    /// </summary>
    public static DashboardController Instance { get; private set; }

    /// <summary>
    /// These are the only two voice ids accepted. Awake replaces any other stored value with
    /// MALE_VOICE_ID, and the voice dropdown maps any text containing "Maya" to FEMALE_VOICE_ID and
    /// every other text to MALE_VOICE_ID.
    /// </summary>
    public const string MALE_VOICE_ID = "26";
    public const string FEMALE_VOICE_ID = "21";

    public string CurrentVoiceId { get; private set; }
    /// <summary>
    /// Held to one of "Short", "Medium" or "Detailed" by Awake and SetVoiceResponseLength. It also
    /// picks which response card carries the active class.
    /// </summary>
    public string CurrentVoiceResponseLength { get; private set; } = "Medium";

    private UIDocument uiDocument;
    private HyperLapLanguageDropdowns languageDropdowns;

    private Label navHome;
    private Label navLive;
    private Label navCoachSettings;
    private Label navVoiceCommands;
    private Label navCoach;
    private Label navTelemetry;
    private Label navSettings;

    private Button buttonQuitApplication;

    private VisualElement viewHome;
    private VisualElement viewLive;
    private VisualElement viewCoachSettings;
    private VisualElement viewVoiceCommands;
    private VisualElement viewCoach;
    private VisualElement viewTelemetry;
    private VisualElement viewSettings;

    private VisualElement cardStartLive;
    private VisualElement cardCoachSettings;
    private VisualElement cardAICoach;

    private Label radioLabel;

    private Label homeSessionCount;
    private VisualElement homeSessionsEmptyState;
    private ScrollView homeSessionScroll;
    private VisualElement homeSessionContainer;

    private SliderInt sliderVolume;
    private Label labelVolumeValue;
    private DropdownField dropdownVoice;
    private DropdownField dropdownSessionMode;
    private Label labelDetectedSession;
    private Label labelEffectiveSessionMode;
    private Label labelSessionModeExplanation;
    private Toggle togglePracticeCoach;
    private Toggle toggleAutomaticOpponentPace;
    /// <summary>
    /// The overlay of the open stable dropdown menu, or null when no menu is open.
    /// OpenStableDropdown always closes the old one first, so at most one exists.
    /// </summary>
    private VisualElement stableDropdownOverlay;

    private VisualElement voiceResponseShort;
    private VisualElement voiceResponseMedium;
    private VisualElement voiceResponseDetailed;

    private PracticeCoachController practiceCoachController;
    private OpponentPaceRadioController opponentPaceRadioController;

    private SessionModeController sessionModeController;
    private SessionHistoryController sessionHistoryController;

    private VisualElement coachEmptyState;
    private VisualElement coachSessionContent;
    private Label coachDemoBadge;
    private Label coachSessionTitle;
    private Label coachSessionDate;
    private Label coachSessionStatus;
    private Label coachLapsValue;
    private Label coachBestLapValue;
    private Label coachBestLapNumberValue;
    private Label coachSessionTypeValue;
    private Label coachTimelineEventCount;
    private ScrollView coachTimelineScroll;
    private VisualElement coachTimelineContainer;

    /// <summary>
    /// navItems and pageViews are refilled in the same order on every UI init. SwitchToPage loops
    /// over them to clear the active and visible state, so lookups that failed leave null entries,
    /// which are skipped.
    /// </summary>
    private readonly List<Label> navItems = new List<Label>();
    private readonly List<VisualElement> pageViews = new List<VisualElement>();
    /// <summary>
    /// Holds the buttons created by SetupStableDropdowns. It is cleared at the start of each run of
    /// that method.
    /// </summary>
    private readonly List<Button> stableDropdownButtons = new List<Button>();

    /// <summary>
    /// When true, InitializeDashboardUI logs the root child count and source asset name after the
    /// one-frame wait, to show whether the tree was already cloned.
    /// </summary>
    [Header("UI Debug")]
    [SerializeField] private bool enableDashboardInitDebug = true;

    /// <summary>
    /// Awake runs before OnEnable on the same component, so the voice id, response length and
    /// volume key are valid before the deferred UI setup reads them.
    /// </summary>
    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            // The return skips preference loading for the duplicate, so only the kept instance
            // touches PlayerPrefs here.
            Destroy(gameObject);
            return;
        }

        // With no stored key this yields MALE_VOICE_ID, so a first launch starts on that voice.
        CurrentVoiceId = PlayerPrefs.GetString("SelectedVoiceId", MALE_VOICE_ID);

        // Any stored value other than the two known ids is replaced and written back, so the next
        // launch reads a valid id straight away.
        if (CurrentVoiceId != MALE_VOICE_ID && CurrentVoiceId != FEMALE_VOICE_ID)
        {
            CurrentVoiceId = MALE_VOICE_ID;
            PlayerPrefs.SetString("SelectedVoiceId", MALE_VOICE_ID);
            PlayerPrefs.Save();
        }

        CurrentVoiceResponseLength = PlayerPrefs.GetString("VoiceResponseLength", "Medium");

        // An invalid length is corrected in memory only. The stored string stays as it was until
        // SetVoiceResponseLength writes a new one.
        if (CurrentVoiceResponseLength != "Short" &&
            CurrentVoiceResponseLength != "Medium" &&
            CurrentVoiceResponseLength != "Detailed")
        {
            CurrentVoiceResponseLength = "Medium";
        }

        // Seeds the key on first run so that SetupVolumeSlider and anything else reading
        // SelectedVolume find 100 rather than relying on their own defaults.
        if (!PlayerPrefs.HasKey("SelectedVolume"))
        {
            PlayerPrefs.SetInt("SelectedVolume", 100);
            PlayerPrefs.Save();
        }
    }

    private void OnEnable()
    {
        // Wait one frame so UIDocument has finished its initial UI build/clone.
        // Without this, the root can still be empty and Query/Q lookups fail.
        StartCoroutine(InitializeDashboardNextFrame());
    }

    /// <summary>
    /// Setup is deferred through a coroutine so that it runs on the following frame, after the
    /// UIDocument has filled its root.
    /// </summary>
    private System.Collections.IEnumerator InitializeDashboardNextFrame()
    {
        yield return null;
        InitializeDashboardUI();
    }

    /// <summary>
    /// Runs on every OnEnable. Every element is fetched by name with Q and becomes null when
    /// missing; each Setup method checks its own fields, so a missing element only disables its own
    /// feature. Element lookups must come before the Setup calls, which read these fields.
    /// </summary>
    private void InitializeDashboardUI()
    {
        uiDocument = GetComponent<UIDocument>();

        if (uiDocument == null)
        {
            Debug.LogError("[DashboardController] UIDocument niet gevonden.");
            return;
        }

        VisualElement root = uiDocument.rootVisualElement;

        // Logged before the null check, so a null root shows up only through the error below.
        if (enableDashboardInitDebug && root != null)
        {
            Debug.Log(
                "[DashboardController] UI init after frame | " +
                $"RootChildren={root.childCount} | " +
                "SourceAsset=" + (uiDocument.visualTreeAsset != null ? uiDocument.visualTreeAsset.name : "NULL"));
        }

        if (root == null)
        {
            Debug.LogError("[DashboardController] rootVisualElement is null.");
            return;
        }

        SetupQuitButton(root);
        // Runs before the controls are set up so popup elements added at panel level can pick up
        // the dashboard styles.
        EnsureDashboardStyleSheetIsPanelWide(root);
        // Navigation
        navHome = root.Q<Label>("NavHome");
        navLive = root.Q<Label>("NavLive");
        navCoachSettings = root.Q<Label>("NavCoachSettings");
        navVoiceCommands = root.Q<Label>("NavVoiceCommands");
        navCoach = root.Q<Label>("NavCoach");
        navTelemetry = root.Q<Label>("NavTelemetry");
        navSettings = root.Q<Label>("NavSettings");

        // Cleared before refilling because this method runs again on every re-enable; without it,
        // SwitchToPage would loop over duplicates.
        navItems.Clear();
        navItems.AddRange(new Label[]
        {
            navHome,
            navLive,
            navCoachSettings,
            navVoiceCommands,
            navCoach,
            navTelemetry,
            navSettings
        });

        // Pages
        viewHome = root.Q<VisualElement>("ViewHome");
        viewLive = root.Q<VisualElement>("ViewLive");
        viewCoachSettings = root.Q<VisualElement>("ViewCoachSettings");
        viewVoiceCommands = root.Q<VisualElement>("ViewVoiceCommands");
        viewCoach = root.Q<VisualElement>("ViewCoach");
        viewTelemetry = root.Q<VisualElement>("ViewTelemetry");
        viewSettings = root.Q<VisualElement>("ViewSettings");

        pageViews.Clear();
        pageViews.AddRange(new VisualElement[]
        {
            viewHome,
            viewLive,
            viewCoachSettings,
            viewVoiceCommands,
            viewCoach,
            viewTelemetry,
            viewSettings
        });

        cardStartLive = root.Q<VisualElement>("CardStartLive");
        cardCoachSettings = root.Q<VisualElement>("CardCoachSettings");
        cardAICoach = root.Q<VisualElement>("CardAICoach");

        radioLabel = root.Q<Label>("RadioLabel");

        homeSessionCount = root.Q<Label>("HomeSessionCount");
        homeSessionsEmptyState = root.Q<VisualElement>("HomeSessionsEmptyState");
        homeSessionScroll = root.Q<ScrollView>("HomeSessionScroll");
        homeSessionContainer = root.Q<VisualElement>("HomeSessionContainer");

        sliderVolume = root.Q<SliderInt>("SliderVolume");
        labelVolumeValue = root.Q<Label>("LabelVolumeValue");
        dropdownVoice = root.Q<DropdownField>("DropdownVoice");

        dropdownSessionMode = root.Q<DropdownField>("DropdownSessionMode");
        labelDetectedSession = root.Q<Label>("LabelDetectedSession");
        labelEffectiveSessionMode = root.Q<Label>("LabelEffectiveSessionMode");
        labelSessionModeExplanation = root.Q<Label>("LabelSessionModeExplanation");

        togglePracticeCoach = root.Q<Toggle>("TogglePracticeCoach");

        toggleAutomaticOpponentPace = root.Q<Toggle>("ToggleAutomaticOpponentPace");
        
        voiceResponseShort = root.Q<VisualElement>("VoiceResponseShort");
        voiceResponseMedium = root.Q<VisualElement>("VoiceResponseMedium");
        voiceResponseDetailed = root.Q<VisualElement>("VoiceResponseDetailed");

        coachDemoBadge = root.Q<Label>("CoachDemoBadge");

        coachEmptyState = root.Q<VisualElement>("CoachEmptyState");
        coachSessionContent = root.Q<VisualElement>("CoachSessionContent");

        coachSessionTitle = root.Q<Label>("CoachSessionTitle");
        coachSessionDate = root.Q<Label>("CoachSessionDate");
        coachSessionStatus = root.Q<Label>("CoachSessionStatus");

        coachLapsValue = root.Q<Label>("CoachLapsValue");
        coachBestLapValue = root.Q<Label>("CoachBestLapValue");
        coachBestLapNumberValue = root.Q<Label>("CoachBestLapNumberValue");
        coachSessionTypeValue = root.Q<Label>("CoachSessionTypeValue");

        coachTimelineEventCount = root.Q<Label>("CoachTimelineEventCount");
        coachTimelineScroll = root.Q<ScrollView>("CoachTimelineScroll");
        coachTimelineContainer = root.Q<VisualElement>("CoachTimelineContainer");

        // The setups run before SetupStableDropdowns, because each replacement button takes its
        // initial text from the dropdown's value at wrap time, and these calls set those values.
        SetupVoiceDropdown();
        SetupVolumeSlider();
        SetupSessionModeDropdown();
        SetupPracticeCoachToggle();
        SetupAutomaticOpponentPaceToggle();
        SetupVoiceResponseLength();

        // Subscribes to history changes and fills the Home and Coach pages once, so both show data
        // before any navigation.
        SetupSessionHistory();

        RegisterEvents();

        // The previous instance is disposed before a new one is built on the current root, as with
        // the Dispose in OnDisable.
        languageDropdowns?.Dispose();
        languageDropdowns = new HyperLapLanguageDropdowns(root);
        // Runs last, so every DropdownField present by now, including any created above, is
        // wrapped.
        SetupStableDropdowns(root);
    }

    /// <summary>
    /// Finds the stylesheet named "DasboardUI" anywhere under the document root, matching
    /// case-insensitively, and attaches it to the panel's own visual tree. Elements added at panel
    /// level, outside the document's subtree, then also get those styles. It returns early if there
    /// is no panel yet, no match is found, or the sheet is already attached.
    /// </summary>
    private void EnsureDashboardStyleSheetIsPanelWide(VisualElement root)
    {
        if (root == null || root.panel == null || root.panel.visualTree == null)
        {
            return;
        }

        VisualElement panelRoot = root.panel.visualTree;
        StyleSheet dashboardStyleSheet = FindStyleSheetRecursive(root, "DasboardUI");

        if (dashboardStyleSheet == null)
        {
            Debug.LogWarning(
                "[DashboardController] DasboardUI stylesheet niet gevonden; dropdown popup-styling kon niet panel-wide worden gemaakt.");
            return;
        }

        // This check keeps repeated enables from adding the same sheet to the panel root more than
        // once.
        for (int i = 0; i < panelRoot.styleSheets.count; i++)
        {
            if (panelRoot.styleSheets[i] == dashboardStyleSheet)
            {
                return;
            }
        }

        panelRoot.styleSheets.Add(dashboardStyleSheet);
    }

    /// <summary>
    /// Depth-first search that checks an element's own sheets before its children and returns the
    /// first match. It walks hierarchy rather than the logical children, so internal children of
    /// composite elements are searched too.
    /// </summary>
    private StyleSheet FindStyleSheetRecursive(VisualElement element, string styleSheetName)
    {
        if (element == null)
        {
            return null;
        }

        for (int i = 0; i < element.styleSheets.count; i++)
        {
            StyleSheet styleSheet = element.styleSheets[i];

            if (styleSheet != null &&
                string.Equals(styleSheet.name, styleSheetName, StringComparison.OrdinalIgnoreCase))
            {
                return styleSheet;
            }
        }

        for (int i = 0; i < element.hierarchy.childCount; i++)
        {
            StyleSheet found = FindStyleSheetRecursive(element.hierarchy[i], styleSheetName);

            if (found != null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Undoes what setup attached. It disposes the language dropdowns, removes an open overlay so
    /// it does not stay on the root, and unsubscribes from the quit button and controller events so
    /// they stop calling into a disabled dashboard.
    /// </summary>
    private void OnDisable()
    {
        languageDropdowns?.Dispose();
        languageDropdowns = null;
        CloseStableDropdown();

        if (buttonQuitApplication != null)
        {
            buttonQuitApplication.clicked -= QuitHyperLap;
        }
        if (sessionModeController != null)
        {
            sessionModeController.StateChanged -= RefreshSessionModeUI;
        }
        if (sessionHistoryController != null)
        {
            sessionHistoryController.HistoryChanged -= RefreshSessionHistoryUI;
        }
    }

    /// <summary>
    /// Replaces each DropdownField that has a parent with a Button inserted at the dropdown's index
    /// in that parent, so the button takes its place in layout. The dropdown is hidden but kept as
    /// the value holder. The "stable-dropdown-source" class marks wrapped dropdowns so a later run
    /// skips them instead of wrapping them twice.
    /// </summary>
    private void SetupStableDropdowns(VisualElement root)
    {
        if (root == null)
        {
            return;
        }

        stableDropdownButtons.Clear();

        root
            .Query<DropdownField>()
            .ForEach(dropdown =>
            {
                // Dropdowns already marked from an earlier run are skipped here, which stops a
                // second button being stacked next to the same dropdown.
                if (dropdown == null || dropdown.parent == null || dropdown.ClassListContains("stable-dropdown-source"))
                {
                    return;
                }

                VisualElement parent = dropdown.parent;
                // If the dropdown is not found in its parent's hierarchy, the index stays 0 and
                // the button goes first.
                int sourceIndex = 0;

                for (int i = 0; i < parent.hierarchy.childCount; i++)
                {
                    if (parent.hierarchy[i] == dropdown)
                    {
                        sourceIndex = i;
                        break;
                    }
                }

                Button stableButton = new Button();
                stableButton.name = dropdown.name + "StableButton";
                stableButton.text = FormatStableDropdownText(dropdown.value);
                stableButton.tooltip = "Select an option";
                stableButton.AddToClassList("stable-dropdown-button");

                // Only these three classes are copied over, so the button keeps the sizing classes
                // the hidden dropdown had.
                if (dropdown.ClassListContains("setting-dropdown"))
                {
                    stableButton.AddToClassList("setting-dropdown");
                }

                if (dropdown.ClassListContains("session-mode-dropdown"))
                {
                    stableButton.AddToClassList("session-mode-dropdown");
                }

                if (dropdown.ClassListContains("app-setting-dropdown"))
                {
                    stableButton.AddToClassList("app-setting-dropdown");
                }

                // The lambda captures this dropdown and its button, so each button opens a menu
                // filled from its own dropdown.
                stableButton.clicked += () => OpenStableDropdown(root, dropdown, stableButton);

                // Keeps the button text in sync whenever the dropdown's value changes with
                // notification, including when a menu option is picked. SetValueWithoutNotify does
                // not run this callback.
                dropdown.RegisterValueChangedCallback(evt =>
                {
                    stableButton.text = FormatStableDropdownText(evt.newValue);
                });

                dropdown.AddToClassList("stable-dropdown-source");
                dropdown.style.display = DisplayStyle.None;
                // The dropdown is hidden before the button goes in at its index, so the button
                // appears in the dropdown's former slot.
                parent.Insert(sourceIndex, stableButton);
                stableDropdownButtons.Add(stableButton);
            });
    }

    /// <summary>
    /// Appends a down arrow. For example, "Race" becomes "Race   ▾", while null or whitespace
    /// becomes "Select an option   ▾".
    /// </summary>
    private string FormatStableDropdownText(string value)
    {
        return (string.IsNullOrWhiteSpace(value) ? "Select an option" : value) + "   ▾";
    }

    /// <summary>
    /// Builds a menu of option buttons inside a focusable overlay added to the root. Picking an
    /// option sets dropdown.value, which fires the dropdown's own change callbacks, then closes the
    /// menu. A press on the overlay outside the menu, or Escape, closes it too.
    /// </summary>
    private void OpenStableDropdown(VisualElement root, DropdownField dropdown, Button anchorButton)
    {
        // Closing first keeps only one overlay at a time. It also means a call with no choices
        // still closes any menu that was open.
        CloseStableDropdown();

        if (root == null || dropdown == null || anchorButton == null || dropdown.choices == null || dropdown.choices.Count == 0)
        {
            return;
        }

        stableDropdownOverlay = new VisualElement();
        stableDropdownOverlay.name = "StableDropdownOverlay";
        stableDropdownOverlay.AddToClassList("stable-dropdown-overlay");
        stableDropdownOverlay.focusable = true;

        VisualElement menu = new VisualElement();
        menu.AddToClassList("stable-dropdown-menu");

        // The width is at least 250. Height is 40 per choice plus 8, capped at 320: 5 choices give
        // 208, and 10 choices give 408, capped to 320.
        float width = Mathf.Max(anchorButton.worldBound.width, 250f);
        float menuHeight = Mathf.Min(dropdown.choices.Count * 40f + 8f, 320f);
        // Both candidate positions sit 3 units off the button's edge: below its bottom or above
        // its top. They are converted from world to root-local coordinates, because the menu is
        // placed inside the root.
        Vector2 below = root.WorldToLocal(new Vector2(anchorButton.worldBound.xMin, anchorButton.worldBound.yMax + 3f));
        Vector2 above = root.WorldToLocal(new Vector2(anchorButton.worldBound.xMin, anchorButton.worldBound.yMin - 3f));
        // Left is clamped so the menu stays 6 units inside the root. With a root width of 800 and
        // width 250, the maximum is 544, so a button at x 700 gives left 544. When the root is
        // narrower than the menu, the upper bound drops to 6.
        float left = Mathf.Clamp(below.x, 6f, Mathf.Max(6f, root.resolvedStyle.width - width - 6f));
        float top = below.y;

        // Flips above the button when the menu would end within 6 units of the root's bottom. For
        // example, with a root height of 600, below.y 450 and menu height 208: 658 > 594, so top
        // becomes max(6, above.y - 208).
        if (top + menuHeight > root.resolvedStyle.height - 6f)
        {
            top = Mathf.Max(6f, above.y - menuHeight);
        }

        menu.style.left = left;
        menu.style.top = top;
        menu.style.width = width;
        menu.style.maxHeight = menuHeight;

        ScrollView scroll = new ScrollView(ScrollViewMode.Vertical);
        scroll.AddToClassList("stable-dropdown-scroll");
        scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
        scroll.verticalScrollerVisibility = ScrollerVisibility.Auto;

        // One button is made per choice, in list order. Each option's click handler uses its own
        // copy of the choice string.
        foreach (string choice in dropdown.choices)
        {
            string capturedChoice = choice;
            Button option = new Button();
            option.text = capturedChoice;
            option.AddToClassList("stable-dropdown-option");

            // The current value is highlighted by an exact string match, so a value not in the
            // choices highlights nothing.
            if (capturedChoice == dropdown.value)
            {
                option.AddToClassList("stable-dropdown-option-selected");
            }

            option.clicked += () =>
            {
                dropdown.value = capturedChoice;
                CloseStableDropdown();
            };

            scroll.Add(option);
        }

        // Presses inside the menu stop here, so they never reach the overlay's close handler or
        // any element further up.
        menu.RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation(), TrickleDown.NoTrickleDown);

        stableDropdownOverlay.RegisterCallback<PointerDownEvent>(evt =>
        {
            // The target check means only presses directly on the overlay's own area close the
            // menu, not presses on its descendants.
            if (evt.target == stableDropdownOverlay)
            {
                CloseStableDropdown();
            }
        }, TrickleDown.NoTrickleDown);

        // Key events reach this handler only while the overlay has focus, which is why the overlay
        // is focusable and focused after it is added.
        stableDropdownOverlay.RegisterCallback<KeyDownEvent>(evt =>
        {
            if (evt.keyCode == KeyCode.Escape)
            {
                CloseStableDropdown();
                evt.StopPropagation();
            }
        }, TrickleDown.NoTrickleDown);

        menu.Add(scroll);
        stableDropdownOverlay.Add(menu);
        // The overlay is added to the root and brought to front so it draws above the pages, then
        // focused so Escape works straight away.
        root.Add(stableDropdownOverlay);
        stableDropdownOverlay.BringToFront();
        stableDropdownOverlay.Focus();
    }

    /// <summary>
    /// Safe to call when no menu is open, which OpenStableDropdown and OnDisable both rely on.
    /// </summary>
    private void CloseStableDropdown()
    {
        if (stableDropdownOverlay == null)
        {
            return;
        }

        stableDropdownOverlay.RemoveFromHierarchy();
        stableDropdownOverlay = null;
    }
    /// <summary>
    /// Removing the handler before adding it leaves exactly one subscription, even though this runs
    /// on every re-enable.
    /// </summary>
    private void SetupQuitButton(VisualElement root)
    {
        buttonQuitApplication = root.Q<Button>("ButtonQuitApplication");

        if (buttonQuitApplication == null)
        {
            Debug.LogError("[DashboardController] ButtonQuitApplication niet gevonden in DashboardUI.uxml.");
            return;
        }

        buttonQuitApplication.clicked -= QuitHyperLap;
        buttonQuitApplication.clicked += QuitHyperLap;

        // Quit blijft ook op Home altijd beschikbaar.
        buttonQuitApplication.SetEnabled(true);
    }
    private void QuitHyperLap()
    {
        Debug.Log("[DashboardController] EXIT HYPERLAP clicked.");

        // In build wordt de applicatie afgesloten.
        Application.Quit(0);
    }
    
    /// <summary>
    /// The initial text is set without notify, so it does not save prefs or change the radio label.
    /// Later changes store the voice id and save at once.
    /// </summary>
    private void SetupVoiceDropdown()
    {
        if (dropdownVoice == null)
        {
            return;
        }

        string currentText = CurrentVoiceId == FEMALE_VOICE_ID
            ? "Maya - Race Engineer"
            : "James - Race Engineer (Default)";

        dropdownVoice.SetValueWithoutNotify(currentText);

        dropdownVoice.RegisterValueChangedCallback(evt =>
        {
            // A null value, or any text without "Maya", selects MALE_VOICE_ID, so that voice is
            // the fallback for unknown entries.
            if (evt.newValue != null && evt.newValue.Contains("Maya"))
            {
                CurrentVoiceId = FEMALE_VOICE_ID;
                PlayerPrefs.SetString("SelectedVoiceId", FEMALE_VOICE_ID);

                if (radioLabel != null)
                {
                    radioLabel.text = "[Voice Engine] Switched to Maya.";
                }
            }
            else
            {
                CurrentVoiceId = MALE_VOICE_ID;
                PlayerPrefs.SetString("SelectedVoiceId", MALE_VOICE_ID);

                if (radioLabel != null)
                {
                    radioLabel.text = "[Voice Engine] Switched to James.";
                }
            }

            PlayerPrefs.Save();
        });
    }

    private void SetupVolumeSlider()
    {
        if (sliderVolume == null)
        {
            Debug.LogWarning("[DashboardController] SliderVolume niet gevonden.");
            return;
        }

        // Prevent the slider from steering the page while scrolling.
        // The slider can still be changed with mouse drag or keyboard.
        sliderVolume.focusable = false;

        // A stored 150 shows and applies as 100, but the stored value is only rewritten when the
        // slider changes.
        int savedVolume = PlayerPrefs.GetInt("SelectedVolume", 100);
        savedVolume = Mathf.Clamp(savedVolume, 0, 100);

        sliderVolume.SetValueWithoutNotify(savedVolume);
        UpdateVolumeLabel(savedVolume);
        // Applying on setup makes the audio match the stored setting without any user action.
        ApplyVolumeToHyperLapManager(savedVolume);

        sliderVolume.RegisterValueChangedCallback(evt =>
        {
            // Each change is clamped, shown, saved at once and applied. For example, 75 is sent to
            // the manager as 0.75.
            int volumePercent = Mathf.Clamp(evt.newValue, 0, 100);

            UpdateVolumeLabel(volumePercent);

            PlayerPrefs.SetInt("SelectedVolume", volumePercent);
            PlayerPrefs.Save();

            ApplyVolumeToHyperLapManager(volumePercent);
        });

        // After releasing the slider, remove focus so mouse wheel scrolling
        // continues to scroll the page instead of changing the slider value.
        sliderVolume.RegisterCallback<PointerUpEvent>(evt =>
        {
            sliderVolume.Blur();
        });

        Debug.Log($"[DashboardController] Volume initialized at {savedVolume}%");
    }

    private void UpdateVolumeLabel(int volumePercent)
    {
        if (labelVolumeValue != null)
        {
            labelVolumeValue.text = $"{volumePercent}%";
        }
    }

    /// <summary>
    /// Looks for the manager through Instance, then falls back to a scene search. Volume arrives as
    /// a percentage and is passed on as a 0 to 1 fraction: 100 becomes 1.0, and 35 becomes 0.35.
    /// </summary>
    private void ApplyVolumeToHyperLapManager(int volumePercent)
    {
        HyperLapManager manager = HyperLapManager.Instance;

        if (manager == null)
        {
            manager = FindFirstObjectByType<HyperLapManager>();
        }

        if (manager == null)
        {
        // Manager kan op dit moment nog niet bestaan.
        // Dat is prima; de PlayerPrefs waarde is al opgeslagen.
        return;
    }

    manager.UpdateAudioVolume(volumePercent / 100f);
    }

    /// <summary>
    /// Connects the mode dropdown and labels to SessionModeController. When no controller is found,
    /// only the detected-session label is set, and the dropdown is left unhooked with whatever
    /// value it already had.
    /// </summary>
    private void SetupSessionModeDropdown()
    {
        sessionModeController = SessionModeController.Instance;

        if (sessionModeController == null)
        {
            sessionModeController = FindFirstObjectByType<SessionModeController>();
        }

        if (sessionModeController == null)
        {
            Debug.LogWarning("[DashboardController] SessionModeController niet gevonden.");

            if (labelDetectedSession != null)
            {
                labelDetectedSession.text = "Session controller unavailable";
            }

            return;
        }

        if (dropdownSessionMode != null)
        {
            dropdownSessionMode.SetValueWithoutNotify(GetSessionModeDropdownText(sessionModeController.SelectedMode));

            // A user pick is parsed into a mode, handed to the controller, and then the labels are
            // refreshed right away, in case the controller raises no event for it.
            dropdownSessionMode.RegisterValueChangedCallback(evt =>
            {
                HyperLapSessionMode selectedMode = ParseSessionMode(evt.newValue);
                sessionModeController.SetSelectedMode(selectedMode);
                RefreshSessionModeUI();
            });
        }

        // The unsubscribe before subscribing keeps a single handler across repeated setup runs.
        sessionModeController.StateChanged -= RefreshSessionModeUI;
        sessionModeController.StateChanged += RefreshSessionModeUI;

        RefreshSessionModeUI();
    }

    /// <summary>
    /// Exact match on "Practice" or "Race". Anything else, including "Auto (Recommended)" or null,
    /// means Auto. It must stay in step with GetSessionModeDropdownText so the text round-trips.
    /// </summary>
    private HyperLapSessionMode ParseSessionMode(string value)
    {
        if (value == "Practice")
        {
            return HyperLapSessionMode.Practice;
        }

        if (value == "Race")
        {
            return HyperLapSessionMode.Race;
        }

        return HyperLapSessionMode.Auto;
    }

    private string GetSessionModeDropdownText(HyperLapSessionMode mode)
    {
        switch (mode)
        {
            case HyperLapSessionMode.Practice:
                return "Practice";

            case HyperLapSessionMode.Race:
                return "Race";

            default:
                return "Auto (Recommended)";
        }
    }

    /// <summary>
    /// Called on controller StateChanged and after a user pick. It sets the dropdown without
    /// notify, so the callback does not call SetSelectedMode again. The detected label shows the
    /// manual mode name, or in Auto the controller's detected session name.
    /// </summary>
    private void RefreshSessionModeUI()
    {
        if (sessionModeController == null)
        {
            return;
        }

        if (dropdownSessionMode != null)
        {
            dropdownSessionMode.SetValueWithoutNotify(GetSessionModeDropdownText(sessionModeController.SelectedMode));
        }

        if (labelDetectedSession != null)
        {
            if (sessionModeController.SelectedMode == HyperLapSessionMode.Practice)
            {
                labelDetectedSession.text = "Practice";
            }
            else if (sessionModeController.SelectedMode == HyperLapSessionMode.Race)
            {
                labelDetectedSession.text = "Race";
            }
            else
            {
                labelDetectedSession.text = sessionModeController.DetectedSessionName;
            }
        }

        // The effective label follows IsRaceMode rather than SelectedMode, so in Auto it shows
        // what the controller decided.
        if (labelEffectiveSessionMode != null)
        {
            labelEffectiveSessionMode.text = sessionModeController.IsRaceMode
                ? "Race Mode"
                : "Practice Mode";
        }

        // Picks one of four texts: Auto with race, Auto without race, manual Practice, and
        // anything else, which falls to the manual Race text.
        if (labelSessionModeExplanation != null)
        {
            if (sessionModeController.SelectedMode == HyperLapSessionMode.Auto)
            {
                if (sessionModeController.IsRaceMode)
                {
                    labelSessionModeExplanation.text =
                        "Auto detected a race. Position battles and race-context calls are enabled.";
                }
                else
                {
                    labelSessionModeExplanation.text =
                        "Auto detected a non-race session. Position battle calls are disabled.";
                }
            }
            else if (sessionModeController.SelectedMode == HyperLapSessionMode.Practice)
            {
                labelSessionModeExplanation.text =
                    "Manual Practice override. Position battle calls are disabled.";
            }
            else
            {
                labelSessionModeExplanation.text =
                    "Manual Race override. Position battle calls are enabled.";
            }
        }
    }

    /// <summary>
    /// Without the toggle, setup stops. Without the controller, the toggle is disabled. Otherwise
    /// the toggle is enabled and shows the controller's current state without notify, so no radio
    /// message appears.
    /// </summary>
    private void SetupPracticeCoachToggle()
    {
    practiceCoachController = PracticeCoachController.Instance;

    if (practiceCoachController == null)
    {
        practiceCoachController = FindFirstObjectByType<PracticeCoachController>();
    }

    if (togglePracticeCoach == null)
    {
        Debug.LogWarning("[DashboardController] TogglePracticeCoach niet gevonden in UXML.");
        return;
    }

    if (practiceCoachController == null)
    {
        Debug.LogWarning("[DashboardController] PracticeCoachController niet gevonden.");
        togglePracticeCoach.SetEnabled(false);
        return;
    }

    togglePracticeCoach.SetEnabled(true);
    togglePracticeCoach.SetValueWithoutNotify(practiceCoachController.PracticeCoachEnabled);

    togglePracticeCoach.RegisterValueChangedCallback(evt =>
    {
        // The controller is looked up again at change time if it has become null. If it is still
        // missing, the change is logged and not applied.
        if (practiceCoachController == null)
        {
            practiceCoachController = PracticeCoachController.Instance;

            if (practiceCoachController == null)
            {
                practiceCoachController = FindFirstObjectByType<PracticeCoachController>();
            }
        }

        if (practiceCoachController == null)
        {
            Debug.LogWarning("[DashboardController] Practice Coach toggle changed, but PracticeCoachController is missing.");
            return;
        }

        practiceCoachController.SetPracticeCoachEnabled(evt.newValue);

        if (radioLabel != null)
        {
            radioLabel.text = evt.newValue
                ? "[Practice Coach] Live coaching enabled."
                : "[Practice Coach] Live coaching disabled.";
        }
    });
    }

    /// <summary>
    /// Same pattern as the practice coach toggle. A missing controller disables the toggle, and its
    /// initial value is set without notify.
    /// </summary>
    private void SetupAutomaticOpponentPaceToggle()
    {
    opponentPaceRadioController = OpponentPaceRadioController.Instance;

    if (opponentPaceRadioController == null)
    {
        opponentPaceRadioController = FindFirstObjectByType<OpponentPaceRadioController>();
    }

    if (toggleAutomaticOpponentPace == null)
    {
        Debug.LogWarning("[DashboardController] ToggleAutomaticOpponentPace niet gevonden in UXML.");
        return;
    }

    if (opponentPaceRadioController == null)
    {
        Debug.LogWarning("[DashboardController] OpponentPaceRadioController niet gevonden.");
        toggleAutomaticOpponentPace.SetEnabled(false);
        return;
    }

    toggleAutomaticOpponentPace.SetEnabled(true);
    toggleAutomaticOpponentPace.SetValueWithoutNotify(opponentPaceRadioController.AutomaticOpponentPaceEnabled);

    toggleAutomaticOpponentPace.RegisterValueChangedCallback(evt =>
    {
        // Re-resolves the controller when needed, in case it has become null since setup.
        if (opponentPaceRadioController == null)
        {
            opponentPaceRadioController = OpponentPaceRadioController.Instance;

            if (opponentPaceRadioController == null)
            {
                opponentPaceRadioController = FindFirstObjectByType<OpponentPaceRadioController>();
            }
        }

        if (opponentPaceRadioController == null)
        {
            Debug.LogWarning("[DashboardController] Opponent pace toggle changed, but controller is missing.");
            return;
        }

        opponentPaceRadioController.SetAutomaticOpponentPaceEnabled(evt.newValue);

        if (radioLabel != null)
        {
            radioLabel.text = evt.newValue
                ? "[Opponent Pace] Automatic updates enabled."
                : "[Opponent Pace] Automatic updates disabled. Voice questions remain available.";
        }
    });
    }

    /// <summary>
    /// All three cards must exist, or none is wired. Because ClickEvent bubbles, a click on any
    /// child inside a card also selects that card.
    /// </summary>
    private void SetupVoiceResponseLength()
    {
    if (voiceResponseShort == null ||
        voiceResponseMedium == null ||
        voiceResponseDetailed == null)
    {
        Debug.LogWarning("[DashboardController] Voice response cards niet gevonden in UXML.");
        return;
    }

    ApplyVoiceResponseLengthVisuals();

    voiceResponseShort.RegisterCallback<ClickEvent>(evt =>
    {
        SetVoiceResponseLength("Short");
    });

    voiceResponseMedium.RegisterCallback<ClickEvent>(evt =>
    {
        SetVoiceResponseLength("Medium");
    });

    voiceResponseDetailed.RegisterCallback<ClickEvent>(evt =>
    {
        SetVoiceResponseLength("Detailed");
    });
    }

    /// <summary>
    /// Any other value falls back to "Medium". The choice is stored, saved and shown at once, and
    /// the card highlight is moved.
    /// </summary>
    private void SetVoiceResponseLength(string responseLength)
    {
    if (responseLength != "Short" &&
        responseLength != "Medium" &&
        responseLength != "Detailed")
    {
        responseLength = "Medium";
    }

    CurrentVoiceResponseLength = responseLength;

    PlayerPrefs.SetString("VoiceResponseLength", CurrentVoiceResponseLength);
    PlayerPrefs.Save();

    ApplyVoiceResponseLengthVisuals();

    if (radioLabel != null)
    {
        radioLabel.text = "[Voice Questions] Response length: " + CurrentVoiceResponseLength + ".";
    }

    Debug.Log("[DashboardController] Voice response length set to " + CurrentVoiceResponseLength + ".");
    }

    /// <summary>
    /// Since CurrentVoiceResponseLength is always one of the three strings, exactly one card ends
    /// up with the active class.
    /// </summary>
    private void ApplyVoiceResponseLengthVisuals()
    {
    SetVoiceResponseCardActive(voiceResponseShort, CurrentVoiceResponseLength == "Short");
    SetVoiceResponseCardActive(voiceResponseMedium, CurrentVoiceResponseLength == "Medium");
    SetVoiceResponseCardActive(voiceResponseDetailed, CurrentVoiceResponseLength == "Detailed");
    }

    private void SetVoiceResponseCardActive(VisualElement card, bool active)
    {
    if (card == null)
    {
        return;
    }

    if (active)
    {
        card.AddToClassList("voice-response-card-active");
    }
    else
    {
        card.RemoveFromClassList("voice-response-card-active");
    }
    }

    /// <summary>
    /// Same lookup as the other controllers. With no controller found, both Home and Coach show
    /// their empty states. Otherwise HistoryChanged is subscribed once and both pages are filled
    /// straight away.
    /// </summary>
    private void SetupSessionHistory()
    {
        sessionHistoryController = SessionHistoryController.Instance;

        if (sessionHistoryController == null)
        {
            sessionHistoryController = FindFirstObjectByType<SessionHistoryController>();
        }

        if (sessionHistoryController == null)
        {
            Debug.LogWarning("[DashboardController] SessionHistoryController niet gevonden.");
            ShowHomeEmptyState();
            ShowCoachEmptyState();
            return;
        }

        sessionHistoryController.HistoryChanged -= RefreshSessionHistoryUI;
        sessionHistoryController.HistoryChanged += RefreshSessionHistoryUI;

        RefreshSessionHistoryUI();
    }
    
    /// <summary>
    /// Every history change rebuilds both pages, so the Coach page stays current even while hidden.
    /// </summary>
    private void RefreshSessionHistoryUI()
    {
        RefreshHomeUI();
        RefreshCoachUI();
    }

    /// <summary>
    /// Rebuilds the Home session list from scratch on every call. The count text uses the singular
    /// only for 1, so 1 gives "1 SESSION" and 0 gives "0 SESSIONS". An empty or null list shows the
    /// empty state instead of the scroll view.
    /// </summary>
    private void RefreshHomeUI()
    {
        if (homeSessionContainer == null)
        {
            Debug.LogWarning("[DashboardController] HomeSessionContainer niet gevonden in UXML.");
            return;
        }

        // The container is cleared before any early return, so cards from an earlier build never
        // remain.
        homeSessionContainer.Clear();

        if (sessionHistoryController == null)
        {
            ShowHomeEmptyState();
            return;
        }

        List<SessionHistoryData> sessions = sessionHistoryController.SessionHistory;
        int totalSessions = sessions != null ? sessions.Count : 0;

        if (homeSessionCount != null)
        {
            homeSessionCount.text = $"{totalSessions} " + (totalSessions == 1 ? "SESSION" : "SESSIONS");
        }

        if (sessions == null || sessions.Count == 0)
        {
            ShowHomeEmptyState();
            return;
        }

        if (homeSessionsEmptyState != null)
        {
            homeSessionsEmptyState.style.display = DisplayStyle.None;
        }

        if (homeSessionScroll != null)
        {
            homeSessionScroll.style.display = DisplayStyle.Flex;
        }

        for (int i = 0; i < sessions.Count; i++)
        {
            SessionHistoryData session = sessions[i];

            // Null entries are skipped without a card, but they keep their index, so a null at
            // index 0 means no card is marked latest.
            if (session == null)
            {
                continue;
            }

            // Index 0 is treated as the newest session, so the list order from the controller
            // decides which card gets the latest styling and badge.
            bool isLatest = i == 0;

            VisualElement card = CreateHomeSessionCard(session, isLatest);
            homeSessionContainer.Add(card);
        }

        Debug.Log($"[DashboardController] Home refreshed with {totalSessions} sessions.");
    }

    private void ShowHomeEmptyState()
    {
        if (homeSessionCount != null)
        {
            homeSessionCount.text = "0 SESSIONS";
        }

        if (homeSessionContainer != null)
        {
            homeSessionContainer.Clear();
        }

        if (homeSessionScroll != null)
        {
            homeSessionScroll.style.display = DisplayStyle.None;
        }

        if (homeSessionsEmptyState != null)
        {
            homeSessionsEmptyState.style.display = DisplayStyle.Flex;
        }
    }
    
    /// <summary>
    /// Builds one card: a header with the type, optional LATEST badge, track and date on the left
    /// and a status dot with text on the right, then a row of three stats. It reads FormatLapTime
    /// from the controller, so it relies on RefreshHomeUI having checked that the controller is not
    /// null.
    /// </summary>
    private VisualElement CreateHomeSessionCard(SessionHistoryData session, bool isLatest)
    {
        VisualElement card = new VisualElement();
        card.AddToClassList("home-session-card");

        if (isLatest)
        {
            card.AddToClassList("home-session-card-latest");
        }

        VisualElement headerRow = new VisualElement();
        headerRow.AddToClassList("home-session-card-header");

        VisualElement leftGroup = new VisualElement();
        leftGroup.AddToClassList("home-session-title-group");

        VisualElement typeRow = new VisualElement();
        typeRow.AddToClassList("home-session-type-row");

        Label sessionType = new Label(string.IsNullOrWhiteSpace(session.sessionType)
            ? "SESSION"
            : session.sessionType.ToUpper());
        sessionType.AddToClassList("home-session-type");
        typeRow.Add(sessionType);

        if (isLatest)
        {
            Label latestBadge = new Label("LATEST");
            latestBadge.AddToClassList("home-session-latest-badge");
            typeRow.Add(latestBadge);
        }

        Label trackName = new Label(string.IsNullOrWhiteSpace(session.trackName)
            ? "Unknown Track"
            : session.trackName);
        trackName.AddToClassList("home-session-track");

        Label sessionDate = new Label(BuildSessionDateText(session));
        sessionDate.AddToClassList("home-session-date");

        leftGroup.Add(typeRow);
        leftGroup.Add(trackName);
        leftGroup.Add(sessionDate);

        VisualElement statusGroup = new VisualElement();
        statusGroup.AddToClassList("home-session-status");

        VisualElement statusDot = new VisualElement();
        statusDot.AddToClassList("home-session-status-dot");

        Label statusText = new Label(session.isCompleted ? "Completed" : "In Progress");
        statusText.AddToClassList("home-session-status-text");

        statusGroup.Add(statusDot);
        statusGroup.Add(statusText);

        headerRow.Add(leftGroup);
        headerRow.Add(statusGroup);

        VisualElement statsRow = new VisualElement();
        statsRow.AddToClassList("home-session-stats");

        // The stat flags add modifier classes: BEST LAP gets the blue value style, and the third
        // stat gets the last-stat class.
        VisualElement lapsStat = CreateHomeSessionStat(
            "LAPS",
            session.completedLaps.ToString(),
            false,
            false);

        VisualElement bestLapStat = CreateHomeSessionStat(
            "BEST LAP",
            sessionHistoryController.FormatLapTime(session.bestLapSeconds),
            true,
            false);

        // A best lap number of 0 or less shows "-". A value of 7 shows "Lap 7".
        VisualElement bestLapNumberStat = CreateHomeSessionStat(
            "BEST LAP SET ON",
            session.bestLapNumber > 0 ? $"Lap {session.bestLapNumber}" : "-",
            false,
            true);

        statsRow.Add(lapsStat);
        statsRow.Add(bestLapStat);
        statsRow.Add(bestLapNumberStat);

        card.Add(headerRow);
        card.Add(statsRow);

        return card;
    }

    /// <summary>
    /// Builds a label-over-value block. The flags only add style classes and do not change the
    /// text.
    /// </summary>
    private VisualElement CreateHomeSessionStat(string labelText, string valueText, bool blueValue, bool isLast)
    {
        VisualElement stat = new VisualElement();
        stat.AddToClassList("home-session-stat");

        if (isLast)
        {
            stat.AddToClassList("home-session-stat-last");
        }

        Label label = new Label(labelText);
        label.AddToClassList("home-session-stat-label");

        Label value = new Label(valueText);
        value.AddToClassList("home-session-stat-value");

        if (blueValue)
        {
            value.AddToClassList("home-session-stat-value-blue");
        }

        stat.Add(label);
        stat.Add(value);

        return stat;
    }

    /// <summary>
    /// Shows the controller's LastSession in fixed labels on the Coach page, or the empty state
    /// when there is no controller or no session. The event count and the timeline use the same
    /// filter, so the header number matches the items built.
    /// </summary>
    private void RefreshCoachUI()
    {
        if (sessionHistoryController == null)
        {
            ShowCoachEmptyState();
            return;
        }

        SessionHistoryData session = sessionHistoryController.LastSession;

        if (session == null)
        {
            ShowCoachEmptyState();
            return;
        }

        ShowCoachSessionContent();

        if (coachDemoBadge != null)
        {
            coachDemoBadge.style.display = session.isDemoSession
                ? DisplayStyle.Flex
                : DisplayStyle.None;
        }

        if (coachSessionTitle != null)
        {
            string sessionType = string.IsNullOrWhiteSpace(session.sessionType)
                ? "Session"
                : session.sessionType;

            string trackName = string.IsNullOrWhiteSpace(session.trackName)
                ? "Unknown Track"
                : session.trackName;

            // A session with no type and no track reads "Session • Unknown Track".
            coachSessionTitle.text = sessionType + " • " + trackName;
        }

        if (coachSessionDate != null)
        {
            coachSessionDate.text = BuildSessionDateText(session);
        }

        if (coachSessionStatus != null)
        {
            coachSessionStatus.text = session.isCompleted ? "Completed" : "In Progress";
        }

        if (coachLapsValue != null)
        {
            coachLapsValue.text = session.completedLaps.ToString();
        }

        if (coachBestLapValue != null)
        {
            coachBestLapValue.text = sessionHistoryController.FormatLapTime(session.bestLapSeconds);
        }

        if (coachBestLapNumberValue != null)
        {
            coachBestLapNumberValue.text = session.bestLapNumber > 0
                ? $"Lap {session.bestLapNumber}"
                : "-";
        }

        if (coachSessionTypeValue != null)
        {
            coachSessionTypeValue.text = string.IsNullOrWhiteSpace(session.sessionType)
                ? "Unknown"
                : session.sessionType;
        }

        int importantEventCount = CountImportantCoachEvents(session);

        if (coachTimelineEventCount != null)
        {
            coachTimelineEventCount.text = $"{importantEventCount} " +
                (importantEventCount == 1 ? "EVENT" : "EVENTS");
        }

        BuildTimeline(session);
    }

    /// <summary>
    /// For a completed session with an end time, that end time is used. Otherwise the start time is
    /// used. The string is parsed with DateTime.TryParse under the current culture and reformatted;
    /// a string that does not parse is returned unchanged, and a blank one gives "Latest recorded
    /// session".
    /// </summary>
    private string BuildSessionDateText(SessionHistoryData session)
{
    // For completed sessions the important date is the end time.
    // For active sessions there is no end time yet, so show the start time.
    string dateToUse = session.isCompleted && !string.IsNullOrWhiteSpace(session.endDateTime)
        ? session.endDateTime
        : session.startDateTime;

    if (string.IsNullOrWhiteSpace(dateToUse))
    {
        return "Latest recorded session";
    }

    if (DateTime.TryParse(dateToUse, out DateTime parsedDate))
    {
        return parsedDate.ToString("dd MMM yyyy • HH:mm");
    }

    return dateToUse;
    }

    /// <summary>
    /// Besides swapping visibility, this hides the demo badge and empties the timeline, so nothing
    /// from an earlier session stays visible.
    /// </summary>
    private void ShowCoachEmptyState()
    {
        if (coachEmptyState != null)
        {
            coachEmptyState.style.display = DisplayStyle.Flex;
        }

        if (coachSessionContent != null)
        {
            coachSessionContent.style.display = DisplayStyle.None;
        }

        if (coachDemoBadge != null)
        {
            coachDemoBadge.style.display = DisplayStyle.None;
        }

        if (coachTimelineContainer != null)
        {
            coachTimelineContainer.Clear();
        }
    }

    private void ShowCoachSessionContent()
    {
        if (coachEmptyState != null)
        {
            coachEmptyState.style.display = DisplayStyle.None;
        }

        if (coachSessionContent != null)
        {
            coachSessionContent.style.display = DisplayStyle.Flex;
        }
    }

    /// <summary>
    /// Adds the filtered events in list order and keeps the last one added. No visible events gives
    /// a single message box instead. The scroll to the last item is deferred through the scroll
    /// view's scheduler, since the new items have no layout yet at this point.
    /// </summary>
    private void BuildTimeline(SessionHistoryData session)
{
    if (coachTimelineContainer == null)
    {
        return;
    }

    coachTimelineContainer.Clear();

    if (session.timeline == null || session.timeline.Count == 0)
    {
        ShowCoachTimelineEmptyState();
        return;
    }

    int visibleEventCount = 0;
    VisualElement lastVisibleItem = null;

    for (int i = 0; i < session.timeline.Count; i++)
    {
        SessionTimelineEvent timelineEvent = session.timeline[i];

        if (!ShouldShowCoachTimelineEvent(timelineEvent))
        {
            continue;
        }

        VisualElement item = CreateTimelineItem(timelineEvent);
        coachTimelineContainer.Add(item);
        lastVisibleItem = item;
        visibleEventCount++;
    }

    if (visibleEventCount == 0)
    {
        ShowCoachTimelineEmptyState();
        return;
    }

    // Only scroll while standing on the Coach page. This prevents stale/background
    // data updates from scrolling the Home ScrollView by accident.
    if (IsCoachPageOpen() &&
        coachTimelineScroll != null &&
        lastVisibleItem != null)
    {
        // A local copy is captured for the deferred call. The panel check inside skips the scroll
        // if the item was removed from the tree before the call runs.
        VisualElement itemToScrollTo = lastVisibleItem;

        coachTimelineScroll.schedule.Execute(() =>
        {
            if (coachTimelineScroll != null &&
                itemToScrollTo != null &&
                itemToScrollTo.panel != null)
            {
                coachTimelineScroll.ScrollTo(itemToScrollTo);
            }
        });
    }
    }
    
    /// <summary>
    /// Uses the same test as BuildTimeline. Null entries and a null timeline count as zero.
    /// </summary>
    private int CountImportantCoachEvents(SessionHistoryData session)
{
    if (session == null || session.timeline == null)
    {
        return 0;
    }

    int count = 0;

    for (int i = 0; i < session.timeline.Count; i++)
    {
        if (ShouldShowCoachTimelineEvent(session.timeline[i]))
        {
            count++;
        }
    }

    return count;
    }

    /// <summary>
    /// Five event types always show. A RaceEvent shows unless its title and description contain a
    /// routine traffic phrase. Any other type is hidden.
    /// </summary>
    private bool ShouldShowCoachTimelineEvent(SessionTimelineEvent timelineEvent)
{
    if (timelineEvent == null)
    {
        return false;
    }

    switch (timelineEvent.eventType)
    {
        case SessionTimelineEventType.SessionStart:
        case SessionTimelineEventType.FastestLap:
        case SessionTimelineEventType.PitStop:
        case SessionTimelineEventType.AICoach:
        case SessionTimelineEventType.SessionEnd:
            return true;

        case SessionTimelineEventType.RaceEvent:
            // Lowercased because every keyword is lowercase. For example, a title of "Car ahead
            // for position" becomes "car ahead for position ..." and is hidden.
            string text = (timelineEvent.title + " " + timelineEvent.description).ToLowerInvariant();

            // Skip routine mandatory position-battle traffic.
            // These events are useful for the AI coach, but too noisy for driver replay.
            if (ContainsRoutineTrafficText(text))
            {
                return false;
            }

            return true;

        default:
            return false;
    }
    }

    /// <summary>
    /// Plain substring checks, stopping at the first hit. Because the match is case-sensitive, the
    /// caller must pass lowercased text, and blank text never matches.
    /// </summary>
    private bool ContainsRoutineTrafficText(string text)
{
    if (string.IsNullOrWhiteSpace(text))
    {
        return false;
    }

    string[] routineTrafficKeywords =
    {
        "passing now",
        "traffic clear",
        "faster car approaching",
        "faster class approaching",
        "car ahead for position",
        "car behind for position",
        "car ahead, for position",
        "car behind, for position",
        "multiclass passing",
        "multiclass traffic clear",
        "multiclass approach",
        "lapping car behind",
        "lapped car",
        "not for position",
        "don't fight",
        "do not fight"
    };

    for (int i = 0; i < routineTrafficKeywords.Length; i++)
    {
        if (text.Contains(routineTrafficKeywords[i]))
        {
            return true;
        }
    }

    return false;
    }

    /// <summary>
    /// Replaces the timeline contents with a single "no data" box, so it is never shown alongside
    /// event items.
    /// </summary>
    private void ShowCoachTimelineEmptyState()
{
    if (coachTimelineContainer == null)
    {
        return;
    }

    coachTimelineContainer.Clear();

    VisualElement item = new VisualElement();
    item.AddToClassList("no-data-box");

    Label text = new Label("No important session events recorded.");
    text.AddToClassList("no-data-text");

    item.Add(text);
    coachTimelineContainer.Add(item);
    }
    
    /// <summary>
    /// With no Coach view found, the page never counts as open, so BuildTimeline never scrolls.
    /// </summary>
    private bool IsCoachPageOpen()
{
    if (viewCoach == null)
    {
        return false;
    }

    // Reads the inline display that SwitchToPage sets, so the page counts as open right after a
    // switch, before its next layout.
    return viewCoach.style.display.value != DisplayStyle.None;
    }

    /// <summary>
    /// Lays out three columns: time, a marker with a per-type class and short text, and the title
    /// with its description. A blank time shows "--:--:--", a blank title shows "Event", and a null
    /// description shows as empty.
    /// </summary>
    private VisualElement CreateTimelineItem(SessionTimelineEvent timelineEvent)
{
    VisualElement item = new VisualElement();
    item.AddToClassList("coach-timeline-item");

    VisualElement timeColumn = new VisualElement();
    timeColumn.AddToClassList("coach-timeline-time");

    Label timeText = new Label(
        string.IsNullOrWhiteSpace(timelineEvent.timeText)
            ? "--:--:--"
            : timelineEvent.timeText);

    timeText.AddToClassList("coach-timeline-time-text");
    timeColumn.Add(timeText);

    VisualElement markerColumn = new VisualElement();
    markerColumn.AddToClassList("coach-timeline-marker-column");

    VisualElement marker = new VisualElement();
    marker.AddToClassList("coach-timeline-marker");
    marker.AddToClassList(GetTimelineMarkerClass(timelineEvent.eventType));

    Label markerText = new Label(GetTimelineMarkerText(timelineEvent.eventType));
    markerText.AddToClassList("coach-timeline-marker-text");
    marker.Add(markerText);

    markerColumn.Add(marker);

    VisualElement contentColumn = new VisualElement();
    contentColumn.AddToClassList("coach-timeline-content");

    Label title = new Label(
        string.IsNullOrWhiteSpace(timelineEvent.title)
            ? "Event"
            : timelineEvent.title);

    title.AddToClassList("coach-timeline-event-title");

    Label description = new Label(timelineEvent.description ?? "");
    description.AddToClassList("coach-timeline-event-description");

    contentColumn.Add(title);
    contentColumn.Add(description);

    item.Add(timeColumn);
    item.Add(markerColumn);
    item.Add(contentColumn);

    return item;
    }

    /// <summary>
    /// Maps each event type to a marker style class. Any type not listed gets the session-start
    /// class.
    /// </summary>
    private string GetTimelineMarkerClass(SessionTimelineEventType eventType)
{
    switch (eventType)
    {
        case SessionTimelineEventType.SessionStart:
            return "coach-event-session-start";

        case SessionTimelineEventType.FastestLap:
            return "coach-event-fastest-lap";

        case SessionTimelineEventType.PitStop:
            return "coach-event-pit-stop";

        case SessionTimelineEventType.RaceEvent:
            return "coach-event-race-event";

        case SessionTimelineEventType.AICoach:
            return "coach-event-ai";

        case SessionTimelineEventType.SessionEnd:
            return "coach-event-session-end";

        default:
            return "coach-event-session-start";
    }
    }

    /// <summary>
    /// Maps each event type to the short marker text. Any type not listed gets a bullet.
    /// </summary>
    private string GetTimelineMarkerText(SessionTimelineEventType eventType)
{
    switch (eventType)
    {
        case SessionTimelineEventType.SessionStart:
            return "GO";

        case SessionTimelineEventType.FastestLap:
            return "PB";

        case SessionTimelineEventType.PitStop:
            return "PIT";

        case SessionTimelineEventType.RaceEvent:
            return "!";

        case SessionTimelineEventType.AICoach:
            return "AI";

        case SessionTimelineEventType.SessionEnd:
            return "END";

        default:
            return "•";
    }
    }

    /// <summary>
    /// The nav labels and the three Home cards all lead to SwitchToPage. Each card opens the same
    /// page as its matching nav item. Only the Coach Settings and AI Coach targets pass a card to
    /// highlight; the others pass null, which clears both card highlights.
    /// </summary>
    private void RegisterEvents()
    {
        navHome?.RegisterCallback<ClickEvent>(evt => SwitchToPage(viewHome, navHome, null, "Home"));
        navLive?.RegisterCallback<ClickEvent>(evt => SwitchToPage(viewLive, navLive, null, "Live Assistant"));
        navCoachSettings?.RegisterCallback<ClickEvent>(evt => SwitchToPage(viewCoachSettings, navCoachSettings, cardCoachSettings, "Coach Settings"));
        navVoiceCommands?.RegisterCallback<ClickEvent>(evt => SwitchToPage(viewVoiceCommands, navVoiceCommands, null, "Voice Commands"));
        navCoach?.RegisterCallback<ClickEvent>(evt => SwitchToPage(viewCoach, navCoach, cardAICoach, "AI Coach"));
        navTelemetry?.RegisterCallback<ClickEvent>(evt => SwitchToPage(viewTelemetry, navTelemetry, null, "Telemetry"));
        navSettings?.RegisterCallback<ClickEvent>(evt => SwitchToPage(viewSettings, navSettings, null, "App Settings"));

        cardStartLive?.RegisterCallback<ClickEvent>(evt => SwitchToPage(viewLive, navLive, null, "Live Assistant"));
        cardCoachSettings?.RegisterCallback<ClickEvent>(evt => SwitchToPage(viewCoachSettings, navCoachSettings, cardCoachSettings, "Coach Settings"));
        cardAICoach?.RegisterCallback<ClickEvent>(evt => SwitchToPage(viewCoach, navCoach, cardAICoach, "AI Coach"));
    }

    /// <summary>
    /// Hides every page by inline display, then shows the target. It moves the active nav class,
    /// resets both card highlights before adding one, and posts the page name to the radio label.
    /// Opening Home or Coach rebuilds that page.
    /// </summary>
    private void SwitchToPage(VisualElement targetView, Label activeNav, VisualElement activeCard, string pageName)
    {
        foreach (VisualElement page in pageViews)
        {
            if (page != null)
            {
                page.style.display = DisplayStyle.None;
            }
        }

        if (targetView != null)
        {
            targetView.style.display = DisplayStyle.Flex;
        }

        foreach (Label nav in navItems)
        {
            nav?.RemoveFromClassList("nav-item-active");
        }

        activeNav?.AddToClassList("nav-item-active");

        cardCoachSettings?.RemoveFromClassList("card-active");
        cardAICoach?.RemoveFromClassList("card-active");

        if (activeCard != null)
        {
            activeCard.AddToClassList("card-active");
        }

        if (radioLabel != null)
        {
            radioLabel.text = "[Navigatie] Op " + pageName + " pagina";
        }

        if (targetView == viewHome)
        {
            RefreshHomeUI();
        }

        // The rebuild runs after the Coach view is set visible, so IsCoachPageOpen returns true
        // and BuildTimeline scrolls to the newest event when the page opens.
        if (targetView == viewCoach)
{
    RefreshCoachUI();
    }
    }
}
