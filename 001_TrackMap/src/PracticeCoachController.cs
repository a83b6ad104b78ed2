/*
 * Coaches the player over the radio from live telemetry. Each frame, Update checks the stored
 * enable preference and the session state, tracks changes in the completed-lap count, watches for
 * sustained wheel lockups and, in practice sessions only, records braking zones by lap distance.
 * When a lap completes, its zones become the reference set if it is the fastest valid lap with at
 * least two zones; later zones are matched to the nearest reference zone to produce braking, speed
 * or throttle tips. A coroutine waits for confirmed sector times, compares them with the previous
 * lap and queues a short summary, while invalid laps get track-limit reminders instead. Every call
 * goes through RadioPriorityManager, and all except corner tips carry a relevance check.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PracticeCoachController : MonoBehaviour
{
    [Header("References")]
    [Tooltip("LMUDataReader met live telemetry/scoring.")]
    [SerializeField] private LMUDataReader lmuDataReader;

    [Tooltip("RaceContextController voor completed laps.")]
    [SerializeField] private RaceContextController raceContextController;

    [Tooltip("RaceRadioEvents levert de bevestigde sectortijden van de voltooide ronde.")]
    [SerializeField] private RaceRadioEvents raceRadioEvents;

    [Header("Practice Coach")]
    [Tooltip("Fallback/default als er nog geen PlayerPref bestaat.")]
    [SerializeField] private bool enabledByDefault = true;

    [Header("Coaching Timing")]
    [Tooltip("Minimale tijd tussen twee coaching calls.")]
    [Range(8f, 60f)]
    [SerializeField] private float minimumCoachGapSeconds = 22f;

    [Tooltip("Geen coaching tijdens de eerste volledige reference lap.")]
    [SerializeField] private int minimumCompletedLapsBeforeCoaching = 1;

    [Header("Lap Summary")]
    [Tooltip("Wachttijd na start/finish zodat LMU eerst zijn eigen rondetijd kan melden.")]
    [Range(1f, 8f)]
    [SerializeField] private float lapSummaryDelaySeconds = 3.5f;

    [Tooltip("Na deze tijd is een rondeanalyse niet meer actueel.")]
    [Range(4f, 15f)]
    [SerializeField] private float lapSummaryMaximumAgeSeconds = 9f;

    [Tooltip("Minimaal rondetijdverschil voor een gesproken analyse.")]
    [Range(0.05f, 1f)]
    [SerializeField] private float minimumLapSummaryDeltaSeconds = 0.15f;

    [Header("Invalid Lap Feedback")]
    [Tooltip("Korte feedback wanneer de zojuist voltooide ronde ongeldig was.")]
    [SerializeField] private bool enableInvalidLapFeedback = true;

    [Tooltip("Na deze tijd is invalid-lapfeedback niet meer actueel.")]
    [Range(3f, 12f)]
    [SerializeField] private float invalidLapMessageMaximumAgeSeconds = 7f;

    [Header("Strong Lockup Coaching")]
    [Tooltip("Geeft na een duidelijke lockup één korte rijtip via de radio.")]
    [SerializeField] private bool enableStrongLockupCoaching = true;

    [Tooltip("Minimale remdruk voordat wielslip als rem-lockup telt.")]
    [Range(0.1f, 0.8f)]
    [SerializeField] private float lockupMinimumBrakeInput = 0.20f;

    [Tooltip("Minimale snelheid voor lockupcoaching.")]
    [Range(30f, 160f)]
    [SerializeField] private float lockupMinimumSpeedKmh = 70f;

    [Tooltip("Patch/Ground-verhouding die op een sterke lockup wijst.")]
    [Range(0.2f, 0.9f)]
    [SerializeField] private float strongLockupRatio = 0.38f;

    [Tooltip("De sterke slip moet zo lang aanhouden om ruis te negeren.")]
    [Range(0.05f, 0.5f)]
    [SerializeField] private float strongLockupConfirmationSeconds = 0.15f;

    [Tooltip("Minimale tijd tussen twee lockuptips.")]
    [Range(8f, 60f)]
    [SerializeField] private float strongLockupAdviceCooldownSeconds = 25f;

    [Tooltip("Maximale afstand waarbinnen een reference braking zone mag matchen.")]
    [Range(40f, 250f)]
    [SerializeField] private float referenceZoneMatchDistance = 120f;

    [Header("Corner Detection")]
    [Tooltip("Brake input hierboven start een braking zone.")]
    [Range(0.05f, 0.8f)]
    [SerializeField] private float brakeStartThreshold = 0.18f;

    [Tooltip("Brake input hieronder telt als rem los.")]
    [Range(0f, 0.3f)]
    [SerializeField] private float brakeReleaseThreshold = 0.08f;

    [Tooltip("Throttle hierboven telt als duidelijke exit acceleration.")]
    [Range(0.3f, 1f)]
    [SerializeField] private float exitThrottleThreshold = 0.72f;

    [Tooltip("Minimale snelheid om een braking zone als echte bocht te behandelen.")]
    [Range(30f, 200f)]
    [SerializeField] private float minimumBrakeZoneEntrySpeedKmh = 80f;

    [Tooltip("Maximale duur van één braking/corner zone voordat hij wordt afgebroken.")]
    [Range(3f, 20f)]
    [SerializeField] private float maximumZoneDurationSeconds = 12f;

    [Header("Coach Sensitivity")]
    [Tooltip("Hoeveel meter eerder/later remmen nodig is voor een coaching call.")]
    [Range(5f, 80f)]
    [SerializeField] private float brakingPointDifferenceMeters = 18f;

    [Tooltip("Minimum verschil in minimum corner speed voor een coaching call.")]
    [Range(1f, 20f)]
    [SerializeField] private float minimumSpeedDifferenceKmh = 5f;

    [Tooltip("Minimum verschil in throttle reapply punt voor een coaching call.")]
    [Range(5f, 80f)]
    [SerializeField] private float throttlePointDifferenceMeters = 16f;

    [Tooltip("Kleine positieve coaching alleen bij duidelijke verbetering.")]
    [SerializeField] private bool allowPositiveCoaching = true;

    [Header("Debug")]
    [SerializeField] private bool enableDebugLogs = true;

    /// <summary>
    /// PlayerPrefs key shared by Awake, the enabled getter and SetPracticeCoachEnabled.
    /// </summary>
    private const string PRACTICE_COACH_PREF =
        "PracticeCoachEnabled";

    /// <summary>
    /// Set by the first Awake. Any later instance destroys its own GameObject.
    /// </summary>
    public static PracticeCoachController Instance { get; private set; }

    /// <summary>
    /// Reads PlayerPrefs on every access, so a change made by SetPracticeCoachEnabled is seen on
    /// the next Update and by pending relevance callbacks.
    /// </summary>
    public bool PracticeCoachEnabled
    {
        get
        {
            return PlayerPrefs.GetInt(
                PRACTICE_COACH_PREF,
                enabledByDefault ? 1 : 0
            ) == 1;
        }
    }

    [System.Serializable]
    private class CornerZone
    {
        public float brakeStartDistance;
        public float brakeReleaseDistance;
        public float throttleReapplyDistance;

        public float entrySpeedKmh;
        public float minimumSpeedKmh;

        public float peakBrake;
        public int lapNumber;
    }

    /// <summary>
    /// Zones completed during the lap now being driven. Cleared at every lap change, after
    /// FinalizeCompletedLap has had a chance to copy them into the reference set.
    /// </summary>
    private readonly List<CornerZone> currentLapZones =
        new List<CornerZone>();

    /// <summary>
    /// Clones of the zones from the fastest valid lap with at least two zones. They persist across
    /// laps until ResetReferenceData.
    /// </summary>
    private readonly List<CornerZone> referenceLapZones =
        new List<CornerZone>();

    /// <summary>
    /// A value of -1 means not yet initialised: the next TrackLapChange adopts the current count
    /// without finalising a lap.
    /// </summary>
    private int currentTrackedLap = -1;
    private float bestReferenceLapTime = float.MaxValue;
    /// <summary>
    /// Starts far in the past so the first gap check passes at once.
    /// </summary>
    private float lastCoachCallTime = -999f;

    // Actual sector data van de voltooide ronde.
    private double previousLapSector1 = -1d;
    private double previousLapSector2 = -1d;
    private double previousLapSector3 = -1d;
    private double bestSectorReference1 = -1d;
    private double bestSectorReference2 = -1d;
    private double bestSectorReference3 = -1d;
    /// <summary>
    /// Kept separately from bestReferenceLapTime. It is updated by any lap that reaches sector
    /// storage, with no requirement on how many zones were recorded.
    /// </summary>
    private double bestSectorReferenceLapTime = double.MaxValue;
    /// <summary>
    /// Held so that a newer lap, an invalid lap or a reset can stop a summary that is still
    /// waiting. The coroutine clears it on every exit path.
    /// </summary>
    private Coroutine pendingLapSummaryCoroutine;
    /// <summary>
    /// Reset to 0 by a valid lap. A raw lap time of exactly 0 (no player data) leaves it unchanged.
    /// </summary>
    private int consecutiveInvalidLaps;

    // Debounce voorkomt dat kortstondige slip-spikes
    // als echte lockup worden gemeld.
    private float strongLockupDuration;
    private float lockupClearDuration;
    private float lastStrongLockupAdviceTime = -999f;
    /// <summary>
    /// Set once a tip has been sent for the current sustained lockup, which blocks repeats until
    /// 0.35 s of clear frames ends the event.
    /// </summary>
    private bool strongLockupAdviceSentForEvent;

    private void Awake()
    {
        // Keeps a single instance: the first one registers itself and any duplicate removes
        // itself.
        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            // Returns at once so a duplicate never writes the preference.
            Destroy(gameObject);
            return;
        }

        // Writes the default only once, so later reads no longer depend on the serialized default.
        if (!PlayerPrefs.HasKey(PRACTICE_COACH_PREF))
        {
            PlayerPrefs.SetInt(
                PRACTICE_COACH_PREF,
                enabledByDefault ? 1 : 0
            );

            PlayerPrefs.Save();
        }
    }

    private void Start()
    {
        FindReferences();
    }

    private void Update()
    {
        // Lap tracking pauses as well, so after re-enabling, the next TrackLapChange compares
        // against the lap count from before the coach was disabled.
        if (!PracticeCoachEnabled)
        {
            CancelActiveZone();
            return;
        }

        // Retries the lookup every frame until both core references exist.
        if (lmuDataReader == null || raceContextController == null)
        {
            FindReferences();

            if (lmuDataReader == null || raceContextController == null)
                return;
        }

        // Lap tracking and lockup detection run in practice, qualifying and race session codes.
        // TrackLapChange runs first so a lap change cancels an open zone before corner detection
        // reads the new frame.
        if (!IsValidLapSummaryState())
        {
            CancelActiveZone();
            return;
        }

        TrackLapChange();
        UpdateStrongLockupDetection();

        // Corner detection is narrower and only runs for session codes 0 through 4.
        if (!IsValidPracticeState())
        {
            CancelActiveZone();
            return;
        }

        UpdateCornerDetection();
    }

    /// <summary>
    /// Saves at once. Summaries and radio calls already queued are not stopped here, but their
    /// relevance checks read PracticeCoachEnabled and fail once it is false.
    /// </summary>
    public void SetPracticeCoachEnabled(bool enabled)
    {
        PlayerPrefs.SetInt(
            PRACTICE_COACH_PREF,
            enabled ? 1 : 0
        );

        PlayerPrefs.Save();

        if (!enabled)
        {
            CancelActiveZone();
        }

        if (enableDebugLogs)
        {
            Debug.Log(
                $"[PracticeCoach] Enabled={enabled}");
        }
    }

    public void TogglePracticeCoach()
    {
        SetPracticeCoachEnabled(!PracticeCoachEnabled);
    }

    /// <summary>
    /// Prefers each singleton Instance and falls back to a scene search. LMUDataReader is found
    /// only by scene search. Runs from Start and again from Update while a reference is missing.
    /// </summary>
    private void FindReferences()
    {
        if (lmuDataReader == null)
        {
            lmuDataReader =
                FindFirstObjectByType<LMUDataReader>();
        }

        if (raceContextController == null)
        {
            raceContextController =
                RaceContextController.Instance;
        }

        if (raceContextController == null)
        {
            raceContextController =
                FindFirstObjectByType<RaceContextController>();
        }

        if (raceRadioEvents == null)
        {
            raceRadioEvents = RaceRadioEvents.Instance;
            if (raceRadioEvents == null)
                raceRadioEvents = FindFirstObjectByType<RaceRadioEvents>();
        }
    }

    /// <summary>
    /// Accepts only session codes 0 to 4 while in realtime, and rejects the stopped, over and
    /// paused game phases.
    /// </summary>
    private bool IsValidPracticeState()
    {
        if (lmuDataReader == null || raceContextController == null)
            return false;

        var scoring = lmuDataReader.LatestScoring;

        // FREE_PRACTICE alleen.
        bool validSession =
            scoring.mSession >= 0 &&
            scoring.mSession <= 4;

        if (!validSession)
            return false;

        // Pas coachen als de sessie echt actief is.
        if (!scoring.mInRealtime)
            return false;

        if (scoring.mGamePhase == (byte)LMUDataReader.GamePhase.SessionStopped ||
            scoring.mGamePhase == (byte)LMUDataReader.GamePhase.SessionOver ||
            scoring.mGamePhase == (byte)LMUDataReader.GamePhase.Paused)
        {
            return false;
        }

        return true;
    }

    private bool IsValidLapSummaryState()
    {
        if (lmuDataReader == null || raceContextController == null)
            return false;

        var scoring = lmuDataReader.LatestScoring;

        // Codes 9 and any code above 13 fall into none of these ranges and are rejected.
        bool practice = scoring.mSession >= 0 && scoring.mSession <= 4;
        bool qualifying = scoring.mSession >= 5 && scoring.mSession <= 8;
        bool race = scoring.mSession >= 10 && scoring.mSession <= 13;

        if (!practice && !qualifying && !race)
            return false;

        if (!scoring.mInRealtime)
            return false;

        if (scoring.mGamePhase == (byte)LMUDataReader.GamePhase.SessionStopped ||
            scoring.mGamePhase == (byte)LMUDataReader.GamePhase.SessionOver ||
            scoring.mGamePhase == (byte)LMUDataReader.GamePhase.Paused)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Compares the completed-lap count with the last one seen. For example, with 5 tracked: 6
    /// finalises lap 6, 8 discards the current zones without finalising, and 3 resets all reference
    /// data.
    /// </summary>
    private void TrackLapChange()
    {
        int completedLaps =
            raceContextController.playerCompletedLaps;

        if (currentTrackedLap < 0)
        {
            currentTrackedLap = completedLaps;
            currentLapZones.Clear();
            return;
        }

        if (completedLaps == currentTrackedLap)
            return;

        // Reset / nieuwe sessie / teruggezet volgnummer.
        if (completedLaps < currentTrackedLap)
        {
            // ResetReferenceData sets currentTrackedLap to -1, and the next line overwrites that
            // with the new count, so the lap is not treated as uninitialised.
            ResetReferenceData();
            currentTrackedLap = completedLaps;
            return;
        }

        if (completedLaps == currentTrackedLap + 1)
        {
            FinalizeCompletedLap(completedLaps);
        }
        else
        {
            currentLapZones.Clear();
        }

        currentTrackedLap = completedLaps;
        // Cancels at every lap change so that no zone mixes lap distances from both sides of the
        // line.
        CancelActiveZone();
    }

    /// <summary>
    /// Reads the player's last lap time from scoring on the frame the count goes up, then decides
    /// on invalid-lap feedback, the lap summary and the reference update.
    /// </summary>
    private void FinalizeCompletedLap(int completedLapNumber)
    {
        double rawCompletedLapTime = GetLatestPlayerRawLapTime();
        // A non-positive raw time becomes -1, which fails the valid range below.
        float completedLapTime =
            rawCompletedLapTime > 0d
                ? (float)rawCompletedLapTime
                : -1f;

        // The lap is valid only if its time is strictly between 10 and 1000 s. Raw -1 gives
        // validLap false and invalidLap true. Raw 0 (no player entry) gives both false, so nothing
        // is spoken and the streak is unchanged. Raw 5 is positive but neither valid nor invalid.
        bool validLap =
            completedLapTime > 10f &&
            completedLapTime < 1000f;

        // LMU meldt een dirty lap in LastLapTime als een negatieve waarde,
        // vaak -1.
        bool invalidLap =
            (rawCompletedLapTime < 0d &&
             !double.IsNaN(rawCompletedLapTime) &&
             !double.IsInfinity(rawCompletedLapTime));

        // The streak grows, and feedback is queued, only once the lap number is past the warm-up
        // count.
        if (validLap)
            consecutiveInvalidLaps = 0;
        else if (invalidLap &&
                 completedLapNumber > minimumCompletedLapsBeforeCoaching)
        {
            consecutiveInvalidLaps++;
            QueueInvalidLapFeedback(completedLapNumber);
        }

        // A lap needs at least two recorded zones before it can become the reference.
        bool validZones =
            currentLapZones.Count >= 2;

        // A summary is started for every valid lap past the warm-up count, whatever its zone
        // count.
        if (validLap &&
            completedLapNumber > minimumCompletedLapsBeforeCoaching)
        {
            StartLapSummary(completedLapNumber, completedLapTime);
        }

        if (validLap && validZones)
        {
            // When no reference exists, the first qualifying lap always becomes it. After that,
            // only a strictly faster lap replaces it. The zones are cloned so reference entries
            // are separate objects from current-lap entries.
            if (referenceLapZones.Count == 0 ||
                completedLapTime < bestReferenceLapTime)
            {
                referenceLapZones.Clear();

                for (int i = 0; i < currentLapZones.Count; i++)
                {
                    referenceLapZones.Add(
                        CloneZone(currentLapZones[i])
                    );
                }

                bestReferenceLapTime =
                    completedLapTime;

                if (enableDebugLogs)
                {
                    Debug.Log(
                        $"[PracticeCoach] New reference lap | " +
                        $"Lap={completedLapNumber} | " +
                        $"Time={completedLapTime:F3}s | " +
                        $"Zones={referenceLapZones.Count}");
                }
            }
        }

        currentLapZones.Clear();
    }

    private void QueueInvalidLapFeedback(int completedLapNumber)
    {
        if (!enableInvalidLapFeedback)
            return;

        // Een invalid summary mag niet alsnog een oudere delta kiezen.
        if (pendingLapSummaryCoroutine != null)
        {
            StopCoroutine(pendingLapSummaryCoroutine);
            pendingLapSummaryCoroutine = null;
        }

        string message;

        // The streak has already been incremented. A streak of 1 gives the first text, 2 gives
        // "Watch those track limits", exactly 3 gives the third-in-a-row text, and 4 or more give
        // the last one.
        if (consecutiveInvalidLaps == 3)
        {
            message =
                "Third invalid lap in a row. Come on, keep it clean.";
        }
        else if (consecutiveInvalidLaps > 3)
        {
            message =
                "Another invalid lap. Come on, sort out the limits.";
        }
        else if (consecutiveInvalidLaps == 2)
        {
            message =
                "Another invalid lap. Watch those track limits.";
        }
        else
        {
            message =
                "Lap invalid. Keep it within the track limits.";
        }

        // Real time is used for the age check, so it is unaffected by time scale.
        float createdAt = Time.realtimeSinceStartup;

        RadioPriorityManager radio =
            RadioPriorityManager.Instance;

        if (radio == null)
        {
            if (enableDebugLogs)
                Debug.LogWarning(
                    "[PracticeCoach] Invalid-lap call skipped: " +
                    "RadioPriorityManager missing.");

            // The streak has already been counted even though no call is made.
            return;
        }

        radio.RequestDirectCall(
            message,
            RadioPriority.Low,
            "INVALID_LAP",

            // Blijf relevant zolang de speler nog in de eerste sector
            // van de volgende ronde zit.
            () =>
            {
                if (!PracticeCoachEnabled ||
                    !IsValidLapSummaryState() ||
                    raceContextController == null)
                    return false;

                // The call stays valid only while the lap count is unchanged, telemetry reports
                // sector 1, and the message is younger than the maximum age.
                return
                    raceContextController.playerCompletedLaps ==
                        completedLapNumber &&
                    lmuDataReader.LatestTelemetry.mSector == 1 &&
                    Time.realtimeSinceStartup - createdAt <=
                        invalidLapMessageMaximumAgeSeconds;
            }
        );

        if (enableDebugLogs)
        {
            Debug.Log(
                $"[PracticeCoach] Invalid lap queued | " +
                $"Lap={completedLapNumber} | " +
                $"Consecutive={consecutiveInvalidLaps} | " +
                $"Text=\"{message}\"");
        }
    }

    /// <summary>
    /// Runs every frame in any accepted session. It takes the worst wheel per axle, confirms the
    /// slip over time, and sends at most one tip per sustained event and per cooldown period.
    /// </summary>
    private void UpdateStrongLockupDetection()
    {
        if (!enableStrongLockupCoaching)
        {
            ResetStrongLockupEvent();
            return;
        }

        LMUDataReader.TelemetryDataFlat
            telemetry = lmuDataReader.LatestTelemetry;

        bool brakingFastEnough =
            telemetry.mSpeed >= lockupMinimumSpeedKmh &&
            telemetry.mBrake >= lockupMinimumBrakeInput;

        if (!brakingFastEnough)
        {
            // A frame that is too slow or not braking hard enough counts as clear time for the
            // current event.
            UpdateLockupClearState();
            return;
        }

        float frontRatio = Mathf.Max(
            GetStrongLockupRatio(telemetry.frontLeft),
            GetStrongLockupRatio(telemetry.frontRight));

        float rearRatio = Mathf.Max(
            GetStrongLockupRatio(telemetry.rearLeft),
            GetStrongLockupRatio(telemetry.rearRight));

        float strongestRatio =
            Mathf.Max(frontRatio, rearRatio);

        if (strongestRatio < strongLockupRatio)
        {
            UpdateLockupClearState();
            return;
        }

        // Any strong frame resets the clear time, so gaps shorter than 0.35 s stay within one
        // event.
        lockupClearDuration = 0f;
        strongLockupDuration += Time.unscaledDeltaTime;

        // Three gates apply: a tip was already sent for this event, the slip is not yet confirmed,
        // or the cooldown is still running. At 60 fps, 0.15 s is roughly nine strong frames.
        // Because the sent flag stays false while only the cooldown blocks, a long lockup can
        // still get a tip once the cooldown ends.
        if (strongLockupAdviceSentForEvent ||
            strongLockupDuration <
                strongLockupConfirmationSeconds ||
            Time.realtimeSinceStartup -
                lastStrongLockupAdviceTime <
                strongLockupAdviceCooldownSeconds)
        {
            return;
        }

        strongLockupAdviceSentForEvent = true;
        lastStrongLockupAdviceTime =
            Time.realtimeSinceStartup;

        string message;

        // Both axles over the threshold are treated as a heavy lockup. Otherwise the stronger axle
        // is named, and the rear branch is reached only when the rear ratio is strictly higher.
        if (frontRatio >= strongLockupRatio &&
            rearRatio >= strongLockupRatio)
        {
            message =
                "Heavy lockup. Brake earlier " +
                "and bleed off pressure into the corner.";
        }
        else if (frontRatio > rearRatio)
        {
            message =
                "Front lockup. Brake slightly earlier " +
                "and release pressure more smoothly.";
        }
        else
        {
            message =
                "Rear lockup. Apply the brakes progressively " +
                "and release pressure earlier.";
        }

        QueueStrongLockupAdvice(
            message,
            strongestRatio);
    }

    // Lage snelheid, lage kracht of onbeschikbare data geven 0 zodat pitpad,
    // kerb lift-off en parkeerslip niet als rem-lockup gelden.
    private float GetStrongLockupRatio(
        LMUDataReader.WheelTelemetryFlat wheel)
    {
        // NaN slips past the "< 10" check because comparisons with NaN are false, which is why it
        // is tested separately below.
        float wheelSpeed = Mathf.Abs(
            wheel.longitudinalGroundVelocity);

        if (wheelSpeed < 10f ||
            wheel.tyreLoad < 500f ||
            float.IsNaN(wheelSpeed) ||
            float.IsInfinity(wheelSpeed) ||
            float.IsNaN(wheel.longitudinalPatchVelocity) ||
            float.IsInfinity(wheel.longitudinalPatchVelocity))
        {
            return 0f;
        }

        // For example, ground 40 and patch 20 give 0.5. A patch velocity larger than the ground
        // velocity is capped at 1.
        float ratio =
            Mathf.Abs(
                wheel.longitudinalPatchVelocity) / wheelSpeed;

        return Mathf.Clamp01(ratio);
    }

    /// <summary>
    /// Queues the lockup tip with a fixed 7 s lifetime. It is tied to the lap on which the lockup
    /// was detected, so crossing the line drops the tip.
    /// </summary>
    private void QueueStrongLockupAdvice(
        string message,
        float strongestRatio)
    {
        RadioPriorityManager radio =
            RadioPriorityManager.Instance;

        // lastStrongLockupAdviceTime has already been set, so a missing radio still starts the
        // cooldown.
        if (radio == null)
            return;

        int detectedOnLap =
            raceContextController.playerCompletedLaps;

        float createdAt = Time.realtimeSinceStartup;

        radio.RequestDirectCall(
            message,
            RadioPriority.Low,
            "LOCKUP_COACH",
            () =>
            {
                return
                    PracticeCoachEnabled &&
                    IsValidLapSummaryState() &&
                    raceContextController != null &&
                    raceContextController.playerCompletedLaps ==
                        detectedOnLap &&
                    Time.realtimeSinceStartup - createdAt <= 7f;
            }
        );

        if (enableDebugLogs)
        {
            Debug.Log(
                "[PracticeCoach] Strong lockup queued | " +
                $"Ratio={strongestRatio:F2} | " +
                $"Text=\"{message}\"");
        }
    }

    /// <summary>
    /// Only counts clear time while an event is in progress. After 0.35 s of clear frames the event
    /// ends and a new lockup can trigger another tip.
    /// </summary>
    private void UpdateLockupClearState()
    {
        if (strongLockupDuration <= 0f)
            return;

        lockupClearDuration += Time.unscaledDeltaTime;

        if (lockupClearDuration >= 0.35f)
            ResetStrongLockupEvent();
    }

    private void ResetStrongLockupEvent()
    {
        strongLockupDuration = 0f;
        lockupClearDuration = 0f;
        strongLockupAdviceSentForEvent = false;
    }

    private void StartLapSummary(
        int completedLapNumber,
        float completedLapTime)
    {
        // Only one summary is pending at a time: a newer lap replaces the older one.
        if (pendingLapSummaryCoroutine != null)
            StopCoroutine(pendingLapSummaryCoroutine);

        pendingLapSummaryCoroutine =
            StartCoroutine(
                SendLapSummaryWhenReady(
                    completedLapNumber,
                    completedLapTime));
    }

    // De korte wachttijd laat LMU eerst zijn eigen rondetijd melden.
    private IEnumerator SendLapSummaryWhenReady(
        int completedLapNumber,
        float completedLapTime)
    {
        float crossedLineAt = Time.realtimeSinceStartup;

        // Wacht kort tot RaceRadioEvents de voltooide ronde bevestigt.
        while (raceRadioEvents != null &&
               raceRadioEvents.LastCompletedLapNumber != completedLapNumber &&
               Time.realtimeSinceStartup - crossedLineAt < 1.5f)
        {
            yield return null;
        }

        if (raceRadioEvents == null ||
            raceRadioEvents.LastCompletedLapNumber != completedLapNumber)
        {
            LogLapSummarySkipped(
                "confirmed sector data unavailable");
            pendingLapSummaryCoroutine = null;
            yield break;
        }

        bool hasSectorTimes =
            raceRadioEvents.TryGetLastCompletedLapSectorTimes(
                out double sector1,
                out double sector2,
                out double sector3);

        if (!hasSectorTimes)
        {
            LogLapSummarySkipped(
                "invalid sector data");
            pendingLapSummaryCoroutine = null;
            yield break;
        }

        bool hasValidComparison =
            AreValidSectors(
                previousLapSector1,
                previousLapSector2,
                previousLapSector3);

        // The message must be built before StoreLapSummaryReference overwrites the previous and
        // best sectors. Otherwise the lap would be compared with itself, and FindFocusSector would
        // measure against a best that already includes this lap.
        string message =
            hasValidComparison
                ? BuildLapSummary(
                    sector1,
                    sector2,
                    sector3)
                : "";

        // This lap is stored even when no message results, so the next lap compares against it.
        StoreLapSummaryReference(
            sector1,
            sector2,
            sector3,
            completedLapTime);

        float remainingDelay =
            lapSummaryDelaySeconds -
            (Time.realtimeSinceStartup - crossedLineAt);

        if (remainingDelay > 0f)
        {
            yield return new WaitForSecondsRealtime(
                remainingDelay);
        }

        // Checked again after the wait, because the player may have left sector 1 or started
        // another lap in the meantime.
        if (string.IsNullOrWhiteSpace(message) ||
            !IsLapSummaryStillRelevant(completedLapNumber, crossedLineAt))
        {
            LogLapSummarySkipped(
                string.IsNullOrWhiteSpace(message)
                    ? "no meaningful delta"
                    : "outside the early-lap window");

            pendingLapSummaryCoroutine = null;
            yield break;
        }

        RadioPriorityManager radio =
            RadioPriorityManager.Instance;

        if (radio != null)
        {
            radio.RequestDirectCall(
                message,
                RadioPriority.Low,
                GetLapSummarySource(),
                () =>
                    IsLapSummaryStillRelevant(
                        completedLapNumber,
                        crossedLineAt)
            );

            // Setting this makes corner tips wait minimumCoachGapSeconds after a summary.
            lastCoachCallTime =
                Time.time;

            if (enableDebugLogs)
            {
                Debug.Log(
                    $"[PracticeCoach] Lap summary queued | " +
                    $"Lap={completedLapNumber} | " +
                    $"Text=\"{message}\"");
            }
        }

        pendingLapSummaryCoroutine = null;
    }

    /// <summary>
    /// Deltas are current minus previous, so a negative value is a gain. For example, previous
    /// 30.0/40.0/35.0 and current 29.6/40.1/35.0 give a lap delta of -0.3 and a best gain of -0.4
    /// in sector index 0, so the result is "Good improvement. four tenths gained in sector 1."
    /// </summary>
    private string BuildLapSummary(
        double sector1,
        double sector2,
        double sector3)
    {
        double[] current =
        {
            sector1,
            sector2,
            sector3
        };

        double[] previous =
        {
            previousLapSector1,
            previousLapSector2,
            previousLapSector3
        };

        double lapDelta =
            (sector1 + sector2 + sector3) -
            (previousLapSector1 +
             previousLapSector2 +
             previousLapSector3);

        int gainedSector = 0;

        double bestGain =
            current[0] - previous[0];

        for (int i = 1; i < 3; i++)
        {
            double gain =
                current[i] - previous[i];

            // The strict comparison means that on a tie the earlier sector keeps the title.
            if (gain < bestGain)
            {
                bestGain = gain;
                gainedSector = i;
            }
        }

        int weakestSector =
            FindFocusSector(current);

        // Praise needs both a lap gain of at least the threshold and some single sector improving
        // by more than 0.05 s.
        if (lapDelta <= -minimumLapSummaryDeltaSeconds &&
            bestGain < -0.05d)
        {
            string positive =
                "Good improvement. " +
                FormatDeltaForSpeech(-bestGain) +
                " gained in " +
                GetSectorName(gainedSector) +
                ".";

            // A focus hint is added only when the sector that is weakest against the best lap
            // differs from the sector that gained.
            if (weakestSector >= 0 &&
                weakestSector != gainedSector)
            {
                positive +=
                    " Focus on " +
                    GetSectorName(weakestSector) +
                    ".";
            }

            return positive;
        }

        // For example, previous 30.0/40.0/35.0 and current 30.1/40.3/35.0 give a lap delta of +0.4
        // and the worst loss in sector index 1, so the result is "Time lost in sector 2. Focus
        // there next lap." Deltas within the threshold either way produce an empty string.
        if (lapDelta >= minimumLapSummaryDeltaSeconds)
        {
            int lostSector = 0;

            double worstLoss = current[0] - previous[0];

            for (int i = 1; i < 3; i++)
            {
                double loss =
                    current[i] - previous[i];

                if (loss > worstLoss)
                {
                    worstLoss = loss;
                    lostSector = i;
                }
            }

            if (worstLoss > 0.05d)
            {
                return
                    "Time lost in " +
                    GetSectorName(lostSector) +
                    ". Focus there next lap.";
            }
        }

        return "";
    }

    /// <summary>
    /// Compares against the sectors of the fastest lap stored so far. For example, best
    /// 29.5/39.8/34.9 and current 29.6/40.1/35.0 give losses of 0.1, 0.3 and 0.1, so the result is
    /// index 1. The result is -1 when no valid best exists or the worst loss is below the
    /// threshold.
    /// </summary>
    private int FindFocusSector(double[] current)
    {
        if (!AreValidSectors(
            bestSectorReference1,
            bestSectorReference2,
            bestSectorReference3))
        {
            return -1;
        }

        double[] best =
        {
            bestSectorReference1,
            bestSectorReference2,
            bestSectorReference3
        };

        int result = 0;
        double worstLoss = current[0] - best[0];

        for (int i = 1; i < 3; i++)
        {
            double loss =
                current[i] - best[i];

            if (loss > worstLoss)
            {
                worstLoss = loss;
                result = i;
            }
        }

        return worstLoss >= minimumLapSummaryDeltaSeconds
            ? result
            : -1;
    }

    /// <summary>
    /// The previous-lap sectors are always overwritten. The best set changes only when the lap
    /// time, taken from scoring rather than from the sector sum, is strictly lower.
    /// </summary>
    private void StoreLapSummaryReference(
        double sector1,
        double sector2,
        double sector3,
        double completedLapTime)
    {
        previousLapSector1 = sector1;
        previousLapSector2 = sector2;
        previousLapSector3 = sector3;

        if (completedLapTime < bestSectorReferenceLapTime)
        {
            bestSectorReferenceLapTime = completedLapTime;
            bestSectorReference1 = sector1;
            bestSectorReference2 = sector2;
            bestSectorReference3 = sector3;
        }
    }

    /// <summary>
    /// Used both by the coroutine before queueing and as the radio's relevance callback, so a
    /// summary expires when the lap count changes, the player leaves sector 1 or the maximum age
    /// passes.
    /// </summary>
    private bool IsLapSummaryStillRelevant(
        int completedLapNumber,
        float crossedLineAt)
    {
        if (!PracticeCoachEnabled ||
            !IsValidLapSummaryState() ||
            raceContextController == null)
        {
            return false;
        }

        return
            raceContextController.playerCompletedLaps ==
                completedLapNumber &&
            Time.realtimeSinceStartup - crossedLineAt <=
                lapSummaryMaximumAgeSeconds &&
            lmuDataReader.LatestTelemetry.mSector == 1;
    }

    /// <summary>
    /// Tags the radio call by session code: 10 to 13 as race, 5 to 8 as qualifying, and everything
    /// else, including 0 to 4 and 9, as practice.
    /// </summary>
    private string GetLapSummarySource()
    {
        if (lmuDataReader == null)
            return "LAP_SUMMARY";

        int session =
            lmuDataReader.LatestScoring.mSession;

        if (session >= 10 && session <= 13)
            return "RACE_LAP_SUMMARY";

        if (session >= 5 && session <= 8)
            return "QUALIFYING_LAP_SUMMARY";

        return "PRACTICE_LAP_SUMMARY";
    }

    private bool AreValidSectors(
        double sector1,
        double sector2,
        double sector3)
    {
        // Rejects zero, negative, NaN and infinite values, so the -1 sentinel never counts as a
        // real sector.
        return
            sector1 > 0d &&
            sector2 > 0d &&
            sector3 > 0d &&
            !double.IsNaN(sector1) &&
            !double.IsNaN(sector2) &&
            !double.IsNaN(sector3) &&
            !double.IsInfinity(sector1) &&
            !double.IsInfinity(sector2) &&
            !double.IsInfinity(sector3);
    }

    /// <summary>
    /// Rounds to tenths with a minimum of one. For example, 0.04 gives "One tenth", 0.26 gives
    /// "three tenths", and 0.96 rounds to ten tenths and falls through to "1.0 seconds".
    /// </summary>
    private string FormatDeltaForSpeech(double seconds)
    {
        int roundedTenths = Mathf.Max(
            1,
            Mathf.RoundToInt((float)seconds * 10f));

        if (roundedTenths < 10)
        {
            string[] words =
            {
                "zero", "one", "two", "three", "four",
                "five", "six", "seven", "eight", "nine"
            };

            return roundedTenths == 1
                ? "One tenth"
                : words[roundedTenths] + " tenths";
        }

        return $"{seconds:F1} seconds";
    }

    private string GetSectorName(int zeroBasedSector)
    {
        // Index 0 gives "sector 1", index 1 gives "sector 2", and index 2 gives "the final
        // sector".
        if (zeroBasedSector != 2)
            return $"sector {zeroBasedSector + 1}";

        return "the final sector";
    }

    private void LogLapSummarySkipped(string reason)
    {
        if (!enableDebugLogs)
            return;

        Debug.Log(
            "[PracticeCoach] Lap summary skipped | " +
            "Reason=" + reason);
    }

    private CornerZone CloneZone(CornerZone source)
    {
        // A null input comes back as null instead of throwing.
        if (source == null)
            return null;

        return new CornerZone
        {
            brakeStartDistance =
                source.brakeStartDistance,

            brakeReleaseDistance =
                source.brakeReleaseDistance,

            throttleReapplyDistance =
                source.throttleReapplyDistance,

            entrySpeedKmh =
                source.entrySpeedKmh,

            minimumSpeedKmh =
                source.minimumSpeedKmh,

            peakBrake =
                source.peakBrake,

            lapNumber =
                source.lapNumber
        };
    }

    /// <summary>
    /// Works as a two-state machine. While idle, it opens a zone when the brake reaches the start
    /// threshold at entry speed or above. While open, it tracks minimum speed and peak brake,
    /// records the first release, and closes the zone on strong throttle with the brake still
    /// released. For example, braking at 1200 m, releasing at 1290 m and reaching 0.75 throttle at
    /// 1350 m gives a zone of 1200/1290/1350.
    /// </summary>
    private void UpdateCornerDetection()
    {
        LMUDataReader.TelemetryDataFlat telemetry
            = lmuDataReader.LatestTelemetry;

        float brake =
            Mathf.Clamp01(telemetry.mBrake);

        float throttle =
            Mathf.Clamp01(telemetry.mThrottle);

        float speed =
            telemetry.mSpeed;

        float lapDistance =
            telemetry.mCurrentLapDistance;

        if (!zoneActive)
        {
            bool startBraking =
                brake >= brakeStartThreshold &&
                speed >= minimumBrakeZoneEntrySpeedKmh;

            if (startBraking)
            {
                StartZone(
                    brake,
                    speed,
                    lapDistance
                );
            }

            // The frame that opens a zone returns at once, so release and exit are judged from the
            // next frame on.
            return;
        }

        if (Time.time - activeZoneStartedAt >
            maximumZoneDurationSeconds)
        {
            CancelActiveZone();
            return;
        }

        if (activeZone == null)
        {
            CancelActiveZone();
            return;
        }

        activeZone.minimumSpeedKmh =
            Mathf.Min(
                activeZone.minimumSpeedKmh,
                speed
            );

        activeZone.peakBrake =
            Mathf.Max(
                activeZone.peakBrake,
                brake
            );

        // The release distance is recorded only once. Braking again after release does not move
        // it, but it blocks completion until the brake falls below the threshold again.
        if (!brakeWasReleased &&
            brake <= brakeReleaseThreshold)
        {
            brakeWasReleased = true;

            activeZone.brakeReleaseDistance =
                lapDistance;
        }

        bool corneringCompleted =
            brakeWasReleased &&
            throttle >= exitThrottleThreshold &&
            brake <= brakeReleaseThreshold;

        if (corneringCompleted)
        {
            activeZone.throttleReapplyDistance =
                lapDistance;

            // The zone is recorded first, then the state is cleared so the next corner can start.
            CompleteZone(activeZone);
            CancelActiveZone();
        }
    }

    /// <summary>
    /// State of the zone in progress. CancelActiveZone always resets all four together.
    /// </summary>
    private bool zoneActive;
    private CornerZone activeZone;
    private float activeZoneStartedAt;
    private bool brakeWasReleased;

    private void StartZone(
        float brake,
        float speed,
        float lapDistance)
    {
        zoneActive = true;
        activeZoneStartedAt = Time.time;
        brakeWasReleased = false;

        // The distances start equal to the brake start point, so a value that is never updated
        // reads as the start point.
        activeZone = new CornerZone
        {
            brakeStartDistance =
                lapDistance,

            brakeReleaseDistance =
                lapDistance,

            throttleReapplyDistance =
                lapDistance,

            entrySpeedKmh =
                speed,

            minimumSpeedKmh =
                speed,

            peakBrake =
                brake,

            lapNumber =
                raceContextController.playerCompletedLaps
        };
    }

    /// <summary>
    /// Filters out zones with too little speed loss, records the rest for the current lap, then
    /// coaches against the matching reference zone once the warm-up count is reached and a
    /// reference exists.
    /// </summary>
    private void CompleteZone(CornerZone completedZone)
    {
        if (completedZone == null)
            return;

        // Te weinig minimum speed drop = waarschijnlijk geen echte bocht.
        float minimumSpeedDrop =
            completedZone.entrySpeedKmh -
            completedZone.minimumSpeedKmh;

        // For example, entry at 180 km/h and a minimum of 175 km/h is a drop of 5, so the zone is
        // discarded and not recorded for the lap.
        if (minimumSpeedDrop < 8f)
            return;

        // The zone is recorded before the coaching gates, so it counts toward the two-zone
        // requirement even when no tip follows.
        currentLapZones.Add(
            CloneZone(completedZone)
        );

        bool privateTestingOrInstantFlyingLap =
            raceContextController.playerCompletedLaps <
            minimumCompletedLapsBeforeCoaching;

        if (privateTestingOrInstantFlyingLap)
            return;

        if (referenceLapZones.Count == 0)
            return;

        CornerZone referenceZone =
            FindClosestReferenceZone(
                completedZone
            );

        if (referenceZone == null)
            return;

        TryCoachZone(
            completedZone,
            referenceZone
        );
    }

    /// <summary>
    /// Searches every reference zone for the smallest wrapped brake-start distance; the strict
    /// comparison keeps the first zone on a tie. For example, a current start of 1205 m against
    /// references at 1190 m and 2400 m matches the 1190 m zone at 15 m.
    /// </summary>
    private CornerZone FindClosestReferenceZone(
        CornerZone current)
    {
        CornerZone best = null;

        float bestDistance =
            float.MaxValue;

        for (
            int i = 0;
            i < referenceLapZones.Count;
            i++)
        {
            CornerZone candidate =
                referenceLapZones[i];

            if (candidate == null)
                continue;

            float distance =
                CircularTrackDistanceDifference(
                    current.brakeStartDistance,
                    candidate.brakeStartDistance
                );

            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = candidate;
            }
        }

        if (bestDistance >
            referenceZoneMatchDistance)
        {
            return null;
        }

        return best;
    }

    private void TryCoachZone(
        CornerZone current,
        CornerZone reference)
    {
        float timeSinceLastCall =
            Time.time - lastCoachCallTime;

        // The gap check comes first, so no deltas are computed while the cooldown is running.
        if (timeSinceLastCall <
            minimumCoachGapSeconds)
        {
            return;
        }

        // Each delta is current minus reference, wrapped across the start/finish line.
        float brakingPointDelta =
            SignedTrackDistanceDifference(
                current.brakeStartDistance,
                reference.brakeStartDistance
            );

        float minSpeedDelta =
            current.minimumSpeedKmh -
            reference.minimumSpeedKmh;

        float throttlePointDelta =
            SignedTrackDistanceDifference(
                current.throttleReapplyDistance,
                reference.throttleReapplyDistance
            );

        string message =
            BuildCoachMessage(
                brakingPointDelta,
                minSpeedDelta,
                throttlePointDelta,
                current,
                reference
            );

        if (string.IsNullOrWhiteSpace(message))
            return;

        SendCoachMessage(message);
    }

    /// <summary>
    /// Rules are checked in a fixed priority order and the first match wins. For example, a brake
    /// delta of +25 m, a minimum speed delta of -7 km/h and a throttle delta of +20 m match the
    /// mid-corner rule before the late-braking rule. Braking late alone, with no speed loss, leads
    /// only to the positive checks.
    /// </summary>
    private string BuildCoachMessage(
        float brakePointDelta,
        float minSpeedDelta,
        float throttlePointDelta,
        CornerZone current,
        CornerZone reference)
    {
        bool brakeTooEarly =
            brakePointDelta < -brakingPointDifferenceMeters;

        bool brakeTooLate =
            brakePointDelta > brakingPointDifferenceMeters;

        bool tooSlow =
            minSpeedDelta < -minimumSpeedDifferenceKmh;

        bool fasterThanReference =
            minSpeedDelta > minimumSpeedDifferenceKmh;

        bool throttleLate =
            throttlePointDelta > throttlePointDifferenceMeters;

        bool throttleEarly =
            throttlePointDelta < -throttlePointDifferenceMeters;

        // Combinatie 1: te vroeg remmen + te langzaam.
        if (brakeTooEarly && tooSlow)
        {
            return
                "Brake a little later " +
                "and carry more entry speed.";
        }

        // Combinatie 2: te langzaam door mid-corner.
        if (tooSlow && throttleLate)
        {
            return
                "Carry more mid-corner speed " +
                "and get to throttle earlier.";
        }

        // Combinatie 3: te laat remmen + te langzaam.
        if (brakeTooLate && tooSlow)
        {
            return
                "You're braking a little late. " +
                "Tidy up the entry.";
        }

        // Throttle later.
        if (throttleLate)
        {
            return
                "Get back to throttle a little earlier " +
                "on exit.";
        }

        // Alleen remming.
        if (brakeTooEarly)
        {
            return
                "You can brake a little later " +
                "into this section.";
        }

        // Mid-corner snelheid.
        if (tooSlow)
        {
            return
                "Try carrying a little more speed " +
                "through this section.";
        }

        // Positieve feedback (optioneel).
        if (allowPositiveCoaching)
        {
            // Early throttle is praised only if the minimum speed dropped by no more than 2 km/h.
            // Better speed is praised only if the player did not also brake late.
            bool earlierThrottle =
                throttleEarly &&
                minSpeedDelta >= -2f;

            bool betterMinimumSpeed =
                fasterThanReference &&
                !brakeTooLate;

            if (earlierThrottle)
            {
                return
                    "Good exit. That throttle timing " +
                    "was stronger.";
            }

            if (betterMinimumSpeed)
            {
                return
                    "Nice corner. You carried better speed " +
                    "through there.";
            }
        }

        return "";
    }

    private void SendCoachMessage(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return;

        RadioPriorityManager radioManager =
            RadioPriorityManager.Instance;

        if (radioManager == null)
        {
            if (enableDebugLogs)
            {
                Debug.LogWarning(
                    "[PracticeCoach] RadioPriorityManager missing.");
            }

            return;
        }

        // The time is set before the request, and the call passes no relevance callback, so a
        // corner tip does not expire on lap or time.
        lastCoachCallTime = Time.time;

        radioManager.RequestDirectCall(
            message,
            RadioPriority.Low,
            "PRACTICE_COACH",
            null
        );

        if (enableDebugLogs)
        {
            Debug.Log(
                $"[PracticeCoach] {message}"
            );
        }
    }

    private float CircularTrackDistanceDifference(
        float a,
        float b)
    {
        // The absolute value of the wrapped signed difference, used for matching zones.
        return
            Mathf.Abs(
                SignedTrackDistanceDifference(a, b)
            );
    }

    /// <summary>
    /// Wraps the difference into plus or minus half the track length taken from scoring. For
    /// example, on a 5000 m track, current 100 against reference 4950 gives -4850, which becomes
    /// +150 after adding the length. A track length of 10 or less skips wrapping and returns the
    /// raw difference.
    /// </summary>
    private float SignedTrackDistanceDifference(
        float current,
        float reference)
    {
        float trackLength = 0f;

        if (lmuDataReader != null)
        {
            trackLength =
                lmuDataReader.LatestScoring.mTrackLength;
        }

        float delta =
            current - reference;

        if (trackLength <= 10f)
        {
            return delta;
        }

        float half =
            trackLength * 0.5f;

        while (delta > half)
        {
            delta -= trackLength;
        }

        while (delta < -half)
        {
            delta += trackLength;
        }

        return delta;
    }

    private float GetLatestPlayerLapTime()
    {
        // Onbereikbaar/invalid is bewust -1.
        double rawLapTime = GetLatestPlayerRawLapTime();

        if (rawLapTime > 10d && rawLapTime < 1000d)
            return (float)rawLapTime;

        return -1f;
    }

    // LMU gebruikt -1 als ongeldige LastLapTime voor dirty laps. Geef die
    // ruwe waarde terug zodat de complete-lap flow een ongeldige ronde
    // kan onderscheiden.
    private double GetLatestPlayerRawLapTime()
    {
        if (lmuDataReader == null)
            return 0d;

        var scoring =
            lmuDataReader.LatestScoring;

        if (scoring.mVehicles == null ||
            scoring.mVehicles.Length == 0)
        {
            return 0d;
        }

        for (int i = 0;
             i < scoring.mVehicles.Length;
             i++)
        {
            var vehicle =
                scoring.mVehicles[i];

            if (vehicle.mIsPlayer == 1)
            {
                double seconds =
                    vehicle.mLastLapTime;

                if (!double.IsNaN(seconds) &&
                    !double.IsInfinity(seconds))
                {
                    return seconds;
                }
            }
        }

        return 0d;
    }

    /// <summary>
    /// Drops any zone in progress without recording it.
    /// </summary>
    private void CancelActiveZone()
    {
        zoneActive = false;
        activeZone = null;
        brakeWasReleased = false;
        activeZoneStartedAt = 0f;
    }

    /// <summary>
    /// Clears zones, references, sector history, the invalid streak and the lockup event, and stops
    /// any waiting summary. Setting currentTrackedLap to -1 makes the next TrackLapChange adopt the
    /// current lap count afresh.
    /// </summary>
    private void ResetReferenceData()
    {
        if (pendingLapSummaryCoroutine != null)
        {
            StopCoroutine(pendingLapSummaryCoroutine);
            pendingLapSummaryCoroutine = null;
        }

        currentLapZones.Clear();
        referenceLapZones.Clear();

        bestReferenceLapTime =
            float.MaxValue;

        currentTrackedLap = -1;

        previousLapSector1 = -1d;
        previousLapSector2 = -1d;
        previousLapSector3 = -1d;
        bestSectorReference1 = -1d;
        bestSectorReference2 = -1d;
        bestSectorReference3 = -1d;
        bestSectorReferenceLapTime =
            double.MaxValue;
        consecutiveInvalidLaps = 0;
        ResetStrongLockupEvent();

        CancelActiveZone();

        if (enableDebugLogs)
        {
            Debug.Log(
                "[PracticeCoach] Reference data reset."
            );
        }
    }

    /// <summary>
    /// Exposed in the editor's context menu and as a public method, so the same full reset can be
    /// triggered by hand.
    /// </summary>
    [ContextMenu("Reset Practice Coach Reference")]
    public void ResetPracticeCoachReference()
    {
        ResetReferenceData();
    }
}
