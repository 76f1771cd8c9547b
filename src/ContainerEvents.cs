/*
 * Collects the positions of containers whose contents changed, through a Harmony postfix on
 * Container.OnContainerChanged, so a caller can later ask whether any change happened near a
 * point. Recording runs only while Waiting is positive and Suppress is off. Entries are keyed by
 * instance id, so repeated changes to one container keep a single, latest position until Clear
 * empties the set.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Records the position of every container whose contents changed, but only while someone is waiting for it.
    [HarmonyPatch(typeof(Container), "OnContainerChanged")]
    static class ContainerChangedEventPatch
    {
        static void Postfix(Container __instance) => ContainerEvents.Note(__instance);
    }

    internal static class ContainerEvents
    {
        internal static bool Suppress;
        internal static int Waiting;
        static readonly Dictionary<int, Vector3> Pending = new Dictionary<int, Vector3>();
        internal static int Count => Pending.Count;

        internal static void Note(Container c)
        {
            if (Suppress || Waiting <= 0 || c == null) return; // hot path after every container change
            Pending[c.GetInstanceID()] = c.transform.position;
        }

        internal static bool NearChange(Vector3 position, float range)
        {
            // Squared distances avoid a square root: a range of 3 gives a limit of 9, so a change
            // 2.5 m away (6.25) counts and one 3.1 m away (9.61) does not.
            float limit = range * range;
            foreach (KeyValuePair<int, Vector3> change in Pending)
                if ((change.Value - position).sqrMagnitude <= limit) return true;
            return false;
        }

        internal static void Clear() => Pending.Clear();
    }
}
