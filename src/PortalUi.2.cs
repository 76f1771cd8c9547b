/*
 * Draws an IMGUI window that lets the player pick a destination for a portal, browse portals from
 * the map, or organize portals into ordered groups, all built from PortalSystem's registry.
 * OpenFromPortal, OpenOrganize and OpenFromMap set the source portal, the view and a portal to
 * highlight. BeginOpen then resets the shared scroll, search, edit and drag state and claims
 * QolUi.Modal. OnGui runs on each GUI event and hands off to the select or organize drawer. Each
 * drawer rebuilds the flat Rows list only when the registry revision, the language, the search
 * text or the dirty flag has changed, and then draws just the rows in view. Picks, renames and
 * moves are sent as PortalSystem requests, and the list picks up their effect once the revision
 * changes. HoverText builds and caches the in-world prompt on its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace UltimateQOL
{
    internal static class PortalUi
    {
        /// <summary>
        /// Values for _edit. Only one field is edited at a time, so StartEdit replaces any running
        /// edit without committing it.
        /// </summary>
        private const int EditNone = 0;
        private const int EditPortal = 1;
        private const int EditGroup = 2;
        private const int EditNewGroup = 3;

        /// <summary>
        /// Action codes chosen while the organize rows are drawn. Only the last button pressed in a
        /// pass survives in the local action, and it is applied after GUI.EndScrollView, once the
        /// row loop has finished.
        /// </summary>
        private const int ActNone = 0;
        private const int ActToggle = 1;
        private const int ActGroupUp = 2;
        private const int ActGroupDown = 3;
        private const int ActEditGroup = 4;
        private const int ActDiscard = 5;
        private const int ActEditPortal = 6;
        private const int ActPortalUp = 7;
        private const int ActPortalDown = 8;
        private const int ActCommit = 9;

        /// <summary>
        /// Both names start with "ptu_", which is the prefix OnGui checks to set Typing.
        /// </summary>
        private const string EditControl = "ptu_edit";
        private const string SearchControl = "ptu_search";
        /// <summary>
        /// Limits how many portal-less groups NewGroups may hold. Past this count, CommitEdit
        /// quietly ignores another new name.
        /// </summary>
        private const int MaxNewGroups = 8;

        /// <summary>
        /// ArrowOpen and GlyphDown are the same character. One marks an expanded header and the
        /// other the move-down buttons.
        /// </summary>
        private const string ArrowOpen = "▼";
        private const string ArrowClosed = "►";
        private const string GlyphUp = "▲";
        private const string GlyphDown = "▼";
        private const string GlyphHandle = "≡";
        private const string GlyphClose = "×";

        private static View _view;
        /// <summary>
        /// True when the window was opened from the map. A pick then only shows the portal on the
        /// map and never assigns a destination, and the source portal is not hidden from the list.
        /// </summary>
        private static bool _browse;
        /// <summary>
        /// The portal that was used to open the window. _sourceName is the fallback title when that
        /// portal is missing from the registry.
        /// </summary>
        private static ZDOID _source = ZDOID.None;
        private static string _sourceName = "";
        /// <summary>
        /// The portal to mark and scroll to. _scrollToHighlight is cleared after the first scroll,
        /// so later rebuilds do not jump back to it.
        /// </summary>
        private static ZDOID _highlight = ZDOID.None;
        private static bool _scrollToHighlight;
        /// <summary>
        /// Set after a new group is added. The next organize draw then scrolls to the bottom, where
        /// new groups are listed.
        /// </summary>
        private static bool _scrollToEnd;
        private static string _search = "";
        /// <summary>
        /// The search text used by the last select rebuild. It is null right after opening, so it
        /// never equals the empty search.
        /// </summary>
        private static string _lastSearch;
        private static Vector2 _scroll;
        /// <summary>
        /// The player position taken at opening. All distances are measured from here and do not
        /// follow the player while the window is open.
        /// </summary>
        private static Vector3 _origin;
        /// <summary>
        /// Records whether this window set QolUi.Modal. Closing clears only a flag it set itself,
        /// and CanOpen still allows reopening while this window holds it.
        /// </summary>
        private static bool _ownsModal;
        /// <summary>
        /// Drops keyboard focus on the first draw after opening, so a field left focused earlier
        /// does not catch keystrokes.
        /// </summary>
        private static bool _clearFocus;

        /// <summary>
        /// Flat list of header, portal and placeholder rows shared by both views. A row's index
        /// times RowHeight is its y position in the scroll view. _rowsRev and _rowsLang record the
        /// revision and language it was built from.
        /// </summary>
        private static readonly List<Row> Rows = new List<Row>();
        private static int _rowsRev = -1;
        private static int _rowsLang = -1;
        private static bool _dirty = true;
        /// <summary>
        /// Groups the player has collapsed. The set lives across openings; BeginOpen only removes
        /// the highlighted portal's group from it.
        /// </summary>
        private static readonly HashSet<string> Collapsed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Groups created in this window that hold no portals yet. They are listed after the real
        /// groups, and RebuildOrganize drops each one once it finds portals in it.
        /// </summary>
        private static readonly List<string> NewGroups = new List<string>();
        /// <summary>
        /// Scratch set refilled on each organize rebuild, holding every group that has portals.
        /// </summary>
        private static readonly HashSet<string> SeenGroups = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Number of real groups in the last organize rebuild. It disables the move-down button on
        /// the last group.
        /// </summary>
        private static int _groupCount;

        private static string _title = "";
        private static string _destLine = "";
        /// <summary>
        /// The revision and language the title texts were built for. -1 forces a rebuild, and
        /// BeginOpen resets _textRev to -1 for that reason.
        /// </summary>
        private static int _textRev = -1;
        private static int _textLang = -1;

        /// <summary>
        /// _editId names the portal for EditPortal. _editGroup holds the group's name at the start
        /// of an EditGroup, which CommitEdit compares with the new text and uses to find the group.
        /// </summary>
        private static int _edit;
        private static ZDOID _editId = ZDOID.None;
        private static string _editGroup = "";
        private static string _editText = "";
        /// <summary>
        /// Asks EditField to focus the text field on the next draw, when the named control exists.
        /// </summary>
        private static bool _focusEdit;

        /// <summary>
        /// _drag is the carried portal. ComputeDrop fills the drop fields: _dropRow of 0 or more
        /// lights that whole row, while -1 means a line is drawn at _dropY between rows.
        /// </summary>
        private static PortalInfo _drag;
        private static bool _dropValid;
        private static string _dropGroup = "";
        private static int _dropIndex;
        private static float _dropY;
        private static int _dropRow;

        /// <summary>
        /// True while a text field named with the "ptu_" prefix has keyboard focus.
        /// </summary>
        internal static bool Typing;

        /// <summary>
        /// Starts at -1 so the first EnsureStyles call always builds the styles.
        /// </summary>
        private static float _styleScale = -1f;
        private static GUIStyle _titleStyle;
        private static GUIStyle _header;
        private static GUIStyle _row;
        private static GUIStyle _rowCur;
        private static GUIStyle _dist;
        private static GUIStyle _line;
        private static GUIStyle _hint;
        private static GUIStyle _handle;

        private static readonly Color HighlightColor = new Color(0.12f, 0.45f, 0.55f, 0.95f);
        private static readonly Color CurrentFill = new Color(0.55f, 0.38f, 0.07f, 0.4f);
        private static readonly Color HeaderLine = new Color(1f, 0.72f, 0.1f, 0.22f);
        private static readonly Color DropFill = new Color(1f, 0.72f, 0.1f, 0.2f);
        private static readonly Color GhostFill = new Color(0.12f, 0.105f, 0.09f, 0.94f);

        /// <summary>
        /// Key names shown in the hover text. _keysAt starts far in the past so the first
        /// RefreshKeys call reads them. _keysStamp rises on each change, which invalidates the
        /// hover cache.
        /// </summary>
        private static string _useKey = "E";
        private static string _altKey = "Shift";
        private static float _keysAt = -100f;
        private static int _keysStamp;

        /// <summary>
        /// Cached hover text, with the inputs it was built from. It is reused only while the
        /// portal, tag, target, modifier, registry revision, language and key stamp all still
        /// match.
        /// </summary>
        private static string _hoverText;
        private static string _hoverTag;
        private static ZDOID _hoverId = ZDOID.None;
        private static ZDOID _hoverTarget = ZDOID.None;
        private static int _hoverRev = -1;
        private static int _hoverLang = -1;
        private static int _hoverKeys = -1;
        private static KeyCode _hoverMod = KeyCode.None;

        /// <summary>
        /// With P set, a row is a portal row. With P null and Empty false, it is a group header.
        /// Empty marks the drop placeholder under a new group. In organize, Count is the group's
        /// portal count on both headers and portal rows; in select, only headers carry Count,
        /// holding the matched count. Pos is the portal's index within its shown group, and
        /// GroupIndex is the header's order among real groups, or -1 for a new local group.
        /// </summary>
        private struct Row
        {
            internal PortalInfo P;
            internal string Group;
            internal string Text;
            internal int Count;
            internal int Pos;
            internal int GroupIndex;
            internal bool Empty;
        }

        private enum View
        {
            None = 0,
            Select = 1,
            Organize = 2,
        }

        internal static bool IsOpen { get { return _view != View.None; } }

        internal static void MarkDirty() { _dirty = true; }

        /// <summary>
        /// Refuses on a dedicated server, without a local player, while the config panel is open,
        /// or while another window holds the modal flag. Opening again over this window's own modal
        /// is allowed.
        /// </summary>
        private static bool CanOpen()
        {
            if (PortalSystem.IsDedicated() || Player.m_localPlayer == null) return false;
            if (ConfigPanel.IsOpen) return false;
            if (QolUi.Modal && !_ownsModal) return false;
            return true;
        }

        /// <summary>
        /// Turning the flag off is skipped when this window does not own it, so it never clears
        /// another window's modal.
        /// </summary>
        private static void SetModal(bool on)
        {
            if (on)
            {
                QolUi.Modal = true;
                _ownsModal = true;
            }
            else if (_ownsModal)
            {
                QolUi.Modal = false;
                _ownsModal = false;
            }
        }

        /// <summary>
        /// Keyboard focus is cleared only when one of this window's fields had it. Collapsed,
        /// NewGroups and the search text are left as they are; the next opening resets the search.
        /// </summary>
        internal static void Close()
        {
            _view = View.None;
            if (Typing) GUIUtility.keyboardControl = 0;
            Typing = false;
            _highlight = ZDOID.None;
            _drag = null;
            _dropValid = false;
            _edit = EditNone;
            SetModal(false);
        }

        // Opens the list for a portal the player is using. Returns true when handled.
        internal static bool OpenFromPortal(ZDO zdo)
        {
            // A false result lets the caller fall back to its own handling.
            if (zdo == null || !CanOpen()) return false;
            _source = zdo.m_uid;
            _sourceName = zdo.GetString(ZDOVars.s_tag, "");
            _browse = false;
            _view = View.Select;
            BeginOpen(ZDOID.None);
            return true;
        }

        // Opens the organize view for a portal, if this player may organize.
        internal static bool OpenOrganize(ZDO zdo)
        {
            if (zdo == null || !CanOpen()) return false;
            // Without permission the player gets a message, but true is still returned so the use
            // counts as handled.
            if (!PortalSystem.LocalCanOrganize())
            {
                GameAccess.Message(Translation.T("ptu_no_permission"));
                return true;
            }

            _source = zdo.m_uid;
            _sourceName = zdo.GetString(ZDOVars.s_tag, "");
            _browse = false;
            _view = View.Organize;
            // New local groups are forgotten only when organize is opened again, not when the
            // window closes.
            NewGroups.Clear();
            BeginOpen(zdo.m_uid);
            return true;
        }

        // Browse only: opened from the map, never assigns a destination. The large
        // map is switched to small first.
        internal static void OpenFromMap(ZDOID id)
        {
            if (!CanOpen()) return;
            // Any exception from the map switch is swallowed, so the list still opens.
            try
            {
                Minimap m = Minimap.instance;
                if (m != null && m.m_mode == Minimap.MapMode.Large) m.SetMapMode(Minimap.MapMode.Small);
            }
            catch { }
            _source = ZDOID.None;
            _sourceName = "";
            _browse = true;
            _view = View.Select;
            BeginOpen(id);
        }

        private static void BeginOpen(ZDOID highlight)
        {
            // Distances are computed once here for every registered portal; this is the only place
            // they are measured.
            _origin = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            foreach (PortalInfo p in PortalSystem.Reg.Values)
            {
                p.Distance = Vector3.Distance(_origin, p.Pos);
                // A null Label makes DistText format the text again from the new distance.
                p.Label = null;
            }

            _highlight = highlight;
            PortalInfo open;
            // Expands the highlighted portal's group so that its row exists and can be scrolled
            // to.
            if (!highlight.IsNone() && PortalSystem.Reg.TryGetValue(highlight, out open)) Collapsed.Remove(open.Group);
            _scrollToHighlight = !_highlight.IsNone();
            _scrollToEnd = false;
            _search = "";
            _lastSearch = null;
            _scroll = Vector2.zero;
            _dirty = true;
            _textRev = -1;
            _edit = EditNone;
            _drag = null;
            _dropValid = false;
            _clearFocus = true;
            SetModal(true);
            // Until data arrives, both views show the loading text in place of rows.
            if (!PortalSystem.HaveData) PortalSystem.RequestSnapshot(false);
        }

        // The player's own "Use" and alt-place key names for the hover text, read
        // from the game's localization at most every few seconds.
        private static void RefreshKeys()
        {
            // Reads the key names at most every three seconds, using unscaled time so a paused
            // game does not stop the refresh.
            if (Time.unscaledTime - _keysAt < 3f) return;
            _keysAt = Time.unscaledTime;
            string u = GameAccess.Localize("$KEY_Use");
            // A result that is empty or still contains '$' is taken as untranslated and replaced
            // by the default key name.
            if (string.IsNullOrEmpty(u) || u.IndexOf('$') >= 0) u = "E";
            string alt = GameAccess.Localize("$KEY_AltPlace");
            if (string.IsNullOrEmpty(alt) || alt.IndexOf('$') >= 0) alt = "Shift";
            // The stamp rises only on a real change, so the hover cache survives refreshes that
            // find the same names.
            if (string.Equals(u, _useKey, StringComparison.Ordinal) && string.Equals(alt, _altKey, StringComparison.Ordinal)) return;
            _useKey = u;
            _altKey = alt;
            _keysStamp++;
        }

        // Shows a modifier key as "Ctrl", "Shift" or "Alt", whichever side it is on.
        private static string ModifierLabel(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
                default: return k.ToString();
            }
        }

        // Vanilla text for anything that is not a portal; the result is cached until
        // something it shows changes.
        internal static string HoverText(TeleportWorld tw, string vanilla)
        {
            // The portal's ZNetView is reached through PortalSystem.TwNView. If that accessor is
            // null, or the view is invalid, there is no ZDO and the vanilla text is returned.
            ZNetView v = PortalSystem.TwNView != null ? (ZNetView)PortalSystem.TwNView.Invoke(tw) : null;
            ZDO zdo = v != null && v.IsValid() ? v.GetZDO() : null;
            if (zdo == null || !PortalSystem.IsPortalPrefab(zdo.GetPrefab())) return vanilla;

            RefreshKeys();
            string tag = zdo.GetString(ZDOVars.s_tag, "");
            // The portal's current link, which is None when it has no destination.
            ZDOID target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            KeyCode mod = Cfg.PortalOrganizeModifier.Value;

            // Every input of the text must match the cached one, including the raw tag, so a
            // rename or relink rebuilds the text.
            if (_hoverText != null && zdo.m_uid == _hoverId && target == _hoverTarget &&
                mod == _hoverMod && _hoverRev == PortalSystem.Revision &&
                _hoverLang == Translation.Version && _hoverKeys == _keysStamp &&
                string.Equals(tag, _hoverTag, StringComparison.Ordinal)) return _hoverText;

            // Shows where this portal currently leads.
            string s = "<b>" + PortalSystem.DisplayName(tag) + "</b>\n"
                + Translation.T("ptu_current_dest", DestinationName(target)) + "\n"
                + "[<color=yellow><b>" + _useKey + "</b></color>] " + Translation.T("ptu_hover_choose") + "\n"
                + "[<color=yellow><b>" + _altKey + " + " + _useKey + "</b></color>] " + Translation.T("ptu_hover_rename");
            // The organize line appears only when a modifier key is configured.
            if (mod != KeyCode.None)
                s += "\n[<color=yellow><b>" + ModifierLabel(mod) + " + " + _useKey + "</b></color>] " + Translation.T("ptu_hover_organize");

            _hoverText = s;
            _hoverTag = tag;
            _hoverId = zdo.m_uid;
            _hoverTarget = target;
            _hoverMod = mod;
            _hoverRev = PortalSystem.Revision;
            _hoverLang = Translation.Version;
            _hoverKeys = _keysStamp;
            return s;
        }

        // Looks the target up in the registry first, so the name can move with a rename.
        private static string DestinationName(ZDOID t)
        {
            // An unlinked portal shows the no-destination text.
            if (t.IsNone()) return Translation.T("ptu_no_dest");
            PortalInfo p;
            if (PortalSystem.Reg.TryGetValue(t, out p)) return PortalSystem.Shown(p);
            // Targets missing from the registry fall back to the live ZDO tag. If the ZDO is not
            // loaded either, the result reads like no destination.
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(t) : null;
            return zdo != null ? PortalSystem.DisplayName(zdo.GetString(ZDOVars.s_tag, "")) : Translation.T("ptu_no_dest");
        }

        private static void EnsureStyles()
        {
            float s = QolUi.Scale;
            // Styles are rebuilt when the UI scale moves by 0.01 or more, or when they were never
            // built (_header is null). Font sizes are base sizes times the scale, so at scale 1.5
            // a row uses 23 (15 × 1.5 = 22.5, rounded).
            if (_header != null && Mathf.Abs(_styleScale - s) < 0.01f) return;
            _styleScale = s;

            _titleStyle = new GUIStyle(QolUi.Title);
            _titleStyle.fontSize = Mathf.RoundToInt(19f * s);
            _header = new GUIStyle(QolUi.Name);
            _header.normal.textColor = QolUi.Gold;
            _header.fontSize = Mathf.RoundToInt(14f * s);
            _row = new GUIStyle(QolUi.Name);
            _row.fontStyle = FontStyle.Normal;
            _row.fontSize = Mathf.RoundToInt(15f * s);
            _rowCur = new GUIStyle(_row);
            _rowCur.fontStyle = FontStyle.Bold;
            _rowCur.normal.textColor = Color.white;
            _dist = new GUIStyle(QolUi.Right);
            _dist.fontSize = Mathf.RoundToInt(13f * s);
            _line = new GUIStyle(_row);
            _line.fontSize = Mathf.RoundToInt(14f * s);
            _hint = new GUIStyle(QolUi.Meta);
            _hint.wordWrap = false;
            _hint.alignment = TextAnchor.MiddleLeft;
            _hint.fontSize = Mathf.RoundToInt(12f * s);
            _handle = new GUIStyle(QolUi.Name);
            _handle.alignment = TextAnchor.MiddleCenter;
            _handle.fontSize = Mathf.RoundToInt(18f * s);
            _handle.normal.textColor = QolUi.Dim;
        }

        internal static void OnGui()
        {
            if (_view == View.None) return;
            // Closes when portals are turned off or the player is gone or dead.
            if (!Cfg.PortalsEnabled.Value || Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
            {
                Close();
                return;
            }

            QolUi.Ensure();
            EnsureStyles();
            // Runs once per opening, before any field is drawn.
            if (_clearFocus)
            {
                _clearFocus = false;
                GUIUtility.keyboardControl = 0;
            }

            // Escape drops a drag first, then an edit, and only then closes.
            Event e = Event.current;
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                // Use marks the key event as consumed, so later GUI code in this pass ignores it.
                e.Use();
                if (_drag != null) { _drag = null; _dropValid = false; }
                else if (_edit != EditNone) { _edit = EditNone; GUIUtility.keyboardControl = 0; }
                else Close();
                return;
            }
            // Enter is read here but not consumed. Both drawers pass it on so the search or edit
            // field with focus can act on it.
            bool enter = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);

            if (_view == View.Select) DrawSelect(enter);
            else DrawOrganize(enter);
            // Set after drawing so it reflects the focus the fields just took. A Close during
            // drawing makes it false.
            Typing = _view != View.None &&
                GUI.GetNameOfFocusedControl().StartsWith("ptu_", StringComparison.Ordinal);
        }

        private static float RowHeight()
        {
            // Organize rows are two pixels taller at scale 1 to fit their buttons.
            return (_view == View.Organize ? 30f : 28f) * QolUi.Scale;
        }

        private static bool NeedRows()
        {
            // The search text matters only in select; organize has no search field.
            return _dirty || _rowsRev != PortalSystem.Revision || _rowsLang != Translation.Version ||
                (_view == View.Select && !string.Equals(_lastSearch, _search, StringComparison.Ordinal));
        }

        // Titles are rebuilt only when the registry or the language changes.
        private static void RefreshTexts()
        {
            if (_textRev == PortalSystem.Revision && _textLang == Translation.Version) return;
            _textRev = PortalSystem.Revision;
            _textLang = Translation.Version;
            // _destLine is built only in the select view for a used portal, the one case that
            // shows it.
            if (_view == View.Organize) _title = Translation.T("ptu_org_title");
            else if (_browse) _title = Translation.T("ptu_title_list");
            else
            {
                _title = Translation.T("ptu_title_select", SourceName());
                _destLine = Translation.T("ptu_current_dest", DestinationName(CurrentTarget()));
            }
        }

        private static string HeaderText(string label, int count, bool open)
        {
            // For example, an expanded group labelled "Home" with 3 portals gives "▼  Home  (3)".
            return (open ? ArrowOpen : ArrowClosed) + "  " + label + "  (" +
                count.ToString(CultureInfo.InvariantCulture) + ")";
        }

        private static bool DrawTitle(float x, float y, float iw, float h)
        {
            float s = QolUi.Scale;
            // The close button is a square cw wide, at the right end of the title row. The title
            // label stops 8 scaled pixels short of it.
            float cw = h - 4f * s;
            QolUi.Label(new Rect(x, y, iw - cw - 8f * s, h), _title, _titleStyle);
            return QolUi.Button(new Rect(x + iw - cw, y + 2f * s, cw, cw), GlyphClose, 0, true);
        }

        // Worked out once per portal and cached until the list is opened again.
        private static string DistText(PortalInfo p)
        {
            if (p.Label != null) return p.Label;
            // A negative distance is worked out here from _origin.
            if (p.Distance < 0f) p.Distance = Vector3.Distance(_origin, p.Pos);
            // Below 1000 m the text shows whole metres: 850.4 gives 850. From 1000 m it shows
            // kilometres to one decimal: 1234 gives "1.2".
            p.Label = p.Distance < 1000f ? Translation.T("ptu_dist_m", Mathf.RoundToInt(p.Distance))
                : Translation.T("ptu_dist_km", (p.Distance / 1000f).ToString("0.0", CultureInfo.InvariantCulture));
            return p.Label;
        }

        private static ZDOID CurrentTarget()
        {
            PortalInfo p;
            // Uses the registry entry when there is one, otherwise the live ZDO's portal link, and
            // None when neither is found.
            if (PortalSystem.Reg.TryGetValue(_source, out p)) return p.Target;
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(_source) : null;
            return zdo != null ? zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) : ZDOID.None;
        }

        private static string SourceName()
        {
            PortalInfo p;
            // When the source portal is not in the registry, its tag from opening time is shown.
            if (PortalSystem.Reg.TryGetValue(_source, out p)) return PortalSystem.Shown(p);
            return PortalSystem.DisplayName(_sourceName);
        }

        private static void ScrollToHighlight(int index, float rowH)
        {
            if (!_scrollToHighlight || index < 0) return;
            _scrollToHighlight = false;
            // Leaves three rows above the highlighted row: index 10 at a row height of 28 gives
            // 196, and the first three rows give 0.
            _scroll.y = Mathf.Max(0f, (index - 3) * rowH);
        }

        /// <summary>
        /// Walks PortalSystem.Sorted() in runs of equal Group, so one header is emitted per run and
        /// same-group portals are expected to be adjacent. Every filter and collapse decision is
        /// made here, so drawing only reads Rows.
        /// </summary>
        private static void RebuildSelect()
        {
            Rows.Clear();
            _lastSearch = _search;
            _rowsRev = PortalSystem.Revision;
            _rowsLang = Translation.Version;
            _dirty = false;

            List<PortalInfo> list = PortalSystem.Sorted();
            // Surrounding spaces are trimmed, and a search of spaces only does not filter.
            string q = (_search ?? "").Trim();
            bool filtering = q.Length > 0;
            int highlightRow = -1;

            int i = 0;
            while (i < list.Count)
            {
                string group = list[i].Group;
                int j = i + 1;
                while (j < list.Count && string.Equals(list[j].Group, group, StringComparison.Ordinal)) j++;

                string label = PortalSystem.GroupLabel(group);
                // A search that matches the group label keeps every portal of that group.
                // Otherwise each portal's shown name must contain the text, ignoring case.
                bool groupMatch = filtering && label.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
                // While searching, every group is shown expanded whatever Collapsed says.
                bool expanded = filtering || !Collapsed.Contains(group);

                // A header slot is reserved first and dropped again when nothing in
                // the group matches.
                int headerAt = Rows.Count;
                Rows.Add(new Row());
                int matched = 0;
                for (int k = i; k < j; k++)
                {
                    PortalInfo p = list[k];
                    // The used portal is left out unless browsing, so it cannot be picked as its
                    // own destination.
                    if (!_browse && p.Id == _source) continue;
                    if (filtering && !groupMatch && PortalSystem.Shown(p).IndexOf(q, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    matched++;
                    // Collapsed groups still count their matches, so the header shows the right
                    // number with no portal rows under it.
                    if (!expanded) continue;
                    // The highlighted portal's index in Rows, recorded before its row is added.
                    if (p.Id == _highlight) highlightRow = Rows.Count;
                    Rows.Add(new Row { P = p, Group = group, Pos = matched - 1 });
                }
                // A group with no matches loses its reserved header slot, so it vanishes from the
                // list.
                if (matched == 0) Rows.RemoveAt(headerAt);
                else Rows[headerAt] = new Row { Group = group, Count = matched, Text = HeaderText(label, matched, expanded) };
                i = j;
            }

            ScrollToHighlight(highlightRow, RowHeight());
        }

        private static PortalInfo FirstPortalRow()
        {
            // Header rows have no portal, so they are skipped; null means no portal row is listed.
            for (int i = 0; i < Rows.Count; i++) if (Rows[i].P != null) return Rows[i].P;
            return null;
        }

        private static void DrawSelect(bool enter)
        {
            float s = QolUi.Scale;
            // The window is 440 scaled pixels wide, but never wider than the screen less 32.
            float w = Mathf.Min(440f * s, Screen.width - 32f);
            float pad = 12f * s;
            float gap = 8f * s;
            float titleH = 30f * s;
            float destH = 26f * s;
            float fieldH = 28f * s;
            float rowH = RowHeight();
            float hintH = _browse ? 20f * s : 0f;

            bool have = PortalSystem.HaveData;
            // Rows are rebuilt before sizing so the height matches this pass. Without data the
            // count is 0.
            if (have && NeedRows()) RebuildSelect();
            RefreshTexts();
            int count = have ? Rows.Count : 0;

            // At scale 1 the fixed parts take 132 px for a used portal (24+30+8+26+8+28+8) and 122
            // px when browsing (24+30+8+28+8+20+4).
            float chrome = pad * 2f + titleH + gap + (_browse ? 0f : destH + gap) + fieldH + gap + (_browse ? hintH + 4f * s : 0f);
            float maxH = Mathf.Min(620f * s, Screen.height - 48f);
            // The list is at least one row tall, or all rows if they fit. For example, 40 rows of
            // 28 px make 1120 px, more than 620 − 132 = 488, so the list is 488 px tall and
            // scrolls.
            float listH = Mathf.Max(rowH, Mathf.Min(count * rowH, maxH - chrome));
            float h = chrome + listH;

            // Centred, and rounded to whole pixels.
            Rect r = new Rect(Mathf.Round((Screen.width - w) * 0.5f), Mathf.Round((Screen.height - h) * 0.5f), w, h);
            QolUi.Window(r);

            float x = r.x + pad;
            float y = r.y + pad;
            float iw = w - 2f * pad;

            if (DrawTitle(x, y, iw, titleH)) { Close(); return; }

            y += titleH + gap;
            ZDOID cur = ZDOID.None;
            if (!_browse)
            {
                cur = CurrentTarget();
                float clr = 78f * s;
                QolUi.Label(new Rect(x, y, iw - clr - gap, destH), _destLine, _line);
                // Clear is enabled only when a destination is set. It sends None as the new target
                // and closes the window.
                if (QolUi.Button(new Rect(x + iw - clr, y + 1f * s, clr, destH - 2f * s), Translation.T("ptu_clear_dest"), 0, !cur.IsNone()))
                {
                    PortalSystem.RequestTarget(_source, ZDOID.None);
                    GameAccess.Message(Translation.T("ptu_msg_cleared"));
                    Close();
                    return;
                }
                y += destH + gap;
            }

            // The search is limited to 40 characters. A changed value makes NeedRows rebuild the
            // rows on the next pass.
            _search = QolUi.TextField(new Rect(x, y, iw, fieldH), SearchControl, _search, 40);
            // Placeholder text, shown only when the field is empty and unfocused.
            if (string.IsNullOrEmpty(_search) && !QolUi.HasFocus(SearchControl))
                QolUi.Label(new Rect(x + 8f * s, y, iw - 16f * s, fieldH), Translation.T(SearchControl), _hint);
            y += fieldH + gap;

            Rect area = new Rect(x, y, iw, listH);
            if (_browse) QolUi.Label(new Rect(x, area.yMax + 4f * s, iw, hintH), Translation.T("ptu_browse_hint"), _hint);

            if (!have)
            {
                QolUi.Label(area, Translation.T("ptu_loading"), _line);
                return;
            }
            if (Rows.Count == 0)
            {
                QolUi.Label(area, Translation.T("ptu_empty"), _line);
                return;
            }

            PortalInfo picked = DrawSelectRows(area, cur, rowH);
            // Enter in the search field picks the first listed portal, skipping headers.
            if (picked == null && enter && QolUi.HasFocus(SearchControl)) picked = FirstPortalRow();
            if (picked == null) return;

            if (_browse)
            {
                // In browse mode the window closes first, then the map is asked to show the picked
                // portal. Any exception from the map is swallowed.
                Close();
                try
                {
                    Minimap m = Minimap.instance;
                    if (m != null) m.ShowPointOnMap(picked.Pos);
                }
                catch { }
            }
            else
            {
                // The request names this portal as the source's target, and the window closes
                // without waiting for an answer.
                PortalSystem.RequestTarget(_source, picked.Id);
                GameAccess.Message(Translation.T("ptu_msg_dest_set", PortalSystem.Shown(picked)));
                Close();
            }
        }

        private static PortalInfo DrawSelectRows(Rect area, ZDOID cur, float rowH)
        {
            float s = QolUi.Scale;
            float contentH = Rows.Count * rowH;
            // A scrollbar is needed only when the rows overflow the area, and then its 16 scaled
            // pixels are taken from the content width.
            bool scroll = contentH > area.height;
            Rect content = new Rect(0f, 0f, area.width - (scroll ? 16f * s : 0f), Mathf.Max(contentH, area.height));
            float badgeW = 84f * s;

            PortalInfo picked = null;
            string toggle = null;

            _scroll = GUI.BeginScrollView(area, _scroll, content);
            // Only rows in view are drawn. With a scroll of 100, rows of 28 and a 300 px area, the
            // rows drawn run from 3 to ceil(400 / 28) = 15, capped at the last row.
            int first = Mathf.Max(0, Mathf.FloorToInt(_scroll.y / rowH));
            int last = Mathf.Min(Rows.Count - 1, Mathf.CeilToInt((_scroll.y + area.height) / rowH));
            // Read after BeginScrollView, so the position is in the same scrolled content
            // coordinates as rr.
            Vector2 pointer = Event.current.mousePosition;

            for (int i = first; i <= last; i++)
            {
                Row row = Rows[i];
                Rect rr = new Rect(0f, i * rowH, content.width, rowH - 2f * s);

                if (row.P == null)
                {
                    if (rr.Contains(pointer)) QolUi.Card(rr);
                    QolUi.Label(new Rect(rr.x + 6f * s, rr.y, rr.width - 12f * s, rr.height), row.Text, _header);
                    QolUi.Fill(new Rect(rr.x, rr.yMax, rr.width, 1f), HeaderLine);
                    // An invisible button over the whole header collects the click. The toggle is
                    // applied only after the scroll view ends.
                    if (GUI.Button(rr, GUIContent.none, GUIStyle.none)) toggle = row.Group;
                    continue;
                }

                PortalInfo p = row.P;
                bool isCurrent = !_browse && p.Id == cur;
                bool isHighlight = p.Id == _highlight;
                // Highlight colour wins over the current-destination fill, which wins over the
                // hover card. The current destination also gets a gold bar on its left edge.
                if (isHighlight) QolUi.Fill(rr, HighlightColor);
                else if (isCurrent) QolUi.Fill(rr, CurrentFill);
                else if (rr.Contains(pointer)) QolUi.Card(rr);
                if (isCurrent) QolUi.Fill(new Rect(rr.x, rr.y, 3f * s, rr.height), QolUi.Gold);

                QolUi.Label(new Rect(rr.x + 14f * s, rr.y, rr.width - badgeW - 22f * s, rr.height), PortalSystem.Shown(p), (isCurrent | isHighlight) ? _rowCur : _row);
                QolUi.Label(new Rect(rr.xMax - badgeW - 8f * s, rr.y, badgeW, rr.height), DistText(p), _dist);

                // An invisible button over the whole row turns a click anywhere into a pick.
                if (GUI.Button(rr, GUIContent.none, GUIStyle.none)) picked = p;
            }
            GUI.EndScrollView();

            // Header clicks are ignored while a search is typed, because searching shows every
            // group expanded anyway.
            if (toggle != null && string.IsNullOrEmpty(_search != null ? _search.Trim() : null))
            {
                // Remove returns false when the group was not collapsed, and then it is added, so
                // each click flips the group.
                if (!Collapsed.Remove(toggle)) Collapsed.Add(toggle);
                _dirty = true;
            }
            return picked;
        }

        /// <summary>
        /// Linear scan of the registry. A group exists only while at least one portal carries its
        /// name.
        /// </summary>
        private static bool GroupExists(string group)
        {
            foreach (PortalInfo p in PortalSystem.Reg.Values)
                if (string.Equals(p.Group, group, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Unlike select, no search filter applies and the source portal is listed. Each portal row
        /// carries its group's count so the move-down button knows the group's last slot.
        /// </summary>
        private static void RebuildOrganize()
        {
            Rows.Clear();
            SeenGroups.Clear();
            _lastSearch = _search;
            _rowsRev = PortalSystem.Revision;
            _rowsLang = Translation.Version;
            _dirty = false;

            List<PortalInfo> list = PortalSystem.Sorted();
            int groupIndex = 0;
            int highlightRow = -1;
            int i = 0;
            while (i < list.Count)
            {
                string group = list[i].Group;
                int j = i + 1;
                while (j < list.Count && string.Equals(list[j].Group, group, StringComparison.Ordinal)) j++;
                SeenGroups.Add(group);

                int count = j - i;
                bool expanded = !Collapsed.Contains(group);
                // GroupIndex counts only groups that have portals; new local groups get -1 further
                // down.
                Rows.Add(new Row
                {
                    Group = group,
                    Count = count,
                    GroupIndex = groupIndex++,
                    Text = HeaderText(PortalSystem.GroupLabel(group), count, expanded)
                });
                if (expanded)
                {
                    for (int k = i; k < j; k++)
                    {
                        if (list[k].Id == _highlight) highlightRow = Rows.Count;
                        // Pos is the portal's index inside its group, 0 for the first.
                        Rows.Add(new Row { P = list[k], Group = group, Count = count, Pos = k - i });
                    }
                }
                i = j;
            }
            _groupCount = groupIndex;

            // A new group that now holds portals is no longer kept locally.
            for (int g = NewGroups.Count - 1; g >= 0; g--) if (SeenGroups.Contains(NewGroups[g])) NewGroups.RemoveAt(g);
            for (int g = 0; g < NewGroups.Count; g++)
            {
                // A new group gets a header with no count, followed by a placeholder row that
                // serves as its drop target.
                Rows.Add(new Row { Group = NewGroups[g], GroupIndex = -1, Text = ArrowOpen + "  " + NewGroups[g] });
                Rows.Add(new Row { Group = NewGroups[g], Empty = true });
            }

            ScrollToHighlight(highlightRow, RowHeight());
        }

        /// <summary>
        /// Focus is cleared now and given to the edit field by EditField on the next draw, when
        /// that control exists.
        /// </summary>
        private static void StartEdit(int kind, ZDOID id, string group, string text)
        {
            _edit = kind;
            _editId = id;
            _editGroup = group ?? "";
            _editText = text ?? "";
            _focusEdit = true;
            GUIUtility.keyboardControl = 0;
        }

        private static void EditField(Rect r, int max)
        {
            _editText = QolUi.TextField(r, EditControl, _editText, max);
            if (_focusEdit)
            {
                _focusEdit = false;
                // The field is drawn before focusing, so the named control exists when
                // FocusControl runs.
                GUI.FocusControl(EditControl);
            }
        }

        private static void CommitEdit()
        {
            // _edit is cleared first, so every early return below still ends the edit.
            int kind = _edit;
            _edit = EditNone;
            GUIUtility.keyboardControl = 0;

            if (kind == EditPortal)
            {
                PortalInfo p;
                if (!PortalSystem.Reg.TryGetValue(_editId, out p)) return;
                // Names are cleaned to at most 40 characters. A request goes out only when the
                // cleaned name differs from the current one.
                string name = PortalSystem.Clean(_editText, 40);
                if (!string.Equals(name, p.Name, StringComparison.Ordinal)) PortalSystem.RequestOrgRename(p.Id, name);
            }
            else if (kind == EditGroup)
            {
                string name = PortalSystem.Clean(_editText, 32);
                if (string.Equals(name, _editGroup, StringComparison.Ordinal)) return;
                // A group that exists only locally is renamed in place. The new name is rejected
                // when it is empty or already used by a real or local group.
                int local = NewGroups.IndexOf(_editGroup);
                if (local >= 0)
                {
                    if (name.Length == 0 || GroupExists(name) || NewGroups.Contains(name)) return;
                    NewGroups[local] = name;
                    _dirty = true;
                }
                else
                {
                    // The collapsed state moves to the new name along with the rename request.
                    if (Collapsed.Remove(_editGroup)) Collapsed.Add(name);
                    PortalSystem.RequestGroupRename(_editGroup, name);
                }
            }
            else if (kind == EditNewGroup)
            {
                string name = PortalSystem.Clean(_editText, 32);
                if (name.Length == 0) return;
                // A name that is already a group does not add a duplicate; that group is expanded
                // instead.
                if (GroupExists(name) || NewGroups.Contains(name))
                {
                    Collapsed.Remove(name);
                    _dirty = true;
                    return;
                }
                // Beyond the cap, the name is dropped without any message.
                if (NewGroups.Count >= MaxNewGroups) return;
                NewGroups.Add(name);
                _dirty = true;
                // The new group is listed at the end, so the view scrolls there on the next draw.
                _scrollToEnd = true;
            }
        }

        private static void DrawOrganize(bool enter)
        {
            // Closes as soon as the right to organize is gone.
            if (!PortalSystem.LocalCanOrganize())
            {
                // Also covers permission being lost while the window is open; the player is told
                // why it closed.
                Close();
                GameAccess.Message(Translation.T("ptu_no_permission"));
                return;
            }

            float s = QolUi.Scale;
            float w = Mathf.Min(560f * s, Screen.width - 32f);
            float pad = 12f * s;
            float gap = 8f * s;
            float titleH = 30f * s;
            float barH = 28f * s;
            float hintH = 20f * s;
            float rowH = RowHeight();

            bool have = PortalSystem.HaveData;
            // In organize, the rows are rebuilt only for a new revision, a new language or the
            // dirty flag, because the search text is ignored here.
            if (have && NeedRows()) RebuildOrganize();
            RefreshTexts();
            int count = have ? Rows.Count : 0;

            // At scale 1 the fixed parts take 122 px: 24+30+8+28+8+20+4.
            float chrome = pad * 2f + titleH + gap + barH + gap + hintH + 4f * s;
            float maxH = Mathf.Min(680f * s, Screen.height - 48f);
            float listH = Mathf.Max(rowH, Mathf.Min(count * rowH, maxH - chrome));
            float h = chrome + listH;

            Rect r = new Rect(Mathf.Round((Screen.width - w) * 0.5f), Mathf.Round((Screen.height - h) * 0.5f), w, h);
            QolUi.Window(r);

            float x = r.x + pad;
            float y = r.y + pad;
            float iw = w - 2f * pad;

            if (DrawTitle(x, y, iw, titleH)) { Close(); return; }

            y += titleH + gap;
            // While a new group is being named, its field and create button replace the add
            // button. Enter commits only while the field has focus.
            if (_edit == EditNewGroup)
            {
                float vw = 96f * s;
                Rect f = new Rect(x, y, iw - vw - gap, barH);
                EditField(f, 32);
                if (string.IsNullOrEmpty(_editText) && !QolUi.HasFocus(EditControl))
                    QolUi.Label(new Rect(f.x + 8f * s, f.y, f.width - 16f * s, f.height), Translation.T("ptu_group_name_hint"), _hint);
                if (QolUi.Button(new Rect(x + iw - vw, y, vw, barH), Translation.T("ptu_group_create"), 1, true) || (enter && QolUi.HasFocus(EditControl)))
                    CommitEdit();
            }
            else if (QolUi.Button(new Rect(x, y, 150f * s, barH), Translation.T("ptu_group_add"), 0, have && _drag == null))
            {
                StartEdit(EditNewGroup, ZDOID.None, "", "");
            }

            y += barH + gap;
            Rect area = new Rect(x, y, iw, listH);
            QolUi.Label(new Rect(x, area.yMax + 4f * s, iw, hintH), Translation.T("ptu_org_hint"), _hint);

            if (!have)
            {
                QolUi.Label(area, Translation.T("ptu_loading"), _line);
                return;
            }
            if (Rows.Count == 0)
            {
                QolUi.Label(area, Translation.T("ptu_empty"), _line);
                return;
            }

            DrawOrganizeRows(area, rowH, enter);
        }

        // Resolves the mouse position to a group and a slot. One rule drives both the
        // line and the drop, so what is shown is always what the drop does.
        private static void ComputeDrop(Rect area, Vector2 m, float rowH)
        {
            // Cleared first, so every early return leaves no drop shown or placed.
            _dropValid = false;
            _dropRow = -1;
            if (_drag == null || Rows.Count == 0) return;
            float s = QolUi.Scale;
            // The pointer may stray 40 scaled pixels either side of the list before the drop is
            // lost.
            if (m.x < area.x - 40f * s || m.x > area.xMax + 40f * s) return;

            // The pointer's y is clamped into the area and turned into content coordinates.
            // Example: area top 200, pointer 250, scroll 56 and rows of 30 give rel 106 and row 3.
            float rel = Mathf.Clamp(m.y, area.y, area.yMax - 1f) - area.y + _scroll.y;
            int idx = Mathf.FloorToInt(rel / rowH);

            string group;
            int index;
            float lineY = 0f;
            int markRow = -1;
            // Below the last row, the portal goes to the end of the last group: its count, or slot
            // 0 for a placeholder. A trailing header is lit; otherwise a line is drawn under the
            // last row.
            if (idx >= Rows.Count)
            {
                Row last = Rows[Rows.Count - 1];
                group = last.Group;
                index = last.Count;
                if (last.P == null) markRow = Rows.Count - 1; else lineY = Rows.Count * rowH;
                if (last.Empty) index = 0;
            }
            else
            {
                if (idx < 0) idx = 0;
                Row row = Rows[idx];
                // Whether the pointer is in the top half of the row, which splits each row between
                // the slots above and below it.
                bool upper = rel - idx * rowH < rowH * 0.5f;
                // A new group's placeholder takes the portal at slot 0 and lights itself.
                if (row.Empty)
                {
                    group = row.Group;
                    index = 0;
                    markRow = idx;
                }
                else if (row.P == null)
                {
                    // True when the header is followed by a portal row, meaning its group is
                    // expanded.
                    bool firstOfGroup = idx + 1 < Rows.Count && Rows[idx + 1].P != null;
                    // The top half of a header belongs to the end of the group above it. A header
                    // or placeholder above is lit; a portal row above gets a line at the header's
                    // top.
                    if (upper && idx > 0)
                    {
                        Row before = Rows[idx - 1];
                        group = before.Group;
                        if (before.Empty) { index = 0; markRow = idx - 1; }
                        else if (before.P == null) { index = before.Count; markRow = idx - 1; }
                        else { index = before.Count; lineY = idx * rowH; }
                    }
                    else if (row.GroupIndex < 0)
                    {
                        // A new group takes the portal at its front, marked on its empty row.
                        group = row.Group;
                        index = 0;
                        markRow = idx + 1 < Rows.Count ? idx + 1 : idx;
                    }
                    else if (firstOfGroup)
                    {
                        group = row.Group;
                        index = 0;
                        lineY = (idx + 1) * rowH;
                    }
                    else
                    {
                        group = row.Group;
                        index = row.Count;
                        markRow = idx;
                    }
                }
                else
                {
                    group = row.Group;
                    // Over a portal row, the top half inserts before it and the bottom half after
                    // it. The line sits on the matching edge of the row.
                    index = upper ? row.Pos : row.Pos + 1;
                    lineY = upper ? idx * rowH : (idx + 1) * rowH;
                }
            }

            // Indexes are computed as if the dragged portal still sat in place, so a later slot in
            // the same group shifts down by one. Example: from slot 1, dropping under slot 2 gives
            // index 3, which becomes 2; dropping under slot 1 gives 2, which becomes 1, the same
            // slot, so no drop.
            if (string.Equals(group, _drag.Group, StringComparison.Ordinal))
            {
                // Dropping a portal where it already is sends nothing.
                int srcAt = -1;
                for (int i = 0; i < Rows.Count; i++) if (Rows[i].P == _drag) { srcAt = Rows[i].Pos; break; }
                if (srcAt >= 0)
                {
                    if (index > srcAt) index--;
                    if (index == srcAt) return;
                }
            }

            _dropValid = true;
            _dropGroup = group;
            _dropIndex = index;
            _dropY = lineY;
            _dropRow = markRow;
        }

        private static void DrawOrganizeRows(Rect area, float rowH, bool enter)
        {
            float s = QolUi.Scale;
            Event e = Event.current;
            Vector2 pointer = e.mousePosition;

            float contentH = Rows.Count * rowH;
            bool scroll = contentH > area.height;
            float maxScroll = Mathf.Max(0f, contentH - area.height);
            if (_scrollToEnd)
            {
                _scrollToEnd = false;
                _scroll.y = maxScroll;
            }

            Rect content = new Rect(0f, 0f, area.width - (scroll ? 16f * s : 0f), Mathf.Max(contentH, area.height));
            float toggleW = 26f * s;
            float barW = 26f * s;
            float gap = 4f * s;

            if (_drag == null)
            {
                // A drag can only start with a left press in the handle column at the row's left
                // edge. The row index is worked out from the window-space pointer plus the scroll.
                if (e.type == EventType.MouseDown && e.button == 0 && area.Contains(pointer) && pointer.x < area.x + toggleW)
                {
                    int di = Mathf.FloorToInt((pointer.y - area.y + _scroll.y) / rowH);
                    if (di >= 0 && di < Rows.Count && Rows[di].P != null)
                    {
                        _drag = Rows[di].P;
                        _dropValid = false;
                        // Starting a drag abandons any edit without committing it.
                        if (_edit != EditNone) { _edit = EditNone; GUIUtility.keyboardControl = 0; }
                        e.Use();
                    }
                }
            }
            else if (!PortalSystem.Reg.ContainsKey(_drag.Id))
            {
                // The dragged portal is gone, so there is nothing left to move.
                _drag = null;
                _dropValid = false;
            }
            else if (e.type == EventType.MouseDrag)
            {
                ComputeDrop(area, pointer, rowH);
                e.Use();
            }
            else if (e.type == EventType.MouseUp || e.type == EventType.MouseDown)
            {
                if (e.type == EventType.MouseUp)
                {
                    ComputeDrop(area, pointer, rowH);
                    if (_dropValid) PortalSystem.RequestPlace(_drag.Id, _dropGroup, _dropIndex);
                }
                _drag = null;
                _dropValid = false;
                e.Use();
            }
            else if (e.type == EventType.Repaint)
            {
                // Scrolls near the edges while dragging and keeps the drop marker current.
                float margin = 28f * s;
                // The scroll step scales with frame time, capped at 0.05 s, so at scale 1 it moves
                // at most 35 px per frame.
                float maxStep = 700f * s * Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                if (pointer.y < area.y + margin) _scroll.y = Mathf.Max(0f, _scroll.y - maxStep);
                else if (pointer.y > area.yMax - margin) _scroll.y = Mathf.Min(maxScroll, _scroll.y + maxStep);
                ComputeDrop(area, pointer, rowH);
            }

            bool drag = _drag != null;

            int action = ActNone;
            Row actRow = default(Row);

            _scroll = GUI.BeginScrollView(area, _scroll, content);
            int first = Mathf.Max(0, Mathf.FloorToInt(_scroll.y / rowH));
            int last = Mathf.Min(Rows.Count - 1, Mathf.CeilToInt((_scroll.y + area.height) / rowH));
            // Read after BeginScrollView, so it is in content coordinates for hover tests. The
            // drag code above uses the unscrolled pointer.
            Vector2 liveMouse = Event.current.mousePosition;

            for (int i = first; i <= last; i++)
            {
                Row row = Rows[i];
                Rect rr = new Rect(0f, i * rowH, content.width, rowH - 2f * s);
                // This row is lit when ComputeDrop marked it as the drop target.
                bool showLine = drag && _dropValid && _dropRow == i;

                if (row.Empty)
                {
                    // Placeholders get a faint fill, or the drop colour while targeted, and have
                    // no buttons.
                    QolUi.Fill(rr, showLine ? DropFill : new Color(1f, 1f, 1f, 0.03f));
                    QolUi.Label(new Rect(rr.x + toggleW + 8f * s, rr.y, rr.width - toggleW - 16f * s, rr.height), Translation.T("ptu_group_drop_here"), _hint);
                    continue;
                }

                if (row.P == null)
                {
                    bool editing = _edit == EditGroup && string.Equals(_editGroup, row.Group, StringComparison.Ordinal);
                    if (showLine) QolUi.Fill(rr, DropFill);
                    else if (!drag && !editing && rr.Contains(liveMouse)) QolUi.Card(rr);
                    QolUi.Fill(new Rect(rr.x, rr.yMax, rr.width, 1f), HeaderLine);

                    float right = rr.xMax - 2f * s;
                    Rect rm = new Rect(right - barW, rr.y + 2f * s, barW, rr.height - 4f * s);
                    // A new local group has only a discard button. Real groups get move up and
                    // move down, disabled at the first and last group.
                    if (row.GroupIndex < 0)
                    {
                        if (QolUi.Button(rm, GlyphClose, 0, !drag)) { action = ActDiscard; actRow = row; }
                        right = rm.x - gap;
                    }
                    else
                    {
                        Rect rd = new Rect(rm.x - gap - barW, rm.y, barW, rm.height);
                        if (QolUi.Button(rd, GlyphUp, 0, !drag && row.GroupIndex > 0)) { action = ActGroupUp; actRow = row; }
                        if (QolUi.Button(rm, GlyphDown, 0, !drag && row.GroupIndex < _groupCount - 1)) { action = ActGroupDown; actRow = row; }
                        right = rd.x - gap;
                    }

                    // The group being renamed shows a text field and save button in place of its
                    // label and rename button.
                    if (editing)
                    {
                        float okW = 84f * s;
                        Rect ro = new Rect(right - okW, rr.y + 2f * s, okW, rr.height - 4f * s);
                        EditField(new Rect(rr.x + 4f * s, rr.y + 2f * s, ro.x - gap - rr.x - 4f * s, rr.height - 4f * s), 32);
                        if (QolUi.Button(ro, Translation.T("ptu_save"), 1, true) || (enter && QolUi.HasFocus(EditControl)))
                        { action = ActCommit; actRow = row; }
                    }
                    else
                    {
                        float ew = 92f * s;
                        Rect re = new Rect(right - ew, rr.y + 2f * s, ew, rr.height - 4f * s);
                        if (QolUi.Button(re, Translation.T("ptu_rename"), 0, !drag))
                        { action = ActEditGroup; actRow = row; }
                        Rect txt = new Rect(rr.x + 6f * s, rr.y, re.x - gap - rr.x - 6f * s, rr.height);
                        QolUi.Label(txt, row.Text, _header);
                        // Only real groups can be collapsed, so a new group always stays open with
                        // its placeholder showing.
                        if (!drag && row.GroupIndex >= 0 && GUI.Button(txt, GUIContent.none, GUIStyle.none))
                        { action = ActToggle; actRow = row; }
                    }
                    continue;
                }

                PortalInfo p = row.P;
                bool carried = drag && p == _drag;
                bool editingRow = _edit == EditPortal && p.Id == _editId;
                bool isHighlight = p.Id == _highlight;

                Color prev = GUI.color;
                // The carried row is drawn at 35% alpha, and GUI.color is restored after the row.
                if (carried) GUI.color = new Color(prev.r, prev.g, prev.b, prev.a * 0.35f);
                if (isHighlight) QolUi.Fill(rr, HighlightColor);
                else if (!drag && rr.Contains(liveMouse)) QolUi.Card(rr);

                QolUi.Label(new Rect(rr.x, rr.y, toggleW, rr.height), GlyphHandle, _handle);

                float right2 = rr.xMax - 2f * s;
                Rect rm2 = new Rect(right2 - barW, rr.y + 2f * s, barW, rr.height - 4f * s);
                Rect rd2 = new Rect(rm2.x - gap - barW, rm2.y, barW, rm2.height);
                // Up and down move the portal one slot within its group; they are disabled at the
                // group's ends by Pos and Count.
                if (QolUi.Button(rd2, GlyphUp, 0, !drag && row.Pos > 0)) { action = ActPortalUp; actRow = row; }
                if (QolUi.Button(rm2, GlyphDown, 0, !drag && row.Pos < row.Count - 1)) { action = ActPortalDown; actRow = row; }

                float tx = rr.x + toggleW + 4f * s;
                float txR = rd2.x - gap - gap;
                if (editingRow)
                {
                    float okW = 84f * s;
                    Rect ro = new Rect(txR - okW, rr.y + 2f * s, okW, rr.height - 4f * s);
                    EditField(new Rect(tx, rr.y + 2f * s, ro.x - gap - tx, rr.height - 4f * s), 40);
                    if (QolUi.Button(ro, Translation.T("ptu_save"), 1, true) || (enter && QolUi.HasFocus(EditControl)))
                    { action = ActCommit; actRow = row; }
                }
                else
                {
                    Rect txt = new Rect(tx, rr.y, txR - tx, rr.height);
                    QolUi.Label(new Rect(txt.x + 4f * s, txt.y, txt.width - 4f * s, txt.height), PortalSystem.Shown(p), isHighlight ? _rowCur : _row);
                    // Clicking a portal's name starts renaming it.
                    if (!drag && GUI.Button(txt, GUIContent.none, GUIStyle.none)) { action = ActEditPortal; actRow = row; }
                }
                GUI.color = prev;
            }

            // A line marks a drop slot between rows; row drops are shown on the row.
            if (drag && _dropValid && _dropRow < 0)
                QolUi.Fill(new Rect(0f, _dropY - 1.5f * s, content.width, 3f * s), QolUi.Gold);
            GUI.EndScrollView();

            // The ghost is drawn after the scroll view, in window coordinates at the pointer, and
            // only on Repaint.
            if (_drag != null && e.type == EventType.Repaint)
            {
                Rect ghost = new Rect(pointer.x + 14f * s, pointer.y - rowH * 0.5f,
                    Mathf.Min(260f * s, area.width * 0.6f), rowH - 4f * s);
                QolUi.Fill(ghost, GhostFill);
                QolUi.Frame(ghost, 1f);
                QolUi.Label(new Rect(ghost.x, ghost.y, toggleW, ghost.height), GlyphHandle, _handle);
                QolUi.Label(new Rect(ghost.x + toggleW, ghost.y, ghost.width - toggleW - 6f * s, ghost.height), PortalSystem.Shown(_drag), _rowCur);
            }

            // The chosen action runs once, after drawing has finished.
            switch (action)
            {
                case ActToggle:
                    if (!Collapsed.Remove(actRow.Group)) Collapsed.Add(actRow.Group);
                    _dirty = true;
                    break;
                case ActGroupUp:
                    // RequestGroupMove is passed 0 for the up button and 1 for down.
                    PortalSystem.RequestGroupMove(actRow.Group, 0);
                    break;
                case ActGroupDown:
                    PortalSystem.RequestGroupMove(actRow.Group, 1);
                    break;
                case ActDiscard:
                    NewGroups.Remove(actRow.Group);
                    // Discarding a group that is being renamed also ends that edit.
                    if (_edit == EditGroup && string.Equals(_editGroup, actRow.Group, StringComparison.Ordinal)) _edit = EditNone;
                    _dirty = true;
                    break;
                case ActEditGroup:
                    StartEdit(EditGroup, ZDOID.None, actRow.Group, actRow.Group);
                    break;
                case ActEditPortal:
                    // A portal edit starts from its cleaned name at 40 characters, while a group
                    // edit starts from the group name as it stands.
                    StartEdit(EditPortal, actRow.P.Id, "", PortalSystem.Clean(actRow.P.Name, 40));
                    break;
                case ActPortalUp:
                    // Asks for the portal's current slot minus one in the same group; down asks
                    // for plus one.
                    PortalSystem.RequestPlace(actRow.P.Id, actRow.Group, actRow.Pos - 1);
                    break;
                case ActPortalDown:
                    PortalSystem.RequestPlace(actRow.P.Id, actRow.Group, actRow.Pos + 1);
                    break;
                case ActCommit:
                    CommitEdit();
                    break;
            }
        }
    }
}
