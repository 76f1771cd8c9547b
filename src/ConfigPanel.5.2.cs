/*
 * Draws an in-game settings panel with Unity's immediate-mode GUI and turns each edit into a
 * change request. Each OnGUI pass scales the layout to the screen height and rebuilds styles when
 * that scale changes. It then handles keys and draws the header, the search box, the sidebar, the
 * content and the footer. Toggles, key captures and numeric fields all end in Commit or
 * CommitMany. These pass values to ConfigSync.RequestChange and bump _localVersion, so every size
 * cached against LayoutVersion is measured again. The readout helpers build example durations from
 * game prefab data divided by the current speed percentage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // ------------------------------------------------------------------
    //  In-game panel: one page per category plus a page for every
    //  machine / device / animal stall. Layout and styling; every value
    //  change goes through Commit or CommitMany.
    // ------------------------------------------------------------------
    sealed partial class ConfigPanel : MonoBehaviour
    {
        // ---- readouts ------------------------------------------------------
        static string DeviceSpeedExample(DeviceDef d)
        {
            // The speed is read as a percentage and clamped to 1..500, so the division below never
            // hits zero. For example, a 2400 s fermentation at level 200 shows 2400 * 100 / 200 =
            // 1200 s.
            int level = Mathf.Clamp((int)Shown(d.Speed), 1, 500);
            // Any failure while reading prefab data returns null, so a broken prefab only hides
            // the readout and does not break the panel.
            try
            {
                // The prefab is looked up only when the scene registry exists and the device names
                // an icon prefab; otherwise there is no readout.
                var prefab = ZNetScene.instance != null && !string.IsNullOrEmpty(d.IconPrefab) ? ZNetScene.instance.GetPrefab(d.IconPrefab) : null;
                // Unity's bool conversion treats a destroyed object like a missing one.
                if (!prefab) return null;

                // A fermenter has a single duration, so it gives exactly one line.
                if (d.Kind == DeviceKind.Fermenter)
                {
                    var f = prefab.GetComponent<Fermenter>();
                    if (!f || f.m_fermentationDuration <= 0f) return null;
                    // The shown name comes from the Piece component when there is one, else from
                    // the fallback token, and is localized in both cases.
                    return Translation.T("dv_ex_speed", GameAccess.Localize(prefab.GetComponent<Piece>() != null ? prefab.GetComponent<Piece>().m_name : "$piece_fermenter"),
                        AutomationSystem.Duration(f.m_fermentationDuration), level, AutomationSystem.Duration(f.m_fermentationDuration * 100f / level));
                }
                // Beehive and sap collector share one branch. The hive component is preferred,
                // then the collector; with neither present, perUnit stays 0 and the readout is
                // null.
                if (d.Kind == DeviceKind.Beehive || d.Kind == DeviceKind.SapCollector)
                {
                    var hv = prefab.GetComponent<Beehive>();
                    var sc = prefab.GetComponent<SapCollector>();
                    float perUnit = hv != null ? hv.m_secPerUnit : sc != null ? sc.m_secPerUnit : 0f;
                    if (perUnit <= 0f) return null;
                    // This point is reached only when perUnit > 0, so if hv is null then sc is
                    // non-null here.
                    string nm = hv != null ? hv.m_name : sc.m_name;
                    return Translation.T("dv_ex_speed", GameAccess.Localize(nm), AutomationSystem.Duration(perUnit), level, AutomationSystem.Duration(perUnit * 100f / level));
                }
                // Every other device kind is read as a cooking station, and its conversion list
                // supplies the examples.
                var c = prefab.GetComponent<CookingStation>();
                if (!c || c.m_conversion == null) return null;
                var sb = new System.Text.StringBuilder();
                int shown = 0;
                // At most three entries are shown. Null entries, entries without an input item and
                // entries with no cook time are skipped and not counted.
                for (int i = 0; i < c.m_conversion.Count && shown < 3; i++)
                {
                    var cv = c.m_conversion[i];
                    if (cv == null || !cv.m_from || cv.m_cookTime <= 0f) continue;
                    // The separator goes only between entries, never before the first.
                    if (shown > 0) sb.Append("  ·  ");
                    sb.Append(Translation.T("dv_ex_speed", GameAccess.Localize(cv.m_from.m_itemData.m_shared.m_name),
                        AutomationSystem.Duration(cv.m_cookTime), level, AutomationSystem.Duration(cv.m_cookTime * 100f / level)));
                    shown++;
                }
                // If no usable conversion was found, the result is null rather than an empty
                // string.
                return shown > 0 ? sb.ToString() : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Station speed readout, clamped to 1..200. Example: a smelter with 30 s per product at
        /// level 150 shows 30 * 100 / 150 = 20 s, followed by the generic note.
        /// </summary>
        static string SpeedExample(StationDef d)
        {
            int level = Mathf.Clamp((int)Shown(d.Speed), 1, 200);
            float per = 0f;
            string unit;
            try
            {
                // A failed lookup leaves per at 0, so the method falls back to the generic note
                // instead of failing.
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(d.Prefab) : null;
                var sm = prefab != null ? prefab.GetComponent<Smelter>() : null;
                if (sm != null) per = sm.m_secPerProduct;
            }
            catch { }
            unit = Translation.T("ex_speed_generic");
            // With no smelter timing, only the generic note is returned.
            if (per <= 0f) return unit;
            return Translation.T("ex_speed", AutomationSystem.Duration(per), level, AutomationSystem.Duration(per * 100f / level)) + "  " + unit;
        }

        // ---- card + commit ---------------------------------------------------
        static object Shown(Setting s) { return s.Effective; }
        /// <summary>
        /// Any non-bool effective value reads as false, so callers can unbox the result without a
        /// type check.
        /// </summary>
        static object ShownBool(Setting s) { return s.Effective is bool ? s.Effective : false; }
        /// <summary>
        /// Boxed int or float becomes a float; any other type reads as 0.
        /// </summary>
        static float NumberOf(object v) { return v is int ? (int)v : v is float ? (float)v : 0f; }
        static string FormatNumber(Setting s, float value)
        {
            // Int settings show as whole numbers and floats with at most one decimal, all
            // culture-neutral: 1.5 shows "1.5", 2.0 shows "2".
            return s is IntSetting ? Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture) : value.ToString("0.#", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Single-setting change path. In viewer mode nothing is ever sent.
        /// </summary>
        static void Commit(Setting s, object value)
        {
            if (s == null || _viewer) return;
            // Both sides are normalized before comparing, so an input that clamps to the current
            // value sends nothing.
            object clamped = s.Normalize(value);
            if (object.Equals(clamped, s.Normalize(s.Effective))) return;
            // The table check can veto the change before any request or toast.
            if (TableRefuses(s, clamped)) return;
            // The returned id selects the outcome: positive means a request is in flight, 0 means
            // applied at once, negative means refused.
            int id = ConfigSync.RequestChange(s, clamped);
            if (id > 0)
            {
                // Pending requests are stamped with unscaled time, so their age is measured
                // independently of the game's time scale.
                Pending[id] = Time.unscaledTime;
                Toast(Translation.T("toast_sending"), 0);
            }
            else if (id == 0) Toast(Translation.T("toast_applied"), 1);
            else Toast(Translation.T("toast_refused"), 2);
            // The bump happens on every outcome, including refusal, so the cached layout is
            // remeasured on the next draw.
            _localVersion++;
        }

        /// <summary>
        /// Batch path. It sends the list as one request with no normalization, no equality check
        /// and no table check; an empty list sends nothing.
        /// </summary>
        static void CommitMany(List<KeyValuePair<Setting, object>> changes)
        {
            if (changes.Count == 0 || _viewer) return;
            int id = ConfigSync.RequestChange(changes);
            if (id > 0)
            {
                Pending[id] = Time.unscaledTime;
                Toast(Translation.T("toast_sending"), 0);
            }
            else if (id == 0) Toast(Translation.T("toast_applied"), 1);
            else Toast(Translation.T("toast_refused"), 2);
            _localVersion++;
        }

        // ---- styles and drawing primitives ------------------------------------
        static Texture2D Solid(Color color)
        {
            // A 1x1 texture without mipmaps; DrawTexture stretches it to any rect, giving a flat
            // colour fill.
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, color);
            t.Apply();
            // HideAndDontSave keeps the texture out of scene saving and out of unused-asset
            // unloading, so the cached fills survive scene changes.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        static GUIStyle Style(float size, Color color, bool wrap)
        {
            var s = new GUIStyle();
            // Font size follows the panel scale with an 8 px floor. For example, 12 at scale 0.72
            // gives 8.64, which rounds to 9.
            s.fontSize = Mathf.Max(8, Mathf.RoundToInt(size * _scale));
            s.wordWrap = wrap;
            s.richText = true;
            s.normal.textColor = color;
            // No style background: all backgrounds are drawn separately by Fill, so styles only
            // render text.
            s.normal.background = null;
            return s;
        }

        static void EnsureStyles()
        {
            // Rebuilds only when the scale changed or the styles or textures do not exist yet.
            if (_builtScale == _scale && _sTitle != null && _texBg != null) return;
            _builtScale = _scale;
            // Textures do not depend on scale, so they are built once; the styles below are
            // rebuilt on every scale change.
            if (_texBg == null)
            {
                _texBg = Solid(new Color(0.07f, 0.06f, 0.05f, 0.97f));
                _texSide = Solid(new Color(0.10f, 0.085f, 0.065f, 1f));
                _texSideSel = Solid(new Color(0.24f, 0.19f, 0.12f, 1f));
                _texSideHover = Solid(new Color(0.16f, 0.13f, 0.09f, 1f));
                _texCard = Solid(new Color(0.12f, 0.10f, 0.08f, 0.94f));
                _texBox = Solid(new Color(0.17f, 0.14f, 0.10f, 0.96f));
                _texLine = Solid(new Color(0.83f, 0.65f, 0.25f, 0.55f));
                _texBtn = Solid(new Color(0.18f, 0.15f, 0.11f, 0.97f));
                _texBtnHover = Solid(new Color(0.30f, 0.25f, 0.16f, 0.98f));
                _texPrimary = Solid(new Color(0.52f, 0.36f, 0.08f, 1f));
                _texPrimaryHover = Solid(new Color(0.66f, 0.47f, 0.11f, 1f));
                _texOn = Solid(new Color(0.20f, 0.44f, 0.18f, 1f));
                _texOnHover = Solid(new Color(0.26f, 0.55f, 0.23f, 1f));
                _texOff = Solid(new Color(0.40f, 0.15f, 0.12f, 1f));
                _texOffHover = Solid(new Color(0.52f, 0.19f, 0.15f, 1f));
                _texField = Solid(new Color(0.04f, 0.035f, 0.03f, 1f));
                _texFieldFocus = Solid(new Color(0.10f, 0.085f, 0.06f, 1f));
                _texTrack = Solid(new Color(0.26f, 0.22f, 0.16f, 1f));
                _texFill = Solid(new Color(0.80f, 0.58f, 0.16f, 1f));
                _texKnob = Solid(new Color(1f, 0.80f, 0.36f, 1f));
                _texKnobHot = Solid(new Color(1f, 0.92f, 0.62f, 1f));
                _texGold = Solid(ColGold);
                _texGrey = Solid(new Color(0.45f, 0.45f, 0.45f, 1f));
                _texOrange = Solid(new Color(1f, 0.66f, 0.25f, 1f));
                _texGreen = Solid(ColOk);
                _texRed = Solid(ColError);
            }
            // An empty style used for the invisible buttons laid over hand-drawn areas to catch
            // clicks.
            _sHit = new GUIStyle();
            _sTitle = Style(24f, ColGold, false);
            _sSub = Style(13f, ColDim, true);
            _sPageTitle = Style(21f, ColGold, false);
            _sIntro = Style(14f, ColText, true);
            _sName = Style(16f, new Color(0.97f, 0.88f, 0.62f, 1f), true);
            _sKey = Style(11.5f, ColDim, false);
            _sKey.clipping = TextClipping.Clip;
            _sDesc = Style(13.5f, ColText, true);
            _sRow = Style(13.5f, ColText, false);
            _sRow.clipping = TextClipping.Clip;
            _sRow.alignment = TextAnchor.MiddleLeft;
            _sMeta = Style(12f, ColDim, true);
            _sExample = Style(13f, ColExample, true);
            _sNote = Style(13f, ColGrey, true);
            _sBtnText = Style(14f, ColText, false);
            _sBtnTextHover = Style(14f, ColGold, false);
            _sBtnTextOff = Style(14f, Color.white, false);
            _sBtnText.clipping = TextClipping.Clip;
            _sBtnTextHover.clipping = TextClipping.Clip;
            _sBtnTextOff.clipping = TextClipping.Clip;
            _sSmall = Style(12.5f, ColText, false);
            _sSmall.clipping = TextClipping.Clip;
            _sSide = Style(15f, ColText, false);
            _sSideSel = Style(15f, ColGold, false);
            _sSideWrap = Style(12.5f, ColText, true);
            _sSideWrapSel = Style(12.5f, ColGold, true);
            _sSection = Style(11.5f, ColDim, false);
            _sBox = Style(13.5f, ColText, true);
            _sGold = Style(14f, ColGold, true);
            _sOk = Style(13.5f, ColOk, true);
            _sError = Style(13.5f, ColError, true);
            _sBadge = Style(12f, ColGold, false);
            _sBy = Style(13f, ColBy, false);
            _sHint = Style(12f, ColGold, true);
            _sOnTag = Style(11f, Color.white, false);
            _sField = Style(14f, ColText, false);
            // Rich text is off for input fields, so typed angle brackets show as literal text.
            _sField.richText = false;
            _sField.normal.background = _texField;
            _sField.hover.background = _texFieldFocus;
            _sField.hover.textColor = ColText;
            _sField.focused.background = _texFieldFocus;
            _sField.focused.textColor = Color.white;
            _sField.active.background = _texFieldFocus;
            _sField.active.textColor = Color.white;
            // Field padding scales with the panel, like the fonts.
            int pad = Mathf.RoundToInt(6f * _scale);
            int pad2 = Mathf.RoundToInt(4f * _scale);
            _sField.padding = new RectOffset(pad, pad, pad2, pad2);
            _sField.clipping = TextClipping.Clip;
            // Everything measured under the last scale is stale: header and card
            // widths are measured again on the next layout.
            foreach (var p in Pages)
            {
                // -1 marks a size as unmeasured; header and card layout measure again when they
                // see it.
                p.HeaderWidth = -1f;
                foreach (var c in p.Cards) c.LayoutWidth = -1f;
            }
        }

        static void Fill(Rect r, Texture2D t)
        {
            // Drawing happens only on Repaint; layout and input passes skip it, while the same
            // rects still serve as hit areas.
            if (t != null && Event.current.type == EventType.Repaint) GUI.DrawTexture(r, t);
        }

        static void Frame(Rect r, float th, Texture2D t)
        {
            // Four strips of thickness th along the edges; the corners are covered twice, which is
            // harmless for opaque colours.
            Fill(new Rect(r.x, r.y, r.width, th), t);
            Fill(new Rect(r.x, r.yMax - th, r.width, th), t);
            Fill(new Rect(r.x, r.y, th, r.height), t);
            Fill(new Rect(r.xMax - th, r.y, th, r.height), t);
        }

        // ---- text measurement ------------------------------------------------
        static Vector2 Measure(string text, GUIStyle style)
        {
            // The shared Content object is overwritten on each call, so the result must be used
            // before the next measurement. Null text measures as empty.
            Content.text = text ?? "";
            return style.CalcSize(Content);
        }

        static float HeightOf(string text, GUIStyle style, float width)
        {
            Content.text = text ?? "";
            // The wrap width has a 10 px floor, so a collapsed rect still gives a finite height.
            return style.CalcHeight(Content, Mathf.Max(10f, width));
        }

        static void Label(Rect r, string text, GUIStyle style)
        {
            // Does nothing for empty text and outside Repaint, matching Fill.
            if (!string.IsNullOrEmpty(text) && Event.current.type == EventType.Repaint) GUI.Label(r, text, style);
        }

        static void Centered(Rect r, string text, GUIStyle style)
        {
            if (string.IsNullOrEmpty(text) || Event.current.type != EventType.Repaint) return;
            Vector2 v = Measure(text, style);
            // The offset is floored at 0, so text wider than the rect starts at its left edge and
            // is cut to the rect width. Example: a 60 px label in a 100 px rect starts 20 px in.
            float x = r.x + Mathf.Max(0f, (r.width - v.x) * 0.5f);
            float y = r.y + Mathf.Max(0f, (r.height - v.y) * 0.5f);
            GUI.Label(new Rect(x, y, Mathf.Min(v.x, r.width), v.y), text, style);
        }

        // Button feel: 0 ghost, 1 gold, 2/3 on/off. The label is drawn by hand in
        // three explicit states.
        static bool Button(Rect r, string text, int kind, bool enabled)
        {
            // GUI.enabled is saved and restored, so a disabled button never leaks its state to
            // later controls.
            bool lastEnabled = GUI.enabled;
            GUI.enabled = lastEnabled && enabled;
            // Hover styling applies only when the button is enabled and the mouse is inside it.
            bool hot = GUI.enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                Texture2D bg;
                switch (kind)
                {
                    case 1: bg = hot ? _texPrimaryHover : _texPrimary; break;
                    case 2: bg = hot ? _texOnHover : _texOn; break;
                    case 3: bg = hot ? _texOffHover : _texOff; break;
                    default: bg = hot ? _texBtnHover : _texBtn; break;
                }
                Color save = GUI.color;
                // A disabled button is drawn at 45% of the current alpha, then the colour is
                // restored.
                if (!GUI.enabled) GUI.color = new Color(save.r, save.g, save.b, save.a * 0.45f);
                Fill(r, bg);
                if (kind == 0) Frame(r, 1f, _texLine);
                // Filled kinds always use white text; only the ghost kind turns gold on hover.
                GUIStyle st = kind >= 1 ? _sBtnTextOff : hot ? _sBtnTextHover : _sBtnText;
                Centered(r, text, st);
                GUI.color = save;
            }
            // The invisible button runs on every event type and handles the click, while the
            // visible drawing above only happens on Repaint.
            bool clicked = GUI.Button(r, GUIContent.none, _sHit);
            GUI.enabled = lastEnabled;
            // A click on a disabled button is reported as false.
            return clicked && enabled;
        }

        static void PageIcon(Rect r, PanelPage page)
        {
            if (page.Icon != null)
            {
                Icon(r, page.Icon);
                return;
            }
            // Pages without a sprite show "+" when Custom is 1 and "?" for every other value.
            Centered(r, page.Custom == 1 ? "+" : "?", _sPageTitle);
        }

        static void Icon(Rect r, Sprite sprite)
        {
            if (sprite == null || Event.current.type != EventType.Repaint) return;
            var tex = sprite.texture;
            if (tex == null) return;
            Rect uv;
            // The sprite's pixel rect is turned into 0..1 texture coordinates once per sprite and
            // cached. Example: (64, 0, 32, 32) on a 256x256 texture gives (0.25, 0, 0.125, 0.125).
            if (!UvCache.TryGetValue(sprite, out uv))
            {
                // The full texture is used when the texture has no size or reading textureRect
                // throws; that fallback is cached too.
                uv = new Rect(0, 0, 1, 1);
                try
                {
                    Rect tr = sprite.textureRect;
                    if (tex.width > 0 && tex.height > 0) uv = new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height);
                }
                catch { }
                UvCache[sprite] = uv;
            }
            GUI.DrawTextureWithTexCoords(r, tex, uv, true);
        }

        // ---- root window -------------------------------------------------------
        void OnGUI()
        {
            // Nothing is drawn or handled while the panel is closed.
            if (!_open) return;
            try
            {
                GUI.depth = -1100;
                // The scale is screen height over 1000, clamped to 0.72..1.7: 1080 px gives 1.08,
                // and 600 px hits the 0.72 floor.
                _scale = Mathf.Clamp(Screen.height / 1000f, 0.72f, 1.7f);
                EnsureStyles();
                Event ev = Event.current;

                // ---- key capture -------------------------------------------
                if (_capture != null && ev.type == EventType.KeyDown && ev.keyCode != KeyCode.None)
                {
                    // Capture is cleared before committing, so one keypress binds once. Delete or
                    // Backspace commits an empty binding, Escape cancels without a change, and any
                    // other key commits its KeyCode name. The event is consumed and the rest of
                    // the pass is skipped.
                    PanelCard c = _capture;
                    _capture = null;
                    if (ev.keyCode == KeyCode.Delete || ev.keyCode == KeyCode.Backspace) Commit(c.Setting, "");
                    else if (ev.keyCode != KeyCode.Escape) Commit(c.Setting, ev.keyCode.ToString());
                    ev.Use();
                    return;
                }

                // Any control holding keyboard focus counts as typing.
                _typing = GUIUtility.keyboardControl != 0;
                bool searchFocused = GUI.GetNameOfFocusedControl() == SearchControl;
                if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
                {
                    // Escape first clears an active search. It closes the panel only when more
                    // than 0.2 s have passed since opening; an earlier press is swallowed.
                    if (Searching || searchFocused) ClearSearch();
                    else if (Time.unscaledTime - _openedAt > 0.2f) Close();
                    ev.Use();
                    return;
                }
                // Enter while the search box has focus opens the first finding.
                if (searchFocused && ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter))
                {
                    // Enter opens a result only when the results were computed for the exact
                    // current search text; it then opens the first result's page at its first
                    // card, if it has one.
                    if (Searching && string.Equals(_searchRun, _search, StringComparison.Ordinal) && Results.Count > 0) OpenFromSearch(Results[0].PageIndex, Results[0].Cards.Count > 0 ? Results[0].Cards[0] : null);
                    ev.Use();
                }
                // Enter in a numeric field commits it and drops keyboard focus.
                if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter) && _focused != null)
                {
                    CommitField(_focused);
                    GUIUtility.keyboardControl = 0;
                    ev.Use();
                }

                // The panel is up to 1180x800 scaled, keeps a 20 px margin on each side, and is
                // centred. At 1920x1080 the scale is 1.08, giving 1274.4 x 864.
                float maxW = Mathf.Min(1180f * _scale, Screen.width - 40f);
                float maxH = Mathf.Min(800f * _scale, Screen.height - 40f);
                var panel = new Rect((Screen.width - maxW) * 0.5f, (Screen.height - maxH) * 0.5f, maxW, maxH);
                Fill(panel, _texBg);
                Frame(panel, Mathf.Max(1f, 2f * _scale), _texLine);

                DrawHeader(panel);

                // Header 66, footer 58 and sidebar 250, all scaled. The search box sits on top of
                // the sidebar, and the page list takes the remaining height.
                float head = 66f * _scale, foot = 58f * _scale, sideW = 250f * _scale;
                var side = new Rect(panel.x + 2f, panel.y + head, sideW, panel.height - head - foot);
                var searchBox = new Rect(side.x, side.y, side.width, SearchBoxHeight());
                DrawSearchBox(searchBox);
                DrawSidebar(new Rect(side.x, searchBox.yMax, side.width, side.height - searchBox.height));

                // The content area starts 14 scaled px right of the sidebar and fills the rest
                // between header and footer.
                var content = new Rect(side.xMax + 14f * _scale, panel.y + head + 8f * _scale, panel.xMax - side.xMax - 24f * _scale, panel.height - head - foot - 12f * _scale);
                DrawContent(content);

                DrawFooter(new Rect(panel.x, panel.yMax - foot, panel.width, foot));

                // A field commits when its control loses keyboard focus. Tracking the
                // focus name here catches every way out of a field - Enter, Tab, a
                // click on the panel, the sidebar or the close button - so no edit is
                // ever lost.
                TrackFocus();

                // Click outside the panel: step back to the overview, never close dirty.
                if (ev.type == EventType.MouseDown && ev.button == 0 && !_home && !Searching && !panel.Contains(ev.mousePosition))
                {
                    // Any pending field text is committed before the view changes; then capture
                    // and keyboard focus are dropped.
                    if (_focused != null) CommitField(_focused);
                    _home = true;
                    _scroll = 0f;
                    _capture = null;
                    GUIUtility.keyboardControl = 0;
                }
            }
            catch (Exception ex)
            {
                // Any exception closes the panel, so a failing draw does not repeat on every
                // frame.
                Plugin.Warn("The settings panel hit an error and was closed: " + ex);
                Close();
            }
        }

        // Whichever registered text field currently owns keyboard focus, or null.
        static void TrackFocus()
        {
            PanelCard card = null;
            // The focused control name is mapped to its card through ByFieldName. An unknown or
            // empty name means no field has focus.
            string name = GUI.GetNameOfFocusedControl();
            if (!string.IsNullOrEmpty(name)) ByFieldName.TryGetValue(name, out card);
            // While focus stays on the same card, its text remains buffered and uncommitted.
            if (card == _focused) return;
            // Focus moving away commits the previous card before the new one is recorded.
            if (_focused != null) CommitField(_focused);
            _focused = card;
        }

        static void CommitField(PanelCard card)
        {
            string text;
            // Only cards with buffered text commit. The buffer is removed before parsing, so text
            // that does not parse is discarded and the field shows the setting again.
            if (card == null || !FieldText.TryGetValue(card, out text)) return;
            FieldText.Remove(card);
            float n;
            // A comma is accepted as the decimal separator ("1,5" becomes 1.5); int settings
            // round, so "2.6" commits 3.
            if (!float.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out n)) return;
            Commit(card.Setting, card.Setting is IntSetting ? (object)Mathf.RoundToInt(n) : (object)n);
        }

        // Cards lay out differently per panel width, page and language, so every cached
        // size is tagged with this combined stamp and remeasured only when it changes.
        static int LayoutVersion { get { return Cfg.Version * 397 + Translation.Version * 31 + _localVersion; } }

        // ---- header --------------------------------------------------------------
        static void DrawHeader(Rect panel)
        {
            // The subtitle reports the scope: viewer mode, local authority, or a server-held
            // configuration.
            float pad = 20f * _scale;
            string title = Translation.T("panel_title");
            Label(new Rect(panel.x + pad, panel.y + 10f * _scale, panel.width * 0.7f, 32f * _scale), title, _sTitle);
            Vector2 tw = Measure(title, _sTitle);
            Vector2 byv = Measure("by Cynotix", _sBy);
            // The byline sits right of the title, bottom-aligned with it and raised by 3 scaled
            // px.
            Label(new Rect(panel.x + pad + tw.x + 8f * _scale, panel.y + 10f * _scale + tw.y - byv.y - 3f * _scale, byv.x + 4f, byv.y), "by Cynotix", _sBy);
            string sub = _viewer ? Translation.T("panel_sub_view") : ConfigSync.IsAuthority ? Translation.T("panel_sub_local") : Translation.T("panel_sub_server");
            Label(new Rect(panel.x + pad, panel.y + 40f * _scale, panel.width - pad * 2f - 140f * _scale, 22f * _scale), sub, _sSub);
            // Roster role, shown beside the scope line: master and moderator always,
            // admin only on a remote client.
            if (Management.LocalRole == MgRole.Master || Management.LocalRole == MgRole.Moderator || Management.LocalRole == MgRole.Admin && ConfigSync.IsRemoteClient)
            {
                string roleName = Translation.T(Management.LocalRole == MgRole.Master ? "mg_role_master" : Management.LocalRole == MgRole.Admin ? "mg_role_admin" : "mg_role_mod");
                // The role tag is placed after the measured subtitle width, so it follows the
                // subtitle text in any language.
                float shift = Measure(sub, _sSub).x;
                Label(new Rect(panel.x + pad + shift + 12f * _scale, panel.y + 40f * _scale, 220f * _scale, 22f * _scale), "[" + roleName + "]", _sBy);
            }
            float bw = 110f * _scale;
            if (Button(new Rect(panel.xMax - pad - bw, panel.y + 14f * _scale, bw, 30f * _scale), Translation.T("close"), 0, true)) Close();
            // A divider at 64 scaled px, just above where the 66 px header ends.
            Fill(new Rect(panel.x + 2f, panel.y + 64f * _scale, panel.width - 4f, Mathf.Max(1f, _scale)), _texLine);
        }

        // ---- sidebar -------------------------------------------------------------
        static float SidebarHeight()
        {
            // The height must match the drawing pass: 16 px padding, 26 per section label (6 + 20)
            // and 42 per row. Example: 10 pages with 3 section labels give 16 + 78 + 420 = 514,
            // before scaling.
            float h = 16f * _scale;
            var v = View;
            for (int i = 0; i < v.Count; i++) { if (v[i].SectionKey != null) h += 26f * _scale; h += 42f * _scale; }
            return h;
        }

        static void DrawSidebar(Rect sideAbs)
        {
            Fill(sideAbs, _texSide);
            float total = SidebarHeight();
            // The scroll limit is the overflow, or 0 when every row fits.
            float max = Mathf.Max(0f, total - sideAbs.height);
            Event ev = Event.current;
            if (ev.type == EventType.ScrollWheel && sideAbs.Contains(ev.mousePosition))
            {
                // Each wheel step moves 30 scaled px; the event is consumed so the content area
                // does not scroll too.
                _sideScroll += ev.delta.y * 30f * _scale;
                ev.Use();
            }
            _sideScroll = Mathf.Clamp(_sideScroll, 0f, max);

            // The group makes coordinates local to the sidebar, so the mouse checks below compare
            // against local rects.
            GUI.BeginGroup(sideAbs);
            var list = new Rect(0, 0, sideAbs.width, sideAbs.height);
            float rowH = 42f * _scale;
            float y = list.y + 8f * _scale - _sideScroll;
            var v = View;
            for (int i = 0; i < v.Count; i++)
            {
                PanelPage page = v[i];
                // The title and the uppercased section label are measured once per
                // layout. Wrap height included: a longer title can wrap to two lines
                // and must fit its row.
                float textX = list.x + 48f * _scale, textW = list.width - 48f * _scale - 46f * _scale;
                int lv = LayoutVersion;
                // Titles are remeasured only when the layout stamp or the text width changes.
                if (page.SideVersion != lv || page.SideTextW != textW)
                {
                    page.SideVersion = lv;
                    page.SideTextW = textW;
                    page.SideTitle = PageTitle(page);
                    page.SideSection = page.SectionKey != null ? Translation.T(page.SectionKey).ToUpperInvariant() : null;
                    Vector2 tv = Measure(page.SideTitle, _sSide);
                    // A title wraps when its single-line width exceeds the text column; its
                    // wrapped height is capped at one row.
                    page.SideWraps = tv.x > textW;
                    page.SideH = page.SideWraps ? Mathf.Min(rowH, HeightOf(page.SideTitle, _sSideWrap, textW)) : tv.y;
                }
                if (page.SectionKey != null)
                {
                    y += 6f * _scale;
                    Label(new Rect(list.x + 14f * _scale, y, list.width - 20f * _scale, 18f * _scale), page.SideSection, _sSection);
                    y += 20f * _scale;
                }
                var r = new Rect(list.x, y, list.width, rowH);
                // No row is highlighted while the overview is shown.
                bool sel = i == _pageIndex && !_home;
                bool hot = r.Contains(Event.current.mousePosition);
                if (sel)
                {
                    Fill(r, _texSideSel);
                    Fill(new Rect(r.x, r.y, 4f * _scale, r.height), _texGold);
                }
                else if (hot) Fill(r, _texSideHover);
                float iconS = 28f * _scale;
                PageIcon(new Rect(r.x + 12f * _scale, r.y + (rowH - iconS) * 0.5f, iconS, iconS), page);
                if (page.SideWraps) Label(new Rect(textX, r.y + (rowH - page.SideH) * 0.5f, textW, page.SideH), page.SideTitle, sel ? _sSideWrapSel : _sSideWrap);
                else Label(new Rect(textX, r.y + (rowH - page.SideH) * 0.5f, textW, page.SideH + 2f), page.SideTitle, sel ? _sSideSel : _sSide);
                // The ON tag appears only on station or device pages whose Enabled setting
                // currently shows true.
                BoolSetting on = page.Station != null ? page.Station.Enabled : page.Device != null ? page.Device.Enabled : null;
                if (on != null && (bool)ShownBool(on))
                {
                    // Cached per language and scale: measured once, not every repaint.
                    if (_onTagVersion != LayoutVersion || _onTag == null || _onTagScale != _scale)
                    {
                        _onTagVersion = LayoutVersion;
                        _onTagScale = _scale;
                        _onTag = Translation.T("on");
                        _onTagSize = Measure(_onTag, _sOnTag);
                    }
                    string tag = _onTag;
                    Vector2 tagSize = _onTagSize;
                    float tw = tagSize.x + 10f * _scale, th = tagSize.y + 2f * _scale;
                    var tr = new Rect(r.xMax - tw - 8f * _scale, r.y + (rowH - th) * 0.5f, tw, th);
                    Fill(tr, _texOn);
                    Label(new Rect(tr.x + 5f * _scale, tr.y + 1f * _scale, tagSize.x + 2f, tagSize.y), tag, _sOnTag);
                }
                // Clicking the current page does nothing unless a search is active or the overview
                // is shown.
                if (GUI.Button(r, GUIContent.none, _sHit) && (i != _pageIndex || Searching || _home))
                {
                    // Any pending field is committed before the page switch, so that edit is kept.
                    if (_focused != null) CommitField(_focused);
                    if (Searching) ClearSearch();
                    _home = false;
                    _pageIndex = i;
                    _scroll = 0f;
                    _capture = null;
                    GUIUtility.keyboardControl = 0;
                }
                y += rowH;
            }
            if (max > 0f)
            {
                float barW = Mathf.Max(3f, 4f * _scale);
                // The thumb length is the visible fraction of the list, at least 30 scaled px.
                // Example: 400 visible of 800 total gives 200.
                float thumbH = Mathf.Max(30f * _scale, list.height * list.height / total);
                // The thumb travels the free track height in proportion to the scroll position.
                float thumbY = (list.height - thumbH) * (_sideScroll / max);
                Fill(new Rect(list.width - barW - 2f, thumbY, barW, thumbH), _texGold);
            }
            GUI.EndGroup();
        }
    }
}
