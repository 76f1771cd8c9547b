using System;
using UnityEngine;

namespace UltimateQOL
{
    // The vehicle unload button: a clone of the vehicle panel's own icon button with a
    // generated sprite. It rides the panel whenever the panel is placed, and is replaced by
    // the overlay button (CartUnload.OnGui's QolUi.Button) only while the panel is not placed.
    internal static class UnloadPanel
    {
        static GameObject _go;
        static InventoryGui _goGui;
        static bool _norm;
        static bool _failed;

        // Drawn position while the panel is up.
        static bool _ok;
        static Rect _rect;
        static Rect _hit;
        static Rect _labelFor;
        static int _rectFrame = -100;
        static Sprite _sprite;
        static Texture2D _tex;
        static Color _tint = Color.white;
        static Color _iconTint;
        static GameObject _iconFor; // the clone the icon was last set on
        static string _shown;
        static GUIStyle _tip;
        static float _tipScale = -1f;

        internal static void Hide() { _ok = false; UiClone.Hide(_go); }

        // Where the panel's unload button is right now (last laid-out pose), if it is up.
        internal static bool Visible(out Rect rect)
        {
            rect = _rect;
            return _ok && Time.frameCount - _rectFrame <= 2;
        }

        // One OnGui pass; false means no panel button to show and the caller draws its own.
        // A left click on the visible part uses the event and is reported through clicked.
        internal static bool Run(InventoryGui gui, out bool clicked)
        {
            clicked = false;
            var evt = Event.current;
            if (evt == null || gui == null) return false;
            if (evt.type == EventType.Repaint)
            {
                _ok = Compute(gui, out _rect, out _hit) && Draw(gui, _hit.Contains(evt.mousePosition), _hit);
                if (!_ok) { UiClone.Hide(_go); return false; }
                _rectFrame = Time.frameCount;
                if (_hit.Contains(evt.mousePosition)) DrawTip(evt.mousePosition);
                return true;
            }
            if (!_ok || Time.frameCount - _rectFrame > 2) return false;
            if (evt.type == EventType.MouseDown && evt.button == 0 && _hit.Contains(evt.mousePosition)
                && !RecycleSystem.IsDragging(gui))
            {
                evt.Use();
                clicked = true;
            }
            return true;
        }

        // The button's pose: right of the inventory panel, vertically centered on it.
        // hit = the part of it right of the panel background; only it may paint or eat events.
        static bool Compute(InventoryGui gui, out Rect rect, out Rect hit)
        {
            rect = hit = default(Rect);
            Rect p, q;
            if (gui.m_container == null || !RecycleSystem.ArmorGeometry(gui, out p, out q)) return false;
            var bkg = gui.m_container.Find("Bkg");
            Rect bg;
            if (bkg == null || !QolUi.ScreenRect(bkg, out bg))
            {
                if (!QolUi.ScreenRect(gui.m_container, out bg)) return false;
            }
            if (bg.width < 20f || bg.height < p.height) return false;
            // Overlap must never reach the whole panel.
            float overlap = Mathf.Clamp(q.xMax - p.xMin, 0f, p.width * 0.9f);
            float x = Mathf.Min(bg.xMax - overlap, Screen.width - p.width);
            rect = new Rect(x, bg.center.y - p.height * 0.5f, p.width, p.height);
            hit = rect;
            if (hit.xMin < bg.xMax) hit.xMin = bg.xMax;
            return hit.width > 8f;
        }

        // The clone button drawn at the computed rect; false when it cannot be made or placed,
        // and after a failure the overlay button is used.
        static bool Draw(InventoryGui gui, bool hover, Rect visible)
        {
            try
            {
                if (_goGui != gui || _go == null)
                {
                    if (_go != null) UnityEngine.Object.Destroy(_go);
                    _go = null;
                    _goGui = gui;
                    _norm = false;
                    _failed = false;
                    _shown = null;
                    _iconFor = null;
                    _labelFor = default(Rect);
                }
                if (_failed) return false;
                if (_go == null)
                {
                    var vehicle = RecycleSystem.ArmorPanel(gui);
                    if (vehicle == null || vehicle.parent == null) return false;
                    _go = UiClone.Make(vehicle, vehicle.parent, "UQ_Unload");
                    if (_go == null) { _failed = true; return false; }
                    _go.transform.SetSiblingIndex(vehicle.GetSiblingIndex() + 1);
                    if (_sprite == null)
                    {
                        var tex = PlaneTexture();
                        _sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                            new Vector2(0.5f, 0.5f), 100f);
                    }
                    // The button's icon color, captured once from the clone.
                    if (!UiClone.IconColor(_go, out _tint)) _tint = new Color(0.8f, 0.8f, 0.8f, 1f);
                }
                var shown = Translation.T("cu_send");
                if (shown != _shown)
                {
                    _shown = shown;
                    UiClone.FitText(_go, shown);
                    _labelFor = default(Rect);
                }
                // Hover shading: tint * 1.3 + 0.1 on RGB, alpha untouched.
                var lit = hover
                    ? new Color(Mathf.Min(1f, _tint.r * 1.3f + 0.1f), Mathf.Min(1f, _tint.g * 1.3f + 0.1f),
                        Mathf.Min(1f, _tint.b * 1.3f + 0.1f), _tint.a)
                    : _tint;
                if (!ReferenceEquals(_iconFor, _go) || lit != _iconTint)
                {
                    _iconFor = _go;
                    _iconTint = lit;
                    UiClone.SetIcon(_go, _sprite, lit);
                }
                RecycleSystem.ScaleCopy(gui, _go);
                if (!UiClone.Place(_go, _rect, ref _norm)) return false;
                if (visible != _labelFor && UiClone.ClampText(_go, visible)) _labelFor = visible;
                return true;
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Warn("Send panel: " + e.Message);
                return false;
            }
        }

        // The description tooltip style, cloned from QolUi.Desc.
        static void DrawTip(Vector2 mouse)
        {
            float s = QolUi.Scale;
            if (_tip == null || Mathf.Abs(_tipScale - s) > 0.01f)
            {
                _tipScale = s;
                _tip = new GUIStyle(QolUi.Desc);
                _tip.wordWrap = true;
            }
            var txt = Translation.T("cu_send") + "\n" + Translation.T("cu_send_tip");
            float w = 320f * s, pad = 8f * s;
            float h = QolUi.Height(_tip, txt, w - 2f * pad) + 2f * pad;
            float x = mouse.x + 18f * s, y = mouse.y + 18f * s;
            if (x + w > Screen.width) x = mouse.x - w - 8f * s;
            if (y + h > Screen.height) y = Screen.height - h;
            var r = new Rect(Mathf.Max(0f, x), Mathf.Max(0f, y), w, h);
            QolUi.Tip(r);
            QolUi.Label(new Rect(r.x + pad, r.y + pad, r.width - 2f * pad, r.height - 2f * pad), txt, _tip);
        }

        // Icon shape in shades of grey: two triangles, rasterized by a 3x3 coverage average.
        static int PlanePart(float x, float y)
        {
            if (InTriangle(x, y, 4f, 29f, 60f, 5f, 27f, 40f)) return 1; // light with a depth shade
            if (InTriangle(x, y, 27f, 40f, 60f, 5f, 38f, 59f)) return 2; // dark
            return 0;
        }

        static bool InTriangle(float px, float py, float ax, float ay, float bx, float by, float cx, float cy)
        {
            float d1 = (px - bx) * (ay - by) - (ax - bx) * (py - by);
            float d2 = (px - cx) * (by - cy) - (bx - cx) * (py - cy);
            float d3 = (px - ax) * (cy - ay) - (cx - ax) * (py - ay);
            bool neg = d1 < 0f || d2 < 0f || d3 < 0f, pos = d1 > 0f || d2 > 0f || d3 > 0f;
            return !(neg && pos);
        }

        // RGB = grey level, alpha = shape coverage (margin fades to transparent, blur included).
        static Texture2D PlaneTexture()
        {
            if (_tex != null) return _tex;
            var tex = new Texture2D(128, 128, TextureFormat.ARGB32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            var px = new Color32[128 * 128];
            for (int py = 0; py < 128; py++)
            {
                for (int px0 = 0; px0 < 128; px0++)
                {
                    float grey = 0f, opaque = 0f;
                    for (int sy = 0; sy < 3; sy++)
                        for (int sx = 0; sx < 3; sx++)
                        {
                            float tx = (px0 + (sx + 0.5f) / 3f) * 0.5f;
                            float ty = (py + (sy + 0.5f) / 3f) * 0.5f;
                            int part = PlanePart(tx, ty);
                            float fill, cov;
                            if (part == 1) { fill = Mathf.Lerp(1f, 0.78f, Mathf.Clamp01((ty - 5f) / 35f)); cov = 1f; }
                            else if (part == 2) { fill = 0.58f; cov = 1f; }
                            else
                            {
                                // dark blur margin just outside the shape
                                if (PlanePart(tx - 1.6f, ty) <= 0 && PlanePart(tx + 1.6f, ty) <= 0
                                    && PlanePart(tx, ty - 1.6f) <= 0 && PlanePart(tx, ty + 1.6f) <= 0
                                    && PlanePart(tx - 1.12f, ty - 1.12f) <= 0 && PlanePart(tx + 1.12f, ty - 1.12f) <= 0
                                    && PlanePart(tx - 1.12f, ty + 1.12f) <= 0 && PlanePart(tx + 1.12f, ty + 1.12f) <= 0)
                                    continue;
                                fill = 0.1f; cov = 0.85f;
                            }
                            grey += fill * cov;
                            opaque += cov;
                        }
                    float margin = 9f; // 3x3 samples per pixel -> 9 = fully opaque
                    byte g = (byte)Mathf.RoundToInt(Mathf.Clamp01(opaque > 0f ? grey / opaque : 1f) * 255f);
                    px[(127 - py) * 128 + px0] = new Color32(g, g, g, (byte)Mathf.RoundToInt(Mathf.Clamp01(opaque / margin) * 255f));
                }
            }
            tex.SetPixels32(px);
            tex.Apply(false, false);
            _tex = tex;
            return tex;
        }

    }
}
