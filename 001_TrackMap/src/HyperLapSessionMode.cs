/// <summary>
/// Saved as 0, 1 or 2 by SessionModeController, so keep this order.
/// </summary>
public enum HyperLapSessionMode
{
    Auto,
    Practice,
    Race
}
