// Stand-in for the Unity engine's Microphone: one device when UNITY_MICROPHONE_WAV names a 16-bit
// PCM WAV file, none otherwise. A recording replays that file from its start in real time (the
// player's clock), resampled to the requested rate; after its end the device hears silence.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Microphone
    {
        private static string recordingDevice;
        private static float recordingStart;
        private static AudioClip recordingClip;
        private static bool recordingLoops;

        private static string WavPath => Environment.GetEnvironmentVariable("UNITY_MICROPHONE_WAV");

        public static string[] devices =>
            !string.IsNullOrWhiteSpace(WavPath) && File.Exists(WavPath)
                ? new[] { "Microphone (" + Path.GetFileName(WavPath) + ")" }
                : new string[0];

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (devices.Length == 0) return null;
            float[] wav = ReadWav(WavPath, frequency);
            var clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            var buffer = new float[clip.samples];
            for (int i = 0; i < buffer.Length && (loop || i < wav.Length); i++) buffer[i] = wav.Length > 0 ? wav[i % wav.Length] : 0f;
            clip.SetData(buffer, 0);
            recordingDevice = deviceName ?? "";
            recordingStart = Time.realtimeSinceStartup;
            recordingClip = clip;
            recordingLoops = loop;
            return clip;
        }

        /// <summary>A recording that does not loop stops by itself once its clip is full.</summary>
        public static bool IsRecording(string deviceName) =>
            recordingClip != null && recordingDevice == (deviceName ?? "") && (recordingLoops || Written < recordingClip.samples);

        private static int Written => (int)((Time.realtimeSinceStartup - recordingStart) * recordingClip.frequency);

        /// <summary>The sample the device is writing now; 0 when it is not recording.</summary>
        public static int GetPosition(string deviceName)
        {
            if (!IsRecording(deviceName)) return 0;
            return recordingLoops ? Written % recordingClip.samples : Written;
        }

        public static void End(string deviceName)
        {
            if (IsRecording(deviceName)) recordingClip = null;
        }

        internal static void Reset() => recordingClip = null;

        /// <summary>Mono samples of a 16-bit PCM WAV, resampled to the given rate.</summary>
        private static float[] ReadWav(string path, int frequency)
        {
            byte[] bytes = File.ReadAllBytes(path);
            int channels = 1, rate = frequency, offset = 12;
            while (offset + 8 <= bytes.Length)
            {
                string chunk = System.Text.Encoding.ASCII.GetString(bytes, offset, 4);
                int size = BitConverter.ToInt32(bytes, offset + 4);
                if (chunk == "fmt ")
                {
                    channels = BitConverter.ToInt16(bytes, offset + 10);
                    rate = BitConverter.ToInt32(bytes, offset + 12);
                }
                else if (chunk == "data")
                {
                    int frames = Math.Min(size, bytes.Length - offset - 8) / (2 * channels);
                    var source = new float[frames];
                    for (int i = 0; i < frames; i++) source[i] = BitConverter.ToInt16(bytes, offset + 8 + i * 2 * channels) / 32768f;
                    var result = new float[(int)((long)frames * frequency / rate)];
                    for (int i = 0; i < result.Length; i++) result[i] = source[(int)((long)i * rate / frequency)];
                    return result;
                }
                offset += 8 + size + (size & 1);
            }
            return new float[0];
        }
    }
}
