/*
 * Runs a hotkey-toggled panel that lists items found in nearby containers the local player can
 * see, grouped by item type with a total and a chest count, and lets the player pick one to locate
 * or take. Tick runs each frame: it opens or closes the panel on the configured key, closes it on
 * death, the large map, menus, settings or the inventory, clears the chat box for a few frames
 * after opening, and advances LookAt. OnGui runs for every IMGUI event: it calls the cached
 * Rebuild, handles arrow, Enter and Escape keys, and draws the search field, category strip,
 * scrolling list and footer. Rebuild fills Rows through shared scratch dictionaries. Locate pulses
 * each in-range container holding the item, closes the panel, then turns the character toward the
 * nearest one.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class ChestSearch
    {
        /// <summary>
        /// GUI control name given to the search field; focus checks in Close and OnGui compare
        /// against it.
        /// </summary>
        private const string Control = "uq_chest_find";
        private const float GlowSeconds = 30f;               // how long the marker burns
        /// <summary>
        /// True while the search field has keyboard focus, set at the end of each OnGui pass. While
        /// it is set, Tick ignores the hotkey, so typing that letter into the query does not toggle
        /// the panel.
        /// </summary>
        internal static bool Typing;

        private static bool _open;
        /// <summary>
        /// Records that this panel set QolUi.Modal, so Close clears only a modal flag it raised
        /// itself.
        /// </summary>
        private static bool _ownsModal;
        /// <summary>
        /// Makes the first Repaint after opening move focus into the search field.
        /// </summary>
        private static bool _justOpened;
        /// <summary>
        /// Frames left for SwallowChat to run. OpenPanel sets it and Tick counts it down, even
        /// after the panel has closed.
        /// </summary>
        private static int _swallow;
        /// <summary>
        /// Set only for the duration of CloseKeepTake so that Close skips ChestTake.Cancel.
        /// </summary>
        private static bool _keepTake;

        private static string _query = "";
        /// <summary>
        /// Active category filter. All means no filter, and clicking the active category again
        /// returns to All.
        /// </summary>
        private static ItemCategories.Cat _cat = ItemCategories.Cat.All;
        private static float _scroll;
        /// <summary>
        /// Index into Rows, or -1 for no selection. Rebuild moves it to the same item key after
        /// re-sorting.
        /// </summary>
        private static int _selected = -1;
        /// <summary>
        /// Set by the arrow keys and consumed once by OnGui to scroll the selected row into view.
        /// </summary>
        private static bool _scrollToSelected;
        /// <summary>
        /// Current result rows, sorted by ByAmount, which puts the largest count first and breaks
        /// ties by name.
        /// </summary>
        private static readonly List<Row> Rows = new List<Row>(64);

        // Rebuilding walks every loaded container; arrow-key auto-repeat
        // calls OnGui many times a second, so cache the result and only
        // redo the work when the world or the inputs actually change.
        private static int _builtVersion = -2;
        /// <summary>
        /// Snapshot of the inputs used by the last rebuild. Rebuild reuses Rows only while every
        /// one of them still matches.
        /// </summary>
        private static string _builtQuery;
        /// <summary>
        /// -1 is outside the category values, so the first comparison against _cat always differs.
        /// </summary>
        private static ItemCategories.Cat _builtCat = (ItemCategories.Cat)(-1);
        private static Vector3 _builtPos;
        private static float _builtAt;
        /// <summary>
        /// A cached result is reused for at most this many seconds of unscaled time. After that the
        /// next Rebuild recomputes even when nothing else differs.
        /// </summary>
        private const float RefreshSeconds = 2f;

        // Display + search names are cached per token.
        private struct Loc { internal string Name; internal string Folded; }
        /// <summary>
        /// Keyed by item token and shared across rebuilds, so each token is localised and folded
        /// once per language.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Loc> LocCache =
            new System.Collections.Generic.Dictionary<string, Loc>(256);
        /// <summary>
        /// Translation.Version the cache was filled under. -1 forces a clear on first use.
        /// </summary>
        private static int _locLang = -1;
        /// <summary>
        /// Exposes the cached display name and folded search form of a token to other code.
        /// </summary>
        internal static void LocalName(string token, out string name, out string folded)
        {
            Loc v = Localized(token);
            name = v.Name;
            folded = v.Folded;
        }
        /// <summary>
        /// On a miss the token is localised, the raw token is used when Localize returns null, and
        /// the name is folded with ConfigPanel.Norm, the same folding Rebuild applies to the query.
        /// </summary>
        private static Loc Localized(string token)
        {
            // A language change makes every cached name stale. Clearing the whole cache past 4000
            // entries also bounds its size.
            if (_locLang != Translation.Version || LocCache.Count > 4000)
            {
                LocCache.Clear();
                _locLang = Translation.Version;
            }
            Loc hit;
            if (!LocCache.TryGetValue(token, out hit))
            {
                string name = GameAccess.Localize(token) ?? token;
                hit = new Loc { Name = name, Folded = ConfigPanel.Norm(name) };
                LocCache[token] = hit;
            }
            return hit;
        }

        /// <summary>
        /// Feature switch; a missing config entry counts as off.
        /// </summary>
        internal static bool On { get { return Cfg.ChestFinder != null && Cfg.ChestFinder.Value; } }
        internal static bool Open { get { return _open; } }

        /// <summary>
        /// Call once per frame. The order matters: chat swallowing and LookAt run before the
        /// feature check, so a pending swallow countdown and a running turn still complete after
        /// the finder is switched off.
        /// </summary>
        internal static void Tick()
        {
            if (_swallow > 0)
            {
                SwallowChat();
                _swallow--;
            }
            LookAt.Tick();             // turns the character, not a menu
            if (!On)
            {
                if (_open) Close();
                return;
            }

            Player p = Player.m_localPlayer;
            if (p == null)
            {
                if (_open) Close();
                return;
            }

            if (!Typing)
            {
                // A modifier of None counts as held. With key F and modifier LeftControl, only
                // Ctrl+F toggles the panel.
                KeyCode key = Cfg.ChestFinderKey.Value;
                KeyCode mod = Cfg.ChestFinderModifier.Value;
                bool modDown = mod == KeyCode.None || GameAccess.KeyHeld(mod);
                if (key != KeyCode.None && modDown && GameAccess.KeyDown(key))
                {
                    // The hotkey always closes an open panel. Opening is refused while the
                    // keyboard is busy, the settings panel is open, or another QolUi modal is up.
                    if (_open) Close();
                    else if (!GameAccess.KeyboardBusy() && !ConfigPanel.IsOpen && !QolUi.Modal) OpenPanel();
                }
            }

            // Dying, the map, the settings panel, or another game menu
            // closes us so the game gets its input back.
            if (_open)
            {
                Minimap mm = Minimap.instance;
                bool largeMap = mm != null && mm.m_mode == Minimap.MapMode.Large;
                // Checked every frame while the panel is open, so any of these states closing the
                // panel hands input back to the game.
                if (p.IsDead() || largeMap || Menu.IsVisible() || ConfigPanel.IsOpen
                    || (InventoryGui.instance != null && InventoryGui.IsVisible()))
                    Close();
            }
        }

        /// <summary>
        /// Resets the query, selection and scroll. Setting _builtVersion to -2 makes the next
        /// Rebuild miss its cache. The panel then takes the shared modal flag and records that it
        /// owns it.
        /// </summary>
        private static void OpenPanel()
        {
            _open = true;
            _justOpened = true;
            // The key that opened the panel can reach the chat box, so the chat input is cleared
            // for the next four frames.
            _swallow = 4;
            _query = "";
            _selected = -1;
            _scroll = 0f;
            _builtVersion = -2;
            QolUi.Modal = true;
            _ownsModal = true;
        }

        // Closes the panel without cancelling a running take.
        internal static void CloseKeepTake()
        {
            // The finally block resets the flag even if Close throws, so later closes cancel takes
            // again.
            _keepTake = true;
            try
            {
                if (_open) Close();
            }
            finally
            {
                _keepTake = false;
            }
        }

        /// <summary>
        /// Undoes OpenPanel. It cancels any running take unless called through CloseKeepTake,
        /// closes the amount box, releases keyboard focus and the caret, and gives back the modal
        /// flag only if this panel owns it.
        /// </summary>
        private static void Close()
        {
            _open = false;
            if (!_keepTake) ChestTake.Cancel(1);       // Esc / other menus cancel like its x
            TakeAmount.CloseFor(1);    // the amount box closes with us
            _justOpened = false;
            // Clearing keyboardControl drops focus from the search field so the game receives keys
            // again.
            if (Typing) GUIUtility.keyboardControl = 0;
            Typing = false;
            try
            {
                // A failure while changing focus is ignored, so the modal flag below is still
                // released.
                if (QolUi.HasFocus(Control)) GUI.FocusControl(null);
            }
            catch
            {
            }

            if (_ownsModal)
            {
                QolUi.Modal = false;
                _ownsModal = false;
            }
        }

        // ----------------------------------------------------------------
        // The open keystroke lands in the chat box; clear it each frame
        // for the first few so the character does not burn in.
        // ----------------------------------------------------------------

        private static readonly FieldInfo ChatInput = AccessTools.Field(typeof(Chat), "m_input");
        /// <summary>
        /// Resolved once from the runtime type of the chat input field and then reused on later
        /// calls.
        /// </summary>
        private static PropertyInfo _textProp;
        private static MethodInfo _deactivate;

        /// <summary>
        /// Acts only while the chat box has focus. It blanks the input text and deactivates the
        /// field through reflection, and any error is ignored.
        /// </summary>
        private static void SwallowChat()
        {
            try
            {
                Chat chat = Chat.instance;
                if (chat == null || !chat.HasFocus() || ChatInput == null) return;
                object field = ChatInput.GetValue(chat);
                if (field == null) return;
                Type t = field.GetType();
                if (_textProp == null) _textProp = t.GetProperty("text");
                if (_deactivate == null) _deactivate = t.GetMethod("DeactivateInputField",
                    Type.EmptyTypes);
                if (_textProp != null) _textProp.SetValue(field, "", null);
                if (_deactivate != null) _deactivate.Invoke(field, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// IMGUI events report modifiers as flags rather than key codes, so left and right variants
        /// share one flag. A modifier of None passes, and any key other than Control, Shift, Alt,
        /// AltGr or Command returns false.
        /// </summary>
        private static bool ModifierHeld(Event e, KeyCode mod)
        {
            switch (mod)
            {
                case KeyCode.None: return true;
                case KeyCode.LeftControl:
                case KeyCode.RightControl: return e.control;
                case KeyCode.LeftShift:
                case KeyCode.RightShift: return e.shift;
                case KeyCode.LeftAlt:
                case KeyCode.RightAlt:
                case KeyCode.AltGr: return e.alt;
                case KeyCode.LeftCommand:
                case KeyCode.RightCommand: return e.command;
                default: return false;
            }
        }

        /// <summary>
        /// One list entry per item token. Count is the summed amount across chests, Chests is how
        /// many containers added to it, and Text is the preformatted right-hand label.
        /// </summary>
        private struct Row
        {
            internal string Key;
            internal string Name;
            internal string Text;
            internal Sprite Icon;
            internal int Count;
            internal int Chests;
        }

        // Reused scratch containers: rebuilds run many times a second while
        // flicking through the list, so do not allocate fresh ones each pass.
        private static readonly Comparison<Row> ByAmount = (Row a, Row b) =>
            b.Count != a.Count ? b.Count.CompareTo(a.Count) :
            String.CompareOrdinal(a.Name, b.Name);
        /// <summary>
        /// Filled by ContainerRegistry.Snapshot and shared by Rebuild and Locate.
        /// </summary>
        private static readonly List<Container> Snap = new List<Container>(256);
        /// <summary>
        /// Token to summed amount across containers, after any keep-one deduction.
        /// </summary>
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        /// <summary>
        /// Token to the number of containers that contributed a positive amount.
        /// </summary>
        private static readonly Dictionary<string, int> Chests = new Dictionary<string, int>();
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        /// <summary>
        /// A null value marks a token whose name failed the search, so its later stacks are skipped
        /// without matching again.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>();
        /// <summary>
        /// Per-container totals, cleared for each container before its items are summed.
        /// </summary>
        private static readonly Dictionary<string, int> InChest = new Dictionary<string, int>();

        /// <summary>
        /// Called on every OnGui event but returns early on a cache hit. Otherwise it sums the
        /// matching items in each in-range, visible container and turns the totals into sorted
        /// Rows.
        /// </summary>
        private static void Rebuild()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            int version = ContainerRegistry.Version;
            Vector3 here = p.transform.position;
            float now = Time.unscaledTime;
            // Moving less than 2 m keeps the cache: a 1.5 m step gives a squared distance of 2.25,
            // under 4, while a 2 m step gives exactly 4 and rebuilds. A change in
            // ChestTake.Finished also forces a rebuild.
            if (version == _builtVersion && _query == _builtQuery && _cat == _builtCat
                && _builtTake == ChestTake.Finished
                && (here - _builtPos).sqrMagnitude < 4f && now - _builtAt < RefreshSeconds)
                return;
            _builtVersion = version;
            _builtQuery = _query;
            _builtCat = _cat;
            _builtPos = here;
            _builtAt = now;
            _builtTake = ChestTake.Finished;

            // When taking keeps one per chest back, the list leaves that one
            // out so its count matches what can be taken.
            bool keep = ChestTake.KeepOne;
            _rowsBefore.Clear();
            // Saves the old row keys in order, so the selected index can be mapped back to its
            // item after re-sorting.
            for (int b = 0; b < Rows.Count; b++) _rowsBefore.Add(Rows[b].Key);
            Rows.Clear();
            Counts.Clear();
            Chests.Clear();
            Icons.Clear();
            Names.Clear();
            long id = p.GetPlayerID();
            // Distances are compared squared, so no square root is taken per container.
            float rangeSq = Range * Range;
            // Folded with the same Norm as Loc.Folded. An empty query matches every name.
            string q = ConfigPanel.Norm(_query ?? "");
            ContainerRegistry.Snapshot(Snap);

            for (int ci = 0; ci < Snap.Count; ci++)
            {
                Container box = Snap[ci];
                // Skips destroyed entries, containers beyond the search range, and containers
                // ChestTake.Visible rejects for this player ID.
                if (box == null || (box.transform.position - here).sqrMagnitude > rangeSq ||
                    !ChestTake.Visible(box, id))
                    continue;
                Inventory inv = box.GetInventory();
                if (inv == null) continue;

                InChest.Clear();
                List<ItemDrop.ItemData> all = inv.GetAllItems();
                for (int i = 0; i < all.Count; i++)
                {
                    ItemDrop.ItemData it = all[i];
                    if (it == null || it.m_shared == null) continue;
                    if (!ItemCategories.Matches(_cat, it.m_shared.m_itemType)) continue;

                    string token = it.m_shared.m_name;
                    string name;
                    // Names and Icons are emptied each rebuild, so this branch runs on the first
                    // sight of a token in this pass. The strings come from Localized, which
                    // persists across passes.
                    if (!Names.TryGetValue(token, out name))
                    {
                        // Localise and resolve the icon once per item type,
                        // not on every rebuild.
                        Loc loc = Localized(token);
                        // Ordinal substring test on folded text. A miss records null so later
                        // stacks of this token are skipped.
                        if (q.Length > 0 && loc.Folded.IndexOf(q, StringComparison.Ordinal) < 0)
                        {
                            Names[token] = null;
                            continue;
                        }
                        name = loc.Name;
                        Names[token] = name;
                        Sprite ic = null;
                        // If the icon lookup throws, the icon stays null and the row is drawn
                        // without one.
                        try { ic = it.GetIcon(); } catch { }
                        Icons[token] = ic;
                    }
                    else if (name == null) continue;

                    int c;
                    InChest.TryGetValue(token, out c);
                    // Stacks of zero or less count as one. A chest with stacks of 20 and 0 of one
                    // token adds 21.
                    InChest[token] = c + Mathf.Max(1, it.m_stack);
                }

                foreach (KeyValuePair<string, int> kv in InChest)
                {
                    // With keep-one on, a chest holding 5 wood adds 4. A chest holding a single
                    // wood adds nothing and does not count toward Chests.
                    int n = keep ? kv.Value - 1 : kv.Value;   // the kept one stays put
                    if (n <= 0) continue;
                    int prev;
                    Counts.TryGetValue(kv.Key, out prev);
                    Counts[kv.Key] = prev + n;
                    int ch;
                    Chests.TryGetValue(kv.Key, out ch);
                    Chests[kv.Key] = ch + 1;
                }
            }

            foreach (KeyValuePair<string, int> kv in Counts)
            {
                // Falls back to one chest if no chest count was recorded for the token.
                int ch = Chests.ContainsKey(kv.Key) ? Chests[kv.Key] : 1;
                Rows.Add(new Row
                {
                    Key = kv.Key,
                    Name = Names[kv.Key],
                    Text = RowText(kv.Value, ch),
                    Icon = Icons[kv.Key],
                    Count = kv.Value,
                    Chests = ch
                });
            }

            // Keep the highlight on the same item after sorting.
            string sel = _selected >= 0 && _selected < _rowsBefore.Count ?
                _rowsBefore[_selected] : null;
            // Sorting happens before remapping, so the remembered key is searched in the new
            // order.
            Rows.Sort(ByAmount);
            // If the selected item is no longer listed, the selection is cleared.
            _selected = -1;
            if (sel != null)
                for (int i = 0; i < Rows.Count; i++)
                    if (Rows[i].Key == sel) { _selected = i; break; }
        }

        // ----------------------------------------------------------------
        // Search range
        // ----------------------------------------------------------------

        private static float Range { get { return ChestTake.Range; } }

        /// <summary>
        /// Value of ChestTake.Finished seen at the last rebuild. A different value forces the next
        /// Rebuild to recompute.
        /// </summary>
        private static int _builtTake = -1;

        /// <summary>
        /// Row keys from before the last rebuild, kept so the selection can follow its item.
        /// </summary>
        private static readonly List<string> _rowsBefore = new List<string>(64);

        /// <summary>
        /// When on, the footer shows Locate and Take buttons. When off, it shows a single centred
        /// Locate button.
        /// </summary>
        private static bool TakeOn
        {
            get { return Cfg.ChestFinderTake != null && Cfg.ChestFinderTake.Value; }
        }

        /// <summary>
        /// Ignores the list cache and walks a fresh snapshot. Each in-range visible container with
        /// spare items of the token gets a glow marker showing its spare amount, and the nearest
        /// one by squared distance is remembered. The panel then closes, which also cancels a
        /// running take, and the character turns to a point 0.4 above the nearest container.
        /// </summary>
        private static void Locate(string token)
        {
            Player p = Player.m_localPlayer;
            if (p == null || String.IsNullOrEmpty(token)) return;
            long id = p.GetPlayerID();
            Vector3 here = p.transform.position;
            float rangeSq = Range * Range;

            string name;
            // Uses the name from the last rebuild when present; a missing or filtered token falls
            // back to the cached localisation.
            if (!Names.TryGetValue(token, out name) || name == null)
                name = Localized(token).Name;

            Container nearest = null;
            float best = Single.MaxValue;
            ContainerRegistry.Snapshot(Snap);
            for (int i = 0; i < Snap.Count; i++)
            {
                Container box = Snap[i];
                if (box == null) continue;
                float dsq = (box.transform.position - here).sqrMagnitude;
                if (dsq > rangeSq || !ChestTake.Visible(box, id)) continue;
                int n = ChestTake.Spare(box.GetInventory(), token);
                if (n <= 0) continue;
                ChestFindPulse.Begin(box, name, n, GlowSeconds);
                if (dsq < best)
                {
                    best = dsq;
                    nearest = box;
                }
            }

            // Runs even when no container matched, so Locate always closes the panel.
            Close();
            if (nearest != null)
                LookAt.Begin(p, nearest.transform.position + Vector3.up * 0.4f);
        }

        // Cache the two strings the row redraws every frame (only changes
        // when a count does).
        private static int _totalCount = -1;
        private static int _totalChests = -1;
        private static int _totalLang = -1;
        private static string _totalText;
        /// <summary>
        /// Rebuilt only when the count, chest count or language changes. A count of 1 uses the
        /// single-item text. Otherwise 12 items in 3 chests uses find_total with the formatted 12
        /// and 3, and a chest count of 1 uses find_total_one.
        /// </summary>
        private static string TotalText(int count, int chests)
        {
            if (_totalText == null || count != _totalCount || chests != _totalChests || _totalLang != Translation.Version)
            {
                _totalCount = count;
                _totalChests = chests;
                _totalLang = Translation.Version;
                _totalText = count == 1 ? Translation.T("find_total_single") :
                    Translation.T(chests == 1 ? "find_total_one" : "find_total", QolUi.Num(count), chests);
            }
            return _totalText;
        }

        /// <summary>
        /// Not cached; it is only called from Rebuild, once per row.
        /// </summary>
        private static string RowText(int count, int chests)
        {
            return Translation.T(chests == 1 ? "find_row_one" : "find_row",
                QolUi.Num(count), chests);
        }

        // ----------------------------------------------------------------
        // Drawing
        // ----------------------------------------------------------------

        internal static void OnGui()
        {
            // When closed, clears a leftover Typing flag and releases keyboard focus, so the
            // game's caret is never left disabled.
            if (!_open)
            {
                if (Typing)   // never leave the caret shut off
                {
                    Typing = false;
                    GUIUtility.keyboardControl = 0;
                }
                return;
            }
            Rebuild();

            // While the amount box is open, only Layout and Repaint pass, so the panel is still
            // drawn but receives no input.
            if (TakeAmount.IsOpen && Event.current.type != EventType.Repaint
                && Event.current.type != EventType.Layout)
                return;

            float s = QolUi.Scale;
            // At Scale 1.5 the panel is 600 by 705, clamped to the screen minus 16 and centred.
            float w = Mathf.Min(Mathf.Round(400f * s), Screen.width - 16f);
            float h = Mathf.Min(Mathf.Round(470f * s), Screen.height - 16f);
            float x = Mathf.Round((Screen.width - w) * 0.5f);
            float y = Mathf.Round((Screen.height - h) * 0.5f);
            Rect panel = new Rect(x, y, w, h);

            Event e = Event.current;
            if (e.type == EventType.KeyDown)
            {
                KeyCode key = Cfg.ChestFinderKey.Value;
                // Escape always closes. The hotkey closes here only when it has a modifier; a bare
                // hotkey is left to reach the search field as text, and Tick handles it when the
                // field is not focused.
                if (e.keyCode == KeyCode.Escape ||
                    (key != KeyCode.None && e.keyCode == key &&
                     ModifierHeld(e, Cfg.ChestFinderModifier.Value) &&
                     Cfg.ChestFinderModifier.Value != KeyCode.None))
                {
                    e.Use();
                    Close();
                    return;
                }

                if (e.keyCode == KeyCode.DownArrow || e.keyCode == KeyCode.UpArrow)
                {
                    if (Rows.Count > 0)
                    {
                        int dir = e.keyCode == KeyCode.DownArrow ? 1 : -1;
                        // From no selection, Down picks the first row and Up the last. Otherwise
                        // the move is clamped, so Down on the last of 5 rows stays on index 4.
                        _selected = _selected < 0
                            ? (dir > 0 ? 0 : Rows.Count - 1)
                            : Mathf.Clamp(_selected + dir, 0, Rows.Count - 1);
                        _scrollToSelected = true;
                    }
                    e.Use();
                }
                else if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    // Enter with nothing selected acts on the first row.
                    if (_selected < 0 && Rows.Count > 0) _selected = 0;
                    e.Use();
                    if (_selected >= 0 && _selected < Rows.Count)
                    {
                        // Locate has closed the panel, so drawing stops here.
                        Locate(Rows[_selected].Key);
                        return;
                    }
                }
            }

            QolUi.Window(panel);
            float pad = Mathf.Round(14f * s);
            float inner = w - pad * 2f;
            float rowH = Mathf.Round(30f * s);
            float cy = y + pad;
            float bar = Mathf.Round(26f * s);
            QolUi.Label(new Rect(x + pad, cy, inner - bar - 6f * s, rowH),
                Translation.T("find_title"), QolUi.Title);
            if (QolUi.Button(new Rect(x + pad + inner - bar, cy + Mathf.Round((rowH - bar) * 0.5f), bar, bar), "x", 0))
            { Close(); return; }
            cy += rowH + 4f * s;

            // search box
            string next = QolUi.TextField(new Rect(x + pad, cy, inner, rowH), Control,
                _query, 40);
            // Any edit clears the selection and scroll position. The next event's Rebuild sees the
            // changed query and recomputes.
            if (!String.Equals(next, _query, StringComparison.Ordinal))
            {
                _query = next ?? "";
                _selected = -1;
                _scroll = 0f;
            }

            // The hint is shown only for an empty, unfocused field, and only during Repaint.
            if (String.IsNullOrEmpty(_query) && !QolUi.HasFocus(Control) &&
                e.type == EventType.Repaint)
            {
                TextFit.Label(new Rect(x + pad + 10f * s, cy, inner - 14f * s, rowH),
                    Translation.T("find_hint"), QolUi.Desc);
            }

            // Focus waits for a Repaint because the text field must already exist as a control
            // this frame.
            if (_justOpened && e.type == EventType.Repaint)
            {
                GUI.FocusControl(Control);
                _justOpened = false;
            }
            cy += rowH + 8f * s;

            // category strip
            ItemCategories.Cat[] cats = ItemCategories.Order;
            int n = cats.Length;
            float gap = Mathf.Round(4f * s);
            // Each cell is the smaller of 38 scaled pixels and an equal share of the width. With
            // inner 372, 10 categories and gap 4: (372 - 36) / 10 = 33.6, floored to 33.
            float cell = Mathf.Floor(Mathf.Min(38f * s, (inner - (n - 1) * gap) / n));
            float stripW = n * cell + (n - 1) * gap;
            float stripX = x + pad + Mathf.Round((inner - stripW) * 0.5f);
            ItemCategories.Cat? label = null;
            for (int i = 0; i < n; i++)
            {
                ItemCategories.Cat cat = cats[i];
                bool hover;
                if (ItemCategories.Button(new Rect(stripX + i * (cell + gap), cy, cell, cell),
                        cat, _cat == cat, out hover))
                {
                    _cat = _cat == cat ? ItemCategories.Cat.All : cat;
                    _selected = -1;
                    _scroll = 0f;
                }
                if (hover) label = cat;
            }
            cy += cell + 2f * s;

            // A hovered category's name is shown in place of the active one.
            ItemCategories.Cat shown = label.HasValue ? label.Value : _cat;
            QolUi.Label(new Rect(x + pad, cy, inner, Mathf.Round(20f * s)),
                ItemCategories.Name(shown), QolUi.Meta);
            cy += Mathf.Round(22f * s);

            float footH = Mathf.Round(64f * s);
            // The list takes whatever height is left between the strip label and the footer.
            float listH = y + h - pad - footH - 8f * s - cy;
            Rect listRect = new Rect(x + pad, cy, inner, listH);
            // Falls back to a translucent fill when the game look is off or the sunken frame is
            // not drawn.
            if (!QolUi.GameLook || !GameSkin.Sunken(listRect))
                QolUi.Fill(listRect, new Color(0f, 0f, 0f, 0.18f));

            float rowH2 = Mathf.Round(30f * s);
            int count = Rows.Count;
            float contentH = count * rowH2;
            // Reserves scrollbar width only when the rows are taller than the list.
            float innerW = inner - (contentH > listH ? 16f * s : 0f);   // scrollbar

            if (_scrollToSelected && _selected >= 0)
            {
                // With 30-pixel rows, a 300-pixel list and row 12 selected, top is 360 and bottom
                // 390. That exceeds 0 + 300, so the scroll becomes 90.
                float top = _selected * rowH2;
                float bottom = top + rowH2;
                if (top < _scroll) _scroll = top;
                else if (bottom > _scroll + listH) _scroll = bottom - listH;
                _scrollToSelected = false;
            }

            _scroll = GUI.BeginScrollView(listRect, new Vector2(0f, _scroll),
                new Rect(0f, 0f, innerW, Mathf.Max(contentH, listH))).y;

            float idW = Mathf.Round(118f * s);
            for (int i = 0; i < count; i++)
            {
                Rect r = new Rect(0f, i * rowH2, innerW, rowH2);
                // Rows wholly outside the visible band are skipped for drawing and clicks.
                if (r.yMax < _scroll || r.y > _scroll + listH) continue;

                bool hover = r.Contains(e.mousePosition);
                if (_selected == i) QolUi.Fill(r, new Color(0.9f, 0.75f, 0.35f, 0.30f));
                else if (hover) QolUi.Hover(r);

                Row row = Rows[i];
                if (row.Icon != null)
                    DrawSprite(new Rect(r.x + 4f * s, r.y + 2f * s, rowH2 - 4f * s, rowH2 - 4f * s), row.Icon);

                // Name on the left, amount on the right.
                QolUi.Label(new Rect(r.x + rowH2 + 8f * s, r.y, r.width - rowH2 - 12f * s - idW,
                    rowH2), row.Name, QolUi.Name);
                QolUi.Label(new Rect(r.xMax - idW - 6f * s, r.y, idW, rowH2), row.Text, QolUi.Right);

                if (e.type == EventType.MouseDown && e.button == 0 && hover)
                {
                    // A single click selects a row. A double click on the row that is already
                    // selected locates its item.
                    if (_selected == i && e.clickCount > 1) Locate(row.Key);
                    _selected = i;
                    e.Use();
                }
            }

            if (count == 0 && e.type == EventType.Repaint)
                QolUi.Label(new Rect(8f * s, 6f * s, innerW - 16f * s, rowH2),
                    Translation.T("find_none"), QolUi.Desc);
            GUI.EndScrollView();

            // footer: picked item on the left, total count and locate button
            Rect foot = new Rect(x + pad, y + h - pad - footH, inner, footH);
            // The guard keeps the footer from indexing Rows after a rebuild shrank the list.
            if (_selected >= 0 && _selected < Rows.Count)
            {
                Row row = Rows[_selected];
                float ic = footH;
                float btnW = Mathf.Round(124f * s);
                if (row.Icon != null)
                    DrawSprite(new Rect(foot.x, foot.y, ic, ic), row.Icon);
                float tx = foot.x + ic + 10f * s;
                float tw = foot.xMax - btnW - 10f * s - tx;
                QolUi.Label(new Rect(tx, foot.y + 4f * s, tw, rowH),
                    row.Name, QolUi.Name);
                // The two footer buttons each take about half the footer height.
                float btnH = Mathf.Floor((footH - 6f * s) * 0.5f);

                // Taking is only allowed where the sanctuary check passes;
                // hovering the disabled button says why.
                bool sancOk = !TakeOn || ChestTake.SanctuaryOk(Player.m_localPlayer);
                // A take status from ChestTake comes first, then the sanctuary hint while the
                // disabled Take button is hovered, then the item totals.
                string info = ChestTake.Status;
                Rect taRect = new Rect(foot.xMax - btnW, foot.yMax - btnH, btnW, btnH);
                if (info == null && !sancOk && taRect.Contains(e.mousePosition))
                    info = Translation.T("sp_sanct_out");
                if (info == null) info = TotalText(row.Count, row.Chests);
                QolUi.Label(new Rect(tx, foot.y + 4f * s + rowH, tw, rowH),
                    info, QolUi.Desc);

                if (TakeOn)
                {
                    if (QolUi.Button(new Rect(foot.xMax - btnW, foot.y, btnW, btnH),
                            Translation.T("find_locate"), 1)) { Locate(row.Key); return; }
                    // Take is enabled only where the sanctuary check passes and no take is already
                    // running, as indicated by ChestTake.Key being null.
                    if (QolUi.Button(taRect, Translation.T("ta_take"), 0, sancOk &&
                        ChestTake.Key == null)) TakeAmount.Open(row.Key, row.Name,
                        row.Icon, 1);
                }
                else
                {
                    float lh = Mathf.Round(32f * s);
                    if (QolUi.Button(new Rect(foot.xMax - btnW, foot.y + Mathf.Round((footH - lh) * 0.5f), btnW, lh),
                            Translation.T("find_locate"), 1)) { Locate(row.Key); return; }
                }
            }
            else
            {
                QolUi.Label(new Rect(foot.x, foot.y, foot.width, foot.height),
                    Translation.T("find_pick"), QolUi.Desc);
            }

            // Refreshed on every event, so Tick knows whether the hotkey should be treated as
            // typed text.
            Typing = QolUi.HasFocus(Control);
            // Consumes clicks inside the panel so they do not reach anything behind it.
            if (e.type == EventType.MouseDown && panel.Contains(e.mousePosition))
                e.Use();
        }

        /// <summary>
        /// Draws only during Repaint. It converts the sprite's pixel rectangle within its atlas
        /// into normalised texture coordinates: a 64 by 64 sprite at (64, 128) in a 512 by 512
        /// texture maps to (0.125, 0.25, 0.125, 0.125).
        /// </summary>
        internal static void DrawSprite(Rect r, Sprite sprite)
        {
            if (sprite == null || Event.current.type != EventType.Repaint) return;
            Texture2D tex = sprite.texture;
            if (tex == null || tex.width <= 0) return;
            Rect uv = sprite.textureRect;
            GUI.DrawTextureWithTexCoords(r, tex,
                new Rect(uv.x / tex.width, uv.y / tex.height,
                    uv.width / tex.width, uv.height / tex.height),
                true);
        }
    }
}
