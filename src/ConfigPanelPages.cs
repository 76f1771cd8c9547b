/*
 * Builds and draws several settings-panel pages: the server-restart page with its two-click
 * cancel, the cleanup page's clean-now button, the blocked and admin-allowed command lists with
 * the trusted-admin list, the server monitor readout with its history graph, and the list of
 * animals that can still be added. The custom draw methods share one pattern: each takes a rect
 * and a draw flag, lays out by advancing a y cursor, and returns the height it used. Called with
 * draw false, they only measure, which is how CustomHeight sizes a page before it is drawn. State
 * lives in static fields of the partial class: confirmation deadlines, cached splits of stored
 * strings keyed by their exact source text, and monitor rows and heights keyed by snapshot,
 * language version, width and scale. Edits go back through Commit as whole comma-joined strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel
    {
        /// <summary>
        /// Registers the restart page. Every card except the enable toggle gets the same NoEffect
        /// delegate, so the times, the cancel action and the warning toggles are all marked while
        /// restarts are shown as off.
        /// </summary>
        private static void BuildRestartPage()
        {
            PanelPage page = AddPage("sv_restart", "page_restart", "page_restart_intro", "bed", false, null, null);
            // A delegate rather than a captured bool, so each card reads the enable value again
            // whenever it asks.
            Func<bool> off = delegate { return !(ShownBool(Cfg.RsEnabled)); };
            Toggle(page, Cfg.RsEnabled);
            PanelCard times = Add(page, Cfg.RsTimes, CardKind.Text);
            times.NoEffect = off;
            times.PlainExample = true;
            // Stored text goes through ServerRestart on the way in for display and on the way out
            // before saving, so the card never shows or stores the other form.
            times.FromStored = delegate(String s) { return ServerRestart.ToLocalText(s); };
            times.ToStored = delegate(String s) { return ServerRestart.ToStoredText(s); };
            times.Example = delegate { return ServerRestart.TimesExample(); };
            PanelCard cancel = new PanelCard();
            cancel.Kind = CardKind.Action;
            cancel.NameKey = "rs_next";
            cancel.HelpKey = "rs_next_help";
            cancel.NoEffect = off;
            cancel.PlainExample = true;
            cancel.Example = delegate { return ServerRestart.NextText(); };
            // Three labels: already cancelled, armed (the deadline in _restartSure is still
            // ahead), or the plain cancel prompt.
            cancel.ButtonText = delegate
            {
                if (ServerRestart.HasCancelled()) return Translation.T("rs_cancelled");
                return Time.unscaledTime < _restartSure ? Translation.T("rs_cancel_sure") : Translation.T("rs_cancel_btn");
            };
            // Two-press confirm. The first press only arms for 5 seconds; a second press inside
            // that window commits. Example: a press at t=100 sets the deadline to 105; a press at
            // 103 commits; a press at 106 just re-arms. When a cancel is already in place, one
            // press commits at once.
            cancel.OnAction = delegate(int what)
            {
                if (!(ShownBool(Cfg.RsEnabled))) return;
                if (!ServerRestart.HasCancelled() && Time.unscaledTime >= _restartSure)
                {
                    _restartSure = Time.unscaledTime + 5f;
                    return;
                }
                // Disarms, so the next cancel needs two presses again.
                _restartSure = 0f;
                Commit(Cfg.RsSkip, ServerRestart.CancelValue());
            };
            page.Cards.Add(cancel);
            // The warning toggles keep their own values but are marked as having no effect while
            // restarts are off.
            Toggle(page, Cfg.RsWarn60).NoEffect = off;
            Toggle(page, Cfg.RsWarn30).NoEffect = off;
            Toggle(page, Cfg.RsWarn15).NoEffect = off;
            Toggle(page, Cfg.RsWarn5).NoEffect = off;
            Toggle(page, Cfg.RsWarn1).NoEffect = off;
        }

        /// <summary>
        /// Shows what the current animal speed actually means: the base time and the time it becomes.
        /// </summary>
        private static void AnimalSpeedCard(PanelPage page, IntSetting setting, AnimalDef def, int kind, bool shorter, Func<bool> off)
        {
            // No setting, no card; the page simply lacks this row.
            if (setting == null) return;
            PanelCard card = Number(page, setting);
            card.NoEffect = off;
            // Worked example: base 120 s at value 200 gives 120*100/200 = 60 s when shorter, or
            // 120*200/100 = 240 s otherwise. Clamping to 1..500 keeps the division away from zero.
            // No base time means no example text.
            card.Example = delegate
            {
                float baseSeconds = AnimalSystem.VanillaTime(def, kind);
                if (baseSeconds <= 0f) return null;
                int v = Mathf.Clamp((int)Shown(setting), 1, 500);
                float now = shorter ? baseSeconds * 100f / v : baseSeconds * v / 100f;
                return Translation.T("an_ex_time", AutomationSystem.Duration(baseSeconds), v, AutomationSystem.Duration(now));
            };
        }

        /// <summary>The cleanup page's own control: clean the world now.</summary>
        private static float DrawOptimizeExtra(Rect r, bool draw)
        {
            float y = r.y + 6f * _scale;
            float w = r.width;
            bool canDo = ConfigSync.LocalCanEdit && Management.LocalIsMaster;
            if (!canDo) _cleanArmUntil = 0f;
            bool sure = Time.unscaledTime < _cleanArmUntil;
            string label = Translation.T(sure ? "cl_now_confirm" : "cl_now_button");
            string help = Translation.T("cl_now_help");
            // Help height is measured outside the draw branch, so measuring and drawing passes
            // return the same total.
            float helpH = HeightOf(help, _sMeta, w);

            if (draw)
            {
                float buttonW = Mathf.Max(260f * _scale, Measure(label, _sBtnText).x + 40f * _scale);
                // The first press arms for 6 seconds and relabels the button; a press while armed
                // sends the request and disarms.
                if (Button(new Rect(r.x, y + 8f * _scale, buttonW, 38f * _scale), label, ButtonKind.Danger, canDo))
                {
                    if (sure)
                    {
                        _cleanArmUntil = 0f;
                        // The toast reports whether ServerMonitor accepted the clean request.
                        Toast(Translation.T(ServerMonitor.RequestWorldClean() ? "cl_now_sent" : "toast_refused"), 1);
                    }
                    else _cleanArmUntil = Time.unscaledTime + 6f;
                }
                Label(new Rect(r.x, y + 8f * _scale + 44f * _scale, w, helpH), help, _sMeta);
            }

            // Total is 6 top + 8 gap + 44 button row + help + 10 bottom, all scaled, matching
            // where the button and label are placed.
            return y - r.y + 44f * _scale + 8f * _scale + helpH + 10f * _scale;
        }

        // The command lists - what people may not use, and who they may trust.
        private static float DrawCommandBlock(Rect r, bool draw)
        {
            // The blocked list is editable by anyone with edit rights, unlike the allow list
            // below, which also needs master.
            return DrawCommandList(r, draw, _blockList, Cfg.BlockedCommands,
                ConfigSync.LocalCanEdit, "bc_list_help", "bc_note", "bc_none");
        }

        private static float DrawCommandAllow(Rect r, bool draw)
        {
            float listH = DrawCommandList(r, draw, _allowList, Cfg.AdminAllowedCommands,
                Management.LocalIsMaster && ConfigSync.LocalCanEdit, "dv_allowed_help", "dv_allowed_note", "dv_allowed_none");
            // The trusted-admin block starts right under the list. DrawTrustedAdmins returns an
            // absolute y, so r.y is subtracted to turn it back into a height.
            float y = r.y + listH;
            return DrawTrustedAdmins(r, y, draw) - r.y;
        }

        private static bool TrustButton(Rect row, string text, int kind, bool enabled)
        {
            // Button width is the label plus padding, at least 112, never over 45% of the row; it
            // is right-aligned 8 from the edge and centred vertically.
            float wTrust = Mathf.Min(row.width * 0.45f, Mathf.Max(112f * _scale, Measure(text, _sBtnText).x + 28f * _scale));
            float bh = 30f * _scale;
            return Button(new Rect(row.xMax - 8f * _scale - wTrust, row.y + (row.height - bh) * 0.5f, wTrust, bh), text, kind, enabled);
        }

        private static float DrawTrustedAdmins(Rect r, float y, bool draw)
        {
            // With no network instance nothing is drawn and the height contribution is zero.
            if (ZNet.instance == null) return y;
            // Management is asked for data only on drawing passes, never on measuring ones.
            if (draw) Management.Request(false);
            y = MgTitle(r, y, Translation.T("dv_trusted"), draw);
            y = MgText(r, y, Translation.T("dv_trusted_help"), _sMeta, draw);

            MgData data = Management.Data;
            if (data == null || Cfg.AdminTrusted == null)
                return MgText(r, y, Translation.T("mg_loading"), _sMeta, draw);

            bool canEdit = Management.LocalIsMaster && ConfigSync.LocalCanEdit;
            string stored = Cfg.AdminTrusted.Effective as string ?? "";
            // The split is cached and redone only when the stored text differs ordinally.
            // RemoveEmptyEntries drops blanks from doubled commas, but entries are not trimmed
            // here.
            if (_trustIds == null || !String.Equals(stored, _trustSource, StringComparison.Ordinal))
            {
                _trustSource = stored;
                _trustIds = stored.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            }
            // This pass works from one array. Any click is only recorded in the loops and written
            // once at the end, so the lists are never changed while being walked.
            string[] stale = _trustIds;
            string toggled = null;
            bool wasTrusted = false;
            int adminCount = 0;

            for (int i = 0; i < data.Admins.Count; i++)
            {
                MgEntry a = data.Admins[i];
                // Role 3 entries are neither listed nor counted toward adminCount.
                if (a.Role == 3) continue;
                adminCount++;

                bool trusted = false;
                for (int t = 0; t < stale.Length; t++)
                    if (Management.IdEquals(stale[t], a.Id)) { trusted = true; break; }

                float rowY;
                Rect row = MgRow(r, y, MgName(a), a.Id, trusted ? Translation.T("dv_trusted_tag") : null, draw, out rowY);
                // Kind 3 is used for removal and 0 for adding; clicks are only acted on while
                // drawing.
                if (draw && TrustButton(row, Translation.T(trusted ? "dv_trusted_remove" : "dv_trusted_add"), trusted ? 3 : 0, canEdit))
                {
                    toggled = a.Id;
                    wasTrusted = trusted;
                }
                y = rowY;
            }
            if (adminCount == 0) y = MgText(r, y, Translation.T("dv_trusted_none"), _sMeta, draw);

            // A trusted id that is not among the admins. Still listed, and still removable.
            for (int t = 0; t < stale.Length; t++)
            {
                string id = stale[t].Trim();
                if (id.Length == 0) continue;
                bool listed = false;
                // Matched against every admin entry, Role 3 ones included.
                for (int i = 0; i < data.Admins.Count && !listed; i++) listed = Management.IdEquals(id, data.Admins[i].Id);
                if (listed) continue;

                float rowY;
                Rect row = MgRow(r, y, id, Translation.T("dv_trusted_gone"), null, draw, out rowY);
                if (draw && TrustButton(row, Translation.T("dv_trusted_remove"), 3, canEdit))
                {
                    toggled = id;
                    wasTrusted = true;
                }
                y = rowY;
            }

            // Write the whole list at once.
            if (draw && toggled != null)
            {
                // Rebuilds from scratch: trimmed, non-empty ids other than the toggled one are
                // kept, then the toggled id is appended if it was not trusted. Example: "a, b"
                // with b removed becomes "a"; adding c becomes "a,b,c". Extra copies of the
                // toggled id are dropped too.
                List<string> kept = new List<string>();
                for (int t = 0; t < stale.Length; t++)
                {
                    string id = stale[t].Trim();
                    if (id.Length > 0 && !Management.IdEquals(id, toggled)) kept.Add(id);
                }
                if (!wasTrusted) kept.Add(toggled);
                Commit(Cfg.AdminTrusted, String.Join(",", kept.ToArray()));
            }
            return y + 8f * _scale;
        }

        // One command per entry: the add button takes them one at a time and "x" takes one out.

        private sealed class CmdListState
        {
            public string Control;
            public string Input = "";
            public List<string> Names;
            public string Source;
        }

        /// <summary>
        /// Lays out help text, an input with an add button, one row per command with an "x", and a
        /// note. At most one add and one remove from a pass are applied, then saved as one
        /// comma-joined string.
        /// </summary>
        private static float DrawCommandList(Rect r, bool draw, CmdListState st, Setting setting,
            bool canEdit, string helpKey, string noteKey, string noneKey)
        {
            float y = r.y + 4f * _scale;
            float width = r.width;
            float innerW = Mathf.Min(width, 640f * _scale);
            float rowH = 34f * _scale;

            string help = Translation.T(helpKey);
            float helpH = HeightOf(help, _sDesc, width);
            if (draw) Label(new Rect(r.x, y, width, helpH), help, _sDesc);
            y += helpH + 10f * _scale;

            float addW = Mathf.Max(120f * _scale, Measure(Translation.T("bc_add"), _sBtnText).x + 36f * _scale);
            // The field takes the inner width minus the add button and an 8 gap, but never less
            // than 120 scaled.
            Rect field = new Rect(r.x, y, Mathf.Max(120f * _scale, innerW - addW - 8f * _scale), 38f * _scale);
            string add = null;
            if (draw)
            {
                Fill(field, _texBox);
                Frame(field, 1f, _texLine);
                GUI.SetNextControlName(st.Control);
                // Input is capped at 40 characters by the text field.
                st.Input = GUI.TextField(new Rect(field.x + 8f * _scale, field.y + 7f * _scale,
                    field.width - 16f * _scale, field.height - 12f * _scale), st.Input ?? "", 40, _sField);
                // The placeholder shows only when the field is empty and not focused, so it never
                // covers typing.
                if (string.IsNullOrEmpty(st.Input) && QolUi.FocusName() != st.Control)
                    Label(new Rect(field.x + 10f * _scale, field.y + 8f * _scale, field.width - 20f * _scale, 22f * _scale),
                        Translation.T("bc_placeholder"), _sMeta);
                if (Button(new Rect(field.xMax + 8f * _scale, y, addW, 38f * _scale), Translation.T("bc_add"), ButtonKind.Plain, canEdit))
                    add = CommandBlock.Clean(st.Input);
            }
            // 38 for the field plus a 12 gap.
            y += 50f * _scale;

            // Rows are re-split only when the stored list changes.
            string raw = setting != null ? setting.Effective as string : null;
            // Parsing is redone only when the stored string changes, compared ordinally.
            if (st.Names == null || !String.Equals(raw, st.Source, StringComparison.Ordinal))
            {
                st.Source = raw;
                st.Names = CommandBlock.Parse(raw);
            }
            List<string> names = st.Names;
            int removeAt = -1;

            // An empty list shows the none text in a 28-high slot instead of rows.
            if (names.Count == 0)
            {
                if (draw) Label(new Rect(r.x, y, width, 22f * _scale), Translation.T(noneKey), _sMeta);
                y += 28f * _scale;
            }
            for (int i = 0; i < names.Count; i++)
            {
                if (draw)
                {
                    Rect row = new Rect(r.x, y, innerW, rowH);
                    Fill(row, _texCard);
                    Frame(row, 1f, _texLine);
                    Label(new Rect(row.x + 10f * _scale, row.y + 8f * _scale, row.width - 70f * _scale, 22f * _scale), names[i], _sName);
                    if (Button(new Rect(row.xMax - 52f * _scale, row.y + 3f * _scale, 48f * _scale, rowH - 6f * _scale), "x", ButtonKind.Danger, canEdit))
                        removeAt = i;
                }
                // The cursor advances on measuring passes too, so both passes give the same
                // height.
                y += rowH + 4f * _scale;
            }

            string note = Translation.T(noteKey);
            float noteH = HeightOf(note, _sMeta, width);
            if (draw) Label(new Rect(r.x, y + 6f * _scale, width, noteH), note, _sMeta);
            y += noteH + 16f * _scale;

            if (draw && setting != null && (removeAt >= 0 || !String.IsNullOrEmpty(add)))
            {
                bool changed = false;
                // The bounds check keeps a stale index from throwing.
                if (removeAt >= 0 && removeAt < names.Count)
                {
                    names.RemoveAt(removeAt);
                    changed = true;
                }
                if (!String.IsNullOrEmpty(add))
                {
                    // Rejected: a space, a comma (the separator), an exact duplicate, or a list
                    // already holding 100. The input is kept so it can be corrected.
                    if (add.IndexOf(' ') >= 0 || add.IndexOf(',') >= 0 || names.Contains(add) || names.Count >= 100)
                        Toast(Translation.T("bc_invalid"), 2);
                    else
                    {
                        names.Add(add);
                        st.Input = "";
                        changed = true;
                    }
                }
                // names was edited in place, so the cache is dropped and the next pass re-splits
                // from the stored value, whether or not anything was committed.
                st.Names = null;
                if (changed)
                {
                    // Takes keyboard focus off the field so the cleared input and placeholder
                    // show.
                    GUIUtility.keyboardControl = 0;
                    Commit(setting, String.Join(",", names.ToArray()));
                }
            }

            return y - r.y;
        }

        // ------------------------------------------------------------- monitor & cache

        private static string Ms(float v)
        {
            // Precision shrinks as the value grows: 0.5 gives "0.500", 4.2 gives "4.20", 16.66
            // gives "16.7". The invariant culture keeps a dot as separator.
            return v.ToString(v < 1f ? "0.000" : v < 10f ? "0.00" : "0.#", CultureInfo.InvariantCulture);
        }

        // A level 0-2, with 2 the bad end.
        private static int Lvl(float v, float warn, float bad) { return v > bad ? 2 : v > warn ? 1 : 0; }

        private static void MonHead(string key)
        {
            // A null Value marks a section header; state -1 means no status dot.
            _monRows.Add(new MonRow { Label = Translation.T(key).ToUpperInvariant(), Value = null, State = -1 });
        }

        private static void MonAdd(string key, string value, int state){ _monRows.Add(new MonRow { Label = Translation.T(key), Value = value, State = state }); }

        private static string N(int v) { return v.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// 1000 / ms capped at 999, so 16.7 ms gives "60". Values at or below 0.01 ms show "-"
        /// rather than dividing by near zero.
        /// </summary>
        private static string Fps(float ms) { return ms > 0.01f ? Mathf.Min(999f, 1000f / ms).ToString("0", CultureInfo.InvariantCulture) : "-"; }

        /// <summary>
        /// Rebuilds all monitor rows from one snapshot. Thresholds are frame average 40/70 ms,
        /// frame max 150/500 ms, CPU 70/90%; rows guarded by HasMore or HasWild appear only when
        /// the snapshot carries that data.
        /// </summary>
        private static void BuildMonRows(MonitorSnapshot s, float modMs, float share)
        {
            _monRows.Clear();

            MonHead("mon_sec_server");
            MonAdd("mon_row_frame_avg", Translation.T("mon_frame_val", Ms(s.FrameAvg), Fps(s.FrameAvg)), Lvl(s.FrameAvg, 40f, 70f));
            MonAdd("mon_row_frame_max", Ms(s.FrameMax) + " ms", Lvl(s.FrameMax, 150f, 500f));
            // A negative CPU value means not available: the row shows the n/a text and gets no
            // dot.
            MonAdd("mon_row_cpu", s.Cpu < 0f ? Translation.T("mon_cpu_na") : Translation.T("mon_cpu_val", s.Cpu.ToString("0.#", CultureInfo.InvariantCulture), s.Cores), s.Cpu < 0f ? -1 : Lvl(s.Cpu, 70f, 90f));
            MonAdd("mon_row_mem", s.MemMb.ToString("0", CultureInfo.InvariantCulture) + " MB  (" + s.ManagedMb.ToString("0", CultureInfo.InvariantCulture) + " MB)", -1);
            if (s.HasMore) MonAdd("mon_gc", Translation.T("mon_gc_val", s.GcPerMin.ToString("0.#", CultureInfo.InvariantCulture)), s.GcPerMin > 30f ? 1 : 0);

            MonHead("mon_sec_world");
            MonAdd("mon_row_players", N(s.Players), -1);
            MonAdd("mon_row_zdo", N(s.Zdos), -1);
            MonAdd("mon_row_creatures", N(s.Creatures), -1);
            MonAdd("mon_row_items", N(s.Items), -1);
            MonAdd("mon_row_containers", N(s.Containers), -1);
            if (s.HasMore) MonAdd("mon_animals", N(s.Animals), -1);

            MonHead("mon_sec_mod");
            // Share of the frame taken by the mod, warned at 25% and bad at 50%; shares under 1%
            // get two decimals.
            MonAdd("mon_mod_title", Translation.T("mon_mod_val", Ms(modMs), share.ToString(share < 1f ? "0.##" : "0.#", CultureInfo.InvariantCulture)), Lvl(share, 25f, 50f));
            if (s.HasMore)
            {
                // Up to five profiled entries, skipping missing names and those under 0.001 ms.
                for (int i = 0; i < 5; i++)
                    if (s.TopNames[i] != null && s.TopMs[i] >= 0.001f)
                        MonAddRaw("   " + ProfName(s.TopNames[i]), Ms(s.TopMs[i]) + " ms", -1);
            }
            else
            {
                // Fixed labels for the Mod timings in order; the loop stops at whichever array is
                // shorter.
                string[] systems = { "mon_sys_devices", "mon_sys_animals", "mon_sys_stations", "mon_sys_cleanup", "mon_sys_sweep" };
                for (int i = 0; i < systems.Length && i < s.Mod.Length; i++)
                    MonAddRaw("   " + Translation.T(systems[i]), Ms(s.Mod[i]) + " ms", -1);
            }

            MonHead("mon_sec_tasks");
            MonAdd("mon_adaptive", Translation.T("mon_adaptive_val", Ms(s.DeviceBudget), s.DeviceInterval.ToString("0.#", CultureInfo.InvariantCulture), Translation.T(s.Pressure ? "mon_pressure_yes" : "mon_pressure_no")), s.Pressure ? 1 : 0);
            MonAdd("mon_q_devices", N(s.DeviceQueue), -1);
            MonAdd("mon_q_cleanup", Translation.T("mon_q_cleanup_val", s.CleanTracked, s.CleanQueued), -1);
            MonAdd("mon_q_sweep", N(s.SweepTracked), -1);
            MonAdd("mon_world", s.WorldRunning
                ? Translation.T("mon_world_run", Mathf.RoundToInt(s.WorldProgress * 100f), s.WorldPending)
                : Translation.T("mon_world_idle"), -1);
            // Any failed job marks the row bad; more than 50 waiting marks it busy.
            if (s.HasMore) MonAdd("mon_bg", Translation.T("mon_bg_val", s.JobsWaiting, s.JobsFailed, s.SavesWaiting),
                s.JobsFailed > 0 ? 2 : s.JobsWaiting > 50 ? 1 : 0);
            MonAdd("mon_session", Translation.T("mon_session_val", s.Removed, s.Moved), -1);
            if (s.HasWild) MonAdd("mon_wild", Translation.T("mon_wild_val", s.WildWatched, s.WildRemoved), -1);

            if (s.HasMore)
            {
                MonHead("mon_sec_net");
                MonAdd("mon_net", Translation.T("mon_net_val", s.NetSaved, s.MonstersMoved, s.MonstersTrouble), s.MonstersTrouble > 0 ? 1 : 0);
                MonAdd("mon_steam", s.SteamState == 0 ? Translation.T("mon_steam_off") : s.SteamState == 1 ? Translation.T("mon_steam_on", s.SteamConns) : Translation.T("mon_steam_idle"), -1);
            }
        }

        /// <summary>
        /// 2 is red, 1 is gold, anything else green.
        /// </summary>
        private static Texture2D StateTex(int state) { return state == 2 ? _texRed : state == 1 ? _texGold : _texGreen; }

        private static void MonAddRaw(string label, string value, int state){ _monRows.Add(new MonRow { Label = label, Value = value, State = state }); }

        private static float DrawMonitor(Rect r, bool draw)
        {
            float y = r.y;
            float width = r.width;
            // Watching starts only on drawing passes.
            if (draw) ServerMonitor.Watch();
            MonitorSnapshot s = ServerMonitor.Latest;
            // A snapshot older than 9 seconds counts as none: only the waiting text is shown, 44
            // high.
            if (s == null || Time.unscaledTime - s.ReceivedAt > 9f)
            {
                if (draw) Label(new Rect(r.x, y + 6f * _scale, width, 30f * _scale), Translation.T("mon_wait"), _sIntro);
                return y - r.y + 44f * _scale;
            }

            int verdict = s.Verdict;
            // ModAll is used when the snapshot has it and it is positive, otherwise ModTotal.
            float modMs = s.HasMore && s.ModAll > 0f ? s.ModAll : s.ModTotal;
            // Mod time as a percent of the average frame: 2 ms of a 20 ms frame gives 10. The
            // guard avoids dividing by a zero average.
            float share = s.FrameAvg > 0.01f ? modMs / s.FrameAvg * 100f : 0f;

            // Rows are rebuilt for a new snapshot object (by reference) or a changed language
            // version.
            bool rebuild = !ReferenceEquals(_monFor, s) || _monLang != Translation.Version;
            if (rebuild)
            {
                BuildMonRows(s, modMs, share);
                _monFor = s;
                _monLang = Translation.Version;
            }

            // Verdict
            float gutter = 22f * _scale;
            // The graph appears only when the width is at least 560 scaled; it then takes 30% of
            // the width, at most 240.
            float graphW = width >= 560f * _scale ? Mathf.Min(240f, width * 0.3f) : 0f;
            float textW = width - gutter - 12f * _scale - (graphW > 0f ? graphW + 16f * _scale : 0f);
            string verdictText = Translation.T(verdict == 0 ? "mon_ok" : verdict == 1 ? "mon_busy" : "mon_bad");
            string reason = Translation.T("mon_reason", Ms(s.FrameAvg), Fps(s.FrameAvg), Ms(s.FrameMax));
            // No hint while the verdict is OK. Otherwise it blames the mod when its share is at
            // least 25%, and the game below that.
            string hint = verdict == 0 ? null : Translation.T(share >= 25f ? "mon_hint_mod" : "mon_hint_game");
            int age = Mathf.Max(0, (int)(Time.unscaledTime - s.ReceivedAt));
            // The age text is reformatted only when the whole-second count changes.
            if (age != _monAgeSec || rebuild || _monAge == null)
            {
                _monAgeSec = age;
                _monAge = Translation.T("mon_updated", age);
            }
            float reasonH = HeightOf(reason, _sDesc, textW);
            float hintH = hint != null ? HeightOf(hint, _sHint, textW) + 4f * _scale : 0f;
            // 70 for title, age and padding plus the reason and hint, raised to 96 when the graph
            // needs room.
            float cardH = 70f * _scale + reasonH + hintH;
            if (graphW > 0f) cardH = Mathf.Max(cardH, 96f * _scale);

            if (draw)
            {
                Rect card = new Rect(r.x, y, width, cardH);
                Fill(card, _texCard);
                Frame(card, 1f, _texLine);
                Fill(new Rect(card.x, card.y, 8f * _scale, card.height), StateTex(verdict));
                float ty = card.y + 8f * _scale;
                Label(new Rect(card.x + gutter, ty, textW, 28f * _scale), verdictText, _sName); ty += 30f * _scale;
                Label(new Rect(card.x + gutter, ty, textW, reasonH), reason, _sDesc); ty += reasonH + 4f * _scale;
                if (hint != null) { Label(new Rect(card.x + gutter, ty, textW, hintH), hint, _sHint); ty += hintH; }
                Label(new Rect(card.x + gutter, ty, textW, 18f * _scale), _monAge, _sMeta);

                if (graphW > 0f) DrawMonGraph(new Rect(card.xMax - graphW - 12f * _scale, card.y + 10f * _scale, graphW, card.height - 20f * _scale));
            }
            y += cardH + 12f * _scale;

            // The rows. Each value is measured against the column it will be drawn into, and the
            // heights are kept until the rows, the width or the scale change.
            float rowH = 28f * _scale;
            float labelW = Mathf.Min(width * 0.45f, 380f * _scale);
            float valueW = width - labelW - 16f * _scale - 24f * _scale;
            // Row heights and their total are recomputed only on rebuild or a width or scale
            // change. Measuring passes reuse _monTotal.
            if (rebuild || !Mathf.Approximately(_monWidth, width) || !Mathf.Approximately(_monScale, _scale))
            {
                _monWidth = width;
                _monScale = _scale;
                _monTotal = 0f;
                for (int i = 0; i < _monRows.Count; i++)
                {
                    MonRow monRow = _monRows[i];
                    if (monRow.Value == null)
                    {
                        // The first header is 22 high and later ones 32, which leaves a gap above
                        // each new section.
                        monRow.H = (i == 0 ? 22f : 32f) * _scale;
                    }
                    else
                    {
                        float vh = HeightOf(monRow.Value, _sName, valueW);
                        float lh = HeightOf(monRow.Label, _sDesc, labelW);
                        // At least one row height; otherwise the taller of label and value plus 8.
                        monRow.H = Mathf.Max(rowH, Mathf.Max(vh, lh) + 8f * _scale);
                    }
                    _monRows[i] = monRow;
                    _monTotal += monRow.H;
                }
            }

            if (draw)
            {
                for (int i = 0; i < _monRows.Count; i++)
                {
                    MonRow monRow = _monRows[i];
                    if (monRow.Value == null)
                    {
                        // A header label sits at the bottom of its slot, so its extra height lands
                        // above it.
                        float ty = y + monRow.H - 20f * _scale;
                        Label(new Rect(r.x + 4f * _scale, ty, width, 18f * _scale), monRow.Label, _sSection);
                    }
                    else
                    {
                        Rect row = new Rect(r.x, y, width, monRow.H - 2f * _scale);
                        Fill(row, _texCard);
                        // Rows with state -1 get no dot.
                        if (monRow.State >= 0) Fill(new Rect(row.x + 10f * _scale, row.y + (rowH - 10f * _scale) * 0.5f - 1f * _scale, 8f * _scale, 8f * _scale), StateTex(monRow.State));
                        float lx = row.x + 12f * _scale + 16f * _scale;
                        Label(new Rect(lx, row.y + 4f * _scale, labelW, monRow.H - 8f * _scale), monRow.Label, _sDesc);
                        Label(new Rect(lx + labelW, row.y + 4f * _scale, valueW, monRow.H - 8f * _scale), monRow.Value, _sName);
                    }
                    y += monRow.H;
                }
            }
            else y += _monTotal;

            y += 8f * _scale;
            if (draw) Label(new Rect(r.x + 4f * _scale, y, width, 20f * _scale), Translation.T("mon_legend"), _sMeta);
            y += 22f * _scale;

            return y - r.y + 10f * _scale;
        }

        private static void DrawMonGraph(Rect g)
        {
            // Paints only on Repaint events; other event types draw nothing.
            if (Event.current.type != EventType.Repaint) return;

            Fill(g, _texBox);
            Label(new Rect(g.x + 6f * _scale, g.y + 2f * _scale, g.width - 12f * _scale, 16f * _scale), Translation.T("mon_graph"), _sMeta);

            int n = ServerMonitor.HistoryCount;
            if (n <= 0) return;
            float area = g.y + 20f * _scale;
            float areaH = g.height - 24f * _scale;
            if (areaH <= 4f) return;

            // Bars are scaled against 100 ms for full height, with 30 slots. Bars fill from the
            // right: with n = 10, the first sits in slot 20.
            const float scale = 100f;
            const int span = 30;
            float bw = (g.width - 8f * _scale) / span;
            for (int i = 0; i < n; i++)
            {
                float f, x;
                ServerMonitor.History(i, out f, out x);
                float h = Mathf.Clamp01(f / scale) * areaH;
                // At least 1 high, so near-zero frames still show.
                if (h < 1f) h = 1f;
                // Same limits as the rows: average over 40/70 or max over 150/500 gives gold or
                // red.
                int lvl = f > 70f || x > 500f ? 2 : f > 40f || x > 150f ? 1 : 0;
                Fill(new Rect(g.x + 4f * _scale + (span - n + i) * bw, area + areaH - h, Mathf.Max(1f, bw - 1f), h), StateTex(lvl));
            }
        }

        private static string ProfName(string name)
        {
            // Looks up "prof_" plus the name's lowercase words joined by '_'; falls back to the name.
            if (String.IsNullOrEmpty(name)) return "";
            // Example: "World.Save()" becomes "prof_world_save". A run of other characters adds
            // one underscore, but only once the key has a letter or digit after "prof_".
            StringBuilder wb = new StringBuilder("prof_", name.Length + 5);
            bool word = false;
            string lower = name.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                {
                    if (word && wb.Length > 5) wb.Append('_');
                    wb.Append(c);
                    word = false;
                }
                else word = true;
            }
            string key = wb.ToString();
            string tr = Translation.T(key);
            // The lookup returning the key itself is taken as no translation.
            return tr == key ? name : tr;
        }

        // ----------------------------------------------------------- animal groups

        private static List<string> AddedNames()
        {
            // Names come from the effective value of AnimalExtra, or from null when that setting
            // is missing.
            return Cfg.ExtraNames(Cfg.AnimalExtra != null ? Cfg.AnimalExtra.Effective as string : null);
        }

        private static List<AnimalCandidate> Addable()
        {
            // Cached until the config version or the candidate count changes.
            if (_addable != null && _addableVersion == Cfg.Version && _addableCount == Cfg.Candidates.Count)
                return _addable;
            _addableVersion = Cfg.Version;
            _addableCount = Cfg.Candidates.Count;
            _addable = BuildAddable();
            return _addable;
        }

        private static List<AnimalCandidate> BuildAddable()
        {
            List<string> added = AddedNames();
            List<AnimalCandidate> r = new List<AnimalCandidate>();
            for (int i = 0; i < Cfg.Candidates.Count; i++)
                if (!added.Contains(Cfg.Candidates[i].Prefab)) r.Add(Cfg.Candidates[i]);
            return r;
        }

        // --- one place that knows which custom page needs an explicit height --------------

        private static float CustomHeight(PanelPage page, float width)
        {
            // Each custom page is measured with the same method that draws it, using draw false
            // and a zero-height rect at the origin, so the height matches drawing. Unknown ids
            // give 0.
            if (page.Custom == PageIds.PagePerformance) return DrawOptimizeExtra(new Rect(0f, 0f, width, 0f), false);
            if (page.Custom == PageIds.PageMonitor) return DrawMonitor(new Rect(0f, 0f, width, 0f), false);
            if (page.Custom == PageIds.PageCommands) return DrawCommandBlock(new Rect(0f, 0f, width, 0f), false);
            if (page.Custom == MgPerms) return DrawCommandAllow(new Rect(0f, 0f, width, 0f), false);
            if (page.Custom == PageIds.PageMap) return DrawMapPlaces(new Rect(0f, 0f, width, 0f), false);
            if (page.Custom == 1) return DrawAddPage(new Rect(0f, 0f, width, 0f), false);
            // Pages 2 and 3 are measured only when they have an animal; without one they fall
            // through to the remaining checks.
            if (page.Custom == 2 || page.Custom == 3)
                if (page.Animal != null) return DrawAnimalExtra(new Rect(0f, 0f, width, 0f), false, page.Animal);
            if (page.Custom >= BossOverview && page.Custom <= BossRewards) return DrawBossPage(page.Custom, new Rect(0f, 0f, width, 0f), false);
            if (page.Custom == 30) return DrawIntegration(new Rect(0f, 0f, width, 0f), false);
            if (page.Custom == CdPage) return DrawCharacterData(new Rect(0f, 0f, width, 0f), false);
            if (page.Custom >= MgPlayers && page.Custom <= MgConflicts) return DrawManagement(page.Custom, new Rect(0f, 0f, width, 0f), false);
            if (page.Custom == CnPage) return DrawConnection(new Rect(0f, 0f, width, 0f), false);
            if (page.Custom == AchPage) return DrawAchievementPromo(new Rect(0f, 0f, width, 0f), false);
            if (page.Custom == MmPage) return DrawModManager(new Rect(0f, 0f, width, 0f), false);
            if (page.Custom == PfGeneralPage) return DrawPerfGeneral(new Rect(0f, 0f, width, 0f), false);
            if (page.Custom == PfGamePage) return DrawPerfGame(new Rect(0f, 0f, width, 0f), false);
            if (page.Custom == PfScreenPage) return DrawPerfScreen(new Rect(0f, 0f, width, 0f), false);
            return 0f;
        }
    }
}
