/*
 * Draws a modal picker over the config panel and builds and draws the performance section. A
 * picker mode either commits one prefab and closes (modes 1 and 2) or edits the shared lists
 * _pickNames and _pickAmounts until Apply (modes 3 to 5). The picker rebuilds its filtered match
 * list only when _pickDirty is set or the search text changes. The performance part builds its
 * pages once into PerfPages, wiring NoEffect predicates that read settings live. The general page,
 * player switch and game-page helpers cache translated texts and widths behind version numbers,
 * and setting a version to -1 forces a rebuild on the next call.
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
        /// When ObjectDB is loaded but holds no prefab of this name, the row shows the unknown-name
        /// text with the raw name; before ObjectDB exists every name goes through ItemTitle.
        /// </summary>
        private static string RecipeRowName(string name)
        {
            if (ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(name) == null)
                return Translation.T("us_unknown_name", new object[] { name });
            return ItemTitle(name);
        }

        /// <summary>
        /// Draws the open picker for _pickCard and handles its input in the same pass; it returns
        /// early after any commit so nothing more is drawn for a closed picker.
        /// </summary>
        private static void DrawPicker(Rect panel)
        {
            PanelCard card = _pickCard;
            if (card == null)
                return;
            Event ev = Event.current;
            float s = _scale;
            int pick = card.Pick;
            // Only the multi modes get an Apply button; modes 1 and 2 commit as soon as a row is
            // chosen.
            bool multi = pick == 3 || pick == 4 || pick == 5;

            if (_texPickDim == null)
                _texPickDim = Solid(new Color(0f, 0f, 0f, 0.66f));
            Fill(panel, _texPickDim);

            // The box is capped at 800 by 740 scaled units and keeps a 20-unit margin on each
            // side; at scale 1 in a 1000-wide panel it is 800 wide and starts 100 in.
            float boxW = Mathf.Min(800f * s, panel.width - 40f * s);
            float boxH = Mathf.Min(740f * s, panel.height - 40f * s);
            Rect box = new Rect(panel.x + (panel.width - boxW) * 0.5f, panel.y + (panel.height - boxH) * 0.5f, boxW, boxH);
            Fill(box, _texBg);
            Frame(box, Mathf.Max(1f, 2f * s), _texGold);

            float pad = 18f * s;
            float x = box.x + pad;
            float width = box.width - pad * 2f;
            float y = box.y + pad;
            float footH = 38f * s;
            float footY = box.yMax - pad - footH;
            // The result list must end 10 units above the footer buttons.
            float listBottom = footY - 10f * s;

            Label(new Rect(x, y, width, 28f * s), Translation.T(card.NameKey), _sName);
            y += 30f * s;

            string helpKey;
            // Mode 4 has no case of its own, so it and any other unlisted value use the spawner
            // help text.
            switch (pick)
            {
                case 1: helpKey = "pk_help_item"; break;
                case 2: helpKey = "pk_help_station"; break;
                case 3: helpKey = "pk_help_recipe"; break;
                case 5: helpKey = "pk_help_items"; break;
                default: helpKey = "pk_help_spawners"; break;
            }
            string help = Translation.T(helpKey);
            float helpH = HeightOf(help, _sDesc, width);
            Label(new Rect(x, y, width, helpH), help, _sDesc);
            y += helpH + 10f * s;

            // Recipe mode first lists the current entries, each with an icon, name and amount
            // controls.
            if (pick == 3)
            {
                Label(new Rect(x, y, width, 22f * s), Translation.T("pk_recipe_now"), _sName);
                y += 26f * s;
                float rowH = 36f * s;
                if (_pickNames.Count == 0)
                {
                    Label(new Rect(x, y, width, 22f * s), Translation.T("pk_recipe_none"), _sMeta);
                    y += 28f * s;
                }
                // Removal waits until the loop ends so the lists are not shortened while they are
                // still being indexed.
                int remove = -1;
                for (int i = 0; i < _pickNames.Count; i++)
                {
                    Rect row = new Rect(x, y, width, rowH);
                    Fill(row, _texCard);
                    Frame(row, 1f, _texLine);
                    Thumb(new Rect(row.x + 3f * s, row.y + 3f * s, rowH - 6f * s, rowH - 6f * s), FoodIcon(_pickNames[i]));

                    // Buttons are laid out from the right edge leftward: remove, +10, +1, amount,
                    // -1, -10; the name gets what is left, at least 40 units.
                    float btnY = row.y + 4f * s;
                    float btnH = rowH - 8f * s;
                    float right = row.xMax - 4f * s;
                    Rect removeRect = new Rect(right - 36f * s, btnY, 36f * s, btnH);
                    right = removeRect.x - 12f * s;
                    Rect plus10 = new Rect(right - 48f * s, btnY, 48f * s, btnH);
                    right = plus10.x - 4f * s;
                    Rect plus1 = new Rect(right - 36f * s, btnY, 36f * s, btnH);
                    right = plus1.x - 4f * s;
                    Rect amount = new Rect(right - 64f * s, btnY, 64f * s, btnH);
                    right = amount.x - 4f * s;
                    Rect minus1 = new Rect(right - 36f * s, btnY, 36f * s, btnH);
                    right = minus1.x - 4f * s;
                    Rect minus10 = new Rect(right - 48f * s, btnY, 48f * s, btnH);
                    right = minus10.x - 10f * s;

                    float nameX = row.x + rowH + 4f * s;
                    Label(new Rect(nameX, row.y + (rowH - 22f * s) * 0.5f, Mathf.Max(40f, right - nameX), 22f * s), RecipeRowName(_pickNames[i]), _sRow);
                    AmountLabel(amount, _pickAmounts[i].ToString(CultureInfo.InvariantCulture));

                    // Amounts stay within 1 to 9999, so 5 minus 10 gives 1 and 9995 plus 10 gives
                    // 9999.
                    if (Button(minus10, "-10", ButtonKind.Plain, true))
                        _pickAmounts[i] = Mathf.Clamp(_pickAmounts[i] - 10, 1, 9999);
                    if (Button(minus1, "-", ButtonKind.Plain, true))
                        _pickAmounts[i] = Mathf.Clamp(_pickAmounts[i] - 1, 1, 9999);
                    if (Button(plus1, "+", ButtonKind.Plain, true))
                        _pickAmounts[i] = Mathf.Clamp(_pickAmounts[i] + 1, 1, 9999);
                    if (Button(plus10, "+10", ButtonKind.Plain, true))
                        _pickAmounts[i] = Mathf.Clamp(_pickAmounts[i] + 10, 1, 9999);
                    if (Button(removeRect, "x", ButtonKind.Danger, true))
                        remove = i;
                    y += rowH + 3f * s;
                }
                // _pickNames and _pickAmounts are parallel lists, so both lose the same index;
                // _pickDirty makes the match list rebuild.
                if (remove >= 0)
                {
                    _pickNames.RemoveAt(remove);
                    _pickAmounts.RemoveAt(remove);
                    _pickDirty = true;
                }
                y += 8f * s;
            }

            // Enter changes nothing unless the search box is the focused control.
            bool enter = ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter) && QolUi.FocusName() == PickSearchName;

            Rect search = new Rect(x, y, width, 36f * s);
            Fill(search, _texBox);
            Frame(search, 1f, _texLine);
            GUI.SetNextControlName(PickSearchName);
            _pickSearch = GUI.TextField(new Rect(search.x + 8f * s, search.y + 6f * s, search.width - 16f * s, search.height - 10f * s), _pickSearch ?? "", MgPlayers, _sField);
            // A focus request keeps calling FocusControl on each pass until the field reports
            // focus, then clears itself.
            if (_pickFocus)
            {
                if (QolUi.FocusName() == PickSearchName)
                    _pickFocus = false;
                else
                    GUI.FocusControl(PickSearchName);
            }
            // The placeholder shows only when the field is empty and unfocused, so it never covers
            // the caret.
            if (string.IsNullOrEmpty(_pickSearch) && QolUi.FocusName() != PickSearchName)
                Label(new Rect(search.x + 10f * s, search.y + 7f * s, search.width - 20f * s, 22f * s), Translation.T("pk_search"), _sMeta);
            y += 36f * s + 6f * s;

            // _pickBuiltFor holds the search text the match list was last built for.
            if (_pickDirty || !string.Equals(_pickBuiltFor, _pickSearch ?? "", StringComparison.Ordinal))
            {
                bool searchChanged = !string.Equals(_pickBuiltFor, _pickSearch ?? "", StringComparison.Ordinal);
                PickRebuild(pick == 3);
                // Scroll resets only on a new search, so editing the recipe list keeps the list
                // position.
                if (searchChanged)
                    _pickList.Scroll = 0f;
            }

            Label(new Rect(x, y, width, 20f * s), Translation.T("pk_results", new object[] { _pickMatch.Count }), _sMeta);
            y += 24f * s;

            // The station picker offers an empty choice, drawn highlighted when the current value
            // is empty, which commits an empty string.
            if (pick == 2)
            {
                if (Button(new Rect(x, y, width, 34f * s), Translation.T("pk_none_station"), _pickCurrent.Length == 0 ? 2 : 0, true))
                {
                    Commit(card.Setting, "");
                    ClosePicker();
                    return;
                }
                y += 38f * s;
            }

            int chosen = -1;
            if (_pickMatch.Count == 0)
            {
                Label(new Rect(x, y, width, 22f * s), Translation.T("pk_no_match"), _sMeta);
            }
            else
            {
                float listRowH = 36f * s;
                // At least three rows are shown even when space is short; with 200 units left at
                // scale 1, (200 - 8) / 36 floors to 5 rows.
                float rows = Mathf.Max(3f, Mathf.Floor((listBottom - y - 8f * s) / listRowH));
                float listHeight;
                chosen = DrawRows(new Rect(x, y, width, 0f), true, _pickMatch.Count, rows, PickLabelAt, PickSelectedAt, PickIconAt, _pickList, out listHeight);
                _innerListNow = Rect.zero;
            }
            // Enter with no row clicked takes the first match.
            if (enter && chosen < 0 && _pickMatch.Count > 0)
                chosen = 0;

            if (chosen >= 0 && chosen < _pickMatch.Count)
            {
                // _pickMatch holds indexes into _pickPool, not prefabs.
                string prefab = _pickPool[_pickMatch[chosen]].Prefab;
                if (pick == 1 || pick == 2)
                {
                    Commit(card.Setting, prefab);
                    ClosePicker();
                    return;
                }
                if (pick == 3)
                {
                    // The recipe holds at most 8 distinct prefabs; a duplicate or a pick when full
                    // is ignored, and a new entry starts at amount 1.
                    if (_pickNames.Count < 8 && !_pickNames.Contains(prefab))
                    {
                        _pickNames.Add(prefab);
                        _pickAmounts.Add(1);
                        _pickDirty = true;
                    }
                }
                else
                {
                    // Modes 4 and 5 toggle membership: choosing a listed prefab removes it,
                    // choosing an unlisted one adds it.
                    int index = _pickNames.IndexOf(prefab);
                    if (index >= 0)
                    {
                        _pickNames.RemoveAt(index);
                        _pickAmounts.RemoveAt(index);
                    }
                    else
                    {
                        _pickNames.Add(prefab);
                        _pickAmounts.Add(1);
                    }
                }
                // Consuming the Enter event keeps it from acting again on this frame.
                if (enter)
                    ev.Use();
            }

            Rect close = new Rect(box.xMax - pad - 150f * s, footY, 150f * s, footH);
            if (multi)
            {
                Rect apply = new Rect(close.x - 10f * s - 170f * s, footY, 170f * s, footH);
                if (Button(apply, Translation.T("pk_apply"), ButtonKind.Gold, true))
                {
                    // Apply joins the current lists into one value for the card's setting before
                    // closing.
                    Commit(card.Setting, PickJoin(pick));
                    ClosePicker();
                    return;
                }
                // Shows the limit note once the recipe holds 8 entries.
                if (pick == 3 && _pickNames.Count >= 8)
                    Label(new Rect(x, footY + 8f * s, Mathf.Max(40f, apply.x - x - 10f * s), 22f * s), Translation.T("pk_recipe_full", new object[] { 8 }), _sMeta);
                if (pick == 4 || pick == 5)
                {
                    Rect clear = new Rect(x, footY, 190f * s, footH);
                    if (Button(clear, Translation.T("pk_clear"), ButtonKind.Danger, true))
                    {
                        _pickNames.Clear();
                        _pickAmounts.Clear();
                        _pickDirty = true;
                    }
                    float countX = clear.xMax + 12f * s;
                    Label(new Rect(countX, footY + 8f * s, Mathf.Max(40f, apply.x - countX - 10f * s), 22f * s), Translation.T("pk_selected", new object[] { _pickNames.Count }), _sMeta);
                }
            }
            // In multi modes this reads as cancel, since closing here skips the Commit that Apply
            // makes.
            if (Button(close, Translation.T(multi ? "pk_cancel" : "pk_close"), ButtonKind.Plain, true))
                ClosePicker();
        }

        /// <summary>
        /// Draws only on Repaint. The style is created once from _sName, then its font, size, style
        /// and colour are copied again each call so it follows later changes to _sName; centred,
        /// unwrapped and overflow-clipped so a value such as 9999 is not cut in a narrow box.
        /// </summary>
        private static void AmountLabel(Rect r, string text)
        {
            if (Event.current.type != EventType.Repaint)
                return;
            if (_sAmount == null)
            {
                _sAmount = new GUIStyle(_sName);
                _sAmount.padding = new RectOffset(0, 0, 0, 0);
                _sAmount.margin = new RectOffset(0, 0, 0, 0);
            }
            _sAmount.font = _sName.font;
            _sAmount.fontSize = _sName.fontSize;
            _sAmount.fontStyle = _sName.fontStyle;
            _sAmount.normal.textColor = _sName.normal.textColor;
            _sAmount.wordWrap = false;
            _sAmount.clipping = TextClipping.Overflow;
            _sAmount.alignment = TextAnchor.MiddleCenter;
            GUI.Label(r, text, _sAmount);
        }

        /// <summary>
        /// Keys come from the id: "pf_shadows" gives "page_pf_shadows" and "page_pf_shadows_intro".
        /// Pages are appended to PerfPages in call order.
        /// </summary>
        private static PanelPage AddPerfPage(string id, string icon, string section)
        {
            PanelPage page = new PanelPage
            {
                Id = id,
                TitleKey = "page_" + id,
                IntroKey = "page_" + id + "_intro",
                IconPrefab = icon,
                IconIsItem = true,
                SectionKey = section
            };
            PerfPages.Add(page);
            return page;
        }

        /// <summary>
        /// Runs only while PerfPages is empty, so repeated calls keep the first model. Each
        /// NoEffect is a predicate evaluated on use, so cards follow setting changes without a
        /// rebuild.
        /// </summary>
        private static void BuildPerfModel()
        {
            if (PerfPages.Count > 0)
                return;
            // Reads the master switch at call time, not once here.
            Func<bool> off = () => !ShownBool(Cfg.PfOn);

            PanelPage general = AddPerfPage("pf_general", "GreydwarfEye", "side_perf");
            general.Custom = PfGeneralPage;
            Toggle(general, Cfg.PfOn);

            PanelPage shadows = AddPerfPage("pf_shadows", "Obsidian", null);
            Number(shadows, Cfg.PfSunShadow).ZeroKey = "pf_zero_game";
            Toggle(shadows, Cfg.PfSmallShadows);
            Number(shadows, Cfg.PfNatureShadow).ZeroKey = "pf_zero_game";
            Number(shadows, Cfg.PfBuildShadow).ZeroKey = "pf_zero_game";
            Number(shadows, Cfg.PfFireShadow).ZeroKey = "pf_zero_game";
            StoneChoice(shadows, Cfg.PfCascades, new string[] { "pf_cascades_0", "pf_cascades_1", "pf_cascades_2" }, null);
            Number(shadows, Cfg.PfLightDist);
            Number(shadows, Cfg.PfFlicker).ZeroKey = "df_zero_off";
            // Every card on the shadows page depends on the master switch.
            foreach (PanelCard card in shadows.Cards)
                card.NoEffect = off;

            PanelPage detail = AddPerfPage("pf_detail", "PineCone", null);
            Toggle(detail, Cfg.PfAutoLod);
            // The LOD cards also depend on the auto-LOD toggle.
            Func<bool> lodOff = () => off() || !ShownBool(Cfg.PfAutoLod);
            Number(detail, Cfg.PfLodTarget).ZeroKey = "pf_zero_auto";
            Number(detail, Cfg.PfLodMin);
            Number(detail, Cfg.PfGrassDist);
            Number(detail, Cfg.PfGrassDens);
            Number(detail, Cfg.PfAnimDist).ZeroKey = "df_zero_off";
            Number(detail, Cfg.PfSmallDraw).ZeroKey = "pf_zero_game";
            StoneChoice(detail, Cfg.PfTextures, new string[] { "pf_textures_0", "pf_textures_1", "pf_textures_2", "pf_textures_3" }, null);
            Toggle(detail, Cfg.PfReflections);
            foreach (PanelCard card in detail.Cards)
                card.NoEffect = off;
            // Indexes follow the add order above: 0 is the auto-LOD toggle, 1 and 2 are the LOD
            // target and minimum. These overrides must come after the loop, or the loop would
            // replace them.
            detail.Cards[1].NoEffect = lodOff;
            detail.Cards[2].NoEffect = lodOff;

            PanelPage effects = AddPerfPage("pf_effects", "Ectoplasm", null);
            Number(effects, Cfg.PfFireFx);
            Number(effects, Cfg.PfWeatherFx);
            Toggle(effects, Cfg.PfWeatherNoCollide);
            Toggle(effects, Cfg.PfSmoke);
            Toggle(effects, Cfg.PfDustC);
            Toggle(effects, Cfg.PfDustP);
            Toggle(effects, Cfg.PfDustFx);
            Toggle(effects, Cfg.PfNoDamageText);
            Toggle(effects, Cfg.PfMinimapLight);
            Toggle(effects, Cfg.PfMemClean);
            Toggle(effects, Cfg.PfMistSize);
            Toggle(effects, Cfg.PfHideSail);
            Toggle(effects, Cfg.PfVoyageClean);
            PanelCard voyageKm = Number(effects, Cfg.PfVoyageKm);
            Number(effects, Cfg.PfVoices).ZeroKey = "pf_zero_game";
            Toggle(effects, Cfg.PfFarSounds);
            Number(effects, Cfg.PfStaticCheck).ZeroKey = "pf_zero_game";
            Number(effects, Cfg.PfFloatStep).ZeroKey = "pf_zero_game";
            Toggle(effects, Cfg.PfLightInv);
            foreach (PanelCard card in effects.Cards)
                card.NoEffect = off;
            // Set after the loop for the same reason; the distance only matters while the voyage
            // cleanup is on.
            voyageKm.NoEffect = () => off() || !ShownBool(Cfg.PfVoyageClean);

            // No NoEffect is set on this page, so its cards stay active whatever the master switch
            // says.
            PanelPage play = AddPerfPage("pf_play", "YagluthDrop", null);
            Toggle(play, Cfg.PfStability);
            Toggle(play, Cfg.PfCamClip);
            Toggle(play, Cfg.PfLadder);
            Toggle(play, Cfg.PfSplitMax);
            Toggle(play, Cfg.PfSkipLogos);
            Toggle(play, Cfg.PfMapIconLegend);

            // The counter page depends only on its own FPS toggle, not on the master switch.
            PanelPage counter = AddPerfPage("pf_counter", "FreezeGland", null);
            Toggle(counter, Cfg.PfFps);
            Func<bool> fpsOff = () => !ShownBool(Cfg.PfFps);
            Toggle(counter, Cfg.PfFpsMs).NoEffect = fpsOff;
            Number(counter, Cfg.PfFpsSize).NoEffect = fpsOff;
            Number(counter, Cfg.PfFpsX).NoEffect = fpsOff;
            Number(counter, Cfg.PfFpsY).NoEffect = fpsOff;
            Number(counter, Cfg.PfFpsBg).NoEffect = fpsOff;
            // One colour card edits three settings; it is keyed by the red setting and carries all
            // three in Rgb.
            PanelCard fpsColor = Add(counter, Cfg.PfFpsR, CardKind.Color);
            fpsColor.Rgb = new IntSetting[] { Cfg.PfFpsR, Cfg.PfFpsG, Cfg.PfFpsB };
            fpsColor.NameKey = "pf_fps_color";
            fpsColor.HelpKey = "pf_fps_color_help";
            fpsColor.NoEffect = fpsOff;

            PanelPage pickup = AddPerfPage("pf_pickup", "LeatherScraps", null);
            Toggle(pickup, Cfg.PfPickList);
            Func<bool> pickOff = () => !ShownBool(Cfg.PfPickList);
            Number(pickup, Cfg.PfPickCorner).NoEffect = pickOff;
            Number(pickup, Cfg.PfPickSize).NoEffect = pickOff;
            Number(pickup, Cfg.PfPickSeconds).NoEffect = pickOff;
            Number(pickup, Cfg.PfPickLines).NoEffect = pickOff;
            Number(pickup, Cfg.PfPickBg).NoEffect = pickOff;
            Toggle(pickup, Cfg.PfJoinNotice);
            Toggle(pickup, Cfg.PfLeaveNotice);

            PanelCard hudColor = Add(AddPerfPage("pf_hudcolor", "Honey", null), Cfg.PfHudR, CardKind.Color);
            hudColor.Rgb = new IntSetting[] { Cfg.PfHudR, Cfg.PfHudG, Cfg.PfHudB };
            hudColor.NameKey = "pf_hud_color";
            hudColor.HelpKey = "pf_hud_color_help";

            PanelPage view = AddPerfPage("pf_view", "TrophyGreydwarf", null);
            // View cards depend on other-mod detection and the allow flags, not on the master
            // switch.
            Func<bool> viewOff = () => PlayerView.OtherModActive;
            Toggle(view, Cfg.ViewBowOn).NoEffect = () => viewOff() || !ShownBool(Cfg.ViewBowAllow);
            Func<bool> fpOff = () => viewOff() || !ShownBool(Cfg.ViewFpAllow);
            Toggle(view, Cfg.ViewFpOn).NoEffect = fpOff;
            Key(view, Cfg.ViewFpKey).NoEffect = () => fpOff() || !ShownBool(Cfg.ViewFpOn);
            Number(view, Cfg.ViewFarDist).ZeroKey = "pv_zero_vanilla";
            // Index 3 is the far-distance number, after the bow toggle, first-person toggle and
            // key card.
            view.Cards[3].NoEffect = () => !ShownBool(Cfg.ViewFarAllow);

            // These two pages have custom drawers and no cards.
            AddPerfPage("pf_game", "AmberPearl", null).Custom = PfGamePage;
            AddPerfPage("pf_screen", "YmirRemains", null).Custom = PfScreenPage;
        }

        /// <summary>
        /// Fills page icons lazily; a page whose lookup gave null is tried again on the next call,
        /// and pages without a prefab are skipped.
        /// </summary>
        private static void ResolvePerfPages()
        {
            foreach (PanelPage page in PerfPages)
            {
                if (page.Icon == null && !string.IsNullOrEmpty(page.IconPrefab))
                    page.Icon = GameAccess.ItemIcon(page.IconPrefab);
            }
        }

        /// <summary>
        /// The button ends at r.x and extends left. Its text and width are cached under a key
        /// mixing the translation version and scale: version 3 at scale 1.25 gives 3 * 97 + 125 =
        /// 416.
        /// </summary>
        private static void DrawPlayerSwitch(Rect r)
        {
            int version = Translation.Version * 97 + Mathf.RoundToInt(_scale * 100f);
            if (_switchVersion != version || _switchText == null)
            {
                _switchVersion = version;
                _switchText = Translation.T("pf_switch");
                _switchW = Mathf.Max(170f * _scale, Measure(_switchText, _sBtnText).x + 34f * _scale);
            }
            if (!Button(new Rect(r.x - _switchW, r.y, _switchW, r.height), _switchText, _player ? 2 : 0, true))
                return;
            // A field being edited is committed before FieldText is cleared below, so typed input
            // is kept.
            if (_focused != null)
                CommitField(_focused);
            // Switching mode restarts navigation at page 0, shows home only when leaving player
            // mode, and drops scroll, key capture, picker, search, cached field texts and keyboard
            // focus.
            _player = !_player;
            _playerChosen = true;
            _pageIndex = 0;
            _home = !_player;
            _scroll = 0f;
            _capture = null;
            ClosePicker();
            ResetSearch();
            FieldText.Clear();
            GUIUtility.keyboardControl = 0;
            _localVersion++;
        }

        /// <summary>
        /// The cache key packs layout version and both portal flags: LayoutVersion 5 with only
        /// PlayerOn gives 5 * 7 + 1 = 36. A key of -1 never matches and forces a rebuild.
        /// </summary>
        private static void PerfTexts()
        {
            int version = LayoutVersion * 7 + (PortalPhoto.PlayerOn ? 1 : 0) + (PortalPhoto.AdminOn ? 2 : 0);
            if (version == _pfVersion && _pfCurrentText != null)
                return;
            _pfVersion = version;
            _pfCurrent = PerfProfiles.Current();
            for (int i = 0; i < 3; i++)
                PfProfileNames[i] = Translation.T("pf_prof_" + (i + 1).ToString(CultureInfo.InvariantCulture));

            // A profile of 0 means none, a negative one custom, and 1 to 3 index the profile
            // names; a set profile shows as off while the master switch is off.
            string current = _pfCurrent == 0 ? Translation.T("pf_prof_none")
                : _pfCurrent < 0 ? Translation.T("pf_prof_custom")
                : PfProfileNames[_pfCurrent - 1];
            if (_pfCurrent != 0 && !ShownBool(Cfg.PfOn))
                current = Translation.T("pf_prof_off");
            _pfCurrentText = Translation.T("pf_prof_now", new object[] { current });
            // Forces the FPS line and the button widths to be rebuilt on the next draw, since
            // their texts may have changed.
            _pfFpsSample = -1;
            _pfPortalText = Translation.T(PortalPhoto.PlayerOn ? "pf_portal_on" : "pf_portal_off");
            _pfPortalHelp = Translation.T(PortalPhoto.AdminOn ? "pf_portal_help" : "pf_portal_server_off");
            _pfResetHelp = Translation.T("pf_reset_help");
            _pfReset = Translation.T("pf_reset");
            _pfWScale = -1f;
            string others = PerfSystem.OtherMods();
            // Null hides the other-mods note entirely.
            _pfOthers = string.IsNullOrEmpty(others) ? null : Translation.T("pf_other_mods", new object[] { others });
        }

        /// <summary>
        /// Lays out the general page; with draw false it only measures, and both passes must
        /// advance y identically. The result is the content height plus 6 units of margin above and
        /// below.
        /// </summary>
        private static float DrawPerfGeneral(Rect r, bool draw)
        {
            PerfTexts();
            float s = _scale;
            float width = r.width;
            float y = r.y + 6f * s;

            // The FPS text is rebuilt only when PerfSystem publishes a new sample.
            if (_pfFpsSample != PerfSystem.Sample || _pfFpsText == null)
            {
                _pfFpsSample = PerfSystem.Sample;
                _pfFpsText = Translation.T("pf_fps_now", new object[] { Mathf.RoundToInt(PerfSystem.Fps), PerfSystem.FrameMs.ToString("0.0", CultureInfo.InvariantCulture) });
            }
            float fpsH = 24f * s;
            if (draw)
                Label(new Rect(r.x, y, width, fpsH), _pfFpsText, _sGold);
            y += fpsH + 4f * s;

            float currentH = HeightOf(_pfCurrentText, _sName, width);
            if (draw)
                Label(new Rect(r.x, y, width, currentH), _pfCurrentText, _sName);
            y += currentH + 8f * s;

            float gap = 10f * s;
            float btnH = 38f * s;
            // Three profile buttons share the row: at scale 1 in a 600 width each is min(220, (600
            // - 20) / 3) ≈ 193.3.
            float btnW = Mathf.Min(220f * s, (width - gap * 2f) / 3f);
            for (int i = 0; i < 3; i++)
            {
                if (draw && Button(new Rect(r.x + i * (btnW + gap), y, btnW, btnH), PfProfileNames[i], _pfCurrent == i + 1 ? 2 : 0, true))
                    ApplyPerfProfile(i + 1);
            }
            y += btnH + 14f * s;

            // Button widths are remeasured when the scale changes or after PerfTexts reset
            // _pfWScale to -1.
            if (_pfWScale != s)
            {
                _pfWScale = s;
                _pfResetW = Mathf.Max(220f * s, Measure(_pfReset, _sBtnText).x + 40f * s);
                _pfPortalW = Mathf.Max(260f * s, Mathf.Max(Measure(Translation.T("pf_portal_on"), _sBtnText).x, Measure(Translation.T("pf_portal_off"), _sBtnText).x) + 40f * s);
            }

            if (draw && Button(new Rect(r.x, y, _pfResetW, btnH), _pfReset, ButtonKind.Danger, true))
                ResetPerf();
            y += btnH + 6f * s;
            float resetHelpH = HeightOf(_pfResetHelp, _sMeta, width);
            if (draw)
                Label(new Rect(r.x, y, width, resetHelpH), _pfResetHelp, _sMeta);
            y += resetHelpH + 16f * s;

            // The portal button is enabled only when AdminOn is set and a local player exists;
            // after a toggle, -1 refreshes its label and help next call.
            if (draw && Button(new Rect(r.x, y, _pfPortalW, btnH), _pfPortalText, PortalPhoto.PlayerOn ? 2 : 0, PortalPhoto.AdminOn && Player.m_localPlayer != null))
            {
                PortalPhoto.TogglePlayer();
                _pfVersion = -1;
            }
            y += btnH + 6f * s;
            float portalHelpH = HeightOf(_pfPortalHelp, _sMeta, width);
            if (draw)
                Label(new Rect(r.x, y, width, portalHelpH), _pfPortalHelp, _sMeta);
            y += portalHelpH + 12f * s;

            if (_pfOthers != null)
            {
                float othersH = HeightOf(_pfOthers, _sGold, width);
                if (draw)
                    Label(new Rect(r.x, y, width, othersH), _pfOthers, _sGold);
                y += othersH + 10f * s;
            }
            return y - r.y + 6f * s;
        }

        /// <summary>
        /// Commits a pending field edit, then only the profile entries whose normalized value
        /// differs from the normalized effective value, in one CommitMany. The profile must be 1 to
        /// 3, as it indexes PfProfileNames.
        /// </summary>
        private static void ApplyPerfProfile(int profile)
        {
            if (_focused != null)
                CommitField(_focused);
            FieldText.Clear();
            List<KeyValuePair<Setting, object>> changes = PerfProfiles.Changes(profile);
            List<KeyValuePair<Setting, object>> differing = new List<KeyValuePair<Setting, object>>(changes.Count);
            for (int i = 0; i < changes.Count; i++)
            {
                if (!Equals(changes[i].Key.Normalize(changes[i].Key.Effective), changes[i].Key.Normalize(changes[i].Value)))
                    differing.Add(changes[i]);
            }
            if (differing.Count > 0)
                CommitMany(differing);
            PerfGame.ApplyProfile(profile);
            _pfVersion = -1;
            Toast(Translation.T("pf_prof_applied", new object[] { PfProfileNames[profile - 1] }), 1);
        }

        /// <summary>
        /// Unlike ApplyPerfProfile, every default is committed without comparing it to the current
        /// value.
        /// </summary>
        private static void ResetPerf()
        {
            if (_focused != null)
                CommitField(_focused);
            FieldText.Clear();
            List<KeyValuePair<Setting, object>> defaults = PerfProfiles.Defaults();
            if (defaults.Count > 0)
                CommitMany(defaults);
            PerfGame.Restore();
            _pfVersion = -1;
            Toast(Translation.T("pf_reset_done"), 1);
        }

        /// <summary>
        /// Refreshes at most once per second of unscaled time. The arrays are sized once from
        /// PerfGame on first call.
        /// </summary>
        private static void GameShown()
        {
            float now = Time.unscaledTime;
            if (_gameBoolOk != null && now - _gameCheckAt < 1f)
                return;
            _gameCheckAt = now;
            if (_gameBoolOk == null)
            {
                _gameBoolOk = new bool[PerfGame.Bools.Length];
                _gameIntOk = new bool[PerfGame.Ints.Length];
                _gameMin = new int[PerfGame.Ints.Length];
                _gameMax = new int[PerfGame.Ints.Length];
            }
            for (int i = 0; i < PerfGame.Bools.Length; i++)
                _gameBoolOk[i] = PerfGame.Shown(PerfGame.Bools[i]);
            for (int i = 0; i < PerfGame.Ints.Length; i++)
            {
                PerfGame.Range(PerfGame.Ints[i], out _gameMin[i], out _gameMax[i]);
                // A number setting counts only when its range is non-empty (max above min) and
                // PerfGame reports it shown.
                _gameIntOk[i] = _gameMax[i] > _gameMin[i] && PerfGame.Shown(PerfGame.Ints[i]);
            }
        }

        /// <summary>
        /// Rebuilt only when the translation version changes; each rebuild replaces the name and
        /// text arrays and resets every entry of _gameIntShown to int.MinValue.
        /// </summary>
        private static void GameTexts()
        {
            int version = Translation.Version;
            if (version == _gameVersion && _gameNote != null)
                return;
            _gameVersion = version;
            _gameNote = Translation.T("pf_game_note");
            _gameNone = Translation.T("pf_game_none");
            _gameBoolNames = new string[PerfGame.Bools.Length];
            for (int i = 0; i < PerfGame.Bools.Length; i++)
                _gameBoolNames[i] = PerfGame.Name(PerfGame.Bools[i]);
            _gameIntNames = new string[PerfGame.Ints.Length];
            for (int i = 0; i < PerfGame.Ints.Length; i++)
                _gameIntNames[i] = PerfGame.Name(PerfGame.Ints[i]);
            _gameIntText = new string[PerfGame.Ints.Length];
            _gameIntShown = new int[PerfGame.Ints.Length];
            for (int i = 0; i < _gameIntShown.Length; i++)
                _gameIntShown[i] = int.MinValue;
        }
    }
}
