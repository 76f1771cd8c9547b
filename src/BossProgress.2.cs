/*
 * Grants each player their own record of boss defeats. When a tracked boss dies, CreditKill runs
 * on the client that owns the boss's network object. It builds a set of targets from the boss's
 * attacker flags and from players within range, then sends each target a routed RPC carrying the
 * defeat key. OnCredit on the receiving client turns that key into a unique key for the current
 * world, or queues it if no player exists yet, and HasCredit reads the same keys back. Track must
 * fill TrackedKeys first, because both sides drop any key that is not in it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace UltimateQOL
{
    // Personal boss progress. When a tracked boss dies, the owner of its object
    // sends a credit to every player recorded as an attacker and every player
    // within range; each of them stores a unique key for this world.
    internal static class BossProgress
    {
        internal const string RpcCredit = "Cynotix.UQ.BossCredit";
        /// <summary>
        /// Radius in world units passed to Player.GetPlayersInRange; players this close get credit
        /// even without an attacker flag.
        /// </summary>
        private const float NearbyRange = 40f;

        // Every defeat key a defined boss writes; credits for other keys are ignored.
        internal static readonly HashSet<string> TrackedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Adding a key twice is harmless because the set ignores duplicates and compares keys
        /// without regard to case.
        /// </summary>
        internal static void Track(string[] defeatKeys)
        {
            foreach (string k in defeatKeys) TrackedKeys.Add(k);
        }

        // ---- the player's own credit list ----

        private static long _personalWorld;
        /// <summary>
        /// Cache from defeat key to personal key name, valid only for _personalWorld; PersonalKey
        /// empties it when the world UID changes.
        /// </summary>
        private static readonly Dictionary<string, string> PersonalKeys = new Dictionary<string, string>();

        /// <summary>
        /// Returns 0 when there is no network instance or the lookup throws; PersonalKey treats 0
        /// as no world and returns null.
        /// </summary>
        private static long CurrentWorld()
        {
            try { return ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L; }
            catch { return 0L; }
        }

        // One key name per world. The world UID is already part of it, so the
        // player's saved list does not need a world-keyed map of its own.
        private static string PersonalKey(string worldKey)
        {
            long world = CurrentWorld();
            if (world == 0) return null;
            if (world != _personalWorld) { PersonalKeys.Clear(); _personalWorld = world; }
            string name;
            if (!PersonalKeys.TryGetValue(worldKey, out name))
            {
                // Example: world 123 and key "Defeated_Eikthyr" give
                // "bossgate_123_defeated_eikthyr", so case variants of one key end up as the same
                // unique key.
                name = "bossgate_" + world + "_" + worldKey.ToLowerInvariant();
                PersonalKeys[worldKey] = name;
            }
            return name;
        }

        internal static bool HasCredit(BossInfo boss)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            // Any one of the boss's defeat keys counts; outside a world every key is null, so the
            // result is false.
            for (int i = 0; i < boss.DefeatKeys.Length; i++)
            {
                string key = PersonalKey(boss.DefeatKeys[i]);
                if (key != null && player.HaveUniqueKey(key)) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------- crediting

        private static readonly List<Player> Nearby = new List<Player>();
        private static readonly HashSet<long> Targets = new HashSet<long>();

        // Run by the owner of the dying boss: the players its ZDO records as
        // attackers and the players around it each get one credit message.
        internal static void CreditKill(Character character)
        {
            if (character == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;
            string key = character.m_defeatSetGlobalKey;
            if (string.IsNullOrEmpty(key) || !TrackedKeys.Contains(key)) return;
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner()) return;

            // Targets is a set, so a player who is both an attacker and nearby gets a single
            // message.
            Targets.Clear();
            ZDO zdo = view.GetZDO();
            // The boss ZDO stores one boolean per attacker, named by this prefix followed by the
            // player's name.
            string attacker = ZDOVars.s_attackers.ToString();
            foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
            {
                if (player.m_characterID.IsNone()) continue;
                // Players without a character are skipped; for attackers the user part of the
                // character ID is the RPC target.
                if (zdo.GetBool(attacker + player.m_name, false)) Targets.Add(player.m_characterID.UserID);
            }

            Nearby.Clear();
            Player.GetPlayersInRange(character.transform.position, NearbyRange, Nearby);
            for (int i = 0; i < Nearby.Count; i++)
            {
                ZNetView nv = Nearby[i] != null ? Nearby[i].GetComponent<ZNetView>() : null;
                // For nearby players, the owner of their ZDO is added as the target.
                if (nv != null && nv.IsValid()) Targets.Add(nv.GetZDO().GetOwner());
            }

            foreach (long uid in Targets)
            {
                // A target of 0 would reach every client, so it is skipped.
                if (uid == 0) continue;
                ZPackage pkg = new ZPackage();
                pkg.Write(key);
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcCredit, new object[] { pkg });
            }
        }

        // The receiving player's client writes the personal key into its own
        // unique keys, or queues it while the player is not there yet.
        internal static void OnCredit(long sender, ZPackage pkg)
        {
            try
            {
                string key = pkg != null ? pkg.ReadString() : null;
                // Rejects keys that no defined boss writes, so a message can only grant credit for
                // the listed bosses.
                if (string.IsNullOrEmpty(key) || !TrackedKeys.Contains(key)) return;
                string personal = PersonalKey(key);
                if (personal == null) return;

                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    // Still loading in: queue the key until the player exists.
                    if (ZNet.instance != null && !ZNet.instance.IsDedicated()
                        && !Player.m_addUniqueKeyQueue.Contains(personal)) Player.m_addUniqueKeyQueue.Add(personal);
                    return;
                }
                // The check comes first so a repeated credit neither adds the key again nor logs
                // again.
                if (!player.HaveUniqueKey(personal))
                {
                    player.AddUniqueKey(personal);
                    Plugin.Log("Personal progress: credited with '" + key + "' in this world.");
                }
            }
            catch (Exception e) { Plugin.Warn("Boss credit: " + e.Message); }
        }

    }
}
