/*
 * Runs an external overlay executable alongside this Unity app and sends it commands. Awake
 * creates the command server, and Start launches the process when the master
 * OverlaySettings.Enabled flag is on. Update then polls that flag at a throttled rate and
 * relaunches the process if it is enabled but no longer running. Edit-mode and layout requests go
 * to the overlay as string commands through the shared command server. On application quit, the
 * overlay can be closed and the server is disposed; OnDestroy disposes the server only if quitting
 * has not already done so.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class OverlayProcessManager : MonoBehaviour
{
    [Header("Overlay Executable")]
    [Tooltip("Volledig pad naar HyperLapsOverlay.exe. Voor development mag dit een absolute path zijn.")]
    [SerializeField]
    private string overlayExecutablePath = @"Overlay\HyperLapsOverlay.exe";

    [Header("Startup")]
    [SerializeField] private bool startOverlayAutomatically = true;
    [SerializeField] private bool closeOverlayWithHyperLap = true;

    [Header("Runtime Sync")]
    [SerializeField] private bool syncWithOverlaySettings = true;
    [SerializeField] private float settingsCheckInterval = 0.5f;

    [Header("Debug")]
    [SerializeField] private bool enableDebugLogs = true;

    /// <summary>
    /// Tracked handle of the process this component launched. IsOverlayRunning and StopOverlay
    /// dispose it and set it to null once it has exited or been stopped, so a non-null value may
    /// still refer to an exited process until one of them runs.
    /// </summary>
    private Process overlayProcess;

    private OverlayCommandServer commandServer;

    /// <summary>
    /// Set in OnApplicationQuit so OnDestroy, which runs later during shutdown, does not dispose
    /// the command server a second time.
    /// </summary>
    private bool applicationQuitting;

    /// <summary>
    /// Last value of OverlaySettings.Enabled seen by Update. It is used only to detect and log a
    /// change; SetOverlayEnabled also writes it so its own change is not reported again.
    /// </summary>
    private bool lastOverlayEnabledState;

    /// <summary>
    /// Local record of the last edit-mode request; the overlay is never asked whether it is
    /// actually in edit mode.
    /// </summary>
    private bool editModeRequested;
    public bool IsEditModeRequested => editModeRequested;

    private float nextSettingsCheckTime;

    #region Unity lifecycle

    private void Awake()
    {
        // Lets Update keep polling and restarting the overlay while this window is unfocused.
        Application.runInBackground = true;

        lastOverlayEnabledState = OverlaySettings.Enabled;

        commandServer = new OverlayCommandServer();
        commandServer.Start();
    }

    private void Start()
    {
        if (startOverlayAutomatically && OverlaySettings.Enabled)
        {
            StartOverlay();
        }
        else
        {
            Log("Overlay startup skipped. Master overlay setting is disabled.");
        }
    }

    private void Update()
    {
        if (!syncWithOverlaySettings)
            return;

        if (Time.unscaledTime < nextSettingsCheckTime)
            return;

        // Unscaled time keeps the poll running when timeScale is 0. The interval is floored at 0.1
        // s, so an inspector value of 0 still means at most ten checks per second, and the default
        // 0.5 means about two.
        nextSettingsCheckTime = Time.unscaledTime + Mathf.Max(0.1f, settingsCheckInterval);

        bool currentEnabled = OverlaySettings.Enabled;

        if (currentEnabled != lastOverlayEnabledState)
        {
            lastOverlayEnabledState = currentEnabled;

            if (currentEnabled)
            {
                Log("Overlay enabled; ensuring process is running.");
            }
            else
            {
                // WPF hides itself once it loads OverlaySettings.Enabled == false.
                // We intentionally keep the process alive so it can show again later.
                Log("Overlay disabled; process remains running and WPF will hide its window.");
            }
        }

        // Safety: if it gets enabled and process died unexpectedly, restart it.
        if (currentEnabled && !IsOverlayRunning())
        {
            StartOverlay();
        }
    }

    private void OnApplicationQuit()
    {
        applicationQuitting = true;

        if (closeOverlayWithHyperLap)
        {
            // StopOverlay can block this thread for about two seconds per process while it waits
            // for exit.
            StopOverlay();
        }

        DisposeCommandServer();
    }

    private void OnDestroy()
    {
        if (!applicationQuitting)
        {
            DisposeCommandServer();
        }
    }

    #endregion

    #region Process control

    /// <summary>
    /// Starts the Overlay process once HyperLap is running.
    /// </summary>
    public void StartOverlay()
    {
        // Guards run in this order: master flag, an existing instance (tracked or found by name,
        // so a second copy is not launched), an empty path, then the resolved file on disk.
        if (!OverlaySettings.Enabled)
        {
            Log("Overlay not started because master setting is disabled.");
            return;
        }

        if (IsOverlayRunning())
        {
            Log("Overlay already running.");
            return;
        }

        if (string.IsNullOrWhiteSpace(overlayExecutablePath))
        {
            Debug.LogError($"[OverlayProcess] Overlay executable path is empty.");
            return;
        }

        // The configured path is used only if neither bundled location exists; see
        // ResolveExecutablePath.
        string fullPath = ResolveExecutablePath(overlayExecutablePath);

        Log($"Resolved overlay executable: {fullPath}");

        if (!File.Exists(fullPath))
        {
            Debug.LogError(
                $"[OverlayProcess] Overlay executable not found: {fullPath}");
            return;
        }

        try
        {
            string workingDirectory = Path.GetDirectoryName(fullPath);

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = fullPath,
                WorkingDirectory = string.IsNullOrWhiteSpace(workingDirectory)
                    ? Environment.CurrentDirectory
                    : workingDirectory,
                UseShellExecute = true,
                CreateNoWindow = false
            };

            overlayProcess = Process.Start(startInfo);

            if (overlayProcess == null)
            {
                Debug.LogError("[OverlayProcess] Failed to start overlay process.");
                return;
            }

            Log("Overlay started.");
        }
        catch (Exception ex)
        {
            Debug.LogError($"[OverlayProcess] Could not start overlay: {ex.Message}");
        }
    }

    /// <summary>
    /// Stops the overlay process, including instances found by name.
    /// </summary>
    public void StopOverlay()
    {
        // Stopping the overlay also drops the edit-mode request, so a relaunched overlay starts
        // with the flag off.
        editModeRequested = false;

        bool stoppedAny = false;

        try
        {
            if (overlayProcess != null)
            {
                try
                {
                    if (!overlayProcess.HasExited)
                    {
                        CloseProcessGracefully(overlayProcess);
                        stoppedAny = true;
                    }
                }
                catch
                {
                    // Ignore.
                }
                finally
                {
                    overlayProcess.Dispose();
                    overlayProcess = null;
                }
            }

            // Safety fallback: stop process by name if our reference was lost.
            Process[] overlayProcesses =
                Process.GetProcessesByName("HyperLapsOverlay");

            foreach (Process process in overlayProcesses)
            {
                try
                {
                    CloseProcessGracefully(process);
                    stoppedAny = true;
                }
                catch
                {
                    // Ignore.
                }
                finally
                {
                    process.Dispose();
                }
            }

            Log(stoppedAny ? "Overlay stopped." : "Overlay was not running.");
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[OverlayProcess] Error while stopping overlay: {ex.Message}");
        }
    }

    private void CloseProcessGracefully(Process process)
    {
        if (process == null)
            return;

        try
        {
            if (process.HasExited)
                return;

            // WPF responds to normal close request.
            if (process.CloseMainWindow())
            {
                if (!process.WaitForExit(1500))
                {
                    process.Kill();
                    process.WaitForExit(500);
                }
            }
            else
            {
                process.Kill();
                process.WaitForExit(500);
            }
        }
        catch
        {
            // Ignore shutdown failures.
        }
    }

    public bool ToggleEditMode()
    {
        if (!OverlaySettings.Enabled)
            return false;

        if (!IsOverlayRunning())
            StartOverlay();

        // The flag flips even when the master flag allows it but the launch just failed; the
        // command is still queued for the server.
        editModeRequested = !editModeRequested;

        SendOverlayCommand(editModeRequested ? "ENTER_EDIT_MODE" : "EXIT_EDIT_MODE");

        // Returns the new requested state; returns false without touching the flag when the master
        // setting is off.
        return editModeRequested;
    }

    public void EnterEditMode()
    {
        if (!OverlaySettings.Enabled)
            return;

        if (!IsOverlayRunning())
            StartOverlay();

        editModeRequested = true;

        SendOverlayCommand("ENTER_EDIT_MODE");
    }

    /// <summary>
    /// Unlike EnterEditMode, this does not check the master flag, so edit mode can always be
    /// cleared.
    /// </summary>
    public void ExitEditMode()
    {
        editModeRequested = false;

        SendOverlayCommand("EXIT_EDIT_MODE");
    }

    public void ResetOverlayLayout()
    {
        editModeRequested = false;

        // A running overlay is told to reset its layout itself. Otherwise the saved layout file
        // under local application data is deleted so the next launch uses its default layout.
        if (IsOverlayRunning())
        {
            SendOverlayCommand("RESET_LAYOUT");
            return;
        }

        try
        {
            string path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "HyperLap",
                "OverlayLayout.json");

            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[OverlayProcess] Could not reset overlay layout: {ex.Message}");
        }
    }

    private void SendOverlayCommand(string command)
    {
        // Commands are silently dropped once the server has been disposed during quit or destroy.
        if (commandServer == null)
            return;

        commandServer.SendCommand(command);

        Log($"Command queued: {command}");
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Has a side effect: a tracked process that has exited, or that throws when queried, is
    /// disposed and cleared. It then falls back to a name scan, so untracked instances count as
    /// running. Any failure during the scan reports not running.
    /// </summary>
    public bool IsOverlayRunning()
    {
        if (overlayProcess != null)
        {
            try
            {
                if (!overlayProcess.HasExited)
                    return true;

                overlayProcess.Dispose();
                overlayProcess = null;
            }
            catch
            {
                try
                {
                    overlayProcess.Dispose();
                }
                catch
                {
                }

                overlayProcess = null;
            }
        }

        try
        {
            Process[] overlayProcesses =
                Process.GetProcessesByName("HyperLapsOverlay");

            bool running = overlayProcesses.Length > 0;

            foreach (Process process in overlayProcesses)
            {
                // Every Process returned by the scan is disposed; only the count is kept.
                process.Dispose();
            }

            return running;
        }
        catch
        {
            return false;
        }
    }

    public void SetOverlayEnabled(bool enabled)
    {
        OverlaySettings.Enabled = enabled;
        // Syncing the cached state keeps Update from logging this change again. Passing false only
        // saves the setting; the running process is left alone.
        lastOverlayEnabledState = enabled;

        if (enabled)
        {
            StartOverlay();
        }
    }

    public void RestartOverlay()
    {
        if (!OverlaySettings.Enabled)
        {
            Log("Restart skipped because master overlay setting is disabled.");
            return;
        }

        // StopOverlay clears the tracked handle, so StartOverlay's running check then depends on
        // the name scan finding no instance left over.
        StopOverlay();
        StartOverlay();
    }

    /// <summary>
    /// Candidates in order: an Overlay folder beside the Unity project's Assets folder
    /// (Application.dataPath/..), then one under the app base directory, then the configured path
    /// as given if it is rooted, otherwise that path resolved against the base directory. Only the
    /// two bundled candidates are checked for existence here.
    /// </summary>
    private string ResolveExecutablePath(string configuredPath)
    {
        string unityProjectOverlay = Path.GetFullPath(
            Path.Combine(
                Application.dataPath,
                "..",
                "Overlay",
                "HyperLapsOverlay.exe"));

        if (File.Exists(unityProjectOverlay))
        {
            return unityProjectOverlay;
        }

        string runtimeOverlay = Path.GetFullPath(
            Path.Combine(
                AppContext.BaseDirectory,
                "Overlay",
                "HyperLapsOverlay.exe"));

        if (File.Exists(runtimeOverlay))
        {
            return runtimeOverlay;
        }

        if (Path.IsPathRooted(configuredPath))
        {
            return configuredPath;
        }

        return Path.GetFullPath(
            Path.Combine(
                AppContext.BaseDirectory,
                configuredPath));
    }

    private void DisposeCommandServer()
    {
        if (commandServer == null)
            return;

        commandServer.Dispose();
        commandServer = null;
    }

    private void Log(string message)
    {
        if (!enableDebugLogs)
            return;

        Debug.Log($"[OverlayProcess] {message}");
    }

    #endregion
}
