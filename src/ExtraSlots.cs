/*
 * Keeps extra equipment and quick slots inside the local player's own Inventory by parking slotted
 * items in cells just below the visible grid and marking each with its slot index under a
 * custom-data key. SlotActive, Allows, TagOf and SlotPos are the shared rules that every other
 * part consults. Tick runs Sync four times a second to put tagged items back where their tag says,
 * or back into the grid, and hand-applies the status effects of the two passive slots. Transfer
 * helpers lift slot items out around a transfer and route tagged loot back into free slots. An
 * OnGUI panel lays out the active slots, draws copies of the game's cells or a plain fallback, and
 * turns clicks into drags, drops, swaps, merges or item use.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace UltimateQOL
{
    // Extra equipment slots (helmet, chest, legs, cape, two utility slots,
    // wisp light, wishbone and ammo) plus up to three quick slots. Slotted
    // items stay in the player's own Inventory, placed just below the grid
    // and tagged through m_customData.
    internal static class ExtraSlots
    {
        /// <summary>
        /// The stored value is the slot index written in invariant culture. Indices 0 to 8 are
        /// equipment slots and 9 to 11 are quick slots.
        /// </summary>
        internal const string TagKey    = "Cynotix.UQ.slot";
        internal const int EquipCount   = 9;
        internal const int QuickMax     = 3;
        /// <summary>
        /// Twelve slot indices in all, so quick slot q lives at index 9 + q.
        /// </summary>
        internal const int SlotMax      = EquipCount + QuickMax;
        internal const int WispSlot     = 6;
        internal const int WishboneSlot = 7;
        internal const int AmmoSlot     = 8;

        /// <summary>
        /// Three columns by four rows gives twelve panel cells, exactly SlotMax, so every slot can
        /// be shown at once.
        /// </summary>
        private const int GridCols = 3;
        private const int GridRows = 4;

        // Passive slots. The item is never equipped; its status effect is
        // applied by hand instead.
        internal static bool Passive(int idx)
        {
            // Only indices 6 and 7 count as passive. Equipping, right-click use and the equip
            // tooltip all skip them.
            return idx == WispSlot || idx == WishboneSlot;
        }

        // The accepted item type per equipment slot. Quick slots take anything.
        private static readonly ItemDrop.ItemData.ItemType[] EquipTypes =
        {
            ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Shoulder,
            ItemDrop.ItemData.ItemType.Utility,
            ItemDrop.ItemData.ItemType.Trinket,
            ItemDrop.ItemData.ItemType.Utility,
            ItemDrop.ItemData.ItemType.Utility,
            ItemDrop.ItemData.ItemType.Ammo
        };

        // The wisp light and the wishbone share the Utility type with belts,
        // so they are matched by their internal name instead.
        private const string WispName     = "$item_demister";
        private const string WishboneName = "$item_wishbone";

        /// <summary>
        /// Translation keys indexed by equipment slot, in the same order as EquipTypes. SlotName
        /// only reads this array for indices below EquipCount.
        /// </summary>
        private static readonly string[] SlotKeys =
        {
            "es_slot_helmet", "es_slot_chest", "es_slot_legs",
            "es_slot_cape", "es_slot_utility", "es_slot_trinket",
            "es_slot_wisp", "es_slot_wishbone", "es_slot_ammo"
        };

        // Inventory.Changed(bool, bool) where the game has it; otherwise
        // Notify falls back to m_onChanged.
        private static readonly Action<Inventory, bool, bool> ChangedFn = MakeChanged();

        /// <summary>
        /// Runs once during static initialisation. It returns null when no Changed overload with
        /// two bool parameters exists or the lookup throws, and Notify then falls back to
        /// m_onChanged.
        /// </summary>
        private static Action<Inventory, bool, bool> MakeChanged()
        {
            try
            {
                MethodInfo flags = AccessTools.Method(typeof(Inventory), "Changed",
                    new[] { typeof(bool), typeof(bool) });
                return flags != null
                    ? AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(flags)
                    : null;
            }
            catch { return null; }
        }

        // Other mods that add inventory slots, detected by plugin GUID.
        private static readonly string[] KnownConflicts =
        {
            "Azumatt.AzuExtendedPlayerInventory",
            "shudnal.ExtraSlots",
            "randyknapp.mods.equipmentandquickslots",
            "randyknapp.mods.extendeditemdataframework"
        };

        // 0 untested, 1 clear, 2 conflicting.
        private static int _conflict;

        // Decided once, on the first question asked.
        internal static bool Conflict
        {
            // The first read fixes the answer for the rest of the session, because _conflict is
            // never reset once it is nonzero.
            get
            {
                if (_conflict == 0) _conflict = DetectConflict() ? 2 : 1;
                return _conflict == 2;
            }
        }

        private static bool DetectConflict()
        {
            try
            {
                // Stops at the first matching plugin GUID and logs it. An exception while scanning
                // leaves the answer at no conflict.
                for (int i = 0; i < KnownConflicts.Length; i++)
                {
                    if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(KnownConflicts[i]))
                    {
                        Plugin.Warn("Extra slots are off because another inventory-slot mod is installed (" + KnownConflicts[i] + ").");
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        internal static bool Enabled
        {
            // Slots read as off until the config entry exists, while it is switched off, or when
            // any conflicting mod is loaded.
            get { return Cfg.ExtraSlotsEnabled != null && Cfg.ExtraSlotsEnabled.Value && !Conflict; }
        }

        internal static int QuickCount
        {
            // Quick slots are all or nothing, giving either 3 or 0.
            get { return Cfg.ExtraSlotsQuick != null && Cfg.ExtraSlotsQuick.Value ? QuickMax : 0; }
        }

        // A slot exists only when its switch is on. Used everywhere a slot
        // is counted or laid out.
        internal static bool SlotActive(int idx)
        {
            // An index out of range, or the whole feature being off, makes every slot inactive
            // whatever its own switch says.
            if (idx < 0 || idx >= SlotMax || !Enabled) return false;
            switch (idx)
            {
                case 0: case 1: case 2: case 3: return Cfg.ExtraSlotsArmor.Value;
                case 4: case 5:                 return Cfg.ExtraSlotsUtility.Value;
                case WispSlot:                  return Cfg.ExtraSlotsWisplight.Value;
                case WishboneSlot:              return Cfg.ExtraSlotsWishbone.Value;
                case AmmoSlot:                  return Cfg.ExtraSlotsAmmo.Value;
                // Only quick indices reach this line. With QuickCount 3, indices 9, 10 and 11 give
                // 0, 1 and 2, all below 3. With QuickCount 0, none of them is active.
                default:                        return idx - EquipCount < QuickCount;
            }
        }

        internal static bool Allows(int idx, ItemDrop.ItemData item)
        {
            // An item without shared data is never accepted, so the type and name checks below can
            // read m_shared safely.
            if (item == null || item.m_shared == null) return false;
            if (idx < 0 || idx >= SlotMax) return false;
            // Both of these have Utility as their item type, so any belt
            // would fit into either slot. Name keeps them apart.
            if (idx == WispSlot)     return item.m_shared.m_name == WispName;
            if (idx == WishboneSlot) return item.m_shared.m_name == WishboneName;
            // This is a plain type match per index. Index 5 takes Trinket items, and indices 0 to
            // 4 take helmet, chest, legs, shoulder and utility.
            if (idx < EquipCount)    return item.m_shared.m_itemType == EquipTypes[idx];
            // Quick slots, indices 9 to 11, accept any item.
            return true;
        }

        private static Inventory OwnInventory()
        {
            Player p = Player.m_localPlayer;
            // This is null while there is no local player, and IsOwn then rejects every inventory.
            return p != null ? p.GetInventory() : null;
        }

        private static bool IsOwn(Inventory inv)
        {
            // A reference comparison against the local player's inventory, so chests, graves and
            // other players' inventories never count as own.
            return inv != null && inv == OwnInventory();
        }

        internal static int TagOf(ItemDrop.ItemData item)
        {
            // Gives -1 for a missing dictionary, a missing key, text that does not parse or a
            // value out of range. For example "4" gives 4, while "12" and "abc" both give -1.
            if (item == null || item.m_customData == null || item.m_customData.Count == 0) return -1;
            string raw;
            if (!item.m_customData.TryGetValue(TagKey, out raw)) return -1;
            int idx;
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out idx) && idx >= 0 && idx < SlotMax ? idx : -1;
        }

        private static void SetTag(ItemDrop.ItemData item, int idx)
        {
            // The dictionary is created on demand for items that never had custom data.
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[TagKey] = idx.ToString(CultureInfo.InvariantCulture);
        }

        private static void ClearTag(ItemDrop.ItemData item)
        {
            if (item != null && item.m_customData != null) item.m_customData.Remove(TagKey);
        }

        private static bool InGrid(Inventory inv, Vector2i p)
        {
            // Cells below the grid fail the height test, and that is how slot cells are told apart
            // from ordinary ones.
            return p.x >= 0 && p.y >= 0 && p.x < inv.GetWidth() && p.y < inv.GetHeight();
        }

        // Cells just below the grid, outside its bounds.
        private static Vector2i SlotPos(Inventory inv, int idx)
        {
            // With a grid 8 wide and 4 high, slot 0 maps to (0,4), slot 8 to (0,5) and slot 11 to
            // (3,5). Max(1, …) keeps the modulo and division defined when the width is 0.
            int w = Mathf.Max(1, inv.GetWidth());
            return new Vector2i(idx % w, inv.GetHeight() + idx / w);
        }

        // True when the item carries a valid slot tag and sits outside the
        // current grid.
        internal static bool IsSlotItem(Inventory inv, ItemDrop.ItemData item)
        {
            if (inv == null || item == null) return false;
            if (item.m_customData == null || item.m_customData.Count == 0) return false;
            // Both conditions are needed. A tagged item inside the grid carries a stale tag, and
            // Sync clears it instead of treating it as slotted.
            return TagOf(item) >= 0 && !InGrid(inv, item.m_gridPos);
        }

        private static ItemDrop.ItemData ItemIn(Inventory inv, int idx)
        {
            Vector2i p = SlotPos(inv, idx);
            ItemDrop.ItemData it = inv.GetItemAt(p.x, p.y);
            // The cell only counts as holding slot idx when its occupant carries that same tag. An
            // untagged item, or one tagged for another slot, reads as empty.
            return it != null && TagOf(it) == idx ? it : null;
        }

        // The items currently carrying one of our tags outside the grid.
        internal static int OutsideCount(Inventory inv)
        {
            // Returns 0 for any inventory other than the local player's.
            if (!IsOwn(inv)) return 0;
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            int n = 0;
            for (int i = 0; i < items.Count; i++) if (IsSlotItem(inv, items[i])) n++;
            return n;
        }

        private static void Notify(Inventory inv)
        {
            try
            {
                // Any exception thrown by change listeners is swallowed so that a sync or drop
                // never aborts halfway.
                if (ChangedFn != null) ChangedFn(inv, false, false);
                else if (inv.m_onChanged != null) inv.m_onChanged();
            }
            catch { }
        }
        // ------------------------------------------------------------------ tick

        private static float _syncAt;
        /// <summary>
        /// _syncAt and _rowsAt hold the unscaled time at which each periodic task may next run.
        /// </summary>
        private static float _rowsAt;

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            // Resetting _syncAt makes Sync run at once when a player exists again.
            if (p == null) { _syncAt = 0f; return; }

            // Unscaled time keeps the schedule running while the game's time scale is slowed or
            // stopped.
            float now = Time.unscaledTime;
            if (now >= _syncAt)
            {
                // The next run is set 0.25 seconds ahead, so slots and passive effects are
                // refreshed four times a second.
                _syncAt = now + 0.25f;
                Sync(p);
                PassiveEffects(p);
            }
            // Quick slot keys are read every frame, the rest four times a second.
            QuickSlotInput.Tick(p);

            if (now >= _rowsAt)
            {
                _rowsAt = now + 0.25f;
                // Extra rows are refreshed on their own quarter-second schedule, independent of
                // the sync above.
                ExtraRows.Apply(p, -1);
            }
        }

        // Whatever is tagged must be where the tag says. Three ways it can be
        // wrong: it is in the grid at all (stale tag, clear it), it is in the
        // wrong extra cell, or its slot has been switched off since.
        private static readonly List<ItemDrop.ItemData> Work = new List<ItemDrop.ItemData>(16);

        /// <summary>
        /// Sync reads the live list, snapshots the tagged items into Work and then fixes each one.
        /// Moves are made in place, or through Repatriate back into the grid, followed by a single
        /// change notification.
        /// </summary>
        private static void Sync(Player p)
        {
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            List<ItemDrop.ItemData> items = inv.GetAllItems();

            // Snapshot the tagged items and only then move anything. Repatriate
            // removes and re-adds, which mutates the very list GetAllItems
            // returns.
            Work.Clear();
            // Only items with a valid tag are gathered, so inventories with no slotted items
            // return straight away.
            for (int i = 0; i < items.Count; i++) if (TagOf(items[i]) >= 0) Work.Add(items[i]);
            if (Work.Count == 0) return;

            bool moved = false;
            for (int n = 0; n < Work.Count; n++)
            {
                ItemDrop.ItemData it = Work[n];
                // Skips an item that an earlier move in this pass took out of the inventory list.
                if (!items.Contains(it)) continue;
                int idx = TagOf(it);
                if (idx < 0) continue;

                // When the grid has grown so that the item's cell now lies inside it, only the tag
                // is cleared and the item stays where it is as an ordinary item.
                if (InGrid(inv, it.m_gridPos)) { ClearTag(it); continue; }

                if (!SlotActive(idx))
                {
                    // If the grid has no room, Repatriate leaves the item and its tag untouched,
                    // so it is tried again on the next pass.
                    if (Repatriate(inv, it)) moved = true;
                    continue;
                }

                // Positions are recomputed from the current grid size. An 8-wide grid puts slot 8
                // at (0,5), but the same slot moves to (8,4) once the grid is 10 wide.
                Vector2i want = SlotPos(inv, idx);
                if (it.m_gridPos.x == want.x && it.m_gridPos.y == want.y) continue;

                // Settle a stale position into the slot's cell when it is
                // free; otherwise send the item back into the grid.
                ItemDrop.ItemData occupant = inv.GetItemAt(want.x, want.y);
                if (occupant == null) { it.m_gridPos = want; moved = true; }
                else if (Repatriate(inv, it)) moved = true;
            }
            Work.Clear();
            // One notification covers every move made in this pass, and none is sent when nothing
            // moved.
            if (moved) Notify(inv);
        }

        // Holding something in a passive slot does nothing, so the
        // effect has to be added and removed by hand. The addition is
        // remembered so the removal still works when the item itself
        // has already left the inventory.
        private static readonly int[] PassiveAdded = new int[2];

        private static void PassiveEffects(Player p)
        {
            SEMan se = p.GetSEMan();
            Inventory inv = p.GetInventory();
            if (se == null || inv == null) return;

            for (int k = 0; k < 2; k++)
            {
                // k = 0 gives slot 6 and k = 1 gives slot 7.
                int idx = WispSlot + k;
                // A switched-off slot counts as empty, so any effect it had applied is removed
                // below.
                ItemDrop.ItemData it = SlotActive(idx) ? ItemIn(inv, idx) : null;

                // These stay unequipped; their effect is applied below.
                if (it != null && it.m_equipped)
                {
                    try { p.UnequipItem(it, false); } catch { }
                }

                StatusEffect want = it != null ? it.m_shared.m_equipStatusEffect : null;
                // A hash of 0 means no effect is wanted, either because the slot is empty or
                // because the item has no equip effect.
                int wantHash = want != null ? want.NameHash() : 0;

                // This runs when the slot was emptied or now holds an item with another effect.
                // Removal is skipped if an equipped item grants the same effect. The record is
                // cleared even if the removal throws.
                if (PassiveAdded[k] != 0 && PassiveAdded[k] != wantHash)
                {
                    try { if (!GivenByEquipment(inv, PassiveAdded[k])) se.RemoveStatusEffect(PassiveAdded[k], true); } catch { }
                    PassiveAdded[k] = 0;
                }

                // Nothing is added while the player is dead, and when the wanted effect is
                // unchanged the existing record is kept.
                if (wantHash == 0 || p.IsDead()) continue;
                try
                {
                    // The hash is recorded whether this call added the effect or it was already
                    // present, so a later change to the slot removes it either way, unless
                    // equipment provides it.
                    if (!se.HaveStatusEffect(wantHash))
                        se.AddStatusEffect(want, false, 0, 0f, -1);
                    PassiveAdded[k] = wantHash;
                }
                catch (Exception e) { Plugin.Warn("Slot effect failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Matches by name hash against the equip effect of every currently equipped item.
        /// </summary>
        private static bool GivenByEquipment(Inventory inv, int hash)
        {
            List<ItemDrop.ItemData> eq = inv.GetEquippedItems();
            for (int i = 0; i < eq.Count; i++)
            {
                StatusEffect se = eq[i].m_shared.m_equipStatusEffect;
                if (se != null && se.NameHash() == hash) return true;
            }
            return false;
        }

        private static bool Repatriate(Inventory inv, ItemDrop.ItemData it)
        {
            // The item is taken out of the list first so CanAddItem judges
            // the grid alone. The tag is dropped first so Add does not hand
            // the item straight back to its own slot.
            List<ItemDrop.ItemData> list = inv.GetAllItems();
            // A stack of zero or less, or an item not found in the list, returns false without
            // changing anything.
            int amt = it.m_stack;
            int at = list.IndexOf(it);
            if (amt <= 0 || at < 0) return false;

            int tag = TagOf(it);
            // The tag and position are saved so a failed add can restore the item exactly.
            Vector2i home = it.m_gridPos;
            list.RemoveAt(at);

            // When there is no room, the item goes back to its original list index, still tagged
            // and still in its slot cell.
            if (!inv.CanAddItem(it, amt))
            {
                list.Insert(at, it);
                return false;
            }

            ClearTag(it);
            bool done = false;
            // An exception from AddItem counts as a failed add.
            try { done = inv.AddItem(it); }
            catch { }

            // If the add failed, the item goes back exactly as it was.
            if (!done && !list.Contains(it))
            {
                it.m_stack = amt;
                it.m_gridPos = home;
                if (tag >= 0) SetTag(it, tag);
                list.Add(it);
            }
            // True only when AddItem reported success, which tells Sync whether to send a
            // notification.
            return done;
        }

        // ------------------------------------------------------------------ quick

        // Quick slot q, its item or null.
        internal static ItemDrop.ItemData QuickItem(Inventory inv, int q)
        {
            // Quick slot q maps to index 9 + q, so q = 1 reads slot 10. A q at or beyond
            // QuickCount, or an inactive slot, gives null.
            if (inv == null || q < 0 || q >= QuickCount || !SlotActive(EquipCount + q)) return null;
            return ItemIn(inv, EquipCount + q);
        }

        // The hotkey for quick slot i.
        internal static KeyCode QuickKey(int i)
        {
            // Any index other than 0 or 1, negative ones included, falls through to the third key.
            switch (i)
            {
                case 0:  return Cfg.ExtraSlotsKey1.Value;
                case 1:  return Cfg.ExtraSlotsKey2.Value;
                default: return Cfg.ExtraSlotsKey3.Value;
            }
        }
        // ------------------------------------------------------------------ transfers

        // Pull our items out of the inventory for the duration of a transfer,
        // returning them so the caller can put them back.
        internal static List<ItemDrop.ItemData> Stash(Inventory inv)
        {
            // Returns null for a foreign inventory and also when nothing was stashed, so callers
            // must accept null.
            if (!IsOwn(inv)) return null;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            List<ItemDrop.ItemData> stash = null;
            // Walking backwards lets RemoveAt shrink the list without skipping the entry after
            // each removed one. As a result the stash holds the items in reverse list order.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                if (!IsSlotItem(inv, all[i])) continue;
                if (stash == null) stash = new List<ItemDrop.ItemData>(8);
                stash.Add(all[i]);
                all.RemoveAt(i);
            }
            return stash;
        }

        /// <summary>
        /// Unstash puts stashed items back directly into the list, bypassing AddItem. With relocate
        /// set, each item first moves to its tag's current cell if that cell is free.
        /// </summary>
        internal static void Unstash(Inventory inv, List<ItemDrop.ItemData> stash, bool relocate)
        {
            if (inv == null || stash == null) return;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < stash.Count; i++)
            {
                ItemDrop.ItemData it = stash[i];
                // An item that is already back in the list is skipped, so it is never added twice.
                if (all.Contains(it)) continue;
                if (relocate)
                {
                    int idx = TagOf(it);
                    if (idx >= 0)
                    {
                        Vector2i want = SlotPos(inv, idx);
                        // When the cell is taken, the item keeps its old m_gridPos and its tag.
                        if (inv.GetItemAt(want.x, want.y) == null) it.m_gridPos = want;
                    }
                }
                // Tags deliberately survive when the cell is taken, so the
                // next Sync pass rehomes the item cleanly instead of this
                // code guessing at a free cell.
                all.Add(it);
            }
        }

        // Tagged items taken from a chest or a grave go straight back into
        // the player's own slots when those are free; otherwise the tag is
        // dropped and they arrive as ordinary items.
        internal static void RouteIncoming(Inventory own, Inventory origin)
        {
            // Only transfers into the local player's own inventory from a different inventory are
            // handled, and only while slots are enabled.
            if (!Enabled || origin == null || !IsOwn(own) || own == origin) return;
            Player p = Player.m_localPlayer;

            // The tagged items are gathered first because RemoveItem below changes the origin's
            // list.
            List<ItemDrop.ItemData> all = origin.GetAllItems();
            List<ItemDrop.ItemData> tagged = null;
            for (int i = 0; i < all.Count; i++)
            {
                if (TagOf(all[i]) < 0) continue;
                if (tagged == null) tagged = new List<ItemDrop.ItemData>(8);
                tagged.Add(all[i]);
            }
            if (tagged == null) return;

            bool moved = false;
            for (int i = 0; i < tagged.Count; i++)
            {
                ItemDrop.ItemData it = tagged[i];
                int idx = TagOf(it);

                // A tag naming a switched-off slot, or an item that no longer fits it, is dropped,
                // and the item stays in the origin as an ordinary item.
                if (!SlotActive(idx) || !Allows(idx, it))
                {
                    ClearTag(it);
                    continue;
                }

                Vector2i want = SlotPos(own, idx);
                // An occupied target cell also drops the tag and leaves the item in the origin.
                if (own.GetItemAt(want.x, want.y) != null) { ClearTag(it); continue; }

                // If RemoveItem fails, the item stays in the origin with its tag.
                if (!origin.RemoveItem(it)) continue;
                it.m_gridPos = want;
                it.m_equipped = false;
                // Adding straight to the list bypasses AddItem's placement, so the item keeps its
                // below-grid cell.
                own.GetAllItems().Add(it);
                moved = true;

                // Only non-passive equipment slots are equipped. Quick-slot and passive items
                // arrive unequipped.
                if (idx < EquipCount && !Passive(idx) && p != null)
                {
                    try { p.EquipItem(it, true); } catch { }
                }
            }
            if (moved) Notify(own);
        }

        // A grave opens to exactly its reported size, and a slotted item
        // sits in a row that may not exist. Show enough rows to reach the
        // highest one in use so nothing is hidden from the looter.
        internal static void FitGrave(Inventory grave)
        {
            if (grave == null) return;
            List<ItemDrop.ItemData> items = grave.GetAllItems();
            int highest = -1;
            for (int i = 0; i < items.Count; i++)
                if (TagOf(items[i]) >= 0 && items[i].m_gridPos.y > highest) highest = items[i].m_gridPos.y;
            // Only tagged items are measured. A grave 4 rows high holding a tagged item at y = 5
            // is set to height 6, while an item at y = 2 changes nothing.
            if (highest >= grave.GetHeight()) grave.SetHeight(highest + 1);
        }
        // ------------------------------------------------------------------ swap prefix

        // Returns false when the move was handled here and the vanilla
        // method must not run. result carries the value to hand back.
        internal static bool GuardDrop(InventoryGrid grid, Inventory origin, ItemDrop.ItemData item, int amount, Vector2i pos, out bool result)
        {
            result = false;
            Inventory own = OwnInventory();
            // Anything that is not a drag out of the local player's inventory is left to the game.
            if (own == null || origin != own || item == null) return true;

            int fromTag = TagOf(item);
            // Only an item sitting in a slot cell is guarded here. Moves that start inside the
            // grid go to the game.
            if (fromTag < 0 || InGrid(own, item.m_gridPos)) return true;

            Inventory target = grid != null ? grid.GetInventory() : null;
            if (target == null) return true;
            ItemDrop.ItemData other = target.GetItemAt(pos.x, pos.y);
            // Dropping onto an empty cell or onto the item itself is left to the game.
            if (other == null || other == item) return true;

            // Vanilla only swaps on a full-stack move between different items.
            bool swaps = (other.m_shared.m_name != item.m_shared.m_name
                || (item.m_shared.m_maxQuality > 1 && other.m_quality != item.m_quality)
                || other.m_shared.m_maxStackSize == 1)
                && amount == item.m_stack;
            // A move that would not swap is left to the game. For example, moving a full stack
            // onto a different item swaps, but moving 10 of a 20 stack onto it does not.
            if (!swaps) return true;

            // Back into the grid: allowed when it fits our slot.
            if (target == own && InGrid(own, other.m_gridPos) && SlotActive(fromTag) && Allows(fromTag, other))
            {
                // The items trade places: the other item takes the slot cell and tag, and the
                // dragged item goes to the target cell untagged.
                Vector2i keep = item.m_gridPos;
                other.m_gridPos = keep;
                SetTag(other, fromTag);
                ClearTag(item);
                item.m_gridPos = pos;
                Notify(own);
                EquipIf(Player.m_localPlayer, other, fromTag);
                result = true;
                return false;
            }

            // Everything else is refused without moving anything.
            GameAccess.Center(Translation.T("es_wrong", SlotName(fromTag)));
            result = false;
            return false;
        }

        internal static string SlotName(int idx)
        {
            // Quick slots are numbered from 1, so index 9 shows as quick slot 1 and index 11 as
            // quick slot 3.
            return idx < EquipCount ? Translation.T(SlotKeys[idx]) : Translation.T("es_slot_quick", idx - EquipCount + 1);
        }
        // ------------------------------------------------------------------ panel

        // The slot panel beside the inventory, drawn from OnGUI.
        private static Rect _panel;
        /// <summary>
        /// _panelValid and _panelFrame record whether the last layout succeeded and on which frame.
        /// Readers treat a layout more than two or three frames old as gone.
        /// </summary>
        private static bool _panelValid;
        private static readonly Rect[] Cells = new Rect[SlotMax];
        private static int _panelFrame = -100;
        /// <summary>
        /// _styleScale and _styleCell are the UI scale and cell size the cached styles were built
        /// for, with -1 forcing a first build.
        /// </summary>
        private static float _styleScale = -1f;
        private static float _styleCell = -1f;
        private static UnityEngine.GUIStyle _count;
        private static UnityEngine.GUIStyle _tip;

        // Active slots, packed in order so a hidden slot leaves no hole.
        private static readonly List<int> Shown = new List<int>(SlotMax);

        // Top of each panel row, measured off the live grid cells where
        // possible.
        private static readonly float[] RowY = new float[GridRows];
        private static float _cellSize;
        private static UnityEngine.GUIStyle _nameS;

        /// <summary>
        /// Reflection handles into the game's grid and bar types. Any of them may be null, and
        /// every use checks first.
        /// </summary>
        private static readonly FieldInfo GridPrefab = AccessTools.Field(typeof(InventoryGrid), "m_elementPrefab");
        private static readonly FieldInfo GridElements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        private static readonly Type GuiBarType = AccessTools.TypeByName("GuiBar");
        private static readonly MethodInfo GuiBarSet = GuiBarType != null ? AccessTools.Method(GuiBarType, "SetValue", new[] { typeof(float) }) : null;
        private static readonly string[] ItemParts =
        {
            "icon", "amount", "quality", "durability", "equiped",
            "queued", "selected", "noteleport", "foodicon", "binding"
        };

        internal static bool PointerOver()
        {
            // The pointer only counts while a recent layout exists and slots are on.
            if (!_panelValid || Time.frameCount - _panelFrame > 2 || !Enabled) return false;
            if (!ZInput.IsMouseActive()) return false;
            Vector3 m = ZInput.pointerPosition;
            // The pointer position has its origin at the bottom of the screen while the GUI's
            // origin is at the top, so y is flipped before the hit test.
            return _panel.Contains(new Vector2(m.x, Screen.height - m.y));
        }

        private static bool PanelVisible(InventoryGui gui)
        {
            if (Player.m_localPlayer == null || !InventoryGui.IsVisible() || gui == null || gui.m_player == null) return false;
            if (!gui.m_player.gameObject.activeInHierarchy) return false;
            // The panel is hidden whenever the skills, text, trophies or achievements panel covers
            // the inventory, or the menu is open.
            if (gui.IsSkillsPanelOpen || gui.IsTextPanelOpen || gui.IsTrophisPanelOpen || gui.IsAchievementsPanelOpen) return false;
            return !Menu.IsVisible();
        }

        private static void Layout(InventoryGui gui)
        {
            _panelValid = false;
            Rect host = default(Rect);
            Transform bkg = gui.m_player.Find("Bkg");
            // Layout prefers the rectangle of the player panel's Bkg child and falls back to the
            // panel itself. Either one must be at least 20 by 20 pixels, otherwise no panel is
            // laid out.
            if (bkg == null || !QolUi.ScreenRect(bkg, out host) || host.width < 20f || host.height < 20f)
            {
                if (!QolUi.ScreenRect(gui.m_player, out host) || host.width < 20f || host.height < 20f) return;
            }

            Shown.Clear();
            for (int i = 0; i < SlotMax; i++) if (SlotActive(i)) Shown.Add(i);
            // With no active slot there is no panel, and _panelValid stays false.
            if (Shown.Count == 0) return;

            float cell, gap, padX, padY;
            if (!VanillaRows(gui, host, out cell, out gap, out padX, out padY))
            {
                // Fallback sizing divides the host height by 5.6. A host 448 pixels high gives
                // cells of 80, clamped between 34 and 84 times the UI scale, with gaps of 7% and
                // padding of 22% of a cell.
                cell = Mathf.Clamp(host.height / 5.6f, 34f, 84f * QolUi.Scale);
                gap = cell * 0.07f;
                padX = padY = cell * 0.22f;
                for (int r = 0; r < GridRows; r++) RowY[r] = host.yMin + padY + r * (cell + gap);
            }
            _cellSize = cell;

            // The row count is the ceiling of slots divided by three, clamped from 1 to 4, so
            // seven slots make three rows. The column count is never more than three.
            int rows = Mathf.Clamp((Shown.Count + GridCols - 1) / GridCols, 1, GridRows);
            int cols = Mathf.Min(GridCols, Shown.Count);
            float width = padX * 2f + cols * cell + (cols - 1) * gap;
            // The height runs from the host's top to the last used row's top plus a cell and
            // padding, so the rows line up with RowY.
            float height = RowY[rows - 1] + cell + padY - host.yMin;

            // The panel sits to the right of the inventory or any side panels. If it would leave
            // the screen it flips to the left, and if that is also off screen it drops below the
            // host.
            float right = Mathf.Max(host.xMax, RecycleSystem.SidePanelsRight(gui));
            float x = right + cell * 0.3f;
            float dy = 0f;
            if (x + width > Screen.width)
            {
                x = host.xMin - width - cell * 0.3f;
                if (x < 0f)
                {
                    x = host.xMin;
                    dy = host.height + 4f;
                }
            }

            _panel = new Rect(x, host.yMin + dy, width, height);
            for (int k = 0; k < Shown.Count; k++)
                Cells[Shown[k]] = new Rect(x + padX + k % GridCols * (cell + gap), RowY[k / GridCols] + dy, cell, cell);
            _panelValid = true;
            _panelFrame = Time.frameCount;
        }

        private static bool VanillaRows(InventoryGui gui, Rect host, out float cell, out float gap, out float padX, out float padY)
        {
            cell = gap = padX = padY = 0f;
            try
            {
                IList elements = gui.m_playerGrid != null && GridElements != null ? GridElements.GetValue(gui.m_playerGrid) as IList : null;
                Inventory inv = OwnInventory();
                // Without an inventory the row width is assumed to be 8. Two elements are needed
                // to measure the gap between cells.
                int width = inv != null ? inv.GetWidth() : 8;
                if (elements == null || elements.Count < 2 || width < 2) return false;

                Transform first = ElementTransform(elements[0]);
                Transform second = ElementTransform(elements[1]);
                Rect a, b;
                if (first == null || second == null || !QolUi.ScreenRect(first, out a) || !QolUi.ScreenRect(second, out b) || a.width < 8f) return false;

                cell = a.width;
                // If the first cell spans 100 to 170 and the second starts at 176, the cell size
                // is 70 and the gap 6. Gap and padding are clamped to at most one cell.
                gap = Mathf.Clamp(b.x - a.xMax, 0f, cell);
                padX = Mathf.Clamp(a.x - host.xMin, 2f, cell);
                padY = Mathf.Clamp(a.y - host.yMin, 2f, cell);
                for (int r = 0; r < GridRows; r++)
                {
                    // Row r starts at element r × width. When that element is missing, the row top
                    // is extrapolated from the first cell.
                    Transform rowStart = r * width < elements.Count ? ElementTransform(elements[r * width]) : null;
                    Rect rowRect;
                    RowY[r] = rowStart != null && QolUi.ScreenRect(rowStart, out rowRect) ? rowRect.y : a.y + r * (cell + gap);
                }
                return true;
            }
            catch { return false; }
        }

        private static int SlotAt(Vector2 mouse)
        {
            // A layout older than three frames counts as absent, so clicks on a panel that is no
            // longer drawn are ignored.
            if (!_panelValid || Time.frameCount - _panelFrame > 3) return -1;
            for (int i = 0; i < Shown.Count; i++) if (Cells[Shown[i]].Contains(mouse)) return Shown[i];
            return -1;
        }

        internal static void OnGui()
        {
            // Turning slots off hides the cloned cells and background instead of destroying them,
            // so turning them back on reuses them.
            if (!Enabled)
            {
                _panelValid = false;
                HideClones();
                return;
            }
            InventoryGui gui = InventoryGui.instance;
            if (!PanelVisible(gui))
            {
                _panelValid = false;
                HideClones();
                return;
            }

            Event ev = Event.current;
            if (ev == null) return;
            Inventory inv = OwnInventory();
            if (inv == null) return;

            // Layout and drawing only happen on Repaint. The other events use the rectangles from
            // the most recent repaint.
            if (ev.type == EventType.Repaint)
            {
                Layout(gui);
                if (!_panelValid) HideClones();
                else Draw(gui, inv, ev.mousePosition);
                return;
            }

            if (!_panelValid || Time.frameCount - _panelFrame > 3) return;
            if (ev.type == EventType.MouseDown && (ev.button == 0 || ev.button == 1))
            {
                int idx = SlotAt(ev.mousePosition);
                if (idx < 0)
                {
                    // Clicks on the panel outside any cell are still consumed, so they do not fall
                    // through to whatever lies beneath.
                    if (_panel.Contains(ev.mousePosition)) ev.Use();
                }
                else
                {
                    ev.Use();
                    // Left click drags or drops and right click uses the item. Other buttons are
                    // ignored.
                    if (ev.button == 0) LeftClick(gui, inv, idx);
                    else RightClick(gui, inv, idx);
                }
            }
        }

        // ----------------------------- background copy + custom cell copies

        private static GameObject _bkgGo;
        private static InventoryGui _bkgGui;
        private static bool _bkgNorm, _bkgFailed;

        /// <summary>
        /// Per-slot cell copies, whether each copy's placement has been normalised, and whether its
        /// label font has been widened. All three arrays are indexed by slot.
        /// </summary>
        private static readonly GameObject[] CellGo = new GameObject[SlotMax];
        private static readonly bool[] CellNorm = new bool[SlotMax];
        private static readonly int[] CellLabelSet = new int[SlotMax];
        private static bool _cellsFailed;

        private static bool CloneBackground(InventoryGui gui)
        {
            try
            {
                // A new InventoryGui instance discards the old background and cell copies and
                // clears both failure latches.
                if (!ReferenceEquals(_bkgGui, gui))
                {
                    if (_bkgGo != null) UnityEngine.Object.Destroy(_bkgGo);
                    _bkgGo = null;
                    DestroyCells();
                    _bkgGui = gui;
                    _bkgNorm = false;
                    _bkgFailed = false;
                }
                // Once a copy has failed, no retry is made until the InventoryGui instance
                // changes.
                if (_bkgFailed) return false;

                if (_bkgGo == null)
                {
                    Transform src = gui.m_player.Find("Bkg");
                    bool fromPlayer = src != null;
                    // Without a Bkg child, the armor panel is copied instead, parented next to it
                    // and stripped down to its background.
                    if (src == null) src = RecycleSystem.ArmorPanel(gui);
                    if (src == null) return false;
                    _bkgGo = UiClone.Make(src, fromPlayer ? gui.m_player : src.parent, "UQ_SlotsBkg", true, false);
                    if (_bkgGo == null)
                    {
                        _bkgFailed = true;
                        return false;
                    }
                    // Moving the copy to first sibling draws it behind the player panel's other
                    // children.
                    if (fromPlayer) _bkgGo.transform.SetAsFirstSibling();
                    else UiClone.BackgroundOnly(_bkgGo);
                }

                if (!UiClone.Place(_bkgGo, _panel, ref _bkgNorm))
                {
                    // A failed placement hides the copy for this frame without setting the failure
                    // latch, so the next repaint tries again.
                    UiClone.Hide(_bkgGo);
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                _bkgFailed = true;
                Plugin.Warn("Slots background copy failed: " + e.Message);
                return false;
            }
        }

        private static void HideClones()
        {
            UiClone.Hide(_bkgGo);
            for (int i = 0; i < SlotMax; i++) UiClone.Hide(CellGo[i]);
        }

        private static void DestroyCells()
        {
            for (int i = 0; i < SlotMax; i++)
            {
                if (CellGo[i] != null) UnityEngine.Object.Destroy(CellGo[i]);
                CellGo[i] = null;
                CellNorm[i] = false;
                CellLabelSet[i] = 0;
            }
            // Clearing _cellsFailed here is the only way to retry cell copies after a failure, and
            // it happens when the InventoryGui changes.
            _cellsFailed = false;
        }

        // The last live cell of the player grid, used as the template.
        private static Transform LiveCell(InventoryGui gui)
        {
            try
            {
                IList elements = gui.m_playerGrid != null && GridElements != null ? GridElements.GetValue(gui.m_playerGrid) as IList : null;
                if (elements == null) return null;
                // The search runs from the last element backwards and takes the first one active
                // in the hierarchy.
                for (int i = elements.Count - 1; i >= 0; i--)
                {
                    Transform t = ElementTransform(elements[i]);
                    if (t != null && t.gameObject.activeInHierarchy) return t;
                }
            }
            catch { }
            return null;
        }

        // ------------------------------------------------------------------ copies

        // One InventoryGrid.m_elements entry, whatever shape that game build
        // serializes it in, down to the cell root.
        private static Transform ElementTransform(object element)
        {
            if (element == null) return null;
            Component c = element as Component;
            if (c != null) return c.transform;
            // Elements that are not Components are read through an m_go field by reflection. If
            // neither shape matches, null is returned.
            FieldInfo f = AccessTools.Field(element.GetType(), "m_go");
            GameObject go = f != null ? f.GetValue(element) as GameObject : null;
            return go != null ? go.transform : null;
        }

        private static bool DrawCells(InventoryGui gui, Inventory inv, Vector2 mouse, ItemDrop.ItemData dragged)
        {
            // Cells are only drawn over a visible background copy. Any earlier failure makes Draw
            // use the IMGUI fallback.
            if (_cellsFailed || _bkgGo == null || !_bkgGo.activeSelf) return false;

            Transform template = LiveCell(gui);
            if (template == null)
            {
                // The grid's element prefab stands in when no live cell is active.
                GameObject prefab = GridPrefab != null && gui.m_playerGrid != null ? GridPrefab.GetValue(gui.m_playerGrid) as GameObject : null;
                if (prefab != null) template = prefab.transform;
            }
            if (template == null)
            {
                _cellsFailed = true;
                return false;
            }

            try
            {
                // Copies for inactive slots are hidden so that a switched-off slot leaves no stale
                // cell on screen.
                for (int i = 0; i < SlotMax; i++) if (!SlotActive(i) || !_panelValid) UiClone.Hide(CellGo[i]);

                for (int k = 0; k < Shown.Count; k++)
                {
                    int idx = Shown[k];
                    GameObject go = CellGo[idx];
                    // Each slot's copy is made once and reused on later frames until DestroyCells
                    // runs.
                    if (go == null)
                    {
                        go = UiClone.Make(template, gui.m_player, "UQ_Slot" + idx.ToString(), true, false);
                        if (go == null)
                        {
                            _cellsFailed = true;
                            return false;
                        }
                        if (GuiBarType != null)
                        {
                            // Bar components on the copy are enabled, including those on inactive
                            // children.
                            Component[] bars = go.GetComponentsInChildren(GuiBarType, true);
                            for (int b = 0; b < bars.Length; b++)
                            {
                                Behaviour bar = bars[b] as Behaviour;
                                if (bar != null) bar.enabled = true;
                            }
                        }
                        UiClone.DarkenCell(template, go, ItemParts, new Color(0f, 0f, 0f, 0.32f));
                        CellGo[idx] = go;
                        CellNorm[idx] = false;
                        CellLabelSet[idx] = 0;
                    }
                    if (!UiClone.Place(go, Cells[idx], ref CellNorm[idx])) return false;

                    Transform root = go.transform;
                    ItemDrop.ItemData it = ItemIn(inv, idx);
                    // Each known part of the cell is shown or hidden per frame. Queued,
                    // no-teleport and food-icon parts are always hidden.
                    for (int p = 0; p < ItemParts.Length; p++)
                    {
                        Transform part = root.Find(ItemParts[p]);
                        if (part == null) continue;

                        bool show;
                        switch (ItemParts[p])
                        {
                            case "icon":       show = it != null; break;
                            case "amount":     show = it != null && it.m_shared.m_maxStackSize > 1; break;
                            case "quality":    show = it != null && it.m_shared.m_maxQuality > 1; break;
                            case "durability": show = it != null && it.m_shared.m_useDurability && it.m_durability < it.GetMaxDurability(); break;
                            case "equiped":    show = it != null && it.m_equipped; break;
                            case "selected":   show = Cells[idx].Contains(mouse); break;
                            case "binding":    show = true; break;
                            default:           show = false; break;
                        }
                        if (part.gameObject.activeSelf != show) part.gameObject.SetActive(show);
                        if (!show) continue;

                        switch (ItemParts[p])
                        {
                            case "icon":
                                // An item that is currently being dragged is drawn at 35% opacity.
                                UiClone.SetSprite(part, it.GetIcon(), it != dragged ? Color.white : new Color(1f, 1f, 1f, 0.35f));
                                break;
                            case "amount":
                                UiClone.SetLabel(part, it.m_stack.ToString(CultureInfo.InvariantCulture) + "/" + it.m_shared.m_maxStackSize.ToString(CultureInfo.InvariantCulture));
                                break;
                            case "quality":
                                UiClone.SetLabel(part, it.m_quality.ToString(CultureInfo.InvariantCulture));
                                break;
                            case "durability":
                                if (GuiBarSet != null)
                                {
                                    Component bar = part.GetComponent(GuiBarType);
                                    // A durability of 50 out of 200 fills the bar to 0.25. A
                                    // durability of 0 or less fills it completely.
                                    float value = it.m_durability <= 0f ? 1f : Mathf.Clamp01(it.m_durability / Mathf.Max(1f, it.GetMaxDurability()));
                                    if (bar != null) GuiBarSet.Invoke(bar, new object[] { value });
                                }
                                break;
                            case "binding":
                                // The label font is widened only once per copy. A base size of 20
                                // becomes 10.4, with a floor of 8, and an unreadable size falls
                                // back to 11.
                                if (CellLabelSet[idx] == 0)
                                {
                                    float size = UiClone.FontSize(part);
                                    UiClone.WideLabel(part, size > 1f ? Mathf.Max(8f, size * 0.52f) : 11f);
                                    CellLabelSet[idx] = 1;
                                }
                                UiClone.SetLabel(part, idx < EquipCount ? SlotName(idx) : HotkeyText(idx - EquipCount));
                                break;
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception latches the failure, hides every cell copy and logs a warning. The
                // next frames draw the IMGUI fallback.
                _cellsFailed = true;
                for (int i = 0; i < SlotMax; i++) UiClone.Hide(CellGo[i]);
                Plugin.Warn("Slot cells copy failed: " + e.Message);
                return false;
            }
        }

        // ------------------------------------------------------------------ drawing

        private static void EnsureStyles()
        {
            float scale = QolUi.Scale;
            // Count and tooltip styles are rebuilt when the UI scale moves by 0.01 or more.
            if (_count == null || Mathf.Abs(_styleScale - scale) >= 0.01f)
            {
                _styleScale = scale;
                _count = new UnityEngine.GUIStyle(QolUi.Right);
                _count.alignment = TextAnchor.LowerRight;
                _count.fontStyle = FontStyle.Bold;
                _tip = new UnityEngine.GUIStyle(QolUi.Desc);
                _tip.wordWrap = true;
            }
            // The name style is rebuilt when the cell size changes by more than half a pixel. Its
            // font is 16% of the cell, so a 70-pixel cell gives 11, never less than 8.
            if (_nameS == null || Mathf.Abs(_styleCell - _cellSize) > 0.5f)
            {
                _styleCell = _cellSize;
                _nameS = new UnityEngine.GUIStyle(QolUi.Name);
                _nameS.fontSize = Mathf.Max(8, Mathf.RoundToInt(_cellSize * 0.16f));
                _nameS.fontStyle = FontStyle.Bold;
                _nameS.alignment = TextAnchor.UpperLeft;
                _nameS.wordWrap = false;
                _nameS.clipping = TextClipping.Clip;
                _nameS.normal.textColor = new Color(0.62f, 0.84f, 1f, 1f);
            }
        }

        private static void Draw(InventoryGui gui, Inventory inv, Vector2 mouse)
        {
            EnsureStyles();
            // Fallback drawing uses one pixel unit per 34 pixels of cell, rounded. A 70-pixel cell
            // gives 2 and a 34-pixel cell gives 1.
            float px = Mathf.Max(1f, Mathf.Round(_cellSize / 34f));
            bool cloned = CloneBackground(gui);
            // The background is the copied game background if possible, otherwise the recycle
            // system's inventory background, otherwise a plain window.
            if (!cloned && !RecycleSystem.DrawInventoryBackground(_panel)) QolUi.Window(_panel);

            int hover = -1;
            ItemDrop.ItemData dragged;
            Inventory dragFrom;
            int dragAmount;
            if (!RecycleSystem.DragState(gui, out dragged, out dragFrom, out dragAmount)) dragged = null;

            // When the cell copies draw, only the tooltip is left to do. Otherwise the IMGUI cells
            // below are drawn instead.
            if (cloned && DrawCells(gui, inv, mouse, dragged))
            {
                for (int i = 0; i < Shown.Count; i++) if (Cells[Shown[i]].Contains(mouse)) hover = Shown[i];
                if (hover >= 0) DrawTip(inv, hover, mouse);
                return;
            }

            for (int i = 0; i < SlotMax; i++) UiClone.Hide(CellGo[i]);
            for (int k = 0; k < Shown.Count; k++)
            {
                int idx = Shown[k];
                Rect r = Cells[idx];
                bool over = r.Contains(mouse);
                if (over) hover = idx;

                ItemDrop.ItemData it = ItemIn(inv, idx);
                // Equipped items get a blue cell. Empty or unequipped cells get a dark fill that
                // is lighter under the pointer.
                Color bg = it != null && it.m_equipped
                    ? new Color(0.27f, 0.5f, 0.8f, 0.7f)
                    : new Color(0f, 0f, 0f, over ? 0.12f : 0.22f);
                QolUi.Fill(r, bg);
                if (over) QolUi.Fill(r, new Color(1f, 0.85f, 0.55f, 0.1f));

                if (it != null)
                {
                    Rect icon = new Rect(r.x + px * 2f, r.y + px * 2f, r.width - px * 4f, r.height - px * 4f);
                    Color old = GUI.color;
                    if (it == dragged) GUI.color = new Color(1f, 1f, 1f, 0.35f);
                    DrawIcon(icon, it.GetIcon());
                    GUI.color = old;

                    if (it.m_stack > 1)
                        QolUi.Label(new Rect(r.x, r.y, r.width - px * 3f, r.height - px * 2f), it.m_stack.ToString(CultureInfo.InvariantCulture), _count);

                    if (it.m_shared.m_useDurability && it.m_shared.m_maxDurability > 0f)
                    {
                        float frac = Mathf.Clamp01(it.m_durability / Mathf.Max(1f, it.GetMaxDurability()));
                        // The bar appears only below 99.9% durability and turns from the ok colour
                        // to the bad colour at 30% or less.
                        if (frac < 0.999f)
                        {
                            float bar = Mathf.Max(2f, px * 2f);
                            QolUi.Fill(new Rect(r.x + px * 3f, r.yMax - bar - px * 3f, r.width - px * 6f, bar), new Color(0f, 0f, 0f, 0.75f));
                            QolUi.Fill(new Rect(r.x + px * 3f, r.yMax - bar - px * 3f, (r.width - px * 6f) * frac, bar), frac > 0.3f ? QolUi.Ok : QolUi.Bad);
                        }
                    }
                }

                string label = idx < EquipCount ? SlotName(idx) : HotkeyText(idx - EquipCount);
                QolUi.Label(new Rect(r.x + px * 3f, r.y + px * 2f, r.width - px * 6f, r.height * 0.4f), label, _nameS);
            }
            if (hover >= 0) DrawTip(inv, hover, mouse);
        }

        internal static string HotkeyText(int q)
        {
            KeyCode key = QuickKey(q);
            // An unset key gives an empty label.
            if (key == KeyCode.None) return "";
            KeyCode mod = Cfg.ExtraSlotsModifier.Value;
            return mod == KeyCode.None
                ? key.ToString()
                : mod.ToString().Replace("Left", "").Replace("Right", "") + "+" + key.ToString();
        }

        private static void DrawTip(Inventory inv, int idx, Vector2 mouse)
        {
            ItemDrop.ItemData it = ItemIn(inv, idx);
            string text;
            if (it == null)
            {
                // Empty slots get a hint that depends on the slot kind: passive, equipment or
                // quick slot with its hotkey.
                string hint = Passive(idx) ? Translation.T("es_tip_empty_passive", SlotName(idx))
                    : idx < EquipCount ? Translation.T("es_tip_empty_equip")
                    : Translation.T("es_tip_empty_quick", HotkeyText(idx - EquipCount));
                text = SlotName(idx) + "\n" + hint;
            }
            else
            {
                text = GameAccess.Localize(it.m_shared.m_name);
                if (it.m_quality > 1) text = text + "  (" + it.m_quality.ToString() + ")";
                string desc = it.m_shared.m_description;
                if (!string.IsNullOrEmpty(desc)) text = text + "\n" + GameAccess.Localize(desc);
                if (it.m_shared.m_useDurability && it.m_shared.m_maxDurability > 0f)
                    text = text + "\n" + Mathf.RoundToInt(100f * Mathf.Clamp01(it.m_durability / Mathf.Max(1f, it.GetMaxDurability()))).ToString() + "%";
                text = text + "\n" + Translation.T(Passive(idx) ? "es_tip_use_passive" : idx < EquipCount ? "es_tip_use_equip" : "es_tip_use_quick");
            }

            float scale = QolUi.Scale;
            float w = 300f * scale;
            float pad = 8f * scale;
            float h = _tip.CalcHeight(new GUIContent(text), w - 2f * pad) + 2f * pad;
            float x = mouse.x + 18f * scale;
            float y = mouse.y + 18f * scale;
            // The tooltip sits below and to the right of the pointer, flips to the left when it
            // would pass the screen's right edge, and is pushed up from the bottom edge.
            if (x + w > Screen.width) x = mouse.x - w - 8f * scale;
            if (y + h > Screen.height) y = Screen.height - h;

            Rect box = new Rect(Mathf.Max(0f, x), Mathf.Max(0f, y), w, h);
            QolUi.Window(box);
            QolUi.Label(new Rect(box.x + pad, box.y + pad, box.width - 2f * pad, box.height - 2f * pad), text, _tip);
        }

        private static void DrawIcon(Rect r, Sprite sprite)
        {
            if (sprite == null) return;
            Texture2D tex = sprite.texture;
            if (tex == null || tex.width <= 0 || tex.height <= 0) return;
            // The sprite's pixel rectangle within its atlas is turned into 0–1 texture
            // coordinates, so only the sprite's own region is drawn.
            Rect t = sprite.textureRect;
            GUI.DrawTextureWithTexCoords(r, tex,
                new Rect(t.x / tex.width, t.y / tex.height, t.width / tex.width, t.height / tex.height), true);
        }

        // ------------------------------------------------------------------ clicks

        private static void RightClick(InventoryGui gui, Inventory inv, int idx)
        {
            Player p = Player.m_localPlayer;
            if (p == null || RecycleSystem.IsDragging(gui)) return;
            ItemDrop.ItemData it = ItemIn(inv, idx);
            // Nothing happens while a drag is in progress, on an empty slot, or on a passive slot.
            if (it == null || Passive(idx)) return;
            try { p.UseItem(inv, it, true); }
            catch (Exception e) { Plugin.Warn("Slot use failed: " + e.Message); }
        }

        private static void LeftClick(InventoryGui gui, Inventory inv, int idx)
        {
            if (RecycleSystem.IsDragging(gui))
            {
                DropOn(gui, inv, idx);
                return;
            }
            ItemDrop.ItemData it = ItemIn(inv, idx);
            // A left click on a filled slot starts dragging its whole stack. A click while
            // dragging drops onto the slot.
            if (it != null) RecycleSystem.SetDrag(gui, it, inv, it.m_stack);
        }

        internal static void EquipIf(Player p, ItemDrop.ItemData it, int idx)
        {
            // Only unequipped items in non-passive equipment slots are equipped. Quick slots never
            // equip.
            if (p == null || it == null || idx >= EquipCount || Passive(idx) || it.m_equipped) return;
            try { p.EquipItem(it, true); } catch { }
        }

        private static void DropOn(InventoryGui gui, Inventory own, int idx)
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData item;
            Inventory from;
            int amount;
            if (p == null || !RecycleSystem.DragState(gui, out item, out from, out amount) || item == null) return;

            // Only items dragged from the local player's own inventory, and still in it, can be
            // dropped into a slot.
            if (from != own || !own.ContainsItem(item))
            {
                GameAccess.Center(Translation.T("es_foreign"));
                return;
            }
            if (!SlotActive(idx) || !Allows(idx, item))
            {
                GameAccess.Center(Translation.T("es_wrong", SlotName(idx)));
                return;
            }
            // An amount of zero or less, or one larger than the stack, is treated as the whole
            // stack.
            if (amount <= 0 || amount > item.m_stack) amount = item.m_stack;

            Vector2i cell = SlotPos(own, idx);
            ItemDrop.ItemData occupant = own.GetItemAt(cell.x, cell.y);
            // Dropping an item back onto its own slot just ends the drag.
            if (occupant == item)
            {
                RecycleSystem.ClearDrag(gui);
                return;
            }

            int fromTag = TagOf(item);
            // The dragged item counts as coming from a slot only when it is tagged and outside the
            // grid.
            bool fromSlot = fromTag >= 0 && !InGrid(own, item.m_gridPos);
            ItemDrop.ItemData placed = null;

            if (occupant == null)
            {
                if (amount >= item.m_stack)
                {
                    item.m_gridPos = cell;
                    SetTag(item, idx);
                    placed = item;
                }
                else
                {
                    // A partial drop splits the stack. Dropping 30 of 100 arrows puts an
                    // untagged-until-now clone of 30 in the slot, tagged and unequipped, and
                    // leaves 70 behind.
                    ItemDrop.ItemData split = item.Clone();
                    split.m_stack = amount;
                    split.m_equipped = false;
                    item.m_stack -= amount;
                    split.m_gridPos = cell;
                    SetTag(split, idx);
                    own.GetAllItems().Add(split);
                    placed = split;
                }
            }
            else if (occupant.m_shared.m_maxStackSize > 1 && occupant.IsSameType(item))
            {
                // Same-type stackable items merge up to the occupant's room. With 80 of 100 in the
                // slot and 50 dragged, 20 move and 30 stay. A full occupant returns early and
                // leaves the drag in place.
                int room = occupant.m_shared.m_maxStackSize - occupant.m_stack;
                int moved = Mathf.Min(room, amount);
                if (moved <= 0) return;
                occupant.m_stack += moved;
                item.m_stack -= moved;
                // A source stack emptied by the merge is removed from the inventory.
                if (item.m_stack <= 0) own.RemoveItem(item);
            }
            else
            {
                // Swapping requires the whole dragged stack. A partial amount is refused with a
                // message.
                if (amount < item.m_stack)
                {
                    GameAccess.Center(Translation.T("es_swap_partial"));
                    return;
                }
                // When the dragged item came from another slot, the occupant has to fit that slot,
                // because it is about to take the slot's place.
                if (fromSlot && (!SlotActive(fromTag) || !Allows(fromTag, occupant)))
                {
                    GameAccess.Center(Translation.T("es_wrong", SlotName(fromTag)));
                    return;
                }
                Vector2i back = item.m_gridPos;
                occupant.m_gridPos = back;
                // The occupant takes the dragged item's old cell, and with it that slot's tag, or
                // no tag at all when the dragged item came from the grid.
                if (fromSlot) SetTag(occupant, fromTag);
                else ClearTag(occupant);
                item.m_gridPos = cell;
                SetTag(item, idx);
                placed = item;
            }

            Notify(own);
            RecycleSystem.ClearDrag(gui);
            // Merges leave placed null, so only a moved, split or swapped item is equipped here.
            if (placed != null) EquipIf(p, placed, idx);
        }
    }
}
