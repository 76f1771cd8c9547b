using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class BossDespawnDeathPatch {
        private static void Prefix(Character __instance) {
            // Any exception from BossDespawn.OnDeath is swallowed, so a failure there never stops
            // the original OnDeath from running. As a Prefix returning void, it always lets the
            // original method run afterwards.
            try { BossDespawn.OnDeath(__instance); } catch { }
        }
    }

    /// <summary>
    /// Strings start empty rather than null, so readers need no null checks.
    /// </summary>
    internal sealed class MgEntry { internal int Role; internal string Id = ""; internal string Name = ""; internal string Extra = ""; }
    internal sealed class MgData {
        internal int Role; internal bool AdminManage; internal string ServerName = "";
        /// <summary>
        /// Lists are readonly and never replaced; fill or clear them in place.
        /// </summary>
        internal readonly List<MgEntry> Online = new List<MgEntry>();
        internal readonly List<MgEntry> Whitelist = new List<MgEntry>();
        internal readonly List<MgEntry> Admins = new List<MgEntry>();
        internal readonly List<MgEntry> Moderators = new List<MgEntry>();
        internal readonly List<MgEntry> Banned = new List<MgEntry>();
        internal readonly List<MgEntry> Recent = new List<MgEntry>();
        internal readonly List<string> Log = new List<string>();
        internal readonly List<MgEntry> Mods = new List<MgEntry>();
        internal readonly List<MgEntry> Patchers = new List<MgEntry>();
    }
}
