/*
 * For crypt doors not set to consume their key, takes one crypt key from the local player when
 * they open one. The prefix predicts, through Door's own CanInteract and HaveKey found by
 * reflection, whether this interaction will open the door. It passes that prediction to the
 * postfix through __state. The postfix takes the key only when the prediction was true and
 * Interact returned true.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace UltimateQOL
{
    // Crypt doors that would not consume their key take one crypt key from the
    // local player when they are opened.
    [HarmonyPatch(typeof(Door), "Interact")]
    internal static class SwampKeyConsumption
    {
        private static readonly MethodInfo CanInteract = GameAccess.FindMethod(typeof(Door), "CanInteract");
        private static readonly MethodInfo HaveKey = AccessTools.Method(typeof(Door), "HaveKey", new Type[] { typeof(Humanoid), typeof(bool) });

        private static bool WillOpen(Door door, Humanoid character, bool hold)
        {
            // A held interaction never charges a key, and missing reflected methods disable
            // charging altogether.
            if (hold || character == null || CanInteract == null || HaveKey == null) return false;
            if (!(bool)CanInteract.Invoke(door, null)) return false;
            // Matches the door's ward rule: a door that checks wards won't open where the player
            // lacks access, so nothing is charged there.
            if (door.m_checkGuardStone && !PrivateArea.CheckAccess(door.transform.position, 0f, false, false)) return false;
            return (bool)HaveKey.Invoke(door, new object[] { character, false });
        }

        private static void Prefix(Door __instance, Humanoid character, bool hold, out bool __state)
        {
            __state = false;
            // Only the local player's interactions are charged. Doors that already consume their
            // key are left to the game.
            if (!SwampKeyPayment.Enabled || __instance == null || character == null || character != Player.m_localPlayer) return;
            if (__instance.m_consumeKey || !SwampKeyPayment.IsCryptDoor(__instance)) return;
            try { __state = WillOpen(__instance, character, hold); }
            catch (Exception e) { Plugin.Warn("Swamp key check: " + e.Message); }
        }

        private static void Postfix(bool __state, bool __result, Humanoid character)
        {
            if (!__state || !__result || character == null) return;
            try
            {
                Inventory inventory = character.GetInventory();
                // Nothing is taken or shown if the player no longer holds a crypt key.
                if (inventory == null || !inventory.ContainsItemByName("$item_cryptkey")) return;
                inventory.RemoveItem("$item_cryptkey", 1);
                GameAccess.Center(Translation.T("swamp_key_used"));
            }
            catch (Exception e) { Plugin.Warn("Swamp key charge: " + e.Message); }
        }
    }
}
