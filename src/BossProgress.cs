/*
 * Records which bosses the local player personally helped defeat in the current world. A
 * Character.OnDeath prefix calls CreditKill on the peer that owns the boss. It gathers players
 * flagged as attackers on the boss ZDO and players within 40 units, then sends each of them the
 * world defeat key through a routed RPC. OnCredit on the receiving peer stores it as a player
 * unique key that embeds the world UID, so credit from one world does not count in another.
 * HasCredit reads those keys back. Track must have registered a defeat key before credit for it is
 * sent or accepted.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Personal progress: boss credit is a private unique key on the player, tied to
    // the current world. Group progress lives in the unmodified world keys.
    internal static class BossProgress
    {
        /// <summary>
        /// Routed RPC name; the sender and the receiving handler must use the same string.
        /// </summary>
        internal const string RpcCredit = "Cynotix.UQ.BossCredit";
        /// <summary>
        /// Matched case-insensitively. Filled through Track, and it both filters which deaths send
        /// credit and which credits are accepted.
        /// </summary>
        internal static readonly HashSet<string> TrackedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Players within this range of a boss death are credited too.
        private const float NearbyRange = 40f;

        /// <summary>
        /// Reusable buffers, cleared at the start of each CreditKill.
        /// </summary>
        private static readonly List<Player> Nearby = new List<Player>();
        private static readonly HashSet<long> Targets = new HashSet<long>();

        // Keyed by the world defeat key; cleared whenever the world changes.
        private static readonly Dictionary<string, string> PersonalKeys = new Dictionary<string, string>();

        /// <summary>
        /// World UID that PersonalKeys was built for; it starts at 0, so the first real world
        /// resets the cache.
        /// </summary>
        private static long _personalWorld;

        internal static void Track(string[] defeatKeys)
        {
            for (int i = 0; i < defeatKeys.Length; i++) TrackedKeys.Add(defeatKeys[i]);
        }

        /// <summary>
        /// Returns 0 when there is no ZNet or the call throws, and callers treat 0 as no world.
        /// </summary>
        private static long CurrentWorld()
        {
            try { return ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L; }
            catch { return 0L; }
        }

        /// <summary>
        /// For example, in world 12345 the key "Abc" becomes "bossgate_12345_abc". The cache is
        /// emptied as soon as the world UID changes.
        /// </summary>
        private static string PersonalKey(string worldKey)
        {
            long world = CurrentWorld();
            if (world == 0L) return null; // no world session

            if (world != _personalWorld)
            {
                PersonalKeys.Clear();
                _personalWorld = world;
            }

            string key;
            if (!PersonalKeys.TryGetValue(worldKey, out key))
            {
                key = "bossgate_" + world + "_" + worldKey.ToLowerInvariant();
                PersonalKeys[worldKey] = key;
            }

            return key;
        }

        /// <summary>
        /// Any one of the boss's defeat keys is enough. With no local player or no world, this
        /// returns false.
        /// </summary>
        internal static bool HasCredit(BossInfo boss)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;

            for (int i = 0; i < boss.DefeatKeys.Length; i++)
            {
                string key = PersonalKey(boss.DefeatKeys[i]);
                if (key != null && player.HaveUniqueKey(key)) return true;
            }

            return false;
        }

        // Runs on the peer owning the boss ZNetView before vanilla sets the world key.
        internal static void CreditKill(Character character)
        {
            if (character == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;

            // Creatures with no defeat key, or with one that was never tracked, send nothing.
            string key = character.m_defeatSetGlobalKey;
            if (string.IsNullOrEmpty(key) || !TrackedKeys.Contains(key)) return;

            ZNetView view = character.GetComponent<ZNetView>();
            // Only the owning peer sends, so one death produces one round of credit messages.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            // Players recorded as attackers on the boss are credited.
            Targets.Clear();
            ZDO zdo = view.GetZDO();
            // The boss ZDO holds a bool per player name under the attackers prefix. Each listed
            // player with that flag set adds their UserID.
            string attackers = ZDOVars.s_attackers.ToString();
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                if (info.m_characterID.IsNone()) continue;
                if (zdo.GetBool(attackers + info.m_name, false)) Targets.Add(info.m_characterID.UserID);
            }

            // So are players standing nearby.
            Nearby.Clear();
            Player.GetPlayersInRange(character.transform.position, NearbyRange, Nearby);
            for (int i = 0; i < Nearby.Count; i++)
            {
                ZNetView pv = Nearby[i] != null ? Nearby[i].GetComponent<ZNetView>() : null;
                // A nearby player adds the owner id of their ZDO. The HashSet drops duplicates
                // when a player is found both ways.
                if (pv != null && pv.IsValid()) Targets.Add(pv.GetZDO().GetOwner());
            }

            foreach (long target in Targets)
            {
                // A target id of 0 is skipped.
                if (target == 0) continue;
                ZPackage pkg = new ZPackage();
                pkg.Write(key);
                ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcCredit, pkg);
            }
        }

        /// <summary>
        /// The receiving side. A key that is not tracked, or that arrives with no world session, is
        /// dropped.
        /// </summary>
        internal static void OnCredit(long sender, ZPackage pkg)
        {
            try
            {
                string key = pkg != null ? pkg.ReadString() : null;
                if (string.IsNullOrEmpty(key) || !TrackedKeys.Contains(key)) return;

                string personal = PersonalKey(key);
                if (personal == null) return;

                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    // No player spawned yet: queue the key for when one is.
                    if (ZNet.instance != null && !ZNet.instance.IsDedicated() &&
                        !Player.m_addUniqueKeyQueue.Contains(personal))
                        Player.m_addUniqueKeyQueue.Add(personal);
                    return;
                }

                // Adding only when missing keeps repeat credit from logging again.
                if (!player.HaveUniqueKey(personal))
                {
                    player.AddUniqueKey(personal);
                    Plugin.Log("Personal progress: credited with '" + key + "' in this world.");
                }
            }
            catch (Exception e)
            {
                Plugin.Warn("Boss credit: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class BossCreditPatch
    {
        /// <summary>
        /// As a prefix, this sends credit before the original OnDeath runs. A failure is logged and
        /// the death still goes ahead.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            try { BossProgress.CreditKill(__instance); }
            catch (Exception e) { Plugin.Warn("Boss credit: " + e.Message); }
        }
    }
}
