using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace UltimateQOL
{
    // Block tuning, patched into Humanoid.BlockAttack:
    //
    //   1) Parry window -- for the local player's character hit by a remote
    //      attacker, the parry window is widened by half the ping to the
    //      server (plus another half when the attacker is a player), capped at
    //      the configured number of ms.
    //
    //   2) Reliable block -- when enabled, the stagger result of a block is
    //      ignored for the local player's own character, so the game's stagger
    //      branch is skipped.
    internal static class BlockTuning
    {
        /// <summary>
        /// Seconds. Used whenever compensation does not apply, including on any exception.
        /// </summary>
        private const float VanillaWindow = 0.25f;  // the game's own parry window

        // Ping to the server, sampled at most every 2 s so the blocking code
        // stays cheap.
        private static float _pingAt;
        /// <summary>
        /// The first call always samples, because _pingAt starts at 0.
        /// </summary>
        private static int _pingMs;

        // ---- the parry window (patch point 1) ---------------------------------------

        // Replaces the literal 0.25f the game compares the block timer against
        // with the extended window.
        internal static float ParryWindow(Humanoid defender, Character attacker)
        {
            try
            {
                int cap = Cfg.ParryMaxExtraMs != null ? Cfg.ParryMaxExtraMs.Value : 0;
                if (cap <= 0 || defender == null || attacker == null) return VanillaWindow;
                // Compensation applies only when the local player is hit by a character owned
                // elsewhere.
                if (defender != Player.m_localPlayer || attacker == defender || attacker.IsOwner()) return VanillaWindow;
                int ping = ServerPing();
                if (ping <= 0) return VanillaWindow;

                // Ping 80 ms, player attacker: 40 + 40 = 80 ms. With a cap of 100 this gives 0.25
                // + 0.08 = 0.33 s; a creature would give 0.29 s.
                float extra = ping * 0.5f;        // your own RTT/2
                if (attacker.IsPlayer()) extra += ping * 0.5f;   // + their swing travelling to the server

                if (extra > cap) extra = cap;
                return VanillaWindow + extra / 1000f;
            }
            catch { return VanillaWindow; }
        }

        // ---- reliable block (patch point 2) -----------------------------------------

        // Stands in for the stagger flag: false for the local player's own
        // character when reliable block is on, otherwise the flag unchanged.
        internal static bool RejectOnStagger(bool staggered, Humanoid defender)
        {
            // A false flag stays false, so only a staggered result can be changed.
            if (!staggered) return false;   // keep the game's own "nothing to add" cases
            try
            {
                if (Cfg.BlockStaggerReliable != null && Cfg.BlockStaggerReliable.Value &&
                    defender != null && defender == Player.m_localPlayer && defender.IsOwner())
                    return false;
            }
            catch { }
            // Any other case, or a failure reading the config, keeps the game's stagger branch.
            return true;
        }

        private static int ServerPing()
        {
            float now = Time.unscaledTime;
            // Within two seconds the cached value is returned, including a cached 0.
            if (now < _pingAt) return _pingMs;
            _pingAt = now + 2f;
            _pingMs = 0;
            try
            {
                ZNet net = ZNet.instance;
                // On the server, or without a server peer, the ping counts as 0 and the window
                // stays vanilla.
                if (net == null || net.IsServer()) return 0;
                ZNetPeer peer = net.GetServerPeer();
                if (peer == null || peer.m_socket == null) return 0;
                float loss, jitter, localq, remoteq;
                int ping;
                peer.m_socket.GetConnectionQuality(out loss, out jitter, out ping, out localq, out remoteq);
                // A negative report is stored as 0.
                _pingMs = ping > 0 ? ping : 0;
            }
            catch { _pingMs = 0; }
            return _pingMs;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class BlockAttackPatch
    {
        // ---- both patch points live here, so the two never fight over the
        //      same transpiler.

        // 1) parry window: the ldc.r4 0.25 that follows  ldfld m_blockTimer
        //    becomes  ldarg.0 (the defender); ldarg.2 (the attacker); call
        //    BlockTuning.ParryWindow.  One time only; if the IL shape ever
        //    changes the window simply stays vanilla (patch point skipped).
        // 2) reliable block: the flag stored right after the only
        //    AddStaggerDamage call is tested by  ldloc <flag>; brtrue  with a
        //    target past the BlockDamage call; that test gets
        //    BlockTuning.RejectOnStagger(flag, this) in between.

        private static readonly MethodInfo AddStagger =
            AccessTools.Method(typeof(Character), "AddStaggerDamage");
        private static readonly MethodInfo BlockDamage =
            AccessTools.Method(typeof(HitData), "BlockDamage");
        private static readonly FieldInfo BlockTimer =
            AccessTools.Field(typeof(Humanoid), "m_blockTimer");
        private static readonly MethodInfo WindowM =
            AccessTools.Method(typeof(BlockTuning), "ParryWindow");
        private static readonly MethodInfo RejectM =
            AccessTools.Method(typeof(BlockTuning), "RejectOnStagger");

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            try
            {
                // Each patch has its own try, so a failure in one still lets the other apply to
                // the same list.
                if (!PatchWindow(code)) Plugin.Warn("Combat: the parry window was not found in this game version; parry lag compensation stays off.");
            }
            catch (Exception e) { Plugin.Warn("Combat: parry window patch failed: " + e.Message); }
            try
            {
                if (!PatchStagger(code)) Plugin.Warn("Combat: the stagger check was not found in this game version; reliable block stays off.");
            }
            catch (Exception e) { Plugin.Warn("Combat: reliable block patch failed: " + e.Message); }
            return code;
        }

        private static bool PatchWindow(List<CodeInstruction> code)
        {
            if (BlockTimer == null || WindowM == null) return false;
            for (int n = 0; n < code.Count; n++)
            {
                if (code[n].opcode != OpCodes.Ldfld || !Equals(code[n].operand, BlockTimer)) continue;
                for (int m = n + 1; m < code.Count; m++)
                {
                    // The constant must be within four instructions of the field load, so an
                    // unrelated 0.25 elsewhere is never touched.
                    if (m > n + 4) break;
                    if (code[m].opcode != OpCodes.Ldc_R4 || !(code[m].operand is float)) continue;
                    // Tolerance check instead of ==, so float representation of the literal does
                    // not matter.
                    if (Math.Abs((float)code[m].operand - 0.25f) > 0.0001f) continue;
                    // Rewriting the ldc in place keeps any labels on it pointing at the new first
                    // instruction. The call's float result replaces the constant on the stack.
                    code[m].opcode = OpCodes.Ldarg_0;
                    code[m].operand = null;
                    // Argument 2 of BlockAttack is the attacker; argument 1 is the hit data.
                    code.Insert(m + 1, new CodeInstruction(OpCodes.Ldarg_2, null));
                    code.Insert(m + 2, new CodeInstruction(OpCodes.Call, WindowM));
                    return true;
                }
            }
            return false;
        }

        private static bool PatchStagger(List<CodeInstruction> code)
        {
            if (AddStagger == null || BlockDamage == null || RejectM == null) return false;
            int calls = -1;
            int cons = -1;
            for (int i = 0; i < code.Count; i++)
            {
                if (IsCall(code[i], AddStagger))
                {
                    // The patch is skipped unless both calls appear exactly once, so the local and
                    // branch found below are not ambiguous.
                    if (calls >= 0) return false;   // more than one? do not guess
                    calls = i;
                    continue;
                }
                if (IsCall(code[i], BlockDamage))
                {
                    if (cons >= 0) return false;
                    cons = i;
                }
            }
            // At least three instructions must separate the calls: the flag store, the load and
            // the branch.
            if (calls < 0 || cons < calls + 3) return false;

            // The instruction right after the call must store the returned flag into a local.
            int local = LocalOf(code[calls + 1], false);   // the flag AddStaggerDamage returns
            if (local < 0) return false;

            // the test to extend, between AddStagger and BlockDamage:
            //     ldloc <flag>; brtrue <label after BlockDamage>
            for (int j = calls + 2; j + 1 < cons; j++)
            {
                if (LocalOf(code[j], true) != local) continue;
                if (code[j + 1].opcode != OpCodes.Brtrue && code[j + 1].opcode != OpCodes.Brtrue_S) continue;
                if (!(code[j + 1].operand is Label)) continue;
                // A missing label gives -1 and is skipped as well. Only a branch that jumps past
                // BlockDamage is patched.
                if (IndexOfLabel(code, (Label)code[j + 1].operand) <= cons) continue;   // must skip what comes AFTER

                // result = RejectOnStagger(staggered: flag, self)
                code.Insert(j + 1, new CodeInstruction(OpCodes.Call, RejectM));   // BlockTuning.RejectOnStagger
                // Both inserts use index j + 1, so this one lands before the call, giving ldloc
                // flag; ldarg.0; call; brtrue.
                code.Insert(j + 1, new CodeInstruction(OpCodes.Ldarg_0, null));   // self
                return true;
            }
            return false;
        }

        private static bool IsCall(CodeInstruction ci, MethodInfo m)
        {
            return (ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) && Equals(ci.operand, m);
        }

        private static int IndexOfLabel(List<CodeInstruction> code, Label label)
        {
            for (int n = 0; n < code.Count; n++)
                if (code[n].labels.Contains(label)) return n;
            // -1 means the label is not on any instruction.
            return -1;
        }

        // the int local a ldloc/stloc (short forms included) refers to, -1 if neither
        private static int LocalOf(CodeInstruction ci, bool load)
        {
            OpCode op = ci.opcode;
            if (op == (load ? OpCodes.Ldloc_0 : OpCodes.Stloc_0)) return 0;
            if (op == (load ? OpCodes.Ldloc_1 : OpCodes.Stloc_1)) return 1;
            if (op == (load ? OpCodes.Ldloc_2 : OpCodes.Stloc_2)) return 2;
            if (op == (load ? OpCodes.Ldloc_3 : OpCodes.Stloc_3)) return 3;
            if (op != (load ? OpCodes.Ldloc : OpCodes.Stloc) && op != (load ? OpCodes.Ldloc_S : OpCodes.Stloc_S)) return -1;
            // Operands may be a LocalBuilder or a raw index; the byte and short cases cover the
            // short forms.
            LocalBuilder lb = ci.operand as LocalBuilder;
            if (lb != null) return lb.LocalIndex;
            if (ci.operand is int) return (int)ci.operand;
            if (ci.operand is byte) return (byte)ci.operand;
            if (ci.operand is short) return (short)ci.operand;
            return -1;
        }
    }
}
