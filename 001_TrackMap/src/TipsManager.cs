/*
 * Measures how the player drives each corner from live telemetry and keeps, per turn number, the
 * latest and the fastest passage, so that GetTipContextForTurn can turn the two into a text
 * comparison. Corner zones come from a track-database provider when it has a layout for the
 * current track name. Otherwise braking passages are detected from brake, throttle and speed. The
 * first full lap with enough passages becomes a learned corner map, which is offered to the
 * provider, and later passages are numbered by matching their brake points to it. Update drives
 * everything each frame: it resolves references, reacts to a track change or a lap-count change,
 * then runs either zone tracking or fallback detection. The result dictionaries, zone definitions
 * and fallback state are shared by all of these steps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class TipsManager : MonoBehaviour
{
    [Header("References")]
    [Tooltip("LMUDataReader met live telemetry en track data.")]
    [SerializeField] private LMUDataReader lmuDataReader;

    [Tooltip("RaceContextController voor completed laps en player context.")]
    [SerializeField] private RaceContextController raceContextController;

    [Tooltip("TyreStrategyTracker voor actuele tyre-life percentages.")]
    [SerializeField] private TyreStrategyTracker tyreStrategyTracker;

    [Header("Track Database")]
    [Tooltip("Optionele centrale track database. Als deze ontbreekt, gebruikt TipsManager automatisch geleerde braking zones als fallback.")]
    [SerializeField] private MonoBehaviour trackDatabaseProviderBehaviour;

    [Tooltip("Gebruik de centrale track database als voor deze LMU tracknaam een layout bestaat.")]
    [SerializeField] private bool preferTrackDatabase = true;

    [Tooltip("Als een track niet in TrackDatabase staat, leer automatisch braking/corner zones.")]
    [SerializeField] private bool allowAutomaticFallback = true;

    [Header("Automatic Corner Fallback")]
    [Tooltip("Brake input hierboven start een mogelijke corner/braking zone.")]
    [Range(0.05f, 1.00f)]
    [SerializeField] private float brakeStartThreshold = 0.18f;

    [Tooltip("Brake input hieronder telt als rem los.")]
    [Range(0.00f, 0.30f)]
    [SerializeField] private float brakeReleaseThreshold = 0.08f;

    [Tooltip("Throttle hierboven sluit een automatisch gedetecteerde corner passage af.")]
    [Range(0.20f, 1.00f)]
    [SerializeField] private float exitThrottleThreshold = 0.70f;

    [Tooltip("Minimale entry speed voor een automatisch gedetecteerde corner.")]
    [SerializeField] private float minimumEntrySpeedKmh = 70.0f;

    [Tooltip("Minimaal snelheidsverlies om brake taps niet als corner te tellen.")]
    [SerializeField] private float minimumSpeedLossKmh = 8.0f;

    [Tooltip("Maximale tijd voor één automatisch gedetecteerde passage.")]
    [SerializeField] private float maximumCornerDurationSeconds = 15.0f;

    [Tooltip("Maximale afstand tussen een passage en een geleerde fallback-corner.")]
    [SerializeField] private float fallbackCornerMatchDistanceMeters = 140.0f;

    [Tooltip("Minimaal aantal geldige passages op een lap voordat de fallback-map wordt gemaakt.")]
    [SerializeField] private int minimumCornersForFallbackMap = 3;

    [Header("Tip Sensitivity")]
    [Tooltip("Passage-time verlies vanaf wanneer dit als duidelijke delta telt.")]
    [SerializeField] private float meaningfulTimeLossSeconds = 0.15f;

    [Tooltip("Minimum verschil in minimum corner speed voor een duidelijke tip.")]
    [SerializeField] private float meaningfulMinimumSpeedDifferenceKmh = 4.0f;

    [Tooltip("Minimum verschil in throttle reapply punt voor een exit-tip.")]
    [SerializeField] private float meaningfulThrottleDistanceMeters = 12.0f;

    [Tooltip("Minimum verschil in brake start punt voor een braking-tip.")]
    [SerializeField] private float meaningfulBrakeDistanceMeters = 12.0f;

    [Header("Debug")]
    [SerializeField] private bool enableDebugLogs = true;

    /// <summary>
    /// One in-progress measurement per turn number, rebuilt whenever the zone definitions are
    /// rebuilt.
    /// </summary>
    private readonly Dictionary<int, TurnRuntimeState> runtimeByTurn =
        new Dictionary<int, TurnRuntimeState>();

    /// <summary>
    /// Latest valid passage per turn, stored as a clone so callers cannot change it.
    /// </summary>
    private readonly Dictionary<int, TurnAnalysis> lastTurnByNumber =
        new Dictionary<int, TurnAnalysis>();

    /// <summary>
    /// Valid passage with the smallest passage time per turn.
    /// </summary>
    private readonly Dictionary<int, TurnAnalysis> bestTurnByNumber =
        new Dictionary<int, TurnAnalysis>();

    /// <summary>
    /// Zones currently in use, either from the database layout or from the learned fallback map.
    /// </summary>
    private readonly List<ActiveTurnDefinition> activeTurnDefinitions =
        new List<ActiveTurnDefinition>();

    /// <summary>
    /// Learned brake points, numbered from 1 in increasing lap distance.
    /// </summary>
    private readonly List<LearnedFallbackCorner> fallbackCorners =
        new List<LearnedFallbackCorner>();

    /// <summary>
    /// Fallback passages of the lap in progress; their turnNumber stays -1 until
    /// FinalizeFallbackLap matches them.
    /// </summary>
    private readonly List<TurnAnalysis> currentFallbackLapPassages =
        new List<TurnAnalysis>();

    private ITipsTrackDatabaseProvider trackDatabaseProvider;

    /// <summary>
    /// Only one fallback passage can be open at a time. These fields carry it between frames, and a
    /// start time of -1 means none is open.
    /// </summary>
    private bool fallbackPassageActive;
    private bool fallbackBrakeReleased;
    private float fallbackPassageStartedAt = -1.0f;
    private float fallbackBrakeStartDistance;
    private float fallbackEntrySpeed;
    private float fallbackMinimumSpeed;
    private float fallbackExitSpeed;
    private float fallbackPeakBrake;
    private float fallbackThrottleReapplyDistance;

    /// <summary>
    /// -1 means no lap count has been seen yet, so the next Update adopts the current count without
    /// finalizing a lap.
    /// </summary>
    private int lastObservedCompletedLap = -1;
    /// <summary>
    /// False for the lap already under way when observation began; it becomes true only after a
    /// lap-count increase.
    /// </summary>
    private bool currentLapObservedFromStart;
    /// <summary>
    /// Empty means no track has been adopted yet; DetectTrackChange treats that as the first
    /// observation rather than as a change.
    /// </summary>
    private string lastObservedTrackName = "";

    /// <summary>
    /// Set by the first Awake; any later instance destroys its own GameObject.
    /// </summary>
    public static TipsManager Instance { get; private set; }

    public string CurrentTrackName { get; private set; } = "";
    public bool IsUsingTrackDatabase { get; private set; }
    /// <summary>
    /// True for either source of zones, database or learned.
    /// </summary>
    public bool HasCornerMap => activeTurnDefinitions.Count > 0;
    public int CornerCount => activeTurnDefinitions.Count;
    public bool HasLearnedCornerMap => fallbackCorners.Count >= minimumCornersForFallbackMap;
    public int LearnedCornerCount => fallbackCorners.Count;

    /// <summary>
    /// Snapshot of one passage through one turn. Distances are lap distances, tyre and brake values
    /// are taken at the moment the passage is finalized, and turnNumber is -1 while a fallback
    /// passage is unmatched.
    /// </summary>
    [Serializable]
    public class TurnAnalysis
    {
        public int turnNumber;
        public string turnName;
        public int lapNumber;

        public float zoneStartDistanceMeters;
        public float zoneEndDistanceMeters;
        public float brakeStartDistanceMeters;

        public float passageTimeSeconds;

        public float entrySpeedKmh;
        public float minimumSpeedKmh;
        public float exitSpeedKmh;

        public float peakBrakeInput;
        public float throttleReapplyDistanceMeters;

        public float frontLeftTyreLifePercent;
        public float frontRightTyreLifePercent;
        public float rearLeftTyreLifePercent;
        public float rearRightTyreLifePercent;

        public float frontLeftTyreTempC;
        public float frontRightTyreTempC;
        public float rearLeftTyreTempC;
        public float rearRightTyreTempC;
        public float frontLeftBrakeTempC;
        public float frontRightBrakeTempC;
        public float rearLeftBrakeTempC;
        public float rearRightBrakeTempC;

        /// <summary>
        /// Set by BuildTurnAnalysis, or forced true for completed fallback passages; storage and
        /// the getters skip invalid entries.
        /// </summary>
        public bool valid;
        public bool cameFromTrackDatabase;
    }

    /// <summary>
    /// A lap-distance window. Start may be negative or greater than end when the window crosses the
    /// start/finish line, which IsInsideDistanceWindow handles.
    /// </summary>
    private class ActiveTurnDefinition
    {
        public int turnNumber;
        public string turnName;
        public float startDistanceMeters;
        public float endDistanceMeters;
        public bool fromDatabase;
    }

    [Serializable]
    private class LearnedFallbackCorner
    {
        public int turnNumber;
        public float referenceBrakeStartDistanceMeters;
    }

    /// <summary>
    /// Values accumulated while the car is inside one zone; they are turned into a TurnAnalysis on
    /// the first frame outside it.
    /// </summary>
    private class TurnRuntimeState
    {
        public bool active;

        public float startedAt;
        public int lapNumber;

        public float entrySpeedKmh;
        public float minimumSpeedKmh;
        public float exitSpeedKmh;

        public bool brakeStarted;
        public float brakeStartDistanceMeters;

        public float peakBrakeInput;

        public bool throttleReapplied;
        public float throttleReapplyDistanceMeters;
    }

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
            return;
        }
    }

    /// <summary>
    /// CurrentTrackName is still empty here, so this only clears the zone state and logs; the first
    /// real lookup happens once Update sees a track name.
    /// </summary>
    private void Start()
    {
        FindReferences();
        RefreshTrackConfiguration(true);
    }

    private void Update()
    {
        // Called every frame so components created later are picked up; each lookup runs only
        // while its reference is still null.
        FindReferences();

        if (lmuDataReader == null || raceContextController == null)
        {
            return;
        }

        LMUDataReader.TelemetryDataFlat telemetry = lmuDataReader.LatestTelemetry;

        // A null track name is stored as empty so the string comparisons below never see null.
        CurrentTrackName = telemetry.mTrackName ?? "";

        // Runs before the lap checks because a track change calls ResetAllAnalysis, which sets the
        // lap counter to -1, and the block below then re-adopts the current count.
        DetectTrackChange();

        int completedLaps = raceContextController.playerCompletedLaps;

        // First observation: the lap in progress was joined part-way, so it is marked as not
        // observed from its start and is never used for learning.
        if (lastObservedCompletedLap < 0)
        {
            lastObservedCompletedLap = completedLaps;
            currentLapObservedFromStart = false;
        }

        // Completed laps going down is treated as a restart. Results and passages are cleared, but
        // the learned map and zone definitions are kept.
        if (completedLaps < lastObservedCompletedLap)
        {
            // New session/restart.
            ResetSessionAnalysisOnly();
            lastObservedCompletedLap = completedLaps;
        }

        // A jump of several laps in one frame still finalizes only once, and the lap is finalized
        // before the counter moves on.
        if (completedLaps > lastObservedCompletedLap)
        {
            FinalizeFallbackLap();
            lastObservedCompletedLap = completedLaps;
            currentLapObservedFromStart = true;
        }

        // Only a matched database layout sets this. Zones from a learned map do not, so in that
        // case these zones are not tracked here and passages come through fallback detection,
        // numbered at lap end.
        if (IsUsingTrackDatabase)
        {
            UpdateDatabaseTurns(telemetry, completedLaps);
            return;
        }

        if (allowAutomaticFallback)
        {
            UpdateAutomaticFallback(telemetry);
        }
    }

    /// <summary>
    /// Resolves references in a fixed order: serialized field, then singleton Instance, then a
    /// scene search.
    /// </summary>
    private void FindReferences()
    {
        if (lmuDataReader == null)
        {
            lmuDataReader = FindFirstObjectByType<LMUDataReader>();
        }

        if (raceContextController == null)
        {
            raceContextController = RaceContextController.Instance;

            if (raceContextController == null)
            {
                raceContextController = FindFirstObjectByType<RaceContextController>();
            }
        }

        if (tyreStrategyTracker == null)
        {
            tyreStrategyTracker = TyreStrategyTracker.Instance;

            if (tyreStrategyTracker == null)
            {
                tyreStrategyTracker = FindFirstObjectByType<TyreStrategyTracker>();
            }
        }

        // Once a provider is found it is kept and never looked up again.
        if (trackDatabaseProvider == null)
        {
            // First try explicit assigned reference.
            if (trackDatabaseProviderBehaviour != null)
            {
                // The as-cast yields null when the assigned behaviour does not implement the
                // interface, which falls through to the scene search.
                trackDatabaseProvider =
                    trackDatabaseProviderBehaviour as ITipsTrackDatabaseProvider;
            }

            if (trackDatabaseProvider == null)
            {
                // With FindObjectsSortMode.None the order is unspecified, so if several providers
                // exist which one is taken is not fixed.
                MonoBehaviour[] allBehaviours =
                    FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None);

                for (int i = 0; i < allBehaviours.Length; i++)
                {
                    ITipsTrackDatabaseProvider provider =
                        allBehaviours[i] as ITipsTrackDatabaseProvider;

                    if (provider != null)
                    {
                        trackDatabaseProvider = provider;
                        trackDatabaseProviderBehaviour = allBehaviours[i];
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Case-insensitive comparison, so a name that differs only in letter case is not a track
    /// change. The first non-empty name is adopted without resetting, while any later different
    /// name clears everything, including the learned map.
    /// </summary>
    private void DetectTrackChange()
    {
        string safeTrackName = CurrentTrackName ?? "";

        if (string.IsNullOrWhiteSpace(lastObservedTrackName))
        {
            lastObservedTrackName = safeTrackName;
            RefreshTrackConfiguration(true);
            return;
        }

        if (string.Equals(
            safeTrackName,
            lastObservedTrackName,
            StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        lastObservedTrackName = safeTrackName;

        ResetAllAnalysis();
        RefreshTrackConfiguration(true);
    }

    /// <summary>
    /// Rebuilds zones from scratch: the database layout is tried first, and the learned fallback
    /// map is used only when no layout turns survive. Runtime states are recreated, so any passage
    /// in progress is dropped.
    /// </summary>
    private void RefreshTrackConfiguration(bool logResult)
    {
        activeTurnDefinitions.Clear();
        runtimeByTurn.Clear();

        IsUsingTrackDatabase = false;

        if (preferTrackDatabase &&
            trackDatabaseProvider != null &&
            !string.IsNullOrWhiteSpace(CurrentTrackName))
        {
            bool foundLayout = trackDatabaseProvider.TryGetLayoutForTrack(
                CurrentTrackName,
                out TipsTrackLayout layout);

            if (foundLayout &&
                layout != null &&
                layout.turns != null &&
                layout.turns.Count > 0)
            {
                for (int i = 0; i < layout.turns.Count; i++)
                {
                    TipsTrackTurn turn = layout.turns[i];

                    // Turns that are null or have a number of 0 or below are skipped. Duplicate
                    // numbers keep both zones but share one runtime entry, the last one created.
                    if (turn == null || turn.turnNumber <= 0)
                    {
                        continue;
                    }

                    ActiveTurnDefinition definition = new ActiveTurnDefinition();
                    definition.turnNumber = turn.turnNumber;
                    definition.turnName = string.IsNullOrWhiteSpace(turn.turnName)
                        ? $"Turn {turn.turnNumber}"
                        : turn.turnName.Trim();
                    definition.startDistanceMeters = turn.startDistanceMeters;
                    definition.endDistanceMeters = turn.endDistanceMeters;
                    definition.fromDatabase = true;

                    activeTurnDefinitions.Add(definition);
                    runtimeByTurn[definition.turnNumber] = new TurnRuntimeState();
                }

                // A layout whose turns were all skipped counts as no match.
                IsUsingTrackDatabase = activeTurnDefinitions.Count > 0;
            }
        }

        if (!IsUsingTrackDatabase && HasLearnedCornerMap)
        {
            BuildActiveDefinitionsFromFallback();
        }

        if (enableDebugLogs &&
            logResult)
        {
            if (IsUsingTrackDatabase)
            {
                Debug.Log(
                    "[TipsManager] TrackDatabase matched | " +
                    $"Track={CurrentTrackName} | " +
                    $"Turns={activeTurnDefinitions.Count}");
            }
            else
            {
                Debug.Log(
                    "[TipsManager] No TrackDatabase layout yet | " +
                    $"Track={CurrentTrackName} | " +
                    $"AutomaticFallback={allowAutomaticFallback}");
            }
        }
    }

    /// <summary>
    /// Each learned brake point becomes a zone of ±max(30, match distance / 2). For example, a
    /// brake point at 1200 m with a match distance of 140 gives 1130–1270 m, and a brake point at
    /// 20 m gives -50–90 m, which wraps once the track length is known.
    /// </summary>
    private void BuildActiveDefinitionsFromFallback()
    {
        activeTurnDefinitions.Clear();
        runtimeByTurn.Clear();

        if (fallbackCorners == null || fallbackCorners.Count == 0)
        {
            return;
        }

        float halfWindow =
            Mathf.Max(30.0f, fallbackCornerMatchDistanceMeters * 0.5f);

        for (int i = 0; i < fallbackCorners.Count; i++)
        {
            LearnedFallbackCorner learnedCorner = fallbackCorners[i];

            if (learnedCorner == null)
            {
                continue;
            }

            ActiveTurnDefinition definition = new ActiveTurnDefinition();
            definition.turnNumber = learnedCorner.turnNumber;
            definition.turnName = $"Turn {learnedCorner.turnNumber}";
            definition.startDistanceMeters =
                learnedCorner.referenceBrakeStartDistanceMeters - halfWindow;
            definition.endDistanceMeters =
                learnedCorner.referenceBrakeStartDistanceMeters + halfWindow;
            definition.fromDatabase = false;

            activeTurnDefinitions.Add(definition);
            runtimeByTurn[definition.turnNumber] = new TurnRuntimeState();
        }
    }

    /// <summary>
    /// Every zone is checked on its own each frame, so overlapping zones can be active at once.
    /// Entry and the first update happen in the same frame, and the zone is finished on the first
    /// frame outside it.
    /// </summary>
    private void UpdateDatabaseTurns(
        LMUDataReader.TelemetryDataFlat telemetry,
        int completedLaps)
    {
        if (activeTurnDefinitions == null || activeTurnDefinitions.Count == 0)
        {
            return;
        }

        float lapDistance = telemetry.mCurrentLapDistance;
        // A track length of 100 or less disables wrap handling in IsInsideDistanceWindow.
        float trackLength = lmuDataReader.LatestScoring.mTrackLength;

        for (int i = 0; i < activeTurnDefinitions.Count; i++)
        {
            ActiveTurnDefinition definition = activeTurnDefinitions[i];

            if (definition == null)
            {
                continue;
            }

            if (!runtimeByTurn.TryGetValue(definition.turnNumber, out TurnRuntimeState runtime))
            {
                runtime = new TurnRuntimeState();
                runtimeByTurn[definition.turnNumber] = runtime;
            }

            bool insideZone = IsInsideDistanceWindow(
                lapDistance,
                definition.startDistanceMeters,
                definition.endDistanceMeters,
                trackLength);

            if (insideZone && !runtime.active)
            {
                StartDatabaseTurn(runtime, telemetry, completedLaps, lapDistance);
            }

            if (insideZone && runtime.active)
            {
                UpdateDatabaseTurn(runtime, telemetry, lapDistance);
            }

            if (!insideZone && runtime.active)
            {
                FinishDatabaseTurn(definition, runtime, telemetry);
            }
        }
    }

    /// <summary>
    /// lapNumber is completed laps + 1, the lap in progress. Brake and throttle distances default
    /// to the entry distance until a real event is seen.
    /// </summary>
    private void StartDatabaseTurn(
        TurnRuntimeState runtime,
        LMUDataReader.TelemetryDataFlat telemetry,
        int completedLaps,
        float lapDistance)
    {
        runtime.active = true;
        runtime.startedAt = Time.time;
        runtime.lapNumber = completedLaps + 1;

        runtime.entrySpeedKmh = telemetry.mSpeed;
        runtime.minimumSpeedKmh = telemetry.mSpeed;
        runtime.exitSpeedKmh = telemetry.mSpeed;

        runtime.brakeStarted = false;
        runtime.brakeStartDistanceMeters = lapDistance;
        runtime.peakBrakeInput = 0.0f;

        runtime.throttleReapplied = false;
        runtime.throttleReapplyDistanceMeters = lapDistance;
    }

    /// <summary>
    /// Throttle counts only after speed has fallen minimumSpeedLossKmh below entry speed. With an
    /// entry of 200 and a loss of 8, minimum speed must reach 192 or less, so throttle held at zone
    /// entry is not taken as the reapply point.
    /// </summary>
    private void UpdateDatabaseTurn(
        TurnRuntimeState runtime,
        LMUDataReader.TelemetryDataFlat telemetry,
        float lapDistance)
    {
        runtime.minimumSpeedKmh = Mathf.Min(runtime.minimumSpeedKmh, telemetry.mSpeed);
        runtime.exitSpeedKmh = telemetry.mSpeed;

        float brake = Mathf.Clamp01(telemetry.mBrake);
        float throttle = Mathf.Clamp01(telemetry.mThrottle);

        // Only the first frame at or above the threshold sets the brake point. If braking never
        // reaches it, the point stays at the zone entry distance.
        if (!runtime.brakeStarted && brake >= brakeStartThreshold)
        {
            runtime.brakeStarted = true;
            runtime.brakeStartDistanceMeters = lapDistance;
        }

        runtime.peakBrakeInput = Mathf.Max(runtime.peakBrakeInput, brake);

        if (!runtime.throttleReapplied &&
            throttle >= exitThrottleThreshold &&
            runtime.minimumSpeedKmh <= runtime.entrySpeedKmh - minimumSpeedLossKmh)
        {
            runtime.throttleReapplied = true;
            runtime.throttleReapplyDistanceMeters = lapDistance;
        }
    }

    /// <summary>
    /// Uses the frame just outside the zone for the end time and tyre data.
    /// </summary>
    private void FinishDatabaseTurn(
        ActiveTurnDefinition definition,
        TurnRuntimeState runtime,
        LMUDataReader.TelemetryDataFlat telemetry)
    {
        TurnAnalysis analysis = BuildTurnAnalysis(
            definition.turnNumber,
            definition.turnName,
            definition.startDistanceMeters,
            definition.endDistanceMeters,
            definition.fromDatabase,
            runtime,
            telemetry);

        // Deactivated even when the result is invalid, so the next entry starts a fresh
        // measurement.
        runtime.active = false;

        if (analysis == null || !analysis.valid)
        {
            return;
        }

        StoreTurnAnalysis(analysis);
    }

    /// <summary>
    /// Two-state detector. While idle, a passage opens when brake and speed both pass their
    /// thresholds. While open, it tracks minimum speed and peak brake, waits for the brake to drop
    /// to the release level, then closes on throttle. The opening frame returns at once, so its own
    /// inputs are not checked again.
    /// </summary>
    private void UpdateAutomaticFallback(LMUDataReader.TelemetryDataFlat telemetry)
    {
        float brake = Mathf.Clamp01(telemetry.mBrake);
        float throttle = Mathf.Clamp01(telemetry.mThrottle);
        float speed = telemetry.mSpeed;
        float lapDistance = telemetry.mCurrentLapDistance;

        if (!fallbackPassageActive)
        {
            if (brake >= brakeStartThreshold &&
                speed >= minimumEntrySpeedKmh)
            {
                fallbackPassageActive = true;
                fallbackBrakeReleased = false;
                fallbackPassageStartedAt = Time.time;
                fallbackBrakeStartDistance = lapDistance;

                fallbackEntrySpeed = speed;
                fallbackMinimumSpeed = speed;
                fallbackExitSpeed = speed;
                fallbackPeakBrake = brake;
                fallbackThrottleReapplyDistance = lapDistance;
            }

            return;
        }

        if (Time.time - fallbackPassageStartedAt > maximumCornerDurationSeconds)
        {
            CancelFallbackPassage();
            return;
        }

        fallbackMinimumSpeed = Mathf.Min(fallbackMinimumSpeed, speed);
        fallbackExitSpeed = speed;
        fallbackPeakBrake = Mathf.Max(fallbackPeakBrake, brake);

        if (!fallbackBrakeReleased &&
            brake <= brakeReleaseThreshold)
        {
            fallbackBrakeReleased = true;
        }

        if (fallbackBrakeReleased &&
            throttle >= exitThrottleThreshold)
        {
            // The throttle point must be set before completion because it becomes the passage's
            // zone end.
            fallbackThrottleReapplyDistance = lapDistance;
            CompleteFallbackPassage(telemetry);
            // Runs after completion so the next frame can open a new passage. It clears only the
            // flags, and the values are overwritten on the next opening.
            CancelFallbackPassage();
        }
    }

    /// <summary>
    /// Discards passages without enough speed loss. For example, an entry of 150 with a minimum of
    /// 145 is a loss of 5, below the default 8, so nothing is recorded.
    /// </summary>
    private void CompleteFallbackPassage(LMUDataReader.TelemetryDataFlat telemetry)
    {
        if (fallbackEntrySpeed - fallbackMinimumSpeed < minimumSpeedLossKmh)
        {
            return;
        }

        TurnAnalysis analysis = new TurnAnalysis();
        analysis.turnNumber = -1;
        analysis.turnName = "";
        // The lap is read when the passage completes, so a passage ending after a lap increase
        // carries the new lap number.
        analysis.lapNumber = raceContextController != null
            ? raceContextController.playerCompletedLaps + 1
            : -1;

        analysis.zoneStartDistanceMeters = fallbackBrakeStartDistance;
        analysis.zoneEndDistanceMeters = fallbackThrottleReapplyDistance;
        analysis.brakeStartDistanceMeters = fallbackBrakeStartDistance;
        analysis.passageTimeSeconds = Mathf.Max(0.0f, Time.time - fallbackPassageStartedAt);

        analysis.entrySpeedKmh = fallbackEntrySpeed;
        analysis.minimumSpeedKmh = fallbackMinimumSpeed;
        analysis.exitSpeedKmh = fallbackExitSpeed;
        analysis.peakBrakeInput = fallbackPeakBrake;
        analysis.throttleReapplyDistanceMeters = fallbackThrottleReapplyDistance;
        analysis.cameFromTrackDatabase = false;

        FillTyreData(analysis, telemetry);

        analysis.valid = true;

        // Stored unnumbered; FinalizeFallbackLap assigns the turn number later.
        currentFallbackLapPassages.Add(CloneAnalysis(analysis));
    }

    /// <summary>
    /// Runs once per lap-count increase. It may learn the corner map from this lap, then numbers
    /// each passage by its nearest learned brake point and stores the matches.
    /// </summary>
    private void FinalizeFallbackLap()
    {
        if (IsUsingTrackDatabase)
        {
            // Database layout exists. Do not learn fallback corners from this lap.
            currentFallbackLapPassages.Clear();
            return;
        }

        if (!allowAutomaticFallback)
        {
            currentFallbackLapPassages.Clear();
            return;
        }

        // A lap with too few passages is dropped entirely; it is not matched against an existing
        // map either.
        if (currentFallbackLapPassages.Count < minimumCornersForFallbackMap)
        {
            currentFallbackLapPassages.Clear();
            return;
        }

        // Ascending brake distance, with nulls sorted last, so learned turn 1 is the earliest
        // brake point in lap distance.
        currentFallbackLapPassages.Sort(
            delegate(TurnAnalysis a, TurnAnalysis b)
            {
                if (a == null && b == null)
                {
                    return 0;
                }

                if (a == null)
                {
                    return 1;
                }

                if (b == null)
                {
                    return -1;
                }

                return a.brakeStartDistanceMeters.CompareTo(
                    b.brakeStartDistanceMeters);
            });

        // The learned map is built once, from the first qualifying lap driven from its start, and
        // is only replaced after ResetAllAnalysis clears it. Later laps are only matched against
        // it; the lap joined part-way at startup misses corners and is not learned from.
        if (!HasLearnedCornerMap && currentLapObservedFromStart)
        {
            fallbackCorners.Clear();

            for (int i = 0; i < currentFallbackLapPassages.Count; i++)
            {
                TurnAnalysis passage = currentFallbackLapPassages[i];

                LearnedFallbackCorner learnedCorner = new LearnedFallbackCorner();
                learnedCorner.turnNumber = i + 1;
                learnedCorner.referenceBrakeStartDistanceMeters =
                    passage.brakeStartDistanceMeters;

                fallbackCorners.Add(learnedCorner);
            }

            // Zones are rebuilt first, then the map is offered to the provider. Saving must happen
            // while the passage list is still filled, before it is cleared at the end.
            BuildActiveDefinitionsFromFallback();
            SaveLearnedFallbackLayoutToTrackDatabase();

            // If the provider now returns a layout for this track, this switches to database zones
            // and later laps no longer use fallback detection.
            RefreshTrackConfiguration(false);

            if (enableDebugLogs)
            {
                Debug.Log(
                    "[TipsManager] Fallback corner map learned | " +
                    $"Track={CurrentTrackName} | " +
                    $"Corners={fallbackCorners.Count} | " +
                    $"SavedToTrackDatabase={IsUsingTrackDatabase}");
            }
        }

        // On the learning lap each passage matches its own learned corner at zero distance. Two
        // passages matching one turn both reach storage, and the later one becomes the latest.
        for (int i = 0; i < currentFallbackLapPassages.Count; i++)
        {
            TurnAnalysis passage = currentFallbackLapPassages[i];

            if (passage == null || !passage.valid)
            {
                continue;
            }

            int matchedTurn = MatchFallbackTurn(passage.brakeStartDistanceMeters);

            if (matchedTurn <= 0)
            {
                continue;
            }

            passage.turnNumber = matchedTurn;
            passage.turnName = $"Turn {matchedTurn}";

            StoreTurnAnalysis(passage);
        }

        currentFallbackLapPassages.Clear();
    }

    /// <summary>
    /// Converts the sorted passages into turns numbered by list position. Each zone runs from the
    /// brake point minus the same half window used for learned zones up to the throttle point. For
    /// example, brake 1200, throttle 1350 and match distance 140 give 1130–1350.
    /// </summary>
    private void SaveLearnedFallbackLayoutToTrackDatabase()
    {
        if (trackDatabaseProvider == null ||
            string.IsNullOrWhiteSpace(CurrentTrackName) ||
            currentFallbackLapPassages == null ||
            currentFallbackLapPassages.Count == 0)
        {
            return;
        }

        List<TipsTrackTurn> learnedTurns = new List<TipsTrackTurn>();

        for (int i = 0; i < currentFallbackLapPassages.Count; i++)
        {
            TurnAnalysis passage = currentFallbackLapPassages[i];

            if (passage == null || !passage.valid)
            {
                continue;
            }

            TipsTrackTurn learnedTurn = new TipsTrackTurn();
            learnedTurn.turnNumber = i + 1;
            learnedTurn.turnName = $"Turn {i + 1}";
            // The zone opens before the learned brake point, as the fallback zones do, so an
            // earlier brake point and the speed before braking fall inside it.
            learnedTurn.startDistanceMeters = passage.zoneStartDistanceMeters -
                Mathf.Max(30.0f, fallbackCornerMatchDistanceMeters * 0.5f);
            learnedTurn.endDistanceMeters = passage.zoneEndDistanceMeters;

            learnedTurns.Add(learnedTurn);
        }

        // Counted after skipping invalid passages, so a lap that qualified for learning can still
        // fall short here.
        if (learnedTurns.Count < minimumCornersForFallbackMap)
        {
            return;
        }

        // The returned flag only controls the log; a refusal leaves the learned map in use.
        bool saved = trackDatabaseProvider.RegisterLearnedLayout(
            CurrentTrackName,
            learnedTurns);

        if (enableDebugLogs &&
            saved)
        {
            Debug.Log(
                "[TipsManager] Learned corner map saved to TrackDatabase | " +
                $"Track={CurrentTrackName} | " +
                $"Turns={learnedTurns.Count}");
        }
    }

    /// <summary>
    /// Picks the learned corner nearest along the track, with ties keeping the earlier corner. On a
    /// 5000 m track, a brake point at 4990 and a corner at 10 are 20 m apart, not 4980. Returns -1
    /// when even the nearest corner is farther than the match distance.
    /// </summary>
    private int MatchFallbackTurn(float brakeStartDistance)
    {
        if (fallbackCorners == null || fallbackCorners.Count == 0)
        {
            return -1;
        }

        int bestTurn = -1;
        float bestDistanceError = float.MaxValue;

        for (int i = 0; i < fallbackCorners.Count; i++)
        {
            LearnedFallbackCorner corner = fallbackCorners[i];

            if (corner == null)
            {
                continue;
            }

            float distanceError = Mathf.Abs(
                SignedTrackDistanceDifference(
                    brakeStartDistance,
                    corner.referenceBrakeStartDistanceMeters));

            if (distanceError < bestDistanceError)
            {
                bestDistanceError = distanceError;
                bestTurn = corner.turnNumber;
            }
        }

        if (bestDistanceError > fallbackCornerMatchDistanceMeters)
        {
            return -1;
        }

        return bestTurn;
    }

    /// <summary>
    /// Passage time is the Time.time gap from the entry frame to the first frame outside the zone,
    /// so it moves in whole frames. Database zones need only more than 0.05 s to be valid, while
    /// learned zones also need the speed loss.
    /// </summary>
    private TurnAnalysis BuildTurnAnalysis(
        int turnNumber,
        string turnName,
        float zoneStart,
        float zoneEnd,
        bool fromDatabase,
        TurnRuntimeState runtime,
        LMUDataReader.TelemetryDataFlat telemetry)
    {
        if (runtime == null)
        {
            return null;
        }

        TurnAnalysis analysis = new TurnAnalysis();

        analysis.turnNumber = turnNumber;
        analysis.turnName = string.IsNullOrWhiteSpace(turnName)
            ? $"Turn {turnNumber}"
            : turnName;

        analysis.lapNumber = runtime.lapNumber;

        analysis.zoneStartDistanceMeters = zoneStart;
        analysis.zoneEndDistanceMeters = zoneEnd;
        analysis.brakeStartDistanceMeters = runtime.brakeStartDistanceMeters;

        analysis.passageTimeSeconds = Mathf.Max(
            0.0f,
            Time.time - runtime.startedAt);

        analysis.entrySpeedKmh = runtime.entrySpeedKmh;
        analysis.minimumSpeedKmh = runtime.minimumSpeedKmh;
        analysis.exitSpeedKmh = runtime.exitSpeedKmh;

        analysis.peakBrakeInput = runtime.peakBrakeInput;
        // Throttle not reapplied inside the zone came at its end or later, not at its entry.
        analysis.throttleReapplyDistanceMeters = runtime.throttleReapplied
            ? runtime.throttleReapplyDistanceMeters
            : zoneEnd;

        analysis.cameFromTrackDatabase = fromDatabase;

        FillTyreData(analysis, telemetry);

        float speedLoss = runtime.entrySpeedKmh - runtime.minimumSpeedKmh;

        analysis.valid =
            analysis.passageTimeSeconds > 0.05f &&
            (speedLoss >= minimumSpeedLossKmh || fromDatabase);

        return analysis;
    }

    /// <summary>
    /// Replaces the latest result unconditionally. The best result is replaced only when missing,
    /// invalid or strictly slower, so a tie keeps the older best.
    /// </summary>
    private void StoreTurnAnalysis(TurnAnalysis analysis)
    {
        if (analysis == null ||
            !analysis.valid ||
            analysis.turnNumber <= 0)
        {
            return;
        }

        lastTurnByNumber[analysis.turnNumber] = CloneAnalysis(analysis);

        if (!bestTurnByNumber.TryGetValue(
            analysis.turnNumber,
            out TurnAnalysis currentBest) ||
            currentBest == null ||
            !currentBest.valid ||
            analysis.passageTimeSeconds < currentBest.passageTimeSeconds)
        {
            bestTurnByNumber[analysis.turnNumber] = CloneAnalysis(analysis);

            if (enableDebugLogs)
            {
                Debug.Log(
                    $"[TipsManager] New best {analysis.turnName} | " +
                    $"Lap={analysis.lapNumber} | " +
                    $"Time={analysis.passageTimeSeconds:F3}s | " +
                    $"Source={(analysis.cameFromTrackDatabase ? "TrackDatabase" : "Fallback")}");
            }
        }
        else if (enableDebugLogs)
        {
            // Positive means slower than the best. For example, 4.210 s against a best of 4.050 s
            // logs +0.160.
            float delta = analysis.passageTimeSeconds - currentBest.passageTimeSeconds;

            Debug.Log(
                $"[TipsManager] {analysis.turnName} | " +
                $"Lap={analysis.lapNumber} | " +
                $"Delta={delta:+0.000;-0.000;0.000}s");
        }
    }

    /// <summary>
    /// Returns a clone, so changes made by the caller never reach the stored result.
    /// </summary>
    public bool TryGetLastTurnAnalysis(
        int turnNumber,
        out TurnAnalysis analysis)
    {
        analysis = null;

        if (!lastTurnByNumber.TryGetValue(turnNumber, out TurnAnalysis storedAnalysis))
        {
            return false;
        }

        if (storedAnalysis == null || !storedAnalysis.valid)
        {
            return false;
        }

        analysis = CloneAnalysis(storedAnalysis);
        return true;
    }

    public bool TryGetBestTurnAnalysis(
        int turnNumber,
        out TurnAnalysis analysis)
    {
        analysis = null;

        if (!bestTurnByNumber.TryGetValue(turnNumber, out TurnAnalysis storedAnalysis))
        {
            return false;
        }

        if (storedAnalysis == null || !storedAnalysis.valid)
        {
            return false;
        }

        analysis = CloneAnalysis(storedAnalysis);
        return true;
    }

    /// <summary>
    /// Expects turns numbered 1..CornerCount; any number outside that range is refused before a
    /// lookup.
    /// </summary>
    public string GetTipContextForTurn(int turnNumber)
    {
        if (!HasCornerMap)
        {
            return "Corner map unavailable for the current track.";
        }

        if (turnNumber <= 0 || turnNumber > CornerCount)
        {
            return $"Turn {turnNumber} is not available in the current corner map. " +
                   $"Corner count={CornerCount}.";
        }

        if (!TryGetLastTurnAnalysis(turnNumber, out TurnAnalysis latest))
        {
            return $"Turn {turnNumber}: no recent completed passage available yet.";
        }

        if (!TryGetBestTurnAnalysis(turnNumber, out TurnAnalysis best))
        {
            return $"Turn {turnNumber}: reference passage unavailable.";
        }

        // Positive timeDelta means the latest passage was slower. A negative minimumSpeedDelta
        // means it carried less speed.
        float timeDelta = latest.passageTimeSeconds - best.passageTimeSeconds;
        float minimumSpeedDelta = latest.minimumSpeedKmh - best.minimumSpeedKmh;

        // Positive means the latest braking started later on track. On a 5000 m track, latest 10
        // against best 4990 gives +20.
        float brakePointDelta = SignedTrackDistanceDifference(
            latest.brakeStartDistanceMeters,
            best.brakeStartDistanceMeters);

        float throttlePointDelta = SignedTrackDistanceDifference(
            latest.throttleReapplyDistanceMeters,
            best.throttleReapplyDistanceMeters);

        string derivedObservations = BuildDerivedObservationText(
            timeDelta,
            minimumSpeedDelta,
            brakePointDelta,
            throttlePointDelta,
            latest);

        return
            $"Requested turn: {turnNumber}\n" +
            $"Turn name: {latest.turnName}\n" +
            $"Corner source: {(latest.cameFromTrackDatabase ? "TrackDatabase" : "Automatic fallback")}\n" +
            $"Latest lap: {latest.lapNumber}\n" +
            $"Latest passage time: {latest.passageTimeSeconds:F3} s\n" +
            $"Best passage time: {best.passageTimeSeconds:F3} s\n" +
            $"Delta versus best passage: {timeDelta:+0.000;-0.000;0.000} s\n" +
            $"Latest entry speed: {latest.entrySpeedKmh:F1} km/h\n" +
            $"Best entry speed: {best.entrySpeedKmh:F1} km/h\n" +
            $"Latest minimum speed: {latest.minimumSpeedKmh:F1} km/h\n" +
            $"Best minimum speed: {best.minimumSpeedKmh:F1} km/h\n" +
            $"Minimum speed difference: {minimumSpeedDelta:+0.0;-0.0;0.0} km/h\n" +
            $"Latest exit speed: {latest.exitSpeedKmh:F1} km/h\n" +
            $"Best exit speed: {best.exitSpeedKmh:F1} km/h\n" +
            $"Brake-point difference: {brakePointDelta:+0.0;-0.0;0.0} m (positive=later)\n" +
            $"Throttle-reapply difference: {throttlePointDelta:+0.0;-0.0;0.0} m (positive=later on track)\n" +
            $"Peak brake input: {latest.peakBrakeInput:F2}\n" +
            $"Tyre life FL/FR/RL/RR: " +
            $"{latest.frontLeftTyreLifePercent:F1}/" +
            $"{latest.frontRightTyreLifePercent:F1}/" +
            $"{latest.rearLeftTyreLifePercent:F1}/" +
            $"{latest.rearRightTyreLifePercent:F1}%\n" +
            $"Tyre carcass temps FL/FR/RL/RR: " +
            $"{latest.frontLeftTyreTempC:F1}/" +
            $"{latest.frontRightTyreTempC:F1}/" +
            $"{latest.rearLeftTyreTempC:F1}/" +
            $"{latest.rearRightTyreTempC:F1} C\n" +
            $"Brake temps FL/FR/RL/RR: " +
            $"{latest.frontLeftBrakeTempC:F0}/" +
            $"{latest.frontRightBrakeTempC:F0}/" +
            $"{latest.rearLeftBrakeTempC:F0}/" +
            $"{latest.rearRightBrakeTempC:F0} C\n" +
            derivedObservations;
    }

    /// <summary>
    /// Each note fires only beyond its threshold, and time loss and minimum speed are checked in
    /// one direction only. The lockup note is always added, so the text never ends without a note.
    /// </summary>
    private string BuildDerivedObservationText(
        float timeDelta,
        float minimumSpeedDelta,
        float brakePointDelta,
        float throttlePointDelta,
        TurnAnalysis latest)
    {
        List<string> notes = new List<string>();

        if (timeDelta > meaningfulTimeLossSeconds)
        {
            notes.Add("Meaningful time loss versus best passage.");
        }

        if (minimumSpeedDelta < -meaningfulMinimumSpeedDifferenceKmh)
        {
            notes.Add("Minimum corner speed is clearly lower than the best passage.");
        }

        if (brakePointDelta < -meaningfulBrakeDistanceMeters)
        {
            notes.Add("Braking starts clearly earlier than the best passage.");
        }
        else if (brakePointDelta > meaningfulBrakeDistanceMeters)
        {
            notes.Add("Braking starts clearly later than the best passage.");
        }

        if (throttlePointDelta > meaningfulThrottleDistanceMeters)
        {
            notes.Add("Throttle is reapplied clearly later than the best passage.");
        }
        else if (throttlePointDelta < -meaningfulThrottleDistanceMeters)
        {
            notes.Add("Throttle is reapplied earlier than the best passage.");
        }

        // Compares remaining-life percentages. For example, FL 80 and FR 84 give -4, so the
        // front-left has less life left. A gap under 2 points adds no note.
        float frontTyreDifference =
            latest.frontLeftTyreLifePercent - latest.frontRightTyreLifePercent;

        if (Mathf.Abs(frontTyreDifference) >= 2.0f)
        {
            notes.Add(
                frontTyreDifference < 0.0f
                    ? "Front-left tyre has less remaining life than front-right."
                    : "Front-right tyre has less remaining life than front-left.");
        }

        // A gap under 5 degrees adds no note.
        float frontTempDifference =
            latest.frontLeftTyreTempC - latest.frontRightTyreTempC;

        if (Mathf.Abs(frontTempDifference) >= 5.0f)
        {
            notes.Add(
                frontTempDifference > 0.0f
                    ? "Front-left tyre is hotter than front-right."
                    : "Front-right tyre is hotter than front-left.");
        }

        notes.Add("Lockup status: unavailable until wheel rotational-speed data is supplied.");

        return "Derived observations: " + string.Join(" ", notes);
    }

    /// <summary>
    /// Tyre life comes from the strategy tracker when present, otherwise from raw wear clamped to
    /// 0–1 and scaled to percent. Temperatures always come from the telemetry frame passed in.
    /// </summary>
    private void FillTyreData(
        TurnAnalysis analysis,
        LMUDataReader.TelemetryDataFlat telemetry)
    {
        if (tyreStrategyTracker != null)
        {
            analysis.frontLeftTyreLifePercent = tyreStrategyTracker.FrontLeftLifePercent;
            analysis.frontRightTyreLifePercent = tyreStrategyTracker.FrontRightLifePercent;
            analysis.rearLeftTyreLifePercent = tyreStrategyTracker.RearLeftLifePercent;
            analysis.rearRightTyreLifePercent = tyreStrategyTracker.RearRightLifePercent;
        }
        else
        {
            analysis.frontLeftTyreLifePercent =
                Mathf.Clamp01(telemetry.frontLeft.tyreWearRaw) * 100.0f;

            analysis.frontRightTyreLifePercent =
                Mathf.Clamp01(telemetry.frontRight.tyreWearRaw) * 100.0f;

            analysis.rearLeftTyreLifePercent =
                Mathf.Clamp01(telemetry.rearLeft.tyreWearRaw) * 100.0f;

            analysis.rearRightTyreLifePercent =
                Mathf.Clamp01(telemetry.rearRight.tyreWearRaw) * 100.0f;
        }

        analysis.frontLeftTyreTempC = telemetry.frontLeft.tyreCarcassTempC;
        analysis.frontRightTyreTempC = telemetry.frontRight.tyreCarcassTempC;
        analysis.rearLeftTyreTempC = telemetry.rearLeft.tyreCarcassTempC;
        analysis.rearRightTyreTempC = telemetry.rearRight.tyreCarcassTempC;

        analysis.frontLeftBrakeTempC = telemetry.frontLeft.brakeTemperatureC;
        analysis.frontRightBrakeTempC = telemetry.frontRight.brakeTemperatureC;
        analysis.rearLeftBrakeTempC = telemetry.rearLeft.brakeTemperatureC;
        analysis.rearRightBrakeTempC = telemetry.rearRight.brakeTemperatureC;
    }

    /// <summary>
    /// Bounds are inclusive. When the track length is known, all three values are normalized, and a
    /// window with start after end wraps the line. For example, on a 5000 m track the window
    /// -50..90 becomes 4950..90, which is inside at 4960 m or 30 m.
    /// </summary>
    private bool IsInsideDistanceWindow(
        float lapDistance,
        float startDistance,
        float endDistance,
        float trackLength)
    {
        if (trackLength > 100.0f)
        {
            lapDistance = NormalizeDistance(lapDistance, trackLength);
            startDistance = NormalizeDistance(startDistance, trackLength);
            endDistance = NormalizeDistance(endDistance, trackLength);
        }

        if (startDistance <= endDistance)
        {
            return lapDistance >= startDistance && lapDistance <= endDistance;
        }

        return lapDistance >= startDistance || lapDistance <= endDistance;
    }

    /// <summary>
    /// Lengths of zero or less leave the value unchanged, which also keeps the loops below from
    /// running forever.
    /// </summary>
    private float NormalizeDistance(float distance, float trackLength)
    {
        if (trackLength <= 0.0f)
        {
            return distance;
        }

        while (distance < 0.0f)
        {
            distance += trackLength;
        }

        while (distance >= trackLength)
        {
            distance -= trackLength;
        }

        return distance;
    }

    /// <summary>
    /// Returns the shortest signed gap along the lap, between -half and +half of the track length.
    /// For example, current 10 against reference 4990 on a 5000 m track gives -4980, which wraps to
    /// +20. An unknown or short track length gives the raw difference.
    /// </summary>
    private float SignedTrackDistanceDifference(float current, float reference)
    {
        float trackLength = 0.0f;

        if (lmuDataReader != null)
        {
            trackLength = lmuDataReader.LatestScoring.mTrackLength;
        }

        float difference = current - reference;

        if (trackLength <= 100.0f)
        {
            return difference;
        }

        float halfTrack = trackLength * 0.5f;

        while (difference > halfTrack)
        {
            difference -= trackLength;
        }

        while (difference < -halfTrack)
        {
            difference += trackLength;
        }

        return difference;
    }

    /// <summary>
    /// Copies every field by hand, so a field added to TurnAnalysis must be added here as well or
    /// clones will lose it.
    /// </summary>
    private TurnAnalysis CloneAnalysis(TurnAnalysis source)
    {
        if (source == null)
        {
            return null;
        }

        return new TurnAnalysis
        {
            turnNumber = source.turnNumber,
            turnName = source.turnName,
            lapNumber = source.lapNumber,

            zoneStartDistanceMeters = source.zoneStartDistanceMeters,
            zoneEndDistanceMeters = source.zoneEndDistanceMeters,
            brakeStartDistanceMeters = source.brakeStartDistanceMeters,

            passageTimeSeconds = source.passageTimeSeconds,

            entrySpeedKmh = source.entrySpeedKmh,
            minimumSpeedKmh = source.minimumSpeedKmh,
            exitSpeedKmh = source.exitSpeedKmh,

            peakBrakeInput = source.peakBrakeInput,
            throttleReapplyDistanceMeters = source.throttleReapplyDistanceMeters,

            frontLeftTyreLifePercent = source.frontLeftTyreLifePercent,
            frontRightTyreLifePercent = source.frontRightTyreLifePercent,
            rearLeftTyreLifePercent = source.rearLeftTyreLifePercent,
            rearRightTyreLifePercent = source.rearRightTyreLifePercent,

            frontLeftTyreTempC = source.frontLeftTyreTempC,
            frontRightTyreTempC = source.frontRightTyreTempC,
            rearLeftTyreTempC = source.rearLeftTyreTempC,
            rearRightTyreTempC = source.rearRightTyreTempC,

            frontLeftBrakeTempC = source.frontLeftBrakeTempC,
            frontRightBrakeTempC = source.frontRightBrakeTempC,
            rearLeftBrakeTempC = source.rearLeftBrakeTempC,
            rearRightBrakeTempC = source.rearRightBrakeTempC,

            valid = source.valid,
            cameFromTrackDatabase = source.cameFromTrackDatabase
        };
    }

    private void CancelFallbackPassage()
    {
        fallbackPassageActive = false;
        fallbackBrakeReleased = false;
        fallbackPassageStartedAt = -1.0f;
    }

    /// <summary>
    /// Keeps the learned map, the zone definitions and the runtime entries; it only stops
    /// measurements in progress.
    /// </summary>
    private void ResetSessionAnalysisOnly()
    {
        lastTurnByNumber.Clear();
        bestTurnByNumber.Clear();
        currentFallbackLapPassages.Clear();

        foreach (KeyValuePair<int, TurnRuntimeState> pair in runtimeByTurn)
        {
            if (pair.Value != null)
            {
                pair.Value.active = false;
            }
        }

        CancelFallbackPassage();
    }

    /// <summary>
    /// Also clears the learned map and the zones without reloading the configuration. Called alone,
    /// it leaves no corner map until a new one is learned or the track name changes.
    /// </summary>
    [ContextMenu("Reset All Tip Analysis")]
    public void ResetAllAnalysis()
    {
        lastTurnByNumber.Clear();
        bestTurnByNumber.Clear();
        fallbackCorners.Clear();
        currentFallbackLapPassages.Clear();
        activeTurnDefinitions.Clear();
        runtimeByTurn.Clear();

        // Makes the next Update re-adopt the lap count and treat the current lap as joined
        // part-way.
        lastObservedCompletedLap = -1;
        CancelFallbackPassage();

        IsUsingTrackDatabase = false;

        if (enableDebugLogs)
        {
            Debug.Log("[TipsManager] All corner/tip data reset.");
        }
    }
}
