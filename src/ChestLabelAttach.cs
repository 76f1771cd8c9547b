using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ChestLabelAttach
    {
        private static void Postfix(Container __instance)
        {
            // Runs on every container, so only building pieces get the label component.
            if (__instance == null) return;
            // Only boxes that are building pieces, never a chest in a dungeon.
            if (__instance.GetComponent<Piece>() == null) return;
            // Guards against adding a second component if Awake runs again on the same object.
            if (__instance.GetComponent<ChestLabel>() == null) __instance.gameObject.AddComponent<ChestLabel>();
        }
    }
}
