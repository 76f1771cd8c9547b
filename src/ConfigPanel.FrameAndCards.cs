/*
 * Draws the fixed frame of the IMGUI settings panel (header, scrollable tab sidebar, footer and
 * scrollable page body) and lays out and draws the setting cards of the current page. Layout is
 * kept apart from drawing. PageHeaderHeight and LayoutCard compute text and heights into caches on
 * the page and card objects, keyed by width and LayoutVersion. DrawContent runs them for every
 * card to total the content height before DrawPageHeader and DrawCard read the cached values back.
 * Scroll offsets live in static fields, are clamped on each event against the freshly computed
 * height, and the scrolled bodies are drawn inside GUI groups shifted by the negative offset.
 * Setting changes made here go through Commit, CommitColor or CommitMany.
 */
using System;
using System.Collections.Generic;
using System.IO;

using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    ///     The in-game configuration panel: a themed overlay drawn with <b>IMGUI</b>.
    ///     Left sidebar lists the tabs; the body holds Setting cards (name, key, description, control,
    ///     default, reset, example and notes); a fixed header and footer frame the scrollable page.
    /// </summary>
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        // ===================== PANEL FRAME ================================

        // Fixed areas: page logo header · scrollable content · report bar · discord/status footer.

        private static void DrawHeader(Rect panel)
        {
            // Horizontal inset shared by the title, the subtitle and the close button, scaled with
            // the panel.
            float pad = 20f * _scale;
            string title = Translation.T("panel_title");

            // Title and author tag on one line, the tag aligned to the title's baseline.
            const string byCynotix = "by Cynotix";
            Label(new Rect(panel.x + pad, panel.y + 10f * _scale, panel.width * 0.70f, 32f * _scale), title, _sTitle);
            // The title is measured so the author tag can sit right after it. The tag's top is
            // 10·scale + titleHeight − tagHeight − 3·scale, which lines its bottom up with the
            // title's bottom. Example at scale 1 with a 32 px title and an 18 px tag: 10 + 32 − 18
            // − 3 = 21 px below the panel top.
            Vector2 titleSize = Measure(title, _sTitle);
            Vector2 byCynotixSize = Measure(byCynotix, _sBy);
            Label(new Rect(panel.x + pad + titleSize.x + 8f * _scale,
                panel.y + 10f * _scale + titleSize.y - byCynotixSize.y - 3f * _scale,
                byCynotixSize.x + 4f, byCynotixSize.y), byCynotix, _sBy);

            // The warning case applies only to a remote client whose game rejects the admin line;
            // authority and local sessions never show it.
            bool warnLine = ConfigSync.IsRemoteClient && Management.GameRejectsAdminLine;
            // The first matching mode wins: player view, then viewer, then local authority, and
            // otherwise the server text.
            string subtitle = _player ? Translation.T("panel_sub_player")
                : _viewer ? Translation.T("panel_sub_view")
                : ConfigSync.IsAuthority ? Translation.T("panel_sub_local")
                : Translation.T("panel_sub_server");
            // A warning replaces the subtitle when the game rejects the admin line.
            if (warnLine)
                subtitle = Translation.T("mg_game_admin_warn");
            // The width leaves 140 scaled px free on the right so a long subtitle does not run
            // under the close button.
            Label(new Rect(panel.x + pad, panel.y + 40f * _scale, panel.width - pad * 2f - 140f * _scale, 22f * _scale),
                subtitle, warnLine ? _sError : _sSub);

            // The player's own role, next to the subtitle.
            if (Management.LocalRole == MgRole.Master || Management.LocalRole == MgRole.Moderator
                || (Management.LocalRole == MgRole.Admin && ConfigSync.IsRemoteClient))
            {
                // Master and Moderator always get a role tag. Admin gets one only on a remote
                // client, and every other role gets none.
                string roleText = Translation.T(Management.LocalRole == MgRole.Master ? "mg_role_master"
                    : Management.LocalRole == MgRole.Admin ? "mg_role_admin" : "mg_role_mod");
                // The role tag starts 12 scaled px after the measured subtitle, on the same row.
                float subW = Measure(subtitle, _sSub).x;
                Label(new Rect(panel.x + pad + subW + 12f * _scale, panel.y + 40f * _scale, 220f * _scale, 22f * _scale), "[" + roleText + "]", _sBy);
            }

            // The close button is right-aligned inside the header padding, and a click closes the
            // panel at once.
            float closeW = 110f * _scale;
            if (Button(new Rect(panel.xMax - pad - closeW, panel.y + 14f * _scale, closeW, 30f * _scale), Translation.T("close"), ButtonKind.Plain, true))
                Close();
            // The player switch is skipped in player-only mode. It receives a zero-width rect
            // whose x lies 12 scaled px left of the close button.
            if (!_playerOnly)
                DrawPlayerSwitch(new Rect(panel.xMax - pad - closeW - 12f * _scale, panel.y + 14f * _scale, 0f, 30f * _scale));

            // A divider sits 64 scaled px below the panel top and is at least 1 px thick, even at
            // scales below 1.
            Fill(new Rect(panel.x + 2f, panel.y + 64f * _scale, panel.width - 4f,
                Mathf.Max(1f, _scale)), _texLine);
        }

        /// <summary>
        /// This must add up the same steps DrawSidebar uses. The 16 px base covers the 8 px start
        /// offset plus 8 px at the bottom, and 26 equals the 6 + 20 a section caption adds. Example
        /// at scale 1 with three items, one of them opening a section: 16 + 26 + 3·42 = 168.
        /// </summary>
        private static float SidebarHeight()
        {
            // EXACTLY what DrawSidebar lays out: per item the row, plus the section gap and line
            // where a section key is present.
            float h = 16f * _scale;
            var items = View;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].SectionKey != null) h += 26f * _scale;
                h += 42f * _scale;
            }
            return h;
        }

        private static void DrawSidebar(Rect sideAbs)
        {
            // Sidebar background, filled before any scroll handling so it covers the whole column.
            Fill(sideAbs, _texSide);

            // ---- dragable list: content taller than the viewport gets a gold bar on the sidebar's right edge,
            // wheel scrolls when hovering. The items below are drawn inside a group at -_sideScroll.
            float contentH = SidebarHeight();
            // The scroll limit is zero when the items fit, and that turns off both the wheel range
            // and the scroll bar.
            float max = Mathf.Max(0f, contentH - sideAbs.height);
            Event e = Event.current;
            // The wheel is taken only while the pointer is over the sidebar, at 30 scaled px per
            // delta unit. Using the event keeps the page body from also scrolling on it.
            if (e.type == EventType.ScrollWheel && sideAbs.Contains(e.mousePosition))
            {
                _sideScroll += e.delta.y * 30f * _scale;
                e.Use();
            }
            // The offset is clamped on every event, so a shrinking list (for example a language
            // change) cannot leave it past the end.
            _sideScroll = Mathf.Clamp(_sideScroll, 0f, max);

            float barW = 8f * _scale;
            // The hit area is the bar plus 2 px, running the full sidebar height along its right
            // edge.
            Rect barRect = new Rect(sideAbs.xMax - barW - 2f, sideAbs.y, barW + 2f, sideAbs.height);
            // The thumb length follows the visible fraction, with a 30 scaled px minimum. Example:
            // a 400 px viewport over 800 px of content gives 400 · 0.5 = 200 px.
            float thumb = max > 0f ? Mathf.Max(30f * _scale, sideAbs.height * (sideAbs.height / contentH)) : 0f;
            // With nothing to scroll, any drag in progress is dropped.
            if (max <= 0f) _draggingSideBar = false;
            else
            {
                // The thumb's top travels across the free track length in proportion to
                // _sideScroll / max.
                float y = barRect.y + (barRect.height - thumb) * (_sideScroll / max);
                if (e.type == EventType.MouseDown && e.button == 0 && barRect.Contains(e.mousePosition))
                {
                    _draggingSideBar = true;
                    // Pressing on the thumb keeps the pointer's offset inside it. Pressing
                    // elsewhere on the track grabs the thumb at its middle, so the thumb jumps to
                    // centre under the pointer.
                    _sideThumbGrab = (e.mousePosition.y >= y && e.mousePosition.y <= y + thumb) ? (e.mousePosition.y - y) : thumb * 0.5f;
                }
                // MouseDown is included so that a click on the track moves the list immediately,
                // not only on the first drag.
                if (_draggingSideBar && (e.type == EventType.MouseDrag || e.type == EventType.MouseDown))
                {
                    float span = Mathf.Max(1f, barRect.height - thumb);
                    // Maps the pointer to a scroll offset. Example: a track of 400 with a 200
                    // thumb gives a span of 200. A pointer at 150 with a grab of 100 yields (150 −
                    // 100) / 200 = 0.25, so the offset is 0.25 · max.
                    _sideScroll = Mathf.Clamp01((e.mousePosition.y - _sideThumbGrab - barRect.y) / span) * max;
                    e.Use();
                }
            }
            // A mouse release ends the drag whatever the event's current type.
            if (e.rawType == EventType.MouseUp) _draggingSideBar = false;

            // Inside the group, coordinates are local to the sidebar and anything drawn outside it
            // is clipped.
            GUI.BeginGroup(sideAbs);
            Rect sl = new Rect(0f, 0f, sideAbs.width, sideAbs.height);
            float rowH = 42f * _scale;
            // Rows start 8 scaled px down, shifted up by the scroll offset.
            float wy = sl.y + 8f * _scale - _sideScroll;
            var items = View;
            for (int i = 0; i < items.Count; i++)
            {
                PanelPage item = items[i];
                // Sidebar labels wrap inside the column when they are too wide; the measurements are
                // cached per layout version and column width.
                float titleX = sl.x + 48f * _scale;
                // The title column starts after the 48 px icon area and keeps 46 px free on the
                // right for the "on" tag. It also gives up the bar width when the scroll bar
                // shows, and that width change invalidates the cache below.
                float titleW = sl.width - 48f * _scale - 46f * _scale - (max > 0f ? barW : 0f);
                // Titles, section captions and their measurements are rebuilt only when the layout
                // version or the available width changes.
                if (item.SideVersion != LayoutVersion || item.SideTextW != titleW)
                {
                    item.SideVersion = LayoutVersion;
                    item.SideTextW = titleW;
                    item.SideTitle = PageTitle(item);
                    item.SideSection = item.SectionKey != null ? Translation.T(item.SectionKey).ToUpperInvariant() : null;
                    Vector2 ts = Measure(item.SideTitle, _sSide);
                    item.SideWraps = ts.x > titleW;
                    // Wrapped titles are measured in the wrapping style and capped at the row
                    // height, so a long title cannot grow the row.
                    item.SideH = item.SideWraps ? Mathf.Min(rowH, HeightOf(item.SideTitle, _sSideWrap, titleW)) : ts.y;
                }
                // Section label — caption inside the column, vertical breathing beneath it.
                if (item.SectionKey != null)
                {
                    // Caption spacing of 6 + 20 = 26 scaled px, the same amount SidebarHeight adds
                    // for a section.
                    wy += 6f * _scale;
                    Label(new Rect(sl.x + 14f * _scale, wy, sl.width - 20f * _scale, 18f * _scale),
                        item.SideSection, _sSection);
                    wy += 20f * _scale;
                }
                // No tab shows as selected while the home page is open.
                bool selected = i == _pageIndex && !_home;
                Rect r = new Rect(sl.x, wy, sl.width, rowH);
                bool hover = r.Contains(Event.current.mousePosition);
                // The selected row gets a tinted fill with a gold stripe on its left edge; a
                // hovered row gets only the hover tint.
                if (selected) { Fill(r, _texSideSel); Fill(new Rect(r.x, r.y, 4f * _scale, r.height), _texGold); }
                else if (hover) Fill(r, _texSideHover);
                float icon = 28f * _scale;
                PageIcon(new Rect(r.x + 12f * _scale, r.y + (rowH - icon) * 0.5f, icon, icon), item);
                if (item.SideWraps)
                {
                    Label(new Rect(titleX, r.y + (rowH - item.SideH) * 0.5f, titleW, item.SideH),
                        item.SideTitle, selected ? _sSideWrapSel : _sSideWrap);
                }
                else
                {
                    // +2f pads only the measure's descent tail so the ROW centers.
                    Label(new Rect(titleX, r.y + (rowH - item.SideH) * 0.5f, titleW, item.SideH + 2f),
                        item.SideTitle, selected ? _sSideSel : _sSide);
                }
                // Station pages use the station's Enabled flag and device pages use the device's
                // flag. Other pages have none and never show the "on" tag.
                BoolSetting threeState = item.Station != null ? item.Station.Enabled : item.Device != null ? item.Device.Enabled : null;
                if (threeState != null && ShownBool(threeState))
                {
                    // The tag text and its measured size are cached per layout version and scale,
                    // so they are not measured for every row on every event.
                    if (_onTagVersion != LayoutVersion || _onTag == null || _onTagScale != _scale)
                    {
                        _onTagVersion = LayoutVersion; _onTagScale = _scale;
                        _onTag = Translation.T("on");
                        _onTagSize = Measure(_onTag, _sOnTag);
                    }
                    string onTag = _onTag; Vector2 os = _onTagSize;
                    float tw = os.x + 10f * _scale, th = os.y + 2f * _scale;
                    // The tag keeps clear of the scroll bar when one is shown.
                    float tagRight = 8f * _scale + (max > 0f ? barW + 2f : 0f);
                    // The tag is right-aligned in the row and centred vertically.
                    Rect tag = new Rect(r.xMax - tw - tagRight, r.y + (rowH - th) * 0.5f, tw, th);
                    Fill(tag, _texOn);
                    Label(new Rect(tag.x + 5f * _scale, tag.y + 1f * _scale, os.x + 2f, os.y), onTag, _sOnTag);
                }
                // The whole row is the hit area.
                if (GUI.Button(r, GUIContent.none, _sHit))
                {
                    // Clicking the already-selected tab while searching clears the search and returns to the tab.
                    if (i != _pageIndex || Searching || _home)
                    {
                        // A field being edited is committed before leaving the page, then any
                        // search is cleared and the home page is left.
                        if (_focused != null) CommitField(_focused);
                        if (Searching) ClearSearch();
                        _home = false;
                        // A newly chosen tab always opens scrolled to the top.
                        _pageIndex = i; _scroll = 0f;
                        // Switching tabs cancels a pending key capture and drops keyboard focus.
                        _capture = null; GUIUtility.keyboardControl = 0;
                    }
                }
                // Each row advances by the same 42 scaled px that SidebarHeight counts.
                wy += rowH;
            }
            // Track and thumb as plain fills.
            if (max > 0f)
            {
                // The same thumb position as in the hit test, now in group coordinates, where
                // sl.height equals the sidebar height.
                float ty = (sl.height - thumb) * (_sideScroll / max);
                Fill(new Rect(sl.width - barW - 2f, 0f, barW, sl.height), _texTrack);
                // While being dragged, the thumb is drawn in the hot colour.
                Fill(new Rect(sl.width - barW - 2f, ty, barW, thumb), _draggingSideBar ? _texKnobHot : _texGold);
            }
            GUI.EndGroup();
        }


        /// <summary>
        /// The footer is laid out right to left. Each element moves `right` leftwards (defaults
        /// button, then link button, then hint), and the status text takes whatever width is left.
        /// </summary>
        private static void DrawFooter(Rect footer)
        {
            // Divider along the top edge of the footer, at least 1 px thick.
            Fill(new Rect(footer.x + 2f, footer.y, footer.width - 4f, Mathf.Max(1f, _scale)), _texLine);

            float pad = 20f * _scale;

            float btnH = 34f * _scale;
            float btnY = footer.y + (footer.height - btnH) * 0.5f;
            float right = footer.xMax - pad;
            // The home page has no page, which disables the defaults button below.
            PanelPage page = _home ? null : View[_pageIndex];
            // Button width is 150 scaled px or the label width plus 30, whichever is larger.
            float w = Mathf.Max(150f * _scale, Measure(Translation.T("page_defaults"), _sBtnText).x + 30f * _scale);
            right -= w;
            bool dirty = false;
            // Uses the Changed flags that LayoutCard cached, so no values are compared here.
            if (page != null) foreach (PanelCard card in page.Cards) if (card.Changed) { dirty = true; break; }
            // Enabled only with a page that has a changed card, outside read-only mode, and not
            // during a search.
            if (Button(new Rect(right, btnY, w, btnH), Translation.T("page_defaults"), ButtonKind.Plain, page != null && dirty && !ReadOnly && !Searching))
            {
                // Only settings whose normalized effective value differs from their normalized
                // default go into the batch. Colour channels are checked one by one, and a channel
                // that is the card's own Setting object is skipped so it cannot be added twice.
                var batch = new List<KeyValuePair<Setting, object>>();
                foreach (PanelCard card in page.Cards)
                {
                    if (card.Setting != null && !object.Equals(card.Setting.Normalize(card.Setting.Effective), card.Setting.Normalize(card.Setting.Default)))
                        batch.Add(new KeyValuePair<Setting, object>(card.Setting, card.Setting.Default));
                    if (card.Rgb != null)
                        for (int ch = 0; ch < card.Rgb.Length; ch++)
                            if (card.Rgb[ch] != null && !ReferenceEquals(card.Rgb[ch], card.Setting)
                                && !object.Equals(card.Rgb[ch].Normalize(card.Rgb[ch].Effective), card.Rgb[ch].Normalize(card.Rgb[ch].Default)))
                                batch.Add(new KeyValuePair<Setting, object>(card.Rgb[ch], card.Rgb[ch].Default));
                }
                // All typed-but-uncommitted field text is discarded before the batch is applied.
                FieldText.Clear();
                CommitMany(batch);                        // ONE commit for the whole page
            }
            // Discord link
            string discordLabel = Translation.T("discord_button");
            float discordW = Mathf.Max(150f * _scale, Measure(discordLabel, _sBtnText).x + 30f * _scale);
            // The link button sits 12 scaled px left of the defaults button.
            right -= discordW + 12f * _scale;
            if (Button(new Rect(right, btnY, discordW, btnH), discordLabel, ButtonKind.Plain, true))
            {
                try
                {
                    // Opening the URL is wrapped so that an exception from the platform call does
                    // not escape the GUI pass.
                    Application.OpenURL(DiscordUrl);
                }
                catch { }
            }
            // The hint for the Discord button sits beside it and shares the status line's width.
            string help = Translation.T("discord_hint");
            // The hint takes 35% of the space still free, clamped between 120 and 260 scaled px.
            // Example at scale 1 with 600 px free: 600 · 0.35 = 210.
            float helpW = Mathf.Min(260f * _scale, Mathf.Max(120f * _scale, (right - footer.x) * 0.35f));
            // The hint's height is capped to the footer minus 8 scaled px and centred vertically.
            float helpH = Mathf.Min(footer.height - 8f * _scale, HeightOf(help, _sHint, helpW));
            right -= helpW + 12f * _scale;
            Label(new Rect(right, footer.y + (footer.height - helpH) * 0.5f, helpW, helpH), help, _sHint);

            // The status band runs from the left padding to the hint, keeping padding on both
            // sides.
            Rect status = new Rect(footer.x + pad, footer.y + 6f * _scale, right - footer.x - pad * 2f,
                footer.height - 12f * _scale);
            // A toast shows while its unscaled-time deadline has not passed, so it still expires
            // when the game's time scale is paused.
            bool toast = !string.IsNullOrEmpty(_toast) && Time.unscaledTime < _toastUntil;
            string text;
            GUIStyle style;
            if (toast)
            {
                text = _toast;
                // Level 2 draws as an error, level 1 as success, and any other level in the box
                // style.
                style = _toastLevel == 2 ? _sError : _toastLevel == 1 ? _sOk : _sBox;
            }
            else if (_capture != null)
            {
                // During key capture, the status line prompts for a key press instead of showing
                // the live status.
                text = Translation.T("key_press"); style = _sGold;
            }
            else
            {
                // Same mode priority as the header subtitle: player, viewer, local authority, then
                // server.
                text = _player ? Translation.T("status_player")
                    : _viewer ? Translation.T("status_view")
                    : ConfigSync.IsAuthority ? Translation.T("status_live_local")
                    : Translation.T("status_live_server");
                style = _sMeta;
            }
            // Measured height, centered vertically within the status band.
            float statusH = HeightOf(text, style, status.width);
            // The text is centred in the band, and Max(0) makes text taller than the band start at
            // its top.
            Label(new Rect(status.x, status.y + Mathf.Max(0f, (status.height - statusH) * 0.5f), status.width, statusH), text, style);
        }


        /// <summary>
        /// During a search the body shows search results, and the home page has no scroll.
        /// Otherwise the whole page is laid out first, then drawn.
        /// </summary>
        private static void DrawContent(Rect view)
        {
            // During a search the page body IS the result list — one place to type, one place to read.
            if (Searching) { DrawSearchResults(view); return; }
            if (_home)
            {
                _contentHeight = 0f; _scroll = 0f;     // search-result offsets never haunt the home page / clamp a later tab
                DrawHome(view); return;
            }
            PanelPage page = View[_pageIndex];
            float barW = 8f * _scale;
            // The inner width leaves room for the 8 scaled px scroll bar plus an 8 px gap.
            float innerW = view.width - barW - 8f * _scale;

            // First pass: every card is laid out (cached) so the total height is known before the
            // offset is clamped and anything is drawn.
            float headerH = PageHeaderHeight(page, innerW);
            float gap = 10f * _scale;
            float y = headerH;
            foreach (PanelCard card in page.Cards)
            {
                LayoutCard(card, innerW);
                y += card.Height + gap;
            }
            // The custom block's height is part of the content-height total.
            float customH = CustomHeight(page, innerW);
            y += customH;
            // Total = header + each card and its gap + custom block + 10 px bottom margin.
            // Example: header 100, cards 80 and 120, gap 10, no custom block gives 100 + 90 + 130
            // = 320, so 330 in all.
            _contentHeight = y + 10f * _scale;

            float contentMax = Mathf.Max(0f, _contentHeight - view.height);
            // Receives the same header height, gap and scroll limit that the drawing loop below
            // uses.
            ScrollToSearchedCard(page, headerH, gap, contentMax);

            Event e = Event.current;
            // An inner scroll list on the page owns its own wheel, never the page.
            Rect innerListNow = _innerListNow; _innerListNow = Rect.zero;      // read-and-clear: stale after a relayout
            _viewOrigin = view.position;
            // The page scrolls 24 scaled px per wheel unit, but not while the pointer is over an
            // inner list that registered its rect last frame.
            if (e.type == EventType.ScrollWheel && view.Contains(e.mousePosition) && !innerListNow.Contains(e.mousePosition))
            {
                _scroll += e.delta.y * 24f * _scale;
                e.Use();
            }
            // Clamped after the wheel, so a shorter page after a relayout pulls the offset back
            // into range.
            _scroll = Mathf.Clamp(_scroll, 0f, contentMax);

            // The page body rides a group at -_scroll, clipped to the view.
            // Mouse events outside the view do not reach the page's controls.
            bool pageClip = GUI.enabled;
            // Mouse events outside the view disable the page controls for this pass. The exception
            // is when a control already holds the hot control, so a drag that leaves the view
            // keeps working.
            if (e.isMouse && !view.Contains(e.mousePosition) && GUIUtility.hotControl == 0) GUI.enabled = false;
            GUI.BeginGroup(view);
            try
            {
                // Drawing starts at −_scroll, which is what scrolls the content inside the
                // clipping group.
                float cy = -_scroll;
                DrawPageHeader(page, new Rect(0f, cy, innerW, headerH));
                cy += headerH;
                bool controlOk = GUI.enabled;
                // Read-only disables every card control; the previous state is restored afterwards.
                if (ReadOnly) GUI.enabled = false;
                foreach (PanelCard card in page.Cards)
                {
                    Rect cr = new Rect(0f, cy, innerW, card.Height);
                    DrawCard(card, cr);
                    FlashIfSearched(card, cr);
                    cy += card.Height + gap;
                }
                // The enabled state is restored before the custom block, so read-only does not
                // disable it here.
                GUI.enabled = controlOk;
                // The custom block starts right after the last card's gap, at the same offset the
                // height pass counted.
                if (page.Custom != PageCustom.None) DrawCustom(page, new Rect(0f, cy, innerW, customH));
            }
            finally
            {
                // EndGroup and the enabled reset sit in finally, so a throwing card cannot leave
                // the GUI group stack unbalanced.
                GUI.EndGroup();
                GUI.enabled = pageClip;
            }

            // The scroll bar is drawn outside the group, in panel coordinates, beside the view.
            ScrollBar(view, barW, contentMax);
        }


        /// <summary>
        ///     The home page: the panel logo when <c>logo.png</c> is present in the plugin folder, fitted while preserving
        ///     its proportions inside the page frame; a centered gold title only when the file is missing.
        /// </summary>
        private static void DrawHome(Rect view)
        {
            // The logo is loaded at most once. The flag is set before trying, so a missing or
            // failing file is not retried every frame.
            if (_homeLogo == null && !_homeLogoTried)
            {
                _homeLogoTried = true;
                try
                {
                    // A null plugin folder becomes an empty string, making the path just
                    // "logo.png".
                    _homeLogo = IntegrationHub.LoadIcon(Path.Combine(ModPaths.PluginFolder ?? "", "logo.png"), true);
                    if (_homeLogo != null)
                    {
                        // Trilinear filtering with mipmaps and extra anisotropy softens the logo
                        // when it is drawn smaller than its size.
                        _homeLogo.filterMode = FilterMode.Trilinear;
                        _homeLogo.wrapMode = TextureWrapMode.Clamp;
                        _homeLogo.anisoLevel = 8;
                        _homeLogo.mipMapBias = -0.6f;
                    }
                }
                catch { }
            }
            // Later events return here, because the drawing below has an effect only on Repaint.
            if (Event.current.type != EventType.Repaint) return;         // GUI.DrawTexture is repaint-only
            float pad = 14f * _scale;
            Rect f = new Rect(view.x + pad, view.y + pad, view.width - pad * 2f, view.height - pad * 2f);
            // Frames 4 px or smaller are skipped.
            if (f.width <= 4f || f.height <= 4f) return;

            if (_homeLogo != null)
            {
                // The fit factor never exceeds 1, so the logo shrinks but is never enlarged.
                // Example: an 800×500 frame with a 1000×400 logo gives min(0.8, 1.25) = 0.8, so
                // 800×320, centred with 90 px above and below.
                float scale = Mathf.Min(1f, Mathf.Min(f.width / _homeLogo.width, f.height / _homeLogo.height));
                float w = Mathf.Floor(_homeLogo.width * scale);
                float h = Mathf.Floor(_homeLogo.height * scale);
                Rect lr = new Rect(Mathf.Round(f.x + (f.width - w) * 0.5f),
                    Mathf.Round(f.y + (f.height - h) * 0.5f), w, h);
                GUI.DrawTexture(lr, _homeLogo, ScaleMode.StretchToFill, true);
                // A 1 px line frames the logo just outside its rect.
                Frame(new Rect(lr.x - 1f, lr.y - 1f, lr.width + 2f, lr.height + 2f), 1f, _texLine);
            }
            else
                Label(new Rect(f.x, f.center.y - 20f * _scale, f.width, 40f * _scale), "ULTIMATE QOL", _sGold);
        }

        // ===================== HEADER OF A PAGE ==========================

        private static float PageHeaderHeight(PanelPage page, float width)
        {
            // Cached per width and layout version.
            int lv = LayoutVersion;
            // On a cache hit the stored height is returned, with the title and intro text already
            // prepared for DrawPageHeader.
            if (page.HeaderWidth == width && page.HeaderVersion == lv) return page.HeaderH;
            page.HeaderWidth = width; page.HeaderVersion = lv;
            page.TitleCache = PageTitle(page);
            page.IntroCache = Translation.T(page.IntroKey);
            // The 34 scaled px icon-and-title row matches the ry += 34 in DrawPageHeader.
            float h = 2f * _scale + 30f * _scale + 2f * _scale;    // icon and title row
            page.IntroH = HeightOf(page.IntroCache, _sIntro, width);
            h += page.IntroH + 10f * _scale;
            if (!string.IsNullOrEmpty(page.BoxText))
            {
                // The box text is measured 24 px narrower to match the label inset inside the box.
                page.BoxH = HeightOf(page.BoxText, _sBox, width - 24f * _scale);
                // This covers the 16 scaled px of box padding drawn in DrawPageHeader plus 6 px of
                // spacing.
                h += page.BoxH + 22f * _scale;
            }
            // A final 6 scaled px are added below the header.
            page.HeaderH = h + 6f * _scale;
            return page.HeaderH;
        }


        /// <summary>
        /// This reads the TitleCache, IntroH and BoxH that PageHeaderHeight filled, so it must run
        /// after that call for the same width.
        /// </summary>
        private static void DrawPageHeader(PanelPage page, Rect r)
        {
            // While the restart page is showing, its view is refreshed roughly every 15 s (Repaint only).
            if (page != null && page.Id == "sv_restart"
                && Event.current.type == EventType.Repaint && Time.unscaledTime >= _restartRefresh)
            {
                // The first time through only the deadline is set. Each later expiry on the
                // restart page also increments _localVersion.
                if (_restartRefresh > 0f) _localVersion++;
                _restartRefresh = Time.unscaledTime + 15f;
            }
            // The page's icon and big title, then its intro text and the optional boxed note.
            float ry = r.y;
            float iconSize = 30f * _scale;
            PageIcon(new Rect(r.x, ry, iconSize, iconSize), page);
            // The page title starts 10 scaled px after the icon.
            Label(new Rect(r.x + iconSize + 10f * _scale, ry, r.width - iconSize, 32f * _scale),
                page.TitleCache, _sPageTitle);
            ry += 34f * _scale;
            Label(new Rect(r.x, ry, r.width, page.IntroH), page.IntroCache, _sIntro);
            ry += page.IntroH + 10f * _scale;
            if (!string.IsNullOrEmpty(page.BoxText))
            {
                // The box is the text height plus 8 px of padding above and below, with a gold
                // stripe on its left.
                Rect box = new Rect(r.x, ry, r.width, page.BoxH + 16f * _scale);
                Fill(box, _texBox);
                Fill(new Rect(box.x, box.y, 4f * _scale, box.height), _texGold);
                Label(new Rect(box.x + 14f * _scale, box.y + 8f * _scale, r.width - 24f * _scale, page.BoxH),
                    page.BoxText, _sBox);
            }
        }

        // ===================== A SETTING CARD ============================

        private static float ControlWidth(PanelCard c)
        {
            // The control column width is chosen by card kind. Both LayoutCard and DrawCard
            // subtract it from the text width, so they stay in agreement.
            switch (c.Kind)
            {
                case CardKind.Toggle: return 110f * _scale;
                case CardKind.Key: return 220f * _scale;
                default: return 330f * _scale;                              // Number / Color / Text
            }
        }

        /// <summary>Control (checkbox / input / swatch / text row) height — one place so layout and drawing agree.</summary>
        private static float ControlHeight(PanelCard c)
        {
            // Colour cards need the tallest area. Text cards with action keys get 70, numbers get
            // 50, and every other kind gets 32 scaled px.
            if (c.Kind == CardKind.Color) return 196f * _scale;
            if (c.Kind == CardKind.Text && c.ActionKeys != null) return 70f * _scale;
            return c.Kind == CardKind.Number ? 50f * _scale : 32f * _scale;
        }

        private static float SmallButtonWidth()
        {
            // The reset button width is remeasured only when the translation or the scale changes,
            // and never drops below 90 scaled px.
            if (_smallWVersion != Translation.Version || _smallWScale != _scale)
            {
                _smallWVersion = Translation.Version;
                _smallWScale = _scale;
                _smallW = Mathf.Max(90f * _scale, Measure(Translation.T("to_default"), _sBtnText).x + 20f * _scale);
            }
            return _smallW;
        }

        /// <summary>The localized short "zero" label in italics, cached per translation version.</summary>
        private static string ZeroShort()
        {
            // The wrapped label is rebuilt after a translation change or on first use.
            if (_zeroShortVersion != Translation.Version || _zeroShort == null)
            {
                _zeroShortVersion = Translation.Version;
                _zeroShort = "<i>" + Translation.T("zero_short") + "</i>";
            }
            return _zeroShort;
        }

        /// <summary>
        /// Cards without a setting get no meta line. Colour cards show their default as hex, and
        /// number cards add the range with the unit after the maximum only.
        /// </summary>
        private static string MetaText(PanelCard c)
        {
            Setting s = c.Setting;
            if (s == null) return "";
            if (c.Kind == CardKind.Color && c.Rgb != null)
                return Translation.T("meta_default", Hex(DefaultColor(c)));            // e.g. "#FFD700"
            string meta = Translation.T("meta_default", Cfg.Format(s, s.Default));
            if (c.Kind == CardKind.Number)
                meta += "   ·   " + Translation.T("meta_range", FormatNumber(s, s.MinValue), FormatNumber(s, s.MaxValue) + UnitOf(s));
            return meta;
        }

        /// <summary>The number's unit as a display suffix (" min", "%") — empty string when the setting has none.</summary>
        private static string UnitOf(Setting s)
        {
            IntSetting i = s as IntSetting;
            // A "%" unit attaches directly, while other units get a leading space. For example,
            // unit "min" with value 5 reads "5 min".
            if (i != null && i.Unit.Length > 0) return i.Unit == "%" ? "%" : " " + i.Unit;
            FloatSetting f = s as FloatSetting;
            // Float units are always given a leading space.
            if (f != null && f.Unit.Length > 0) return " " + f.Unit;
            return "";
        }

        /// <summary>
        /// Computes the card's text, flags and every vertical position once per width and layout
        /// version. DrawCard only reads the results.
        /// </summary>
        private static void LayoutCard(PanelCard c, float width)
        {
            int lv = LayoutVersion;
            if (c.LayoutWidth == width && c.LayoutVersion == lv) return;
            c.LayoutWidth = width;
            c.LayoutVersion = lv;
            const float side = 14f;
            float innerPad = side * _scale;
            float cw = ControlWidth(c);
            // Text width = card width − both paddings − control column − 18 px gap − icon zone.
            // Example at scale 1, toggle card, 800 wide, no icon: 800 − 28 − 110 − 18 = 644.
            float textW = width - innerPad * 2f - cw - 18f * _scale - CardIconSpace(c);

            // A Title delegate, when set, takes the place of the translated name key.
            c.NameCache = "<b>" + (c.Title != null ? c.Title() : Translation.T(c.NameKey)) + "</b>";
            // The key line shows "Section > Key". A colour card lists all three channel keys under
            // the main setting's section.
            c.KeyCache = c.Setting != null ? c.Setting.Entry.Definition.Section + "  >  " + c.Setting.Entry.Definition.Key : "";
            if (c.Kind == CardKind.Color && c.Rgb != null)
                c.KeyCache = c.Setting.Entry.Definition.Section + "  >  " + c.Rgb[0].Entry.Definition.Key
                             + " / " + c.Rgb[1].Entry.Definition.Key + " / " + c.Rgb[2].Entry.Definition.Key;
            c.DescCache = Translation.T(c.HelpKey);
            c.MetaCache = MetaText(c);
            // Dim and Changed are evaluated only here, so they update on the next relayout, not on
            // each frame.
            c.Dim = c.NoEffect != null && c.NoEffect();
            // Values are compared after Normalize, so forms that normalize to the same value count
            // as unchanged.
            c.Changed = c.Setting != null && !object.Equals(c.Setting.Normalize(c.Setting.Effective), c.Setting.Normalize(c.Setting.Default));
            // A colour card counts as changed when any of its channels differs from its default.
            if (c.Kind == CardKind.Color && c.Rgb != null)
            {
                // For colour cards the single-setting result is replaced: any channel that differs
                // from its default marks the card changed.
                c.Changed = false;
                for (int i = 0; i < c.Rgb.Length; i++)
                    if (!object.Equals(c.Rgb[i].Normalize(c.Rgb[i].Effective), c.Rgb[i].Normalize(c.Rgb[i].Default)))
                        c.Changed = true;
            }
            if (c.Kind == CardKind.Number && c.Setting != null)
            {
                c.Unit = UnitOf(c.Setting).Trim();
                c.UnitW = c.Unit.Length > 0 ? Measure(c.Unit, _sSmall).x + 4f * _scale : 0f;
                // The number text is cleared on each relayout.
                c.NumText = null;
            }

            float y = innerPad;
            c.NameH = Mathf.Max(22f * _scale, HeightOf(c.NameCache, _sName, textW));
            // The name row is followed by 1 px and the 16 px key line.
            y += c.NameH + 1f * _scale + 16f * _scale;
            c.DescY = y + 3f * _scale;
            c.DescH = HeightOf(c.DescCache, _sDesc, textW);
            y = c.DescY + c.DescH;
            // The card is at least as tall as its control and its icon.
            y = Mathf.Max(y, innerPad + ControlHeight(c));
            if (c.Icon != null) y = Mathf.Max(y, innerPad + CardIconSize());
            if (c.Setting != null)
            {
                // The meta text is measured narrower than the card because the reset button sits
                // to its right.
                c.MetaY = y + 6f * _scale;
                c.MetaH = Mathf.Max(24f * _scale, HeightOf(c.MetaCache, _sMeta, width - innerPad * 2f - SmallButtonWidth() - 16f * _scale) + 6f * _scale);
                y = c.MetaY + c.MetaH;
            }
            string examples = c.Example != null ? c.Example() : null;
            if (!string.IsNullOrEmpty(examples))
            {
                // The bold "Example" prefix is added unless the card asks for plain example text.
                c.ExampleCache = c.PlainExample ? examples : "<b>" + Translation.T("label_example") + "</b> " + examples;
                c.ExampleY = y + 6f * _scale;
                c.ExampleH = HeightOf(c.ExampleCache, _sExample, width - innerPad * 2f);
                y = c.ExampleY + c.ExampleH;
            }
            else { c.ExampleCache = null; c.ExampleH = 0f; }

            // Note: the no-effect reason when the card is dimmed, else the zero note when the value is zero.
            string noteText = null;
            // A dimmed card's note gives the no-effect reason: the DimNote key when set, else a
            // generic key. The zero note is used only on cards that are not dimmed.
            if (c.Dim)
            {
                string made = c.DimNote != null ? c.DimNote() : null;
                noteText = Translation.T(string.IsNullOrEmpty(made) ? "note_no_effect" : made);
            }
            else if (c.ZeroKey != null && c.Setting != null && Mathf.Approximately(NumberOf(c.Setting.Effective), 0f))
                noteText = Translation.T(c.ZeroKey);
            // The italic form is what gets drawn, while the plain text is what gets measured.
            c.NoteDraw = noteText != null ? "<i>" + noteText + "</i>" : null;
            if (noteText != null)
            {
                c.NoteCache = noteText;
                c.NoteY = y + 6f * _scale;
                c.NoteH = HeightOf(noteText, _sNote, width - innerPad * 2f);
                y = c.NoteY + c.NoteH;
            }
            else { c.NoteCache = null; c.NoteH = 0f; }

            // The same inner padding is added below the content as above it.
            c.Height = y + innerPad;
        }

        /// <summary>
        /// Draws the card from LayoutCard's cached geometry, offset by r, so it must be laid out at
        /// r.width first.
        /// </summary>
        private static void DrawCard(PanelCard c, Rect r)
        {
            Fill(r, _texCard);
            // A side bar marks the card: grey when it has no effect, gold when changed from its default.
            bool changed = c.Changed;
            // The grey no-effect bar takes priority over the gold changed bar.
            Texture2D bar = c.Dim ? _texGrey : changed ? _texGold : null;
            if (bar != null) Fill(new Rect(r.x, r.y, 4f * _scale, r.height), bar);
            Color prevColor = GUI.color;
            // A dimmed card is drawn at 60% of the current alpha; for example, 1.0 becomes 0.6.
            if (c.Dim) GUI.color = new Color(prevColor.r, prevColor.g, prevColor.b, prevColor.a * 0.6f);

            const float side = 14f;
            float pad = side * _scale;
            float cw = ControlWidth(c);
            // This must equal the textW in LayoutCard, or the measured heights would not fit the
            // drawn text.
            float textW = r.width - pad * 2f - cw - 18f * _scale - CardIconSpace(c);
            float lx = r.x + pad;

            float contentX = lx;
            if (c.Icon != null)
            {
                Sprite img = null;
                // If the icon delegate throws, a null sprite is passed to Thumb.
                try { img = c.Icon(); } catch { }
                float iconSize = CardIconSize();
                Thumb(new Rect(lx, r.y + pad, iconSize, iconSize), img);
                contentX = lx + CardIconSpace(c);
            }
            Label(new Rect(contentX, r.y + pad, textW, c.NameH), c.NameCache, _sName);
            Label(new Rect(contentX, r.y + pad + c.NameH + 1f * _scale, textW, 16f * _scale), c.KeyCache, _sKey);
            Label(new Rect(contentX, r.y + c.DescY, textW, c.DescH), c.DescCache, _sDesc);

            // The control is right-aligned at the card's top padding, with the same height that
            // layout reserved.
            Rect control = new Rect(r.xMax - pad - cw, r.y + pad, cw, ControlHeight(c));
            // A card locked by another setting has its control and reset button disabled. The
            // previous enabled state comes back after the meta row.
            bool lockedByOther = c.LockWhenDim != null && c.LockWhenDim();
            bool wasEnabled = GUI.enabled;
            if (lockedByOther) GUI.enabled = false;
            DrawControl(c, control);
            if (c.Setting != null)
            {
                float smallW = SmallButtonWidth();
                float smallH = 22f * _scale;
                float smallY = r.y + c.MetaY;
                // Reset is only available while the card differs from its default.
                Rect buttonRect = new Rect(r.xMax - pad - smallW, smallY, smallW, smallH);
                if (Button(buttonRect, Translation.T("to_default"), ButtonKind.Plain, changed))
                {
                    FieldText.Remove(c);                           // stale typed text must not snap the value back afterwards
                    GUIUtility.keyboardControl = 0;
                    // Colour cards reset through CommitColor with the combined default colour, and
                    // other cards commit their setting's default.
                    if (c.Kind == CardKind.Color && c.Rgb != null) CommitColor(c, DefaultColor(c));
                    else Commit(c.Setting, c.Setting.Default);
                }
                float metaW = r.width - pad * 2f - smallW - 16f * _scale;
                // The meta text fills the row to the left of the reset button.
                Label(new Rect(lx, smallY + 3f * _scale, metaW, c.MetaH), c.MetaCache, _sMeta);
            }
            GUI.enabled = wasEnabled;
            if (c.ExampleCache != null)
                Label(new Rect(lx, r.y + c.ExampleY, r.width - pad * 2f, c.ExampleH), c.ExampleCache, _sExample);
            // The colour is restored before the note, so the note stays at full opacity on a
            // dimmed card.
            GUI.color = prevColor;
            if (c.NoteDraw != null)
                Label(new Rect(lx, r.y + c.NoteY, r.width - pad * 2f, c.NoteH), c.NoteDraw, _sNote);
        }

        private static float CardIconSize()
        {
            // A fixed 56 scaled px square; CardIconSpace adds a 12 px gap to it.
            return 56f * _scale;
        }

        /// <summary>Icon zone width a setting card reserves on its left (0 = pure text zone, the card's geometry unchanged).</summary>
        private static float CardIconSpace(PanelCard c)
        {
            if (c.Icon == null) return 0f;
            return CardIconSize() + 12f * _scale;
        }

        private static void DrawControl(PanelCard c, Rect control)
        {
            switch (c.Kind)
            {
                case CardKind.Toggle:
                {
                    // The toggle shows the current value, and a click commits its inverse.
                    bool on = ShownBool(c.Setting);
                    if (Button(new Rect(control.xMax - 100f * _scale, control.y, 100f * _scale, 30f * _scale),
                        on ? Translation.T("on") : Translation.T("off"), on ? 2 : 3, true))
                        Commit(c.Setting, !on);
                    break;
                }
                case CardKind.Key:
                {
                    // Clicking the key button starts capture for this card. A second click while
                    // waiting cancels it, after committing any focused field.
                    bool waiting = _capture == c;
                    string text = waiting ? Translation.T("key_waiting") : Cfg.Format(c.Setting, c.Setting.Effective);
                    if (Button(new Rect(control.x, control.y, control.width, 30f * _scale), text, waiting ? 1 : 0, true))
                    {
                        if (_focused != null) CommitField(_focused);
                        GUIUtility.keyboardControl = 0;
                        _capture = waiting ? null : c;
                    }
                    break;
                }
                case CardKind.Number:
                    DrawNumber(c, control);
                    break;
                case CardKind.Color:
                    DrawColor(c, control);
                    break;
                case CardKind.Text:
                    DrawText(c, control);
                    break;
                case CardKind.Action:
                    // The action button is disabled in read-only mode. An exception from the
                    // action is logged as a warning, not thrown.
                    if (c.OnAction != null
                        && Button(new Rect(control.x, control.y, control.width, 30f * _scale),
                            c.ButtonText != null ? c.ButtonText() : "", 0, !ReadOnly))
                    {
                        try { c.OnAction(0); }
                        catch (Exception ex) { Plugin.Warn("Panel button: " + ex.Message); }
                    }
                    break;
            }
        }
    }
}
