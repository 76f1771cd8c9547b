using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNetAwakePatch
    {
        private static void Postfix()
        {
            // Reset comes before registering, so registration starts from cleared session state
            // rather than state from a previous connection.
            ConfigSync.ResetSession();
            ConfigSync.EnsureRegistered();
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class ZNetDestroyPatch
    {
        // Per-session state: a new login/world must start from a clean registry.
        private static void Prefix()
        {
            ConfigSync.ResetSession();
            ContainerRegistry.Clear();
        }
    }

    // Server side: when a client's connection is established, push the current settings.
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class ZNetPeerInfoPatch
    {
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            // A failure here only logs a warning and never propagates into the game's own
            // peer-info handling.
            try { ConfigSync.OnPeerJoined(__instance, rpc); }
            catch (Exception e) { Plugin.Warn("Could not send settings to a joining player: " + e.Message); }
        }
    }
}
