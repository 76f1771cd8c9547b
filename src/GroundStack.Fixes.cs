using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(ItemDrop), "Start")]
    internal static class GroundStackStartPatch
    {
        /// <summary>Enqueue only. Scanning and mutation belong to the sweep, not to Start.</summary>
        private static void Postfix(ItemDrop __instance)
        {
            GroundStack.Enqueue(__instance);
        }
    }

    /// <summary>
    /// Keeps built material piles out of the game's own auto-stacking: a built pile never
    /// merges, and built piles near a merging drop are hidden from its search for the
    /// duration of the call.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop), "AutoStackItems")]
    internal static class BuiltPileNoMergePatch
    {
        /// <summary>
        /// Below zero means the layer mask has not been looked up yet.
        /// </summary>
        private static int _mask = -1;
        private static readonly List<ItemDrop> Hidden = new List<ItemDrop>(4);
        /// <summary>
        /// Parallel to Hidden: entry i holds the original quality of Hidden[i].
        /// </summary>
        private static readonly List<int> HiddenQuality = new List<int>(4);
        private static readonly Collider[] Near = new Collider[128];

        private static bool Prefix(ItemDrop __instance)
        {
            // Undoes any leftover hiding first, so a saved quality is never the sentinel.
            Restore();
            try
            {
                if (__instance == null) return true;
                var mine = __instance.m_itemData;
                if (mine == null || mine.m_shared == null || mine.m_shared.m_maxStackSize <= 1
                    || mine.m_stack >= mine.m_shared.m_maxStackSize) return true;
                var sf = GameFixes.Stacked;
                if (sf != null && sf(__instance)) return true;
                if (GroundStack.Built(__instance)) return false;                      // a material pile never merges
                if (_mask < 0) _mask = LayerMask.GetMask("item");
                Vector3 p = __instance.transform.position;
                int n = Physics.OverlapSphereNonAlloc(p, 4f, Near, _mask);
                Collider[] src = Near;
                if (n >= Near.Length) { src = Physics.OverlapSphere(p, 4f, _mask); n = src.Length; }  // rare; the array is not grown
                for (int i = 0; i < n; i++)
                {
                    Rigidbody rb = src[i] != null ? src[i].attachedRigidbody : null;
                    ItemDrop d = rb != null ? rb.GetComponent<ItemDrop>() : null;
                    // A pile recorded twice would save the sentinel as its quality and restore
                    // that last.
                    if (d == null || ReferenceEquals(d, __instance) || d.m_itemData == null || Hidden.Contains(d)) continue;
                    if (!GroundStack.Built(d)) continue;
                    Hidden.Add(d);
                    HiddenQuality.Add(d.m_itemData.m_quality);
                    d.m_itemData.m_quality = int.MinValue;   // no drop matches this quality, so the pile is skipped
                }
                // Clears the shared buffer so it keeps no references to colliders.
                for (int i = 0; i < Near.Length; i++) Near[i] = null;
            }
            catch (Exception e)
            {
                // Partly hidden piles get their quality back before the game's method runs.
                Restore();
                Plugin.Warn("Built pile merge guard: " + e.Message);
            }
            // The game's method runs in every case except a built pile.
            return true;
        }

        private static void Finalizer()
        {
            // Runs after the method, even when it throws, so hidden piles always get their quality
            // back.
            Restore();
        }

        private static void Restore()
        {
            for (int i = 0; i < Hidden.Count; i++)
            {
                var d = Hidden[i];
                if (d != null && d.m_itemData != null) d.m_itemData.m_quality = HiddenQuality[i];
            }
            Hidden.Clear();
            HiddenQuality.Clear();
        }
    }
}
