/*
 * Lets one press of the crafting button make several of the selected recipe by writing a count
 * into the inventory panel's multi-craft amount and touch flag, reached through reflection. Tick
 * keeps the minus and plus glyphs, built from the button's own label, shown or hidden and dimmed
 * when they cannot act, and turns the mouse wheel over the button into count changes. Apply caps
 * the count at 100, lowers it until materials and inventory space suffice, and writes it into the
 * game's fields. When the count is 1 or nothing usable is selected, Apply puts the game's own
 * values back instead. OnCraftPressed turns presses on a glyph into count changes rather than
 * crafts.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    // Craft N at once. Two glyphs either side of the CRAFT button, or the mouse wheel
    // over it, set how many one press makes, through the game's own multi-craft fields.
    //
    // This only changes what the game's own crafting path is asked for. It adds nothing
    // the game could not do by hand, and no materials are removed by hand either.
    internal static class CraftQuantity
    {
        // Read through reflection.
        private static readonly FieldInfo SelectedField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        /// <summary>
        /// Properties of the selected-recipe pair's runtime type, looked up from the first pair
        /// seen and reused afterwards.
        /// </summary>
        private static PropertyInfo _pairRecipe;
        private static PropertyInfo _pairItem;
        /// <summary>
        /// Direct accessors to the panel's private fields; each is null when its field is absent,
        /// and a null amount or touch accessor turns the feature off through On.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, int> MultiAmount = Ref<int>("m_multiCraftAmount");
        private static readonly AccessTools.FieldRef<InventoryGui, bool> TouchMulti = Ref<bool>("m_touchMultiCrafting");
        // If the field is missing, Crafting always answers false.
        private static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer = Ref<float>("m_craftTimer");
        /// <summary>
        /// Returns null instead of throwing when the field does not exist or the accessor cannot be
        /// made, so a missing field only disables what depends on it.
        /// </summary>
        private static AccessTools.FieldRef<InventoryGui, T> Ref<T>(string name)
        {
            try
            {
                return AccessTools.Field(typeof(InventoryGui), name) != null
                    ? AccessTools.FieldRefAccess<InventoryGui, T>(name)
                    : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Set when this code switched the touch flag on, so Restore clears only a flag set here.
        /// </summary>
        private static bool _weSetTouch;
        /// <summary>
        /// The recipe the current count belongs to; selecting a different one starts the count
        /// again at 1.
        /// </summary>
        private static Recipe _recipe;
        /// <summary>
        /// The panel the glyphs were built under; a different panel causes a rebuild.
        /// </summary>
        private static InventoryGui _builtFor;

        internal static bool On
        {
            get
            {
                // True only when the setting exists and is enabled and the three reflected members
                // needed to read the recipe and write the count were all found.
                return Cfg.CraftQuantity != null && Cfg.CraftQuantity.Value
                    && MultiAmount != null && TouchMulti != null && SelectedField != null;
            }
        }

        // The selected recipe, and the item it would upgrade, if any.
        internal static Recipe Selected(InventoryGui gui, out ItemDrop.ItemData upgrade)
        {
            upgrade = null;
            try
            {
                object pair = SelectedField.GetValue(gui);
                if (pair == null)
                    return null;
                // The lookup is keyed on the Recipe property alone, so if that property is missing
                // it is repeated on every call.
                if (_pairRecipe == null)
                {
                    _pairRecipe = pair.GetType().GetProperty("Recipe");
                    _pairItem = pair.GetType().GetProperty("ItemData");
                }

                if (_pairItem != null)
                    upgrade = _pairItem.GetValue(pair, null) as ItemDrop.ItemData;
                return _pairRecipe != null ? _pairRecipe.GetValue(pair, null) as Recipe : null;
            }
            catch { return null; }
        }

        private static bool Usable(InventoryGui gui, out Recipe recipe)
        {
            recipe = null;
            // Requires the feature on, a local player and a visible panel, then the crafting tab.
            if (!On || gui == null || Player.m_localPlayer == null || !InventoryGui.IsVisible())
                return false;
            try
            {
                if (!gui.InCraftTab())
                    return false;
            }
            catch { return false; }

            ItemDrop.ItemData upgrade;
            recipe = Selected(gui, out upgrade);
            // Upgrades are left to the game: a selection with an item to upgrade is not usable,
            // nor is a recipe without an output item.
            return recipe != null && upgrade == null && recipe.m_item != null;
        }

        // m_craftTimer is negative when nothing is in progress.
        private static bool Crafting(InventoryGui gui)
        {
            // A timer of exactly 0 already counts as crafting.
            return CraftTimer != null && CraftTimer(gui) >= 0f;
        }

        // Enough materials for n, and room for what n crafts produce.
        private static bool CanMake(Player p, Recipe r, int n)
        {
            try
            {
                if (!p.HaveRequirements(r, false, 1, n))
                    return false;

                Inventory inv = p.GetInventory();
                // Room is checked for the recipe's output amount, at least 1, times n; a recipe
                // making 5 with n = 3 needs space for 15.
                return inv != null && inv.CanAddItem(r.m_item.gameObject, Mathf.Max(1, r.m_amount) * n);
            }
            catch { return false; }
        }

        internal static void Apply(InventoryGui gui)
        {
            // Without the amount and touch accessors there is nothing to write, so it returns
            // first.
            if (gui == null || MultiAmount == null || TouchMulti == null)
                return;

            // The game's own value, remembered once so it can be put back.
            if (_vanillaAmount < 0)
                _vanillaAmount = MultiAmount(gui);

            // Not while a craft is in progress.
            if (Crafting(gui))
                return;

            Recipe recipe;
            if (!Usable(gui, out recipe))
            {
                _qty = 1;
                _recipe = null;
                Restore(gui);
                return;
            }
            // Switching recipes resets the count, so a count chosen for one recipe never carries
            // over to another.
            if (!ReferenceEquals(recipe, _recipe))
            {
                _recipe = recipe;
                _qty = 1;
            }

            Player p = Player.m_localPlayer;
            // The count is capped, then stepped down one at a time until both checks pass; a count
            // of 12 with materials for only 7 ends at 7.
            if (_qty > 100) { _qty = 100; }
            while (_qty > 1 && !CanMake(p, recipe, _qty))
                _qty--;

            // Only a count above 1 writes the game's fields, with the touch flag turned on
            // alongside the amount.
            if (_qty > 1)
            {
                MultiAmount(gui) = _qty;
                TouchMulti(gui) = true;
                _weSetTouch = true;
            }
            else
                Restore(gui);
        }

        private static void Restore(InventoryGui gui)
        {
            // The game's amount is written back only if it was positive when captured; the unset
            // -1 or a captured 0 leaves the field as it is.
            if (_vanillaAmount > 0 && MultiAmount(gui) != _vanillaAmount)
                MultiAmount(gui) = _vanillaAmount;
            if (_weSetTouch)
            {
                _weSetTouch = false;
                TouchMulti(gui) = false;
            }
        }

        private static void Change(InventoryGui gui, int delta)
        {
            Recipe recipe;
            if (!Usable(gui, out recipe) || Crafting(gui))
                return;

            Player p = Player.m_localPlayer;
            // The target is clamped to 1 to 100 first. A decrease needs no further check, since
            // Apply lowers it again if needed.
            int want = Mathf.Clamp(_qty + delta, 1, 100);
            // An increase walks up from the current count and stops at the first count that cannot
            // be made; a step of 10 from 3 with materials for 6 lands on 6.
            if (delta > 0)
            {
                int next = _qty;
                for (int i = _qty + 1; i <= want; i++)
                {
                    if (!CanMake(p, recipe, i))
                        break;
                    next = i;
                }
                want = next;
            }
            // When nothing would change, Apply is not run.
            if (want == _qty)
                return;
            _qty = want;
            Apply(gui);
        }

        private static readonly FieldInfo CraftButtonField = AccessTools.Field(typeof(InventoryGui), "m_craftButton");
        private static Component CraftButton(InventoryGui gui)
        {
            try
            {
                return gui != null && CraftButtonField != null ? CraftButtonField.GetValue(gui) as Component : null;
            }
            catch { return null; }
        }

        // The button's own label is copied, so the glyphs keep its look, and they are put
        // at the button's edges.
        private static void Build(InventoryGui gui)
        {
            // Old glyphs are removed before the new owner is recorded, so a rebuild never leaves
            // two sets. With no label found, no glyphs exist and Tick tries again.
            Destroy();
            _builtFor = gui;

            Component button = CraftButton(gui);
            Component label = button != null ? UiClone.FirstText(button.transform) : null;
            if (label == null)
                return;

            _minus = MakeGlyph(label, button.transform, "UQ_CraftMinus", "–", true);
            _plus = MakeGlyph(label, button.transform, "UQ_CraftPlus", "+", false);
        }

        private static GameObject MakeGlyph(Component label, Transform button, string name, string glyph, bool left)
        {
            GameObject o = UiClone.Make(label.transform, button, name, true, false);
            if (o == null)
                return null;

            RectTransform r = o.transform as RectTransform;
            RectTransform b = button as RectTransform;
            // Without rect transforms the clone cannot be placed, so it is thrown away.
            if (r == null || b == null) { UnityEngine.Object.Destroy(o); return null; }

            // Each glyph is as wide as the button is tall, at least 10, and sits a tenth of that
            // inside its edge; a 40-high button gives 40-wide glyphs inset by 4.
            float size = Mathf.Max(10f, b.rect.height);
            // Anchored to the left or right edge over the full height, with the pivot on that same
            // edge.
            r.anchorMin = new Vector2(left ? 0f : 1f, 0f);
            r.anchorMax = new Vector2(left ? 0f : 1f, 1f);
            r.pivot = new Vector2(left ? 0f : 1f, 0.5f);
            r.sizeDelta = new Vector2(size, 0f);
            r.anchoredPosition = new Vector2(left ? size * 0.10f : -size * 0.10f, 0f);
            r.localScale = Vector3.one;

            UiClone.SetText(o, glyph);
            Component t = UiClone.FirstText(o.transform);
            if (t != null)
            {
                // Auto-sizing and wrapping are turned off and the text is centred, so the single
                // character keeps the copied label's set size.
                UiClone.SetProp(t, "enableAutoSizing", false);
                UiClone.SetProp(t, "alignment", (int)TextAlignmentOptions.Center);
                UiClone.SetProp(t, "enableWordWrapping", false);
            }
            return o;
        }

        private static void Destroy()
        {
            if (_minus != null) UnityEngine.Object.Destroy(_minus);
            if (_plus != null) UnityEngine.Object.Destroy(_plus);

            _plus = null;
            _minus = null;
            _shown = false;
            // Alphas go back to -1 so Tick applies them to the next glyphs, since -1 never equals
            // 1 or 0.30.
            _minusAlpha = _plusAlpha = -1f;
        }

        // SetActive only when it changes: this is set every frame and Unity pays for the
        // no-op call.
        private static void Show(bool show)
        {
            if (_minus != null && _minus.activeSelf != show) _minus.SetActive(show);
            if (_plus != null && _plus.activeSelf != show) _plus.SetActive(show);
            _shown = show;
        }

        private static GameObject _minus;
        private static GameObject _plus;
        private static bool _shown;

        private static Vector2 Pointer()
        {
            Vector3 p = ZInput.pointerPosition;
            // Subtracts y from the screen height to give a top-left origin; Tick and
            // ZoneUnderPointer compare it with rectangles from ScreenRect.
            return new Vector2(p.x, Screen.height - p.y);
        }

        // Which glyph is under the pointer: -1 for minus, 1 for plus, 0 for neither. Each
        // glyph's area is widened a little on both sides.
        private static int ZoneUnderPointer()
        {
            // Hidden glyphs never count as hit.
            if (!_shown)
                return 0;
            Vector2 p = Pointer();
            Rect br;
            // Minus is tested first, so a point inside both widened areas counts as minus.
            if (_minus != null && QolUi.ScreenRect(_minus.transform, out br) && Grow(br).Contains(p)) return -1;
            if (_plus != null && QolUi.ScreenRect(_plus.transform, out br) && Grow(br).Contains(p)) return 1;
            return 0;
        }
        private static Rect Grow(Rect r)
        {
            // Widens horizontally only, by 15% of the height on each side; a 40 by 40 area becomes
            // 52 wide.
            float g = r.height * 0.15f;
            return new Rect(r.x - g, r.y, r.width + g * 2, r.height);
        }
        /// <summary>
        /// The game's own amount, -1 until Apply first reads it, and the chosen count, kept between
        /// 1 and 100.
        /// </summary>
        private static int _vanillaAmount = -1;
        private static int _qty = 1;
        /// <summary>
        /// The alpha last given to each glyph, so it is set only when it changes.
        /// </summary>
        private static float _minusAlpha = -1f;
        private static float _plusAlpha = -1f;

        /// <summary>
        /// Cached answer to whether one more than the count can be made, with its expiry time and
        /// the recipe and count it was worked out for.
        /// </summary>
        private static float _canMoreAt;
        private static Recipe _canMoreRecipe;
        private static bool _canMore;
        private static int _canMoreQty = -1;

        internal static void Tick()
        {
            InventoryGui gui = InventoryGui.instance;
            if (!On)
            {
                // With the feature off, glyphs are removed and the game's fields restored only if
                // this code set the touch flag or changed the amount.
                if (_minus != null || _plus != null) Destroy();
                if (gui != null && (_weSetTouch || (_vanillaAmount > 0 && MultiAmount != null && MultiAmount(gui) != _vanillaAmount)))
                    Restore(gui);
                _qty = 1;
                return;
            }
            Recipe recipe;
            if (gui == null || !Usable(gui, out recipe))
            {
                // Nothing usable: the glyphs are hidden but kept for later.
                if (_shown) Show(false);
                return;
            }

            // Rebuilt when the panel differs or either glyph is gone; if building fails, this call
            // stops and the next one tries again.
            if (!ReferenceEquals(gui, _builtFor) || _minus == null || _plus == null)
                Build(gui);
            if (_minus == null || _plus == null)
                return;

            Show(true);

            // Whether one more can be made is rechecked at most every quarter second, or
            // when the recipe or the count changes.
            Player p = Player.m_localPlayer;
            float now = Time.unscaledTime;
            if (now >= _canMoreAt || !ReferenceEquals(recipe, _canMoreRecipe) || _qty != _canMoreQty)
            {
                _canMoreAt = now + 0.25f;
                _canMoreRecipe = recipe;
                _canMoreQty = _qty;
                // At 100 the plus glyph is always dimmed.
                _canMore = _qty < 100 && CanMake(p, recipe, _qty + 1);
            }
            bool more = _canMore;

            // Minus dims at a count of 1 and plus dims when no more can be made, going to 0.30
            // alpha.
            float ma = _qty > 1 ? 1f : 0.30f;
            float pa = more ? 1f : 0.30f;
            if (ma != _minusAlpha) { _minusAlpha = ma; UiClone.SetAlpha(_minus, ma); }
            if (pa != _plusAlpha) { _plusAlpha = pa; UiClone.SetAlpha(_plus, pa); }

            Rect br;
            Component button = CraftButton(gui);
            // Wheel input counts only while the button is active and the pointer is inside its
            // screen area.
            if (button != null && button.gameObject.activeInHierarchy
                && QolUi.ScreenRect(button.transform, out br) && br.Contains(Pointer()))
            {
                float wheel = 0f;
                try { wheel = ZInput.GetMouseScrollWheel(); }
                catch { /* nothing */ }
                // Values under 0.01 are ignored; otherwise the count moves one step, scrolling up
                // raising it.
                if (Mathf.Abs(wheel) > 0.01f)
                    Change(gui, (wheel > 0f ? 1 : -1) * Step());
            }
        }

        private static int Step()
        {
            // Either shift key makes each step 10 instead of 1.
            return GameAccess.KeyHeld(KeyCode.LeftShift) || GameAccess.KeyHeld(KeyCode.RightShift) ? 10 : 1;
        }

        // A press on a glyph changes the count instead of crafting; any other press
        // crafts the chosen count.
        internal static bool OnCraftPressed(InventoryGui gui)
        {
            // With the feature off, every press goes to the game unchanged.
            if (!On || gui == null)
                return true;

            int zone = ZoneUnderPointer();
            // A press on a glyph only changes the count, and returning false keeps the game from
            // crafting.
            if (zone != 0)
            {
                Change(gui, zone * Step());
                return false;
            }
            // Apply runs first so the game crafts the latest checked count.
            Apply(gui);
            return true;
        }
    }
}
