/*
 * Runs an extra-cell strip for the local player's own inventory. An item counts as being in cell
 * idx when it sits at SlotPos(idx), in rows starting at the grid height, and carries the tag idx.
 * Tick runs every frame. Every quarter second it calls Sync, which moves tagged items back into
 * their cells and returns items from switched-off cells to the grid, and then PassiveEffects.
 * OnGui handles drawing and input: a repaint calls Layout and then Draw, and later mouse presses
 * reuse the rectangles that Layout stored, for up to three frames. Clicks, Ctrl-clicks, drops,
 * grave returns and auto-slotting after an equip all move items by setting m_gridPos and the tag,
 * and then call Notify. Stash and Unstash must wrap the game's grid layout as a pair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    /// <summary>
    /// Extra Slots: a strip of cells beside the player's inventory window.
    /// <para>Nine equipment cells (helmet, chest, legs, cape, utility, trinket, Wisplight,
    /// Wishbone, ammo), plus optional rows of three quick cells, three food cells and
    /// three mead cells. Items in the strip live just below the ordinary grid and carry a
    /// custom-data tag with their cell index. Right click uses the item; the two passive
    /// cells (Wisplight, Wishbone) grant their status effect without being equipped.</para>
    /// <para>The cells are cloned from the live inventory grid's own cells and placed beside
    /// the window; when cloning fails they are drawn with IMGUI instead.</para>
    /// </summary>
    internal static class ExtraSlots
    {
        // ---- model ----------------------------------------------------------------

        /// <summary>Item custom-data key holding the extra-slot index.</summary>
        internal const string TagKey = "Cynotix.UQ.slot";

        /// <summary>
        /// Cell indexes run 0..8 for equipment, 9..11 for the quick cells, 12..14 for food and
        /// 15..17 for mead. This follows from FoodStart = 9 + 3 = 12, MeadStart = 12 + 3 = 15 and
        /// SlotMax = 15 + 3 = 18. Every per-cell array below is sized by SlotMax.
        /// </summary>
        internal const int EquipCount = 9;
        internal const int QuickMax = 3;
        internal const int FoodStart = EquipCount + QuickMax;
        internal const int FoodMax = 3;
        internal const int MeadStart = FoodStart + FoodMax;
        internal const int MeadMax = 3;
        internal const int SlotMax = MeadStart + MeadMax;

        /// <summary>
        /// The two passive cells must stay next to each other, because PassiveEffects visits
        /// WispSlot + pass for pass 0 and 1. PassiveAdded[0] and PassiveWarned[0] therefore belong
        /// to cell 6, and index 1 belongs to cell 7.
        /// </summary>
        internal const int WispSlot = 6;
        internal const int WishboneSlot = 7;
        internal const int AmmoSlot = 8;

        /// <summary>
        /// Indexed by cell index, with exactly EquipCount entries. Allows checks the item type only
        /// for cells 0..5 and 8. Cells 6 and 7 are matched by item name before this table is read.
        /// </summary>
        static readonly ItemDrop.ItemData.ItemType[] EquipTypes =
        {
            ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Shoulder,
            ItemDrop.ItemData.ItemType.Utility,
            ItemDrop.ItemData.ItemType.Trinket,
            ItemDrop.ItemData.ItemType.Utility,     // wisplight
            ItemDrop.ItemData.ItemType.Utility,     // wishbone
            ItemDrop.ItemData.ItemType.Ammo,
        };

        /// <summary>
        /// Translation keys for the nine equipment cells, read by SlotName for idx below
        /// EquipCount. Entry 3 is replaced by a different key when BackpacksCompat.Present is true.
        /// </summary>
        static readonly string[] SlotKeys =
        {
            "es_slot_helmet", "es_slot_chest", "es_slot_legs", "es_slot_cape", "es_slot_utility", "es_slot_trinket", "es_slot_wisp", "es_slot_wishbone", "es_slot_ammo",
        };

        /// <summary>
        /// Plugin GUIDs that DetectConflict looks up in the loaded plugin table. IsKnownSlotMod
        /// compares against the same list while ignoring case.
        /// </summary>
        static readonly string[] KnownConflicts =
        {
            "Azumatt.AzuExtendedPlayerInventory",
            "shudnal.ExtraSlots",
            "randyknapp.mods.equipmentandquickslots",
            "randyknapp.mods.extendeditemdataframework",
        };

        /// <summary>
        /// Built once when the type initialises. It is null when Inventory has no Changed(bool,
        /// bool) method, and Notify then falls back to m_onChanged.
        /// </summary>
        static readonly Action<Inventory, bool, bool> ChangedFn = MakeChanged();
        /// <summary>
        /// Scratch list reused by Sync. It is cleared before and after each pass, so it holds no
        /// items between passes.
        /// </summary>
        static readonly List<ItemDrop.ItemData> Work = new List<ItemDrop.ItemData>(16);
        /// <summary>
        /// 0 means not checked yet, 1 means no other slot plugin was found, and 2 means one was
        /// found and a warning was logged. Tick sets it once.
        /// </summary>
        static int _conflict;
        /// <summary>
        /// Grid height seen by the previous Sync, or -1 to make the next pass count as the first
        /// one. AfterRespawn resets it.
        /// </summary>
        static int _lastHeight = -1;
        /// <summary>
        /// Time at which ConfigSettled began waiting for the server's config, or -1 when no wait is
        /// running. Tick resets it while there is no local player.
        /// </summary>
        static float _waitSince = -1f;
        // -- passive cells: Wisplight and Wishbone ---------------------------------------
        static readonly int[] PassiveAdded = new int[2]; // status hash currently granted, per passive slot
        // items already in a passive cell when this life began
        static readonly HashSet<ItemDrop.ItemData> PassiveAtLoad = new HashSet<ItemDrop.ItemData>();
        /// <summary>
        /// Cleared with PassiveAtLoad whenever PassiveEffects sees a different player object.
        /// </summary>
        static readonly ItemDrop.ItemData[] PassiveWarned = new ItemDrop.ItemData[2]; // one warning per item
        /// <summary>
        /// The player the last Sync ran for. A different player object, or null after AfterRespawn,
        /// makes the next Sync a first pass.
        /// </summary>
        static Player _syncedFor;
        /// <summary>
        /// The player and start time of the twenty-second window in which passive-cell items are
        /// recorded in PassiveAtLoad.
        /// </summary>
        static Player _passiveFor;
        static float _passiveSince;
        /// <summary>
        /// Next unscaled times at which Sync and ExtraRows.Apply are due. A value of 0 means due at
        /// once.
        /// </summary>
        static float _syncAt;
        static float _rowsAt;

        // -- rendering ------------------------------------------------------------

        static Rect _panel;
        /// <summary>
        /// True only after a Layout that completed. PointerOver and SlotAt also require _panelFrame
        /// to be recent, so a strip that stops being laid out stops taking input within a few
        /// frames.
        /// </summary>
        static bool _panelValid;
        static GUIStyle _count;
        static GUIStyle _tip;

        static float _cellSize; // vanilla cell size, measured each layout

        const string WispName = "$item_demister";
        const string WishboneName = "$item_wishbone";

        const int GridCols = 3;
        const int GridRows = 6;

        static readonly List<int> Shown = new List<int>(SlotMax); // slot indexes currently drawn
        static readonly Rect[] Cells = new Rect[SlotMax]; // live rectangle of each slot
        /// <summary>
        /// Frame of the last completed Layout. It starts at -100 so that nothing counts as recent
        /// before the first layout.
        /// </summary>
        static int _panelFrame = -100;

        /// <summary>
        /// Scale the count and tooltip styles were built for. The start value of -1 forces the
        /// first build.
        /// </summary>
        static float _styleScale = -1f;
        /// <summary>
        /// Screen y of the top of each strip row, copied from the vanilla grid rows or computed by
        /// the fallback in Layout.
        /// </summary>
        static readonly float[] RowY = new float[GridRows];
        /// <summary>
        /// Indexed by position in Shown, not by cell index. Each entry is that cell's position in
        /// the three-column layout after food and mead have started fresh rows.
        /// </summary>
        static readonly int[] Pos = new int[SlotMax];

        /// <summary>
        /// Cloned cell objects per cell index, created lazily by DrawCells and destroyed by
        /// DestroyCells.
        /// </summary>
        static readonly GameObject[] CellGo = new GameObject[SlotMax];
        /// <summary>
        /// Flag that UiClone.Place updates by reference for each clone. It is reset to false
        /// whenever a clone is created or destroyed.
        /// </summary>
        static readonly bool[] CellNorm = new bool[SlotMax];
        // whether a cell's label has been set up (0 none, 1 wide label)
        static readonly int[] CellLabelSet = new int[SlotMax];
        /// <summary>
        /// The stack, stack size, quality, durability fraction and name last written into each
        /// clone. Labels are rewritten only when one of these changes, and ForgetCell sets them to
        /// -1 or null to force a rewrite.
        /// </summary>
        static readonly int[] CellStack = new int[SlotMax];
        static readonly int[] CellStackMax = new int[SlotMax];
        static readonly int[] CellQuality = new int[SlotMax];
        static readonly float[] CellBar = new float[SlotMax];
        static readonly string[] CellName = new string[SlotMax];
        /// <summary>
        /// Config and language versions that CellName was filled for. A change to either empties
        /// CellName in DrawCells.
        /// </summary>
        static int _cellNameVersion = -1;
        static int _cellNameLang = -1;
        /// <summary>
        /// Child transforms of each clone, one per ItemParts name and in the same order. They are
        /// looked up again whenever CellPartOf no longer matches the clone.
        /// </summary>
        static readonly Transform[][] CellPartT = new Transform[SlotMax][];
        static readonly GameObject[] CellPartOf = new GameObject[SlotMax]; // clone the cached part Transforms belong to

        /// <summary>
        /// Private members found by reflection, so each can be null. Every use below checks for
        /// null before reading.
        /// </summary>
        internal static readonly FieldInfo GridPrefab = AccessTools.Field(typeof(InventoryGrid), "m_elementPrefab");
        static readonly FieldInfo GridElements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
        /// <summary>
        /// When GuiBar or its SetValue(float) method cannot be found, clones keep their durability
        /// bars disabled and the bar value is never set.
        /// </summary>
        static readonly Type GuiBarType = AccessTools.TypeByName("GuiBar");
        static readonly MethodInfo GuiBarSet = GuiBarType != null
            ? AccessTools.Method(GuiBarType, "SetValue", new[] { typeof(float) })
            : null;
        /// <summary>
        /// Child object names of a grid cell. DrawCells shows or hides each of them, and names that
        /// its switch does not handle (queued, noteleport, foodicon) are always hidden.
        /// </summary>
        internal static readonly string[] ItemParts =
            { "icon", "amount", "quality", "durability", "equiped", "queued", "selected", "noteleport", "foodicon", "binding" };
        /// <summary>
        /// Scratch maps for RestingCell: a packed color key mapped to the number of cells with that
        /// color, and to the first cell seen with it.
        /// </summary>
        static readonly Dictionary<int, int> ColorVotes = new Dictionary<int, int>(8);
        static readonly Dictionary<int, Transform> ColorCell = new Dictionary<int, Transform>(8);

        /// <summary>
        /// Label style for the IMGUI fallback. It is rebuilt when the measured cell size moves by
        /// more than half a pixel.
        /// </summary>
        static GUIStyle _nameS;
        static float _styleCell = -1f;

        /// <summary>
        /// Labels for the IMGUI fallback, cleared by CheckDrawnTexts when the config or language
        /// version changes.
        /// </summary>
        static readonly string[] DrawnName = new string[SlotMax];
        static int _drawnVersion = -1;
        static int _drawnLang = -1;

        /// <summary>
        /// The empty-cell tooltip is cached for one cell at a time. Hovering a different empty cell
        /// rebuilds it.
        /// </summary>
        static string _emptyTip;
        static int _emptyTipIdx = -1;

        /// <summary>
        /// The last item tooltip, with the item it was built for and the time it stops being
        /// reused.
        /// </summary>
        static ItemDrop.ItemData _tipItem;
        static string _tipText;
        static float _tipUntil;


        // ---- slot model -----------------------------------------------------------

        internal static bool Passive(int idx) => idx == WispSlot || idx == WishboneSlot;

        /// <summary>
        /// Builds an open-instance delegate whose first argument is the inventory, so Notify calls
        /// Changed without reflection each time. Any lookup or binding failure gives null.
        /// </summary>
        static Action<Inventory, bool, bool> MakeChanged()
        {
            try
            {
                var m = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });
                return m != null
                    ? AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(m, null, true)
                    : null;
            }
            catch { return null; }
        }

        /// <summary>True when the plugin guid belongs to another known inventory-slot mod.</summary>
        internal static bool IsKnownSlotMod(string guid)
        {
            // A null or empty GUID is never a conflict, and the comparison ignores case.
            if (string.IsNullOrEmpty(guid)) return false;
            for (int i = 0; i < KnownConflicts.Length; i++)
                if (string.Equals(KnownConflicts[i], guid, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Stops at the first match and warns for that one only. An exception while reading the
        /// plugin table counts as no conflict.
        /// </summary>
        static bool DetectConflict()
        {
            try
            {
                for (int i = 0; i < KnownConflicts.Length; i++)
                {
                    if (Chainloader.PluginInfos.ContainsKey(KnownConflicts[i]))
                    {
                        Plugin.Warn("Another inventory-slot mod is installed (" + KnownConflicts[i] +
                            "): both may conflict. See the Conflicts page; the admin decides which one to keep.");
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        // ---- settings -------------------------------------------------------------

        internal static bool Enabled => Cfg.ExtraSlotsEnabled != null && Cfg.ExtraSlotsEnabled.Value;

        /// <summary>
        /// Each optional row is all or nothing: three cells or none. A config entry that has not
        /// been bound counts as switched off.
        /// </summary>
        internal static int QuickCount => Cfg.ExtraSlotsQuick != null && Cfg.ExtraSlotsQuick.Value ? QuickMax : 0;
        internal static int FoodCount => Cfg.ExtraSlotsFood != null && Cfg.ExtraSlotsFood.Value ? FoodMax : 0;
        internal static int MeadCount => Cfg.ExtraSlotsMead != null && Cfg.ExtraSlotsMead.Value ? MeadMax : 0;
        /// <summary>
        /// Depends only on the index range 9..11. Whether the quick row is switched on is checked
        /// by SlotActive.
        /// </summary>
        internal static bool IsQuick(int idx) => idx >= EquipCount && idx < FoodStart;

        // -- consumables: food cells and mead cells --------------------------------
        internal static bool IsFood(ItemDrop.ItemData item)
        {
            // A consumable counts as food if any of health, stamina or eitr is above zero, so a
            // dish that also has a status effect is still food.
            if (item == null || item.m_shared == null) return false;
            var s = item.m_shared;
            return s.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                   (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f);
        }

        /// <summary>
        /// A consumable with a consume effect counts as mead only when it is not food, which keeps
        /// the food and mead cells disjoint.
        /// </summary>
        internal static bool IsMead(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            var s = item.m_shared;
            return s.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                   s.m_consumeStatusEffect != null && !IsFood(item);
        }

        /// <summary>Whether the slot is switched on in the settings.</summary>
        internal static bool SlotActive(int idx)
        {
            // Out-of-range indexes and a disabled feature turn every cell off.
            if (idx < 0 || idx >= SlotMax) return false;
            if (!Enabled) return false;
            switch (idx)
            {
                case 0: case 1: case 2: case 3: return Cfg.ExtraSlotsArmor.Value;
                case 4: case 5: return Cfg.ExtraSlotsUtility.Value;
                case WispSlot: return Cfg.ExtraSlotsWisplight.Value;
                case WishboneSlot: return Cfg.ExtraSlotsWishbone.Value;
                case AmmoSlot: return Cfg.ExtraSlotsAmmo.Value;
            }
            // Indexes past the equipment cells are measured from the start of their group. For
            // example, idx 10 gives 10 - 9 = 1, which is active only while QuickCount is 3, and
            // idx 16 gives 16 - 15 = 1 against MeadCount.
            if (idx < FoodStart) return idx - EquipCount < QuickCount;
            if (idx < MeadStart) return idx - FoodStart < FoodCount;
            return idx - MeadStart < MeadCount;
        }

        /// <summary>Whether the item may sit in the slot.</summary>
        internal static bool Allows(int idx, ItemDrop.ItemData item)
        {
            // Does not check SlotActive, so callers test both. Passive cells match by shared item
            // name, the other equipment cells by item type, mead cells by IsMead and food cells by
            // IsFood.
            if (item == null || item.m_shared == null) return false;
            if (idx < 0 || idx >= SlotMax) return false;
            if (idx == WispSlot) return item.m_shared.m_name == WispName;
            if (idx == WishboneSlot) return item.m_shared.m_name == WishboneName;
            if (idx < EquipCount) return item.m_shared.m_itemType == EquipTypes[idx];
            if (idx >= MeadStart) return IsMead(item);
            // Only cells 9..14 reach this point. Quick cells (below 12) accept any item, while
            // food cells need IsFood.
            return idx < FoodStart || IsFood(item);
        }

        // ---- inventory access -----------------------------------------------------

        static Inventory OwnInventory()
        {
            Player p = Player.m_localPlayer;
            return p != null ? p.GetInventory() : null;
        }

        /// <summary>
        /// Reference comparison with the local player's inventory, so a container or grave never
        /// counts as own.
        /// </summary>
        static bool IsOwn(Inventory inv) => inv != null && inv == OwnInventory();

        /// <summary>
        /// Returns -1 when there is no custom data, no tag, an unparsable value, or a value outside
        /// 0..17. The number is parsed with the invariant culture, matching the way SetTag writes
        /// it.
        /// </summary>
        internal static int TagOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_customData == null || item.m_customData.Count == 0) return -1;
            string v;
            if (!item.m_customData.TryGetValue(TagKey, out v)) return -1;
            int i;
            if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) && i >= 0 && i < SlotMax)
                return i;
            return -1;
        }

        /// <summary>
        /// Creates the dictionary when it is missing and overwrites any earlier tag.
        /// </summary>
        static void SetTag(ItemDrop.ItemData item, int idx)
        {
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[TagKey] = idx.ToString(CultureInfo.InvariantCulture);
        }

        static void ClearTag(ItemDrop.ItemData item)
        {
            if (item != null && item.m_customData != null) item.m_customData.Remove(TagKey);
        }

        /// <summary>Inside the ordinary grid?</summary>
        static bool InGrid(Inventory inv, Vector2i p)
        {
            // The grid is the rectangle width by height starting at 0, and the strip's storage
            // rows lie at y >= height.
            return p.x >= 0 && p.y >= 0 && p.x < inv.GetWidth() && p.y < inv.GetHeight();
        }

        /// <summary>
        /// Storage position of a cell: rows below the grid, wrapped at the inventory width. With
        /// width 8 and height 4, idx 0 is at (0,4), idx 9 at (1,5) and idx 17 at (1,6). Max(1, ...)
        /// avoids a division by zero for width 0.
        /// </summary>
        static Vector2i SlotPos(Inventory inv, int idx)
        {
            int w = Mathf.Max(1, inv.GetWidth());
            return new Vector2i(idx % w, inv.GetHeight() + idx / w);
        }

        /// <summary>
        /// An item belongs to the strip only if it is tagged and lies outside the grid. A tagged
        /// item inside the grid is an ordinary grid item.
        /// </summary>
        internal static bool IsSlotItem(Inventory inv, ItemDrop.ItemData item)
        {
            if (inv == null || item == null) return false;
            if (item.m_customData == null || item.m_customData.Count == 0) return false; // the common case
            return TagOf(item) >= 0 && !InGrid(inv, item.m_gridPos);
        }

        /// <summary>
        /// An item at the storage position counts only if its tag matches the cell. Anything else
        /// there reads as an empty cell.
        /// </summary>
        static ItemDrop.ItemData ItemIn(Inventory inv, int idx)
        {
            Vector2i p = SlotPos(inv, idx);
            ItemDrop.ItemData it = inv.GetItemAt(p.x, p.y);
            return it != null && TagOf(it) == idx ? it : null;
        }

        /// <summary>The item in the Wisplight cell, when that cell is switched on.</summary>
        internal static ItemDrop.ItemData WispInSlot(Inventory inv)
        {
            // Any exception, for example from an unbound config entry, gives null.
            try { return inv != null && SlotActive(WispSlot) ? ItemIn(inv, WispSlot) : null; }
            catch { return null; }
        }

        /// <summary>
        /// Counts only for the player's own inventory; every other inventory gives 0.
        /// </summary>
        internal static int OutsideCount(Inventory inv)
        {
            if (!IsOwn(inv)) return 0;
            var all = inv.GetAllItems();
            int n = 0;
            for (int i = 0; i < all.Count; i++) if (IsSlotItem(inv, all[i])) n++;
            return n;
        }

        /// <summary>
        /// Called after every direct change to m_gridPos, tags or the item list, so that listeners
        /// refresh. Exceptions thrown by listeners are swallowed.
        /// </summary>
        static void Notify(Inventory inv)
        {
            // Uses Changed(bool,bool) where it exists, otherwise the plain m_onChanged callback.
            try
            {
                if (ChangedFn != null) ChangedFn(inv, false, false);
                else if (inv.m_onChanged != null) inv.m_onChanged();
            }
            catch { }
        }

        // ---- upkeep ---------------------------------------------------------------

        /// <summary>Called every frame from Plugin.Update.</summary>
        internal static void Tick()
        {
            // The plugin table is checked once, on the first tick. The result only decides whether
            // the warning is logged.
            if (_conflict == 0)
            {
                _conflict = DetectConflict() ? 2 : 1;
            }

            Player p = Player.m_localPlayer;
            // Without a player, the sync timer and the config wait are reset, so the next player
            // gets an immediate sync and a fresh twenty-second wait.
            if (p == null) { _syncAt = 0f; _waitSince = -1f; return; }

            float now = Time.unscaledTime;
            // Unscaled time is used so the quarter-second throttle keeps running while game time
            // is paused or scaled.
            if (now >= _syncAt)
            {
                _syncAt = now + 0.25f;
                Sync(p);
                PassiveEffects(p);
            }

            // Hotkey input is polled every frame, unlike the throttled upkeep.
            QuickSlotInput.Tick(p);
            // ExtraRows.Apply has its own quarter-second timer, and Sync also calls it.
            if (now >= _rowsAt)
            {
                _rowsAt = now + 0.25f;
                ExtraRows.Apply(p);
            }
        }

        /// <summary>Called after a respawn: forces a full placement check on the next sync.</summary>
        internal static void AfterRespawn(Player p)
        {
            // Respawns of other players are ignored.
            if (p == null || p != Player.m_localPlayer) return;
            _syncedFor = null;
            _lastHeight = -1;
        }

        // On a client of a server whose config sync has not answered yet, wait up to twenty seconds
        // before trusting the local settings.
        static bool ConfigSettled()
        {
            // The local settings are trusted at once with no network, on the server, or once the
            // server is known to run the mod. Otherwise the first call starts a timer and the
            // answer becomes true after more than twenty seconds.
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer() || ConfigSync.ServerHasMod) return true;
            if (_waitSince < 0f) _waitSince = Time.unscaledTime;
            return Time.unscaledTime - _waitSince > 20f;
        }

        /// <summary>
        /// Keeps every tagged item where it belongs and returns to the grid whatever
        /// sits in a switched-off cell. Nothing out of place means no notification.
        /// </summary>
        static void Sync(Player p)
        {
            Inventory inv = ((Humanoid)p).GetInventory();
            // Nothing is moved until the config is settled, so client-side settings cannot return
            // items from cells the server keeps enabled.
            if (inv == null || !ConfigSettled()) return;
            // The height is read after this call, so the comparison with the previous pass sees
            // the height that ExtraRows.Apply leaves.
            ExtraRows.Apply(p);
            bool first = _syncedFor != p;
            int height = inv.GetHeight();
            // was stays -1 on a first pass. If the height changes from 4 to 5, a tagged item at y
            // = 4 is now inside the grid and qualifies to go back to its cell.
            int was = first ? -1 : _lastHeight;
            _syncedFor = p;
            _lastHeight = height;
            var all = inv.GetAllItems();
            Work.Clear();
            // Tagged items are collected first because Repatriate takes items out of and adds them
            // to the list being scanned.
            for (int i = 0; i < all.Count; i++) if (TagOf(all[i]) >= 0) Work.Add(all[i]);
            if (Work.Count == 0) return;
            bool changed = false;

            for (int k = 0; k < Work.Count; k++)
            {
                var it = Work[k];
                if (!all.Contains(it)) continue; // moved away earlier in this pass
                int idx = TagOf(it);
                if (idx < 0) continue;
                if (InGrid(inv, it.m_gridPos))
                {
                    // A tagged item inside the grid: on the first pass or after the grid grew over it,
                    // put it back into its cell; while the window is closed, likewise.
                    if ((first || (was >= 0 && height != was && it.m_gridPos.y >= was)) &&
                        SlotActive(idx) && Allows(idx, it))
                    {
                        // The item goes back only if its storage cell is empty. Otherwise it falls
                        // through to the checks below.
                        Vector2i h = SlotPos(inv, idx);
                        if (inv.GetItemAt(h.x, h.y) == null) { it.m_gridPos = h; changed = true; continue; }
                    }
                    // While the window is visible, a tagged item found in the grid loses its tag
                    // and stays put. While the window is closed, it moves to its cell if the cell
                    // is free.
                    if (InventoryGui.instance == null || !InventoryGui.IsVisible())
                    {
                        if (SlotActive(idx) && Allows(idx, it))
                        {
                            Vector2i t = SlotPos(inv, idx); // only a cell still free
                            if (inv.GetItemAt(t.x, t.y) == null) { it.m_gridPos = t; changed = true; }
                            else { ClearTag(it); } // staying in the grid: keep it there, just not tagged
                        }
                        else ClearTag(it);
                    }
                    else ClearTag(it);
                    continue;
                }
                // An item parked in a switched-off cell is returned to the grid. If there is no
                // room it keeps its place and tag, and the next pass tries again.
                if (!SlotActive(idx))
                {
                    if (Repatriate(inv, it)) changed = true;
                    continue;
                }
                Vector2i pos = SlotPos(inv, idx);
                // A parked item whose storage position no longer matches its cell, for example
                // after the width changed, moves to the cell if that is free. Otherwise it goes to
                // the grid.
                if (it.m_gridPos.x != pos.x || it.m_gridPos.y != pos.y)
                {
                    if (inv.GetItemAt(pos.x, pos.y) == null) { it.m_gridPos = pos; changed = true; }
                    else if (Repatriate(inv, it)) changed = true; // cell occupied: back to the grid
                }
            }

            Work.Clear();
            // Listeners are told only when something moved, so quiet passes cost nothing.
            if (changed) Notify(inv);
        }

        // ---- passive effects: Wisplight and Wishbone -------------------------------------
        // The item in a passive cell is never equipped; its equip status effect is added
        // directly and removed again when the cell empties.

        static void PassiveEffects(Player p)
        {
            SEMan sm = p.GetSEMan();
            Inventory inv = p.GetInventory();
            // Each quarter-second pass decides, for both passive cells, which equip effect should
            // be active, and adds or removes it through the status-effect manager.
            if (sm == null || inv == null) return;

            // Items present in the first twenty seconds of a life are remembered, so the
            // progression lock does not refuse them.
            if (p != _passiveFor)
            {
                _passiveFor = p;
                _passiveSince = Time.unscaledTime;
                PassiveAtLoad.Clear();
                PassiveWarned[0] = PassiveWarned[1] = null;
            }
            // True during the first twenty seconds after PassiveEffects first saw this player
            // object.
            bool fresh = Time.unscaledTime - _passiveSince < 20f;

            for (int pass = 0; pass < 2; pass++)
            {
                int idx = WispSlot + pass;
                // A switched-off cell counts as empty, so its granted effect is dropped on this
                // pass.
                var item = SlotActive(idx) ? ItemIn(inv, idx) : null;

                // A passive cell never keeps its item equipped.
                if (item != null && item.m_equipped)
                {
                    try { p.UnequipItem(item, false); } catch { }
                }

                // Items seen during that window stay exempt from the progression lock for the rest
                // of this life, because PassiveAtLoad is cleared only when the player object
                // changes.
                if (item != null && fresh) PassiveAtLoad.Add(item);

                // Progression lock: a locked item grants nothing; the player is told once.
                int locked;
                // A locked item is treated as absent, so no effect is wanted and any effect
                // granted earlier is dropped below.
                if (item != null && !PassiveAtLoad.Contains(item) && ProgressLock.Locked(item, out locked))
                {
                    // Reference comparison, so the refusal message appears once per item object
                    // until a different locked item sits in that cell.
                    if (!ReferenceEquals(PassiveWarned[pass], item))
                    {
                        PassiveWarned[pass] = item;
                        ProgressLock.Refuse(locked);
                    }
                    item = null;
                }

                StatusEffect want = item != null ? item.m_shared.m_equipStatusEffect : null;
                // A hash of 0 means no effect is wanted for this cell.
                int wantHash = want != null ? want.NameHash() : 0;

                // A different (or no) effect is wanted now: drop the one granted before,
                // unless equipped gear gives it too.
                if (PassiveAdded[pass] != 0 && PassiveAdded[pass] != wantHash)
                {
                    // For example, when the Wisplight leaves its cell, wantHash becomes 0 and the
                    // recorded hash is removed, unless an equipped item gives the same effect. The
                    // record is cleared either way.
                    try { if (!GivenByEquipment(inv, PassiveAdded[pass])) sm.RemoveStatusEffect(PassiveAdded[pass], true); }
                    catch { }
                    PassiveAdded[pass] = 0;
                }

                // Dead players get nothing added, and the recorded hash is left unchanged.
                if (wantHash != 0 && !p.IsDead())
                {
                    try
                    {
                        // The effect is added only when missing, but the hash is recorded either
                        // way. A later removal therefore relies on GivenByEquipment to spare an
                        // effect that gear supplies.
                        if (!sm.HaveStatusEffect(wantHash)) sm.AddStatusEffect(want, false);
                        PassiveAdded[pass] = wantHash;
                    }
                    catch (Exception e) { Plugin.Warn("Slot effect failed: " + e.Message); }
                }
            }
        }

        /// <summary>Whether an equipped item already grants the status effect.</summary>
        static bool GivenByEquipment(Inventory inv, int hash)
        {
            // Compares name hashes of each equipped item's equip effect with the hash that was
            // granted.
            var worn = inv.GetEquippedItems();
            for (int i = 0; i < worn.Count; i++)
            {
                var e = worn[i].m_shared.m_equipStatusEffect;
                if (e != null && e.NameHash() == hash) return true;
            }
            return false;
        }

        /// <summary>Returns the item, whole, to the first free grid cell that fits it.
        /// When that fails the item stays where it was, with its tag.</summary>
        static bool Repatriate(Inventory inv, ItemDrop.ItemData it)
        {
            var all = inv.GetAllItems();
            int stack = it.m_stack;
            int indexInList = all.IndexOf(it);
            // A stack of zero or less, or an item not in the list, gives false with nothing
            // changed.
            if (stack <= 0 || indexInList < 0) return false;
            int tag = TagOf(it);
            Vector2i stash = it.m_gridPos; // the cell it was parked in, so a failed trip leaves no trace
            // The item leaves the list before CanAddItem, so its own parked entry is not counted.
            // On refusal it goes back in at the same index.
            all.RemoveAt(indexInList);
            if (!inv.CanAddItem(it, stack)) { all.Insert(indexInList, it); return false; }
            ClearTag(it);              // the tag would otherwise park it straight back into the cell it left
            bool done = false;
            try { done = inv.AddItem(it); }
            catch { }
            // If AddItem failed and the item is no longer listed, the stack count, storage
            // position and tag saved before the attempt are restored, and the item is appended
            // again.
            if (!done && !all.Contains(it)) { it.m_stack = stack; it.m_gridPos = stash; if (tag >= 0) SetTag(it, tag); all.Add(it); }
            return done;
        }

        // ---- quick cells ------------------------------------------------------

        internal static ItemDrop.ItemData QuickItem(Inventory inv, int q)
        {
            // Returns null for an index outside 0..QuickCount-1. When the quick row is off,
            // QuickCount is 0, so every index gives null.
            if (inv == null || q < 0 || q >= QuickCount) return null;
            if (!SlotActive(EquipCount + q)) return null;
            return ItemIn(inv, EquipCount + q);
        }

        internal static KeyCode QuickKey(int i)
        {
            // Every index other than 0 and 1 maps to the third key.
            switch (i)
            {
                case 0: return Cfg.ExtraSlotsKey1.Value;
                case 1: return Cfg.ExtraSlotsKey2.Value;
                default: return Cfg.ExtraSlotsKey3.Value;
            }
        }

        /// <summary>
        /// Takes the strip's items out of the item list for the moment in which the game
        /// lays out the inventory grid; Unstash puts them back.
        /// </summary>
        internal static List<ItemDrop.ItemData> Stash(Inventory inv)
        {
            // Returns null when the inventory is not the player's own or nothing is parked, and
            // callers pass that null straight to Unstash. The scan runs backwards so RemoveAt does
            // not skip the next item.
            if (!IsOwn(inv)) return null;
            var all = inv.GetAllItems();
            List<ItemDrop.ItemData> stash = null;
            // Items are removed from the live list itself. Everything that reads the list between
            // Stash and Unstash sees no strip items.
            for (int i = all.Count - 1; i >= 0; i--)
            {
                if (IsSlotItem(inv, all[i]))
                {
                    (stash ?? (stash = new List<ItemDrop.ItemData>(8))).Add(all[i]);
                    all.RemoveAt(i);
                }
            }
            return stash;
        }

        /// <summary>
        /// Items already back in the list are skipped, so calling this twice adds nothing twice.
        /// With relocate, an item returns to its storage cell only if that cell is still empty;
        /// otherwise it keeps its current position.
        /// </summary>
        internal static void Unstash(Inventory inv, List<ItemDrop.ItemData> stash, bool relocate)
        {
            if (inv == null || stash == null) return;
            var all = inv.GetAllItems();
            for (int i = 0; i < stash.Count; i++)
            {
                var it = stash[i];
                if (all.Contains(it)) continue;
                if (relocate)
                {
                    int idx = TagOf(it);
                    if (idx >= 0)
                    {
                        Vector2i p = SlotPos(inv, idx);
                        if (inv.GetItemAt(p.x, p.y) == null) it.m_gridPos = p;
                    }
                }
                all.Add(it);
            }
        }

        // ---- routing: tagged items coming back from another inventory -----------------

        /// <summary>Moves tagged items of another inventory (a grave) straight into their cells.</summary>
        internal static void RouteIncoming(Inventory own, Inventory origin)
        {
            // Only for items arriving in the player's own inventory from a different inventory,
            // and only while the feature is on.
            if (!Enabled || origin == null || !IsOwn(own) || own == origin) return;
            Player p = Player.m_localPlayer;
            var all = origin.GetAllItems();
            List<ItemDrop.ItemData> tagged = null;
            // Tagged items are collected first because successful moves remove them from the
            // origin list.
            for (int i = 0; i < all.Count; i++)
                if (TagOf(all[i]) >= 0) (tagged ?? (tagged = new List<ItemDrop.ItemData>(8))).Add(all[i]);
            if (tagged == null) return;
            bool changed = false;

            for (int k = 0; k < tagged.Count; k++)
            {
                var it = tagged[k];
                int idx = TagOf(it);
                Vector2i pos = SlotPos(own, idx);
                ItemDrop.ItemData occupant = own.GetItemAt(pos.x, pos.y);
                Vector2i free;
                // Taking a grave: the returning item wins its cell, the current occupant moves to the grid.
                if (occupant != null && GraveRestore.Taking && SlotActive(idx) && Allows(idx, it) &&
                    TagOf(occupant) == idx && FreeGridCell(own, origin, out free))
                {
                    // When a grave is being taken, the current occupant of the cell is moved to a
                    // grid cell that none of the grave's items claims, and loses its tag.
                    occupant.m_gridPos = free;
                    ClearTag(occupant);
                }
                // A returning item that cannot take its cell (switched off, not allowed, or
                // occupied) stays in the origin inventory without its tag.
                if (!SlotActive(idx) || !Allows(idx, it) || own.GetItemAt(pos.x, pos.y) != null)
                {
                    ClearTag(it);
                }
                else if (origin.RemoveItem(it))
                {
                    // The item is placed straight into its cell with its equipped flag cleared.
                    // Equipment cells other than the passive ones then equip it again.
                    it.m_gridPos = pos;
                    it.m_equipped = false;
                    own.GetAllItems().Add(it);
                    changed = true;
                    if (idx < EquipCount && !Passive(idx) && p != null)
                    {
                        try { p.EquipItem(it); } catch { }
                    }
                }
            }
            if (changed) Notify(own);
        }

        /// <summary>Grows a grave's height so tagged items below its grid still fit.</summary>
        internal static void FitGrave(Inventory grave)
        {
            // Trace: a grave of height 4 holding a tagged item at y = 6 is raised to height 7, so
            // that position is inside the grave's own bounds.
            if (grave == null) return;
            var all = grave.GetAllItems();
            int maxY = -1;
            for (int i = 0; i < all.Count; i++)
                if (TagOf(all[i]) >= 0 && all[i].m_gridPos.y > maxY) maxY = all[i].m_gridPos.y;
            if (maxY >= grave.GetHeight()) grave.SetHeight(maxY + 1);
        }

        // ---- drag & drop ----------------------------------------------------------

        /// <summary>Guards a drop of a whole stack from a strip cell onto an occupied grid cell: a fitting occupant swaps into the strip cell, anything else is refused.</summary>
        internal static bool GuardDrop(InventoryGrid grid, Inventory origin, ItemDrop.ItemData item, int amount, Vector2i pos, out bool result)
        {
            // Returning true leaves the drop to the caller's normal handling. Returning false
            // means the drop was decided here, and result holds the outcome.
            result = false;
            Inventory own = OwnInventory();
            if (own == null || origin != own || item == null) return true;
            int srcIdx = TagOf(item);
            // Only drags that start in one of the player's own strip cells are guarded.
            if (srcIdx < 0 || InGrid(own, item.m_gridPos)) return true;

            Inventory tin = grid != null ? grid.GetInventory() : null;
            if (tin == null) return true;
            ItemDrop.ItemData occupant = tin.GetItemAt(pos.x, pos.y);
            if (occupant == null || occupant == item) return true;

            // A drag counts as whole only when all of the stack is moved and the two items cannot
            // merge: different names, different quality on a multi-quality item, or an unstackable
            // occupant. Dragging 20 arrows onto 10 of the same arrows is therefore left to the
            // normal merge.
            bool dragwhole = (occupant.m_shared.m_name != item.m_shared.m_name ||
                              (item.m_shared.m_maxQuality > 1 && occupant.m_quality != item.m_quality) ||
                              occupant.m_shared.m_maxStackSize == 1) &&
                             amount == item.m_stack;
            if (!dragwhole) return true;

            // The swap happens only inside the player's own grid, and only when the occupant fits
            // the source cell. The occupant takes over the cell and its tag and is equipped there,
            // while the dragged item lands untagged on the grid cell.
            if (tin == own && InGrid(own, occupant.m_gridPos) && SlotActive(srcIdx) && Allows(srcIdx, occupant))
            {
                occupant.m_gridPos = item.m_gridPos;
                SetTag(occupant, srcIdx);
                ClearTag(item);
                item.m_gridPos = pos;
                Notify(own);
                EquipIf(Player.m_localPlayer, occupant, srcIdx);
                result = true;
                return false;
            }
            // Any other drop onto an occupied cell is refused with a message naming the source
            // cell.
            GameAccess.Center(Translation.T("es_wrong", SlotName(srcIdx)));
            result = false;
            return false;
        }

        internal static string SlotName(int idx)
        {
            // The cape cell gets its own label when BackpacksCompat.Present is true.
            if (idx == 3 && BackpacksCompat.Present) return Translation.T("es_slot_cape_backpack");
            if (idx < EquipCount) return Translation.T(SlotKeys[idx]);
            // Group cells are lettered from A: mead idx 15 is A and 16 is B. Quick cells are
            // numbered from 1, so idx 9 is 1.
            if (idx >= MeadStart) return Translation.T("es_slot_mead", (char)('A' + (idx - MeadStart)));
            if (idx >= FoodStart) return Translation.T("es_slot_food", (char)('A' + (idx - FoodStart)));
            return Translation.T("es_slot_quick", idx - EquipCount + 1);
        }

        /// <summary>Whether the mouse is over the strip drawn in the last frames.</summary>
        internal static bool PointerOver()
        {
            // Only rectangles from a layout at most two frames old count.
            if (!_panelValid || Time.frameCount - _panelFrame > 2 || !Enabled) return false;
            if (!ZInput.IsMouseActive()) return false;
            Vector3 mp = ZInput.pointerPosition;
            // Pointer coordinates have y measured from the bottom, while IMGUI measures from the
            // top. With a screen height of 1080, a pointer at y 1000 tests GUI y 80.
            return _panel.Contains(new Vector2(mp.x, Screen.height - mp.y));
        }

        // ---- layout and rendering -------------------------------------------------

        static bool PanelVisible(InventoryGui gui)
        {
            // Decides whether OnGui lays out the strip or hides all of it.
            if (Player.m_localPlayer == null || !InventoryGui.IsVisible()) return false;
            if (gui == null || gui.m_player == null) return false;
            if (!gui.m_player.gameObject.activeInHierarchy) return false;
            // Other panels drawn over the inventory cover the strip: step back entirely.
            if (gui.IsSkillsPanelOpen || gui.IsTextPanelOpen || gui.IsTrophisPanelOpen || gui.IsAchievementsPanelOpen) return false;
            if (Menu.IsVisible()) return false;
            return true;
        }

        static float _colorsAt;

        /// <summary>
        /// The most common color among the empty, visible cells of the player grid (ignoring the one
        /// under the mouse): a cell whose colors the clones copy.
        /// </summary>
        internal static Transform RestingCell(InventoryGui gui, Vector2 mouse)
        {
            // Empty, visible grid cells each vote for their shown color, and the first cell
            // holding the color with the most votes is returned. The result is null when no cell
            // qualifies.
            try
            {
                var cells = gui.m_playerGrid != null && GridElements != null
                    ? GridElements.GetValue(gui.m_playerGrid) as System.Collections.IList : null;
                if (cells == null) return null;
                ColorVotes.Clear();
                ColorCell.Clear();
                int key = 0, n = 0;
                for (int i = 0; i < cells.Count; i++)
                {
                    object el = cells[i];
                    Transform t = ElementTransform(el);
                    if (el == null || t == null || !t.gameObject.activeInHierarchy) continue;
                    // The field is looked up once, from the first element's type, and reused for
                    // every element after that.
                    if (_usedF == null) _usedF = AccessTools.Field(el.GetType(), "m_used");
                    if (_usedF != null && (bool)_usedF.GetValue(el)) continue; // occupied cell
                    Rect r;
                    // The cell under the mouse is skipped because hovering changes its color.
                    if (QolUi.ScreenRect(t, out r) && r.Contains(mouse)) continue;
                    Color c = UiClone.ShownColor(t);
                    // Each channel is rounded to 0..40, which fits in six bits, and the four
                    // channels are packed at bit offsets 0, 6, 12 and 18. Colors that differ by
                    // less than one fortieth can therefore share a key.
                    int k = Mathf.RoundToInt(c.r * 40) | Mathf.RoundToInt(c.g * 40) << 6
                          | Mathf.RoundToInt(c.b * 40) << 12 | Mathf.RoundToInt(c.a * 40) << 18;
                    int v;
                    ColorVotes.TryGetValue(k, out v);
                    ColorVotes[k] = ++v;
                    if (!ColorCell.ContainsKey(k)) ColorCell[k] = t;
                    // The strict comparison keeps the earliest color to reach a count when counts
                    // tie.
                    if (v > n) { n = v; key = k; }
                }
                Transform best;
                return n > 0 && ColorCell.TryGetValue(key, out best) ? best : null;
            }
            catch { return null; }
        }

        /// <summary>The newest active cell of the player grid.</summary>
        internal static Transform LiveCell(InventoryGui gui)
        {
            // Scans from the end and returns the last active element, or null if none is active or
            // anything throws.
            try
            {
                System.Collections.IList cells =
                    gui.m_playerGrid != null && GridElements != null
                        ? GridElements.GetValue(gui.m_playerGrid) as System.Collections.IList
                        : null;
                if (cells != null)
                    for (int i = cells.Count - 1; i >= 0; i--)
                    {
                        Transform t = ElementTransform(cells[i]);
                        if (t != null && t.gameObject.activeInHierarchy) return t;
                    }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Grid elements are Components or objects with an m_go field. The field lookup is cached
        /// for the most recently seen element type.
        /// </summary>
        static Transform ElementTransform(object element)
        {
            if (element == null) return null;
            var c = element as Component;
            if (c != null) return c.transform;
            var t = element.GetType();
            if (t != _goFieldOf) { _goFieldOf = t; _goField = AccessTools.Field(t, "m_go"); }
            var f = _goField;
            var go = f != null ? f.GetValue(element) as GameObject : null;
            return go != null ? go.transform : null;
        }

        /// <summary>Builds the cell clones once and updates them every repaint.</summary>
        static bool DrawCells(InventoryGui gui, Inventory inv, Vector2 mouse, ItemDrop.ItemData dragged)
        {
            // Returning false makes Draw fall back to plain IMGUI cells. _cellsFailed stays set
            // until DestroyCells runs for a new window.
            if (_cellsFailed || _bkgGo == null || !_bkgGo.activeSelf) return false;
            Transform proto = LiveCell(gui);
            // Before the grid has any active cell, the grid's element prefab serves as the
            // template.
            if (proto == null && GridPrefab != null && gui.m_playerGrid != null)
            {
                // No live cell yet: clone the grid's element prefab.
                var gp = GridPrefab.GetValue(gui.m_playerGrid) as GameObject;
                if (gp != null) proto = gp.transform;
            }
            if (proto == null) { _cellsFailed = true; return false; }
            try
            {
                // A change of config or language clears the cached clone names, so the binding
                // labels are rewritten.
                if (_cellNameVersion != Cfg.Version || _cellNameLang != Translation.Version)
                {
                    _cellNameVersion = Cfg.Version;
                    _cellNameLang = Translation.Version;
                    for (int i = 0; i < SlotMax; i++) CellName[i] = null;
                }
                for (int i = 0; i < SlotMax; i++)
                    if (!SlotActive(i) || !_panelValid) UiClone.Hide(CellGo[i]);
                // Colors of an empty grid cell, resampled once a second.
                Transform resting = null;
                // Colors are resampled at most once a second. On other frames resting stays null
                // and the clones keep their copied colors.
                if (Time.unscaledTime >= _colorsAt)
                {
                    _colorsAt = Time.unscaledTime + 1f;
                    resting = RestingCell(gui, mouse);
                }
                for (int s = 0; s < Shown.Count; s++)
                {
                    int idx = Shown[s];
                    GameObject go = CellGo[idx];
                    if (resting != null && go != null)
                        UiClone.CopyShownColors(resting, go, ItemParts);
                    if (go == null)
                    {
                        // A new clone is parented to the window's player panel. Its GuiBar
                        // components are enabled and its colors are copied from a resting cell,
                        // or, when there is none, it is darkened from the prefab. Its caches are
                        // then reset.
                        go = UiClone.Make(proto, gui.m_player, "UQ_Slot" + idx, true);
                        if (go == null) { _cellsFailed = true; return false; }
                        // Durability bars of a new clone are switched on.
                        if (GuiBarType != null)
                            foreach (Component cb in go.GetComponentsInChildren(GuiBarType, true))
                            { var bb = cb as Behaviour; if (bb != null) bb.enabled = true; }
                        // Colors of an empty grid cell, or a darkened prefab when there is none.
                        Transform now = RestingCell(gui, mouse);
                        if (now == null || !UiClone.CopyShownColors(now, go, ItemParts))
                        {
                            var gp = GridPrefab != null && gui.m_playerGrid != null ? GridPrefab.GetValue(gui.m_playerGrid) as GameObject : null;
                            UiClone.DarkenCell(proto, go, ItemParts, new Color(0f, 0f, 0f, 0.32f),
                                gp != null ? gp.transform : null);
                        }
                        CellGo[idx] = go;
                        CellNorm[idx] = false;
                        CellLabelSet[idx] = 0;
                        ForgetCell(idx);
                    }
                    // A failed placement gives false without setting _cellsFailed, so this repaint
                    // uses IMGUI and the next repaint tries the clones again.
                    if (!UiClone.Place(go, Cells[idx], ref CellNorm[idx])) return false;

                    var tr = go.transform;
                    ItemDrop.ItemData item = ItemIn(inv, idx);
                    var parts = CellPartT[idx];
                    // Child lookups are repeated only when the clone object has been replaced.
                    if (parts == null || CellPartOf[idx] != go)
                    {
                        parts = new Transform[ItemParts.Length];
                        for (int p = 0; p < ItemParts.Length; p++) parts[p] = tr.Find(ItemParts[p]);
                        CellPartT[idx] = parts;
                        CellPartOf[idx] = go;
                    }
                    for (int i = 0; i < ItemParts.Length; i++)
                    {
                        Transform t = parts[i];
                        if (t == null) continue;
                        bool on;
                        switch (ItemParts[i])
                        {
                            // Each part is shown only when it carries something: the amount for
                            // stackable items, quality for multi-quality items, the bar below full
                            // durability, and the selection on hover. The binding label is always
                            // on.
                            case "icon":
                                on = item != null;
                                break;
                            case "amount":
                                on = item != null && item.m_shared.m_maxStackSize > 1;
                                break;
                            case "quality":
                                on = item != null && item.m_shared.m_maxQuality > 1;
                                break;
                            case "durability":
                                on = item != null && item.m_shared.m_useDurability &&
                                     item.m_durability < item.GetMaxDurability();
                                break;
                            case "equiped":
                                on = item != null && item.m_equipped;
                                break;
                            case "selected":
                                on = Cells[idx].Contains(mouse);
                                break;
                            case "binding":
                                on = true; // carries the slot name
                                break;
                            default:
                                on = false;
                                break;
                        }
                        if (t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
                        if (!on) continue;
                        switch (ItemParts[i])
                        {
                            case "icon":
                                // The item being dragged is drawn at 35 percent opacity.
                                UiClone.SetSprite(t, item.GetIcon(),
                                    item != dragged ? Color.white : new Color(1f, 1f, 1f, 0.35f));
                                break;
                            case "amount":
                                // Written as stack and maximum, for example 20/50, and only when
                                // either number changes.
                                if (CellStack[idx] != item.m_stack || CellStackMax[idx] != item.m_shared.m_maxStackSize)
                                {
                                    CellStack[idx] = item.m_stack;
                                    CellStackMax[idx] = item.m_shared.m_maxStackSize;
                                    UiClone.SetLabel(t, item.m_stack.ToString(CultureInfo.InvariantCulture) + "/" +
                                                        item.m_shared.m_maxStackSize.ToString(CultureInfo.InvariantCulture));
                                }
                                break;
                            case "quality":
                                if (CellQuality[idx] != item.m_quality)
                                {
                                    CellQuality[idx] = item.m_quality;
                                    UiClone.SetLabel(t, QolUi.Num(item.m_quality));
                                }
                                break;
                            case "durability":
                                if (GuiBarSet == null) break;
                                // For example, 150 of 200 durability gives 0.75. The bar is
                                // updated only when the fraction moves by more than 0.002.
                                float frac = item.m_durability > 0f
                                    ? Mathf.Clamp01(item.m_durability / Mathf.Max(1f, item.GetMaxDurability()))
                                    : 1f;
                                if (Mathf.Abs(frac - CellBar[idx]) > 0.002f)
                                {
                                    CellBar[idx] = frac;
                                    var bar = t.GetComponent(GuiBarType);
                                    if (bar != null) GuiBarSet.Invoke(bar, new object[] { frac });
                                }
                                break;
                            case "binding":
                                if (CellLabelSet[idx] == 0)
                                {
                                    // The wide label uses 52 percent of the clone's font size, but
                                    // at least 8. A font size of 24 gives 12.48, and a size of 1
                                    // or less falls back to 11.
                                    float cell = UiClone.FontSize(t);
                                    UiClone.WideLabel(t, cell > 1f ? Mathf.Max(8f, cell * 0.52f) : 11f);
                                    CellLabelSet[idx] = 1;
                                }
                                if (CellName[idx] == null)
                                {
                                    // Quick cells show their hotkey instead of a name.
                                    CellName[idx] = IsQuick(idx) ? HotkeyText(idx - EquipCount) : SlotName(idx);
                                    UiClone.SetLabel(t, CellName[idx]);
                                }
                                break;
                        }
                    }

                    EpicLootCompat.SlotBackground(go, item, true);
                }
                return true;
            }
            catch (Exception e)
            {
                _cellsFailed = true;
                for (int i = 0; i < SlotMax; i++) UiClone.Hide(CellGo[i]);
                Plugin.Warn("Slot cells copy failed: " + e.Message);
                return false;
            }
        }

        static void EnsureStyles()
        {
            // The count and tooltip styles are rebuilt when the UI scale changes by at least 0.01.
            float sc = QolUi.Scale;
            if (_count == null || Mathf.Abs(_styleScale - sc) >= 0.01f)
            {
                _styleScale = sc;
                _count = new GUIStyle(QolUi.Right)
                {
                    alignment = TextAnchor.LowerRight,
                    fontStyle = FontStyle.Bold,
                };
                _tip = new GUIStyle(QolUi.Desc) { wordWrap = true, richText = true };
            }
            if (_nameS == null || Mathf.Abs(_styleCell - _cellSize) > 0.5f)
            {
                _styleCell = _cellSize;
                // The name font is 16 percent of the cell size, with a minimum of 8, so a 64-pixel
                // cell gives 10.
                _nameS = new GUIStyle(QolUi.Name)
                {
                    fontSize = Mathf.Max(8, Mathf.RoundToInt(_cellSize * 0.16f)),
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.UpperLeft,
                    wordWrap = false,
                    clipping = TextClipping.Clip,
                };
                _nameS.normal.textColor = new Color(0.62f, 0.84f, 1f, 1f);
            }
        }

        /// <summary>
        /// IMGUI entry point: a repaint lays out and draws the strip, a mouse press on a cell
        /// drags, drops or uses its item.
        /// </summary>
        internal static void OnGui()
        {
            // Turning the feature off or losing the window hides the clones and invalidates the
            // layout, which stops click routing.
            if (!Enabled) { _panelValid = false; HideClones(); return; }
            InventoryGui gui = InventoryGui.instance;
            if (!PanelVisible(gui)) { _panelValid = false; HideClones(); return; }
            Event e = Event.current;
            if (e == null) return;

            Inventory inv = OwnInventory();
            if (inv == null) return;

            // Only repaint events lay out and draw. Other events rely on the rectangles of the
            // latest repaint.
            if (e.type == EventType.Repaint)
            {
                Layout(gui);
                if (!_panelValid) { HideClones(); return; }
                Draw(gui, inv, e.mousePosition);
                return;
            }
            // Input is ignored when the layout is more than three frames old.
            if (!_panelValid || Time.frameCount - _panelFrame > 3) return;

            if (e.type == EventType.MouseDown && (e.button == 0 || e.button == 1))
            {
                int idx = SlotAt(e.mousePosition);
                if (idx < 0)
                {
                    // A click on the strip between cells does nothing else.
                    if (_panel.Contains(e.mousePosition)) e.Use();
                    return;
                }
                // The event is consumed before the click is handled, so the grid underneath never
                // sees it.
                e.Use();
                if (e.button == 0) LeftClick(gui, inv, idx);
                else RightClick(gui, inv, idx);
            }
        }

        /// <summary>Slot under the mouse (cells from the last Layout).</summary>
        static int SlotAt(Vector2 mouse)
        {
            // Cells are tested in Shown order, and the first rectangle containing the mouse wins.
            if (!_panelValid || Time.frameCount - _panelFrame > 3) return -1;
            for (int i = 0; i < Shown.Count; i++)
                if (Cells[Shown[i]].Contains(mouse)) return Shown[i];
            return -1;
        }

        static void HideClones()
        {
            // Hides the game tooltip, the background clone and every cell clone. The objects are
            // kept for reuse.
            SlotGameTip.Hide(0);
            UiClone.Hide(_bkgGo);
            for (int i = 0; i < SlotMax; i++) UiClone.Hide(CellGo[i]);
        }

        static void ForgetCell(int i)
        {
            // -1 and null never match real values, so the next repaint rewrites every label and
            // bar of the cell.
            CellStack[i] = CellStackMax[i] = CellQuality[i] = -1;
            CellBar[i] = -1f;
            CellName[i] = null;
        }

        static void DestroyCells()
        {
            // Also clears _cellsFailed, so a new window gives cloning a fresh attempt.
            for (int i = 0; i < SlotMax; i++)
            {
                if (CellGo[i] != null) UnityEngine.Object.Destroy(CellGo[i]);
                CellGo[i] = null;
                CellNorm[i] = false;
                CellLabelSet[i] = 0;
                ForgetCell(i);
            }
            _cellsFailed = false;
        }

        static GameObject _bkgGo;
        /// <summary>
        /// The window instance the background clone belongs to. _bkgFailed applies only to that
        /// window.
        /// </summary>
        static InventoryGui _bkgGui;
        static bool _bkgNorm;
        static bool _bkgFailed;
        static bool _cellsFailed;

        static System.Reflection.FieldInfo _usedF;
        static Type _goFieldOf;
        static System.Reflection.FieldInfo _goField;

        /// <summary>A copy of the inventory window's own background, placed behind the cells.</summary>
        static bool CloneBackground(InventoryGui gui)
        {
            try
            {
                // A new window instance makes the old background and every cell clone obsolete, so
                // all of them are destroyed first.
                if (_bkgGui != gui)
                {
                    if (_bkgGo != null) UnityEngine.Object.Destroy(_bkgGo);
                    _bkgGo = null;
                    DestroyCells();
                    _bkgGui = gui;
                    _bkgNorm = false;
                    _bkgFailed = false; // a new window gets a fresh chance
                }
                if (_bkgFailed) return false;
                if (_bkgGo == null)
                {
                    // The window's own Bkg child is cloned under the player panel and moved to
                    // first sibling, so it renders behind the cells. Otherwise
                    // RecycleSystem.ArmorPanel is the source, cloned beside it and stripped by
                    // BackgroundOnly.
                    Transform src = gui.m_player.Find("Bkg");
                    bool own = src != null;
                    if (src == null) src = RecycleSystem.ArmorPanel(gui);
                    // No source means no attempt, so this does not count as a failure.
                    if (src == null) return false; // nothing to copy, no attempt made
                    _bkgGo = UiClone.Make(src, own ? gui.m_player : src.parent, "UQ_SlotsBkg", true);
                    if (_bkgGo == null) { _bkgFailed = true; return false; }
                    if (own) _bkgGo.transform.SetAsFirstSibling(); else UiClone.BackgroundOnly(_bkgGo);
                }
                // A failed placement hides the background and is retried on the next repaint.
                if (!UiClone.Place(_bkgGo, _panel, ref _bkgNorm)) { UiClone.Hide(_bkgGo); return false; }
                return true;
            }
            catch (Exception e) { _bkgFailed = true; Plugin.Warn("Slots background copy failed: " + e.Message); return false; }
        }

        /// <summary>
        /// Measures the strip: _panel and Cells, read by drawing, PointerOver and the click routing.
        /// </summary>
        static void Layout(InventoryGui gui)
        {
            // The layout is invalid until the end is reached, so every early return leaves the
            // strip hidden and inert.
            _panelValid = false;

            Rect host;
            host = default(Rect);
            Transform bkg = gui.m_player.Find("Bkg");
            // The host rectangle is the window's Bkg child, or the player panel as a fallback, and
            // it must be at least 20 pixels each way.
            if (bkg == null || !QolUi.ScreenRect(bkg, out host) || host.width < 20f || host.height < 20f)
                if (!QolUi.ScreenRect(gui.m_player, out host) || host.width < 20f || host.height < 20f) return;

            // Shown keeps ascending cell order, which fixes the order in which cells are drawn.
            Shown.Clear();
            for (int i = 0; i < SlotMax; i++) if (SlotActive(i)) Shown.Add(i);
            if (Shown.Count == 0) return;

            // Cell size, gap, padding and row positions come from the vanilla grid; without it,
            // from the window's height.
            float cell;
            float gap;
            float padX;
            float padY;
            if (!VanillaRows(gui, host, out cell, out gap, out padX, out padY))
            {
                // Fallback sizes: a host 560 pixels high gives 100, clamped to 84 at scale 1. The
                // gap is then about 5.9 and the padding about 18.5.
                cell = Mathf.Clamp(host.height / 5.6f, 34f, 84f * QolUi.Scale);
                gap = cell * 0.07f;
                padX = padY = cell * 0.22f;
                for (int r = 0; r < GridRows; r++) RowY[r] = host.yMin + padY + r * (cell + gap);
            }
            _cellSize = cell;

            // Order is fixed: food and mead groups each start on a fresh row.
            int pos = 0;
            bool foodRow = false;
            bool meadRow = false;
            for (int j = 0; j < Shown.Count; j++)
            {
                int sl = Shown[j];
                // Food and mead each round pos up to a multiple of three. For example, with cells
                // 0..5 and 8 shown, pos is 7, so food starts at 9. After three food cells pos is
                // 12, so mead starts at 12 unchanged, giving rows = 17 / 3 = 5.
                if (sl >= FoodStart && sl < MeadStart && !foodRow || sl >= MeadStart && !meadRow)
                {
                    if (sl >= MeadStart) meadRow = true; else foodRow = true;
                    pos = (pos + GridCols - 1) / GridCols * GridCols;
                }
                // Clamping to 17 keeps the row index Pos / 3 at most 5, which is within RowY.
                Pos[j] = Mathf.Min(pos, SlotMax - 1);
                pos++;
            }
            int rows = Mathf.Clamp((pos + GridCols - 1) / GridCols, 1, GridRows);
            int cols = Mathf.Min(GridCols, pos);
            float panelW = padX * 2f + cols * cell + (cols - 1) * gap;
            // The height comes from the actual top of the last row, so it follows the vanilla row
            // spacing.
            float panelH = RowY[rows - 1] + cell + padY - host.yMin;

            // To the right of the window, or to its left when the right edge is not on screen.
            float px = Mathf.Max(host.xMax, RecycleSystem.SidePanelsRight(gui)) + cell * 0.3f;
            float py = 0f;
            // If the strip does not fit on the right, it goes to the left of the window. If that
            // runs off the left edge too, it is placed below the window, starting at the window's
            // left edge.
            if (px + panelW > Screen.width)
            {
                px = host.xMin - panelW - cell * 0.3f;
                if (px < 0f) { px = host.xMin; py = host.height + 4f; }
            }
            _panel = new Rect(px, host.yMin + py, panelW, panelH);

            for (int j = 0; j < Shown.Count; j++)
            {
                // x comes from the column and y from the row's top, both shifted by py when the
                // strip sits below the window.
                Cells[Shown[j]] = new Rect(px + padX + (Pos[j] % GridCols) * (cell + gap),
                    RowY[Pos[j] / GridCols] + py, cell, cell);
            }
            _panelValid = true;
            _panelFrame = Time.frameCount;
        }

        /// <summary>
        /// Measures the vanilla player grid: cell size, gap, padding and the top of each row.
        /// </summary>
        internal static bool VanillaRows(InventoryGui gui, Rect host,
            out float cell, out float gap, out float padX, out float padY)
        {
            // Requires at least two elements and a width of at least 2. Elements 0 and 1 are taken
            // as neighbours in the first row, and the gap and padding are measured from them.
            cell = gap = padX = padY = 0f;
            try
            {
                var cells = gui.m_playerGrid != null && GridElements != null
                    ? GridElements.GetValue(gui.m_playerGrid) as System.Collections.IList
                    : null;
                Inventory inv = OwnInventory();
                // Without a player inventory, a width of 8 is assumed for finding the first
                // element of each row.
                int width = inv != null ? inv.GetWidth() : 8;
                if (cells == null || cells.Count < 2 || width < 2) return false;
                Transform a = ElementTransform(cells[0]);      // row 0, first column
                Transform b = ElementTransform(cells[1]);      // same row, next column
                Rect ra;
                Rect rb;
                if (a == null || b == null || !QolUi.ScreenRect(a, out ra) || !QolUi.ScreenRect(b, out rb) || ra.width < 8f) return false;

                cell = ra.width;
                gap = Mathf.Clamp(rb.x - ra.xMax, 0f, cell);
                padX = Mathf.Clamp(ra.x - host.xMin, 2f, cell);
                padY = Mathf.Clamp(ra.y - host.yMin, 2f, cell);
                for (int r = 0; r < GridRows; r++)
                {
                    Rect rr;
                    Transform t = r * width < cells.Count ? ElementTransform(cells[r * width]) : null;
                    // Row r is read from element r times width. With width 8 and 32 elements, rows
                    // 0..3 come from elements 0, 8, 16 and 24, and rows 4 and 5 are extrapolated
                    // from the first row's cell size and gap.
                    RowY[r] = t != null && QolUi.ScreenRect(t, out rr) ? rr.y : ra.y + r * (cell + gap);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>Draws the strip: cloned cells when possible, otherwise plain IMGUI cells; then the tooltip.</summary>
        static void Draw(InventoryGui gui, Inventory inv, Vector2 mouse)
        {
            EnsureStyles();
            // One drawing unit scales with the cell: a 68-pixel cell gives 2, and the unit is
            // never below 1.
            float px = Mathf.Max(1f, Mathf.Round(_cellSize / 34f));
            bool cloned = CloneBackground(gui);
            // The background is tried as a clone first, then through RecycleSystem, then as a
            // plain QolUi window.
            if (!cloned && !RecycleSystem.DrawInventoryBackground(_panel)) QolUi.Window(_panel);
            int hover = -1;
            ItemDrop.ItemData dragged;
            Inventory dragFrom;
            int dragAmount;
            if (!RecycleSystem.DragState(gui, out dragged, out dragFrom, out dragAmount)) dragged = null;

            // On the clone path, a hovered item gets the game's own tooltip when SlotGameTip can
            // show one. Empty cells and failed game tooltips fall back to DrawTip. No item tooltip
            // is shown while dragging.
            if (cloned && DrawCells(gui, inv, mouse, dragged))
            {
                for (int s = 0; s < Shown.Count; s++)
                    if (Cells[Shown[s]].Contains(mouse)) hover = Shown[s];
                ItemDrop.ItemData hovered = hover >= 0 && dragged == null ? ItemIn(inv, hover) : null;
                if (hovered != null && SlotGameTip.Show(gui, CellGo[hover], hovered, 0)) return;
                SlotGameTip.Hide(0);
                if (hover >= 0) DrawTip(inv, hover, mouse);
                return;
            }

            // Fallback path: any clones are hidden so the IMGUI cells are not drawn on top of
            // stale clones.
            for (int i = 0; i < SlotMax; i++) UiClone.Hide(CellGo[i]);
            SlotGameTip.Hide(0);
            for (int s = 0; s < Shown.Count; s++)
            {
                int idx = Shown[s];
                Rect r = Cells[idx];
                bool over = r.Contains(mouse);
                if (over) hover = idx;
                ItemDrop.ItemData it = ItemIn(inv, idx);
                // Equipped items get a blue cell, and empty or unequipped cells a dark one that
                // lightens under the mouse. A warm overlay marks the hovered cell.
                Color back = it != null && it.m_equipped
                    ? new Color(0.27f, 0.5f, 0.8f, 0.7f)
                    : new Color(0f, 0f, 0f, over ? 0.12f : 0.22f);
                QolUi.Fill(r, back);
                if (over) QolUi.Fill(r, new Color(1f, 0.85f, 0.55f, 0.1f));
                if (it != null)
                {
                    // The icon is inset by two units on every side.
                    Rect ir = new Rect(r.x + px * 2f, r.y + px * 2f, r.width - px * 4f, r.height - px * 4f);
                    Color was = GUI.color;
                    if (it == dragged) GUI.color = new Color(1f, 1f, 1f, 0.35f);
                    DrawIcon(ir, it.GetIcon());
                    GUI.color = was;
                    if (it.m_stack > 1)
                        QolUi.Label(new Rect(r.x, r.y, r.width - px * 3f, r.height - px * 2f), QolUi.Num(it.m_stack), _count);
                    // The bar appears only below 99.9 percent durability. It uses the Ok style
                    // above 30 percent and the Bad style at or below it.
                    if (it.m_shared.m_useDurability && it.m_shared.m_maxDurability > 0f)
                    {
                        float frac = Mathf.Clamp01(it.m_durability / Mathf.Max(1f, it.GetMaxDurability()));
                        if (frac < 0.999f)
                        {
                            float bh = Mathf.Max(2f, px * 2f);
                            QolUi.Fill(new Rect(r.x + px * 3f, r.yMax - bh - px * 3f, r.width - px * 6f, bh),
                                new Color(0f, 0f, 0f, 0.75f));
                            QolUi.Fill(new Rect(r.x + px * 3f, r.yMax - bh - px * 3f, (r.width - px * 6f) * frac, bh),
                                frac > 0.3f ? QolUi.Ok : QolUi.Bad);
                        }
                    }
                }
                string label = DrawnLabel(idx);
                QolUi.Label(new Rect(r.x + px * 3f, r.y + px * 2f, r.width - px * 6f, r.height * 0.4f), label, _nameS);
            }
            if (hover >= 0) DrawTip(inv, hover, mouse);
        }

        /// <summary>Drops cached labels and tooltips when the settings or the language change.</summary>
        static void CheckDrawnTexts()
        {
            // Runs before any cached label or empty tooltip is read, so a settings or language
            // change is picked up on the next draw.
            if (_drawnVersion == Cfg.Version && _drawnLang == Translation.Version) return;
            _drawnVersion = Cfg.Version;
            _drawnLang = Translation.Version;
            for (int i = 0; i < SlotMax; i++) DrawnName[i] = null;
            _emptyTip = null;
            _emptyTipIdx = -1;
        }

        static string DrawnLabel(int idx)
        {
            CheckDrawnTexts();
            string label = DrawnName[idx];
            if (label == null)
                label = DrawnName[idx] = IsQuick(idx) ? HotkeyText(idx - EquipCount) : SlotName(idx);
            return label;
        }

        internal static string QuickLabel(int q)
        {
            // Indexes outside 0..2 skip the cache and go to HotkeyText, where QuickKey maps them
            // to the third key.
            if (q < 0 || q >= QuickMax) return HotkeyText(q);
            return DrawnLabel(EquipCount + q);
        }

        internal static string HotkeyText(int q)
        {
            // An unbound key gives an empty label. Left and Right are stripped from the modifier's
            // name, so LeftShift with F reads Shift+F.
            KeyCode key = QuickKey(q);
            if (key == KeyCode.None) return "";
            KeyCode mod = Cfg.ExtraSlotsModifier.Value;
            if (mod != KeyCode.None)
                return mod.ToString().Replace("Left", "").Replace("Right", "") + "+" + key.ToString();
            return key.ToString();
        }

        /// <summary>Tooltip for a cell: the item's own tooltip, or the slot's description when empty.</summary>
        static void DrawTip(Inventory inv, int idx, Vector2 mouse)
        {
            ItemDrop.ItemData it = ItemIn(inv, idx);
            string name;
            if (it == null)
            {
                CheckDrawnTexts();
                // Rebuilt only when the cache was cleared or a different empty cell is hovered.
                if (_emptyTip == null || _emptyTipIdx != idx)
                {
                    string hint = Passive(idx)
                        ? Translation.T("es_tip_empty_passive", SlotName(idx))
                        : (idx < EquipCount ? Translation.T("es_tip_empty_equip")
                            : (idx >= MeadStart ? Translation.T("es_tip_empty_mead")
                            : (idx >= FoodStart ? Translation.T("es_tip_empty_food")
                            : Translation.T("es_tip_empty_quick", HotkeyText(idx - EquipCount)))));
                    _emptyTip = SlotName(idx) + "\n" + hint;
                    _emptyTipIdx = idx;
                }
                name = _emptyTip;
            }
            else
            {
                name = ItemTip(it);
            }

            float sc = QolUi.Scale;
            // Item tooltips are 340 units wide and empty-cell tooltips 300, both scaled. The box
            // flips left of the mouse at the right screen edge, is pulled up at the bottom edge,
            // and never starts at a negative position.
            float w = (it != null ? 340f : 300f) * sc;
            float pad = 8f * sc;
            float h = QolUi.Height(_tip, name, w - pad * 2f) + pad * 2f;

            float tx = mouse.x + 18f * sc;
            float ty = mouse.y + 18f * sc;
            if (tx + w > Screen.width) tx = mouse.x - w - 8f * sc;
            if (ty + h > Screen.height) ty = Screen.height - h;
            Rect r = new Rect(Mathf.Max(0f, tx), Mathf.Max(0f, ty), w, h);
            QolUi.Tip(r);
            QolUi.Label(new Rect(r.x + pad, r.y + pad, r.width - pad * 2f, r.height - pad * 2f), name, _tip);
        }

        /// <summary>The vanilla item tooltip (name in color, then the game's own tooltip text), cached for half a second.</summary>
        static string ItemTip(ItemDrop.ItemData it)
        {
            float now = Time.unscaledTime;
            // The cache key is the item reference, and the text is reused for half a second.
            if (ReferenceEquals(it, _tipItem) && _tipText != null && now < _tipUntil) return _tipText;
            _tipItem = it;
            _tipUntil = now + 0.5f;
            string detail = "";
            // If the game's tooltip throws, the item description is localized instead.
            try { detail = GameAccess.Localize(it.GetTooltip(-1)) ?? ""; }
            catch { detail = it.m_shared.m_description != null ? GameAccess.Localize(it.m_shared.m_description) : ""; }
            // The name is bold and gold. The detail follows on a new line only if it is not blank
            // after trimming.
            _tipText = "<b><color=#FFC34D>" + GameAccess.Localize(it.m_shared.m_name) + "</color></b>"
                + (detail.Trim().Length > 0 ? "\n" + detail.Trim() : "");
            return _tipText;
        }

        static void DrawIcon(Rect r, Sprite sprite)
        {
            if (sprite == null) return;
            Texture2D tex = sprite.texture;
            if (tex == null || tex.width <= 0 || tex.height <= 0) return;
            Rect tr = sprite.textureRect;
            // The sprite's rectangle inside its atlas becomes normalized coordinates. A 64-pixel
            // rect at x 64 in a 256-pixel texture gives u 0.25 and width 0.25.
            GUI.DrawTextureWithTexCoords(r, tex, new Rect(tr.x / tex.width, tr.y / tex.height,
                tr.width / tex.width, tr.height / tex.height), true);
        }

        static void RightClick(InventoryGui gui, Inventory inv, int idx)
        {
            Player p = Player.m_localPlayer;
            // Nothing is used while a drag is in progress.
            if (p == null || RecycleSystem.IsDragging(gui)) return; // mid-drag: nothing gets used
            ItemDrop.ItemData it = ItemIn(inv, idx);
            // Passive cells have nothing to use. Their items only grant an effect through
            // PassiveEffects.
            if (it == null || Passive(idx)) return;
            try { p.UseItem(inv, it, true); }
            catch (Exception e) { Plugin.Warn("Slot use failed: " + e.Message); }
        }

        static void LeftClick(InventoryGui gui, Inventory inv, int idx)
        {
            // With a drag active, a left click drops onto this cell. Otherwise it picks up the
            // whole stack of the cell's item.
            if (RecycleSystem.IsDragging(gui)) { DropOn(gui, inv, idx); return; }
            ItemDrop.ItemData it = ItemIn(inv, idx);
            if (it != null) RecycleSystem.SetDrag(gui, it, inv, it.m_stack);
        }

        /// <summary>Equips the item when it sits in an equipment cell, except the passive cells.</summary>
        internal static void EquipIf(Player p, ItemDrop.ItemData it, int idx)
        {
            // Only cells 0..5 and 8 equip, and an item already equipped is left as it is.
            if (p == null || it == null || idx >= EquipCount || Passive(idx)) return;
            if (it.m_equipped) return;
            try { p.EquipItem(it); }
            catch { }
        }

        // ---- auto-routing ---------------------------------------------------------

        static readonly FieldInfo PlayerLoading = AccessTools.Field(typeof(Player), "m_isLoading");

        /// <summary>
        /// The worn utility item is read by reflection, because an equip toggle replaces it.
        /// </summary>
        static readonly FieldInfo UtilityField = AccessTools.Field(typeof(Humanoid), "m_utilityItem");

        /// <summary>The utility item worn before an equip toggle; read without side effects.</summary>
        internal static ItemDrop.ItemData UtilityOf(Humanoid who)
        {
            // Returns null while auto-slot is off, so AfterEquip then gets no previous utility.
            if (UtilityField == null || who == null) return null;
            if (Cfg.ExtraSlotsAutoSlot == null || !Cfg.ExtraSlotsAutoSlot.Value) return null;
            try { return UtilityField.GetValue(who) as ItemDrop.ItemData; }
            catch { return null; }
        }

        /// <summary>Called after an equip toggle: a freshly equipped grid item moves into its cell.</summary>
        internal static void AfterEquip(Humanoid who, ItemDrop.ItemData item, bool equipped, ItemDrop.ItemData prevUtility)
        {
            // Acts only on real equips by the living local player, with auto-slot and the feature
            // on and the config settled.
            if (!equipped || item == null) return;
            if (Cfg.ExtraSlotsAutoSlot == null || !Cfg.ExtraSlotsAutoSlot.Value) return;
            if (!Enabled) return;
            Player p = Player.m_localPlayer;
            if (p == null || who != p || p.IsDead() || !ConfigSettled()) return;
            // Equips made while the player is loading are left alone.
            try { if (PlayerLoading != null && (bool)PlayerLoading.GetValue(p)) return; }
            catch { }
            Inventory inv = ((Humanoid)p).GetInventory();
            // Only items equipped from the grid move. An item already in a cell stays where it is.
            if (inv == null || !inv.ContainsItem(item) || !InGrid(inv, item.m_gridPos)) return;

            int idx = SlotFor(item);
            if (idx < 0) return;

            Vector2i pos = SlotPos(inv, idx);
            ItemDrop.ItemData dest = inv.GetItemAt(pos.x, pos.y);
            if (dest != null)
            {
                // An untagged item at the storage position blocks the move, and so does an item
                // with another cell's tag.
                if (TagOf(dest) != idx) return; // an untagged item owns that cell: never take its place
                // When the cell holds a stack of the same type with the same magic, nothing moves
                // and nothing is merged.
                if (dest.m_shared.m_maxStackSize > 1 && dest.IsSameType(item) && EpicLootCompat.SameMagic(dest, item)) return;
                // Otherwise the occupant swaps into the grid cell the item leaves and loses its
                // tag.
                dest.m_gridPos = item.m_gridPos; // swaps into the grid cell the item leaves
                ClearTag(dest);
            }
            item.m_gridPos = pos;
            SetTag(item, idx);
            Notify(inv);

            // Passive cells: the item comes off again and the previous utility goes back on.
            if (Passive(idx))
            {
                // In a passive cell the item is unequipped again. The utility worn before the
                // toggle goes back on if it is still in the inventory; otherwise the item in cell
                // 4 does, when that cell is switched on.
                if (item.m_equipped) { try { p.UnequipItem(item, false); } catch { } }
                ItemDrop.ItemData back = prevUtility;
                if (back == null || back == item || !inv.ContainsItem(back)) back = null;
                if (back == null && SlotActive(4)) back = ItemIn(inv, 4);
                if (back != null && back != item && !back.m_equipped)
                {
                    // never re-equip an item that itself sits in a passive cell
                    if (TagOf(back) < 0 || !Passive(TagOf(back)) || InGrid(inv, back.m_gridPos))
                        try { p.EquipItem(back); } catch { }
                }
            }
        }

        /// <summary>First free cell of the main grid that no incoming item claims.</summary>
        static bool FreeGridCell(Inventory own, Inventory incoming, out Vector2i cell)
        {
            // Scans row by row and returns the first empty grid cell whose position no incoming
            // item claims. Only top-left positions are compared. When none is found it gives (-1,
            // -1) and false.
            int w = own.GetWidth(), h = own.GetHeight();
            var pending = incoming != null ? incoming.GetAllItems() : null;
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                if (own.GetItemAt(x, y) != null) continue;
                bool taken = false;
                if (pending != null) for (int i = 0; i < pending.Count && !taken; i++)
                    taken = pending[i].m_gridPos.x == x && pending[i].m_gridPos.y == y;
                if (!taken) { cell = new Vector2i(x, y); return true; }
            }
            cell = new Vector2i(-1, -1);
            return false;
        }

        /// <summary>The equipment cell that takes the item: the passive cells first, then the others.</summary>
        static int SlotFor(ItemDrop.ItemData item)
        {
            // The passive cells are tested first, because the Wisplight and the Wishbone are
            // Utility items and would otherwise match cell 4.
            if (item == null || item.m_shared == null) return -1;
            if (SlotActive(WispSlot) && Allows(WispSlot, item)) return WispSlot;
            if (SlotActive(WishboneSlot) && Allows(WishboneSlot, item)) return WishboneSlot;
            for (int i = 0; i < EquipCount; i++)
                if (i != WispSlot && i != WishboneSlot && SlotActive(i) && Allows(i, item)) return i;
            return -1;
        }

        /// <summary>The food or mead cell for the item: a matching stack with room, else the first empty cell.</summary>
        static int StoreSlotFor(Inventory own, ItemDrop.ItemData item)
        {
            // Both groups span three cells; the loop bound uses FoodMax, which equals MeadMax.
            int start = IsFood(item) ? FoodStart : (IsMead(item) ? MeadStart : -1);
            if (start < 0) return -1;
            int empty = -1;
            // A matching stack with room is returned at once, even if an empty cell came earlier.
            // With food cells A empty and B holding the same dish at 5/10, B wins. The first empty
            // cell is used only when no stack matches.
            for (int i = start; i < start + FoodMax; i++)
            {
                if (!SlotActive(i)) continue;
                Vector2i pos = SlotPos(own, i);
                ItemDrop.ItemData occ = own.GetItemAt(pos.x, pos.y);
                if (occ == null)
                {
                    if (empty < 0) empty = i;
                }
                else if (TagOf(occ) == i && occ.m_shared.m_maxStackSize > 1 && occ.IsSameType(item) &&
                         EpicLootCompat.SameMagic(occ, item) && occ.m_stack < occ.m_shared.m_maxStackSize)
                {
                    return i;
                }
            }
            return empty;
        }

        /// <summary>Ctrl-click on a grid item: sends it to its cell (merging or swapping), and equips it there.</summary>
        internal static bool CtrlSend(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item)
        {
            if (!Enabled || Cfg.ExtraSlotsCtrlEquip == null || !Cfg.ExtraSlotsCtrlEquip.Value) return false;
            if (gui == null || grid == null || item == null || item.m_shared == null) return false;
            // Does nothing while a container is open, while dragging, or while the pointer is over
            // the strip or the trash, so those clicks keep their normal meaning.
            if (gui.IsContainerOpen() || RecycleSystem.IsDragging(gui) || PointerOver() || RecycleSystem.PointerOverTrash()) return false;
            Player p = Player.m_localPlayer;
            Inventory inv = OwnInventory();
            if (p == null || inv == null || grid.GetInventory() != inv || !inv.ContainsItem(item)) return false;
            if (!InGrid(inv, item.m_gridPos)) return false; // already in a cell
            int idx = SlotFor(item);
            if (idx < 0) idx = StoreSlotFor(inv, item);
            if (idx < 0) return false;

            Vector2i pos = SlotPos(inv, idx);
            ItemDrop.ItemData dest = inv.GetItemAt(pos.x, pos.y);
            // A cell held by an untagged item, or by an item with another tag, is never taken, and
            // false lets the caller handle the click.
            if (dest != null && TagOf(dest) != idx) return false;
            if (dest == null) { item.m_gridPos = pos; SetTag(item, idx); }
            else if (dest.m_shared.m_maxStackSize > 1 && dest.IsSameType(item) && EpicLootCompat.SameMagic(dest, item))
            {
                // Merge as far as room allows. A dest of 45/50 and an item of 10 gives add 5,
                // leaving 50 in the cell and 5 in the grid. Nothing is equipped on a merge.
                int add = Mathf.Min(dest.m_shared.m_maxStackSize - dest.m_stack, item.m_stack);
                if (add <= 0) return true;
                dest.m_stack += add;
                item.m_stack -= add;
                if (item.m_stack <= 0) inv.RemoveItem(item);
                Notify(inv);
                return true;
            }
            else
            {
                // Swap: the occupant moves to the item's grid cell untagged, and the item takes
                // over the cell and its tag.
                Vector2i igrid = item.m_gridPos;
                dest.m_gridPos = igrid;
                ClearTag(dest);
                item.m_gridPos = pos;
                SetTag(item, idx);
            }
            Notify(inv);
            // Equipped only after Notify, once the new position has been announced.
            EquipIf(p, item, idx);
            return true;
        }

        /// <summary>Drops the dragged item on a cell: place, split, merge or swap.</summary>
        static void DropOn(InventoryGui gui, Inventory own, int idx)
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData item;
            Inventory from;
            int amount;
            if (p == null || !RecycleSystem.DragState(gui, out item, out from, out amount) || item == null) return;
            // Only items dragged from the player's own inventory may enter a cell.
            if (from != own || !own.ContainsItem(item))
            {
                GameAccess.Center(Translation.T("es_foreign"));
                return;
            }
            if (!SlotActive(idx) || !Allows(idx, item))
            {
                GameAccess.Center(Translation.T("es_wrong", SlotName(idx)));
                return;
            }
            // An amount of zero, a negative amount or one above the stack means the whole stack.
            if (amount <= 0 || amount > item.m_stack) amount = item.m_stack;

            Vector2i pos = SlotPos(own, idx);
            ItemDrop.ItemData occupant = own.GetItemAt(pos.x, pos.y);
            // Dropping an item on its own cell just ends the drag.
            if (occupant == item) { RecycleSystem.ClearDrag(gui); return; }

            int srcIdx = TagOf(item);
            // True when the drag started in a strip cell rather than the grid, which decides where
            // a swapped occupant ends up.
            bool fromSlot = srcIdx >= 0 && !InGrid(own, item.m_gridPos);
            ItemDrop.ItemData placed = null;
            if (occupant == null)
            {
                if (amount >= item.m_stack)
                {
                    item.m_gridPos = pos;
                    SetTag(item, idx);
                    placed = item;
                }
                else
                {
                    // A partial drop onto an empty cell splits the stack. Dropping 10 of 30 puts a
                    // clone of 10, unequipped, in the cell and leaves 20 in place.
                    ItemDrop.ItemData part = item.Clone();
                    part.m_stack = amount;
                    part.m_equipped = false;
                    item.m_stack -= amount;
                    part.m_gridPos = pos;
                    SetTag(part, idx);
                    own.GetAllItems().Add(part);
                    placed = part;
                }
            }
            else if (occupant.m_shared.m_maxStackSize > 1 && occupant.IsSameType(item) && EpicLootCompat.SameMagic(occupant, item))
            {
                // A merge with no room returns without clearing the drag. A merge never equips
                // anything.
                int add = Mathf.Min(occupant.m_shared.m_maxStackSize - occupant.m_stack, amount);
                if (add <= 0) return;
                occupant.m_stack += add;
                item.m_stack -= add;
                if (item.m_stack <= 0) own.RemoveItem(item);
            }
            else
            {
                // Swaps need the whole stack. A partial stack cannot swap places with a different
                // item.
                if (amount < item.m_stack)
                {
                    GameAccess.Center(Translation.T("es_swap_partial"));
                    return;
                }
                // A swap that would send the occupant back into the source cell needs that cell to
                // be on and to accept it.
                if (fromSlot && (!SlotActive(srcIdx) || !Allows(srcIdx, occupant)))
                {
                    GameAccess.Center(Translation.T("es_wrong", SlotName(srcIdx)));
                    return;
                }
                // The occupant takes the dragged item's place, with the source cell's tag if the
                // drag came from a cell or untagged if it came from the grid.
                occupant.m_gridPos = item.m_gridPos;
                if (fromSlot) SetTag(occupant, srcIdx); else ClearTag(occupant);
                item.m_gridPos = pos;
                SetTag(item, idx);
                placed = item;
            }
            Notify(own);
            RecycleSystem.ClearDrag(gui);
            if (placed != null) EquipIf(p, placed, idx);
        }
    }
}
