using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Crafting n at a time. InventoryGui already keeps m_multiCraftAmount for
    // multi-crafting; what is missing is any way for the player to say how many.
    //
    // While a craftable recipe is shown we set that one number (and the multi-craft
    // flag) to the player's quantity, never more than the materials and inventory
    // allow, and put the game's own values back otherwise.
    // Leave the switch off and this file does nothing at all.
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    static class CraftQuantityUpdatePatch
    {
        static void Prefix(InventoryGui __instance)
        {
            if (!CraftQuantity.On) return;
            try { CraftQuantity.Apply(__instance); }
            catch (System.Exception e) { Plugin.Warn("Craft quantity: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    static class CraftQuantityPressPatch
    {
        static bool Prefix(InventoryGui __instance)
        {
            try { return CraftQuantity.OnCraftPressed(__instance); }
            catch (System.Exception e) { Plugin.Warn("Craft quantity: " + e.Message); return true; }
        }
    }

    static class CraftQuantity
    {
        static readonly FieldInfo SelectedField = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        static readonly AccessTools.FieldRef<InventoryGui, int> MultiAmount = Ref<int>("m_multiCraftAmount");
        static readonly AccessTools.FieldRef<InventoryGui, bool> TouchMulti = Ref<bool>("m_touchMultiCrafting");
        static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer = Ref<float>("m_craftTimer");
        static PropertyInfo _pairRecipe, _pairItem;
        /// <summary>
        /// Only a flag this class set is cleared, so the player's own multi-craft setting is left
        /// alone.
        /// </summary>
        static bool _weSetTouch;              // so restoring it never switches off a make the player asked for
        /// <summary>
        /// Below zero means the game's value has not been captured yet; it is read once, on the
        /// first Apply.
        /// </summary>
        static int _vanillaAmount = -1;
        static Recipe _recipe;                // restart from one whenever the recipe changes
        static int _qty = 1;

        static AccessTools.FieldRef<InventoryGui, T> Ref<T>(string name)
        {
            // A missing field gives null, which turns the feature off through On.
            try { return AccessTools.Field(typeof(InventoryGui), name) != null ? AccessTools.FieldRefAccess<InventoryGui, T>(name) : null; }
            catch { return null; }
        }

        internal static bool On
        { get { return Cfg.CraftQuantity != null && Cfg.CraftQuantity.Value && MultiAmount != null && TouchMulti != null && SelectedField != null; } }

        static Recipe Selected(InventoryGui gui, out ItemDrop.ItemData upgrade)
        {
            upgrade = null;
            // Sets the amount the game would craft; it is put back whenever no quantity applies.
            try
            {
                object pair = SelectedField.GetValue(gui);
                if (pair == null) return null;
                // The property lookups are cached from the first pair seen, on the assumption that
                // every pair has the same type.
                if (_pairRecipe == null) { _pairRecipe = pair.GetType().GetProperty("Recipe"); _pairItem = pair.GetType().GetProperty("ItemData"); }
                if (_pairItem != null) upgrade = _pairItem.GetValue(pair, null) as ItemDrop.ItemData;
                return _pairRecipe != null ? _pairRecipe.GetValue(pair, null) as Recipe : null;
            }
            catch { return null; }
        }

        static bool Usable(InventoryGui gui, out Recipe recipe)
        {
            recipe = null;
            if (!On || gui == null || Player.m_localPlayer == null || !InventoryGui.IsVisible()) return false;
            try { if (!gui.InCraftTab()) return false; } catch { return false; }   // upgrade steps take no quantities
            ItemDrop.ItemData upgrade;
            recipe = Selected(gui, out upgrade);
            // A selected upgrade target means an upgrade, which takes no quantity.
            return recipe != null && upgrade == null && recipe.m_item != null;
        }

        static bool Crafting(InventoryGui gui)
        { return CraftTimer != null && CraftTimer(gui) >= 0f; }

        static bool CanMake(Player p, Recipe r, int n)
        {
            try
            {
                if (!p.HaveRequirements(r, false, 1, n)) return false;
                Inventory inv = p.GetInventory();
                // Room is checked for the whole output: for example, 2 per craft at n = 5 needs
                // room for 10; a recipe amount of 0 counts as 1.
                return inv != null && inv.CanAddItem(r.m_item.gameObject, Mathf.Max(1, r.m_amount) * n);
            }
            catch { return false; }
        }

        internal static void Apply(InventoryGui gui)
        {
            if (gui == null || MultiAmount == null || TouchMulti == null) return;
            if (_vanillaAmount < 0) _vanillaAmount = MultiAmount(gui);
            // A running make keeps the amount it started with; this check comes after capturing
            // the game's value so that capture still happens.
            if (Crafting(gui)) return;                       // leave a make in hand alone
            Recipe recipe;
            if (!Usable(gui, out recipe))
            {
                _qty = 1; _recipe = null;
                Restore(gui);
                return;
            }
            // The quantity goes back to one when a different recipe is picked, compared by
            // reference.
            if (!ReferenceEquals(recipe, _recipe)) { _recipe = recipe; _qty = 1; }
            Player p = Player.m_localPlayer;
            if (_qty > Max) _qty = Max;
            while (_qty > 1 && !CanMake(p, recipe, _qty)) _qty--;    // never out of reach
            if (_qty > 1) { MultiAmount(gui) = _qty; TouchMulti(gui) = true; _weSetTouch = true; }
            else Restore(gui);
        }

        // Put back the game's own amount, and the multi-craft flag if we set it.
        static void Restore(InventoryGui gui)
        {
            // Only a captured, positive game value is written back.
            if (_vanillaAmount > 0 && MultiAmount(gui) != _vanillaAmount) MultiAmount(gui) = _vanillaAmount;
            if (_weSetTouch) { _weSetTouch = false; TouchMulti(gui) = false; }
        }

        const int Max = 100;

        static readonly FieldInfo CraftButtonField = AccessTools.Field(typeof(InventoryGui), "m_craftButton");
        static GameObject _minus, _plus;
        static InventoryGui _builtFor;
        static bool _shown;

        // Nudge n by one step, stopping at the most the materials will make.
        static void Change(InventoryGui gui, int delta)
        {
            Recipe recipe;
            if (!Usable(gui, out recipe) || Crafting(gui)) return;
            Player p = Player.m_localPlayer;
            // For example, at 95 with shift held and the wheel up, q is clamped to 100 before the
            // reach check.
            int q = Mathf.Clamp(_qty + delta, 1, Max);
            if (delta > 0)
            {
                int reach = _qty;
                // Stops at the first n that cannot be made, so the quantity only rises as far as
                // every step in between allows.
                for (int n = _qty + 1; n <= q; n++)
                {
                    if (!CanMake(p, recipe, n)) break;
                    reach = n;
                }
                q = reach;
            }
            // No change means no Apply, so a blocked increase leaves the game's fields untouched.
            if (q == _qty) return;
            _qty = q;
            Apply(gui);
        }

        static Component CraftButton(InventoryGui gui)
        {
            try { return gui != null && CraftButtonField != null ? CraftButtonField.GetValue(gui) as Component : null; }
            catch { return null; }
        }

        // Build the two marks beside the Craft button, cloned from its label.
        static void Build(InventoryGui gui)
        {
            // Any marks from an earlier panel are removed before new ones are built.
            Destroy();
            _builtFor = gui;
            Component button = CraftButton(gui);
            Component label = button != null ? UiClone.FirstText(button.transform) : null;
            if (label == null) return;
            _minus = MakeGlyph(label, button.transform, "UQ_CraftMinus", "–", true);
            _plus = MakeGlyph(label, button.transform, "UQ_CraftPlus", "+", false);
        }

        static GameObject MakeGlyph(Component label, Transform button, string name, string glyph, bool left)
        {
            GameObject go = UiClone.Make(label.transform, button, name, true, false);
            if (go == null) return null;
            RectTransform rt = go.transform as RectTransform;
            RectTransform br = button as RectTransform;
            if (rt == null || br == null) { UnityEngine.Object.Destroy(go); return null; }
            // The mark is a square the height of the button, at least 10 units across.
            float size = Mathf.Max(10f, br.rect.height);
            rt.anchorMin = new Vector2(left ? 0f : 1f, 0f);
            rt.anchorMax = new Vector2(left ? 0f : 1f, 1f);
            rt.pivot = new Vector2(left ? 0f : 1f, 0.5f);
            rt.sizeDelta = new Vector2(size, 0f);
            // Sets the mark in by a tenth of its size from the button's edge.
            rt.anchoredPosition = new Vector2(left ? size * 0.1f : -size * 0.1f, 0f);
            rt.localScale = Vector3.one;
            UiClone.SetText(go, glyph);
            Component t = UiClone.FirstText(go.transform);
            if (t != null)
            {
                UiClone.SetProp(t, "enableAutoSizing", false);
                // Center alignment for the text component.
                UiClone.SetProp(t, "alignment", 514);
                UiClone.SetProp(t, "enableWordWrapping", false);
            }
            return go;
        }

        static void Destroy()
        {
            if (_minus != null) UnityEngine.Object.Destroy(_minus);
            if (_plus != null) UnityEngine.Object.Destroy(_plus);
            _plus = null; _minus = null; _shown = false;
        }

        static void Show(bool show)
        {
            if (_minus != null && _minus.activeSelf != show) _minus.SetActive(show);
            if (_plus != null && _plus.activeSelf != show) _plus.SetActive(show);
            _shown = show;
        }

        // The cursor with y counted from the top of the screen, and which mark (if either) it is on.
        static Vector2 Pointer()
        {
            Vector3 p = ZInput.pointerPosition;
            // Flips y so it matches the top-down rectangles from QolUi.ScreenRect.
            return new Vector2(p.x, Screen.height - p.y);
        }

        static int ZoneUnderPointer()
        {
            // Hidden marks never catch a click.
            if (!_shown) return 0;
            Vector2 m = Pointer();
            Rect r;
            if (_minus != null && QolUi.ScreenRect(_minus.transform, out r) && Grow(r).Contains(m)) return -1;
            if (_plus != null && QolUi.ScreenRect(_plus.transform, out r) && Grow(r).Contains(m)) return 1;
            return 0;
        }

        // Give the glyph a little forgiveness so the cursor need not be dead on it.
        static Rect Grow(Rect r)
        {
            float pad = r.height * 0.15f;
            // Widens by 15% of the height on each side only; the height stays the same.
            return new Rect(r.x - pad, r.y, r.width + pad * 2f, r.height);
        }

        // Every frame the panel shows: keep the marks in the right place and read the wheel.
        internal static void Tick()
        {
            InventoryGui gui = InventoryGui.instance;
            if (!On)
            {
                // With the switch off, marks are removed and the game's values are put back every
                // frame, so turning it off mid-game leaves nothing changed.
                if (_minus != null || _plus != null) Destroy();
                if (gui != null && (_weSetTouch || (_vanillaAmount > 0 && MultiAmount != null && MultiAmount(gui) != _vanillaAmount))) Restore(gui);
                _qty = 1;
                return;
            }
            Recipe recipe;
            if (!Usable(gui, out recipe)) { if (_shown) Show(false); return; }
            // Rebuilt when the panel instance changes or a mark was destroyed.
            if (!ReferenceEquals(gui, _builtFor) || _minus == null || _plus == null) Build(gui);
            if (_minus == null || _plus == null) return;
            Show(true);
            Player p = Player.m_localPlayer;
            // Plus is dimmed when one more cannot be made or the quantity is at Max.
            bool more = _qty < Max && CanMake(p, recipe, _qty + 1);
            UiClone.SetAlpha(_minus, _qty > 1 ? 1f : 0.3f);
            UiClone.SetAlpha(_plus, more ? 1f : 0.3f);

            // The wheel over the Craft button changes the quantity.
            Rect inside;
            Component button = CraftButton(gui);
            if (button != null && button.gameObject.activeInHierarchy && QolUi.ScreenRect(button.transform, out inside) && inside.Contains(Pointer()))
            {
                float wheel = 0f;
                try { wheel = ZInput.GetMouseScrollWheel(); } catch { }
                // A small dead zone ignores wheel noise; one notch moves one step, or ten with
                // shift.
                if (Mathf.Abs(wheel) > 0.01f) Change(gui, (wheel > 0f ? 1 : -1) * Step());
            }
        }

        static int Step()
        { return GameAccess.KeyHeld(KeyCode.LeftShift) || GameAccess.KeyHeld(KeyCode.RightShift) ? 10 : 1; }

        // Called before the game's own Craft handling. A click on a mark changes the
        // amount and does not start a make; any other click still crafts.
        internal static bool OnCraftPressed(InventoryGui gui)
        {
            if (!On || gui == null) return true;
            int zone = ZoneUnderPointer();
            if (zone != 0)
            {
                Change(gui, zone * Step());
                // Returning false skips the game's craft, so clicking a mark never starts a make.
                return false;
            }
            // The quantity is applied again just before crafting, so the amount is checked against
            // the current inventory.
            Apply(gui);
            return true;
        }
    }
}
