/*
 * Harmony patches that report connection events to QuickConnect: a join starting from the start
 * menu, a typed password, the client handshake result, and the end of a session when ZNet is
 * destroyed. Errors are swallowed so the game's own code keeps running, except for the handshake,
 * which logs a warning.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(FejdStartup), "JoinServer")]
    internal static class QuickConnectJoinPatch
    {
        /// <summary>
        /// Runs before JoinServer; an exception is ignored so the join still proceeds.
        /// </summary>
        private static void Prefix(FejdStartup __instance)
        {
            try
            {
                QuickConnect.OnJoinServer(__instance);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnPasswordEntered")]
    internal static class QuickConnectPasswordPatch
    {
        /// <summary>
        /// Passes the typed password to QuickConnect before the game handles it.
        /// </summary>
        private static void Prefix(string pwd)
        {
            try
            {
                QuickConnect.OnPasswordTyped(pwd);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "RPC_ClientHandshake")]
    internal static class QuickConnectHandshakePatch
    {
        /// <summary>
        /// Runs after the handshake RPC, passing along whether the server asked for a password.
        /// </summary>
        private static void Postfix(ZNet __instance, bool needPassword)
        {
            try
            {
                QuickConnect.OnHandshake(__instance, needPassword);
            }
            catch (Exception ex)
            {
                Plugin.Warn("Quick connect (password): " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class QuickConnectSessionPatch
    {
        /// <summary>
        /// Runs after ZNet is destroyed, which marks the end of the session for QuickConnect.
        /// </summary>
        private static void Postfix()
        {
            try
            {
                QuickConnect.OnSessionEnd();
            }
            catch
            {
            }
        }
    }
}
