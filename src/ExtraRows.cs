using System;
using BepInEx.Bootstrap;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Extra rows of the player's own inventory (ExtraInventoryRows): added below the rows the
    /// game gives, never past the nine rows the game shows. Lowering the setting moves the items
    /// of a removed row to free slots; a row that still holds items stays until it is emptied.
    /// Works without the extra slots; not used when another inventory-slot mod is installed.
    /// </summary>
    internal static class ExtraRows
    {
        const int MaxRows = 9;

        static Player _for;
        static int _added; // rows added to _for's inventory
        static int _conflict; // 0 not checked yet, 1 none, 2 another slot mod found

        /// <summary>Called from ExtraSlots.Tick and before each slot sync.</summary>
        internal static void Apply(Player p)
        {
            Inventory inv = p != null ? p.GetInventory() : null;
            if (inv == null) return;
            // A new Player object starts with the game's own rows.
            if (p != _for) { _for = p; _added = 0; }
            int height = inv.GetHeight();
            int game = height - _added;
            int want = Cfg.ExtraInventoryRows != null && !Conflict() ? Mathf.Clamp(Cfg.ExtraInventoryRows.Value, 0, 3) : 0;
            // With both of Haldor's upgrades (6 rows) only three fit.
            want = Mathf.Clamp(want, 0, Mathf.Max(0, MaxRows - game));
            if (want == _added) return;
            if (want > _added)
            {
                inv.SetHeight(game + want);
                _added = want;
                return;
            }
            // Lowering: rows are emptied from the bottom up into the rows that stay. The first row
            // that cannot be emptied stays, and so does every row above it.
            int keep = game + want;
            int h = height;
            while (h > keep && EmptyRow(inv, h - 1, keep)) h--;
            if (h == height) return;
            inv.SetHeight(h);
            _added = h - game;
        }

        /// <summary>Moves every item of the row into free slots above `keep`; false when one does not fit.</summary>
        static bool EmptyRow(Inventory inv, int row, int keep)
        {
            var all = inv.GetAllItems();
            int w = inv.GetWidth();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData it = all[i];
                // Items of the extra slots sit below the grid and are never part of a row.
                if (it.m_gridPos.y != row || it.m_gridPos.x < 0 || it.m_gridPos.x >= w) continue;
                Vector2i free;
                if (!FreeSlot(inv, w, keep, out free)) return false;
                it.m_gridPos = free;
            }
            return true;
        }

        static bool FreeSlot(Inventory inv, int w, int rows, out Vector2i cell)
        {
            for (int y = 0; y < rows; y++)
                for (int x = 0; x < w; x++)
                    if (inv.GetItemAt(x, y) == null) { cell = new Vector2i(x, y); return true; }
            cell = new Vector2i(-1, -1);
            return false;
        }

        static bool Conflict()
        {
            if (_conflict == 0)
            {
                _conflict = 1;
                try
                {
                    foreach (string guid in Chainloader.PluginInfos.Keys)
                        if (ExtraSlots.IsKnownSlotMod(guid)) { _conflict = 2; break; }
                }
                catch { }
            }
            return _conflict == 2;
        }
    }
}
