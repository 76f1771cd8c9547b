/*
 * Hooks the game's craft, place, cook, ferment, eat, equip and tooltip methods into ProgressLock's
 * checks, for the local player only. When a check refuses, each prefix skips the game method and
 * sets its result. On any exception they return true, so errors never block the action. The
 * ShowHandItems patch sets ProgressLock.ShowingHands around that method, so the equip check lets
 * those equips through.
 */
using HarmonyLib;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    internal static class ProgressCraftPatch
    {
        /// <summary>
        /// Runs last and honours __runOriginal, so a skip chosen by an earlier prefix stays a skip.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(InventoryGui __instance, bool __runOriginal)
        {
            try
            {
                if (!__runOriginal) return false;
                if (!(ProgressLock.CraftRule || ProgressLock.CookRule)) return true;
                // CraftQuantity.Selected supplies the chosen recipe and, when upgrading, the item
                // being upgraded.
                return ProgressLock.MayCraft(CraftQuantity.Selected(__instance, out var upgrade), upgrade);
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class ProgressPlacePatch
    {
        [HarmonyPriority(Priority.Last)]
        private static bool Prefix(Player __instance, Piece piece, ref bool __result, bool __runOriginal)
        {
            try
            {
                if (!__runOriginal) return false;
                if (!ProgressLock.BuildRule || !ReferenceEquals(__instance, Player.m_localPlayer)) return true;
                if (ProgressLock.MayPlace(piece)) return true;
                // Reports the placement as failed to the caller while the game method is skipped.
                __result = false;
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(CookingStation), "OnUseItem")]
    internal static class ProgressGrillPatch
    {
        /// <summary>
        /// __0 is the user and __1 the item offered to the station; other characters pass through
        /// unchecked.
        /// </summary>
        private static bool Prefix(Humanoid __0, ItemDrop.ItemData __1, ref bool __result)
        {
            try
            {
                if (!ProgressLock.CookRule || !ReferenceEquals(__0, Player.m_localPlayer)) return true;
                if (ProgressLock.MayCook(__1)) return true;
                __result = false;
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Fermenter), "AddItem")]
    internal static class ProgressFermenterPatch
    {
        private static bool Prefix(Humanoid __0, ItemDrop.ItemData __1, ref bool __result)
        {
            try
            {
                if (!ProgressLock.CookRule || !ReferenceEquals(__0, Player.m_localPlayer)) return true;
                if (ProgressLock.MayCook(__1)) return true;
                __result = false;
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.CanEat))]
    internal static class ProgressEatPatch
    {
        /// <summary>
        /// __1 is passed as the message flag, so refusal text appears only when the game call asked
        /// for messages.
        /// </summary>
        private static bool Prefix(Player __instance, ItemDrop.ItemData __0, bool __1, ref bool __result)
        {
            try
            {
                if (!ProgressLock.UseRule || !ReferenceEquals(__instance, Player.m_localPlayer)) return true;
                if (ProgressLock.MayUse(__0, __1)) return true;
                __result = false;
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    [HarmonyBefore("com.gargantua.eldenheim")]
    internal static class ProgressEquipPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData __0, bool __1, ref bool __result)
        {
            try
            {
                // Checks only calls whose second argument is true, and lets everything through
                // while hand items are being shown.
                if (!__1 || ProgressLock.ShowingHands || !ProgressLock.UseRule) return true;
                var who = Player.m_localPlayer;
                if (who == null || !ReferenceEquals(__instance, who)) return true;
                if (ProgressLock.MayUse(__0, true)) return true;
                __result = false;
                return false;
            }
            catch { return true; }
        }
    }
    [HarmonyPatch(typeof(Humanoid), "ShowHandItems")]
    internal static class ProgressShowHandsPatch
    {
        private static void Prefix() => ProgressLock.ShowingHands = true;
        /// <summary>
        /// A finalizer runs even when ShowHandItems throws, so the flag is always cleared;
        /// returning __exception leaves that exception unchanged.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            ProgressLock.ShowingHands = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ToggleEquipped))]
    internal static class ProgressToggleEquipPatch
    {
        private static bool Prefix(Player __instance, ItemDrop.ItemData __0, ref bool __result)
        {
            try
            {
                if (__0 == null || !ProgressLock.UseRule || !ReferenceEquals(__instance, Player.m_localPlayer)) return true;
                if (__instance.IsItemEquiped(__0)) return true; // letting it off is free
                if (ProgressLock.MayUse(__0, true)) return true;
                // The game method is skipped with true as its result.
                __result = true;
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool))]
    internal static class ProgressTipPatch
    {
        private static void Postfix(ItemDrop.ItemData __0, ref string __result)
        {
            try
            {
                if (__0 == null || __result == null || Player.m_localPlayer == null || !ProgressLock.UseRule) return;
                if (!ProgressLock.Locked(__0, out var biome)) return;
                // Appends an amber line naming the boss still needed, with the same text Refuse
                // shows.
                __result += "\n\n<color=#ffc757>? " + ProgressLock.Say(biome) + "</color>";
            }
            catch { }
        }
    }
}
