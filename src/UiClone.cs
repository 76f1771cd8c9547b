using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// Cloning a live UI slot's RENDERING onto an empty map cell.
// Image/Text are bound types, so they're reached by reflection; the
// UnityEngine.UI.Graphic.color / CanvasRenderer members used for the tint
// baking get compiled delegates first and fall back to reflection when those
// can't be built.
namespace UltimateQOL
{
    internal static class UiClone
    {
        static Func<Component, Color> MakeColorGetter()
        {
            try
            {
                if (GraphicType == null || GrColor == null || GrColor.PropertyType != typeof(Color) || GrColor.GetGetMethod() == null)
                    return null;
                ParameterExpression p = Expression.Parameter(typeof(Component), "c");
                // The lambda casts the Component to Graphic and calls its colour getter directly.
                // Any failure to build returns null, and callers keep using reflection.
                return Expression.Lambda<Func<Component, Color>>(
                    Expression.Call(Expression.Convert(p, GraphicType), GrColor.GetGetMethod()), p).Compile();
            }
            catch { return null; }
        }

        static Action<Component, Color> MakeColorSetter()
        {
            try
            {
                if (GraphicType == null || GrColor == null || GrColor.PropertyType != typeof(Color) || GrColor.GetSetMethod() == null)
                    return null;
                ParameterExpression p = Expression.Parameter(typeof(Component), "c");
                ParameterExpression v = Expression.Parameter(typeof(Color), "v");
                return Expression.Lambda<Action<Component, Color>>(
                    Expression.Call(Expression.Convert(p, GraphicType), GrColor.GetSetMethod(), v), p, v).Compile();
            }
            catch { return null; }
        }

        static Func<Component, float> MakeAlphaGetter()
        {
            try
            {
                if (GraphicType == null || GrRenderer == null || CrGetAlpha == null || CrGetAlpha.ReturnType != typeof(float))
                    return null;
                ParameterExpression p = Expression.Parameter(typeof(Component), "c");
                return Expression.Lambda<Func<Component, float>>(
                    Expression.Call(Expression.Property(Expression.Convert(p, GraphicType), GrRenderer), CrGetAlpha), p).Compile();
            }
            catch { return null; }
        }

        internal static bool Alive(GameObject go)
        {
            // Unity's overloaded == treats a destroyed object as null, so this is also false after
            // Destroy.
            return go != null;
        }

        internal static GameObject Make(Transform source, Transform parent, string name,
            bool clicksThrough = true, bool leafOnly = false)
        {
            if (source == null || parent == null)
                return null;
            try
            {
                // Sources with children or extra MonoBehaviours would half-clone.
                if (leafOnly && (source.childCount > 0 ||
                                 source.GetComponents<MonoBehaviour>().Length > 1))
                    return null;

                GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, parent);
                copy.name = name;
                // Baked right after Instantiate, while the copy's Graphics still line up with the
                // source's by index.
                BakeTint(source, copy);
                foreach (Behaviour b in copy.GetComponentsInChildren<Behaviour>(true))
                {
                    // Matched by exact type name, so a subclass with another name is disabled like
                    // any other Behaviour.
                    if (b == null || b.GetType().Name == "Image" || b.GetType().Name == "RawImage" ||
                        b.GetType().Name == "Text" || b.GetType().Name == "TextMeshProUGUI" ||
                        b.GetType().Name == "CanvasGroup" || b.GetType().Name == "Mask" ||
                        b.GetType().Name == "RectMask2D")
                        continue;
                    b.enabled = false;   // only rendering components stay active on the copy
                }
                if (clicksThrough && ImageType != null && ImgRay != null)
                {
                    Component[] imgs = copy.GetComponentsInChildren(ImageType, true);
                    for (int i = 0; i < imgs.Length; i++)
                        ImgRay.SetValue(imgs[i], false, null);   // never intercept map clicks
                }
                // Copies start inactive, and Place activates them.
                copy.SetActive(false);
                return copy;
            }
            catch (Exception ex)
            {
                // Null on any failure, so callers get no copy.
                Plugin.Warn("UI copy failed (" + name + "): " + ex.Message);
                return null;
            }
        }

        static void BakeTint(Transform source, GameObject copy)
        {
            if (GraphicType == null || GrColor == null || GrRenderer == null || CrGetColor == null)
                return;
            try
            {
                Component[] sg = source.GetComponentsInChildren(GraphicType, true);
                Component[] mg = copy.GetComponentsInChildren(GraphicType, true);
                // Source and copy Graphics are paired by index, which relies on Instantiate giving
                // the copy the same hierarchy order. When the counts differ nothing is baked,
                // rather than tinting the wrong Graphic.
                if (sg.Length != mg.Length)
                    return;
                var rest = RestingTints(source);
                for (int i = 0; i < sg.Length; i++)
                {
                    Color st;
                    if (rest == null || !rest.TryGetValue(sg[i], out st))
                    {
                        object sr = GrRenderer.GetValue(sg[i], null);
                        if (sr == null)
                            continue;
                        st = (Color)CrGetColor.Invoke(sr, null);
                    }
                    // Multiplying by white changes nothing, so those Graphics are skipped.
                    if (st == Color.white)
                        continue;
                    // The tint is folded into Graphic.color because Make disables the copy's
                    // Selectable, so no colour transition ever reapplies it. Example: source
                    // colour (1,1,1,1) with resting tint (0.8,0.8,0.8,1) gives the copy
                    // (0.8,0.8,0.8,1).
                    Color mtint = (Color)GrColor.GetValue(sg[i], null);
                    GrColor.SetValue(mg[i], mtint * st, null);
                }
            }
            catch { }
        }

        // The SETTLED tint of each source Graphic, from its owning Selectable's
        // resting color (normalColor * colorMultiplier): the live CanvasRenderer
        // color is transient and may be mid-fade. Graphics no ColorTint
        // Selectable targets simply stay absent: their CanvasRenderer color is
        // used instead.
        static Dictionary<Component, Color> RestingTints(Transform root)
        {
            if (SelectableType == null || SelTarget == null || SelColors == null)
                return null;
            Dictionary<Component, Color> map = null;
            Component[] sels = root.GetComponentsInChildren(SelectableType, true);
            for (int i = 0; i < sels.Length; i++)
            {
                try
                {
                    // Transition value 1 is Selectable.Transition.ColorTint. When the transition
                    // property can't be found, every Selectable is treated as tinting.
                    if (SelTransition != null && Convert.ToInt32(SelTransition.GetValue(sels[i], null)) != 1)
                        continue;   // only ColorTint controls a tint
                    var target = SelTarget.GetValue(sels[i], null) as Component;
                    object colors = SelColors.GetValue(sels[i], null);
                    if (target == null || colors == null)
                        continue;
                    PropertyInfo pN = colors.GetType().GetProperty("normalColor");
                    PropertyInfo pM = colors.GetType().GetProperty("colorMultiplier");
                    if (pN == null)
                        continue;
                    var n = (Color)pN.GetValue(colors, null);
                    float m = pM != null ? (float)pM.GetValue(colors, null) : 1f;
                    // Each channel is clamped to 0..1. For example, a normalColor channel of 0.6
                    // with colorMultiplier 2 gives 1.2, which is stored as 1.
                    var res = new Color(Mathf.Clamp01(n.r * m), Mathf.Clamp01(n.g * m), Mathf.Clamp01(n.b * m), Mathf.Clamp01(n.a * m));
                    if (map == null)
                        map = new Dictionary<Component, Color>();
                    // When several Selectables target the same Graphic, the last one found wins.
                    map[target] = res;
                }
                catch { }
            }
            // Null, not an empty map, when no Selectable qualifies; BakeTint then reads every
            // CanvasRenderer colour.
            return map;
        }

        // The first TextMeshProUGUI under the source slot.
        internal static Component FirstText(Transform root)
        {
            if (root == null || TmpType == null)
                return null;
            try
            {
                Component[] ts = root.GetComponentsInChildren(TmpType, true);
                return ts.Length > 0 ? ts[0] : null;
            }
            catch { return null; }
        }

        // Fade ONLY the pasted rendering (0..1) — all of its Graphics, skipping
        // those already at the wanted alpha.
        internal static void SetAlpha(GameObject go, float alpha)
        {
            if (go == null || GraphicType == null || GrColor == null)
                return;
            try
            {
                Component[] gs = go.GetComponentsInChildren(GraphicType, true);
                for (int i = 0; i < gs.Length; i++)
                {
                    Color c = (Color)GrColor.GetValue(gs[i], null);
                    // Graphics already within 0.01 of the wanted alpha are left alone, so repeated
                    // calls don't rewrite colours that already match.
                    if (Mathf.Abs(c.a - alpha) < 0.01f)
                        continue;
                    c.a = alpha;
                    GrColor.SetValue(gs[i], c, null);
                }
            }
            catch { }
        }

        // Show text in the copy's first text (the first one alone — a cell's
        // other TMPs are cleared so the text doesn't stack).
        internal static void SetText(GameObject go, string text)
        {
            if (go == null || TmpType == null || TmpText == null)
                return;
            try
            {
                Component[] ts = go.GetComponentsInChildren(TmpType, true);
                for (int i = 0; i < ts.Length; i++)
                    TmpText.SetValue(ts[i], i == 0 ? text : "", null);
            }
            catch { }
        }

        // The text stays on ONE line and sizes itself (autosize) up to the
        // source's own font size, down to 55% of it. FitBase records each
        // copy's source size once, so the autosize setup runs only the first time.
        internal static void FitText(GameObject go, string text)
        {
            if (go == null || TmpType == null || TmpText == null)
                return;
            try
            {
                Component[] ts = go.GetComponentsInChildren(TmpType, true);
                for (int i = 0; i < ts.Length; i++)
                {
                    Component c = ts[i];
                    string want = i == 0 ? text : "";
                    if ((string)TmpText.GetValue(c, null) != want)
                        TmpText.SetValue(c, want, null);
                    float baseSize;
                    // Only the first text is fitted; the others were just emptied.
                    if (i == 0 && !FitBase.TryGetValue(c.GetInstanceID(), out baseSize))
                    {
                        baseSize = FontSize(c.transform);
                        // Not recorded when the size is unusable, so the next call tries the setup
                        // again.
                        if (baseSize <= 0f)
                            continue;
                        FitBase[c.GetInstanceID()] = baseSize;
                        SetProp(c, "enableWordWrapping", false);
                        // Both wrapping properties are set, and SetProp skips whichever one this
                        // TMP build lacks.
                        SetProp(c, "textWrappingMode", 0);     // TMP.TextWrappingModes.NoWrap
                        SetProp(c, "fontSizeMax", baseSize);
                        // Example: a base size of 24 gives an autosize range of 13.2 to 24.
                        SetProp(c, "fontSizeMin", baseSize * 0.55f);
                        SetProp(c, "enableAutoSizing", true);
                    }
                }
            }
            catch { }
        }

        // Keep the copy's first text inside `visible` (screen pixels, with a 6%
        // margin): the text box is reset to its original offsets (remembered in
        // FitOffsets), then nudged inward on the sides that stick out, and the
        // autosize floor is lowered. When the needed trim would eat the whole
        // box, nothing is nudged. False when the box isn't laid out yet.
        internal static bool ClampText(GameObject go, Rect visible)
        {
            if (go == null || TmpType == null)
                return true;
            try
            {
                Component[] ts = go.GetComponentsInChildren(TmpType, true);
                if (ts.Length == 0)
                    return true;
                var rt = ts[0].transform as RectTransform;
                if (rt == null)
                    return true;

                int key = rt.GetInstanceID();
                Vector4 off;
                if (!FitOffsets.TryGetValue(key, out off))
                {
                    off = new Vector4(rt.offsetMin.x, rt.offsetMin.y,
                                      rt.offsetMax.x, rt.offsetMax.y);
                    FitOffsets[key] = off;
                }
                // Offsets are restored to the remembered originals on every call so earlier nudges
                // don't pile up. This also leaves the box unnudged whenever the method returns
                // early below.
                rt.offsetMin = new Vector2(off.x, off.y);
                rt.offsetMax = new Vector2(off.z, off.w);

                Rect sr;   // live screen rect of the text box
                if (!QolUi.ScreenRect(rt, out sr) || sr.width <= 1f || rt.rect.width <= 0.01f)
                    return false;             // not laid out yet: retry next pass
                // Example: a box 100 local units wide measured at 200 screen px gives 2 px per
                // unit, so 20 px sticking out on the left moves offsetMin.x in by 10.
                float pxPerBase = sr.width / rt.rect.width;     // screen px per local unit

                // The margin is 6% of the visible width: a 300 px visible rect keeps the text 18
                // px in from each side.
                float slack = visible.width * 0.06f;
                float left = Mathf.Max(0f, visible.xMin + slack - sr.xMin);
                float right = Mathf.Max(0f, sr.xMax - (visible.xMax - slack));
                // When the two trims together would leave 4 px or less of text, the box stays at
                // its original offsets.
                if (left + right >= sr.width - 4f)
                    return true;

                rt.offsetMin = new Vector2(off.x + left / pxPerBase, off.y);
                rt.offsetMax = new Vector2(off.z - right / pxPerBase, off.w);

                // Reached even when neither side sticks out. The floor stays at 6 from then on,
                // since FitText sets its 55% floor only on a text's first fit.
                SetProp(ts[0], "fontSizeMin", 6f);
                return true;
            }
            catch { return true; }
        }

        // The largest Image WITH a sprite under a clone, other than the
        // biggest Image overall (the backing panel).
        static Component FindIcon(GameObject go)
        {
            // ImageType and ImgSprite are checked by the callers before this runs.
            Component[] imgs = go.GetComponentsInChildren(ImageType, true);
            Component best = null, alt = null;
            float bestA = -1f, altA = -1f;
            for (int i = 0; i < imgs.Length; i++)
            {
                var rect = imgs[i].transform as RectTransform;
                float a = rect != null ? rect.rect.width * rect.rect.height : 0f;
                // Strict > keeps the first of equal-area Images as the largest, so a later Image
                // of the same size can still become the icon.
                if (a > bestA)
                {
                    // A new largest Image demotes the previous largest to icon candidate only when
                    // that one has a sprite and beats the current candidate.
                    if (best != null && ImgSprite.GetValue(best, null) != null && bestA > altA)
                    { alt = best; altA = bestA; }
                    best = imgs[i];
                    bestA = a;
                }
                else if (ImgSprite.GetValue(imgs[i], null) != null && a > altA)
                { alt = imgs[i]; altA = a; }
            }
            // The largest Image overall is never returned, even when it is the only one with a
            // sprite; a clone with a single Image has no icon.
            return alt;
        }

        // The color of a clone's icon Image (FindIcon).
        internal static bool IconColor(GameObject go, out Color color)
        {
            color = Color.white;
            if (go == null || ImageType == null || ImgSprite == null || ImgColor == null)
                return false;
            try
            {
                Component icon = FindIcon(go);
                if (icon == null)
                    return false;
                color = (Color)ImgColor.GetValue(icon, null);
                return true;
            }
            catch { return false; }
        }

        // Put a sprite and color on a clone's icon Image (FindIcon).
        internal static void SetIcon(GameObject go, Sprite sprite, Color color)
        {
            if (go == null || ImageType == null || ImgSprite == null || ImgColor == null)
                return;
            try
            {
                Component icon = FindIcon(go);
                if (icon == null)
                    return;
                if (ImgSprite.GetValue(icon, null) != (object)sprite)
                    ImgSprite.SetValue(icon, sprite, null);
                ImgColor.SetValue(icon, color, null);
            }
            catch { }
        }

        // Keep only the clone's biggest Image (its backing panel); every other
        // Image and any text is disabled.
        internal static void BackgroundOnly(GameObject go)
        {
            if (go == null || ImageType == null)
                return;
            try
            {
                Component[] imgs = go.GetComponentsInChildren(ImageType, true);
                Component panel = null;
                float panelSize = -1f;
                for (int i = 0; i < imgs.Length; i++)
                {
                    var r = imgs[i].transform as RectTransform;
                    float a = r != null ? r.rect.width * r.rect.height : 0f;
                    // Strict > keeps the first of equal-area Images as the panel, and a panel that
                    // is already disabled isn't re-enabled.
                    if (a > panelSize)
                    {
                        panelSize = a;
                        panel = imgs[i];
                    }
                }
                for (int i = 0; i < imgs.Length; i++)
                {
                    var b = imgs[i] as Behaviour;
                    if (b != null && imgs[i] != panel)
                        b.enabled = false;
                }
                if (TmpType != null)
                    foreach (Component t in go.GetComponentsInChildren(TmpType, true))
                    {
                        var b = t as Behaviour;
                        if (b != null)
                            b.enabled = false;
                    }
            }
            catch { }
        }

        // Size+position a clone so its rendering lands on `target` (screen
        // pixels) at ANY resolution/UI scale — sizeDelta/anchoredPosition are
        // in CANVAS units, and the parent's on-screen scale isn't known, so
        // both are SOLVED from a measurement of the live screen rect and then
        // re-checked. `normalized` keeps the anchor step once done.
        internal static bool Place(GameObject go, Rect target, ref bool normalized)
        {
            if (go == null)
                return false;
            var rt = go.transform as RectTransform;
            if (rt == null)
                return false;
            try
            {
                // Make leaves copies inactive; placing is what shows them.
                if (!go.activeSelf)
                    go.SetActive(true);                // screen rects read 0 on inactive boxes
                if (!normalized)
                {
                    // The size is read before the anchors change so the box keeps its current
                    // size. With anchorMin equal to anchorMax, sizeDelta is the box size, and
                    // centred anchors and pivot make anchoredPosition the offset of the box centre
                    // from the parent centre.
                    Vector2 size = rt.rect.size;
                    if (size.x < 1f || size.y < 1f)     // prefab boxes are 0 until a layout pass runs
                        size = new Vector2(target.width, target.height);
                    rt.anchorMin = new Vector2(0.5f, 0.5f);
                    rt.anchorMax = new Vector2(0.5f, 0.5f);
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    rt.sizeDelta = size;
                    normalized = true;
                }
                // at most three solve passes per call
                for (int pass = 0; pass < 3; pass++)
                {
                    Rect r;                            // anchoring can move the box — re-read
                    if (!QolUi.ScreenRect(rt, out r) || r.width < 1f || r.height < 1f)
                        return false;
                    Vector2 sd = rt.sizeDelta;
                    // Example: a sizeDelta of 100 measured at 150 px gives sx 1.5, so a 300 px
                    // target needs a sizeDelta of 200.
                    float sx = r.width / Mathf.Max(0.01f, sd.x);   // screen px per canvas unit
                    float sy = r.height / Mathf.Max(0.01f, sd.y);
                    if (sx < 1e-4f || sy < 1e-4f)
                        return false;
                    Vector2 want = new Vector2(target.width / sx, target.height / sy);
                    Vector2 gap = target.center - r.center;            // y-down screen px
                    // Converged when the size is within 0.01 canvas units and the centre within
                    // 0.1 px.
                    if ((want - sd).sqrMagnitude < 1e-4f && gap.sqrMagnitude < 0.01f)
                        break;
                    rt.sizeDelta = want;
                    // The y step is negated because the screen gap is measured y-down while
                    // anchoredPosition grows upward.
                    rt.anchoredPosition += new Vector2(gap.x / sx, -gap.y / sy);
                }
                // True after three passes even if not yet converged; the next call keeps refining
                // from the current state.
                return true;
            }
            catch { return false; }
        }

        // Fill a clone from a LIVE source with the same relative paths: each
        // of the clone's Images outside the `parts` subtrees gets the shown
        // color (Graphic.color × CanvasRenderer color) of the live Graphic at
        // its path. False when nothing could be copied.
        internal static bool CopyShownColors(Transform live, GameObject copy, string[] parts)
        {
            if (live == null || copy == null || GraphicType == null || GrColor == null || ImageType == null)
                return false;
            int copied = 0;
            try
            {
                Component[] mg = copy.GetComponentsInChildren(GraphicType, true);
                for (int i = 0; i < mg.Length; i++)
                {
                    // Only Images are recoloured, but on the live side any Graphic at the same
                    // path is read.
                    if (!ImageType.IsInstanceOfType(mg[i]) || InsidePart(mg[i].transform, copy.transform, parts))
                        continue;
                    string p = Path(mg[i].transform, copy.transform);
                    // A null path means the copy's root, which maps to the live root itself.
                    Transform lt = p == null ? live : live.Find(p);
                    Component lg = lt != null ? lt.GetComponent(GraphicType) : null;
                    if (lg == null)
                        continue;
                    Color sc = (Color)GrColor.GetValue(lg, null);
                    if (GrRenderer != null && CrGetColor != null)
                    {
                        object sr = GrRenderer.GetValue(lg, null);
                        if (sr != null)
                            sc *= (Color)CrGetColor.Invoke(sr, null);       // the shown color
                    }
                    GrColor.SetValue(mg[i], sc, null);
                    copied++;
                }
            }
            catch { return false; }
            return copied > 0;
        }

        // The shown (CanvasRenderer × Graphic.color) color of a live Graphic;
        // clear when there is none.
        internal static Color ShownColor(Transform t)
        {
            if (t == null || GraphicType == null || GrColor == null)
                return Color.clear;
            try
            {
                Component g = t.GetComponent(GraphicType);
                if (g == null)
                    return Color.clear;
                Color sc = (Color)GrColor.GetValue(g, null);
                if (GrRenderer != null && CrGetColor != null)
                {
                    object r = GrRenderer.GetValue(g, null);
                    if (r != null)
                        sc *= (Color)CrGetColor.Invoke(r, null);
                }
                return sc;
            }
            catch { return Color.clear; }
        }

        // The BARE Image color (no CanvasRenderer multiply); white when there
        // is no Image.
        internal static Color ImageColor(Transform t)
        {
            if (t == null || ImageType == null || ImgColor == null)
                return Color.white;
            try
            {
                Component g = t.GetComponent(ImageType);
                return g != null ? (Color)ImgColor.GetValue(g, null) : Color.white;
            }
            catch { return Color.white; }
        }

        // Only the root keeps its Graphic: every Graphic on a child object
        // is disabled.
        internal static void OnlyRootImage(GameObject go)
        {
            if (go == null || GraphicType == null)
                return;
            try
            {
                // The root's own Graphic is left as it is, enabled or not.
                Component[] imgs = go.GetComponentsInChildren(GraphicType, true);
                for (int i = 0; i < imgs.Length; i++)
                    if (imgs[i].gameObject != go)
                    {
                        var bb = imgs[i] as Behaviour;
                        if (bb != null)
                            bb.enabled = false;
                    }
            }
            catch { }
        }

        // Sprite + color straight onto one Image (and its CanvasRenderer
        // alpha back to full when a sprite is shown).
        internal static void SetSprite(Transform t, Sprite sprite, Color color)
        {
            if (t == null || ImageType == null || ImgSprite == null)
                return;
            try
            {
                Component g = t.GetComponent(ImageType);
                if (g == null)
                    return;
                var b = g as Behaviour;
                // Only a non-null sprite re-enables the Image; a null sprite leaves its enabled
                // state as it is.
                if (b != null && !b.enabled && sprite != null)
                    b.enabled = true;                  // disabled Images are re-enabled for a sprite
                if (ImgSprite.GetValue(g, null) != (object)sprite)
                    ImgSprite.SetValue(g, sprite, null);
                if (ImgColor != null)
                {
                    // The compiled delegates let the colour be compared first and written only
                    // when it changed, while the reflection fallback writes every time.
                    if (GetColorFn != null && SetColorFn != null)
                    {
                        if (GetColorFn(g) != color)
                            SetColorFn(g, color);
                    }
                    else
                        ImgColor.SetValue(g, color, null);
                }
                // faded-out (0-alpha) source renderers are carried over by the
                // clone: restore the renderer alpha to full.
                if (sprite != null && GrRenderer != null && CrSetAlpha != null)
                {
                    if (GetAlphaFn != null)
                    {
                        // Renderer alpha is restored only when it is below 0.99 and only when a
                        // sprite is shown.
                        if (GetAlphaFn(g) < 0.99f)
                        {
                            object cr = GrRenderer.GetValue(g, null);
                            if (cr != null)
                                CrSetAlpha.Invoke(cr, new object[] { 1f });
                        }
                    }
                    else
                    {
                        object cr = GrRenderer.GetValue(g, null);
                        if (cr != null && CrGetAlpha != null && (float)CrGetAlpha.Invoke(cr, null) < 0.99f)
                            CrSetAlpha.Invoke(cr, new object[] { 1f });
                    }
                }
            }
            catch { }
        }

        // Set one text's string, only when it changes — an empty text lands
        // as empty, never keeping the previous slot's text.
        internal static void SetLabel(Transform t, string text)
        {
            if (t == null || TmpType == null || TmpText == null)
                return;
            try
            {
                Component c = t.GetComponent(TmpType);
                if (c == null)
                    return;
                var b = c as Behaviour;
                // Only non-empty text re-enables a disabled label. Empty text is still written, so
                // the previous text goes away.
                if (b != null && !b.enabled && !string.IsNullOrEmpty(text))
                    b.enabled = true;                  // disabled labels are re-enabled for text
                if ((string)TmpText.GetValue(c, null) != text)
                    TmpText.SetValue(c, text, null);
            }
            catch { }
        }

        // One readable title in the parent's top band: full width, top-left
        // anchored, fixed-size wrapping text (no autosize).
        internal static void WideLabel(Transform t, float fontSize)
        {
            var rt = t as RectTransform;
            var parent = t != null ? t.parent as RectTransform : null;
            if (rt == null || parent == null)
                return;
            try
            {
                Vector2 s = parent.rect.size;
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                // Anchors and pivot sit at the parent's top-left, so this is an inset from that
                // corner. Example: a 200×100 parent gives position (8,-3) and size 188×50, leaving
                // 2% on the right.
                rt.anchoredPosition = new Vector2(s.x * 0.04f, -s.y * 0.03f);
                rt.sizeDelta = new Vector2(s.x * 0.94f, s.y * 0.50f);
                if (TmpType == null)
                    return;
                Component c = t.GetComponent(TmpType);
                if (c == null)
                    return;
                SetProp(c, "enableAutoSizing", false);
                SetProp(c, "fontSize", fontSize);
                SetProp(c, "enableWordWrapping", true);
                SetProp(c, "textWrappingMode", 1);     // TMP.TextWrappingModes.Normal
                SetProp(c, "overflowMode", 0);         // TMP.TextOverflowModes.Overflow
                SetProp(c, "lineSpacing", -15f);
                SetProp(c, "alignment", 257);          // TMP.TextAlignmentOptions.TopLeft
            }
            catch { }
        }

        // Set a property by name when it exists and is writable, converting
        // the value (enums from their number); failures are ignored.
        internal static void SetProp(Component c, string name, object value)
        {
            try
            {
                PropertyInfo prop = AccessTools.Property(c.GetType(), name);
                if (prop == null || !prop.CanWrite)
                    return;
                Type t = prop.PropertyType;
                // Enum properties take the number through Enum.ToObject and other values go
                // through Convert.ChangeType. A failed conversion leaves the property unchanged.
                object v = t.IsEnum ? Enum.ToObject(t, value) : Convert.ChangeType(value, t);
                prop.SetValue(c, v, null);
            }
            catch { }
        }

        // The text's TMP fontSize; 0 when there is none.
        internal static float FontSize(Transform t)
        {
            try
            {
                Component c = t != null && TmpType != null ? t.GetComponent(TmpType) : null;
                PropertyInfo prop = TmpType != null ? AccessTools.Property(TmpType, "fontSize") : null;
                // 0 means no usable size, and FitText then skips the text.
                return c != null && prop != null ? (float)prop.GetValue(c, null) : 0f;
            }
            catch { return 0f; }
        }

        // Darken a cell copy's Images outside the `parts` subtrees: each takes
        // the color of the matching Graphic in `reference` when there is one,
        // then anything brighter than the cap (0.25 with a reference, 0.6
        // without) becomes `dark`; near-transparent colors are kept as they are.
        internal static void DarkenCell(Transform source, GameObject copy, string[] parts, Color dark, Transform reference)
        {
            if (GraphicType == null || GrColor == null || ImageType == null)
                return;
            try
            {
                Component[] mg = copy.GetComponentsInChildren(GraphicType, true);
                for (int i = 0; i < mg.Length; i++)
                {
                    if (!ImageType.IsInstanceOfType(mg[i]) || InsidePart(mg[i].transform, copy.transform, parts))
                        continue;
                    Color c = (Color)GrColor.GetValue(mg[i], null);
                    if (reference != null)
                    {
                        string p = Path(mg[i].transform, copy.transform);
                        Transform rt = p == null ? reference : reference.Find(p);
                        Component rg = rt != null ? rt.GetComponent(GraphicType) : null;
                        if (rg != null)
                            c = (Color)GrColor.GetValue(rg, null);
                    }
                    // Near-transparent Images keep their colour, possibly taken from the
                    // reference, and are never replaced by `dark`.
                    if (c.a < 0.05f)
                    {
                        GrColor.SetValue(mg[i], c, null);
                        continue;
                    }
                    float cap = reference != null ? 0.25f : 0.6f;
                    // Only the brightest channel is tested. A reference colour of (0.2,0.3,0.1)
                    // peaks at 0.3, which is at or above the 0.25 cap, so it becomes `dark`.
                    GrColor.SetValue(mg[i], Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < cap ? c : dark, null);
                }
            }
            catch { }
        }

        static bool InsidePart(Transform t, Transform root, string[] parts)
        {
            // The walk checks t itself and its ancestors but stops before root, so the root's own
            // name never counts as a part.
            for (Transform p = t; p != null && p != root; p = p.parent)
            {
                for (int i = 0; i < parts.Length; i++)
                    if (p.name == parts[i])
                        return true;
            }
            return false;
        }

        /// <summary>
        /// Names are joined with "/" in the form Transform.Find takes, so same-named siblings can't
        /// be told apart.
        /// </summary>
        static string Path(Transform t, Transform root)
        {
            if (t == root)
                return null;
            string p = t.name;
            for (Transform up = t.parent; up != null && up != root; up = up.parent)
                p = up.name + "/" + p;
            return p;
        }

        internal static void Hide(GameObject go)
        {
            // Inactivates only when active, so repeated calls do nothing.
            if (go != null && go.activeSelf)
                go.SetActive(false);
        }

        /// <summary>
        /// Resolved once when the type initializes. When a type isn't loaded these stay null, and
        /// each method returns early or gives its default.
        /// </summary>
        static readonly Type ImageType = AccessTools.TypeByName("UnityEngine.UI.Image");
        static readonly Type TmpType = AccessTools.TypeByName("TMPro.TextMeshProUGUI");
        static readonly PropertyInfo ImgSprite = ImageType != null ? AccessTools.Property(ImageType, "sprite") : null;
        static readonly PropertyInfo ImgColor = ImageType != null ? AccessTools.Property(ImageType, "color") : null;
        static readonly PropertyInfo ImgRay = ImageType != null ? AccessTools.Property(ImageType, "raycastTarget") : null;
        static readonly PropertyInfo TmpText = TmpType != null ? AccessTools.Property(TmpType, "text") : null;
        static readonly Type GraphicType = AccessTools.TypeByName("UnityEngine.UI.Graphic");
        static readonly PropertyInfo GrColor = GraphicType != null ? AccessTools.Property(GraphicType, "color") : null;
        static readonly PropertyInfo GrRenderer = GraphicType != null ? AccessTools.Property(GraphicType, "canvasRenderer") : null;
        static readonly Type RendererType = AccessTools.TypeByName("UnityEngine.CanvasRenderer");
        static readonly MethodInfo CrGetColor = RendererType != null ? AccessTools.Method(RendererType, "GetColor", Type.EmptyTypes) : null;
        static readonly MethodInfo CrGetAlpha = RendererType != null ? AccessTools.Method(RendererType, "GetAlpha", Type.EmptyTypes) : null;
        static readonly MethodInfo CrSetAlpha = RendererType != null ? AccessTools.Method(RendererType, "SetAlpha", new Type[] { typeof(float) }) : null;
        /// <summary>
        /// These initializers must stay below GraphicType, GrColor, GrRenderer and CrGetAlpha.
        /// Static fields initialize in textual order, so if moved higher they would see null, the
        /// delegates would always be null, and every caller would stay on the reflection path.
        /// </summary>
        static readonly Func<Component, Color> GetColorFn = MakeColorGetter();
        static readonly Action<Component, Color> SetColorFn = MakeColorSetter();
        static readonly Func<Component, float> GetAlphaFn = MakeAlphaGetter();
        static readonly Type SelectableType = AccessTools.TypeByName("UnityEngine.UI.Selectable");
        static readonly PropertyInfo SelTarget = SelectableType != null ? AccessTools.Property(SelectableType, "targetGraphic") : null;
        static readonly PropertyInfo SelColors = SelectableType != null ? AccessTools.Property(SelectableType, "colors") : null;
        static readonly PropertyInfo SelTransition = SelectableType != null ? AccessTools.Property(SelectableType, "transition") : null;
        // Copy text instance id -> the source text's unfitted font size.
        static readonly Dictionary<int, float> FitBase = new Dictionary<int, float>();
        static readonly Dictionary<int, Vector4> FitOffsets = new Dictionary<int, Vector4>();   // copy text RT id -> base offsetMin/Max
    }
}
