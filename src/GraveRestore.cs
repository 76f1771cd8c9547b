/*
 * Restores the local player's equipment after they recover their own grave. When the tombstone is
 * created, Capture marks each equipped single-stack item with a custom-data key. When a granted
 * take-all on a grave the player owns arrives, BeforeTakeAll sets _taking and moves the player's
 * own items off the grid cells the grave items occupy. The matching postfix then calls ReEquip,
 * which equips every marked item, weapons and tools before shields. The _taking flag and the
 * static Work and Reserved buffers are shared across these calls, so the prefix must run before
 * the postfix.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

internal static class GraveRestore
{
    /// <summary>
    /// Looked up once by reflection; if the lookup yields null, OwnGrave always returns false and
    /// no restore happens.
    /// </summary>
    private static readonly MethodInfo IsOwnerM = GameAccess.FindMethod(typeof(TombStone), "IsOwner");
    private const string EqKey = "Cynotix.UQ.eq";
    /// <summary>
    /// Set by the take-all prefix and read and cleared by the postfix of the same call, so
    /// re-equipping happens only after a grave take-all that passed every check.
    /// </summary>
    private static bool _taking;
    private static readonly List<ItemDrop.ItemData> Work = new List<ItemDrop.ItemData>(16);
    private static readonly HashSet<int> Reserved = new HashSet<int>();
    private static bool On { get { return Cfg.TombRestore != null && Cfg.TombRestore.Value; } }

    internal static bool Taking { get { return _taking; } }

    /// <summary>
    /// Packs a grid cell into one int for Reserved, for example (3, 2) becomes 3002.
    /// </summary>
    private static int Key(Vector2i p)
    {
        return p.x * 1000 + p.y;
    }

    internal static void Capture(Player p)
    {
        if (!On) return;
        // Only the local player's death is recorded, since restoring later works through
        // Player.m_localPlayer.
        if (p == null || (UnityEngine.Object)p != (UnityEngine.Object)Player.m_localPlayer) return;
        Inventory inv = p.GetInventory();
        if (inv == null) return;
        List<ItemDrop.ItemData> items = inv.GetAllItems();
        for (int i = 0; i < items.Count; i++)
        {
            ItemDrop.ItemData it = items[i];
            if (it == null || it.m_shared == null) continue;
            // Only items that cannot stack and are worn get the mark; the else branch removes a
            // mark left by an earlier capture from any item that no longer qualifies, so it is not
            // equipped again by mistake.
            if (it.m_shared.m_maxStackSize <= 1 && (it.m_equipped || p.IsItemEquiped(it)))
            {
                if (it.m_customData == null)
                    it.m_customData = new Dictionary<string, string>();
                it.m_customData[EqKey] = "1";
            }
            else if (it.m_customData != null)
                it.m_customData.Remove(EqKey);
        }
    }

    private static bool OwnGrave(TombStone ts)
    {
        try
        {
            // Any exception from the reflected call counts as not the owner.
            return ts != null && IsOwnerM != null && (bool)IsOwnerM.Invoke(ts, null);
        }
        catch
        {
            return false;
        }
    }

    internal static void BeforeTakeAll(Container c, bool granted)
    {
        // Cleared first so that an early return leaves the postfix with nothing to do.
        _taking = false;
        if (!On) return;
        if (!granted || c == null) return;
        Player p = Player.m_localPlayer;
        TombStone ts = c.GetComponent<TombStone>();
        if (p == null || ts == null || !OwnGrave(ts)) return;
        _taking = true;
        MakeRoom(p.GetInventory(), c.GetInventory());
    }

    internal static void AfterTakeAll()
    {
        if (!_taking) return;
        _taking = false;
        Player p = Player.m_localPlayer;
        if (p == null) return;
        ReEquip(p);
    }

    /// <summary>
    /// Reserves every in-bounds cell that a grave item occupies, then moves each own item sitting
    /// on a reserved cell to the first free unreserved cell. The grave items can then land in the
    /// same places they held before death.
    /// </summary>
    private static void MakeRoom(Inventory own, Inventory grave)
    {
        if (own == null || grave == null) return;
        int w = own.GetWidth(), h = own.GetHeight();
        List<ItemDrop.ItemData> gi = grave.GetAllItems();
        Reserved.Clear();
        for (int i = 0; i < gi.Count; i++)
        {
            Vector2i cell = gi[i].m_gridPos;
            if (cell.x >= 0 && cell.y >= 0 && cell.x < w && cell.y < h)
                Reserved.Add(Key(cell));
        }
        if (Reserved.Count == 0) return;

        for (int i = 0; i < gi.Count; i++)
        {
            ItemDrop.ItemData g = gi[i];
            Vector2i cell = g.m_gridPos;
            if (!Reserved.Contains(Key(cell))) continue;
            ItemDrop.ItemData blocking = own.GetItemAt(cell.x, cell.y);
            if (blocking == null) continue;
            // A stackable item of the same type and magic that is not yet full stays in place, so
            // the grave item can stack onto it.
            if (blocking.m_shared.m_maxStackSize > 1 && blocking.IsSameType(g) && EpicLootCompat.SameMagic(blocking, g) && blocking.m_stack < blocking.m_shared.m_maxStackSize)
                continue;
            Vector2i to;
            // With no free cell left, the scan stops and the remaining blocking items keep their
            // places.
            if (!FreeCell(own, w, h, out to)) break;
            blocking.m_gridPos = to;
        }
        Reserved.Clear();
    }

    /// <summary>
    /// Scans row by row, top row first, and within a row from left to right, so the chosen cell is
    /// the first empty one not reserved for a grave item; on failure it returns (-1, -1).
    /// </summary>
    private static bool FreeCell(Inventory inv, int w, int h, out Vector2i cell)
    {
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            if (Reserved.Contains(Key(new Vector2i(x, y)))) continue;
            if (inv.GetItemAt(x, y) == null) { cell = new Vector2i(x, y); return true; }
        }
        cell = new Vector2i(-1, -1);
        return false;
    }

    private static bool IsHand(ItemDrop.ItemData.ItemType t)
    {
        switch (t)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return true;
        }
        return false;
    }

    /// <summary>
    /// Sort key: 0 for armour and other non-hand items, 1 for hand items, 2 for shields, so a
    /// shield is equipped after the weapon that shares the hands.
    /// </summary>
    private static int Order(ItemDrop.ItemData it)
    {
        ItemDrop.ItemData.ItemType t = it.m_shared.m_itemType;
        if (t == ItemDrop.ItemData.ItemType.Shield) return 2;
        return IsHand(t) ? 1 : 0;
    }

    private static void ReEquip(Player p)
    {
        Inventory inv = p.GetInventory();
        if (inv == null) return;
        List<ItemDrop.ItemData> all = inv.GetAllItems();
        Work.Clear();
        for (int i = 0; i < all.Count; i++)
        {
            ItemDrop.ItemData it = all[i];
            if (it != null && it.m_customData != null && it.m_customData.ContainsKey(EqKey))
                Work.Add(it);
        }
        if (Work.Count == 0) return;
        // List.Sort is not stable, so items with the same key have no guaranteed order.
        Work.Sort((a, b) => Order(a).CompareTo(Order(b)));
        for (int i = 0; i < Work.Count; i++)
        {
            ItemDrop.ItemData it = Work[i];
            // The mark is removed before any skip, so each mark is used once even when the item is
            // already worn or left alone.
            it.m_customData.Remove(EqKey);
            if (p.IsItemEquiped(it)) continue;
            int tag = ExtraSlots.TagOf(it);
            // Items that ExtraSlots reports as placed in a passive slot are not equipped here.
            if (tag >= 0 && ExtraSlots.IsSlotItem(inv, it) && ExtraSlots.Passive(tag)) continue;
            // The flag is on only for the EquipItem call and is reset in finally, even when
            // equipping throws.
            ProgressLock.ShowingHands = true;
            try { p.EquipItem(it); }
            catch (Exception e) { Plugin.Warn("Tombstone (equip again): " + e.Message); }
            finally { ProgressLock.ShowingHands = false; }
        }
        Work.Clear();
    }
}

[HarmonyPatch(typeof(Player), "CreateTombStone")]
internal static class GraveRestoreDeathPatch
{
    private static void Prefix(Player __instance)
    {
        // Exceptions are logged and swallowed so that tombstone creation still runs.
        try { GraveRestore.Capture(__instance); }
        catch (Exception e) { Plugin.Warn("Tombstone (death): " + e.Message); }
    }
}

[HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
internal static class GraveRestoreTakeAllPatch
{
    private static void Prefix(Container __instance, bool granted)
    {
        // Runs before the response is handled, so room is made before the items are moved.
        try { GraveRestore.BeforeTakeAll(__instance, granted); }
        catch (Exception e) { Plugin.Warn("Tombstone (take all): " + e.Message); }
    }

    private static void Postfix()
    {
        // Runs after the response, once the grave items are in the inventory.
        try { GraveRestore.AfterTakeAll(); }
        catch (Exception e) { Plugin.Warn("Tombstone (equip again): " + e.Message); }
    }
}
