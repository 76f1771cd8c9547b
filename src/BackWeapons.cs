/*
 * Shows the local player's recently equipped weapons, tools and shields on their back when those
 * items are in the inventory but not in hand. Each successful equip moves the item's prefab name
 * to the front of a most-recently-used list, which is stored in the player's custom data. Choose
 * turns that list into at most one pick for the left back slot and one for the right, while
 * keeping each back "lane" to a single item. The VisEquipment back-item prefixes swap a pick's
 * hash in whenever the game passes an empty slot, and a Player.Update tick re-runs the game's
 * SetupVisEquipment when the picks change or the option is switched. A snapshot of the hand items,
 * plus version counters for the list and the inventory, lets Choose skip rescanning when nothing
 * has changed.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class BackWeapons
    {
        /// <summary>
        /// Key in the player's custom data; the value is the list's prefab names joined by commas,
        /// newest first.
        /// </summary>
        private const string DataKey = "Cynotix.UQ.BackWeapons";
        private const int Remembered = 8; // most recently used kinds, for two slots and spares

        /// <summary>
        /// Private Humanoid fields; any that cannot be found is null, which leaves Ready false.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftHand = Ref<ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightHand = Ref<ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft = Ref<ItemDrop.ItemData>("m_hiddenLeftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight = Ref<ItemDrop.ItemData>("m_hiddenRightItem");
        private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> VisField = Ref<VisEquipment>("m_visEquipment");
        /// <summary>
        /// Called by Tick through reflection to make the game push equipment visuals again.
        /// </summary>
        private static readonly System.Reflection.MethodInfo SetupVis = AccessTools.Method(typeof(Humanoid),
            "SetupVisEquipment", new System.Type[] { typeof(VisEquipment), typeof(bool) });
        /// <summary>
        /// Computed once at type initialization; On checks it before anything else.
        /// </summary>
        private static readonly bool Ready = LeftHand != null && RightHand != null && HiddenLeft != null &&
            HiddenRight != null && VisField != null && SetupVis != null;

        /// <summary>
        /// The player and VisEquipment that all cached state below belongs to; EnsurePlayer resets
        /// the state when the local player changes.
        /// </summary>
        private static Player _player;
        private static VisEquipment _vis;

        // MRU of kinds, newest first
        private static readonly List<string> Mru = new List<string>(Remembered + 1);
        /// <summary>
        /// Bumped whenever the list or the player's inventory changes. Choose compares them with
        /// the _sig copies to decide whether to recompute.
        /// </summary>
        private static int _mruVersion;
        private static int _invVersion;
        private static int _sigMru = -1;
        private static int _sigInv = -1;
        /// <summary>
        /// Hand and hidden items seen at the last Choose. When these match, together with both
        /// versions, the picks are still current.
        /// </summary>
        private static ItemDrop.ItemData _sigLeft, _sigRight, _sigHidL, _sigHidR;
        private static bool _sigValid;
        /// <summary>
        /// Items chosen for the left and right back slots, and the stable hashes of their prefab
        /// names that are handed to VisEquipment.
        /// </summary>
        private static ItemDrop.ItemData _pickLeft, _pickRight;
        private static int _hashLeft, _hashRight;

        // what was last pushed to the visuals
        private static bool _wasOn;
        /// <summary>
        /// Compared by reference in Tick, to refresh the visuals only when a pick actually changed.
        /// </summary>
        private static ItemDrop.ItemData _shownLeft, _shownRight;

        // per prefab: whether it has an attach point to show on the back
        private static readonly Dictionary<string, bool> HasVisual = new Dictionary<string, bool>(32, System.StringComparer.Ordinal);

        private static AccessTools.FieldRef<Humanoid, T> Ref<T>(string name)
        {
            try
            {
                // Checking that the field exists first returns null for a missing field instead of
                // depending on FieldRefAccess to throw.
                return AccessTools.Field(typeof(Humanoid), name) != null ? AccessTools.FieldRefAccess<Humanoid, T>(name) : null;
            }
            catch
            {
                return null;
            }
        }

        internal static bool On { get { return Ready && Cfg.BackWeapons != null && Cfg.BackWeapons.Value; } }

        /// <summary>
        /// Returns false when there is no local player or no VisEquipment. A different player
        /// clears the snapshot and the shown picks and reloads the list from that player's data.
        /// </summary>
        private static bool EnsurePlayer()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                _player = null;
                _vis = null;
                return false;
            }
            if (player != _player)
            {
                _player = player;
                _vis = VisField(player);
                _sigValid = false;
                _shownRight = null;
                _shownLeft = null;
                LoadMemory(player);
            }
            return _vis != null;
        }

        /// <summary>
        /// Parses the stored list, skipping empty and repeated names and keeping at most Remembered
        /// entries in stored order. For example, "A,,B,A,C" gives [A, B, C]. A parse exception
        /// leaves the list empty, and the version bump forces Choose to run again.
        /// </summary>
        private static void LoadMemory(Player p)
        {
            Mru.Clear();
            try
            {
                string raw;
                if (p.m_customData != null && p.m_customData.TryGetValue(DataKey, out raw) && !string.IsNullOrEmpty(raw))
                {
                    string[] parts = raw.Split(',');
                    for (int i = 0; i < parts.Length && Mru.Count < Remembered; i++)
                    {
                        if (parts[i].Length > 0 && !Mru.Contains(parts[i]))
                        {
                            Mru.Add(parts[i]);
                        }
                    }
                }
            }
            catch
            {
                Mru.Clear();
            }
            _mruVersion++;
        }

        // back lane per item type; 0 means not shown
        private static int LaneOf(ItemDrop.ItemData item, bool rightSlot)
        {
            // Items without shared data or a drop prefab cannot be matched by prefab name, so they
            // get lane 0 and are never shown.
            if (item == null || item.m_shared == null || item.m_dropPrefab == null)
            {
                return 0;
            }
            // A nonzero attach override takes precedence over the item type. Two items with the
            // same lane number are never shown together.
            switch ((int)(item.m_shared.m_attachOverride != 0 ? item.m_shared.m_attachOverride : item.m_shared.m_itemType))
            {
            case (int)ItemDrop.ItemData.ItemType.OneHandedWeapon:
                return 3;
            case (int)ItemDrop.ItemData.ItemType.Bow:
                return 5;
            case (int)ItemDrop.ItemData.ItemType.Shield:
                return 1;
            case (int)ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case (int)ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return 4;
            case (int)ItemDrop.ItemData.ItemType.Torch:
                // A torch in the right slot shares lane 3 with one-handed weapons; in the left
                // slot it shares lane 2 with tools.
                return rightSlot ? 3 : 2;
            case (int)ItemDrop.ItemData.ItemType.Tool:
                return 2;
            case (int)ItemDrop.ItemData.ItemType.Attach_Atgeir:
                return 6;
            default:
                return 0;
            }
        }

        /// <summary>
        /// Shows an item only if it has a nonzero lane and its drop prefab has a direct child named
        /// attach_back or attach. Deeper descendants are not searched, and the result is cached per
        /// prefab name.
        /// </summary>
        private static bool CanShow(ItemDrop.ItemData item)
        {
            if (LaneOf(item, false) == 0)
            {
                return false;
            }
            string name = item.m_dropPrefab.name;
            bool has;
            if (HasVisual.TryGetValue(name, out has))
            {
                return has;
            }
            has = false;
            Transform pr = item.m_dropPrefab.transform;
            for (int i = 0; i < pr.childCount; i++)
            {
                string n = pr.GetChild(i).name;
                if (n == "attach_back" || n == "attach")
                {
                    has = true;
                    break;
                }
            }
            HasVisual[name] = has;
            return has;
        }

        internal static void Used(Humanoid who, ItemDrop.ItemData item)
        {
            try
            {
                // Only equips by the local player are recorded.
                if (!On || item == null || who == null || who != (Humanoid)Player.m_localPlayer)
                {
                    return;
                }
                if (!EnsurePlayer() || !CanShow(item))
                {
                    return;
                }
                string name = item.m_dropPrefab.name;
                // Re-equipping the newest item is a no-op, so the version is not bumped and Choose
                // does not rerun.
                if (Mru.Count > 0 && Mru[0] == name)
                {
                    return;
                }
                // Moves the name to the front and trims the list. For example, [A, B, C] followed
                // by equipping C gives [C, A, B], and a ninth distinct name pushes out the oldest
                // one.
                Mru.Remove(name);
                Mru.Insert(0, name);
                while (Mru.Count > Remembered)
                {
                    Mru.RemoveAt(Mru.Count - 1);
                }
                _mruVersion++;
                if (_player.m_customData != null)
                {
                    // Writing the list back to custom data is what lets LoadMemory restore it for
                    // this player.
                    _player.m_customData[DataKey] = string.Join(",", Mru.ToArray());
                }
            }
            catch
            {
            }
        }

        internal static void Loaded(Player p)
        {
            try
            {
                // Only the player already being tracked is reloaded here; a newly seen player is
                // loaded by EnsurePlayer when it switches.
                if (p == null || p != _player)
                {
                    return;
                }
                LoadMemory(p);
                _sigValid = false;
            }
            catch
            {
            }
        }

        internal static void InventoryChanged(Inventory inv)
        {
            try
            {
                // Changes to other inventories, such as chests, leave the version alone, so they
                // do not trigger a rescan.
                if (_player != null && inv == ((Humanoid)_player).GetInventory())
                {
                    _invVersion++;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recomputes the picks only when the hands, the hidden items or either version differ from
        /// the snapshot. The list is walked newest first, and each name contributes at most one
        /// item. For example, with the list [Bow, Axe, Club] where Axe and Club are one-handed, Bow
        /// (lane 5) goes left and Axe (lane 3) goes right. With [Axe, Club], Club collides on lane
        /// 3 and the right slot stays empty.
        /// </summary>
        private static void Choose()
        {
            Player p = _player;
            ItemDrop.ItemData left = LeftHand(p);
            ItemDrop.ItemData right = RightHand(p);
            ItemDrop.ItemData hiddenL = HiddenLeft(p);
            ItemDrop.ItemData hiddenR = HiddenRight(p);
            if (_sigValid && left == _sigLeft && right == _sigRight && hiddenL == _sigHidL && hiddenR == _sigHidR &&
                _sigMru == _mruVersion && _sigInv == _invVersion)
            {
                return;
            }
            _sigValid = true;
            _sigLeft = left; _sigRight = right; _sigHidL = hiddenL; _sigHidR = hiddenR;
            _sigMru = _mruVersion; _sigInv = _invVersion;
            _pickRight = null;
            _pickLeft = null;
            _hashLeft = _hashRight = 0;
            // A slot that already has a hidden item is shown by the game itself, so it is not
            // filled here.
            bool wantLeft = hiddenL == null;
            bool wantRight = hiddenR == null;
            if (!wantLeft && !wantRight)
            {
                return;
            }
            Inventory inv = ((Humanoid)p).GetInventory();
            if (inv == null)
            {
                return;
            }
            List<ItemDrop.ItemData> items = inv.GetAllItems();
            int taken = 0;
            // taken is a bit mask indexed by lane number; the game's own hidden items claim their
            // lanes first.
            if (hiddenL != null)
            {
                taken |= 1 << LaneOf(hiddenL, false);
            }
            if (hiddenR != null)
            {
                taken |= 1 << LaneOf(hiddenR, true);
            }

            for (int m = 0; m < Mru.Count && (wantLeft || wantRight); m++)
            {
                string name = Mru[m];
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData it = items[i];
                    if (it == null || it.m_dropPrefab == null || it.m_dropPrefab.name != name)
                    {
                        continue;
                    }
                    // Items in hand, items already hidden, and the item already picked for the
                    // other slot are never picked.
                    if (it == left || it == right || it == hiddenL || it == hiddenR || it == _pickLeft || it == _pickRight)
                    {
                        continue;
                    }
                    if (!CanShow(it))
                    {
                        // CanShow depends only on the prefab name, so no other copy of this name
                        // could pass either.
                        break;
                    }
                    // left slot first while it is still free, otherwise the right one
                    bool slot = wantLeft;
                    // The left slot is filled first; the lane is computed with rightSlot set to
                    // the opposite of slot, which only matters for torches.
                    int lane = LaneOf(it, !slot);
                    if (lane == 0 || (taken & (1 << lane)) != 0)
                    {
                        continue;
                    }
                    taken |= 1 << lane;
                    if (slot)
                    {
                        _pickLeft = it;
                        _hashLeft = it.m_dropPrefab.name.GetStableHashCode();
                        wantLeft = false;
                    }
                    else
                    {
                        _pickRight = it;
                        _hashRight = it.m_dropPrefab.name.GetStableHashCode();
                        wantRight = false;
                    }
                    break;
                }
            }
        }

        // an empty back slot gets the remembered pick; a slot the game already filled is left alone
        internal static void Fill(VisEquipment vis, bool left, ref int hash, ref int variant, ref int quality)
        {
            // A nonzero hash means the game is already showing its own back item, which always
            // wins. When the option is off, nothing is touched.
            if (hash != 0 || !On)
            {
                return;
            }
            try
            {
                // Only the local player's VisEquipment gets substitutions.
                if (!EnsurePlayer() || vis != _vis)
                {
                    return;
                }
                Choose();
                ItemDrop.ItemData item = left ? _pickLeft : _pickRight;
                if (item == null)
                {
                    return;
                }
                // Hash, variant and quality are all taken from the picked item, so the copy shown
                // matches the one in the inventory.
                hash = left ? _hashLeft : _hashRight;
                variant = item.m_variant;
                quality = item.m_quality;
            }
            catch
            {
            }
        }

        // runs while on, and once more after turning off; refreshes the visuals when the picks change
        internal static void Tick(Player player)
        {
            try
            {
                // The extra pass after turning the option off clears the shown picks and refreshes
                // once more, so the substituted items disappear.
                bool on = On;
                if (!on && !_wasOn)
                {
                    return;
                }
                if (player != Player.m_localPlayer || !EnsurePlayer())
                {
                    return;
                }
                ItemDrop.ItemData wantLeft = null;
                ItemDrop.ItemData wantRight = null;
                if (on)
                {
                    Choose();
                    wantLeft = _pickLeft;
                    wantRight = _pickRight;
                }
                // Nothing has changed since the last push, so the costly visual setup is skipped.
                if (on == _wasOn && wantLeft == _shownLeft && wantRight == _shownRight)
                {
                    return;
                }
                _wasOn = on;
                _shownLeft = wantLeft;
                _shownRight = wantRight;
                // Re-running the game's equipment setup makes it send the back items again, and
                // the Fill prefixes apply the current picks.
                SetupVis.Invoke(_player, new object[] { _vis, false });
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetLeftBackItem")]
    internal static class BackWeaponsLeftPatch
    {
        /// <summary>
        /// Parameters are taken by position: item hash, variant and quality, in the order Fill
        /// expects.
        /// </summary>
        private static void Prefix(VisEquipment __instance, ref int __0, ref int __1, ref int __2)
        {
            BackWeapons.Fill(__instance, true, ref __0, ref __1, ref __2);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetRightBackItem")]
    internal static class BackWeaponsRightPatch
    {
        private static void Prefix(VisEquipment __instance, ref int __0, ref int __1)
        {
            // The right back item has no variant parameter here, so a throwaway local absorbs
            // Fill's variant.
            int variant = 0;
            BackWeapons.Fill(__instance, false, ref __0, ref variant, ref __1);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class BackWeaponsEquipPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Failed equips are not recorded in the list.
            if (__result)
            {
                BackWeapons.Used(__instance, item);
            }
        }
    }

    [HarmonyPatch(typeof(Inventory), "Changed")]
    internal static class BackWeaponsInventoryPatch
    {
        private static void Postfix(Inventory __instance)
        {
            // Inventory changes are counted only while the option is on.
            if (BackWeapons.On)
            {
                BackWeapons.InventoryChanged(__instance);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Load")]
    internal static class BackWeaponsLoadPatch
    {
        private static void Postfix(Player __instance)
        {
            BackWeapons.Loaded(__instance);
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class BackWeaponsTickPatch
    {
        private static void Postfix(Player __instance)
        {
            BackWeapons.Tick(__instance);
        }
    }
}
