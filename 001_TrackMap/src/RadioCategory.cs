/// <summary>
/// Traffic is the zero value, so an unset category reads as Traffic.
/// </summary>
public enum RadioCategory
{
    Traffic,
    Telemetry,
    Sectors,
    Strategy
}
