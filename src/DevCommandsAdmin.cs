using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>How developer-command access works on a server that runs this mod.
    ///
    /// 1. WHO. The Master (with the master auto switch), a trusted player, or anyone with the client-side
    ///    "All" switch who may edit the settings gets every command (Active).
    ///
    /// 2. WHICH. Anyone else who may edit the settings (Restricted) only gets the cheat commands the
    ///    Master has released in the allowed-commands list.</summary>
    internal static class DevCommandsAdmin
    {
        /// <summary>The command whose IsValid is being asked about, remembered for the cheats check that
        /// follows it.</summary>
        internal static string Checking;

        /// <summary>The text the released-commands set was last built from.</summary>
        static string _allowSource;

        internal static bool Active
        {
            get
            {
                // Checked before ZNet, since the master rule does its own session test.
                if (DevCommandsAuto.MasterRule) return true;
                ZNet z = ZNet.instance;
                if (z == null) return false;
                // Only a client takes this path. A host goes straight to the "All" switch below.
                if (!z.IsServer())
                {
                    if (!ConfigSync.ServerHasMod || !ConfigSync.LocalCanEdit) return false;
                    if (Management.LocalRole == MgRole.Master) return true;
                    if (Management.LocalTrusted) return true;
                }
                // A host's own game, and every client with edit rights, follows the client switch.
                if (Cfg.DevAllCommands == null || !Cfg.DevAllCommands.Value) return false;
                // A host also needs edit rights.
                return ConfigSync.LocalCanEdit;
            }
        }

        /// <summary>True for a client on a modded server who may edit settings but is neither the Master nor
        /// trusted, and has neither the master rule nor the "All" switch: only released commands apply.</summary>
        internal static bool Restricted
        {
            get
            {
                try
                {
                    if (UltimateQOL.DevCommandsAuto.MasterRule) return false;
                    if (Cfg.DevAllCommands != null && Cfg.DevAllCommands.Value) return false;
                    ZNet z = ZNet.instance;
                    if (z == null || z.IsServer()) return false;
                    if (!ConfigSync.ServerHasMod || !ConfigSync.LocalCanEdit) return false;
                    // Active and Restricted are never true together. Every way Active turns true
                    // (master rule, "All" switch, Master, trusted) makes this return false.
                    return Management.LocalRole != MgRole.Master && !Management.LocalTrusted;
                }
                catch { return false; }
            }
        }

        /// <summary>Whether the Master has released this command. The set is rebuilt whenever the config text
        /// changes, so a change from anywhere takes effect at once.</summary>
        internal static bool IsReleased(string command)
        {
            string src = Cfg.AdminAllowedCommands != null ? Cfg.AdminAllowedCommands.Value : "";
            // Ordinal, case-sensitive comparison. On the first call _allowSource is null, so the
            // set is always built once.
            if (!string.Equals(src, _allowSource, StringComparison.Ordinal))
            {
                _allowSource = src;
                Allowed.Clear();
                List<string> parts = CommandBlock.Parse(src);
                for (int i = 0; i < parts.Count; i++) Allowed.Add(parts[i]);
            }
            // An empty list releases nothing.
            return Allowed.Count > 0 && Allowed.Contains(CommandBlock.Clean(command));
        }

        /// <summary>True when at least one command is released.</summary>
        internal static bool HasReleased()
        {
            // The empty name only refreshes the set.
            IsReleased("");   // just to make sure the list is current
            return Allowed.Count > 0;
        }

        private static readonly System.Reflection.FieldInfo CheatFlag = AccessTools.Field(typeof(Terminal), "m_cheat");
        private static readonly HashSet<string> Allowed = new HashSet<string>(StringComparer.Ordinal);

        // The game's table of console commands.
        static readonly System.Reflection.FieldInfo CommandTable = AccessTools.Field(typeof(Terminal), "commands");

        /// <summary>Reads a member of a command row, as a field or as a property.</summary>
        private static object ReadMember(object o, string name)
        {
            if (o == null) return null;
            Type t = o.GetType();
            FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) return f.GetValue(o);
            PropertyInfo p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return p != null ? p.GetValue(o, null) : null;
        }

        private static bool Truthy(object v) { return v is bool && (bool)v; }

        /// <summary>Whether a command has to be released: cheat commands and server-only ones, unless the
        /// server accepts it as a remote command. False when the table has no such row or cannot be read.</summary>
        internal static bool NeedsRelease(string name)
        {
            try
            {
                // Only a static table can be read without a console instance.
                if (CommandTable == null || !CommandTable.IsStatic) return false;
                IDictionary tbl = CommandTable.GetValue(null) as IDictionary;
                if (tbl == null) return false;
                // A missing key yields null through the non-generic IDictionary indexer.
                object c = tbl[CommandBlock.Clean(name)];
                if (c == null) return false;
                // A command the server accepts remotely never needs releasing.
                if (Truthy(ReadMember(c, "RemoteCommand"))) return false;
                return Truthy(ReadMember(c, "IsCheat")) || Truthy(ReadMember(c, "OnlyServer"));
            }
            catch { return false; }
        }

        /// <summary>A typed accessor for the cheat flag when it is a static bool, otherwise null.</summary>
        private static AccessTools.FieldRef<bool> MakeCheatRef()
        {
            // Only a static bool gets the fast accessor. Anything else falls back to plain
            // reflection in CheatsTyped.
            try { return CheatFlag != null && CheatFlag.IsStatic && CheatFlag.FieldType == typeof(bool) ? AccessTools.StaticFieldRefAccess<bool>(CheatFlag) : null; }
            catch { return null; }
        }
        private static readonly AccessTools.FieldRef<bool> CheatStatic = MakeCheatRef();

        /// <summary>The game's own cheat flag: static, or on the console instance in older game code.</summary>
        internal static bool CheatsTyped()
        {
            try
            {
                if (CheatStatic != null) return CheatStatic();
                if (CheatFlag != null && CheatFlag.IsStatic && CheatFlag.FieldType == typeof(bool))
                    return (bool)CheatFlag.GetValue(null);
                // The instance form is read from the live console.
                if (CheatFlag != null && !CheatFlag.IsStatic && Console.instance != null) return (bool)CheatFlag.GetValue(Console.instance);
            }
            catch { }
            return false;
        }
    }

    /// <summary>The game's "are cheats enabled?" question. With the cheat flag on, it answers yes for an active
    /// account, and for a restricted one only for released commands (or, outside a command check, when any
    /// command is released). Only ever writes true, and only when the game itself said no.</summary>
    [HarmonyPatch(typeof(Terminal), "IsCheatsEnabled")]
    internal static class DevAllCheatsPatch
    {
        static void Postfix(ref bool __result)
        {
            // Only turns the game's "no" into "yes", never the other way.
            if (__result) return;
            try
            {
                // Nothing is granted while the game's own cheat flag is off.
                if (!DevCommandsAdmin.CheatsTyped()) return;
                if (DevCommandsAdmin.Active) { __result = true; return; }
                if (!DevCommandsAdmin.Restricted) return;
                // Set by the IsValid prefix, and only for a restricted account.
                string checking = DevCommandsAdmin.Checking;
                if (checking != null)
                {
                    if (DevCommandsAdmin.IsReleased(checking)) __result = true;   // that command, looking up the allow list
                }
                else if (DevCommandsAdmin.HasReleased()) __result = true;
            }
            catch { }
        }
    }

    /// <summary>Notes which command name is being validated, so the patch above can answer for that command,
    /// and validates released commands for a restricted account.</summary>
    [HarmonyPatch]
    internal static class DevAllValidPatch
    {
        static MethodBase Find()
        {
            Type t = typeof(Terminal).GetNestedType("ConsoleCommand", BindingFlags.NonPublic | BindingFlags.Public);
            if (t == null) return null;
            return AccessTools.Method(t, "IsValid");
        }
        static bool Prepare() { return Find() != null; }
        static MethodBase TargetMethod() { return Find(); }
        /// <summary>
        /// Records the name only when restricted. Otherwise it stays null, so the cheats patch
        /// falls back to HasReleased.
        /// </summary>
        static void Prefix(object __instance) { try { DevCommandsAdmin.Checking = DevCommandsAdmin.Restricted ? ((Terminal.ConsoleCommand)__instance).Command : null; } catch { DevCommandsAdmin.Checking = null; } }
        static void Postfix(object __instance, ref bool __result)
        {
            string asked = DevCommandsAdmin.Checking;
            // Cleared first, so a later cheats check outside IsValid never sees a stale name.
            DevCommandsAdmin.Checking = null;
            if (__result) return;
            try
            {
                if (!DevCommandsAdmin.CheatsTyped()) return;
                if (DevCommandsAdmin.Active) { __result = true; return; }
                if (asked != null && DevCommandsAdmin.IsReleased(asked)) __result = true;
            }
            catch { }
        }
        /// <summary>
        /// Clears the name even when IsValid throws. Returning the exception passes it on
        /// unchanged.
        /// </summary>
        static Exception Finalizer(Exception __exception) { DevCommandsAdmin.Checking = null; return __exception; }
    }

    /// <summary>Refuses, with a message, a command that needs releasing but is not on the released list for a
    /// restricted account.</summary>
    [HarmonyPatch(typeof(Terminal), "TryRunCommand")]
    internal static class DevNotReleasedRun
    {
        static bool Prefix(Terminal __instance, string text)
        {
            try
            {
                // For anyone not restricted, or with cheats off, the game alone decides.
                if (string.IsNullOrEmpty(text) || !DevCommandsAdmin.Restricted || !DevCommandsAdmin.CheatsTyped()) return true;
                // The first space-separated word. A leading space makes this empty.
                string first = text.Split(new char[] { ' ' })[0];
                // Released or not a command that needs it at all: let the command have its turn.
                if (DevCommandsAdmin.IsReleased(first) || !DevCommandsAdmin.NeedsRelease(first)) return true;
                if (__instance != null) __instance.AddString(Translation.T("dv_not_released", CommandBlock.Clean(first)));
                // After the message, false stops the game from running the command.
                return false;
            }
            catch { return true; }
        }
    }

    /// <summary>Turns the game's own cheat flag on automatically: on a local (non-dedicated) host when the
    /// local switch is on, and for the Master on a modded server when the master switch is on.</summary>
    internal static class DevCommandsAuto
    {
        static readonly FieldInfo CheatFlag = AccessTools.Field(typeof(Terminal), "m_cheat");
        static readonly MethodInfo UpdateList = AccessTools.Method(typeof(Terminal), "updateCommandList");

        // The ZNet the flag was last turned on for, so it is done once per session.
        static object _doneFor;
        static float _next;

        /// <summary>True for the Master on a modded server they do not host, with the master switch on.</summary>
        internal static bool MasterRule
        {
            get
            {
                try
                {
                    if (Cfg.DevAutoMaster == null || !Cfg.DevAutoMaster.Value) return false;
                    ZNet z = ZNet.instance;
                    // Only a client; a host uses the local switch instead.
                    if (z == null || z.IsServer() || !ConfigSync.ServerHasMod) return false;   // host's own game is the 'Local only' pref, not this one
                    return Management.LocalRole == MgRole.Master;
                }
                catch { return false; }
            }
        }

        static bool Wanted(ZNet z)
        {
            if (z.IsServer()) return !z.IsDedicated() && Cfg.DevAutoLocal != null && Cfg.DevAutoLocal.Value;
            return MasterRule;
        }

        /// <summary>Called from the local player's update, at most once a second; turns the cheat flag on once
        /// per ZNet session when it is wanted and refreshes the console's command list.</summary>
        internal static void Tick()
        {
            // At most once a second, and unscaled so pausing does not stop it.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;
            ZNet z = ZNet.instance;
            // The same ZNet object means the same session. The object cast compares references,
            // bypassing Unity's == operator.
            if (z == null || _doneFor == (object)z) return;
            if (!Wanted(z)) return;
            // Marked done before trying, so a failure is not retried every second in the same
            // session.
            _doneFor = z;
            try
            {
                if (CheatFlag == null || !CheatFlag.IsStatic || CheatFlag.FieldType != typeof(bool)) return;
                // An already-set flag is left alone, and the list is not refreshed.
                if ((bool)CheatFlag.GetValue(null)) return;
                CheatFlag.SetValue(null, true);
                Console c = Console.instance;
                // Refreshing lets the console's command list show the commands that just became
                // available.
                if (c != null && UpdateList != null) { try { UpdateList.Invoke(c, null); } catch { } }
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class DevAutoTickPatch
    {
        static void Postfix(Player __instance)
        {
            // Update runs for every player; only the local one drives the tick.
            try { if (__instance == Player.m_localPlayer) DevCommandsAuto.Tick(); }
            catch { }
        }
    }
}
