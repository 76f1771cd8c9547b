using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Colours each food slot on the HUD by what that food mainly fills.
    /// </summary>
    /// <remarks>
    /// <c>Hud.UpdateFood</c>'s postfix recolours the game's own time fills and adds a tint
    /// and a border to each slot. The colour comes from the food's
    /// <c>ItemDrop.ItemData.SharedData</c> (<c>m_food</c>, <c>m_foodStamina</c>, <c>m_foodEitr</c>):
    ///
    /// <list type="bullet">
    /// <item><c>m_foodEitr &gt; 0</c> — Eitr</item>
    /// <item>health and stamina within 10% of each other (or both empty) — white</item>
    /// <item>otherwise the larger of the two</item>
    /// </list>
    ///
    /// <c>Image</c> and <c>Graphic</c> are looked up by name, and the <c>color</c> accessors are
    /// compiled as expression-tree delegates off <c>Graphic</c>, with a reflection fallback.
    ///
    /// The border adds four <c>uq_food_edge</c> sides inside the slot's rect.
    /// The whole feature is off while the PO food meter is enabled.
    /// </remarks>
    internal static class FoodHudColors
    {
        private const string EdgeName = "uq_food_edge";
        private const float EdgeAlpha = 0.9f;
        private const float FillAlpha = 0.28f;
        private const string FillName = "uq_food_fill";

        private static readonly FieldInfo IconsF = AccessTools.Field(typeof(Hud), "m_foodIcons");
        private static readonly FieldInfo TimesF = AccessTools.Field(typeof(Hud), "m_foodTime");
        private static readonly Type ImageType = AccessTools.TypeByName("UnityEngine.UI.Image");
        private static readonly Type GraphicType = AccessTools.TypeByName("UnityEngine.UI.Graphic");

        /// <summary>
        /// Per shared data, so the colour is worked out once per food rather than every frame.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, Color> Colors
            = new Dictionary<ItemDrop.ItemData.SharedData, Color>();

        /// <summary>Each slot's border, found once.</summary>
        private static GameObject[] _edges = new GameObject[0];
        private static GameObject[] _fills = new GameObject[0];
        private static Component[][] _sides = new Component[0][];
        private static Color[] _edgeColor = new Color[0];

        private static Action<Component, Color> _setColor;
        private static Func<Component, Color> _getColor;
        private static PropertyInfo _raycast;
        private static bool _resolved;
        private static bool _shown;
        private static Hud _hud;
        private static Array _icons, _times;

        /// <summary>Off behind the PO food meter, which owns that UI.</summary>
        internal static bool On => Cfg.FoodColors != null && Cfg.FoodColors.Value
            && (Cfg.PoFood == null || !Cfg.PoFood.Value);

        internal static readonly Color Health = new Color(1f, 0.502f, 0.502f, 1f);
        internal static readonly Color Stamina = new Color(1f, 1f, 0.502f, 1f);
        internal static readonly Color Eitr = new Color(0.565f, 0.565f, 1f, 1f);

        /// <summary>The colour a food's own shared data selects.</summary>
        internal static Color ColorOf(ItemDrop.ItemData.SharedData s)
        {
            Color c;
            if (Colors.TryGetValue(s, out c)) return c;
            // Any eitr at all wins, however large health and stamina are.
            if (s.m_foodEitr > 0f) c = Eitr;
            else
            {
                float hp = s.m_food, sp = s.m_foodStamina;
                float big = Mathf.Max(hp, sp);
                // Worked example: hp 50, sp 46 gives big 50 and a gap of 4, which is within 5, so
                // the food is white. hp 50, sp 40 gives a gap of 10, which is over 5, so it is
                // Health. If both are zero or less, big is at most 0 and the food is white.
                if (big <= 0f || Mathf.Abs(hp - sp) <= big * 0.1f) c = Color.white;
                else c = hp > sp ? Health : Stamina;
            }
            // Past 512 entries the whole cache is dropped and refilled on demand. Colours only get
            // recomputed, so nothing visible changes.
            if (Colors.Count > 512) Colors.Clear(); // bounded.
            Colors[s] = c;
            return c;
        }

        private static bool Ready()
        {
            if (!_resolved)
            {
                // Set before the lookups, so a failed lookup warns once and is not retried every
                // frame.
                _resolved = true;
                // Bound to Graphic, so any Graphic subclass, Image included, can be passed in as a
                // Component.
                _setColor = Setter(GraphicType, "color");
                _getColor = Getter(GraphicType, "color");
                if (GraphicType != null)
                    _raycast = GraphicType.GetProperty("raycastTarget", BindingFlags.Public | BindingFlags.Instance);
                if (_setColor == null || _getColor == null || ImageType == null
                    || IconsF == null || TimesF == null)
                    Plugin.Warn("Food colors: the game's HUD could not be reached; the option does nothing.");
            }
            // Checked on every call. If any piece is missing, After returns before touching the
            // HUD.
            return _setColor != null && _getColor != null && ImageType != null
                && IconsF != null && TimesF != null;
        }

        private static Action<Component, Color> Setter(Type type, string name)
        {
            try
            {
                var prop = type?.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                // Needs a public setter of type Color. Otherwise this returns null and Ready
                // reports failure.
                if (prop == null || prop.GetSetMethod() == null || prop.PropertyType != typeof(Color)) return null;
                try
                {
                    var c = Expression.Parameter(typeof(Component), "c");
                    var v = Expression.Parameter(typeof(Color), "v");
                    // The Convert casts the Component to the property's type at call time. If
                    // compiling fails, the slower reflection call is used instead.
                    return Expression.Lambda<Action<Component, Color>>(
                        Expression.Call(Expression.Convert(c, type), prop.GetSetMethod(), v), c, v).Compile();
                }
                catch { return (c, v) => prop.SetValue(c, v, null); }
            }
            catch { return null; }
        }

        private static Func<Component, Color> Getter(Type type, string name)
        {
            try
            {
                var prop = type?.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
                if (prop == null || prop.GetGetMethod() == null || prop.PropertyType != typeof(Color)) return null;
                try
                {
                    var c = Expression.Parameter(typeof(Component), "c");
                    return Expression.Lambda<Func<Component, Color>>(
                        Expression.Call(Expression.Convert(c, type), prop.GetGetMethod()), c).Compile();
                }
                catch { return c => (Color)prop.GetValue(c, null); }
            }
            catch { return null; }
        }

        internal static void After(Hud hud, Player player)
        {
            if (!On)
            {
                // Hides once when the option turns off. Later frames just return.
                if (_shown) HideAll();
                return;
            }
            if (hud == null || !Ready()) return;
            // For a different Hud instance, the per-slot arrays are rebuilt empty at the new slot
            // count, so borders are built again for its slots.
            if (!ReferenceEquals(hud, _hud))
            {
                _hud = hud;
                _icons = IconsF.GetValue(hud) as Array;
                _times = TimesF.GetValue(hud) as Array;
                int n = _icons != null ? _icons.Length : 0;
                _edges = new GameObject[n]; _fills = new GameObject[n];
                _sides = new Component[n][]; _edgeColor = new Color[n];
            }
            // With no icon array, every slot array is length 0 and nothing is drawn.
            if (_icons == null) return;

            var foods = player != null ? player.GetFoods() : null;
            int count = foods != null ? foods.Count : 0;
            for (int i = 0; i < _icons.Length; i++)
            {
                // Slots past the player's food count, or with a null entry, have their border and
                // fill hidden.
                var item = i < count && foods[i] != null ? foods[i].m_item : null;
                if (item == null || item.m_shared == null) { ShowEdge(i, false, Color.clear); continue; }
                var c = ColorOf(item.m_shared);

                // Keep the fill's own alpha, take the food's colour.
                var fill = _times != null && i < _times.Length ? _times.GetValue(i) as Component : null;
                // Only a visible time fill is recoloured.
                if (fill != null && fill.gameObject.activeInHierarchy)
                {
                    float a = _getColor(fill).a;
                    _setColor(fill, new Color(c.r, c.g, c.b, a));
                }
                ShowEdge(i, true, c);
            }
            // Tells the off path that there is something to hide.
            _shown = true;
        }

        private static void HideAll()
        {
            _shown = false;
            for (int i = 0; i < _edges.Length; i++) ShowEdge(i, false, Color.clear);
        }

        private static void ShowEdge(int i, bool show, Color c)
        {
            // An index past the current slot arrays is ignored.
            if (i >= _edges.Length) return;
            var edge = _edges[i];
            if (!show)
            {
                if (edge != null && edge.activeSelf) edge.SetActive(false);
                if (_fills[i] != null && _fills[i].activeSelf) _fills[i].SetActive(false);
                return;
            }
            if (edge == null)
            {
                edge = MakeEdge(i);
                if (edge == null) return;
                // A new border starts at clear, so the unchanged-colour check below never skips
                // its first paint.
                _edgeColor[i] = Color.clear;
            }
            if (!edge.activeSelf) edge.SetActive(true);
            var fill = _fills[i];
            if (fill != null && !fill.activeSelf) fill.SetActive(true);
            // Unchanged colour: skip re-setting four sides and the fill every frame.
            if (_edgeColor[i] == c) return;
            _edgeColor[i] = c;
            // The fill is dim; the border is what reads the colour.
            var border = new Color(c.r, c.g, c.b, EdgeAlpha);
            var sides = _sides[i];
            for (int k = 0; k < sides.Length; k++) if (sides[k] != null) _setColor(sides[k], border);
            var g = fill != null ? fill.GetComponent(ImageType) : null;
            if (g != null) _setColor(g, new Color(c.r, c.g, c.b, FillAlpha));
        }

        /// <summary>Builds a slot's tint fill and its four-sided border, replacing any left over.</summary>
        private static GameObject MakeEdge(int i)
        {
            try
            {
                var icon = _icons.GetValue(i) as Component;
                if (icon == null) return null;
                // Built on the icon's parent so the border covers the whole slot. The icon itself
                // is used when it has no parent.
                var parent = (icon.transform.parent != null ? icon.transform.parent : icon.transform) as RectTransform;
                if (parent == null) return null;
                var old = parent.Find(EdgeName);
                // Removes an edge or fill left under this slot by an earlier build, so the slot
                // does not end up with a second one.
                if (old != null) UnityEngine.Object.Destroy(old.gameObject);
                var oldFill = parent.Find(FillName);
                if (oldFill != null) UnityEngine.Object.Destroy(oldFill.gameObject);

                // A sprite-less Image as a flat tint that intercepts no clicks.
                var fill = new GameObject(FillName, typeof(RectTransform));
                fill.layer = parent.gameObject.layer;
                var frt = (RectTransform)fill.transform;
                // Parented without keeping world position, so the anchors and offsets below
                // stretch it exactly over the parent.
                frt.SetParent(parent, false);
                frt.anchorMin = Vector2.zero; frt.anchorMax = Vector2.one;
                frt.offsetMin = Vector2.zero; frt.offsetMax = Vector2.zero;
                var fimg = fill.AddComponent(ImageType);
                // Raycast target is off so the tint does not take clicks meant for the slot.
                if (_raycast != null) _raycast.SetValue(fimg, false, null);
                // At the icon's index, so it draws behind the icon; first when the icon has no parent.
                if (icon.transform.parent == parent) frt.SetSiblingIndex(icon.transform.GetSiblingIndex());
                else frt.SetAsFirstSibling();
                _fills[i] = fill;

                var root = new GameObject(EdgeName, typeof(RectTransform));
                root.layer = parent.gameObject.layer;
                var rt = (RectTransform)root.transform;
                rt.SetParent(parent, false);
                rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
                // Last sibling, so the border draws over the icon.
                rt.SetAsLastSibling();
                // Side width scales with the slot's height.
                float edge = Mathf.Clamp(parent.rect.height * 0.05f, 1.5f, 3f);
                var sides = new Component[4];
                // Top, bottom, left, right. Each side is stretched along its edge, with a zero
                // size on that axis to span the full length. The pivot sits on the outer edge, so
                // the thickness grows inward.
                sides[0] = Side(root, new Vector2(0, 1), new Vector2(1, 1), new Vector2(0.5f, 1), new Vector2(0, edge));
                sides[1] = Side(root, new Vector2(0, 0), new Vector2(1, 0), new Vector2(0.5f, 0), new Vector2(0, edge));
                sides[2] = Side(root, new Vector2(0, 0), new Vector2(0, 1), new Vector2(0, 0.5f), new Vector2(edge, 0));
                sides[3] = Side(root, new Vector2(1, 0), new Vector2(1, 1), new Vector2(1, 0.5f), new Vector2(edge, 0));

                _edges[i] = root; _sides[i] = sides;
                return root;
            }
            catch (Exception ex) { Plugin.Warn("Food colors border: " + ex.Message); return null; }
        }

        private static Component Side(GameObject root, Vector2 min, Vector2 max, Vector2 pivot, Vector2 size)
        {
            var go = new GameObject("side", typeof(RectTransform)) { layer = root.layer };
            var rt = (RectTransform)go.transform;
            rt.SetParent(root.transform, false);
            rt.anchorMin = min; rt.anchorMax = max; rt.pivot = pivot;
            rt.sizeDelta = size; rt.anchoredPosition = Vector2.zero;
            var img = go.AddComponent(ImageType);
            // An Image with no sprite still intercepts clicks.
            if (_raycast != null) _raycast.SetValue(img, false, null);
            return img;
        }

    }

    /// <summary>
    /// Recolours each food slot after the game's own food HUD update.
    /// </summary>
    [HarmonyPatch(typeof(Hud), "UpdateFood")]
    internal static class FoodHudColorsPatch
    {
        private static void Postfix(Hud __instance, Player player)
        {
            try { FoodHudColors.After(__instance, player); }
            catch { /* Reflection never escapes the frame update. */ }
        }
    }
}
