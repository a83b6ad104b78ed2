/*
 * Watches the scoring snapshot from LMUDataReader and turns it into SessionHistoryController
 * sessions, with sector, lap and pit events. Update throttles polling and looks up both references
 * lazily. ProcessLMUSession checks whether the snapshot is valid and confirms a new session only
 * after the same session number and player id hold for sessionStartConfirmSeconds. It ends an
 * active session after sessionEndGraceSeconds without valid data, or at once when the session
 * number or player id changes. While a session is active, the sector, lap and pit handlers compare
 * each snapshot with baselines taken at session start and cleared at session end.
 */
using System;
using UnityEngine;

public class LMUSessionHistoryBridge : MonoBehaviour
{
    [Header("Session Detection")]
    [Tooltip("Hoe vaak de bridge de LMU scoring-data controleert.")]
    public float updateInterval = 0.1f;

    [Tooltip("Hoe lang LMU-data weg mag zijn voordat de huidige sessie daadwerkelijk als beëindigd wordt beschouwd.")]
    public float sessionEndGraceSeconds = 2.5f;

    [Tooltip("Een nieuwe LMU sessie moet minimaal zo lang geldig/realtime zijn voordat hij aan Session History wordt toegevoegd. Voorkomt dubbele sessies door stale data tijdens laden.")]
    public float sessionStartConfirmSeconds = 1.0f;

    [Header("Timeline Events")]
    [Tooltip("Sector 1, 2 en 3 tijden zichtbaar opslaan in AI Coach.")]
    public bool recordSectorTimes = true;

    [Tooltip("Pit entry en pit exit als belangrijke sessie-events opslaan.")]
    public bool recordPitEvents = true;

    [Tooltip("Lap completions verwerken voor laps/best lap.")]
    public bool recordLapTimes = true;

    [Header("Debug")]
    public bool enableDebugLogs = true;

    private LMUDataReader lmuDataReader;
    private SessionHistoryController sessionHistoryController;

    private bool sessionActive = false;

    /// <summary>
    /// Session number and player vehicle id captured when the session started; -1 means no session
    /// is active.
    /// </summary>
    private int activeLMUSession = -1;
    private int activePlayerId = -1;

    /// <summary>
    /// Time.time of the last valid snapshot; the end grace period is counted from it.
    /// </summary>
    private float lastValidSessionTime = -999.0f;

    /// <summary>
    /// Candidate start: pendingSessionSince is when the current session number and player id were
    /// first seen together.
    /// </summary>
    private bool pendingSessionStart = false;
    private int pendingLMUSession = -1;
    private int pendingPlayerId = -1;
    private float pendingSessionSince = -999.0f;

    /// <summary>
    /// Baselines from earlier snapshots; -1 counts as no value, so HasTimingChanged treats the
    /// first valid time as a change.
    /// </summary>
    private int lastTotalLaps = -1;

    private double lastLapTime = -1.0;

    private double lastSector1Value = -1.0;
    /// <summary>
    /// The reported sector 2 value runs from lap start to the end of sector 2; the sector-only time
    /// is derived from it by subtraction.
    /// </summary>
    private double lastSector2CumulativeValue = -1.0;

    private bool pitStateInitialized = false;
    /// <summary>
    /// Pit state from the previous poll; entry and exit events fire on a change from this value.
    /// </summary>
    private bool previousInPits = false;

    private float nextUpdateTime = 0.0f;

    private void Start()
    {
        FindReferences();

        if (enableDebugLogs)
        {
            Debug.Log("[SessionBridge] LMUSessionHistoryBridge started.");
        }
    }

    private void Update()
    {
        if (Time.time < nextUpdateTime)
        {
            return;
        }

        // Polls are at least 0.05 s apart, so an updateInterval of 0 or less still gives at most
        // about 20 polls a second.
        nextUpdateTime = Time.time + Mathf.Max(0.05f, updateInterval);

        // Lookups are retried on each poll until both are found, so a reader or controller created
        // later is still picked up.
        if (lmuDataReader == null || sessionHistoryController == null)
        {
            FindReferences();
        }

        if (lmuDataReader == null || sessionHistoryController == null)
        {
            return;
        }

        ProcessLMUSession();
    }

    private void FindReferences()
    {
        if (lmuDataReader == null)
        {
            lmuDataReader = FindFirstObjectByType<LMUDataReader>();
        }

        if (sessionHistoryController == null)
        {
            // Prefers the singleton and searches the scene only when it is not set.
            sessionHistoryController = SessionHistoryController.Instance;

            if (sessionHistoryController == null)
            {
                sessionHistoryController = FindFirstObjectByType<SessionHistoryController>();
            }
        }
    }

    private void ProcessLMUSession()
    {
        LMUDataReader.ScoringInfoPublic scoring = lmuDataReader.LatestScoring;
        int playerIndex = FindPlayerIndex(scoring);

        bool validSession = IsValidSession(scoring, playerIndex);

        if (!validSession)
        {
            // Any invalid snapshot cancels a pending start, so the confirmation timer starts again
            // from zero when data returns.
            ResetPendingSessionStart();

            if (!sessionActive)
            {
                return;
            }

            // With the default 2.5 s and polls every 0.1 s, data missing for less than 2.5 s keeps
            // the session open, and anything longer ends it.
            if (Time.time - lastValidSessionTime >= sessionEndGraceSeconds)
            {
                EndSession("LMU session no longer active");
            }

            return;
        }

        // Refreshed on every valid poll, so the grace period always counts from the last good
        // snapshot.
        lastValidSessionTime = Time.time;

        LMUDataReader.VehicleVibeDataFlat player = scoring.mVehicles[playerIndex];
        int lmuSession = scoring.mSession;

        if (!sessionActive)
        {
            // No sector, lap or pit processing happens until the start is confirmed.
            ProcessPendingSessionStart(scoring, player);
            return;
        }

        if (lmuSession != activeLMUSession)
        {
            if (enableDebugLogs)
            {
                Debug.Log(
                    "[SessionBridge] LMU session changed | " +
                    $"{activeLMUSession} -> {lmuSession}");
            }

            // The old session closes first, and the new one must pass the same confirmation delay
            // as a fresh start.
            EndSession("LMU session changed");
            BeginPendingSessionStart(lmuSession, player.mID);
            return;
        }

        // A different player vehicle id under the same session number is treated as a new session.
        if (activePlayerId >= 0 && player.mID != activePlayerId)
        {
            if (enableDebugLogs)
            {
                Debug.Log(
                    "[SessionBridge] Player ID changed | " +
                    $"{activePlayerId} -> {player.mID}");
            }

            EndSession("Player vehicle changed");
            BeginPendingSessionStart(lmuSession, player.mID);
            return;
        }

        // Sectors go before laps, because ProcessLapCompletion overwrites the sector baselines and
        // would hide a sector 1 or 2 change that arrives in the same snapshot.
        ProcessSectorTimes(player);
        ProcessLapCompletion(player);
        ProcessPitState(player);
    }

    private bool IsValidSession(LMUDataReader.ScoringInfoPublic scoring, int playerIndex)
    {
        if (!scoring.mInRealtime)
        {
            return false;
        }

        // Only session numbers 1 to 13 count, the range that GetSessionTypeName maps to a type.
        if (scoring.mSession < 1 || scoring.mSession > 13)
        {
            return false;
        }

        // A track length under 100 marks the snapshot as unusable.
        if (scoring.mTrackLength < 100f)
        {
            return false;
        }

        if (scoring.mVehicles == null || scoring.mVehicles.Length == 0)
        {
            return false;
        }

        if (scoring.mNumVehicles <= 0)
        {
            return false;
        }

        // Also rejects the -1 that FindPlayerIndex returns when no vehicle is flagged as the
        // player.
        if (playerIndex < 0 || playerIndex >= scoring.mVehicles.Length)
        {
            return false;
        }

        return true;
    }

    private void ProcessPendingSessionStart(
        LMUDataReader.ScoringInfoPublic scoring,
        LMUDataReader.VehicleVibeDataFlat player)
    {
        int candidateSession = scoring.mSession;
        int candidatePlayerId = player.mID;

        // A change in session or player id restarts the candidate, so the timer only runs while
        // both stay the same.
        if (!pendingSessionStart ||
            pendingLMUSession != candidateSession ||
            pendingPlayerId != candidatePlayerId)
        {
            BeginPendingSessionStart(candidateSession, candidatePlayerId);
            return;
        }

        float elapsed = Time.time - pendingSessionSince;

        // Example: a candidate is seen at 10.0 s with a 1.0 s confirm; polls before 11.0 s return
        // here, and the first poll at 11.0 s or later starts the session. Even a setting of 0
        // needs a second valid poll, and negative values act as 0.
        if (elapsed < Mathf.Max(0f, sessionStartConfirmSeconds))
        {
            return;
        }

        StartSession(scoring, player);
        ResetPendingSessionStart();
    }

    private void BeginPendingSessionStart(int session, int playerId)
    {
        pendingSessionStart = true;
        pendingLMUSession = session;
        pendingPlayerId = playerId;
        pendingSessionSince = Time.time;

        if (enableDebugLogs)
        {
            Debug.Log(
                "[SessionBridge] Session candidate detected | " +
                $"Session={session} | " +
                $"PlayerID={playerId}");
        }
    }

    private void ResetPendingSessionStart()
    {
        pendingSessionStart = false;
        pendingLMUSession = -1;
        pendingPlayerId = -1;
        pendingSessionSince = -999.0f;
    }

    private void StartSession(
        LMUDataReader.ScoringInfoPublic scoring,
        LMUDataReader.VehicleVibeDataFlat player)
    {
        string sessionType = GetSessionTypeName(scoring.mSession);
        string trackName = GetTrackName();

        // The baselines below come from this snapshot, so laps, sector times and pit state already
        // shown at the start are not recorded as new events.
        sessionHistoryController.StartNewSession(sessionType, trackName);

        sessionActive = true;
        activeLMUSession = scoring.mSession;
        activePlayerId = player.mID;
        lastValidSessionTime = Time.time;

        lastTotalLaps = player.mTotalLaps;
        lastLapTime = player.mLastLapTime;

        lastSector1Value = player.mLastSector1;
        lastSector2CumulativeValue = player.mLastSector2;

        previousInPits = player.mInPits != 0;
        pitStateInitialized = true;

        if (enableDebugLogs)
        {
            Debug.Log(
                "[SessionBridge] SESSION START | " +
                $"Type={sessionType} | " +
                $"Track={trackName} | " +
                $"LMUSession={activeLMUSession} | " +
                $"PlayerID={activePlayerId} | " +
                $"BaselineLaps={lastTotalLaps}");
        }
    }

    private void EndSession(string reason)
    {
        // Returns at once when no session is active, so the grace path and the change paths close
        // a history session only once.
        if (!sessionActive)
        {
            return;
        }

        if (enableDebugLogs)
        {
            Debug.Log("[SessionBridge] SESSION END | Reason=" + reason);
        }

        if (sessionHistoryController != null)
        {
            sessionHistoryController.EndCurrentSession();
        }

        sessionActive = false;
        activeLMUSession = -1;
        activePlayerId = -1;

        ResetPendingSessionStart();
        // Clearing the baselines to -1 leaves StartSession to take fresh values for the next
        // session.
        ResetLiveState();
    }

    private void ProcessSectorTimes(LMUDataReader.VehicleVibeDataFlat player)
    {
        if (!recordSectorTimes)
        {
            return;
        }

        double sector1 = player.mLastSector1;

        // Reports sector 1 only when its value moves by more than 0.0005 s from the baseline, so a
        // value repeated on every poll is logged once.
        if (IsValidTimingValue(sector1) && HasTimingChanged(sector1, lastSector1Value))
        {
            // The sector belongs to the lap in progress, one past the completed count: 4 completed
            // laps give lap 5, and a count of -1 still gives lap 1.
            int lap = Mathf.Max(1, player.mTotalLaps + 1);

            sessionHistoryController.AddTimelineEvent(
                SessionTimelineEventType.AICoach,
                "Sector 1",
                $"Lap {lap} • {FormatTime(sector1)}",
                lap,
                true);

            if (enableDebugLogs)
            {
                Debug.Log(
                    "[SessionBridge] Sector 1 | " +
                    $"Lap={lap} | " +
                    $"Time={sector1:F3}");
            }

            lastSector1Value = sector1;
        }

        double sector2Cumulative = player.mLastSector2;

        if (IsValidTimingValue(sector2Cumulative) &&
            HasTimingChanged(sector2Cumulative, lastSector2CumulativeValue))
        {
            // The sector-only time is the cumulative value minus sector 1, for example 62.400 -
            // 30.100 = 32.300. A non-positive result logs nothing, but the baseline below still
            // moves on.
            double sector2Split = sector2Cumulative - player.mLastSector1;

            if (IsValidTimingValue(sector2Split))
            {
                int lap = Mathf.Max(1, player.mTotalLaps + 1);

                sessionHistoryController.AddTimelineEvent(
                    SessionTimelineEventType.AICoach,
                    "Sector 2",
                    $"Lap {lap} • {FormatTime(sector2Split)}",
                    lap,
                    true);

                if (enableDebugLogs)
                {
                    Debug.Log(
                        "[SessionBridge] Sector 2 | " +
                        $"Lap={lap} | " +
                        $"Time={sector2Split:F3}");
                }
            }

            lastSector2CumulativeValue = sector2Cumulative;
        }
    }

    private void ProcessLapCompletion(LMUDataReader.VehicleVibeDataFlat player)
    {
        int totalLaps = player.mTotalLaps;
        double newLapTime = player.mLastLapTime;

        // A lap counts as done on a new last-lap time, or on a higher lap count when no valid time
        // is shown, since the two may not update on the same frame.
        bool lapCountIncreased = lastTotalLaps >= 0 && totalLaps > lastTotalLaps;
        bool lapTimeChanged = IsValidTimingValue(newLapTime) && HasTimingChanged(newLapTime, lastLapTime);

        // A higher count with the previous lap's time still shown waits for the new time, so the
        // lap is registered once, with its own time.
        if (!lapTimeChanged && (!lapCountIncreased || IsValidTimingValue(newLapTime)))
        {
            return;
        }

        // With a higher count, that count is the finished lap; otherwise the time changed first
        // and the lap is one past the baseline. Example: baseline 4, count still 4, new time shown
        // gives lap 5; lastTotalLaps then becomes 5, so the later rise to 5 is not counted again.
        int lapNumber = lapCountIncreased ? totalLaps : Mathf.Max(1, lastTotalLaps + 1);

        if (recordSectorTimes && IsValidTimingValue(newLapTime) && IsValidTimingValue(player.mLastSector2))
        {
            // Sector 3 is the lap time minus the cumulative sector 2 value, for example 95.000 -
            // 62.400 = 32.600.
            double sector3 = newLapTime - player.mLastSector2;

            if (IsValidTimingValue(sector3))
            {
                sessionHistoryController.AddTimelineEvent(
                    SessionTimelineEventType.AICoach,
                    "Sector 3",
                    $"Lap {lapNumber} • {FormatTime(sector3)}",
                    lapNumber,
                    true);

                if (enableDebugLogs)
                {
                    Debug.Log(
                        "[SessionBridge] Sector 3 | " +
                        $"Lap={lapNumber} | " +
                        $"Time={sector3:F3}");
                }
            }
        }

        // A count rise with no valid lap time reaches this point but registers no lap; only the
        // baselines below move on.
        if (recordLapTimes && IsValidTimingValue(newLapTime))
        {
            sessionHistoryController.RegisterCompletedLap(
                lapNumber,
                (float)newLapTime);

            if (enableDebugLogs)
            {
                Debug.Log(
                    "[SessionBridge] LAP COMPLETE | " +
                    $"Lap={lapNumber} | " +
                    $"Time={newLapTime:F3}");
            }
        }

        // Max keeps the baseline from dropping if the game reports a lower count, and takes in a
        // lap registered on its time before the count rose.
        lastTotalLaps = Mathf.Max(lapNumber, totalLaps);
        // Stored even when it is invalid; HasTimingChanged treats an invalid previous value as
        // changed, so the next valid time is reported.
        lastLapTime = newLapTime;

        // Resyncs the sector baselines to this snapshot even where ProcessSectorTimes skipped
        // them, for example with sector recording off.
        lastSector1Value = player.mLastSector1;
        lastSector2CumulativeValue = player.mLastSector2;
    }

    private void ProcessPitState(LMUDataReader.VehicleVibeDataFlat player)
    {
        if (!recordPitEvents)
        {
            return;
        }

        bool currentlyInPits = player.mInPits != 0;

        // Without a baseline, the current state becomes the baseline and no event is raised.
        if (!pitStateInitialized)
        {
            previousInPits = currentlyInPits;
            pitStateInitialized = true;
            return;
        }

        if (!previousInPits && currentlyInPits)
        {
            // Uses the completed-lap count at the moment of the change; 0 or less gives the
            // message without a lap number.
            int lapNumber = Mathf.Max(0, (int)player.mTotalLaps);

            sessionHistoryController.RegisterRaceEvent(
                "Pit entry",
                lapNumber > 0 ? $"Entered pit lane • Lap {lapNumber}" : "Entered pit lane.",
                lapNumber);

            if (enableDebugLogs)
            {
                Debug.Log(
                    "[SessionBridge] PIT ENTRY | " +
                    $"Lap={lapNumber}");
            }
        }

        if (previousInPits && !currentlyInPits)
        {
            int lapNumber = Mathf.Max(0, (int)player.mTotalLaps);

            sessionHistoryController.RegisterRaceEvent(
                "Pit exit",
                lapNumber > 0 ? $"Returned to track • Lap {lapNumber}" : "Returned to track.",
                lapNumber);

            if (enableDebugLogs)
            {
                Debug.Log(
                    "[SessionBridge] PIT EXIT | " +
                    $"Lap={lapNumber}");
            }
        }

        previousInPits = currentlyInPits;
    }

    private int FindPlayerIndex(LMUDataReader.ScoringInfoPublic scoring)
    {
        if (scoring.mVehicles == null || scoring.mVehicles.Length == 0)
        {
            return -1;
        }

        for (int i = 0; i < scoring.mVehicles.Length; i++)
        {
            // Returns the first vehicle whose mIsPlayer is exactly 1; other nonzero values do not
            // match.
            if (scoring.mVehicles[i].mIsPlayer == 1)
            {
                return i;
            }
        }

        return -1;
    }

    private string GetSessionTypeName(int session)
    {
        if (session >= 1 && session <= 4)
        {
            return "Practice";
        }

        if (session >= 5 && session <= 8)
        {
            return "Qualifying";
        }

        if (session == 9)
        {
            return "Warmup";
        }

        if (session >= 10 && session <= 13)
        {
            return "Race";
        }

        return "Unknown Session";
    }

    private string GetTrackName()
    {
        if (lmuDataReader == null)
        {
            return "Unknown Track";
        }

        // The name comes from the telemetry snapshot, not the scoring snapshot used everywhere
        // else in this class.
        string trackName = lmuDataReader.LatestTelemetry.mTrackName;

        if (string.IsNullOrWhiteSpace(trackName))
        {
            return "Unknown Track";
        }

        return trackName.Trim();
    }

    private bool IsValidTimingValue(double value)
    {
        // Zero, negative values, values up to 0.001, NaN and infinities all mean no time is
        // available.
        return value > 0.001 && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    private bool HasTimingChanged(double current, double previous)
    {
        if (!IsValidTimingValue(current))
        {
            return false;
        }

        if (!IsValidTimingValue(previous))
        {
            return true;
        }

        // Half-millisecond tolerance: 30.1004 against 30.1000 counts as unchanged, and 30.101
        // against 30.100 as changed.
        return Math.Abs(current - previous) > 0.0005;
    }

    private string FormatTime(double seconds)
    {
        if (!IsValidTimingValue(seconds))
        {
            return "--:--.---";
        }

        // Example: 95.432 gives 1 minute with 35.432 left, shown as "1:35.432"; 61.5 shows as
        // "1:01.500"; 35.432 shows as "35.432s".
        int minutes = Mathf.FloorToInt((float)seconds / 60f);
        double rest = seconds - (minutes * 60.0);

        if (minutes <= 0)
        {
            return $"{rest:0.000}s";
        }

        return $"{minutes}:{rest:00.000}";
    }

    private void ResetLiveState()
    {
        lastTotalLaps = -1;
        lastLapTime = -1.0;

        lastSector1Value = -1.0;
        lastSector2CumulativeValue = -1.0;

        pitStateInitialized = false;
        previousInPits = false;
    }

    private void OnDestroy()
    {
        // Closes the history session if this component is destroyed while one is active; the
        // baselines are not reset because the object is going away.
        if (sessionActive && sessionHistoryController != null)
        {
            if (enableDebugLogs)
            {
                Debug.Log("[SessionBridge] Unity stopping while session active - closing history session.");
            }

            sessionHistoryController.EndCurrentSession();
        }
    }
}
