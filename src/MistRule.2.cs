/*
 * Holds boss gates that act on game objects directly. Hidden decides whether the mist disappears
 * once BossRules.Queen is defeated. Harmony prefixes on OfferingBowl and Door cancel use when
 * BossRules reports the altar or door as blocked. A blocked call is reported as handled and the
 * original is skipped. If an exception occurs, a warning is logged and the game proceeds.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace UltimateQOL
{
    // hide the mist once the Queen is defeated
    internal static class MistRule
    {
        private static float _nextCheck;
        private static bool _hidden;

        internal static bool Hidden()
        {
            // Re-evaluates at most once per second of game time and returns the cached value in
            // between. For example, a check at 10.2 s holds until 11.2 s.
            if (Time.time < _nextCheck) return _hidden;
            _nextCheck = Time.time + 1f;
            try
            {
                // An exception, a missing Queen entry or a disabled option all leave the mist
                // shown.
                _hidden = BossRules.Queen != null
                    && BossRules.ClearMist
                    && BossRules.IsDefeated(BossRules.Queen);
            }
            catch { _hidden = false; }
            return _hidden;
        }
    }

    // boss altar: offering the boss item may be blocked
    [HarmonyPatch(typeof(OfferingBowl), "UseItem")]
    internal static class BossAltarItemPatch
    {
        private static bool Prefix(OfferingBowl __instance, Humanoid user,
                                   ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (item == null || __instance.m_bossItem == null) return true;
                // Only this altar's own boss item is checked, compared by shared name. Every other
                // item goes to the game.
                if (item.m_shared.m_name != __instance.m_bossItem.m_itemData.m_shared.m_name)
                    return true; // not this altar's boss item
                if (BossRules.AltarBlocked(__instance, user))
                {
                    __result = true;
                    return false;
                }
            }
            catch (Exception e) { Plugin.Warn("Boss altar: " + e.Message); }
            return true;
        }
    }

    [HarmonyPatch(typeof(OfferingBowl), "Interact")]
    internal static class BossAltarInteractPatch
    {
        private static bool Prefix(OfferingBowl __instance, Humanoid user, bool hold, ref bool __result)
        {
            try
            {
                // Held interactions, and altars that don't use item stands, go straight to the
                // game.
                if (hold || !__instance.m_useItemStands) return true;
                if (BossRules.AltarBlocked(__instance, user))
                {
                    __result = true;
                    return false;
                }
            }
            catch (Exception e) { Plugin.Warn("Boss altar: " + e.Message); }
            return true;
        }
    }

    [HarmonyPatch(typeof(Door), "Interact")]
    internal static class BossDoorInteractPatch
    {
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(Door __instance, Humanoid __0, bool __1, ref bool __result)
        {
            try
            {
                // As with Teleport, a set first bool argument passes through without a check.
                if (__1) return true;
                if (BossRules.DoorBlocked(__instance, __0))
                {
                    __result = true;
                    return false;
                }
            }
            catch (Exception e) { Plugin.Warn("Citadel door: " + e.Message); }
            return true;
        }
    }

    [HarmonyPatch(typeof(Door), "UseItem")]
    internal static class BossDoorUseItemPatch
    {
        private static bool Prefix(Door __instance, Humanoid __0, ref bool __result)
        {
            try
            {
                // Using an item on a blocked door is cancelled as well, so a key cannot bypass the
                // Interact check.
                if (BossRules.DoorBlocked(__instance, __0))
                {
                    __result = true;
                    return false;
                }
            }
            catch (Exception e) { Plugin.Warn("Citadel door: " + e.Message); }
            return true;
        }
    }
}
