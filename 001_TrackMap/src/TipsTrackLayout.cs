/*
 * Turns with start and end distances in metres, marked [Serializable] so TrackDatabase can store
 * them with JsonUtility.
 */
using System.Collections.Generic;

[System.Serializable]
public class TipsTrackLayout
{
    public List<TipsTrackTurn> turns = new List<TipsTrackTurn>();
}

[System.Serializable]
public class TipsTrackTurn
{
    public int turnNumber;
    public string turnName;
    public float startDistanceMeters;
    public float endDistanceMeters;
}
