/*
 * OnEnable finds the collaborators and subscribes to TranscriptionReady, and OnDisable
 * unsubscribes. Each transcript that is kept is trimmed and sent to
 * HyperLapCloudClient.AskEngineer with a context built at that moment from the dashboard, opponent
 * pace and fuel trackers. HandleAnswer stores a non-empty answer and passes it to the radio,
 * through RadioPriorityManager when one exists and otherwise through HyperLapManager.
 */
using System.Text;
using UnityEngine;

/// <summary>
/// Answers the driver's spoken questions: a transcript from VoiceInputController that is not a
/// repeat command goes with the live race context to the AI engineer, and the answer is put on
/// the radio and kept so RepeatCalls can say it again.
/// </summary>
public class VoiceQuestionsController : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private VoiceInputController voiceInputController;
    [SerializeField] private OpponentPaceRadioController opponentPaceRadioController;
    [SerializeField] private FuelStrategyTracker fuelStrategyTracker;

    [Header("Radio")]
    [SerializeField] private RadioPriority answerPriority = RadioPriority.Important;

    [Header("Debug")]
    [SerializeField] private bool enableDebugLogs = true;

    /// <summary>
    /// Empty until the first non-empty answer arrives; afterwards it holds the newest answer.
    /// </summary>
    public string LastEngineerAnswer { get; private set; } = "";

    private void OnEnable()
    {
        FindReferences();

        // Without a voice input there is no subscription, and the component does nothing until it
        // is enabled again.
        if (voiceInputController == null)
        {
            Debug.LogError("[VoiceQuestions] VoiceInputController not found.");
            return;
        }

        // Subscribing here and removing the handler in OnDisable keeps repeated enabling from
        // adding the handler twice.
        voiceInputController.TranscriptionReady += HandleTranscriptionReady;
    }

    private void OnDisable()
    {
        if (voiceInputController != null)
        {
            voiceInputController.TranscriptionReady -= HandleTranscriptionReady;
        }
    }

    private void FindReferences()
    {
        if (voiceInputController == null)
        {
            voiceInputController = FindFirstObjectByType<VoiceInputController>();
        }

        if (opponentPaceRadioController == null)
        {
            // The tracker's static Instance is tried before a scene search.
            opponentPaceRadioController = OpponentPaceRadioController.Instance;

            if (opponentPaceRadioController == null)
            {
                opponentPaceRadioController = FindFirstObjectByType<OpponentPaceRadioController>();
            }
        }

        if (fuelStrategyTracker == null)
        {
            fuelStrategyTracker = FuelStrategyTracker.Instance;

            if (fuelStrategyTracker == null)
            {
                fuelStrategyTracker = FindFirstObjectByType<FuelStrategyTracker>();
            }
        }
    }

    private void HandleTranscriptionReady(string transcript)
    {
        // Repeat commands are RepeatCalls' work; everything else is a question for the engineer.
        if (string.IsNullOrWhiteSpace(transcript) || RepeatCalls.IsRepeatCommand(transcript))
        {
            return;
        }

        string question = transcript.Trim();
        // Searched again so that trackers created after OnEnable are included in the context.
        FindReferences();

        if (enableDebugLogs)
        {
            Debug.Log($"[VoiceQuestions] Asking engineer: \"{question}\"");
        }

        // The context is built now, so it reflects the race at the moment the question is asked.
        StartCoroutine(HyperLapCloudClient.AskEngineer("question", BuildContext(), question, "VOICE_QUESTION", 15, HandleAnswer));
    }

    private void HandleAnswer(string answer)
    {
        // An empty answer is dropped: nothing is stored or sent to the radio.
        if (answer.Length == 0)
        {
            return;
        }

        LastEngineerAnswer = answer;

        if (enableDebugLogs)
        {
            Debug.Log($"[VoiceQuestions] ENGINEER ANSWER: \"{answer}\"");
        }

        SendAnswerToRadio(answer);
    }

    /// <summary>
    /// The answer length the driver picked on the dashboard, then the pace and fuel context lines.
    /// </summary>
    private string BuildContext()
    {
        var context = new StringBuilder();

        if (DashboardController.Instance != null)
        {
            // Left out when no dashboard exists; the pace and fuel lines still follow.
            context.AppendLine("Response length: " + DashboardController.Instance.CurrentVoiceResponseLength);
        }

        if (opponentPaceRadioController != null)
        {
            context.AppendLine(opponentPaceRadioController.BuildVoiceQuestionContext());
        }

        if (fuelStrategyTracker != null)
        {
            // The fuel lines come under a "[FUEL]" header line in the context.
            context.AppendLine("[FUEL]");
            context.AppendLine(fuelStrategyTracker.GetFuelAndEnergyStatusText());
        }

        return context.ToString();
    }

    private void SendAnswerToRadio(string answer)
    {
        // With a RadioPriorityManager, the answer goes in as a direct call at answerPriority;
        // HyperLapManager is used only when there is no such manager.
        if (RadioPriorityManager.Instance != null)
        {
            RadioPriorityManager.Instance.RequestDirectCall(answer, answerPriority, "DRIVER_QUESTION");
            return;
        }

        HyperLapManager manager = HyperLapManager.Instance;

        if (manager != null)
        {
            // HyperLapManager queues the answer behind any line still on air. If neither radio
            // exists, the answer is only stored.
            manager.TriggerDirectRadioCall(answer);
        }
    }
}
