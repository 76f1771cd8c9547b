/*
 * Draws two performance cards and builds the quality-of-life and boss configuration pages of the
 * panel. Each draw function runs in one of two modes. With draw false it only walks the layout and
 * returns the card height. With draw true it also paints at the same positions, so measuring and
 * painting always agree. The page builders add setting cards to pages and attach delegates that
 * the panel calls later. NoEffect dims a card while a controlling value shown in the panel is off.
 * Title, Example and Icon produce text or images. Several of these delegates cache their result
 * until Translation.Version changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        // ================= Performance - Game graphics card ==================
        private static float DrawPerfGame(Rect r, bool draw)
        {
            // s is the UI scale, and every pixel size below is multiplied by it. y starts 4 scaled
            // pixels below the top, and the value returned is always y minus r.y plus a bottom
            // margin.
            GameTexts();
            float s = _scale, w = r.width, y = r.y + 4f * s;
            float nh = HeightOf(_gameNote, _sDesc, w);
            if (draw) Label(new Rect(r.x, y, w, nh), _gameNote, _sDesc);
            y += nh + 12f * s;

            // When the game settings are not available, the card shows only the note and the
            // "none" text. Its height is the note, a 12 gap, that text and a 10 margin.
            if (!PerfGame.Ready)
            {
                float h = HeightOf(_gameNone, _sMeta, w);
                if (draw) Label(new Rect(r.x, y, w, h), _gameNone, _sMeta);
                return y - r.y + h + 10f * s;
            }

            // GameShown is called before the loops that read _gameBoolOk, _gameIntOk, _gameMin,
            // _gameMax and the name arrays by the same index as PerfGame.Bools and PerfGame.Ints.
            GameShown();
            float rowH = 44f * s, gap = 6f * s, bw = 100f * s;
            for (int i = 0; i < PerfGame.Bools.Length; i++)
            {
                GraphicsSettingBool gs = PerfGame.Bools[i];
                // A row whose flag is false is skipped entirely, including the y advance, so it
                // takes no space in either mode.
                if (!_gameBoolOk[i]) continue;
                if (draw)
                {
                    Rect row = new Rect(r.x, y, w, rowH);
                    Fill(row, _texCard); Frame(row, 1f, _texLine);
                    // The label width leaves room for the button plus margins on both sides: w -
                    // bw - 40s.
                    Label(new Rect(row.x + 14f * s, row.y + (rowH - 24f * s) * 0.5f, w - bw - 40f * s, 24f * s), _gameBoolNames[i], _sName);
                    bool v = PerfGame.Get(gs);
                    // Button style 2 is used for on and 3 for off. Because of &&, Set is only
                    // called on a click, and _pfVersion is reset to -1 only when Set reports
                    // success.
                    if (Button(new Rect(row.xMax - bw - 12f * s, row.y + (rowH - 30f * s) * 0.5f, bw, 30f * s),
                            v ? Translation.T("on") : Translation.T("off"), v ? 2 : 3, true) && PerfGame.Set(gs, !v))
                        _pfVersion = -1;
                }
                // y advances outside the draw branch so that the measuring pass returns the same
                // height as the painting pass.
                y += rowH + gap;
            }
            float bw2 = 36f * s, vw = 90f * s;
            for (int i = 0; i < PerfGame.Ints.Length; i++)
            {
                GraphicsSettingInt gs = PerfGame.Ints[i];
                if (!_gameIntOk[i]) continue;
                int lo = _gameMin[i], hi = _gameMax[i];
                if (draw)
                {
                    Rect row = new Rect(r.x, y, w, rowH);
                    Fill(row, _texCard); Frame(row, 1f, _texLine);
                    // plusX is the left edge of the "<" button. It is found by stepping back from
                    // the row's right edge past a 12 margin, two step buttons and the value box.
                    float plusX = row.xMax - 12f * s - bw2 * 2f - vw;
                    Label(new Rect(row.x + 14f * s, row.y + (rowH - 24f * s) * 0.5f, plusX - row.x - 24f * s, 24f * s), _gameIntNames[i], _sName);
                    int shown = PerfGame.Get(gs);
                    // The level text is rebuilt only when the value changes or nothing is cached.
                    // It shows a 1-based position and the count. For example, with lo 0, hi 3 and
                    // shown 2 it passes 3 and 4 to pf_level. The clamp keeps the position inside 1
                    // to the count even if the game reports a value outside lo to hi.
                    if (_gameIntShown[i] != shown || _gameIntText[i] == null) { _gameIntShown[i] = shown; _gameIntText[i] = Translation.T("pf_level", Mathf.Clamp(shown, lo, hi) - lo + 1, hi - lo + 1); }
                    float cy = row.y + (rowH - 30f * s) * 0.5f;
                    // "<" is enabled only above lo and ">" only below hi, so stepping never leaves
                    // the range. Each step is one unit from the shown value.
                    if (Button(new Rect(plusX, cy, bw2, 30f * s), "<", ButtonKind.Plain, shown > lo) && PerfGame.Set(gs, shown - 1))
                        _pfVersion = -1;
                    Centered(new Rect(plusX + bw2, cy, vw, 30f * s), _gameIntText[i], _sName);
                    if (Button(new Rect(plusX + bw2 + vw, cy, bw2, 30f * s), ">", ButtonKind.Plain, shown < hi) && PerfGame.Set(gs, shown + 1))
                        _pfVersion = -1;
                }
                y += rowH + gap;
            }
            // The 6 scaled margin is added after the last row's gap.
            return y - r.y + 6f * s;
        }

        // ================= Performance - Screen cleanup card =================
        internal sealed class ScreenRow
        {
            /// <summary>
            /// Name is translated from Key, and Help from Key plus "_help".
            /// </summary>
            public string Key;
            /// <summary>
            /// When the setting is true, the feature is hidden on this client, so the row shows
            /// "on" while it is false.
            /// </summary>
            public BoolSetting Off;
            /// <summary>
            /// This is evaluated on each pass. A row is offered only while it returns true.
            /// </summary>
            public Func<bool> Server;
            public string Name, Help;
            /// <summary>
            /// HelpW of -1 forces the help height to be measured again. HelpH is the measured
            /// height for the width stored in HelpW.
            /// </summary>
            public float HelpW = -1f, HelpH;
        }

        private static ScreenRow[] ScreenRows()
        {
            // The rows are built once and then reused, so the names and help heights they cache
            // survive between frames.
            if (_screenRows != null) return _screenRows;
            _screenRows = new[]
            {
                new ScreenRow { Key = "po_status_list", Off = Cfg.PoStatusList, Server = () => Cfg.StatusList != null && Cfg.StatusList.Value },
                new ScreenRow { Key = "po_status_layout", Off = Cfg.PoStatusLayout, Server = () => Cfg.StatusRows != null && (Cfg.StatusRows.Value != 0 || Cfg.StatusScale.Value != 100 || Cfg.StatusOffsetX.Value != 0 || Cfg.StatusOffsetY.Value != 0) },
                new ScreenRow { Key = "po_clock", Off = Cfg.PoClock, Server = () => Cfg.HudShowTime.Value || Cfg.HudShowDay.Value },
                new ScreenRow { Key = "po_food", Off = Cfg.PoFood, Server = () => Cfg.FoodColors != null && Cfg.FoodColors.Value },
                new ScreenRow { Key = "po_skills", Off = Cfg.PoSkills, Server = () => Cfg.SkillBars != null && Cfg.SkillBars.Value },
                new ScreenRow { Key = "po_boss_hp", Off = Cfg.PoBossHp, Server = () => Cfg.HudBossHealth != null && Cfg.HudBossHealth.Value },
                new ScreenRow { Key = "po_enemy_hp", Off = Cfg.PoEnemyHp, Server = () => Cfg.HudEnemyHealth != null && Cfg.HudEnemyHealth.Value },
                new ScreenRow { Key = "po_volume", Off = Cfg.PoVolume, Server = () => SoundSystem.AnyServer },
                new ScreenRow { Key = "po_autoeat", Off = Cfg.PoAutoEat, Server = () => Cfg.AutoEat != null && Cfg.AutoEat.Value },
                new ScreenRow { Key = "po_comfort", Off = Cfg.PoComfort, Server = () => Cfg.ComfortHelper != null && Cfg.ComfortHelper.Value }
            };
            return _screenRows;
        }

        private static float DrawPerfScreen(Rect r, bool draw)
        {
            ScreenRow[] rows = ScreenRows();
            // When the language changes, every text is fetched again. HelpW is reset so each help
            // height is measured again for the new wording.
            if (_screenVersion != Translation.Version)
            {
                _screenVersion = Translation.Version;
                _screenNote = Translation.T("pf_screen_note");
                _screenNone = Translation.T("pf_screen_none");
                _screenReset = Translation.T("pf_screen_reset");
                _screenResetHelp = Translation.T("pf_screen_reset_help");
                foreach (ScreenRow row in rows) { row.Name = Translation.T(row.Key); row.Help = Translation.T(row.Key + "_help"); row.HelpW = -1f; }
            }
            float s = _scale, w = r.width, y = r.y + 4f * s;
            float nh = HeightOf(_screenNote, _sDesc, w);
            if (draw) Label(new Rect(r.x, y, w, nh), _screenNote, _sDesc);
            y += nh + 12f * s;

            float ww = 100f * s, pad = 14f * s;
            bool offered = false, anyOff = false;
            foreach (ScreenRow row in rows)
            {
                // Rows with no setting, or whose feature is off, are neither drawn nor counted.
                if (row.Off == null || !row.Server()) continue;
                offered = true;
                bool state = !row.Off.Value;
                // anyOff records that at least one offered feature is hidden, which enables the
                // reset button.
                if (!state) anyOff = true;
                float helpW = w - ww - pad * 3f;
                // The help height is measured again only when the available width changes, for
                // example after a resize or a scale change.
                if (row.HelpW != helpW) { row.HelpW = helpW; row.HelpH = HeightOf(row.Help, _sMeta, helpW); }
                // The card height is pad, 24 for the name, 4 of spacing, the help height and pad.
                // For example, with s 1 and help 36 tall: 14+24+4+36+14 = 92.
                float cardH = pad + 24f * s + 4f * s + row.HelpH + pad;
                if (draw)
                {
                    Rect card = new Rect(r.x, y, w, cardH);
                    Fill(card, _texCard); Frame(card, 1f, _texLine);
                    Label(new Rect(card.x + pad, card.y + pad, helpW, 24f * s), row.Name, _sName);
                    Label(new Rect(card.x + pad, card.y + pad + 28f * s, helpW, row.HelpH), row.Help, _sMeta);
                    // Clicking commits the current state to the setting. A row showing on writes
                    // true, which hides the feature, and a row showing off writes false.
                    if (Button(new Rect(card.xMax - ww - pad, card.y + pad, ww, 30f * s), state ? Translation.T("on") : Translation.T("off"), state ? 2 : 3, true))
                        Commit(row.Off, state);
                }
                y += cardH + 6f * s;
            }
            // If nothing was offered, the card shows the "none" text and no reset button, and the
            // height ends there.
            if (!offered)
            {
                float nhh = HeightOf(_screenNone, _sMeta, w);
                if (draw) Label(new Rect(r.x, y, w, nhh), _screenNone, _sMeta);
                return y - r.y + nhh + 10f * s;
            }
            y += 6f * s;
            // The button widens to fit its translated caption, never narrower than 260.
            float rw = Mathf.Max(260f * s, Measure(_screenReset, _sBtnText).x + 40f * s);
            // The button is enabled only while an offered row is hidden. On a click, every row
            // whose setting is true is collected, including rows not offered right now, and set
            // back to false together in one CommitMany call.
            if (draw && Button(new Rect(r.x, y, rw, 38f * s), _screenReset, ButtonKind.Plain, anyOff))
            {
                List<KeyValuePair<Setting, object>> all = new List<KeyValuePair<Setting, object>>();
                foreach (ScreenRow row in rows) { if (row.Off == null || !row.Off.Value) continue; all.Add(new KeyValuePair<Setting, object>(row.Off, false)); }
                // The guard skips the commit when nothing is set.
                if (all.Count > 0) CommitMany(all);
            }
            // The button height and gap are added in both modes, so the measured height includes
            // the button.
            y += 38f * s + 6f * s;
            float hh = HeightOf(_screenResetHelp, _sMeta, w);
            if (draw) Label(new Rect(r.x, y, w, hh), _screenResetHelp, _sMeta);
            return y - r.y + hh + 10f * s;
        }

        // ================= Quality of Life pages ==============================
        private static void BuildSkillRewardPages()
        {
            // One page is built per id in SrPageIds, using the icon with the same index in
            // SrIcons. Only the first page passes the sidebar key side_skillrewards.
            for (int g = 0; g < SrPageIds.Length; g++)
            {
                PanelPage page = AddPage(SrPageIds[g], "page_" + SrPageIds[g], "page_" + SrPageIds[g] + "_intro", SrIcons[g], true, null, g == 0 ? "side_skillrewards" : null);
                for (int i = 0; i < SkillRewards.All.Length; i++)
                {
                    SkillAbility a = SkillRewards.All[i];
                    // An ability lands on the page whose index equals its Group. Abilities without
                    // an On setting get no cards.
                    if (a.Group != g || a.On == null) continue;
                    // Titles go through SrTitle, so they are built once per language and not on
                    // every frame.
                    Toggle(page, a.On).Title = SrTitle(() => SkillRules.Name(a.Skill) + " · " + Translation.T(a.Key));
                    PanelCard level = Number(page, a.Level);
                    level.Title = SrTitle(() => Translation.T(a.Key) + " · " + Translation.T("sr_level"));
                    // The level and power cards, like every other card of this ability, are dimmed
                    // while its toggle as shown in the panel is off.
                    level.NoEffect = () => !ShownBool(a.On);
                    PanelCard power = Number(page, a.Power);
                    power.Title = SrTitle(() => Translation.T(a.Key) + " · " + Translation.T("sr_power"));
                    power.NoEffect = () => !ShownBool(a.On);
                    if (a == SkillRewards.Vein) { PanelCard veinKey = Key(page, Cfg.SrVeinKey); veinKey.NoEffect = () => !ShownBool(a.On); }
                    if (a == SkillRewards.Terraform) { PanelCard terraKey = Key(page, Cfg.SrTerraKey); terraKey.NoEffect = () => !ShownBool(a.On); }
                    // The net ability also gets a max-fish card, a bait price card that is not
                    // dimmed, and one picker card per recipe in Cfg.NetRecipes.
                    if (a == SkillRewards.Net)
                    {
                        PanelCard net = Number(page, Cfg.NetMaxFish); net.NoEffect = () => !ShownBool(a.On);
                        Number(page, Cfg.BaitPrice);
                        for (int q = 0; q < Cfg.NetRecipes.Length; q++)
                        {
                            TextSetting ns = Cfg.NetRecipes[q];
                            PanelCard card = PickCard(page, ns, 3); card.NoEffect = () => !ShownBool(a.On);
                            // The example renders the recipe text currently shown through
                            // RecipeLine.
                            card.PlainExample = true; card.Example = () => RecipeLine(Shown(ns) as string);
                        }
                    }
                }
            }
            // The net's own page is built once, after every group page.
            BuildNetPage();
        }

        // The fishing net's own page: the wait per biome and the chance per fish.
        private static void BuildNetPage()
        {
            PanelPage page = AddPage("sr_net", "page_sr_net", "page_sr_net_intro", "FishingBait", true, null, null);
            // This one predicate is shared by every card on the page. It reads the shown value of
            // the net toggle each time it is called.
            Func<bool> off = () => !ShownBool(SkillRewards.Net.On);
            for (int i = 0; i < FishingNet.Biomes.Length; i++)
            {
                // bi copies i because a for loop's variable is shared across iterations. Without
                // the copy, every title would read the last index.
                string biome = FishingNet.Biomes[i], token = FishingNet.BiomeTokens[i]; int bi = i;
                // Biomes without a NetTime entry get no card.
                IntSetting s; if (!Cfg.NetTime.TryGetValue(biome, out s)) continue;
                PanelCard card = Number(page, s); card.NoEffect = off;
                // The title is not cached. The wait is formatted again on each call, so it follows
                // edits to the value.
                card.Title = () => GameAccess.Localize(token) + " · " + Translation.T("sr_netb") + " (" + FishingNet.TimeText(FishingNet.WaitSeconds(bi)) + ")";
            }
            for (int i = 0; i < FishingNet.FishIds.Length; i++)
            {
                string id = FishingNet.FishIds[i];
                // Fish without a NetChance entry get no card.
                IntSetting s; if (!Cfg.NetChance.TryGetValue(id, out s)) continue;
                PanelCard card = Number(page, s); card.NoEffect = off;

                // Falls back to the id until the item resolves, then keeps the name until the language changes.
                string cached = null; int ver = -1;
                card.Title = () =>
                {
                    // A title is reused only if it was cached and the language is unchanged.
                    if (cached != null && ver == Translation.Version) return cached;
                    string name = id; bool game = false;
                    ObjectDB db = ObjectDB.instance;
                    // Either ObjectDB or the prefab can be missing, and then the title keeps the
                    // raw id.
                    GameObject prefab = db != null ? db.GetItemPrefab(id) : null;
                    ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null) { name = GameAccess.Localize(drop.m_itemData.m_shared.m_name); game = true; }
                    string shown = name + " · " + Translation.T("sr_netf");
                    // Only a name resolved from the game is cached, so the id fallback is tried
                    // again on every call until the item loads.
                    if (game) { cached = shown; ver = Translation.Version; }
                    return shown;
                };
            }
        }

        // Caches a title and builds it again when the language changes.
        private static Func<string> SrTitle(Func<string> make)
        {
            // Each returned delegate has its own cached and ver. A ver of -1 forces the first call
            // to build the title.
            string cached = null; int ver = -1;
            return () =>
            {
                if (cached == null || ver != Translation.Version) { ver = Translation.Version; cached = make(); }
                return cached;
            };
        }

        private static void BuildBuildCamPage()
        {
            PanelPage page = AddPage("qol_buildcam", "page_buildcam", "page_buildcam_intro", "Crystal", true, null, null);
            // The enable toggle itself is never dimmed. Every card after it is dimmed while the
            // shown value of the toggle is off.
            Toggle(page, Cfg.BuildCamEnabled);
            Func<bool> off = () => !ShownBool(Cfg.BuildCamEnabled);
            Toggle(page, Cfg.BuildCamRequireSanct).NoEffect = off;
            Key(page, Cfg.BuildCamKey).NoEffect = off;
            Number(page, Cfg.BuildCamRadius).NoEffect = off;
            Number(page, Cfg.BuildCamEnemyRadius).NoEffect = off;
            Number(page, Cfg.BuildCamCombatSeconds).NoEffect = off;
            Number(page, Cfg.BuildCamCooldown).NoEffect = off;
            Toggle(page, Cfg.BuildCamHideEnemies).NoEffect = off;
        }

        private static void BuildCombatPage()
        {
            PanelPage page = AddPage("qol_combat", "page_combat", "page_combat_intro", "AtgeirIron", true, null, null);
            Toggle(page, Cfg.KeepCrossbowLoaded);
            Toggle(page, Cfg.BlockStaggerReliable);
            // ZeroKey gives the card its own text for a value of 0.
            Number(page, Cfg.ParryMaxExtraMs).ZeroKey = "df_zero_off";
            Number(page, Cfg.ParryWindowMs);
            Number(page, Cfg.ParryCostPct);
            Number(page, Cfg.KnockbackPct);
            Toggle(page, Cfg.FreeSprint);
            Number(page, Cfg.StaggerResistSec).ZeroKey = "df_zero_off";
            // The resist percentage is dimmed while the shown resist seconds are 0 or less.
            Number(page, Cfg.StaggerResistPct).NoEffect = () => NumberOf(Shown(Cfg.StaggerResistSec)) <= 0f;
            // The same builder makes separate bow and crossbow pages from their ArcheryDef.
            BuildArcheryPage(Cfg.Bow, "qol_bows", "page_bows", "BowHuntsman");
            BuildArcheryPage(Cfg.Crossbow, "qol_crossbows", "page_crossbows", "CrossbowArbalest");
        }

        private static void BuildArcheryPage(ArcheryDef d, string id, string title, string icon)
        {
            // A null definition produces no page.
            if (d == null) return;
            PanelPage page = AddPage(id, title, title + "_intro", icon, true, null, null);
            ArcheryDef def = d;
            Number(page, d.Velocity);
            Number(page, d.Accuracy);
            Number(page, d.Gravity);
            Number(page, d.Speed);
            // Run, Recoil and Cancel are optional, so the two archery pages can have different
            // cards.
            if (d.Run != null) Toggle(page, d.Run);
            if (d.Recoil != null) Number(page, d.Recoil);
            Toggle(page, d.Zoom);
            // The zoom amount and key are dimmed while zoom is shown as off.
            Func<bool> zoomOff = () => !ShownBool(def.Zoom);
            Number(page, d.ZoomAmount).NoEffect = zoomOff;
            Key(page, d.ZoomKey).NoEffect = zoomOff;
            if (d.Cancel != null) { Toggle(page, d.Cancel); Key(page, d.CancelKey).NoEffect = () => !ShownBool(def.Cancel); }
            Number(page, d.Retrieve);
            Number(page, d.Sneak);
            Number(page, d.CritChance);
            // Crit damage is dimmed while crit chance is 0 or less.
            Number(page, d.CritDamage).NoEffect = () => (int)Shown(def.CritChance) <= 0;
            Toggle(page, d.Cycle);
            Key(page, d.CycleKey).NoEffect = () => !ShownBool(def.Cycle);
        }

        private static void BuildExtraPages(PanelPage adminTools)
        {
        }

        // A number card whose example names the option it stands for.
        private static PanelCard StoneChoice(PanelPage p, IntSetting s, string[] keys, Func<bool> off)
        {
            PanelCard c = Number(p, s);
            c.NoEffect = off;
            c.PlainExample = true;
            // The shown value is rounded and clamped into the key array. For example, with three
            // keys, 2.6 rounds to 3 and clamps to 2, and -1 clamps to 0.
            c.Example = () => Translation.T(keys[Mathf.Clamp(Mathf.RoundToInt(NumberOf(Shown(s))), 0, keys.Length - 1)]);
            return c;
        }

        // A text card with a picker.
        private static PanelCard PickCard(PanelPage p, Setting s, int pick)
        {
            PanelCard c = Add(p, s, CardKind.Text);
            // Pick selects which picker the text card opens. This file passes 1, 2, 3 or 4.
            c.Pick = pick;
            return c;
        }

        // A number in the current culture's format, at most one decimal.
        private static string Num(float v) { return v.ToString("0.#", CultureInfo.CurrentCulture); }

        private static void BuildStonePage()
        {
            PanelPage page = AddPage("qol_stone", "page_stone", "page_stone_intro", "Thunderstone", true, null, null);
            // Every card on the page depends on this toggle through off, including the derived
            // predicates noSpawners and the infinite checks.
            Toggle(page, Cfg.StoneEnabled);
            Func<bool> off = () => !ShownBool(Cfg.StoneEnabled);

            Toggle(page, Cfg.StoneAdminsBuild).NoEffect = off;
            StoneChoice(page, Cfg.StoneWhoUses, StoneWhoKeys, off);
            Toggle(page, Cfg.StoneAdminsIgnoreLimits).NoEffect = off;
            StoneChoice(page, Cfg.StoneArea, StoneAreaKeys, off);
            Number(page, Cfg.StonePerPlayer).NoEffect = off;
            Number(page, Cfg.StoneServerMax).NoEffect = off;
            // A value of 0 shows the us_zero_empty text. The example is only returned for values
            // above 0, and null means no example.
            PanelCard idle = Number(page, Cfg.StoneEmptyMinutes); idle.NoEffect = off; idle.ZeroKey = "us_zero_empty";
            idle.PlainExample = true; idle.Example = () => { float m = NumberOf(Shown(Cfg.StoneEmptyMinutes)); return m > 0f ? Translation.T("us_ex_empty", (object)UStone.Hours(m)) : null; };

            Func<bool> infinite = () => ShownBool(Cfg.StoneInfinite);
            PanelCard fuelItem = PickCard(page, Cfg.StoneFuelItem, 1);
            fuelItem.NoEffect = off;
            // A null shown value is treated as an empty id before the icon lookup.
            fuelItem.Icon = () => GameAccess.ItemIcon((Shown(Cfg.StoneFuelItem) as string ?? "").Trim());
            fuelItem.PlainExample = true;
            // The item is reported unknown when the id is empty, or when ObjectDB is loaded and
            // has no prefab for it. While ObjectDB is null, the name is looked up directly.
            fuelItem.Example = () => { string id = (Shown(Cfg.StoneFuelItem) as string ?? "").Trim(); return id.Length == 0 || ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(id) == null ? Translation.T("us_ex_fuel_unknown") : GameAccess.ItemName(id); };
            // How long one fuel item lasts in the stone, and how long that item feeds a spawner; the examples follow the numbers as they change.
            PanelCard per = Number(page, Cfg.StoneMinutesPerFuel); per.NoEffect = () => off() || infinite();
            per.PlainExample = true;
            // Both inputs are floored at 1 to avoid dividing by zero. Fuel per hour is 60 /
            // minutesPerFuel, and the spawner rate multiplies that by fuel. For example, 5 minutes
            // and 2 fuel give "12" and "24".
            per.Example = () => { float minutesPerFuel = Mathf.Max(1f, NumberOf(Shown(Cfg.StoneMinutesPerFuel))), fuel = Mathf.Max(1f, NumberOf(Shown(Cfg.StoneSpawnerFuel))); return Translation.T("us_ex_minutes", Num(60f / minutesPerFuel), Num(60f / minutesPerFuel * fuel)); };
            PanelCard cap = Number(page, Cfg.StoneCapacity); cap.NoEffect = () => off() || infinite();
            cap.PlainExample = true;
            // A full stone lasts capacity × minutesPerFuel minutes, and divided by fuel when
            // feeding a spawner. For example, capacity 10, 5 minutes and fuel 2 pass 50 and 25
            // minutes to UStone.Hours.
            cap.Example = () => { float minutesPerFuel = Mathf.Max(1f, NumberOf(Shown(Cfg.StoneMinutesPerFuel))), capacity = Mathf.Max(1f, NumberOf(Shown(Cfg.StoneCapacity))), fuel = Mathf.Max(1f, NumberOf(Shown(Cfg.StoneSpawnerFuel))); return Translation.T("us_ex_capacity", Num(capacity), UStone.Hours(capacity * minutesPerFuel), UStone.Hours(capacity * minutesPerFuel / fuel)); };
            Toggle(page, Cfg.StoneInfinite).NoEffect = off;
            PanelCard recipe = PickCard(page, Cfg.StoneRecipe, 3);
            recipe.NoEffect = off;
            recipe.PlainExample = true;
            recipe.Example = () => RecipeLine(Shown(Cfg.StoneRecipe) as string);
            PanelCard station = PickCard(page, Cfg.StoneStation, 2);
            station.NoEffect = off;
            // An empty station id has no icon.
            station.Icon = () => { string id = (Shown(Cfg.StoneStation) as string ?? "").Trim(); return id.Length > 0 ? GameAccess.PieceIcon(id) : null; };
            station.PlainExample = true;
            // An empty id shows the "no station" text. An id with no resolvable name shows the
            // unknown text with the id.
            station.Example = () => { string id = (Shown(Cfg.StoneStation) as string ?? "").Trim(); if (id.Length == 0) return Translation.T("us_ex_station_none"); string n = GameAccess.PieceName(id); return string.IsNullOrEmpty(n) ? Translation.T("us_unknown_name", (object)id) : n; };

            Toggle(page, Cfg.StoneNests).NoEffect = off;
            Toggle(page, Cfg.StoneFixed).NoEffect = off;
            // The spawner cards are dimmed when the feature is off or when neither nests nor fixed
            // spawners are enabled.
            Func<bool> noSpawners = () => off() || (!ShownBool(Cfg.StoneNests) && !ShownBool(Cfg.StoneFixed));
            StoneChoice(page, Cfg.StoneSpawnerFilter, StoneFilterKeys, noSpawners);
            // The spawner list only matters when the filter rounds to 1.
            PickCard(page, Cfg.StoneSpawnerList, 4).NoEffect = () => noSpawners() || Mathf.RoundToInt(NumberOf(Shown(Cfg.StoneSpawnerFilter))) != 1;

            // The spawner fuel rate is also dimmed while infinite fuel is shown as on.
            PanelCard rate = Number(page, Cfg.StoneSpawnerFuel); rate.NoEffect = () => noSpawners() || infinite();
            rate.PlainExample = true;
            rate.Example = () => { float minutesPerFuel = Mathf.Max(1f, NumberOf(Shown(Cfg.StoneMinutesPerFuel))), capacity = Mathf.Max(1f, NumberOf(Shown(Cfg.StoneCapacity))), fuel = Mathf.Max(1f, NumberOf(Shown(Cfg.StoneSpawnerFuel))); return Translation.T("us_ex_spawn_fuel", Num(60f / minutesPerFuel * fuel), UStone.Hours(capacity * minutesPerFuel / fuel)); };
            // A value of 0 shows the us_zero_max text.
            PanelCard cbest = Number(page, Cfg.StoneMaxCreatures); cbest.NoEffect = noSpawners; cbest.ZeroKey = "us_zero_max";
            Toggle(page, Cfg.StoneSpawnedHarm).NoEffect = noSpawners;
            Toggle(page, Cfg.StoneProtectDrops).NoEffect = off;

            StoneChoice(page, Cfg.StoneMapVisibility, StoneMapKeys, off);
            Number(page, Cfg.StoneShowSeconds).NoEffect = off;
            Number(page, Cfg.StoneEffectsDistance).NoEffect = off;
            // The colour card is keyed on the red setting, but Rgb lists all three channels.
            // NameKey and HelpKey give it its own name and help.
            PanelCard color = Add(page, Cfg.StoneColorR, CardKind.Color);
            color.Rgb = new[] { Cfg.StoneColorR, Cfg.StoneColorG, Cfg.StoneColorB };
            color.NameKey = "us_color";
            color.HelpKey = "us_color_help";
            color.NoEffect = off;
            Toggle(page, Cfg.StoneStatusIcon).NoEffect = off;
            Toggle(page, Cfg.StoneFlashLight).NoEffect = off;
            Number(page, Cfg.StoneBoltVolume).NoEffect = off;
            Key(page, Cfg.StoneSpawnerKey).NoEffect = off;
        }

        // The crafting list as shown on the page, the name and then the amount.
        private static string RecipeLine(string text)
        {
            // A null, empty or whitespace-only recipe shows the "no recipe" text.
            if (string.IsNullOrEmpty(text) || text.Trim().Length == 0) return Translation.T("us_ex_recipe_none");
            StringBuilder sb = new StringBuilder(128);
            // The entries are comma-separated "id:count" pairs, and an entry without a colon
            // counts as 1. For example, "Wood:5, Stone" becomes the Wood name x5, then the Stone
            // name x1.
            foreach (string part in text.Split(','))
            {
                string pair = part.Trim(); if (pair.Length == 0) continue;
                int colon = pair.IndexOf(':');
                string id = (colon >= 0 ? pair.Substring(0, colon) : pair).Trim();
                string count = colon >= 0 ? pair.Substring(colon + 1).Trim() : "1";
                // While ObjectDB is null, every id counts as known and is passed straight to
                // ItemName.
                bool known = ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(id) != null;
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(known ? GameAccess.ItemName(id) : Translation.T("us_unknown_name", (object)id)).Append(" x").Append(count);
            }
            // Input made only of commas and spaces, such as ",,", also ends with the "no recipe"
            // text.
            return sb.Length > 0 ? sb.ToString() : Translation.T("us_ex_recipe_none");
        }

        // A card for the achievements integration, drawn only when it is found.
        private static float DrawAchievementPromo(Rect r, bool draw)
        {
            // When the integration is not registered, the height is 0, so the card takes no space.
            IntegrationEntry e = IntegrationHub.Find("Cynotix.SteamAchievementsDiscoveries");
            if (e == null) return 0f;
            float gap = 10f * _scale, pad = 14f * _scale, iconSize = 96f * _scale;
            float cardH = iconSize + pad * 2f;
            // The card width is capped at 760 scaled pixels on wide panels, and its height fits
            // the icon plus padding above and below.
            float cardW = Mathf.Min(r.width, 760f * _scale);
            if (draw) DrawIntegrationCard(e, new Rect(r.x, r.y + gap, cardW, cardH), iconSize, pad);
            // The gap is counted both above and below the card.
            return gap + cardH + gap;
        }

        private static void BuildBossPages()
        {
            PanelPage p = AddPage("bg_bosses", "page_bg_bosses", "page_bg_bosses_intro", "TrophyEikthyr", true, null, "side_bosses");
            // BossOverview is set as the page's custom content.
            p.Custom = BossOverview; p.Public = true;
            Toggle(p, Cfg.BgLock);
            Toggle(p, Cfg.BgNoVegvisir);
            Number(p, Cfg.BgDespawnMinutes).ZeroKey = "bg_despawn_off";
            Toggle(p, Cfg.BossScoreboard);
            // The scoreboard key and the records toggle are dimmed while the scoreboard is off.
            // The records key depends only on the records toggle.
            Key(p, Cfg.BossScoreboardKey).NoEffect = () => !ShownBool(Cfg.BossScoreboard);
            Toggle(p, Cfg.BossRecords).NoEffect = () => !ShownBool(Cfg.BossScoreboard);
            Key(p, Cfg.BossRecordsKey).NoEffect = () => !ShownBool(Cfg.BossRecords);

            // One card per boss that has a day limit.
            PanelPage d = AddPage("bg_days", "page_bg_days", "page_bg_days_intro", "TrophyTheElder", true, null, null);
            d.Custom = BossDays;
            // A day card is added only for bosses that have a Day setting.
            for (int i = 0; i < BossRules.Bosses.Count; i++)
            {
                BossInfo b = BossRules.Bosses[i];
                if (b.Day == null) continue;
                // Each title captures its own b, declared inside the loop. A value of 0 shows the
                // "no limit" text. The card is dimmed while BgLock is shown as on.
                PanelCard c = Number(d, b.Day); c.Title = () => BossRules.Name(b); c.ZeroKey = "bg_no_limit"; c.NoEffect = () => ShownBool(Cfg.BgLock);
            }

            PanelPage o = AddPage("bg_order", "page_bg_order", "page_bg_order_intro", "TrophyGoblinKing", true, null, null);
            o.Custom = BossOrder;
            Toggle(o, Cfg.BgPrevious);
            Toggle(o, Cfg.BgPerPlayer);

            // Access, split by what the setting does.
            PanelPage f = AddPage("bg_fair", "page_bg_fair", "page_bg_fair_intro", "HardAntler", true, null, null);
            f.Public = true;
            Toggle(f, Cfg.BgPowers);
            Toggle(f, Cfg.BgKeyItems);
            Toggle(f, Cfg.BgTraders);
            Number(f, Cfg.BgMinPlayers);
            Toggle(f, Cfg.BgDropsPerPlayer);

            PanelPage lk = AddPage("bg_lock", "page_bg_lock", "page_bg_lock_intro", "Iron", true, null, null);
            lk.Public = true;
            Toggle(lk, Cfg.PlCraft);
            Toggle(lk, Cfg.PlBuild);
            Toggle(lk, Cfg.PlCook);
            Toggle(lk, Cfg.PlUse);

            // The portal restrictions.
            PanelPage pp = AddPage("bg_portal", "page_bg_portal", "page_bg_portal_intro", "CopperOre", true, null, null);
            pp.Custom = BossPortalPage; pp.Public = true;
            Toggle(pp, Cfg.BgPortal);
            Toggle(pp, Cfg.BgPortalAll);

            PanelPage dg = AddPage("bg_dungeons", "page_bg_dungeons", "page_bg_dungeons_intro", "CryptKey", true, null, null);
            dg.Custom = BossDungeons; dg.Public = true;
            Toggle(dg, Cfg.BgDungeons);
            Toggle(dg, Cfg.ConsumeSwampKey);

            PanelPage rw = AddPage("bg_rewards", "page_bg_rewards", "page_bg_rewards_intro", "TrophySeekerQueen", true, null, null);
            rw.Custom = BossRewards; rw.Public = true;
            Toggle(rw, Cfg.BgPeaceful);
            Toggle(rw, Cfg.BgMist);
            Toggle(rw, Cfg.BgSwampWeather);
            Toggle(rw, Cfg.BgNorthWeather);
        }
    }
}
