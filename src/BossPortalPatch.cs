/*
 * Wires the boss gates into the game with Harmony. The IsTeleportable postfix can only turn a
 * refusal into permission, through BossPortal.AllowsAll. The grid postfix hides the no-teleport
 * mark on cells whose items BossPortal now lets travel. Two Teleport prefixes cancel dungeon entry
 * when BossBiomes.DungeonBlocked reports a missing boss, one for interaction and one for the
 * trigger.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(Inventory), "IsTeleportable")]
    internal static class BossPortalPatch
    {
        [HarmonyPriority(Priority.High)]
        private static void Postfix(Inventory __instance, ref bool __result)
        {
            if (__result) return; // the game already allows it
            try
            {
                // If an exception occurs, the game's refusal stands.
                if (BossPortal.AllowsAll(__instance)) __result = true;
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class BossPortalMarkPatch
    {
        private static readonly FieldInfo NoTeleportField
            = AccessTools.Field(typeof(InventoryElement), "m_noteleport");

        private static void Postfix(InventoryGrid __instance)
        {
            try
            {
                // Nothing is changed while neither the portal rule nor the portal-all option is
                // active.
                if (NoTeleportField == null || GameAccess.GridElements == null
                    || (!BossRules.PortalRule && !BossPortal.AllItems)) return;
                Inventory inventory = __instance.GetInventory();
                List<InventoryElement> grid = GameAccess.GridElements(__instance);
                if (inventory == null || grid == null) return;

                int width = inventory.GetWidth();
                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    if (item == null || item.m_shared == null
                        || item.m_shared.m_teleportable) continue;
                    if (!BossPortal.MayTravel(item)) continue;

                    // Grid elements are laid out row by row: width 8 and position (3,2) give cell
                    // 19. Cells out of range are skipped.
                    int cell = item.m_gridPos.y * width + item.m_gridPos.x;
                    if (cell < 0 || cell >= grid.Count || grid[cell] == null) continue;
                    Behaviour mark = NoTeleportField.GetValue(grid[cell]) as Behaviour;
                    if (mark != null && mark.enabled) mark.enabled = false;
                }
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Teleport), "Interact")]
    internal static class BossDungeonInteractPatch
    {
        private static bool Prefix(Teleport __instance, Humanoid __0, bool __1, ref bool __result)
        {
            // When the first bool argument is set, the call goes through unchanged. Otherwise a
            // blocked use reports success and skips the original.
            if (__1) return true;
            if (BossBiomes.DungeonBlocked(__instance, __0))
            {
                __result = true;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Teleport), "OnTriggerEnter")]
    internal static class BossDungeonTriggerPatch
    {
        private static bool Prefix(Teleport __instance, Collider __0)
        {
            try
            {
                if (!BossRules.DungeonRule) return true;
                Player player = __0 != null ? __0.GetComponent<Player>() : null;
                // DungeonBlocked shows its message each time, so every blocked trigger entry
                // notifies again.
                if (player != null && BossBiomes.DungeonBlocked(__instance, player))
                    return false; // no auto-teleport via the trigger either
            }
            catch { }
            return true;
        }
    }
}
