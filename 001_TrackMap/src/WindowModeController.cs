/*
 * Switches the app between borderless full-screen at the monitor's current resolution and a
 * fixed-size window, toggled by F11 through the Input System. Start forces borderless mode, so
 * isBorderless matches the real mode from the first frame. Each switch calls Screen.SetResolution
 * first and then updates the flag.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class WindowModeController : MonoBehaviour
{
    [Header("Window Mode")]
    [Tooltip("Breedte wanneer HyperLap in normale Windowed mode staat.")]
    [SerializeField] private int windowedWidth = 1280;

    [Tooltip("Hoogte wanneer HyperLap in normale Windowed mode staat.")]
    [SerializeField] private int windowedHeight = 720;

    /// <summary>
    /// Holds the last mode this component requested.
    /// </summary>
    private bool isBorderless = true;

    private void Start()
    {
        SetBorderless();
    }

    private void Update()
    {
        if (F11Pressed())
        {
            ToggleWindowMode();
        }
    }

    private bool F11Pressed()
    {
        // Keyboard.current is null when no keyboard is present, so that case is checked before the
        // key is read.
        return Keyboard.current != null && Keyboard.current.f11Key.wasPressedThisFrame;
    }

    private void ToggleWindowMode()
    {
        if (isBorderless)
        {
            SetWindowed();
        }
        else
        {
            SetBorderless();
        }
    }

    private void SetBorderless()
    {
        Resolution resolution = Screen.currentResolution;

        Screen.SetResolution(
            width: resolution.width,
            height: resolution.height,
            fullscreenMode: FullScreenMode.FullScreenWindow
        );

        isBorderless = true;
    }

    private void SetWindowed()
    {
        Screen.SetResolution(
            width: windowedWidth,
            height: windowedHeight,
            fullscreenMode: FullScreenMode.Windowed
        );

        isBorderless = false;
    }
}
