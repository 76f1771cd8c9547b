using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Every ship and cart on the server, on your map.
    internal static class VehicleMarkers
    {
        internal const string RpcName = "Cynotix.UQ.Vehicles";
        internal const string RpcAsk = "Cynotix.UQ.VehiclesAsk";

        // How often the server rebuilds its picture. Spread over 400 ZDOs per frame,
        // so the work lands across a few frames instead of one.
        private const float RoundEvery = 3f;

        // At most this many ships and carts per round.
        private const int MaxEntries = 300;

        // Envelope kinds.
        private const byte KindFull = 1;
        private const byte KindDelta = 2;

        // Entry kinds.
        private const int ShipKind = 0;
        private const int CartKind = 1;

        // A vehicle that moved less than this is not sent again.
        private const float MoveEnough = 2f;

        // One answer per player per this many seconds.
        private const float AskEvery = 2f;

        private static bool _built;
        private static bool _scanning;
        private static float _nextRound;
        private static bool _sentSomething;
        private static int _version;
        private static ZNet _session;
        private static float _nextRefresh;
        private static bool _inMapFilled;
        private static bool _inMapAll;

        // --- server ---------------------------------------------------------

        private static bool ShipsOn { get { return Cfg.ShowShipsOnMap != null && Cfg.ShowShipsOnMap.Value; } }
        private static bool CartsOn { get { return Cfg.ShowCartsOnMap != null && Cfg.ShowCartsOnMap.Value; } }

        // Which prefab names are a ship and which are a cart. Built on first use.
        private static readonly List<string> ShipNames = new List<string>();
        private static readonly List<string> CartNames = new List<string>();

        private static readonly List<ZDO> Zdos = new List<ZDO>();
        private static readonly List<Entry> Building = new List<Entry>();
        private static readonly Dictionary<ZDOID, Entry> Sent = new Dictionary<ZDOID, Entry>();
        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();

        private static void BuildNames()
        {
            // Set first and cleared again if the scene is missing, so the caller can tell a failed
            // build.
            _built = true;
            ShipNames.Clear();
            CartNames.Clear();
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) { _built = false; return; }
            for (int i = 0; i < scene.m_prefabs.Count; i++)
            {
                GameObject prefab = scene.m_prefabs[i];
                if (prefab == null) continue;

                // A ship is a Ship with a piece.
                if (prefab.GetComponent<Ship>() != null && prefab.GetComponent<Piece>() != null) ShipNames.Add(prefab.name);

                // A cart is a Vagon with a piece.
                else if (prefab.GetComponent<Vagon>() != null && prefab.GetComponent<Piece>() != null) CartNames.Add(prefab.name);
            }
        }

        internal static void ServerStep()
        {
            ZNet zn = ZNet.instance;
            if (zn == null || !zn.IsServer() || ZDOMan.instance == null || ZNetScene.instance == null)
                return;

            // Per session: a new server starts from an empty picture.
            if (zn != _session)
            {
                // _built and the name lists survive a new session; only the sent picture and the
                // ask table start over.
                _session = zn;
                Sent.Clear();
                LastAsk.Clear();
                _version = 0;
                _scanning = false;
                _sentSomething = false;
            }

            bool ships = ShipsOn;
            bool carts = CartsOn;

            if (!ships && !carts)
            {
                // Off: drop an in-flight scan and, if anything was ever sent, tell clients
                // to forget. _scanning cleared, so Wanted is not rebuilt per frame.
                _scanning = false;
                if (_sentSomething)
                {
                    _sentSomething = false;
                    Sent.Clear();
                    _version++;
                    // Sent was just cleared, so this full snapshot has zero entries and clients
                    // drop every marker.
                    Broadcast(FullPackage());
                }
                return;
            }

            // Next round, or keep spreading the one in progress.
            float now = Time.time;
            if (!_scanning)
            {
                if (now < _nextRound) return;
                // BuildNames once, when a vehicle map icon is first on; the name lists
                // are cached and reused.
                if (!_built) BuildNames();
                if (!_built) return;   // try again next frame, not next round
                Wanted.Clear();
                ShipHashes.Clear();
                if (ships)
                    for (int i = 0; i < ShipNames.Count; i++)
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

            try
            {
                // A false result leaves _scanning set, so the next frame continues this same
                // round.
                if (!Sweep.Step(Zdos, 400)) return;

                // Vehicles past MaxEntries never reach Building. In Finish they count as unseen
                // and are sent as removed.
                for (int i = 0; i < Zdos.Count && Building.Count < MaxEntries; ++i)
                {
                    ZDO zdo = Zdos[i];
                    if (zdo == null) continue;
                    Entry entry;
                    int prefabHash = zdo.GetPrefab();
                    entry.Id = zdo.m_uid;
                    // Wanted holds only ship and cart names, so anything that is not a ship hash
                    // is a cart. With ships off, ShipHashes is empty and all entries are carts.
                    entry.Kind = ShipHashes.Contains(prefabHash) ? ShipKind : CartKind;
                    entry.Prefab = prefabHash;
                    entry.Pos = zdo.GetPosition();
                    Building.Add(entry);
                }
                Zdos.Clear();   // the sweep no longer uses this buffer, but drop the rooted ZDO references promptly
                Finish(now);
            }
            catch (Exception e)
            {
                // Stop for this round and go again later. A scan must never kill its
                // own loop for good.
                Plugin.Warn("Vehicle markers stopped for this round: " + e.Message);
                _scanning = false;
                _nextRound = now + RoundEvery;
                Zdos.Clear();   // the sweep no longer uses this buffer, but drop the rooted ZDO references promptly
            }
        }

        // Where the scan is up to. Spread over frames.
        private static readonly ZdoSweep Sweep = new ZdoSweep();
        private static readonly List<string> Wanted = new List<string>();
        private static readonly HashSet<int> ShipHashes = new HashSet<int>();
        private static readonly List<Entry> Changed = new List<Entry>();
        private static readonly List<ZDOID> Removed = new List<ZDOID>();
        private static readonly HashSet<ZDOID> Seen = new HashSet<ZDOID>();

        private static void Finish(float now)
        {
            _scanning = false;
            _nextRound = now + RoundEvery;
            _sentSomething = true;

            // What CHANGED against what the clients already hold.
            Changed.Clear();
            Removed.Clear();
            Seen.Clear();
            for (int i = 0; i < Building.Count; i++)
            {
                Entry s = Building[i];
                // The same ZDO can appear twice in a round; only its first entry counts.
                if (!Seen.Add(s.Id)) continue;
                Entry old;
                // A changed kind or prefab is resent even if the vehicle did not move.
                if (Sent.TryGetValue(s.Id, out old) && old.Kind == s.Kind && old.Prefab == s.Prefab)
                {
                    // The squared distance is compared against 2 × 2 = 4. A skipped entry keeps
                    // its old position in Sent, so slow drift is sent once it is 2 m from the last
                    // sent spot. A 1.5 m move gives 2.25 and is not sent.
                    if ((old.Pos - s.Pos).sqrMagnitude < MoveEnough * MoveEnough) continue;
                }
                Sent[s.Id] = s;
                Changed.Add(s);
            }
            // Removals are collected first, because Sent cannot be changed while it is being
            // enumerated.
            foreach (KeyValuePair<ZDOID, Entry> kvp in Sent)
                if (!Seen.Contains(kvp.Key)) Removed.Add(kvp.Key);
            // Only forget what has actually been told to go, and then forget it.
            for (int i = 0; i < Removed.Count; i++) Sent.Remove(Removed[i]);

            Seen.Clear();
            Building.Clear();
            // A round with nothing new sends nothing and leaves _version as it is.
            if (Changed.Count == 0 && Removed.Count == 0) return;

            // Each delta names the version it builds on and the one it produces. A client applies
            // it only when the first matches what it holds, so a missed delta makes it ask for a
            // full snapshot. For example, with _version 7 this writes basis 7 and version 8.
            int basis = _version;
            _version++;
            ZPackage pkg = new ZPackage();
            pkg.Write(KindDelta);
            pkg.Write(basis);
            pkg.Write(_version);
            pkg.Write(Changed.Count);
            for (int i = 0; i < Changed.Count; ++i) WriteEntry(pkg, Changed[i]);
            pkg.Write(Removed.Count);
            for (int i = 0; i < Removed.Count; ++i) pkg.Write(Removed[i]);
            // The lists are reused, so nothing here may keep either; the package has
            // already copied what it was given.
            Changed.Clear();
            Removed.Clear();
            Broadcast(pkg);
        }

        private static void WriteEntry(ZPackage pkg, Entry e)
        {
            pkg.Write(e.Id);
            // Kind goes out as one byte; ShipKind and CartKind both fit.
            pkg.Write((byte)e.Kind);
            pkg.Write(e.Prefab);
            pkg.Write(e.Pos);
        }

        private static Entry ReadEntry(ZPackage pkg)
        {
            // Object initializers run left to right, so the reads follow the order WriteEntry
            // writes: id, kind as a byte, prefab, position.
            return new Entry { Id = pkg.ReadZDOID(), Kind = pkg.ReadByte(), Prefab = pkg.ReadInt(), Pos = pkg.ReadVector3() };
        }

        private static ZPackage FullPackage()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(KindFull);
            pkg.Write(_version);
            pkg.Write(Sent.Count);
            foreach (KeyValuePair<ZDOID, Entry> kvp in Sent) WriteEntry(pkg, kvp.Value);
            return pkg;
        }

        private static void Broadcast(ZPackage pkg)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            ZNet zn = ZNet.instance;
            if (zn != null && zn.IsDedicated() && zn.GetPeers().Count == 0) return;
            rpc.InvokeRoutedRPC(0L, RpcName, pkg);
        }

        internal static void OnAsk(long sender, ZPackage pkg)
        {
            try
            {
                // Only the server answers, and once per player per couple of seconds
                // whatever they press.
                ZNet zn = ZNet.instance;
                if (zn == null || !zn.IsServer() || ZRoutedRpc.instance == null) return;
                float now = Time.unscaledTime;
                float last;
                // Unscaled time, so the limit holds whatever the game's time scale is.
                if (LastAsk.TryGetValue(sender, out last) && now - last < AskEvery) return;
                // Keep the table bounded across reconnects.
                if (LastAsk.Count > 512) LastAsk.Clear();
                LastAsk[sender] = now;
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcName, FullPackage());
            }
            catch (Exception e) { Plugin.Warn("Vehicle markers (server): " + e.Message); }
        }

        // Bind the lookup to a delegate once; null if that fails.
        private static Func<Minimap, Vector3, bool> MakeExplored()
        {
            // The delegate takes the Minimap instance as its first argument.
            try { return Explored == null ? null : AccessTools.MethodDelegate<Func<Minimap, Vector3, bool>>(Explored); }
            catch { return null; }
        }

        private static bool IsExplored(Minimap map, Vector3 pos)
        {
            if (ExploredCall != null) return ExploredCall(map, pos);
            return (bool)Explored.Invoke(map, new object[] { pos });
        }

        internal static void OnReceive(long sender, ZPackage pkg)
        {
            // Trusted only when it came from the server you play on.
            try
            {
                if (pkg == null || !ServerAuth.FromServer(sender)) return;
                // A dedicated server builds its own picture in ServerStep.
                if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;

                byte kind = pkg.ReadByte();
                if (kind == KindFull)
                {
                    int v = pkg.ReadInt();
                    int n = pkg.ReadInt();
                    HashSet<ZDOID> now = new HashSet<ZDOID>();
                    // Entries past MaxEntries are left unread, and the loop ends there.
                    for (int i = 0; i < n && i < MaxEntries; i++)
                    {
                        Entry e = ReadEntry(pkg);
                        now.Add(e.Id);
                        Put(e);
                    }
                    // A full snapshot replaces the picture: markers whose id is not in it are
                    // dropped.
                    List<ZDOID> gone = new List<ZDOID>();
                    foreach (KeyValuePair<ZDOID, Pin> k in Pins)
                        if (!now.Contains(k.Key)) gone.Add(k.Key);
                    for (int i = 0; i < gone.Count; i++) Drop(gone[i]);
                    _clientVersion = v;
                }
                else if (kind == KindDelta)
                {
                    int from = pkg.ReadInt();
                    int to = pkg.ReadInt();
                    // A version below zero means no full snapshot has arrived yet, so no delta can
                    // apply.
                    if (_clientVersion < 0 || from != _clientVersion) { Ask(); return; }
                    int changedN = pkg.ReadInt();
                    for (int i = 0; i < changedN && i < MaxEntries; ++i) Put(ReadEntry(pkg));
                    int removedN = pkg.ReadInt();
                    // Removals are capped separately at 1200.
                    for (int i = 0; i < removedN && i < 1200; ++i) Drop(pkg.ReadZDOID());
                    // The version moves only after the whole delta has been applied.
                    _clientVersion = to;
                }
                else return;
                // Redraw on the next client step.
                _nextRefresh = 0f;
            }
            catch (Exception e) { Plugin.Warn("Vehicle markers: " + e.Message); }
        }

        private static void Put(Entry e)
        {
            Pin pin;
            // An existing Pin keeps its marker; only the data is replaced, and ClientStep moves
            // the marker.
            if (!Pins.TryGetValue(e.Id, out pin)) { pin = new Pin(); Pins[e.Id] = pin; }
            pin.Data = e;
        }

        private static int _clientVersion = -1;
        private static float _askedAt = -100f;

        private struct Entry { public ZDOID Id; public int Kind; public int Prefab; public Vector3 Pos; }
        private sealed class Pin { public Entry Data; public Minimap.PinData Marker; }
        private static readonly Dictionary<ZDOID, Pin> Pins = new Dictionary<ZDOID, Pin>();
        private static readonly Dictionary<int, Sprite> Icons = new Dictionary<int, Sprite>();

        // Discovery is looked up by name.
        private static readonly MethodInfo Explored = AccessTools.Method(typeof(Minimap), "IsExplored", new[] { typeof(Vector3) });
        /// <summary>
        /// Must stay below Explored, because static initializers run in text order. Above it,
        /// MakeExplored would see null and every lookup would go through the slower Invoke.
        /// </summary>
        private static readonly Func<Minimap, Vector3, bool> ExploredCall = MakeExplored();

        // The map's own pin list, to tell whether a marker is still on it.
        private static readonly FieldInfo PinList = AccessTools.Field(typeof(Minimap), "m_pins");
        private static readonly HashSet<Minimap.PinData> InMapSet = new HashSet<Minimap.PinData>();

        // The minimap the pins belong to.
        private static Minimap _map;

        private static void Drop(ZDOID id)
        {
            Pin pin;
            if (!Pins.TryGetValue(id, out pin)) return;
            Remove(pin);
            Pins.Remove(id);
        }

        private static void Remove(Pin pin)
        {
            if (pin.Marker != null && Minimap.instance != null) Minimap.instance.RemovePin(pin.Marker);
            pin.Marker = null;
        }

        // The icon is the piece's own, looked up once per prefab.
        private static Sprite IconFor(int prefabHash)
        {
            Sprite icon;
            if (Icons.TryGetValue(prefabHash, out icon)) return icon;
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            icon = piece != null ? piece.m_icon : null;
            // Only found icons are cached, so a prefab without one is looked up again each time.
            if (icon != null) Icons[prefabHash] = icon;
            return icon;
        }

        // Ask the server for a full snapshot, at most every 3 seconds.
        private static void Ask()
        {
            ZNet zn = ZNet.instance;
            if (zn == null || ZRoutedRpc.instance == null || Time.unscaledTime - _askedAt < 3f) return;
            if (zn.IsServer())
            {
                if (zn.IsDedicated()) return;
                _askedAt = Time.unscaledTime;      // a hosting player answers itself
                ZPackage reply = FullPackage();
                // Writing leaves the package's position at its end, so it is rewound before it is
                // read.
                reply.SetPos(0);                    // read from the start
                OnReceive(ZNet.GetUID(), reply);    // through the guard, and no routed hop to this machine
                return;
            }
            ZNetPeer server = zn.GetServerPeer();
            if (server == null) return;            // retried on the next interval, not marked as tried
            _askedAt = Time.unscaledTime;
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcAsk, new ZPackage());
        }

        internal static void ClientStep()
        {
            if (Time.unscaledTime < _nextRefresh) return;

            // Markers are redrawn at most twice a second, or at once after a snapshot or delta
            // sets _nextRefresh to 0.
            _nextRefresh = Time.unscaledTime + 0.5f;
            Minimap map = Minimap.instance;
            if (map == null || Explored == null) return;

            // A new session's map is a different minimap: the snapshot must be asked
            // for again.
            if (map != _map)
            {
                Pins.Clear();
                _map = map;
                _clientVersion = -1;
                _askedAt = -100f;
            }
            // Ask limits itself to once every 3 seconds, so this repeats at that pace until a
            // snapshot sets _clientVersion.
            if (_clientVersion < 0 && (ShipsOn || CartsOn) && (ConfigSync.ServerHasMod || (ZNet.instance != null && ZNet.instance.IsServer()))) Ask();  // ask once until the snapshot arrives
            _inMapFilled = false;
            try
            {
                foreach (KeyValuePair<ZDOID, Pin> kvp in Pins)
                {
                    Pin pin = kvp.Value;

                    // Shown only when its switch is on, the map rule allows it, and the
                    // spot is explored.
                    bool wanted = (pin.Data.Kind == ShipKind ? ShipsOn : CartsOn)
                        && MapIconRule.Allowed(pin.Data.Pos)
                        && IsExplored(map, pin.Data.Pos);
                    if (!wanted)
                    {
                        if (pin.Marker != null) Remove(pin);
                        continue;
                    }

                    // A marker the map no longer holds is made again.
                    if (pin.Marker != null && !InMap(map, pin.Marker)) pin.Marker = null;
                    if (pin.Marker == null)
                    {
                        Sprite icon = IconFor(pin.Data.Prefab);
                        // Without an icon no marker is made, and the next step tries again.
                        if (icon == null) continue;
                        pin.Marker = PortalPins.AddPin(map, pin.Data.Pos, "");
                        if (pin.Marker == null) continue;
                        MapIcons.Tag(pin.Marker, MapIcons.VehicleKind(ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(pin.Data.Prefab) : null, pin.Data.Kind == ShipKind));
                        pin.Marker.m_icon = icon;
                    }
                    else pin.Marker.m_pos = pin.Data.Pos;
                    if (pin.Marker != null && pin.Marker.m_uiElement != null)
                    {
                        pin.Marker.m_uiElement.localScale = new Vector3(1.5f, 1.5f, 1.5f);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Warn("Vehicle markers: " + e.Message);
                // After a failure, redrawing waits 5 seconds.
                _nextRefresh = Time.unscaledTime + 5f;
            }
            finally
            {
                // A set of live pin objects. Dropping it drops references only.
                InMapSet.Clear();
                _inMapFilled = false;
            }
        }

        // Filled once per client step; without the map's list every marker counts as present.
        private static bool InMap(Minimap map, Minimap.PinData marker)
        {
            if (!_inMapFilled)
            {
                _inMapFilled = true;
                InMapSet.Clear();
                List<Minimap.PinData> pins = PinList != null ? PinList.GetValue(map) as List<Minimap.PinData> : null;
                // If the field cannot be read, every marker counts as present and none is made
                // again.
                _inMapAll = pins == null;
                if (pins != null)
                    for (int i = 0; i < pins.Count; i++) InMapSet.Add(pins[i]);
            }
            return _inMapAll || InMapSet.Contains(marker);
        }
    }
}
