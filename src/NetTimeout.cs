using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// "Connection time limit": Valheim's RPC timeout, Jotunn's custom RPC timeout and the 30 second wait loops
    /// of other mods' configuration sending are raised to the chosen value.
    ///
    /// The fields are set by reflection; the wait loops of other mods get their literal 30 replaced by a call
    /// that returns the configured time.
    /// </summary>
    internal static class NetTimeout
    {
        private const float Vanilla = 30f;
        private static readonly FieldInfo RpcTimeout = AccessTools.Field(typeof(ZRpc), "m_timeout");
        /// <summary>
        /// -1 means we have not written the field.
        /// </summary>
        private static float _rpcApplied = -1f;
        private static float _jotunnApplied = -1f;
        private static bool _hooked;
        private static bool _othersDone;
        private static FieldInfo _jotunn;
        private static bool _jotunnLooked;

        /// <summary>The configured time limit, between 30 and 600 seconds.</summary>
        internal static float Seconds
        {
            // Never below the game's 30: 20 gives 30, 900 gives 600.
            get { return Cfg.NetTimeout == null ? Vanilla : Mathf.Clamp(Cfg.NetTimeout.Value, Vanilla, 600f); }
        }

        /// <summary>Follows configuration changes from now on.</summary>
        internal static void Initialize()
        {
            // ZNet.Awake runs at every network start; this keeps a single subscription.
            if (_hooked) return;
            _hooked = true;
            Cfg.Changed += Apply;
        }

        internal static void Apply()
        {
            float want = Seconds;
            try
            {
                if (RpcTimeout != null) _rpcApplied = Set(RpcTimeout, want, _rpcApplied);
                FieldInfo f = Jotunn();
                if (f != null) _jotunnApplied = Set(f, want, _jotunnApplied);
                // Runs at most once, and only when the limit is raised. The rewritten loops read
                // Seconds on every pass, so later changes still reach them.
                if (!_othersDone && want > Vanilla + 0.5f) Others();
            }
            catch (Exception ex) { Plugin.Warn("Connection time limit: " + ex.Message); }
        }

        /// <summary>Raise-only: the field is never lowered below what it holds.
        /// Back to 30 only from a value we wrote last time.</summary>
        private static float Set(FieldInfo f, float want, float applied)
        {
            float current = (float)f.GetValue(null);
            // Anything up to 30.5 counts as the game's value.
            if (want > Vanilla + 0.5f)
            {
                // A field already at or above the wanted value is not lowered. Our last written
                // value is kept.
                if (current < want) { f.SetValue(null, want); return want; }
                return applied;
            }
            // It is reset only while it still holds our own value, so a value written elsewhere
            // stays.
            if (applied > 0f && Mathf.Approximately(current, applied))
                f.SetValue(null, Vanilla);
            return -1f;
        }

        /// <summary>After the game changes the RPC timeout on its own, it is raised again to the chosen value.</summary>
        internal static void AfterGameChange()
        {
            float want = Seconds;
            if (want <= Vanilla + 0.5f || RpcTimeout == null) return;
            if ((float)RpcTimeout.GetValue(null) < want) { RpcTimeout.SetValue(null, want); _rpcApplied = want; }
        }

        private static FieldInfo Jotunn()
        {
            // The result is cached even when it is null, so a missing Jotunn is looked up only
            // once.
            if (_jotunnLooked) return _jotunn;
            _jotunnLooked = true;
            try
            {
                PluginInfo info;
                if (Chainloader.PluginInfos.TryGetValue("com.jotunn.jotunn", out info) && info != null && info.Instance != null)
                {
                    var t = info.Instance.GetType().Assembly.GetType("Jotunn.Entities.CustomRPC");
                    var f = t != null ? AccessTools.Field(t, "Timeout") : null;
                    // Anything other than a static float field is ignored.
                    if (f != null && f.IsStatic && f.FieldType == typeof(float)) _jotunn = f;
                }
            }
            catch { _jotunn = null; }
            return _jotunn;
        }

        private static void Others()
        {
            _othersDone = true;
            try
            {
                if (Chainloader.PluginInfos.ContainsKey("radamanto.TimeOutLimit"))
                    return; // that mod does this itself
                var h = new Harmony("Cynotix.UltimateQOL.Timeout");
                var fix = new HarmonyMethod(AccessTools.Method(typeof(NetTimeoutRewrite), "Transpiler"));
                // Our own assembly is marked as seen, so it is never patched.
                var seen = new HashSet<Assembly> { typeof(NetTimeout).Assembly };
                int n = 0;
                foreach (PluginInfo p in Chainloader.PluginInfos.Values)
                {
                    if (p == null || p.Instance == null || p.Metadata.GUID == "com.jotunn.jotunn") continue;
                    Assembly asm = p.Instance.GetType().Assembly;
                    if (!seen.Add(asm)) continue; // one plugin can carry several BepInPlugin classes
                    foreach (MethodInfo m in WaitMethods(asm))
                    {
                        if (!NetTimeoutRewrite.Matches(m)) continue;
                        // A method that fails to patch is skipped, and the others are still tried.
                        try { h.Patch(m, transpiler: fix); n++; } catch { }
                    }
                }
                // Jotunn is skipped here: its timeout field is set directly.
                if (n > 0) Plugin.Log("Connection time limit: the configuration sending of " + n + " other mod(s) follows it.");
            }
            catch (Exception ex) { Plugin.Warn("Connection time limit (other mods): " + ex.Message); }
        }

        /// <summary>The MoveNext of every nested class in the assembly whose name holds "waitForQueue".</summary>
        private static IEnumerable<MethodInfo> WaitMethods(Assembly asm)
        {
            Type[] all;
            try { all = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { all = e.Types; }
            catch { yield break; }
            for (int i = 0; i < all.Length; i++)
            {
                Type t = all[i];
                // Matching is case-sensitive, and only nested classes count.
                if (t == null || !t.IsNested || !t.IsClass || t.Name.IndexOf("waitForQueue", StringComparison.Ordinal) < 0) continue;
                MethodInfo m = null;
                try { m = t.GetMethod("MoveNext", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null); } catch { }
                if (m != null && m.ReturnType == typeof(bool)) yield return m;
            }
        }
    }

    internal static class NetTimeoutRewrite
    {
        private static readonly MethodInfo TimeGetter = AccessTools.PropertyGetter(typeof(Time), nameof(Time.time));
        private static readonly MethodInfo Limit = AccessTools.Method(typeof(NetTimeoutRewrite), nameof(ConfigLimit));
        public static float ConfigLimit() { return NetTimeout.Seconds; }

        /// <summary>The wait loop reads Time.time, loads the literal 30 and adds them.</summary>
        internal static bool Matches(MethodInfo m)
        {
            try { return Find(PatchProcessor.GetOriginalInstructions(m)) >= 0; }
            catch { return false; }
        }

        private static int Find(List<CodeInstruction> code)
        {
            // Three instructions are read from i, so i + 2 must stay in range.
            for (int i = 0; i + 2 < code.Count; i++)
            {
                if (!code[i].Calls(TimeGetter)) continue;
                if (code[i + 1].opcode != OpCodes.Ldc_R4 || !(code[i + 1].operand is float)) continue;
                // Only a literal of about 30 matches. A loop that uses another time is left alone.
                if (Math.Abs((float)code[i + 1].operand - 30f) > 0.01f) continue;
                if (code[i + 2].opcode != OpCodes.Add) continue;
                // The index of the literal, which the transpiler replaces.
                return i + 1;
            }
            return -1;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            int at = Find(code);
            // The call leaves a float on the stack just as the literal did, so the following Add
            // is unchanged. A method with no match is returned as it was.
            if (at >= 0 && Limit != null) { code[at].opcode = OpCodes.Call; code[at].operand = Limit; }
            return code;
        }
    }

    /// <summary>
    /// ZRpc.SetLongTimeout changes the RPC timeout field; afterwards it is raised again to the chosen value.
    /// AfterGameChange only raises, so a longer value set elsewhere is kept.
    /// </summary>
    [HarmonyPatch(typeof(ZRpc), nameof(ZRpc.SetLongTimeout))]
    internal static class NetTimeoutLongPatch
    {
        /// <summary>
        /// Failures are swallowed so SetLongTimeout still completes.
        /// </summary>
        private static void Postfix() { try { NetTimeout.AfterGameChange(); } catch { } }
    }

    /// <summary>At network start the option is hooked up and applied.</summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class NetTimeoutStartPatch
    {
        /// <summary>
        /// Initialize subscribes only once; Apply then sets the fields for this network start.
        /// </summary>
        private static void Postfix() { try { NetTimeout.Initialize(); NetTimeout.Apply(); } catch { } }
    }
}
