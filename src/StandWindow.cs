/*
 * Shows a stand panel under the player's inventory panel. Open records the stand and opens the
 * inventory screen. OnGui then runs on each GUI event: it checks the stand is still usable, lays
 * out the panel and orders the stand's places. It then draws either the place grid or, while
 * _choosing holds a slot, the list of items fitting that slot. OnGui stores the panel rect and
 * frame, which PointerOver reads so the Harmony patches below can keep vanilla drag, drop and
 * select from acting over the panel. DropDragged marks its frame so OnGui ignores the same click,
 * and hiding the inventory calls Close.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

// Our own armor stand screen, opened instead of the stand's slot menu. Every
// place of the stand gets a box in a fixed order, empty ones too. Clicking a
// held piece takes it, clicking an empty place lists the inventory items that
// fit it, and the buttons take all, swap or store through StandSwap.
internal static class StandWindow
{
    /// <summary>
    /// False as well when the config entry is not bound.
    /// </summary>
    internal static bool On => Cfg.StandWindow != null && Cfg.StandWindow.Value;
    /// <summary>
    /// The stand reference is the open flag; Close clears it.
    /// </summary>
    internal static bool IsOpen => _stand != null;

    static ArmorStand _stand;
    /// <summary>
    /// -1 shows the place grid; any other value is an index into _stand.m_slots whose fitting items
    /// are listed.
    /// </summary>
    static int _choosing = -1;
    static Vector2 _scroll;
    /// <summary>
    /// Frame in which _panel was last laid out; PointerOver ignores a panel older than two frames.
    /// </summary>
    static int _panelFrame = -1;
    /// <summary>
    /// Frame whose mouse-down DropDragged consumed; OnGui treats no click in that frame as a click.
    /// </summary>
    static int _usedFrame = -1;
    static Rect _panel;
    /// <summary>
    /// Parallel to BoxSlot in grid mode: Boxes[i] is the screen rect of stand slot BoxSlot[i].
    /// DrawChoice empties it, so drops only land while the grid is shown.
    /// </summary>
    static readonly List<Rect> Boxes = new List<Rect>(12);
    static readonly List<int> BoxSlot = new List<int>(12);
    /// <summary>
    /// Makes each place kind appear once, even if several slots of the stand share a kind.
    /// </summary>
    static readonly HashSet<VisSlot> Shown = new HashSet<VisSlot>();
    static readonly List<ItemDrop.ItemData> Fitting = new List<ItemDrop.ItemData>(16);

    // The order the places are listed in; places of other kinds follow.
    static readonly VisSlot[] Order =
    {
        VisSlot.Helmet, VisSlot.Chest, VisSlot.Legs, VisSlot.Cape, VisSlot.Utility,
        VisSlot.HandRight, VisSlot.HandLeft, VisSlot.BackRight, VisSlot.BackLeft
    };

    internal static bool Open(ArmorStand stand)
    {
        Player me = Player.m_localPlayer;
        // Returning false lets the vanilla stand use run instead.
        if (!On || stand == null || me == null || InventoryGui.instance == null || !StandSwap.Ready) return false;
        // Without access the use still counts as handled, so neither this window nor the stand's
        // own menu opens.
        if (!PrivateArea.CheckAccess(stand.transform.position, 0f, true, false)) return true;
        _stand = stand;
        _choosing = -1;
        _scroll = Vector2.zero;
        InventoryGui.instance.Show(null, 1); // the stand's own container stays unopened
        return true;
    }

    internal static void Close()
    {
        _stand = null;
        _choosing = -1;
        // Hidden, not destroyed: the copy is reused while the same InventoryGui lives.
        UiClone.Hide(_bkgGo);
        Boxes.Clear();
        BoxSlot.Clear();
        Fitting.Clear();
    }

    static bool _bkgNorm;
    static bool _bkgFailed;
    static GameObject _bkgGo;
    static InventoryGui _bkgGui;

    // Copies the player panel's background, or the armor panel when the player
    // panel has none, to sit behind the window. A failed copy is not tried
    // again for the same inventory screen.
    static bool CloneBkg(InventoryGui gui)
    {
        try
        {
            // A new InventoryGui destroys the old copy and resets both flags, so a failure on an
            // old screen is retried.
            if (_bkgGui != gui)
            {
                if (_bkgGo != null) Object.Destroy(_bkgGo);
                _bkgGo = null;
                _bkgGui = gui;
                _bkgNorm = false;
                _bkgFailed = false;
            }
            if (_bkgFailed) return false;
            if (_bkgGo == null)
            {
                Transform inPlayer = gui.m_player.Find("Bkg");
                // The player panel's own background is parented there and moved first so it draws
                // behind that panel's contents. A borrowed armor-panel background is stripped down
                // to its background part.
                bool own = inPlayer != null;
                if (inPlayer == null) inPlayer = RecycleSystem.ArmorPanel(gui);
                if (inPlayer == null) return false;
                _bkgGo = UiClone.Make(inPlayer, own ? gui.m_player : inPlayer.parent,
                    "UQ_StandBkg", /*children*/ true, false);
                if (_bkgGo == null) { _bkgFailed = true; return false; }
                if (own) _bkgGo.transform.SetAsFirstSibling();
                else UiClone.BackgroundOnly(_bkgGo);
            }
            // A failed placement only hides the copy without marking it failed, so the next call
            // tries again.
            if (!UiClone.Place(_bkgGo, _panel, ref _bkgNorm)) { UiClone.Hide(_bkgGo); return false; }
            return true;
        }
        catch (System.Exception e)
        {
            _bkgFailed = true;
            Plugin.Warn("Stand background copy failed: " + e.Message);
            return false;
        }
    }

    static bool Valid(Player me)
    {
        if (_stand == null) return false;
        // The window closes once the player is dead, the inventory is hidden, a container is open,
        // the stand's network view is gone, or the player is more than 6 units away.
        if (!On || me == null || me.IsDead() || !InventoryGui.IsVisible()) return false;
        if (InventoryGui.instance == null || InventoryGui.instance.IsContainerOpen()) return false;
        ZNetView nview = _stand.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return false;
        return Vector3.Distance(me.transform.position, _stand.transform.position) <= 6f;
    }

    // Hangs the dragged item on the place under the pointer.
    internal static bool DropDragged(InventoryGui gui)
    {
        if (_stand == null || !PointerOver()) return false;
        if (!RecycleSystem.DragState(gui, out ItemDrop.ItemData item, out Inventory from, out int fromSlot)) return false;
        _usedFrame = Time.frameCount; // this frame's click is spent; nothing may read it
        Player me = Player.m_localPlayer;
        Vector3 m = ZInput.pointerPosition;
        // GUI rects count y from the top, the pointer from the bottom: at screen height 1080 a
        // pointer y of 100 becomes 980.
        Vector2 p = new Vector2(m.x, Screen.height - m.y);
        int slot = -1;
        for (int i = 0; i < Boxes.Count; i++) if (Boxes[i].Contains(p)) { slot = BoxSlot[i]; break; }
        // Returns true even when no box is hit or the item is not from the player's inventory, so
        // vanilla drag handling still skips this click and the drag stays.
        if (slot < 0 || me == null || from == null || from != me.GetInventory()) return true;
        if (CanHang(slot, me, item, true))
        {
            StandSwap.Hang(_stand, slot, me, item); // takes the drag out; the panel stays open
            RecycleSystem.ClearDrag(gui);
        }
        return true;
    }

    static bool CanHang(int slot, Player me, ItemDrop.ItemData item, bool tell)
    {
        // An occupied place is refused without a message.
        if (_stand == null || item == null || _stand.HaveAttachment(slot)) return false;
        if (Busy())
        {
            if (tell) me.Message(MessageHud.MessageType.Center, Translation.T("as_wait"));
            return false;
        }
        if (!StandSwap.Fits(_stand, slot, item))
        {
            if (tell) me.Message(MessageHud.MessageType.Center, Translation.T("as_nofit"));
            return false;
        }
        // A stand holds one piece of a kind, whichever place it is set into.
        if (StandSwap.KindTaken(_stand, slot, item))
        {
            if (tell) me.Message(MessageHud.MessageType.Center, Translation.T("it_standone_msg"));
            return false;
        }
        return true;
    }

    /// <summary>
    /// Busy while StandSwap is working or a pending entry exists for this stand.
    /// </summary>
    static bool Busy() { return StandSwap.Busy || StandSwap.Waiting(_stand) != null; }

    // True while the panel drawn in the last frames is under the pointer.
    internal static bool PointerOver()
    {
        if (_stand == null) return false;
        // Panel drawn in frame 100: still trusted in frame 102, not in frame 103.
        if (Time.frameCount - _panelFrame > 2) return false;
        if (!ZInput.IsMouseActive()) return false;
        Vector3 m = ZInput.pointerPosition;
        return _panel.Contains(new Vector2(m.x, Screen.height - m.y));
    }

    internal static void OnGui()
    {
        if (_stand == null) return;
        Player me = Player.m_localPlayer;
        // Closing here is how distance, death and other failures end the window.
        if (!Valid(me)) { Close(); return; }
        InventoryGui gui = InventoryGui.instance;
        if (gui == null || gui.m_player == null || !QolUi.ScreenRect(gui.m_player, out Rect rect)) return;
        float s = QolUi.Scale;
        float pad = Mathf.Round(12f * s);
        float cell = Mathf.Round(64f * s);
        float gap = Mathf.Round(8f * s);
        float labelH = Mathf.Round(18f * s);
        float titleH = Mathf.Round(26f * s);
        float buttonH = Mathf.Round(32f * s);
        float width = rect.width;
        // At scale 1 and width 400: (400 - 24 + 8) / 72 = 5.33, so 5 columns; never fewer than 1.
        int cols = Mathf.Max(1, Mathf.FloorToInt((width - pad * 2f + gap) / (cell + gap)));
        BoxSlot.Clear();
        Shown.Clear();
        // The first pass takes places in Order, the second appends remaining kinds in slot order.
        // Slots without m_switch are skipped in both passes.
        for (int o = 0; o < Order.Length; o++)
            for (int i = 0; i < _stand.m_slots.Count; i++)
                if (_stand.m_slots[i].m_slot == Order[o] && _stand.m_slots[i].m_switch != null && Shown.Add(Order[o])) { BoxSlot.Add(i); break; }
        for (int i = 0; i < _stand.m_slots.Count; i++)
            if (!BoxSlot.Contains(i) && _stand.m_slots[i].m_switch != null && Shown.Add(_stand.m_slots[i].m_slot)) BoxSlot.Add(i);
        // Nine boxes in 5 columns give 2 rows of 64 + 18 + 8 = 90, so 180 at scale 1.
        float gridH = Mathf.Max(1, Mathf.CeilToInt(BoxSlot.Count / (float)cols)) * (cell + labelH + gap);
        float listH = Mathf.Round(190f * s);
        // List mode always takes 190 * s, whatever the grid's height.
        float bodyH = _choosing >= 0 ? listH : gridH;
        float height = pad + titleH + bodyH + gap + buttonH + pad + Mathf.Round(20f * s);
        float x = rect.x;
        float y = rect.yMax + Mathf.Round(14f * s);
        // A panel that would pass the screen's bottom edge is moved up, but not above y = 4.
        if (y + height > Screen.height - 4f) y = Mathf.Max(4f, Screen.height - 4f - height);
        _panel = new Rect(x, y, width, height);
        _panelFrame = Time.frameCount;

        Event ev = Event.current;
        // Left mouse-down only, and never in the frame DropDragged already used.
        bool click = ev.type == EventType.MouseDown && ev.button == 0 && Time.frameCount != _usedFrame;
        // Tries the cloned background first, then on repaint the inventory background drawing, and
        // only if both fail a plain window.
        if (!CloneBkg(gui) && ev.type == EventType.Repaint && !RecycleSystem.DrawInventoryBackground(_panel)) QolUi.Window(_panel);
        string head = GameAccess.Localize(_stand.m_name);
        QolUi.Label(new Rect(x + pad, y + pad, width - pad * 2f, titleH), head, QolUi.Title);
        float top = y + pad + titleH;
        // Default hint; the grid or list may replace it through the ref argument.
        string status = Busy() ? Translation.T("as_wait") : Translation.T("as_hint");
        if (_choosing >= 0) top = DrawChoice(me, x + pad, top, width - pad * 2f, listH, s, click, ref status);
        else top = DrawPlaces(me, x + pad, top, width - pad * 2f, cols, cell, gap, labelH, s, click, ref status);

        // One row under the places, full width, so it cannot collide with one.
        float bw = (width - pad * 2f - gap * 2f) / 3f;
        float by = top + gap;
        bool idle = !Busy();
        // Take all passes drop and wear, swap passes all three flags, store passes only hang; -1
        // selects no single place. Buttons are disabled while busy.
        if (QolUi.Button(new Rect(x + pad, by, bw, buttonH), Translation.T("as_takeall"), 1, idle))
            Act(me, true, false, true, "as_nothing_take");
        if (QolUi.Button(new Rect(x + pad + bw + gap, by, bw, buttonH), Translation.T("as_swap"), 0, idle))
            Act(me, true, true, true, "as_nothing_swap");
        if (QolUi.Button(new Rect(x + pad + (bw + gap) * 2f, by, bw, buttonH), Translation.T("as_store"), 0, idle))
            Act(me, false, true, false, "as_nothing_store");
        QolUi.Label(new Rect(x + pad, by + buttonH + Mathf.Round(2f * s), width - pad * 2f, Mathf.Round(20f * s)), status, QolUi.Meta);

        // Inside the panel this click must never reach the world behind.
        if (ev.type == EventType.MouseDown && _panel.Contains(ev.mousePosition)) ev.Use();
    }

    static void Act(Player me, bool drop, bool hang, bool wear, string nothing)
    {
        // Any started action leaves list mode first.
        _choosing = -1;
        // A false result shows the message keyed by the nothing argument.
        if (!StandSwap.Begin(me, _stand, drop, hang, wear, -1)) me.Message(MessageHud.MessageType.Center, Translation.T(nothing));
    }

    static float DrawPlaces(Player me, float x, float y, float w, int cols, float box, float gap, float label, float s, bool click, ref string status)
    {
        Boxes.Clear();
        Event ev = Event.current;
        for (int c = 0; c < BoxSlot.Count; c++)
        {
            int slot = BoxSlot[c];
            int col = c % cols;
            int row = c / cols;
            // Each row advances by box, label and gap, since the label sits under its box.
            Rect r = new Rect(x + col * (box + gap), y + row * (box + label + gap), box, box);
            Boxes.Add(r);
            bool hover = r.Contains(ev.mousePosition);
            QolUi.Fill(r, new Color(0f, 0f, 0f, hover ? 0.12f : 0.22f));
            if (hover) QolUi.Fill(r, new Color(1f, 0.85f, 0.55f, 0.10f));
            ItemDrop held = Held(slot);
            if (held != null)
            {
                float pad = Mathf.Round(6f * s);
                DrawSprite(new Rect(r.x + pad, r.y + pad, r.width - pad * 2f, r.height - pad * 2f), held.m_itemData.GetIcon());
                if (hover) status = GameAccess.Localize(held.m_itemData.m_shared.m_name) + " — " + Translation.T("as_take_tip");
            }
            else if (hover) status = Translation.T("as_place_tip");
            QolUi.Label(new Rect(r.x - gap * 0.5f, r.yMax, r.width + gap, label), PlaceLabel(slot), QolUi.Meta);
            // A held piece starts Begin with only the drop flag and that slot. An empty place
            // switches to list mode with the scroll reset.
            if (click && hover)
            {
                if (Busy()) me.Message(MessageHud.MessageType.Center, Translation.T("as_wait"));
                else if (held != null) StandSwap.Begin(me, _stand, true, false, false, slot);
                else { _choosing = slot; _scroll = Vector2.zero; }
            }
        }
        int rows = Mathf.Max(1, Mathf.CeilToInt(BoxSlot.Count / (float)cols));
        return y + rows * (box + label + gap);
    }

    static float DrawChoice(Player me, float x, float y, float w, float h, float s, bool click, ref string status)
    {
        Boxes.Clear();
        int slot = _choosing;
        // A slot out of range or filled since it was chosen drops back to the grid. The same
        // height is returned, so the buttons keep their place this event.
        if (slot < 0 || slot >= _stand.m_slots.Count || _stand.HaveAttachment(slot)) { _choosing = -1; return y + h; }
        // Rebuilt on every GUI event from the current inventory, applying the same fit and kind
        // checks as CanHang.
        Fitting.Clear();
        List<ItemDrop.ItemData> all = me.GetInventory().GetAllItems();
        for (int i = 0; i < all.Count; i++)
        {
            ItemDrop.ItemData item = all[i];
            if (item == null || item.m_shared == null) continue;
            if (!StandSwap.Fits(_stand, slot, item)) continue;
            if (StandSwap.KindTaken(_stand, slot, item)) continue;
            Fitting.Add(item);
        }
        float row = Mathf.Round(34f * s);
        float head = Mathf.Round(26f * s);
        QolUi.Label(new Rect(x, y, w - Mathf.Round(90f * s), head), PlaceLabel(slot), QolUi.Name);
        // Back returns at once; the list is not drawn for this event.
        if (QolUi.Button(new Rect(x + w - Mathf.Round(86f * s), y, Mathf.Round(86f * s), head), Translation.T("as_back"), 0, true))
        {
            _choosing = -1;
            return y + h;
        }
        Rect box = new Rect(x, y + head + Mathf.Round(4f * s), w, h - head - Mathf.Round(4f * s));
        QolUi.Fill(box, new Color(0f, 0f, 0f, 0.22f));
        if (Fitting.Count == 0)
        {
            // The empty message sits inside the shaded box, which keeps the full list height.
            QolUi.Label(new Rect(box.x + 8f * s, box.y + 6f * s, box.width - 16f * s, row), Translation.T("as_none"), QolUi.Desc);
            return y + h;
        }
        Event ev = Event.current;
        GameSkin.BeginBars();
        // The content is one row per item and 20 * s narrower than the box, leaving room for the
        // bar.
        Rect view = new Rect(0f, 0f, box.width - 20f * s, Fitting.Count * row);
        _scroll = GUI.BeginScrollView(box, _scroll, view);
        for (int i = 0; i < Fitting.Count; i++)
        {
            ItemDrop.ItemData item = Fitting[i];
            Rect r = new Rect(0f, i * row, view.width, row);
            // Inside the scroll view mouse positions are in content coordinates, the same space as
            // r.
            bool hover = r.Contains(ev.mousePosition);
            if (hover) QolUi.Hover(r);
            DrawSprite(new Rect(r.x + 4f * s, r.y + 2f * s, row - 4f * s, row - 4f * s), item.GetIcon());
            string name = GameAccess.Localize(item.m_shared.m_name);
            if (item.m_quality > 1) name += " ★" + item.m_quality;
            if (item.m_equipped) name += "  (" + Translation.T("as_worn") + ")";
            QolUi.Label(new Rect(r.x + row + 4f * s, r.y, r.width - row - 8f * s, row), name, QolUi.Name);
            // CanHang is checked again at click time, because busy state can change after the list
            // was built.
            if (click && hover && CanHang(slot, me, item, true))
            {
                StandSwap.Hang(_stand, slot, me, item);
                _choosing = -1;
            }
        }
        GUI.EndScrollView();
        GameSkin.EndBars();
        // In list mode this hint replaces any earlier status.
        status = Translation.T("as_choose_tip");
        return y + h;
    }

    // The piece on a place, taken from the attached item's prefab; null when
    // nothing is attached or it does not resolve.
    static ItemDrop Held(int slot)
    {
        // Resolves through ObjectDB by the attached item's name; without ObjectDB the place shows
        // as empty.
        if (!_stand.HaveAttachment(slot) || ObjectDB.instance == null) return null;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(_stand.GetAttachedItem(slot));
        ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return item != null && item.m_itemData != null && item.m_itemData.m_shared != null ? item : null;
    }

    static string PlaceLabel(int slot) { return PlaceName(_stand.m_slots[slot].m_slot); }

    static string PlaceName(VisSlot v)
    {
        switch (v)
        {
            case VisSlot.Helmet: return Translation.T("as_helmet");
            case VisSlot.Chest: return Translation.T("as_chest");
            case VisSlot.Legs: return Translation.T("as_legs");
            case VisSlot.Cape: return Translation.T("as_cape");
            case VisSlot.Utility: return Translation.T("as_utility");
            case VisSlot.HandRight: return Translation.T("as_hand_r");
            case VisSlot.HandLeft: return Translation.T("as_hand_l");
            case VisSlot.BackRight: return Translation.T("as_back_r");
            case VisSlot.BackLeft: return Translation.T("as_back_l");
            // Kinds outside the list show their enum name.
            default: return v.ToString();
        }
    }

    // Draws only the sprite's part of its texture.
    static void DrawSprite(Rect r, Sprite sprite)
    {
        if (sprite == null || Event.current.type != EventType.Repaint) return;
        Texture2D tex = sprite.texture;
        if (tex == null || tex.width <= 0) return;
        Rect t = sprite.textureRect;
        // Texture coordinates are fractions: a sprite at x 64 in a 256-wide texture starts at u
        // 0.25.
        GUI.DrawTextureWithTexCoords(r, tex, new Rect(t.x / tex.width, t.y / tex.height, t.width / tex.width, t.height / tex.height), true);
    }
}

// Using a stand without an item opens the window instead.
[HarmonyPatch(typeof(ArmorStand), nameof(ArmorStand.UseItem))]
internal static class StandWindowOpenPatch
{
    static bool Prefix(ArmorStand __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        try
        {
            // Only empty-handed use by the local player is taken over; every other use runs
            // vanilla code.
            if (item != null || !StandWindow.On || user == null || user != Player.m_localPlayer) return true;
            if (!StandWindow.Open(__instance)) return true;
            // Reports the use as handled and skips the original.
            __result = true;
            return false;
        }
        catch { return true; }
    }
}

// A click over the window hangs the dragged item there instead of vanilla's
// drag handling.
[HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
internal static class StandWindowDragPatch
{
    static bool Prefix(InventoryGui __instance)
    {
        try
        {
            // Only on frames with a left mouse-down while the window is open; vanilla drag is
            // skipped when DropDragged handled the click.
            if (!StandWindow.IsOpen || !ZInput.GetMouseButtonDown(0)) return true;
            return !StandWindow.DropDragged(__instance);
        }
        catch { return true; }
    }
}

// A drop over the window is not a drop outside the inventory.
[HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
internal static class StandWindowDropGuardPatch
{
    static bool Prefix()
    {
        // Any exception falls back to the vanilla behavior.
        try { return !StandWindow.PointerOver(); } catch { return true; }
    }
}

// Nor does a click over the window select an inventory item.
[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
internal static class StandWindowSelectGuardPatch
{
    static bool Prefix()
    {
        try { return !StandWindow.PointerOver(); } catch { return true; }
    }
}

/// <summary>
/// Hiding the inventory screen closes the window and hides its background copy.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
internal static class StandWindowHidePatch
{
    static void Postfix() { StandWindow.Close(); }
}
