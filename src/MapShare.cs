/*
 * Shares explored areas and plain map markers between players by way of the server. Each client
 * samples its own position every two seconds and scans its pins every three, sending batches of at
 * most sixteen entries. The server throttles each sender per kind, checks that the kind is
 * enabled, trims marker names and broadcasts the batch tagged with the sender's ID. Every other
 * client queues the positions for Reveal, which stamps circles into the fog texture once a second,
 * and adds markers it lacks nearby. A change of Minimap instance resets all per-map state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    /// <summary>
    /// Map sharing: explored positions and newly placed markers are sent to the server, which rate-limits
    /// each sender and relays them to everyone; receiving clients uncover the shared areas and add the
    /// markers they do not have yet. Only the five plain icon marker types are shared.
    /// Wire: packages "Cynotix.UQ.MapShareReq"/"Cynotix.UQ.MapShare".
    /// </summary>
    internal static class MapShare
    {
        internal const string RpcRequest = "Cynotix.UQ.MapShareReq";
        internal const string RpcShare = "Cynotix.UQ.MapShare";

        /// <summary>
        /// Private game members bound once by reflection; each is null if binding fails, and the
        /// features that use it then do nothing.
        /// </summary>
        private static readonly Func<Minimap, int, int, bool> ExplorePixel = MakeExplorePixel();
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> FogRef = PinRef<Texture2D>("m_fogTexture");
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PinsRef = PinRef<List<Minimap.PinData>>("m_pins");
        private static readonly AccessTools.FieldRef<Minimap, Minimap.PinData> NamingRef = PinRef<Minimap.PinData>("m_namePin");

        private static Func<Minimap, int, int, bool> MakeExplorePixel()
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(Minimap), "Explore", new Type[] { typeof(int), typeof(int) });
                return m != null ? AccessTools.MethodDelegate<Func<Minimap, int, int, bool>>(m) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Kind tag and first int of each package. After it comes the count, then per entry a
        /// Vector3, plus a type int and a name string for pins; the server prefixes the sender ID
        /// as a long.
        /// </summary>
        private const int KindExplore = 0;
        private const int KindPin = 1;
        /// <summary>
        /// Caps entries per package when sending and clamps the count on receipt.
        /// </summary>
        private const int MaxPerPackage = 16;

        /// <summary>
        /// Far-away start value so the first sampled position always counts as moved.
        /// </summary>
        private static Vector3 _lastShared = new Vector3(float.MaxValue, 0, 0);
        private static Minimap _map;
        private static float _mapSeenAt;
        private static readonly List<Vector3> Pending = new List<Vector3>();
        /// <summary>
        /// Keys of pins already known, own or received; a key is sent at most once.
        /// </summary>
        private static readonly HashSet<string> KnownPins = new HashSet<string>();
        /// <summary>
        /// Pin objects ScanPins has already examined, so each object is looked at only once.
        /// </summary>
        private static readonly HashSet<Minimap.PinData> SeenPins = new HashSet<Minimap.PinData>();
        /// <summary>
        /// Received positions not yet revealed, capped at 512 in OnShare.
        /// </summary>
        private static readonly List<Vector3> Incoming = new List<Vector3>();
        private static readonly List<Minimap.PinData> NewPins = new List<Minimap.PinData>();
        /// <summary>
        /// False until one scan has recorded the existing pins without sending them.
        /// </summary>
        private static bool _pinsPrimed;
        private static float _nextExplore;
        private static float _nextPins;
        private static float _nextReveal;
        /// <summary>
        /// Server-side time of the last accepted request, keyed by sender and kind.
        /// </summary>
        private static readonly Dictionary<long, float> LastRequest = new Dictionary<long, float>();

        /// <summary>Uncovers the explore radius around every received position, pixel by pixel, and
        /// uploads the fog texture once if anything changed.</summary>
        private static void Reveal(Minimap map)
        {
            if (Incoming.Count == 0) { return; }
            if (ExplorePixel == null || FogRef == null || !ExploreOn) { Incoming.Clear(); return; }
            int ts = map.m_textureSize;
            float ps = map.m_pixelSize;
            if (ts <= 0 || ps <= 0f) { Incoming.Clear(); return; }
            // Example: with exploreRadius 100 and pixelSize 12, r = ceil(8.33) = 9; on a 2048
            // texture a point at x = 120 maps to column round(10 + 1024) = 1034, since world
            // origin is the texture centre.
            int r = Mathf.CeilToInt(map.m_exploreRadius / ps);
            int center = ts / 2;
            bool any = false;
            for (int i = 0; i < Incoming.Count; i++)
            {
                Vector3 p = Incoming[i];
                int cx = Mathf.RoundToInt(p.x / ps + center);
                int cy = Mathf.RoundToInt(p.z / ps + center);
                for (int y = cy - r; y <= cy + r; y++)
                {
                    if (y < 0 || y >= ts) { continue; }
                    for (int x = cx - r; x <= cx + r; x++)
                    {
                        if (x < 0 || x >= ts) { continue; }
                        int dx = x - cx, dy = y - cy;
                        // Trims the square scan to the circle of radius r.
                        if (dx * dx + dy * dy > r * r) { continue; }
                        // A true result marks a change; only then is the texture uploaded, once
                        // after all points.
                        if (ExplorePixel(map, x, y)) { any = true; }
                    }
                }
            }
            // Points are dropped even when nothing changed, so each is revealed at most once.
            Incoming.Clear();
            if (any)
            {
                Texture2D fog = FogRef(map);
                if (fog != null) { fog.Apply(); }
            }
        }

        private static AccessTools.FieldRef<Minimap, T> PinRef<T>(string name)
        {
            try { return AccessTools.FieldRefAccess<Minimap, T>(name); } catch { return null; }
        }

        private static bool ExploreOn { get { return Cfg.MapShareExplore != null && Cfg.MapShareExplore.Value; } }
        private static bool PinsOn { get { return Cfg.MapSharePins != null && Cfg.MapSharePins.Value; } }
        private static bool _pinsWereOn;

        private static string Key(Minimap.PinData p)
        {
            // Type number, position rounded to whole units on x and z, then name; a pin at x 10.4,
            // z -3.6 named "camp" gives "<type>|10|-4|camp", so same-type pins that round to the
            // same place with the same name count as one.
            return ((int)p.m_type) + "|" + Mathf.RoundToInt(p.m_pos.x) + "|" + Mathf.RoundToInt(p.m_pos.z) + "|" + p.m_name;
        }

        private static bool Shareable(Minimap.PinData p)
        {
            // Only saved pins with owner ID 0 and one of the five plain icon types qualify.
            if (p == null || !p.m_save || p.m_ownerID != 0) { return false; }
            Minimap.PinType t = p.m_type;
            return t == Minimap.PinType.Icon0 || t == Minimap.PinType.Icon1 || t == Minimap.PinType.Icon2
                || t == Minimap.PinType.Icon3 || t == Minimap.PinType.Icon4;
        }

        internal static void ClientStep()
        {
            ZNet net = ZNet.instance;
            // A dedicated server has no local map to share from.
            if (net == null || net.IsDedicated()) { return; }
            Minimap map = Minimap.instance;
            Player player = Player.m_localPlayer;
            // Clearing _map makes the next valid map count as new.
            if (map == null || player == null) { _map = null; return; }
            float now = Time.unscaledTime;
            // A different Minimap instance resets everything tied to the old one and restarts the
            // ten-second wait before pin scans.
            if (!ReferenceEquals(map, _map))
            {
                _map = map;
                _mapSeenAt = now;
                _pinsPrimed = false;
                KnownPins.Clear();
                SeenPins.Clear();
                Pending.Clear();
                Incoming.Clear(); // stale pixels from the old map would mis-stamp the new one
                _lastShared = new Vector3(float.MaxValue, 0, 0);
            }
            if (ExploreOn && now >= _nextExplore)
            {
                _nextExplore = now + 2f;
                Vector3 pos = player.transform.position;
                // Positions above height 3000 are skipped, and a position is queued only after
                // moving more than 20 units from the last one queued.
                if (pos.y < 3000f
                    && (pos - _lastShared).sqrMagnitude > 20f * 20f)
                {
                    _lastShared = pos;
                    Pending.Add(pos);
                }
                if (Pending.Count > 0) { Flush(KindExplore); }
            }
            if (Incoming.Count > 0 && now >= _nextReveal) { _nextReveal = now + 1f; Reveal(map); }
            bool pins = PinsOn;
            // Toggling pin sharing re-primes, so pins placed while it was off are recorded, not
            // sent, on the next scan.
            if (pins != _pinsWereOn)
            {
                _pinsWereOn = pins;
                _pinsPrimed = false;
                KnownPins.Clear();
                SeenPins.Clear();
            }
            // Pin scans wait ten seconds after a map appears, then run every three seconds.
            if (pins && now >= _nextPins && now - _mapSeenAt > 10f && PinsRef != null)
            {
                _nextPins = now + 3f;
                ScanPins(map, true);
            }
        }

        /// <summary>
        /// The first pass after a reset only records pins; later passes collect unseen shareable
        /// pins whose key is new. Once sixteen are collected the loop stops before marking the
        /// rest, so those are found on the next pass.
        /// </summary>
        private static void ScanPins(Minimap map, bool share)
        {
            List<Minimap.PinData> pins = PinsRef(map);
            if (pins == null) { return; }
            Minimap.PinData naming = NamingRef != null ? NamingRef(map) : null;
            NewPins.Clear();
            for (int i = 0; i < pins.Count; i++)
            {
                Minimap.PinData p = pins[i];
                // The pin currently being named is skipped until naming ends, so it is shared with
                // its final name.
                if (p == null || SeenPins.Contains(p) || ReferenceEquals(p, naming)) { continue; }
                if (_pinsPrimed && NewPins.Count >= MaxPerPackage) { break; }
                SeenPins.Add(p);
                if (!Shareable(p)) { continue; }
                if (KnownPins.Add(Key(p)) && _pinsPrimed && share) { NewPins.Add(p); }
            }
            _pinsPrimed = true;
            // Drops objects no longer on the map once the set grows past twice the pin count plus
            // 64, e.g. beyond 264 for 100 pins.
            if (SeenPins.Count > pins.Count * 2 + 64) { SeenPins.IntersectWith(pins); }
            if (NewPins.Count == 0) { return; }
            ZPackage w = new ZPackage();
            // The literal 1 is KindPin.
            w.Write(1);
            w.Write(NewPins.Count);
            for (int i = 0; i < NewPins.Count; i++)
            {
                w.Write(NewPins[i].m_pos);
                w.Write((int)NewPins[i].m_type);
                w.Write(NewPins[i].m_name ?? "");
            }
            NewPins.Clear();
            ServerAuth.ToServer(RpcRequest, w, OnRequest);
        }

        private static void Flush(int kind)
        {
            if (Pending.Count == 0) { return; }
            ZPackage w = new ZPackage();
            w.Write(kind);
            // Only the first sixteen queued positions are written; the queue is then emptied.
            int n = Mathf.Min(Pending.Count, MaxPerPackage);
            w.Write(n);
            for (int i = 0; i < n; i++) { w.Write(Pending[i]); }
            Pending.Clear();
            ServerAuth.ToServer(RpcRequest, w, OnRequest);
        }

        internal static void OnRequest(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer() || pkg == null) { return; }
                int kind = pkg.ReadInt();
                float now = Time.unscaledTime;
                float last;
                // For kinds 0 and 1 each sender gets its own pair of rate slots, e.g. sender 10
                // uses keys 40 and 41.
                long rateKey = sender * 4 + kind;
                // A second request of the same kind within one second is dropped whole.
                if (LastRequest.TryGetValue(rateKey, out last) && now - last < 1f) { return; }
                // The table is emptied once it passes 512 entries, which resets every sender's
                // throttle.
                if (LastRequest.Count > 512) { LastRequest.Clear(); }
                LastRequest[rateKey] = now;
                // The timestamp is stored before this check, so a rejected kind still starts the
                // one-second wait.
                if ((kind == KindExplore && !ExploreOn) || (kind == KindPin && !PinsOn) || (kind != KindExplore && kind != KindPin)) { return; }
                // The client's count is clamped to 0–16, so the relay never reads more entries
                // than that.
                int n = Mathf.Clamp(pkg.ReadInt(), 0, MaxPerPackage);
                ZPackage w = new ZPackage();
                w.Write(sender);
                w.Write(kind);
                w.Write(n);
                for (int i = 0; i < n; i++)
                {
                    w.Write(pkg.ReadVector3());
                    if (kind == KindPin)
                    {
                        w.Write(pkg.ReadInt());
                        // Marker names pass through PortalSystem.Clean with limit 60 before
                        // relaying.
                        w.Write(PortalSystem.Clean(pkg.ReadString(), 60));
                    }
                }
                // Routed with target 0, as a broadcast; receivers recognise their own batch by the
                // sender ID written first.
                if (ZRoutedRpc.instance != null) { ZRoutedRpc.instance.InvokeRoutedRPC(0, RpcShare, new object[] { w }); }
            }
            catch (Exception e) { Plugin.Warn("Map sharing (server): " + e.Message); }
        }

        internal static void OnShare(long sender, ZPackage pkg)
        {
            try
            {
                // Packages not from the server are ignored.
                if (pkg == null || !ServerAuth.FromServer(sender)) { return; }
                ZNet net = ZNet.instance;
                if (net == null || net.IsDedicated()) { return; }
                // Skips the client's own batch as it comes back.
                if (pkg.ReadLong() == ZNet.GetUID()) { return; }
                Minimap map = Minimap.instance;
                if (map == null) { return; }
                int kind = pkg.ReadInt();
                int n = Mathf.Clamp(pkg.ReadInt(), 0, MaxPerPackage);
                for (int i = 0; i < n; i++)
                {
                    Vector3 pos = pkg.ReadVector3();
                    if (kind == KindExplore)
                    {
                        if (ExploreOn && Incoming.Count < 512) { Incoming.Add(pos); }
                    }
                    else
                    {
                        // Type and name are read before the settings check so the read position
                        // stays aligned for the next entry.
                        Minimap.PinType type = (Minimap.PinType)pkg.ReadInt();
                        string name = pkg.ReadString() ?? "";
                        if (!PinsOn || PinsRef == null) { continue; }
                        if (type != Minimap.PinType.Icon0 && type != Minimap.PinType.Icon1
                            && type != Minimap.PinType.Icon2 && type != Minimap.PinType.Icon3
                            && type != Minimap.PinType.Icon4) { continue; }
                        // A pin of the same type within 2 units counts as already present,
                        // whatever its name.
                        if (!HasPinNear(map, pos, type))
                        {
                            Minimap.PinData pin = PortalPins.AddPin(map, pos, name, type, true);
                            if (pin != null)
                            {
                                // Recording the key stops ScanPins from treating the received pin
                                // as new and sending it back out.
                                KnownPins.Add(Key(pin));
                                SeenPins.Add(pin); // never re-scan a shared pin in ScanPins
                            }
                        }
                    }
                }
            }
            catch (Exception e) { Plugin.Warn("Map sharing: " + e.Message); }
        }

        private static bool HasPinNear(Minimap map, Vector3 pos, Minimap.PinType type)
        {
            List<Minimap.PinData> pins = PinsRef(map);
            if (pins == null) { return false; }
            for (int i = 0; i < pins.Count; i++)
            {
                Minimap.PinData p = pins[i];
                if (p != null && p.m_type == type && (p.m_pos - pos).sqrMagnitude < 2f * 2f) { return true; }
            }
            return false;
        }
    }
}
