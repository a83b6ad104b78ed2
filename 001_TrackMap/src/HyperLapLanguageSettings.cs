using UnityEngine;
using UnityEngine.UIElements;
/// <summary>
/// Persists the app and coach languages in PlayerPrefs; only en, nl, de and fr are ever stored or
/// returned.
/// </summary>
public static class HyperLapLanguageSettings
{
    public const string AppLanguagePrefKey = "HyperLap_App_Language";
    public const string CoachLanguagePrefKey = "HyperLap_Coach_Language";
    public const string DefaultLanguage = "en";
    public static event System.Action<string> AppLanguageChanged;
    public static event System.Action<string> CoachLanguageChanged;
    /// <summary>
    /// Normalized on read too, so a stored value that is unknown or in a different case still reads
    /// as a supported code.
    /// </summary>
    public static string AppLanguage => Normalize(PlayerPrefs.GetString(AppLanguagePrefKey, DefaultLanguage));
    public static string CoachLanguage => Normalize(PlayerPrefs.GetString(CoachLanguagePrefKey, DefaultLanguage));
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetEvents() { AppLanguageChanged = null; CoachLanguageChanged = null; }
    public static string Normalize(string code)
    {
        switch ((code ?? "").Trim().ToLowerInvariant())
        {
            case "nl": return "nl";
            case "de": return "de";
            case "fr": return "fr";
            // Null, empty and unsupported codes all map to English.
            default: return DefaultLanguage;
        }
    }
    public static void SetAppLanguage(string code)
    {
        code = Normalize(code);
        // Compared before saving; the value is always saved, but the event fires only on a real
        // change.
        bool changed = AppLanguage != code;
        PlayerPrefs.SetString(AppLanguagePrefKey, code);
        PlayerPrefs.Save();
        if (changed) AppLanguageChanged?.Invoke(code);
    }
    public static void SetCoachLanguage(string code)
    {
        code = Normalize(code);
        bool changed = CoachLanguage != code;
        PlayerPrefs.SetString(CoachLanguagePrefKey, code);
        PlayerPrefs.Save();
        if (changed) CoachLanguageChanged?.Invoke(code);
    }
    public static string DisplayName(string code)
    {
        switch (Normalize(code))
        {
            case "nl": return "Nederlands";
            case "de": return "Deutsch";
            case "fr": return "Français";
            default: return "English";
        }
    }
    /// <summary>
    /// Matching is exact and case-sensitive; must mirror the display names in DisplayName and the
    /// dropdown choices.
    /// </summary>
    public static string CodeForDisplayName(string name)
    {
        switch (name)
        {
            case "Nederlands": return "nl";
            case "Deutsch": return "de";
            case "Français": return "fr";
            default: return DefaultLanguage;
        }
    }
}
/// <summary>
/// Binds the two language dropdowns to the settings; call Dispose so the handlers stop writing
/// settings.
/// </summary>
internal sealed class HyperLapLanguageDropdowns : System.IDisposable
{
    private readonly UnityEngine.UIElements.DropdownField app;
    private readonly UnityEngine.UIElements.DropdownField coach;

    public HyperLapLanguageDropdowns(UnityEngine.UIElements.VisualElement root)
    {
        app = root.Q<UnityEngine.UIElements.DropdownField>("DropdownAppLanguage");
        coach = root.Q<UnityEngine.UIElements.DropdownField>("DropdownCoachLanguage");
        Configure(app, HyperLapLanguageSettings.AppLanguage);
        Configure(coach, HyperLapLanguageSettings.CoachLanguage);
        // Either dropdown may be missing from the layout; a missing one is skipped.
        app?.RegisterValueChangedCallback(OnAppChanged);
        coach?.RegisterValueChangedCallback(OnCoachChanged);
    }

    private static void Configure(UnityEngine.UIElements.DropdownField field, string code)
    {
        if (field == null) return;
        field.choices = new System.Collections.Generic.List<string> {
            "English", "Nederlands", "Deutsch", "Français"
        };
        // Without notify, so showing the current value does not trigger a save or a change event.
        field.SetValueWithoutNotify(HyperLapLanguageSettings.DisplayName(code));
    }
    private void OnAppChanged(UnityEngine.UIElements.ChangeEvent<string> evt)
        => HyperLapLanguageSettings.SetAppLanguage(HyperLapLanguageSettings.CodeForDisplayName(evt.newValue));
    private void OnCoachChanged(UnityEngine.UIElements.ChangeEvent<string> evt)
        => HyperLapLanguageSettings.SetCoachLanguage(HyperLapLanguageSettings.CodeForDisplayName(evt.newValue));
    public void Dispose()
    {
        app?.UnregisterValueChangedCallback(OnAppChanged);
        coach?.UnregisterValueChangedCallback(OnCoachChanged);
    }
}
