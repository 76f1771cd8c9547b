/*
 * Draws a centred editor window for a sign's text and for the SignLook style of the SignStyle on
 * that sign. Open copies the stored text and look into static fields and takes the shared QolUi
 * modal flag. OnGui must then run on each GUI event: it draws the window, sends a preview copy to
 * the sign after each change, and closes the window when the player moves away, dies or presses
 * Escape. Close gives up the modal flag, optionally runs Save, which writes the look into the
 * sign's ZDO and sets the text, and always ends the preview. Only one sign is edited at a time.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimateQOL;

internal static class SignEditor
{
    private const string TextControl = "sg_text";
    /// <summary>
    /// Bit values tested and toggled through SignLook.Has and Set, so each must be a distinct power
    /// of two.
    /// </summary>
    private const int Bold = 1;
    private const int Italic = 2;
    private const int Underline = 4;
    private const int Uppercase = 8;
    private const int HiddenBoard = 16;
    /// <summary>
    /// Style argument for QolUi.Button that highlights the active choice; 0 is the plain style.
    /// </summary>
    private const int Primary = 1;
    private static SignStyle _target;
    private static SignLook _look;
    private static string _text = "";
    private static int _colorTab;
    /// <summary>
    /// Set only while this editor raised QolUi.Modal, so Close clears the flag only if it was ours,
    /// and Open is still allowed while we hold it.
    /// </summary>
    private static bool _ownsModal;
    private static int _openFrame;
    private static bool _focused;
    /// <summary>
    /// Serialized look for the Copy and Paste buttons; it stays null until Copy is pressed, and
    /// Paste is disabled until then.
    /// </summary>
    private static string _clipboard;
    private static GUIStyle _area;
    private static float _areaScale = -1f;
    /// <summary>
    /// True while the text area has keyboard focus; it is set at the end of each OnGui pass and
    /// cleared by Close.
    /// </summary>
    internal static bool Typing;

    internal static bool IsOpen => _target != null;

    private static readonly Color[] Swatches =
    {
        Color.white, new Color(0.05f, 0.05f, 0.05f), new Color(0.55f, 0.55f, 0.55f),
        new Color(0.9f, 0.15f, 0.12f), new Color(1f, 0.55f, 0.1f), new Color(1f, 0.85f, 0.2f),
        new Color(0.4f, 0.9f, 0.3f), new Color(0.1f, 0.6f, 0.25f), new Color(0.25f, 0.85f, 0.95f),
        new Color(0.2f, 0.4f, 1f), new Color(0.6f, 0.3f, 0.9f), new Color(1f, 0.45f, 0.75f),
        new Color(0.45f, 0.28f, 0.12f), new Color(0.85f, 0.65f, 0.3f),
    };

    internal static bool Open(Sign sign)
    {
        if (sign == null || Player.m_localPlayer == null || ConfigPanel.IsOpen) return false;
        if (QolUi.Modal && !_ownsModal) return false;
        SignStyle s = sign.GetComponent<SignStyle>();
        if (s == null || s.View == null || !s.View.IsValid()) return false;
        // Moving straight to another sign closes the current one without saving, which also ends
        // its preview.
        if (_target != null && _target != s) Close(false);
        _target = s;
        _text = s.View.GetZDO().GetString(ZDOVars.s_text, sign.m_defaultText ?? "") ?? "";
        // Text equal to the sign's default is shown as empty, so editing starts from a blank
        // field.
        if (_text == sign.m_defaultText) _text = "";
        SignLook look = SignLook.Parse(s.Saved());
        _look = look ?? new SignLook();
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
        SignStyle s = _target;
        _target = null;
        Typing = false;
        // Clearing keyboard focus keeps the text area from holding input after the window is gone.
        GUIUtility.keyboardControl = 0;
        if (_ownsModal) { QolUi.Modal = false; _ownsModal = false; }
        if (s == null) return;
        if (save) Save(s);
        s.EndPreview();
    }

    private static int CharLimit(Sign s)
    {
        int n = Cfg.SignMaxChars != null ? Cfg.SignMaxChars.Value : 0;
        if (n > 0) return n;
        // A positive configured limit takes priority; otherwise the sign's own limit is used, or
        // 50 when that is not positive.
        return s != null && s.m_characterLimit > 0 ? s.m_characterLimit : 50;
    }

    private static void Save(SignStyle st)
    {
        Sign sign = st.Sign;
        ZNetView view = st.View;
        if (sign == null || view == null || !view.IsValid()) return;
        // Nothing is written when the access check for the sign's position fails.
        if (!PrivateArea.CheckAccess(sign.transform.position, 0f, true, false)) return;
        string text = _text ?? "";
        int limit = CharLimit(sign);
        if (text.Length > limit) text = text.Substring(0, limit);
        // The hidden bit and size range are enforced again here because a pasted or stored look
        // can hold values the window's controls do not produce.
        if (!SignStyles.AllowHidden) _look.Set(HiddenBoard, false);
        _look.Size = Mathf.Clamp(_look.Size, 10, SignStyles.MaxSize);
        try
        {
            // Ownership is claimed first so this client may write the ZDO.
            view.ClaimOwnership();
            view.GetZDO().Set("Cynotix.UQ.SignLook", _look.Serialize());
            sign.SetText(text);
        }
        catch (System.Exception ex)
        {
            Plugin.Warn("Sign save: " + ex.Message);
        }
    }

    private static int _countLen = -1;
    private static int _countLimit = -1;

    internal static void OnGui()
    {
        if (_target is null) return;
        Player p = Player.m_localPlayer;
        if (p == null || _target.Sign == null || _target.View == null || !_target.View.IsValid() ||
            Vector3.Distance(p.transform.position, _target.transform.position) > 12f || p.IsDead())
        {
            Close(false);
            return;
        }

        QolUi.Ensure();
        float s = QolUi.Scale;
        Event e = Event.current;
        // Escape is consumed so it goes no further, and it discards the edit.
        if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
        {
            e.Use();
            Close(false);
            return;
        }

        // The text-area style is rebuilt only when the UI scale moves by more than 0.01, so it is
        // not allocated on every event.
        if (_area == null || Mathf.Abs(_areaScale - s) > 0.01f)
        {
            _areaScale = s;
            _area = new GUIStyle(GUI.skin.textArea);
            _area.fontSize = Mathf.RoundToInt(17f * s);
            _area.wordWrap = true;
            _area.normal.textColor = QolUi.Text;
            _area.focused.textColor = QolUi.Text;
            _area.normal.background = null;
            _area.focused.background = null;
            _area.hover.background = null;
            _area.active.background = null;
        }

        // The window scales with the UI but stays at least 10 pixels inside each screen edge.
        float width = Mathf.Min(760f * s, Screen.width - 20f);
        float height = Mathf.Min(820f * s, Screen.height - 20f);
        Rect win = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
        QolUi.Window(win);

        float pad = 16f * s;
        float row = 30f * s;
        float gap = 8f * s;
        float x = win.x + pad;
        float iw = width - pad * 2f;
        float y = win.y + pad;

        QolUi.Label(new Rect(x, y, iw, 30f * s), Translation.T("sg_title"), QolUi.Title);
        y += 36f * s;

        int limit = CharLimit(_target.Sign);
        QolUi.Label(new Rect(x, y, iw * 0.6f, 22f * s), Translation.T(TextControl), QolUi.Name);
        int len = (_text ?? "").Length;
        // The counter string is rebuilt only when the length or the limit changes, rather than on
        // every GUI event.
        if (_countText == null || len != _countLen || limit != _countLimit)
        {
            _countLen = len;
            _countLimit = limit;
            _countText = len + " / " + limit;
        }
        QolUi.Label(new Rect(x, y, iw, 22f * s), _countText, QolUi.Right);
        y += 24f * s;
        Rect ta = new Rect(x, y, iw, 96f * s);
        QolUi.Card(ta);
        QolUi.Frame(ta);
        GUI.SetNextControlName(TextControl);
        // The limit argument stops typing past the character limit; Save still truncates loaded
        // text that is already longer.
        string edited = GUI.TextArea(new Rect(ta.x + 6f * s, ta.y + 4f * s, ta.width - 12f * s, ta.height - 8f * s),
            _text ?? "", limit, _area);
        if (edited != _text) _text = edited;
        // Focus is requested once, on a repaint at least two frames after opening, after the named
        // control has been drawn on earlier frames.
        if (!_focused && Time.frameCount > _openFrame + 1 && e.type == EventType.Repaint)
        {
            _focused = true;
            GUI.FocusControl(TextControl);
        }
        y += ta.height + gap * 1.5f;

        bool changed = false;
        // Width of each of the four style buttons: the inner width less three gaps, divided by
        // four.
        float third = (iw - gap * 3f) / 4f;
        changed |= FlagButton(new Rect(x, y, third, row), "sg_bold", Bold);
        changed |= FlagButton(new Rect(x + third + gap, y, third, row), "sg_italic", Italic);
        changed |= FlagButton(new Rect(x + (third + gap) * 2f, y, third, row), "sg_underline", Underline);
        changed |= FlagButton(new Rect(x + (third + gap) * 3f, y, third, row), "sg_upper", Uppercase);
        y += row + gap;

        float label = 170f * s;
        QolUi.Label(new Rect(x, y, label, row), Translation.T("sg_font"), QolUi.Name);
        System.Collections.Generic.List<Object> fonts = SignStyles.Fonts();
        int cur = -1;
        for (int i = 0; i < fonts.Count; i++)
        {
            if (fonts[i] != null && string.Equals(fonts[i].name, _look.Font, System.StringComparison.OrdinalIgnoreCase)) { cur = i; break; }
        }
        float arrow = 40f * s;
        // Index -1 stands for the default font, stored as an empty name, and a stored name that is
        // not in the list also reads as -1. The arrows cycle through it: with three fonts, < from
        // -1 goes to 2 and > from 2 goes back to -1.
        if (QolUi.Button(new Rect(x + label, y, arrow, row), "<", 0, fonts.Count > 0))
        {
            cur = cur <= -1 ? fonts.Count - 1 : cur - 1;
            _look.Font = cur >= 0 ? fonts[cur].name : "";
            changed = true;
        }
        QolUi.Label(new Rect(x + label + arrow + gap, y, iw - label - arrow * 2f - gap * 2f, row), FontLabelNow(_look.Font), QolUi.Desc);
        if (QolUi.Button(new Rect(x + iw - arrow, y, arrow, row), ">", 0, fonts.Count > 0))
        {
            cur = cur + 1 >= fonts.Count ? -1 : cur + 1;
            _look.Font = cur >= 0 ? fonts[cur].name : "";
            changed = true;
        }
        y += row + gap;

        QolUi.Label(new Rect(x, y, label, row), Translation.T("sg_align"), QolUi.Name);
        float quarter = (iw - label - gap * 3f) / 4f;
        // Index 0 is the default alignment and 1 to 3 follow AlignKeys; clicking the active one is
        // not counted as a change.
        for (int i = 0; i < 4; i++)
        {
            if (QolUi.Button(new Rect(x + label + (quarter + gap) * i, y, quarter, row), Translation.T(AlignKeys[i]),
                    _look.Align == i ? Primary : 0))
            {
                if (_look.Align != i) { _look.Align = i; changed = true; }
            }
        }
        y += row + gap;

        changed |= Slider(ref y, x, iw, label, row, "sg_size", ref _look.Size, 25, SignStyles.MaxSize, "%");
        changed |= Slider(ref y, x, iw, label, row, "sg_outline", ref _look.Outline, 0, 100, "%");
        changed |= Slider(ref y, x, iw, label, row, "sg_glow", ref _look.Glow, 0, 100, "%");

        string[] tabs = ColorTabs;
        float tabW = (iw - gap * 2f) / 3f;
        for (int i = 0; i < 3; i++)
        {
            if (QolUi.Button(new Rect(x + (tabW + gap) * i, y, tabW, row), Translation.T(tabs[i]),
                    _colorTab == i ? Primary : 0)) _colorTab = i;
        }
        y += row + gap;
        // The text tab shows white until a text colour has been chosen; the outline and glow tabs
        // show their stored colours directly.
        Color curColor = _colorTab == 0 ? (_look.HasColor ? _look.TextColor : Color.white)
            : _colorTab == 1 ? _look.OutlineColor : _look.GlowColor;
        {
            float sw = (iw - gap * (Swatches.Length - 1)) / Swatches.Length;
            for (int i = 0; i < Swatches.Length; i++)
            {
                Rect r = new Rect(x + (sw + gap) * i, y, sw, row);
                QolUi.Fill(r, Swatches[i]);
                QolUi.Frame(r);
                if (GUI.Button(r, GUIContent.none, GUIStyle.none))
                {
                    curColor = Swatches[i];
                    changed |= SetColor(curColor);
                }
            }
        }
        y += row + gap;
        float cr = curColor.r;
        float cg = curColor.g;
        float cb = curColor.b;
        float sliders = y;
        // Non-short-circuit | makes all three sliders draw on every pass even when an earlier one
        // changed.
        if (ColorSlider(ref y, x, iw, label, row, "R", ref cr) |
            ColorSlider(ref y, x, iw, label, row, "G", ref cg) |
            ColorSlider(ref y, x, iw, label, row, "B", ref cb))
        {
            changed |= SetColor(new Color(cr, cg, cb, 1f));
        }
        // Swatch of the current colour at the right of the channel sliders, spanning their rows
        // less the last spacing.
        Rect cell = new Rect(x + iw - 60f * s, sliders, 60f * s, y - sliders - 6f * s);
        QolUi.Fill(cell, curColor);
        QolUi.Frame(cell);

        if (SignStyles.AllowHidden)
        {
            bool on = _look.Has(HiddenBoard);
            if (QolUi.Button(new Rect(x, y, label + 140f * s, row), Translation.T("sg_hide_board"),
                    on ? Primary : 0)) { _look.Set(HiddenBoard, !on); changed = true; }
            QolUi.Label(new Rect(x + label + 140f * s + gap, y, iw - label - 140f * s - gap, row * 1.6f),
                Translation.T("sg_hide_hint"), QolUi.Meta);
            y += row * 1.6f + gap;
            // The depth slider appears only while the board is hidden.
            if (_look.Has(HiddenBoard))
                changed |= Slider(ref y, x, iw, label, row, "sg_depth", ref _look.Depth, 0, 100, "%");
        }

        float by = win.yMax - pad - row;
        float bw = (iw - gap * 4f) / 5f;
        // Reset and Paste count as changes so the preview refreshes; a clipboard string that does
        // not parse becomes a default look.
        if (QolUi.Button(new Rect(x, by, bw, row), Translation.T("sg_reset"))) { _look = new SignLook(); changed = true; }
        if (QolUi.Button(new Rect(x + bw + gap, by, bw, row), Translation.T("sg_copy"))) _clipboard = _look.Serialize();
        if (QolUi.Button(new Rect(x + (bw + gap) * 2f, by, bw, row), Translation.T("sg_paste"), 0, _clipboard != null))
        {
            SignLook parsed = SignLook.Parse(_clipboard);
            _look = parsed ?? new SignLook();
            changed = true;
        }
        // Cancel and Save return at once because Close has cleared the target.
        if (QolUi.Button(new Rect(x + (bw + gap) * 3f, by, bw, row), Translation.T("sg_cancel"))) { Close(false); return; }
        if (QolUi.Button(new Rect(x + (bw + gap) * 4f, by, bw, row), Translation.T("sg_save"), Primary))
        {
            Close(true);
            return;
        }

        if (changed && _target != null)
        {
            // The preview gets a copy, with the hidden bit removed when hiding is not allowed, so
            // it does not share the look being edited.
            SignLook look = _look.Clone();
            if (!SignStyles.AllowHidden) look.Set(HiddenBoard, false);
            try { _target.Preview(look); }
            catch (System.Exception ex) { Plugin.Warn("Sign preview: " + ex.Message); }
        }
        Typing = _target != null && QolUi.FocusName() == TextControl;
    }

    /// <summary>
    /// Toggles one style bit when its button is clicked and reports whether it did; the button is
    /// highlighted while the bit is set.
    /// </summary>
    private static bool FlagButton(Rect r, string key, int flag)
    {
        bool on = _look.Has(flag);
        if (!QolUi.Button(r, Translation.T(key), on ? Primary : 0)) return false;
        _look.Set(flag, !on);
        return true;
    }

    private static readonly string[] AlignKeys =
    {
        "sg_font_default", "sg_left", "sg_center", "sg_right"
    };

    private static readonly string[] ColorTabs = { "sg_color_text", "sg_color_outline", "sg_color_glow" };

    /// <summary>
    /// Percent labels for 0 to 1000, filled in as they are first used; other units or values
    /// outside that range build a new string each time.
    /// </summary>
    private static readonly string[] Percents;

    static SignEditor()
    {
        Percents = new string[1001];
    }

    private static string ValueText(int v, string unit)
    {
        if (unit != "%" || v < 0 || v >= Percents.Length) return v + unit;
        string text = Percents[v];
        if (text == null) Percents[v] = text = v + unit;
        return text;
    }

    private static string _fontLabel;
    private static string _fontLabelFor;
    private static int _fontLabelLang = -1;

    /// <summary>
    /// The label is rebuilt only when the font or the translation version changes.
    /// </summary>
    private static string FontLabelNow(string font)
    {
        if (_fontLabel == null || !string.Equals(font, _fontLabelFor, System.StringComparison.Ordinal)
            || _fontLabelLang != Translation.Version)
        {
            _fontLabelFor = font;
            _fontLabelLang = Translation.Version;
            _fontLabel = SignStyles.FontLabel(font);
        }
        return _fontLabel;
    }

    /// <summary>
    /// Draws a labelled integer slider, moves y down one row plus spacing, and writes back the
    /// rounded value only when it differs. A stored value outside min..max is clamped on the first
    /// pass and counted as a change: a value of 5 with min 25 becomes 25.
    /// </summary>
    private static bool Slider(ref float y, float x, float iw, float lw, float row, string key, ref int value,
        int min, int max, string unit)
    {
        float s = QolUi.Scale;
        QolUi.Label(new Rect(x, y, lw, row), Translation.T(key), QolUi.Name);
        float valueW = 70f * s;
        int next = Mathf.RoundToInt(GUI.HorizontalSlider(
            new Rect(x + lw, y + row * 0.35f, iw - lw - valueW - 8f * s, row * 0.5f), Mathf.Clamp(value, min, max), min, max));
        QolUi.Label(new Rect(x + iw - valueW, y, valueW, row), ValueText(next, unit), QolUi.Right);
        y += row + 6f * s;
        if (next == value) return false;
        value = next;
        return true;
    }

    /// <summary>
    /// Works like Slider for a 0..1 colour channel, but moves smaller than 0.002 do not count as a
    /// change.
    /// </summary>
    private static bool ColorSlider(ref float y, float x, float iw, float lw, float row, string label, ref float value)
    {
        float s = QolUi.Scale;
        QolUi.Label(new Rect(x, y, lw, row), label, QolUi.Name);
        float next = GUI.HorizontalSlider(new Rect(x + lw, y + row * 0.35f, iw - lw - 80f * s, row * 0.5f), value, 0f, 1f);
        y += row + 6f * s;
        if (Mathf.Abs(next - value) < 0.002f) return false;
        value = next;
        return true;
    }

    /// <summary>
    /// Sets the colour for the active tab and always reports a change; picking an outline or glow
    /// colour while its strength is 0 sets that strength to 25 or 40.
    /// </summary>
    private static bool SetColor(Color c)
    {
        c.a = 1f;
        switch (_colorTab)
        {
            case 0: _look.HasColor = true; _look.TextColor = c; break;
            case 1: _look.OutlineColor = c; if (_look.Outline == 0) _look.Outline = 25; break;
            default: _look.GlowColor = c; if (_look.Glow == 0) _look.Glow = 40; break;
        }
        return true;
    }

    private static string _countText;
}
