/*
 * Keeps a registry of player-built wards and layers custom shape, size, outline, map and sanctuary
 * behaviour on the game's PrivateArea, reaching its private methods through delegates that stay
 * null when a method is missing. A change starts in Send as RpcOpReq; on the server OnOpRequest
 * rate-limits it, resolves the sender's player id and admin flag, then either applies it through
 * OnOp or routes it as RpcOp to the peer that owns the ward's ZDO, where OnOp checks rights and
 * writes ZDO keys. Register must run for a ward before it joins All, and Unregister takes it out
 * of every list. Tick runs timed jobs: it rebuilds the sanctuary lists, rechecks bed and workbench
 * conditions, redraws outlines, and pushes the local player and owned monsters out of sanctuaries.
 * A separate request and reply pair carries the caller's ward count and the online player list
 * that MayPlace and the permit list use.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Player wards: shapes, sizes, visuals and an optional Sanctuary mode,
    // layered on the game's private areas. Permission, access checks and
    // enabling go through the game's own methods.
    internal static class WardSystem
    {
        // ---- messages ----
        // Change a ward: (Int proto, Int op, Long playerId, Bool isAdmin,
        // Package args). op: 1 = Toggle, 2 = Size (Int shape, Float x, Float z),
        // 3 = Permit (Bool add, Long target, String name), 4 = Visual
        // (Bool line, Bool dome), 5 = Sanctuary (Bool monsters, Bool
        // noPlants), 6 = Map (Bool show).
        internal const string RpcOp = "Cynotix.UQ.WardOp";
        // Client -> server: (Int proto, Long playerId) -> how many wards they
        // run, and which players are online (id + name).
        internal const string RpcReq = "Cynotix.UQ.WardReq";
        // Server -> client: (Int proto, Int count, Int n, then id+name pairs).
        internal const string RpcRes = "Cynotix.UQ.WardRes";
        /// <summary>
        /// Every package written here starts with this value, and every handler drops a package
        /// whose first int differs, so peers that use a different value ignore each other's
        /// messages.
        /// </summary>
        const int Proto = 1;
        /// <summary>
        /// These codes must match both the branches in OnOp and the argument layouts listed in the
        /// RpcOp comment above.
        /// </summary>
        internal const int OpToggle = 1, OpArea = 2, OpPermit = 3, OpVisual = 4, OpSanct = 5, OpMap = 6;
        /// <summary>
        /// Range in world units beyond a ward's bounding radius within which its outline is drawn;
        /// UpdateVisuals compares the squared distance against (80 + Bounding) squared.
        /// </summary>
        const float VisualRange = 80f;
        internal const float CheckEverySeconds = 1800f; // cap for CheckInterval
        internal static bool ForceAccess;

        // Client -> server request to change a ward: (Int proto, ZDOID ward,
        // Int op, Package args). The server checks the sender and forwards
        // RpcOp to the ward's owner.
        internal const string RpcOpReq = "Cynotix.UQ.WardOpReq";
        /// <summary>
        /// Incremented each time OnResponse rebuilds Online, so a reader can compare it with a
        /// stored value to tell when a fresh list has arrived.
        /// </summary>
        internal static int OnlineVersion;

        /// <summary>
        /// Filled lazily on the first CountWards call from the prefabs ZNetScene knows at that
        /// moment, and kept from then on.
        /// </summary>
        private static List<string> _wardPrefabs; // player wards present in this world
        /// <summary>
        /// Filled lazily by SanctuaryInWorldData and matched against ZDO.GetPrefab, so ward ZDOs
        /// can be recognised without a loaded object.
        /// </summary>
        private static HashSet<int> _wardHashes;  // their prefab hashes

        /// <summary>
        /// Deadlines in Time.time for the timed jobs in Tick; each starts at zero, so the first
        /// active Tick runs every job at once.
        /// </summary>
        static float _nextVisual;
        /// <summary>
        /// Records that ward visuals may be showing, so switching the system off hides them on one
        /// Tick and not on every Tick after.
        /// </summary>
        static bool _visualsOn;
        static float _nextList;
        static float _nextCheck;
        static float _nextBarrier;
        static float _nextMonsters;
        static float _nextGhostAsk;

        // ---- synced ward data ----
        internal static readonly int LineHash = "Cynotix.UQ.WLine".GetStableHashCode();
        /// <summary>
        /// Like the line key above, each key is built with GetStableHashCode, so the server and
        /// every client read and write the same ZDO entries.
        /// </summary>
        internal static readonly int DomeHash = "Cynotix.UQ.WDome".GetStableHashCode();
        internal static readonly int MonstersHash = "Cynotix.UQ.WMonsters".GetStableHashCode();
        internal static readonly int NoPlantsHash = "Cynotix.UQ.WNoPlants".GetStableHashCode();
        internal static readonly int ShapeHash = "Cynotix.UQ.WShape".GetStableHashCode();
        internal static readonly int XHash = "Cynotix.UQ.WSizeX".GetStableHashCode();
        internal static readonly int ZHash = "Cynotix.UQ.WSizeZ".GetStableHashCode();
        /// <summary>
        /// Game-time seconds since a bed and a workbench have been seen together inside the ward;
        /// CheckSanctuaries resets it to now whenever either is missing.
        /// </summary>
        internal static readonly int SinceHash = "Cynotix.UQ.WSince".GetStableHashCode();
        /// <summary>
        /// Game-time seconds before which CheckSanctuaries skips this ward.
        /// </summary>
        internal static readonly int NextHash = "Cynotix.UQ.WNext".GetStableHashCode();
        /// <summary>
        /// Whether the ward currently counts as a sanctuary; CheckSanctuaries writes it, and
        /// SanctuaryInWorldData and IsSanctuary read it.
        /// </summary>
        internal static readonly int SanctHash = "Cynotix.UQ.WSanct".GetStableHashCode();
        /// <summary>
        /// Bit 1 means no bed, bit 2 means no workbench, and 0 means both are present.
        /// </summary>
        internal static readonly int MissHash = "Cynotix.UQ.WMiss".GetStableHashCode();

        /// <summary>
        /// Every ward component registered on this peer; entries whose objects were destroyed
        /// compare as null and are dropped by Tick's list rebuild while sanctuaries are on.
        /// </summary>
        internal static readonly List<WardState> All = new List<WardState>(32);

        /// <summary>
        /// Worked values: 10 minutes gives 300 s; 1440 minutes gives 43200 s, which the cap lowers
        /// to 1800 s; 0 minutes is raised to 1 and gives 30 s.
        /// </summary>
        internal static float CheckInterval(int minutesNeeded)
        {
            // Half the needed time, between 15 s and the cap.
            return Mathf.Clamp(Mathf.Clamp(minutesNeeded, 1, 1440) * 30f, 15f,
                CheckEverySeconds);
        }

        // ---- game delegates (validated; missing => feature degrades) ----
        static D Del<D>(string name, params Type[] args) where D : Delegate
        {
            // Looks the method up on PrivateArea by name and parameter types and binds it as an
            // open-instance delegate whose first argument is the PrivateArea; the result is null
            // when no match exists, and a warning is logged only when binding throws.
            try
            {
                var m = AccessTools.Method(typeof(PrivateArea), name, args, null);
                return m != null ? AccessTools.MethodDelegate<D>(m) as D : null;
            }
            catch (Exception e)
            {
                Plugin.Warn("Ward: game method " + name + " unavailable: " + e.Message);
                return null;
            }
        }
        // Field accessor, or null when the field is missing.
        static AccessTools.FieldRef<T, F> SafeRef<T, F>(string name)
        {
            // FieldRefAccess is only tried once AccessTools.Field has found the field, and any
            // exception also yields null, so every caller has to test the ref for null before
            // calling it.
            try
            {
                return AccessTools.Field(typeof(T), name) != null
                    ? AccessTools.FieldRefAccess<T, F>(name) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// The delegates are resolved once, when the class is first initialised; IsPermitted then
        /// falls back to false, Permitted to an empty list, and OnOp skips the change whenever the
        /// matching delegate is null.
        /// </summary>
        static readonly Func<PrivateArea, long, bool> IsPermittedFn =
            Del<Func<PrivateArea, long, bool>>("IsPermitted", typeof(long));
        static readonly Action<PrivateArea, long, string> AddPermittedFn =
            Del<Action<PrivateArea, long, string>>("AddPermitted", typeof(long), typeof(string));
        static readonly Action<PrivateArea, long> RemovePermittedFn =
            Del<Action<PrivateArea, long>>("RemovePermitted", typeof(long));
        static readonly Action<PrivateArea, bool> SetEnabledFn =
            Del<Action<PrivateArea, bool>>("SetEnabled", typeof(bool));
        /// <summary>
        /// No parameter types are passed, which asks for the parameterless overload.
        /// </summary>
        static readonly Func<PrivateArea, List<KeyValuePair<long, string>>> GetPermittedFn =
            Del<Func<PrivateArea, List<KeyValuePair<long, string>>>>("GetPermittedPlayers");
        /// <summary>
        /// In this file the body ref is read by Move, the AI character ref by Ignored, and the
        /// placement ghost ref by Tick.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Character, Rigidbody> CharBody = SafeRef<Character, Rigidbody>("m_body");
        internal static readonly AccessTools.FieldRef<Character, ZNetView> CharNView = SafeRef<Character, ZNetView>("m_nview");
        static readonly AccessTools.FieldRef<BaseAI, Character> AiCharacter = SafeRef<BaseAI, Character>("m_character");
        internal static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost = SafeRef<Player, GameObject>("m_placementGhost");
        internal static readonly AccessTools.FieldRef<Player, Piece> HoveringPiece = SafeRef<Player, Piece>("m_hoveringPiece");

        /// <summary>
        /// The config entry can be null before configuration is bound, and the system then reports
        /// itself off.
        /// </summary>
        internal static bool Active { get { return Cfg.WardSystem != null && Cfg.WardSystem.Value; } }
        /// <summary>
        /// The sanctuary entry is read without a null check, but only once Active has confirmed the
        /// config is bound.
        /// </summary>
        internal static bool SanctuaryOn { get { return Active && Cfg.WardSanctuary.Value; } }

        // Only player-built wards count as such.
        internal static bool IsPlayerWard(PrivateArea a)
        {
            // The faction test keeps PrivateAreas that do not belong to the player faction out of
            // every ward feature.
            return a != null && a.m_ownerFaction == Character.Faction.Players;
        }

        /// <summary>
        /// Attaches one WardState per ward: it returns early for non-player areas, invalid net
        /// views or wards that already have the component, so calling it again for the same ward
        /// does nothing.
        /// </summary>
        internal static void Register(PrivateArea a)
        {
            if (!IsPlayerWard(a)) return;
            var nv = a.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return;
            var ws = a.GetComponent<WardState>();
            if (ws != null) return;

            ws = a.gameObject.AddComponent<WardState>();
            // Unity does not call Update on a disabled MonoBehaviour, so the component only works
            // when something else enables it or calls it directly.
            ws.enabled = false;
            ws.Area = a;
            ws.NView = nv;
            ws.Piece = a.GetComponent<Piece>();
            // The game's radius and marker settings are captured as they are at registration time.
            ws.VanillaRadius = a.m_radius;
            ws.VanillaMarkerRadius = a.m_areaMarker != null ? a.m_areaMarker.m_radius : a.m_radius;
            // Without an area marker, 64 segments is used as the stored segment count.
            ws.VanillaSegments = a.m_areaMarker != null ? a.m_areaMarker.m_nrOfSegments : 64;

            try
            {
                // Removing any earlier handler first means the registration below replaces it
                // rather than adding a second one.
                nv.Unregister(RpcOp);   // hot-reload safe
                // The handler captures this ws, so OnOp always acts on this ward, whoever the
                // sender is.
                nv.Register<ZPackage>(RpcOp, delegate(long sender, ZPackage pkg)
                {
                    OnOp(ws, sender, pkg);
                });
            }
            catch (Exception e)
            {
                Plugin.Warn("Ward message could not be registered: " + e.Message);
            }
            // The ward joins All even when message registration failed, so outlines and sanctuary
            // checks still apply to it.
            All.Add(ws);
        }

        internal static void Unregister(WardState ws)
        {
            // The sanctuary lists are rebuilt every second anyway, but removing the ward here
            // keeps it out of them in the meantime.
            All.Remove(ws);
            Sanct.Remove(ws);
            SanctBlock.Remove(ws);
        }

        internal static WardState Of(PrivateArea a)
        {
            return a != null ? a.GetComponent<WardState>() : null;
        }

        internal static int MinSize
        {
            // Taking the smaller of the two settings means a minimum set above the maximum falls
            // back to the maximum: min 50 with max 30 gives 30; both are then clamped into 1..100.
            get { return Mathf.Clamp(Mathf.Min(Cfg.WardMinSize.Value, Cfg.WardMaxSize.Value), 1, 100); }
        }
        internal static int MaxSize
        {
            get { return Mathf.Clamp(Cfg.WardMaxSize.Value, 1, 100); }
        }
        internal static float DefaultSize
        {
            // 32 unless the allowed range excludes it: a maximum of 20 gives 20, and a minimum of
            // 40 gives 40.
            get { return Mathf.Clamp(32f, MinSize, MaxSize); }
        }

        /// <summary>
        /// Any value outside 0..2 is rejected, and both Effective and OnOp rely on that to throw
        /// out bad shapes.
        /// </summary>
        internal static bool ShapeAllowed(int shape)
        {
            switch (shape)
            {
                case 0: return Cfg.WardAllowCircle.Value;
                case 1: return Cfg.WardAllowSquare.Value;
                case 2: return Cfg.WardAllowRect.Value;
                default: return false;
            }
        }
        // First permitted shape (0 circle, 1 square, 2 rectangle) — the
        // fallback for wards saved under other settings.
        internal static int FirstAllowed()
        {
            // When all three shapes are switched off this still returns 0, a circle.
            for (int s = 0; s < 3; s++) if (ShapeAllowed(s)) return s;
            return 0;
        }

        // Stored shape/size are clamped to everything that is allowed now, so
        // the server cutting a range down takes effect on existing wards
        // immediately.
        internal static void Effective(ZDO zdo, out int shape, out float x, out float z)
        {
            // The default of -1 marks a ward with no stored shape, which then takes the first
            // allowed shape.
            shape = zdo.GetInt(ShapeHash, -1);
            if (shape < 0 || shape > 2 || !ShapeAllowed(shape))
                shape = FirstAllowed();
            float lo = MinSize, hi = MaxSize;
            // X is a circle's radius, or a square's or rectangle's half-width, as Overlap and
            // SanctuaryInWorldData use it, so the 1..100 range limits a half-extent.
            x = Mathf.Clamp(zdo.GetFloat(XHash, DefaultSize), lo, hi);
            // Circles and squares reuse x for z; an unset z on a rectangle also defaults to x.
            z = shape == 2 ? Mathf.Clamp(zdo.GetFloat(ZHash, x), lo, hi) : x;
        }

        // ---- geometry (SAT for rectangle pairs) ----
        internal static bool Overlap(Vector3 ca, float yawA, int shapeA, float xa, float za,
            Vector3 cb, float yawB, int shapeB, float xb, float zb)
        {
            // Circles and squares have equal extents, so z is forced to x here whatever the caller
            // passed.
            if (shapeA != 2) za = xa;
            if (shapeB != 2) zb = xb;
            // Circles overlap when the centre distance is below the sum of the radii, compared
            // squared to avoid a root: radii 10 and 5 with centres 14 apart give 196 < 225, an
            // overlap; 15 apart gives 225, not below 225, so wards that only touch do not overlap.
            if (shapeA == 0 && shapeB == 0)
            {
                float dx = ca.x - cb.x, dz = ca.z - cb.z;
                float sum = xa + xb;
                return dx * dx + dz * dz < sum * sum;
            }
            if (shapeA == 0) return CircleRect(ca, xa, cb, yawB, xb, zb);
            // The arguments are swapped so the circle always comes first, and the rectangle keeps
            // its own yaw and extents.
            if (shapeB == 0) return CircleRect(cb, xb, ca, yawA, xa, za);
            return RectRect(ca, yawA, xa, za, cb, yawB, xb, zb);
        }
        /// <summary>
        /// Turns the circle's centre into the rectangle's local frame, clamps it to the rectangle
        /// to find the nearest point, and compares that distance with the radius; at yaw 0 with
        /// half-extents 10 and 10, a circle of radius 5 at local (13, 0) has nearest point (10, 0),
        /// and 9 &lt; 25 means overlap.
        /// </summary>
        static bool CircleRect(Vector3 c, float r, Vector3 rc, float yaw, float hx, float hz)
        {
            float rad = yaw * Mathf.Deg2Rad;
            float cs = Mathf.Cos(rad), sn = Mathf.Sin(rad);
            float dx = c.x - rc.x, dz = c.z - rc.z;
            // Circle centre into the rectangle's own axes.
            float lx = dx * cs - dz * sn;
            // These are the dot products of the offset with the ux and uz axes built in Axes, so
            // both tests use the same frame.
            float lz = dx * sn + dz * cs;
            float cx = Mathf.Clamp(lx, -hx, hx);
            float cz = Mathf.Clamp(lz, -hz, hz);
            float ax = lx - cx, az = lz - cz;
            return ax * ax + az * az < r * r;
        }
        /// <summary>
        /// Reused by every RectRect call, so overlap tests allocate nothing.
        /// </summary>
        static readonly Vector2[] RectAxes = new Vector2[4];
        /// <summary>
        /// A separating axis test on the four edge directions: each rectangle's projected radius is
        /// its half-extents weighted by the absolute cosines with the axis. With both at yaw 0,
        /// half-extents 10 and 5, and centres 15 apart on X, the X axis gives ra 10, rb 5 and
        /// distance 15, which is not below 15, so they are separate.
        /// </summary>
        static bool RectRect(Vector3 ca, float yawA, float ax, float az,
            Vector3 cb, float yawB, float bx, float bz)
        {
            var axes = RectAxes; // two per shape
            Axes(yawA, out axes[0], out axes[1]);
            Axes(yawB, out axes[2], out axes[3]);
            var t = new Vector2(cb.x - ca.x, cb.z - ca.z);
            for (int i = 0; i < 4; i++)
            {
                Vector2 n = axes[i];
                float ra = ax * Mathf.Abs(Vector2.Dot(axes[0], n)) + az * Mathf.Abs(Vector2.Dot(axes[1], n));
                float rb = bx * Mathf.Abs(Vector2.Dot(axes[2], n)) + bz * Mathf.Abs(Vector2.Dot(axes[3], n));
                // The >= keeps touching edges from counting as an overlap, in line with the strict
                // comparisons in the circle tests.
                if (Mathf.Abs(Vector2.Dot(t, n)) >= ra + rb) return false;
            }
            return true;
        }
        static void Axes(float yawDeg, out Vector2 ux, out Vector2 uz)
        {
            // Unity yaw: right = (cos, 0, -sin), forward = (sin, 0, cos), on
            // the X/Z plane.
            float rad = yawDeg * Mathf.Deg2Rad;
            float cs = Mathf.Cos(rad), sn = Mathf.Sin(rad);
            // At yaw 90, ux is (0, -1) and uz is (1, 0), so the ward's forward direction points
            // along world +X.
            ux = new Vector2(cs, -sn);
            uz = new Vector2(sn, cs);
        }

        // First OTHER player's ward that would overlap a ward placed at the
        // given spot, or null. The same owner's wards may overlap.
        internal static WardState OverlapsOther(Vector3 c, float yaw, int shape, float x, float z,
            long owner, WardState self)
        {
            // Only wards registered on this peer are tested, and the first hit ends the search.
            for (int i = 0; i < All.Count; i++)
            {
                var w = All[i];
                if (w == null || w == self || w.Piece == null) continue;
                // Wards with the same creator id as the given owner are skipped, which lets one
                // player's wards overlap each other.
                if (w.Piece.GetCreator() == owner) continue;
                w.Refresh();
                // The other ward's yaw comes from its transform in world space, the same angle
                // Axes and CircleRect expect.
                if (Overlap(c, yaw, shape, x, z, w.Center, w.transform.eulerAngles.y, w.Shape, w.X, w.Z))
                    return w;
            }
            return null;
        }

        // ---- engine state queries ----
        internal static bool IsPermitted(WardState ws, long playerId)
        {
            // A missing game method or any exception counts as not permitted.
            try { return IsPermittedFn != null && IsPermittedFn(ws.Area, playerId); }
            catch { return false; }
        }
        internal static List<KeyValuePair<long, string>> Permitted(WardState ws)
        {
            // Failure returns a new empty list rather than null, so callers can loop over the
            // result without checks.
            try { return GetPermittedFn != null ? GetPermittedFn(ws.Area) : new List<KeyValuePair<long, string>>(); }
            catch { return new List<KeyValuePair<long, string>>(); }
        }
        internal static bool IsEnabled(WardState ws)
        {
            var zdo = ws.NView != null && ws.NView.IsValid() ? ws.NView.GetZDO() : null;
            // The game's enabled flag is read straight from the ZDO, so this works on any peer,
            // not only the ward's owner.
            return zdo != null && zdo.GetBool(ZDOVars.s_enabled, false);
        }

        /// <summary>
        /// Admin here means this client holds ConfigSync's edit right.
        /// </summary>
        internal static bool LocalIsAdmin { get { return ConfigSync.LocalCanEdit; } }
        internal static bool LocalIsOwner(WardState ws)
        {
            var p = Player.m_localPlayer;
            return p != null && ws.Piece != null && ws.Piece.GetCreator() == p.GetPlayerID();
        }
        // Owner or permitted player; admins too when WardAdminBypass is on.
        internal static bool LocalAccess(WardState ws)
        {
            var p = Player.m_localPlayer;
            if (p == null) return false;
            if (LocalIsOwner(ws) || IsPermitted(ws, p.GetPlayerID())) return true;
            // With the bypass on, an admin who is neither the owner nor on the permit list still
            // gets access.
            return Cfg.WardAdminBypass.Value && LocalIsAdmin;
        }
        // Anyone with access may toggle; admins only with the bypass on.
        internal static bool LocalCanToggle(WardState ws)
        {
            return LocalAccess(ws) || (LocalIsAdmin && Cfg.WardAdminBypass.Value);
        }
        // Management is the owner's, admins included.
        internal static bool LocalCanManage(WardState ws)
        {
            // Unlike access, management needs no bypass: any admin qualifies.
            return LocalIsOwner(ws) || LocalIsAdmin;
        }
        // Can the local player really use things at this position? Asks the
        // game's own access check.
        internal static bool LocalMayTake(Vector3 pos, bool flash)
        {
            // A radius of 0 tests the exact point, and flash asks the game to show its denial
            // effect; an exception counts as allowed, so a failing game call blocks nothing.
            try { return PrivateArea.CheckAccess(pos, 0f, flash, false); }
            catch { return true; }
        }

        // ---- messaging ----
        internal static void Send(WardState ws, int op, Action<ZPackage> args = null)
        {
            var p = Player.m_localPlayer;
            if (ws == null || ws.NView == null || !ws.NView.IsValid() || p == null) return;
            var payload = new ZPackage();
            if (args != null) args(payload);
            var pkg = new ZPackage();
            pkg.Write(Proto);
            pkg.Write(ws.NView.GetZDO().m_uid);
            pkg.Write(op);
            pkg.Write(payload);
            ServerAuth.ToServer(RpcOpReq, pkg, OnOpRequest);
        }

        /// <summary>
        /// Runs only on the server while the system is active. It checks the header, resolves the
        /// sender to a player id, and builds the package OnOp reads, with the player id and admin
        /// flag filled in by the server.
        /// </summary>
        internal static void OnOpRequest(long sender, ZPackage pkg)
        {
            try
            {
                var znet = ZNet.instance;
                if (znet == null || !znet.IsServer() || pkg == null || !Active || ZDOMan.instance == null) return;
                var now = Time.unscaledTime;
                float last;
                // A request within 0.1 s of the sender's last accepted one is dropped without
                // updating the stamp: with the last accepted at 10.00, a request at 10.05 is
                // dropped and one at 10.10 is taken.
                if (LastOp.TryGetValue(sender, out last) && now - last < 0.1f) return;
                // The map is cleared before the current sender is stored, so after a clear it
                // holds only this sender, and it cannot grow past 257 entries.
                if (LastOp.Count > 256) LastOp.Clear();
                LastOp[sender] = now;
                // Rate limiting comes before the header check, so even a malformed package uses up
                // the sender's slot.
                if (pkg.ReadInt() != Proto) return;
                ZDOID wardId = pkg.ReadZDOID();
                int op = pkg.ReadInt();
                ZPackage args = pkg.ReadPackage();

                Vector3 pos; long sid;
                // Requests whose sender cannot be resolved, or that resolve to player id 0, are
                // dropped.
                if (!ServerAuth.Sender(sender, out pos, out sid) || sid == 0L) return;
                // A sender equal to this peer's own UID is the host's own client, which is treated
                // as admin.
                bool isAdmin = sender == ZNet.GetUID() || ConfigSync.IsPeerAdmin(znet.GetPeer(sender));
                var zdo = ZDOMan.instance.GetZDO(wardId);
                // A ward the server has no ZDO for is ignored without a warning.
                if (zdo == null) return;
                // The layout written here is exactly what OnOp reads: Proto, op, player id, admin
                // flag, args. The identity fields are the server's own findings, not anything the
                // client wrote.
                var fwd = new ZPackage();
                fwd.Write(Proto);
                fwd.Write(op);
                fwd.Write(sid);
                fwd.Write(isAdmin);
                fwd.Write(args);
                long owner = zdo.GetOwner();
                // With no owner, or the server as owner, the change is applied here; otherwise it
                // is routed to the owning peer.
                if (owner == 0L || owner == ZDOMan.GetSessionID())
                {
                    var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
                    var ws = view != null ? view.GetComponent<WardState>() : null;
                    // When the server has no loaded instance of the ward, nothing is applied,
                    // though map areas may still be told to refresh below.
                    if (ws != null)
                    {
                        // The position is rewound after writing, so OnOp reads from the start.
                        fwd.SetPos(0);
                        // The server's own UID is passed as the sender, which is what OnOp's
                        // FromServer gate checks.
                        OnOp(ws, ZNet.GetUID(), fwd);
                    }
                    // Map areas are told to refresh for map toggles and for any change to a ward
                    // already flagged for the map.
                    if (op == OpMap || zdo.GetBool(WardMap.MapHash, false)) WardMap.Changed();
                    return;
                }
                // On the routed path the map is told to refresh before the owner has applied the
                // change.
                if (op == OpMap || zdo.GetBool(WardMap.MapHash, false)) WardMap.Changed();
                // The call goes to the owner's peer with the ward's ZDOID as target and reaches
                // the RpcOp handler that Register attached to that ward's net view.
                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, wardId, RpcOp, new object[] { fwd });
            }
            catch (Exception e) { Plugin.Warn("Ward change request failed: " + e.Message); }
        }

        /// <summary>
        /// Only the owner of the ward's ZDO applies changes, and only when FromServer accepts the
        /// network sender. Rights come from the forwarded player id and admin flag, not from who
        /// sent the message.
        /// </summary>
        static void OnOp(WardState ws, long sender, ZPackage pkg)
        {
            try
            {
                if (ws == null || ws.NView == null || !ws.NView.IsValid() || !ws.NView.IsOwner() || pkg == null || !Active) return;
                if (!ServerAuth.FromServer(sender)) return;
                if (pkg.ReadInt() != Proto) return;
                int op = pkg.ReadInt();
                long playerId = pkg.ReadLong();
                bool isAdmin = pkg.ReadBool();
                ZPackage pl = pkg.ReadPackage();
                long creator = ws.Piece != null ? ws.Piece.GetCreator() : 0L;
                // A player id of 0 never counts as the owner, even for a ward whose creator reads
                // as 0.
                bool owner = playerId != 0L && playerId == creator;
                bool allowed = IsPermitted(ws, playerId);
                // Toggling: owner, permitted players, or admins with the
                // bypass on. Everything else: owner or admin.
                bool okToggle = owner || allowed || (isAdmin && Cfg.WardAdminBypass.Value);
                bool okManage = owner || isAdmin;

                var zdo = ws.NView.GetZDO();
                if (op == OpToggle)
                {
                    if (!okToggle) return;
                    // Sets the flag to the opposite of the ZDO's current value; nothing happens
                    // when the game method could not be bound.
                    if (SetEnabledFn != null) SetEnabledFn(ws.Area, !IsEnabled(ws));
                }
                else if (op == OpArea)
                {
                    int shape = pl.ReadInt();
                    float x = pl.ReadSingle();
                    float z = pl.ReadSingle();
                    if (!(okManage || (isAdmin && Cfg.WardAdminBypass.Value))) return;
                    // A shape that is not allowed is rejected outright rather than swapped for an
                    // allowed one.
                    if (!ShapeAllowed(shape)) return;
                    // NaN is false against both bounds, so Mathf.Clamp would return it unchanged;
                    // that is why non-finite values are rejected before clamping.
                    if (float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(z) || float.IsInfinity(z)) return;
                    x = Mathf.Clamp(x, MinSize, MaxSize);
                    // With limits 1..100, x = 150 is stored as 100 and x = 0.5 as 1.
                    z = Mathf.Clamp(z, MinSize, MaxSize);
                    zdo.Set(ShapeHash, shape);
                    zdo.Set(XHash, x);
                    // Circles and squares store z equal to x, so their stored data stays
                    // symmetric.
                    zdo.Set(ZHash, shape == 2 ? z : x);
                }
                else if (op == OpVisual)
                {
                    bool ln = pl.ReadBool(), dm = pl.ReadBool();
                    if (!(okManage || (isAdmin && Cfg.WardAdminBypass.Value))) return;
                    zdo.Set(LineHash, ln);
                    zdo.Set(DomeHash, dm);
                }
                else if (op == OpSanct)
                {
                    bool atk = pl.ReadBool(), sum = pl.ReadBool();
                    if (!(okManage || (isAdmin && Cfg.WardAdminBypass.Value))) return;
                    zdo.Set(MonstersHash, atk);
                    zdo.Set(NoPlantsHash, sum);
                }
                else if (op == OpMap)
                {
                    bool show = pl.ReadBool();
                    // With the map-areas option off, the map op is ignored even for the owner.
                    if (!(okManage || (isAdmin && Cfg.WardAdminBypass.Value)) || Cfg.WardMapAreas == null || !Cfg.WardMapAreas.Value) return;
                    zdo.Set(WardMap.MapHash, show);
                }
                else if (op == OpPermit)
                {
                    bool add = pl.ReadBool();
                    long target = pl.ReadLong();
                    // A null name becomes empty, so the length check below cannot throw.
                    string name = pl.ReadString() ?? "";
                    // Whitelisting is the owner's call, admins included.
                    if (!(okManage || (isAdmin && Cfg.WardAdminBypass.Value))) return;
                    // Id 0 and the ward's creator can never be added to or removed from the permit
                    // list.
                    if (target == 0L || target == creator) return;
                    // Names longer than 64 characters are cut to 64.
                    if (name.Length > 64) name = name.Substring(0, 64);
                    if (add)
                    {
                        // Already-permitted players are not added again, which keeps duplicates
                        // out of the game's list.
                        if (!IsPermitted(ws, target) && AddPermittedFn != null)
                            AddPermittedFn(ws.Area, target, name);
                    }
                    else if (RemovePermittedFn != null) RemovePermittedFn(ws.Area, target);
                }
            }
            catch (Exception e) { Plugin.Warn("Ward change failed: " + e.Message); }
        }

        // ---- "how many wards do I have" asking, for limit checks ----
        // The server counts a player's wards for the limit and lists the
        // players online.
        internal static int MyCount = -1;
        /// <summary>
        /// Starts far enough in the past that the first unforced Ask passes the 2 s throttle; the
        /// count above stays -1 until a reply arrives, and MayPlace treats -1 as unknown.
        /// </summary>
        static float _askedAt = -100f;
        /// <summary>
        /// Replaced wholesale and sorted by name on each reply.
        /// </summary>
        internal static readonly List<KeyValuePair<long, string>> Online = new List<KeyValuePair<long, string>>(16);
        /// <summary>
        /// Per-sender stamps for OnRequest's 0.5 s throttle; LastOp below does the same for change
        /// requests at 0.1 s.
        /// </summary>
        static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();
        static readonly Dictionary<long, float> LastOp = new Dictionary<long, float>();
        /// <summary>
        /// CountWards hands it the ward prefab names and collects the matching ZDOs through it.
        /// </summary>
        static readonly ZdoSweep WardSweep = new ZdoSweep();
        /// <summary>
        /// Scratch lists for SanctuaryInWorldData, cleared both before and after each use.
        /// </summary>
        static readonly List<ZDO> NearZdos = new List<ZDO>(512);
        static readonly List<ZDO> FarZdos = new List<ZDO>(64);

        /// <summary>
        /// Unless forced, asks at most once every 2 s; a plain client asks only when ConfigSync
        /// reports that the server runs the mod, while a host always asks.
        /// </summary>
        internal static void Ask(bool force)
        {
            try
            {
                var p = Player.m_localPlayer;
                if (p == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;
                if (!force && Time.unscaledTime - _askedAt < 2f) return;
                if (!ZNet.instance.IsServer() && !ConfigSync.ServerHasMod) return;
                // The stamp is set only once every check has passed, so a skipped call does not
                // delay the next one.
                _askedAt = Time.unscaledTime;
                var pkg = new ZPackage();
                pkg.Write(Proto);
                pkg.Write(p.GetPlayerID());
                // Sent as a routed call with no target peer; OnRequest answers only where ZNet
                // reports a server.
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcReq, new object[] { pkg });
            }
            catch { /* single-player / not ready: no count, no limit */ }
        }

        // Wards are counted only when a limit is set; requests are throttled
        // per sender.
        internal static void OnRequest(long sender, ZPackage pkg)
        {
            // Unlike OnOpRequest, the header is checked before the rate limit here, so malformed
            // packages do not use up the sender's slot.
            try
            {
                var znet = ZNet.instance;
                if (znet == null || !znet.IsServer() || pkg == null || pkg.ReadInt() != Proto) return;
                long pid = pkg.ReadLong();
                float last;
                if (LastAsk.TryGetValue(sender, out last) && Time.unscaledTime - last < 0.5f) return;
                LastAsk[sender] = Time.unscaledTime;

                // Counting scans world data, so it only runs when a limit is set; otherwise -1 is
                // sent.
                int count = Cfg.WardLimit.Value > 0 ? CountWards(pid) : -1;
                var resp = new ZPackage();
                resp.Write(Proto);
                resp.Write(count);
                var names = new List<KeyValuePair<long, string>>(16);
                // Player ids come from each peer's character ZDO, so peers without a spawned
                // character (id 0) are left out.
                foreach (var peer in znet.GetConnectedPeers())
                {
                    if (peer == null || ZDOMan.instance == null) continue;
                    var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    long id = zdo != null ? zdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                    if (id != 0L) names.Add(new KeyValuePair<long, string>(id, peer.m_playerName ?? "?"));
                }
                // A non-dedicated server also adds its own local player to the list.
                if (!znet.IsDedicated() && Player.m_localPlayer != null)
                    names.Add(new KeyValuePair<long, string>(Player.m_localPlayer.GetPlayerID(), Player.m_localPlayer.GetPlayerName()));
                resp.Write(names.Count);
                for (int i = 0; i < names.Count; i++) { resp.Write(names[i].Key); resp.Write(names[i].Value); }
                // The reply is routed back only to the peer that asked.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcRes, new object[] { resp });
            }
            catch (Exception e) { Plugin.Warn("Ward info request failed: " + e.Message); }
        }
        internal static void OnResponse(long sender, ZPackage pkg)
        {
            try
            {
                // Only replies that FromServer accepts are read.
                if (pkg == null || !ServerAuth.FromServer(sender) || pkg.ReadInt() != Proto) return;
                MyCount = pkg.ReadInt();
                // The count is clamped to 0..512; a package shorter than its count throws into the
                // empty catch, leaving Online partly filled and OnlineVersion unchanged.
                int n = Mathf.Clamp(pkg.ReadInt(), 0, 512);
                Online.Clear();
                for (int i = 0; i < n; i++)
                {
                    long id = pkg.ReadLong();
                    string name = pkg.ReadString();
                    Online.Add(new KeyValuePair<long, string>(id, name ?? "?"));
                }
                // Names are ordered with a case-insensitive ordinal comparison.
                Online.Sort(delegate(KeyValuePair<long, string> a, KeyValuePair<long, string> b)
                {
                    return string.Compare(a.Value, b.Value, StringComparison.OrdinalIgnoreCase);
                });
                OnlineVersion++;
            }
            catch { }
        }

        // Server-side count for the cap, by each ward ZDO's creator. The
        // ward prefab list is built once.
        static int CountWards(long playerId)
        {
            // Player id 0 owns no wards here.
            if (playerId == 0L || ZDOMan.instance == null) return 0;
            if (_wardPrefabs == null)
            {
                _wardPrefabs = new List<string>(4);
                if (ZNetScene.instance != null)
                    foreach (var pf in ZNetScene.instance.m_prefabs)
                        if (IsPlayerWard(pf != null ? pf.GetComponent<PrivateArea>() : null))
                            _wardPrefabs.Add(pf.name);
            }
            int n = 0;
            var zdos = new List<ZDO>(64);
            WardSweep.Begin(_wardPrefabs);
            WardSweep.All(zdos);
            for (int i = 0; i < zdos.Count; i++)
                if (zdos[i] != null && zdos[i].GetLong(ZDOVars.s_creator, 0L) == playerId) ++n;
            return n;
        }

        /// <summary>
        /// Runs on the placing client, with checks in this order: dungeon height, ward limit, then
        /// overlap with other players' wards; each refusal shows its own message.
        /// </summary>
        internal static bool MayPlace(Player p, Vector3 pos, Quaternion rot)
        {
            // Positions above 3000 are treated as dungeon interiors.
            if (pos.y > 3000f)
            {
                GameAccess.Center(Translation.T("wd_no_dungeon"));
                return false;
            }
            int limit = Cfg.WardLimit.Value;
            // Admins are never held to the limit.
            if (limit > 0 && !LocalIsAdmin)
            {
                // An unknown count forces an immediate Ask and refuses this attempt, so the player
                // has to try again once the reply is in.
                if (MyCount < 0)
                {
                    Ask(true);
                    GameAccess.Center(Translation.T("wd_checking"));
                    return false;
                }
                // With a limit of 3, a reported count of 3 refuses placement and 2 allows it.
                if (MyCount >= limit)
                {
                    GameAccess.Center(Translation.T("wd_limit_reached", limit));
                    return false;
                }
            }
            // Tests a ward of the first allowed shape at default size, centred on the placement
            // spot with the placement yaw.
            int shape = FirstAllowed();
            float s = DefaultSize;
            // The placing player's own wards are skipped through the owner id.
            if (OverlapsOther(pos, rot.eulerAngles.y, shape, s, s, p.GetPlayerID(), null) != null)
            {
                GameAccess.Center(Translation.T("wd_overlap"));
                return false;
            }
            return true;
        }

        // ---- sanctuaries ----
        static readonly List<WardState> Sanct = new List<WardState>(8);
        // Sanctuaries that keep monsters out.
        static readonly List<WardState> SanctBlock = new List<WardState>(8);

        /// <summary>
        /// Sanct is rebuilt once a second in Tick, so the answer can lag by up to a second.
        /// </summary>
        internal static bool InSanctuary(Vector3 p)
        {
            for (int i = 0; i < Sanct.Count; i++)
            {
                var w = Sanct[i];
                if (w != null && w.Contains(p, 0f)) return true;
            }
            return false;
        }
        // The sanctuary covering a point (for the status report).
        internal static WardState SanctuaryAt(Vector3 p)
        {
            for (int i = 0; i < Sanct.Count; i++)
            {
                var w = Sanct[i];
                if (w != null && w.Contains(p, 0f)) return w;
            }
            return null;
        }
        internal static bool HasSanctuaries { get { return Sanct.Count > 0; } }
        // Per-ward toggle — each sanctuary chooses for itself whether
        // monsters are let in.
        internal static bool AllowsMonsters(WardState ws)
        {
            // The default is false, so a sanctuary keeps monsters out until its owner switches
            // this on.
            var zdo = ws != null && ws.NView != null && ws.NView.IsValid() ? ws.NView.GetZDO() : null;
            return zdo != null && zdo.GetBool(MonstersHash, false);
        }

        // Does this ward hide plant pins? Needs the server option on.
        internal static bool HidesPlantPins(WardState ws)
        {
            // The server option is checked before the per-ward flag, and switching the option off
            // overrides every ward.
            if (Cfg.WardSanctuaryNoPlantPins == null || !Cfg.WardSanctuaryNoPlantPins.Value) return false;
            var zdo = ws != null && ws.NView != null && ws.NView.IsValid() ? ws.NView.GetZDO() : null;
            return zdo != null && zdo.GetBool(NoPlantsHash, false);
        }
        // Does any ward hide plant pins?
        internal static bool AnyHidesPlantPins()
        {
            if (Cfg.WardSanctuaryNoPlantPins == null || !Cfg.WardSanctuaryNoPlantPins.Value) return false;
            for (int i = 0; i < All.Count; i++)
                if (All[i] != null && HidesPlantPins(All[i])) return true;
            return false;
        }
        // The wards that currently have plant pins switched off.
        internal static void CollectPlantHiders(List<WardState> into)
        {
            // The list is cleared before the option check, so the caller gets an empty list when
            // the option is off.
            into.Clear();
            if (Cfg.WardSanctuaryNoPlantPins == null || !Cfg.WardSanctuaryNoPlantPins.Value) return;
            for (int i = 0; i < All.Count; i++)
            {
                var w = All[i];
                if (w == null || !HidesPlantPins(w)) continue;
                // Refresh runs on each ward before it is handed back.
                w.Refresh();
                into.Add(w);
            }
        }
        // Are plant pins off at this position?
        internal static bool PlantPinsHiddenAt(Vector3 p)
        {
            if (Cfg.WardSanctuaryNoPlantPins == null || !Cfg.WardSanctuaryNoPlantPins.Value) return false;
            for (int i = 0; i < All.Count; i++)
            {
                var w = All[i];
                if (w != null && HidesPlantPins(w) && w.Contains(p, 0f)) return true;
            }
            return false;
        }

        // The monster-blocking sanctuary covering a point, or null.
        internal static WardState BlockingAt(Vector3 p)
        {
            for (int i = 0; i < SanctBlock.Count; i++)
            {
                var w = SanctBlock[i];
                if (w != null && w.Contains(p, 0f)) return w;
            }
            return null;
        }
        internal static bool InBlocking(Vector3 p)
        {
            // The count check skips the scan entirely when no ward blocks monsters.
            return SanctBlock.Count > 0 && BlockingAt(p) != null;
        }

        // Is there an active sanctuary at this position, judged from the
        // world's ward data alone (no loaded ward object needed)?
        internal static bool SanctuaryInWorldData(Vector3 pos)
        {
            // Works on ZDO data alone: it gathers objects in sectors around the position's zone
            // out to the game's original simulation distance and examines only the near list.
            if (!SanctuaryOn || ZDOMan.instance == null || ZNetScene.instance == null) return false;
            // Built once from the prefab list and kept, mirroring _wardPrefabs in CountWards.
            if (_wardHashes == null)
            {
                _wardHashes = new HashSet<int>();
                var pfs = ZNetScene.instance.m_prefabs;
                for (int i = 0; i < pfs.Count; i++)
                {
                    var a = pfs[i] != null ? pfs[i].GetComponent<PrivateArea>() : null;
                    if (a != null && IsPlayerWard(a)) _wardHashes.Add(pfs[i].name.GetStableHashCode());
                }
            }
            NearZdos.Clear(); FarZdos.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), SimulationDistance.OriginalDistance,
                NearZdos, FarZdos);
            bool found = false;
            for (int i = 0; i < NearZdos.Count && !found; i++)
            {
                var zdo = NearZdos[i];
                if (zdo == null || !_wardHashes.Contains(zdo.GetPrefab())) continue;
                // A ward counts only when both its sanctuary flag and the game's enabled flag are
                // set.
                if (!zdo.GetBool(SanctHash, false) || !zdo.GetBool(ZDOVars.s_enabled, false)) continue;
                int shape; float wx, wz;
                // Effective applies the same shape and size clamps that loaded wards use.
                Effective(zdo, out shape, out wx, out wz);
                var center = zdo.GetPosition();
                // The yaw is already converted to radians here, and the rotation below matches
                // CircleRect's.
                float yaw = zdo.GetRotation().eulerAngles.y * Mathf.Deg2Rad;
                float dx = pos.x - center.x, dz = pos.z - center.z;
                bool inside;
                if (shape == 0) inside = dx * dx + dz * dz < wx * wx;
                else
                {
                    float cs = Mathf.Cos(yaw), sn = Mathf.Sin(yaw);
                    float lx = dx * cs - dz * sn, lz = dx * sn + dz * cs;
                    // Worked example: at yaw 0 with half-extents 10 and 5, an offset of (8, 3) is
                    // inside and (8, 6) is outside.
                    inside = Mathf.Abs(lx) < wx && Mathf.Abs(lz) < wz;
                }
                if (!inside) continue;
                // The bound is the radius for a circle or the half-diagonal otherwise:
                // half-extents 10 and 5 give about 11.18.
                float bound = shape == 0 ? wx : Mathf.Sqrt(wx * wx + wz * wz);
                // The first sanctuary containing the point for which BossNear reports false ends
                // the search.
                if (!SanctuaryBreak.BossNear(center, bound)) found = true;
            }
            // The lists are cleared again so they keep no ZDO references between calls.
            NearZdos.Clear(); FarZdos.Clear();
            return found;
        }
        // A placed, enabled and unbroken sanctuary.
        internal static bool IsSanctuary(WardState ws)
        {
            // Needs the system and the sanctuary option on, the ward enabled, its sanctuary flag
            // set, and SanctuaryBreak not reporting it broken.
            if (!SanctuaryOn || ws == null || !IsEnabled(ws)) return false;
            var zdo = ws.NView.GetZDO();
            return zdo != null && zdo.GetBool(SanctHash, false) && !SanctuaryBreak.Broken(ws);
        }

        // True when a monster should not target this character: hidden
        // admins, and players or tames inside a blocking sanctuary. Bosses
        // ignore sanctuaries.
        internal static bool Ignored(BaseAI ai, Character target)
        {
            // Returns at once when there are no blocking sanctuaries and no hidden admins.
            if ((SanctBlock.Count == 0 && !AdminFreecam.AnyHidden) || target == null) return false;
            var hidden = target as Player;
            // Hidden admins are ignored even where no sanctuary exists.
            if (hidden != null && AdminFreecam.IsHidden(hidden)) return true;
            if (SanctBlock.Count == 0) return false;
            var self = ai != null && AiCharacter != null ? AiCharacter(ai) : null;
            // An attacker flagged as a boss ignores sanctuaries; when the character field ref is
            // missing, self is null and the attacker is not treated as a boss.
            if (self != null && self.IsBoss()) return false;
            // Only players and tamed creatures are shielded, and only inside sanctuaries that keep
            // monsters out.
            return (target.IsPlayer() || target.IsTamed())
                && InBlocking(target.transform.position);
        }

        // ---- visuals ----
        static readonly List<WardState> LineCut = new List<WardState>(8);
        /// <summary>
        /// Scratch lists filled per ward in UpdateVisuals and cleared once it finishes.
        /// </summary>
        static readonly List<WardState> DomeCut = new List<WardState>(8);

        /// <summary>
        /// Works in two passes: the first decides which wards want a line or dome and updates their
        /// signatures; the second reads those flags and signatures from every other ward, so it can
        /// only run after the first pass has covered all of them.
        /// </summary>
        static void UpdateVisuals()
        {
            var p = Player.m_localPlayer;
            var cam = Utils.GetMainCamera();
            // The detached spectator camera is whatever the player can see, so
            // draw-distance falloff follows it.
            var view = p != null ? p.transform.position : (cam != null ? cam.transform.position : Vector3.zero);
            // In freecam the camera position replaces the player's.
            if (AdminFreecam.Active && cam != null) view = cam.transform.position;
            // Without a local player nothing is shown unless freecam is active.
            bool show = Cfg.WardVisible.Value && (p != null || AdminFreecam.Active);
            for (int i = 0; i < All.Count; i++)
            {
                var w = All[i];
                if (w == null) continue;
                w.Refresh();
                bool want = show && (w.LineAlways || w.DomeAlways) && IsEnabled(w)
                    && !SanctuaryBreak.Broken(w);
                if (want)
                {
                    float reach = VisualRange + w.Bounding;
                    // With Bounding 20 the reach is 100: a ward centre 90 away is shown, 110 away
                    // is not.
                    want = (w.Center - view).sqrMagnitude < reach * reach;
                }
                w.WantLine = want && w.LineAlways;
                w.WantDome = want && w.DomeAlways;
                // Signatures are only updated for wanted wards, and the second pass reads them
                // only from wanted wards.
                if (w.WantLine || w.WantDome) w.Sig = w.AreaSig();
            }
            // Each ward is cut where it meets every other visible ward it
            // overlaps.
            for (int i = 0; i < All.Count; i++)
            {
                var w = All[i];
                if (w == null) continue;
                LineCut.Clear(); DomeCut.Clear();
                // Hashes start at 17 and fold in each cutting ward's signature with *31: a single
                // cutter with signature 5 gives 17*31+5 = 532; the result depends on the order of
                // All.
                int hLine = 17, hDome = 17;
                if (w.WantLine || w.WantDome)
                {
                    for (int j = 0; j < All.Count; j++)
                    {
                        var o = All[j];
                        if (o == null || o == w) continue;
                        if (!o.WantLine && !o.WantDome) continue;
                        float reach = w.Bounding + o.Bounding;
                        // Wards whose bounding circles do not meet cannot cut each other, so they
                        // are skipped.
                        if ((o.Center - w.Center).sqrMagnitude >= reach * reach) continue;
                        int osig = o.Sig;
                        if (w.WantLine && o.WantLine) { LineCut.Add(o); hLine = hLine * 31 + osig; }
                        if (w.WantDome && o.WantDome) { DomeCut.Add(o); hDome = hDome * 31 + osig; }
                    }
                }
                // Signatures over the cutting wards, so cached geometry is
                // rebuilt only when they change.
                w.SetPermanent(w.WantLine, w.WantDome, LineCut, hLine, DomeCut, hDome);
            }
            // The lists are cleared so they hold no ward references between calls.
            LineCut.Clear(); DomeCut.Clear();
        }

        // ---- tick ----
        internal static void Tick()
        {
            // While the system is off, the sanctuary lists are emptied, and visuals are turned off
            // once through _visualsOn.
            if (!Active)
            {
                if (Sanct.Count > 0) Sanct.Clear();
                if (SanctBlock.Count > 0) SanctBlock.Clear();
                if (_visualsOn)
                {
                    _visualsOn = false;
                    for (int i = 0; i < All.Count; i++)
                        if (All[i] != null) All[i].SetPermanent(false, false, null, 0, null, 0);
                }
                return;
            }
            _visualsOn = true;
            // The deadlines use scaled game time, so the jobs stop while time is paused.
            float now = Time.time;

            // Job intervals: lists every 1 s, sanctuary checks every 5 s, visuals every 0.5 s,
            // barrier every 0.25 s, monsters every 0.5 s, ghost count request every 10 s.
            if (now >= _nextList)
            {
                _nextList = now + 1f;
                Sanct.Clear();
                // Only sanctuaries that keep monsters out go on the blocking
                // list.
                SanctBlock.Clear();
                if (SanctuaryOn)
                {
                    // Walking backwards lets RemoveAt drop destroyed wards without skipping the
                    // next entry.
                    for (int i = All.Count - 1; i >= 0; i--)
                    {
                        var w = All[i];
                        if (w == null) { All.RemoveAt(i); continue; }
                        if (IsSanctuary(w))
                        {
                            Sanct.Add(w);
                            if (!AllowsMonsters(w)) SanctBlock.Add(w);
                        }
                    }
                }
            }
            if (now >= _nextCheck)
            {
                _nextCheck = now + 5f;
                // Only wards whose ZDO this peer owns are checked, since only the owner writes
                // their keys.
                if (SanctuaryOn) CheckSanctuaries();
            }
            if (now >= _nextVisual)
            {
                _nextVisual = now + 0.5f;
                UpdateVisuals();
            }
            // The barrier only runs while some sanctuary exists.
            if (Sanct.Count > 0 && now >= _nextBarrier)
            {
                _nextBarrier = now + 0.25f;
                Barrier();
            }
            if (SanctBlock.Count > 0 && now >= _nextMonsters)
            {
                _nextMonsters = now + 0.5f;
                PushMonsters();
            }
            // While the local player holds a ward placement ghost, the count is requested again,
            // throttled by Ask, so MayPlace has a recent number.
            if (now >= _nextGhostAsk)
            {
                _nextGhostAsk = now + 10f;
                var gp = Player.m_localPlayer;
                var g = gp != null && PlacementGhost != null ? PlacementGhost(gp) : null;
                if (g != null && g.GetComponent<PrivateArea>() != null) Ask(false);
            }
        }

        // A ward becomes a sanctuary once a bed and a workbench have stood
        // inside it for the configured time.
        static void CheckSanctuaries()
        {
            // Timestamps are game-time seconds stored on the ward's ZDO, so whichever peer owns
            // the ward continues from the same values.
            if (ZNet.instance == null) return;
            long now = (long)ZNet.instance.GetTimeSeconds();
            // Example: a setting of 10 minutes gives need = 600 s.
            long need = Mathf.Clamp(Cfg.WardSanctuaryMinutes.Value, 1, 1440) * 60L;
            for (int i = 0; i < All.Count; i++)
            {
                var w = All[i];
                if (w == null || w.NView == null || !w.NView.IsValid() || !w.NView.IsOwner()) continue;
                var zdo = w.NView.GetZDO();
                long since = zdo.GetLong(SinceHash, 0L);
                // The first time a ward is seen its clock starts now.
                if (since <= 0L) { since = now; zdo.Set(SinceHash, since); }
                long next = zdo.GetLong(NextHash, 0L);
                // With 10 minutes needed the recheck interval is 300 s, so the ward is skipped
                // between checks even though this runs every 5 s.
                if (now < next) continue;
                bool bed, bench;
                ScanBase(w, out bed, out bench);
                bool active;
                // A missing bed or bench resets the clock, so both must stand together without a
                // break: with need 600 and since 1000, now 1500 is not yet active and now 1600 is.
                if (!bed || !bench) { since = now; zdo.Set(SinceHash, since); active = false; }
                else active = now - since >= need;
                // The flag is written only when it changes.
                if (zdo.GetBool(SanctHash, false) != active) zdo.Set(SanctHash, active);
                // Example: a bed but no workbench gives 2; neither gives 3.
                int miss = (bed ? 0 : 1) | (bench ? 0 : 2);
                if (zdo.GetInt(MissHash, -1) != miss) zdo.Set(MissHash, miss, false);
                zdo.Set(NextHash, now + (long)CheckInterval(Cfg.WardSanctuaryMinutes.Value));
            }
        }

        /// <summary>
        /// Shared scratch list for ScanBase.
        /// </summary>
        static readonly List<Piece> PieceScratch = new List<Piece>(256);
        static void ScanBase(WardState w, out bool bed, out bool bench)
        {
            bed = bench = false;
            PieceScratch.Clear();
            // The search radius is the bounding radius plus 1, and Contains then filters by the
            // ward's real shape.
            Piece.GetAllPiecesInRadius(w.Center, w.Bounding + 1f, PieceScratch);
            // The scan stops as soon as both a bed and a workbench have been found.
            for (int i = 0; i < PieceScratch.Count && !(bed && bench); i++)
            {
                var piece = PieceScratch[i];
                if (piece == null || !w.Contains(piece.transform.position, 0f)) continue;
                if (!bed && piece.GetComponent<Bed>() != null) bed = true;
                if (!bench)
                {
                    var cs = piece.GetComponent<CraftingStation>();
                    // Only a station named "$piece_workbench" counts; other crafting stations do
                    // not.
                    if (cs != null && cs.m_name == "$piece_workbench") bench = true;
                }
            }
            PieceScratch.Clear();
        }

        /// <summary>
        /// Throttles the barrier message to one every 3 s.
        /// </summary>
        static float _barrierMsgAt = -10f;

        // Moves the local player out of sanctuaries they have no access to.
        static void Barrier()
        {
            var p = Player.m_localPlayer;
            // Nothing happens while the player is dead, teleporting, on a ship, or while freecam
            // is active.
            if (p == null || p.IsDead() || p.IsTeleporting() || AdminFreecam.Active || p.IsAttachedToShip()) return;
            Vector3 pos = p.transform.position;
            for (int pass = 0; pass < 4; pass++)
            {
                WardState blocking = null;
                for (int i = 0; i < Sanct.Count; i++)
                {
                    if (Sanct[i] != null && Sanct[i].Contains(pos, 0f) && !LocalAccess(Sanct[i]))
                    {
                        blocking = Sanct[i];
                        break;
                    }
                }
                if (blocking == null) break;
                pos = blocking.OutsidePoint(pos, 2f);
            }
            // A move under 0.1 units (0.01 squared) is skipped.
            if ((pos - p.transform.position).sqrMagnitude < 0.01f) return;
            // An attached player, for example on a seat, is detached before the move.
            if (p.IsAttached()) p.AttachStop();
            if (ZoneSystem.instance != null)
                pos.y = Mathf.Max(ZoneSystem.instance.GetSolidHeight(pos), ZoneSystem.instance.m_waterLevel) + 0.2f;
            Move(p, pos);
            if (Time.time - _barrierMsgAt > 3f)
            {
                _barrierMsgAt = Time.time;
                GameAccess.Center(Translation.T("wd_barrier"));
            }
        }

        // Moves wild monsters this client owns out of blocking sanctuaries.
        static void PushMonsters()
        {
            var all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c == null || c.IsPlayer() || c.IsTamed() || c.IsBoss() || c.IsDead() || !c.IsOwner()) continue;
                Vector3 pos = c.transform.position;
                var w = BlockingAt(pos);
                if (w == null) continue;
                // Up to four passes with a 1.5 unit margin; a character still inside after the
                // fourth is moved to the last point anyway.
                for (int pass = 0; pass < 4 && w != null; pass++)
                {
                    pos = w.OutsidePoint(pos, 1.5f);
                    w = BlockingAt(pos);
                }
                if (ZoneSystem.instance != null)
                {
                    float ground = ZoneSystem.instance.GetSolidHeight(pos);
                    // Height is only raised when the point is below ground, unlike Barrier, which
                    // always resets it.
                    if (pos.y < ground) pos.y = ground + 0.1f;
                }
                Move(c, pos);
            }
        }

        /// <summary>
        /// Both the transform and the Rigidbody get the new position so the two agree, and a
        /// non-kinematic body also loses its velocity.
        /// </summary>
        internal static void Move(Character c, Vector3 pos)
        {
            c.transform.position = pos;
            var body = CharBody != null ? CharBody(c) : null;
            if (body != null)
            {
                body.position = pos;
                if (!body.isKinematic) body.linearVelocity = Vector3.zero;
            }
        }
    }
}
