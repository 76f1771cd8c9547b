/*
 * Holds the static state shared by the configuration panel's views, and draws the page of search
 * results. DrawSearchResults re-runs the search only when the query text, LayoutVersion or the
 * page signature has changed; otherwise it reuses the cached Results and _found lists. It then
 * sums the height of every row and card to size the scroll range, and draws game-object matches
 * first and matching cards grouped by page after them. Clicks are only recorded while drawing, and
 * the page is opened after the GUI group has ended. ScrollToSearchedCard and FlashIfSearched act
 * on the one-shot _scrollToCard target and the timed _flashCard highlight once a page is shown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HarmonyLib;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        private static string _mmGroup = "vanilla";
        private static string _mmSearch = "";
        private static ItemCategories.Cat _mmItemCat = ItemCategories.Cat.All;
        private static ItemCategories.Cat _mmViewCat = ItemCategories.Cat.All;
        private static string _mmEditText = "";
        private static int _mmInfoVer = -1;
        private static int _mmInfoTr = -1;
        private static string _cePickSearch = "";
        private static float _mmRestoreAllAt = -10f;
        private static readonly ListState MmList = new ListState();
        private static readonly ListState MmPickList = new ListState();
        /// <summary>
        /// Ordinal comparison makes key lookups exact and case-sensitive, with no culture rules.
        /// </summary>
        private static readonly Dictionary<string, MmRow> _mmByKey = new Dictionary<string, MmRow>(StringComparer.Ordinal);
        private static readonly List<MmRow> _mmShown = new List<MmRow>(512);
        private static readonly List<int> _cePickMatch = new List<int>(2048);
        /// <summary>
        /// Ten keys, indexed 0 for blunt through 9 for spirit.
        /// </summary>
        private static readonly string[] ResKeys = new string[] { "mm_res_blunt", "mm_res_slash", "mm_res_pierce",
            "mm_res_chop", "mm_res_pickaxe", "mm_res_fire", "mm_res_frost", "mm_res_lightning", "mm_res_poison", "mm_res_spirit" };
        /// <summary>
        /// Each entry is below ten, so each is a valid position in ResKeys. Eight of the ten
        /// positions appear, and 4 (pickaxe) and 9 (spirit) are left out.
        /// </summary>
        private static readonly int[] ResCycle = new int[] { 0, 7, 1, 5, 3, 8, 2, 6 };

        /// <summary>
        /// The dictionary and shown list above hold rows of this type, keyed by Key.
        /// </summary>
        private sealed class MmRow
        {
            internal string Key;
            internal string Title;
            internal string Label;
            internal string Search;
            internal Sprite Icon;
            internal bool Changed;
            internal bool NoKey;
            internal bool Missing;
            internal bool Translated;
            /// <summary>
            /// Starts at -1 rather than zero.
            /// </summary>
            internal int Cat = -1;
        }

        /// <summary>
        /// A game-object hit shown above the card results. Kind 0 is drawn as a creature, 1 as an
        /// item, and any other value as a piece.
        /// </summary>
        internal sealed class MmFound
        {
            internal int Kind;
            internal string Key;
            internal string Title;
            internal string Norm;
            internal string GroupId;
            internal Sprite Icon;
        }

        /// <summary>
        /// These built-for markers start at -1.
        /// </summary>
        private static int _mmBuiltTab = -1;
        private static int _mmBuiltTexts = -1;
        private static int _mmBuiltLangVer = -1;
        private static int _mmBuiltCe = -1;
        private static int _mmBuiltRc = -1;
        private static int _mmViewFilter = -1;
        private static float _mmChangedW = -1f;
        private static float _mmChangedScale = -1f;
        private static readonly string[] _mmFilterLabels = new string[3];
        private static int _mmChipLang = -1;
        private static readonly float[] _mmTabW = new float[4];
        private static float _mmChipScale = -1f;
        private static float _mmTabScale = -1f;
        private static int _mmTabsLang = -1;
        private static readonly string[] _mmTabLabels = new string[4];
        private static readonly int[] _mmTabCounts = new int[4];
        private static int _mmNoteTr = -1;
        private static float _mmAskedAt = -10f;
        private static float _mmEditHW = -1f;
        private static int _ceInfoVer = -1;
        private static List<ItemDrop> _ceAttacks = new List<ItemDrop>();
        private static List<CeDrop> _ceOrigDrops = new List<CeDrop>();
        private static bool _ceTouched = true;
        private static readonly Dictionary<string, string> CeShared = new Dictionary<string, string>(StringComparer.Ordinal);

        private static readonly UnityEngine.Color IePreviewBg = new UnityEngine.Color(0.86f, 0.82f, 0.72f, 1f);
        /// <summary>
        /// Holds three codes. IeReuse below maps four codes, and only "wt" is in both collections.
        /// </summary>
        private static readonly HashSet<string> IeCore = new HashSet<string>(StringComparer.Ordinal) { "wt", "stk", "val" };
        private static readonly Dictionary<string, string> IeReuse = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "wt", "mm_i_weight" }, { "stk", "mm_i_stack" }, { "arm", "mm_i_armor" }, { "dur", "mm_i_durability" } };
        private static int _ieDirtyVer = -1;
        /// <summary>
        /// IeTipMod and IeTipMul share no code, so a code falls into at most one of the two groups.
        /// </summary>
        private static readonly HashSet<string> IeTipMod = new HashSet<string>(StringComparer.Ordinal) {
            "mov", "eir", "hms", "htr", "jps", "ats", "bls", "dgs", "sws", "sns", "rns",
            "se_spd", "se_jump", "se_fall", "se_jsu", "se_asu", "se_bsu", "se_dsu", "se_wsu", "se_hsu", "se_nsu", "se_usu", "se_noi", "se_stl", "se_swp", "se_stg", "se_rsk" };
        private static readonly HashSet<string> IeTipMul = new HashSet<string>(StringComparer.Ordinal) { "se_hreg", "se_sreg", "se_ereg", "se_dmg" };
        private static float _ieTipScale = -1f;
        private static readonly Dictionary<int, string> _ieSkillNames = new Dictionary<int, string>();
        private static int _ieSkillFrame = -1;
        private static int _ieOrigVer = -1;
        private static readonly int[] _ieAtk = new int[3];
        private static readonly int[] _ieSkillId = new int[4];
        private static readonly Dictionary<string, float> _ieOrig = new Dictionary<string, float>(StringComparer.Ordinal);
        /// <summary>
        /// Slot 0 is null and slots 1 to 3 hold codes. It has four slots, the same count as
        /// _ieSkillId.
        /// </summary>
        private static readonly string[] IeSkillCodes = new string[] { null, "sk1t", "sk2t", "skrt" };
        private static readonly string[] IeGroupKeys = new string[] { "ie_g0", "ie_g1", "ie_g2", "ie_g3", "ie_g4", "ie_g5", "ie_g6", "ie_g7", "ie_g8" };

        private static float _mmCostRestoreAt = -10f;
        private static int _mmRkCount = -1;
        private static readonly List<string> _mmRk = new List<string>(4);
        private static int _mmTkTab = -1;
        private static float _mmLeaveAt = -10f;
        private static readonly ListState MmSumList = new ListState();
        private sealed class MmSumRow
        {
            internal int Kind;
            internal string Key;
            internal string Title;
            internal string Label;
            internal string RecipeKey;
            internal Sprite Icon;
        }
        private static readonly List<MmSumRow> _mmSum = new List<MmSumRow>(64);
        private static int _mmSumTx = -1;
        private static int _mmSumTr = -2;
        /// <summary>
        /// Preallocated for up to 4096 entries, so the list does not grow in steps while it fills.
        /// </summary>
        private static readonly List<MmFound> _mmFindAll = new List<MmFound>(4096);
        private static int _mmFindTr = -2;

        private static string _pickSearch = "";
        private static string _pickBuiltFor = "";
        private static string _pickCurrent = "";
        private static bool _pickDirty = true;
        private sealed class PickOption
        {
            internal string Prefab;
            internal string Title;
            internal string Folded;
            internal string IconPrefab;
        }
        /// <summary>
        /// Not readonly, unlike most lists here, so the whole pool list can be replaced rather than
        /// only refilled.
        /// </summary>
        private static List<PickOption> _pickPool = new List<PickOption>();
        private static readonly List<int> _pickMatch = new List<int>(2048);
        private static readonly ListState _pickList = new ListState();
        private static readonly List<string> _pickNames = new List<string>(16);
        private static readonly List<int> _pickAmounts = new List<int>(16);

        /// <summary>
        /// A shared empty list with zero capacity, usable wherever an option list is needed but
        /// none exists.
        /// </summary>
        private static readonly List<PickOption> NoOptions = new List<PickOption>(0);
        private static int _stationPoolCount = -1;
        private static int _spawnerPoolCount = -1;
        /// <summary>
        /// Maps visible row k through _pickMatch to its pool entry. When the title equals the
        /// prefab name, only the name is shown. Otherwise the label is the title followed by two
        /// spaces and the name in brackets, e.g. Title "Axe", Prefab "AxeA" gives "Axe  (AxeA)".
        /// The delegate is stored once and reads the current lists at call time.
        /// </summary>
        private static readonly Func<int, string> PickLabelAt = (int k) => { PickOption o = _pickPool[_pickMatch[k]];
            return o.Title == o.Prefab ? o.Prefab : o.Title + "  (" + o.Prefab + ")"; };
        /// <summary>
        /// With no _pickCard nothing is selected. Pick kinds 4 and 5 allow several choices, so a
        /// row is selected when its prefab is anywhere in _pickNames. Kinds 1 and 2 compare against
        /// the single _pickCurrent with an exact ordinal match. Any other kind returns false.
        /// </summary>
        private static readonly Func<int, bool> PickSelectedAt = (int k) => {
            if (_pickCard == null) { return false; }
            string pre = _pickPool[_pickMatch[k]].Prefab;
            if (_pickCard.Pick == 4 || _pickCard.Pick == 5) { return _pickNames.Contains(pre); }
            return (_pickCard.Pick == 1 || _pickCard.Pick == 2)
                && string.Equals(pre, _pickCurrent, StringComparison.Ordinal); };
        /// <summary>
        /// Uses kind 1 when no card is open. Kind 2 draws a piece icon. Kind 4 looks up a creature
        /// icon by IconPrefab, not Prefab. Every other kind, 1, 3 and 5 included, falls back to
        /// FoodIcon on the prefab name.
        /// </summary>
        private static readonly Func<int, Sprite> PickIconAt = (int k) => {
            PickOption o = _pickPool[_pickMatch[k]];
            int kind = _pickCard != null ? _pickCard.Pick : 1;
            if (kind == 2) { return GameAccess.PieceIcon(o.Prefab); }
            if (kind == 4) { return CreatureIcon(o.IconPrefab); }
            return FoodIcon(o.Prefab); };

        private static int _switchVersion = -1;
        private static int _pfVersion = -1;
        private static float _pfWScale = -1f;
        private static int _pfFpsSample = -1;
        private static readonly string[] PfProfileNames = new string[3];
        private static int _gameVersion = -1;
        private static float _gameCheckAt = -1f;
        private static int _screenVersion = -1;
        private static readonly string[] SrPageIds = new string[] {
            "sr_combat", "sr_gather", "sr_move", "sr_craft" };
        private static readonly string[] SrIcons = new string[] { "MaceIron", "PickaxeIron", "CapeFeather", "MeadTasty" };
        private static readonly string[] StoneWhoKeys = new string[] { "us_who_0", "us_who_1", "us_who_2" };
        private static readonly string[] StoneAreaKeys = new string[] { "us_area_0", "us_area_1" };
        private static readonly string[] StoneFilterKeys = new string[] { "us_filter_0", "us_filter_1" };
        private static readonly string[] DrawerLenKeys = new string[] { "dr_len_0", "dr_len_1", "dr_len_2" };
        private static readonly string[] StoneMapKeys = new string[] { "us_map_0", "us_map_1", "us_map_2" };

        private static readonly BossTable[] BossTables = new BossTable[6];
        /// <summary>
        /// The column fractions add up to 1.00, as do those of PortalCols and BiomeCols, so the
        /// columns fill the whole table width.
        /// </summary>
        private static readonly float[] OverviewCols = new float[] { 0.30f, 0.17f, 0.15f, 0.38f };
        private static readonly float[] PortalCols = new float[] { 0.42f, 0.33f, 0.25f };
        private static readonly float[] BiomeCols = new float[] { 0.38f, 0.34f, 0.28f };
        private sealed class BossLine
        {
            internal Sprite Icon;
            internal Sprite[] Icons;
            internal string[] Cells;
            internal int Style;
        }

        /// <summary>
        /// Each table keeps its own BuiltAt time and its config and translation versions, so one
        /// table can be rebuilt without touching the others.
        /// </summary>
        private sealed class BossTable
        {
            internal string Top;
            internal int TopKind;
            internal string[] Header;
            internal float[] Cols;
            internal readonly List<BossLine> Lines = new List<BossLine>(12);
            internal float TopH;
            internal float BuiltAt = -10f;
            internal int CfgVersion = -1;
            internal int TrVersion = -1;
            internal float TopW = -1f;
        }

        private static float _bsScale = -1f;
        /// <summary>
        /// Four steps but five label slots, one more label than there are steps.
        /// </summary>
        private static readonly int[] PlanSteps = new int[] { 5, 10, 20, 30 };
        private static readonly string[] PlanLabels = new string[5];
        private static int _planVersion = -1;
        /// <summary>
        /// Ignores case in lookups, unlike the ordinal dictionaries around it.
        /// </summary>
        private static readonly Dictionary<string, Sprite> BossItemSprites = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        private static string _rcPickSearch = "";
        private static readonly ListState RcPickList = new ListState();
        private sealed class RcRow
        {
            internal string Key;
            internal string Title;
            internal Recipe R;
            internal Piece P;
        }
        private static readonly Dictionary<string, RcRow> _rcByKey = new Dictionary<string, RcRow>(StringComparer.Ordinal);
        private static readonly List<int> _rcPickMatch = new List<int>(2048);
        private static int _rcDataTab = -1;
        private static int _rcDataApplied = -1;
        private static int _rcDataLang = -1;
        private static int _rcDataCount = -1;
        private sealed class RcOrig
        {
            internal bool Enabled;
            internal string Station;
            internal CraftingStation StationObj;
            internal int Level = 1;
            internal int Amount = 1;
            internal List<EditReq> Reqs = new List<EditReq>();
        }

        private static string _mgReason = "";
        private static string _mgBanId = "";
        private static string _mgWlId = "";
        private static string _mgWlName = "";
        private static string _mgAdminId = "";
        private static string _mgAdminName = "";
        private static string _mgModId = "";
        private static string _mgModName = "";

        private static readonly GUIStyle[] _sCfTag = new GUIStyle[3];
        private static readonly List<string> _cfAreaText = new List<string>(8);
        private static readonly List<float> _cfAreaH = new List<float>(8);
        private static readonly List<int> _cfAreaState = new List<int>(8);

        private static readonly List<PlaceIcon> _places = new List<PlaceIcon>(48);
        private static readonly List<string> _placeExtra = new List<string>(8);
        private static float _placesAt = -100f;
        private static string _placeSearch = "";
        /// <summary>
        /// Both refs are built once at type initialisation by GameFixes.Ref from a field name.
        /// Minimap and ZoneSystem each have a field named m_locationIcons, but with different
        /// types: a sprite-data list here and a position-to-name map below.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.LocationSpriteData>> PlaceSpritesRef =
            GameFixes.Ref<Minimap, List<Minimap.LocationSpriteData>>("m_locationIcons");
        private static readonly AccessTools.FieldRef<ZoneSystem, Dictionary<Vector3, string>> PlacesOnMapRef =
            GameFixes.Ref<ZoneSystem, Dictionary<Vector3, string>>("m_locationIcons");
        private static float _extraAt = -1f;

        private static readonly List<PanelPage> Pages = new List<PanelPage>();
        private static readonly List<PanelPage> ViewerPages = new List<PanelPage>();
        private static readonly List<PanelPage> PerfPages = new List<PanelPage>();
        private static bool _home = true;

        private static readonly Dictionary<PanelCard, string> FieldText
            = new Dictionary<PanelCard, string>();

        private static readonly Dictionary<string, PanelCard> ByFieldName
            = new Dictionary<string, PanelCard>(StringComparer.Ordinal);

        private static string _toast = "";
        private static readonly Dictionary<int, float> Pending = new Dictionary<int, float>();
        private static readonly int[] TableShown = new int[11];
        private static readonly float[] TableChances = new float[11];
        private static readonly CmdListState _blockList = new CmdListState { Control = "UQ_BlockCmd" };
        private static readonly CmdListState _allowList = new CmdListState { Control = "UQ_AllowCmd" };
        private static readonly List<MonRow> _monRows = new List<MonRow>(40);
        private static int _monLang = -1;
        private static float _monWidth = -1f;
        private static float _monScale = -1f;
        private static int _monAgeSec = -1;
        private static int _addableVersion = -1;
        private static int _addableCount = -1;
        private static string _addSearch = "";
        private static string _addSelected = "";
        private sealed class ItemOption
        {
            internal string Prefab;
            internal string Title;
        }
        /// <summary>
        /// One per scrolling list. It holds that list's scroll offset and its Last string, so
        /// separate lists do not share a scroll position.
        /// </summary>
        private sealed class ListState
        {
            internal float Scroll;
            internal string Last = "";
        }
        private static readonly Dictionary<string, string> ItemTitles = new Dictionary<string, string>(StringComparer.Ordinal);
        private static int _itemsCount = -1;
        private static readonly ListState AddList = new ListState();
        private static readonly ListState FoodList = new ListState();
        private static readonly List<int> _addMatch = new List<int>(256);
        private static readonly List<int> _foodMatch = new List<int>(2048);
        private static string _purgeFor = "";
        private static string _foodSearch = "";
        private static string _foodFor = "";
        private static readonly Dictionary<string, Sprite> CreatureIcons = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Sprite> FoodIcons = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        private static readonly string[] ChestFacesKeys = new string[] { "chest_faces_0", "chest_faces_1", "chest_faces_2", "chest_faces_3" };
        private static readonly string[] ChestStyleKeys = new string[] { "chest_style_0", "chest_style_1", "chest_style_2" };
        /// <summary>
        /// The default scale is 1. Every size in the drawing code below is multiplied by _scale.
        /// </summary>
        private static float _scale = 1f;
        /// <summary>
        /// -1 cannot equal any positive scale, so it never matches _scale.
        /// </summary>
        private static float _builtScale = -1f;
        private static readonly Color ColBy = new Color(0.37f, 0.83f, 1.00f, 1f);
        private static readonly Color ColGold = new Color(1.00f, 0.72f, 0.10f, 1f);
        private static readonly Color ColText = new Color(0.90f, 0.87f, 0.80f, 1f);
        private static readonly Color ColDim = new Color(0.62f, 0.58f, 0.50f, 1f);
        private static readonly Color ColExample = new Color(0.62f, 0.82f, 1.00f, 1f);
        private static readonly Color ColGrey = new Color(0.66f, 0.66f, 0.66f, 1f);
        private static readonly Color ColOk = new Color(0.55f, 0.90f, 0.45f, 1f);
        private static readonly Color ColError = new Color(1.00f, 0.40f, 0.34f, 1f);
        private static readonly GUIContent Content = new GUIContent();
        private static readonly Dictionary<Sprite, Rect> UvCache = new Dictionary<Sprite, Rect>();
        private static int _onTagVersion = -1;
        private static float _onTagScale = -1f;
        private static int _smallWVersion = -1;
        private static float _smallWScale = -1f;
        private static int _zeroShortVersion = -1;
        private static readonly Dictionary<string, string> ColorTyped = new Dictionary<string, string>();
        /// <summary>
        /// ColorFields, ColorLetters and ColorValues all have four slots in the same order: hex
        /// first, then R, G and B.
        /// </summary>
        private static readonly string[] ColorFields = new string[] { "uq_col_hex", "uq_col_r", "uq_col_g", "uq_col_b" };
        private static readonly string[] ColorLetters = new string[] { "#", "R", "G", "B" };
        private static readonly string[] ColorValues = new string[4];
        private static readonly List<KeyValuePair<Setting, object>> ColorChanges = new List<KeyValuePair<Setting, object>>(3);

        private sealed class CnRow
        {
            internal string Name;
            internal string Tag;
            internal string Metrics;
            internal string Limit;
            internal float Score;
            internal int Tex;
        }
        private static readonly List<CnRow> _cnRows = new List<CnRow>(16);
        private static int _cnBuiltLang = -1;

        private static int _cnAgeShown = -1;
        private static int _cnAgeLang = -1;
        private static int _cnAgeCount = -1;
        private static string _cnAgeText = "";

        private static readonly ListState CdList = new ListState();
        private static string _cdSelAccount = "";
        private static float _cdListAskedAt = -100f;
        private static string _cdArmFile = "";

        /// <summary>
        /// A weighted piece of searchable text. Text and Words default to empty rather than null,
        /// so an unfilled field can be read without null checks.
        /// </summary>
        private sealed class Field
        {
            internal float Weight;
            internal bool Fuzzy;
            internal string Text = "";
            internal string[] Words = new string[0];
        }

        private static string _search = "";
        private static int _searchRunVersion = -1;
        /// <summary>
        /// Set once by FindImeMode during type initialisation.
        /// </summary>
        private static readonly PropertyInfo ImeMode = FindImeMode();
        private sealed class SearchEntry
        {
            internal PanelPage Page;
            internal int PageIndex;
            internal PanelCard Card;
            internal int Order;
            internal readonly List<Field> Fields = new List<Field>(6);
        }
        private sealed partial class SearchGroup
        {
            internal PanelPage Page;
            internal int PageIndex;
            internal float Best;
            internal string Title;
        }
        private static readonly List<SearchEntry> Index = new List<SearchEntry>(400);
        private static readonly List<SearchGroup> Results = new List<SearchGroup>();
        private static int _indexVersion = -1;
        private static readonly List<MmFound> _found = new List<MmFound>(8);
        private static string[] _tokens = new string[0];
        /// <summary>
        /// The separator array for splitting on single spaces.
        /// </summary>
        private static readonly char[] Space = new char[] { ' ' };

        /// <summary>
        /// Draws the results into view and defers any navigation until the GUI group is closed. It
        /// assumes RunSearch fills Results, _found and _resultCards.
        /// </summary>
        private static void DrawSearchResults(Rect view)
        {
            // Searches again only when the query text differs from the text last searched, the
            // layout version has moved, or the page set's signature has changed. Otherwise the
            // cached results are drawn again, so no search runs on each frame.
            if (!string.Equals(_searchRun, _search, StringComparison.Ordinal)
                || _searchRunVersion != LayoutVersion || _indexSignature != PagesSignature())
            { RunSearch(); }

            float barW = 8f * _scale;
            // The usable width leaves room for the 8-unit scrollbar plus an 8-unit margin. For
            // example, a 600-wide view at scale 1 gives w = 584.
            float w = view.width - barW - 8f * _scale;
            float gap = 10f * _scale;
            float rowH = 38f * _scale;
            // With card matches the heading counts them. With only game-object hits it uses the
            // "only" text. With neither it reports that nothing was found. The query is trimmed
            // for display in each case.
            string head = Results.Count > 0
                ? Translation.T("search_results", _resultCards, _search.Trim())
                : Translation.T(_found.Count > 0 ? "mm_search_only" : "search_none", _search.Trim());
            string hint = Translation.T("search_hint");
            float headH = HeightOf(head, _sPageTitle, w);
            // The hint takes space only when card results exist. With zero height it is neither
            // drawn nor measured into the total.
            float hintH = Results.Count > 0 ? HeightOf(hint, _sMeta, w) : 0f;
            // This height sum must match the y steps taken while drawing below, step for step, or
            // the scroll limit will cut off or overshoot content. For example, at scale 1 two
            // game-object rows add 26 + 2 × 42 + 10 = 120.
            float total = headH + 6f * _scale + hintH + 12f * _scale;
            if (_found.Count > 0) { total += 26f * _scale + _found.Count * (rowH + 4f * _scale) + 10f * _scale; }
            for (int r = 0; r < Results.Count; r++)
            {
                total += rowH + 6f * _scale;
                List<PanelCard> rc = Results[r].Cards;
                // LayoutCard sets each card's Height for the current width before it is summed.
                // Drawing below reads that same Height, so this call has to come first.
                for (int c = 0; c < rc.Count; c++) { LayoutCard(rc[c], w); total += rc[c].Height + gap; }
                total += 6f * _scale;
            }
            // A bottom padding of 10 is added. maxScroll stays 0 when everything fits, which pins
            // _scroll to the top.
            _contentHeight = total + 10f * _scale;
            float maxScroll = Mathf.Max(0f, _contentHeight - view.height);
            Event e = Event.current;
            _innerListNow = Rect.zero;
            _viewOrigin = view.position;
            // The wheel scrolls 24 units per delta step, times the scale, and only while the
            // pointer is over the view. Use() consumes the event so nothing else scrolls with it.
            if (e.type == EventType.ScrollWheel && view.Contains(e.mousePosition))
            { _scroll += e.delta.y * 24f * _scale; e.Use(); }
            _scroll = Mathf.Clamp(_scroll, 0f, maxScroll);

            bool guiEnabled = GUI.enabled;
            // Mouse events outside the view turn the controls off, so the rows here ignore clicks
            // made elsewhere. A hotControl other than 0 means a control already holds the mouse,
            // and that drag is left working.
            if (e.isMouse && !view.Contains(e.mousePosition) && GUIUtility.hotControl == 0) { GUI.enabled = false; }
            // The click targets are only recorded here. They are acted on after EndGroup and the
            // scrollbar, so the page switch does not happen halfway through drawing.
            int openIdx = -1;
            PanelCard scrollTo = null;
            MmFound openFound = null;
            // Coordinates inside the group are relative to view. The finally block always closes
            // the group and restores GUI.enabled, even if a card throws while drawing.
            GUI.BeginGroup(view);
            try
            {
                // Content is shifted up by the scroll offset, and the group clips what falls
                // outside the view.
                float y = -_scroll;
                Label(new Rect(0f, y, w, headH), head, _sPageTitle); y += headH + 6f * _scale;
                if (hintH > 0f) { Label(new Rect(0f, y, w, hintH), hint, _sMeta); }
                y += hintH + 12f * _scale;

                if (_found.Count > 0)
                {
                    Label(new Rect(0f, y, w, 22f * _scale), Translation.T("mm_search_head").ToUpperInvariant(), _sSection);
                    y += 26f * _scale;
                    for (int m = 0; m < _found.Count; m++)
                    {
                        MmFound mf = _found[m];
                        Rect row = new Rect(0f, y, w, rowH);
                        // Hover highlighting follows GUI.enabled, so rows do not light up while
                        // clicks are being ignored.
                        bool hot = GUI.enabled && row.Contains(Event.current.mousePosition);
                        Fill(row, hot ? _texSideHover : _texSide);
                        float iconS = 30f * _scale;
                        Thumb(new Rect(row.x + 10f * _scale, row.y + (rowH - iconS) * 0.5f, iconS, iconS), mf.Icon);
                        string kind = Translation.T(mf.Kind == 0 ? "mm_k_creature" : mf.Kind == 1 ? "mm_k_item" : "mm_k_piece");
                        Label(new Rect(row.x + 50f * _scale, row.y + (rowH - 22f * _scale) * 0.5f, w - 60f * _scale, 24f * _scale), mf.Title + "   · " + kind, _sSideSel);
                        // An invisible button covers the whole row, so a click anywhere on it
                        // opens that object.
                        if (GUI.Button(row, GUIContent.none, _sHit)) { openFound = mf; }
                        y += rowH + 4f * _scale;
                    }
                    y += 10f * _scale;
                }

                for (int r = 0; r < Results.Count; r++)
                {
                    SearchGroup g = Results[r];
                    Rect bar = new Rect(0f, y, w, rowH);
                    bool hot = GUI.enabled && bar.Contains(Event.current.mousePosition);
                    Fill(bar, hot ? _texSideHover : _texSide);
                    // A 4-unit gold stripe marks the left edge of each page bar.
                    Fill(new Rect(bar.x, bar.y, 4f * _scale, bar.height), _texGold);
                    float pSize = 26f * _scale;
                    PageIcon(new Rect(bar.x + 12f * _scale, bar.y + (rowH - pSize) * 0.5f, pSize, pSize), g.Page);
                    string open = Translation.T("search_open");
                    float openW = Measure(open, _sHint).x + 6f * _scale;
                    // The title width is reduced by the measured width of the "open" text so the
                    // two labels do not overlap.
                    Label(new Rect(bar.x + 48f * _scale, bar.y + (rowH - 22f * _scale) * 0.5f, w - 64f * _scale - openW, 24f * _scale), g.Title, _sSideSel);
                    Label(new Rect(bar.xMax - openW - 10f * _scale, bar.y + (rowH - 18f * _scale) * 0.5f, openW, 20f * _scale), open, _sHint);
                    // Clicking a page bar opens that page at its first matched card, or at no card
                    // if the group is empty.
                    if (GUI.Button(bar, GUIContent.none, _sHit)) { openIdx = g.PageIndex; scrollTo = g.Cards.Count > 0 ? g.Cards[0] : null; }
                    y += rowH + 6f * _scale;

                    bool savedRo = GUI.enabled;
                    // In read-only mode the card controls are drawn disabled. savedRo restores the
                    // earlier state after the group's cards.
                    if (ReadOnly) { GUI.enabled = false; }
                    for (int c = 0; c < g.Cards.Count; c++)
                    {
                        PanelCard card = g.Cards[c];
                        Rect r2 = new Rect(0f, y, w, card.Height);
                        DrawCard(card, r2);
                        // The click area covers the card's name strip: 14 units plus the name
                        // height, and as wide as the card minus its control and a 32-unit margin.
                        // Clicking there jumps to the card without reaching its control.
                        Rect hit = new Rect(r2.x, r2.y, r2.width - ControlWidth(card) - 32f * _scale, 14f * _scale + card.NameH);
                        // The state from before this method changed it is restored around this one
                        // button, so read-only mode does not block jumping to a card.
                        bool guiOn = GUI.enabled; GUI.enabled = guiEnabled;
                        if (GUI.Button(hit, GUIContent.none, _sHit)) { openIdx = g.PageIndex; scrollTo = card; }
                        GUI.enabled = guiOn;
                        y += card.Height + gap;
                    }
                    GUI.enabled = savedRo;
                    y += 6f * _scale;
                }
            }
            finally
            {
                GUI.EndGroup();
                GUI.enabled = guiEnabled;
            }
            // The scrollbar is drawn outside the group, against the full view and the maxScroll
            // computed above.
            ScrollBar(view, barW, maxScroll);
            // Opening a page takes precedence and returns early, so a game-object row is opened
            // only when no page was chosen.
            if (openIdx >= 0) { OpenFromSearch(openIdx, scrollTo); return; }
            if (openFound != null) { MmOpenFound(openFound); }
        }

        /// <summary>
        /// Scrolls once to _scrollToCard by adding up the heights of the cards above it. It relies
        /// on each card's Height already being laid out at the current width.
        /// </summary>
        private static void ScrollToSearchedCard(PanelPage page, float headerH, float gap, float maxScroll)
        {
            if (_scrollToCard == null) { return; }
            // Counting starts below the page header, and each earlier card adds its height plus
            // the gap.
            float y = headerH;
            bool found = false;
            foreach (PanelCard c in page.Cards)
            {
                if (ReferenceEquals(c, _scrollToCard)) { found = true; break; }
                y += c.Height + gap;
            }
            // The target is cleared whether or not it was found, so this scrolls only once per
            // request and a card missing from the page is dropped. For example, with headerH 100,
            // two earlier cards of 80, gap 10 and scale 1, y = 280 and the scroll becomes 268.
            _scrollToCard = null;
            // The 12-unit offset leaves a little space above the card. The clamp keeps the result
            // within 0 to maxScroll.
            if (found) { _scroll = Mathf.Clamp(y - 12f * _scale, 0f, maxScroll); }
        }

        /// <summary>
        /// Draws a pulsing gold frame around the card found by search until _flashUntil passes.
        /// </summary>
        private static void FlashIfSearched(PanelCard c, Rect r)
        {
            if (_flashCard == null || !ReferenceEquals(c, _flashCard)) { return; }
            float left = _flashUntil - Time.unscaledTime;
            // When the time runs out the highlight is cleared, so later calls return at the first
            // check.
            if (left <= 0f) { _flashCard = null; return; }
            // The frame is drawn only on repaint. Other events return here, but the expiry check
            // above still runs for them.
            if (Event.current.type != EventType.Repaint) { return; }
            Color was = GUI.color;
            // The sine term pulses the alpha between 0.55 and 1. The first factor stays at 1 until
            // the last 0.6 seconds, then fades to 0. For example, with 0.3 seconds left the alpha
            // swings between 0.275 and 0.5.
            float a = Mathf.Clamp01(left / 0.6f) * (0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 5f)));
            GUI.color = new Color(1f, 1f, 1f, a);
            // The frame is at least 2 units thick at any scale, and 3 units at scale 1.
            Frame(r, Mathf.Max(2f, 3f * _scale), _texGold);
            // The previous tint is put back so the frame's alpha does not spill into later
            // drawing.
            GUI.color = was;
        }

    }
}
