/*
 * Hooks the game's network object at the points of its connection life and hands each to the
 * CharacterData client or server side, chosen by whether this instance is the server. A new
 * connection is set up for one side. On a client, sending its own peer info first sends the hello,
 * and receiving peer info marks it as admitted. Destroying the network object resets both sides,
 * and a server shutdown flushes first. Each hook catches its own exceptions, so a failure never
 * stops the game's method; some log a warning, others stay silent.
 */
using System;
using HarmonyLib;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class CdConnectionPatch
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            try
            {
                // A null instance or peer means there is nothing to set up, so the hook returns
                // before choosing a side.
                if (__instance == null || peer == null)
                    return;

                // Each connection goes to exactly one side, decided by this instance's role at the
                // time it connects.
                if (__instance.IsServer())
                    CdServer.OnServerConnection(peer);
                else
                    CdClient.OnClientConnection(peer);
            }
            catch (Exception ex)
            {
                Plugin.Warn("CharacterData: connection setup: " + ex.Message);
            }
        }
    }

    // On a client, the arrival of the peer info means it has been let in.
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class CdPeerInfoPatch
    {
        // Runs before the peer info is read.
        private static void Prefix(ZNet __instance)
        {
            try
            {
                if (__instance != null && !__instance.IsServer())
                    CdClient.NoteAdmitted();
            }
            catch { /* nothing */ }
        }
    }

    [HarmonyPatch(typeof(ZNet), "SendPeerInfo")]
    internal static class CdSendPeerInfoPatch
    {
        // A client sends its hello just before its own peer info goes out.
        private static void Prefix(ZNet __instance, ZRpc rpc)
        {
            try
            {
                if (__instance != null && !__instance.IsServer())
                    CdClient.SendHello(rpc);
            }
            catch (Exception ex)
            {
                Plugin.Warn("CharacterData: introduction: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class CdDestroyPatch
    {
        private static void Prefix()
        {
            try
            {
                // Both sides are reset here without any role check, unlike the other hooks in this
                // file.
                CdClient.Reset();
                CdServer.ResetWorld();
            }
            catch { /* nothing */ }
        }
    }

    // The server flushes its data when it shuts down.
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    internal static class CdServerShutdownPatch
    {
        private static void Prefix(ZNet __instance)
        {
            try
            {
                // A client shutdown does nothing here; only the server flushes.
                if (__instance != null && __instance.IsServer())
                    CdServer.ShutdownFlush();
            }
            catch (Exception ex)
            {
                Plugin.Warn("CharacterData: server stop: " + ex.Message);
            }
        }
    }
}
