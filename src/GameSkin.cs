using System;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>Lets the mod's own Unity interface wear the game's wood look: the framed panel and the carved
    /// bordered buttons from the game's own art, with the game's serif face when that font is already loaded
    /// and the current language is one the face covers; otherwise the normal font is used.
    /// </summary>
    internal static class GameSkin
    {
        static Sprite _panel, _button, _sunken;
        static Font _font;
        static int _tries;
        static float _nextTry;
        static GUIStyle _buttonText;
        static float _styleScale = -1;
        static Font _buttonFont;

        /// <summary>Button kinds for <see cref="Button"/>: the neutral tint and the positive gold one.</summary>
        internal const int Plain = 0, Primary = 1;

        /// <summary>
        /// Ready triggers a load attempt and turns true only once a panel sprite has been found and
        /// passes Usable.
        /// </summary>
        internal static bool Ready { get { Load(); return _panel != null; } }

        internal static Font Font
        {
            get
            {
                Load();
                // Only a dynamic font can be drawn at the scaled sizes the styles ask for, so a
                // fixed-size font counts as no font.
                if (_font == null || !_font.dynamic) return null;
                // The serif face only has the letters of these languages.
                switch (Translation.Current)
                {
                    case "English":
                    case "Spanish":
                    case "Italian":
                    case "Swedish":
                    case "German":
                    case "French":
                    case "Portuguese_Brazilian":
                    case "Portuguese_European":
                    case "Dutch":
                        return _font;
                    default:
                        return null;
                }
            }
        }

        internal static void WarmUp() { Load(); }

        static void Load()
        {
            // Nothing is scanned again once a panel is found, after 8 counted attempts, or before
            // the next scheduled time.
            if (_panel != null || Time.unscaledTime < _nextTry || _tries >= 8) return;
            // Attempts only count once a player exists; retries wait 10 s at first, later 60 s.
            if (Player.m_localPlayer != null) _tries++;
            // The first two counted attempts are followed by 10 s waits and later ones by 60 s.
            // Before a player exists the count stays 0, so scans repeat every 10 s without using
            // up attempts.
            _nextTry = Time.unscaledTime + (_tries < 3 ? 10 : 60);
            try
            {
                Sprite sp1 = null, sp2 = null, sp3 = null;
                // One scan for all the art: FindObjectsOfTypeAll is not cheap.
                foreach (Sprite sp in Resources.FindObjectsOfTypeAll<Sprite>())
                {
                    if (sp == null) continue;
                    switch (sp.name)
                    {
                        case "woodpanel_trophys": if (sp1 == null) sp1 = sp; break;   // framed trophy panel
                        case "woodpanel_settings": if (sp2 == null) sp2 = sp; break;  // framed options panel
                        // The button and recess sprites are fields, so a good one from an earlier
                        // scan is kept. The panel candidates are local and are found anew on each
                        // scan.
                        case "button": if (_button == null) _button = sp; break;      // carved bordered button
                        case "item_background_sunken": if (_sunken == null) _sunken = sp; break; // dark recess
                        case "panel_interior_bkg_128": if (sp3 == null) sp3 = sp; break; // fallback recess
                    }
                }
                // The trophy panel is preferred and the options panel is the fallback.
                _panel = Usable(sp1) ? sp1 : Usable(sp2) ? sp2 : null;
                if (!Usable(_button)) _button = null;
                if (!Usable(_sunken)) _sunken = Usable(sp3) ? sp3 : null;

                // The first AveriaSerifLibre font is taken, and any later name containing "Bold"
                // replaces it, so a bold cut wins when one is loaded.
                if (_font == null)
                {
                    foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                    {
                        if (f == null) continue;
                        if (f.name.StartsWith("AveriaSerifLibre", StringComparison.Ordinal)
                            && (_font == null || f.name.IndexOf("Bold", StringComparison.Ordinal) >= 0)) _font = f;
                    }
                }
            }
            catch { _panel = null; }
        }

        // A sprite can outlive its texture; missing textures and degenerate rects are rejected.
        static bool Usable(Sprite sp)
        {
            if (sp == null || sp.texture == null) return false;
            // textureRect throws for tightly packed sprites. Such a sprite is unusable, as is one
            // 2 px or less on a side.
            try { Rect r = sp.textureRect; return r.width > 2f && r.height > 2f; }
            catch { return false; }
        }

        internal static GUIStyle ButtonText
        {
            get
            {
                float sc = QolUi.Scale; Font f = Font;
                // The cast compares plain references rather than using Unity's overloaded
                // equality. A scale change beyond 0.01 or a font change, such as after a language
                // switch, rebuilds the style.
                if (_buttonText == null || Mathf.Abs(_styleScale - sc) > 0.01f || (object)f != _buttonFont)
                {
                    _styleScale = sc; _buttonFont = f;
                    _buttonText = new GUIStyle(GUI.skin.label);
                    // 15 px at scale 1; at scale 1.4 it is 21.
                    _buttonText.fontSize = Mathf.RoundToInt(15 * sc);
                    _buttonText.fontStyle = FontStyle.Bold;
                    _buttonText.alignment = TextAnchor.MiddleCenter;
                    _buttonText.normal.textColor = new Color(1f, 0.93f, 0.8f, 1f);
                    _buttonText.clipping = TextClipping.Clip;
                    _buttonText.wordWrap = false;
                    if (f != null) _buttonText.font = f;
                }
                return _buttonText;
            }
        }

        /// <summary>Frame for a panel body; false when the art or its textures are gone, so the caller still
        /// has something to draw on and nothing throws.</summary>
        internal static bool Panel(Rect r)
        {
            Load();
            if (_panel == null) return false;
            // Layout and input events return true without drawing, so callers lay out the same way
            // on every event.
            if (Event.current.type != EventType.Repaint) return true;
            float u = QolUi.Scale * 0.6f;     // wood frame: a narrow bordered strip
            float grow = 6f * QolUi.Scale;    // the frame is drawn around the body, not over it
            // At scale 1 the frame rect is 6 px larger on each side, making it 12 px wider and
            // taller than the body.
            r = new Rect(r.x - grow, r.y - grow, r.width + grow * 2, r.height + grow * 2);
            Color prev = GUI.color; GUI.color = Color.white;
            Sliced(r, _panel, u);
            GUI.color = prev;
            // The art is wood with a paper interior, so a translucent dark plate goes over it to keep contrast.
            Vector4 b = _panel.border * u;
            // The plate sits inside the frame by half the scaled border. Sprite.border is left,
            // bottom, right, top, so b.x and b.w are the left and top insets.
            QolUi.Fill(new Rect(r.x + b.x * 0.5f, r.y + b.w * 0.5f,
                r.width - (b.x + b.z) * 0.5f, r.height - (b.y + b.w) * 0.5f), new Color(0.03f, 0.02f, 0.01f, 0.3f));
            return true;
        }

        /// <summary>Carved gold bordered button; kind 0 neutral, 1 positive.</summary>
        internal static bool Button(Rect r, int kind, bool hover)
        {
            Load();
            // A missing panel also stops the button from being drawn, so buttons and panels switch
            // between the game art and the fallback together.
            if (_button == null || _panel == null) return false;
            Color prev = GUI.color;
            Color tint = kind == 1 ? new Color(1f, 0.8f, 0.42f, 1f) : new Color(0.82f, 0.74f, 0.64f, 1f);
            // Hover raises each channel by 20%, capped at 1.25; the positive tint's red of 1
            // becomes 1.2.
            if (hover) tint = new Color(Mathf.Min(1.25f, tint.r * 1.2f), Mathf.Min(1.25f, tint.g * 1.2f),
                Mathf.Min(1.25f, tint.b * 1.2f), 1f);
            // The caller's alpha is kept, so fading still works.
            GUI.color = new Color(tint.r, tint.g, tint.b, prev.a);
            Sliced(r, _button, QolUi.Scale * 0.5f);
            GUI.color = prev;
            return true;
        }

        internal static bool Sunken(Rect r, bool focus = false)
        {
            Load();
            if (_sunken == null || _panel == null) return false;
            if (Event.current.type != EventType.Repaint) return true;
            Color prev = GUI.color;
            GUI.color = focus ? new Color(1f, 0.92f, 0.75f, prev.a) : new Color(0.85f, 0.85f, 0.85f, prev.a);
            Sliced(r, _sunken, QolUi.Scale * 0.5f);
            GUI.color = prev;
            return true;
        }

        static Texture2D _barBack, _barThumb, _savedBack, _savedThumb;
        static bool _barsOn;

        /// <summary>A gold scrollbar instead of the grey engine strip, restored by EndBars.
        /// Call before the scroll views that a menu draws.</summary>
        internal static void BeginBars()
        {
            // A second call without EndBars does nothing, so the saved originals are never
            // overwritten by the gold textures.
            if (_barsOn || !Ready) return;
            if (_barBack == null)
            {
                _barBack = Solid(new Color(0f, 0f, 0f, 0.35f));
                _barThumb = Solid(new Color(0.78f, 0.56f, 0.22f, 0.9f));
            }
            GUISkin gs = GUI.skin;
            _savedBack = gs.verticalScrollbar.normal.background;
            _savedThumb = gs.verticalScrollbarThumb.normal.background;
            gs.verticalScrollbar.normal.background = _barBack;
            gs.verticalScrollbarThumb.normal.background = _barThumb;
            _barsOn = true;
        }

        internal static void EndBars()
        {
            if (!_barsOn) return;
            _barsOn = false;
            GUISkin gs = GUI.skin;
            gs.verticalScrollbar.normal.background = _savedBack;
            gs.verticalScrollbarThumb.normal.background = _savedThumb;
        }

        static Texture2D Solid(Color c)
        {
            Texture2D t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.SetPixel(0, 0, c); t.Apply();
            // HideAndDontSave keeps the textures from being unloaded with a scene or by
            // unused-asset cleanup.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        /// <summary>
        /// These shared buffers mean Sliced allocates nothing per call, but it must not be
        /// re-entered.
        /// </summary>
        readonly static float[] Xs = new float[4], Ys = new float[4], Us = new float[4], Vs = new float[4];

        /// <summary>Sprite split into nine pieces: the border keeps its real thickness (scaled only when the
        /// box is smaller than the art), the middle stretches. A near-zero border collapses into stretching.</summary>
        internal static void Sliced(Rect r, Sprite sp, float scale)
        {
            if (Event.current.type != EventType.Repaint || sp == null) return;
            Texture2D tex = sp.texture;
            if (tex == null || r.width <= 0f || r.height <= 0f) return;
            Rect tr = sp.textureRect;
            Vector4 border = sp.border;
            float left = border.x * scale, bottom = border.y * scale, right = border.z * scale, top = border.w * scale;
            // A 20 px left and right border in a 30 px wide box gives fit 0.75 and 15 px borders.
            // The middle column is then 0 wide and is skipped.
            float fit = Mathf.Min(1f, r.width / Mathf.Max(1f, left + right));
            float fity = Mathf.Min(1f, r.height / Mathf.Max(1f, top + bottom));
            left *= fit; right *= fit; top *= fity; bottom *= fity;

            float texW = tex.width, texH = tex.height;
            Xs[0] = r.x; Xs[1] = r.x + left; Xs[2] = r.xMax - right; Xs[3] = r.xMax;
            Ys[0] = r.y; Ys[1] = r.y + top; Ys[2] = r.yMax - bottom; Ys[3] = r.yMax;
            // Texture coordinates use the unscaled border in texture pixels.
            Us[0] = tr.x / texW; Us[1] = (tr.x + border.x) / texW; Us[2] = (tr.xMax - border.z) / texW; Us[3] = tr.xMax / texW;
            // GUI y grows downward while texture v grows upward, so Vs[0] is the top edge of the
            // sprite.
            Vs[0] = tr.yMax / texH; Vs[1] = (tr.yMax - border.w) / texH; Vs[2] = (tr.y + border.y) / texH; Vs[3] = tr.y / texH;
            for (int i = 0; i < 3; i++)
            {
                float hh = Ys[i + 1] - Ys[i];
                // Empty rows and columns are skipped, so a collapsed middle draws nothing.
                if (hh <= 0.01f) continue;
                for (int j = 0; j < 3; j++)
                {
                    float ww = Xs[j + 1] - Xs[j];
                    if (ww <= 0.01f) continue;
                    GUI.DrawTextureWithTexCoords(new Rect(Xs[j], Ys[i], ww, hh), tex,
                        new Rect(Us[j], Vs[i + 1], Us[j + 1] - Us[j], Vs[i] - Vs[i + 1]), true);
                }
            }
        }

        internal static readonly Color HoverFill = new Color(1f, 0.78f, 0.35f, 0.13f);
        internal static readonly Color Stripe = new Color(0f, 0f, 0f, 0.14f);
        internal static readonly Color CardFill = new Color(0f, 0f, 0f, 0.3f);
        internal static readonly Color Line = new Color(1f, 0.72f, 0.1f, 0.35f);
    }
}
