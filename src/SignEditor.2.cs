/*
 * Runs an IMGUI editor for one sign's text and style, with all state held in static fields, so
 * only one sign is edited at a time. Open reads the stored text and look from the sign's ZDO and
 * claims the shared modal flag. OnGui, called for each GUI event, draws the window, edits the
 * working look and sends a cloned preview to the SignStyle when something changed. Close ends the
 * preview and, only when saving, first truncates the text, checks ward access and writes look and
 * text. Typing reports whether the text field had keyboard focus at the end of the last OnGui.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Sign editor for the local player.
    ///
    /// The sign is previewed through SignStyle.Preview (client side). Text and look are written
    /// only on Save. Cancel, Escape, distance and death close the editor without writing.
    /// </summary>
    internal static class SignEditor
    {
        /// <summary>
        /// Null means closed; a destroyed component still referenced here compares equal to null
        /// under Unity, which OnGui uses to tell the two cases apart.
        /// </summary>
        private static SignStyle _target;
        /// <summary>
        /// Working copy of the style; edits reach the sign only through Preview or Save.
        /// </summary>
        private static SignLook _look;
        private static string _text = "";
        private static int _colorTab;
        /// <summary>
        /// True only when this editor set QolUi.Modal, so Close clears the flag only if it claimed
        /// it, and Open may run again while it holds it.
        /// </summary>
        private static bool _ownsModal;
        /// <summary>
        /// Frame of opening and whether focus was given, used to delay focusing the text field.
        /// </summary>
        private static int _openFrame;
        private static bool _focused;
        private const string TextControl = "sg_text";
        /// <summary>
        /// ZDO key under which Save writes the serialized look.
        /// </summary>
        private const string LookKey = "Cynotix.UQ.SignLook";
        /// <summary>
        /// Bit flags read and written through SignLook.Has and Set.
        /// </summary>
        private const int FlagBold = 1;
        private const int FlagItalic = 2;
        private const int FlagUnderline = 4;
        private const int FlagUpper = 8;
        private const int FlagHidden = 16;
        /// <summary>
        /// Serialized look stored by Copy for Paste; being static and never cleared, it persists
        /// across editor sessions.
        /// </summary>
        private static string _clipboard;

        internal static bool Typing;

        internal static bool IsOpen { get { return _target != null; } }

        /// <summary>Opens the editor for a sign; false when it cannot be opened.</summary>
        internal static bool Open(Sign sign)
        {
            if (sign == null || Player.m_localPlayer == null || ConfigPanel.IsOpen) return false;
            // Another panel holds the modal flag; opening is refused unless this editor claimed
            // it.
            if (QolUi.Modal && !_ownsModal) return false;

            var st = sign.GetComponent<SignStyle>();
            if (st == null || st.View == null || !st.View.IsValid()) return false;

            // Moving to a different sign discards unsaved edits on the previous one and ends its
            // preview.
            if (_target != null && _target != st) Close(false);

            _target = st;
            // GetString falls back to the default text, and text equal to the default is then
            // shown as an empty field.
            _text = st.View.GetZDO().GetString(ZDOVars.s_text, sign.m_defaultText ?? "") ?? "";
            if (_text == sign.m_defaultText) _text = "";
            SignLook fromZdo = SignLook.Parse(st.Saved());
            // When Parse yields null, editing starts from a fresh SignLook.
            _look = fromZdo != null ? fromZdo : new SignLook();
            _colorTab = 0;
            _openFrame = Time.frameCount;
            _focused = false;
            SignStyles.ForgetReveal();
            QolUi.Modal = true;
            _ownsModal = true;
            return true;
        }

        private static void Close(bool save)
        {
            // The target is taken and cleared first, so the editor counts as closed even when Save
            // returns early.
            SignStyle st = _target;
            _target = null;
            Typing = false;
            // Reset so GUI.GetNameOfFocusedControl() cannot read a stale focus id against a
            // control name that only exists while the editor is open.
            GUIUtility.keyboardControl = 0;
            if (_ownsModal) { QolUi.Modal = false; _ownsModal = false; }
            if (st == null) return;

            // Cancelling only ends the preview and leaves the ZDO untouched.
            if (save) Save(st);
            st.EndPreview();
        }

        private static int CharLimit(Sign s)
        {
            // A positive config limit wins; otherwise the sign's own limit, else 50. Example:
            // config 0 and sign limit 100 give 100.
            int v = Cfg.SignMaxChars != null ? Cfg.SignMaxChars.Value : 0;
            if (v > 0) return v;
            return s != null && s.m_characterLimit > 0 ? s.m_characterLimit : 50;
        }

        private static void Save(SignStyle st)
        {
            Sign sign = st.Sign;
            ZNetView m = st.View;
            if (sign == null || m == null || !m.IsValid()) return;
            // Where ward access is denied nothing is written, yet the editor has already closed.
            if (!PrivateArea.CheckAccess(sign.transform.position, 0f, true, false)) return;

            string text = _text ?? "";
            int limit = CharLimit(sign);
            // Cut here too, because _text is filled from the ZDO in Open and may exceed the
            // current limit.
            if (text.Length > limit) text = text.Substring(0, limit);

            if (!SignStyles.AllowHidden) _look.Set(FlagHidden, false);
            // Size is clamped to 10..MaxSize on save, while the slider's floor is 25.
            _look.Size = Mathf.Clamp(_look.Size, 10, SignStyles.MaxSize);
            try
            {
                m.ClaimOwnership();
                m.GetZDO().Set(LookKey, _look.Serialize());
                sign.SetText(text);
            }
            catch (Exception e)
            {
                Plugin.Warn("Sign save: " + e.Message);
            }
        }

        // ---------- UI ----------

        private static readonly Color[] Swatches = new Color[]
        {
            new Color(1f, 1f, 1f), new Color(0.05f, 0.05f, 0.05f), new Color(0.55f, 0.55f, 0.55f),
            new Color(0.9f, 0.15f, 0.12f), new Color(1f, 0.55f, 0.1f), new Color(1f, 0.85f, 0.2f),
            new Color(0.4f, 0.9f, 0.3f), new Color(0.1f, 0.6f, 0.25f), new Color(0.25f, 0.85f, 0.95f),
            new Color(0.2f, 0.4f, 1f), new Color(0.6f, 0.3f, 0.9f), new Color(1f, 0.45f, 0.75f),
            new Color(0.45f, 0.28f, 0.12f), new Color(0.85f, 0.65f, 0.3f),
        };

        internal static void OnGui()
        {
            // The first check returns when nothing is open; the second catches a target Unity has
            // destroyed, and closing releases the modal flag.
            if (ReferenceEquals(_target, null)) return;
            if (_target == null) { Close(false); return; }

            Player p = Player.m_localPlayer;
            // Closes without saving when player or sign is gone, the player is over 12 units away
            // or dead.
            if (p == null || _target.Sign == null || _target.View == null || !_target.View.IsValid() ||
                Vector3.Distance(p.transform.position, _target.transform.position) > 12f || p.IsDead())
            {
                Close(false);
                return;
            }
            QolUi.Ensure();
            float scale = QolUi.Scale;
            Event ev = Event.current;
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
            {
                // Escape is consumed so later GUI code does not act on it this frame.
                ev.Use();
                Close(false);
                return;
            }

            // The text style is rebuilt only when missing or when the UI scale moves by more than
            // 0.01; its backgrounds are removed so the card drawn behind shows through.
            if (_area == null || Mathf.Abs(_areaScale - scale) > 0.01f)
            {
                _areaScale = scale;
                _area = new GUIStyle(GUI.skin.textArea);
                _area.fontSize = Mathf.RoundToInt(17f * scale);
                _area.wordWrap = true;
                _area.normal.textColor = QolUi.Text;
                _area.focused.textColor = QolUi.Text;
                _area.normal.background = null;
                _area.focused.background = null;
                _area.hover.background = null;
                _area.active.background = null;
            }
            // Scaled 760 by 820, shrunk to leave 10 pixels each side on small screens, then
            // centred.
            float w = Mathf.Min(760f * scale, Screen.width - 20f);
            float h = Mathf.Min(820f * scale, Screen.height - 20f);
            Rect win = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            QolUi.Window(win);

            float margin = 16f * scale;
            float row = 30f * scale;
            float gap = 8f * scale;
            float x = win.x + margin;
            float iw = w - margin * 2f;
            float y = win.y + margin;

            QolUi.Label(new Rect(x, y, iw, 30f * scale), Translation.T("sg_title"), QolUi.Title);
            y += 36f * scale;

            int charLimit = CharLimit(_target.Sign);
            QolUi.Label(new Rect(x, y, iw * 0.6f, 22f * scale), Translation.T(TextControl), QolUi.Name);
            // Shares the label's row, right aligned, showing count over limit.
            QolUi.Label(new Rect(x, y, iw, 22f * scale), (_text ?? "").Length + " / " + charLimit, QolUi.Right);
            y += 24f * scale;

            Rect box = new Rect(x, y, iw, 96f * scale);
            QolUi.Card(box);
            QolUi.Frame(box, 1f);
            GUI.SetNextControlName(TextControl);
            string typed = GUI.TextArea(new Rect(box.x + 6f * scale, box.y + 4f * scale,
                                                 box.width - 12f * scale, box.height - 8f * scale), _text ?? "", charLimit, _area);
            if (!string.Equals(typed, _text, StringComparison.Ordinal)) _text = typed;
            // Focus the field one frame after it appears.
            if (!_focused && Time.frameCount > _openFrame + 1 && ev.type == EventType.Repaint)
            {
                _focused = true;
                GUI.FocusControl(TextControl);
            }
            y += box.height + gap * 1.5f;

            bool changed = false;

            float fourth = (iw - gap * 3f) / 4f;
            changed |= FlagButton(new Rect(x, y, fourth, row), "sg_bold", FlagBold);
            changed |= FlagButton(new Rect(x + fourth + gap, y, fourth, row), "sg_italic", FlagItalic);
            changed |= FlagButton(new Rect(x + (fourth + gap) * 2f, y, fourth, row), "sg_underline", FlagUnderline);
            changed |= FlagButton(new Rect(x + (fourth + gap) * 3f, y, fourth, row), "sg_upper", FlagUpper);
            y += row + gap;

            float labelW = 170f * scale;
            QolUi.Label(new Rect(x, y, labelW, row), Translation.T("sg_font"), QolUi.Name);
            List<UnityEngine.Object> fonts = SignStyles.Fonts(false);
            // fi stays -1 when the stored font is not in the list, which the buttons treat as the
            // default, an empty name.
            int fi = -1;
            for (int i = 0; i < fonts.Count; i++)
                if (fonts[i] != null && string.Equals(fonts[i].name, _look.Font, StringComparison.OrdinalIgnoreCase)) { fi = i; break; }
            float halfBtn = 40f * scale;
            if (QolUi.Button(new Rect(x + labelW, y, halfBtn, row), "<", QolUi.Tab, fonts.Count > 0))
            {
                // With 3 fonts, backwards from the default (-1) goes to 2, and from 0 back to -1.
                fi = fi <= -1 ? fonts.Count - 1 : fi - 1;
                _look.Font = fi >= 0 ? fonts[fi].name : "";
                changed = true;
            }
            QolUi.Label(new Rect(x + labelW + halfBtn + gap, y, iw - labelW - halfBtn * 2f - gap * 2f, row), SignStyles.FontLabel(_look.Font), QolUi.Desc);
            if (QolUi.Button(new Rect(x + iw - halfBtn, y, halfBtn, row), ">", QolUi.Tab, fonts.Count > 0))
            {
                // Forwards past the last font returns to the default, then to index 0.
                fi = fi + 1 >= fonts.Count ? -1 : fi + 1;
                _look.Font = fi >= 0 ? fonts[fi].name : "";
                changed = true;
            }
            y += row + gap;

            QolUi.Label(new Rect(x, y, labelW, row), Translation.T("sg_align"), QolUi.Name);
            // Splits the rest of the row into four buttons; index 0 is the default alignment.
            float thirdAlign = (iw - labelW - gap * 3f) / 4f;
            string[] alignKeys = { "sg_font_default", "sg_left", "sg_center", "sg_right" };
            for (int a = 0; a < 4; a++)
            {
                // Clicking the alignment already in use is not counted as a change.
                if (QolUi.Button(new Rect(x + labelW + (thirdAlign + gap) * a, y, thirdAlign, row), Translation.T(alignKeys[a]), _look.Align == a ? QolUi.Main : QolUi.Tab, true) && _look.Align != a)
                {
                    _look.Align = a;
                    changed = true;
                }
            }
            y += row + gap;

            // Each slider writes the look field by ref and advances y by its row.
            changed |= Slider(ref y, x, iw, labelW, row, "sg_size", ref _look.Size, 25, SignStyles.MaxSize, "%");
            changed |= Slider(ref y, x, iw, labelW, row, "sg_outline", ref _look.Outline, 0, 100, "%");
            changed |= Slider(ref y, x, iw, labelW, row, "sg_glow", ref _look.Glow, 0, 100, "%");

            string[] colorKeys = { "sg_color_text", "sg_color_outline", "sg_color_glow" };
            float part = (iw - gap * 2f) / 3f;
            for (int i = 0; i < 3; i++)
                if (QolUi.Button(new Rect(x + (part + gap) * i, y, part, row), Translation.T(colorKeys[i]), _colorTab == i ? QolUi.Main : QolUi.Tab, true)) _colorTab = i;
            y += row + gap;

            // Colour of the selected tab; text colour shows white until one has been set.
            Color active = _colorTab == 0 ? (_look.HasColor ? _look.TextColor : Color.white)
                                          : (_colorTab == 1 ? _look.OutlineColor : _look.GlowColor);

            // All 14 swatches share one row; the width left after 13 gaps is split evenly.
            float cell = (iw - gap * (Swatches.Length - 1)) / Swatches.Length;
            for (int i = 0; i < Swatches.Length; i++)
            {
                Rect s = new Rect(x + (cell + gap) * i, y, cell, row);
                QolUi.Fill(s, Swatches[i]);
                QolUi.Frame(s, 1f);
                // An invisible button over the drawn swatch makes it clickable; updating active
                // puts the RGB sliders on the picked colour in the same pass.
                if (GUI.Button(s, GUIContent.none, GUIStyle.none)) { active = Swatches[i]; changed |= SetColor(active); }
            }
            y += row + gap;

            float r, g, b;
            // Sliders start from the active colour each time, so only a channel moved by at least
            // 0.002 counts as a manual change.
            r = active.r; g = active.g; b = active.b;
            bool manual = false;
            float rgbTop = y;
            manual |= ColorSlider(ref y, x, iw, labelW, row, "R", ref r);
            manual |= ColorSlider(ref y, x, iw, labelW, row, "G", ref g);
            manual |= ColorSlider(ref y, x, iw, labelW, row, "B", ref b);
            if (manual) changed |= SetColor(new Color(r, g, b, 1f));
            // Shows the active colour to the right of the three RGB rows, spanning their height.
            Rect preview = new Rect(x + iw - 60f * scale, rgbTop, 60f * scale, y - rgbTop - 6f * scale);
            QolUi.Fill(preview, active);
            QolUi.Frame(preview, 1f);

            if (SignStyles.AllowHidden)
            {
                bool hidden = _look.Has(FlagHidden);
                if (QolUi.Button(new Rect(x, y, labelW + 140f * scale, row), Translation.T("sg_hide_board"), hidden ? QolUi.Main : QolUi.Tab, true))
                { _look.Set(FlagHidden, !hidden); changed = true; }
                QolUi.Label(new Rect(x + labelW + 140f * scale + gap, y, iw - labelW - 140f * scale - gap, row * 1.6f), Translation.T("sg_hide_hint"), QolUi.Meta);
                y += row * 1.6f + gap;
                // The depth slider appears only while the board is hidden.
                if (_look.Has(FlagHidden)) changed |= Slider(ref y, x, iw, labelW, row, "sg_depth", ref _look.Depth, 0, 100, "%");
            }

            // The bottom buttons are pinned to the window's lower edge, however far y got.
            float by = win.yMax - margin - row;
            float third = (iw - gap * 4f) / 5f;
            // Reset and Paste replace the whole look; a paste that Parse returns null for falls
            // back to defaults.
            if (QolUi.Button(new Rect(x, by, third, row), Translation.T("sg_reset"), QolUi.Tab, true)) { _look = new SignLook(); changed = true; }
            if (QolUi.Button(new Rect(x + third + gap, by, third, row), Translation.T("sg_copy"), QolUi.Tab, true)) _clipboard = _look.Serialize();
            if (QolUi.Button(new Rect(x + (third + gap) * 2f, by, third, row), Translation.T("sg_paste"), QolUi.Tab, _clipboard != null))
            {
                SignLook pasted = SignLook.Parse(_clipboard);
                _look = pasted != null ? pasted : new SignLook();
                changed = true;
            }
            // Cancel and Save return at once, since Close has cleared the _target the rest of the
            // method reads.
            if (QolUi.Button(new Rect(x + (third + gap) * 3f, by, third, row), Translation.T("sg_cancel"), QolUi.Tab, true)) { Close(false); return; }
            if (QolUi.Button(new Rect(x + (third + gap) * 4f, by, third, row), Translation.T("sg_save"), QolUi.Main, true)) { Close(true); return; }

            if (changed && _target != null)
            {
                // A clone is previewed rather than _look itself, with hidden stripped when not
                // allowed, as in Save.
                SignLook preview2 = _look.Clone();
                if (!SignStyles.AllowHidden) preview2.Set(FlagHidden, false);
                try { _target.Preview(preview2); }
                catch (Exception e) { Plugin.Warn("Sign preview: " + e.Message); }
            }
            // Read after drawing, so it reflects focus as left by this pass.
            Typing = _target != null && GUI.GetNameOfFocusedControl() == TextControl;
        }

        private static bool FlagButton(Rect r, string key, int flag)
        {
            // Flips the flag on click and reports whether it did.
            bool on = _look.Has(flag);
            if (!QolUi.Button(r, Translation.T(key), on ? QolUi.Main : QolUi.Tab, true)) return false;
            _look.Set(flag, !on);
            return true;
        }

        private static bool Slider(ref float y, float x, float iw, float lw, float row, string key, ref int value, int min, int max, string unit)
        {
            float scale = QolUi.Scale;
            QolUi.Label(new Rect(x, y, lw, row), Translation.T(key), QolUi.Name);
            float readW = 70f * scale;
            Rect r = new Rect(x + lw, y + row * 0.35f, iw - lw - readW - 8f * scale, row * 0.5f);
            // The stored value is clamped before display, so an out-of-range value is written back
            // once: size 5 with min 25 shows 25, differs from 5, and becomes 25.
            int v = Mathf.RoundToInt(GUI.HorizontalSlider(r, Mathf.Clamp(value, min, max), min, max));
            QolUi.Label(new Rect(x + iw - readW, y, readW, row), v + unit, QolUi.Right);
            y += row + 6f * scale;
            if (v == value) return false;
            value = v;
            return true;
        }

        private static bool ColorSlider(ref float y, float x, float iw, float lw, float row, string label, ref float value)
        {
            float scale = QolUi.Scale;
            QolUi.Label(new Rect(x, y, lw, row), label, QolUi.Name);
            Rect r = new Rect(x + lw, y + row * 0.35f, iw - lw - 80f * scale, row * 0.5f);
            float v = GUI.HorizontalSlider(r, value, 0f, 1f);
            y += row + 6f * scale;
            // Moves under 0.002 count as no change, so an idle slider does not mark the look as
            // changed.
            if (Mathf.Abs(v - value) < 0.002f) return false;
            value = v;
            return true;
        }

        private static bool SetColor(Color c)
        {
            c.a = 1f;
            // Alpha is forced to 1; picking an outline or glow colour while its strength is 0 also
            // sets it to 25 or 40.
            if (_colorTab == 0) { _look.HasColor = true; _look.TextColor = c; }
            else if (_colorTab == 1) { _look.OutlineColor = c; if (_look.Outline == 0) _look.Outline = 25; }
            else { _look.GlowColor = c; if (_look.Glow == 0) _look.Glow = 40; }
            return true;
        }

        /// <summary>
        /// Text area style cached per UI scale; -1 makes the first draw build it.
        /// </summary>
        private static GUIStyle _area;
        private static float _areaScale = -1f;
    }
}
