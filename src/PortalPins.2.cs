/*
 * Keeps one minimap pin per known portal, keyed by the portal's ZDOID, with a reverse table from
 * pin to portal so a pin can be traced back to its portal. Pins are created through a reflected
 * Minimap.AddPin whose parameter list is checked once and then filled by position. They are
 * removed through RemovePin while _removingOwn is raised, so AllowRemove lets those removals
 * through and refuses any other removal of a managed pin. Both tables belong to the Minimap
 * instance held in _map; when that instance changes, the entries are dropped without calling the
 * game. Reconcile, Apply, RefreshAll and OnMapDataReset all feed Add and Remove, and
 * TryPickAtCursor uses reflected game helpers to hit-test the cursor.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;


namespace UltimateQOL
{
    static class PortalPins
    {
        /// <summary>
        /// Pins and Owners are inverses of each other, and Add and Remove always update both
        /// together.
        /// </summary>
        static readonly Dictionary<ZDOID, Minimap.PinData> Pins = new Dictionary<ZDOID, Minimap.PinData>();
        static readonly Dictionary<Minimap.PinData, ZDOID> Owners = new Dictionary<Minimap.PinData, ZDOID>();
        /// <summary>
        /// The Minimap instance the stored pins were created on; when it differs from
        /// Minimap.instance, the entries are stale.
        /// </summary>
        static Minimap _map;
        static bool _removingOwn;
        static Sprite _sprite;

        /// <summary>
        /// Set before the lookup, so the reflection runs at most once even when it fails.
        /// </summary>
        static bool _resolved;
        static MethodInfo _addPin;
        static ParameterInfo[] _addParams;
        static object _author;

        // Valheim's own getter for the pin under the cursor.
        internal static readonly Func<Minimap, Minimap.PinData> ClosestToCursor = MakeClosest();
        /// <summary>
        /// Returns null when the game method is missing or the delegate cannot be bound, so callers
        /// must check for null.
        /// </summary>
        static Func<Minimap, Minimap.PinData> MakeClosest()
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(Minimap), "GetClosestPinToCursor");
                return m != null ? AccessTools.MethodDelegate<Func<Minimap, Minimap.PinData>>(m) : null;
            }
            catch { return null; }
        }

        static readonly Func<Minimap, Vector3, Vector3> ScreenToWorld = MakeScreenToWorld();
        static Func<Minimap, Vector3, Vector3> MakeScreenToWorld()
        {
            try
            {
                MethodInfo m = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint",
                    new[] { typeof(Vector3) });
                return m != null
                    ? AccessTools.MethodDelegate<Func<Minimap, Vector3, Vector3>>(m)
                    : null;
            }
            catch { return null; }
        }

        static readonly Func<Minimap, float> InteractRadius = MakeRadius();
        static Func<Minimap, float> MakeRadius()
        {
            try
            {
                MethodInfo g = AccessTools.PropertyGetter(typeof(Minimap), "PinInteractRadius");
                return g != null ? AccessTools.MethodDelegate<Func<Minimap, float>>(g) : null;
            }
            catch { return null; }
        }

        /// <summary>Finds the portal pin under the cursor. False defers to the vanilla decision.</summary>
        internal static bool TryPickAtCursor(Minimap mm, out ZDOID id)
        {
            id = ZDOID.None;
            if (mm == null || Owners.Count == 0 ||
                ScreenToWorld == null || InteractRadius == null ||
                mm != _map) return false;

            // Distance is measured on the XZ plane only, so height is ignored; a pin must lie
            // strictly inside the radius, e.g. r = 5 with an offset of (3, 4) gives 5 and is
            // skipped.
            Vector3 w = ScreenToWorld(mm, ZInput.pointerPosition);
            float r = InteractRadius(mm);
            float best = float.MaxValue;
            foreach (KeyValuePair<ZDOID, Minimap.PinData> kv in Pins)
            {
                Vector3 d = kv.Value.m_pos - w;
                float dist = Mathf.Sqrt(d.x * d.x + d.z * d.z);
                if (dist >= r || dist >= best) continue;
                best = dist;
                id = kv.Key;
            }
            // No portal pin lies within the radius, so the choice is left to the game.
            if (id.IsNone()) return false;

            // A game pin closer to the cursor wins.
            if (ClosestToCursor != null)
            {
                Minimap.PinData vanilla = ClosestToCursor(mm);
                if (vanilla != null)
                {
                    Vector3 v = vanilla.m_pos - w;
                    // A game pin wins only when it is strictly closer; on a tie the portal pin is
                    // kept.
                    if (Mathf.Sqrt(v.x * v.x + v.z * v.z) < best) { id = ZDOID.None; return false; }
                }
            }
            return true;
        }

        /// <summary>Portal pins only exist on clients, and only while the portal feature
        /// and its map pins are on.</summary>
        static bool Wanted => Cfg.PortalsEnabled.Value && Cfg.PortalMapPins.Value
            && !PortalSystem.IsDedicated();
        internal static bool HasPins => Owners.Count > 0;

        /// <summary>
        /// Returns false only for a pin listed in Owners while no removal of our own is running.
        /// </summary>
        public static bool AllowRemove(Minimap.PinData pin)
        {
            // Only pins we manage are protected
            if (_removingOwn || pin == null || Owners.Count == 0) return true;
            return !Owners.ContainsKey(pin);
        }

        // RemovePin destroys the PinData itself: forget without calling the game so nothing gets destroyed twice
        internal static void Forget()
        {
            // The tables are cleared without calling RemovePin, so the game is not asked to remove
            // pins it has already destroyed.
            Pins.Clear();
            Owners.Clear();
            _map = null;
        }

        internal static void RemoveAll()
        {
            Minimap mm = Minimap.instance;
            // The game is called only when the pins were made on the current map; otherwise the
            // entries are just dropped.
            if (mm != null && mm == _map && Pins.Count > 0)
            {
                _removingOwn = true;
                try { foreach (Minimap.PinData pd in Pins.Values) { try { mm.RemovePin(pd); } catch { } } }
                finally { _removingOwn = false; }
            }
            // The tables are rebound to the current instance, which may be null.
            Pins.Clear(); Owners.Clear(); _map = mm;
        }

        /// <summary>Keeps the pins in line with the near-only rule, at most once a second.</summary>
        static float _nextReconcile;
        internal static void Reconcile()
        {
            // Throttled to once per second of unscaled time, so it keeps running while timeScale
            // is 0; the timer advances even when pins are not wanted.
            if (Cfg.MapIconsNearOnly == null || Time.unscaledTime < _nextReconcile) return;
            _nextReconcile = Time.unscaledTime + 1f;
            if (!Wanted || Minimap.instance == null) return;
            // With near-only off, matching counts are taken to mean every portal already has a
            // pin.
            if (!Cfg.MapIconsNearOnly.Value && Pins.Count == PortalSystem.Reg.Count) return;
            foreach (PortalInfo p in PortalSystem.Reg.Values)
            {
                bool have = Pins.ContainsKey(p.Id);
                bool allowed = MapIconRule.Allowed(p.Pos);
                if (allowed && !have) Add(p);
                else if (!allowed && have) Remove(p.Id);
            }
        }

        internal static void RefreshAll()
        {
            // Every pin is dropped and rebuilt; Add applies the near-only rule itself.
            RemoveAll();
            if (!Wanted) return;
            foreach (PortalInfo p in PortalSystem.Reg.Values) Add(p);
        }

        internal static void OnMapDataReset()
        {
            // Clears without RemovePin and binds the tables to the current map before adding.
            Pins.Clear(); Owners.Clear();
            _map = Minimap.instance;
            if (!Wanted) return;
            foreach (PortalInfo p in PortalSystem.Reg.Values) Add(p);
        }

        internal static void Apply(List<PortalInfo> ups, List<ZDOID> removes)
        {
            // When pins are not wanted, any pins that exist are removed and the update lists are
            // ignored.
            if (!Wanted) { if (Pins.Count > 0) RemoveAll(); return; }
            // Removals run before updates, so an id in both lists ends up with a fresh pin.
            if (removes != null) for (int i = 0; i < removes.Count; i++) Remove(removes[i]);
            if (ups != null) for (int i = 0; i < ups.Count; i++) Add(ups[i]);
        }

        static void Remove(ZDOID id)
        {
            Minimap.PinData pin;
            if (!Pins.TryGetValue(id, out pin)) return;
            // The table entries are removed before the map check, so the tables stay consistent
            // even when the map has gone.
            Pins.Remove(id);
            Owners.Remove(pin);
            Minimap mm = Minimap.instance;
            if (mm == null || mm != _map) return;
            _removingOwn = true;
            try { try { mm.RemovePin(pin); } catch { } }
            finally { _removingOwn = false; }
        }

        static void Add(PortalInfo p)
        {
            Minimap mm = Minimap.instance;
            if (mm == null || p == null) return;
            // A new Minimap instance means the stored pins belong to the old one, so they are
            // forgotten rather than removed.
            if (mm != _map) { Pins.Clear(); Owners.Clear(); _map = mm; }
            if (!MapIconRule.Allowed(p.Pos)) { Remove(p.Id); return; }   // outside the near radius
            string name = PortalSystem.DisplayName(p.Name);
            Minimap.PinData cur;
            if (Pins.TryGetValue(p.Id, out cur))
            {
                // The pin is kept when name and position are unchanged; otherwise it is replaced
                // rather than edited in place.
                if (string.Equals(cur.m_name, name, StringComparison.Ordinal) && cur.m_pos == p.Pos) return;
                Remove(p.Id);
            }
            Minimap.PinData pd = AddPin(mm, p.Pos, name);
            if (pd == null) return;
            // m_save false keeps the pin out of saved map data; the icon sprite is shared by every
            // portal pin.
            pd.m_icon = Icon(); pd.m_save = false; pd.m_ownerID = 0;
            pd.m_checked = false;
            Pins[p.Id] = pd;
            Owners[pd] = p.Id;
        }

        internal static Minimap.PinData AddPin(Minimap mm, Vector3 pos, string name) { return AddPin(mm, pos, name, Minimap.PinType.None, false); }
        internal static Minimap.PinData AddPin(Minimap mm, Vector3 pos, string name, Minimap.PinType type, bool save)
        {
            if (!_resolved)
            {
                _resolved = true;
                try
                {
                    _addPin = AccessTools.Method(typeof(Minimap), "AddPin");
                    if (_addPin != null)
                    {
                        _addParams = _addPin.GetParameters();
                        // The expected shape is Vector3 position at 0, string name at 2, bool save
                        // at 3 and long owner at 5; any other shape disables pins.
                        if (_addParams.Length < 6 || _addParams[0].ParameterType != typeof(Vector3) ||
                            _addParams[2].ParameterType != typeof(string) ||
                            _addParams[3].ParameterType != typeof(bool) ||
                            _addParams[5].ParameterType != typeof(long)) { _addPin = null; }
                        else if (_addParams.Length > 6)
                        {
                            // For a seventh parameter, a static None property is tried, then a
                            // static None field, then a default value-type instance; a reference
                            // type with neither leaves _author null.
                            Type author = _addParams[6].ParameterType;
                            PropertyInfo pn = author.GetProperty("None", BindingFlags.Public | BindingFlags.Static);
                            FieldInfo fn = pn == null ? author.GetField("None", BindingFlags.Public | BindingFlags.Static) : null;
                            if (pn != null) _author = pn.GetValue(null, null);
                            else if (fn != null) _author = fn.GetValue(null);
                            else if (author.IsValueType) _author = Activator.CreateInstance(author);
                        }
                    }
                    if (_addPin == null) PortalSystem.Warn("Minimap.AddPin not found: portal map pins are disabled.");
                }
                catch (Exception ex) { _addPin = null; PortalSystem.Warn("Minimap.AddPin unavailable: " + ex.Message); }
            }
            if (_addPin == null) return null;

            // The argument array is sized to the actual parameter count; index 1 takes the pin
            // type, index 4 false and index 5 owner 0.
            var args = new object[_addParams.Length];
            args[0] = pos; args[1] = type; args[2] = name ?? ""; args[3] = save; args[4] = false; args[5] = 0L;
            for (int i = 6; i < args.Length; i++)
            {
                Type t = _addParams[i].ParameterType;
                // Parameter 6 gets the author's None value when one was found; the rest get defaults.
                args[i] = i == 6 && _author != null ? _author : t.IsValueType ? Activator.CreateInstance(t) : null;
            }
            // A result that is not a PinData comes back as null, which Add treats as "no pin".
            try { return _addPin.Invoke(mm, args) as Minimap.PinData; }
            catch (Exception ex) { PortalSystem.Warn("Portal pin could not be added: " + ex.Message); return null; }
        }

        // 32x32 is enough for a map icon.
        static Sprite Icon()
        {
            // The sprite is built once and reused by every pin.
            if (_sprite != null)
                return _sprite;

            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color32[32 * 32];
            // 15.5 is the midpoint of pixel indices 0..31, so the shape is symmetric on the grid.
            const float c = 15.5f;
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Dividing x by 1.15 stretches the shape sideways: pixel (31, 15) gives d ≈
                    // 13.5 and lands on the ring, while (15, 31) gives d ≈ 15.5 and stays
                    // transparent.
                    float sx = (x - c) / 1.15f, sy = y - c, d = Mathf.Sqrt(sx * sx + sy * sy);
                    var col = new Color(0f, 0f, 0f, 0f);
                    if (d <= 15f)
                    {
                        // The bands from outside in are: dark outline for 10.5–15, overwritten by
                        // the ring for 11.5–14, then the glow below 10.5.
                        if (d >= 10.5f) col = new Color(0.06f, 0.02f, 0.12f, 1f);            // outline
                        if (d >= 11.5f && d <= 14f) col = new Color(0.72f, 0.42f, 1f, 1f);   // ring
                        if (d < 10.5f)                                                       // glow
                        {
                            // The glow brightens and turns opaque toward the centre: d = 0 gives
                            // (0.95, 0.85, 0.95, 1), and d = 5.25 gives g = 0.5.
                            float g = Mathf.Clamp01(1f - d / 10.5f);
                            col = new Color(0.45f + 0.5f * g, 0.25f + 0.6f * g, 0.95f, 0.55f + 0.45f * g);
                        }
                    }
                    // Pixels are stored row by row, starting from the bottom row as SetPixels32
                    // expects.
                    px[y * 32 + x] = col;
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            // The pivot is at the centre, so the icon is centred on the pin position.
            _sprite = Sprite.Create(tex, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
            _sprite.hideFlags = HideFlags.HideAndDontSave;
            return _sprite;
        }
    }
} // namespace
