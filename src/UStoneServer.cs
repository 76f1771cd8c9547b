/*
 * Runs the server side of lit stones that keep chosen zones active. It finds every stone object in
 * the world once and keeps an in-memory StoneState per stone. Each second it burns fuel, pauses
 * stones while a player stands in their area, turns burnt-out stones off, and writes changed state
 * back to the stone objects. Player requests arrive through OnAction and OnPlaced, are checked for
 * range, rights and limits, and are flushed at once. Zones, the union of the zones of lit stones,
 * drives a pass spread over frames that takes or releases object ownership there and counts
 * spawned creatures. Step must be called repeatedly; all state is dropped whenever the world
 * instance changes or the process stops being the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    internal static class UStoneServer
    {
        /// <summary>
        /// The world the cached state belongs to; a different ZDOMan instance seen in Step means a
        /// new world and triggers Clear.
        /// </summary>
        private static ZDOMan _world;
        /// <summary>
        /// The search for stone objects; it is non-null only while the first sweep runs, and until
        /// _swept turns true Step does nothing else.
        /// </summary>
        private static ZdoSweep _sweep;
        private static bool _swept;
        /// <summary>
        /// Set by any change that alters Zones or the map list, and consumed by RebuildZones and
        /// SendMapAll at the end of Tick or OnAction.
        /// </summary>
        private static bool _zonesDirty;
        private static bool _mapDirty;
        /// <summary>
        /// Last seen value of UStone.Enabled; when it differs, Tick rebuilds every stone.
        /// </summary>
        private static bool _wasEnabled;
        /// <summary>
        /// Unscaled-time deadlines: one tick per second, and at most one ownership pass started
        /// every two seconds.
        /// </summary>
        private static float _nextTick;
        private static float _nextOwn;
        /// <summary>
        /// True when, at the last Notify, the local player or any peer was inside an active zone;
        /// this lets Notify still send the outside flags after Zones becomes empty.
        /// </summary>
        private static bool _anyInside;
        /// <summary>
        /// The server's reference position, taken once at the start of a pass and used for all of
        /// it, plus the summed and the largest per-call time of that pass in milliseconds.
        /// </summary>
        private static Vector3 _passOwn;
        private static double _passMs;
        private static double _passPeak;

        /// <summary>
        /// Stones by object id and in discovery order; both hold the same set, and the order of
        /// Ordered decides which stones survive EnforceLimits.
        /// </summary>
        private static readonly Dictionary<ZDOID, StoneState> Stones = new Dictionary<ZDOID, StoneState>();
        private static readonly List<StoneState> Ordered = new List<StoneState>(16);
        /// <summary>
        /// The union of the zones of all lit stones while the feature is enabled; Active and the
        /// other members test whether it is empty.
        /// </summary>
        internal static readonly HashSet<Vector2s> Zones = new HashSet<Vector2s>();
        /// <summary>
        /// Maps each zone to the one stone that governs it; where areas overlap, a stone with
        /// spawners on wins over one without, otherwise the first in Ordered keeps the zone.
        /// </summary>
        private static readonly Dictionary<Vector2s, StoneState> ZoneStone = new Dictionary<Vector2s, StoneState>();
        private static readonly List<Vector2s> PlayerZones = new List<Vector2s>(16);
        private static readonly List<Vector2s> TmpZones = new List<Vector2s>(9);
        /// <summary>
        /// The last inside flag sent to each peer uid, so a message goes out only on a change; Gone
        /// collects the uids not seen in a run so they can be removed.
        /// </summary>
        private static readonly Dictionary<long, bool> Inside = new Dictionary<long, bool>();
        private static readonly List<long> Gone = new List<long>(8);
        private static readonly List<ZDO> Found = new List<ZDO>(64);
        private static int _cfgVersion = int.MinValue;
        private static float _emptySince = -1f;
        private static float _warnedSlow = -100f;
        private static readonly List<ZDO> Objects = new List<ZDO>(1024);
        /// <summary>
        /// Scratch collections for one zone of the pass; Counts tallies spawned creatures per
        /// governing stone across the whole pass.
        /// </summary>
        private static readonly HashSet<ZoneSystem.SectorIndex> Visited = new HashSet<ZoneSystem.SectorIndex>();
        private static readonly Dictionary<StoneState, int> Counts = new Dictionary<StoneState, int>();
        private static readonly Stopwatch Watch = new Stopwatch();
        /// <summary>
        /// Prefab hashes already warned about in MayCreate, kept to at most 256 entries.
        /// </summary>
        private static readonly HashSet<int> WarnedPrefabs = new HashSet<int>();
        /// <summary>
        /// A copy of Zones for the running pass; _passAt is the next index in it, or -1 when no
        /// pass is running.
        /// </summary>
        private static readonly List<Vector2s> Pass = new List<Vector2s>(64);
        private static int _passAt = -1;

        internal static bool IsServer
        {
            get { return ZNet.instance != null && ZNet.instance.IsServer(); }
        }

        internal static bool Active { get { return Zones.Count > 0; } }

        internal static void Step()
        {
            // Losing the server role or the game singletons drops all cached state, so a later
            // world starts again with a fresh sweep.
            if (!IsServer || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                if (_world != null) Clear();
                return;
            }
            if (_world != ZDOMan.instance)
            {
                Clear();
                _world = ZDOMan.instance;
            }

            // Until the sweep has found every stone, each call only advances it, so ticks and
            // passes never act on a partial stone list.
            if (!_swept)
            {
                Sweep();
                return;
            }

            float now = Time.unscaledTime;
            if (now >= _nextTick)
            {
                _nextTick = now + 1f;
                Tick();
            }
            // A pass starts only when none is running and the two-second wait is over. It then
            // advances three zones per call to spread the cost over frames. With no zones, any
            // running pass is dropped.
            if (Zones.Count > 0)
            {
                if (_passAt < 0 && now >= _nextOwn)
                {
                    _nextOwn = now + 2f;
                    BeginPass();
                }
                if (_passAt >= 0) StepPass(3);
            }
            else _passAt = -1;
        }

        /// <summary>
        /// Resets to the state before the first sweep, including the config version, so the next
        /// sweep rebuilds everything; ZonesChanged tells the patches that Zones is now empty.
        /// </summary>
        private static void Clear()
        {
            Stones.Clear();
            Ordered.Clear();
            Zones.Clear();
            ZoneStone.Clear();
            UStonePatches.ZonesChanged();
            Inside.Clear();
            _anyInside = false;
            _passAt = -1;
            _world = null;
            _sweep = null;
            _swept = false;
            KeepClock = false;
            _emptySince = -1f;
            _cfgVersion = int.MinValue;
        }

        internal static bool KeepClock;

        // --- the stones ---------------------------------------------------

        private static void Sweep()
        {
            // The sweep is created on first use and then stepped 64 objects per call. Only when
            // Step reports completion are the found objects tracked, limits enforced and all
            // derived state marked for rebuild.
            if (_sweep == null)
            {
                _sweep = new ZdoSweep();
                _sweep.Begin(new[] { "UQOL_UltimateStone" });
                Found.Clear();
            }
            if (!_sweep.Step(Found, 64)) return;
            _sweep = null;
            _swept = true;
            for (int i = 0; i < Found.Count; i++) Track(Found[i]);
            Found.Clear();
            EnforceLimits();
            _zonesDirty = true;
            _mapDirty = true;
            _wasEnabled = UStone.Enabled;
            _cfgVersion = Cfg.Version;
            if (Ordered.Count > 0)
                Plugin.Log("Ultimate Stone: " + Ordered.Count.ToString() + " stone(s) in this world.");
        }

        /// <summary>
        /// Returns the existing state for a known stone, or builds one from the values stored on
        /// the object, clamping the readiness value to 0..2 and the rate to 1..5. A burning stone's
        /// stored end time is turned back into fuel at rate 1 and capped at capacity. With rate 2,
        /// an end 100 s ahead and a cap of 150 s, the fuel is 200 s, capped to 150, so End becomes
        /// now plus 75 s. Null, invalid or non-stone objects give null.
        /// </summary>
        private static StoneState Track(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid()) return null;
            if (zdo.GetPrefab() != UStone.PrefabHash) return null;
            StoneState s;
            if (Stones.TryGetValue(zdo.m_uid, out s)) return s;
            s = new StoneState { Id = zdo.m_uid, Pos = zdo.GetPosition() };
            s.Zone = ZoneSystem.GetZone(s.Pos);
            s.Creator = zdo.GetLong(ZDOVars.s_creator, 0L);
            s.OwnerName = zdo.GetString(UStone.KName, "");
            s.On = zdo.GetBool(UStone.KOn, false);
            s.Paused = zdo.GetBool(UStone.KPaused, false);
            s.Spawners = zdo.GetBool(UStone.KSpawners, false);
            s.Ok = Mathf.Clamp(zdo.GetInt(UStone.KOk, 0), 0, 2);
            s.Rate = Mathf.Clamp(zdo.GetFloat(UStone.KRate, 1f), 1f, 5f);
            s.Burn = s.On && !s.Paused && !UStone.Infinite && UStone.Enabled;
            float cap = UStone.CapacitySeconds;
            if (s.Burn)
            {
                double value = Math.Max(0.0, zdo.GetLong(UStone.KEnd, 0L) / 1000.0 - UStone.Now) * s.Rate;
                s.End = UStone.Now + Math.Min(value, cap) / s.Rate;
            }
            else s.Left = Mathf.Clamp(zdo.GetFloat(UStone.KLeft, 0f), 0f, cap);
            // New stones are marked dirty so Mirror writes the clamped values back to the object.
            s.Dirty = true;
            Stones[s.Id] = s;
            Ordered.Add(s);
            _mapDirty = true;
            if (s.On) _zonesDirty = true;
            return s;
        }

        /// <summary>
        /// Drops a stone whose object is gone; only a lit stone changes the zone set, but every
        /// stone changes the map list.
        /// </summary>
        private static void Forget(StoneState s)
        {
            Stones.Remove(s.Id);
            Ordered.Remove(s);
            if (s.On) _zonesDirty = true;
            _mapDirty = true;
        }

        /// <summary>
        /// Fuel measured in seconds at rate 1: the stored amount when not burning, otherwise the
        /// remaining real time times the rate, never below zero.
        /// </summary>
        private static float Left1x(StoneState s)
        {
            if (!s.Burn) return Mathf.Max(0f, s.Left);
            return Mathf.Max(0f, (float)(s.End - UStone.Now)) * s.Rate;
        }

        private static float WantedRate(StoneState s)
        {
            return s.Spawners && UStone.SpawnersAllowed ? UStone.SpawnerRate : 1f;
        }

        /// <summary>
        /// Reapplies the rate and burn rules while keeping the fuel: the fuel is read before the
        /// rate changes, then either frozen in Left or turned into an end time. With 600 s of fuel
        /// and a new rate of 3, a burning stone gets End = now + 200 s.
        /// </summary>
        private static void Rebuild(StoneState s)
        {
            float left = Mathf.Min(Left1x(s), UStone.CapacitySeconds);
            s.Rate = WantedRate(s);
            s.Burn = s.On && !s.Paused && !UStone.Infinite && UStone.Enabled;
            if (s.Burn) s.End = UStone.Now + left / s.Rate;
            else s.Left = left;
            s.Dirty = true;
        }

        /// <summary>
        /// Freezes the current fuel into Left before the flags flip, so Rebuild starts from the
        /// fuel the stone had under its old state. Turning a stone on or off also clears the pause
        /// and the empty timer.
        /// </summary>
        private static void SetOn(StoneState s, bool on)
        {
            float left = Left1x(s);
            s.On = on;
            s.Paused = false;
            s.EmptySince = -1f;
            s.Burn = false;
            s.Left = left;
            Rebuild(s);
            _zonesDirty = true;
            _mapDirty = true;
        }

        private static void Tick()
        {
            bool enabled = UStone.Enabled;
            // A config version change or an enable toggle rebuilds every stone, since the rate,
            // the capacity or the infinite setting may now differ.
            if (Cfg.Version != _cfgVersion || enabled != _wasEnabled)
            {
                _cfgVersion = Cfg.Version;
                if (enabled != _wasEnabled)
                {
                    _wasEnabled = enabled;
                }
                for (int i = 0; i < Ordered.Count; i++) Rebuild(Ordered[i]);
                _zonesDirty = true;
                _mapDirty = true;
            }

            ZDOMan world = ZDOMan.instance;
            // Walks backwards because Forget removes entries from Ordered.
            for (int i = Ordered.Count - 1; i >= 0; i--)
            {
                if (world.GetZDO(Ordered[i].Id) == null) Forget(Ordered[i]);
            }

            bool any = false;
            for (int i = 0; i < Ordered.Count && !any; i++) any = Ordered[i].On;
            // Player zones are gathered only when some stone is lit and the feature is enabled;
            // otherwise Occupied is never reached.
            if (any && enabled) CollectPlayers();
            double now = UStone.Now;
            for (int i = 0; i < Ordered.Count; i++)
            {
                StoneState s = Ordered[i];
                if (!s.On) continue;
                if (!enabled) continue;

                // A player within the stone's area pauses it with its fuel frozen. Once nobody is
                // there, the stone stays paused until three seconds of unscaled time have passed
                // since it was first seen empty. With one-second ticks, the burn resumes three to
                // four seconds after a player leaves.
                if (Occupied(s))
                {
                    s.EmptySince = -1f;
                    if (!s.Paused)
                    {
                        float left = Left1x(s);
                        s.Paused = true;
                        s.Burn = false;
                        s.Left = left;
                        Rebuild(s);
                    }
                }
                else if (s.Paused)
                {
                    if (s.EmptySince < 0f) s.EmptySince = Time.unscaledTime;
                    else if (Time.unscaledTime - s.EmptySince >= 3f)
                    {
                        float left = Left1x(s);
                        s.Paused = false;
                        s.Burn = false;
                        s.Left = left;
                        Rebuild(s);
                    }
                }

                // A burning stone past its end time is switched off with zero fuel; SetOn also
                // marks the zones and the map dirty.
                if (s.Burn && now >= s.End)
                {
                    s.Burn = false;
                    s.Left = 0f;
                    SetOn(s, false);
                }
            }

            // Zones are rebuilt first so that Notify compares players against this tick's zones.
            if (_zonesDirty) RebuildZones();
            Mirror();
            Notify();
            Clock();
            if (_mapDirty)
            {
                _mapDirty = false;
                SendMapAll();
            }
        }

        /// <summary>
        /// Lists the zone of each player: the host's own player when the server is not dedicated,
        /// and every ready peer that has a character, taken from its reference position.
        /// </summary>
        private static void CollectPlayers()
        {
            PlayerZones.Clear();
            ZNet net = ZNet.instance;
            if (!net.IsDedicated() && Player.m_localPlayer != null)
                PlayerZones.Add(ZoneSystem.GetZone(Player.m_localPlayer.transform.position));
            List<ZNetPeer> peers = net.GetPeers();
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer p = peers[i];
                if (p == null || !p.IsReady() || p.m_characterID == ZDOID.None) continue;
                PlayerZones.Add(ZoneSystem.GetZone(p.m_refPos));
            }
        }

        private static bool Occupied(StoneState s)
        {
            for (int i = 0; i < PlayerZones.Count; i++)
                if (UStone.InArea(s.Zone, PlayerZones[i])) return true;
            return false;
        }

        /// <summary>
        /// Recomputes Zones and ZoneStone from the lit stones, or leaves both empty when the
        /// feature is disabled. It then cancels any running pass and zeroes _nextOwn, so the next
        /// Step starts a fresh pass over the new zones.
        /// </summary>
        private static void RebuildZones()
        {
            _zonesDirty = false;
            Zones.Clear();
            ZoneStone.Clear();
            if (UStone.Enabled)
            {
                for (int i = 0; i < Ordered.Count; i++)
                {
                    StoneState s = Ordered[i];
                    if (!s.On) continue;
                    UStone.ZonesOf(s.Pos, TmpZones);
                    for (int k = 0; k < TmpZones.Count; k++)
                    {
                        Vector2s z = TmpZones[k];
                        Zones.Add(z);
                        StoneState owner;
                        // Takes the zone if no stone holds it yet, or from a stone without
                        // spawners when this one has them on.
                        if (!ZoneStone.TryGetValue(z, out owner) || (!owner.Spawners && s.Spawners))
                            ZoneStone[z] = s;
                    }
                }
            }
            BigBase.Invalidate();
            UStonePatches.ZonesChanged();
            _passAt = -1;
            _nextOwn = 0f;
        }

        internal static StoneState StoneOfZone(Vector2s zone)
        {
            StoneState s;
            return ZoneStone.TryGetValue(zone, out s) ? s : null;
        }

        /// <summary>
        /// Writes a stone when it is dirty. Otherwise it writes only when at least two seconds have
        /// passed since the last write and the object's stored values no longer match the in-memory
        /// state.
        /// </summary>
        private static void Mirror()
        {
            ZDOMan world = ZDOMan.instance;
            float now = Time.unscaledTime;
            for (int i = 0; i < Ordered.Count; i++)
            {
                StoneState s = Ordered[i];
                ZDO zdo = world.GetZDO(s.Id);
                if (zdo == null) continue;
                if (!s.Dirty && (now - s.PushedAt < 2f || Matches(zdo, s))) continue;
                Push(zdo, s);
            }
        }

        private static long EndMs(StoneState s)
        {
            return s.Burn ? (long)(s.End * 1000.0) : 0L;
        }

        /// <summary>
        /// Compares the stored values with the state, allowing 0.001 on the rate, 1500 ms on a
        /// burning stone's end time and one second on frozen fuel, so small differences in stored
        /// values do not cause constant rewrites.
        /// </summary>
        private static bool Matches(ZDO zdo, StoneState s)
        {
            if (zdo.GetBool(UStone.KOn, false) != s.On) return false;
            if (zdo.GetBool(UStone.KPaused, false) != s.Paused) return false;
            if (zdo.GetBool(UStone.KSpawners, false) != s.Spawners) return false;
            if (zdo.GetBool(UStone.KCap, false) != s.Cap) return false;
            if (zdo.GetInt(UStone.KOk, 0) != s.Ok) return false;
            if (Mathf.Abs(zdo.GetFloat(UStone.KRate, 1f) - s.Rate) >= 0.001f) return false;
            if (s.Burn ? Math.Abs(zdo.GetLong(UStone.KEnd, 0L) - EndMs(s)) >= 1500L
                       : Mathf.Abs(zdo.GetFloat(UStone.KLeft, 0f) - s.Left) >= 1f) return false;
            return zdo.GetString(UStone.KName, "") == s.OwnerName;
        }

        /// <summary>
        /// Dirty is cleared first; if the send cannot happen, the mismatch is caught later by
        /// Mirror's two-second check. An unowned object is claimed for this session. When this
        /// session owns it, the values are written directly. Otherwise they go by routed RPC to the
        /// owning peer, and the order of the writes below is the layout of that message.
        /// </summary>
        private static void Push(ZDO zdo, StoneState s)
        {
            s.Dirty = false;
            s.PushedAt = Time.unscaledTime;
            long session = ZDOMan.GetSessionID();
            long owner = zdo.GetOwner();
            if (owner == 0L)
            {
                zdo.SetOwner(session);
                owner = session;
            }
            if (owner == session)
            {
                UStone.Write(zdo, s.On, s.Paused, EndMs(s), s.Left, s.Rate, s.Spawners, s.Ok, s.Cap, s.OwnerName);
                return;
            }
            if (ZRoutedRpc.instance == null) return;
            ZPackage msg = new ZPackage();
            msg.Write(UStone.Protocol);
            msg.Write(s.Id);
            msg.Write(s.On);
            msg.Write(s.Paused);
            msg.Write(EndMs(s));
            msg.Write(s.Left);
            msg.Write(s.Rate);
            msg.Write(s.Spawners);
            msg.Write(s.Ok);
            msg.Write(s.Cap);
            msg.Write(s.OwnerName ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, "UQOL_US_Apply", msg);
        }

        /// <summary>
        /// The host's own uid always counts as admin; other senders are looked up as peers.
        /// </summary>
        private static bool IsAdmin(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null) return false;
            if (sender == ZNet.GetUID()) return true;
            return ConfigSync.IsPeerAdmin(net.GetPeer(sender));
        }

        private static string NameOf(long sender)
        {
            if (sender == ZNet.GetUID()) return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
            ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
            return peer != null ? (peer.m_playerName ?? "") : "";
        }

        /// <summary>
        /// Admins always pass. The usage setting, 1 when unset, decides the rest: 2 or more lets
        /// anyone use a stone, 1 lets its creator or anyone a nearby ward grants, and lower values
        /// allow only its creator. Player id 0 never matches a creator.
        /// </summary>
        private static bool CanUse(StoneState s, long playerId, bool admin)
        {
            if (admin) return true;
            int who = Cfg.StoneWhoUses != null ? Cfg.StoneWhoUses.Value : 1;
            if (who >= 2) return true;
            if (playerId != 0L && s.Creator == playerId) return true;
            return who == 1 && WardGrants(s.Pos, playerId);
        }

        private static readonly List<ZDO> Near = new List<ZDO>(256);
        private static readonly List<ZDO> Far = new List<ZDO>(256);
        private static float _wardRadius = -1f;

        /// <summary>
        /// Grants use when an enabled ward within the ward radius of the stone, measured on the
        /// ground plane, was built by the player or lists them among its permitted ids. The radius
        /// is read once from the ward prefab and falls back to 10. Near and far sector objects
        /// around the stone's zone are searched, and the shared lists are cleared afterwards.
        /// </summary>
        private static bool WardGrants(Vector3 at, long playerId)
        {
            ZDOMan world = ZDOMan.instance;
            ZNetScene scene = ZNetScene.instance;
            if (world == null || scene == null || playerId == 0L) return false;
            int guardHash = "guard_stone".GetStableHashCode();
            if (_wardRadius < 0f)
            {
                GameObject prefab = scene.GetPrefab(guardHash);
                PrivateArea pa = prefab != null ? prefab.GetComponent<PrivateArea>() : null;
                _wardRadius = pa != null ? pa.m_radius : 10f;
            }
            Near.Clear();
            Far.Clear();
            world.FindSectorObjects(ZoneSystem.GetZone(at), SimulationDistance.OriginalDistance, Near, Far);
            bool granted = false;
            for (int pass = 0; pass < 2 && !granted; pass++)
            {
                List<ZDO> list = pass == 0 ? Near : Far;
                for (int i = 0; i < list.Count && !granted; i++)
                {
                    ZDO zdo = list[i];
                    if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != guardHash) continue;
                    if (!zdo.GetBool(ZDOVars.s_enabled, false)) continue;
                    Vector3 p = zdo.GetPosition();
                    float dx = p.x - at.x, dz = p.z - at.z;
                    if (dx * dx + dz * dz >= _wardRadius * _wardRadius) continue;
                    if (zdo.GetLong(ZDOVars.s_creator, 0L) == playerId)
                    {
                        granted = true;
                        break;
                    }
                    int count = zdo.GetInt(ZDOVars.s_permitted, 0);
                    for (int k = 0; k < count; k++)
                    {
                        // Permitted ids are stored under keys numbered from 0 up to the permitted
                        // count.
                        if (zdo.GetLong("pu_id" + k.ToString(), 0L) == playerId)
                        {
                            granted = true;
                            break;
                        }
                    }
                }
            }
            Near.Clear();
            Far.Clear();
            return granted;
        }

        /// <summary>
        /// A stone placed by an admin (readiness 1) is left out of every limit count when this
        /// setting is on.
        /// </summary>
        private static bool AdminStone(StoneState s)
        {
            return Cfg.StoneAdminsIgnoreLimits != null && Cfg.StoneAdminsIgnoreLimits.Value && s.Ok == 1;
        }

        private static int LitOf(long creator)
        {
            int n = 0;
            for (int i = 0; i < Ordered.Count; i++)
                if (Ordered[i].On && Ordered[i].Creator == creator && !AdminStone(Ordered[i])) n++;
            return n;
        }

        private static int LitTotal()
        {
            int n = 0;
            for (int i = 0; i < Ordered.Count; i++)
                if (Ordered[i].On && !AdminStone(Ordered[i])) n++;
            return n;
        }

        /// <summary>
        /// Walks backwards and recounts after each switch-off, so stones are turned off from the
        /// end of Ordered only until both limits hold. With a per-player limit of 1 and three lit
        /// stones by one creator, the last two are turned off and the first keeps burning.
        /// </summary>
        private static void EnforceLimits()
        {
            int perPlayer = Cfg.StonePerPlayer != null ? Cfg.StonePerPlayer.Value : 1;
            int serverMax = Cfg.StoneServerMax != null ? Cfg.StoneServerMax.Value : 5;
            for (int i = Ordered.Count - 1; i >= 0; i--)
            {
                StoneState s = Ordered[i];
                if (!s.On || AdminStone(s)) continue;
                if (LitOf(s.Creator) > perPlayer || LitTotal() > serverMax) SetOn(s, false);
            }
        }

        /// <summary>
        /// Every field is read before the rate and sender checks. A request needs the feature
        /// enabled, a known stone, the sender within 12 m on the ground plane, and use rights.
        /// Unknown action kinds get no reply. Changes are flushed here so clients see them at once
        /// rather than at the next tick.
        /// </summary>
        internal static void OnAction(long sender, ZPackage pkg)
        {
            try
            {
                if (!IsServer || pkg == null) return;
                if (pkg.ReadInt() != UStone.Protocol) return;
                int req = pkg.ReadInt();
                ZDOID id = pkg.ReadZDOID();
                int kind = pkg.ReadInt();
                int amount = pkg.ReadInt();
                if (!ServerAuth.RateOk(sender)) return;
                Vector3 at;
                long playerId;
                if (!ServerAuth.Sender(sender, out at, out playerId)) return;
                if (!UStone.Enabled) { Reply(sender, req, UStone.ResDisabled, 0); return; }
                StoneState s = ZDOMan.instance != null ? Track(ZDOMan.instance.GetZDO(id)) : null;
                if (s == null) return;
                Vector3 offset = at - s.Pos;
                offset.y = 0f;
                if (offset.sqrMagnitude > 12f * 12f) { Reply(sender, req, UStone.ResTooFar, 0); return; }
                bool admin = IsAdmin(sender);
                if (!CanUse(s, playerId, admin)) { Reply(sender, req, UStone.ResDenied, 0); return; }

                if (kind == UStone.ActToggle) Toggle(sender, req, s, admin);
                else if (kind == UStone.ActFuel) Refuel(sender, req, s, amount);
                else if (kind == UStone.ActSpawners) Spawners(sender, req, s);

                if (s.Dirty) Mirror();
                if (_zonesDirty) RebuildZones();
                if (_mapDirty)
                {
                    _mapDirty = false;
                    SendMapAll();
                }
            }
            catch (Exception ex) { Plugin.Warn("Ultimate Stone request: " + ex.Message); }
        }

        /// <summary>
        /// Turning a stone off needs only the rights already checked. Turning it on may be limited
        /// to admin-placed stones or to admins. It also needs more than half a second of fuel
        /// unless fuel is infinite. The limits are checked with &gt;= because this stone would add
        /// one, and limit replies carry the limit.
        /// </summary>
        private static void Toggle(long sender, int req, StoneState s, bool admin)
        {
            if (s.On)
            {
                SetOn(s, false);
                Reply(sender, req, UStone.ResOff, 0);
                return;
            }
            if (Cfg.StoneAdminsBuild != null && Cfg.StoneAdminsBuild.Value && s.Ok != 1 && !admin)
            {
                Reply(sender, req, UStone.ResAdminsOnly, 0);
                return;
            }
            if (!UStone.Infinite && Left1x(s) <= 0.5f) { Reply(sender, req, UStone.ResNoFuel, 0); return; }
            if (!AdminStone(s))
            {
                int perPlayer = Cfg.StonePerPlayer != null ? Cfg.StonePerPlayer.Value : 1;
                int serverMax = Cfg.StoneServerMax != null ? Cfg.StoneServerMax.Value : 5;
                if (LitOf(s.Creator) >= perPlayer) { Reply(sender, req, UStone.ResPlayerLimit, perPlayer); return; }
                if (LitTotal() >= serverMax) { Reply(sender, req, UStone.ResServerLimit, serverMax); return; }
            }
            SetOn(s, true);
            Reply(sender, req, UStone.ResOn, 0);
        }

        /// <summary>
        /// Adds whole units, at least one and at most the free room, and caps the result at full
        /// capacity. With a capacity of 10 units, 7 held and 5 asked, 3 are added and 3 is the
        /// reply value. An amount of 0 or less still adds one unit.
        /// </summary>
        private static void Refuel(long sender, int req, StoneState s, int amount)
        {
            if (UStone.Infinite) { Reply(sender, req, UStone.ResInfinite, 0); return; }
            int capacity = UStone.Capacity;
            int held = UStone.Units(Left1x(s));
            int room = capacity - held;
            if (room <= 0) { Reply(sender, req, UStone.ResFull, 0); return; }
            int add = Mathf.Clamp(amount, 1, room);
            float value = Mathf.Min(Left1x(s) + add * UStone.SecondsPerUnit, UStone.CapacitySeconds);
            s.Burn = false;
            s.Left = value;
            Rebuild(s);
            Reply(sender, req, UStone.ResFuelAdded, add);
        }

        /// <summary>
        /// Keeps the fuel in rate-1 seconds while the rate follows the spawner setting, so the
        /// remaining real burn time shrinks or grows. Zones are rebuilt because spawner stones take
        /// precedence in ZoneStone.
        /// </summary>
        private static void Spawners(long sender, int req, StoneState s)
        {
            if (!UStone.SpawnersAllowed) { Reply(sender, req, UStone.ResSpawnersOffServer, 0); return; }
            float left = Left1x(s);
            s.Spawners = !s.Spawners;
            s.Burn = false;
            s.Left = left;
            Rebuild(s);
            _zonesDirty = true;
            Reply(sender, req, s.Spawners ? UStone.ResSpawnersOn : UStone.ResSpawnersOff, 0);
        }

        /// <summary>
        /// The result message holds the protocol, the request id, a result code and a value.
        /// </summary>
        private static void Reply(long target, int req, int code, int value)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(UStone.Protocol);
            pkg.Write(req);
            pkg.Write(code);
            pkg.Write(value);
            ServerAuth.Reply(target, "UQOL_US_Result", pkg, UStoneClient.OnResult);
        }

        /// <summary>
        /// Confirms a fresh stone once: only while its readiness is 0 and only for its creator. It
        /// marks the stone 1 for an admin and 2 otherwise, records the placer's name, and Mirror
        /// writes it out at once.
        /// </summary>
        internal static void OnPlaced(long sender, ZPackage pkg)
        {
            try
            {
                if (!IsServer || pkg == null || pkg.ReadInt() != UStone.Protocol) return;
                ZDOID id = pkg.ReadZDOID();
                if (!ServerAuth.RateOk(sender)) return;
                Vector3 at;
                long playerId;
                if (!ServerAuth.Sender(sender, out at, out playerId) || playerId == 0L) return;
                StoneState s = Track(ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null);
                if (s == null || s.Ok != 0 || s.Creator != playerId) return;
                s.Ok = IsAdmin(sender) ? 1 : 2;
                s.OwnerName = NameOf(sender);
                s.Dirty = true;
                _mapDirty = true;
                Mirror();
            }
            catch (Exception ex) { Plugin.Warn("Ultimate Stone placement: " + ex.Message); }
        }

        /// <summary>
        /// Skipped when there are no zones and nobody was inside last time; after zones empty, one
        /// more run sends the outside flags. The host's own player is updated directly, and each
        /// ready peer gets a message only when its flag changes. Peers no longer listed are dropped
        /// from Inside, so a returning peer gets a fresh message.
        /// </summary>
        private static void Notify()
        {
            ZNet net = ZNet.instance;
            if (Zones.Count == 0 && !_anyInside) return;
            bool enabled = UStone.Enabled;
            if (!net.IsDedicated() && Player.m_localPlayer != null)
                UStoneClient.SetInside(enabled && Zones.Contains(ZoneSystem.GetZone(Player.m_localPlayer.transform.position)));
            List<ZNetPeer> peers = net.GetPeers();
            Gone.Clear();
            foreach (KeyValuePair<long, bool> e in Inside) Gone.Add(e.Key);
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer p = peers[i];
                if (p == null || !p.IsReady()) continue;
                Gone.Remove(p.m_uid);
                bool inside = enabled && p.m_characterID != ZDOID.None
                              && Zones.Contains(ZoneSystem.GetZone(p.m_refPos));
                bool prev;
                if (Inside.TryGetValue(p.m_uid, out prev) && prev == inside) continue;
                Inside[p.m_uid] = inside;
                if (ZRoutedRpc.instance == null) continue;
                ZPackage pkg = new ZPackage();
                pkg.Write(UStone.Protocol);
                pkg.Write(inside);
                ZRoutedRpc.instance.InvokeRoutedRPC(p.m_uid, "UQOL_US_Inside", pkg);
            }
            for (int i = 0; i < Gone.Count; i++) Inside.Remove(Gone[i]);

            // _anyInside is true if the host's player or any tracked peer is inside.
            bool any = !net.IsDedicated() && Player.m_localPlayer != null && enabled
                       && Zones.Contains(ZoneSystem.GetZone(Player.m_localPlayer.transform.position));
            foreach (KeyValuePair<long, bool> e in Inside)
            {
                if (!e.Value) continue;
                any = true;
                break;
            }
            _anyInside = any;
        }

        // --- the map ------------------------------------------------------

        internal static void OnMapAsk(long sender, ZPackage pkg)
        {
            // Only the rate check applies here; SendMap then filters the list for the asking
            // sender.
            try
            {
                if (!IsServer || !ServerAuth.RateOk(sender)) return;
                SendMap(sender);
            }
            catch (Exception ex) { Plugin.Warn("Ultimate Stone map request: " + ex.Message); }
        }

        /// <summary>
        /// Sends the list to the host's own uid when the server is not dedicated, and to every
        /// ready peer.
        /// </summary>
        private static void SendMapAll()
        {
            ZNet net = ZNet.instance;
            if (net == null) return;
            if (!net.IsDedicated()) SendMap(ZNet.GetUID());
            List<ZNetPeer> peers = net.GetPeers();
            for (int i = 0; i < peers.Count; i++)
                if (peers[i] != null && peers[i].IsReady()) SendMap(peers[i].m_uid);
        }

        /// <summary>
        /// Writes the count first, then the x, z, lit flag and owner name of each visible stone;
        /// when the feature is disabled, the count is 0 and nothing follows. A target whose player
        /// cannot be resolved gets id 0 and so owns no stone.
        /// </summary>
        private static void SendMap(long target)
        {
            int rule = Cfg.StoneMapVisibility != null ? Cfg.StoneMapVisibility.Value : 1;
            Vector3 at;
            long playerId;
            if (!ServerAuth.Sender(target, out at, out playerId)) playerId = 0L;
            bool admin = IsAdmin(target);

            ZPackage pkg = new ZPackage();
            pkg.Write(UStone.Protocol);
            int count = 0;
            if (UStone.Enabled)
                for (int i = 0; i < Ordered.Count; i++)
                    if (Visible(Ordered[i], rule, playerId, admin)) count++;
            pkg.Write(count);
            if (count > 0)
                for (int i = 0; i < Ordered.Count; i++)
                {
                    StoneState s = Ordered[i];
                    if (!Visible(s, rule, playerId, admin)) continue;
                    pkg.Write(s.Pos.x);
                    pkg.Write(s.Pos.z);
                    pkg.Write(s.On);
                    pkg.Write(s.OwnerName ?? "");
                }
            ServerAuth.Reply(target, "UQOL_US_MapList", pkg, UStoneClient.OnMapList);
        }

        /// <summary>
        /// Rule 0 shows every stone, rule 1 shows the viewer's own stones or all of them for
        /// admins, and any other rule shows only the viewer's own.
        /// </summary>
        private static bool Visible(StoneState s, int rule, long pid, bool admin)
        {
            bool mine = pid != 0L && s.Creator == pid;
            if (rule == 0) return true;
            if (rule == 1) return mine || admin;
            return mine;
        }

        // --- the clock ----------------------------------------------------

        private static void Clock()
        {
            // Only a dedicated server with no players can keep the world clock running. KeepClock
            // holds while the feature is enabled, the wait setting is above zero, some stone is
            // lit and not paused, and fewer than that many minutes have passed since the server
            // became empty. With 10 minutes and the server empty since t = 1000 s, it holds until
            // t = 1600 s. Any player, or a non-dedicated host, resets the empty timer.
            ZNet net = ZNet.instance;
            int wait = Cfg.StoneEmptyMinutes != null ? Cfg.StoneEmptyMinutes.Value : 0;
            if (net.GetNrOfPlayers() > 0 || !net.IsDedicated())
            {
                if (KeepClock) Plugin.Log("Ultimate Stone: a player is online, the world clock runs as usual again.");
                KeepClock = false;
                _emptySince = -1f;
                return;
            }
            if (_emptySince < 0f) _emptySince = Time.unscaledTime;
            bool lit = false;
            for (int i = 0; i < Ordered.Count && !lit; i++)
                if (Ordered[i].On && !Ordered[i].Paused) lit = true;
            bool keep = UStone.Enabled && wait > 0 && lit
                        && Time.unscaledTime - _emptySince < wait * 60f;
            if (keep != KeepClock)
                Plugin.Log(keep
                    ? "Ultimate Stone: the server is empty; the world clock keeps going for up to "
                      + wait.ToString() + " minutes while a stone is lit."
                    : "Ultimate Stone: the world clock stops (server empty and the time is over, or no stone is lit).");
            KeepClock = keep;
        }

        // --- object ownership and spawner cap (server) --------------------

        private enum Kind : byte { Unknown = 1, Player, Creature, Ship, Other }
        /// <summary>
        /// Classification cache by prefab hash; hashes with no prefab in this scene become Unknown
        /// and are cached as well.
        /// </summary>
        private static readonly Dictionary<int, Kind> Kinds = new Dictionary<int, Kind>(256);

        /// <summary>
        /// Player is tested before Character, so a prefab carrying a Player component is never
        /// classed as a creature.
        /// </summary>
        private static Kind KindOf(int prefab)
        {
            Kind kind;
            if (Kinds.TryGetValue(prefab, out kind)) return kind;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (go == null) kind = Kind.Unknown;
            else if (go.GetComponent<Player>() != null) kind = Kind.Player;
            else if (go.GetComponent<Character>() != null) kind = Kind.Creature;
            else if (go.GetComponent<Ship>() != null) kind = Kind.Ship;
            else kind = Kind.Other;
            Kinds[prefab] = kind;
            return kind;
        }

        /// <summary>
        /// Refuses objects of unknown prefabs, warning once per prefab for up to 256 prefabs, and
        /// refuses players; any other object may be created.
        /// </summary>
        internal static bool MayCreate(ZDO zdo)
        {
            Kind kind = KindOf(zdo.GetPrefab());
            if (kind == Kind.Unknown)
            {
                if (WarnedPrefabs.Count < 256 && WarnedPrefabs.Add(zdo.GetPrefab()))
                    Plugin.Warn("Ultimate Stone: an object of a kind this server does not have (a mod missing on the server?) is left untouched in an active area.");
                return false;
            }
            return kind != Kind.Player;
        }

        /// <summary>
        /// True when the owning peer is connected and the position lies within the active area
        /// around that peer's reference position.
        /// </summary>
        private static bool Covers(long owner, Vector3 pos)
        {
            // The peer's announced point of view, inside its loaded distance.
            ZNetPeer peer = ZNet.instance.GetPeer(owner);
            return peer != null && ZNetScene.InActiveArea(pos, peer.GetRefPos());
        }

        /// <summary>
        /// Nothing starts without the FindObjects delegate. The zones are copied so the pass works
        /// from a fixed list, and RebuildZones cancels it by resetting _passAt.
        /// </summary>
        private static void BeginPass()
        {
            if (UStonePatches.FindObjects == null) return;
            Pass.Clear();
            foreach (Vector2s z in Zones) Pass.Add(z);
            Counts.Clear();
            _passOwn = ZNet.instance.GetReferencePosition();
            _passMs = 0.0;
            _passPeak = 0.0;
            _passAt = 0;
        }

        private static void StepPass(int zones)
        {
            // Handles up to the given number of zones from where the pass stands, timing the call.
            Watch.Reset();
            Watch.Start();
            ZDOMan world = ZDOMan.instance;
            long session = ZDOMan.GetSessionID();
            Vector3 own = _passOwn;
            int done = 0;
            while (done < zones && _passAt < Pass.Count)
            {
                Vector2s zone = Pass[_passAt];
                Objects.Clear();
                Visited.Clear();
                UStonePatches.FindObjects.Invoke(world, zone, Objects, Visited);
                StoneState stone = StoneOfZone(zone);
                for (int i = 0; i < Objects.Count; i++)
                {
                    ZDO zdo = Objects[i];
                    // Only persistent objects are handled; unknown kinds and players are never
                    // counted or touched.
                    if (zdo == null || !zdo.Persistent) continue;
                    Kind kind = KindOf(zdo.GetPrefab());
                    if (kind == Kind.Unknown || kind == Kind.Player) continue;
                    // Spawned creatures are counted for the zone's governing stone before the
                    // range checks, so those near the server's own position count too.
                    bool spawned = kind == Kind.Creature && zdo.GetBool(UStone.KSpawned, false);
                    if (spawned && stone != null)
                    {
                        int n;
                        Counts.TryGetValue(stone, out n);
                        Counts[stone] = n + 1;
                    }
                    Vector3 pos = zdo.GetPosition();
                    // Objects inside the server's own active area, or owned by another peer whose
                    // area covers them, are left as they are.
                    if (ZNetScene.InActiveArea(pos, own)) continue;
                    long owner = zdo.GetOwner();
                    if (owner != 0L && owner != session && Covers(owner, pos)) continue;
                    // The server takes ownership of non-creature objects and of spawned or tamed
                    // creatures; any other creature it owns is released by setting its owner to 0.
                    bool take = kind == Kind.Other
                                || (kind == Kind.Creature && (spawned || zdo.GetBool(ZDOVars.s_tamed, false)));
                    if (take)
                    {
                        if (owner != session) zdo.SetOwner(session);
                    }
                    else if (owner == session) zdo.SetOwner(0L);
                }
                done++;
                _passAt++;
            }
            Objects.Clear();
            Watch.Stop();
            double ms = Watch.Elapsed.TotalMilliseconds;
            _passMs += ms;
            if (ms > _passPeak) _passPeak = ms;
            // The totals below run only once the last zone is done.
            if (_passAt < Pass.Count) return;

            _passAt = -1;
            // A stone is capped while it is lit, has spawners on, and has at least the maximum
            // count (20 when unset) of spawned creatures in its zones. A stone with no count gets
            // 0, and only a change to the cap marks the stone dirty.
            int max = Cfg.StoneMaxCreatures != null ? Cfg.StoneMaxCreatures.Value : 20;
            for (int i = 0; i < Ordered.Count; i++)
            {
                StoneState s = Ordered[i];
                int n;
                Counts.TryGetValue(s, out n);
                s.Spawned = n;
                bool cap = s.On && s.Spawners && n >= max;
                if (cap != s.Cap)
                {
                    s.Cap = cap;
                    s.Dirty = true;
                }
            }
            // The slow warning fires when a single call took over 4 ms, at most once every five
            // minutes.
            if (_passPeak > 4.0 && Time.unscaledTime - _warnedSlow > 300f)
            {
                _warnedSlow = Time.unscaledTime;
                Plugin.Warn("Ultimate Stone: running the active areas took " + _passMs.ToString("0.0") + " ms over "
                            + Pass.Count.ToString() + " zones (at most " + _passPeak.ToString("0.0")
                            + " ms in one frame). Fewer or smaller areas make it lighter.");
            }
        }

        /// <summary>
        /// Names from the spawner list, matched without regard to case and rebuilt when Cfg.Version
        /// changes, plus a cache of prefab names by instance id.
        /// </summary>
        private static readonly HashSet<string> ListNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<int, string> SpawnerNames = new Dictionary<int, string>();
        private static int _listVersion = int.MinValue;

        /// <summary>
        /// A spawner may run only when zones exist, the feature is enabled and its kind (nest or
        /// fixed) is enabled. Its governing stone must also be lit, have spawners on and not be
        /// capped. With filter 1, its prefab name must also be on the comma-separated list, whose
        /// entries are trimmed and whose empty entries are dropped.
        /// </summary>
        internal static bool SpawnerMayRun(Component spawner, bool nest)
        {
            if (spawner == null || Zones.Count == 0 || !UStone.Enabled) return false;
            if (nest ? !Cfg.StoneNests.Value : !Cfg.StoneFixed.Value) return false;
            // The whole server is empty and the world clock has been off for a
            // while: nothing may act, not even a lit stone.
            ZNet net = ZNet.instance;
            if (net != null && net.IsDedicated() && net.GetNrOfPlayers() == 0 && !KeepClock) return false;
            StoneState s = StoneOfZone(ZoneSystem.GetZone(spawner.transform.position));
            if (s == null || !s.On || !s.Spawners || s.Cap) return false;
            if (Cfg.StoneSpawnerFilter != null && Cfg.StoneSpawnerFilter.Value == 1)
            {
                if (_listVersion != Cfg.Version)
                {
                    _listVersion = Cfg.Version;
                    ListNames.Clear();
                    string text = Cfg.StoneSpawnerList != null ? (Cfg.StoneSpawnerList.Value ?? "") : "";
                    string[] parts = text.Split(',');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        string name = parts[i].Trim();
                        if (name.Length > 0) ListNames.Add(name);
                    }
                }
                // Prefab names are stable for an object's lifetime: look the
                // string up once per object, not on every nest poll.
                int id = spawner.GetInstanceID();
                string prefab;
                if (!SpawnerNames.TryGetValue(id, out prefab))
                {
                    // The cache is emptied whole once it passes 2048 entries, which bounds its
                    // size.
                    if (SpawnerNames.Count > 2048) SpawnerNames.Clear();
                    prefab = Utils.GetPrefabName(spawner.gameObject);
                    SpawnerNames[id] = prefab;
                }
                if (!ListNames.Contains(prefab)) return false;
            }
            return true;
        }

        /// <summary>
        /// Gives true only while zones exist, the harm setting is off and the attacker's object
        /// carries the spawned flag.
        /// </summary>
        internal static bool IgnoreHarm(HitData hit)
        {
            if (hit == null || Zones.Count == 0) return false;
            if (Cfg.StoneSpawnedHarm != null && Cfg.StoneSpawnedHarm.Value) return false;
            if (hit.m_attacker == ZDOID.None || ZDOMan.instance == null) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(hit.m_attacker);
            return zdo != null && zdo.GetBool(UStone.KSpawned, false);
        }

        /// <summary>
        /// True when the position's zone is one of the active zones.
        /// </summary>
        internal static bool InActiveZone(Vector3 pos)
        {
            return Zones.Count > 0 && Zones.Contains(ZoneSystem.GetZone(pos));
        }
    }
}
