using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Parry window tuning with lag compensation, and a reliable-block option,
    // both applied inside Humanoid.BlockAttack.
    //
    // Parry window: the configured window replaces the vanilla 0.25s for players,
    // and for the local player facing a remotely owned attacker it is widened by
    // part of the server ping (half for creatures, full for players), capped by
    // Cfg.ParryMaxExtraMs.
    //
    // Reliable block: with Cfg.BlockStaggerReliable on, the local player's own
    // stagger check no longer takes its branch in BlockAttack.
    internal static class BlockTuning
    {
        private const float VanillaWindow = 0.25f;

        internal static float ParryWindow(Humanoid defender, Character attacker)
        {
            float window = VanillaWindow;
            try
            {
                // The configured window applies only to players; creatures keep 0.25 s. For
                // example, 300 ms gives 0.3 s.
                if (Cfg.ParryWindowMs != null && defender is Player) window = Cfg.ParryWindowMs.Value * 0.001f;
                int extra = Cfg.ParryMaxExtraMs != null ? Cfg.ParryMaxExtraMs.Value : 0;
                if (extra <= 0 || defender == null || attacker == null) return window;
                // Lag is added only when the local player defends against an attacker owned by
                // another machine.
                if (defender != Player.m_localPlayer || attacker == defender || attacker.IsOwner()) return window;
                int ping = ServerPing();
                if (ping <= 0) return window;
                // Half the ping for a creature attacker, the full ping for a player
                // attacker, capped by the configured maximum.
                float extraS = ping * 0.5f;
                if (attacker.IsPlayer()) extraS += ping * 0.5f;
                // For example, 80 ms ping gives 40 ms against a creature and 80 ms against a
                // player. With a cap of 60 the player case gives 0.25 + 0.06 = 0.31 s.
                if (extraS > extra) extraS = extra;
                return window + extraS / 1000f;
            }
            catch { return window; }
        }

        // Replaces the stagger flag at the patched branch: false (branch not taken)
        // when the reliable-block option is on and the defender is the local player
        // owning itself; otherwise the flag as it was.
        internal static bool RejectOnStagger(bool staggered, Humanoid defender)
        {
            // An unstaggered flag passes through unchanged.
            if (!staggered) return false;
            try
            {
                if (Cfg.BlockStaggerReliable != null && Cfg.BlockStaggerReliable.Value
                    && defender != null && defender == Player.m_localPlayer && defender.IsOwner()) return false;
            }
            catch { }
            // Also reached when the config read throws, so the original behaviour stays.
            return true;
        }

        // ---- server ping (client-side, read-only, sampled every 2s) -----------------

        private static float _pingAt;
        private static int _pingMs;

        private static int ServerPing()
        {
            float now = Time.unscaledTime;
            // The ping is sampled at most every 2 s; 0 means no usable ping.
            if (now < _pingAt) return _pingMs;
            _pingAt = now + 2f;
            _pingMs = 0;
            try
            {
                ZNet net = ZNet.instance;
                // The server has no server peer to measure.
                if (net == null || net.IsServer()) return 0;
                ZNetPeer peer = net.GetServerPeer();
                if (peer == null || peer.m_socket == null) return 0;
                peer.m_socket.GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
                _pingMs = ping > 0 ? ping : 0;
            }
            catch { _pingMs = 0; }
            return _pingMs;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class BlockAttackPatch
    {
        private static readonly MethodInfo AddStagger = GameAccess.FindMethod(typeof(Character), "AddStaggerDamage");
        private static readonly MethodInfo BlockDamage = GameAccess.FindMethod(typeof(HitData), "BlockDamage");
        private static readonly FieldInfo BlockTimer = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
        private static readonly MethodInfo WindowM = AccessTools.Method(typeof(BlockTuning), "ParryWindow");
        private static readonly MethodInfo RejectM = AccessTools.Method(typeof(BlockTuning), "RejectOnStagger");

        // Anything unexpected leaves the original code in place.
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            try
            {
                // Each patch edits the list on its own, so a failure in one does not stop the
                // other.
                if (!PatchWindow(code)) Plugin.Warn("Combat: the parry window was not found in this game version; parry lag compensation stays off.");
            }
            catch (Exception ex) { Plugin.Warn("Combat: parry window patch failed: " + ex.Message); }
            try
            {
                if (!PatchStagger(code)) Plugin.Warn("Combat: the stagger check was not found in this game version; reliable block stays off.");
            }
            catch (Exception ex) { Plugin.Warn("Combat: reliable block patch failed: " + ex.Message); }
            return code;
        }

        // ---- parry window: the m_blockTimer comparison ------------------------------

        private static bool PatchWindow(List<CodeInstruction> code)
        {
            if (BlockTimer == null || WindowM == null) return false;
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldfld || !Equals(code[i].operand, BlockTimer)) continue;
                for (int j = i + 1; j < code.Count && j <= i + 4; j++)
                {
                    if (code[j].opcode != OpCodes.Ldc_R4 || !(code[j].operand is float w)) continue;
                    // Only an ldc.r4 0.25 within four instructions after the m_blockTimer load is
                    // replaced.
                    if (Math.Abs(w - 0.25f) > 0.0001f) continue;   // someone else's timer comparison
                    // the window constant -> ParryWindow(this, attacker)
                    code[j].opcode = OpCodes.Ldarg_0; code[j].operand = null;
                    code.Insert(j + 1, new CodeInstruction(OpCodes.Ldarg_2));
                    code.Insert(j + 2, new CodeInstruction(OpCodes.Call, WindowM));
                    return true;
                }
            }
            return false;
        }

        // ---- reliable block: route the stagger flag through RejectOnStagger ----------

        // Between the single AddStaggerDamage call and the single BlockDamage call,
        // find the load of the local stored right after AddStaggerDamage that feeds
        // a forward brtrue past BlockDamage, and pass it through RejectOnStagger.
        private static bool PatchStagger(List<CodeInstruction> code)
        {
            if (AddStagger == null || BlockDamage == null || RejectM == null) return false;
            int staggerAt = -1, zeroAt = -1;
            for (int i = 0; i < code.Count; i++)
            {
                // A second call of either method aborts, leaving the code untouched.
                if (IsCall(code[i], AddStagger)) { if (staggerAt >= 0) return false; staggerAt = i; }
                else if (IsCall(code[i], BlockDamage)) { if (zeroAt >= 0) return false; zeroAt = i; }
            }
            if (staggerAt < 0 || zeroAt < staggerAt + 3) return false;
            // The stagger result must be stored by the instruction right after AddStaggerDamage.
            int stloc = LocalOf(code[staggerAt + 1], false);
            if (stloc < 0) return false;
            for (int i = staggerAt + 2; i + 1 < zeroAt; i++)
            {
                if (LocalOf(code[i], true) != stloc) continue;
                OpCode op = code[i + 1].opcode;
                // The taken edge must lead past the BlockDamage call.
                if ((op != OpCodes.Brtrue && op != OpCodes.Brtrue_S)
                    || !(code[i + 1].operand is Label skip) || IndexOfLabel(code, skip) <= zeroAt) continue;
                // ...; ldloc; brtrue  ->  ...; ldloc; ldarg.0; call RejectM; brtrue
                code.Insert(i + 1, new CodeInstruction(OpCodes.Call, RejectM));
                // Both inserts go at i + 1, so ldarg.0 ends up before the call: ldloc, ldarg.0,
                // call, brtrue.
                code.Insert(i + 1, new CodeInstruction(OpCodes.Ldarg_0));
                return true;
            }
            return false;
        }

        private static bool IsCall(CodeInstruction ci, MethodInfo m)
            => (ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) && Equals(ci.operand, m);

        private static int IndexOfLabel(List<CodeInstruction> code, Label label)
        {
            for (int i = 0; i < code.Count; i++) if (code[i].labels.Contains(label)) return i;
            return -1;
        }

        private static int LocalOf(CodeInstruction ci, bool load)
        {
            OpCode op = ci.opcode;
            // Short forms carry the index in the opcode itself; the general and _S forms carry it
            // in the operand.
            if (op == (load ? OpCodes.Ldloc_0 : OpCodes.Stloc_0)) return 0;
            if (op == (load ? OpCodes.Ldloc_1 : OpCodes.Stloc_1)) return 1;
            if (op == (load ? OpCodes.Ldloc_2 : OpCodes.Stloc_2)) return 2;
            if (op == (load ? OpCodes.Ldloc_3 : OpCodes.Stloc_3)) return 3;
            if (op != (load ? OpCodes.Ldloc : OpCodes.Stloc) && op != (load ? OpCodes.Ldloc_S : OpCodes.Stloc_S)) return -1;
            if (ci.operand is LocalBuilder lb) return lb.LocalIndex;
            if (ci.operand is int i) return i;
            if (ci.operand is byte b) return b;
            if (ci.operand is short s) return s;
            return -1;
        }
    }
}
