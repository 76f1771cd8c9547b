/*
 * When a container's open request is granted, this merges matching partial stacks and then lays
 * the items out in category order, each step switched by its own config value. The postfix checks
 * the grant, skips tombstones and requires ownership of the container's network view. It then runs
 * Organizer.Stack and Organizer.Sort directly on the item data and grid positions.
 * Organizer.Commit is called once, and only when either pass reports a change.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Collapse partial stacks, then tidy, right when a container inventory opens.
    // Tombstones are left untouched.
    [HarmonyPatch(typeof(Container), nameof(Container.RPC_OpenResponse))]
    internal static class ContainerOpenedPatch
    {
        private static void Postfix(Container __instance, bool granted)
        {
            if (!granted || __instance == null) return;
            if (!Cfg.AutoStack.Value && !Cfg.AutoSort.Value) return;
            try
            {
                if (__instance.GetComponent<TombStone>() != null) return; // never rearrange a corpse
                ZNetView nv = GameAccess.NView(__instance);
                // Rearranging is limited to the client that owns the container's network view; an
                // invalid view also stops here.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;

                Inventory inv = __instance.GetInventory();
                if (inv == null) return;

                bool changed = false;
                if (Cfg.AutoStack.Value) changed |= Organizer.Stack(inv);
                if (Cfg.AutoSort.Value) changed |= Organizer.Sort(inv);
                // Commit runs at most once per open, after both passes, however many items moved.
                if (changed) Organizer.Commit(inv);
            }
            catch (Exception e) { Plugin.Warn("Auto stack/sort failed: " + e.Message); }
        }
    }

    internal static class Organizer
    {
        /// <summary>
        /// Scratch list shared by every Sort call, cleared at both the start and the end of each
        /// call so no item references linger between opens.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>(64);
        /// <summary>
        /// Resolved once through reflection; if no Changed(bool, bool) overload is found it stays
        /// null and Commit does nothing.
        /// </summary>
        private static readonly MethodInfo ChangedMethod =
            AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });

        // Identical in every way that matters, including Epic Loot data when present.
        private static bool CanMerge(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (a.m_shared.m_name != b.m_shared.m_name) return false;
            if (a.m_quality != b.m_quality) return false;
            if (a.m_worldLevel != b.m_worldLevel) return false;
            if (a.m_variant != b.m_variant) return false;
            if (a.m_cheated != b.m_cheated) return false;
            bool ha = a.m_customData != null && a.m_customData.Count > 0;
            bool hb = b.m_customData != null && b.m_customData.Count > 0;
            // Two items with no custom data merge freely; if either one has any entries, the
            // decision goes to EpicLootCompat.SameData.
            if (!ha && !hb) return true;
            return EpicLootCompat.SameData(a, b);
        }

        internal static bool Stack(Inventory inv)
        {
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            bool changed = false;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData a = items[i];
                int max = a.m_shared.m_maxStackSize;
                // Items that cannot stack, or are already full, are never used as merge targets.
                if (max <= 1 || a.m_stack >= max) continue;
                // Scanning j downward pulls later stacks into earlier ones; removing index j only
                // shifts entries already visited, so the loop stays valid. With max 50, a at 30
                // and b at 40: move = min(20, 40) = 20, leaving a at 50 and b at 20.
                for (int j = items.Count - 1; j > i && a.m_stack < max; j--)
                {
                    ItemDrop.ItemData b = items[j];
                    if (b.m_stack >= max || !CanMerge(a, b)) continue;
                    int move = Mathf.Min(max - a.m_stack, b.m_stack);
                    a.m_stack += move;
                    b.m_stack -= move;
                    changed = true;
                    // Emptied stacks are taken out of the list returned by GetAllItems.
                    if (b.m_stack <= 0) items.RemoveAt(j);
                }
            }
            return changed;
        }

        // Group by category so like items sit together.
        private static int TypeOrder(ItemDrop.ItemData.ItemType t)
        {
            // Types not listed here, such as equipment, all share the last group, 6.
            switch (t)
            {
                case ItemDrop.ItemData.ItemType.Material: return 0;
                case ItemDrop.ItemData.ItemType.Consumable: return 1;
                case ItemDrop.ItemData.ItemType.Ammo: return 2;
                case ItemDrop.ItemData.ItemType.Trophy: return 3;
                case ItemDrop.ItemData.ItemType.Fish: return 4;
                case ItemDrop.ItemData.ItemType.Misc: return 5;
                default: return 6;
            }
        }

        internal static bool Sort(Inventory inv)
        {
            Items.Clear();
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                // Leave slot items exactly where they are.
                if (!ExtraSlots.IsSlotItem(inv, all[i])) Items.Add(all[i]);
            }
            Items.Sort(Compare);

            // Width is floored at 1 so the division and modulo in the position math below never
            // divide by zero.
            int width = Mathf.Max(1, inv.GetWidth());
            int height = Mathf.Max(1, inv.GetHeight());
            if (Items.Count > width * height) { Items.Clear(); return false; } // would not fit the grid

            bool changed = false;
            for (int i = 0; i < Items.Count; i++)
            {
                // Items fill the grid row by row: with width 8, index 10 goes to (2, 1).
                Vector2i pos = new Vector2i(i % width, i / width);
                if (Items[i].m_gridPos.x != pos.x || Items[i].m_gridPos.y != pos.y)
                {
                    Items[i].m_gridPos = pos; // raw move, no per-item events
                    changed = true;
                }
            }
            Items.Clear();
            return changed;
        }

        private static int Compare(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // The order is category, then ordinal name, higher quality, larger stack, and finally
            // current row and column. That last step keeps ties in their present order, so sorting
            // an already sorted inventory reports no change.
            int c = TypeOrder(a.m_shared.m_itemType).CompareTo(TypeOrder(b.m_shared.m_itemType));
            if (c != 0) return c;
            c = string.CompareOrdinal(a.m_shared.m_name, b.m_shared.m_name);
            if (c != 0) return c;
            c = b.m_quality.CompareTo(a.m_quality); // higher quality first
            if (c != 0) return c;
            c = b.m_stack.CompareTo(a.m_stack);     // fuller stacks first
            if (c != 0) return c;
            c = a.m_gridPos.y.CompareTo(b.m_gridPos.y);
            return c != 0 ? c : a.m_gridPos.x.CompareTo(b.m_gridPos.x);
        }

        // One GUI redraw and one save at the end instead of one per item.
        internal static void Commit(Inventory inv)
        {
            // Any reflection failure is swallowed; the new grid positions have already been
            // written either way.
            try { if (ChangedMethod != null) ChangedMethod.Invoke(inv, new object[] { false, false }); }
            catch { }
        }
    }
}
