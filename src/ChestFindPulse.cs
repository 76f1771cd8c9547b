/*
 * Makes a chest glow and pulse for a set number of seconds and floats a gold "label xN" caption
 * above it. Begin attaches one component per chest, or reuses the one already there, and calls
 * Restart. Restart captures up to eight child renderers together with their existing property
 * blocks. Update writes a pulsing tint into those renderers every frame; once the end time passes,
 * it puts the captured blocks back and removes the component. OnGUI draws the caption on repaint
 * while the pulse lasts, and OnDisable restores the blocks as well. All timing uses unscaled time,
 * so pausing or slowing the game does not stretch the effect.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace UltimateQOL
{
    internal sealed class ChestFindPulse : MonoBehaviour
    {
        private static readonly int EmissionProperty = Shader.PropertyToID("_EmissionColor");
        private static readonly int ColorProperty = Shader.PropertyToID("_Color");
        private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// Glow is an HDR tint, with components above 1, that the colour property is blended toward
        /// at full pulse strength; Emit is scaled by that same strength and written as the emission
        /// colour.
        /// </summary>
        private static readonly Color Glow = new Color(2.4f, 1.7f, 0.4f, 1f);
        private static readonly Color Emit = new Color(0.9f, 0.55f, 0.08f, 1f);
        /// <summary>
        /// One captured renderer: its property block as it was before any pulse, which colour
        /// property its shared material exposes, and whether that material also has an emission
        /// colour.
        /// </summary>
        private struct Target
        {
            internal Renderer Renderer;
            internal MaterialPropertyBlock Before;
            internal int ShaderColor;
            internal bool Emission;
        }
        private readonly List<Target> _parts = new List<Target>(8);
        private MaterialPropertyBlock _pulse;
        private float _end;
        private float _start;
        private string _label;
        private int _count;
        /// <summary>
        /// A value of -1 forces the caption to be measured again on the next repaint.
        /// </summary>
        private float _textScale = -1f;

        internal static void Begin(Container chest, string label, int count, float seconds)
        {
            // Nothing runs on a dedicated server, where no one sees the glow or caption, or when
            // no network instance exists.
            if (chest == null || ZNet.instance == null || ZNet.instance.IsDedicated()) return;
            ChestFindPulse p = chest.GetComponent<ChestFindPulse>();
            // A repeated call on the same chest reuses its component, so the pulse is extended
            // rather than stacked.
            if (p == null) p = chest.gameObject.AddComponent<ChestFindPulse>();
            p.Restart(label, count, seconds);
        }

        private static GUIStyle _style;
        private static GUIStyle _shadow;
        private static float _styleScale = -1f;
        private string _text;
        private Vector2 _textSize;

        private void Awake()
        {
            useGUILayout = false;
        }

        private void Restart(string label, int count, float seconds)
        {
            _label = label;
            _count = count;
            _text = null;
            _textScale = -1f;
            // Renderers are gathered only on the first start, so a restart mid-pulse keeps the
            // original blocks and never records the glow itself as the state to restore.
            if (_parts.Count == 0)
            {
                var all = GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < all.Length && _parts.Count < 8; i++)
                {
                    Renderer r = all[i];
                    if (r == null || r.sharedMaterial == null) continue;
                    // The code prefers _Color and falls back to _BaseColor; 0 marks "neither", and
                    // such renderers are skipped.
                    int prop = r.sharedMaterial.HasProperty(ColorProperty) ? ColorProperty : r.sharedMaterial.HasProperty(BaseColorProperty) ? BaseColorProperty : 0;
                    if (prop == 0) continue;
                    MaterialPropertyBlock before = new MaterialPropertyBlock();
                    r.GetPropertyBlock(before);
                    _parts.Add(new Target { Renderer = r, Before = before, ShaderColor = prop, Emission = r.sharedMaterial.HasProperty(EmissionProperty) });
                }
            }
            float now = Time.unscaledTime;
            // The start time resets only when the previous pulse has already ended, so a restart
            // mid-pulse keeps the beat phase and skips the fade-in, only pushing the end time out.
            if (_end <= now) _start = now;
            _end = now + seconds;
            enabled = true;
        }

        private void Update()
        {
            float now = Time.unscaledTime;
            if (now >= _end)
            {
                for (int i = 0; i < _parts.Count; i++)
                    if (_parts[i].Renderer != null) _parts[i].Renderer.SetPropertyBlock(_parts[i].Before);
                // Destroying the component also triggers OnDisable, which writes the same captured
                // blocks once more.
                Destroy(this);
                return;
            }
            if (_pulse == null) _pulse = new MaterialPropertyBlock();
            float age = now - _start;
            // The envelope ramps from 0 to 1 over the first 0.25 s and back to 0 over the last 0.6
            // s; for example, at age 0.1 s it is 0.4, and 0.3 s before the end it is 0.5.
            float env = Mathf.Clamp01(age / 0.25f) * Mathf.Clamp01((_end - now) / 0.6f);
            // The beat swings between 0.3 and 1.0 at 4.2 radians per second, which is about 1.5 s
            // per cycle.
            float beat = 0.65f + 0.35f * Mathf.Cos(age * 4.2f);
            float k = env * beat;
            Color glow = Color.Lerp(Color.white, Glow, k);
            Color emit = Emit * k;
            for (int i = 0; i < _parts.Count; i++)
            {
                Target t = _parts[i];
                if (t.Renderer == null) continue;
                // The renderer's current block is read into the reused scratch block first, so
                // other properties already set on it survive and only colour and emission are
                // overwritten.
                t.Renderer.GetPropertyBlock(_pulse);
                _pulse.SetColor(t.ShaderColor, glow);
                if (t.Emission) _pulse.SetColor(EmissionProperty, emit);
                t.Renderer.SetPropertyBlock(_pulse);
            }
        }

        private void OnGUI()
        {
            if (Event.current.type != EventType.Repaint || Time.unscaledTime >= _end || string.IsNullOrEmpty(_label)) return;
            Camera cam = Utils.GetMainCamera();
            if (cam == null) return;
            // The caption is anchored 1.6 units above the chest's pivot; points behind the camera
            // (z <= 0) or outside the screen draw nothing.
            Vector3 screen = cam.WorldToScreenPoint(transform.position + Vector3.up * 1.6f);
            if (screen.z <= 0f || screen.x < 0f || screen.x > Screen.width || screen.y < 0f || screen.y > Screen.height) return;
            float s = QolUi.Scale;
            // The styles are static and shared by every chest, and are rebuilt only when the UI
            // scale moves by at least 0.01; the font is 15 at scale 1 and never smaller than 11.
            if (_style == null || Mathf.Abs(_styleScale - s) >= 0.01f)
            {
                _styleScale = s;
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                    fontSize = Mathf.Max(11, Mathf.RoundToInt(15 * s)),
                    wordWrap = false,
                    clipping = TextClipping.Overflow,
                    padding = new RectOffset(0, 0, 0, 0),
                    margin = new RectOffset(0, 0, 0, 0),
                };
                _style.normal.textColor = new Color(1f, 0.82f, 0.4f, 1f);
                _shadow = new GUIStyle(_style);
                _shadow.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
            }
            // The text is built once per Restart; for example, label "Wood" with count 12 gives
            // "Wood  x12".
            if (_text == null) _text = _label + "  x" + _count;
            if (_textScale != s)
            {
                _textScale = s;
                _textSize = _style.CalcSize(new GUIContent(_text));
            }
            // The caption alpha follows the same 0.6 s fade-out as the glow.
            float fade = Mathf.Clamp01((_end - Time.unscaledTime) / 0.6f);
            Color prev = GUI.color;
            string line = _text;
            float w = _textSize.x + 8f * s;
            float h = _textSize.y + 4f * s;
            // Screen y is flipped because GUI coordinates start at the top; the box is centred
            // horizontally on the anchor and sits just above it.
            Rect r = new Rect(Mathf.Round(screen.x - w * 0.5f), Mathf.Round(Screen.height - screen.y - h), w, h);
            GUI.color = new Color(1f, 1f, 1f, fade);
            // A black shadow is drawn one pixel down and to the right first, then the gold text
            // goes over it.
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), line, _shadow);
            GUI.Label(r, line, _style);
            GUI.color = prev;
        }

        private void OnDisable()
        {
            for (int i = 0; i < _parts.Count; i++)
                if (_parts[i].Renderer != null) _parts[i].Renderer.SetPropertyBlock(_parts[i].Before);
        }
    }
}
