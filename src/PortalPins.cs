/*
 * Keeps one minimap pin per registered portal, keyed by the portal's ZDOID, plus a reverse table
 * from pin to ZDOID so removal checks and cursor picks can recognise those pins. Pins are created
 * through a reflected Minimap.AddPin whose trailing parameters are filled by type, and all pin
 * state belongs to the Minimap instance held in _map; a different instance makes the tables be
 * dropped. Apply handles incremental changes, Reconcile re-applies the map-icon filter at most
 * once a second, and RefreshAll and OnMapDataReset rebuild from PortalSystem.Reg. AllowRemove
 * answers false for our pins except while _removingOwn is set around our own RemovePin calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class PortalPins
    {
        // Pin priority: the game's picker (reflected here, nearest cursor-ray distance) decides the
        // WINNER; we then return our pin only if OURS is the one the game would open. Order-independent.
        internal static readonly Func<Minimap, Minimap.PinData> ClosestToCursor = MakeClosest();
        /// <summary>
        /// Each reflected delegate is null when its member is missing or reflection throws;
        /// TryPickAtCursor then returns false instead of calling it.
        /// </summary>
        private static readonly Func<Minimap, Vector3, Vector3> ScreenToWorld = MakeScreenToWorld();
        private static readonly Func<Minimap, float> InteractRadius = MakeRadius();
        /// <summary>
        /// Kept parallel to the caller's id list: index i holds the distance of ids[i], so
        /// inserting at the same index in both keeps them sorted together.
        /// </summary>
        private static readonly List<float> PickDist = new List<float>(8);   // reused (insert keeps ids aligned); cleared after each use

        private static Func<Minimap, Minimap.PinData> MakeClosest() { try { MethodInfo m = GameAccess.FindMethod(typeof(Minimap), "GetClosestPinToCursor"); return m != null ? AccessTools.MethodDelegate<Func<Minimap, Minimap.PinData>>(m, null, true) : null; } catch { return null; } }
        private static Func<Minimap, Vector3, Vector3> MakeScreenToWorld() { try { MethodInfo m = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint", new[] { typeof(Vector3) }); return m != null ? AccessTools.MethodDelegate<Func<Minimap, Vector3, Vector3>>(m, null, true) : null; } catch { return null; } }
        private static Func<Minimap, float> MakeRadius() { try { MethodInfo m = AccessTools.PropertyGetter(typeof(Minimap), "PinInteractRadius"); return m != null ? AccessTools.MethodDelegate<Func<Minimap, float>>(m, null, true) : null; } catch { return null; } }

        private static readonly Dictionary<ZDOID, Minimap.PinData> Pins = new Dictionary<ZDOID, Minimap.PinData>();
        private static readonly Dictionary<Minimap.PinData, ZDOID> Owners = new Dictionary<Minimap.PinData, ZDOID>(); // ref-equality: pin->portal owner
        private static Minimap _map;   // the map instance our pins were added to
        // Set while we remove our own pins, so AllowRemove lets them through.
        private static bool _removingOwn;

        /// <summary>
        /// Distances are planar (x and z only). Example: radius 5 and our pins at 3 and 4 from the
        /// cursor pick the one at 3; if the game's nearest pin is 2 away the pick is refused. When
        /// the game's nearest pin is our own, its distance equals best, so ours is kept.
        /// </summary>
        internal static bool TryPickAtCursor(Minimap mm, out ZDOID id)
        {
            id = ZDOID.None;
            // Only pins added to this exact map instance are considered.
            if (mm == null || Owners.Count == 0 || ScreenToWorld == null || InteractRadius == null || !ReferenceEquals(mm, _map)) return false;
            Vector3 cur = ScreenToWorld(mm, ZInput.pointerPosition);
            float radius = InteractRadius(mm), best = float.MaxValue;
            foreach (KeyValuePair<ZDOID, Minimap.PinData> e in Pins)
            {
                Vector3 d = e.Value.m_pos - cur;
                float dist = Mathf.Sqrt(d.x * d.x + d.z * d.z);
                if (dist < radius && dist < best) { best = dist; id = e.Key; }
            }
            if (id.IsNone()) return false;
            if (ClosestToCursor != null)
            {
                Minimap.PinData game = ClosestToCursor(mm);
                if (game != null)
                {
                    Vector3 g = game.m_pos - cur;
                    // Strict less-than: a tie in distance keeps our pin.
                    if (Mathf.Sqrt(g.x * g.x + g.z * g.z) < best) { id = ZDOID.None; return false; }   // another pin is nearer: the game's wins
                }
            }
            return true;
        }

        // All our pins within the interact radius, nearest first.
        internal static bool TryPickAllAtCursor(Minimap mm, List<ZDOID> ids)
        {
            // Cleared first so a false result always leaves ids empty.
            ids.Clear(); PickDist.Clear();
            ZDOID first;
            if (!TryPickAtCursor(mm, out first)) return false;
            Vector3 cur = ScreenToWorld(mm, ZInput.pointerPosition);
            float radius = InteractRadius(mm);
            foreach (KeyValuePair<ZDOID, Minimap.PinData> e in Pins)
            {
                Vector3 d = e.Value.m_pos - cur;
                float dist = Mathf.Sqrt(d.x * d.x + d.z * d.z);
                if (dist < radius)
                {
                    int at = 0;
                    while (at < PickDist.Count && PickDist[at] <= dist) at++;
                    PickDist.Insert(at, dist); ids.Insert(at, e.Key);
                }
            }
            PickDist.Clear();
            // The cursor is read again for this pass, so this keeps a true result from ever
            // carrying an empty list.
            if (ids.Count == 0) ids.Add(first);
            return true;
        }

        private static bool Wanted { get { return Cfg.PortalsEnabled.Value && Cfg.PortalMapPins.Value && !PortalSystem.IsDedicated(); } }
        internal static bool HasPins { get { return Owners.Count > 0; } }

        /// <summary>
        /// True for null, for pins not in Owners, and for any pin while our own removal is running.
        /// </summary>
        internal static bool AllowRemove(Minimap.PinData pin) { return _removingOwn || pin == null || Owners.Count == 0 || !Owners.ContainsKey(pin); }

        /// <summary>
        /// Only forgets the tables; unlike RemoveAll it never calls RemovePin.
        /// </summary>
        internal static void Forget() { Pins.Clear(); Owners.Clear(); _map = null; }  // save load/unload: drop ZDOID-keyed pins before the next world apply
        internal static void RemoveAll()
        {
            Minimap m = Minimap.instance;
            // Pins are taken off the game map only when it is the instance they were added to; a
            // failing RemovePin is swallowed so the rest still go, and finally always clears the
            // flag.
            if (m != null && m == _map && Pins.Count > 0) try { _removingOwn = true; foreach (Minimap.PinData p in Pins.Values) { try { m.RemovePin(p); } catch { } } } finally { _removingOwn = false; }
            Pins.Clear(); Owners.Clear();
            // Rebinds to the current instance, which may be null.
            _map = m;
        }
        // Throttled to 1 Hz.
        internal static void Reconcile()
        {
            // The next time is set before the Wanted check, so a disabled feature is still polled
            // once per second.
            if (Cfg.MapIconsNearOnly == null || Time.unscaledTime < _nextReconcile) return;
            _nextReconcile = Time.unscaledTime + 1f;
            if (!Wanted || Minimap.instance == null) return;
            // Filter off and every portal already pinned: nothing to do.
            if (!Cfg.MapIconsNearOnly.Value && Pins.Count == PortalSystem.Reg.Count) return;
            foreach (PortalInfo p in PortalSystem.Reg.Values)
            {
                // A portal is added when the filter allows its position and dropped from the map
                // when it no longer does.
                bool have = Pins.ContainsKey(p.Id), want = MapIconRule.Allowed(p.Pos);
                if (want && !have) Add(p);
                else if (!want && have) Remove(p.Id);
            }
        }
        /// <summary>
        /// Starts at zero, so the first Reconcile call runs at once.
        /// </summary>
        private static float _nextReconcile;
        internal static void RefreshAll()
        {
            // Always clears first, so turning the feature off through RefreshAll leaves no pins
            // behind.
            RemoveAll();
            if (!Wanted) return;
            foreach (PortalInfo p in PortalSystem.Reg.Values) Add(p);
        }


        internal static void OnMapDataReset()
        {
            // Drops the tables without RemovePin, then re-adds every portal against the current
            // instance.
            Pins.Clear(); Owners.Clear();
            _map = Minimap.instance;             // resync the guard instance
            if (!Wanted) return;
            foreach (PortalInfo p in PortalSystem.Reg.Values) Add(p);
        }
        internal static void Apply(List<PortalInfo> ups, List<ZDOID> removes)
        {
            // Removals run before additions, so an id in both lists ends up pinned.
            if (!Wanted) { if (Pins.Count > 0) RemoveAll(); return; }
            if (removes != null) for (int i = 0; i < removes.Count; i++) Remove(removes[i]);
            if (ups != null) for (int i = 0; i < ups.Count; i++) Add(ups[i]);
        }

        private static void Remove(ZDOID id)
        {
            Minimap.PinData pin;
            if (!Pins.TryGetValue(id, out pin)) return;
            // Tables are updated before the map call, so the entry is forgotten even if RemovePin
            // throws.
            Pins.Remove(id); Owners.Remove(pin);
            Minimap m = Minimap.instance;
            if (m != null && m == _map) try { _removingOwn = true; m.RemovePin(pin); } catch { } finally { _removingOwn = false; }
        }

        private static void Add(PortalInfo p)
        {
            Minimap m = Minimap.instance; if (m == null || p == null) return;
            // Resets the tables and adopts the new instance before anything is added to it.
            if (m != _map) { Pins.Clear(); Owners.Clear(); _map = m; }   // new map instance: the old pins went with the old one
            if (!MapIconRule.Allowed(p.Pos)) { Remove(p.Id); return; }    // incremental path: no reconcile loop, so respect the filter here too
            string name = PortalSystem.DisplayName(p.Name);
            Minimap.PinData cur;
            if (Pins.TryGetValue(p.Id, out cur))
            {
                // Unchanged name and position (Unity's approximate Vector3 equality) make this a
                // no-op; otherwise the old pin is replaced.
                if (string.Equals(cur.m_name, name, StringComparison.Ordinal) && cur.m_pos == p.Pos) return;
                Remove(p.Id);                                        // renamed / moved (pin position = ref pos)
            }
            Minimap.PinData pin = AddPin(m, p.Pos, name);
            if (pin == null) return;
            MapIcons.Tag(pin, 10);
            // m_save false keeps the pin out of saved map data.
            pin.m_icon = Icon(); pin.m_save = false;
            pin.m_ownerID = 0L;
            pin.m_checked = false;
            Pins[p.Id] = pin; Owners[pin] = p.Id;
        }

        private static bool _resolved;
        private static MethodInfo _addPin;
        private static ParameterInfo[] _addParams;
        private static object _author;
        internal static Minimap.PinData AddPin(Minimap mm, Vector3 pos, string name) { return AddPin(mm, pos, name, Minimap.PinType.None, false); }
        /// <summary>
        /// The AddPin lookup runs once; _resolved is set before trying, so a failed lookup is not
        /// retried and every later call returns null. Parameters 0, 2, 3 and 5 must be Vector3,
        /// string, bool and long, and fewer than six parameters rejects the method.
        /// </summary>
        internal static Minimap.PinData AddPin(Minimap mm, Vector3 pos, string name, Minimap.PinType type, bool save)
        {
            if (!_resolved)
            {
                _resolved = true;
                try
                {
                    _addPin = GameAccess.FindMethod(typeof(Minimap), "AddPin");
                    if (_addPin != null)
                    {
                        _addParams = _addPin.GetParameters();
                        if (_addParams.Length < 6 || _addParams[0].ParameterType != typeof(Vector3) || _addParams[2].ParameterType != typeof(string) || _addParams[3].ParameterType != typeof(bool) || _addParams[5].ParameterType != typeof(long)) _addPin = null;
                        else if (_addParams.Length > 6)
                        {
                            // The seventh parameter takes the type's static None property, else
                            // its static None field, else a default value-type instance, else
                            // null.
                            Type at = _addParams[6].ParameterType;
                            PropertyInfo ap = at.GetProperty("None", BindingFlags.Public | BindingFlags.Static);
                            FieldInfo af = ap == null ? at.GetField("None", BindingFlags.Public | BindingFlags.Static) : null;
                            // No "None" member: value-type default.
                            if (ap != null) _author = ap.GetValue(null, null);
                            else if (af != null) _author = af.GetValue(null);
                            else if (at.IsValueType) _author = Activator.CreateInstance(at);
                        }
                    }
                    if (_addPin == null) PortalSystem.Warn("Minimap.AddPin not found: portal map pins are disabled.");
                }
                catch (Exception ex) { _addPin = null; PortalSystem.Warn("Minimap.AddPin unavailable: " + ex.Message); }
            }
            if (_addPin == null) return null;
            // Built per call: pos, type, name ("" for null), save, false, 0, then a default for
            // each further parameter.
            object[] a = new object[_addParams.Length];
            a[0] = pos; a[1] = type; a[2] = name ?? ""; a[3] = save;
            a[4] = false; a[5] = 0L;
            for (int i = 6; i < a.Length; i++)
            {
                Type pt = _addParams[i].ParameterType;
                a[i] = (i == 6 && _author != null) ? _author : (pt.IsValueType ? Activator.CreateInstance(pt) : null);
            }
            // A throwing call or a result that is not a PinData yields null.
            try { return _addPin.Invoke(mm, a) as Minimap.PinData; }
            catch (Exception e) { PortalSystem.Warn("Portal pin could not be added: " + e.Message); return null; }
        }

        // The Portal piece's real in-game icon so our pin matches what the player sees;
        // fallback: procedural ring.
        private static UnityEngine.Sprite _pieceIcon;
        /// <summary>
        /// Only the piece icon is cached here; while the prefab or its icon is missing, the ring is
        /// returned and the lookup runs again on the next call.
        /// </summary>
        private static UnityEngine.Sprite Icon()
        {
            if (_pieceIcon != null) return _pieceIcon;
            try { GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("portal_wood") : null;
                Piece pc = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (pc != null && pc.m_icon != null) { _pieceIcon = pc.m_icon; return _pieceIcon; } }
            catch { }
            return Ring();
        }
        // The actual portal piece icon, or NULL if we had to fall back to a procedural ring.
        internal static UnityEngine.Sprite GameIcon()
        {
            UnityEngine.Sprite s = Icon();
            // Tells the piece icon apart from the ring by reference against the cache.
            return s == _pieceIcon ? s : null;
        }

        // Procedural neon-portal ring (dark well + violet glow + bright rim) used when the game icon is unavailable; cached in _sprite.
        private static UnityEngine.Sprite _sprite;
        private static UnityEngine.Sprite Ring()
        {
            if (_sprite != null) return _sprite;
            Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            Color32[] px = new Color32[32 * 32];
            // Centre 15.5, midway between pixels 15 and 16.
            float c = (32 - 1) * 0.5f;   // glyph centre
            for (int y = 0; y < 32; y++)
            for (int x = 0; x < 32; x++)
            {
                // Dividing dx by 1.15 stretches the rings sideways, so they are cut at the left
                // and right edges. Example: x = 0, y = 15 gives dx ≈ -13.48, dy = -0.5, r ≈ 13.49,
                // which falls in the violet rim.
                float dx = (x - c) / 1.15f, dy = y - c, r = Mathf.Sqrt(dx * dx + dy * dy);
                Color col = new Color(0, 0, 0, 0);
                if (r <= 15.0f)
                {
                    // Bands overlap on purpose: 10.5 to 15 is dark fill, and the rim check after
                    // it overwrites 11.5 to 14.
                    if (r >= 10.5f) col = new Color(0.06f, 0.02f, 0.12f, 1f);                              // dark ring fill
                    if (r >= 11.5f && r <= 14f) col = new Color(0.72f, 0.42f, 1f, 1f);               // bright violet rim
                    // Glow brightens toward the centre: r = 0 gives g = 1 and colour (0.95, 0.85,
                    // 0.95, 1), while alpha falls toward 0.55 near r = 10.5.
                    if (r < 10.5f) { float g = Mathf.Clamp01(1f - r / 10.5f); col = new Color(0.45f + 0.5f * g, 0.25f + 0.6f * g, 0.95f, 0.55f + 0.45f * g); } // glow
                }
                px[y * 32 + x] = col;
            }
            t.SetPixels32(px); t.Apply(false, false);
            // Pivot at the centre, 100 pixels per unit.
            _sprite = UnityEngine.Sprite.Create(t, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            _sprite.hideFlags = HideFlags.HideAndDontSave;
            return _sprite;
        }
    }
}
