/*
 * Polls the latest scoring and telemetry snapshots from LMUDataReader every frame and turns
 * changes in them into short race-engineer radio calls. Update drives CheckLMUTelemetryEvents,
 * which runs the race start, race finish, pit, multiclass traffic, incident recovery and sector
 * detectors in a fixed order and then drops stale traffic entries. Each detector keeps its own
 * edge flags and timers in fields, so a call goes out once per event and is re-armed only by that
 * detector's reset condition. The start/finish crossing found by the sector detector also feeds
 * the race-finish and fuel pit-window checks, and it publishes sector times for other components
 * to read. Calls leave through RequestDirectPriorityCall, RequestLocalEventCall or SendEvent,
 * which use RadioPriorityManager when it exists and fall back to HyperLapManager otherwise.
 */
using UnityEngine;
using System;
using System.Globalization;
using System.Collections.Generic;

public class RaceRadioEvents : MonoBehaviour
{
    /// <summary>
    /// Set in Awake to the first instance that wakes; any later copy destroys its own GameObject,
    /// so this keeps pointing at that first component.
    /// </summary>
    public static RaceRadioEvents Instance { get; private set; }

    [Header("Telemetry Status")]
    public bool isCurrentLapValid = true;

    [Header("Traffic Warning Settings")]
    [Tooltip("Afstand achter de speler waarop een prototype voor het eerst wordt gemeld.")]
    public float trafficWarningDistance = 55f;
    [Tooltip("Minimaal snelheidsverschil in m/s voordat een auto als naderend wordt gezien.")]
    public float minimumClosingSpeed = 2.0f;
    [Tooltip("Minimale tijd tussen algemene traffic radio calls.")]
    public float trafficGlobalCooldown = 2.5f;
    [Tooltip("Vanaf deze afstand achter de speler zien we de prototype als bezig met passeren.")]
    public float passingBehindDistance = 6f;
    [Tooltip("Tot deze afstand voor de speler blijft hij in de passing-zone.")]
    public float passingAheadDistance = 10f;
    [Tooltip("Auto moet minstens zoveel meter vóór ons liggen voordat hij als volledig voorbij geldt.")]
    public float clearAheadDistance = 18f;
    [Tooltip("Hoe ver achter ons we kijken voordat we 'Clear' mogen zeggen.")]
    public float clearLookBehindDistance = 100f;
    [Tooltip("Na hoeveel seconden een oude traffic entry wordt verwijderd.")]
    public float trafficForgetSeconds = 6f;
    [Tooltip("Hoe lang er echt geen snellere klasse meer in de buurt mag zijn voordat één complete passerende groep als CLEAR telt.")]
    public float trafficGroupClearGraceSeconds = 4f;
    [Tooltip("Afstand achter de speler waarop de passing side wordt vastgezet.")]
    public float passingSideLockDistance = 22f;
    [Tooltip("Minimaal lateraal verschil in meters voor betrouwbare PathLateral side-detectie.")]
    public float passingSideMinimumLateralDifference = 0.35f;
    [Tooltip("Als links/rechts omgekeerd blijkt, vink dit aan.")]
    public bool invertTrafficSides = false;

    /// <summary>
    /// Keyed by the other car's mID. TrackedTraffic is a class, so changes to the object returned
    /// by TryGetValue change the stored entry directly.
    /// </summary>
    private readonly Dictionary<int, TrackedTraffic> trackedTraffic = new Dictionary<int, TrackedTraffic>();

    /// <summary>
    /// Starting at -999 makes Time.time minus this exceed any realistic cooldown, so the first
    /// approach call is never held back.
    /// </summary>
    private float lastTrafficGlobalCallTime = -999f;
    /// <summary>
    /// True from the first passing-zone entry until the group Clear is sent.
    /// </summary>
    private bool waitingForTrafficClear = false;
    /// <summary>
    /// Time the current clear candidate began; -1 means no candidate running.
    /// </summary>
    private float trafficClearCandidateSince = -1f;
    /// <summary>
    /// Ensures only the first car of a passing group speaks; reset when Clear fires or traffic
    /// tracking is reset.
    /// </summary>
    private bool trafficGroupPassingCallSent = false;

    /// <summary>
    /// False until CheckPitRadioEvents has taken its first baseline of the player's pit state.
    /// </summary>
    private bool pitStateInitialized = false;
    /// <summary>
    /// Previous-frame copies used to detect edges in mPitState and mInPits.
    /// </summary>
    private byte lastPlayerPitState = 0;
    private bool lastPlayerInPits = false;
    /// <summary>
    /// Entry, exit and incoming-traffic flags each allow one call per pit visit; they are cleared
    /// together when exit monitoring ends.
    /// </summary>
    private bool pitEntryCallSent = false;
    private bool pitExitCallSent = false;
    private bool pitIncomingTrafficCallSent = false;
    /// <summary>
    /// True from the physical pit-lane exit until pitExitMonitorAfterMergeSeconds have passed;
    /// while true normal traffic calls are suppressed.
    /// </summary>
    private bool pitExitMonitoring = false;
    private float pitLaneExitTime = -999f;
    /// <summary>
    /// Count of accepted per-lap fuel samples since the last reset; firm fuel advice needs at least
    /// two.
    /// </summary>
    private int reliableFuelLaps = 0;

    [Header("Pit Radio Settings")]
    [Tooltip("Hoe ver achter de pit exit we op verkeer op de baan controleren.")]
    public float pitExitTrafficDistance = 200f;
    [Tooltip("Minimale snelheid in km/h voor een auto om als inkomend pit-exit verkeer te tellen.")]
    public float pitExitMinimumTrafficSpeedKmh = 30f;
    [Tooltip("Hoe lang na het verlaten van de pitlane de exit traffic-check actief blijft.")]
    public float pitExitMonitorAfterMergeSeconds = 3.0f;

    [Header("Fuel Pit Window Settings")]
    [Tooltip("Geeft brandstofgestuurde pit-windowcalls in Race nadat minstens twee betrouwbare volledige ronden zijn gemeten.")]
    public bool enableFuelPitWindowCalls = true;
    [Tooltip("Meld 'Pit window is open' bij maximaal zoveel ronden brandstof.")]
    public float pitWindowOpenFuelLaps = 3.2f;
    [Tooltip("Meld 'One more lap, then box' bij maximaal zoveel ronden brandstof.")]
    public float oneMoreLapFuelLaps = 2.0f;
    [Tooltip("Meld 'Box this lap' bij maximaal zoveel ronden brandstof.")]
    public float boxThisLapFuelLaps = 1.15f;
    [Tooltip("Extra brandstofmarge in ronden bij de vergelijking met de resterende raceafstand.")]
    public float fuelReserveLaps = 0.25f;

    /// <summary>
    /// Each sent flag blocks its own call and every milder call; a stronger call sets all flags
    /// below it.
    /// </summary>
    private bool pitWindowOpenCallSent = false;
    private bool oneMoreLapCallSent = false;
    private bool boxThisLapCallSent = false;
    private bool fuelShortfallCallSent = false;
    /// <summary>
    /// Fuel at the last counted finish-line crossing; -1 means no sample yet.
    /// </summary>
    private float fuelAtPreviousFinishLine = -1f;
    /// <summary>
    /// Smoothed litres-or-units per lap; -1 means nothing measured yet.
    /// </summary>
    private float averageFuelPerLap = -1f;
    /// <summary>
    /// Lap number of the last fuel call, so at most one fuel call is made per lap even when both
    /// estimate sources run.
    /// </summary>
    private int lastFuelStrategyLap = -1;
    /// <summary>
    /// An incident waits here until the car has been stable long enough, then exactly one recovery
    /// call is built from the pending flags.
    /// </summary>
    private bool incidentPending = false;
    private bool pendingIncidentWasSpin = false;
    private bool pendingIncidentHasDamage = false;
    private bool pendingIncidentHasCriticalDamage = false;
    /// <summary>
    /// Time the raw spin condition started holding without a break; -1 when it is not holding.
    /// </summary>
    private float spinCandidateSince = -1f;
    /// <summary>
    /// Time the car first looked recovered after an armed incident; -1 while it is not.
    /// </summary>
    private float incidentStableSince = -1f;
    private float lastIncidentCallTime = -999f;
    /// <summary>
    /// Per-zone dent values from the previous check; only the first min(8, array length) zones are
    /// compared.
    /// </summary>
    private readonly byte[] previousDentSeverityByZone = new byte[8];
    private bool dentSeverityInitialized = false;
    /// <summary>
    /// Bit mask from GetCriticalDamageMask as seen on the previous frame.
    /// </summary>
    private int previousCriticalDamageMask = 0;
    private bool criticalDamageInitialized = false;
    /// <summary>
    /// Previous impact magnitude, so a value that stays unchanged is not counted as a new hit.
    /// </summary>
    private float previousImpactMagnitude = 0f;
    private float lastHeavyImpactTime = -999f;

    [Header("Incident Recovery Settings")]
    public bool enableIncidentRecoveryCalls = true;
    [Tooltip("Minimale snelheid waarbij zijwaartse beweging als mogelijke spin telt.")]
    public float spinDetectionMinimumSpeedKmh = 40f;
    [Tooltip("De laterale snelheid moet minstens deze fractie van de longitudinale snelheid zijn voordat een spin-kandidaat begint.")]
    public float spinDetectionLateralRatio = 0.75f;
    [Tooltip("Hoe lang de spin-conditie onafgebroken aanwezig moet zijn.")]
    public float spinDetectionConfirmationSeconds = 0.45f;
    [Tooltip("Minimale LMU-impactwaarde voor incidentherstel na contact.")]
    public float heavyImpactThreshold = 12f;
    [Tooltip("Wachttijd nadat de auto weer onder controle is voordat de engineer spreekt.")]
    public float incidentRecoveryDelaySeconds = 1.8f;
    [Tooltip("Minimale tijd tussen twee incidentherstelcalls.")]
    public float incidentRecoveryCooldownSeconds = 75f;

    [Header("Sector Detection Settings")]
    [Tooltip("Hoe lang een nieuwe sector stabiel moet zijn voor bevestiging.")]
    public float sectorConfirmSeconds = 0.35f;
    
    /// <summary>
    /// Sector tracking state; lastPlayerSector holds the last confirmed sector and pendingSector
    /// the candidate still being confirmed.
    /// </summary>
    private bool hasInitializedSector = false;
    private int lastPlayerSector = -1;
    private int pendingSector = -1;
    private float pendingSectorSince = -1f;
    private float lastSectorCallTime = -999f;

    /// <summary>
    /// Used only to log the player's class when it changes.
    /// </summary>
    private string lastDetectedPlayerClass = "";

    /// <summary>
    /// Live times for the lap in progress; -1 means not yet known. Both are cleared at each
    /// start/finish crossing and on a confirmed sector jump.
    /// </summary>
    public double CurrentLapSector1 { get; private set; } = -1.0;
    public double CurrentLapSector2 { get; private set; } = -1.0;

    /// <summary>
    /// Set only when a crossing has all three sector times; otherwise the previous lap's values
    /// stay.
    /// </summary>
    public double LastCompletedLapSector1 { get; private set; } = -1.0;
    public double LastCompletedLapSector2 { get; private set; } = -1.0;
    public double LastCompletedLapSector3 { get; private set; } = -1.0;
    public int LastCompletedLapNumber { get; private set; } = -1;

    /// <summary>
    /// Starts at 255 so the first race-session frame logs a phase change.
    /// </summary>
    private byte lastObservedGamePhase = 255;

    [Header("Race Start Radio Settings")]
    [Tooltip("Geeft één vaste start-call wanneer LMU de echte starting-lights fase activeert.")]
    public bool enableRaceStartCall = true;
    [Tooltip("Hoeveel meter voor start/finish de Good Luck call tijdens de formation mag komen.")]
    public float raceStartCallDistance = 350f;
    /// <summary>
    /// Sent and armed flags are cleared outside race sessions and in the phases before formation,
    /// so each race start gets one call.
    /// </summary>
    private bool raceStartCallSent = false;
    private bool raceStartArmed = false;

    [Header("Race Finish Radio Settings")]
    [Tooltip("Geeft één finish-call wanneer de speler aan het einde van een Race zelf start/finish heeft gepasseerd en LMU de sessie beëindigt.")]
    public bool enableRaceFinishCall = true;
    [Tooltip("Hoeveel seconden na de fysieke start/finish passage LMU nog naar Session Over mag gaan om die passage als de echte racefinish te tellen.")]
    public float raceFinishConfirmationWindowSeconds = 20f;

    private bool raceFinishCallSent = false;
    /// <summary>
    /// Set when Session Over is seen without a finish status; the next player start/finish crossing
    /// then sends the call.
    /// </summary>
    private bool raceFinishAwaitingPlayerCrossing = false;
    private float lastRaceFinishLineCrossingTime = -999f;
    /// <summary>
    /// Session number the finish flags belong to; a different race session number clears them.
    /// </summary>
    private int lastRaceFinishSession = -1;

    /// <summary>
    /// Found once in Start; only lmuDataReader is searched again later, in Update, and
    /// fuelStrategyTracker in the fuel check.
    /// </summary>
    private HyperLapManager hyperLapManager;
    private LMUDataReader lmuDataReader;
    private FuelStrategyTracker fuelStrategyTracker;

    /// <summary>
    /// Test hook bound to the T key. With defaults GetFriendlyClassName returns "Hypercar" and the
    /// text becomes "Hypercar, 0.5 back."; it goes through the local event path, so the Traffic
    /// toggle and talkativeness setting apply and the TRAFFIC_TEST id gives High priority.
    /// </summary>
    public void TriggerTrafficCritical(string carClass = "Hypercar", float gap = 0.5f)
    {
        RequestLocalEventCall(GetFriendlyClassName(carClass) + ", " + gap.ToString("F1") + " back.", new RadioEvent("TRAFFIC_TEST", RadioCategory.Traffic, RadioUrgency.Critical, ""));
    }

    void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Looks up all three helpers once. A missing LMUDataReader is logged here, and Update keeps
    /// searching for it each frame.
    /// </summary>
    void Start()
    {
        hyperLapManager = FindFirstObjectByType<HyperLapManager>();
        lmuDataReader = FindFirstObjectByType<LMUDataReader>();
        fuelStrategyTracker = FindFirstObjectByType<FuelStrategyTracker>();

        if (lmuDataReader == null)
        {
            Debug.LogError("[RaceRadioEvents] Kan LMUDataReader niet vinden!");
            return;
        }

        Debug.Log("[RaceRadioEvents] Succesvol gekoppeld aan LMUDataReader.");
    }

    void Update()
    {
        // Without the reader no detector can run; the frame that finds it still returns and checks
        // start on the next frame.
        if (lmuDataReader == null)
        {
            lmuDataReader = FindFirstObjectByType<LMUDataReader>();
            return;
        }

        CheckLMUTelemetryEvents();

        // Fallback key bindings for testing radio callouts manually
        if (Input.GetKeyDown(KeyCode.T))
        {
            TriggerTrafficCritical("Hypercar", 0.8f);
        }

        if (Input.GetKeyDown(KeyCode.Y))
        {
            TriggerTireWarning();
        }

        if (Input.GetKeyDown(KeyCode.U))
        {
            TriggerSectorTimeUpdate(1, 30.123);
        }

        if (Input.GetKeyDown(KeyCode.I))
        {
            TriggerFuelStrategy();
        }

        if (Input.GetKeyDown(KeyCode.O))
        {
            // Manual override for testing; while false TriggerSectorTimeUpdate sends no sector
            // calls, including the U test key.
            isCurrentLapValid = !isCurrentLapValid;
            Debug.Log($"[Lap State Changed] Lap valid: {isCurrentLapValid}");
        }
    }

    /// <summary>
    /// Order matters: the finish check runs before the pit check so that a finished race makes
    /// CheckPitRadioEvents suppress traffic, and the sector check runs late because its
    /// start/finish crossing sends the pending finish call and the fuel check. Cleanup runs last so
    /// entries refreshed this frame are kept.
    /// </summary>
    private void CheckLMUTelemetryEvents()
    {
        if (hyperLapManager != null)
        {
            hyperLapManager.NotifyTelemetryReceived();
        }
        CheckRaceStartCall();
        CheckRaceFinishCall();

        // Pit takes priority over normal multiclass traffic calls.
        // During pit request/entry/exit/merge, false side calls and useless "Clear" calls are suppressed.
        if (!CheckPitRadioEvents())
        {
            CheckTraffic();
        }

        CheckIncidentRecovery();
        CheckSectorChanges();
        CleanupOldTraffic();
    }

    /// <summary>
    /// Clears the exit-side flags and all traffic tracking, so a passing group or pending Clear
    /// from before the stop cannot produce calls after it.
    /// </summary>
    private void PrepareForPitEntryCall()
    {
        pitEntryCallSent = true;
        pitExitCallSent = false;
        pitIncomingTrafficCallSent = false;
        pitExitMonitoring = false;

        ResetNormalTrafficTracking();
    }

    /// <summary>
    /// Forgets all tracked cars and the group Clear state. Called on pit entry, on actual pit-lane
    /// entry and exit, and when exit monitoring ends.
    /// </summary>
    private void ResetNormalTrafficTracking()
    {
        trackedTraffic.Clear();
        waitingForTrafficClear = false;
        trafficGroupPassingCallSent = false;
        trafficClearCandidateSince = -1f;
    }

    /// <summary>
    /// Used by the three normal traffic call methods as a last check before speaking; it does not
    /// treat PitState 4 as in the pit, unlike IsVehicleInPitLane.
    /// </summary>
    private bool ShouldSuppressNormalTrafficRadio()
    {
        if (pitExitMonitoring)
            return true;

        if (!TryGetPlayer(out LMUDataReader.VehicleVibeDataFlat player))
            return false;

        return player.mInPits != 0 || player.mPitState == 2 || player.mPitState == 3;
    }


    private void CheckRaceStartCall()
    {
        // Session numbers 10 to 13 are treated as race sessions here and in every other race check
        // in this class.
        LMUDataReader.ScoringInfoPublic scoring = lmuDataReader.LatestScoring;
        int session = scoring.mSession;
        byte gamePhase = scoring.mGamePhase;

        bool raceSession = session >= 10 && session <= 13;
        // Outside a race nothing may stay armed, so returning to a race starts cleanly.
        if (!raceSession)
        {
            raceStartCallSent = false;
            raceStartArmed = false;
            lastObservedGamePhase = gamePhase;
            return;
        }

        if (gamePhase != lastObservedGamePhase)
        {
            Debug.Log("[Race Start DEBUG] " +
                      $"GamePhase {lastObservedGamePhase} -> {gamePhase} | " +
                      $"Armed={raceStartArmed} | " +
                      $"CallSent={raceStartCallSent}");
        }

        // Reset only outside the pre-green GamePhases.
        // Phase 3 = LMU starting-lights/formation/countdown.
        // Do NOT reset while 3; otherwise the position trigger never survives to Phase 5.
        if (gamePhase == (byte)LMUDataReader.GamePhase.BeforeSession ||
            gamePhase == (byte)LMUDataReader.GamePhase.Reconnaissance ||
            gamePhase == (byte)LMUDataReader.GamePhase.GridWalk)
        {
            raceStartCallSent = false;
            raceStartArmed = false;
        }

        // Arm once during the real LMU starting-lights phase.
        // This is the first confirmed good pre-green window: GamePhase 3.
        if (gamePhase == (byte)LMUDataReader.GamePhase.FormationLap && !raceStartCallSent && !raceStartArmed)
        {
            raceStartArmed = true;
            Debug.Log("[Race Start] Formation detected - start call ARMED.");
        }

        // Without a player row the phase is still recorded so the next frame compares against the
        // right value.
        if (!TryGetPlayer(out LMUDataReader.VehicleVibeDataFlat player))
        {
            lastObservedGamePhase = gamePhase;
            return;
        }

        float lapDist = (float)player.mLapDist;
        float trackLength = scoring.mTrackLength;

        // Start/finish marker approach.
        // LMU can report a small negative LapDist just before the line,
        // for example -15 m, -8 m, -3 m, and then LapDist starts increasing.
        bool justBeforeStartFinish = lapDist < 0f && lapDist >= -raceStartCallDistance;

        // Distance still to run to the line when LapDist counts up towards the track length.
        // Example: track 5000 m and LapDist 4700 m give 300 m, inside the 350 m default.
        float metersFromStartFinishLine = trackLength - lapDist;

        // Remaining metres to start/finish, checked on every scoring update.
        bool isWithinRaceStartCallDistance = lapDist >= 0f &&
                                             trackLength > 500f &&
                                             metersFromStartFinishLine >= 0f &&
                                             metersFromStartFinishLine <= raceStartCallDistance;

        bool nearStartFinishTrigger = justBeforeStartFinish || isWithinRaceStartCallDistance;

        // Send pre-green call at normal 350m trigger, before GamePhase 5.
        if (enableRaceStartCall && raceStartArmed && !raceStartCallSent && gamePhase == (byte)LMUDataReader.GamePhase.FormationLap && nearStartFinishTrigger)
        {
            raceStartCallSent = true;
            raceStartArmed = false;

            Debug.Log("[Race Start] PRE-GREEN CALL | " +
                      $"LapDist={lapDist:F1}m | " +
                      $"TrackLength={trackLength:F1}m | " +
                      $"TriggerDistance={raceStartCallDistance:F0}m");

            TriggerRaceStartCall();
        }

        // Fallback only if we missed the normal 350m trigger.
        if (enableRaceStartCall && !raceStartCallSent && raceStartArmed && gamePhase == (byte)LMUDataReader.GamePhase.GreenFlag)
        {
            raceStartCallSent = true;
            raceStartArmed = false;

            Debug.LogWarning("[Race Start] Position trigger missed - using GREEN fallback.");
            TriggerRaceStartCall();
        }

        lastObservedGamePhase = gamePhase;
    }

    /// <summary>
    /// Requires HyperLapManager even though RequestDirectPriorityCall would prefer
    /// RadioPriorityManager.
    /// </summary>
    private void TriggerRaceStartCall()
    {
        if (hyperLapManager == null)
            return;

        Debug.Log("[RadioEvent Triggered] RACE_START_GOOD_LUCK (Direct)");
        RequestDirectPriorityCall("Watch the lights. Good luck.", RadioPriority.High, "RACE_START_GOOD_LUCK");
    }

    private void CheckRaceFinishCall()
    {
        // Needs HyperLapManager as well; without it nothing in the finish path runs.
        if (!enableRaceFinishCall || lmuDataReader == null || hyperLapManager == null)
            return;

        LMUDataReader.ScoringInfoPublic scoring = lmuDataReader.LatestScoring;
        int session = scoring.mSession;

        bool raceSession = session >= 10 && session <= 13;
        if (!raceSession)
        {
            raceFinishCallSent = false;
            raceFinishAwaitingPlayerCrossing = false;
            lastRaceFinishLineCrossingTime = -999f;
            lastRaceFinishSession = -1;
            return;
        }

        // A change to another race session number clears the flags so each race gets its own
        // finish call.
        if (lastRaceFinishSession != session)
        {
            lastRaceFinishSession = session;
            raceFinishCallSent = false;
            raceFinishAwaitingPlayerCrossing = false;
            lastRaceFinishLineCrossingTime = -999f;
        }

        // After one finish call nothing more happens until the session changes.
        if (raceFinishCallSent)
            return;

        // 1. Primary detection: LMU marks the player's own scoring row as finished.
        int playerIdx = FindPlayerIndex(scoring);
        // The index is checked against the array because FindPlayerIndex returns -1 when no player
        // row exists.
        if (playerIdx >= 0 && scoring.mVehicles != null && playerIdx < scoring.mVehicles.Length)
        {
            LMUDataReader.VehicleVibeDataFlat player = scoring.mVehicles[playerIdx];
            // A finish status of 1 sends the call at once, without waiting for a line crossing.
            if (player.mFinishStatus == 1)
            {
                SendRaceFinishCall(scoring, player);
                return;
            }
        }

        // 2. Known LMU Session Over value. Only trust this after the player's actual
        // start/finish line crossing.
        if (scoring.mGamePhase == (byte)LMUDataReader.GamePhase.SessionOver && !raceFinishAwaitingPlayerCrossing)
        {
            raceFinishAwaitingPlayerCrossing = true;
            Debug.Log("[Race Finish] Session Over detected - waiting for PLAYER finish-line crossing.");
        }
    }

    /// <summary>
    /// Called from CheckSectorChanges on the player's own sector 3 to sector 1 crossing; it sends
    /// only when Session Over was seen earlier and is still the current phase.
    /// </summary>
    private void TrySendRaceFinishCallAfterPlayerCrossing()
    {
        if (raceFinishCallSent || !raceFinishAwaitingPlayerCrossing || !enableRaceFinishCall)
            return;

        if (lmuDataReader == null || hyperLapManager == null)
            return;

        LMUDataReader.ScoringInfoPublic scoring = lmuDataReader.LatestScoring;
        if (scoring.mSession < 10 || scoring.mSession > 13)
            return;

        if (scoring.mGamePhase != (byte)LMUDataReader.GamePhase.SessionOver)
            return;

        int playerIdx = FindPlayerIndex(scoring);
        if (playerIdx < 0 || scoring.mVehicles == null || playerIdx >= scoring.mVehicles.Length)
            return;

        LMUDataReader.VehicleVibeDataFlat player = scoring.mVehicles[playerIdx];

        SendRaceFinishCall(scoring, player);
    }

    /// <summary>
    /// Sets raceFinishCallSent before speaking, which also makes CheckPitRadioEvents suppress
    /// traffic from then on.
    /// </summary>
    private void SendRaceFinishCall(LMUDataReader.ScoringInfoPublic scoring, LMUDataReader.VehicleVibeDataFlat player)
    {
        if (raceFinishCallSent)
            return;

        int classPosition = GetPlayerClassFinishPosition(scoring, player);
        int overallPosition = player.mPlace;
        string message = BuildRaceFinishMessage(classPosition, overallPosition);

        raceFinishCallSent = true;
        raceFinishAwaitingPlayerCrossing = false;

        Debug.Log("[Race Finish] PLAYER FINISHED | " +
                  $"ClassP={classPosition} | " +
                  $"OverallP={overallPosition} | " +
                  "Message=\"" + message + "\"");

        RequestDirectPriorityCall(message, RadioPriority.Critical, "RACE_FINISH");
    }

    /// <summary>
    /// Counts cars of the player's class that are placed ahead overall. Example: player P7 with
    /// same-class cars at P2 and P5 gives class position 3. Without vehicle data the overall place
    /// is returned, never below 1.
    /// </summary>
    private int GetPlayerClassFinishPosition(LMUDataReader.ScoringInfoPublic scoring, LMUDataReader.VehicleVibeDataFlat player)
    {
        if (scoring.mVehicles == null || scoring.mVehicles.Length == 0)
            return Mathf.Max(1, (int)player.mPlace);

        string playerClass = GetVehicleClass(player.mVehicleClass);
        int playerClassTier = GetRaceClassTier(playerClass);
        int classPosition = 1;

        for (int i = 0; i < scoring.mVehicles.Length; i++)
        {
            LMUDataReader.VehicleVibeDataFlat other = scoring.mVehicles[i];
            if (other.mID == player.mID)
                continue;

            // Rows with no valid place, and cars at or behind the player, do not raise the count.
            if (player.mPlace <= 0 || other.mPlace <= 0 || other.mPlace >= player.mPlace)
                continue;

            string otherClass = GetVehicleClass(other.mVehicleClass);
            int otherTier = GetRaceClassTier(otherClass);
            // When both tiers are known, tier decides, so any two classes mapped to the same tier
            // count as one class; otherwise the decoded class names are compared ignoring case.
            bool sameClass = (playerClassTier > 0 && otherTier > 0)
                ? playerClassTier == otherTier
                : string.Equals(playerClass, otherClass, StringComparison.OrdinalIgnoreCase);

            if (sameClass)
                classPosition++;
        }

        return Mathf.Max(1, classPosition);
    }

    /// <summary>
    /// The class position from GetPlayerClassFinishPosition is at least 1; the overall position is
    /// only used when a non-positive class position is passed.
    /// </summary>
    private string BuildRaceFinishMessage(int classPosition, int overallPosition)
    {
        int displayedPosition = classPosition > 0 ? classPosition : Mathf.Max(1, overallPosition);

        if (displayedPosition == 1)
            return "P1. That's the win. Brilliant drive.";
        if (displayedPosition == 2)
            return "P2. Great result. Excellent drive.";
        if (displayedPosition == 3)
            return "P3. Podium finish. Great job.";
        if (displayedPosition <= 5)
            return $"P{displayedPosition}. Strong result. Well done.";
        if (displayedPosition <= 10)
            return $"P{displayedPosition}. Solid result. Good job.";

        return $"P{displayedPosition}. Race complete. We'll review it.";
    }
    /// <summary>
    /// Returns true while normal multiclass traffic calls must be suppressed.
    /// This covers active pitting and exit/merge monitoring.
    /// </summary>
    private bool CheckPitRadioEvents()
    {
        // Returning true makes CheckLMUTelemetryEvents skip CheckTraffic for this frame.
        LMUDataReader.ScoringInfoPublic scoring = lmuDataReader.LatestScoring;
        if (scoring.mVehicles == null || scoring.mVehicles.Length == 0)
            return false;

        int playerIdx = FindPlayerIndex(scoring);
        if (playerIdx < 0)
            return false;

        LMUDataReader.VehicleVibeDataFlat player = scoring.mVehicles[playerIdx];

        // Do not let a pit/scoring transition create "Incoming Car" after the player finished
        // or after the race phase has become Session Over. Only track the pit state then.
        if (raceFinishCallSent || player.mFinishStatus == 1 || scoring.mGamePhase == (byte)LMUDataReader.GamePhase.SessionOver)
        {
            // Still keeps the last-state fields current, so no pit edge fires later from stale
            // values once the race is over.
            lastPlayerPitState = player.mPitState;
            lastPlayerInPits = player.mInPits != 0;
            return true;
        }

        byte currentPitState = player.mPitState;
        bool currentInPits = player.mInPits != 0;

        if (!pitStateInitialized)
        {
            // The first frame only takes a baseline; no edge can be detected without a previous
            // value.
            pitStateInitialized = true;
            lastPlayerPitState = currentPitState;
            lastPlayerInPits = currentInPits;

            // If the app starts while already inside the pit, do not spam entry calls later.
            if (currentInPits)
                pitEntryCallSent = true;

            Debug.Log("[Pit State] Initialized | " +
                      $"InPits={currentInPits} | " +
                      $"PitState={currentPitState}");

            // Keep traffic off until the first non-pit frame initialises cleanly.
            return currentInPits;
        }

        // ------------------------------------------------------------
        // 1. Pit request / entry prepare
        // LMU: PitState 1 = Request.
        // ------------------------------------------------------------
        if (currentPitState == 1 &&
            lastPlayerPitState != 1 &&
            !currentInPits &&
            !pitEntryCallSent)
        {
            PrepareForPitEntryCall();

            Debug.Log("[Pit] PIT REQUEST detected - entry warning sent.");
            TriggerPitEntry();
        }

        // ------------------------------------------------------------
        // 2. Pit request cancelled / reset
        // ------------------------------------------------------------
        if (lastPlayerPitState == 1 &&
            currentPitState == 0 &&
            !currentInPits &&
            !lastPlayerInPits)
        {
            pitEntryCallSent = false;
            Debug.Log("[Pit] Pit request cancelled/reset - ready for next request.");
        }

        // ------------------------------------------------------------
        // 3. Entering pitlane
        // LMU: PitState 2 = Entering.
        // ------------------------------------------------------------
        bool pitStateEntered = currentPitState == 2;
        // The physical mInPits edge, detected separately from the PitState value.
        bool actualInPitsEntered = !lastPlayerInPits && currentInPits;

        // On actual pit-lane entry the fuel history is cleared too, since refuelling would spoil
        // the next consumption sample.
        if (actualInPitsEntered)
        {
            // The physical pitlane transition proves normal track-traffic context is gone.
            // Clear old state even if the actual mInPits edge arrived without the PitState=2 frame.
            ResetFuelPitWindowState();
            ResetNormalTrafficTracking();

            Debug.Log("[Pit] Actual pitlane entry - normal multiclass traffic state cleared.");
        }

        // Fallback when the request frame was missed: entering state or the physical edge still
        // gives one entry call.
        if ((pitStateEntered || actualInPitsEntered) && !pitEntryCallSent)
        {
            PrepareForPitEntryCall();

            Debug.Log("[Pit] ENTRY fallback detected | " +
                      $"InPits={currentInPits} | " +
                      $"PitState={currentPitState}");

            TriggerPitEntry();
        }

        // ------------------------------------------------------------
        // 4. Exit prepare
        // LMU: PitState 4 = Exiting.
        // ------------------------------------------------------------
        if (currentPitState == 4 && !pitExitCallSent)
        {
            pitExitCallSent = true;
            pitExitMonitoring = false;
            pitIncomingTrafficCallSent = false;

            Debug.Log("[Pit] EXIT phase detected - exit speed call only. Incoming traffic check waits for actual pitlane exit.");
            TriggerPitExit();
        }

        // Runs each frame during monitoring until one incoming call has been made.
        if (pitExitMonitoring && !pitIncomingTrafficCallSent)
        {
            CheckPitExitTraffic(scoring, playerIdx, player);
        }

        // ------------------------------------------------------------
        // 5. Actual pitlane exit onto racing surface
        // ------------------------------------------------------------
        if (lastPlayerInPits && !currentInPits)
        {
            ResetNormalTrafficTracking();

            // Safety fallback: if exit phase was missed, still give the PIT_EXIT call.
            if (!pitExitCallSent)
            {
                pitExitCallSent = true;

                Debug.Log("[Pit] ACTUAL PITLANE EXIT fallback - pit exit call sent.");
                TriggerPitExit();
            }

            // Start time for the monitoring window checked in step 6.
            pitLaneExitTime = Time.time;
            pitExitMonitoring = true;
            pitIncomingTrafficCallSent = false;

            Debug.Log("[Pit] ACTUAL PITLANE EXIT detected - incoming track traffic monitoring started.");

            CheckPitExitTraffic(scoring, playerIdx, player);
        }

        // ------------------------------------------------------------
        // 6. End exit monitoring
        // ------------------------------------------------------------
        if (pitExitMonitoring &&
            !currentInPits &&
            Time.time - pitLaneExitTime >= pitExitMonitorAfterMergeSeconds)
        {
            pitExitMonitoring = false;
            ResetNormalTrafficTracking();

            Debug.Log("[Pit] Pit exit monitoring complete - normal multiclass traffic monitoring resumed.");

            pitEntryCallSent = false;
            pitExitCallSent = false;
            pitIncomingTrafficCallSent = false;
        }

        // Stored last so every check above compared against the previous frame's values.
        lastPlayerPitState = currentPitState;
        lastPlayerInPits = currentInPits;

        // Traffic stays suppressed while in the pit lane and for the whole monitoring window.
        return currentInPits || pitExitMonitoring;
    }

    /// <summary>
    /// Counts cars on the racing surface moving at least pitExitMinimumTrafficSpeedKmh and no more
    /// than pitExitTrafficDistance behind the player. Example: gaps of -40 m, -150 m and -260 m
    /// give two cars within 200 m, so the incoming traffic call is made. Only one incoming call is
    /// made per pit exit.
    /// </summary>
    private void CheckPitExitTraffic(
        LMUDataReader.ScoringInfoPublic scoring,
        int playerIdx,
        LMUDataReader.VehicleVibeDataFlat player)
    {
        if (pitIncomingTrafficCallSent)
            return;

        float trackLength = scoring.mTrackLength;
        // Invalid or very short track lengths would make the wrapped gap meaningless, so no scan
        // is made.
        if (float.IsNaN(trackLength) || float.IsInfinity(trackLength) || trackLength < 500f)
            return;

        int incomingOnTrackCars = 0;
        float closestDistanceBehind = float.MaxValue;

        for (int i = 0; i < scoring.mVehicles.Length; i++)
        {
            if (i == playerIdx)
                continue;

            LMUDataReader.VehicleVibeDataFlat other = scoring.mVehicles[i];

            if (IsVehicleInPitLane(other))
                continue;

            double otherSpeedMS = GetVehicleSpeedMS(other);
            // Converts metres per second to km/h for the threshold comparison.
            double otherSpeedKmh = otherSpeedMS * 3.6;

            if (otherSpeedKmh < pitExitMinimumTrafficSpeedKmh)
                continue;

            float signedTrackGap =
                GetSignedTrackGap((float)player.mLapDist, (float)other.mLapDist, trackLength);

            // A negative wrapped gap means the car is behind the player on track.
            bool behindPitExitOnRacingSurface =
                signedTrackGap < 0f && -signedTrackGap <= pitExitTrafficDistance;

            if (!behindPitExitOnRacingSurface)
                continue;

            float distanceBehind = -signedTrackGap;

            incomingOnTrackCars++;

            if (distanceBehind < closestDistanceBehind)
                closestDistanceBehind = distanceBehind;
        }

        if (incomingOnTrackCars <= 0)
            return;

        pitIncomingTrafficCallSent = true;

        Debug.Log("[Pit Exit Traffic] Incoming cars: " + incomingOnTrackCars + " | " +
                  $"Closest: {closestDistanceBehind:F1}m");

        // One car gives the single-car call; two or more give the traffic call.
        if (incomingOnTrackCars == 1)
        {
            TriggerPitIncomingCar();
            return;
        }

        TriggerPitIncomingTraffic();
    }

    /// <summary>
    /// Runs only when pit logic does not suppress traffic. For each faster-class car it tracks
    /// approach, side lock, passing and passed states, then handles the group Clear.
    /// </summary>
    private void CheckTraffic()
    {
        LMUDataReader.ScoringInfoPublic scoring = lmuDataReader.LatestScoring;

        // A single car means there is nobody else to warn about.
        if (scoring.mVehicles == null || scoring.mVehicles.Length <= 1)
            return;

        int playerIdx = FindPlayerIndex(scoring);
        if (playerIdx < 0)
            return;

        LMUDataReader.VehicleVibeDataFlat player = scoring.mVehicles[playerIdx];

        // The player's own pit-lane state also stops traffic processing, as a second guard beside
        // the pit pipeline.
        if (IsVehicleInPitLane(player))
            return;

        string playerClass = GetVehicleClass(player.mVehicleClass);

        // Print each newly detected player class once.
        if (playerClass != lastDetectedPlayerClass)
        {
            lastDetectedPlayerClass = playerClass;
            Debug.Log("[Traffic] Player class detected: \"" + playerClass + "\"");
        }

        float trackLength = scoring.mTrackLength;

        // Same 500 m sanity floor as the pit exit scan, since the gap wrap depends on track
        // length.
        if (float.IsNaN(trackLength) || float.IsInfinity(trackLength) || trackLength < 500f)
            return;

        double playerSpeedMS = GetVehicleSpeedMS(player);

        for (int i = 0; i < scoring.mVehicles.Length; i++)
        {
            if (i == playerIdx)
                continue;

            LMUDataReader.VehicleVibeDataFlat other = scoring.mVehicles[i];

            if (IsVehicleInPitLane(other))
                continue;

            string otherClass = GetVehicleClass(other.mVehicleClass);

            // Only cars in a higher class tier than the player are tracked; equal, lower or
            // unknown tiers are skipped.
            if (!IsFasterClassThanPlayer(playerClass, otherClass))
                continue;

            string fasterClass = GetFriendlyClassName(otherClass);

            // Positive means the other car is ahead of the player along the lap, negative means
            // behind, wrapped across the start/finish line.
            float signedTrackGap =
                GetSignedTrackGap((float)player.mLapDist, (float)other.mLapDist, trackLength);

            double otherSpeedMS = GetVehicleSpeedMS(other);

            float speedDifferenceMS = (float)(otherSpeedMS - playerSpeedMS);

            int vehicleId = other.mID;

            // A car is tracked once it is within the warning range behind or inside the passing
            // zone; cars further away are not added.
            bool isCandidateForTracking =
                (signedTrackGap < 0f && -signedTrackGap <= trafficWarningDistance) ||
                (signedTrackGap >= -passingBehindDistance && signedTrackGap <= passingAheadDistance);

            if (!trackedTraffic.ContainsKey(vehicleId) && isCandidateForTracking)
            {
                trackedTraffic.Add(vehicleId, new TrackedTraffic
                {
                    vehicleId = vehicleId,
                    approachWarningSent = false,
                    passingWarningSent = false,
                    hasPassed = false,
                    sideLocked = false,
                    lockedSide = "",
                    lastSignedTrackGap = signedTrackGap,
                    lastSeenTime = Time.time,
                    friendlyClass = fasterClass
                });
            }

            // Cars never added, or dropped earlier, are ignored this frame.
            if (!trackedTraffic.TryGetValue(vehicleId, out TrackedTraffic tracked))
                continue;

            tracked.lastSeenTime = Time.time;
            tracked.lastSignedTrackGap = signedTrackGap;
            tracked.friendlyClass = fasterClass;

            // ------------------------------------------------------------
            // 1. Approach warning
            // Opponent is behind us and getting closer.
            // ------------------------------------------------------------
            if (!tracked.approachWarningSent &&
                signedTrackGap < 0f &&
                (-signedTrackGap) <= trafficWarningDistance &&
                speedDifferenceMS >= minimumClosingSpeed)
            {
                float distanceBehindMeters = -signedTrackGap;
                float currentGapSeconds = CalculateCurrentGapSeconds(
                    distanceBehindMeters,
                    otherSpeedMS
                );

                // The flag is set even when the cooldown below blocks the voice, so that car never
                // gets a later approach call.
                tracked.approachWarningSent = true;

                Debug.Log(
                    "[Traffic] " + fasterClass + " approaching | " +
                    $"ID: {vehicleId} | " +
                    $"Behind: {distanceBehindMeters:F1}m | " +
                    $"Gap: {currentGapSeconds:F2}s"
                );

                if (Time.time - lastTrafficGlobalCallTime >= trafficGlobalCooldown)
                {
                    lastTrafficGlobalCallTime = Time.time;

                    TriggerTrafficApproaching(playerClass, fasterClass, currentGapSeconds);
                }
            }

            // ------------------------------------------------------------
            // 1.5 Side lock
            // Lock left/right only when opponent is close behind us.
            // Do NOT use vehicleLocalPos. Use PathLateral.
            // ------------------------------------------------------------
            if (!tracked.sideLocked &&
                signedTrackGap < 0f &&
                (-signedTrackGap) <= passingSideLockDistance)
            {
                string suggestedSide = DeterminePassingSideStable(player, other);

                if (suggestedSide == "left" || suggestedSide == "right")
                {
                    tracked.sideLocked = true;
                    tracked.lockedSide = suggestedSide;

                    Debug.Log(
                        "[Traffic Side Lock] " + fasterClass + " | " +
                        $"ID: {vehicleId} | " +
                        "Locked: " + suggestedSide + " | " +
                        $"Behind: {(-signedTrackGap):F1}m"
                    );
                }
            }

            // ------------------------------------------------------------
            // 2. Passing warning
            // The first passing car of a group triggers the call.
            // Additional cars in the group are silent until CLEAR.
            // ------------------------------------------------------------
            bool isInPassingZone =
                signedTrackGap >= -passingBehindDistance &&
                signedTrackGap <= passingAheadDistance;

            // Each car enters the passing zone once, and every entry restarts the Clear wait, even
            // for silent group members.
            if (!tracked.passingWarningSent && isInPassingZone)
            {
                tracked.passingWarningSent = true;

                waitingForTrafficClear = true;
                trafficClearCandidateSince = -1f;

                // Only the first car of a group speaks; the flag is cleared when Clear fires.
                if (!trafficGroupPassingCallSent)
                {
                    trafficGroupPassingCallSent = true;

                    Debug.Log(
                        "[Traffic Group] FIRST PASSING NOW | " +
                        $"Class: {fasterClass} | " +
                        $"ID: {vehicleId} | " +
                        $"TrackGap: {signedTrackGap:F1}m"
                    );

                    lastTrafficGlobalCallTime = Time.time;

                    TriggerTrafficPassingNow();
                }
                else
                {
                    Debug.Log(
                        "[Traffic Group] Additional " + fasterClass + " passing | " +
                        $"ID: {vehicleId} | voice SUPPRESSED until CLEAR."
                    );
                }
            }

            // ------------------------------------------------------------
            // 3. Internal local pass detection only
            // This does NOT trigger "Clear" by itself.
            // Clear waits until the whole faster-class group has gone.
            // ------------------------------------------------------------
            if (tracked.passingWarningSent &&
                !tracked.hasPassed &&
                signedTrackGap >= clearAheadDistance)
            {
                tracked.hasPassed = true;

                Debug.Log(
                    "[Traffic] " + fasterClass + " passed | " +
                    $"ID: {vehicleId} | " +
                    $"Ahead: {signedTrackGap:F1}m"
                );
            }
        }

        // ------------------------------------------------------------
        // 4. Clear logic
        // Only fire after the WHOLE relevant faster-class group has gone,
        // including cars that made no warning call.
        // ------------------------------------------------------------
        if (waitingForTrafficClear)
        {
            // Scans every faster-class car on track, not only tracked ones, so a car that never
            // triggered a warning still holds back Clear.
            bool stillHasRelevantFasterTraffic =
                HasRelevantFasterClassTraffic(scoring, playerIdx, player, trackLength);

            if (stillHasRelevantFasterTraffic)
            {
                trafficClearCandidateSince = -1f;
                return;
            }

            // First clear frame only starts the grace timer. Example: with a 4 s grace, a
            // candidate started at t = 50 s fires Clear on the first frame at or after t = 54 s if
            // no relevant car reappears.
            if (trafficClearCandidateSince < 0f)
            {
                trafficClearCandidateSince = Time.time;

                Debug.Log("[Traffic Group] Possible clear detected - waiting for group grace period.");
                return;
            }

            if (Time.time - trafficClearCandidateSince < trafficGroupClearGraceSeconds)
                return;

            waitingForTrafficClear = false;
            trafficGroupPassingCallSent = false;
            trafficClearCandidateSince = -1f;

            Debug.Log("[Traffic Group] CLEAR - complete faster-class group has passed.");

            TriggerTrafficClear();
        }
    }

    /// <summary>
    /// Returns the first row flagged as the player, or -1 when there is none or the array is
    /// missing.
    /// </summary>
    private int FindPlayerIndex(LMUDataReader.ScoringInfoPublic scoring)
    {
        if (scoring.mVehicles == null)
            return -1;

        for (int i = 0; i < scoring.mVehicles.Length; i++)
        {
            if (scoring.mVehicles[i].mIsPlayer == 1)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// True as soon as one faster-class car outside the pit lane lies between
    /// clearLookBehindDistance behind and clearAheadDistance ahead.
    /// </summary>
    private bool HasRelevantFasterClassTraffic(
        LMUDataReader.ScoringInfoPublic scoring,
        int playerIdx,
        LMUDataReader.VehicleVibeDataFlat player,
        float trackLength)
    {
        for (int i = 0; i < scoring.mVehicles.Length; i++)
        {
            if (i == playerIdx)
                continue;

            LMUDataReader.VehicleVibeDataFlat other = scoring.mVehicles[i];

            if (IsVehicleInPitLane(other))
                continue;

            string otherClass = GetVehicleClass(other.mVehicleClass);
            string playerClass = GetVehicleClass(player.mVehicleClass);

            if (!IsFasterClassThanPlayer(playerClass, otherClass))
                continue;

            float signedTrackGap =
                GetSignedTrackGap((float)player.mLapDist, (float)other.mLapDist, trackLength);

            bool stillRelevant =
                signedTrackGap >= -clearLookBehindDistance &&
                signedTrackGap < clearAheadDistance;

            if (stillRelevant)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Uses the difference in PathLateral, with positive read as the opponent to the right unless
    /// inverted. Example: a difference of 0.8 gives "right"; 0.2 is below the 0.35 default and goes
    /// to the world-space fallback.
    /// </summary>
    private string DeterminePassingSideStable(
        LMUDataReader.VehicleVibeDataFlat player,
        LMUDataReader.VehicleVibeDataFlat opponent)
    {
        double lateralDifference = opponent.mPathLateral - player.mPathLateral;

        if (!double.IsNaN(lateralDifference) &&
            !double.IsInfinity(lateralDifference) &&
            Math.Abs(lateralDifference) >= passingSideMinimumLateralDifference)
        {
            bool opponentRight = lateralDifference > 0.0;

            if (invertTrafficSides)
                opponentRight = !opponentRight;

            string side = opponentRight ? "right" : "left";

            Debug.Log(
                $"[Traffic Side] PathLateral delta={lateralDifference:F2} | " +
                "Result=" + side
            );

            return side;
        }

        return DeterminePassingSideFromOrientation(player, opponent);
    }

    /// <summary>
    /// Projects the vector from player to opponent onto the player's right vector; a positive dot
    /// product means the opponent is to the right.
    /// </summary>
    private string DeterminePassingSideFromOrientation(
        LMUDataReader.VehicleVibeDataFlat player,
        LMUDataReader.VehicleVibeDataFlat opponent)
    {
        // Fallback only.
        // Uses the CAR's actual right vector, not the track centre.

        Vector3 playerPos = new Vector3(
            (float)player.mPosX,
            (float)player.mPosY,
            (float)player.mPosZ
        );

        Vector3 opponentPos = new Vector3(
            (float)opponent.mPosX,
            (float)opponent.mPosY,
            (float)opponent.mPosZ
        );

        Vector3 playerRight = new Vector3(
            (float)player.mRightX,
            (float)player.mRightY,
            (float)player.mRightZ
        );

        // A near-zero right vector cannot give a direction, so the neutral "side" is returned and
        // the caller leaves the side unlocked.
        if (playerRight.sqrMagnitude < 0.001f)
            return "side";

        playerRight.Normalize();

        Vector3 relativePosition = opponentPos - playerPos;

        float lateralOffset = Vector3.Dot(playerRight, relativePosition);

        bool opponentRight = lateralOffset > 0f;

        if (invertTrafficSides)
            opponentRight = !opponentRight;

        Debug.Log(
            $"[Traffic Side Fallback] lateral={lateralOffset:F2} | " +
            "Result=" + (opponentRight ? "right" : "left")
        );

        return opponentRight ? "right" : "left";
    }

    /// <summary>
    /// State 1 (request only) is not treated as in the pit lane, so a car that has only requested a
    /// stop still counts as traffic.
    /// </summary>
    private bool IsVehicleInPitLane(LMUDataReader.VehicleVibeDataFlat vehicle)
    {
        // Pitstops are handled by the dedicated pit pipeline.
        // Pitting or traffic merging INTO the pitlane must never create normal
        // multiclass approach/passing/clear calls.
        return vehicle.mInPits != 0 ||
               vehicle.mPitState == 2 || // Entering
               vehicle.mPitState == 3 || // Stopped
               vehicle.mPitState == 4;   // Exiting
    }

    /// <summary>
    /// Called only on the player's sector 3 to sector 1 crossing in a race session, after the
    /// finish check. It updates the per-lap fuel average and may trigger one fuel call per lap.
    /// </summary>
    private void UpdateFuelPitWindowAtFinishLine(
        LMUDataReader.VehicleVibeDataFlat player,
        LMUDataReader.ScoringInfoPublic scoring)
    {
        if (!enableFuelPitWindowCalls)
            return;

        bool raceSession = scoring.mSession >= 10 && scoring.mSession <= 13;

        if (!raceSession ||
            player.mInPits != 0 ||
            lmuDataReader == null)
        {
            return;
        }

        float currentFuel = lmuDataReader.LatestTelemetry.mFuel;

        // Zero or negative fuel readings are treated as no data.
        if (currentFuel <= 0f)
            return;

        // A crossing under yellow or with a pit request gives no call, but the next lap is
        // measured from its fuel.
        if (scoring.mGamePhase != (byte)LMUDataReader.GamePhase.GreenFlag ||
            player.mPitState == 1)
        {
            // The sample still becomes the new baseline so the next lap's consumption is measured
            // from here.
            fuelAtPreviousFinishLine = currentFuel;
            return;
        }

        // Prefer the FuelStrategyTracker estimate when it is reliable.
        if (fuelStrategyTracker == null)
            fuelStrategyTracker = FindFirstObjectByType<FuelStrategyTracker>();

        // When the tracker has a reliable estimate it is evaluated first; if it makes a call,
        // lastFuelStrategyLap makes the own estimate below skip this lap.
        if (fuelStrategyTracker != null &&
            fuelStrategyTracker.HasReliableEstimate &&
            fuelStrategyTracker.EstimatedLapsRemaining >= 0)
        {
            EvaluateFuelPitWindow(
                player.mTotalLaps,
                fuelStrategyTracker.EstimatedFuelLapsRemaining,
                fuelStrategyTracker.EstimatedLapsRemaining,
                fuelStrategyTracker.EstimatedFuelLapsRemaining >=
                fuelStrategyTracker.EstimatedLapsRemaining +
                Mathf.Max(0f, fuelReserveLaps),
                "FuelStrategyTracker");
        }

        // First valid finish-line sample initialises the fuel history.
        if (fuelAtPreviousFinishLine < 0f)
        {
            fuelAtPreviousFinishLine = currentFuel;
            return;
        }

        float fuelUsed = fuelAtPreviousFinishLine - currentFuel;
        fuelAtPreviousFinishLine = currentFuel;

        // Refuelling jump.
        if (fuelUsed < -0.5f)
        {
            ResetFuelPitWindowState(currentFuel);
            return;
        }

        float fuelCapacity = lmuDataReader.LatestTelemetry.mFuelCapacity;

        // Ignore pitstop-contaminated or unrealistic consumption values.
        if (fuelUsed < 0.1f ||
            (fuelCapacity > 0f && fuelUsed >= fuelCapacity * 0.5f))
        {
            return;
        }

        // Exponential smoothing towards the newest lap. Example: average 3.0 and a lap using 3.4
        // gives 3.0 + 0.35 × 0.4 = 3.14.
        if (averageFuelPerLap <= 0f)
            averageFuelPerLap = fuelUsed;
        else
            averageFuelPerLap = Mathf.Lerp(averageFuelPerLap, fuelUsed, 0.35f);

        reliableFuelLaps++;

        // Need at least two measured laps before giving firm advice.
        if (reliableFuelLaps < 2 || averageFuelPerLap <= 0f)
            return;

        // A value of -1 from the estimate, meaning unknown, stops the evaluation here.
        int raceLapsRemaining = EstimateRaceLapsRemaining(player, scoring);

        if (raceLapsRemaining <= 0)
            return;

        // Example: 10.5 fuel left at 3.0 per lap gives 3.5 laps of fuel.
        float fuelLapsRemaining = currentFuel / averageFuelPerLap;

        bool canReachFinish =
            fuelLapsRemaining >= raceLapsRemaining +
            Mathf.Max(0f, fuelReserveLaps);

        EvaluateFuelPitWindow(player.mTotalLaps, fuelLapsRemaining, raceLapsRemaining, canReachFinish, "RaceRadioEvents");
    }

    /// <summary>
    /// Makes no call when the fuel reaches the finish or a call was already made this lap. Example:
    /// 1.9 laps of fuel with nothing sent matches the one-more-lap step, which also sets the
    /// pit-window and shortfall flags, so a later lap at 1.0 can still give box this lap but never
    /// the milder calls.
    /// </summary>
    private void EvaluateFuelPitWindow(int lapNumber, float fuelLapsRemaining, int raceLapsRemaining, bool canReachFinish, string source)
    {
        Debug.Log($"[Fuel Pit Window] Source={source} | Lap={lapNumber} | " +
                  $"FuelLaps={fuelLapsRemaining:F2} | RaceLaps={raceLapsRemaining} | " +
                  $"CanFinish={canReachFinish}");

        if (canReachFinish || lastFuelStrategyLap == lapNumber)
            return;

        if (fuelLapsRemaining <= boxThisLapFuelLaps && !boxThisLapCallSent)
        {
            boxThisLapCallSent = true;
            oneMoreLapCallSent = true;
            pitWindowOpenCallSent = true;
            fuelShortfallCallSent = true;
            lastFuelStrategyLap = lapNumber;

            RequestDirectPriorityCall("Box this lap. Fuel is at the limit.", RadioPriority.High, "FUEL_BOX_THIS_LAP");
            return;
        }

        if (fuelLapsRemaining <= oneMoreLapFuelLaps && !oneMoreLapCallSent)
        {
            oneMoreLapCallSent = true;
            pitWindowOpenCallSent = true;
            fuelShortfallCallSent = true;
            lastFuelStrategyLap = lapNumber;

            RequestDirectPriorityCall("One more lap, then box.", RadioPriority.Important, "FUEL_ONE_MORE_LAP");
            return;
        }

        if (fuelLapsRemaining <= pitWindowOpenFuelLaps && !pitWindowOpenCallSent)
        {
            pitWindowOpenCallSent = true;
            fuelShortfallCallSent = true;
            lastFuelStrategyLap = lapNumber;

            RequestDirectPriorityCall("Pit window is open. We need fuel to reach the finish.", RadioPriority.Important, "FUEL_PIT_WINDOW_OPEN");
            return;
        }

        // Fuel short of the finish but above every threshold gives the plain shortfall call, once.
        if (!fuelShortfallCallSent)
        {
            fuelShortfallCallSent = true;
            lastFuelStrategyLap = lapNumber;

            RequestDirectPriorityCall("We cannot reach the finish on fuel.", RadioPriority.Normal, "FUEL_SHORTFALL");
        }
    }

    /// <summary>
    /// Lap-limited races subtract laps done from the limit. Time-limited ones divide remaining time
    /// by the last lap time and round up, at least 1. Example: 1000 s left with a 210 s last lap
    /// gives 4.76, so 5 laps. Returns -1 when there is no usable last lap.
    /// </summary>
    private int EstimateRaceLapsRemaining(
        LMUDataReader.VehicleVibeDataFlat player,
        LMUDataReader.ScoringInfoPublic scoring)
    {
        // mMaxLaps >= 100000 means unlimited laps; fall back to the time-based estimate.
        if (scoring.mMaxLaps > 0 &&
            scoring.mMaxLaps < 100000)
        {
            return Mathf.Max(0, scoring.mMaxLaps - player.mTotalLaps);
        }

        double sessionRemainingTime = scoring.mEndET - scoring.mCurrentET;
        double lastLapTime = player.mLastLapTime;

        if (sessionRemainingTime <= 0.0 ||
            lastLapTime < 20.0 ||
            double.IsNaN(lastLapTime) ||
            double.IsInfinity(lastLapTime))
        {
            return -1;
        }

        return Mathf.Max(1, Mathf.CeilToInt((float)(sessionRemainingTime / lastLapTime)));
    }

    /// <summary>
    /// Called with no argument on pit-lane entry, so the next crossing only takes a fresh baseline;
    /// after a refuel jump the current fuel is passed as that baseline.
    /// </summary>
    private void ResetFuelPitWindowState(float currentFuel = -1f)
    {
        fuelAtPreviousFinishLine = currentFuel;
        averageFuelPerLap = -1f;
        reliableFuelLaps = 0;
        lastFuelStrategyLap = -1;

        pitWindowOpenCallSent = false;
        oneMoreLapCallSent = false;
        boxThisLapCallSent = false;
        fuelShortfallCallSent = false;
    }

    /// <summary>
    /// Detects a spin or a hard hit with new damage, waits for the car to settle, then makes one
    /// calming call whose wording depends on damage and spin.
    /// </summary>
    private void CheckIncidentRecovery()
    {
        if (!enableIncidentRecoveryCalls ||
            lmuDataReader == null)
        {
            return;
        }

        LMUDataReader.ScoringInfoPublic scoring =
            lmuDataReader.LatestScoring;

        LMUDataReader.TelemetryDataFlat telemetry =
            lmuDataReader.LatestTelemetry;

        // Only green-flag running outside the pit lane is watched.
        bool onTrack =
            scoring.mSession >= 0 &&
            scoring.mGamePhase == (byte)LMUDataReader.GamePhase.GreenFlag &&
            TryGetPlayer(out LMUDataReader.VehicleVibeDataFlat player) &&
            !IsVehicleInPitLane(player);

        // While not watched, baselines are refreshed so damage gained in the pit or under caution
        // is not reported as new on return to track.
        if (!onTrack)
        {
            spinCandidateSince = -1f;
            incidentPending = false;
            incidentStableSince = -1f;
            previousImpactMagnitude = telemetry.mLastImpactMagnitude;
            UpdateDentSeverityBaseline(telemetry);
            UpdateCriticalDamageBaseline(telemetry);
            return;
        }

        float lateralSpeed =
            Mathf.Abs(telemetry.mVelX);

        float longitudinalSpeed =
            Mathf.Abs(telemetry.mVelZ);

        // Sideways speed over forward speed, with forward speed floored at 1. Example: 12 and 10
        // give 1.2, above the 0.75 default.
        float lateralRatio =
            lateralSpeed /
            Mathf.Max(1f, longitudinalSpeed);

        // Also requires at least 8 in sideways speed, which keeps low-speed slides out.
        bool rawSpinCondition =
            telemetry.mSpeed >= spinDetectionMinimumSpeedKmh &&
            lateralSpeed >= 8f &&
            lateralRatio >= spinDetectionLateralRatio;

        // The 0.5 change check means a repeated identical impact value does not refresh the hit
        // time.
        if (telemetry.mLastImpactMagnitude >= heavyImpactThreshold &&
            Mathf.Abs(
                telemetry.mLastImpactMagnitude -
                previousImpactMagnitude) > 0.5f)
        {
            lastHeavyImpactTime = Time.time;
        }

        previousImpactMagnitude =
            telemetry.mLastImpactMagnitude;

        if (rawSpinCondition)
        {
            if (spinCandidateSince < 0f)
            {
                spinCandidateSince = Time.time;

                Debug.Log(
                    "[Incident Recovery] Spin candidate started | " +
                    $"Speed={telemetry.mSpeed:F1} | " +
                    $"Lateral={lateralSpeed:F1} | " +
                    $"Ratio={lateralRatio:F2}"
                );
            }
        }
        else
        {
            spinCandidateSince = -1f;
        }

        // The spin must hold without a break for spinDetectionConfirmationSeconds; one frame
        // without it restarts the timer.
        bool confirmedSpin =
            spinCandidateSince >= 0f &&
            Time.time - spinCandidateSince >=
            spinDetectionConfirmationSeconds;

        bool newCriticalDamage =
            DetectNewCriticalDamage(telemetry);

        int dentSeverityTotal =
            GetDentSeverityTotal(telemetry);

        bool newYellowOrWorseBodyDamage =
            DetectNewYellowOrWorseBodyDamage(telemetry);

        // A hit counts only when it happened within the last second and new damage appears on this
        // frame.
        bool recentHeavyImpact =
            Time.time - lastHeavyImpactTime <= 1.0f &&
            (newCriticalDamage || newYellowOrWorseBodyDamage);

        // Damage found while an incident is already waiting upgrades its message instead of
        // starting a new one.
        if (incidentPending &&
            (newCriticalDamage || newYellowOrWorseBodyDamage))
        {
            pendingIncidentHasDamage = true;

            if (newCriticalDamage)
                pendingIncidentHasCriticalDamage = true;

            Debug.Log(
                "[Incident Recovery] Damage upgraded | " +
                $"CriticalDamage={pendingIncidentHasCriticalDamage} | " +
                $"DentTotal={dentSeverityTotal}"
            );
        }

        // Arms only after the cooldown since the last call and only for a confirmed spin or a
        // damaging hit.
        if (!incidentPending &&
            Time.time - lastIncidentCallTime >=
            incidentRecoveryCooldownSeconds &&
            (confirmedSpin || recentHeavyImpact))
        {
            incidentPending = true;
            pendingIncidentWasSpin = confirmedSpin;
            pendingIncidentHasDamage =
                newCriticalDamage || newYellowOrWorseBodyDamage;

            pendingIncidentHasCriticalDamage =
                newCriticalDamage;

            incidentStableSince = -1f;

            Debug.Log(
                "[Incident Recovery] Armed | " +
                $"Spin={confirmedSpin} | " +
                $"Impact={telemetry.mLastImpactMagnitude:F1} | " +
                $"Damage={pendingIncidentHasDamage} | " +
                $"CriticalDamage={pendingIncidentHasCriticalDamage} | " +
                $"DentTotal={dentSeverityTotal}"
            );
        }

        if (!incidentPending)
            return;

        // Either nearly stopped or mostly moving straight counts as back under control.
        bool recovered =
            telemetry.mSpeed < 15f ||
            lateralRatio < 0.45f;

        if (!recovered)
        {
            incidentStableSince = -1f;
            return;
        }

        // The first stable frame only starts the timer; the call waits
        // incidentRecoveryDelaySeconds more.
        if (incidentStableSince < 0f)
        {
            incidentStableSince = Time.time;
            return;
        }

        if (Time.time - incidentStableSince <
            incidentRecoveryDelaySeconds)
        {
            return;
        }

        string message;
        RadioPriority priority;

        // Chosen from the most serious flag down: critical damage, body damage, spin, then the
        // general message.
        if (pendingIncidentHasCriticalDamage)
        {
            message =
                "Major damage. Slow down and bring it back safely.";

            priority = RadioPriority.Critical;
        }
        else if (pendingIncidentHasDamage)
        {
            message =
                "That was a hard hit. You've picked up damage. Take it easy.";

            priority = RadioPriority.Important;
        }
        else if (pendingIncidentWasSpin)
        {
            message =
                "Easy now. Regroup and bring the tyres back in gently.";

            priority = RadioPriority.Important;
        }
        else
        {
            message =
                "Take a breath. Settle the car and rebuild the rhythm.";

            priority = RadioPriority.Normal;
        }

        // The spin and damage flags left set here are overwritten when the next incident arms.
        incidentPending = false;
        spinCandidateSince = -1f;
        incidentStableSince = -1f;
        pendingIncidentHasCriticalDamage = false;
        lastIncidentCallTime = Time.time;

        RequestDirectPriorityCall(
            message,
            priority,
            "INCIDENT_RECOVERY"
        );
    }

    /// <summary>
    /// True only when a bit is set now that was not set last frame. Example: previous 0b10 and
    /// current 0b110 give a new bit, so true; bits that clear do not count.
    /// </summary>
    private bool DetectNewCriticalDamage(
        LMUDataReader.TelemetryDataFlat telemetry)
    {
        int currentMask =
            GetCriticalDamageMask(telemetry);

        if (!criticalDamageInitialized)
        {
            previousCriticalDamageMask = currentMask;
            criticalDamageInitialized = true;
            return false;
        }

        bool newCriticalDamage =
            (currentMask & ~previousCriticalDamageMask) != 0;

        previousCriticalDamageMask = currentMask;

        return newCriticalDamage;
    }

    private void UpdateCriticalDamageBaseline(
        LMUDataReader.TelemetryDataFlat telemetry)
    {
        previousCriticalDamageMask =
            GetCriticalDamageMask(telemetry);

        criticalDamageInitialized = true;
    }

    /// <summary>
    /// Bit 0 is the detached flag, bits 1 to 4 flat tyres and bits 5 to 8 detached wheels, in
    /// front-left, front-right, rear-left, rear-right order.
    /// </summary>
    private int GetCriticalDamageMask(
        LMUDataReader.TelemetryDataFlat telemetry)
    {
        int mask = 0;

        // Keep this intentionally small and high-value.
        // Do not include stone chips or generic surface marks.
        if (telemetry.mDetached)
            mask |= 1 << 0;

        if (telemetry.frontLeft.isFlat)
            mask |= 1 << 1;

        if (telemetry.frontRight.isFlat)
            mask |= 1 << 2;

        if (telemetry.rearLeft.isFlat)
            mask |= 1 << 3;

        if (telemetry.rearRight.isFlat)
            mask |= 1 << 4;

        if (telemetry.frontLeft.isDetached)
            mask |= 1 << 5;

        if (telemetry.frontRight.isDetached)
            mask |= 1 << 6;

        if (telemetry.rearLeft.isDetached)
            mask |= 1 << 7;

        if (telemetry.rearRight.isDetached)
            mask |= 1 << 8;

        return mask;
    }

    /// <summary>
    /// Sum of all dent zones; used only in log messages.
    /// </summary>
    private int GetDentSeverityTotal(
        LMUDataReader.TelemetryDataFlat telemetry)
    {
        if (telemetry.mDentSeverity == null ||
            telemetry.mDentSeverity.Length == 0)
        {
            return 0;
        }

        int total = 0;

        for (int i = 0;
             i < telemetry.mDentSeverity.Length;
             i++)
        {
            total += telemetry.mDentSeverity[i];
        }

        return total;
    }

    /// <summary>
    /// True when any compared zone rose to a value of 1 or more since the last check. The stored
    /// baseline is replaced every call, so each rise is reported once.
    /// </summary>
    private bool DetectNewYellowOrWorseBodyDamage(
        LMUDataReader.TelemetryDataFlat telemetry)
    {
        byte[] damage = telemetry.mDentSeverity;

        if (damage == null || damage.Length == 0)
            return false;

        int count = Mathf.Min(
            previousDentSeverityByZone.Length,
            damage.Length);

        // The first call only records a baseline and reports nothing.
        if (!dentSeverityInitialized)
        {
            UpdateDentSeverityBaseline(telemetry);
            return false;
        }

        bool newYellowOrWorse = false;

        for (int i = 0; i < count; i++)
        {
            byte oldValue =
                previousDentSeverityByZone[i];

            byte newValue = damage[i];

            bool isReportableDamage =
                newValue >= 1;

            if (isReportableDamage && newValue > oldValue)
            {
                newYellowOrWorse = true;
            }

            previousDentSeverityByZone[i] = newValue;
        }

        return newYellowOrWorse;
    }

    private void UpdateDentSeverityBaseline(
        LMUDataReader.TelemetryDataFlat telemetry)
    {
        byte[] damage = telemetry.mDentSeverity;

        if (damage == null || damage.Length == 0)
            return;

        int count = Mathf.Min(
            previousDentSeverityByZone.Length,
            damage.Length);

        for (int i = 0; i < count; i++)
        {
            previousDentSeverityByZone[i] = damage[i];
        }

        dentSeverityInitialized = true;
    }

    /// <summary>
    /// Reads mSector from telemetry. A next-in-order change that holds for sectorConfirmSeconds is
    /// accepted and may produce a sector call and finish-line work; any other jump is resynced
    /// without a call.
    /// </summary>
    private void CheckSectorChanges()
    {
        int currentSector = lmuDataReader.LatestTelemetry.mSector;

        // Out-of-range readings cancel a pending change but keep the last confirmed sector.
        if (currentSector < 1 || currentSector > 3)
        {
            ResetPendingSector();
            return;
        }

        // First valid sector reading initializes state only. No guessing, no random callouts.
        if (!hasInitializedSector)
        {
            // The first valid reading only sets the baseline, so starting mid-lap does not produce
            // a call.
            lastPlayerSector = currentSector;
            hasInitializedSector = true;
            ResetPendingSector();

            Debug.Log($"[Sector] Initialized in Sector {currentSector}");
            return;
        }

        // Same sector, nothing to do.
        if (currentSector == lastPlayerSector)
        {
            if (pendingSector != -1)
                ResetPendingSector();

            return;
        }

        // Catch invalid jumps such as teleports or session resets.
        if (!IsValidSectorTransition(lastPlayerSector, currentSector))
        {
            if (pendingSector != currentSector)
            {
                pendingSector = currentSector;
                pendingSectorSince = Time.time;

                Debug.Log($"[Sector] Possible teleport/reset detected: " +
                          $"{lastPlayerSector} -> {currentSector}");

                return;
            }

            // Confirm invalid jump after a stable reading.
            if (Time.time - pendingSectorSince >= 0.5f)
            {
                Debug.Log($"[Sector] Teleport/reset confirmed. " +
                          $"Resyncing {lastPlayerSector} -> {currentSector}");

                lastPlayerSector = currentSector;
                ResetPendingSector();
                CurrentLapSector1 = -1.0;
                CurrentLapSector2 = -1.0;
            }

            return;
        }

        // Valid sector transition detected.
        // Require stable new sector before callout.
        if (pendingSector != currentSector)
        {
            pendingSector = currentSector;
            pendingSectorSince = Time.time;
            return;
        }

        if (Time.time - pendingSectorSince < sectorConfirmSeconds)
            return;

        // Copied before the state is overwritten, since the completed sector decides which time is
        // read below.
        int completedSector = lastPlayerSector;
        int enteredSector = pendingSector;

        // Accept this as a real sector change.
        lastPlayerSector = enteredSector;
        ResetPendingSector();

        Debug.Log($"[Sector] CONFIRMED: Completed Sector {completedSector}, " +
                  $"now entering Sector {enteredSector}");

        // Without a player row the sector change is kept but no times or calls are produced.
        if (!TryGetPlayer(out LMUDataReader.VehicleVibeDataFlat player))
            return;

        // Get completed sector time.
        double completedSectorTime =
            GetCompletedSectorTime(completedSector, player);

        bool hasReliableCompletedTime =
            completedSectorTime > 0.0 &&
            !double.IsNaN(completedSectorTime) &&
            !double.IsInfinity(completedSectorTime);

        // ── Sector 1 -> Sector 2 ──
        if (completedSector == 1)
        {
            if (hasReliableCompletedTime)
            {
                CurrentLapSector1 = completedSectorTime;

                Debug.Log($"[Sector Data] Stored current S1: " +
                          $"{CurrentLapSector1:F3}s");

                TriggerSectorTimeUpdate(1, completedSectorTime);
            }
            else
            {
                Debug.LogWarning("[Sector Data] S1 completed but no reliable time was available.");
            }
        }

        // ── Sector 2 -> Sector 3 ──
        else if (completedSector == 2)
        {
            // Update S1 from VibeData bridge if valid.
            if (CurrentLapSector1 <= 0.0 &&
                player.mCurSector1 > 0.0 &&
                !double.IsNaN(player.mCurSector1) &&
                !double.IsInfinity(player.mCurSector1))
            {
                CurrentLapSector1 = player.mCurSector1;
            }

            if (hasReliableCompletedTime)
            {
                CurrentLapSector2 = completedSectorTime;

                Debug.Log($"[Sector Data] Stored current S2: " +
                          $"{CurrentLapSector2:F3}s | " +
                          $"S1={CurrentLapSector1:F3}s");

                TriggerSectorTimeUpdate(2, completedSectorTime);
            }
            else
            {
                Debug.LogWarning("[Sector Data] S2 completed but no reliable time was available.");
            }
        }

        // ── Sector 3 -> Sector 1 = Start/Finish ──
        else if (completedSector == 3 && enteredSector == 1)
        {
// Race-only start/finish crossing marker.
LMUDataReader.ScoringInfoPublic raceEndScoring = lmuDataReader.LatestScoring;
if (raceEndScoring.mSession >= 10 && raceEndScoring.mSession <= 13)
{
    // The crossing is recorded, then the waiting finish call is tried, then the fuel window is
    // updated, in that order.
    lastRaceFinishLineCrossingTime = Time.time;

    Debug.Log("[Race Finish] PLAYER start/finish crossed | " +
              $"Session={raceEndScoring.mSession} | " +
              $"Phase={raceEndScoring.mGamePhase} | " +
              $"AwaitingFinish={raceFinishAwaitingPlayerCrossing}");

    TrySendRaceFinishCallAfterPlayerCrossing();
    UpdateFuelPitWindowAtFinishLine(player, raceEndScoring);
}

            double finalS1 = CurrentLapSector1;
            double finalS2 = CurrentLapSector2;

            // Last-resort fallback from VibeData if the live step missed a sector.
            if (finalS1 <= 0.0 && player.mLastSector1 > 0.0)
                finalS1 = player.mLastSector1;

            if (finalS2 <= 0.0 &&
                player.mLastSector2 > 0.0 &&
                player.mLastSector1 > 0.0)
            {
                finalS2 = player.mLastSector2 - player.mLastSector1;
            }

            // The sector 3 time must also be reliable; otherwise the previous completed lap stays
            // published.
            bool hasCompleteLapData =
                finalS1 > 0.0 &&
                finalS2 > 0.0 &&
                hasReliableCompletedTime;

            if (hasCompleteLapData)
            {
                LastCompletedLapSector1 = finalS1;
                LastCompletedLapSector2 = finalS2;
                LastCompletedLapSector3 = completedSectorTime;
                LastCompletedLapNumber = player.mTotalLaps;

                Debug.Log($"[Sector Data] Completed lap stored | " +
                          $"Lap={LastCompletedLapNumber} | " +
                          $"S1={LastCompletedLapSector1:F3}s | " +
                          $"S2={LastCompletedLapSector2:F3}s | " +
                          $"S3={LastCompletedLapSector3:F3}s | " +
                          $"automatic voice DISABLED.");
            }
            else
            {
                Debug.LogWarning("[Sector Data] Start/finish crossed, but a complete three-sector set was not available. No voice call was sent.");
            }

            // Always reset for the next lap, regardless of whether this one was valid.
            CurrentLapSector1 = -1.0;
            CurrentLapSector2 = -1.0;

            Debug.Log($"[Sector] Start/Finish crossed - automatic HyperLap sector/laptime radio DISABLED.");
        }
    }

    /// <summary>
    /// Returns the live values even when invalid; the two flags say which ones are positive and
    /// finite.
    /// </summary>
    public bool TryGetCurrentLapSectorTimes(
        out double sector1,
        out double sector2,
        out bool hasSector1,
        out bool hasSector2)
    {
        sector1 = CurrentLapSector1;
        sector2 = CurrentLapSector2;

        hasSector1 = sector1 > 0.0 &&
                     !double.IsNaN(sector1) &&
                     !double.IsInfinity(sector1);

        hasSector2 = sector2 > 0.0 &&
                     !double.IsNaN(sector2) &&
                     !double.IsInfinity(sector2);

        return hasSector1 || hasSector2;
    }

    /// <summary>
    /// True only when all three stored sector times are positive and finite.
    /// </summary>
    public bool TryGetLastCompletedLapSectorTimes(
        out double sector1,
        out double sector2,
        out double sector3)
    {
        sector1 = LastCompletedLapSector1;
        sector2 = LastCompletedLapSector2;
        sector3 = LastCompletedLapSector3;

        return sector1 > 0.0 &&
               sector2 > 0.0 &&
               sector3 > 0.0 &&
               !double.IsNaN(sector1) &&
               !double.IsNaN(sector2) &&
               !double.IsNaN(sector3) &&
               !double.IsInfinity(sector1) &&
               !double.IsInfinity(sector2) &&
               !double.IsInfinity(sector3);
    }

    /// <summary>
    /// Only forward steps 1 to 2, 2 to 3 and 3 to 1 are accepted as normal progress.
    /// </summary>
    private bool IsValidSectorTransition(int fromSector, int toSector)
    {
        return
            (fromSector == 1 && toSector == 2) ||
            (fromSector == 2 && toSector == 3) ||
            (fromSector == 3 && toSector == 1);
    }

    private void ResetPendingSector()
    {
        pendingSector = -1;
        pendingSectorSince = -1f;
    }

    /// <summary>
    /// Cumulative sector values are turned into single sector times by subtraction. Example for
    /// sector 3: last lap 120.5 s and last cumulative S2 82.3 s give 38.2 s. Returns -1 when no
    /// positive time can be derived.
    /// </summary>
    private double GetCompletedSectorTime(int sector, LMUDataReader.VehicleVibeDataFlat player)
    {
        // Sector 1 prefers the live value; mLastSector1 may be zero until a complete lap exists.
        if (sector == 1)
        {
            if (player.mCurSector1 > 0.0 &&
                !double.IsNaN(player.mCurSector1) &&
                !double.IsInfinity(player.mCurSector1))
            {
                return player.mCurSector1;
            }

            if (player.mLastSector1 > 0.0)
                return player.mLastSector1;

            return -1.0;
        }

        // Sector 2 can use current same-frame cumulative values.
        if (sector == 2)
        {
            // Current cumulative S2 minus S1 gives sector 2 alone.
            if (player.mCurSector2 > 0.0 &&
                player.mCurSector1 > 0.0)
            {
                double time = player.mCurSector2 - player.mCurSector1;

                if (time > 0.0 &&
                    !double.IsNaN(time) &&
                    !double.IsInfinity(time))
                {
                    return time;
                }
            }

            // Fallback from last completed lap values.
            if (player.mLastSector2 > 0.0 &&
                player.mLastSector1 > 0.0)
            {
                double time = player.mLastSector2 - player.mLastSector1;

                if (time > 0.0)
                    return time;
            }

            return -1.0;
        }

        // Sector 3 uses last completed lap because mLastLapTime is still lap-level.
        if (sector == 3)
        {
            if (player.mLastLapTime > 0.0 && player.mLastSector2 > 0.0)
            {
                double time = player.mLastLapTime - player.mLastSector2;

                if (time > 0.0)
                    return time;
            }

            return -1.0;
        }

        return -1.0;
    }

    /// <summary>
    /// Same search as FindPlayerIndex but returns the row itself; player is default when false.
    /// </summary>
    private bool TryGetPlayer(out LMUDataReader.VehicleVibeDataFlat player)
    {
        player = default;

        LMUDataReader.ScoringInfoPublic scoring = lmuDataReader.LatestScoring;

        if (scoring.mVehicles == null)
            return false;

        for (int i = 0; i < scoring.mVehicles.Length; i++)
        {
            if (scoring.mVehicles[i].mIsPlayer == 1)
            {
                player = scoring.mVehicles[i];
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Wraps the raw distance difference into half a lap either way. Example on 5000 m: player at
    /// 4950 m and other at 30 m give -4920, so +80 m ahead; player at 20 m and other at 4980 m give
    /// 4960, so -40 m behind.
    /// </summary>
    private float GetSignedTrackGap(float playerDistance, float otherDistance, float trackLength)
    {
        float gap = otherDistance - playerDistance;
        float halfTrack = trackLength * 0.5f;

        if (gap > halfTrack)
            gap -= trackLength;
        else if (gap < -halfTrack)
            gap += trackLength;

        return gap;
    }

    /// <summary>
    /// Speed magnitude from all three velocity parts.
    /// </summary>
    private double GetVehicleSpeedMS(LMUDataReader.VehicleVibeDataFlat vehicle)
    {
        return Math.Sqrt(
            vehicle.mVelX * vehicle.mVelX +
            vehicle.mVelY * vehicle.mVelY +
            vehicle.mVelZ * vehicle.mVelZ
        );
    }

    /// <summary>
    /// Time for the opponent to cover the gap at its own speed. Example: 40 m at 80 m/s gives 0.5
    /// s. Results are clamped to 0.1 to 10 s, and speeds at or below 1 m/s or invalid give 10 s.
    /// </summary>
    private float CalculateCurrentGapSeconds(float distanceBehind, double opponentSpeedMS)
    {
        if (opponentSpeedMS <= 1.0 || double.IsNaN(opponentSpeedMS) || double.IsInfinity(opponentSpeedMS))
            return 10f;

        return Mathf.Clamp(distanceBehind / (float)opponentSpeedMS, 0.1f, 10f);
    }

    private void CleanupOldTraffic()
    {
        if (trackedTraffic.Count == 0)
            return;

        // Ids are collected first because a Dictionary cannot be changed while it is being
        // enumerated.
        List<int> ids = new List<int>();

        foreach (var kvp in trackedTraffic)
        {
            if (Time.time - kvp.Value.lastSeenTime > trafficForgetSeconds)
                ids.Add(kvp.Key);
        }

        for (int i = 0; i < ids.Count; i++)
        {
            trackedTraffic.Remove(ids[i]);
        }
    }

    private string GetVehicleClass(byte[] vehicleClass)
    {
        if (vehicleClass == null || vehicleClass.Length == 0)
            return "";

        // Decodes the class as ASCII, then trims trailing NUL and space padding and any other
        // surrounding whitespace.
        return System.Text.Encoding.ASCII.GetString(vehicleClass).TrimEnd('\0', ' ').Trim();
    }

    /// <summary>
    /// Maps a class name to a tier from 4 down to 1 by substring, in order; the final "GT" test
    /// puts any name containing GT into tier 1. Tier 0 means unknown and takes no part in
    /// faster-class checks.
    /// </summary>
    private int GetRaceClassTier(string vehicleClass)
    {
        if (string.IsNullOrWhiteSpace(vehicleClass))
            return 0;

        string cls = vehicleClass.ToUpperInvariant();

        if (cls.Contains("HYPER") ||
            cls.Contains("LMDH") ||
            cls.Contains("LMH"))
            return 4;

        if (cls.Contains("LMP2"))
            return 3;

        if (cls.Contains("LMP3"))
            return 2;

        if (cls.Contains("LMGT3") ||
            cls.Contains("GT3") ||
            cls.Contains("GTE") ||
            cls.Contains("GT"))
            return 1;

        return 0;
    }

    private bool IsFasterClassThanPlayer(string playerClass, string opponentClass)
    {
        int playerTier = GetRaceClassTier(playerClass);
        int opponentTier = GetRaceClassTier(opponentClass);

        // Unknown classes on either side never count as faster.
        if (playerTier <= 0 || opponentTier <= 0)
            return false;

        return opponentTier > playerTier;
    }

    /// <summary>
    /// Uses the same substring order as GetRaceClassTier, so every GT-family name is spoken as
    /// "GT3"; unmatched names are returned unchanged.
    /// </summary>
    private string GetFriendlyClassName(string rawClass)
    {
        if (string.IsNullOrWhiteSpace(rawClass))
            return "faster car";

        string cls = rawClass.ToUpperInvariant();

        if (cls.Contains("HYPER") ||
            cls.Contains("LMDH") ||
            cls.Contains("LMH"))
            return "Hypercar";

        if (cls.Contains("LMP2"))
            return "LMP2";

        if (cls.Contains("LMP3"))
            return "LMP3";

        if (cls.Contains("LMGT3") ||
            cls.Contains("GT3") ||
            cls.Contains("GTE") ||
            cls.Contains("GT"))
            return "GT3";

        return rawClass;
    }

    /// <summary>
    /// Sent directly, so dashboard category toggles and talkativeness do not mute it.
    /// </summary>
    private void TriggerPitEntry()
    {
        RequestDirectPriorityCall(
            "Box this lap. Watch entry speed. Limiter on.",
            RadioPriority.High,
            "PIT_REQUEST"
        );
    }

    /// <summary>
    /// SendEvent maps this id to fixed text, so the context prompt is not used while that mapping
    /// exists.
    /// </summary>
    private void TriggerPitExit()
    {
        SendEvent(new RadioEvent(
            "PIT_EXIT",
            RadioCategory.Strategy,
            RadioUrgency.Critical,
            "The driver is beginning to exit the pit lane. Reply exactly: 'Watch pit exit speed.'"
        ));
    }

    private void TriggerPitIncomingCar()
    {
        SendEvent(new RadioEvent(
            "PIT_EXIT_INCOMING_CAR",
            RadioCategory.Traffic,
            RadioUrgency.Critical,
            "The driver is exiting the pits and one car on the racing surface is approaching the pit exit from behind. Reply exactly: 'Watch out, incoming car.'"
        ));
    }

    private void TriggerPitIncomingTraffic()
    {
        SendEvent(new RadioEvent(
            "PIT_EXIT_INCOMING_TRAFFIC",
            RadioCategory.Traffic,
            RadioUrgency.Critical,
            "The driver is exiting the pits and multiple cars on the racing surface are approaching the pit exit from behind. Reply exactly: 'Watch out, incoming traffic.'"
        ));
    }

    /// <summary>
    /// Example text: "LMP2, 1.3 back." with invariant formatting so the decimal point is always a
    /// dot. Goes through the local path, so the Traffic toggle can mute it.
    /// </summary>
    private void TriggerTrafficApproaching(
        string playerClass,
        string fasterClass,
        float currentGapSeconds)
    {
        if (ShouldSuppressNormalTrafficRadio())
        {
            Debug.Log("[Traffic] Approach call suppressed - player is in pitlane/merge.");
            return;
        }

        RequestLocalEventCall(GetFriendlyClassName(fasterClass) + ", " + currentGapSeconds.ToString("F1", CultureInfo.InvariantCulture) + " back.", new RadioEvent(
            "MULTICLASS_TRAFFIC_APPROACHING",
            RadioCategory.Traffic, RadioUrgency.Critical,
            ""
        ));
    }

    /// <summary>
    /// Sent as a fixed phrase through SendEvent, which skips the dashboard toggles used by the
    /// local path.
    /// </summary>
    private void TriggerTrafficPassingNow()
    {
        if (ShouldSuppressNormalTrafficRadio())
        {
            Debug.Log("[Traffic] Passing now suppressed - player is in pitlane/merge.");
            return;
        }

        SendEvent(new RadioEvent(
            "MULTICLASS_PASSING_NOW",
            RadioCategory.Traffic,
            RadioUrgency.Critical,
            "A faster-class car is alongside and passing the driver right now. Do not guess or mention left/right. Reply exactly: 'Passing now.'"
        ));
    }

    private void TriggerTrafficClear()
    {
        if (ShouldSuppressNormalTrafficRadio())
        {
            Debug.Log("[Traffic] Clear call suppressed - player is in pitlane/merge.");
            return;
        }

        SendEvent(new RadioEvent(
            "MULTICLASS_TRAFFIC_CLEAR",
            RadioCategory.Traffic,
            RadioUrgency.Critical,
            "All nearby faster-class traffic has fully passed the driver. There are no faster-class cars still nearby behind or alongside. Reply exactly: 'Clear.'"
        ));
    }

    /// <summary>
    /// Public so tests and other components can request a sector call; it still respects lap
    /// validity, skips sector 3 and stays silent in race sessions.
    /// </summary>
    public void TriggerSectorTimeUpdate(int completedSector, double sectorTime)
    {
        // No sector callouts while the current lap is marked invalid.
        if (!isCurrentLapValid)
            return;

        // Sector 3 callout is intentionally disabled.
        if (completedSector == 3)
        {
            Debug.Log("[Sector Radio] Sector 3 radio suppressed - lap completion handles it.");
            return;
        }

        // Race sessions never speak sector callouts.
        int currentSession = lmuDataReader != null
            ? lmuDataReader.LatestScoring.mSession
            : -1;

        if (currentSession >= 10 && currentSession <= 13)
        {
            Debug.Log($"[Sector Radio] Sector {completedSector} stored but voice suppressed in Race.");
            return;
        }

        if (hyperLapManager == null)
            return;

        string speakableSectorTime =
            FormatSectorTimeForSpeech(sectorTime);

        Debug.Log($"[Sector Radio] PRACTICE AUTO | " +
                  $"Sector={completedSector} | Time={sectorTime:F3}");

        RequestDirectPriorityCall(
            $"Sector {completedSector}, {speakableSectorTime}.",
            RadioPriority.Normal,
            $"SECTOR_{completedSector}_TIME");
    }

    /// <summary>
    /// Example: 75.4321 s gives "1 minute 15.432 seconds"; 30.123 s gives "30.123 seconds".
    /// Non-positive or invalid times give "no time".
    /// </summary>
    private string FormatSectorTimeForSpeech(double seconds)
    {
        if (seconds <= 0.0 ||
            double.IsNaN(seconds) ||
            double.IsInfinity(seconds))
        {
            return "no time";
        }

        int minutes = Mathf.FloorToInt((float)seconds / 60f);
        double remainingSeconds = seconds - minutes * 60.0;

        string spokenSeconds =
            remainingSeconds.ToString(
                "0.000",
                CultureInfo.InvariantCulture);

        if (minutes <= 0)
            return spokenSeconds + " seconds";

        return minutes + " minute " + spokenSeconds + " seconds";
    }

    /// <summary>
    /// Builds a "Sector N complete." call through the local path, so the Telemetry toggle applies
    /// to the Sectors category.
    /// </summary>
    private void TriggerSectorCompletedWithoutTime(int completedSector)
    {
        // No Sector 3 callout here either.
        if (completedSector == 3)
            return;

        RequestLocalEventCall(
            $"Sector {completedSector} complete.",
            new RadioEvent(
                $"SECTOR_{completedSector}_COMPLETE_NO_TIME",
                RadioCategory.Sectors,
                RadioUrgency.Medium,
                ""
            )
        );
    }

    /// <summary>
    /// Test hook on the Y key with fixed text; Medium urgency means it is muted in Low
    /// talkativeness.
    /// </summary>
    public void TriggerTireWarning()
    {
        RequestLocalEventCall(
            "Front right tyre temperature is high.",
            new RadioEvent(
                "TIRE_TEMP_HIGH",
                RadioCategory.Telemetry,
                RadioUrgency.Medium,
                ""
            )
        );
    }

    public void TriggerFuelStrategy()
    {
        RequestLocalEventCall(
            "Box this lap. Fuel level critical.",
            new RadioEvent(
                "PIT_STRATEGY",
                RadioCategory.Strategy,
                RadioUrgency.Critical,
                ""
            )
        );
    }

    /// <summary>
    /// Explicit ids win first, then any id starting with SECTOR_ gets Normal, then urgency decides:
    /// Critical to Critical, Medium to Important, anything else Low.
    /// </summary>
    private RadioPriority GetPriorityForEvent(RadioEvent radioEvent)
    {
        switch (radioEvent.id)
        {
            case "PIT_STRATEGY":
            case "PIT_EXIT_INCOMING_CAR":
            case "PIT_EXIT_INCOMING_TRAFFIC":
            case "MULTICLASS_PASSING_NOW":
                return RadioPriority.Critical;

            case "TRAFFIC_TEST":
            case "PIT_REQUEST":
            case "PIT_EXIT":
            case "MULTICLASS_TRAFFIC_APPROACHING":
                return RadioPriority.High;

            case "MULTICLASS_TRAFFIC_CLEAR":
            case "TIRE_TEMP_HIGH":
                return RadioPriority.Important;
        }

        if (!string.IsNullOrWhiteSpace(radioEvent.id) &&
            radioEvent.id.StartsWith("SECTOR_", StringComparison.OrdinalIgnoreCase))
        {
            return RadioPriority.Normal;
        }

        switch (radioEvent.urgency)
        {
            case RadioUrgency.Critical: return RadioPriority.Critical;
            case RadioUrgency.Medium: return RadioPriority.Important;
            default: return RadioPriority.Low;
        }
    }

    /// <summary>
    /// Blank text is dropped. RadioPriorityManager is preferred; without it HyperLapManager speaks
    /// the text directly, and with neither the call is lost.
    /// </summary>
    private void RequestDirectPriorityCall(
        string text,
        RadioPriority priority,
        string source)
    {
        if (string.IsNullOrWhiteSpace(text)) return;

        RadioPriorityManager manager =
            RadioPriorityManager.Instance;

        if (manager != null)
        {
            manager.RequestDirectCall(
                text,
                priority,
                source,
                null);
            return;
        }

        if (hyperLapManager != null)
            hyperLapManager.TriggerDirectRadioCall(text);
    }

    /// <summary>
    /// Applies the dashboard mute rules, picks a priority from the event and sends the text
    /// directly.
    /// </summary>
    private void RequestLocalEventCall(
        string text,
        RadioEvent radioEvent)
    {
        if (!IsLocalEventAllowed(radioEvent))
        {
            Debug.Log("[Local Radio] Muted by dashboard settings | Event=" + radioEvent.id);
            return;
        }

        RadioPriority priority = GetPriorityForEvent(radioEvent);

        Debug.Log(
            "[Local Radio] Event=" + radioEvent.id +
            " | " +
            $"Priority={priority} | NoGroq=True");

        RequestDirectPriorityCall(
            text,
            priority,
            radioEvent.id);
    }

    /// <summary>
    /// Reads PlayerPrefs toggles, which default to on, and the talkativeness level, which defaults
    /// to Medium. In Low mode only Critical urgency passes. Categories not listed are always
    /// allowed by the toggle step.
    /// </summary>
    private static bool IsLocalEventAllowed(RadioEvent radioEvent)
    {
        bool categoryEnabled;

        switch (radioEvent.category)
        {
            case RadioCategory.Traffic:
                categoryEnabled = PlayerPrefs.GetInt("ToggleTraffic", 1) == 1;
                break;

            case RadioCategory.Telemetry:
            case RadioCategory.Sectors:
                categoryEnabled = PlayerPrefs.GetInt("ToggleTelemetry", 1) == 1;
                break;

            case RadioCategory.Strategy:
                categoryEnabled = PlayerPrefs.GetInt("ToggleStrategy", 1) == 1;
                break;

            default:
                categoryEnabled = true;
                break;
        }

        if (!categoryEnabled)
            return false;

        string talkativeness =
            PlayerPrefs.GetString(
                "TalkativenessLevel",
                "Medium");

        bool quietMode =
            string.Equals(
                talkativeness,
                "Low",
                StringComparison.OrdinalIgnoreCase);

        return !quietMode ||
               radioEvent.urgency == RadioUrgency.Critical;
    }

    /// <summary>
    /// Requires HyperLapManager even when RadioPriorityManager would handle the call. Mapped ids
    /// speak fixed text; any other id sends its context prompt as an AI call, or to HyperLapManager
    /// when no priority manager exists.
    /// </summary>
    private void SendEvent(RadioEvent radioEvent)
    {
        if (hyperLapManager == null)
            return;

        RadioPriority priority = GetPriorityForEvent(radioEvent);

        string directText = null;

        switch (radioEvent.id)
        {
            case "PIT_EXIT":
                directText = "Watch pit exit speed.";
                break;

            case "PIT_EXIT_INCOMING_CAR":
                directText = "Watch out, incoming car.";
                break;

            case "PIT_EXIT_INCOMING_TRAFFIC":
                directText = "Watch out, incoming traffic.";
                break;

            case "MULTICLASS_PASSING_NOW":
                directText = "Passing now.";
                break;

            case "MULTICLASS_TRAFFIC_CLEAR":
                directText = "Clear.";
                break;
        }

        if (directText != null)
        {
            RequestDirectPriorityCall(directText, priority, radioEvent.id);
            return;
        }

        Debug.Log("[RadioEvent Triggered] " + radioEvent.id + " " +
                  $"({radioEvent.urgency}) | Priority={priority}");

        RadioPriorityManager priorityManager = RadioPriorityManager.Instance;

        if (priorityManager != null)
        {
            priorityManager.RequestAICall(radioEvent.contextPrompt, priority, radioEvent.id);
            return;
        }

        Debug.LogWarning("[RaceRadioEvents] RadioPriorityManager missing - AI fallback used for " + radioEvent.id + ".");

        hyperLapManager.TriggerRadioCall(radioEvent.contextPrompt);
    }

    /// <summary>
    /// Per-car state for one faster-class opponent while it is tracked; held by reference in
    /// trackedTraffic.
    /// </summary>
    private class TrackedTraffic
    {
        public int vehicleId;
        public bool approachWarningSent;
        public bool passingWarningSent;
        public bool hasPassed;
        public bool sideLocked;
        public string lockedSide;
        public float lastSignedTrackGap;
        public float lastSeenTime;
        public string friendlyClass;
    }
}
