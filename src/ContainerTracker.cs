using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Attached to every registered container so it leaves the registry when its GameObject is destroyed.
    internal sealed class ContainerTracker : MonoBehaviour
    {
        internal Container Target;
        void OnDestroy()
        {
            // A tracker without a target still bumps the version so caches rebuild.
            if (Target != null) ContainerRegistry.Remove(Target);
            else ContainerRegistry.Touch();
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    static class ContainerAwakePatch
    {
        // Tombstones and fishing-net containers are not storage and stay out of the registry.
        static void Postfix(Container __instance)
        {
            try
            {
                ZNetView nv = GameAccess.NView(__instance);
                if (nv == null || nv.GetZDO() == null || __instance.GetInventory() == null) return;
                if (__instance.GetComponent<TombStone>() != null) return;
                // Names that FishingNet recognises as a net kind are not tracked.
                if (FishingNet.KindOf(__instance.gameObject.name) >= 0) return;
                // The tracker is attached before Add so a destroyed container always leaves the
                // registry.
                __instance.gameObject.AddComponent<ContainerTracker>().Target = __instance;
                ContainerRegistry.Add(__instance);
            }
            catch { } // a container that fails here is simply not tracked
        }
    }

    // Any change to a registered container's inventory bumps the registry version.
    [HarmonyPatch(typeof(Inventory), "Changed")]
    static class InventoryChangedPatch
    {
        static void Postfix(Inventory __instance)
        {
            // Inventories outside the registry, such as the player's own, must not invalidate
            // caches.
            if (!ContainerRegistry.Tracked(__instance)) return;
            ContainerRegistry.Touch();
        }
    }
}
