/*
 * Detects whether another plugin is loaded and, if so, binds its static backpack API by reflection
 * into typed delegates. Present caches the loaded check once it is settled. IsBackpack checks
 * Present and the shoulder item type, then binds lazily through Look and calls the delegate.
 * HasContents builds on IsBackpack and reads the bound inventory. Failures in lookup, binding or
 * calls yield false, except that HasContents answers true when contents can't be read.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Optional bridge to Adventure Backpacks' API, resolved by reflection. If AB isn't installed,
    /// or anything about its API has shifted, nothing is found and the feature behaves exactly as before.
    /// </summary>
    internal static class BackpacksCompat
    {
        internal const string Guid = "vapok.mods.adventurebackpacks";
        private const string ApiType = "AdventureBackpacks.API.ABAPI";

        private static int _present = -1;     // -1 unknown, 0 absent, 1 present
        private static bool _looked;
        private static Func<ItemDrop.ItemData, bool> _isBackpack;
        private static Func<ItemDrop.ItemData, Inventory> _inventoryOf;

        internal static bool Present
        {
            get
            {
                // A found plugin is cached as 1. Absence is cached as 0 only once the start menu
                // or network instance exists; earlier misses return false without caching.
                if (_present < 0)
                {
                    bool present;
                    try { present = Chainloader.PluginInfos.ContainsKey(Guid); }
                    catch { return false; }     // unsettled: try again next time
                    if (present) _present = 1;
                    else if (FejdStartup.instance != null || ZNet.instance != null) _present = 0;
                    else return false;
                }
                return _present == 1;
            }
        }

        private static void Look()
        {
            if (_looked) return;
            // Set before the lookup so a failed or partial bind is never retried, and a delegate
            // left null stays null.
            _looked = true;
            try
            {
                Type api = AccessTools.TypeByName(ApiType);
                if (api == null) return;
                MethodInfo mIsBackpack = AccessTools.Method(api, "IsBackpack", new[] { typeof(ItemDrop.ItemData) });
                MethodInfo mInventory = AccessTools.Method(api, "GetBackpackInventory", new[] { typeof(ItemDrop.ItemData) });
                // Each method binds only if it is static with the exact return type; with
                // throwOnBindFailure false, CreateDelegate returns null instead of throwing, so
                // either delegate may be missing on its own.
                if (mIsBackpack != null && mIsBackpack.IsStatic && mIsBackpack.ReturnType == typeof(bool))
                    _isBackpack = (Func<ItemDrop.ItemData, bool>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>), mIsBackpack, false);
                if (mInventory != null && mInventory.IsStatic && mInventory.ReturnType == typeof(Inventory))
                    _inventoryOf = (Func<ItemDrop.ItemData, Inventory>)Delegate.CreateDelegate(typeof(Func<ItemDrop.ItemData, Inventory>), mInventory, false);
            }
            catch { _isBackpack = null; _inventoryOf = null; }
        }

        internal static bool IsBackpack(ItemDrop.ItemData item)
        {
            // The cheap checks come first, so reflection runs only when a shoulder item is tested
            // with the plugin present.
            if (!Present || item == null || item.m_shared == null
                || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shoulder) return false;
            Look();
            if (_isBackpack == null) return false;
            try { return _isBackpack(item); } catch { return false; }
        }

        /// <summary>True for an AB backpack that holds items, or whose contents can't be read.</summary>
        internal static bool HasContents(ItemDrop.ItemData item)
        {
            if (!IsBackpack(item)) return false;
            if (_inventoryOf == null) return true;      // can't tell: don't intercept
            try
            {
                Inventory inv = _inventoryOf(item);
                // A null inventory counts as having contents; a backpack with 0 items returns
                // false.
                return inv == null || inv.NrOfItems() > 0;
            }
            catch { return true; }
        }
    }
}
