/// <summary>
/// Checking comes first, so a state that was never set is never Active.
/// </summary>
public enum HyperLapLicenseState
{
    Checking,
    Active,
    NeedsActivation,
    Invalid,
    DeviceLimitReached,
    NetworkUnavailable,
    ServerUnavailable,
    InvalidServerResponse
}
