/*
 * Shows the local player's recent skill gains, and optionally skill losses after death, as a short
 * list of HUD progress bars. It also hides the game's own skill-up and skill-lowered messages.
 * Capture snapshots a skill's level and accumulator before a raise, and Raised compares against it
 * afterwards to add or refresh a gain row in the shared Rows list. BeforeDeath stores every level
 * in Before, and AfterDeath turns drops into loss rows that replace all gain rows. Draw acts only
 * on Repaint events: it ages rows out by hold time plus fade and stacks them under the stamina or
 * eitr bar. All state is static, so each Capture must precede its Raised and BeforeDeath must
 * precede AfterDeath.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class SkillProgress
    {
        /// <summary>
        /// TrimGains keeps at most this many gain rows, removing the oldest by Since first.
        /// </summary>
        private const int MaxGainRows = 3;
        /// <summary>
        /// AfterDeath shows only this many loss rows, choosing the largest losses.
        /// </summary>
        private const int MaxLossRows = 5;
        /// <summary>
        /// Seconds over which a row's alpha falls from 1 to 0 once its hold time has passed.
        /// </summary>
        private const float Fade = 0.5f;
        /// <summary>
        /// Seconds added both to a levelled-up row's hold and to the window in which it keeps
        /// flashing.
        /// </summary>
        private const float LevelUpExtra = 2f;
        private const float LossExtra = 3f;
        /// <summary>
        /// Localized prefix of the skill-up message; Starts fills it lazily and caches it only once
        /// a resolved translation is available.
        /// </summary>
        private static string _upText;
        private static string _lowText;
        /// <summary>
        /// _left is the base style and is right-aligned; _right copies it with left alignment and
        /// is the style used for measuring and drawing.
        /// </summary>
        private static GUIStyle _left;
        private static GUIStyle _right;
        /// <summary>
        /// Soft-edged white circle used for the icon backing and its shadow; it is built once and
        /// tinted per row.
        /// </summary>
        private static Texture2D _disc;

        /// <summary>
        /// Rows in top-to-bottom draw order. New gain rows are inserted at index 0, and loss rows
        /// are appended after a death.
        /// </summary>
        private static readonly List<Row> Rows = new List<Row>(8);
        /// <summary>
        /// Skill levels recorded by BeforeDeath; AfterDeath empties it, and an empty map makes
        /// AfterDeath do nothing.
        /// </summary>
        private static readonly Dictionary<Skills.SkillType, float> Before = new Dictionary<Skills.SkillType, float>();
        private static readonly List<Row> LossScratch = new List<Row>(16);
        /// <summary>
        /// Null when the field accessor could not be created; Find then returns null and the death
        /// handlers skip their work.
        /// </summary>
        private static readonly AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> DataRef = SafeRef();
        /// <summary>
        /// Starts at -1 so the first Styles call always builds the styles.
        /// </summary>
        private static float _styleScale = -1f;

        private static readonly Color Gold = new Color(1f, 0.72f, 0.10f, 1f);
        private static readonly Color Bright = new Color(1f, 0.85f, 0.30f, 1f);
        private static readonly Color Red = new Color(1f, 0.36f, 0.30f, 1f);
        private static readonly Color Medal = new Color(0.93f, 0.86f, 0.68f, 1f);

        /// <summary>
        /// Since is the time of the last counted gain, or -1 on a loss row until Draw first sees
        /// it. Hold is the number of full-opacity seconds after Since. LabelW is the cached label
        /// width, where -1 means it must be measured again.
        /// </summary>
        private sealed class Row
        {
            internal Skills.SkillType Type;
            internal float Level, Percent, Since, Hold;
            internal bool LevelUp;
            internal float LevelUpAt;
            internal float Lost;
            internal Sprite Icon;
            internal string Name, Label, Right;
            internal float LabelW = -1f, WidthScale;
        }

        /// <summary>
        /// Resetting LabelW only when the label text really changes means Draw re-measures text
        /// only when it has to. Right shows the loss, then the level-up text, then the percentage;
        /// for example, Percent 0.4567 gives "45.7%".
        /// </summary>
        private static void Texts(Row r)
        {
            string label = r.Name + " " + ((int)r.Level).ToString(CultureInfo.InvariantCulture);
            if (!string.Equals(label, r.Label, StringComparison.Ordinal))
            {
                r.Label = label;
                r.LabelW = -1f;
            }

            r.Right = r.Lost > 0f
                ? "-" + r.Lost.ToString("0.0", CultureInfo.InvariantCulture)
                : r.LevelUp
                    ? Translation.T("skp_levelup")
                    : (r.Percent * 100f).ToString("0.0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Returning null instead of throwing keeps DataRef's static initializer from failing the
        /// whole class.
        /// </summary>
        private static AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> SafeRef()
        {
            try
            {
                return AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Enabled only when SkillBars is set true and PoSkills is not set true.
        /// </summary>
        internal static bool On => Cfg.SkillBars != null && Cfg.SkillBars.Value && (Cfg.PoSkills == null || !Cfg.PoSkills.Value);

        /// <summary>
        /// Defaults to 4 seconds; configured values are clamped to 2..15, so 20 becomes 15.
        /// </summary>
        private static float Seconds => Cfg.SkillBarsSeconds == null
            ? 4f
            : Mathf.Clamp(Cfg.SkillBarsSeconds.Value, 2, 15);

        private static bool Mine(Skills skills)
        {
            Player p = Player.m_localPlayer;
            return p != null && skills != null && skills == p.GetSkills();
        }

        private static Skills.Skill Find(Skills skills, Skills.SkillType type)
        {
            if (DataRef == null)
            {
                return null;
            }

            Dictionary<Skills.SkillType, Skills.Skill> data = DataRef(skills);
            return data == null || !data.TryGetValue(type, out Skills.Skill s) ? null : s;
        }

        // Records the local player's level and accumulator for the skill before it is raised.
        internal static bool Capture(Skills skills, Skills.SkillType type, out float level, out float acc)
        {
            // Zeroed outputs make a skill missing from the data count as level 0 and accumulator
            // 0. The method still returns true, so Raised runs and can pick up a skill created by
            // the raise.
            level = 0f;
            acc = 0f;
            if (!On || type == Skills.SkillType.None || !Mine(skills))
            {
                return false;
            }

            Skills.Skill s = Find(skills, type);
            if (s != null)
            {
                level = s.m_level;
                acc = s.m_accumulator;
            }

            return true;
        }

        // Adds or updates a gain row once the skill's level or accumulator has changed.
        internal static void Raised(Skills skills, Skills.SkillType type, float levelBefore, float accBefore)
        {
            Skills.Skill s = Find(skills, type);
            if (s == null || s.m_info == null)
            {
                return;
            }

            // An exact match means the raise changed nothing, so no row is touched.
            if (s.m_level == levelBefore && s.m_accumulator == accBefore)
            {
                return;
            }

            float now = Time.time;
            Row row = null;
            // Loss rows for the same skill are skipped, so a gain always gets its own row.
            for (int i = 0; i < Rows.Count; i++)
            {
                if (Rows[i].Type == type && Rows[i].Lost <= 0f)
                {
                    row = Rows[i];
                    break;
                }
            }

            // Compares whole levels, so going from 14.9 to 15.0 counts as a level-up.
            bool levelUp = Mathf.Floor(s.m_level) > Mathf.Floor(levelBefore);
            bool detected = levelUp || Passed(s, levelBefore, accBefore);
            // An existing row keeps updating on small gains, but a new row is only created for a
            // level-up or a passed step.
            if (row == null && !detected)
            {
                return;
            }

            if (row == null)
            {
                row = new Row { Type = type, Icon = s.m_info.m_icon, Name = SkillRules.Name(type), Since = now };
                // The new row has Since = now, so TrimGains drops one of the older gain rows.
                Rows.Insert(0, row);
                TrimGains();
            }

            float level = Mathf.Floor(s.m_level);
            float percent = Mathf.Clamp01(s.GetLevelPercentage());
            // Texts are rebuilt only when the label is unset, on a level-up, when the level
            // changes, or when the percent moves by a tenth of a percent (for example, 456 to 457
            // thousandths).
            bool text = row.Label == null | levelUp || level != row.Level
                        || Mathf.FloorToInt(percent * 1000f) != Mathf.FloorToInt(row.Percent * 1000f);
            row.Level = level;
            row.Percent = percent;
            // Only counted gains restart the hold timer; progress below a step moves the bar
            // without keeping it visible longer.
            if (detected)
            {
                row.Since = now;
            }

            if (levelUp)
            {
                row.LevelUpAt = now;
            }

            // The flash lasts Seconds + LevelUpExtra after LevelUpAt (6 s with the default 4 s).
            // It is re-checked only when Raised runs again, which is when an expired flag is
            // switched off.
            bool flash = (levelUp || row.LevelUp) && now - row.LevelUpAt <= Seconds + LevelUpExtra;
            if (flash != row.LevelUp)
            {
                row.LevelUp = flash;
                text = true;
            }

            // Recomputed on every call, so a row whose flash has ended drops back to the plain
            // hold time.
            row.Hold = Seconds + (row.LevelUp ? LevelUpExtra : 0f);
            if (text)
            {
                Texts(row);
            }
        }

        // With a configured step, a gain only counts once the progress crosses a step boundary.
        private static bool Passed(Skills.Skill s, float levelBefore, float accBefore)
        {
            // Step is a percentage of the level. At 0 every gain counts, and at 100 only level-ups
            // count.
            int step = Cfg.SkillBarsStep != null ? Mathf.Clamp(Cfg.SkillBarsStep.Value, 0, 100) : 0;
            if (step <= 0)
            {
                return true;
            }

            if (step >= 100)
            {
                return false;
            }

            float final = Mathf.Clamp01(s.GetLevelPercentage());
            // Estimates the previous percentage by scaling the current one by accBefore /
            // accumulator. For example, step 10, final 0.34 and ratio 0.85 give 0.289; buckets 3
            // and 2 differ, so this returns true.
            float before = s.m_accumulator > 0f
                ? final * Mathf.Clamp01(accBefore / s.m_accumulator)
                : 0f;
            return Mathf.FloorToInt(final * 100f / step) > Mathf.FloorToInt(before * 100f / step);
        }

        // Suppresses the game's own skill-up and, when loss rows are enabled, skill-lowered messages.
        internal static bool HideGameMessage(string msg)
        {
            // A true result suppresses the message. The skill-up text is hidden whenever the
            // feature is on; the lowered text is hidden only when loss rows are enabled.
            if (!On || string.IsNullOrEmpty(msg))
            {
                return false;
            }

            if (Starts(msg, "$msg_skillup", ref _upText))
            {
                return true;
            }

            return Cfg.SkillBarsLoss != null && Cfg.SkillBarsLoss.Value
                && Starts(msg, "$msg_skills_lowered", ref _lowText);
        }

        private static bool Starts(string msg, string token, ref string translated)
        {
            // Tries the raw token first, then its localized prefix.
            if (msg.StartsWith(token, StringComparison.Ordinal))
            {
                return true;
            }

            if (translated == null)
            {
                string localized = GameAccess.Localize(token);
                // A localization that is empty or still contains '$' is treated as unresolved and
                // is not cached, so it is tried again on the next call.
                if (string.IsNullOrEmpty(localized) || localized.IndexOf('$') >= 0)
                {
                    return false;
                }

                translated = localized;
            }
            return msg.StartsWith(translated, StringComparison.Ordinal);
        }

        private static void TrimGains()
        {
            // Repeats until at most MaxGainRows gain rows remain, each pass removing the one with
            // the smallest Since. Loss rows are neither counted nor removed.
            for (;;)
            {
                int gains = 0;
                int oldest = -1;
                for (int i = 0; i < Rows.Count; i++)
                {
                    if (Rows[i].Lost > 0f)
                    {
                        continue;
                    }

                    gains++;
                    if (oldest < 0 || Rows[i].Since < Rows[oldest].Since)
                    {
                        oldest = i;
                    }
                }

                if (gains <= MaxGainRows || oldest < 0)
                {
                    return;
                }

                Rows.RemoveAt(oldest);
            }
        }

        internal static void BeforeDeath(Skills skills)
        {
            // Clearing first ensures a skipped snapshot leaves Before empty, so AfterDeath returns
            // without changing anything.
            Before.Clear();
            if (!On || Cfg.SkillBarsLoss == null || !Cfg.SkillBarsLoss.Value || !Mine(skills) || DataRef == null)
            {
                return;
            }

            Dictionary<Skills.SkillType, Skills.Skill> data = DataRef(skills);
            if (data == null)
            {
                return;
            }

            foreach (KeyValuePair<Skills.SkillType, Skills.Skill> pair in data)
            {
                if (pair.Value != null)
                {
                    Before[pair.Key] = pair.Value.m_level;
                }
            }
        }

        internal static void AfterDeath(Skills skills)
        {
            if (Before.Count == 0)
            {
                return;
            }

            // Existing gain rows are dropped even when no skill dropped enough to get a loss row.
            Rows.Clear();
            LossScratch.Clear();
            Dictionary<Skills.SkillType, Skills.Skill> data = DataRef != null ? DataRef(skills) : null;
            if (data != null)
            {
                foreach (KeyValuePair<Skills.SkillType, float> pair in Before)
                {
                    if (data.TryGetValue(pair.Key, out Skills.Skill s) && s != null && s.m_info != null)
                    {
                        float lost = pair.Value - s.m_level;
                        // Drops under 0.05 are ignored; for example, 20.00 to 19.96 shows no row.
                        if (lost >= 0.05f)
                        {
                            // Since = -1 defers the fade timer until Draw first runs with the
                            // player alive, because Draw returns early while the player is dead.
                            LossScratch.Add(new Row
                            {
                                Type = pair.Key,
                                Icon = s.m_info.m_icon,
                                Name = SkillRules.Name(pair.Key),
                                Level = Mathf.Floor(s.m_level),
                                Percent = Mathf.Clamp01(s.GetLevelPercentage()),
                                Lost = lost,
                                Since = -1f,
                                Hold = Seconds + LossExtra
                            });
                        }
                    }
                }
            }

            Before.Clear();
            // Sorted by largest loss first, so the cap keeps the biggest drops.
            LossScratch.Sort((a, b) => b.Lost.CompareTo(a.Lost));
            for (int i = 0; i < LossScratch.Count && i < MaxLossRows; i++)
            {
                Texts(LossScratch[i]);
                Rows.Add(LossScratch[i]);
            }
            LossScratch.Clear();
        }

        private static Color Cream => QolUi.HudText;

        /// <summary>
        /// Styles are rebuilt only when the UI scale changes; the font is 13 × scale, so scale 1.5
        /// gives 20.
        /// </summary>
        private static void Styles(float s)
        {
            if (_left != null && Mathf.Approximately(_styleScale, s))
            {
                return;
            }

            _styleScale = s;
            _left = new GUIStyle(GUI.skin.label)
            {
                alignment = TextAnchor.MiddleRight,
                fontStyle = FontStyle.Bold,
                wordWrap = false,
                clipping = TextClipping.Overflow,
                fontSize = Mathf.RoundToInt(13f * s)
            };
            _left.padding = new RectOffset(0, 0, 0, 0);
            _right = new GUIStyle(_left) { alignment = TextAnchor.MiddleLeft };

            if (_disc == null)
            {
                _disc = Disc(64);
            }
        }

        private static Texture2D Disc(int size)
        {
            Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            // For size 64, the centre is at 31.5 and the radius is 31. Alpha is 1 inside the
            // radius minus one pixel and fades over one pixel, so a pixel at distance 30.5 gets
            // alpha 0.5.
            float c = (size - 1) * 0.5f, r = size * 0.5f - 1f;
            Color[] px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c));
                    px[y * size + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(r - d));
                }
            }

            t.SetPixels(px);
            // No mipmaps, and the CPU-side pixel copy is released after upload.
            t.Apply(false, true);
            // HideAndDontSave keeps the texture out of the hierarchy and out of unused-asset
            // unloading.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        private static float Alpha(Row r, float now)
        {
            if (r.Since < 0f)
            {
                // Worked case for gain rows: with Hold 4, an age of 4.25 gives alpha 0.5, and ages
                // of 4.5 or more give 0 so the row is removed.
                return 1f; // loss rows are held from the moment they are made
            }

            float age = now - r.Since;
            if (age <= r.Hold)
            {
                return 1f;
            }

            return Mathf.Clamp01(1f - ((age - r.Hold) / Fade));
        }

        internal static void Draw()
        {
            // Only Repaint events draw, so layout and input events add no cost.
            if (Rows.Count == 0 || Event.current.type != EventType.Repaint)
            {
                return;
            }

            if (!On)
            {
                Rows.Clear();
                return;
            }

            Player p = Player.m_localPlayer;
            // Returning before the aging loop leaves loss rows at Since -1 until the player is
            // alive again.
            if (p == null || p.IsDead())
            {
                return;
            }

            float now = Time.time;
            // Iterates backwards so RemoveAt does not skip rows.
            for (int i = Rows.Count - 1; i >= 0; i--)
            {
                Row r = Rows[i];
                if (r.Since < 0f)
                {
                    r.Since = now;
                }

                if (Alpha(r, now) <= 0f)
                {
                    Rows.RemoveAt(i);
                }
            }

            if (Rows.Count == 0)
            {
                return;
            }

            // Rows keep aging while the HUD, inventory, menu, map or freecam hides them, because
            // aging happens above.
            if (Hud.instance == null || Hud.IsUserHidden() || InventoryGui.IsVisible() || Menu.IsVisible()
                || Minimap.IsOpen() || AdminFreecam.Active)
            {
                return;
            }

            float s = QolUi.Scale;
            Styles(s);
            float rowH = 24f * s, barW = 104f * s, barH = 6f * s, iconSize = 22f * s, gap = 7f * s;
            float centerX = Screen.width * 0.5f;
            // Fallback position when the stamina bar cannot be located: horizontally centred and
            // 62% down the screen.
            float topY = Screen.height * 0.62f;
            Hud h = Hud.instance;
            // Anchors to the stamina bar's screen rect, taking its centre and clamping its width
            // for the bar length.
            if (h.m_staminaBar2Root != null && QolUi.ScreenRect(h.m_staminaBar2Root, out Rect stam) && stam.width > 10f)
            {
                centerX = stam.center.x;
                barW = Mathf.Clamp(stam.width, 80f * s, 150f * s);
                topY = stam.yMax - 6f * s;
                // When a visible eitr bar sits lower and overlaps horizontally, the list moves
                // below it instead.
                if (p.GetMaxEitr() > 0f && h.m_eitrBarRoot != null && h.m_eitrBarRoot.gameObject.activeInHierarchy
                    && QolUi.ScreenRect(h.m_eitrBarRoot, out Rect eit) && eit.yMax > stam.yMax
                    && Mathf.Abs(eit.center.x - centerX) < stam.width * 0.5f)
                {
                    topY = eit.yMax - 6f * s;
                }
            }

            // The widest label sets one shared column, so all bars line up at the same x.
            float maxLabel = 0f;
            for (int i = 0; i < Rows.Count; i++)
            {
                Row r = Rows[i];
                if (r.Label == null)
                {
                    Texts(r);
                }

                // Labels are re-measured when never measured or when the scale has changed.
                if (r.LabelW < 0f || !Mathf.Approximately(r.WidthScale, s))
                {
                    r.LabelW = QolUi.Width(_right, r.Label);
                    r.WidthScale = s;
                }

                if (r.LabelW > maxLabel)
                {
                    maxLabel = r.LabelW;
                }
            }

            Color cReset = GUI.color;
            for (int i = 0; i < Rows.Count; i++)
            {
                Row r = Rows[i];
                float a = Alpha(r, now);
                float y = topY + i * rowH;
                float midY = y + rowH * 0.5f;

                bool lost = r.Lost > 0f;
                // A level-up fill pulses between 0.5 and 1.0 of its alpha.
                float pulse = r.LevelUp && !lost ? 0.75f + 0.25f * Mathf.Sin(now * 6f) : 1f;
                Color tone = lost ? Red : r.LevelUp ? Bright : Cream;

                Rect bar = new Rect(centerX - barW * 0.5f, midY - barH * 0.5f, barW, barH);
                // A one-pixel black outline is drawn first, then the dark track over it.
                GUI.color = new Color(0f, 0f, 0f, 0.85f * a);
                GUI.DrawTexture(new Rect(bar.x - 1f, bar.y - 1f, bar.width + 2f, bar.height + 2f), Texture2D.whiteTexture);
                GUI.color = new Color(0.30f, 0.25f, 0.17f, 0.85f * a);
                GUI.DrawTexture(bar, Texture2D.whiteTexture);

                Color fillC = lost ? Red : r.LevelUp ? Bright : Gold;
                GUI.color = new Color(fillC.r, fillC.g, fillC.b, a * pulse);
                if (r.Percent > 0f)
                {
                    GUI.DrawTexture(new Rect(bar.x, bar.y, barW * r.Percent, barH), Texture2D.whiteTexture);
                }

                // The label column starts gap + maxLabel to the left of the bar, and the icon sits
                // further left of it.
                float labelX = bar.x - gap - maxLabel;
                Shadowed(new Rect(labelX, y, maxLabel + 4f, rowH), r.Label, _right, tone, a);

                Rect ic = new Rect(labelX - gap * 0.75f - iconSize, midY - iconSize * 0.5f, iconSize, iconSize);
                GUI.color = new Color(0f, 0f, 0f, 0.55f * a);
                GUI.DrawTexture(new Rect(ic.x - 1.5f * s, ic.y - 1.5f * s, ic.width + 3f * s, ic.height + 3f * s), _disc);
                Color dc = lost ? new Color(1f, 0.62f, 0.55f, 1f) : r.LevelUp ? Bright : Medal;
                GUI.color = new Color(dc.r, dc.g, dc.b, 0.95f * a);
                GUI.DrawTexture(ic, _disc);
                if (r.Icon != null && r.Icon.texture != null)
                {
                    Texture2D tex = r.Icon.texture;
                    Rect uv = r.Icon.textureRect;
                    float insetPx = iconSize * 0.16f;
                    GUI.color = new Color(1f, 1f, 1f, a);
                    // Converts the sprite's pixel rect on its atlas into normalised texture
                    // coordinates, inset 16% inside the disc.
                    GUI.DrawTextureWithTexCoords(new Rect(ic.x + insetPx, ic.y + insetPx, iconSize - insetPx * 2f, iconSize - insetPx * 2f), tex,
                        new Rect(uv.x / tex.width, uv.y / tex.height, uv.width / tex.width, uv.height / tex.height), true);
                }

                Shadowed(new Rect(bar.xMax + gap, y, 200f * s, rowH), r.Right, _right, tone, a);
            }

            // Restores GUI.color so later IMGUI drawing is not tinted.
            GUI.color = cReset;
        }

        /// <summary>
        /// Draws a black copy offset by 1.5 px and then the coloured text. The shared style's text
        /// colour is restored afterwards because other rows reuse the style.
        /// </summary>
        private static void Shadowed(Rect r, string text, GUIStyle style, Color c, float a)
        {
            GUI.color = Color.white;
            Color old = style.normal.textColor;
            style.normal.textColor = new Color(0f, 0f, 0f, 0.8f * a);
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, style);
            style.normal.textColor = new Color(c.r, c.g, c.b, a);
            GUI.Label(r, text, style);
            style.normal.textColor = old;
        }
    }
}
