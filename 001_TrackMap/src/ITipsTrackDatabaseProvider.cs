using System.Collections.Generic;

/// <summary>
/// Stores the corner layout TipsManager learns per track and hands it back on later laps.
/// </summary>
public interface ITipsTrackDatabaseProvider
{
    bool TryGetLayoutForTrack(string trackName, out TipsTrackLayout layout);

    bool RegisterLearnedLayout(string trackName, List<TipsTrackTurn> turns);
}
