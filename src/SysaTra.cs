/*
 * Harmony prefixes on InventoryGui recycle a dragged item when the left mouse button is pressed
 * over the trash, and block item selection and drop-outside while the pointer is over the trash or
 * extra slots. A prefix returning false skips the game's original method. Any exception falls back
 * to running the original.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimateQOL
{
    // RecycleDragPatch: drag items onto trash to recycle
    [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
    static class RecycleDragPatch
    {
        static bool Prefix(InventoryGui __instance)
        {
            if (!Cfg.RecycleEnabled.Value) return true;
            try
            {
                // All three checks must pass, in this order; if any fails, the original drag
                // update runs unchanged.
                if (!ZInput.GetMouseButtonDown(0)) return true;
                if (!RecycleSystem.PointerOverTrash()) return true;
                if (!RecycleSystem.IsDragging(__instance)) return true;
                RecycleSystem.RecycleDragged(__instance);
                // False skips the original UpdateItemDrag for this call once the item has been
                // recycled.
                return false;
            }
            catch { return true; }
        }
    }

    // RecycleSelectGuardPatch: prevent click-to-select over trash or extra slots
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    static class RecycleSelectGuardPatch
    {
        static bool Prefix()
        {
            try
            {
                // The extra-slots guard applies even when recycling is disabled; only the trash
                // check depends on the setting.
                return !(Cfg.RecycleEnabled.Value && RecycleSystem.PointerOverTrash())
                    && !ExtraSlots.PointerOver();
            }
            catch { return true; }
        }
    }

    // RecycleDropGuardPatch: prevent drop-outside over trash or extra slots
    [HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
    static class RecycleDropGuardPatch
    {
        static bool Prefix()
        {
            try
            {
                return !(Cfg.RecycleEnabled.Value && RecycleSystem.PointerOverTrash())
                    && !ExtraSlots.PointerOver();
            }
            catch { return true; }
        }
    }
}
