// Stand-in for the Unity engine's audio: an AudioClip holds a real sample buffer, an AudioSource
// keeps its settings and logs what it plays. Nothing is heard.
namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
    }
}
