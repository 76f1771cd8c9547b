/*
 * Adds two ranged-weapon aids to the game HUD: an ammo count drawn inside the hotkey bar's own
 * cells, and an optional row of up to three quick-slot cells placed at the food bar's position
 * when ExtraSlots supplies quick items. A Harmony postfix on HotkeyBar.UpdateIcons drives the ammo
 * count through AfterHotbar, while Tick drives the quick row from elsewhere. Both paths are
 * throttled by their own unscaled-time timestamps, so they run at most once per Refresh interval
 * while enabled. Neither path references the game's private HotkeyBar element type or UI text
 * types at compile time; both reach them through reflection handles resolved once. Created objects
 * are cached in static state: the quick cells in Cells, and each ammo label's original text colour
 * in AmmoBaseColor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Ranged-weapon visibility. The classic (non-ExtraSlots) hotbar has no second corner
    // for stuff to ride, so:
    //   - the OPTIONAL quick row above the food bar carries a key label + durability edge,
    //     and
    //   - the weapon cell always gets an ammo count.
    // The ammo row is drawn into the HOTKEY BAR'S OWN cells, because a second HUD instance
    // drawing the same icons in the same place looks like a glitch, not help.
    internal static class QuickSlotHud
    {
        /// <summary>
        /// The bar's private element list; each element's index is treated as the matching column
        /// of the inventory's first row.
        /// </summary>
        private static readonly FieldInfo ElementsF
            = AccessTools.Field(typeof(HotkeyBar), "m_elements");

        /// <summary>
        /// The nested element type is looked up by name, and every handle below is null when it is
        /// missing, so callers must null-check rather than expect an exception.
        /// </summary>
        private static readonly Type ElementType = AccessTools.TypeByName("HotkeyBar+ElementData");
        private static readonly FieldInfo GoF = ElementType == null
            ? null : AccessTools.Field(ElementType, "m_go");

        private static readonly FieldInfo AmountF = ElementType == null
            ? null : AccessTools.Field(ElementType, "m_amount");

        private static readonly FieldInfo FoodIconsF
            = AccessTools.Field(typeof(Hud), "m_foodIcons");

        /// <summary>
        /// Graphic.color is reached by reflection, so text colour can be read and written on
        /// whatever text component the cloned label carries.
        /// </summary>
        private static readonly Type GraphicType = AccessTools.TypeByName("UnityEngine.UI.Graphic");
        private static readonly PropertyInfo GrColor = GraphicType == null
            ? null : AccessTools.Property(GraphicType, "color");

        // Remembered BEFORE this mod paints anything into a shared cell, so an emptied
        // bow can be drawn red and restored.
        private static readonly Dictionary<int, Color> AmmoBaseColor
            = new Dictionary<int, Color>();

        /// <summary>
        /// One cached quick cell per slot; the quick row never draws more than three slots,
        /// whatever ExtraSlots.QuickCount reports.
        /// </summary>
        private static readonly GameObject[] Cells = new GameObject[3];
        private const string AmmoName = "uq_ammo";
        private const float Refresh = 0.15f;
        /// <summary>
        /// Earliest unscaled time at which AfterHotbar may run its next pass.
        /// </summary>
        private static float _ammoAt;
        /// <summary>
        /// True when the last pass left at least one ammo label visible, so that turning the option
        /// off still runs one clearing pass.
        /// </summary>
        private static bool _ammoShown;
        /// <summary>
        /// The Hud instance the cached cells were parented under; a different instance invalidates
        /// them.
        /// </summary>
        private static Hud _hud;
        private static float _hudAt;
        private static bool _hudShown;

        // ------------------------------------------------------- ammo, in the bar

        // Called after every HotkeyBar.UpdateIcons. `player` is the new UpdateIcons'
        // extra argument; it never changed the game, it's a free reference.
        internal static void AfterHotbar(HotkeyBar bar, Player player)
        {
            // When the option is off but labels are still showing, the pass runs unthrottled with
            // want false, which hides every label and clears _ammoShown.
            bool want = Cfg.AmmoCounter != null && Cfg.AmmoCounter.Value;
            if (!want && !_ammoShown) return;

            float now = Time.unscaledTime;
            // Throttle: with Refresh at 0.15, a bar updating every frame is rescanned at most
            // about seven times a second.
            if (want && now < _ammoAt) return;
            _ammoAt = now + Refresh;

            IList elements = ElementsF != null ? ElementsF.GetValue(bar) as IList : null;
            if (elements == null || GoF == null) return;

            Inventory inv = player != null ? player.GetInventory() : null;
            bool any = false;

            for (int i = 0; i < elements.Count; i++)
            {
                object el = elements[i];
                GameObject cell = el != null ? GoF.GetValue(el) as GameObject : null;
                if (cell == null) continue;

                // Only looked up while the option is on, so a clearing pass always gets n = -1 and
                // hides the label.
                ItemDrop.ItemData it = want && inv != null ? inv.GetItemAt(i, 0) : null;
                int n = it != null ? AmmoCount(player, inv, it) : -1;
                Transform label = cell.transform.Find(AmmoName);

                if (n < 0)
                {
                    if (label != null) UiClone.Hide(label.gameObject);
                    continue;
                }

                // Labels are created lazily by cloning the element's amount text, and found again
                // on later passes by their AmmoName child name.
                if (label == null)
                {
                    Component amount = AmountF != null
                        ? AmountF.GetValue(el) as Component : null;
                    label = MakeAmmoLabel(amount, cell.transform);
                    if (label == null) continue;
                }

                any = true;
                if (!label.gameObject.activeSelf) label.gameObject.SetActive(true);
                UiClone.SetLabel(label, n.ToString(CultureInfo.InvariantCulture));
                // A count of zero turns the label red instead of hiding it, so an empty bow stays
                // visibly empty.
                Tint(label, n == 0);
            }

            _ammoShown = any;
        }

        private static Transform MakeAmmoLabel(Component amount, Transform cell)
        {
            // Without the element's amount text there is no template to clone, so that cell gets
            // no label.
            if (amount == null) return null;
            GameObject go = UiClone.Make(amount.transform, cell, AmmoName, true, false);
            if (go == null) return null;

            // Pinned to the cell's top RIGHT corner.
            RectTransform rt    = go.transform  as RectTransform;
            RectTransform src   = amount.transform as RectTransform;
            RectTransform box   = cell as RectTransform;
            if (rt != null && box != null)
            {
                Vector2 sz = box.rect.size;
                rt.anchorMin = new Vector2(1f, 1f);
                rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot     = new Vector2(1f, 1f);
                // For a 70 by 70 cell this gives an offset of (-4.2, -2.1) from the corner and a
                // width of 63; height copies the amount text's height, or falls back to 24.5 when
                // that height is 1 or less.
                rt.anchoredPosition = new Vector2(-sz.x * 0.06f, -sz.y * 0.03f);
                rt.sizeDelta = new Vector2(sz.x * 0.9f,
                    (src != null && src.rect.height > 1f) ? src.rect.height : sz.y * 0.35f);
            }

            Component tmp = UiClone.FirstText(go.transform);
            if (tmp != null)
            {
                // Right-aligned and never wrapped, so every digit stays on one line.
                UiClone.SetProp(tmp, "alignment", 260);
                UiClone.SetProp(tmp, "enableWordWrapping", false);
                UiClone.SetProp(tmp, "textWrappingMode", 0);
                try
                {
                    // The colour is stored before Tint ever runs, keyed by the text component's
                    // instance ID, so the restore colour is never a tinted one.
                    if (GrColor != null)
                        AmmoBaseColor[tmp.GetInstanceID()] = (Color)GrColor.GetValue(tmp, null);
                }
                catch { }
            }
            go.SetActive(true);
            return go.transform;
        }

        private static void Tint(Transform label, bool empty)
        {
            Component tmp = UiClone.FirstText(label);
            if (tmp == null || GrColor == null) return;
            try
            {
                Color baseC;
                // Labels without a recorded colour are restored to white.
                if (!AmmoBaseColor.TryGetValue(tmp.GetInstanceID(), out baseC))
                    baseC = Color.white;
                // The empty colour keeps the base alpha, so a faded label stays faded.
                Color want = empty ? new Color(1f, 0.3f, 0.25f, baseC.a) : baseC;
                // Writes only on change, so repeated passes with the same count leave the
                // component untouched.
                if ((Color)GrColor.GetValue(tmp, null) != want) GrColor.SetValue(tmp, want, null);
            }
            catch { }
        }

        // -1 = no ammo concept for this item, so no counter at all.
        internal static int AmmoCount(Player player, Inventory inv, ItemDrop.ItemData weapon)
        {
            if (weapon == null || weapon.m_shared == null) return -1;
            string ammo = weapon.m_shared.m_ammoType;
            // A ranged weapon is any non-ammo item naming an ammo type; ammo items themselves also
            // carry an ammo type, hence the two item-type exclusions.
            bool ranged = !string.IsNullOrEmpty(ammo)
                && weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo
                && weapon.m_shared.m_itemType != ItemDrop.ItemData.ItemType.AmmoNonEquipable;
            if (!ranged) return -1; // melee, or the ammo itself

            // The player's current ammo is preferred, but only if it matches this weapon's ammo
            // type; otherwise the inventory's own pick for that type is used.
            ItemDrop.ItemData t = null;
            try { t = player != null ? player.GetAmmoItem() : null; } catch { }
            if (t == null || t.m_shared == null || t.m_shared.m_ammoType != ammo)
            {
                t = null;
                try { t = inv.GetAmmoItem(ammo, null); } catch { }
            }
            // Returns 0 rather than -1 here: the weapon uses ammo but none is found, which the
            // caller paints red.
            if (t == null || t.m_shared == null) return 0;

            // Stacks are summed by matching item name, so only the chosen kind is counted; for
            // example, 20 and 50 of one arrow give 70, while a different arrow of the same ammo
            // type adds nothing.
            string name = t.m_shared.m_name;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            int n = 0;
            for (int k = 0; k < all.Count; k++)
                if (all[k] != null && all[k].m_shared != null && all[k].m_shared.m_name == name)
                    n += all[k].m_stack;
            return n;
        }

        internal static void Tick()
        {
            bool on = Cfg.ExtraSlotsHud != null && Cfg.ExtraSlotsHud.Value
                && ExtraSlots.Enabled && ExtraSlots.QuickCount > 0;
            // When the row is switched off, cells are hidden only if they were showing, and the
            // throttle is not consulted.
            if (!on) { if (_hudShown) HideCells(); return; }

            float now = Time.unscaledTime;
            if (now < _hudAt) return;
            _hudAt = now + Refresh;

            Player player = Player.m_localPlayer;
            Hud hud = Hud.instance;
            if (player == null || hud == null || player.IsDead()) { HideCells(); return; }
            // Cells built under a previous Hud are dropped from the cache so they are rebuilt
            // under the current one.
            if (hud != _hud) { _hud = hud; for (int k = 0; k < Cells.Length; k++) Cells[k] = null; }
            Inventory inv = player.GetInventory();
            if (inv == null || !FoodCell(hud, out Rect food)) { HideCells(); return; }

            float size = food.height;
            float gap = size * 0.1f;
            // Refresh doubles here as a margin factor: for a 40-pixel food cell the margin is
            // max(4, 6) = 6, so y is Screen.height - 46.
            float y = Screen.height - size - Mathf.Max(4f, size * Refresh);
            float x = food.x;
            bool drawn = false;

            for (int i = 0; i < Cells.Length; i++)
            {
                // Slots at or beyond QuickCount are treated as empty and hidden.
                ItemDrop.ItemData it = i < ExtraSlots.QuickCount
                    ? ExtraSlots.QuickItem(inv, i) : null;
                if (it == null) { UiClone.Hide(Cells[i]); continue; }

                GameObject cell = Cell(hud, i);
                // A cell that cannot be filled or placed is skipped without advancing x, so the
                // next drawn cell closes the gap.
                if (cell == null || !Fill(cell, it, i)) continue;
                Rect r = new Rect(x, y, size, size);
                if (!PlaceScaled(cell, r)) continue;
                // With a 40-pixel cell, the gap is 4 and each drawn cell moves x on by 44.
                x += size + gap;
                drawn = true;
            }

            _hudShown = drawn;
        }

        private static void HideCells()
        {
            for (int i = 0; i < Cells.Length; i++) UiClone.Hide(Cells[i]);
            _hudShown = false;
        }

        // The first food icon sits exactly on a food cell, so it tells us the cell's size.
        // Falls back to the food bar root.
        private static bool FoodCell(Hud hud, out Rect r)
        {
            r = default(Rect);
            try
            {
                Array icons = FoodIconsF != null ? FoodIconsF.GetValue(hud) as Array : null;
                Component ic = (icons != null && icons.Length > 0)
                    ? icons.GetValue(0) as Component : null;
                Transform parent = ic != null ? ic.transform.parent : null;
                Rect cell;
                float shortSide = Screen.height;
                // The icon holder's height is accepted only between 1.5% and 10% of screen height,
                // e.g. 16.2 to 108 pixels at 1080, and the cell is made square from that height.
                if (parent != null && QolUi.ScreenRect(parent, out cell)
                    && cell.height > shortSide * 0.015f && cell.height < shortSide * 0.1f)
                {
                    r = new Rect(cell.x, cell.y, cell.height, cell.height);
                    return true;
                }
                // Fallback: the food bar root, if its icon holder moves in some patch.
                Rect foodRow;
                if (hud.m_foodBarRoot != null && QolUi.ScreenRect(hud.m_foodBarRoot, out foodRow)
                    && foodRow.width > 1f)
                {
                    // The fallback cell is a square 4% of screen height, 43.2 pixels at 1080,
                    // placed at the food bar root's corner.
                    float s = shortSide * 0.04f;
                    r = new Rect(foodRow.x, foodRow.y, s, s);
                    return true;
                }
            }
            catch { }
            // Any reflection or layout exception also ends here, making the row hide its cells.
            return false;
        }

        // A cell under the HUD root, shaped like a hotkey-bar cell (icon + amount in the
        // amount's corner) plus a thin durability strip on its bottom edge.
        private static GameObject Cell(Hud hud, int i)
        {
            // Cells are built once per slot and reused until the Hud instance changes.
            if (Cells[i] != null) return Cells[i];
            HotkeyBar bar = hud.GetComponentInChildren<HotkeyBar>(true);
            if (bar == null) bar = UnityEngine.Object.FindAnyObjectByType<HotkeyBar>();
            if ((bar == null || bar.m_elementPrefab == null) || hud.m_rootObject == null) return null;

            Transform src = null;
            IList els = ElementsF != null ? ElementsF.GetValue(bar) as IList : null;
            if (els != null && els.Count > 0 && GoF != null)
            {
                // A live element is preferred over the prefab as the clone source, so the cell
                // copies what the bar currently shows.
                GameObject first = GoF.GetValue(els[0]) as GameObject;
                if (first != null) src = first.transform;
            }
            if (src == null) src = bar.m_elementPrefab.transform;

            GameObject cell = UiClone.Make(src, hud.m_rootObject.transform,
                "uq_quick_" + i, true, false);
            if (cell == null) return null;
            // CellParts lists the child names handed to DarkenCell with a half-transparent black.
            UiClone.DarkenCell(src, cell, CellParts, new Color(0f, 0f, 0f, 0.5f));

            string[] markers = { "queued", "selected", AmmoName };

            // Reuse the game's own durability bar instead of guessing a look. Its GuiBar
            // is switched on, and the strip stays hidden until Fill shows it.
            Transform dur = cell.transform.Find("durability");
            if (dur != null)
            {
                UnityEngine.Behaviour gb = dur.GetComponent("GuiBar") as UnityEngine.Behaviour;
                if (gb != null) gb.enabled = true;
                // Hidden here; Durability decides per item whether to show it.
                dur.gameObject.SetActive(false);
            }

            // The queue highlight, selection frame and ammo label belong to the hotbar
            // and would fire on this cell too.
            for (int k = 0; k < markers.Length; k++)
            {
                Transform m = cell.transform.Find(markers[k]);
                if (m != null) m.gameObject.SetActive(false);
            }

            // Pin it to its OWN centre, so nothing the clone carried can shove it around.
            RectTransform rt = cell.transform as RectTransform;
            if (rt != null)
            {
                // With anchors and pivot at the centre, anchoredPosition is an offset from the
                // parent's centre, which is the value PlaceScaled adjusts.
                rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0.5f, 0.5f);
            }

            Cells[i] = cell;
            return cell;
        }

        /// <summary>
        /// Child names of a hotkey-bar cell, as passed to UiClone.DarkenCell when a quick cell is
        /// built.
        /// </summary>
        private static readonly string[] CellParts =
            { "icon", "amount", "durability", "binding", "equiped", "queued",
              "selected", "uq_ammo" };

        private static bool Fill(GameObject cell, ItemDrop.ItemData it, int i)
        {
            Transform iconT = cell.transform.Find("icon");
            // A clone without an icon child cannot show an item, so Tick skips it.
            if (iconT == null) return false;
            if (!iconT.gameObject.activeSelf) iconT.gameObject.SetActive(true);
            Sprite ic = null;
            try { ic = it.GetIcon(); } catch { }
            UiClone.SetSprite(iconT, ic, Color.white);

            Transform amount = cell.transform.Find("amount");
            if (amount != null)
            {
                // Stack text shows only for stackable items, written as count over maximum, e.g.
                // "12/50".
                bool stack = it.m_shared.m_maxStackSize > 1;
                if (amount.gameObject.activeSelf != stack) amount.gameObject.SetActive(stack);
                if (stack)
                    UiClone.SetLabel(amount, it.m_stack.ToString(CultureInfo.InvariantCulture)
                        + "/" + it.m_shared.m_maxStackSize.ToString(CultureInfo.InvariantCulture));
            }

            Transform binding = cell.transform.Find("binding");
            if (binding != null)
            {
                if (!binding.gameObject.activeSelf) binding.gameObject.SetActive(true);
                // The key label comes from ExtraSlots for this slot index, not from the hotbar's
                // bindings.
                UiClone.SetLabel(binding, ExtraSlots.HotkeyText(i));
            }

            Durability(cell.transform.Find("durability"), it);
            Transform eq = cell.transform.Find("equiped");
            // The equipped marker follows the item's equipped flag and is written only when it
            // differs.
            if (eq != null && eq.gameObject.activeSelf != it.m_equipped)
                eq.gameObject.SetActive(it.m_equipped);
            return true;
        }

        private static Type _barType;
        /// <summary>
        /// SetValue, SetColor and ResetColor on the bar's runtime type, resolved once and cached
        /// with that type.
        /// </summary>
        private static MethodInfo _barSet, _barColor, _barReset;

        private static void Durability(Transform dur, ItemDrop.ItemData it)
        {
            if (dur == null) return;
            // Shown only for items that use durability and are below their maximum, so fresh gear
            // has no strip.
            bool show = it.m_shared.m_useDurability && it.m_durability < it.GetMaxDurability();
            if (dur.gameObject.activeSelf != show) dur.gameObject.SetActive(show);
            if (!show) return;
            Component bar = dur.GetComponent("GuiBar");
            if (bar == null) return;
            try
            {
                Type t = bar.GetType();
                // Resolved again only when a bar of another runtime type appears.
                if (_barType != t)
                {
                    _barType = t;
                    _barSet = AccessTools.Method(t, "SetValue", new Type[] { typeof(float) });
                    _barColor = AccessTools.Method(t, "SetColor", new Type[] { typeof(Color) });
                    _barReset = AccessTools.Method(t, "ResetColor", Type.EmptyTypes);
                }
                // Broken is a RED full bar: still visible, visibly spent.
                if (it.m_durability <= 0f)
                {
                    if (_barSet != null) _barSet.Invoke(bar, new object[] { 1f });
                    if (_barColor != null) _barColor.Invoke(bar, new object[] { Color.red });
                }
                else
                {
                    if (_barSet != null)
                        _barSet.Invoke(bar, new object[] { it.GetDurabilityPercentage() });
                    // Clears the red the broken state above may have left.
                    if (_barReset != null) _barReset.Invoke(bar, null);
                }
            }
            catch { }
        }

        // Scales and moves the cell until its screen rect matches the target. Refuses an
        // invisible cell instead of painting black-on-black.
        private static bool PlaceScaled(GameObject go, Rect target)
        {
            // Returns false when the cell has no RectTransform, its screen rect is missing or
            // under one pixel, the scale leaves 0.05 to 20, or an exception occurs; Tick then
            // skips the slot.
            RectTransform rt = go.transform as RectTransform;
            if (rt == null) return false;
            try
            {
                if (!go.activeSelf) go.SetActive(true);
                // Up to five passes, each re-measuring the screen rect after the previous change
                // takes effect.
                for (int pass = 0; pass < 5; pass++)
                {
                    Rect got;
                    if (!QolUi.ScreenRect(rt, out got) || got.width < 1f || got.height < 1f)
                        return false;
                    if (Mathf.Abs(got.height - target.height) > 0.5f)
                    {
                        // Height is fixed first by scaling: a measured 50 against a target of 40
                        // multiplies the scale by 0.8, and the next pass measures again.
                        float f = target.height / got.height;
                        Vector3 ls = rt.localScale * f;
                        if (ls.x < 0.05f || ls.x > 20f) return false;
                        rt.localScale = ls;
                        continue;
                    }
                    Vector2 delta = target.center - got.center;
                    // Stops once the centres are within half a pixel, since 0.25 is that distance
                    // squared.
                    if (delta.sqrMagnitude < 0.25f) return true;
                    // Screen pixels per local unit, used to turn the screen-space centre offset
                    // into an anchoredPosition step; the vertical step is negated, so the two y
                    // axes are taken to run opposite ways.
                    float per = got.width / Mathf.Max(0.01f, rt.rect.width * rt.localScale.x);
                    rt.anchoredPosition += new Vector2(delta.x / per, -delta.y / per);
                }
                // After five passes the cell is accepted wherever it has reached.
                return true;
            }
            catch { return false; }
        }
    }

    // Redraw the hotbar's own ammo row whenever the bar updates. Registered once; the
    // label lives in the bar's cell and is torn down with it, so there is nothing to
    // un-patch.
    [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
    internal static class AmmoCounterPatch
    {
        /// <summary>
        /// The exception is caught and logged with an "Ammo counter" prefix, so a failure here
        /// never propagates into the game's UpdateIcons.
        /// </summary>
        private static void Postfix(HotkeyBar __instance, Player player)
        {
            try { QuickSlotHud.AfterHotbar(__instance, player); }
            catch (Exception e) { Plugin.Warn("Ammo counter: " + e.Message); }
        }
    }
}
