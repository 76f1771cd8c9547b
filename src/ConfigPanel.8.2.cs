/*
 * Draws the search-results view of the config panel with its own scrolling, and holds the static
 * state that the rest of this partial class shares: table caches, column layouts, search index and
 * results, list states and icon caches. DrawSearchResults reruns the search when it is stale. It
 * then measures every card to get the content height, clamps the scroll offset and draws each
 * result group inside a clipped GUI group. A click on a group header or a card title only records
 * the page and card; OpenFromSearch runs after the group is closed. ScrollToSearchedCard and
 * FlashIfSearched act once on _scrollToCard and _flashCard and then clear them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        /// <summary>
        /// Fixed at six slots.
        /// </summary>
        private static readonly BossTable[] BossTables = new BossTable[6];

        /// <summary>
        /// Column widths as fractions of the table width; they sum to 1.00 (0.30 + 0.17 + 0.15 +
        /// 0.38).
        /// </summary>
        private static readonly float[] OverviewCols = { 0.30f, 0.17f, 0.15f, 0.38f };

        /// <summary>
        /// Sums to 1.00 (0.42 + 0.33 + 0.25).
        /// </summary>
        private static readonly float[] PortalCols = { 0.42f, 0.33f, 0.25f };

        /// <summary>
        /// Sums to 1.00 (0.38 + 0.34 + 0.28).
        /// </summary>
        private static readonly float[] BiomeCols = { 0.38f, 0.34f, 0.28f };

        /// <summary>
        /// Starts at -1, which differs from any positive scale, so the first comparison against the
        /// current scale does not match.
        /// </summary>
        private static float _bsScale = -1f;

        private static readonly int[] PlanSteps = { 5, 10, 20, 30 };

        /// <summary>
        /// Holds one more label than there are steps: five slots for four steps.
        /// </summary>
        private static readonly string[] PlanLabels = new string[PlanSteps.Length + 1];

        private static int _planVersion = -1;

        /// <summary>
        /// Keys match case-insensitively, unlike the Ordinal dictionaries below.
        /// </summary>
        private static readonly Dictionary<string, Sprite> BossItemSprites =
            new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        private static string _mgReason = "";

        private static string _mgBanId = "";

        private static string _mgWlId = "";

        private static string _mgWlName = "";

        private static string _mgAdminId = "";

        private static string _mgAdminName = "";

        private static string _mgModId = "";

        private static string _mgModName = "";

        private static void DrawSearchResults(Rect view)
        {
            // Reruns the search if the query text differs ordinally from the last run, the layout
            // version moved, or the page signature no longer matches the index.
            if (!string.Equals(_searchRun, _search, StringComparison.Ordinal) || _searchRunVersion != LayoutVersion ||
                _indexSignature != PagesSignature())
                RunSearch();

            float pad = 8f * _scale;
            // Reserves pad plus another 8 scaled pixels on the right; for example, a view 600 wide
            // at scale 1 gives cards 584 wide.
            float cardW = view.width - pad - 8f * _scale;
            float gap = 10f * _scale;
            float reserve = 38f * _scale;
            string header = Results.Count == 0
                ? Translation.T("search_none", _search.Trim())
                : Translation.T("search_results", _resultCards, _search.Trim());
            string hint = Translation.T("search_hint");
            float headerH = HeightOf(header, _sPageTitle, cardW);
            float hintH = Results.Count > 0 ? HeightOf(hint, _sMeta, cardW) : 0f;
            // This measuring pass must add exactly what the drawing loop below adds to y: header,
            // 6, hint, 12, then reserve + 6 per group, Height + gap per card and a trailing 6. If
            // one pass changes and the other does not, the scroll range no longer fits the
            // content.
            float total = headerH + 6f * _scale + hintH + 12f * _scale;
            for (int gi = 0; gi < Results.Count; gi++)
            {
                total += reserve + 6f * _scale;
                List<PanelCard> cs = Results[gi].Cards;
                for (int i = 0; i < cs.Count; i++)
                {
                    // Laying out here sets each card's Height, which both this sum and the drawing
                    // pass read.
                    LayoutCard(cs[i], cardW);
                    total += cs[i].Height + gap;
                }

                total += 6f * _scale;
            }

            // Adds a 10-pixel bottom margin. For example, 1000 of content in a 400-high view
            // allows 600 of scroll, and content shorter than the view allows 0.
            _contentHeight = total + 10f * _scale;
            float maxScroll = Mathf.Max(0f, _contentHeight - view.height);
            Event e = Event.current;
            _innerListNow = Rect.zero;
            _viewOrigin = view.position;
            if (e.type == EventType.ScrollWheel && view.Contains(e.mousePosition))
            {
                // Each wheel unit moves 24 scaled pixels. Using the event stops other controls
                // from also acting on it.
                _scroll += e.delta.y * 24f * _scale;
                e.Use();
            }

            // Clamps on every call, not only after wheel input, so the offset stays in range when
            // results shrink.
            _scroll = Mathf.Clamp(_scroll, 0f, maxScroll);
            bool outerEnabled = GUI.enabled;
            // When no control holds the mouse, mouse events outside the view disable controls for
            // this pass. A control that already holds the mouse still gets its release.
            if (e.isMouse && !view.Contains(e.mousePosition) && GUIUtility.hotControl == 0)
                GUI.enabled = false;
            // Opening is deferred until the group is closed and the scrollbar drawn, so the page
            // switch does not happen mid-layout.
            int openPage = -1;
            PanelCard focusCard = null;
            GUI.BeginGroup(view);
            try
            {
                // Group-local coordinates: content starts above the view by the scroll offset.
                float y = -_scroll;
                Label(new Rect(0f, y, cardW, headerH), header, _sPageTitle);
                y += headerH + 6f * _scale;
                if (hintH > 0f) Label(new Rect(0f, y, cardW, hintH), hint, _sMeta);
                y += hintH + 12f * _scale;
                for (int gi = 0; gi < Results.Count; gi++)
                {
                    SearchGroup g = Results[gi];
                    Rect header2 = new Rect(0f, y, cardW, reserve);
                    bool hover = GUI.enabled && header2.Contains(Event.current.mousePosition);
                    Fill(header2, hover ? _texSideHover : _texSide);
                    Fill(new Rect(header2.x, header2.y, 4f * _scale, header2.height), _texGold);
                    float icon = 26f * _scale;
                    PageIcon(new Rect(header2.x + 12f * _scale, header2.y + (reserve - icon) * 0.5f, icon, icon),
                        g.Page);
                    string openHint = Translation.T("search_open");
                    float hintW = Measure(openHint, _sHint).x + 6f * _scale;
                    Label(
                        new Rect(header2.x + 48f * _scale, header2.y + (reserve - 22f * _scale) * 0.5f,
                            cardW - 64f * _scale - hintW, 24f * _scale), g.Title, _sSideSel);
                    Label(new Rect(header2.xMax - hintW - 10f * _scale, header2.y + (reserve - 18f * _scale) * 0.5f,
                        hintW, 20f * _scale), openHint, _sHint);
                    // An invisible button covers the whole header. It opens the group's page
                    // focused on its first card, or on none if the group is empty.
                    if (GUI.Button(header2, GUIContent.none, _sHit))
                    {
                        openPage = g.PageIndex;
                        focusCard = g.Cards.Count > 0 ? g.Cards[0] : null;
                    }

                    y += reserve + 6f * _scale;
                    bool rows = GUI.enabled;
                    // In viewer mode the card controls are drawn disabled.
                    if (_viewer) GUI.enabled = false;
                    for (int i = 0; i < g.Cards.Count; i++)
                    {
                        PanelCard c = g.Cards[i];
                        Rect r = new Rect(0f, y, cardW, c.Height);
                        DrawCard(c, r);
                        // The title hit area stops short of the card's control width plus 32
                        // scaled pixels, so a click on the card's own control does not navigate.
                        Rect title = new Rect(r.x, r.y, r.width - ControlWidth(c) - 32f * _scale,
                            14f * _scale + c.NameH);
                        bool en = GUI.enabled;
                        // Uses the enabled state captured before this method changed it, so titles
                        // stay clickable even when viewer mode disabled the rows.
                        GUI.enabled = outerEnabled;
                        if (GUI.Button(title, GUIContent.none, _sHit))
                        {
                            openPage = g.PageIndex;
                            focusCard = c;
                        }

                        GUI.enabled = en;
                        y += c.Height + gap;
                    }

                    GUI.enabled = rows;
                    y += 6f * _scale;
                }
            }
            finally
            {
                GUI.EndGroup();
                GUI.enabled = outerEnabled;
            }

            ScrollBar(view, pad, maxScroll);
            if (openPage >= 0) OpenFromSearch(openPage, focusCard);
        }

        private static void ScrollToSearchedCard(PanelPage page, float headerH, float gap, float maxScroll)
        {
            // One-shot request: without a target card this does nothing.
            if (_scrollToCard == null) return;
            // Recomputes the card's offset the way the page lays cards out. For example, with
            // headerH 50, gap 10 and two earlier cards of height 100, y is 270; at scale 1 the
            // scroll becomes 258, clamped to maxScroll.
            float y = headerH;
            bool found = false;
            foreach (PanelCard c in page.Cards)
            {
                if (ReferenceEquals(c, _scrollToCard))
                {
                    found = true;
                    break;
                }

                y += c.Height + gap;
            }

            // Cleared even when the card is not on this page, so a stale request cannot jump
            // later.
            _scrollToCard = null;
            if (found) _scroll = Mathf.Clamp(y - 12f * _scale, 0f, maxScroll);
        }

        private static void FlashIfSearched(PanelCard c, Rect r)
        {
            // Matches by reference, so an equal but different card instance does not flash.
            if (_flashCard == null || !ReferenceEquals(c, _flashCard)) return;
            float left = _flashUntil - Time.unscaledTime;
            // Clears the flash once it expires, so later cards stop checking it.
            if (left <= 0f)
            {
                _flashCard = null;
                return;
            }

            // Only paints during Repaint, because other event types draw nothing.
            if (Event.current.type != EventType.Repaint) return;
            Color old = GUI.color;
            // Fades linearly over the last 0.6 s and pulses between 0.55 and 1.0 through
            // |sin(5t)|. For example, with 0.3 s left the alpha swings between 0.275 and 0.5.
            float a = Mathf.Clamp01(left / 0.6f) * (0.55f + 0.45f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 5f)));
            GUI.color = new Color(1f, 1f, 1f, a);
            // The border is at least 2 pixels thick, even at small scales.
            Frame(r, Mathf.Max(2f, 3f * _scale), _texGold);
            GUI.color = old;
        }

        private sealed class BossLine
        {
            internal Sprite Icon;

            internal Sprite[] Icons;

            internal string[] Cells;

            internal int Style;
        }

        private sealed class BossTable
        {
            internal readonly List<BossLine> Lines = new List<BossLine>(12);

            internal float BuiltAt = -10f;

            internal int CfgVersion = -1;

            internal int TrVersion = -1;

            internal string Top;

            internal int TopKind;

            internal float TopW = -1f;

            internal string[] Header;

            internal float[] Cols;

            internal float TopH;
        }

        private sealed class ItemOption
        {
            internal string Prefab;

            internal string Title;
        }

        private sealed class ListState
        {
            internal float Scroll;

            internal string Last = "";
        }

        private static readonly List<PanelPage> Pages = new List<PanelPage>();

        private static readonly List<PanelPage> ViewerPages = new List<PanelPage>();

        private static bool _home = true;

        private static readonly Dictionary<PanelCard, string> FieldText = new Dictionary<PanelCard, string>();

        private static readonly Dictionary<string, PanelCard> ByFieldName =
            new Dictionary<string, PanelCard>(StringComparer.Ordinal);

        private static string _toast = "";

        private static readonly Dictionary<int, float> Pending = new Dictionary<int, float>();

        /// <summary>
        /// TableShown and TableChances both have eleven slots, one per matching index.
        /// </summary>
        private static readonly int[] TableShown = new int[11];

        private static readonly float[] TableChances = new float[11];

        private static string _cmdInput = "";

        private static int _addableVersion = -1;

        private static int _addableCount = -1;

        private static string _addSearch = "";

        private static string _addSelected = "";

        private static readonly Dictionary<string, string> ItemTitles =
            new Dictionary<string, string>(StringComparer.Ordinal);

        private static int _itemsCount = -1;

        private static readonly ListState AddList = new ListState();

        private static readonly ListState FoodList = new ListState();

        /// <summary>
        /// These two lists start with capacities of 256 and 2048 so they do not grow while filling.
        /// </summary>
        private static readonly List<int> _addMatch = new List<int>(256);

        private static readonly List<int> _foodMatch = new List<int>(2048);

        private static string _purgeFor = "";

        private static string _foodSearch = "";

        private static string _foodFor = "";

        private static readonly Dictionary<string, Sprite> CreatureIcons =
            new Dictionary<string, Sprite>(StringComparer.Ordinal);

        private static readonly Dictionary<string, Sprite> FoodIcons =
            new Dictionary<string, Sprite>(StringComparer.Ordinal);

        private static float _scale = 1f;

        private static float _builtScale = -1f;

        private static readonly Color ColBy = new Color(0.37f, 0.83f, 1f);

        private static readonly Color ColGold = new Color(1f, 0.72f, 0.1f);

        private static readonly Color ColText = new Color(0.9f, 0.87f, 0.8f);

        private static readonly Color ColDim = new Color(0.62f, 0.58f, 0.5f);

        private static readonly Color ColExample = new Color(0.62f, 0.82f, 1f);

        private static readonly Color ColGrey = new Color(0.66f, 0.66f, 0.66f);

        private static readonly Color ColOk = new Color(0.55f, 0.9f, 0.45f);

        private static readonly Color ColError = new Color(1f, 0.4f, 0.34f);

        private static readonly GUIContent Content = new GUIContent();

        private static readonly Dictionary<Sprite, Rect> UvCache = new Dictionary<Sprite, Rect>();

        private static int _onTagVersion = -1;

        private static float _onTagScale = -1f;

        private static int _smallWVersion = -1;

        private static float _smallWScale = -1f;

        private static int _zeroShortVersion = -1;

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

        private sealed class Field
        {
            internal float Weight;

            internal bool Fuzzy;

            internal string Text = "";

            /// <summary>
            /// Starts as an empty array, so a new field has no words rather than null.
            /// </summary>
            internal string[] Words = new string[0];
        }

        private sealed class SearchEntry
        {
            /// <summary>
            /// Starts with a capacity of six fields.
            /// </summary>
            internal readonly List<Field> Fields = new List<Field>(6);

            internal PanelPage Page;

            internal int PageIndex;

            internal PanelCard Card;

            internal int Order;
        }

        private sealed class SearchGroup
        {
            internal readonly List<PanelCard> Cards = new List<PanelCard>();

            internal readonly List<float> Scores = new List<float>();

            internal PanelPage Page;

            internal int PageIndex;

            internal float Best;

            internal string Title;
        }

        private static string _search = "";

        private static int _searchRunVersion = -1;

        /// <summary>
        /// Looked up once by reflection when the class is first initialized, not on each use.
        /// </summary>
        private static readonly PropertyInfo ImeMode = FindImeMode();

        private static readonly List<SearchEntry> Index = new List<SearchEntry>(400);

        private static readonly List<SearchGroup> Results = new List<SearchGroup>();

        private static int _indexVersion = -1;

        private static string[] _tokens = new string[0];

        /// <summary>
        /// Holds only the space character.
        /// </summary>
        private static readonly char[] Space = { ' ' };
    }
}
