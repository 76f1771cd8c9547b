/*
 * Builds the settings pages for the build camera, combat, admin extras and boss gating, and draws
 * the custom content of the boss pages and the integration cards. Each boss page carries a Custom
 * kind number. DrawBossPage dispatches on that number: the days page gets a text with preset
 * buttons, and every other kind gets a BossTable from TableFor, which caches rows until the config
 * or translation version moves or a second passes. Every draw routine takes a draw flag and
 * returns the height it used, so one call can measure the layout without painting and a later call
 * paints it. Cell styles are cloned from the panel's main styles and rebuilt when the scale
 * changes, and item icons are read from ObjectDB the first time it holds items.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        // ------------------- the tables behind the boss explainers -------------------

        private const int AchPage = 61;
        /// <summary>
        /// Custom kind numbers for the boss pages. TableFor subtracts BossOverview to pick a
        /// BossTables slot, so these values must stay consecutive; for example BossPortalPage 23
        /// maps to slot 3.
        /// </summary>
        private const int BossOverview = 20;
        private const int BossDays = 21;
        private const int BossOrder = 22;
        private const int BossPortalPage = 23;
        private const int BossDungeons = 24;
        private const int BossRewards = 25;

        /// <summary>
        /// Row styles for the last cell of a boss table row. LastStyle maps them to cell styles,
        /// and StNormal or any unknown value falls back to the plain cell style.
        /// </summary>
        private const int StNormal = 0;
        private const int StOk = 1;
        private const int StError = 2;
        private const int StGold = 3;
        private const int StDim = 4;

        // How the text above a boss table is shown.
        private const int TopNone = 0;
        /// <summary>
        /// DrawBossPage draws TopName with the name style, TopBox inside a filled box with a gold
        /// bar, and TopMuted with the meta style. TopNone skips the text entirely.
        /// </summary>
        private const int TopName = 1;
        private const int TopMuted = 2;
        private const int TopBox = 3;

        // Styles for these pages only, rebuilt when the scale changes.
        private static GUIStyle _bsName;
        private static GUIStyle _bsCell;
        private static GUIStyle _bsOk;
        private static GUIStyle _bsError;
        private static GUIStyle _bsGold;
        private static GUIStyle _bsDim;
        /// <summary>
        /// _bsHead and _bsDim are both cloned from the meta style, but they are separate copies.
        /// </summary>
        private static GUIStyle _bsHead;

        // The plan page's text, rebuilt when the language changes.
        private static string _planText;

        // Item icons, collected from the object database once.
        private static bool _bossSpritesBuilt;

        /// <summary>
        /// ModTagTexture creates _modTagTex on its first call and reuses it after that.
        /// </summary>
        private static Texture2D _slotTex, _modTagTex;

        private const int MgPlayers = 40;
        private const int MgWhitelist = 41;
        private const int MgStaff = 42;
        private const int MgMods = 43;

        // First-click-arm state: which option is waiting for the second click, and when it lapses.
        private static string _mgConfirm;
        private static float _mgConfirmUntil;

        // === open state ===

        internal static ConfigPanel Instance;
        private static bool _open;
        /// <summary>
        /// While this is set, the boss plan buttons are drawn disabled, even for a player who may
        /// edit.
        /// </summary>
        private static bool _viewer;
        private static int _pageIndex;
        private static Texture2D _homeLogo;
        private static bool _homeLogoTried;
        private static float _scroll;
        private static float _contentHeight;
        private static float _openedAt;
        private static int _localVersion;
        private static bool _openWhenAllowed;
        private static float _openRequestedAt;
        private static PanelCard _dragCard;
        private static float _dragValue;
        private static PanelCard _focused;
        private static PanelCard _capture;
        private static int _toastLevel;
        private static float _toastUntil;

        private static bool _integrationWanted;
        private static bool _integrationBuilt;
        // Set by a card's button when it has no link to open.
        private static IntegrationEntry _openAfterClose;
        private static bool _animalDirty;
        private static float _cleanArmUntil;
        private static List<string> _cmdNames;
        private static string _cmdSource;
        private static List<AnimalCandidate> _addable;
        private static bool _addOpen;
        private static List<ItemOption> _items;
        private static Rect _innerListNow;
        private static Vector2 _viewOrigin;
        private static bool _foodOpen;
        private static float _purgeUntil;

        // === textures and styles ===

        private static Texture2D _texBg, _texSide, _texSideSel, _texSideHover,
            _texCard, _texBox, _texLine, _texBtn, _texBtnHover, _texPrimary, _texPrimaryHover,
            _texOn, _texOnHover, _texOff, _texOffHover, _texField, _texFieldFocus,
            _texTrack, _texFill, _texKnob, _texKnobHot, _texGold, _texGrey, _texOrange, _texGreen, _texRed;
        private static GUIStyle _sHit, _sTitle, _sSub, _sPageTitle, _sIntro, _sName, _sKey, _sDesc,
            _sRow, _sMeta, _sExample, _sNote, _sBtnText, _sBtnTextHover, _sBtnTextOff, _sSmall,
            _sSide, _sSideSel, _sSideWrap, _sSideWrapSel, _sSection, _sBox, _sGold, _sOk, _sError,
            _sField, _sBadge, _sOnTag, _sBy, _sHint;

        /// <summary>Invite link to the mod's Discord server.</summary>
        internal const string DiscordUrl = "https://discord.gg/example";

        private static float _sideScroll;
        private static string _onTag;
        private static Vector2 _onTagSize;
        private static float _smallW;
        private static string _zeroShort;
        private static bool _draggingBar;
        private static float _thumbGrab;

        private const int CnPage = 50;
        private const int CnTexSteps = 20;

        private static Texture2D[] _cnTex;
        private static CnSnapshot _cnBuiltFor;

        private const int CdPage = 60;
        private static float _cdArchiveArmUntil;
        private static float _cdResumeArmUntil;
        private static long _cdSelId;
        private static float _cdArmUntil;

        private const string SearchControl = "uq_panel_search";
        private const int MaxResultCards = 60;
        private static string _searchRun;
        private static bool _typing;
        private static bool _imeOn;
        private static object _imeBefore;

        private static PanelCard _scrollToCard;
        private static PanelCard _flashCard;
        private static float _flashUntil;
        private static int _indexSignature;
        private static int _resultCards;

        private static void BuildBuildCamPage()
        {
            PanelPage p = AddPage("qol_buildcam", "page_buildcam", "page_buildcam_intro", "Flint", true, null, null);
            Toggle(p, Cfg.BuildCamEnabled);
            // The delegate reads the enable toggle each time it is asked. Every dependent
            // build-cam card is therefore marked as having no effect while the camera toggle shows
            // off, with no need to rebuild the page.
            Func<bool> gated = delegate { return !(bool)ShownBool(Cfg.BuildCamEnabled); };
            Key(p, Cfg.BuildCamKey).NoEffect = gated;
            Number(p, Cfg.BuildCamRadius).NoEffect = gated;
            Number(p, Cfg.BuildCamEnemyRadius).NoEffect = gated;
            Number(p, Cfg.BuildCamCombatSeconds).NoEffect = gated;
            Number(p, Cfg.BuildCamCooldown).NoEffect = gated;
            Toggle(p, Cfg.BuildCamHideEnemies).NoEffect = gated;
        }

        private static void BuildCombatPage()
        {
            PanelPage p = AddPage("qol_combat", "page_combat", "page_combat_intro",
                "SwordIron", true, null, "side_combat");
            Toggle(p, Cfg.KeepCrossbowLoaded);
            Toggle(p, Cfg.BlockStaggerReliable);
            // 0 leaves the vanilla parry alone.
            Number(p, Cfg.ParryMaxExtraMs).ZeroKey = "df_zero_off";
        }

        /// <summary>
        /// Adds the dev-commands toggle to whichever page the caller passes in, rather than
        /// creating a page of its own.
        /// </summary>
        private static void BuildExtraPages(PanelPage adminTools)
        {
            Toggle(adminTools, Cfg.DevAllCommands);
        }

        // The achievement mod's card, at the top of its page; nothing when that mod is not known.
        private static float DrawAchievementPromo(Rect r, bool draw)
        {
            IntegrationEntry entry = IntegrationHub.Find("Cynotix.SteamAchievementsDiscoveries");
            // A zero height lets the page lay out as if the promo card were not there.
            if (entry == null) return 0f;
            // The card is capped at 760 scaled pixels wide and is as tall as the icon plus padding
            // above and below. At scale 1 that is 96 + 2 × 14 = 124, and the returned height adds
            // a 10 gap on each side, giving 144.
            float gap = 10f * _scale, pad = 14f * _scale, icon = 96f * _scale;
            float h = icon + pad * 2f;
            float w = Mathf.Min(r.width, 760f * _scale);
            if (draw)
                DrawIntegrationCard(entry, new Rect(r.x, r.y + gap, w, h), icon, pad);
            return gap + h + gap;
        }

        private static void BuildBossPages()
        {
            // Overview: one read of everything that decides whether a boss can appear: day, defeat, order.
            PanelPage overview = AddPage("bg_bosses", "page_bg_bosses", "page_bg_bosses_intro",
                "TrophyEikthyr", true, null, "side_bosses");
            // Custom ties the page to a kind number that DrawBossPage switches on to draw the
            // matching table.
            overview.Custom = BossOverview;
            overview.Public = true;
            Toggle(overview, Cfg.BgLock);
            Number(overview, Cfg.BgDespawnMinutes).ZeroKey = "bg_despawn_off";
            // Each boss's own day.
            PanelPage daysPage = AddPage("bg_days", "page_bg_days", "page_bg_days_intro",
                "TrophyTheElder", true, null, null);
            daysPage.Custom = BossDays;
            // Bosses without a Day setting get no card. Because boss is declared inside the loop
            // body, each iteration gets a fresh variable, so each card's Title delegate names its
            // own boss and not the last one.
            for (int i = 0; i < BossRules.Bosses.Count; i++)
            {
                BossInfo boss = BossRules.Bosses[i];
                if (boss.Day == null) continue;
                PanelCard card = Number(daysPage, boss.Day);
                card.Title = delegate { return BossRules.Name(boss); };
                card.ZeroKey = "bg_no_limit";
                card.NoEffect = delegate { return (bool)ShownBool(Cfg.BgLock); };
            }
            PanelPage order = AddPage("bg_order", "page_bg_order", "page_bg_order_intro",
                "TrophyGoblinKing", true, null, null);
            order.Custom = BossOrder;
            Toggle(order, Cfg.BgPrevious);
            Toggle(order, Cfg.BgPerPlayer);

            PanelPage portal = AddPage("bg_portal", "page_bg_portal", "page_bg_portal_intro",
                "CopperOre", true, null, null);
            portal.Custom = BossPortalPage;
            portal.Public = true;
            Toggle(portal, Cfg.BgPortal);
            Toggle(portal, Cfg.BgPortalAll);

            PanelPage dungeon = AddPage("bg_dungeons", "page_bg_dungeons", "page_bg_dungeons_intro",
                "CryptKey", true, null, null);
            dungeon.Custom = BossDungeons;
            dungeon.Public = true;
            Toggle(dungeon, Cfg.BgDungeons);
            Toggle(dungeon, Cfg.ConsumeSwampKey);

            PanelPage peace = AddPage("bg_rewards", "page_bg_rewards", "page_bg_rewards_intro",
                "TrophySeekerQueen", true, null, null);
            peace.Custom = BossRewards;
            peace.Public = true;
            Toggle(peace, Cfg.BgPeaceful);
            Toggle(peace, Cfg.BgMist);
            Toggle(peace, Cfg.BgSwampWeather);
            Toggle(peace, Cfg.BgNorthWeather);
        }

        // ------------------- the tables behind the boss explainers -------------------

        private static BossTable TableFor(int kind)
        {
            // The index is kind minus 20, so the overview uses slot 0 and the rewards page uses
            // slot 5. A slot's table is created on the first request for that kind.
            int i = kind - BossOverview;
            BossTable t = BossTables[i] ?? (BossTables[i] = new BossTable());
            float now = Time.unscaledTime;
            // Rebuilt once a second or on change, not on every draw.
            if (t.CfgVersion == Cfg.Version && t.TrVersion == Translation.Version && now - t.BuiltAt < 1f)
                return t;
            t.CfgVersion = Cfg.Version;
            t.TrVersion = Translation.Version;
            t.BuiltAt = now;
            // Setting TopW to -1 forces DrawBossPage to measure the top text again, because it
            // only recomputes TopH when the width differs from TopW.
            t.TopW = -1f;
            // Only Lines is cleared here. Each builder overwrites Top, TopKind and Header itself,
            // and BuildOrder sets Header to null.
            t.Lines.Clear();
            // If a builder throws, the partly filled table is still returned and kept until the
            // next rebuild, one second later or on a version change. The error is only logged.
            try
            {
                switch (kind)
                {
                    case BossOverview: BuildOverview(t); break;
                    case BossOrder: BuildOrder(t); break;
                    case BossPortalPage: BuildPortal(t); break;
                    case BossDungeons: BuildDungeons(t); break;
                    case BossRewards: BuildRewards(t); break;
                }
            }
            catch (Exception e) { Plugin.Warn("Bosses page: " + e.Message); }
            return t;
        }

        private static BossLine Line(Sprite icon, int style, params string[] cells)
        {
            return new BossLine { Icon = icon, Style = style, Cells = cells };
        }

        private static void BuildOverview(BossTable t)
        {
            int day = BossRules.CurrentDay();
            t.Top = Translation.T("bg_today", day);
            t.TopKind = TopName;
            t.Cols = OverviewCols;
            t.Header = new[] { Translation.T("bg_tb_boss"), Translation.T("bg_tb_day"),
                Translation.T("bg_tb_defeated"), Translation.T("bg_tb_when") };
            for (int i = 0; i < BossRules.Bosses.Count; i++)
            {
                BossInfo b = BossRules.Bosses[i];
                int bossDay = BossRules.DayOf(b);
                BossInfo need;
                // Status picks the When column. A value of 1 gives the master text in error style.
                // A value of 2 gives the until text with the boss day and the days left: a boss on
                // day 30 viewed on day 12 shows 30 and 18. A value of 3 names the boss returned in
                // need, in gold. Any other value gets the bg_st_no text in ok style.
                int status = BossRules.Status(b, out need);
                string when;
                int style;
                switch (status)
                {
                    case 1: when = Translation.T("bg_st_master"); style = StError; break;
                    case 2: when = Translation.T("bg_st_until", bossDay, bossDay - day); style = StError; break;
                    case 3: when = Translation.T("bg_st_wait", BossRules.Name(need)); style = StGold; break;
                    default: when = Translation.T("bg_st_no"); style = StOk; break;
                }
                // The Day column shows the number, or the no-limit text when DayOf gives 0 or
                // less.
                t.Lines.Add(Line(BossItemIcon(b.Trophy), style,
                    BossRules.Name(b),
                    bossDay > 0 ? bossDay.ToString() : Translation.T("bg_no_limit"),
                    Translation.T(BossRules.IsDefeated(b) ? "bg_st_yes" : "bg_st_no"), when));
            }
        }

        private static void BuildOrder(BossTable t)
        {
            int count = BossRules.Bosses.Count;
            // done counts bosses defeated in the world and credited counts those HasCredit
            // reports. The headline uses credited when PerPlayer is on and done otherwise, so with
            // 8 bosses it reads 3 of 8 whichever count applies.
            int done = 0, credited = 0;
            for (int i = 0; i < count; i++)
            {
                BossInfo b = BossRules.Bosses[i];
                if (BossRules.WorldDefeated(b)) done++;
                if (BossProgress.HasCredit(b)) credited++;
            }
            BossInfo next = BossRules.NextInOrder();
            string head = next == null
                ? Translation.T("bg_ex_prev_all")
                : Translation.T("bg_ex_prev_next", BossRules.PerPlayer ? credited : done, count,
                    BossRules.Name(next), Translation.T("bg_msg_previous"));
            // The second paragraph always carries both totals, whichever mode is active, joined to
            // the headline by a blank line.
            t.Top = head + "\n\n" + Translation.T("bg_ex_perplayer", done, count, credited);
            t.TopKind = TopBox;
            // No table on this page.
            t.Header = null;
        }

        private static void BuildPortal(BossTable t)
        {
            t.Top = Translation.T(BossRules.PerPlayer ? "bg_portal_personal" : "bg_portal_world");
            t.TopKind = TopMuted;
            t.Cols = PortalCols;
            t.Header = new[] { Translation.T("bg_tb_items"), Translation.T("bg_tb_needs"), Translation.T("bg_tb_state") };
            bool rule = BossRules.PortalRule;
            // One list is reused for every group and cleared each time. ToArray then copies it, so
            // each line keeps its own icon array.
            List<Sprite> icons = new List<Sprite>(8);
            for (int i = 0; i < BossPortal.Groups.Count; i++)
            {
                BossPortal.Group g = BossPortal.Groups[i];
                icons.Clear();
                for (int k = 0; k < g.ItemIds.Length; k++)
                {
                    Sprite s = BossItemIcon(g.ItemIds[k]);
                    // Items without an icon are skipped, and two items that share a sprite show it
                    // only once.
                    if (s != null && !icons.Contains(s)) icons.Add(s);
                }
                string needs = "";
                // Required bosses are joined as "A + B". A group with no requirements leaves the
                // Needs cell empty.
                for (int k = 0; k < g.Required.Length; k++)
                    needs += (k > 0 ? " + " : "") + BossRules.Name(g.Required[k]);
                bool gate = BossPortal.Released(g);
                // With the portal rule off, every row is dimmed whatever Released says; otherwise
                // released groups show ok and blocked groups show error. The first cell is empty
                // because DrawCells draws the icon strip in column 0 when Icons is set.
                BossLine line = Line(null, !rule ? StDim : gate ? StOk : StError,
                    "", needs, !rule ? Translation.T("bg_st_ruleoff") : Translation.T(gate ? "bg_st_released" : "bg_st_blocked"));
                line.Icons = icons.ToArray();
                t.Lines.Add(line);
            }
        }

        private static void BuildDungeons(BossTable t)
        {
            t.Top = Translation.T(BossRules.PerPlayer ? "bg_dungeon_personal" : "bg_dungeon_world");
            t.TopKind = TopMuted;
            t.Cols = BiomeCols;
            t.Header = new[] { Translation.T("bg_tb_biome"), Translation.T("bg_tb_opens"), Translation.T("bg_tb_state") };
            bool rule = BossRules.DungeonRule;
            for (int i = 0; i < BossBiomes.Order.Length; i++)
            {
                string biome = BossBiomes.Order[i];
                BossInfo need = BossBiomes.DungeonRequirement(biome);
                string state;
                int style;
                // The checks run in order. A biome with no requirement counts as open even when
                // the rule is off, a rule that is off dims the rest, and only then does the
                // per-player IsDefeated decide open or locked.
                if (need == null) { state = Translation.T("bg_st_open"); style = StOk; }
                else if (!rule) { state = Translation.T("bg_st_open_off"); style = StDim; }
                else if (BossRules.IsDefeated(need)) { state = Translation.T("bg_st_open"); style = StOk; }
                else { state = Translation.T("bg_st_locked"); style = StError; }
                // Rows without a requirement get no icon and a dash in the Opens column.
                t.Lines.Add(Line(need != null ? BossItemIcon(need.Trophy) : null, style,
                    BossBiomes.BiomeName(biome), need != null ? BossRules.Name(need) : "-", state));
            }
        }

        private static void BuildRewards(BossTable t)
        {
            t.Top = Translation.T("bg_rewards_box");
            t.TopKind = TopBox;
            t.Cols = BiomeCols;
            t.Header = new[] { Translation.T("bg_tb_biome"), Translation.T("bg_tb_boss"), Translation.T("bg_tb_state") };
            bool peace = BossRules.PeacefulRule;
            for (int i = 0; i < BossBiomes.Order.Length; i++)
            {
                string biome = BossBiomes.Order[i];
                BossInfo b = BossBiomes.BossOfBiome(biome);
                string state;
                int style;
                // With the peaceful rule off, or for a biome without a boss, the row is dimmed.
                // Otherwise the world-wide WorldDefeated decides calm or hostile, unlike the
                // dungeon page, which uses IsDefeated.
                if (!peace || b == null) { state = Translation.T("bg_st_no"); style = StDim; }
                else if (BossRules.WorldDefeated(b)) { state = Translation.T("bg_st_calm"); style = StOk; }
                else { state = Translation.T("bg_st_hostile"); style = StError; }
                t.Lines.Add(Line(b != null ? BossItemIcon(b.Trophy) : null, style,
                    BossBiomes.BiomeName(biome), b != null ? BossRules.Name(b) : "-", state));
            }
            // An extra final row for the mist follows the biome rows. It depends on ClearMist and
            // on whether the queen is defeated according to IsDefeated.
            BossInfo queen = BossRules.Queen;
            string miststate;
            int miststyle;
            if (!BossRules.ClearMist) { miststate = Translation.T("bg_st_no"); miststyle = StDim; }
            else if (BossRules.IsDefeated(queen)) { miststate = Translation.T("bg_st_mistgone"); miststyle = StOk; }
            else { miststate = Translation.T("bg_st_miststays"); miststyle = StError; }
            t.Lines.Add(Line(queen != null ? BossItemIcon(queen.Trophy) : null, miststyle,
                Translation.T("bg_tb_mist"), BossRules.Name(queen), miststate));
        }

        // ------------------- drawing the tables -------------------

        // Built for the current scale, redone when it changes.
        private static void EnsureBossStyles()
        {
            // The styles are rebuilt whenever _scale differs from the scale at the last build.
            // They are clones, so the alignment and clipping changes never touch the panel's own
            // styles.
            if (_bsScale == _scale && _bsName != null) return;
            _bsScale = _scale;
            _bsName = CellStyle(_sName);
            _bsCell = CellStyle(_sDesc);
            _bsOk = CellStyle(_sOk);
            _bsError = CellStyle(_sError);
            _bsGold = CellStyle(_sGold);
            _bsDim = CellStyle(_sMeta);
            _bsHead = CellStyle(_sMeta);
        }

        /// <summary>
        /// Each cell is a single clipped line centred vertically, so long text is cut at the column
        /// width instead of growing the row.
        /// </summary>
        private static GUIStyle CellStyle(GUIStyle from)
        {
            GUIStyle s = new GUIStyle(from);
            s.alignment = TextAnchor.MiddleLeft;
            s.wordWrap = false;
            s.clipping = TextClipping.Clip;
            return s;
        }

        private static GUIStyle LastStyle(int style)
        {
            switch (style)
            {
                case StOk: return _bsOk;
                case StError: return _bsError;
                case StGold: return _bsGold;
                case StDim: return _bsDim;
                default: return _bsCell;
            }
        }

        /// <summary>
        /// Returns the height used. At scale 1, a boxed top text with TopH 40 takes 6 + 56 + 10,
        /// the header takes 28, and five rows take 5 × 36, with 10 added at the end.
        /// </summary>
        private static float DrawBossPage(int kind, Rect r, bool draw)
        {
            EnsureBossStyles();
            // The days page has no table; it is drawn as a plan text with preset buttons.
            if (kind == BossDays) return DrawBossPlan(r, draw);

            BossTable t = TableFor(kind);
            float top = r.y + 6f * _scale;
            if (t.TopKind != TopNone && !string.IsNullOrEmpty(t.Top))
            {
                GUIStyle ts = t.TopKind == TopName ? _sName : (t.TopKind == TopBox ? _sBox : _sMeta);
                // The box kind narrows the text width by 24 scaled pixels. That leaves room for
                // the 4-pixel gold bar and the 14-pixel left inset inside the box.
                float tw = r.width - (t.TopKind == TopBox ? 24f * _scale : 0f);
                // Measuring text is costly, so TopH is kept until the available width changes or
                // TableFor resets TopW.
                if (t.TopW != tw) { t.TopW = tw; t.TopH = HeightOf(t.Top, ts, tw); }
                if (draw)
                {
                    if (t.TopKind == TopBox)
                    {
                        Rect bx = new Rect(r.x, top, r.width, t.TopH + 16f * _scale);
                        Fill(bx, _texBox);
                        Fill(new Rect(bx.x, bx.y, 4f * _scale, bx.height), _texGold);
                        Label(new Rect(bx.x + 14f * _scale, bx.y + 8f * _scale, tw, t.TopH), t.Top, ts);
                    }
                    else Label(new Rect(r.x, top, tw, t.TopH), t.Top, ts);
                }
                top += t.TopH + (t.TopKind == TopBox ? 16f * _scale : 0f) + 10f * _scale;
            }
            if (t.Header == null) return top - r.y;
            float headH = 26f * _scale;
            // The header passes null for both icon arguments. DrawCells therefore reserves the
            // same 30-pixel lead slot it gives rows, which keeps the header columns aligned with
            // the row columns.
            if (draw) DrawCells(new Rect(r.x, top, r.width, headH), null, null, t.Header, t.Cols, _bsHead, true);
            top += headH + 2f * _scale;

            // Portal rows are taller so the 28-pixel icon strip fits with some margin.
            float rowH = (kind == BossPortalPage ? 40f : 34f) * _scale;
            for (int i = 0; i < t.Lines.Count; i++)
            {
                if (draw)
                {
                    Rect row = new Rect(r.x, top, r.width, rowH);
                    Fill(row, _texCard);
                    BossLine line = t.Lines[i];
                    DrawCells(row, line.Icon, line.Icons, line.Cells, t.Cols, LastStyle(line.Style), false);
                }
                top += rowH + 2f * _scale;
            }
            return top - r.y + 10f * _scale;
        }

        private static void DrawCells(Rect row, Sprite icon, Sprite[] icons, string[] cells,
            float[] cols, GUIStyle last, bool header)
        {
            float x = row.x + 10f * _scale;
            // With no icon array, a single lead icon slot 30 pixels wide comes before the columns.
            // With an array, column 0 holds the icon strip instead and there is no lead slot.
            bool lead = icons == null;
            // First cell: one icon, or a strip of several.
            if (lead)
            {
                float s = 26f * _scale;
                if (icon != null) Icon(new Rect(x, row.y + (row.height - s) * 0.5f, s, s), icon);
                x += 30f * _scale;
            }
            // Columns split the remaining width by the fractions in cols. For a 600-wide row at
            // scale 1, x starts 40 in, avail is 600 - 40 - 10 = 550, and a 0.4 column is 220 wide.
            float avail = row.xMax - x - 10f * _scale;
            // If cells and cols differ in length, the extra entries of the longer one are ignored.
            for (int c = 0; c < cells.Length && c < cols.Length; c++)
            {
                float w = avail * cols[c];
                if (c == 0 && icons != null)
                {
                    float s = 28f * _scale;
                    float ix = x;
                    for (int i = 0; i < icons.Length; i++)
                    {
                        // The strip stops at the first icon that would cross the column's right
                        // edge, so surplus icons are dropped rather than overlapping the next
                        // column.
                        if (ix + s > x + w) break;
                        Icon(new Rect(ix, row.y + (row.height - s) * 0.5f, s, s), icons[i]);
                        ix += s + 4f * _scale;
                    }
                }
                else
                {
                    // In a header every cell uses the header style. In a row the last cell takes
                    // the status style, the first takes the name style, and the rest take the
                    // plain cell style.
                    GUIStyle style = header ? _bsHead
                        : c == cells.Length - 1 ? last : c == 0 ? _bsName : _bsCell;
                    // Six scaled pixels are trimmed so clipped text does not run into the next
                    // column.
                    Label(new Rect(x, row.y, w - 6f * _scale, row.height), cells[c], style);
                }
                x += w;
            }
        }

        private static float DrawBossPlan(Rect r, bool draw)
        {
            // The labels are rebuilt only when the translation version changes. PlanLabels has one
            // more slot than PlanSteps, and the last slot holds the clear button.
            if (_planVersion != Translation.Version || _planText == null)
            {
                _planVersion = Translation.Version;
                _planText = Translation.T("bg_plan");
                for (int i = 0; i < PlanSteps.Length; i++) PlanLabels[i] = Translation.T("bg_every", PlanSteps[i]);
                PlanLabels[PlanSteps.Length] = Translation.T("bg_clear");
            }
            float top = r.y + 6f * _scale;
            float h = HeightOf(_planText, _sDesc, r.width);
            if (draw) Label(new Rect(r.x, top, r.width, h), _planText, _sDesc);
            top += h + 8f * _scale;

            float bh = 34f * _scale;
            float x = r.x;
            bool editable = ConfigSync.LocalCanEdit && !_viewer;
            for (int i = 0; i < PlanLabels.Length; i++)
            {
                string label = PlanLabels[i];
                float w = Mathf.Max(110f * _scale, Measure(label, _sBtnText).x + 28f * _scale);
                // A button that would cross the right edge wraps to a new line, 8 pixels below the
                // previous one.
                if (x + w > r.xMax) { x = r.x; top += bh + 8f * _scale; }
                // Button is only called when draw is set, so a measuring pass can never register a
                // click.
                if (draw && Button(new Rect(x, top, w, bh), label, StNormal, editable))
                {
                    // The clear button uses step 0, which sets every day to 0. With step 5, the
                    // boss at index k gets 5k (0, 5, 10 and so on), clamped to 9999. A boss
                    // without a Day setting still uses up its index.
                    int step = i < PlanSteps.Length ? PlanSteps[i] : 0;
                    List<KeyValuePair<Setting, object>> pairs = new List<KeyValuePair<Setting, object>>();
                    for (int k = 0; k < BossRules.Bosses.Count; k++)
                        if (BossRules.Bosses[k].Day != null)
                            pairs.Add(new KeyValuePair<Setting, object>(BossRules.Bosses[k].Day,
                                Mathf.Clamp(k * step, 0, 9999)));
                    FieldText.Clear();
                    CommitMany(pairs);
                }
                x += w + 8f * _scale;
            }
            top += bh + 10f * _scale;
            return top - r.y;
        }

        private static Sprite BossItemIcon(string id)
        {
            // The scan runs once, after ObjectDB holds items. Calls made before that return null
            // without marking the scan done, so a later call retries it.
            if (!_bossSpritesBuilt && ObjectDB.instance != null && ObjectDB.instance.m_items != null && ObjectDB.instance.m_items.Count > 0)
            {
                _bossSpritesBuilt = true;
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                {
                    // A name that is already in the map keeps its first sprite.
                    if (prefab == null || BossItemSprites.ContainsKey(prefab.name)) continue;
                    ItemDrop drop = prefab.GetComponent<ItemDrop>();
                    Sprite icon = null;
                    // An exception from GetIcon is swallowed, so one bad item leaves only that
                    // item without an icon and does not stop the scan.
                    try { icon = drop != null && drop.m_itemData != null ? drop.m_itemData.GetIcon() : null; } catch { }
                    if (icon != null) BossItemSprites[prefab.name] = icon;
                }
            }
            Sprite s;
            // A null id, or an id with no collected sprite, yields null, and callers then draw no
            // icon.
            return id != null && BossItemSprites.TryGetValue(id, out s) ? s : null;
        }

        private static float DrawIntegration(Rect r, bool draw)
        {
            List<IntegrationEntry> entries = IntegrationHub.Shown(ConfigSync.LocalCanEdit);
            float top = r.y;
            if (entries.Count == 0)
            {
                if (draw) Label(new Rect(r.x, top + 6f * _scale, r.width, 40f * _scale), Translation.T("ig_none"), _sIntro);
                // With nothing to show, the page takes a fixed 50-pixel height for the notice.
                return 50f * _scale;
            }
            // Two per row where there is room: fixed (not content-width) columns, so the cards line up.
            float gap = 10f * _scale;
            // Two columns are used only with more than one entry and at least 880 scaled pixels
            // plus the gap. At scale 1 and a width of 1000, each column is (1000 - 10) / 2 = 495.
            int cols = entries.Count > 1 && r.width >= 880f * _scale + gap ? 2 : 1;
            float colW = cols == 1 ? Mathf.Min(r.width, 760f * _scale) : (r.width - gap) * 0.5f;
            float icon = 96f * _scale, pad = 14f * _scale;
            float h = icon + pad * 2f;
            for (int i = 0; i < entries.Count; i++)
            {
                int col = i % cols, line = i / cols;
                if (draw)
                    DrawIntegrationCard(entries[i], new Rect(r.x + col * (colW + gap), top + line * (h + gap), colW, h), icon, pad);
            }
            // This is ceiling division: 5 entries in 2 columns need 3 rows.
            int rows = (entries.Count + cols - 1) / cols;
            top += rows * (h + gap) + 4f * _scale;

            string foot = Translation.T("ig_footer");
            float fh = HeightOf(foot, _sMeta, r.width);
            if (draw) Label(new Rect(r.x, top, r.width, fh), foot, _sMeta);
            top += fh + 10f * _scale;
            return top - r.y;
        }

        private static void DrawIntegrationCard(IntegrationEntry e, Rect card, float icon, float pad)
        {
            Fill(card, _texCard);
            Frame(card, 1f, _texLine);

            Rect ir = new Rect(card.x + pad, card.y + pad, icon, icon);
            Texture2D img = e.Icon;
            // Without its own picture the card shows the game's own item or piece instead.
            if (Event.current.type == EventType.Repaint)
            {
                Sprite game = img == null && e.FallbackPrefab != null
                    ? (e.FallbackIsPiece ? GameAccess.PieceIcon(e.FallbackPrefab) : GameAccess.ItemIcon(e.FallbackPrefab)) : null;
                if (img != null)
                    GUI.DrawTexture(ir, img, ScaleMode.ScaleToFit, true);
                else if (game != null)
                {
                    GUI.DrawTexture(ir, SlotTexture());
                    // The sprite is inset 14% on each side of the slot. A 96-pixel icon gets a
                    // 13.44 inset and a 69.12-pixel sprite.
                    float pin = ir.width * 0.14f;
                    Icon(new Rect(ir.x + pin, ir.y + pin, ir.width - pin * 2f, ir.height - pin * 2f), game);
                }
                else
                {
                    Fill(ir, _texBox);
                    Centered(ir, "?", _sPageTitle);
                }
            }

            float tx = ir.xMax + 14f * _scale;
            float tw = Mathf.Max(60f * _scale, card.xMax - pad - tx);
            // This must run before the labels, because it supplies the FitName, FitDesc, FitDescH
            // and FitVersionText values they draw, sized to the text width.
            FitIntegrationText(e, tw);
            float nameH = 24f * _scale;
            Label(new Rect(tx, card.y + pad - 2f * _scale, tw, nameH), e.FitName, _sName);
            Label(new Rect(tx, card.y + pad + nameH, tw, e.FitDescH), e.FitDesc, _sDesc);

            bool linked = !string.IsNullOrEmpty(e.Url);
            string btnText = Translation.T(linked ? "ig_get" : "ig_open");
            float btnW = Mathf.Max(96f * _scale, Measure(btnText, _sBtnText).x + 34f * _scale);
            float bh = 30f * _scale;
            // The button is anchored to the card's bottom-right corner inside the padding. It is
            // at least 96 scaled pixels wide and grows with its text plus 34.
            Rect br = new Rect(card.xMax - pad - btnW, card.yMax - pad - bh, btnW, bh);

            if (linked)
            {
                // A linked card is one whose mod is not installed.
                string tag = Translation.T("ig_not_installed");
                Vector2 ts = Measure(tag, _sOnTag);
                Rect tr = new Rect(tx, br.y + 6f * _scale, ts.x + 10f * _scale, ts.y + 2f * _scale);
                Fill(tr, ModTagTexture());
                Label(new Rect(tr.x + 5f * _scale, tr.y + 1f * _scale, ts.x + 2f, ts.y), tag, _sOnTag);
            }
            else if (!string.IsNullOrEmpty(e.FitVersionText))
                Label(new Rect(tx, br.y + 6f * _scale, Mathf.Max(10f, br.x - tx - 8f * _scale), 20f * _scale),
                    e.FitVersionText, _sMeta);

            // A linked card opens its link. Otherwise the entry is stored in _openAfterClose for
            // later handling, and nothing opens here.
            if (Button(br, btnText, StOk, true))
            {
                if (!string.IsNullOrEmpty(e.Url)) IntegrationHub.Open(e, ConfigSync.LocalCanEdit);
                else _openAfterClose = e;
            }
        }

        private static Texture2D ModTagTexture()
        {
            // The texture is created on the first call and reused on later calls.
            if (_modTagTex == null) _modTagTex = Solid(new Color(0.13f, 0.40f, 0.55f, 1f));
            return _modTagTex;
        }
    }
}
