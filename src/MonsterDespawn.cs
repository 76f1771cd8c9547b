using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Creatures put down by the world's normal spawning while the setting is on carry a mark on
    // their ZDO. The server walks the marked ones every few seconds; one that has stayed far from
    // every player (and outside every lit Ultimate Stone) for the set time is removed, and a player
    // coming close starts its time again. Raids, nests, spawners, camps, dungeons and breeding never
    // go through the normal spawning, so their creatures are never marked; tamed creatures and
    // bosses are skipped, and wild animals are only watched with their option.
    internal static class MonsterDespawn
    {
        internal const string Key = "Cynotix.UQ.WildSpawn";
        /// <summary>
        /// Beyond this distance from every player a creature counts as abandoned: about the area a
        /// player keeps loaded around itself.
        /// </summary>
        private const float Radius = 160f;
        /// <summary>Seconds between two passes over the marked creatures.</summary>
        private const float PassSeconds = 10f;
        private const int KindNone = 0, KindMonster = 1, KindAnimal = 2;

        internal static long Removed;
        /// <summary>Creatures the server is timing at the moment.</summary>
        internal static int Watched { get { return Since.Count; } }

        /// <summary>Calls of the normal (not raid) spawning under way; their creatures get the mark.</summary>
        internal static int Spawning;

        /// <summary>
        /// ZNet time in seconds when each watched creature was last near a player, or was first seen.
        /// </summary>
        private static readonly Dictionary<ZDOID, double> Since = new Dictionary<ZDOID, double>();
        private static readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();
        private static readonly List<ZDOID> Gone = new List<ZDOID>();
        private static readonly List<ZDO> Found = new List<ZDO>();
        private static readonly Dictionary<int, int> Kinds = new Dictionary<int, int>();
        private static ZdoSweep _sweep;
        private static ZNet _session;
        private static float _nextPass;

        internal static bool On { get { return Cfg.MobDespawn != null && Cfg.MobDespawn.Value; } }

        /// <summary>Marks a creature that the normal spawning has just created.</summary>
        internal static void Mark(Character c)
        {
            if (Spawning <= 0 || c == null || !On || c.IsPlayer() || c.IsBoss() || c.IsTamed()) { return; }
            ZNetView view = c.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            // Only the owner writes the mark.
            if (zdo == null || !view.IsOwner() || Kind(zdo.GetPrefab()) == KindNone) { return; }
            zdo.Set(Key, true);
        }

        internal static void Step()
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) { return; }
            // A new ZNet means a new session: the timers are dropped and the first pass waits 20 s
            // for the world to load.
            if (!ReferenceEquals(net, _session))
            {
                _session = net;
                Reset();
                Kinds.Clear();
                _nextPass = Time.time + 20f;
            }
            if (!On)
            {
                if (Since.Count > 0 || _sweep != null) { Reset(); }
                return;
            }
            if (_sweep == null)
            {
                if (Time.time < _nextPass || ZNetScene.instance == null || ZDOMan.instance == null) { return; }
                List<string> prefabs = Prefabs();
                if (prefabs.Count == 0) { _nextPass = Time.time + PassSeconds; return; }
                _sweep = new ZdoSweep();
                _sweep.Begin(prefabs);
                Found.Clear();
            }
            if (!_sweep.Step(Found, 400)) { return; }
            _sweep = null;
            _nextPass = Time.time + PassSeconds;
            try { Check(net.GetTimeSeconds()); }
            finally { Found.Clear(); }
        }

        private static void Reset()
        {
            Since.Clear();
            Found.Clear();
            _sweep = null;
        }

        /// <summary>
        /// One pass over the marked creatures found. 60 minutes give 3600 s; the time never drops
        /// below 5 minutes.
        /// </summary>
        private static void Check(double now)
        {
            double limit = Mathf.Max(300f, (Cfg.MobDespawnMinutes != null ? Cfg.MobDespawnMinutes.Value : 60) * 60f);
            int removed = 0;
            Seen.Clear();
            for (int i = 0; i < Found.Count; i++)
            {
                ZDO zdo = Found[i];
                if (zdo == null || !zdo.IsValid() || !zdo.GetBool(Key, false) || !Watch(zdo)) { continue; }
                ZDOID id = zdo.m_uid;
                Seen.Add(id);
                Vector3 pos = zdo.GetPosition();
                double since;
                // A player near or a lit stone starts the time again; a creature seen for the first
                // time starts it now.
                if (PlayerNear(pos) || UStoneServer.InActiveZone(pos) || !Since.TryGetValue(id, out since))
                {
                    Since[id] = now;
                    continue;
                }
                if (now - since < limit) { continue; }
                try
                {
                    zdo.SetOwner(ZDOMan.GetSessionID());   // take ownership before destroying it
                    ZDOMan.instance.DestroyZDO(zdo);
                    Seen.Remove(id);
                    Removed++;
                    removed++;
                }
                catch (Exception ex) { Plugin.Warn("Abandoned monster removal: " + ex.Message); }
            }
            // Creatures killed, tamed or removed since the last pass are no longer timed.
            Gone.Clear();
            foreach (ZDOID id in Since.Keys)
            {
                if (!Seen.Contains(id)) { Gone.Add(id); }
            }
            for (int i = 0; i < Gone.Count; i++) { Since.Remove(Gone[i]); }
            if (removed > 0) { Plugin.Log("Abandoned monsters removed: " + removed + " (no player within " + Radius + " m for " + (limit / 60d) + " min)."); }
        }

        /// <summary>False for a creature that must not be removed (any more).</summary>
        private static bool Watch(ZDO zdo)
        {
            int kind = Kind(zdo.GetPrefab());
            if (kind == KindNone) { return false; }
            if (kind == KindAnimal && (Cfg.MobDespawnAnimals == null || !Cfg.MobDespawnAnimals.Value)) { return false; }
            if (zdo.GetBool(ZDOVars.s_tamed, false) || zdo.GetBool(ZDOVars.s_dead, false)) { return false; }
            // A creature following a player is bound to it.
            if (!string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_follow, ""))) { return false; }
            if (Character.InInterior(zdo.GetPosition())) { return false; }
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            Character c = view != null ? view.GetComponent<Character>() : null;
            return c == null || (!c.IsTamed() && !c.IsDead());
        }

        /// <summary>
        /// Monster, wild animal or neither, per prefab. Animals are the plant eaters and every
        /// creature that can be tamed (boars, wolves, lox).
        /// </summary>
        private static int Kind(int prefab)
        {
            int kind;
            if (Kinds.TryGetValue(prefab, out kind)) { return kind; }
            ZNetScene scene = ZNetScene.instance;
            // Not cached without a scene, so the prefab is looked at again once the scene exists.
            if (scene == null) { return KindNone; }
            GameObject go = scene.GetPrefab(prefab);
            Character ch = go != null ? go.GetComponent<Character>() : null;
            kind = KindNone;
            if (ch != null && !ch.m_boss && go.GetComponent<BaseAI>() != null)
            {
                Character.Faction f = ch.m_faction;
                if (f == Character.Faction.AnimalsVeg || go.GetComponent<Tameable>() != null) { kind = KindAnimal; }
                else if (f != Character.Faction.Players && f != Character.Faction.PlayerSpawned && f != Character.Faction.Boss
                    && f != Character.Faction.Dverger && f != Character.Faction.TrainingDummy) { kind = KindMonster; }
            }
            Kinds[prefab] = kind;
            return kind;
        }

        private static List<string> Prefabs()
        {
            List<string> names = new List<string>();
            List<GameObject> prefabs = ZNetScene.instance.m_prefabs;
            for (int i = 0; i < prefabs.Count; i++)
            {
                GameObject go = prefabs[i];
                if (go != null && Kind(go.name.GetStableHashCode()) != KindNone) { names.Add(go.name); }
            }
            return names;
        }

        private static bool PlayerNear(Vector3 pos)
        {
            return BossDespawn.PlayerNear(pos, Radius);
        }
    }

    /// <summary>The world's normal spawning; raids come through it with eventSpawner set and stay unmarked.</summary>
    [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
    internal static class MonsterDespawnSpawnPatch
    {
        private static void Prefix(bool eventSpawner, ref bool __state)
        {
            if (eventSpawner || !MonsterDespawn.On) { return; }
            __state = true;
            MonsterDespawn.Spawning++;
        }

        private static Exception Finalizer(bool __state, Exception __exception)
        {
            if (__state && MonsterDespawn.Spawning > 0) { MonsterDespawn.Spawning--; }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class MonsterDespawnMarkPatch
    {
        private static void Postfix(Character __instance)
        {
            try { MonsterDespawn.Mark(__instance); } catch { }
        }
    }
}
