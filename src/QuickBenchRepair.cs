using System;
using System.Reflection;
using HarmonyLib;

namespace UltimateQOL
{
    // Repairs gear as soon as the inventory is opened at a crafting station.
    // RepairOneItem mends only one item per call, so it is called once per frame until a call changes nothing.
    internal static class QuickBenchRepair
    {
        private static bool _wasOpen;
        private static bool _repairing;
        private static int _attempts;

        private static readonly MethodInfo OneItem = AccessTools.Method(typeof(InventoryGui), "RepairOneItem");
        // Only called when it takes no arguments.
        private static readonly bool OneItemUsable = OneItem != null && OneItem.GetParameters().Length == 0;

        internal static void Tick()
        {
            bool open = InventoryGui.IsVisible();
            // Closing the inventory resets the edge flag, so the next opening at a station starts
            // a fresh repair run.
            if (!open) { _wasOpen = false; _repairing = false; return; }
            if (Cfg.RepairOnWorkbenchOpen == null || !Cfg.RepairOnWorkbenchOpen.Value) return;
            if (Player.m_localPlayer == null || Player.m_localPlayer.GetCurrentCraftingStation() == null) return;

            // Only the first frame of an opening starts a run; later frames continue it or stay
            // idle once it has stopped.
            if (!_wasOpen)
            {
                _wasOpen = true;
                _repairing = true;
                _attempts = 0;
            }
            if (!_repairing || !OneItemUsable || InventoryGui.instance == null) return;

            Inventory inv = Player.m_localPlayer.GetInventory();
            if (inv == null) { _repairing = false; return; }
            var items = inv.GetAllItems();
            // Each call fixes at most one item, so no more calls than there are items, and never more than 80.
            if (++_attempts > Math.Min(80, items.Count)) { _repairing = false; return; }

            try
            {
                // Progress is judged by the total durability of all items, since the call reports
                // nothing. Example: totals of 120 before and 150 after mean one item was mended,
                // so the run goes on.
                float before = 0f;
                for (int i = 0; i < items.Count; i++) before += items[i].m_durability;
                OneItem.Invoke(InventoryGui.instance, null);
                float after = 0f;
                for (int i = 0; i < items.Count; i++) after += items[i].m_durability;
                if (after <= before + 0.001f) _repairing = false; // nothing was mended, so nothing is waiting
            }
            catch (Exception e) { _repairing = false; Plugin.Warn("Auto repair: " + e.Message); }
        }
    }
}
