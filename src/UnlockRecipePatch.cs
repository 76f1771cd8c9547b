using System;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Each AddKnown* call brackets the unlock messages it queues with a kind and a
    // station, so UnlockGroups can group them.
    [HarmonyPatch(typeof(Player), "AddKnownRecipe")]
    internal static class UnlockRecipePatch
    {
        /// <summary>
        /// A recipe with no station is grouped under the translated hand label. Flush passes that
        /// through Localize too.
        /// </summary>
        private static void Prefix(Recipe recipe)
        {
            if (!UnlockGroups.On) return;
            UnlockGroups.Begin("recipe", recipe != null && recipe.m_craftingStation != null
                ? recipe.m_craftingStation.m_name : Translation.T("nt_unlock_hand"));
        }

        /// <summary>
        /// Runs even when AddKnownRecipe throws, so later messages are never captured into a stale
        /// bracket. Returning __exception rethrows it.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            UnlockGroups.End();                 // must never swallow a real exception
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "AddKnownPiece")]
    internal static class UnlockPiecePatch
    {
        private static void Prefix(Piece piece)
        {
            if (!UnlockGroups.On) return;
            UnlockGroups.Begin("piece", piece != null && piece.m_craftingStation != null
                ? piece.m_craftingStation.m_name : Translation.T("nt_unlock_build"));
        }

        private static Exception Finalizer(Exception __exception)
        {
            UnlockGroups.End();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "AddKnownItem")]
    internal static class UnlockItemPatch
    {
        /// <summary>
        /// All items share one group with an empty station.
        /// </summary>
        private static void Prefix() { if (UnlockGroups.On) UnlockGroups.Begin("item", ""); }

        private static Exception Finalizer(Exception __exception)
        {
            UnlockGroups.End();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(MessageHud), "QueueUnlockMsg")]
    internal static class UnlockQueuePatch
    {
        /// <summary>
        /// Returning false stops the game queuing its own toast. If Capture throws, the normal
        /// toast goes through.
        /// </summary>
        private static bool Prefix(Sprite icon, string topic, string description)
        {
            try { return !UnlockGroups.Capture(icon, topic, description); }
            catch { return true; }
        }
    }

    // Runs after MessageHud's own update, so the cycled frame always wins.
    [HarmonyPatch(typeof(MessageHud), "UpdateUnlockMsg")]
    internal static class UnlockTickPatch
    {
        private static void Postfix(MessageHud __instance)
        {
            try { UnlockGroups.Tick(__instance); } catch { }  // cosmetic, never worth an exception in the game loop
        }
    }
}
