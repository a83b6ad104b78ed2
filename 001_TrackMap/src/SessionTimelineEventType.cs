/// <summary>
/// Saved as a number in the session history file, so the order of the values must not change.
/// </summary>
public enum SessionTimelineEventType
{
    SessionStart,
    FastestLap,
    PitStop,
    RaceEvent,
    AICoach,
    SessionEnd
}
