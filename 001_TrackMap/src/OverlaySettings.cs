/*
 * Stores the overlay settings in Unity PlayerPrefs as static properties, and OverlayProcessManager
 * polls the master Enabled flag from here. Every setter writes its value and calls
 * PlayerPrefs.Save at once, so a change is on disk before the next poll reads it. Booleans are
 * stored as 1/0 and read as "== 1". The master flag defaults to off, and each widget flag defaults
 * to on.
 */
using UnityEngine;

public static class OverlaySettings
{
    private const string PREF_ENABLED = "HyperLap_Overlay_Enabled";

    private const string PREF_PEDALS = "HyperLap_Overlay_Pedals";
    private const string PREF_STEERING = "HyperLap_Overlay_Steering";
    private const string PREF_GEAR_RPM = "HyperLap_Overlay_GearRPM";
    private const string PREF_SPEED = "HyperLap_Overlay_Speed";
    private const string PREF_TYRES = "HyperLap_Overlay_Tyres";

    private const string PREF_OPACITY = "HyperLap_Overlay_Opacity";
    private const string PREF_SCALE = "HyperLap_Overlay_Scale";

    private const int DEFAULT_ENABLED = 0;

    private const int DEFAULT_PEDALS = 1;
    private const int DEFAULT_STEERING = 1;
    private const int DEFAULT_GEAR_RPM = 1;
    private const int DEFAULT_SPEED = 1;
    private const int DEFAULT_TYRES = 1;

    /// <summary>
    /// Default opacity is 0.90; getter and setter both clamp to 0..1.
    /// </summary>
    private const float DEFAULT_OPACITY = 0.90f;
    private const float DEFAULT_SCALE = 1f;

    public static bool Enabled
    {
        // Any stored integer other than 1 reads as false, so a corrupt or foreign value turns the
        // overlay off rather than on.
        get => PlayerPrefs.GetInt(PREF_ENABLED, DEFAULT_ENABLED) == 1;
        set
        {
            PlayerPrefs.SetInt(PREF_ENABLED, value ? 1 : 0);
            PlayerPrefs.Save();
        }
    }

    public static bool PedalsEnabled
    {
        get => PlayerPrefs.GetInt(PREF_PEDALS, DEFAULT_PEDALS) == 1;
        set
        {
            PlayerPrefs.SetInt(PREF_PEDALS, value ? 1 : 0);
            PlayerPrefs.Save();
        }
    }

    public static bool SteeringEnabled
    {
        get => PlayerPrefs.GetInt(PREF_STEERING, DEFAULT_STEERING) == 1;
        set
        {
            PlayerPrefs.SetInt(PREF_STEERING, value ? 1 : 0);
            PlayerPrefs.Save();
        }
    }

    public static bool GearRpmEnabled
    {
        get => PlayerPrefs.GetInt(PREF_GEAR_RPM, DEFAULT_GEAR_RPM) == 1;
        set
        {
            PlayerPrefs.SetInt(PREF_GEAR_RPM, value ? 1 : 0);
            PlayerPrefs.Save();
        }
    }

    public static bool SpeedEnabled
    {
        get => PlayerPrefs.GetInt(PREF_SPEED, DEFAULT_SPEED) == 1;
        set
        {
            PlayerPrefs.SetInt(PREF_SPEED, value ? 1 : 0);
            PlayerPrefs.Save();
        }
    }

    public static bool TyresEnabled
    {
        get => PlayerPrefs.GetInt(PREF_TYRES, DEFAULT_TYRES) == 1;
        set
        {
            PlayerPrefs.SetInt(PREF_TYRES, value ? 1 : 0);
            PlayerPrefs.Save();
        }
    }

    public static float Opacity
    {
        // Clamping on read as well as write keeps an out-of-range value written by other code
        // inside 0..1; for example, a stored 1.4 reads as 1.
        get => Mathf.Clamp01(PlayerPrefs.GetFloat(PREF_OPACITY, DEFAULT_OPACITY));
        set
        {
            PlayerPrefs.SetFloat(PREF_OPACITY, Mathf.Clamp01(value));
            PlayerPrefs.Save();
        }
    }

    public static float Scale
    {
        // The range is 0.5 to 2.0 on both read and write: setting 0.2 stores 0.5, and a stored 3.0
        // reads as 2.0.
        get => Mathf.Clamp(PlayerPrefs.GetFloat(PREF_SCALE, DEFAULT_SCALE), 0.5f, 2.0f);
        set
        {
            PlayerPrefs.SetFloat(PREF_SCALE, Mathf.Clamp(value, 0.5f, 2.0f));
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Also resets the master flag to 0, which turns the overlay off; OverlayProcessManager then
    /// hides it on its next poll instead of stopping the process. A single Save at the end writes
    /// all eight keys together.
    /// </summary>
    public static void ResetToDefaults()
    {
        PlayerPrefs.SetInt(PREF_ENABLED, DEFAULT_ENABLED);

        PlayerPrefs.SetInt(PREF_PEDALS, DEFAULT_PEDALS);
        PlayerPrefs.SetInt(PREF_STEERING, DEFAULT_STEERING);
        PlayerPrefs.SetInt(PREF_GEAR_RPM, DEFAULT_GEAR_RPM);
        PlayerPrefs.SetInt(PREF_SPEED, DEFAULT_SPEED);
        PlayerPrefs.SetInt(PREF_TYRES, DEFAULT_TYRES);

        PlayerPrefs.SetFloat(PREF_OPACITY, DEFAULT_OPACITY);
        PlayerPrefs.SetFloat(PREF_SCALE, DEFAULT_SCALE);

        PlayerPrefs.Save();
    }

    /// <summary>
    /// Restores the widget flags, opacity and scale but leaves the master Enabled flag as it is, so
    /// a visible overlay stays enabled.
    /// </summary>
    public static void ResetWidgetSettings()
    {
        PlayerPrefs.SetInt(PREF_PEDALS, DEFAULT_PEDALS);
        PlayerPrefs.SetInt(PREF_STEERING, DEFAULT_STEERING);
        PlayerPrefs.SetInt(PREF_GEAR_RPM, DEFAULT_GEAR_RPM);
        PlayerPrefs.SetInt(PREF_SPEED, DEFAULT_SPEED);
        PlayerPrefs.SetInt(PREF_TYRES, DEFAULT_TYRES);

        PlayerPrefs.SetFloat(PREF_OPACITY, DEFAULT_OPACITY);
        PlayerPrefs.SetFloat(PREF_SCALE, DEFAULT_SCALE);

        PlayerPrefs.Save();
    }
}
