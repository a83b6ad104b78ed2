[System.Serializable]
public class SessionTimelineEvent
{
    public SessionTimelineEventType eventType;
    public string timeText;
    public string title;
    public string description;

    /// <summary>
    /// Lap number on which the event happened.
    /// Zero means no lap context, for example session start/end.
    /// </summary>
    public int lapNumber;

    public SessionTimelineEvent(
        SessionTimelineEventType eventType,
        string timeText,
        string title,
        string description,
        int lapNumber = 0)
    {
        this.eventType = eventType;
        this.timeText = timeText;
        this.title = title;
        this.description = description;
        this.lapNumber = lapNumber;
    }
}
