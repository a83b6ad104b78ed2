using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Knows where Le Mans Ultimate is installed: the folder that holds Installed\Locations, where the
/// track map reads its circuits. It is detected among the usual Steam folders or picked by the
/// user, and kept in PlayerPrefs.
/// </summary>
public class LmuInstallationManager : MonoBehaviour
{
    private const string PREF_INSTALL_PATH = "HyperLap_LmuInstallPath";

    public static LmuInstallationManager Instance { get; private set; }

    /// <summary>
    /// What the last detection or folder choice came to, for the settings screen.
    /// </summary>
    public static string StatusMessage { get; private set; } = string.Empty;

    /// <summary>
    /// The kept folder; empty until one is detected or picked.
    /// </summary>
    public static string InstallPath => PlayerPrefs.GetString(PREF_INSTALL_PATH, string.Empty);

    /// <summary>
    /// True only while the kept folder still holds Installed\Locations.
    /// </summary>
    public static bool TryGetInstallPath(out string installPath)
    {
        installPath = InstallPath;
        return HoldsLocations(installPath);
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }

        Instance = this;

        // A folder kept from an earlier run is trusted while it still holds the circuits; otherwise
        // the usual places are searched before anything reads the path.
        if (TryGetInstallPath(out _))
        {
            StatusMessage = "LMU installation found.";
        }
        else
        {
            DetectAndConfigure();
        }
    }

    /// <summary>
    /// Searches the kept folder, then the same Steam folders as LmuTrackMapLoader, and keeps the
    /// first that holds Installed\Locations.
    /// </summary>
    public void DetectAndConfigure()
    {
        var candidates = new List<string> { InstallPath };
        candidates.Add(@"C:\Program Files (x86)\Steam\steamapps\common\Le Mans Ultimate");
        candidates.Add(@"C:\Program Files\Steam\steamapps\common\Le Mans Ultimate");

        for (var drive = 'C'; drive <= 'Z'; drive++)
        {
            candidates.Add($@"{drive}:\SteamLibrary\steamapps\common\Le Mans Ultimate");
        }

        foreach (var candidate in candidates)
        {
            if (HoldsLocations(candidate))
            {
                Keep(candidate);
                StatusMessage = "LMU installation found.";
                Debug.Log("[LmuInstallationManager] LMU installation found: " + InstallPath);
                return;
            }
        }

        StatusMessage = "LMU installation not found. Select your Le Mans Ultimate folder.";
        Debug.LogWarning("[LmuInstallationManager] " + StatusMessage);
    }

    /// <summary>
    /// Lets the user pick the folder; it is kept only when it holds Installed\Locations.
    /// </summary>
    public void SelectInstallFolder()
    {
        string selected;

        try
        {
            selected = ShowFolderDialog();
        }
        catch (Exception ex)
        {
            StatusMessage = "The folder dialog could not be opened: " + ex.Message;
            Debug.LogWarning("[LmuInstallationManager] " + StatusMessage);
            return;
        }

        if (string.IsNullOrWhiteSpace(selected))
        {
            StatusMessage = "No folder selected.";
            return;
        }

        if (!HoldsLocations(selected))
        {
            StatusMessage = "This is not the Le Mans Ultimate folder: Installed\\Locations is missing.";
            Debug.LogWarning("[LmuInstallationManager] " + StatusMessage + " " + selected);
            return;
        }

        Keep(selected);
        StatusMessage = "LMU folder saved.";
        Debug.Log("[LmuInstallationManager] LMU folder selected: " + InstallPath);
    }

    /// <summary>
    /// Kept apart so that a missing Windows Forms fails inside SelectInstallFolder's try.
    /// </summary>
    private static string ShowFolderDialog()
    {
        using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
        {
            dialog.Description = "Select your Le Mans Ultimate folder";
            dialog.ShowNewFolderButton = false;

            if (TryGetInstallPath(out var current))
            {
                dialog.SelectedPath = current;
            }

            return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
        }
    }

    private static bool HoldsLocations(string folder)
    {
        return !string.IsNullOrWhiteSpace(folder) &&
               Directory.Exists(Path.Combine(folder, "Installed", "Locations"));
    }

    private static void Keep(string folder)
    {
        PlayerPrefs.SetString(PREF_INSTALL_PATH, Path.GetFullPath(folder));
        PlayerPrefs.Save();
    }
}
