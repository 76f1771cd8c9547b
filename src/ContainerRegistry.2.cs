using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Replaces the per-frame FindObjectsOfType search with an event-driven registry of storage containers.
    // The Version bumps on every change to the registry, a container's contents, or its dirty set; a
    // cached result can be reused while it matches along with position, range and tracked-set id.
    internal sealed class ContainerTracker : MonoBehaviour
    {
        /// <summary>
        /// Target stays null when Awake returned early, and OnDestroy then only bumps the version.
        /// </summary>
        internal Container Target;   // stored here so OnDestroy can remove it even if Awake bailed early
        private void OnDestroy() { if (Target != null) ContainerRegistry.Remove(Target); else ContainerRegistry.Touch(); }
    }

    [HarmonyLib.HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerAwakePatch
    {
        private static void Postfix(Container __instance)
        {
            try
            {
                // Containers without a network view, a ZDO or an inventory are never registered.
                ZNetView nv = GameAccess.NView(__instance);
                if (nv == null || nv.GetZDO() == null || __instance.GetInventory() == null) return;
                // Tombstones are skipped, so they are never counted or written.
                if (__instance.GetComponent<TombStone>() != null) return;
                // The tracker lives on the same GameObject, so destroying the container removes it
                // from the registry.
                ContainerTracker t = __instance.gameObject.AddComponent<ContainerTracker>();
                t.Target = __instance;
                ContainerRegistry.Add(__instance);
            }
            catch { }   // never let container tracking crash a prefab's Awake
        }
    }

    // Any inventory change (crafting, building, moving items) invalidates the cache, except changes
    // to the local player's own inventory.
    [HarmonyLib.HarmonyPatch(typeof(Inventory), "Changed")]
    internal static class InventoryChangedPatch
    {
        private static void Postfix(Inventory __instance)
        {
            Player local = Player.m_localPlayer;
            // Changes to the player's own inventory are already counted on top of the container
            // totals, so they must not invalidate the container cache.
            if (local != null && __instance == local.GetInventory()) return;   // our own: cache validity is counted, not invalidated
            ContainerRegistry.Touch();                                          // everything else invalidates
        }
    }
}
