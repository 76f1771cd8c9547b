/*
 * A control panel for one smelting station or device: opening it reads the piece's recipes into
 * input and output entries, then Tick keeps it in step and OnGui draws it. Open fills shared
 * static state and Close clears it: the network view, the target, the entry lists and a working
 * copy of the settings. Every edit in the draw methods changes that copy and goes through Commit,
 * which records the serialized text and when it was written. Tick compares the stored text against
 * what was last seen and sent to decide whether to adopt outside changes. Tick also closes the
 * panel when the player walks away, dies or the feature is switched off, and refreshes output
 * chest counts at most once a second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace UltimateQOL
{
    // A single-piece control panel: the automatic supply switch, which inputs may be used and the output limits.
    // Only one can be open at a time.
    internal static class PiecePanel
    {
        /// <summary>
        /// Non-null exactly while the panel is open; IsOpen, Tick, Commit and OnGui all test it
        /// first.
        /// </summary>
        private static ZNetView _nv;
        /// <summary>
        /// The station or device component, used for the distance check and as the centre of the
        /// chest search.
        /// </summary>
        private static Component _target;
        private static StationState _station; // exactly one of these two is set
        private static DeviceState _device;
        /// <summary>
        /// Header text and icon, taken once in Open from the piece; without a Piece the object's
        /// name is used and no icon is drawn.
        /// </summary>
        private static string _title;
        private static Sprite _icon;
        private static Rect _iconUv;

        /// <summary>
        /// Translation key for the inputs card heading: reset in Open, and replaced only by the
        /// shield and ballista cases.
        /// </summary>
        private static string _inputHeader;
        /// <summary>
        /// Search radius for chests when counting outputs, read from the station's or device's
        /// definition at opening.
        /// </summary>
        private static float _range;

        private static PieceSettings _cfg;  // the values on screen; the local mirror of the configuration
        private static string _seenRaw;     // what the configuration object actually holds
        private static string _sentRaw;     // what was last written
        /// <summary>
        /// Unscaled time of the last Commit; after 3 seconds without an echo, Tick adopts the
        /// stored value anyway.
        /// </summary>
        private static float _sentAt;
        /// <summary>
        /// Fixed for the whole time the panel is open; every control is disabled and Commit writes
        /// nothing while it is set.
        /// </summary>
        private static bool _readOnly;

        /// <summary>
        /// Records that this panel set QolUi.Modal, so Close only clears a flag it raised itself,
        /// and Open may switch pieces while the panel already holds the modal.
        /// </summary>
        private static bool _ownsModal;
        /// <summary>
        /// Frame on which Open ran, so the same Use press that opened the panel cannot close it
        /// again in Tick.
        /// </summary>
        private static int _openFrame;
        /// <summary>
        /// Time of the last chest count; Open sets it to -10 so the first Tick counts at once.
        /// </summary>
        private static float _countAt;
        private static Vector2 _scroll;
        private static Entry _drag;     // a limit being dragged
        /// <summary>
        /// The slider position of the row in _drag, shown in its place but not written to _cfg
        /// until the mouse is released.
        /// </summary>
        private static int _dragValue;

        // The items the piece takes in and the items it produces, both taken from its recipes.
        private static readonly List<Entry> Inputs = new List<Entry>(16);
        private static readonly List<Entry> Outputs = new List<Entry>(16);
        /// <summary>
        /// Scratch list reused for the chest query, emptied after each use so no containers stay
        /// referenced.
        /// </summary>
        private static readonly List<Container> Buffer = new List<Container>(32);

        internal static bool IsOpen
        {
            // Only the network view is tested; Close clears it first, so a closed panel reads as
            // closed.
            get { return _nv != null; }
        }

        // The managed station or device a game object belongs to, if any.
        internal static bool Find(GameObject go, out StationState station, out DeviceState device)
        {
            // Both outs start null, so a false return always leaves neither set.
            station = null;
            device = null;
            if (go == null)
                return false;

            // Stations are checked first; a station counts only with its smelter present, its
            // feature enabled and a valid network view.
            StationState st = go.GetComponentInParent<StationState>();
            if (st != null && st.Station != null && st.Def.Enabled.Value && st.NView != null && st.NView.IsValid())
            {
                station = st;
                return true;
            }

            // Devices also need a Piece placed by a player, so pieces not built by players are
            // never offered.
            DeviceState ds = go.GetComponentInParent<DeviceState>();
            if (ds != null && ds.Target != null && ds.Def.Enabled.Value && ds.NView != null && ds.NView.IsValid()
                && ds.Piece != null && ds.Piece.IsPlacedByPlayer())
            {
                device = ds;
                return true;
            }
            return false;
        }

        internal static void Open(StationState station, DeviceState device)
        {
            // Nothing opens without a living local player.
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
                return;
            // Parsed as ConfigPanel.IsOpen || (QolUi.Modal && !_ownsModal): another window's modal
            // blocks opening, but this panel's own modal does not.
            if (ConfigPanel.IsOpen || QolUi.Modal && !_ownsModal)
                return;

            // The station wins when both are given; with neither, target is null and Open returns.
            Component target = station != null ? (Component)station.Station : device != null ? device.Target : null;
            ZNetView nv = station != null ? station.NView : device != null ? device.NView : null;
            if (target == null || nv == null || !nv.IsValid())
                return;
            // The piece must be accessible under the ward area check at its position; a denied
            // check leaves the panel closed.
            if (!PrivateArea.CheckAccess(target.transform.position, 0f, true, false))
                return;

            // Clears the previous piece's state and releases the modal flag, which is raised again
            // once the new state is complete.
            Close();
            _nv = nv;
            _target = target;
            _station = station;
            _device = device;
            Inputs.Clear();
            Outputs.Clear();
            // The default heading; DescribeDevice replaces it for shields and ballistas.
            _inputHeader = "pp_inputs";

            // The Piece may sit on a parent of the target component, so the search goes up the
            // hierarchy.
            Piece piece = target.GetComponentInParent<Piece>();
            _title = piece != null ? GameAccess.Localize(piece.m_name) : target.name;
            _icon = piece != null ? piece.m_icon : null;
            _iconUv = UvOf(_icon);

            if (station != null)
                DescribeStation(station);
            else
                DescribeDevice(device);

            // Target is non-null here, so when station is null the device is set and its
            // definition is safe to read.
            _range = station != null ? station.Def.Range.Value : device.Def.Range.Value;
            _seenRaw = PieceConfig.RawOf(nv);
            _sentRaw = _seenRaw;                          // what is open is what is stored, so nothing is written on opening
            // Edits go to a clone, never to the object Parse returned.
            _cfg = PieceSettings.Parse(_seenRaw).Clone();
            // A missing admin-only setting counts as off, so the panel is editable.
            _readOnly = Cfg.PiecePanelAdminOnly != null && Cfg.PiecePanelAdminOnly.Value && !ConfigSync.LocalCanEdit;
            _openFrame = Time.frameCount;
            _countAt = -10f;
            _scroll = Vector2.zero;
            _drag = null;
            // The footer shows a message for status 1 or 2 only.
            _status = PieceConfig.StatusOf(nv);

            // The modal flag is raised last, once every field the draw code reads has been set.
            QolUi.Modal = true;
            _ownsModal = true;
        }

        internal static void Close()
        {
            // Safe to call repeatedly. _cfg and the raw strings are left as they are, because Tick
            // and OnGui return early while _nv is null.
            _nv = null;
            _target = null;
            _station = null;
            _device = null;
            _drag = null;
            Inputs.Clear();
            Outputs.Clear();
            Buffer.Clear();
            // Another window's modal is left untouched.
            if (_ownsModal)
            {
                QolUi.Modal = false;
                _ownsModal = false;
            }
        }

        /// <summary>
        /// One input tile or output row. Prefab is the key passed to the settings (Accepts,
        /// Disabled, Limit). Shared is the untranslated item name used to count chest contents.
        /// Name is for display. A Count of -1 means not yet counted and shows no count text.
        /// </summary>
        private sealed class Entry
        {
            internal string Prefab;
            internal string Shared;
            internal string Name;
            internal Sprite Icon;
            internal Rect Uv;
            internal int Count = -1;
        }

        /// <summary>
        /// Ignores null items and any prefab already in the list, so two recipes with the same
        /// source ore give one tile.
        /// </summary>
        private static void Add(List<Entry> list, ItemDrop item)
        {
            if (item == null)
                return;
            string prefab = item.gameObject.name;
            for (int i = 0; i < list.Count; i++)
                if (list[i].Prefab == prefab)
                    return;

            Sprite icon = null;
            // A failed icon lookup leaves it null, and DrawIcon then skips it.
            try { icon = item.m_itemData.GetIcon(); } catch { }
            list.Add(new Entry
            {
                Prefab = prefab,
                Shared = item.m_itemData.m_shared.m_name,
                Name = GameAccess.Localize(item.m_itemData.m_shared.m_name),
                Icon = icon,
                Uv = UvOf(icon),
            });
        }

        // Every recipe the station carries gives an input; outputs are only listed when the station has an ore limit.
        private static void DescribeStation(StationState st)
        {
            Smelter smelter = st.Station;
            if (smelter.m_conversion == null)
                return;

            for (int i = 0; i < smelter.m_conversion.Count; i++)
            {
                Smelter.ItemConversion conv = smelter.m_conversion[i];
                // Empty conversions and those with no source are skipped; a null m_to is dropped
                // by Add.
                if (conv == null || conv.m_from == null)
                    continue;
                Add(Inputs, conv.m_from);
                if (st.VanillaMaxOre > 0)
                    Add(Outputs, conv.m_to);
            }
        }

        // Cooking stations and fermenters list their recipes; producers list what they yield; the shield and the
        // ballista list their fuels or ammo, but only when there is more than one to choose from.
        private static void DescribeDevice(DeviceState st)
        {
            // Each cast assumes Def.Kind matches the target's real type. Kinds not listed add
            // nothing, so the panel shows only the automatic switch and the nothing-to-show text.
            switch (st.Def.Kind)
            {
                case DeviceKind.Cooking:
                    CookingStation cook = (CookingStation)st.Target;
                    if (cook.m_conversion == null)
                        return;
                    foreach (CookingStation.ItemConversion conv in cook.m_conversion)
                    {
                        if (conv == null || conv.m_from == null)
                            continue;
                        Add(Inputs, conv.m_from);
                        Add(Outputs, conv.m_to);
                    }
                    break;

                case DeviceKind.Fermenter:
                    Fermenter ferm = (Fermenter)st.Target;
                    if (ferm.m_conversion == null)
                        return;
                    foreach (Fermenter.ItemConversion conv in ferm.m_conversion)
                    {
                        if (conv == null || conv.m_from == null)
                            continue;
                        Add(Inputs, conv.m_from);
                        Add(Outputs, conv.m_to);
                    }
                    break;

                case DeviceKind.Beehive:
                    // Beehives and sap collectors only produce, so they get a limits card and no
                    // inputs card.
                    Add(Outputs, ((Beehive)st.Target).m_honeyItem);
                    break;

                case DeviceKind.SapCollector:
                    Add(Outputs, ((SapCollector)st.Target).m_spawnItem);
                    break;

                case DeviceKind.Shield:
                    ShieldGenerator shield = (ShieldGenerator)st.Target;
                    if (shield.m_fuelItems != null)
                    {
                        for (int i = 0; i < shield.m_fuelItems.Count; i++)
                            Add(Inputs, shield.m_fuelItems[i]);
                    }
                    // With fewer than two fuels there is nothing to choose, so the list is emptied
                    // and OnGui gives the inputs card zero height.
                    _inputHeader = "pp_fuels";
                    if (Inputs.Count < 2)
                        Inputs.Clear();
                    break;

                case DeviceKind.Ballista:
                    Turret turret = (Turret)st.Target;
                    if (turret.m_allowedAmmo != null)
                    {
                        for (int i = 0; i < turret.m_allowedAmmo.Count; i++)
                            Add(Inputs, turret.m_allowedAmmo[i].m_ammo);
                    }
                    _inputHeader = "pp_ammo";
                    if (Inputs.Count < 2)
                        Inputs.Clear();
                    break;
            }
        }

        /// <summary>
        /// Turns the sprite's pixel rectangle in its texture into 0–1 coordinates for
        /// DrawTextureWithTexCoords. Example: a 64×64 sprite at (128,0) in a 512×256 texture gives
        /// (0.25, 0, 0.125, 0.25). A null sprite, no texture or an exception keeps the whole
        /// texture (0,0,1,1).
        /// </summary>
        private static Rect UvOf(Sprite sprite)
        {
            Rect uv = new Rect(0f, 0f, 1f, 1f);
            try
            {
                Texture2D tex = sprite != null ? sprite.texture : null;
                if (tex != null && tex.width > 0 && tex.height > 0)
                {
                    Rect r = sprite.textureRect;
                    uv = new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);
                }
            }
            catch { }
            return uv;
        }

        private static bool StillValid()
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || _target == null || _nv == null || !_nv.IsValid())
                return false;
            // The settings window takes precedence, so this panel closes when it opens.
            if (ConfigPanel.IsOpen)
                return false;
            // The feature being switched off leaves nothing to control, so the panel closes.
            if (_station != null && !_station.Def.Enabled.Value)
                return false;
            if (_device != null && !_device.Def.Enabled.Value)
                return false;
            // Squared distances avoid a square root: a player 12 units away gives 144 < 225 and
            // the panel stays open; at 15 or more it closes.
            float r = 15f;
            return (player.transform.position - _target.transform.position).sqrMagnitude < r * r;
        }

        /// <summary>
        /// Does nothing while closed; otherwise validates, handles the close key, syncs stored
        /// settings, then counts outputs.
        /// </summary>
        internal static void Tick()
        {
            if (_nv == null)
                return;
            if (!StillValid())
            {
                Close();
                return;
            }

            // Use pressed while the panel's key is held closes it, except on the frame it opened or while
            // text is being typed.
            if (Time.frameCount != _openFrame && GUIUtility.keyboardControl == 0)
            {
                // No key configured means the Use-to-close shortcut is off.
                KeyCode escape = Cfg.PiecePanelKey != null ? Cfg.PiecePanelKey.Value : KeyCode.None;
                bool usePressed = false;
                // An exception from the input system counts as not pressed.
                try { usePressed = ZInput.GetButtonDown("Use"); } catch { }
                if (usePressed && escape != KeyCode.None && GameAccess.KeyHeld(escape))
                {
                    Close();
                    return;
                }
            }

            // Adopt the synced value when it changed elsewhere and nothing local is unsent, so the panel always shows
            // what is actually stored without ever throwing away a choice still in flight.
            string raw = PieceConfig.RawOf(_nv);
            float now = Time.unscaledTime;
            // Case one, the stored text changed. If it equals what we last sent, it is our own
            // echo and the screen already shows it. Otherwise, for example another player wrote B
            // after we sent A, the screen adopts B. While a slider is held, adoption waits:
            // _seenRaw has already moved on, so the else branch picks it up once the drag ends and
            // 3 seconds have passed since the last send.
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
                // A write that never echoed back being left open-ended would hide every later change forever.
                _cfg = PieceSettings.Parse(raw).Clone();
                // _sentRaw now matches the store, so later echoes compare correctly again.
                _sentRaw = raw;
            }

            // The status is refreshed every time Tick gets this far, independent of the
            // once-a-second count throttle.
            _status = PieceConfig.StatusOf(_nv);

            // Chest counting runs at most once per second and only when there are output rows to
            // fill.
            if (now - _countAt < 1f || Outputs.Count <= 0)
                return;
            _countAt = now;
            try
            {
                // Fills Buffer with containers within _range of the piece, then gives each output
                // the amount found under its untranslated name.
                ContainerRegistry.Query(_target.transform.position, _range, true, 0L, Buffer);
                for (int i = 0; i < Outputs.Count; i++)
                    Outputs[i].Count = PieceConfig.Count(Buffer, Outputs[i].Shared);
            }
            finally
            {
                // Runs even when a query or count throws, so Buffer never carries stale containers
                // into the next pass.
                Buffer.Clear();
            }
        }

        /// <summary>
        /// _sentRaw is set before sending so the coming echo is recognized as our own, and _sentAt
        /// starts the 3-second wait.
        /// </summary>
        private static void Commit()
        {
            if (_readOnly || _nv == null || _cfg == null)
                return;
            _sentRaw = _cfg.Serialize();
            _sentAt = Time.unscaledTime;
            PieceConfig.Send(_nv, _cfg);
        }

        // --- drawing -------------------------------------------------------------------------------------

        private static GUIStyle _tileName;
        private static GUIStyle _rowName;
        private static GUIStyle _rowMeta;
        private static GUIStyle _value;
        private static GUIStyle _onOff;
        private static GUIStyle _header;
        private static GUIStyle _bad;
        private static GUIStyle _footer;
        private static GUIStyle _state;
        /// <summary>
        /// -1 matches no real scale, so the first EnsureStyles always builds the styles.
        /// </summary>
        private static float _styleScale = -1f;
        /// <summary>
        /// Written from PieceConfig.StatusOf in Open and Tick; only 1 and 2 change the footer.
        /// </summary>
        private static int _status;

        /// <summary>
        /// Styles are copied from QolUi's base styles and rebuilt only when the scale changes by at
        /// least 0.01, so font sizes follow the UI scale without new allocations every frame.
        /// </summary>
        private static void EnsureStyles()
        {
            float s = QolUi.Scale;
            if (_tileName != null && Mathf.Abs(_styleScale - s) < 0.01f)
                return;
            _styleScale = s;

            _tileName = new GUIStyle(QolUi.Name);
            _tileName.fontStyle = FontStyle.Normal;
            _tileName.fontSize = Mathf.RoundToInt(14f * s);

            _rowName = new GUIStyle(QolUi.Name);
            _rowName.fontSize = Mathf.RoundToInt(15f * s);

            _rowMeta = new GUIStyle(QolUi.Meta);
            _rowMeta.wordWrap = false;
            _rowMeta.fontSize = Mathf.RoundToInt(12f * s);

            _value = new GUIStyle(QolUi.Name);
            _value.alignment = TextAnchor.MiddleCenter;
            _value.fontSize = Mathf.RoundToInt(15f * s);
            _value.normal.textColor = QolUi.Gold;

            _onOff = new GUIStyle(QolUi.Name);
            _onOff.alignment = TextAnchor.MiddleCenter;
            _onOff.fontSize = Mathf.RoundToInt(15f * s);
            _onOff.normal.textColor = Color.white;

            _header = new GUIStyle(QolUi.Name);
            _header.normal.textColor = QolUi.Gold;
            _header.fontSize = Mathf.RoundToInt(16f * s);

            _bad = new GUIStyle(QolUi.Meta);
            _bad.normal.textColor = QolUi.Bad;

            _footer = new GUIStyle(QolUi.Meta);
            _footer.wordWrap = false;
            _footer.alignment = TextAnchor.MiddleLeft;

            // Built from _rowMeta, so it must come after that style is set up.
            _state = new GUIStyle(_rowMeta);
            _state.alignment = TextAnchor.MiddleRight;
            _state.fontStyle = FontStyle.Bold;
        }

        private static void DrawIcon(Rect r, Sprite sprite, Rect uv, float alpha)
        {
            // Draws only on Repaint, because layout and input events produce no pixels.
            if (sprite == null || sprite.texture == null || Event.current.type != EventType.Repaint)
                return;
            // The alpha is multiplied in and the old colour restored, so a faded icon (0.3 for a
            // disallowed input) does not tint later controls.
            Color c = GUI.color;
            GUI.color = new Color(c.r, c.g, c.b, c.a * alpha);
            GUI.DrawTextureWithTexCoords(r, sprite.texture, uv, true);
            GUI.color = c;
        }

        /// <summary>
        /// An invisible button over a custom-drawn area. Clearing GUI.enabled blocks the click, and
        /// the final &amp;&amp; enabled keeps the result false even if a press gets through.
        /// GUI.enabled is restored for the controls after it.
        /// </summary>
        private static bool Hit(Rect r, bool enabled)
        {
            bool was = GUI.enabled;
            GUI.enabled = was && enabled;
            bool pressed = GUI.Button(r, GUIContent.none, GUIStyle.none);
            GUI.enabled = was;
            return pressed && enabled;
        }

        internal static void OnGui()
        {
            // Nothing is drawn while closed or before settings are loaded.
            if (_nv == null || _cfg == null)
                return;
            QolUi.Ensure();
            EnsureStyles();

            Event e = Event.current;
            // Escape is consumed so other handlers do not also react, and the panel stops drawing
            // this frame.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape)
            {
                e.Use();
                Close();
                return;
            }

            float s = QolUi.Scale;
            float pad = 18f * s;
            float gap = 10f * s;
            // Never wider than the screen minus a 40-pixel margin.
            float w = Mathf.Min(680f * s, Screen.width - 40f);
            float inner = w - pad * 2f;
            float header = 44f * s;
            float warnH = _readOnly ? 22f * s : 0f;
            float footer = 36f * s;
            float iw = inner;

            // Measure every section at its wrapped height.
            float autoHelp = QolUi.Meta.CalcHeight(new GUIContent(Translation.T("pp_auto_help")), iw - 150f * s);
            // At least 72·s tall, so the toggle keeps room even with short help text.
            float autoH = Mathf.Max(16f * s + autoHelp + 30f * s, 72f * s);

            int cols = 2;
            float tileH = 40f * s;
            // Rounds up: 5 inputs in 2 columns give 3 rows.
            int rows = (Inputs.Count + cols - 1) / cols;
            float listHelp = QolUi.Meta.CalcHeight(new GUIContent(Translation.T("pp_list_help")), iw - 28f * s);
            // Matches DrawInputs' layout: 14 padding, 24 heading, help text, 8, one tile plus 6
            // gap per row, 8. At s = 1 with 5 inputs and 30 of help: 14+24+30+8+3·46+8 = 222.
            float inputsH = Inputs.Count > 0 ? 14f * s + 24f * s + listHelp + 8f * s + rows * (tileH + 6f * s) + 8f * s : 0f;

            float limitsH = 44f * s;
            float limitsHelp = QolUi.Meta.CalcHeight(new GUIContent(Translation.T("pp_limits_help")), iw - 28f * s);
            // The same sum for the limits card, with one 44·s row per output.
            float outputsH = Outputs.Count > 0 ? 14f * s + 24f * s + limitsHelp + 8f * s + Outputs.Count * limitsH + 8f * s : 0f;

            // The nothing-to-show line appears only when both lists are empty.
            float noneH = Inputs.Count == 0 && Outputs.Count == 0 ? 30f * s : 0f;

            float fullH = autoH
                        + (inputsH > 0f ? gap + inputsH : 0f)
                        + (outputsH > 0f ? gap + outputsH : 0f)
                        + (noneH > 0f ? gap + noneH : 0f);
            // Everything outside the scrolling part: padding, heading, optional read-only warning,
            // gaps and footer.
            float fixedH = pad + header + 8f * s + warnH + gap + footer + pad;
            float maxH = Screen.height * 0.9f;
            // The scrolling part takes what is left of 90% of the screen height. Example: a
            // 1000-high screen with fixedH 160 allows at most 740, and longer content scrolls.
            float scrollH = Mathf.Min(fullH, maxH - fixedH);
            float h = fixedH + scrollH;

            Rect win = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.5f, w, h);
            QolUi.Window(win);

            float x = win.x + pad;
            float y = win.y + pad;
            DrawIcon(new Rect(x, y + 2f * s, 40f * s, 40f * s), _icon, _iconUv, 1f);

            float xButtonW = 30f * s;
            QolUi.Label(new Rect(x + 50f * s, y, inner - 50f * s - xButtonW - 8f * s, header * 0.6f), _title, QolUi.Title);
            QolUi.Label(new Rect(x + 50f * s, y + header * 0.58f, inner - 50f * s - xButtonW - 8f * s, header * 0.42f), Translation.T("pp_subtitle"), QolUi.Meta);

            if (QolUi.Button(new Rect(x + inner - xButtonW, y + 4f * s, xButtonW, xButtonW), "×", 0, true))
            {
                Close();
                return;
            }
            y += header + 8f * s;

            if (_readOnly)
            {
                QolUi.Label(new Rect(x, y, inner, warnH), Translation.T("pp_readonly"), _bad);
                y += warnH;
            }
            y += gap;

            Rect scrollArea = new Rect(x, y, inner, scrollH);
            // Half a pixel of tolerance keeps rounding from adding a scrollbar; when scrolling,
            // content narrows by 18·s to leave the bar room.
            bool scrolling = fullH > scrollH + 0.5f;
            float contentW = scrolling ? inner - 18f * s : inner;
            if (scrolling)
            {
                // The vertical bar is always shown while scrolling and the horizontal one never.
                _scroll = GUI.BeginScrollView(scrollArea, _scroll, new Rect(0f, 0f, contentW, fullH), false, true, GUIStyle.none, GUI.skin.verticalScrollbar);
            }
            else
            {
                GUI.BeginGroup(scrollArea);
            }

            // Coordinates from here are relative to the group or scroll view, so sections start at
            // x = 0.
            float sy = 0f;
            DrawAuto(new Rect(0f, sy, contentW, autoH));
            sy += autoH;
            if (inputsH > 0f)
            {
                sy += gap;
                DrawInputs(new Rect(0f, sy, contentW, inputsH), cols, tileH, listHelp);
                sy += inputsH;
            }
            if (outputsH > 0f)
            {
                sy += gap;
                DrawOutputs(new Rect(0f, sy, contentW, outputsH), limitsH, limitsHelp);
                sy += outputsH;
            }
            if (noneH > 0f)
            {
                sy += gap;
                QolUi.Label(new Rect(4f * s, sy, contentW - 8f * s, noneH), Translation.T("pp_nothing"), QolUi.Meta);
            }

            if (scrolling)
                GUI.EndScrollView();
            else
                GUI.EndGroup();

            y += scrollH + gap;

            float resetW = 160f * s;
            float closeW = 110f * s;

            // Off takes precedence over status; status 2 or 1 picks its own text, and any other
            // value shows nothing.
            string stateText = _cfg.Off ? Translation.T("pp_status_off")
                : _status == 2 ? Translation.T("pp_status_all")
                : _status == 1 ? Translation.T("pp_status_some")
                : "";
            if (stateText.Length > 0)
            {
                // Red when switched off or at status 2, gold for status 1.
                _footer.normal.textColor = _cfg.Off || _status == 2 ? QolUi.Bad : QolUi.Gold;
                QolUi.Label(new Rect(x, y, inner - resetW - closeW - 20f * s, footer), stateText, _footer);
            }

            // Usable only when editable and the settings differ from the defaults. A new
            // PieceSettings replaces the working copy, any drag is dropped, and the result is
            // written at once.
            if (QolUi.Button(new Rect(x + inner - closeW - resetW - 10f * s, y, resetW, footer), Translation.T("pp_reset"), 0, !_readOnly && !_cfg.IsDefault))
            {
                _cfg = new PieceSettings();
                _drag = null;
                Commit();
            }
            if (QolUi.Button(new Rect(x + inner - closeW, y, closeW, footer), Translation.T("close"), 1, true))
            {
                Close();
            }
        }

        private static void DrawAuto(Rect r)
        {
            float s = QolUi.Scale;
            QolUi.Card(r);
            // The switch shows the inverse of the stored Off flag.
            bool auto = !_cfg.Off;

            if (auto)
                QolUi.Fill(new Rect(r.x, r.y, 4f * s, r.height), QolUi.Gold);

            float toggleW = 110f * s;
            float toggleH = 32f * s;
            QolUi.Label(new Rect(r.x + 14f * s, r.y + 10f * s, r.width - toggleW - 40f * s, 24f * s), Translation.T("pp_auto"), QolUi.Name);
            QolUi.Label(new Rect(r.x + 14f * s, r.y + 36f * s, r.width - toggleW - 40f * s, r.height - 40f * s), Translation.T("pp_auto_help"), QolUi.Meta);

            Rect toggle = new Rect(r.xMax - 14f * s - toggleW, r.y + (r.height - toggleH) * 0.5f, toggleW, toggleH);
            // Hover brightening is skipped when read-only, so a disabled switch never reacts to
            // the mouse.
            bool hover = !_readOnly && toggle.Contains(Event.current.mousePosition);
            Color back = auto ? new Color(0.26f, 0.52f, 0.2f, 1f) : new Color(0.55f, 0.2f, 0.16f, 1f);
            if (hover)
                back = new Color(back.r * 1.2f, back.g * 1.2f, back.b * 1.2f, 1f);
            if (_readOnly)
                back.a = 0.5f;
            QolUi.Fill(toggle, back);
            QolUi.Frame(toggle, 1f);
            QolUi.Label(toggle, auto ? Translation.T("on") : Translation.T("off"), _onOff);

            if (Hit(toggle, !_readOnly))
            {
                // Flips the state: when automatic was on, Off becomes true, and the reverse.
                _cfg.Off = auto;
                Commit();
            }
        }

        private static void DrawInputs(Rect r, int cols, float tileH, float helpH)
        {
            float s = QolUi.Scale;
            QolUi.Card(r);
            float x = r.x + 14f * s;
            float y = r.y + 14f * s;
            float iw = r.width - 28f * s;

            QolUi.Label(new Rect(x, y, iw, 24f * s), Translation.T(_inputHeader), _header);
            y += 24f * s;
            QolUi.Label(new Rect(x, y, iw, helpH), Translation.T("pp_list_help"), QolUi.Meta);
            y += helpH + 8f * s;

            float gap = 6f * s;
            // Columns share the inner width minus the gaps between them.
            float tileW = (iw - gap * (cols - 1)) / cols;

            for (int i = 0; i < Inputs.Count; i++)
            {
                Entry entry = Inputs[i];
                // Fills row by row: with 2 columns, index 3 lands in column 1 of row 1.
                int col = i % cols;
                int row = i / cols;
                Rect tile = new Rect(x + col * (tileW + gap), y + row * (tileH + gap), tileW, tileH);

                // Allowed inputs get a green bar and full icon; disallowed ones get a red bar, a
                // 0.3-alpha icon and dim text.
                bool allowed = _cfg.Accepts(entry.Prefab);
                bool hover = !_readOnly && tile.Contains(Event.current.mousePosition);

                QolUi.Fill(tile, hover ? new Color(0.22f, 0.185f, 0.14f, 1f) : new Color(0.16f, 0.14f, 0.115f, 1f));
                QolUi.Fill(new Rect(tile.x, tile.y, 3f * s, tile.height), allowed ? QolUi.Ok : QolUi.Bad);

                float icon = tileH - 10f * s;
                DrawIcon(new Rect(tile.x + 8f * s, tile.y + 5f * s, icon, icon), entry.Icon, entry.Uv, allowed ? 1f : 0.3f);

                float onW = 40f * s;
                _tileName.normal.textColor = allowed ? QolUi.Text : QolUi.Dim;
                QolUi.Label(new Rect(tile.x + 14f * s + icon, tile.y, tile.width - icon - onW - 18f * s, tile.height), entry.Name, _tileName);
                _state.normal.textColor = allowed ? QolUi.Ok : QolUi.Bad;
                QolUi.Label(new Rect(tile.xMax - onW - 6f * s, tile.y, onW, tile.height), allowed ? Translation.T("on") : Translation.T("off"), _state);

                if (Hit(tile, !_readOnly))
                {
                    // A click moves the prefab into or out of Disabled, so disallowing adds it and
                    // allowing removes it.
                    if (allowed)
                        _cfg.Disabled.Add(entry.Prefab);
                    else
                        _cfg.Disabled.Remove(entry.Prefab);
                    Commit();
                }
            }
        }

        private static void DrawOutputs(Rect r, float rowH, float helpH)
        {
            float s = QolUi.Scale;
            QolUi.Card(r);
            float x = r.x + 14f * s;
            float y = r.y + 14f * s;
            float iw = r.width - 28f * s;

            QolUi.Label(new Rect(x, y, iw, 24f * s), Translation.T("pp_limits"), _header);
            y += 24f * s;
            QolUi.Label(new Rect(x, y, iw, helpH), Translation.T("pp_limits_help"), QolUi.Meta);
            y += helpH + 8f * s;

            float icon = 32f * s;
            // The name column is at most 190·s and never more than a third of the row.
            float nameW = Mathf.Min(190f * s, iw * 0.34f);
            float btn = 26f * s;
            float valueW = 96f * s;
            for (int i = 0; i < Outputs.Count; i++)
            {
                Entry entry = Outputs[i];
                Rect row = new Rect(x, y + i * rowH, iw, rowH);
                // The row being dragged shows its live slider value instead of the stored limit.
                int value = ReferenceEquals(_drag, entry) ? _dragValue : _cfg.Limit(entry.Prefab);

                DrawIcon(new Rect(row.x, row.y + (rowH - icon) * 0.5f, icon, icon), entry.Icon, entry.Uv, 1f);

                float nx = row.x + icon + 8f * s;
                QolUi.Label(new Rect(nx, row.y + 3f * s, nameW, rowH * 0.5f), entry.Name, _rowName);
                // No count text until Tick has counted this output at least once.
                string count = entry.Count >= 0 ? Translation.T("pp_in_chests", entry.Count.ToString(CultureInfo.InvariantCulture)) : "";
                QolUi.Label(new Rect(nx, row.y + rowH * 0.5f, nameW, rowH * 0.45f), count, _rowMeta);

                float sx = nx + nameW + 6f * s;
                // The slider track takes whatever width the name, both buttons and the value label
                // leave.
                float trackW = row.xMax - sx - btn * 2f - valueW - 18f * s;
                float btnY = row.y + (rowH - btn) * 0.5f;

                // Holding Shift moves the limit by 10 instead of 1; the new value goes to SetLimit
                // as value ± step.
                int step = Event.current.shift ? 10 : 1;
                if (QolUi.Button(new Rect(sx, btnY, btn, btn), "-", 0, !_readOnly && value > 0))
                {
                    _cfg.SetLimit(entry.Prefab, value - step);
                    _drag = null;
                    Commit();
                }

                Rect track = new Rect(sx + btn + 6f * s, row.y + (rowH - 28f * s) * 0.5f, trackW, 28f * s);
                bool released;
                bool was = GUI.enabled;
                GUI.enabled = was && !_readOnly;
                // GUI.enabled is lowered only around the slider, so Slider sees a disabled state
                // when read-only, and the old state is restored afterwards.
                int v = Mathf.RoundToInt(Slider(track, value, 0f, 1000f, out released));
                GUI.enabled = was;
                // While dragging, only _drag and _dragValue change. On release the value is stored
                // and committed once, so one drag makes one write.
                if (v != value || released)
                {
                    _drag = entry;
                    _dragValue = Mathf.Clamp(v, 0, 1000);
                    if (released)
                    {
                        _drag = null;
                        _cfg.SetLimit(entry.Prefab, _dragValue);
                        Commit();
                    }
                }

                if (QolUi.Button(new Rect(track.xMax + 6f * s, btnY, btn, btn), "+", 0, !_readOnly && value < 1000))
                {
                    _cfg.SetLimit(entry.Prefab, value + step);
                    _drag = null;
                    Commit();
                }

                Rect valueRect = new Rect(row.xMax - valueW, btnY, valueW, btn);
                // A limit of 0 is shown as the no-limit text in a dim colour.
                _value.normal.textColor = value > 0 ? QolUi.Gold : QolUi.Dim;
                QolUi.Label(valueRect, value > 0 ? value.ToString(CultureInfo.InvariantCulture) : Translation.T("pp_no_limit"), _value);
            }
        }

        // A horizontal drag control. Returns the new value, and reports in released when the mouse comes up,
        // so the caller writes once per drag and not on every pixel.
        internal static float Slider(Rect rect, float value, float min, float max, out bool released)
        {
            released = false;
            // A new control id is taken on every call, so the sliders must be drawn in the same
            // order in every event for mouse capture to stay on the right one.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            float span = max - min;

            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    // A left click inside takes mouse capture and jumps straight to the clicked
                    // spot. Example: rect x 100, width 200, click at 150 with range 0–1000 gives
                    // 250.
                    if (GUI.enabled && e.button == 0 && rect.Contains(e.mousePosition) && span > 0f)
                    {
                        GUIUtility.hotControl = id;
                        value = min + Mathf.Clamp01((e.mousePosition.x - rect.x) / rect.width) * span;
                        e.Use();
                    }
                    break;

                case EventType.MouseDrag:
                    // Dragging moves the value only for the slider holding capture; a position
                    // outside the track clamps to min or max.
                    if (GUIUtility.hotControl == id && span > 0f)
                    {
                        value = min + Mathf.Clamp01((e.mousePosition.x - rect.x) / rect.width) * span;
                        e.Use();
                    }
                    break;

                case EventType.MouseUp:
                    // Release is reported only to the slider that held capture.
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        released = true;
                        e.Use();
                    }
                    break;

                case EventType.Repaint:
                    float s = QolUi.Scale;
                    // The fill fraction is clamped, so values outside the range draw as empty or
                    // full.
                    float f = span > 0f ? Mathf.Clamp01((value - min) / span) : 0f;
                    float trackH = Mathf.Max(3f, 6f * s);
                    Rect trackRect = new Rect(rect.x, rect.y + (rect.height - trackH) * 0.5f, rect.width, trackH);
                    float dim = GUI.enabled ? 1f : 0.45f;

                    QolUi.Fill(trackRect, new Color(0.2f, 0.17f, 0.13f, dim));
                    QolUi.Fill(new Rect(trackRect.x, trackRect.y, trackRect.width * f, trackRect.height), new Color(0.78f, 0.52f, 0.08f, dim));

                    float kw = Mathf.Max(6f, 12f * s);
                    float kh = rect.height * 0.75f;
                    bool active = GUIUtility.hotControl == id || GUI.enabled && rect.Contains(e.mousePosition);
                    // The knob is centred on the end of the filled part and lights up while held
                    // or hovered.
                    QolUi.Fill(new Rect(trackRect.x + trackRect.width * f - kw * 0.5f, rect.y + (rect.height - kh) * 0.5f, kw, kh),
                        active ? new Color(1f, 0.82f, 0.35f, dim) : new Color(0.9f, 0.87f, 0.8f, dim));
                    break;
            }

            return value;
        }
    }
}
