/*
 * Plain holder pairing a string with a boolean flag; no logic.
 */
using UnityEngine;

namespace UltimateQOL
{
    internal sealed class ModText
    {
        internal string Text;

        internal bool Force;
    }
}
