/*
 * Supplies a flat IMGUI theme for the mod's panels and the helpers that draw with it. Solid 1x1
 * textures are built once, and label and field styles are rebuilt whenever the screen-height scale
 * changes. Painting happens only on Repaint events, while Button and TextField still run their
 * real GUI controls on every event so clicks and typing register. The Modal flag is read by the
 * input patches to block world input. ScreenRect converts a uGUI RectTransform into an OnGUI
 * rectangle so panels can line up with game UI.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>Gold+brown flat style drawn with IMGUI.</summary>
    internal static class QolUi
    {
        internal static readonly Color Gold = new Color(1f, 0.72f, 0.1f, 1f);
        internal static readonly Color Text = new Color(0.9f, 0.87f, 0.8f, 1f);
        internal static readonly Color Dim = new Color(0.62f, 0.58f, 0.5f, 1f);
        internal static readonly Color Ok = new Color(0.55f, 0.9f, 0.45f, 1f);
        internal static readonly Color Bad = new Color(1f, 0.4f, 0.34f, 1f);

        /// <summary>True while a panel owns the mouse; suppresses world input.</summary>
        internal static bool Modal;

        /// <summary>
        /// Starts at -1 so no real scale matches it, and the first Ensure always builds the styles.
        /// </summary>
        private static float _builtScale = -1f;
        private static Texture2D _bg, _card, _line, _btn, _btnHover, _primary, _primaryHover,
            _field, _fieldFocus;
        private static GUIStyle _name, _desc, _meta, _title, _btnText, _fieldStyle, _hit, _right;

        // A menu is drawn in screen pixels; these stay readable by stretching the
        // canvas with the window. Styles rebuild with the stretch.
        internal static float Scale
        {
            // Example: a height of 1440 gives 1.333, and 720 gives 0.667, which is raised to 0.75.
            // A height of 4320 gives 4, which is capped at 2.2.
            get { return Mathf.Clamp(Screen.height / 1080f, 0.75f, 2.2f); }
        }

        /// <summary>
        /// HideAndDontSave keeps the texture out of the hierarchy and scene saves, and stops
        /// unused-asset cleanup from unloading it.
        /// </summary>
        private static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c);
            t.Apply();
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        private static GUIStyle MakeStyle(int size, Color color, TextAnchor anchor, FontStyle style,
            bool wrap)
        {
            // Copies GUI.skin.label, which is only valid inside OnGUI, so anything that calls
            // Ensure has to run there.
            var s = new GUIStyle(GUI.skin.label);
            s.fontSize = size;
            s.normal.textColor = color;
            s.alignment = anchor;
            s.fontStyle = style;
            s.wordWrap = wrap;
            s.clipping = TextClipping.Clip;
            return s;
        }

        internal static void Ensure()
        {
            // Texture colours do not depend on scale, so they are made only once, and the null
            // check guards against creating duplicates.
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
            float scale = Scale;
            // Styles are rebuilt only when the scale moves by 0.01 or more. Example: at scale
            // 1.333 the name font is 17 * 1.333 = 22.67, which rounds to 23.
            if (Mathf.Abs(scale - _builtScale) < 0.01f && (object)_name != null) return;
            _builtScale = scale;
            _name = MakeStyle(Mathf.RoundToInt(17 * scale), Text, TextAnchor.MiddleLeft, FontStyle.Bold, false);
            _desc = MakeStyle(Mathf.RoundToInt(15 * scale), Text, TextAnchor.UpperLeft, FontStyle.Normal, true);
            _meta = MakeStyle(Mathf.RoundToInt(13 * scale), Dim, TextAnchor.UpperLeft, FontStyle.Normal, true);
            _title = MakeStyle(Mathf.RoundToInt(22 * scale), Gold, TextAnchor.MiddleLeft, FontStyle.Bold, false);
            _right = MakeStyle(Mathf.RoundToInt(15 * scale), Dim, TextAnchor.MiddleRight, FontStyle.Normal, false);
            _btnText = MakeStyle(Mathf.RoundToInt(15 * scale), Text, TextAnchor.MiddleCenter, FontStyle.Bold, false);
            _fieldStyle = new GUIStyle(GUI.skin.textField);
            _fieldStyle.fontSize = Mathf.RoundToInt(16 * scale);
            _fieldStyle.normal.textColor = Text;
            _fieldStyle.focused.textColor = Text;
            // Clearing every background state leaves the field drawing only text; TextField paints
            // its own box underneath from _field or _fieldFocus.
            _fieldStyle.normal.background = null;
            _fieldStyle.focused.background = null;
            _fieldStyle.hover.background = null;
            _fieldStyle.active.background = null;
            // An empty style makes an invisible, borderless hit area that Button uses to capture
            // clicks.
            _hit = new GUIStyle();
        }

        /// <summary>
        /// Each accessor calls Ensure, so callers always get styles that match the current scale.
        /// </summary>
        internal static GUIStyle Name { get { Ensure(); return _name; } }
        internal static GUIStyle Desc { get { Ensure(); return _desc; } }
        internal static GUIStyle Meta { get { Ensure(); return _meta; } }
        internal static GUIStyle Title { get { Ensure(); return _title; } }
        internal static GUIStyle Right { get { Ensure(); return _right; } }

        internal static void Fill(Rect r, Color c)
        {
            // Tints the built-in white texture through GUI.color, then restores the colour so
            // later drawing is not affected.
            if (Event.current.type != EventType.Repaint) return;
            Color old = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = old;
        }

        internal static void Window(Rect r)
        {
            Ensure();
            if (Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(r, _bg);
            Frame(r, 2f);
        }

        internal static void Card(Rect r)
        {
            Ensure();
            if (Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(r, _card);
        }

        internal static void Frame(Rect r, float t)
        {
            Ensure();
            if (Event.current.type != EventType.Repaint) return;
            // The four strips lie inside r, each t pixels thick: top, bottom, left and right.
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, t), _line);
            GUI.DrawTexture(new Rect(r.x, r.yMax - t, r.width, t), _line);
            GUI.DrawTexture(new Rect(r.x, r.y, t, r.height), _line);
            GUI.DrawTexture(new Rect(r.xMax - t, r.y, t, r.height), _line);
        }

        internal static void Label(Rect r, string text, GUIStyle style)
        {
            if (Event.current.type == EventType.Repaint) GUI.Label(r, text ?? "", style);
        }

        /// <summary>
        /// A kind of 1 draws the gold primary button, and any other kind draws the brown one. Only
        /// kind 0 gets a 1-pixel frame. Disabled buttons are drawn at 45% alpha and never show
        /// hover.
        /// </summary>
        internal static bool Button(Rect r, string text, int kind, bool enabled)
        {
            Ensure();
            bool hot = enabled && r.Contains(Event.current.mousePosition);
            if (Event.current.type == EventType.Repaint)
            {
                Color old = GUI.color;
                if (!enabled) GUI.color = new Color(old.r, old.g, old.b, old.a * 0.45f);
                GUI.DrawTexture(r, kind == 1 ? (hot ? _primaryHover : _primary) : (hot ? _btnHover : _btn));
                if (kind == 0) Frame(r, 1f);
                GUI.Label(r, text ?? "", _btnText);
                GUI.color = old;
            }
            // The actual click comes from an invisible GUI.Button placed over r. Narrowing
            // GUI.enabled keeps a disabled button from reacting, and the previous state is
            // restored afterwards for the controls that follow.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled & enabled;
            bool clicked = GUI.Button(r, GUIContent.none, _hit);
            GUI.enabled = wasEnabled;
            return clicked & enabled;
        }

        internal static string TextField(Rect r, string controlName, string value, int maxLength)
        {
            Ensure();
            // Reads the focus left by earlier events to choose the box colour, before this control
            // is named again.
            bool focused = GUI.GetNameOfFocusedControl() == controlName;
            if (Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(r, focused ? _fieldFocus : _field);
                Frame(r, 1f);
            }
            // The name must be set immediately before the control so that it attaches to this
            // TextField, which is what lets HasFocus find it.
            GUI.SetNextControlName(controlName);
            // The text sits inset 8*Scale on each side and 2*Scale top and bottom. Example: at
            // scale 1, a 300x32 box gives a 284x28 field. A null value is treated as empty text.
            return GUI.TextField(new Rect(r.x + 8f * Scale, r.y + 2f * Scale,
                r.width - 16f * Scale, r.height - 4f * Scale), value ?? "", maxLength, _fieldStyle);
        }

        internal static bool HasFocus(string controlName)
        {
            return GUI.GetNameOfFocusedControl() == controlName;
        }

        /// <summary>The uGUI layout box as an OnGUI rectangle, top-left anchored.</summary>
        internal static bool ScreenRect(Component rt, out Rect rect)
        {
            rect = new Rect();
            var rect2 = rt as RectTransform;
            // Returns false with an empty rectangle for anything that is not a RectTransform.
            if (rect2 == null) return false;
            var worldCorners = new Vector3[4];
            rect2.GetWorldCorners(worldCorners);
            // Canvases that are not in overlay mode place their corners in world
            // space, so those are projected through the canvas camera to get the
            // actual 2D box.
            Camera cam = null;
            try
            {
                // Canvas is found by name through reflection. Any failure is swallowed, which
                // leaves cam null so the world corners are used as screen positions.
                if (CanvasType != null)
                {
                    var canvas = rect2.GetComponentInParent(CanvasType);
                    if (canvas != null)
                    {
                        if (_renderMode == null) _renderMode = CanvasType.GetProperty("renderMode");
                        if (_worldCamera == null) _worldCamera = CanvasType.GetProperty("worldCamera");
                        // Render mode 0 is ScreenSpaceOverlay, where corners are already in screen
                        // pixels and no camera projection is needed.
                        int mode = _renderMode != null ? (int)_renderMode.GetValue(canvas, null) : 0;
                        if (mode != 0 && _worldCamera != null)
                            cam = _worldCamera.GetValue(canvas, null) as Camera;
                    }
                }
            }
            catch { }
            // GetWorldCorners returns bottom-left, top-left, top-right and bottom-right, so
            // indices 0 and 2 are opposite corners.
            var a = worldCorners[0];
            var b = worldCorners[2];
            if (cam != null)
            {
                a = cam.WorldToScreenPoint(a);
                b = cam.WorldToScreenPoint(b);
            }
            // Screen y grows upward but OnGUI's y grows downward, so the top edge is flipped.
            // Example: a=(100,200), b=(300,260) at a height of 1080 gives Rect(100, 820, 200, 60).
            rect = new Rect(Mathf.Min(a.x, b.x), Screen.height - Mathf.Max(a.y, b.y),
                Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y));
            return true;
        }

        /// <summary>
        /// Resolved once when the class is initialised; if the type is not found it stays null and
        /// no camera is ever used.
        /// </summary>
        private static readonly Type CanvasType = AccessTools.TypeByName("UnityEngine.Canvas");

        /// <summary>
        /// Property lookups are cached on first use so later calls skip the reflection search.
        /// </summary>
        private static PropertyInfo _renderMode, _worldCamera;
    }
}
