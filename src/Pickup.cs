using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // =====================================================================
    // Auto pickup modes. The game's auto pickup is all or nothing. This
    // adds a second mode - KNOWN only: an item is picked up only when the
    // inventory already holds an item of that name.
    //
    // The game's auto pickup key CYCLES: Off -> All -> Known -> Off.
    internal static class AutoPickupModes
    {
        private static readonly FieldInfo EnableField =
            AccessTools.Field(typeof(Player), "m_enableAutoPickup");

        private static bool Enabled =>
            Cfg.AutoPickupModes != null && Cfg.AutoPickupModes.Value;

        internal static bool OnlyKnown;

        // Receives the game's own key check from Player.Update. The pressed
        // check passes through unchanged when the feature is off.
        public static bool KeyPressed(bool pressed)
        {
            // With the feature off, OnlyKnown is cleared so a later switch-on does not start in
            // the known-only mode.
            if (!Enabled)
            {
                OnlyKnown = false;
                return pressed;
            }
            // The game's own toggle is always bypassed while the feature is on. Returning false
            // means the game never sees the press.
            if (!pressed || EnableField == null) return false;
            try
            {
                Player p = Player.m_localPlayer;
                bool on = (bool)EnableField.GetValue(null);
                string msg;
                // All moves to Known with the game flag still on. Known moves to Off, and Off
                // moves back to All.
                if (on && !OnlyKnown)
                {
                    OnlyKnown = true;
                    msg = "$hud_autopickup: " + Translation.T("ap_known");
                }
                else if (on)
                {
                    OnlyKnown = false;
                    EnableField.SetValue(null, false);
                    msg = "$hud_autopickup:$hud_off";
                }
                else
                {
                    OnlyKnown = false;
                    EnableField.SetValue(null, true);
                    msg = "$hud_autopickup:$hud_on";
                }
                if (p != null) p.Message(MessageHud.MessageType.TopLeft, msg);
            }
            catch (Exception e) { Plugin.Warn("Auto pickup mode: " + e.Message); }
            return false;
        }

        // Called from the two replaced call sites in Player.AutoPickup,
        // with the game's own original arguments. The original answer comes
        // first; wards and the known only mode can only narrow it.
        public static bool CanPickup(ItemDrop item, bool autoPickupDelay)
        {
            // The game's own answer is checked first. Wards can only narrow it.
            if (!item.CanPickup(autoPickupDelay)) return false;
            return !WardSystem.Active || WardSystem.LocalMayTake(item.transform.position, false);
        }

        public static bool CanAdd(Inventory inv, ItemDrop.ItemData item, int stack)
        {
            if (!inv.CanAddItem(item, stack)) return false;
            // Known-only narrows the result only when the mode is on and the item's shared data is
            // present. Otherwise the game's answer stands.
            if (!(OnlyKnown && Enabled && item != null) || item.m_shared == null) return true;
            // Matching is by item name, so quality and variant do not matter.
            return inv.HaveItem(item.m_shared.m_name, false);
        }
    }

    // Routes the game's auto pickup key check through AutoPickupModes.KeyPressed.
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class AutoPickupKeyPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo getButtonDown = AccessTools.Method(typeof(ZInput), "GetButtonDown", new Type[] { typeof(string) });
            MethodInfo keyPressed = AccessTools.Method(typeof(AutoPickupModes), "KeyPressed");
            int done = 0;
            // The bound keeps the three instructions after the match inside the list.
            for (int i = 0; i + 3 < code.Count; i++)
            {
                // ldstr "AutoPickup"; call bool ZInput::GetButtonDown(string); ...; or
                if (code[i].opcode != OpCodes.Ldstr || !"AutoPickup".Equals(code[i].operand)) continue;
                // The inserted call takes the combined pressed value left by the or and returns
                // the value the game then uses.
                if (!code[i + 1].Calls(getButtonDown) || code[i + 3].opcode != OpCodes.Or) continue;
                code.Insert(i + 4, new CodeInstruction(OpCodes.Call, keyPressed));
                done++;
                // Only the first match is patched.
                break;
            }
            if (done != 1)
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
            MethodInfo callPickup = AccessTools.Method(typeof(ItemDrop), "CanPickup", new Type[] { typeof(bool) });
            MethodInfo callAdd = AccessTools.Method(typeof(Inventory), "CanAddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) });
            MethodInfo owner = AccessTools.Method(typeof(AutoPickupModes), "CanPickup");
            MethodInfo canAdd = AccessTools.Method(typeof(AutoPickupModes), "CanAdd");
            int s1 = 0, s2 = 0;
            // Same stack, same arguments, only the callee is swapped: the
            // instance calls become static calls to the wrappers, which run
            // the original check first.
            for (int i = 0; i < code.Count; i++)
            {
                // Switching callvirt to call makes the instance the static wrapper's first
                // argument, so the stack needs no change.
                if (callPickup != null && code[i].Calls(callPickup)) { code[i].opcode = OpCodes.Call; code[i].operand = owner; s1++; }
                else if (callAdd != null && code[i].Calls(callAdd)) { code[i].opcode = OpCodes.Call; code[i].operand = canAdd; s2++; }
            }
            // A count other than one of each means the game method changed. Patched sites still
            // work.
            if (s1 != 1 || s2 != 1) Plugin.Warn("Auto pickup filters: unexpected game code (" + s1 + "/" + s2 + ").");
            return code;
        }
    }
}
