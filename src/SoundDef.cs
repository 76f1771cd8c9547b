/*
 * Holds a sound entry whose Factor turns a 0–100 volume setting into 0–1, defaulting to 1.
 */
using UnityEngine;

namespace UltimateQOL
{
    internal sealed class SoundDef
    {
        internal string Id;
        internal string[] Words;
        internal IntSetting Volume;

        internal float Factor { get { return Volume != null ? Mathf.Clamp01(Volume.Value / 100f) : 1f; } }
    }
}
