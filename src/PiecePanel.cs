/*
 * Runs an in-game IMGUI panel for one smelting station or player-built device, where the player
 * can switch off accepted inputs and cap finished products. Find picks the candidate component,
 * and Open snapshots it into shared static state: the network view, the item entry lists and a
 * working settings copy. Each frame, Tick checks the panel is still valid, adopts settings changed
 * over the network and recounts nearby stored output once a second. OnGui lays out and draws the
 * window. Clicks and slider releases edit the working copy and push it through Commit. Open must
 * run before Tick or OnGui do anything, and Close resets everything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace UltimateQOL
{
    // Per-structure panel, opened with the use key while aiming at a station / device piece.
    //  * possible inputs (ore, food, fuel, ammo) can be switched off one by one;
    //  * finished products can be capped per item type (0 = no limit, 1..1000 = the cap,
    //    shown next to how many are in the chests around the piece).
    // Settings are stored on the piece and synced.
    internal static class PiecePanel
    {
        // One sortable item row: either a possible input to disable or a capped output.
        private sealed class Entry
        {
            /// <summary>
            /// Item prefab name. It is the key for the disabled set and the caps in the settings,
            /// and Add uses it to skip duplicates.
            /// </summary>
            internal string Prefab;
            internal string Shared;   // shared name counted when querying what is around here
            internal string Name;
            internal Sprite Icon;
            internal Rect Uv;
            internal string Meta;     // cached subtitle, rebuilt when the count or language changes
            /// <summary>
            /// -1 means the output has not been counted yet, and the subtitle stays empty while
            /// Count is negative. Meta starts null, so the first draw builds the subtitle whatever
            /// MetaCount and MetaLang hold.
            /// </summary>
            internal int Count = -1;
            internal int MetaCount = -2;
            internal int MetaLang = -1;
        }

        /// <summary>
        /// A non-null view is the sole open flag (see IsOpen), and Close clears it first of all.
        /// </summary>
        private static ZNetView _nv;
        private static Component _target;
        private static StationState _station;
        private static DeviceState _device;
        private static string _title;
        private static Sprite _icon;
        private static Rect _iconUv;
        private static string _inputHeader;
        private static float _range;

        private static PieceSettings _cfg;      // working copy, committed (networked) on changes
        /// <summary>
        /// _seenRaw is the last raw settings string read from the view. _sentRaw is the last one
        /// this client wrote or adopted. _sentAt is when Commit last wrote, which drives the 3
        /// second fallback in Tick.
        /// </summary>
        private static string _seenRaw;
        private static string _sentRaw;
        private static float _sentAt;
        private static bool _readOnly;          // synced setting: members cannot change it
        /// <summary>
        /// True only while this panel set QolUi.Modal, so Close never clears a modal flag another
        /// UI owns.
        /// </summary>
        private static bool _ownsModal;
        /// <summary>
        /// Frame of Open, so the same use-key press that opened the panel is not read as a close on
        /// that frame.
        /// </summary>
        private static int _openFrame;

        private static readonly List<Entry> Inputs = new List<Entry>(16);
        private static readonly List<Entry> Outputs = new List<Entry>(16);
        /// <summary>
        /// Reused container list for the range query, emptied in a finally block after each count.
        /// </summary>
        private static readonly List<Container> Buffer = new List<Container>(32);
        private static float _countAt;
        private static Vector2 _scroll;
        private static Entry _drag;             // slider being dragged, committed on release
        private static int _dragValue;
        /// <summary>
        /// Status read from the view each Tick and shown in the footer, unless the piece is
        /// switched off.
        /// </summary>
        private static int _status;             // 0 free / 1 some capped full / 2 all capped full

        private static readonly Color TileFill = new Color(0.060f, 0.040f, 0.020f, 0.50f);
        private static readonly Color TileHover = new Color(1.000f, 0.780f, 0.350f, 0.14f);
        private static GUIStyle _tileName, _rowName, _rowMeta, _value, _onOff, _header, _bad, _footer, _state;
        /// <summary>
        /// -1 cannot match any real scale, so EnsureStyles builds the styles on first use.
        /// </summary>
        private static float _styleScale = -1f;

        internal static bool IsOpen { get { return _nv != null; } }

        // Candidate for the panel: the smelting station under the object, else a player-built device.
        internal static bool Find(GameObject go, out StationState station, out DeviceState device)
        {
            // Both outputs are cleared first, so a false result always leaves them null.
            station = null; device = null;
            if (go == null) return false;
            StationState st = go.GetComponentInParent<StationState>();
            // A station is tested first, so when both components sit in the parent chain the
            // station wins. It also needs its definition enabled and a valid network view.
            if (st != null && st.Station != null && st.Def.Enabled.Value && st.NView != null && st.NView.IsValid())
            {
                station = st;
                return true;
            }
            DeviceState ds = go.GetComponentInParent<DeviceState>();
            // A device additionally needs a Piece that the player placed.
            if (ds != null && ds.Target != null && ds.Def.Enabled.Value && ds.NView != null
                && ds.NView.IsValid() && ds.Piece != null && ds.Piece.IsPlacedByPlayer())
            {
                device = ds;
                return true;
            }
            return false;
        }

        internal static void Open(StationState station, DeviceState device)
        {
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) return;
            // Opening is refused while the config panel is open or another UI holds the modal
            // flag. A modal this panel owns does not block, which lets it reopen on a new target.
            if (ConfigPanel.IsOpen || (QolUi.Modal && !_ownsModal)) return;

            Component target = station != null ? (Component)station.Station
                : device != null ? (Component)device.Target : null;
            ZNetView nv = station != null ? station.NView : (device != null ? device.NView : null);
            if (target == null || nv == null || !nv.IsValid()) return;
            // Lets the panel open only if the private-area access check passes at the target's
            // position.
            if (!PrivateArea.CheckAccess(target.transform.position, 0f, true, false)) return;

            // Close releases the previous target and modal flag before the new state is filled in.
            // Modal is taken again at the end.
            Close();
            _nv = nv;
            _target = target;
            _station = station;
            _device = device;
            Inputs.Clear();
            Outputs.Clear();
            // Default header key. DescribeDevice replaces it for shields and ballistas.
            _inputHeader = "pp_inputs";

            Piece piece = target.GetComponentInParent<Piece>();
            _title = piece != null ? GameAccess.Localize(piece.m_name) : target.name;
            _icon = piece != null ? piece.m_icon : null;
            // UvOf handles a null icon by returning the full 0..1 rectangle.
            _iconUv = UvOf(_icon);
            if (station != null) DescribeStation(station);
            else DescribeDevice(device);
            // Search radius for counting stored outputs in Tick, taken from the station or device
            // definition.
            _range = station != null ? station.Def.Range.Value : device.Def.Range.Value;

            _seenRaw = PieceConfig.RawOf(nv);
            // Starting _sentRaw equal to _seenRaw means Tick treats the current network value as
            // already adopted, so nothing is reparsed on the first frame.
            _sentRaw = _seenRaw;
            _cfg = PieceSettings.Parse(_seenRaw).Clone();
            // Read-only applies only when the admin-only option exists and is on, and the local
            // client cannot edit synced config. A null option means editable.
            _readOnly = Cfg.PiecePanelAdminOnly != null && Cfg.PiecePanelAdminOnly.Value && !ConfigSync.LocalCanEdit;

            _openFrame = Time.frameCount;
            // -10 makes the first Tick count the chests at once instead of waiting a second.
            _countAt = -10f;
            _scroll = Vector2.zero;
            _drag = null;
            _status = PieceConfig.StatusOf(nv);

            QolUi.Modal = true;
            _ownsModal = true;
        }

        internal static void Close()
        {
            _nv = null;
            _target = null;
            _station = null;
            _device = null;
            _drag = null;
            Inputs.Clear();
            Outputs.Clear();
            Buffer.Clear();
            // The modal flag is cleared only if this panel set it.
            if (_ownsModal) { QolUi.Modal = false; _ownsModal = false; }
        }

        private static void Add(List<Entry> list, ItemDrop item)
        {
            if (item == null) return;
            // Entries are keyed by the game object name, so two conversions sharing an item
            // produce one tile or row.
            string prefab = item.gameObject.name;
            for (int i = 0; i < list.Count; i++) if (list[i].Prefab == prefab) return; // same item twice
            Sprite icon = null;
            // An icon lookup that throws leaves the icon null. DrawIcon then skips it, and only
            // the name shows.
            try { icon = item.m_itemData.GetIcon(); } catch { }
            list.Add(new Entry
            {
                Prefab = prefab,
                Shared = item.m_itemData.m_shared.m_name,
                Name = GameAccess.Localize(item.m_itemData.m_shared.m_name),
                Icon = icon,
                Uv = UvOf(icon)
            });
        }

        private static void DescribeStation(StationState st)
        {
            Smelter sm = st.Station;
            if (sm.m_conversion == null) return;
            for (int i = 0; i < sm.m_conversion.Count; i++)
            {
                Smelter.ItemConversion c = sm.m_conversion[i];
                if (c == null || c.m_from == null) continue;
                Add(Inputs, c.m_from);
                // m_to may be null here. Add returns early on a null item, so no output row is
                // made.
                if (st.VanillaMaxOre > 0) Add(Outputs, c.m_to); // capping an always-smelts output is pointless
            }
        }

        private static void DescribeDevice(DeviceState st)
        {
            // The casts rely on Target being the component type that matches Def.Kind.
            switch (st.Def.Kind)
            {
                case DeviceKind.Cooking:
                {
                    CookingStation cs = (CookingStation)st.Target;
                    if (cs.m_conversion != null) foreach (CookingStation.ItemConversion c in cs.m_conversion)
                    {
                        if (c == null || c.m_from == null) continue;
                        Add(Inputs, c.m_from);
                        Add(Outputs, c.m_to);
                    }
                    break;
                }
                case DeviceKind.Fermenter:
                {
                    Fermenter f = (Fermenter)st.Target;
                    if (f.m_conversion != null) foreach (Fermenter.ItemConversion c in f.m_conversion)
                    {
                        if (c == null || c.m_from == null) continue;
                        Add(Inputs, c.m_from);
                        Add(Outputs, c.m_to);
                    }
                    break;
                }
                case DeviceKind.Beehive:
                    // Beehives and sap collectors have no inputs, only one capped product each.
                    Add(Outputs, ((Beehive)st.Target).m_honeyItem);
                    break;
                case DeviceKind.SapCollector:
                    Add(Outputs, ((SapCollector)st.Target).m_spawnItem);
                    break;
                case DeviceKind.Shield:
                {
                    ShieldGenerator sg = (ShieldGenerator)st.Target;
                    // Fuels are collected first. The list is dropped afterwards if fewer than two
                    // distinct ones remain.
                    if (sg.m_fuelItems != null) foreach (ItemDrop it in sg.m_fuelItems) Add(Inputs, it);
                    _inputHeader = "pp_fuels";
                    if (Inputs.Count < 2) Inputs.Clear(); // a single-fuel shield has nothing to switch off
                    break;
                }
                case DeviceKind.Ballista:
                {
                    Turret t = (Turret)st.Target;
                    if (t.m_allowedAmmo != null) foreach (Turret.AmmoType a in t.m_allowedAmmo) Add(Inputs, a.m_ammo);
                    _inputHeader = "pp_ammo";
                    if (Inputs.Count < 2) Inputs.Clear(); // single ammo: nothing to choose between
                    break;
                }
            }
        }

        private static Rect UvOf(Sprite sprite)
        {
            // Fallback is the whole texture, used for a null sprite, a zero-sized texture or any
            // exception.
            Rect uv = new Rect(0f, 0f, 1f, 1f);
            try
            {
                Texture2D tex = sprite != null ? sprite.texture : null;
                if (tex != null && tex.width > 0 && tex.height > 0)
                {
                    Rect tr = sprite.textureRect;
                    // Converts the pixel rectangle into normalized texture coordinates. For
                    // example, a 64x64 sprite at (128,0) in a 512x256 atlas gives (0.25, 0, 0.125,
                    // 0.25).
                    uv = new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height);
                }
            }
            catch { }
            return uv;
        }

        private static bool StillValid()
        {
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || _target == null || _nv == null || !_nv.IsValid()) return false;
            if (ConfigPanel.IsOpen) return false;
            if (_station != null && !_station.Def.Enabled.Value) return false;
            if (_device != null && !_device.Def.Enabled.Value) return false;
            // Squared distance is compared against 225, so the panel closes once the player is 15
            // units or more from the target. At 14 units the value is 196 and the panel stays
            // open.
            return (p.transform.position - _target.transform.position).sqrMagnitude < 15f * 15f;
        }

        internal static void Tick()
        {
            // Does nothing while the panel is closed.
            if (_nv == null) return;
            if (!StillValid()) { Close(); return; }

            // The same key that opened the panel closes it, as in the other pickers.
            if (Time.frameCount != _openFrame && GUIUtility.keyboardControl == 0)
            {
                KeyCode key = Cfg.PiecePanelKey != null ? Cfg.PiecePanelKey.Value : KeyCode.None;
                bool use = false;
                try { use = ZInput.GetButtonDown("Use"); } catch { }
                // Closing needs a Use press while the configured key is held. With no key
                // configured this path never closes the panel.
                if (use && key != KeyCode.None && GameAccess.KeyHeld(key)) { Close(); return; }
            }

            // Adopt synced changes; while dragging a cap slider the caps stay local (committed on release).
            string raw = PieceConfig.RawOf(_nv);
            float now = Time.unscaledTime;
            // A changed string that matches _sentRaw is the echo of our own write, and _cfg is
            // kept. A foreign string is adopted only when no slider is held. If one is held, only
            // _seenRaw moves on.
            if (!string.Equals(raw, _seenRaw, StringComparison.Ordinal))
            {
                _seenRaw = raw;
                if (!string.Equals(raw, _sentRaw, StringComparison.Ordinal) && _drag == null)
                {
                    _cfg = PieceSettings.Parse(raw).Clone();
                    _sentRaw = raw;
                }
            }
            else if (!string.Equals(raw, _sentRaw, StringComparison.Ordinal) && now - _sentAt > 3f && _drag == null)
            {
                _cfg = PieceSettings.Parse(raw).Clone(); // own write stuck around with no echo
                _sentRaw = raw;
            }

            _status = PieceConfig.StatusOf(_nv);

            // What is around here to hold its output right now. Once a second.
            if (now - _countAt >= 1f && Outputs.Count > 0)
            {
                _countAt = now;
                try
                {
                    ContainerRegistry.Query(_target.transform.position, _range, true, 0L, Buffer);
                    // Counts are matched by the item's shared name across every container the
                    // query returned.
                    for (int i = 0; i < Outputs.Count; i++) Outputs[i].Count = PieceConfig.Count(Buffer, Outputs[i].Shared);
                }
                finally { Buffer.Clear(); }
            }
        }

        private static void Commit()
        {
            // Read-only clients and a closed panel never send.
            if (_readOnly || _nv == null || _cfg == null) return;
            // The serialized string is recorded before sending, so Tick can recognize the echo as
            // this client's own.
            _sentRaw = _cfg.Serialize();
            _sentAt = Time.unscaledTime;
            PieceConfig.Send(_nv, _cfg);
        }

        private static void EnsureStyles()
        {
            float scale = QolUi.Scale;
            // Styles are rebuilt only when the UI scale moves by 0.01 or more, or before the first
            // build.
            if (_tileName != null && Mathf.Abs(_styleScale - scale) < 0.01f) return;
            _styleScale = scale;
            _tileName = new GUIStyle(QolUi.Name) { fontStyle = FontStyle.Normal, fontSize = Mathf.RoundToInt(14f * scale) };
            _rowName = new GUIStyle(QolUi.Name) { fontSize = Mathf.RoundToInt(15f * scale) };
            _rowMeta = new GUIStyle(QolUi.Meta) { wordWrap = false, fontSize = Mathf.RoundToInt(12f * scale) };
            _value = new GUIStyle(QolUi.Name) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(15f * scale) };
            _value.normal.textColor = QolUi.Gold;
            _onOff = new GUIStyle(QolUi.Name) { alignment = TextAnchor.MiddleCenter, fontSize = Mathf.RoundToInt(15f * scale) };
            _onOff.normal.textColor = Color.white;
            _header = new GUIStyle(QolUi.Name) { fontSize = Mathf.RoundToInt(16f * scale) };
            _header.normal.textColor = QolUi.Gold;
            _bad = new GUIStyle(QolUi.Meta);
            _bad.normal.textColor = QolUi.Bad;
            _footer = new GUIStyle(QolUi.Meta) { wordWrap = false, alignment = TextAnchor.MiddleLeft };
            _state = new GUIStyle(_rowMeta) { alignment = TextAnchor.MiddleRight, fontStyle = FontStyle.Bold };
        }

        private static void DrawIcon(Rect r, Sprite sprite, Rect uv, float alpha)
        {
            // Drawn only in the Repaint pass. Alpha multiplies the current GUI alpha, which is
            // restored afterwards.
            if (sprite == null || sprite.texture == null || Event.current.type != EventType.Repaint) return;
            Color old = GUI.color;
            GUI.color = new Color(old.r, old.g, old.b, old.a * alpha);
            GUI.DrawTextureWithTexCoords(r, sprite.texture, uv);
            GUI.color = old;
        }

        private static bool Hit(Rect r, bool enabled)
        {
            bool prev = GUI.enabled;
            GUI.enabled = prev && enabled;
            // An invisible button over the rectangle. GUI.enabled is narrowed for the call and
            // restored, and the result is also gated on enabled.
            bool hit = GUI.Button(r, GUIContent.none, GUIStyle.none);
            GUI.enabled = prev;
            return hit && enabled;
        }

        internal static void OnGui()
        {
            // Nothing is drawn unless Open has filled both the view and the working copy.
            if (_nv == null || _cfg == null) return;
            QolUi.Ensure();
            EnsureStyles();
            Event e = Event.current;
            // Escape is consumed so it does not reach the game, and then the panel closes.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                e.Use();
                Close();
                return;
            }
            float scale = QolUi.Scale;

            float pad = 18f * scale;
            float inner = 10f * scale;
            // Width is 680 scaled, but never wider than the screen minus 40 pixels.
            float w = Mathf.Min(680f * scale, Screen.width - 40f);
            float cw = w - pad * 2f;
            float header = 44f * scale;
            float warnH = _readOnly ? 22f * scale : 0f;
            float footerH = 36f * scale;
            float bodyW = cw;

            // Row heights depend on the help text length, which depends on the card width.
            float autoH = Mathf.Max(16f * scale + QolUi.Height(QolUi.Meta, Translation.T("pp_auto_help"), bodyW - 150f * scale) + 30f * scale, 72f * scale);
            const int cols = 2;
            float itemH = 40f * scale;
            // Ceiling division for the two-column grid. For example, 5 inputs need 3 rows.
            int ic = (Inputs.Count + cols - 1) / cols;
            float listHelp = QolUi.Height(QolUi.Meta, Translation.T("pp_list_help"), bodyW - 28f * scale);
            // 14 top padding, 24 header, the help text, 8 gap, each tile row plus a 6 gap, then 8
            // bottom padding. Zero height means the card is skipped.
            float inH = Inputs.Count > 0 ? 14f * scale + 24f * scale + listHelp + 8f * scale + ic * (itemH + 6f * scale) + 8f * scale : 0f;
            float rowH = 44f * scale;
            float limHelp = QolUi.Height(QolUi.Meta, Translation.T("pp_limits_help"), bodyW - 28f * scale);
            float outH = Outputs.Count > 0 ? 14f * scale + 24f * scale + limHelp + 8f * scale + Outputs.Count * rowH + 8f * scale : 0f;
            float hintH = Inputs.Count == 0 && Outputs.Count == 0 ? 30f * scale : 0f;

            float contentH = autoH
                             + (inH > 0f ? inner + inH : 0f)
                             + (outH > 0f ? inner + outH : 0f)
                             + (hintH > 0f ? inner + hintH : 0f);
            // Fixed parts outside the scroll view: both paddings, header, its gap, the read-only
            // warning, a spacing and the footer.
            float chrome = pad + header + 8f * scale + warnH + inner + footerH + pad;
            float maxView = Screen.height * 0.9f;
            // The view is cut so the whole window is at most 90% of the screen height. With a 1000
            // pixel screen, 200 of chrome and 900 of content, the view is 700 high and scrolls.
            float viewH = Mathf.Min(contentH, maxView - chrome);
            float h = chrome + viewH;

            Rect win = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            QolUi.Window(win);
            float x0 = win.x + pad, yCur = win.y + pad;

            // Header: real icon + name, close button.
            DrawIcon(new Rect(x0, yCur + 2f * scale, 40f * scale, 40f * scale), _icon, _iconUv, 1f);
            float closeW = 30f * scale;
            QolUi.Label(new Rect(x0 + 50f * scale, yCur, cw - 50f * scale - closeW - 8f * scale, header * 0.6f), _title, QolUi.Title);
            QolUi.Label(new Rect(x0 + 50f * scale, yCur + header * 0.58f, cw - 50f * scale - closeW - 8f * scale, header * 0.42f), Translation.T("pp_subtitle"), QolUi.Meta);
            if (QolUi.Button(new Rect(x0 + cw - closeW, yCur + 4f * scale, closeW, closeW), "\u00d7")) { Close(); return; }
            yCur += header + 8f * scale;

            if (_readOnly)
            {
                QolUi.Label(new Rect(x0, yCur, cw, warnH), Translation.T("pp_readonly"), _bad);
                yCur += warnH;
            }
            yCur += inner;

            Rect viewOuter = new Rect(x0, yCur, cw, viewH);
            // A 0.5 pixel tolerance avoids a scrollbar caused by rounding. When scrolling, 18
            // scaled pixels are kept free for the bar.
            bool scrolling = contentH > viewH + 0.5f;
            float innerW = scrolling ? cw - 18f * scale : cw;
            if (scrolling)
            {
                // Both the scroll view and the group make child rectangles local to the view,
                // which is why the cards start at y 0.
                _scroll = GUI.BeginScrollView(viewOuter, _scroll, new Rect(0f, 0f, innerW, contentH),
                    false, true, GUIStyle.none, GUI.skin.verticalScrollbar);
            }
            else GUI.BeginGroup(viewOuter);

            float cyv = 0f;

            DrawAuto(new Rect(0f, cyv, innerW, autoH));
            cyv += autoH;

            if (inH > 0f)
            {
                cyv += inner;
                DrawInputs(new Rect(0f, cyv, innerW, inH), cols, itemH, listHelp);
                cyv += inH;
            }
            if (outH > 0f)
            {
                cyv += inner;
                DrawOutputs(new Rect(0f, cyv, innerW, outH), rowH, limHelp);
                cyv += outH;
            }
            if (hintH > 0f)
            {
                cyv += inner;
                QolUi.Label(new Rect(4f * scale, cyv, innerW - 8f * scale, hintH), Translation.T("pp_nothing"), QolUi.Meta);
            }

            if (scrolling) GUI.EndScrollView(); else GUI.EndGroup();

            yCur += viewH + inner;
            float rw = 160f * scale, ow = 110f * scale;
            // "Off" takes priority over the capped-full states. For status 0 the string is empty
            // and no label is drawn.
            string state = _cfg.Off ? Translation.T("pp_status_off")
                : _status == 2 ? Translation.T("pp_status_all")
                : _status == 1 ? Translation.T("pp_status_some") : "";
            if (state.Length > 0)
            {
                _footer.normal.textColor = _cfg.Off || _status == 2 ? QolUi.Bad : QolUi.Gold;
                QolUi.Label(new Rect(x0, yCur, cw - rw - ow - 20f * scale, footerH), state, _footer);
            }
            // Reset is enabled only for editors whose settings are not already default. It
            // replaces the working copy with defaults, drops any drag and sends at once.
            if (QolUi.Button(new Rect(x0 + cw - ow - rw - 10f * scale, yCur, rw, footerH), Translation.T("pp_reset"), style: QolUi.ButtonStyle.Normal, enabled: !_readOnly && !_cfg.IsDefault))
            {
                _cfg = new PieceSettings();
                _drag = null;
                Commit();
            }
            if (QolUi.Button(new Rect(x0 + cw - ow, yCur, ow, footerH), Translation.T("close"), style: QolUi.ButtonStyle.Suggested)) { Close(); return; }
        }

        private static void DrawAuto(Rect r)
        {
            float scale = QolUi.Scale;
            QolUi.Card(r);
            bool on = !_cfg.Off;
            // A gold stripe on the card's left edge marks the piece as switched on.
            if (on) QolUi.Fill(new Rect(r.x, r.y, 4f * scale, r.height), QolUi.Gold);
            float w = 110f * scale;
            float bh = 32f * scale;
            QolUi.Label(new Rect(r.x + 14f * scale, r.y + 10f * scale, r.width - w - 40f * scale, 24f * scale), Translation.T("pp_auto"), QolUi.Name);
            QolUi.Label(new Rect(r.x + 14f * scale, r.y + 36f * scale, r.width - w - 40f * scale, r.height - 40f * scale), Translation.T("pp_auto_help"), QolUi.Meta);
            Rect btn = new Rect(r.xMax - 14f * scale - w, r.y + (r.height - bh) * 0.5f, w, bh);
            bool h = !_readOnly && btn.Contains(Event.current.mousePosition);
            Color fill = on ? new Color(0.26f, 0.52f, 0.20f, 1f) : new Color(0.55f, 0.20f, 0.16f, 1f);
            // Hover brightens the button by 20%. Read-only halves its opacity and suppresses
            // hover.
            if (h) fill = new Color(fill.r * 1.2f, fill.g * 1.2f, fill.b * 1.2f, 1f);
            if (_readOnly) fill.a = 0.5f;
            QolUi.Fill(btn, fill);
            QolUi.Frame(btn, 1f);
            QolUi.Label(btn, on ? Translation.T("on") : Translation.T("off"), _onOff);
            // Writing the current "on" into Off flips the state: a click while on sets Off to
            // true.
            if (Hit(btn, !_readOnly)) { _cfg.Off = on; Commit(); }
        }

        private static void DrawInputs(Rect r, int cols, float tileH, float helpH)
        {
            float scale = QolUi.Scale;
            QolUi.Card(r);
            float ix = r.x + 14f * scale;
            float cy = r.y + 14f * scale;
            float cw = r.width - 28f * scale;
            QolUi.Label(new Rect(ix, cy, cw, 24f * scale), Translation.T(_inputHeader), _header);
            cy += 24f * scale;
            QolUi.Label(new Rect(ix, cy, cw, helpH), Translation.T("pp_list_help"), QolUi.Meta);
            cy += helpH + 8f * scale;

            float gap = 6f * scale;
            // Tiles share the width after the gaps. Index 3 in two columns lands in column 1, row
            // 1.
            float tileW = (cw - gap * (cols - 1)) / cols;
            for (int i = 0; i < Inputs.Count; i++)
            {
                Entry e = Inputs[i];
                int c = i % cols, row = i / cols;
                Rect tile = new Rect(ix + c * (tileW + gap), cy + row * (tileH + gap), tileW, tileH);
                // Accepts decides the tile's colour and state. A click adds the prefab to the
                // disabled set if it was accepted, otherwise removes it, then sends.
                bool given = _cfg.Accepts(e.Prefab);
                bool hov = !_readOnly && tile.Contains(Event.current.mousePosition);
                QolUi.Fill(tile, TileFill);
                if (hov) QolUi.Fill(tile, TileHover);
                QolUi.Fill(new Rect(tile.x, tile.y, 3f * scale, tile.height), given ? QolUi.Ok : QolUi.Bad);

                // Trimmed row: icon, name, on/off only.
                float pad = tileH - 10f * scale;
                DrawIcon(new Rect(tile.x + 8f * scale, tile.y + 5f * scale, pad, pad), e.Icon, e.Uv, given ? 1f : 0.30f);
                float stateW = 40f * scale;
                _tileName.normal.textColor = given ? QolUi.Text : QolUi.Dim;
                QolUi.Label(new Rect(tile.x + 14f * scale + pad, tile.y, tile.width - pad - stateW - 18f * scale, tile.height), e.Name, _tileName);
                _state.normal.textColor = given ? QolUi.Ok : QolUi.Bad;
                QolUi.Label(new Rect(tile.xMax - stateW - 6f * scale, tile.y, stateW, tile.height),
                    given ? Translation.T("on") : Translation.T("off"), _state);

                if (Hit(tile, !_readOnly))
                {
                    if (given) _cfg.Disabled.Add(e.Prefab);
                    else _cfg.Disabled.Remove(e.Prefab);
                    Commit();
                }
            }
        }

        private static void DrawOutputs(Rect r, float rowH, float helpH)
        {
            float scale = QolUi.Scale;
            QolUi.Card(r);
            float ix = r.x + 14f * scale;
            float cy = r.y + 14f * scale;
            float cw = r.width - 28f * scale;
            QolUi.Label(new Rect(ix, cy, cw, 24f * scale), Translation.T("pp_limits"), _header);
            cy += 24f * scale;
            QolUi.Label(new Rect(ix, cy, cw, helpH), Translation.T("pp_limits_help"), QolUi.Meta);
            cy += helpH + 8f * scale;

            float iconS = 32f * scale;
            float nameW = Mathf.Min(190f * scale, cw * 0.34f);
            float smallW = 26f * scale;
            float numW = 96f * scale;

            for (int i = 0; i < Outputs.Count; i++)
            {
                Entry e = Outputs[i];
                Rect rr = new Rect(ix, cy + i * rowH, cw, rowH);
                // While this row's slider is held, the local drag value is shown instead of the
                // stored cap.
                int value = _drag == e ? _dragValue : _cfg.Limit(e.Prefab);

                DrawIcon(new Rect(rr.x, rr.y + (rowH - iconS) * 0.5f, iconS, iconS), e.Icon, e.Uv, 1f);
                float tx = rr.x + iconS + 8f * scale;
                QolUi.Label(new Rect(tx, rr.y + 3f * scale, nameW, rowH * 0.5f), e.Name, _rowName);
                // The subtitle is rebuilt only when the count or the translation version changed,
                // not every frame.
                if (e.Meta == null || e.MetaCount != e.Count || e.MetaLang != Translation.Version)
                {
                    e.MetaCount = e.Count;
                    e.MetaLang = Translation.Version;
                    e.Meta = e.Count >= 0 ? Translation.T("pp_in_chests", e.Count.ToString(CultureInfo.InvariantCulture)) : "";
                }
                QolUi.Label(new Rect(tx, rr.y + rowH * 0.5f, nameW, rowH * 0.45f), e.Meta, _rowMeta);

                float sx = tx + nameW + 6f * scale;
                // The slider takes what remains after the name column, both small buttons, the
                // number box and the spacings.
                float sliderW = rr.xMax - sx - smallW * 2f - numW - 18f * scale;
                float midY = rr.y + (rowH - smallW) * 0.5f;

                // Step by 1; shift steps by 10.
                int step = Event.current.shift ? 10 : 1;
                // Both step buttons drop any drag in progress and send immediately. "-" is enabled
                // only above 0, and "+" only below 1000.
                if (QolUi.Button(new Rect(sx, midY, smallW, smallW), "-", style: QolUi.ButtonStyle.Normal, enabled: !_readOnly && value > 0))
                {
                    _cfg.SetLimit(e.Prefab, value - step);
                    _drag = null;
                    Commit();
                }
                Rect track = new Rect(sx + smallW + 6f * scale, rr.y + (rowH - 28f * scale) * 0.5f, sliderW, 28f * scale);
                bool released;
                bool prevEnabled = GUI.enabled;
                // The slider is disabled for read-only clients by narrowing GUI.enabled just for
                // this call.
                GUI.enabled = prevEnabled && !_readOnly;
                int newValue = Mathf.RoundToInt(Slider(track, value, 0f, 1000f, out released));
                GUI.enabled = prevEnabled;
                // Any movement starts a local drag on this row, with the value clamped to 0..1000.
                // Only a release stores the cap and sends, even if the value did not change.
                if (newValue != value || released)
                {
                    _drag = e;
                    _dragValue = Mathf.Clamp(newValue, 0, 1000);
                    if (released)
                    {
                        _drag = null;
                        _cfg.SetLimit(e.Prefab, _dragValue);
                        Commit();
                    }
                }
                if (QolUi.Button(new Rect(track.xMax + 6f * scale, midY, smallW, smallW), "+", style: QolUi.ButtonStyle.Normal, enabled: !_readOnly && value < 1000))
                {
                    _cfg.SetLimit(e.Prefab, value + step);
                    _drag = null;
                    Commit();
                }
                Rect valueRect = new Rect(rr.xMax - numW, midY, numW, smallW);
                _value.normal.textColor = value > 0 ? QolUi.Gold : QolUi.Soft;
                QolUi.Label(valueRect, value > 0 ? QolUi.Num(value) : Translation.T("pp_no_limit"), _value);
            }
        }

        // Drag-to-set slider returning the dragged value; 'released' fires on mouse-up where the
        // caller commits it. The setting is local until released (no per-frame network traffic).
        internal static float Slider(Rect rect, float value, float min, float max, out bool released)
        {
            released = false;
            // Passive ID so the slider never takes keyboard focus, only the mouse capture below.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            float range = max - min;

            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    // A left click inside an enabled track captures the mouse and jumps to the
                    // clicked point. On a 200 wide track at x 100, a click at 150 gives 0.25 of
                    // the range, which is 250 for 0..1000.
                    if (GUI.enabled && e.button == 0 && rect.Contains(e.mousePosition) && range > 0f)
                    {
                        GUIUtility.hotControl = id;
                        value = min + Mathf.Clamp01((e.mousePosition.x - rect.x) / rect.width) * range;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    // Drag updates continue while this control holds the capture, even if the
                    // pointer leaves the track. The position is clamped to the ends.
                    if (GUIUtility.hotControl == id && range > 0f)
                    {
                        value = min + Mathf.Clamp01((e.mousePosition.x - rect.x) / rect.width) * range;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    // Release is reported only to the control that held the capture, and the
                    // capture is freed.
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        released = true;
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                {
                    float scale = QolUi.Scale;
                    // Filled fraction of the track. The handle is centred on that point and dimmed
                    // to 45% when disabled.
                    float t = range > 0f ? Mathf.Clamp01((value - min) / range) : 0f;
                    float trackH = Mathf.Max(3f, 6f * scale);
                    Rect bar = new Rect(rect.x, rect.y + (rect.height - trackH) * 0.5f, rect.width, trackH);
                    float dim = GUI.enabled ? 1f : 0.45f;
                    QolUi.Fill(bar, new Color(0.20f, 0.17f, 0.13f, dim));
                    QolUi.Fill(new Rect(bar.x, bar.y, bar.width * t, bar.height), new Color(0.78f, 0.52f, 0.08f, dim));
                    float handleW = Mathf.Max(6f, 12f * scale);
                    float handleH = rect.height * 0.75f;
                    // The handle is highlighted while dragged, or while hovered when enabled.
                    bool active = GUIUtility.hotControl == id || (GUI.enabled && rect.Contains(e.mousePosition));
                    QolUi.Fill(new Rect(bar.x + bar.width * t - handleW * 0.5f, rect.y + (rect.height - handleH) * 0.5f, handleW, handleH),
                        active ? new Color(1.00f, 0.82f, 0.35f, dim) : new Color(0.90f, 0.87f, 0.80f, dim));
                    break;
                }
            }
            return value;
        }
    }
}
