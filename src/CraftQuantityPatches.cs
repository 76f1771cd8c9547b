using System;
using HarmonyLib;

namespace UltimateQOL
{
    // The chosen count is applied before the game updates the recipe panel.
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class CraftQuantityUpdatePatch
    {
        private static void Prefix(InventoryGui __instance)
        {
            // When the feature is off, Tick puts back the game's values, not this patch.
            if (!CraftQuantity.On)
                return;
            try
            {
                CraftQuantity.Apply(__instance);
            }
            catch (Exception ex)
            {
                // Logged only; UpdateRecipe still runs with whatever values are set.
                Plugin.Warn("Craft quantity: " + ex.Message);
            }
        }
    }

    // A press on one of the glyphs changes the count and is kept from the game; any
    // other press goes ahead with the chosen count applied.
    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    internal static class CraftQuantityPressPatch
    {
        private static bool Prefix(InventoryGui __instance)
        {
            try
            {
                // False only for a press on a glyph.
                return CraftQuantity.OnCraftPressed(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Warn("Craft quantity: " + ex.Message);
                // On an error the press goes to the game as a normal craft.
                return true;
            }
        }
    }
}
