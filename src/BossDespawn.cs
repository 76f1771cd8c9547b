/*
 * Tracks bosses and has the server remove any that players have left alone for the configured
 * number of minutes. A Character Awake postfix queues bosses, and ClientStep arms each one a
 * second later on the peer that owns it. Arming writes the minutes onto the ZDO and hands them to
 * the server through Send, either directly or over a routed RPC. On the server, ServerStep checks
 * its Timer list about once a second and destroys any boss whose timer has run out. After a
 * session change it first waits 20 seconds, then Rescan rebuilds timers from the minutes stored on
 * boss ZDOs.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // The server owns a per-boss countdown stored on the boss's own ZDO; while any player is within
    // Radius of the boss the countdown renews, and once it runs out with nobody near, the server
    // destroys the boss. Countdowns found on bosses in the world are picked up again after a restart.
    internal static class BossDespawn
    {
        /// <summary>
        /// Name of the routed RPC that Send invokes on the server; OnRpc reads the ZDOID and int in
        /// the same order Send writes them.
        /// </summary>
        internal const string RpcName = "Cynotix.UQ.BossTimer";
        /// <summary>
        /// The stored int is both the armed flag (any value above zero) and the interval that
        /// Rescan restores after a restart.
        /// </summary>
        private const string Key = "Cynotix.UQ.BossDespawn"; // minutes the server must see nobody nearby
        private const float Radius = 300f;
        /// <summary>
        /// Only requests arriving through OnRpc are clamped to this; a server calling Send for
        /// itself passes its value straight to Apply.
        /// </summary>
        private const int BossDespawnTimerCap = 120;

        /// <summary>
        /// Interval is in seconds and Due is in ZNet time seconds; each renewal moves Due to now
        /// plus Interval.
        /// </summary>
        private sealed class Timer { public ZDOID Id; public double Interval; public double Due; }
        private static readonly List<Timer> Timers = new List<Timer>();
        /// <summary>
        /// Scratch list that the sweep fills during Rescan; it is emptied once the results are read
        /// or the search fails.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();
        /// <summary>
        /// The ZNet instance the timers belong to; when ServerStep sees a different instance, it
        /// treats that as a new session and resets all state.
        /// </summary>
        private static ZNet _session;
        private static bool _scanned;
        /// <summary>
        /// Time.time at which ServerStep next does work: 20 seconds after a session starts, then
        /// every second.
        /// </summary>
        private static float _nextStep;
        private static ZdoSweep _sweep;

        // Bosses seen in Awake, armed a second later.
        private struct Seen { internal Character C; internal float At; }
        private static readonly List<Seen> Appeared = new List<Seen>();

        internal static void OnAwake(Character c)
        {
            if (c == null || !c.IsBoss()) { return; }
            if (Cfg.BgDespawnMinutes == null || Cfg.BgDespawnMinutes.Value <= 0) { return; }
            // Arming waits one unscaled second; ClientStep handles the entry once that time
            // passes.
            Appeared.Add(new Seen { C = c, At = Time.unscaledTime + 1f });
        }

        internal static void ClientStep()
        {
            if (Appeared.Count == 0) { return; }
            float now = Time.unscaledTime;
            // Walks backwards so RemoveAt does not skip the entry that follows.
            for (int i = Appeared.Count - 1; i >= 0; i--)
            {
                Seen s = Appeared[i];
                // A destroyed character compares as null and is dropped at once instead of
                // waiting; Start then returns on the null.
                if (s.C != null && now < s.At) { continue; }
                Appeared.RemoveAt(i);
                // One failing boss is logged and the remaining entries are still processed.
                try { Start(s.C); } catch (System.Exception ex) { Plugin.Warn("Boss timer: " + ex.Message); }
            }
        }

        private static void Start(Character c)
        {
            if (c == null || c.IsDead()) { return; }
            int min = Cfg.BgDespawnMinutes != null ? Cfg.BgDespawnMinutes.Value : 0;
            // && binds tighter than ||, so this returns when min is zero or less, or when this
            // peer is not the authority and the server lacks the mod.
            if (min <= 0 || !ConfigSync.IsAuthority && !ConfigSync.ServerHasMod) { return; }
            ZNetView view = c.GetComponent<ZNetView>();
            // Only the owner arms, so one peer writes the key and sends the request.
            if (view == null || !view.IsValid() || !view.IsOwner()) { return; }
            ZDO zdo = view.GetZDO();
            // A boss that is already armed keeps its existing timer instead of being restarted.
            if (zdo.GetInt(Key, 0) > 0) { return; }   // already armed
            zdo.Set(Key, min);
            Send(zdo.m_uid, min);
        }

        internal static void OnDeath(Character c)
        {
            if (c == null || !c.IsBoss()) { return; }
            ZNetView view = c.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || zdo.GetInt(Key, 0) <= 0) { return; }
            // Sending zero minutes makes Apply drop the timer without adding a new one.
            Send(zdo.m_uid, 0);
        }

        private static void Send(ZDOID id, int minutes)
        {
            ZNet net = ZNet.instance;
            if (net == null) { return; }
            // A server, hosted or dedicated, applies the change locally without an RPC.
            if (net.IsServer()) { Apply(id, minutes); return; }
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) { return; }
            ZNetPeer server = net.GetServerPeer();
            if (server == null) { return; }
            ZPackage pkg = new ZPackage();
            pkg.Write(id);
            pkg.Write(minutes);
            rpc.InvokeRoutedRPC(server.m_uid, RpcName, pkg);
        }

        internal static void OnRpc(long sender, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || pkg == null) { return; }
            try
            {
                ZDOID id = pkg.ReadZDOID();
                int min = pkg.ReadInt();
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                // Ids that no longer resolve, or whose prefab is not a boss, are ignored.
                if (zdo == null || !IsBossZdo(zdo)) { return; }
                // A request for 500 minutes becomes 120; a negative request becomes 0, which
                // cancels.
                Apply(id, Mathf.Clamp(min, 0, BossDespawnTimerCap));
            }
            catch { }
        }

        private static void Apply(ZDOID id, int minutes)
        {
            // Removes any existing timer for this id, so a repeat request restarts the countdown
            // rather than adding a second one.
            for (int i = Timers.Count - 1; i >= 0; i--)
            {
                if (Timers[i].Id == id) { Timers.RemoveAt(i); }
            }
            if (minutes <= 0) { return; }
            double now = ZNet.instance.GetTimeSeconds();
            Plugin.Log("Abandoned boss timer started: " + minutes + " min (renewed while a player is within " + Radius + " m).");
            // For example, 30 minutes gives an Interval of 1800 seconds and a Due time 1800
            // seconds from now.
            Timers.Add(new Timer { Id = id, Interval = minutes * 60d, Due = now + minutes * 60d });
        }

        internal static void ServerStep()
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) { return; }
            if (!ReferenceEquals(net, _session))
            {
                _session = net;
                Timers.Clear();
                _scanned = false;
                _sweep = null;
                Found.Clear();
                // The first rescan runs 20 seconds after the session is seen.
                _nextStep = Time.time + 20f;
            }
            if (Time.time < _nextStep) { return; }
            // Rescan runs once per tick until it completes; timers are not checked until then.
            if (!_scanned) { Rescan(); return; }
            _nextStep = Time.time + 1f;
            if (Timers.Count == 0) { return; }
            double now = net.GetTimeSeconds();
            for (int i = Timers.Count - 1; i >= 0; i--)
            {
                Timer t = Timers[i];
                if (now < t.Due) { continue; }
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(t.Id) : null;
                // Timers whose ZDO is gone, invalid or no longer a boss are discarded.
                if (zdo == null || !zdo.IsValid() || !IsBossZdo(zdo)) { Timers.RemoveAt(i); continue; }
                // Renewal example: with an Interval of 1800 and a player near at now=5000, Due
                // becomes 6800.
                if (PlayerNear(zdo.GetPosition())) { t.Due = now + t.Interval; continue; }
                Timers.RemoveAt(i);
                try
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());   // take ownership before destroying it
                    ZDOMan.instance.DestroyZDO(zdo);
                    Plugin.Log("Abandoned boss removed (no player within " + Radius + " m when its timer ended).");
                }
                catch (System.Exception ex) { Plugin.Warn("Abandoned boss removal: " + ex.Message); }
            }
        }

        private static bool IsBossZdo(ZDO zdo)
        {
            // Identifies a boss by its prefab's Character.m_boss flag, not by anything stored on
            // the ZDO.
            if (zdo == null || ZNetScene.instance == null) { return false; }
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            Character c = prefab != null ? prefab.GetComponent<Character>() : null;
            return c != null && c.m_boss;
        }

        private static bool PlayerNear(Vector3 pos)
        {
            return PlayerNear(pos, Radius);
        }

        // Also used by MonsterDespawn with its own radius.
        internal static bool PlayerNear(Vector3 pos, float radius)
        {
            float r2 = radius * radius;
            Player local = Player.m_localPlayer;
            // The local player is checked separately because a host's own player is not among the
            // peers.
            if (local != null && (local.transform.position - pos).sqrMagnitude <= r2) { return true; }
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer p = peers[i];
                // Peers are compared by m_refPos using squared distances; a radius of 300 gives r2
                // = 90000.
                if (p == null || !p.IsReady()) { continue; }
                if ((p.m_refPos - pos).sqrMagnitude <= r2) { return true; }
            }
            return false;
        }

        private static void Rescan()
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene == null || ZDOMan.instance == null) { return; }
                // The first call builds the list of boss prefab names and starts the sweep; later
                // calls only continue it.
                if (_sweep == null)
                {
                    List<string> bosses = new List<string>();
                    for (int i = 0; i < scene.m_prefabs.Count; i++)
                    {
                        GameObject go = scene.m_prefabs[i];
                        if (go == null) { continue; }
                        Character c = go.GetComponent<Character>();
                        if (c != null && c.m_boss) { bosses.Add(go.name); }
                    }
                    // With no boss prefabs there is nothing to restore, so the search is marked
                    // done.
                    if (bosses.Count == 0) { _scanned = true; return; }
                    _sweep = new ZdoSweep();
                    _sweep.Begin(bosses);
                    Found.Clear();
                }
                // Step is given Found and 400; until it returns true, Rescan returns and resumes
                // on the next ServerStep tick.
                if (!_sweep.Step(Found, 400)) { return; }
                _scanned = true;
                _sweep = null;
                double now = ZNet.instance.GetTimeSeconds();
                for (int i = 0; i < Found.Count; i++)
                {
                    ZDO zdo = Found[i];
                    if (zdo == null || !zdo.IsValid()) { continue; }
                    int min = zdo.GetInt(Key, 0);
                    if (min <= 0) { continue; }
                    bool tracked = false;
                    // Skips bosses that already have a timer, for example one armed by an RPC
                    // while the sweep was running.
                    for (int t = 0; t < Timers.Count && !tracked; t++) { tracked = Timers[t].Id == zdo.m_uid; }
                    if (tracked) { continue; }
                    // A restored timer starts a full interval from now, not from its earlier Due
                    // time.
                    Timers.Add(new Timer { Id = zdo.m_uid, Interval = min * 60d, Due = now + min * 60d });
                }
                Found.Clear();
            }
            catch (System.Exception ex)
            {
                // A failed search is still marked done, so it is not retried on every tick.
                _scanned = true;
                _sweep = null;
                Found.Clear();
                Plugin.Warn("Abandoned boss search: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class BossDespawnAwakePatch
    {
        private static void Postfix(Character __instance)
        {
            // Exceptions are swallowed so that Character.Awake carries on even if arming fails.
            try { BossDespawn.OnAwake(__instance); } catch { }
        }
    }
}
