/*
 * Turns on WearNTear.m_supports for every piece that has both a Container and a Piece component.
 * The first time a chest is handled while the option is on, its own m_supports value is recorded,
 * so turning the option off restores it. A postfix on WearNTear.Awake handles chests as they
 * appear. Initialize subscribes ApplyAll to settings changes so existing instances are reapplied.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace UltimateQOL
{
    internal static class ChestStacking
    {
        private static readonly Dictionary<WearNTear, bool>
            Original = new Dictionary<WearNTear, bool>();
        private static bool _hooked;

        internal static bool On
        {
            get
            {
                return Cfg.StackableChests != null &&
                       Cfg.StackableChests.Value;
            }
        }

        internal static void Initialize()
        {
            // Guard so the settings handler is subscribed only once, however often this runs.
            if (_hooked)
                return;
            _hooked = true;
            Cfg.Changed += ApplyAll;
        }

        internal static bool IsChest(WearNTear w)
        {
            return w != null && w.GetComponent<Container>() != null &&
                   w.GetComponent<Piece>() != null;
        }

        internal static void Apply(WearNTear w)
        {
            if (!IsChest(w))
                return;
            if (!Original.TryGetValue(w, out bool initial))
            {
                // Chests never seen while the option was on are left untouched and unrecorded.
                if (!On)
                    return;
                if (Original.Count > 4000)
                    Prune();
                initial = w.m_supports;
                Original[w] = initial;
            }
            // With the option on the flag is forced true; with it off, the flag returns to the
            // recorded value.
            w.m_supports = On || initial;
        }

        private static void Prune()
        {
            List<WearNTear> gone = null;
            // Destroyed Unity objects compare equal to null, so this finds entries for chests that
            // no longer exist.
            foreach (KeyValuePair<WearNTear, bool> pair in Original)
                if (pair.Key == null)
                    (gone ?? (gone = new List<WearNTear>())).Add(pair.Key);
            if (gone != null)
                for (int i = 0; i < gone.Count; i++)
                    Original.Remove(gone[i]);
        }

        private static void ApplyAll()
        {
            try
            {
                // Pruning first keeps destroyed chests out of the loop below and out of the table.
                Prune();
                List<WearNTear> all = WearNTear.GetAllInstances();
                if (all != null)
                    for (int i = 0; i < all.Count; i++)
                        Apply(all[i]);
            }
            catch (Exception e)
            {
                Plugin.Warn("Stackable chests: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Awake")]
    internal static class ChestStackingAwake
    {
        private static void Postfix(WearNTear __instance)
        {
            if (ChestStacking.On)
                ChestStacking.Apply(__instance);
        }
    }
}
