/*
 * Hooks character death so BossDespawn.OnDeath sees each dying character before the game's own
 * OnDeath runs.
 */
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
            // Errors are swallowed so they cannot abort the patched death handling.
            try { BossDespawn.OnDeath(__instance); } catch { }
        }
    }
}
