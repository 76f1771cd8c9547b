using BepInEx;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// The "dev commands for everyone" rule in one place: the cheat checks are widened only while the synced
    /// setting is on, the world is hosted here or on a server with the mod, and this client may edit the config.
    /// </summary>
    internal static class DevCommandsAdmin
    {
        /// <summary>The permission check may be relaxed: the config allows it, the game is a server we can reach,
        /// and this client has the right to edit the config there.</summary>
        internal static bool Active
        {
            get
            {
                if (Cfg.DevAllCommands == null || !Cfg.DevAllCommands.Value) return false;
                ZNet net = ZNet.instance;
                if (net == null) return false;               // not in a world: nothing can be relaxed
                // A client on a server without the mod gets no relaxation, because its own config
                // cannot be enforced there.
                if (!net.IsServer() && !ConfigSync.ServerHasMod) return false; // a server without the mod
                return ConfigSync.LocalCanEdit;              // same admin rights as the config
            }
        }

        // "cheat" typed on its own flips this flag.
        static readonly FieldInfo CheatFlag = AccessTools.Field(typeof(Terminal), "m_cheat");

        internal static bool CheatsTyped()
        {
            try
            {
                // The flag may be static or per instance depending on the game version; both are
                // handled.
                if (CheatFlag != null && CheatFlag.IsStatic && CheatFlag.FieldType == typeof(bool))
                    return (bool)CheatFlag.GetValue(null);
                if (CheatFlag != null && !CheatFlag.IsStatic && Console.instance != null)
                    return (bool)CheatFlag.GetValue(Console.instance);
            }
            catch { }
            // Without a readable flag, cheats are treated as not typed.
            return false;
        }
    }

    /// <summary>
    /// Reports cheats as enabled while the relaxation is active and "cheat" has been typed.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "IsCheatsEnabled")]
    static class DevAllCheatsPatch
    {
        static void Postfix(ref bool __result)
        {
            // A result that is already true is never turned to false.
            if (__result) return;     // already allowed
            try
            {
                if (DevCommandsAdmin.Active && DevCommandsAdmin.CheatsTyped()) __result = true;
            }
            catch { }
        }
    }

    /// <summary>
    /// Treats a console command as valid while the relaxation is active and "cheat" has been typed.
    /// </summary>
    [HarmonyPatch]
    static class DevAllValidPatch
    {
        static MethodBase Find()
        {
            // Nested class of Terminal, reached reflectively.
            Type t = typeof(Terminal).GetNestedType("ConsoleCommand", BindingFlags.NonPublic | BindingFlags.Public);
            // Prepare runs the same lookup, so when the type is missing the patch is skipped
            // instead of failing.
            return t != null ? AccessTools.Method(t, "IsValid") : null;
        }

        static bool Prepare()
        {
            return Find() != null;
        }

        static MethodBase TargetMethod() { return Find(); }

        static void Postfix(ref bool __result)
        {
            // The patch can only widen validity; commands the game already accepts are untouched.
            if (__result) return;
            try
            {
                // Both conditions must hold: admin rights under the synced setting, and "cheat"
                // typed by this client.
                if (DevCommandsAdmin.Active && DevCommandsAdmin.CheatsTyped()) __result = true;
            }
            catch { }
        }
    }
}
