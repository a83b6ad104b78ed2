// Stand-in for the Unity engine: Time, Debug, Application, PlayerPrefs and SystemInfo.
// The clock is the player's (Engine.Step), so tests step it by a fixed delta.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float delta)
        {
            frameCount++;
            unscaledDeltaTime = delta;
            unscaledTime += delta;
            // Unlike Unity, where realtimeSinceStartup follows the real clock, here it only moves
            // by the stepped delta, so it stays equal to unscaledTime until ResetClock.
            realtimeSinceStartup += delta;
            time += delta * timeScale;
        }

        internal static void ResetClock()
        {
            time = unscaledTime = unscaledDeltaTime = realtimeSinceStartup = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public enum LogType { Error, Warning, Log, Exception }

    public static class Debug
    {
        private static readonly object consoleLock = new object();

        public static void Log(object message) => Write(LogType.Log, message?.ToString());
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString());
        public static void LogError(object message) => Write(LogType.Error, message?.ToString());
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString());

        private static void Write(LogType type, string message)
        {
            string prefix = type == LogType.Log ? "" : type + ": ";
            lock (consoleLock)
            {
                Console.Out.WriteLine(prefix + message);
                Console.Out.Flush();
            }
            Application.RaiseLog(message, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Every Debug line, as Unity raises it; the tests read what the app logs here.</summary>
        public static event LogCallback logMessageReceived;

        public static bool runInBackground { get; set; }
        /// <summary>
        /// This is a fixed string, while Unity returns the version set in the project's player
        /// settings.
        /// </summary>
        public static string version => "1.0.0";

        /// <summary>UNITY_PERSISTENT_DATA_PATH, else a folder under the user's home.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH");
                if (string.IsNullOrWhiteSpace(path))
                {
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "unity3d", "HyperLap", "HyperLap");
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>The player's data folder beside its executable, as in a Unity build.</summary>
        public static string dataPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UnityPlayer_Data");

        public static void Quit() => Engine.Quit();

        /// <summary>
        /// exitCode is ignored here, while Unity's player uses it as the process exit code.
        /// </summary>
        public static void Quit(int exitCode) => Engine.Quit();

        /// <summary>
        /// This only logs the URL, while Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("[Application] OpenURL " + url);

        /// <summary>
        /// The stack trace argument is always empty here, while Unity normally passes the call's
        /// stack trace.
        /// </summary>
        internal static void RaiseLog(string message, LogType type) => logMessageReceived?.Invoke(message, "", type);
    }

    /// <summary>Kept in PlayerPrefs.json under persistentDataPath, written on every change.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> values;
        private static string loadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, object> Values
        {
            get
            {
                string path = FilePath;
                if (values == null || loadedFrom != path)
                {
                    loadedFrom = path;
                    values = new Dictionary<string, object>();
                    if (File.Exists(path))
                    {
                        var stored = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path));
                        foreach (var pair in stored)
                        {
                            values[pair.Key] = pair.Value is long l ? (int)l : pair.Value is double d ? (float)d : pair.Value;
                        }
                    }
                }
                return values;
            }
        }

        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value ?? "");

        public static void DeleteKey(string key)
        {
            if (Values.Remove(key)) Save();
        }

        public static void Save()
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented));
        }

        private static void Set(string key, object value)
        {
            // Each change rewrites the whole file at once, while Unity keeps changes in memory
            // until Save is called or the application quits.
            Values[key] = value;
            Save();
        }

        internal static void Reload() => values = null;
    }

    public static class SystemInfo
    {
        /// <summary>Stable per machine: a hash of /etc/machine-id (or the host name).</summary>
        public static string deviceUniqueIdentifier
        {
            get
            {
                string source = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
                using (SHA1 sha = SHA1.Create())
                {
                    return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(source)).Select(b => b.ToString("x2")));
                }
            }
        }
    }
}
