using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// The player grid is laid out without the extra slots' items, which live below its rows.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class ExtraSlotsGridPatch
    {
        private static void Prefix(InventoryGrid __instance, out List<ItemDrop.ItemData> __state)
        {
            __state = null;
            try { __state = ExtraSlots.Stash(__instance.GetInventory()); }
            catch (Exception e) { Plugin.Warn("Extra slots (grid layout): " + e.Message); }
        }

        private static void Postfix(InventoryGrid __instance, List<ItemDrop.ItemData> __state)
        {
            try { ExtraSlots.Unstash(__instance.GetInventory(), __state, true); }
            catch (Exception e) { Plugin.Warn("Extra slots (grid layout): " + e.Message); }
        }
    }

    /// <summary>
    /// A drop on a grid cell: a whole stack leaving an extra slot for an occupied cell is guarded,
    /// and an item drawer refuses a second kind of item, dropped or swapped in.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
    internal static class ExtraSlotsDropPatch
    {
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos, ref bool __result)
        {
            try
            {
                bool moved;
                if (!ExtraSlots.GuardDrop(__instance, fromInventory, item, amount, pos, out moved))
                {
                    __result = moved;
                    return false;
                }
                Inventory target = __instance.GetInventory();
                ItemDrop.ItemData there = target != null ? target.GetItemAt(pos.x, pos.y) : null;
                bool refuse = there != null && there != item
                    ? ItemDrawers.RefuseSwap(target, fromInventory, item, there)
                    : ItemDrawers.Refuse(target, item, true);
                if (!refuse) return true;
                __result = false;
                return false;
            }
            catch (Exception e) { Plugin.Warn("Extra slots (drop): " + e.Message); return true; }
        }
    }

    /// <summary>Ctrl + click on an inventory item sends it to its extra slot.</summary>
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class ExtraSlotsCtrlClickPatch
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
        {
            try
            {
                if (item == null || !(GameAccess.KeyHeld(KeyCode.LeftControl) || GameAccess.KeyHeld(KeyCode.RightControl))) return true;
                // True means the item went to its slot and the game's own click is skipped.
                return !ExtraSlots.CtrlSend(__instance, grid, item);
            }
            catch (Exception e) { Plugin.Warn("Extra slots (Ctrl + click): " + e.Message); return true; }
        }
    }

    /// <summary>An item equipped from the grid moves into its extra slot (EquipGoesToSlot).</summary>
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class ExtraSlotsEquipPatch
    {
        private static void Prefix(Humanoid __instance, out ItemDrop.ItemData __state)
        {
            __state = null;
            try { __state = ExtraSlots.UtilityOf(__instance); }
            catch { }
        }

        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result, ItemDrop.ItemData __state)
        {
            try { ExtraSlots.AfterEquip(__instance, item, __result, __state); }
            catch (Exception e) { Plugin.Warn("Extra slots (equip): " + e.Message); }
        }
    }

    /// <summary>A new grave grows to hold the extra slots' items, which sit below its rows.</summary>
    [HarmonyPatch(typeof(TombStone), "Setup")]
    internal static class ExtraSlotsGravePatch
    {
        private static void Postfix(TombStone __instance)
        {
            try
            {
                Container c = __instance.GetComponent<Container>();
                if (c != null) ExtraSlots.FitGrave(c.GetInventory());
            }
            catch (Exception e) { Plugin.Warn("Extra slots (grave): " + e.Message); }
        }
    }

    /// <summary>
    /// Taking a grave back: its extra slots' items go straight into their slots. Runs after the
    /// grave restore's own prefix, which tells whether this is the owner taking it.
    /// </summary>
    [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
    internal static class ExtraSlotsTakeGravePatch
    {
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Container __instance, bool granted)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (!granted || p == null || __instance.GetComponent<TombStone>() == null) return;
                ExtraSlots.RouteIncoming(p.GetInventory(), __instance.GetInventory());
            }
            catch (Exception e) { Plugin.Warn("Extra slots (grave taken): " + e.Message); }
        }
    }

    /// <summary>After a respawn every slot item is checked again.</summary>
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class ExtraSlotsRespawnPatch
    {
        private static void Postfix(Player __instance)
        {
            try { ExtraSlots.AfterRespawn(__instance); }
            catch (Exception e) { Plugin.Warn("Extra slots (respawn): " + e.Message); }
        }
    }

    /// <summary>The extra slots' items sit outside the grid and take none of its free cells.</summary>
    [HarmonyPatch(typeof(Inventory), "GetEmptySlots")]
    internal static class ExtraSlotsEmptyPatch
    {
        private static void Postfix(Inventory __instance, ref int __result)
        {
            try { __result += ExtraSlots.OutsideCount(__instance); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Inventory), "HaveEmptySlot")]
    internal static class ExtraSlotsHaveEmptyPatch
    {
        private static void Postfix(Inventory __instance, ref bool __result)
        {
            try { if (!__result) __result = __instance.GetAllItems().Count - ExtraSlots.OutsideCount(__instance) < __instance.GetWidth() * __instance.GetHeight(); }
            catch { }
        }
    }
}
