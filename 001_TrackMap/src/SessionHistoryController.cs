/*
 * Keeps a list of driving sessions ordered oldest to newest, and treats the last entry as the live
 * session that lap, pit stop, race event and coach calls write into. On start it loads saved
 * history, reading the older single-session file only when the newer file cannot be used. If the
 * list is then empty, it fills it with demo sessions for the UI. Starting a real session discards
 * demo entries, and every save writes only non-demo sessions as JSON under the persistent data
 * path. Changes raise both SessionChanged and HistoryChanged, and with autoSave on they also
 * rewrite the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// HyperLap Session History Controller
///
/// Persistent multi-session library for the Sessions UI.
/// Migrates the older single LastSession file into the history when found.
/// </summary>
public class SessionHistoryController : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; any later instance destroys its own GameObject in Awake,
    /// so callers reach the shared history through this.
    /// </summary>
    public static SessionHistoryController Instance { get; private set; }

    [Header("Session History")]
    [Tooltip("Laad automatisch opgeslagen sessies wanneer HyperLap start.")]
    public bool loadHistoryOnStart = true;

    [Tooltip("Sla wijzigingen automatisch op zodra belangrijke sessiedata verandert.")]
    public bool autoSave = true;

    [Tooltip("Maximum aantal echte sessies dat lokaal wordt bewaard.")]
    public int maxStoredSessions = 20;

    [Header("Demo / UI Testing")]
    [Tooltip("Maakt demo-history wanneer er nog geen echte sessies bestaan.")]
    public bool createDemoSessionIfEmpty = true;

    [Header("Debug")]
    public bool enableDebugLogs = true;

    [SerializeField]
    private List<SessionHistoryData> sessionHistory = new List<SessionHistoryData>();

    public List<SessionHistoryData> SessionHistory
    {
        get
        {
            // Builds a fresh reversed list on each read, skipping nulls; callers can reorder it
            // without touching storage, but the session objects inside are the stored ones.
            List<SessionHistoryData> newestFirst = new List<SessionHistoryData>();

            if (sessionHistory == null)
                return newestFirst;

            for (int i = sessionHistory.Count - 1; i >= 0; i--)
            {
                SessionHistoryData session = sessionHistory[i];

                if (session != null)
                    newestFirst.Add(session);
            }

            return newestFirst;
        }
    }

    public int SessionCount
    {
        get
        {
            if (sessionHistory == null)
                return 0;

            // Counts null entries too, so it can differ from the length of SessionHistory.
            return sessionHistory.Count;
        }
    }

    public SessionHistoryData LastSession
    {
        get
        {
            if (sessionHistory == null || sessionHistory.Count == 0)
                return null;

            // The newest entry is the live one whether it is completed or not, so Register calls
            // after EndCurrentSession still add to that ended session until StartNewSession runs.
            return sessionHistory[sessionHistory.Count - 1];
        }
    }

    public bool HasSession => LastSession != null;

    public bool HasRealSession
    {
        get
        {
            SessionHistoryData latest = LastSession;
            // Looks only at the newest entry, so older real sessions do not count if a demo is
            // last.
            return latest != null && !latest.isDemoSession;
        }
    }

    /// <summary>
    /// Both events are raised together by NotifySessionChanged.
    /// </summary>
    public event Action SessionChanged;
    public event Action HistoryChanged;

    private string SavePath => Path.Combine(Application.persistentDataPath, "HyperLap_SessionHistory.json");
    /// <summary>
    /// Read only during migration and deleted by ClearHistory; nothing in this class writes to it.
    /// </summary>
    private string LegacySavePath => Path.Combine(Application.persistentDataPath, "HyperLap_LastSession.json");

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
            // Returning here keeps the duplicate from touching its list before it is destroyed.
            return;
        }

        // Ensures a list exists before Start and the public methods use it.
        if (sessionHistory == null)
            sessionHistory = new List<SessionHistoryData>();
    }

    private void Start()
    {
        if (loadHistoryOnStart)
            LoadHistory();

        // Runs whether or not a load happened, and turns a null list into an empty one before the
        // Count check below.
        RemoveInvalidEmptySessions();

        if (sessionHistory.Count == 0 && createDemoSessionIfEmpty)
        {
            if (enableDebugLogs)
                Debug.Log("[SessionHistory] No real history found. Creating demo history.");

            CreateDemoHistory();
        }
    }

    // =========================================================
    // LIVE SESSION LIFECYCLE
    // =========================================================

    public void StartNewSession(string sessionType, string trackName)
    {
        // Demo entries go first so the new session is never mixed with demo data and stays the
        // last entry.
        RemoveDemoSessions();

        SessionHistoryData data = new SessionHistoryData();

        data.sessionId = Guid.NewGuid().ToString();
        data.sessionType = string.IsNullOrWhiteSpace(sessionType) ? "Unknown Session" : sessionType;
        data.trackName = string.IsNullOrWhiteSpace(trackName) ? "Unknown Track" : trackName;
        // Local wall-clock time in a sortable text form; GetSessionSortTime parses this back when
        // ordering loaded history.
        data.startDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        data.endDateTime = "";
        data.completedLaps = 0;
        // -1 marks no valid lap yet; RegisterCompletedLap and EndCurrentSession treat any value at
        // or below zero as unset.
        data.bestLapSeconds = -1f;
        data.bestLapNumber = 0;
        data.isCompleted = false;
        data.isDemoSession = false;
        data.timeline = new List<SessionTimelineEvent>();

        sessionHistory.Add(data);

        // Trimming removes from the front, so the just-added session survives even with a limit of
        // 1.
        TrimHistory();

        // Passing false defers notification and saving to the two calls below, so one start
        // produces a single save.
        AddTimelineEvent(
            SessionTimelineEventType.SessionStart,
            "Session started",
            "Telemetry connected.",
            0,
            false
        );

        NotifySessionChanged();
        SaveIfNeeded();

        if (enableDebugLogs)
            Debug.Log($"[SessionHistory] New session started | Type={data.sessionType} | Track={data.trackName} | Stored={sessionHistory.Count}");
    }

    public void EndCurrentSession()
    {
        SessionHistoryData current = LastSession;

        if (current == null)
            return;

        // Demo sessions are already marked completed, but this check also keeps them from gaining
        // an end event.
        if (current.isDemoSession)
            return;

        // Prevents a second SessionEnd event and end time if ending is requested twice.
        if (current.isCompleted)
            return;

        current.isCompleted = true;
        current.endDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        // For example 12 laps with a best of 95.4 seconds gives "Completed 12 laps. Best lap
        // 1:35.400."
        string summary =
            $"Completed {current.completedLaps} laps.";

        if (current.bestLapSeconds > 0f)
            summary += $" Best lap {FormatLapTime(current.bestLapSeconds)}.";

        AddTimelineEvent(
            SessionTimelineEventType.SessionEnd,
            "Session ended",
            summary,
            current.completedLaps,
            false
        );

        NotifySessionChanged();
        SaveIfNeeded();

        if (enableDebugLogs)
            Debug.Log("[SessionHistory] Session ended.");
    }

    // =========================================================
    // TIMELINE EVENTS
    // =========================================================

    public void RegisterCompletedLap(int lapNumber, float lapTimeSeconds)
    {
        SessionHistoryData current = LastSession;

        if (current == null)
            return;

        if (current.isDemoSession)
            return;

        // The lap count only rises, so a late or repeated lap number does not lower it; lap 5
        // arriving after lap 7 leaves 7.
        if (lapNumber > current.completedLaps)
            current.completedLaps = lapNumber;

        // A zero, negative, NaN or infinite time still counts the lap and saves, but can never
        // become the best lap.
        if (lapTimeSeconds <= 0f || float.IsNaN(lapTimeSeconds) || float.IsInfinity(lapTimeSeconds))
        {
            NotifySessionChanged();
            SaveIfNeeded();
            return;
        }

        // An unset best is replaced by the first valid time; after that only a strictly faster
        // time wins, so an equal time keeps the earlier lap number. For example a best of 100.2
        // and a lap of 99.8 records a new FastestLap event for that lap.
        if (current.bestLapSeconds <= 0f || lapTimeSeconds < current.bestLapSeconds)
        {
            current.bestLapSeconds = lapTimeSeconds;
            current.bestLapNumber = lapNumber;

            AddTimelineEvent(
                SessionTimelineEventType.FastestLap,
                "Fastest lap",
                $"Lap {lapNumber} • {FormatLapTime(lapTimeSeconds)}",
                lapNumber,
                false
            );
        }

        NotifySessionChanged();
        SaveIfNeeded();
    }

    public void RegisterPitStop(int lapNumber, float pitStopSeconds = -1f)
    {
        SessionHistoryData current = LastSession;

        if (current == null || current.isDemoSession)
            return;

        string description;

        // Durations at or below zero are treated as unknown and left out; 23.46 shows as "Pit stop
        // 23.5s".
        if (pitStopSeconds > 0f)
            description = $"Lap {lapNumber} • " + $"Pit stop {pitStopSeconds:F1}s";
        else
            description = $"Lap {lapNumber}";

        // Uses the default notifyAndSave, so this event notifies and saves by itself.
        AddTimelineEvent(
            SessionTimelineEventType.PitStop,
            "Pit stop",
            description,
            lapNumber
        );
    }

    public void RegisterRaceEvent(string title, string description, int lapNumber = 0)
    {
        SessionHistoryData current = LastSession;

        if (current == null || current.isDemoSession)
            return;

        AddTimelineEvent(
            SessionTimelineEventType.RaceEvent,
            title,
            description,
            lapNumber
        );
    }

    public void RegisterAICoachNote(string message, int lapNumber = 0)
    {
        SessionHistoryData current = LastSession;

        if (current == null || current.isDemoSession)
            return;

        // Blank notes are dropped rather than stored as empty coach events.
        if (string.IsNullOrWhiteSpace(message))
            return;

        AddTimelineEvent(
            SessionTimelineEventType.AICoach,
            "AI Coach",
            message,
            lapNumber
        );
    }

    /// <summary>
    /// Public so callers can add any event type, but unlike the Register methods it does not check
    /// isDemoSession and writes into a demo session when one is last.
    /// </summary>
    public void AddTimelineEvent(
        SessionTimelineEventType eventType,
        string title,
        string description,
        int lapNumber = 0,
        bool notifyAndSave = true
    )
    {
        SessionHistoryData current = LastSession;

        if (current == null)
            return;

        if (current.timeline == null)
            current.timeline = new List<SessionTimelineEvent>();

        // Only the time of day is stored; the event itself carries no date.
        string timestamp = DateTime.Now.ToString("HH:mm:ss");

        SessionTimelineEvent timelineEvent =
            new SessionTimelineEvent(
                eventType,
                timestamp,
                string.IsNullOrWhiteSpace(title) ? "Event" : title,
                description ?? "",
                lapNumber
            );

        current.timeline.Add(timelineEvent);

        if (notifyAndSave)
        {
            NotifySessionChanged();
            SaveIfNeeded();
        }

        // Logs the title as passed, which differs from the stored one when it was blank.
        if (enableDebugLogs)
            Debug.Log($"[SessionHistory] Event added | {eventType} | {title}");
    }

    // =========================================================
    // DEMO HISTORY
    // =========================================================

    public void CreateDemoHistory()
    {
        // Replaces everything in memory, including real sessions; the saved file is untouched
        // because nothing here saves.
        sessionHistory.Clear();

        sessionHistory.Add(
            CreateDemoSessionData(
                sessionType: "Practice",
                trackName: "Spa-Francorchamps",
                endTime: DateTime.Now.AddHours(-5),
                completedLaps: 14,
                bestLapSeconds: 137.842f,
                bestLapNumber: 9,
                detailedTimeline: false
            )
        );

        sessionHistory.Add(
            CreateDemoSessionData(
                sessionType: "Race",
                trackName: "Le Mans",
                endTime: DateTime.Now.AddHours(-3),
                completedLaps: 18,
                bestLapSeconds: 239.514f,
                bestLapNumber: 11,
                detailedTimeline: false
            )
        );

        // Added last, so this detailed session becomes LastSession, making HasSession true while
        // HasRealSession stays false.
        sessionHistory.Add(
            CreateDemoSessionData(
                sessionType: "Race",
                trackName: "Imola",
                endTime: DateTime.Now.AddMinutes(-50),
                completedLaps: 22,
                bestLapSeconds: 102.386f,
                bestLapNumber: 4,
                detailedTimeline: true
            )
        );

        // No save here, so demo data lives only in memory.
        NotifySessionChanged();

        if (enableDebugLogs)
            Debug.Log($"[SessionHistory] Demo history created | {sessionHistory.Count} sessions.");
    }

    private SessionHistoryData CreateDemoSessionData(
        string sessionType,
        string trackName,
        DateTime endTime,
        int completedLaps,
        float bestLapSeconds,
        int bestLapNumber,
        bool detailedTimeline
    )
    {
        SessionHistoryData data = new SessionHistoryData();

        // The prefix only tags the id; isDemoSession is the flag the rest of the class checks.
        data.sessionId = "DEMO_" + Guid.NewGuid().ToString();
        data.sessionType = sessionType;
        data.trackName = trackName;
        // Each demo lasts 50 minutes ending at endTime, and its events sit at fixed offsets before
        // the end: 35, 24, 16 and 7 minutes.
        data.startDateTime = endTime.AddMinutes(-50).ToString("yyyy-MM-dd HH:mm:ss");
        data.endDateTime = endTime.ToString("yyyy-MM-dd HH:mm:ss");
        data.completedLaps = completedLaps;
        data.bestLapSeconds = bestLapSeconds;
        data.bestLapNumber = bestLapNumber;
        data.isCompleted = true;
        data.isDemoSession = true;
        data.timeline = new List<SessionTimelineEvent>();

        string startTime = endTime.AddMinutes(-50).ToString("HH:mm:ss");

        data.timeline.Add(
            new SessionTimelineEvent(
                SessionTimelineEventType.SessionStart,
                startTime,
                "Session started",
                "Telemetry connected.",
                0
            )
        );

        data.timeline.Add(
            new SessionTimelineEvent(
                SessionTimelineEventType.FastestLap,
                endTime.AddMinutes(-35).ToString("HH:mm:ss"),
                "Fastest lap",
                $"Lap {bestLapNumber} • " + FormatLapTime(bestLapSeconds),
                bestLapNumber
            )
        );

        // Only the detailed session gets race, pit stop and coach events, giving the UI a timeline
        // with every event type.
        if (detailedTimeline)
        {
            data.timeline.Add(
                new SessionTimelineEvent(
                    SessionTimelineEventType.RaceEvent,
                    endTime.AddMinutes(-24).ToString("HH:mm:ss"),
                    "Race event",
                    "Important on-track event recorded.",
                    0
                )
            );

            data.timeline.Add(
                new SessionTimelineEvent(
                    SessionTimelineEventType.PitStop,
                    endTime.AddMinutes(-16).ToString("HH:mm:ss"),
                    "Pit stop",
                    "Lap 15 • Four tyres changed.",
                    15
                )
            );

            data.timeline.Add(
                new SessionTimelineEvent(
                    SessionTimelineEventType.AICoach,
                    endTime.AddMinutes(-7).ToString("HH:mm:ss"),
                    "AI Coach",
                    "Pace remained consistent through the final stint.",
                    0
                )
            );
        }

        data.timeline.Add(
            new SessionTimelineEvent(
                SessionTimelineEventType.SessionEnd,
                endTime.ToString("HH:mm:ss"),
                "Session ended",
                $"{completedLaps} laps completed • " +
                "Best lap " + FormatLapTime(bestLapSeconds) + ".",
                completedLaps
            )
        );

        return data;
    }

    // =========================================================
    // SAVE / LOAD
    // =========================================================

    public SessionHistoryData GetSession(int index)
    {
        if (sessionHistory == null)
            return null;

        // Indexes count oldest first, with 0 as the oldest, and out-of-range values give null
        // instead of throwing.
        if (index < 0 || index >= sessionHistory.Count)
            return null;

        return sessionHistory[index];
    }

    public SessionHistoryData GetSessionNewestFirst(int newestIndex)
    {
        if (sessionHistory == null)
            return null;

        if (newestIndex < 0 || newestIndex >= sessionHistory.Count)
            return null;

        // Maps newest-first positions onto storage: with 5 sessions, newestIndex 0 reads index 4
        // and 4 reads index 0. Unlike SessionHistory, null entries are counted.
        int realIndex = sessionHistory.Count - 1 - newestIndex;

        return sessionHistory[realIndex];
    }

    public void ClearHistory()
    {
        // Memory is cleared even if deleting the files below fails.
        sessionHistory.Clear();

        try
        {
            // Both the current and legacy files are removed, so a later LoadHistory finds nothing
            // to restore or migrate.
            if (File.Exists(SavePath))
                File.Delete(SavePath);

            if (File.Exists(LegacySavePath))
                File.Delete(LegacySavePath);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[SessionHistory] Could not delete history: {ex.Message}");
        }

        NotifySessionChanged();

        if (enableDebugLogs)
            Debug.Log("[SessionHistory] Session history cleared.");
    }

    public void ClearLastSession()
    {
        if (sessionHistory == null || sessionHistory.Count == 0)
            return;

        // Drops the newest entry, so the previous session becomes current for the Register
        // methods.
        sessionHistory.RemoveAt(sessionHistory.Count - 1);
        SaveIfNeeded();
        NotifySessionChanged();
    }

    private void TrimHistory()
    {
        // Sessions are removed from the front, oldest first; with 22 entries and a limit of 20,
        // the first two go.
        int limit = Mathf.Max(1, maxStoredSessions);

        while (sessionHistory.Count > limit)
            sessionHistory.RemoveAt(0);
    }

    private void RemoveDemoSessions()
    {
        if (sessionHistory == null || sessionHistory.Count == 0)
            return;

        // Also removes null entries.
        sessionHistory.RemoveAll(session => session == null || session.isDemoSession);
    }

    private void RemoveInvalidEmptySessions()
    {
        if (sessionHistory == null)
        {
            sessionHistory = new List<SessionHistoryData>();
            return;
        }

        // A null entry, or one with no id, track, type, laps or events, is removed; an entry with
        // any one of these set stays.
        sessionHistory.RemoveAll(session =>
            session == null ||
            (string.IsNullOrWhiteSpace(session.sessionId) &&
            string.IsNullOrWhiteSpace(session.trackName) &&
            string.IsNullOrWhiteSpace(session.sessionType) &&
            session.completedLaps <= 0 &&
            (session.timeline == null || session.timeline.Count == 0))
        );
    }

    public void SaveHistory()
    {
        try
        {
            // Only non-null real sessions are written, so a list holding only demos writes an
            // empty session list over the file.
            List<SessionHistoryData> realSessions = new List<SessionHistoryData>();

            for (int i = 0; i < sessionHistory.Count; i++)
            {
                SessionHistoryData session = sessionHistory[i];

                if (session == null)
                    continue;

                if (!session.isDemoSession)
                    realSessions.Add(session);
            }

            SessionHistorySaveData saveData = new SessionHistorySaveData();
            saveData.sessions = realSessions;

            // JsonUtility cannot serialize a bare list at top level, so the sessions go through
            // the wrapper type, pretty-printed.
            string json = JsonUtility.ToJson(saveData, true);

            File.WriteAllText(SavePath, json);

            if (enableDebugLogs)
                Debug.Log($"[SessionHistory] History saved | {realSessions.Count} real sessions | " + SavePath);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so callers never see an exception and memory
            // stays as it was.
            Debug.LogError($"[SessionHistory] Save failed: {ex.Message}");
        }
    }

    public void SaveLastSession()
    {
        // Backward-compatible wrapper.
        SaveHistory();
    }

    private void SaveIfNeeded()
    {
        if (!autoSave)
            return;

        // The start, end, Register and ClearLastSession paths save through here, so with autoSave
        // off their changes stay in memory until SaveHistory is called.
        SaveHistory();
    }

    public void LoadHistory()
    {
        // The legacy file is consulted only when the current file is missing, blank, unreadable or
        // holds no session list.
        if (TryLoadNewHistory())
            return;

        TryMigrateLegacyLastSession();
    }

    private bool TryLoadNewHistory()
    {
        try
        {
            if (!File.Exists(SavePath))
                return false;

            string json = File.ReadAllText(SavePath);

            if (string.IsNullOrWhiteSpace(json))
                return false;

            SessionHistorySaveData saveData = JsonUtility.FromJson<SessionHistorySaveData>(json);

            if (saveData == null || saveData.sessions == null)
                return false;

            // Swaps in the loaded list object, discarding the in-memory sessions, including any
            // demo ones.
            sessionHistory = saveData.sessions;
            // Runs before notifying so listeners see the cleaned, sorted and trimmed list.
            PrepareLoadedHistory();

            NotifySessionChanged();

            if (enableDebugLogs)
                Debug.Log($"[SessionHistory] Loaded history | {sessionHistory.Count} sessions.");

            return true;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[SessionHistory] History load failed: {ex.Message}");
            return false;
        }
    }

    private void TryMigrateLegacyLastSession()
    {
        try
        {
            if (!File.Exists(LegacySavePath))
                return;

            string json = File.ReadAllText(LegacySavePath);

            if (string.IsNullOrWhiteSpace(json))
                return;

            LegacySessionHistorySaveData legacyData =
                JsonUtility.FromJson<LegacySessionHistorySaveData>(json);

            if (legacyData == null || legacyData.lastSession == null)
                return;

            SessionHistoryData migrated = legacyData.lastSession;

            // The legacy session is forced to count as real so SaveHistory will write it.
            migrated.isDemoSession = false;

            if (migrated.timeline == null)
                migrated.timeline = new List<SessionTimelineEvent>();

            // Migration replaces the in-memory history with the single legacy session.
            sessionHistory.Clear();
            sessionHistory.Add(migrated);
            TrimHistory();

            // Saves immediately regardless of autoSave, so the next load finds the new file and
            // skips migration.
            SaveHistory();
            NotifySessionChanged();

            if (enableDebugLogs)
                Debug.Log("[SessionHistory] Migrated legacy last-session file into new history.");
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[SessionHistory] Legacy migration failed: {ex.Message}");
        }
    }

    private void PrepareLoadedHistory()
    {
        if (sessionHistory == null)
        {
            sessionHistory = new List<SessionHistoryData>();
            return;
        }

        for (int i = 0; i < sessionHistory.Count; i++)
        {
            SessionHistoryData data = sessionHistory[i];

            if (data == null)
                continue;

            // Anything read from disk is treated as real, so it is kept in later saves.
            data.isDemoSession = false;

            if (data.timeline == null)
                data.timeline = new List<SessionTimelineEvent>();
        }

        // Order matters: nulls and empty entries go before sorting, and trimming after sorting
        // drops the oldest by time rather than by file order.
        RemoveInvalidEmptySessions();
        SortHistoryChronologically();
        TrimHistory();
    }

    private void SortHistoryChronologically()
    {
        sessionHistory.Sort(delegate(SessionHistoryData a, SessionHistoryData b)
        {
            DateTime aTime = GetSessionSortTime(a);
            DateTime bTime = GetSessionSortTime(b);

            // Ascending order puts the newest last, making it the current session.
            return aTime.CompareTo(bTime);
        });
    }

    private DateTime GetSessionSortTime(SessionHistoryData session)
    {
        if (session == null)
            return DateTime.MinValue;

        // The end time is used first; a session with no parseable end time falls back to its start
        // time.
        if (!string.IsNullOrWhiteSpace(session.endDateTime) &&
            DateTime.TryParse(session.endDateTime, out DateTime endTime))
        {
            return endTime;
        }

        if (!string.IsNullOrWhiteSpace(session.startDateTime) &&
            DateTime.TryParse(session.startDateTime, out DateTime startTime))
        {
            return startTime;
        }

        // Sessions with missing or unparseable times sort before all others and are the first to
        // be trimmed.
        return DateTime.MinValue;
    }

    public void LoadLastSession()
    {
        // Backward-compatible wrapper.
        LoadHistory();
    }

    // =========================================================
    // FORMATTERS
    // =========================================================

    public string FormatLapTime(float seconds)
    {
        // Non-positive and non-finite values show as a placeholder.
        if (seconds <= 0f || float.IsNaN(seconds) || float.IsInfinity(seconds))
            return "--:--.---";

        int minutes = Mathf.FloorToInt(seconds / 60f);
        float remainingSeconds = seconds - minutes * 60f;

        // 137.842 gives 2 minutes with 17.842 left, shown as "2:17.842"; seconds under 10 are
        // zero-padded, so 65.5 becomes "1:05.500".
        return $"{minutes}:{remainingSeconds:00.000}";
    }
    private void NotifySessionChanged()
    {
        // Subscribers of either event are notified on every change that goes through this method.
        SessionChanged?.Invoke();
        HistoryChanged?.Invoke();
    }
}
