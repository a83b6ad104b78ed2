/*
 * Activates and re-checks a license key against a JSON-over-HTTP license service, and exposes the
 * result as a state and a user message. ActivateLicense and ValidateStoredLicense are coroutines.
 * They send a POST body built from the key and the hashed id from DeviceIdentity, sort transport
 * failures from replies, parse the reply, set a state through SetState, which raises StateChanged,
 * and then call the optional completed callback. A successful activation stores the key through
 * SecureLicenseStorage, a negative validation deletes it, and Awake keeps a single instance that
 * persists across scene loads.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

public class LicenseManager : MonoBehaviour
{
    public static LicenseManager Instance { get; private set; }

    [Header("HyperLap License API")]
    [SerializeField] private string apiBaseUrl = "https://racing-coach.example/api/license";
    /// <summary>
    /// Copied to UnityWebRequest.timeout in seconds; the inspector limits it to 3 to 30.
    /// </summary>
    [SerializeField][Range(3, 30)] private int requestTimeoutSeconds = 10;

    [Header("Debug")]
    [SerializeField] private bool enableDebugLogs = true;

    /// <summary>
    /// Set only through SetState, so StateChanged listeners see every transition.
    /// </summary>
    public HyperLapLicenseState State { get; private set; }

    public string ApiBaseUrl
    {
        get
        {
            return apiBaseUrl;
        }
    }

    public bool IsLicensed
    {
        get { return State == HyperLapLicenseState.Active; }
    }

    public bool HasStoredLicense
    {
        // Asks storage on every read rather than caching, so it reflects saves and deletes at
        // once.
        get
        {
            return SecureLicenseStorage.HasStoredLicense();
        }
    }

    public string CurrentLicenseType { get; private set; }
    public string CurrentExpiresAt { get; private set; }
    public string LastUserMessage { get; private set; }

    public event Action<HyperLapLicenseState> StateChanged;

    private void Awake()
    {
        // The first instance persists across scene loads; a later copy destroys its whole
        // GameObject, so other components on that object go too.
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (Instance != this)
        {
            Destroy(gameObject);
            return;
        }
    }

    public IEnumerator ValidateStoredLicense(Action<bool> completed = null)
    {
        // With no stored key, no request is sent and the state becomes NeedsActivation.
        if (!SecureLicenseStorage.TryLoadLicenseKey(out string storedLicenseKey))
        {
            SetState(
                HyperLapLicenseState.NeedsActivation,
                "Enter your HyperLap license key to activate this computer.");

            completed?.Invoke(false);
            yield break;
        }

        // Yielding the nested enumerator runs validation inside this coroutine, so the caller's
        // coroutine finishes only when validation does.
        yield return ValidateLicenseInternal(storedLicenseKey, completed);
    }

    public IEnumerator ActivateLicense(string licenseKey, Action<bool> completed = null)
    {
        // Keys are trimmed and upper-cased before sending and saving, so " abc-123 " becomes
        // "ABC-123".
        string cleanKey = NormalizeKey(licenseKey);

        if (string.IsNullOrWhiteSpace(cleanKey))
        {
            SetState(HyperLapLicenseState.Invalid, "Enter a valid HyperLap license key.");
            completed?.Invoke(false);
            yield break;
        }

        string deviceId;

        try
        {
            // GetDeviceId throws when there is no identity source; only the assignment is wrapped
            // because a yield may not appear inside a try block that has a catch.
            deviceId = DeviceIdentity.GetDeviceId();
        }
        catch (Exception e)
        {
            Debug.LogError("[License] Device identity failed: " + e.GetType().Name);
            SetState(HyperLapLicenseState.InvalidServerResponse, "HyperLap could not identify this computer.");
            completed?.Invoke(false);
            yield break;
        }

        ActivateRequest payload = new ActivateRequest
        {
            license_key = cleanKey,
            device_id = deviceId,
            device_name = DeviceIdentity.GetDeviceName()
        };

        string json = JsonUtility.ToJson(payload);

        // Checking is raised before the request goes out, so listeners can show progress while the
        // coroutine waits.
        SetState(HyperLapLicenseState.Checking, "Activating HyperLap...");

        using (UnityWebRequest request = CreateJsonRequest(GetEndpoint("activate.php"), json))
        {
            yield return request.SendWebRequest();

            LogResponseDiagnostics(request, "activate");

            // Connection errors, data-processing errors and any 5xx status stop here; 4xx replies
            // fall through, so the server's JSON error is still read.
            if (IsNetworkFailure(request))
            {
                HandleTransportFailure(request);
                completed?.Invoke(false);
                yield break;
            }

            LicenseResponse response = ParseResponse(request.downloadHandler.text);

            if (response == null)
            {
                SetState(
                    HyperLapLicenseState.InvalidServerResponse,
                    "HyperLap received an invalid response from the license server.");

                completed?.Invoke(false);
                yield break;
            }

            // A 409 counts as the device limit whatever its error field says, but only once the
            // body has parsed; a 409 with an unparseable body reports an invalid response.
            if (request.responseCode == 409 || response.error == "device_limit_reached")
            {
                SetState(
                    HyperLapLicenseState.DeviceLimitReached,
                    "This license is already active on another computer. Deactivate it from your HyperLap account first.");

                completed?.Invoke(false);
                yield break;
            }

            if (!response.ok)
            {
                string message = response.error == "license_invalid"
                    ? "This license key is invalid, inactive or expired."
                    : "HyperLap could not activate this license.";

                SetState(HyperLapLicenseState.Invalid, message);
                completed?.Invoke(false);
                yield break;
            }

            // The key is stored only after the server accepts it; if saving fails the state is not
            // Active, and a later ValidateStoredLicense finds no key.
            bool saved = SecureLicenseStorage.SaveLicenseKey(cleanKey);

            if (!saved)
            {
                SetState(
                    HyperLapLicenseState.InvalidServerResponse,
                    "The license was activated, but HyperLap could not securely save it on this computer.");

                completed?.Invoke(false);
                yield break;
            }

            CurrentLicenseType = response.license_type;
            CurrentExpiresAt = response.expires_at;

            SetState(HyperLapLicenseState.Active, "HyperLap activated successfully.");

            if (enableDebugLogs)
            {
                Debug.Log("[License] Activation successful.");
            }

            completed?.Invoke(true);
        }
    }

    private IEnumerator ValidateLicenseInternal(string licenseKey, Action<bool> completed)
    {
        string deviceId;

        try
        {
            deviceId = DeviceIdentity.GetDeviceId();
        }
        catch (Exception e)
        {
            Debug.LogError("[License] Device identity failed: " + e.GetType().Name);
            SetState(HyperLapLicenseState.InvalidServerResponse, "HyperLap could not identify this computer.");
            completed?.Invoke(false);
            yield break;
        }

        ValidateRequest payload = new ValidateRequest
        {
            license_key = NormalizeKey(licenseKey),
            device_id = deviceId
        };

        string json = JsonUtility.ToJson(payload);

        SetState(HyperLapLicenseState.Checking, "Checking HyperLap license...");

        using (UnityWebRequest request = CreateJsonRequest(GetEndpoint("validate.php"), json))
        {
            yield return request.SendWebRequest();

            LogResponseDiagnostics(request, "validate");

            if (IsNetworkFailure(request))
            {
                HandleTransportFailure(request);
                completed?.Invoke(false);
                yield break;
            }

            LicenseResponse response = ParseResponse(request.downloadHandler.text);

            // Unlike activation, ok=false here is treated as a malformed reply and the stored key
            // is kept; only ok with valid=false deletes it.
            if (response == null || !response.ok)
            {
                SetState(
                    HyperLapLicenseState.InvalidServerResponse,
                    "HyperLap received an invalid response from the license server.");

                completed?.Invoke(false);
                yield break;
            }

            if (!response.valid)
            {
                SecureLicenseStorage.DeleteStoredLicense();

                SetState(
                    HyperLapLicenseState.NeedsActivation,
                    "This computer is no longer activated, or the license is no longer valid. Activate HyperLap again to continue.");

                completed?.Invoke(false);
                yield break;
            }

            CurrentLicenseType = response.license_type;
            CurrentExpiresAt = response.expires_at;

            SetState(HyperLapLicenseState.Active, "License verified.");

            if (enableDebugLogs)
            {
                Debug.Log("[License] Validation successful.");
            }

            completed?.Invoke(true);
        }
    }

    public void ForgetLocalLicense()
    {
        // Clears only local data; no request is sent to the server.
        SecureLicenseStorage.DeleteStoredLicense();
        CurrentLicenseType = null;
        CurrentExpiresAt = null;

        SetState(
            HyperLapLicenseState.NeedsActivation,
            "Enter your HyperLap license key to activate this computer.");
    }

    private UnityWebRequest CreateJsonRequest(string url, string json)
    {
        UnityWebRequest request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(json);

        request.uploadHandler = new UploadHandlerRaw(bodyRaw);
        request.downloadHandler = new DownloadHandlerBuffer();

        request.SetRequestHeader("Content-Type", "application/json");
        request.SetRequestHeader("Accept", "application/json");

        // UnityWebRequest aborts the request after this many seconds and reports it as a
        // connection error, which IsNetworkFailure catches.
        request.timeout = requestTimeoutSeconds;

        return request;
    }

    private bool IsNetworkFailure(UnityWebRequest request)
    {
        // Result.ProtocolError is not in the list, so replies below 500 are parsed as answers; a
        // status of 500 or more counts as a transport failure.
        return request.result == UnityWebRequest.Result.ConnectionError ||
               request.result == UnityWebRequest.Result.DataProcessingError ||
               request.responseCode >= 500;
    }

    private void HandleTransportFailure(UnityWebRequest request)
    {
        // A 5xx status means the server answered, so it maps to ServerUnavailable; anything else,
        // such as responseCode 0 after a connection error, maps to NetworkUnavailable.
        if (request.responseCode >= 500)
        {
            SetState(
                HyperLapLicenseState.ServerUnavailable,
                "The HyperLap license server is temporarily unavailable. Please try again shortly.");
        }
        else
        {
            SetState(
                HyperLapLicenseState.NetworkUnavailable,
                "HyperLap could not connect to the license server. Check your internet connection.");
        }

        if (enableDebugLogs)
        {
            Debug.LogWarning(
                "[License] License server request failed. " +
                $"HTTP={request.responseCode} Result={request.result}");
        }
    }

    private LicenseResponse ParseResponse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        // Strips a leading byte order mark and any text outside the outermost braces, such as a
        // notice printed before the JSON; text with no braces is passed on unchanged.
        string cleanJson = json.Trim().TrimStart('\uFEFF');
        int firstBrace = cleanJson.IndexOf('{');
        int lastBrace = cleanJson.LastIndexOf('}');

        if (firstBrace >= 0 && lastBrace > firstBrace)
        {
            cleanJson = cleanJson.Substring(firstBrace, lastBrace - firstBrace + 1);
        }

        try
        {
            // Keys missing from the JSON keep their defaults, false for ok and valid and null for
            // strings, so a reply without ok reads as a failure.
            return JsonUtility.FromJson<LicenseResponse>(cleanJson);
        }
        catch (Exception e)
        {
            Debug.LogWarning(
                "[License] Could not parse server JSON. " +
                e.GetType().Name + ": " + e.Message +
                " | ResponsePreview=" + CreateResponsePreview(json));

            return null;
        }
    }

    private void LogResponseDiagnostics(UnityWebRequest request, string operation)
    {
        if (!enableDebugLogs || request == null)
        {
            return;
        }

        string text = request.downloadHandler != null ? request.downloadHandler.text : string.Empty;
        string contentType = request.GetResponseHeader("Content-Type") ?? "<missing>";

        Debug.Log(
            "[License] Response | " +
            "Operation=" + operation +
            " | URL=" + request.url +
            " | HTTP=" + request.responseCode +
            " | Result=" + request.result +
            " | ContentType=" + contentType +
            " | Length=" + (text != null ? text.Length : 0) +
            " | Preview=" + CreateResponsePreview(text));
    }

    private string CreateResponsePreview(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "<empty>";
        }

        // Line breaks become spaces so the preview stays on one log line; text longer than 1000
        // characters is cut to 1000 plus "...".
        string preview = value.Replace("\r", " ").Replace("\n", " ").Trim();

        if (preview.Length > 1000)
        {
            preview = preview.Substring(0, 1000) + "...";
        }

        return preview;
    }

    private string GetEndpoint(string endpoint)
    {
        // Trailing slashes are dropped, so a base URL with or without a final slash gives the same
        // endpoint.
        return apiBaseUrl.TrimEnd('/') + "/" + endpoint;
    }

    private string NormalizeKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            // Blank input becomes an empty string, which the callers reject or send as they are.
            return "";
        }

        return key.Trim().ToUpperInvariant();
    }

    private void SetState(HyperLapLicenseState newState, string userMessage)
    {
        State = newState;
        LastUserMessage = userMessage;

        // Listeners run synchronously after State and LastUserMessage are updated, so they can
        // read both.
        StateChanged?.Invoke(State);
    }

    /// <summary>
    /// JsonUtility writes public field names as JSON keys, so renaming a field here changes the
    /// request body.
    /// </summary>
    [Serializable]
    private class ActivateRequest
    {
        public string license_key;
        public string device_id;
        public string device_name;
    }

    [Serializable]
    private class ValidateRequest
    {
        public string license_key;
        public string device_id;
    }

    /// <summary>
    /// JsonUtility fills fields by matching key names; ok and valid are checked separately in
    /// ValidateLicenseInternal.
    /// </summary>
    [Serializable]
    private class LicenseResponse
    {
        public bool ok;
        public bool valid;
        public string status;
        public string error;
        public string license_type;
        public string expires_at;
    }
}
