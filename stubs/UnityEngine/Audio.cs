// Stand-in for UnityEngine.AudioSource (a sound player on an object), plain data. Sits in the UnityEngine assembly,
// so the plug-in's look-ups of "UnityEngine.AudioSource, UnityEngine.AudioModule" find nothing and take their fallback.
namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
    }
}
