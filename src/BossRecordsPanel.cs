/*
 * Shows one boss's records in a modal window with four tabs: best times, kill counts, DPS and the
 * last kill. Pending opens the window for a boss hash in a loading state. Show then accepts a
 * board only while the window is still open for that same hash. Each GUI pass, OnGui builds styles
 * and cached strings, measures the fixed parts, then sizes the table area and hands it to the
 * selected tab's draw method. Clicking a verdict stores its snapshot in _diffShown and fills
 * _diffLines, which adds a breakdown card under the table. Tick closes the window when the player
 * is gone or dead, records are switched off, or the config panel opens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace UltimateQOL
{
    // Records panel of a boss: best times, kills and DPS per player, plus the last kill.
    // Each time row carries the difficulty snapshot it was recorded with; its verdict and
    // its breakdown are derived from that snapshot at display time.
    internal static class BossRecordsPanel
    {
        /// <summary>
        /// Tab indices match TabLabels positions and the four-button loop in OnGui; _tab always
        /// holds one of them.
        /// </summary>
        const int TabTimes = 0;
        const int TabKills = 1;
        const int TabDps = 2;
        const int TabLast = 3;

        /// <summary>
        /// Button kinds passed to QolUi.Button: primary marks the selected tab or the open ruleset,
        /// danger marks the reset confirmation.
        /// </summary>
        const int KindNeutral = 0;
        const int KindPrimary = 1;
        const int KindDanger = 2;

        /// <summary>
        /// _open gates OnGui and Tick; _ownsModal records that this panel raised QolUi.Modal, so
        /// Close lowers it only when this panel raised it.
        /// </summary>
        static bool _open;
        static bool _ownsModal;
        /// <summary>
        /// Boss the window was opened for; Show compares an arriving board's BossPrefab against it,
        /// and reset passes it to BossScore.ResetRecords.
        /// </summary>
        static int _bossHash;
        /// <summary>
        /// Null while loading; OnGui then shows the loading text and no table.
        /// </summary>
        static BossScore.Board _board;
        /// <summary>
        /// Snapshot whose breakdown is open, or null when none is; a null row snapshot is stored as
        /// an empty string, which still counts as open.
        /// </summary>
        static string _diffShown;
        static bool _confirmReset;

        /// <summary>
        /// Built by EnsureStyles; Fit rewrites fontSize on _title, _sub, _btn, _section and _detail
        /// on each use, so their sizes hold only until the next Fit.
        /// </summary>
        static GUIStyle _head;
        static GUIStyle _headR;
        static GUIStyle _row;
        static GUIStyle _rowR;
        static GUIStyle _rowC;
        static GUIStyle _timeGold;
        static GUIStyle _dim;
        static GUIStyle _title;
        static GUIStyle _sub;
        static GUIStyle _btn;
        static GUIStyle _section;
        static GUIStyle _detail;

        /// <summary>
        /// Cache keys for Texts: board reference, boss name and language version at the last build.
        /// </summary>
        static BossScore.Board _textsBoard;
        static string _textsBoss;
        static bool _textsMade;
        /// <summary>
        /// Starts at -1 while _textsMade is false, so the first Texts call always builds.
        /// </summary>
        static int _textsLang = -1;
        static readonly string[] TabLabels = new string[4];
        /// <summary>
        /// Indexed in step with _board.Times (and DpsDates with _board.Dps); the draw methods
        /// format a row inline when its index is past a list's end.
        /// </summary>
        static readonly List<string> WhoTexts = new List<string>(16);
        static readonly List<string> TimeTexts = new List<string>(16);
        static readonly List<string> VerdictTexts = new List<string>(16);
        static readonly List<string> DpsDates = new List<string>(16);
        /// <summary>
        /// Translucent fill drawn behind odd rows of every table.
        /// </summary>
        static readonly Color Stripe = new Color(0f, 0f, 0f, 0.14f);

        internal static bool IsOpen { get { return _open; } }

        /// <summary>
        /// Opens the window before its board exists and resets tab, breakdown and reset prompt. A
        /// second call while open replaces the boss and drops the old board, since this panel
        /// already owns the modal.
        /// </summary>
        internal static void Pending(int bossHash, string bossName)
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            // Never opens over the config panel or another window's modal.
            if (ConfigPanel.IsOpen || (QolUi.Modal && !_ownsModal)) return;
            // Past this point the panel is shown even if it was already open for another boss.
            _open = true;
            _bossHash = bossHash;
            _bossName = bossName ?? "";
            _board    = null;
            _tab      = TabTimes;
            _diffShown = null;
            _confirmReset = false;
            // Modal while open, so input does not reach the player or camera behind the window.
            if (!_ownsModal) { QolUi.Modal = true; _ownsModal = true; }
        }

        /// <summary>
        /// Ignores null boards; otherwise replaces the board and cancels a pending reset prompt.
        /// </summary>
        internal static void Show(BossScore.Board board)
        {
            if (board == null) return;
            // From a boss already left: nothing is on screen to take it.
            if (!_open || board.BossPrefab != _bossHash) return;
            // A new board reference invalidates the Texts cache on the next GUI pass.
            _board = board;
            _confirmReset = false;
        }

        /// <summary>
        /// Safe to call when already closed; it only touches the modal flag this panel owns.
        /// </summary>
        internal static void Close()
        {
            _open = false;
            _board = null;
            _diffShown = null;
            if (_ownsModal) { QolUi.Modal = false; _ownsModal = false; }
        }

        /// <summary>
        /// Re-checks each call whether the window may stay open; any failing condition closes it.
        /// </summary>
        internal static void Tick()
        {
            if (!_open) return;
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || !BossScore.RecordsOn || ConfigPanel.IsOpen) Close();
        }

        /// <summary>
        /// Builds every style from the shared UI styles at the current scale; derived styles copy
        /// from _head or _row, so those two are made first.
        /// </summary>
        static void EnsureStyles()
        {
            float s = QolUi.Scale;
            // Rebuilds only when no styles exist yet or the scale moved by 0.01 or more.
            if (_head != null && Mathf.Abs(_styleScale - s) < 0.01f) return;
            _styleScale = s;

            _head = new GUIStyle(QolUi.Name) { fontSize = Mathf.RoundToInt(15 * s), wordWrap = false, clipping = TextClipping.Overflow, alignment = TextAnchor.MiddleLeft };
            _head.normal.textColor = QolUi.Gold;
            _headR = new GUIStyle(_head) { alignment = TextAnchor.MiddleRight };
            _row = new GUIStyle(QolUi.Name) { fontStyle = FontStyle.Normal, fontSize = Mathf.RoundToInt(14 * s), wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleLeft };
            _row.normal.textColor = QolUi.Text;
            _rowR = new GUIStyle(_row) { alignment = TextAnchor.MiddleRight };
            _rowC = new GUIStyle(_row) { alignment = TextAnchor.MiddleCenter };
            _dim = new GUIStyle(_row) { fontSize = Mathf.RoundToInt(12 * s) };
            _dim.normal.textColor = QolUi.Soft;
            _timeGold = new GUIStyle(_rowR) { fontStyle = FontStyle.Bold };
            _timeGold.normal.textColor = QolUi.Gold;
            _title = new GUIStyle(QolUi.Title) { wordWrap = false, clipping = TextClipping.Overflow, alignment = TextAnchor.MiddleLeft };
            _sub = new GUIStyle(QolUi.Meta) { wordWrap = false, clipping = TextClipping.Overflow, alignment = TextAnchor.MiddleLeft };
            _btn = new GUIStyle(GameSkin.ButtonText) { wordWrap = false, clipping = TextClipping.Overflow, alignment = TextAnchor.MiddleCenter };
            _section = new GUIStyle(_head) { fontSize = Mathf.RoundToInt(13 * s) };
            _detail = new GUIStyle(_row);
        }

        static readonly GUIContent Tmp = new GUIContent();
        static float _styleScale = -1f;

        /// <summary>
        /// Both measurers reuse one GUIContent; Height measures "Ag" for empty text so an empty
        /// line still gets a full line's height.
        /// </summary>
        static float Width(GUIStyle st, string text) { Tmp.text = text ?? ""; return st.CalcSize(Tmp).x; }
        static float Height(GUIStyle st, string text) { Tmp.text = string.IsNullOrEmpty(text) ? "Ag" : text; return st.CalcSize(Tmp).y; }

        // The style's own font size, or the scaled fallback when it has none.
        static int Size(GUIStyle st, int fb) { return st == null || st.fontSize <= 0 ? Mathf.RoundToInt(fb * QolUi.Scale) : st.fontSize; }

        // Largest size between min and max that fits `text` on one line in `width`.
        static void Fit(GUIStyle st, string text, float width, int max, int min)
        {
            // Steps down one point per measurement from max: with max 15 and text too wide at 15
            // and 14, it stops at 13. At min it stops even if the text still overflows.
            st.fontSize = max;
            while (st.fontSize > min && Width(st, text) > width) st.fontSize--;
        }

        /// <summary>
        /// Draws the button with an empty label, then draws the fitted text itself on Repaint only;
        /// disabled buttons still draw their text. The dimmed alpha of 0.45 is undone right after
        /// drawing so the shared _btn keeps its colour.
        /// </summary>
        static bool FitButton(Rect r, string text, int kind, bool enabled, bool dimText)
        {
            bool clicked = QolUi.Button(r, "", kind, enabled);
            if (Event.current.type == EventType.Repaint)
            {
                float s = QolUi.Scale;
                Fit(_btn, text, r.width - 12f * s, Mathf.RoundToInt(15 * s), Mathf.RoundToInt(10 * s));
                var col = _btn.normal.textColor;
                if (dimText) _btn.normal.textColor = new Color(col.r, col.g, col.b, 0.45f);
                TextFit.Label(r, text, _btn);
                _btn.normal.textColor = col;
            }
            return clicked;
        }

        // Last completed date formatted for this system(UTC stored, local shown).
        static string Date(long ticks)
        {
            // Ticks are read as UTC and shown in the local short-date pattern; out-of-range ticks
            // throw and yield an empty string.
            try { var d = new DateTime(ticks, DateTimeKind.Utc); return d.ToLocalTime().ToString("d", CultureInfo.CurrentCulture); }
            catch { return ""; }
        }

        /// <summary>
        /// _diffLines holds the breakdown lines BossDifficulty.Lines filled for the current
        /// _diffShown.
        /// </summary>
        static string _bossName = "";
        static int _tab = TabTimes;
        static readonly List<string> _diffLines = new List<string>(8);

        // Everything that does not change while the panel is open: the strings read off _board,
        // rebuilt only when the board, the boss or the language change.
        static void Texts()
        {
            // Returns early when nothing that the strings depend on changed, so translation and
            // date formatting run once per board, not once per GUI event.
            if (_textsMade && ReferenceEquals(_textsBoard, _board)
                && string.Equals(_textsBoss, _bossName, StringComparison.Ordinal) && _textsLang == Translation.Version) return;
            _textsMade = true;
            _textsBoard = _board;
            _textsBoss = _bossName;
            _textsLang = Translation.Version;

            _titleText = Translation.T("boss_rec_title", _bossName);
            // Three subtitles: loading with no board, "none" with an empty board, otherwise the
            // record count plus the first kill's date and names.
            _subText   = _board == null ? Translation.T("boss_rec_loading")
                       : _board.Count == 0 ? Translation.T("boss_rec_none") : Translation.T("boss_rec_count", _board.Count)
                         + "   ·   " + Translation.T("boss_rec_first", Date(_board.FirstDate), FirstNames());
            TabLabels[0] = Translation.T("boss_rec_tab_time");
            TabLabels[1] = Translation.T("boss_rec_tab_kills");
            TabLabels[2] = Translation.T("boss_rec_tab_dps");
            TabLabels[3] = Translation.T("boss_rec_tab_last");

            // A date in the current culture's format, used to size the date column.
            _dateSample = Date(DateTime.UtcNow.Ticks);

            WhoTexts.Clear();
            TimeTexts.Clear();
            VerdictTexts.Clear();
            DpsDates.Clear();
            // Cleared before the board check, so a missing board or a board without Last leaves
            // them null.
            _statusText = null;
            _lastVerdict = null;
            // With no board only the title, subtitle and tab labels are built; the row lists stay
            // empty.
            if (_board == null) return;
            for (int i = 0; i < _board.Times.Count; i++)
            {
                var r = _board.Times[i];
                // Leader plus the count of the others: Players 3 gives "Leader +2".
                WhoTexts.Add(r.Leader + (r.Players > 1 ? " +" + (r.Players - 1) : ""));
                TimeTexts.Add(BossScore.TimeText(r.Seconds));
                VerdictTexts.Add(BossDifficulty.Verdict(r.Difficulty));
            }
            // Each DPS entry's date formatted in advance.
            for (int i = 0; i < _board.Dps.Count; i++) DpsDates.Add(Date(_board.Dps[i].Date));
            var last = _board.Last;
            if (last != null)
            {
                _statusText = Translation.T("boss_time", BossScore.TimeText(last.Seconds)) + "   ·   " + Date(last.Date)
                            + (last.Solo ? "   ·   " + Translation.T("boss_rec_solo") : "");
                _lastVerdict = BossDifficulty.Verdict(last.Difficulty);
            }
        }
        static string _titleText;
        static string _subText;
        static string _statusText;
        static string _lastVerdict;
        static string _dateSample;

        /// <summary>
        /// Runs once per GUI event; styles and cached strings are prepared before any layout.
        /// </summary>
        internal static void OnGui()
        {
            if (!_open) return;
            QolUi.Ensure();
            EnsureStyles();
            Texts();

            var ev = Event.current;
            // Escape is consumed so no other GUI code in this event acts on it.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape) { ev.Use(); Close(); return; }

            float s = QolUi.Scale;
            float pad = 18f * s;
            float space = 10f * s;
            // Caps the width at 640 scaled units, keeping 20 px on each side on narrow screens.
            float width = Mathf.Min(640f * s, Screen.width - 40f);
            float inner = width - pad * 2;
            float bar = 30f * s;
            string title = _titleText; string sub = _subText;
            // Title and subtitle shrink to fit beside the close button, starting from the shared
            // style's own size or the scaled fallback.
            Fit(_title, title, inner - bar - 8f * s, Size(QolUi.Title, 24), Mathf.RoundToInt(14 * s));
            Fit(_sub, sub, inner - bar - 8f * s, Size(QolUi.Meta, 13), Mathf.RoundToInt(10 * s));
            // At least the close button's height, so the button never overhangs the title row.
            float titleH = Mathf.Max(bar, Height(_title, title) + 2f * s);
            float subH = Height(_sub, sub) + 2f * s;
            float headH = titleH + subH;
            float tabH = 36f * s;
            float btnH = 38f * s;
            // The breakdown height comes from _diffLines and counts only while a snapshot is open.
            float diffH = _diffShown != null ? DiffDetailHeight(inner) : 0f;

            // Everything but the rows is measured first, so growing parts (the expanded difficulty
            // breakdown) never push the window past the bottom edge.
            float fixedH = pad + headH + 10f * s + tabH + 8f * s + (diffH > 0f ? space + diffH : 0f) + space + btnH + pad;
            // At scale 1 on a 1080 px screen with fixedH 186, 1080 − 40 − 186 = 854 is clamped to
            // min(360, 648) = 360.
            float rowsH = Mathf.Clamp(Screen.height - 40f - fixedH, 140f * s, Mathf.Min(360f * s, Screen.height * 0.6f));
            float height = fixedH + rowsH;
            // Centred horizontally; vertically centred but never closer than 10 px to the top.
            var win = new Rect((Screen.width - width) * 0.5f, Mathf.Max(10f, (Screen.height - height) * 0.5f), width, height);
            QolUi.Window(win);

            float x = win.x + pad;
            float y = win.y + pad;
            TextFit.Label(new Rect(x, y, inner - bar - 8f * s, titleH), title, _title);
            // Returning right after Close stops the rest of this pass from drawing a closed
            // window.
            if (QolUi.Button(new Rect(x + inner - bar, y, bar, bar), "×", KindNeutral, true)) { Close(); return; }
            TextFit.Label(new Rect(x, y + titleH, inner - bar - 8f * s, subH), sub, _sub);
            y += headH + 10f * s;

            string[] tabs = TabLabels;
            float gap = 6f * s;
            // Four equal tabs with three gaps: inner 604 and gap 6 give (604 − 18) / 4 = 146.5
            // each.
            float tw = (inner - gap * 3) / 4;
            for (int i = 0; i < 4; i++)
            {
                var tr = new Rect(x + i * (tw + gap), y, tw, tabH);
                bool on = _tab == i;
                // The selected tab is primary, disabled and dimmed, and a click switches only to a
                // different tab.
                if (FitButton(tr, tabs[i], on ? KindPrimary : KindNeutral, !on, on) && !on) _tab = i;
            }
            y += tabH + 8f * s;

            var body = new Rect(x, y, inner, rowsH);
            QolUi.Card(body);
            // Loading and empty states replace the table; otherwise the table gets an inset rect
            // with 12 px sides and 10 px top and bottom at scale 1.
            if (_board == null) QolUi.Label(body, Translation.T("boss_rec_loading"), _rowC);
            else if (_board.Count == 0) QolUi.Label(body, Translation.T("boss_rec_none"), _rowC);
            else
            {
                var rb = new Rect(body.x + 12f * s, body.y + 10f * s, body.width - 24f * s, body.height - 20f * s);
                switch (_tab)
                {
                    case TabTimes: DrawTimes(rb); break;
                    case TabKills: DrawKills(rb); break;
                    case TabDps:   DrawDps(rb);   break;
                    case TabLast:  DrawLast(rb);  break;
                }
            }
            y += rowsH;

            // Ruleset behind the selected time, right under the table that selected it.
            if (diffH > 0f)
            {
                y += space;
                DrawDiffDetail(new Rect(x, y, inner, diffH));
                y += diffH;
            }

            y += space;
            // At least 130 scaled units, or the reset label's width plus padding if wider.
            float btnW = Mathf.Max(130f * s, Width(GameSkin.ButtonText, Translation.T("boss_rec_reset")) + 24f * s);
            // Reset is offered only to the master and only once a board is loaded; it is disabled
            // while the board holds no records.
            if (Management.LocalIsMaster && _board != null)
            {
                if (!_confirmReset)
                {
                    if (FitButton(new Rect(x, y, btnW, btnH), Translation.T("boss_rec_reset"),
                                  KindNeutral, _board.Count > 0, false)) _confirmReset = true;
                }
                else
                {
                    // Destroying with no way back, so it is asked for.
                    if (FitButton(new Rect(x, y, btnW, btnH), Translation.T("boss_rec_reset_yes"),
                                  KindDanger, true, false))
                    {
                        // The board is cleared first so the loading text shows until Show delivers
                        // the new board for this boss hash (on a host, within the call).
                        _confirmReset = false; _board = null;
                        BossScore.ResetRecords(_bossHash);
                    }
                    if (FitButton(new Rect(x + btnW + 8f * s, y, btnW, btnH), Translation.T("boss_rec_cancel"),
                                  KindNeutral, true, false)) _confirmReset = false;
                }
            }
            // Close sits at the right edge of the button row, whether or not the reset buttons are
            // drawn.
            float closeW = 130f * s;
            if (FitButton(new Rect(x + inner - closeW, y, closeW, btnH),
                          Translation.T("close"), KindPrimary, true, false)) { Close(); return; }
        }

        /// <summary>
        /// Formats the first kill's names like a time row: FirstPlayers 4 gives "Leader +3".
        /// </summary>
        static string FirstNames()
        {
            if (_board == null) return "";
            string n = _board.FirstLeader ?? "";
            if (_board.FirstPlayers > 1) n += " +" + (_board.FirstPlayers - 1);
            return n;
        }

        // Fixed column width, from the wider of the header and the widest expected value.
        static float Col(string header, string widest)
        {
            // Header width 40 and value width 38 give 40 + 14 = 54 at scale 1.
            return Mathf.Max(Width(_headR, header), Width(_rowR, widest)) + 14f * QolUi.Scale;
        }

        /// <summary>
        /// Columns left to right: rank, player, time, deaths and the verdict button; the player
        /// column takes whatever width remains.
        /// </summary>
        static void DrawTimes(Rect r)
        {
            float s = QolUi.Scale;
            float hH = 26f * s;
            string h1 = Translation.T("boss_rec_c_time");
            string h2 = Translation.T("boss_rec_c_deaths");
            string h3 = Translation.T("boss_rec_c_diff");
            // Sized from the widest verdict strings, not from the header word alone.
            float diffW = Mathf.Max(Width(_headR, h3), Mathf.Max(Width(_btn, Translation.T("boss_diff_hard")),
                                    Width(_btn, Translation.T("boss_diff_custom")))) + 18f * s;
            // Capped at 30% of the row so long verdict labels cannot crowd out the player column.
            diffW = Mathf.Min(diffW, r.width * 0.30f);
            float num = 26f * s;
            float wTime = Col(h1, "00:00"), wDth = Col(h2, "00");
            float whoW = r.width - num - wTime - wDth - diffW;

            QolUi.Label(new Rect(r.x + num, r.y, whoW, hH), Translation.T("boss_rec_c_player"), _head);
            QolUi.Label(new Rect(r.x + num + whoW, r.y, wTime, hH), h1, _headR);
            QolUi.Label(new Rect(r.x + num + whoW + wTime, r.y, wDth, hH), h2, _headR);
            QolUi.Label(new Rect(r.x + r.width - diffW, r.y, diffW, hH), h3, _headR);

            float yy = r.y + hH + 2f * s;
            string solo = Translation.T("boss_rec_solo");
            for (int i = 0; i < _board.Times.Count; i++)
            {
                var row = _board.Times[i];
                // Odd rows get the stripe so adjacent rows stay distinguishable.
                if ((i & 1) == 1) QolUi.Fill(new Rect(r.x, yy, r.width, hH), Stripe);
                QolUi.Label(new Rect(r.x, yy, num, hH), QolUi.Num(i + 1), _rowC);

                // 'solo' has to hang off the player name, not the row's right edge, or it
                // lands mid-row next to the time.
                string who = i < WhoTexts.Count ? WhoTexts[i] : row.Leader + (row.Players > 1 ? " +" + (row.Players - 1) : "");
                // The name's drawn width is capped 8 scaled units short of its column.
                float wn = Mathf.Min(Width(_row, who), whoW - 8f * s);
                QolUi.Label(new Rect(r.x + num, yy, wn + 2f, hH), who, _row);
                // The solo tag appears only if it fits after the name with 18 scaled units to
                // spare; otherwise it is left out.
                if (row.Solo && wn + Width(_dim, solo) + 18f * s < whoW)
                    QolUi.Label(new Rect(r.x + num + wn + 10f * s, yy, whoW - wn - 10f * s, hH), solo, _dim);

                // The first row's time is drawn in bold gold.
                QolUi.Label(new Rect(r.x + num + whoW, yy, wTime, hH), i < TimeTexts.Count ? TimeTexts[i] : BossScore.TimeText(row.Seconds), i == 0 ? _timeGold : _rowR);
                QolUi.Label(new Rect(r.x + num + whoW + wTime, yy, wDth, hH), QolUi.Num(row.Deaths), _rowR);

                // The verdict is a button that opens the ruleset it was derived from.
                bool shown = _diffShown != null && string.Equals(_diffShown, row.Difficulty ?? "", StringComparison.Ordinal);
                if (FitButton(new Rect(r.x + r.width - diffW + 6f * s, yy + 1f * s, diffW - 6f * s, hH - 2f * s),
                              i < VerdictTexts.Count ? VerdictTexts[i] : BossDifficulty.Verdict(row.Difficulty),
                              shown ? KindPrimary : KindNeutral, true, false)) ToggleDiff(row.Difficulty);
                yy += hH;
            }
        }

        /// <summary>
        /// Rank, player name and kill count, one row per entry in _board.Kills.
        /// </summary>
        static void DrawKills(Rect r)
        {
            float s = QolUi.Scale;
            float hH = 26f * s;
            string h1 = Translation.T("boss_rec_c_kills");
            float num = 26f * s;
            float wKill = Col(h1, "000");
            QolUi.Label(new Rect(r.x + num, r.y, r.width - num - wKill, hH), Translation.T("boss_rec_c_player"), _head);
            QolUi.Label(new Rect(r.x + r.width - wKill, r.y, wKill, hH), h1, _headR);
            float yy = r.y + hH + 2f * s;
            for (int i = 0; i < _board.Kills.Count; i++)
            {
                if ((i & 1) == 1) QolUi.Fill(new Rect(r.x, yy, r.width, hH), Stripe);
                QolUi.Label(new Rect(r.x, yy, num, hH), QolUi.Num(i + 1), _rowC);
                QolUi.Label(new Rect(r.x + num, yy, r.width - num - wKill, hH), _board.Kills[i].Name, _row);
                QolUi.Label(new Rect(r.x + r.width - wKill, yy, wKill, hH), QolUi.Num(_board.Kills[i].Kills), _rowR);
                yy += hH;
            }
        }

        /// <summary>
        /// The date column is sized from today's date in the current culture, so it matches the
        /// real dates' format; DPS values are rounded to whole numbers.
        /// </summary>
        static void DrawDps(Rect r)
        {
            float s = QolUi.Scale;
            float hH = 26f * s;
            string h1 = Translation.T("boss_rec_c_date");
            float num = 26f * s;
            float wDate = Col(h1, _dateSample ?? "");
            float wDps = Col("DPS", "00000");
            QolUi.Label(new Rect(r.x + num, r.y, r.width - num - wDps - wDate, hH), Translation.T("boss_rec_c_player"), _head);
            QolUi.Label(new Rect(r.x + r.width - wDps - wDate, r.y, wDps, hH), "DPS", _headR);
            QolUi.Label(new Rect(r.x + r.width - wDate, r.y, wDate, hH), h1, _headR);
            float yy = r.y + hH + 2f * s;
            for (int i = 0; i < _board.Dps.Count; i++)
            {
                if ((i & 1) == 1) QolUi.Fill(new Rect(r.x, yy, r.width, hH), Stripe);
                QolUi.Label(new Rect(r.x, yy, num, hH), QolUi.Num(i + 1), _rowC);
                QolUi.Label(new Rect(r.x + num, yy, r.width - num - wDps - wDate, hH), _board.Dps[i].Name, _row);
                QolUi.Label(new Rect(r.x + r.width - wDps - wDate, yy, wDps, hH), QolUi.Num(Mathf.RoundToInt(_board.Dps[i].Dps)), _rowR);
                QolUi.Label(new Rect(r.x + r.width - wDate, yy, wDate, hH), i < DpsDates.Count ? DpsDates[i] : Date(_board.Dps[i].Date), _rowR);
                yy += hH;
            }
        }

        // Last kill: its status line, then each player's share, DPS and deaths.
        static void DrawLast(Rect r)
        {
            // Status line with its verdict button on top, then a header and one row per player,
            // each with a share bar, percentage, DPS and deaths.
            float s = QolUi.Scale;
            float hH = 24f * s;
            var last = _board.Last;
            if (last == null) { QolUi.Label(r, Translation.T("boss_rec_none"), _rowC); return; }
            // Falls back to formatting inline when the cached status is missing.
            string status = _statusText ?? (Translation.T("boss_time", BossScore.TimeText(last.Seconds)) + "   ·   "
                    + Date(last.Date) + (last.Solo ? "   ·   " + Translation.T("boss_rec_solo") : ""));
            // The ruleset rides on the status line itself.
            string verdict = _lastVerdict ?? BossDifficulty.Verdict(last.Difficulty);
            // The verdict button is its text width plus padding, but at most 35% of the row.
            float vw = Mathf.Min(Width(_btn, verdict) + 24f * s, r.width * 0.35f);
            QolUi.Label(new Rect(r.x, r.y, r.width - vw - 8f * s, hH + 4f * s), status, _head);
            bool shown = _diffShown != null && string.Equals(_diffShown, last.Difficulty ?? "", StringComparison.Ordinal);
            if (FitButton(new Rect(r.x + r.width - vw, r.y, vw, hH + 4f * s), verdict,
                          shown ? KindPrimary : KindNeutral, true, false)) ToggleDiff(last.Difficulty);
            float yy = r.y + hH + 12f * s;
            string h1 = Translation.T("boss_rec_c_player");
            string h4 = Translation.T("boss_rec_c_deaths");
            float num = 24f * s; float wBar = Col("", "100%"); float wDps = Col("DPS", "00000"); float wDth = Col(h4, "00");
            // Name column is 30% of the row or 140 scaled units, whichever is smaller.
            float nameW = Mathf.Min(r.width * 0.3f, 140f * s);
            float barX = r.x + num + nameW;
            // The bar takes the space left after the other columns, but never less than 40 scaled
            // units.
            float barW = Mathf.Max(40f * s, r.width - num - nameW - wBar - wDps - wDth);
            QolUi.Label(new Rect(r.x + num, yy, nameW, hH), h1, _head);
            QolUi.Label(new Rect(r.x + r.width - wDps - wDth, yy, wDps, hH), "DPS", _headR);
            QolUi.Label(new Rect(r.x + r.width - wDth, yy, wDth, hH), h4, _headR);
            yy += hH + 2f * s;
            for (int i = 0; i < last.Rows.Count; i++)
            {
                var row = last.Rows[i];
                if ((i & 1) == 1) QolUi.Fill(new Rect(r.x, yy, r.width, hH), Stripe);
                QolUi.Label(new Rect(r.x, yy, num, hH), QolUi.Num(i + 1), _rowC);
                QolUi.Label(new Rect(r.x + num, yy, nameW - 6f * s, hH), row.Name, _row);
                var b = new Rect(barX, yy + hH * 0.3f, barW, hH * 0.4f);
                QolUi.Fill(b, new Color(0f, 0f, 0f, 0.35f));
                // Fill width is the share of the bar: Percent 62.5 on a 200 px bar fills 125 px;
                // values above 100 fill it, values below 0 leave it empty.
                QolUi.Fill(new Rect(b.x, b.y, b.width * Mathf.Clamp01(row.Percent / 100f), b.height), new Color(0.95f, 0.70f, 0.25f, 0.85f));
                QolUi.Label(new Rect(barX + barW, yy, wBar, hH), BossPanel.Percent(Mathf.RoundToInt(row.Percent)), _rowR);
                QolUi.Label(new Rect(r.x + r.width - wDps - wDth, yy, wDps, hH), QolUi.Num(Mathf.RoundToInt(row.Dps)), _rowR);
                QolUi.Label(new Rect(r.x + r.width - wDth, yy, wDth, hH), QolUi.Num(row.Deaths), _rowR);
                yy += hH;
            }
        }

        // Same ruleset clicked twice is hidden again.
        static void ToggleDiff(string snapshot)
        {
            // Clicking the open snapshot again hides it; a null snapshot is treated as an empty
            // string for both matching and storing.
            if (_diffShown != null && string.Equals(_diffShown, snapshot ?? "", StringComparison.Ordinal)) { _diffShown = null; return; }
            _diffShown = snapshot ?? "";
            // Lines are rebuilt only when a snapshot is opened; when hidden, leftover lines are
            // ignored because the height is then zero.
            BossDifficulty.Lines(_diffShown, _diffLines);
        }

        // Two columns once the ruleset runs longer than seven lines.
        static int Columns { get { return _diffLines.Count <= 7 ? 1 : 2; } }

        /// <summary>
        /// Title strip, 20 scaled units per line in the tallest column, then a bottom margin: 10
        /// lines make 2 columns of 5, giving 34 + 100 + 10 = 144 at scale 1.
        /// </summary>
        static float DiffDetailHeight(float iw)
        {
            float s = QolUi.Scale;
            int perCol = Mathf.CeilToInt(_diffLines.Count / (float)Columns);
            return 34f * s + Mathf.Max(1, perCol) * 20f * s + 10f * s;
        }

        /// <summary>
        /// Lines fill the first column top to bottom before moving on to the next.
        /// </summary>
        static void DrawDiffDetail(Rect r)
        {
            float s = QolUi.Scale;
            QolUi.Card(r);
            QolUi.Label(new Rect(r.x + 12f * s, r.y + 8f * s, r.width - 24f * s, 22f * s), Translation.T("boss_rec_diff"), _head);
            int cols = Columns;
            int perCol = Mathf.CeilToInt(_diffLines.Count / (float)cols);
            float colW = (r.width - 24f * s) / cols;
            for (int i = 0; i < _diffLines.Count; i++)
            {
                int col = i / Mathf.Max(1, perCol), row = i % Mathf.Max(1, perCol);
                float cx = r.x + 12f * s + col * colW;
                float cy = r.y + 34f * s + row * 20f * s;
                // Leading '#' makes a line a section header.
                var line = _diffLines[i];
                bool head = line.Length > 0 && line[0] == '#';
                if (head) line = line.Substring(1);
                var st = head ? _section : _detail;
                // Fit resizes the shared style for each line, so headers and entries each get
                // their own fitted size, headers starting at 13 and entries at 14 scaled points.
                Fit(st, line, colW - (head ? 6f : 14f) * s, Mathf.RoundToInt((head ? 13 : 14) * s), Mathf.RoundToInt(10 * s));
                QolUi.Label(new Rect(cx + (head ? 0f : 8f * s), cy, colW - 8f * s, 20f * s), line, st);
            }
        }
    }
}
