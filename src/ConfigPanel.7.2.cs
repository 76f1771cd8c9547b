/*
 * Builds three parts of the settings panel: the connection table, the character-data page with its
 * restore browser, and the settings search. The connection rows and the age line are cached in
 * static fields and rebuilt only when the snapshot, the language or the shown values change. Each
 * draw method takes a `draw` flag: with false it only measures, with true it paints. Both passes
 * run the same `y` arithmetic, so the measured height matches what is painted. Admin actions go
 * through `CdPanelBridge.Request` and need two clicks within six seconds. Search normalizes the
 * text of every shown page and card into a weighted index, scores each query token against it, and
 * groups the best cards under their pages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace UltimateQOL
{
    // The settings panel, built from regular GUI elements.
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        // ---------------------------------------------------------------------
        // Connection table
        // ---------------------------------------------------------------------

        // Rebuilt only when there is something new to say: a fresh snapshot, or a
        // language change. The age line above it is rewritten once a second, every
        // other line never.
        static void EnsureConnectionRows(CnSnapshot d)
        {
            // The check is on the object's identity, so only a new snapshot object or a new
            // `Translation.Version` causes a rebuild; changes made inside the same snapshot are
            // not picked up.
            if (ReferenceEquals(_cnBuiltFor, d) && _cnBuiltLang == Translation.Version) return;
            _cnBuiltFor = d;
            _cnBuiltLang = Translation.Version;
            _cnRows.Clear();
            for (int i = 0; i < d.Players.Count; i++)
            {
                CnPlayer p = d.Players[i];
                CnRow r = new CnRow();
                // An empty name shows as "?". Each '<' is swapped for a look-alike character, so a
                // player name cannot open a rich-text tag inside the label.
                r.Name = string.IsNullOrEmpty(p.Name) ? "?" : p.Name.Replace('<', '‹');
                r.Score = Mathf.Clamp01(p.Score);
                // A negative raw score means no score, and -1 picks the grey texture. Otherwise
                // the clamped score is rounded to twentieths; for example, 0.73 becomes
                // RoundToInt(14.6) = 15.
                r.Tex = p.Score < 0f ? -1 : Mathf.RoundToInt(r.Score * 20f);
                // A negative band uses the "none" key and a fixed grey; any other band uses its
                // own key, coloured by the clamped score.
                string band = Translation.T(p.Band < 0 ? "cn_band_none" : "cn_band_" + p.Band);
                r.Tag = p.Band < 0
                    ? "<color=#A8A8A8>" + band + "</color>"
                    : "<color=#" + ConnectionStats.Hex(ConnectionStats.ColorOf(r.Score)) + ">" + band + "</color>";

                // The performance suffix is added only when `Perf` is non-negative; for example,
                // 0.87 shows as 87.
                string perf = p.Perf >= 0f ? "   ·   " + Translation.T("cn_p_perf", p.Fps, Mathf.RoundToInt(p.Perf * 100f)) : "";
                // The host row shows the host label plus the performance suffix and no limit line,
                // so ping, quality, stall and queue are never shown for the host.
                if (p.IsHost)
                {
                    r.Metrics = Translation.T("cn_p_host") + perf;
                    r.Limit = "";
                }
                else
                {
                    // A ping of zero or less, or a negative quality, shows as "-" rather than as a
                    // number.
                    string ping = p.PingMs > 0 ? p.PingMs + " ms" : "-";
                    string quality = p.Quality >= 0f ? Mathf.RoundToInt(p.Quality * 100f) + " %" : "-";
                    string stall = p.Stall.ToString("0.0", CultureInfo.InvariantCulture) + " s";
                    // The queue is shown in kilobytes with at most one decimal, so 1536 bytes
                    // becomes "1.5 KB". The invariant culture keeps '.' as the separator in every
                    // locale.
                    string queue = (p.QueueBytes / 1024f).ToString("0.#", CultureInfo.InvariantCulture) + " KB";
                    r.Metrics = Translation.T("cn_p_metrics", ping, quality, stall, queue) + perf;
                    // A maximum of zero or less means there is no limit to report.
                    if (p.MaxKb <= 0) r.Limit = Translation.T("cn_p_limit_na");
                    else
                    {
                        // Equal bounds show one number such as "64"; otherwise a range such as
                        // "32-64" is shown.
                        string kb = p.MinKb == p.MaxKb ? p.MaxKb.ToString() : p.MinKb + "-" + p.MaxKb;
                        // Any state outside 0..3 falls back to 0, so the built key always ends in
                        // a digit from 0 to 3.
                        int state = p.LimitState >= 0 && p.LimitState <= 3 ? p.LimitState : 0;
                        r.Limit = Translation.T("cn_p_limit" + state, kb) + "   |   " + Translation.T("cn_p_out", p.OutKb);
                    }
                }
                _cnRows.Add(r);
            }
        }

        // The age text both sizes and paints the page, so two calls a frame must come
        // back as the same string. Rewritten only when the age in whole seconds, the
        // language or the player count changes.
        static string ConnectionAgeText(CnSnapshot d)
        {
            // The age is truncated to whole seconds and never goes below zero; ReceivedAt 100.2
            // and a time of 103.9 give 3.
            int age = Mathf.Max(0, (int)(Time.unscaledTime - d.ReceivedAt));
            // Because the cached string is returned unchanged between updates, the sizing call and
            // the painting call in the same frame get identical text.
            if (age != _cnAgeShown || _cnAgeLang != Translation.Version || _cnAgeCount != d.Players.Count)
            {
                _cnAgeShown = age;
                _cnAgeLang = Translation.Version;
                _cnAgeCount = d.Players.Count;
                _cnAgeText = Translation.T("cn_players_age", age, d.Players.Count);
            }
            return _cnAgeText;
        }

        // One solid tone per twentieth of the score, made on first use; grey for no score.
        static Texture2D CnTexture(int index)
        {
            // Any negative index, such as the -1 set for players without a score, maps to the
            // shared grey texture.
            if (index < 0) return _texGrey;
            // Indexes above 20 are clamped to 20, so the 21 slots cover 0/20 through 20/20.
            if (index > 20) index = 20;
            if (_cnTex == null) _cnTex = new Texture2D[21];
            // Each tone is created on its first request and then reused for every later row with
            // the same index.
            if (_cnTex[index] == null) _cnTex[index] = Solid(ConnectionStats.ColorOf(index / 20f));
            return _cnTex[index];
        }

        // --- Character data: two safe requests plus a restore browser ---

        static void BuildCharacterPage()
        {
            PanelPage p = AddPage("cd_page", "cd_page_title", "cd_page_intro", "ArmorBronzeChest");
            p.Custom = 60;
            Toggle(p, Cfg.CharServerEnabled);
            // `off` reads the switch as the panel currently shows it, so the two dependent
            // settings are marked as having no effect while the server switch appears off.
            Func<bool> off = () => !(bool)ShownBool(Cfg.CharServerEnabled);
            Toggle(p, Cfg.CharAllowImport).NoEffect = off;
            Number(p, Cfg.CharLimit).NoEffect = off;
        }

        /// <summary>
        /// Returns the height the section needs. With `draw` false it only measures; with `draw`
        /// true it paints and handles clicks. Zero comes back while the server switch is shown off,
        /// so the whole section disappears.
        /// </summary>
        static float DrawCharacterData(Rect r, bool draw)
        {
            if (!(bool)ShownBool(Cfg.CharServerEnabled)) return 0f;
            float y = r.y + 6f * _scale, w = r.width;
            bool canEdit = ConfigSync.LocalCanEdit;

            // A null block reason means the action is allowed. Non-editors always get the
            // admin-only reason, and editors get whatever `CdServer.AdminBlock` reports for that
            // action.
            string b1 = canEdit ? CdServer.AdminBlock(1) : "cd_unavail_admin";
            string b2 = canEdit ? CdServer.AdminBlock(2) : "cd_unavail_admin";
            // A blocked action loses any pending arm, so it cannot fire from an old first click
            // once it is allowed again.
            if (b1 != null) _cdArchiveArmUntil = 0f;
            if (b2 != null) _cdResumeArmUntil = 0f;
            // The first click sets a deadline six seconds ahead. While that deadline lies in the
            // future the button shows its confirm label, and a second click sends the request.
            bool arch1 = Time.unscaledTime < _cdArchiveArmUntil;
            string l1 = Translation.T(arch1 ? "cd_archive_confirm" : "cd_archive_button");
            string h1 = Translation.T("cd_archive_help") + (b1 != null ? "\n" + Translation.T(b1) : "");
            float h1h = HeightOf(h1, _sMeta, w);
            if (draw)
            {
                float bw = Mathf.Max(300f * _scale, Measure(l1, _sBtnText).x + 40f * _scale);
                // The button is enabled only while the action is allowed. Clicks are handled only
                // in the painting pass, so a measuring pass never arms or sends anything.
                if (Button(new Rect(r.x, y + 8f * _scale, bw, 38f * _scale), l1, 3, b1 == null))
                {
                    // The confirm click clears the arm before sending. The toast reports whether
                    // `Request` accepted the request or refused it.
                    if (arch1) { _cdArchiveArmUntil = 0f; Toast(Translation.T(CdPanelBridge.Request(1) ? "cd_admin_sent" : "toast_refused"), 1); }
                    else _cdArchiveArmUntil = Time.unscaledTime + 6f;
                }
                Label(new Rect(r.x, y + 52f * _scale, w, h1h), h1, _sMeta);
            }
            // `y` advances by the same amount whether or not anything is drawn, so the measured
            // height equals the painted one.
            y += 52f * _scale + h1h + 14f * _scale;

            bool arch2 = Time.unscaledTime < _cdResumeArmUntil;
            string l2 = Translation.T(arch2 ? "cd_resume_confirm" : "cd_resume_button");
            string h2 = Translation.T("cd_resume_help") + (b2 != null ? "\n" + Translation.T(b2) : "");
            float h2h = HeightOf(h2, _sMeta, w);
            if (draw)
            {
                float bw = Mathf.Max(300f * _scale, Measure(l2, _sBtnText).x + 40f * _scale);
                if (Button(new Rect(r.x, y + 8f * _scale, bw, 38f * _scale), l2, 0, b2 == null))
                {
                    if (arch2) { _cdResumeArmUntil = 0f; Toast(Translation.T(CdPanelBridge.Request(2) ? "cd_admin_sent" : "toast_refused"), 1); }
                    else _cdResumeArmUntil = Time.unscaledTime + 6f;
                }
                Label(new Rect(r.x, y + 52f * _scale, w, h2h), h2, _sMeta);
            }
            y += 52f * _scale + h2h + 10f * _scale;

            string note = CdPanelBridge.LastMessage;
            // The bridge's last message is shown only for 20 seconds after `LastAt`; after that it
            // takes no height at all.
            bool live = !string.IsNullOrEmpty(note) && Time.unscaledTime - CdPanelBridge.LastAt < 20f;
            string noteText = live ? Translation.T(note) : "";
            float notey = live ? HeightOf(noteText, _sMeta, w) : 0f;
            if (draw && live) Label(new Rect(r.x, y, w, notey), noteText, _sMeta);
            y += notey + 6f * _scale;

            // The restore browser starts just below the note and adds its own height to this
            // section's total.
            y += DrawRestore(new Rect(r.x, y, w, 0f), draw, canEdit);
            return y - r.y;
        }

        /// <summary>
        /// Turns UTC ticks into local time as day/month/year and hours:minutes. Zero or negative
        /// ticks give "-".
        /// </summary>
        static string CdWhen(long ticks)
        {
            if (ticks <= 0) return "-";
            try
            {
                // Ticks outside the range `DateTime` accepts throw, and the catch turns that into
                // "-" instead of breaking the draw.
                DateTime utc = new DateTime(ticks, DateTimeKind.Utc);
                DateTime local = utc.ToLocalTime();
                return local.ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
            }
            catch { return "-"; }
        }

        static string CdKb(long bytes)
        {
            // At one MiB or more the size is shown in MB with one decimal, so 3145728 bytes
            // becomes "3.0 MB". Smaller sizes are whole KB, rounded down but at least 1, so both
            // 500 and 1536 bytes show "1 KB".
            return bytes >= 1048576L ? (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
                                     : Math.Max(1L, bytes / 1024L).ToString(CultureInfo.InvariantCulture) + " KB";
        }

        // The restore browser. `r.width` is the region to expand into; the character
        // list and its version rows are kept at most 700 units wide. Both are read from
        // the live lists on every draw.
        static float DrawRestore(Rect r, bool draw, bool canEdit)
        {
            // Returns the height used, following the same measure-or-paint contract as
            // `DrawCharacterData`.
            float y = r.y + 10f * _scale, w = r.width;
            // Titles and help text use the full width, while the character list and backup rows
            // are capped at 700 scaled units.
            float listW = Mathf.Min(w, 700f * _scale);

            if (draw) Label(new Rect(r.x, y, w, 24f * _scale), Translation.T("cd_rest_title"), _sName);
            y += 26f * _scale;
            string help = Translation.T("cd_rest_help");
            float helpH = HeightOf(help, _sMeta, w);
            if (draw) Label(new Rect(r.x, y, w, helpH), help, _sMeta);
            y += helpH + 8f * _scale;
            string why = canEdit ? null : "cd_unavail_admin";
            // While the character list is not loaded, the painting pass asks for it by itself, at
            // most once every six seconds. It does this only when the user is allowed to edit.
            if (draw && why == null && !CdPanelBridge.CharsLoaded && Time.unscaledTime - _cdListAskedAt > 6f)
            {
                _cdListAskedAt = Time.unscaledTime;
                CdPanelBridge.Request(3);
            }
            if (draw)
            {
                string rl = Translation.T("cd_rest_refresh");
                float rw = Mathf.Max(160f * _scale, Measure(rl, _sBtnText).x + 40f * _scale);
                if (Button(new Rect(r.x, y, rw, 34f * _scale), rl, 0, why == null))
                {
                    _cdListAskedAt = Time.unscaledTime;
                    CdPanelBridge.Request(3);
                    // A manual refresh reloads the list and, if a character is selected (a
                    // non-zero id), also reloads that character's backups.
                    if (_cdSelId != 0) CdPanelBridge.Request(4, _cdSelAccount, _cdSelId);
                }
            }
            y += 42f * _scale;

            // Without edit rights the section ends after the reason text, and neither list is
            // shown.
            if (why != null)
            {
                string wl = Translation.T(why);
                float wh = HeightOf(wl, _sMeta, w);
                if (draw) Label(new Rect(r.x, y, w, wh), wl, _sMeta);
                return y + wh + 8f * _scale - r.y;
            }

            List<CdWorldStore.CdCharInfo> chars = CdPanelBridge.Chars;
            // The list has three states, in this order: still loading, loaded but empty, and rows.
            if (!CdPanelBridge.CharsLoaded)
            {
                if (draw) Label(new Rect(r.x, y, w, 22f * _scale), Translation.T("cd_rest_loading"), _sMeta);
                y += 26f * _scale;
            }
            else if (chars.Count == 0)
            {
                if (draw) Label(new Rect(r.x, y, w, 22f * _scale), Translation.T("cd_rest_none"), _sMeta);
                y += 26f * _scale;
            }
            else
            {
                float listH;
                // One row is drawn per character. A row counts as selected when both the account
                // and the character id match, since ids alone are compared together with their
                // account.
                int pick = DrawRows(new Rect(r.x, y, listW, 0f), draw, chars.Count, 6f,
                    delegate (int i)
                    {
                        CdWorldStore.CdCharInfo c = chars[i];
                        string name = string.IsNullOrEmpty(c.Name) ? c.Account : c.Name;
                        return name + "   " + CdWhen(c.SavedTicks) + "   #" + c.Revision.ToString(CultureInfo.InvariantCulture)
                             + "   (" + c.Backups.ToString(CultureInfo.InvariantCulture) + ")"
                             + (c.Online ? "   [" + Translation.T("cd_rest_online") + "]" : "");
                    },
                    delegate (int i) { return chars[i].CharacterId == _cdSelId && chars[i].Account == _cdSelAccount; },
                    CdList, out listH);
                // Only a non-negative pick changes the selection.
                if (pick >= 0)
                {
                    _cdSelAccount = chars[pick].Account;
                    _cdSelId = chars[pick].CharacterId;
                    // Picking a character clears any armed backup and marks the backups as not
                    // loaded before asking for the new ones. This keeps the previous character's
                    // versions from showing in the meantime.
                    _cdArmFile = "";
                    CdPanelBridge.BackupsLoaded = false;
                    CdPanelBridge.Request(4, _cdSelAccount, _cdSelId);
                }
                y += listH + 6f * _scale;
            }

            if (_cdSelId != 0 && CdPanelBridge.CharsLoaded)
            {
                // The backups count as loaded only when the loaded flag is set and they belong to
                // the current account and character. A late answer for an earlier selection is
                // therefore not shown.
                bool loaded = CdPanelBridge.BackupsLoaded && CdPanelBridge.BackupsAccount == _cdSelAccount
                              && CdPanelBridge.BackupsCharacter == _cdSelId;
                if (draw) Label(new Rect(r.x, y, w, 24f * _scale), Translation.T("cd_rest_versions"), _sName);
                y += 28f * _scale;
                if (!loaded)
                {
                    if (draw) Label(new Rect(r.x, y, w, 22f * _scale), Translation.T("cd_rest_loading"), _sMeta);
                    y += 26f * _scale;
                }
                else if (CdPanelBridge.Backups.Count == 0)
                {
                    if (draw) Label(new Rect(r.x, y, w, 22f * _scale), Translation.T("cd_rest_no_versions"), _sMeta);
                    y += 26f * _scale;
                }
                else
                {
                    // An arm older than six seconds is dropped here, so the button returns to its
                    // normal label.
                    if (Time.unscaledTime >= _cdArmUntil) _cdArmFile = "";
                    float rowH = 38f * _scale;
                    for (int i = 0; i < CdPanelBridge.Backups.Count; i++)
                    {
                        CdWorldStore.CdBackupInfo b = CdPanelBridge.Backups[i];
                        if (draw)
                        {
                            Rect row = new Rect(r.x, y, listW, rowH);
                            Fill(row, _texCard);
                            Frame(row, 1f, _texLine);
                            string meta = CdWhen(b.SavedTicks) + "   #" + b.Revision.ToString(CultureInfo.InvariantCulture) + "   " + CdKb(b.Bytes);
                            Label(new Rect(row.x + 12f * _scale, row.y + 9f * _scale, row.width - 250f * _scale, 22f * _scale),
                                  meta, _sDesc);
                            // One click arms, the next one sends the request.
                            bool armed = _cdArmFile == b.File;
                            string lab = Translation.T(armed ? "cd_rest_confirm" : "cd_rest_button");
                            float lw = 230f * _scale;
                            Rect bb = new Rect(row.xMax - lw - 4f * _scale, row.y + 3f * _scale, lw, rowH - 6f * _scale);
                            // The armed button uses the style index 3 and a normal one uses 0. The
                            // confirm click sends the account, the character and the backup's
                            // file.
                            if (Button(bb, lab, armed ? 3 : 0, true))
                            {
                                if (armed)
                                {
                                    _cdArmFile = "";
                                    Toast(Translation.T(CdPanelBridge.Request(5,
                                        _cdSelAccount, _cdSelId, b.File) ? "cd_admin_sent" : "toast_refused"), 1);
                                }
                                else { _cdArmFile = b.File; _cdArmUntil = Time.unscaledTime + 6f; }
                            }
                        }
                        // The row height is added even in the measuring pass, keeping the two
                        // passes the same height.
                        y += rowH + 4f * _scale;
                    }
                }
                string rwarn = Translation.T("cd_rest_warn");
                float rwh = HeightOf(rwarn, _sMeta, w);
                if (draw) Label(new Rect(r.x, y, w, rwh), rwarn, _sMeta);
                y += rwh + 6f * _scale;
            }

            return y - r.y;
        }

        // --- Search ---
        //
        // The box is a plain GUI.TextField. While it has focus, IME composition is
        // switched on through `Input.imeCompositionMode`, reached by reflection.

        static PropertyInfo FindImeMode()
        {
            try
            {
                // The `Input` type is looked up first in the legacy input module assembly and then
                // in the main UnityEngine assembly. Null from any failure means the IME steps are
                // skipped.
                Type input = Type.GetType("UnityEngine.Input, UnityEngine.InputLegacyModule")
                             ?? Type.GetType("UnityEngine.Input, UnityEngine");
                return input == null ? null : input.GetProperty("imeCompositionMode", BindingFlags.Public | BindingFlags.Static);
            }
            catch { return null; }
        }

        /// <summary>
        /// True only while the panel is open and the search field is being typed in.
        /// </summary>
        internal static bool Typing { get { return _open && _typing; } }
        /// <summary>
        /// A query made only of whitespace does not count as searching.
        /// </summary>
        static bool Searching { get { return _search != null && _search.Trim().Length > 0; } }

        // --- Index ---
        //
        // Built from the listed pages (`View`), so a page that is not shown cannot land
        // in results. Rebuilt when the layout version or the page signature changes.
        static int PagesSignature()
        {
            List<PanelPage> pages = View;
            // The signature mixes the page count, the viewer flag, and each page's card count and
            // id hash. Adding or removing a card or page, or a change of `_viewer`, changes it.
            int h = pages.Count * 7919 + (_viewer ? 1 : 0);
            for (int i = 0; i < pages.Count; i++) h = h * 31 + pages[i].Cards.Count + (pages[i].Id == null ? 0 : pages[i].Id.GetHashCode());
            return h;
        }
        static void EnsureIndex()
        {
            // Folding every help line is a string allocation apiece; don't build the
            // index again until the layout or the page set moves.
            int signature = PagesSignature(), version = LayoutVersion;
            // The index is rebuilt only when `LayoutVersion` or the page signature differs from
            // the values stored after the last build.
            if (version == _indexVersion && signature == _indexSignature) return;
            _indexVersion = version;
            _indexSignature = signature;
            Index.Clear();
            List<PanelPage> pages = View;
            int order = 0;
            for (int pi = 0; pi < pages.Count; pi++)
            {
                PanelPage p = pages[pi];
                string title = PageTitle(p);
                string eng = Translation.English(p.TitleKey);
                // `Order` counts up across pages and cards, so it records the order in which
                // everything appears in the list. `RunSearch` uses it to break ties.
                SearchEntry page = new SearchEntry { Page = p, PageIndex = pi, Order = order++ };
                AddField(page, title, 3f, true);
                AddField(page, eng, 2.5f, true);
                AddField(page, Translation.T(p.IntroKey), 0.8f, false);
                Index.Add(page);
                for (int ci = 0; ci < p.Cards.Count; ci++)
                {
                    PanelCard c = p.Cards[ci];
                    SearchEntry entry = new SearchEntry { Page = p, PageIndex = pi, Card = c, Order = order++ };
                    // A card with a `Title` delegate is indexed by its live title; otherwise its
                    // translated name key is used. English fallbacks are added only for key-based
                    // names.
                    string ctitle = c.Title != null ? SafeTitle(c) : Translation.T(c.NameKey);
                    AddField(entry, ctitle, 3f, true);
                    if (c.Title == null) AddField(entry, Translation.English(c.NameKey), 2.5f, true);
                    // The setting's config key is split into words at each capital, so typing part
                    // of the key finds the card.
                    if (c.Setting != null) AddField(entry, SplitCamel(c.Setting.Entry.Definition.Key), 2f, true);
                    // The page title is also given to every card at a lower weight, so searching a
                    // page name also lists that page's cards below better matches.
                    AddField(entry, title, 1.6f, true);
                    AddField(entry, Translation.T(c.HelpKey), 1f, false);
                    AddField(entry, Translation.English(c.HelpKey), 0.8f, false);
                    Index.Add(entry);
                }
            }
        }

        static string SafeTitle(PanelCard card)
        {
            try { return card.Title(); }
            catch { return Translation.T(card.NameKey); }
        }

        static void AddField(SearchEntry e, string raw, float weight, bool fuzzy)
        {
            if (string.IsNullOrEmpty(raw)) return;
            string norm = Norm(raw);
            if (norm.Length == 0) return;
            // Texts that are the same after normalizing are kept once, with the higher weight. For
            // example, when the translation equals the English text, the title counts at 3 rather
            // than 3 and 2.5. The stored field keeps the fuzzy flag from when it was first added.
            for (int i = 0; i < e.Fields.Count; i++)
                if (string.Equals(e.Fields[i].Text, norm, StringComparison.Ordinal))
                {
                    if (weight > e.Fields[i].Weight) e.Fields[i].Weight = weight;
                    return;
                }
            // The words are split once here, so `MatchToken` does not split the text on every
            // query.
            e.Fields.Add(new Field { Text = norm, Words = norm.Split(Space, StringSplitOptions.RemoveEmptyEntries), Weight = weight, Fuzzy = fuzzy });
        }

        // Turns `EnableClubber` into "Enable Clubber" so each word can be matched.
        static string SplitCamel(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            StringBuilder sb = new StringBuilder(key.Length + 8);
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                // A space goes before each capital that follows a character that is not a capital.
                // "EnableClubber" becomes "Enable Clubber", while a run of capitals such as
                // "HUDScale" stays joined.
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(key[i - 1])) sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }

        internal static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string form;
            // FormD splits accented letters into a base letter plus combining marks, which are
            // dropped below; if normalizing throws, the raw string is used.
            try { form = s.Normalize(NormalizationForm.FormD); } catch { form = s; }
            StringBuilder sb = new StringBuilder(form.Length);
            // `pendingSpace` starts as true, so leading separators are dropped. Any run of
            // non-alphanumeric characters becomes one space. "<b>Café</b> — Menu!" normalizes to
            // "cafe menu".
            bool pendingSpace = true;
            bool inTag = false;
            for (int i = 0; i < form.Length; i++)
            {
                char c = form[i];
                // Everything from '<' to the next '>' is treated as a rich-text tag and skipped.
                if (c == '<') { inTag = true; continue; }
                if (inTag)
                {
                    if (c == '>') inTag = false;
                    continue;
                }
                UnicodeCategory cat = char.GetUnicodeCategory(c);
                if (cat == UnicodeCategory.NonSpacingMark || cat == UnicodeCategory.SpacingCombiningMark || cat == UnicodeCategory.EnclosingMark)
                    continue;
                string letters = null;
                switch (c)
                {
                    case 'ß': letters = "ss"; break;
                    case 'Ł': case 'ł': letters = "l"; break;
                    case 'Ø': case 'ø': letters = "o"; break;
                    case 'Æ': case 'æ': letters = "ae"; break;
                    case 'Œ': case 'œ': letters = "oe"; break;
                    case 'Đ': case 'đ': letters = "d"; break;
                    case 'İ': case 'ı': letters = "i"; break;
                    case 'Ё': case 'ё': letters = "е"; break;
                }
                if (letters != null) { sb.Append(letters); pendingSpace = false; continue; }
                // Katakana in this range is moved down 96 code points to the matching hiragana, so
                // either script matches the other.
                if (c >= '\u30A1' && c <= '\u30F6') c = (char)(c - 96);
                if (char.IsLetterOrDigit(c)) { sb.Append(char.ToLowerInvariant(c)); pendingSpace = false; continue; }
                if (!pendingSpace) { sb.Append(' '); pendingSpace = true; }
            }
            return sb.ToString().Trim();
        }

        static bool IsCjk(string token)
        {
            for (int i = 0; i < token.Length; i++)
            {
                char c = token[i];
                // A token counts as CJK if any of its characters is a kana, a CJK ideograph, or a
                // Hangul syllable or jamo. Such text has no spaces between words to split on.
                if ((c >= '\u3040' && c <= '\u30FF') || (c >= '\u3400' && c <= '\u9FFF')
                    || (c >= '\uAC00' && c <= '\uD7AF') || (c >= '\u1100' && c <= '\u11FF')
                    || (c >= '\u3130' && c <= '\u318F') || (c >= '\uF900' && c <= '\uFAFF')) return true;
            }
            return false;
        }

        // 1.0 word prefix · 0.6 inside a word · 0.5 one edit.
        // Typo matches only count in fields marked fuzzy, never in help text.
        static float MatchToken(Field f, string token, bool cjk)
        {
            // A CJK token scores 1 wherever it occurs inside the field's whole text, because
            // splitting into words does not work for it.
            if (cjk) return f.Text.IndexOf(token, StringComparison.Ordinal) >= 0 ? 1f : 0f;
            float best = 0f;
            string[] words = f.Words;
            for (int i = 0; i < words.Length; i++)
            {
                string w = words[i];
                // A word that starts with the token is the best possible match, so the loop stops
                // here.
                if (w.StartsWith(token, StringComparison.Ordinal)) return 1f;
                // Matches inside a word need at least three characters, and an index above zero
                // means the match is not at the start.
                if (best < 0.6f && token.Length >= 3 && w.IndexOf(token, StringComparison.Ordinal) > 0) best = 0.6f;
                // Typo matches need at least five characters and a fuzzy field, which keeps short
                // tokens from matching too many words.
                if (best < 0.5f && f.Fuzzy && token.Length >= 5 && OneEdit(w, token)) best = 0.5f;
            }
            return best;
        }

        static bool OneEdit(string word, string token)
        {
            // Whole words within one character of the token's length are compared directly. The
            // prefix checks below compare the token with the start of a longer word, so "clubr"
            // matches "clubber" through "clubb".
            if (Math.Abs(word.Length - token.Length) <= 1 && Distance1(word, token)) return true;
            if (word.Length > token.Length)
            {
                if (Distance1(word.Substring(0, token.Length), token)) return true;
                if (word.Length > token.Length + 1 && Distance1(word.Substring(0, token.Length + 1), token)) return true;
            }
            return false;
        }

        static bool Distance1(string a, string b)
        {
            // True for equal strings, one substitution, one swap of adjacent characters, or one
            // insertion or deletion. `i` is the first index where the two strings differ.
            if (string.Equals(a, b, StringComparison.Ordinal)) return true;
            int la = a.Length, lb = b.Length;
            if (Math.Abs(la - lb) > 1) return false;
            int i = 0;
            while (i < la && i < lb && a[i] == b[i]) i++;
            // For "clubber" and "clubebr", `i` is 4. The tails after a substitution ("er" against
            // "br") differ, but swapping 'b' and 'e' leaves "r" equal on both sides, so the result
            // is true.
            if (la == lb)
                return string.CompareOrdinal(a, i + 1, b, i + 1, la - i - 1) == 0
                    || (i + 1 < la && a[i] == b[i + 1] && a[i + 1] == b[i]
                        && string.CompareOrdinal(a, i + 2, b, i + 2, la - i - 2) == 0);
            // When the lengths differ, the extra character at `i` in the longer string is skipped,
            // and the rest must match exactly.
            return la > lb ? string.CompareOrdinal(a, i + 1, b, i, lb - i) == 0
                           : string.CompareOrdinal(a, i, b, i + 1, la - i) == 0;
        }

        static float Score(SearchEntry e)
        {
            float sum = 0f;
            for (int ti = 0; ti < _tokens.Length; ti++)
            {
                string token = _tokens[ti];
                bool cjk = IsCjk(token);
                float best = 0f;
                for (int i = 0; i < e.Fields.Count; i++)
                {
                    Field f = e.Fields[i];
                    // A match is worth at most 1, so a field whose weight is no higher than the
                    // best so far cannot win and is skipped.
                    if (f.Weight <= best) continue;
                    float m = MatchToken(f, token, cjk);
                    if (m > 0f && m * f.Weight > best) best = m * f.Weight;
                }
                // Every token must match some field, otherwise the entry scores 0. "enable club"
                // on a card titled "Enable Clubber" with weight 3 scores 3 + 3 = 6.
                if (best <= 0f) return 0f;
                sum += best;
            }
            return sum;
        }

        static void RunSearch()
        {
            EnsureIndex();
            _searchRun = _search;
            _searchRunVersion = _indexVersion;
            Results.Clear();
            _resultCards = 0;
            string q = Norm(_search);
            // An empty query after normalizing yields no tokens and empty results.
            _tokens = q.Length == 0 ? new string[0] : q.Split(Space, StringSplitOptions.RemoveEmptyEntries);
            if (_tokens.Length == 0) return;

            Dictionary<int, SearchGroup> groups = new Dictionary<int, SearchGroup>();
            List<KeyValuePair<SearchEntry, float>> ranked = new List<KeyValuePair<SearchEntry, float>>();
            for (int i = 0; i < Index.Count; i++)
            {
                SearchEntry e = Index[i];
                float s = Score(e);
                if (s <= 0f) continue;
                SearchGroup g;
                // Any matching entry, including a page's own entry, opens a group for its page and
                // can raise the group's best score. Only card entries are ranked.
                if (!groups.TryGetValue(e.PageIndex, out g))
                {
                    g = new SearchGroup { Page = e.Page, PageIndex = e.PageIndex };
                    groups[e.PageIndex] = g;
                }
                if (s > g.Best) g.Best = s;
                if (e.Card != null) ranked.Add(new KeyValuePair<SearchEntry, float>(e, s));
            }
            // Ties fall back to index order, which is the order the pages list them in.
            ranked.Sort(delegate (KeyValuePair<SearchEntry, float> a, KeyValuePair<SearchEntry, float> b)
            {
                return a.Value != b.Value ? b.Value.CompareTo(a.Value) : a.Key.Order.CompareTo(b.Key.Order);
            });
            // Cards are added to their groups in rank order, up to 60 in total. Groups opened
            // during scoring stay in the results even if none of their cards made the cap.
            for (int i = 0; i < ranked.Count && _resultCards < 60; i++)
            {
                SearchGroup g = groups[ranked[i].Key.PageIndex];
                g.Cards.Add(ranked[i].Key.Card);
                g.Scores.Add(ranked[i].Value);
                _resultCards++;
            }
            // Pages are ordered by their best score, with ties in page order. Titles are taken
            // after sorting.
            Results.AddRange(groups.Values);
            Results.Sort(delegate (SearchGroup a, SearchGroup b)
            {
                return a.Best != b.Best ? b.Best.CompareTo(a.Best) : a.PageIndex.CompareTo(b.PageIndex);
            });
            for (int i = 0; i < Results.Count; i++) Results[i].Title = PageTitle(Results[i].Page);
        }

        static float SearchBoxHeight() { return 46f * _scale; }

        static void DrawSearchBox(Rect r)
        {
            Fill(r, _texSide);
            float pad = 10f * _scale;
            Rect inner = new Rect(r.x + pad, r.y + 8f * _scale, r.width - pad * 2f, r.height - 14f * _scale);
            bool focused = GUI.GetNameOfFocusedControl() == SearchControl;

            // The clear button only shows while there is something to clear.
            float clearW = Searching ? inner.height : 0f;
            // The clear button is square, as wide as the field is tall, and takes its space from
            // the field only while there is a query.
            Rect field = new Rect(inner.x, inner.y, inner.width - clearW, inner.height);
            GUI.SetNextControlName(SearchControl);
            // The text field keeps at most 60 characters. Any change to the text scrolls the
            // results back to the top.
            string typed = GUI.TextField(field, _search ?? "", 60, _sField);
            if (!string.Equals(typed, _search, StringComparison.Ordinal))
            {
                _search = typed;
                _scroll = 0f;
            }
            // The placeholder shows only when the box is empty and not focused, so it never covers
            // text being typed.
            if (string.IsNullOrEmpty(_search) && !focused)
                Label(new Rect(field.x + 8f * _scale, field.y + (field.height - 18f * _scale) * 0.5f, field.width - 12f * _scale, 20f * _scale),
                      Translation.T("search_placeholder"), _sMeta);
            if (clearW > 0f && Button(new Rect(field.xMax, inner.y, clearW, inner.height), "×", 0, true)) ClearSearch();

            Fill(new Rect(r.x, r.yMax - Mathf.Max(1f, _scale), r.width, Mathf.Max(1f, _scale)), _texLine);

            // `_imeOn` makes the switch happen only once per focus, so the saved earlier mode is
            // not overwritten with the mode just set.
            if (focused && !_imeOn && ImeMode != null)
            {
                // Turn IME composition on while the field has focus, remembering the
                // previous mode so it can be put back.
                try
                {
                    _imeBefore = ImeMode.GetValue(null, null);
                    ImeMode.SetValue(null, Enum.ToObject(ImeMode.PropertyType, 1), null);
                    _imeOn = true;
                }
                catch { }
            }
            else if (!focused) ImeOff();
        }

        static void ImeOff()
        {
            // Nothing is restored unless this code turned composition on itself. Failures while
            // restoring are ignored.
            if (!_imeOn) return;
            _imeOn = false;
            try { if (ImeMode != null && _imeBefore != null) ImeMode.SetValue(null, _imeBefore, null); } catch { }
        }

        static void ClearSearch()
        {
            _search = "";
            _searchRun = null;
            Results.Clear();
            _scroll = 0f;
            // Clearing keyboard focus takes focus away from the text field. The next
            // `DrawSearchBox` then sees it unfocused and switches IME off.
            GUIUtility.keyboardControl = 0;
        }

        // Throws the query and any pending jump away.
        static void ResetSearch()
        {
            // Unlike `ClearSearch`, this also drops the pending scroll and flash, the typing flag
            // and the IME state, but leaves keyboard focus and the scroll position as they are.
            _search = "";
            _searchRun = null;
            Results.Clear();
            _scrollToCard = _flashCard = null;
            _typing = false;
            ImeOff();
        }

        // Leaves the results for the chosen page, scrolls to the card and flashes it.
        static void OpenFromSearch(int pageIndex, PanelCard card)
        {
            // Any field being edited is committed before the page changes.
            if (_focused != null) CommitField(_focused);
            // An out-of-range page index returns before anything is cleared, so the query and its
            // results stay on screen.
            if (pageIndex < 0 || pageIndex >= View.Count) return;
            ClearSearch();
            _home = false;
            _pageIndex = pageIndex;
            _scroll = 0f;
            _capture = null;
            _scrollToCard = card;
            _flashCard = card;
            // The target card stays highlighted for 2.2 seconds of unscaled time.
            _flashUntil = Time.unscaledTime + 2.2f;
        }
    }
}
