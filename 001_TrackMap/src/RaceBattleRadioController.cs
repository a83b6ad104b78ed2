/*
 * A Unity component that watches the race context and turns what it sees into short radio lines.
 * It covers same-class fights for position, same-class lappers, warnings about cars of other
 * classes, and confirmed changes in class position. Update finds its references, reacts to
 * session-mode changes and to pit entry and exit by clearing tracking state, and sends any queued
 * position call. At most once per checkInterval it then runs CheckRaceBattles. That method tries
 * candidates in a fixed order (lapper behind, fight behind, fight ahead, faster class behind,
 * slower class ahead) and stops at the first call that fires. Every call type stamps
 * lastGlobalCallTime, so any call holds back all others for globalRadioCooldown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RaceBattleRadioController : MonoBehaviour
{
    [Header("Battle Radio")]
    [Tooltip("Master switch voor race-context en multiclass traffic voice lines.")]
    public bool enableBattleRadio = true;

    [Tooltip("Hoe vaak de racecontext gecontroleerd wordt.")]
    public float checkInterval = 0.2f;

    [Tooltip("Een situatie moet zolang bestaan voordat HyperLap erover praat. Voorkomt calls bij hele korte / glitchy situaties.")]
    public float situationConfirmSeconds = 1.5f;

    [Tooltip("Minimale tijd tussen twee battle/traffic-radio calls.")]
    public float globalRadioCooldown = 20f;

    [Tooltip("Zelfde opponent krijgt niet steeds opnieuw dezelfde call binnen deze tijd.")]
    public float opponentCooldown = 60f;

    [Tooltip("Zelfde opponent + exact dezelfde relatie mag pas na deze tijd opnieuw worden uitgesproken, ook als tracking tussendoor even verdwijnt.")]
    public float sameSituationReannounceSeconds = 90f;

    [Tooltip("Gezamenlijke cooldown voor 'car ahead/behind, for position'. Geldt ook wanneer de relevante tegenstander wisselt.")]
    public float sameClassBattleReminderCooldownSeconds = 60f;

    [Tooltip("Same-class 'for position' call alleen binnen deze betrouwbare tijdgap.")]
    public float maximumBattleCallGapSeconds = 2.5f;

    [Header("Pit Lane Behaviour")]
    [Tooltip("Blokkeer race battle / lapping / traffic calls zolang de speler volgens LMU in de pits of pitlane is.")]
    public bool suppressBattleRadioInPits = true;

    [Header("Practice Multiclass Traffic")]
    [Tooltip("Waarschuw in Practice voor een snellere klasse die van achteren nadert.")]
    public bool enablePracticeFasterClassWarnings = true;

    [Tooltip("Waarschuw in Practice voor een langzamere klasse vóór de speler.")]
    public bool enablePracticeSlowerClassWarnings = true;

    [Tooltip("Maximale afstand in meters waarop een snellere klasse achter de speler een approaching warning mag geven.")]
    [Min(1f)]
    public float fasterClassWarningDistance = 180f;

    [Tooltip("Maximale afstand in meters waarop een langzamere klasse voor de speler een traffic warning mag geven.")]
    [Min(1f)]
    public float slowerClassWarningDistance = 180f;

    [Tooltip("Race fallback voor faster-class approaching. Normaal UIT omdat RaceRadioEvents in Race approaching/passing/clear verzorgt.")]
    public bool enableRaceFasterClassWarnings = false;

    [Tooltip("Een nieuwe slower-class traffic call is pas toegestaan nadat er zo lang geen relevante langzamere auto voor de speler is gezien. Voorkomt herhaalde calls bij het inhalen van een hele trein.")]
    [Min(0f)]
    public float slowerTrafficTrainClearSeconds = 15f;

    [Header("Overtake Behaviour")]
    [Tooltip("Na een succesvolle overtake wordt de directe 'car behind' call voor diezelfde auto tijdelijk geblokkeerd.")]
    public float postOvertakeBehindSilenceSeconds = 10f;

    [Tooltip("Minimale tijd tussen twee bevestigde position-change calls.")]
    public float positionChangeCooldownSeconds = 4f;

    [Tooltip("Legacy instelling. De stabiliteitscontrole hieronder is al voldoende; na bevestiging wordt de call direct aan RadioPriority aangeboden.")]
    public float complimentDelaySeconds = 1.2f;

    [Tooltip("Hoe lang de uiteindelijke class position onveranderd moet blijven. Meerdere passes worden hierdoor als één definitieve positiewissel gemeld.")]
    public float positionStabilitySeconds = 3f;

    [Header("Same-Class Lapper Settings")]
    [Tooltip("Afstand achter de speler waarop een same-class auto die een ronde voorligt als lapper gemeld mag worden.")]
    public float sameClassLapperWarningDistance = 90f;

    [Tooltip("Na hoeveel seconden dezelfde lapper opnieuw gemeld zou mogen worden.")]
    public float sameClassLapperCooldownSeconds = 30f;

    [Header("Race Calls")]
    [Tooltip("Same-class fights for position. Alleen actief in Race.")]
    public bool enableSameClassBattles = true;

    [Tooltip("Same-class lapping warnings. Alleen actief in Race.")]
    public bool enableLappedSameClassWarnings = true;

    [Tooltip("Waarschuw voor langzamere classes vóór de speler. Werkt zowel in Practice als Race.")]
    public bool enableSlowerClassTraffic = true;

    [Header("Debug")]
    public bool enableDebugLogs = true;

    [Tooltip("Log af en toe alleen de belangrijkste multiclass traffic-candidates. Laat dit normaal UIT; inschakelen is alleen bedoeld voor testen.")]
    public bool enableTrafficDebugLogs = false;

    [Tooltip("Minimale tijd tussen twee multiclass debug snapshots. Dit verandert NIET hoe vaak traffic daadwerkelijk wordt gedetecteerd.")]
    public float trafficDebugLogInterval = 2f;

    /// <summary>
    /// Holds, per vehicle id, the relationship that is being confirmed. CleanupSituations drops an
    /// entry once it has been unseen for more than 3 s, and it is cleared on a mode change and on
    /// pit entry or exit.
    /// </summary>
    private readonly Dictionary<int, TrackedSituation> trackedSituations = new Dictionary<int, TrackedSituation>();
    /// <summary>
    /// Keyed by "vehicleId:relationship". It is cleared only on a session-mode change and survives
    /// cleanup and pit stops, so the reannounce cooldown still holds after a tracked entry has been
    /// dropped and recreated.
    /// </summary>
    private readonly Dictionary<string, float> persistentSituationCallTimes = new Dictionary<string, float>();
    /// <summary>
    /// Stores each vehicle's relationship from the previous check. DetectOvertakeTransitions
    /// compares against it to spot an ahead-to-behind pass.
    /// </summary>
    private readonly Dictionary<int, OpponentRelationship> previousRelationships = new Dictionary<int, OpponentRelationship>();
    /// <summary>
    /// Stores, per vehicle, the Time.time until which the "car behind, for position" call is muted
    /// after the player passed that car.
    /// </summary>
    private readonly Dictionary<int, float> suppressBehindUntil = new Dictionary<int, float>();
    private readonly Dictionary<int, float> lastSameClassLapperCall = new Dictionary<int, float>();

    /// <summary>
    /// Holds the queued position call. pendingComplimentAt is set to the confirmation time, so the
    /// call goes out on the next frame that reaches TrySendPendingCompliment.
    /// </summary>
    private int pendingComplimentVehicleId = -1;
    private int pendingTargetClassPosition = -1;
    private float pendingComplimentAt = -999f;
    private float lastComplimentTime = -999f;

    /// <summary>
    /// This is a two-stage position filter, and -1 means unknown. A new position becomes the
    /// candidate and replaces the confirmed one only after it has held for
    /// positionStabilitySeconds.
    /// </summary>
    private int confirmedClassPosition = -1;
    private int candidateClassPosition = -1;
    private float candidateClassPositionSince = -999f;
    private bool complimentPending;
    private bool pendingPositionGained;

    private RaceContextController raceContext;
    private HyperLapManager hyperLapManager;
    private LMUDataReader lmuDataReader;
    private SessionModeController sessionModeController;

    private float nextCheckTime;
    private bool playerWasInPits;
    /// <summary>
    /// Starts at -999 so the first call is never blocked. For example, 0 - (-999) = 999 is well
    /// above the default cooldown of 20 s.
    /// </summary>
    private float lastGlobalCallTime = -999f;

    private bool previousRaceMode;
    private float nextTrafficDebugLogTime;

    /// <summary>
    /// Shared by the ahead and behind "for position" calls, so it keeps working when the relevant
    /// opponent changes.
    /// </summary>
    private float lastSameClassBattleReminderTime = -999f;
    /// <summary>
    /// Allows one slower-class call per group of traffic. It is re-armed only after no qualifying
    /// slower car has been ahead for slowerTrafficTrainClearSeconds.
    /// </summary>
    private bool slowerTrafficTrainCallSent;
    private float slowerTrafficLastRelevantSeenTime = -999f;

    private void Start()
    {
        // Records the starting mode so that the first Update does not treat it as a mode change.
        // Only raceContext and hyperLapManager are required; Update bails out only when one of
        // those two is missing.
        FindReferences();
        previousRaceMode = IsRaceMode();

        if (raceContext == null)
        {
            Debug.LogError("[RaceBattleRadio] RaceContextController niet gevonden!");
        }
        else
        {
            Debug.Log("[RaceBattleRadio] Connected to RaceContextController.");
        }

        if (hyperLapManager == null)
        {
            Debug.LogError("[RaceBattleRadio] HyperLapManager niet gevonden!");
        }

        if (lmuDataReader == null)
        {
            Debug.LogWarning("[RaceBattleRadio] LMUDataReader niet gevonden.");
        }

        if (sessionModeController == null)
        {
            Debug.LogWarning("[RaceBattleRadio] SessionModeController niet gevonden. LMU session number wordt als fallback gebruikt.");
        }
    }

    private void Update()
    {
        if (!enableBattleRadio)
            return;

        // Missing references are looked up again every frame. A missing reader or session
        // controller is only retried and does not stop the update.
        if (raceContext == null || hyperLapManager == null || lmuDataReader == null || sessionModeController == null)
        {
            FindReferences();
        }

        if (raceContext == null || hyperLapManager == null)
            return;

        bool currentRaceMode = IsRaceMode();
        // A mode switch clears all tracking, because the set of allowed calls differs between race
        // and practice.
        if (currentRaceMode != previousRaceMode)
        {
            HandleSessionModeChanged(currentRaceMode);
            previousRaceMode = currentRaceMode;
        }

        // State is reset only on the frame the player enters the pits. On every later pit frame
        // the method returns early, so no checks run and no queued position call is sent.
        if (suppressBattleRadioInPits && IsPlayerInPitLane())
        {
            if (!playerWasInPits)
            {
                playerWasInPits = true;
                ResetBattleStateForPitLane();

                if (enableDebugLogs)
                {
                    Debug.Log("[RaceBattleRadio] Player entered pitlane - battle/traffic radio suppressed.");
                }
            }

            return;
        }

        // A second reset on pit exit drops anything tracked during the last frame before
        // suppression, so calls start from a clean slate.
        if (playerWasInPits)
        {
            playerWasInPits = false;
            ResetBattleStateAfterPitExit();

            if (enableDebugLogs)
            {
                Debug.Log("[RaceBattleRadio] Player left pitlane - battle/traffic monitoring resumed.");
            }
        }

        // This runs every frame and is not throttled by checkInterval. A call queued during a
        // check therefore goes out on the next frame.
        if (currentRaceMode)
        {
            TrySendPendingCompliment();
        }
        else
        {
            CancelPendingCompliment();
        }

        if (Time.time < nextCheckTime)
            return;

        // The interval has a floor of 0.05 s, so a checkInterval of 0 still gives at most 20
        // checks per second.
        nextCheckTime = Time.time + Mathf.Max(0.05f, checkInterval);

        CheckRaceBattles();
    }

    /// <summary>
    /// For each reference that is still null, the singleton Instance is tried first and then a
    /// scene search. LMUDataReader is found only by the scene search.
    /// </summary>
    private void FindReferences()
    {
        if (raceContext == null)
        {
            raceContext = RaceContextController.Instance;

            if (raceContext == null)
            {
                raceContext = FindFirstObjectByType<RaceContextController>();
            }
        }

        if (hyperLapManager == null)
        {
            hyperLapManager = HyperLapManager.Instance;

            if (hyperLapManager == null)
            {
                hyperLapManager = FindFirstObjectByType<HyperLapManager>();
            }
        }

        if (lmuDataReader == null)
        {
            lmuDataReader = FindFirstObjectByType<LMUDataReader>();
        }

        if (sessionModeController == null)
        {
            sessionModeController = SessionModeController.Instance;

            if (sessionModeController == null)
            {
                sessionModeController = FindFirstObjectByType<SessionModeController>();
            }
        }
    }

    /// <summary>
    /// The session controller takes precedence. As a fallback, LMU session numbers 10 to 13
    /// inclusive count as race. With neither available the result is false, which gives practice
    /// traffic-only behaviour.
    /// </summary>
    private bool IsRaceMode()
    {
        if (sessionModeController != null)
        {
            return sessionModeController.IsRaceMode;
        }

        if (lmuDataReader != null)
        {
            int session = lmuDataReader.LatestScoring.mSession;
            return session >= 10 && session <= 13;
        }

        return false;
    }

    private void HandleSessionModeChanged(bool raceMode)
    {
        // Unlike the pit resets, this also clears the persistent reannounce times and the lapper
        // cooldowns. lastGlobalCallTime and the battle reminder time are kept, so those cooldowns
        // carry across the switch.
        trackedSituations.Clear();
        persistentSituationCallTimes.Clear();
        previousRelationships.Clear();
        suppressBehindUntil.Clear();
        lastSameClassLapperCall.Clear();
        ResetSlowerTrafficTrainState();
        ResetPositionTracking();

        if (enableDebugLogs)
        {
            Debug.Log(
                "[RaceBattleRadio] Session behaviour changed | " +
                (raceMode ? "FULL RACE MODE" : "PRACTICE TRAFFIC-ONLY MODE"));
        }
    }

    /// <summary>
    /// Scans the scoring vehicles and uses the first entry flagged as the player. A missing reader,
    /// an empty list or no player entry all return false, so missing data never suppresses radio.
    /// </summary>
    private bool IsPlayerInPitLane()
    {
        if (lmuDataReader == null)
            return false;

        LMUDataReader.ScoringInfoPublic scoring = lmuDataReader.LatestScoring;

        if (scoring.mVehicles == null || scoring.mVehicles.Length == 0)
            return false;

        for (int i = 0; i < scoring.mVehicles.Length; i++)
        {
            LMUDataReader.VehicleVibeDataFlat vehicle = scoring.mVehicles[i];

            if (vehicle.mIsPlayer == 1)
            {
                return vehicle.mInPits != 0;
            }
        }

        return false;
    }

    /// <summary>
    /// This keeps persistent situation times and lapper cooldowns, so the same car and relationship
    /// is not reannounced right after a stop.
    /// </summary>
    private void ResetBattleStateForPitLane()
    {
        trackedSituations.Clear();
        previousRelationships.Clear();
        suppressBehindUntil.Clear();
        ResetSlowerTrafficTrainState();
        ResetPositionTracking();
    }

    /// <summary>
    /// Clearing the position tracking sets the confirmed position to -1. The first valid position
    /// after the pits is then adopted silently, and places lost during the stop are not reported.
    /// </summary>
    private void ResetBattleStateAfterPitExit()
    {
        trackedSituations.Clear();
        previousRelationships.Clear();
        suppressBehindUntil.Clear();
        ResetSlowerTrafficTrainState();
        ResetPositionTracking();
    }

    /// <summary>
    /// This clears the queue but not lastComplimentTime, so the position-change cooldown still
    /// applies.
    /// </summary>
    private void CancelPendingCompliment()
    {
        complimentPending = false;
        pendingComplimentVehicleId = -1;
        pendingPositionGained = false;
        pendingTargetClassPosition = -1;
        pendingComplimentAt = -999f;
    }

    private void ResetPositionTracking()
    {
        confirmedClassPosition = -1;
        candidateClassPosition = -1;
        candidateClassPositionSince = -999f;
        CancelPendingCompliment();
    }

    private void CheckRaceBattles()
    {
        // Repeats the pit check that Update already made before calling this method.
        if (suppressBattleRadioInPits && IsPlayerInPitLane())
            return;

        IReadOnlyList<OpponentRaceContext> opponents = raceContext.Opponents;
        // With no opponents the method returns before cleanup, so tracked situations are not aged
        // out until opponents appear again.
        if (opponents == null || opponents.Count == 0)
            return;

        bool raceMode = IsRaceMode();

        // Diagnostic logging is intentionally throttled and independent of call cooldowns.
        if (enableTrafficDebugLogs)
        {
            LogTrafficCandidates(opponents, raceMode);
        }

        if (raceMode)
        {
            // Transitions are detected before the fights are evaluated. A pass found in this check
            // therefore mutes "car behind" in the same check.
            DetectOvertakeTransitions(opponents);
            TrackStableClassPosition();
        }
        else
        {
            // Practice never uses overtake or position state, so it is cleared on every check.
            previousRelationships.Clear();
            suppressBehindUntil.Clear();
            ResetPositionTracking();
        }

        // Collects the ids of the candidates considered in this pass. CleanupSituations keeps
        // those ids even if their timestamps are old.
        HashSet<int> seenThisUpdate = new HashSet<int>();

        // Hele race-context voice-logica alleen in Race.
        bool raceBattleRadioAllowed = raceContext.battleRadioAllowed;

        // Race calls need both race mode and battleRadioAllowed. Otherwise evaluation goes
        // straight to traffic.
        if (raceMode && raceBattleRadioAllowed)
        {
            if (enableLappedSameClassWarnings)
            {
                // The lapper has the highest priority; when its call fires, the fight and traffic
                // checks are skipped.
                OpponentRaceContext lapperBehind = GetClosestSameClassLapperBehind(opponents);

                if (lapperBehind != null)
                {
                    seenThisUpdate.Add(lapperBehind.vehicleId);

                    if (TryTriggerSameClassLapper(lapperBehind))
                    {
                        CleanupSituations(seenThisUpdate);
                        return;
                    }
                }
            }

            if (enableSameClassBattles)
            {
                // Defending is checked before attacking. The gap must be reliable and between 0
                // and maximumBattleCallGapSeconds; for example, with 2.5 a gap of 2.6 s is not
                // considered in this pass.
                OpponentRaceContext fightBehind = raceContext.GetClosestFightBehind();

                if (fightBehind != null &&
                    fightBehind.isFightRelevant &&
                    fightBehind.hasReliableTimeGap &&
                    fightBehind.timeGapSeconds >= 0f &&
                    fightBehind.timeGapSeconds <= maximumBattleCallGapSeconds)
                {
                    seenThisUpdate.Add(fightBehind.vehicleId);

                    // While the car is muted, TryTriggerSituation is not called. Its confirmation
                    // timer therefore starts only after the silence ends, and adding the id still
                    // keeps its entry from being cleaned up.
                    if (!IsPostOvertakeBehindSuppressed(fightBehind.vehicleId))
                    {
                        if (TryTriggerSituation(fightBehind))
                        {
                            CleanupSituations(seenThisUpdate);
                            return;
                        }
                    }
                }
            }

            if (enableSameClassBattles)
            {
                OpponentRaceContext fightAhead = raceContext.GetClosestFightAhead();

                if (fightAhead != null &&
                    fightAhead.isFightRelevant &&
                    fightAhead.hasReliableTimeGap &&
                    fightAhead.timeGapSeconds >= 0f &&
                    fightAhead.timeGapSeconds <= maximumBattleCallGapSeconds)
                {
                    seenThisUpdate.Add(fightAhead.vehicleId);

                    if (TryTriggerSituation(fightAhead))
                    {
                        CleanupSituations(seenThisUpdate);
                        return;
                    }
                }
            }
        }

        // Traffic warnings voor andere classes.
        // Practice: faster-class approaching + slower-class ahead.
        if (!raceContext.trafficRadioAllowed)
        {
            CleanupSituations(seenThisUpdate);
            return;
        }

        // Race uses its own flag, off by default, and practice uses the practice flag.
        if ((raceMode ? enableRaceFasterClassWarnings : enablePracticeFasterClassWarnings))
        {
            OpponentRaceContext fasterClassBehind = raceContext.GetClosestFasterClassBehind();

            if (fasterClassBehind != null &&
                fasterClassBehind.isNearby &&
                IsFasterClassWithinWarningDistance(fasterClassBehind))
            {
                seenThisUpdate.Add(fasterClassBehind.vehicleId);

                if (TryTriggerSituation(fasterClassBehind))
                {
                    CleanupSituations(seenThisUpdate);
                    return;
                }
            }
        }

        if ((raceMode ? enableSlowerClassTraffic : enablePracticeSlowerClassWarnings))
        {
            OpponentRaceContext slowerClassAhead = raceContext.GetClosestSlowerClassAhead();
            // When the car is nearby and within slowerClassWarningDistance, the last-seen time is
            // refreshed every check, even after the call for this group was sent. That refresh is
            // what keeps the group from re-arming.
            bool trainTrafficNearby = slowerClassAhead != null &&
                                      slowerClassAhead.isNearby &&
                                      IsSlowerClassWithinWarningDistance(slowerClassAhead);

            if (trainTrafficNearby)
            {
                slowerTrafficLastRelevantSeenTime = Time.time;
                seenThisUpdate.Add(slowerClassAhead.vehicleId);

                // For example, passing a line of slower cars a few seconds apart keeps refreshing
                // the timer, so with the default 15 s only the first car in the line gets a call.
                if (!slowerTrafficTrainCallSent && TryTriggerSituation(slowerClassAhead))
                {
                    slowerTrafficTrainCallSent = true;
                    CleanupSituations(seenThisUpdate);
                    return;
                }
            }

            UpdateSlowerTrafficTrainState(trainTrafficNearby);
        }
        else
        {
            // Turning the warning off also re-arms it, so the next enabled period starts fresh.
            ResetSlowerTrafficTrainState();
        }

        CleanupSituations(seenThisUpdate);
    }

    /// <summary>
    /// A negative signedTrackGap means the car is behind the player. With a range of 180, a gap of
    /// -150 returns true, -200 returns false and +10 returns false. The range has a floor of 1 m.
    /// </summary>
    private bool IsFasterClassWithinWarningDistance(OpponentRaceContext opponent)
    {
        if (opponent == null)
            return false;

        // Approaching means the faster class is behind the player, not merely somewhere behind.
        if (opponent.signedTrackGap >= 0f)
            return false;

        return Mathf.Abs(opponent.signedTrackGap) <= Mathf.Max(1f, fasterClassWarningDistance);
    }

    /// <summary>
    /// A positive gap means the car is ahead. With a range of 180, a gap of 120 returns true and a
    /// gap of 0 returns false.
    /// </summary>
    private bool IsSlowerClassWithinWarningDistance(OpponentRaceContext opponent)
    {
        if (opponent == null)
            return false;

        // Slower class ahead means the signed gap is forward from the player perspective.
        if (opponent.signedTrackGap <= 0f)
            return false;

        return opponent.signedTrackGap <= Mathf.Max(1f, slowerClassWarningDistance);
    }

    /// <summary>
    /// Re-arms only after a call was sent and nothing relevant has been seen for the clear time.
    /// For example, if the last sighting was at t=100 with a clear time of 15, the call is still
    /// blocked at t=114.9 and re-armed from t=115.
    /// </summary>
    private void UpdateSlowerTrafficTrainState(bool relevantTrafficAhead)
    {
        if (relevantTrafficAhead || !slowerTrafficTrainCallSent)
            return;

        float clearSeconds = Mathf.Max(0f, slowerTrafficTrainClearSeconds);
        if (Time.time - slowerTrafficLastRelevantSeenTime < clearSeconds)
            return;

        slowerTrafficTrainCallSent = false;
        slowerTrafficLastRelevantSeenTime = -999f;

        if (enableDebugLogs)
        {
            Debug.Log("[RaceBattleRadio] Slower-class traffic train clear - traffic-ahead call re-armed.");
        }
    }

    private void ResetSlowerTrafficTrainState()
    {
        slowerTrafficTrainCallSent = false;
        slowerTrafficLastRelevantSeenTime = -999f;
    }

    /// <summary>
    /// Throttled to at least 0.5 s, separately from checkInterval. The next log time advances even
    /// when nothing is logged.
    /// </summary>
    private void LogTrafficCandidates(IReadOnlyList<OpponentRaceContext> opponents, bool raceMode)
    {
        if (Time.time < nextTrafficDebugLogTime)
            return;

        nextTrafficDebugLogTime = Time.time + Mathf.Max(0.5f, trafficDebugLogInterval);

        OpponentRaceContext fasterBehind = null;
        OpponentRaceContext slowerAhead = null;
        float bestFasterDistance = float.MaxValue;
        float bestSlowerDistance = float.MaxValue;
        float absoluteLogDistance = Mathf.Max(fasterClassWarningDistance, slowerClassWarningDistance);

        // Picks the closest faster car behind and the closest slower car ahead within their
        // ranges, going by relationship alone. The call path also requires isNearby, so a logged
        // candidate may not lead to a call.
        for (int i = 0; i < opponents.Count; i++)
        {
            OpponentRaceContext opponent = opponents[i];
            if (opponent == null)
                continue;

            float absoluteDistance = Mathf.Abs(opponent.signedTrackGap);
            if (absoluteDistance > absoluteLogDistance)
                continue;

            if (opponent.relationship == OpponentRelationship.FasterClassBehind &&
                IsFasterClassWithinWarningDistance(opponent) &&
                absoluteDistance < bestFasterDistance)
            {
                fasterBehind = opponent;
                bestFasterDistance = absoluteDistance;
            }

            if (opponent.relationship == OpponentRelationship.SlowerClassAhead &&
                IsSlowerClassWithinWarningDistance(opponent) &&
                absoluteDistance < bestSlowerDistance)
            {
                slowerAhead = opponent;
                bestSlowerDistance = absoluteDistance;
            }
        }

        if (fasterBehind == null && slowerAhead == null)
            return;

        string faster =
            fasterBehind != null
                ? $"FasterBehind={fasterBehind.classTier} " +
                  $"ID={fasterBehind.vehicleId} " +
                  $"Gap={fasterBehind.signedTrackGap:F1}m " +
                  $"Nearby={fasterBehind.isNearby}"
                : "FasterBehind=none";

        string slower =
            slowerAhead != null
                ? $"SlowerAhead={slowerAhead.classTier} " +
                  $"ID={slowerAhead.vehicleId} " +
                  $"Gap={slowerAhead.signedTrackGap:F1}m " +
                  $"Nearby={slowerAhead.isNearby}"
                : "SlowerAhead=none";

        Debug.Log(
            "[RaceBattleRadio Traffic] " +
            $"Mode={(raceMode ? "RACE" : "PRACTICE")} | " +
            $"Player={raceContext.playerClassTier} | " +
            $"TrafficAllowed={raceContext.trafficRadioAllowed} | " +
            $"FasterRange={fasterClassWarningDistance:F0}m | " +
            $"SlowerRange={slowerClassWarningDistance:F0}m | " +
            faster + " | " +
            slower);
    }

    /// <summary>
    /// A candidate must have the SameClassLapAhead relationship, be in the same class, be a
    /// positive number of laps ahead and be behind on track within sameClassLapperWarningDistance.
    /// For example, with gaps of -40 and -70 and a range of 90, the car at -40 is chosen, and a car
    /// at -95 is skipped.
    /// </summary>
    private OpponentRaceContext GetClosestSameClassLapperBehind(IReadOnlyList<OpponentRaceContext> opponents)
    {
        if (!IsRaceMode())
            return null;

        OpponentRaceContext closest = null;
        float closestDistance = float.MaxValue;

        for (int i = 0; i < opponents.Count; i++)
        {
            OpponentRaceContext opponent = opponents[i];

            if (opponent.relationship != OpponentRelationship.SameClassLapAhead)
                continue;

            if (!opponent.sameClass)
                continue;

            if (opponent.lapDifference <= 0)
                continue;

            if (opponent.signedTrackGap >= 0f)
                continue;

            float distance = -opponent.signedTrackGap;

            if (distance > sameClassLapperWarningDistance)
                continue;

            if (distance < closestDistance)
            {
                closest = opponent;
                closestDistance = distance;
            }
        }

        return closest;
    }

    /// <summary>
    /// This path skips the confirmation delay and fires as soon as the per-vehicle and global
    /// cooldowns allow. It stamps only lapper and global times and sends straight to
    /// HyperLapManager without RadioPriorityManager.
    /// </summary>
    private bool TryTriggerSameClassLapper(OpponentRaceContext opponent)
    {
        if (!IsRaceMode())
            return false;

        if (!raceContext.battleRadioAllowed)
            return false;

        if (suppressBattleRadioInPits && IsPlayerInPitLane())
            return false;

        if (lastSameClassLapperCall.TryGetValue(opponent.vehicleId, out float lastCallTime))
        {
            if (Time.time - lastCallTime < sameClassLapperCooldownSeconds)
                return false;
        }

        if (Time.time - lastGlobalCallTime < globalRadioCooldown)
            return false;

        lastSameClassLapperCall[opponent.vehicleId] = Time.time;
        lastGlobalCallTime = Time.time;

        if (enableDebugLogs)
        {
            Debug.Log(
                "[RaceBattleRadio] SAME-CLASS LAPPER | " +
                $"Vehicle={opponent.vehicleId} | " +
                $"Distance={Mathf.Abs(opponent.signedTrackGap):F1}m");
        }

        hyperLapManager.TriggerDirectRadioCall("Lapping car behind, don't fight.");
        return true;
    }

    /// <summary>
    /// Compares each car's relationship from the last check with its current one. A change from
    /// same-class ahead to same-class behind on the same lap counts as the player passing that car.
    /// </summary>
    private void DetectOvertakeTransitions(IReadOnlyList<OpponentRaceContext> opponents)
    {
        if (!IsRaceMode())
        {
            previousRelationships.Clear();
            return;
        }

        HashSet<int> currentIds = new HashSet<int>();

        for (int i = 0; i < opponents.Count; i++)
        {
            OpponentRaceContext opponent = opponents[i];

            int vehicleId = opponent.vehicleId;
            currentIds.Add(vehicleId);

            if (previousRelationships.TryGetValue(vehicleId, out OpponentRelationship previousRelationship))
            {
                if (previousRelationship == OpponentRelationship.SameClassForPositionAhead &&
                    opponent.relationship == OpponentRelationship.SameClassForPositionBehind &&
                    opponent.sameClass &&
                    opponent.sameLap)
                {
                    // Confirmed same-lap pass. This can also be an initial spawn,
                    // but initial spawn usually does not include a previous Ahead state.
                    suppressBehindUntil[opponent.vehicleId] =
                        Time.time + Mathf.Max(0f, postOvertakeBehindSilenceSeconds);
                }
            }

            previousRelationships[vehicleId] = opponent.relationship;
        }

        // Stale ids are collected first because removing from a Dictionary while enumerating it
        // throws. A car that drops out for a single check loses its history, so a pass across that
        // gap is not detected.
        List<int> staleIds = new List<int>();

        foreach (KeyValuePair<int, OpponentRelationship> pair in previousRelationships)
        {
            if (!currentIds.Contains(pair.Key))
            {
                staleIds.Add(pair.Key);
            }
        }

        for (int i = 0; i < staleIds.Count; i++)
        {
            int vehicleId = staleIds[i];

            previousRelationships.Remove(vehicleId);
            suppressBehindUntil.Remove(vehicleId);
            lastSameClassLapperCall.Remove(vehicleId);
        }
    }

    /// <summary>
    /// For example, with P5 confirmed, the player moves to P4 at t=10 and to P3 at t=11, which
    /// restarts the timer. If P3 still holds at t=14, P3 is confirmed and one gain call is queued
    /// for both passes.
    /// </summary>
    private void TrackStableClassPosition()
    {
        if (raceContext == null ||
            !raceContext.battleRadioAllowed ||
            IsPlayerInPitLane())
        {
            return;
        }

        int currentPosition = raceContext.playerClassPosition;

        // A zero or negative position means unknown. It is ignored without changing the candidate.
        if (currentPosition <= 0)
            return;

        // The first valid position is adopted as the baseline without a call.
        if (confirmedClassPosition <= 0)
        {
            confirmedClassPosition = currentPosition;
            candidateClassPosition = -1;
            return;
        }

        if (currentPosition == confirmedClassPosition)
        {
            // Player moved between passes but ended up back where they started.
            // No position call should be sent.
            if (candidateClassPosition != -1 || complimentPending)
            {
                candidateClassPosition = -1;
                candidateClassPositionSince = -999f;

                // A pending call is kept only when its target is the current position, which is
                // the call that was just queued.
                if (complimentPending && pendingTargetClassPosition != currentPosition)
                {
                    CancelPendingCompliment();
                }
            }

            return;
        }

        // New position candidate. Reset stability timer on each additional position change.
        if (candidateClassPosition != currentPosition)
        {
            candidateClassPosition = currentPosition;
            candidateClassPositionSince = Time.time;

            // A newly changing position replaces a still-stale previous pending call.
            CancelPendingCompliment();

            if (enableDebugLogs)
            {
                Debug.Log(
                    "[RaceBattleRadio] Position candidate | " +
                    $"From=P{confirmedClassPosition} | " +
                    $"To=P{currentPosition}");
            }

            return;
        }

        // The stability time has a floor of 0.5 s.
        float stableSeconds = Mathf.Max(0.5f, positionStabilitySeconds);

        if (Time.time - candidateClassPositionSince < stableSeconds)
            return;

        bool positionGained = currentPosition < confirmedClassPosition;
        int oldPosition = confirmedClassPosition;

        confirmedClassPosition = currentPosition;
        candidateClassPosition = -1;
        candidateClassPositionSince = -999f;

        // The position is confirmed even inside the cooldown, so it becomes the new baseline; only
        // the call is skipped.
        if (Time.time - lastComplimentTime < positionChangeCooldownSeconds)
            return;

        // Queue one final confirmed position call only.
        complimentPending = true;
        pendingComplimentVehicleId = -1;
        pendingPositionGained = positionGained;
        pendingTargetClassPosition = currentPosition;
        pendingComplimentAt = Time.time;

        if (enableDebugLogs)
        {
            Debug.Log(
                "[RaceBattleRadio] Stable position change | " +
                $"From=P{oldPosition} | " +
                $"To=P{currentPosition} | " +
                $"Direction={(positionGained ? "GAIN" : "LOSS")}");
        }
    }

    /// <summary>
    /// Expired entries are removed here, on the next lookup, rather than by a timer.
    /// </summary>
    private bool IsPostOvertakeBehindSuppressed(int vehicleId)
    {
        if (!suppressBehindUntil.TryGetValue(vehicleId, out float expiresAt))
            return false;

        if (Time.time >= expiresAt)
        {
            suppressBehindUntil.Remove(vehicleId);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Conditions are checked again at send time. The position must still equal the target, and the
    /// pending call is cancelled in the pits or outside race mode.
    /// </summary>
    private void TrySendPendingCompliment()
    {
        if (!complimentPending)
            return;

        if (!IsRaceMode())
        {
            CancelPendingCompliment();
            return;
        }

        if (raceContext == null || hyperLapManager == null)
            return;

        if (suppressBattleRadioInPits && IsPlayerInPitLane())
        {
            CancelPendingCompliment();
            return;
        }

        // pendingComplimentAt equals the queue time, so this passes on the first frame after
        // queueing.
        if (Time.time < pendingComplimentAt)
            return;

        if (raceContext.playerClassPosition <= 0 ||
            raceContext.playerClassPosition != pendingTargetClassPosition)
        {
            if (enableDebugLogs)
            {
                Debug.Log(
                    "[RaceBattleRadio] Position change was not stable - call cancelled.");
            }

            CancelPendingCompliment();
            return;
        }

        // Target exactly the stabilized living value.
        // No constructed "you were X, now Y" followup, no separate pass messages.
        int confirmedPosition = pendingTargetClassPosition;
        bool positionGained = pendingPositionGained;
        string message = BuildPositionChangeMessage(positionGained, confirmedPosition);

        RadioPriorityManager priorityManager = RadioPriorityManager.Instance;

        if (priorityManager != null)
        {
            if (enableDebugLogs)
            {
                Debug.Log(
                    "[RaceBattleRadio] Submitting position call | " +
                    $"Source={(positionGained ? "POSITION_GAINED" : "POSITION_LOST")} | " +
                    $"Target=P{confirmedPosition} | " +
                    $"Text=\"{message}\"");
            }

            // Sent as Important, with a callback that checks the target position again. The
            // priority manager can use it to drop the call if the position has changed before
            // playback.
            priorityManager.RequestDirectCall(
                message,
                RadioPriority.Important,
                positionGained ? "POSITION_GAINED" : "POSITION_LOST",
                () => IsPendingPositionStillValid(confirmedPosition));
        }
        else
        {
            hyperLapManager.TriggerDirectRadioCall(message);
        }

        // Stamping the global time as well means a position call also holds back battle and
        // traffic calls for globalRadioCooldown, even though this method does not check that
        // cooldown itself.
        lastComplimentTime = Time.time;
        lastGlobalCallTime = Time.time;

        CancelPendingCompliment();
    }

    /// <summary>
    /// Finds the context for a vehicle id by a linear search of the current opponents and returns
    /// null when there is no match.
    /// </summary>
    private OpponentRaceContext FindOpponentContext(int vehicleId)
    {
        if (raceContext == null)
            return null;

        IReadOnlyList<OpponentRaceContext> opponents = raceContext.Opponents;

        for (int i = 0; i < opponents.Count; i++)
        {
            if (opponents[i].vehicleId == vehicleId)
                return opponents[i];
        }

        return null;
    }

    /// <summary>
    /// Used as the validity callback for position calls. It returns false if the mode changed, the
    /// class position moved away from the target or the player is in the pits.
    /// </summary>
    private bool IsPendingPositionStillValid(int targetPosition)
    {
        if (!IsRaceMode())
            return false;

        if (raceContext == null)
            return false;

        if (raceContext.playerClassPosition != targetPosition)
            return false;

        if (IsPlayerInPitLane())
            return false;

        return true;
    }

    private string BuildPositionChangeMessage(bool positionGained, int position)
    {
        if (!positionGained)
        {
            return $"We lost the position. You're P{position}. Stay with them.";
        }

        // The integer overload of Random.Range excludes its upper bound, so indices 0, 1 and 2
        // each pick one of the three gain lines. A loss always uses the single fixed line.
        int randomIndex = UnityEngine.Random.Range(0, 3);

        if (randomIndex == 0)
            return $"Nice move. That's P{position}.";

        if (randomIndex == 1)
            return $"Good pass. You're up to P{position}.";

        return $"Well done. That's P{position}.";
    }

    /// <summary>
    /// A situation must be seen with the same relationship on checks at least
    /// situationConfirmSeconds apart. For example, first seen at t=10.0 with the default 1.5 s, it
    /// can fire from t=11.5 onward. Before the call it then has to pass the global, per-opponent,
    /// shared battle reminder and persistent cooldowns in that order.
    /// </summary>
    private bool TryTriggerSituation(OpponentRaceContext opponent)
    {
        if (opponent == null)
            return false;

        if (suppressBattleRadioInPits && IsPlayerInPitLane())
            return false;

        bool raceMode = IsRaceMode();

        if (!raceMode && !IsPracticeAllowedRelationship(opponent.relationship))
        {
            return false;
        }

        int vehicleId = opponent.vehicleId;

        // The first sighting only starts the confirmation timer. TrackedSituation is a reference
        // type, so changes to the object returned by TryGetValue update the stored entry.
        if (!trackedSituations.TryGetValue(vehicleId, out TrackedSituation tracked))
        {
            tracked = new TrackedSituation
            {
                vehicleId = vehicleId,
                relationship = opponent.relationship,
                firstSeenTime = Time.time,
                lastSeenTime = Time.time,
                lastCallTime = -999f,
                callSent = false
            };

            trackedSituations.Add(vehicleId, tracked);
            return false;
        }

        // A changed relationship counts as a new situation, so confirmation restarts and a call
        // becomes possible again.
        if (tracked.relationship != opponent.relationship)
        {
            tracked.relationship = opponent.relationship;
            tracked.firstSeenTime = Time.time;
            tracked.lastSeenTime = Time.time;
            tracked.callSent = false;
            return false;
        }

        tracked.lastSeenTime = Time.time;

        float confirmedFor = Time.time - tracked.firstSeenTime;

        if (confirmedFor < situationConfirmSeconds)
            return false;

        // Only one call is made per tracked situation, until the relationship changes or the entry
        // is dropped and recreated.
        if (tracked.callSent)
            return false;

        if (Time.time - lastGlobalCallTime < globalRadioCooldown)
            return false;

        // A recreated entry starts with lastCallTime at -999, so after cleanup only the persistent
        // key below prevents an early repeat.
        if (Time.time - tracked.lastCallTime < opponentCooldown)
            return false;

        bool sameClassBattleSituation =
            opponent.relationship == OpponentRelationship.SameClassForPositionAhead ||
            opponent.relationship == OpponentRelationship.SameClassForPositionBehind;

        // Deze reminder hoort bij wie je direct moet verdedigen/aanvallen, niet bij een
        // specifieke persoon. Daarom delen "car ahead, for position" en "car behind, for position"
        // dezelfde reminder-cooldown. Dit voorkomt snelle ahead->behind->ahead loops.
        if (sameClassBattleSituation &&
            Time.time - lastSameClassBattleReminderTime < sameClassBattleReminderCooldownSeconds)
        {
            return false;
        }

        // Anti-yo-yo cooldown: dezelfde auto + exact dezelfde relatie.
        string persistentKey = BuildPersistentSituationKey(opponent.vehicleId, opponent.relationship);

        if (persistentSituationCallTimes.TryGetValue(persistentKey, out float lastPersistentCallTime) &&
            Time.time - lastPersistentCallTime < sameSituationReannounceSeconds)
        {
            return false;
        }

        // All cooldown stamps are written before SendBattleCall, which can still decline to speak
        // based on its own checks.
        tracked.callSent = true;
        tracked.lastCallTime = Time.time;
        lastGlobalCallTime = Time.time;
        persistentSituationCallTimes[persistentKey] = Time.time;

        if (sameClassBattleSituation)
        {
            lastSameClassBattleReminderTime = Time.time;
        }

        SendBattleCall(opponent);
        return true;
    }

    private string BuildPersistentSituationKey(int vehicleId, OpponentRelationship relationship)
    {
        // Combines the id and the numeric enum value. For example, vehicle 12 with relationship
        // value 3 gives "12:3".
        return vehicleId + ":" + ((int)relationship);
    }

    /// <summary>
    /// Practice allows only the two other-class traffic relationships.
    /// </summary>
    private bool IsPracticeAllowedRelationship(OpponentRelationship relationship)
    {
        return relationship == OpponentRelationship.FasterClassBehind ||
               relationship == OpponentRelationship.SlowerClassAhead;
    }

    /// <summary>
    /// Normal priority with no validity callback, and HyperLapManager as the fallback. If neither
    /// exists, the line is silently dropped.
    /// </summary>
    private void RequestBattleDirectCall(string text, string source)
    {
        RadioPriorityManager priorityManager = RadioPriorityManager.Instance;

        if (priorityManager != null)
        {
            priorityManager.RequestDirectCall(text, RadioPriority.Normal, source, null);
            return;
        }

        if (hyperLapManager != null)
        {
            hyperLapManager.TriggerDirectRadioCall(text);
        }
    }

    /// <summary>
    /// The pit, mode and range checks are repeated at send time. The "for position" lines go
    /// through the priority manager, while traffic and lap lines go straight to HyperLapManager.
    /// </summary>
    private void SendBattleCall(OpponentRaceContext opponent)
    {
        if (suppressBattleRadioInPits && IsPlayerInPitLane())
            return;

        bool raceMode = IsRaceMode();

        if (!raceMode && !IsPracticeAllowedRelationship(opponent.relationship))
            return;

        if (opponent.relationship == OpponentRelationship.FasterClassBehind &&
            !IsFasterClassWithinWarningDistance(opponent))
        {
            return;
        }

        if (opponent.relationship == OpponentRelationship.SlowerClassAhead &&
            !IsSlowerClassWithinWarningDistance(opponent))
        {
            return;
        }

        if (enableDebugLogs)
        {
            Debug.Log(
                "[RaceBattleRadio CALL] " +
                $"Mode={(raceMode ? "RACE" : "PRACTICE")} | " +
                $"PlayerClass={raceContext.playerClassTier} | " +
                $"OpponentClass={opponent.classTier} | " +
                $"Relation={opponent.relationship} | " +
                $"TrackGap={opponent.signedTrackGap:F1}m");
        }

        if (raceMode && opponent.relationship == OpponentRelationship.SameClassForPositionAhead)
        {
            RequestBattleDirectCall("Car ahead, for position.", "BATTLE_POSITION_AHEAD");
        }
        else if (raceMode && opponent.relationship == OpponentRelationship.SameClassForPositionBehind)
        {
            RequestBattleDirectCall("Car behind, for position.", "BATTLE_POSITION_BEHIND");
        }
        else if (opponent.relationship == OpponentRelationship.FasterClassBehind)
        {
            string faster = GetFriendlyClassName(opponent);

            // The "car" fallback from GetFriendlyClassName switches to generic wording instead of
            // naming a class.
            if (faster == "car")
            {
                hyperLapManager.TriggerDirectRadioCall("Faster car approaching.");
            }
            else
            {
                hyperLapManager.TriggerDirectRadioCall("Faster " + faster + " approaching.");
            }
        }
        else if (opponent.relationship == OpponentRelationship.SlowerClassAhead)
        {
            string slower = GetFriendlyClassName(opponent);

            if (slower == "car")
            {
                hyperLapManager.TriggerDirectRadioCall("Slower car ahead.");
            }
            else
            {
                hyperLapManager.TriggerDirectRadioCall(slower + " traffic ahead.");
            }
        }
        else if (raceMode && opponent.relationship == OpponentRelationship.SameClassLapAhead)
        {
            hyperLapManager.TriggerDirectRadioCall("Not for position, don't fight.");
        }
        else if (raceMode && opponent.relationship == OpponentRelationship.SameClassLapBehind)
        {
            hyperLapManager.TriggerDirectRadioCall("Lapped car, not for position.");
        }
    }

    /// <summary>
    /// Maps the four listed tiers to display names, and any other tier returns "car".
    /// </summary>
    private string GetFriendlyClassName(OpponentRaceContext opponent)
    {
        switch (opponent.classTier)
        {
            case RaceClassTier.Hypercar:
                return "Hypercar";

            case RaceClassTier.LMP2:
                return "LMP2";

            case RaceClassTier.LMP3:
                return "LMP3";

            case RaceClassTier.GT3:
                return "GT3";

            default:
                return "car";
        }
    }

    /// <summary>
    /// Gives a 3 s grace period. An entry missing from this pass survives until its lastSeenTime is
    /// more than 3 s old, so brief tracking gaps do not restart confirmation. Removal is done after
    /// the loop, as changing the dictionary during enumeration would throw.
    /// </summary>
    private void CleanupSituations(HashSet<int> seenThisUpdate)
    {
        if (trackedSituations.Count == 0)
            return;

        List<int> toRemove = new List<int>();

        foreach (KeyValuePair<int, TrackedSituation> pair in trackedSituations)
        {
            bool missingTooLong =
                !seenThisUpdate.Contains(pair.Key) &&
                Time.time - pair.Value.lastSeenTime > 3f;

            if (missingTooLong)
            {
                toRemove.Add(pair.Key);
            }
        }

        for (int i = 0; i < toRemove.Count; i++)
        {
            trackedSituations.Remove(toRemove[i]);
        }
    }

    /// <summary>
    /// Restarts the confirmation timer for every tracked entry that has not yet produced a call,
    /// while keeping entries that already called.
    /// </summary>
    private void ResetUnconfirmedSituations()
    {
        foreach (KeyValuePair<int, TrackedSituation> pair in trackedSituations)
        {
            if (!pair.Value.callSent)
            {
                pair.Value.firstSeenTime = Time.time;
            }
        }
    }

    /// <summary>
    /// A class rather than a struct, so entries can be changed in place through the dictionary.
    /// </summary>
    private class TrackedSituation
    {
        public int vehicleId;
        public OpponentRelationship relationship;

        public float firstSeenTime;
        public float lastSeenTime;
        public float lastCallTime;

        public bool callSent;
    }
}
