/*
 * Draws a paged settings panel with Unity's immediate-mode GUI: a footer with a page reset, a link
 * button, a hint and a status line; a scrolling content area of setting cards; a home logo; and a
 * connection page. Layout runs before drawing. LayoutCard and PageHeaderHeight measure text once
 * per width and LayoutVersion and cache heights, offsets and strings on the card or page objects,
 * and DrawCard and DrawPageHeader reuse those cached values. State is shared through static
 * fields: _scale for sizes, _scroll and _contentHeight for scrolling, _dragCard/_dragValue for a
 * slider drag, _capture for key capture, and FieldText for typed number text. Value changes are
 * written through Commit, CommitMany and CommitField.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        /// <summary>
        /// Places footer items from right to left. The running `right` edge moves left past the
        /// reset button, then the link button, then the hint, and the status text gets whatever
        /// space is left on the left.
        /// </summary>
        private static void DrawFooter(Rect footer)
        {
            // A separator line at least one pixel thick, inset 2 px on each side.
            Fill(new Rect(footer.x + 2f, footer.y, footer.width - 4f, Mathf.Max(1f, _scale)), _texLine);

            float margin = 20f * _scale;
            float buttonHeight = 34f * _scale;
            float buttonY = footer.y + (footer.height - buttonHeight) * 0.5f;
            float right = footer.xMax - margin;

            // The home view has no page, so the reset button below stays disabled there.
            PanelPage page = _home ? null : View[_pageIndex];

            // The button is at least 150*scale wide, or the label width plus 30*scale padding. At
            // scale 1 with a 200 px label, the width is 230.
            float resetWidth = Mathf.Max(150f * _scale, Measure(Translation.T("page_defaults"), _sBtnText).x + 30f * _scale);
            right -= resetWidth;
            // card.Changed is set in LayoutCard, so this reflects the most recent layout of the
            // page.
            bool anyChanged = false;
            if (page != null)
            {
                foreach (PanelCard card in page.Cards)
                {
                    if (card.Changed)
                    {
                        anyChanged = true;
                        break;
                    }
                }
            }

            // Enabled only when a page is shown, one of its cards is changed, the panel is not in
            // viewer mode and no search is active.
            if (Button(new Rect(right, buttonY, resetWidth, buttonHeight), Translation.T("page_defaults"), 0, page != null && anyChanged && !_viewer && !Searching))
            {
                List<KeyValuePair<Setting, object>> pending = new List<KeyValuePair<Setting, object>>();
                if (page != null)
                {
                    foreach (PanelCard card in page.Cards)
                    {
                        // Normalized values are compared, so a value that normalizes to the
                        // default is not reset again. Cards without a Setting are skipped.
                        if (card.Setting != null && !Equals(card.Setting.Normalize(card.Setting.Effective), card.Setting.Normalize(card.Setting.Default)))
                        {
                            pending.Add(new KeyValuePair<Setting, object>(card.Setting, card.Setting.Default));
                        }
                    }
                }

                // Clearing typed number text first makes the fields show the committed defaults
                // instead of stale input.
                FieldText.Clear();
                // All resets go out in one CommitMany call rather than one Commit per card.
                CommitMany(pending);
            }

            string discordText = Translation.T("discord_button");
            float discordWidth = Mathf.Max(150f * _scale, Measure(discordText, _sBtnText).x + 30f * _scale);
            right -= discordWidth + 12f * _scale;
            // Always enabled, including in viewer mode.
            if (Button(new Rect(right, buttonY, discordWidth, buttonHeight), discordText, 0, true))
            {
                try
                {
                    // Any exception from opening the URL is swallowed, so the rest of the GUI pass
                    // still runs.
                    Application.OpenURL(DiscordUrl);
                }
                catch
                {
                }
            }

            string hintText = Translation.T("discord_hint");
            // The hint takes 35% of the space left of the link button, clamped to between
            // 120*scale and 260*scale. At scale 1 with 500 px left, the width is 175.
            float hintWidth = Mathf.Min(260f * _scale, Mathf.Max(120f * _scale, (right - footer.x) * 0.35f));
            // Capped at the footer height minus 8*scale; longer hint text gets clipped.
            float hintHeight = Mathf.Min(footer.height - 8f * _scale, HeightOf(hintText, _sHint, hintWidth));
            right -= hintWidth + 12f * _scale;
            Label(new Rect(right, footer.y + (footer.height - hintHeight) * 0.5f, hintWidth, hintHeight), hintText, _sHint);

            // The status row spans from the left margin up to the hint, inset 6*scale top and
            // bottom.
            Rect row = new Rect(footer.x + margin, footer.y + 6f * _scale, right - footer.x - margin * 2f, footer.height - 12f * _scale);
            string status;
            GUIStyle statusStyle;

            // Status priority: a toast until _toastUntil, then the key-capture prompt, then the
            // mode line. Unscaled time keeps the toast timing independent of Time.timeScale.
            if (!string.IsNullOrEmpty(_toast) && Time.unscaledTime < _toastUntil)
            {
                status = _toast;
                // Toast level 2 uses the error style, level 1 the ok style, and any other level
                // the box style.
                statusStyle = _toastLevel == 2 ? _sError : _toastLevel == 1 ? _sOk : _sBox;
            }
            else if (_capture != null)
            {
                status = Translation.T("key_press");
                statusStyle = _sGold;
            }
            else
            {
                // Viewer mode shows the view status. Otherwise the line shows whether this
                // instance is the config authority (local) or follows a server.
                status = _viewer
                    ? Translation.T("status_view")
                    : ConfigSync.IsAuthority
                        ? Translation.T("status_live_local")
                        : Translation.T("status_live_server");
                statusStyle = _sMeta;
            }

            float statusHeight = HeightOf(status, statusStyle, row.width);
            // The label is centred vertically. Max(0) keeps text taller than the row starting at
            // the row top rather than above it.
            Label(new Rect(row.x, row.y + Mathf.Max(0f, (row.height - statusHeight) * 0.5f), row.width, statusHeight), status, statusStyle);
        }

        /// <summary>
        /// Search results and the home view take over the whole area. Otherwise the page is laid
        /// out, scrolled, clipped to `view` and drawn card by card.
        /// </summary>
        private static void DrawContent(Rect view)
        {
            if (Searching)
            {
                DrawSearchResults(view);
                return;
            }

            if (_home)
            {
                // Zeroing scroll state while home is shown means the next page opens at the top,
                // and no scrollbar range is left over.
                _contentHeight = 0f;
                _scroll = 0f;
                DrawHome(view);
                return;
            }

            PanelPage page = View[_pageIndex];

            float scrollBarWidth = 8f * _scale;
            // Keeps room for the scrollbar plus an 8*scale gap.
            float contentWidth = view.width - scrollBarWidth - 8f * _scale;

            float headerHeight = PageHeaderHeight(page, contentWidth);
            float spacing = 10f * _scale;

            float heightAll = headerHeight;
            // Every card is laid out each pass. LayoutCard returns at once when its cache still
            // matches the width and LayoutVersion.
            foreach (PanelCard card in page.Cards)
            {
                LayoutCard(card, contentWidth);
                heightAll += card.Height + spacing;
            }

            float customHeight = CustomHeight(page, contentWidth);
            heightAll += customHeight;

            // Total content height plus 10*scale bottom padding. ScrollBar reads it to size the
            // thumb.
            _contentHeight = heightAll + 10f * _scale;

            // Zero when the content fits, which also hides the scrollbar.
            float maxScroll = Mathf.Max(0f, _contentHeight - view.height);

            // Runs before wheel input and the clamp below, with the same header height and spacing
            // used for drawing.
            ScrollToSearchedCard(page, headerHeight, spacing, maxScroll);

            Event current = Event.current;

            // The nested-list rect comes from the previous pass and is cleared here, so it must be
            // set again this pass to keep blocking the wheel.
            Rect innerListNow = _innerListNow;
            _innerListNow = Rect.zero;

            // Records the view's top-left corner, which BeginGroup below turns into the local
            // origin.
            _viewOrigin = view.position;

            // Read the wheel only where the pointer is, and only where nothing nested
            // has the wheel itself.
            if (current.type == EventType.ScrollWheel && view.Contains(current.mousePosition) && !innerListNow.Contains(current.mousePosition))
            {
                // 24 px per wheel unit at scale 1. For example, a delta of 3 scrolls 72 px down.
                _scroll += current.delta.y * 24f * _scale;
                // Consuming the event keeps other controls from reacting to the same wheel event.
                current.Use();
            }

            _scroll = Mathf.Clamp(_scroll, 0f, maxScroll);

            bool wasEnabled = GUI.enabled;

            // Mouse events outside the view disable widgets, so cards scrolled out of sight can't
            // take clicks. This is skipped while a control holds hotControl, so an active drag
            // still receives its drag and release events.
            if (current.isMouse && !view.Contains(current.mousePosition) && GUIUtility.hotControl == 0)
                GUI.enabled = false;

            // The group clips drawing to `view` and makes coordinates local. The finally block
            // keeps BeginGroup/EndGroup balanced and restores GUI.enabled even if drawing throws.
            GUI.BeginGroup(view);
            try
            {
                // Starting at -_scroll shifts all content up by the scroll amount.
                float y = -_scroll;

                DrawPageHeader(page, new Rect(0f, y, contentWidth, headerHeight));
                y += headerHeight;

                // The header keeps the incoming enabled state. Only the cards are disabled in
                // viewer mode, and the state is restored before the custom section.
                bool widgetUsable = GUI.enabled;
                if (_viewer)
                    GUI.enabled = false;

                foreach (PanelCard card in page.Cards)
                {
                    Rect cardR = new Rect(0f, y, contentWidth, card.Height);
                    DrawCard(card, cardR);
                    FlashIfSearched(card, cardR);
                    y += card.Height + spacing;
                }

                GUI.enabled = widgetUsable;

                // Custom 0 means no custom section. Its height was already added to _contentHeight
                // above.
                if (page.Custom != 0)
                    DrawCustom(page, new Rect(0f, y, contentWidth, customHeight));
            }
            finally
            {
                GUI.EndGroup();
                GUI.enabled = wasEnabled;
            }

            // Drawn after the group closes, in outer coordinates along the view's right edge.
            ScrollBar(view, scrollBarWidth, maxScroll);
        }

        /// <summary>
        /// The logo is loaded lazily, only once. _homeLogoTried stops a failed or missing load from
        /// retrying every frame.
        /// </summary>
        private static void DrawHome(Rect view)
        {
            if (_homeLogo == null && !_homeLogoTried)
            {
                _homeLogoTried = true;
                try
                {
                    // A null plugin folder is combined with "", which gives a relative path.
                    string logoPath = System.IO.Path.Combine(ModPaths.PluginFolder ?? "", "logo.png");
                    _homeLogo = IntegrationHub.LoadIcon(logoPath, true);
                    if (_homeLogo != null)
                    {
                        // Trilinear filtering, mipmaps and a negative mip bias keep the logo sharp
                        // when it is drawn smaller than its native size.
                        _homeLogo.filterMode = FilterMode.Trilinear;
                        _homeLogo.wrapMode = TextureWrapMode.Clamp;
                        _homeLogo.anisoLevel = 8;
                        _homeLogo.mipMapBias = -0.6f;
                    }
                }
                catch
                {
                }
            }

            // Loading happens on any event, but drawing only on Repaint.
            if (Event.current.type != EventType.Repaint)
                return;

            float pad = 14f * _scale;
            Rect area = new Rect(view.x + pad, view.y + pad, view.width - pad * 2f, view.height - pad * 2f);
            // Nothing is drawn when padding leaves almost no area.
            if (area.width <= 4f || area.height <= 4f)
                return;

            if (_homeLogo != null)
            {
                // Fits the logo inside the area without ever upscaling. An 800x400 logo in a
                // 600x600 area gets sc 0.75, is drawn at 600x300 and centred.
                float sc = Mathf.Min(1f, Mathf.Min(area.width / _homeLogo.width, area.height / _homeLogo.height));
                float w = Mathf.Floor(_homeLogo.width * sc), h = Mathf.Floor(_homeLogo.height * sc);
                Rect logoR = new Rect(Mathf.Round(area.x + (area.width - w) * 0.5f), Mathf.Round(area.y + (area.height - h) * 0.5f), w, h);
                GUI.DrawTexture(logoR, _homeLogo, ScaleMode.StretchToFill, true);
                // A 1 px frame just outside the logo.
                Frame(new Rect(logoR.x - 1f, logoR.y - 1f, logoR.width + 2f, logoR.height + 2f), 1f, _texLine);
            }
            else
            {
                // Text fallback when no logo texture is available.
                Label(new Rect(area.x, area.center.y - 20f * _scale, area.width, 40f * _scale), "ULTIMATE QOL", _sGold);
            }
        }

        /// <summary>
        /// Returns the header height and also fills TitleCache, IntroCache, IntroH and BoxH, which
        /// DrawPageHeader reads, so it must run for a page before that page's header is drawn. At
        /// scale 1 with a 40 px intro and no box: 34 + 40 + 10 + 6 = 90.
        /// </summary>
        private static float PageHeaderHeight(PanelPage page, float width)
        {
            int layout = LayoutVersion;
            // Exact float comparison, so any change in width recomputes the header.
            if (page.HeaderWidth == width && page.HeaderVersion == layout)
                return page.HeaderH;

            page.HeaderWidth = width;
            page.HeaderVersion = layout;
            page.TitleCache = PageTitle(page);
            page.IntroCache = Translation.T(page.IntroKey);

            float height = 34f * _scale;
            page.IntroH = HeightOf(page.IntroCache, _sIntro, width);
            height += page.IntroH + 10f * _scale;

            if (!string.IsNullOrEmpty(page.BoxText))
            {
                // The box text is 24*scale narrower, matching the 14*scale inset and right margin
                // used in DrawPageHeader.
                page.BoxH = HeightOf(page.BoxText, _sBox, width - 24f * _scale);
                // The 22*scale covers the box's 16*scale inner padding plus a 6*scale gap below
                // it.
                height += page.BoxH + 22f * _scale;
            }

            page.HeaderH = height + 6f * _scale;
            return page.HeaderH;
        }

        /// <summary>
        /// Uses the same vertical offsets as PageHeaderHeight; changing one without the other
        /// misaligns the cards below.
        /// </summary>
        private static void DrawPageHeader(PanelPage page, Rect r)
        {
            float y = r.y;
            float iconW = 30f * _scale;
            PageIcon(new Rect(r.x, y, iconW, iconW), page);
            Label(new Rect(r.x + iconW + 10f * _scale, y, r.width - iconW, 32f * _scale), page.TitleCache, _sPageTitle);
            y += 34f * _scale;
            Label(new Rect(r.x, y, r.width, page.IntroH), page.IntroCache, _sIntro);
            y += page.IntroH + 10f * _scale;

            if (!string.IsNullOrEmpty(page.BoxText))
            {
                Rect box = new Rect(r.x, y, r.width, page.BoxH + 16f * _scale);
                Fill(box, _texBox);
                // A 4*scale gold stripe along the box's left edge.
                Fill(new Rect(box.x, box.y, 4f * _scale, box.height), _texGold);
                Label(new Rect(box.x + 14f * _scale, box.y + 8f * _scale, r.width - 24f * _scale, page.BoxH), page.BoxText, _sBox);
            }
        }

        /// <summary>
        /// LayoutCard and DrawCard both subtract this width, so text wrapping and drawing agree.
        /// Number cards and any other kind use the default.
        /// </summary>
        private static float ControlWidth(PanelCard c)
        {
            switch (c.Kind)
            {
                case CardKind.Toggle:
                    return 110f * _scale;
                case CardKind.Key:
                    return 220f * _scale;
                default:
                    return 330f * _scale;
            }
        }

        private static float ControlHeight(PanelCard c)
        {
            // Number controls are 50*scale tall to fit the 28*scale slider, a 2*scale gap and the
            // 18*scale zero badge below it.
            return c.Kind == CardKind.Number ? 50f * _scale : 32f * _scale;
        }

        private static float SmallButtonWidth()
        {
            // Recomputed when the translation version or scale changes. The negated equality also
            // treats a NaN stored scale as a mismatch.
            if (_smallWVersion != Translation.Version || !(_smallWScale == _scale))
            {
                _smallWVersion = Translation.Version;
                _smallWScale = _scale;
                _smallW = Mathf.Max(90f * _scale, Measure(Translation.T("to_default"), _sBtnText).x + 20f * _scale);
            }

            return _smallW;
        }

        private static string ZeroShort()
        {
            // Cached rich-text italic string, rebuilt on first use or after a translation change.
            if (_zeroShortVersion != Translation.Version || _zeroShort == null)
            {
                _zeroShortVersion = Translation.Version;
                _zeroShort = "<i>" + Translation.T("zero_short") + "</i>";
            }

            return _zeroShort;
        }

        /// <summary>
        /// Cards without a Setting get empty meta text. Number cards also show the range, with the
        /// unit appended only to the maximum.
        /// </summary>
        private static string MetaText(PanelCard c)
        {
            Setting s = c.Setting;
            if (s == null)
                return "";

            string text = Translation.T("meta_default", Cfg.Format(s, s.Default));
            if (c.Kind == CardKind.Number)
                text = text + "   ·   " + Translation.T("meta_range", FormatNumber(s, s.MinValue), FormatNumber(s, s.MaxValue) + UnitOf(s));

            return text;
        }

        private static string UnitOf(Setting s)
        {
            // "%" attaches directly, so 50 reads "50%". Any other unit gets a leading space, so
            // "ms" reads "50 ms". Only int and float settings carry units.
            if (s is IntSetting i && i.Unit.Length > 0)
                return i.Unit == "%" ? "%" : " " + i.Unit;
            if (s is FloatSetting f && f.Unit.Length > 0)
                return " " + f.Unit;
            return "";
        }

        /// <summary>
        /// Rebuilds a card's cached strings, flags and vertical offsets (all relative to the card's
        /// top) only when the width or LayoutVersion changes. Because Changed and Dim are refreshed
        /// only here, they are as current as the last recompute.
        /// </summary>
        private static void LayoutCard(PanelCard c, float width)
        {
            int layout = LayoutVersion;
            if (c.LayoutWidth == width && c.LayoutVersion == layout)
                return;

            c.LayoutWidth = width;
            c.LayoutVersion = layout;

            float pad = 14f * _scale;
            float controlWidth = ControlWidth(c);
            // Same text-width formula as DrawCard, so the measured wrapping matches what is drawn.
            float textWidth = width - pad * 2f - controlWidth - 18f * _scale - CardIconSpace(c);

            // A Title delegate takes precedence over the NameKey translation.
            c.NameCache = "<b>" + (c.Title != null ? c.Title() : Translation.T(c.NameKey)) + "</b>";
            c.KeyCache = c.Setting != null
                ? c.Setting.Entry.Definition.Section + "  >  " + c.Setting.Entry.Definition.Key
                : "";
            c.DescCache = Translation.T(c.HelpKey);
            c.MetaCache = MetaText(c);
            c.Dim = c.NoEffect != null && c.NoEffect();
            // Changed drives the gold bar, the per-card reset button and the footer's page reset.
            c.Changed = c.Setting != null && !Equals(c.Setting.Normalize(c.Setting.Effective), c.Setting.Normalize(c.Setting.Default));

            if (c.Kind == CardKind.Number && c.Setting != null)
            {
                // The unit is trimmed because UnitOf adds a leading space. NumText is cleared so
                // DrawNumber formats the number again.
                c.Unit = UnitOf(c.Setting).Trim();
                c.UnitW = c.Unit.Length > 0 ? Measure(c.Unit, _sSmall).x + 4f * _scale : 0f;
                c.NumText = null;
            }

            // Example at scale 1 with a 22 px name and 40 px description: y goes 14, then
            // 14+22+1+16=53, DescY=56, then y=96. The control needs 14+32=46, so y stays 96.
            float y = pad;
            c.NameH = Mathf.Max(22f * _scale, HeightOf(c.NameCache, _sName, textWidth));
            // A 1*scale gap, then a 16*scale line for the section/key text drawn by DrawCard.
            y += c.NameH + 1f * _scale + 16f * _scale;
            c.DescY = y + 3f * _scale;
            c.DescH = HeightOf(c.DescCache, _sDesc, textWidth);
            y = c.DescY + c.DescH;
            // The card grows so the control and icon always fit beside the text.
            y = Mathf.Max(y, pad + ControlHeight(c));

            if (c.Icon != null)
                y = Mathf.Max(y, pad + CardIconSize());

            if (c.Setting != null)
            {
                c.MetaY = y + 6f * _scale;
                // The meta row is at least 24*scale tall and narrowed by the small reset button
                // beside it.
                c.MetaH = Mathf.Max(24f * _scale, HeightOf(c.MetaCache, _sMeta, width - pad * 2f - SmallButtonWidth() - 16f * _scale) + 6f * _scale);
                y = c.MetaY + c.MetaH;
            }

            string ex = c.Example != null ? c.Example() : null;
            if (!string.IsNullOrEmpty(ex))
            {
                // PlainExample drops the bold translated label prefix.
                c.ExampleCache = c.PlainExample ? ex : "<b>" + Translation.T("label_example") + "</b> " + ex;
                c.ExampleY = y + 6f * _scale;
                c.ExampleH = HeightOf(c.ExampleCache, _sExample, width - pad * 2f);
                y = c.ExampleY + c.ExampleH;
            }
            else
            {
                c.ExampleCache = null;
                c.ExampleH = 0f;
            }

            string noteRaw = null;
            // The dim note takes priority over the zero note. A DimNote returning null or empty
            // falls back to note_no_effect.
            if (c.Dim)
            {
                string key = c.DimNote != null ? c.DimNote() : null;
                noteRaw = Translation.T(string.IsNullOrEmpty(key) ? "note_no_effect" : key);
            }
            else if (c.ZeroKey != null && c.Setting != null && Mathf.Approximately(NumberOf(c.Setting.Effective), 0f))
            {
                noteRaw = Translation.T(c.ZeroKey);
            }

            // NoteDraw is the italic version that gets drawn, while the height is measured from
            // the raw text.
            c.NoteDraw = noteRaw != null ? "<i>" + noteRaw + "</i>" : null;
            if (noteRaw != null)
            {
                c.NoteCache = noteRaw;
                c.NoteY = y + 6f * _scale;
                c.NoteH = HeightOf(noteRaw, _sNote, width - pad * 2f);
                y = c.NoteY + c.NoteH;
            }
            else
            {
                c.NoteCache = null;
                c.NoteH = 0f;
            }

            // The bottom padding mirrors the top padding.
            c.Height = y + pad;
        }

        /// <summary>
        /// Draws a card from LayoutCard's cached offsets, so the card must already be laid out at
        /// this width.
        /// </summary>
        private static void DrawCard(PanelCard c, Rect r)
        {
            Fill(r, _texCard);

            bool changed = c.Changed;
            // A left accent bar: grey when dimmed, gold when changed, none otherwise. Dim wins
            // over changed.
            Texture2D bar = c.Dim ? _texGrey : (changed ? _texGold : null);
            if (bar != null)
                Fill(new Rect(r.x, r.y, 4f * _scale, r.height), bar);

            // Dimmed cards fade to 60% alpha until GUI.color is restored further down. The note is
            // drawn after the restore, so it stays at full opacity.
            Color odd = GUI.color;
            if (c.Dim)
                GUI.color = new Color(odd.r, odd.g, odd.b, odd.a * 0.6f);

            float pad = 14f * _scale;
            float controlWidth = ControlWidth(c);
            float textWidth = r.width - pad * 2f - controlWidth - 18f * _scale - CardIconSpace(c);
            float textX = r.x + pad;
            float cursorX = textX;

            if (c.Icon != null)
            {
                Sprite ico = null;

                // Exceptions from the icon delegate are swallowed, and Thumb then receives null.
                try
                {
                    ico = c.Icon();
                }
                catch
                {
                }

                float iconSize = CardIconSize();
                Thumb(new Rect(textX, r.y + pad, iconSize, iconSize), ico);

                cursorX = textX + CardIconSpace(c);
            }

            // Text starts at cursorX, shifted right past the icon when the card has one.
            Label(new Rect(cursorX, r.y + pad, textWidth, c.NameH), c.NameCache, _sName);
            Label(new Rect(cursorX, r.y + pad + c.NameH + 1f * _scale, textWidth, 16f * _scale), c.KeyCache, _sKey);
            Label(new Rect(cursorX, r.y + c.DescY, textWidth, c.DescH), c.DescCache, _sDesc);

            Rect control = new Rect(r.xMax - pad - controlWidth, r.y + pad, controlWidth, ControlHeight(c));
            DrawControl(c, control);

            if (c.Setting != null)
            {
                float smallW = SmallButtonWidth();
                float smallH = 22f * _scale;
                float smallY = r.y + c.MetaY;
                // The button is enabled only when the card is marked changed.
                bool canReset = !changed;
                if (Button(new Rect(r.xMax - pad - smallW, smallY, smallW, smallH), Translation.T("to_default"), 0, !canReset))
                {
                    // Drops pending typed text and keyboard focus so the field shows the committed
                    // default.
                    FieldText.Remove(c);
                    GUIUtility.keyboardControl = 0;
                    Commit(c.Setting, c.Setting.Default);
                }

                // The meta line starts at textX, not cursorX, so it runs beneath the icon.
                Label(new Rect(textX, smallY + 3f * _scale, r.width - pad * 2f - smallW - 16f * _scale, c.MetaH), c.MetaCache, _sMeta);
            }

            if (c.ExampleCache != null)
                Label(new Rect(textX, r.y + c.ExampleY, r.width - pad * 2f, c.ExampleH), c.ExampleCache, _sExample);

            GUI.color = odd;

            if (c.NoteDraw != null)
                Label(new Rect(textX, r.y + c.NoteY, r.width - pad * 2f, c.NoteH), c.NoteDraw, _sNote);
        }

        private static float CardIconSize()
        {
            return 56f * _scale;
        }

        private static float CardIconSpace(PanelCard c)
        {
            // Icon size plus a 12*scale gap, or nothing without an icon.
            return c.Icon != null ? CardIconSize() + 12f * _scale : 0f;
        }

        private static void DrawControl(PanelCard c, Rect control)
        {
            switch (c.Kind)
            {
                case CardKind.Toggle:
                    {
                        // A click commits the inverse of the currently shown value. Styles 2 and 3
                        // mark on and off.
                        bool value = (bool)ShownBool(c.Setting);
                        if (Button(new Rect(control.xMax - 100f * _scale, control.y, 100f * _scale, 30f * _scale),
                                value ? Translation.T("on") : Translation.T("off"), value ? 2 : 3, true))
                        {
                            Commit(c.Setting, !value);
                        }

                        break;
                    }
                case CardKind.Key:
                    {
                        // Clicking the capturing card cancels capture; clicking another card moves
                        // capture to it. A focused number field is committed first so its typed
                        // text isn't lost.
                        bool capture = _capture == c;
                        string text = capture ? Translation.T("key_waiting") : Cfg.Format(c.Setting, c.Setting.Effective);
                        if (Button(new Rect(control.x, control.y, control.width, 30f * _scale), text, capture ? 1 : 0, true))
                        {
                            if (_focused != null)
                                CommitField(_focused);

                            GUIUtility.keyboardControl = 0;
                            _capture = capture ? null : c;
                        }

                        break;
                    }
                case CardKind.Number:
                    DrawNumber(c, control);
                    break;
            }
        }

        /// <summary>
        /// While this card is being dragged, the slider and field show _dragValue rather than the
        /// stored value. The setting is committed only on release.
        /// </summary>
        private static void DrawNumber(PanelCard c, Rect control)
        {
            Setting setting = c.Setting;
            bool isInt = setting is IntSetting;
            float min = setting.MinValue;
            float max = setting.MaxValue;
            float value = NumberOf(setting.Effective);

            float shownSlider = _dragCard == c ? _dragValue : value;

            string unit = c.Unit;
            float fieldW = 76f * _scale;
            float unitW = c.UnitW;
            float sliderH = 28f * _scale;

            Rect sliderR = new Rect(control.x, control.y, control.width - fieldW - unitW - 12f * _scale, sliderH);
            bool released;
            float raw = Slider(sliderR, shownSlider, min, max, out released);
            if (!Mathf.Approximately(raw, shownSlider) || released)
            {
                // Rounded to whole numbers for float settings too, then clamped. For example, 37.6
                // becomes 38.
                float rounded = Mathf.Round(raw);
                rounded = Mathf.Clamp(rounded, min, max);
                _dragCard = c;
                _dragValue = rounded;
                // Removing typed text lets the field follow the slider.
                FieldText.Remove(c);

                if (released)
                {
                    _dragCard = null;
                    // Int settings are committed as int, others as float.
                    if (isInt)
                        Commit(setting, Mathf.RoundToInt(rounded));
                    else
                        Commit(setting, rounded);
                }
            }

            Rect fieldR = new Rect(sliderR.xMax + 8f * _scale, control.y, fieldW, sliderH);
            string text;
            // Text typed by the user wins. Otherwise the cached NumText is reformatted only when
            // the shown value changes.
            if (!FieldText.TryGetValue(c, out text))
            {
                if (c.NumText == null || !(c.NumShown == shownSlider))
                {
                    c.NumShown = shownSlider;
                    c.NumText = FormatNumber(setting, shownSlider);
                }

                text = c.NumText;
            }

            GUI.SetNextControlName(c.FieldName);
            // At most 8 characters. Edited text is only stored in FieldText here; this method does
            // not commit it.
            string edited = GUI.TextField(fieldR, text, 8, _sField);
            if (!string.Equals(edited, text, StringComparison.Ordinal))
                FieldText[c] = edited;

            if (unitW > 0f)
                Label(new Rect(fieldR.xMax + 4f * _scale, control.y + 5f * _scale, unitW, sliderH), unit, _sSmall);

            // A zero badge appears under the slider when the shown value is about zero and the
            // card has a ZeroKey.
            if (Mathf.Approximately(shownSlider, 0f) && c.ZeroKey != null)
                Label(new Rect(control.x, control.y + sliderH + 2f * _scale, control.width, 18f * _scale), ZeroShort(), _sBadge);
        }

        /// <summary>
        /// A custom horizontal slider that returns the new value. MouseDown inside takes hotControl
        /// and jumps to the pointer, MouseDrag follows it while hot, and MouseUp releases and sets
        /// `released`. Example: min 0, max 100, rect x 10, width 200, pointer at x 60 gives 0.25,
        /// so 25.
        /// </summary>
        private static float Slider(Rect rect, float value, float min, float max, out bool released)
        {
            released = false;
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event current = Event.current;
            float range = max - min;

            // GetTypeForControl routes mouse events to this id while it holds hotControl, even
            // when the pointer is outside the rect.
            switch (current.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    // A zero or negative range ignores input, which also avoids a division by
                    // zero.
                    if (GUI.enabled && current.button == 0 && rect.Contains(current.mousePosition) && range > 0f)
                    {
                        GUIUtility.hotControl = id;
                        // Clearing keyboard focus pulls focus away from any text field when a drag
                        // starts.
                        GUIUtility.keyboardControl = 0;
                        value = min + Mathf.Clamp01((current.mousePosition.x - rect.x) / rect.width) * range;
                        current.Use();
                    }

                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id && range > 0f)
                    {
                        value = min + Mathf.Clamp01((current.mousePosition.x - rect.x) / rect.width) * range;
                        current.Use();
                    }

                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        released = true;
                        current.Use();
                    }

                    break;
                case EventType.Repaint:
                    {
                        // With no range, the fill and knob sit at the left end.
                        float ratio = range > 0f ? Mathf.Clamp01((value - min) / range) : 0f;
                        float trackH = Mathf.Max(3f, 6f * _scale);
                        Rect track = new Rect(rect.x, rect.y + (rect.height - trackH) * 0.5f, rect.width, trackH);
                        Color prev = GUI.color;
                        // Disabled sliders are drawn at 45% alpha.
                        if (!GUI.enabled)
                            GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * 0.45f);

                        GUI.DrawTexture(track, _texTrack);
                        GUI.DrawTexture(new Rect(track.x, track.y, track.width * ratio, track.height), _texFill);

                        float knobW = Mathf.Max(6f, 12f * _scale);
                        float knobH = rect.height * 0.75f;
                        // The knob is highlighted while dragging, or on hover when enabled.
                        bool hot = GUIUtility.hotControl == id || (GUI.enabled && rect.Contains(current.mousePosition));
                        GUI.DrawTexture(new Rect(track.x + track.width * ratio - knobW * 0.5f, rect.y + (rect.height - knobH) * 0.5f, knobW, knobH), hot ? _texKnobHot : _texKnob);
                        GUI.color = prev;
                        break;
                    }
            }

            return value;
        }

        private static void ScrollBar(Rect view, float barWidth, float maxScroll)
        {
            // No bar when the content fits.
            if (maxScroll <= 0f)
                return;

            Rect track = new Rect(view.xMax - barWidth, view.y, barWidth, view.height);
            // The thumb size is proportional to the visible fraction, at least 30*scale. With view
            // 400, content 1000, maxScroll 600 and scroll 300: thumb 160, thumbY = 240*0.5 = 120
            // below the track top.
            float thumbHeight = Mathf.Max(30f * _scale, view.height * (view.height / _contentHeight));
            float thumbY = track.y + (track.height - thumbHeight) * (_scroll / maxScroll);
            Rect thumb = new Rect(track.x, thumbY, barWidth, thumbHeight);
            Event current = Event.current;
            bool pressed = false;

            if (current.type == EventType.MouseDown && current.button == 0 && track.Contains(current.mousePosition))
            {
                _draggingBar = true;
                pressed = true;
                // Clicking the thumb keeps the grab offset; clicking the track centres the thumb
                // on the pointer.
                _thumbGrab = thumb.Contains(current.mousePosition) ? current.mousePosition.y - thumbY : thumbHeight * 0.5f;
                current.Use();
            }

            // `pressed` lets the initial click move the thumb immediately, not only on the next
            // drag event.
            if (_draggingBar && (current.type == EventType.MouseDrag || pressed))
            {
                // Max(1) avoids a division by zero when the thumb fills the track.
                float ratio = Mathf.Clamp01((current.mousePosition.y - _thumbGrab - track.y) / Mathf.Max(1f, track.height - thumbHeight));
                _scroll = ratio * maxScroll;
                current.Use();
            }

            // A mouse-up anywhere ends the drag.
            if (current.type == EventType.MouseUp)
                _draggingBar = false;

            Fill(track, _texTrack);
            Fill(thumb, _draggingBar ? _texKnobHot : _texFill);
        }

        private static void BuildConnectionPages()
        {
            // Registers the connection page with a custom section. The player-limit number is
            // dimmed while the limit toggle shows off.
            PanelPage page = AddPage("sv_connection", "page_connection", "page_connection_intro", "Crystal", true, null, null);
            page.Custom = CnPage;
            Toggle(page, Cfg.NetCapacity);
            Toggle(page, Cfg.NetCompress);
            Toggle(page, Cfg.NetMonsters);
            Toggle(page, Cfg.PlayerLimitEnabled);
            Number(page, Cfg.PlayerLimit).NoEffect = () => !(bool)ShownBool(Cfg.PlayerLimitEnabled);
        }

        private static void ResolveConnectionPage(PanelPage page)
        {
            // Sets HeaderVersion to -1 so PageHeaderHeight's cache check fails and the new box
            // text is measured, as long as LayoutVersion is not -1.
            page.BoxText = ConnectionInfo.TopText();
            page.HeaderVersion = -1;
        }

        /// <summary>
        /// Runs in two modes with the same vertical steps: measuring (draw false) or drawing. It
        /// returns the height used plus 12*scale. The player section appears for any backend other
        /// than None.
        /// </summary>
        private static float DrawConnection(Rect r, bool draw)
        {
            float y = r.y;
            ConnectionInfo.Backend back = ConnectionInfo.CurrentBackend();

            if (back != ConnectionInfo.Backend.None)
                y = DrawConnectionPlayers(r, y, draw);

            if (back == ConnectionInfo.Backend.Steamworks)
            {
                y = MgTitle(r, y, Translation.T("cn_steam_title"), draw);
                y = MgText(r, y, Translation.T("cn_steam_text"), _sIntro, draw);
            }
            else if (back == ConnectionInfo.Backend.PlayFab)
            {
                y = MgTitle(r, y, Translation.T("cn_playfab_title"), draw);
                y = MgText(r, y, Translation.T("cn_playfab_text"), _sIntro, draw);
                y = MgTitle(r, y, Translation.T("cn_reco_title"), draw);
                y = MgWarn(r, y, Translation.T("cn_reco_text") + "\n\n" + Translation.T("cn_reco_warn"), draw);
            }
            else
            {
                y = MgText(r, y + 8f * _scale, Translation.T("cn_no_session"), _sMeta, draw);
            }

            return y - r.y + 12f * _scale;
        }

        /// <summary>
        /// Only the drawing pass calls Watch(false), and the refresh button calls Watch(true). The
        /// button row height is added in both modes, so measured and drawn heights agree.
        /// </summary>
        private static float DrawConnectionPlayers(Rect r, float y, bool draw)
        {
            float s = _scale;

            if (draw)
                ConnectionStats.Watch(false);

            y = MgTitle(r, y, Translation.T("cn_players_title"), draw);

            bool fresh = ConnectionStats.IsFresh();
            CnSnapshot snap = ConnectionStats.Latest;

            float rowH = 30f * s;
            if (draw)
            {
                if (Button(new Rect(r.x, y, 150f * s, rowH), Translation.T("cn_refresh"), 0, true))
                    ConnectionStats.Watch(true);

                if (fresh)
                    Label(new Rect(r.x + 162f * s, y + 6f * s, r.width - 162f * s, 22f * s), ConnectionAgeText(snap), _sMeta);
            }

            y += rowH + 8f * s;

            // Stale or missing data shows a wait message instead of rows.
            if (!fresh)
                return MgText(r, y, Translation.T("cn_players_wait"), _sMeta, draw);

            if (snap.Players.Count == 0)
                return MgText(r, y, Translation.T("cn_players_none"), _sMeta, draw);

            // Rows are built from the snapshot before the loop walks _cnRows.
            EnsureConnectionRows(snap);
            for (int k = 0; k < _cnRows.Count; k++)
                y = DrawConnectionRow(r, y, _cnRows[k], draw);

            return MgText(r, y, Translation.T("cn_players_legend"), _sMeta, draw);
        }

        /// <summary>
        /// Each row is a fixed 66*scale tall plus a 4*scale gap, so measuring needs no drawing.
        /// Painting happens only on Repaint.
        /// </summary>
        private static float DrawConnectionRow(Rect r, float y, CnRow row, bool draw)
        {
            float s = _scale;
            float h = 66f * s;

            if (draw && Event.current.type == EventType.Repaint)
            {
                Rect box = new Rect(r.x, y, r.width, h);
                Fill(box, _texCard);
                Frame(box, 1f, _texLine);

                Fill(new Rect(box.x, box.y, 6f * s, box.height), CnTexture(row.Tex));

                float barW = Mathf.Min(200f * s, box.width * 0.30f);
                Rect trackRect = new Rect(box.xMax - barW - 14f * s, box.y + 12f * s, barW, 8f * s);
                Fill(trackRect, _texTrack);
                // The score bar fill is the Score fraction of the track. A negative Tex skips the
                // fill while the left stripe still gets CnTexture(row.Tex).
                if (row.Tex >= 0)
                    Fill(new Rect(trackRect.x, trackRect.y, trackRect.width * row.Score, trackRect.height), CnTexture(row.Tex));

                float x = box.x + 18f * s;
                // The name is capped at 45% of the row width. The tag fills the gap up to the
                // score bar, never below zero width.
                float nameW = Mathf.Min(Measure(row.Name, _sName).x + 2f, box.width * 0.45f);
                Label(new Rect(x, box.y + 4f * s, nameW, 22f * s), row.Name, _sName);
                Label(new Rect(x + nameW + 10f * s, box.y + 7f * s, Mathf.Max(0f, trackRect.x - (x + nameW + 18f * s)), 20f * s), row.Tag, _sDesc);

                Label(new Rect(x, box.y + 27f * s, box.width - 32f * s, 18f * s), row.Metrics, _sKey);
                Label(new Rect(x, box.y + 45f * s, box.width - 32f * s, 18f * s), row.Limit, _sKey);
            }

            return y + h + 4f * s;
        }
    }
}
