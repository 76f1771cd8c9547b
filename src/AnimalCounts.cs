using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // World-wide counts of tamed animals, one number per breeding kind.
    //
    // The server walks its own ZDOs once a minute, counts the tamed adults and young of each kind and
    // broadcasts the result, so every client reads the same number instead of counting whatever happens
    // to be loaded near it. A singleplayer host is a server too, which is why `IsServer()` rather than
    // `IsDedicated()`.
    internal static class AnimalCounts
    {
        internal const string RpcName = "Cynotix.UQ.AnimalCounts";
        const float RoundEvery = 60f; // a world walk is a lot of allocation, and a minute is fine for a limit
        const float MaxAge     = 300f; // no answer for this long reads as unknown rather than as old news

        /// <summary>
        /// One breeding kind, keyed by the hash of the breeding prefab's name; Names holds every
        /// prefab (adult, young, offspring) counted toward it.
        /// </summary>
        sealed class Group
        {
            internal int    Hash;
            internal AnimalDef Def;
            internal readonly List<string> Names = new List<string>(3);
        }

        static readonly List<Group> Groups = new List<Group>(16);
        static readonly List<ZDO> Zdos = new List<ZDO>(256);
        /// <summary>
        /// Replaced by a new dictionary on each publish, receipt or reset, never filled in place,
        /// so a held reference always sees one complete set.
        /// </summary>
        static Dictionary<int, int> _totals = new Dictionary<int, int>();
        /// <summary>
        /// Counts for the round in progress; only copied into _totals once the sweep finishes, so a
        /// partial sweep is never published.
        /// </summary>
        static readonly Dictionary<int, int> Building = new Dictionary<int, int>();
        static float _receivedAt = -1000f; // so a fresh session, and a reconnect, start on unknown rather than zero

        // The sweep is spread over frames, so its cursor is kept here rather than on the stack.
        static readonly ZdoSweep Sweep = new ZdoSweep();
        /// <summary>
        /// Prefab-name hash to group hash. The first group to claim a name keeps it, so a prefab
        /// listed under two kinds is counted once, under the earlier one.
        /// </summary>
        static readonly Dictionary<int, int> Owner = new Dictionary<int, int>();
        static readonly List<string> Names = new List<string>();
        static bool _scanning;
        static float _nextRound;

        // Called when a scene loads, so one world's counts are not mistaken for the next's.
        internal static void Reset()
        {
            Groups.Clear();
            _totals = new Dictionary<int, int>();
            _receivedAt = -1000f;
            _scanning = false;
            _nextRound = 0f;
        }

        /// <summary>
        /// A kind with no tamed animals has no entry, so it returns false with total 0, just as
        /// when nothing arrived within MaxAge.
        /// </summary>
        internal static bool TryGet(int prefabHash, out int total)
        {
            total = 0;
            if (Time.time - _receivedAt > MaxAge) { return false; }
            return _totals.TryGetValue(prefabHash, out total);
        }

        internal static string Describe()
        {
            // Before anything arrives the age reads from -1000, so at Time.time 10 this shows
            // "1010 s old".
            return "world counts for " + _totals.Count + " kinds (" + (Time.time - _receivedAt).ToString("0") + " s old)";
        }

        // The prefab-to-kind map: every prefab that can breed and that `Cfg.AnimalFor` knows, with its
        // young and its offspring counted as the same kind.
        static void BuildGroups()
        {
            Groups.Clear();
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || scene.m_prefabs == null) { return; }
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject prefab = scene.m_prefabs[i];
                if (prefab == null) { continue; }
                Procreation procreation = prefab.GetComponent<Procreation>();
                if (procreation == null) { continue; }
                AnimalDef def = Cfg.AnimalFor(prefab.name);
                if (def == null) { continue; }
                Group g = new Group();
                g.Def = def;
                g.Hash = prefab.name.GetStableHashCode();
                g.Names.Add(prefab.name);
                if (!string.IsNullOrEmpty(def.Young) && !g.Names.Contains(def.Young)) { g.Names.Add(def.Young); }
                if (procreation.m_offspring != null && !g.Names.Contains(procreation.m_offspring.name)) { g.Names.Add(procreation.m_offspring.name); }
                if (procreation.m_noPartnerOffspring != null && !g.Names.Contains(procreation.m_noPartnerOffspring.name)) { g.Names.Add(procreation.m_noPartnerOffspring.name); }
                Groups.Add(g);
            }
        }

        // Run it from a throttled driver; only the server counts.
        internal static void Step(float now)
        {
            bool any = false;
            for (int i = 0; i < Cfg.Animals.Count; i++)
            {
                if (Cfg.Animals[i].Active && Cfg.Animals[i].CanBreed && Cfg.Animals[i].MaxServer.Value > 0) { any = true; }
            }
            // With no active breeding kind that has a positive server limit, a running sweep is
            // abandoned too.
            if (!any) { _scanning = false; return; }
            // Deliberately not `IsDedicated()`: a singleplayer host owns its ZDOs as surely as a dedicated
            // server does.
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || ZDOMan.instance == null) { return; }

            if (!_scanning)
            {
                if (now < _nextRound) { return; }
                // Groups are built lazily; if they are still empty afterwards, try again only
                // after a full round.
                if (Groups.Count == 0) { BuildGroups(); }
                if (Groups.Count == 0) { _nextRound = now + RoundEvery; return; }
                Owner.Clear();
                Names.Clear();
                for (int i = 0; i < Groups.Count; i++)
                {
                    Group group = Groups[i];
                    // Kinds that are off or have no server limit contribute no names, so their
                    // animals get no entry at all.
                    if (!group.Def.Active || group.Def.MaxServer.Value <= 0) continue;
                    for (int k = 0; k < group.Names.Count; k++)
                    {
                        int hash = group.Names[k].GetStableHashCode();
                        if (!Owner.ContainsKey(hash)) { Owner[hash] = group.Hash; Names.Add(group.Names[k]); }
                    }
                }
                Sweep.Begin(Names);
                _scanning = true;
                Building.Clear();
                Zdos.Clear();
            }

            try
            {
                // Zdos is cleared only when a round starts and after it is counted, so it keeps
                // what earlier calls gathered.
                if (!Sweep.Step(Zdos, 400)) { return; } // the budget ran out - the cursor keeps the seat
                for (int i = 0; i < Zdos.Count; i++)
                {
                    ZDO zdo = Zdos[i];
                    // Adults and young both count; only the tamed flag matters.
                    if (zdo == null || !zdo.GetBool(ZDOVars.s_tamed, false)) continue;
                    int group;
                    if (!Owner.TryGetValue(zdo.GetPrefab(), out group)) continue;
                    int existing;
                    Building.TryGetValue(group, out existing);
                    Building[group] = existing + 1;
                }
                Zdos.Clear();
                // Publish runs before _scanning is cleared, so the next call starts a new round
                // only after this one is out.
                Publish();
                _scanning = false;
                _nextRound = now + RoundEvery;
            }
            catch (Exception ex) { Plugin.Warn("Animal counting stopped for this round: " + ex.Message); _scanning = false; _nextRound = now + RoundEvery; Zdos.Clear(); }
        }

        static void Publish()
        {
            // A copy, so the next round's Building.Clear() cannot empty the published map.
            Dictionary<int, int> mine = new Dictionary<int, int>(Building);
            // The server sets its own totals first, so it has them even without a routed-RPC
            // instance.
            _totals = mine;
            _receivedAt = Time.time;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) { return; }
            ZPackage pkg = new ZPackage();
            pkg.Write(mine.Count);
            foreach (KeyValuePair<int, int> kv in mine) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            // Target 0L goes to every peer. Layout: the pair count, then hash and count for each
            // kind.
            rpc.InvokeRoutedRPC(0L, RpcName, new object[] { pkg });
        }

        internal static void OnCounts(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null || !ServerAuth.FromServer(sender)) return;
                int count = pkg.ReadInt();
                Dictionary<int, int> fresh = new Dictionary<int, int>();
                // At most 512 pairs are read; a repeated hash keeps the last value.
                for (int i = 0; i < count && i < 512; i++) { int hash = pkg.ReadInt(); fresh[hash] = pkg.ReadInt(); }
                _totals = fresh;
                _receivedAt = Time.time;
            }
            catch (Exception ex) { Plugin.Warn("Animal counts could not be read: " + ex.Message); }
        }
    }
}
