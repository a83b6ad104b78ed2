/*
 * Records the microphone while the push-to-talk binding is held, then uploads the capture for
 * speech-to-text and passes the returned text to subscribers. Start subscribes to the settings
 * controller's push-to-talk events, and OnDestroy unsubscribes and ends any capture. On release,
 * the capture is cut to the samples actually recorded, encoded as a 16-bit PCM WAV byte array, and
 * posted by a coroutine. The isRecording and isTranscribing flags gate each step, so a new capture
 * cannot begin while a transcription request is still running.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Voice-to-text via Microphone + Groq Speech-to-Text API.
///
/// Gebruiksvriendelijke aanpak:
/// - Hold Push-to-Talk = opnemen.
/// - Release Push-to-Talk = stoppen met opnemen.
/// - Opname wordt automatisch naar Groq gestuurd.
/// - Transcription wordt via het TranscriptionReady-event doorgegeven.
///
/// Deze versie gebruikt een Microphone-opname als WAV en stuurt deze naar Groq.
/// Daardoor werkt de bestaande Push-to-Talk workflow met press-and-release.
/// </summary>
public class VoiceInputController : MonoBehaviour
{
    /// <summary>
    /// Filled in Start through FindReferences when left unassigned in the inspector. It supplies
    /// both the push-to-talk events and the selected microphone name.
    /// </summary>
    [Header("References")]
    [Tooltip("Je bestaande AppSettingsController met de Push-to-Talk binding.")]
    [SerializeField] private AppSettingsController appSettingsController;

    [Header("Groq Speech To Text")]
    [Tooltip("Whisper model voor snelle Engelse transcriptie.")]
    [SerializeField] private string transcriptionModel = "whisper-large-v3-turbo";

    [Header("Recording")]
    [Tooltip("Maximale lengte van één voice question.")]
    [SerializeField] private int maximumRecordingSeconds = 30;

    [Tooltip("Sample rate voor microphone recording.")]
    [SerializeField] private int sampleRate = 16000;

    [Header("Debug")]
    [SerializeField] private bool enableDebugLogs = true;

    /// <summary>
    /// Full-length capture buffer, held from a successful Microphone.Start until recording stops.
    /// </summary>
    private AudioClip recordingClip;
    /// <summary>
    /// Null selects the default device. The same value must reach IsRecording, GetPosition and End.
    /// </summary>
    private string activeMicrophoneDevice;
    private bool isRecording;
    private bool isTranscribing;

    /// <summary>
    /// Raised once per request, and only when the extracted text is not blank.
    /// </summary>
    public event Action<string> TranscriptionReady;

    private void Start()
    {
        FindReferences();

        // Without a controller, no handlers are attached, so push-to-talk never starts a
        // recording.
        if (appSettingsController == null)
        {
            Debug.LogError("[VoiceInput] AppSettingsController not found.");
            return;
        }

        appSettingsController.PushToTalkStarted += HandlePushToTalkStarted;
        appSettingsController.PushToTalkEnded += HandlePushToTalkEnded;

        if (enableDebugLogs)
        {
            Debug.Log("[VoiceInput] Ready. Push-to-Talk connected.");
        }
    }

    private void OnDestroy()
    {
        if (appSettingsController != null)
        {
            appSettingsController.PushToTalkStarted -= HandlePushToTalkStarted;
            appSettingsController.PushToTalkEnded -= HandlePushToTalkEnded;
        }

        // Ends a capture that is still running, without uploading it.
        StopRecordingWithoutTranscription();
    }

    private void FindReferences()
    {
        if (appSettingsController == null)
        {
            appSettingsController = FindFirstObjectByType<AppSettingsController>();
        }
    }

    private void HandlePushToTalkStarted()
    {
        // Blocks a second capture while an upload is pending, so only one request is in flight.
        if (isTranscribing)
        {
            if (enableDebugLogs)
            {
                Debug.Log("[VoiceInput] Ignored PTT start - transcription still running.");
            }

            return;
        }

        StartVoiceRecording();
    }

    private void HandlePushToTalkEnded()
    {
        if (!isRecording)
        {
            return;
        }

        StopVoiceRecordingAndTranscribe();
    }

    private void StartVoiceRecording()
    {
        if (isRecording)
        {
            return;
        }

        // Checked before Microphone.Start so that a machine without any input device only logs an
        // error.
        if (Microphone.devices == null || Microphone.devices.Length == 0)
        {
            Debug.LogError("[VoiceInput] No microphone detected.");
            return;
        }

        activeMicrophoneDevice = ResolveMicrophoneDevice();

        if (enableDebugLogs)
        {
            Debug.Log(
                "[VoiceInput] Recording started | Microphone=" +
                (activeMicrophoneDevice ?? "System Default"));
        }

        // Looping is off, so the clip is never overwritten. A capture that runs the full length
        // simply stops.
        recordingClip = Microphone.Start(
            activeMicrophoneDevice,
            false,
            Mathf.Max(1, maximumRecordingSeconds),
            Mathf.Max(8000, sampleRate));

        if (recordingClip == null)
        {
            Debug.LogError("[VoiceInput] Microphone.Start returned null.");
            return;
        }

        // Set only after a clip exists, so the release handler never works on a null clip.
        isRecording = true;
    }

    private void StopVoiceRecordingAndTranscribe()
    {
        if (!isRecording || recordingClip == null)
        {
            return;
        }

        // Read the position before Microphone.End, because it is the count of samples actually
        // captured and bounds the trim below. A capture that already stopped by itself at the
        // maximum length filled the whole clip.
        var position = Microphone.IsRecording(activeMicrophoneDevice)
            ? Microphone.GetPosition(activeMicrophoneDevice)
            : recordingClip.samples;

        // Ended only after the position is read, as the comment above explains.
        Microphone.End(activeMicrophoneDevice);

        isRecording = false;

        // A press released before any sample arrived gives position 0, and the buffer is freed
        // without an upload.
        if (position <= 0)
        {
            Debug.LogWarning("[VoiceInput] Recording contained no audio.");
            Destroy(recordingClip);
            recordingClip = null;
            return;
        }

        // For example, releasing after 2.5 s at 16000 Hz gives position 40000, so only those 40000
        // of the 480000 samples are kept.
        AudioClip trimmedClip = TrimAudioClip(recordingClip, position);

        // The source clip is destroyed here and trimmedClip after conversion. Both happen before
        // the upload, so no AudioClip outlives this call.
        Destroy(recordingClip);
        recordingClip = null;

        if (trimmedClip == null)
        {
            Debug.LogWarning("[VoiceInput] Could not prepare recorded audio.");
            return;
        }

        if (enableDebugLogs)
        {
            Debug.Log(
                "[VoiceInput] Recording stopped | " +
                $"Length={trimmedClip.length:F2}s");
        }

        var wavData = ConvertAudioClipToWav(trimmedClip);

        Destroy(trimmedClip);

        if (wavData == null || wavData.Length == 0)
        {
            Debug.LogError("[VoiceInput] WAV conversion failed.");
            return;
        }

        // The upload runs as a coroutine, so this frame returns while the request waits on the
        // network.
        StartCoroutine(TranscribeRecording(wavData));
    }

    /// <summary>
    /// Returns the name exactly as it appears in Microphone.devices, matched without regard to
    /// case. It returns null for the default device or when no device matches.
    /// </summary>
    private string ResolveMicrophoneDevice()
    {
        if (appSettingsController == null)
        {
            return null;
        }

        var selectedMicrophone = appSettingsController.CurrentMicrophone;

        if (
            string.IsNullOrWhiteSpace(selectedMicrophone) ||
            selectedMicrophone == "System Default")
        {
            return null;
        }

        foreach (var device in Microphone.devices)
        {
            if (string.Equals(
                device,
                selectedMicrophone,
                StringComparison.OrdinalIgnoreCase))
            {
                return device;
            }
        }

        Debug.LogWarning(
            $"[VoiceInput] Selected microphone '{selectedMicrophone}' not found. " +
            "Using system default.");

        return null;
    }

    /// <summary>
    /// Copies the first recordedSamples frames of source into a new clip of exactly that length. It
    /// returns null on empty input or a failed read.
    /// </summary>
    private AudioClip TrimAudioClip(AudioClip source, int recordedSamples)
    {
        if (source == null || recordedSamples <= 0)
        {
            return null;
        }

        // Keeps the length between 1 and the clip's size, so the array below can never exceed the
        // source.
        var trimmedSamples = Mathf.Clamp(
            recordedSamples,
            1,
            source.samples);

        var channels = Mathf.Max(1, source.channels);

        // Samples are interleaved, so a stereo capture of 40000 frames needs 80000 floats.
        var rawData = new float[trimmedSamples * channels];

        // Reading from offset 0 fills the array from the start of the capture.
        if (!source.GetData(rawData, 0))
        {
            return null;
        }

        var trimmedClip = AudioClip.Create(
            "HyperLapVoiceQuestion",
            trimmedSamples,
            channels,
            source.frequency,
            false);

        trimmedClip.SetData(rawData, 0);

        return trimmedClip;
    }

    private IEnumerator TranscribeRecording(byte[] wavData)
    {
        const string TranscribeEndpoint = "transcribe.php";

        // Each later exit after the flag is set clears it again. The exits before that point leave
        // it untouched.
        if (isTranscribing)
        {
            yield break;
        }

        if (!HyperLapCloudClient.TryGetEndpoint(TranscribeEndpoint, out var endpoint))
        {
            Debug.LogWarning("[VoiceInput] Cloud endpoint unavailable.");
            yield break;
        }

        // A positive delay ends the attempt at once. The recording is dropped rather than queued.
        var rateLimitDelay = GroqRequestDiagnostics.RemainingDelay(transcriptionModel);

        if (rateLimitDelay > 0f)
        {
            Debug.LogWarning(
                "[VoiceInput] Speech recognition rate limited; try again later.");

            yield break;
        }

        isTranscribing = true;

        if (enableDebugLogs)
        {
            Debug.Log("[VoiceInput] Sending audio to Groq Whisper...");
        }

        var form = new WWWForm();

        form.AddBinaryData(
            "file",
            wavData,
            "hyperlap_voice.wav",
            "audio/wav");

        // A failure here must reset the flag, because it was already set above.
        if (!HyperLapCloudClient.TryAddCredentials(form, out var secureError))
        {
            Debug.LogWarning("[VoiceInput] Cloud access unavailable: " + secureError);
            isTranscribing = false;
            yield break;
        }

        form.AddField("language", "en");
        form.AddField("response_format", "json");
        form.AddField("temperature", "0");

        using (var request = UnityWebRequest.Post(endpoint, form))
        {
            // Gives up after 15 seconds. With redirectLimit 0, a redirect response is not
            // followed.
            request.timeout = 15;
            request.SetRequestHeader("Accept", "application/json");
            request.redirectLimit = 0;

            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                GroqRequestDiagnostics.ObserveFailure(request, transcriptionModel, "WHISPER");

                Debug.LogError(
                    "[VoiceInput] Groq transcription failed | " +
                    $"HTTP={request.responseCode} | " +
                    $"Error={request.error} | " +
                    $"Code={HyperLapCloudClient.DescribeFailure(request)}");

                isTranscribing = false;
                yield break;
            }

            // Offset 28 is the byte-rate field that ConvertAudioClipToWav writes. For 16000 Hz
            // mono, it reads 32000.
            var byteRate = wavData.Length >= 44
                ? BitConverter.ToInt32(wavData, 28)
                : 0;
            // The header's 44 bytes are excluded. For example, 64044 bytes at 32000 bytes per
            // second gives 2.00 seconds.
            var uploadedAudioSeconds = byteRate > 0
                ? Mathf.Max(0f, (wavData.Length - 44) / (float)byteRate)
                : 0f;

            Debug.Log(
                $"[Groq Speech Usage] Model={transcriptionModel} | "
                + $"UploadedSeconds={uploadedAudioSeconds:F2} | "
                + "HTTP=200 | Not a billing quote");

            var transcript = HyperLapCloudClient.ExtractText(request.downloadHandler.text);

            if (string.IsNullOrWhiteSpace(transcript))
            {
                Debug.LogWarning("[VoiceInput] Backend returned no usable transcription.");
                isTranscribing = false;
                yield break;
            }

            Debug.Log($"[VoiceInput] TRANSCRIPT: \"{transcript}\"");

            TranscriptionReady?.Invoke(transcript);
        }

        isTranscribing = false;
    }

    /// <summary>
    /// Used only on teardown. It ends the device capture, clears the flags and the clip reference,
    /// and uploads nothing.
    /// </summary>
    private void StopRecordingWithoutTranscription()
    {
        if (!isRecording)
        {
            return;
        }

        try
        {
            Microphone.End(activeMicrophoneDevice);
        }
        catch
        {
            // Ignore shutdown/device errors.
        }

        isRecording = false;
        recordingClip = null;
    }

    /// <summary>
    /// Builds a 44-byte RIFF/WAVE header followed by interleaved 16-bit PCM samples. It returns
    /// null when the clip is null or unreadable.
    /// </summary>
    private byte[] ConvertAudioClipToWav(AudioClip clip)
    {
        if (clip == null)
        {
            return null;
        }

        var channels = clip.channels;
        var sampleRate = clip.frequency;

        // Counts every channel value, so the PCM payload is samples × channels × 2 bytes.
        var sampleCount = clip.samples * channels;

        var rawData = new float[sampleCount];

        if (!clip.GetData(rawData, 0))
        {
            return null;
        }

        var pcmData = new byte[sampleCount * 2];
        var pcmIndex = 0;

        foreach (var sample in rawData)
        {
            // Clamping keeps the product inside the short range. For example, 0.5 becomes 16383
            // after truncation, and -1 becomes -32767.
            var value = Mathf.Clamp(sample, -1f, 1f);
            var intSample = (short)(value * short.MaxValue);

            // The low byte is written before the high byte, which gives the little-endian order
            // that WAV expects.
            pcmData[pcmIndex++] = (byte)(intSample & 0xFF);
            pcmData[pcmIndex++] = (byte)((intSample >> 8) & 0xFF);
        }

        var pcmLength = pcmData.Length;

        var wavData = new byte[44 + pcmLength];
        var position = 0;

        WriteString(wavData, ref position, "RIFF");
        // The RIFF size excludes the first 8 bytes. For a 64000-byte payload, it is 64036.
        WriteInt32(wavData, ref position, 36 + pcmLength);
        WriteString(wavData, ref position, "WAVE");
        WriteString(wavData, ref position, "fmt ");
        // A chunk size of 16 and format tag 1 mark uncompressed PCM.
        WriteInt32(wavData, ref position, 16);
        WriteInt16(wavData, ref position, 1);
        WriteInt16(wavData, ref position, (short)channels);
        WriteInt32(wavData, ref position, sampleRate);
        // The byte rate written here is read back as byteRate after the upload.
        WriteInt32(wavData, ref position, sampleRate * channels * 2);
        // Block align is the byte count of one frame, for example 2 for mono or 4 for stereo.
        WriteInt16(wavData, ref position, (short)(channels * 2));
        WriteInt16(wavData, ref position, 16);
        WriteString(wavData, ref position, "data");
        WriteInt32(wavData, ref position, pcmLength);

        Buffer.BlockCopy(pcmData, 0, wavData, position, pcmLength);

        return wavData;
    }

    /// <summary>
    /// Writes the text as ASCII bytes at position and advances position past them. The other
    /// writers below share this contract.
    /// </summary>
    private void WriteString(byte[] buffer, ref int position, string value)
    {
        var bytes = Encoding.ASCII.GetBytes(value);

        Buffer.BlockCopy(bytes, 0, buffer, position, bytes.Length);

        position += bytes.Length;
    }

    private void WriteInt16(byte[] buffer, ref int position, short value)
    {
        var bytes = BitConverter.GetBytes(value);

        Buffer.BlockCopy(bytes, 0, buffer, position, bytes.Length);

        position += bytes.Length;
    }

    private void WriteInt32(byte[] buffer, ref int position, int value)
    {
        var bytes = BitConverter.GetBytes(value);

        Buffer.BlockCopy(bytes, 0, buffer, position, bytes.Length);

        position += bytes.Length;
    }

    [Serializable]
    private class GroqTranscriptionResponse
    {
        public string text;
    }
}
