/*
 * Lays out and draws the mod manager page of the settings panel as immediate-mode GUI code, where
 * each routine can run in a measuring pass (draw false) that only computes heights or in a drawing
 * pass that also paints and handles clicks. DrawModManager walks down the page: it picks a mod
 * group, then a tab, then a search or filter row, then a row list, then a detail pane chosen from
 * tab and mode, and it ends with a footer for that tab. The text tab edits per-language overrides
 * through ModTexts and can also export or import them as a plain "key = text" file. The helpers at
 * the end name damage resistance codes, cycle through them, and strip creature edit fields that
 * equal game values. Shared static _mm* fields hold selection, drafts and cached labels and
 * widths, and each cache is keyed on the UI scale and Translation.Version. Every click that moves
 * away from the current selection first goes through MmLeaveOk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        /// <summary>
        /// Returns the height this page uses, measured from r.y. Buttons are only evaluated when
        /// draw is true, so a measuring pass never changes selection. MmSumRefresh, MmRefresh and
        /// the empty-tab fallback to tab 3 still run in both passes.
        /// </summary>
        private static float DrawModManager(Rect r, bool draw)
        {
            float s = _scale;
            float y0 = r.y;
            float w = r.width;
            bool canEdit = ConfigSync.LocalCanEdit;

            // The catalog and its labels depend on the scene and the item database, so until a
            // world with items is loaded only a hint is shown, at a fixed height of 40*s.
            if (ZNetScene.instance == null || ObjectDB.instance == null ||
                ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count == 0)
            {
                if (draw) Label(new Rect(r.x, y0 + 4 * s, w, 24 * s), Translation.T("mm_need_world"), _sMeta);
                return 40 * s;
            }

            List<ModGroup> groups = ModCatalog.Groups();
            ModGroup cur = MmCurrentGroup();
            if (cur == null)
            {
                if (draw) Label(new Rect(r.x, y0 + 4 * s, w, 24 * s), Translation.T("mm_nothing"), _sMeta);
                return 40 * s;
            }

            float hC = 34 * s;

            float look = Measure(Translation.T("mm_look"), _sBtnText).x + 30 * s;
            if (draw && Button(new Rect(r.x, y0, look, hC), Translation.T("mm_look"), ButtonKind.Plain))
            {
                // Picking the looked-at object replaces the selection, so unsaved drafts are
                // guarded first.
                if (MmLeaveOk()) MmPickLooked();
            }

            MmSumRefresh();
            float sumW = Measure(_mmSumBtn ?? "", _sBtnText).x + 30 * s;
            float sx = r.x + look + 10 * s;
            float sy = y0;
            // The summary toggle sits beside the look button and wraps under it when the two do
            // not fit on one line, for example when look plus sumW plus the 10*s gap goes past
            // r.xMax.
            if (sx + sumW > r.xMax) { sx = r.x; sy = y0 + hC + 8 * s; }
            if (draw)
            {
                if (Button(new Rect(sx, sy, sumW, hC), _mmSumBtn ?? "", _mmSumOpen ? 2 : 0))
                    _mmSumOpen = !_mmSumOpen;
            }
            float y = sy + hC + 10 * s;
            // The summary box pushes the rest of the page down by its own height plus a 12*s gap.
            if (_mmSumOpen) y = MmSumBox(r, y, draw) + 12 * s;

            // recheck: the summary could have reloaded the catalog while it was open
            cur = MmCurrentGroup() ?? cur;

            if (draw) Label(new Rect(r.x, y, w, 20 * s), Translation.T("mm_mods").ToUpperInvariant(), _sSection);
            y += 24 * s;

            {
                float cx = r.x;
                float cy = y;
                float ch = 30 * s;
                // Chip labels such as "Name  (42)" are rebuilt when the group list is a new
                // instance, when the language version changes, or when the cached count no longer
                // matches. Setting _mmChipScale to -1 forces the widths below to be measured
                // again.
                if (!ReferenceEquals(_mmChipFor, groups) || _mmChipLang != Translation.Version || _mmChips == null ||
                    _mmChips.Length != groups.Count)
                {
                    _mmChipFor = groups;
                    _mmChipLang = Translation.Version;
                    _mmChips = new string[groups.Count];
                    for (int i = 0; i < groups.Count; i++)
                        _mmChips[i] = MmGroupName(groups[i]) + "  (" +
                                      groups[i].Total.ToString(CultureInfo.InvariantCulture) + ")";
                    _mmChipScale = -1f;
                }
                // Text measuring is costly per frame, so widths are cached and only measured again
                // when the scale changes or the label array was rebuilt.
                if (_mmChipScale != s || _mmChipW == null || _mmChipW.Length != groups.Count)
                {
                    _mmChipScale = s;
                    _mmChipW = new float[groups.Count];
                    for (int i = 0; i < groups.Count; i++)
                        _mmChipW[i] = Measure(_mmChips[i], _sBtnText).x + 24 * s;
                }
                for (int i = 0; i < groups.Count; i++)
                {
                    string label = _mmChips[i];
                    float bw = _mmChipW[i];
                    // A chip wider than the panel is clamped so it still fits on its own row.
                    if (bw > w) bw = w;
                    // A chip wraps only when it is not already at the row start, so an over-wide
                    // chip never produces an empty row. With w=300 and cx at r.x+250, a 100-wide
                    // chip moves to the next row.
                    if (cx + bw > r.xMax && cx > r.x) { cx = r.x; cy += ch + 6 * s; }
                    bool onC = groups[i].Id == cur.Id;
                    if (draw)
                    {
                        // Clicking the chip that is already active does nothing.
                        if (Button(new Rect(cx, cy, bw, ch), label, onC ? 2 : 0) && !onC)
                        {
                            if (MmLeaveOk())
                            {
                                // Switching group clears every creature, item and recipe selection
                                // and draft, plus the cached list and its stamp, so no key from
                                // the old group stays in the detail pane.
                                _mmGroup = groups[i].Id;
                                _mmSel = null;
                                _ceDraft = null;
                                _ieDraft = null;
                                _ieKey = null;
                                _rcSel = null;
                                _rcDraft = null;
                                _mmEditFor = null;
                                _mmAll = null;
                                _mmViewStamp = null;
                                MmList.Scroll = 0f;
                                cur = groups[i];
                                // When the current tab has no entries in the new group, the page
                                // falls back to the texts tab, which is always offered.
                                if ((_mmTab == 0 && cur.Creatures.Count == 0) ||
                                    (_mmTab == 1 && cur.Items.Count == 0) ||
                                    (_mmTab == 2 && cur.Pieces.Count == 0))
                                    _mmTab = 3;
                            }
                        }
                    }
                    cx += bw + 6 * s;
                }
                y = cy + ch + 14 * s;
            }

            float tx = r.x;
            float th = 36 * s;
            // The shared count array is refilled each pass. Tab 3 gets -1, so it is never skipped
            // as empty and never shows a "(n)" suffix.
            int[] counts = _mmTabCounts;
            counts[0] = cur.Creatures.Count;
            counts[1] = cur.Items.Count;
            counts[2] = cur.Pieces.Count;
            counts[3] = -1;
            // Tab labels are cached per group instance and language, for example "Items  (7)" when
            // the group has seven items.
            if (!ReferenceEquals(_mmTabsFor, cur) || _mmTabsLang != Translation.Version)
            {
                _mmTabsFor = cur;
                _mmTabsLang = Translation.Version;
                string[] tabKeys = { "mm_tab_creatures", "mm_tab_items", "mm_tab_pieces", "mm_tab_texts" };
                for (int i = 0; i < 4; i++)
                    _mmTabLabels[i] = Translation.T(tabKeys[i]) +
                                      (counts[i] > 0 ? "  (" + counts[i].ToString(CultureInfo.InvariantCulture) + ")" : "");
                _mmTabScale = -1f;
            }
            if (_mmTabScale != s)
            {
                _mmTabScale = s;
                for (int i = 0; i < 4; i++)
                    _mmTabW[i] = Measure(_mmTabLabels[i], _sBtnText).x + 30 * s;
            }
            for (int i = 0; i < 4; i++)
            {
                // Tabs with zero entries are hidden, and they take no horizontal space.
                if (counts[i] == 0) continue;
                string label = _mmTabLabels[i];
                float bw = _mmTabW[i];
                if (tx + bw > r.xMax && tx > r.x) { tx = r.x; y += th + 6 * s; }
                if (draw)
                {
                    if (Button(new Rect(tx, y, bw, th), label, _mmTab == i ? 1 : 0))
                        if (_mmTab != i)
                            if (MmLeaveOk()) MmSetTab(i);
                }
                tx += bw + 8 * s;
            }
            // This catches a tab that became empty after a catalog reload, even when no chip was
            // clicked this frame.
            if (counts[_mmTab] == 0) MmSetTab(3);
            y += th + 10 * s;

            if (_mmTab == 3)
            {
                y = MmLangBox(r.x, y, w, draw);
                y += 10 * s;
            }

            // This rebuilds _mmShown for the current group, tab and filters, and the list below
            // reads it. The search field is drawn after this call, so typed text takes effect on
            // the next pass.
            MmRefresh(cur);

            float sbH = 34 * s;
            float sbW = Mathf.Min(w, 420 * s);
            if (draw)
            {
                Rect sb = new Rect(r.x, y, sbW, sbH);
                Fill(sb, _texBox);
                Frame(sb, 1f, _texLine);
                GUI.SetNextControlName("UQ_MmSearch");
                // The search field accepts at most 60 characters.
                _mmSearch = GUI.TextField(new Rect(sb.x + 8 * s, sb.y + 6 * s, sb.width - 16 * s, sb.height - 10 * s),
                                          _mmSearch ?? "", 60, _sField);
                // The placeholder only shows while the field is empty and does not have focus, so
                // it never overlaps typed text.
                if (string.IsNullOrEmpty(_mmSearch) && QolUi.FocusName() != "UQ_MmSearch")
                    Label(new Rect(sb.x + 10 * s, sb.y + 7 * s, sb.width - 20 * s, 22 * s), Translation.T("rc_search"), _sMeta);
            }

            if (_mmTab == 3)
            {
                // Filter 1 is offered only while the viewed language is the player's own, which is
                // what mine checks.
                bool mine = _mmLang == ModTexts.MyLanguage;
                string[] filterNames = _mmFilterLabels;
                float fx = r.x + sbW + 10 * s;
                // The three filters need about 450*s beside the search box. Otherwise they move as
                // one row under it and start at the left edge.
                bool wrap = fx + 450 * s > r.xMax;
                float fy = wrap ? y + sbH + 8 * s : y;
                if (wrap) fx = r.x;
                for (int i = 0; i < 3; i++)
                {
                    float fw = Mathf.Max(110 * s, Measure(filterNames[i], _sBtnText).x + 24 * s);
                    if (draw)
                    {
                        if (Button(new Rect(fx, fy, fw, sbH), filterNames[i], _mmTextFilter == i ? 2 : 0, i != 1 || mine))
                        {
                            _mmTextFilter = i;
                            MmList.Scroll = 0f;
                        }
                    }
                    fx += fw + 6 * s;
                }
                y = fy;
                if (!mine)
                {
                    y += sbH + 6 * s;
                    string note = Translation.T("mm_missing_hint");
                    float nh = HeightOf(note, _sMeta, w);
                    if (draw) Label(new Rect(r.x, y, w, nh), note, _sMeta);
                    // The note's height is added minus sbH because the shared step below adds sbH
                    // + 10*s again, so y ends 10*s under the note.
                    y += nh - sbH;
                }
            }
            else
            {
                // The width of the "changed only" toggle is cached per scale.
                if (_mmChangedScale != s)
                {
                    _mmChangedScale = s;
                    _mmChangedW = Measure(_mmChangedLabel ?? "", _sBtnText).x + 24 * s;
                }
                float cxx = r.x + sbW + 10 * s;
                float cyy = y;
                if (cxx + _mmChangedW > r.xMax) { cxx = r.x; cyy += sbH + 8 * s; }
                if (draw)
                {
                    if (Button(new Rect(cxx, cyy, _mmChangedW, sbH), _mmChangedLabel ?? "", _mmChangedOnly ? 2 : 0))
                    { _mmChangedOnly = !_mmChangedOnly; MmList.Scroll = 0f; }
                }
                cxx += _mmChangedW + 10 * s;

                if (_mmTab == 1)
                {
                    ItemCategories.Cat[] cats = ItemCategories.Order;
                    float cs = sbH;
                    // Category buttons are squares of the search-box height. The whole strip wraps
                    // as one block when it does not fit after the toggle.
                    if (cxx + cats.Length * (cs + 6 * s) > r.xMax) { cxx = r.x; cyy += sbH + 8 * s; }
                    for (int i = 0; i < cats.Length; i++)
                    {
                        bool over;
                        // Choosing the category that is already active neither resets the scroll
                        // nor changes the filter.
                        if (draw && ItemCategories.Button(new Rect(cxx, cyy, cs, cs), cats[i], _mmItemCat == cats[i], out over)
                                 && _mmItemCat != cats[i])
                        { _mmItemCat = cats[i]; MmList.Scroll = 0f; }
                        cxx += cs + 6 * s;
                    }
                }
                // y is set to the filter row's top, and the shared step below adds that row's
                // height.
                y = cyy;
            }
            y += sbH + 10 * s;

            // At 820*s or wider, the list takes 38% of the width and the detail pane sits to its
            // right. With w=1000 and s=1, listW is 380 and the detail pane is 1000-380-14=606
            // wide. Narrower panels stack the two.
            bool wide = w >= 820 * s;
            float listW = wide ? Mathf.Floor(w * 0.38f) : w;
            int hotRow = -1;

            System.Collections.Generic.List<MmRow> view = _mmShown;

            float listH;
            if (view.Count == 0)
            {
                if (draw) Label(new Rect(r.x, y, listW, 24 * s), Translation.T("rc_none"), _sMeta);
                listH = 30 * s;
            }
            else
            {
                // DrawRows returns the index of the clicked row, or -1, and reports the list
                // height. A row is highlighted when its non-null key equals _mmSel.
                hotRow = DrawRows(new Rect(r.x, y, listW, 0f), draw, view.Count, wide ? 16f : 9f,
                    k => view[k].Label, k => view[k].Key != null && view[k].Key == _mmSel,
                    k => view[k].Icon, MmList, out listH);
            }

            // When the shown list was cut to a limit, a note under the list adds its own height to
            // listH.
            if (_mmCapped)
            {
                string capNote = Translation.T("mm_capped");
                float ch = HeightOf(capNote, _sMeta, listW);
                if (draw) Label(new Rect(r.x, y + listH + 4 * s, listW, ch), capNote, _sMeta);
                listH += ch + 6 * s;
            }

            // Row clicks are handled after the list is drawn. Rows without a key only explain why
            // they cannot be edited, and reselecting the current key does nothing.
            if (hotRow >= 0 && hotRow < view.Count)
            {
                if (view[hotRow].NoKey)
                {
                    Toast(Translation.T("mm_no_key_help"), 2);
                }
                else if (view[hotRow].Key != _mmSel)
                {
                    if (MmLeaveOk()) MmSelect(view[hotRow].Key);
                }
            }

            float detX = wide ? r.x + listW + 14 * s : r.x;
            float detY = wide ? y : y + listH + 10 * s;
            float detW = wide ? w - listW - 14 * s : w;
            Rect dr = new Rect(detX, detY, detW, 0f);

            // Mode 1 (cost view) only exists on the items tab, so any other tab drops back to mode
            // 0.
            if (_mmTab != 1 && _mmMode == 1) _mmMode = 0;
            float detH;
            // The texts tab overrides any mode. Mode 2 shows translations on the other tabs, items
            // use either the cost view or IeDetail, creatures use CeDetail, and pieces fall
            // through to the cost view with the final flag set.
            if (_mmTab == 3)
            {
                detH = MmTextDetail(dr, draw, canEdit);
            }
            else if (_mmMode == 2)
            {
                detH = MmTransDetail(dr, draw, canEdit);
            }
            else if (_mmTab == 1 && _mmMode == 1)
            {
                detH = MmCostDetail(dr, draw, canEdit, false);
            }
            else if (_mmTab == 0)
            {
                detH = CeDetail(dr, draw, canEdit);
            }
            else if (_mmTab == 1)
            {
                detH = IeDetail(dr, draw, canEdit);
            }
            else
            {
                detH = MmCostDetail(dr, draw, canEdit, true);
            }

            // The close control appears only with a selection. It clears the same drafts as a
            // group switch, but it keeps the group, the list and the scroll.
            if (draw && _mmSel != null)
            {
                if (DetailClose(new Rect(detX, detY, detW, detH), draw))
                {
                    if (MmLeaveOk())
                    {
                        _mmSel = null;
                        _ceDraft = null;
                        _ieDraft = null;
                        _ieKey = null;
                        _rcSel = null;
                        _rcDraft = null;
                        _mmEditFor = null;
                    }
                }
            }

            // Wide layout advances by the taller of list and detail. Stacked layout advances by
            // the list, the gap, and the detail height.
            y += wide ? Mathf.Max(listH, detH) : (detY - y) + detH;
            y += 14 * s;

            if (_mmTab == 0)
            {
                // Restore-all needs two clicks. The first click arms it for 4 seconds of unscaled
                // time, so a click at t=100 can be confirmed until t=104. Setting -10 disarms it
                // after confirming.
                bool armed = Time.unscaledTime - _mmRestoreAllAt < 4f;
                string label = Translation.T(armed ? "mm_restore_all_sure" : "mm_restore_all");
                float bw = Measure(label, _sBtnText).x + 30 * s;
                if (draw)
                {
                    // The button is only enabled when the player can edit and stored creature
                    // changes exist.
                    if (Button(new Rect(r.x, y, bw, 36 * s), label, ButtonKind.Danger, canEdit && CreatureEdits.Text.Length > 0))
                    {
                        if (!armed)
                        {
                            _mmRestoreAllAt = Time.unscaledTime;
                        }
                        else
                        {
                            _mmRestoreAllAt = -10f;
                            // Focus is dropped before committing so an active text field does not
                            // keep showing its old value.
                            GUIUtility.keyboardControl = 0;
                            Commit(Cfg.CreatureChanges, "");
                            // The open creature gets a blank draft with the same key, so its
                            // detail shows game values after the reset.
                            if (_mmSel != null) _ceDraft = new CeEntry { Key = _mmSel };
                        }
                    }
                }
                y += 36 * s + 8 * s;
                // A different note is shown when CreatureEdits.DropsLocked is set.
                string note = Translation.T(CreatureEdits.DropsLocked ? "mm_note_creatures_dropthat" : "mm_note_creatures");
                float nh = HeightOf(note, _sMeta, w);
                if (draw) Label(new Rect(r.x, y, w, nh), note, _sMeta);
                y += nh + 12 * s;
            }
            else if (_mmTab == 1 || _mmTab == 2)
            {
                y = MmCostFooter(r, y, draw, canEdit);
            }
            else if (_mmTab == 3)
            {
                string exp = Translation.T("mm_export");
                string imp = Translation.T("mm_import");
                string fol = Translation.T("mm_open_folder");
                float we = Measure(exp, _sBtnText).x + 30 * s;
                float wi = Measure(imp, _sBtnText).x + 30 * s;
                float wf = Measure(fol, _sBtnText).x + 30 * s;
                if (draw)
                {
                    float bx = r.x;
                    // Export needs at least one shown row, import needs edit rights, and the
                    // folder button is always enabled.
                    if (Button(new Rect(bx, y, we, 36 * s), exp, ButtonKind.Plain, _mmShown.Count > 0)) MmExport(cur);
                    float bx2 = bx + we + 8 * s;
                    if (Button(new Rect(bx2, y, wi, 36 * s), imp, ButtonKind.Plain, canEdit)) MmImport(cur);
                    if (Button(new Rect(bx2 + wi + 8 * s, y, wf, 36 * s), fol, ButtonKind.Plain)) MmOpenFolder();
                }
                y += 36 * s + 8 * s;
                string lng = _mmLang ?? ModTexts.MyLanguage;
                // The footer note embeds the export file path, so it is rebuilt when group,
                // language or translation version changes.
                if (!ReferenceEquals(_mmNoteFor, cur) || _mmNoteLang != lng || _mmNoteTr != Translation.Version || _mmNote == null)
                {
                    _mmNoteFor = cur;
                    _mmNoteLang = lng;
                    _mmNoteTr = Translation.Version;
                    _mmNote = Translation.T("mm_note_texts", ModTexts.ExportFile(MmGroupName(cur), lng));
                }
                string text = _mmNote;
                float th2 = HeightOf(text, _sMeta, w);
                if (draw) Label(new Rect(r.x, y, w, th2), text, _sMeta);
                y += th2 + 12 * s;
            }

            return y - r.y;
        }

        /// <summary>
        /// Throttles text requests per language. A repeat request for the same language within 5
        /// seconds is ignored, while another language is requested at once and becomes the new
        /// throttle key.
        /// </summary>
        private static void MmAsk(string lang)
        {
            float now = Time.unscaledTime;
            if (lang == _mmAskedLang && now - _mmAskedAt < 5f) return;
            _mmAskedLang = lang;
            _mmAskedAt = now;
            ModTexts.Request(lang);
        }

        /// <summary>
        /// Finds what the local player is looking at and opens it in the matching group and tab. A
        /// hovered non-player creature wins. Otherwise the hovered object's parents are checked for
        /// a non-player Character, then an ItemDrop, then a Piece, and want becomes tab 0, 1 or 2.
        /// Any exception counts as nothing found.
        /// </summary>
        private static void MmPickLooked()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;

            GameObject go = null;
            int want = -1;
            try
            {
                Character hc = me.GetHoverCreature();
                if (hc != null && !(hc is Player)) { go = hc.gameObject; want = 0; }

                if (go == null)
                {
                    GameObject h = me.GetHoverObject();
                    if (h != null)
                    {
                        Piece pc = h.GetComponentInParent<Piece>();
                        ItemDrop drop = h.GetComponentInParent<ItemDrop>();
                        Character creature = h.GetComponentInParent<Character>();
                        if (creature != null && !(creature is Player)) { go = creature.gameObject; want = 0; }
                        else if (drop != null) { go = drop.gameObject; want = 1; }
                        else if (pc != null) { go = pc.gameObject; want = 2; }
                    }
                }
            }
            catch { go = null; }

            if (go == null) { Toast(Translation.T("mm_look_none"), 2); return; }

            // The prefab name is the catalog key. Objects that belong to no mod group give the
            // same "nothing" toast.
            string key = Utils.GetPrefabName(go);
            ModGroup g = ModCatalog.GroupOf(key);
            if (g == null) { Toast(Translation.T("mm_look_none"), 2); return; }

            _mmGroup = g.Id;
            _mmTab = -1;
            MmSetTab(want);
            // The search is cleared so that an earlier search term does not narrow the list around
            // the picked entry.
            _mmSearch = "";
            MmSelect(key);
            Toast(MmGroupName(g), 1);
        }

        // -- Mod Manager / text translations -------------------------------------

        private static float MmTextDetail(Rect r, bool draw, bool canEdit)
        {
            // Draws the texts-tab detail, either a placeholder card or a framed editor for the
            // selected key, and returns its height.
            float s = _scale;
            float y0 = r.y;
            float w = r.width;
            float pad = 14 * s;

            // With nothing selected, a fixed 60*s card prompts the user to pick a row.
            if (_mmSel == null)
            {
                float eh = 60 * s;
                if (draw)
                {
                    Rect card = new Rect(r.x, y0, w, eh);
                    Fill(card, _texCard);
                    Frame(card, 1f, _texLine);
                    Label(new Rect(card.x + 14 * s, card.y + 18 * s, w - 28 * s, 24 * s),
                          Translation.T("mm_pick_one"), _sMeta);
                }
                return eh;
            }

            float innerW = w - pad * 2;
            float top = y0;
            y0 += pad;

            if (draw) Label(new Rect(r.x + pad, y0, innerW - 40 * s, 24 * s), _mmSel, _sName);
            y0 += 28 * s;

            // When no language is chosen, the editor works on the player's own language.
            y0 = MmTextEditor(r, y0, draw, canEdit, _mmSel, _mmLang ?? ModTexts.MyLanguage);

            y0 += pad;
            // The frame is drawn after the content because its height is only known once the
            // editor has been laid out.
            if (draw) Frame(new Rect(r.x, top, w, y0 - top), 1f, _texLine);
            return y0 - top;
        }

        private static float MmTextEditor(Rect r, float y, bool draw, bool canEdit, string key, string lang)
        {
            // Edits one key's override in one language and returns the y below it. The draft text
            // and force flag are reloaded whenever the key, the language or the stored entry
            // object changes, so a newly received entry replaces local typing.
            float s = _scale;
            float w = r.width;
            float pad = 14 * s;
            float innerW = w - 28 * s;

            Dictionary<string, ModText> map = ModTexts.Of(lang);
            ModText prev = null;
            // had is true only when the language map is loaded and holds a non-null entry for the
            // key.
            bool had = map != null && map.TryGetValue(key, out prev) && prev != null;
            ModText cur = had ? prev : null;

            if (_mmEditFor != key || _mmEditLang != lang || !ReferenceEquals(_mmEditEntry, cur))
            {
                _mmEditFor = key;
                _mmEditLang = lang;
                _mmEditEntry = cur;
                _mmEditText = had ? prev.Text : "";
                _mmEditForce = had && prev.Force;
            }

            // The original, current and heading strings are cached per key, language, applied
            // texts version and UI translation version. The "now" line is only built when the
            // current text differs from the original.
            if (_mmInfoKey != key || _mmInfoLang != lang || _mmInfoVer != ModTexts.AppliedVersion || _mmInfoTr != Translation.Version)
            {
                _mmInfoKey = key;
                _mmInfoLang = lang;
                _mmInfoVer = ModTexts.AppliedVersion;
                _mmInfoTr = Translation.Version;
                string native = ModTexts.MyLanguage;
                string original = ModTexts.Original(key);
                string current = ModTexts.Current(key);
                // Underscores in language names are shown as spaces, and an empty original is
                // shown as a dash.
                _mmInfoOrig = Translation.T("mm_t_original", native.Replace('_', ' ')) + "\n" + (original.Length > 0 ? original : "—");
                _mmInfoNow = current != original ? Translation.T("mm_t_now") + "\n" + current : null;
                _mmInfoYours = Translation.T("mm_t_yours", lang.Replace('_', ' ')).ToUpperInvariant();
            }
            float origH = HeightOf(_mmInfoOrig, _sDesc, innerW);
            if (draw) Label(new Rect(r.x + pad, y, innerW, origH), _mmInfoOrig, _sDesc);
            y += origH + 8 * s;

            if (_mmInfoNow != null)
            {
                float nowH = HeightOf(_mmInfoNow, _sOk, innerW);
                if (draw) Label(new Rect(r.x + pad, y, innerW, nowH), _mmInfoNow, _sOk);
                y += nowH + 8 * s;
            }

            if (draw) Label(new Rect(r.x + pad, y, innerW, 20 * s), _mmInfoYours, _sSection);
            y += 24 * s;

            // Until the language map arrives, only a loading line is shown and no editor or save
            // button is offered.
            if (map == null)
            {
                if (draw) Label(new Rect(r.x + pad, y, innerW, 22 * s), Translation.T("mm_t_loading"), _sMeta);
                y += 28 * s;
                return y;
            }

            // The height cache is keyed by string reference. GUI.TextArea hands back a different
            // string after an edit, which triggers a new measurement. The added newline keeps room
            // for a line after the text.
            if (!ReferenceEquals(_mmEditHFor, _mmEditText) || _mmEditHW != innerW)
            {
                _mmEditHFor = _mmEditText;
                _mmEditHW = innerW;
                _mmEditH = HeightOf((_mmEditText ?? "") + "\n", _sField, innerW - 16 * s);
            }
            // The editor is never shorter than 90*s.
            float edH = Mathf.Max(90 * s, _mmEditH + 16 * s);

            if (draw)
            {
                Rect tb = new Rect(r.x + pad, y, innerW, edH);
                Fill(tb, _texBox);
                Frame(tb, 1f, _texLine);

                bool wasOn = GUI.enabled;
                // Without edit rights the text area is disabled, and the previous GUI.enabled
                // state is restored afterwards.
                GUI.enabled = wasOn && canEdit;
                GUI.SetNextControlName("UQ_MmText");
                _mmEditText = GUI.TextArea(new Rect(tb.x + 8 * s, tb.y + 6 * s, tb.width - 16 * s, tb.height - 12 * s),
                                           _mmEditText ?? "", 4000, _sField);
                GUI.enabled = wasOn;
            }
            y += edH + 8 * s;

            string modeOff = Translation.T("mm_mode_auto");
            string modeOn = Translation.T("mm_mode_force");
            float wOff = Measure(modeOff, _sBtnText).x + 26 * s;
            float wOn = Measure(modeOn, _sBtnText).x + 26 * s;
            if (draw)
            {
                if (Button(new Rect(r.x + pad, y, wOff, 32 * s), modeOff, !_mmEditForce ? 2 : 0, canEdit)) _mmEditForce = false;
                if (Button(new Rect(r.x + pad + wOff + 6 * s, y, wOn, 32 * s), modeOn, _mmEditForce ? 2 : 0, canEdit)) _mmEditForce = true;
            }
            y += 36 * s;
            string help = Translation.T(_mmEditForce ? "mm_mode_force_help" : "mm_mode_auto_help");
            float helpH = HeightOf(help, _sMeta, innerW);
            if (draw) Label(new Rect(r.x + pad, y, innerW, helpH), help, _sMeta);
            y += helpH + 10 * s;

            string newText = (_mmEditText ?? "").Trim();
            // Changes are judged on trimmed text. An existing entry counts as changed when its
            // text or force flag differs, and a new one counts when it is not empty.
            bool changed = had ? (newText != prev.Text || _mmEditForce != prev.Force) : newText.Length > 0;

            string save = Translation.T("mm_save");
            string remove = Translation.T("mm_remove");
            float wSave = Measure(save, _sBtnText).x + 34 * s;
            float wDel = Measure(remove, _sBtnText).x + 30 * s;
            if (draw)
            {
                // Save needs a change and non-empty text, so clearing an entry has to go through
                // Remove. The one-key dictionary is sent, and the toast reports whether it was
                // accepted.
                if (Button(new Rect(r.x + pad, y, wSave, 38 * s), save, ButtonKind.Gold, canEdit && changed && newText.Length > 0))
                {
                    Dictionary<string, ModText> add = new Dictionary<string, ModText>(StringComparer.Ordinal);
                    add[key] = new ModText { Text = newText, Force = _mmEditForce };
                    GUIUtility.keyboardControl = 0;
                    bool ok = ModTexts.Send(lang, add, false);
                    Toast(Translation.T(ok ? "toast_sending" : "toast_refused"), ok ? 0 : 2);
                }
                if (Button(new Rect(r.x + pad + wSave + 8 * s, y, wDel, 38 * s), remove, ButtonKind.Danger, canEdit && had))
                {
                    Dictionary<string, ModText> del = new Dictionary<string, ModText>(StringComparer.Ordinal);
                    // A null value in the sent map marks the key for removal.
                    del[key] = null;
                    GUIUtility.keyboardControl = 0;
                    bool ok = ModTexts.Send(lang, del, false);
                    Toast(Translation.T(ok ? "toast_sending" : "toast_refused"), ok ? 0 : 2);
                    _mmEditText = "";
                }
            }
            y += 38 * s;

            if (changed)
            {
                y += 6 * s;
                if (draw) Label(new Rect(r.x + pad, y, innerW, 20 * s), Translation.T("rc_unsaved"), _sGold);
                y += 22 * s;
            }

            return y;
        }

        /// <summary>
        /// Writes the shown rows of the current list, in list order, as "key = text" lines under
        /// two "#" header lines. Each line holds the stored override if one exists and the original
        /// text otherwise, escaped through ModTexts.Escape. The file is UTF-8 without a byte order
        /// mark, and any I/O error becomes a toast.
        /// </summary>
        private static void MmExport(ModGroup g)
        {
            string lang = _mmLang ?? ModTexts.MyLanguage;
            string path = ModTexts.ExportFile(MmGroupName(g), lang);
            try
            {
                Directory.CreateDirectory(ModTexts.ExportFolder);
                Dictionary<string, ModText> map = ModTexts.Of(lang);
                StringBuilder sb = new StringBuilder(_mmShown.Count * 48);
                sb.Append("# Ultimate QOL - ").Append(MmGroupName(g)).Append(" - ").Append(lang).Append('\n');
                sb.Append("# key = text   (\\n is a new line; change only the text after =, then use Import)\n");
                int n = 0;
                for (int i = 0; i < _mmShown.Count; i++)
                {
                    MmRow row = _mmShown[i];
                    if (row.Key == null) continue;
                    ModText t;
                    string shown = map != null && map.TryGetValue(row.Key, out t) && t != null ? t.Text : ModTexts.Original(row.Key);
                    sb.Append(row.Key).Append(" = ").Append(ModTexts.Escape(shown)).Append('\n');
                    n++;
                }
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                Toast(Translation.T("mm_exported", n), 1);
            }
            catch (Exception e) { Toast(e.Message, 2); }
        }

        /// <summary>
        /// Reads the export file back and sends only real changes. A line such as "abc = Hello"
        /// splits at index 3 into key "abc" and text "Hello". Comment lines, lines without " = " at
        /// a position above 0, rejected keys, and texts that are empty or over 4000 characters are
        /// skipped.
        /// </summary>
        private static void MmImport(ModGroup g)
        {
            string lang = _mmLang ?? ModTexts.MyLanguage;
            string path = ModTexts.ExportFile(MmGroupName(g), lang);
            if (!File.Exists(path)) { Toast(Translation.T("mm_import_none"), 2); return; }

            Dictionary<string, ModText> map = ModTexts.Of(lang);
            // Changes can only be judged against a loaded map, so a missing map triggers a
            // throttled request and the user is asked to try again.
            if (map == null) { MmAsk(lang); Toast(Translation.T("mm_t_loading"), 2); return; }

            Dictionary<string, ModText> add = new Dictionary<string, ModText>(StringComparer.Ordinal);
            try
            {
                string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                for (int i = 0; i < lines.Length; i++)
                {
                    string ln = lines[i];
                    if (ln.Length == 0 || ln[0] == '#') continue;
                    int eq = ln.IndexOf(" = ", StringComparison.Ordinal);
                    if (eq <= 0) continue;
                    string key = ModTexts.CleanKey(ln.Substring(0, eq));
                    string text = ModTexts.Unescape(ln.Substring(eq + 3)).Trim();
                    if (key == null || text.Length == 0 || text.Length > 4000) continue;
                    ModText cur;
                    bool had = map.TryGetValue(key, out cur) && cur != null;
                    // Unchanged overrides and new entries equal to the game original are skipped.
                    // An existing override keeps its force flag, and a new one starts without it.
                    if (had && cur.Text == text) continue;
                    if (!had && text == ModTexts.Original(key)) continue;
                    add[key] = new ModText { Text = text, Force = had && cur.Force };
                }
            }
            catch (Exception e) { Toast(e.Message, 2); return; }

            if (add.Count == 0) { Toast(Translation.T("mm_import_nothing"), 2); return; }
            if (ModTexts.Send(lang, add, false)) Toast(Translation.T("mm_imported", add.Count), 1);
            else Toast(Translation.T("toast_refused"), 2);
        }

        private static void MmOpenFolder()
        {
            try
            {
                Directory.CreateDirectory(ModTexts.ExportFolder);
                // The folder is opened through a file URL, with backslashes turned into forward
                // slashes.
                Application.OpenURL("file:///" + ModTexts.ExportFolder.Replace('\\', '/'));
            }
            catch (Exception e) { Toast(e.Message, 2); }
        }

        private static string ResName(int v)
        {
            // Codes 1 to 8 map to resistance labels, and any other value, 0 included, shows as
            // normal.
            switch (v)
            {
                case 1: return Translation.T("mm_rv_resistant");
                case 2: return Translation.T("mm_rv_weak");
                case 3: return Translation.T("mm_rv_immune");
                case 4: return Translation.T("mm_rv_ignore");
                case 5: return Translation.T("mm_rv_very_resistant");
                case 6: return Translation.T("mm_rv_very_weak");
                case 7: return Translation.T("mm_rv_slightly_resistant");
                case 8: return Translation.T("mm_rv_slightly_weak");
                default: return Translation.T("mm_rv_normal");
            }
        }

        private static int NextRes(int v)
        {
            // A value missing from ResCycle gives index -1, so the next value is ResCycle[0]. The
            // last entry wraps back to the first.
            int i = Array.IndexOf(ResCycle, v);
            return ResCycle[(i + 1) % ResCycle.Length];
        }

        // Strip fields that still match the game.
        private static void CeTidy(CeEntry d, Character c, CharacterDrop cd, List<ItemDrop> attacks)
        {
            // In the draft, -1 means not overridden. Health counts as unchanged when it is within
            // 0.5 of the game value, and values below 1 are left as they are. Speed 100 is treated
            // as the default.
            if (d.Health >= 1 && Mathf.Abs(d.Health - CreatureEdits.OriginalHealth(c)) < 0.5f) d.Health = -1;
            if (d.Speed == 100) d.Speed = -1;
            if (d.Res != null)
            {
                HitData.DamageModifiers mods = CreatureEdits.OriginalMods(c);
                bool any = false;
                // All 10 resistance slots are compared with the creature's original modifiers.
                // When no overridden slot is left, the array is dropped.
                for (int i = 0; i < 10; i++)
                {
                    if (d.Res[i] >= 0 && d.Res[i] == (int)CreatureEdits.GetRes(mods, i)) d.Res[i] = -1;
                    if (d.Res[i] >= 0) any = true;
                }
                if (!any) d.Res = null;
            }
            if (d.Attacks != null)
            {
                List<string> gone = new List<string>();
                // Keys are gathered first because a dictionary cannot be changed while a foreach
                // runs over it. An attack scale of 100 counts as default.
                foreach (KeyValuePair<string, int> p in d.Attacks) if (p.Value == 100) gone.Add(p.Key);
                for (int i = 0; i < gone.Count; i++) d.Attacks.Remove(gone[i]);
                if (d.Attacks.Count == 0) d.Attacks = null;
            }
            // Drops are dropped when they match the original drops cached in _ceOrigDrops.
            if (d.Drops != null && CeSameDrops(d.Drops, _ceOrigDrops)) d.Drops = null;
        }
    }
}
