using System;
using System.Reflection;
using HarmonyLib;

namespace UltimateQOL
{
    // Optional: the crypt key is spent each time it opens a door instead of being kept. Off by default.
    // Tied to the key's name rather than to one door prefab.
    internal static class SwampKeyPayment
    {
        internal const string KeyName = "$item_cryptkey";

        /// <summary>
        /// A missing setting counts as off.
        /// </summary>
        internal static bool Enabled => Cfg.ConsumeSwampKey != null && Cfg.ConsumeSwampKey.Value;

        internal static bool IsCryptDoor(Door door)
        {
            return door != null && door.m_keyItem != null && door.m_keyItem.m_itemData != null
                && door.m_keyItem.m_itemData.m_shared != null && door.m_keyItem.m_itemData.m_shared.m_name == KeyName;
        }
    }

    [HarmonyPatch(typeof(Door), "Interact")]
    internal static class SwampKeyConsumption
    {
        private static readonly MethodInfo CanInteract = AccessTools.Method(typeof(Door), "CanInteract");
        private static readonly MethodInfo HaveKey = AccessTools.Method(typeof(Door), "HaveKey", new[] { typeof(Humanoid), typeof(bool) });

        // Works out, before the game runs its own open logic, whether this use is the one that will open
        // the door. It repeats the checks Door.Interact makes (CanInteract, the guard stone, and HaveKey)
        // and remembers the answer.
        private static bool WillOpen(Door door, Humanoid character, bool hold)
        {
            // A held press never opens a door, so it is never charged.
            if (hold || character == null || CanInteract == null || HaveKey == null) return false;
            if (!(bool)CanInteract.Invoke(door, null)) return false;
            if (door.m_checkGuardStone && !PrivateArea.CheckAccess(door.transform.position, 0f, false, false)) return false;
            // The second argument asks HaveKey to show its message when the key is missing.
            return (bool)HaveKey.Invoke(door, new object[] { character, true });
        }

        private static void Prefix(Door __instance, Humanoid character, bool hold, out bool __state)
        {
            __state = false;
            if (!SwampKeyPayment.Enabled || __instance == null || character == null
                || character != Player.m_localPlayer || __instance.m_consumeKey) return;
            if (!SwampKeyPayment.IsCryptDoor(__instance)) return;
            try { __state = WillOpen(__instance, character, hold); }
            catch (Exception e) { Plugin.Warn("Swamp key check: " + e.Message); }
        }

        private static void Postfix(bool __state, bool __result, Humanoid character)
        {
            // A key is charged only when the prefix predicted an opening and the game reported
            // success.
            if (!__state || !__result || character == null) return;
            try
            {
                Inventory inv = character.GetInventory();
                // The key is checked again, in case the game's own logic used it up in the
                // meantime.
                if (inv == null || !inv.ContainsItemByName(SwampKeyPayment.KeyName)) return;
                inv.RemoveItem(SwampKeyPayment.KeyName, 1);
                GameAccess.Center(Translation.T("swamp_key_used"));
            }
            catch (Exception e) { Plugin.Warn("Swamp key charge: " + e.Message); }
        }
    }
}
