using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    // A living boss near a sanctuary breaks it: its field does not run while the boss is there.
    //
    // The server looks once at startup and then tells the clients every few seconds where the bosses are. A boss that appears
    // afterwards is reported to the server by the client that sees it. A base stops counting a few seconds after the boss is gone.
    internal static class SanctuaryBreak
    {
        // What arrived from whom.
        internal const string RpcSeen = "Cynotix.UQ.BossSeen";		// client    -> server : "this of mine went on into the world"
        internal const string RpcBosses = "Cynotix.UQ.BossPos";	// server    -> clients: the boss positions

        internal const float Range = 200f;

        static readonly List<ZDOID> Bosses = new List<ZDOID>();
        static readonly HashSet<int> BossPrefabs = new HashSet<int>();	// remembered: prefabs still ground for one are told too
        static readonly List<ZDO> Found = new List<ZDO>();

        static ZNet _session;
        static bool _scanned;
        static bool _announced;
        static ZdoSweep _sweep;

        static float _next;
        const float SendEvery = 3f;

        static bool On { get { return WardSystem.SanctuaryOn; } }

        // ---- what the boss is: every boss prefab in the game, learnt once -------------------------------------------------------
        static void KnowBossPrefabs()
        {
            if (BossPrefabs.Count > 0 || ZNetScene.instance == null) return;
            List<GameObject> all = ZNetScene.instance.m_prefabs;
            for (int i = 0; i < all.Count; i++)
            {
                GameObject g = all[i];
                Character c = g != null ? g.GetComponent<Character>() : null;
                if (c != null && c.m_boss) BossPrefabs.Add(g.name.GetStableHashCode());
            }
        }

        // ---- server: look once, then tell every few seconds ---------------------------------------------------------------------
        internal static void ServerStep()
        {
            ZNet zn = ZNet.instance;
            if (zn == null || !zn.IsServer()) return;
            if (!ReferenceEquals(zn, _session)) { _session = zn; Bosses.Clear(); _scanned = false; _sweep = null; _announced = false; _next = Time.time + 20f; }
            if (!On) { if (Bosses.Count > 0 || _announced) { Bosses.Clear(); Announce(); } _scanned = false; _sweep = null; return; }
            if (Time.time < _next) return;
            if (!_scanned)
            {
                if (!Scan()) { _next = Time.time + 0.05f; return; }
                _scanned = true;
            }
            // Worth looking for again, in case one has come since; and saying again is what spares a client that was disconnected then.
            if (Bosses.Count == 0 && !_announced) { _next = Time.time + 1f; return; }
            _next = Time.time + SendEvery;
            Announce();
        }

        // One pass over the world's records, a few hundred at a time, spread over several frames.
        static bool Scan()
        {
            try
            {
                KnowBossPrefabs();
                if (_sweep == null)
                {
                    List<string> wanted = new List<string>();
                    List<GameObject> all = ZNetScene.instance != null ? ZNetScene.instance.m_prefabs : null;
                    if (all != null) for (int i = 0; i < all.Count; i++) if (all[i] != null && BossPrefabs.Contains(all[i].name.GetStableHashCode())) wanted.Add(all[i].name);
                    if (wanted.Count == 0) return true;
                    _sweep = new ZdoSweep();
                    _sweep.Begin(wanted);
                    Found.Clear();
                }
                if (!_sweep.Step(Found, 400)) return false;
                for (int i = 0; i < Found.Count; i++) Add(Found[i].m_uid);
                Found.Clear();
                _sweep = null;
                if (Bosses.Count > 0) Plugin.Log("Sanctuaries: " + Bosses.Count + " living boss(es) found in the world.");
                return true;
            }
            catch (System.Exception e) { Plugin.Warn("Sanctuary boss search: " + e.Message); _sweep = null; return true; }
        }

        static void Add(ZDOID id)
        {
            if (id == ZDOID.None || Bosses.Contains(id)) return;
            Bosses.Add(id); _next = Mathf.Min(_next, Time.time);
        }

        // ---- a boss that appeared since the last look ---------------------------------------------------------------------------
        internal static void OnSeen(long sender, ZPackage pkg)
        {
            ZNet zn = ZNet.instance;
            if (zn == null || !zn.IsServer() || pkg == null || !On) return;
            try
            {
                ZDOID id = pkg.ReadZDOID();
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                if (z == null || !z.IsValid()) return;
                KnowBossPrefabs();
                if (!BossPrefabs.Contains(z.GetPrefab())) return;		// only the named bosses move this
                Add(id);
            }
            catch { }
        }

        // ---- what the world says about where they are ---------------------------------------------------------------------------
        static readonly List<Vector3> SendPos = new List<Vector3>(4);
        static readonly List<string> SendName = new List<string>(4);

        static void Announce()
        {
            SendPos.Clear(); SendName.Clear();
            ZDOMan zdo = ZDOMan.instance;
            for (int i = Bosses.Count - 1; i >= 0; i--)
            {
                ZDO z = zdo != null ? zdo.GetZDO(Bosses[i]) : null;
                if (z == null || !z.IsValid()) { Bosses.RemoveAt(i); continue; }
                GameObject g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(z.GetPrefab()) : null;
                SendPos.Add(z.GetPosition());
                SendName.Add(g != null ? g.name : "");
            }
            if (SendPos.Count == 0 && !_announced) return;		// nothing this install can tell, and nothing to take back either
            _announced = SendPos.Count > 0;
            ZPackage pkg = new ZPackage();
            pkg.Write(SendPos.Count);
            for (int i = 0; i < SendPos.Count; i++)
            {
                pkg.Write(SendPos[i]);
                pkg.Write(SendName[i]);
            }
            pkg.SetPos(0);

            // The host keeps the list for itself too; every ready peer gets its own copy.
            OnBosses(ZNet.GetUID(), pkg);
            if (ZRoutedRpc.instance == null || ZNet.instance == null) return;
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            for (int p = 0; p < peers.Count; p++)
            {
                if (peers[p] == null || !peers[p].IsReady()) continue;
                ZPackage one = new ZPackage(pkg.GetArray());
                ZRoutedRpc.instance.InvokeRoutedRPC(peers[p].m_uid, RpcBosses, new object[] { one });
            }
        }

        // ---- client: remember them, and notice a sanctuary with one nearby ------------------------------------------------------
        struct BossPos { internal Vector3 Pos; internal string Prefab; }
        static readonly List<BossPos> Known = new List<BossPos>(4);
        static float _knownUntil, _nextCheck;

        internal static void OnBosses(long sender, ZPackage pkg)
        {
            if (pkg == null || !ServerAuth.FromServer(sender)) return;
            try
            {
                int n = Mathf.Clamp(pkg.ReadInt(), 0, 64);
                Known.Clear();
                for (int i = 0; i < n; i++)
                {
                    Vector3 pos = pkg.ReadVector3(); string prefab = pkg.ReadString();
                    Known.Add(new BossPos { Pos = pos, Prefab = prefab ?? "" });
                }
                _knownUntil = Time.unscaledTime + Expire; _nextCheck = 0f;
            }
            catch { }
        }

        const float Expire = 10f;		// the replies keep coming while they are wanted; anything longer silent is no longer there
        internal static bool BossNear(Vector3 center, float bounding)
        {
            if (Known.Count == 0 || Time.unscaledTime > _knownUntil) return false;
            float r = Range + bounding, r2 = r * r;
            for (int i = 0; i < Known.Count; i++)
            {
                float dx = Known[i].Pos.x - center.x, dz = Known[i].Pos.z - center.z;
                if (dx * dx + dz * dz <= r2) return true;
            }
            return false;
        }

        // A base stays broken for these few seconds after a boss was last seen near it.
        const float Return = 10f;
        static readonly Dictionary<WardState, float> BrokenUntil = new Dictionary<WardState, float>();
        static readonly Dictionary<WardState, string> BrokenBy = new Dictionary<WardState, string>();

        internal static bool Broken(WardState ws) { return ws != null && BrokenUntil.Count > 0 && BrokenUntil.TryGetValue(ws, out float until) && Time.unscaledTime < until; }
        internal static string BrokenByName(WardState ws)
        {
            return ws != null && BrokenBy.TryGetValue(ws, out string p) ? BossName(p) : "?";
        }

        static string BossName(string prefab)
        {
            try
            {
                GameObject g = ZNetScene.instance != null && !string.IsNullOrEmpty(prefab) ? ZNetScene.instance.GetPrefab(prefab) : null;
                Character c = g != null ? g.GetComponent<Character>() : null;
                if (c != null) return GameAccess.Localize(c.m_name);
            }
            catch { }
            return string.IsNullOrEmpty(prefab) ? "?" : prefab;
        }

        static readonly List<WardState> Gone = new List<WardState>();
        internal static void ClientStep()
        {
            SeenStep();
            if (Known.Count == 0 && BrokenUntil.Count == 0) return;
            float now = Time.unscaledTime;
            if (now < _nextCheck) return;
            _nextCheck = now + 0.5f;
            if (Known.Count > 0 && now > _knownUntil) Known.Clear();
            bool on = On;
            Player you = Player.m_localPlayer;
            List<WardState> all = WardSystem.All;
            if (on && Known.Count > 0) for (int i = 0; i < all.Count; i++)
            {
                WardState ws = all[i];
                if (ws == null) continue;
                string by = Near(ws);
                if (by == null || !IsSanctuaryBase(ws)) continue;
                bool was = Broken(ws);
                BrokenUntil[ws] = now + Return;
                BrokenBy[ws] = by;
                if (!was && you != null && ws.Contains(you.transform.position, 0f)) GameAccess.Center(Translation.T("wd_broken_msg", BossName(by)));
            }
            Gone.Clear();
            foreach (var kv in BrokenUntil) if (kv.Key == null || now >= kv.Value || !on) Gone.Add(kv.Key);
            for (int i = 0; i < Gone.Count; i++)
            {
                WardState ws = Gone[i];
                BrokenUntil.Remove(ws); BrokenBy.Remove(ws);
                if (on && ws != null && IsSanctuaryBase(ws) && you != null && ws.Contains(you.transform.position, 0f)) GameAccess.Center(Translation.T("wd_back_msg"));
            }
        }

        static bool IsSanctuaryBase(WardState w)
        {
            try
            {
                ZDO z = w.NView != null && w.NView.IsValid() ? w.NView.GetZDO() : null;
                return z != null && WardSystem.IsEnabled(w) && z.GetBool(WardSystem.SanctHash);
            }
            catch { return false; }
        }

        static string Near(WardState w)
        {
            Vector3 c = w.Center;
            float r = Range + w.Bounding, r2 = r * r;
            for (int i = 0; i < Known.Count; i++)
            {
                float dx = Known[i].Pos.x - c.x, dz = Known[i].Pos.z - c.z;
                if (dx * dx + dz * dz <= r2) return Known[i].Prefab;
            }
            return null;
        }

        // ---- a boss on the client: reported to the server a moment after it appears --------------------------------------------
        static readonly List<Seen> Appeared = new List<Seen>();
        struct Seen { internal Character C; internal float At; }

        internal static void OnAwake(Character c)
        {
            if (c == null || !c.IsBoss()) return;
            Appeared.Add(new Seen { C = c, At = Time.unscaledTime + 1f });	// let the rest of its setup run first
        }

        static void SeenStep()
        {
            if (Appeared.Count == 0) return;
            float now = Time.unscaledTime;
            for (int i = Appeared.Count - 1; i >= 0; i--)
            {
                Seen s = Appeared[i];
                if (s.C != null && now < s.At) continue;
                Appeared.RemoveAt(i);
                try { Tell(s.C); } catch { }
            }
        }

        static void Tell(Character c)
        {
            if (c == null || c.IsDead() || !On) return;
            if (!ConfigSync.IsAuthority && !ConfigSync.ServerHasMod) return;		// nothing on the other end would listen
            ZNetView v = c.GetComponent<ZNetView>();
            if (v == null || !v.IsValid()) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(v.GetZDO().m_uid);
            ServerAuth.ToServer(RpcSeen, pkg, OnSeen);
        }
    }

    // It lands on a character like any other after the game has set it up, and boss is checked through the game rather than a fixed list.
    [HarmonyLib.HarmonyPatch(typeof(Character), "Awake")]
    static class SanctuaryBossAwakePatch
    {
        static void Postfix(Character __instance)
        {
            try { SanctuaryBreak.OnAwake(__instance); } catch { }
        }
    }
}
