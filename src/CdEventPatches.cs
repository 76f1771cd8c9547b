using System;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Notes when a world save starts.
    [HarmonyPatch(typeof(ZNet), "SaveWorld")]
    internal static class CdWorldSaveStartPatch
    {
        private static void Prefix()
        {
            try
            {
                CdWorldSaveWatch.NoteStarted();
            }
            catch { /* nothing */ }
        }
    }

    // A finalizer runs whether or not the save thread throws.
    [HarmonyPatch(typeof(ZNet), "SaveWorldThread")]
    internal static class CdWorldSaveEndPatch
    {
        /// <summary>
        /// The exception is returned as it came in, so a failed save still fails for the game.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            try
            {
                // True only when the save thread threw.
                CdWorldSaveWatch.NoteThreadEnded(__exception != null);
            }
            catch { /* nothing */ }
            return __exception;
        }
    }

    // Any change to the local inventory marks the snapshot dirty.
    [HarmonyPatch(typeof(Inventory), "Changed")]
    internal static class CdChangedInventoryPatch
    {
        private static void Postfix(Inventory __instance)
        {
            // Checked first, so nothing is marked outside a session.
            if (!CdClient.SessionActive)
                return;

            Player local = Player.m_localPlayer;
            // Only the player's own inventory counts; chests and other containers also raise
            // Changed.
            if (local != null && ReferenceEquals(__instance, local.GetInventory()))
                CdClient.MarkChanged();
        }
    }

    // Progress that lives on the Player rather than the inventory: skills, known recipes,
    // pieces, stations, world keys, trophies, food and guardian power. Only the local
    // player's changes count. Missing targets are skipped without failing the patch.
    [HarmonyPatch]
    internal static class CdChangedPlayerPatch
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            string[] names =
            {
                "OnSkillLevelup",
                "AddKnownItem",
                "AddKnownRecipe",
                "AddKnownPiece",
                "AddKnownStation",
                "AddUniqueKey",
                "AddTrophy",
                "EatFood",
                "SetGuardianPower"
            };

            foreach (string name in names)
            {
                System.Reflection.MethodInfo method = AccessTools.Method(typeof(Player), name);
                // Names missing from Player come back null and are dropped. Abstract methods have
                // no body to patch.
                if (method != null && !method.IsAbstract)
                    yield return method;
            }
        }

        private static void Postfix(Player __instance)
        {
            // The postfix fires for every Player instance, not only the local one.
            if (CdClient.SessionActive && __instance == Player.m_localPlayer)
                CdClient.MarkChanged();
        }
    }

    // The local player's death is noted.
    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class CdDeathPatch
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance != null && __instance == Player.m_localPlayer)
                    CdClient.NoteDeath();
            }
            catch { /* Never let bookkeeping break the death. */ }
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class CdHostStartPatch
    {
        /// <summary>
        /// A prefix, so the host is set up before the game's own Start runs. A failure is only
        /// logged, so the game still starts.
        /// </summary>
        private static void Prefix(Game __instance)
        {
            try
            {
                CdServer.HostBegin(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Warn("CharacterData: host start: " + ex.Message);
            }
        }
    }
}
