/*
 * Plays one radio clip when push-to-talk opens and another when it closes, in response to the
 * PushToTalkStarted and PushToTalkEnded events of the AppSettingsController found in the scene.
 * Awake finds the controller and prepares an AudioSource. OnEnable subscribes both handlers and
 * OnDisable removes them. Each handler passes its clip to PlayRadioSound.
 */
using UnityEngine;

public class PushToTalkRadioSFX : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private AppSettingsController appSettingsController;

    [Header("Radio Sounds")]
    [Tooltip("Sound played when Push-To-Talk opens.")]
    [SerializeField] private AudioClip soundIN;

    [Tooltip("Sound played when Push-To-Talk closes.")]
    [SerializeField] private AudioClip soundOUT;

    [Range(0f, 1f)]
    [SerializeField] private float volume = 0.5f;

    [Header("Debug")]
    [SerializeField] private bool enableDebugLogs = false;

    /// <summary>
    /// Taken from this GameObject or added by SetupAudioSource; PlayRadioSound rebuilds it if it is
    /// null.
    /// </summary>
    private AudioSource audioSource;

    private void Awake()
    {
        FindReferences();
        SetupAudioSource();
    }

    private void OnEnable()
    {
        // The lookup is repeated so that re-enabling the component after the controller reference
        // was lost can still subscribe.
        FindReferences();

        if (appSettingsController != null)
        {
            appSettingsController.PushToTalkStarted += HandlePushToTalkStarted;
            appSettingsController.PushToTalkEnded += HandlePushToTalkEnded;
        }
        else
        {
            Debug.LogWarning("[PTT Radio SFX] AppSettingsController not found.");
        }
    }

    private void OnDisable()
    {
        if (appSettingsController != null)
        {
            appSettingsController.PushToTalkStarted -= HandlePushToTalkStarted;
            appSettingsController.PushToTalkEnded -= HandlePushToTalkEnded;
        }
    }

    private void FindReferences()
    {
        if (appSettingsController == null)
        {
            appSettingsController = FindFirstObjectByType<AppSettingsController>();
        }
    }

    private void SetupAudioSource()
    {
        audioSource = GetComponent<AudioSource>();

        if (audioSource == null)
        {
            audioSource = gameObject.AddComponent<AudioSource>();
        }

        audioSource.playOnAwake = false;
        audioSource.loop = false;
        // A spatial blend of 0 makes the sound fully 2D, so the listener's position does not
        // affect it; priority 0 is the highest priority Unity gives a source.
        audioSource.spatialBlend = 0f;
        audioSource.dopplerLevel = 0f;
        audioSource.priority = 0;

        // These keep the clips audible while AudioListener.pause is set, and unaffected by
        // AudioListener.volume.
        audioSource.ignoreListenerPause = true;
        audioSource.ignoreListenerVolume = true;
    }

    private void HandlePushToTalkStarted()
    {
        PlayRadioSound(soundIN, "SoundIN");
    }

    private void HandlePushToTalkEnded()
    {
        PlayRadioSound(soundOUT, "SoundOUT");
    }

    private void PlayRadioSound(AudioClip clip, string soundName)
    {
        if (audioSource == null)
        {
            SetupAudioSource();
        }

        if (clip == null)
        {
            Debug.LogWarning($"[PTT Radio SFX] {soundName} is not assigned.");
            return;
        }

        // PlayOneShot lets a new clip overlap one that is still playing instead of cutting it off,
        // with volume as the scale.
        audioSource.PlayOneShot(clip, volume);

        if (enableDebugLogs)
        {
            Debug.Log($"[PTT Radio SFX] Playing {soundName}");
        }
    }
}
