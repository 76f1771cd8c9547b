/*
 * Keeps a registry of per-ward components for player-owned private areas, works out each ward's
 * shape and size from saved world-object fields, and refuses placements whose footprint would
 * overlap another player's ward. Every change to a ward goes client to server to owner: Send packs
 * an envelope, OnOpRequest on the server rate-limits it, stamps the authenticated player id and
 * admin flag, and forwards it, and OnOp on the ward's owner applies it after checking ownership,
 * the permit list or admin bypass. A separate request and answer pair returns the asker's ward
 * count and the online player list. Tick, called repeatedly, rebuilds the sanctuary list,
 * re-checks sanctuary status on owned wards, refreshes visuals, and pushes players without access
 * and wild monsters out of sanctuaries.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    // Player ward areas: a shape (circle / square / rectangle), a shared persistent size, overlap
    // prevention with other players' wards, line/dome visuals, a per-player ward limit, and —
    // switched on per ward — a sanctuary that needs a bed + workbench inside the area.
    // Dungeons: no placing above y 3000. All wire strings under Cynotix.UQ.W — unique to this mod.
    internal static class WardSystem
    {
        /// <summary>
        /// RpcOp is registered on each ward's own view and carries the server-stamped change to the
        /// owner; RpcReq and RpcRes carry the ward count and online-list request and its answer.
        /// </summary>
        internal const string RpcOp = "Cynotix.UQ.WardOp";
        internal const string RpcReq = "Cynotix.UQ.WardReq";
        internal const string RpcRes = "Cynotix.UQ.WardRes";
        /// <summary>
        /// Every envelope starts with this int, and each handler drops a message whose first int
        /// differs, so peers with different values ignore each other's messages.
        /// </summary>
        private const int Proto = 1;
        internal const int OpToggle = 1, OpArea = 2, OpPermit = 3, OpVisual = 4;

        /// <summary>
        /// Metres added to a ward's Bounding when deciding visuals: a ward shows its permanent line
        /// or dome only while its center is within 80 + Bounding of the viewer.
        /// </summary>
        private const float VisualRange = 80f;

        /// <summary>
        /// ZDO keys: Line and Dome are the permanent-visual bools, Shape, WSizeX and WSizeZ the
        /// saved area, Since the world-clock second the current bed-and-bench run began, Next the
        /// second the next check is due, Sanct the earned status, and Miss a bitmask of what is
        /// lacking.
        /// </summary>
        internal static readonly int LineHash = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.WLine");
        internal static readonly int DomeHash = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.WDome");
        internal static readonly int ShapeHash = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.WShape");
        internal static readonly int XHash = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.WSizeX");
        internal static readonly int ZHash = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.WSizeZ");
        internal static readonly int SinceHash = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.WSince");
        internal static readonly int NextHash = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.WNext");
        internal static readonly int SanctHash = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.WSanct");
        internal static readonly int MissHash = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.WMiss");

        /// <summary>
        /// All holds every registered ward component in the loaded scene; Sanct is rebuilt from it
        /// once a second by Tick and holds only wards acting as sanctuaries right now.
        /// </summary>
        internal static readonly List<WardState> All = new List<WardState>(32);
        private static readonly List<WardState> Sanct = new List<WardState>(8);

        /// <summary>
        /// Upper bound in seconds on the gap between two sanctuary checks of the same ward, used by
        /// CheckInterval.
        /// </summary>
        internal const float CheckEverySeconds = 1800f;
        internal static bool ForceAccess;

        // ---------- reflection door to the game's private ward internals ----------
        private static D Del<D>(string name, params System.Type[] args) where D : System.Delegate
        {
            try
            {
                // Looks up a PrivateArea method by name and exact parameter types and binds it as
                // an open-instance delegate; returns null when the method is absent or binding
                // throws, so every caller has to null-check the result.
                var m = AccessTools.Method(typeof(PrivateArea), name, args);
                return m == null ? null : AccessTools.MethodDelegate<D>(m);
            }
            catch (System.Exception ex) { Plugin.Warn("Ward: game method " + name + " unavailable: " + ex.Message); return null; }
        }
        /// <summary>
        /// Resolved once, when the class is first used. A null delegate makes the matching action
        /// (read, toggle, add or remove a permit, list) quietly do nothing rather than throw.
        /// </summary>
        private static readonly System.Func<PrivateArea, long, bool> IsPermittedFn = Del<System.Func<PrivateArea, long, bool>>("IsPermitted", typeof(long));
        private static readonly System.Action<PrivateArea, long, string> AddPermittedFn = Del<System.Action<PrivateArea, long, string>>("AddPermitted", typeof(long), typeof(string));
        private static readonly System.Action<PrivateArea, long> RemovePermittedFn = Del<System.Action<PrivateArea, long>>("RemovePermitted", typeof(long));
        private static readonly System.Action<PrivateArea, bool> SetEnabledFn = Del<System.Action<PrivateArea, bool>>("SetEnabled", typeof(bool));
        private static readonly System.Func<PrivateArea, List<KeyValuePair<long, string>>> GetPermittedFn = Del<System.Func<PrivateArea, List<KeyValuePair<long, string>>>>("GetPermittedPlayers");

        private static AccessTools.FieldRef<T, F> SafeRef<T, F>(string name)
        {
            // Returns null instead of throwing when the field is missing, so users of these refs
            // check them for null before calling.
            try { return AccessTools.Field(typeof(T), name) != null ? AccessTools.FieldRefAccess<T, F>(name) : null; }
            catch { return null; }
        }
        /// <summary>
        /// Field accessors for the game's private members, used here and by other code for moving
        /// characters and reading the held build piece.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Character, Rigidbody> CharBody = SafeRef<Character, Rigidbody>("m_body");
        internal static readonly AccessTools.FieldRef<Character, ZNetView> CharNView = SafeRef<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<BaseAI, Character> AiCharacter = SafeRef<BaseAI, Character>("m_character");
        internal static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost = SafeRef<Player, GameObject>("m_placementGhost");
        internal static readonly AccessTools.FieldRef<Player, Piece> HoveringPiece = SafeRef<Player, Piece>("m_hoveringPiece");

        /// <summary>
        /// Active needs the config entry to exist and be on; SanctuaryOn additionally needs the
        /// sanctuary option.
        /// </summary>
        internal static bool Active { get { return Cfg.WardSystem != null && Cfg.WardSystem.Value; } }
        internal static bool SanctuaryOn { get { return Active && Cfg.WardSanctuary.Value; } }

        internal static bool IsPlayerWard(PrivateArea a)
        {
            // Only areas whose owner faction is Players count as wards here; a null area is never
            // one.
            return a != null && a.m_ownerFaction == Character.Faction.Players;
        }

        /// <summary>Opt this one player ward into the area system; a second call does nothing.</summary>
        internal static void Register(PrivateArea a)
        {
            // Needs a player ward with a valid network view; a ward that already carries a
            // WardState returns early, which keeps All free of duplicates.
            if (!IsPlayerWard(a)) return;
            var nview = a.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;
            var ws = a.GetComponent<WardState>();
            if (ws != null) return;
            ws = a.gameObject.AddComponent<WardState>();
            ws.enabled = false; // Tick + gizmo pass drive it; no per-frame LateUpdate of its own
            ws.Area = a;
            ws.NView = nview;
            ws.Piece = a.GetComponent<Piece>();
            // Captures the game's own radius and marker settings at registration; 64 segments is
            // the fallback when the ward has no marker.
            ws.VanillaRadius = a.m_radius;
            ws.VanillaMarkerRadius = a.m_areaMarker != null ? a.m_areaMarker.m_radius : a.m_radius;
            ws.VanillaSegments = a.m_areaMarker != null ? a.m_areaMarker.m_nrOfSegments : 64;
            // Unregistering first clears any handler already bound under this name on the view.
            // The handler closes over this ws, so incoming ops always act on this ward.
            try { nview.Unregister(RpcOp); nview.Register<ZPackage>(RpcOp, (long sender, ZPackage pkg) => OnOp(ws, sender, pkg)); }
            catch (System.Exception ex) { Plugin.Warn("Ward message could not be registered: " + ex.Message); }
            All.Add(ws);
        }

        /// <summary>
        /// Removes the component from both lists, so later ticks and overlap checks no longer see
        /// it.
        /// </summary>
        internal static void Unregister(WardState ws)
        {
            All.Remove(ws);
            Sanct.Remove(ws);
        }

        internal static WardState Of(PrivateArea a) { return a != null ? a.GetComponent<WardState>() : null; }

        // ---------- shape validity (size range + per-shape enables + persistent size) ----------

        internal static int MinSize { get { return Mathf.Clamp(Mathf.Min(Cfg.WardMinSize.Value, Cfg.WardMaxSize.Value), 1, 100); } }
        internal static int MaxSize { get { return Mathf.Clamp(Cfg.WardMaxSize.Value, 1, 100); } }
        /// <summary>
        /// 32 clamped into the allowed range; with max 20 the default becomes 20, with min 40 it
        /// becomes 40.
        /// </summary>
        internal static float DefaultSize { get { return Mathf.Clamp(32f, MinSize, MaxSize); } }
        internal static bool ShapeAllowed(int shape)
        {
            // Shape ints 0, 1 and 2 are the enum's Circle, Square and Rectangle; any other value
            // is never allowed.
            switch (shape)
            {
                case (int)WardState.WardShape.Circle: return Cfg.WardAllowCircle.Value;
                case (int)WardState.WardShape.Square: return Cfg.WardAllowSquare.Value;
                case (int)WardState.WardShape.Rectangle: return Cfg.WardAllowRect.Value;
            }
            return false;
        }
        internal static int FirstAllowed()
        {
            // Tries 0, 1, 2 in order. When every shape is disabled it still returns Circle, so
            // callers always get a shape in 0..2.
            for (int s = 0; s < 3; s++) if (ShapeAllowed(s)) return s;
            return (int)WardState.WardShape.Circle;
        }

        internal static void Effective(ZDO zdo, out int shape, out float x, out float z)
        {
            // A missing shape reads as -1; that, an out-of-range value or a shape disabled since
            // it was saved all fall back to FirstAllowed. X defaults to DefaultSize, and Z is read
            // only for rectangles, defaulting to x. Example: range 1..40, saved Rectangle with X
            // 50 and no Z gives x 40 and z 40.
            shape = zdo.GetInt(ShapeHash, -1);
            if (shape < 0 || shape > 2 || !ShapeAllowed(shape)) shape = FirstAllowed();
            float lo = MinSize, hi = MaxSize;
            x = Mathf.Clamp(zdo.GetFloat(XHash, DefaultSize), lo, hi);
            z = shape == (int)WardState.WardShape.Rectangle ? Mathf.Clamp(zdo.GetFloat(ZHash, x), lo, hi) : x;
        }

        // ---------- footprint overlap (prevents ward griefing: you cannot box in others) ----------

        internal static bool Overlap(Vector3 ca, float yawA, int shapeA, float xa, float za,
                                     Vector3 cb, float yawB, int shapeB, float xb, float zb)
        {
            // X is a circle's radius or a half-extent along local x; a square is a rectangle with
            // equal half-extents, so z is forced to x for anything that is not a rectangle.
            if (shapeA != (int)WardState.WardShape.Rectangle) za = xa;
            if (shapeB != (int)WardState.WardShape.Rectangle) zb = xb;
            if (shapeA == (int)WardState.WardShape.Circle && shapeB == (int)WardState.WardShape.Circle)
            {
                // Circle against circle compares squared center distance with the summed radii,
                // strictly: centers 10 apart with radii 4 and 6 give 100 < 100, false, so touching
                // edges do not count as overlap.
                float dx = ca.x - cb.x, dz = ca.z - cb.z, r = xa + xb;
                return (dx * dx + dz * dz) < (r * r);
            }
            // The arguments are swapped as needed so CircleRect always gets the circle first and
            // the rectangle second.
            if (shapeA == (int)WardState.WardShape.Circle) return CircleRect(ca, xa, cb, yawB, xb, zb);
            if (shapeB == (int)WardState.WardShape.Circle) return CircleRect(cb, xb, ca, yawA, xa, za);
            return RectRect(ca, yawA, xa, za, cb, yawB, xb, zb);
        }

        private static bool CircleRect(Vector3 c, float r, Vector3 rc, float yaw, float hx, float hz)
        {
            // Rotates the circle center into the rectangle's frame, clamps it to the nearest point
            // on the rectangle, and compares the leftover squared distance with r squared.
            float yr = yaw * Mathf.Deg2Rad, cos = Mathf.Cos(yr), sin = Mathf.Sin(yr);
            float dx = c.x - rc.x, dz = c.z - rc.z;
            float lx = dx * cos - dz * sin, lz = dx * sin + dz * cos; // into rect-local
            // Example: unrotated rectangle at the origin with half-extents 5 by 5 and a circle of
            // radius 4 at (8, 0): lx 8 clamps to 5, leaving 3, and 9 < 16 means overlap.
            float qx = Mathf.Clamp(lx, -hx, hx), qz = Mathf.Clamp(lz, -hz, hz);
            float fx = lx - qx, fz = lz - qz;
            return (fx * fx + fz * fz) < (r * r);
        }

        // Separating Axis Theorem on the four footprint axes (two per rectangle).
        private static bool RectRect(Vector3 ca, float yawA, float ax, float az,
                                     Vector3 cb, float yawB, float bx, float bz)
        {
            // Each rectangle contributes its two unit axes. For every axis, ra and rb are the
            // rectangles' projected half-widths and the center offset is projected too; any axis
            // where the offset reaches ra + rb separates them.
            Vector2 Ax0, Ax1, Bx2, Bx3;
            Axes(yawA, out Ax0, out Ax1);
            Axes(yawB, out Bx2, out Bx3);
            Vector2 d = new Vector2(cb.x - ca.x, cb.z - ca.z);
            Vector2[] axes = { Ax0, Ax1, Bx2, Bx3 };
            for (int i = 0; i < 4; i++)
            {
                Vector2 a = axes[i];
                float ra = ax * Mathf.Abs(Vector2.Dot(Ax0, a)) + az * Mathf.Abs(Vector2.Dot(Ax1, a));
                float rb = bx * Mathf.Abs(Vector2.Dot(Bx2, a)) + bz * Mathf.Abs(Vector2.Dot(Bx3, a));
                // Equality counts as separated, matching the strict less-than used for circles, so
                // shapes that only touch may sit side by side.
                if (Mathf.Abs(Vector2.Dot(d, a)) >= ra + rb) return false;
            }
            return true;
        }

        private static void Axes(float yawDeg, out Vector2 ux, out Vector2 uz)
        {
            // Unit local x and z directions in the ground plane for a yaw in degrees; they are the
            // same rotation CircleRect and SanctuaryInWorldData apply through cos and sin.
            float r = yawDeg * Mathf.Deg2Rad, cos = Mathf.Cos(r), sin = Mathf.Sin(r);
            ux = new Vector2(cos, -sin);
            uz = new Vector2(sin, cos);
        }

        /// <summary>First other-player ward whose footprint intersects the given one, or null.</summary>
        internal static WardState OverlapsOther(Vector3 c, float yaw, int shape, float x, float z, long owner, WardState self)
        {
            // Linear scan over All, so only wards loaded in this scene are tested. Self, null
            // entries and wards with no Piece are skipped.
            for (int i = 0; i < All.Count; i++)
            {
                var w = All[i];
                if (w == null || w == self || w.Piece == null) continue;
                if (w.Piece.GetCreator() == owner) continue; // your own bases may touch or overlap freely
                // Refresh is called before Center, Shape, X and Z are read for the test.
                w.Refresh();
                if (Overlap(c, yaw, shape, x, z, w.Center, w.transform.eulerAngles.y, w.Shape, w.X, w.Z))
                    return w;
            }
            return null;
        }

        // ---------- reads / access ----------

        internal static bool IsPermitted(WardState ws, long playerId)
        {
            // Returns false when the delegate is missing or the call throws, which means deny.
            try { return IsPermittedFn != null && IsPermittedFn(ws.Area, playerId); }
            catch { return false; }
        }
        internal static List<KeyValuePair<long, string>> Permitted(WardState ws)
        {
            // Returns a new empty list when the delegate is missing or throws; otherwise whatever
            // list the game returns.
            try { return GetPermittedFn != null ? GetPermittedFn(ws.Area) : new List<KeyValuePair<long, string>>(); }
            catch { return new List<KeyValuePair<long, string>>(); }
        }
        internal static bool IsEnabled(WardState ws)
        {
            // Reads the synced enabled flag straight from the ZDO; an invalid view counts as
            // disabled.
            var zdo = ws.NView != null && ws.NView.IsValid() ? ws.NView.GetZDO() : null;
            return zdo != null && zdo.GetBool(ZDOVars.s_enabled, false);
        }

        /// <summary>
        /// Admin status is whatever ConfigSync reports as edit rights for the local peer.
        /// </summary>
        internal static bool LocalIsAdmin { get { return ConfigSync.LocalCanEdit; } }
        internal static bool LocalIsOwner(WardState ws)
        {
            Player me = Player.m_localPlayer;
            // Ownership means the piece's creator id equals the local player's id; no local player
            // or no Piece means not the owner.
            return me != null && ws.Piece != null && ws.Piece.GetCreator() == me.GetPlayerID();
        }

        /// <summary>Whether the local player may walk through / touch this ward's area: owning the
        /// ward, being on its list, or being an admin with bypass on.</summary>
        internal static bool LocalAccess(WardState ws)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return false;
            if (LocalIsOwner(ws) || IsPermitted(ws, me.GetPlayerID())) return true;
            return Cfg.WardAdminBypass.Value && LocalIsAdmin;
        }

        /// <summary>
        /// Differs from LocalAccess only when there is no local player: an admin with bypass on may
        /// still toggle then.
        /// </summary>
        internal static bool LocalCanToggle(WardState ws) { return LocalAccess(ws) || (LocalIsAdmin && Cfg.WardAdminBypass.Value); }
        /// <summary>
        /// Managing (area, visuals, permits) needs ownership or admin rights; the bypass option is
        /// not consulted here.
        /// </summary>
        internal static bool LocalCanManage(WardState ws) { return LocalIsOwner(ws) || LocalIsAdmin; }

        internal static bool LocalMayTake(Vector3 pos, bool flash)
        {
            // Runs the game's own access check at the point with radius 0; if that throws, taking
            // is allowed.
            try { return PrivateArea.CheckAccess(pos, 0f, flash, false); } catch { return true; }
        }

        // ---------- the one change path ----------

        internal static void Send(WardState ws, int op, System.Action<ZPackage> args)
        {
            // Silently does nothing without a valid ward view or a local player.
            Player me = Player.m_localPlayer;
            if (ws == null || ws.NView == null || !ws.NView.IsValid() || me == null) return;
            // The op arguments are written into their own package and nested, so OnOp can read
            // them as a separate package after the header.
            ZPackage body = new ZPackage();
            if (args != null) args(body);
            ZPackage env = new ZPackage();
            env.Write(Proto);
            // Envelope layout read by OnOpRequest: Proto, ward ZDOID, op, nested arguments.
            env.Write(ws.NView.GetZDO().m_uid);
            env.Write(op);
            env.Write(body);
            // The envelope goes to ServerAuth.ToServer together with the request name and
            // OnOpRequest.
            ServerAuth.ToServer(RpcOpReq, env, OnOpRequest);
        }

        internal static void OnOpRequest(long sender, ZPackage pkg)
        {
            try
            {
                var zn = ZNet.instance;
                // Only the server handles requests, and only while the ward system is active.
                if (zn == null || !zn.IsServer() || pkg == null || !Active || ZDOMan.instance == null) return;

                // Only one accepted change per sender per 0.1 s.
                float now = Time.unscaledTime;
                float last;
                // A request within 0.1 s of the sender's last accepted one is dropped, not queued,
                // and does not move the timestamp. Example: requests at 1.00, 1.05 and 1.12 s, the
                // first and third pass.
                if (LastOp.TryGetValue(sender, out last) && now - last < 0.1f) return;
                // The map is cleared wholesale once it holds more than 256 senders, which bounds
                // its size; after a clear every sender passes once.
                if (LastOp.Count > 256) LastOp.Clear();
                LastOp[sender] = now;

                // The Proto check comes after the rate-limit stamp, so a malformed request still
                // uses up the sender's slot.
                if (pkg.ReadInt() != Proto) return;
                ZDOID id = pkg.ReadZDOID();
                int op = pkg.ReadInt();
                ZPackage args = pkg.ReadPackage();

                Vector3 senderPos; long senderId;
                if (!ServerAuth.Sender(sender, out senderPos, out senderId) || senderId == 0) return; // must be a live player

                // Admin is true for the server's own uid (the hosting player) or for a peer
                // ConfigSync reports as admin.
                bool admin = sender == ZNet.GetUID() || ConfigSync.IsPeerAdmin(zn.GetPeer(sender));
                ZDO z = ZDOMan.instance.GetZDO(id);
                if (z == null) return;

                // The server stamps the authenticated identity and hands the change to the ZDO owner.
                ZPackage env = new ZPackage();
                env.Write(Proto);
                env.Write(op);
                env.Write(senderId); // the server decides who asks, never the wire
                env.Write(admin);
                env.Write(args);
                long owner = z.GetOwner();
                // Owner 0 or this session means the server applies the change itself, but only if
                // the ward is spawned here; otherwise nothing happens. SetPos(0) rewinds the
                // freshly written package so OnOp reads it from the start, and the server's own
                // uid goes in as sender.
                if (owner == 0 || owner == ZDOMan.GetSessionID())
                {
                    var g = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                    var w = g != null ? g.GetComponent<WardState>() : null;
                    if (w != null) { env.SetPos(0); OnOp(w, ZNet.GetUID(), env); }
                }
                else if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, id, RpcOp, new object[] { env });
            }
            catch (System.Exception ex) { Plugin.Warn("Ward change request failed: " + ex.Message); }
        }

        private static void OnOp(WardState ws, long sender, ZPackage pkg)
        {
            try
            {
                // Only the ZDO owner writes, and only for messages ServerAuth.FromServer accepts,
                // so a client cannot call this directly with its own claims.
                if (ws == null || ws.NView == null || !ws.NView.IsValid() || !ws.NView.IsOwner() || pkg == null || !Active) return;
                if (!ServerAuth.FromServer(sender)) return;
                if (pkg.ReadInt() != Proto) return;
                int op = pkg.ReadInt();
                long asker = pkg.ReadLong();     // asker id, stamped by the server
                bool admin = pkg.ReadBool();     // admin flag, stamped by the server
                ZPackage args = pkg.ReadPackage();

                // Ownership needs a nonzero asker equal to the piece's creator; a ward without a
                // Piece has creator 0, which no asker can match.
                long creator = ws.Piece != null ? ws.Piece.GetCreator() : 0L;
                bool isOwner = asker != 0 && asker == creator;
                bool isPermitted = IsPermitted(ws, asker);
                bool admBypass = admin && Cfg.WardAdminBypass.Value;

                ZDO z = ws.NView.GetZDO();
                if (op == OpToggle)
                {
                    // Toggling is open to the owner, anyone on the permit list, or an admin with
                    // bypass on, and flips the current enabled flag.
                    if (!isOwner && !isPermitted && !admBypass) return;
                    if (SetEnabledFn != null) SetEnabledFn(ws.Area, !IsEnabled(ws));
                }
                else if (op == OpArea)
                {
                    int shape = args.ReadInt();
                    float x = args.ReadSingle();
                    float zz = args.ReadSingle();
                    // Area changes need the owner or an admin, with bypass not required. A
                    // disallowed shape rejects the whole change, while out-of-range sizes are
                    // clamped: with max 64, a requested 500 is stored as 64. No overlap test is
                    // made here.
                    if (!(isOwner || admin) || !ShapeAllowed(shape)) return;
                    x = Mathf.Clamp(x, MinSize, MaxSize);
                    zz = Mathf.Clamp(zz, MinSize, MaxSize);
                    z.Set(ShapeHash, shape);
                    z.Set(XHash, x);
                    // The stored Z mirrors X for circles and squares, keeping the saved fields
                    // consistent with Effective.
                    z.Set(ZHash, shape == (int)WardState.WardShape.Rectangle ? zz : x);
                }
                else if (op == OpVisual)
                {
                    // Both flags are read before the permission check, so the package is consumed
                    // either way.
                    bool line = args.ReadBool(), dome = args.ReadBool();
                    if (!(isOwner || admin)) return;
                    z.Set(LineHash, line);
                    z.Set(DomeHash, dome);
                }
                else if (op == OpPermit)
                {
                    bool add = args.ReadBool();
                    long other = args.ReadLong();
                    string name = args.ReadString() ?? "";
                    // Player id 0 and the ward's creator are never added or removed. Names longer
                    // than 64 characters are cut, adding someone already permitted is skipped, and
                    // removal runs unconditionally.
                    if (!(isOwner || admin) || other == 0 || other == creator) return;
                    if (name.Length > 64) name = name.Substring(0, 64);
                    if (add) { if (!IsPermitted(ws, other) && AddPermittedFn != null) AddPermittedFn(ws.Area, other, name); }
                    else { if (RemovePermittedFn != null) RemovePermittedFn(ws.Area, other); }
                }
            }
            catch (System.Exception ex) { Plugin.Warn("Ward change failed: " + ex.Message); }
        }

        // ---------- per-player ward count (server authority, small cached answer) ----------
        internal static int MyCount = -1;
        /// <summary>
        /// MyCount -1 means no usable count: either no answer yet, or the server reported the limit
        /// as off. _askedAt is the unscaled time of the last sent request.
        /// </summary>
        private static float _askedAt = -100f;
        private static readonly ZdoSweep WardSweep = new ZdoSweep();

        internal static void Ask(bool force)
        {
            try
            {
                Player me = Player.m_localPlayer;
                if (me == null || ZRoutedRpc.instance == null || ZNet.instance == null) return;
                // Without force, at most one request every 2 seconds.
                if (!force && Time.unscaledTime - _askedAt < 2f) return;
                if (!ZNet.instance.IsServer() && !ConfigSync.ServerHasMod) return; // a server without the mod cannot answer
                _askedAt = Time.unscaledTime;
                ZPackage p = new ZPackage();
                p.Write(Proto);
                p.Write(me.GetPlayerID());
                // The package carries Proto and the local player id, which OnRequest reads.
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcReq, new object[] { p });
            }
            catch { }
        }

        // ---------- ward inventory request: count + online player list, one round trip ----------
        internal static readonly List<KeyValuePair<long, string>> Online = new List<KeyValuePair<long, string>>(16);
        internal static int OnlineVersion;   // bumped on every answer so the UI knows to refresh
        internal const string RpcOpReq = "Cynotix.UQ.WardOpReq";
        /// <summary>
        /// Both maps are keyed by sender peer uid: LastOp throttles change requests at 0.1 s,
        /// LastAsk throttles count requests at 0.5 s.
        /// </summary>
        private static readonly Dictionary<long, float> LastOp = new Dictionary<long, float>();
        private static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();

        internal static void OnRequest(long sender, ZPackage pkg)
        {
            try
            {
                ZNet zn = ZNet.instance;
                // Only the server answers; a wrong Proto is dropped before any throttling.
                if (zn == null || !zn.IsServer() || pkg == null || pkg.ReadInt() != Proto) return;
                long playerId = pkg.ReadLong();

                float now = Time.unscaledTime;
                float last;
                if (LastAsk.TryGetValue(sender, out last) && now - last < 0.5f) return; // spam cannot rescan
                LastAsk[sender] = now;

                int count = Cfg.WardLimit.Value > 0 ? CountWards(playerId) : -1; // -1 = limit off, no count
                ZPackage r = new ZPackage();
                r.Write(Proto);
                r.Write(count);

                // Online players, for the permit list.
                List<KeyValuePair<long, string>> names = new List<KeyValuePair<long, string>>(16);
                // Each connected peer's character ZDO supplies its player id; peers whose
                // character has no ZDO or id 0 are left out.
                foreach (ZNetPeer peer in zn.GetConnectedPeers())
                {
                    if (peer == null || ZDOMan.instance == null) continue;
                    ZDO d = ZDOMan.instance.GetZDO(peer.m_characterID);
                    long pid = d != null ? d.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                    if (pid != 0) names.Add(new KeyValuePair<long, string>(pid, peer.m_playerName ?? "?"));
                }
                // On a hosted (non-dedicated) server, the host is added by hand from the local
                // player.
                if (!zn.IsDedicated() && Player.m_localPlayer != null)
                    names.Add(new KeyValuePair<long, string>(Player.m_localPlayer.GetPlayerID(), Player.m_localPlayer.GetPlayerName()));
                // Answer layout read by OnResponse: Proto, count, number of players, then id and
                // name pairs.
                r.Write(names.Count);
                for (int i = 0; i < names.Count; i++) { r.Write(names[i].Key); r.Write(names[i].Value); }

                // The answer goes only to the peer that asked.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, "Cynotix.UQ.WardRes", new object[] { r });
            }
            catch (System.Exception ex) { Plugin.Warn("Ward info request failed: " + ex.Message); }
        }

        internal static void OnResponse(long sender, ZPackage pkg)
        {
            try
            {
                // The player count is clamped to 0..512 before the loop, the list is replaced
                // rather than merged, sorted by name ignoring case, and OnlineVersion is bumped
                // last.
                if (pkg == null || pkg.ReadInt() != Proto) return;
                MyCount = pkg.ReadInt();
                int n = Mathf.Clamp(pkg.ReadInt(), 0, 512);
                Online.Clear();
                for (int i = 0; i < n; i++)
                {
                    long id = pkg.ReadLong();
                    string name = pkg.ReadString();
                    Online.Add(new KeyValuePair<long, string>(id, name ?? "?"));
                }
                Online.Sort(delegate (KeyValuePair<long, string> a, KeyValuePair<long, string> b) { return string.Compare(a.Value, b.Value, System.StringComparison.OrdinalIgnoreCase); });
                OnlineVersion++;
            }
            catch { }
        }

        /// <summary>
        /// A player id of 0 or no ZDO manager counts as zero wards.
        /// </summary>
        private static int CountWards(long playerId)
        {
            // Counts the player's wards among all ward ZDOs in the world (global prefab sweep).
            if (playerId == 0 || ZDOMan.instance == null) return 0;
            // The ward prefab names are collected once, from scene prefabs carrying a
            // player-faction PrivateArea, and reused on later calls.
            if (WardPrefabs == null) { WardPrefabs = new List<string>(4); if (ZNetScene.instance != null) foreach (var p in ZNetScene.instance.m_prefabs) { var pa = p != null ? p.GetComponent<PrivateArea>() : null; if (IsPlayerWard(pa)) WardPrefabs.Add(p.name); } }
            int count = 0;
            List<ZDO> all = new List<ZDO>(64);
            // WardSweep is started with those names and fills all with the matching ZDOs, which
            // need not be spawned here.
            WardSweep.Begin(WardPrefabs);
            WardSweep.All(all);
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && all[i].GetLong(ZDOVars.s_creator, 0L) == playerId) count++;
            return count;
        }
        private static List<string> WardPrefabs;
        private static HashSet<int> _wardHashes;
        private static float _barrierMsgAt = -10f;
        private static readonly List<Piece> PieceScratch = new List<Piece>(256);

        // ---------- placement gates ----------

        internal static bool MayPlace(Player p, Vector3 pos, Quaternion rot)
        {
            // Checks run in order: height, ward limit (skipped for admins), then overlap.
            if (pos.y > 3000f) { GameAccess.Center(Translation.T("wd_no_dungeon")); return false; }

            int limit = Cfg.WardLimit.Value;
            if (limit > 0 && !LocalIsAdmin)
            {
                // Count comes from the server; -1 means still loading, ask now and retry in a moment.
                if (MyCount < 0) { Ask(true); GameAccess.Center(Translation.T("wd_checking")); return false; }
                // Example: limit 3 and a server count of 3 refuses the placement; a count of 2
                // lets it go on to the overlap test.
                if (MyCount >= limit) { GameAccess.Center(Translation.T("wd_limit_reached", limit)); return false; }
            }

            // A fresh ward has no saved shape or size, and Effective would give it FirstAllowed
            // and DefaultSize, so the test uses exactly those.
            int shape = FirstAllowed();
            float size = DefaultSize;
            // No self to skip, the placement's yaw, and the placer's id so their own wards may
            // overlap.
            var other = OverlapsOther(pos, rot.eulerAngles.y, shape, size, size, p.GetPlayerID(), null);
            if (other != null) { GameAccess.Center(Translation.T("wd_overlap")); return false; }
            return true;
        }

        // ---------- sanctuary behavior ----------

        internal static bool InSanctuary(Vector3 p)
        {
            // Linear scan over the current sanctuary list with zero margin; the first ward
            // containing the point wins.
            for (int i = 0; i < Sanct.Count; i++)
            {
                var w = Sanct[i];
                if (w != null && w.Contains(p, 0f)) return true;
            }
            return false;
        }

        internal static WardState SanctuaryAt(Vector3 p)
        {
            for (int i = 0; i < Sanct.Count; i++)
            {
                var w = Sanct[i];
                if (w != null && w.Contains(p, 0f)) return w;
            }
            return null;
        }

        /// <summary>
        /// True only while Tick's last rebuild found at least one sanctuary.
        /// </summary>
        internal static bool HasSanctuaries { get { return Sanct.Count > 0; } }
        // Reads the ward ZDOs near the position and their saved area fields directly, so wards
        // that are not spawned here count too.
        internal static bool SanctuaryInWorldData(Vector3 pos)
        {
            if (!SanctuaryOn || ZDOMan.instance == null || ZNetScene.instance == null) return false;
            // The set of player-ward prefab hashes is built once and reused.
            if (_wardHashes == null)
            {
                _wardHashes = new HashSet<int>();
                var prefabs = ZNetScene.instance.m_prefabs;
                for (int i = 0; i < prefabs.Count; i++)
                {
                    var pa = prefabs[i] != null ? prefabs[i].GetComponent<PrivateArea>() : null;
                    if (pa != null && IsPlayerWard(pa)) _wardHashes.Add(prefabs[i].name.GetStableHashCode());
                }
            }
            NearZdos.Clear(); FarZdos.Clear();
            // Collects ZDOs around the position's zone; only the near list is examined.
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), SimulationDistance.OriginalDistance, NearZdos, FarZdos);
            bool hit = false;
            for (int i = 0; i < NearZdos.Count && !hit; i++)
            {
                var z = NearZdos[i];
                if (z == null || !_wardHashes.Contains(z.GetPrefab())) continue;
                // A ward counts only when it has earned sanctuary and is enabled.
                if (!z.GetBool(SanctHash, false) || !z.GetBool(ZDOVars.s_enabled, false)) continue;
                int shape; float sx, sz;
                Effective(z, out shape, out sx, out sz);
                Vector3 c = z.GetPosition();
                // Same local frame as CircleRect, with strict bounds, so a point exactly on an
                // edge is outside.
                float yaw = z.GetRotation().eulerAngles.y * Mathf.Deg2Rad;
                float dx = pos.x - c.x, dz = pos.z - c.z;
                bool inside;
                if (shape == (int)WardState.WardShape.Circle)
                    inside = dx * dx + dz * dz < sx * sx;
                else
                {
                    float cos = Mathf.Cos(yaw), sin = Mathf.Sin(yaw);
                    float lx = dx * cos - dz * sin, lz = dx * sin + dz * cos;
                    inside = Mathf.Abs(lx) < sx && Mathf.Abs(lz) < sz;
                }
                if (!inside) continue;
                // No sanctuary while a boss is near.
                float rb = shape == (int)WardState.WardShape.Circle ? sx : Mathf.Sqrt(sx * sx + sz * sz);
                if (SanctuaryBreak.BossNear(c, rb)) continue;
                hit = true;
            }
            // Both lists are cleared again afterwards so they keep no ZDO references between
            // calls.
            NearZdos.Clear(); FarZdos.Clear();
            return hit;
        }
        private static readonly List<ZDO> NearZdos = new List<ZDO>(512), FarZdos = new List<ZDO>(64);

        internal static bool IsSanctuary(WardState ws)
        {
            // A ward acts as a sanctuary only with the option on, the ward enabled, the earned
            // flag set, and SanctuaryBreak not reporting it broken.
            if (!SanctuaryOn || ws == null || !IsEnabled(ws)) return false;
            var z = ws.NView.GetZDO();
            return z != null && z.GetBool(SanctHash, false) && !SanctuaryBreak.Broken(ws);
        }

        // Hidden admins are never targets. Players and tamed creatures inside a sanctuary are not
        // targets either, except for bosses.
        internal static bool Ignored(BaseAI ai, Character target)
        {
            // A null target is never ignored.
            if (target == null) return false;
            var pl = target as Player;
            if (pl != null && AdminFreecam.IsHidden(pl)) return true; // ghosts are never chased, of any station
            if (Sanct.Count == 0) return false;
            // Without the field accessor or an AI, the attacker cannot be seen as a boss, so
            // sanctuary rules apply.
            Character owner = ai != null && AiCharacter != null ? AiCharacter(ai) : null;
            if (owner != null && owner.IsBoss()) return false;
            return (target.IsPlayer() || target.IsTamed()) && InSanctuary(target.transform.position);
        }

        // ---------- visuals ----------

        // Shows each enabled ward's permanent line/dome while the viewer is within range of it.
        private static void UpdateVisuals()
        {
            // The view center is the local player, else the main camera, else the world origin;
            // free camera mode always uses the camera.
            Player me = Player.m_localPlayer;
            Camera cam = Camera.main;
            Vector3 center = me != null ? me.transform.position : (cam != null ? cam.transform.position : Vector3.zero);
            if (AdminFreecam.Active && cam != null) center = cam.transform.position;
            bool show = Cfg.WardVisible.Value && (me != null || AdminFreecam.Active);
            for (int i = 0; i < All.Count; i++)
            {
                var w = All[i];
                if (w == null) continue;
                w.Refresh();
                // A ward shows visuals only when it has a permanent option set, is enabled and not
                // broken, and the viewer lies within reach.
                bool on = show && (w.LineAlways || w.DomeAlways) && IsEnabled(w) && !SanctuaryBreak.Broken(w);
                if (on)
                {
                    float reach = VisualRange + w.Bounding;
                    on = (w.Center - center).sqrMagnitude < reach * reach;
                }
                // Called for every ward on each pass, so wards leaving range or losing a condition
                // are switched off as well as on.
                w.SetPermanent(on && w.LineAlways, on && w.DomeAlways);
            }
        }

        // ---------- sanctuary housekeeping ----------

        internal static void Tick()
        {
            // While the system is off, the sanctuary list is emptied and the visuals are switched
            // off once; _visualsOn keeps that loop from repeating every tick.
            if (!Active)
            {
                if (Sanct.Count > 0) Sanct.Clear();
                if (_visualsOn)
                {
                    _visualsOn = false;
                    for (int i = 0; i < All.Count; i++) if (All[i] != null) All[i].SetPermanent(false, false);
                }
                return;
            }
            _visualsOn = true;

            // Time.time schedule: list every 1 s, checks every 5 s, visuals every 0.5 s, barrier
            // every 0.25 s, monsters every 0.5 s, count refresh every 10 s. The timers start at 0,
            // so each runs on the first tick.
            float now = Time.time;
            if (now >= _nextList)
            {
                _nextList = now + 1f;
                Sanct.Clear();
                if (SanctuaryOn)
                {
                    // Iterates backwards so destroyed entries can be removed from All without
                    // skipping the next one.
                    for (int i = All.Count - 1; i >= 0; i--)
                    {
                        var w = All[i];
                        if (w == null) { All.RemoveAt(i); continue; }
                        if (IsSanctuary(w)) Sanct.Add(w);
                    }
                }
            }
            if (now >= _nextCheck)
            {
                _nextCheck = now + 5f;
                if (SanctuaryOn) CheckSanctuaries();
            }
            if (now >= _nextVisual)
            {
                _nextVisual = now + 0.5f;
                UpdateVisuals();
            }
            // The barrier and the monster push run only while at least one sanctuary exists.
            if (Sanct.Count > 0 && now >= _nextBarrier)
            {
                _nextBarrier = now + 0.25f;
                Barrier();
            }
            if (Sanct.Count > 0 && now >= _nextMonsters)
            {
                _nextMonsters = now + 0.5f;
                PushMonsters();
            }
            // Refresh the ward count while a ward is held for placement.
            if (now >= _nextGhostAsk)
            {
                _nextGhostAsk = now + 10f;
                Player me = Player.m_localPlayer;
                var ghost = me != null && PlacementGhost != null ? PlacementGhost(me) : null;
                // Only a held piece with a PrivateArea triggers the throttled count request.
                if (ghost != null && ghost.GetComponent<PrivateArea>() != null) Ask(false);
            }
        }
        private static float _nextList, _nextCheck, _nextVisual, _nextBarrier, _nextMonsters, _nextGhostAsk;
        private static bool _visualsOn;

        private static void CheckSanctuaries()
        {
            if (ZNet.instance == null) return;
            long now = (long)ZNet.instance.GetTimeSeconds(); // synced world clock
            // Required minutes are clamped to 1..1440 and turned into seconds: 30 minutes gives
            // 1800.
            long need = Mathf.Clamp(Cfg.WardSanctuaryMinutes.Value, 1, 1440) * 60L;
            for (int i = 0; i < All.Count; i++)
            {
                var w = All[i];
                // Only wards this peer owns are evaluated, so each ward's saved fields have a
                // single writer.
                if (w == null || w.NView == null || !w.NView.IsValid() || !w.NView.IsOwner()) continue;
                ZDO z = w.NView.GetZDO();
                long since = z.GetLong(SinceHash, 0L);
                if (since <= 0) { since = now; z.Set(SinceHash, since); } // existing wards start counting
                long next = z.GetLong(NextHash, 0L);
                if (now < next) continue;
                bool bed, bench;
                ScanBase(w, out bed, out bench);
                bool sanct;
                // Missing a bed or a workbench restarts the clock, so the requirement is unbroken
                // presence. Example: need 1800, since 1000: a check at 1900 is not yet enough, one
                // at 2800 earns sanctuary.
                if (!bed || !bench) { since = now; z.Set(SinceHash, since); sanct = false; }
                else sanct = now - since >= need;
                if (z.GetBool(SanctHash, false) != sanct) z.Set(SanctHash, sanct);
                // Bit 1 means no bed, bit 2 no workbench; 3 means both are missing and 0 means
                // complete.
                int miss = (bed ? 0 : 1) | (bench ? 0 : 2);
                if (z.GetInt(MissHash, -1) != miss) z.Set(MissHash, miss, false); // hover hint, no reason to sync
                // The next check is scheduled on the world clock, so it holds across owner changes
                // and restarts.
                z.Set(NextHash, now + (long)CheckInterval(Cfg.WardSanctuaryMinutes.Value));
            }
        }

        internal static float CheckInterval(int minutesNeeded)
        {
            // Half a second per required minute, bounded to 15..1800 seconds: 1 minute gives 30 s,
            // 30 minutes 900 s, 1440 minutes 1800 s.
            return Mathf.Clamp(Mathf.Clamp(minutesNeeded, 1, 1440) * 30f, 15f, CheckEverySeconds);
        }

        private static void ScanBase(WardState w, out bool bed, out bool bench)
        {
            bed = bench = false;
            PieceScratch.Clear();
            // Gathers pieces in a circle one metre beyond the ward's Bounding, then keeps only
            // those Contains accepts, so rectangle corners are covered and outside pieces dropped.
            Piece.GetAllPiecesInRadius(w.Center, w.Bounding + 1f, PieceScratch);
            for (int i = 0; i < PieceScratch.Count && !(bed && bench); i++)
            {
                Piece p = PieceScratch[i];
                if (p == null || !w.Contains(p.transform.position, 0f)) continue;
                if (!bed && p.GetComponent<Bed>() != null) bed = true;
                if (!bench)
                {
                    var cs = p.GetComponent<CraftingStation>();
                    // A workbench is recognised by its crafting-station name token, not by its
                    // prefab.
                    if (cs != null && cs.m_name == "$piece_workbench") bench = true;
                }
            }
            // Cleared again so the shared scratch list keeps no piece references.
            PieceScratch.Clear();
        }

        // ---------- the barrier (player) ----------

        private static void Barrier()
        {
            Player me = Player.m_localPlayer;
            // No push while dead, teleporting, in free camera or aboard a ship.
            if (me == null || me.IsDead() || me.IsTeleporting() || AdminFreecam.Active || me.IsAttachedToShip()) return;
            Vector3 p = me.transform.position;
            // Up to four passes, because leaving one sanctuary can land inside another; each pass
            // moves the point 2 m beyond the first containing ward the player may not access.
            for (int pass = 0; pass < 4; pass++)
            {
                WardState hit = null;
                for (int i = 0; i < Sanct.Count; i++)
                    if (Sanct[i] != null && Sanct[i].Contains(p, 0f) && !LocalAccess(Sanct[i])) { hit = Sanct[i]; break; }
                if (hit == null) break;
                p = hit.OutsidePoint(p, 2f);
            }
            // Moves under 0.1 m (0.01 squared) are skipped, so the player is untouched when
            // already outside.
            if ((p - me.transform.position).sqrMagnitude < 0.01f) return;
            if (me.IsAttached()) me.AttachStop();
            // The new height is the higher of solid ground and water level, plus 0.2 m.
            if (ZoneSystem.instance != null) p.y = Mathf.Max(ZoneSystem.instance.GetSolidHeight(p), ZoneSystem.instance.m_waterLevel) + 0.2f;
            Move(me, p);
            // The barrier message shows at most once every 3 seconds.
            if (Time.time - _barrierMsgAt > 3f)
            {
                _barrierMsgAt = Time.time;
                GameAccess.Center(Translation.T("wd_barrier"));
            }
        }

        private static void PushMonsters()
        {
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                // Only wild, living, non-boss creatures are pushed.
                if (c == null || c.IsPlayer() || c.IsTamed() || c.IsBoss() || c.IsDead()) continue;
                if (!c.IsOwner()) continue; // ZDO owner moves it; the rest of the sim runs the copy
                Vector3 p = c.transform.position;
                WardState w = SanctuaryAt(p);
                if (w == null) continue;
                // Up to four passes with a 1.5 m margin; the creature is moved to the last point
                // even if that is still inside.
                for (int pass = 0; pass < 4 && w != null; pass++) { p = w.OutsidePoint(p, 1.5f); w = SanctuaryAt(p); }
                if (ZoneSystem.instance != null)
                {
                    float h = ZoneSystem.instance.GetSolidHeight(p);
                    // Unlike the player, a creature is lifted only when the new point lies below
                    // solid ground.
                    if (p.y < h) p.y = h + 0.1f;
                }
                Move(c, p);
            }
        }

        // A bare transform move would be undone next frame: characters simulate through the Rigidbody.
        internal static void Move(Character c, Vector3 pos)
        {
            // The transform and the Rigidbody are both set, and velocity is zeroed only on a
            // non-kinematic body.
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
