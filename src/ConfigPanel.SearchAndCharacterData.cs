/*
 * Builds a weighted text index over the panel's pages and cards, scores queries against it, and
 * draws the search box and the character-data page. EnsureIndex rebuilds the shared Index only
 * when LayoutVersion or the page fingerprint changes. RunSearch normalises the query with Norm,
 * scores every entry through Score, MatchToken and OneEdit, and fills Results with page groups and
 * their best cards. DrawSearchBox edits _search and, while focused, switches IME composition
 * through a reflected property that ImeOff restores. DrawCharacterData and DrawRestore both
 * measure and draw, and arm each server request for a second confirming click.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        /// <summary>
        /// Looks up the public static imeCompositionMode property on UnityEngine.Input, first in
        /// the InputLegacyModule assembly and then in UnityEngine. It returns null if neither type
        /// loads or the lookup throws, so every use of ImeMode below tests it for null first.
        /// </summary>
        static PropertyInfo FindImeMode()
        {
            try
            {
                Type t = Type.GetType("UnityEngine.Input, UnityEngine.InputLegacyModule")
                         ?? Type.GetType("UnityEngine.Input, UnityEngine");
                return t != null ? t.GetProperty("imeCompositionMode",
                                     BindingFlags.Static | BindingFlags.Public) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// True only while the panel is open and _typing is set; closing the panel hides a stale
        /// _typing flag.
        /// </summary>
        internal static bool Typing { get { return _open && _typing; } }
        /// <summary>
        /// A query made only of spaces counts as no search, which also hides the clear button in
        /// DrawSearchBox.
        /// </summary>
        static bool Searching { get { return _search != null && _search.Trim().Length > 0; } }

        /// <summary>
        /// Fingerprint of the visible page list: the page count times 7919, plus 1 for _viewer and
        /// 2 for _player, then each page's card count and Id hash folded in with a factor of 31.
        /// For example, one page with 2 cards, a null Id and both flags off gives 7919 * 31 + 2 =
        /// 245491.
        /// </summary>
        static int PagesSignature()
        {
            List<PanelPage> pages = View;
            int sig = pages.Count * 7919 + (_viewer ? 1 : 0) + (_player ? 2 : 0);
            for (int i = 0; i < pages.Count; i++)
                sig = sig * 31 + pages[i].Cards.Count + (pages[i].Id != null ? pages[i].Id.GetHashCode() : 0);
            return sig;
        }

        /// <summary>
        /// Index holds one entry per page followed by one per card on that page. Order counts
        /// across all entries, so it keeps the on-screen sequence and breaks ties in RunSearch.
        /// </summary>
        static void EnsureIndex()
        {
            int sig = PagesSignature();
            int ver = LayoutVersion;
            // Skipping the rebuild when both the layout version and the fingerprint match makes
            // calling this before every search cheap.
            if (ver == _indexVersion && sig == _indexSignature) return;
            _indexVersion = ver;
            _indexSignature = sig;

            Index.Clear();
            List<PanelPage> pages = View;
            int order = 0;
            for (int pi = 0; pi < pages.Count; pi++)
            {
                PanelPage page = pages[pi];
                string pageTitle = PageTitle(page);
                string pageEn = Translation.English(page.TitleKey);

                // A page entry has no Card. In RunSearch it can raise its page group's Best, but
                // it is never listed as a card result.
                SearchEntry pe = new SearchEntry { Page = page, PageIndex = pi, Order = order++ };
                // Weights rank the fields: the translated title 3.0, the English title 2.5, and
                // the intro text 0.8 with no typo tolerance.
                AddField(pe, pageTitle, 3.0f, true);
                AddField(pe, pageEn, 2.5f, true);
                AddField(pe, Translation.T(page.IntroKey), 0.8f, false);
                Index.Add(pe);

                for (int ci = 0; ci < page.Cards.Count; ci++)
                {
                    PanelCard c = page.Cards[ci];
                    SearchEntry e = new SearchEntry { Page = page, PageIndex = pi, Card = c, Order = order++ };
                    // A card with a Title delegate uses its live text; otherwise it uses the
                    // translated NameKey, and the English name is added too.
                    string title = c.Title != null ? SafeTitle(c) : Translation.T(c.NameKey);
                    AddField(e, title, 3.0f, true);
                    if (c.Title == null) AddField(e, Translation.English(c.NameKey), 2.5f, true);
                    // The setting key, split into words, lets a query typed in the config file's
                    // own terms find the card.
                    if (c.Setting != null)
                        AddField(e, SplitCamel(c.Setting.Entry.Definition.Key), 2.0f, true);
                    // Every card also carries its page title at 1.6, so naming a page finds its
                    // cards but ranks them below cards whose own title matches.
                    AddField(e, pageTitle, 1.6f, true);
                    AddField(e, Translation.T(c.HelpKey), 1.0f, false);
                    AddField(e, Translation.English(c.HelpKey), 0.8f, false);
                    Index.Add(e);
                }
            }
        }

        /// <summary>
        /// Any exception thrown by the Title delegate falls back to the translated NameKey, so one
        /// broken card can't stop indexing.
        /// </summary>
        static string SafeTitle(PanelCard c)
        {
            try { return c.Title(); }
            catch { return Translation.T(c.NameKey); }
        }

        /// <summary>
        /// Text that is null, empty, or normalises to nothing adds no field. Two sources that
        /// normalise to the same text, such as an identical translated and English title, merge
        /// into one field that keeps the higher weight and the first field's fuzzy flag.
        /// </summary>
        static void AddField(SearchEntry e, string raw, float weight, bool fuzzy)
        {
            if (string.IsNullOrEmpty(raw)) return;
            string n = Norm(raw);
            if (n.Length == 0) return;
            for (int i = 0; i < e.Fields.Count; i++)
            {
                if (string.Equals(e.Fields[i].Text, n, StringComparison.Ordinal))
                {
                    if (weight > e.Fields[i].Weight) e.Fields[i].Weight = weight;
                    return;
                }
            }
            e.Fields.Add(new Field { Text = n, Words = n.Split(Space, StringSplitOptions.RemoveEmptyEntries), Weight = weight, Fuzzy = fuzzy });
        }

        // CamelCase setting keys ("StaminaDrainWhileBlockMultiplier") into
        // their own words so the index can find them.
        static string SplitCamel(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            StringBuilder sb = new StringBuilder(key.Length + 8);
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                // A space is added only where a capital follows a non-capital, so "StaminaDrain"
                // becomes "Stamina Drain" while a run of capitals stays in one word.
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(key[i - 1])) sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }

        // Lower-case, accent- and punctuation-free form for matching.
        internal static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string d;
            // FormD splits accented letters into a base letter plus combining marks, which the
            // mark check below drops, so "é" matches "e". If Normalize throws, the raw string is
            // scanned instead.
            try { d = s.Normalize(NormalizationForm.FormD); } catch { d = s; }
            StringBuilder sb = new StringBuilder(d.Length);
            // tag skips everything from '<' to '>' so rich-text markup isn't indexed. sep starts
            // true so leading punctuation adds no space.
            bool tag = false, sep = true;
            for (int i = 0; i < d.Length; i++)
            {
                char c = d[i];
                if (c == '<') { tag = true; continue; }
                if (tag) { if (c == '>') tag = false; continue; }
                UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(c);
                if (cat == UnicodeCategory.NonSpacingMark || cat == UnicodeCategory.SpacingCombiningMark || cat == UnicodeCategory.EnclosingMark) continue;
                string fold = null;
                // These letters don't decompose under FormD, so they are mapped by hand to plain
                // letters.
                switch (c)
                {
                    case 'ß': fold = "ss"; break;
                    case 'Ł': case 'ł': fold = "l"; break;
                    case 'Ø': case 'ø': fold = "o"; break;
                    case 'Æ': case 'æ': fold = "ae"; break;
                    case 'Œ': case 'œ': fold = "oe"; break;
                    case 'Đ': case 'đ': fold = "d"; break;
                    case 'İ': case 'ı': fold = "i"; break;
                    // Cyrillic Ё/ё read as plain е
                    case 'Ё': case 'ё': fold = "е"; break;
                }
                if (fold != null) { sb.Append(fold); sep = false; continue; }
                // Katakana is shifted by 0x60 onto its hiragana counterpart, so a query in either
                // script matches.
                if (c >= 0x30A1 && c <= 0x30F6) c = (char)(c - 0x60);   // katakana -> hiragana
                // Letters and digits are lower-cased invariantly, and any other run of characters
                // becomes one space. For example, "Stamina-Drain (x2)" becomes "stamina drain x2"
                // once trimmed.
                if (char.IsLetterOrDigit(c)) { sb.Append(char.ToLowerInvariant(c)); sep = false; continue; }
                if (!sep) { sb.Append(' '); sep = true; }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// True if any character lies in the Unicode kana, CJK ideograph, Hangul syllable, Hangul
        /// jamo, Hangul compatibility jamo or CJK compatibility ideograph blocks. Such text often
        /// has no spaces between words, so MatchToken treats it as a substring search.
        /// </summary>
        static bool IsCjk(string token)
        {
            for (int i = 0; i < token.Length; i++)
            {
                char c = token[i];
                if ((c >= 0x3040 && c <= 0x30FF) || (c >= 0x3400 && c <= 0x9FFF) ||
                    (c >= 0xAC00 && c <= 0xD7AF) || (c >= 0x1100 && c <= 0x11FF) ||
                    (c >= 0x3130 && c <= 0x318F) || (c >= 0xF900 && c <= 0xFAFF)) return true;
            }
            return false;
        }

        /// <summary>
        /// A CJK token scores 1 if it occurs anywhere in the field. Otherwise each word is tried: a
        /// prefix scores 1 at once, an inner substring of 3 or more characters 0.6, and on fuzzy
        /// fields a token of 5 or more within one edit 0.5. For example, against "stamina drain",
        /// "drain" gives 1, "rain" gives 0.6 and "stamna" gives 0.5.
        /// </summary>
        static float MatchToken(Field f, string token, bool cjk)
        {
            if (cjk) return f.Text.IndexOf(token, StringComparison.Ordinal) >= 0 ? 1f : 0f;
            float best = 0f;
            foreach (string w in f.Words)
            {
                if (w.StartsWith(token, StringComparison.Ordinal)) return 1f;
                if (best < 0.6f && token.Length >= 3 && w.IndexOf(token, StringComparison.Ordinal) > 0) best = 0.6f;
                if (best < 0.5f && f.Fuzzy && token.Length >= 5 && OneEdit(w, token)) best = 0.5f;
            }
            return best;
        }

        // within one edit: insert, delete, replace or transpose
        static bool OneEdit(string word, string token)
        {
            // Beyond a whole-word comparison, the word's first token-length and
            // token-length-plus-one characters are also compared. A mistyped prefix still matches:
            // "multp" against "multiplier" compares "multi" with "multp", which is one
            // replacement.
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
            if (string.Equals(a, b, StringComparison.Ordinal)) return true;
            int la = a.Length, lb = b.Length;
            if (Math.Abs(la - lb) > 1) return false;
            // i ends at the length of the shared prefix; the cases below each allow exactly one
            // difference at position i.
            int i = 0;
            while (i < la && i < lb && a[i] == b[i]) i++;
            // With equal lengths, the tails after i must match (a replacement) or two swapped
            // neighbours must be followed by equal tails. "stmaina" against "stamina" has i = 2;
            // 'm' and 'a' are swapped, and "ina" matches after them.
            if (la == lb)
            {
                if (string.CompareOrdinal(a, i + 1, b, i + 1, la - i - 1) == 0) return true;
                return i + 1 < la && a[i] == b[i + 1] && a[i + 1] == b[i] && string.CompareOrdinal(a, i + 2, b, i + 2, la - i - 2) == 0;
            }
            // With lengths one apart, the longer string's character at i is skipped and the rest
            // must line up.
            if (la > lb) return string.CompareOrdinal(a, i + 1, b, i, lb - i) == 0;
            return string.CompareOrdinal(a, i, b, i + 1, la - i) == 0;
        }

        /// <summary>
        /// Every query token must match some field, or the entry scores 0. Each token adds its best
        /// match times field weight. For "stamina drain" on a card titled "Stamina Drain" (weight
        /// 3), each token adds 1 * 3, giving 6.
        /// </summary>
        static float Score(SearchEntry e)
        {
            float total = 0f;
            for (int t = 0; t < _tokens.Length; t++)
            {
                string tok = _tokens[t];
                bool cjk = IsCjk(tok);
                float best = 0f;
                for (int i = 0; i < e.Fields.Count; i++)
                {
                    Field f = e.Fields[i];
                    // m never exceeds 1, so a field whose weight is not above the current best
                    // can't improve it and is skipped.
                    if (f.Weight <= best) continue;
                    float m = MatchToken(f, tok, cjk);
                    if (m > 0f && m * f.Weight > best) best = m * f.Weight;
                }
                if (best <= 0f) return 0f;
                total += best;
            }
            return total;
        }

        static void RunSearch()
        {
            EnsureIndex();
            // _searchRun and _searchRunVersion record which query and index version these Results
            // came from.
            _searchRun = _search;
            _searchRunVersion = _indexVersion;
            Results.Clear();
            _found.Clear();
            _resultCards = 0;

            string normed = Norm(_search);
            _tokens = normed.Length > 0 ? normed.Split(Space, StringSplitOptions.RemoveEmptyEntries) : new string[0];
            if (_tokens.Length == 0) return;

            MmFindRun(_tokens, _found, 8);

            // Each page with any scoring entry gets one group, whose Best is the highest score
            // among the page and its cards.
            Dictionary<int, SearchGroup> byPage = new Dictionary<int, SearchGroup>();
            List<KeyValuePair<SearchEntry, float>> cards = new List<KeyValuePair<SearchEntry, float>>();
            for (int i = 0; i < Index.Count; i++)
            {
                SearchEntry e = Index[i];
                float s = Score(e);
                if (s <= 0f) continue;
                SearchGroup g;
                if (!byPage.TryGetValue(e.PageIndex, out g))
                {
                    g = new SearchGroup { Page = e.Page, PageIndex = e.PageIndex };
                    byPage[e.PageIndex] = g;
                }
                if (s > g.Best) g.Best = s;
                if (e.Card != null) cards.Add(new KeyValuePair<SearchEntry, float>(e, s));
            }

            // Cards are sorted by descending score, with equal scores kept in Order (panel
            // sequence).
            cards.Sort((a, b) => a.Value == b.Value ? a.Key.Order.CompareTo(b.Key.Order) : b.Value.CompareTo(a.Value));
            // Only the top 60 cards across all pages are attached, so a group can end up with no
            // cards and be shown through its page alone. Within a group, cards stay in score
            // order.
            for (int i = 0; i < cards.Count && _resultCards < 60; i++)
            {
                SearchGroup g = byPage[cards[i].Key.PageIndex];
                g.Cards.Add(cards[i].Key.Card);
                g.Scores.Add(cards[i].Value);
                _resultCards++;
            }

            Results.AddRange(byPage.Values);
            // Pages are sorted by their best score, and ties keep page order. Titles are read only
            // after sorting, for the groups that survived.
            Results.Sort((a, b) => a.Best != b.Best ? b.Best.CompareTo(a.Best) : a.PageIndex.CompareTo(b.PageIndex));
            for (int i = 0; i < Results.Count; i++) Results[i].Title = PageTitle(Results[i].Page);
        }

        // the search box owns the first row of the navigation panel
        static float SearchBoxHeight() { return 46f * _scale; }

        static void DrawSearchBox(Rect r)
        {
            Fill(r, _texSide);
            float pad = 10f * _scale;
            Rect box = new Rect(r.x + pad, r.y + 8f * _scale, r.width - pad * 2f, r.height - 14f * _scale);
            bool clearing = Searching;
            bool focused = QolUi.FocusName() == SearchControl;
            // The clear button is a square as wide as the box is tall, and exists only while
            // Searching, so the text field takes the full width otherwise.
            float clearW = clearing ? box.height : 0f;
            Rect field = new Rect(box.x, box.y, box.width - clearW, box.height);
            GUI.SetNextControlName(SearchControl);
            string next = GUI.TextField(field, _search ?? "", 60, _sField);
            // Any edit resets the result scroll to the top. The field accepts at most 60
            // characters.
            if (!string.Equals(next, _search, StringComparison.Ordinal)) { _search = next; _scroll = 0f; }
            // The placeholder is drawn over the empty field only while it is unfocused, so it
            // disappears as soon as typing starts.
            if (string.IsNullOrEmpty(_search) && !focused)
                Label(new Rect(field.x + 8f * _scale, field.y + (field.height - 18f * _scale) * 0.5f, field.width - 12f * _scale, 20f * _scale),
                      Translation.T("search_placeholder"), _sMeta);
            if (clearW > 0f && Button(new Rect(field.xMax, box.y, clearW, box.height), "×", ButtonKind.Plain, true)) ClearSearch();
            // The bottom divider is kept at least one pixel thick at small scales.
            Fill(new Rect(r.x, r.yMax - Mathf.Max(1f, _scale), r.width, Mathf.Max(1f, _scale)), _texLine);

            // On gaining focus, the current composition mode is saved once (guarded by _imeOn) and
            // replaced with enum value 1. Losing focus restores it through ImeOff. Reflection
            // errors are swallowed, leaving _imeOn false.
            if (focused && !_imeOn && ImeMode != null)
            {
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
            // _imeOn is cleared before the restore, so a throwing setter is not retried. Nothing
            // is restored if no earlier value was saved.
            if (!_imeOn) return;
            _imeOn = false;
            try
            {
                if (ImeMode != null && _imeBefore != null) ImeMode.SetValue(null, _imeBefore, null);
            }
            catch { }
        }
        /// <summary>
        /// Clearing from the × button also resets the scroll and drops keyboard focus by setting
        /// keyboardControl to 0.
        /// </summary>
        static void ClearSearch()
        {
            _search = "";
            _searchRun = null;
            Results.Clear();
            _found.Clear();
            _scroll = 0f;
            GUIUtility.keyboardControl = 0;
        }
        /// <summary>
        /// ResetSearch differs from ClearSearch: it also drops the scroll and flash targets, the
        /// typing flag and IME composition, but leaves the scroll position and keyboard control
        /// alone.
        /// </summary>
        static void ResetSearch()
        {
            _search = "";
            _searchRun = null;
            Results.Clear();
            _found.Clear();
            _scrollToCard = null;
            _flashCard = null;
            _typing = false;
            ImeOff();
        }

        /// <summary>
        /// The focused field is committed before ClearSearch drops keyboard focus, so a half-typed
        /// value isn't lost. An out-of-range page index returns before anything changes. The target
        /// card is then scrolled to and flashed for 2.2 seconds of unscaled time, which ignores the
        /// game's time scale.
        /// </summary>
        static void OpenFromSearch(int pageIndex, PanelCard card)
        {
            if (_focused != null) CommitField(_focused);
            if (pageIndex < 0 || pageIndex >= View.Count) return;
            ClearSearch();
            _home = false;
            _pageIndex = pageIndex;
            _scroll = 0f;
            _capture = null;
            _scrollToCard = card;
            _flashCard = card;
            _flashUntil = Time.unscaledTime + 2.2f;
        }

        static void BuildCharacterPage()
        {
            PanelPage page = AddPage("cd_page", "cd_page_title", "cd_page_intro", "ArmorBronzeChest", true);
            page.Custom = CdPage;
            Toggle(page, Cfg.CharServerEnabled);
            // these fold away while the server switch is off
            System.Func<bool> none = delegate { return !ShownBool(Cfg.CharServerEnabled); };
            Toggle(page, Cfg.CharAllowImport).NoEffect = none;
            Number(page, Cfg.CharLimit).NoEffect = none;
        }

        /// <summary>
        /// Archive and resume buttons for the server's character store,
        /// followed by the per-character restore list.
        /// </summary>
        static float DrawCharacterData(Rect r, bool draw)
        {
            // When the server switch is off the section takes no height. With draw false the
            // method only measures, so every height is computed outside the draw branches to keep
            // both passes identical.
            if (!ShownBool(Cfg.CharServerEnabled)) return 0f;
            float y = r.y + 6f * _scale;
            float w = r.width;
            bool canEdit = ConfigSync.LocalCanEdit;
            // Reasons are checked in order: missing edit rights, then not being master, then
            // AdminBlock(1). A null result means archiving is allowed.
            string noData = !canEdit ? "cd_unavail_admin"
                : !Management.LocalIsMaster ? "mg_denied_master_only"
                : CdServer.AdminBlock(1);
            string noRestore = !canEdit ? "cd_unavail_admin" : CdServer.AdminBlock(2);
            // Any block cancels a pending confirmation, so a button can't stay armed while
            // disabled.
            if (noData != null) _cdArchiveArmUntil = 0f;
            if (noRestore != null) _cdResumeArmUntil = 0f;

            // A two-step confirm: neither action goes out on the first click.
            bool archiveArmed = Time.unscaledTime < _cdArchiveArmUntil;
            string archiveCaption = Translation.T(archiveArmed ? "cd_archive_confirm" : "cd_archive_button");
            // The master-only reason is left out of the help text, though it still disables the
            // button.
            string archiveHelp = Translation.T("cd_archive_help")
                                 + (noData != null && noData != "mg_denied_master_only" ? "\n" + Translation.T(noData) : "");
            float archiveHeight = HeightOf(archiveHelp, _sMeta, w);
            if (draw)
            {
                float bw = Mathf.Max(300f * _scale, Measure(archiveCaption, _sBtnText).x + 40f * _scale);
                if (Button(new Rect(r.x, y + 8f * _scale, bw, 38f * _scale), archiveCaption, ButtonKind.Danger, noData == null))
                {
                    // A first click arms the button for 6 seconds. A click inside that window
                    // sends Request(1) and disarms it, and the toast reports whether Request
                    // returned true.
                    if (archiveArmed)
                    {
                        _cdArchiveArmUntil = 0f;
                        Toast(Translation.T(CdPanelBridge.Request(1) ? "cd_admin_sent" : "toast_refused"), 1);
                    }
                    else _cdArchiveArmUntil = Time.unscaledTime + 6f;
                }
                Label(new Rect(r.x, y + 52f * _scale, w, archiveHeight), archiveHelp, _sMeta);
            }
            // The help label sits 52 scaled units below the section top, under the 38-unit button.
            y += 52f * _scale + archiveHeight + 14f * _scale;

            bool resumeArmed = Time.unscaledTime < _cdResumeArmUntil;
            string resumeCaption = Translation.T(resumeArmed ? "cd_resume_confirm" : "cd_resume_button");
            string resumeHelp = Translation.T("cd_resume_help") + (noRestore != null ? "\n" + Translation.T(noRestore) : "");
            float resumeHeight = HeightOf(resumeHelp, _sMeta, w);
            if (draw)
            {
                float bw = Mathf.Max(300f * _scale, Measure(resumeCaption, _sBtnText).x + 40f * _scale);
                if (Button(new Rect(r.x, y + 8f * _scale, bw, 38f * _scale), resumeCaption, ButtonKind.Plain, noRestore == null))
                {
                    if (resumeArmed)
                    {
                        _cdResumeArmUntil = 0f;
                        Toast(Translation.T(CdPanelBridge.Request(2) ? "cd_admin_sent" : "toast_refused"), 1);
                    }
                    else _cdResumeArmUntil = Time.unscaledTime + 6f;
                }
                Label(new Rect(r.x, y + 52f * _scale, w, resumeHeight), resumeHelp, _sMeta);
            }
            y += 52f * _scale + resumeHeight + 10f * _scale;

            // what the server said about the last request, if anything did
            string message = CdPanelBridge.LastMessage;
            // The server's last reply is treated as a translation key and shown only for 20
            // seconds after LastAt.
            bool fresh = !string.IsNullOrEmpty(message) && Time.unscaledTime - CdPanelBridge.LastAt < 20f;
            string note = fresh ? Translation.T(message) : "";
            float noteHeight = fresh ? HeightOf(note, _sMeta, w) : 0f;
            if (draw && fresh) Label(new Rect(r.x, y, w, noteHeight), note, _sMeta);
            y += noteHeight + 6f * _scale;

            y += DrawRestore(new Rect(r.x, y, w, 0f), draw, canEdit);
            return y - r.y;
        }

        static string CdWhen(long ticks)
        {
            // Ticks are read as UTC and shown in local time as dd/MM/yyyy HH:mm. Zero, negative or
            // out-of-range ticks show "-".
            if (ticks <= 0) return "-";
            try
            {
                // display in the player's own zone, on a stable culture
                return new DateTime(ticks, DateTimeKind.Utc).ToLocalTime()
                    .ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture);
            }
            catch { return "-"; }
        }

        static string CdKb(long bytes)
        {
            // Sizes under 1 MiB are whole kilobytes, floored and at least 1, so 1536 bytes shows
            // "1 KB". Larger sizes show one decimal of MiB, so 1572864 shows "1.5 MB".
            if (bytes < 1048576) return Math.Max(1, bytes / 1024).ToString(CultureInfo.InvariantCulture) + " KB";
            return (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }

        // The per-character list and its saved versions; a version is
        // restored after a second, confirming click.
        static float DrawRestore(Rect r, bool draw, bool canEdit)
        {
            float y = r.y + 10f * _scale;
            float w = r.width;
            // Rows are capped at 700 scaled units wide so the list doesn't stretch across wide
            // panels.
            float listWidth = Mathf.Min(w, 700f * _scale);

            if (draw) Label(new Rect(r.x, y, w, 24f * _scale), Translation.T("cd_rest_title"), _sName);
            y += 26f * _scale;
            string help = Translation.T("cd_rest_help");
            float helpHeight = HeightOf(help, _sMeta, w);
            if (draw) Label(new Rect(r.x, y, w, helpHeight), help, _sMeta);
            y += helpHeight + 8f * _scale;

            string block = !canEdit ? "cd_unavail_admin" : null;
            // While the list is unloaded, drawing asks for it (Request 3) at most once every 6
            // seconds. The measuring pass never sends requests.
            if (draw && block == null && !CdPanelBridge.CharsLoaded &&
                Time.unscaledTime - _cdListAskedAt > 6f)
            {
                _cdListAskedAt = Time.unscaledTime;
                CdPanelBridge.Request(3, null, 0L, null);
            }
            if (draw)
            {
                string refreshCaption = Translation.T("cd_rest_refresh");
                float rw = Mathf.Max(160f * _scale, Measure(refreshCaption, _sBtnText).x + 40f * _scale);
                if (Button(new Rect(r.x, y, rw, 34f * _scale), refreshCaption, ButtonKind.Plain, block == null))
                {
                    _cdListAskedAt = Time.unscaledTime;
                    CdPanelBridge.Request(3, null, 0L, null);
                    // Refresh also re-requests the selected character's versions. A _cdSelId of 0
                    // means nothing is selected.
                    if (_cdSelId != 0)
                        CdPanelBridge.Request(4, _cdSelAccount, _cdSelId, null);
                }
            }
            y += 42f * _scale;

            // Without edit rights, the section ends after the reason note and no character data is
            // shown.
            if (block != null)
            {
                string n = Translation.T(block);
                float nh = HeightOf(n, _sMeta, w);
                if (draw) Label(new Rect(r.x, y, w, nh), n, _sMeta);
                return y + nh + 8f * _scale - r.y;
            }

            List<CdWorldStore.CdCharInfo> chars = CdPanelBridge.Chars;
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
                int pick = DrawRows(new Rect(r.x, y, listWidth, 0f), draw, chars.Count, 6f,
                    delegate(int i)
                    {
                        CdWorldStore.CdCharInfo c = chars[i];
                        // Rows show the name, or the account when the name is empty, then the save
                        // time, revision, backup count and an online marker.
                        string who = string.IsNullOrEmpty(c.Name) ? c.Account : c.Name;
                        return who + "   " + CdWhen(c.SavedTicks)
                               + "   #" + c.Revision.ToString(CultureInfo.InvariantCulture)
                               + "   (" + c.Backups.ToString(CultureInfo.InvariantCulture) + ")"
                               + (c.Online ? "   [" + Translation.T("cd_rest_online") + "]" : "");
                    },
                    delegate(int i) { return chars[i].CharacterId == _cdSelId && chars[i].Account == _cdSelAccount; },
                    CdList, out listH);
                // A new pick clears any armed version and marks the backups unloaded before asking
                // for them (Request 4), so the previous character's versions are not shown
                // meanwhile.
                if (pick >= 0)
                {
                    _cdSelAccount = chars[pick].Account;
                    _cdSelId = chars[pick].CharacterId;
                    _cdArmFile = "";
                    CdPanelBridge.BackupsLoaded = false;
                    CdPanelBridge.Request(4, _cdSelAccount, _cdSelId, null);
                }
                y += listH + 6f * _scale;
            }

            if (_cdSelId != 0 && CdPanelBridge.CharsLoaded)
            {
                // The loaded backups must belong to the current selection. A reply for an earlier
                // pick still shows as loading.
                bool ready = CdPanelBridge.BackupsLoaded
                             && CdPanelBridge.BackupsAccount == _cdSelAccount
                             && CdPanelBridge.BackupsCharacter == _cdSelId;
                if (draw) Label(new Rect(r.x, y, w, 24f * _scale), Translation.T("cd_rest_versions"), _sName);
                y += 28f * _scale;
                if (!ready)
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
                    // Once the 6-second window passes, the armed version is dropped. Only one
                    // version can be armed at a time, since _cdArmFile holds a single file name.
                    if (Time.unscaledTime >= _cdArmUntil) _cdArmFile = "";
                    float rowH = 38f * _scale;
                    for (int i = 0; i < CdPanelBridge.Backups.Count; i++)
                    {
                        CdWorldStore.CdBackupInfo b = CdPanelBridge.Backups[i];
                        if (draw)
                        {
                            Rect row = new Rect(r.x, y, listWidth, rowH);
                            Fill(row, _texCard);
                            Frame(row, 1f, _texLine);
                            string text = CdWhen(b.SavedTicks)
                                          + "   #" + b.Revision.ToString(CultureInfo.InvariantCulture)
                                          + "   " + CdKb(b.Bytes);
                            Label(new Rect(row.x + 12f * _scale, row.y + 9f * _scale, row.width - 250f * _scale, 22f * _scale), text, _sDesc);
                            bool armed = _cdArmFile == b.File;
                            string caption = Translation.T(armed ? "cd_rest_confirm" : "cd_rest_button");
                            float bw = 230f * _scale;
                            if (Button(new Rect(row.xMax - bw - 4f * _scale, row.y + 3f * _scale, bw, rowH - 6f * _scale), caption,
                                      armed ? 3 : 0, true))
                            {
                                // The second click on the same row sends Request(5) with the
                                // account, character and file. Clicking another row's button moves
                                // the arm to that file.
                                if (armed)
                                {
                                    _cdArmFile = "";
                                    Toast(Translation.T(CdPanelBridge.Request(5,
                                             _cdSelAccount, _cdSelId, b.File) ? "cd_admin_sent" : "toast_refused"), 1);
                                }
                                else
                                {
                                    _cdArmFile = b.File;
                                    _cdArmUntil = Time.unscaledTime + 6f;
                                }
                            }
                        }
                        y += rowH + 4f * _scale;
                    }
                }
                // The warning appears under the versions whenever a character is selected, whether
                // they have loaded or not.
                string warn = Translation.T("cd_rest_warn");
                float warnH = HeightOf(warn, _sMeta, w);
                if (draw) Label(new Rect(r.x, y, w, warnH), warn, _sMeta);
                y += warnH + 6f * _scale;
            }
            return y - r.y;
        }
    }
}
