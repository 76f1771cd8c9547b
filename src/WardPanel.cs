/*
 * Drives a modal settings window for one ward at a time, plus the ward's hover note and area and
 * sanctuary lines, which are also read from outside. Open captures the ward in _ws, snapshots its
 * header and loads its area into _shape, _x and _z. Tick then runs every frame to close the window
 * when its conditions fail, re-read the stored area and rebuild the permitted and addable player
 * lists. OnGui measures every card and then draws them inside one scroll view. Edits go out
 * through WardSystem.Send; area edits are first checked for overlap by Commit and rolled back when
 * refused. Close clears _ws and gives up the shared QolUi.Modal flag only if this panel raised it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimateQOL
{
    /// <summary>
    /// The window for a ward's settings: its on/off state, area, visuals, sanctuary rules and the
    /// players permitted at it.
    /// </summary>
    internal static class WardPanel
    {
        /// <summary>
        /// The ward being shown, or null when the window is closed; every draw and tick path
        /// returns early or closes when it is null.
        /// </summary>
        private static WardState _ws;
        /// <summary>
        /// True while this panel is the one that set QolUi.Modal, so Close never clears a modal
        /// flag raised by another window, and Open may replace its own window.
        /// </summary>
        private static bool _ownsModal;

        /// <summary>
        /// Data revision last copied into _shape, _x and _z; uint.MaxValue never matches a fresh
        /// read, so the next check always counts as changed.
        /// </summary>
        private static uint _seenRev = uint.MaxValue;
        /// <summary>
        /// Cfg.Version at the last area read; -1 forces a re-read after a settings change.
        /// </summary>
        private static int _seenCfg = -1;
        /// <summary>
        /// When the last area change was sent; -10 means none is waiting for an answer.
        /// </summary>
        private static float _sentAt = -10f;
        /// <summary>
        /// Frame on which Open ran, so the key press that opened the window is not also read as a
        /// close.
        /// </summary>
        private static int _openFrame;

        private static Vector2 _scroll;
        private static string _title;
        private static string _owner;
        private static Sprite _icon;
        /// <summary>
        /// Normalized sub-rectangle of the icon's texture, computed once per Open by Uv.
        /// </summary>
        private static Rect _iconUv;
        /// <summary>
        /// 0 circle, 1 square, 2 rectangle; _x is the radius or half width and _z the half length,
        /// since AreaText prints both doubled as the full size.
        /// </summary>
        private static int _shape;
        private static float _x;
        private static float _z;
        /// <summary>
        /// Reused each draw to hold the shape indices the settings allow, so no list is allocated
        /// per frame.
        /// </summary>
        private static readonly List<int> Shapes = new List<int>(3);
        /// <summary>
        /// Player id and name pairs permitted at the ward, sorted by name and rebuilt by Tick.
        /// </summary>
        private static readonly List<KeyValuePair<long, string>> PermittedList = new List<KeyValuePair<long, string>>(16);
        /// <summary>
        /// Online players who are neither the ward's creator nor already on PermittedList.
        /// </summary>
        private static readonly List<KeyValuePair<long, string>> Addable = new List<KeyValuePair<long, string>>(16);
        /// <summary>
        /// Last list rebuild time; setting it to -10 forces a rebuild on the next Tick.
        /// </summary>
        private static float _listAt = -10f;
        /// <summary>
        /// Last time Tick sent WardSystem.Ask.
        /// </summary>
        private static float _askAt = -10f;
        /// <summary>
        /// WardSystem.OnlineVersion at the last rebuild, so a change in who is online rebuilds the
        /// lists at once.
        /// </summary>
        private static int _onlineSeen = -1;

        // the slider being dragged: 0 nothing, 1 radius (or reach, or width), 2 length; committed on release
        private static int _drag;
        /// <summary>
        /// Value under the finger while _drag is non-zero; shown instead of _x or _z until the
        /// slider is released.
        /// </summary>
        private static float _dragValue;
        private static string _message;
        /// <summary>
        /// Unscaled time after which the footer message is no longer drawn.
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
        /// Scale the styles were last built for; -1 makes the first EnsureStyles call build them.
        /// </summary>
        private static float _styleScale = -1f;
        /// <summary>
        /// Hover cache: the ward, text, expiry, on state, language and config versions it was built
        /// for.
        /// </summary>
        private static WardState _hoverFor;
        private static string _hoverText;
        private static float _hoverUntil;
        private static bool _hoverOn;
        private static int _hoverLang = -1;
        private static int _hoverCfg = -1;

        /// <summary>
        /// Keys of the small text caches below; each caption is rebuilt only when one of its inputs
        /// differs from the stored key.
        /// </summary>
        private static int _areaMin = -1;
        private static int _areaMax = -1;
        private static int _areaLang = -1;
        private static int _sanctMin = -1;
        private static int _sanctLang = -1;
        private static int _ownerLang = -1;
        private static float _sanctAt = -10f;
        private static int _areaShape = -1;
        private static int _areaNowLang = -1;
        private static float _areaX = -1f;
        private static float _areaZ = -1f;
        /// <summary>
        /// Cached "N m" strings for whole meters 0 to 1000; figures outside that range are
        /// formatted on every call.
        /// </summary>
        private static readonly string[] MeterTexts = new string[1001];
        private static int _permCount = -1;
        private static int _permLang = -1;

        internal static bool IsOpen => _ws != null;

        /// <summary>
        /// Refuses to open for a missing, dead or invalid player or ward, while the config window
        /// is up, or while a modal window this panel does not own is showing.
        /// </summary>
        internal static void Open(WardState ws)
        {
            Player me = Player.m_localPlayer;
            if (ws == null || me == null || me.IsDead() || ws.NView == null || !ws.NView.IsValid()) return;
            if (ConfigPanel.IsOpen || QolUi.Modal && !_ownsModal) return;

            // Close runs first so lists, drag state and the modal flag from a previously shown
            // ward do not carry over.
            Close();
            _ws = ws;

            Piece piece = ws.Piece;
            _title = piece != null ? GameAccess.Localize(piece.m_name) : "Ward";
            _icon = piece != null ? piece.m_icon : null;
            _iconUv = Uv(_icon);

            // The owner name is read once here; it is "?" when the ward's data has no creator
            // name.
            _owner = ws.NView.GetZDO().GetString(ZDOVars.s_creatorName, "?");
            // Reset so that the forced SyncArea below and later Tick checks compare against this
            // ward, not the previous one.
            _seenRev = uint.MaxValue;
            _seenCfg = -1;
            _drag = 0;
            _scroll = Vector2.zero;
            _listAt = -10f;
            _askAt = -10f;
            _onlineSeen = -1;
            _message = null;
            _openFrame = Time.frameCount;

            // Forced, so the area is loaded even though nothing has been seen to change yet.
            SyncArea(true);
            WardSystem.Ask(true);

            // Set after Close, which may have just cleared the flag this panel owned.
            QolUi.Modal = true;
            _ownsModal = true;
        }

        /// <summary>
        /// Harmless when already closed: the modal flag is only touched when this panel owns it.
        /// </summary>
        internal static void Close()
        {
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

        private static Rect Uv(Sprite sprite)
        {
            // the sprite may live inside an atlas; cut the wanted area out instead of assuming the whole texture
            Rect whole = new Rect(0f, 0f, 1f, 1f);
            try
            {
                Texture2D tex = sprite != null ? sprite.texture : null;
                if (tex != null && tex.width > 0 && tex.height > 0)
                {
                    // Example: a 64 by 64 rect at (128, 0) in a 512 by 256 texture gives (0.25, 0,
                    // 0.125, 0.25).
                    Rect r = sprite.textureRect;
                    whole = new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);
                }
            }
            catch
            {
                // a source-less sprite cannot be cut apart
            }
            return whole;
        }

        // Re-reads the ward's area while it is open, when its data or the settings have changed.
        private static void SyncArea(bool force)
        {
            ZDO zdo = _ws.NView.GetZDO();
            if (zdo == null) return;
            // Changed when the stored data moved on or the settings were reloaded since the last
            // read.
            bool changed = zdo.DataRevision != _seenRev || _seenCfg != Cfg.Version;
            // a request of our own that got no answer within a few seconds lets the stored value back in
            bool inFlight = _sentAt > 0f && Time.unscaledTime - _sentAt > 3f;
            if (!force && !changed && !inFlight) return;
            // While a slider is held, unforced reads are skipped and _seenRev stays old, so the
            // stored value is picked up once the slider is released.
            if (!force && _drag != 0) return;
            // Any read clears the pending request, so the three-second fallback fires at most once
            // per send.
            _sentAt = -10f;
            _seenRev = zdo.DataRevision;
            _seenCfg = Cfg.Version;
            // Fills the local shape and sizes from the ward's stored data through out parameters.
            WardSystem.Effective(zdo, out _shape, out _x, out _z);
        }

        /// <summary>
        /// Puts text in the footer for four seconds of unscaled time.
        /// </summary>
        private static void Say(string text)
        {
            _message = text;
            _messageUntil = Time.unscaledTime + 4f;
        }

        // ===== window management per frame =====

        internal static void Tick()
        {
            if (_ws == null) return;
            Player me = Player.m_localPlayer;
            // The distance is compared squared against 400, so no square root is taken.
            if (me == null || me.IsDead() || _ws == null || _ws.NView == null || !_ws.NView.IsValid() || !WardSystem.Active
                || ConfigPanel.IsOpen || (me.transform.position - _ws.Center).sqrMagnitude > 20f * 20f)
            {
                Close();
                return;
            }

            // closes with the same key that opened it, so it never strands on screen
            if (Time.frameCount != _openFrame && GUIUtility.keyboardControl == 0)
            {
                KeyCode pk = Cfg.PiecePanelKey != null ? Cfg.PiecePanelKey.Value : KeyCode.None;
                bool usePressed = false;
                // Any exception from the input lookup counts as no press.
                try { usePressed = ZInput.GetButtonDown("Use"); } catch { }
                // The close needs Use pressed while the panel key is held; a panel key of None
                // never closes the window this way.
                if (usePressed && pk != KeyCode.None && GameAccess.KeyHeld(pk))
                {
                    Close();
                    return;
                }
            }

            // Picks up a stored area that changed since the last frame, unless a slider is being
            // dragged.
            SyncArea(false);

            float now = Time.unscaledTime;
            // asks again every few seconds while the window is open
            if (now - _askAt > 5f)
            {
                _askAt = now;
                WardSystem.Ask(true);
            }
            // The lists are rebuilt at most twice a second, or at once when the online roster's
            // version changes.
            if (now - _listAt > 0.5f || _onlineSeen != WardSystem.OnlineVersion)
            {
                _listAt = now;
                _onlineSeen = WardSystem.OnlineVersion;
                PermittedList.Clear();
                PermittedList.AddRange(WardSystem.Permitted(_ws));
                // Case-insensitive ordinal order by name, so the list does not reshuffle between
                // rebuilds.
                PermittedList.Sort((a, b) => string.Compare(a.Value, b.Value, StringComparison.OrdinalIgnoreCase));
                // 0 when the ward has no piece; the creator is never offered as someone to add.
                long owner = _ws.Piece != null ? _ws.Piece.GetCreator() : 0L;
                Addable.Clear();
                // Each online player is checked against every permitted entry; matches and the
                // creator are left out of Addable.
                for (int i = 0; i < WardSystem.Online.Count; i++)
                {
                    KeyValuePair<long, string> p = WardSystem.Online[i];
                    if (p.Key == owner) continue;
                    bool listed = false;
                    for (int k = 0; k < PermittedList.Count; k++)
                    {
                        if (PermittedList[k].Key == p.Key) { listed = true; break; }
                    }
                    if (!listed) Addable.Add(p);
                }
            }
        }

        // ===== the area line =====

        private static string ShapeName(int shape)
        {
            // Any value other than 1 or 2 is named a circle.
            switch (shape)
            {
                case 2: return Translation.T("wd_shape_rect");
                case 1: return Translation.T("wd_shape_square");
                default: return Translation.T("wd_shape_circle");
            }
        }

        /// <summary>
        /// Whole meters in invariant culture; Mathf.RoundToInt sends halves to the even number, so
        /// 12.5 gives "12" and 13.5 gives "14".
        /// </summary>
        private static string M(float v)
        {
            return Mathf.RoundToInt(v).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The shared area line: the shape and its measures in meters.</summary>
        internal static string AreaText(int shape, float x, float z)
        {
            if (shape == 0) return ShapeName(0) + " · " + Translation.T("wd_area_circle", M(x), M(2f * x));
            if (shape == 1) return ShapeName(1) + " · " + Translation.T("wd_area_box", M(2f * x), M(2f * x));
            return ShapeName(2) + " · " + Translation.T("wd_area_box", M(2f * x), M(2f * z));
        }

        /// <summary>An upcoming moment read as the time it is away.</summary>
        private static string Minutes(double seconds)
        {
            if (seconds < 120d) return Translation.T("wd_t_sec", Mathf.Max(1, Mathf.CeilToInt((float)seconds)).ToString(CultureInfo.InvariantCulture));
            int m = Mathf.Max(1, Mathf.CeilToInt((float)(seconds / 60d)));
            return Translation.T("wd_t_min", m.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The sanctuary line; null when the ward never decides it.</summary>
        internal static string SanctuaryText(WardState ws, bool full)
        {
            if (!WardSystem.SanctuaryOn) return null;
            ZDO zdo = ws.NView.GetZDO();
            if (!WardSystem.IsEnabled(ws)) return Translation.T("wd_s_off");
            if (zdo.GetBool(WardSystem.SanctHash, false))
            {
                // in sanctuary, unless an attack has broken it
                if (SanctuaryBreak.Broken(ws)) return Translation.T("wd_s_broken", SanctuaryBreak.BrokenByName(ws));
                return Translation.T("wd_s_yes");
            }
            // A bit mask where 1 is the bed and 2 the bench; 3 reports both, and the default -1 is
            // not above 0, so it falls through to the wait line.
            int miss = zdo.GetInt(WardSystem.MissHash, -1);
            // Without a network instance the time is 0, so the remaining waits come out at their
            // full lengths.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
            // the next check, when one is planned
            long check = zdo.GetLong(WardSystem.NextHash, 0L);
            // The seconds until the planned check, at least 1; with no check planned the suffix
            // stays empty.
            string next = check > 0L ? Translation.T("wd_s_next", Minutes(Math.Max(1d, check - now))) : "";
            if (miss > 0)
            {
                string what = (miss & 1) != 0 && (miss & 2) != 0 ? Translation.T("wd_s_miss_both")
                    : (miss & 1) != 0 ? Translation.T("wd_s_miss_bed") : Translation.T("wd_s_miss_bench");
                // Only the full form, used by the panel, appends the next check; the hover note
                // passes false.
                return Translation.T("wd_s_missing", what) + (full && next.Length > 0 ? " " + next : "");
            }
            // the marked time and the guard, not the ward's own clock
            long since = zdo.GetLong(WardSystem.SinceHash, 0L);
            // The configured minutes clamped to 1..1440 and turned into seconds.
            double guard = Mathf.Clamp(Cfg.WardSanctuaryMinutes.Value, 1, 1440) * 60d;
            // The larger of what remains of the guard and the time to the next check: a 30 minute
            // guard marked 600 s ago leaves 1200 s, and with a check in 300 s the line reads 20
            // minutes.
            double wait = Math.Max(guard - (now - since), check - now);
            // With no marked time the whole guard is still ahead.
            if (since <= 0L) wait = guard;
            return Translation.T("wd_s_wait", Minutes(Math.Max(1d, wait))) + (full && next.Length > 0 ? " " + next : "");
        }

        /// <summary>A short note about the ward, shown when it is hovered.</summary>
        internal static string HoverText(WardState ws)
        {
            // cached for a moment, since it is read on every draw
            float now = Time.unscaledTime;
            bool on = WardSystem.IsEnabled(ws);
            if (_hoverText != null && ReferenceEquals(ws, _hoverFor) && now < _hoverUntil && on == _hoverOn
                && _hoverLang == Translation.Version && _hoverCfg == Cfg.Version) return _hoverText;
            _hoverText = MakeHoverText(ws);
            _hoverFor = ws;
            _hoverUntil = now + 0.25f;
            _hoverOn = WardSystem.IsEnabled(ws);
            _hoverLang = Translation.Version;
            _hoverCfg = Cfg.Version;
            return _hoverText;
        }

        private static string MakeHoverText(WardState ws)
        {
            // Refresh runs before the ward's Shape, X and Z properties are read for the area line.
            ws.Refresh();
            ZDO zdo = ws.NView.GetZDO();
            string title = ws.Piece != null ? GameAccess.Localize(ws.Piece.m_name) : "Ward";
            bool enabled = WardSystem.IsEnabled(ws);
            // The on or off word sits in brackets after the localized piece name; the owner falls
            // back to "?".
            string text = title + " ( " + (enabled ? Translation.T("wd_h_on") : Translation.T("wd_h_off")) + " )\n"
                + Translation.T("wd_owner", zdo.GetString(ZDOVars.s_creatorName, "?")) + "\n"
                + AreaText(ws.Shape, ws.X, ws.Z);
            string sanct = SanctuaryText(ws, false);
            if (sanct != null) text += "\n" + sanct;
            // the ward's switch is one press away for whoever may toggle it
            if (WardSystem.LocalCanToggle(ws)) text += "\n[<color=yellow><b>" + PieceConfig.UseKey() + "</b></color>] "
                + Translation.T(enabled ? "wd_h_turn_off" : "wd_h_turn_on");
            // the held panel key plus Use opens the panel
            KeyCode key = Cfg.PiecePanelKey != null ? Cfg.PiecePanelKey.Value : KeyCode.None;
            if (key != KeyCode.None) text += "\n[<color=yellow><b>" + PieceConfig.ModifierLabel(key) + " + " + PieceConfig.UseKey()
                + "</b></color>] " + Translation.T("wd_h_panel");
            return text;
        }

        // ===== drawing =====

        private static void EnsureStyles()
        {
            float scale = QolUi.Scale;
            // rebuilt when the scale changes, or the text stays the size it was when first drawn
            if (_header != null && Mathf.Abs(_styleScale - scale) < 0.01f) return;
            _styleScale = scale;
            _header = new GUIStyle(QolUi.Name) { fontSize = Mathf.RoundToInt(16f * scale) };
            _header.normal.textColor = QolUi.Gold;

            _row = new GUIStyle(QolUi.Name) { fontStyle = FontStyle.Normal, fontSize = Mathf.RoundToInt(15f * scale) };
            _value = new GUIStyle(QolUi.Name) { alignment = TextAnchor.MiddleRight, fontSize = Mathf.RoundToInt(15f * scale) };
            _value.normal.textColor = QolUi.Gold;
            _onOff = new GUIStyle(QolUi.Name) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(15f * scale) };
            _onOff.normal.textColor = Color.white;
            _bad = new GUIStyle(QolUi.Meta);
            _bad.normal.textColor = QolUi.Bad;
            _footer = new GUIStyle(QolUi.Meta) { wordWrap = false, alignment = TextAnchor.MiddleLeft };
            _shapeBtn = new GUIStyle(QolUi.Name) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(14f * scale) };
        }

        /// <summary>
        /// Height the style needs for the text wrapped at the given width, used both for layout
        /// sums and for drawing.
        /// </summary>
        private static float H(string text, GUIStyle style, float width)
        {
            return QolUi.Height(style, text, width);
        }

        private static string _areaHelp;

        /// <summary>
        /// Rebuilt only when the allowed size range or the language changes.
        /// </summary>
        private static string AreaHelp()
        {
            int min = WardSystem.MinSize;
            int max = WardSystem.MaxSize;
            if (_areaHelp == null || min != _areaMin || max != _areaMax || _areaLang != Translation.Version)
            {
                _areaMin = min;
                _areaMax = max;
                _areaLang = Translation.Version;
                _areaHelp = Translation.T("wd_p_area_help", min, max);
            }
            return _areaHelp;
        }

        private static string _sanctHelp;

        /// <summary>
        /// The minutes in the caption are clamped like the sanctuary line's guard, while the check
        /// interval is computed from the unclamped setting.
        /// </summary>
        private static string SanctHelp()
        {
            int minutes = Mathf.Clamp(Cfg.WardSanctuaryMinutes.Value, 1, 1440);
            if (_sanctHelp == null || minutes != _sanctMin || _sanctLang != Translation.Version)
            {
                _sanctMin = minutes;
                _sanctLang = Translation.Version;
                _sanctHelp = Translation.T("wd_p_sanct_help", minutes,
                    Minutes(WardSystem.CheckInterval(Cfg.WardSanctuaryMinutes.Value)));
            }
            return _sanctHelp;
        }

        private static string _sanctNow;
        private static WardState _sanctFor;

        /// <summary>
        /// Returns null whenever SanctuaryText does, which is how OnGui decides to leave the
        /// sanctuary card out.
        /// </summary>
        private static string SanctNow()
        {
            // the remaining time counts down to the second, so the caption is rebuilt a few times a second
            float now = Time.unscaledTime;
            // A stored time ahead of now also forces a rebuild, as does a switch to another ward.
            if (!ReferenceEquals(_sanctFor, _ws) || now - _sanctAt > 0.25f || now < _sanctAt)
            {
                _sanctFor = _ws;
                _sanctAt = now;
                _sanctNow = SanctuaryText(_ws, true);
            }
            return _sanctNow;
        }

        private static string _areaNow;

        /// <summary>
        /// Keyed by the exact floats, so every new drag value rebuilds it, while an idle window
        /// reuses one string.
        /// </summary>
        private static string AreaNow(int shape, float x, float z)
        {
            if (_areaNow == null || shape != _areaShape || x != _areaX || z != _areaZ || _areaNowLang != Translation.Version)
            {
                _areaShape = shape;
                _areaX = x;
                _areaZ = z;
                _areaNowLang = Translation.Version;
                _areaNow = AreaText(shape, x, z);
            }
            return _areaNow;
        }

        /// <summary>
        /// Example: 12.4 rounds to 12, and slot 12 holds "12 m" after the first call.
        /// </summary>
        private static string MetersText(float v)
        {
            // whole-meter figures are cached so the slider values are not formatted again every frame
            int i = Mathf.RoundToInt(v);
            if (i < 0 || i >= MeterTexts.Length) return M(v) + " m";
            string t = MeterTexts[i];
            if (t == null) MeterTexts[i] = t = M(v) + " m";
            return t;
        }

        private static string _permTitle;

        /// <summary>
        /// The title carries the count, so it is rebuilt when the list grows or shrinks or the
        /// language changes.
        /// </summary>
        private static string PermittedTitle()
        {
            if (_permTitle == null || _permCount != PermittedList.Count || _permLang != Translation.Version)
            {
                _permCount = PermittedList.Count;
                _permLang = Translation.Version;
                _permTitle = Translation.T("wd_p_permitted", PermittedList.Count);
            }
            return _permTitle;
        }

        private static string _ownerText;
        private static string _ownerFor;

        /// <summary>The header's owner line, which is the same string every one of the window's frames.</summary>
        private static string OwnerText()
        {
            // Compared ordinally with _owner, which only Open sets.
            if (_ownerText == null || !string.Equals(_ownerFor, _owner, StringComparison.Ordinal) || _ownerLang != Translation.Version)
            {
                _ownerFor = _owner;
                _ownerLang = Translation.Version;
                _ownerText = Translation.T("wd_owner", _owner);
            }
            return _ownerText;
        }

        /// <summary>
        /// Every card's height is measured before anything is drawn, because the window size and
        /// the scroll view's content height both depend on the full total.
        /// </summary>
        internal static void OnGui()
        {
            if (_ws == null) return;
            QolUi.Ensure();
            EnsureStyles();

            Event ev = Event.current;
            // Escape is consumed so other handlers do not also react to it, and the method returns
            // since the cards read _ws, which Close has just cleared.
            if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
            {
                ev.Use();
                Close();
                return;
            }

            // Permissions are read once per GUI event and handed to each card.
            bool canToggle = WardSystem.LocalCanToggle(_ws);
            bool canManage = WardSystem.LocalCanManage(_ws);

            float scale = QolUi.Scale;
            float pad = 18f * scale;
            float gap = 10f * scale;
            // 640 points times the scale, but never wider than the screen less 40 pixels.
            float w = Mathf.Min(640f * scale, Screen.width - 40f);
            float iw = w - pad * 2f;
            // the scrollbar steals its own width from the content, so the content is laid out for the narrower view and the card outlines stop short of the edge
            float cardW = iw - 18f * scale;
            // Text width inside a card: 14 points of padding on each side.
            float cw = cardW - 28f * scale;
            float headerH = 44f * scale;
            float footerH = 36f * scale;
            // The read-only banner takes space only when the local player may not manage the ward.
            float banner = canManage ? 0f : H(Translation.T("wd_p_readonly"), QolUi.Meta, iw) + 4f * scale;
            // At least 72 points times the scale, growing when the help text wraps in the space
            // left of the switch.
            float stateH = Mathf.Max(72f * scale, 40f * scale + H(Translation.T("wd_p_state_help"), QolUi.Meta, cw - 130f * scale));
            // one slider row, two for a rectangle
            int shapeCount = _shape == 2 ? 2 : 1;
            string areaHelp = AreaHelp();
            // Mirrors DrawArea top to bottom: title band, help, shape buttons with spacing, 40
            // points per slider row, the area line, bottom padding.
            float areaH = 14f * scale + 24f * scale + H(areaHelp, QolUi.Meta, cw) + 8f * scale + 34f * scale + 8f * scale + shapeCount * 40f * scale + 26f * scale + 10f * scale;
            // the sanctuary card is left out when the ward has no say in it
            string sanctNow = SanctNow();
            string sanctHelp = SanctHelp();
            bool plantsChoice = Cfg.WardSanctuaryNoPlantPins != null && Cfg.WardSanctuaryNoPlantPins.Value;
            string monHelp = Translation.T("wd_p_mon_help");
            string plantsHelp = Translation.T("wd_p_plants_help");
            // Mirrors DrawSanctuary's switch rows, with the plants row and its help only when that
            // option is on.
            float sanctSwitches = 8f * scale + 30f * scale + 4f * scale + H(monHelp, QolUi.Meta, cw) + 6f * scale
                + (plantsChoice ? 30f * scale + 4f * scale + H(plantsHelp, QolUi.Meta, cw) + 6f * scale : 0f);
            float sanctH = sanctNow != null ? 14f * scale + 24f * scale + H(sanctNow, _row, cw) + 6f * scale + H(sanctHelp, QolUi.Meta, cw) + 12f * scale + sanctSwitches : 0f;
            // A different caption, drawn in the warning style, when ward visuals are turned off
            // globally.
            string visualHelp = Translation.T(Cfg.WardVisible.Value ? "wd_p_visual_help" : "wd_p_visual_off");
            bool mapChoice = Cfg.WardMapAreas != null && Cfg.WardMapAreas.Value;
            // Two switch rows, or three when map areas are enabled.
            float visualH = 14f * scale + 24f * scale + H(visualHelp, QolUi.Meta, cw) + 8f * scale + (mapChoice ? 3f : 2f) * 40f * scale + 6f * scale;
            float rowH = 34f * scale;
            // At least one row, so the "none" note has room when the list is empty.
            float permH = 14f * scale + 24f * scale + Mathf.Max(1, PermittedList.Count) * rowH + 10f * scale;
            float onlineH = 14f * scale + 24f * scale + Mathf.Max(1, Addable.Count) * rowH + 10f * scale;

            // Gaps are added only between cards that are present.
            float total = stateH + gap + areaH + gap + visualH + (sanctH > 0f ? gap + sanctH : 0f) + gap + permH + gap + onlineH;
            // The fixed parts outside the scrolling area: padding, header, banner, footer and the
            // gaps around them.
            float chrome = pad + headerH + 8f * scale + banner + gap + footerH + pad;
            // Capped at 90% of the screen height less the chrome; on a 1080 pixel screen with 150
            // of chrome, content taller than 822 scrolls.
            float viewportH = Mathf.Min(total, Screen.height * 0.9f - chrome);
            float h = chrome + viewportH;

            Rect rect = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            QolUi.Window(rect);

            float x = rect.x + pad;
            float y = rect.y + pad;

            // Drawn only on Repaint, with the atlas sub-rectangle from Uv so only this piece's
            // icon shows.
            if (_icon != null && _icon.texture != null && ev.type == EventType.Repaint)
                GUI.DrawTextureWithTexCoords(new Rect(x, y + 2f * scale, 40f * scale, 40f * scale), _icon.texture, _iconUv, true);
            float closeW = 30f * scale;
            QolUi.Label(new Rect(x + 50f * scale, y, iw - 58f * scale - closeW, headerH * 0.6f), _title, QolUi.Title);
            QolUi.Label(new Rect(x + 50f * scale, y + headerH * 0.58f, iw - 58f * scale - closeW, headerH * 0.42f),
                OwnerText(), QolUi.Meta);
            // Returns at once because the cards below read _ws, which Close has cleared.
            if (QolUi.Button(new Rect(x + iw - closeW, y + 4f * scale, closeW, closeW), "×", 0, true)) { Close(); return; }
            y += headerH + 8f * scale;

            if (banner > 0f)
            {
                QolUi.Label(new Rect(x, y, iw, banner), Translation.T("wd_p_readonly"), _bad);
                y += banner;
            }
            y += gap;

            // everything scrolls inside one view, so the dialog stays on screen
            Rect viewport = new Rect(x, y, iw, viewportH);
            // The half-point margin keeps rounding from adding a scrollbar when the content fits
            // exactly.
            bool scroll = total > viewportH + 0.5f;
            float cx = scroll ? cardW : iw;
            // Inside the scroll view or group, coordinates restart at 0,0, so the cards are laid
            // out from a y of 0.
            if (scroll) _scroll = GUI.BeginScrollView(viewport, _scroll, new Rect(0f, 0f, cx, total), false, true, GUIStyle.none, GUI.skin.verticalScrollbar);
            else GUI.BeginGroup(viewport);

            float cy = 0f;
            DrawState(new Rect(0f, cy, cx, stateH), canToggle);
            cy += stateH + gap;
            DrawArea(new Rect(0f, cy, cx, areaH), canManage, areaHelp);
            cy += areaH + gap;
            DrawVisual(new Rect(0f, cy, cx, visualH), canManage, visualHelp, mapChoice);
            cy += visualH;
            if (sanctH > 0f)
            {
                cy += gap;
                DrawSanctuary(new Rect(0f, cy, cx, sanctH), sanctNow, sanctHelp, canManage, monHelp, plantsHelp, plantsChoice);
                cy += sanctH;
            }
            cy += gap;
            DrawPermitted(new Rect(0f, cy, cx, permH), rowH, canManage);
            cy += permH + gap;
            DrawOnline(new Rect(0f, cy, cx, onlineH), rowH, canManage);

            // Ends whichever of the two was begun above, keeping GUI clipping balanced.
            if (scroll) GUI.EndScrollView();
            else GUI.EndGroup();

            y += viewportH + gap;

            // the way back out, and what the last press did
            float footerCloseW = 110f * scale;
            // The last action's message stays until its four seconds run out.
            if (_message != null && Time.unscaledTime < _messageUntil)
                QolUi.Label(new Rect(x, y, iw - footerCloseW - 10f * scale, footerH), _message, _footer);
            if (QolUi.Button(new Rect(x + iw - footerCloseW, y, footerCloseW, footerH), Translation.T("close"), 1, true)) { Close(); return; }
        }

        /// <summary>
        /// Draws the card background and its gold title; callers start their content 38 points
        /// times the scale below the top.
        /// </summary>
        private static void Card(Rect r, string title)
        {
            float scale = QolUi.Scale;
            QolUi.Card(r);
            QolUi.Label(new Rect(r.x + 14f * scale, r.y + 12f * scale, r.width - 28f * scale, 24f * scale), title, _header);
        }

        /// <summary>
        /// A state card with its own layout: label and help on the left, a coloured switch on the
        /// right.
        /// </summary>
        private static void DrawState(Rect r, bool canToggle)
        {
            float scale = QolUi.Scale;
            QolUi.Card(r);
            bool on = WardSystem.IsEnabled(_ws);
            // marks the state on the card itself, alongside the filled switch
            if (on) QolUi.Fill(new Rect(r.x, r.y, 4f * scale, r.height), QolUi.Gold);
            float toggleW = 110f * scale;
            float toggleH = 32f * scale;
            QolUi.Label(new Rect(r.x + 14f * scale, r.y + 10f * scale, r.width - toggleW - 40f * scale, 24f * scale),
                Translation.T("wd_p_state"), QolUi.Name);
            QolUi.Label(new Rect(r.x + 14f * scale, r.y + 36f * scale, r.width - toggleW - 40f * scale, r.height - 40f * scale),
                Translation.T("wd_p_state_help"), QolUi.Meta);

            Rect t = new Rect(r.xMax - 14f * scale - toggleW, r.y + (r.height - toggleH) * 0.5f, toggleW, toggleH);
            // Green when on and red when off, brightened by 20% under the mouse when usable, and
            // at half opacity when the player may not toggle.
            Color c = on ? new Color(0.26f, 0.52f, 0.2f, 1f) : new Color(0.55f, 0.2f, 0.16f, 1f);
            if (canToggle && t.Contains(Event.current.mousePosition)) c = new Color(c.r * 1.2f, c.g * 1.2f, c.b * 1.2f, 1f);
            if (!canToggle) c.a = 0.5f;
            QolUi.Fill(t, c);
            QolUi.Frame(t, 1f);
            QolUi.Label(t, on ? Translation.T("on") : Translation.T("off"), _onOff);
            bool prev = GUI.enabled;
            // Restored right after, so disabling this button does not disable the controls drawn
            // later.
            GUI.enabled = prev && canToggle;
            // an invisible button over the drawn switch
            if (GUI.Button(t, GUIContent.none, GUIStyle.none) && canToggle) WardSystem.Send(_ws, WardSystem.OpToggle, null);
            GUI.enabled = prev;
        }

        /// <summary>
        /// Shape buttons, one or two size sliders and the resulting area line, all working on the
        /// local _shape, _x and _z.
        /// </summary>
        private static void DrawArea(Rect r, bool canManage, string help)
        {
            float scale = QolUi.Scale;
            Card(r, Translation.T("wd_p_area"));
            float x = r.x + 14f * scale;
            float cw = r.width - 28f * scale;
            float y = r.y + 38f * scale;

            float helpH = H(help, QolUi.Meta, cw);
            QolUi.Label(new Rect(x, y, cw, helpH), help, QolUi.Meta);
            y += helpH + 8f * scale;

            List<int> shapes = Shapes;
            shapes.Clear();
            // Only shapes the settings allow get a button; with none allowed a circle button is
            // shown so the row is never empty.
            for (int i = 0; i < 3; i++) if (WardSystem.ShapeAllowed(i)) shapes.Add(i);
            if (shapes.Count == 0) shapes.Add(0);
            float gap = 6f * scale;
            // Buttons share the width evenly: 500 points with three shapes and 6-point gaps gives
            // about 162.7 each.
            float bw = (cw - gap * (shapes.Count - 1)) / shapes.Count;
            for (int i = 0; i < shapes.Count; i++)
            {
                int index = shapes[i];
                Rect b = new Rect(x + i * (bw + gap), y, bw, 30f * scale);
                bool chosen = index == _shape;
                // Picking is possible only for a manager and only when there is more than one
                // shape.
                bool choice = canManage && shapes.Count > 1;
                // The chosen button stays drawn active even when no choice is possible; a press
                // acts only on an unchosen shape.
                if (QolUi.Button(b, ShapeName(index), chosen ? 1 : 0, chosen || choice) && !chosen && choice)
                {
                    int previous = _shape;
                    float previousZ = _z;
                    _shape = index;
                    // only a rectangle keeps a length of its own; the other shapes use the radius for both
                    if (index != 2) _z = _x;
                    // reverted when the change is refused, so the buttons never show a change that did not happen
                    if (!Commit()) { _shape = previous; _z = previousZ; }
                }
            }
            y += 34f * scale + 8f * scale;

            // The first slider is the radius for a circle, the reach for a square and the width
            // for a rectangle.
            string radiusLabel = Translation.T(_shape == 0 ? "wd_p_radius" : _shape == 1 ? "wd_p_reach" : "wd_p_width");
            y = SliderRow(x, y, cw, radiusLabel, 1, canManage);
            // Only a rectangle gets a second slider, for its length.
            if (_shape == 2) y = SliderRow(x, y, cw, Translation.T("wd_p_length"), 2, canManage);

            // the dragged figure is what the line shows until it is committed
            float px = _drag == 1 ? _dragValue : _x;
            // Shapes other than the rectangle show the first size for both measures.
            float pz = _shape == 2 ? (_drag == 2 ? _dragValue : _z) : px;
            QolUi.Label(new Rect(x, y + 2f * scale, cw, 22f * scale), AreaNow(_shape, px, pz), _row);
        }

        /// <summary>
        /// Row 1 edits _x and row 2 edits _z; it returns the y for the next row, 40 points times
        /// the scale lower.
        /// </summary>
        private static float SliderRow(float x, float y, float iw, string label, int which, bool canManage)
        {
            float scale = QolUi.Scale;
            // The label takes 170 points times the scale or 30% of the row, whichever is less; at
            // scale 1 with a 500 point row that is 150, leaving the slider 264.
            float labelW = Mathf.Min(170f * scale, iw * 0.3f);
            float valueW = 70f * scale;
            float v = which == 1 ? _x : _z;
            float shown = _drag == which ? _dragValue : v;
            QolUi.Label(new Rect(x, y, labelW, 32f * scale), label, _row);
            Rect s = new Rect(x + labelW + 8f * scale, y + 2f * scale, iw - labelW - valueW - 16f * scale, 28f * scale);
            bool released;
            bool prev = GUI.enabled;
            // Disabled for players who may not manage the ward, and when the size range is empty.
            GUI.enabled = prev && canManage && WardSystem.MaxSize > WardSystem.MinSize;
            // Rounded to whole meters; released reports that the bar was just let go.
            float nv = Mathf.Round(PiecePanel.Slider(s, shown, WardSystem.MinSize, WardSystem.MaxSize, out released));
            GUI.enabled = prev;
            // The figure follows the drag and is only stored once the bar is let go of.
            if (!Mathf.Approximately(nv, shown) | released)
            {
                // Setting _drag makes SyncArea skip stored updates and the area line show
                // _dragValue.
                _drag = which;
                _dragValue = Mathf.Clamp(nv, WardSystem.MinSize, WardSystem.MaxSize);
                if (released)
                {
                    // The sizes before this change, kept so a refused commit can restore them.
                    float px = _x, pz = _z;
                    if (which == 1)
                    {
                        _x = _dragValue;
                        // Shapes other than the rectangle keep the second size equal to the first.
                        if (_shape != 2) _z = _x;
                    }
                    else _z = _dragValue;
                    // Cleared before Commit, so stored updates can reach the local sizes again.
                    _drag = 0;
                    // reverted when the change is refused, so the figure never keeps a number that was not stored
                    if (!Commit()) { _x = px; _z = pz; }
                }
            }
            QolUi.Label(new Rect(s.xMax + 8f * scale, y, valueW, 32f * scale), MetersText(shown), _value);
            return y + 40f * scale;
        }

        // ===== storing the area =====

        /// <summary>
        /// Sends the whole area when it stays apart from the other wards; returns false when it would overlap one.
        /// </summary>
        private static bool Commit()
        {
            long owner = _ws.Piece != null ? _ws.Piece.GetCreator() : 0L;
            // Shapes other than the rectangle use the first size for both measures.
            float z = _shape == 2 ? _z : _x;
            // checked locally against the other wards before anything is sent
            if (WardSystem.OverlapsOther(_ws.Center, _ws.transform.eulerAngles.y, _shape, _x, z, owner, _ws) != null)
            {
                Say(Translation.T("wd_overlap"));
                return false;
            }
            // Copied into locals so the package writes this moment's shape and sizes, in the order
            // shape, width, length.
            int sh = _shape;
            float sx = _x;
            WardSystem.Send(_ws, WardSystem.OpArea, pkg => { pkg.Write(sh); pkg.Write(sx); pkg.Write(z); });
            // Starts the three-second window after which SyncArea lets the stored area back in if
            // no answer changes the data.
            _sentAt = Time.unscaledTime;
            return true;
        }

        private static void DrawVisual(Rect r, bool canManage, string help, bool mapChoice)
        {
            float scale = QolUi.Scale;
            Card(r, Translation.T("wd_p_visual"));
            float x = r.x + 14f * scale;
            float cw = r.width - 28f * scale;
            float y = r.y + 38f * scale;

            float helpH = H(help, QolUi.Meta, cw);
            // switching the overlay off is not the same statement as keeping it always on
            QolUi.Label(new Rect(x, y, cw, helpH), help, Cfg.WardVisible.Value ? QolUi.Meta : _bad);
            y += helpH + 8f * scale;

            // Refresh runs before the always-on line and dome flags are read.
            _ws.Refresh();
            bool line = _ws.LineAlways;
            bool dome = _ws.DomeAlways;
            // The line and dome switches need both the manage right and ward visuals turned on
            // globally.
            bool allowed = canManage && Cfg.WardVisible.Value;
            // Both flags are always sent together, with only the pressed one flipped.
            if (SwitchRow(x, y, cw, Translation.T("wd_p_line"), line, allowed)) SendVisual(!line, dome);
            y += 40f * scale;
            if (SwitchRow(x, y, cw, Translation.T("wd_p_dome"), dome, allowed)) SendVisual(line, !dome);
            if (!mapChoice) return;

            y += 40f * scale;
            // The map flag is read straight from the ward's data, and its switch does not depend
            // on the global visual setting.
            bool onMap = _ws.NView.GetZDO().GetBool(WardMap.MapHash, false);
            if (SwitchRow(x, y, cw, Translation.T("wd_p_map"), onMap, canManage))
            {
                WardSystem.Send(_ws, WardSystem.OpMap, pkg => pkg.Write(!onMap));
                // WardMap.Soon runs right after the request goes out.
                WardMap.Soon();
            }
        }

        /// <summary>
        /// Draws a label and a coloured on or off switch with an invisible button over it; returns
        /// true only when the switch was pressed and is usable.
        /// </summary>
        private static bool SwitchRow(float x, float y, float iw, string label, bool on, bool enabled)
        {
            float scale = QolUi.Scale;
            float valueW = 90f * scale;
            float h = 30f * scale;
            QolUi.Label(new Rect(x, y, iw - valueW - 10f * scale, h), label, _row);
            Rect sw = new Rect(x + iw - valueW, y, valueW, h);
            Color c = on ? new Color(0.26f, 0.52f, 0.2f, 1f) : new Color(0.55f, 0.2f, 0.16f, 1f);
            if (enabled && sw.Contains(Event.current.mousePosition)) c = new Color(c.r * 1.2f, c.g * 1.2f, c.b * 1.2f, 1f);
            if (!enabled) c.a = 0.5f;
            QolUi.Fill(sw, c);
            QolUi.Frame(sw, 1f);
            QolUi.Label(sw, on ? Translation.T("on") : Translation.T("off"), _onOff);

            bool prev = GUI.enabled;
            GUI.enabled = prev && enabled;
            bool pressed = GUI.Button(sw, GUIContent.none, GUIStyle.none);
            GUI.enabled = prev;
            return pressed && enabled;
        }

        /// <summary>
        /// Writes the line flag, then the dome flag.
        /// </summary>
        private static void SendVisual(bool line, bool dome)
        {
            WardSystem.Send(_ws, WardSystem.OpVisual, pkg => { pkg.Write(line); pkg.Write(dome); });
        }

        private static void DrawSanctuary(Rect r, string state, string help, bool canManage, string monHelp, string plantsHelp, bool plantsChoice)
        {
            float scale = QolUi.Scale;
            Card(r, Translation.T("wd_p_sanct"));
            float x = r.x + 14f * scale;
            float cw = r.width - 28f * scale;
            float y = r.y + 38f * scale;

            float stateH = H(state, _row, cw);
            QolUi.Label(new Rect(x, y, cw, stateH), state, _row);
            y += stateH + 6f * scale;
            float helpH = H(help, QolUi.Meta, cw);
            QolUi.Label(new Rect(x, y, cw, helpH), help, QolUi.Meta);
            y += helpH + 8f * scale;

            ZDO zdo = _ws.NView.GetZDO();
            // The monsters switch reads on when this stored flag is false, so it shows the inverse
            // of the stored value.
            bool monstersIn = zdo.GetBool(WardSystem.MonstersHash, false);
            bool noPlants = zdo.GetBool(WardSystem.NoPlantsHash, false);

            // Both sanctuary flags are sent together, with only the monsters one flipped.
            if (SwitchRow(x, y, cw, Translation.T("wd_p_mon"), !monstersIn, canManage)) SendSanct(!monstersIn, noPlants);
            y += 30f * scale + 4f * scale;
            float monHelpH = H(monHelp, QolUi.Meta, cw);
            QolUi.Label(new Rect(x, y, cw, monHelpH), monHelp, QolUi.Meta);
            y += monHelpH + 6f * scale;

            // The plants row appears only when that option is enabled in the settings, matching
            // the height OnGui reserved.
            if (!plantsChoice) return;
            if (SwitchRow(x, y, cw, Translation.T("wd_p_plants"), noPlants, canManage)) SendSanct(monstersIn, !noPlants);
            y += 30f * scale + 4f * scale;
            float plantsHelpH = H(plantsHelp, QolUi.Meta, cw);
            QolUi.Label(new Rect(x, y, cw, plantsHelpH), plantsHelp, QolUi.Meta);
        }

        /// <summary>
        /// Writes the monsters flag, then the plants flag.
        /// </summary>
        private static void SendSanct(bool monstersIn, bool noPlants)
        {
            WardSystem.Send(_ws, WardSystem.OpSanct, pkg => { pkg.Write(monstersIn); pkg.Write(noPlants); });
        }

        // ---- the permitted list and who may be added ----

        private static void DrawPermitted(Rect r, float rowH, bool canManage)
        {
            float scale = QolUi.Scale;
            Card(r, PermittedTitle());
            float x = r.x + 14f * scale;
            float cw = r.width - 28f * scale;
            float ry = r.y + 38f * scale;

            if (PermittedList.Count == 0)
            {
                QolUi.Label(new Rect(x, ry, cw, rowH), Translation.T("wd_p_permitted_none"), QolUi.Meta);
                return;
            }
            float remW = 110f * scale;
            for (int i = 0; i < PermittedList.Count; i++)
            {
                KeyValuePair<long, string> p = PermittedList[i];
                Rect rr = new Rect(x, ry + i * rowH, cw, rowH);
                QolUi.Label(new Rect(rr.x, rr.y, cw - remW - 10f * scale, rowH), p.Value, _row);
                if (canManage && QolUi.Button(new Rect(rr.xMax - remW, rr.y + 3f * scale, remW, rowH - 6f * scale), Translation.T("wd_p_remove"), 0, true))
                {
                    // The id is copied into a local so the package captures this row's player.
                    long id = p.Key;
                    // A removal sends false, the player id and an empty name.
                    WardSystem.Send(_ws, WardSystem.OpPermit, pkg => { pkg.Write(false); pkg.Write(id); pkg.Write(""); });
                    Say(Translation.T("wd_p_removed", p.Value));
                    // Forces the next Tick to rebuild both lists instead of waiting up to half a
                    // second.
                    _listAt = -10f;
                }
            }
        }

        /// <summary>
        /// Lists online players who may be added, each with an add button for managers, or a note
        /// when there are none.
        /// </summary>
        private static void DrawOnline(Rect r, float rowH, bool canManage)
        {
            float scale = QolUi.Scale;
            Card(r, Translation.T("wd_p_online"));
            float x = r.x + 14f * scale;
            float cw = r.width - 28f * scale;
            float ry = r.y + 38f * scale;

            if (Addable.Count == 0)
            {
                QolUi.Label(new Rect(x, ry, cw, rowH), Translation.T("wd_p_online_none"), QolUi.Meta);
                return;
            }
            float addW = 110f * scale;
            for (int i = 0; i < Addable.Count; i++)
            {
                KeyValuePair<long, string> p = Addable[i];
                Rect rr = new Rect(x, ry + i * rowH, cw, rowH);
                QolUi.Label(new Rect(rr.x, rr.y, cw - addW - 10f * scale, rowH), p.Value, _row);
                if (canManage && QolUi.Button(new Rect(rr.xMax - addW, rr.y + 3f * scale, addW, rowH - 6f * scale), Translation.T("wd_p_add"), 1, true))
                {
                    long id = p.Key;
                    string name = p.Value;
                    // An addition sends true, the player id and the name as shown in the list.
                    WardSystem.Send(_ws, WardSystem.OpPermit, pkg => { pkg.Write(true); pkg.Write(id); pkg.Write(name); });
                    Say(Translation.T("wd_p_added", name));
                    // Forces a rebuild on the next Tick, so the player moves between the two lists
                    // once the permitted set reflects the change.
                    _listAt = -10f;
                }
            }
        }
    }
}
