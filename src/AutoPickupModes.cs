using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // The game only knows ON and OFF for the automatic pickup. The key now cycles through ON,
    // ON for items already carried only, and OFF.
    internal static class AutoPickupModes
    {
        /// <summary>
        /// Has meaning only while the game's own pickup flag is on.
        /// </summary>
        internal static bool OnlyKnown;

        /// <summary>
        /// A static field, read and written with a null instance.
        /// </summary>
        private static readonly FieldInfo EnableField = AccessTools.Field(typeof(Player), "m_enableAutoPickup");

        private static bool Enabled => Cfg.AutoPickupModes != null && Cfg.AutoPickupModes.Value;

        // Takes the press where the game reads the key and switches to the next mode itself;
        // the game then sees no press.
        public static bool KeyPressed(bool pressed)
        {
            // With the feature off, the press passes through unchanged and the extra mode is
            // dropped.
            if (!Enabled) { OnlyKnown = false; return pressed; }
            // From here false is always returned, so the game never toggles on its own.
            if (!pressed || EnableField == null) return false;
            try
            {
                Player local = Player.m_localPlayer;
                // Cycle: ON → ONLY KNOWN → OFF → ON. OFF always leads to plain ON.
                bool on = (bool)EnableField.GetValue(null);
                string message;
                if (on && !OnlyKnown)
                {
                    OnlyKnown = true;
                    message = "$hud_autopickup: " + Translation.T("ap_known");
                }
                else if (on)
                {
                    OnlyKnown = false;
                    EnableField.SetValue(null, (object)false);
                    message = "$hud_autopickup:$hud_off";
                }
                else
                {
                    OnlyKnown = false;
                    EnableField.SetValue(null, (object)true);
                    message = "$hud_autopickup:$hud_on";
                }
                if (local != null) local.Message(MessageHud.MessageType.TopLeft, message, 0, null, false);
            }
            catch (Exception ex) { Plugin.Warn("Auto pickup mode: " + ex.Message); }
            // False even after an error, so one press never switches twice.
            return false;
        }

        public static bool CanPickup(ItemDrop item, bool autoPickupDelay)
        {
            // The game's own check comes first; the ward check can only refuse more.
            if (!item.CanPickup(autoPickupDelay)) return false;
            // never pick up what somebody else's ward protects
            return !WardSystem.Active || WardSystem.LocalMayTake(item.transform.position, false);
        }

        // The game's room check, with coins allowed for the pouch, and in the "only known" mode
        // only items the inventory already holds.
        public static bool CanAdd(Inventory inv, ItemDrop.ItemData item, int stack)
        {
            Player local = Player.m_localPlayer;
            bool coin = CoinPouch.Active(local) && CoinPouch.IsCoin(item) && inv == local.GetInventory();
            // Coins going into the local player's own inventory skip the room check.
            if (!coin && !inv.CanAddItem(item, stack)) return false;
            // Outside the "only known" mode, the answer is the game's check alone.
            if (!OnlyKnown || !Enabled || item == null || item.m_shared == null) return true;
            // coins count as known while the pouch holds some
            return inv.HaveItem(item.m_shared.m_name, false) || (coin && CoinPouch.Amount(local) > 0);
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class AutoPickupKeyPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo key = AccessTools.Method(typeof(ZInput), "GetButtonDown", new Type[] { typeof(string) });
            MethodInfo mine = AccessTools.Method(typeof(AutoPickupModes), "KeyPressed");
            int patched = 0;
            // The bound keeps code[i + 3] in range.
            for (int i = 0; i + 3 < code.Count; i++)
            {
                // the key check, or'ed with the gamepad check
                if (code[i].opcode == OpCodes.Ldstr && "AutoPickup".Equals(code[i].operand)
                    && code[i + 1].Calls(key) && code[i + 3].opcode == OpCodes.Or)
                {
                    // KeyPressed takes the or'ed press from the stack and leaves the value the
                    // game then acts on.
                    code.Insert(i + 4, new CodeInstruction(OpCodes.Call, mine)); // in front of the game's use of the press
                    patched++;
                    // Only the first match is changed.
                    break;
                }
            }
            if (patched != 1)
                Plugin.Warn("Auto pickup modes: the game's key code was not found; the key keeps working as in the game.");
            return code;
        }
    }

    [HarmonyPatch(typeof(Player), "AutoPickup")]
    internal static class AutoPickupFilterPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo pickup = AccessTools.Method(typeof(ItemDrop), "CanPickup", new Type[] { typeof(bool) });
            MethodInfo add = AccessTools.Method(typeof(Inventory), "CanAddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) });
            MethodInfo myPickup = AccessTools.Method(typeof(AutoPickupModes), "CanPickup");
            MethodInfo myAdd = AccessTools.Method(typeof(AutoPickupModes), "CanAdd");
            int a = 0, b = 0;
            for (int i = 0; i < code.Count; i++)
            {
                // The instance call becomes a static call. The receiver becomes the first
                // argument, matching the replacement methods' parameters.
                if (pickup != null && code[i].Calls(pickup)) { code[i].opcode = OpCodes.Call; code[i].operand = myPickup; a++; }
                else if (add != null && code[i].Calls(add)) { code[i].opcode = OpCodes.Call; code[i].operand = myAdd; b++; }
            }
            // One call of each is expected; a game update changing this must not go unnoticed.
            if (a != 1 || b != 1) Plugin.Warn("Auto pickup filters: unexpected game code (" + a + "/" + b + ").");
            return code;
        }
    }
}
