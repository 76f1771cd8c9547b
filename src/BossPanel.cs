/*
 * Draws a scoreboard panel for one boss kill with Unity's immediate-mode GUI. Show stores the
 * result and a start time, Tick clears it once the time runs out or the close key is pressed, and
 * Draw renders it only while a result is stored. Draw builds its texts once per result, language
 * version and config version and keeps them in static fields. It places the panel under the small
 * minimap, fits the row count and height to the space left, then paints header, column captions,
 * ranked rows, footer lines and a shrinking countdown bar. Styles must run before any style is
 * used, and Draw then resizes several shared styles again on each repaint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// The boss scoreboard shown after a kill: a panel under the minimap with every fighter ranked by damage,
    /// a bar for each one's share, DPS and deaths, and footer lines for the biggest hit, the final blow and
    /// the damage from others. It closes after a few seconds or on the configured key.
    /// </summary>
    internal static class BossPanel
    {
        /// <summary>
        /// How long the panel stays up; Draw also uses it for the countdown bar, so 7.5 seconds
        /// after Show the bar is half its full width.
        /// </summary>
        private const float Seconds = 15f;
        private static BossScore.Result _cur;
        /// <summary>
        /// Starts far in the past so elapsed time already exceeds Seconds before the first Show.
        /// </summary>
        private static float _shownAt = -100f;
        /// <summary>
        /// Holds the UI scale the styles were built for; -1 never matches a real scale.
        /// </summary>
        private static float _styleScale = -1f;
        /// <summary>
        /// Draw and Fit change these styles' font sizes every repaint, so a size set earlier is not
        /// kept.
        /// </summary>
        private static GUIStyle _title, _badge, _meta, _cap, _capR, _row, _rowR, _rowC, _foot, _footR;
        private static readonly GUIContent Tmp = new GUIContent();
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// With _textsFor, these record which result, language version and config version the
        /// cached texts below were built from.
        /// </summary>
        private static int _textsLang = -1, _textsCfg = -1;

        private static BossScore.Result _textsFor;
        private static string _bossName, _badgeText, _subText, _biggestText, _finalText, _otherText, _hintText;

        // Percent strings for 0 to 100, each built on first use.
        private static readonly string[] Percents = new string[101];

        // Clipped cell texts, keyed by text, style, width and font size.
        private static readonly Dictionary<ClipKey, string> Clips = new Dictionary<ClipKey, string>();

        /// <summary>
        /// Text and Style compare by reference, so equal strings held in different instances get
        /// separate entries. RuntimeHelpers.GetHashCode is the identity hash, which agrees with
        /// that reference equality.
        /// </summary>
        private struct ClipKey : IEquatable<ClipKey>
        {
            internal string Text;
            internal GUIStyle Style;
            internal int Width;
            internal int Font;
            public bool Equals(ClipKey o) { return Width == o.Width && Font == o.Font && ReferenceEquals(Style, o.Style) && ReferenceEquals(Text, o.Text); }
            public override bool Equals(object o) { return o is ClipKey key && Equals(key); }
            public override int GetHashCode() { return ((RuntimeHelpers.GetHashCode(Text) * 31 + Width) * 31 + Font) * 31 + (Style != null ? Style.GetHashCode() : 0); }
        }

        /// <summary>
        /// Sums damage over every row, including rows Draw does not show.
        /// </summary>
        private static float Total(BossScore.Result r)
        {
            float t = 0f;
            for (int i = 0; i < r.Rows.Count; i++) { t += r.Rows[i].Damage; }
            return t;
        }

        // Shows the scoreboard for a kill and restarts its timer.
        internal static void Show(BossScore.Result r)
        {
            // A null result is ignored and leaves any panel already showing.
            if (r is null) { return; }
            _cur = r;
            // Unscaled time keeps the countdown running when the game's time scale changes.
            _shownAt = Time.unscaledTime;
        }

        // Hides the panel when its time runs out, or on the close key outside text input.
        internal static void Tick()
        {
            if (_cur is null) { return; }
            // Expiry is checked first, so the panel closes after Seconds even while text input is
            // active.
            if (Time.unscaledTime - _shownAt > Seconds) { _cur = null; return; }
            // While TypingGuard.Any is true the close key is ignored, so a key typed into a text
            // field does not close the panel.
            if (TypingGuard.Any) { return; }
            if (Cfg.BossScoreboardKey != null && GameAccess.KeyDown(Cfg.BossScoreboardKey.Value)) { _cur = null; }
        }

        // The panel's styles, rebuilt when the UI scale changes.
        private static GUIStyle Make(GUIStyle from, int size, TextAnchor a, Color c, FontStyle f)
        {
            // Wrapping is off and overflow clipping is on, so long text spills past its rect; Fit
            // and Clip keep it inside.
            return new GUIStyle(from) { fontSize = size, alignment = a, fontStyle = f, wordWrap = false, clipping = TextClipping.Overflow, normal = { textColor = c } };
        }

        private static void Styles(float sc)
        {
            // Rebuilds only on the first call or when the scale moves by 0.01 or more.
            if (!(_title is null) && Mathf.Abs(sc - _styleScale) < 0.01f) { return; }
            _styleScale = sc;
            _title = Make(QolUi.Title, Mathf.RoundToInt(22f * sc), TextAnchor.MiddleLeft, QolUi.Gold, FontStyle.Bold);
            _badge = Make(QolUi.Name, Mathf.RoundToInt(13f * sc), TextAnchor.MiddleRight, QolUi.Gold, FontStyle.Bold);
            _meta = Make(QolUi.Meta, Mathf.RoundToInt(13f * sc), TextAnchor.MiddleLeft, QolUi.Text, FontStyle.Normal);
            _cap = Make(QolUi.Name, Mathf.RoundToInt(13f * sc), TextAnchor.MiddleLeft, QolUi.Gold, FontStyle.Bold);
            // Copies _cap after its font size is set, so the right-aligned caption gets the same
            // size.
            _capR = Make(_cap, _cap.fontSize, TextAnchor.MiddleRight, QolUi.Gold, FontStyle.Bold);
            _row = Make(QolUi.Name, Mathf.RoundToInt(14f * sc), TextAnchor.MiddleLeft, QolUi.Text, FontStyle.Normal);
            _rowR = Make(_row, _row.fontSize, TextAnchor.MiddleRight, QolUi.Text, FontStyle.Normal);
            // _rowC is the rank number, centred and dimmed.
            _rowC = Make(_row, _row.fontSize, TextAnchor.MiddleCenter, QolUi.Dim, FontStyle.Normal);
            _foot = Make(QolUi.Meta, Mathf.RoundToInt(12f * sc), TextAnchor.MiddleLeft, QolUi.Soft, FontStyle.Normal);
            _footR = Make(_foot, _foot.fontSize, TextAnchor.MiddleRight, QolUi.Soft, FontStyle.Normal);
        }

        /// <summary>
        /// Reuses the single Tmp content, so measuring allocates nothing; callers must not keep
        /// Tmp.
        /// </summary>
        private static float Width(GUIStyle s, string text)
        {
            Tmp.text = text;
            return s.CalcSize(Tmp).x;
        }

        // From the max size down until the text fits the width.
        private static void Fit(GUIStyle s, string text, float width, int max, int min)
        {
            // Steps down one point at a time, for example from 22 toward 13; at min it stops even
            // if the text is still too wide.
            s.fontSize = max;
            while (s.fontSize > min && Width(s, text) > width) { s.fontSize--; }
        }

        // The small minimap's rect in GUI pixels, top-left origin. False while the minimap is missing,
        // hidden or too small.
        private static bool MinimapRect(out Rect rect)
        {
            // Callers must ignore rect when the method returns false.
            rect = default;
            try
            {
                Minimap mm = Minimap.instance;
                if (mm == null || mm.m_smallRoot == null || !mm.m_smallRoot.activeInHierarchy) { return false; }
                RectTransform rt = mm.m_smallRoot.transform as RectTransform;
                if (rt == null) { return false; }
                // World corners come back in bottom-left, top-left, top-right, bottom-right order;
                // min and max over them give the edges.
                rt.GetWorldCorners(Corners);
                float l = Mathf.Min(Corners[0].x, Corners[2].x);
                float rr = Mathf.Max(Corners[0].x, Corners[2].x);
                float top = Mathf.Max(Corners[1].y, Corners[2].y);
                float bottom = Mathf.Min(Corners[0].y, Corners[1].y);
                // Rejects a minimap narrower or shorter than 20 units, or one lying wholly left of
                // or below the screen's origin.
                if (rr - l < 20f || top - bottom < 20f || rr <= 0f || top <= 0f) { return false; }
                // Flips y to the GUI's top-left origin: with a 1080 screen height and a top edge
                // of 1050, the rect starts at y = 30.
                rect = new Rect(l, Screen.height - top, rr - l, top - bottom);
                return true;
            }
            catch { return false; }
        }

        internal static void Draw()
        {
            // Drawing only on Repaint means layout and input events never run the layout code
            // below.
            if (_cur is null || Event.current.type != EventType.Repaint) { return; }
            if (Player.m_localPlayer == null || Menu.IsVisible() || Hud.IsUserHidden()) { return; }
            QolUi.Ensure();
            BossScore.Result r = _cur;
            float sc = QolUi.Scale;
            Styles(sc);
            float gap = 10f * sc;

            // Under the minimap, right-aligned with it; without a minimap, near the top right of the screen.
            float top;
            float right;
            if (MinimapRect(out Rect mm))
            {
                top = mm.yMax + 16f * sc;
                right = mm.xMax;
            }
            else
            {
                // Without a minimap the panel starts 23% down the screen.
                top = Screen.height * 0.23f;
                right = Screen.width - gap;
            }

            // The panel is 440 scaled units wide, but never wider than the screen minus 24, and
            // its left edge stays at least 8 from the screen edge.
            float w = Mathf.Min(Screen.width - 24f, 440f * sc);
            float left = Mathf.Max(8f, right - w);
            float pad = 14f * sc;
            float inner = w - pad * 2f;

            // The texts are built once per kill, language and config change.
            if (!ReferenceEquals(_textsFor, r) || _textsLang != Translation.Version || _textsCfg != Cfg.Version)
            {
                _textsFor = r;
                _textsLang = Translation.Version;
                _textsCfg = Cfg.Version;
                // The clip cache is cleared along with the texts.
                Clips.Clear();
                string boss = GameAccess.Localize(r.Boss);
                // Falls back to the raw boss token when localization returns nothing or still
                // contains a '$' token.
                if (string.IsNullOrEmpty(boss) || boss.IndexOf('$') >= 0) { boss = r.Boss; }
                _bossName = boss;
                _badgeText = r.Record ? Translation.T("boss_record") : "";
                _subText = Translation.T("boss_kill_line", new object[] { BossScore.TimeText(r.Seconds), BossDifficulty.Verdict(r.Difficulty) });
                float total = Total(r);
                // Others' share of all damage: Others 50 and row total 950 give 50 / 1000 * 100 =
                // 5. Max(1, ...) keeps the divisor at least 1, and under 1% the line is dropped.
                int othersPct = r.Others > 0f ? Mathf.RoundToInt(r.Others / Mathf.Max(1f, r.Others + total) * 100f) : 0;
                _biggestText = string.IsNullOrEmpty(r.BiggestName) ? "" : Translation.T("boss_biggest", new object[] { r.BiggestName, QolUi.Num(Mathf.RoundToInt(r.BiggestHit)) });
                _finalText = string.IsNullOrEmpty(r.FinalName) ? "" : Translation.T("boss_final", new object[] { r.FinalName });
                _otherText = othersPct >= 1 ? Translation.T("boss_others", new object[] { othersPct }) : "";
                // Without a config entry the hint names Backspace.
                string closeKey = Cfg.BossScoreboardKey != null ? Cfg.BossScoreboardKey.Value.ToString() : "Backspace";
                _hintText = Translation.T("boss_close_hint", new object[] { closeKey });
            }

            string name = _bossName;
            string badgeText = _badgeText;
            string sub = _subText;
            string biggest = _biggestText;
            string final = _finalText;
            string other = _otherText;
            string hint = _hintText;

            float head = 30f * sc, sub1 = 20f * sc, cap = 22f * sc, rowH = 18f * sc, bh = 3f * sc;
            // The foot splits over two lines when its two texts do not fit beside each other.
            bool split = Width(_foot, biggest) + Width(_footR, final) + 20f * sc > inner;
            // One or two lines for biggest and final, one for others, and one that is always there
            // for the hint; both fitting side by side with others present gives 3.
            int footLines = (biggest.Length + final.Length > 0 ? (split ? 2 : 1) : 0) + (other.Length > 0 ? 1 : 0) + 1;
            float staticH = pad + head + sub1 + 8f * sc + cap + 6f * sc + footLines * rowH + 6f * sc + bh + pad;
            // At most 20 rows are shown.
            int rows = Mathf.Min(r.Rows.Count, 20);

            // The panel fits its rows to the space under the minimap.
            float avail = Screen.height - top - gap - staticH;
            // Row height is at most 24 scaled units and shrinks to share the space left. Below 15
            // it is pinned at 15 and the row count is cut to what fits, but never below 1, even
            // when avail is negative.
            float rowH2 = Mathf.Min(24f * sc, avail / Mathf.Max(1, rows));
            if (rowH2 < 15f * sc) { rowH2 = 15f * sc; rows = Mathf.Clamp(Mathf.FloorToInt(avail / rowH2), 1, Mathf.Min(r.Rows.Count, 20)); }
            // Row font is 60% of row height, clamped between 11 and 14 scaled units.
            int rowFont = Mathf.Clamp(Mathf.RoundToInt(rowH2 * 0.6f), 11, Mathf.RoundToInt(14f * sc));
            // Applied after Styles, so this per-draw size replaces the one Styles set.
            _rowR.fontSize = _rowC.fontSize = _row.fontSize = rowFont;

            // Height is the fixed parts plus the rows actually shown.
            Rect box = new Rect(left, top, w, staticH + rows * rowH2);
            QolUi.Window(box);
            float x = box.x + pad;
            float y = box.y + pad;

            // Name and badge on one line; the badge only when the kill was a record.
            float badgeW = badgeText.Length > 0 ? Width(_badge, badgeText) + 6f * sc : 0f;
            Fit(_title, name, inner - badgeW, Mathf.RoundToInt(22f * sc), Mathf.RoundToInt(13f * sc));
            TextFit.Label(new Rect(x, y, inner - badgeW, head), name, _title);
            if (badgeW > 0f) { TextFit.Label(new Rect(x + inner - badgeW, y, badgeW, head), badgeText, _badge); }
            y += head;
            Fit(_meta, sub, inner, Mathf.RoundToInt(13f * sc), Mathf.RoundToInt(10f * sc));
            TextFit.Label(new Rect(x, y, inner, sub1), sub, _meta);
            y += sub1 + 4f * sc;
            QolUi.Fill(new Rect(x, y, inner, Mathf.Max(1f, sc)), new Color(0.95f, 0.7f, 0.25f, 0.45f));
            y += 4f * sc;

            string dH = Translation.T("boss_board_sub");
            string pctH = "DPS";
            string deathH = Translation.T("boss_rec_c_deaths");
            // Number columns are sized to the wider of the caption and sample digits, two for
            // deaths and five for DPS.
            float numW = Mathf.Max(Width(_capR, deathH), Width(_rowR, "00")) + 4f * sc;
            float pctW = Mathf.Max(Width(_capR, pctH), Width(_rowR, "00000")) + 10f * sc;
            float rk = 22f * sc;
            float nameW = 60f * sc;
            // The name column fits the widest shown name plus 8, at least 60 scaled units, and is
            // then capped at 34% of the inner width.
            for (int i = 0; i < rows; i++) { nameW = Mathf.Max(nameW, Width(_row, r.Rows[i].Name) + 8f * sc); }
            nameW = Mathf.Min(nameW, inner * 0.34f);
            float pctColW = Width(_rowR, "100%") + 6f * sc;
            float barX = x + rk + nameW;
            // The bar takes whatever width is left, but never less than 30 scaled units.
            float barW = Mathf.Max(30f * sc, inner - rk - nameW - pctColW - pctW - numW - 8f * sc);
            // The damage caption spans the rank, name, bar and percent columns.
            Fit(_cap, dH, rk + nameW + barW + pctColW, Mathf.RoundToInt(13f * sc), Mathf.RoundToInt(10f * sc));
            TextFit.Label(new Rect(x, y, rk + nameW + barW + pctColW, cap), dH, _cap);
            TextFit.Label(new Rect(x + inner - numW - pctW, y, pctW, cap), pctH, _capR);
            TextFit.Label(new Rect(x + inner - numW, y, numW, cap), deathH, _capR);
            y += cap + 2f * sc;
            Color band = new Color(0f, 0f, 0f, 0.16f);
            Color track = new Color(0f, 0f, 0f, 0.35f);
            Color fill = new Color(0.95f, 0.7f, 0.25f, 0.9f);
            for (int i = 0; i < rows; i++)
            {
                BossScore.Row rr = r.Rows[i];
                float ry = y + i * rowH2;
                // Odd rows get a darker band that reaches 4 scaled units past each side.
                if ((i & 1) == 1) { QolUi.Fill(new Rect(x - 4f * sc, ry, inner + 8f * sc, rowH2), band); }
                TextFit.Label(new Rect(x, ry, rk, rowH2), QolUi.Num(i + 1), _rowC);
                TextFit.Label(new Rect(x + rk, ry, nameW - 4f * sc, rowH2), Clip(rr.Name, _row, nameW - 4f * sc), _row);
                Rect b = new Rect(barX, ry + rowH2 * 0.3f, barW, rowH2 * 0.4f);
                QolUi.Fill(b, track);
                // Fill is proportional to Percent clamped to 0..100: 42.6 fills 0.426 of the bar,
                // and the label rounds it to 43%.
                QolUi.Fill(new Rect(b.x, b.y, b.width * Mathf.Clamp01(rr.Percent / 100f), b.height), fill);
                TextFit.Label(new Rect(barX + barW, ry, pctColW, rowH2), Percent(Mathf.RoundToInt(rr.Percent)), _rowR);
                TextFit.Label(new Rect(x + inner - numW - pctW, ry, pctW, rowH2), QolUi.Num(Mathf.RoundToInt(rr.Dps)), _rowR);
                TextFit.Label(new Rect(x + inner - numW, ry, numW, rowH2), QolUi.Num(rr.Deaths), _rowR);
            }
            y += rows * rowH2 + 4f * sc;

            QolUi.Fill(new Rect(x, y, inner, Mathf.Max(1f, sc)), new Color(0.95f, 0.7f, 0.25f, 0.3f));
            y += 4f * sc;
            if (biggest.Length + final.Length > 0)
            {
                if (split)
                {
                    // When split, each line gets the full width and is clipped to it; side by
                    // side, neither text is clipped.
                    TextFit.Label(new Rect(x, y, inner, rowH), Clip(biggest, _foot, inner), _foot);
                    y += rowH;
                    TextFit.Label(new Rect(x, y, inner, rowH), Clip(final, _foot, inner), _foot);
                    y += rowH;
                }
                else
                {
                    TextFit.Label(new Rect(x, y, inner, rowH), biggest, _foot);
                    TextFit.Label(new Rect(x, y, inner, rowH), final, _footR);
                    y += rowH;
                }
            }
            if (other.Length > 0)
            {
                TextFit.Label(new Rect(x, y, inner, rowH), Clip(other, _foot, inner), _foot);
                y += rowH;
            }
            // The close hint is always the last line, right-aligned.
            TextFit.Label(new Rect(x, y, inner, rowH), hint, _footR);
            y += rowH + 6f * sc;
            // k falls from 1 at Show to 0 at Seconds, shrinking the gold bar over its dark track.
            float k = Mathf.Clamp01(1f - (Time.unscaledTime - _shownAt) / Seconds);
            QolUi.Fill(new Rect(x, y, inner, bh), new Color(0f, 0f, 0f, 0.35f));
            QolUi.Fill(new Rect(x, y, inner * k, bh), new Color(0.95f, 0.7f, 0.25f, 0.75f));
        }

        // The percent's text, cached for 0 to 100.
        internal static string Percent(int p)
        {
            // Values outside 0..100 get a new string on every call.
            if (p < 0 || p >= 101) { return p.ToString(CultureInfo.InvariantCulture) + "%"; }
            string s = Percents[p];
            if (s is null) { Percents[p] = s = p.ToString(CultureInfo.InvariantCulture) + "%"; }
            return s;
        }

        // A cell text shortened with an ellipsis to fit its column, cached per text, style, width and font size.
        private static string Clip(string s, GUIStyle st, float width)
        {
            // Null gives an empty string and is never cached.
            if (string.IsNullOrEmpty(s)) { return s ?? ""; }
            // Width is stored as quarter units, so widths within a quarter unit share an entry.
            ClipKey key = new ClipKey { Text = s, Style = st, Width = Mathf.RoundToInt(width * 4f), Font = st.fontSize };
            if (Clips.TryGetValue(key, out string cached)) { return cached; }
            cached = ClipNow(s, st, width);
            // Past 256 entries the whole cache is dropped instead of evicting single entries.
            if (Clips.Count > 256) { Clips.Clear(); }
            Clips[key] = cached;
            return cached;
        }

        private static string ClipNow(string s, GUIStyle st, float width)
        {
            // Text that already fits is returned whole.
            if (string.IsNullOrEmpty(s) || Width(st, s) <= width) { return s ?? ""; }
            // Drops one character at a time and appends "...": a 10-character name is first tried
            // as its 9 first characters plus the ellipsis.
            for (int n = s.Length - 1; n > 1; n--)
            {
                string cand = s.Substring(0, n) + "...";
                if (Width(st, cand) <= width) { return cand; }
            }
            // If even two characters plus the ellipsis do not fit, only the first character is
            // returned, without an ellipsis.
            return s.Substring(0, 1);
        }

    }
}
