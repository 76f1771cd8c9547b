/*
 * Draws and drives an immediate-mode panel for one ward, and builds the ward's hover text and
 * sanctuary status line. Open stores the ward and claims the shared modal flag. Tick runs each
 * frame: it closes the panel when the player dies, walks away or the ward becomes invalid,
 * re-reads the shape and size from the ward's ZDO, and rebuilds the permitted and addable player
 * lists. OnGui measures every card's height first, then sizes the window and draws the cards in
 * order, inside a scroll view only when they don't fit. Edits are never applied locally for good;
 * they go out through WardSystem.Send with an op code, and size edits pass a local overlap check
 * in Commit first. If that check refuses, the local fields are rolled back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Ward panel — state, area, visuals, sanctuary and permitted players of one ward.
    /// Toggling and managing depend on the local player's rights; otherwise read-only.
    /// </summary>
    internal static class WardPanel
    {
        /// <summary>
        /// Leaving this radius around the ward's center closes the panel; Tick compares squared
        /// distances, so the limit is 400.
        /// </summary>
        private const float AwayDistance = 20f;
        /// <summary>
        /// Bounds for the configured sanctuary minutes; 1440 minutes is 24 hours, and both the
        /// status text and the help line clamp to this range.
        /// </summary>
        private const int MinSanctuaryMinutes = 1;
        private const int MaxSanctuaryMinutes = 1440;

        /// <summary>
        /// The ward being shown; null means the panel is closed, which is what IsOpen reports.
        /// </summary>
        private static WardState _ws;
        /// <summary>
        /// True only when this panel set QolUi.Modal, so Close clears the flag only if it set it,
        /// and Open may reopen over its own modal.
        /// </summary>
        private static bool _ownsModal;
        /// <summary>
        /// Frame of the last Open, so Tick ignores the Use press that opened the panel.
        /// </summary>
        private static int _openFrame;
        private static Vector2 _scroll;
        private static string _title;
        private static string _owner;
        private static Sprite _icon;
        private static Rect _iconUv;
        /// <summary>
        /// Local copy of the shape and half-extents; _x is the radius or half-width and _z the
        /// half-length, as AreaText doubles them for display.
        /// </summary>
        private static int _shape;
        private static float _x;
        private static float _z;
        /// <summary>
        /// Slider being dragged: 0 none, 1 for _x, 2 for _z; _dragValue holds the unreleased value,
        /// and while it is non-zero SyncArea skips unforced refreshes.
        /// </summary>
        private static int _drag;
        private static float _dragValue;
        private static string _message;
        /// <summary>
        /// Unscaled time after which the footer message stops showing.
        /// </summary>
        private static float _messageUntil;
        private static GUIStyle _header;
        private static GUIStyle _row;
        private static GUIStyle _value;
        private static GUIStyle _onOff;
        private static GUIStyle _bad;
        private static GUIStyle _footer;
        private static GUIStyle _shapeBtn;

        /// <summary>
        /// Sentinel values that can't match a real revision or config version, so the next SyncArea
        /// always sees a change.
        /// </summary>
        private static uint _seenRev = uint.MaxValue;
        private static int _seenCfg = -1;
        /// <summary>
        /// Unscaled time of the last size send; -10 means nothing is pending, since SyncArea only
        /// counts a timeout when this is above zero.
        /// </summary>
        private static float _sentAt = -10f;
        /// <summary>
        /// Reused each frame and each refresh so drawing doesn't allocate new lists.
        /// </summary>
        private static readonly List<int> Shapes = new List<int>(3);
        private static readonly List<KeyValuePair<long, string>> PermittedList = new List<KeyValuePair<long, string>>(16);
        private static readonly List<KeyValuePair<long, string>> Addable = new List<KeyValuePair<long, string>>(16);
        /// <summary>
        /// Timestamps start at -10 so the first Tick after Open refreshes the lists and asks again
        /// at once.
        /// </summary>
        private static float _listAt = -10f;
        private static float _askAt = -10f;
        private static int _onlineSeen = -1;
        /// <summary>
        /// Scale the styles were built for; -1 forces EnsureStyles to build them on first use.
        /// </summary>
        private static float _styleScale = -1f;

        internal static bool IsOpen { get { return _ws != null; } }

        internal static void Open(WardState ws)
        {
            Player player = Player.m_localPlayer;
            // Refuses a missing ward, a dead or absent local player, or a ward whose network view
            // is gone.
            if (ws == null || player == null || player.IsDead() || ws.NView == null || !ws.NView.IsValid()) return;
            // Never two modals at once.
            if (ConfigPanel.IsOpen || (QolUi.Modal && !_ownsModal))
                return;
            // Clears any previous ward and hands back the modal flag if owned, so reopening on
            // another ward starts from a clean state.
            Close();

            _ws = ws;
            Piece piece = ws.Piece;
            _title = piece != null ? GameAccess.Localize(piece.m_name) : "Ward";
            _icon = piece != null ? piece.m_icon : null;
            // Computed once here, since the icon doesn't change while the panel is open.
            _iconUv = Uv(_icon);
            _owner = ws.NView.GetZDO().GetString(ZDOVars.s_creatorName, "?");
            _seenRev = uint.MaxValue;
            _seenCfg = -1;
            _drag = 0;
            _scroll = Vector2.zero;
            _listAt = -10f;
            _askAt = -10f;
            _onlineSeen = -1;
            _message = null;
            _openFrame = Time.frameCount;
            // Forced, so the shape and size are read now whatever the stored revision says.
            SyncArea(true);
            WardSystem.Ask(true);
            QolUi.Modal = true;
            _ownsModal = true;
        }

        internal static void Close()
        {
            // The lists are emptied so a later Open doesn't flash the previous ward's players
            // before Tick rebuilds them.
            _ws = null;
            _drag = 0;
            PermittedList.Clear();
            Addable.Clear();
            if (_ownsModal)
            {
                QolUi.Modal = false;
                _ownsModal = false;
            }
        }

        /// <summary>
        /// Turns the sprite's pixel rectangle inside its texture into 0..1 coordinates for
        /// DrawTextureWithTexCoords; for example x=64, width=32 in a 256-wide texture gives x 0.25
        /// and width 0.125. With no sprite, a zero-sized texture or any exception, the full 0..1
        /// rectangle is returned.
        /// </summary>
        private static Rect Uv(Sprite sprite)
        {
            Rect uv = new Rect(0f, 0f, 1f, 1f);
            try
            {
                Texture2D tex = sprite != null ? sprite.texture : null;
                if (tex != null && tex.width > 0 && tex.height > 0)
                {
                    Rect rect = sprite.textureRect;
                    uv = new Rect(
                        rect.x / tex.width, rect.y / tex.height,
                        rect.width / tex.width, rect.height / tex.height);
                }
            }
            catch { }
            return uv;
        }

        /// <summary>
        /// Refresh what the panel shows: first, whenever the ward or the config
        /// changed, or when a sent change went unanswered. Never mid-drag.
        /// </summary>
        private static void SyncArea(bool force)
        {
            // Requires _ws to be set; callers reach here only from Open after the check and from
            // Tick after its null and validity tests.
            ZDO zdo = _ws.NView.GetZDO();
            if (zdo == null) return;
            bool changed = zdo.DataRevision != _seenRev || _seenCfg != Cfg.Version;
            // A size send counts as unanswered after 3 s: sent at 10 s with no new revision, at
            // 13.1 s the effective values are read again, snapping back an edit the server didn't
            // apply.
            bool timedOut = _sentAt > 0f && Time.unscaledTime - _sentAt > 3f;
            if (!force && !changed && !timedOut) return;
            // An unforced refresh waits until the drag ends, so _x and _z don't shift under the
            // slider before the release saves them for rollback.
            if (!force && _drag != 0) return;
            // Any refresh clears the pending send, so a timeout fires at most once per send.
            _sentAt = -10f;
            // Remember what was read, so the next frame doesn't read it all over again.
            _seenRev = zdo.DataRevision;
            _seenCfg = Cfg.Version;
            WardSystem.Effective(zdo, out _shape, out _x, out _z);
        }

        private static void Say(string text)
        {
            // Shown in OnGui's footer for 4 s of unscaled time.
            _message = text;
            _messageUntil = Time.unscaledTime + 4f;
        }

        /// <summary>Per-frame: drop back to the HUD when the ward is gone, walk away,
        /// or die; keep the online list live.</summary>
        internal static void Tick()
        {
            if (_ws == null) return;
            Player player = Player.m_localPlayer;
            // The null and validity checks repeat here because the ward can vanish between frames;
            // the panel also closes when the ward system is inactive or the config panel opens.
            if (player == null || player.IsDead() || _ws == null
                || _ws.NView == null || !_ws.NView.IsValid() || !WardSystem.Active
                || ConfigPanel.IsOpen
                || (player.transform.position - _ws.Center).sqrMagnitude > AwayDistance * AwayDistance)
            {
                Close();
                return;
            }
            // Modifier + Use closes the panel again (not on the opening frame — Use is
            // still held then), and not while a text field has the keyboard.
            if (Time.frameCount != _openFrame && GUIUtility.keyboardControl == 0)
            {
                // With no configured key, the Use press alone never closes the panel here.
                KeyCode key = Cfg.PiecePanelKey != null ? Cfg.PiecePanelKey.Value : KeyCode.None;
                bool usePressed = false;
                // An exception from the input call is swallowed and counts as not pressed.
                try { usePressed = ZInput.GetButtonDown("Use"); } catch { }
                if (usePressed && key != KeyCode.None && GameAccess.KeyHeld(key))
                {
                    Close();
                    return;
                }
            }
            // Unforced, so it only reads the ZDO when the revision, config or a send timeout calls
            // for it.
            SyncArea(false);
            float now = Time.unscaledTime;
            // Polled slowly while the panel stays open.
            if (now - _askAt > 5f)
            {
                _askAt = now;
                WardSystem.Ask(true);
            }
            // Rebuilt every half second, or at once when the online list's version changes or a
            // button reset _listAt.
            if (now - _listAt > 0.5f || _onlineSeen != WardSystem.OnlineVersion)
            {
                _listAt = now;
                _onlineSeen = WardSystem.OnlineVersion;
                PermittedList.Clear();
                PermittedList.AddRange(WardSystem.Permitted(_ws));
                // Sorted by name, ignoring case, so rows keep a steady order between rebuilds.
                PermittedList.Sort(delegate (KeyValuePair<long, string> a, KeyValuePair<long, string> b)
                {
                    return string.Compare(a.Value, b.Value, StringComparison.OrdinalIgnoreCase);
                });
                // The creator is left out of the addable list; 0 when the ward has no piece.
                long owner = _ws.Piece != null ? _ws.Piece.GetCreator() : 0L;
                Addable.Clear();
                // Addable is every online player who is neither the creator nor already permitted,
                // in the online list's order.
                for (int i = 0; i < WardSystem.Online.Count; i++)
                {
                    KeyValuePair<long, string> online = WardSystem.Online[i];
                    if (online.Key == owner) continue;
                    bool listed = false;
                    for (int j = 0; j < PermittedList.Count; j++)
                        if (PermittedList[j].Key == online.Key) { listed = true; break; }
                    if (!listed) Addable.Add(online);
                }
            }
        }

        private static string ShapeName(int shape)
        {
            // Any value other than circle or square is named as a rectangle.
            return Translation.T(shape == Ward.ShapeCircle ? "wd_shape_circle" : shape == Ward.ShapeSquare ? "wd_shape_square" : "wd_shape_rect");
        }

        private static string M(float v)
        {
            // Rounded to a whole number with invariant digits, e.g. 12.4 becomes "12".
            return Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture);
        }

        internal static string AreaText(int shape, float x, float z)
        {
            // A circle shows radius and diameter, so x=10 gives "10" and "20"; a square shows 2x
            // by 2x, and only a rectangle uses z, as 2x by 2z.
            if (shape == Ward.ShapeCircle)
                return ShapeName(Ward.ShapeCircle) + " · " + Translation.T("wd_area_circle", M(x), M(2f * x));
            if (shape == Ward.ShapeSquare)
                return ShapeName(Ward.ShapeSquare) + " · " + Translation.T("wd_area_box", M(2f * x), M(2f * x));
            return ShapeName(Ward.ShapeRect) + " · " + Translation.T("wd_area_box", M(2f * x), M(2f * z));
        }

        private static string Minutes(double seconds)
        {
            // Under two minutes it counts seconds rounded up, at least 1, so 0.2 s shows "1";
            // otherwise whole minutes rounded up, so 125 s shows 3.
            if (seconds < 120.0)
                return Translation.T("wd_t_sec", Mathf.Max(1, Mathf.CeilToInt((float)seconds)).ToString(CultureInfo.InvariantCulture));
            int min = Mathf.Max(1, Mathf.CeilToInt((float)(seconds / 60.0)));
            return Translation.T("wd_t_min", min.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The sanctuary as the owner sees it — HUD text and the panel line
        /// both come from here. Null while the feature is off.</summary>
        internal static string SanctuaryText(WardState ws, bool full)
        {
            // Null tells callers to leave the line out; OnGui then skips the sanctuary card
            // altogether.
            if (!WardSystem.SanctuaryOn) return null;
            ZDO zdo = ws.NView.GetZDO();
            // A disabled ward shows only the off text, whatever the sanctuary data holds.
            if (!WardSystem.IsEnabled(ws))
                return Translation.T("wd_s_off");
            if (zdo.GetBool(WardSystem.SanctHash))
                return SanctuaryBreak.Broken(ws)
                    ? Translation.T("wd_s_broken", SanctuaryBreak.BrokenByName(ws))
                    : Translation.T("wd_s_yes");
            // Bit mask of what the last scan found missing; the default -1 is not above zero, so
            // an unset value falls through to the countdown.
            int miss = zdo.GetInt(WardSystem.MissHash, -1);
            // Without a network instance, now is 0.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
            long nextAt = zdo.GetLong(WardSystem.NextHash, 0L);
            // The next-scan hint appears only once a scan time is stored, and shows at least 1 s.
            string next = nextAt > 0 ? Translation.T("wd_s_next", Minutes(Math.Max(1.0, nextAt - now))) : "";
            if (miss > 0)
            {
                // Both bits give the combined text; otherwise the bed bit wins and any other mask
                // reports the bench.
                string what = (miss & SanctuaryBroadcast.MissBed) != 0 && (miss & SanctuaryBroadcast.MissBench) != 0 ? Translation.T("wd_s_miss_both")
                    : (miss & SanctuaryBroadcast.MissBed) != 0 ? Translation.T("wd_s_miss_bed") : Translation.T("wd_s_miss_bench");
                return Translation.T("wd_s_missing", what) + (full && next.Length > 0 ? " " + next : "");
            }
            long since = zdo.GetLong(WardSystem.SinceHash, 0L);
            // Example with 10 minutes configured: need is 600 s; 100 s after since with the next
            // scan 30 s away, left is max(500, 30) = 500 s; at 590 s it becomes max(10, 30) = 30
            // s.
            double need = Mathf.Clamp(Cfg.WardSanctuaryMinutes.Value, MinSanctuaryMinutes, MaxSanctuaryMinutes) * 60.0;
            // Bounded by the next scan too, so the countdown never runs out before it.
            double left = Math.Max(need - (now - since), nextAt - now);
            // With no start time stored, the full wait is shown.
            if (since <= 0L) left = need;
            return Translation.T("wd_s_wait", Minutes(Math.Max(1.0, left))) + (full && next.Length > 0 ? " " + next : "");
        }

        internal static string HoverText(WardState ws)
        {
            // Called before the ward's cached Shape, X and Z are read below; the method uses only
            // its argument and not the panel's fields.
            ws.Refresh();
            ZDO zdo = ws.NView.GetZDO();
            string name = ws.Piece != null ? GameAccess.Localize(ws.Piece.m_name) : "Ward";
            bool on = WardSystem.IsEnabled(ws);
            string text = name + " ( " + (on ? Translation.T("") : Translation.T("wd_h_off")) + " )\n"
                + Translation.T("wd_owner", zdo.GetString(ZDOVars.s_creatorName, "?")) + "\n"
                + AreaText(ws.Shape, ws.X, ws.Z);
            string sanctuary = SanctuaryText(ws, false);
            if (sanctuary != null) text += "\n" + sanctuary;
            // The toggle hint appears only for players allowed to toggle, and names the current
            // action.
            if (WardSystem.LocalCanToggle(ws))
                text += "\n[<color=yellow><b>" + PieceConfig.UseKey() + "</b></color>] " + Translation.T(on ? "wd_h_turn_off" : "wd_h_turn_on");
            KeyCode panel = Cfg.PiecePanelKey != null ? Cfg.PiecePanelKey.Value : KeyCode.None;
            // The panel hint appears only when a modifier key is configured.
            if (panel != KeyCode.None)
                text += "\n[<color=yellow><b>" + PieceConfig.ModifierLabel(panel) + " + " + PieceConfig.UseKey() + "</b></color>] " + Translation.T("wd_h_panel");
            return text;
        }

        private static void EnsureStyles()
        {
            float s = QolUi.Scale;
            // Rebuilt only on first use or when the UI scale moves by 0.01 or more, since fonts
            // are sized from it.
            if (_header != null && Mathf.Abs(_styleScale - s) < 0.01f) return;
            _styleScale = s;

            _header = new GUIStyle(QolUi.Name);
            _header.normal.textColor = QolUi.Gold;
            _header.fontSize = Mathf.RoundToInt(16f * s);

            _row = new GUIStyle(QolUi.Name);
            _row.fontStyle = FontStyle.Normal;
            _row.fontSize = Mathf.RoundToInt(15f * s);

            _value = new GUIStyle(QolUi.Name);
            _value.alignment = TextAnchor.MiddleRight;
            _value.fontSize = Mathf.RoundToInt(15f * s);
            _value.normal.textColor = QolUi.Gold;

            _onOff = new GUIStyle(QolUi.Name);
            _onOff.alignment = TextAnchor.MiddleCenter;
            _onOff.fontSize = Mathf.RoundToInt(15f * s);
            _onOff.normal.textColor = Color.white;

            _bad = new GUIStyle(QolUi.Meta);
            _bad.normal.textColor = QolUi.Bad;

            _footer = new GUIStyle(QolUi.Meta);
            _footer.wordWrap = false;
            _footer.alignment = TextAnchor.MiddleLeft;

            _shapeBtn = new GUIStyle(QolUi.Name);
            _shapeBtn.alignment = TextAnchor.MiddleCenter;
            _shapeBtn.fontSize = Mathf.RoundToInt(14f * s);
        }

        private static float H(string text, GUIStyle style, float width)
        {
            // Height the text wraps to at this width; null counts as empty.
            return style.CalcHeight(new GUIContent(text ?? ""), width);
        }

        internal static void OnGui()
        {
            if (_ws == null) return;
            QolUi.Ensure();
            EnsureStyles();

            Event e = Event.current;
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                // The Escape event is marked used so nothing else handles the same key press.
                e.Use();
                Close();
                return;
            }

            bool canToggle = WardSystem.LocalCanToggle(_ws);
            bool canManage = WardSystem.LocalCanManage(_ws);
            float S = QolUi.Scale;
            float pad = 18f * S;
            float gap = 10f * S;
            // Example at scale 1 on a 1920-wide screen: w=640, iw=604, siw=586 after the
            // scrollbar, and cw=558 inside a card's 14-point margins.
            float w = Mathf.Min(640f * S, Screen.width - 40f);
            float iw = w - pad * 2f;
            float sbar = 18f * S;
            float siw = iw - sbar;
            float cw = siw - 28f * S;
            float headerH = 44f * S;
            float footerH = 36f * S;
            // The read-only note takes space only for players who can't manage.
            float note = canManage ? 0f : H(Translation.T("wd_p_readonly"), QolUi.Meta, iw) + 4f * S;

            // Heights of the content before the window is sized, so it fits the
            // screen instead of scrolling when it would not have to.
            float stateH = Mathf.Max(72f * S, 40f * S + H(Translation.T("wd_p_state_help"), QolUi.Meta, cw - 130f * S));
            // Only a rectangle has a second slider, for its length.
            int rows = _shape == Ward.ShapeRect ? 2 : 1;
            string areaHelp = Translation.T("wd_p_area_help", WardSystem.MinSize, WardSystem.MaxSize);
            // 40-pt slider rows.
            float areaH = 14f * S + 24f * S + H(areaHelp, QolUi.Meta, cw) + 8f * S
                + 34f * S + 8f * S + rows * 40f * S + 26f * S + 10f * S;

            string sanctLine = SanctuaryText(_ws, true);
            string sanctHelp = Translation.T("wd_p_sanct_help", Mathf.Clamp(Cfg.WardSanctuaryMinutes.Value, MinSanctuaryMinutes, MaxSanctuaryMinutes),
                Minutes(WardSystem.CheckInterval(Cfg.WardSanctuaryMinutes.Value)));
            // Zero when the sanctuary feature is off, which also drops its gap and card below.
            float sanctH = sanctLine != null
                ? 14f * S + 24f * S + H(sanctLine, _row, cw) + 6f * S + H(sanctHelp, QolUi.Meta, cw) + 12f * S : 0f;
            string visualHelp = Translation.T(Cfg.WardVisible.Value ? "wd_p_visual_help" : "wd_p_visual_off");
            // Two 40-pt switch rows inside the card.
            float visualH = 14f * S + 24f * S + H(visualHelp, QolUi.Meta, cw) + 8f * S + 40f * S * 2f + 6f * S;

            float rowH = 34f * S;
            // At least one row, because an empty list still draws its "none" line.
            float permittedH = 14f * S + 24f * S + Mathf.Max(1, PermittedList.Count) * rowH + 10f * S;
            float onlineH = 14f * S + 24f * S + Mathf.Max(1, Addable.Count) * rowH + 10f * S;
            float contentH = stateH + gap + areaH + gap + visualH
                + (sanctH > 0f ? gap + sanctH : 0f) + gap + permittedH + gap + onlineH;

            // Chrome is the part that never scrolls: padding, header, read-only note, gaps and
            // footer.
            float chrome = pad + headerH + 8f * S + note + gap + footerH + pad;
            // Caps the whole window at 90% of the screen height; only the content area shrinks.
            float maxH = Screen.height * 0.9f - chrome;
            float h = Mathf.Min(contentH, maxH);
            float totalH = chrome + h;
            Rect win = new Rect((Screen.width - w) * 0.5f, (Screen.height - totalH) * 0.5f, w, totalH);
            QolUi.Window(win);

            float x = win.x + pad;
            float y = win.y + pad;
            // Size of the corner close button.
            float right = 30f * S;

            // Drawn only on Repaint, since textures are painted directly rather than through a
            // control.
            if (_icon != null && _icon.texture != null && e.type == EventType.Repaint)
                GUI.DrawTextureWithTexCoords(new Rect(x, y + 2f * S, 40f * S, 40f * S), _icon.texture, _iconUv, true);
            float titleW = iw - 58f * S - right;
            QolUi.Label(new Rect(x + 50f * S, y, titleW, headerH * 0.6f), _title, QolUi.Title);
            QolUi.Label(new Rect(x + 50f * S, y + headerH * 0.58f, titleW, headerH * 0.42f),
                Translation.T("wd_owner", _owner), QolUi.Meta);
            // Returning here skips the rest of the frame, since _ws is now null.
            if (QolUi.Button(new Rect(x + iw - right, y + 4f * S, right, right), "×", 0, true))
            {
                Close();
                return;
            }

            y += headerH + 8f * S;
            if (note > 0f)
            {
                QolUi.Label(new Rect(x, y, iw, note), Translation.T("wd_p_readonly"), _bad);
                y += note;
            }

            y += gap;
            Rect viewport = new Rect(x, y, iw, h);
            // Scrolls only when content is taller by more than half a point, so rounding doesn't
            // add a needless scrollbar.
            bool scroll = contentH > h + 0.5f;
            float innerW = scroll ? siw : iw;
            // The cards are drawn in local coordinates from 0; the scroll view or group offsets
            // them, and the matching End call below must pair with whichever Begin ran.
            if (scroll)
                _scroll = GUI.BeginScrollView(viewport, _scroll, new Rect(0f, 0f, innerW, contentH), false, true, GUIStyle.none, GUI.skin.verticalScrollbar);
            else
                GUI.BeginGroup(viewport);
            float cy = 0f;

            DrawState(new Rect(0f, cy, innerW, stateH), canToggle);
            cy += stateH + gap;
            DrawArea(new Rect(0f, cy, innerW, areaH), canManage, areaHelp);
            cy += areaH + gap;
            DrawVisual(new Rect(0f, cy, innerW, visualH), canManage, visualHelp);
            cy += visualH;
            if (sanctH > 0f)
            {
                cy += gap;
                DrawSanctuary(new Rect(0f, cy, innerW, sanctH), sanctLine, sanctHelp);
                cy += sanctH;
            }
            cy += gap;
            DrawPermitted(new Rect(0f, cy, innerW, permittedH), rowH, canManage);
            cy += permittedH + gap;
            DrawOnline(new Rect(0f, cy, innerW, onlineH), rowH, canManage);

            if (scroll) GUI.EndScrollView(); else GUI.EndGroup();

            y += h + gap;
            // The message is clipped where the close button starts.
            float closeW = 110f * S;
            // The footer message is drawn only until its expiry time.
            if (_message != null && Time.unscaledTime < _messageUntil)
                QolUi.Label(new Rect(x, y, iw - closeW - 10f * S, footerH), _message, _footer);
            if (QolUi.Button(new Rect(x + iw - closeW, y, closeW, footerH), Translation.T("close"), 1, true))
                Close();
        }

        private static void Card(Rect r, string title)
        {
            float S = QolUi.Scale;
            // Titles sit at 12 points and content at 38, offsets that the height sums in OnGui
            // assume.
            QolUi.Card(r);
            QolUi.Label(new Rect(r.x + 14f * S, r.y + 12f * S, r.width - 28f * S, 24f * S), title, _header);
        }

        private static void DrawState(Rect r, bool canToggle)
        {
            float S = QolUi.Scale;
            QolUi.Card(r);
            bool on = WardSystem.IsEnabled(_ws);
            // A gold stripe down the left edge marks an enabled ward.
            if (on) QolUi.Fill(new Rect(r.x, r.y, 4f * S, r.height), QolUi.Gold);

            float bw = 110f * S;
            float bh = 32f * S;
            float lw = r.width - bw - 40f * S;
            QolUi.Label(new Rect(r.x + 14f * S, r.y + 10f * S, lw, 24f * S), Translation.T("wd_p_state"), QolUi.Name);
            QolUi.Label(new Rect(r.x + 14f * S, r.y + 36f * S, lw, r.height - 40f * S), Translation.T("wd_p_state_help"), QolUi.Meta);

            Rect btn = new Rect(r.xMax - 14f * S - bw, r.y + (r.height - bh) * 0.5f, bw, bh);
            // Green for on and red for off, 20% brighter on hover when allowed, half transparent
            // when not.
            Color c = on ? new Color(0.26f, 0.52f, 0.2f, 1f) : new Color(0.55f, 0.2f, 0.16f, 1f);
            if (canToggle && btn.Contains(Event.current.mousePosition))
                c = new Color(c.r * 1.2f, c.g * 1.2f, c.b * 1.2f, 1f);
            if (!canToggle) c.a = 0.5f;
            QolUi.Fill(btn, c);
            QolUi.Frame(btn, 1f);
            QolUi.Label(btn, on ? Translation.T("on") : Translation.T("off"), _onOff);
            bool prev = GUI.enabled;
            GUI.enabled = prev && canToggle;
            // An invisible button over the painted fill takes the click; the shown state isn't
            // changed locally and follows IsEnabled once the ward updates.
            if (GUI.Button(btn, GUIContent.none, GUIStyle.none) && canToggle)
                WardSystem.Send(_ws, WardSystem.OpMaster, null);
            GUI.enabled = prev;
        }

        private static void DrawArea(Rect r, bool canManage, string help)
        {
            float S = QolUi.Scale;
            Card(r, Translation.T("wd_p_area"));
            float x = r.x + 14f * S;
            float iw = r.width - 28f * S;
            float y = r.y + 38f * S;
            float helpH = H(help, QolUi.Meta, iw);
            QolUi.Label(new Rect(x, y, iw, helpH), help, QolUi.Meta);
            y += helpH + 8f * S;

            Shapes.Clear();
            // Buttons are rebuilt each frame from the shapes allowed now, falling back to circle
            // alone if none is.
            for (int i = 0; i < Ward.ShapeCount; i++)
                if (WardSystem.ShapeAllowed(i)) Shapes.Add(i);
            if (Shapes.Count == 0) Shapes.Add(Ward.ShapeCircle);

            float gap = 6f * S;
            float bw = (iw - gap * (Shapes.Count - 1)) / Shapes.Count;
            for (int i = 0; i < Shapes.Count; i++)
            {
                int shape = Shapes[i];
                Rect b = new Rect(x + i * (bw + gap), y, bw, 30f * S);
                bool on = shape == _shape;
                // A button is clickable only for managers, when it isn't the current shape and
                // there is more than one to choose.
                if (QolUi.Button(b, ShapeName(shape), on ? 1 : 0, canManage && !on && Shapes.Count > 1) && !on)
                {
                    int prevShape = _shape;
                    float prevZ = _z;
                    _shape = shape;
                    // Circle and square use one extent, so _z follows _x to keep the stored pair
                    // consistent.
                    if (shape != Ward.ShapeRect) _z = _x;
                    // A refused commit restores the previous shape and length.
                    if (!Commit()) { _shape = prevShape; _z = prevZ; }
                }
            }
            y += 34f * S + 8f * S;

            string xLabel = Translation.T(_shape == Ward.ShapeCircle ? "wd_p_radius" : _shape == Ward.ShapeSquare ? "wd_p_reach" : "wd_p_width");
            y = SliderRow(x, y, iw, xLabel, 1, canManage);
            if (_shape == Ward.ShapeRect)
            {
                y = SliderRow(x, y, iw, Translation.T("wd_p_length"), 2, canManage);
            }
            // While dragging, the area line shows the unreleased value; for circle and square z
            // mirrors x.
            float showX = _drag == 1 ? _dragValue : _x;
            float showZ = _shape == Ward.ShapeRect ? (_drag == 2 ? _dragValue : _z) : showX;
            QolUi.Label(new Rect(x, y + 2f * S, iw, 22f * S), AreaText(_shape, showX, showZ), _row);
        }

        /// <summary>One labelled slider row; returns the next y. The value is
        /// committed on release only.</summary>
        private static float SliderRow(float x, float y, float iw, string label, int which, bool canManage)
        {
            float S = QolUi.Scale;
            // Label width is 170 points scaled, or 30% of the row if that is narrower.
            float lw = Mathf.Min(170f * S, iw * 0.3f);
            float right = 70f * S;
            float actual = which == 1 ? _x : _z;
            float value = _drag == which ? _dragValue : actual;

            QolUi.Label(new Rect(x, y, lw, 32f * S), label, _row);
            Rect bar = new Rect(x + lw + 8f * S, y + 2f * S, iw - lw - right - 16f * S, 28f * S);
            bool released;
            bool prev = GUI.enabled;
            // Disabled while the panel is read-only.
            GUI.enabled = prev && canManage && WardSystem.MaxSize > WardSystem.MinSize;
            // Rounded to whole meters, so a move under half a meter leaves the value unchanged.
            float dragged = Mathf.Round(PiecePanel.Slider(bar, value, WardSystem.MinSize, WardSystem.MaxSize, out released));
            GUI.enabled = prev;
            // Any move starts or continues a drag; the release commits even if the value didn't
            // change on that frame.
            if (!Mathf.Approximately(dragged, value) || released)
            {
                _drag = which;
                // Clamped to the allowed range before it is shown or committed.
                _dragValue = Mathf.Clamp(dragged, WardSystem.MinSize, WardSystem.MaxSize);
                if (released)
                {
                    // Remembered first, so a refused commit puts the old size back.
                    float prevX = _x;
                    float prevZ = _z;
                    if (which == 1)
                    {
                        _x = _dragValue;
                        if (_shape != Ward.ShapeRect) _z = _x;
                    }
                    else _z = _dragValue;
                    // Cleared before Commit so later unforced refreshes can run again.
                    _drag = 0;
                    if (!Commit())
                    {
                        _x = prevX;
                        _z = prevZ;
                    }
                }
            }
            // Shows the live value, which is the drag value mid-drag.
            QolUi.Label(new Rect(bar.xMax + 8f * S, y, right, 32f * S), M(value) + " m", _value);
            return y + 40f * S;
        }

        /// <summary>Refuse an overlap up front rather than send a rectangle the server
        /// will bounce — and record why, so the snap-back has an explanation.</summary>
        private static bool Commit()
        {
            // The creator and the ward itself are passed, alongside the center, yaw, shape and
            // both extents.
            long owner = _ws.Piece != null ? _ws.Piece.GetCreator() : 0L;
            // Non-rectangles send _x as z too, matching what DrawArea and SliderRow keep in _z.
            float z = _shape == Ward.ShapeRect ? _z : _x;
            if (WardSystem.OverlapsOther(_ws.Center, _ws.transform.eulerAngles.y, _shape, _x, z, owner, _ws) != null)
            {
                Say(Translation.T("wd_overlap"));
                return false;
            }
            // Copied into locals so the package writer writes this call's values; the order is
            // shape, x, z.
            int shape = _shape;
            float x = _x;
            WardSystem.Send(_ws, WardSystem.OpSize, delegate (ZPackage pkg)
            {
                pkg.Write(shape);
                pkg.Write(x);
                pkg.Write(z);
            });
            // Starts the 3-second timeout that SyncArea checks.
            _sentAt = Time.unscaledTime;
            return true;
        }

        private static void DrawVisual(Rect r, bool canManage, string help)
        {
            float S = QolUi.Scale;
            Card(r, Translation.T("wd_p_visual"));
            float x = r.x + 14f * S;
            float iw = r.width - 28f * S;
            float y = r.y + 38f * S;
            float helpH = H(help, QolUi.Meta, iw);
            QolUi.Label(new Rect(x, y, iw, helpH), help, Cfg.WardVisible.Value ? QolUi.Meta : _bad);
            y += helpH + 8f * S;

            // Refreshed so the two switches show the ward's current flags.
            _ws.Refresh();
            bool line = _ws.LineAlways;
            bool dome = _ws.DomeAlways;
            // Greyed out with the server switch off.
            bool active = canManage && Cfg.WardVisible.Value;
            if (SwitchRow(x, y, iw, Translation.T("wd_p_line"), line, active))
                SendVisual(!line, dome);
            y += 40f * S;
            if (SwitchRow(x, y, iw, Translation.T("wd_p_dome"), dome, active))
                SendVisual(line, !dome);
        }

        private static bool SwitchRow(float x, float y, float iw, string label, bool on, bool enabled)
        {
            float S = QolUi.Scale;
            float bw = 90f * S;
            float bh = 30f * S;
            QolUi.Label(new Rect(x, y, iw - bw - 10f * S, bh), label, _row);
            Rect btn = new Rect(x + iw - bw, y, bw, bh);
            // Uses the same colours, hover brightening and dimming as the state button.
            Color c = on ? new Color(0.26f, 0.52f, 0.2f, 1f) : new Color(0.55f, 0.2f, 0.16f, 1f);
            if (enabled && btn.Contains(Event.current.mousePosition))
                c = new Color(c.r * 1.2f, c.g * 1.2f, c.b * 1.2f, 1f);
            if (!enabled) c.a = 0.5f;
            QolUi.Fill(btn, c);
            QolUi.Frame(btn, 1f);
            QolUi.Label(btn, on ? Translation.T("on") : Translation.T("off"), _onOff);
            bool prev = GUI.enabled;
            GUI.enabled = prev && enabled;
            bool pressed = GUI.Button(btn, GUIContent.none, GUIStyle.none);
            GUI.enabled = prev;
            // True only when clicked while enabled.
            return pressed && enabled;
        }

        private static void SendVisual(bool line, bool dome)
        {
            // Both flags are sent, the full wanted state rather than a toggle of one.
            WardSystem.Send(_ws, WardSystem.OpVisual, delegate (ZPackage pkg)
            {
                pkg.Write(line);
                pkg.Write(dome);
            });
        }

        private static void DrawSanctuary(Rect r, string state, string help)
        {
            float S = QolUi.Scale;
            Card(r, Translation.T("wd_p_sanct"));
            float x = r.x + 14f * S;
            float iw = r.width - 28f * S;
            float y = r.y + 38f * S;
            // These heights match the sanctuary sum in OnGui, so the help line fits the card.
            float stateH = H(state, _row, iw);
            QolUi.Label(new Rect(x, y, iw, stateH), state, _row);
            y += stateH + 6f * S;
            QolUi.Label(new Rect(x, y, iw, H(help, QolUi.Meta, iw)), help, QolUi.Meta);
        }

        private static void DrawPermitted(Rect r, float rowH, bool canManage)
        {
            float S = QolUi.Scale;
            Card(r, Translation.T("wd_p_permitted", PermittedList.Count));
            float x = r.x + 14f * S;
            float iw = r.width - 28f * S;
            float y = r.y + 38f * S;
            if (PermittedList.Count == 0)
            {
                QolUi.Label(new Rect(x, y, iw, rowH), Translation.T("wd_p_permitted_none"), QolUi.Meta);
                return;
            }
            float btnW = 110f * S;
            for (int i = 0; i < PermittedList.Count; i++)
            {
                KeyValuePair<long, string> entry = PermittedList[i];
                Rect row = new Rect(x, y + i * rowH, iw, rowH);
                QolUi.Label(new Rect(row.x, row.y, iw - btnW - 10f * S, rowH), entry.Value, _row);
                // Remove buttons appear only for managers.
                if (canManage && QolUi.Button(new Rect(row.xMax - btnW, row.y + 3f * S, btnW, rowH - 6f * S), Translation.T("wd_p_remove"), 0, true))
                {
                    long id = entry.Key;
                    WardSystem.Send(_ws, WardSystem.OpPlayer, delegate (ZPackage pkg)
                    {
                        // Remove sends false, the player id and an empty name.
                        pkg.Write(false);
                        pkg.Write(id);
                        pkg.Write("");
                    });
                    Say(Translation.T("wd_p_removed", entry.Value));
                    // Forces Tick to rebuild both lists on the next frame instead of waiting half
                    // a second.
                    _listAt = -10f;
                }
            }
        }

        private static void DrawOnline(Rect r, float rowH, bool canManage)
        {
            float S = QolUi.Scale;
            Card(r, Translation.T("wd_p_online"));
            float x = r.x + 14f * S;
            float iw = r.width - 28f * S;
            float y = r.y + 38f * S;
            if (Addable.Count == 0)
            {
                QolUi.Label(new Rect(x, y, iw, rowH), Translation.T("wd_p_online_none"), QolUi.Meta);
                return;
            }
            float btnW = 110f * S;
            for (int i = 0; i < Addable.Count; i++)
            {
                KeyValuePair<long, string> entry = Addable[i];
                Rect row = new Rect(x, y + i * rowH, iw, rowH);
                QolUi.Label(new Rect(row.x, row.y, iw - btnW - 10f * S, rowH), entry.Value, _row);
                // Add buttons appear only for managers.
                if (canManage && QolUi.Button(new Rect(row.xMax - btnW, row.y + 3f * S, btnW, rowH - 6f * S), Translation.T("wd_p_add"), 1, true))
                {
                    long id = entry.Key;
                    string name = entry.Value;
                    WardSystem.Send(_ws, WardSystem.OpPlayer, delegate (ZPackage pkg)
                    {
                        // Add sends true, the player id and the name as listed.
                        pkg.Write(true);
                        pkg.Write(id);
                        pkg.Write(name);
                    });
                    Say(Translation.T("wd_p_added", name));
                    // Forces Tick to rebuild both lists on the next frame, as after a removal.
                    _listAt = -10f;
                }
            }
        }
    }
}
