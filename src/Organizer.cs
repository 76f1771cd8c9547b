/*
 * Tidies a container as its open request is granted. A Harmony postfix on RPC_OpenResponse, acting
 * only on the instance that owns the container's network view, merges partial stacks and lays
 * items out in a fixed order, as AutoStack and AutoSort allow. Stack and Sort edit the inventory's
 * item list and grid positions directly and only report whether something changed; Commit then
 * calls Inventory.Changed(false, false) by reflection once for both. Stack runs first, so Sort
 * lays out the merged stacks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
    internal static class ContainerOpenedPatch
    {
        // Runs once when the container grant arrives, i.e. as the UI opens.
        private static void Postfix(Container __instance, bool granted)
        {
            if (!granted || __instance == null) return;
            if (!Cfg.AutoStack.Value && !Cfg.AutoSort.Value) return;
            try
            {
                ZNetView zn = GameAccess.NView(__instance);
                // Non-owner instances leave the inventory untouched.
                if (zn == null || !zn.IsValid() || !zn.IsOwner()) return;
                Inventory inv = __instance.GetInventory();
                if (inv == null) return;

                bool changed = false;
                if (Cfg.AutoStack.Value) changed |= Organizer.Stack(inv);
                if (Cfg.AutoSort.Value) changed |= Organizer.Sort(inv);
                // One Commit covers both stacking and sorting.
                if (changed) Organizer.Commit(inv);
            }
            catch (Exception e)
            {
                // A failure is only logged; the open response itself proceeds.
                Plugin.Warn("Auto stack/sort failed: " + e.Message);
            }
        }
    }

    // Merges and orders a container's items; only run on the ZDO owner's instance.
    internal static class Organizer
    {
        // Same name, quality, world level, variant and cheat flag, and no custom data on either.
        private static bool CanMerge(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // A stack carrying any custom data never merges, even with a stack whose data is
            // identical.
            return a.m_shared.m_name == b.m_shared.m_name
                && a.m_quality == b.m_quality
                && a.m_worldLevel == b.m_worldLevel
                && a.m_variant == b.m_variant
                && a.m_cheated == b.m_cheated
                && ((a.m_customData == null || a.m_customData.Count == 0) && (b.m_customData == null || b.m_customData.Count == 0));
        }

        // Folds identical half stacks together.
        internal static bool Stack(Inventory inv)
        {
            // This is the inventory's own list, so RemoveAt below drops an emptied donor from the
            // inventory itself.
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            bool changed = false;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData target = items[i];
                int max = target.m_shared.m_maxStackSize;
                // Unstackable items and full stacks never take donations.
                if (max <= 1 || target.m_stack >= max) continue;
                // Donors are scanned from the end back to i+1, so removing index j leaves the
                // indices still to visit unchanged. With a max of 50, a target at 30 and a donor
                // at 35, 20 units move, leaving 50 and 15.
                for (int j = items.Count - 1; j > i && target.m_stack < max; j--)
                {
                    ItemDrop.ItemData donor = items[j];
                    if (donor.m_stack >= max) continue;
                    if (!CanMerge(target, donor)) continue;
                    int moved = Mathf.Min(max - target.m_stack, donor.m_stack);
                    target.m_stack += moved;
                    donor.m_stack -= moved;
                    changed = true;
                    if (donor.m_stack <= 0) items.RemoveAt(j);
                }
            }
            return changed;
        }

        private static readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>(64);
        /// <summary>
        /// Looked up once when the class loads; Commit skips the call if the lookup returned null.
        /// </summary>
        private static readonly MethodInfo ChangedMethod = AccessTools.Method(typeof(Inventory), "Changed", new Type[] { typeof(bool), typeof(bool) });

        // Materials first, then consumables, ammo, trophies, fish, misc, and everything else.
        private static int TypeOrder(ItemDrop.ItemData.ItemType t)
        {
            switch (t)
            {
                case ItemDrop.ItemData.ItemType.Material: return 0;
                case ItemDrop.ItemData.ItemType.Consumable: return 1;
                case ItemDrop.ItemData.ItemType.Ammo: return 2;
                case ItemDrop.ItemData.ItemType.Trophy: return 3;
                case ItemDrop.ItemData.ItemType.Fish: return 4;
                case ItemDrop.ItemData.ItemType.Misc: return 5;
            }
            return 6;
        }

        // Reorders this inventory in memory. Returns whether any position changed.
        internal static bool Sort(Inventory inv)
        {
            Items.Clear();
            List<ItemDrop.ItemData> source = inv.GetAllItems();
            // Extra-slot items are left out and keep their current positions.
            for (int i = 0; i < source.Count; i++) if (!ExtraSlots.IsSlotItem(inv, source[i])) Items.Add(source[i]);
            Items.Sort(Compare);
            int width = Mathf.Max(1, inv.GetWidth());
            int height = Mathf.Max(1, inv.GetHeight());
            // More items than cells: skip instead of sorting partially.
            if (Items.Count > width * height) { Items.Clear(); return false; }
            bool changed = false;
            for (int i = 0; i < Items.Count; i++)
            {
                // Cells fill row by row: in a grid 8 wide, index 10 lands at (2, 1).
                Vector2i cell = new Vector2i(i % width, i / width);
                if (Items[i].m_gridPos.x != cell.x || Items[i].m_gridPos.y != cell.y)
                {
                    Items[i].m_gridPos = cell;
                    changed = true;
                }
            }
            Items.Clear();
            return changed;
        }

        private static int Compare(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // Orders by type group, then name by ordinal comparison, then higher quality and
            // larger stack first, then current row and column, so otherwise equal items keep their
            // relative order.
            int c = TypeOrder(a.m_shared.m_itemType).CompareTo(TypeOrder(b.m_shared.m_itemType));
            if (c != 0) return c;
            c = string.CompareOrdinal(a.m_shared.m_name, b.m_shared.m_name);
            if (c != 0) return c;
            c = b.m_quality.CompareTo(a.m_quality);
            if (c != 0) return c;
            c = b.m_stack.CompareTo(a.m_stack);
            if (c != 0) return c;
            c = a.m_gridPos.y.CompareTo(b.m_gridPos.y);
            return c != 0 ? c : a.m_gridPos.x.CompareTo(b.m_gridPos.x);
        }

        // One Changed(false, false) refreshes weight and GUI.
        internal static void Commit(Inventory inv)
        {
            // Any exception from the reflected call is swallowed.
            try { if (ChangedMethod != null) ChangedMethod.Invoke(inv, new object[] { false, false }); }
            catch { }
        }
    }
}
