/*
 * Polls LMU scoring data and the race context five times a second to spot completed player laps,
 * session or car changes, and the end of qualifying, and turns them into radio requests sent to
 * RadioPriorityManager. On a new lap, a session-fastest lap takes precedence when its calls are
 * enabled. Otherwise, if automatic updates are on and enough laps have passed, a delayed coroutine
 * compares the player's last lap with the relevant car ahead or behind. Both delayed calls recheck
 * their conditions after waiting and hand the manager a condition that repeats those checks. A
 * qualifying finish cancels both pending coroutines. BuildVoiceQuestionContext exposes the same
 * pace data as text.
 */
using System.Collections;
using System.Text;
using UnityEngine;

/// <summary>
/// Automatische pace-call en voice-context voor overall, classmates en afzonderlijke race engineer.
/// </summary>
public class OpponentPaceRadioController : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake and cleared in OnDestroy only if it still points to that
    /// instance.
    /// </summary>
    public static OpponentPaceRadioController Instance { get; private set; }

    [Header("References")]
    [SerializeField] private LMUDataReader lmuDataReader;
    [SerializeField] private RaceContextController raceContextController;

    [Header("Automatic Opponent Pace")]
    [SerializeField] private bool enabledByDefault;
    [Tooltip("Minimaal rondetijdverschil voordat automatisch spreken nuttig is.")]
    [Range(0.1f, 2.0f)]
    [SerializeField] private float minimumAutomaticPaceDeltaSeconds = 0.30f;
    [Tooltip("Minimaal aantal eigen voltooide ronden tussen automatische updates.")]
    [Range(1, 5)]
    [SerializeField] private int minimumPlayerLapsBetweenCalls = 2;
    [Tooltip("Laat lap-summary en start/finishcalls eerst afhandelen.")]
    [Range(3f, 10f)]
    [SerializeField] private float automaticCallDelaySeconds = 5.5f;
    [Tooltip("Automatische pace-informatie is daarna niet meer actueel.")]
    [Range(6f, 20f)]
    [SerializeField] private float automaticCallMaximumAgeSeconds = 12f;
    private const string OPPONENT_PACE_PREF = "AutomaticOpponentPaceEnabled";
    /// <summary>
    /// Real-time timestamp that throttles Update to one pass every 0.2 seconds.
    /// </summary>
    private float nextUpdateAt;
    /// <summary>
    /// -1 means not yet seeded; the first observed lap count is only recorded, never treated as a
    /// lap change.
    /// </summary>
    private int previousPlayerCompletedLaps = -1;
    /// <summary>
    /// Sentinel far below any lap count, so the first eligible lap always passes the spacing check;
    /// for example 3 - (-999) = 1002.
    /// </summary>
    private int lastAutomaticCallPlayerLap = -999;
    /// <summary>
    /// Handle kept so a newer lap, a reset or disabling the feature can stop the waiting coroutine.
    /// </summary>
    private Coroutine pendingAutomaticCall;

    [Header("Fastest Lap / Qualifying Finish")]
    [SerializeField] private bool enableFastestLapCalls = true;
    [SerializeField] private bool enableQualifyingFinishCalls = true;
    [Tooltip("Tolerantie bij vergelijking van LMU-rondetijden.")]
    [Range(0.001f, 0.05f)]
    [SerializeField] private float fastestLapComparisonTolerance = 0.010f;
    /// <summary>
    /// int.MinValue never matches a real session, so the first Update with a visible player runs
    /// the full reset.
    /// </summary>
    private int observedSession = int.MinValue;
    private int observedPlayerVehicleId = int.MinValue;
    /// <summary>
    /// -1 fails IsUsableLapTime, so no lap is suppressed as already announced until a real time is
    /// stored.
    /// </summary>
    private double lastAnnouncedFastestLap = -1d;
    private Coroutine pendingFastestLapCall;
    private bool qualifyingFinishAnnounced;
    /// <summary>
    /// Previous finish status, used to detect the tick on which it first becomes 1.
    /// </summary>
    private sbyte previousPlayerFinishStatus;

    [Header("Debug")]
    [SerializeField] private bool enableDebugLogs = true;

    /// <summary>
    /// Read from PlayerPrefs on every access, so a change made by SetAutomaticOpponentPaceEnabled
    /// applies at once, including to queued conditions.
    /// </summary>
    public bool AutomaticOpponentPaceEnabled
    {
        get { return PlayerPrefs.GetInt(OPPONENT_PACE_PREF, enabledByDefault ? 1 : 0) == 1; }
    }

    private void Awake()
    {
        // A second instance destroys its whole GameObject and returns before touching PlayerPrefs.
        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        // Writes the default only once, so later edits to enabledByDefault do not override a
        // stored choice.
        if (!PlayerPrefs.HasKey(OPPONENT_PACE_PREF))
        {
            PlayerPrefs.SetInt(OPPONENT_PACE_PREF, enabledByDefault ? 1 : 0);
            PlayerPrefs.Save();
        }
    }

    private void Start()
    {
        FindReferences();
    }

    private void Update()
    {
        // Uses unscaled real time, so the 0.2 second throttle keeps running when Time.timeScale is
        // zero.
        if (Time.realtimeSinceStartup < nextUpdateAt)
        {
            return;
        }

        nextUpdateAt = Time.realtimeSinceStartup + 0.20f;
        // Retried each tick because either reference may not exist yet at Start.
        FindReferences();

        if (lmuDataReader == null || raceContextController == null)
        {
            return;
        }

        // Order matters. The reset runs first so a new session reseeds the lap counter before it
        // can look like a lap change. The qualifying check runs before lap tracking, so a flag set
        // this tick makes any coroutine started afterwards abort when it rechecks.
        ResetStateForNewSessionIfNeeded();
        UpdateQualifyingFinishStatus();
        TrackPlayerLapChange();
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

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

    /// <summary>
    /// Disabling cancels a waiting automatic call; enabling does not start one, so the next
    /// eligible lap triggers it.
    /// </summary>
    public void SetAutomaticOpponentPaceEnabled(bool enabled)
    {
        PlayerPrefs.SetInt(OPPONENT_PACE_PREF, enabled ? 1 : 0);
        PlayerPrefs.Save();

        if (!enabled)
        {
            CancelPendingAutomaticCall();
        }

        if (enableDebugLogs)
        {
            Debug.Log($"[OpponentPace] Automatic updates enabled={enabled}");
        }
    }

    private void TrackPlayerLapChange()
    {
        // Lap counting follows RaceContextController, while lap times come from the LMU scoring
        // snapshot.
        int currentCompletedLaps = raceContextController.playerCompletedLaps;

        if (previousPlayerCompletedLaps < 0)
        {
            previousPlayerCompletedLaps = currentCompletedLaps;
            return;
        }

        // A falling lap count, for example after a restart, clears every announcement marker and
        // cancels both pending calls, like a new session.
        if (currentCompletedLaps < previousPlayerCompletedLaps)
        {
            previousPlayerCompletedLaps = currentCompletedLaps;
            lastAutomaticCallPlayerLap = -999;
            lastAnnouncedFastestLap = -1d;
            qualifyingFinishAnnounced = false;
            previousPlayerFinishStatus = 0;
            CancelPendingAutomaticCall();
            CancelPendingFastestLapCall();
            return;
        }

        if (currentCompletedLaps == previousPlayerCompletedLaps)
        {
            return;
        }

        previousPlayerCompletedLaps = currentCompletedLaps;

        // The completed lap must have a last-lap time strictly between 10 and 1000 seconds;
        // otherwise the lap is recorded but nothing is said.
        if (!TryGetPlayer(out LMUDataReader.VehicleVibeDataFlat player) ||
            !IsUsableLapTime(player.mLastLapTime))
        {
            return;
        }

        // A session-fastest lap replaces the pace call for this lap. If fastest-lap calls are
        // disabled, the code falls through to the normal pace path.
        if (IsPlayerLastLapSessionFastest(player) && enableFastestLapCalls)
        {
            CancelPendingAutomaticCall();
            CancelPendingFastestLapCall();
            pendingFastestLapCall = StartCoroutine(
                AnnounceFastestLapAfterDelay(currentCompletedLaps, player.mLastLapTime));
            return;
        }

        // Spacing example with a minimum of 2: after a call on lap 4, lap 5 gives 1 and is
        // skipped, and lap 6 gives 2 and proceeds.
        if (!AutomaticOpponentPaceEnabled ||
            currentCompletedLaps - lastAutomaticCallPlayerLap < Mathf.Max(1, minimumPlayerLapsBetweenCalls) ||
            !IsValidLiveState())
        {
            return;
        }

        CancelPendingAutomaticCall();
        pendingAutomaticCall = StartCoroutine(
            SendAutomaticUpdateAfterDelay(currentCompletedLaps));
    }

    private IEnumerator AnnounceFastestLapAfterDelay(int completedLap, double completedLapTime)
    {
        // The 1.5 second wait lets scoring settle. The recheck then requires the same lap count
        // and a last-lap time within tolerance of the captured one, so a newer lap cannot be
        // announced under this lap's call.
        yield return new WaitForSecondsRealtime(1.5f);

        if (qualifyingFinishAnnounced ||
            raceContextController == null ||
            raceContextController.playerCompletedLaps != completedLap ||
            !TryGetPlayer(out LMUDataReader.VehicleVibeDataFlat player) ||
            !IsPlayerLastLapSessionFastest(player) ||
            Mathf.Abs((float)(player.mLastLapTime - completedLapTime)) > fastestLapComparisonTolerance)
        {
            pendingFastestLapCall = null;
            yield break;
        }

        // Without a manager nothing is queued and lastAnnouncedFastestLap stays unchanged, so the
        // same time can still qualify later.
        var radioPriorityManager = RadioPriorityManager.Instance;
        if (radioPriorityManager != null)
        {
            radioPriorityManager.RequestDirectCall(
                "Fastest lap of this session so far.",
                RadioPriority.Low,
                "SESSION_FASTEST_LAP",
                () => !qualifyingFinishAnnounced &&
                    raceContextController != null &&
                    raceContextController.playerCompletedLaps == completedLap);
            // Stored so IsPlayerLastLapSessionFastest rejects this same time on later checks
            // unless asked to ignore it.
            lastAnnouncedFastestLap = completedLapTime;
            if (enableDebugLogs)
            {
                Debug.Log($"[OpponentPace] Session fastest lap queued | " +
                          $"Lap={completedLap} | " +
                          $"Time={completedLapTime:F3}");
            }
        }

        pendingFastestLapCall = null;
    }

    private void UpdateQualifyingFinishStatus()
    {
        if (!TryGetPlayer(out LMUDataReader.VehicleVibeDataFlat player))
        {
            return;
        }

        // Edge detection: true only on the tick the status changes to 1. The previous value is
        // stored every tick, even when calls are disabled, so a stale 1 never fires later.
        bool finishedQualifying = player.mFinishStatus == 1 &&
                                  previousPlayerFinishStatus != 1;
        previousPlayerFinishStatus = player.mFinishStatus;

        if (!enableQualifyingFinishCalls ||
            qualifyingFinishAnnounced ||
            !IsQualifyingSession() ||
            !finishedQualifying)
        {
            return;
        }

        // Set before the manager lookup, so the finish is handled once per session even if no
        // manager exists.
        qualifyingFinishAnnounced = true;
        CancelPendingAutomaticCall();
        CancelPendingFastestLapCall();

        // Ignores the announced-lap filter because the final lap may already have been called as
        // fastest, and it should still earn the stronger message.
        bool playerHasFastestFinalLap = IsPlayerLastLapSessionFastest(player, true);
        string message = playerHasFastestFinalLap
            ? "That's qualifying complete. Fastest lap of the session. Outstanding job."
            : "That's qualifying complete. Good job, bring it back.";

        var radioPriorityManager = RadioPriorityManager.Instance;
        if (radioPriorityManager != null)
        {
            radioPriorityManager.RequestDirectCall(message, RadioPriority.Important, "QUALIFYING_FINISH", null);
            if (enableDebugLogs)
            {
                Debug.Log("[OpponentPace] Qualifying finish queued | " +
                          $"FinishStatus={player.mFinishStatus} | " +
                          $"FinalLapFastest={playerHasFastestFinalLap} | " +
                          $"Text=\"{message}\"");
            }
        }
    }

    private bool IsPlayerLastLapSessionFastest(
        LMUDataReader.VehicleVibeDataFlat player,
        bool ignoreAlreadyAnnounced = false)
    {
        // Rejects the lap unless it equals the player's own best within tolerance and was not
        // already announced. It is then compared with the best lap of all cars, including the
        // player's own.
        if (!IsUsableLapTime(player.mLastLapTime) || !IsUsableLapTime(player.mBestLapTime) ||
            Mathf.Abs((float)(player.mLastLapTime - player.mBestLapTime)) > fastestLapComparisonTolerance ||
            (!ignoreAlreadyAnnounced &&
             IsUsableLapTime(lastAnnouncedFastestLap) &&
             Mathf.Abs((float)(player.mLastLapTime - lastAnnouncedFastestLap)) <=
                fastestLapComparisonTolerance))
        {
            return false;
        }

        double sessionFastest = GetSessionFastestLap();
        // Example: last 92.345, session fastest 92.340, tolerance 0.010 gives 92.345 <= 92.350, so
        // the lap counts as fastest.
        return IsUsableLapTime(sessionFastest) &&
               player.mLastLapTime <= sessionFastest + fastestLapComparisonTolerance;
    }

    private double GetSessionFastestLap()
    {
        if (lmuDataReader == null || lmuDataReader.LatestScoring.mVehicles == null)
        {
            return -1d;
        }

        // Starts at double.MaxValue and returns -1 when no car has a usable best lap, which
        // callers treat as unavailable.
        double fastest = double.MaxValue;
        foreach (var vehicle in lmuDataReader.LatestScoring.mVehicles)
        {
            double bestLap = vehicle.mBestLapTime;
            if (IsUsableLapTime(bestLap) && bestLap < fastest)
            {
                fastest = bestLap;
            }
        }

        return fastest < double.MaxValue ? fastest : -1d;
    }

    private bool IsQualifyingSession()
    {
        if (lmuDataReader == null)
        {
            return false;
        }

        int session = lmuDataReader.LatestScoring.mSession;
        // Session values 5 through 8 inclusive are treated as qualifying.
        return session >= 5 && session <= 8;
    }

    private void ResetStateForNewSessionIfNeeded()
    {
        if (!TryGetPlayer(out LMUDataReader.VehicleVibeDataFlat player))
        {
            return;
        }

        int session = lmuDataReader.LatestScoring.mSession;
        // A change of session number or of the player's vehicle id counts as a new context.
        if (session == observedSession && player.mID == observedPlayerVehicleId)
        {
            return;
        }

        observedSession = session;
        observedPlayerVehicleId = player.mID;
        // The lap count is reseeded from the scoring entry's total laps, and the finish status
        // from its current value, so a player who has already finished does not trigger the
        // qualifying call.
        previousPlayerCompletedLaps = player.mTotalLaps;
        lastAutomaticCallPlayerLap = -999;
        lastAnnouncedFastestLap = -1d;
        qualifyingFinishAnnounced = false;
        previousPlayerFinishStatus = player.mFinishStatus;
        CancelPendingAutomaticCall();
        CancelPendingFastestLapCall();
    }

    private IEnumerator SendAutomaticUpdateAfterDelay(int completedLap)
    {
        // Captured before waiting, so the age limit includes the delay itself; with 5.5 and 12
        // seconds, 6.5 seconds remain for the queue.
        float createdAt = Time.realtimeSinceStartup;
        yield return new WaitForSecondsRealtime(automaticCallDelaySeconds);

        // Rechecked after the delay because the pit state, the session phase, the setting or the
        // lap may have changed in the meantime.
        if (qualifyingFinishAnnounced ||
            !AutomaticOpponentPaceEnabled ||
            !IsValidLiveState() ||
            raceContextController.playerCompletedLaps != completedLap ||
            Time.realtimeSinceStartup - createdAt > automaticCallMaximumAgeSeconds)
        {
            pendingAutomaticCall = null;
            yield break;
        }

        string message = BuildAutomaticPaceMessage();
        // An empty message means no car was different enough, and the call is dropped without
        // updating the spacing counter.
        if (string.IsNullOrWhiteSpace(message))
        {
            pendingAutomaticCall = null;
            yield break;
        }

        var radioPriorityManager = RadioPriorityManager.Instance;
        if (radioPriorityManager != null)
        {
            radioPriorityManager.RequestDirectCall(
                message,
                RadioPriority.Low,
                "OPPONENT_PACE",
                () => AutomaticOpponentPaceEnabled &&
                    IsValidLiveState() &&
                    raceContextController.playerCompletedLaps == completedLap &&
                    Time.realtimeSinceStartup - createdAt <= automaticCallMaximumAgeSeconds);
            // Updated only when a request was actually made, so without a manager the next lap can
            // try again.
            lastAutomaticCallPlayerLap = completedLap;
            if (enableDebugLogs)
            {
                Debug.Log($"[OpponentPace] Automatic call queued | " +
                          $"Lap={completedLap} | Text=\"{message}\"");
            }
        }

        pendingAutomaticCall = null;
    }

    private string BuildAutomaticPaceMessage()
    {
        if (!TryGetPlayer(out LMUDataReader.VehicleVibeDataFlat player))
        {
            return "";
        }

        // Each side uses a same-class, same-lap car when one exists; see GetRelevantOpponent.
        var forward = GetRelevantOpponent(true);
        var backward = GetRelevantOpponent(false);

        bool hasForward = TryGetScoringVehicle(forward, out var forwardVehicle) &&
                          IsUsableLapTime(forwardVehicle.mLastLapTime);
        bool hasBackward = TryGetScoringVehicle(backward, out var backwardVehicle) &&
                           IsUsableLapTime(backwardVehicle.mLastLapTime);

        // Positieve delta = de speler was sneller dan de andere auto.
        double forwardDelta = hasForward
            ? forwardVehicle.mLastLapTime - player.mLastLapTime
            : 0d;
        double backwardDelta = hasBackward
            ? backwardVehicle.mLastLapTime - player.mLastLapTime
            : 0d;

        // Priority order: a faster car behind, then the player beating the car ahead, then the
        // larger absolute forward delta, then the backward delta. Example with a 0.30 minimum and
        // the player on 90.0: ahead 90.5 and behind 89.6 give "Car behind was four tenths faster
        // last lap."
        bool backwardFaster = hasBackward && backwardDelta <= -minimumAutomaticPaceDeltaSeconds;
        bool playerFasterThanForward = hasForward && forwardDelta >= minimumAutomaticPaceDeltaSeconds;

        if (backwardFaster)
        {
            return $"Car behind was {FormatDeltaForSpeech(-backwardDelta)} faster last lap.";
        }

        if (playerFasterThanForward)
        {
            return $"You were {FormatDeltaForSpeech(forwardDelta)} faster than the car ahead.";
        }

        // The car ahead is chosen over the car behind when its absolute delta is at least as
        // large, so ties go to the car ahead.
        if (hasForward && Mathf.Abs((float)forwardDelta) >= minimumAutomaticPaceDeltaSeconds &&
            (!hasBackward || Mathf.Abs((float)forwardDelta) >= Mathf.Abs((float)backwardDelta)))
        {
            return forwardDelta >= 0d
                ? $"You were {FormatDeltaForSpeech(forwardDelta)} faster than the car ahead."
                : $"Car ahead was {FormatDeltaForSpeech(-forwardDelta)} faster last lap.";
        }

        if (hasBackward && Mathf.Abs((float)backwardDelta) >= minimumAutomaticPaceDeltaSeconds)
        {
            return backwardDelta >= 0d
                ? $"You were {FormatDeltaForSpeech(backwardDelta)} faster than the car behind."
                : $"Car behind was {FormatDeltaForSpeech(-backwardDelta)} faster last lap.";
        }

        // Empty when neither side reaches the minimum delta.
        return "";
    }

    /// <summary>
    /// Context voor vragen als "how fast is the car behind?" en voor hidden
    /// race-engineer-berichten over pace.
    /// </summary>
    public string BuildVoiceQuestionContext()
    {
        // Called from outside the polling loop, so references are resolved here too. Each section
        // gets its own line, and missing data is written as "unavailable" rather than left out.
        FindReferences();

        var sb = new StringBuilder();
        sb.AppendLine("[OPPONENT PACE]");
        sb.AppendLine($"Automatic opponent pace updates enabled: {AutomaticOpponentPaceEnabled}");

        if (!TryGetPlayer(out LMUDataReader.VehicleVibeDataFlat player))
        {
            sb.AppendLine("Player pace: unavailable");
            return sb.ToString();
        }

        AppendVehiclePace(sb, "Player", player, player.mLastLapTime, null);
        AppendOpponentPace(sb, "Relevant car ahead", GetRelevantOpponent(true), player);
        AppendOpponentPace(sb, "Relevant car behind", GetRelevantOpponent(false), player);

        if (TryFindOverallLeader(out LMUDataReader.VehicleVibeDataFlat overallLeader))
        {
            AppendVehiclePace(sb, "Overall leader", overallLeader, player.mLastLapTime, null);
        }
        else
        {
            sb.AppendLine("Overall leader pace: unavailable");
        }

        if (TryFindClassLeader(out LMUDataReader.VehicleVibeDataFlat classLeader))
        {
            AppendVehiclePace(sb, "Player class leader", classLeader, player.mLastLapTime, null);
        }
        else
        {
            sb.AppendLine("Player class leader pace: unavailable");
        }

        return sb.ToString();
    }

    private void AppendOpponentPace(
        StringBuilder builder,
        string label,
        OpponentRaceContext context,
        LMUDataReader.VehicleVibeDataFlat player)
    {
        // The opponent context only carries an id; lap times come from the matching scoring entry.
        if (!TryGetScoringVehicle(context, out LMUDataReader.VehicleVibeDataFlat vehicle))
        {
            builder.AppendLine($"{label}: unavailable");
            return;
        }

        AppendVehiclePace(builder, label, vehicle, player.mLastLapTime, context);
    }

    private void AppendVehiclePace(
        StringBuilder builder,
        string label,
        LMUDataReader.VehicleVibeDataFlat vehicle,
        double playerLapTime,
        OpponentRaceContext context)
    {
        // Race-context fields are added only for opponents; player and leader lines pass a null
        // context.
        builder.Append($"{label}: vehicleId={vehicle.mID}, overall=P{vehicle.mPlace}");

        if (context != null)
        {
            builder.Append($", classPosition=P{context.classPosition}, " +
                           $"sameClass={context.sameClass}, sameLap={context.sameLap}");

            if (context.hasReliableTimeGap)
            {
                builder.Append($", gap={context.timeGapSeconds:F2} seconds");
            }
        }

        if (IsUsableLapTime(vehicle.mLastLapTime))
        {
            builder.Append($", lastLap={vehicle.mLastLapTime:F3} seconds");

            // Omitted for the player's own line. The format always shows a sign, and a positive
            // value means the vehicle was slower; for example 91.2 - 90.7 prints +0.500.
            if (vehicle.mIsPlayer != 1 && IsUsableLapTime(playerLapTime))
            {
                builder.Append(
                    $", deltaToPlayer={vehicle.mLastLapTime - playerLapTime:+0.000;-0.000;0.000} seconds");
            }
        }
        else
        {
            builder.Append(", lastLap=unavailable");
        }

        builder.AppendLine();
    }

    private OpponentRaceContext GetRelevantOpponent(bool ahead)
    {
        if (raceContextController == null)
        {
            return null;
        }

        // The closest fight is accepted only if it is the same class and on the same lap;
        // otherwise a same-class search on that side is used, which may return null.
        var context = ahead
            ? raceContextController.GetClosestFightAhead()
            : raceContextController.GetClosestFightBehind();

        // Classmate die toevallig op dezelfde ronde zit, heeft voorrang boven
        // een overall fight. Zo is "car behind" ook klassebewust.
        if (context != null && context.sameClass && context.sameLap)
        {
            return context;
        }

        return GetClosestSameClassSameLap(ahead);
    }

    private OpponentRaceContext GetClosestSameClassSameLap(bool ahead)
    {
        OpponentRaceContext best = null;
        // Picks the smallest absoluteTrackGap among same-class, same-lap cars in the requested
        // direction. On a tie the first in list order is kept, and null is returned if none match.
        float bestGap = float.MaxValue;

        var opponents = raceContextController.Opponents;
        if (opponents == null)
        {
            return null;
        }

        for (int i = 0; i < opponents.Count; i++)
        {
            var opponent = opponents[i];
            if (opponent == null || !opponent.sameClass || !opponent.sameLap)
            {
                continue;
            }

            bool directionMatches = ahead ? opponent.isAhead : opponent.isBehind;
            if (!directionMatches)
            {
                continue;
            }

            if (opponent.absoluteTrackGap < bestGap)
            {
                best = opponent;
                bestGap = opponent.absoluteTrackGap;
            }
        }

        return best;
    }

    private bool TryGetPlayer(out LMUDataReader.VehicleVibeDataFlat player)
    {
        // Returns the first scoring entry flagged as the player; on failure the out value is
        // default and must not be used.
        player = default;

        if (lmuDataReader == null || lmuDataReader.LatestScoring.mVehicles == null)
        {
            return false;
        }

        foreach (var vehicle in lmuDataReader.LatestScoring.mVehicles)
        {
            if (vehicle.mIsPlayer == 1)
            {
                player = vehicle;
                return true;
            }
        }

        return false;
    }

    private bool TryGetScoringVehicle(
        OpponentRaceContext context,
        out LMUDataReader.VehicleVibeDataFlat vehicle)
    {
        vehicle = default;

        if (context == null || lmuDataReader == null || lmuDataReader.LatestScoring.mVehicles == null)
        {
            return false;
        }

        foreach (var candidate in lmuDataReader.LatestScoring.mVehicles)
        {
            // Matches by vehicle id against the latest scoring snapshot; a car no longer listed
            // yields false.
            if (candidate.mID == context.vehicleId)
            {
                vehicle = candidate;
                return true;
            }
        }

        return false;
    }

    private bool TryFindOverallLeader(out LMUDataReader.VehicleVibeDataFlat leader)
    {
        leader = default;

        if (lmuDataReader == null || lmuDataReader.LatestScoring.mVehicles == null)
        {
            return false;
        }

        foreach (var vehicle in lmuDataReader.LatestScoring.mVehicles)
        {
            // The overall leader is the first entry whose place is 1.
            if (vehicle.mPlace == 1)
            {
                leader = vehicle;
                return true;
            }
        }

        return false;
    }

    private bool TryFindClassLeader(out LMUDataReader.VehicleVibeDataFlat leader)
    {
        leader = default;

        if (!TryGetPlayer(out LMUDataReader.VehicleVibeDataFlat player) ||
            raceContextController == null)
        {
            return false;
        }

        // If the player leads the class, the player's own entry is returned. Otherwise the first
        // same-class opponent with class position 1 is looked up in scoring, and that lookup
        // decides the result.
        if (raceContextController.playerClassPosition == 1)
        {
            leader = player;
            return true;
        }

        var opponents = raceContextController.Opponents;
        if (opponents == null)
        {
            return false;
        }

        for (int i = 0; i < opponents.Count; i++)
        {
            var opponent = opponents[i];
            if (opponent != null && opponent.sameClass && opponent.classPosition == 1)
            {
                return TryGetScoringVehicle(opponent, out leader);
            }
        }

        return false;
    }

    private bool IsValidLiveState()
    {
        if (lmuDataReader == null || raceContextController == null)
        {
            return false;
        }

        var scoring = lmuDataReader.LatestScoring;
        // Automatic calls require real-time running, a session phase other than over, stopped or
        // completed, and a visible player entry.
        if (!scoring.mInRealtime ||
            scoring.mGamePhase == (byte)LMUDataReader.GamePhase.SessionOver ||
            scoring.mGamePhase == (byte)LMUDataReader.GamePhase.SessionStopped ||
            scoring.mGamePhase == (byte)LMUDataReader.GamePhase.SessionCompleted)
        {
            return false;
        }

        if (!TryGetPlayer(out var player))
        {
            return false;
        }

        // Both pit fields must be zero, so no pace calls are made while the player is in or around
        // the pits.
        return player.mInPits == 0 && player.mPitState == 0;
    }

    private static bool IsUsableLapTime(double seconds)
    {
        // Accepts only times strictly between 10 and 1000 seconds, which also rejects the -1
        // sentinels and zero.
        return seconds > 10.0 && seconds < 1000.0 &&
               !double.IsNaN(seconds) && !double.IsInfinity(seconds);
    }

    private static string FormatDeltaForSpeech(double seconds)
    {
        // Rounds to tenths with a floor of one: 0.04 gives "one tenth", 0.46 gives "five tenths",
        // 0.96 rounds to 10 and prints "1.0 seconds", and 1.26 prints "1.3 seconds".
        int tenths = Mathf.Max(1, Mathf.RoundToInt((float)seconds * 10f));
        if (tenths < 10)
        {
            string[] names =
            {
                "zero", "one", "two", "three", "four", "five",
                "six", "seven", "eight", "nine"
            };
            return tenths == 1 ? "one tenth" : $"{names[tenths]} tenths";
        }

        return $"{seconds:F1} seconds";
    }

    private void CancelPendingAutomaticCall()
    {
        if (pendingAutomaticCall != null)
        {
            // The handle is cleared after stopping so later cancels and rechecks see no call
            // pending.
            StopCoroutine(pendingAutomaticCall);
            pendingAutomaticCall = null;
        }
    }

    private void CancelPendingFastestLapCall()
    {
        if (pendingFastestLapCall != null)
        {
            // Same pattern as the automatic call; it is used whenever a fastest-lap announcement
            // must not fire.
            StopCoroutine(pendingFastestLapCall);
            pendingFastestLapCall = null;
        }
    }
}
