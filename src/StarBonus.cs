using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Extra stars by distance from the world centre and at night, a star ceiling
    // per distance ring, a chance of an extra star for bred offspring, and the
    // rings drawn on the map.
    static class StarBonus
    {
        const float WorldRadius = 10500f;
        const int MaxRings = 44;

        static ZoneSystem _zones;
        static Vector3 _temple;
        static bool _templeFound;
        static float _nextTemple;
        static bool _birth;

        static int Val(IntSetting s, int fallback) { return s != null ? s.Value : fallback; }

        internal static bool DistanceOn { get { return Difficulty.On && Cfg.DsOn != null && Cfg.DsOn.Value; } }
        internal static bool NightOn    { get { return Difficulty.On && Cfg.NsOn != null && Cfg.NsOn.Value; } }

        internal static Vector3 Center()
        {
            if (Cfg.DsTemple == null || !Cfg.DsTemple.Value) return Vector3.zero;
            var z = ZoneSystem.instance;
            if (z == null) return Vector3.zero;
            // A new ZoneSystem instance restarts the temple search. Until the temple is found, the
            // world origin is used, retried at most every 5 s.
            if (z != _zones) { _zones = z; _templeFound = false; _nextTemple = 0f; }
            if (!_templeFound && Time.time >= _nextTemple)
            {
                _nextTemple = Time.time + 5f;
                try
                {
                    Vector3 hit;
                    if (z.GetLocationIcon("StartTemple", out hit))
                    { _temple = new Vector3(hit.x, 0f, hit.z); _templeFound = true; }
                }
                catch { }
            }
            return _templeFound ? _temple : Vector3.zero;
        }

        internal static int RingAt(Vector3 p)
        {
            var c = Center();
            float dx = p.x - c.x, dz = p.z - c.z;
            float d = Mathf.Sqrt(dx * dx + dz * dz);
            float start = Val(Cfg.DsStart, 1000);
            if (d < start) return 0;
            float width = Mathf.Max(250f, Val(Cfg.DsWidth, 1000));
            // With start 1000 and width 1000, a distance of 2500 gives ring (1500 / 1000) + 1 = 2.
            // Anything under 1000 is ring 0. Width never drops below 250.
            return Mathf.Min(MaxRings, (int)((d - start) / width) + 1);
        }

        // The cap follows the distance rings, and nothing else.
        internal static bool CapOn { get { return Difficulty.On && Cfg.DcOn != null && Cfg.DcOn.Value; } }
        internal static bool RingsUsed { get { return DistanceOn || CapOn; } }

        // Everything inside ring `ring` tops out at this, never above ten stars.
        internal static int CapStars(int ring)
        {
            // This is done in long so a large per-ring setting cannot overflow before the clamp.
            // With base 1, 1 per ring and ring 3, the cap is 4 stars.
            long v = Val(Cfg.DcBase, 1) + (long)Mathf.Max(0, ring) * Val(Cfg.DcPerRing, 1);
            return (int)System.Math.Max(0, System.Math.Min(10, v));
        }

        // The rule itself. `level` is what would go on, whether it came from a
        // spawner, a mutation, a roll or a birth.
        internal static int CapLevel(Character c, ZDO zdo, int level, bool boss)
        {
            if (!CapOn || boss || c == null) return level;
            var there = c.transform.position;
            // The cap for where this creature is, recorded on it so later level
            // changes keep to the same ceiling.
            int cap = CapStars(RingAt(there)) + 1;
            if (zdo != null) zdo.Set(CapKey, cap, false);
            // A level below 1 is raised to 1 even when it is under the cap.
            return Mathf.Clamp(level, 1, cap);
        }

        // For the places that write a level without passing through the roll.
        // It uses the ceiling recorded on the creature rather than the ground
        // underneath it now.
        internal static readonly int CapKey = "Cynotix.UQ.StarCap".GetStableHashCode();
        internal static int KeepUnderCap(ZDO zdo, int current, int wanted)
        {
            if (!CapOn || zdo == null) return wanted;
            int cap = zdo.GetInt(CapKey, 0);
            // A cap of 0 means CapLevel never ran for this creature, so nothing is limited.
            if (cap <= 0) return wanted;
            // `current` too, so a creature that rose above its ceiling once is
            // never knocked back down: the cap stops growth, it does not shrink.
            return Mathf.Min(wanted, Mathf.Max(cap, current));
        }

        internal static int Roll(Character c, bool boss)
        {
            int extra = 0;
            if (DistanceOn && (!boss || (Cfg.DsBosses != null && Cfg.DsBosses.Value)))
            {
                int ring = RingAt(c.transform.position);
                int maxExtra = Mathf.Clamp(Val(Cfg.DsMaxExtra, 3), 0, 10);
                if (ring > 0 && maxExtra > 0)
                {
                    float p = Mathf.Clamp(Val(Cfg.DsChance, 10), 0, 100) / 100f;
                    int got = 0;
                    // There is one roll per ring, stopping at maxExtra. Ring 5 at 10 % yields
                    // between 0 and 3 stars with the defaults.
                    for (int i = 0; i < ring && got < maxExtra; i++)
                        if (Random.value < p) got++;
                    int guar = Val(Cfg.DsMinEvery, 0);
                    // This guarantees one star per `guar` rings, within maxExtra. Ring 7 with a
                    // setting of 3 gives at least 2.
                    if (guar > 0) got = Mathf.Max(got, Mathf.Min(maxExtra, ring / guar));
                    extra += got;
                }
            }
            if (NightOn && !boss && EnvMan.IsNight())
            {
                float p = Mathf.Clamp(Val(Cfg.NsChance, 15), 0, 100) / 100f;
                int cap = Mathf.Clamp(Val(Cfg.NsMax, 1), 1, 5);
                // Night stars chain, so each needs the one before it. At 15 % with a maximum of 2,
                // two extra stars come 2.25 % of the time.
                for (int i = 0; i < cap; i++)
                {
                    if (Random.value >= p) break;
                    extra++;
                }
            }
            return extra;
        }

        internal static bool OffspringOn
        {
            // On the server when it authors the settings, on the client when the
            // server has pushed its values down.
            get { return Cfg.OfChance != null && Cfg.OfChance.Value > 0
                         && (ConfigSync.IsAuthority || ConfigSync.ServerHasMod); }
        }

        /// <summary>
        /// The switch is read once at the start of a breeding, and is false whenever the offspring
        /// bonus is off.
        /// </summary>
        internal static void BirthBegin() { _birth = OffspringOn; }
        internal static void BirthEnd() { _birth = false; }
        internal static bool InBirth { get { return _birth; } }

        internal static int Newborn(int level)
        {
            // Levels outside 1 to 10 are untouched, so a level 10 newborn can reach 11.
            if (level < 1 || level >= 11) return level;
            int max = Val(Cfg.OfMax, 0);
            // An OfMax of 0 means no limit. Above it the newborn gets no bonus.
            if (max > 0 && level > max) return level;
            if (Random.value * 100f >= Val(Cfg.OfChance, 0)) return level;
            return level + 1;
        }

        // ---- the map legend ------------------------------------------------

        const string HideKey = "UQ_HideStarRings";
        static int _hidden = -1;
        /// <summary>
        /// -1 means not yet read. The preference is read once and then kept in _hidden.
        /// </summary>
        static bool Hidden { get { if (_hidden < 0) { try { _hidden = PlayerPrefs.GetInt(HideKey, 0) != 0 ? 1 : 0; } catch { _hidden = 0; } } return _hidden == 1; } }

        static string[] _labels = new string[0];
        static int _labelSig = int.MinValue;
        static int _labelLang = -1;

        static GUIStyle _ringStyle;
        static GUIStyle _chipStyle;
        static float _styleScale = -1f;
        static float _chipScale = -1f;
        static int _chipLang = -1;
        static Rect _chip;
        static bool _chipShown;
        static string _chipOn, _chipOff;
        static string _chipText;
        static float _chipWidth;

        static readonly Color RingColor = new Color(1f, 0.82f, 0.25f, 0.55f);

        internal static bool OverButton
        {
            get
            {
                if (!_chipShown) return false;
                var m = ZInput.pointerPosition;
                return _chip.Contains(new Vector2(m.x, Screen.height - m.y));
            }
        }

        static string Label(int ring)
        {
            int c = Val(Cfg.DsChance, 10), every = Val(Cfg.DsMinEvery, 0), mx = Val(Cfg.DsMaxExtra, 3);
            bool cap = CapOn;
            bool dist = DistanceOn;
            // The settings can change while a map is still open, so the lines are
            // rebuilt whenever the numbers or the language do.
            int sig = ((c * 131 + every) * 131 + mx) * 31 + (dist ? 1 : 0);
            sig = sig * 31 + (cap ? 1 : 0);
            sig = sig * 31 + Val(Cfg.DcBase, 1);
            sig = sig * 31 + Val(Cfg.DcPerRing, 1);
            if (sig != _labelSig || _labelLang != Translation.Version || _labels.Length != MaxRings + 1)
            { _labelSig = sig; _labelLang = Translation.Version; _labels = new string[MaxRings + 1]; _chipOn = null; }
            var s = _labels[ring];
            if (s != null) return s;

            if (!dist)
            {
                s = Translation.T("dc_ring_label", ring, CapStars(ring));
                _labels[ring] = s; return s;
            }
            // This is the same guarantee as in Roll, so the label shows what the roll grants.
            int guar = every > 0 ? Mathf.Min(mx, ring / every) : 0;
            s = guar > 0
                ? Translation.T("ds_ring_label_min", ring, Mathf.Min(ring, 99), c, guar)
                : Translation.T("ds_ring_label", ring, Mathf.Min(ring, 99), c);
            if (cap) s += Translation.T("dc_ring_cap", CapStars(ring));
            _labels[ring] = s;
            return s;
        }

        // Runs in OnGUI. Bails while any panel is open, and eats clicks on its
        // own chip.
        internal static void DrawMap()
        {
            _chipShown = false;
            if (!RingsUsed || Cfg.DsMapRings == null || !Cfg.DsMapRings.Value) return;
            var e = Event.current;
            // Layout and every other event are ignored. Only Repaint draws, and MouseDown hits the
            // chip.
            if (e.type != EventType.Repaint && e.type != EventType.MouseDown) return;
            if (Player.m_localPlayer == null || ConfigPanel.IsOpen || QolUi.Modal) return;
            var minimap = Minimap.instance;
            Rect view, uv;
            if (minimap == null || !WardMap.MapView(out view, out uv)) return;
            // The chip and the ring labels only show on the large map.
            bool largeMap = minimap.m_mode == Minimap.MapMode.Large;

            float sc = QolUi.Scale;
            if (_ringStyle == null || Mathf.Abs(sc - _styleScale) > 0.01f)
            {
                _styleScale = sc;
                _ringStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold,
                    wordWrap = false, clipping = TextClipping.Overflow,
                    fontSize = Mathf.RoundToInt(12f * sc),
                };
                _chipStyle = new GUIStyle(_ringStyle) { fontSize = Mathf.RoundToInt(13f * sc) };
            }

            if (largeMap)
            {
                if (_chipOn == null || _chipLang != Translation.Version)
                { _chipLang = Translation.Version; _chipOn = Translation.T("ds_map_hide"); _chipOff = Translation.T("ds_map_show"); }
                string t = Hidden ? _chipOff : _chipOn;
                if (t != _chipText || Mathf.Abs(sc - _chipScale) > 0.01f)
                { _chipText = t; _chipScale = sc; _chipWidth = _chipStyle.CalcSize(new GUIContent(t)).x + 24f * sc; }
                float w = Mathf.Max(150f * sc, _chipWidth);
                // Near the view's lower left corner.
                _chip = new Rect(view.x + 14f * sc, view.yMax - 40f * sc, w, 26f * sc);
                _chipShown = true;

                if (e.type == EventType.MouseDown)
                {
                    if (e.button == 0 && _chip.Contains(e.mousePosition)
                        // Not while the pointer is on the colour key: that panel
                        // overlaps the chip.
                        && !MapLegend.OverLegend)
                    {
                        _hidden = Hidden ? 0 : 1;
                        try { PlayerPrefs.SetInt(HideKey, _hidden); } catch { }
                        e.Use();
                    }
                    // A MouseDown only handles the chip and never reaches the drawing below.
                    return;
                }
            }
            if (e.type != EventType.Repaint) return;
            var full = GUI.color;
            GUI.color = Color.white;

            if (largeMap)
            {
                QolUi.Fill(_chip, new Color(0f, 0f, 0f, 0.55f));
                _chipStyle.normal.textColor = Hidden ? new Color(0.75f, 0.75f, 0.75f, 1f) : new Color(1f, 0.86f, 0.35f, 1f);
                GUI.Label(_chip, Hidden ? _chipOff : _chipOn, _chipStyle);
            }

            // While hidden, the chip still draws so the rings can be switched back on.
            if (Hidden) { GUI.color = full; return; }

            // ---- where the centre is on the map ----
            float S = minimap.m_textureSize, px = minimap.m_pixelSize, half = S * 0.5f;
            // This is screen pixels per map texture pixel in the current view.
            float vh = view.width / (uv.width * S);
            var c = Center();
            // World origin maps to u and v of 0.5, the texture's middle.
            float cu = (c.x / px + half) / S, cv = (c.z / px + half) / S;
            float cx = (cu - uv.x) * view.width / uv.width;
            // GUI y grows downwards, so v is flipped.
            float cy = (1f - (cv - uv.y) / uv.height) * view.height;

            float start = Val(Cfg.DsStart, 1000);
            float width = Mathf.Max(250f, Val(Cfg.DsWidth, 1000));

            float clX = Mathf.Clamp(cx, 0f, view.width), clY = Mathf.Clamp(cy, 0f, view.height);
            // offset is the distance from the centre to the nearest point of the view, and 0 when
            // the centre is inside it. far2 is the distance to the farthest corner. A ring outside
            // that span never crosses the view.
            float offset = Mathf.Sqrt((cx - clX) * (cx - clX) + (cy - clY) * (cy - clY));
            float far = Mathf.Max(Mathf.Abs(cx), Mathf.Abs(cx - view.width));
            float farY = Mathf.Max(Mathf.Abs(cy), Mathf.Abs(cy - view.height));
            float far2 = Mathf.Sqrt(far * far + farY * farY);
            float grace = largeMap ? Mathf.Max(1.5f, 2f * sc) : 1.5f;

            GUI.BeginGroup(view);
            try
            {
                for (int ring = 1; ring <= MaxRings; ring++)
                {
                    // Ring n starts at start + (n - 1) * width, the same boundary RingAt uses.
                    // With defaults these are 1000, 2000 and so on.
                    float r = start + (ring - 1) * width;
                    if (r > WorldRadius) break;
                    float pr = r / px * vh;
                    if (pr < 3f || pr < offset - grace || pr > far2 + grace) continue;

                    // With a border radius equal to half the rect, the border draws as a hollow
                    // circle grace pixels thick.
                    GUI.DrawTexture(new Rect(cx - pr, cy - pr, pr * 2f, pr * 2f),
                        Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, RingColor, grace, pr);

                    // The label, on the side of the ring towards the view's centre;
                    // left out when the rings are too close together or the spot
                    // is near the view's edge.
                    if (!largeMap) continue;
                    // Labels are skipped when rings are under 60 scaled pixels apart on screen.
                    if (width / px * vh < 60f * sc) continue;
                    float dx = view.width * 0.5f - cx, dy = view.height * 0.5f - cy;
                    float dl = Mathf.Sqrt(dx * dx + dy * dy);
                    // When the centre is at the view's middle, the label goes straight up.
                    float ux = dl > 1f ? dx / dl : 0f, uy = dl > 1f ? dy / dl : -1f;
                    float lx = cx + ux * pr, ly = cy + uy * pr;
                    if (lx < 40f || ly < 12f || lx > view.width - 40f || ly > view.height - 12f) continue;
                    string txt = Label(ring);
                    var rr = new Rect(lx - 120f * sc, ly - 10f * sc, 240f * sc, 20f * sc);
                    _ringStyle.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
                    // This is a dark copy one pixel down and right, drawn as a shadow under the
                    // label.
                    GUI.Label(new Rect(rr.x + 1f, rr.y + 1f, rr.width, rr.height), txt, _ringStyle);
                    _ringStyle.normal.textColor = new Color(1f, 0.9f, 0.55f, 1f);
                    GUI.Label(rr, txt, _ringStyle);
                }
            }
            finally { GUI.EndGroup(); GUI.color = full; }
        }
    }

    // Marks the span of a breeding, so the level set inside it is the newborn's.
    [HarmonyPatch(typeof(Procreation), "Procreate")]
    static class OffspringStarScope
    {
        static void Prefix() { try { StarBonus.BirthBegin(); } catch { } }
        /// <summary>
        /// This runs even when Procreate throws, so the flag never leaks into later SetLevel calls.
        /// Returning the exception leaves it thrown as before.
        /// </summary>
        static System.Exception Finalizer(System.Exception __exception) { StarBonus.BirthEnd(); return __exception; }
    }

    [HarmonyPatch(typeof(Character), "SetLevel")]
    static class OffspringStarLevel
    {
        static void Prefix(ref int level)
        {
            // Only the level set during a breeding is touched.
            if (!StarBonus.InBirth) return;
            // If anything throws, the level Procreate chose stays as it was.
            try { level = StarBonus.Newborn(level); } catch { }
        }
    }
}
