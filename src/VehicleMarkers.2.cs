/*
 * Server side, ServerStep works in rounds: it gathers vehicle ZDOs over several calls through
 * ZdoSweep, builds at most MaxEntries entries, and Finish compares them with Sent. When something
 * changed, Finish raises _version and broadcasts a delta labelled with its from and to versions.
 * Client side, OnReceive applies a full or delta package to Pins. A delta that does not start at
 * the client's version triggers Ask, which gets a full package through RpcAsk and OnAsk, or
 * directly on a listen server. ClientStep turns Pins into minimap pins twice a second, filtered by
 * the options, MapIconRule and the explored state.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// Map icons for ships and carts.
    /// The server sweeps the vehicle ZDOs, diffs against what was sent, and broadcasts the
    /// changes only. A client without a current snapshot asks for a full one.
    internal static class VehicleMarkers
    {
        /// <summary>
        /// Carries both full and delta packages; the first byte of each package tells them apart.
        /// </summary>
        internal const string RpcName = "Cynotix.UQ.Vehicles";
        /// <summary>
        /// Sent by a client to the server with an empty package to request a full snapshot.
        /// </summary>
        internal const string RpcAsk = "Cynotix.UQ.VehiclesAsk";
        /// <summary>
        /// Seconds between the end of one round and the start of the next.
        /// </summary>
        private const float RoundEvery = 3f;
        /// <summary>
        /// Limits both how many entries a round collects and how many entries the client reads from
        /// one package; vehicles beyond this count are left out.
        /// </summary>
        private const int MaxEntries = 300;
        private const byte KindFull = 1;
        private const byte KindDelta = 2;
        // Moves shorter than this are not resent.
        private const float MoveEnough = 2f;

        private static readonly List<string> ShipNames = new List<string>();
        private static readonly List<string> CartNames = new List<string>();
        private static readonly List<ZDO> Zdos = new List<ZDO>();
        private static readonly List<Entry> Building = new List<Entry>();
        /// <summary>
        /// The server's record of what clients were last told, keyed by vehicle ZDO id; FullPackage
        /// is written from it.
        /// </summary>
        private static readonly Dictionary<ZDOID, Entry> Sent = new Dictionary<ZDOID, Entry>();
        /// <summary>
        /// Peer id mapped to the unscaled time at which that peer was last sent a snapshot.
        /// </summary>
        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();
        private static readonly ZdoSweep Sweep = new ZdoSweep();
        private static readonly List<string> Wanted = new List<string>();
        /// <summary>
        /// Stable hashes of the ship prefab names; any other prefab the sweep returns is treated as
        /// a cart.
        /// </summary>
        private static readonly HashSet<int> ShipHashes = new HashSet<int>();
        private static readonly List<Entry> Changed = new List<Entry>();
        private static readonly List<ZDOID> Removed = new List<ZDOID>();
        private static readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();


        private sealed class Pin
        {
            public Entry Data;
            public Minimap.PinData Marker;
        }

        private static readonly Dictionary<ZDOID, Pin> Pins = new Dictionary<ZDOID, Pin>();
        private static readonly Dictionary<int, Sprite> Icons = new Dictionary<int, Sprite>();
        private static readonly MethodInfo Explored =
                AccessTools.Method(typeof(Minimap), "IsExplored", new System.Type[] { typeof(Vector3) });

        /// <summary>
        /// Version of the client's snapshot; -1 means there is none yet, and deltas are refused
        /// until a full package arrives.
        /// </summary>
        private static int _clientVersion = -1;
        /// <summary>
        /// Starts 100 s in the past so the first Ask passes its 3 s throttle.
        /// </summary>
        private static float _askedAt = -100f;

        // A new Minimap instance means the old pins are gone.
        private static Minimap _map;
        /// <summary>
        /// Set to 0 when a package arrives, so the next ClientStep redraws at once.
        /// </summary>
        private static float _nextRefresh;

        private static bool _scanning;
        private static float _nextRound;
        private static bool _sentSomething;
        /// <summary>
        /// Each delta moves clients from _version to _version + 1; a full package carries the
        /// current value.
        /// </summary>
        private static int _version;
        /// <summary>
        /// A different ZNet instance means a new session, so all server-side state is reset before
        /// the round logic runs.
        /// </summary>
        private static ZNet _session;

        private struct Entry
        {
            public ZDOID Id;
            public int Kind; // 0 ship, 1 wagon
            /// <summary>
            /// Stable prefab hash, used again on the client to look up the icon.
            /// </summary>
            public int Prefab;
            public Vector3 Pos;
        }

        /// <summary>
        /// Minimap's private pin list, read by InMap.
        /// </summary>
        private static readonly FieldInfo PinList =
                AccessTools.Field(typeof(Minimap), "m_pins");

        private static bool ShipsOn { get { return Cfg.ShowShipsOnMap != null && Cfg.ShowShipsOnMap.Value; } }
        private static bool CartsOn { get { return Cfg.ShowCartsOnMap != null && Cfg.ShowCartsOnMap.Value; } }

        // Vehicle prefab names are collected once from ZNetScene.
        private static bool _built;

        /// <summary>
        /// A prefab counts as a ship if it has Ship and Piece, or as a cart if it has Vagon and
        /// Piece. _built is set first and reset only when there is no scene, so a missing scene is
        /// retried next round. A scene with no such prefabs leaves both lists empty but marked
        /// built.
        /// </summary>
        private static void BuildNames()
        {
            _built = true;
            ShipNames.Clear();
            CartNames.Clear();
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) { _built = false; return; }

            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject go = scene.m_prefabs[i];
                if (go == null) continue;
                if (go.GetComponent<Ship>() != null && go.GetComponent<Piece>() != null) ShipNames.Add(go.name);
                else if (go.GetComponent<Vagon>() != null && go.GetComponent<Piece>() != null) CartNames.Add(go.name);
            }
        }

        internal static void ServerStep()
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null) return;

            // Clearing Sent and restarting at version 0 makes the next round report every vehicle
            // as changed.
            if (net != _session) { _session = net; Sent.Clear(); LastAsk.Clear(); _version = 0; _scanning = false; _sentSomething = false; }

            bool ships = ShipsOn;
            bool carts = CartsOn;
            if (!ships && !carts)
            {
                _scanning = false;
                // Runs once after both options are turned off: clearing Sent and broadcasting an
                // empty full package with a new version makes clients drop all of their pins.
                if (_sentSomething) { _sentSomething = false; Sent.Clear(); _version++; Broadcast(FullPackage()); }
                return;
            }

            float now = Time.time;
            if (!_scanning)
            {
                // Which names are wanted is fixed at the start of a round, so toggling an option
                // mid-round takes effect on the next round.
                if (now < _nextRound) return;
                if (!_built) BuildNames();
                if (!_built) return;
                Wanted.Clear();
                ShipHashes.Clear();
                if (ships) for (int i = 0; i < ShipNames.Count; i++)
                {
                    Wanted.Add(ShipNames[i]);
                    ShipHashes.Add(ShipNames[i].GetStableHashCode());
                }
                if (carts) Wanted.AddRange(CartNames);
                Sweep.Begin(Wanted);
                _scanning = true;
                Building.Clear();
                Zdos.Clear();
            }

            // A failure only skips this round.
            try
            {
                // While Step returns false the round is unfinished, and it continues on a later
                // call.
                if (!Sweep.Step(Zdos, 400)) return;
                for (int i = 0; i < Zdos.Count && Building.Count < MaxEntries; i++)
                {
                    ZDO zdo = Zdos[i];
                    if (zdo == null) continue;
                    Entry e;
                    e.Id = zdo.m_uid;
                    int hash = zdo.GetPrefab();
                    // Example: a hash found in ShipHashes gives Kind 0; any other prefab from the
                    // sweep gives Kind 1.
                    e.Kind = ShipHashes.Contains(hash) ? 0 : 1;
                    e.Prefab = hash;
                    e.Pos = zdo.GetPosition();
                    Building.Add(e);
                }
                Zdos.Clear();
                Finish(now);
            }
            catch (System.Exception ex) { Plugin.Warn("Vehicle markers stopped for this round: " + ex.Message); _scanning = false; _nextRound = now + RoundEvery; Zdos.Clear(); }
        }

        /// <summary>
        /// Duplicate ids in a round are skipped through Seen. When an unchanged entry is skipped,
        /// Sent keeps its older position. A ship drifting 1 m per round is therefore resent once it
        /// is 2 m from the position last sent, not from last round's position.
        /// </summary>
        private static void Finish(float now)
        {
            _scanning = false;
            _nextRound = now + RoundEvery;
            _sentSomething = true;
            Changed.Clear(); Removed.Clear(); Seen.Clear();

            for (int i = 0; i < Building.Count; i++)
            {
                Entry e = Building[i];
                if (!Seen.Add(e.Id)) continue;
                Entry old;
                if (Sent.TryGetValue(e.Id, out old) && old.Kind == e.Kind
                    && old.Prefab == e.Prefab && (old.Pos - e.Pos).sqrMagnitude < MoveEnough * MoveEnough)
                    continue;
                Sent[e.Id] = e;
                Changed.Add(e);
            }
            // Anything sent before but not seen this round is gone.
            foreach (KeyValuePair<ZDOID, Entry> kv in Sent) if (!Seen.Contains(kv.Key)) Removed.Add(kv.Key);
            for (int i = 0; i < Removed.Count; i++) Sent.Remove(Removed[i]);
            Seen.Clear(); Building.Clear();

            // With nothing changed there is no broadcast and no version bump, so clients stay in
            // step.
            if (Changed.Count == 0 && Removed.Count == 0) return;
            int from = _version;
            _version++;
            ZPackage pkg = new ZPackage();
            // Delta layout, in order: kind, from version, to version, changed count, the entries,
            // removed count, the removed ids.
            pkg.Write(KindDelta);
            pkg.Write(from);
            pkg.Write(_version);
            pkg.Write(Changed.Count);
            for (int i = 0; i < Changed.Count; i++) WriteEntry(pkg, Changed[i]);
            pkg.Write(Removed.Count);
            for (int i = 0; i < Removed.Count; i++) pkg.Write(Removed[i]);
            Changed.Clear(); Removed.Clear();
            Broadcast(pkg);
        }

        /// <summary>
        /// Must match ReadEntry field for field: id, kind as a byte, prefab hash, position.
        /// </summary>
        private static void WriteEntry(ZPackage pkg, Entry e)
        {
            pkg.Write(e.Id);
            pkg.Write((byte)e.Kind);
            pkg.Write(e.Prefab);
            pkg.Write(e.Pos);
        }

        private static Entry ReadEntry(ZPackage pkg)
        {
            Entry e;
            e.Id = pkg.ReadZDOID();
            e.Kind = pkg.ReadByte();
            e.Prefab = pkg.ReadInt();
            e.Pos = pkg.ReadVector3();
            return e;
        }

        /// <summary>
        /// Layout, in order: kind, version, count, then every entry in Sent.
        /// </summary>
        private static ZPackage FullPackage()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(KindFull);
            pkg.Write(_version);
            pkg.Write(Sent.Count);
            foreach (KeyValuePair<ZDOID, Entry> kv in Sent) WriteEntry(pkg, kv.Value);
            return pkg;
        }

        private static void Broadcast(ZPackage pkg)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            // A dedicated server without peers has nobody to send to.
            ZNet net = ZNet.instance;
            if (net != null && net.IsDedicated() && net.GetPeers().Count == 0) return;
            // Target 0L is ZRoutedRpc's address for every peer.
            rpc.InvokeRoutedRPC(0L, RpcName, pkg);
        }

        /// <summary>
        /// Replies only to the asking peer. Example: a peer asking at 10.0 s is answered; a second
        /// ask at 11.5 s is ignored; one at 12.1 s is answered.
        /// </summary>
        internal static void OnAsk(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer() || ZRoutedRpc.instance == null) return;
                // Once per peer every few seconds, so a botched join can not turn into a loop.
                float now = Time.unscaledTime;
                float last;
                if (LastAsk.TryGetValue(sender, out last) && now - last < 2f) return;
                // Wiping the whole table keeps it bounded; the only cost is that some peers can be
                // answered again sooner.
                if (LastAsk.Count > 512) LastAsk.Clear();
                LastAsk[sender] = now;
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcName, FullPackage());
            }
            catch (System.Exception ex) { Plugin.Warn("Vehicle markers (server): " + ex.Message); }
        }

        /// <summary>
        /// Drops packages that ServerAuth does not accept as coming from the server. A dedicated
        /// server has no map, so it ignores them too.
        /// </summary>
        internal static void OnReceive(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null) return;
                if (!ServerAuth.FromServer(sender)) return;
                ZNet net = ZNet.instance;
                if (net != null && net.IsDedicated()) return;

                byte kind = pkg.ReadByte();
                if (kind == KindFull)
                {
                    int version = pkg.ReadInt();
                    int count = pkg.ReadInt();
                    HashSet<ZDOID> keep = new HashSet<ZDOID>();
                    // Past MaxEntries the remaining entries are not read. Existing pins outside
                    // the kept set are then dropped.
                    for (int i = 0; i < count && i < MaxEntries; i++)
                    {
                        Entry e = ReadEntry(pkg);
                        keep.Add(e.Id);
                        Put(e);
                    }
                    // A full package is the whole truth: anything not in it went away.
                    List<ZDOID> drop = new List<ZDOID>();
                    foreach (KeyValuePair<ZDOID, Pin> kv in Pins) if (!keep.Contains(kv.Key)) drop.Add(kv.Key);
                    for (int i = 0; i < drop.Count; i++) Drop(drop[i]);
                    _clientVersion = version;
                }
                else if (kind == KindDelta)
                {
                    int from = pkg.ReadInt();
                    int to = pkg.ReadInt();
                    // Example: a client at version 5 that receives a delta from 6 to 7 missed a
                    // delta, so it asks for a full package and leaves the rest of this one unread.
                    if (_clientVersion < 0 || from != _clientVersion) { Ask(); return; }
                    int count = pkg.ReadInt();
                    for (int i = 0; i < count && i < MaxEntries; i++) Put(ReadEntry(pkg));
                    int gone = pkg.ReadInt();
                    for (int i = 0; i < gone && i < 1200; i++) Drop(pkg.ReadZDOID());
                    _clientVersion = to;
                }
                else return;

                _nextRefresh = 0f;
            }
            catch (System.Exception ex) { Plugin.Warn("Vehicle markers: " + ex.Message); }
        }

        /// <summary>
        /// Only the data is updated; the marker is created or moved on the next ClientStep.
        /// </summary>
        private static void Put(Entry e)
        {
            Pin pin;
            if (!Pins.TryGetValue(e.Id, out pin)) { pin = new Pin(); Pins[e.Id] = pin; }
            pin.Data = e;
        }

        private static void Drop(ZDOID id)
        {
            Pin pin;
            if (!Pins.TryGetValue(id, out pin)) return;
            Remove(pin);
            Pins.Remove(id);
        }

        /// <summary>
        /// Throttled to one request every 3 s. On a listen server the package is rewound with
        /// SetPos(0) so OnReceive reads it from the start, and it is passed in under this machine's
        /// own UID.
        /// </summary>
        private static void Ask()
        {
            ZNet net = ZNet.instance;
            if (net == null || ZRoutedRpc.instance == null) return;
            if (Time.unscaledTime - _askedAt < 3f) return;
            if (net.IsServer())
            {
                // A listen server's own client reads the snapshot directly.
                if (net.IsDedicated()) return;
                _askedAt = Time.unscaledTime;
                ZPackage pkg = FullPackage();
                pkg.SetPos(0);
                OnReceive(ZNet.GetUID(), pkg);
                return;
            }
            ZNetPeer server = net.GetServerPeer();
            if (server == null) return;
            _askedAt = Time.unscaledTime;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcAsk, new ZPackage());
        }

        /// <summary>
        /// Clearing the handle lets a later refresh add a fresh marker.
        /// </summary>
        private static void Remove(Pin pin)
        {
            if (pin.Marker != null && Minimap.instance != null) Minimap.instance.RemovePin(pin.Marker);
            pin.Marker = null;
        }

        private static Sprite IconFor(int prefabHash)
        {
            Sprite cached;
            if (Icons.TryGetValue(prefabHash, out cached)) return cached;
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            Sprite icon = piece != null ? piece.m_icon : null;
            // Never cache a miss; the prefab may not be available yet.
            if (icon != null) Icons[prefabHash] = icon;
            return icon;
        }

        internal static void ClientStep()
        {
            // Refreshes at most every 0.5 s of unscaled time.
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.5f;
            Minimap map = Minimap.instance;
            if (map == null || Explored == null) return;
            if (map != _map)
            {
                // Pins of an old map are gone; drop the list and ask again.
                Pins.Clear(); _map = map; _clientVersion = -1; _askedAt = -100f;
            }

            // Asks only if the server runs the mod or this machine is the server, and only while
            // at least one of the two options is on.
            if (_clientVersion < 0 && (ShipsOn || CartsOn)
                && (ConfigSync.ServerHasMod || (ZNet.instance != null && ZNet.instance.IsServer()))) Ask();

            // A failure pauses the refresh for a few seconds instead of repeating every tick.
            try
            {
                foreach (KeyValuePair<ZDOID, Pin> row in Pins)
                {
                    Pin pin = row.Value;
                    // The explored check is a reflected call, made once for each pin on every
                    // refresh.
                    bool show = (pin.Data.Kind == 0 ? ShipsOn : CartsOn)
                                && MapIconRule.Allowed(pin.Data.Pos)
                                && (bool)Explored.Invoke(map, new object[] { pin.Data.Pos });
                    if (!show)
                    {
                        if (pin.Marker != null) Remove(pin);
                        continue;
                    }

                    // Another mod clears pins between our ticks; a held handle draws nothing.
                    if (pin.Marker != null && !InMap(map, pin.Marker)) pin.Marker = null;
                    if (pin.Marker == null)
                    {
                        // Without an icon there is nothing to draw; retry on the next refresh.
                        Sprite icon = IconFor(pin.Data.Prefab);
                        if (icon == null) continue;
                        // A new pin is added with an empty label and then given the vehicle's
                        // piece icon.
                        pin.Marker = PortalPins.AddPin(map, pin.Data.Pos, "");
                        if (pin.Marker == null) continue;
                        pin.Marker.m_icon = icon;
                    }
                    else pin.Marker.m_pos = pin.Data.Pos;
                    // The 1.5 scale is applied again on every refresh.
                    if (pin.Marker.m_uiElement != null) pin.Marker.m_uiElement.localScale = new Vector3(1.5f, 1.5f, 1.5f);
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Warn("Vehicle markers: " + ex.Message);
                _nextRefresh = Time.unscaledTime + 5f;
            }
        }

        /// <summary>
        /// If the list cannot be read, the marker is assumed to be present, so no duplicate is
        /// added on each refresh.
        /// </summary>
        private static bool InMap(Minimap map, Minimap.PinData marker)
        {
            List<Minimap.PinData> pins = PinList != null ? PinList.GetValue(map) as List<Minimap.PinData> : null;
            return pins == null || pins.Contains(marker);
        }
    }
}
