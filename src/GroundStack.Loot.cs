using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Loot as piles: when a creature dies, its drop list is collapsed into stacks before the
    /// game spawns it, so the loot comes out stacked instead of one item per actor.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "DropItems")]
    internal static class GroundStackLootPatch
    {
        private static void Prefix(
            ref List<KeyValuePair<GameObject, int>> drops,
            Vector3 centerPos)
        {
            // Exit in the Finalizer pairs with this Enter; a Finalizer runs even when DropItems
            // throws, so every Enter is always matched.
            PileLoot.Enter(0, centerPos);
            try
            {
                // A null result leaves the game's own drop list in place.
                var collapsed = PileLoot.CollapseCreature(drops);
                if (collapsed != null) drops = collapsed;   // reassign the parameter so the rest of DropItems uses it
            }
            catch (Exception e)
            {
                // On failure the original list is kept and the creature drops loot as usual.
                Plugin.Warn("Loot as piles: " + e.Message);
            }
        }

        private static void Finalizer()
        {
            PileLoot.Exit();
        }
    }
}
