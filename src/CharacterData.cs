/*
 * Harmony patches on the game's network, save, inventory and menu methods pass each event to
 * CdClient, CdServer, CdLeave and CdWorldSaveWatch, which hold the state and do the work. The
 * connection and teardown hooks branch on IsServer, so each side prepares only its own half.
 * Logout can be taken over by CdLeave, and while CdLeave.Running is true the local player's input,
 * pickups and incoming damage are blocked. The change-tracking postfixes only mark the session as
 * changed, and most hooks catch exceptions, some with a warning, so the game's own method still
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace UltimateQOL
{
    // Set up each new connection: the server and the client each prepare their own side.
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    static class CdConnectionPatch
    {
        static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            try
            {
                // Without this guard a null instance or peer would reach the IsServer call and the
                // server or client code below.
                if (__instance == null || peer == null) return;
                // A host counts as a server here, so on that machine only the server side prepares
                // the new peer.
                if (__instance.IsServer()) CdServer.OnServerConnection(peer);
                else CdClient.OnClientConnection(peer);
            }
            catch (Exception e) { Plugin.Warn("CharacterData: connection setup: " + e.Message); }
        }
    }

    // The server's PeerInfo has arrived: note that we are admitted.
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    static class CdPeerInfoPatch
    {
        static void Prefix(ZNet __instance)
        {
            // A prefix, so the admission is recorded before the game handles the PeerInfo. A
            // dedicated server never records it.
            try { if (__instance != null && !__instance.IsServer()) CdClient.NoteAdmitted(); }
            catch { }
        }
    }

    // Introduce as we (re)identify, before PeerInfo goes out.
    [HarmonyPatch(typeof(ZNet), "SendPeerInfo")]
    static class CdSendPeerInfoPatch
    {
        static void Prefix(ZNet __instance, ZRpc rpc)
        {
            // Running as a prefix puts the hello on this rpc ahead of the game's own PeerInfo,
            // which is what lets the server recognise the peer first.
            try { if (__instance != null && !__instance.IsServer()) CdClient.SendHello(rpc); }
            catch (Exception e) { Plugin.Warn("CharacterData: introduction: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    static class CdDestroyPatch
    {
        static void Prefix()
        {
            // Both resets run on every ZNet teardown, server or client. If the client reset
            // throws, the world reset is skipped because both share one catch.
            try { CdClient.Reset(); CdServer.ResetWorld(); } catch { }
        }
    }

    // Move every stored character to disk before the game stops.
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    static class CdServerShutdownPatch
    {
        static void Prefix(ZNet __instance)
        {
            // Only a server flushes. On a client, Shutdown leaves the stored characters alone.
            try { if (__instance != null && __instance.IsServer()) CdServer.ShutdownFlush(); }
            catch (Exception e) { Plugin.Warn("CharacterData: server stop: " + e.Message); }
        }
    }

    // ----- leaving: the character reaches the server before the peer goes -------

    [HarmonyPatch(typeof(Game), "Logout")]
    static class CdLogoutPatch
    {
        /// <summary>
        /// Returning false skips the game's Logout. When Intercept takes over, it keeps the
        /// delegate, which calls Logout again with the same arguments. That call passes through
        /// this prefix too, so Intercept must return false for it or the logout never finishes. Any
        /// exception lets the normal Logout run.
        /// </summary>
        static bool Prefix(Game __instance, bool save, bool changeToStartScene)
        {
            try
            {
                Game game = __instance;
                return !CdLeave.Intercept(delegate
                {
                    if (game != null) game.Logout(save, changeToStartScene);
                });
            }
            catch { return true; }
        }
    }

    // --- freeze the leaving player so nothing changes after the farewell is sent ---

    [HarmonyPatch(typeof(Player), "TakeInput")]
    static class CdFreezeInputPatch
    {
        /// <summary>
        /// The result is forced to false only for the local player while leaving. Other players'
        /// input is untouched.
        /// </summary>
        static void Postfix(Player __instance, ref bool __result)
        { if (CdLeave.Running && __instance == Player.m_localPlayer) __result = false; }
    }

    [HarmonyPatch(typeof(Player), "AutoPickup")]
    static class CdFreezePickupPatch
    {
        /// <summary>
        /// Pickup is skipped only when both conditions hold: a leave is running and this is the
        /// local player.
        /// </summary>
        static bool Prefix(Player __instance) { return !CdLeave.Running || __instance != Player.m_localPlayer; }
    }

    // Nothing damages the local player while they are leaving.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class CdFreezeDamagePatch
    {
        /// <summary>
        /// Priority.First orders this prefix ahead of other patches' prefixes. It returns false,
        /// skipping the damage, only when leaving and the target is the local player.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Character __instance)
        { return !(CdLeave.Running && __instance != null) || __instance != Player.m_localPlayer; }
    }

    // --- the one place that cuts queued data off when the connection closes ---

    // Replace the fixed "no linger" flag with CdLeave.Linger, so data queued while
    // leaving is still delivered.
    [HarmonyPatch]
    static class CdSocketLingerPatch
    {
        /// <summary>
        /// The type is looked up by name, so this yields null when ZSteamSocket or its Close method
        /// is absent.
        /// </summary>
        static MethodBase TargetMethod()
        { Type t = AccessTools.TypeByName("ZSteamSocket"); return t != null ? AccessTools.Method(t, "Close") : null; }

        /// <summary>
        /// When Prepare returns false, Harmony skips this patch entirely instead of failing on a
        /// null target.
        /// </summary>
        static bool Prepare()
        { return TargetMethod() != null; }

        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int fixedHere = 0;
            // The loop starts at 1 because each match inspects the instruction before the call.
            for (int i = 1; i < code.Count; i++)
            {
                MethodInfo m = code[i].operand as MethodInfo;
                if (m == null || m.Name != "CloseConnection") continue;
                ParameterInfo[] ps = m.GetParameters();
                // Only a CloseConnection overload with four parameters and a bool last parameter
                // counts. The bool is the value being replaced.
                if (ps.Length != 4 || ps[3].ParameterType != typeof(bool)) continue;
                // The replacement happens only when that bool is loaded as the constant false
                // (ldc.i4.0).
                if (code[i - 1].opcode != OpCodes.Ldc_I4_0) continue;
                // The constant becomes a call to CdLeave.Linger, so Linger must take no arguments
                // and return a bool. MoveLabelsFrom keeps any jumps that targeted the old
                // instruction.
                code[i - 1] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CdLeave), "Linger")).MoveLabelsFrom(code[i - 1]);
                fixedHere++;
            }
            if (fixedHere == 0) Plugin.Warn("CharacterData: the Steam socket close was not recognised; queued data may be dropped when leaving.");
            return code;
        }
    }

    [HarmonyPatch(typeof(ZNet), "SaveWorld")]
    static class CdWorldSaveStartPatch
    {
        static void Prefix() { try { CdWorldSaveWatch.NoteStarted(); } catch { } }
    }

    [HarmonyPatch(typeof(ZNet), "SaveWorldThread")]
    static class CdWorldSaveEndPatch
    {
        static Exception Finalizer(Exception __exception)
        {
            // A finalizer runs whether the save thread finished or threw, so the watch always
            // learns the thread ended and whether it failed.
            try { CdWorldSaveWatch.NoteThreadEnded(__exception != null); } catch { }
            // Returning the exception unchanged rethrows it, or returns null on success.
            return __exception;
        }
    }

    // ----- what changed since the last save (nothing here may save or send) --------

    [HarmonyPatch(typeof(Inventory), "Changed")]
    static class CdChangedInventoryPatch
    {
        static void Postfix(Inventory __instance)
        {
            // Outside an active session, changes are not tracked at all.
            if (!CdClient.SessionActive) return;
            Player p = Player.m_localPlayer;
            // Only the local player's own inventory counts. Chests and other containers raise
            // Changed too.
            if (p != null && __instance == p.GetInventory()) CdClient.MarkChanged();
        }
    }

    [HarmonyPatch]
    static class CdChangedPlayerPatch
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            string[] names = { "OnSkillLevelup", "AddKnownItem", "AddKnownRecipe", "AddKnownPiece",
                "AddKnownStation", "AddUniqueKey", "AddTrophy", "EatFood", "SetGuardianPower" };
            foreach (string n in names)
            {
                MethodInfo m = AccessTools.Method(typeof(Player), n);
                // Names that do not resolve, or that resolve to abstract methods, are dropped, so
                // the remaining targets still patch.
                if (m != null && !m.IsAbstract) yield return m;
            }
        }

        /// <summary>
        /// One postfix serves every target above. It ignores other players' instances.
        /// </summary>
        static void Postfix(Player __instance)
        { if (CdClient.SessionActive && __instance == Player.m_localPlayer) CdClient.MarkChanged(); }
    }

    // Note the local player's death.
    [HarmonyPatch(typeof(Player), "OnDeath")]
    static class CdDeathPatch
    {
        static void Postfix(Player __instance)
        { try { if (__instance != null && __instance == Player.m_localPlayer) CdClient.NoteDeath(); } catch { } }
    }

    // ----- starting a hosted game, and loading the inventory -------------------

    [HarmonyPatch(typeof(Game), "Start")]
    static class CdHostStartPatch
    {
        static void Prefix(Game __instance)
        { try { CdServer.HostBegin(__instance); } catch (Exception e) { Plugin.Warn("CharacterData: host start: " + e.Message); } }
    }

    [HarmonyPatch(typeof(Inventory), "Load")]
    static class CdInventoryLoadPatch
    {
        static readonly FieldInfo FName = AccessTools.Field(typeof(Inventory), "m_name");

        static void Prefix(Inventory __instance)
        {
            try
            {
                object name = FName != null && __instance != null ? FName.GetValue(__instance) : null;
                // Only the inventory named "Inventory" opens the loading window. Other containers
                // loading go unnoticed.
                if (name != null && (string)name == "Inventory") CdClient.NoteInventoryLoad(true);
            }
            catch { }
        }

        /// <summary>
        /// The window is closed on a normal return here. The finalizer below closes it again when
        /// Load throws and the postfix is skipped.
        /// </summary>
        static void Postfix()
        { try { CdClient.NoteInventoryLoad(false); } catch { } }

        static Exception Finalizer(Exception __exception)
        { try { CdClient.NoteInventoryLoad(false); } catch { } return __exception; }
    }

    [HarmonyPatch(typeof(ObjectDB), "GetItemPrefab", typeof(string))]
    static class CdItemPrefabPatch
    {
        /// <summary>
        /// A null result for a non-empty name records the item name that ObjectDB could not
        /// resolve.
        /// </summary>
        static void Postfix(string name, UnityEngine.GameObject __result)
        { try { if (__result == null && !string.IsNullOrEmpty(name)) CdClient.NoteMissingPrefab(name); } catch { } }
    }

    // ----- telling the player why they could not get in (only when asked) -------

    [HarmonyPatch(typeof(FejdStartup), "ShowConnectError", typeof(ZNet.ConnectionStatus))]
    static class CdConnectErrorPatch
    {
        static void Postfix(FejdStartup __instance)
        {
            // Passing true marks this as the error screen, so the message is held back until the
            // connection has actually failed.
            try { CdMenuMessage.Show(__instance, true); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "Start")]
    static class CdMenuStartPatch
    {
        static void Postfix(FejdStartup __instance)
        {
            try { CdMenuMessage.Show(__instance, false); }
            catch { }
        }
    }

    // Shown only when something worth telling has been recorded.
    static class CdMenuMessage
    {
        internal static void Show(FejdStartup menu, bool needsError)
        {
            if (menu == null || string.IsNullOrEmpty(CdClient.PendingMessage)) return;
            if (needsError)
            {
                // None, Connecting and Connected mean there is no failure yet, so the pending
                // message waits for a later call.
                switch (ZNet.GetConnectionStatus())
                {
                    case ZNet.ConnectionStatus.None:
                    case ZNet.ConnectionStatus.Connecting:
                    case ZNet.ConnectionStatus.Connected:
                        return;
                }
            }
            // The message is cleared only after it was actually shown. Otherwise it stays and is
            // tried again at the next menu start.
            if (!CdGame.ShowConnectionError(menu, CdClient.PendingMessage)) return;
            CdClient.PendingMessage = null;
        }
    }
}
