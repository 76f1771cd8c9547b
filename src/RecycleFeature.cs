using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace UltimateQOL
{
    // ----- feature entry -----
    /* =======================================================================================
     *  RECYCLE BIN
     *
     *  Drag any item onto the trash can to delete it.
     *
     *    InventoryGui.UpdateItemDrag() is a prefix:
     *      - when the mouse button goes down over the trash can while an item is being dragged,
     *        the dragged item is recycled and the original drag handling is skipped.
     *
     *    OnSelectedItem / OnDropOutside are guarded so Valheim does not select or drop an
     *    item while the pointer is over the trash can or the extra slot areas.
     * ======================================================================================= */
    [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
    static class RecycleDragPatch
    {
        static bool Prefix(InventoryGui __instance)
        {
            if (!Cfg.RecycleEnabled.Value)
                return true;

            // Any exception falls back to running the game's own drag handling.
            try
            {
            // Recycling needs a left-button press this frame, the pointer over the trash and an
            // item being dragged; otherwise the original runs.
            if (!ZInput.GetMouseButtonDown(0)) return true;
            if (!RecycleSystem.PointerOverTrash()) return true;
            if (!RecycleSystem.IsDragging(__instance)) return true;

            RecycleSystem.RecycleDragged(__instance);
            // Returning false makes Harmony skip the original UpdateItemDrag for this frame.
            return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    static class RecycleSelectGuardPatch
    {
        static bool Prefix()
        {
            try
            {
            // The trash check applies only while recycling is enabled, but extra slot and coin
            // pouch areas block selection even when it is off.
            return (!Cfg.RecycleEnabled.Value || !RecycleSystem.PointerOverTrash()) &&
                   !ExtraSlots.PointerOver() && !CoinPouch.PointerOver();
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
    static class RecycleDropGuardPatch
    {
        static bool Prefix()
        {
            try
            {
            // Same rule as the select guard.
            return (!Cfg.RecycleEnabled.Value || !RecycleSystem.PointerOverTrash()) &&
                   !ExtraSlots.PointerOver() && !CoinPouch.PointerOver();
            }
            catch { return true; }
        }
    }
}
