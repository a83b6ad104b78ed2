/// <summary>
/// Unknown comes first, so a value that was never assigned reads as Unknown.
/// </summary>
public enum OpponentRelationship
{
    Unknown,
    SameClassForPositionAhead,
    SameClassForPositionBehind,
    SameClassLapAhead,
    SameClassLapBehind,
    FasterClassAhead,
    FasterClassBehind,
    SlowerClassAhead,
    SlowerClassBehind
}
