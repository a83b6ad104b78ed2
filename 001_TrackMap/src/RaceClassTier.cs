/// <summary>
/// Car classes from slowest to fastest; RaceContextController compares tiers by their order.
/// </summary>
public enum RaceClassTier
{
    Unknown,
    GT3,
    LMP3,
    LMP2,
    Hypercar
}
