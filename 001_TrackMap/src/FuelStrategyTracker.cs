/*
 * Measures how much fuel and Virtual Energy each lap uses, from live telemetry, and keeps a
 * rolling window of accepted laps. From that window it derives averages, a fuel-to-energy ratio,
 * and estimates for the finish and for a race of given length. Each Update first tracks lap
 * boundaries and refills, using LMUDataReader telemetry and the completed-lap count from
 * RaceContextController, and then rebuilds the finish estimate. A lap becomes a sample only if the
 * counter rose by exactly one, no refill happened during that lap, and both usages are within the
 * configured bounds. Finish values stay cleared until HasReliableEstimate is true.
 */
using System.Collections.Generic;
using UnityEngine;

public class FuelStrategyTracker : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to reach Awake; any later instance destroys its whole GameObject.
    /// </summary>
    public static FuelStrategyTracker Instance { get; private set; }

    [System.Serializable]
    public struct RaceTargetEstimate
    {
        public bool valid;
        public float durationMinutes;
        public float averageLapTimeSeconds;
        public int estimatedRaceLaps;
        public float fuelPerLap;
        public float virtualEnergyPercentPerLap;
        public float recommendedFuelRatio;
        public float fuelRequiredWithoutReserve;
        public float fuelRequiredWithReserve;
        public float virtualEnergyRequiredWithoutReservePercent;
        public float virtualEnergyRequiredWithReservePercent;
        public float reserveLaps;
        public string summary;
    }

    [Header("References")]
    [Tooltip("LMUDataReader met live fuel, Virtual Energy, lap en session informatie.")]
    [SerializeField] private LMUDataReader lmuDataReader;

    [Tooltip("RaceContextController voor completed laps en session context.")]
    [SerializeField] private RaceContextController raceContextController;

    [Header("Fuel / Virtual Energy Calculation")]
    [Tooltip("Aantal recente geldige laps dat voor het gemiddelde wordt gebruikt.")]
    [Range(2, 10)]
    [SerializeField] private int averageSampleCount = 5;

    [Tooltip("Minimaal aantal geldige volledige laps voordat Fuel/VE betrouwbaar wordt genoemd.")]
    [Range(1, 5)]
    [SerializeField] private int minimumReliableSamples = 2;

    [Tooltip("Fuelverschil kleiner dan dit wordt als onbruikbare fuelmeting gezien.")]
    [SerializeField] private float minimumValidFuelUsage = 0.10f;

    [Tooltip("Fuel usage boven deze waarde wordt als ongeldige lap beschouwd.")]
    [SerializeField] private float maximumValidFuelUsage = 20.0f;

    [Tooltip("Virtual Energy-verbruik per lap kleiner dan deze fractie wordt genegeerd. 0.001 = 0.1% VE.")]
    [SerializeField] private float minimumValidVirtualEnergyUsage = 0.001f;

    [Tooltip("Virtual Energy-verbruik boven deze fractie per lap wordt als ongeldig gezien. 0.50 = 50% VE.")]
    [SerializeField] private float maximumValidVirtualEnergyUsage = 0.50f;

    [Tooltip("Stijging in fuel groter dan dit wordt als refuel gezien.")]
    [SerializeField] private float refuelDetectionLitres = 0.25f;

    [Tooltip("Stijging in Virtual Energy groter dan dit wordt als nieuwe VE charge / stint gezien. 0.01 = 1%.")]
    [SerializeField] private float virtualEnergyRefillDetection = 0.01f;

    [Tooltip("Extra reserve in laps voor zowel fuel als Virtual Energy.")]
    [Range(0.0f, 2.0f)]
    [SerializeField] private float safetyReserveLaps = 0.5f;

    [Tooltip("Reserve-ratio waaronder HyperLap een save-waarschuwing mag geven.")]
    [SerializeField] private float saveResourceRatioThreshold = 1.02f;

    [Header("Debug")]
    [Tooltip("Log alleen initialization, stint resets en één regel per geldige/ongeldige lap.")]
    [SerializeField] private bool enableDebugLogs = true;

    public float CurrentFuel { get; private set; } = 0.0f;
    public float FuelCapacity { get; private set; } = 0.0f;
    public float CurrentVirtualEnergy { get; private set; } = 0.0f;
    public float CurrentVirtualEnergyPercent => CurrentVirtualEnergy * 100.0f;

    public float LastLapFuelUsed { get; private set; } = 0.0f;
    public float LastLapVirtualEnergyUsed { get; private set; } = 0.0f;
    public float LastLapVirtualEnergyUsedPercent => LastLapVirtualEnergyUsed * 100.0f;

    public float AverageFuelPerLap { get; private set; } = 0.0f;
    public float AverageVirtualEnergyPerLap { get; private set; } = 0.0f;
    public float AverageVirtualEnergyPercentPerLap => AverageVirtualEnergyPerLap * 100.0f;
    public float AverageLapTimeSeconds { get; private set; } = 0.0f;

    /// <summary>
    /// Litres per 1 percent of Virtual Energy. For example, 3.0 L/lap and 0.05 VE/lap (5%) give 3.0
    /// / 5 = 0.6.
    /// </summary>
    public float FuelToVirtualEnergyRatio { get; private set; } = 0.0f;
    public float FuelRatio => FuelToVirtualEnergyRatio;

    public float EstimatedFuelLapsRemaining { get; private set; } = 0.0f;
    public float EstimatedVirtualEnergyLapsRemaining { get; private set; } = 0.0f;
    /// <summary>
    /// Set to -1 whenever the finish estimate is cleared; a negative value means no lap or time
    /// limit could be turned into a lap count.
    /// </summary>
    public int EstimatedLapsRemaining { get; private set; }

    public float EstimatedFuelRequiredToFinish { get; private set; } = 0.0f;
    public float EstimatedVirtualEnergyRequiredToFinish { get; private set; } = 0.0f;
    public float EstimatedVirtualEnergyRequiredToFinishPercent => EstimatedVirtualEnergyRequiredToFinish * 100.0f;

    public float EstimatedFuelAtFinish { get; private set; } = 0.0f;
    public float EstimatedVirtualEnergyAtFinish { get; private set; } = 0.0f;
    public float EstimatedVirtualEnergyAtFinishPercent => EstimatedVirtualEnergyAtFinish * 100.0f;

    public float FuelReserveRatio { get; private set; } = 0.0f;
    public float VirtualEnergyReserveRatio { get; private set; } = 0.0f;
    /// <summary>
    /// The smaller of the two reserve ratios, so it reflects the resource that runs out first.
    /// </summary>
    public float CombinedReserveRatio { get; private set; } = 0.0f;

    public bool CanReachFinish { get; private set; } = false;
    public bool ShouldSaveFuel { get; private set; } = false;
    public bool ShouldSaveVirtualEnergy { get; private set; } = false;
    public bool ShouldSaveAnyResource => ShouldSaveFuel || ShouldSaveVirtualEnergy;

    public bool WasRefuelDetected { get; private set; } = false;
    public bool WasVirtualEnergyRefillDetected { get; private set; } = false;
    /// <summary>
    /// One of "Fuel", "Virtual Energy", "Balanced" or "Unavailable".
    /// </summary>
    public string LimitingResource { get; private set; } = "Unavailable";

    public int ValidFuelSamples => recentFuelUsage.Count;
    public int ValidVirtualEnergySamples => recentVirtualEnergyUsage.Count;
    /// <summary>
    /// Normally equal to both counts, because TrimSamples keeps the lists the same length.
    /// </summary>
    public int ValidPairedSamples => Mathf.Min(ValidFuelSamples, ValidVirtualEnergySamples);

    /// <summary>
    /// Every finish estimate and public helper is gated on this. A ratio of 0 (energy average too
    /// small) is enough to make it false.
    /// </summary>
    public bool HasReliableEstimate =>
        ValidPairedSamples >= minimumReliableSamples &&
        AverageFuelPerLap > minimumValidFuelUsage &&
        AverageVirtualEnergyPerLap > minimumValidVirtualEnergyUsage &&
        FuelToVirtualEnergyRatio > 0.0f;

    /// <summary>
    /// Three parallel lists, oldest first, where index i in each refers to the same accepted lap. A
    /// lap time of 0 stands for an unusable time and keeps the lists aligned.
    /// </summary>
    private readonly List<float> recentFuelUsage = new List<float>();
    private readonly List<float> recentVirtualEnergyUsage = new List<float>();
    private readonly List<float> recentLapTimes = new List<float>();

    /// <summary>
    /// -1 until InitializeTracking runs. A drop below this value is read as a new session.
    /// </summary>
    private int lastObservedCompletedLap = -1;
    /// <summary>
    /// Baselines for the lap in progress. They are reset at each lap change and again whenever a
    /// refill is seen mid-lap.
    /// </summary>
    private float fuelAtLapStart = -1.0f;
    private float virtualEnergyAtLapStart = -1.0f;

    /// <summary>
    /// Last frame's readings, used only for refill detection; -1 means not yet set.
    /// </summary>
    private float previousFuel = -1.0f;
    private float previousVirtualEnergy = -1.0f;

    private bool initialized = false;
    /// <summary>
    /// Marks the lap in progress as containing a refill, so its usage is discarded when the lap
    /// completes.
    /// </summary>
    private bool currentLapHadResourceRefill = false;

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

    private void Start()
    {
        FindReferences();
    }

    /// <summary>
    /// Keeps looking for missing references every frame. Tracking runs before the estimate so the
    /// estimate uses averages from the same frame.
    /// </summary>
    private void Update()
    {
        if (lmuDataReader == null || raceContextController == null)
        {
            FindReferences();

            if (lmuDataReader == null || raceContextController == null)
            {
                return;
            }
        }

        UpdateFuelAndVirtualEnergyTracking();
        UpdateStrategyEstimate();
    }

    /// <summary>
    /// Prefers the RaceContextController singleton and falls back to a scene search; both lookups
    /// return null if nothing exists.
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
    }

    private void UpdateFuelAndVirtualEnergyTracking()
    {
        LMUDataReader.TelemetryDataFlat telemetry = lmuDataReader.LatestTelemetry;

        float fuel = telemetry.mFuel;
        float virtualEnergy = telemetry.mVirtualEnergy;

        // One bad reading skips the whole frame, so the Current* values keep their previous
        // frame's values.
        if (!IsValidFuelValue(fuel) || !IsValidVirtualEnergyValue(virtualEnergy))
        {
            return;
        }

        CurrentFuel = fuel;
        FuelCapacity = Mathf.Max(0.0f, telemetry.mFuelCapacity);
        CurrentVirtualEnergy = virtualEnergy;

        int currentCompletedLap = raceContextController.playerCompletedLaps;

        // The first valid frame only sets baselines. The lap in progress at that moment is
        // measured from this point, not from its true start.
        if (!initialized)
        {
            InitializeTracking(currentCompletedLap, fuel, virtualEnergy);
            return;
        }

        // A lap counter that goes backwards is read as a new session: all samples are dropped and
        // tracking starts again from this reading.
        if (currentCompletedLap < lastObservedCompletedLap)
        {
            ResetTrackingForNewSession(currentCompletedLap, fuel, virtualEnergy);
            return;
        }

        // Reset every frame, so these public flags are true only on the frame where the jump is
        // seen.
        WasRefuelDetected = false;
        WasVirtualEnergyRefillDetected = false;

        // The >= 0 check skips detection before a previous value exists. Example: previous 40.0 L,
        // now 40.3 L, threshold 0.25: 40.3 > 40.25, so it counts as a refuel.
        if (previousFuel >= 0.0f && fuel > previousFuel + refuelDetectionLitres)
        {
            WasRefuelDetected = true;
            currentLapHadResourceRefill = true;
        }

        if (previousVirtualEnergy >= 0.0f && virtualEnergy > previousVirtualEnergy + virtualEnergyRefillDetection)
        {
            WasVirtualEnergyRefillDetected = true;
            currentLapHadResourceRefill = true;
        }

        // Rebasing here means the next lap is measured from the refilled level. The current lap is
        // still discarded because currentLapHadResourceRefill is set.
        if (WasRefuelDetected || WasVirtualEnergyRefillDetected)
        {
            fuelAtLapStart = fuel;
            virtualEnergyAtLapStart = virtualEnergy;

            if (enableDebugLogs)
            {
                Debug.Log(
                    "[FuelStrategy] RESOURCE REFILL | " +
                    $"FuelRefill={WasRefuelDetected} | " +
                    $"VERefill={WasVirtualEnergyRefillDetected} | " +
                    $"Fuel={fuel:F2} L | " +
                    $"VE={virtualEnergy * 100.0f:F2}%"
                );
            }
        }

        previousFuel = fuel;
        previousVirtualEnergy = virtualEnergy;

        // Same lap as last frame: refill tracking is done and there is nothing to sample.
        if (currentCompletedLap == lastObservedCompletedLap)
        {
            return;
        }

        // A jump of two or more laps cannot be split into per-lap usage, so it only rebases and
        // clears the refill flag without adding a sample.
        if (currentCompletedLap - lastObservedCompletedLap != 1)
        {
            if (enableDebugLogs)
            {
                Debug.LogWarning(
                    "[FuelStrategy] Lap jump ignored | " +
                    $"Old={lastObservedCompletedLap} | " +
                    $"New={currentCompletedLap}"
                );
            }

            lastObservedCompletedLap = currentCompletedLap;
            fuelAtLapStart = fuel;
            virtualEnergyAtLapStart = virtualEnergy;
            currentLapHadResourceRefill = false;
            return;
        }

        // Positive when the resource was consumed. Example: lap start 50.0 L, now 46.8 L, so 3.2 L
        // used. A value that rose without being caught as a refill comes out negative and fails
        // validation.
        float fuelUsed = fuelAtLapStart - fuel;
        float virtualEnergyUsed = virtualEnergyAtLapStart - virtualEnergy;

        int lapNumber = currentCompletedLap;

        // Baselines move to this reading before the validity check, so the next lap starts here
        // whether or not this lap is accepted.
        lastObservedCompletedLap = currentCompletedLap;
        fuelAtLapStart = fuel;
        virtualEnergyAtLapStart = virtualEnergy;

        bool fuelValid =
            fuelUsed >= minimumValidFuelUsage &&
            fuelUsed <= maximumValidFuelUsage;

        bool virtualEnergyValid =
            virtualEnergyUsed >= minimumValidVirtualEnergyUsage &&
            virtualEnergyUsed <= maximumValidVirtualEnergyUsage;

        // A lap is rejected if either resource is out of bounds. Fuel and energy are only ever
        // added together, which keeps the samples paired.
        if (currentLapHadResourceRefill || !fuelValid || !virtualEnergyValid)
        {
            if (enableDebugLogs)
            {
                Debug.Log(
                    $"[FuelStrategy] LAP {lapNumber} IGNORED | " +
                    $"FuelUsed={fuelUsed:F2} L | " +
                    $"VEUsed={virtualEnergyUsed * 100.0f:F2}% | " +
                    $"FuelValid={fuelValid} | " +
                    $"VEValid={virtualEnergyValid} | " +
                    $"RefillLap={currentLapHadResourceRefill}"
                );
            }

            currentLapHadResourceRefill = false;
            return;
        }

        currentLapHadResourceRefill = false;
        LastLapFuelUsed = fuelUsed;
        LastLapVirtualEnergyUsed = virtualEnergyUsed;

        recentFuelUsage.Add(fuelUsed);
        recentVirtualEnergyUsage.Add(virtualEnergyUsed);

        // Lap times outside 10 to 1000 seconds are stored as 0, so the lists stay aligned while
        // the lap-time average skips them.
        float latestLapTime = GetLatestPlayerLapTime();
        if (latestLapTime > 10.0f && latestLapTime < 1000.0f)
        {
            recentLapTimes.Add(latestLapTime);
        }
        else
        {
            recentLapTimes.Add(0.0f);
        }

        // Trimming must come first so the averages cover only the window.
        TrimSamples();
        RecalculateAveragesAndFuelRatio();

        if (enableDebugLogs)
        {
            Debug.Log(
                $"[FuelStrategy] LAP {lapNumber} | " +
                $"FuelUsed={LastLapFuelUsed:F2} L | " +
                $"VEUsed={LastLapVirtualEnergyUsedPercent:F2}% | " +
                $"AvgFuel={AverageFuelPerLap:F2} L/lap | " +
                $"AvgVE={AverageVirtualEnergyPercentPerLap:F2}%/lap | " +
                $"Fuel/VE Ratio={FuelToVirtualEnergyRatio:F3} | " +
                $"Samples={ValidPairedSamples}"
            );
        }
    }

    /// <summary>
    /// Sets every baseline from one reading and marks tracking started; the lap count is taken
    /// as-is, with no sample recorded.
    /// </summary>
    private void InitializeTracking(int completedLaps, float fuel, float virtualEnergy)
    {
        initialized = true;
        lastObservedCompletedLap = completedLaps;
        fuelAtLapStart = fuel;
        virtualEnergyAtLapStart = virtualEnergy;
        previousFuel = fuel;
        previousVirtualEnergy = virtualEnergy;
        currentLapHadResourceRefill = false;

        if (enableDebugLogs)
        {
            Debug.Log(
                "[FuelStrategy] Initialized | " +
                $"Lap={completedLaps} | " +
                $"Fuel={fuel:F2} L | " +
                $"VE={virtualEnergy * 100.0f:F2}%"
            );
        }
    }

    /// <summary>
    /// Drops the oldest entries until each list fits the window, then evens the lengths. Extra fuel
    /// or energy entries are removed from the front, and lap times are padded at the front with 0.
    /// Example: window 5 with a sixth sample added removes index 0 from all three lists.
    /// </summary>
    private void TrimSamples()
    {
        int maximumSamples = Mathf.Max(1, averageSampleCount);

        while (recentFuelUsage.Count > maximumSamples)
        {
            recentFuelUsage.RemoveAt(0);
        }

        while (recentVirtualEnergyUsage.Count > maximumSamples)
        {
            recentVirtualEnergyUsage.RemoveAt(0);
        }

        while (recentLapTimes.Count > maximumSamples)
        {
            recentLapTimes.RemoveAt(0);
        }

        while (recentFuelUsage.Count > recentVirtualEnergyUsage.Count)
        {
            recentFuelUsage.RemoveAt(0);
        }

        while (recentVirtualEnergyUsage.Count > recentFuelUsage.Count)
        {
            recentVirtualEnergyUsage.RemoveAt(0);
        }

        while (recentLapTimes.Count > recentFuelUsage.Count)
        {
            recentLapTimes.RemoveAt(0);
        }

        while (recentLapTimes.Count < recentFuelUsage.Count)
        {
            recentLapTimes.Insert(0, 0.0f);
        }
    }

    /// <summary>
    /// Averages are plain means over the paired window. The lap-time mean counts only entries
    /// between 10 and 1000 seconds, so an all-placeholder window gives 0.
    /// </summary>
    private void RecalculateAveragesAndFuelRatio()
    {
        if (recentFuelUsage.Count == 0 || recentVirtualEnergyUsage.Count == 0)
        {
            AverageFuelPerLap = 0.0f;
            AverageVirtualEnergyPerLap = 0.0f;
            FuelToVirtualEnergyRatio = 0.0f;
            return;
        }

        float averageFuelPerLap = 0.0f;
        float averageVirtualEnergyPerLap = 0.0f;

        int maximumPairs = Mathf.Min(recentFuelUsage.Count, recentVirtualEnergyUsage.Count);

        for (int i = 0; i < maximumPairs; i++)
        {
            averageFuelPerLap += recentFuelUsage[i];
            averageVirtualEnergyPerLap += recentVirtualEnergyUsage[i];
        }

        averageFuelPerLap /= maximumPairs;
        averageVirtualEnergyPerLap /= maximumPairs;

        AverageFuelPerLap = averageFuelPerLap;
        AverageVirtualEnergyPerLap = averageVirtualEnergyPerLap;

        float averageLapTime = 0.0f;
        int validLapTimeCount = 0;
        for (int i = 0; i < recentLapTimes.Count; i++)
        {
            float lapTime = recentLapTimes[i];
            if (lapTime > 10.0f && lapTime < 1000.0f)
            {
                averageLapTime += lapTime;
                validLapTimeCount++;
            }
        }
        AverageLapTimeSeconds = validLapTimeCount > 0 ? averageLapTime / validLapTimeCount : 0.0f;

        float averageVirtualEnergyPercentPerLap = averageVirtualEnergyPerLap * 100.0f;

        // Below 0.0001 percent per lap the ratio is set to 0, which also makes HasReliableEstimate
        // false.
        if (averageVirtualEnergyPercentPerLap > 0.0001f)
        {
            FuelToVirtualEnergyRatio = averageFuelPerLap / averageVirtualEnergyPercentPerLap;
        }
        else
        {
            FuelToVirtualEnergyRatio = 0.0f;
        }
    }

    /// <summary>
    /// LimitingResource is first chosen from laps remaining per resource. Example: 30 L / 3 L = 10
    /// laps against 0.4 / 0.05 = 8 laps gives "Virtual Energy". When a finish lap count is known,
    /// the choice is made again from the reserve ratios at the end.
    /// </summary>
    private void UpdateStrategyEstimate()
    {
        if (!HasReliableEstimate)
        {
            ClearFinishEstimate();
            return;
        }

        EstimatedFuelLapsRemaining = CurrentFuel / AverageFuelPerLap;
        EstimatedVirtualEnergyLapsRemaining = CurrentVirtualEnergy / AverageVirtualEnergyPerLap;

        if (EstimatedFuelLapsRemaining < EstimatedVirtualEnergyLapsRemaining)
        {
            LimitingResource = "Fuel";
        }
        else if (EstimatedVirtualEnergyLapsRemaining < EstimatedFuelLapsRemaining)
        {
            LimitingResource = "Virtual Energy";
        }
        else
        {
            LimitingResource = "Balanced";
        }

        EstimatedLapsRemaining = CalculateEstimatedLapsRemaining();

        // With no known race length, only the finish-dependent values are cleared; per-resource
        // laps remaining and LimitingResource are kept.
        if (EstimatedLapsRemaining < 0)
        {
            ClearFinishOnlyEstimate();
            return;
        }

        // Required amounts include the reserve laps; the at-finish amounts do not. Example: 10
        // laps, 0.5 reserve, 3 L/lap gives 31.5 L required. With 30 L on board, fuel at finish is
        // 0 and the ratio is about 0.95, so CanReachFinish is false and ShouldSaveFuel is true.
        float reserveLaps = Mathf.Max(0.0f, safetyReserveLaps);
        float lapsWithReserve = EstimatedLapsRemaining + reserveLaps;

        EstimatedFuelRequiredToFinish = lapsWithReserve * AverageFuelPerLap;
        EstimatedVirtualEnergyRequiredToFinish = lapsWithReserve * AverageVirtualEnergyPerLap;

        EstimatedFuelAtFinish = CurrentFuel - (EstimatedLapsRemaining * AverageFuelPerLap);
        EstimatedVirtualEnergyAtFinish = CurrentVirtualEnergy - (EstimatedLapsRemaining * AverageVirtualEnergyPerLap);

        FuelReserveRatio = CalculateReserveRatio(
            CurrentFuel,
            EstimatedFuelRequiredToFinish
        );

        VirtualEnergyReserveRatio = CalculateReserveRatio(
            CurrentVirtualEnergy,
            EstimatedVirtualEnergyRequiredToFinish
        );

        CombinedReserveRatio = Mathf.Min(
            FuelReserveRatio,
            VirtualEnergyReserveRatio
        );

        CanReachFinish =
            CurrentFuel >= EstimatedFuelRequiredToFinish &&
            CurrentVirtualEnergy >= EstimatedVirtualEnergyRequiredToFinish;

        ShouldSaveFuel = FuelReserveRatio < saveResourceRatioThreshold;
        ShouldSaveVirtualEnergy = VirtualEnergyReserveRatio < saveResourceRatioThreshold;

        if (FuelReserveRatio < VirtualEnergyReserveRatio)
        {
            LimitingResource = "Fuel";
        }
        else if (VirtualEnergyReserveRatio < FuelReserveRatio)
        {
            LimitingResource = "Virtual Energy";
        }
        else
        {
            LimitingResource = "Balanced";
        }
    }

    /// <summary>
    /// A requirement of about zero, for example 0 laps left with 0 reserve, returns 999 so the
    /// resource never counts as short.
    /// </summary>
    private float CalculateReserveRatio(float available, float required)
    {
        if (required <= 0.000001f)
        {
            return 999.0f;
        }

        return available / required;
    }

    /// <summary>
    /// A lap limit between 1 and 9999 wins: max laps minus completed laps, never below 0. Otherwise
    /// remaining session time is divided by the player's last lap time and rounded up. Example: 600
    /// s left at 95 s per lap gives ceil(6.32) = 7. Returns -1 when neither limit can be used.
    /// </summary>
    private int CalculateEstimatedLapsRemaining()
    {
        if (lmuDataReader == null || raceContextController == null)
        {
            return -1;
        }

        LMUDataReader.ScoringInfoPublic scoring = lmuDataReader.LatestScoring;
        int completedLaps = Mathf.Max(0, raceContextController.playerCompletedLaps);

        if (scoring.mMaxLaps > 0 && scoring.mMaxLaps < 10000)
        {
            int lapsRemaining = scoring.mMaxLaps - completedLaps;
            return Mathf.Max(0, lapsRemaining);
        }

        if (scoring.mEndET > 0.0 &&
            scoring.mCurrentET >= 0.0 &&
            scoring.mEndET > scoring.mCurrentET)
        {
            double timeRemainingSeconds = scoring.mEndET - scoring.mCurrentET;
            // Uses the player's single last lap time from scoring, not the rolling
            // AverageLapTimeSeconds.
            float estimatedLapTimeSeconds = GetEstimatedLapTime();

            if (estimatedLapTimeSeconds > 1.0f)
            {
                return Mathf.Max(
                    0,
                    Mathf.CeilToInt((float)timeRemainingSeconds / estimatedLapTimeSeconds)
                );
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the last lap time of the first vehicle marked as the player that lies strictly
    /// between 10 and 1000 seconds, or -1 if none qualifies.
    /// </summary>
    private float GetEstimatedLapTime()
    {
        if (lmuDataReader == null)
        {
            return -1.0f;
        }

        LMUDataReader.ScoringInfoPublic scoring = lmuDataReader.LatestScoring;

        if (scoring.mVehicles == null || scoring.mVehicles.Length == 0)
        {
            return -1.0f;
        }

        for (int i = 0; i < scoring.mVehicles.Length; i++)
        {
            LMUDataReader.VehicleVibeDataFlat vehicle = scoring.mVehicles[i];

            if (vehicle.mIsPlayer != 1)
            {
                continue;
            }

            double lastLapTime = vehicle.mLastLapTime;

            if (double.IsNaN(lastLapTime) ||
                double.IsInfinity(lastLapTime) ||
                lastLapTime <= 10.0 ||
                lastLapTime >= 1000.0)
            {
                continue;
            }

            return (float)lastLapTime;
        }

        return -1.0f;
    }

    /// <summary>
    /// Rejects NaN, infinity, negative readings and readings of 1000 or more.
    /// </summary>
    private bool IsValidFuelValue(float fuel)
    {
        return
            !float.IsNaN(fuel) &&
            !float.IsInfinity(fuel) &&
            fuel >= 0.0f &&
            fuel < 1000.0f;
    }

    /// <summary>
    /// Energy is a fraction; readings up to 1.05 are accepted, slightly above full.
    /// </summary>
    private bool IsValidVirtualEnergyValue(float virtualEnergy)
    {
        return
            !float.IsNaN(virtualEnergy) &&
            !float.IsInfinity(virtualEnergy) &&
            virtualEnergy >= 0.0f &&
            virtualEnergy <= 1.05f;
    }

    /// <summary>
    /// Unlike ResetFuelTracking, this keeps initialized true and rebases on the current reading, so
    /// the next single-lap increase can already produce a sample.
    /// </summary>
    private void ResetTrackingForNewSession(
        int completedLaps,
        float fuel,
        float virtualEnergy)
    {
        recentFuelUsage.Clear();
        recentVirtualEnergyUsage.Clear();
        recentLapTimes.Clear();

        ClearAllCalculatedValues();

        lastObservedCompletedLap = completedLaps;
        fuelAtLapStart = fuel;
        virtualEnergyAtLapStart = virtualEnergy;
        previousFuel = fuel;
        previousVirtualEnergy = virtualEnergy;
        initialized = true;
        currentLapHadResourceRefill = false;

        if (enableDebugLogs)
        {
            Debug.Log("[FuelStrategy] New session detected. Fuel/VE tracking reset.");
        }
    }

    /// <summary>
    /// Clears per-lap results and averages as well as every finish value; the sample lists are left
    /// untouched.
    /// </summary>
    private void ClearAllCalculatedValues()
    {
        LastLapFuelUsed = 0.0f;
        LastLapVirtualEnergyUsed = 0.0f;

        AverageFuelPerLap = 0.0f;
        AverageVirtualEnergyPerLap = 0.0f;
        FuelToVirtualEnergyRatio = 0.0f;
        AverageLapTimeSeconds = 0.0f;

        ClearFinishEstimate();
    }

    /// <summary>
    /// Clears the per-resource lap counts and LimitingResource, then the finish-only values.
    /// </summary>
    private void ClearFinishEstimate()
    {
        EstimatedFuelLapsRemaining = 0.0f;
        EstimatedVirtualEnergyLapsRemaining = 0.0f;
        EstimatedLapsRemaining = -1;
        LimitingResource = "Unavailable";

        ClearFinishOnlyEstimate();
    }

    /// <summary>
    /// Clears only the values that need a known finish lap count, which leaves CanReachFinish and
    /// both save flags false.
    /// </summary>
    private void ClearFinishOnlyEstimate()
    {
        EstimatedFuelRequiredToFinish = 0.0f;
        EstimatedVirtualEnergyRequiredToFinish = 0.0f;

        EstimatedFuelAtFinish = 0.0f;
        EstimatedVirtualEnergyAtFinish = 0.0f;

        FuelReserveRatio = 0.0f;
        VirtualEnergyReserveRatio = 0.0f;
        CombinedReserveRatio = 0.0f;

        CanReachFinish = false;
        ShouldSaveFuel = false;
        ShouldSaveVirtualEnergy = false;
    }

    public string GetFuelRatioText()
    {
        if (!HasReliableEstimate)
        {
            return "Unavailable";
        }

        // Three decimals, for example 0.600.
        return FuelToVirtualEnergyRatio.ToString("F3");
    }

    /// <summary>
    /// Checks in a fixed order: no data, unknown race length, reachable finish, both short, fuel
    /// short, energy short. Energy shortfall is converted to percent.
    /// </summary>
    public string GetFuelAndEnergyStatusText()
    {
        if (!HasReliableEstimate)
        {
            return "Waiting for valid fuel and Virtual Energy laps.";
        }

        if (EstimatedLapsRemaining < 0)
        {
            return
                $"Fuel {AverageFuelPerLap:F2} L/lap, " +
                $"energy {AverageVirtualEnergyPercentPerLap:F2}%/lap, " +
                $"fuel ratio {FuelToVirtualEnergyRatio:F2}.";
        }

        if (CanReachFinish)
        {
            return
                "Fuel and energy look good. " +
                $"{LimitingResource} is limiting. " +
                $"Fuel ratio {FuelToVirtualEnergyRatio:F2}.";
        }

        if (FuelReserveRatio < 1.0f &&
            VirtualEnergyReserveRatio < 1.0f)
        {
            return "Both fuel and Virtual Energy are short to the finish.";
        }

        if (FuelReserveRatio < 1.0f)
        {
            float fuelShortage = Mathf.Max(
                0.0f,
                EstimatedFuelRequiredToFinish - CurrentFuel
            );

            return $"Fuel is short by approximately {fuelShortage:F1} litres.";
        }

        if (VirtualEnergyReserveRatio < 1.0f)
        {
            float energyShortage = Mathf.Max(
                0.0f,
                (EstimatedVirtualEnergyRequiredToFinish - CurrentVirtualEnergy) * 100.0f
            );

            return $"Virtual Energy is short by approximately {energyShortage:F1} percent.";
        }

        return $"Fuel ratio {FuelToVirtualEnergyRatio:F2}.";
    }

    /// <summary>
    /// The target fraction is clamped to 0 to 1 and converted to percent. Example: 0.8 with ratio
    /// 0.6 gives 80 × 0.6 = 48. Returns 0 when there is no reliable estimate or the target is not
    /// positive.
    /// </summary>
    public float CalculateFuelForVirtualEnergy(float targetVirtualEnergyFraction)
    {
        if (!HasReliableEstimate || targetVirtualEnergyFraction <= 0.0f)
        {
            return 0.0f;
        }

        float energyPercent = Mathf.Clamp01(targetVirtualEnergyFraction) * 100.0f;
        return FuelToVirtualEnergyRatio * energyPercent;
    }

    /// <summary>
    /// Inverse of CalculateFuelForVirtualEnergy: 48 / 0.6 / 100 = 0.8. The result is clamped to a
    /// full tank (1.0).
    /// </summary>
    public float CalculateVirtualEnergyForFuel(float targetFuelLitres)
    {
        if (!HasReliableEstimate || FuelToVirtualEnergyRatio <= 0.0001f || targetFuelLitres <= 0.0f)
        {
            return 0.0f;
        }

        return Mathf.Clamp01(targetFuelLitres / FuelToVirtualEnergyRatio / 100.0f);
    }

    /// <summary>
    /// Needs a positive duration, a reliable estimate and at least one usable lap time in the
    /// window. Example: 60 min at 100 s per lap gives 36 laps; at 3 L/lap that is 108 L, or 36.5 ×
    /// 3 = 109.5 L with a 0.5-lap reserve.
    /// </summary>
    public RaceTargetEstimate CalculateRaceTarget(float durationMinutes)
    {
        RaceTargetEstimate estimate;
        estimate = default;
        estimate.durationMinutes = durationMinutes;
        estimate.reserveLaps = Mathf.Max(0.0f, safetyReserveLaps);

        if (durationMinutes <= 0.0f ||
            !HasReliableEstimate ||
            AverageLapTimeSeconds <= 10.0f)
        {
            estimate.valid = false;
            estimate.summary = "Not enough representative lap data.";
            return estimate;
        }

        float durationSeconds = durationMinutes * 60.0f;
        // Rounded up and never below one lap, so even a very short duration asks for at least one
        // lap of fuel.
        int estimatedRaceLaps = Mathf.Max(1, Mathf.CeilToInt(durationSeconds / AverageLapTimeSeconds));
        float fuelWithoutReserve = estimatedRaceLaps * AverageFuelPerLap;
        float energyWithoutReserve = estimatedRaceLaps * AverageVirtualEnergyPerLap;
        float lapsWithReserve = estimatedRaceLaps + estimate.reserveLaps;
        float fuelWithReserve = lapsWithReserve * AverageFuelPerLap;
        float energyWithReserve = lapsWithReserve * AverageVirtualEnergyPerLap;

        estimate.valid = true;
        estimate.averageLapTimeSeconds = AverageLapTimeSeconds;
        estimate.estimatedRaceLaps = estimatedRaceLaps;
        estimate.fuelPerLap = AverageFuelPerLap;
        estimate.virtualEnergyPercentPerLap = AverageVirtualEnergyPercentPerLap;
        estimate.recommendedFuelRatio = FuelToVirtualEnergyRatio;
        estimate.fuelRequiredWithoutReserve = fuelWithoutReserve;
        estimate.fuelRequiredWithReserve = fuelWithReserve;
        estimate.virtualEnergyRequiredWithoutReservePercent = energyWithoutReserve * 100.0f;
        estimate.virtualEnergyRequiredWithReservePercent = energyWithReserve * 100.0f;
        estimate.summary =
            $"For {durationMinutes:F0} minutes: " +
            $"{estimatedRaceLaps} estimated laps, " +
            $"{fuelWithReserve:F1} L fuel with reserve, " +
            $"Fuel Ratio {FuelToVirtualEnergyRatio:F2}.";

        return estimate;
    }

    /// <summary>
    /// Returns only the summary string; the invalid case repeats the same text that
    /// CalculateRaceTarget puts in summary.
    /// </summary>
    public string GetRaceTargetText(float durationMinutes)
    {
        RaceTargetEstimate estimate = CalculateRaceTarget(durationMinutes);

        if (!estimate.valid)
        {
            return "Not enough representative lap data.";
        }

        return estimate.summary;
    }

    /// <summary>
    /// Same lookup as GetEstimatedLapTime: the first player vehicle with a last lap time between 10
    /// and 1000 seconds, or -1.
    /// </summary>
    private float GetLatestPlayerLapTime()
    {
        if (lmuDataReader == null)
        {
            return -1.0f;
        }

        LMUDataReader.ScoringInfoPublic scoring = lmuDataReader.LatestScoring;

        if (scoring.mVehicles == null || scoring.mVehicles.Length == 0)
        {
            return -1.0f;
        }

        for (int i = 0; i < scoring.mVehicles.Length; i++)
        {
            LMUDataReader.VehicleVibeDataFlat vehicle = scoring.mVehicles[i];

            if (vehicle.mIsPlayer != 1)
            {
                continue;
            }

            double lastLapTime = vehicle.mLastLapTime;

            if (double.IsNaN(lastLapTime) ||
                double.IsInfinity(lastLapTime) ||
                lastLapTime <= 10.0 ||
                lastLapTime >= 1000.0)
            {
                continue;
            }

            return (float)lastLapTime;
        }

        return -1.0f;
    }

    /// <summary>
    /// Full manual reset, also reachable from the component's context menu. It leaves initialized
    /// false, so the next valid telemetry frame runs InitializeTracking again.
    /// </summary>
    [ContextMenu("Reset Fuel / VE Tracking")]
    public void ResetFuelTracking()
    {
        recentFuelUsage.Clear();
        recentVirtualEnergyUsage.Clear();
        recentLapTimes.Clear();

        initialized = false;
        lastObservedCompletedLap = -1;
        fuelAtLapStart = -1.0f;
        virtualEnergyAtLapStart = -1.0f;
        previousFuel = -1.0f;
        previousVirtualEnergy = -1.0f;
        currentLapHadResourceRefill = false;
        WasRefuelDetected = false;
        WasVirtualEnergyRefillDetected = false;

        CurrentFuel = 0.0f;
        FuelCapacity = 0.0f;
        CurrentVirtualEnergy = 0.0f;

        ClearAllCalculatedValues();

        if (enableDebugLogs)
        {
            Debug.Log("[FuelStrategy] Manual Fuel/VE reset.");
        }
    }
}
