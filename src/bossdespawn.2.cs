using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Abandoned bosses: once the option is on, a boss that appears starts a timer on the server. When it
    /// ends and no player is within 300 m, the boss is removed; otherwise another round starts. Runs only
    /// where this machine is the authority or the server has the mod. The timer length is kept in the
    /// boss's ZDO, so the server picks it up again with one scan after a restart.
    /// </summary>
    internal static class BossDespawn
    {
        /// <summary>
        /// Routed RPC that carries a boss's ZDOID and its timer minutes to the server; zero minutes
        /// stops that boss's timer.
        /// </summary>
        internal const string RpcName = "Cynotix.UQ.BossTimer";
        /// <summary>
        /// ZDO key that holds the timer length in minutes; a value above zero marks a boss whose
        /// timer has started.
        /// </summary>
        private const string Key = "Cynotix.UQ.BossDespawn";
        // Despawn happens only when no player is within this distance of the boss.
        private const float Radius = 300f;
        /// <summary>
        /// Interval is the round length in seconds; Due is the server time at which the current
        /// round ends.
        /// </summary>
        private sealed class Timer { internal ZDOID Id; internal double Interval; internal double Due; }
        private static readonly List<Timer> Timers = new List<Timer>();
        private struct Seen { internal Character C; internal float At; }
        /// <summary>
        /// Bosses seen in Awake and waiting for their timer to start.
        /// </summary>
        private static readonly List<Seen> Appeared = new List<Seen>();
        private static ZNet _session;
        private static bool _scanned;
        private static float _nextStep;

        // Every boss that awakes is queued; its timer is started a second later.
        internal static void OnAwake(Character c)
        {
            if (c == null || !c.IsBoss()) return;
            if (Cfg.BgDespawnMinutes == null || Cfg.BgDespawnMinutes.Value <= 0) return;
            // The one second delay gives the ZNetView time to become valid and owned before Start
            // reads the ZDO.
            Appeared.Add(new Seen { C = c, At = Time.unscaledTime + 1f });
        }

        internal static void ClientStep()
        {
            if (Appeared.Count == 0) return;
            float now = Time.unscaledTime;
            // Walks backwards so RemoveAt does not skip the next entry. A destroyed boss (null) is
            // dropped right away, not kept until its delay passes.
            for (int i = Appeared.Count - 1; i >= 0; i--)
            {
                Seen s = Appeared[i];
                if (s.C != null && now < s.At) continue;
                Appeared.RemoveAt(i);
                try { Start(s.C); }
                catch (Exception e) { Plugin.Warn("Boss timer: " + e.Message); }
            }
        }

        private static void Start(Character c)
        {
            if (c == null || c.IsDead()) return;
            int minutes = Cfg.BgDespawnMinutes != null ? Cfg.BgDespawnMinutes.Value : 0;
            // Checked again at start time, because the option or the sync state can change during
            // the one second delay.
            if (minutes <= 0 || (!ConfigSync.IsAuthority && !ConfigSync.ServerHasMod)) return;
            ZNetView nv = c.GetComponent<ZNetView>();
            // Only the owner writes the key, so a boss seen by several clients is started once.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            ZDO zdo = nv.GetZDO();
            // Started already: a timer may have been running when the world saved, and writing again
            // would reset it to the full length on every reload.
            if (zdo.GetInt(Key, 0) > 0) return;
            zdo.Set(Key, minutes);
            Send(zdo.m_uid, minutes);
        }

        // A dead boss stops its timer.
        internal static void OnDeath(Character c)
        {
            if (c == null || !c.IsBoss()) return;
            ZNetView nv = c.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // A boss whose timer never started has nothing to stop, so no RPC is sent.
            if (zdo == null || zdo.GetInt(Key, 0) <= 0) return;
            Send(zdo.m_uid, 0);
        }

        private static void Send(ZDOID id, int minutes)
        {
            ZNet net = ZNet.instance;
            if (net == null) return;
            // On a host or dedicated server the timer is applied locally; clients route it to the
            // server peer.
            if (net.IsServer())
            {
                Apply(id, minutes);
                return;
            }
            if (ZRoutedRpc.instance == null) return;
            ZNetPeer server = net.GetServerPeer();
            if (server == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(minutes);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcName, pkg);
        }

        internal static void OnRpc(long sender, ZPackage pkg)
        {
            var net = ZNet.instance;
            // Only the server keeps timers. A malformed package is dropped silently by the catch
            // below.
            if (net == null || !net.IsServer() || pkg == null) return;
            try
            {
                ZDOID id = pkg.ReadZDOID();
                int m = pkg.ReadInt();
                // Clamped to 0..120 minutes, so a client cannot set a negative or very long round.
                Apply(id, Mathf.Clamp(m, 0, 120));
            }
            catch { }
        }

        private static void Apply(ZDOID id, int minutes)
        {
            // Any existing timer for this id is replaced, so repeated sends never leave duplicate
            // entries. With zero minutes the removal alone stops the timer.
            for (int i = Timers.Count - 1; i >= 0; i--)
                if (Timers[i].Id == id) Timers.RemoveAt(i);
            if (minutes <= 0) return;
            double now = ZNet.instance.GetTimeSeconds();
            Plugin.Log("Abandoned boss timer started: " + minutes + " min (renewed while a player is within " + Radius + " m).");
            // Example: 30 minutes gives an Interval of 1800 s and a Due of now + 1800.
            Timers.Add(new Timer { Id = id, Interval = minutes * 60d, Due = now + minutes * 60d });
        }

        internal static void ServerStep()
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return;

            // A new ZNet instance means a new session. Timers from the old session are dropped,
            // and the first step waits 20 s so the world can load before the scan.
            if (!ReferenceEquals(net, _session))
            {
                _session = net;
                Timers.Clear();
                _scanned = false;
                _nextStep = Time.time + 20f;
            }

            if (Time.time < _nextStep) return;
            // After the warm-up, timers are checked once per second.
            _nextStep = Time.time + 1f;

            // On a dedicated server the loaded boss has no in-session timer, so pick it up with one scan.
            if (!_scanned)
            {
                _scanned = true;
                Rescan();
            }
            if (Timers.Count == 0) return;

            double now = net.GetTimeSeconds();
            for (int i = Timers.Count - 1; i >= 0; i--)
            {
                Timer t = Timers[i];
                if (now < t.Due) continue;

                // The entry is dropped if the ZDO is gone, lost its key, or is no longer a boss
                // prefab.
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(t.Id) : null;
                // Only a boss whose own ZDO carries a started timer is ever removed.
                if (zdo == null || !zdo.IsValid() || zdo.GetInt(Key, 0) <= 0 || !IsBossZdo(zdo)) { Timers.RemoveAt(i); continue; }

                // Someone nearby: the boss has not been abandoned, so another round starts before it goes.
                if (PlayerNear(zdo.GetPosition())) { t.Due = now + t.Interval; continue; }

                Timers.RemoveAt(i);
                try
                {
                    // The server takes ownership before destroying the ZDO.
                    zdo.SetOwner(ZDOMan.GetSessionID());
                    ZDOMan.instance.DestroyZDO(zdo);
                    Plugin.Log("Abandoned boss removed (no player within " + Radius + " m when its timer ended).");
                }
                catch (Exception e) { Plugin.Warn("Abandoned boss removal: " + e.Message); }
            }
        }

        /// <summary>
        /// Reads the boss flag from the prefab, because the ZDO may have no loaded Character
        /// instance.
        /// </summary>
        private static bool IsBossZdo(ZDO zdo)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(zdo.GetPrefab()) : null;
            Character ch = prefab != null ? prefab.GetComponent<Character>() : null;
            return ch != null && ch.m_boss;
        }

        private static bool PlayerNear(Vector3 pos)
        {
            // Compares squared distances to avoid a square root: 300 m gives 90000.
            float maxSq = Radius * Radius;
            Player p = Player.m_localPlayer;
            // A host's own player is not in the peer list, so it is checked on its own.
            if (p != null && (p.transform.position - pos).sqrMagnitude <= maxSq) return true;
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer q = peers[i];
                // m_refPos is the position the peer reports to the server.
                if (q != null && q.IsReady() && (q.m_refPos - pos).sqrMagnitude <= maxSq) return true;
            }
            return false;
        }

        // The world's bosses, found by prefab and checked for the Boss flag.
        private static void Rescan()
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                ZDOMan zdoman = ZDOMan.instance;
                if (scene == null || zdoman == null) return;

                var all = new List<ZDO>();
                double now = ZNet.instance.GetTimeSeconds();

                // Boss prefabs, by the Character's own flag.
                var bossHashes = new List<string>();
                for (int i = 0; i < scene.m_prefabs.Count; i++)
                {
                    GameObject prefab = scene.m_prefabs[i];
                    if (prefab == null) continue;
                    Character ch = prefab.GetComponent<Character>();
                    if (ch != null && ch.m_boss) bossHashes.Add(prefab.name);
                }
                if (bossHashes.Count == 0) return;

                var sweep = new ZdoSweep();
                sweep.Begin(bossHashes);
                sweep.All(all);

                for (int a = 0; a < all.Count; a++)
                {
                    int m = all[a].GetInt(Key, 0);
                    if (m <= 0) continue;
                    bool tracked = false;
                    // A boss that already has a timer keeps its Due; only untracked ones get a
                    // fresh full round.
                    for (int i = 0; i < Timers.Count && !tracked; i++) tracked = Timers[i].Id == all[a].m_uid;
                    if (!tracked) Timers.Add(new Timer { Id = all[a].m_uid, Interval = m * 60d, Due = now + m * 60d });
                }
            }
            catch (Exception e) { Plugin.Warn("Abandoned boss search: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class BossDespawnAwakePatch
    {
        private static void Postfix(Character __instance)
        {
            try { BossDespawn.OnAwake(__instance); }
            catch { }
        }
    }
}
