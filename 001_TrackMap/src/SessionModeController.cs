/*
 * Update polls LMUDataReader each frame and keeps the session number from recent scoring, or
 * NO_SESSION when scoring has gone stale. SetSelectedMode saves the user's mode to PlayerPrefs,
 * and Awake reads it back. Both raise StateChanged only when their value actually changes, so
 * listeners can read IsRaceMode and DetectedSessionName again.
 */
using System;
using UnityEngine;

/// <summary>
/// Decides whether the app treats the current session as a race. Auto follows the simulator's
/// session (mSession 10 to 13 is a race); Practice and Race override it. The choice is saved.
/// </summary>
public class SessionModeController : MonoBehaviour
{
    public static SessionModeController Instance { get; private set; }

    private const string PREF_SESSION_MODE = "HyperLap_SessionMode";
    /// <summary>
    /// Stands for no recent scoring and matches none of the session ranges, so Auto reads as not a
    /// race.
    /// </summary>
    private const int NO_SESSION = -1;

    [Header("References")]
    [SerializeField] private LMUDataReader lmuDataReader;

    /// <summary>
    /// Starts at NO_SESSION, so the first frame with a real session counts as a change.
    /// </summary>
    private int detectedSession = NO_SESSION;

    public event Action StateChanged;

    public HyperLapSessionMode SelectedMode { get; private set; }

    public string DetectedSessionName
    {
        get
        {
            // Session 3 reads "Practice", 7 reads "Qualifying" and 12 reads "Race"; a value
            // outside 1 to 13 other than -1 reads "Unknown Session".
            if (detectedSession >= 1 && detectedSession <= 4) return "Practice";
            if (detectedSession >= 5 && detectedSession <= 8) return "Qualifying";
            if (detectedSession == 9) return "Warmup";
            if (detectedSession >= 10 && detectedSession <= 13) return "Race";
            return detectedSession == NO_SESSION ? "No session detected" : "Unknown Session";
        }
    }

    public bool IsRaceMode
    {
        get
        {
            switch (SelectedMode)
            {
                case HyperLapSessionMode.Race:
                    return true;

                case HyperLapSessionMode.Practice:
                    return false;

                default:
                    return detectedSession >= 10 && detectedSession <= 13;
            }
        }
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        // A stored value out of range is clamped: 7 becomes 2 (Race) and -3 becomes 0 (Auto).
        SelectedMode = (HyperLapSessionMode)Mathf.Clamp(PlayerPrefs.GetInt(PREF_SESSION_MODE, 0), 0, 2);
    }

    private void Update()
    {
        if (lmuDataReader == null)
        {
            lmuDataReader = FindFirstObjectByType<LMUDataReader>();
        }

        // Stale scoring counts as no session, even if the last mSession read was a race.
        int session = lmuDataReader != null && lmuDataReader.HasRecentScoringUpdate
            ? lmuDataReader.LatestScoring.mSession
            : NO_SESSION;

        // Listeners are told only when the session number changes, not on every frame.
        if (session == detectedSession)
        {
            return;
        }

        detectedSession = session;
        Debug.Log($"[SessionModeController] Detected session: {DetectedSessionName} | RaceMode={IsRaceMode}");
        StateChanged?.Invoke();
    }

    public void SetSelectedMode(HyperLapSessionMode mode)
    {
        if (mode == SelectedMode)
        {
            return;
        }

        SelectedMode = mode;
        PlayerPrefs.SetInt(PREF_SESSION_MODE, (int)mode);
        PlayerPrefs.Save();

        Debug.Log($"[SessionModeController] Selected mode: {mode} | RaceMode={IsRaceMode}");
        StateChanged?.Invoke();
    }
}
