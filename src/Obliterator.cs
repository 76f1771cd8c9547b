/*
 * Wraps one burn of an incinerator's container so that protected items survive and other items pay
 * back a share of their materials. Before runs first. It takes protected items out of the
 * inventory into a Work record. For each item that RecycleSystem.YieldFor prices at the configured
 * percent, it removes the item and records the yielded drops. After then puts the kept items back,
 * adds the yields to the same inventory up to its free space, and drops whatever does not fit in
 * front of the incinerator, so Work carries all state between the two calls.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class Obliterator
    {
        private static readonly AccessTools.FieldRef<Incinerator, ZNetView> View = GameFixes.Ref<Incinerator, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Incinerator, Container> Box = GameFixes.Ref<Incinerator, Container>("m_container");
        /// <summary>
        /// Scratch list reused for each item's yield; it is cleared before each YieldFor call and
        /// at the end of Before, so no pairs carry over to another item.
        /// </summary>
        private static readonly List<KeyValuePair<ItemDrop, long>> One = new List<KeyValuePair<ItemDrop, long>>(8);

        /// <summary>
        /// Needs the recycle setting present and true, and either this peer is the config authority
        /// or the server also runs the mod.
        /// </summary>
        internal static bool On =>
            Cfg.ObliteratorRecycle != null && Cfg.ObliteratorRecycle.Value && (ConfigSync.IsAuthority || ConfigSync.ServerHasMod);

        internal static void Before(Incinerator inc, Work w)
        {
            if (inc == null || w == null || !On || View == null || Box == null) return;
            var view = View.Invoke(inc);
            var box = Box.Invoke(inc);
            // Only the owner of a valid network view acts, and nothing happens while the container
            // is in use.
            if (view == null || !view.IsValid() || !view.IsOwner() || box == null || box.IsInUse()) return;
            var inv = box.GetInventory();
            if (inv == null || inv.NrOfItems() == 0) return;
            // A missing percent setting counts as 0, which leaves only the protection of items;
            // set values are held to 0–100.
            var percent = Cfg.ObliteratorPercent != null ? Mathf.Clamp(Cfg.ObliteratorPercent.Value, 0, 100) : 0;
            w.Owner = inc;
            w.Inv = inv;
            // Iterates over a copy because items are removed from the inventory inside the loop.
            var items = new List<ItemDrop.ItemData>(inv.GetAllItems());
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (item == null || item.m_shared == null) continue;
                if (Protected(item))
                {
                    // A protected item is recorded as kept only when its removal succeeded, so
                    // After never adds back something that never left.
                    if (inv.RemoveItem(item)) w.Kept.Add(item);
                }
                else if (percent > 0)
                {
                    One.Clear();
                    if (!RecycleSystem.YieldFor(item, percent, One)) continue;
                    // The cheated flag is read before removal and stored once per yielded pair, so
                    // Gives and Cheated stay parallel by index for After.
                    var cheated = item.m_cheated;
                    // The yield is paid only if the item really left the inventory; otherwise One
                    // is cleared and nothing is recorded for it.
                    if (!inv.RemoveItem(item) || inv.ContainsItem(item))
                    {
                        One.Clear();
                        continue;
                    }
                    for (var j = 0; j < One.Count; j++)
                    {
                        w.Gives.Add(One[j]);
                        w.Cheated.Add(cheated);
                    }
                }
            }
            One.Clear();
        }

        private static bool Protected(ItemDrop.ItemData it)
        {
            if (it.m_shared.m_questItem) return true;
            try { if (EpicLootCompat.HasMagic(it)) return true; }
            catch { }
            try { if (BackpacksCompat.HasContents(it)) return true; }
            catch { }
            return false;
        }

        internal static void After(Work w)
        {
            if (w == null || w.Inv == null) return;
            // Items land 1.2 units ahead of and 0.8 above the incinerator, or at the world origin
            // when no owner was recorded.
            var at = w.Owner != null
                ? w.Owner.transform.position + w.Owner.transform.forward * 1.2f + Vector3.up * 0.8f
                : Vector3.zero;
            var rot = w.Owner != null ? w.Owner.transform.rotation : Quaternion.identity;
            for (var i = 0; i < w.Kept.Count; i++)
            {
                var item = w.Kept[i];
                if (item == null) continue;
                var back = false;
                // Tries the item's old grid position first, then any free slot; if both fail or
                // throw, the item is dropped as one stack.
                try { back = w.Inv.AddItem(item, item.m_gridPos) || w.Inv.AddItem(item); }
                catch { }
                if (!back) Drop(item, item.m_stack, at, rot, true);
            }
            for (var i = 0; i < w.Gives.Count; i++)
            {
                var drop = w.Gives[i].Key;
                var amount = w.Gives[i].Value;
                if (drop == null || amount <= 0L) continue;
                // Amounts above int.MaxValue are clamped, e.g. 5,000,000,000 becomes
                // 2,147,483,647.
                var count = (int)Math.Min(amount, int.MaxValue);
                var template = ContainerTransfer.Template(drop, w.Cheated[i]);
                var added = 0;
                try
                {
                    // Only as many as fit are added: with 30 yielded and room for 20, 20 go in and
                    // the other 10 are dropped.
                    var room = Mathf.Min(count, ContainerRegistry.FreeSpaceFor(w.Inv, template));
                    if (room > 0) added = ContainerRegistry.AddExact(w.Inv, template, room);
                }
                catch { }
                if (count - added > 0) Drop(template, count - added, at, rot, false);
            }
        }

        /// <summary>
        /// With same set, the original item is dropped whole; otherwise count is split into stacks
        /// of the item's max stack size, e.g. 250 with a max of 100 drops 100, 100 and 50. The
        /// guard stops after 1000 stacks, and errors are only logged.
        /// </summary>
        private static void Drop(ItemDrop.ItemData item, int count, Vector3 at, Quaternion rot, bool same)
        {
            try
            {
                if (same)
                {
                    ItemDrop.DropItem(item, Mathf.Max(1, item.m_stack), at, rot);
                    return;
                }
                var max = Mathf.Max(1, item.m_shared.m_maxStackSize);
                for (var guard = 0; count > 0 && guard < 1000; guard++)
                {
                    var n = Mathf.Min(max, count);
                    ItemDrop.DropItem(item, n, at, rot);
                    count -= n;
                }
            }
            catch (Exception e)
            {
                Plugin.Warn("Obliterator: " + e.Message);
            }
        }

        /// <summary>
        /// Per-burn state handed from Before to After; Gives[i] and Cheated[i] describe the same
        /// yielded stack.
        /// </summary>
        internal sealed class Work
        {
            internal Incinerator Owner;
            internal Inventory Inv;
            internal readonly List<ItemDrop.ItemData> Kept = new List<ItemDrop.ItemData>();
            internal readonly List<KeyValuePair<ItemDrop, long>> Gives = new List<KeyValuePair<ItemDrop, long>>();
            internal readonly List<bool> Cheated = new List<bool>();
        }
    }
}
