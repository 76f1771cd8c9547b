using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// A square toggle drawn beside the chest panel in the inventory. It is a clone of the armor panel with a lock
    /// icon, plus a tick box and a tooltip. It sits below the chest weight bar, or below the unload panel when the
    /// two would overlap.
    /// </summary>
    internal static class IgnorePanel
    {
        // The chest weight bar, used to place the panel.
        private static readonly FieldInfo WeightField = AccessTools.Field(typeof(InventoryGui), "m_containerWeight");

        // The panel is a clone of the armor panel, placed right after it among its siblings and rebuilt when the
        // inventory changes. Its size and position are set every frame.
        private static GameObject? _go;
        private static InventoryGui? _goGui;
        /// <summary>
        /// _ok records whether the last repaint showed the panel, and clicks are taken only while
        /// it is true. _failed stays set until the inventory or the clone changes.
        /// </summary>
        private static bool _norm, _failed, _ok;
        private static Rect _rect, _hit, _labelFor;
        private static Sprite? _open, _closed;
        private static Color _iconTint;
        private static Sprite? _iconSprite;
        private static GameObject? _iconFor;
        private static string? _shown;
        private static GUIStyle? _tip;
        /// <summary>
        /// Starts far in the past so that no click is taken before the first repaint stamps a
        /// frame.
        /// </summary>
        private static int _rectFrame = -100;
        private static Color _tint = Color.white;
        /// <summary>
        /// A negative scale never matches, so the first tooltip always builds its style.
        /// </summary>
        private static float _tipScale = -1.0f;

        // Hides the panel until it is drawn again.
        internal static void Hide()
        {
            // Clearing _ok also stops clicks until a repaint shows the panel again.
            _ok = false;
            UiClone.Hide(_go);
        }

        /// <summary>
        /// Draws the panel on a repaint, with the tick box and, while hovered, the tooltip. On later events a left
        /// click inside the panel is used up and reported through <paramref name="clicked"/>. The return is whether
        /// the panel is shown.
        /// </summary>
        internal static bool Run(InventoryGui gui, bool ticked, out bool clicked)
        {
            clicked = false;
            Event? e = Event.current;
            if (e == null || gui == null)
                return false;
            if (e.type == EventType.Repaint)
            {
                // Compute writes _rect, and Draw places the clone from _rect, so Compute must run
                // first in the same repaint.
                bool g = Compute(gui, out _rect, out Rect t);
                bool hot = g && t.Contains(e.mousePosition);
                _ok = g && Draw(gui, hot, ticked, t);
                // The hit area is kept even when the panel is not shown; _ok being false is what
                // blocks the clicks.
                _hit = t;
                if (!_ok)
                {
                    UiClone.Hide(_go);
                    return false;
                }
                _rectFrame = Time.frameCount;
                // Immediate mode draws later calls over earlier ones, so the tooltip goes last and
                // covers the box.
                DrawBox(t, ticked, hot);
                if (hot)
                    DrawTip(e.mousePosition);
                return true;
            }

            // The clicks. Only after the inventory's drawing, so the frame's rectangle is there, and for a few frames after,
            // because an event is read before the frame is drawn; beyond that the rectangle is stale and the click is left alone.
            if (!_ok || Time.frameCount - _rectFrame > 2)
                return false;
            // A click made while an item is dragged is left to the inventory.
            if (e.type == EventType.MouseDown && e.button == 0 && _hit.Contains(e.mousePosition) && !RecycleSystem.IsDragging(gui))
            {
                // Used up so the inventory does not also act on the same click.
                e.Use();
                clicked = true;
            }
            return true;
        }

        /// <summary>
        /// The square in the armor panel's size, at the right edge of the container, dropped below the chest weight
        /// bar and kept on the screen. The hit area is the part of the square outside the container.
        /// </summary>
        private static bool Compute(InventoryGui gui, out Rect rect, out Rect hit)
        {
            rect = default;
            hit = default;
            if (gui.m_container == null || !RecycleSystem.ArmorGeometry(gui, out Rect a, out Rect b))
                return false;
            Transform? bkg = gui.m_container.Find("Bkg");
            Rect c;
            if (bkg == null || !QolUi.ScreenRect(bkg, out c))
            {
                if (!QolUi.ScreenRect(gui.m_container, out c))
                    return false;
            }
            // The panel is not shown for a container under 20 pixels wide or shorter than 1.2
            // panel heights.
            if (c.width < 20.0f || c.height < a.height * 1.2f)
                return false;

            // The square reaches at most 90% of its width into the container, so some of it always
            // sticks out. For example, a width of 100 with b.xMax - a.xMin = 140 gives an inset of
            // 90, which leaves 10 pixels outside.
            float inset = Mathf.Clamp(b.xMax - a.xMin, 0.0f, a.width * 0.9f);
            // Also keeps the right edge on the screen.
            float x = Mathf.Min(c.xMax - inset, Screen.width - a.width);
            // The drop used when there is no usable weight bar.
            float down = a.height * 0.3f;
            if (ContainerWeight(gui, out Rect w) && w.yMax <= c.yMax + 1.0f)
            {
                float g = c.yMax - w.yMax;                                 // a negative gap is a dead reading
                // A gap larger than one panel height is ignored, and the default drop is kept.
                if (g >= 0 && g <= a.height)
                    down = g;
            }

            // Rounded to whole pixels.
            float above = Mathf.Round(c.y + down);
            rect = new Rect(x, above, a.width, a.height);

            // Moved below the unload panel when the two overlap.
            if (UnloadPanel.Visible(out Rect u) && rect.Overlaps(u))
                rect.y = u.yMax + Mathf.Round(4.0f * QolUi.Scale);
            // Given up when it would run off the bottom of the screen.
            if (rect.yMax > Screen.height)
                return false;
            hit = rect;
            if (hit.xMin < c.xMax)                                         // only the part beside the container takes clicks
                hit.xMin = c.xMax;
            // The panel needs more than 8 pixels outside the container to be clickable. Otherwise
            // it is not shown.
            return hit.width > 8.0f;
        }

        /// <summary>The screen rectangle of the chest weight bar, or of its parent when that is not the container.</summary>
        private static bool ContainerWeight(InventoryGui gui, out Rect r)
        {
            r = default;
            try
            {
                Component? c = WeightField != null ? WeightField.GetValue(gui) as Component : null;
                if (c == null || !c.gameObject.activeInHierarchy)
                    return false;
                // The parent is used unless it is the container itself.
                return QolUi.ScreenRect(c.transform.parent != null && c.transform.parent != gui.m_container ? c.transform.parent : c.transform, out r)
                    && r.height > 4.0f;
            }
            catch
            {
                // A reflection failure counts as no weight bar.
                return false;
            }
        }

        /// <summary>
        /// Makes the clone of the armor panel once per inventory, then sets its label, its lock icon and tint, its
        /// scale and its place every frame. A failure turns the panel off for this inventory.
        /// </summary>
        private static bool Draw(InventoryGui gui, bool hover, bool ticked, Rect visible)
        {
            try
            {
                // A new inventory destroys the old clone and clears every cache tied to it,
                // including the failure flag.
                if (_goGui != gui || _go == null)
                {
                    if (_go != null)
                        UnityEngine.Object.Destroy(_go);           // the inventory has been rebuilt
                    _go = null;
                    _goGui = gui;
                    _norm = false;
                    _failed = false;
                    _shown = null;
                    _iconFor = null;
                    _labelFor = default;
                }

                // After a failure the panel stays off until the inventory changes.
                if (_failed)
                    return false;

                if (_go == null)
                {
                    Transform? armor = RecycleSystem.ArmorPanel(gui);
                    if (armor == null || armor.parent == null)
                        return false;
                    _go = UiClone.Make(armor, armor.parent, "UQ_Ignore", true, false);
                    if (_go == null)
                    {
                        _failed = true;
                        return false;
                    }
                    // Placed right after the armor panel, so it is drawn above it.
                    _go.transform.SetSiblingIndex(armor.GetSiblingIndex() + 1);

                    // The sprites are static and their textures are HideAndDontSave, so they are
                    // made once and kept across inventories.
                    if (_open == null)
                        _open = MakeSprite(false);
                    if (_closed == null)
                        _closed = MakeSprite(true);
                    // Fallback grey, used when no icon color can be read from the clone.
                    if (!UiClone.IconColor(_go, out _tint))
                        _tint = new Color(0.8f, 0.8f, 0.8f, 1.0f);
                }

                string label = Translation.T("chest_ignore_box");
                if (label != _shown)
                {
                    _shown = label;
                    UiClone.FitText(_go, label);
                    _labelFor = default;                               // a new text may need its own positioning
                }

                // Hover brightens each channel, capped at 1. For example, 0.8 gives min(1, 0.8 ×
                // 1.3 + 0.1) = 1.0, and 0.5 gives 0.75.
                Color c = hover
                    ? new Color(Mathf.Min(1.0f, _tint.r * 1.3f + 0.1f), Mathf.Min(1.0f, _tint.g * 1.3f + 0.1f), Mathf.Min(1.0f, _tint.b * 1.3f + 0.1f), _tint.a)
                    : _tint;
                Sprite? sprite = ticked ? _closed : _open;

                // The icon is set again only when the clone, the tint or the sprite changed.
                if (_iconFor != _go || c != _iconTint || sprite != _iconSprite)
                {
                    _iconFor = _go;
                    _iconTint = c;
                    _iconSprite = sprite;
                    UiClone.SetIcon(_go, sprite, c);
                }

                // Scaled like the other copies, then placed; the label is clamped to the visible part.
                RecycleSystem.ScaleCopy(gui, _go);
                // A failed placement hides the panel for this frame only and does not set _failed.
                if (!UiClone.Place(_go, _rect, ref _norm))
                    return false;
                // _labelFor is updated only when clamping succeeds, so a failed clamp is tried
                // again next frame.
                if (visible != _labelFor && UiClone.ClampText(_go, visible))
                    _labelFor = visible;
                return true;
            }
            catch (Exception e)
            {
                // Any exception turns the panel off for this inventory.
                _failed = true;
                Plugin.Warn("Ignore panel: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// The tick box near the top right corner of the visible square: a dark box with a border that brightens
        /// on hover, filled when the toggle is on.
        /// </summary>
        private static void DrawBox(Rect visible, bool ticked, bool hover)
        {
            float f = QolUi.Scale;
            // The box side is 20% of the width, kept between 10 and 16 times the scale. For
            // example, a width of 60 at scale 1 gives a side of 12 and a margin of max(5, 4.2) =
            // 5.
            float s = Mathf.Round(Mathf.Clamp(visible.width * 0.2f, 10.0f * f, 16.0f * f));
            float m = Mathf.Round(Mathf.Max(5.0f * f, visible.width * 0.07f));
            Rect b = new Rect(visible.xMax - m - s, visible.y + m, s, s);
            // The border is at least 1 pixel thick.
            float th = Mathf.Max(1.0f, Mathf.Round(1.5f * f));
            QolUi.Fill(b, new Color(0.08f, 0.07f, 0.06f, 0.85f));
            Color border = hover ? new Color(1.0f, 0.78f, 0.3f, 1.0f) : new Color(0.62f, 0.5f, 0.3f, 1.0f);
            QolUi.Fill(new Rect(b.x, b.y, b.width, th), border);
            QolUi.Fill(new Rect(b.x, b.yMax - th, b.width, th), border);
            QolUi.Fill(new Rect(b.x, b.y, th, b.height), border);
            QolUi.Fill(new Rect(b.xMax - th, b.y, th, b.height), border);
            if (ticked)
            {
                // The fill inset is at least 2 pixels. For example, a side of 12 gives an inset of
                // 3 and a 6 pixel fill.
                float t = Mathf.Max(2.0f, Mathf.Round(s * 0.22f));
                QolUi.Fill(new Rect(b.x + t, b.y + t, b.width - t * 2.0f, b.height - t * 2.0f), new Color(1.0f, 0.76f, 0.2f, 1.0f));
            }
        }

        /// <summary>
        /// The tooltip beside the mouse, kept on the screen. Its style is built once per scale and wraps the text.
        /// </summary>
        private static void DrawTip(Vector2 mouse)
        {
            float f = QolUi.Scale;
            // The style is rebuilt when the scale changes by more than 0.01.
            if (_tip == null || Mathf.Abs(_tipScale - f) > 0.01f)
            {
                _tipScale = f;
                _tip = new GUIStyle(QolUi.Desc);
                _tip.wordWrap = true;
            }
            string text = Translation.T("chest_ignore_box") + "\n" + Translation.T("chest_ignore_tip");
            float w = 320.0f * f;
            float pad = 8.0f * f;
            float h = QolUi.Height(_tip, text, w - pad * 2.0f) + pad * 2.0f;
            float x = mouse.x + 18.0f * f;
            float y = mouse.y + 18.0f * f;
            // The tooltip flips to the left of the mouse when it would pass the right edge.
            if (x + w > Screen.width)
                x = mouse.x - w - 8.0f * f;
            if (y + h > Screen.height)
                y = Screen.height - h;
            // Clamped to 0, so a tooltip larger than the screen starts at the top left.
            Rect r = new Rect(Mathf.Max(0.0f, x), Mathf.Max(0.0f, y), w, h);
            QolUi.Tip(r);
            QolUi.Label(new Rect(r.x + pad, r.y + pad, r.width - pad * 2.0f, r.height - pad * 2.0f), text, _tip);
        }

        /// <summary>Which part of the drawn lock a point of its square is on: the body, the shackle, or the keyhole.</summary>
        private static int LockPart(float x, float y, bool closed)
        {
            // The body is a rounded block from y=30 to y=58; the shackle sits higher when the lock is open, and then
            // its right leg stops short of the body.
            if (x >= 14.0f && x <= 50.0f && y >= 30.0f && y <= 58.0f)
            {
                // The body is a rounded rectangle. A point belongs to it when it lies within 4
                // units of the inner rectangle 18..46 × 34..54, which gives corners of radius 4.
                float nx = Mathf.Clamp(x, 18.0f, 46.0f);
                float ny = Mathf.Clamp(y, 34.0f, 54.0f);
                if ((x - nx) * (x - nx) + (y - ny) * (y - ny) <= 16.0f)
                {
                    float hx = x - 32.0f;
                    float hy = y - 41.0f;
                    // The keyhole is a circle of radius 4 at (32, 41) plus a slot 3.6 wide down to
                    // y = 51. The return values are 0 for none, 1 for body, 2 for shackle and 3
                    // for keyhole.
                    if (hx * hx + hy * hy <= 16.0f || (Mathf.Abs(hx) <= 1.8f && y >= 41.0f && y <= 51.0f))
                        return 3;
                    return 1;
                }
                // A corner point outside the rounding returns here and is never tested against the
                // shackle.
                return 0;
            }
            float top = closed ? 30.0f : 21.0f;
            float hp = x - 32.0f;
            float vp = y - top;
            float rr = Mathf.Sqrt(hp * hp + vp * vp);
            // The shackle's arch is a ring between radius 9 and 14 around (32, top), above top.
            if (y <= top && rr <= 14.0f && rr >= 9.0f)
                return 2;
            if (y > top && y < 30.0f)
            {
                if (x >= 18.0f && x <= 23.0f)
                    return 2;
                // The open lock's right leg reaches only 3 units below top.
                if (x >= 41.0f && x <= 46.0f && (closed || y <= top + 3.0f))
                    return 2;
            }
            return 0;
        }

        private static Sprite MakeSprite(bool closed)
        {
            Texture2D tex = LockTexture(closed);
            // The pivot is centred, at 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0.0f, 0.0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100.0f);
        }

        /// <summary>
        /// The lock icon as a 128 pixel texture, sampled 3x3 per pixel, in shades of grey with a soft shadow
        /// around it, for the clone to tint. Open or closed by the flag.
        /// </summary>
        private static Texture2D LockTexture(bool closed)
        {
            const int n = 128;
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false);
            // HideAndDontSave keeps the texture through scene loads.
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            Color32[] px = new Color32[n * n];
            const int s = 3;
            for (int j = 0; j < n; j++)
            {
                for (int i = 0; i < n; i++)
                {
                    float r = 0.0f;
                    float cov = 0.0f;
                    for (int sy = 0; sy < s; sy++)
                    {
                        for (int sx = 0; sx < s; sx++)
                        {
                            // The 128 pixels map onto 64 lock units. Each sample sits at a
                            // sub-pixel centre; for example, pixel 0, sample 0 lands at (0 + 1/6)
                            // × 0.5 ≈ 0.083.
                            float x = (i + (sx + 0.5f) / s) * 0.5f;
                            float y = (j + (sy + 0.5f) / s) * 0.5f;
                            int part = LockPart(x, y, closed);
                            float v;
                            float p;
                            if (part == 1)
                            {
                                v = Mathf.Lerp(1.0f, 0.76f, Mathf.Clamp01((y - 30.0f) / 28.0f));   // the body, darker toward the bottom
                                p = 1.0f;
                            }
                            else if (part == 2)
                            {
                                v = 0.6f;                                                           // the shackle
                                p = 1.0f;
                            }
                            else if (part == 3)
                            {
                                v = 0.12f;                                                          // the keyhole, dark
                                p = 1.0f;
                            }
                            else
                            {
                                // points with no part of the lock close by stay empty
                                if (LockPart(x - 1.6f, y, closed) <= 0 && LockPart(x + 1.6f, y, closed) <= 0 && LockPart(x, y - 1.6f, closed) <= 0 && LockPart(x, y + 1.6f, closed) <= 0
                                    && LockPart(x - 1.12f, y - 1.12f, closed) <= 0 && LockPart(x + 1.12f, y - 1.12f, closed) <= 0 && LockPart(x - 1.12f, y + 1.12f, closed) <= 0 && LockPart(x + 1.12f, y + 1.12f, closed) <= 0)
                                    continue;
                                v = 0.1f;                                                           // the shadow
                                p = 0.85f;
                            }
                            r += v * p;
                            cov += p;
                        }
                    }
                    // Span is the 3×3 sample count, so the alpha is the covered fraction. A pixel
                    // that is all shadow gets 0.85 × 255 ≈ 217.
                    const float span = 9.0f;
                    // The grey is the weighted average of the samples. A pixel with no coverage is
                    // white but fully transparent.
                    byte g = (byte)Mathf.RoundToInt(Mathf.Clamp01(cov > 0.0f ? r / cov : 1.0f) * 255.0f);
                    // Rows are flipped because the texture's row 0 is at the bottom, while lock y
                    // grows downward.
                    px[(n - 1 - j) * n + i] = new Color32(g, g, g, (byte)Mathf.RoundToInt(Mathf.Clamp01(cov / span) * 255.0f));
                }
            }
            t.SetPixels32(px);
            // Uploaded without mipmaps, and kept readable.
            t.Apply(false, false);
            return t;
        }
    }
}
