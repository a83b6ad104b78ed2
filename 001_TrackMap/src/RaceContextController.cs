/*
 * Turns the latest LMU scoring snapshot into race context for the player and for each other car
 * with a positive ID, throttled to updateInterval and exposed through a scene-wide singleton. Each
 * update finds the player row, fills the player and session fields and rebuilds the opponent list
 * with one OpponentRaceContext per car. It then computes the dense-pack count, the battle and
 * traffic radio gates, and finally each opponent's radio relevance; the order matters because each
 * step reads what the previous one wrote. Missing vehicle rows or no player row wipe the context
 * instead. The public Get queries scan the current list, so their answers change only after the
 * next update.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RaceContextController : MonoBehaviour
{
    public static RaceContextController Instance { get; private set; }

    /// <summary>
    /// Returns the same list instance that each update clears and refills with new context objects,
    /// so a held entry keeps describing the update it came from.
    /// </summary>
    public IReadOnlyList<OpponentRaceContext> Opponents => opponents;

    /// <summary>
    /// Update clamps the interval to at least 0.02 s, so zero or negative values still mean at most
    /// one recalculation per 0.02 s.
    /// </summary>
    [Header("Context Settings")]
    [Tooltip("Hoe vaak racecontext opnieuw wordt berekend. 0.10 = 10x per seconde.")]
    public float updateInterval = 0.10f;

    [Tooltip("Tijdgap waaronder een auto als nearby geldt.")]
    public float nearbyGapSeconds = 6.0f;

    [Tooltip("Tijdgap waaronder de directe same-class opponent echt als battle relevant geldt.")]
    public float fightRelevantGapSeconds = 4.0f;

    /// <summary>
    /// The traffic distance is only used for cars of a faster or slower known class, and
    /// BuildOpponentContext raises it to at least 10 m.
    /// </summary>
    [Header("Multiclass Traffic")]
    [Tooltip("Afstand waarop een multiclass auto als nearby geldt wanneer LMU geen betrouwbare tijdgap beschikbaar heeft. Dit is vooral belangrijk in Practice.")]
    public float nearbyTrafficDistanceMeters = 250.0f;

    /// <summary>
    /// Within plus or minus this distance neither isAhead nor isBehind is set; a negative value is
    /// treated as zero.
    /// </summary>
    [Tooltip("Kleine dead-zone rond 0 meter zodat ahead/behind niet razendsnel heen en weer springt tijdens het daadwerkelijke passeren.")]
    public float trafficDirectionDeadZoneMeters = 2.0f;

    /// <summary>
    /// UpdateBattleRadioEligibility checks race session first, then green flag, then completed
    /// laps, then dense pack, and the first failing gate supplies radioSuppressionReason.
    /// </summary>
    [Header("Radio Safety")]
    [Tooltip("Battle-radio pas toestaan nadat zoveel rondes zijn voltooid. 1 = vanaf ronde 2.")]
    public int minimumCompletedLapsForRadio = 1;

    [Tooltip("Battle-radio alleen toestaan bij green flag.")]
    public bool requireGreenFlag = true;

    [Tooltip("Battle-radio alleen tijdens een echte race-session.")]
    public bool requireRaceSession = true;

    [Tooltip("Auto's binnen deze tijdgap tellen mee als deel van dezelfde groep.")]
    public float densePackGapSeconds = 2.5f;

    /// <summary>
    /// Compared with &gt;=, so with the default 4 the gate trips when four or more opponents have a
    /// reliable time gap within densePackGapSeconds.
    /// </summary>
    [Tooltip("Vanaf zoveel andere auto's binnen Dense Pack Gap wordt battle-radio tijdelijk onderdrukt.")]
    public int densePackCarCount = 4;

    [Tooltip("Battle-radio onderdrukken midden in een grote groep.")]
    public bool suppressRadioInDensePack = true;

    /// <summary>
    /// Traffic radio ignores requireRaceSession; it only rejects session codes outside 0 to 13, a
    /// non-green phase when this flag is set, and scoring that is not realtime.
    /// </summary>
    [Header("Traffic Radio Safety")]
    [Tooltip("Multiclass traffic calls alleen toestaan wanneer LMU de baan als green/realtime beschouwt.")]
    public bool requireGreenForTraffic = true;

    [Header("Debug")]
    public bool enableDebugLogs = true;

    /// <summary>
    /// Printing also needs enableDebugLogs, but the last logged class is recorded even when logs
    /// are off, so switching them on later prints nothing until the class changes again.
    /// </summary>
    [Tooltip("Log class-detectie wanneer de player class verandert.")]
    public bool logPlayerClass = true;

    /// <summary>
    /// Overwritten on every successful update, so inspector edits to these fields have no lasting
    /// effect.
    /// </summary>
    [Header("Player Context")]
    public int playerVehicleId;
    public string playerRawClass = "";
    public RaceClassTier playerClassTier = RaceClassTier.Unknown;

    public int playerOverallPosition;
    public int playerClassPosition;

    public int playerCompletedLaps;
    public float playerLapDistance;
    public float playerTimeBehindLeader;

    [Header("Session Context")]
    public int sessionType;
    public byte gamePhase;
    public bool isRaceSession;
    public bool isGreenFlag;
    public int nearbyPackCarCount;
    public bool isInDensePack;
    public bool battleRadioAllowed;
    public bool trafficRadioAllowed;
    /// <summary>
    /// Kept equal to battleRadioAllowed by UpdateRadioEligibility.
    /// </summary>
    public bool contextRadioAllowed;
    public string radioSuppressionReason = "";
    public string trafficSuppressionReason = "";

    /// <summary>
    /// Serialized so the contexts are visible in the inspector; the list is cleared at the start of
    /// every rebuild.
    /// </summary>
    [Header("Opponent Context")]
    [SerializeField]
    private List<OpponentRaceContext> opponents =
        new List<OpponentRaceContext>();

    private LMUDataReader lmuDataReader;

    /// <summary>
    /// Starts at zero, so the first Update after the reader is found recalculates immediately.
    /// </summary>
    private float nextUpdateTime;

    /// <summary>
    /// These remember what was last printed so class and radio logs fire only on changes instead of
    /// every update.
    /// </summary>
    private string lastLoggedPlayerClass = "";
    private string lastLoggedSuppressionReason = "";
    private string lastLoggedTrafficSuppressionReason = "";

    private bool lastLoggedBattleAllowed;
    private bool lastLoggedTrafficAllowed;

    /// <summary>
    /// The first controller to wake claims Instance; any later one destroys its whole GameObject,
    /// which also removes other components on that object.
    /// </summary>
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
    /// If no reader exists yet, Update keeps retrying the lookup each frame until one appears.
    /// </summary>
    private void Start()
    {
        lmuDataReader =
            FindFirstObjectByType<LMUDataReader>();

        if (lmuDataReader == null)
        {
            Debug.LogError(
                "[RaceContext] LMUDataReader niet gevonden!"
            );

            return;
        }

        Debug.Log(
            "[RaceContext] Connected to LMUDataReader."
        );
    }

    /// <summary>
    /// A frame that finds the reader only stores it and returns, so the first recalculation happens
    /// on a later frame.
    /// </summary>
    private void Update()
    {
        if (lmuDataReader == null)
        {
            lmuDataReader =
                FindFirstObjectByType<LMUDataReader>();

            return;
        }

        if (Time.time < nextUpdateTime)
        {
            return;
        }

        // Schedules from the current time rather than the previous deadline, so a slow frame
        // delays later updates instead of causing a burst of catch-up updates.
        nextUpdateTime =
            Time.time + Mathf.Max(
                0.02f,
                updateInterval
            );

        UpdateRaceContext();
    }

    private void UpdateRaceContext()
    {
        LMUDataReader.ScoringInfoPublic scoring =
            lmuDataReader.LatestScoring;

        // No vehicle rows means no usable session, so ClearInvalidContext drops the old opponents
        // and blocks all radio.
        if (
            scoring.mVehicles == null ||
            scoring.mVehicles.Length == 0
        )
        {
            ClearInvalidContext();
            return;
        }

        int playerArrayIndex =
            FindPlayerIndex(scoring);

        // Without a row flagged as the player nothing relative can be computed, so the same reset
        // applies.
        if (playerArrayIndex < 0)
        {
            ClearInvalidContext();
            return;
        }

        LMUDataReader.VehicleVibeDataFlat player =
            scoring.mVehicles[playerArrayIndex];

        sessionType = scoring.mSession;
        gamePhase = scoring.mGamePhase;

        // This flag only feeds the battle radio gate; traffic radio applies its own wider session
        // check.
        isRaceSession =
            sessionType >= 10 &&
            sessionType <= 13;

        // LMU specifiek: 5 = Green Flag.
        isGreenFlag =
            gamePhase == (byte)LMUDataReader.GamePhase.GreenFlag;

        playerVehicleId =
            player.mID;

        playerRawClass =
            GetVehicleClass(
                player.mVehicleClass
            );

        playerClassTier =
            DetectRaceClass(
                playerRawClass
            );

        playerOverallPosition =
            player.mPlace;

        playerCompletedLaps =
            player.mTotalLaps;

        playerLapDistance =
            (float)player.mLapDist;

        playerTimeBehindLeader =
            (float)player.mTimeBehindLeader;

        // The scoring row only carries the overall place, so class position is found by scanning
        // the whole grid.
        playerClassPosition =
            GetClassPosition(
                scoring,
                player
            );

        if (
            logPlayerClass &&
            playerRawClass != lastLoggedPlayerClass
        )
        {
            lastLoggedPlayerClass =
                playerRawClass;

            if (enableDebugLogs)
            {
                Debug.Log(
                    "[RaceContext] Player | " +
                    "RawClass=\"" +
                    playerRawClass +
                    "\" | " +
                    $"Tier={playerClassTier} | " +
                    $"Overall=P{playerOverallPosition} | " +
                    $"Class=P{playerClassPosition}"
                );
            }
        }

        // Contexts are rebuilt from scratch each time; nothing carries over between updates.
        opponents.Clear();

        for (
            int i = 0;
            i < scoring.mVehicles.Length;
            i++)
        {
            if (i == playerArrayIndex)
            {
                continue;
            }

            LMUDataReader.VehicleVibeDataFlat candidate =
                scoring.mVehicles[i];

            // Rows with a non-positive ID get no context at all.
            if (candidate.mID <= 0)
            {
                continue;
            }

            OpponentRaceContext context =
                BuildOpponentContext(
                    scoring,
                    player,
                    candidate
                );

            opponents.Add(context);
        }

        // Must run after the list is rebuilt because it counts the new time gaps, and before
        // UpdateRadioEligibility, which reads isInDensePack.
        UpdatePackContext();

        UpdateRadioEligibility(
            scoring
        );

        for (
            int i = 0;
            i < opponents.Count;
            i++)
        {
            OpponentRaceContext opponent =
                opponents[i];

            // A battle call is allowed for a close direct class rival, or for a nearby same-class
            // car a lap ahead or behind, which are the only same-class do-not-fight relationships.
            bool allowedBattleCall =
                battleRadioAllowed &&
                (
                    opponent.isFightRelevant ||

                    (
                        opponent.sameClass &&
                        opponent.shouldNotFight &&
                        opponent.isNearby
                    )
                );

            // A traffic call covers a nearby faster class closing from behind or a nearby slower
            // class ahead; isNearby for these cars accepts distance as well as time.
            bool allowedTrafficCall =
                trafficRadioAllowed &&
                opponent.isNearby &&
                (
                    (
                        opponent.isFasterClass &&
                        opponent.isBehind
                    ) ||

                    (
                        opponent.isSlowerClass &&
                        opponent.isAhead
                    )
                );

            // Written after both gates are updated, so relevance reflects this update's gate
            // state.
            opponent.isRadioRelevant =
                allowedBattleCall ||
                allowedTrafficCall;
        }
    }

    /// <summary>
    /// Clears the opponent list and player identity and blocks both gates with one shared reason;
    /// session, phase, pack and leader-gap fields keep their previous values.
    /// </summary>
    private void ClearInvalidContext()
    {
        opponents.Clear();

        playerVehicleId = 0;
        playerRawClass = "";
        playerClassTier = RaceClassTier.Unknown;

        playerOverallPosition = 0;
        playerClassPosition = 0;

        playerCompletedLaps = 0;
        playerLapDistance = 0.0f;

        battleRadioAllowed = false;
        trafficRadioAllowed = false;
        contextRadioAllowed = false;

        radioSuppressionReason = "No valid LMU session";
        trafficSuppressionReason = "No valid LMU session";
    }

    /// <summary>
    /// Direction must be set before DetermineRelationship, and the relationship before shouldFight
    /// and shouldNotFight, because each reads the earlier results; isNearby and isFightRelevant
    /// come last because they need the time gap and relationship.
    /// </summary>
    private OpponentRaceContext BuildOpponentContext(
        LMUDataReader.ScoringInfoPublic scoring,
        LMUDataReader.VehicleVibeDataFlat player,
        LMUDataReader.VehicleVibeDataFlat opponent)
    {
        OpponentRaceContext context =
            new OpponentRaceContext();

        string playerClassName =
            GetVehicleClass(
                player.mVehicleClass
            );

        string opponentClassName =
            GetVehicleClass(
                opponent.mVehicleClass
            );

        RaceClassTier playerTier =
            DetectRaceClass(
                playerClassName
            );

        RaceClassTier opponentTier =
            DetectRaceClass(
                opponentClassName
            );

        context.vehicleId =
            opponent.mID;

        context.rawClassName =
            opponentClassName;

        context.classTier =
            opponentTier;

        // Tiers decide when both are known; otherwise the trimmed raw names must match, so two
        // unrecognised classes with the same name still count as same class.
        context.sameClass =
            AreSameRaceClass(
                playerClassName,
                playerTier,
                opponentClassName,
                opponentTier
            );

        // Both flags need known tiers on both sides, so a car of unknown class gets neither and is
        // judged nearby by time gap alone.
        context.isFasterClass =
            IsFasterClass(
                opponentTier,
                playerTier
            );

        context.isSlowerClass =
            IsSlowerClass(
                opponentTier,
                playerTier
            );

        context.playerOverallPosition =
            player.mPlace;

        context.overallPosition =
            opponent.mPlace;

        // Positive means the opponent is placed behind the player overall, e.g. opponent P7 minus
        // player P4 gives 3.
        context.overallPositionDifference =
            context.overallPosition -
            context.playerOverallPosition;

        // Both class positions are recomputed here for every opponent, each with a full grid scan.
        context.playerClassPosition =
            GetClassPosition(
                scoring,
                player
            );

        context.classPosition =
            GetClassPosition(
                scoring,
                opponent
            );

        context.classPositionDifference =
            context.classPosition -
            context.playerClassPosition;

        // Signed metres of total race distance, positive when the opponent has covered more.
        context.raceProgressGapMeters =
            GetRaceProgressGapMeters(
                player,
                opponent,
                scoring.mTrackLength
            );

        // The lap difference is derived from that distance, not from the lap counters directly,
        // and is zero under half a lap of separation.
        context.lapDifference =
            GetReliableLapDifference(
                context.raceProgressGapMeters,
                scoring.mTrackLength
            );

        context.sameLap =
            context.lapDifference == 0;

        // Shortest signed distance around the lap, ignoring whole laps; it drives physical
        // ahead/behind and the traffic distance.
        context.signedTrackGap =
            GetSignedTrackGap(
                (float)player.mLapDist,
                (float)opponent.mLapDist,
                scoring.mTrackLength
            );

        context.absoluteTrackGap =
            Mathf.Abs(
                context.signedTrackGap
            );

        // Same-class cars use lap difference and class position before physical position; other
        // classes use physical position only.
        if (context.sameClass)
        {
            DetermineSameClassDirection(
                context,
                player,
                opponent
            );
        }
        else
        {
            DetermineMulticlassDirection(
                context
            );
        }

        float reliableTimeGap;

        // Stays false when the lap counters differ or no gap source is valid, in which case
        // timeGapSeconds becomes -1.
        context.hasReliableTimeGap =
            TryCalculateTimeGap(
                player,
                opponent,
                out reliableTimeGap
            );

        context.timeGapSeconds =
            context.hasReliableTimeGap
                ? reliableTimeGap
                : -1.0f;

        context.relationship =
            DetermineRelationship(
                context
            );

        // This flag does not require positive class positions, but shouldFight does indirectly,
        // since the fight relationships are only returned when both are positive.
        context.isDirectClassRival =
            context.sameClass &&
            context.sameLap &&
            Mathf.Abs(
                context.classPositionDifference
            ) == 1;

        context.shouldFight =
            context.isDirectClassRival &&
            (
                context.relationship ==
                OpponentRelationship.SameClassForPositionAhead
                ||
                context.relationship ==
                OpponentRelationship.SameClassForPositionBehind
            );

        context.shouldNotFight =
            IsDoNotFightRelationship(
                context.relationship
            );

        // Cars of another known class count as nearby by time or by distance, because a time gap
        // exists only when both lap counters match; all other cars need a reliable time gap.
        if (
            context.isFasterClass ||
            context.isSlowerClass)
        {
            bool hasNearbyByTime =
                context.hasReliableTimeGap &&
                context.timeGapSeconds >= 0.0f &&
                context.timeGapSeconds <= nearbyGapSeconds;

            // Example with the default 250 m: a slower-class car 260 m ahead with no time gap is
            // not nearby, one 240 m ahead is.
            bool hasNearbyByDistance =
                context.absoluteTrackGap <=
                Mathf.Max(
                    10.0f,
                    nearbyTrafficDistanceMeters
                );

            context.isNearby =
                hasNearbyByTime ||
                hasNearbyByDistance;
        }
        else
        {
            context.isNearby =
                context.hasReliableTimeGap &&
                context.timeGapSeconds >= 0.0f &&
                context.timeGapSeconds <= nearbyGapSeconds;
        }

        // With the defaults a direct rival 5 s away is nearby (under 6 s) but not fight relevant
        // (over 4 s).
        context.isFightRelevant =
            context.shouldFight &&
            context.hasReliableTimeGap &&
            context.timeGapSeconds >= 0.0f &&
            context.timeGapSeconds <= fightRelevantGapSeconds;

        return context;
    }

    /// <summary>
    /// Decides by lap difference first, then by class position where the lower number is ahead, and
    /// falls back to physical position only when the class positions are equal or either is zero.
    /// </summary>
    private void DetermineSameClassDirection(
        OpponentRaceContext context,
        LMUDataReader.VehicleVibeDataFlat player,
        LMUDataReader.VehicleVibeDataFlat opponent)
    {
        context.isAhead = false;
        context.isBehind = false;

        // Belangrijk:
        // LapDifference gaat niet meer via mTotalLaps.
        // Die is bewezen onstabiel in hot lap / practice.
        //
        // Gebruik de gecorrigeerde raceProgressGapMeters.
        if (context.lapDifference > 0)
        {
            context.isAhead = true;
            return;
        }

        if (context.lapDifference < 0)
        {
            context.isBehind = true;
            return;
        }

        // Zelfde effectieve ronde.
        // Class position is een tweede referentie.
        if (
            context.classPosition > 0 &&
            context.playerClassPosition > 0)
        {
            if (
                context.classPosition <
                context.playerClassPosition)
            {
                context.isAhead = true;
                return;
            }

            if (
                context.classPosition >
                context.playerClassPosition)
            {
                context.isBehind = true;
                return;
            }
        }

        DeterminePhysicalDirection(
            context
        );
    }

    /// <summary>
    /// Cross-class direction ignores positions entirely and comes only from the signed track gap.
    /// </summary>
    private void DetermineMulticlassDirection(
        OpponentRaceContext context)
    {
        // Voor GT3 vs LMP2/Hypercar is physical nearby/ahead/behind
        // vaak belangrijker dan overall position.
        //
        // Kies bewust deze fysieke richting, zodat
        // "Let the faster GT3 by" niet afhangt van
        // onbetrouwbare overall race position in Practice.
        DeterminePhysicalDirection(
            context
        );
    }

    /// <summary>
    /// Example with a 2 m dead zone: a signed gap of 1.5 m sets neither flag, 3 m sets isAhead and
    /// -3 m sets isBehind. Clearing both first stops a context from keeping a stale direction.
    /// </summary>
    private void DeterminePhysicalDirection(
        OpponentRaceContext context)
    {
        context.isAhead = false;
        context.isBehind = false;

        float deadZone =
            Mathf.Max(
                0.0f,
                trafficDirectionDeadZoneMeters
            );

        if (
            context.signedTrackGap >
            deadZone)
        {
            context.isAhead = true;
            return;
        }

        if (
            context.signedTrackGap <
            -deadZone)
        {
            context.isBehind = true;
        }
    }

    /// <summary>
    /// Same-class cars on the same effective lap get a fight relationship only when adjacent in
    /// class position and given a direction; otherwise they return Unknown without reaching the
    /// class checks. Same-class cars on different laps get a lap relationship. Other classes
    /// combine faster or slower with direction, and a car inside the dead zone or of unknown tier
    /// returns Unknown.
    /// </summary>
    private OpponentRelationship DetermineRelationship(
        OpponentRaceContext context)
    {
        if (context.sameClass)
        {
            if (context.sameLap)
            {
                bool validDirectClassRival =
                    context.classPosition > 0 &&
                    context.playerClassPosition > 0 &&
                    Mathf.Abs(
                        context.classPositionDifference
                    ) == 1;

                if (validDirectClassRival)
                {
                    if (context.isAhead)
                    {
                        return
                            OpponentRelationship
                            .SameClassForPositionAhead;
                    }

                    if (context.isBehind)
                    {
                        return
                            OpponentRelationship
                            .SameClassForPositionBehind;
                    }
                }

                return
                    OpponentRelationship.Unknown;
            }

            if (
                context.lapDifference > 0)
            {
                return
                    OpponentRelationship
                    .SameClassLapAhead;
            }

            if (
                context.lapDifference < 0)
            {
                return
                    OpponentRelationship
                    .SameClassLapBehind;
            }
        }

        if (context.isFasterClass)
        {
            if (context.isBehind)
            {
                return
                    OpponentRelationship
                    .FasterClassBehind;
            }

            if (context.isAhead)
            {
                return
                    OpponentRelationship
                    .FasterClassAhead;
            }
        }

        if (context.isSlowerClass)
        {
            if (context.isAhead)
            {
                return
                    OpponentRelationship
                    .SlowerClassAhead;
            }

            if (context.isBehind)
            {
                return
                    OpponentRelationship
                    .SlowerClassBehind;
            }
        }

        return
            OpponentRelationship.Unknown;
    }

    /// <summary>
    /// Cars a lap apart in the same class and faster-class cars behind count as do-not-fight;
    /// SlowerClassAhead is not in this set.
    /// </summary>
    private bool IsDoNotFightRelationship(
        OpponentRelationship relationship)
    {
        switch (relationship)
        {
            case OpponentRelationship.SameClassLapAhead:
            case OpponentRelationship.SameClassLapBehind:
            case OpponentRelationship.FasterClassBehind:
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Tries three sources in order: the player's gap to the car directly ahead, the opponent's gap
    /// when it sits directly behind, then the difference of both leader gaps. Example of the last:
    /// 12.4 s and 15.1 s behind the leader give 2.7 s. Every accepted value is non-negative and
    /// under 120 s.
    /// </summary>
    private bool TryCalculateTimeGap(
        LMUDataReader.VehicleVibeDataFlat player,
        LMUDataReader.VehicleVibeDataFlat opponent,
        out float gapSeconds)
    {
        gapSeconds = -1.0f;

        // Tijdgaps alleen vertrouwen wanneer beide auto's
        // op dezelfde race-ronde staan.
        if (
            player.mTotalLaps !=
            opponent.mTotalLaps)
        {
            return false;
        }

        // Applies only when the opponent's overall place is exactly one better than the player's.
        if (
            player.mPlace > 1 &&
            opponent.mPlace == player.mPlace - 1 &&
            IsValidRaceGap(
                player.mTimeBehindNext
            ))
        {
            gapSeconds =
                (float)System.Math.Abs(
                    player.mTimeBehindNext
                );

            return true;
        }

        // The mirrored case uses the opponent's own gap to the car ahead of it, which is the
        // player.
        if (
            opponent.mPlace > 1 &&
            opponent.mPlace == player.mPlace + 1 &&
            IsValidRaceGap(
                opponent.mTimeBehindNext
            ))
        {
            gapSeconds =
                (float)System.Math.Abs(
                    opponent.mTimeBehindNext
                );

            return true;
        }

        bool playerHasValidLeaderGap =
            IsValidLeaderGapForVehicle(
                player
            );

        bool opponentHasValidLeaderGap =
            IsValidLeaderGapForVehicle(
                opponent
            );

        if (
            playerHasValidLeaderGap &&
            opponentHasValidLeaderGap)
        {
            double calculatedGap =
                System.Math.Abs(
                    player.mTimeBehindLeader -
                    opponent.mTimeBehindLeader
                );

            if (
                !double.IsNaN(calculatedGap) &&
                !double.IsInfinity(calculatedGap) &&
                calculatedGap >= 0.0 &&
                calculatedGap < 120.0)
            {
                gapSeconds =
                    (float)calculatedGap;

                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts finite values from 0 up to but not including 120 s; a negative gap is rejected, not
    /// made absolute.
    /// </summary>
    private bool IsValidRaceGap(
    double value)
    {
        return
            !double.IsNaN(value) &&
            !double.IsInfinity(value) &&
            value >= 0.0 &&
            value < 120.0;
    }

    /// <summary>
    /// Any car other than the leader needs a strictly positive leader gap, so a zero reported for a
    /// trailing car is treated as missing.
    /// </summary>
    private bool IsValidLeaderGapForVehicle(
        LMUDataReader.VehicleVibeDataFlat vehicle)
    {
        if (
            vehicle.mPlace == 1)
        {
            // De leider zelf kan relatief aan zichzelf 0 blijven.
            return true;
        }

        return
            IsValidRaceGap(
                vehicle.mTimeBehindLeader
            ) &&
            vehicle.mTimeBehindLeader > 0.0;
    }

    /// <summary>
    /// Counts same-class cars with a positive, better overall place and adds one. Example: a target
    /// at P7 with same-class cars at P3 and P5 is class P3. Returns 0 when the target's own place
    /// is not positive. Cars sharing the target's ID are skipped, and ties in place do not push it
    /// down.
    /// </summary>
    private int GetClassPosition(
        LMUDataReader.ScoringInfoPublic scoring,
        LMUDataReader.VehicleVibeDataFlat target)
    {
        string targetClassName =
            GetVehicleClass(
                target.mVehicleClass
            );

        RaceClassTier targetTier =
            DetectRaceClass(
                targetClassName
            );

        if (target.mPlace <= 0)
        {
            return 0;
        }

        int position = 1;

        for (
            int i = 0;
            i < scoring.mVehicles.Length;
            i++)
        {
            LMUDataReader.VehicleVibeDataFlat candidate =
                scoring.mVehicles[i];

            if (candidate.mID == target.mID)
            {
                continue;
            }

            string candidateClassName =
                GetVehicleClass(
                    candidate.mVehicleClass
                );

            RaceClassTier candidateTier =
                DetectRaceClass(
                    candidateClassName
                );

            bool sameClass =
                AreSameRaceClass(
                    targetClassName,
                    targetTier,
                    candidateClassName,
                    candidateTier
                );

            if (
                !sameClass ||
                candidate.mPlace <= 0)
            {
                continue;
            }

            if (
                candidate.mPlace <
                target.mPlace)
            {
                position++;
            }
        }

        return position;
    }

    /// <summary>
    /// Gaps are absolute, so cars ahead and behind count alike toward the pack.
    /// </summary>
    private void UpdatePackContext()
    {
        nearbyPackCarCount = 0;

        for (
            int i = 0;
            i < opponents.Count;
            i++)
        {
            OpponentRaceContext opponent =
                opponents[i];

            if (
                opponent.hasReliableTimeGap &&
                opponent.timeGapSeconds >= 0.0f &&
                opponent.timeGapSeconds <= densePackGapSeconds)
            {
                nearbyPackCarCount++;
            }
        }

        isInDensePack =
            nearbyPackCarCount >= densePackCarCount;
    }

    /// <summary>
    /// Battle and traffic gates are computed independently; logging runs last so it sees both final
    /// states.
    /// </summary>
    private void UpdateRadioEligibility(
        LMUDataReader.ScoringInfoPublic scoring)
    {
        UpdateBattleRadioEligibility();
        UpdateTrafficRadioEligibility(scoring);

        // Backwards compatibility zodat eventuele oude
        // inspector-/debugverwijzingen blijven werken.
        contextRadioAllowed =
            battleRadioAllowed;

        LogRadioEligibilityChanges();
    }

    /// <summary>
    /// Starts permissive and returns at the first failing check, so only one reason is reported; a
    /// non-race session under yellow reports Not a race session, not the phase name.
    /// </summary>
    private void UpdateBattleRadioEligibility()
    {
        battleRadioAllowed = true;
        radioSuppressionReason = "";

        if (
            requireRaceSession &&
            !isRaceSession)
        {
            battleRadioAllowed = false;
            radioSuppressionReason =
                "Not a race session";

            return;
        }

        if (
            requireGreenFlag &&
            !isGreenFlag)
        {
            battleRadioAllowed = false;

            radioSuppressionReason =
                GetGamePhaseName(
                    gamePhase
                );

            return;
        }

        if (
            playerCompletedLaps <
            minimumCompletedLapsForRadio)
        {
            battleRadioAllowed = false;
            radioSuppressionReason =
                "First race lap";

            return;
        }

        if (
            suppressRadioInDensePack &&
            isInDensePack)
        {
            battleRadioAllowed = false;

            radioSuppressionReason =
                $"Dense pack " +
                $"({nearbyPackCarCount} nearby cars)";

            return;
        }
    }

    /// <summary>
    /// Also starts permissive; the realtime flag is checked last and read from the snapshot passed
    /// in.
    /// </summary>
    private void UpdateTrafficRadioEligibility(
        LMUDataReader.ScoringInfoPublic scoring)
    {
        trafficRadioAllowed = true;
        trafficSuppressionReason = "";

        // Unknown session type wordt streng behandeld.
        if (
            sessionType < 0 ||
            sessionType > 13)
        {
            trafficRadioAllowed = false;
            trafficSuppressionReason =
                "No valid session";

            return;
        }

        if (
            requireGreenForTraffic &&
            !isGreenFlag)
        {
            trafficRadioAllowed = false;

            trafficSuppressionReason =
                GetGamePhaseName(
                    gamePhase
                );

            return;
        }

        if (!scoring.mInRealtime)
        {
            trafficRadioAllowed = false;
            trafficSuppressionReason =
                "Not realtime";

            return;
        }
    }

    /// <summary>
    /// Prints one line only when any of the four radio values differs from the last printed ones;
    /// the remembered values update only while debug logs are enabled.
    /// </summary>
    private void LogRadioEligibilityChanges()
    {
        if (!enableDebugLogs)
        {
            return;
        }

        if (
            battleRadioAllowed ==
                lastLoggedBattleAllowed &&

            trafficRadioAllowed ==
                lastLoggedTrafficAllowed &&

            radioSuppressionReason ==
                lastLoggedSuppressionReason &&

            trafficSuppressionReason ==
                lastLoggedTrafficSuppressionReason)
        {
            return;
        }

        lastLoggedBattleAllowed =
            battleRadioAllowed;

        lastLoggedTrafficAllowed =
            trafficRadioAllowed;

        lastLoggedSuppressionReason =
            radioSuppressionReason;

        lastLoggedTrafficSuppressionReason =
            trafficSuppressionReason;

        Debug.Log(
            "[RaceContext Radio] " +
            $"BattleAllowed={battleRadioAllowed} | " +
            $"BattleReason=\"{radioSuppressionReason}\" | " +
            $"TrafficAllowed={trafficRadioAllowed} | " +
            $"TrafficReason=\"{trafficSuppressionReason}\" | " +
            $"Session={sessionType} | " +
            $"Phase={gamePhase} | " +
            $"Realtime=" +
            $"{(lmuDataReader != null ? lmuDataReader.LatestScoring.mInRealtime : false)} | " +
            $"CompletedLaps={playerCompletedLaps} | " +
            $"PackCars={nearbyPackCarCount}"
        );
    }

    /// <summary>
    /// Gives the text used as a suppression reason; unlisted phase codes map to a generic label.
    /// </summary>
    private string GetGamePhaseName(
        byte phase)
    {
        switch (phase)
        {
            case (byte)LMUDataReader.GamePhase.BeforeSession:
                return "Before session";

            case (byte)LMUDataReader.GamePhase.Reconnaissance:
                return "Reconnaissance";

            case (byte)LMUDataReader.GamePhase.GridWalk:
                return "Grid walk";

            case (byte)LMUDataReader.GamePhase.FormationLap:
                return "Formation lap";

            case (byte)LMUDataReader.GamePhase.StartingLights:
                return "Starting lights";

            case (byte)LMUDataReader.GamePhase.GreenFlag:
                return "Green flag";

            case (byte)LMUDataReader.GamePhase.FullCourseYellow:
                return "Full course yellow";

            case (byte)LMUDataReader.GamePhase.SessionStopped:
                return "Session stopped";

            case (byte)LMUDataReader.GamePhase.SessionOver:
                return "Session over";

            case (byte)LMUDataReader.GamePhase.Paused:
                return "Paused";

            default:
                return "Unknown game phase";
        }
    }

    /// <summary>
    /// Fight queries require a direct class rival and rank by time gap; the traffic queries below
    /// rank nearby cars by track distance.
    /// </summary>
    public OpponentRaceContext GetClosestFightAhead()
    {
        return GetBestOpponent(
            OpponentRelationship.SameClassForPositionAhead,
            true,
            false
        );
    }

    public OpponentRaceContext GetClosestFightBehind()
    {
        return GetBestOpponent(
            OpponentRelationship.SameClassForPositionBehind,
            true,
            false
        );
    }

    public OpponentRaceContext GetClosestFasterClassBehind()
    {
        return GetBestOpponent(
            OpponentRelationship.FasterClassBehind,
            false,
            true
        );
    }

    public OpponentRaceContext GetClosestSlowerClassAhead()
    {
        return GetBestOpponent(
            OpponentRelationship.SlowerClassAhead,
            false,
            true
        );
    }

    /// <summary>
    /// Filters by relationship and, if asked, direct-rival status, then keeps the smallest score.
    /// Traffic searches score nearby cars by absolute track gap; other searches skip cars without a
    /// reliable gap and score by time. Strict less-than keeps the first of equal scores, and null
    /// means no match.
    /// </summary>
    private OpponentRaceContext GetBestOpponent(
    OpponentRelationship wantedRelationship,
    bool requireDirectClassRival,
    bool trafficSearch)
    {
        OpponentRaceContext best = null;
        float bestGap = float.MaxValue;

        for (
            int i = 0;
            i < opponents.Count;
            i++)
        {
            OpponentRaceContext context =
                opponents[i];

            if (
                context.relationship !=
                wantedRelationship)
            {
                continue;
            }

            if (
                requireDirectClassRival &&
                !context.isDirectClassRival)
            {
                continue;
            }

            if (trafficSearch)
            {
                if (!context.isNearby)
                {
                    continue;
                }

                float distanceScore =
                    context.absoluteTrackGap;

                if (
                    distanceScore < bestGap)
                {
                    bestGap = distanceScore;
                    best = context;
                }

                continue;
            }

            if (
                !context.hasReliableTimeGap)
            {
                continue;
            }

            if (
                context.timeGapSeconds <
                bestGap)
            {
                bestGap =
                    context.timeGapSeconds;

                best = context;
            }
        }

        return best;
    }

    /// <summary>
    /// Returns the first row whose player flag equals 1, or -1 when none does.
    /// </summary>
    private int FindPlayerIndex(
        LMUDataReader.ScoringInfoPublic scoring)
    {
        if (scoring.mVehicles == null)
        {
            return -1;
        }

        for (
            int i = 0;
            i < scoring.mVehicles.Length;
            i++)
        {
            if (
                scoring.mVehicles[i].mIsPlayer
                == 1)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Matches substrings on the trimmed upper-case name, testing the Hypercar, LMP2, LMP3 and GT3
    /// groups in that order so the first hit wins; "lmp2 pro" becomes LMP2. Trimming means a name
    /// ending in GT cannot match the "GT " test.
    /// </summary>
    private RaceClassTier DetectRaceClass(
        string vehicleClass)
    {
        if (
            string.IsNullOrWhiteSpace(
                vehicleClass
            ))
        {
            return RaceClassTier.Unknown;
        }

        string normalized =
            vehicleClass
                .Trim()
                .ToUpperInvariant();

        // Belangrijk:
        // Controleer Hypercar vóór LMP/GT.
        // In LMU kan de class anders "LMDH" heten,
        // en dat is inhoudelijk gewoon Hypercar.
        if (
            normalized.Contains(
                "HYPERCAR"
            ) ||
            normalized.Contains(
                "HYPER CAR"
            ) ||
            normalized.Contains(
                "HYPER"
            ) ||
            normalized.Contains(
                "LMDH"
            ) ||
            normalized.Contains(
                "LMDH"
            ) ||
            normalized.Contains(
                "LMH"
            ))
        {
            return RaceClassTier.Hypercar;
        }

        if (
            normalized.Contains(
                "LMP2"
            ) ||
            normalized.Contains(
                "LMP 2"
            ))
        {
            return RaceClassTier.LMP2;
        }

        if (
            normalized.Contains(
                "LMP3"
            ) ||
            normalized.Contains(
                "LMP 3"
            ))
        {
            return RaceClassTier.LMP3;
        }

        if (
            normalized.Contains(
                "LMGT3"
            ) ||
            normalized.Contains(
                "LM GT3"
            ) ||
            normalized.Contains(
                "GT3"
            ) ||
            normalized.Contains(
                "GTE"
            ) ||
            normalized.Contains(
                "GT "
            ))
        {
            return RaceClassTier.GT3;
        }

        return RaceClassTier.Unknown;
    }

    /// <summary>
    /// Example: "LMP2" and "LMP2 Pro" match by tier, while two different unrecognised names do not.
    /// </summary>
    private bool AreSameRaceClass(
        string playerClassName,
        RaceClassTier playerTier,
        string opponentClassName,
        RaceClassTier opponentTier)
    {
        if (
            playerTier != RaceClassTier.Unknown &&
            opponentTier != RaceClassTier.Unknown)
        {
            return playerTier == opponentTier;
        }

        if (
            string.IsNullOrWhiteSpace(
                playerClassName
            ) ||
            string.IsNullOrWhiteSpace(
                opponentClassName
            ))
        {
            return false;
        }

        return string.Equals(
            playerClassName.Trim(),
            opponentClassName.Trim(),
            StringComparison.OrdinalIgnoreCase
        );
    }

    /// <summary>
    /// Relies on RaceClassTier being ordered so that a larger value is a faster class.
    /// </summary>
    private bool IsFasterClass(
        RaceClassTier opponent,
        RaceClassTier player)
    {
        if (
            opponent == RaceClassTier.Unknown ||
            player == RaceClassTier.Unknown)
        {
            return false;
        }

        return opponent > player;
    }

    private bool IsSlowerClass(
        RaceClassTier opponent,
        RaceClassTier player)
    {
        if (
            opponent == RaceClassTier.Unknown ||
            player == RaceClassTier.Unknown)
        {
            return false;
        }

        return opponent < player;
    }

    /// <summary>
    /// Example on a 5000 m track: player with 3 laps at 100 m (15100 m) and opponent with 2 laps at
    /// 4900 m (14900 m) give -200 m. Track lengths of 500 m or less, or non-finite ones, yield 0.
    /// </summary>
    private float GetRaceProgressGapMeters(
        LMUDataReader.VehicleVibeDataFlat player,
        LMUDataReader.VehicleVibeDataFlat opponent,
        float trackLength)
    {
        if (
            trackLength <= 500.0f ||
            float.IsNaN(trackLength) ||
            float.IsInfinity(trackLength))
        {
            return 0.0f;
        }

        double playerNormalizedDistance =
            NormalizeLapDistanceForProgress(
                player.mLapDist,
                trackLength
            );

        double opponentNormalizedDistance =
            NormalizeLapDistanceForProgress(
                opponent.mLapDist,
                trackLength
            );

        // Race progress is:
        // completed laps + huidige afstand op de baan.
        double playerAbsoluteRaceProgress =
            (double)player.mTotalLaps *
            (double)trackLength +
            playerNormalizedDistance;

        double opponentAbsoluteRaceProgress =
            (double)opponent.mTotalLaps *
            (double)trackLength +
            opponentNormalizedDistance;

        // Positieve waarde:
        // opponent zit in race progress voor.
        //
        // Negatieve waarde:
        // player zit in race progress voor.
        double gap =
            opponentAbsoluteRaceProgress -
            playerAbsoluteRaceProgress;

        if (
            double.IsNaN(gap) ||
            double.IsInfinity(gap))
        {
            return 0.0f;
        }

        return (float)gap;
    }

    /// <summary>
    /// Values between minus one and plus two track lengths pass through; anything outside is
    /// reduced with %, which keeps the sign, so -12000 on a 5000 m track becomes -2000.
    /// </summary>
    private double NormalizeLapDistanceForProgress(
        double lapDistance,
        float trackLength)
    {
        if (
            double.IsNaN(lapDistance) ||
            double.IsInfinity(lapDistance) ||
            trackLength <= 0.0f)
        {
            return 0.0;
        }

        // Korte negatieve waarden mogen blijven staan.
        // Die kunnen betekenen dat een auto net voor
        // LapDist=0 / finish/start zit.
        if (
            lapDistance < -trackLength ||
            lapDistance > trackLength * 2.0)
        {
            lapDistance %= trackLength;
        }

        return lapDistance;
    }

    /// <summary>
    /// Example on a 5000 m track: a 2000 m gap gives 0, 3000 m gives round(0.6) = 1, 7600 m gives
    /// round(1.52) = 2, and negative gaps give negative counts.
    /// </summary>
    private int GetReliableLapDifference(
        float raceProgressGapMeters,
        float trackLength)
    {
        if (
            trackLength <= 500.0f ||
            float.IsNaN(trackLength) ||
            float.IsInfinity(trackLength))
        {
            return 0;
        }

        // Een echte ronde-achterstand begint hier pas.
        // Onder deze drempel negeren we startlijn/finish
        // en pitstop-fantoomgaten.
        float lapThresholdMeters =
            trackLength * 0.5f;

        if (
            Mathf.Abs(
                raceProgressGapMeters
            ) < lapThresholdMeters)
        {
            return 0;
        }

        int estimatedLaps =
            Mathf.RoundToInt(
                raceProgressGapMeters /
                trackLength
            );

        return estimatedLaps;
    }

    /// <summary>
    /// Wraps the raw difference into plus or minus half a lap. Example on a 5000 m track: player at
    /// 4900 m and opponent at 100 m give -4800, which becomes +200, so the opponent is just ahead
    /// across the line.
    /// </summary>
    private float GetSignedTrackGap(
        float playerLapDist,
        float opponentLapDist,
        float trackLength)
    {
        if (
            trackLength <= 0.0f ||
            float.IsNaN(trackLength) ||
            float.IsInfinity(trackLength))
        {
            return 0.0f;
        }

        float signedGap =
            opponentLapDist - playerLapDist;

        float halfTrack =
            trackLength * 0.5f;

        if (
            signedGap > halfTrack)
        {
            signedGap -= trackLength;
        }
        else if (
            signedGap < -halfTrack)
        {
            signedGap += trackLength;
        }

        return signedGap;
    }

    /// <summary>
    /// Decodes the byte field as ASCII and strips trailing nulls and spaces, then other surrounding
    /// whitespace; null or empty input gives an empty string.
    /// </summary>
    private string GetVehicleClass(
        byte[] vehicleClass)
    {
        if (
            vehicleClass == null ||
            vehicleClass.Length == 0)
        {
            return "";
        }

        return System.Text.Encoding.ASCII
            .GetString(vehicleClass)
            .TrimEnd('\0', ' ')
            .Trim();
    }
}
