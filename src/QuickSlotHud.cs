/*
 * Adds two HUD features by reading the game's private hotkey bar and HUD fields through
 * reflection. One is an ammo-count label on each hotbar cell whose item fires ammo. The other is
 * up to three cloned hotbar cells that show the extra quick-slot items next to the food display.
 * AfterHotbar runs after each hotbar icon update and uses AmmoCount to total the matching ammo
 * stacks. Tick builds its cells lazily with Cell, fills them with Fill and Durability, and
 * positions them with PlaceScaled against the rect that FoodCell finds. Both paths run at most
 * once per Refresh seconds of unscaled time, and static caches of clones, colours and last-written
 * values keep unchanged text and bars from being rewritten.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
  internal static class QuickSlotHud
  {
    /// <summary>
    /// Reflected handles to private game members; any of them can be null if the member is absent,
    /// and every use checks for that before reading.
    /// </summary>
    private static readonly FieldInfo ElementsF = AccessTools.Field(typeof(HotkeyBar), "m_elements");
    private static readonly Type ElementType = AccessTools.TypeByName("HotkeyBar+ElementData");
    private static readonly FieldInfo GoF = ElementType != null ? AccessTools.Field(ElementType, "m_go") : null;
    private static readonly FieldInfo AmountF = ElementType != null ? AccessTools.Field(ElementType, "m_amount") : null;
    private static readonly FieldInfo FoodIconsF = AccessTools.Field(typeof(Hud), "m_foodIcons");
    /// <summary>
    /// Original text colour of each ammo label, keyed by the text component's instance ID and
    /// captured when the label is created, so Tint has a colour to return to.
    /// </summary>
    private static readonly Dictionary<int, Color> AmmoBaseColor = new Dictionary<int, Color>();

    /// <summary>
    /// Child name of the ammo label inside a hotbar cell; AfterHotbar finds existing labels by this
    /// name, and Cell deactivates it in quick-slot clones.
    /// </summary>
    private const string AmmoName = "uq_ammo";

    internal static void AfterHotbar(HotkeyBar bar, Player player)
    {
      // When the feature is off, one more pass still runs if a label was left visible, so that
      // label gets hidden; that pass leaves _ammoShown false, and later calls return at once.
      bool ammoOn = Cfg.AmmoCounter != null && Cfg.AmmoCounter.Value;
      if (!ammoOn && !_ammoShown) return;
      float now = Time.unscaledTime;
      // Throttle, applied only while the feature is on: a pass at t=10.00 sets the next allowed
      // pass to 10.15, and calls in between return without doing anything.
      if (ammoOn && now < _ammoAt) return;
      _ammoAt = now + Refresh;

      IList elements = ElementsF != null ? ElementsF.GetValue(bar) as IList : null;
      if (elements == null || GoF == null) return;
      Inventory inv = player != null ? player.GetInventory() : null;
      bool shown = false;
      for (int i = 0; i < elements.Count; i++)
      {
        object element = elements[i];
        GameObject cell = element != null ? GoF.GetValue(element) as GameObject : null;
        if (cell == null) continue;
        // Only inventory row 0 is read, with the element index as the column, so cell i maps to
        // slot (i,0); when the feature is off, weapon stays null and every label is hidden.
        ItemDrop.ItemData weapon = ammoOn && inv != null ? inv.GetItemAt(i, 0) : null;
        // -1 means the item gets no counter; 0 means an ammo-using weapon with no ammo, which is
        // still shown, tinted red.
        int count = weapon != null ? AmmoCount(player, inv, weapon) : -1;
        Transform mark = cell.transform.Find(AmmoName);
        if (count < 0)
        {
          if (mark != null) UiClone.Hide(mark.gameObject);
          continue;
        }
        if (mark == null)
        {
          // Labels are created lazily by cloning the cell's own amount text; if the clone fails,
          // the cell is skipped and retried on the next pass.
          mark = MakeAmmoLabel(AmountF != null ? AmountF.GetValue(element) as Component : null, cell.transform);
          if (mark == null) continue;
        }
        shown = true;
        if (!mark.gameObject.activeSelf) mark.gameObject.SetActive(true);
        UiClone.SetLabel(mark, QolUi.Num(count));
        Tint(mark, count == 0);
      }
      // Records whether any label is visible, which lets the disabled path stop running once
      // everything is hidden.
      _ammoShown = shown;
    }

    // Amount's twin, tucked into the cell's top-right corner and sized off the cell's rect.
    private static Transform MakeAmmoLabel(Component amount, Transform cell)
    {
      // Without an amount component there is nothing to copy, so null tells the caller to skip
      // this cell.
      if (amount == null) return null;
      GameObject go = UiClone.Make(amount.transform, cell, AmmoName, true, false);
      if (go == null) return null;
      RectTransform rt = go.transform as RectTransform;
      RectTransform amountRt = amount.transform as RectTransform;
      RectTransform cellRt = cell as RectTransform;
      if (rt != null && cellRt != null)
      {
        Vector2 cs = cellRt.rect.size;
        rt.anchorMin = new Vector2(1f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.pivot = new Vector2(1f, 1f);
        // Offsets are fractions of the cell size: for a 70x70 cell, the label's top-right corner
        // sits 4.2 px left of and 2.1 px below the cell's top-right corner.
        rt.anchoredPosition = new Vector2(-cs.x * 0.06f, -cs.y * 0.03f);
        // Width is 90% of the cell; height copies the amount text's height when that exceeds 1 px,
        // otherwise it is 35% of the cell height (24.5 px for a 70 px cell).
        rt.sizeDelta = new Vector2(cs.x * 0.9f, amountRt != null && amountRt.rect.height > 1f ? amountRt.rect.height : cs.y * 0.35f);
      }
      Component t = UiClone.FirstText(go.transform);
      if (t != null)
      {
        // Text settings are applied by property name through UiClone instead of a typed text
        // component; both wrapping property names are set.
        UiClone.SetProp(t, "alignment", 260);
        UiClone.SetProp(t, "enableWordWrapping", false);
        UiClone.SetProp(t, "textWrappingMode", 0);
        // Captures the clone's colour before any tint is applied; if this fails, Tint falls back
        // to white.
        try { if (GrColor != null) AmmoBaseColor[t.GetInstanceID()] = (Color)GrColor.GetValue(t, null); }
        catch { }
      }
      go.SetActive(true);
      return go.transform;
    }

    /// <summary>
    /// Colour is read and written through the color property of UnityEngine.UI.Graphic, found by
    /// reflection; if that property is missing, tinting does nothing.
    /// </summary>
    private static readonly Type GraphicType = AccessTools.TypeByName("UnityEngine.UI.Graphic");
    private static readonly PropertyInfo GrColor = GraphicType != null ? AccessTools.Property(GraphicType, "color") : null;

    private static void Tint(Transform label, bool empty)
    {
      Component t = UiClone.FirstText(label);
      if (t == null || GrColor == null) return;
      try
      {
        Color baseCol;
        // The base is the captured colour (white if unknown), replaced by the custom HUD text
        // colour when one is set, always keeping the label's own alpha; an empty count swaps it
        // for red-orange.
        if (!AmmoBaseColor.TryGetValue(t.GetInstanceID(), out baseCol)) baseCol = Color.white;
        if (QolUi.HudTextCustom) baseCol = new Color(QolUi.HudText.r, QolUi.HudText.g, QolUi.HudText.b, baseCol.a);
        Color want = empty ? new Color(1f, 0.30f, 0.25f, baseCol.a) : baseCol;
        // Writes only when the wanted colour differs from the current one.
        if ((Color)GrColor.GetValue(t, null) != want) GrColor.SetValue(t, want, null);
      }
      catch { }
    }

    internal static int AmmoCount(Player player, Inventory inv, ItemDrop.ItemData weapon)
    {
      // Returns -1 for items with no ammo type and for ammo items themselves, so ammo placed in a
      // hotbar slot gets no counter.
      if (weapon == null || weapon.m_shared == null) return -1;
      string ammoType = weapon.m_shared.m_ammoType;
      if (string.IsNullOrEmpty(ammoType) || weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo
        || weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable) return -1;
      ItemDrop.ItemData proj = null;
      // Prefers the player's currently loaded ammo, but only when its ammo type matches this
      // weapon's; otherwise asks the inventory for any ammo of that type.
      try { proj = player != null ? player.GetAmmoItem() : null; } catch { }
      if (proj == null || proj.m_shared == null || proj.m_shared.m_ammoType != ammoType)
      {
        proj = null;
        try { proj = inv.GetAmmoItem(ammoType, null); } catch { }
      }
      // A weapon with no usable ammo returns 0 rather than -1, so its label stays visible and
      // turns red.
      if (proj == null || proj.m_shared == null) return 0;
      string name = proj.m_shared.m_name;
      List<ItemDrop.ItemData> all = inv.GetAllItems();
      int n = 0;
      // Counts by shared name, so every stack of that ammo kind is added up; for example, stacks
      // of 50, 50 and 12 give 112.
      for (int i = 0; i < all.Count; i++)
        if (all[i] != null && all[i].m_shared != null && all[i].m_shared.m_name == name) n += all[i].m_stack;
      return n;
    }

    /// <summary>
    /// State for the quick-slot panel, at most three cells: Cells holds the lazily built clones,
    /// and the Shown arrays remember the last amount text written for each slot.
    /// </summary>
    private static readonly GameObject[] Cells = new GameObject[3];
    private static readonly int[] ShownStack = new int[3];
    private static readonly int[] ShownMax = new int[3];
    private static readonly GameObject[] ShownCell = new GameObject[3];
    /// <summary>
    /// Child names passed to UiClone.DarkenCell when a quick-slot cell is cloned.
    /// </summary>
    private static readonly string[] CellParts = new string[] { "icon", "amount", "durability", "binding", "equiped", "queued", "selected", "uq_ammo" };
    /// <summary>
    /// Seconds between passes for both the ammo labels and the quick-slot cells; Tick also reuses
    /// it as a size fraction for the bottom margin.
    /// </summary>
    private const float Refresh = 0.15f;
    private static float _ammoAt;
    private static bool _ammoShown;
    private static Hud _hud;
    private static float _hudAt;
    private static bool _hudShown;

    internal static void Tick()
    {
      // The panel needs the config switch, the extra-slots feature and at least one quick slot;
      // otherwise any leftover cells are hidden once and the method returns.
      if (!((Cfg.ExtraSlotsHud != null && Cfg.ExtraSlotsHud.Value && ExtraSlots.Enabled && ExtraSlots.QuickCount > 0)))
      {
        if (_hudShown) HideCells();
        return;
      }
      float now = Time.unscaledTime;
      if (now < _hudAt) return;
      _hudAt = now + Refresh;
      Player p = Player.m_localPlayer;
      Hud hud = Hud.instance;
      if (p == null || hud == null || p.IsDead()) { HideCells(); return; }
      if (!ReferenceEquals(hud, _hud))
      {
        // A new session's Hud, so the old cells belong to a destroyed one
        _hud = hud;
        Array.Clear(Cells, 0, Cells.Length);
      }
      Inventory inv = p.GetInventory();
      // Cell size and position come from the food display; without it there is no anchor, so the
      // panel hides.
      if (inv == null || !FoodCell(hud, out Rect food)) { HideCells(); return; }
      float size = food.height;
      float gap = size * 0.1f;
      // Cells are squares of the food cell's height with 10% gaps; for example, on a 1080 px
      // screen with 60 px food cells, the gap is 6 and y = 1080 - 60 - max(4, 9) = 1011.
      float y = Screen.height - size - Mathf.Max(4f, size * Refresh);
      float x = food.x;
      bool shown = false;
      for (int i = 0; i < Cells.Length; i++)
      {
        // Slots beyond QuickCount, or with no item, hide their cell and do not advance x, so the
        // visible cells pack together without holes.
        ItemDrop.ItemData it = i < ExtraSlots.QuickCount ? ExtraSlots.QuickItem(inv, i) : null;
        if (it == null)
        {
          UiClone.Hide(Cells[i]);
          continue;
        }
        GameObject cell = Cell(hud, i);
        if (cell == null) continue;
        if (!Fill(cell, it, i)) continue;
        Rect target = new Rect(x, y, size, size);
        // x advances only after a successful placement; with size 60 and gap 6, the next visible
        // cell starts 66 px to the right.
        if (PlaceScaled(cell, target))
        {
          x += size + gap;
          shown = true;
        }
      }
      _hudShown = shown;
    }

    private static void HideCells()
    {
      for (int i = 0; i < Cells.Length; i++) UiClone.Hide(Cells[i]);
      _hudShown = false;
    }

    private static bool FoodCell(Hud hud, out Rect r)
    {
      // First tries the first food icon's parent cell, accepted only if its height is between 1.5%
      // and 10% of the screen height; otherwise falls back to the food bar's origin with a square
      // 4% of the screen height; any exception returns false.
      r = default(Rect);
      try
      {
        IList icons = FoodIconsF != null ? FoodIconsF.GetValue(hud) as IList : null;
        Component first = icons != null && icons.Count > 0 ? icons[0] as Component : null;
        Transform cell = first != null ? first.transform.parent : null;
        Rect found;
        if (cell != null && QolUi.ScreenRect(cell, out found) && found.height > Screen.height * 0.015f && found.height < Screen.height * 0.1f)
        {
          // Uses the height for both sides, so the rect is square.
          r = new Rect(found.x, found.y, found.height, found.height);
          return true;
        }
        Rect bar;
        if (hud.m_foodBarRoot != null && QolUi.ScreenRect(hud.m_foodBarRoot, out bar) && bar.width > 1f)
        {
          float s = Screen.height * 0.04f;
          r = new Rect(bar.x, bar.y, s, s);
          return true;
        }
      }
      catch { }
      return false;
    }

    private static GameObject Cell(Hud hud, int i)
    {
      // Returns the cached clone; Tick clears this cache when the Hud instance changes.
      if (Cells[i] != null) return Cells[i];
      // Searches under the Hud first, inactive children included, and only then the whole scene.
      HotkeyBar bar = hud.GetComponentInChildren<HotkeyBar>(true);
      if (bar == null) bar = UnityEngine.Object.FindAnyObjectByType<HotkeyBar>();
      if (bar == null || bar.m_elementPrefab == null || hud.m_rootObject == null) return null;
      Transform tmpl = null;
      // Prefers a live hotbar cell as the template, falling back to the element prefab when the
      // bar has no usable first element.
      IList elements = ElementsF != null ? ElementsF.GetValue(bar) as IList : null;
      if (elements != null && elements.Count > 0 && GoF != null)
      {
        GameObject e = GoF.GetValue(elements[0]) as GameObject;
        if (e != null) tmpl = e.transform;
      }
      if (tmpl == null) tmpl = bar.m_elementPrefab.transform;
      GameObject go = UiClone.Make(tmpl, hud.m_rootObject.transform, "uq_quick_" + i, true, false);
      if (go == null) return null;
      UiClone.DarkenCell(tmpl, go, CellParts, new Color(0f, 0f, 0f, 0.5f), null);
      // These hotbar-only children, including any ammo label copied from the template, are
      // deactivated here, and Fill never turns them back on.
      string[] keep = new string[] { "queued", "selected", AmmoName };
      Transform durability = go.transform.Find("durability");
      // The durability bar component is enabled, but its object starts inactive; Durability
      // activates it only for worn items.
      if (durability != null)
      {
        Behaviour gui = durability.GetComponent("GuiBar") as Behaviour;
        if (gui != null) gui.enabled = true;
        durability.gameObject.SetActive(false);
      }
      for (int k = 0; k < keep.Length; k++)
      {
        Transform t = go.transform.Find(keep[k]);
        if (t != null) t.gameObject.SetActive(false);
      }
      RectTransform rt = go.transform as RectTransform;
      // Centred anchors and pivot make anchoredPosition relative to the parent's centre, which is
      // what PlaceScaled adjusts.
      if (rt != null) { rt.anchorMin = new Vector2(0.5f, 0.5f); rt.anchorMax = new Vector2(0.5f, 0.5f); rt.pivot = new Vector2(0.5f, 0.5f); }
      Cells[i] = go;
      return go;
    }

    private static bool Fill(GameObject cell, ItemDrop.ItemData it, int i)
    {
      Transform icon = cell.transform.Find("icon");
      // Without an icon child the clone is not a usable cell, so the slot is skipped.
      if (icon == null) return false;
      if (!icon.gameObject.activeSelf) icon.gameObject.SetActive(true);
      Sprite sp = null;
      try { sp = it.GetIcon(); } catch { }
      UiClone.SetSprite(icon, sp, Color.white);
      Transform amount = cell.transform.Find("amount");
      if (amount != null)
      {
        bool stackable = it.m_shared.m_maxStackSize > 1;
        if (amount.gameObject.activeSelf != stackable) amount.gameObject.SetActive(stackable);
        // The text reads stack/max, for example 7/20, and is rewritten only when the stack, the
        // max or the cell object has changed; the cell check forces a rewrite after a rebuilt
        // clone.
        if (stackable && (ShownStack[i] != it.m_stack || ShownMax[i] != it.m_shared.m_maxStackSize || !ReferenceEquals(ShownCell[i], cell)))
        {
          ShownStack[i] = it.m_stack;
          ShownMax[i] = it.m_shared.m_maxStackSize;
          ShownCell[i] = cell;
          UiClone.SetLabel(amount, it.m_stack.ToString(CultureInfo.InvariantCulture) + "/" + it.m_shared.m_maxStackSize.ToString(CultureInfo.InvariantCulture));
        }
      }
      Transform bind = cell.transform.Find("binding");
      if (bind != null)
      {
        if (!bind.gameObject.activeSelf) bind.gameObject.SetActive(true);
        UiClone.SetLabel(bind, ExtraSlots.QuickLabel(i));
      }
      Durability(cell.transform.Find("durability"), it);
      Transform eq = cell.transform.Find("equiped");
      if (eq != null && eq.gameObject.activeSelf != it.m_equipped) eq.gameObject.SetActive(it.m_equipped);
      EpicLootCompat.SlotBackground(cell, it, false);
      return true;
    }

    private static void Durability(Transform dur, ItemDrop.ItemData it)
    {
      if (dur == null) return;
      // The bar shows only for items that use durability and are below their maximum; full or
      // non-durable items hide it.
      bool on = it.m_shared.m_useDurability && it.m_durability < it.GetMaxDurability();
      if (dur.gameObject.activeSelf != on) dur.gameObject.SetActive(on);
      if (!on) return;
      Component gui = dur.GetComponent("GuiBar");
      if (gui == null) return;
      try
      {
        // Method handles are looked up once per bar component type and reused until a different
        // type appears.
        if (_barType != gui.GetType())
        {
          _barType = gui.GetType();
          _barSet = AccessTools.Method(_barType, "SetValue", new Type[] { typeof(float) });
          _barColor = AccessTools.Method(_barType, "SetColor", new Type[] { typeof(Color) });
          _barReset = AccessTools.Method(_barType, "ResetColor", Type.EmptyTypes);
        }
        // Rounds to steps of 0.005, for example 0.4137 becomes 0.415, so tiny changes don't
        // trigger writes; a broken item maps to -1.
        float val = it.m_durability <= 0f ? -1f : Mathf.Round(it.GetDurabilityPercentage() * 200f) / 200f;
        int id = gui.GetInstanceID();
        float seen;
        if (BarShown.TryGetValue(id, out seen) && seen == val) return;  // unchanged, so SetValue+ResetColor can stay quiet
        // Once the cache holds more than 64 entries it is emptied, and it refills as bars are
        // updated.
        if (BarShown.Count > 64) BarShown.Clear();
        BarShown[id] = val;
        // A broken item shows a full red bar; otherwise the bar shows the fraction and its colour
        // is reset.
        if (val < 0f)
        {
          if (_barSet != null) { BarArg[0] = 1f; _barSet.Invoke(gui, BarArg); }
          if (_barColor != null) { BarArg[0] = Color.red; _barColor.Invoke(gui, BarArg); }
        }
        else
        {
          if (_barSet != null) { BarArg[0] = val; _barSet.Invoke(gui, BarArg); }
          if (_barReset != null) _barReset.Invoke(gui, null);
        }
      }
      catch { }
    }

    private static readonly Dictionary<int, float> BarShown = new Dictionary<int, float>();
    /// <summary>
    /// One argument array is reused for every reflective bar call instead of allocating a new one
    /// each time.
    /// </summary>
    private static readonly object[] BarArg = new object[1];
    private static Type _barType;
    private static MethodInfo _barSet;
    private static MethodInfo _barColor;
    private static MethodInfo _barReset;

    // Scales until the on-screen height matches the target's, then shifts until the centres meet.
    private static bool PlaceScaled(GameObject go, Rect target)
    {
      RectTransform self = go.transform as RectTransform;
      if (self == null) return false;
      try
      {
        if (!go.activeSelf) go.SetActive(true);
        // At most five passes; a scale pass multiplies by the height ratio (40 px current against
        // a 60 px target multiplies scale by 1.5), and later passes shift the position; running
        // out of passes still returns true.
        for (int pass = 0; pass < 5; pass++)
        {
          Rect cur;
          if (!QolUi.ScreenRect(self, out cur) || cur.width < 1f || cur.height < 1f) return false;
          if (Mathf.Abs(cur.height - target.height) > 0.5f)
          {
            float r = target.height / cur.height;
            Vector3 s = self.localScale * r;
            // Rejects scales outside 0.05 to 20, which would point to a degenerate rect.
            if (s.x < 0.05f || s.x > 20f) return false;
            self.localScale = s;
            continue;
          }
          Vector2 d = target.center - cur.center;
          // Done once the centres are within 0.5 px, which is a squared distance of 0.25.
          if (d.sqrMagnitude < 0.25f) return true;
          // per is screen pixels per local unit: 120 px on screen for a 60-unit rect at scale 1
          // gives 2, so a 10 px offset moves anchoredPosition 5 units; y is negated, treating
          // ScreenRect's y axis as opposite to the anchored one.
          float per = cur.width / Mathf.Max(0.01f, self.rect.width * self.localScale.x);
          self.anchoredPosition += new Vector2(d.x / per, -d.y / per);
        }
        return true;
      }
      catch { return false; }
    }
  }
}
