using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The race engineer's radio and the app's status line. Calls go on air one at a time: a line is
/// logged as "[Radio] ..." and the radio stays busy for as long as the line takes to say.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public class HyperLapManager : MonoBehaviour
{
    public static HyperLapManager Instance { get; private set; }

    [Header("AI Engineer")]
    [Tooltip("Optional local/staging base for the AI endpoints. Empty uses the folder beside the license API.")]
    public string aiApiBaseUrl = "";

    [Header("Radio")]
    [Tooltip("Seconds on air per character of a line.")]
    [SerializeField] private float secondsPerCharacter = 0.06f;

    [Tooltip("Seconds on air added to every line.")]
    [SerializeField] private float minimumLineSeconds = 0.6f;

    private readonly Queue<string> waitingLines = new Queue<string>();
    private AudioSource radioSource;
    private float onAirUntil;
    private int aiRequestsInFlight;

    /// <summary>
    /// True while a line is on air, waiting for its turn, or being fetched from the AI engineer.
    /// </summary>
    public bool IsRadioBusy =>
        Time.realtimeSinceStartup < onAirUntil || waitingLines.Count > 0 || aiRequestsInFlight > 0;

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        radioSource = GetComponent<AudioSource>();
    }

    private void Start()
    {
        // The dashboard saves the volume; the manager may start before the dashboard does.
        UpdateAudioVolume(Mathf.Clamp(PlayerPrefs.GetInt("SelectedVolume", 100), 0, 100) / 100f);
    }

    private void Update()
    {
        if (waitingLines.Count > 0 && Time.realtimeSinceStartup >= onAirUntil)
        {
            PutOnAir(waitingLines.Dequeue());
        }
    }

    public void UpdateStatus(string status)
    {
        Debug.Log("[HyperLapManager] " + status);

        UIDocument document = FindFirstObjectByType<UIDocument>();
        Label radioLabel = document != null ? document.rootVisualElement?.Q<Label>("RadioLabel") : null;

        if (radioLabel != null)
        {
            radioLabel.text = status;
        }
    }

    public void NotifyTelemetryReceived()
    {
    }

    public void UpdateAudioVolume(float volume01)
    {
        if (radioSource != null)
        {
            radioSource.volume = Mathf.Clamp01(volume01);
        }
    }

    /// <summary>
    /// Puts the text on air as given, after any line still on air.
    /// </summary>
    public void TriggerDirectRadioCall(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        if (Time.realtimeSinceStartup < onAirUntil || waitingLines.Count > 0)
        {
            waitingLines.Enqueue(text.Trim());
            return;
        }

        PutOnAir(text.Trim());
    }

    /// <summary>
    /// Asks the AI engineer for the line that fits the prompt, then puts that line on air.
    /// </summary>
    public void TriggerRadioCall(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return;
        }

        aiRequestsInFlight++;
        StartCoroutine(HyperLapCloudClient.AskEngineer("radio", prompt, "", "RADIO", 0, line =>
        {
            aiRequestsInFlight--;
            TriggerDirectRadioCall(line);
        }));
    }

    private void PutOnAir(string text)
    {
        onAirUntil = Time.realtimeSinceStartup + minimumLineSeconds + text.Length * secondsPerCharacter;
        Debug.Log("[Radio] " + text);
    }
}
