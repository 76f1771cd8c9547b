/*
 * Draws each non-boss enemy's health as text over its on-screen health bar during the Repaint
 * pass. Draw takes a snapshot of character and HUD object pairs from HudStars, builds an Entry for
 * each HUD object the first time it appears, and reuses that Entry on later frames. Building an
 * entry enlarges the bar's parent frame and moves the name and alert markers up by the added
 * height, recording their original values. ClearEntries puts those values back and empties the
 * cache when the feature is turned off, when the snapshot fails, or when the cache grows well past
 * the current enemy count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace UltimateQOL;

// Shows a health number on each enemy health bar - e.g. "1234 / 5000  (23%)". The bar frame is
// enlarged to fit the text and the labels above it are moved up; both are restored when turned off.
internal static class EnemyHealthText
{
    /// <summary>
    /// True only when the enemy health option is on and the PoEnemyHp option is absent or off, so
    /// the two never draw together.
    /// </summary>
    internal static bool On
    {
        get { return Cfg.HudEnemyHealth != null && Cfg.HudEnemyHealth.Value && (Cfg.PoEnemyHp == null || !Cfg.PoEnemyHp.Value); }
    }

    /// <summary>
    /// Reused for every width measurement, so no GUIContent is created per bar per frame.
    /// </summary>
    private static readonly GUIContent Measure = new GUIContent();
    /// <summary>
    /// Fields on the HUD object whose objects sit above the bar and are moved up when the frame
    /// grows taller.
    /// </summary>
    private static readonly string[] AboveFields = new[] { "m_name", "m_alerted", "m_aware" };
    /// <summary>
    /// Parallel lists filled by HudStars.Snapshot, where the same index pairs a character with its
    /// HUD object; they are emptied at the end of each Draw.
    /// </summary>
    private static readonly List<Character> Keys = new List<Character>();
    private static readonly List<object> Values = new List<object>();
    /// <summary>
    /// Keyed by the HUD object rather than the character, so a new HUD object gets a fresh entry
    /// and a fresh frame adjustment.
    /// </summary>
    private static readonly Dictionary<object, Entry> Entries = new Dictionary<object, Entry>();
    private static FieldInfo[] _aboveFields;
    private const float MaxX = 1.35f;
    private const float MaxY = 1.6f;
    /// <summary>
    /// These reflected fields, and _aboveFields, are looked up from the first HUD object's type and
    /// then reused for all later ones.
    /// </summary>
    private static FieldInfo _barField;
    private static FieldInfo _guiField;
    private static GUIStyle _style;

    private sealed class Entry
    {
        internal Component Bar;
        internal GameObject Gui;
        /// <summary>
        /// Text is the full line with the percentage, Short leaves the percentage out, and Shown is
        /// the reference to whichever one fit at the last measured width.
        /// </summary>
        internal string Text, Short, Shown;
        /// <summary>
        /// A real max is never -1 (it is at least 1), so the first draw always builds the strings.
        /// </summary>
        internal int Hp = -1, Max = -1;
        internal float ShownW = -1f;
        internal int ShownSize = -1;
        internal Transform Frame;
        /// <summary>
        /// Original frame scale and position, restored by ClearEntries.
        /// </summary>
        internal Vector3 Scale0, Pos0;
        internal readonly List<Transform> Above = new List<Transform>(3);
        internal readonly List<Vector3> AbovePos0 = new List<Vector3>(3);
    }

    /// <summary>
    /// Puts every enlarged frame and moved label back to its recorded values, then drops all
    /// entries so they are rebuilt on the next drawn frame.
    /// </summary>
    private static void ClearEntries()
    {
        foreach (KeyValuePair<object, Entry> item in Entries)
        {
            Entry entry = item.Value;
            // An error while restoring one entry is swallowed, so the other entries are still
            // restored and the cache is still cleared.
            try
            {
                if (entry.Frame != null) { entry.Frame.localScale = entry.Scale0; entry.Frame.localPosition = entry.Pos0; }
                for (int i = 0; i < entry.Above.Count; i++) if (entry.Above[i] != null) entry.Above[i].localPosition = entry.AbovePos0[i];
            }
            catch
            {
            }
        }
        Entries.Clear();
    }

    private static int _styleSize = -1;

    internal static void Draw()
    {
        if (!On) { if (Entries.Count > 0) ClearEntries(); return; }
        // Layout and input events are skipped, so the labels are drawn once per frame.
        if (Event.current.type != EventType.Repaint) return;
        if (EnemyHud.instance == null || Player.m_localPlayer == null) return;
        if (Hud.IsUserHidden() || InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || AdminFreecam.Active || ConfigPanel.IsOpen) return;
        if (!HudStars.Snapshot(Keys, Values)) { if (Entries.Count > 0) ClearEntries(); return; }
        // Entries for HUD objects that are no longer listed are only dropped once there are more
        // than 32 extra, by resetting the whole cache.
        if (Entries.Count > Keys.Count + 32) ClearEntries();
        Color previous = GUI.color; GUI.color = Color.white;
        try
        {
            for (int i = 0; i < Keys.Count; i++)
            {
                Character key = Keys[i]; object value = Values[i];
                // Dead characters are skipped but keep their entry.
                if (key == null || value == null || key.IsPlayer() || key.IsBoss() || key.IsDead()) continue;
                Entry entry;
                if (!Entries.TryGetValue(value, out entry))
                {
                    entry = new Entry();
                    Type type = value.GetType();
                    if (_barField == null) _barField = type.GetField("m_healthSlow", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (_guiField == null) _guiField = type.GetField("m_gui", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    entry.Bar = _barField != null ? _barField.GetValue(value) as Component : null;
                    entry.Gui = _guiField != null ? _guiField.GetValue(value) as GameObject : null;
                    if (entry.Bar != null)
                    {
                        Transform frame = entry.Bar.transform.parent;
                        // The frame must be a separate parent and not the HUD root itself;
                        // otherwise nothing is scaled or moved.
                        if (frame != null && frame != (entry.Gui != null ? entry.Gui.transform : null))
                        {
                            entry.Frame = frame; entry.Scale0 = frame.localScale;
                            Rect fr; float sx = 1f, sy = 1f;
                            if (QolUi.ScreenRect(frame, out fr) && fr.width > 20f && fr.height > 1f)
                            {
                                float gap = 9f * Mathf.Max(1f, QolUi.Scale);
                                // Example at QolUi.Scale 1: gap is 9. A 5-pixel-high frame gives
                                // 11.7 / 5 = 2.34, which is clamped to 1.6. A 100-pixel-wide frame
                                // gives 0.72, which is raised to 1, so only the height grows.
                                sy = Mathf.Clamp(gap * 1.3f / fr.height, 1f, MaxY); sx = Mathf.Clamp(gap * 8f / fr.width, 1f, MaxX);
                            }
                            frame.localScale = new Vector3(entry.Scale0.x * sx, entry.Scale0.y * sy, entry.Scale0.z);
                            // Pos0 is read after scaling but before any move, because scaling
                            // leaves localPosition unchanged.
                            entry.Pos0 = frame.localPosition;
                            RectTransform rt = frame as RectTransform;
                            // Shifts left to keep the bar centred: with pivot x at 0 it moves by
                            // half the extra width, and with pivot x at 0.5 it does not move at
                            // all.
                            if (sx > 1f && rt != null) { float w = rt.rect.width * entry.Scale0.x; frame.localPosition = entry.Pos0 + new Vector3(-w * (0.5f - rt.pivot.x) * (sx - 1f), 0f, 0f); }
                            if (sy > 1f && rt != null && frame.parent != null)
                            {
                                float h = rt.rect.height * entry.Scale0.y;
                                // Moves up by the growth below the pivot, so the bottom edge stays
                                // in place and all the growth goes upward.
                                frame.localPosition = frame.localPosition + new Vector3(0f, h * rt.pivot.y * (sy - 1f), 0f);
                                // The full height growth as a world-space vector, converted into
                                // each label's parent space below.
                                Vector3 up = frame.parent.TransformVector(new Vector3(0f, h * (sy - 1f), 0f));
                                if (_aboveFields == null) { _aboveFields = new FieldInfo[AboveFields.Length]; for (int f = 0; f < AboveFields.Length; f++) _aboveFields[f] = type.GetField(AboveFields[f], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
                                for (int f = 0; f < _aboveFields.Length; f++)
                                {
                                    object raw = _aboveFields[f] != null ? _aboveFields[f].GetValue(value) : null;
                                    Transform t = raw is Component ? ((Component)raw).transform : (raw is GameObject ? ((GameObject)raw).transform : null);
                                    if (t == null || t.parent == null || t == frame || t.IsChildOf(frame)) continue;
                                    // A label nested inside, or containing, one already moved
                                    // would move along with it, so it is skipped and not moved
                                    // twice.
                                    bool dup = false; for (int j = 0; j < entry.Above.Count && !dup; j++) dup = t.IsChildOf(entry.Above[j]) || entry.Above[j].IsChildOf(t);
                                    if (!dup) { entry.Above.Add(t); entry.AbovePos0.Add(t.localPosition); t.localPosition += t.parent.InverseTransformVector(up); }
                                }
                            }
                        }
                    }
                    // Stored even when no bar or frame was found, so the reflection and scaling
                    // run once per HUD object.
                    Entries[value] = entry;
                }
                if (entry.Bar == null || !entry.Bar.gameObject.activeInHierarchy) continue;
                Rect r;
                if (!QolUi.ScreenRect(entry.Frame != null ? entry.Frame : entry.Bar.transform, out r) || r.width < 20f) continue;

                // Divides out the difficulty health multiplier for untamed enemies. For example,
                // 1500 health with a multiplier of 1.5 shows as 1000. Bosses were skipped above,
                // so the argument is false.
                float mul = key.IsTamed() ? 1f : Difficulty.ExtraHealth(key.IsBoss());
                int hp = Mathf.CeilToInt(Mathf.Max(0f, key.GetHealth() / mul));
                int max = Mathf.CeilToInt(Mathf.Max(1f, key.GetMaxHealth() / mul));
                if (hp != entry.Hp || max != entry.Max || entry.Text == null)
                {
                    entry.Hp = hp; entry.Max = max;
                    // Rounded up, so any remaining health shows at least 1%: 1 / 1000 gives 0.1,
                    // which is shown as 1%.
                    int pct = Mathf.Clamp(Mathf.CeilToInt(hp * 100f / max), 0, 100);
                    entry.Short = hp.ToString(CultureInfo.InvariantCulture) + " / " + max.ToString(CultureInfo.InvariantCulture);
                    entry.Text = hp.ToString(CultureInfo.InvariantCulture) + " / " + max.ToString(CultureInfo.InvariantCulture) + "  (" + pct.ToString(CultureInfo.InvariantCulture) + "%)";
                }
                // Three quarters of the bar height, kept between 8 and the scaled gap. A 10-pixel
                // bar gives 7.5, which is raised to 8.
                int size = Mathf.RoundToInt(Mathf.Clamp(r.height * 0.75f, 8f, 9f * Mathf.Max(1f, QolUi.Scale)));
                // The one shared style is rebuilt whenever the size differs from the last one
                // used, including between bars of different heights in the same frame.
                if (_style == null || size != _styleSize) { _styleSize = size; _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Overflow, fontSize = size }; _style.padding = new RectOffset(0, 0, 0, 0); }
                // Re-measures when the strings were rebuilt (Shown then matches neither of them by
                // reference), when the width changed by more than half a pixel, or when the font
                // size changed.
                if (entry.Shown == null || !ReferenceEquals(entry.Shown, entry.Text) && !ReferenceEquals(entry.Shown, entry.Short) || Mathf.Abs(entry.ShownW - r.width) > 0.5f || entry.ShownSize != size)
                {
                    // Falls back to the shorter string when the full one would not fit with 2
                    // pixels to spare on each side.
                    Measure.text = entry.Text; entry.Shown = _style.CalcSize(Measure).x > r.width - 4f ? entry.Short : entry.Text; entry.ShownW = r.width; entry.ShownSize = size;
                }
                string text = entry.Shown;

                Rect area = new Rect(r.x, r.y, r.width, r.height);
                _style.normal.textColor = new Color(0f, 0f, 0f, 0.9f);
                // A dark copy offset by one pixel acts as a drop shadow under the coloured text.
                GUI.Label(new Rect(area.x + 1f, area.y + 1f, area.width, area.height), text, _style);
                _style.normal.textColor = QolUi.HudText;
                GUI.Label(area, text, _style);
            }
        }
        finally { GUI.color = previous; Keys.Clear(); Values.Clear(); }
    }
}
