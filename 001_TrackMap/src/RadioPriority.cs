/// <summary>
/// Radio call priority, lowest first: RadioPriorityManager compares priorities by their order.
/// </summary>
public enum RadioPriority
{
    Low,
    Normal,
    Important,
    High,
    Critical
}
