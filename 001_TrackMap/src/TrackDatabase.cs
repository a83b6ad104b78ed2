/*
 * Awake loads the whole file into data once. After that, reads and writes go through FindEntry
 * against that in-memory copy, and each RegisterLearnedLayout rewrites the complete file. If a
 * load fails, the database stays empty and a later save writes out only what has been learned
 * since.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The corner layouts per track that TipsManager learns, kept in a JSON file under
/// persistentDataPath so a track's layout is found again after a restart. Track names match
/// ignoring case and surrounding spaces.
/// </summary>
public class TrackDatabase : MonoBehaviour, ITipsTrackDatabaseProvider
{
    [Header("Storage")]
    [Tooltip("Bestandsnaam onder persistentDataPath.")]
    [SerializeField] private string fileName = "HyperLap_TrackDatabase.json";

    [Header("Debug")]
    [SerializeField] private bool enableDebugLogs = true;

    [Serializable]
    private class TrackEntry
    {
        public string trackName = "";
        public List<TipsTrackTurn> turns = new List<TipsTrackTurn>();
    }

    [Serializable]
    private class TrackDatabaseSaveData
    {
        public List<TrackEntry> tracks = new List<TrackEntry>();
    }

    /// <summary>
    /// The in-memory copy of the file. A load replaces it only when the JSON parses into an object
    /// that has a tracks list.
    /// </summary>
    private TrackDatabaseSaveData data = new TrackDatabaseSaveData();

    private string SavePath => Path.Combine(Application.persistentDataPath, fileName);

    private void Awake()
    {
        Load();
    }

    public bool TryGetLayoutForTrack(string trackName, out TipsTrackLayout layout)
    {
        layout = null;

        TrackEntry entry = FindEntry(trackName);

        if (entry == null || entry.turns == null || entry.turns.Count == 0)
        {
            return false;
        }

        layout = new TipsTrackLayout();
        // The list is copied, so callers can add or remove turns without changing the stored
        // entry; the TipsTrackTurn objects themselves are shared.
        layout.turns = new List<TipsTrackTurn>(entry.turns);
        return true;
    }

    public bool RegisterLearnedLayout(string trackName, List<TipsTrackTurn> turns)
    {
        // A blank name, or a null or empty turn list, is refused before anything changes.
        if (string.IsNullOrWhiteSpace(trackName) || turns == null || turns.Count == 0)
        {
            return false;
        }

        TrackEntry entry = FindEntry(trackName);

        if (entry == null)
        {
            entry = new TrackEntry();
            // The name is stored trimmed but with its case as given; later lookups ignore case.
            entry.trackName = trackName.Trim();
            data.tracks.Add(entry);
        }

        // An entry that already exists has its turns replaced in full, not merged.
        entry.turns = new List<TipsTrackTurn>(turns);

        // When writing fails, the new turns stay in memory for this run but the caller gets false.
        if (!Save())
        {
            return false;
        }

        if (enableDebugLogs)
        {
            Debug.Log($"[TrackDatabase] Layout saved | Track={entry.trackName} | Turns={entry.turns.Count}");
        }

        return true;
    }

    private TrackEntry FindEntry(string trackName)
    {
        if (string.IsNullOrWhiteSpace(trackName))
        {
            return null;
        }

        string key = trackName.Trim();

        for (int i = 0; i < data.tracks.Count; i++)
        {
            TrackEntry entry = data.tracks[i];

            // The first match wins, so " Spa " and "spa" find the same entry.
            if (entry != null && string.Equals(entry.trackName, key, StringComparison.OrdinalIgnoreCase))
            {
                return entry;
            }
        }

        return null;
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(SavePath))
            {
                // With no file yet the database starts empty, and the first save creates it.
                return;
            }

            TrackDatabaseSaveData loaded = JsonUtility.FromJson<TrackDatabaseSaveData>(File.ReadAllText(SavePath));

            // JSON that gives null or has no tracks list leaves the current empty data in place.
            if (loaded != null && loaded.tracks != null)
            {
                data = loaded;
            }

            if (enableDebugLogs)
            {
                Debug.Log($"[TrackDatabase] Loaded | Tracks={data.tracks.Count}");
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[TrackDatabase] Load failed: {ex.Message}");
        }
    }

    private bool Save()
    {
        try
        {
            // Written pretty-printed, and the file is replaced as a whole on every save.
            File.WriteAllText(SavePath, JsonUtility.ToJson(data, true));
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[TrackDatabase] Save failed: {ex.Message}");
            return false;
        }
    }
}
