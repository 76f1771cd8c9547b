using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class StoragePanel
    {
        // Shared with ChestSearch, which can be off while this one is on — so
        // both ask before reading the keyboard, and neither tears focus away.
        internal static bool Typing;

        /// <summary>
        /// A missing config entry counts as off.
        /// </summary>
        internal static bool On => Cfg.NearbyChests != null && Cfg.NearbyChests.Value;
        private static float Range => ChestTake.Range;

        private const string Control = "uq_storage_find";
        private const float RefreshSeconds = 1f;

        private struct Row
        {
            internal string Key;
            internal string Name;
            internal Sprite Icon;
            internal int Count;
            internal string CountText;
        }

        private static readonly List<Row> Rows = new List<Row>(64);

        // Counted and named once a list is built: item names are resolved through
        // the global `localize` object, and that was being paid for every item on
        // every chest every time this rebuilt — which is the same stall ChestSearch
        // had to be rebuilt around.
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> Folded = new Dictionary<string, string>();
        private static int _namesLang = -1;
        /// <summary>
        /// Reused on every rebuild, to avoid allocating a fresh list each time.
        /// </summary>
        private static readonly List<Container> Snap = new List<Container>(256);
        private static readonly Dictionary<string, int> InChest = new Dictionary<string, int>();
        private static readonly Comparison<Row> ByName =
            (a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase);
        private static int _builtVersion = -2;
        private static ItemCategories.Cat _builtCat = (ItemCategories.Cat)(-1);
        private static int _builtLang = -1;
        private static int _builtTake = -1;
        private static string _query = "";
        private static ItemCategories.Cat _cat = ItemCategories.Cat.All;
        private static string _builtQuery;
        private static Vector3 _builtPos;
        private static float _builtAt;
        private static int _chests;
        private static float _scroll;
        private static bool _shown;
        internal static bool Shown => _shown;

        internal static Rect ShownRect;

        // The footer is the one place that is not a fixed string: it says what the
        // current tab is. It is built once per change rather than every frame,
        // which would allocate inside OnGui forever.
        private static string _footText;
        private static ItemCategories.Cat _footCat = (ItemCategories.Cat)(-1);
        private static int _footLang = -1;

        // The title carries the chest count, and is rebuilt only when that or the
        // language changes.
        private static int _titleChests = -1;
        private static int _titleLang = -1;
        private static string _title = "";

        private static int _placeFrame = -1;
        private static bool _placeOk;
        private static Rect _placeRect;

        // The copy of the game's own window and its item slots.
        private const int PoolMax = 64;
        private static GameObject _bkgGo;
        private static InventoryGui _bkgGui; // the InventoryGui the clones were made for
        private static bool _bkgNorm;
        private static bool _gameFailed;   // the game's look could not be copied: plain panel instead
        private static bool _sbDrag;

        private static readonly GameObject[] CellGo = new GameObject[PoolMax];
        private static readonly bool[] CellNorm = new bool[PoolMax];
        private static readonly Transform[][] CellParts = new Transform[PoolMax][];
        private static readonly string[] CellText = new string[PoolMax];
        private static readonly Rect[] CellRectLast = new Rect[PoolMax];
        private static readonly float[] CellPlacedAt = new float[PoolMax];

        private static float _colorsAt;
        private static int _scrollRow;

        // The layout is worked out a few times a second or on a screen resize,
        // not on every GUI pass, and the backdrop is re-placed only when the
        // window has moved.
        private static float _geoAt;
        private static int _geoW, _geoH;
        private static Rect _bkgLast;
        private static float _bkgAt;
        private static bool _geoOk;
        private static bool _geoSettle;
        private static bool _hostSeen;
        private static Rect _hostPrev;
        private static float _hostAt;

        // The game's window moves only when something else opens or closes — a
        // bag, a workbench — but while it does it runs a multi-frame ease.
        // Copying it onto the clone on every one of those frames redraws every
        // backdrop of the window. Hold the layout until it has stopped.
        private static Rect _win, _titleR, _searchR, _footR, _sbR;
        private static float _gx, _gy, _cell, _gap, _bs, _bsGap, _btnX, _btnY;
        private static int _cols, _rowsVis;

        private static string _tipToken;
        private static ItemDrop.ItemData _tipItem;
        private static bool _tipOn;
        private static Rect _tipR;
        private static float _tipUntil;
        private static bool _restLooked;
        private static Transform _restShared;

        private static bool _prewarmed;

        private static readonly FieldInfo DragField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");

        // --- visibility -------------------------------------------------

        // The game's container window or the stand window being open means
        // something else owns the screen.
        private static bool Wanted(Player p)
        {
            // The window is never shown while the player is dead, the settings panel is open, or
            // the game's inventory is closed.
            if (!On || p == null || p.IsDead() || ConfigPanel.IsOpen) return false;
            if (InventoryGui.instance == null || !InventoryGui.IsVisible()) return false;

            var m_container = InventoryGui.instance.m_container;
            if (m_container != null && m_container.gameObject.activeInHierarchy) return false;
            if (StandWindow.IsOpen) return false;

            // When the sanctuary option is on, the window appears only inside an active sanctuary.
            return Cfg.NearbyChestsSanctuary == null || !Cfg.NearbyChestsSanctuary.Value
                || (WardSystem.SanctuaryOn && WardSystem.InSanctuary(p.transform.position));
        }

        internal static void Tick()
        {
            // Warmed here, so the window is already there when it first opens;
            // done once, after which Prewarm() returns straight away.
            try { Prewarm(); } catch { _prewarmed = true; }

            if (!Wanted(Player.m_localPlayer))
            {
                if (_shown) Hide();
                return;
            }
            _shown = true;
            // The counts are refreshed at most once a second, and every placing,
            // query and category change rebuilds inside OnGui — an every-frame
            // rebuild here was the cost that mattered.
        }

        private static void Hide()
        {
            _shown = false;
            HideClones();
            // Keyboard focus is taken away only when this window held it, so ChestSearch keeps its
            // own focus.
            if (Typing) GUIUtility.keyboardControl = 0;
            Typing = false;
            try { if (QolUi.HasFocus(Control)) GUI.FocusControl(null); } catch { }
            ChestTake.Cancel();
            TakeAmount.CloseFor();
        }

        private static void Rebuild(Player p)
        {
            int ver = ContainerRegistry.Version;
            Vector3 pos = p.transform.position;
            float now = Time.unscaledTime;
            // The list is reused unless something it depends on has changed: the registry version,
            // query, tab, language, a finished take, or the player moving two units or more (the
            // squared distance 4 is 2 × 2). Even then it is redone once RefreshSeconds has passed,
            // so counts drift by at most a second.
            if (ver == _builtVersion && _query == _builtQuery && _cat == _builtCat && _builtLang == Translation.Version
                && _builtTake == ChestTake.Finished
                && (pos - _builtPos).sqrMagnitude < 4f && now - _builtAt < RefreshSeconds) return;
            _builtVersion = ver;
            _builtQuery = _query;
            _builtCat = _cat;
            _builtPos = pos;
            _builtAt = now;
            _builtLang = Translation.Version;
            _builtTake = ChestTake.Finished;

            bool keepOne = ChestTake.KeepOne;
            Rows.Clear();
            Counts.Clear();
            Icons.Clear();

            // The display names are per-item, not per-chest: the global localize
            // object is looked up for every item otherwise.
            if (_namesLang != Translation.Version) { _namesLang = Translation.Version; Names.Clear(); Folded.Clear(); }

            _chests = 0;
            long mine = p.GetPlayerID();
            float r2 = Range * Range;
            string q = ConfigPanel.Norm(_query ?? "");

            ContainerRegistry.Snapshot(Snap);
            for (int c = 0; c < Snap.Count; c++)
            {
                Container cont = Snap[c];
                if (cont == null) continue;

                if ((cont.transform.position - pos).sqrMagnitude > r2) continue;
                if (!ChestTake.Visible(cont, mine)) continue;

                Inventory inv = cont.GetInventory();
                if (inv == null) continue;

                _chests++;
                // Counted per chest first, so that keep-one leaves one of each item type in every
                // chest rather than one overall. With keep-one on, a chest holding two stacks of 5
                // wood gives 9, and a chest holding a single wood gives nothing.
                InChest.Clear();
                List<ItemDrop.ItemData> items = inv.GetAllItems();
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData it = items[i];
                    if (it == null || it.m_shared == null) continue;
                    if (!ItemCategories.Matches(_cat, it.m_shared.m_itemType)) continue;

                    string raw = it.m_shared.m_name;
                    string folded;
                    if (!Folded.TryGetValue(raw, out folded))
                    {
                        ChestSearch.LocalName(raw, out string loc, out folded);
                        Names[raw] = loc;
                        Folded[raw] = folded;
                    }
                    if (q.Length > 0 && folded.IndexOf(q, StringComparison.Ordinal) < 0) continue;

                    if (!Icons.ContainsKey(raw))
                    {
                        Sprite icon = null;
                        try { icon = it.GetIcon(); } catch { }
                        Icons[raw] = icon;
                    }
                    InChest.TryGetValue(raw, out int counted);
                    // A stack reported as 0 or less still counts as one item.
                    InChest[raw] = counted + Mathf.Max(1, it.m_stack);
                }

                foreach (KeyValuePair<string, int> kv in InChest)
                {
                    // With keep-one on, one item of each type stays behind in each chest. A chest
                    // whose total would be zero adds nothing.
                    int left = keepOne ? kv.Value - 1 : kv.Value;
                    if (left <= 0) continue;
                    Counts.TryGetValue(kv.Key, out int has);
                    Counts[kv.Key] = has + left;
                }
            }

            // Every key in Counts went through the Folded branch, which fills Names, and through
            // the Icons check in this same rebuild. Both lookups therefore always find it, even
            // though Icons is cleared each time and Names is not.
            foreach (KeyValuePair<string, int> kv in Counts)
                Rows.Add(new Row {
                    Key = kv.Key, Name = Names[kv.Key], Icon = Icons[kv.Key], Count = kv.Value, CountText = QolUi.Num(kv.Value)
                });
            Rows.Sort(ByName);
        }

        private static void Click(string key, string name, Sprite icon, int button, bool shift)
        {
            if (string.IsNullOrEmpty(key)) return;

            // Right-click takes one item, shift-click opens the amount dialog, and a plain click
            // takes up to one full stack.
            if (button == 1)
            {
                ChestTake.Begin(key, 1);
                return;
            }
            if (shift)
            {
                TakeAmount.Open(key, name, icon);
                return;
            }

            ItemDrop.ItemData it = ChestTake.Sample(Player.m_localPlayer, key);
            // No sample means the item is no longer nearby, and the click does nothing.
            if (it == null) return;
            ChestTake.Begin(key, Mathf.Max(1, it.m_shared.m_maxStackSize));
        }

        private static string FootLine(ItemCategories.Cat hovered, bool hovering)
        {
            string status = ChestTake.Status;
            // A take in progress reports its status here before any tab hint.
            if (status != null) return status;
            if (hovering) return ItemCategories.Name(hovered);
            if (_cat == ItemCategories.Cat.All) return Translation.T("sp_hint");

            // Rebuilt only when the tab or the language changes.
            if (_footText == null || _footCat != _cat || _footLang != Translation.Version)
            {
                _footCat = _cat;
                _footLang = Translation.Version;
                _footText = ItemCategories.Name(_cat) + "  ·  " + Translation.T("sp_hint");
            }
            return _footText;
        }

        // --- placement ---------------------------------------------------

        /// <summary>The panel's size and where it goes, laid out once per frame.</summary>
        private static bool Place(float s, out Rect panel)
        {
            panel = default(Rect);
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return false;

            // The game's own windows — never a panel that belongs to anything else.
            float left = float.MaxValue, right = float.MinValue, top = float.MaxValue, bottom = float.MinValue;
            foreach (Component w in new Component[] { gui.m_player, gui.m_crafting, gui.m_container, gui.m_infoPanel })
            {
                if (w == null || !w.gameObject.activeInHierarchy) continue;
                if (!QolUi.ScreenRect(w, out Rect r)) continue;
                // Rects under 10 px wide are ignored, since they are not real windows.
                if (r.width < 10f) continue;
                left = Mathf.Min(left, r.xMin);
                right = Mathf.Max(right, r.xMax);
                top = Mathf.Min(top, r.yMin);
                bottom = Mathf.Max(bottom, r.yMax);
            }
            // No visible game window was found, so there is nothing to place the panel beside.
            if (right <= left) return false;

            float margin = Mathf.Round(12f * s);
            float edge = Mathf.Round(8f * s);
            float wantW = Mathf.Round(340f * s);
            float minW = Mathf.Round(200f * s);
            // At least 360 px scaled, or as tall as the game's windows, but never taller than the
            // screen minus its edges.
            float height = Mathf.Min(Mathf.Max(bottom - top, Mathf.Round(360f * s)), Screen.height - edge * 2f);
            // The panel is aligned with the windows' top, but pulled up so its bottom stays on
            // screen.
            float y = Mathf.Max(edge, Mathf.Min(top, Screen.height - edge - height));

            float roomRight = Screen.width - edge - (right + margin);
            float roomLeft = left - margin - edge;

            // The right side is preferred; the left is used only when the right has less than the
            // minimum width.
            if (roomRight >= minW)
            {
                panel = new Rect(right + margin, y, Mathf.Min(wantW, roomRight), height);
                return true;
            }
            if (roomLeft >= minW)
            {
                float w = Mathf.Min(wantW, roomLeft);
                panel = new Rect(left - margin - w, y, w, height);
                return true;
            }

            // No side has room. Cover the player panel rather than lose the window.
            float cover = Mathf.Min(Mathf.Round(260f * s), Screen.width - edge * 2f);
            panel = new Rect(Screen.width - edge - cover, y, cover, height);
            return true;
        }

        // --- the game's own window, cloned -------------------------------

        /// <summary>Whether a rect is covered by the game's own item tooltip.
        /// On a repaint nothing of ours is drawn or hit-tested there: the
        /// tooltip is what is there to be seen.</summary>
        private static bool UnderTip(Rect r) => _tipOn && r.Overlaps(_tipR);

        private static void HideClones()
        {
            SlotGameTip.Hide(1);
            UiClone.Hide(_bkgGo);
            for (int i = 0; i < PoolMax; i++) UiClone.Hide(CellGo[i]);
        }

        private static void ResetClones(InventoryGui gui)
        {
            if (_bkgGo != null) UnityEngine.Object.Destroy(_bkgGo);
            _bkgGo = null;
            _bkgNorm = false;
            for (int i = 0; i < PoolMax; i++)
            {
                if (CellGo[i] != null) UnityEngine.Object.Destroy(CellGo[i]);
                CellGo[i] = null;
                CellNorm[i] = false;
                CellParts[i] = null;
                CellText[i] = null;
            }
            _bkgGui = gui;
            _gameFailed = false;
            _prewarmed = false;
        }

        /// <summary>Lays the window out from the game's player window and its
        /// slot size: under that window when no container window is open, else
        /// beside the game's windows with as many of the inventory's columns as
        /// fit, never fewer than three.</summary>
        private static bool Layout(InventoryGui gui, float s)
        {
            Player p = Player.m_localPlayer;
            Transform bg = gui.m_player != null ? gui.m_player.Find("Bkg") : null;
            if (bg == null || p == null) return false;
            if (!QolUi.ScreenRect(bg, out Rect winRect)) return false;

            if (!ExtraSlots.VanillaRows(gui, winRect, out float cell, out float gap, out float padX, out float padY))
                return false;

            // The game's window eases to each new place and size, and mid-ease the
            // layout would be worked out against a window that is gone a frame
            // later — hold the last layout until it has stopped moving.
            float now = Time.unscaledTime;
            // _hostSeen false makes the first sighting count as moving. The layout is held for one
            // more check after a reopen, so it is never worked out against a window seen only
            // once.
            if (now - _hostAt > 1f) _hostSeen = false; // a gap this long is a reopen, not the same ease
            _hostAt = now;
            bool moving = !_hostSeen
                          || Mathf.Abs(winRect.xMin - _hostPrev.xMin) > 0.5f || Mathf.Abs(winRect.yMax - _hostPrev.yMax) > 0.5f
                          || Mathf.Abs(winRect.width - _hostPrev.width) > 0.5f || Mathf.Abs(winRect.height - _hostPrev.height) > 0.5f;
            _hostPrev = winRect;
            _hostSeen = true;
            // While the host window is moving, this returns false with _geoSettle set. DrawGame
            // then retries after 0.05 s instead of 0.2 s, and reports success so the plain panel
            // is not drawn in the meantime.
            _geoSettle = moving; // retry soon, and keep retrying until it has settled
            if (moving) return false;

            Inventory inv = p.GetInventory();
            // The grid copies the inventory's width, kept between 3 and 8 columns. With no
            // inventory it uses 8.
            int cols = inv != null ? Mathf.Clamp(inv.GetWidth(), 3, 8) : 8;
            float edge = Mathf.Round(8f * s);

            // First choice: under the player window, when no container window is
            // open there; the sides below stay the fallback when it does not fit.
            if (gui.m_container == null || !gui.m_container.gameObject.activeInHierarchy)
            {
                // The panel starts 12% of a cell below the player window.
                float wallTop = winRect.yMax + Mathf.Round(cell * 0.12f);
                if (Fit(winRect.xMin, winRect.width, wallTop, Screen.height - edge - wallTop, cols, cell, gap, padX, padY, s))
                    return true;
            }

            float left = float.MaxValue, right = float.MinValue, top = float.MaxValue;
            foreach (Component v in new Component[] { gui.m_player, gui.m_crafting, gui.m_container, gui.m_infoPanel })
            {
                if (v == null || !v.gameObject.activeInHierarchy) continue;
                if (!QolUi.ScreenRect(v, out Rect r)) continue;
                if (r.width < 10f) continue;
                left = Mathf.Min(left, r.xMin);
                right = Mathf.Max(right, r.xMax);
                top = Mathf.Min(top, r.yMin);
            }
            if (right <= left) return false;

            top = Mathf.Max(edge, top);
            float maxH = Screen.height - edge - top;

            float margin = Mathf.Round(12f * s);
            float minPad = Mathf.Max(padX, Mathf.Round(16f * s));
            // The widest column count is tried first, on the right and then on the left. The loop
            // stops at the first width that has room on either side.
            for (int c = cols; c >= 3; c--)
            {
                float w = padX + c * cell + (c - 1) * gap + minPad;
                if (Screen.width - edge - (right + margin) >= w)
                    return Fit(right + margin, w, top, maxH, c, cell, gap, padX, padY, s);
                if (left - margin - edge >= w)
                    return Fit(left - margin - w, w, top, maxH, c, cell, gap, padX, padY, s);
            }

            // No side has room even for three columns. The panel is pinned to the right screen
            // edge, and may cover the game's windows there.
            float tooWide = padX + 3f * cell + 2f * gap + minPad;
            return Fit(Screen.width - edge - tooWide, tooWide, top, maxH, 3, cell, gap, padX, padY, s);
        }

        /// <summary>Lays out a panel of the given width and height budget. False
        /// when the category tabs come out too small or fewer than two rows fit
        /// on screen.</summary>
        private static bool Fit(float x, float winW, float top, float maxH, int cols,
                                float cell, float gap, float padX, float padY, float s)
        {
            // The grid's width; when it is wide enough, the title and the search
            // share one line above it.
            float w = cols * cell + (cols - 1) * gap;
            // The title and search share a line only when the grid is at least five and a half
            // cells wide. Six columns always qualify; five qualify only when four gaps add up to
            // at least half a cell.
            bool side = w >= cell * 5.5f;

            float titleGap = Mathf.Round(Mathf.Max(6f * s, padY * 0.4f));
            float bottom = Mathf.Round(3f * s);

            // The title line keeps a readable height rather than shrinking with the cell.
            float titleMin = Mathf.Round(Mathf.Max(26f * s, cell * 0.4f));

            // The category tabs run in one centred row, as large as the grid's
            // width allows.
            int nGroups = ItemCategories.Order.Length;
            float groupGap = Mathf.Round(bottom);
            // Each tab is square, at most 40% of a cell, and shrinks so that all tabs and their
            // gaps fit within the grid width.
            float tabH = Mathf.Floor(Mathf.Min(cell * 0.4f, (w - (nGroups - 1) * groupGap) / nGroups));

            if (tabH < 10f || maxH <= 0f) return false;

            float x0 = x + padX;
            float y = top + titleGap;

            // Title and search side by side on a wide grid, one above the other otherwise.
            if (side)
            {
                _titleR = new Rect(x0, y, w * 0.5f - bottom, titleMin);
                _searchR = new Rect(x0 + w * 0.5f, y, w * 0.5f, titleMin);
                y += titleMin + bottom;
            }
            else
            {
                _titleR = new Rect(x0, y, w, titleMin);
                y += titleMin + bottom;
                _searchR = new Rect(x0, y, w, titleMin);
                y += titleMin + bottom;
            }

            float tabsW = nGroups * tabH + (nGroups - 1) * groupGap;
            _btnX = x0 + Mathf.Round((w - tabsW) * 0.5f);
            _btnY = y;
            _bs = tabH;
            _bsGap = groupGap;

            y += tabH + bottom * 2f;

            // Whatever height is left goes to the rows, rounded down, at most
            // eight and never more than the pool of cells holds.
            float footH = Mathf.Round(side ? cell * 0.4f : cell * 0.64f);
            // Adding one gap back is needed because n rows take n cells and only n − 1 gaps. With
            // 300 px left after the header, footer and margins, cell 64 and gap 4, this gives (300
            // + 4) / 68 = 4 rows.
            int rows = Mathf.FloorToInt((maxH - (y - top) - footH - titleGap - bottom + gap) / (cell + gap));
            if (rows < 2) return false;
            rows = Mathf.Min(rows, 8);
            // Keeps the visible grid within the 64 pooled cells, since each visible cell is a
            // pooled clone.
            if (cols * rows > PoolMax) rows = PoolMax / cols;
            float gridH = rows * (cell + gap) - gap;

            _gx = x0; _gy = y;
            _cell = cell; _gap = gap; _cols = cols; _rowsVis = rows;

            // The footer along the bottom; and the scrollbar in the strip between
            // the grid and the panel's right edge.
            _footR = new Rect(x0, y + gridH + bottom, w, footH);
            float spare = x + winW - (x0 + w);
            // The scrollbar starts a quarter of the way into the spare strip and takes 40% of it,
            // never less than 4 px wide.
            _sbR = new Rect(x0 + w + spare * 0.25f, y, Mathf.Max(4f, spare * 0.4f), gridH);

            // The window's height is the header, grid and footer plus the title gap again, so the
            // top and bottom margins match.
            _win = new Rect(x, top, winW, y - top + gridH + bottom + footH + titleGap);
            return true;
        }

        /// <summary>The game's "Bkg" window, copied behind our panel. Hides the
        /// copy when it cannot be placed.</summary>
        private static bool Background(InventoryGui gui)
        {
            if (_bkgGo == null)
            {
                Transform src = gui.m_player != null ? gui.m_player.Find("Bkg") : null;
                if (src == null) return false;
                _bkgGo = UiClone.Make(src, gui.m_player, "UQ_NearBkg", true, false);
                if (_bkgGo == null) return false;
                _bkgGo.transform.SetAsFirstSibling();
            }

            // Re-placed only when the window moves, has just been made, or half a
            // second has passed — not for every call.
            if (_bkgGo.activeSelf && _bkgNorm && _win == _bkgLast && Time.unscaledTime - _bkgAt < 0.5f) return true;
            if (UiClone.Place(_bkgGo, _win, ref _bkgNorm)) { _bkgLast = _win; _bkgAt = Time.unscaledTime; return true; }

            UiClone.Hide(_bkgGo);
            return false;
        }

        private static Rect CellRect(int i)
        {
            int r = i / _cols, c = i % _cols;
            return new Rect(_gx + c * (_cell + _gap), _gy + r * (_cell + _gap), _cell, _cell);
        }

        private static int CellAt(Vector2 mouse)
        {
            // The mouse is checked against each visible cell in turn. A point between cells or
            // outside the grid gives -1.
            int n = _cols * _rowsVis;
            for (int i = 0; i < n; i++) if (CellRect(i).Contains(mouse)) return i;
            return -1;
        }

        private static bool DrawGame(Player p, float s)
        {
            InventoryGui gui = InventoryGui.instance;
            Event e = Event.current;
            if (gui == null || e == null) return false;

            // The copy of the game's window belongs to the InventoryGui it was made
            // for: a new one means the objects the clones were made from are gone.
            if (!ReferenceEquals(_bkgGui, gui)) ResetClones(gui);
            if (_gameFailed) return false;

            try
            {
            // The layout is worked out a few times a second or on a size change:
            // repeating it on every GUI pass was the flicker (see UiClone).
            if (Time.unscaledTime >= _geoAt || Screen.width != _geoW || Screen.height != _geoH)
            {
                _geoSettle = false;
                _geoOk = Layout(gui, s);
                // The next layout check is sooner while the host window is still easing.
                _geoAt = Time.unscaledTime + (_geoSettle ? 0.05f : 0.2f);
                _geoW = Screen.width;
                _geoH = Screen.height;
                // Zeroing the backdrop time makes Background re-place it on the next repaint.
                _bkgAt = 0f; // the backdrop is re-placed whenever the window is

                // The cells are re-placed with it.
                for (int k = 0; k < PoolMax; k++) CellPlacedAt[k] = 0f;
            }
            if (!_geoOk)
            {
                HideClones();
                // True here means "still settling": OnGui returns without drawing the plain panel.
                // False, when the layout simply did not fit, lets OnGui fall back to the plain
                // panel for this pass.
                return _geoSettle; // no frame where our window stood alone over a moving one
            }

            ShownRect = _win;

            Rebuild(p);
            Vector2 mouse = e.mousePosition;
            // Escape clears the search focus only while typing, and is used up so it does not
            // close the game's inventory.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && Typing) { GUIUtility.keyboardControl = 0; e.Use(); }

            // The number of item rows, rounded up and never 0, so the scrollbar maths below never
            // divides by zero. For example, 17 items in 8 columns make 3 rows; with 2 visible,
            // maxScroll is 1.
            int rows = Mathf.Max(1, (Rows.Count + _cols - 1) / _cols);
            int maxScroll = Mathf.Max(0, rows - _rowsVis);
            // Clamped on every pass, because a rebuild can shrink Rows under a scroll position
            // that was valid before.
            _scrollRow = Mathf.Clamp(_scrollRow, 0, maxScroll);

            // Checked on the repaint: where the game's tooltip is shown, nothing
            // of ours is drawn over it.
            _tipOn = e.type == EventType.Repaint && SlotGameTip.Visible(out _tipR);

            // The window's own background behind everything, copied from the player panel:
            // the grid and its title sit on one unbroken window.
            if (e.type == EventType.Repaint)
            {
                if (!Background(gui))
                {
                    _gameFailed = true;
                    HideClones();
                    Plugin.Warn("Nearby chests window: the game's window could not be copied; the plain panel is used.");
                    return false;
                }
            }

            if (e.type == EventType.Repaint && !UnderTip(_titleR))
            {
                if (_title == null || _titleChests != _chests || _titleLang != Translation.Version)
                {
                    _titleChests = _chests;
                    _titleLang = Translation.Version;
                    _title = Translation.T("sp_title", _chests);
                }
                TextFit.Label(_titleR, _title, QolUi.Title);
            }

            // The search field, with its hint while it is empty and unfocused.
            bool searchOver = e.type == EventType.Repaint && UnderTip(_searchR);
            // When the tooltip covers the field on a repaint, the field is not drawn and the query
            // is kept as it is.
            string typed = searchOver ? _query : QolUi.TextField(_searchR, Control, _query, 40);
            // Any change to the query sends the view back to the top.
            if (!string.Equals(typed, _query, StringComparison.Ordinal)) { _query = typed ?? ""; _scrollRow = 0; }
            if (!searchOver && string.IsNullOrEmpty(_query) && !QolUi.HasFocus(Control) && e.type == EventType.Repaint)
                TextFit.Label(new Rect(_searchR.x + 8f * s, _searchR.y, _searchR.width - 12f * s, _searchR.height),
                              Translation.T("find_hint"), QolUi.Desc);

            ItemCategories.Cat[] order = ItemCategories.Order;
            int hotGroup = -1;
            for (int i = 0; i < order.Length; i++)
            {
                Rect cr = new Rect(_btnX + i * (_bs + _bsGap), _btnY, _bs, _bs);

                // Skipped on a repaint where the game's tooltip covers it.
                if (e.type == EventType.Repaint && UnderTip(cr)) continue;

                bool inside;
                if (ItemCategories.Button(cr, order[i], _cat == order[i], out inside))
                {
                    // Clicking the active tab again returns to All.
                    _cat = _cat == order[i] ? ItemCategories.Cat.All : order[i];
                    _scrollRow = 0;
                }
                if (inside) hotGroup = i;
            }

            if (e.type == EventType.ScrollWheel && _win.Contains(mouse))
            {
                _scrollRow = Mathf.Clamp(_scrollRow + (e.delta.y > 0f ? 1 : -1), 0, maxScroll);
                e.Use();
            }

            // The thumb is sized to the visible share of the rows, but never less than 12% of the
            // track. With a 200 px track showing 4 of 10 rows, it is 80 px tall.
            float bh = Mathf.Max(_sbR.height * 0.12f, _sbR.height * _rowsVis / rows);
            if (bh > _sbR.height) bh = _sbR.height;
            // The grab area is 4 px wider than the drawn bar on each side, so the thin bar is
            // easier to hit.
            Rect bar = new Rect(_sbR.x - 4f, _sbR.y, _sbR.width + 8f, _sbR.height);
            if (e.type == EventType.MouseDown && e.button == 0 && bar.Contains(mouse)) { _sbDrag = true; e.Use(); }
            if (_sbDrag && (e.type == EventType.MouseDown || e.type == EventType.MouseDrag))
            {
                float span = Mathf.Max(1f, _sbR.height - bh);
                // The thumb's centre follows the cursor, and the position along the free track is
                // turned into a whole row between 0 and maxScroll.
                _scrollRow = maxScroll > 0 ? Mathf.Clamp(Mathf.RoundToInt((mouse.y - _sbR.y - bh * 0.5f) / span * maxScroll), 0, maxScroll) : 0;
                e.Use();
            }
            // Any mouse release ends a drag, even one outside the window, so the drag cannot
            // stick.
            if (e.type == EventType.MouseUp) _sbDrag = false;

            if (e.type == EventType.Repaint)
            {
                // A thin dark track with a coloured slider, in the game's manner.
                if (!UnderTip(_sbR))
                {
                    QolUi.Fill(_sbR, new Color(0f, 0f, 0f, 0.35f));
                    float by = _sbR.y + (maxScroll > 0 ? (_sbR.height - bh) * _scrollRow / maxScroll : 0f);
                    QolUi.Fill(new Rect(_sbR.x, by, _sbR.width, bh), new Color(0.93f, 0.58f, 0.18f, 0.95f));
                }

                if (!UnderTip(_footR))
                    TextFit.Label(_footR, FootLine(hotGroup >= 0 ? order[hotGroup] : ItemCategories.Cat.All, hotGroup >= 0), QolUi.Desc);
            }

            int hot = CellAt(mouse);
            bool dragging = DraggingItem();

            // The cloned slots are updated on the repaint only.
            if (e.type == EventType.Repaint && !DrawCells(gui, p, mouse, hot, dragging))
            {
                _gameFailed = true;
                HideClones();
                Plugin.Warn("Nearby chests window: the game's slots could not be copied; the plain panel is used.");
                return false;
            }

            // A press that started a scrollbar drag has already been used and is not treated as a
            // take.
            if (e.type == EventType.MouseDown && _win.Contains(mouse) && !_sbDrag)
            {
                // A press anywhere on the window is ours, so it does not fall
                // through to the game's window underneath; on a filled cell it
                // takes from the chests.
                int shown = (_scrollRow + (hot >= 0 ? hot / _cols : 0)) * _cols + (hot >= 0 ? hot % _cols : 0);

                // Nothing is taken while the game has an item on the cursor. The press is still
                // used either way.
                if (hot >= 0 && shown < Rows.Count && (e.button == 0 || e.button == 1) && !dragging)
                    Click(Rows[shown].Key, Rows[shown].Name, Rows[shown].Icon, e.button, e.shift);
                e.Use();
            }

            // Mirrored for Plugin.WantsKeyboard, which reads it between GUI passes.
            Typing = QolUi.HasFocus(Control);
            return true;
            }
            catch (Exception ex)
            {
                _gameFailed = true;
                HideClones();
                Plugin.Warn("Nearby chests window: " + ex.Message + "; the plain panel is used.");
                return false;
            }
        }

        /// <summary>Copies the game's own window and a few item slots ahead of
        /// time, while the game's window is shut and hidden, so the slots are
        /// ready before the window first opens.</summary>
        private static void Prewarm()
        {
            if (!On || _gameFailed || _prewarmed) return;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null || gui.m_playerGrid == null || InventoryGui.IsVisible()) return;
            if (!ReferenceEquals(_bkgGui, gui)) ResetClones(gui);

            GameObject prefab = ExtraSlots.GridPrefab?.GetValue(gui.m_playerGrid) as GameObject;
            if (prefab == null) { _prewarmed = true; return; }

            if (_bkgGo == null)
            {
                Transform src = gui.m_player.Find("Bkg");
                if (src != null)
                {
                    _bkgGo = UiClone.Make(src, gui.m_player, "UQ_NearBkg", true, false);
                    if (_bkgGo != null) _bkgGo.transform.SetAsFirstSibling();
                }
                // Only the backdrop is made on this tick; the cells wait for the following ticks.
                return; // placed on the next GUI pass
            }

            string[] parts = ExtraSlots.ItemParts;
            int n = 0;
            // At most four cells are made per tick, and only among the first 40 of the pool. Once
            // a pass makes none, prewarming stops for good.
            for (int i = 0; i < 40 && n < 4; i++)
            {
                if (CellGo[i] != null) continue;
                GameObject go = UiClone.Make(prefab.transform, gui.m_player, "UQ_NearCell" + i, true, false);
                if (go == null) { _prewarmed = true; return; }
                UiClone.DarkenCell(prefab.transform, go, parts, new Color(0f, 0f, 0f, 0.32f), prefab.transform); // refined on first draw
                CellGo[i] = go;
                CellNorm[i] = false;
                CellParts[i] = null;
                CellText[i] = null;
                n++;
            }
            if (n == 0) _prewarmed = true;
        }

        private static bool DrawCells(InventoryGui gui, Player p, Vector2 mouse, int hot, bool dragging)
        {
            // Reset on every pass, so the resting cell is looked up at most once per pass, and
            // only when a new clone needs it.
            _restLooked = false;   // filled lazily the first time a pooled cell needs it
            _restShared = null;

            Transform live = ExtraSlots.LiveCell(gui);
            if (live == null)
            {
                GameObject src = ExtraSlots.GridPrefab != null && gui.m_playerGrid != null
                    ? ExtraSlots.GridPrefab.GetValue(gui.m_playerGrid) as GameObject : null;
                if (src != null) live = src.transform;
            }
            if (live == null) return false;

            // The resting slot's colours are borrowed back from the live grid
            // every two seconds, so the copies keep matching the game's own slots.
            Transform rest = null;
            // rest stays null between the two-second refreshes, so existing clones are recoloured
            // only on those passes.
            if (Time.unscaledTime >= _colorsAt)
            {
                _colorsAt = Time.unscaledTime + 2f;
                rest = ExtraSlots.RestingCell(gui, mouse);
            }

            int made = 0;
            string[] parts = ExtraSlots.ItemParts;
            int n = _cols * _rowsVis;

            // Pooled cells beyond the visible grid are hidden.
            for (int j = n; j < PoolMax; j++) UiClone.Hide(CellGo[j]);

            for (int i = 0; i < n; i++)
            {
                GameObject go = CellGo[i];
                if (go == null)
                {
                    // A fresh clone is dressed right away from the resting cell's
                    // colours, or darkened from the prefab's own look when none was
                    // found; at most six are made per pass.
                    if (made >= 6) continue; // spread the work over passes
                    made++;

                    go = UiClone.Make(live, gui.m_player, "UQ_NearCell" + i, true, false);
                    if (go == null) return false;
                    if (rest == null && !_restLooked) { _restLooked = true; _restShared = ExtraSlots.RestingCell(gui, mouse); }
                    Transform from = rest ?? _restShared;
                    GameObject prefabSrc = ExtraSlots.GridPrefab != null && gui.m_playerGrid != null
                        ? ExtraSlots.GridPrefab.GetValue(gui.m_playerGrid) as GameObject : null;
                    if (from == null || !UiClone.CopyShownColors(from, go, parts))
                        UiClone.DarkenCell(live, go, parts, new Color(0f, 0f, 0f, 0.32f),
                            prefabSrc != null ? prefabSrc.transform : null);

                    CellGo[i] = go;
                    CellNorm[i] = false;
                    CellParts[i] = null;
                    CellText[i] = null;
                }
                else if (rest != null)
                {
                    UiClone.CopyShownColors(rest, go, parts);
                }

                Rect want = CellRect(i);
                // A cell is re-placed when it is hidden, not yet normalised, moved, or was last
                // placed half a second ago or more. Resetting CellPlacedAt after a layout forces a
                // re-place.
                if (!go.activeSelf || !CellNorm[i] || want != CellRectLast[i] || Time.unscaledTime - CellPlacedAt[i] >= 0.5f)
                {
                    if (!UiClone.Place(go, want, ref CellNorm[i])) return false;
                    CellRectLast[i] = want;
                    CellPlacedAt[i] = Time.unscaledTime;
                }

                // The item parts are looked up — by name — once per cell and kept.
                Transform[] cellParts = CellParts[i];
                if (cellParts == null)
                {
                    cellParts = new Transform[parts.Length];
                    for (int t = 0; t < parts.Length; t++) cellParts[t] = go.transform.Find(parts[t]);
                    CellParts[i] = cellParts;
                }

                int at = (_scrollRow + i / _cols) * _cols + i % _cols;
                bool has = at < Rows.Count;
                Row row = has ? Rows[at] : default(Row);

                for (int t = 0; t < parts.Length; t++)
                {
                    Transform part = cellParts[t];
                    if (part == null) continue;

                    // The icon shows only for a filled cell with a sprite, the amount for any
                    // filled cell, and the selection frame only on the hovered cell while nothing
                    // is being dragged. Any other part is switched off.
                    bool on = parts[t] == "icon" ? (has && row.Icon != null) :
                              parts[t] == "amount" ? has :
                              parts[t] == "selected" ? (i == hot && !dragging) : false;
                    if (part.gameObject.activeSelf != on) part.gameObject.SetActive(on);
                    if (!on) continue;

                    if (parts[t] == "icon") UiClone.SetSprite(part, row.Icon, Color.white);
                    else if (parts[t] == "amount" && CellText[i] != row.CountText) { CellText[i] = row.CountText; UiClone.SetLabel(part, row.CountText); }
                }
                // An empty cell forgets its last text, so if the same count returns later it is
                // written again.
                if (!has) CellText[i] = null; // a refill must rewrite it
            }

            if (hot >= 0 && !dragging)
            {
                int shown = (_scrollRow + hot / _cols) * _cols + hot % _cols;
                if (shown < Rows.Count)
                {
                    string key = Rows[shown].Key;
                    // The sample item behind the tooltip is fetched again when the hovered key
                    // changes, when none was found, or after one second.
                    if (_tipToken != key || _tipItem == null || Time.unscaledTime > _tipUntil)
                    {
                        _tipToken = key;
                        _tipItem = ChestTake.Sample(p, key);
                        _tipUntil = Time.unscaledTime + 1f;
                    }
                    // Returning here keeps the tooltip up; every other path hides it.
                    if (_tipItem != null && SlotGameTip.Show(gui, CellGo[hot], _tipItem, 1))
                        return true;
                }
            }
            SlotGameTip.Hide(1);
            return true;
        }

        internal static void OnGui()
        {
            if (!_shown)
            {
                if (Typing) { Typing = false; GUIUtility.keyboardControl = 0; }
                return;
            }

            Player p = Player.m_localPlayer;
            if (p == null) return;

            // While the amount dialog is open, only layout and repaint get through, so clicks and
            // keys are left to the dialog.
            if (TakeAmount.IsOpen && Event.current.type != EventType.Repaint && Event.current.type != EventType.Layout) return;

            float s = QolUi.Scale;
            // True means the game-look window handled this pass. Otherwise its clones are hidden
            // and the plain panel is drawn.
            if (DrawGame(p, s)) return;
            HideClones();

            // Laid out once per frame: the pass kinds each asked for it on their
            // own, and every one of those asks was a GetComponent and rect
            // transform math for windows that had not moved.
            if (_placeFrame != Time.frameCount)
            {
                _placeFrame = Time.frameCount;
                _placeOk = Place(s, out _placeRect);
            }
            if (!_placeOk) { Typing = false; return; }
            Rect panel = _placeRect;
            ShownRect = panel;

            Rebuild(p);
            Event e = Event.current;
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape && Typing) { GUIUtility.keyboardControl = 0; e.Use(); }

            QolUi.Window(panel);

            float pad = Mathf.Round(12f * s);
            float innerX = panel.x + pad;
            float innerW = panel.width - pad * 2f;
            float lineH = Mathf.Round(28f * s);
            float top = panel.y + pad;

            if (_titleChests != _chests || _titleLang != Translation.Version)
            {
                _titleChests = _chests;
                _titleLang = Translation.Version;
                _title = Translation.T("sp_title", _chests);
            }
            QolUi.Label(new Rect(innerX, top, innerW, lineH), _title, QolUi.Title);
            top += lineH + 2f * s;

            string typed = QolUi.TextField(new Rect(innerX, top, innerW, lineH), Control, _query, 40);
            if (!string.Equals(typed, _query, StringComparison.Ordinal)) { _query = typed ?? ""; _scroll = 0f; }
            if (string.IsNullOrEmpty(_query) && !QolUi.HasFocus(Control) && e.type == EventType.Repaint)
                TextFit.Label(new Rect(innerX + 8f * s, top, innerW - 12f * s, lineH), Translation.T("find_hint"), QolUi.Desc);

            top += lineH + 6f * s;

            ItemCategories.Cat[] order = ItemCategories.Order;
            int n = order.Length;
            float gap4 = Mathf.Round(3f * s);
            float btn = Mathf.Floor(Mathf.Min(32f * s, (innerW - (n - 1) * gap4) / n));
            float span = n * btn + (n - 1) * gap4;
            float origin = innerX + Mathf.Round((innerW - span) * 0.5f);
            int hot = -1;
            for (int i = 0; i < n; i++)
            {
                bool inside;
                if (ItemCategories.Button(new Rect(origin + i * (btn + gap4), top, btn, btn), order[i], _cat == order[i], out inside))
                {
                    _cat = _cat == order[i] ? ItemCategories.Cat.All : order[i];
                    _scroll = 0f;
                }
                if (inside) hot = i;
            }
            top += btn + 6f * s;

            float footer = Mathf.Round(40f * s);
            float listH = panel.yMax - pad - footer - 4f * s - top;
            Rect listRect = new Rect(innerX, top, innerW, listH);
            if (!QolUi.GameLook || !GameSkin.Sunken(listRect, false))
                QolUi.Fill(listRect, new Color(0f, 0f, 0f, 0.18f));

            float rowH = Mathf.Round(28f * s);
            int count = Rows.Count;
            float total = count * rowH;
            // Room for the vertical scrollbar is kept only when the rows overflow the list.
            float widthIn = innerW - (total > listH ? 16f * s : 0f);

            _scroll = GUI.BeginScrollView(listRect, new Vector2(0f, _scroll),
                                          new Rect(0f, 0f, widthIn, Mathf.Max(total, listH))).y;
            // The count column on the right of each row.
            float amountW = Mathf.Round(70f * s);

            for (int i = 0; i < count; i++)
            {
                Rect row = new Rect(0f, i * rowH, widthIn, rowH);
                // Rows outside the visible scroll range are skipped entirely.
                if (row.yMax < _scroll || row.y > _scroll + listH) continue;
                bool over = row.Contains(e.mousePosition);
                Row it = Rows[i];

                // The row whose item is being taken keeps its highlight over the hover colour.
                if (ChestTake.Key == it.Key) QolUi.Fill(row, new Color(0.9f, 0.75f, 0.35f, 0.3f));
                else if (over) QolUi.Hover(row);

                if (it.Icon != null) ChestSearch.DrawSprite(new Rect(row.x + 3f * s, row.y + 2f * s, rowH - 4f * s, rowH - 4f * s), it.Icon);

                QolUi.Label(new Rect(row.x + rowH + 6f * s, row.y, row.width - rowH - 10f * s - amountW, rowH), it.Name, QolUi.Name);
                QolUi.Label(new Rect(row.xMax - amountW - 4f * s, row.y, amountW, rowH), it.CountText, QolUi.Right);

                if (e.type == EventType.MouseDown && over &&
                    (e.button == 0 || e.button == 1))
                {
                    if (!DraggingItem()) Click(it.Key, it.Name, it.Icon, e.button, e.shift);
                    e.Use();
                }
            }

            if (count == 0 && e.type == EventType.Repaint)
                QolUi.Label(new Rect(8f * s, 6f * s, widthIn - 16f * s, rowH), Translation.T("sp_none"), QolUi.Desc);
            GUI.EndScrollView();

            // The footer is the only place this window says what a tab does, so it reports
            // the tab in hand rather than disappearing the moment the cursor leaves it.
            Rect footRect = new Rect(innerX, panel.yMax - pad - footer, innerW, footer);
            if (e.type == EventType.Repaint)
                TextFit.Label(footRect, FootLine(hot >= 0 ? order[hot] : ItemCategories.Cat.All, hot >= 0), QolUi.Desc);
            // Mirrored for Plugin.WantsKeyboard, which reads it between GUI passes.
            Typing = QolUi.HasFocus(Control);

            // Any press on the panel is used, so it never reaches the game's window underneath.
            if (e.type == EventType.MouseDown && panel.Contains(e.mousePosition)) e.Use();
        }

        private static bool DraggingItem()
        {
            // Any failure to read the game's drag field counts as "not dragging".
            try { return DragField != null && DragField.GetValue(InventoryGui.instance) != null; }
            catch { return false; }
        }

    }
}
