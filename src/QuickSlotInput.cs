using System;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// The keys of the three quick cells of the extra slots. With a modifier set, modifier + key
    /// uses the cell at once. Without one a key is told apart by how long it is held: with
    /// QuickSlotTapUses on a tap uses the cell and a hold is left to the game, with it off a hold
    /// of QuickSlotHoldTimeMs uses the cell. An empty cell leaves its key to the game.
    /// </summary>
    internal static class QuickSlotInput
    {
        // When each key went down (-1 while up), and whether this press already used its cell.
        static readonly float[] DownAt = { -1f, -1f, -1f };
        static readonly bool[] Done = new bool[ExtraSlots.QuickMax];

        /// <summary>Called every frame from ExtraSlots.Tick.</summary>
        internal static void Tick(Player p)
        {
            if (p == null || !ExtraSlots.Enabled || ExtraSlots.QuickCount == 0 || !KeyboardFree() || p.IsDead())
            {
                // A press cut short by a closed keyboard is forgotten, never finished later.
                for (int i = 0; i < DownAt.Length; i++) { DownAt[i] = -1f; Done[i] = false; }
                return;
            }
            Inventory inv = p.GetInventory();
            KeyCode mod = Cfg.ExtraSlotsModifier != null ? Cfg.ExtraSlotsModifier.Value : KeyCode.None;
            for (int i = 0; i < ExtraSlots.QuickCount; i++)
            {
                KeyCode key = ExtraSlots.QuickKey(i);
                if (key == KeyCode.None) continue;
                if (mod != KeyCode.None)
                {
                    // The key alone keeps its game action; only modifier + key uses the cell.
                    if (GameAccess.KeyHeld(mod) && GameAccess.KeyDown(key)) Use(p, inv, i);
                    continue;
                }
                if (GameAccess.KeyDown(key))
                {
                    // With the cell empty the key is the game's.
                    DownAt[i] = ExtraSlots.QuickItem(inv, i) != null ? Time.unscaledTime : -1f;
                    Done[i] = false;
                    continue;
                }
                if (DownAt[i] < 0f) continue;
                float held = Time.unscaledTime - DownAt[i];
                bool hold = held * 1000f >= (Cfg.ExtraSlotsHoldTime != null ? Cfg.ExtraSlotsHoldTime.Value : 300);
                bool tapUses = Cfg.ExtraSlotsTapUses == null || Cfg.ExtraSlotsTapUses.Value;
                if (GameAccess.KeyHeld(key))
                {
                    // Tap-uses off: the cell is used once the key has been held long enough.
                    if (!tapUses && hold && !Done[i]) { Done[i] = true; Use(p, inv, i); }
                    continue;
                }
                // Released: a short press uses the cell when taps use it.
                if (tapUses && !hold) Use(p, inv, i);
                DownAt[i] = -1f;
                Done[i] = false;
            }
        }

        static bool KeyboardFree()
        {
            return !GameAccess.KeyboardBusy() && !ConfigPanel.IsOpen && !ChestSearch.Open &&
                   !StoragePanel.Typing && !ChestSearch.Typing;
        }

        /// <summary>Uses the item in quick cell q as a right click in the inventory would.</summary>
        static void Use(Player p, Inventory inv, int q)
        {
            ItemDrop.ItemData it = ExtraSlots.QuickItem(inv, q);
            if (it == null) return;
            try { p.UseItem(inv, it, false); }
            catch (Exception e) { Plugin.Warn("Quick slot use failed: " + e.Message); }
        }
    }
}
