/*
 * Shares explored areas and map pins among players, relayed through the server. ClientStep runs
 * repeatedly on each client that is not dedicated, on three schedules. Every 2 s it records the
 * player's position once the player has moved far enough and sends it. Every 1 s it reveals
 * positions received from others. Every 3 s it scans for new icon pins to send. OnRequest on the
 * server rate-limits each sender per kind, rebuilds the payload with the sender's UID in front and
 * broadcasts it. OnShare on each client drops its own echo, queues explore points for Reveal and
 * adds pins not already present.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Lets co-op players share what they have explored. Each client samples its
    // own position as it walks and sends the points to the server, which relays
    // them to the others, who reveal the same circle through the game's own
    // Explore path.
    //
    // Pins are shared as well: an icon pin someone places is broadcast so the
    // whole party sees the same markers.
    // Client-side, server-relayed.
    internal static class MapShare
    {
        /// <summary>
        /// Request name for client-to-server packages; the server answers on the RPC after it.
        /// </summary>
        internal const string RpcRequest = "Cynotix.UQ.MapShareReq";
        internal const string RpcShare = "Cynotix.UQ.MapShare";

        /// <summary>
        /// Every package starts with one of these kind values.
        /// </summary>
        private const int KindExplore = 0;
        private const int KindPin = 1;
        /// <summary>
        /// Limit on entries per package, applied when sending and again when reading.
        /// </summary>
        private const int MaxPerPackage = 16;

        /// <summary>
        /// Delegate to the minimap's private Explore(int, int), which returns whether the pixel
        /// changed; when it is null, Reveal discards incoming points.
        /// </summary>
        private static readonly System.Func<Minimap, int, int, bool> ExplorePixel = MakeExplorePixel();
        private static readonly AccessTools.FieldRef<Minimap, Texture2D> FogRef =
            PinRef<Texture2D>("m_fogTexture");
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> PinsRef =
            PinRef<List<Minimap.PinData>>("m_pins");
        private static readonly AccessTools.FieldRef<Minimap, Minimap.PinData> NamingRef =
            PinRef<Minimap.PinData>("m_namePin");

        // ---- client state ----
        private static Minimap _map;
        private static float _mapSeenAt;
        /// <summary>
        /// Starts infinitely far away so the first sample is always taken.
        /// </summary>
        private static Vector3 _lastShared = new Vector3(float.MaxValue, 0f, 0f);
        private static readonly List<Vector3> Pending = new List<Vector3>();
        /// <summary>
        /// Keys of pins already shared or received, so the same pin is never sent twice.
        /// </summary>
        private static readonly HashSet<string> KnownPins = new HashSet<string>();
        /// <summary>
        /// Pin objects ScanPins has already examined, so each one is processed only once.
        /// </summary>
        private static readonly HashSet<Minimap.PinData> SeenPins = new HashSet<Minimap.PinData>();
        /// <summary>
        /// Until the first scan after a reset, existing pins are only recorded, not sent.
        /// </summary>
        private static bool _pinsPrimed;
        /// <summary>
        /// Positions received from other players and waiting for Reveal; OnShare caps it at 512.
        /// </summary>
        private static readonly List<Vector3> Incoming = new List<Vector3>();
        private static readonly List<Minimap.PinData> NewPins = new List<Minimap.PinData>();

        // ---- server state ----
        private static readonly Dictionary<long, float> LastRequest = new Dictionary<long, float>();

        // Private members are reached via reflection, cached once. A member that
        // cannot be found leaves its feature off rather than breaking the game.
        private static System.Func<Minimap, int, int, bool> MakeExplorePixel()
        {
            try
            {
                var m = AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(int), typeof(int) });
                // With a null target, the delegate is open, so the Minimap is passed as its first
                // argument.
                return m == null ? null : AccessTools.MethodDelegate<System.Func<Minimap, int, int, bool>>(m, null, true);
            }
            catch { return null; }
        }

        private static AccessTools.FieldRef<Minimap, T> PinRef<T>(string name)
        {
            try { return AccessTools.FieldRefAccess<Minimap, T>(name); } catch { return null; }
        }

        private static bool ExploreOn { get { return Cfg.MapShareExplore != null && Cfg.MapShareExplore.Value; } }
        private static bool PinsOn { get { return Cfg.MapSharePins != null && Cfg.MapSharePins.Value; } }

        // ---------------------------------------------------------------- client

        internal static void ClientStep()
        {
            var net = ZNet.instance;
            if (net == null || net.IsDedicated()) return;
            var map = Minimap.instance;
            var player = Player.m_localPlayer;
            // Clearing _map makes the next call that has a map treat it as a new instance and
            // reset the state.
            if (map == null || player == null) { _map = null; return; }

            float now = Time.unscaledTime;
            if (!ReferenceEquals(map, _map))
            {
                // A new minimap instance means a different world or a fresh load,
                // so anything gathered on the old instance no longer applies.
                _map = map;
                _mapSeenAt = now;
                _pinsPrimed = false;
                KnownPins.Clear();
                SeenPins.Clear();
                Pending.Clear();
                Incoming.Clear();
                _lastShared = new Vector3(float.MaxValue, 0f, 0f);
            }

            if (ExploreOn && now >= _nextExplore)
            {
                _nextExplore = now + 2f;
                var pos = player.transform.position;
                // 400 is the squared distance, so a new point is taken only after moving more than
                // 20 units; positions at a height of 3000 or above are never shared.
                if (pos.y < 3000f && (pos - _lastShared).sqrMagnitude > 400f)
                {
                    _lastShared = pos;
                    Pending.Add(pos);
                }
                if (Pending.Count > 0) Flush(KindExplore);
            }

            if (Incoming.Count > 0 && now >= _nextReveal)
            {
                _nextReveal = now + 1f;
                Reveal(map);
            }

            bool pinsNow = PinsOn;
            // Switching pin sharing resets tracking, so when it is turned back on, existing pins
            // are primed again rather than sent in bulk.
            if (pinsNow != _pinsWereOn)
            {
                _pinsWereOn = pinsNow;
                _pinsPrimed = false;
                KnownPins.Clear();
                SeenPins.Clear();
            }
            // Pin scans wait until a new map has existed for 10 seconds, and need the pins field
            // to have been found.
            if (pinsNow && now >= _nextPins && now - _mapSeenAt > 10f && PinsRef != null)
            {
                _nextPins = now + 3f;
                ScanPins(map, true);
            }
        }

        /// <summary>
        /// Due times in unscaled seconds; they are not reset when the map changes.
        /// </summary>
        private static float _nextExplore;
        private static float _nextPins;
        private static float _nextReveal;
        private static bool _pinsWereOn;

        // Walks the pins the game currently holds and finds the ones that are new
        // to us. With share set, the new shareable ones are sent to the server.
        private static void ScanPins(Minimap map, bool share)
        {
            var pins = PinsRef(map);
            if (pins == null) return;
            var naming = NamingRef != null ? NamingRef(map) : null;
            NewPins.Clear();
            for (int i = 0; i < pins.Count; i++)
            {
                var pin = pins[i];
                if (pin == null || SeenPins.Contains(pin)) continue;
                if (ReferenceEquals(pin, naming)) continue; // the one being typed right now
                // After priming, at most 16 new pins are taken per scan; pins beyond that are not
                // yet marked as seen, so later scans pick them up.
                if (_pinsPrimed && NewPins.Count >= MaxPerPackage) break;
                SeenPins.Add(pin);
                if (!Shareable(pin)) continue;
                if (!KnownPins.Add(Key(pin))) continue; // already known
                // During the priming scan, pins are only recorded.
                if (_pinsPrimed && share) NewPins.Add(pin);
            }
            _pinsPrimed = true;
            // SeenPins keeps references to pins that have since been removed, so it is trimmed to
            // the current pins once it grows past twice their count plus 64, for example past 264
            // with 100 pins.
            if (SeenPins.Count > pins.Count * 2 + 64) SeenPins.IntersectWith(pins);
            if (NewPins.Count == 0) return;

            // Layout: kind, count, then for each pin its position, its type as an int and its
            // name, in the order OnRequest reads them.
            var pkg = new ZPackage();
            pkg.Write(KindPin);
            pkg.Write(NewPins.Count);
            for (int i = 0; i < NewPins.Count; i++)
            {
                pkg.Write(NewPins[i].m_pos);
                pkg.Write((int)NewPins[i].m_type);
                pkg.Write(NewPins[i].m_name ?? "");
            }
            NewPins.Clear();
            ServerAuth.ToServer(RpcRequest, pkg, OnRequest);
        }

        // Pin identity ignores ownership: type, rounded position and name.
        private static string Key(Minimap.PinData p)
        {
            // Example: a pin at (123.6, 0, -40.2) named "Camp" gives its type value, then 124, -40
            // and Camp, so pins within rounding distance of each other with the same type and name
            // count as the same pin.
            return ((int)p.m_type) + "|" + Mathf.RoundToInt(p.m_pos.x) + "|"
                 + Mathf.RoundToInt(p.m_pos.z) + "|" + p.m_name;
        }

        // Only saved, unowned icon pins are shared.
        private static bool Shareable(Minimap.PinData p)
        {
            // Unsaved pins and pins with a non-zero owner are excluded.
            if (p == null || !p.m_save || p.m_ownerID != 0L) return false;
            switch (p.m_type)
            {
                case Minimap.PinType.Icon0:
                case Minimap.PinType.Icon1:
                case Minimap.PinType.Icon2:
                case Minimap.PinType.Icon3:
                case Minimap.PinType.Icon4: return true;
            }
            return false;
        }

        private static void Flush(int kind)
        {
            if (Pending.Count == 0) return;
            var pkg = new ZPackage();
            pkg.Write(kind);
            // Only the first 16 pending points are sent; Pending is cleared either way.
            int n = Mathf.Min(Pending.Count, MaxPerPackage);
            pkg.Write(n);
            for (int i = 0; i < n; i++) pkg.Write(Pending[i]);
            Pending.Clear();
            ServerAuth.ToServer(RpcRequest, pkg, OnRequest);
        }

        // ---------------------------------------------------------------- server

        internal static void OnRequest(long sender, ZPackage pkg)
        {
            try
            {
                var net = ZNet.instance;
                if (net == null || !net.IsServer() || pkg == null) return;
                int kind = pkg.ReadInt();
                float now = Time.unscaledTime;
                // Combines sender and kind into one key, so kinds 0 and 1 from one sender give
                // sender*4 and sender*4+1.
                long slot = sender * 4 + kind;
                float last;
                // A request of the same kind within 1 second of the last accepted one is dropped
                // whole.
                if (LastRequest.TryGetValue(slot, out last) && now - last < 1f) return;
                // Emptying the map once it holds more than 512 entries bounds its size, but also
                // resets every sender's limit.
                if (LastRequest.Count > 512) LastRequest.Clear();
                LastRequest[slot] = now;
                // The timestamp is recorded before this check, so even rejected kinds count toward
                // the rate limit.
                if ((kind == KindExplore && !ExploreOn) || (kind == KindPin && !PinsOn)
                    || (kind != KindExplore && kind != KindPin)) return;

                // A negative count becomes 0, and counts above 16 are cut to 16.
                int n = Mathf.Clamp(pkg.ReadInt(), 0, MaxPerPackage);
                var outPkg = new ZPackage();
                // Outgoing layout: original sender UID, kind, count, then the entries; the UID
                // lets OnShare skip a client's own data.
                outPkg.Write(sender);
                outPkg.Write(kind);
                outPkg.Write(n);
                for (int i = 0; i < n; i++)
                {
                    outPkg.Write(pkg.ReadVector3());
                    if (kind == KindPin)
                    {
                        outPkg.Write(pkg.ReadInt());
                        outPkg.Write(PortalSystem.Clean(pkg.ReadString(), 60));
                    }
                }
                // 0 relays to every client; each of them skips its own request by UID.
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcShare, new object[] { outPkg });
            }
            catch (System.Exception e) { Plugin.Warn("Map sharing (server): " + e.Message); }
        }

        internal static void OnShare(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null || !ServerAuth.FromServer(sender)) return;
                var net = ZNet.instance;
                if (net == null || net.IsDedicated()) return;
                long origin = pkg.ReadLong();
                if (origin == ZNet.GetUID()) return; // our own request coming back
                var map = Minimap.instance;
                if (map == null) return;
                int kind = pkg.ReadInt();
                // The count is clamped here too, since it comes from the package.
                int n = Mathf.Clamp(pkg.ReadInt(), 0, MaxPerPackage);
                for (int i = 0; i < n; i++)
                {
                    var pos = pkg.ReadVector3();
                    if (kind == KindExplore)
                    {
                        // Explore points are only queued here; Reveal applies them on ClientStep's
                        // 1-second schedule.
                        if (ExploreOn && Incoming.Count < 512) Incoming.Add(pos);
                        continue;
                    }
                    // Type and name are read even when the pin is skipped, so the next entry stays
                    // aligned.
                    var type = (Minimap.PinType)pkg.ReadInt();
                    var name = pkg.ReadString() ?? "";
                    if (!PinsOn || PinsRef == null) continue;
                    if (type != Minimap.PinType.Icon0 && type != Minimap.PinType.Icon1
                        && type != Minimap.PinType.Icon2 && type != Minimap.PinType.Icon3
                        && type != Minimap.PinType.Icon4) continue;
                    // A pin of the same type within 2 units counts as already present.
                    if (HasPinNear(map, pos, type)) continue;
                    var pin = PortalPins.AddPin(map, pos, name, type, true);
                    // Recording the new pin in both sets stops the next ScanPins from sending it
                    // back to the server.
                    if (pin != null) { KnownPins.Add(Key(pin)); SeenPins.Add(pin); }
                }
            }
            catch (System.Exception e) { Plugin.Warn("Map sharing: " + e.Message); }
        }

        // Applies shared patches through the game's own Explore path. A relayed
        // patch is consumed whether or not it changes the fog; the fog texture is
        // only re-applied when some pixel changed.
        private static void Reveal(Minimap map)
        {
            if (Incoming.Count == 0) return;
            if (ExplorePixel == null || FogRef == null || !ExploreOn) { Incoming.Clear(); return; }
            int tex = map.m_textureSize;
            float pix = map.m_pixelSize;
            if (tex <= 0 || pix <= 0f) { Incoming.Clear(); return; }
            // Explore radius in fog pixels, rounded up; for example, 50 units at a pixel size of
            // 12 gives ceil(4.17) = 5.
            int radius = Mathf.CeilToInt(map.m_exploreRadius / pix);
            int centre = tex / 2;
            bool changed = false;
            for (int i = 0; i < Incoming.Count; i++)
            {
                var pos = Incoming[i];
                // World origin maps to the texture centre; for example, with a texture of 256 and
                // a pixel size of 12, x = 120 maps to 10 + 128 = 138.
                int cx = Mathf.RoundToInt(pos.x / pix + centre);
                int cz = Mathf.RoundToInt(pos.z / pix + centre);
                for (int z = cz - radius; z <= cz + radius; z++)
                {
                    if (z < 0 || z >= tex) continue;
                    for (int x = cx - radius; x <= cx + radius; x++)
                    {
                        if (x < 0 || x >= tex) continue;
                        int dx = x - cx, dz = z - cz;
                        // Skips corner pixels so that only a filled circle is revealed.
                        if (dx * dx + dz * dz > radius * radius) continue;
                        if (ExplorePixel(map, x, z)) changed = true;
                    }
                }
            }
            Incoming.Clear();
            // The fog texture is uploaded once, after all points, and only if some pixel changed.
            if (changed)
            {
                var fog = FogRef(map);
                if (fog != null) fog.Apply();
            }
        }

        // A pin of the same kind close by means it is already there.
        private static bool HasPinNear(Minimap map, Vector3 pos, Minimap.PinType type)
        {
            var pins = PinsRef(map);
            if (pins == null) return false;
            for (int i = 0; i < pins.Count; i++)
            {
                var p = pins[i];
                // A squared distance below 4 means closer than 2 units.
                if (p != null && p.m_type == type && (p.m_pos - pos).sqrMagnitude < 4f) return true;
            }
            return false;
        }
    }
}
