using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // "Send all to base": with a cart or a ship open, send everything from it in one go into
    // nearby chests. A chest that is already full is not touched at all - never even asked -
    // so the server does not spam "full" on every chest near the cart. Items go out until the
    // destinations are full; what does not fit stays in the cart, for the user to decide.
    internal static class CartUnload
    {
        static readonly FieldInfo CurrentF = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        static readonly List<Container> Chests = new List<Container>(32);
        static readonly List<ItemDrop.ItemData> Snapshot = new List<ItemDrop.ItemData>(64);
        static readonly HashSet<Container> Touched = new HashSet<Container>();
        static float _lastRun = -10f;
        static float _retryAt = -1f;
        static int _retries;
        static Container _retryCart;
        static Container _shipFor;
        static bool _shipIs;
        static bool _ship; // last decision, for messages

        internal static bool CartsOn => Cfg.CartUnload != null && Cfg.CartUnload.Value;
        internal static bool ShipsOn => Cfg.ShipUnload != null && Cfg.ShipUnload.Value;

        // The cart, or the ship, whose inventory the player has open - nothing else.
        static Container OpenVehicle(InventoryGui gui, out bool ship)
        {
            ship = false;
            if (gui == null || CurrentF == null || !InventoryGui.IsVisible() || !gui.IsContainerOpen()) return null;
            var current = CurrentF.GetValue(gui) as Container;
            if (current == null) return null;
            if (current.m_wagon != null)
                return CartsOn ? current : null;
            if (IsShip(current))
            {
                ship = true;
                return ShipsOn ? current : null;
            }
            return null;
        }

        // Cached for the last chest asked - GetComponentInParent would otherwise run every OnGui.
        static bool IsShip(Container c)
        {
            if (c == _shipFor) return _shipIs;
            bool single = c.m_rootObjectOverride != null && c.m_rootObjectOverride.GetComponent<Ship>() != null;
            bool result = single || c.GetComponentInParent<Ship>() != null;
            _shipFor = c;
            _shipIs = result;
            return result;
        }

        internal static void OnGui()
        {
            if (!CartsOn && !ShipsOn) { UnloadPanel.Hide(); return; }
            var gui = InventoryGui.instance;
            var vehicle = OpenVehicle(gui, out _ship);
            if (vehicle == null)
            {
                _retryAt = -1f;
                UnloadPanel.Hide();
                return;
            }
            var me = Player.m_localPlayer;
            if (me == null) return;
            if (_retryAt >= 0f && Time.time >= _retryAt && _retryCart == vehicle)
            {
                _retryAt = -1f;
                Run(me, vehicle);
            }
            // The panel's own clone button when it is placed; the overlay button otherwise.
            bool fromPanel;
            if (UnloadPanel.Run(gui, out fromPanel))
            {
                if (fromPanel) Unload(me, vehicle);
                return;
            }
            Rect barRect;
            if (!QolUi.ScreenRect(gui.m_container, out barRect)) return;
            float s = QolUi.Scale;
            string label = Translation.T("cu_send");
            float bh = Mathf.Round(26f * s);
            float bw = Mathf.Round(Mathf.Max(92f * s, QolUi.Width(GameSkin.ButtonText ?? QolUi.Name, label) + 20f * s));
            float by = Mathf.Min(barRect.yMax - bh * 0.5f, Screen.height - bh - 2f);
            var rect = new Rect(barRect.x + Mathf.Round(10f * s), by, bw, bh);
            if (QolUi.Button(rect, label, 1)) Unload(me, vehicle);
        }

        static void Unload(Player me, Container cart)
        {
            if (Time.time - _lastRun < 0.4f) return; // an explicit new attempt, not a spam
            _retries = 0;
            Run(me, cart);
        }

        static void Run(Player me, Container cart)
        {
            _lastRun = Time.time;
            var src = cart != null ? cart.GetInventory() : null;
            ZNetView view = null;
            if (cart != null)
            {
                if (cart.m_rootObjectOverride != null) view = cart.m_rootObjectOverride.GetComponent<ZNetView>();
                if (view == null) view = cart.GetComponentInParent<ZNetView>();
            }
            if (src == null || view == null || !view.IsValid())
            {
                if (me != null) me.Message(MessageHud.MessageType.Center, Translation.T("as_wait"));
                return;
            }
            if (!view.IsOwner())
            {
                me.Message(MessageHud.MessageType.Center, Translation.T("as_wait"));
                return;
            }
            string k = _ship ? "su_" : "cu_";
            if (src.NrOfItems() == 0)
            {
                me.Message(MessageHud.MessageType.Center, Translation.T(k + "empty"));
                return;
            }
            // Reset per run - a left-over claim must not carry over.
            ContainerRegistry.PlayerClaimPending = false;
            var rangeCfg = _ship ? Cfg.ShipUnloadRange : Cfg.CartUnloadRange;
            float r = rangeCfg != null ? Mathf.Clamp(rangeCfg.Value, 1f, 50f) : 20f;
            ContainerRegistry.Query(cart.transform.position, r, false, me.GetPlayerID(), Chests);
            // Never the cart itself, never another cart or ship, never the very same storage.
            for (int i = Chests.Count - 1; i >= 0; i--)
            {
                var c = Chests[i];
                if (c == null || c == cart || c.m_wagon != null || IsShip(c) || c.GetInventory() == src)
                    Chests.RemoveAt(i);
            }
            if (Chests.Count == 0)
            {
                me.Message(MessageHud.MessageType.Center, Translation.T(k + "none_near"));
                return;
            }

            // Snapshot of what is in the cart now: unloading starts from here, so items that
            // land on the source mid-unload are never pushed.
            Snapshot.Clear();
            Snapshot.AddRange(src.GetAllItems());
            Touched.Clear();
            int moved = 0;
            try
            {
                for (int i = 0; i < Snapshot.Count; i++)
                {
                    var stack = Snapshot[i];
                    if (stack == null || stack.m_shared == null || stack.m_stack <= 0
                        || BackpacksCompat.HasContents(stack) || !src.GetAllItems().Contains(stack)) continue;
                    int left = stack.m_stack;
                    var item = stack.Clone();
                    for (int ci = 0; ci < Chests.Count && left > 0; ci++)
                    {
                        var chest = Chests[ci];
                        var to = chest.GetInventory();
                        if (to == null) continue;
                        if (!to.ContainsItemByName(item.m_shared.m_name)) continue;
                        if (ContainerRegistry.FreeSpaceFor(to, item) <= 0) continue;
                        // Full chests are skipped before anything is sent - never even asked.
                        if (!ContainerRegistry.PrepareWrite(chest)) continue;
                        if (!ContainerRegistry.Usable(chest, false, me.GetPlayerID())) continue;
                        // Re-read after prepare.
                        if (!to.ContainsItemByName(item.m_shared.m_name)) continue;
                        int amount = Mathf.Min(left, ContainerRegistry.FreeSpaceFor(to, item));
                        if (amount <= 0) continue;
                        // Only the part the cart actually sent is removed from it.
                        if (!src.GetAllItems().Contains(stack) || stack.m_stack < amount
                            || !src.RemoveItem(stack, amount)) break;
                        left -= amount;
                        int added = ContainerRegistry.AddExact(to, item, amount);
                        if (added < amount) GiveBack(src, item, amount - added, cart.transform.position);
                        moved += added;
                        if (added > 0)
                        {
                            Touched.Add(chest);
                            DepositFeedback.UnloadIn(chest, item.m_shared.m_name, added);
                            DepositFeedback.UnloadOut(cart, item.m_shared.m_name, added);
                        }
                        if (added != amount) break;
                    }
                }
            }
            finally
            {
                Snapshot.Clear();
                Chests.Clear();
            }
            // A claim still pending -> once more.
            bool retry = ContainerRegistry.PlayerClaimPending && _retries < 2;
            if (retry)
            {
                _retries++;
                _retryCart = cart;
                _retryAt = Time.time + 1.7f;
            }
            if (moved > 0)
            {
                NearbyCounts.InvalidateAll();
                string msg = Translation.T("cu_done", moved, Touched.Count);
                if (src.NrOfItems() > 0 && !retry) msg += " " + Translation.T(k + "left");
                me.Message(MessageHud.MessageType.Center, msg);
            }
            else if (!retry) me.Message(MessageHud.MessageType.Center, Translation.T(k + "nothing"));
            Touched.Clear();
        }

        // What a round-trip could not place goes back into the vehicle (it was just taken out
        // of there). If that too fails, it is dropped at the vehicle.
        static void GiveBack(Inventory src, ItemDrop.ItemData template, int count, Vector3 at)
        {
            int kept = ContainerRegistry.AddExact(src, template, count);
            int lost = count - kept;
            if (lost <= 0) return;
            int step = Mathf.Max(1, template.m_shared.m_maxStackSize);
            try
            {
                while (lost > 0)
                {
                    int n = Mathf.Min(step, lost);
                    ItemDrop.DropItem(template, n, at + Vector3.up, Quaternion.identity);
                    lost -= n;
                }
            }
            catch (System.Exception e)
            {
                Plugin.Warn("Cart unload could not return " + lost + " " + template.m_shared.m_name + ": " + e.Message);
            }
        }
    }
}
