using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    // Single authority for removing from and adding to nearby containers: every flow
    // (Store, StoreEverythingShared, Restock) moves items through here, so transfer
    // behaviour lives in ONE place and cannot drift between flows.
    internal static class ContainerTransfer
    {
        // Removes up to `want` of a shared material across the given containers; returns the amount taken.
        internal static int TakeByShared(List<Container> cs, string shared, int want)
        {
            // Counts what was actually removed; the loop stops as soon as want is reached, so
            // containers later in the list are left untouched.
            int got = 0;
            for (int i = 0; i < cs.Count && got < want; i++) // List<T>.Count/operator[] never throw: no try needed
            {
                Inventory inv = cs[i].GetInventory();
                if (inv == null || inv.CountItems(shared, -1, false) <= 0) continue;
                // Checks for a stack before preparing the write, so a container that holds none of
                // the material is never prepared.
                if (!ContainerRegistry.PrepareWrite(cs[i])) continue;
                // Counts again after PrepareWrite, because preparing the write may change what the
                // container holds.
                int take = Mathf.Min(want - got, inv.CountItems(shared, -1, false));
                if (take <= 0) continue;
                inv.RemoveItem(shared, take, -1, false);
                got += take;
            }
            return got;
        }

        // Finds the first non-empty stack whose shared name maps to a prefab (only `onlyPrefab`, when given).
        private static ItemDrop.ItemData Find(Inventory inv, Dictionary<string, string> prefabByShared, string onlyPrefab)
        {
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            for (int j = 0; j < items.Count; j++)
            {
                ItemDrop.ItemData item = items[j];
                if (item == null || item.m_shared == null || item.m_stack <= 0) continue;
                string pf;
                if (prefabByShared.TryGetValue(item.m_shared.m_name, out pf) && (onlyPrefab == null || pf == onlyPrefab)) return item;
            }
            return null;
        }

        // Flows that define their own "accepted" rules find the items themselves and remove them stack by
        // stack. Returns the amount taken, the item's prefab (`prefab` starts AS the name passed and is
        // fixed by the first match) and whether any taken stack was cheated.
        internal static int TakeAccepted(List<Container> cs, Dictionary<string, string> prefabByShared,
            string onlyPrefab, int want, out string prefab, out bool cheated)
        {
            // The first matching stack sets prefab, and every later Find looks only for that
            // prefab, so one call never mixes two different items.
            prefab = onlyPrefab;
            cheated = false;
            int got = 0;
            for (int ci = 0; ci < cs.Count && got < want; ci++)
            {
                Inventory inv = cs[ci].GetInventory();
                // The Find before PrepareWrite skips containers with no accepted stack, so they
                // are never prepared for writing.
                if (inv == null || Find(inv, prefabByShared, prefab) == null) continue;
                if (!ContainerRegistry.PrepareWrite(cs[ci])) continue;
                while (got < want)
                {
                    // Looks up the stack again on each pass, because the previous removal may have
                    // emptied or removed it.
                    ItemDrop.ItemData it = Find(inv, prefabByShared, prefab);
                    if (it == null) break;
                    prefab = prefabByShared[it.m_shared.m_name];
                    cheated |= it.m_cheated;
                    int give = Mathf.Min(want - got, it.m_stack);
                    // RemoveItem(item, amount) removes EXACTLY that stack: never re-counts
                    // by shared name (which could take another quality tier).
                    if (!inv.RemoveItem(it, give)) break; // no forced-removal path: stop rather than spin
                    got += give;
                }
            }
            return got;
        }

        // A one-item stack template for storing an item into containers (stack size and spawn prefab set).
        // The cheated flag is dropped while cheat checks are bypassed.
        internal static ItemDrop.ItemData Template(ItemDrop prefab, bool cheated)
        {
            ItemDrop.ItemData template = prefab.m_itemData.Clone();
            // A template of one item: AddExact and FreeSpaceFor take the amount on their own, so
            // the stack here only describes the item.
            template.m_stack = 1;
            template.m_dropPrefab = prefab.gameObject;
            // Stored copies start at full durability and at the current world level, like newly
            // made items.
            template.m_durability = template.GetMaxDurability();
            template.m_worldLevel = Game.m_worldLevel;
            template.m_pickedUp = false;
            template.m_equipped = false;
            template.m_cheated = cheated && !PlayerProfile.s_bypassCheatChecks;
            return template;
        }

        // Keeps `amount` of the item inside containers. With allOrNothing nothing is stored unless
        // ALL of it fits, so the caller can replace items that never left the inventory; otherwise
        // what fits is stored and the rest stays put. Returns what was stored.
        //
        // Prefers containers that ALREADY hold this material: one that already has the item takes it
        // before opening a free slot elsewhere, so one material never fragments into a chest per type
        // as it is gathered. Only then are containers that do NOT hold it looked at.
        internal static int Store(List<Container> cs, ItemDrop.ItemData template, int amount, bool allOrNothing)
        {
            // Zero or negative amounts store nothing and never prepare a write.
            if (amount <= 0) return 0;
            if (allOrNothing) return StoreAll(cs, template, amount);
            int remaining = amount;
            try
            {
                // Pass 0 visits only containers that already hold the item and pass 1 only the
                // others, so a container that receives the item in pass 0 is not filled again in
                // pass 1.
                for (int pass = 0; pass < 2 && remaining > 0; pass++)
                {
                    for (int i = 0; i < cs.Count && remaining > 0; i++)
                    {
                        Container cc = cs[i];
                        Inventory inv = cc.GetInventory();
                        if (inv == null) continue;
                        bool holdsIt = inv.ContainsItemByName(template.m_shared.m_name);
                        if (pass == 0 ? !holdsIt : holdsIt) continue;
                        // Cheap space check first, so a full container is never prepared for
                        // writing.
                        if (ContainerRegistry.FreeSpaceFor(inv, template) <= 0) continue;
                        if (!ContainerRegistry.PrepareWrite(cc)) continue;
                        // Space is measured again after PrepareWrite, because the contents may
                        // have changed.
                        int space = ContainerRegistry.FreeSpaceFor(inv, template);
                        if (space <= 0) continue;
                        // Subtracts what AddExact reports and not what was asked for, so a short
                        // add leaves the rest for the next container.
                        remaining -= ContainerRegistry.AddExact(inv, template, Mathf.Min(remaining, space));
                    }
                }
            }
            catch (Exception e) { Plugin.Warn("Storing into containers stopped early: " + e.Message); }
            // On an exception, the amount returned is still what was stored before it was thrown.
            return amount - remaining;
        }

        // Room this can guarantee for the item: space in containers that already hold it first, then
        // plain free space, each container counted once. If the room turns out to be short, nothing is
        // stored, and a partial store is taken back out again.
        private static readonly List<Container> StorePlan = new List<Container>(16);
        private static readonly List<int> StoreRoom = new List<int>(16);

        /// <summary>
        /// Works in two phases. It reserves room container by container until the total covers
        /// amount, then adds; for example, rooms of 30 and 50 for an amount of 60 add 30 and then
        /// 30.
        /// </summary>
        private static int StoreAll(List<Container> cs, ItemDrop.ItemData template, int amount)
        {
            // These static lists are reused between calls and are cleared on entry and in finally,
            // so a failed call leaves nothing behind for the next one.
            StorePlan.Clear();
            StoreRoom.Clear();
            try
            {
                int planned = 0;
                for (int pass = 0; pass < 2 && planned < amount; pass++)
                {
                    for (int i = 0; i < cs.Count && planned < amount; i++)
                    {
                        Container cc = cs[i];
                        Inventory inv = cc.GetInventory();
                        // Each container is counted only once across both passes, so its room is
                        // never added twice.
                        if (inv == null || StorePlan.Contains(cc)) continue;
                        bool holdsIt = inv.ContainsItemByName(template.m_shared.m_name);
                        if (pass == 0 ? !holdsIt : holdsIt) continue;
                        if (ContainerRegistry.FreeSpaceFor(inv, template) <= 0) continue;
                        if (!ContainerRegistry.PrepareWrite(cc)) continue;
                        int space = ContainerRegistry.FreeSpaceFor(inv, template);
                        if (space <= 0) continue;
                        StorePlan.Add(cc);
                        StoreRoom.Add(space);
                        planned += space;
                    }
                }
                // The planned room is short, and nothing has been added yet, so there is nothing
                // to undo.
                if (planned < amount) return 0;
                int put = amount;
                int done = 0;
                for (int k = 0; k < StorePlan.Count && put > 0; k++)
                {
                    Inventory ik = StorePlan[k].GetInventory();
                    int added = ik == null ? 0 : ContainerRegistry.AddExact(ik, template, Mathf.Min(put, StoreRoom[k]));
                    // From here on StoreRoom holds what was actually added to each container,
                    // which is what the rollback must remove.
                    StoreRoom[k] = added;
                    put -= added;
                    // done marks how many containers received an add; the rollback only visits
                    // those.
                    done = k + 1;
                }
                if (put <= 0) return amount;
                for (int k = 0; k < done; k++)
                {
                    Inventory ik = StorePlan[k].GetInventory();
                    // Removes by shared name and quality, so it takes back the same count of this
                    // item, not the exact stacks that were added.
                    if (ik != null && StoreRoom[k] > 0) ik.RemoveItem(template.m_shared.m_name, StoreRoom[k], template.m_quality, false);
                }
                return 0;
            }
            finally { StorePlan.Clear(); StoreRoom.Clear(); }
        }
    }

    // OnContainerChanged reports every finished write, however it was made - ours or the game's - so
    // while something is waiting, each changed container is recorded with its position.
    internal static class ContainerEvents
    {
        /// <summary>
        /// While Suppress is set, Note records nothing.
        /// </summary>
        internal static bool Suppress;
        /// <summary>
        /// Changes are recorded only while Waiting is above zero.
        /// </summary>
        internal static int Waiting;

        internal static int Count { get { return Pending.Count; } }

        internal static void Note(Container c)
        {
            if (Suppress || Waiting <= 0 || c == null) return;
            // Keyed on instance id, so repeated changes to one container keep a single entry with
            // its latest position.
            Pending[c.GetInstanceID()] = c.transform.position;
        }

        internal static bool NearChange(Vector3 position, float range)
        {
            // Compares squared distances, so no square root is taken for each entry.
            float r2 = range * range;
            foreach (KeyValuePair<int, Vector3> p in Pending)
                if ((p.Value - position).sqrMagnitude <= r2) return true;
            return false;
        }

        internal static void Clear() { Pending.Clear(); }

        // The Vector3 is kept too: a change far away only matters if it landed near the position asked about.
        private static readonly Dictionary<int, Vector3> Pending = new Dictionary<int, Vector3>();
    }

    /// <summary>
    /// OnContainerChanged runs for every write, whether it came from this mod or from the game.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Container), "OnContainerChanged")]
    internal static class ContainerChangedEventPatch
    {
        private static void Postfix(Container __instance) { ContainerEvents.Note(__instance); }
    }
}
