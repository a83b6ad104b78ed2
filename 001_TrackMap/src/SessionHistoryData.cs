/*
 * Serializable records for saved session history: one session with its laps, best lap, start and
 * end text and timeline events, a wrapper holding many sessions, and a single-session shape.
 */
using System.Collections.Generic;

[System.Serializable]
public class SessionHistoryData
{
    public string sessionId = "";
    public string sessionType = "";
    public string trackName = "";

    public int completedLaps;
    public int bestLapNumber;
    public bool isCompleted;
    public bool isDemoSession;

    public string startDateTime = "";
    public string endDateTime = "";

    /// <summary>
    /// Starts at -1 until a best lap time is stored.
    /// </summary>
    public float bestLapSeconds = -1f;

    public List<SessionTimelineEvent> timeline =
        new List<SessionTimelineEvent>();
}

[System.Serializable]
public class SessionHistorySaveData
{
    public List<SessionHistoryData> sessions =
        new List<SessionHistoryData>();
}

[System.Serializable]
public class LegacySessionHistorySaveData
{
    public SessionHistoryData lastSession;
}
