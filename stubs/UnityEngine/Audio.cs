// Stand-in for the Unity engine's audio: an AudioClip holds a real sample buffer, an AudioSource
// keeps its settings and logs what it plays. Nothing is heard.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>
        /// The stream argument is ignored and the samples are always kept in memory; in Unity, a
        /// clip created with stream set to true streams its data instead of holding it all in
        /// memory.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        /// <summary>Copies interleaved samples from the given sample offset; false past the end.</summary>
        public bool GetData(float[] buffer, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start >= data.Length) return false;
            System.Array.Copy(data, start, buffer, 0, System.Math.Min(buffer.Length, data.Length - start));
            return true;
        }

        public bool SetData(float[] buffer, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (start < 0 || start >= data.Length) return false;
            System.Array.Copy(buffer, 0, data, start, System.Math.Min(buffer.Length, data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip != null) Debug.Log($"[AudioSource] {gameObject.name} plays {clip.name} at {volume * volumeScale:0.##}");
        }
    }
}
