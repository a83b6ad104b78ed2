/*
 * Turns a spoken repeat request into a replay of the last driver-question answer. It subscribes to
 * the voice input's transcription event and matches each transcript against a fixed phrase list.
 * On a match it raises a static flag for the rest of the frame and fetches
 * VoiceQuestionsController.LastEngineerAnswer. It sends that answer as a direct radio call through
 * RadioPriorityManager with source DRIVER_REPEAT, or straight to HyperLapManager when no priority
 * manager exists.
 */
using System.Collections;
using UnityEngine;

public class RepeatCalls : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private VoiceInputController voiceInputController;
    [SerializeField] private VoiceQuestionsController voiceQuestionsController;
    [SerializeField] private HyperLapManager hyperLapManager;

    [Header("Repeat Radio")]
    [SerializeField] private RadioPriority repeatPriority = RadioPriority.Important;
    /// <summary>
    /// When false, a repeat request with no stored answer produces no radio output at all.
    /// </summary>
    [SerializeField] private bool speakNothingToRepeat = false;
    [SerializeField]
    private string nothingToRepeatText = "Nothing to repeat.";

    [Header("Debug")]
    [SerializeField] private bool enableDebugLogs = true;

    public static RepeatCalls Instance { get; private set; }

    /// <summary>
    /// True from a detected repeat command until the next frame, and cleared at the start of every
    /// transcript and on disable.
    /// </summary>
    public static bool CurrentTranscriptIsRepeat { get; private set; }

    private string lastRepeatedAnswer = "";

    private void Awake()
    {
        if (Instance == null)
            Instance = this;
        else if (Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        // Serialized references are kept; lookup only fills those left empty.
        FindReferences();
    }

    private void OnEnable()
    {
        FindReferences();

        if (voiceInputController == null)
        {
            Debug.LogError("[RepeatCalls] VoiceInputController not found.");
            return;
        }

        // Subscribing here pairs with the unsubscribe in OnDisable, so re-enabling does not add a
        // second handler.
        voiceInputController.TranscriptionReady += HandleTranscriptionReady;
    }

    private void OnDisable()
    {
        if (voiceInputController != null)
        {
            voiceInputController.TranscriptionReady -= HandleTranscriptionReady;
        }

        CurrentTranscriptIsRepeat = false;
    }

    private void FindReferences()
    {
        if (voiceInputController == null)
        {
            // The VoiceInputController on this GameObject is preferred over a scene-wide search.
            voiceInputController = GetComponent<VoiceInputController>();

            if (voiceInputController == null)
            {
                voiceInputController = FindFirstObjectByType<VoiceInputController>();
            }
        }

        if (voiceQuestionsController == null)
        {
            voiceQuestionsController = FindFirstObjectByType<VoiceQuestionsController>();
        }

        if (hyperLapManager == null)
        {
            hyperLapManager = HyperLapManager.Instance;

            if (hyperLapManager == null)
            {
                hyperLapManager = FindFirstObjectByType<HyperLapManager>();
            }
        }
    }

    private void HandleTranscriptionReady(string transcript)
    {
        // Reset first so a non-repeat transcript never inherits the flag from an earlier one.
        CurrentTranscriptIsRepeat = false;

        if (string.IsNullOrWhiteSpace(transcript))
            return;

        if (!IsRepeatCommand(transcript))
            return;

        CurrentTranscriptIsRepeat = true;

        if (enableDebugLogs)
        {
            Debug.Log(
                $"[RepeatCalls] Repeat command detected: \"{transcript.Trim()}\""
            );
        }

        RepeatLastDriverQuestionAnswer();
        // The flag is cleared after one frame by the coroutine, which stops running if this object
        // is disabled; OnDisable clears it as well.
        StartCoroutine(ResetRepeatFlagNextFrame());
    }

    private IEnumerator ResetRepeatFlagNextFrame()
    {
        yield return null;

        CurrentTranscriptIsRepeat = false;
    }

    /// <summary>
    /// Matches whole phrases only, after trimming, lowercasing and stripping trailing punctuation;
    /// "Repeat that?!" becomes "repeat that" and matches, while "please repeat it" does not.
    /// </summary>
    public static bool IsRepeatCommand(string transcript)
    {
        if (string.IsNullOrWhiteSpace(transcript))
            return false;

        string normalizedText = transcript
            .Trim()
            .ToLowerInvariant()
            .TrimEnd('.', ',', '?', '!', ';', ':');

        switch (normalizedText)
        {
            case "repeat":
            case "repeat that":
            case "repeat it":
            case "say again":
            case "repeat please":
            case "one more time":
            case "please repeat":
            case "repeat that please":
            case "please repeat that":
            case "say that again":
            case "can you repeat":
            case "say it again":
            case "again":
            case "can you repeat that":
            case "could you repeat":
            case "could you repeat that":
                return true;

            default:
                return false;
        }
    }

    private void RepeatLastDriverQuestionAnswer()
    {
        // Looks up references again, so a VoiceQuestionsController created after enable is still
        // found.
        FindReferences();

        if (voiceQuestionsController == null)
        {
            Debug.LogWarning("[RepeatCalls] VoiceQuestionsController not found.");
            TrySpeakNothingToRepeat();
            return;
        }

        string answer = voiceQuestionsController.LastEngineerAnswer;

        if (string.IsNullOrWhiteSpace(answer))
        {
            if (enableDebugLogs)
            {
                Debug.Log(
                    "[RepeatCalls] No previous driver-question answer available."
                );
            }

            TrySpeakNothingToRepeat();
            return;
        }

        // Stored trimmed so LastRepeatedAnswer matches what was sent.
        lastRepeatedAnswer = answer.Trim();

        if (enableDebugLogs)
        {
            Debug.Log(
                $"[RepeatCalls] REPEATING DRIVER ANSWER: \"{lastRepeatedAnswer}\""
            );
        }

        SendRepeatToRadio(lastRepeatedAnswer);
    }

    private void TrySpeakNothingToRepeat()
    {
        if (!speakNothingToRepeat)
            return;

        if (string.IsNullOrWhiteSpace(nothingToRepeatText))
            return;

        SendRepeatToRadio(nothingToRepeatText.Trim());
    }

    private void SendRepeatToRadio(string spokenText)
    {
        if (string.IsNullOrWhiteSpace(spokenText))
            return;

        RadioPriorityManager radioPriorityManager =
            RadioPriorityManager.Instance;

        if (radioPriorityManager != null)
        {
            // The fixed source means a queued repeat replaces an earlier queued repeat instead of
            // stacking.
            radioPriorityManager.RequestDirectCall(
                spokenText,
                repeatPriority,
                "DRIVER_REPEAT"
            );

            return;
        }

        // The fallback bypasses all queueing and spacing; with neither manager present the text is
        // silently dropped.
        if (hyperLapManager != null)
        {
            if (enableDebugLogs)
            {
                Debug.LogWarning(
                    "[RepeatCalls] RadioPriorityManager missing - "
                        + "HyperLapManager direct fallback used."
                );
            }

            hyperLapManager.TriggerDirectRadioCall(spokenText);
        }
    }

    /// <summary>
    /// Handig voor testen.
    /// Context menu -> Repeat Last Driver Answer.
    /// </summary>
    [ContextMenu("Repeat Last Driver Answer")]
    public void RepeatFromInspector()
    {
        RepeatLastDriverQuestionAnswer();
    }

    public string LastRepeatedAnswer
    {
        get { return lastRepeatedAnswer; }
    }
}
