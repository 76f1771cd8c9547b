/*
 * Makes sanctuary wards stop working while a living boss is near. The server gathers boss objects,
 * first by searching the world's objects over several frames and then from client reports. Every 3
 * seconds it sends their positions and prefab names to itself and to each ready peer. Each client
 * keeps that list for 10 seconds and, each half second, marks enabled sanctuary wards within reach
 * of a boss as broken for a set time, with messages on breaking and on restoring. A
 * Character.Awake postfix queues bosses seen locally and reports them to the server one second
 * later. ServerStep runs on the server and ClientStep on each client; both share the static lists
 * below.
 */
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Linq;
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    internal static class SanctuaryBreak
    {
        /// <summary>
        /// RPC names for a client's boss report and for the server's boss list. Range is the
        /// horizontal distance added to a ward's bounding size.
        /// </summary>
        internal const string RpcSeen = "Cynotix.UQ.BossSeen";
        internal const string RpcBosses = "Cynotix.UQ.BossPos";
        internal const float Range = 200f;
        private const float SendEvery = 3f;

        private const float Expire = 10f;

        /// <summary>
        /// Seconds a ward stays broken after it was last found near a boss. Each check while the
        /// boss is still near pushes this time forward.
        /// </summary>
        private const float Return = 10f;

        private struct BossPos
        {
            internal Vector3 Pos;
            internal string Prefab;
        }

        /// <summary>
        /// Bosses is the server's list of known boss object IDs. BossPrefabs holds stable hashes of
        /// the prefab names whose Character has m_boss set.
        /// </summary>
        private static readonly List<ZDOID> Bosses = new List<ZDOID>();
        private static readonly HashSet<int> BossPrefabs = new HashSet<int>();
        /// <summary>
        /// These are reused buffers, cleared before each use.
        /// </summary>
        private static readonly List<ZDO> Found = new List<ZDO>();
        private static readonly List<Vector3> SendPos = new List<Vector3>(4);
        private static readonly List<string> SendName = new List<string>(4);
        private static readonly List<BossPos> Known = new List<BossPos>(4);
        /// <summary>
        /// Client-side state keyed by ward: the time the break ends, and the boss prefab that
        /// caused it.
        /// </summary>
        private static readonly Dictionary<WardState, float> BrokenUntil = new Dictionary<WardState, float>();
        private static readonly Dictionary<WardState, string> BrokenBy = new Dictionary<WardState, string>();
        private static readonly List<WardState> Gone = new List<WardState>();
        private static readonly List<Seen> Appeared = new List<Seen>();
        /// <summary>
        /// A different ZNet instance means a new session, so the server state is reset.
        /// </summary>
        private static ZNet _session;
        private static bool _scanned;
        private static bool _announced;
        private static ZdoSweep _sweep;
        private static float _next;
        private static float _knownUntil;
        private static float _nextCheck;

        private static bool On { get { return WardSystem.SanctuaryOn; } }

        /// <summary>
        /// The set is built once. It stays empty, and is retried on the next call, if no scene
        /// exists yet.
        /// </summary>
        private static void KnowBossPrefabs()
        {
            if (BossPrefabs.Count > 0 || ZNetScene.instance == null) return;
            List<GameObject> prefabs = ZNetScene.instance.m_prefabs;
            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject prefab = prefabs[i];
                Character creature = prefab != null ? prefab.GetComponent<Character>() : null;
                if (creature != null && creature.m_boss)
                    BossPrefabs.Add(prefab.name.GetStableHashCode());
            }
        }

        internal static void ServerStep()
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            if (!ReferenceEquals(net, _session))
            {
                _session = net;
                Bosses.Clear();
                _scanned = false;
                _sweep = null;
                _announced = false;
                // The first search waits 20 seconds into the session.
                _next = Time.time + 20f;
            }
            // When the feature is off, an empty list is sent once so clients clear their list.
            // That call sets _announced to false, so later steps stay silent.
            if (!On)
            {
                if (Bosses.Count > 0 || _announced)
                {
                    Bosses.Clear();
                    // Tell the now-empty list so every player's cached bubbles stop going red at once.
                    Announce();
                }
                _scanned = false;
                _sweep = null;
                return;
            }
            if (Time.time < _next) return;
            if (!_scanned)
            {
                // An unfinished search resumes every 0.05 seconds until it completes.
                if (!Scan())
                {
                    _next = Time.time + 0.05f;
                    return;
                }
                _scanned = true;
            }
            // With no bosses and nothing sent yet, the server rechecks each second without
            // sending. Add pulls _next forward when a boss appears.
            if (Bosses.Count == 0 && !_announced)
            {
                _next = Time.time + 1f;
                return;
            }
            _next = Time.time + SendEvery;
            Announce();
        }

        // The world's boss objects are searched over several frames.
        private static bool Scan()
        {
            try
            {
                KnowBossPrefabs();
                if (_sweep == null)
                {
                    List<string> names = new List<string>();
                    List<GameObject> prefabs = ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : null;
                    if (prefabs != null)
                        for (int i = 0; i < prefabs.Count; i++)
                            if (prefabs[i] != null && BossPrefabs.Contains(prefabs[i].name.GetStableHashCode()))
                                names.Add(prefabs[i].name);
                    // With no boss prefabs at all, the search counts as finished with nothing
                    // found.
                    if (names.Count == 0) return true;
                    _sweep = new ZdoSweep();
                    _sweep.Begin(names);
                    Found.Clear();
                }
                // The sweep is advanced with a limit of 400. While it returns false, the search
                // continues on a later call.
                if (!_sweep.Step(Found, 400)) return false;
                for (int i = 0; i < Found.Count; i++)
                    Add(Found[i].m_uid);
                Found.Clear();
                _sweep = null;
                if (Bosses.Count > 0)
                    Plugin.Log("Sanctuaries: " + Bosses.Count + " living boss(es) found in the world.");
                return true;
            }
            catch (Exception ex)
            {
                // An error ends the search as if it had finished, so it is not retried every step.
                Plugin.Warn("Sanctuary boss search: " + ex.Message);
                _sweep = null;
                return true;
            }
        }

        private static void Add(ZDOID id)
        {
            if (id == ZDOID.None || Bosses.Contains(id)) return;
            Bosses.Add(id);
            // A newly added boss makes the next ServerStep send the list at once.
            _next = Mathf.Min(_next, Time.time);
        }

        /// <summary>
        /// A client's report is only accepted when the ID resolves to a valid object whose prefab
        /// is in BossPrefabs.
        /// </summary>
        internal static void OnSeen(long sender, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || pkg == null || !On) return;
            try
            {
                ZDOID id = pkg.ReadZDOID();
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                if (zdo == null || !zdo.IsValid()) return;
                KnowBossPrefabs();
                if (!BossPrefabs.Contains(zdo.GetPrefab())) return;
                Add(id);
            }
            catch { }
        }

        private static void Announce()
        {
            SendPos.Clear();
            SendName.Clear();
            ZDOMan zdos = ZDOMan.instance;
            // The loop walks backward so that RemoveAt does not shift entries still to be visited.
            // Bosses whose object is gone are dropped here.
            for (int i = Bosses.Count - 1; i >= 0; i--)
            {
                ZDO zdo = zdos != null ? zdos.GetZDO(Bosses[i]) : null;
                if (zdo == null || !zdo.IsValid())
                {
                    Bosses.RemoveAt(i);
                    continue;
                }
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
                SendPos.Add(zdo.GetPosition());
                SendName.Add(prefab != null ? prefab.name : "");
            }
            // An empty list is sent once after a non-empty one, so clients clear their list, and
            // not again.
            if (SendPos.Count == 0 && !_announced) return;
            _announced = SendPos.Count > 0;
            ZPackage pkg = new ZPackage();
            pkg.Write(SendPos.Count);
            for (int i = 0; i < SendPos.Count; i++)
            {
                pkg.Write(SendPos[i]);
                pkg.Write(SendName[i]);
            }
            // The package is rewound and handed straight to OnBosses, so the host gets the same
            // list as its peers.
            pkg.SetPos(0);
            OnBosses(ZNet.GetUID(), pkg);
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int i = 0; i < peers.Count; i++)
                if (peers[i] != null && peers[i].IsReady())
                    ZRoutedRpc.instance.InvokeRoutedRPC(peers[i].m_uid, RpcBosses, new ZPackage(pkg.GetArray()));
        }

        internal static void OnBosses(long sender, ZPackage pkg)
        {
            if (pkg == null || !ServerAuth.FromServer(sender)) return;
            try
            {
                // The count is limited to 0–64 entries, and a read failure leaves whatever was
                // read so far.
                int count = Mathf.Clamp(pkg.ReadInt(), 0, 64);
                Known.Clear();
                for (int i = 0; i < count; i++)
                {
                    Vector3 pos = pkg.ReadVector3();
                    string prefab = pkg.ReadString();
                    Known.Add(new BossPos { Pos = pos, Prefab = prefab ?? "" });
                }
                // The list is valid for 10 seconds while the server sends every 3. Resetting
                // _nextCheck makes the next ClientStep act at once.
                _knownUntil = Time.unscaledTime + 10f;
                _nextCheck = 0f;
            }
            catch { }
        }

        /// <summary>
        /// Uses horizontal distance only, ignoring height. With Range 200 and bounding 30, the
        /// reach is 230, so the squared limit is 52900. A boss at dx 200, dz 100 gives 50000, so it
        /// counts as near.
        /// </summary>
        internal static bool BossNear(Vector3 center, float bounding)
        {
            if (Known.Count == 0 || Time.unscaledTime > _knownUntil) return false;
            float reach = Range + bounding;
            float expires = reach * reach;
            for (int i = 0; i < Known.Count; i++)
            {
                float dx = Known[i].Pos.x - center.x;
                float dz = Known[i].Pos.z - center.z;
                if (dx * dx + dz * dz <= expires) return true;
            }
            return false;
        }

        internal static bool Broken(WardState ws)
        {
            if (ws == null || BrokenUntil.Count == 0) return false;
            float until;
            return BrokenUntil.TryGetValue(ws, out until) && Time.unscaledTime < until;
        }

        internal static string BrokenByName(WardState ws)
        {
            string prefab;
            return ws != null && BrokenBy.TryGetValue(ws, out prefab) ? BossName(prefab) : "?";
        }

        /// <summary>
        /// Returns the boss's localized name, or else the prefab name, or else "?".
        /// </summary>
        private static string BossName(string prefab)
        {
            try
            {
                GameObject go = ZNetScene.instance != null && !string.IsNullOrEmpty(prefab) ? ZNetScene.instance.GetPrefab(prefab) : null;
                Character c = go != null ? go.GetComponent<Character>() : null;
                if (c != null) return GameAccess.Localize(c.m_name);
            }
            catch { }
            return string.IsNullOrEmpty(prefab) ? "?" : prefab;
        }

        internal static void ClientStep()
        {
            SeenStep();
            if (Known.Count == 0 && BrokenUntil.Count == 0) return;
            float now = Time.unscaledTime;
            if (now < _nextCheck) return;
            _nextCheck = now + 0.5f;
            // A stale list is dropped, so broken wards restore once their Return time passes.
            if (Known.Count > 0 && now > _knownUntil) Known.Clear();
            bool on = On;
            Player local = Player.m_localPlayer;
            List<WardState> all = WardSystem.All;
            if (on && Known.Count > 0)
            for (int i = 0; i < all.Count; i++)
            {
                WardState ws = all[i];
                if (ws == null) continue;
                string boss = Near(ws);
                if (boss == null || !IsSanctuaryBase(ws)) continue;
                // The break time is refreshed on every pass while a boss is near. The message
                // shows only when a ward changes from intact to broken with the local player
                // inside it.
                bool was = Broken(ws);
                BrokenUntil[ws] = now + Return;
                BrokenBy[ws] = boss;
                if (!was && local != null && ws.Contains(local.transform.position, 0f))
                    GameAccess.Center(Translation.T("wd_broken_msg", BossName(boss)));
            }
            Gone.Clear();
            // Expired entries are collected first because a dictionary cannot be changed while it
            // is enumerated. When the feature is off, every entry expires.
            foreach (KeyValuePair<WardState, float> kv in BrokenUntil)
                if (kv.Key == null || now >= kv.Value || !on) Gone.Add(kv.Key);
            for (int i = 0; i < Gone.Count; i++)
            {
                WardState ws = Gone[i];
                BrokenUntil.Remove(ws);
                BrokenBy.Remove(ws);
                // The restore message shows only for a ward that is still an enabled sanctuary
                // with the local player inside it.
                if (on && ws != null && IsSanctuaryBase(ws) && local != null && ws.Contains(local.transform.position, 0f))
                    GameAccess.Center(Translation.T("wd_broken_restore"));
            }
        }

        // Only an enabled ward marked as a sanctuary counts.
        private static bool IsSanctuaryBase(WardState w)
        {
            try
            {
                ZDO zdo = w.NView != null && w.NView.IsValid() ? w.NView.GetZDO() : null;
                return zdo != null && WardSystem.IsEnabled(w) && zdo.GetBool(WardSystem.SanctHash, false);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the prefab of the first boss in reach, or null when none is.
        /// </summary>
        private static string Near(WardState w)
        {
            Vector3 center = w.Center;
            float reach = Range + w.Bounding;
            float expires = reach * reach;
            for (int i = 0; i < Known.Count; i++)
            {
                float dx = Known[i].Pos.x - center.x;
                float dz = Known[i].Pos.z - center.z;
                if (dx * dx + dz * dz <= expires) return Known[i].Prefab;
            }
            return null;
        }

        /// <summary>
        /// C is the boss character and At is the unscaled time at which it is reported.
        /// </summary>
        private struct Seen { internal Character C; internal float At; }

        internal static void OnAwake(Character c)
        {
            if (c == null || !c.IsBoss()) return;
            // The report is deferred by one second of unscaled time.
            Appeared.Add(new Seen { C = c, At = Time.unscaledTime + 1f });
        }

        private static void SeenStep()
        {
            if (Appeared.Count == 0) return;
            float now = Time.unscaledTime;
            for (int i = Appeared.Count - 1; i >= 0; i--)
            {
                Seen s = Appeared[i];
                // Entries wait until they are due, but a destroyed character is removed at once,
                // and Tell then ignores it.
                if (s.C != null && now < s.At) continue;
                Appeared.RemoveAt(i);
                try { Tell(s.C); } catch { }
            }
        }

        private static void Tell(Character c)
        {
            if (c == null || c.IsDead() || !On) return;
            // Reports go out only when ConfigSync says this instance is the authority or the
            // server has the mod.
            if (!ConfigSync.IsAuthority && !ConfigSync.ServerHasMod) return;
            ZNetView view = c.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(view.GetZDO().m_uid);
            ServerAuth.ToServer(RpcSeen, pkg, OnSeen);
        }
    }

    /// <summary>
    /// Any exception from the hook is swallowed so that Character.Awake always completes.
    /// </summary>
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class SanctuaryBossAwakePatch
    {
        private static void Postfix(Character __instance)
        {
            try { SanctuaryBreak.OnAwake(__instance); } catch { }
        }
    }
}
