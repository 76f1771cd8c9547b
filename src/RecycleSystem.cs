/*
 * Adds a recycle spot to the inventory screen. Pressing the recycle key over a player item, or
 * while a stack is being dragged, removes that stack and hands back a share of the ingredients its
 * crafting recipe costs. OnGui runs on every IMGUI event: it recomputes the spot on repaint
 * passes, then shows a copy of the game's Armor/Weight panel with a trash icon or, when no copy
 * can be made, paints the game's panel picture or a plain box. Tick reads the key and calls
 * RecycleItem. Private game members are reached through reflection delegates built once in static
 * fields; each is left null when its lookup fails, so every use tests for null first. EnsureLayout
 * may shrink and move the real Armor and Weight panels to share their column with the recycle and
 * coin panels, and Restore undoes that. Calculate writes into the shared Outputs list, which each
 * caller clears before and after reading, so these calls must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    internal static class RecycleSystem
    {
        /// <summary>
        /// Screen rectangle of the recycle spot in GUI coordinates (origin top-left, y growing
        /// down), filled by ComputeRect; it is only meaningful while _rectValid is true and serves
        /// as both draw and hit area whenever the panel copy is not live.
        /// </summary>
        private static Rect _trash;

        /// <summary>
        /// Accessors to InventoryGui's private drag state; each is null when the field cannot be
        /// found, so every reader checks it before invoking.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGo = Field<InventoryGui, GameObject>("m_dragGo");
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem = Field<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory = Field<InventoryGui, Inventory>("m_dragInventory");
        private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount = Field<InventoryGui, int>("m_dragAmount");
        /// <summary>
        /// Calling this with a null item and amount 1 is how ClearDrag and RecycleDragged end a
        /// drag; SetDrag passes a real item to start one.
        /// </summary>
        private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetupDragItem = Method<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(
            typeof(InventoryGui), "SetupDragItem", typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int));
        /// <summary>
        /// Called with false after a recycle so the crafting panel reflects the changed inventory;
        /// Refresh swallows any exception from it.
        /// </summary>
        private static readonly Action<InventoryGui, bool> UpdateCraftingPanel = Method<Action<InventoryGui, bool>>(typeof(InventoryGui), "UpdateCraftingPanel", typeof(bool));

        /// <summary>
        /// The game's armor and weight text fields, used by FromText when no child panel matches
        /// the name lists below.
        /// </summary>
        private static readonly FieldInfo ArmorText = AccessTools.Field(typeof(InventoryGui), "m_armor");
        private static readonly FieldInfo WeightText = AccessTools.Field(typeof(InventoryGui), "m_weight");
        /// <summary>
        /// Compared with OrdinalIgnoreCase in NameIs, so each entry matches its name in any letter
        /// case.
        /// </summary>
        private static readonly string[] ArmorNames = { "Armor", "armor", "Armour", "ArmorPanel", "Armor_panel", "Defense" };
        private static readonly string[] WeightNames = { "Weight", "weight", "WeightPanel", "Weight_panel" };

        /// <summary>
        /// The Image type and its sprite, type and color properties are looked up by name; when any
        /// needed lookup returns null, FindSkin skips its search and DrawSkin finds no sprite.
        /// </summary>
        private static readonly Type ImageType = AccessTools.TypeByName("UnityEngine.UI.Image");
        private static readonly PropertyInfo ImgSprite = ImageType != null ? AccessTools.Property(ImageType, "sprite") : null;
        private static readonly PropertyInfo ImgType = ImageType != null ? AccessTools.Property(ImageType, "type") : null;
        private static readonly PropertyInfo ImgColor = ImageType != null ? AccessTools.Property(ImageType, "color") : null;

        // The panel picture is looked up once per interface and cached; while none
        // is found the search is retried every 120 frames.
        private static readonly Skin ArmorSkin = new Skin();
        /// <summary>
        /// Cache for the player panel's own background picture, used by DrawInventoryBackground;
        /// ArmorSkin holds the Armor/Weight panel's picture.
        /// </summary>
        private static readonly Skin InventorySkin = new Skin();
        /// <summary>
        /// One cached picture search. Sprite is the largest non-icon image found, Tint its Image
        /// colour, RefH its on-screen height when found (used to scale slice borders), Sliced
        /// whether it was drawn nine-sliced with a border, and Searched/Gui tie the result to one
        /// interface instance.
        /// </summary>
        private sealed class Skin
        {
            internal Sprite Sprite;
            internal bool Sliced;
            internal float RefH;
            internal bool Searched;
            internal InventoryGui Gui;
            internal Color Tint = Color.white;
        }

        /// <summary>
        /// Scratch edges for DrawSkin's nine-slice: four screen x and y edges and the four matching
        /// texture u and v edges, reused on every repaint instead of being allocated.
        /// </summary>
        private static readonly float[] SliceX = new float[4];
        private static readonly float[] SliceY = new float[4];
        private static readonly float[] SliceU = new float[4];
        private static readonly float[] SliceV = new float[4];

        /// <summary>
        /// Humanoid's stored hidden left/right hand items and its visual equipment, used only by
        /// ClearHidden after a whole stack leaves the player's inventory.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeft = Field<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRight = Field<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
        private static readonly AccessTools.FieldRef<Humanoid, VisEquipment> VisEquip = Field<Humanoid, VisEquipment>("m_visEquipment");
        private static readonly Action<Humanoid, VisEquipment, bool> SetupVisEquipment = Method<Action<Humanoid, VisEquipment, bool>>(
            typeof(Humanoid), "SetupVisEquipment", typeof(VisEquipment), typeof(bool));

        /// <summary>
        /// Returns a field reference only when AccessTools.Field finds the field; a missing field
        /// or any exception gives null, so the static initialisers above never throw.
        /// </summary>
        private static AccessTools.FieldRef<T, F> Field<T, F>(string name)
        {
            try
            {
                FieldInfo field = AccessTools.Field(typeof(T), name);
                return field != null ? AccessTools.FieldRefAccess<T, F>(name) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a delegate of type D for the named method with the given parameter types; for
        /// instance methods the instance is the delegate's first parameter, which is why each
        /// delegate type above starts with InventoryGui or Humanoid. Returns null when the method
        /// is missing or the delegate cannot be made.
        /// </summary>
        private static D Method<D>(Type type, string name, params Type[] args) where D : Delegate
        {
            try
            {
                MethodInfo m = AccessTools.Method(type, name, args);
                return m != null ? AccessTools.MethodDelegate<D>(m) : null;
            }
            catch
            {
                return null;
            }
        }

        internal static void Initialize()
        {
        }

        /// <summary>
        /// Handles the recycle key. It does nothing unless recycling is on, the inventory is open,
        /// the key went down this frame, GameAccess.KeyboardBusy is false, both the interface and
        /// the local player exist, and the split dialog is closed.
        /// </summary>
        internal static void Tick()
        {
            if (!Cfg.RecycleEnabled.Value || !InventoryGui.IsVisible() || !GameAccess.KeyDown(Cfg.RecycleKey.Value))
                return;
            if (GameAccess.KeyboardBusy())
                return;

            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui == null || player == null)
                return;
            if (gui.m_splitDialog != null && gui.m_splitDialog.gameObject.activeSelf)
                return;

            // A drag takes priority: the key then removes the dragged amount from whichever
            // inventory it came from, not the item under the pointer.
            if (IsDragging(gui))
            {
                RecycleDragged(gui);
                return;
            }

            Inventory inv = player.GetInventory();
            // Only the player's own grid is searched, so hovering a container item does nothing
            // here.
            ItemDrop.ItemData item = HoveredPlayerItem(gui, inv);
            if (item == null)
                return;
            // The key recycles the whole hovered stack; the refresh runs only when RecycleItem
            // reports a removal.
            if (RecycleItem(inv, item, item.m_stack))
                Refresh(gui);
        }

        /// <summary>
        /// Height of the local player's inventory, or 0 without a player; OnGui compares it between
        /// repaints to notice a change in the number of rows.
        /// </summary>
        internal static int InvRows()
        {
            Player p = Player.m_localPlayer;
            Inventory inv = p != null ? p.GetInventory() : null;
            return inv != null ? inv.GetHeight() : 0;
        }

        /// <summary>
        /// _rectFrame starts far in the past so PointerOverTrash stays false until the first valid
        /// repaint; _rows starts at -1 so the first repaint counts as a row change.
        /// </summary>
        private static int _rectFrame = -100;
        private static int _rectVersion = -1;
        private static int _rows = -1;
        private static bool _rectValid;
        /// <summary>
        /// _open and _openedAt mark when the panel appeared or the rows changed, starting the 0.75
        /// s window in which the spot is recomputed on every repaint.
        /// </summary>
        private static bool _open;
        private static float _openedAt;
        /// <summary>
        /// Screen size and interface instance the current rectangle was computed for; a change in
        /// either triggers a recompute.
        /// </summary>
        private static int _screenW;
        private static int _screenH;
        private static InventoryGui _layoutGui;

        /// <summary>
        /// Runs for every IMGUI event. Housekeep goes first so a moved Armor/Weight layout is
        /// undone even when recycling is off. Layout work happens on repaint only; other events
        /// compute hover and return, and drawing is also limited to repaint.
        /// </summary>
        internal static void OnGui()
        {
            Housekeep();
            if (!Cfg.RecycleEnabled.Value)
            {
                // Turning recycling off hides a visible copy and drops the rectangle, so turning
                // it back on recomputes the spot.
                if (_trashGo != null && _trashGo.activeSelf)
                {
                    UiClone.Hide(_trashGo);
                    _open = false;
                    _rectValid = false;
                }
                return;
            }
            if (!ShouldShow())
            {
                _open = false;
                UiClone.Hide(_trashGo);
                return;
            }
            Event e = Event.current;
            if (e == null)
                return;
            InventoryGui gui = InventoryGui.instance;

            // The position is worked out on repaint passes only.
            if (e.type == EventType.Repaint)
            {
                // A first repaint after showing, or a different interface instance, restarts the
                // settle window.
                if (!_open || _layoutGui != gui)
                {
                    _open = true;
                    _openedAt = Time.unscaledTime;
                }
                int inv = InvRows();
                if (inv != _rows)
                {
                    _rows = inv;
                    _openedAt = Time.unscaledTime;
                }
                // Recalculate right after opening, after a change, after a screen change
                // and a few times while the interface is settling after an inventory change.
                if (Time.unscaledTime - _openedAt < 0.75f || !_rectValid || Screen.width != _screenW || Screen.height != _screenH || _rectVersion != Cfg.Version)
                {
                    // Example: opened at 10.0 s, every repaint up to 10.75 s recomputes; after
                    // that only an invalid rectangle, a new screen size or a new Cfg.Version does.
                    _screenW = Screen.width;
                    _screenH = Screen.height;
                    _rectVersion = Cfg.Version;
                    // ComputeRect also sets _cloneOk, _cloneRect and _cloneHit through SideSlot;
                    // while it returns false, the !_rectValid test retries on each repaint.
                    _rectValid = ComputeRect(gui, out _trash);
                    _layoutGui = gui;
                }
                // The frame stamp is what PointerOverTrash reads to tell a current rectangle from
                // a stale one.
                if (_rectValid)
                    _rectFrame = Time.frameCount;
            }
            if (!_rectValid)
                return;

            // Hover uses the copy's click area when the copy is live, otherwise the computed spot.
            bool hover = HitRect().Contains(e.mousePosition);
            if (e.type != EventType.Repaint)
                return;
            // With a drag in progress the hovered bin turns to the warning colour instead of gold.
            bool dragging = DragItem != null && DragItem.Invoke(gui) != null;

            // The copied game panel is used when it can be made; otherwise the box is drawn.
            if (DrawTrashClone(gui, hover, dragging))
            {
                if (hover)
                    DrawTooltip(e.mousePosition);
                return;
            }

            // One scaled UI pixel, at least 1, used for the border width of the plain box.
            float unit = Mathf.Max(1f, QolUi.Scale);
            // Fallback drawing: the game's own panel picture when DrawGamePanel finds it,
            // otherwise three fills: a dark outer edge, an inner panel that lightens on hover, and
            // a one-unit light strip along its top.
            if (!DrawGamePanel(_trash, hover))
            {
                QolUi.Fill(_trash, new Color(0.05f, 0.035f, 0.03f, 0.97f));
                Rect inner = new Rect(_trash.x + unit, _trash.y + unit, _trash.width - 2f * unit, _trash.height - 2f * unit);
                QolUi.Fill(inner, hover ? new Color(0.34f, 0.26f, 0.19f, 0.97f) : new Color(0.24f, 0.18f, 0.14f, 0.97f));
                QolUi.Fill(new Rect(inner.x, inner.y, inner.width, unit), new Color(0.46f, 0.37f, 0.28f, 0.9f));
            }
            Color old = GUI.color;
            GUI.color = hover ? (dragging ? QolUi.Bad : QolUi.Gold) : new Color(0.85f, 0.85f, 0.85f, 1f);
            // The bin is inset 22% on each side. Example: a 60 px spot gives a 13.2 px inset and a
            // 33.6 px icon area, with ScaleToFit keeping the icon square.
            float bin = _trash.width * 0.22f;
            GUI.DrawTexture(new Rect(_trash.x + bin, _trash.y + bin, _trash.width - 2f * bin, _trash.height - 2f * bin),
                TrashTexture(), ScaleMode.ScaleToFit, true);
            GUI.color = old;

            if (hover)
                DrawTooltip(e.mousePosition);
        }

        // ---------------------------------------------------------------- cloned panel
        //
        // The recycle panel is a copy of the game's own Armor/Weight panel, with its
        // text replaced by the title and its icon by the trash picture.

        private static Rect _cloneRect;
        /// <summary>
        /// _cloneRect is where the copy is placed and _cloneHit the part of it that counts for
        /// clicks, both from SideSlot(0); _cloneOk says whether that slot was usable at the last
        /// recompute.
        /// </summary>
        private static Rect _cloneHit;
        private static bool _cloneOk;

        /// <summary>
        /// The copy's click area counts only while the copy exists and is active; when
        /// DrawTrashClone hides it, hits fall back to _trash.
        /// </summary>
        private static Rect HitRect()
        {
            return _cloneOk && _trashGo != null && _trashGo.activeSelf ? _cloneHit : _trash;
        }
        /// <summary>
        /// State of the panel copy. _trashGui is the interface it was made for, _trashNorm is state
        /// that UiClone.Place keeps between calls, and _trashFailed latches the drawn-box fallback
        /// until the interface changes.
        /// </summary>
        private static GameObject _trashGo;
        private static InventoryGui _trashGui;
        private static bool _trashNorm;
        private static bool _trashFailed;
        private static Sprite _trashSprite;
        private static Color _trashTint = Color.white;
        /// <summary>
        /// The following pairs remember the last value pushed into the copy (text, icon tint, label
        /// clamp, sibling order), so each UiClone call runs only when its input changes.
        /// </summary>
        private static GameObject _trashShownGo;
        private static string _trashShown;
        private static GameObject _iconGo;
        private static Color _iconTint;
        private static Rect _labelFor;
        private static Rect _orderedFor;
        private static string _labelTitle;
        private static int _labelW;

        // --------------------------------------------------- the copied panel

        private static bool DrawTrashClone(InventoryGui gui, bool hover, bool dragging)
        {
            // Shows the copy for this frame and returns true, or returns false so OnGui paints the
            // spot itself. The copy is made once per interface from the Armor panel, or the Weight
            // panel when Armor is missing, and its title, icon tint, scale, position, sibling
            // order and label width are then updated only on change. Failure to make the copy or
            // any exception sets _trashFailed, which keeps the fallback until the interface
            // changes.
            try
            {
                if (_trashGui != gui)
                {
                    // A new interface gets its own copy.
                    if (_trashGo != null) UnityEngine.Object.Destroy(_trashGo);
                    // Clearing these forces a new copy, a new placement and a new sibling order;
                    // the text and icon caches compare against _trashGo, so they refresh on their
                    // own.
                    _trashGo = null;
                    _orderedFor = default(Rect);
                    _trashGui = gui;
                    _trashNorm = false;
                    _trashFailed = false;
                }
                if (_trashFailed)
                    return false;

                // Anchors are found before the copy is made, because the copy's template and
                // parent come from them.
                FindAnchors(gui);
                if (_trashGo == null)
                {
                    // The copy needs the template's parent so it sits in the same layout container
                    // as the real panels.
                    Transform src = _armorT != null ? _armorT : _weightT;
                    if (src == null || src.parent == null)
                        return false;

                    _trashGo = UiClone.Make(src, src.parent, "UQ_Trash", true, false);
                    if (_trashGo == null)
                    {
                        // No copy possible: fall back to the drawn box.
                        _trashFailed = true;
                        return false;
                    }
                    // Placed directly after its template first; Order later moves it after Weight
                    // when its spot lies beyond Weight.
                    _trashGo.transform.SetSiblingIndex(src.GetSiblingIndex() + 1);

                    Texture2D pic = TrashTexture();
                    // The sprite wraps the whole 128 px bin texture, pivoted at its centre at 100
                    // pixels per unit, and is built only once.
                    if (_trashSprite == null)
                        _trashSprite = Sprite.Create(pic, new Rect(0, 0, pic.width, pic.height), new Vector2(0.5f, 0.5f), 100f);
                    // The copy's own icon colour becomes the resting tint; without one a light
                    // grey is used.
                    if (!UiClone.IconColor(_trashGo, out _trashTint))
                        _trashTint = new Color(0.8f, 0.8f, 0.8f, 1f);
                }

                string title = Title();
                // The title changes between the recycle and delete wording as ReturnsNow changes,
                // so FitText runs again only at those moments.
                if (_trashShownGo != _trashGo || title != _trashShown)
                {
                    _trashShownGo = _trashGo;
                    _trashShown = title;
                    UiClone.FitText(_trashGo, title);
                }
                Color tint = _trashTint;
                // Hover during a drag gives a fixed red. Plain hover lifts each channel by ×1.3 +
                // 0.1, capped at 1; for example 0.5 becomes 0.75 and 0.8 becomes 1.0.
                if (hover && dragging)
                    tint = new Color(1f, 0.42f, 0.36f, 1f);
                else if (hover)
                    tint = new Color(Mathf.Min(1f, tint.r * 1.3f + 0.1f), Mathf.Min(1f, tint.g * 1.3f + 0.1f), Mathf.Min(1f, tint.b * 1.3f + 0.1f), tint.a);
                if (_iconGo != _trashGo || tint != _iconTint)
                {
                    _iconGo = _trashGo;
                    _iconTint = tint;
                    UiClone.SetIcon(_trashGo, _trashSprite, tint);
                }

                // The column slot is preferred; otherwise the copy goes to the spot ComputeRect
                // chose.
                Rect want = _cloneOk ? _cloneRect : _trash;
                // Scale is set before placing, so Place works with the copy's final size under a
                // shrunken column layout.
                ScaleCopy(gui, _trashGo);
                // A failed placement hides the copy for this frame only and falls back to drawing;
                // unlike the other failure paths it does not set _trashFailed.
                if (!UiClone.Place(_trashGo, want, ref _trashNorm))
                {
                    UiClone.Hide(_trashGo);
                    return false;
                }
                // Sibling order is set only when the target rectangle changes, not on every
                // repaint.
                if (want != _orderedFor)
                {
                    _orderedFor = want;
                    Order(gui, _trashGo, want);
                }

                Rect hitRect = _cloneOk ? _cloneHit : _trash;
                // The label is clamped again when the click area, title or screen width change;
                // the caches update only after a successful clamp, so a failed one is retried next
                // repaint.
                if (hitRect != _labelFor || title != _labelTitle || Screen.width != _labelW)
                {
                    if (UiClone.ClampText(_trashGo, hitRect))
                    {
                        _labelFor = hitRect;
                        _labelTitle = title;
                        _labelW = Screen.width;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Because _trashFailed returns early on later calls, the warning is logged once
                // per interface instance.
                _trashFailed = true;
                Plugin.Warn("Trash panel copy failed: " + ex.Message);
                return false;
            }
        }

        // ------------------------------------------------------------------ visibility

        internal static bool ShouldShow()
        {
            // The spot is shown only on the plain inventory view: a local player, a visible and
            // active player panel, none of the skills, text, trophies or achievements panels open,
            // and the game menu closed.
            if (Player.m_localPlayer == null || !InventoryGui.IsVisible())
                return false;
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null || !gui.m_player.gameObject.activeInHierarchy)
                return false;
            if (gui.IsSkillsPanelOpen || gui.IsTextPanelOpen || gui.IsTrophisPanelOpen || gui.IsAchievementsPanelOpen)
                return false;
            if (Menu.IsVisible())
                return false;
            return true;
        }

        /// <summary>
        /// Tells other code whether the pointer is over the spot, using the rectangle from the
        /// latest repaint.
        /// </summary>
        internal static bool PointerOverTrash()
        {
            if (!Cfg.RecycleEnabled.Value || !_rectValid)
                return false;
            // A rectangle not refreshed in the last frames is stale.
            if (Time.frameCount - _rectFrame > 2)
                return false;
            // Without an active mouse, for example on a gamepad, the pointer is never over the
            // spot.
            if (!ZInput.IsMouseActive())
                return false;
            // ZInput.pointerPosition is in screen space with its origin at the bottom; the y flip
            // turns it into GUI space. Example: y 100 on a 1080 px screen becomes 980.
            Vector3 p = ZInput.pointerPosition;
            return HitRect().Contains(new Vector2(p.x, Screen.height - p.y));
        }

        // --------------------------------------------------------- armor and weight anchors

        private static InventoryGui _anchorGui;
        /// <summary>
        /// Armor and Weight panel transforms of the interface in _anchorGui; either may be null
        /// when neither search finds it.
        /// </summary>
        private static Transform _armorT;
        private static Transform _weightT;

        // The Armor/Weight panels are found by name among the player panel's children
        // and grandchildren, otherwise through the parent of the game's text field.
        private static Transform FindByName(Transform root, string[] names)
        {
            // Breadth first over two levels: the first pass checks every child, the second every
            // grandchild, so a matching child always wins over a matching grandchild, and within a
            // level the first in sibling order wins.
            if (root == null)
                return null;
            // Children first, then grandchildren.
            for (int depth = 0; depth < 2; depth++)
            {
                // On the second pass, depth 1, the child's own name is not checked again; only its
                // children are.
                for (int i = 0; i < root.childCount; i++)
                {
                    Transform child = root.GetChild(i);
                    if (depth == 0)
                    {
                        if (NameIs(child.name, names))
                            return child;
                    }
                    else
                    {
                        for (int j = 0; j < child.childCount; j++)
                        {
                            Transform grand = child.GetChild(j);
                            if (NameIs(grand.name, names))
                                return grand;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Case-insensitive match against any name in the list.
        /// </summary>
        private static bool NameIs(string name, string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                if (string.Equals(name, names[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the panel that holds the game's armor or weight text: the text's parent, or the
        /// text itself when that parent is the whole player panel. A missing field, a value that is
        /// not a Component, or any exception gives null.
        /// </summary>
        private static Transform FromText(InventoryGui gui, FieldInfo field)
        {
            try
            {
                Component text = field != null ? field.GetValue(gui) as Component : null;
                if (text == null)
                    return null;
                Transform parent = text.transform.parent;
                return parent != null && parent != gui.m_player.transform ? parent : text.transform;
            }
            catch
            {
                return null;
            }
        }

        private static void FindAnchors(InventoryGui gui)
        {
            // The cache is kept while the interface is the same and at least one panel was found;
            // when both are missing, every call searches again.
            if (_anchorGui == gui && (_armorT != null || _weightT != null))
                return;
            _anchorGui = gui;
            Transform root = gui.m_player.transform;
            // Name search first, then the text-field route, separately for Armor and Weight.
            _armorT = FindByName(root, ArmorNames);
            if (_armorT == null)
                _armorT = FromText(gui, ArmorText);
            _weightT = FindByName(root, WeightNames);
            if (_weightT == null)
                _weightT = FromText(gui, WeightText);
        }

        /// <summary>
        /// Armor panel, or Weight when Armor is missing; ScaleCopy uses it as the reference for the
        /// copy's scale.
        /// </summary>
        internal static Transform ArmorPanel(InventoryGui gui)
        {
            if (gui == null || gui.m_player == null)
                return null;
            FindAnchors(gui);
            return _armorT != null ? _armorT : _weightT;
        }

        // The Armor (or Weight) panel and the player frame, wherever they are on screen.
        internal static bool ArmorGeometry(InventoryGui gui, out Rect armor, out Rect playerFrame)
        {
            // Returns false unless the Armor (or Weight) panel is active and larger than 4 px both
            // ways.
            armor = new Rect();
            playerFrame = new Rect();
            if (gui == null || gui.m_player == null)
                return false;
            FindAnchors(gui);
            if (!AnchorRect(_armorT != null ? _armorT : _weightT, out armor))
                return false;
            // The player frame prefers the Bkg child's rectangle and falls back to the whole
            // player panel.
            Transform bkg = gui.m_player.Find("Bkg");
            return (bkg != null && QolUi.ScreenRect(bkg, out playerFrame)) || QolUi.ScreenRect(gui.m_player, out playerFrame);
        }

        // The right edge of the Armor/Weight panels, 0 when neither is shown.
        internal static float SidePanelsRight(InventoryGui gui)
        {
            // Inactive panels, and panels 4 px or smaller either way, count as absent through
            // AnchorRect.
            if (gui == null || gui.m_player == null)
                return 0f;
            FindAnchors(gui);
            float right = 0f;
            Rect r;
            if (AnchorRect(_armorT, out r))
                right = Mathf.Max(right, r.xMax);
            if (AnchorRect(_weightT, out r))
                right = Mathf.Max(right, r.xMax);
            return right;
        }

        // Paints the player panel's own background picture into r. False when the
        // game's picture cannot be reached, so the caller keeps its own.
        internal static bool DrawInventoryBackground(Rect r)
        {
            // Searches the whole player panel for its largest non-icon picture, retrying on the
            // FindSkin schedule when none is found.
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null)
                return false;
            FindSkin(InventorySkin, gui, gui.m_player.transform);
            return DrawSkin(InventorySkin, r, false);
        }

        // The game's own Armor/Weight panel picture, so the recycle box is exactly the
        // same frame and the same background. False when the game picture is not available.
        private static bool DrawGamePanel(Rect r, bool hover)
        {
            // Uses the Armor panel's picture, or Weight's when Armor is missing; hover brightens
            // it and draws a frame.
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null)
                return false;
            FindAnchors(gui);
            FindSkin(ArmorSkin, gui, _armorT != null ? _armorT : _weightT);
            return DrawSkin(ArmorSkin, r, hover);
        }

        /// <summary>
        /// Picks the largest on-screen Image in the subtree whose sprite name does not contain
        /// "icon", so the panel background wins over its small symbol. A found sprite is kept until
        /// the interface changes; when none is found, searches repeat only on frames that are
        /// multiples of 120 (one found missing on frame 500 is searched again on frame 600). A new
        /// interface searches at once.
        /// </summary>
        private static void FindSkin(Skin skin, InventoryGui gui, Transform root)
        {
            // A found picture for this interface ends the work here.
            if (skin.Searched && skin.Gui == gui && skin.Sprite != null)
                return;
            if (skin.Searched && skin.Gui == gui && Time.frameCount % 120 != 0)
                return;
            // These are set before the search, so a missing root or Image type also counts as
            // searched and waits for the next retry frame.
            skin.Searched = true;
            skin.Gui = gui;
            skin.Sprite = null;
            try
            {
                if (root == null || ImageType == null || ImgSprite == null)
                    return;
                // Inactive children are included (true), so a panel hidden at search time can
                // still give its picture.
                Component[] imgs = root.GetComponentsInChildren(ImageType, true);
                float best = 0f;
                for (int i = 0; i < imgs.Length; i++)
                {
                    Sprite s = ImgSprite.GetValue(imgs[i], null) as Sprite;
                    if (s == null || s.texture == null)
                        continue;
                    string n = s.name != null ? s.name.ToLowerInvariant() : "";
                    if (n.Contains("icon"))
                        continue;
                    Rect r;
                    if (!QolUi.ScreenRect(imgs[i].transform, out r))
                        continue;
                    float area = r.width * r.height;
                    // A tie in area keeps the earlier image.
                    if (area <= best)
                        continue;
                    best = area;
                    skin.RefH = r.height;
                    skin.Sprite = s;
                    // The Image's colour is kept, so drawing reproduces the game's tint.
                    skin.Tint = ImgColor != null ? (Color)ImgColor.GetValue(imgs[i], null) : Color.white;
                    bool rendered = ImgType != null && (int)ImgType.GetValue(imgs[i], null) == (int)Image.Type.Sliced;
                    // Nine-slicing is used only when the Image is drawn sliced and the sprite
                    // actually has a border; otherwise the picture is stretched whole.
                    skin.Sliced = rendered && s.border.sqrMagnitude > 0f;
                }
            }
            catch
            {
                skin.Sprite = null;
            }
        }

        /// <summary>
        /// Draws a cached sprite into r under its tint and returns false when there is no usable
        /// texture. Hover raises red, green and blue by 25%, 20% and 10% (capped at 1) and outlines
        /// r with a frame.
        /// </summary>
        private static bool DrawSkin(Skin skin, Rect r, bool hover)
        {
            Sprite s = skin.Sprite;
            if (s == null)
                return false;
            Texture2D tex = s.texture;
            if (tex == null || tex.width <= 0 || tex.height <= 0)
                return false;
            Color old = GUI.color;
            Color tint = skin.Tint;
            if (hover)
                tint = new Color(Mathf.Min(1f, tint.r * 1.25f), Mathf.Min(1f, tint.g * 1.2f), Mathf.Min(1f, tint.b * 1.1f), tint.a);
            GUI.color = tint;

            // The sprite's pixel region within its texture, which may be a shared atlas; texture
            // coordinates are divided by the texture size.
            Rect t = s.textureRect;
            if (!skin.Sliced)
            {
                // Unsliced: the whole sprite region is stretched over r.
                GUI.DrawTextureWithTexCoords(r, tex, new Rect(t.x / tex.width, t.y / tex.height, t.width / tex.width, t.height / tex.height), true);
            }
            else
            {
                // Corners keep their size, the middle is stretched. The border is in
                // the picture's own size, so it is scaled to the recycle panel.
                Vector4 b = s.border;
                // bk converts sprite pixels to screen pixels: the on-screen height at which the
                // picture was found divided by the sprite height. Example: a 64 px sprite shown
                // 128 px tall gives 2, so a 10 px border becomes 20 px.
                float bk = Mathf.Max(0.01f, (skin.RefH > 1f ? skin.RefH : r.height) / Mathf.Max(1f, t.height));
                // Each border is capped at 30% of r; with a 60 px wide r, the 20 px example above
                // becomes 18 px.
                float l = Mathf.Min(b.x * bk, r.width * 0.3f), ri = Mathf.Min(b.z * bk, r.width * 0.3f);
                // Sprite.border is ordered left, bottom, right, top; the top band of the GUI
                // rectangle therefore uses w and the bottom band uses y.
                float bo = Mathf.Min(b.w * bk, r.height * 0.3f), to = Mathf.Min(b.y * bk, r.height * 0.3f);
                float[] x = SliceX, y = SliceY, u = SliceU, v = SliceV;
                // Screen edges grow downward from r.y, while the v edges start at the sprite's top
                // (yMax), because texture v grows upward.
                x[0] = r.x; x[1] = r.x + l; x[2] = r.xMax - ri; x[3] = r.xMax;
                y[0] = r.y; y[1] = r.y + bo; y[2] = r.yMax - to; y[3] = r.yMax;
                u[0] = t.x; u[1] = t.x + b.x; u[2] = t.xMax - b.z; u[3] = t.xMax;
                v[0] = t.yMax; v[1] = t.yMax - b.w; v[2] = t.y + b.y; v[3] = t.y;
                for (int row = 0; row < 3; row++)
                    for (int col = 0; col < 3; col++)
                    {
                        // Each of the nine cells pairs a screen cell with its texture cell; cells
                        // of zero size, such as a side with no border, are skipped.
                        Rect sr = new Rect(x[col], y[row], x[col + 1] - x[col], y[row + 1] - y[row]);
                        if (sr.width <= 0f || sr.height <= 0f)
                            continue;
                        // The first coordinate is at the top of the square.
                        float u0 = u[col] / tex.width, u1 = u[col + 1] / tex.width;
                        // v[row + 1] is the lower texture edge of this row, so the height v1 - v0
                        // stays positive.
                        float v0 = v[row + 1] / tex.height, v1 = v[row] / tex.height;
                        GUI.DrawTextureWithTexCoords(sr, tex, new Rect(u0, v0, u1 - u0, v1 - v0), true);
                    }
            }
            GUI.color = old;
            if (hover)
                QolUi.Frame(r, Mathf.Max(1f, QolUi.Scale));
            return true;
        }

        // ------------------------------------------------------------- position calculation

        private static bool ComputeRect(InventoryGui gui, out Rect result)
        {
            // Chooses a square spot for the recycle panel and also sets the column-slot fields. It
            // fails only when the player frame is unavailable or under 20 px either way; otherwise
            // it always returns true with a spot clamped to the screen.
            result = new Rect();
            _cloneOk = false;
            Rect frame;
            if (!QolUi.ScreenRect(gui.m_player, out frame) || frame.width < 20f || frame.height < 20f)
                return false;

            FindAnchors(gui);
            Rect grid = new Rect();
            // The bag grid must be on screen and wider than 4 px before it is used to reject
            // overlapping spots.
            bool haveGrid = gui.m_playerGrid != null && QolUi.ScreenRect(gui.m_playerGrid.transform, out grid) && grid.width > 4f;

            // Default tile size, taken from the player frame.
            float tile = Mathf.Clamp(frame.height * 0.16f, 28f, 110f);
            // Without either anchor the default tile is 16% of the frame height, clamped to 28–110
            // px; a 500 px frame gives 80 px.
            Rect armorRect, weightRect;
            bool haveArmor = AnchorRect(_armorT, out armorRect);
            bool haveWeight = AnchorRect(_weightT, out weightRect);

            bool have = false;
            bool side = false;
            Rect cell = new Rect();

            // With both panels, the tile matches Armor's smaller side, clamped to 20–140 px, and
            // the panels count as one column when their centres differ more vertically than
            // horizontally.
            if (haveArmor && haveWeight)
            {
                tile = Mathf.Clamp(Mathf.Min(armorRect.width, armorRect.height), 20f, 140f);
                Vector2 aC = armorRect.center;
                Vector2 wC = weightRect.center;
                Vector2 d = wC - aC;
                bool vert = Mathf.Abs(d.y) >= Mathf.Abs(d.x);
                // How much empty room is between the two panels.
                float room = vert
                    ? (d.y > 0f ? weightRect.yMin - armorRect.yMax : armorRect.yMin - weightRect.yMax)
                    : (d.x > 0f ? weightRect.xMin - armorRect.xMax : armorRect.xMin - weightRect.xMax);
                // Only a vertical column offers a slot for the panel copy; a horizontal one leaves
                // _cloneOk false.
                if (vert)
                    _cloneOk = SideSlot(gui, 0, out _cloneRect, out _cloneHit);
                // Example: Armor at y 100–160 and Weight at 170–230 give a 60 px tile and 10 px
                // room, below 57 px, so the spot goes above Armor: centre 130 − (30 + 30 +
                // 4·Scale), that is y 66 at scale 1.
                if (room >= tile * 0.95f)
                {
                    // With enough room the spot is centred halfway between the two panel centres,
                    // and marked as lying between them so it need not touch the frame.
                    Vector2 center = (aC + wC) * 0.5f;
                    cell = Centered(center, tile);
                    side = true;
                }
                else
                {
                    // Otherwise it goes on the far side of Armor, away from Weight.
                    Vector2 dir = vert ? new Vector2(0f, d.y > 0f ? -1f : 1f) : new Vector2(d.x > 0f ? -1f : 1f, 0f);
                    float extent = vert ? armorRect.height : armorRect.width;
                    cell = Centered(aC + dir * (extent * 0.5f + tile * 0.5f + 4f * QolUi.Scale), tile);
                }
                have = true;
            }
            else if (haveArmor || haveWeight)
            {
                // With one panel, the spot sits just below it, centred on it horizontally, 4
                // scaled px away.
                Rect anchor = haveArmor ? armorRect : weightRect;
                tile = Mathf.Clamp(Mathf.Min(anchor.width, anchor.height), 20f, 140f);
                cell = Centered(new Vector2(anchor.center.x, anchor.yMax + tile * 0.5f + 4f * QolUi.Scale), tile);
                have = true;
            }

            // Never over the player's own bag grid, and a spot not between the two
            // panels must touch the player frame.
            if (have && ((haveGrid && cell.Overlaps(grid)) || (!side && !frame.Overlaps(cell))))
                have = false;

            // Otherwise it sits in the bottom-left corner of the player frame.
            if (!have)
            {
                // Fallback spot: inset by 15% of the tile from the frame's left and bottom edges,
                // inside the frame.
                float gap = tile * 0.15f;
                cell = new Rect(frame.xMin + gap, frame.yMax - tile - gap, tile, tile);
                // When that overlaps the bag, fall back to the left edge below the frame.
                if (haveGrid && cell.Overlaps(grid))
                    cell = new Rect(frame.xMin, frame.yMax + gap, tile, tile);
            }

            // Never past either screen edge.
            cell.x = Mathf.Clamp(cell.x, 0f, Mathf.Max(0f, Screen.width - cell.width));
            // Clamping keeps the spot on screen; on a screen smaller than the tile it pins to the
            // top-left.
            cell.y = Mathf.Clamp(cell.y, 0f, Mathf.Max(0f, Screen.height - cell.height));

            result = cell;
            return true;
        }

        // ------------------------------------------------------------- shared side panels

        // Recycle and coin panels share one column with the Armor/Weight panels, one
        // panel per slot, recycle first.
        internal static int SideCount()
        {
            // Returns 0, 1 or 2, so at most two extra slots exist besides Armor and Weight; the
            // four-entry Slots array holds Armor, these two and Weight.
            return (Cfg.RecycleEnabled.Value ? 1 : 0) + (CoinPouch.On ? 1 : 0);
        }
        /// <summary>
        /// Recycle takes slot 0 when it is on, so the coin pouch moves to slot 1.
        /// </summary>
        internal static int PouchIndex() { return Cfg.RecycleEnabled.Value ? 1 : 0; }

        // Column slots between or below Armor/Weight, trimmed against the player frame
        // and rejected when they would lie over the bag.
        internal static bool SideSlot(InventoryGui gui, int index, out Rect rect, out Rect hit)
        {
            // Returns a column slot for side panel index (0 recycle, 1 pouch, as PouchIndex gives)
            // and its click area. True only when the click area is wider than 8 px and, when the
            // bag grid is on screen, does not overlap it; rect can be filled even when the result
            // is false.
            rect = new Rect();
            hit = new Rect();
            if (gui == null || gui.m_player == null)
                return false;
            // Runs the shared layout first; it works at most once per frame, so the recycle and
            // pouch callers see the same slots.
            EnsureLayout(gui);
            Rect frame;
            if (!QolUi.ScreenRect(gui.m_player, out frame))
                return false;
            // The Bkg child is the visible panel.
            Rect vis;
            Transform bkgT = gui.m_player.Find("Bkg");
            // The Bkg child is preferred; the whole player panel stands in when it is missing or
            // off screen.
            if (bkgT == null || !QolUi.ScreenRect(bkgT, out vis))
                vis = frame;
            int max = Mathf.Max(1, SideCount());
            // The index is clamped to the number of side panels, so an out-of-range request gets
            // the last slot.
            index = Mathf.Clamp(index, 0, max - 1);

            if (_layOk)
            {
                // With the layout applied, slot 0 is Armor, so side panel i uses Slots[i + 1].
                rect = Slots[index + 1];
            }
            else
            {
                FindAnchors(gui);
                Rect a, w;
                if (!AnchorRect(_armorT, out a) || !AnchorRect(_weightT, out w))
                    return false;
                Vector2 ac = a.center;
                Vector2 wc = w.center;
                Vector2 d = wc - ac;
                // The real panels must form a vertical column with widths within 25% of each
                // other; otherwise there is no slot.
                if (Mathf.Abs(d.y) < Mathf.Abs(d.x) || Mathf.Abs(a.width - w.width) >= a.width * 0.25f)
                    return false;
                float h = a.height;
                float dir = d.y > 0f ? 1f : -1f;
                // col0 counts how many slots fit between the panels: floor(gap / 0.95h) − 1,
                // limited to 0..max. Example: h 60 and centres 200 apart give floor(3.5) − 1 = 2.
                float gap = Mathf.Abs(d.y);
                // The first slots go into the free space between Armor and Weight,
                // the rest continue past Weight.
                int col0 = Mathf.Min(max, Mathf.Max(0, Mathf.FloorToInt(gap / (h * 0.95f)) - 1));
                float cy;
                // Between the panels, slots divide the gap evenly: with col0 2 and a 200 px gap,
                // index 0 sits 66.7 px past Armor's centre and index 1 133.3 px. Past Weight, each
                // slot is one height plus 4 scaled px further on.
                if (index < col0)
                    cy = ac.y + dir * gap / (col0 + 1) * (index + 1);
                else
                    cy = wc.y + dir * (h + 4f * QolUi.Scale) * (index - col0 + 1);
                rect = new Rect(a.x, cy - h * 0.5f, a.width, h);
            }

            // Clear of the player frame. A side slot that would lie over the grid is not shown.
            rect = TrimBelow(rect, vis);

            // The part sticking out past the panel frame is not counted for clicks.
            hit = rect;
            // A slot straddling the frame's right edge only counts for clicks outside the frame,
            // and likewise at the left edge.
            if (rect.xMin < vis.xMax && rect.xMax > vis.xMax) hit.xMin = vis.xMax;
            else if (rect.xMax > vis.xMin && rect.xMin < vis.xMin) hit.xMax = vis.xMin;
            Rect grid = new Rect();
            bool haveGrid = gui.m_playerGrid != null && QolUi.ScreenRect(gui.m_playerGrid.transform, out grid) && grid.width > 4f;
            return hit.width > 8f && (!haveGrid || !hit.Overlaps(grid));
        }

        /// <summary>
        /// _layOk means this frame's Slots are valid; _applied means Armor and Weight were actually
        /// moved. The _orig, _pos and _scale fields keep the panels' original transforms for
        /// Restore.
        /// </summary>
        private static bool _layOk;
        private static bool _applied;
        private static InventoryGui _layGui;
        private static Transform _origA;
        private static Transform _origW;
        private static Vector2 _posA;
        private static Vector2 _posW;

        // Lays out the shared column: when the side panels do not fit between Armor and
        // Weight, Armor, the side slots and Weight are shrunk into evenly spaced slots.
        private static void EnsureLayout(InventoryGui gui)
        {
            // Works at most once per frame and interface. It always restores the panels first, so
            // the measurements below are taken at their original place and the shrink factor is
            // never applied twice.
            if (_layFrame == Time.frameCount && _layGui == gui)
                return;
            _layFrame = Time.frameCount;
            // A new interface drops the old transforms without restoring them, so Restore cannot
            // write to panels of a previous interface.
            if (_layGui != gui)
            {
                _applied = false;
                _origW = null;
                _origA = null;
            }
            _layGui = gui;
            Restore();
            _layOk = false;
            _layK = 1f;
            FindAnchors(gui);
            RectTransform ta = _armorT as RectTransform;
            RectTransform tw = _weightT as RectTransform;
            // Both panels must be RectTransforms under the same parent, because they are moved as
            // one column.
            if (ta == null || tw == null || ta.parent != tw.parent)
                return;
            _origA = ta;
            _origW = tw;
            _scaleA = ta.localScale;
            _scaleW = tw.localScale;
            _posA = ta.anchoredPosition;
            _posW = tw.anchoredPosition;

            // Originals are saved before any early return, so Restore always has the current
            // values.
            int side = SideCount();
            if (side <= 0)
                return;
            Rect a, w;
            if (!AnchorRect(ta, out a) || !AnchorRect(tw, out w))
                return;
            Rect vis;
            Transform bkgT = gui.m_player.Find("Bkg");
            if (bkgT == null || !QolUi.ScreenRect(bkgT, out vis))
            {
                if (!QolUi.ScreenRect(gui.m_player, out vis))
                    return;
            }
            // Both must sit in one column, Weight below Armor.
            Vector2 d = w.center - a.center;
            // Weight must lie below Armor (GUI y grows down), more vertically than sideways, with
            // widths within 25%.
            if (d.y <= Mathf.Abs(d.x) || Mathf.Abs(a.width - w.width) >= a.width * 0.25f)
                return;
            float h = a.height;
            int col0 = Mathf.Max(0, Mathf.FloorToInt(d.y / (h * 0.95f)) - 1);
            // When the side panels already fit between Armor and Weight, nothing moves and
            // SideSlot spaces them itself.
            if (side <= col0)
                return; // there is room in the column already
            int cols = side + 2;
            float gap = 4f * QolUi.Scale;
            float y0 = a.yMin;
            // The column runs from Armor's top to the lower of the frame's bottom and Weight's
            // bottom.
            float avail = Mathf.Max(vis.yMax, w.yMax) - y0;
            if (avail <= h)
                return;
            // k shrinks every panel evenly, between 0.5 and 1. Example: h 60, two side panels (4
            // slots), gap 4 and 200 px available give k = (200 − 12) / 240 ≈ 0.78, slots 47 px
            // tall.
            float k = Mathf.Clamp((avail - (cols - 1) * gap) / (cols * h), 0.5f, 1f);
            float slotH = h * k;
            // The step is at least the scaled gap; in the example it is (200 − 188) / 3 = 4, so
            // slots start at 0, 51, 102 and 153 px and the last ends at the column's bottom.
            float step = Mathf.Max(gap * k, (avail - cols * slotH) / (cols - 1));
            float sw = a.width * k;
            // When Armor overhangs the frame's right edge, the part inside the frame shrinks by k,
            // so the slot still reaches the same edge; otherwise the left edge is kept.
            float sx = a.xMin < vis.xMax && a.xMax > vis.xMax ? vis.xMax - (vis.xMax - a.xMin) * k : a.xMin;
            for (int i = 0; i < cols; i++)
                Slots[i] = new Rect(sx, y0 + i * (slotH + step), sw, slotH);
            _layK = k;
            _layOk = true;
            // Only Armor and Weight are moved, to the first and last slots; the side panels are
            // placed by their own code from Slots.
            MoveTo(ta, _scaleA * k, Slots[0]);
            MoveTo(tw, _scaleW * k, Slots[cols - 1]);
            _applied = true;
        }

        /// <summary>
        /// Puts back the saved scale and anchored position; any exception while writing is ignored.
        /// It runs only while a layout is applied.
        /// </summary>
        private static void Restore()
        {
            if (!_applied)
                return;
            _applied = false;
            try
            {
                RectTransform ta = _origA as RectTransform;
                RectTransform tw = _origW as RectTransform;
                if (ta != null) { ta.localScale = _scaleA; ta.anchoredPosition = _posA; }
                if (tw != null) { tw.localScale = _scaleW; tw.anchoredPosition = _posW; }
            }
            catch
            {
            }
        }

        // Puts the layout back when no side panel is shown anymore.
        internal static void Housekeep()
        {
            // Runs at the start of every OnGui call, so turning off both side panels undoes the
            // shrunken column on the next GUI event.
            if (_applied && SideCount() == 0)
            {
                Restore();
                _layOk = false;
                _layK = 1f;
            }
        }

        /// <summary>
        /// Sets the scale, then moves the transform so its GUI-space rectangle starts at target's
        /// top-left. World units per GUI pixel come from the world corners against the measured
        /// rectangle; the y shift is negated because GUI y grows downward. Example: 200 world units
        /// over a 100 px rectangle give 2, so a 10 px move is 20 units.
        /// </summary>
        private static void MoveTo(RectTransform t, Vector3 scale, Rect target)
        {
            try
            {
                if (t.localScale != scale)
                    t.localScale = scale;
                Rect cur;
                if (!QolUi.ScreenRect(t, out cur) || cur.width < 1f || cur.height < 1f)
                    return;
                t.GetWorldCorners(MoveCorners);
                float sx = (MoveCorners[2].x - MoveCorners[0].x) / cur.width;
                float sy = (MoveCorners[2].y - MoveCorners[0].y) / cur.height;
                Vector2 d = new Vector2(target.xMin - cur.xMin, target.yMin - cur.yMin);
                // Moves under 0.1 px are skipped, which avoids rewriting the position on every
                // frame.
                if (d.sqrMagnitude < 0.01f)
                    return;
                t.position += new Vector3(d.x * sx, -d.y * sy, 0f);
            }
            catch
            {
            }
        }

        private static float _layK = 1f;
        private static int _layFrame = -1;
        private static readonly Rect[] Slots = new Rect[4];
        private static Vector3 _scaleA = Vector3.one, _scaleW = Vector3.one;
        private static readonly Vector3[] MoveCorners = new Vector3[4];

        /// <summary>
        /// The copy takes the source panel's original scale, times the layout factor while the
        /// shrunken layout is in place; reading the saved scale rather than the shrunken one keeps
        /// k from being applied twice.
        /// </summary>
        internal static void ScaleCopy(InventoryGui gui, GameObject go)
        {
            if (go == null)
                return;
            Transform src = ArmorPanel(gui);
            if (src == null)
                return;
            // While the layout is applied, copies take the panel's original scale times the layout factor.
            Vector3 s = _applied && src == _origA ? _scaleA
                : (_applied && src == _origW ? _scaleW : src.localScale);
            Vector3 want = _layOk && _applied ? s * _layK : s;
            if (go.transform.localScale != want)
                go.transform.localScale = want;
        }

        // A panel-sized spot below the Weight panel (Armor when Weight is missing);
        // false when it would run off the bottom of the screen.
        internal static bool BelowPanels(InventoryGui gui, out Rect r)
        {
            // Example: Weight at y 300–360 gives a spot from 364 at scale 1, trimmed against the
            // player frame.
            r = new Rect();
            if (gui == null || gui.m_player == null)
                return false;
            FindAnchors(gui);
            Rect anchor;
            if (!AnchorRect(_weightT, out anchor) && !AnchorRect(_armorT, out anchor))
                return false;
            r = new Rect(anchor.x, anchor.yMax + 4f * QolUi.Scale, anchor.width, anchor.height);
            // Clear of the player frame.
            Rect vis;
            Transform bkgT = gui.m_player.Find("Bkg");
            if ((bkgT != null && QolUi.ScreenRect(bkgT, out vis)) || QolUi.ScreenRect(gui.m_player, out vis))
                r = TrimBelow(r, vis);
            return r.yMax <= Screen.height;
        }

        // A side slot hanging out under the player frame is cut where it meets the frame.
        private static Rect TrimBelow(Rect r, Rect bk)
        {
            // Applies only when r reaches more than 1 px below the frame's bottom and the frame is
            // at least 20 px wide. It then keeps only the part of r outside the frame, and only
            // when more than 8 px sticks out. Example: frame x 0–300 and r x 250–350 give r x
            // 300–350.
            if (bk.width < 20f || r.yMax <= bk.yMax + 1f)
                return r;
            if (r.xMin < bk.xMax && r.xMax > bk.xMax && r.xMax - bk.xMax > 8f)
                r.xMin = bk.xMax;
            else if (r.xMax > bk.xMin && r.xMin < bk.xMin && bk.xMin - r.xMin > 8f)
                r.xMax = bk.xMin;
            return r;
        }

        // The copy is placed in the sibling order right after the Armor panel, or after
        // the Weight panel when it lies beyond Weight.
        internal static void Order(InventoryGui gui, GameObject go, Rect r)
        {
            // Sets the copy's sibling position to directly after Armor, or after Weight when r's
            // centre lies more than 1 px beyond Weight's centre in the direction Weight lies from
            // Armor. It does nothing when the copy does not share the panel's parent.
            if (go == null || gui == null || gui.m_player == null)
                return;
            FindAnchors(gui);
            Transform src = _armorT != null ? _armorT : _weightT;
            Rect armor, weight;
            if (_armorT != null && _weightT != null && AnchorRect(_armorT, out armor) && AnchorRect(_weightT, out weight))
            {
                float sign = weight.center.y >= armor.center.y ? 1f : -1f;
                if ((r.center.y - weight.center.y) * sign > 1f)
                    src = _weightT;
            }
            Transform t = go.transform;
            if (src == null || t.parent != src.parent)
                return;
            int self = t.GetSiblingIndex();
            int panel = src.GetSiblingIndex();
            // When the copy currently sits before the panel, moving it to the panel's own index
            // lands it right after the panel, because the panel shifts down by one. Example: copy
            // 2, panel 5 gives index 5, and the panel becomes 4.
            int want = self > panel ? panel + 1 : panel;
            if (self != want)
                t.SetSiblingIndex(want);
        }

        /// <summary>
        /// An inactive transform, or one 4 px or smaller either way, counts as absent.
        /// </summary>
        private static bool AnchorRect(Transform t, out Rect r)
        {
            r = new Rect();
            if (t == null || !t.gameObject.activeInHierarchy)
                return false;
            return QolUi.ScreenRect(t, out r) && r.width > 4f && r.height > 4f;
        }

        private static Rect Centered(Vector2 c, float size)
        {
            return new Rect(c.x - size * 0.5f, c.y - size * 0.5f, size, size);
        }

        #region Calculation

        /// <summary>
        /// One ingredient handed back. The amount is long because Calculate multiplies sum, stack
        /// size and percent; RecycleItem caps it to int when giving.
        /// </summary>
        private struct Output
        {
            internal ItemDrop Prefab;
            internal long Amount;
        }

        /// <summary>
        /// Category numbers returned by CategoryOf and mapped to config switches by
        /// CategoryAllowed.
        /// </summary>
        internal const int CatWeapons = 0, CatShields = 1, CatArmor = 2, CatAccessories = 3;
        internal const int CatTools = 4, CatAmmo = 5, CatFood = 6, CatMaterials = 7;

        /// <summary>
        /// Tooltip cache: the style is rebuilt when the UI scale changes, the text when the return
        /// state, config version or language version changes. The preview fields cache ReturnsNow's
        /// last result.
        /// </summary>
        private static GUIStyle _tipStyle;
        private static string _tipText;
        private static bool _tipReturns;
        private static ItemDrop.ItemData _previewItem;
        private static bool _previewReturns;
        private static float _tipScale = -1f;
        // The tooltip text only changes when the mouse is over the panel in a different
        // state, so the concatenated string is kept instead of rebuilt every frame.
        private static int _tipCfg = -1, _tipLang = -1, _previewAmount = -1, _previewVersion = -1, _previewStack = -1;
        /// <summary>
        /// Shared scratch list filled by Calculate; every caller clears it before and after use.
        /// </summary>
        private static readonly List<Output> Outputs = new List<Output>(8);

        // The reason nothing is given back, set by Calculate so the action log can show it.
        private static string _why;

        #endregion

        /// <summary>
        /// The panel title and the tooltip's first line switch wording with ReturnsNow.
        /// </summary>
        private static string Title()
        {
            return Translation.T(ReturnsNow() ? "rcu_tooltip_title" : "rcu_delete_title");
        }

        // Whether the dragged stack would give anything back; true when nothing is dragged.
        private static bool ReturnsNow()
        {
            // With a percent of 0 nothing is ever returned. With no drag it reports true, so the
            // resting title is the recycle wording.
            if (Cfg.RecyclePercent.Value <= 0)
                return false;
            InventoryGui gui = InventoryGui.instance;
            ItemDrop.ItemData item = gui != null && DragItem != null ? DragItem(gui) : null;
            if (item == null || DragGo == null || DragGo(gui) == null)
                return true;
            // An unreadable, zero or too large drag amount falls back to the full stack.
            int amount = DragAmount != null ? DragAmount(gui) : item.m_stack;
            if (amount <= 0 || amount > item.m_stack)
                amount = item.m_stack;
            // WouldReturn runs again only when the item, amount, config version or stack size
            // changes, not on every repaint.
            if (item != _previewItem || amount != _previewAmount || _previewVersion != Cfg.Version || _previewStack != item.m_stack)
            {
                _previewItem = item;
                _previewAmount = amount;
                _previewVersion = Cfg.Version;
                _previewStack = item.m_stack;
                _previewReturns = WouldReturn(item, amount);
            }
            return _previewReturns;
        }

        /// <summary>
        /// Runs Calculate on the shared list only to see whether any amount is positive. Quest
        /// items never return anything, and an exception counts as nothing returned.
        /// </summary>
        internal static bool WouldReturn(ItemDrop.ItemData item, int amount)
        {
            if (item == null || item.m_shared == null || item.m_shared.m_questItem)
                return false;
            Outputs.Clear();
            try
            {
                Calculate(item, amount);
            }
            catch
            {
                Outputs.Clear();
            }
            bool any = false;
            for (int i = 0; i < Outputs.Count && !any; i++)
                any = Outputs[i].Amount > 0;
            Outputs.Clear();
            return any;
        }

        /// <summary>
        /// Skill type is checked first, so pickaxes and fishing rods count as tools whatever their
        /// item type. A missing item or shared data, and any type not listed, counts as materials.
        /// </summary>
        internal static int CategoryOf(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData s = item != null ? item.m_shared : null;
            if (s == null)
                return CatMaterials;
            if (s.m_skillType == Skills.SkillType.Pickaxes || s.m_skillType == Skills.SkillType.Fishing)
                return CatTools;
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                    return CatWeapons;
                case ItemDrop.ItemData.ItemType.Shield:
                    return CatShields;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Hands:
                    return CatArmor;
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return CatAccessories;
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return CatTools;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return CatAmmo;
                case ItemDrop.ItemData.ItemType.Consumable:
                    return CatFood;
                default:
                    return CatMaterials;
            }
        }

        /// <summary>
        /// A missing setting allows the category; otherwise its switch decides. A switched-off
        /// category still lets the item be deleted, as Calculate only records why nothing is
        /// returned.
        /// </summary>
        internal static bool CategoryAllowed(ItemDrop.ItemData item)
        {
            BoolSetting setting;
            switch (CategoryOf(item))
            {
                case CatWeapons: setting = Cfg.RecycleWeapons; break;
                case CatShields: setting = Cfg.RecycleShields; break;
                case CatArmor: setting = Cfg.RecycleArmor; break;
                case CatAccessories: setting = Cfg.RecycleAccessories; break;
                case CatTools: setting = Cfg.RecycleTools; break;
                case CatAmmo: setting = Cfg.RecycleAmmo; break;
                case CatFood: setting = Cfg.RecycleFood; break;
                default: setting = Cfg.RecycleMaterials; break;
            }
            return setting == null || setting.Value;
        }

        private static void DrawTooltip(Vector2 mouse)
        {
            // Style and text are cached; only the size and position are worked out on each call.
            float f = QolUi.Scale;
            if (_tipStyle == null || Mathf.Abs(_tipScale - f) > 0.01f)
            {
                _tipScale = f;
                _tipStyle = new GUIStyle(QolUi.Desc);
                _tipStyle.wordWrap = true;
            }
            int percent = Mathf.Clamp(Cfg.RecyclePercent.Value, 0, 100);
            bool returns = ReturnsNow();
            if (_tipText == null || returns != _tipReturns || _tipCfg != Cfg.Version || _tipLang != Translation.Version)
            {
                _tipReturns = returns;
                _tipCfg = Cfg.Version;
                _tipLang = Translation.Version;
                // Three lines: the title, the key hint and a third line that reads the delete text
                // when the percent is 0, the percent and maximum level (at least 1) when something
                // comes back, and the blocked text otherwise.
                _tipText = Title() + "\n" +
                    Translation.T("rcu_tooltip", Cfg.RecycleKey.Value.ToString()) + "\n" +
                    (percent <= 0 ? Translation.T("rcu_tooltip_delete")
                    : returns ? Translation.T("rcu_tooltip_percent", percent, Mathf.Max(1, Cfg.RecycleMaxLevel.Value))
                    : Translation.T("rcu_tooltip_blocked"));
            }
            string txt = _tipText;
            // The box is 300 scaled px wide with 8 px padding, and its height is measured for the
            // wrapped text.
            float w = 300f * f;
            float pad = 8f * f;
            float h = QolUi.Height(_tipStyle, txt, w - 2f * pad) + 2f * pad;
            float x = mouse.x + 18f * f;
            float y = mouse.y + 18f * f;
            // Placed 18 scaled px below-right of the pointer; it flips left when it would pass the
            // right edge, is pushed up at the bottom edge, and never starts off the top-left.
            if (x + w > Screen.width)
                x = mouse.x - w - 8f * f;
            if (y + h > Screen.height)
                y = Screen.height - h;
            Rect r = new Rect(Mathf.Max(0f, x), Mathf.Max(0f, y), w, h);
            QolUi.Tip(r);
            QolUi.Label(new Rect(r.x + pad, r.y + pad, r.width - 2f * pad, r.height - 2f * pad), txt, _tipStyle);
        }

        private static Texture2D _tex;

        /// <summary>
        /// Builds the 128×128 bin icon once and keeps it in _tex; HideAndDontSave keeps it out of
        /// scene saving and unloading. Each pixel averages 4×4 samples of TrashPart's 64-unit shape
        /// for smooth edges.
        /// </summary>
        private static Texture2D TrashTexture()
        {
            if (_tex != null)
                return _tex;
            const int n = 128;
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color32[] pixels = new Color32[n * n];
            for (int row = 0; row < n; row++)
            {
                for (int col = 0; col < n; col++)
                {
                    float shade = 0f;
                    float cover = 0f;
                    for (int sy = 0; sy < 4; sy++)
                    {
                        for (int sx = 0; sx < 4; sx++)
                        {
                            // Sample positions map texture pixels to shape units at 0.5 per pixel,
                            // each sample at the centre of its quarter-pixel.
                            float x = (col + (sx + 0.5f) / 4f) * 0.5f;
                            float y = (row + (sy + 0.5f) / 4f) * 0.5f;
                            int part = TrashPart(x, y);
                            float value, alpha;
                            if (part == 1)
                            {
                                // Fills shade from 1 at the top of the handle (y 5) to 0.6 at the
                                // bottom (y 59), so the bin darkens downward.
                                value = Mathf.Lerp(1f, 0.6f, Mathf.Clamp01((y - 5f) / 54f));
                                // The left side is a little lighter.
                                if (x < 24f)
                                    value = Mathf.Min(1f, value + 0.08f);
                                alpha = 1f;
                            }
                            else if (part == 2)
                            {
                                // Ribs are a fixed dark grey.
                                value = 0.28f;
                                alpha = 1f;
                            }
                            else if (TrashPart(x - 1.7f, y) > 0 || TrashPart(x + 1.7f, y) > 0
                                || TrashPart(x, y - 1.7f) > 0 || TrashPart(x, y + 1.7f) > 0
                                || TrashPart(x - 1.19f, y - 1.19f) > 0 || TrashPart(x + 1.19f, y - 1.19f) > 0
                                || TrashPart(x - 1.19f, y + 1.19f) > 0 || TrashPart(x + 1.19f, y + 1.19f) > 0)
                            {
                                // Outline in one darker colour, so the bin shows up on most backgrounds.
                                value = 0.1f;
                                // Outline samples lie within 1.7 units of the shape, tested in
                                // eight directions (about 1.19 on each axis for the diagonals).
                                alpha = 0.85f;
                            }
                            else
                            {
                                continue;
                            }
                            shade += value * alpha;
                            cover += alpha;
                        }
                    }
                    // Sixteen samples per pixel. Grey is the alpha-weighted mean of the covering
                    // samples and alpha the covered share: 8 solid samples and 8 empty ones give
                    // alpha 128.
                    float coverage = 16f;
                    byte v = (byte)Mathf.RoundToInt(Mathf.Clamp01(cover > 0f ? shade / cover : 1f) * 255f);
                    // Texture rows start at the bottom, while shape y grows downward, so rows are
                    // written flipped.
                    pixels[(n - 1 - row) * n + col] = new Color32(v, v, v, (byte)Mathf.RoundToInt(Mathf.Clamp01(cover / coverage) * 255f));
                }
            }
            tex.SetPixels32(pixels);
            // Uploaded without mipmaps and left readable.
            tex.Apply(false, false);
            _tex = tex;
            return tex;
        }

        // A dustbin drawn from rounded shapes: lid with handle and a tapering body with
        // ribs, on a transparent background. Coordinates are in a 64x64 space, 1 unit is 2 px.
        private static int TrashPart(float x, float y)
        {
            // Handle: a small staple sticking up from the middle of the lid.
            if (y >= 5f && y < 11.5f && x >= 24f && x < 40f)
            {
                // Returns 0 for empty, 1 for filled and 2 for a rib, in a space where y grows
                // downward. The handle is a top bar (y below 8) and two legs (x below 27.5 or from
                // 36.5 on) inside one rounded rectangle; the hole between the legs falls through
                // and returns 0.
                if (y < 8f || x < 27.5f || x >= 36.5f)
                    return Rounded(x, y, 24f, 5f, 40f, 11.5f, 2f) ? 1 : 0;
            }
            // Lid.
            if (y >= 11f && y < 17.5f && x >= 9f && x < 55f)
                return Rounded(x, y, 9f, 11f, 55f, 17.5f, 2.5f) ? 1 : 0;
            // Body: narrower at the bottom, rounded bottom.
            if (y >= 20f && y < 59f)
            {
                // The half width narrows from 18.5 at the top of the body (y 20) to 14.5 at its
                // bottom (y 59), around centre x 32.
                float half = Mathf.Lerp(18.5f, 14.5f, (y - 20f) / 39f);
                float dx = x - 32f;
                if (Mathf.Abs(dx) > half)
                    return 0;
                // Below y 56 the outer 3 units become corners of radius 3.
                if (y > 56f)
                {
                    float cx = Mathf.Abs(dx) - (half - 3f);
                    float cy = y - 56f;
                    if (cx > 0f && cx * cx + cy * cy > 9f)
                        return 0;
                }
                // Vertical ribs, away from the edges.
                if (y >= 25f && y < 54f)
                {
                    float a = Mathf.Abs(dx);
                    // Three ribs: one in the centre (|dx| below 1.6) and one on each side between
                    // 7.2 and 10.4 units out.
                    if (a < 1.6f || (a > 7.2f && a < 10.4f))
                        return 2;
                }
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Point-in-rounded-rectangle test: the point is clamped into the rectangle shrunk by r and
        /// counts as inside when within r of that clamped point.
        /// </summary>
        private static bool Rounded(float x, float y, float x0, float y0, float x1, float y1, float r)
        {
            float cx = Mathf.Clamp(x, x0 + r, x1 - r);
            float cy = Mathf.Clamp(y, y0 + r, y1 - r);
            float dx = x - cx, dy = y - cy;
            return dx * dx + dy * dy <= r * r;
        }

        private static ItemDrop.ItemData HoveredPlayerItem(InventoryGui gui, Inventory inv)
        {
            // Works only when the grid shows the given inventory and GameAccess can read its
            // elements.
            InventoryGrid grid = gui.m_playerGrid;
            if (grid == null || inv == null || GameAccess.GridElements == null)
                return null;
            if (grid.GetInventory() != inv)
                return null;
            List<InventoryElement> elements = GameAccess.GridElements(grid);
            if (elements == null)
                return null;
            Vector3 mouse = ZInput.pointerPosition;
            for (int i = 0; i < elements.Count; i++)
            {
                InventoryElement e = elements[i];
                if (e == null)
                    continue;
                RectTransform rt = e.GetElementRectTransform();
                if (rt == null)
                    continue;
                // The pointer is taken into each element's local space and tested against its
                // rectangle; the first match wins.
                Vector2 local = rt.InverseTransformPoint(mouse);
                if (!rt.rect.Contains(local))
                    continue;
                // An empty cell under the pointer gives null.
                Vector2i pos = e.Position;
                return inv.GetItemAt(pos.x, pos.y);
            }
            return null;
        }

        /// <summary>
        /// Both the dragged item and the drag GameObject must be present; a missing accessor means
        /// no drag.
        /// </summary>
        internal static bool IsDragging(InventoryGui gui)
        {
            if (gui == null || DragItem == null || DragGo == null)
                return false;
            return DragItem(gui) != null && DragGo(gui) != null;
        }

        /// <summary>
        /// Returns the raw drag state without checking the amount; amount is 0 when the accessor is
        /// missing.
        /// </summary>
        internal static bool DragState(InventoryGui gui, out ItemDrop.ItemData item, out Inventory inv, out int amount)
        {
            item = null;
            inv = null;
            amount = 0;
            if (!IsDragging(gui))
                return false;
            item = DragItem(gui);
            inv = DragInventory != null ? DragInventory(gui) : null;
            amount = DragAmount != null ? DragAmount(gui) : 0;
            return item != null;
        }

        /// <summary>
        /// The amount is raised to at least 1 before starting a drag.
        /// </summary>
        internal static void SetDrag(InventoryGui gui, ItemDrop.ItemData item, Inventory inv, int amount)
        {
            if (SetupDragItem != null && gui != null)
                SetupDragItem(gui, item, inv, Mathf.Max(1, amount));
        }

        internal static void ClearDrag(InventoryGui gui)
        {
            if (SetupDragItem != null && gui != null)
                SetupDragItem(gui, null, null, 1);
        }

        /// <summary>
        /// Recycles the dragged amount, using the full stack when that amount is 0 or larger than
        /// the stack. The drag is ended and the crafting panel refreshed whether or not the recycle
        /// succeeded.
        /// </summary>
        internal static void RecycleDragged(InventoryGui gui)
        {
            ItemDrop.ItemData item = DragItem != null ? DragItem(gui) : null;
            Inventory inv = DragInventory != null ? DragInventory(gui) : null;
            int amount = DragAmount != null ? DragAmount(gui) : 0;
            if (item != null && inv != null)
            {
                if (amount <= 0 || amount > item.m_stack)
                    amount = item.m_stack;
                RecycleItem(inv, item, amount);
            }
            if (SetupDragItem != null)
                SetupDragItem(gui, null, null, 1);
            Refresh(gui);
        }

        private static void Refresh(InventoryGui gui)
        {
            try
            {
                if (UpdateCraftingPanel != null)
                    UpdateCraftingPanel(gui, false);
            }
            catch
            {
                // Refresh simply does not happen; the item was already removed.
            }
        }

        /// <summary>
        /// Removes amount of item from inv and gives the recipe return to the player's own
        /// inventory, dropping what does not fit. Checks run in order: protected slot (own
        /// inventory only), quest item, enchanted item, backpack with contents, each with its own
        /// message. The return is calculated before removal, and nothing is given unless the
        /// removal is confirmed. Returns true only when the item was removed.
        /// </summary>
        internal static bool RecycleItem(Inventory inv, ItemDrop.ItemData item, int amount)
        {
            Player player = Player.m_localPlayer;
            if (player == null || inv == null || item == null || item.m_shared == null)
                return false;
            // Count the current stack rather than trusting the requested amount.
            if (!inv.ContainsItem(item) || item.m_stack <= 0)
                return false;
            // A 0, negative or too large amount becomes the whole stack.
            if (amount <= 0 || amount > item.m_stack)
                amount = item.m_stack;

            Inventory own = player.GetInventory();
            // Only items from the player's own inventory are checked for protected slots and
            // unequipped; returns always go to the player's own inventory.
            bool fromOwn = inv == own;
            if (ActionLog.On)
                ActionLog.Add("recycle", "try " + ActionLog.Item(item) + " amount " + amount + " from " + (fromOwn ? "own inventory" : "another inventory") + " | percent " + Cfg.RecyclePercent.Value + " max level " + Cfg.RecycleMaxLevel.Value);
            // Items in protected slots are never taken - not by the key and not by a drag
            // onto the trash either, since both run through this method.
            if (fromOwn && ProtectedSlots.IsProtected(player, item.m_gridPos.x, item.m_gridPos.y))
            {
                if (ActionLog.On)
                    ActionLog.Add("recycle", "refused: protected slot");
                Say(player, Translation.T("rcu_protected"));
                return false;
            }

            if (item.m_shared.m_questItem)
            {
                if (ActionLog.On)
                    ActionLog.Add("recycle", "refused: quest item");
                Say(player, Translation.T("rcu_cant"));
                return false;
            }
            // Enchanted gear and backpacks with contents are never recycled.
            if (EpicLootCompat.HasMagic(item))
            {
                if (ActionLog.On)
                    ActionLog.Add("recycle", "refused: enchanted item");
                Say(player, Translation.T("rcu_enchanted"));
                return false;
            }
            if (BackpacksCompat.HasContents(item))
            {
                if (ActionLog.On)
                    ActionLog.Add("recycle", "refused: backpack with contents");
                Say(player, Translation.T("rcu_backpack"));
                return false;
            }

            string name = GameAccess.Localize(item.m_shared.m_name);
            // The cheated flag is read before removal and passed on, so returned ingredients carry
            // it too.
            bool cheated = item.m_cheated;
            Outputs.Clear();
            // Outputs stays filled from here until after giving; every exit below clears it.
            Calculate(item, amount);
            if (ActionLog.On)
            {
                StringBuilder sb = new StringBuilder(120);
                for (int i = 0; i < Outputs.Count; i++)
                {
                    if (i > 0)
                        sb.Append(", ");
                    sb.Append(Outputs[i].Amount).Append(' ').Append(Outputs[i].Prefab != null ? Outputs[i].Prefab.name : "?");
                }
                ActionLog.Add("recycle", "calculated: " + (Outputs.Count > 0 ? sb.ToString() : "nothing, the item will only be deleted (" + _why + ")"));
            }

            if (fromOwn)
            {
                // Equipped items are taken off before removal.
                player.RemoveEquipAction(item);
                // Both the equip check and the item's own flag are consulted before unequipping.
                if (player.IsItemEquiped(item) || item.m_equipped)
                    player.UnequipItem(item, false);
            }

            int before = item.m_stack;
            // Example: stack 20 and amount 5 call RemoveItem(item, 5) and expect 15 to remain;
            // amount 20 removes the item and expects it gone.
            bool wholeStack = amount >= before;
            bool removed = wholeStack ? inv.RemoveItem(item) : inv.RemoveItem(item, amount);
            bool stackOk = wholeStack ? !inv.ContainsItem(item) : item.m_stack == before - amount;
            // On any mismatch nothing is given; the failure message appears only when the remove
            // call itself reported false.
            if (!removed || !stackOk)
            {
                Outputs.Clear();
                if (ActionLog.On)
                    ActionLog.Add("recycle", "NOT removed: remove call " + removed + ", stack check " + stackOk + " | " + ActionLog.Item(item) + " | nothing given");
                if (!removed)
                    Say(player, Translation.T("rcu_failed"));
                return false;
            }
            // Only a stack that left entirely is cleared from the hidden hand slots.
            if (fromOwn && wholeStack)
                ClearHidden(player, item);

            StringBuilder gave = null;
            bool overflow = false;
            for (int i = 0; i < Outputs.Count; i++)
            {
                Output o = Outputs[i];
                // Amounts above int.MaxValue are capped; zero amounts are skipped.
                int count = (int)Math.Min(o.Amount, int.MaxValue);
                if (count <= 0)
                    continue;
                bool drop;
                Give(player, own, o.Prefab, count, cheated, out drop);
                overflow |= drop;
                if (gave == null)
                    gave = new StringBuilder();
                else
                    gave.Append(", ");
                gave.Append(count).Append(' ').Append(GameAccess.Localize(o.Prefab.m_itemData.m_shared.m_name));
            }
            Outputs.Clear();
            if (ActionLog.On)
                ActionLog.Add("recycle", "done: removed " + amount + " | gave " + (gave != null ? gave.ToString() : "nothing") + (overflow ? " | some dropped at the feet (inventory full)" : ""));

            // Without returns the message names what was deleted, prefixed with the count when it
            // is more than one.
            string msg = gave != null ? Translation.T("rcu_recycled", gave.ToString()) : Translation.T("rcu_deleted", amount > 1 ? amount + "x " + name : name);
            if (overflow)
                msg += "\n" + Translation.T("rcu_overflow");
            Say(player, msg);
            try
            {
                // The move effect plays at the interface's position; an exception here does not
                // undo the recycle, which has already happened.
                InventoryGui g = InventoryGui.instance;
                if (g != null && g.m_moveItemEffects != null)
                    g.m_moveItemEffects.Create(g.transform.position, Quaternion.identity, null, 1f);
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// When the recycled item is still held in a hidden hand slot, the reference is cleared and
        /// the visual equipment is rebuilt, so the model stops showing it. Exceptions are ignored.
        /// </summary>
        private static void ClearHidden(Player player, ItemDrop.ItemData item)
        {
            try
            {
                bool kept = false;
                if (HiddenLeft != null && HiddenLeft(player) == item) { HiddenLeft(player) = null; kept = true; }
                if (HiddenRight != null && HiddenRight(player) == item) { HiddenRight(player) = null; kept = true; }
                if (kept && SetupVisEquipment != null && VisEquip != null)
                    SetupVisEquipment(player, VisEquip(player), false);
            }
            catch { }
        }

        /// <summary>
        /// Returns the first enabled recipe whose product has the same shared name as item;
        /// disabled and incomplete recipes are skipped.
        /// </summary>
        private static Recipe FindRecipe(ItemDrop.ItemData item)
        {
            List<Recipe> all = ObjectDB.instance != null ? ObjectDB.instance.m_recipes : null;
            if (all == null)
                return null;
            string name = item.m_shared.m_name;
            for (int i = 0; i < all.Count; i++)
            {
                Recipe r = all[i];
                if (r == null || !r.m_enabled || r.m_item == null || r.m_item.m_itemData == null || r.m_item.m_itemData.m_shared == null)
                    continue;
                if (r.m_item.m_itemData.m_shared.m_name == name)
                    return r;
            }
            return null;
        }

        /// <summary>
        /// Uses the configured percent; YieldFor passes its own.
        /// </summary>
        private static void Calculate(ItemDrop.ItemData item, int amount)
        {
            Calculate(item, amount, Cfg.RecyclePercent.Value);
        }

        // What a stack would give back at a percentage, without removing anything.
        internal static bool YieldFor(ItemDrop.ItemData item, int percent, List<KeyValuePair<ItemDrop, long>> into)
        {
            // Calculates for the whole stack at the given percent and appends each positive amount
            // to into without clearing it. Returns false on a missing item, an empty stack, an
            // exception or no positive amount.
            if (item == null || item.m_shared == null || item.m_stack <= 0)
                return false;
            Outputs.Clear();
            try
            {
                Calculate(item, item.m_stack, percent);
            }
            catch
            {
                Outputs.Clear();
                return false;
            }
            bool any = false;
            for (int i = 0; i < Outputs.Count; i++)
            {
                Output o = Outputs[i];
                if (o.Amount <= 0 || o.Prefab == null)
                    continue;
                into.Add(new KeyValuePair<ItemDrop, long>(o.Prefab, o.Amount));
                any = true;
            }
            Outputs.Clear();
            return any;
        }

        private static void Calculate(ItemDrop.ItemData item, int amount, int percentSetting)
        {
            // _why is reset on each call and set at every point where nothing will be returned,
            // for the action log.
            _why = null;
            int percent = Mathf.Clamp(percentSetting, 0, 100);
            if (percent <= 0 || ObjectDB.instance == null)
            {
                _why = percent <= 0 ? "percent is 0" : "no item database";
                return;
            }
            if (!CategoryAllowed(item))
            {
                _why = "this kind of item is switched off (only deleted)";
                return;
            }
            Recipe recipe = FindRecipe(item);
            if (recipe == null || recipe.m_amount <= 0 || recipe.m_resources == null)
            {
                _why = recipe == null ? "no enabled recipe makes this item" : "recipe has no yield or no resources";
                return;
            }
            // Recipes that need only one of their ingredients give nothing back.
            if (recipe.m_requireOnlyOneIngredient)
            {
                _why = "recipe needs only one of its ingredients";
                return;
            }

            // The level counted is the lowest of the item's quality, the configured maximum level
            // and the item's maximum quality (both at least 1), and never below 1.
            int quality = Mathf.Min(item.m_quality, Mathf.Max(1, Cfg.RecycleMaxLevel.Value));
            quality = Mathf.Min(quality, Mathf.Max(1, item.m_shared.m_maxQuality));
            if (quality < 1)
                quality = 1;

            for (int i = 0; i < recipe.m_resources.Length; i++)
            {
                Piece.Requirement req = recipe.m_resources[i];
                if (req == null || req.m_resItem == null || req.m_resItem.m_itemData == null || req.m_resItem.m_itemData.m_shared == null)
                    continue;
                // The cost of every level up to the item's own is summed, counting a resource
                // only at levels whose station kind matches its upgrader flag.
                long sum = 0;
                // Example: 10 of a resource at level 1 and 5 at level 2 for a level 2 item give
                // 15, when both levels' station kinds match the resource's upgrader flag.
                for (int level = 1; level <= quality; level++)
                {
                    CraftingStation station = recipe.GetRequiredStation(level);
                    bool upgrader = station != null && station.m_upgrader;
                    if (req.m_upgraderResource != upgrader)
                        continue;
                    int needed = req.GetAmount(level);
                    if (needed > 0)
                        sum += needed;
                }
                if (sum <= 0)
                    continue;

                // give = sum × amount × percent ÷ (items per craft × 100), rounded down. Example:
                // 8 wood per 20 arrows, 50 arrows at 50% gives 8 × 50 × 50 ÷ 2000 = 10.
                long give = sum * amount * percent / (recipe.m_amount * 100L);
                if (give <= 0)
                    continue;
                // A resource listed more than once is merged into one output by prefab.
                bool merged = false;
                for (int j = 0; j < Outputs.Count; j++)
                {
                    if (Outputs[j].Prefab == req.m_resItem)
                    {
                        Output o = Outputs[j];
                        o.Amount += give;
                        Outputs[j] = o;
                        merged = true;
                        break;
                    }
                }
                if (!merged)
                    Outputs.Add(new Output { Prefab = req.m_resItem, Amount = give });
            }

            // Reaching here with an empty list means every requirement had no counted cost or
            // rounded to 0.
            if (Outputs.Count == 0)
                _why = "every amount rounds down to 0";
        }

        /// <summary>
        /// Adds count items built from prefab to the own inventory as far as they fit and drops the
        /// rest in front of the player in stacks no larger than the maximum stack size. dropped is
        /// true when anything was dropped. Example: 120 items, 30 fit, stack size 50 gives drops of
        /// 50 and 40.
        /// </summary>
        private static void Give(Player player, Inventory own, ItemDrop prefab, int count, bool cheated, out bool dropped)
        {
            dropped = false;
            // The template comes from the prefab and keeps the cheated flag.
            ItemDrop.ItemData template = ContainerTransfer.Template(prefab, cheated);

            int givenInside = 0;
            if (own != null)
            {
                // The count is limited to the free space reported for this template; AddExact
                // reports how many were actually added.
                int fits = Mathf.Min(count, ContainerRegistry.FreeSpaceFor(own, template));
                if (fits > 0)
                    givenInside = ContainerRegistry.AddExact(own, template, fits);
            }

            int overflow = count - givenInside;
            if (overflow <= 0)
                return;
            dropped = true;
            int cap = Mathf.Max(1, template.m_shared.m_maxStackSize);
            Transform pt = player.transform;
            // Drops appear 0.7 units in front of the player and 0.6 units up.
            Vector3 pos = pt.position + pt.forward * 0.7f + Vector3.up * 0.6f;
            while (overflow > 0)
            {
                int take = Mathf.Min(cap, overflow);
                ItemDrop dropGo = ItemDrop.DropItem(template, take, pos, pt.rotation);
                if (dropGo != null)
                    dropGo.OnPlayerDrop();
                overflow -= take;
            }
        }

        // Feedback in the middle of the screen.
        private static void Say(Player player, string text)
        {
            // Falls back to GameAccess.Center when the player message throws.
            try
            {
                player.Message(MessageHud.MessageType.Center, text);
            }
            catch
            {
                GameAccess.Center(text);
            }
        }
    }
}
