using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Protected zones on the world map and the small one. The server sweeps the ward
    // prefabs, caches the resulting list and hands it to whoever asks; clients paint it.
    // Zones of one owner that overlap are filled as a union and get a shared outline.
    internal static class WardMap
    {
        /// <summary>
        /// GetStableHashCode yields the same key in every process, unlike string.GetHashCode.
        /// </summary>
        internal static readonly int MapHash = "Cynotix.UQ.WMap".GetStableHashCode();
        internal const string RpcAsk = "Cynotix.UQ.WardMapAsk";
        internal const string RpcList = "Cynotix.UQ.WardMapList";
        internal const string RpcDirty = "Cynotix.UQ.WardMapDirty";
        /// <summary>
        /// Both ends drop packages whose first int differs, so a changed record layout needs a new
        /// value.
        /// </summary>
        const int Proto = 2;
        /// <summary>
        /// A record is 32 bytes (six 4-byte fields plus the 8-byte owner), so 4000 records come to
        /// about 128 KB. The client clamps to this too.
        /// </summary>
        const int MaxAreas = 4000;       // caps the wire
        const float CacheSeconds = 30f;

        static readonly Color Fill = new Color(0.30f, 0.62f, 1f, 0.20f);
        static readonly Color Edge = new Color(0.50f, 0.80f, 1f, 0.85f);

        static readonly ZdoSweep Sweep = new ZdoSweep();
        static readonly List<ZDO> Found = new List<ZDO>(64);
        static readonly List<long> Waiting = new List<long>(8);
        static readonly Dictionary<long, float> LastAsk = new Dictionary<long, float>();
        static readonly List<Area> Areas = new List<Area>(32);
        static List<string> _prefabs;
        static bool _scanning;
        static float _builtAt = -1000f;
        static byte[] _cache;

        internal static int ShownCount => On ? Areas.Count : 0;
        internal static bool On => WardSystem.Active && Cfg.WardMapAreas != null && Cfg.WardMapAreas.Value;

        // Ages the cache so the next ask rebuilds it.
        internal static void Invalidate()
        {
            // This leaves three seconds of cache life. At now = 100, _builtAt becomes 73, so the
            // list is still served until 103 and then rebuilt.
            float aged = Time.unscaledTime - CacheSeconds + 3f; // next ask rebuilds, not refetches
            // This only ever moves _builtAt back, so repeated calls don't stretch that window.
            if (_builtAt > aged) _builtAt = aged;
        }

        // A protection was placed or lifted.
        internal static void Changed()
        {
            Invalidate();
            _pushAt = Time.unscaledTime + 4f; // a burst collapses into one list for everyone
        }
        static float _pushAt;

        /// <summary>
        /// With Invalidate's three-second grace, a push four seconds after a change lands when the
        /// cache is 31 s old, past CacheSeconds, so the asks it triggers get a fresh sweep.
        /// </summary>
        static void PushTick()
        {
            if (_pushAt <= 0f || Time.unscaledTime < _pushAt) return;
            // Cleared before the server checks, so a push that can't be sent is dropped, not
            // retried.
            _pushAt = 0f;
            ZNet zn = ZNet.instance;
            if (zn == null || !zn.IsServer() || !On) return;
            if (ZRoutedRpc.instance == null) return;
            // Every client re-asks on the dirty signal, and clearing the per-sender times keeps
            // the 5 s spam guard from dropping those asks.
            LastAsk.Clear();
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcDirty, new ZPackage());
        }

        // Server decided the zone set changed. Anyone holding a map refetches; anyone
        // who isn't looking asks on the next open.
        internal static void OnDirty(long sender, ZPackage pkg)
        {
            if (!ServerAuth.FromServer(sender)) return;
            ZNet zn = ZNet.instance;
            if (zn == null || zn.IsDedicated()) return;
            if (!On) return;
            Minimap mm = Minimap.instance;
            if (mm != null && (mm.m_mode == Minimap.MapMode.Large || mm.m_mode == Minimap.MapMode.Small)
                && Player.m_localPlayer != null) Ask();
            else _askedAt = -1000f;
        }

        // The prefab sweep is the costly half, so it only runs when the cached list is stale.
        internal static void OnAsk(long sender, ZPackage pkg)
        {
            try
            {
                ZNet zn = ZNet.instance;
                if (zn == null || !zn.IsServer() || pkg == null || pkg.ReadInt() != Proto) return;
                float now = Time.unscaledTime;
                // An ask within 5 s of the same sender's last one gets no reply.
                if (LastAsk.TryGetValue(sender, out float last) && now - last < 5f) return; // spam guard
                // Past 256 senders the whole table is dropped. This bounds its size but resets
                // every sender's guard.
                if (LastAsk.Count > 256) LastAsk.Clear();
                LastAsk[sender] = now;
                if (!On)
                {
                    // Dropped so that switching back on forces a fresh sweep.
                    _cache = null;
                    Send(sender, Empty()); // toggled off under an open map — clear it
                    return;
                }
                if (_cache != null && now - _builtAt < CacheSeconds)
                {
                    Send(sender, _cache);
                    return;
                }
                // Added before the in-flight check so every asker during a sweep gets the result
                // exactly once.
                if (!Waiting.Contains(sender)) Waiting.Add(sender);
                if (_scanning) return; // others wait on the one in flight
                // Kept after the first non-empty lookup; an empty result is looked up again on the
                // next sweep.
                if (_prefabs == null || _prefabs.Count == 0) _prefabs = WardPrefabs();
                Found.Clear();
                Sweep.Begin(_prefabs);
                _scanning = true;
            }
            catch (Exception e) { Plugin.Warn("Ward map request failed: " + e.Message); }
        }

        // Every registered prefab carrying a player ward.
        static List<string> WardPrefabs()
        {
            List<string> r = new List<string>(4);
            if (ZNetScene.instance == null) return r;
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                PrivateArea pa = go != null ? go.GetComponent<PrivateArea>() : null;
                if (pa == null || !WardSystem.IsPlayerWard(pa)) continue;
                r.Add(go.name);
            }
            return r;
        }

        static void ServerTick()
        {
            if (!_scanning) return;
            ZNet zn = ZNet.instance;
            // If the mod is switched off or this is no longer the server mid-sweep, the sweep is
            // abandoned and waiting clients get no reply.
            if (zn == null || !zn.IsServer() || !On)
            {
                _scanning = false;
                Found.Clear();
                Waiting.Clear();
                return;
            }
            if (!Sweep.Step(Found, 150)) return;
            _scanning = false;
            _cache = Build();
            _builtAt = Time.unscaledTime;
            Found.Clear();
            for (int i = 0; i < Waiting.Count; i++) Send(Waiting[i], _cache);
            Waiting.Clear();
        }

        // Shapes from the ZDO, rotation 0 for the round wards, enabled ones only.
        static byte[] Build()
        {
            // Record layout is x, z, yaw, shape, sx, sz, owner, and OnList reads in the same
            // order.
            ZPackage list = new ZPackage();
            int n = 0;
            // n counts written records, not scanned ZDOs; wards past MaxAreas are left out.
            for (int i = 0; i < Found.Count && n < MaxAreas; i++)
            {
                ZDO z = Found[i];
                // Only ZDOs carrying the MapHash flag are listed.
                if (z == null || !z.IsValid() || !z.GetBool(MapHash, false)) continue;
                if (!z.GetBool(ZDOVars.s_enabled, false)) continue;
                WardSystem.Effective(z, out int shape, out float sx, out float sz);
                Vector3 pos = z.GetPosition();
                list.Write(pos.x);
                list.Write(pos.z);
                list.Write(shape == 0 ? 0f : z.GetRotation().eulerAngles.y);
                list.Write(shape);
                list.Write(sx);
                list.Write(sz);
                list.Write(z.GetLong(ZDOVars.s_creator, 0L));
                n++;
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(Proto);
            pkg.Write(n);
            pkg.Write(list);
            return pkg.GetArray();
        }

        /// <summary>
        /// Same layout with a count of 0, so the client clears its list.
        /// </summary>
        static byte[] Empty()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(Proto);
            pkg.Write(0);
            pkg.Write(new ZPackage());
            return pkg.GetArray();
        }

        static void Send(long target, byte[] data)
        {
            if (data == null) return;
            ServerAuth.Reply(target, RpcList, new ZPackage(data), OnList);
        }

        // Backdates the last ask so the next check comes sooner.
        internal static void Soon() => _askedAt = Time.unscaledTime - 6f;

        // ----- client -----

        static float _askedAt = -1000f;
        static bool _wasOpen;

        internal static void Tick()
        {
            // With no network instance there is no session, so the shared server and client state
            // is wiped once and the next session starts empty.
            if (ZNet.instance == null)
            {
                if (_cache != null || _scanning || Areas.Count > 0)
                {
                    _cache = null;
                    _scanning = false;
                    Found.Clear();
                    Waiting.Clear();
                    LastAsk.Clear();
                    Areas.Clear();
                    _askedAt = -1000f;
                }
                return;
            }
            // Server work runs before the local-player check, so a dedicated server with no player
            // still sweeps and pushes.
            ServerTick();
            PushTick();
            if (Player.m_localPlayer == null) return;
            if (!On)
            {
                if (Areas.Count > 0) Areas.Clear();
                _wasOpen = false;
                return;
            }
            Minimap mm = Minimap.instance;
            bool mapOpen = mm != null && mm.m_mode == Minimap.MapMode.Large;
            // Small map: ask on a timer while it's up; world map: ask when the cache
            // window ran out or when it was just opened.
            bool small = mm != null && mm.m_mode == Minimap.MapMode.Small;
            float now = Time.unscaledTime;
            // On the world map this asks every 30 s while open, or on opening if the last ask is
            // over 10 s old. On the small map it asks every 60 s.
            if (mapOpen && (now - _askedAt > CacheSeconds || (!_wasOpen && now - _askedAt > 10f))) Ask();
            else if (small && now - _askedAt > 60f) Ask();
            _wasOpen = mapOpen;
        }

        static void Ask()
        {
            ZNet zn = ZNet.instance;
            // Stamped before the server check, so a server without the handler is re-checked on
            // these timers rather than every frame.
            _askedAt = Time.unscaledTime;
            // A client only asks a server that runs a version with this handler.
            if (zn == null || (!zn.IsServer() && !(ConfigSync.ServerHasMod && ServerKnowsIt()))) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(Proto);
            ServerAuth.ToServer(RpcAsk, pkg, OnAsk);
        }

        static bool ServerKnowsIt()
        {
            // A missing version becomes "", which fails to parse and counts as too old.
            try { return System.Version.TryParse(ConfigSync.ServerVersion ?? "", out System.Version v) && v >= new System.Version(1, 0, 5); }
            catch { return false; }
        }

        internal static void OnList(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null || !ServerAuth.FromServer(sender) || pkg.ReadInt() != Proto) return;
                // A malformed list throws during the reads and the catch empties Areas, so no
                // partial list is shown.
                int count = Mathf.Clamp(pkg.ReadInt(), 0, MaxAreas);
                ZPackage list = pkg.ReadPackage();
                Areas.Clear();
                // Toggled off while this was in flight — never paint a toggled-off layer
                if (!On) return;
                for (int i = 0; i < count; i++)
                {
                    Area a;
                    a.X = list.ReadSingle();
                    a.Z = list.ReadSingle();
                    a.Yaw = list.ReadSingle();
                    a.Shape = list.ReadInt();
                    a.Sx = list.ReadSingle();
                    a.Sz = list.ReadSingle();
                    a.Owner = list.ReadLong();
                    // Each record is read in full before this check, so skipping one leaves the
                    // reader aligned on the next. Sizes outside (0, 1000] are dropped.
                    if (a.Sx <= 0f || a.Sz <= 0f || a.Sx > 1000f || a.Sz > 1000f) continue;
                    Areas.Add(a);
                }
            }
            catch { Areas.Clear(); }
        }

        // m_mapImage* are private and may be missing when another mod replaced the
        // minimap, so they are looked up by reflection.
        static bool _resolved;
        static FieldInfo _largeField, _smallField;
        static PropertyInfo _uvProp;                 // resolved against the instance's own type below
        static Func<Component, Rect> _uvGetter;      // compiled off the Rect-typed property, cached per type
        static Type _uvType;

        static Component MapImage(Minimap mm, bool large)
        {
            if (!_resolved)
            {
                // Set before the lookup, so missing fields are never looked up again; MapImage
                // then returns null and nothing is drawn.
                _resolved = true;
                try
                {
                    _largeField = AccessTools.Field(typeof(Minimap), "m_mapImageLarge");
                    _smallField = AccessTools.Field(typeof(Minimap), "m_mapImageSmall");
                }
                catch { _largeField = null; _smallField = null; }
            }
            FieldInfo f = large ? _largeField : _smallField;
            if (f == null) return null;
            try { return f.GetValue(mm) as Component; }
            catch { return null; }
        }

        static bool UvRect(Component image, out Rect uv)
        {
            uv = new Rect(0f, 0f, 1f, 1f);
            try
            {
                Type t = image.GetType();
                // This is a single-entry cache, so alternating between images of different types
                // rebuilds the getter on each switch.
                if (_uvGetter == null || t != _uvType)
                {
                    _uvType = t;
                    _uvGetter = null;
                    // The instance's own type, not RawImage.
                    _uvProp = t.GetProperty("uvRect", BindingFlags.Public | BindingFlags.Instance);
                    if (_uvProp == null) return false;
                    // Compiled once per type instead of a reflection call per frame; a type
                    // that defeats compilation keeps the reflection path.
                    try
                    {
                        ParameterExpression cp = Expression.Parameter(typeof(Component), "c");
                        _uvGetter = Expression.Lambda<Func<Component, Rect>>(
                            Expression.Property(Expression.Convert(cp, t), _uvProp), cp).Compile();
                    }
                    catch { PropertyInfo prop = _uvProp; _uvGetter = c => (Rect)prop.GetValue(c, null); }
                }
                uv = _uvGetter(image);
                // Draw divides by the uv width and height, so a zero-sized window reports false.
                return uv.width > 0f && uv.height > 0f;
            }
            catch { return false; }
        }

        struct Area { internal float X; internal float Z; internal float Yaw; internal float Sx; internal float Sz; internal int Shape; internal long Owner; }

        struct View
        {
            internal float Cx, Cy, Hx, Hz, Reach, Yaw, Cos, Sin;
            internal float X0, Y0, X1, Y1, X2, Y2, X3, Y3; // rotated corners, GUI, for the fill crossings
            internal int Shape;
            internal long Owner;
            internal bool Visible, Joined;
        }

        // Grows with the area list in Draw.
        static View[] Shown = new View[32];
        // Indices of the joined zones, in draw order.
        static int[] _joined = new int[32];
        static int _joinedCount;

        static readonly float[] SegA = new float[16];
        static readonly float[] SegB = new float[16];

        // Where an area's interior runs at a scanline: a chord for circles, the span
        // between the edge crossings for rotated rects.
        static bool Across(ref View v, float y, out float a, out float b)
        {
            a = b = 0f;
            if (v.Shape == 0)
            {
                float dy = y - v.Cy;
                // The chord half-width is sqrt(r² − dy²), so radius 10 at dy 6 gives 8. Circles
                // use Hx as the radius.
                if (dy * dy >= v.Hx * v.Hx) return false;
                float o = Mathf.Sqrt(v.Hx * v.Hx - dy * dy);
                a = v.Cx - o;
                b = v.Cx + o;
                return true;
            }
            // With no crossings, hi stays below lo and the scanline misses.
            float lo = float.MaxValue, hi = float.MinValue;
            Cross(v.X0, v.Y0, v.X1, v.Y1, y, ref lo, ref hi);
            Cross(v.X1, v.Y1, v.X2, v.Y2, y, ref lo, ref hi);
            Cross(v.X2, v.Y2, v.X3, v.Y3, y, ref lo, ref hi);
            Cross(v.X3, v.Y3, v.X0, v.Y0, y, ref lo, ref hi);
            if (hi <= lo) return false;
            a = lo;
            b = hi;
            return true;
        }

        // A side counts when its endpoints sit on both sides of the line; horizontal
        // sides are ignored.
        static void Cross(float px, float py, float qx, float qy, float y, ref float lo, ref float hi)
        {
            // A product above zero means both endpoints lie on the same side. An endpoint exactly
            // on the line counts, and since only min and max are kept, a corner found twice does
            // no harm. Sides under 1e-4 tall are skipped, which also avoids dividing by about
            // zero.
            if ((py - y) * (qy - y) > 0f || Mathf.Abs(qy - py) < 1e-4f) return;
            float x = px + (y - py) * (qx - px) / (qy - py);
            if (x < lo) lo = x;
            if (x > hi) hi = x;
        }

        // Fills a joined area in two-pixel scanlines, cutting away what earlier joined
        // areas of the same owner already covered, so overlaps aren't painted twice.
        static void FillJoined(int index, Rect r)
        {
            ref View v = ref Shown[index];
            float top = Mathf.Max(0f, v.Cy - v.Reach);
            float bottom = Mathf.Min(r.height, v.Cy + v.Reach);
            // Starts on a whole screen pixel and steps two pixels at a time; each strip samples
            // the interior at its centre row, y + 1.
            for (float y = Mathf.Ceil(r.y + top) - r.y; y < bottom; y += 2f)
            {
                float centre = y + 1f;
                if (!Across(ref v, centre, out float a0, out float b0)) continue;
                int n = 1;
                SegA[0] = a0;
                SegB[0] = b0;
                for (int k = 0; k < _joinedCount && n > 0; k++)
                {
                    int j = _joined[k];
                    // _joined is in ascending index order, so only joined areas drawn earlier cut
                    // this one.
                    if (j >= index) break;
                    if (Shown[j].Owner != v.Owner || !Across(ref Shown[j], centre, out float x, out float w)) continue;
                    // n0 snapshots the count so pieces split off in this pass aren't tested again
                    // against the same cutter.
                    for (int n0 = n, i = 0; i < n0; i++)
                    {
                        float s = SegA[i], e = SegB[i];
                        // Here x and w are the cutter's left and right ends. Either there is no
                        // overlap, the piece is fully covered and collapses to zero width, the
                        // cutter is strictly inside and splits the piece (the right part is
                        // appended while SegA has room for 16), or the cutter covers one end and
                        // trims it.
                        if (w <= s || x >= e) continue;
                        if (x <= s && w >= e) { SegA[i] = SegB[i] = 0f; continue; }
                        if (x > s && w < e)
                        {
                            SegB[i] = x;
                            if (n < SegA.Length) { SegA[n] = w; SegB[n] = e; n++; }
                        }
                        else if (x <= s) SegA[i] = w;
                        else SegB[i] = x;
                    }
                }
                for (int i = 0; i < n; i++)
                {
                    // Ends are rounded in screen space so strips of neighbouring areas meet on the
                    // same pixel. Pieces under half a pixel are skipped, which includes fully cut
                    // ones.
                    float x0 = Mathf.Round(r.x + SegA[i]) - r.x, x1 = Mathf.Round(r.x + SegB[i]) - r.x;
                    if (x1 - x0 < 0.5f) continue;
                    GUI.DrawTexture(new Rect(x0, y, x1 - x0, 2f), Texture2D.whiteTexture, ScaleMode.StretchToFill,
                        true, 0f, Fill, 0f, 0f);
                }
            }
        }

        // Strictly inside an area, tested in the area's own frame.
        static bool Inside(ref View v, float x, float y)
        {
            float dx = x - v.Cx, dy = y - v.Cy;
            // The shrink factors keep points on a shared boundary from counting as inside: 0.995
            // on the squared radius is about 0.25 % of the radius, and 0.998 applies to each rect
            // half-extent.
            if (v.Shape == 0) return dx * dx + dy * dy < v.Hx * v.Hx * 0.995f;
            float lx = dx * v.Cos + dy * v.Sin, ly = -dx * v.Sin + dy * v.Cos;
            return Mathf.Abs(lx) < v.Hx * 0.998f && Mathf.Abs(ly) < v.Hz * 0.998f;
        }

        // Outline of a joined area, drawn piece by piece so the parts lying inside
        // another joined area of the same owner are left out.
        static void Outline(int index, float line, Matrix4x4 old)
        {
            ref View v = ref Shown[index];
            if (v.Shape == 0)
            {
                // 24–120 segments ≈ a circle.
                int seg = Mathf.Clamp(Mathf.RoundToInt(v.Reach * 0.6f), 24, 120);
                float step = Mathf.PI * 2f / seg;
                for (int j = 0; j < seg; j++)
                {
                    float a = j * step, b = a + step;
                    Piece(index, v.Cx + Mathf.Cos(a) * v.Hx, v.Cy + Mathf.Sin(a) * v.Hx,
                                 v.Cx + Mathf.Cos(b) * v.Hx, v.Cy + Mathf.Sin(b) * v.Hx, line, old);
                }
                return;
            }
            for (int edge = 0; edge < 4; edge++)
            {
                // Local corners of each edge; each edge is subdivided so the ownership
                // test per piece still applies along long sides.
                float ax, ay, bx, by;
                if (edge == 0) { ax = -v.Hx; ay = -v.Hz; bx = v.Hx; by = -v.Hz; }
                else if (edge == 1) { ax = v.Hx; ay = -v.Hz; bx = v.Hx; by = v.Hz; }
                else if (edge == 2) { ax = v.Hx; ay = v.Hz; bx = -v.Hx; by = v.Hz; }
                else { ax = -v.Hx; ay = v.Hz; bx = -v.Hx; by = -v.Hz; }
                float wax = v.Cx + ax * v.Cos - ay * v.Sin, way = v.Cy + ax * v.Sin + ay * v.Cos;
                float wbx = v.Cx + bx * v.Cos - by * v.Sin, wby = v.Cy + bx * v.Sin + by * v.Cos;
                // Roughly one piece per 4 px of side, clamped to 1–64, so a 100 px side gives 25.
                int parts = Mathf.Clamp(Mathf.RoundToInt(Mathf.Sqrt((wbx - wax) * (wbx - wax) + (wby - way) * (wby - way)) / 4f), 1, 64);
                for (int p = 0; p < parts; p++)
                {
                    float t1 = (float)p / parts, t2 = (float)(p + 1) / parts;
                    Piece(index, wax + (wbx - wax) * t1, way + (wby - way) * t1,
                                 wax + (wbx - wax) * t2, way + (wby - way) * t2, line, old);
                }
            }
        }

        // One stroke piece: skipped when its midpoint is strictly inside another joined
        // area of the same owner.
        static void Piece(int index, float x0, float y0, float x1, float y1, float line, Matrix4x4 old)
        {
            float mx = (x0 + x1) * 0.5f, my = (y0 + y1) * 0.5f;
            long owner = Shown[index].Owner;
            for (int k = 0; k < _joinedCount; k++)
            {
                int j = _joined[k];
                // Only the midpoint is tested, so a piece straddling a boundary is kept or dropped
                // whole.
                if (j != index && Shown[j].Owner == owner && Inside(ref Shown[j], mx, my)) return;
            }
            float dx = x1 - x0, dy = y1 - y0, len = Mathf.Sqrt(dx * dx + dy * dy);
            if (len < 0.01f) return;
            // Reset before rotating so each piece starts from the group matrix instead of stacking
            // on the previous rotation.
            GUI.matrix = old;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(dy, dx) * Mathf.Rad2Deg, new Vector2(x0, y0));
            // The extra half pixel overlaps consecutive pieces so the joints show no gaps.
            GUI.DrawTexture(new Rect(x0, y0 - line * 0.5f, len + 0.5f, line), Texture2D.whiteTexture, ScaleMode.StretchToFill,
                true, 0f, Edge, 0f, 0f);
            GUI.matrix = old;
        }

        internal static void Draw()
        {
            if (Areas.Count == 0 || Event.current.type != EventType.Repaint) return; // nothing fetched → no guard work at all
            if (!On || Player.m_localPlayer == null || ConfigPanel.IsOpen || QolUi.Modal || !MapIcons.IsShown(15)) return;
            Minimap mm = Minimap.instance;
            if (mm == null || Menu.IsVisible()) return;
            bool large = mm.m_mode == Minimap.MapMode.Large;
            if (!large && (mm.m_mode != Minimap.MapMode.Small || mm.m_smallRoot == null || !mm.m_smallRoot.activeInHierarchy ||
                Hud.IsUserHidden() || SmallMapCovered())) return;
            Component image = MapImage(mm, large);
            if (image != null && !image.gameObject.activeInHierarchy) return;

            if (image == null || !QolUi.ScreenRect(image.transform, out Rect r) || r.width < 10f || !UvRect(image, out Rect uv)) return;
            float texS = mm.m_textureSize, px = mm.m_pixelSize;
            if (texS <= 0f || px <= 0f) return;
            float half = texS * 0.5f;
            // GUI pixels per map texture pixel. A 1000-wide image showing uv width 0.5 of a 2048
            // texture gives about 0.98.
            float pxGui = r.width / (uv.width * texS);
            float pyGui = r.height / (uv.height * texS);
            Matrix4x4 old = GUI.matrix;

            if (Shown.Length < Areas.Count) Shown = new View[Areas.Count * 2];
            for (int k = 0; k < Areas.Count; k++)
            {
                Area a = Areas[k];
                // World to normalised texture coordinates. With pixelSize 12 and textureSize 2048,
                // x = 1200 gives 100 + 1024 = 1124, and 1124 / 2048 ≈ 0.549.
                float gx = (a.X / px + half) / texS, gy = (a.Z / px + half) / texS;
                ref View v = ref Shown[k];
                v.Cx = (gx - uv.x) * r.width / uv.width;
                // Texture v grows upward and GUI y grows downward, hence the flip.
                v.Cy = (1f - (gy - uv.y) / uv.height) * r.height;
                // Sx and Sz are half extents: the box spans 2·Hx by 2·Hz, and a circle's radius is
                // Hx.
                v.Hx = a.Sx / px * pxGui;
                v.Hz = a.Sz / px * pyGui;
                // Bounding-circle radius, which is the half-diagonal for rects; Hx 3 and Hz 4 give
                // 5.
                v.Reach = a.Shape == 0 ? v.Hx : Mathf.Sqrt(v.Hx * v.Hx + v.Hz * v.Hz);
                v.Shape = a.Shape;
                v.Yaw = a.Shape != 0 ? a.Yaw : 0f; // circles draw unrotated
                float rad = v.Yaw * Mathf.Deg2Rad;
                v.Cos = Mathf.Cos(rad);
                v.Sin = Mathf.Sin(rad);
                v.Owner = a.Owner;
                // The corners go round the rect in order, so Across walks four closed sides. This
                // is the same rotation that Outline uses.
                v.X0 = v.Cx + (-v.Hx) * v.Cos - (-v.Hz) * v.Sin; v.Y0 = v.Cy + (-v.Hx) * v.Sin + (-v.Hz) * v.Cos;
                v.X1 = v.Cx + ( v.Hx) * v.Cos - (-v.Hz) * v.Sin; v.Y1 = v.Cy + ( v.Hx) * v.Sin + (-v.Hz) * v.Cos;
                v.X2 = v.Cx + ( v.Hx) * v.Cos - ( v.Hz) * v.Sin; v.Y2 = v.Cy + ( v.Hx) * v.Sin + ( v.Hz) * v.Cos;
                v.X3 = v.Cx + (-v.Hx) * v.Cos - ( v.Hz) * v.Sin; v.Y3 = v.Cy + (-v.Hx) * v.Sin + ( v.Hz) * v.Cos;
                // Areas with under 1.5 px reach, or whose bounding circle misses the rect, are not
                // drawn.
                v.Visible = v.Reach >= 1.5f && v.Cx + v.Reach >= 0 && v.Cy + v.Reach >= 0 && v.Cx - v.Reach <= r.width && v.Cy - v.Reach <= r.height;
                v.Joined = false;
                Shown[k] = v;
            }
            // Join areas of the same owner whose reach circles overlap; owner 0 never joins. O(n²).
            for (int k = 0; k < Areas.Count; k++)
            {
                // Only k must be visible. A partner o that is off the rect or too small still gets
                // Joined, so it still cuts fills and hides outline pieces. Owner 0 is skipped
                // here, and because owners must match it never joins as o either.
                if (!Shown[k].Visible || Shown[k].Owner == 0L) continue;
                for (int o = k + 1; o < Areas.Count; o++)
                {
                    if (Shown[o].Owner != Shown[k].Owner) continue;
                    float dx = Shown[o].Cx - Shown[k].Cx, dy = Shown[o].Cy - Shown[k].Cy;
                    float reach = Shown[o].Reach + Shown[k].Reach;
                    // This compares bounding circles, so two rects can be joined without touching.
                    // They then just take the scanline path with nothing cut.
                    if (dx * dx + dy * dy >= reach * reach) continue;
                    Shown[k].Joined = true;
                    Shown[o].Joined = true;
                }
            }
            // Filled in ascending order, which FillJoined's early break depends on.
            if (_joined.Length < Areas.Count) _joined = new int[Areas.Count * 2];
            _joinedCount = 0;
            for (int k = 0; k < Areas.Count; k++) if (Shown[k].Joined) _joined[_joinedCount++] = k;

            // Inside the group, coordinates are relative to r, which is why the views are
            // rect-local. The finally block restores the matrix and closes the group even if
            // drawing throws.
            GUI.BeginGroup(r);
            try
            {
                for (int k = 0; k < Areas.Count; k++)
                {
                    ref View v = ref Shown[k];
                    if (!v.Visible) continue;
                    Rect box = new Rect(v.Cx - v.Hx, v.Cy - v.Hz, v.Hx * 2f, v.Hz * 2f);
                    float rounded = v.Shape == 0 ? Mathf.Min(v.Hx, v.Hz) : 0f;
                    // The line is 6 % of reach, clamped to 1 to 2 px, so reach 20 gives 1.2.
                    float line = Mathf.Clamp(v.Reach * 0.06f, 1f, 2f);
                    if (Mathf.Abs(v.Yaw) > 0.01f)
                    {
                        GUI.matrix = old;
                        GUIUtility.RotateAroundPivot(v.Yaw, new Vector2(v.Cx, v.Cy));
                    }
                    // Unjoined zones: one fill and one bordered stroke on the box.
                    if (!v.Joined)
                        GUI.DrawTexture(box, Texture2D.whiteTexture, ScaleMode.StretchToFill,
                            true, 0f, Fill, 0f, rounded);
                    else
                    {
                        GUI.matrix = old; // FillJoined draws in screen space
                        FillJoined(k, r);
                    }
                    if (!v.Joined)
                        GUI.DrawTexture(box, Texture2D.whiteTexture, ScaleMode.StretchToFill,
                            true, 0f, Edge, line, rounded);
                    GUI.matrix = old;
                    if (v.Joined) Outline(k, line, old);
                }
            }
            finally { GUI.matrix = old; GUI.EndGroup(); }
        }

        // The map image's screen rect and uv window, for whichever map is showing.
        internal static bool MapView(out Rect r, out Rect uv)
        {
            r = default;
            uv = new Rect(0f, 0f, 1f, 1f);
            Minimap mm = Minimap.instance;
            if (mm == null || Menu.IsVisible()) return false;
            bool large = mm.m_mode == Minimap.MapMode.Large;
            if (!large)
            {
                if (mm.m_mode != Minimap.MapMode.Small || mm.m_smallRoot == null ||
                    !mm.m_smallRoot.activeInHierarchy || Hud.IsUserHidden() || SmallMapCovered()) return false;
            }
            Component image = MapImage(mm, large);
            if (image == null || !image.gameObject.activeInHierarchy) return false;
            return QolUi.ScreenRect(image.transform, out r) && r.width >= 10f && UvRect(image, out uv)
                && mm.m_textureSize > 0 && mm.m_pixelSize > 0f;
        }

        // Nothing is drawn over the small map while the player is dead, travelling,
        // sleeping or in a cutscene, or while a menu or dialog is up.
        static bool SmallMapCovered()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || p.IsTeleporting() || p.InBed() || p.IsSleeping() || p.InCutscene()) return true;
            return InventoryGui.IsVisible() || StoreGui.IsVisible() || TextInput.IsVisible() || Hud.IsPieceSelectionVisible()
                || Hud.InRadial() || Game.IsPaused();
        }

        // World → GUI on the world map; false on the small one or off the map rect.
        internal static bool MapToGui(Vector3 world, out Vector2 gui)
        {
            gui = Vector2.zero;
            Minimap mm = Minimap.instance;
            if (mm == null || mm.m_mode != Minimap.MapMode.Large) return false;
            Component image = MapImage(mm, true);
            if (image == null || !QolUi.ScreenRect(image.transform, out Rect r) || r.width < 10f || !UvRect(image, out Rect uv)) return false;
            float texS = mm.m_textureSize, px = mm.m_pixelSize;
            if (texS <= 0f || px <= 0f) return false;
            float half = texS * 0.5f;
            float gx = (world.x / px + half) / texS, gy = (world.z / px + half) / texS;
            gui = new Vector2(r.x + (gx - uv.x) * r.width / uv.width,
                r.y + (1f - (gy - uv.y) / uv.height) * r.height);
            // Returns absolute GUI coordinates, unlike Draw's group-local ones. gui is still set
            // when the point lies off the rect.
            return r.Contains(gui);
        }
    }
}
