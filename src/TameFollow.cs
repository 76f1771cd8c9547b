/*
 * Tamed creatures take follow commands if their prefab is commandable, or, with the all-tames
 * option on, if they have a MonsterAI. Apply sets the instance's m_commandable from this, and the
 * Harmony prefixes below call it just before the game's Interact and GetHoverText read that flag.
 * A prefab's own flag is cached by name, and a repeated call for the same instance is skipped
 * until the config version changes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Let tamed creatures take follow commands: those that can in vanilla,
    // and with the option on, any that has a MonsterAI.
    internal static class TameFollow
    {
        /// <summary>
        /// Filled once per prefab name and never cleared.
        /// </summary>
        private static readonly Dictionary<string, bool> Vanilla =
            new Dictionary<string, bool>(StringComparer.Ordinal);

        private static Tameable _last;
        private static int _lastVersion = int.MinValue;

        internal static void Apply(Tameable t)
        {
            if (t == null) return;
            // Only the last instance is remembered, so switching between two creatures redoes the
            // work each time.
            if (ReferenceEquals(t, _last) && _lastVersion == Cfg.Version) return;
            _last = t;
            _lastVersion = Cfg.Version;

            string prefab = Utils.GetPrefabName(t.gameObject);
            bool vanilla;
            if (!Vanilla.TryGetValue(prefab, out vanilla))
            {
                // Whether the prefab itself is commandable, remembered per prefab.
                GameObject prefabObj = ZNetScene.instance != null
                    ? ZNetScene.instance.GetPrefab(prefab) : null;
                Tameable proto = prefabObj != null ? prefabObj.GetComponent<Tameable>() : null;
                // Without a prefab, the instance's current flag is used and cached for that name.
                vanilla = proto != null ? proto.m_commandable : t.m_commandable;
                Vanilla[prefab] = vanilla;
            }

            bool all = Cfg.AllTamesFollow != null && Cfg.AllTamesFollow.Value
                       && t.GetComponent<MonsterAI>() != null;

            bool write = vanilla || all;
            // Example: prefab not commandable, option on, MonsterAI present, so the flag becomes
            // true.
            if (t.m_commandable != write)
            {
                t.m_commandable = write;
            }
        }
    }

    // Interact is the follow command; GetHoverText shows whether it is offered.
    [HarmonyPatch(typeof(Tameable), "Interact")]
    internal static class TameFollowInteract
    {
        private static void Prefix(Tameable __instance)
        {
            try
            {
                TameFollow.Apply(__instance);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(Tameable), "GetHoverText")]
    internal static class TameFollowHover
    {
        private static void Prefix(Tameable __instance)
        {
            try
            {
                TameFollow.Apply(__instance);
            }
            catch
            {
            }
        }
    }
}
