/*
 * Detects an idle local player and holds them behind a four-digit code window until they type it.
 * Capture feeds key and mouse presses into Down, which drops held-key repeats, marks activity and
 * logs real presses into the Pattern ring. Tick runs each frame: it reads mouse and sticks, tracks
 * where the player stands, and opens the challenge on a timeout or when presses keep a steady
 * machine rhythm. While the window is open the player's ZDO carries an away flag, the two
 * TakeInput postfixes block game input, and after 60 s the client may ask the server to kick it;
 * OnKick kicks only a sender whose own character is flagged. Draw shows the window and the tags
 * over other players that ScanAway found flagged.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace UltimateQOL
{
    internal static class AntiAfk
    {
        /// <summary>
        /// RPC name passed, with OnKick as its handler, to ServerAuth.ToServer when the kick is
        /// requested.
        /// </summary>
        internal const string RpcKick = "Cynotix.UQ.AfkKick";
        /// <summary>
        /// Key of the away bool in a player's ZDO; a stable hash so every peer computes the same
        /// int for it.
        /// </summary>
        internal static readonly int AfkHash = "Cynotix.UQ.afk".GetStableHashCode();

        // Seconds the code stays open before a kick may be requested.
        private const float ChallengeSeconds = 60f;
        /// <summary>
        /// GUI control name of the code text field, used for every focus check and for
        /// GUI.FocusControl.
        /// </summary>
        private const string CodeControl = "uq_afk_code";

        // ---- code --------------------------------------------------------------------------------
        private static string _code = "";
        /// <summary>
        /// Digits entered so far; Digits keeps it at four or fewer.
        /// </summary>
        private static string _typed = "";
        private static float _lastActive = -1f;   // keys, clicks, mouse or sticks
        private static float _lastLook = -1f;     // aiming or chatting: a key-mash never resets this
        private static float _spotSince = -1f;    // when the player's stood still (within a flat radius)
        private static int _reason;               // 1 = timed out, 2 = pattern
        /// <summary>
        /// Wrong submissions since the code was last made; the third one makes a new code and
        /// resets this to zero.
        /// </summary>
        private static int _wrong;
        /// <summary>
        /// Switches the info line to the wrong-code text; stays set until the next Open.
        /// </summary>
        private static bool _wrongShown;
        /// <summary>
        /// realtimeSinceStartup when the window opened; the kick countdown runs from here, and a
        /// new code after wrong tries does not move it.
        /// </summary>
        private static float _shownAt;
        /// <summary>
        /// Earliest time the next Pattern.Machine test may run.
        /// </summary>
        private static float _nextPattern;
        /// <summary>
        /// Distinct key ids pressed since the last activity; because it is a set, mashing one key
        /// adds one entry and never reaches the three that count as activity.
        /// </summary>
        private static readonly HashSet<int> KeysSinceMouse = new HashSet<int>();
        private static Vector3 _spot;
        private const float SpotRadius = 3f;      // m -- moving within this is "standing in place"
        private static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// Last press or repeat time per held key, keyed by key code or 1000 plus a mouse button.
        /// </summary>
        private static readonly Dictionary<int, float> Held = new Dictionary<int, float>();
        /// <summary>
        /// True only when this class switched QolUi.Modal on, so Close never clears a modal that
        /// something else set.
        /// </summary>
        private static bool _ownsModal;
        /// <summary>
        /// Stops a second kick request for the same window; cleared by Open.
        /// </summary>
        private static bool _kickSent;
        /// <summary>
        /// Mirrors the last away value written to the player's ZDO, so SetFlag writes only on
        /// change.
        /// </summary>
        private static bool _flagged;
        /// <summary>
        /// Smoothed frame time in seconds, starting near 60 fps, used for the Pattern timing
        /// tolerance.
        /// </summary>
        private static float _frame = 0.016f;

        internal static bool On { get { return Cfg.AfkEnabled != null && Cfg.AfkEnabled.Value; } }
        /// <summary>
        /// Read by the TakeInput patches and by SharedXp to stop input and shared experience while
        /// the window is open.
        /// </summary>
        internal static bool Challenge { get; private set; }

        // ---- Input capture ------------------------------------------------------------------------

        internal static void Capture()
        {
            // Event.current exists only while a GUI event is being handled.
            if (!On) return;
            Event e = Event.current;
            if (e == null) return;
            switch (e.type)
            {
                case EventType.KeyDown:
                    if (e.keyCode != KeyCode.None) Down((int)e.keyCode);
                    break;
                case EventType.KeyUp:
                    // Forgetting the key on release makes its next KeyDown a fresh press.
                    Held.Remove((int)e.keyCode);
                    break;
                case EventType.MouseDown:
                    // Mouse buttons go in as 1000 plus the button index, sharing Held and Pattern
                    // with key codes.
                    Down(1000 + e.button);
                    break;
                case EventType.MouseUp:
                    Held.Remove(1000 + e.button);
                    break;
            }
        }

        private static void Down(int key)
        {
            float now = Time.realtimeSinceStartup;
            float prev;
            // A KeyDown for a key seen less than 0.6 s ago is a repeat. Each repeat refreshes the
            // time, so a key held down keeps counting as a repeat until its KeyUp arrives.
            bool auto = Held.TryGetValue(key, out prev) && now - prev < 0.6f; // OS repeat, not a new press
            Held[key] = now;
            if (auto) return;
            if (Held.Count > 64) Held.Clear(); // a missed KeyUp never lets this grow
            // Only real presses reach the rhythm ring and the distinct-key set.
            Pattern.Add(key, now);
            KeysSinceMouse.Add(key);
            // Three distinct keys without aiming in between count as activity.
            if (KeysSinceMouse.Count >= 3) Active(now);
            // Typing in chat counts as activity and as aiming.
            try { if (Chat.instance != null && Chat.instance.HasFocus()) { Active(now); _lastLook = now; } } catch { }
        }

        /// <summary>
        /// Resets the idle clock and starts the three-distinct-keys count over.
        /// </summary>
        private static void Active(float now)
        {
            _lastActive = now;
            KeysSinceMouse.Clear();
        }

        /// <summary>
        /// Runs each frame. Input is read before the clocks are armed and the limits tested, so a
        /// frame's own movement counts before a timeout is judged.
        /// </summary>
        internal static void Tick()
        {
            // With the feature off, the window closes, the flag is cleared and the clocks are
            // disarmed, so turning it back on starts a fresh idle period.
            if (!On)
            {
                if (Challenge) Close();
                Unflag();
                _lastActive = _lastLook = _spotSince = -1f; Away.Clear();
                return;
            }
            Player p = Player.m_localPlayer; ZNet net = ZNet.instance;
            float now = UnityEngine.Time.realtimeSinceStartup;
            // Exponential smoothing with weight 0.05 of the clamped delta: from 0.016, one 0.5 s
            // hitch (clamped to 0.2) gives 0.016 + 0.05 × 0.184 ≈ 0.025.
            _frame = Mathf.Lerp(_frame, Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.2f), 0.05f);
            // A connected client, or a server with at least one peer, counts as online; a host
            // playing alone is never challenged.
            bool online = net != null && (!net.IsServer() || net.GetPeers().Count > 0);
            // With no player or offline, everything is reset, including the Pattern ring, so
            // presses from before the session never count.
            if (p == null || !online)
            {
                if (Challenge) Close();
                Unflag();
                Away.Clear();
                _lastActive = _lastLook = _spotSince = -1f;
                Pattern.Clear();
                return;
            }
            // Mouse and controller sticks count as movement; the sticks are read against a small dead zone.
            try
            {
                // 2.25 is a mouse delta of length 1.5; smaller jitter counts as nothing.
                if (ZInput.GetMouseDelta().sqrMagnitude > 2.25f) { Active(now); _lastLook = now; }
                if (ZInput.IsGamepadActive())
                {
                    // 0.04 is a stick length of 0.2. The right stick aims and counts as look; the
                    // left stick and triggers count only as activity, and are read only when the
                    // right stick is idle.
                    if (ZInput.GetJoyRightStick().sqrMagnitude > 0.04f) { Active(now); _lastLook = now; }
                    else if (ZInput.GetJoyLeftStick().sqrMagnitude > 0.04f || ZInput.GetJoyLTrigger() > 0.2f || ZInput.GetJoyRTrigger() > 0.2f) Active(now);
                }
            }
            catch { }
            // Other players' away flags are read for the tags.
            ScanAway(now);
            if (_lastActive < 0) _lastActive = now;   // arm the idle clock on the first-ever game frame
            if (_lastLook < 0) _lastLook = now;
            // Standing in one spot while only re-aiming still counts as away.
            Vector3 where = p.transform.position;
            // The spot clock restarts whenever the player moves more than 3 m (squared 9) from
            // where it last started.
            if (_spotSince < 0 || (where - _spot).sqrMagnitude > SpotRadius * SpotRadius) { _spot = where; _spotSince = now; }

            if (!Challenge)
            {
                // Dead, sleeping, cutscene, teleport, free or build camera and placement keep the
                // clocks fresh and clear the flag; the early return also skips any kick request.
                if (p.IsDead() || p.IsSleeping() || p.InCutscene() || p.IsTeleporting() || AdminFreecam.Active || BuildCam.Active || p.InPlaceMode()) { _lastActive = _lastLook = now; _spotSince = -1f; Pattern.Clear(); SetFlag(p, false); return; }

                // Minutes times 60 seconds, with a floor of five minutes: 10 gives 600 s, 2 is
                // raised to 5 and gives 300 s.
                float awayLimit = Mathf.Max(5, Cfg.AfkMinutes != null ? Cfg.AfkMinutes.Value : 10) * ChallengeSeconds;
                // Either no activity at all, or neither aiming nor leaving the spot. With a 600 s
                // limit, last look 100, spot since 250 and now 850: 850 − max(100, 250) = 600, so
                // the window opens.
                if (now - _lastActive >= awayLimit || now - Mathf.Max(_lastLook, _spotSince) >= awayLimit) Open(1, now);
                else if (Cfg.AfkPatterns != null && Cfg.AfkPatterns.Value && now >= _nextPattern)
                {
                    _nextPattern = now + 5f;   // the pattern test runs at most every five seconds
                    // Reason 2 marks a window opened by the rhythm test.
                    if (Pattern.Machine(_frame)) Open(2, now);
                }
            }
            else if (!QolUi.Modal)
            {
                // Takes the modal back if it was lost while the window stays open.
                QolUi.Modal = true; _ownsModal = true;
            }

            // Ask the server for the kick once, 60 s after the code appeared.
            if (Challenge && Cfg.AfkKick != null && Cfg.AfkKick.Value && !_kickSent && now - _shownAt >= ChallengeSeconds)
            {
                _kickSent = true;
                ServerAuth.ToServer(RpcKick, new ZPackage(), OnKick);
            }

            // The flag follows Challenge; SetFlag writes only when that differs from the last
            // write.
            SetFlag(p, Challenge);
        }

        // ---- The window -----------------------------------------------------------------------------

        private static void Open(int reason, float now)
        {
            // Random.Next excludes its upper bound, so the code is always 1000–9999, four digits.
            Challenge = true; _reason = reason;
            _code = Rng.Next(1000, 10000).ToString(CultureInfo.InvariantCulture);
            _typed = ""; _wrong = 0; _wrongShown = false;
            _shownAt = now;
            _kickSent = false;
            // Clearing the ring keeps presses from before the window out of the next rhythm test.
            Pattern.Clear();
            if (!QolUi.Modal) { QolUi.Modal = true; _ownsModal = true; }
        }

        private static void Close()
        {
            Challenge = false; _typed = "";
            // Setting both clocks to now stops the window from reopening on the next Tick.
            _lastActive = _lastLook = UnityEngine.Time.realtimeSinceStartup; _spotSince = -1f;
            KeysSinceMouse.Clear();
            Pattern.Clear();
            if (_ownsModal) { QolUi.Modal = false; _ownsModal = false; }
        }

        private static string Digits(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var b = new StringBuilder(4);
            // Keeps only the first four digits: "a1b2c3d4e5" gives "1234".
            for (int i = 0; i < s.Length && b.Length < 4; i++) if (s[i] >= '0' && s[i] <= '9') b.Append(s[i]);
            return b.ToString();
        }

        private static void Submit()
        {
            // A match closes the window; anything else counts as wrong.
            if ((_typed ?? "").Trim() == _code) { Close(); return; }
            _typed = ""; _wrongShown = true;
            // On the third wrong try the count resets and a new code appears, but the kick timer
            // keeps running.
            if (++_wrong >= 3) { _wrong = 0; _code = Rng.Next(1000, 10000).ToString(CultureInfo.InvariantCulture); }
        }

        // ---- Host-readable presence ---------------------------------------------------------------

        private static void SetFlag(Player p, bool on)
        {
            // Repeated calls with the same value cost nothing.
            if (on == _flagged) return;
            try
            {
                ZDO z = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(p.GetZDOID()) : null;
                // Only the owner of the ZDO writes to it; without ownership _flagged stays as it
                // was, so the write is tried again on the next call.
                if (z == null || !z.IsOwner()) return;
                z.Set(AfkHash, on);   // owner write only
                _flagged = on; return;
            }
            catch { }
        }

        private static void Unflag()
        {
            if (!_flagged) return;
            Player p = Player.m_localPlayer;
            // With no local player there is no ZDO to clear, so the flag is just forgotten
            // locally.
            if (p != null) SetFlag(p, false); else _flagged = false;
        }

        /// <summary>
        /// A missing ZDO reads as not away.
        /// </summary>
        internal static bool IsAway(ZDO zdo) { return zdo != null && zdo.GetBool(AfkHash, false); }

        // ---- Server side --------------------------------------------------------------------------

        // Disconnects the sender only if its own character carries the away flag.
        internal static void OnKick(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                // Only a server with the feature and kicking enabled acts on the request.
                if (net == null || !net.IsServer() || !On || Cfg.AfkKick == null || !Cfg.AfkKick.Value) return;
                ZNetPeer p = net.GetPeer(sender); if (p == null) return;
                // The sender's own character must carry the away flag, so a request can only get
                // its own sender kicked, and only while its window is open.
                if (!IsAway(ZDOMan.instance != null ? ZDOMan.instance.GetZDO(p.m_characterID) : null)) return;
                Plugin.Log("Anti-AFK: disconnecting " + p.m_playerName + " (the code was not typed in time).");
                Management.NoticeAndKick(p, 1, Management.KeyRef("uq_name"), Management.KeyRef("kick_reason_afk"));
            }
            catch (Exception e) { Plugin.Warn("Anti-AFK kick: " + e.Message); }
        }

        private static void ScanAway(float now)
        {
            // Limits the ZDO reads to once a second; the tags may lag by up to that long.
            if (now < _nextAwayScan) return;   // once a second
            _nextAwayScan = now + 1f;
            // The list is rebuilt from scratch each scan; without a ZDOMan it stays empty and no
            // tags are drawn.
            Away.Clear();
            if (ZDOMan.instance == null) return;
            Player mine = Player.m_localPlayer;
            List<Player> all = Player.GetAllPlayers();
            for (int i = 0; i < all.Count; i++)
            {
                Player p = all[i];
                // The local player is never tagged.
                if (p == null || p == mine) continue;
                if (IsAway(ZDOMan.instance.GetZDO(p.GetZDOID()))) Away.Add(p);
            }
            // The translated tag is fetched only when someone is actually away.
            if (Away.Count > 0) _tagText = Translation.T("afk_tag");
        }
        private static float _nextAwayScan;

        // ---- Drawing ------------------------------------------------------------------------------

        internal static void Draw()
        {
            if (!On) return;
            DrawTags();
            if (!Challenge) return;
            // GameLook is set only around the window and restored in finally, even if drawing
            // throws.
            QolUi.GameLook = true;
            try { DrawWindow(); }
            finally { QolUi.GameLook = false; }
        }

        private static void DrawWindow()
        {
            QolUi.Ensure();
            // Scale fits the 460 × 262 window with an 8 px margin on each side. At Scale 2 on 800
            // × 480: 784/460 ≈ 1.70 and 464/262 ≈ 1.77, so s ≈ 1.70.
            float s = Mathf.Min(QolUi.Scale, (Screen.width - 16f) / 460f, (Screen.height - 16f) / 262f), pad = 22f * s;
            float w = 460f * s, h = 262f * s;
            // 0.42 of the free height places the window slightly above center.
            Rect r = new Rect((Screen.width - w) * 0.5f, (Screen.height - h) * 0.42f, w, h);
            QolUi.Window(r);
            float cx = r.x + pad, cw = w - pad * 2f, y = r.y + pad;
            QolUi.Label(new Rect(cx, y, cw, 30 * s), Translation.T("afk_title"), QolUi.Title); y += 34 * s;
            QolUi.Label(new Rect(cx, y, cw, 40 * s), Translation.T("afk_reason"), QolUi.Desc); y += 42 * s;
            // The code style is rebuilt only when its scaled font size changes.
            if (_codeStyle == null || _codeStyle.fontSize != Mathf.RoundToInt(30f * s)) { _codeStyle = new GUIStyle(QolUi.Title) { fontSize = Mathf.RoundToInt(30f * s), alignment = TextAnchor.MiddleCenter }; }
            QolUi.Label(new Rect(cx, y, cw * 0.45f, 40 * s), _code, _codeStyle);

            // Enter submits while the field has focus.
            Event ev = Event.current;
            // Use() consumes the key so the text field does not act on it as well.
            if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter) && QolUi.HasFocus(CodeControl)) { Submit(); ev.Use(); }
            // Digits typed while the field is not focused still go into the code.
            if (ev.type == EventType.KeyDown && !QolUi.HasFocus(CodeControl) && ev.character >= '0' && ev.character <= '9') { _typed = Digits(_typed + ev.character); ev.Use(); if (_typed.Length == 4) Submit(); if (!Challenge) return; }

            string typed = QolUi.TextField(new Rect(cx + cw * 0.5f, y + 4 * s, cw * 0.5f, 32 * s), CodeControl, _typed, 4);
            // Edits in the field are filtered to digits, and a fourth digit submits at once.
            if (!string.Equals(typed, _typed, StringComparison.Ordinal)) { _typed = Digits(typed); if (_typed.Length == 4) Submit(); }
            if (!Challenge) return;
            // Focus is forced back onto the field on Repaint, so typing always lands in it.
            if (!QolUi.HasFocus(CodeControl) && ev.type == EventType.Repaint) GUI.FocusControl(CodeControl);
            y += 48f * s;

            bool kick = Cfg.AfkKick != null && Cfg.AfkKick.Value;
            // Whole seconds left, rounded up: shown at 100, now 130.2, gives 30. It is −1 when
            // kicking is off.
            int left = kick ? Mathf.Max(0, Mathf.CeilToInt(ChallengeSeconds - (Time.realtimeSinceStartup - _shownAt))) : -1;
            // The info text is rebuilt only when the seconds, the wrong-code state or the
            // translation version change, not every GUI event.
            if (_info == null || left != _infoLeft || _wrongShown != _infoWrong || _infoLang != Translation.Version)
            {
                _infoLeft = left; _infoWrong = _wrongShown; _infoLang = Translation.Version;
                _info = (_wrongShown ? Translation.T("afk_wrong") + "  " : Translation.T("afk_type_code") + "  ") + (kick ? Translation.T("afk_kick_in", left) : Translation.T("afk_locked"));
            }
            QolUi.Label(new Rect(cx, y, cw, 36 * s), _info, QolUi.Meta);
            y += 40f * s;
            // The confirm button submits whatever is typed, including fewer than four digits,
            // which counts as wrong.
            if (QolUi.Button(new Rect(r.xMax - pad - 140 * s, y, 140 * s, 32 * s), Translation.T("afk_confirm"), 1, true))
                Submit();
        }

        private static string _info;
        private static bool _infoWrong;
        /// <summary>
        /// −2 and −1 never match a real value, so the first draw always builds the text.
        /// </summary>
        private static int _infoLeft = -2, _infoLang = -1;
        /// <summary>
        /// Other players found flagged by the last ScanAway.
        /// </summary>
        private static readonly List<Player> Away = new List<Player>(4);
        /// <summary>
        /// Used until the first scan that finds someone away fetches the translation.
        /// </summary>
        private static string _tagText = "AFK";
        private static GUIStyle _tag, _codeStyle;

        private static void DrawTags()
        {
            // Tags are drawn only on Repaint.
            if (Away.Count == 0 || Event.current.type != EventType.Repaint) return;
            Camera cam = Utils.GetMainCamera(); if (cam == null) return;
            if (_tag == null) { _tag = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, wordWrap = false, clipping = TextClipping.Overflow }; }
            _tag.fontSize = Mathf.RoundToInt(18f * QolUi.Scale);
            Vector3 camPos = cam.transform.position;
            Color oc = GUI.color;
            for (int i = 0; i < Away.Count; i++)
            {
                Player p = Away[i]; if (p == null) continue;
                Vector3 above = p.transform.position + Vector3.up * 2.3f;
                // Players more than 50 m from the camera and points behind it (z ≤ 0) get no tag.
                if ((above - camPos).sqrMagnitude > 50f * 50f) continue;
                Vector3 s = cam.WorldToScreenPoint(above); if (s.z <= 0f) continue;
                float scale = QolUi.Scale;
                // Screen y runs upward and GUI y downward, hence Screen.height − s.y; the 180 × 28
                // box is centered on the point.
                Rect r = new Rect(s.x - 90f * scale, Screen.height - s.y - 14f * scale, 180f * scale, 28f * scale);
                GUI.color = new Color(0f, 0f, 0f, 0.8f);
                // A dark copy offset by 1.5 scaled pixels draws first as a shadow.
                GUI.Label(new Rect(r.x + 1.5f * scale, r.y + 1.5f * scale, r.width, r.height), _tagText, _tag);
                GUI.color = new Color(1f, 0.75f, 0.15f, 1f);
                GUI.Label(r, _tagText, _tag);
            }
            // Restores the GUI color for whatever draws next.
            GUI.color = oc;
        }

        // ---- Machine-pattern detection ------------------------------------------------------------

        // A fixed-size, allocation-free ring of the most recent real key events.
        private static class Pattern
        {
            /// <summary>
            /// Keys and Times form the ring; K and T are scratch copies in time order, reused so no
            /// test allocates.
            /// </summary>
            private const int Size = 96;
            private static readonly int[] Keys = new int[Size];
            private static readonly float[] Times = new float[Size];
            private static int _head, _count;
            private static readonly int[] K = new int[Size];
            private static readonly float[] T = new float[Size];

            internal static void Add(int key, float t)
            {
                // Once the ring is full the oldest entry is overwritten.
                Keys[_head] = key; Times[_head] = t; _head = (_head + 1) % Size;
                if (_count < Size) _count++;
            }

            /// <summary>
            /// Only the counters reset; old slots are overwritten by later Adds.
            /// </summary>
            internal static void Clear() { _count = 0; _head = 0; }

            // True only when some recent phrase of at most six keys has repeated at one steady period,
            // over at least the challenge window.
            internal static bool Machine(float frame)
            {
                // At least 40 presses are needed before any test.
                int n = _count; if (n < 40) return false;
                // Index of the oldest entry in the ring.
                int start = (_head - n + Size) % Size;
                for (int i = 0; i < n; i++) { int j = (start + i) % Size; K[i] = Keys[j]; T[i] = Times[j]; }
                // The kept presses must span at least 60 s.
                if (T[n - 1] - T[0] < ChallengeSeconds) return false;
                // Allowed scatter: 0.9 of the measured frame time, at least 25 ms.
                float tol = Mathf.Max(0.025f, 0.9f * frame);
                for (int p = 1; p <= 6; p++)
                {
                    // With a full ring of 96, phrase lengths 1 to 3 are tried (96/3 = 32); length
                    // 4 gives 24 and ends the loop.
                    if (n / p < 30) break;   // fewer than 30 repeats is too few
                    int same = 0;
                    // Counts positions whose key differs from the one p earlier. With 96 presses
                    // and p = 2, at most 94/20 = 4 may differ.
                    for (int i = p; i < n; i++) if (K[i] != K[i - p]) same++;
                    if (same > (n - p) / 20) continue;   // the phrase is not actually repeating
                    bool ok = true;
                    // Every position in the phrase must keep a period of at least 0.15 s with
                    // scatter within tolerance; one bad position rejects this length.
                    for (int r = 0; r < p && ok; r++)
                    {
                        Fit(r, p, n, out float rms, out float period);
                        if (period < 0.15f || rms > tol) ok = false;
                    }
                    if (ok) return true;
                }
                return false;
            }

            // Ordinary least squares RMS of time against index over one phase.
            private static void Fit(int r, int p, int n, out float rms, out float period)
            {
                // x is the repetition count c and y the time since the phase's first press, so the
                // fitted slope b is the period in seconds.
                double sn = 0, st = 0, sii = 0, si = 0;
                int c = 0; double t0 = T[r];
                for (int i = r; i < n; i += p) { double ii = c, y = T[i] - t0; sn += ii; st += y; sii += ii * ii; si += ii * y; c++; }
                double d = c * sii - sn * sn;
                // Fewer than three points, or no spread in x, gives an infinite error, which fails
                // the tolerance test.
                if (c < 3 || d <= 0) { rms = float.MaxValue; period = 0f; return; }
                double b = (c * si - sn * st) / d, a = (st - b * sn) / c, e = 0;
                int i2 = 0;
                for (int i = r; i < n; i += p) { double y = T[i] - t0, pred = a + b * i2; e += (y - pred) * (y - pred); i2++; }
                rms = (float)Math.Sqrt(e / c);
                period = (float)b;
            }
        }
    }

    /// <summary>
    /// While the window is open the player's own input is reported as not taken, so the game
    /// ignores it.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class AntiAfkPlayerInput { private static void Postfix(ref bool __result) { if (AntiAfk.Challenge) __result = false; } }

    /// <summary>
    /// Same for the player controller overload that takes a bool.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput", new Type[] { typeof(bool) })]
    internal static class AntiAfkControllerInput { private static void Postfix(ref bool __result) { if (AntiAfk.Challenge) __result = false; } }
}
