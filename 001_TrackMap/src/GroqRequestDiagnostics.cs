using UnityEngine;
using UnityEngine.Networking;
using System;
using System.Collections.Generic;

/// <summary>
/// Tracks per-model rate-limit waits and run-wide token totals; all state is static and shared by
/// every caller.
/// </summary>
public static class GroqRequestDiagnostics
{
    [System.Serializable] private class Usage { public int prompt_tokens; public int completion_tokens; public int total_tokens; }
    [System.Serializable] private class Response { public Usage usage; public string model; }

    /// <summary>
    /// Keys are model names; values are Time.realtimeSinceStartup deadlines, so waits keep counting
    /// while the game is paused or timeScale is zero.
    /// </summary>
    private static readonly Dictionary<string, float> blockedUntil = new Dictionary<string, float>();
    private static long promptTotal, completionTotal, requestTotal;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Reset()
    {
        // Statics can survive between PlayMode runs when domain reload is disabled.
        blockedUntil.Clear();
        promptTotal = completionTotal = requestTotal = 0;
    }

    public static float RemainingDelay(string model)
    {
        // An unknown model or an expired deadline both give 0, never a negative wait.
        return blockedUntil.TryGetValue(model, out float until)
            ? Mathf.Max(0f, until - Time.realtimeSinceStartup)
            : 0f;
    }

    public static void ObserveFailure(UnityWebRequest request, string model, string source)
    {
        // Only HTTP 429 sets a wait; other failures leave existing deadlines untouched.
        if (request.responseCode != 429) return;

        string returnedModel = null;
        // The body may not be JSON; a parse failure just means only the requested model is
        // blocked.
        try { returnedModel = JsonUtility.FromJson<Response>(request.downloadHandler.text)?.model; }
        catch (Exception) { }

        string retryAfter = request.GetResponseHeader("retry-after");
        double seconds;
        // Retry-After may be delta-seconds or an HTTP date. NaN, infinite or negative numbers fall
        // through to the date form.
        if (!double.TryParse(retryAfter, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out seconds) ||
            double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
        {
            // A date already past still waits 1 second; a missing or unreadable header waits 5
            // seconds.
            seconds = DateTimeOffset.TryParse(retryAfter, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset date)
                    ? Math.Max(1, (date - DateTimeOffset.UtcNow).TotalSeconds)
                    : 5;
        }
        // Clamped to 1 second to 1 day, e.g. "0.2" becomes 1 and "999999" becomes 86400.
        float delay = (float)Math.Min(86400, Math.Max(1, seconds));
        // Never shortens a longer wait already recorded for this model.
        blockedUntil[model] = Time.realtimeSinceStartup + Mathf.Max(delay, RemainingDelay(model));
        if (!string.IsNullOrEmpty(returnedModel))
            blockedUntil[returnedModel] = Time.realtimeSinceStartup + Mathf.Max(delay, RemainingDelay(returnedModel));
        Debug.LogWarning($"[Groq Limits] Source={source} | Model={model} | HTTP=429 | Wait={delay:F1}s");
    }

    public static void LogUsage(string json, string model, string source)
    {
        try
        {
            var response = JsonUtility.FromJson<Response>(json);
            if (response != null && !string.IsNullOrEmpty(response.model)) model = response.model;
            // A missing usage block is skipped instead of being added as zeros to the run totals;
            // the serializer fills a missing block with zeros rather than null.
            if (response == null || response.usage == null || response.usage.total_tokens <= 0)
            {
                Debug.Log($"[Groq Usage] Source={source} | Model={model} | Usage unavailable (not counted as zero)");
                return;
            }
            var usage = response.usage;
            promptTotal += usage.prompt_tokens;
            completionTotal += usage.completion_tokens;
            requestTotal++;
            Debug.Log($"[Groq Usage] Source={source} | Model={model} | Input={usage.prompt_tokens} | Output={usage.completion_tokens} | Total={usage.total_tokens} | RunRequests={requestTotal} | RunInput={promptTotal} | RunOutput={completionTotal}");
        }
        catch (Exception) { Debug.LogWarning("[Groq Usage] Could not parse usage; response handling continues."); }
    }
}
