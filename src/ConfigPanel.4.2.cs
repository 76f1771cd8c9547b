/*
 * Draws the panel's custom pages with Unity's immediate-mode GUI and builds the pages and cards
 * the panel lists. DrawCustom picks a page drawer by the page's Custom number. The animal pages
 * read items and creatures from the game's databases, show them in searchable lists through
 * DrawRows, and write any change with Commit as a comma-joined list. Every drawer takes a draw
 * flag: with false it only measures and returns its height, so one code path serves both layout
 * and painting. Static fields carry the cached item list and icons, each list's open, search and
 * scroll state, and the purge confirmation timer between frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        /// <summary>
        /// The first matching test wins, and a number that matches no test draws nothing. Values 2
        /// and 3 also need page.Animal to be set. The returned heights are dropped here, since this
        /// path always paints.
        /// </summary>
        private static void DrawCustom(PanelPage page, Rect r)
        {
            if (page.Custom == 4) DrawOptimizeExtra(r, true);
            else if (page.Custom == 5) DrawMonitor(r, true);
            else if (page.Custom == 6) DrawCommandBlock(r, true);
            else if (page.Custom == 1) DrawAddPage(r, true);
            else if ((page.Custom == 2 || page.Custom == 3) && page.Animal != null) DrawAnimalExtra(r, true, page.Animal);
            else if (page.Custom >= 20 && page.Custom <= BossRewards) DrawBossPage(page.Custom, r, true);
            else if (page.Custom == 30) DrawIntegration(r, true);
            else if (page.Custom == 60) DrawCharacterData(r, true);
            else if (page.Custom >= MgPlayers && page.Custom <= MgMods) DrawManagement(page.Custom, r, true);
            else if (page.Custom == CnPage) DrawConnection(r, true);
            else if (page.Custom == AchPage) DrawAchievementPromo(r, true);
        }

        // Every item in the object database with its localised name, sorted by name. The list is
        // rebuilt only when the number of items in the database changes.
        private static List<ConfigPanel.ItemOption> ItemOptions()
        {
            ObjectDB db = ObjectDB.instance;
            if (_items == null) _items = new List<ConfigPanel.ItemOption>();
            // With no database yet, the cached list comes back unchanged (empty on the first call)
            // and _itemsCount stays as it was, so a later call made once the database exists still
            // builds the list.
            if (db == null || db.m_items == null || _itemsCount == db.m_items.Count) return _items;
            List<ConfigPanel.ItemOption> list = new List<ConfigPanel.ItemOption>(db.m_items.Count);
            // The titles map is rebuilt together with the list, so prefabs that have left the
            // database lose their titles. A prefab name seen twice keeps the title of the last
            // one.
            ItemTitles.Clear();
            for (int i = 0; i < db.m_items.Count; i++)
            {
                GameObject go = db.m_items[i];
                if (go == null) continue;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                string key = drop.m_itemData.m_shared.m_name;
                if (string.IsNullOrEmpty(key)) continue;
                string title = GameAccess.Localize(key);
                // A title that is empty or still starts with '$' counts as untranslated, and the
                // prefab name stands in for it.
                if (string.IsNullOrEmpty(title) || title[0] == '$') title = go.name;
                list.Add(new ConfigPanel.ItemOption { Prefab = go.name, Title = title });
                ItemTitles[go.name] = title;
            }
            // The sort ignores case, so a title "bread" sorts before "Carrot".
            list.Sort(delegate(ConfigPanel.ItemOption x, ConfigPanel.ItemOption y) { return string.Compare(x.Title, y.Title, StringComparison.OrdinalIgnoreCase); });
            // The new list replaces the cache only once it is complete, and the count is stored
            // after it so the next call can detect a change.
            _items = list;
            _itemsCount = db.m_items.Count;
            return _items;
        }

        // The localised name behind an item prefab; falls back to the prefab for an unknown one.
        private static string ItemTitle(string prefab)
        {
            // Called only for its side effect of filling ItemTitles. For prefab "P" with title "T"
            // the result is "T  (P)". An unknown prefab, or one whose title equals its name, comes
            // back as the bare prefab.
            ItemOptions();
            string title;
            if (ItemTitles.TryGetValue(prefab, out title) && title != prefab) return title + "  (" + prefab + ")";
            return prefab;
        }

        // A fixed frame of rows, scrolled inside itself.
        private static int DrawRows(Rect r, bool draw, int count, float visibleRows, Func<int, string> label, Func<int, bool> selected, ConfigPanel.ListState st, out float height)
        {
            // Passes no icon source, so each row is a plain labelled button.
            return DrawRows(r, draw, count, visibleRows, label, selected, null, st, out height);
        }


        /// <summary>
        /// Returns the index of the row clicked this event, or -1 if none. It also reports the
        /// frame's height and keeps st.Scroll within range. The layout is computed even when draw
        /// is false, so measuring and painting agree.
        /// </summary>
        private static int DrawRows(Rect r, bool draw, int count, float visibleRows, Func<int, string> label, Func<int, bool> selected, Func<int, Sprite> icon, ConfigPanel.ListState st, out float height)
        {
            float rowHeight = 34f * _scale, step = rowHeight + 2f * _scale;
            // Example at _scale 1: rows are 34 tall with a step of 36. With 20 rows and 8 visible,
            // viewH = 288 and maxScroll = 720 - 288 = 432. With 3 rows, viewH = 108 and maxScroll
            // = 0, so there is no bar and no wheel handling.
            float viewH = Mathf.Min(count, visibleRows) * step, maxScroll = Mathf.Max(0f, count * step - viewH);
            // Clamping on every call pulls a stored scroll back into range when the list shrinks,
            // for example after a search narrows it.
            st.Scroll = Mathf.Clamp(st.Scroll, 0f, maxScroll);
            height = viewH + 8f * _scale;
            int picked = -1;
            // When only measuring, or when the list is empty, nothing is drawn and nothing can be
            // picked.
            if (!draw || count <= 0) return picked;
            Rect view = new Rect(r.x, r.y, r.width, viewH);
            Event e = Event.current;
            // The wheel belongs to the list while the pointer is over it, so the page behind it
            // does not scroll at the same moment.
            if (maxScroll > 0f)
            {
                // The list's rectangle is recorded in outer coordinates by adding _viewOrigin to
                // the group-local view.
                _innerListNow = new Rect(_viewOrigin.x + view.x, _viewOrigin.y + view.y, view.width, view.height);
                if (e.type == EventType.ScrollWheel && view.Contains(e.mousePosition))
                {
                    // Each wheel unit moves the list 24 scaled pixels. Using the event keeps other
                    // controls from also acting on it.
                    st.Scroll = Mathf.Clamp(st.Scroll + e.delta.y * 24f * _scale, 0f, maxScroll);
                    e.Use();
                }
            }
            float barW = maxScroll > 0f ? 8f * _scale : 0f;
            // The group clips the rows to the view and lets them use coordinates local to it.
            GUI.BeginGroup(view);
            try
            {
                // Only the rows inside the view are drawn. With a scroll of 100 and a step of 36,
                // first = 2 and last = (100 + 288) / 36 = 10. Row 2 sits at y = 72 - 100 = -28, so
                // its top is clipped.
                int first = Mathf.Max(0, (int)(st.Scroll / step));
                int last = Mathf.Min(count - 1, (int)((st.Scroll + viewH) / step));
                for (int i = first; i <= last; i++)
                {
                    // When the bar is shown, the row width leaves room for the bar plus a 4-pixel
                    // gap.
                    Rect row = new Rect(0f, i * step - st.Scroll, view.width - barW - (barW > 0f ? 4f * _scale : 0f), rowHeight);
                    if (icon == null)
                    {
                        // Selected rows use button style 2 and the others style 0.
                        if (Button(row, label(i), selected(i) ? 2 : 0, true)) picked = i;
                        continue;
                    }
                    // A drawn button, then the icon and the name over it.
                    if (Button(row, "", selected(i) ? 2 : 0, true)) picked = i;
                    // The button is drawn with no text first, so its click area covers the whole
                    // row under the icon and name.
                    ThumbRow(row, icon(i), label(i));
                }
                if (maxScroll > 0f)
                {
                    // The track and its carriage: a gold bar on a dim track beside the rows.
                    Rect rail = new Rect(view.width - barW, 0f, barW, viewH);
                    Fill(rail, _texTrack);
                    // The carriage's length is the visible fraction of the track, never under 24
                    // pixels. With viewH 288 and content 720, that is 288 * 288 / 720 = 115.2.
                    float thumb = Mathf.Max(24f * _scale, viewH * viewH / (count * step));
                    // The carriage slides in proportion to the scroll. At scroll 432 of 432 its
                    // top is at 288 - 115.2 = 172.8, touching the bottom.
                    float thumbY = (viewH - thumb) * (st.Scroll / maxScroll);
                    Fill(new Rect(rail.x, thumbY, barW, thumb), _texGold);
                }
            }
            finally
            {
                // Ending the group in finally keeps Begin and End paired even if a label or icon
                // delegate throws.
                GUI.EndGroup();
            }
            return picked;
        }

        // ---------------------------------------------------------------------------------------
        // The extra part of an animal page: preferred foods, clearing the pen, removing an added animal
        // ---------------------------------------------------------------------------------------


        private static float DrawAnimalExtra(Rect r, bool draw, AnimalDef d)
        {
            // The height returned is y - r.y at the end. host is passed to every button that
            // changes settings, and it comes from ConfigSync.LocalCanEdit.
            float y = r.y, w = r.width;
            bool host = ConfigSync.LocalCanEdit;
            // A note for an animal that is not native, and another for one without AI.
            if (!d.Native)
            {
                // Both notes share one card, separated by a blank line.
                string noteKey = Translation.T("an_wild_note") + (d.NoAI ? "\n\n" + Translation.T("an_noai_note") : "");
                float noteH = HeightOf(noteKey, _sError, w - 24f * _scale);
                if (draw)
                {
                    Rect card = new Rect(r.x, y, w, noteH + 16f * _scale);
                    Fill(card, _texCard);
                    Frame(card, 1f, _texOrange);
                    Label(new Rect(card.x + 12f * _scale, card.y + 8f * _scale, card.width - 24f * _scale, noteH), noteKey, _sError);
                }
                y += noteH + 16f * _scale + 10f * _scale;
            }
            // Preferred foods, up to three.
            if (d.Foods != null)
            {
                // Opening the page of a different animal closes the dropdown and clears the
                // search, so neither carries over from the previous animal.
                if (_foodFor != d.Prefab) { _foodFor = d.Prefab; _foodOpen = false; _foodSearch = ""; }
                float fw = Mathf.Min(w, 640f * _scale), rh = 34f * _scale;
                if (draw) Label(new Rect(r.x, y, w, 24f * _scale), Translation.T(d.Foods.NameKey), _sName);
                y += 26f * _scale;
                string help = Translation.T(d.Foods.HelpKey);
                float helpH = HeightOf(help, _sDesc, w);
                if (draw) Label(new Rect(r.x, y, w, helpH), help, _sDesc);
                y += helpH + 8f * _scale;
                // The stored value is split into prefab names and trimmed to three. The trimmed
                // list is written back only when a food is added or removed.
                List<string> list = Cfg.ExtraNames(d.Foods.Effective as string);
                if (list.Count > 3) list.RemoveRange(3, list.Count - 3);
                // Set by a row's "x" button. The removal itself happens after drawing, so the list
                // is not changed while it is being iterated.
                int remove = -1;
                if (list.Count == 0)
                {
                    if (draw) Label(new Rect(r.x, y, w, 22f * _scale), Translation.T("an_food_none"), _sMeta);
                    y += 26f * _scale;
                }
                for (int i = 0; i < list.Count; i++)
                {
                    if (draw)
                    {
                        Rect row = new Rect(r.x, y, fw, rh);
                        Fill(row, _texCard);
                        Frame(row, 1f, _texLine);
                        Thumb(new Rect(row.x + 4f * _scale, row.y + 3f * _scale, rh - 6f * _scale, rh - 6f * _scale), FoodIcon(list[i]));
                        Label(new Rect(row.x + rh + 6f * _scale, row.y + 8f * _scale, row.width - rh - 66f * _scale, 22f * _scale), ItemTitle(list[i]), _sDesc);
                        if (Button(new Rect(row.xMax - 52f * _scale, row.y + 3f * _scale, 48f * _scale, rh - 6f * _scale), "x", 3, host)) remove = i;
                    }
                    y += rh + 4f * _scale;
                }
                string add = null;
                if (list.Count < 3)
                {
                    y += 4f * _scale;
                    if (draw && Button(new Rect(r.x, y, fw, 38f * _scale), Translation.T("an_food_add") + "   " + (_foodOpen ? "^" : "v"), 0, host)) _foodOpen = !_foodOpen;
                    y += 38f * _scale + 6f * _scale;
                    if (_foodOpen)
                    {
                        Rect box = new Rect(r.x, y, fw, 34f * _scale);
                        if (draw)
                        {
                            Fill(box, _texBox);
                            Frame(box, 1f, _texLine);
                            GUI.SetNextControlName("UQ_FoodSearch");
                            // The name given just before lets the next line check whether this
                            // field has focus.
                            _foodSearch = GUI.TextField(new Rect(box.x + 8f * _scale, box.y + 6f * _scale, box.width - 16f * _scale, box.height - 10f * _scale), _foodSearch ?? "", MgPlayers, _sField);
                            // The placeholder shows only while the field is empty and not focused.
                            if (string.IsNullOrEmpty(_foodSearch) && GUI.GetNameOfFocusedControl() != "UQ_FoodSearch") Label(new Rect(box.x + 10f * _scale, box.y + 6f * _scale, box.width - 20f * _scale, 22f * _scale), Translation.T("an_food_search"), _sMeta);
                        }
                        y += 34f * _scale + 4f * _scale;
                        List<ConfigPanel.ItemOption> items = ItemOptions();
                        // A changed search sends the list back to the top. FoodList.Last keeps the
                        // text seen last time.
                        if (_foodSearch != FoodList.Last) { FoodList.Last = _foodSearch; FoodList.Scroll = 0f; }
                        // _foodMatch holds indices into items, not copies. Foods already chosen
                        // are left out, and an empty search matches every item. A search matches a
                        // title or a prefab anywhere, ignoring case.
                        _foodMatch.Clear();
                        for (int i = 0; i < items.Count; i++)
                        {
                            ConfigPanel.ItemOption option = items[i];
                            if (list.Contains(option.Prefab)) continue;
                            if (!string.IsNullOrEmpty(_foodSearch) && option.Title.IndexOf(_foodSearch, StringComparison.OrdinalIgnoreCase) < 0 && option.Prefab.IndexOf(_foodSearch, StringComparison.OrdinalIgnoreCase) < 0) continue;
                            _foodMatch.Add(i);
                        }
                        if (_foodMatch.Count == 0)
                        {
                            if (draw) Label(new Rect(r.x, y, fw, 22f * _scale), Translation.T("an_no_match"), _sMeta);
                            y += 24f * _scale;
                        }
                        else
                        {
                            float rows;
                            // No row is marked selected, because the chosen foods are already
                            // absent from this list.
                            int pick = DrawRows(new Rect(r.x, y, fw, 0f), draw, _foodMatch.Count, 8f,
                                k => { ConfigPanel.ItemOption option = items[_foodMatch[k]]; return option.Title == option.Prefab ? option.Prefab : option.Title + "  (" + option.Prefab + ")"; },
                                k => false, k => FoodIcon(items[_foodMatch[k]].Prefab), FoodList, out rows);
                            if (pick >= 0) add = items[_foodMatch[pick]].Prefab;
                            y += rows;
                        }
                        y += 6f * _scale;
                    }
                }
                else
                {
                    if (draw) Label(new Rect(r.x, y, w, 22f * _scale), Translation.T("an_food_max"), _sMeta);
                    y += 26f * _scale;
                }
                y += 10f * _scale;
                if (remove >= 0 || add != null)
                {
                    if (remove >= 0) list.RemoveAt(remove);
                    // The Contains and Count checks guard against a duplicate entry or a fourth
                    // food. For example, [A,B] plus C is committed as "A,B,C".
                    if (add != null && !list.Contains(add) && list.Count < 3) list.Add(add);
                    _foodOpen = false;
                    // Clearing keyboard control releases the search field, which is closed along
                    // with the dropdown.
                    GUIUtility.keyboardControl = 0;
                    Commit(d.Foods, string.Join(",", list.ToArray()));
                }
            }
            // Clearing the pen: a help text under the button, and two presses to rule out a slip.
            bool confirm = _purgeFor == d.Prefab && Time.unscaledTime < _purgeUntil;
            string purgeText = Translation.T(confirm ? "an_purge_confirm" : "an_purge_button");
            string purgeHelp = Translation.T("an_purge_help");
            float purgeHelpH = HeightOf(purgeHelp, _sMeta, w);
            if (draw)
            {
                float bw = Mathf.Max(260f * _scale, Measure(purgeText, _sBtnText).x + 40f * _scale);
                if (Button(new Rect(r.x, y + 8f * _scale, bw, 36f * _scale), purgeText, 3, host))
                {
                    if (confirm)
                    {
                        _purgeFor = "";
                        // The toast reports whether AnimalPurge.Request accepted the request.
                        Toast(Translation.T(AnimalPurge.Request(d) ? "an_purge_sent" : "toast_refused"), 1);
                    }
                    else
                    {
                        _purgeFor = d.Prefab;
                        _purgeUntil = Time.unscaledTime + 6f;
                    }
                }
                Label(new Rect(r.x, y + 50f * _scale, w, purgeHelpH), purgeHelp, _sMeta);
            }
            // The advance is the same whether or not drawing: the button offset and height within
            // 50 pixels, then the help text and a 10-pixel gap.
            y += 50f * _scale + purgeHelpH + 10f * _scale;
            if (d.Extra)
            {
                if (draw)
                {
                    // An added animal can be taken off the list from its own page.
                    float bw = Mathf.Max(220f * _scale, Measure(Translation.T("an_remove_button"), _sBtnText).x + 40f * _scale);
                    // Removes this prefab from the added-animal setting and commits it.
                    if (Button(new Rect(r.x, y + 8f * _scale, bw, 36f * _scale), Translation.T("an_remove_button"), 3, host)) ChangeAddedList(d.Prefab, false);
                }
                y += 56f * _scale;
            }
            return y - r.y;
        }

        // ---------------------------------------------------------------------------------------
        // The add-animal page: every creature that can be added, listed with search
        // ---------------------------------------------------------------------------------------


        private static bool Matches(AnimalCandidate c, string search)
        {
            // An empty search matches every creature. Otherwise a match is a case-insensitive
            // substring of the title or the prefab.
            if (string.IsNullOrEmpty(search)) return true;
            return c.Title.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || c.Prefab.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;
        }


        private static float DrawAddPage(Rect r, bool draw)
        {
            // The page has a warning card, a picker button that opens a searchable list, and a
            // card for the picked creature with its Add button.
            List<AnimalCandidate> all = Addable();
            float y = r.y;
            string warn = Translation.T("an_add_warning");
            float warnH = HeightOf(warn, _sError, r.width - 24f * _scale);
            if (draw)
            {
                Rect card = new Rect(r.x, y, r.width, warnH + 16f * _scale);
                Fill(card, _texCard);
                Frame(card, 2f, _texOrange);
                Label(new Rect(card.x + 12f * _scale, card.y + 8f * _scale, card.width - 24f * _scale, warnH), warn, _sError);
            }
            y += warnH + 16f * _scale + 12f * _scale;
            if (all.Count == 0)
            {
                if (draw) Label(new Rect(r.x, y + 6f * _scale, r.width, 50f * _scale), Translation.T("an_add_none"), _sIntro);
                // With nothing to add, only the warning and a note are shown, and a fixed height
                // is returned.
                return y - r.y + 60f * _scale;
            }
            AnimalCandidate chosen = null;
            // The selection is looked up again on every call. A prefab that is no longer addable,
            // such as one just added, clears the selection.
            for (int i = 0; i < all.Count; i++) if (all[i].Prefab == _addSelected) chosen = all[i];
            if (chosen == null) _addSelected = "";

            float top = y;
            float rowH = 38f * _scale, boxW = Mathf.Min(r.width, 640f * _scale);
            if (draw) Label(new Rect(r.x, top, r.width, 22f * _scale), Translation.T("an_pick"), _sMeta);
            top += 24f * _scale;
            Rect btn = new Rect(r.x, top, boxW, rowH);
            if (draw)
            {
                string shown = chosen != null ? CandidateName(chosen) : Translation.T("an_pick_none");
                // With a selection, the button has no text and ThumbRow paints the icon and name
                // over it. Without one, a plain text button shows the prompt.
                if (chosen != null)
                {
                    if (Button(btn, "", 0, true)) _addOpen = !_addOpen;
                    ThumbRow(btn, CreatureIcon(chosen.Prefab), shown + "   " + (_addOpen ? "^" : "v"));
                }
                else if (Button(btn, shown + "   " + (_addOpen ? "^" : "v"), 0, true)) _addOpen = !_addOpen;
            }
            top += rowH + 6f * _scale;
            if (_addOpen)
            {
                Rect box = new Rect(r.x, top, boxW, 34f * _scale);
                if (draw)
                {
                    Fill(box, _texBox);
                    Frame(box, 1f, _texLine);
                    GUI.SetNextControlName("UQ_AnimalSearch");
                    _addSearch = GUI.TextField(new Rect(box.x + 8f * _scale, box.y + 6f * _scale, box.width - 16f * _scale, box.height - 10f * _scale), _addSearch ?? "", MgPlayers, _sField);
                    if (string.IsNullOrEmpty(_addSearch) && GUI.GetNameOfFocusedControl() != "UQ_AnimalSearch") Label(new Rect(box.x + 10f * _scale, box.y + 6f * _scale, box.width - 20f * _scale, 22f * _scale), Translation.T("an_search"), _sMeta);
                }
                top += 34f * _scale + 4f * _scale;
                if (_addSearch != AddList.Last) { AddList.Last = _addSearch; AddList.Scroll = 0f; }
                _addMatch.Clear();
                // _addMatch keeps indices into all, in Addable's order.
                for (int i = 0; i < all.Count; i++) if (Matches(all[i], _addSearch)) _addMatch.Add(i);
                if (_addMatch.Count == 0)
                {
                    if (draw) Label(new Rect(r.x, top, boxW, 22f * _scale), Translation.T("an_no_match"), _sMeta);
                    top += 24f * _scale;
                }
                else
                {
                    float rows;
                    int pick = DrawRows(new Rect(r.x, top, boxW, 0f), draw, _addMatch.Count, 8f,
                        k => { AnimalCandidate c = all[_addMatch[k]]; return CandidateName(c) + (!c.Native ? "   [" + Translation.T("an_wild_tag") + "]" : c.CanBreed ? "" : "   [" + Translation.T("an_feed_only") + "]"); },
                        k => all[_addMatch[k]].Prefab == _addSelected, k => CreatureIcon(all[_addMatch[k]].Prefab), AddList, out rows);
                    // Picking a row selects it, closes the list and releases the search field's
                    // focus.
                    if (pick >= 0) { _addSelected = all[_addMatch[pick]].Prefab; _addOpen = false; GUIUtility.keyboardControl = 0; }
                    top += rows;
                }
                top += 6f * _scale;
            }
            if (chosen != null)
            {
                float cardH = 118f * _scale;
                Rect info = new Rect(r.x, top, r.width, cardH);
                if (draw)
                {
                    Fill(info, _texCard);
                    Frame(info, 1f, _texLine);
                    float pad = 14f * _scale;
                    Sprite ic = CreatureIcon(chosen.Prefab);
                    float span = 64f * _scale;
                    if (ic != null)
                    {
                        Rect well = new Rect(info.xMax - pad - span, info.y + 12f * _scale, span, span);
                        Fill(well, _texBox);
                        Frame(well, 1f, _texLine);
                        Icon(new Rect(well.x + 4f * _scale, well.y + 4f * _scale, span - 8f * _scale, span - 8f * _scale), ic);
                    }
                    float textW = info.width - pad * 2f - (ic != null ? span + pad : 0f);
                    Label(new Rect(info.x + pad, info.y + 10f * _scale, textW, 26f * _scale), chosen.Title, _sName);
                    Label(new Rect(info.x + pad, info.y + 38f * _scale, textW, 22f * _scale), chosen.Prefab, _sMeta);
                    // The kind line is chosen the same way as the list tags, except that a
                    // non-native creature without AI gets its own text.
                    Label(new Rect(info.x + pad, info.y + 60f * _scale, textW, 22f * _scale), Translation.T(!chosen.Native ? chosen.NoAI ? "an_kind_noai" : "an_kind_wild" : chosen.CanBreed ? "an_kind_breeds" : "an_kind_feed"), _sMeta);
                    float add = Mathf.Max(160f * _scale, Measure(Translation.T("an_add_button"), _sBtnText).x + 40f * _scale);
                    if (Button(new Rect(info.x + pad, info.yMax - 40f * _scale, add, 32f * _scale), Translation.T("an_add_button"), 1, ConfigSync.LocalCanEdit))
                    {
                        ChangeAddedList(chosen.Prefab, true);
                        // Clearing the selection removes the info card on the next frame.
                        _addSelected = "";
                    }
                }
                top += cardH + 8f * _scale;
            }
            // The height includes a 10-pixel margin below the last part drawn.
            return top - r.y + 10f * _scale;
        }

        // The creature's sprite, taken from its trophy. A trophy among its drops is the fallback,
        // then any drop, then the items it consumes; a failed lookup yields null. Cached per prefab.


        private static Sprite CreatureIcon(string prefab)
        {
            // Results are cached even when they are null, so a creature with no icon is not
            // searched again. A call made before both databases exist returns null without
            // caching, so it is retried later. An exception during the search leaves whatever
            // sprite was found so far.
            if (string.IsNullOrEmpty(prefab)) return null;
            Sprite cached;
            if (CreatureIcons.TryGetValue(prefab, out cached)) return cached;
            if (ObjectDB.instance == null || ZNetScene.instance == null) return null;
            // A prefab "P" first tries the item "TrophyP".
            Sprite s = GameAccess.ItemIcon("Trophy" + prefab);
            if (s == null)
            {
                try
                {
                    GameObject pf = ZNetScene.instance.GetPrefab(prefab);
                    CharacterDrop cd = pf != null ? pf.GetComponent<CharacterDrop>() : null;
                    if (cd != null && cd.m_drops != null)
                    {
                        // The first pass accepts only drops whose names start with "Trophy". The
                        // second pass takes the first drop that has any icon. Each loop stops as
                        // soon as a sprite is found.
                        for (int i = 0; i < cd.m_drops.Count && s == null; i++)
                            if (cd.m_drops[i] != null && cd.m_drops[i].m_prefab != null && cd.m_drops[i].m_prefab.name.StartsWith("Trophy", StringComparison.Ordinal)) s = GameAccess.ItemIcon(cd.m_drops[i].m_prefab.name);
                        for (int i = 0; i < cd.m_drops.Count && s == null; i++)
                            if (cd.m_drops[i] != null && cd.m_drops[i].m_prefab != null) s = GameAccess.ItemIcon(cd.m_drops[i].m_prefab.name);
                    }
                    MonsterAI ai = pf != null ? pf.GetComponent<MonsterAI>() : null;
                    if (s == null && ai != null && ai.m_consumeItems != null)
                        for (int i = 0; i < ai.m_consumeItems.Count && s == null; i++)
                            if (ai.m_consumeItems[i] != null) s = GameAccess.ItemIcon(ai.m_consumeItems[i].gameObject.name);
                }
                catch { }
            }
            CreatureIcons[prefab] = s;
            return s;
        }


        // The food's own sprite from the item table, cached per prefab.


        private static Sprite FoodIcon(string prefab)
        {
            // Like CreatureIcon, a null result is cached, but a call made before the item database
            // exists is not.
            if (string.IsNullOrEmpty(prefab)) return null;
            Sprite cached;
            if (FoodIcons.TryGetValue(prefab, out cached)) return cached;
            if (ObjectDB.instance == null) return null;
            Sprite s = GameAccess.ItemIcon(prefab);
            FoodIcons[prefab] = s;
            return s;
        }

        // ---------------------------------------------------------------------------------------
        // An icon thumbnail, and a row with the icon at its left and the name beside it.
        // ---------------------------------------------------------------------------------------


        private static void Thumb(Rect r, Sprite sprite)
        {
            // The thumbnail paints only during the Repaint event, so it does nothing in the layout
            // and input passes.
            if (Event.current.type != EventType.Repaint) return;
            Fill(r, _texBox);
            Frame(r, 1f, _texLine);
            if (sprite != null) Icon(new Rect(r.x + 2f * _scale, r.y + 2f * _scale, r.width - 4f * _scale, r.height - 4f * _scale), sprite);
        }


        // The icon at the row's left edge and the name beside it, drawn over the row's button.


        private static void ThumbRow(Rect row, Sprite sprite, string text)
        {
            // The icon is a square inset 3 pixels from the row's edge. With a row height of 34 at
            // scale 1, the side is 28 and the text starts 40 pixels in, centred vertically.
            float s = row.height - 6f * _scale;
            Thumb(new Rect(row.x + 3f * _scale, row.y + 3f * _scale, s, s), sprite);
            float tx = row.x + s + 12f * _scale;
            Label(new Rect(tx, row.y + (row.height - 22f * _scale) * 0.5f, row.xMax - tx - 8f * _scale, 22f * _scale), text, _sRow);
        }

        // One line of an animal: its own name, with the prefab beside it only when the name had to
        // be localised away from it.

        private static string CandidateName(AnimalCandidate c)
        {
            // This uses the same format as the food list's row labels.
            return c.Title == c.Prefab ? c.Prefab : c.Title + "  (" + c.Prefab + ")";
        }

        // Adds an animal to the list of added animals or takes it off, and commits the list.

        private static void ChangeAddedList(string prefab, bool add)
        {
            // The current list is read fresh each time. Adding skips a prefab already present or a
            // list that has reached MgPlayers entries. Removing an absent prefab changes nothing,
            // but the list is still committed.
            List<string> extra = AddedNames();
            if (add)
            {
                if (!extra.Contains(prefab) && extra.Count < MgPlayers) extra.Add(prefab);
            }
            else extra.Remove(prefab);
            Commit(Cfg.AnimalExtra, string.Join(",", extra.ToArray()));
        }

        // ---------------------------------------------------------------------------------------

        private static PanelPage AddPage(string id, string title, string intro, string icon, bool iconIsItem, StationDef station, string section)
        {
            // The new page is appended to Pages and returned, so callers can set its animal,
            // device or custom number.
            PanelPage p = new PanelPage { Id = id, TitleKey = title, IntroKey = intro, IconPrefab = icon, IconIsItem = iconIsItem, Station = station, SectionKey = section };
            Pages.Add(p);
            return p;
        }

        private static PanelCard Add(PanelPage page, Setting s, CardKind kind)
        {
            // The card copies the setting's name and help keys when it is created.
            PanelCard c = new PanelCard { Setting = s, Kind = kind, NameKey = s.NameKey, HelpKey = s.HelpKey };
            page.Cards.Add(c);
            return c;
        }

        // A volume card; a value of zero reads as muted.
        private static void AddVolume(PanelPage page, string id)
        {
            IntSetting v = SoundSystem.VolumeOf(id);
            // No card is added when SoundSystem has no volume setting for the id.
            if (v == null) return;
            var c = Number(page, v);
            c.ZeroKey = "snd_mute";
        }

        private static PanelCard Toggle(PanelPage page, Setting s)
        {
            return Add(page, s, CardKind.Toggle);
        }

        // A card for a stack size: the example shows the item's icon, its vanilla stack and the
        // stack it becomes.
        private static void StackCard(PanelPage page, IntSetting s, string example)
        {
            PanelCard c = Number(page, s);
            // The icon and example are lambdas, so they are evaluated at draw time and follow the
            // value currently shown.
            c.Icon = () => GameAccess.ItemIcon(example);
            c.PlainExample = true;
            c.Example = () =>
            {
                int vanilla = StackSizes.VanillaOf(example);
                if (vanilla <= 1) return null;
                int pct = (int)NumberOf(Shown(s));
                // With a vanilla stack of 50, 300% gives 150. 50% would give 25, but Math.Max
                // keeps 50, so the example never shows less than vanilla. The long product avoids
                // overflow on large percentages. Items that stack to 1 or less return null and
                // show no example.
                long stack = Math.Max(vanilla, (long)vanilla * pct / 100L);
                string name = GameAccess.ItemName(example);
                return Translation.T("stk_ex", name, vanilla, stack);
            };
        }

        // A boat card: the boat's own icon and title, and the Karve's icon when there is none.
        private static void BoatCard(PanelPage page, IntSetting s, string prefab)
        {
            PanelCard c = Number(page, s);
            c.Icon = () => GameAccess.PieceIcon(prefab ?? "Karve");
            // The title falls back to the setting's translated name when the game gives the piece
            // no name.
            if (prefab != null) c.Title = () => { string n = GameAccess.PieceName(prefab); return string.IsNullOrEmpty(n) ? Translation.T(s.NameKey) : n; };
            c.PlainExample = true;
            c.Example = () =>
            {
                float pct = NumberOf(Shown(s));
                // Anything up to 100.5% reads as normal. 150 reads as "1.5" and 200 as "2" under
                // the "0.#" format in the current culture.
                if (pct <= 100.5f) return Translation.T("boat_ex_normal");
                return Translation.T("boat_ex", (pct / 100f).ToString("0.#", CultureInfo.CurrentCulture));
            };
        }

        private static PanelCard Number(PanelPage page, Setting s)
        {
            return Add(page, s, CardKind.Number);
        }

        private static PanelCard Key(PanelPage page, Setting s)
        {
            return Add(page, s, CardKind.Key);
        }

        /// <summary>A page title: the game's own name when it has one, so the list matches the menu.</summary>
        private static string PageTitle(PanelPage page)
        {
            // Pages without a game name always use their translated title key.
            if (string.IsNullOrEmpty(page.GameName)) return Translation.T(page.TitleKey);
            // The game title is cached on the page and looked up again only when
            // Translation.Version changes, for example after a language switch.
            if (page.GameTitleVersion != Translation.Version || page.GameTitle == null)
            {
                page.GameTitleVersion = Translation.Version;
                // A name the game does not hold leaves its key behind: it is tested and the
                // translated title stands instead.
                string g = GameAccess.Localize(page.GameName);
                page.GameTitle = string.IsNullOrEmpty(g) || g.IndexOf('$') >= 0 || g.IndexOf('[') >= 0 ? Translation.T(page.TitleKey) : g;
            }
            return page.GameTitle;
        }


        // Resolves the game names, the page icons and the vanilla station summaries.

        private static void ResolvePageData()
        {
            // Icons fall back first to the station prefab, then to the device's icon prefab. An
            // icon already set on a page is kept. The summary text is rebuilt on every call.
            Cfg.ResolveGameNames();
            foreach (PanelPage page in Pages)
            {
                if (page.Station != null && string.IsNullOrEmpty(page.IconPrefab) && !string.IsNullOrEmpty(page.Station.Prefab))
                    page.IconPrefab = page.Station.Prefab;
                if (page.Device != null && string.IsNullOrEmpty(page.IconPrefab) && !string.IsNullOrEmpty(page.Device.IconPrefab))
                    page.IconPrefab = page.Device.IconPrefab;
                if (page.Icon == null)
                {
                    page.Icon = string.IsNullOrEmpty(page.IconPrefab) ? null : page.IconIsItem ? GameAccess.ItemIcon(page.IconPrefab) : GameAccess.PieceIcon(page.IconPrefab);
                    // An animal with no icon of its own takes one from its alternates.
                    if (page.Icon == null && page.Animal != null)
                        for (int a = 0; a < page.Animal.IconAlt.Count && page.Icon == null; a++)
                            page.Icon = GameAccess.ItemIcon(page.Animal.IconAlt[a]);
                }
                page.BoxText = null;
                // The connection page is resolved separately and has no station summary.
                if (page.Custom == CnPage) { ResolveConnectionPage(page); continue; }
                if (page.Station == null) continue;
                try
                {
                    var pf = ZNetScene.instance != null && !string.IsNullOrEmpty(page.Station.Prefab) ? ZNetScene.instance.GetPrefab(page.Station.Prefab) : null;
                    Smelter smelter = pf != null ? pf.GetComponent<Smelter>() : null;
                    // A station whose prefab has no Smelter component gets a missing-station note
                    // instead of a summary.
                    if (smelter == null) { page.BoxText = Translation.T("station_missing"); continue; }
                    var parts = new List<string>(4);
                    // Each part is added only when the game gives it a positive value. The cycle
                    // time also needs the station to have an output.
                    if (page.Station.HasOutput && smelter.m_secPerProduct > 0f) parts.Add(Translation.T("box_cycle", AutomationSystem.Duration(smelter.m_secPerProduct)));
                    if (smelter.m_maxOre > 0) parts.Add(Translation.T("box_capacity", smelter.m_maxOre));
                    if (smelter.m_maxFuel > 0 && smelter.m_fuelItem != null) parts.Add(Translation.T("box_fuel", smelter.m_maxFuel, GameAccess.Localize(smelter.m_fuelItem.m_itemData.m_shared.m_name)));
                    // Any exception while building the summary leaves the page without box text.
                    page.BoxText = Translation.T("box_vanilla") + " " + string.Join("  ·  ", parts.ToArray());
                }
                catch { page.BoxText = null; }
            }
        }

    }
}
