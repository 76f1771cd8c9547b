using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace UltimateQOL
{
    /// <summary>
    /// Copies of live HUD widgets. Duplicating the real widget carries its atlas, trim and
    /// sizeDelta across untouched, so icons keep their shape.
    /// Everything UI-related is reflection-bound (UnityEngine.UI and TextMeshPro are looked up
    /// by name), and every helper is a no-op when a type or member is missing.
    /// </summary>
    internal static class UiClone
    {
        /// <summary>
        /// A null here means that UI library is not loaded; every helper below checks for it and
        /// then does nothing.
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
        /// <summary>
        /// CanvasRenderer.GetColor is looked up with no parameters, to read the tint a transition
        /// applied rather than the stored color.
        /// </summary>
        static readonly MethodInfo CrGetColor = RendererType != null ? AccessTools.Method(RendererType, "GetColor", Type.EmptyTypes, null) : null;

        internal static bool Alive(GameObject go)
        {
            // Unity's overloaded != also treats a destroyed object as null, so this is false once
            // the clone is gone.
            return go != null;
        }

        /// <summary>
        /// Inactive clone of source, parented under parent; the caller activates and positions it.
        /// Every behaviour that does not paint is disabled on the clone, so the copy never responds.
        /// clicksThrough turns off the raycast target of every Image in the copy.
        /// leafOnly refuses sources that have children or more than one MonoBehaviour.
        /// </summary>
        internal static GameObject Make(Transform source, Transform parent, string name, bool clicksThrough,
            bool leafOnly)
        {
            if (source == null || parent == null) return null;
            try
            {
                if (leafOnly)
                {
                    // A leaf with one behaviour at most has nothing a disabled child could still
                    // drive.
                    if (source.childCount > 0) return null;
                    if (source.GetComponents<MonoBehaviour>().Length > 1) return null;
                }
                // Instantiate copies the active state, so the copy may be live for this frame
                // until SetActive(false) below.
                GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, parent);
                copy.name = name;
                // Must run before the behaviours are disabled, while both hierarchies still match
                // one to one.
                BakeTint(source, copy);
                // The copy must paint, never respond: disable every behaviour on the clone
                // that is not a graphic, canvas group or mask. The source keeps working.
                Behaviour[] behaviours = copy.GetComponentsInChildren<Behaviour>(true);
                for (int i = 0; i < behaviours.Length; i++)
                {
                    Behaviour b = behaviours[i];
                    if (b == null) continue;
                    string type = b.GetType().Name;
                    // Matching is by type name, so subclasses of these graphics count as
                    // non-painting and get disabled.
                    bool paint = type == "Image" || type == "RawImage" || type == "Text"
                        || type == "TextMeshProUGUI" || type == "CanvasGroup" || type == "Mask"
                        || type == "RectMask2D";
                    if (!paint) b.enabled = false;
                }
                if (clicksThrough && ImageType != null && ImgRay != null)
                {
                    Component[] imgs = copy.GetComponentsInChildren(ImageType, true);
                    for (int i = 0; i < imgs.Length; i++) ImgRay.SetValue(imgs[i], false, null);
                }
                // The caller activates it, usually through Place, which turns it on.
                copy.SetActive(false);
                return copy;
            }
            catch (Exception e)
            {
                Plugin.Warn("UI copy failed (" + name + "): " + e.Message);
                return null;
            }
        }

        /// <summary>Hover/press transitions tint a graphic's canvas renderer, not its stored
        /// color. Bake each source renderer tint into the copy's stored color.</summary>
        private static void BakeTint(Transform source, GameObject copy)
        {
            if (GraphicType == null || GrColor == null || GrRenderer == null || CrGetColor == null) return;
            try
            {
                Component[] src = source.GetComponentsInChildren(GraphicType, true);
                Component[] cop = copy.GetComponentsInChildren(GraphicType, true);
                // Components are paired by index; different counts would pair unrelated graphics.
                if (src.Length != cop.Length) return; // hierarchies diverged: don't guess
                for (int i = 0; i < src.Length; i++)
                {
                    object renderer = GrRenderer.GetValue(src[i], null);
                    if (renderer == null) continue;
                    Color tint = (Color)CrGetColor.Invoke(renderer, null);
                    // Only an exact white means no tint; a near-white tint is still multiplied in.
                    if (tint == Color.white) continue; // no transition running on this one
                    Color stored = (Color)GrColor.GetValue(src[i], null);
                    // Color multiplication is per channel: stored (1, 1, 1, 1) times tint (0.8,
                    // 0.8, 0.8, 1) stores (0.8, 0.8, 0.8, 1).
                    GrColor.SetValue(cop[i], stored * tint, null);
                }
            }
            catch { }
        }

        /// <summary>The first text component under root, or null.</summary>
        internal static Component FirstText(Transform root)
        {
            if (root == null || TmpType == null) return null;
            try
            {
                Component[] texts = root.GetComponentsInChildren(TmpType, true);
                return texts.Length > 0 ? texts[0] : null;
            }
            catch { return null; }
        }

        /// <summary>Set every graphic's alpha without touching rgb.</summary>
        internal static void SetAlpha(GameObject go, float alpha)
        {
            if (go == null || GraphicType == null || GrColor == null) return;
            try
            {
                Component[] gs = go.GetComponentsInChildren(GraphicType, true);
                for (int i = 0; i < gs.Length; i++)
                {
                    Color c = (Color)GrColor.GetValue(gs[i], null);
                    // Writing the color dirties the graphic, so values already within 0.01 are
                    // left alone.
                    if (Mathf.Abs(c.a - alpha) < 0.01f) continue;
                    c.a = alpha;
                    GrColor.SetValue(gs[i], c, null);
                }
            }
            catch { }
        }

        /// <summary>Single text label: the first text leaf carries the string, the rest go blank.</summary>
        internal static void SetText(GameObject go, string text)
        {
            if (go == null || TmpType == null || TmpText == null) return;
            try
            {
                Component[] texts = go.GetComponentsInChildren(TmpType, true);
                for (int i = 0; i < texts.Length; i++)
                    TmpText.SetValue(texts[i], i == 0 ? text : "", null);
            }
            catch { }
        }

        /// <summary>Width-stable label: the first text leaf gets the string (the rest go blank)
        /// and, once its font size is known, is switched to one line with auto-size between 55%
        /// and 100% of that captured size. The capture happens once per text.</summary>
        internal static void FitText(GameObject go, string text)
        {
            if (go == null || TmpType == null || TmpText == null) return;
            try
            {
                Component[] texts = go.GetComponentsInChildren(TmpType, true);
                for (int i = 0; i < texts.Length; i++)
                {
                    Component t = texts[i];
                    string want = i == 0 ? text : "";
                    // Writes only on change, since setting TMP text triggers a layout rebuild even
                    // for an identical string.
                    if ((string)TmpText.GetValue(t, null) != want) TmpText.SetValue(t, want, null);
                    if (i != 0) continue; // secondary text leafs keep their copied settings
                    float baseFit;
                    // Keyed by instance ID, so an entry stays after its clone is destroyed and the
                    // dictionary only grows.
                    if (!FitBase.TryGetValue(t.GetInstanceID(), out baseFit))
                    {
                        baseFit = FontSize(t.transform);
                        // A size of 0 is not recorded, so the capture is tried again on the next
                        // call.
                        if (baseFit <= 0f) continue; // size not known yet: retry next call
                        FitBase[t.GetInstanceID()] = baseFit;
                        SetProp(t, "enableWordWrapping", false);
                        // Both wrapping properties are set because a TMP build has only one of
                        // them; SetProp skips the missing one.
                        SetProp(t, "textWrappingMode", 0);
                        SetProp(t, "fontSizeMax", baseFit);
                        // Example: a captured size of 20 auto-sizes between 11 and 20.
                        SetProp(t, "fontSizeMin", baseFit * 0.55f);
                        SetProp(t, "enableAutoSizing", true);
                    }
                }
            }
            catch { }
        }

        static readonly Dictionary<int, float> FitBase = new Dictionary<int, float>();

        static readonly Dictionary<int, Vector4> FitOffsets = new Dictionary<int, Vector4>();

        /// <summary>Keep the first text leaf inside the visible rect horizontally: its original
        /// offsets are captured once and restored on every call, then the sides that stick out
        /// past the visible rect (with a 6% margin) are pulled in. Returns false while the
        /// label's screen rect is not available yet.</summary>
        internal static bool ClampText(GameObject go, Rect visible)
        {
            if (go == null || TmpType == null) return true;
            try
            {
                Component[] texts = go.GetComponentsInChildren(TmpType, true);
                if (texts.Length == 0) return true;
                RectTransform rt = texts[0].transform as RectTransform;
                if (rt == null) return true;
                int id = rt.GetInstanceID();
                Vector4 baseOff;
                // Offsets are captured once before any clamping, so each call narrows from the
                // original width and the insets never pile up.
                if (!FitOffsets.TryGetValue(id, out baseOff))
                {
                    baseOff = new Vector4(rt.offsetMin.x, rt.offsetMin.y, rt.offsetMax.x, rt.offsetMax.y);
                    FitOffsets[id] = baseOff;
                }
                rt.offsetMin = new Vector2(baseOff.x, baseOff.y); // reset every call
                rt.offsetMax = new Vector2(baseOff.z, baseOff.w);
                Rect screen;
                if (!QolUi.ScreenRect(rt, out screen) || screen.width <= 1f) return false; // first frame: retry
                float local = rt.rect.width;
                if (local <= 0.01f) return false;
                // Screen pixels per local unit; the screen gaps below are divided by it to turn
                // them into offset units.
                float scale = screen.width / local;
                float margin = visible.width * 0.06f; // breathing room past each side
                // Example: visible xMin 100 and width 500 gives a 30 px margin; a label starting
                // at 110 is pulled in by 20 px on screen.
                float gapLeft = Mathf.Max(0f, (visible.xMin + margin) - screen.xMin);
                float gapRight = Mathf.Max(0f, screen.xMax - (visible.xMax - margin));
                // Clamping would leave a label 4 px wide or narrower, so it keeps its original
                // offsets.
                if (gapLeft + gapRight >= screen.width - 4f) return true; // no room either side anyway
                rt.offsetMin = new Vector2(baseOff.x + gapLeft / scale, baseOff.y);
                rt.offsetMax = new Vector2(baseOff.z - gapRight / scale, baseOff.w);
                // Runs only after the label was narrowed; the earlier returns leave the minimum
                // set by FitText.
                SetProp(texts[0], "fontSizeMin", 6f); // a narrowed label may shrink below the fitted minimum
                return true;
            }
            catch { return true; }
        }

        /// <summary>The icon of a clone: the biggest Image is the frame/tint, the icon is the
        /// biggest sprite-bound Image apart from it.</summary>
        private static Component FindIcon(GameObject go)
        {
            // Reads its arguments without null checks; both callers check go, ImageType and
            // ImgSprite first and catch throws.
            Component[] all = go.GetComponentsInChildren(ImageType, true);
            Component best = null;
            Component second = null;
            float bestArea = -1f;
            float secondArea = -1f;
            for (int i = 0; i < all.Length; i++)
            {
                RectTransform rt = all[i].transform as RectTransform;
                float area = rt != null ? rt.rect.width * rt.rect.height : 0f;
                // Ties keep the earlier Image, so with equal areas the first one in hierarchy
                // order stays the frame.
                if (area > bestArea)
                {
                    // the previous biggest drops to second place when it carries a sprite
                    if (best != null && ImgSprite.GetValue(best, null) != null && bestArea > secondArea)
                    {
                        second = best;
                        secondArea = bestArea;
                    }
                    best = all[i];
                    bestArea = area;
                }
                else if (ImgSprite.GetValue(all[i], null) != null && area > secondArea)
                {
                    second = all[i];
                    secondArea = area;
                }
            }
            // Null when no Image other than the biggest carries a sprite, even when the frame has
            // one.
            return second;
        }

        internal static bool IconColor(GameObject go, out Color color)
        {
            color = Color.white;
            if (go == null || ImageType == null || ImgSprite == null || ImgColor == null) return false;
            try
            {
                Component icon = FindIcon(go);
                if (icon == null) return false;
                color = (Color)ImgColor.GetValue(icon, null);
                return true;
            }
            catch { return false; }
        }

        /// <summary>Sprite and color onto the clone's icon (see FindIcon). The sprite is only
        /// written when it differs.</summary>
        internal static void SetIcon(GameObject go, Sprite sprite, Color color)
        {
            if (go == null || ImageType == null || ImgSprite == null || ImgColor == null) return;
            try
            {
                Component icon = FindIcon(go);
                if (icon == null) return;
                // Unity's overloaded != compares the sprites, so an unchanged sprite is not
                // rewritten and the Image is not dirtied.
                if (ImgSprite.GetValue(icon, null) != sprite) ImgSprite.SetValue(icon, sprite, null);
                ImgColor.SetValue(icon, color, null);
            }
            catch { }
        }

        /// <summary>Keep only the biggest Image of the clone visible; every other Image and
        /// every text is disabled.</summary>
        internal static void BackgroundOnly(GameObject go)
        {
            if (go == null || ImageType == null) return;
            try
            {
                Component[] imgs = go.GetComponentsInChildren(ImageType, true);
                Component biggest = null;
                float biggestArea = -1f;
                for (int i = 0; i < imgs.Length; i++)
                {
                    RectTransform rt = imgs[i].transform as RectTransform;
                    float area = rt != null ? rt.rect.width * rt.rect.height : 0f;
                    // Strict >, so the first of several equally sized Images stays visible.
                    if (area > biggestArea)
                    {
                        biggestArea = area;
                        biggest = imgs[i];
                    }
                }
                for (int i = 0; i < imgs.Length; i++)
                {
                    Behaviour b = imgs[i] as Behaviour;
                    // ReferenceEquals compares the components themselves, so only that one biggest
                    // component stays enabled.
                    if (b != null && !ReferenceEquals(imgs[i], biggest)) b.enabled = false;
                }
                if (TmpType != null)
                {
                    Component[] texts = go.GetComponentsInChildren(TmpType, true);
                    for (int i = 0; i < texts.Length; i++)
                    {
                        Behaviour b = texts[i] as Behaviour;
                        if (b != null) b.enabled = false;
                    }
                }
            }
            catch { }
        }

        /// <summary>Activate the clone and fit it onto a screen rect. The first call re-anchors it
        /// to a centered pivot (normalized keeps track); then three passes correct size and
        /// position from the measured screen rect. Returns false while no screen rect is known.</summary>
        internal static bool Place(GameObject go, Rect target, ref bool normalized)
        {
            if (go == null) return false;
            RectTransform rt = go.transform as RectTransform;
            if (rt == null) return false;
            try
            {
                if (!go.activeSelf) go.SetActive(true);
                if (!normalized)
                {
                    Vector2 size = rt.rect.size;
                    // A copy with no size yet, such as one stretched by anchors under a zero-sized
                    // parent, takes the target's size.
                    if (size.x < 1f || size.y < 1f) size = new Vector2(target.width, target.height);
                    rt.anchorMin = new Vector2(0.5f, 0.5f);
                    rt.anchorMax = new Vector2(0.5f, 0.5f);
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    // With the anchors together, sizeDelta is the whole size, which the passes
                    // below rely on.
                    rt.sizeDelta = size;
                    normalized = true;
                }
                // Three passes let the size and position settle even when a layout or scaler
                // changes the measured rect between writes.
                for (int pass = 0; pass < 3; pass++)
                {
                    Rect screen;
                    if (!QolUi.ScreenRect(rt, out screen) || screen.width < 1f || screen.height < 1f) return false;
                    Vector2 sd = rt.sizeDelta;
                    // Example: sizeDelta 50 measured 100 px wide gives scale 2, so a 60 px target
                    // becomes sizeDelta 30.
                    float scaleX = screen.width / Mathf.Max(0.01f, sd.x);
                    float scaleY = screen.height / Mathf.Max(0.01f, sd.y);
                    if (scaleX < 0.0001f || scaleY < 0.0001f) return false;
                    rt.sizeDelta = new Vector2(target.width / scaleX, target.height / scaleY);
                    Vector2 delta = target.center - screen.center;
                    // Y is negated because the screen rect's y axis runs opposite to
                    // anchoredPosition's.
                    rt.anchoredPosition += new Vector2(delta.x / scaleX, -delta.y / scaleY);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>Sprite and color onto the Image on t itself.</summary>
        internal static void SetSprite(Transform t, Sprite sprite, Color color)
        {
            if (t == null || ImageType == null || ImgSprite == null) return;
            try
            {
                Component img = t.GetComponent(ImageType);
                if (img == null) return;
                if (ImgSprite.GetValue(img, null) != sprite) ImgSprite.SetValue(img, sprite, null);
                if (ImgColor != null) ImgColor.SetValue(img, color, null);
            }
            catch { }
        }

        /// <summary>Color every plain Image of the copy that expresses a bright color, except
        /// those inside a child named in parts. The source's graphic structure is logged once.</summary>
        internal static void DarkenCell(Transform source, GameObject copy, string[] parts, Color dark)
        {
            if (GraphicType == null || GrColor == null || ImageType == null) return;
            try
            {
                // src only feeds the one-time log; the darkening uses the copy alone.
                Component[] src = source.GetComponentsInChildren(GraphicType, true);
                Component[] cop = copy.GetComponentsInChildren(GraphicType, true);
                for (int i = 0; i < cop.Length; i++)
                {
                    if (!ImageType.IsInstanceOfType(cop[i]) || InsidePart(cop[i].transform, copy.transform, parts)) continue;
                    Color c = (Color)GrColor.GetValue(cop[i], null);
                    if (c.a < 0.05f) continue; // expresses no color
                    // Only bright Images are recolored; one whose brightest channel is under 0.6
                    // keeps its color.
                    if (Mathf.Max(c.r, Mathf.Max(c.g, c.b)) < 0.6f) continue; // already dark
                    GrColor.SetValue(cop[i], dark, null);
                }
                try
                {
                    // Logged only once per session, from whichever source is processed first.
                    if (!_cellLogged)
                    {
                        _cellLogged = true;
                        System.Text.StringBuilder sb = new System.Text.StringBuilder("Inventory cell structure:");
                        for (int i = 0; i < src.Length; i++)
                        {
                            object r = GrRenderer != null ? GrRenderer.GetValue(src[i], null) : null;
                            Color tint = r != null && CrGetColor != null ? (Color)CrGetColor.Invoke(r, null) : Color.white;
                            Behaviour src_b = src[i] as Behaviour;
                            Material mat = null;
                            try
                            {
                                PropertyInfo mp = AccessTools.Property(src[i].GetType(), "material");
                                if (mp != null) mat = mp.GetValue(src[i], null) as Material;
                            }
                            catch { }
                            sb.Append("\n  ").Append(Path(src[i].transform, source))
                              .Append(" [").Append(src[i].GetType().Name)
                              .Append(src_b != null && src_b.enabled ? "" : ", disabled")
                              .Append(src[i].gameObject.activeSelf ? "" : ", inactive").Append("] color ")
                              .Append(GrColor.GetValue(src[i], null)).Append(" renderer ").Append(tint)
                              .Append(" material ").Append(mat != null ? mat.name + " / " + (mat.shader != null ? mat.shader.name : "?") : "-");
                        }
                        Plugin.Log(sb.ToString());
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>Any level of the chain under the copy, named as one of parts.</summary>
        static bool InsidePart(Transform t, Transform root, string[] parts)
        {
            // Stops at root, so the copy's own name never matches a part.
            for (Transform p = t; p != null && p != root; p = p.parent)
                for (int i = 0; i < parts.Length; i++) if (p.name == parts[i]) return true;
            return false;
        }

        static bool _cellLogged;

        static string Path(Transform t, Transform root)
        {
            string path = t.name;
            // Stops once it has prepended root's name, so the path begins at root.
            for (Transform p = t.parent; p != null && t != root && p != root.parent; p = p.parent)
                path = p.name + "/" + path;
            return path;
        }

        /// <summary>Text of the label on t itself, written only when it differs.</summary>
        internal static void SetLabel(Transform t, string text)
        {
            if (t == null || TmpType == null || TmpText == null) return;
            try
            {
                Component label = t.GetComponent(TmpType);
                if (label == null) return;
                if ((string)TmpText.GetValue(label, null) != text) TmpText.SetValue(label, text, null);
            }
            catch { }
        }

        /// <summary>Font size of the text on t, or 0 when there is none.</summary>
        internal static float FontSize(Transform t)
        {
            try
            {
                Component c = t != null && TmpType != null ? t.GetComponent(TmpType) : null;
                // Looked up by reflection on every call, not cached like the fields above.
                PropertyInfo p = TmpType != null ? AccessTools.Property(TmpType, "fontSize") : null;
                return c != null && p != null ? (float)p.GetValue(c, null) : 0f;
            }
            catch { return 0f; }
        }

        /// <summary>Top-left band over the parent's width (94%) and upper half, with a fixed
        /// font size, word wrapping and top-left alignment.</summary>
        internal static void WideLabel(Transform t, float fontSize)
        {
            RectTransform rt = t as RectTransform;
            RectTransform parent = t != null ? t.parent as RectTransform : null;
            if (rt == null || parent == null) return;
            try
            {
                Vector2 s = parent.rect.size;
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                // Inset 4% from the left and 3% from the top of the parent; with a 0.94 width this
                // leaves a 2% right margin.
                rt.anchoredPosition = new Vector2(s.x * 0.04f, -s.y * 0.03f);
                rt.sizeDelta = new Vector2(s.x * 0.94f, s.y * 0.5f);
                if (TmpType == null) return;
                Component c = t.GetComponent(TmpType);
                if (c == null) return;
                SetProp(c, "enableAutoSizing", false);
                SetProp(c, "fontSize", fontSize);
                SetProp(c, "enableWordWrapping", true);
                SetProp(c, "textWrappingMode", 1);
                SetProp(c, "overflowMode", 0);
                SetProp(c, "lineSpacing", -15f);
                // TMP's TextAlignmentOptions packs the horizontal and vertical flags into one
                // number; 257 is TopLeft.
                SetProp(c, "alignment", 257); // TopLeft (257 == 0x101)
            }
            catch { }
        }

        /// <summary>Enum/number-safe reflection write: the props are TMP enums.</summary>
        internal static void SetProp(Component c, string name, object value)
        {
            try
            {
                PropertyInfo p = AccessTools.Property(c.GetType(), name);
                if (p == null || !p.CanWrite) return;
                Type t = p.PropertyType;
                // Enum.ToObject lets callers pass plain ints for TMP enums; a name or type that
                // does not fit is ignored.
                object v = t.IsEnum ? Enum.ToObject(t, value) : Convert.ChangeType(value, t);
                p.SetValue(c, v, null);
            }
            catch { }
        }

        internal static void Hide(GameObject go)
        {
            if (go != null && go.activeSelf) go.SetActive(false);
        }
    }
}
