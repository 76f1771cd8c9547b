/*
 * Draws two IMGUI panels for portals: a picker that sets the used portal's destination (or, when
 * opened from the map, centres the map on a chosen portal) and an organizer that reorders portals
 * within and between groups by dragging, arrow buttons and renames. OpenFromPortal, OpenOrganize
 * and OpenFromMap each set the source and view, then call BeginOpen, which resets the shared
 * static state and claims QolUi.Modal. OnGui runs on every IMGUI event and hands off to DrawSelect
 * or DrawOrganize. Both views fill one static Rows list from PortalSystem.Sorted and rebuild it
 * only when the dirty flag, the registry Revision, the translation Version or the search text
 * changes. Portal changes go out as PortalSystem requests rather than edits to the registry here,
 * so the rows catch up once the Revision moves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // The portal picker (usual panel) and the portal organizer.
    //
    // The organizer is built on top of the shared list: every visible row comes from the registry, sorted by group, so the server's Revision decides when the rows are rebuilt.
    // The drag ghost follows the cursor inside a frame, with a drop line or a highlighted drop row showing where the portal would land.
    internal static class PortalUi
    {
        /// <summary>
        /// None means the panel is closed: IsOpen tests it, and OnGui returns at once while it
        /// holds.
        /// </summary>
        private enum View { None, Select, Organize }

        /// <summary>
        /// One line of the cached list, held by value. A row is a portal when P is set, a group
        /// header when P is null, and the drop slot under a pending group when Empty is set. A
        /// row's y inside the scroll view is its index times the row height, so every row has the
        /// same height.
        /// </summary>
        private struct Row
        {
            internal PortalInfo P;      // null on a group header or on the trailing group slot
            internal string Group;
            internal string Text;       // header line, cached, so a row never allocates
            internal int Count;         // the group's size, portals only
            internal int Pos;           // the index inside the group's portals, portals only
            internal int GroupIndex;    // the group's index, -1 for a group that does not exist yet
            internal bool Empty;        // the trailing slot held after the last group, where a new one can be dropped
        }

        /// <summary>
        /// The values _edit can hold. Only one edit is open at a time, because every name edit goes
        /// through the single EditControl field.
        /// </summary>
        private const int EditNone = 0, EditPortal = 1, EditGroup = 2, EditNewGroup = 3;
        /// <summary>
        /// Codes for the one click a frame applies. Row drawing stores the code and its row in
        /// locals, and the switch after EndScrollView acts on them, so Rows is never changed while
        /// the loop walks it. If two buttons fire in the same event, the later row wins.
        /// </summary>
        private const int ActNone = 0, ActToggle = 1, ActGroupUp = 2, ActGroupDown = 3, ActEditGroup = 4, ActDiscard = 5,
            ActEditPortal = 6, ActPortalUp = 7, ActPortalDown = 8, ActCommit = 9;
        /// <summary>
        /// Both control names start with "ptu_", the prefix OnGuiCore checks to decide whether
        /// Typing is set.
        /// </summary>
        private const string EditControl = "ptu_edit";
        /// <summary>
        /// Also used as the translation key for the placeholder text shown in the empty search
        /// field.
        /// </summary>
        private const string SearchControl = "ptu_search";
        /// <summary>
        /// CommitEdit ignores any new group past this many pending ones and gives no message.
        /// </summary>
        private const int MaxNewGroups = 8;
        private const string ArrowOpen = "▼", ArrowClosed = "►", GlyphUp = "▲", GlyphDown = "▼", GlyphHandle = "≡", GlyphClose = "×";

        // Frames draw from the cached row list, so opening the panel forces a rebuild.
        private static View _view = View.None;
        /// <summary>
        /// The portal whose destination is being set. It is ZDOID.None when the panel comes from
        /// the map.
        /// </summary>
        private static ZDOID _source = ZDOID.None;
        /// <summary>
        /// The raw tag read at opening. SourceName falls back on it when the source is not in the
        /// registry.
        /// </summary>
        private static string _sourceName = "";
        /// <summary>
        /// True only when opened from the map. The source portal is then not left out of the list,
        /// and picking a portal moves the map instead of setting a target.
        /// </summary>
        private static bool _browse;
        /// <summary>
        /// The row to tint and scroll to: the map pin, or the organized portal itself.
        /// </summary>
        private static ZDOID _highlight = ZDOID.None;
        private static bool _scrollToHighlight, _scrollToEnd;
        private static string _search = "";
        /// <summary>
        /// Null differs from every search string, so after BeginOpen the picker's first NeedRows
        /// check rebuilds even if the search is empty.
        /// </summary>
        private static string _lastSearch;

        /// <summary>
        /// Shared by both views, because only one view is open at a time. Each rebuild clears it
        /// first.
        /// </summary>
        private static readonly List<Row> Rows = new List<Row>();
        /// <summary>
        /// Revision and language seen at the last rebuild. NeedRows compares them to the live
        /// values.
        /// </summary>
        private static int _rowsRev = -1, _rowsLang = -1;
        private static bool _dirty = true;
        /// <summary>
        /// Groups the player has folded. The set is static and BeginOpen only removes the
        /// highlighted portal's group, so folds last from one opening to the next.
        /// </summary>
        private static readonly HashSet<string> Collapsed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Group names made in the organizer that no portal uses yet. They exist only on this
        /// client until a portal is placed in one, and RebuildOrganize then drops the name from
        /// this list.
        /// </summary>
        private static readonly List<string> NewGroups = new List<string>();
        /// <summary>
        /// Scratch set for RebuildOrganize, which uses it to prune NewGroups.
        /// </summary>
        private static readonly HashSet<string> SeenGroups = new HashSet<string>(StringComparer.Ordinal);

        private static Vector2 _scroll;
        /// <summary>
        /// Player position when the panel opened. Every distance label is measured from here.
        /// </summary>
        private static Vector3 _origin;
        private static string _title = "", _destLine = "";
        /// <summary>
        /// Revision and language the title and destination line were built for.
        /// </summary>
        private static int _textRev = -1, _textLang = -1;

        /// <summary>
        /// _ownsModal records that this panel set QolUi.Modal, so Close never clears a modal that
        /// another panel claimed. _clearFocus drops keyboard focus on the first frame after
        /// opening.
        /// </summary>
        private static bool _ownsModal, _clearFocus;
        /// <summary>
        /// _groupCount is the number of registry groups at the last organize rebuild. It disables
        /// the Down button on the last group.
        /// </summary>
        private static int _groupCount, _edit;
        /// <summary>
        /// _editId names the portal being renamed. _editGroup holds the group's name from before
        /// the rename and is the key CommitEdit works from.
        /// </summary>
        private static ZDOID _editId = ZDOID.None;
        private static string _editGroup = "", _editText = "";
        /// <summary>
        /// Set by StartEdit and consumed by EditField, which focuses the field once, on its first
        /// draw.
        /// </summary>
        private static bool _focusEdit;
        /// <summary>
        /// The portal being dragged, or null. While it is set, most row buttons are disabled and
        /// hover tints are skipped.
        /// </summary>
        private static PortalInfo _drag;
        /// <summary>
        /// Drop target from ComputeDrop. _dropIndex is an index in the target group with the
        /// dragged portal's own seat left out. _dropRow is a row to fill, and -1 means a gold line
        /// is drawn at _dropY, in scroll-content coordinates.
        /// </summary>
        private static bool _dropValid;
        private static string _dropGroup = "";
        private static int _dropIndex, _dropRow;
        private static float _dropY;

        // Whether one of the panel's own text fields owns the keyboard this frame.
        internal static bool Typing;

        /// <summary>
        /// Styles are cached for one scale and one font. EnsureStyles rebuilds them when either
        /// changes.
        /// </summary>
        private static float _styleScale = -1f;
        private static Font _styleFont;
        private static GUIStyle _titleStyle, _header, _row, _rowCur, _dist, _line, _hint, _handle;
        private static readonly Color HighlightColor = new Color(0.80f, 0.55f, 0.16f, 0.95f);
        private static readonly Color TitleColor = new Color(1.00f, 0.64f, 0.24f, 1f);
        private static readonly Color HoverRow = new Color(0.80f, 0.55f, 0.16f, 0.35f);
        private static readonly Color CurrentFill = new Color(0.55f, 0.38f, 0.07f, 0.40f);
        private static readonly Color HeaderLine = new Color(1f, 0.72f, 0.10f, 0.22f);
        private static readonly Color DropFill = new Color(1f, 0.72f, 0.10f, 0.20f);
        private static readonly Color GhostFill = new Color(0.12f, 0.105f, 0.09f, 0.94f);

        /// <summary>
        /// Key labels shown in the hover text. They default to E and Shift until RefreshKeys reads
        /// the bindings.
        /// </summary>
        private static string _useKey = "E", _altKey = "Shift";
        /// <summary>
        /// Starts far in the past so the first RefreshKeys call reads the bindings at once.
        /// </summary>
        private static float _keysAt = -100f;
        /// <summary>
        /// Goes up each time a key label changes, so a cached hover text built with older labels no
        /// longer matches.
        /// </summary>
        private static int _keysStamp;
        /// <summary>
        /// Cache key for the last hover text: the portal, its target, the modifier, Revision,
        /// language, key stamp and tag. A change in any of them rebuilds the text.
        /// </summary>
        private static ZDOID _hoverId = ZDOID.None, _hoverTarget = ZDOID.None;
        private static int _hoverRev = -1, _hoverLang = -1, _hoverKeys = -1;
        private static KeyCode _hoverMod = KeyCode.None;
        private static string _hoverText, _hoverTag;

        internal static bool IsOpen => _view != View.None;

        internal static void MarkDirty() => _dirty = true;

        // ---------------------------------------------------------------- opening and closing

        private static bool CanOpen()
        {
            // A dedicated server has no local player and no screen, and the config panel or
            // another modal panel takes precedence over this one.
            if (PortalSystem.IsDedicated() || Player.m_localPlayer == null) return false;
            if (ConfigPanel.IsOpen) return false;
            // A modal that this panel already owns does not block it, so one opening can replace
            // another.
            if (QolUi.Modal && !_ownsModal) return false;
            return true;
        }

        /// <summary>
        /// Turning the modal on always claims it. Turning it off only releases a modal this panel
        /// owns.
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

        internal static void Close()
        {
            _view = View.None;
            // Keyboard focus is cleared only when one of this panel's fields held it, so a control
            // elsewhere keeps its focus.
            if (Typing) GUIUtility.keyboardControl = 0;
            Typing = false;
            _highlight = ZDOID.None;
            _drag = null;
            _dropValid = false;
            _edit = EditNone;
            SetModal(false);
        }

        // Called when a player uses a portal: the portal's own menu replaces the stock destination list.
        internal static bool OpenFromPortal(ZDO zdo)
        {
            // Returning false tells the caller the panel did not open, so the stock behaviour can
            // go ahead.
            if (zdo == null || !CanOpen()) return false;
            _source = zdo.m_uid;
            _sourceName = zdo.GetString(ZDOVars.s_tag);
            _browse = false;
            _view = View.Select;
            BeginOpen(ZDOID.None);
            return true;
        }

        // Called when the player uses a portal while holding the organize modifier.
        internal static bool OpenOrganize(ZDO zdo)
        {
            if (zdo == null || !CanOpen()) return false;
            if (!PortalSystem.LocalCanOrganize())
            {
                GameAccess.Message(Translation.T("ptu_no_permission"));
                return true; // consumed, so holding the modifier does not also send the player through as an interaction
            }
            _source = zdo.m_uid;
            _sourceName = zdo.GetString(ZDOVars.s_tag);
            _browse = false;
            _view = View.Organize;
            // Pending groups are cleared only here, so empty groups made in one organizer session
            // do not show up in the next one.
            NewGroups.Clear();
            // The portal being organized is highlighted and scrolled into view.
            BeginOpen(zdo.m_uid);
            return true;
        }

        // Called from the map: the panel opens pointed at the pin instead, listing every portal the player knows about.
        internal static void OpenFromMap(ZDOID id)
        {
            // Unlike the portal openers, this one does nothing and returns nothing when the panel
            // cannot open.
            if (!CanOpen()) return;
            try
            {
                // The large map would stay open underneath the panel, so it is switched back to the small one.
                Minimap minimap = Minimap.instance;
                if (minimap != null && minimap.m_mode == Minimap.MapMode.Large) minimap.SetMapMode(Minimap.MapMode.Small);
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
            _origin = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            // Distances are measured once, when the panel opens, so they need not move while the panel is open.
            foreach (PortalInfo info in PortalSystem.Reg.Values)
            {
                info.Distance = Vector3.Distance(_origin, info.Pos);
                // Clearing the cached label makes DistText rebuild it against the new origin.
                info.Label = null;
            }
            _highlight = highlight;
            // The pin's group is unfolded so its row exists and the first rebuild can scroll to
            // it.
            if (!highlight.IsNone() && PortalSystem.Reg.TryGetValue(highlight, out PortalInfo found)) Collapsed.Remove(found.Group);
            // Stays set until a rebuild actually finds the highlighted row, as ScrollToHighlight
            // only clears it for a valid index.
            _scrollToHighlight = !_highlight.IsNone();
            _scrollToEnd = false;
            _search = "";
            _lastSearch = null;
            _scroll = Vector2.zero;
            _dirty = true;
            // The title depends on the source portal and the view as well, so it is rebuilt even
            // if Revision and language are unchanged.
            _textRev = -1;
            _edit = EditNone;
            _drag = null;
            _dropValid = false;
            // OnGuiCore reads this on the next frame and drops keyboard focus, so no field opens
            // already focused.
            _clearFocus = true;
            // Claimed last, after all state is reset. CanOpen had already allowed it.
            SetModal(true);
            if (!PortalSystem.HaveData) PortalSystem.RequestSnapshot(false); // answered by a push, after which the panel redraws from it
        }

        // ---------------------------------------------------------------- hover text

        // Re-reads the key bindings at most every few seconds: they can change while the game runs, but there is no need to check every frame.
        private static void RefreshKeys()
        {
            // Rate limited with unscaled time, so pausing or slowing game time does not stop the
            // refresh.
            if (Time.unscaledTime - _keysAt < 3f) return;
            _keysAt = Time.unscaledTime;
            string use = GameAccess.Localize("$KEY_Use");
            // An empty result, or one that still holds a '$', means the binding token was not
            // resolved, so the default label is used.
            if (String.IsNullOrEmpty(use) || use.IndexOf('$') >= 0) use = "E";
            string alt = GameAccess.Localize("$KEY_AltPlace");
            if (String.IsNullOrEmpty(alt) || alt.IndexOf('$') >= 0) alt = "Shift";
            // If both labels are unchanged, the stamp stays the same and the cached hover text
            // stays valid.
            if (String.Equals(use, _useKey, StringComparison.Ordinal) && String.Equals(alt, _altKey, StringComparison.Ordinal)) return;
            _useKey = use;
            _altKey = alt;
            _keysStamp++;
        }

        /// <summary>
        /// Left and right variants share one label, so the hint reads "Ctrl + E" whichever side is
        /// bound. Any other key uses its enum name.
        /// </summary>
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

        // The hover text of a portal; anything that is not a portal keeps the game's own text. The result is cached until something it is built from changes.
        internal static string HoverText(TeleportWorld tw, string vanilla)
        {
            // The view accessor is a delegate that may be missing. Then, or when the view or its
            // ZDO is invalid, the game's own text is returned.
            ZNetView view = PortalSystem.TwNView != null ? PortalSystem.TwNView(tw) : null;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || !PortalSystem.IsPortalPrefab(zdo.GetPrefab())) return vanilla;
            RefreshKeys();
            string tag = zdo.GetString(ZDOVars.s_tag);
            ZDOID target = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
            KeyCode mod = Cfg.PortalOrganizeModifier.Value;
            // The tag is compared too, because a rename can change the ZDO before the registry
            // Revision moves.
            if (_hoverText != null && zdo.m_uid == _hoverId && target == _hoverTarget && mod == _hoverMod
                && _hoverRev == PortalSystem.Revision && _hoverLang == Translation.Version && _hoverKeys == _keysStamp && String.Equals(tag, _hoverTag, StringComparison.Ordinal)) return _hoverText;
            // Two info lines, a blank line, then the use and rename key hints, with keys drawn in
            // yellow bold rich text.
            string text = Translation.T("ptu_current_name", PortalSystem.DisplayName(tag)) + "\n"
                + Translation.T("ptu_current_dest", DestinationName(target)) + "\n\n"
                + "[<color=yellow><b>" + _useKey + "</b></color>] " + Translation.T("ptu_hover_choose") + "\n"
                + "[<color=yellow><b>" + _altKey + " + " + _useKey + "</b></color>] " + Translation.T("ptu_hover_rename");
            // The organize hint is added only when a modifier is set in the config. KeyCode.None
            // hides it.
            if (mod != KeyCode.None) text += "\n[<color=yellow><b>" + ModifierLabel(mod) + " + " + _useKey + "</b></color>] " + Translation.T("ptu_hover_organize");
            _hoverText = text;
            _hoverTag = tag;
            _hoverId = zdo.m_uid;
            _hoverTarget = target;
            _hoverMod = mod;
            _hoverRev = PortalSystem.Revision;
            _hoverLang = Translation.Version;
            _hoverKeys = _keysStamp;
            return text;
        }

        /// <summary>
        /// Lookup order: the registry entry and its shown name, then a live ZDO's tag, else the "no
        /// destination" text. A target that is set but cannot be found reads the same as no target.
        /// </summary>
        private static string DestinationName(ZDOID t)
        {
            if (t.IsNone()) return Translation.T("ptu_no_dest");
            if (PortalSystem.Reg.TryGetValue(t, out PortalInfo pi)) return PortalSystem.Shown(pi);
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(t) : null;
            return zdo == null ? Translation.T("ptu_no_dest") : PortalSystem.DisplayName(zdo.GetString(ZDOVars.s_tag));
        }

        // ---------------------------------------------------------------- styles

        private static void EnsureStyles()
        {
            float s = QolUi.Scale;
            Font f = GameSkin.Font;
            // A scale change of less than 0.01 is treated as no change, so small float noise does
            // not rebuild the styles every frame.
            if (_header != null && Mathf.Abs(_styleScale - s) < 0.01f && f == _styleFont) return;
            _styleScale = s;
            _styleFont = f;
            // Each style is built from a copy of the shared QolUi style, so changes here do not
            // touch other panels.
            _titleStyle = new GUIStyle(QolUi.Title) { fontSize = Mathf.RoundToInt(19 * s) };
            _header = new GUIStyle(QolUi.Name) { fontSize = Mathf.RoundToInt(14 * s) };
            _header.normal.textColor = QolUi.Gold;
            _row = new GUIStyle(QolUi.Name) { fontStyle = FontStyle.Normal, fontSize = Mathf.RoundToInt(15 * s) };
            // The bold variant marks the current destination and the highlighted row.
            _rowCur = new GUIStyle(_row) { fontStyle = FontStyle.Bold };
            _rowCur.normal.textColor = Color.white;
            _dist = new GUIStyle(QolUi.Right) { fontSize = Mathf.RoundToInt(13 * s) };
            _line = new GUIStyle(_row) { fontSize = Mathf.RoundToInt(14 * s) };
            _hint = new GUIStyle(QolUi.Meta) { wordWrap = false, alignment = TextAnchor.MiddleLeft, fontSize = Mathf.RoundToInt(12 * s) };
            _handle = new GUIStyle(QolUi.Name) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(18 * s) };
            _handle.normal.textColor = QolUi.Dim;
            // Without a game font the copied styles keep the font they had.
            if (f != null)
            {
                _titleStyle.font = f; _header.font = f; _row.font = f; _rowCur.font = f; _dist.font = f; _line.font = f; _hint.font = f;
            }
            // The game look: a larger centred title, a larger header and warmer row colours.
            _titleStyle.fontSize = Mathf.RoundToInt(26 * s);
            _titleStyle.alignment = TextAnchor.MiddleCenter;
            _titleStyle.normal.textColor = TitleColor;
            _header.fontSize = Mathf.RoundToInt(15 * s);
            _row.normal.textColor = new Color(0.96f, 0.92f, 0.84f, 1f);
            _dist.normal.textColor = new Color(0.85f, 0.72f, 0.50f, 1f);
        }

        // A sunken, bordered well behind the list, with the shared scroll bars.
        private static void ListFrame(Rect area)
        {
            float s = QolUi.Scale;
            // The well reaches 4 * scale past the list on each side, so the rows sit inside its
            // border.
            GameSkin.Sunken(new Rect(area.x - 4 * s, area.y - 4 * s, area.width + 8 * s, area.height + 8 * s), false);
            // The matching EndBars runs after the scroll view in each row drawer, and OnGui's
            // finally calls it again after every frame.
            GameSkin.BeginBars();
        }

        // ---------------------------------------------------------------- frame

        internal static void OnGui()
        {
            if (_view == View.None) return;
            // The game look is switched on only for this panel's drawing. The finally block
            // switches it off even if drawing throws.
            QolUi.GameLook = true;
            try { OnGuiCore(); }
            finally
            {
                GameSkin.EndBars();
                QolUi.GameLook = false;
            }
        }

        private static void OnGuiCore()
        {
            // The panel closes itself when the feature is turned off or the player is gone or
            // dead, even mid-drag or mid-edit.
            if (!Cfg.PortalsEnabled.Value || Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) { Close(); return; }
            QolUi.Ensure();
            EnsureStyles();
            if (_clearFocus)
            {
                _clearFocus = false;
                GUIUtility.keyboardControl = 0;
            }

            Event e = Event.current;
            // Escape undoes one layer per press: it cancels a drag first, then an open edit, and
            // only then closes the panel. Using the event stops anything else from handling the
            // same press.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                e.Use();
                if (_drag != null) { _drag = null; _dropValid = false; return; }
                if (_edit != EditNone) { _edit = EditNone; GUIUtility.keyboardControl = 0; return; }
                Close();
                return;
            }
            // Enter is read once here and passed down. Each caller also checks which field has
            // focus before acting on it.
            bool enter = e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter);

            if (_view == View.Select) DrawSelect(enter);
            else DrawOrganize(enter);
            // Set after drawing so it reflects the focus this frame's fields left behind. It is
            // forced false once the panel closed during drawing.
            Typing = _view != View.None && QolUi.FocusName().StartsWith("ptu_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Row height scales with the UI: 30 in the organizer and 32 in the picker, times
        /// QolUi.Scale.
        /// </summary>
        private static float RowHeight() => (_view == View.Organize ? 30f : 32f) * QolUi.Scale;

        /// <summary>
        /// The organizer has no search field, so only the dirty flag, Revision and language trigger
        /// its rebuilds.
        /// </summary>
        private static bool NeedRows()
            => _dirty || _rowsRev != PortalSystem.Revision || _rowsLang != Translation.Version
               // The picker filters by the search text, so its rows must follow every keystroke.
               || (_view == View.Select && !String.Equals(_lastSearch, _search, StringComparison.Ordinal));

        // The title and the destination line are built only when the registry revision or the language changes.
        private static void RefreshTexts()
        {
            if (_textRev == PortalSystem.Revision && _textLang == Translation.Version) return;
            _textRev = PortalSystem.Revision;
            _textLang = Translation.Version;
            // The organizer and browse titles take no arguments. Only the picker title names the
            // source and fills the destination line.
            if (_view == View.Organize) _title = Translation.T("ptu_org_title");
            else if (_browse) _title = Translation.T("ptu_title_list");
            else
            {
                _title = Translation.T("ptu_title_select", SourceName());
                _destLine = Translation.T("ptu_current_dest", DestinationName(CurrentTarget()));
            }
        }

        /// <summary>
        /// For example, label "Mines", count 3 and open gives "▼  Mines  (3)". The count uses the
        /// invariant culture so digits never change with the locale.
        /// </summary>
        private static string HeaderText(string label, int count, bool open) => (open ? ArrowOpen : ArrowClosed) + "  " + label + "  (" + count.ToString(CultureInfo.InvariantCulture) + ")";

        // The title row: the portal icon beside it and the close button aligned with it, so title and button share a height and a vertical centre.
        private static bool DrawTitle(float x, float y, float iw, float h)
        {
            float s = QolUi.Scale;
            // The close button is a square 4 * scale smaller than the title height.
            float b = h - 4 * s;
            float iconW = 0f;
            Sprite icon = PortalPins.GameIcon();
            // The icon is drawn only on Repaint events. Its sprite rectangle is divided by the
            // texture size to give the 0–1 texture coordinates of its cell in the atlas.
            if (icon != null && icon.texture != null && Event.current.type == EventType.Repaint)
            {
                Rect tr = icon.textureRect;
                Texture2D tex = icon.texture;
                GUI.DrawTextureWithTexCoords(new Rect(x, y - 2 * s, h + 4 * s, h + 4 * s), tex,
                    new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height), true);
                iconW = h + 10 * s;
            }
            // The title starts past the icon, or past a button-width margin if that is wider.
            // Trimming the same amount from the right keeps centred text centred between the icon
            // and the close button. For example, with scale 1 and height 38, b is 34, the icon
            // width is 48, and the label is iw − 96 wide.
            float tx = Mathf.Max(iconW, b + 8 * s);
            QolUi.Label(new Rect(x + tx, y, iw - tx * 2f, h), _title, _titleStyle);
            QolUi.Fill(new Rect(x, y + h + 3 * s, iw, 1f), GameSkin.Line);
            // Returns true on the frame the close button is clicked. Both views close the panel on
            // that.
            return QolUi.Button(new Rect(x + iw - b, y + 2 * s, b, b), GlyphClose, ActNone, true);
        }

        private static string DistText(PortalInfo p)
        {
            // The label is built once per opening. BeginOpen clears it and measures the distance
            // again.
            if (p.Label != null) return p.Label;
            if (p.Distance < 0) p.Distance = Vector3.Distance(_origin, p.Pos);
            // For example, 850.4 m shows through "ptu_dist_m" as 850, and 1234 m shows through
            // "ptu_dist_km" as "1.2", always with a dot as the decimal mark.
            p.Label = p.Distance < 1000f
                ? Translation.T("ptu_dist_m", Mathf.RoundToInt(p.Distance))
                : Translation.T("ptu_dist_km", (p.Distance / 1000f).ToString("0.0", CultureInfo.InvariantCulture));
            return p.Label;
        }

        private static ZDOID CurrentTarget()
        {
            // The registry's target is preferred. A live ZDO's portal connection is the fallback,
            // and None if neither is found.
            if (PortalSystem.Reg.TryGetValue(_source, out PortalInfo si)) return si.Target;
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(_source) : null;
            return zdo == null ? ZDOID.None : zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        }

        private static string SourceName()
        {
            if (PortalSystem.Reg.TryGetValue(_source, out PortalInfo si)) return PortalSystem.Shown(si);
            return PortalSystem.DisplayName(_sourceName);
        }

        /// <summary>
        /// Puts the highlighted row three rows below the top. For example, index 10 with rowH 32
        /// gives a scroll of 224. A negative index leaves the request armed for a later rebuild.
        /// </summary>
        private static void ScrollToHighlight(int index, float rowH)
        {
            if (!_scrollToHighlight || index < 0) return;
            _scrollToHighlight = false;
            _scroll.y = Mathf.Max(0, (index - 3) * rowH);
        }

        // ---------------------------------------------------------------------------- choosing

        private static void RebuildSelect()
        {
            // The stamps are written before the build, so this frame's NeedRows check is settled
            // by this one pass.
            Rows.Clear();
            _lastSearch = _search;
            _rowsRev = PortalSystem.Revision;
            _rowsLang = Translation.Version;
            _dirty = false;
            List<PortalInfo> sorted = PortalSystem.Sorted();
            // A search of only spaces counts as no search.
            string term = (_search ?? "").Trim();
            bool searching = term.Length > 0;
            int scrollTo = -1;

            int i = 0;
            // Walks runs of equal group names, so it relies on Sorted placing each group's portals
            // next to each other.
            while (i < sorted.Count)
            {
                string group = sorted[i].Group;
                int end = i + 1;
                while (end < sorted.Count && String.Equals(sorted[end].Group, group, StringComparison.Ordinal)) end++;
                string label = PortalSystem.GroupLabel(group);
                // A match on the group's label shows every portal in that group. Otherwise each
                // portal's shown name must hold the term, ignoring case.
                bool groupMatch = searching && label.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
                // While searching, every group shows open whatever Collapsed holds.
                bool open = searching || !Collapsed.Contains(group);

                // A placeholder header is added first and filled in after its portals are counted,
                // so it sits above them.
                int slot = Rows.Count;
                Rows.Add(default);
                int shown = 0;
                for (int k = i; k < end; k++)
                {
                    PortalInfo p = sorted[k];
                    // The portal being used is not listed as its own destination.
                    if (!_browse && p.Id == _source) continue;
                    if (searching && !groupMatch && PortalSystem.Shown(p).IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    shown++;
                    // A folded group still counts its portals for the header but adds no rows for
                    // them.
                    if (!open) continue;
                    if (p.Id == _highlight) scrollTo = Rows.Count;
                    // Pos counts only the portals that passed the filters. For example, in a group
                    // of 3 where one is the source, the two left get Pos 0 and 1.
                    Rows.Add(new Row { P = p, Group = group, Pos = shown - 1 });
                }
                // A group left with no visible portal loses its header entirely.
                if (shown == 0) Rows.RemoveAt(slot);
                else Rows[slot] = new Row { Group = group, Count = shown, Text = HeaderText(label, shown, open) };
                i = end;
            }
            ScrollToHighlight(scrollTo, RowHeight());
        }

        // First portal row after any open header, for Enter
        private static PortalInfo FirstPortalRow()
        {
            // Headers are skipped, so Enter picks the top portal in the list order.
            for (int i = 0; i < Rows.Count; i++) if (Rows[i].P != null) return Rows[i].P;
            return null;
        }

        private static void DrawSelect(bool enter)
        {
            float s = QolUi.Scale;
            // The width is 460 * scale, kept at least 32 px narrower than the screen.
            float w = Mathf.Min(460f * s, Screen.width - 32f);
            float pad = 24f * s, gap = 10f * s;
            float titleH = 38f * s, searchH = 26f * s, btn = 32f * s, selectRowH = RowHeight(), selectNoteH = _browse ? 20f * s : 0f;

            bool have = PortalSystem.HaveData;
            if (have && NeedRows()) RebuildSelect(); // a sorted list is worth one pass per search keystroke, nothing per frame
            RefreshTexts();
            int count = have ? Rows.Count : 0;

            // The height of everything except the list. For example, at scale 1 outside browse
            // mode it is 48 + 38 + 10 + 26 + 10 + 32 + 10 = 174.
            float fixedH = pad * 2f + titleH + gap + (_browse ? 0f : searchH + gap) + btn + gap + (_browse ? selectNoteH + 4f * s : 0f);
            float maxH = Mathf.Min(620f * s, Screen.height - 48f);
            // The list is sized to its rows, at least one row and at most what maxH leaves. For
            // example, 5 rows of 32 with fixedH 174 gives 160, so the window is 334 high.
            float rowsH = Mathf.Max(selectRowH, Mathf.Min(count * selectRowH, maxH - fixedH));
            float h = fixedH + rowsH;

            // The window is centred and rounded to whole pixels so text does not blur.
            Rect win = new Rect(Mathf.Round((Screen.width - w) * 0.5f), Mathf.Round((Screen.height - h) * 0.5f), w, h);
            QolUi.Window(win);
            float ix = win.x + pad, iy = win.y + pad, iw = w - pad * 2f;
            if (DrawTitle(ix, iy, iw, titleH)) { Close(); return; }
            iy += titleH + gap;

            ZDOID cur = ZDOID.None;
            if (!_browse)
            {
                // Read every frame, so the current-destination mark follows a target change sent
                // from elsewhere.
                cur = CurrentTarget();
                float clearW = 78f * s;
                QolUi.Label(new Rect(ix, iy, iw - clearW - gap, searchH), _destLine, _line);
                // The clear button is enabled only while the source has a target. It sends None,
                // shows a message and closes without waiting for a reply.
                if (QolUi.Button(new Rect(ix + iw - clearW, iy + 1f * s, clearW, searchH - 2f * s), Translation.T("ptu_clear_dest"), ActNone, !cur.IsNone()))
                {
                    PortalSystem.RequestTarget(_source, ZDOID.None);
                    GameAccess.Message(Translation.T("ptu_msg_cleared"));
                    Close();
                    return;
                }
                iy += searchH + gap;
            }
            // The search field holds at most 40 characters. Its text feeds NeedRows, which
            // rebuilds the rows on the next frame's check.
            _search = QolUi.TextField(new Rect(ix, iy, iw, btn), SearchControl, _search, 40);
            // The placeholder is drawn over the field only while it is empty and unfocused.
            if (String.IsNullOrEmpty(_search) && !QolUi.HasFocus(SearchControl)) QolUi.Label(new Rect(ix + 8 * s, iy, iw - 16 * s, btn), Translation.T(SearchControl), _hint);
            iy += btn + gap;
            Rect list = new Rect(ix, iy, iw, rowsH);
            if (_browse) QolUi.Label(new Rect(ix, list.yMax + 4 * s, iw, selectNoteH), Translation.T("ptu_browse_hint"), _hint);

            // Without registry data the list area shows a loading line. Later frames redraw on
            // their own once the snapshot arrives.
            if (!have) { QolUi.Label(list, Translation.T("ptu_loading"), _line); return; }
            if (Rows.Count == 0) { QolUi.Label(list, Translation.T("ptu_empty"), _line); return; }

            PortalInfo pick = DrawSelectRows(list, cur, selectRowH);
            // Enter chooses the first match only while the search field holds the focus, so typing
            // a search and pressing Enter picks the top result.
            if (pick == null && enter && QolUi.HasFocus(SearchControl)) pick = FirstPortalRow();
            if (pick == null) return;
            if (_browse)
            {
                // Opened from the map: picking a portal points the map at it.
                Close();
                try
                {
                    Minimap minimap = Minimap.instance;
                    if (minimap != null) minimap.ShowPointOnMap(pick.Pos);
                }
                catch { }
                return;
            }
            // The choice is sent, confirmed with a message and the panel closes. The rows pick up
            // the new target through a later Revision.
            PortalSystem.RequestTarget(_source, pick.Id);
            GameAccess.Message(Translation.T("ptu_msg_dest_set", PortalSystem.Shown(pick)));
            Close();
        }

        private static PortalInfo DrawSelectRows(Rect area, ZDOID cur, float rowH)
        {
            float s = QolUi.Scale;
            // Only rows from first to last are drawn. For example, a scroll of 100 with rowH 32
            // and a 300 px area draws rows 3 to 13, capped at the last row.
            float content = Rows.Count * rowH;
            // The 16 * scale scroll bar strip is reserved only when the rows overflow the area.
            float barW = content > area.height ? 16f * s : 0f;
            Rect view = new Rect(0, 0, area.width - barW, Mathf.Max(content, area.height));
            float distW = 84f * s;
            PortalInfo pick = null;
            string toggle = null;
            ListFrame(area);
            _scroll = GUI.BeginScrollView(area, _scroll, view);
            int first = Mathf.Max(0, Mathf.FloorToInt(_scroll.y / rowH));
            int last = Mathf.Min(Rows.Count - 1, Mathf.CeilToInt((_scroll.y + area.height) / rowH));
            // Read after BeginScrollView, so it is in content coordinates, the same space as the
            // row rectangles.
            Vector2 m = Event.current.mousePosition;
            for (int i = first; i <= last; i++)
            {
                Row row = Rows[i];
                // Each row is drawn 2 * scale shorter than its slot, leaving a gap.
                Rect r = new Rect(0, i * rowH, view.width, rowH - 2 * s);
                if (row.P == null)
                {
                    if (r.Contains(m)) QolUi.Hover(r);
                    QolUi.Label(new Rect(r.x + 6 * s, r.y, r.width - 12 * s, r.height), row.Text, _header);
                    QolUi.Fill(new Rect(r.x, r.yMax, r.width, 1f), HeaderLine);
                    // An invisible button over the whole header records the group to toggle. The
                    // change is applied after the scroll view ends.
                    if (GUI.Button(r, GUIContent.none, GUIStyle.none)) toggle = row.Group;
                    continue;
                }
                PortalInfo p = row.P;
                bool current = !_browse && p.Id == cur;
                bool hi = p.Id == _highlight;
                // Tint order: the highlight wins over the current destination, which wins over
                // hover.
                if (hi) QolUi.Fill(r, HighlightColor);
                else if (current) QolUi.Fill(r, CurrentFill);
                else if (r.Contains(m)) QolUi.Fill(r, HoverRow);
                // The current destination also gets a gold bar at its left edge.
                if (current) QolUi.Fill(new Rect(r.x, r.y, 3 * s, r.height), QolUi.Gold);
                QolUi.Label(new Rect(r.x + 14 * s, r.y, r.width - distW - 22 * s, r.height), PortalSystem.Shown(p), current || hi ? _rowCur : _row);
                QolUi.Label(new Rect(r.xMax - distW - 8 * s, r.y, distW, r.height), DistText(p), _dist);
                // The invisible button is drawn after the labels so it covers the whole row,
                // distance included.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) pick = p;
            }
            GUI.EndScrollView();
            GameSkin.EndBars();

            if (toggle != null && String.IsNullOrEmpty(_search == null ? null : _search.Trim()))
            {
                // While searching every group counts as open without writing the stored set: the player's own layout is kept.
                if (!Collapsed.Remove(toggle)) Collapsed.Add(toggle);
                // Marks the rows for a rebuild on the next frame, which shows the group folded or
                // unfolded.
                _dirty = true;
            }
            return pick;
        }

        // ---------------------------------------------------------------------------- organizing

        private static bool GroupExists(string group)
        {
            foreach (PortalInfo p in PortalSystem.Reg.Values) if (String.Equals(p.Group, group, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Unlike the picker, nothing is filtered: the source portal is listed, and Pos is the
        /// portal's index in its full group.
        /// </summary>
        private static void RebuildOrganize()
        {
            Rows.Clear();
            SeenGroups.Clear();
            _lastSearch = _search;
            _rowsRev = PortalSystem.Revision;
            _rowsLang = Translation.Version;
            _dirty = false;
            List<PortalInfo> sorted = PortalSystem.Sorted();
            int gIndex = 0;
            int scrollTo = -1;

            int i = 0;
            while (i < sorted.Count)
            {
                string group = sorted[i].Group;
                int end = i + 1;
                while (end < sorted.Count && String.Equals(sorted[end].Group, group, StringComparison.Ordinal)) end++;
                SeenGroups.Add(group);
                int size = end - i;
                bool open = !Collapsed.Contains(group);
                // GroupIndex counts registry groups in sorted order. A folded header still shows
                // the full size.
                Rows.Add(new Row { Group = group, Count = size, GroupIndex = gIndex++, Text = HeaderText(PortalSystem.GroupLabel(group), size, open) });
                if (open)
                    for (int k = i; k < end; k++)
                    {
                        // Set only for portals in open groups, so a folded group gives no scroll
                        // target.
                        if (sorted[k].Id == _highlight) scrollTo = Rows.Count;
                        Rows.Add(new Row { P = sorted[k], Group = group, Count = size, Pos = k - i });
                    }
                i = end;
            }
            // Kept for the group Down buttons, which are disabled on the last registry group.
            _groupCount = gIndex;

            // A new group shows as soon as it is created even while it holds no portal, so there is somewhere to drop one.
            for (int k = NewGroups.Count - 1; k >= 0; k--) if (SeenGroups.Contains(NewGroups[k])) NewGroups.RemoveAt(k);
            for (int k = 0; k < NewGroups.Count; k++)
            {
                // Pending groups follow every registry group, as a header with GroupIndex -1 and
                // no count, then a drop slot row.
                Rows.Add(new Row { Group = NewGroups[k], GroupIndex = -1, Text = ArrowOpen + "  " + NewGroups[k] });
                Rows.Add(new Row { Group = NewGroups[k], Empty = true });
            }
            ScrollToHighlight(scrollTo, RowHeight());
        }

        // -------------------------------------------------------------------- editing a name

        private static void StartEdit(int kind, ZDOID id, string group, string text)
        {
            // Focus is dropped now and set again on the field's first draw, because the field does
            // not exist until the next layout.
            _edit = kind;
            _editId = id;
            _editGroup = group ?? "";
            _editText = text ?? "";
            _focusEdit = true;
            GUIUtility.keyboardControl = 0;
        }

        private static void EditField(Rect r, int max)
        {
            // The edit text lives in _editText across frames. The max length is passed in by each
            // caller.
            _editText = QolUi.TextField(r, EditControl, _editText, max);
            if (_focusEdit)
            {
                _focusEdit = false;
                GUI.FocusControl(EditControl);
            }
        }

        private static void CommitEdit()
        {
            // _edit is cleared before any early return, so the field always closes, even when
            // nothing is sent.
            int kind = _edit;
            _edit = EditNone;
            GUIUtility.keyboardControl = 0;
            if (kind == EditPortal)
            {
                if (!PortalSystem.Reg.TryGetValue(_editId, out PortalInfo p)) return;
                // The name is cleaned first and a rename is sent only when it differs, so Save
                // with the text unchanged sends nothing.
                string name = PortalSystem.Clean(_editText, PortalSystem.MaxName);
                if (!String.Equals(name, p.Name, StringComparison.Ordinal)) PortalSystem.RequestOrgRename(p.Id, name);
            }
            else if (kind == EditGroup)
            {
                string name = PortalSystem.Clean(_editText, PortalSystem.MaxGroup);
                if (String.Equals(name, _editGroup, StringComparison.Ordinal)) return;
                // A pending group has no server state, so its rename stays local.
                int idx = NewGroups.IndexOf(_editGroup);
                if (idx >= 0)
                {
                    // A group that exists only here yet: a rename while it is empty just moves the local name, it has nothing to move on the server.
                    if (name.Length == 0 || GroupExists(name) || NewGroups.Contains(name)) return;
                    NewGroups[idx] = name;
                    _dirty = true;
                    return;
                }
                // The fold state moves to the new name before the request, so the group stays
                // folded after the rename arrives.
                if (Collapsed.Remove(_editGroup)) Collapsed.Add(name);
                PortalSystem.RequestGroupRename(_editGroup, name);
            }
            else if (kind == EditNewGroup)
            {
                string name = PortalSystem.Clean(_editText, PortalSystem.MaxGroup);
                if (name.Length == 0) return;
                // Naming a group that already exists unfolds it instead of making a duplicate.
                if (GroupExists(name) || NewGroups.Contains(name))
                {
                    Collapsed.Remove(name);
                    _dirty = true;
                    return;
                }
                if (NewGroups.Count >= MaxNewGroups) return;
                NewGroups.Add(name);
                _dirty = true;
                // The next DrawOrganizeRows scrolls to the bottom, where pending groups are
                // listed.
                _scrollToEnd = true;
            }
        }

        // -------------------------------------------------------------------- drag and drop

        private static void DrawOrganize(bool enter)
        {
            if (!PortalSystem.LocalCanOrganize()) { Close(); GameAccess.Message(Translation.T("ptu_no_permission")); return; } // the rights changed under an open panel

            float s = QolUi.Scale;
            // The organizer is wider than the picker: 560 * scale, kept 32 px inside the screen.
            float w = Mathf.Min(560f * s, Screen.width - 32f);
            float pad = 24f * s, gap = 10f * s;
            float titleH = 38f * s, orgBtnH = 30f * s, noteH = 20f * s, orgRowH = RowHeight();

            bool have = PortalSystem.HaveData;
            if (have && NeedRows()) RebuildOrganize();
            RefreshTexts();
            int count = have ? Rows.Count : 0;

            // At scale 1 this is 48 + 38 + 10 + 30 + 10 + 20 + 4 = 160 for everything but the
            // list.
            float fixedH = pad * 2f + titleH + gap + orgBtnH + gap + noteH + 4f * s;
            float maxH = Mathf.Min(680f * s, Screen.height - 48f);
            float rowsH = Mathf.Max(orgRowH, Mathf.Min(count * orgRowH, maxH - fixedH));
            float h = fixedH + rowsH;

            Rect win = new Rect(Mathf.Round((Screen.width - w) * 0.5f), Mathf.Round((Screen.height - h) * 0.5f), w, h);
            QolUi.Window(win);
            float ix = win.x + pad, iy = win.y + pad, iw = w - pad * 2f;
            if (DrawTitle(ix, iy, iw, titleH)) { Close(); return; }
            iy += titleH + gap;

            // While a new group is being named, its field and Create button take the place of the
            // add button. The add button is disabled with no data or during a drag.
            if (_edit == EditNewGroup)
            {
                float applyW = 96f * s;
                Rect field = new Rect(ix, iy, iw - applyW - gap, orgBtnH);
                // Group names are capped at 32 characters in the field.
                EditField(field, 32);
                if (String.IsNullOrEmpty(_editText) && !QolUi.HasFocus(EditControl)) QolUi.Label(new Rect(field.x + 8 * s, field.y, field.width - 16 * s, field.height), Translation.T("ptu_group_name_hint"), _hint);
                bool create = QolUi.Button(new Rect(ix + iw - applyW, iy, applyW, orgBtnH), Translation.T("ptu_group_create"), 1, true);
                // Create works from the button or from Enter while the field has focus.
                if (create || (enter && QolUi.HasFocus(EditControl))) CommitEdit();
            }
            else if (QolUi.Button(new Rect(ix, iy, 150f * s, orgBtnH), Translation.T("ptu_group_add"), ActNone, have && _drag == null)) StartEdit(EditNewGroup, ZDOID.None, "", "");
            iy += orgBtnH + gap;
            Rect list = new Rect(ix, iy, iw, rowsH);
            // The usage hint sits under the list, in the noteH strip reserved in fixedH.
            QolUi.Label(new Rect(ix, list.yMax + 4 * s, iw, noteH), Translation.T("ptu_org_hint"), _hint);

            if (!have) { QolUi.Label(list, Translation.T("ptu_loading"), _line); return; }
            if (Rows.Count == 0) { QolUi.Label(list, Translation.T("ptu_empty"), _line); return; }

            // Enter is passed on so rename fields inside rows can save on it.
            DrawOrganizeRows(list, orgRowH, enter);
        }

        private static void ComputeDrop(Rect area, Vector2 m, float rowH)
        {
            // The drop is reset first, so any early return leaves no valid drop.
            _dropValid = false;
            _dropRow = -1;
            if (_drag == null || Rows.Count == 0) return;
            float s = QolUi.Scale;
            // The cursor may stray 40 * scale to either side of the list. Beyond that, no drop is
            // shown and releasing drops nothing.
            if (m.x < area.x - 40f * s || m.x > area.xMax + 40f * s) return;
            // The y is clamped into the list, so a cursor above or below it maps to the first or
            // last visible row, then turned into content space by adding the scroll.
            float cy = Mathf.Clamp(m.y, area.y, area.yMax - 1f) - area.y + _scroll.y;
            int ri = Mathf.FloorToInt(cy / rowH);
            string group;
            int at;
            float lineY = 0f;
            int highlight = -1;
            // This happens when the rows are shorter than the list area and the cursor is below
            // them.
            if (ri >= Rows.Count)
            {
                // Below the last row: the end of the bottom group, or, after the trailing slot of a new group, the end of it.
                Row tail = Rows[Rows.Count - 1];
                group = tail.Group;
                // Count is the group's full size on portal rows, so at points after the last
                // portal.
                at = tail.Count;
                // A header tail is filled. A portal tail gets a line under the last row.
                if (tail.P == null) highlight = Rows.Count - 1;
                else lineY = Rows.Count * rowH;
                if (tail.Empty) at = 0;
            }
            else
            {
                if (ri < 0) ri = 0;
                Row rr = Rows[ri];
                // The upper half of a row means before it, the lower half after it.
                bool atTop = cy - ri * rowH < rowH * 0.5f;
                if (rr.Empty)
                {
                    // The slot a new group begins at: dropping here fills it.
                    group = rr.Group;
                    at = 0;
                    highlight = ri;
                }
                else if (rr.P == null) // a group header
                {
                    // True when this header is open and has at least one portal row under it.
                    bool populated = ri + 1 < Rows.Count && Rows[ri + 1].P != null;
                    if (atTop && ri > 0)
                    {
                        // The boundary above this header, which is the end of the group on the line before it.
                        Row prev = Rows[ri - 1];
                        group = prev.Group;
                        if (prev.Empty) { at = 0; highlight = ri - 1; }
                        else if (prev.P == null) { at = prev.Count; highlight = ri - 1; }
                        else { at = prev.Count; lineY = ri * rowH; }
                    }
                    else if (rr.GroupIndex < 0) { group = rr.Group; at = 0; highlight = ri + 1 < Rows.Count ? ri + 1 : ri; } // a pending group, dropping fills it
                    else if (populated) { group = rr.Group; at = 0; lineY = (ri + 1) * rowH; } // the start of the group, before its first portal
                    else { group = rr.Group; at = rr.Count; highlight = ri; } // a collapsed group takes the portal at its end
                }
                else
                {
                    // Portal row example with rowH 30 at index 4 and Pos 2: the upper half gives
                    // index 2 with a line at 120, the lower half gives index 3 with a line at 150.
                    group = rr.Group;
                    at = atTop ? rr.Pos : rr.Pos + 1;
                    lineY = atTop ? ri * rowH : (ri + 1) * rowH;
                }
            }
            // A portal dropped back at its own slot is no move at all.
            if (String.Equals(group, _drag.Group, StringComparison.Ordinal))
            {
                int from = -1;
                // The portal's Pos is found from its row. A folded group has none, so no
                // adjustment is made.
                for (int k = 0; k < Rows.Count; k++) if (ReferenceEquals(Rows[k].P, _drag)) { from = Rows[k].Pos; break; }
                if (from >= 0)
                {
                    // For example, dragging Pos 1 to index 3 gives 2. Dropping at 1, or at 2 from
                    // its own lower half, lands on 1 and counts as no move.
                    if (at > from) at--; // the portal's own seat is left out of the reorder, so a later position has shifted up one
                    if (at == from) return;
                }
            }
            // Only here does a drop become valid, holding the group, the adjusted index and how to
            // show it.
            _dropValid = true;
            _dropGroup = group;
            _dropIndex = at;
            _dropY = lineY;
            _dropRow = highlight;
        }

        private static void DrawOrganizeRows(Rect area, float rowH, bool enter)
        {
            float s = QolUi.Scale;
            Event ev = Event.current;
            Vector2 m = ev.mousePosition;

            float content = Rows.Count * rowH;
            float barW = content > area.height ? 16f * s : 0f;
            // How far the list can scroll. It is zero when the rows fit.
            float maxScroll = Mathf.Max(0f, content - area.height);
            if (_scrollToEnd) // a new group was just appended: bring it into view
            {
                _scrollToEnd = false;
                _scroll.y = maxScroll;
            }
            Rect view = new Rect(0, 0, area.width - barW, Mathf.Max(content, area.height));
            float handleW = 26f * s, mini = 26f * s, gap = 4f * s;

            // With no drag running, the only input handled here is a drag start.
            if (_drag == null)
            {
                // Claiming the press takes it away from the scroll view, so dragging a handle never drags the list behind it.
                if (ev.type == EventType.MouseDown && ev.button == 0 && area.Contains(m) && m.x < area.x + handleW)
                {
                    // The press is mapped to a row with the same content-space sum ComputeDrop
                    // uses, and only a portal row can start a drag.
                    int ri = Mathf.FloorToInt((m.y - area.y + _scroll.y) / rowH);
                    if (ri >= 0 && ri < Rows.Count && Rows[ri].P != null)
                    {
                        _drag = Rows[ri].P;
                        _dropValid = false;
                        // Starting a drag closes any open rename and drops focus, so no field
                        // stays live under the ghost.
                        if (_edit != EditNone)
                        {
                            _edit = EditNone;
                            GUIUtility.keyboardControl = 0;
                        }
                        ev.Use();
                    }
                }
            }
            else if (!PortalSystem.Reg.ContainsKey(_drag.Id)) { _drag = null; _dropValid = false; } // the portal left the registry underneath the drag
            else if (ev.type == EventType.MouseDrag) { ComputeDrop(area, m, rowH); ev.Use(); }
            else if (ev.type == EventType.MouseUp || ev.type == EventType.MouseDown)
            {
                // A release sends the placement if the drop is valid. A press with any button
                // while dragging cancels instead.
                if (ev.type == EventType.MouseUp)
                {
                    ComputeDrop(area, m, rowH);
                    if (_dropValid) PortalSystem.RequestPlace(_drag.Id, _dropGroup, _dropIndex);
                }
                _drag = null;
                _dropValid = false;
                ev.Use();
            }
            else if (ev.type == EventType.Repaint)
            {
                // Dragging into the top or bottom strip scrolls towards it at a speed that does not depend on the frame rate.
                float edge = 28f * s;
                // 700 * scale px per second, with the frame time capped at 0.05 s, so one slow
                // frame scrolls at most 35 * scale px.
                float step = 700f * s * Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                if (m.y < area.y + edge) _scroll.y = Mathf.Max(0f, _scroll.y - step);
                else if (m.y > area.yMax - edge) _scroll.y = Mathf.Min(maxScroll, _scroll.y + step);
                // Recomputed every repaint, so the drop mark follows the rows while the list
                // scrolls under a still cursor.
                ComputeDrop(area, m, rowH);
            }

            // Read after the input handling, so a drag that started or ended this event is
            // reflected in the drawing below.
            bool dragging = _drag != null;
            int click = 0;
            Row pending = default;

            ListFrame(area);
            _scroll = GUI.BeginScrollView(area, _scroll, view);
            int first = Mathf.Max(0, Mathf.FloorToInt(_scroll.y / rowH));
            int last = Mathf.Min(Rows.Count - 1, Mathf.CeilToInt((_scroll.y + area.height) / rowH));
            // Inside the scroll view the mouse is in content coordinates, unlike m, which
            // ComputeDrop and the ghost use.
            Vector2 mm = Event.current.mousePosition;
            for (int i = first; i <= last; i++)
            {
                Row row = Rows[i];
                Rect r = new Rect(0, i * rowH, view.width, rowH - 2 * s);
                // The row ComputeDrop chose to fill. Line drops leave _dropRow at -1 and draw no
                // row here.
                bool dropHere = dragging && _dropValid && _dropRow == i;
                if (row.Empty)
                {
                    // The empty slot always shows faintly, and brighter when it is the drop
                    // target.
                    QolUi.Fill(r, dropHere ? DropFill : new Color(1, 1, 1, 0.03f));
                    QolUi.Label(new Rect(r.x + handleW + 8 * s, r.y, r.width - handleW - 16 * s, r.height), Translation.T("ptu_group_drop_here"), _hint);
                    continue;
                }
                if (row.P == null)
                {
                    // A header is in rename mode only when the group edit matches its name.
                    bool renaming = _edit == EditGroup && String.Equals(_editGroup, row.Group, StringComparison.Ordinal);
                    if (dropHere) QolUi.Fill(r, DropFill);
                    else if (!dragging && !renaming && r.Contains(mm)) QolUi.Hover(r);
                    QolUi.Fill(new Rect(r.x, r.yMax, r.width, 1f), HeaderLine);

                    float right = r.xMax - 2 * s;
                    Rect discard = new Rect(right - mini, r.y + 2 * s, mini, r.height - 4 * s);
                    // A registry group gets Up and Down buttons, with Up off on the first group
                    // and Down off on the last. A pending group gets only a close button, which
                    // discards it.
                    if (row.GroupIndex >= 0)
                    {
                        Rect down = new Rect(discard.x - gap - mini, discard.y, mini, discard.height);
                        if (QolUi.Button(down, GlyphUp, ActNone, !dragging && row.GroupIndex > 0)) { click = ActGroupUp; pending = row; }
                        if (QolUi.Button(discard, GlyphDown, ActNone, !dragging && row.GroupIndex < _groupCount - 1)) { click = ActGroupDown; pending = row; }
                        right = down.x - gap;
                    }
                    else
                    {
                        if (QolUi.Button(discard, GlyphClose, ActNone, !dragging)) { click = ActDiscard; pending = row; }
                        right = discard.x - gap;
                    }
                    if (renaming)
                    {
                        float applyW = 84f * s;
                        Rect apply = new Rect(right - applyW, r.y + 2 * s, applyW, r.height - 4 * s);
                        EditField(new Rect(r.x + 4 * s, r.y + 2 * s, apply.x - gap - r.x - 4 * s, r.height - 4 * s), 32);
                        // Save, or Enter while the field has focus, queues a commit for after the
                        // loop.
                        if (QolUi.Button(apply, Translation.T("ptu_save"), 1, true) || (enter && QolUi.HasFocus(EditControl))) { click = ActCommit; pending = row; }
                    }
                    else
                    {
                        float renameW = 92f * s;
                        Rect rename = new Rect(right - renameW, r.y + 2 * s, renameW, r.height - 4 * s);
                        if (QolUi.Button(rename, Translation.T("ptu_rename"), ActNone, !dragging)) { click = ActEditGroup; pending = row; }
                        Rect label = new Rect(r.x + 6 * s, r.y, rename.x - gap - r.x - 6 * s, r.height);
                        QolUi.Label(label, row.Text, _header);
                        // Only registry groups fold. Pending groups are always drawn open.
                        if (!dragging && row.GroupIndex >= 0 && GUI.Button(label, GUIContent.none, GUIStyle.none)) { click = ActToggle; pending = row; }
                    }
                    continue;
                }
                PortalInfo p = row.P;
                bool leaving = dragging && ReferenceEquals(p, _drag);
                bool editing = _edit == EditPortal && p.Id == _editId;
                bool hi = p.Id == _highlight;
                Color old = GUI.color;
                // The portal's own seat stays in the list at 35% alpha, and GUI.color is restored
                // after the row.
                if (leaving) GUI.color = new Color(old.r, old.g, old.b, old.a * 0.35f); // a translucent ghost for the portal's own seat
                if (hi) QolUi.Fill(r, HighlightColor);
                else if (!dragging && r.Contains(mm)) QolUi.Hover(r);

                // The handle glyph marks the strip where a press starts a drag, handleW wide at
                // the left.
                QolUi.Label(new Rect(r.x, r.y, handleW, r.height), GlyphHandle, _handle);
                Rect discardP = new Rect(r.xMax - 2 * s - mini, r.y + 2 * s, mini, r.height - 4 * s);
                Rect downP = new Rect(discardP.x - gap - mini, discardP.y, mini, discardP.height);
                // Up is off on a group's first portal, and Down on its last, using Pos and Count
                // from the rebuild.
                if (QolUi.Button(downP, GlyphUp, ActNone, !dragging && row.Pos > 0)) { click = ActPortalUp; pending = row; }
                if (QolUi.Button(discardP, GlyphDown, ActNone, !dragging && row.Pos < row.Count - 1)) { click = ActPortalDown; pending = row; }

                float left = r.x + handleW + 4 * s, farRight = downP.x - 2 * gap;
                if (editing)
                {
                    float applyW = 84f * s;
                    Rect apply = new Rect(farRight - applyW, r.y + 2 * s, applyW, r.height - 4 * s);
                    // Portal names get 40 characters in the field, against 32 for groups.
                    EditField(new Rect(left, r.y + 2 * s, apply.x - gap - left, r.height - 4 * s), 40);
                    if (QolUi.Button(apply, Translation.T("ptu_save"), 1, true) || (enter && QolUi.HasFocus(EditControl))) { click = ActCommit; pending = row; }
                }
                else
                {
                    Rect name = new Rect(left, r.y, farRight - left, r.height);
                    QolUi.Label(new Rect(name.x + 4 * s, name.y, name.width - 4 * s, name.height), PortalSystem.Shown(p), hi ? _rowCur : _row);
                    // Clicking the name opens its rename, except while a drag is running.
                    if (!dragging && GUI.Button(name, GUIContent.none, GUIStyle.none)) { click = ActEditPortal; pending = row; }
                }
                GUI.color = old;
            }
            // The gold line, 3 * scale thick and centred on _dropY, is drawn only when no row is
            // filled.
            if (dragging && _dropValid && _dropRow < 0) QolUi.Fill(new Rect(0, _dropY - 1.5f * s, view.width, 3f * s), QolUi.Gold);
            GUI.EndScrollView();
            GameSkin.EndBars();

            // The ghost is drawn after the scroll view in outer coordinates, to the right of the
            // cursor, so it is not clipped by the list.
            if (_drag != null && ev.type == EventType.Repaint)
            {
                Rect ghost = new Rect(m.x + 14 * s, m.y - rowH * 0.5f, Mathf.Min(260f * s, area.width * 0.6f), rowH - 4 * s);
                QolUi.Fill(ghost, GhostFill);
                QolUi.Frame(ghost, 1f);
                QolUi.Label(new Rect(ghost.x, ghost.y, handleW, ghost.height), GlyphHandle, _handle);
                QolUi.Label(new Rect(ghost.x + handleW, ghost.y, ghost.width - handleW - 6 * s, ghost.height), PortalSystem.Shown(_drag), _rowCur);
            }

            switch (click)
            {
                case ActToggle:
                    // Toggles the fold and rebuilds next frame, the same way the picker does.
                    if (!Collapsed.Remove(pending.Group)) Collapsed.Add(pending.Group);
                    _dirty = true;
                    break;
                // The second argument is 0 for the Up button and 1 for the Down button.
                case ActGroupUp: PortalSystem.RequestGroupMove(pending.Group, 0); break;
                case ActGroupDown: PortalSystem.RequestGroupMove(pending.Group, 1); break;
                // Discarding a pending group also closes a rename open on it.
                case ActDiscard:
                    NewGroups.Remove(pending.Group);
                    if (_edit == EditGroup && String.Equals(_editGroup, pending.Group, StringComparison.Ordinal)) _edit = EditNone;
                    _dirty = true;
                    break;
                case ActEditGroup: StartEdit(EditGroup, ZDOID.None, pending.Group, pending.Group); break;
                // The rename starts from the cleaned current name, which CommitEdit compares
                // against.
                case ActEditPortal: StartEdit(EditPortal, pending.P.Id, "", PortalSystem.Clean(pending.P.Name, PortalSystem.MaxName)); break;
                // Pos − 1 and Pos + 1 follow the index rule ComputeDrop uses, with the portal's
                // own seat left out. For example, Down on Pos 2 of 4 asks for index 3, the last
                // seat.
                case ActPortalUp: PortalSystem.RequestPlace(pending.P.Id, pending.Group, pending.Pos - 1); break;
                case ActPortalDown: PortalSystem.RequestPlace(pending.P.Id, pending.Group, pending.Pos + 1); break;
                // Commits whichever edit is open, the portal or group rename queued by Save or
                // Enter.
                case ActCommit: CommitEdit(); break;
            }
        }
    }
}
