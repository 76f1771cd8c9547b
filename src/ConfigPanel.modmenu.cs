/*
 * The mod browser's language picker, the copy, paste and restore footer under the cost tabs, the
 * guard against leaving unsaved edits, the summary of every answer, and the find across mods. Each
 * drawing method takes a draw flag and returns the next y, so one call can measure height without
 * painting and another can paint. All of them share the panel's static _mm state. MmSumBox and
 * MmOpenFound both open an article through MmGo, which first asks MmLeaveOk; that in turn asks
 * MmAnyDirty and MmTextDirty. MmSumRefresh and MmFindIndex cache their lists and rebuild them only
 * when a source object, version or language differs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        // The mod-language picker: one row per language the mod texts know, the player's own marked with a star.
        private static float MmLangBox(float x, float y, float w, bool draw)
        {
            float s = _scale;
            // The shown language starts as the player's own the first time the picker runs.
            if (_mmLang == null) _mmLang = ModTexts.MyLanguage;
            // The dictionary of the shown language is asked for while it is still missing.
            if (ModTexts.Of(_mmLang) == null && draw && Event.current.type == EventType.Repaint) MmAsk(_mmLang);

            // y advances whether or not the label is drawn, so a measuring pass and a drawing pass
            // get the same height.
            if (draw) Label(new Rect(x, y, w, 20f * s), Translation.T("mm_language").ToUpperInvariant(), _sSection);
            y += 24f * s;

            List<string> langs = ModTexts.Languages();
            string mine = ModTexts.MyLanguage;
            // The labels are cached and built again when Languages() hands back another list
            // object, the player's language changes, or the count differs. For example, "pt_BR"
            // becomes "pt BR", or "pt BR  ★" when it is the player's own.
            if (!ReferenceEquals(_mmLangFor, langs) || !string.Equals(_mmLangMine, mine, StringComparison.Ordinal)
                || _mmLangLabels == null || _mmLangLabels.Length != langs.Count)
            {
                _mmLangFor = langs;
                _mmLangMine = mine;
                _mmLangLabels = new string[langs.Count];
                for (int i = 0; i < langs.Count; i++)
                    _mmLangLabels[i] = langs[i].Replace('_', ' ') + (langs[i] == mine ? "  ★" : "");
            }

            float rowH = 32f * s;
            // The closed button and the rows are capped at 360 scaled units wide.
            float rowW = Mathf.Min(w, 360f * s);
            int sel = langs.IndexOf(_mmLang);
            // If the shown language is not in the list, sel is -1 and the raw name is shown with
            // underscores as spaces. A null name shows as empty.
            string here = sel >= 0 && sel < _mmLangLabels.Length ? _mmLangLabels[sel] : (_mmLang ?? "").Replace('_', ' ');

            // Style 2 marks the button while the list is open, and each click toggles it.
            if (draw && Button(new Rect(x, y, rowW, rowH), here, _mmLangOpen ? 2 : 0)) _mmLangOpen = !_mmLangOpen;
            y += rowH;

            // Open rows advance y even on a measuring pass, so the returned height includes the
            // open list.
            if (_mmLangOpen)
            {
                y += 4f * s;
                for (int i = 0; i < langs.Count; i++)
                {
                    if (draw && Button(new Rect(x + 10f * s, y, rowW - 10f * s, rowH), _mmLangLabels[i], langs[i] == _mmLang ? 2 : 0))
                    {
                        // Clicking the language already shown only closes the list.
                        if (langs[i] != _mmLang)
                        {
                            _mmLang = langs[i];
                            // Another language: the text list is built again and the edit in hand is dropped;
                            // the "not translated here" filter only applies to the player's own language.
                            if (_mmTab == 3) { _mmAll = null; _mmViewStamp = null; }
                            _mmEditFor = null;
                            if (_mmTextFilter == 1 && _mmLang != ModTexts.MyLanguage) _mmTextFilter = 0;
                            // MmAsk is called for the newly chosen language, as it is above while
                            // a dictionary is missing.
                            MmAsk(_mmLang);
                        }
                        // Any row click closes the list, whether the language changed or not.
                        _mmLangOpen = false;
                    }
                    y += rowH + 2f * s;
                }
            }
            return y;
        }

        // Copy, paste and restore-all under the recipe and piece tabs. Restore all needs a second press
        // within four seconds.
        private static float MmCostFooter(Rect r, float y, bool draw, bool canEdit)
        {
            float s = _scale;
            float rowH = 36f * s;
            // Tab 1 is the recipe tab, whose restore also covers item edits; any other tab works
            // on piece costs.
            bool rc = _mmTab == 1;

            string cap = Translation.T("rc_copy");
            string pcap = Translation.T("rc_paste");
            // The first press stores the time, and a press less than 4 seconds later restores. For
            // example, a first press at 100 arms it; a press at 102.5 restores (2.5 < 4), while
            // one at 105 only arms it again.
            bool raw = Time.unscaledTime - _mmCostRestoreAt < 4f;
            string rcap = Translation.T(raw ? "rc_restore_all_sure" : "rc_restore_all");
            // Restore all is disabled when the tab's edit texts are all empty.
            bool anything = rc ? RecipeEdits.RecipeText.Length > 0 || ItemEdits.Text.Length > 0
                               : RecipeEdits.PieceText.Length > 0;

            float cw = Measure(cap, _sBtnText).x + 30f * s;
            float pw = Measure(pcap, _sBtnText).x + 30f * s;
            // Each width is the measured caption plus 30 scaled units, so translated captions fit.
            float rw = Measure(rcap, _sBtnText).x + 30f * s;

            if (draw)
            {
                float left = r.x;
                // Copy takes no enabled flag, so it stays usable when canEdit is false, unlike
                // paste and restore.
                if (Button(new Rect(left, y, cw, rowH), cap)) { GUIUtility.systemCopyBuffer = RcExport(); Toast(Translation.T("rc_copied"), 1); }
                float pasteX = left + cw + 8f * s;
                if (Button(new Rect(pasteX, y, pw, rowH), pcap, ButtonKind.Plain, canEdit)) RcImport();
                if (Button(new Rect(pasteX + pw + 8f * s, y, rw, rowH), rcap, ButtonKind.Danger, canEdit && anything))
                {
                    if (!raw) { _mmCostRestoreAt = Time.unscaledTime; }
                    else
                    {
                        // -10 disarms the confirmation, so the next press has to confirm again;
                        // unscaledTime minus -10 is always at least 10, which is more than 4.
                        _mmCostRestoreAt = -10f;
                        // Keyboard focus is dropped before the texts are cleared.
                        GUIUtility.keyboardControl = 0;
                        if (rc)
                        {
                            // Only config entries that exist and hold text get an empty commit.
                            if (Cfg.RecipeChanges != null && RecipeEdits.RecipeText.Length > 0) Commit(Cfg.RecipeChanges, "");
                            if (Cfg.ItemChanges != null && ItemEdits.Text.Length > 0) Commit(Cfg.ItemChanges, "");
                            _ieDraft = null;
                        }
                        else if (Cfg.BuildCostChanges != null)
                            Commit(Cfg.BuildCostChanges, "");
                        // After a restore on either tab, the selection and the recipe draft are
                        // dropped.
                        _rcSel = null;
                        _rcDraft = null;
                    }
                }
            }
            y += rowH + 8f * s;

            string note = Translation.T(rc ? "rc_note_recipes" : "rc_note_pieces");
            // The note's wrapped height at the full width pushes the following content down.
            float noteH = HeightOf(note, _sMeta, r.width);
            if (draw) Label(new Rect(r.x, y, r.width, noteH), note, _sMeta);
            y += noteH + 12f * s;
            return y;
        }

        // ------------------------------------------------------------ leaving

        // Is there an edit open that has not been saved yet?
        private static bool MmAnyDirty()
        {
            // With no article selected, nothing counts as unsaved.
            if (_mmSel == null) return false;

            // The creature profile only counts on the creature tab.
            if (_mmTab == 0 && _ceDraft != null && CeDirty()) return true;
            // An item draft counts on any tab, unlike the creature draft.
            if (_ieDraft != null && _ieKey != null && IeDirty())
                return true;

            // Text edits are checked even when there is no recipe draft.
            return (_rcDraft != null && _rcSel != null && RcDirty()) || MmTextDirty();
        }

        // Does the text being edited differ from what the dictionary of its language holds?
        private static bool MmTextDirty()
        {
            if (_mmEditFor == null || _mmEditLang == null) return false;
            Dictionary<string, ModText> lang = ModTexts.Of(_mmEditLang);
            // While the dictionary of the edit's language is not loaded, the edit is not counted
            // as dirty.
            if (lang == null) return false;
            ModText cur;
            bool has = lang.TryGetValue(_mmEditFor, out cur) && cur != null;
            string text = (_mmEditText ?? "").Trim();
            // A key the dictionary lacks is dirty only if the trimmed text is non-empty; for
            // example, "  " is not.
            if (!has) return text.Length > 0;
            // A change to the Force flag alone also makes the edit dirty.
            return text != cur.Text || _mmEditForce != cur.Force;
        }

        // Leaving with unsaved edits only warns the first time; a second try within four seconds goes through.
        private static bool MmLeaveOk()
        {
            // A clean state also disarms any earlier warning.
            if (!MmAnyDirty()) { _mmLeaveAt = -10f; return true; }
            // A second try within 4 seconds of the warning goes through and disarms. For example,
            // a warning at 50 lets a try at 53 leave, but a try at 55 warns again.
            if (Time.unscaledTime - _mmLeaveAt < 4f) { _mmLeaveAt = -10f; return true; }
            _mmLeaveAt = Time.unscaledTime;
            Toast(Translation.T("mm_unsaved_leave"), 2);
            return false;
        }

        // Everything that moves the browser to a different article - a found row, a Mods page row,
        // a summary line - goes through here, so none of them forgets to ask before it looks away.
        private static bool MmGo(ModGroup g, int tab, string key, int mode, string recipeKey)
        {
            // A missing group or key, such as a summary row whose mod is gone, shows a toast and
            // does not move.
            if (g == null || key == null) { Toast(Translation.T("mm_sum_gone"), 2); return false; }
            if (!MmLeaveOk()) return false;
            _mmGroup = g.Id;
            // _mmTab is set to -1 first, so MmSetTab(tab) starts from no tab whatever tab was
            // open.
            _mmTab = -1;
            MmSetTab(tab);
            _mmChangedOnly = false;
            _mmItemCat = ItemCategories.Cat.All;
            _mmTextFilter = 0;
            _mmSearch = key;
            // The filters and category are reset and the key becomes the search, so the target row
            // is listed; the list then scrolls back to the top.
            MmList.Scroll = 0f;
            MmSelect(key);
            // Mode 1 is kept only on tab 1, and mode 2 on any tab but 3; everything else becomes
            // 0. For example, tab 3 with mode 2 gives 0, tab 1 with mode 1 gives 1, and tab 0 with
            // mode 1 gives 0.
            _mmMode = tab == 1 && mode == 1 ? 1 : (tab != 3 && mode == 2 ? 2 : 0);
            if (recipeKey != null)
            {
                // An unknown recipe key falls back to the first recipe of the item.
                int pick = MmRecipeKeys(key).IndexOf(recipeKey);
                _mmRcPick = pick < 0 ? 0 : pick;
            }
            GUIUtility.keyboardControl = 0;
            return true;
        }

        // ---------------------------------------------------------------- Summary

        // Everything that has been given an answer: creatures, item stats, recipes, piece costs and the
        // texts of the language shown. Built again only when one of those sources has changed.
        private static void MmSumRefresh()
        {
            string lang = _mmLang ?? ModTexts.MyLanguage;
            // The cache compares the four edit texts by reference, so a new string with the same
            // content still rebuilds; the text and translation versions and the language are
            // compared by value.
            if (ReferenceEquals(_mmSumCe, CreatureEdits.Text) && ReferenceEquals(_mmSumIe, ItemEdits.Text)
                && ReferenceEquals(_mmSumRc, RecipeEdits.RecipeText) && ReferenceEquals(_mmSumPc, RecipeEdits.PieceText)
                && _mmSumTx == ModTexts.Version && _mmSumLang == lang && _mmSumTr == Translation.Version) return;

            _mmSumCe = CreatureEdits.Text;
            _mmSumIe = ItemEdits.Text;
            _mmSumRc = RecipeEdits.RecipeText;
            _mmSumPc = RecipeEdits.PieceText;
            _mmSumTx = ModTexts.Version;
            _mmSumLang = lang;
            _mmSumTr = Translation.Version;
            _mmSum.Clear();

            // Either instance may be null. Creature and piece titles then fall back to their keys,
            // and no recipe rows are added.
            ZNetScene scene = ZNetScene.instance;
            ObjectDB db = ObjectDB.instance;
            string kCreature = Translation.T("mm_k_creature"), kAttr = Translation.T("mm_mode_attr");
            string kRecipe = Translation.T("mm_mode_recipe"), kCost = Translation.T("mm_mode_cost");
            string kText = Translation.T("mm_mode_text") + " (" + lang.Replace('_', ' ') + ")";

            foreach (string key in CeParsed().Keys)
            {
                GameObject go = scene != null ? scene.GetPrefab(key) : null;
                Character c = go != null ? go.GetComponent<Character>() : null;
                string title = c != null ? MmTitle(c.m_name, key) : key;
                _mmSum.Add(new MmSumRow { Kind = 0, Key = key, Title = title, Icon = CreatureIcon(key), Label = title + "   · " + kCreature });
            }

            foreach (string key in ItemEdits.Parse(ItemEdits.Text).Keys)
            {
                string title = MmItemTitle(key);
                _mmSum.Add(new MmSumRow { Kind = 1, Key = key, Title = title, Icon = GameAccess.ItemIcon(key), Label = title + "   · " + kAttr });
            }

            // The recipe file names one recipe per key; the row opens the recipe's result item.
            var rc = RecipeEdits.Parse(RecipeEdits.RecipeText);
            // Recipe keys are matched against game recipe names. Removing a key after its first
            // match keeps a second recipe with the same name from adding a row. Keys that match no
            // game recipe get no row.
            if (rc.Count > 0 && db != null && db.m_recipes != null)
                for (int r = 0; r < db.m_recipes.Count; r++)
                {
                    Recipe rec = db.m_recipes[r];
                    if (rec == null || rec.m_item == null || !rc.ContainsKey(rec.name)) continue;
                    string key = rec.m_item.gameObject.name;
                    // A recipe that yields several items gets a count suffix; for example, an
                    // amount of 3 adds " x3".
                    string title = MmItemTitle(key) + (rec.m_amount > 1 ? " x" + rec.m_amount.ToString(CultureInfo.InvariantCulture) : "");
                    _mmSum.Add(new MmSumRow { Kind = 2, Key = key, RecipeKey = rec.name, Title = title, Icon = GameAccess.ItemIcon(key), Label = title + "   · " + kRecipe });
                    rc.Remove(rec.name);
                }

            foreach (string key in RecipeEdits.Parse(RecipeEdits.PieceText).Keys)
            {
                GameObject go = scene != null ? scene.GetPrefab(key) : null;
                Piece p = go != null ? go.GetComponent<Piece>() : null;
                string title = p != null ? MmTitle(p.m_name, key) : key;
                _mmSum.Add(new MmSumRow { Kind = 3, Key = key, Title = title, Icon = p != null ? p.m_icon : null, Label = title + "   · " + kCost });
            }

            Dictionary<string, ModText> texts = ModTexts.Of(lang);
            if (texts != null)
            {
                // The key first, then the start of the text on one line.
                foreach (KeyValuePair<string, ModText> t in texts)
                {
                    if (t.Value == null) continue;
                    string text = (t.Value.Text ?? "").Replace('\n', ' ');
                    // Texts longer than CnPage characters are cut to CnPage and end with "…".
                    if (text.Length > CnPage) text = text.Substring(0, CnPage) + "…";
                    _mmSum.Add(new MmSumRow { Kind = 4, Key = t.Key, Title = t.Key, Label = t.Key + "  — " + text + "   · " + kText });
                }
            }

            // Rows sort by kind (creatures, items, recipes, pieces, texts) and then by title,
            // ignoring case.
            _mmSum.Sort((a, b) => a.Kind != b.Kind ? a.Kind.CompareTo(b.Kind)
                                  : string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
            _mmSumBtn = Translation.T("mm_sum_btn", _mmSum.Count);
        }

        private static string MmItemTitle(string prefab)
        {
            string n = GameAccess.ItemName(prefab);
            // A name that is empty or still starts with '$' was not localized, so the prefab name
            // is shown instead.
            return !string.IsNullOrEmpty(n) && n[0] != '$' ? n : prefab;
        }

        // The strip on the Mods page. Every answer, one row each, icon where the prefab has one;
        // clicking a row opens that article in the browser.
        private static float MmSumBox(Rect r, float y, bool draw)
        {
            float s = _scale;
            float pad = 12f * s;
            // top is kept so the frame can enclose the whole box once its height is known.
            float top = y;
            y += pad;
            if (draw) Label(new Rect(r.x + pad, y, r.width - pad * 2f, 22f * s), Translation.T("mm_sum_title").ToUpperInvariant(), _sSection);
            y += 26f * s;

            if (_mmSum.Count == 0)
            {
                if (draw) Label(new Rect(r.x + pad, y, r.width - pad * 2f, 22f * s), Translation.T("mm_sum_none"), _sMeta);
                y += 28f * s;
            }
            else
            {
                List<MmSumRow> rows = _mmSum;
                float listH;
                // No row is marked selected; pick is the clicked row's index, or negative when
                // nothing was clicked.
                int pick = DrawRows(new Rect(r.x + pad, y, r.width - pad * 2f, 0f), draw, rows.Count, 8f,
                    idx => rows[idx].Label, idx => false, idx => rows[idx].Icon, MmSumList, out listH);
                y += listH + 6f * s;
                if (pick >= 0 && pick < rows.Count)
                {
                    MmSumRow row = rows[pick];
                    // Text rows belong to the "vanilla" group; the other rows use the group that
                    // owns their key.
                    ModGroup g = row.Kind == 4 ? ModCatalog.Find("vanilla") : ModCatalog.GroupOf(row.Key);
                    // Kind maps to tab as 0→0, 1 and 2→1, 3→2 and 4→3. Recipe rows pass mode 1 so
                    // the recipe view opens; for example, a recipe row opens tab 1 in mode 1.
                    int mode = row.Kind == 0 ? 0 : (row.Kind == 3 ? 2 : row.Kind == 4 ? 3 : 1);
                    // The summary closes only if MmGo actually moved; a refused leave keeps it
                    // open.
                    if (MmGo(g, mode, row.Key, row.Kind == 2 ? 1 : 0, row.RecipeKey)) _mmSumOpen = false;
                }
            }

            y += pad;
            if (draw) Frame(new Rect(r.x, top, r.width, y - top), 1f, _texLine);
            return y;
        }

        // ------------------------------------------------------------ Find across mods

        // One searchable entry per creature, item and piece of every mod group, so a found row can open
        // that mod's page. Built again when the groups, the translation or the game language change.
        private static void MmFindIndex()
        {
            var groups = ModCatalog.Groups();
            string lang = GameAccess.SelectedLanguage();
            // The index is rebuilt when Groups() returns another list object or the translation
            // version or game language differs.
            if (ReferenceEquals(groups, _mmFindFor) && _mmFindTr == Translation.Version
                && _mmFindLang == lang) return;
            _mmFindFor = groups;
            _mmFindTr = Translation.Version;
            _mmFindLang = lang;
            _mmFindAll.Clear();

            ZNetScene scene = ZNetScene.instance;
            // Without groups, scene or database the index stays empty.
            if (groups == null || scene == null || ObjectDB.instance == null)
            {
                _mmFindFor = null; // nothing to answer from yet - ask again next frame
                return;
            }

            for (int gi = 0; gi < groups.Count; gi++)
            {
                ModGroup g = groups[gi];
                for (int i = 0; i < g.Creatures.Count; i++)
                {
                    string p = g.Creatures[i];
                    GameObject go = scene.GetPrefab(p);
                    Character ch = go != null ? go.GetComponent<Character>() : null;
                    // Creatures and pieces without their component are skipped, while items are
                    // added unchecked.
                    if (ch == null) continue;
                    // Creature entries get no icon here; MmFindRun fills icons only for the rows
                    // it returns.
                    MmFindAdd(0, p, MmTitle(ch.m_name, p), null, g.Id);
                }
                for (int i = 0; i < g.Items.Count; i++)
                    MmFindAdd(1, g.Items[i], MmItemTitle(g.Items[i]), null, g.Id);
                for (int i = 0; i < g.Pieces.Count; i++)
                {
                    string p = g.Pieces[i];
                    GameObject go = scene.GetPrefab(p);
                    Piece pc = go != null ? go.GetComponent<Piece>() : null;
                    if (pc == null) continue;
                    MmFindAdd(2, p, MmTitle(pc.m_name, p), pc.m_icon, g.Id);
                }
            }
        }

        private static void MmFindAdd(int kind, string key, string title, Sprite icon, string group)
        {
            // The title and key are folded together, so a token can match either.
            _mmFindAll.Add(new MmFound
            {
                Kind = kind,
                Key = key,
                Title = title,
                Icon = icon,
                GroupId = group,
                Norm = Norm((title ?? "") + " " + (key ?? "")),
            });
        }

        // Every token must be found; entries starting with the first token come first.
        private static void MmFindRun(string[] tokens, List<MmFound> into, int max)
        {
            into.Clear();
            // Nothing is found while the mod browser page is not in the current view or the game
            // data is missing.
            if (tokens == null || tokens.Length == 0 || MmPageIndex() < 0 || ZNetScene.instance == null
                || ObjectDB.instance == null) return;
            MmFindIndex();

            var front = new List<MmFound>(max);
            // Prefix hits and other hits are each capped at max, then joined prefix hits first and
            // trimmed. For example, with max 5, three prefix hits and four others give 3 + 4 = 7
            // rows, trimmed to all 3 prefix hits and the first 2 others.
            for (int a = 0; a < _mmFindAll.Count && front.Count < max; a++)
            {
                MmFound it = _mmFindAll[a];
                bool ok = true;
                for (int t = 0; t < tokens.Length && ok; t++)
                    if (it.Norm.IndexOf(tokens[t], StringComparison.Ordinal) < 0) ok = false;
                if (!ok) continue;
                // Only the first token decides whether an entry goes to the front.
                if (it.Norm.StartsWith(tokens[0], StringComparison.Ordinal)) front.Add(it);
                else if (into.Count < max) into.Add(it);
            }
            into.InsertRange(0, front);
            if (into.Count > max) into.RemoveRange(max, into.Count - max);

            // Pieces come with their icons; creatures and items get theirs only for the rows shown.
            for (int i = 0; i < into.Count; i++)
                if (into[i].Icon == null)
                    into[i].Icon = into[i].Kind == 0 ? CreatureIcon(into[i].Key)
                                  : into[i].Kind == 1 ? GameAccess.ItemIcon(into[i].Key) : null;
        }

        // The index of the mod browser's page in the current view, or -1.
        private static int MmPageIndex()
        {
            var v = View;
            // Pages are matched by their Custom draw delegate being MmPage.
            for (int i = 0; i < v.Count; i++) if (v[i].Custom == MmPage) return i;
            return -1;
        }

        private static void MmOpenFound(MmFound f)
        {
            int i = MmPageIndex();
            if (i < 0 || f == null) return;
            // Kind 0 opens the creature tab, 1 the item tab and 2 the piece tab. No leave is
            // refused, the view stays put.
            if (!MmGo(ModCatalog.Find(f.GroupId), f.Kind == 0 ? 0 : f.Kind == 1 ? 1 : 2, f.Key, 0, null)) return;
            // Once the article is open, the search is cleared and the panel leaves home for the
            // mod page, scrolled to the top.
            ClearSearch();
            _home = false;
            _pageIndex = i;
            _scroll = 0f;
        }
    }
}
