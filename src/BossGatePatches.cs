/*
 * Harmony prefixes that can veto altar summons and door use by asking BossRules.AltarBlocked or
 * BossRules.DoorBlocked. When a check blocks, the prefix sets __result to true and returns false,
 * so the game treats the interaction as handled while the original method never runs. Any
 * exception is logged as a warning and the original method then runs unchanged.
 */
using System;
using HarmonyLib;

namespace UltimateQOL
{
    // Offering the boss item at a locked altar is refused.
    [HarmonyPatch(typeof(OfferingBowl), "UseItem")]
    internal static class BossAltarItemPatch
    {
        private static bool Prefix(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                // Only the altar's own boss item is gated. Items are matched by their shared name,
                // and any other item goes on to the original method.
                if (item == null || __instance.m_bossItem == null) return true;
                if (item.m_shared.m_name != __instance.m_bossItem.m_itemData.m_shared.m_name) return true;

                if (BossRules.AltarBlocked(__instance, user))
                {
                    __result = true;
                    return false;
                }
            }
            catch (Exception e)
            {
                Plugin.Warn("Boss altar: " + e.Message);
            }
            return true;
        }
    }

    // Altars that summon from item stands are gated on interaction.
    [HarmonyPatch(typeof(OfferingBowl), "Interact")]
    internal static class BossAltarInteractPatch
    {
        private static bool Prefix(OfferingBowl __instance, Humanoid user, bool hold, ref bool __result)
        {
            try
            {
                // Hold interactions and altars without item stands fall through here; offering an
                // item by hand is handled by the UseItem patch above.
                if (hold || !__instance.m_useItemStands) return true;

                if (BossRules.AltarBlocked(__instance, user))
                {
                    __result = true;
                    return false;
                }
            }
            catch (Exception e)
            {
                Plugin.Warn("Boss altar: " + e.Message);
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Door), "Interact")]
    internal static class BossDoorInteractPatch
    {
        /// <summary>
        /// High priority places this prefix ahead of lower-priority Door.Interact prefixes. __1 set
        /// lets the original run without any check.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static bool Prefix(Door __instance, Humanoid __0, bool __1, ref bool __result)
        {
            try
            {
                if (__1) return true;

                if (BossRules.DoorBlocked(__instance, __0))
                {
                    __result = true;
                    return false;
                }
            }
            catch (Exception e)
            {
                Plugin.Warn("Citadel door: " + e.Message);
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Door), "UseItem")]
    internal static class BossDoorUseItemPatch
    {
        /// <summary>
        /// Using an item on a door goes through the same check as interacting with it.
        /// </summary>
        private static bool Prefix(Door __instance, Humanoid __0, ref bool __result)
        {
            try
            {
                if (BossRules.DoorBlocked(__instance, __0))
                {
                    __result = true;
                    return false;
                }
            }
            catch (Exception e)
            {
                Plugin.Warn("Citadel door: " + e.Message);
            }
            return true;
        }
    }
}
