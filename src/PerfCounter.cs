/*
 * Draws a frame-rate readout through IMGUI and holds three Harmony prefixes that cut game work by
 * PerfSystem flags. Draw runs only on Repaint with the option on, a local player and HUD present,
 * and no panel, menu or freecam up. The text and its measured size are cached in static fields and
 * rebuilt only when needed. The box and colours follow the config on every repaint.
 */
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // ---- draw (IMGUI OnGUI) ------------------------------------------------
    internal static class PerfCounter
    {
        private static readonly GUIContent Content = new GUIContent();
        private static string _text = "";
        private static int _shownFps = -1;
        /// <summary>
        /// Frame time in tenths of a millisecond: 16.74 ms is kept as 167 and shown as 16.7.
        /// </summary>
        private static int _shownMs10 = -1;
        private static int _sample = -1;
        private static GUIStyle _style;
        private static bool _shownWithMs;
        /// <summary>
        /// Starts at -1 while fs is at least 8, so the first draw always rebuilds.
        /// </summary>
        private static int _fontSize = -1;
        private static Vector2 _size;


        internal static void Draw()
        {
            // drawn on repaint only
            if (Event.current.type != EventType.Repaint) return;
            if (Cfg.PfFps == null || !Cfg.PfFps.Value || PerfSystem.Headless) return;
            if (Player.m_localPlayer == null || Hud.instance == null) return;
            // hidden behind open panels, menus, a hidden HUD and the admin freecam
            if (ConfigPanel.IsOpen || InventoryGui.IsVisible() || Minimap.IsOpen()
                || Menu.IsVisible() || Hud.instance.m_userHidden || AdminFreecam.Active) return;
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label);
                _style.alignment = TextAnchor.MiddleLeft;
                _style.fontStyle = FontStyle.Bold;
                _style.wordWrap = false;
                _style.clipping = TextClipping.Overflow;
                _style.padding = new RectOffset(0, 0, 0, 0);
                _style.margin = new RectOffset(0, 0, 0, 0);
            }
            // size + "full milliseconds" option change the string and the box; the font is
            // rounded to a whole size, and the size caps at 300%
            int fs = Mathf.Max(8, Mathf.RoundToInt(13f * QolUi.Scale
                                                        * Mathf.Clamp(Cfg.PfFpsSize.Value, 50, 300) * 0.01f));
            bool showMs = Cfg.PfFpsMs != null && Cfg.PfFpsMs.Value;
            // frame + counter unchanged → the last text and box are still right
            float pad;
            Rect box;
            Rect boxLabelRect;
            int alpha;

            // Font example at UI scale 1: size 100 gives 13 and size 300 gives 39. Size 10 is
            // clamped to 50, which gives 6.5, rounds to 6 and is raised to 8.
            if (PerfSystem.Sample != _sample || showMs != _shownWithMs || fs != _fontSize)
            {
                _sample = PerfSystem.Sample;
                int fps = Mathf.RoundToInt(PerfSystem.Fps);
                int ms = Mathf.RoundToInt(PerfSystem.FrameMs * 10f);
                // A new sample that rounds to the same FPS, and to the same tenth of a ms when
                // that is shown, keeps the old text and skips CalcSize.
                if (fps != _shownFps || showMs != _shownWithMs || (showMs && ms != _shownMs10)
                    || fs != _fontSize || _text.Length == 0)
                {
                    _shownFps = fps;
                    _shownMs10 = ms;
                    _shownWithMs = showMs;
                    _text = showMs
                        ? fps.ToString(CultureInfo.InvariantCulture) + " FPS · " + (ms / 10f).ToString("0.0", CultureInfo.InvariantCulture) + " ms"
                        : fps.ToString(CultureInfo.InvariantCulture) + " FPS";
                    _fontSize = fs;
                    _style.fontSize = fs;
                    Content.text = _text;
                    _size = _style.CalcSize(Content);
                }
            }
            // At font 13 pad is 3.9: the box adds 7.8 to the text width and 2.34 to its height,
            // and the label sits 1.17 down, centred.
            pad = Mathf.Max(2f, fs * 0.3f);
            box = new Rect(Cfg.PfFpsX.Value, Cfg.PfFpsY.Value, _size.x + pad * 2f, _size.y + pad * 0.6f);
            boxLabelRect = new Rect(box.x + pad, box.y + pad * 0.3f, _size.x + 2f, _size.y);
            alpha = Mathf.Clamp(Cfg.PfFpsBg.Value, 0, 100);
            if (alpha > 0) QolUi.Fill(box, new Color(0f, 0f, 0f, alpha * 0.01f));
            Color prev = GUI.color;
            if (alpha < 35) // plain draw needs its own contrast; over a real panel it's a double edge
            {
                GUI.color = new Color(0f, 0f, 0f, 0.8f);
                GUI.Label(new Rect(boxLabelRect.x + 1f, boxLabelRect.y + 1f, boxLabelRect.width, boxLabelRect.height), Content, _style);
            }
            GUI.color = new Color(Mathf.Clamp(Cfg.PfFpsR.Value, 0, 255) / 255f,
                                  Mathf.Clamp(Cfg.PfFpsG.Value, 0, 255) / 255f,
                                  Mathf.Clamp(Cfg.PfFpsB.Value, 0, 255) / 255f, 1f);
            GUI.Label(boxLabelRect, Content, _style);
            GUI.color = prev;
        }
    }

    // ---- floating damage numbers, switchable off ----
    [HarmonyPatch(typeof(DamageText), "AddInworldText")]
    internal static class PerfDamageTextPatch
    {
        /// <summary>
        /// A false return skips the original, so no damage text is added while NoDamageText is set.
        /// </summary>
        private static bool Prefix() { return !PerfSystem.NoDamageText; }
    }

    // ---- flickering lights beyond the camera area ----
    [HarmonyPatch(typeof(LightFlicker), "CustomUpdate")]
    internal static class PerfFlickerPatch
    {
        /// <summary>
        /// Runs the original when the limit is off (d2 at or below 0) or m_ttl is positive.
        /// Otherwise it runs only within the root of d2 from CamPos, so d2 = 900 keeps lights
        /// within 30 units.
        /// </summary>
        private static bool Prefix(LightFlicker __instance)
        {
            float d2 = PerfSystem.FlickerD2;
            if (d2 <= 0f || __instance.m_ttl > 0f) return true;
            return (__instance.transform.position - PerfSystem.CamPos).sqrMagnitude <= d2;
        }
    }

    // ---- the small minimap: slower dynamic pin refresh ----
    [HarmonyPatch(typeof(Minimap), "UpdateDynamicPins")]
    internal static class PerfMinimapPatch
    {
        private static float _acc;
        private static bool Prefix(Minimap __instance, ref float dt)
        {
            // Leaving small mode or switching the option off clears the stored time.
            if (!PerfSystem.MinimapLight || __instance.m_mode != Minimap.MapMode.Small)
            { _acc = 0f; return true; }
            _acc += dt;
            // At 0.1 s per call, two calls are skipped and the third runs with dt = 0.3.
            if (_acc < 0.25f) return false;
            dt = _acc;      // the icons cover the interval they were skipped over
            _acc = 0f;
            return true;
        }
    }

}
