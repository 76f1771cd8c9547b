/*
 * Draws the settings panel's custom pages, whose layout the card system does not handle, and
 * builds card definitions with live examples. DrawCustom sends a page's Custom number to one
 * drawer. Each drawer lays out top to bottom by advancing a running y value and returns the height
 * it used. The draw flag only turns painting and input on or off, so a measuring pass and a
 * drawing pass give the same height. The food picker and the animal picker share DrawRows, which
 * keeps its scroll position in a ListState, and both resets that scroll when their search text
 * changes. Item lists, titles and icons are cached in static collections, and edits are passed to
 * Commit as comma-joined prefab lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    /// <summary>
    /// The mod's own settings window, drawn with IMGUI.
    /// </summary>
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        /// <summary>
        /// The tests run in order and the first match returns, so a value caught by an earlier test
        /// never reaches a later range test. A value that matches nothing draws nothing, and the
        /// heights the drawers return are ignored here.
        /// </summary>
        private static void DrawCustom(PanelPage page, Rect r)
        {
            if (page.Custom == PageIds.PagePerformance) { DrawOptimizeExtra(r, true); return; }
            if (page.Custom == PageIds.PageMonitor) { DrawMonitor(r, true); return; }
            if (page.Custom == PageIds.PageCommands) { DrawCommandBlock(r, true); return; }
            if (page.Custom == MgPerms) { DrawCommandAllow(r, true); return; }
            if (page.Custom == PageIds.PageMap) { DrawMapPlaces(r, true); return; }
            if (page.Custom == 1) { DrawAddPage(r, true); return; }
            // Values 2 and 3 count only when the page has an animal attached; without one they
            // fall through to the tests below.
            if (page.Custom is 2 or 3 && page.Animal != null) { DrawAnimalExtra(r, true, page.Animal); return; }
            if (page.Custom is >= BossOverview and <= BossRewards) { DrawBossPage(page.Custom, r, true); return; }
            if (page.Custom == 30) { DrawIntegration(r, true); return; }
            if (page.Custom == CdPage) { DrawCharacterData(r, true); return; }
            if (page.Custom is >= MgPlayers and <= MgConflicts) { DrawManagement(page.Custom, r, true); return; }
            if (page.Custom == CnPage) { DrawConnection(r, true); return; }
            if (page.Custom == AchPage) { DrawAchievementPromo(r, true); return; }
            if (page.Custom == MmPage) { DrawModManager(r, true); return; }
            if (page.Custom == PfGeneralPage) { DrawPerfGeneral(r, true); return; }
            if (page.Custom == PfGamePage) { DrawPerfGame(r, true); return; }
            if (page.Custom == PfScreenPage) { DrawPerfScreen(r, true); }
        }

        /// <summary>
        /// Builds the pickable item list from ObjectDB, sorted by display title, and fills
        /// ItemTitles as it goes. The cached list is rebuilt only when the ObjectDB item count
        /// differs from the count at the last build. Until ObjectDB exists, it returns the existing
        /// list, which may be empty.
        /// </summary>
        private static List<ItemOption> ItemOptions()
        {
            ObjectDB db = ObjectDB.instance;
            if (_items == null) { _items = new List<ItemOption>(); }
            if (db == null || db.m_items == null) { return _items; }
            if (_itemsCount == db.m_items.Count) { return _items; }

            var built = new List<ItemOption>(db.m_items.Count);
            // Clearing before the rebuild stops prefabs that are gone from lingering in the title
            // map.
            ItemTitles.Clear();
            for (var i = 0; i < db.m_items.Count; i++)
            {
                GameObject go = db.m_items[i];
                if (go == null) { continue; }
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) { continue; }

                var nameKey = drop.m_itemData.m_shared.m_name;
                if (string.IsNullOrEmpty(nameKey)) { continue; }
                var title = GameAccess.Localize(nameKey);
                // An empty translation, or one that still begins with '$', means the name key was
                // not resolved, so the prefab name is used as the title.
                if (string.IsNullOrEmpty(title) || title[0] == '$') { title = go.name; }

                built.Add(new ItemOption { Prefab = go.name, Title = title });
                // If two entries share a prefab name, the later entry's title replaces the earlier
                // one.
                ItemTitles[go.name] = title;
            }
            built.Sort(delegate(ItemOption x, ItemOption y) { return string.Compare(x.Title, y.Title, StringComparison.OrdinalIgnoreCase); });
            _items = built;
            // The stored count includes null and skipped entries, so it matches the raw ObjectDB
            // count that the early return compares against.
            _itemsCount = db.m_items.Count;
            return _items;
        }

        /// <summary>
        /// Calls ItemOptions only to make sure ItemTitles is filled. A prefab whose title differs
        /// from its name reads "Title  (prefab)". An unknown prefab, or one whose title is its own
        /// name, comes back unchanged.
        /// </summary>
        private static string ItemTitle(string prefab)
        {
            ItemOptions();
            string title;
            if (ItemTitles.TryGetValue(prefab, out title) && title != prefab) { return title + "  (" + prefab + ")"; }
            return prefab;
        }

        /// <summary>Own scrollable list with a drawn grip; returns the picked index or -1.</summary>
        private static int DrawRows(Rect r, bool draw, int count, float visibleRows, Func<int, string> label,
            Func<int, bool> selected, ListState st, out float height)
        {
            // Same list with no icons; the text is drawn straight on each row button.
            return DrawRows(r, draw, count, visibleRows, label, selected, null, st, out height);
        }

        /// <summary>`icon` set -> every row carries a thumbnail next to its text.</summary>
        private static int DrawRows(Rect r, bool draw, int count, float visibleRows, Func<int, string> label,
            Func<int, bool> selected, Func<int, Sprite> icon, ListState st, out float height)
        {
            // Worked example with _scale 1, 20 rows and 8 visible: rowH is 34, pitch is 36, listH
            // is 288 and overflow is 720 - 288 = 432. The reported height is 296. The scroll is
            // clamped on every call, so when the list shrinks, the scroll is pulled back into
            // range.
            var rowH = 34f * _scale;
            var pitch = rowH + 2f * _scale;
            var listH = Mathf.Min((float)count, visibleRows) * pitch;
            var overflow = Mathf.Max(0f, count * pitch - listH);
            st.Scroll = Mathf.Clamp(st.Scroll, 0f, overflow);
            height = listH + 8f * _scale;
            var res = -1;
            // The height is already set before this early return, so a measuring pass, or an empty
            // list, still reserves the right amount of space.
            if (!draw || count <= 0) { return res; }

            var inner = new Rect(r.x, r.y, r.width, listH);
            var e = Event.current;
            if (overflow > 0f)
            {
                // Stores the list rectangle shifted by _viewOrigin, but only while the list can
                // scroll.
                _innerListNow = new Rect(_viewOrigin.x + inner.x, _viewOrigin.y + inner.y, inner.width, inner.height);
                // A wheel event over the list moves it 24 × _scale per unit of delta. e.Use marks
                // the event as used, so controls handled after this one ignore it.
                if (e.type == EventType.ScrollWheel && inner.Contains(e.mousePosition))
                {
                    st.Scroll = Mathf.Clamp(st.Scroll + e.delta.y * 24f * _scale, 0f, overflow);
                    e.Use();
                }
            }
            var grip = overflow > 0f ? 8f * _scale : 0f;

            // The group clips the rows to the list area and makes coordinates relative to it. The
            // finally block keeps BeginGroup and EndGroup paired even if a label or icon callback
            // throws.
            GUI.BeginGroup(inner);
            try
            {
                // Only rows that at least partly show are drawn. With scroll 100 and the numbers
                // above, first is 2 and last is (100 + 288) / 36 = 10.
                var first = Mathf.Max(0, (int)(st.Scroll / pitch));
                var last = Mathf.Min(count - 1, (int)((st.Scroll + listH) / pitch));
                for (var i = first; i <= last; i++)
                {
                    // Each row moves up by the scroll amount. When a grip is shown, the row loses
                    // the grip width plus a 4-unit gap.
                    var slot = new Rect(0f, i * pitch - st.Scroll, inner.width - grip - (grip > 0f ? 4f * _scale : 0f), rowH);
                    if (icon == null)
                    {
                        if (Button(slot, label(i), selected(i) ? 2 : 0, true)) { res = i; }
                    }
                    else
                    {
                        // The button gets no text so that it only handles the click and the
                        // selected look; ThumbRow then paints the icon and text on top.
                        if (Button(slot, "", selected(i) ? 2 : 0, true)) { res = i; }
                        ThumbRow(slot, icon(i), label(i));
                    }
                }
                if (overflow > 0f)
                {
                    var bar = new Rect(inner.width - grip, 0f, grip, listH);
                    Fill(bar, _texTrack);
                    // The grip length is proportional to the visible share of the list, with a
                    // floor of 24 units. In the example above, 288 × 288 / 720 = 115.2, and at
                    // scroll 216 its top sits at (288 - 115.2) × 0.5 = 86.4.
                    var thumb = Mathf.Max(24f * _scale, listH * listH / (count * pitch));
                    var top = (listH - thumb) * (st.Scroll / overflow);
                    Fill(new Rect(bar.x, top, grip, thumb), _texGold);
                }
            }
            finally { GUI.EndGroup(); }
            return res;
        }

        /// <summary>
        /// Draws the extra sections of an animal page: a warning for non-native animals, a food
        /// picker of up to three items, a two-click purge button, and a remove button for added
        /// animals. Every edit control is enabled only when ConfigSync.LocalCanEdit is true.
        /// </summary>
        private static float DrawAnimalExtra(Rect r, bool draw, AnimalDef def)
        {
            var d = r.y;
            var w = r.width;
            var can = ConfigSync.LocalCanEdit;

            if (!def.Native)
            {
                // The no-AI note is added only to the non-native warning, and only when the animal
                // is marked NoAI.
                var warn = Translation.T("an_wild_note") + (def.NoAI ? "\n\n" + Translation.T("an_noai_note") : "");
                var wh = HeightOf(warn, _sError, w - 24f * _scale);
                if (draw)
                {
                    var box = new Rect(r.x, d, w, wh + 16f * _scale);
                    Fill(box, _texCard);
                    Frame(box, 1f, _texOrange);
                    Label(new Rect(box.x + 12f * _scale, box.y + 8f * _scale, box.width - 24f * _scale, wh), warn, _sError);
                }
                d += wh + 16f * _scale + 10f * _scale;
            }

            if (def.Foods != null)
            {
                // Switching to another animal closes the dropdown and clears the search, so the
                // picker state does not carry over from one animal to the next.
                if (_foodFor != def.Prefab) { _foodFor = def.Prefab; _foodOpen = false; _foodSearch = ""; }
                var fw = Mathf.Min(w, 640f * _scale);
                var fh = 34f * _scale;
                if (draw) { Label(new Rect(r.x, d, w, 24f * _scale), Translation.T(def.Foods.NameKey), _sName); }
                d += 26f * _scale;
                var fhelp = Translation.T(def.Foods.HelpKey);
                var fhh = HeightOf(fhelp, _sDesc, w);
                if (draw) { Label(new Rect(r.x, d, w, fhh), fhelp, _sDesc); }
                d += fhh + 8f * _scale;

                // Anything past the first three names is dropped here. Those entries are also left
                // out of the stored value the next time this list is committed.
                var foods = Cfg.ExtraNames(def.Foods.Effective as string);
                if (foods.Count > 3) { foods.RemoveRange(3, foods.Count - 3); }
                // A removal is only recorded during the loop and applied after drawing, so the
                // list is not changed while it is being walked.
                var removeAt = -1;
                if (foods.Count == 0)
                {
                    if (draw) { Label(new Rect(r.x, d, w, 22f * _scale), Translation.T("an_food_none"), _sMeta); }
                    d += 26f * _scale;
                }
                for (var i = 0; i < foods.Count; i++)
                {
                    if (draw)
                    {
                        var chosen = new Rect(r.x, d, fw, fh);
                        Fill(chosen, _texCard);
                        Frame(chosen, 1f, _texLine);
                        Thumb(new Rect(chosen.x + 4f * _scale, chosen.y + 3f * _scale, fh - 6f * _scale, fh - 6f * _scale),
                            FoodIcon(foods[i]));
                        Label(new Rect(chosen.x + fh + 6f * _scale, chosen.y + 8f * _scale,
                            chosen.width - fh - 66f * _scale, 22f * _scale), ItemTitle(foods[i]), _sDesc);
                        if (Button(new Rect(chosen.xMax - 52f * _scale, chosen.y + 3f * _scale, 48f * _scale, fh - 6f * _scale), "x", ButtonKind.Danger, can)) { removeAt = i; }
                    }
                    d += fh + 4f * _scale;
                }

                var picked = (string)null;
                // The add control is offered only below the three-food limit; at the limit, a note
                // is shown instead.
                if (foods.Count < 3)
                {
                    d += 4f * _scale;
                    // The toggle runs only while drawing, but its height is added on both passes.
                    if (draw && Button(new Rect(r.x, d, fw, 38f * _scale),
                            Translation.T("an_food_add") + "   " + (_foodOpen ? "^" : "v"), 0, can))
                    { _foodOpen = !_foodOpen; }
                    d += 38f * _scale + 6f * _scale;
                    if (_foodOpen)
                    {
                        var sr = new Rect(r.x, d, fw, 34f * _scale);
                        if (draw)
                        {
                            Fill(sr, _texBox);
                            Frame(sr, 1f, _texLine);
                            GUI.SetNextControlName("UQ_FoodSearch");
                            _foodSearch = GUI.TextField(new Rect(sr.x + 8f * _scale, sr.y + 6f * _scale,
                                sr.width - 16f * _scale, sr.height - 10f * _scale), _foodSearch ?? "", 40, _sField);
                            // The placeholder appears only while the field is empty and does not
                            // have keyboard focus.
                            if (string.IsNullOrEmpty(_foodSearch) && QolUi.FocusName() != "UQ_FoodSearch")
                            {
                                Label(new Rect(sr.x + 10f * _scale, sr.y + 6f * _scale, sr.width - 20f * _scale, 22f * _scale),
                                    Translation.T("an_food_search"), _sMeta);
                            }
                        }
                        d += 34f * _scale + 4f * _scale;

                        var options = ItemOptions();
                        // Changing the search text scrolls the result list back to the top.
                        if (_foodSearch != FoodList.Last) { FoodList.Last = _foodSearch; FoodList.Scroll = 0f; }
                        _foodMatch.Clear();
                        for (var i = 0; i < options.Count; i++)
                        {
                            var it = options[i];
                            // Foods that are already chosen are left out. An empty search matches
                            // every other item, and otherwise the text is matched
                            // case-insensitively against the title or the prefab name.
                            if (foods.Contains(it.Prefab)) { continue; }
                            if (string.IsNullOrEmpty(_foodSearch)
                                || it.Title.IndexOf(_foodSearch, StringComparison.OrdinalIgnoreCase) >= 0
                                || it.Prefab.IndexOf(_foodSearch, StringComparison.OrdinalIgnoreCase) >= 0)
                            { _foodMatch.Add(i); }
                        }
                        if (_foodMatch.Count == 0)
                        {
                            if (draw) { Label(new Rect(r.x, d, fw, 22f * _scale), Translation.T("an_no_match"), _sMeta); }
                            d += 24f * _scale;
                        }
                        else
                        {
                            float h;
                            // _foodMatch holds indexes into options, so each callback maps a row
                            // number through it. No row is ever shown as selected.
                            var p = DrawRows(new Rect(r.x, d, fw, 0f), draw, _foodMatch.Count, 8f,
                                delegate(int k) { var it = options[_foodMatch[k]]; return it.Title == it.Prefab ? it.Prefab : it.Title + "  (" + it.Prefab + ")"; },
                                delegate(int k) { return false; },
                                delegate(int k) { return FoodIcon(options[_foodMatch[k]].Prefab); },
                                FoodList, out h);
                            if (p >= 0) { picked = options[_foodMatch[p]].Prefab; }
                            d += h;
                        }
                        d += 6f * _scale;
                    }
                }
                else
                {
                    if (draw) { Label(new Rect(r.x, d, w, 22f * _scale), Translation.T("an_food_max"), _sMeta); }
                    d += 26f * _scale;
                }
                d += 10f * _scale;

                // Changes are applied after the whole section is laid out: the removal first, then
                // the pick, which is skipped if it is a duplicate or the list is full. The
                // dropdown is closed and keyboard focus is cleared before the comma-joined list is
                // committed.
                if (removeAt >= 0 || picked != null)
                {
                    if (removeAt >= 0) { foods.RemoveAt(removeAt); }
                    if (picked != null && !foods.Contains(picked) && foods.Count < 3) { foods.Add(picked); }
                    _foodOpen = false;
                    GUIUtility.keyboardControl = 0;
                    Commit(def.Foods, string.Join(",", foods.ToArray()));
                }
            }

            // The purge needs two clicks. The first click arms it for this prefab for six seconds
            // of unscaled time. A second click inside that window calls AnimalPurge.Request, and
            // the toast reports whether the request went out. After the window, the button text
            // goes back to normal.
            var confirming = _purgeFor == def.Prefab && Time.unscaledTime < _purgeUntil;
            var purgeText = Translation.T(confirming ? "an_purge_confirm" : "an_purge_button");
            var help = Translation.T("an_purge_help");
            var helpH = HeightOf(help, _sMeta, w);
            if (draw)
            {
                // The button is at least 260 units wide, or wider so that its text plus 40 units
                // of padding fits.
                var pw = Mathf.Max(260f * _scale, Measure(purgeText, _sBtnText).x + 40f * _scale);
                if (Button(new Rect(r.x, d + 8f * _scale, pw, 36f * _scale), purgeText, ButtonKind.Danger, can))
                {
                    if (confirming) { _purgeFor = ""; Toast(Translation.T(AnimalPurge.Request(def) ? "an_purge_sent" : "toast_refused"), 1); }
                    else { _purgeFor = def.Prefab; _purgeUntil = Time.unscaledTime + 6f; }
                }
                Label(new Rect(r.x, d + 50f * _scale, w, helpH), help, _sMeta);
            }
            d += 50f * _scale + helpH + 10f * _scale;

            // Only animals marked Extra get the remove button, which takes the prefab out of the
            // added list.
            if (def.Extra)
            {
                if (draw)
                {
                    var rw = Mathf.Max(220f * _scale, Measure(Translation.T("an_remove_button"), _sBtnText).x + 40f * _scale);
                    if (Button(new Rect(r.x, d + 8f * _scale, rw, 36f * _scale), Translation.T("an_remove_button"), ButtonKind.Danger, can))
                    { ChangeAddedList(def.Prefab, false); }
                }
                d += 56f * _scale;
            }
            // The value returned is the height used: the final y minus the starting y.
            return d - r.y;
        }

        /// <summary>
        /// An empty search matches every candidate; otherwise the text is matched
        /// case-insensitively against the title or the prefab name.
        /// </summary>
        private static bool Matches(AnimalCandidate c, string search)
        {
            if (string.IsNullOrEmpty(search)) { return true; }
            return c.Title.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || c.Prefab.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Draws the page for adding a new animal: a warning box, a dropdown picker with search,
        /// and a detail card with an add button for the chosen candidate. It returns the height
        /// used, including a 10-unit bottom margin.
        /// </summary>
        private static float DrawAddPage(Rect r, bool draw)
        {
            var all = Addable();
            var d = r.y;
            var warn = Translation.T("an_add_warning");
            var wh = HeightOf(warn, _sError, r.width - 24f * _scale);
            if (draw)
            {
                var box = new Rect(r.x, d, r.width, wh + 16f * _scale);
                Fill(box, _texCard);
                Frame(box, 2f, _texOrange);
                Label(new Rect(box.x + 12f * _scale, box.y + 8f * _scale, box.width - 24f * _scale, wh), warn, _sError);
            }
            d += wh + 16f * _scale + 12f * _scale;

            // When there is nothing to add, only the warning and a message are shown, and a fixed
            // extra 60 units is reserved.
            if (all.Count == 0)
            {
                if (draw) { Label(new Rect(r.x, d + 6f * _scale, r.width, 50f * _scale), Translation.T("an_add_none"), _sIntro); }
                return d - r.y + 60f * _scale;
            }

            var sel = (AnimalCandidate)null;
            // The selection is looked up by prefab on every frame. If the chosen prefab is no
            // longer addable, for example because it has just been added, the selection is
            // cleared.
            for (var i = 0; i < all.Count; i++)
            {
                if (all[i].Prefab == _addSelected) { sel = all[i]; }
            }
            if (sel == null) { _addSelected = ""; }

            var x2 = r.x;
            var rowH2 = 38f * _scale;
            var rowW = Mathf.Min(r.width, 640f * _scale);
            if (draw) { Label(new Rect(r.x, d, r.width, 22f * _scale), Translation.T("an_pick"), _sMeta); }
            d += 24f * _scale;

            var picker = new Rect(x2, d, rowW, rowH2);
            if (draw)
            {
                var label = sel != null ? CandidateName(sel) : Translation.T("an_pick_none");
                // With a selection, the button gets no text and ThumbRow draws the creature icon
                // and name over it; without one, the button shows plain text.
                if (sel != null)
                {
                    if (Button(picker, "", ButtonKind.Plain, true)) { _addOpen = !_addOpen; }
                    ThumbRow(picker, CreatureIcon(sel.Prefab), label + "   " + (_addOpen ? "^" : "v"));
                }
                else if (Button(picker, label + "   " + (_addOpen ? "^" : "v"), ButtonKind.Plain, true)) { _addOpen = !_addOpen; }
            }
            d += rowH2 + 6f * _scale;

            if (_addOpen)
            {
                var searchR = new Rect(x2, d, rowW, 34f * _scale);
                if (draw)
                {
                    Fill(searchR, _texBox);
                    Frame(searchR, 1f, _texLine);
                    GUI.SetNextControlName("UQ_AnimalSearch");
                    _addSearch = GUI.TextField(new Rect(searchR.x + 8f * _scale, searchR.y + 6f * _scale,
                        searchR.width - 16f * _scale, searchR.height - 10f * _scale), _addSearch ?? "", 40, _sField);
                    if (string.IsNullOrEmpty(_addSearch) && QolUi.FocusName() != "UQ_AnimalSearch")
                    {
                        Label(new Rect(searchR.x + 10f * _scale, searchR.y + 6f * _scale, searchR.width - 20f * _scale, 22f * _scale),
                            Translation.T("an_search"), _sMeta);
                    }
                }
                d += 34f * _scale + 4f * _scale;

                // Changing the search text scrolls the result list back to the top.
                if (_addSearch != AddList.Last) { AddList.Last = _addSearch; AddList.Scroll = 0f; }
                _addMatch.Clear();
                for (var i = 0; i < all.Count; i++) { if (Matches(all[i], _addSearch)) { _addMatch.Add(i); } }
                if (_addMatch.Count == 0)
                {
                    if (draw) { Label(new Rect(r.x, d, rowW, 22f * _scale), Translation.T("an_no_match"), _sMeta); }
                    d += 24f * _scale;
                }
                else
                {
                    float h;
                    var p = DrawRows(new Rect(x2, d, rowW, 0f), draw, _addMatch.Count, 8f,
                        delegate(int k)
                        {
                            var c = all[_addMatch[k]];
                            // Non-native candidates get the wild tag, and native ones that cannot
                            // breed get the feed-only tag. Native candidates that can breed get no
                            // tag.
                            return CandidateName(c)
                                + (!c.Native ? "   [" + Translation.T("an_wild_tag") + "]"
                                    : c.CanBreed ? "" : "   [" + Translation.T("an_feed_only") + "]");
                        },
                        delegate(int k) { return all[_addMatch[k]].Prefab == _addSelected; },
                        delegate(int k) { return CreatureIcon(all[_addMatch[k]].Prefab); },
                        AddList, out h);
                    // A pick stores the prefab, closes the dropdown and clears keyboard focus. The
                    // card below still uses sel from the start of this call, so it shows the new
                    // choice from the next frame.
                    if (p >= 0)
                    {
                        _addSelected = all[_addMatch[p]].Prefab;
                        _addOpen = false;
                        GUIUtility.keyboardControl = 0;
                    }
                    d += h;
                }
                d += 6f * _scale;
            }

            if (sel != null)
            {
                var cw = 118f * _scale;
                var card = new Rect(r.x, d, r.width, cw);
                if (draw)
                {
                    Fill(card, _texCard);
                    Frame(card, 1f, _texLine);
                    var pad = 14f * _scale;

                    var icon = CreatureIcon(sel.Prefab);
                    var thumb = 64f * _scale;
                    if (icon != null)
                    {
                        var tr = new Rect(card.xMax - pad - thumb, card.y + 12f * _scale, thumb, thumb);
                        Fill(tr, _texBox);
                        Frame(tr, 1f, _texLine);
                        Icon(new Rect(tr.x + 4f * _scale, tr.y + 4f * _scale, thumb - 8f * _scale, thumb - 8f * _scale), icon);
                    }
                    // The text column gives up the thumbnail width plus its padding, but only when
                    // an icon exists.
                    var textW = card.width - pad * 2f - (icon != null ? thumb + pad : 0f);
                    Label(new Rect(card.x + pad, card.y + 10f * _scale, textW, 26f * _scale), sel.Title, _sName);
                    Label(new Rect(card.x + pad, card.y + 38f * _scale, textW, 22f * _scale), sel.Prefab, _sMeta);
                    // Picks one of four description keys from the Native flag, then from NoAI for
                    // wild candidates or CanBreed for native ones.
                    Label(new Rect(card.x + pad, card.y + 60f * _scale, textW, 22f * _scale),
                        Translation.T(!sel.Native ? (sel.NoAI ? "an_kind_noai" : "an_kind_wild")
                            : (sel.CanBreed ? "an_kind_breeds" : "an_kind_feed")), _sMeta);
                    var aw = Mathf.Max(160f * _scale, Measure(Translation.T("an_add_button"), _sBtnText).x + 40f * _scale);
                    // After an add, the selection is cleared, so the card disappears until another
                    // candidate is chosen.
                    if (Button(new Rect(card.x + pad, card.yMax - 40f * _scale, aw, 32f * _scale),
                            Translation.T("an_add_button"), 1, ConfigSync.LocalCanEdit))
                    {
                        ChangeAddedList(sel.Prefab, true);
                        _addSelected = "";
                    }
                }
                d += cw + 8f * _scale;
            }
            return d - r.y + 10f * _scale;
        }

        /// <summary>A creature's icon: its trophy, else the icon of something it drops,
        /// else of something it eats. Cached per prefab.</summary>
        private static Sprite CreatureIcon(string prefab)
        {
            // Lookups stop at the first icon found: the item named "Trophy" + prefab, then any
            // dropped item whose name starts with "Trophy", then any dropped item, then any item
            // the creature consumes.
            if (string.IsNullOrEmpty(prefab)) { return null; }
            Sprite cached;
            if (CreatureIcons.TryGetValue(prefab, out cached)) { return cached; }
            // This returns without caching, so calls made before the game databases exist can try
            // again later.
            if (ObjectDB.instance == null || ZNetScene.instance == null) { return null; }

            var s = GameAccess.ItemIcon("Trophy" + prefab);
            if (s == null)
            {
                try
                {
                    var go = ZNetScene.instance.GetPrefab(prefab);
                    var drop = go != null ? go.GetComponent<CharacterDrop>() : null;
                    if (drop != null && drop.m_drops != null)
                    {
                        for (var i = 0; i < drop.m_drops.Count && s == null; i++)
                        {
                            if (drop.m_drops[i] != null && drop.m_drops[i].m_prefab != null
                                && drop.m_drops[i].m_prefab.name.StartsWith("Trophy", StringComparison.Ordinal))
                            { s = GameAccess.ItemIcon(drop.m_drops[i].m_prefab.name); }
                        }
                        for (var i = 0; i < drop.m_drops.Count && s == null; i++)
                        {
                            if (drop.m_drops[i] != null && drop.m_drops[i].m_prefab != null)
                            { s = GameAccess.ItemIcon(drop.m_drops[i].m_prefab.name); }
                        }
                    }
                    var ai = go != null ? go.GetComponent<MonsterAI>() : null;
                    if (s == null && ai != null && ai.m_consumeItems != null)
                    {
                        for (var i = 0; i < ai.m_consumeItems.Count && s == null; i++)
                        {
                            if (ai.m_consumeItems[i] != null)
                            { s = GameAccess.ItemIcon(ai.m_consumeItems[i].gameObject.name); }
                        }
                    }
                }
                catch { }
            }
            // A null result is cached as well, so a creature with no icon is not searched again.
            CreatureIcons[prefab] = s;
            return s;
        }

        private static Sprite FoodIcon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) { return null; }
            Sprite cached;
            if (FoodIcons.TryGetValue(prefab, out cached)) { return cached; }
            // As with CreatureIcon, nothing is cached before ObjectDB exists. After that, a null
            // icon is cached like any other result.
            if (ObjectDB.instance == null) { return null; }
            // The item's own icon.
            var s = GameAccess.ItemIcon(prefab);
            FoodIcons[prefab] = s;
            return s;
        }

        private static void Thumb(Rect r, Sprite sprite)
        {
            // Painting happens only during Repaint events, so layout and input passes do no work
            // here.
            if (Event.current.type != EventType.Repaint) { return; }
            Fill(r, _texBox);
            Frame(r, 1f, _texLine);
            if (sprite != null) { Icon(new Rect(r.x + 2f * _scale, r.y + 2f * _scale, r.width - 4f * _scale, r.height - 4f * _scale), sprite); }
        }

        /// <summary>Thumbnail at a row's left end with the row text beside it; the list button
        /// under it is drawn empty.</summary>
        private static void ThumbRow(Rect row, Sprite sprite, string text)
        {
            // The thumbnail is a square 6 units shorter than the row, and the label is centred
            // vertically. For a 34-unit row, that gives a 28-unit thumbnail with the label 6 units
            // from the top.
            var thumb = row.height - 6f * _scale;
            Thumb(new Rect(row.x + 3f * _scale, row.y + 3f * _scale, thumb, thumb), sprite);
            var x = row.x + thumb + 12f * _scale;
            Label(new Rect(x, row.y + (row.height - 22f * _scale) * 0.5f, row.xMax - x - 8f * _scale, 22f * _scale), text, _sRow);
        }

        private static string CandidateName(AnimalCandidate c)
        {
            // Uses the same "Title  (prefab)" format as ItemTitle, falling back to the bare prefab
            // when they are equal.
            return c.Title == c.Prefab ? c.Prefab : c.Title + "  (" + c.Prefab + ")";
        }

        /// <summary>
        /// Adding skips duplicates and stops at 40 entries, and removing takes out the first
        /// matching entry. The result is committed to Cfg.AnimalExtra as a comma-joined string.
        /// </summary>
        private static void ChangeAddedList(string prefab, bool add)
        {
            var list = AddedNames();
            if (add) { if (!list.Contains(prefab) && list.Count < 40) { list.Add(prefab); } }
            else { list.Remove(prefab); }
            Commit(Cfg.AnimalExtra, string.Join(",", list.ToArray()));
        }

        private static PanelPage AddPage(string id, string title, string intro, string icon, bool iconIsItem = false,
            StationDef station = null, string section = null)
        {
            // Pages are appended, so they keep the order in which they are registered.
            var page = new PanelPage { Id = id, TitleKey = title, IntroKey = intro, IconPrefab = icon, IconIsItem = iconIsItem, Station = station, SectionKey = section };
            Pages.Add(page);
            return page;
        }

        private static PanelCard Add(PanelPage page, Setting s, CardKind kind)
        {
            // The card starts with the setting's name and help keys; callers such as
            // ChestNameCards replace them afterwards.
            var c = new PanelCard { Setting = s, Kind = kind, NameKey = s.NameKey, HelpKey = s.HelpKey };
            page.Cards.Add(c);
            return c;
        }

        /// <summary>0 reads as muted; the Sound pages share this so their sliders agree.</summary>
        private static void AddVolume(PanelPage page, string id)
        {
            var s = SoundSystem.VolumeOf(id);
            // Nothing is added when SoundSystem has no volume setting for the id.
            if (s == null) { return; }
            Number(page, s).ZeroKey = "snd_mute";
        }

        /// <summary>Tag faces, the three tag styles, and the pill style's colour.</summary>
        private static void ChestNameCards(PanelPage p)
        {
            // Both tag cards are shown as having no effect unless the displayed values of both the
            // rename and name-tag toggles are on.
            System.Func<bool> tagOff = delegate { return !ShownBool(Cfg.RenameContainers) || !ShownBool(Cfg.ChestNameTags); };

            var faces = Number(p, Cfg.ChestNameFaces);
            faces.NoEffect = tagOff;
            faces.PlainExample = true;
            // The rounded value is clamped to 0..3 before it indexes ChestFacesKeys, so an
            // out-of-range value shows the nearest end label. The style card below clamps to 0..2
            // in the same way.
            faces.Example = delegate { return Translation.T(ChestFacesKeys[Mathf.Clamp(Mathf.RoundToInt(NumberOf(Shown(Cfg.ChestNameFaces))), 0, 3)]); };

            var style = Number(p, Cfg.ChestNameStyle);
            style.NoEffect = tagOff;
            style.PlainExample = true;
            style.Example = delegate { return Translation.T(ChestStyleKeys[Mathf.Clamp(Mathf.RoundToInt(NumberOf(Shown(Cfg.ChestNameStyle))), 0, 2)]); };

            // The colour only has an effect for the pill style.
            System.Func<bool> inert = delegate { return tagOff() || Mathf.RoundToInt(NumberOf(Shown(Cfg.ChestNameStyle))) != 2; };
            // One colour card is bound to the red setting. The three-channel Rgb array ties it to
            // the red, green and blue settings together.
            var c = Add(p, Cfg.ChestNameRed, CardKind.Color);
            c.Rgb = new IntSetting[] { Cfg.ChestNameRed, Cfg.ChestNameGreen, Cfg.ChestNameBlue };
            c.NameKey = "chest_color";
            c.HelpKey = "chest_color_help";
            c.NoEffect = inert;
        }

        private static PanelCard Toggle(PanelPage page, Setting s)
        {
            return Add(page, s, CardKind.Toggle);
        }

        /// <summary>The stepper's example shows the vanilla stack size next to the resulting one,
        /// never below vanilla.</summary>
        private static void StackCard(PanelPage page, IntSetting s, string example)
        {
            var c = Number(page, s);
            c.Icon = delegate { return GameAccess.ItemIcon(example); };
            c.PlainExample = true;
            // Returns null, which means no example, when the vanilla stack is 1 or less. The
            // result is at least the vanilla size and is computed in long. With a vanilla stack of
            // 50, 300% gives 150, while 50% gives 25 and so shows 50.
            c.Example = delegate
            {
                var v = StackSizes.VanillaOf(example);
                if (v <= 1) { return null; }
                var pct = (int)NumberOf(Shown(s));
                var now = System.Math.Max((long)v, (long)v * pct / 100L);
                var name = GameAccess.ItemName(example);
                return Translation.T("stk_ex", name, v, now);
            };
        }

        /// <summary>Real piece icon and name; the example shows the factor above 100%.</summary>
        private static void BoatCard(PanelPage page, IntSetting s, string prefab)
        {
            var c = Number(page, s);
            // Without a prefab, the card uses the "Karve" piece icon and keeps its default title.
            c.Icon = delegate { return prefab != null ? GameAccess.PieceIcon(prefab) : GameAccess.PieceIcon("Karve"); };
            // The title is the piece's own name, falling back to the translated setting name when
            // the game returns an empty name.
            if (prefab != null) { c.Title = delegate { var n = GameAccess.PieceName(prefab); return string.IsNullOrEmpty(n) ? Translation.T(s.NameKey) : n; }; }
            c.PlainExample = true;
            c.Example = delegate
            {
                // Any value up to 100.5 shows the normal text. Above that, the factor is shown
                // with at most one decimal in the current culture, so 250 reads as 2.5.
                var p = NumberOf(Shown(s));
                return p <= 100.5f
                    ? Translation.T("boat_ex_normal")
                    : Translation.T("boat_ex", (p / 100f).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture));
            };
        }
    }
}
