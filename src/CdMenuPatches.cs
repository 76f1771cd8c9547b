using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Marks the loading of the player's own inventory, so that item prefabs missing
    // during it can be noted.
    [HarmonyPatch(typeof(Inventory), "Load", new Type[] { typeof(ZPackage) })]
    internal static class CdInventoryLoadPatch
    {
        // Only an inventory whose m_name is exactly "Inventory" sets the mark. If the field cannot
        // be found, nothing is ever marked.
        private static void Prefix(Inventory __instance)
        {
            try
            {
                object name = FName != null && __instance != null ? FName.GetValue(__instance) : null;
                if (name != null && (string)name == "Inventory")
                    CdClient.NoteInventoryLoad(true);
            }
            catch { /* nothing */ }
        }

        // Clears the mark after a normal load; the finalizer covers a throw.
        private static void Postfix()
        {
            try
            {
                CdClient.NoteInventoryLoad(false);
            }
            catch { /* nothing */ }
        }

        // Also clears the mark when loading throws; the exception is passed on.
        private static Exception Finalizer(Exception __exception)
        {
            try
            {
                CdClient.NoteInventoryLoad(false);
            }
            catch { /* nothing */ }
            return __exception;
        }

        // Resolved once; null when Inventory has no m_name field.
        private static readonly FieldInfo FName = AccessTools.Field(typeof(Inventory), "m_name");
    }

    // Item prefabs that cannot be found while the inventory is loading are noted.
    [HarmonyPatch(typeof(ObjectDB), "GetItemPrefab", new Type[] { typeof(string) })]
    internal static class CdItemPrefabPatch
    {
        private static void Postfix(string name, GameObject __result)
        {
            // Checked before anything else, so the many lookups made outside an inventory load
            // return at once.
            if (!CdClient.InInventoryLoad)
                return;
            try
            {
                if (__result == null && !string.IsNullOrEmpty(name))
                    CdClient.NoteMissingPrefab(name);
            }
            catch { /* nothing */ }
        }
    }

    // A pending message is shown on the connection error screen.
    [HarmonyPatch(typeof(FejdStartup), "ShowConnectError", new Type[] { typeof(ZNet.ConnectionStatus) })]
    internal static class CdConnectErrorPatch
    {
        private static void Postfix(FejdStartup __instance)
        {
            try
            {
                // True here, so the message only replaces a real connection failure.
                CdMenuMessage.Show(__instance, true);
            }
            catch { /* nothing */ }
        }
    }

    // And on the start menu itself.
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    internal static class CdMenuStartPatch
    {
        private static void Postfix(FejdStartup __instance)
        {
            try
            {
                // False here: on the start menu no failure needs to have happened.
                CdMenuMessage.Show(__instance, false);
            }
            catch { /* nothing */ }
        }
    }

    internal static class CdMenuMessage
    {
        internal static void Show(FejdStartup menu, bool needsError)
        {
            // With no menu or no message there is nothing to do.
            if (menu == null || string.IsNullOrEmpty(CdClient.PendingMessage))
                return;

            if (needsError)
            {
                ZNet.ConnectionStatus status = ZNet.GetConnectionStatus();
                // Nothing has failed while it is still setting up.
                if (status == ZNet.ConnectionStatus.None
                    || status == ZNet.ConnectionStatus.Connecting
                    || status == ZNet.ConnectionStatus.Connected)
                    return;
            }

            // The message stays pending when it could not be shown, so the next menu start or
            // error screen tries again.
            if (!CdGame.ShowConnectionError(menu, CdClient.PendingMessage))
                return;

            // Cleared only after a successful show, so each message appears once.
            CdClient.PendingMessage = null;
        }
    }
}
