/*
 * Builds the Mod Manager page of the settings panel, which lists the creatures, items, pieces or
 * text entries of one mod group on four tabs. MmRefresh keeps the full row list in _mmAll and
 * rebuilds it with one of the four row builders only when a stamp differs: the group, the tab, the
 * language, a version counter or an edit text object. It redoes the filtered _mmShown list only
 * when the search or a filter changes. MmSelect and MmSetTab reset the per-entry and per-tab state
 * that these static fields share, so a new pick or tab starts without the previous draft.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace UltimateQOL
{
    // The Mod Manager page: the creatures, items, pieces and text of each mod.
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        /// <summary>
        /// Page id stored in the page's Custom field by BuildModManagerPage, so this page's block
        /// is drawn under its cards.
        /// </summary>
        private const int MmPage = 63;
        /// <summary>
        /// Selected tab: 0 creatures, 1 items, 2 pieces; any other value (3 in the filters) shows
        /// the text entries.
        /// </summary>
        private static int    _mmTab;
        /// <summary>
        /// Key of the open entry. MmSelect sets it and MmSetTab clears it.
        /// </summary>
        private static string _mmSel;
        /// <summary>
        /// Text-tab filter: 0 shows every row, 1 only rows marked Missing, 2 only rows with saved
        /// text. It matches the three labels built in MmRefresh.
        /// </summary>
        private static int    _mmTextFilter;
        /// <summary>
        /// When set, only rows marked Changed are shown. It has no effect on the text tab.
        /// </summary>
        private static bool   _mmChangedOnly;
        /// <summary>
        /// Language of the text tab. Null means the player's own language, ModTexts.MyLanguage.
        /// </summary>
        private static string _mmLang;
        private static bool   _mmLangOpen;
        private static bool   _mmEditForce;
        private static string _mmEditFor;
        private static string _mmEditLang;
        private static ModText _mmEditEntry;
        private static string _mmInfoKey;
        private static string _mmInfoLang;
        private static string _mmInfoOrig;
        private static string _mmInfoNow;
        private static string _mmInfoYours;
        /// <summary>
        /// Working copy of the selected creature's edits. MmSelect always gives it a fresh object,
        /// because sliders write straight into it.
        /// </summary>
        private static CeEntry _ceDraft;
        private static bool   _cePicker;
        /// <summary>
        /// Every row of the current tab and group before any filtering. Null forces the next
        /// MmRefresh to rebuild it.
        /// </summary>
        private static List<MmRow> _mmAll;
        /// <summary>
        /// Search text the shown list was last filtered with. Null makes the next MmRefresh
        /// refilter.
        /// </summary>
        private static string _mmViewStamp;
        /// <summary>
        /// The group that _mmAll was built for. MmRefresh compares it on each call.
        /// </summary>
        private static ModGroup _mmBuiltGroup;
        private static string _mmBuiltLang;
        /// <summary>
        /// The edit text objects _mmAll was built from. They are compared by reference, so any
        /// newly assigned string triggers a rebuild.
        /// </summary>
        private static string _mmBuiltCeText;
        private static bool   _mmViewChanged;
        private static string _mmBuiltIeText;
        private static string _mmBuiltRcText;
        private static string _mmBuiltPcText;
        /// <summary>
        /// Row counts taken over the whole of _mmAll, not the filtered view, for the filter labels.
        /// </summary>
        private static int    _mmCountMissing;
        private static int    _mmCountDone;
        private static int    _mmCountChanged;
        private static string _mmChangedLabel;
        private static List<ModGroup> _mmChipFor;
        private static string[] _mmChips;
        private static float[] _mmChipW;
        private static ModGroup _mmTabsFor;
        private static List<string> _mmLangFor;
        private static string _mmLangMine;
        private static string[] _mmLangLabels;
        /// <summary>
        /// Set when more rows matched than the 5000-row cap, so the shown list is cut short.
        /// </summary>
        private static bool   _mmCapped;
        private static ModGroup _mmNoteFor;
        private static string _mmNoteLang;
        private static string _mmNote;
        private static string _mmAskedLang;
        private static string _mmEditHFor;
        private static float  _mmEditH;
        private static string _ceParsedText;
        private static Dictionary<string, CeEntry> _ceParsed;
        private static string _ceInfoKey;
        private static bool   _ceDirtyCache;
        private static string _ceDirtyText;
        private static List<CeDrop> _ceView;
        private static string _ceSharedFor;
        private static List<ItemOption> _cePickItems;
        private static string _cePickFor;
        private static Dictionary<string, float> _ieDraft;
        private static string _ieKey;
        private static string _ieParsedText;
        private static Dictionary<string, Dictionary<string, float>> _ieParsed;
        private static int    _ieVer;
        private static string _ieDirtyText;
        private static bool   _ieDirtyVal;
        private static string _ieTip;
        private static GUIStyle _ieTipStyle;
        private static string _ieSkillLang;
        private static string _ieOrigKey;
        private static bool   _ieHasConsume;
        private static bool   _ieStats;
        private static bool   _ieConsumable;
        private static bool   _ieEffectPending;
        private static bool   _ieAllEffect;
        private static int    _mmMode;
        private static int    _mmRcPick;
        private static int    _mmTrPick;
        private static string _mmRkFor;
        private static ObjectDB _mmRkDb;
        private static string _mmIiFor;
        private static bool   _mmIiVal;
        private static string _mmTkFor;
        private static string _mmTkName;
        private static string _mmTkDesc;
        private static bool   _mmTkHasDesc;
        private static bool   _mmSumOpen;
        private static string _mmSumCe;
        private static string _mmSumIe;
        private static string _mmSumRc;
        private static string _mmSumPc;
        private static string _mmSumLang;
        private static string _mmSumBtn;
        private static List<ModGroup> _mmFindFor;
        private static string _mmFindLang;

        // The pickers for Recipes: the producing-station list and the other picks.
        private const string PickSearchName = "UQ_PickSearch";
        private const int RecipeMax = 8;
        private static PanelCard _pickCard;
        private static bool _pickFocus;
        private static Texture2D _texPickDim;
        private static List<PickOption> _itemPool;
        private static List<PickOption> _stationPool;
        private static List<PickOption> _spawnerPool;
        private static List<ItemOption> _itemPoolSource;

        // A small diacritic fold for the search, so typing a plain e finds a
        // name written with é.
        private const string FoldFrom = "áàâãäåéèêëíìîïóòôõöúùûüçñýÿ";
        private const string FoldTo   = "aaaaaaeeeeiiiiooooouuuucnyy";

        private static GUIStyle _sAmount;

        private const int PfGeneralPage = 64;
        private const int PfGamePage = 65;
        private const int PfScreenPage = 66;
        private static string _switchText;
        private static float _switchW;
        private static int _pfCurrent;
        private static string _pfCurrentText;
        private static string _pfPortalText;
        private static string _pfPortalHelp;
        private static string _pfOthers;
        private static string _pfResetHelp;
        private static string _pfFpsText;
        private static string _pfReset;
        private static float _pfResetW;
        private static float _pfPortalW;

        private static string _gameNote;
        private static string _gameNone;
        private static string[] _gameBoolNames;
        private static string[] _gameIntNames;
        private static string[] _gameIntText;
        private static int[] _gameIntShown;
        private static int[] _gameMin, _gameMax;
        private static bool[] _gameBoolOk, _gameIntOk;

        private static ScreenRow[] _screenRows;
        private static string _screenNote, _screenNone, _screenReset, _screenResetHelp;

        // The Boss Countdowns panel.
        private const int AchPage = 61;

        private const int BossOverview = 20, BossDays = 21, BossOrder = 22,
            BossPortalPage = 23, BossDungeons = 24, BossRewards = 25;
        private const int StNormal = 0, StOk = 1, StError = 2, StGold = 3, StDim = 4;
        private static GUIStyle _bsName, _bsCell, _bsOk, _bsError, _bsGold, _bsDim, _bsHead;

        private static string _planText;

        private const int RcMaxText = 60000;
        private static int     _rcTab;
        private static string  _rcSel;
        private static EditEntry    _rcDraft;
        private static int     _rcPicker;
        private static List<RcRow> _rcAll;

        private static string _rcDataText;
        private static ObjectDB _rcDataDb;

        // The Multiplayer pages.
        private const int MgPlayers = 40;
        private const int MgWhitelist = 41;
        private const int MgStaff = 42;
        private const int MgMods = 43;
        private const int MgConflicts = 44;
        private const int MgPerms = 45;

        // The page ids the server pages are built with; DrawCustom and CustomHeight pick each
        // page's drawer by them. The Qol pages have no drawer: they show their cards alone.
        private static class PageIds
        {
            internal const int PagePerformance = 4, PageMonitor = 5, PageCommands = 6, PageMap = 7, PageQol = 8;
        }

        // A page whose Custom is None has no block under its cards.
        private static class PageCustom
        {
            internal const int None = 0;
        }

        // The button kinds of Button: 0 plain, 1 gold (primary), 2 green (on), 3 red (off).
        private static class ButtonKind
        {
            internal const int Plain = 0, Gold = 1, Safe = 2, Danger = 3;
        }

        private static string _mgConfirm;
        private static float _mgConfirmUntil;

        private static GUIStyle _sCfLine;

        private static string _entriesFor;
        private static List<string> _entries;
        private static List<string> _extraFor;

        internal static ConfigPanel Instance;
        private static bool _open;
        private static bool _viewer;
        private static bool _player;
        private static bool _playerOnly;
        private static bool _forcePlayer;
        private static bool _playerChosen;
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
        private static IntegrationEntry _openAfterClose;
        private static bool _animalDirty;
        private static float _restartSure;
        private static float _restartRefresh;
        private static float _cleanArmUntil;
        private static string _trustSource;
        private static string[] _trustIds;
        private static MonitorSnapshot _monFor;
        private static float _monTotal;
        private static string _monAge;
        private static List<AnimalCandidate> _addable;
        private static bool _addOpen;
        private static List<ItemOption> _items;
        private static Rect _innerListNow;
        private static Vector2 _viewOrigin;
        private static bool _foodOpen;
        private static float _purgeUntil;
        private static PanelCard _groundStackCard;

        private static Texture2D _texBg;
        private static Texture2D _texSide;
        private static Texture2D _texSideSel;
        private static Texture2D _texSideHover;
        private static Texture2D _texCard;
        private static Texture2D _texBox;
        private static Texture2D _texLine;
        private static Texture2D _texBtn;
        private static Texture2D _texBtnHover;
        private static Texture2D _texPrimary;
        private static Texture2D _texPrimaryHover;
        private static Texture2D _texOn;
        private static Texture2D _texOnHover;
        private static Texture2D _texOff;
        private static Texture2D _texOffHover;
        private static Texture2D _texField;
        private static Texture2D _texFieldFocus;
        private static Texture2D _texTrack;
        private static Texture2D _texFill;
        private static Texture2D _texKnob;
        private static Texture2D _texKnobHot;
        private static Texture2D _texGold;
        private static Texture2D _texGrey;
        private static Texture2D _texOrange;
        private static Texture2D _texGreen;
        private static Texture2D _texRed;

        private static GUIStyle _sHit;
        private static GUIStyle _sTitle;
        private static GUIStyle _sSub;
        private static GUIStyle _sPageTitle;
        private static GUIStyle _sIntro;
        private static GUIStyle _sName;
        private static GUIStyle _sKey;
        private static GUIStyle _sDesc;
        private static GUIStyle _sRow;
        private static GUIStyle _sMeta;
        private static GUIStyle _sExample;
        private static GUIStyle _sNote;
        private static GUIStyle _sBtnText;
        private static GUIStyle _sBtnTextHover;
        private static GUIStyle _sBtnTextOff;
        private static GUIStyle _sSmall;
        private static GUIStyle _sSide;
        private static GUIStyle _sSideSel;
        private static GUIStyle _sSideWrap;
        private static GUIStyle _sSideWrapSel;
        private static GUIStyle _sSection;
        private static GUIStyle _sBox;
        private static GUIStyle _sGold;
        private static GUIStyle _sOk;
        private static GUIStyle _sError;
        private static GUIStyle _sField;
        private static GUIStyle _sBadge;
        private static GUIStyle _sOnTag;
        private static GUIStyle _sBy;
        private static GUIStyle _sHint;

        internal const string DiscordUrl = "https://discord.gg/example-invite";
        private static float _sideScroll;
        private static bool _draggingSideBar;
        private static float _sideThumbGrab;
        private static string _onTag;
        private static Vector2 _onTagSize;
        private static float _rebuildSure;
        private static float _smallW;
        private static string _zeroShort;

        private static Texture2D _wheelTex;
        private static Texture2D _rampTex;
        private static Texture2D _ringTex;
        private static PanelCard _colorDrag;
        private static int _colorPart;
        private static float _colorH;
        private static float _colorS;
        private static float _colorV;
        private static Color32 _valuesFor;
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

        /// <summary>
        /// Registers the Mod Manager page with its one on/off setting, then sets Custom to MmPage
        /// so the page gets its list block under the cards.
        /// </summary>
        private static void BuildModManagerPage()
        {
            PanelPage p = AddPage("mg_modmanager", "page_mg_modmanager", "page_mg_modmanager_intro", "piece_artisanstation", false);
            Toggle(p, Cfg.MmOn); p.Custom = MmPage;
        }

        // The group being shown. The first one when none is picked yet.
        private static ModGroup MmCurrentGroup()
        {
            // When the stored group id finds no group, the first catalog group is used and its id
            // is kept, so later frames find it directly. With an empty catalog the result stays
            // null and _mmGroup is unchanged.
            ModGroup g = ModCatalog.Find(_mmGroup);
            if (g == null)
            {
                List<ModGroup> all = ModCatalog.Groups();
                if (all.Count > 0)
                {
                    g = all[0]; _mmGroup = g.Id;
                }
            }
            return g;
        }

        private static string MmGroupName(ModGroup g)
        {
            // The catch-all group with id "other" shows a translated label instead of its own
            // name.
            return g.Id == "other" ? Translation.T("mm_other_mods") : g.Name;
        }

        // Rebuilds the rows only when the page opened, the tab changed, the group
        // changed, the text list changed, another language was picked or an edit
        // landed. Search and the filters work on the kept rows.
        private static void MmRefresh(ModGroup g)
        {
            // The text tab falls back to the player's own language when no other one was picked.
            string lang = _mmLang ?? ModTexts.MyLanguage;
            string ceText = CreatureEdits.Text;
            // Language only counts on the text tab, because the other tabs' rows do not depend on
            // it. Counters are compared by value and edit texts by reference. A frame that sees
            // the same string objects does no work, while saving new text, even with equal
            // content, rebuilds the list.
            bool rebuild = _mmAll == null || g != _mmBuiltGroup || _mmTab != _mmBuiltTab
                || (_mmTab == 3 && lang != _mmBuiltLang)
                || ModTexts.Version != _mmBuiltTexts || Translation.Version != _mmBuiltLangVer
                || CreatureEdits.AppliedVersion != _mmBuiltCe
                || RecipeEdits.AppliedVersion != _mmBuiltRc
                || !ReferenceEquals(ceText, _mmBuiltCeText)
                || !ReferenceEquals(ItemEdits.Text, _mmBuiltIeText)
                || !ReferenceEquals(RecipeEdits.RecipeText, _mmBuiltRcText)
                || !ReferenceEquals(RecipeEdits.PieceText, _mmBuiltPcText);
            if (rebuild)
            {
                // Stamps are stored before the rows are built, so the next call compares against
                // this build.
                _mmBuiltGroup = g; _mmBuiltTab = _mmTab;
                _mmBuiltLang = lang; _mmBuiltTexts = ModTexts.Version;
                _mmBuiltLangVer = Translation.Version; _mmBuiltCe = CreatureEdits.AppliedVersion;
                _mmBuiltRc = RecipeEdits.AppliedVersion;
                _mmBuiltCeText = ceText; _mmBuiltIeText = ItemEdits.Text;
                _mmBuiltRcText = RecipeEdits.RecipeText; _mmBuiltPcText = RecipeEdits.PieceText;
                // Tab 0 builds creature rows, 1 item rows, 2 piece rows; every other tab builds
                // text rows in the chosen language.
                _mmAll = _mmTab == 0 ? MmCreatureRows(g)
                       : _mmTab == 1 ? MmItemRows(g)
                       : _mmTab == 2 ? MmPieceRows(g)
                       : MmTextRows(g, lang);
                // Index by key for MmFind. Rows with a null key, the hardcoded text lines, are
                // left out. When two rows share a key, only the first is kept.
                _mmByKey.Clear();
                for (int j = 0; j < _mmAll.Count; j++)
                {
                    if (_mmAll[j].Key != null && !_mmByKey.ContainsKey(_mmAll[j].Key)) _mmByKey[_mmAll[j].Key] = _mmAll[j];
                }
                // Counters restart at zero for each build and are summed over the unfiltered list,
                // so the labels show totals whatever filter is on.
                _mmCountChanged = _mmCountDone = _mmCountMissing = 0;
                for (int i = 0; i < _mmAll.Count; i++)
                {
                    if (_mmAll[i].Missing) _mmCountMissing++;
                    if (_mmAll[i].Translated) _mmCountDone++;
                    if (_mmAll[i].Changed) _mmCountChanged++;
                }
                _mmChangedLabel = Translation.T("rc_f_changed", _mmCountChanged);
                _mmChangedScale = -1f;
                bool mine = lang == ModTexts.MyLanguage;
                _mmFilterLabels[0] = Translation.T("mm_f_all", _mmAll.Count);
                // Rows are marked Missing only for the player's own language, so for any other
                // language this label reads zero.
                _mmFilterLabels[1] = Translation.T("mm_f_missing", mine ? _mmCountMissing : 0);
                _mmFilterLabels[2] = Translation.T("mm_f_done", _mmCountDone);
            }
            // A null search counts as empty, so the comparison below does not fail on the first
            // frame.
            string search = _mmSearch ?? "";
            // Skips refiltering when nothing was rebuilt and the filter, category, changed-only
            // flag and raw search text all match the last view. The search is compared as typed,
            // so adding a trailing space refilters even though the result is the same.
            if (!rebuild && _mmViewFilter == _mmTextFilter && _mmViewCat == _mmItemCat
                && _mmViewChanged == _mmChangedOnly
                && string.Equals(search, _mmViewStamp, StringComparison.Ordinal)) return;
            _mmViewFilter = _mmTextFilter; _mmViewCat = _mmItemCat; _mmViewChanged = _mmChangedOnly; _mmViewStamp = search;
            _mmShown.Clear(); _mmCapped = false;
            // The query is trimmed and lowercased. Each row's Search text was lowercased when it
            // was built, so the ordinal IndexOf works as a case-insensitive contains. An empty
            // query lets every row through.
            string q = search.Trim().ToLowerInvariant();
            for (int i = 0; i < _mmAll.Count; i++)
            {
                MmRow r = _mmAll[i];
                // The text filters apply only on the text tab. The item category applies only on
                // the items tab and only when it is not All.
                if (_mmTab == 3 && _mmTextFilter == 1 && !r.Missing) continue;
                if (_mmTab == 3 && _mmTextFilter == 2 && !r.Translated) continue;
                if (_mmTab == 1 && _mmItemCat != ItemCategories.Cat.All && r.Cat != (int)_mmItemCat) continue;
                // The changed-only flag is ignored on the text tab, whose rows are never marked
                // Changed.
                if (_mmTab != 3 && _mmChangedOnly && !r.Changed) continue;
                if (q.Length > 0 && r.Search.IndexOf(q, StringComparison.Ordinal) < 0) continue;
                // The list stops at five thousand rows.
                if (_mmShown.Count >= 5000) { _mmCapped = true; break; }
                _mmShown.Add(r);
            }
        }

        // The name the game shows, or the fallback when it has none.
        private static string MmTitle(string token, string fallback)
        {
            string translated = GameAccess.Localize(token);
            // An empty result, or one that starts with '$' or '[', is taken as no name. For
            // example, a returned "$enemy_x" gives the fallback, the prefab key.
            return !string.IsNullOrEmpty(translated) && translated[0] != '$' && translated[0] != '[' ? translated : fallback;
        }

        /// <summary>
        /// One row per creature id whose prefab in the current scene has a Character. Ids with no
        /// prefab or no Character are dropped, and with no scene loaded the list is empty. A row is
        /// Changed when the parsed creature edits hold its key.
        /// </summary>
        private static List<MmRow> MmCreatureRows(ModGroup g)
        {
            List<MmRow> rows = new List<MmRow>(g.Creatures.Count);
            Dictionary<string, CeEntry> ce = CeParsed();
            ZNetScene scene = ZNetScene.instance;
            for (int i = 0; i < g.Creatures.Count; i++)
            {
                string key = g.Creatures[i];
                GameObject prefab = scene != null ? scene.GetPrefab(key) : null;
                Character ch = prefab != null ? prefab.GetComponent<Character>() : null;
                if (ch == null) continue;
                MmRow r = new MmRow();
                r.Key = key;
                r.Title = MmTitle(ch.m_name, key);
                r.Icon = CreatureIcon(key);
                r.Changed = ce.ContainsKey(key);
                // The label adds a boss tag and a changed tag after the title. Search holds the
                // title and the key so either one can be typed.
                r.Label = r.Title + (ch.m_boss ? "   · " + Translation.T("mm_boss") : "")
                        + (r.Changed ? "   • " + Translation.T("rc_tag_changed") : "");
                r.Search = (r.Title + " " + key).ToLowerInvariant();
                rows.Add(r);
            }
            // Sorted by title, ignoring case. List.Sort is not stable, so rows with equal titles
            // may swap places between rebuilds.
            rows.Sort(delegate(MmRow a, MmRow b) { return string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase); });
            return rows;
        }

        /// <summary>
        /// Unlike creatures and pieces, every listed item gets a row even without a prefab. Its
        /// title then falls back to the key, and its category keeps the default value.
        /// </summary>
        private static List<MmRow> MmItemRows(ModGroup g)
        {
            List<MmRow> rows = new List<MmRow>(g.Items.Count);
            Dictionary<string, Dictionary<string, float>> ie = ItemEdits.Parse(ItemEdits.Text);
            Dictionary<string, EditEntry> rc = RecipeEdits.Parse(RecipeEdits.RecipeText);
            // Recipe edits are keyed by the recipe, not the item, so they are
            // matched to the item it makes by name.
            var recipeHit = new HashSet<string>(StringComparer.Ordinal);
            ObjectDB db = ObjectDB.instance;
            // Only recipes whose name is a key in the recipe edit list count. Each one marks the
            // item it makes by that item's prefab name, which is then matched against the item
            // keys below.
            if (rc.Count > 0 && db != null && db.m_recipes != null)
            {
                for (int k = 0; k < db.m_recipes.Count; k++)
                {
                    Recipe rec = db.m_recipes[k];
                    if (rec == null || rec.m_item == null) continue;
                    if (rc.ContainsKey(rec.name))
                        recipeHit.Add(rec.m_item.gameObject.name);
                }
            }
            string changedTag = "   • " + Translation.T("rc_tag_changed");
            for (int i = 0; i < g.Items.Count; i++)
            {
                string key = g.Items[i];
                MmRow r = new MmRow();
                r.Key = key;
                r.Title = GameAccess.ItemName(key);
                r.Icon = GameAccess.ItemIcon(key);
                // An empty name, or one still starting with '$', shows the key instead.
                if (string.IsNullOrEmpty(r.Title) || r.Title[0] == '$') r.Title = key;
                // Item edits and recipe edits both mark an item as Changed; either one is enough.
                r.Changed = ie.ContainsKey(key) || recipeHit.Contains(key);
                r.Label = r.Changed ? r.Title + changedTag : r.Title;
                GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(key) : null;
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                // The category is set only when the item's shared data exists. It drives the
                // items-tab category filter in MmRefresh.
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    r.Cat = (int)ItemCategories.Of(drop.m_itemData.m_shared.m_itemType);
                r.Search = (r.Title + " " + key).ToLowerInvariant();
                rows.Add(r);
            }
            rows.Sort(delegate(MmRow a, MmRow b) { return string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase); });
            return rows;
        }

        /// <summary>
        /// One row per piece id whose prefab has a Piece component, with its own icon. A row is
        /// Changed when the piece edit text has an entry under the piece's prefab key.
        /// </summary>
        private static List<MmRow> MmPieceRows(ModGroup g)
        {
            List<MmRow> rows = new List<MmRow>(g.Pieces.Count);
            ZNetScene scene = ZNetScene.instance;
            Dictionary<string, EditEntry> edits = RecipeEdits.Parse(RecipeEdits.PieceText);
            string changedTag = "   • " + Translation.T("rc_tag_changed");
            for (int i = 0; i < g.Pieces.Count; i++)
            {
                string key = g.Pieces[i];
                GameObject prefab = scene != null ? scene.GetPrefab(key) : null;
                Piece p = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (p == null) continue;
                MmRow r = new MmRow();
                r.Key = key;
                r.Title = MmTitle(p.m_name, key);
                r.Icon = p.m_icon;
                r.Changed = edits.ContainsKey(key);
                r.Label = r.Changed ? r.Title + changedTag : r.Title;
                r.Search = (r.Title + " " + key).ToLowerInvariant();
                rows.Add(r);
            }
            rows.Sort(delegate(MmRow a, MmRow b) { return string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase); });
            return rows;
        }

        private static List<MmRow> MmTextRows(ModGroup g, string lang)
        {
            // One shared set of keys removes duplicates across creatures, items, pieces, the word
            // list and saved entries. The first source to add a key supplies its icon.
            List<MmRow> rows = new List<MmRow>(1024);
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<string, ModText> saved = ModTexts.Of(lang);
            bool mine = lang == ModTexts.MyLanguage;
            ZNetScene scene = ZNetScene.instance;
            ObjectDB db = ObjectDB.instance;

            // Every visible string in the mod, from its own objects.
            Action<string, string, Sprite> add = delegate(string token, string owner, Sprite ic)
            {
                // Empty names and descriptions give no row.
                if (string.IsNullOrEmpty(token)) return;
                // Only tokens starting with '$' are localisation keys. Anything else is fixed text
                // and gets a row with NoKey set and no Key, which MmFind cannot return.
                if (token[0] != '$')
                {
                    // Hardcoded text has no key. Keyed by the owner and the words
                    // so each line is only here once.
                    if (!keys.Add("#" + owner + "#" + token)) return;
                    rows.Add(new MmRow { Key = null, Title = token, Icon = ic, NoKey = true,
                        Label = token + "   · " + Translation.T("mm_no_key"),
                        Search = (token + " " + owner).ToLowerInvariant() });
                    return;
                }
                // A token CleanKey turns into null is skipped. So is a key already added, so two
                // items sharing one name key give a single row.
                string k = ModTexts.CleanKey(token);
                if (k == null || !keys.Add(k)) return;
                rows.Add(MmTextRow(k, ic, saved, mine));
            };
            for (int i = 0; i < g.Creatures.Count; i++)
            {
                GameObject o = scene != null ? scene.GetPrefab(g.Creatures[i]) : null;
                Character c = o != null ? o.GetComponent<Character>() : null;
                // Creatures give only their name; items and pieces give both name and description
                // under one icon.
                if (c != null) add(c.m_name, g.Creatures[i], CreatureIcon(g.Creatures[i]));
            }
            for (int i = 0; i < g.Items.Count; i++)
            {
                GameObject o = db != null ? db.GetItemPrefab(g.Items[i]) : null;
                ItemDrop d = o != null ? o.GetComponent<ItemDrop>() : null;
                if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null) continue;
                Sprite ic = GameAccess.ItemIcon(g.Items[i]);
                add(d.m_itemData.m_shared.m_name, g.Items[i], ic);
                add(d.m_itemData.m_shared.m_description, g.Items[i], ic);
            }
            for (int i = 0; i < g.Pieces.Count; i++)
            {
                GameObject o = scene != null ? scene.GetPrefab(g.Pieces[i]) : null;
                Piece p = o != null ? o.GetComponent<Piece>() : null;
                if (p == null) continue;
                add(p.m_name, g.Pieces[i], p.m_icon);
                add(p.m_description, g.Pieces[i], p.m_icon);
            }

            // The game's own word list, for the base game only.
            Dictionary<string, string> vocab = g.Id == "vanilla" ? ModTexts.Words() : null;
            if (vocab != null)
            {
                foreach (string w in vocab.Keys)
                {
                    if (!keys.Add(w)) continue;
                    rows.Add(MmTextRow(w, null, saved, mine));
                }
            }

            // Entries with no home any more, still in the save.
            if (saved != null && g.Id == "vanilla") foreach (string key in saved.Keys)
            {
                if (!keys.Add(key)) continue;
                rows.Add(MmTextRow(key, null, saved, mine));
            }
            // Keyed rows sort by key and fixed-text rows by their text, all in one
            // case-insensitive order.
            rows.Sort(delegate(MmRow a, MmRow b) { return string.Compare(a.Key ?? a.Title, b.Key ?? b.Title, StringComparison.OrdinalIgnoreCase); });
            return rows;
        }

        // One text row. Saved text wins over the current one.
        private static MmRow MmTextRow(string key, Sprite icon, Dictionary<string, ModText> saved, bool mine)
        {
            // The current game text is read even when saved text exists, because the search text
            // below includes both.
            string use = ModTexts.Current(key);
            ModText s = null;
            // The entry counts as translated only when the save has a non-null entry for the key.
            bool done = saved != null && saved.TryGetValue(key, out s) && s != null;
            // Missing is checked only for the player's own language. Other languages never mark
            // rows as missing.
            bool missing = mine && ModTexts.Missing(key);
            string shown = done ? s.Text : use;
            if (shown == null) shown = "";
            // Newlines become spaces and text over 70 characters is cut. For example, a
            // 100-character line shows its first 70 characters followed by "…".
            string oneLine = shown.Replace('\n', ' ');
            if (oneLine.Length > 70) oneLine = oneLine.Substring(0, 70) + "…";
            // Saved text is tagged as forced or automatic from its Force flag. The missing tag
            // appears only when there is no saved text.
            string tag = done ? "   • " + Translation.T(s.Force ? "mm_tag_forced" : "mm_tag_auto")
                : (missing ? "   • " + Translation.T("mm_tag_missing") : "");
            MmRow r = new MmRow();
            r.Key = key;
            r.Title = key;
            r.Icon = icon;
            r.Translated = done;
            r.Missing = missing;
            // Empty text shows as "…" after the key, so the row never ends in a bare dash.
            r.Label = key + "   — " + (oneLine.Length > 0 ? oneLine : "…") + tag;
            // Search covers the key, the current text and the saved text, so a row can be found by
            // any of them. A null current text adds nothing to the joined string.
            r.Search = (key + " " + use + " " + (done ? s.Text : "")).ToLowerInvariant();
            return r;
        }

        private static MmRow MmFind(string key)
        {
            MmRow r;
            // Null when the list has not been built, since the key index can still hold rows from
            // an earlier build. Also null for a null key, or for a key not indexed.
            return _mmAll == null || key == null || !_mmByKey.TryGetValue(key, out r) ? null : r;
        }

        // Picks an entry and clears what the last one had open.
        private static void MmSelect(string key)
        {
            // Every pick clears the recipe and translation picks, the recipe draft, the creature
            // item picker and its search, and the text being edited. This keeps the new entry from
            // opening with the last one's state.
            _mmSel = key;
            _mmRcPick = 0;
            _mmTrPick = 0;
            _rcSel = null;
            _rcDraft = null;
            _cePicker = false;
            _cePickSearch = "";
            _mmEditFor = null;
            if (_mmTab == 0)
            {
                // Always a fresh object. Moving a number slider writes straight
                // into this one, and if it were still the copy held in
                // _ceParsed the saved list would change with it even before
                // anything is saved again.
                CeEntry e; CeEntry d;
                // A null key, or a creature without saved edits, starts from an empty entry that
                // carries only the key.
                d = key != null && CeParsed().TryGetValue(key, out e) ? e.Clone() : new CeEntry { Key = key };
                // The creature view is dropped so it is rebuilt for the new draft.
                _ceDraft = d; _ceTouched = true; _ceView = null;
            }
            else if (_mmTab == 1)
            {
                // Items hand the key on to IeSelect. Pieces and texts need nothing beyond the
                // clearing above.
                IeSelect(key);
            }
        }

        // The X button in the corner of an open entry. draw is false when it is
        // not shown, so it cannot be hit.
        private static bool DetailClose(Rect box, bool draw)
        {
            // When the button is not drawn, it returns false without calling Button, so no hidden
            // click is seen.
            if (!draw) return false;
            float s = _scale;
            // A 30-unit square inset 8 units from the box's top-right corner, all scaled. At scale
            // 1.5 it is 45 pixels wide and 12 pixels in from the top and right.
            float size = 30f * s;
            return Button(new Rect(box.xMax - size - 8f * s, box.y + 8f * s, size, size), "X");
        }

        // A fresh empty list, so the new tab does not open on the old one.
        private static void MmSetTab(int tab)
        {
            // Picking the current tab again keeps the selection, list and scroll as they are.
            if (_mmTab == tab) return;
            // The selection, mode and the creature, item and recipe drafts are cleared, so no
            // editor stays bound to an entry of the old tab.
            _mmTab = tab; _mmSel = null; _mmMode = 0;
            _rcSel = null; _rcDraft = null; _ceDraft = null;
            _ieDraft = null; _ieKey = null; _mmEditFor = null;
            // Nulling the row list and the search stamp makes the next MmRefresh rebuild and
            // refilter for the new tab.
            _mmLangOpen = false; _mmAll = null; _mmViewStamp = null;
            // The list scrolls back to the top for the new tab.
            MmList.Scroll = 0f;
        }
    }
}
