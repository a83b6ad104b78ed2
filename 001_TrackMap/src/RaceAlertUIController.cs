/*
 * Shows two yellow-flag alert elements of a UI Toolkit document and makes them blink while the LMU
 * scoring data reports a full-course-yellow phase, or while testYellowFlag is set with
 * useYellowFlagTest on. Start finds the reader and the elements and hides the alerts. Each Update
 * reads the state, ProcessYellowFlagState starts or stops the alert only when the state changes,
 * and UpdateBlink flips the blink on a timer. Both visibility and blinking work by adding and
 * removing the USS classes race-alert-hidden and race-alert-blink-off, so how they look depends on
 * the style sheet.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class RaceAlertUIController : MonoBehaviour
{
    [Header("Race Alerts")]
    [Tooltip("Hoe snel de gele waarschuwing knippert.")]
    public float yellowFlagBlinkInterval = 0.45f;

    [Header("Testing")]
    [Tooltip("Druk hier tijdens Play Mode op om de Yellow Flag UI handmatig aan/uit te zetten.")]
    public bool testYellowFlag = false;

    [Tooltip("Als dit aanstaat, gebruikt het script de testwaarde hierboven in plaats van LMU yellow flag data.")]
    public bool useYellowFlagTest = false;

    [Header("Debug")]
    public bool enableDebugLogs = true;

    [SerializeField]
    private UIDocument uiDocument;

    private LMUDataReader lmuDataReader;

    private VisualElement telemetryYellowFlagAlert;
    private VisualElement coachYellowFlagAlert;

    /// <summary>
    /// True while the alert is shown; each new reading is compared with it so that only changes
    /// start or stop the alert.
    /// </summary>
    private bool yellowFlagActive = false;
    private bool blinkVisible = true;

    /// <summary>
    /// Unscaled time at which the next blink toggle is due.
    /// </summary>
    private float nextBlinkTime = 0f;

    private void Awake()
    {
        if (uiDocument == null)
        {
            uiDocument = GetComponent<UIDocument>();
        }
    }

    private void Start()
    {
        FindReferences();
        FindUIElements();
        SetYellowFlagVisualState(false);

        if (enableDebugLogs)
        {
            Debug.Log("[RaceAlertUI] RaceAlertUIController started.");
        }
    }

    private void Update()
    {
        // Test mode skips the data reader entirely, so the test toggle works even when there is no
        // LMUDataReader in the scene.
        if (useYellowFlagTest)
        {
            ProcessYellowFlagState(testYellowFlag);
            UpdateBlink();
            return;
        }

        if (lmuDataReader == null)
        {
            // Retried every frame until the reader appears; until then no alert state or blink is
            // updated.
            FindReferences();

            if (lmuDataReader == null)
            {
                return;
            }
        }

        CheckYellowFlag();
        UpdateBlink();
    }

    private void FindReferences()
    {
        if (lmuDataReader == null)
        {
            lmuDataReader = FindFirstObjectByType<LMUDataReader>();
        }

        if (uiDocument == null)
        {
            uiDocument = GetComponent<UIDocument>();
        }
    }

    private void FindUIElements()
    {
        if (uiDocument == null)
        {
            Debug.LogError("[RaceAlertUI] UIDocument not found.");
            return;
        }

        VisualElement root = uiDocument.rootVisualElement;

        if (root == null)
        {
            Debug.LogError("[RaceAlertUI] rootVisualElement is null.");
            return;
        }

        telemetryYellowFlagAlert = root.Q<VisualElement>("TelemetryYellowFlagAlert");
        coachYellowFlagAlert = root.Q<VisualElement>("CoachYellowFlagAlert");

        if (telemetryYellowFlagAlert == null)
        {
            Debug.LogWarning("[RaceAlertUI] TelemetryYellowFlagAlert not found.");
        }

        if (coachYellowFlagAlert == null)
        {
            Debug.LogWarning("[RaceAlertUI] CoachYellowFlagAlert not found.");
        }

        if (enableDebugLogs && telemetryYellowFlagAlert != null && coachYellowFlagAlert != null)
        {
            Debug.Log("[RaceAlertUI] Both Yellow Flag UI elements found.");
        }
    }

    private void CheckYellowFlag()
    {
        if (lmuDataReader == null)
        {
            return;
        }

        // Only the full-course-yellow game phase counts as yellow; every other phase value clears
        // the alert.
        bool yellowNow = lmuDataReader.LatestScoring.mGamePhase == (byte)LMUDataReader.GamePhase.FullCourseYellow;

        ProcessYellowFlagState(yellowNow);
    }

    private void ProcessYellowFlagState(bool yellowNow)
    {
        // Repeated readings of the same state return here, so the blink timer is not reset every
        // frame.
        if (yellowNow == yellowFlagActive)
        {
            return;
        }

        yellowFlagActive = yellowNow;

        if (yellowFlagActive)
        {
            StartYellowFlagAlert();
        }
        else
        {
            StopYellowFlagAlert();
        }
    }

    private void StartYellowFlagAlert()
    {
        blinkVisible = true;
        // The interval is clamped to at least 0.15 s: the default 0.45 gives a toggle every 0.45
        // s, while 0.05 would still give 0.15 s.
        nextBlinkTime = Time.unscaledTime + Mathf.Max(0.15f, yellowFlagBlinkInterval);

        SetYellowFlagVisualState(true);
        SetBlinkState(true);

        if (enableDebugLogs)
        {
            if (useYellowFlagTest)
            {
                Debug.Log("[RaceAlertUI] TEST YELLOW FLAG ACTIVE.");
            }
            else
            {
                Debug.Log("[RaceAlertUI] YELLOW FLAG ACTIVE.");
            }
        }
    }

    private void StopYellowFlagAlert()
    {
        // Resetting to visible and removing the blink-off class means the next activation begins
        // from a shown state.
        blinkVisible = true;

        SetBlinkState(true);
        SetYellowFlagVisualState(false);

        if (enableDebugLogs)
        {
            if (useYellowFlagTest)
            {
                Debug.Log("[RaceAlertUI] TEST Yellow Flag cleared.");
            }
            else
            {
                Debug.Log("[RaceAlertUI] Yellow Flag cleared.");
            }
        }
    }

    private void UpdateBlink()
    {
        if (!yellowFlagActive)
        {
            return;
        }

        // Unscaled time keeps the blink running when Time.timeScale is 0.
        if (Time.unscaledTime < nextBlinkTime)
        {
            return;
        }

        // The next toggle is scheduled from the current time, not from the previous deadline, so a
        // long frame delays later toggles instead of producing a burst.
        nextBlinkTime = Time.unscaledTime + Mathf.Max(0.15f, yellowFlagBlinkInterval);

        blinkVisible = !blinkVisible;
        SetBlinkState(blinkVisible);
    }

    private void SetBlinkState(bool visible)
    {
        SetElementBlinkState(telemetryYellowFlagAlert, visible);
        SetElementBlinkState(coachYellowFlagAlert, visible);
    }

    private void SetElementBlinkState(VisualElement element, bool visible)
    {
        if (element == null)
        {
            return;
        }

        if (visible)
        {
            // Blinking only adds or removes this class; overall visibility is still controlled by
            // race-alert-hidden.
            element.RemoveFromClassList("race-alert-blink-off");
        }
        else
        {
            element.AddToClassList("race-alert-blink-off");
        }
    }

    private void SetYellowFlagVisualState(bool visible)
    {
        SetElementVisible(telemetryYellowFlagAlert, visible);
        SetElementVisible(coachYellowFlagAlert, visible);
    }

    private void SetElementVisible(VisualElement element, bool visible)
    {
        if (element == null)
        {
            return;
        }

        if (visible)
        {
            element.RemoveFromClassList("race-alert-hidden");
        }
        else
        {
            element.AddToClassList("race-alert-hidden");
        }
    }
}
