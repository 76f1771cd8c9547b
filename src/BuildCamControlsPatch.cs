using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL {
    [HarmonyPatch(typeof(Player), "SetControls")]
    internal static class BuildCamControlsPatch {
        private static readonly AccessTools.FieldRef<Player, bool> AutoRun = SafeRef();

        private static AccessTools.FieldRef<Player, bool> SafeRef() {
            try {
                // Returns null when the field is absent, which makes StopAutoRun do nothing
                // instead of throwing.
                return AccessTools.Field(typeof(Player), "m_autoRun") != null ? AccessTools.FieldRefAccess<Player, bool>("m_autoRun") : null;
            } catch { return null; }
        }

        internal static bool Frozen(Player p) {
            // Any of the three modes freezes input, but only for the local player.
            return (BuildCam.Active || AdminFreecam.Active || AntiAfk.Challenge) && p != null && ReferenceEquals(p, Player.m_localPlayer);
        }

        internal static void StopAutoRun(Player p) {
            if ((object)AutoRun != null && p != null) AutoRun(p) = false;
        }

        private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
                                   ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
                                   ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge) {
            if (!Frozen(__instance)) return;
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            block = blockHold = jump = crouch = run = autoRun = dodge = false;
            // The stored auto-run field is cleared as well, so auto-run already set on the player
            // cannot keep moving it.
            StopAutoRun(__instance);
        }
    }

    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    internal static class BuildCamControllerPatch {
        private static void Postfix() {
            try {
                Player p = Player.m_localPlayer;
                if (!BuildCamControlsPatch.Frozen(p)) return;
                BuildCamControlsPatch.StopAutoRun(p);
                // Only the build camera zeroes the controller here. The other two modes just stop
                // auto-run.
                if (BuildCam.Active) BuildCamControls.Zero(p);
            } catch (System.Exception ex) { ErrorGuards.Once("p:BuildCamController", "Build camera controls: " + ex.Message); }
        }
    }

    // Vanilla measures the piece placement and removal range from the eye bone, so
    // while the build camera is active the eye is moved to the camera only inside
    // these range tests and put back in the finalizer.
    [HarmonyPatch]
    internal static class BuildCamReachPatch {
        private static readonly FieldInfo EyeField = AccessTools.Field(typeof(Character), "m_eye");
        private static Transform _eye;
        private static Vector3 _saved;
        private static bool _moved;

        private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() {
            string[] names = { "PieceRayTest", "RemovePiece" };
            for (int i = 0; i < names.Length; i++) {
                MethodBase m = BuildCamFind.Method(typeof(Player), names[i]);
                if (m != null) yield return m;
            }
        }

        private static void Prefix(Player __instance) {
            // Cleared on every call, so the finalizer restores the eye only when this call moved
            // it.
            _moved = false;
            // Only the local player under the build camera is affected. Without the eye field or a
            // camera, the vanilla range applies.
            if (!BuildCam.Active || !ReferenceEquals(__instance, Player.m_localPlayer) || EyeField == null || GameCamera.instance == null) return;
            Transform eye = EyeField.GetValue(__instance) as Transform;
            if (eye == null) return;
            _eye = eye; _saved = eye.position;
            eye.position = GameCamera.instance.transform.position;
            _moved = true;
        }

        /// <summary>
        /// A finalizer runs whether or not the patched method throws, so the eye is put back even
        /// on failure.
        /// </summary>
        private static void Finalizer() {
            if (!_moved) return;
            _moved = false;
            if (_eye != null) _eye.position = _saved;
        }
    }

    // During the anti-AFK challenge the local player cannot use items at all; while
    // the build camera is active, consumable items cannot be used.
    [HarmonyPatch]
    internal static class BuildCamUseItemPatch {
        private static MethodBase Find() {
            return GameAccess.FindMethod(typeof(Humanoid), "UseItem");
        }
        /// <summary>
        /// If UseItem is not found, the patch is not applied at all.
        /// </summary>
        private static bool Prepare() {
            return Find() != null;
        }
        private static MethodBase TargetMethod() { return Find(); }

        private static bool Prefix(Humanoid __instance, object[] __args) {
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return true;
            if (AntiAfk.Challenge) return false;
            if (!BuildCam.Active || __args == null) return true;
            // Every argument is scanned for item data, so the check does not depend on the
            // parameter order.
            for (int i = 0; i < __args.Length; i++) {
                // Returning false skips the original, so the item is not used.
                if (__args[i] is ItemDrop.ItemData it && it.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class BuildCamAttackPatch {
        private static void Postfix(Humanoid __instance, bool __result) {
            try {
                if (!__result || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
                var w = __instance.GetCurrentWeapon();
                if (w != null && w.m_shared != null && w.m_shared.m_buildPieces != null) return;   // build tools do not count
                BuildCam.NoteCombat();
            } catch {}
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class BuildCamHitPatch {
        private static void Postfix(Character __instance, HitData hit) {
            try {
                if (hit == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return;
                // Hits with no attacker or no damage do not count as being hit.
                if (hit.m_attacker.IsNone()) return;
                if (hit.GetTotalDamage() <= 0f) return;
                BuildCam.NoteHit();
            } catch {}
        }
    }

    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    internal static class BuildCamEnemyHudPatch {
        private static void Postfix(ref bool __result) {
            // Only hides bars that would be shown and never forces one to show.
            if (__result && BuildCam.Active && Cfg.BuildCamHideEnemies != null && Cfg.BuildCamHideEnemies.Value) __result = false;
        }
    }

    // Build station range as a percentage of each station's own build range:
    //   100 -> vanilla behavior.
    //   0   -> unlimited: the nearest matching station anywhere, or a placeholder
    //          station when none exists.
    //   any other value -> the station range scaled by that percentage.
    internal static class BuildRange {
        private static readonly FieldInfo AllStations = AccessTools.Field(typeof(CraftingStation), "m_allStations");
        private static System.Collections.IList _list;
        private static GameObject _dummyGo;
        private static CraftingStation _dummy;

        /// <summary>
        /// Without the config entry the value is 100, which means vanilla.
        /// </summary>
        internal static int Percent { get { return Cfg.BuildRadius == null ? 100 : Cfg.BuildRadius.Value; } }

        private static System.Collections.IList List() {
            if (_list == null && AllStations != null) { try { _list = AllStations.GetValue(null) as System.Collections.IList; } catch {} }
            return _list;
        }

        /// <summary>
        /// True means the result is final and may be null for "no station in range". False hands
        /// the check back to vanilla.
        /// </summary>
        internal static bool Resolve(string name, Vector3 point, out CraftingStation result) {
            result = null;
            int p = Percent;
            if (p == 100) return false;                       // vanilla behavior
            System.Collections.IList list = List();
            if (p == 0) {                                     // unlimited: nearest station; placeholder if none
                result = Closest(list, name, point, float.MaxValue) ?? Dummy(name, point);
                return true;
            }
            // Scaled mode cannot work without the station list and falls back to vanilla.
            // Unlimited mode still returns the placeholder.
            if (list == null) return false;
            // Example: 50% gives a factor of 0.5, so a station with a 20 m build range counts only
            // within 10 m.
            result = Closest(list, name, point, p / 100f);    // fraction of each station's own range
            return true;
        }

        private static CraftingStation Closest(System.Collections.IList list, string name, Vector3 point, float factor) {
            if (list == null) return null;
            // The unlimited mode is signalled by passing float.MaxValue as the factor.
            CraftingStation best = null; float bestSqr = float.MaxValue; bool unlimited = factor >= float.MaxValue;
            for (int i = 0; i < list.Count; i++) {
                CraftingStation s = list[i] as CraftingStation;
                if (s == null || s.m_name != name) continue;
                // Distance is horizontal only, and height is ignored. Squared values avoid a
                // square root. With dx 3 and dz 4, sq is 25, and that still counts for r = 5
                // because only sq > r*r is rejected.
                Vector3 p = s.transform.position; float dx = point.x - p.x, dz = point.z - p.z, sq = dx * dx + dz * dz;
                if (!unlimited) { float r = Range(s) * factor; if (sq > r * r) continue; }
                if (sq < bestSqr) { best = s; bestSqr = sq; }
            }
            return best;
        }

        private static float Range(CraftingStation s) {
            // If the method throws, the raw field value is used instead.
            try { return s.GetStationBuildRange(); } catch { return s.m_rangeBuild; }
        }

        // Placeholder for the unlimited mode when no matching station exists: an
        // inactive station created once and moved to the build point on each use.
        private static CraftingStation Dummy(string name, Vector3 point) {
            // Unity's null check also recreates the placeholder after it was destroyed.
            if (_dummy == null) {
                _dummyGo = new GameObject("UltimateQOL_NoStationNeeded");
                // Deactivated before the component is added, so the station's Awake and Start are
                // not run. DontDestroyOnLoad keeps it across scene loads.
                _dummyGo.SetActive(false);
                Object.DontDestroyOnLoad(_dummyGo);
                _dummy = _dummyGo.AddComponent<CraftingStation>();
            }
            // Renamed on every use so it always matches the requested station name.
            _dummy.m_name = name;
            if (_dummyGo != null) _dummyGo.transform.position = point;
            return _dummy;
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "HaveBuildStationInRange")]
    internal static class BuildRangeHavePatch {
        private static bool Prefix(string name, Vector3 point, ref CraftingStation __result) {
            try {
                CraftingStation s;
                // Skips the original and returns the resolved station, which may be null.
                if (BuildRange.Resolve(name, point, out s)) { __result = s; return false; }
            } catch (System.Exception ex) { ErrorGuards.Once("build_range", "Build station range: " + ex.Message); }
            // Reached at 100% and also after an exception.
            return true;                                      // 100% -> vanilla behavior
        }
    }

    // Moving / resizing of the build menu window ('bar/SelectionWindow'). A thin
    // transparent strip along the top serves as the drag area; the resize handle is in
    // the bottom right corner. Only the root's position and size are changed, never
    // its scale. The placement is saved to build_panel.txt. Everything degrades to
    // 'no effect': a missing window leaves the vanilla layout untouched.
    internal static class BuildPanelLayout {
        internal static bool MoveOn { get { return Cfg.BuildPanelMove != null && Cfg.BuildPanelMove.Value; } }
        internal static bool ResizeOn { get { return Cfg.BuildPanelResize != null && Cfg.BuildPanelResize.Value; } }

        private const string WindowPath = "bar/SelectionWindow";
        private static RectTransform _window; private static BuildPanelDragger _drag; private static BuildPanelResizer _size; private static GameObject _handle;
        private static GameObject _grab;
        private static Vector2 _origPos, _origSize, _movePos, _moveSize, _extra;
        private static bool _loaded;
        private static Sprite _corner;

        private static string FilePath { get { return System.IO.Path.Combine(ModPaths.Root, "build_panel.txt"); } }

        private static bool Sane(float v) {
            // A hand-edited/corrupted file must not be able to throw the window off-screen.
            return !float.IsNaN(v) && !float.IsInfinity(v) && Mathf.Abs(v) <= 20000f;
        }

        private static void Load() {
            // Marked loaded before reading, so a missing or bad file is tried only once.
            if (_loaded) return; _loaded = true;
            try {
                if (!System.IO.File.Exists(FilePath)) return;
                string[] t = System.IO.File.ReadAllText(FilePath).Trim().Split(new[] { ' ', '\t', '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
                // Fewer than four numbers leave the layout untouched, and extra tokens are
                // ignored.
                if (t.Length < 4) return;
                float px, py, sx, sy;
                if (float.TryParse(t[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out px)
                    && float.TryParse(t[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out py)
                    && float.TryParse(t[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out sx)
                    && float.TryParse(t[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out sy)) {
                    // All four values must pass, otherwise none are applied.
                    if (!Sane(px) || !Sane(py) || !Sane(sx) || !Sane(sy)) return;
                    _movePos = new Vector2(px, py); _moveSize = new Vector2(sx, sy);
                }
            } catch (System.Exception ex) { Plugin.Warn("build_panel.txt: " + ex.Message); }
        }

        private static void Save() {
            try {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                // Invariant culture keeps '.' as the decimal sign, so Load parses the file on any
                // locale.
                System.IO.File.WriteAllText(FilePath, string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1} {2} {3}", _movePos.x, _movePos.y, _moveSize.x, _moveSize.y));
            } catch (System.Exception ex) { Plugin.Warn("build_panel.txt: " + ex.Message); }
        }

        // Called every time the build menu is shown (cheap). Re-attaches on a new/rebuilt
        // window and re-arms the two components when the switches are turned back on.
        internal static void OnOpen(BuildUi ui) {
            if (ui == null) return;
            bool wanted = MoveOn || ResizeOn;
            // With both switches off and nothing attached, the window is never touched.
            if (!wanted && _window == null) return;            // everything off and never attached
            RectTransform win = ui.transform.Find(WindowPath) as RectTransform;
            if (win == null) {
                if (wanted) ErrorGuards.Once("bp:window", "Build menu: the window 'bar/SelectionWindow' was not found; it cannot be moved or resized.");
                return;
            }
            // A new or rebuilt window gets fresh components and newly captured original values.
            if (!ReferenceEquals(win, _window)) Attach(win);
            if (wanted) BringToFront(win);                  // so it is never drawn under the Minimap
            Load();
            // After the first Attach, _drag, _size and _handle are always set.
            _drag.enabled = MoveOn;
            _size.enabled = ResizeOn;
            _handle.SetActive(ResizeOn);
            if (_grab != null) { _grab.SetActive(MoveOn); _grab.transform.SetAsLastSibling(); }
            _handle.transform.SetAsLastSibling();           // keep the handle on top of the list
            // With resizing off, the extra size is zero and the window returns to its original
            // size.
            SetExtra(ResizeOn ? _moveSize : Vector2.zero);  // fresh open starts from the saved size
            if (wanted) ClampOnScreen(win);
        }

        // extra = current size - original size. The position compensation makes the window
        // grow around its pivot, so the saved move offset holds the true user position with
        // the pivot compensation excluded.
        internal static void SetExtra(Vector2 extra) {
            if (_window == null) return;
            // Only the change since the last call is passed on to the children, so calling again
            // with the same extra leaves them where they are.
            Vector2 prev = extra - _extra;
            _extra = extra;
            _window.sizeDelta = _origSize + extra;
            // Position is always rebuilt as original + saved move + pivot compensation. When
            // moving is off, the saved move is ignored but stays stored.
            _window.anchoredPosition = _origPos + (MoveOn ? _movePos : Vector2.zero) + Comp(extra);
            if (prev.sqrMagnitude > 0.0001f) FixChildren(_window, prev, 0);
        }

        private static Vector2 Comp(Vector2 extra) {
            Vector2 p = _window != null ? _window.pivot : new Vector2(0.5f, 0.5f);
            // Keeps the top-left corner fixed while the window grows to the right and down. With
            // pivot (0.5, 0.5) and extra (100, 40), the offset is (50, -20): half of the extra
            // width would go left, so the window is pushed right by 50, and half of the extra
            // height would go up, so it is pushed down by 20.
            return new Vector2(extra.x * p.x, -extra.y * (1f - p.y));
        }

        // Children anchored to a single point away from the edges are shifted per axis by
        // their anchor's share of the size step; stretching children pass their share of
        // the step on to their own children. Up to four levels deep.
        private static void FixChildren(RectTransform parent, Vector2 step, int depth) {
            // Depths 0 to 3 are processed, so at most four levels.
            if (depth > 3) return;
            for (int i = 0; i < parent.childCount; i++) {
                RectTransform c = parent.GetChild(i) as RectTransform;
                // The added grab strip and resize handle position themselves and must not be
                // shifted.
                if (c == null || c.name == "UQOLResizer" || c.name == "UQOLGrab") continue;
                Vector2 mn = c.anchorMin, mx = c.anchorMax, corr = Vector2.zero;
                Vector2 ap = c.anchoredPosition;
                // Point-anchored child inside the window: anchor x 0.5 and a step of 100 shift it
                // left by 50. Anchors at the edges (within 0.01) are left alone.
                if (Mathf.Approximately(mn.x, mx.x)) { if (mn.x > 0.01f && mn.x < 0.99f) ap.x -= mn.x * step.x; }
                else corr.x = (mx.x - mn.x) * step.x;
                // Y uses the distance from the top: anchor y 0.25 and a step of 40 move it up by
                // 30.
                if (Mathf.Approximately(mn.y, mx.y)) { if (mn.y > 0.01f && mn.y < 0.99f) ap.y += (1f - mn.y) * step.y; }
                else corr.y = (mx.y - mn.y) * step.y;
                c.anchoredPosition = ap;
                if (corr.sqrMagnitude > 0.0001f && c.childCount > 0) FixChildren(c, corr, depth + 1);
            }
        }

        // Build menu '(added from {mod})' line with colour tags: the 'added by' part
        // in white, the mod name in orange.
        internal static string OriginLine(string mod) {
            // The mod name replaces {0} in the translated text and is nested inside the white tag.
            return "<color=white>" + Translation.T("build_added_by").Replace("{0}", "<color=orange>" + mod + "</color>") + "</color>";
        }

        // Original window size, captured when attaching.
        internal static Vector2 Original { get { return _origSize; } }

        // Scale factor of the root canvas; 1 for a missing canvas or a factor near 0.
        internal static float Scale(RectTransform r) {
            Canvas c = r != null ? r.GetComponentInParent<Canvas>() : null;
            if (c != null && c.rootCanvas != null) c = c.rootCanvas;
            // Guards the division in the drag against a scale of zero.
            return c != null && c.scaleFactor > 0.01f ? c.scaleFactor : 1f;
        }

        // Keeps the window inside the root canvas. Returns true if it actually moved.
        // Measured in WORLD corners to account for the pivot-compensated offsets; skipped
        // if the canvas itself is tiny (not measured yet).
        internal static bool ClampOnScreen(RectTransform win) {
            try {
                if (win == null) return false;
                Canvas canvas = win.GetComponentInParent<Canvas>();
                if (canvas != null && canvas.rootCanvas != null) canvas = canvas.rootCanvas;
                RectTransform parent = canvas != null ? canvas.transform as RectTransform : null;
                RectTransform wp = win.parent as RectTransform;
                if (parent == null || wp == null) return false;
                Rect cr = parent.rect;
                // Example: a 600 wide window on a 500 wide frame gets its left edge put on the
                // frame's left edge. A 300 wide window sticking out 40 on the right moves left by
                // 40.
                if (cr.width < 10f || cr.height < 10f) return false;        // frame not measured yet
                Vector3[] w = new Vector3[4];
                win.GetWorldCorners(w);                       // worldspace: BL, TL, TR, BR
                float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                for (int i = 0; i < 4; i++) {
                    Vector3 lp = parent.InverseTransformPoint(w[i]);
                    if (lp.x < minX) minX = lp.x; if (lp.x > maxX) maxX = lp.x;
                    if (lp.y < minY) minY = lp.y; if (lp.y > maxY) maxY = lp.y;
                }
                float dx = 0f, dy = 0f;
                // If the window is larger than the frame, align its left and top edges with the frame.
                if (maxX - minX >= cr.width) dx = cr.xMin - minX; else if (minX < cr.xMin) dx = cr.xMin - minX; else if (maxX > cr.xMax) dx = cr.xMax - maxX;
                if (maxY - minY >= cr.height) dy = cr.yMax - maxY; else if (minY < cr.yMin) dy = cr.yMin - minY; else if (maxY > cr.yMax) dy = cr.yMax - maxY;
                if (Mathf.Abs(dx) < 0.01f && Mathf.Abs(dy) < 0.01f) return false;
                // The offset is measured in root-canvas units and is converted into the window
                // parent's units.
                float lossy = wp.lossyScale.x > 0.0001f ? parent.lossyScale.x / wp.lossyScale.x : 1f;
                win.anchoredPosition = win.anchoredPosition + new Vector2(dx * lossy, dy * lossy);
                return true;
            } catch { return false; }
        }

        // The drag saves the user's placement with the pivot compensation of the extra
        // size (Comp) removed, so a later size change never makes the window drift.
        internal static void Moved(Vector2 anchored) { _movePos = anchored - _origPos - Comp(_extra); Save(); }
        internal static void Resized(Vector2 sizeDelta) {
            _moveSize = sizeDelta - _origSize;
            Save();
            // Let the build menu rebuild its button navigation for the new size.
            try {
                Canvas.ForceUpdateCanvases();
                if (Hud.instance != null && Hud.instance.m_buildUi != null) {
                    // Looked up by name. If the method is not found, nothing is rebuilt.
                    var m = HarmonyLib.AccessTools.Method(typeof(BuildUi), "ConfigureButtonNavigation", null, null);
                    if (m != null) m.Invoke(Hud.instance.m_buildUi, null);
                }
            } catch {}
        }

        private static void BringToFront(RectTransform win) {
            try {
                Canvas root = win.GetComponentInParent<Canvas>();
                if (root != null && root.rootCanvas != null) root = root.rootCanvas;
                int top = root != null ? root.sortingOrder : 0;
                // The Minimap lives in its own top-level canvas (often the SAME sortingOrder):
                // a plain SetAsLastSibling cannot beat it. Overriding sorting on a canvas of
                // the window's own makes it outrank it.
                Minimap mm = Minimap.instance;
                if (mm != null) {
                    Canvas mc = mm.GetComponentInParent<Canvas>();
                    if (mc != null && mc.rootCanvas != null) mc = mc.rootCanvas;
                    // The highest order of the two root canvases is the one to beat.
                    if (mc != null && mc.sortingOrder > top) top = mc.sortingOrder;
                }
                Canvas wc = win.GetComponent<Canvas>();
                if (wc == null) wc = win.gameObject.AddComponent<Canvas>();
                // A nested canvas needs its own raycaster, otherwise its buttons stop receiving
                // clicks.
                if (win.GetComponent<UnityEngine.UI.GraphicRaycaster>() == null) win.gameObject.AddComponent<UnityEngine.UI.GraphicRaycaster>();
                // The cap keeps the value within Unity's 16-bit sorting order range.
                wc.overrideSorting = true; wc.sortingOrder = Mathf.Min(top + 1, 32000);
            } catch (System.Exception ex) { ErrorGuards.Once("bp:front", "Build menu: could not bring the window to the front: " + ex.Message); }
        }

        private static void Attach(RectTransform win) {
            _window = win; _extra = Vector2.zero;
            // Captured only here, so later resizes never change the baseline.
            _origPos = win.anchoredPosition; _origSize = win.sizeDelta;   // prefab values, captured once
            _drag = win.GetComponent<BuildPanelDragger>();
            if (_drag == null) _drag = win.gameObject.AddComponent<BuildPanelDragger>();
            _handle = null;
            // Existing children are reused by name, so attaching again adds no duplicates.
            Transform old = win.Find("UQOLResizer");
            if (old != null) _handle = old.gameObject;
            if (_handle == null) _handle = MakeHandle(win);
            _grab = null;
            Transform oldGrab = win.Find("UQOLGrab");
            if (oldGrab != null) _grab = oldGrab.gameObject;
            if (_grab == null) _grab = MakeGrab(win);
            _size = _handle.GetComponent<BuildPanelResizer>();
            if (_size == null) _size = _handle.AddComponent<BuildPanelResizer>();
        }

        // Nearly transparent 24px strip along the TOP of the window that drags the window.
        // ignoreLayout keeps it out of the layout.
        private static GameObject MakeGrab(RectTransform win) {
            var go = new GameObject("UQOLGrab", typeof(RectTransform));
            go.transform.SetParent(win, false);
            go.AddComponent<UnityEngine.UI.LayoutElement>().ignoreLayout = true;
            RectTransform r = go.GetComponent<RectTransform>();
            r.anchorMin = new Vector2(0f, 1f); r.anchorMax = new Vector2(1f, 1f);
            r.pivot = new Vector2(0.5f, 1f); r.sizeDelta = new Vector2(0f, 24f);
            r.anchoredPosition = Vector2.zero;
            var img = go.AddComponent<UnityEngine.UI.Image>();
            // Almost invisible, but still a raycast target, so it catches the drag.
            img.color = new Color(0f, 0f, 0f, 0.004f); img.raycastTarget = true;
            go.AddComponent<BuildPanelDragger>().Target = win;
            return go;
        }

        private static GameObject MakeHandle(RectTransform win) {
            GameObject go = new GameObject("UQOLResizer", typeof(RectTransform));
            go.transform.SetParent(win, false);
            go.AddComponent<UnityEngine.UI.LayoutElement>().ignoreLayout = true;   // not positioned by the layout
            RectTransform r = go.GetComponent<RectTransform>();
            r.anchorMin = new Vector2(1f, 0f); r.anchorMax = new Vector2(1f, 0f);
            r.pivot = new Vector2(1f, 0f);
            r.sizeDelta = new Vector2(26f, 26f);
            r.anchoredPosition = new Vector2(-6f, 6f);
            UnityEngine.UI.Image img = go.AddComponent<UnityEngine.UI.Image>();
            img.sprite = Corner(); img.color = new Color(1f, 0.85f, 0.45f, 0.35f);
            img.raycastTarget = true;
            return go;
        }

        // Triangular corner grip, generated once.
        private static Sprite Corner() {
            if (_corner != null) return _corner;
            Texture2D t = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++)
                t.SetPixel(x, y, x >= y ? Color.white : Color.clear);
            t.Apply();
            _corner = Sprite.Create(t, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
            _corner.hideFlags = HideFlags.HideAndDontSave;
            return _corner;
        }
    }

    // Drags the target window (or its own RectTransform) by the pointer delta,
    // converted into the root canvas's scale.
    internal sealed class BuildPanelDragger : MonoBehaviour, UnityEngine.EventSystems.IBeginDragHandler, UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IEndDragHandler {
        public RectTransform Target;
        private RectTransform Window { get { return Target != null ? Target : (RectTransform)transform; } }
        public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData e) { }
        public void OnDrag(UnityEngine.EventSystems.PointerEventData e) {
            RectTransform win = Window;
            // Pointer pixels are divided by the canvas scale: at scale 2, a 10 px move shifts the
            // window by 5 units.
            win.anchoredPosition = win.anchoredPosition + e.delta / BuildPanelLayout.Scale(win);
            BuildPanelLayout.ClampOnScreen(win);
        }
        /// <summary>
        /// The placement is saved only when the drag ends, not on every frame.
        /// </summary>
        public void OnEndDrag(UnityEngine.EventSystems.PointerEventData e) { BuildPanelLayout.Moved(Window.anchoredPosition); }
    }
}
