/*
 * Tints up to eight renderers under this object green for a few seconds and draws floating "+count
 * name" labels above it. StartPulse captures each renderer's current property block once, adds the
 * credited amount to a per-name tally and pushes the end time forward. Update builds a pulsing
 * colour every frame and writes it through one shared block, then restores the captured blocks and
 * destroys the component once the end time passes. OnGUI draws the tally rows while time remains.
 * All timing uses unscaled time, so time-scale changes do not affect it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;



namespace UltimateQOL;



/* Short brightening only; stop restores the recorded blocks. */
internal sealed class DepositPulse : MonoBehaviour {
    private static readonly int EmissionProperty = Shader.PropertyToID("_EmissionColor");
    private static readonly Color Glow = new Color(0.25f, 2.4f, 0.35f, 1f);
    private static readonly int ColorProperty = Shader.PropertyToID("_Color"), BaseColorProperty = Shader.PropertyToID("_BaseColor");
    /// <summary>
    /// Renderers to tint, each with the block it had before the first pulse; filled only while the
    /// list is empty, and capped at eight.
    /// </summary>
    private readonly List<Target> _parts = new List<Target>(8);
    /// <summary>
    /// Parallel to _counts: the name at index i is credited with _counts[i].
    /// </summary>
    private readonly List<string> _names = new List<string>(8);
    private readonly List<int> _counts = new List<int>(8);
    /// <summary>
    /// _start marks when the running pulse began, and _end marks when it stops.
    /// </summary>
    private float _end, _start;
    private MaterialPropertyBlock _pulse;

    /// <summary>
    /// ShaderColor holds whichever of _Color or _BaseColor the material has, and Emission records
    /// whether _EmissionColor can also be driven.
    /// </summary>
    private struct Target { internal Renderer Renderer; internal MaterialPropertyBlock Before; internal int ShaderColor; internal bool Emission; }

    internal void StartPulse(string item, int amount) {
        if (_parts.Count == 0)
            foreach (Renderer child in GetComponentsInChildren<Renderer>(true)) {
                if (child == null || child.sharedMaterial == null) continue;
                // _Color is preferred over _BaseColor, and renderers with neither property are
                // skipped.
                int color = child.sharedMaterial.HasProperty(ColorProperty) ? ColorProperty : child.sharedMaterial.HasProperty(BaseColorProperty) ? BaseColorProperty : 0;
                if (color == 0) continue;
                /* Capture the renderer's current block once. */
                MaterialPropertyBlock before = new MaterialPropertyBlock();
                child.GetPropertyBlock(before);
                _parts.Add(new Target { Renderer = child, Before = before, ShaderColor = color, Emission = child.sharedMaterial.HasProperty(EmissionProperty) });
                if (_parts.Count == 8) break;
            }
        int existing = _names.IndexOf(item);
        /* Batch same-name credits into one label line. */
        if (existing >= 0) _counts[existing] += amount;
        else { _names.Add(item); _counts.Add(amount); }
        float now = Time.unscaledTime;
        // Only a call made after the previous pulse ended resets _start, so a credit during a
        // pulse extends it without restarting the fade-in or the wave.
        if (_end <= now) _start = now;
        // Calls at 10.0 s and 11.0 s leave _start at 10.0 and move _end to 14.64.
        _end = now + 3.64f;
        enabled = true;
    }

    private void Update() {
        if (Time.unscaledTime >= _end) {
            // Restores every captured block and destroys the component, and the tallies and
            // captures go with it.
            for (int index = 0; index < _parts.Count; index++) if (_parts[index].Renderer != null) _parts[index].Renderer.SetPropertyBlock(_parts[index].Before); UnityEngine.Object.Destroy(this); return;
        }
        if (_pulse == null) _pulse = new MaterialPropertyBlock();
        float age = Time.unscaledTime - _start;
        // Ramps in over the first 0.25 s and out over the last 0.6 s; at age 0.1 s with 2 s left
        // this gives 0.4 × 1 = 0.4.
        float fade = Mathf.Clamp01(age / 0.25f) * Mathf.Clamp01((_end - Time.unscaledTime) / 0.6f);
        // Swings between 0.4 and 1.0, so a full fade still breathes rather than holding steady.
        float flash = 0.7f + 0.3f * Mathf.Cos(age * 4.8f);
        float amount = fade * flash;
        // At amount 0 the surface stays white, and at 1 it reaches Glow.
        Color surface = Color.Lerp(Color.white, Glow, amount);
        Color light = new Color(0.05f, 0.9f, 0.12f, 1f) * amount;
        for (int index = 0; index < _parts.Count; index++) {
            Target part = _parts[index];
            if (part.Renderer == null) continue;
            // Reading the renderer's current block first keeps any other properties already on it;
            // only the colour slots are then overwritten.
            part.Renderer.GetPropertyBlock(_pulse);
            _pulse.SetColor(part.ShaderColor, surface);
            if (part.Emission) _pulse.SetColor(EmissionProperty, light);
            part.Renderer.SetPropertyBlock(_pulse);
        }
    }

    private void OnGUI() {
        if (Event.current.type != EventType.Repaint || Time.unscaledTime >= _end || _names.Count == 0) return;
        Camera camera = Utils.GetMainCamera();
        if (camera == null) return;
        Vector3 point = camera.WorldToScreenPoint(transform.position + Vector3.up * 1.6f);
        // Nothing is drawn when the anchor is behind the camera (z ≤ 0) or off screen.
        if (point.z <= 0 || point.x < 0 || point.x > Screen.width || point.y < 0 || point.y > Screen.height) return;
        float fade = Mathf.Clamp01((_end - Time.unscaledTime) / 0.6f);
        Color color = new Color(1, 1, 1, fade);
        // Names past the eighth are still tallied but not drawn.
        int rows = Mathf.Min(_names.Count, 8);
        // GUI y runs downward while screen-point y runs upward, hence the flip; rows stack upward
        // 22 px each. On a 1080 px screen, point.y 500 with 3 rows gives top = 580 − 66 = 514.
        float top = Screen.height - point.y - 22f * rows;
        for (int i = 0; i < rows; i++)
            DepositFeedback.Line(point.x, top + 22f * i, "+" + _counts[i] + " " + DepositFeedback.Localized(_names[i]), color, false);
    }

    /// <summary>
    /// Restores the captured blocks whenever the component is disabled, which also happens when it
    /// is destroyed.
    /// </summary>
    private void OnDisable() { for (int index = 0; index < _parts.Count; index++) if (_parts[index].Renderer != null) _parts[index].Renderer.SetPropertyBlock(_parts[index].Before); }
}
