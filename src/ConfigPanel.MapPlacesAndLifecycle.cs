/*
 * Lists map locations as cards whose buttons hide or show each one, and runs the settings panel's
 * open and close lifecycle. A hide choice is stored either in a dedicated switch or in the
 * comma-joined MiHideOther text. RequestOpen either opens at once or sets _openWhenAllowed and
 * sends a hello; OnSnapshot, or Update after six seconds without an answer, then calls Open.
 * Ensure must have run first, because Open returns without an Instance. Pending holds save-request
 * ids; OnReply removes the ones that are answered and Update drops those older than ten seconds.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace UltimateQOL
{
    internal sealed partial class ConfigPanel : MonoBehaviour
    {
        /// <summary>
        /// One card in the places list. Name is the technical name used for matching and hiding,
        /// Title is the display text from PlaceTitle, and Icon stays null for places that only
        /// ZoneSystem reports.
        /// </summary>
        private sealed class PlaceIcon
        {
            public string Name;
            public string Title;
            public string Label;          // built once per size step, not per frame
            /// <summary>
            /// The _scale value the cached Label was built for; when the scale changes, the label
            /// is rebuilt.
            /// </summary>
            public float LabelScale;
            public Sprite Icon;
        }

        /// <summary>
        /// True while _capture is set; Open and Close both clear it.
        /// </summary>
        internal static bool Capturing { get { return _capture != null; } }

        internal static bool IsOpen { get { return _open && Instance != null; } }

        /// <summary>
        /// Viewer mode outside the player tab; DrawMapPlaces then disables its buttons.
        /// </summary>
        private static bool ReadOnly { get { return _viewer && !_player; } }
        /// <summary>
        /// The page list the current mode moves through: PerfPages on the player tab, ViewerPages
        /// for a viewer, otherwise the full Pages.
        /// </summary>
        private static List<PanelPage> View { get { return _player ? PerfPages : (_viewer ? ViewerPages : Pages); } }

        private static void GatherPlaces()
        {
            float now = Time.unscaledTime;
            // Throttle: once places are known, the list is rebuilt at most every 5 seconds, but
            // while it is empty it retries every second. For example, with places filled and the
            // last rebuild at 9.0, a call at 12.0 returns, since 3 < 5.
            if (now - _placesAt < (_places.Count > 0 ? 5f : 1f)) return;
            _placesAt = now;
            _places.Clear();
            // The case-insensitive dictionary removes duplicate names and keeps the first source,
            // so minimap sprite entries, which carry icons, win over ZoneSystem names without one.
            Dictionary<string, PlaceIcon> found = new Dictionary<string, PlaceIcon>(StringComparer.OrdinalIgnoreCase);
            try
            {
                Minimap map = Minimap.instance;
                // Each source is skipped when its game instance or its delegate is null.
                List<Minimap.LocationSpriteData> sprites = map != null && PlaceSpritesRef != null ? PlaceSpritesRef(map) : null;
                if (sprites != null)
                {
                    for (int i = 0; i < sprites.Count; i++)
                    {
                        Minimap.LocationSpriteData data = sprites[i];
                        if (!string.IsNullOrEmpty(data.m_name) && !found.ContainsKey(data.m_name))
                            found[data.m_name] = new PlaceIcon { Name = data.m_name, Icon = data.m_icon };
                    }
                }
                ZoneSystem zones = ZoneSystem.instance;
                Dictionary<Vector3, string> onMap = zones != null && PlacesOnMapRef != null ? PlacesOnMapRef(zones) : null;
                if (onMap != null)
                {
                    foreach (string name in onMap.Values)
                        if (!string.IsNullOrEmpty(name) && !found.ContainsKey(name))
                            found[name] = new PlaceIcon { Name = name };
                }
            }
            catch (Exception ex) { Plugin.Warn("Map icons list: " + ex.Message); }
            // Runs even after an exception in either source, so places gathered before the failure
            // are still listed; _placesAt was already updated, so the next try waits out the
            // throttle.
            foreach (PlaceIcon pin in found.Values)
            {
                pin.Title = PlaceTitle(pin.Name);
                _places.Add(pin);
            }
            // Cards are ordered by the display title, ignoring case, rather than by technical
            // name.
            _places.Sort((a, b) => string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A place counts as hidden if its dedicated switch exists and reads true, or if any
        /// MiHideOther entry matches it through Matches.
        /// </summary>
        private static bool PlaceHidden(string place, List<string> entries)
        {
            BoolSetting fixedOne = FixedSwitch(place);
            if (fixedOne != null && ShownBool(fixedOne)) return true;
            for (int i = 0; i < entries.Count; i++)
                if (Matches(place, entries[i])) return true;
            return false;
        }

        /// <summary>
        /// Works in two passes. With draw false it only lays out and returns the height used from
        /// r.y; with draw true it also paints and handles clicks. Clicks are only recorded in the
        /// loops and applied at the end, so the lists are not changed while they are being walked.
        /// </summary>
        private static float DrawMapPlaces(Rect r, bool draw)
        {
            float s = _scale;
            float y = r.y + 4 * s;
            float width = r.width;
            // Buttons are enabled, and changes committed, only when sync grants edit rights and
            // the panel is not read-only.
            bool local = ConfigSync.LocalCanEdit && !ReadOnly;

            GatherPlaces();
            string raw = Shown(Cfg.MiHideOther) as string ?? "";
            // the rows are kept between frames instead of being parsed again every frame
            if (_entries == null || !string.Equals(raw, _entriesFor, StringComparison.Ordinal))
            { _entriesFor = raw; _entries = OtherEntries(raw); }
            List<string> entries = _entries;

            string head = "<b>" + Translation.T("mi_list") + "</b>";
            float headH = HeightOf(head, _sName, width);
            if (draw) Label(new Rect(r.x, y, width, headH), head, _sName);
            y += headH + 4 * s;

            string help = Translation.T("mi_list_help");
            float helpH = HeightOf(help, _sDesc, width);
            if (draw) Label(new Rect(r.x, y, width, helpH), help, _sDesc);
            y += helpH + 10 * s;

            Rect searchR = new Rect(r.x, y, Mathf.Min(width, 420 * s), 34 * s);
            if (draw)
            {
                Fill(searchR, _texBox);
                Frame(searchR, 1, _texLine);
                GUI.SetNextControlName("UQ_PlaceSearch");
                // MgPlayers is the search field's maximum length here, and it also caps the number
                // of list entries when a place is hidden.
                _placeSearch = GUI.TextField(new Rect(searchR.x + 8 * s, searchR.y + 6 * s,
                    searchR.width - 16 * s, searchR.height - 10 * s), _placeSearch ?? "", MgPlayers, _sField);
                // The placeholder text appears only while the field is empty and not focused.
                if (string.IsNullOrEmpty(_placeSearch) && QolUi.FocusName() != "UQ_PlaceSearch")
                    Label(new Rect(searchR.x + 10 * s, searchR.y + 7 * s, searchR.width - 20 * s, 22 * s),
                        Translation.T("mi_search"), _sMeta);
            }
            y += searchR.height + 10 * s;

            string query = (_placeSearch ?? "").Trim();
            // Two columns once the area is at least 640 scaled pixels wide. At s = 1 and width
            // 700: cols 2, gap 8, cardW = (700 - 8) / 2 = 346.
            int cols = width >= 640 * s ? 2 : 1;
            float gap = 8 * s;
            float rowH = 40 * s;
            float cardW = (width - gap * (cols - 1)) / cols;
            int shownCount = 0;
            string toggled = null;

            for (int i = 0; i < _places.Count; i++)
            {
                PlaceIcon pin = _places[i];
                // The query matches either the display title or the technical name.
                if (query.Length > 0 && pin.Title.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0
                    && pin.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
                int col = shownCount % cols;
                // Matches fill rows left to right. With 2 columns the fifth match (shownCount 4)
                // lands in column 0 of row 2, at y + 2 * 44 = y + 88 when s = 1.
                float rowY = y + (shownCount / cols) * (rowH + 4 * s);
                shownCount++;
                // The measuring pass only needs the count, so it stops here.
                if (!draw) continue;

                Rect cell = new Rect(r.x + col * (cardW + gap), rowY, cardW, rowH);
                bool hidden = PlaceHidden(pin.Name, entries);
                Fill(cell, _texCard);
                Frame(cell, 1, _texLine);
                Rect ico = new Rect(cell.x + 8 * s, cell.y + 6 * s, rowH - 12 * s, rowH - 12 * s);
                // The icon is painted only on repaint events, faded to 30% alpha when the place is
                // hidden.
                if (Event.current.type == EventType.Repaint && pin.Icon != null)
                {
                    Color prev = GUI.color;
                    GUI.color = new Color(1f, 1f, 1f, hidden ? 0.3f : 1f);
                    PinCats.DrawIcon(ico, pin.Icon);
                    GUI.color = prev;
                }
                float btnW = 96 * s;
                float textL = ico.xMax + 8 * s;
                // Rebuilt when missing or when the scale changed, because the size tag embeds the
                // rounded value of 11 * s.
                if (pin.Label == null || pin.LabelScale != s)
                {
                    // the technical name follows the title in grey, unless the title already reads the same
                    pin.LabelScale = s;
                    pin.Label = pin.Title + (string.Equals(pin.Title, pin.Name.Replace('_', ' '), StringComparison.Ordinal)
                        ? "" : "  <size=" + Mathf.RoundToInt(11 * s) + "><color=#9a8f7a>" + pin.Name + "</color></size>");
                }
                Label(new Rect(textL, cell.y + 9 * s, cell.xMax - btnW - 12 * s - textL, 22 * s),
                    pin.Label, hidden ? _sMeta : _sName);
                // Button style 3 marks a hidden place and 2 a shown one; the clicked name is
                // applied after the loop.
                if (Button(new Rect(cell.xMax - btnW - 6 * s, cell.y + 5 * s, btnW, rowH - 10 * s),
                        Translation.T(hidden ? "mi_hidden" : "mi_shown"), hidden ? 3 : 2, local))
                    toggled = pin.Name;
            }
            // With no matches, the message tells apart an empty places list from a query that
            // matches nothing. Otherwise the height uses rounded-up rows, so 5 cards in 2 columns
            // take 3 rows.
            if (shownCount == 0)
            {
                if (draw) Label(new Rect(r.x, y, width, 22 * s),
                    Translation.T(_places.Count == 0 ? "mi_list_empty" : "mi_list_nomatch"), _sMeta);
                y += 28 * s;
            }
            else y += ((shownCount + cols - 1) / cols) * (rowH + 4 * s);

            // what is already listed but has no card here
            if (!ReferenceEquals(_extraFor, entries) || _extraAt != _placesAt)
            {
                // Recomputed only when _entries is replaced (the text changed) or the places were
                // gathered again; ReferenceEquals works because the cached list is swapped, never
                // edited.
                _extraFor = entries;
                _extraAt = _placesAt;
                _placeExtra.Clear();
                for (int e = 0; e < entries.Count; e++)
                {
                    bool known = false;
                    for (int i = 0; i < _places.Count && !known; i++)
                        if (Matches(_places[i].Name, entries[e])) known = true;
                    if (!known) _placeExtra.Add(entries[e]);
                }
            }
            string removed = null;
            if (_placeExtra.Count > 0)
            {
                y += 6 * s;
                string ohead = Translation.T("mi_list_extra");
                float ohH = HeightOf(ohead, _sMeta, width);
                if (draw) Label(new Rect(r.x, y, width, ohH), ohead, _sMeta);
                y += ohH + 6 * s;
                for (int i = 0; i < _placeExtra.Count; i++)
                {
                    if (draw)
                    {
                        Rect cell = new Rect(r.x, y, Mathf.Min(width, 420 * s), 34 * s);
                        Fill(cell, _texCard);
                        Frame(cell, 1, _texLine);
                        Label(new Rect(cell.x + 10 * s, cell.y + 7 * s, cell.width - 70 * s, 22 * s), _placeExtra[i], _sName);
                        // Marks this leftover entry for removal at the end of the method.
                        if (Button(new Rect(cell.xMax - 52 * s, cell.y + 3 * s, 48 * s, 28 * s), "x", ButtonKind.Danger, local))
                            removed = _placeExtra[i];
                    }
                    // y advances in both passes, so the measured height equals the drawn one.
                    y += 38 * s;
                }
            }

            y += 10 * s;
            if (draw && local)
            {
                if (toggled != null || removed != null)
                {
                    GUIUtility.keyboardControl = 0;
                    // Works on a copy, because entries is the cached _entries; editing it in place
                    // would change the cache without changing _entriesFor.
                    entries = new List<string>(entries);
                    if (removed != null)
                    {
                        entries.Remove(removed);
                        // The remaining entries are written back joined by ", ".
                        Commit(Cfg.MiHideOther, string.Join(", ", entries.ToArray()));
                    }
                    else
                    {
                        // Hiding a shown place prefers its dedicated switch; otherwise it appends
                        // the name while the list has fewer than MgPlayers entries, and shows a
                        // toast when it is full.
                        BoolSetting fixedOne = FixedSwitch(toggled);
                        if (!PlaceHidden(toggled, entries))
                        {
                            if (fixedOne != null) Commit(fixedOne, true);
                            else if (entries.Count < MgPlayers) { entries.Add(toggled); Commit(Cfg.MiHideOther, string.Join(", ", entries.ToArray())); }
                            else Toast(Translation.T("mi_list_full"), 2);
                        }
                        else
                        {
                            // Showing a hidden place turns its switch off and removes every entry
                            // that matches it, committing only when something was actually
                            // removed.
                            if (fixedOne != null && ShownBool(fixedOne)) Commit(fixedOne, false);
                            int before = entries.Count;
                            entries.RemoveAll(e => Matches(toggled, e));
                            if (entries.Count != before)
                                Commit(Cfg.MiHideOther, string.Join(", ", entries.ToArray()));
                        }
                    }
                }
            }
            // Total height used, the same in both passes.
            return y - r.y;
        }

        /// <summary>
        /// Runs once: later calls return while Instance exists. The component starts disabled, with
        /// OnGUI layout turned off, and hooks the sync reply and snapshot callbacks.
        /// </summary>
        internal static void Ensure(GameObject host)
        {
            if (Instance != null) return;
            Instance = host.AddComponent<ConfigPanel>();
            Instance.useGUILayout = false;
            Instance.enabled = false;
            ConfigSync.OnReply = OnReply;
            ConfigSync.OnSnapshot = OnSnapshot;
        }

        /// <summary>
        /// Returns a message for the caller to show, or null. It opens at once without a modded
        /// server or with edit rights, and otherwise waits for the server's answer.
        /// </summary>
        internal static string RequestOpen()
        {
            if (Player.m_localPlayer == null || ZNet.instance == null)
                return Translation.T("console_no_world");
            // the server has no mod: nothing there to change - open read-only
            if (ConfigSync.IsRemoteClient && !ConfigSync.ServerHasMod)
            {
                // The hello still goes out, and the panel opens in the player-only view.
                ConfigSync.SendHello();
                _forcePlayer = true;
                Open();
                return Translation.T("console_server_no_mod");
            }
            if (ConfigSync.LocalCanEdit)
            {
                if (ConfigSync.IsRemoteClient) ConfigSync.RefreshRights();
                Open();
                return null;
            }
            // the right belongs to the server: wait for its answer
            _openWhenAllowed = true;
            _openRequestedAt = Time.unscaledTime;
            // Enabled so that Update can run the six-second timeout while the panel stays closed.
            if (Instance != null) Instance.enabled = true;
            ConfigSync.SendHello();
            return null;
        }

        /// <summary>
        /// Acts only while an open is waiting, so a snapshot that arrives later does not pop up the
        /// panel.
        /// </summary>
        private static void OnSnapshot()
        {
            if (!_openWhenAllowed) return;
            _openWhenAllowed = false;
            Open();
        }

        internal static void Open()
        {
            if (Instance == null || Player.m_localPlayer == null) return;
            // A second Open while already open returns, so state is not reset under the user.
            if (_open) return;
            try
            {
                Translation.Refresh();
                _integrationWanted = true;
                // Clears the built pages when the integration flag used for the last build
                // differs, so BuildModel starts again from the first page.
                if (Pages.Count > 0 && _integrationWanted != _integrationBuilt) { Pages.Clear(); ByFieldName.Clear(); _pageIndex = 0; }
                BuildModel();
                ResolvePageData();
                BuildPerfModel();
                ResolvePerfPages();
                _playerOnly = _forcePlayer;
                _forcePlayer = false;
                // Viewer mode when forced player-only or when this client lacks edit rights.
                _viewer = _playerOnly || !ConfigSync.LocalCanEdit;
                // the viewer page: keep only the pages that are reserved for those who may use them
                if (_viewer && !_playerOnly)
                {
                    ViewerPages.Clear();
                    for (int i = 0; i < Pages.Count; i++)
                        if (Pages[i].Public || (Pages[i].Staff && Management.LocalIsStaff))
                            ViewerPages.Add(Pages[i]);
                    // If no page is public or staff-visible for this user, only the player view
                    // remains.
                    if (ViewerPages.Count == 0) _playerOnly = true;
                }
                bool wasPlayer = _player;
                // a chosen tab survives a re-open
                if (_playerOnly) _player = true;
                else if (_viewer && !_playerChosen) _player = true;
                else if (!_viewer && !_playerChosen) _player = false;
                // Changing between player and settings modes goes back to the first page; the
                // front page exists only outside the player view.
                if (_player != wasPlayer) { _pageIndex = 0; _home = !_player; }
                if (_player) _home = false; // the player view has no front page
                _open = true;
                _openedAt = Time.unscaledTime;
                _scroll = 0;
                _dragCard = null;
                _capture = null;
                _focused = null;
                FieldText.Clear();
                Pending.Clear();
                ResetSearch();
                _toast = "";
                _localVersion++;
                // Keeps a remembered page index inside the list now in view.
                if (_pageIndex < 0 || _pageIndex >= View.Count) _pageIndex = 0;
                Instance.enabled = true;
                ResetFocus();
                // one window at a time: the panel takes the screen over from the others
                try { if (InventoryGui.IsVisible() && InventoryGui.instance != null) InventoryGui.instance.Hide(); } catch { }
                // Each hide has its own try, so a failure with one window blocks neither the other
                // nor the open.
                try { if (Console.instance != null && Console.IsVisible()) Console.instance.m_chatWindow.gameObject.SetActive(false); } catch { }
            }
            catch (Exception ex) { Plugin.Warn("The settings panel could not open: " + ex); Close(); }
        }

        /// <summary>
        /// Clears input and focus state and disables the component, so Unity stops calling Update
        /// and OnGUI until the next open.
        /// </summary>
        internal static void Close()
        {
            _open = false;
            ClosePicker();
            ResetSearch();
            _dragCard = null;
            _capture = null;
            _focused = null;
            FieldText.Clear();
            ResetFocus();
            if (Instance != null) Instance.enabled = false;
        }

        private static void ResetFocus()
        {
            // Exceptions from resetting focus are swallowed.
            try { GUIUtility.keyboardControl = 0; GUIUtility.hotControl = 0; }
            catch { }
        }

        /// <summary>
        /// Checks in order: the wait timeout, the closed state, an integration handoff, animal page
        /// rebuild, whether the world and rights are still valid, and expiry of unanswered
        /// requests.
        /// </summary>
        private void Update()
        {
            // nobody answered => open read-only rather than leave the player waiting
            if (_openWhenAllowed && Time.unscaledTime - _openRequestedAt > 6f)
            {
                _openWhenAllowed = false;
                GameAccess.Center(Translation.T("console_no_answer"));
                _forcePlayer = true;
                Open();
            }
            // While closed the component turns itself off, unless it is still waiting for the
            // server.
            if (!_open) { if (!_openWhenAllowed) enabled = false; return; }
            // an integration is waiting: close this window and hand over to it
            if (_openAfterClose != null)
            {
                IntegrationEntry pending = _openAfterClose;
                _openAfterClose = null;
                // The panel closes before the integration opens; if that fails, a centered message
                // names it.
                Close();
                if (!IntegrationHub.Open(pending, ConfigSync.LocalCanEdit))
                    GameAccess.Center(Translation.T("ig_failed", pending.Name));
                return;
            }
            // the animal pages are rebuilt once when they were marked dirty
            if (_animalDirty && !_viewer && !_player) RebuildAnimalPages();
            Player local = Player.m_localPlayer;
            // A missing or dead player, or no network instance, closes the panel.
            if (local == null || local.IsDead() || ZNet.instance == null) { Close(); return; }
            // Edit mode closes if edit rights are lost while open.
            if (!_viewer && !_player && !ConfigSync.LocalCanEdit) { Close(); GameAccess.Center(Translation.T("console_not_admin")); return; }
            if (Pending.Count > 0)
            {
                float now = Time.unscaledTime;
                List<int> stale = null;
                foreach (KeyValuePair<int, float> kv in Pending)
                    if (now - kv.Value > 10f) { (stale = stale ?? new List<int>()).Add(kv.Key); }
                if (stale != null) { for (int i = 0; i < stale.Count; i++) Pending.Remove(stale[i]); Toast(Translation.T("toast_no_answer"), 2); }
            }
        }

        private static void OnReply(int id, int status, string message)
        {
            // Ids not in Pending, such as already expired ones, are ignored. Status 0 means saved,
            // 1 not admin, 3 not saved, and any other value invalid.
            if (!Pending.Remove(id)) return;
            if (status == 0) Toast(Translation.T("toast_saved_server"), 1);
            else if (status == 1) Toast(Translation.T("toast_not_admin"), 2);
            else if (status == 3) Toast(Translation.T("toast_not_saved"), 2);
            else Toast(Translation.T("toast_invalid"), 2);
        }

        private static void Toast(string text, int level)
        {
            // The message stays for five seconds; this file passes level 1 for success and 2 for
            // problems.
            _toast = text ?? "";
            _toastLevel = level;
            _toastUntil = Time.unscaledTime + 5f;
        }
    }
}
