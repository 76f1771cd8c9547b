/*
 * Makes chests act as supports for pieces built on them while the stackable-chests option is on. A
 * chest's own m_supports value is recorded the first time the option applies to it, so turning the
 * option off writes that value back. The Awake patch handles each WearNTear as it wakes.
 * Initialize subscribes ApplyAll to config changes so that chests already loaded follow the
 * switch; until it has run, toggling affects only chests that wake later.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    // Lets chests support pieces placed on them by setting WearNTear.m_supports,
    // remembering each chest's original value for when the option is turned off.
    internal static class ChestStacking
    {
        /// <summary>
        /// Holds each chest's own m_supports value. A chest gets an entry only once it is seen with
        /// the option on, so chests never seen that way keep the game's value untouched.
        /// </summary>
        private static readonly Dictionary<WearNTear, bool> Original = new Dictionary<WearNTear, bool>();
        private static bool _hooked;

        internal static bool On { get { return Cfg.StackableChests != null && Cfg.StackableChests.Value; } }

        internal static void Initialize()
        {
            // Prevents a second subscription, which would run ApplyAll twice per config change.
            if (_hooked) return;
            _hooked = true;
            Cfg.Changed += ApplyAll;
        }

        internal static bool IsChest(WearNTear w)
        {
            return w != null && w.GetComponent<Container>() != null && w.GetComponent<Piece>() != null;
        }

        internal static void Apply(WearNTear w)
        {
            if (!IsChest(w)) return;
            // With the option on the result is always true. With it off, the recorded value comes
            // back, so a chest recorded as false returns to false. Unrecorded chests are left
            // alone while off.
            if (!Original.TryGetValue(w, out bool baseline))
            {
                if (!On) return;
                // Past 4000 entries, destroyed chests are dropped before a new one is added. Live
                // chests stay, so the map can still grow.
                if (Original.Count > 4000) Prune();
                baseline = w.m_supports;
                Original[w] = baseline;
            }
            w.m_supports = On || baseline;
        }

        private static void Prune()
        {
            List<WearNTear> dead = null;
            foreach (KeyValuePair<WearNTear, bool> pair in Original)
                if (pair.Key == null) (dead ?? (dead = new List<WearNTear>())).Add(pair.Key);
            if (dead != null) for (int i = 0; i < dead.Count; i++) Original.Remove(dead[i]);
        }

        private static void ApplyAll()
        {
            try
            {
                Prune();
                List<WearNTear> all = WearNTear.GetAllInstances();
                if (all != null) for (int i = 0; i < all.Count; i++) Apply(all[i]);
            }
            catch (Exception e) { Plugin.Warn("Stackable chests: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Awake")]
    internal static class ChestStackingAwake
    {
        private static void Postfix(WearNTear __instance)
        {
            if (ChestStacking.On) ChestStacking.Apply(__instance);
        }
    }
}
