/*
 * Keeps a per-character coin count in the player's custom data and patches the game so that coins
 * go into that count instead of the inventory. Pickups, moves from other inventories and sale
 * payments add to it, and store purchases draw on it before the inventory's coins. The store's
 * coin total and the local inventory's weight both include it. A panel drawn beside the inventory
 * panels shows the count, hands coins back on a click and takes coins dropped onto it. The store
 * patches set the thread-static Buying and Selling flags around a purchase or sale, which tells
 * the RemoveItem and AddItem patches when to act.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace UltimateQOL
{
    // A coin pouch inside the player save, independent of the inventory.
    // Coins that are picked up, moved in or earned by selling go into it, and
    // buying spends from it first. The count sits in the player's custom data.
    internal static class CoinPouch
    {
        /// <summary>
        /// Key under which the count is stored as an invariant-culture decimal string; a missing
        /// key means zero.
        /// </summary>
        private const string DataKey = "UltimateQOL.CoinPouch";

        /// <summary>
        /// Compared against an item's shared name, while CoinPrefab is the name used to look the
        /// prefab up in ObjectDB.
        /// </summary>
        internal const string CoinName = "$item_coins";
        private const string CoinPrefab = "Coins";

        /// <summary>
        /// Set by the BuySelectedItem prefix and cleared by its finalizer, so the RemoveItem patch
        /// acts only during a purchase on the same thread.
        /// </summary>
        [ThreadStatic] internal static bool Buying;
        /// <summary>
        /// Set and cleared around SellItem in the same way, for the AddItem patch.
        /// </summary>
        [ThreadStatic] internal static bool Selling;

        // ---- storage ----------------------------------------------------
        private static string _parsedText;
        private static int _parsedValue;

        /// <summary>
        /// Returns 0 for a null player, a missing key or an empty value, and also when the text
        /// does not parse or is negative. For example, "-5" parses but reads as 0. The last string
        /// parsed is cached and compared by reference, so repeated calls in the same frame skip the
        /// parse. SetAmount stores a new string, which is why a change is still picked up.
        /// </summary>
        internal static int Amount(Player p)
        {
            if (p == null || p.m_customData == null) return 0;
            string v;
            if (!p.m_customData.TryGetValue(DataKey, out v) || string.IsNullOrEmpty(v)) return 0;
            if ((object)v == (object)_parsedText) return _parsedValue;
            int n;
            if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n < 0) n = 0;
            _parsedText = v; _parsedValue = n;
            return n;
        }

        /// <summary>
        /// Takes a long so that callers can pass sums or differences beyond the int range. Zero or
        /// less removes the key. Anything above int.MaxValue is clamped: with 2147483646 stored,
        /// adding 5 gives 2147483651, and 2147483647 is written.
        /// </summary>
        internal static void SetAmount(Player p, long v)
        {
            if (p == null || p.m_customData == null) return;
            if (v <= 0) p.m_customData.Remove(DataKey);
            else p.m_customData[DataKey] = ((int)Math.Min(v, int.MaxValue)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tells how many more coins fit before the count reaches int.MaxValue. The pickup, sale,
        /// drag and move paths use it to refuse or cap what they add.
        /// </summary>
        internal static int Room(Player p)
        {
            return int.MaxValue - Amount(p);
        }

        internal static void Add(Player p, int n)
        {
            if (n > 0) SetAmount(p, (long)Amount(p) + n);
        }

        // ---- coin item --------------------------------------------------
        private static ItemDrop _coin;

        /// <summary>
        /// Caches the prefab's ItemDrop once it is found. While ObjectDB or the prefab is missing
        /// this returns null, and the lookup runs again on the next call.
        /// </summary>
        internal static ItemDrop Coin()
        {
            if (_coin != null) return _coin;
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(CoinPrefab) : null;
            _coin = go != null ? go.GetComponent<ItemDrop>() : null;
            return _coin;
        }

        internal static bool IsCoin(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_name == CoinName;
        }

        /// <summary>
        /// Stack size of the coin item, at least 1, or 999 when the prefab is not available. It
        /// sets how much one click withdraws and is shown in the tooltip.
        /// </summary>
        private static int StackMax()
        {
            ItemDrop coin = Coin();
            return coin != null ? Mathf.Max(1, coin.m_itemData.m_shared.m_maxStackSize) : 999;
        }

        // The coins in the pouch weigh like any other item. The weight is read
        // from the coin prefab, with 0.1 as the fallback.
        internal static float Weight(Player p)
        {
            // Zero unless the pouch and its weight option are both on. For example, 250 coins at a
            // weight of 0.1 each add 25.
            if (!On || Cfg.CoinPouchWeight == null || !Cfg.CoinPouchWeight.Value) return 0f;
            int n = Amount(p);
            if (n <= 0) return 0f;
            ItemDrop coin = Coin();
            return n * (coin != null ? coin.m_itemData.m_shared.m_weight : 0.1f);
        }

        // Moves up to `want` coins from the pouch into the inventory, keeping
        // what does not fit. Returns how many left the pouch.
        internal static int Withdraw(Player p, int want)
        {
            // The request is first capped by what the pouch holds and then by the inventory's free
            // space for a template coin item. Only the amount AddExact reports as placed is taken
            // out. With want 500, 300 held and room for 200, the pouch keeps 100.
            int have = Amount(p);
            want = Mathf.Min(want, have);
            ItemDrop coin = Coin();
            if (p == null || want <= 0 || coin == null) return 0;
            Inventory inv = p.GetInventory();
            ItemDrop.ItemData tpl = ContainerTransfer.Template(coin, false);
            int take = Mathf.Min(want, ContainerRegistry.FreeSpaceFor(inv, tpl));
            if (take <= 0) return 0;
            int put = ContainerRegistry.AddExact(inv, tpl, take);
            if (put > 0) SetAmount(p, have - put);
            return put;
        }

        // ---- bottom-bar panel -------------------------------------------
        internal static bool On { get { return Cfg.CoinPouchEnabled != null && Cfg.CoinPouchEnabled.Value; } }
        /// <summary>
        /// _rectFrame is the frame the panel was last drawn in. Input is accepted only within 2
        /// frames of it, so a closed inventory leaves no live hit area. _rectVersion holds the
        /// Cfg.Version at the last measurement, and _rows holds the inventory row count.
        /// </summary>
        private static int _rectFrame = -100, _rectVersion = -1, _rows = -1;
        private static bool _open;
        /// <summary>
        /// _rect is where the UI copy is placed and _hit is the hover and click area. On the
        /// below-panels fallback the two are equal.
        /// </summary>
        private static Rect _rect, _hit;
        // Set when a position for the panel was found.
        private static bool _rectOk;
        /// <summary>
        /// Screen size at the last measurement; a change forces the panel to be measured again.
        /// </summary>
        private static int _screenW, _screenH;
        /// <summary>
        /// Start of the 0.75-second window during which the panel is measured every repaint.
        /// </summary>
        private static float _openedAt;
        /// <summary>
        /// _shown is the formatted amount currently in the label; _labelFor is the hit area the
        /// label was last clamped to.
        /// </summary>
        private static string _shown;
        private static Rect _labelFor;

        /// <summary>
        /// The pointer position has its origin at the bottom left, while GUI rects have theirs at
        /// the top left, so y is flipped before testing _hit. The drag patch uses this to detect a
        /// drop onto the panel.
        /// </summary>
        internal static bool PointerOver()
        {
            if (!On || !_rectOk || Time.frameCount - _rectFrame > 2 || !ZInput.IsMouseActive()) return false;
            Vector3 m = ZInput.pointerPosition;
            return _hit.Contains(new Vector2(m.x, Screen.height - m.y));
        }

        private static void Hide()
        {
            _open = false; _rectOk = false;
            UiClone.Hide(_go);
        }

        /// <summary>
        /// Runs for every IMGUI event. A repaint measures, draws and shows the tooltip, and a left
        /// mouse-down inside the hit area withdraws coins. The panel is hidden whenever the pouch
        /// is off or RecycleSystem.ShouldShow is false.
        /// </summary>
        internal static void OnGui()
        {
            if (!On || !RecycleSystem.ShouldShow())
            {
                if (_go != null && _go.activeSelf) Hide();
                _open = false;
                return;
            }
            Event e = Event.current;
            if (e == null) return;
            InventoryGui gui = InventoryGui.instance;
            Player p = Player.m_localPlayer;
            if (gui == null || p == null) return;

            if (e.type == EventType.Repaint)
            {
                // Opening the inventory, or a new InventoryGui instance, restarts the re-measure
                // window.
                if (!_open || (object)_goGui != (object)gui) { _open = true; _openedAt = Time.unscaledTime; }
                int rows = RecycleSystem.InvRows();
                // A change in the row count moves the panels, so the window restarts as well.
                if (rows != _rows) { _rows = rows; _openedAt = Time.unscaledTime; }
                // Keep re-measuring for a moment after opening: the panels
                // finish fitting a few frames in.
                if (Time.unscaledTime - _openedAt < 0.75f || _rectVersion != Cfg.Version
                    || Screen.width != _screenW || Screen.height != _screenH)
                {
                    _screenW = Screen.width; _screenH = Screen.height;
                    _rectVersion = Cfg.Version;
                    // First try the side slot, then fall back to below the panels.
                    _rectOk = RecycleSystem.SideSlot(gui, RecycleSystem.PouchIndex(), out _rect, out _hit);
                    if (!_rectOk && RecycleSystem.BelowPanels(gui, out _rect)) { _hit = _rect; _rectOk = true; }
                }
                // When the panel cannot be placed, _rectOk is cleared so that PointerOver and
                // clicks stop matching a rect nothing is drawn in.
                if (!_rectOk || !Draw(gui, p)) { UiClone.Hide(_go); _rectOk = false; return; }
                _rectFrame = Time.frameCount;
                if (_hit.Contains(e.mousePosition)) DrawTooltip(p, e.mousePosition);
            }
            else if (_rectOk && Time.frameCount - _rectFrame <= 2 && e.type == EventType.MouseDown
                && e.button == 0 && _hit.Contains(e.mousePosition) && !RecycleSystem.IsDragging(gui))
            {
                // Consumes the click so that other IMGUI handlers do not also act on it.
                e.Use();
                // If StoreDragged banked coins in this frame or the previous one, the click would
                // take them straight back out, so it is ignored.
                if (Time.frameCount - _storedFrame <= 1) return; // same click as the drop-store path
                // Ctrl can come from the event's modifier or from the raw key state.
                bool all = e.control || GameAccess.KeyHeld(KeyCode.LeftControl) || GameAccess.KeyHeld(KeyCode.RightControl);
                Click(p, all);
            }
        }

        /// <summary>
        /// With a stack size of 50 and 120 held, a plain click asks for 50 and Ctrl asks for 120.
        /// If the inventory fits only 80, Ctrl withdraws 80 and the message reports 40 left.
        /// </summary>
        private static void Click(Player p, bool all)
        {
            // A click takes up to a stack. Ctrl takes the rest in one go.
            int have = Amount(p);
            if (have <= 0) return;
            int want = all ? have : Mathf.Min(have, StackMax());
            int got = Withdraw(p, want);
            if (got <= 0) { Say(p, Translation.T("cp_full")); return; }
            if (all && got < want) Say(p, Translation.T("cp_left", Format(want - got)));
            Effect();
        }

        private static bool _norm;
        private static bool _failed;
        private static GameObject _go;
        private static InventoryGui _goGui;
        private static Rect _orderedFor;

        /// <summary>
        /// Builds a UI copy of the armor panel once per InventoryGui, places it right after that
        /// panel in the sibling order and gives it the coin icon. On later frames it refits the
        /// text only when the amount changes, then scales and places the copy. An exception sets
        /// _failed, which stops further attempts until the GUI instance changes or the copy dies.
        /// Returns false whenever nothing was shown.
        /// </summary>
        private static bool Draw(InventoryGui gui, Player p)
        {
            try
            {
                // A new InventoryGui or a destroyed copy resets all per-copy state, including
                // _failed.
                if ((object)_goGui != (object)gui || !UiClone.Alive(_go))
                {
                    if (_go != null) UnityEngine.Object.Destroy(_go);
                    _go = null; _orderedFor = default(Rect); _goGui = gui; _norm = false; _failed = false; _shown = null;
                }
                if (_failed) return false;
                if (_go == null)
                {
                    Transform anchor = RecycleSystem.ArmorPanel(gui);
                    if (anchor == null || anchor.parent == null) return false;
                    _go = UiClone.Make(anchor, anchor.parent, "UQ_CoinPouch", true, false);
                    if (_go == null) { _failed = true; return false; }
                    _go.transform.SetSiblingIndex(anchor.GetSiblingIndex() + 1);
                    ItemDrop coin = Coin();
                    Sprite s = coin != null ? coin.m_itemData.GetIcon() : null;
                    if (s != null) UiClone.SetIcon(_go, s, Color.white);
                }
                int amt = Amount(p);
                // Clearing _labelFor forces the label box to be re-checked after the new text is
                // fitted.
                if (_shown == null || amt != _shownAmount)
                {
                    _shownAmount = amt;
                    _shown = Format(amt);
                    UiClone.FitText(_go, _shown);
                    _labelFor = default(Rect);
                }
                RecycleSystem.ScaleCopy(gui, _go);
                if (!UiClone.Place(_go, _rect, ref _norm)) return false;
                // Once per size, not per frame.
                if (_rect != _orderedFor) { _orderedFor = _rect; RecycleSystem.Order(gui, _go, _rect); }
                // Re-check the label box whenever the slot changes.
                if (_hit != _labelFor && UiClone.ClampText(_go, _hit)) _labelFor = _hit;
                return true;
            }
            catch (Exception ex)
            {
                _failed = true;
                Plugin.Warn("Coin pouch panel: " + ex.Message);
                return false;
            }
        }

        private static int _shownAmount;

        /// <summary>
        /// Worked examples: 999 gives "999", 12345 gives "12", the separator, then "345", 250000
        /// gives "250k" (integer division), 1500000 gives "1.5M" and 12345678 gives "12M". Only
        /// amounts under 100000 reach the separator branch, so a single separator is enough.
        /// </summary>
        internal static string Format(int n)
        {
            if (n >= 1000000)
            {
                float m = n / 1e6f;
                return m.ToString(n >= 10000000 ? "0" : "0.#", CultureInfo.InvariantCulture) + "M";
            }
            if (n >= 100000) return (n / 1000) + "k";
            string s = n.ToString(CultureInfo.InvariantCulture);
            if (n < 1000) return s;
            return s.Substring(0, s.Length - 3) + Translation.T("cp_sep") + s.Substring(s.Length - 3);
        }

        // ---- tooltip ------------------------------------------------------
        private static float _tipScale = -1f;
        private static GUIStyle _tip;

        /// <summary>
        /// The style is rebuilt only when the UI scale changes by more than 0.01. The text is
        /// rebuilt only when the amount, the config version or the language version changes. The
        /// box opens 18 scaled units below and right of the pointer, flips to the left when it
        /// would run off the right edge, is pushed up at the bottom edge and is clamped at 0.
        /// </summary>
        private static void DrawTooltip(Player p, Vector2 mouse)
        {
            float scale = QolUi.Scale;
            if (_tip == null || Mathf.Abs(_tipScale - scale) > 0.01f)
            {
                _tipScale = scale;
                _tip = new GUIStyle(QolUi.Desc);
                _tip.wordWrap = true;
            }
            int n = Amount(p);
            string text;
            if (_tipText != null && n == _tipAmount && _tipCfg == Cfg.Version && _tipLang == Translation.Version) text = _tipText;
            else
            {
                _tipAmount = n; _tipCfg = Cfg.Version; _tipLang = Translation.Version;
                // "N0" in the invariant culture groups digits with commas, which are then replaced
                // by the translated separator. With "." as the separator, 1234567 shows as
                // "1.234.567".
                _tipText = Translation.T("cp_title") + "\n" + Translation.T("cp_tip",
                    n.ToString("N0", CultureInfo.InvariantCulture).Replace(",", Translation.T("cp_sep")),
                    StackMax());
                text = _tipText;
            }
            float width = 320f * scale;
            float height = QolUi.Height(_tip, text, width - 16f * scale) + 16f * scale;
            float x = mouse.x + 18f * scale, y = mouse.y + 18f * scale;
            if (x + width > Screen.width) x = mouse.x - width - 8f * scale;
            if (y + height > Screen.height) y = Screen.height - height;
            Rect r = new Rect(Mathf.Max(0f, x), Mathf.Max(0f, y), width, height);
            QolUi.Tip(r);
            QolUi.Label(new Rect(r.x + 8f * scale, r.y + 8f * scale, r.width - 16f * scale, r.height - 16f * scale), text, _tip);
        }

        private static string _tipText;
        private static int _tipAmount, _tipCfg = -1, _tipLang = -1;

        // ---- dropping coins into the panel ---------------------------------
        private static int _storedFrame = -100;

        /// <summary>
        /// Returns true when the drag held coins from an inventory and the click is handled here.
        /// With no room left it still returns true but moves nothing and leaves the drag in place.
        /// </summary>
        internal static bool StoreDragged(InventoryGui gui)
        {
            ItemDrop.ItemData item; Inventory src; int stack;
            if (!RecycleSystem.DragState(gui, out item, out src, out stack)) return false;
            if (!IsCoin(item) || src == null) return false;
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            // An out-of-range drag amount falls back to the whole stack.
            if (stack <= 0 || stack > item.m_stack) stack = item.m_stack;
            stack = Mathf.Min(stack, Room(p));
            if (stack <= 0) return true;
            // Counting coins before and after the removal means the pouch gains only what actually
            // left. Dragging 30 from a stack of 100 adds 30.
            int before = CountAll(src);
            if (stack >= item.m_stack) src.RemoveItem(item);
            else src.RemoveItem(item, stack);
            int taken = before - CountAll(src);
            if (taken > 0) Add(p, taken);
            // Lets OnGui recognise the same click and skip withdrawing.
            _storedFrame = Time.frameCount;
            // ClearDrag, not DropItem: there is nothing held to drop.
            RecycleSystem.ClearDrag(gui);
            Effect();
            return true;
        }

        /// <summary>
        /// Sums the stack sizes of every coin item in the inventory; a null inventory counts as 0.
        /// </summary>
        internal static int CountAll(Inventory inv)
        {
            if (inv == null) return 0;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            int s = 0;
            for (int i = 0; i < all.Count; i++) if (IsCoin(all[i])) s += all[i].m_stack;
            return s;
        }

        /// <summary>
        /// Plays the inventory's move-item effect; any error is swallowed.
        /// </summary>
        private static void Effect()
        {
            try {
                InventoryGui gui = InventoryGui.instance;
                if (gui != null && gui.m_moveItemEffects != null)
                    gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity, null, 1f);
            } catch {}
        }

        /// <summary>
        /// Falls back to GameAccess.Center when the player message throws.
        /// </summary>
        private static void Say(Player p, string text)
        {
            try { p.Message(MessageHud.MessageType.Center, text); }
            catch { GameAccess.Center(text); }
        }

        // ---- per-character events -----------------------------------------
        // With the pouch off, its coins go back to the inventory once the
        // settings are known.
        private static float _spawnedAt = -1f;
        /// <summary>
        /// Limits the return check to one run every 3 seconds.
        /// </summary>
        private static float _nextReturn;
        /// <summary>
        /// The player object that _spawnedAt was measured for.
        /// </summary>
        private static Player _spawnedFor;

        /// <summary>
        /// True when ConfigSync reports authority or that the server has the mod, or once 30
        /// seconds have passed since the character appeared.
        /// </summary>
        private static bool SettingsKnown
        {
            get { return ConfigSync.IsAuthority || ConfigSync.ServerHasMod
                    || (_spawnedAt >= 0f && Time.unscaledTime - _spawnedAt > 30f); }
        }

        /// <summary>
        /// Acts only while the pouch is off. It waits 10 seconds after spawning and skips a dead
        /// player, then withdraws whatever fits. The message reports what came back and, when some
        /// did not fit, what remains.
        /// </summary>
        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null) { _spawnedFor = null; return; }
            // New character: the timer is per character.
            if ((object)p != (object)_spawnedFor) { _spawnedFor = p; _spawnedAt = Time.unscaledTime; }
            if (On || Time.unscaledTime < _nextReturn) return;
            _nextReturn = Time.unscaledTime + 3f;
            if (!SettingsKnown || Time.unscaledTime - _spawnedAt < 10f || p.IsDead()) return;
            int have = Amount(p);
            if (have <= 0) return;
            int back = Withdraw(p, have);
            if (back <= 0) return;
            int left = have - back;
            Say(p, Translation.T("cp_returned", Format(back))
                   + (left > 0 ? "\n" + Translation.T("cp_returned_left", Format(left)) : ""));
        }

        /// <summary>
        /// Only the local player's pouch is handled; the patches pass through for any other
        /// character.
        /// </summary>
        internal static bool Active(Player p)
        {
            return On && p != null && (object)p == (object)Player.m_localPlayer;
        }
    }

    /// <summary>
    /// Helpers the patches share for moving coins between the inventory and the count.
    /// </summary>
    internal static class CoinPouchHooks
    {
        // Coins that arrived in the player's inventory go into the pouch.
        internal static void TakeArrived(int n)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            Inventory inv = p.GetInventory();
            int have = CoinPouch.CountAll(inv);
            // Capped by the coins actually in the inventory and by the pouch's room.
            n = Mathf.Min(Mathf.Min(n, have), CoinPouch.Room(p));
            if (n <= 0) return;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            int left = n;
            // Takes stacks from the end of the item list, whole or in part, until n coins are
            // removed.
            for (int i = all.Count - 1; i >= 0 && left > 0; i--)
            {
                ItemDrop.ItemData it = all[i];
                if (!CoinPouch.IsCoin(it)) continue;
                int take = Mathf.Min(left, it.m_stack);
                if (take >= it.m_stack) inv.RemoveItem(it);
                else inv.RemoveItem(it, take);
                left -= take;
            }
            // Recounting makes the pouch gain exactly what left the inventory, whatever RemoveItem
            // did.
            int moved = have - CoinPouch.CountAll(inv);
            if (moved > 0) CoinPouch.Add(p, moved);
        }

        internal static void Spend(Player p, int n)
        {
            // The subtraction is done in long; a result of zero or less removes the key.
            if (n > 0) CoinPouch.SetAmount(p, (long)CoinPouch.Amount(p) - n);
        }
    }

    // The coins in the pouch are added to the local player's inventory weight.
    [HarmonyPatch(typeof(Inventory), "GetTotalWeight")]
    internal static class CoinPouchWeightPatch
    {
        /// <summary>
        /// Adds the weight only to the local player's own inventory, so containers and other
        /// characters are unchanged.
        /// </summary>
        private static void Postfix(Inventory __instance, ref float __result)
        {
            if (!CoinPouch.On) return;
            Player p = Player.m_localPlayer;
            if (p == null || (object)__instance != (object)p.GetInventory()) return;
            __result += CoinPouch.Weight(p);
        }
    }

    // Coins picked up by the local player go straight into the pouch.
    // Load and ShowPickupMessage are reached through reflection.
    [HarmonyPatch(typeof(Humanoid), "Pickup")]
    internal static class CoinPouchPickupPatch
    {
        /// <summary>
        /// Looks up a method that may be non-public and builds an open delegate whose first
        /// argument is the instance. Any lookup or binding failure yields null.
        /// </summary>
        private static D Open<D>(Type type, string name, Type[] args) where D : Delegate
        {
            try
            {
                MethodInfo m = AccessTools.Method(type, name, args, null);
                return m != null ? (D)AccessTools.MethodDelegate<D>(m, null, true) : null;
            }
            catch { return null; }
        }

        private static readonly Action<ItemDrop> LoadDrop = Open<Action<ItemDrop>>(typeof(ItemDrop), "Load", Type.EmptyTypes);

        private static readonly Action<Character, ItemDrop.ItemData, int> PickupMessage =
            Open<Action<Character, ItemDrop.ItemData, int>>(
                typeof(Character), "ShowPickupMessage", new Type[] { typeof(ItemDrop.ItemData), typeof(int) });

        /// <summary>
        /// Returning false skips Humanoid.Pickup with __result set to true, so the pickup counts as
        /// done. Any unmet condition, a missing delegate, a full pouch or an exception returns
        /// true, and the normal pickup into the inventory runs instead. The drop is loaded before
        /// CanPickup is asked, and the world object is destroyed only after the coins are added.
        /// </summary>
        private static bool Prefix(Humanoid __instance, GameObject go, bool autoPickupDelay, ref bool __result)
        {
            try
            {
                Player p = __instance as Player;
                if (!CoinPouch.Active(p) || go == null || p.IsTeleporting() || ZNetScene.instance == null)
                    return true;
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item == null || !CoinPouch.IsCoin(item.m_itemData)) return true;
                if (WardSystem.Active && !WardSystem.LocalMayTake(go.transform.position, false)) return true;
                if (LoadDrop == null) return true;
                LoadDrop.Invoke(item);
                if (!item.CanPickup(autoPickupDelay)) return true;

                int amt = item.m_itemData.m_stack;
                // A stack of zero or less is left to the original method.
                if (amt <= 0) return true;
                // Keep it in the world if the pouch is full; never eat coins.
                if (amt > CoinPouch.Room(p)) return true;

                CoinPouch.Add(p, amt);
                ZNetScene.instance.Destroy(go);
                try { if (PickupMessage != null) PickupMessage.Invoke(p, item.m_itemData, amt); }
                catch { /* cosmetic */ }
                try { if (p.m_pickupEffects != null) p.m_pickupEffects.Create(p.transform.position, Quaternion.identity, null, 1f); }
                catch { /* cosmetic */ }
                __result = true;
                return false;
            }
            catch { return true; }
        }
    }

    // Coins moved from another inventory into the player's go into the pouch.
    // MoveAll never calls MoveItemToThis, so both are patched.
    [HarmonyPatch]
    internal static class CoinPouchMovePatch
    {
        /// <summary>
        /// Yields every overload of MoveItemToThis and MoveAll whose first parameter is an
        /// Inventory, so fromInventory binds in the prefix.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo[] all = typeof(Inventory).GetMethods(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < all.Length; i++)
            {
                MethodInfo m = all[i];
                if (m.Name != "MoveItemToThis" && m.Name != "MoveAll") continue;
                // The first parameter is the source inventory.
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length == 0 || ps[0].ParameterType != typeof(Inventory)) continue;
                yield return m;
            }
        }

        /// <summary>
        /// Records the coin count of the player's inventory before the move. -1 marks a call that
        /// is not tracked: a self-move, another inventory or a failure.
        /// </summary>
        private static void Prefix(Inventory __instance, Inventory fromInventory, out int __state)
        {
            __state = -1;
            try
            {
                Player p = Player.m_localPlayer;
                if (!CoinPouch.Active(p) || fromInventory == null || (object)fromInventory == (object)__instance) return;
                if ((object)__instance != (object)p.GetInventory()) return;
                __state = CoinPouch.CountAll(__instance);
            }
            catch { __state = -1; }
        }

        /// <summary>
        /// With 10 coins before and 60 after, 50 arrived and are passed on to the pouch.
        /// </summary>
        private static void Postfix(Inventory __instance, int __state)
        {
            if (__state < 0) return;
            try
            {
                int arrived = CoinPouch.CountAll(__instance) - __state;
                if (arrived > 0) CoinPouchHooks.TakeArrived(arrived);
            }
            catch { /* cosmetic */ }
        }
    }

    // The store counts the pouch as well as the inventory's coins.
    [HarmonyPatch(typeof(StoreGui), "GetPlayerCoins")]
    internal static class CoinPouchStoreCoinsPatch
    {
        private static void Postfix(ref int __result)
        {
            Player p = Player.m_localPlayer;
            if (!CoinPouch.Active(p)) return;
            // The sum is taken in long and clamped, so the total cannot wrap around.
            __result = (int)Math.Min((long)__result + CoinPouch.Amount(p), int.MaxValue);
        }
    }

    [HarmonyPatch(typeof(StoreGui), "BuySelectedItem")]
    internal static class CoinPouchBuyPatch
    {
        private static void Prefix() { CoinPouch.Buying = true; }
        /// <summary>
        /// A finalizer runs even when the original throws, so the flag is always cleared. Returning
        /// the exception lets it propagate unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception) { CoinPouch.Buying = false; return __exception; }
    }

    // Selling puts the payment in through the inventory; the flag lets the
    // AddItem patch send it to the pouch instead.
    [HarmonyPatch(typeof(StoreGui), "SellItem")]
    internal static class CoinPouchSellPatch
    {
        private static void Prefix() { CoinPouch.Selling = true; }
        /// <summary>
        /// Clears Selling in the same way as the buy finalizer.
        /// </summary>
        private static Exception Finalizer(Exception __exception) { CoinPouch.Selling = false; return __exception; }
    }

    [HarmonyPatch(typeof(Inventory), "RemoveItem", new Type[] { typeof(string), typeof(int), typeof(int), typeof(bool) })]
    internal static class CoinPouchPayPatch
    {
        // While buying, the pouch pays first; the inventory covers the rest.
        private static bool Prefix(Inventory __instance, string name, ref int amount)
        {
            // Lowers the requested amount by what the pouch pays. For a price of 100, a pouch
            // holding 70 pays 70 and the inventory is asked for 30. A pouch holding 150 pays all
            // 100, keeps 50, and the original is skipped.
            if (!CoinPouch.Buying || name != CoinPouch.CoinName) return true;
            try
            {
                Player p = Player.m_localPlayer;
                if (!CoinPouch.Active(p) || (object)__instance != (object)p.GetInventory()) return true;
                int take = Mathf.Min(CoinPouch.Amount(p), amount);
                if (take <= 0) return true;
                CoinPouchHooks.Spend(p, take);
                amount -= take;
                return amount > 0;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] {
        typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(bool), typeof(bool) })]
    internal static class CoinPouchSalePatch
    {
        // The pouch holds the coins rather than the inventory, so no item is returned.
        private static bool Prefix(Inventory __instance, string name, int stack, ref ItemDrop.ItemData __result)
        {
            // A null __result tells the caller no item was added to the inventory.
            if (!CoinPouch.Selling || stack <= 0) return true;
            try
            {
                Player p = Player.m_localPlayer;
                if (!CoinPouch.Active(p) || (object)__instance != (object)p.GetInventory()) return true;
                ItemDrop coin = CoinPouch.Coin();
                // Compared with the prefab object's name, which is what AddItem receives here.
                if (coin == null || name != coin.gameObject.name) return true;
                // A full pouch leaves the payment to the original, so it lands in the inventory.
                if (stack > CoinPouch.Room(p)) return true;
                CoinPouch.Add(p, stack);
                __result = null;
                return false;
            }
            catch { return true; }
        }
    }

    // Unless the pouch is kept on death, its coins go back into the inventory
    // just before the tombstone is built.
    [HarmonyPatch(typeof(Player), "CreateTombStone")]
    internal static class CoinPouchDeathPatch
    {
        /// <summary>
        /// Moves into the inventory whatever fits, so it is included when the tombstone takes the
        /// inventory; the rest stays in the pouch. Errors are swallowed so that the death goes
        /// ahead.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            try
            {
                if (!CoinPouch.Active(__instance)) return;
                if (Cfg.CoinPouchKeepOnDeath != null && Cfg.CoinPouchKeepOnDeath.Value) return;
                int have = CoinPouch.Amount(__instance);
                if (have <= 0) return;
                // What fits goes into the tombstone with the rest; the
                // overflow stays in the pouch.
                CoinPouch.Withdraw(__instance, have);
            }
            catch { /* a death is never blocked for this */ }
        }
    }

    // Dragging coins onto the panel banks them whole.
    [HarmonyPatch(typeof(InventoryGui), "UpdateItemDrag")]
    internal static class CoinPouchDragPatch
    {
        /// <summary>
        /// On a left click over the panel, a successful store skips UpdateItemDrag for that frame.
        /// Otherwise dragging proceeds as usual.
        /// </summary>
        private static bool Prefix(InventoryGui __instance)
        {
            if (!CoinPouch.On) return true;
            try
            {
                if (!ZInput.GetMouseButtonDown(0) || !CoinPouch.PointerOver()) return true;
                return !CoinPouch.StoreDragged(__instance);
            }
            catch { return true; }
        }
    }
}
