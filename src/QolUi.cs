/*
 * Shared IMGUI kit for the mod: palette colours, lazily built flat textures and font styles scaled
 * to the screen and the game's large-GUI setting, and helpers that draw windows, cards, labels,
 * buttons and text fields. When GameLook is set, most drawing first offers the job to GameSkin and
 * paints the flat textures only if it declines. InventoryDialog, Covered, Scale and FocusName
 * cache their answer per frame through Time.frameCount, so repeated calls in one OnGUI pass cost
 * one lookup. Style getters call Ensure, which rebuilds fonts whenever Scale moves by 0.01 or
 * more. ScreenRect maps a uGUI RectTransform into GUI coordinates, finding the canvas camera by
 * reflection.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimateQOL;

internal static class QolUi
{
    internal static readonly Color Gold = new Color(1f, 0.72f, 0.1f, 1f);
    internal static readonly Color Text = new Color(0.9f, 0.87f, 0.8f, 1f);
    internal static readonly Color Dim = new Color(0.72f, 0.68f, 0.6f, 1f);
    internal static readonly Color Soft = new Color(0.88f, 0.84f, 0.76f, 1f);
    internal static readonly Color Ok = new Color(0.55f, 0.9f, 0.45f, 1f);
    internal static readonly Color Bad = new Color(1f, 0.4f, 0.34f, 1f);
    internal static bool Modal;
    internal static bool GameLook;

    /// <summary>
    /// True while either the mod's own modal flag is set or the config panel is open.
    /// </summary>
    internal static bool Blocking => Modal || ConfigPanel.IsOpen;

    static readonly Color DefaultHudText = new Color(1f, 0.98f, 0.94f, 1f);
    static Color _hudColor = DefaultHudText;
    /// <summary>
    /// Last channel values seen in config; -1 makes the first read of any in-range setting build a
    /// fresh colour.
    /// </summary>
    static int _hudR = -1, _hudG = -1, _hudB = -1;
    // User-chosen colour for the HUD overlay text; falls back to warm white
    // when the config isn't loaded yet.
    internal static Color HudText
    {
        get
        {
            // Until all three config entries exist the default warm white is returned.
            if (Cfg.PfHudR == null || Cfg.PfHudG == null || Cfg.PfHudB == null)
            {
                return DefaultHudText;
            }

            int r = Cfg.PfHudR.Value;
            int g = Cfg.PfHudG.Value;
            int b = Cfg.PfHudB.Value;
            // The Color is rebuilt only when a channel changed; each channel is clamped to 0..255
            // first, so 300 becomes 1.0 and -5 becomes 0.
            if (r != _hudR || g != _hudG || b != _hudB)
            {
                _hudR = r;
                _hudG = g;
                _hudB = b;
                _hudColor = new Color(Mathf.Clamp(r, 0, 255) / 255f, Mathf.Clamp(g, 0, 255) / 255f,
                    Mathf.Clamp(b, 0, 255) / 255f, 1f);
            }

            return _hudColor;
        }
    }

    /// <summary>
    /// 255/250/240 is DefaultHudText rounded to bytes, so this is true only when the user picked a
    /// different colour.
    /// </summary>
    internal static bool HudTextCustom =>
        Cfg.PfHudR != null && Cfg.PfHudG != null && Cfg.PfHudB != null &&
        (Cfg.PfHudR.Value != 255 || Cfg.PfHudG.Value != 250 || Cfg.PfHudB.Value != 240);

    static bool _cover;
    static int _coverFrame = -1;
    static bool _dialog;
    static int _dialogFrame = -1;

    // Is a dialog layered over the inventory?
    internal static bool InventoryDialog
    {
        get
        {
            // Answer computed once per frame; later calls in the same frame reuse _dialog.
            int frame = Time.frameCount;
            if (frame == _dialogFrame)
            {
                return _dialog;
            }

            _dialogFrame = frame;
            bool open = false;
            try
            {
                InventoryGui inv = InventoryGui.instance;
                if (inv != null && InventoryGui.IsVisible())
                {
                    // Six inventory sub-dialogs are checked; any exception from the game objects
                    // is treated as none open.
                    open = Open(inv.m_trophiesPanel) || Open(inv.m_achievementsPanel) || Open(inv.m_skillsDialog) ||
                           Open(inv.m_textsDialog) || Open(inv.m_variantDialog) || Open(inv.m_splitDialog);
                }
            }
            catch
            {
                open = false;
            }

            _dialog = open;
            return open;
        }
    }

    /// <summary>
    /// activeInHierarchy is false if the object or any parent is inactive.
    /// </summary>
    static bool Open(GameObject go)
    {
        return go != null && go.activeInHierarchy;
    }

    static bool Open(Component c)
    {
        return c != null && c.gameObject.activeInHierarchy;
    }

    // Is the screen covered by an engine transition (teleport or loading screen)?
    internal static bool Covered
    {
        get
        {
            // Cached per frame like InventoryDialog.
            int frame = Time.frameCount;
            if (frame == _coverFrame)
            {
                return _cover;
            }

            _coverFrame = frame;
            bool hide = false;
            try
            {
                Player player = Player.m_localPlayer;
                // Teleporting wins outright; the loading screen is only consulted when the player
                // is not teleporting.
                if (player != null && player.IsTeleporting())
                {
                    hide = true;
                }
                else
                {
                    Hud hud = Hud.instance;
                    // The loading screen counts only while active and with alpha above 0.01, so a
                    // fully faded screen left active does not hide the UI. Exceptions leave hide
                    // false.
                    if (hud != null && hud.m_loadingScreen != null && hud.m_loadingScreen.gameObject.activeInHierarchy &&
                        hud.m_loadingScreen.alpha > 0.01f)
                    {
                        hide = true;
                    }
                }
            }
            catch
            {
            }

            _cover = hide;
            return hide;
        }
    }

    static int _scaleFrame = -1;
    static float _scaleValue = 1f;

    internal static float Scale
    {
        get
        {
            int frame = Time.frameCount;
            if (frame == _scaleFrame)
            {
                return _scaleValue;
            }

            _scaleFrame = frame;
            // Smaller of the width and height ratios to 1920x1080, times the game GUI scale. E.g.
            // 2560x1440 gives 1.333; 3840x1080 gives min(2, 1) = 1; 1024x576 gives 0.533, clamped
            // up to 0.6.
            _scaleValue =
                Mathf.Clamp(Mathf.Min(Screen.width / 1920f, Screen.height / 1080f) * GameGuiScale(), 0.6f, 2.6f);
            return _scaleValue;
        }
    }

    static bool _guiScaleLooked;
    static FieldInfo _guiScaleF;

    /// <summary>
    /// Reads the game's static large-GUI scale through reflection; any failure or implausible value
    /// yields 1.
    /// </summary>
    static float GameGuiScale()
    {
        try
        {
            if (!_guiScaleLooked)
            {
                // Set before the lookup so a missing type or field is searched for only once, not
                // every frame.
                _guiScaleLooked = true;
                var type = AccessTools.TypeByName("GuiScaler");
                _guiScaleF = type != null ? AccessTools.Field(type, "m_largeGuiScale") : null;
            }

            if (_guiScaleF == null)
            {
                return 1f;
            }

            object value = _guiScaleF.GetValue(null);
            float scale = value is float ? (float)value : 1f;
            // Non-float values, and values outside 0.3..4, fall back to 1.
            return scale > 0.3f && scale < 4f ? scale : 1f;
        }
        catch
        {
            return 1f;
        }
    }

    /// <summary>
    /// -1 makes the first Ensure call build the styles.
    /// </summary>
    static float _builtScale = -1f;
    static Texture2D _bg, _card, _line, _btn, _btnHover, _primary, _primaryHover, _field, _fieldFocus;
    static GUIStyle _name, _desc, _meta, _title, _btnText, _fieldStyle, _hit, _right;

    /// <summary>
    /// 1x1 solid texture; HideAndDontSave keeps it out of scenes and survives scene loads and
    /// unused-asset unloads.
    /// </summary>
    static Texture2D Solid(Color c)
    {
        var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
        t.SetPixel(0, 0, c);
        t.Apply();
        t.hideFlags = HideFlags.HideAndDontSave;
        return t;
    }

    static GUIStyle MakeStyle(int size, Color color, TextAnchor anchor, FontStyle style, bool wrap)
    {
        // Copies the current skin's label style, so it must run where GUI.skin is available,
        // inside OnGUI.
        return new GUIStyle(GUI.skin.label) { fontSize = size, normal = { textColor = color }, alignment = anchor, fontStyle = style, wordWrap = wrap, clipping = TextClipping.Clip };
    }

    // Integer strings repeat every frame; Int.ToString allocates.
    static string[] _numbers;

    /// <summary>
    /// Strings for 0..999 are built once and reused; negatives and values from 1000 up allocate on
    /// every call.
    /// </summary>
    internal static string Num(int n)
    {
        if (n < 0 || n >= 1000)
        {
            return n.ToString(CultureInfo.InvariantCulture);
        }

        if (_numbers == null)
        {
            _numbers = new string[1000];
        }

        string s = _numbers[n];
        if (s == null)
        {
            _numbers[n] = s = n.ToString(CultureInfo.InvariantCulture);
        }

        return s;
    }

    /// <summary>
    /// Textures are made once, keyed on _bg; styles are rebuilt whenever Scale drifts by 0.01 or
    /// more. At scale 1.333 the title font is RoundToInt(29.3) = 29.
    /// </summary>
    internal static void Ensure()
    {
        if (_bg == null)
        {
            _bg = Solid(new Color(0.06f, 0.055f, 0.05f, 0.96f));
            _card = Solid(new Color(0.12f, 0.105f, 0.09f, 0.98f));
            _line = Solid(new Color(0.34f, 0.28f, 0.2f, 1f));
            _btn = Solid(new Color(0.2f, 0.17f, 0.13f, 1f));
            _btnHover = Solid(new Color(0.3f, 0.24f, 0.16f, 1f));
            _primary = Solid(new Color(0.78f, 0.52f, 0.08f, 1f));
            _primaryHover = Solid(new Color(0.95f, 0.65f, 0.12f, 1f));
            _field = Solid(new Color(0.05f, 0.045f, 0.04f, 1f));
            _fieldFocus = Solid(new Color(0.09f, 0.075f, 0.05f, 1f));
        }

        float k = Scale;
        if (Mathf.Abs(k - _builtScale) < 0.01f && _name != null)
        {
            return;
        }

        _builtScale = k;
        _name = MakeStyle(Mathf.RoundToInt(17f * k), Text, TextAnchor.MiddleLeft, FontStyle.Bold, false);
        _desc = MakeStyle(Mathf.RoundToInt(15f * k), Text, TextAnchor.UpperLeft, FontStyle.Normal, true);
        _meta = MakeStyle(Mathf.RoundToInt(13f * k), Soft, TextAnchor.UpperLeft, FontStyle.Normal, true);
        _title = MakeStyle(Mathf.RoundToInt(22f * k), Gold, TextAnchor.MiddleLeft, FontStyle.Bold, false);
        _right = MakeStyle(Mathf.RoundToInt(15f * k), Soft, TextAnchor.MiddleRight, FontStyle.Normal, false);
        _btnText = MakeStyle(Mathf.RoundToInt(15f * k), Text, TextAnchor.MiddleCenter, FontStyle.Bold, false);
        // Backgrounds are cleared so GUI.TextField paints only text and caret; TextField draws the
        // box itself.
        _fieldStyle = new GUIStyle(GUI.skin.textField);
        _fieldStyle.fontSize = Mathf.RoundToInt(16f * k);
        _fieldStyle.normal.textColor = Text;
        _fieldStyle.focused.textColor = Text;
        _fieldStyle.normal.background = _fieldStyle.focused.background = _fieldStyle.hover.background =
            _fieldStyle.active.background = null;
        // Empty style used as an invisible click target over custom-drawn buttons.
        _hit = new GUIStyle();
    }

    internal static GUIStyle Name
    {
        get
        {
            Ensure();
            return _name;
        }
    }

    internal static GUIStyle Desc
    {
        get
        {
            Ensure();
            return _desc;
        }
    }

    internal static GUIStyle Meta
    {
        get
        {
            Ensure();
            return _meta;
        }
    }

    internal static GUIStyle Title
    {
        get
        {
            Ensure();
            return _title;
        }
    }

    internal static GUIStyle Right
    {
        get
        {
            Ensure();
            return _right;
        }
    }

    /// <summary>
    /// Draws only during Repaint, tinting the white texture with c and restoring GUI.color
    /// afterwards.
    /// </summary>
    internal static void Fill(Rect r, Color c)
    {
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        Color was = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, Texture2D.whiteTexture);
        GUI.color = was;
    }

    /// <summary>
    /// GameSkin.Panel may decline by returning false; then the flat background with a 2-pixel frame
    /// is drawn.
    /// </summary>
    internal static void Window(Rect r)
    {
        Ensure();
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        if (GameLook && GameSkin.Panel(r))
        {
            return;
        }

        GUI.DrawTexture(r, _bg);
        Frame(r, 2f);
    }

    /// <summary>
    /// Tooltips share the window look.
    /// </summary>
    internal static void Tip(Rect r)
    {
        Window(r);
    }

    // Settings-panel card (flat + accent bar) reads just as well for panels,
    // and keeps one window look across the frame and its settings.
    internal static void Card(Rect r)
    {
        Ensure();
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        if (GameLook && GameSkin.Ready)
        {
            Fill(r, GameSkin.CardFill);
            Fill(new Rect(r.x, r.y, r.width, 1f), GameSkin.Line);
            return;
        }

        GUI.DrawTexture(r, _card);
    }

    /// <summary>
    /// Without the game skin a hover highlight is just the card background.
    /// </summary>
    internal static void Hover(Rect r)
    {
        if (GameLook && GameSkin.Ready)
        {
            Fill(r, GameSkin.HoverFill);
            return;
        }

        Card(r);
    }

    /// <summary>
    /// Four strips of thickness t laid inside r: top, bottom, left, right.
    /// </summary>
    internal static void Frame(Rect r, float t = 1f)
    {
        Ensure();
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), _line);
        GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), _line);
        GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), _line);
        GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), _line);
    }

    /// <summary>
    /// Repaint only, so labels never consume input. TextFit.Fit may replace both the text and the
    /// style to make it fit r.
    /// </summary>
    internal static void Label(Rect r, string text, GUIStyle style)
    {
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }

        TextFit.Fit(r, ref text, ref style);
        if (GameLook)
        {
            // Game labels ship carved in with a drop shadow; mirror that.
            Color was = GUI.contentColor;
            // Shadow copy offset one pixel right and down at 85% black, drawn before the real
            // text.
            GUI.contentColor = new Color(0f, 0f, 0f, 0.85f);
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text ?? "", style);
            GUI.contentColor = was;
        }

        GUI.Label(r, text ?? "", style);
    }

    /// <summary>
    /// Visuals are painted during Repaint; an invisible GUI.Button over the same rect then handles
    /// input for every event type. kind 1 is the gold primary; in the flat look kind 0 gets a frame
    /// and other kinds use the plain fill without one.
    /// </summary>
    internal static bool Button(Rect r, string text, int kind = 0, bool enabled = true)
    {
        Ensure();
        // Disabled buttons never show hover.
        bool hover = enabled && r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            Color was = GUI.color;
            if (!enabled)
            {
                // Disabled buttons draw at 45% of the current alpha.
                GUI.color = new Color(was.r, was.g, was.b, was.a * 0.45f);
            }

            if (GameLook && GameSkin.Button(r, kind, hover))
            {
                TextFit.Label(r, text ?? "", GameSkin.ButtonText);
            }
            else
            {
                GUI.DrawTexture(r, kind == 1 ? hover ? _primaryHover : _primary : hover ? _btnHover : _btn);
                if (kind == 0)
                {
                    Frame(r, 1f);
                }

                TextFit.Label(r, text ?? "", _btnText);
            }

            GUI.color = was;
        }

        bool guiEnabled = GUI.enabled;
        // GUI.enabled is narrowed only around the hit button and then restored, so callers'
        // enabled state is untouched.
        GUI.enabled = guiEnabled && enabled;
        bool clicked = GUI.Button(r, GUIContent.none, _hit);
        GUI.enabled = guiEnabled;
        // A click on a disabled button is reported as false.
        return clicked && enabled;
    }

    internal static string TextField(Rect r, string controlName, string value, int maxLength)
    {
        Ensure();
        // Focus is matched by control name, so controlName must be unique among visible fields.
        bool focused = FocusName() == controlName;
        if (Event.current.type == EventType.Repaint)
        {
            if (!GameLook || !GameSkin.Sunken(r, focused))
            {
                GUI.DrawTexture(r, focused ? _fieldFocus : _field);
                Frame(r, 1f);
            }
        }

        // Must come right before GUI.TextField, which is the control the name attaches to.
        GUI.SetNextControlName(controlName);
        // Text area inset 8 scaled pixels left and right and 2 top and bottom inside the drawn
        // box; null value is shown as empty.
        return GUI.TextField(new Rect(r.x + 8f * Scale, r.y + 2f * Scale, r.width - 16f * Scale, r.height - 4f * Scale),
            value ?? "", maxLength, _fieldStyle);
    }

    internal static bool HasFocus(string controlName)
    {
        return FocusName() == controlName;
    }

    // GUI.GetNameOfFocusedControl walks the GUI control tree every call, so it
    // is read at most once per frame and memoised per control id.
    static int _focusId = -1;
    static int _focusFrame = -1;
    static string _focusName = "";

    /// <summary>
    /// keyboardControl 0 means nothing has focus. A result is reused only for the same control id
    /// in the same frame; empty names are not cached.
    /// </summary>
    internal static string FocusName()
    {
        int id = GUIUtility.keyboardControl;
        if (id == 0)
        {
            return "";
        }

        int frame = Time.frameCount;
        if (id == _focusId && frame == _focusFrame)
        {
            return _focusName;
        }

        string name = GUI.GetNameOfFocusedControl();
        if (string.IsNullOrEmpty(name))
        {
            return "";
        }

        _focusId = id;
        _focusFrame = frame;
        _focusName = name;
        return name;
    }

    /// <summary>
    /// Height and Width reuse one GUIContent and clear it afterwards so it does not keep the
    /// measured string alive.
    /// </summary>
    internal static float Height(GUIStyle style, string text, float width)
    {
        Measure.text = text ?? "";
        float h = style.CalcHeight(Measure, width);
        Measure.text = "";
        return h;
    }

    internal static float Width(GUIStyle style, string text)
    {
        Measure.text = text ?? "";
        float w = style.CalcSize(Measure).x;
        Measure.text = "";
        return w;
    }

    static readonly Vector3[] Corners = new Vector3[4];
    static readonly GUIContent Measure = new GUIContent();

    /// <summary>
    /// Canvas is resolved by name at runtime; if absent, ScreenRect treats corners as screen
    /// pixels.
    /// </summary>
    static readonly System.Type CanvasType = AccessTools.TypeByName("UnityEngine.Canvas");
    static readonly Dictionary<int, CanvasInfo> Canvases = new Dictionary<int, CanvasInfo>();
    static PropertyInfo _renderMode;
    static PropertyInfo _worldCamera;

    struct CanvasInfo
    {
        internal Camera Cam;
        internal float At;
    }

    /// <summary>
    /// Camera for a canvas, cached for 2 seconds of unscaled time. renderMode 0 is Screen Space
    /// Overlay, which has no camera.
    /// </summary>
    static Camera CanvasCamera(Component canvas)
    {
        int id = canvas.GetInstanceID();
        float at = Time.unscaledTime;
        if (Canvases.TryGetValue(id, out CanvasInfo cached) && at - cached.At < 2f)
        {
            return cached.Cam;
        }

        if (_renderMode == null)
        {
            _renderMode = CanvasType.GetProperty("renderMode");
        }

        if (_worldCamera == null)
        {
            _worldCamera = CanvasType.GetProperty("worldCamera");
        }

        int mode = _renderMode != null ? (int)_renderMode.GetValue(canvas, null) : 0;
        cached.Cam = mode == 0 || _worldCamera == null ? null : _worldCamera.GetValue(canvas, null) as Camera;
        cached.At = at;
        // Past 64 canvases the whole cache is dropped before the new entry is added.
        if (Canvases.Count > 64)
        {
            Canvases.Clear();
        }

        Canvases[id] = cached;
        return cached.Cam;
    }

    /// <summary>
    /// GetWorldCorners yields bottom-left, top-left, top-right, bottom-right, so corners 0 and 2
    /// are opposite extremes. For camera canvases they are projected to screen pixels; overlay
    /// canvases are already in pixels. Failures finding the canvas leave cam null.
    /// </summary>
    internal static bool ScreenRect(Component rt, out Rect rect)
    {
        rect = default(Rect);
        RectTransform target = rt as RectTransform;
        if (target == null)
        {
            return false;
        }

        Vector3[] corners = Corners;
        target.GetWorldCorners(corners);
        Camera cam = null;
        try
        {
            if (CanvasType != null)
            {
                Component canvas = target.GetComponentInParent(CanvasType);
                if (canvas != null)
                {
                    cam = CanvasCamera(canvas);
                }
            }
        }
        catch
        {
        }

        Vector3 min = corners[0];
        Vector3 max = corners[2];
        if (cam != null)
        {
            min = cam.WorldToScreenPoint(min);
            max = cam.WorldToScreenPoint(max);
        }

        // Screen y grows upward but GUI y grows downward, so y is flipped. E.g. min (100, 200),
        // max (300, 260) at height 1080 gives x 100, y 820, width 200, height 60.
        rect = new Rect(Mathf.Min(min.x, max.x), Screen.height - Mathf.Max(min.y, max.y), Mathf.Abs(max.x - min.x),
            Mathf.Abs(max.y - min.y));
        return true;
    }
}
