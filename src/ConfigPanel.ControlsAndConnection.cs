/*
 * Draws the configuration window's hand-made controls (text boxes, a colour picker, number sliders
 * and a scrollbar) and the connection page with one card per player. Typed text waits in FieldText
 * or ColorTyped and dragged values wait in shared statics (_dragCard/_dragValue, _colorDrag with
 * its HSV, _draggingBar) until a release, Enter or button commits them through Commit, CommitMany
 * or CommitColor. Every control asks GUIUtility.GetControlID on each pass, before it looks at the
 * event, so ids stay aligned from one IMGUI event to the next. The connection functions take a
 * draw flag, so the same walk measures the page height and paints it. Rows and the age text are
 * cached and rebuilt only when the snapshot, the language version or the player count changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    /// <summary>
    /// The whole configuration window: hand-drawn with plain Unity (IMGUI).
    /// </summary>
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        /// <summary>One plain-text box - the seed, the file name, an item id, a filter.</summary>
        private static void DrawText(PanelCard c, Rect control)
        {
            // Cards with a Pick value are drawn by DrawPickControl instead, and no text box is
            // drawn.
            if (c.Pick != 0) { DrawPickControl(c, control); return; }
            // Pending typed text wins. Without it the box shows the setting's effective value if
            // that is a string, and empty text otherwise, passed through FromStored when the card
            // has one.
            if (!FieldText.TryGetValue(c, out var t))
            {
                t = c.Setting != null ? (c.Setting.Effective as string ?? "") : "";
                if (c.FromStored != null) t = c.FromStored(t);
            }

            // The name lets keyboard focus be tracked for this card's box.
            GUI.SetNextControlName(c.FieldName);
            float height = 30f * _scale;
            // The box accepts at most 400 characters.
            var next = GUI.TextField(new Rect(control.x, control.y, control.width, height), t, 400, _sField);
            // Only a real edit is stored, so an untouched box keeps following the setting. The
            // typed text stays in FieldText until something removes it, as SetText and the action
            // buttons do.
            if (!string.Equals(next, t, StringComparison.Ordinal)) FieldText[c] = next;
            if (c.ActionKeys == null || c.OnAction == null) return;

            int n = c.ActionKeys.Length;
            float gap = 6f * _scale;
            // The buttons share the width evenly, with the gaps between them. For example, with a
            // width of 300, a scale of 1 and three keys, w = (300 - 12) / 3 = 96 and the buttons
            // start at x, x+102 and x+204.
            float w = (control.width - gap * (n - 1)) / n;
            for (int i = 0; i < n; i++)
                if (Button(new Rect(control.x + i * (w + gap), control.y + 36f * _scale, w, 30f * _scale),
                           Translation.T(c.ActionKeys[i]), 0, !ReadOnly))
                {
                    // Before the action runs, the pending text is dropped and keyboard focus is
                    // released, so the box rereads the setting on the next pass.
                    FieldText.Remove(c);
                    GUIUtility.keyboardControl = 0;
                    // A failing action is logged as a warning and swallowed, so the rest of the
                    // panel still draws.
                    try { c.OnAction(i); }
                    catch (Exception e) { Plugin.Warn($"Panel button: {e.Message}"); }
                }
        }

        /// <summary>Commit VALUE for a text card and drop whatever was still typed in its box.</summary>
        private static void SetText(PanelCard c, string value)
        {
            // A null card or a card without a setting is ignored. A null value is committed as an
            // empty string.
            if (c == null || c.Setting == null) return;
            FieldText.Remove(c);
            Commit(c.Setting, value ?? "");
        }

        /// <summary>The card's colour from its three channel settings, always opaque.</summary>
        private static Color32 CurrentColor(PanelCard c)
        {
            // Each channel is rounded and clamped to a byte: 127.6 gives 128, 300 gives 255 and -4
            // gives 0.
            return new Color32(
                (byte)Mathf.Clamp(Mathf.RoundToInt(NumberOf(c.Rgb[0].Effective)), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(NumberOf(c.Rgb[1].Effective)), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(NumberOf(c.Rgb[2].Effective)), 0, 255), 255);
        }

        /// <summary>
        /// The same conversion as CurrentColor, read from the default values instead of the
        /// effective ones.
        /// </summary>
        private static Color32 DefaultColor(PanelCard c)
        {
            return new Color32(
                (byte)Mathf.Clamp(Mathf.RoundToInt(NumberOf(c.Rgb[0].Default)), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(NumberOf(c.Rgb[1].Default)), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(NumberOf(c.Rgb[2].Default)), 0, 255), 255);
        }

        /// <summary>
        /// Produces upper-case hex without alpha: (255, 128, 0) gives "#FF8000".
        /// </summary>
        private static string Hex(Color32 c)
        {
            return "#" + c.r.ToString("X2", CultureInfo.InvariantCulture)
                 + c.g.ToString("X2", CultureInfo.InvariantCulture)
                 + c.b.ToString("X2", CultureInfo.InvariantCulture);
        }

        /// <summary>Only the channels that actually moved are committed; a single change on
        /// its own, several together in one step.</summary>
        private static void CommitColor(PanelCard c, Color32 col)
        {
            // ColorChanges is a shared scratch list, so it is cleared before use and again
            // afterwards.
            ColorChanges.Clear();
            int[] v = { col.r, col.g, col.b };
            // A channel is committed only if its rounded effective value differs. For example,
            // with effective (10, 20, 30) and a new colour (10, 25, 30), only green goes through
            // Commit.
            for (int i = 0; i < 3; i++)
                if (Mathf.RoundToInt(NumberOf(c.Rgb[i].Effective)) != v[i])
                    ColorChanges.Add(new KeyValuePair<Setting, object>(c.Rgb[i], v[i]));

            // Several changes go to CommitMany as a copy, because the scratch list is cleared
            // right after.
            if (ColorChanges.Count == 1) Commit(ColorChanges[0].Key, ColorChanges[0].Value);
            else if (ColorChanges.Count > 1) CommitMany(new List<KeyValuePair<Setting, object>>(ColorChanges));
            ColorChanges.Clear();
        }

        /// <summary>The textures the colour picker paints with - drawn once, on demand.</summary>
        private static void ColorTextures()
        {
            // All three textures are created together, so _wheelTex alone shows whether they
            // exist.
            if (_wheelTex != null) return;

            _wheelTex = new Texture2D(192, 192, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            var wp = new Color32[192 * 192];
            // 95.5 is the midpoint of pixel indices 0 to 191, so dx and dy run from about -1 to 1
            // across the texture.
            const float centre = 95.5f;
            for (int j = 0; j < 192; j++)
                for (int i = 0; i < 192; i++)
                {
                    float dx = (i - centre) / centre, dy = (j - centre) / centre;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Atan2 gives -π to π, so the hue comes out as -0.5 to 0.5 and negatives are
                    // wrapped into 0 to 1. Unity pixel arrays start at the bottom row, so a
                    // positive dy is upward and hue 0 points right. This matches the y flip in
                    // PickColor.
                    float hue = Mathf.Atan2(dy, dx) / (2f * Mathf.PI);
                    if (hue < 0f) hue += 1f;
                    // Saturation is the distance from the centre, and value is always full. The
                    // wheel is darkened when drawn instead.
                    Color col = Color.HSVToRGB(hue, Mathf.Clamp01(d), 1f);
                    // The alpha is opaque inside the circle and falls to 0 within about one pixel
                    // outside it. At d = 1 it is exactly 0.5.
                    col.a = Mathf.Clamp01((1f - d) * centre * 0.9f + 0.5f);
                    wp[j * 192 + i] = col;
                }
            _wheelTex.SetPixels32(wp);
            // Uploads without mipmaps and drops the CPU-side copy, which is why the textures are
            // filled only once.
            _wheelTex.Apply(false, true);

            _rampTex = new Texture2D(128, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp };
            var rp = new Color32[128];
            // A grey ramp from 0 to 255 over 128 pixels: i = 64 gives 64*255/127 = 128 and i = 127
            // gives 255.
            for (int i = 0; i < 128; i++) { byte g = (byte)(i * 255 / 127); rp[i] = new Color32(g, g, g, 255); }
            _rampTex.SetPixels32(rp);
            _rampTex.Apply(false, true);

            _ringTex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            var rg = new Color32[1024];
            const float rc = 15.5f;
            for (int j = 0; j < 32; j++)
                for (int i = 0; i < 32; i++)
                {
                    float r = Mathf.Sqrt((i - rc) * (i - rc) + (j - rc) * (j - rc));
                    // Two soft bands around the centre, one at radius 10.5 and one at 13.5.
                    // Whichever is stronger sets the colour: white for the 10.5 band, black for
                    // the 13.5 band. At r = 10.5 the pixel is opaque white, at r = 13.5 opaque
                    // black, and at r = 12 white with alpha 0.7.
                    float outer = Mathf.Clamp01(2.2f - Mathf.Abs(r - 10.5f));
                    float inner = Mathf.Clamp01(1.6f - Mathf.Abs(r - 13.5f));
                    byte edge = (byte)(outer >= inner ? 255 : 0);
                    rg[j * 32 + i] = new Color32(edge, edge, edge, (byte)(Mathf.Max(outer, inner) * 255f));
                }
            _ringTex.SetPixels32(rg);
            _ringTex.Apply(false, true);
        }

        /// <summary>The colour picker: a hue wheel, a brightness ramp, the current colour and
        /// one text box per channel. Picking back and forth is immediate; an entry is a setting
        /// like any other and goes through the undo stack.</summary>
        private static void DrawColor(PanelCard c, Rect r)
        {
            // A card without RGB settings draws nothing.
            if (c.Rgb == null) return;
            ColorTextures();

            Color32 baseline = CurrentColor(c);
            float h, s, v;
            // During this card's drag the HSV kept in statics is used rather than recomputed from
            // the stored bytes. The settings do not change until release, and hue and saturation
            // survive a drag down to black, where RGB loses them.
            if (ReferenceEquals(_colorDrag, c)) { h = _colorH; s = _colorS; v = _colorV; }
            else Color.RGBToHSV(baseline, out h, out s, out v);

            float sc = _scale, size = 150f * sc;
            var wheel = new Rect(r.x, r.y, size, size);
            var value = new Rect(r.x, wheel.yMax + 14f * sc, size, 16f * sc);
            bool live = GUI.enabled && !ReadOnly;

            Event e = Event.current;
            // The id is taken on every pass, whatever the event, so it matches between the mouse
            // events and the repaint.
            int drag = GUIUtility.GetControlID(FocusType.Passive);
            Vector2 mp = e.mousePosition;
            float rad = size * 0.5f;
            Vector2 centre = wheel.center;

            switch (e.GetTypeForControl(drag))
            {
                case EventType.MouseDown:
                    if (live && e.button == 0)
                    {
                        // The wheel circle is tested first. 1 means the wheel, 2 means the
                        // brightness ramp, 0 means neither.
                        int hit = (mp - centre).sqrMagnitude <= rad * rad ? 1
                                : value.Contains(mp) ? 2 : 0;
                        if (hit != 0)
                        {
                            _colorDrag = c; _colorPart = hit; _colorH = h; _colorS = s; _colorV = v;
                            if (_colorV < 0.02f && hit == 1) _colorV = 1f; // hue has nothing to say down there
                            PickColor(mp, centre, rad, value);
                            // Holding hotControl routes the drag and release to this id even when
                            // the pointer leaves the picker.
                            GUIUtility.hotControl = drag;
                            GUIUtility.keyboardControl = 0;
                            e.Use();
                        }
                    }
                    break;
                case EventType.MouseDrag:
                    // Both the id and the card must match, so only the picker that started the
                    // drag follows it.
                    if (GUIUtility.hotControl == drag && ReferenceEquals(_colorDrag, c))
                    { PickColor(mp, centre, rad, value); e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == drag)
                    {
                        GUIUtility.hotControl = 0;
                        // The colour is committed only on release. Channel text typed but not yet
                        // applied is discarded, and CommitColor commits only the channels that
                        // really moved.
                        if (ReferenceEquals(_colorDrag, c))
                        {
                            Color fin = Color.HSVToRGB(_colorH, _colorS, _colorV);
                            _colorDrag = null;
                            ColorTyped.Clear();
                            CommitColor(c, fin);
                        }
                        // The mouse-up is consumed whenever this id held the mouse, even if
                        // another card owns the drag state.
                        e.Use();
                    }
                    break;
            }

            // Read again because this pass's MouseDown or MouseDrag may have just changed the
            // statics.
            if (ReferenceEquals(_colorDrag, c)) { h = _colorH; s = _colorS; v = _colorV; }
            Color now = Color.HSVToRGB(h, s, v);
            var oldGui = GUI.color;

            if (e.type == EventType.Repaint)
            {
                // draggable: the indicators show the colour as it is, not as it was opened.
                float a0 = oldGui.a * (live ? 1f : 0.6f);
                // The wheel is darkened by the current value, with a floor of 0.08 so it stays
                // visible at black. A picker that is not live draws at 60% alpha.
                GUI.color = new Color(Mathf.Max(v, 0.08f), Mathf.Max(v, 0.08f), Mathf.Max(v, 0.08f), a0);
                GUI.DrawTexture(wheel, _wheelTex);
                float ang = h * Mathf.PI * 2f;
                // GUI y grows downward, so the sine is negated. For example, h = 0.25 puts the
                // ring straight above the centre, s*rad away.
                Vector2 p = centre + new Vector2(Mathf.Cos(ang), -Mathf.Sin(ang)) * s * rad; // 0 hue on the right
                float ind = 18f * sc;
                GUI.color = new Color(1f, 1f, 1f, a0);
                GUI.DrawTexture(new Rect(p.x - ind * 0.5f, p.y - ind * 0.5f, ind, ind), _ringTex);

                // The grey ramp is tinted with the full-brightness colour, so it runs from black
                // to that hue. Its ring sits at v times the ramp width.
                Color vv = Color.HSVToRGB(h, s, 1f);
                GUI.color = new Color(vv.r, vv.g, vv.b, a0);
                GUI.DrawTexture(value, _rampTex);
                GUI.color = new Color(1f, 1f, 1f, a0);
                GUI.DrawTexture(new Rect(value.x + value.width * v - ind * 0.5f, value.center.y - ind * 0.5f, ind, ind), _ringTex);
                GUI.color = oldGui;
            }

            float sx = wheel.xMax + 18f * sc;
            // The swatch and the boxes fill the space from the right of the wheel to the card's
            // right edge.
            float sw = r.xMax - sx;
            var swatch = new Rect(sx, r.y, sw, 44f * sc);
            if (e.type == EventType.Repaint)
            {
                GUI.color = new Color(now.r, now.g, now.b, oldGui.a);
                GUI.DrawTexture(swatch, Texture2D.whiteTexture);
                GUI.color = oldGui;
                Frame(swatch, 1f, _texLine);
            }

            var use = (Color32)now;
            // The four box strings are rebuilt only when the shown colour's bytes differ from the
            // last ones built. ColorValues and _valuesFor are static, so they follow whichever
            // picker drew last.
            if (ColorValues[0] == null || use.r != _valuesFor.r || use.g != _valuesFor.g || use.b != _valuesFor.b)
            {
                _valuesFor = use;
                ColorValues[0] = Hex(use);
                ColorValues[1] = use.r.ToString(CultureInfo.InvariantCulture);
                ColorValues[2] = use.g.ToString(CultureInfo.InvariantCulture);
                ColorValues[3] = use.b.ToString(CultureInfo.InvariantCulture);
            }
            var vals = ColorValues;
            string focused = QolUi.FocusName();
            // Enter in any colour box applies that box at once and drops focus.
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                && Array.IndexOf(ColorFields, focused) >= 0)
            { ApplyTyped(c, focused, use); GUIUtility.keyboardControl = 0; e.Use(); }
            // A box with pending text that has lost focus is applied. Only one box is applied per
            // pass; others wait for later passes.
            for (int i = 0; i < ColorFields.Length; i++)
                if (ColorTyped.ContainsKey(ColorFields[i]) && focused != ColorFields[i])
                { ApplyTyped(c, ColorFields[i], use); break; }

            float lh = 28f * sc;
            float ty = swatch.yMax + 10f * sc;
            for (int i = 0; i < ColorFields.Length; i++)
            {
                Label(new Rect(sx, ty + 5f * sc, 22f * sc, lh), ColorLetters[i], _sSmall);
                // Pending typed text is shown in preference to the computed value.
                if (!ColorTyped.TryGetValue(ColorFields[i], out var t)) t = vals[i];
                GUI.SetNextControlName(ColorFields[i]);
                bool was = GUI.enabled; GUI.enabled = live;
                // The hex box takes 7 characters ('#' plus six digits); the channel boxes take 3.
                var tn = GUI.TextField(new Rect(sx + 22f * sc, ty, sw - 22f * sc, lh), t, i == 0 ? 7 : 3, _sField);
                GUI.enabled = was;
                // Only a real edit is kept, so an untouched box keeps following the colour.
                if (!string.Equals(tn, t, StringComparison.Ordinal)) ColorTyped[ColorFields[i]] = tn;
                ty += lh + 6f * sc;
            }
        }

        private static void PickColor(Vector2 mp, Vector2 centre, float rad, Rect vr)
        {
            // _colorPart 1 means the wheel is being dragged; otherwise the ramp is.
            if (_colorPart == 1)
            {
                // The offset is scaled by the radius, so the rim has length 1. A pointer 30 px
                // right of the centre with rad = 75 gives hue 0 and saturation 0.4.
                var d = (mp - centre) / rad;
                d.y = -d.y; // GUI y is upside down
                float hue = Mathf.Atan2(d.y, d.x) / (2f * Mathf.PI);
                if (hue < 0f) hue += 1f;
                _colorH = hue;
                // Clamping lets a drag outside the wheel still set the hue, at full saturation.
                _colorS = Mathf.Clamp01(d.magnitude);
            }
            else _colorV = Mathf.Clamp01((mp.x - vr.x) / vr.width);
        }

        /// <summary>Commit one channel box as typed - '#RRGGBB' in the hex box, a byte
        /// anywhere else. The others keep their values whatever was left in them.</summary>
        private static void ApplyTyped(PanelCard c, string field, Color32 now)
        {
            // A box with no pending text applies nothing.
            if (!ColorTyped.TryGetValue(field, out var t)) return;
            // The text is removed before parsing, so invalid input is simply dropped and the box
            // falls back to the current colour.
            ColorTyped.Remove(field);
            t = (t ?? "").Trim();

            // Starts from the shown colour, so the channels not being edited keep their bytes.
            var col = now;
            if (field == ColorFields[0])
            {
                if (t.StartsWith("#")) t = t.Substring(1);
                // Only exactly six hex digits are accepted, with an optional leading '#'.
                // "#ff8000" gives (255, 128, 0); "fff" is ignored.
                if (t.Length != 6 || !int.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int hex)) return;
                col = new Color32((byte)((hex >> 16) & 255), (byte)((hex >> 8) & 255), (byte)(hex & 255), 255);
            }
            else
            {
                // Text that is not an integer is ignored. Numbers are clamped to a byte, so "300"
                // gives 255 and "-5" gives 0.
                if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)) return;
                byte b = (byte)Mathf.Clamp(v, 0, 255);
                if (field == ColorFields[1]) col.r = b;
                else if (field == ColorFields[2]) col.g = b;
                else col.b = b;
            }
            // Goes through CommitColor, so input that changes nothing commits nothing.
            CommitColor(c, col);
        }

        /// <summary>A continuous slider with the number in a box beside it and its unit behind that.</summary>
        private static void DrawNumber(PanelCard c, Rect control)
        {
            var st = c.Setting;
            // IntSetting values are committed as int, and all others as float.
            bool whole = st is IntSetting;
            float min = st.MinValue, max = st.MaxValue;
            float value = NumberOf(st.Effective);
            // While this card is being dragged, the uncommitted drag value is shown instead of the
            // stored one.
            float v = ReferenceEquals(_dragCard, c) ? _dragValue : value;
            string unit = c.Unit;
            float numW = 76f * _scale, unitW = c.UnitW;
            float h = 28f * _scale;
            // The bar leaves room for the number box, the unit and the 8 px and 4 px gaps (12 in
            // all, scaled).
            var bar = new Rect(control.x, control.y, control.width - numW - unitW - 12f * _scale, h);

            bool released;
            float dragged = Slider(bar, v, min, max, out released);
            // Reacts to any movement of the knob and also to a release without movement.
            if (!Mathf.Approximately(dragged, v) || released)
            {
                // The dragged value is snapped to a whole number and kept in range: 3.6 becomes 4,
                // for float settings too.
                float q = Mathf.Round(dragged); q = Mathf.Clamp(q, min, max);
                // Pending typed text is dropped so the box follows the knob.
                _dragCard = c; _dragValue = q; FieldText.Remove(c);
                if (released)
                {
                    _dragCard = null;
                    // The commit happens only on release, after the drag state is cleared.
                    if (whole) Commit(st, Mathf.RoundToInt(q)); else Commit(st, q);
                }
            }

            var r = new Rect(bar.xMax + 8f * _scale, control.y, numW, h);
            if (!FieldText.TryGetValue(c, out var t))
            {
                // The formatted text is cached on the card and rebuilt only when the shown value
                // changes.
                if (c.NumText == null || c.NumShown != v) { c.NumShown = v; c.NumText = FormatNumber(st, v); }
                t = c.NumText;
            }
            GUI.SetNextControlName(c.FieldName);
            var tn = GUI.TextField(r, t, 8, _sField);
            if (!string.Equals(tn, t, StringComparison.Ordinal)) FieldText[c] = tn;

            // The unit label is drawn only when the card reserves width for it.
            if (unitW > 0f) Label(new Rect(r.xMax + 4f * _scale, control.y + 5f * _scale, unitW, h), unit, _sSmall);

            // A zero in a number box reads as switched off; say so once, under the box.
            if (Mathf.Approximately(v, 0f) && c.ZeroKey != null)
                Label(new Rect(control.x, control.y + h + 2f * _scale, control.width, 18f * _scale), ZeroShort(), _sBadge);
        }

        /// <summary>A draggable track with a knob - IMGUI ships only a thin trough, so draw our own.</summary>
        private static float Slider(Rect rect, float value, float min, float max, out bool released)
        {
            released = false;
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            // With a span of zero or less, clicks and drags are ignored and the knob is drawn at
            // the left.
            float span = max - min;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    // A click jumps the value to the pointer. With a width of 200, a range of 0 to
                    // 100 and a click 50 px in, the value is 25.
                    if (GUI.enabled && e.button == 0 && rect.Contains(e.mousePosition) && span > 0f)
                    {
                        GUIUtility.hotControl = id;
                        GUIUtility.keyboardControl = 0;
                        value = min + Mathf.Clamp01((e.mousePosition.x - rect.x) / rect.width) * span;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id && span > 0f)
                    {
                        value = min + Mathf.Clamp01((e.mousePosition.x - rect.x) / rect.width) * span;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    // released is reported only for the mouse-up of the drag this control owns.
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        released = true;
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    float f = span > 0f ? Mathf.Clamp01((value - min) / span) : 0f;
                    float th = Mathf.Max(3f, 6f * _scale);
                    var trough = new Rect(rect.x, rect.y + (rect.height - th) * 0.5f, rect.width, th);
                    var oldColor = GUI.color;
                    // A disabled slider draws at 45% of the current alpha.
                    if (!GUI.enabled) GUI.color = new Color(oldColor.r, oldColor.g, oldColor.b, oldColor.a * 0.45f);
                    GUI.DrawTexture(trough, _texTrack);
                    GUI.DrawTexture(new Rect(trough.x, trough.y, trough.width * f, trough.height), _texFill);
                    float kw = Mathf.Max(6f, 12f * _scale), kh = rect.height * 0.75f;
                    // The knob is highlighted while held or while a live slider is under the
                    // pointer.
                    bool hot = GUIUtility.hotControl == id || (GUI.enabled && rect.Contains(e.mousePosition));
                    GUI.DrawTexture(new Rect(trough.x + trough.width * f - kw * 0.5f, rect.y + (rect.height - kh) * 0.5f, kw, kh), hot ? _texKnobHot : _texKnob);
                    GUI.color = oldColor;
                    break;
            }
            // On any other event the value comes back unchanged.
            return value;
        }

        private static void ScrollBar(Rect view, float barW, float maxScroll)
        {
            // Without anything to scroll, neither the track nor the knob is drawn.
            if (maxScroll <= 0f) return;
            var track = new Rect(view.xMax - barW, view.y, barW, view.height);
            // The knob height is the visible share of the content, at least 30 scaled px. A 400 px
            // view of 1000 px of content gives 160.
            float knobH = Mathf.Max(30f * _scale, view.height * (view.height / _contentHeight));
            float knobY = track.y + (track.height - knobH) * (_scroll / maxScroll);
            var knob = new Rect(track.x, knobY, barW, knobH);
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 && track.Contains(e.mousePosition))
            {
                _draggingBar = true;
                // Grabbing the knob keeps the grab offset; a click elsewhere on the track centres
                // the knob on the pointer.
                _thumbGrab = knob.Contains(e.mousePosition) ? e.mousePosition.y - knobY : knobH * 0.5f;
            }
            // MouseDown is included so a click on the track scrolls at once.
            if (_draggingBar && (e.type == EventType.MouseDrag || e.type == EventType.MouseDown))
            {
                // Max(1, ...) avoids dividing by zero when the knob fills the whole track.
                _scroll = Mathf.Clamp01((e.mousePosition.y - _thumbGrab - track.y) / Mathf.Max(1f, track.height - knobH)) * maxScroll;
                e.Use();
            }
            // Any mouse-up ends the drag, wherever the pointer is.
            if (e.type == EventType.MouseUp) _draggingBar = false;
            Fill(track, _texTrack);
            Fill(knob, _draggingBar ? _texKnobHot : _texFill);
        }

        /// <summary>
        /// The connection page: the network settings, with a custom body showing the
        /// connection health.
        /// </summary>
        private static void BuildConnectionPages()
        {
            var cn = AddPage("sv_connection", "page_connection", "page_connection_intro", "Chain", true, null, null);
            cn.Custom = CnPage;
            Toggle(cn, Cfg.NetCapacity);
            Toggle(cn, Cfg.NetCompress);
            Toggle(cn, Cfg.NetMonsters);
            Number(cn, Cfg.NetTimeout);
            Toggle(cn, Cfg.PlayerLimitEnabled);
            // The player limit number is marked as having no effect while the limit toggle is
            // shown off.
            Number(cn, Cfg.PlayerLimit).NoEffect = () => !ShownBool(Cfg.PlayerLimitEnabled);
        }

        /// <summary>The info box follows the live connection, so the header is rebuilt on
        /// every resolve.</summary>
        private static void ResolveConnectionPage(PanelPage page)
        {
            page.BoxText = ConnectionInfo.TopText();
            page.HeaderVersion = -1;
        }

        /// <summary>The page body: the player list while in a session, then the notes for the
        /// network backend in use. With DRAW off it only measures; both passes walk the same lines.</summary>
        private static float DrawConnection(Rect r, bool draw)
        {
            float y = r.y;
            ConnectionInfo.Backend b = ConnectionInfo.CurrentBackend();
            // The player list appears only while a network backend is in use.
            if (b != ConnectionInfo.Backend.None) y = DrawConnectionPlayers(r, y, draw);

            if (b == ConnectionInfo.Backend.Steamworks)
            {
                y = MgTitle(r, y, Translation.T("cn_steam_title"), draw);
                y = MgText(r, y, Translation.T("cn_steam_text"), _sIntro, draw);
            }
            else if (b == ConnectionInfo.Backend.PlayFab)
            {
                y = MgTitle(r, y, Translation.T("cn_playfab_title"), draw);
                y = MgText(r, y, Translation.T("cn_playfab_text"), _sIntro, draw);

                y = MgTitle(r, y, Translation.T("cn_reco_title"), draw);
                y = MgWarn(r, y, Translation.T("cn_reco_text") + "\n\n" + Translation.T("cn_reco_warn"), draw);
            }
            else y = MgText(r, y + 8f * _scale, Translation.T("cn_no_session"), _sMeta, draw);
            // Returns the height used, plus a 12 px scaled bottom margin.
            return y - r.y + 12f * _scale;
        }

        /// <summary>Every player on the server: a refresh button, the age of the latest
        /// snapshot, then one card per player and a legend.</summary>
        private static float DrawConnectionPlayers(Rect r, float y, bool draw)
        {
            float sc = _scale;
            // Watch is called only on drawing passes, never while measuring; the refresh button
            // calls Watch(true).
            if (draw) ConnectionStats.Watch(false);
            y = MgTitle(r, y, Translation.T("cn_players_title"), draw);

            bool fresh = ConnectionStats.IsFresh();
            CnSnapshot d = ConnectionStats.Latest;
            float bh = 30f * sc;
            if (draw)
            {
                // The button and age label are drawn only in the draw pass, but their height is
                // added in both passes so the measure matches the paint.
                if (Button(new Rect(r.x, y, 150f * sc, bh), Translation.T("cn_refresh"), ButtonKind.Plain, true))
                    ConnectionStats.Watch(true);
                if (fresh) Label(new Rect(r.x + 162f * sc, y + 6f * sc, r.width - 162f * sc, 22f * sc), ConnectionAgeText(d), _sMeta);
            }
            y += bh + 8f * sc;

            // Three states: nothing received yet, nobody there, or one row per player.
            if (!fresh) return MgText(r, y, Translation.T("cn_players_wait"), _sMeta, draw);
            if (d.Players.Count == 0) return MgText(r, y, Translation.T("cn_players_none"), _sMeta, draw);

            EnsureConnectionRows(d);
            for (int i = 0; i < _cnRows.Count; i++) y = DrawConnectionRow(r, y, _cnRows[i], draw);
            return MgText(r, y, Translation.T("cn_players_legend"), _sMeta, draw);
        }

        /// <summary>One card per player: name, band, a score bar, the measured values, and
        /// the send limits.</summary>
        private static float DrawConnectionRow(Rect r, float y, CnRow row, bool draw)
        {
            float sc = _scale, h = 66f * sc;
            // The card is painted only on Repaint, but its height is returned on every call, which
            // keeps measuring and layout stable.
            if (draw && Event.current.type == EventType.Repaint)
            {
                var cr = new Rect(r.x, y, r.width, h);
                Fill(cr, _texCard); Frame(cr, 1f, _texLine);
                // A 6 px strip on the left in the score's colour step, or grey when the score is
                // unknown.
                Fill(new Rect(cr.x, cr.y, 6f * sc, cr.height), CnTexture(row.Tex));

                // The score bar is at most 200 scaled px or 30% of the card, whichever is smaller.
                float bw = Mathf.Min(200f * sc, cr.width * 0.3f);
                var br = new Rect(cr.xMax - bw - 14f * sc, cr.y + 12f * sc, bw, 8f * sc);
                Fill(br, _texTrack);
                // An unknown score (Tex -1) leaves the bar as an empty track.
                if (row.Tex >= 0) Fill(new Rect(br.x, br.y, br.width * row.Score, br.height), CnTexture(row.Tex));

                float tx = cr.x + 18f * sc;
                // The name is capped at 45% of the card. The band tag gets the space between the
                // name and the bar, never a negative width.
                float nw = Mathf.Min(Measure(row.Name, _sName).x + 2f, cr.width * 0.45f);
                Label(new Rect(tx, cr.y + 4f * sc, nw, 22f * sc), row.Name, _sName);
                Label(new Rect(tx + nw + 10f * sc, cr.y + 7f * sc, Mathf.Max(0f, br.x - (tx + nw + 18f * sc)), 20f * sc), row.Tag, _sDesc);
                Label(new Rect(tx, cr.y + 27f * sc, cr.width - 32f * sc, 18f * sc), row.Metrics, _sKey);
                Label(new Rect(tx, cr.y + 45f * sc, cr.width - 32f * sc, 18f * sc), row.Limit, _sKey);
            }
            return y + h + 4f * sc;
        }

        /// <summary>Rebuild the rows only when the snapshot or the language changed.</summary>
        private static void EnsureConnectionRows(CnSnapshot d)
        {
            // The snapshot is compared by reference, so a new snapshot object rebuilds the rows
            // even when its contents are the same.
            if (ReferenceEquals(_cnBuiltFor, d) && _cnBuiltLang == Translation.Version) return;
            _cnBuiltFor = d; _cnBuiltLang = Translation.Version;
            _cnRows.Clear();

            for (int i = 0; i < d.Players.Count; i++)
            {
                CnPlayer p = d.Players[i];
                var row = new CnRow();
                // '<' is swapped out so a player name cannot open rich-text tags; the band tag
                // itself uses color markup.
                row.Name = string.IsNullOrEmpty(p.Name) ? "?" : p.Name.Replace('<', '‹');
                row.Score = Mathf.Clamp01(p.Score);
                // The colour step is the clamped score times 20: 0.63 gives 13. A negative score
                // gives -1, which is drawn grey.
                row.Tex = p.Score < 0f ? -1 : Mathf.RoundToInt(row.Score * 20f);
                string band = Translation.T(p.Band < 0 ? "cn_band_none" : "cn_band_" + p.Band);
                row.Tag = p.Band < 0 ? "<color=#A8A8A8>" + band + "</color>"
                                     : "<color=#" + ConnectionStats.Hex(ConnectionStats.ColorOf(row.Score)) + ">" + band + "</color>";
                // The performance part is added only when Perf is not negative, shown as a
                // percent: 0.85 gives 85.
                string perf = p.Perf >= 0f ? "   ·   " + Translation.T("cn_p_perf", p.Fps, Mathf.RoundToInt(p.Perf * 100f)) : "";

                // The host row shows no network measures and no send limit.
                if (p.IsHost)
                {
                    row.Metrics = Translation.T("cn_p_host") + perf;
                    row.Limit = "";
                    _cnRows.Add(row); continue;
                }

                // A ping of zero or less shows "-"; so does a negative Quality.
                string ping = p.PingMs > 0 ? p.PingMs + " ms" : "-";
                string eff = p.Quality >= 0f ? Mathf.RoundToInt(p.Quality * 100f) + " %" : "-";
                string stall = p.Stall.ToString("0.0", CultureInfo.InvariantCulture) + " s";
                // The queue is shown in KB with at most one decimal: 1536 bytes gives "1.5 KB" and
                // 2048 gives "2 KB".
                string qKb = (p.QueueBytes / 1024f).ToString("0.#", CultureInfo.InvariantCulture) + " KB";
                row.Metrics = Translation.T("cn_p_metrics", ping, eff, stall, qKb) + perf;

                if (p.MaxKb <= 0) row.Limit = Translation.T("cn_p_limit_na");
                else
                {
                    // Shows "64" when both ends are equal and "32-64" otherwise.
                    string lim = p.MinKb == p.MaxKb ? p.MaxKb.ToString() : p.MinKb + "-" + p.MaxKb;
                    // A LimitState outside 0 to 3 is treated as 0, so the key is always one of
                    // cn_p_limit0 to cn_p_limit3.
                    int s = p.LimitState < 0 || p.LimitState > 3 ? 0 : p.LimitState;
                    row.Limit = Translation.T("cn_p_limit" + s, lim) + "   |   " + Translation.T("cn_p_out", p.OutKb);
                }
                _cnRows.Add(row);
            }
        }

        /// <summary>Cached; rebuilt only when the age in whole seconds, the language or the
        /// player count changes.</summary>
        private static string ConnectionAgeText(CnSnapshot d)
        {
            // Whole seconds since the snapshot arrived, truncated and never negative: 12.9 s gives
            // 12.
            int age = Mathf.Max(0, (int)(Time.unscaledTime - d.ReceivedAt));
            if (age != _cnAgeShown || _cnAgeLang != Translation.Version || _cnAgeCount != d.Players.Count)
            {
                _cnAgeShown = age; _cnAgeLang = Translation.Version; _cnAgeCount = d.Players.Count;
                _cnAgeText = Translation.T("cn_players_age", age, d.Players.Count);
            }
            return _cnAgeText;
        }

        /// <summary>One solid texture per colour step, drawn once and reused: 21 steps across
        /// the 0-1 range, grey for an unknown score.</summary>
        private static Texture2D CnTexture(int index)
        {
            if (index < 0) return _texGrey;
            // Indexes above 20 are clamped, and each texture is created the first time its step is
            // needed.
            if (index > 20) index = 20;
            if (_cnTex == null) _cnTex = new Texture2D[21];
            // Step i has the colour for score i/20: index 13 uses 0.65.
            if (_cnTex[index] == null) _cnTex[index] = Solid(ConnectionStats.ColorOf(index / 20f));
            return _cnTex[index];
        }
    }
}
