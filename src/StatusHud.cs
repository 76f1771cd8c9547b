using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using UltimateQOL;

namespace UltimateQOL
{
    /// <summary>
    /// Lays the status effects out as a list down the minimap's side when that option is on, otherwise as the
    /// standard columns. It moves the game's own icon objects and keeps the list clear of the ship's boxes.
    /// </summary>
    internal static class StatusHud
    {
        /// <summary>
        /// Resolved once, when the class loads. A null here (field absent from Hud) makes Apply
        /// return before touching anything.
        /// </summary>
        static readonly AccessTools.FieldRef<Hud, List<RectTransform>> ListF = Ref<List<RectTransform>>("m_statusEffects");

        static AccessTools.FieldRef<Hud, T> Ref<T>(string name)
        {
            // Checking for the field first turns a missing field into null instead of letting
            // FieldRefAccess throw.
            try { return AccessTools.Field(typeof(Hud), name) != null ? AccessTools.FieldRefAccess<Hud, T>(name) : null; }
            catch { return null; }
        }

        static readonly AccessTools.FieldRef<Hud, RectTransform> RootF = Ref<RectTransform>("m_statusEffectListRoot");
        static readonly AccessTools.FieldRef<Hud, float> SpaceF = Ref<float>("m_statusEffectSpacing");

        static RectTransform _root;
        static Vector2 _rootPos;
        static Vector3 _rootScale = Vector3.one;
        static RectTransform _first;
        static bool _rootChanged;
        static int _version = int.MinValue;
        static int _count = -1;
        static bool _columns;

        static int _listSig = int.MinValue;   // what the right-side list is currently sitting on
        static bool _wasList;
        static float _sigNext;                // no need to re-look at the layout sixty times a second

        const float IconSize = 30f;
        const float Gap = 8f;         // minimap to list
        const float FontSize = 18f;
        const float TimeAllowance = 56f;

        static readonly Type TmpType = AccessTools.TypeByName("TMPro.TMP_Text");
        static readonly PropertyInfo PrefH = TmpType != null ? AccessTools.Property(TmpType, "preferredHeight") : null;
        static readonly PropertyInfo PrefW = TmpType != null ? AccessTools.Property(TmpType, "preferredWidth") : null;

        internal static void Apply(Hud hud, List<StatusEffect> effects)
        {
            if (ListF == null || RootF == null || hud == null) return;
            // Option objects that were never filled in.
            if (Cfg.StatusRows == null || Cfg.StatusScale == null || Cfg.StatusOffsetX == null || Cfg.StatusOffsetY == null) return;
            RectTransform root = RootF(hud);
            List<RectTransform> list = ListF(hud);
            if (root == null || list == null) return;

            // A different root means a new HUD. The saved base position and scale belonged to the
            // old one, so they are read again and every cache is reset, forcing a full layout on
            // this pass.
            if (root != _root) { _root = root; _rootPos = root.anchoredPosition; _rootScale = root.localScale; _rootChanged = false; _columns = false; _wasList = false; _version = int.MinValue; }
            RectTransform firstNow = list.Count > 0 ? list[0] : null;
            int ver = Cfg.Version;

            bool wantList = Cfg.StatusList != null && Cfg.StatusList.Value && !(Cfg.PoStatusList != null && Cfg.PoStatusList.Value);

            if (_wasList && !wantList)
            {
                // Back to the standard columns: rebuild the list so the game lays it out again the next time
                // it updates the HUD.
                _wasList = false;
                // Destroying the rows and clearing the list makes the game build fresh rows at its
                // own positions. A count of -1 never equals a real count, so the next call is
                // never skipped as "already laid out".
                _columns = false;
                for (int i = 0; i < list.Count; i++)
                    if (list[i] != null) UnityEngine.Object.Destroy(list[i].gameObject);
                list.Clear();
                _count = -1;
                return;
            }

            // The fast path for list mode. It uses unscaled time so the 0.15 s recheck keeps
            // running while the game is paused.
            if (wantList && ver == _version && list.Count == _count && firstNow == _first)
            {
                // Nothing in the list changed; the signature (which also covers the minimap and the ship's
                // boxes) is only checked now and then.
                float now = Time.unscaledTime;
                if (now < _sigNext) return;
                _sigNext = now + 0.15f;

                int sig = ListSignature(hud, list, effects);
                if (sig != _listSig) Layout(hud, root, list, sig);
                return;
            }
            // Columns have no periodic recheck. They are only redone when the options, the count
            // or the first row change.
            if (ver == _version && list.Count == _count && firstNow == _first) return;   // already laid out
            _version = ver;
            _count = list.Count;
            _first = firstNow;

            // The minimap layout forces the game's defaults: no rows, 100 % scale and no offset.
            bool mini = Cfg.PoStatusLayout != null && Cfg.PoStatusLayout.Value;
            int rows = mini ? 0 : Cfg.StatusRows.Value;
            int scale = mini ? 100 : Cfg.StatusScale.Value;
            int offX = mini ? 0 : Cfg.StatusOffsetX.Value;
            int offY = mini ? 0 : Cfg.StatusOffsetY.Value;
            // The right-side list follows the minimap instead, so only the columns move and scale the root.
            bool posed = !wantList && (scale != 100 || offX != 0 || offY != 0);
            // When the options return to normal, _rootChanged is still true from the last posed
            // pass. The root is then put back on its base once (offset 0, scale 1) before the flag
            // clears.
            if (posed || _rootChanged)
            {
                root.anchoredPosition = _rootPos + (posed ? new Vector2(offX, offY) : Vector2.zero);
                // A scale of 150 gives 1.5 times the saved base scale.
                root.localScale = _rootScale * (posed ? scale / 100f : 1f);
                _rootChanged = posed;   // put the base back if the options go back to normal
            }

            // Setting _columns means dropping to zero rows later also rebuilds the list.
            if (wantList) { Layout(hud, root, list, ListSignature(hud, list, effects)); _columns = true; _wasList = true; return; }

            if (rows > 0)
            {
                float pitch = SpaceF != null ? SpaceF(hud) : 0f;
                for (int i = 0; i < list.Count; i++)
                {
                    RectTransform r = list[i];
                    if (r == null) continue;
                    // The rows run down each column; the spacing falls back to the icon height
                    // plus 2.5, so a 32-high icon gives 34.5.
                    float colW = pitch > 1f ? pitch : r.rect.height + 2.5f;   // the game's spacing, or the icon's height
                    float w = Mathf.Max(r.rect.width, 120f) + 10f;            // width a column needs, plus a gap
                    // Column-major order, with columns growing leftwards. With rows = 3, i = 4
                    // lands in column 1, row 1: x = -w, y = -colW. A 100-wide row gives w = 130.
                    r.anchoredPosition = new Vector2(-((i / rows) * w), -((i % rows) * colW));
                }
                _columns = true;
            }
            else if (_columns)
            {
                // Dropping the rows: the list is recreated and the game places it again.
                _columns = false;
                for (int i = 0; i < list.Count; i++)
                    if (list[i] != null) UnityEngine.Object.Destroy(list[i].gameObject);
                list.Clear();
                _count = -1;
            }
        }

        /// <summary>
        /// Everything the layout answers to, reduced to one number: the screen size, which effect each row holds
        /// (by its name's hash), whether its time is shown, whether the minimap and the ship's boxes are shown,
        /// and how low the ship's boxes reach. A change in any of them triggers a rebuild.
        /// </summary>
        static int ListSignature(Hud hud, List<RectTransform> list, List<StatusEffect> effects)
        {
            unchecked
            {
                // Overflow wraps inside unchecked. * binds tighter than ^, so this is (count*397)
                // ^ (width*31) ^ height.
                int sig = list.Count * 397 ^ Screen.width * 31 ^ Screen.height;
                for (int i = 0; i < list.Count; i++)
                {
                    // A row with no matching effect contributes 0.
                    StatusEffect se = effects != null && i < effects.Count ? effects[i] : null;
                    sig = sig * 31 + (se != null ? se.NameHash() : 0);
                    RectTransform r = list[i];
                    Transform t = r != null ? r.Find("TimeText") : null;
                    // One bit per row for whether its time is visible.
                    sig = sig * 2 + (t != null && t.gameObject.activeSelf ? 1 : 0);
                }
                Minimap mini = Minimap.instance;
                bool mapIn = mini != null && mini.m_smallRoot != null && mini.m_smallRoot.activeInHierarchy;
                bool shipIn = hud != null && hud.m_shipHudRoot != null && hud.m_shipHudRoot.activeInHierarchy;
                sig = (sig * 2 + (mapIn ? 1 : 0)) * 2 + (shipIn ? 1 : 0);
                if (shipIn && mapIn)
                    sig = sig * 31 + Mathf.RoundToInt(ShipLowest(hud, mini.m_smallRoot.transform as RectTransform) / 4f);
                return sig;
            }
        }

        /// <summary>
        /// The ship HUD's boxes, collected once per ship HUD root and remembered, so they are not gathered
        /// anew on every refresh.
        /// </summary>
        static RectTransform[] _shipParts;
        static GameObject _shipPartsOf;

        static RectTransform[] ShipParts(Hud hud)
        {
            if (_shipParts == null || _shipPartsOf != hud.m_shipHudRoot)
            {
                _shipPartsOf = hud.m_shipHudRoot;
                // true includes inactive children, since ship boxes can be switched on later.
                _shipParts = hud.m_shipHudRoot.GetComponentsInChildren<RectTransform>(true);
            }
            return _shipParts;
        }

        /// <summary>
        /// The lowest world-space corner of the active ship HUD boxes that overlap the minimap horizontally.
        /// Returns +infinity when nothing is there at all.
        /// </summary>
        static float ShipLowest(Hud hud, RectTransform mini)
        {
            // Rects larger than any real HUD box are skipped.
            const float maxBox = 400f;
            float low = float.PositiveInfinity;
            // +infinity also covers a hidden ship HUD, which means "nothing to avoid".
            if (hud == null || mini == null || hud.m_shipHudRoot == null || !hud.m_shipHudRoot.activeInHierarchy) return low;
            mini.GetWorldCorners(Corners);
            // Unity's corner order is bottom-left, top-left, top-right, bottom-right, so 0 and 3
            // are the two bottom corners.
            float mLeft = Corners[0].x, mRight = Corners[3].x;
            foreach (RectTransform r in ShipParts(hud))
            {
                if (r == null || r.gameObject == hud.m_shipHudRoot || !r.gameObject.activeInHierarchy) continue;
                Rect rect = r.rect;
                if (rect.width < 2f || rect.height < 2f || rect.width > maxBox || rect.height > maxBox) continue;
                r.GetWorldCorners(Corners);
                // Min and max of opposite corners hold even when a box is mirrored by a negative
                // scale.
                float left = Mathf.Min(Corners[0].x, Corners[2].x), right = Mathf.Max(Corners[0].x, Corners[2].x);
                if (right < mLeft || left > mRight) continue;   // out at the side, not under the minimap
                low = Mathf.Min(low, Mathf.Min(Corners[0].y, Corners[2].y));
            }
            return low;
        }

        /// <summary>
        /// Where, in the status root's own space, the lowest of the ship's boxes ends, so the list can start
        /// below it; +infinity when there are none.
        /// </summary>
        static float Below(Hud hud, RectTransform root, float left, float right)
        {
            Minimap mini = Minimap.instance;
            RectTransform m = mini != null && mini.m_smallRoot != null ? mini.m_smallRoot.transform as RectTransform : null;
            float low = ShipLowest(hud, m);
            if (float.IsPositiveInfinity(low)) return low;
            m.GetWorldCorners(Corners);
            // Only y matters. The minimap's x and z just give a point to convert into the root's
            // space.
            return root.InverseTransformPoint(new Vector3(Corners[0].x, low, Corners[0].z)).y;
        }

        /// <summary>
        /// One row per effect: icon first, then the name and the time on one line when they fit, otherwise the
        /// name wraps and the time goes below it.
        /// </summary>
        static void Layout(Hud hud, RectTransform root, List<RectTransform> list, int sig)
        {
            // The signature is stored even for an empty list, so the same state is not laid out
            // again.
            _listSig = sig;
            if (list.Count == 0) return;
            // Under the minimap when it is shown, otherwise at the top right of the status root.
            Vector2 orig;
            float contentW = 220f;
            Minimap mini = Minimap.instance;
            RectTransform mapRt = (mini != null && mini.m_smallRoot != null && mini.m_smallRoot.activeInHierarchy)
                ? mini.m_smallRoot.transform as RectTransform : null;
            if (mapRt != null)
            {
                mapRt.GetWorldCorners(Corners);
                Vector3 lo = root.InverseTransformPoint(Corners[0]), hi = root.InverseTransformPoint(Corners[3]);
                // Starts 16 units below the minimap's bottom-left corner.
                orig = new Vector2(lo.x, lo.y - 16f);
                contentW = Mathf.Max(160f, hi.x - lo.x);
                // Not under the ship's boxes: start below them if they reach lower than the minimap.
                float clearOf = Below(hud, root, lo.x, hi.x);
                // In root space y grows upward, so a smaller value is lower. The list moves down
                // only when the ship's boxes reach below the minimap.
                if (clearOf < orig.y) orig.y = clearOf - Gap;
            }
            else
            {
                Rect r = root.rect;
                // Without a minimap, a 220-wide column at the root's top-right.
                orig = new Vector2(r.xMax - contentW, r.yMax);
            }

            // Text width left after the icon and gap: 220 - 30 - 8 = 182, never under 100.
            float textW = Mathf.Max(100f, contentW - IconSize - Gap);
            float y = 0f;
            for (int i = 0; i < list.Count; i++)
            {
                RectTransform g = list[i];
                if (g == null) continue;
                RectTransform nameT = g.Find("Name") as RectTransform;
                RectTransform timeT = g.Find("TimeText") as RectTransform;
                RectTransform icon = g.Find("Icon") as RectTransform;
                RectTransform cd = g.Find("Cooldown") as RectTransform;
                bool hasTime = timeT != null && timeT.gameObject.activeSelf;

                // Both on one line when the name fits with room for the time; otherwise the name wraps.
                float needed = PreferredWidth(nameT);
                // 60 units are kept for the time. A 110-wide name gives 110 + 60 = 170 ≤ 182, so
                // it stays on one line.
                bool sameLine = needed + (hasTime ? 60f : 0f) <= textW;
                float nameW = sameLine ? Mathf.Min(textW, needed + 2f) : textW;
                float nameH = TextSetup(nameT, nameW, !sameLine, 0x101);          // top-left, wrapping if it has to
                float timeH = hasTime ? TextSetup(timeT, 76f, false, 0x101) : 0f;
                float visH = sameLine ? Mathf.Max(nameH, timeH) : nameH + timeH;
                float rowH = Mathf.Max(IconSize, visH);
                // Centres the text on a taller icon: row 30 and text 22 give top = -4.
                float top = -(rowH - visH) * 0.5f;

                g.pivot = new Vector2(0f, 1f);
                // With the pivot at top-left, localPosition is the row's top-left corner, and y
                // accumulates downward.
                g.localPosition = new Vector3(orig.x, orig.y - y, 0f);

                if (icon != null) Put(icon, 0f, -(rowH - IconSize) * 0.5f, IconSize, IconSize);
                // A 14×14 box whose right and bottom edges meet the icon's bottom-right corner.
                if (cd != null) Put(cd, 16f, -(rowH - IconSize) * 0.5f - IconSize + 14f, 14f, 14f);
                // 38 = 30 icon + 8 gap.
                if (nameT != null) Put(nameT, 38f, top, nameW, nameH);
                if (timeT != null)
                {
                    if (sameLine) Put(timeT, 38f + nameW + 4f, top, 76f, timeH);
                    else Put(timeT, 38f, top - nameH, 76f, timeH);
                    Component tm = TmpType != null ? timeT.GetComponent(TmpType) : null;
                    if (tm != null) UiClone.SetProp(tm, "color", TimeColor);
                }
                // 4 units between rows.
                y += rowH + 4f;
            }
        }

        static readonly Vector3[] Corners = new Vector3[4];
        static readonly Color TimeColor = new Color(1f, 0.718f, 0.36f, 1f);   // amber for the remaining time

        /// <summary>Natural (unwrapped) text width at the list's font size (0 if it has no text component).</summary>
        static float PreferredWidth(RectTransform t)
        {
            Component tm = t != null && TmpType != null ? t.GetComponent(TmpType) : null;
            if (tm == null) return 0f;
            UiClone.SetProp(tm, "enableAutoSizing", false);
            UiClone.SetProp(tm, "fontSize", FontSize);
            UiClone.SetProp(tm, "enableWordWrapping", false);
            // Both wrap settings are written; TextMeshPro versions differ in which of the two
            // exists.
            UiClone.SetProp(tm, "textWrappingMode", 0);   // NoWrap
            // 120 when the width cannot be read.
            try { return PrefW != null ? (float)PrefW.GetValue(tm, null) : 120f; }
            catch { return 120f; }
        }

        /// <summary>Height the text needs at this size/width, clamped to a sane range (0 without a transform).</summary>
        static float TextSetup(RectTransform t, float width, bool wrap, int align)
        {
            if (t == null) return 0f;
            Component tm = TmpType != null ? t.GetComponent(TmpType) : null;
            // A default line height for a row without a text component.
            if (tm == null) return 22f;
            UiClone.SetProp(tm, "enableAutoSizing", false);
            UiClone.SetProp(tm, "fontSize", FontSize);
            UiClone.SetProp(tm, "enableWordWrapping", wrap);
            UiClone.SetProp(tm, "textWrappingMode", wrap ? 1 : 0);     // Normal : NoWrap
            UiClone.SetProp(tm, "overflowMode", 0);                    // Overflow
            UiClone.SetProp(tm, "alignment", align);                   // 0x101 top-left
            t.sizeDelta = new Vector2(width, t.sizeDelta.y);
            float h = 22f;
            try { if (PrefH != null) h = (float)PrefH.GetValue(tm, null); }
            catch { }
            // Keeps every line between one font size (18) and 240 units.
            return Mathf.Clamp(h, FontSize, 240f);
        }

        static void Put(RectTransform t, float x, float y, float w, float h)
        {
            // Anchored to the parent's top-left, so the offsets passed to Put are measured from
            // the row's corner.
            t.anchorMin = Vector2.up;
            t.anchorMax = Vector2.up;
            t.pivot = new Vector2(0f, 1f);
            t.localRotation = Quaternion.identity;
            t.anchoredPosition = new Vector2(x, y);
            t.sizeDelta = new Vector2(w, h);
        }
    }

    [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
    internal static class StatusHudPatch
    {
        static void Postfix(Hud __instance, List<StatusEffect> statusEffects)
        {
            // Any failure is swallowed so the game's own HUD update always completes.
            try { StatusHud.Apply(__instance, statusEffects); }
            catch { }
        }
    }
}
