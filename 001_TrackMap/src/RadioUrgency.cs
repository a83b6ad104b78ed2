/// <summary>
/// Low comes first, so an urgency that was never assigned reads as Low.
/// </summary>
public enum RadioUrgency
{
    Low,
    Medium,
    Critical
}
