using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    internal static class ContainerTransfer
    {
        /// <summary>Takes up to <paramref name="want"/> of one shared name from the containers in order, leaving one behind when KeepOne is set.
        /// Returns the amount actually removed.</summary>
        internal static int TakeByShared(List<Container> cs, string shared, int want)
        {
            // KeepOne leaves one copy per container, not one across all of them.
            int keep = ChestTake.KeepOne ? 1 : 0;
            int taken = 0;
            for (int i = 0; i < cs.Count && taken < want; i++)
            {
                Inventory inv = cs[i].GetInventory();
                if (inv == null) continue;
                // Checked before PrepareWrite so containers with nothing to give are never
                // claimed.
                int available = inv.CountItems(shared, -1, false) - keep;
                if (available <= 0 || !ContainerRegistry.PrepareWrite(cs[i])) continue;
                int ask = Mathf.Min(want - taken, available);
                if (ask <= 0) continue;
                // The amount taken is measured by recounting, clamped to 0..ask, rather than
                // assumed to equal ask.
                int before = inv.CountItems(shared, -1, false);
                inv.RemoveItem(shared, ask, -1, false);
                taken += Mathf.Clamp(before - inv.CountItems(shared, -1, false), 0, ask);
            }
            return taken;
        }

        /// <summary>Finds the first item whose shared name maps to an accepted prefab (optionally only <paramref name="onlyPrefab"/>),
        /// skipping names in <paramref name="skip"/>.</summary>
        private static readonly HashSet<string> _keepSkip = new HashSet<string>();
        private static ItemDrop.ItemData Find(Inventory inv, Dictionary<string, string> prefabByShared, string onlyPrefab, HashSet<string> skip = null)
        {
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData d = all[i];
                if (d == null || d.m_shared == null || d.m_stack <= 0) continue;
                if (skip != null && skip.Contains(d.m_shared.m_name)) continue;
                // A null onlyPrefab accepts any name that has a prefab mapping.
                if (prefabByShared.TryGetValue(d.m_shared.m_name, out string p) && (onlyPrefab == null || p == onlyPrefab)) return d;
            }
            return null;
        }

        /// <summary>Does this inventory hold anything take-able under the current policy? With KeepOne, a name with only the kept copy left
        /// is skipped so a later accepted name is still found. At most 64 distinct names are checked.</summary>
        private static bool HasTakeable(Inventory inv, Dictionary<string, string> prefabByShared, string onlyPrefab, int keep)
        {
            if (keep <= 0) return Find(inv, prefabByShared, onlyPrefab) != null;
            // _keepSkip is shared scratch; TakeAccepted clears and refills it after calling this,
            // so neither may run inside the other.
            _keepSkip.Clear();
            // Caps the search at 64 names whose only copy is the kept one.
            for (int guard = 0; guard < 64; guard++)
            {
                ItemDrop.ItemData candidate = Find(inv, prefabByShared, onlyPrefab, _keepSkip);
                if (candidate == null) return false;
                if (inv.CountItems(candidate.m_shared.m_name, -1, false) > keep) return true;
                _keepSkip.Add(candidate.m_shared.m_name);
            }
            return false;
        }

        /// <summary>Take up to <paramref name="want"/> of items whose shared name maps to an accepted prefab, container by container in order.
        /// <paramref name="onlyPrefab"/> pins it to one prefab — pass null for "whatever's accepted"; the first item taken then pins the rest
        /// and is reported back in <paramref name="prefab"/>. <paramref name="cheated"/> reports whether any taken item was marked cheated.
        /// Returns the amount actually taken across all containers.</summary>
        internal static int TakeAccepted(List<Container> cs, Dictionary<string, string> prefabByShared, string onlyPrefab, int want,
            out string prefab, out bool cheated)
        {
            // Stays null until the first item is taken; from then on only that prefab is accepted.
            prefab = onlyPrefab;
            cheated = false;
            int keep = ChestTake.KeepOne ? 1 : 0;
            int taken = 0;
            for (int i = 0; i < cs.Count && taken < want; i++)
            {
                Inventory inv = cs[i].GetInventory();
                if (inv == null || !HasTakeable(inv, prefabByShared, prefab, keep) || !ContainerRegistry.PrepareWrite(cs[i])) continue;
                if (keep > 0) _keepSkip.Clear();
                while (taken < want)
                {
                    ItemDrop.ItemData d = Find(inv, prefabByShared, prefab, keep > 0 ? _keepSkip : null);
                    if (d == null) break;
                    string shared = d.m_shared.m_name;
                    // Stack of 10, 12 of that name in the chest, KeepOne, want 20: ask = min(10,
                    // 12 - 1) = 10.
                    int ask = Mathf.Min(want - taken, d.m_stack);       // never ask for more than the stack holds
                    if (keep > 0) ask = Mathf.Min(ask, inv.CountItems(shared, -1, false) - keep);
                    if (ask <= 0)
                    {
                        // Without KeepOne there is no skip set, so retrying would find the same
                        // item again.
                        if (keep <= 0) break;
                        // Only the kept copy is left under this name; skip it and look for another
                        // accepted name.
                        _keepSkip.Add(shared);
                        continue;
                    }
                    prefab = prefabByShared[shared];
                    cheated |= d.m_cheated;
                    // A failed removal ends this container; taken is not increased.
                    if (!inv.RemoveItem(d, ask)) break;
                    taken += ask;
                }
            }
            return taken;
        }

        /// <summary>A single-item clone of the prefab's item at full durability and the current world level, ready for adding.</summary>
        internal static ItemDrop.ItemData Template(ItemDrop prefab, bool cheated = false)
        {
            ItemDrop.ItemData d = prefab.m_itemData.Clone();
            d.m_stack = 1;
            d.m_dropPrefab = prefab.gameObject;
            d.m_durability = d.GetMaxDurability();
            d.m_worldLevel = Game.m_worldLevel;
            d.m_pickedUp = false;
            d.m_equipped = false;
            // The cheated mark is dropped when cheat checks are bypassed.
            d.m_cheated = cheated && !PlayerProfile.s_bypassCheatChecks;
            return d;
        }

        /// <summary>Store into containers that already hold this item first, then into the others.</summary>
        internal static int Store(List<Container> cs, ItemDrop.ItemData template, int amount, bool allOrNothing)
        {
            if (amount <= 0) return 0;
            if (allOrNothing) return StoreAll(cs, template, amount);
            int left = amount;
            try
            {
                // Pass 0 fills containers that already hold the name, pass 1 the rest.
                for (int pass = 0; pass < 2 && left > 0; pass++)
                    for (int i = 0; i < cs.Count && left > 0; i++)
                    {
                        Container c = cs[i];
                        Inventory inv = c.GetInventory();
                        if (inv == null) continue;
                        bool exact = inv.ContainsItemByName(template.m_shared.m_name);
                        if (pass == 0 ? !exact : exact) continue;
                        // Checked before PrepareWrite so full containers are not claimed, then
                        // checked again because loading can change the contents.
                        if (ContainerRegistry.FreeSpaceFor(inv, template) <= 0 || !ContainerRegistry.PrepareWrite(c)) continue;
                        int room = ContainerRegistry.FreeSpaceFor(inv, template);
                        if (room > 0) left -= ContainerRegistry.AddExact(inv, template, Mathf.Min(left, room));
                    }
            }
            catch (Exception e) { Plugin.Warn("Storing into containers stopped early: " + e.Message); }
            return amount - left;
        }

        private static readonly List<Container> StorePlan = new List<Container>(16);
        private static readonly List<int> StoreRoom = new List<int>(16);
        private static int StoreAll(List<Container> cs, ItemDrop.ItemData template, int amount)
        {
            StorePlan.Clear(); StoreRoom.Clear();
            try
            {
                int free = 0;
                for (int pass = 0; pass < 2 && free < amount; pass++)
                    for (int i = 0; i < cs.Count && free < amount; i++)
                    {
                        Inventory inv = cs[i].GetInventory();
                        // A container listed twice in cs is planned only once.
                        if (inv == null || StorePlan.Contains(cs[i])) continue;
                        bool exact = inv.ContainsItemByName(template.m_shared.m_name);
                        if (pass == 0 ? !exact : exact) continue;
                        if (ContainerRegistry.FreeSpaceFor(inv, template) <= 0 || !ContainerRegistry.PrepareWrite(cs[i])) continue;
                        int room = ContainerRegistry.FreeSpaceFor(inv, template);
                        if (room <= 0) continue;
                        StorePlan.Add(cs[i]); StoreRoom.Add(room); free += room;
                    }
                // Not enough total room means nothing is added, though PrepareWrite may already
                // have claimed containers.
                if (free < amount) return 0;
                int left = amount;
                int added = 0;
                for (int i = 0; i < StorePlan.Count && left > 0; i++)
                {
                    Inventory inv = StorePlan[i].GetInventory();
                    int want = inv == null ? 0 : Mathf.Min(left, StoreRoom[i]);
                    // StoreRoom now holds the amount actually added, which the rollback below
                    // removes.
                    StoreRoom[i] = inv == null ? 0 : ContainerRegistry.AddExact(inv, template, want);
                    left -= StoreRoom[i];
                    added = i + 1;
                }
                if (left <= 0) return amount;
                // Undoes only the containers written in this call, removing by name and template
                // quality.
                for (int i = 0; i < added; i++)
                {
                    Inventory inv = StorePlan[i].GetInventory();
                    if (inv != null && StoreRoom[i] > 0) inv.RemoveItem(template.m_shared.m_name, StoreRoom[i], template.m_quality, false);
                }
                return 0;
            }
            finally { StorePlan.Clear(); StoreRoom.Clear(); }
        }
    }
}
