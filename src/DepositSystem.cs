/*
 * Moves items from the player's inventory into nearby containers that already hold an item of the
 * same name. Run, debounced to 0.3 s, starts a pass. RunOnce walks a snapshot of the inventory and
 * fills each matching container up to its free space. When a container claim is still pending,
 * RunOnce schedules up to two retries, and Tick starts each one 1.7 s later. Items a container
 * does not accept go back into the inventory or are dropped at the player.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace UltimateQOL
{
    internal static class DepositSystem
    {
        private static readonly List<Container> Containers = new List<Container>(32);
        private static readonly List<ItemDrop.ItemData> Snapshot = new List<ItemDrop.ItemData>(64);
        private static readonly HashSet<Container> Touched = new HashSet<Container>();
        private static float _lastRun = -10f;
        /// <summary>
        /// -1 means no retry is scheduled.
        /// </summary>
        private static float _retryAt = -1f;
        /// <summary>
        /// Retries made since the last Run; RunOnce caps them at 2.
        /// </summary>
        private static int _retries;

        internal static void Run(Player player)
        {
            if (player == null || !Cfg.DepositEnabled.Value) return;
            // A press within 0.3 s of the previous pass, retries included, is ignored.
            if (Time.time - _lastRun < 0.3f) return;
            _retries = 0;
            RunOnce(player);
        }

        internal static void Tick()
        {
            if (_retryAt < 0f || Time.time < _retryAt) return;
            _retryAt = -1f;
            Player p = Player.m_localPlayer;
            // A scheduled retry is dropped if the player is gone, dead, or deposit is turned off.
            if (p == null || p.IsDead() || !Cfg.DepositEnabled.Value) return;
            RunOnce(p);
        }

        private static void RunOnce(Player player)
        {
            _lastRun = Time.time;
            // Cleared first, so only claims requested during this pass trigger a retry.
            ContainerRegistry.PlayerClaimPending = false;
            ContainerRegistry.Query(player.transform.position, Cfg.StorageRange.Value, false, player.GetPlayerID(), Containers);
            if (Containers.Count == 0)
            {
                GameAccess.Message(Translation.T("deposit_none_near"));
                return;
            }

            Inventory own = player.GetInventory();
            Snapshot.Clear();
            // Snapshot, because removal changes the live item list during the loop.
            Snapshot.AddRange(own.GetAllItems());
            Touched.Clear();
            int moved = 0;
            try
            {
                for (int s = 0; s < Snapshot.Count; s++)
                {
                    ItemDrop.ItemData item = Snapshot[s];
                    if (item == null || item.m_shared == null || item.m_stack <= 0) continue;
                    // Equipped items, protected or extra slots, and backpacks with contents stay
                    // with the player.
                    if (item.m_equipped) continue;
                    if (player.IsItemEquiped(item)) continue;
                    if (ProtectedSlots.IsProtected(player, item.m_gridPos.x, item.m_gridPos.y)) continue;
                    if (ExtraSlots.IsSlotItem(own, item)) continue;
                    if (BackpacksCompat.HasContents(item)) continue;
                    // Skips items already gone from the inventory.
                    if (!own.GetAllItems().Contains(item)) continue;

                    int left = item.m_stack;
                    // Copy taken before removal; the copy is what is added to containers, returned
                    // to the inventory, or dropped.
                    ItemDrop.ItemData proto = item.Clone();
                    for (int ci = 0; ci < Containers.Count && left > 0; ci++)
                    {
                        Container container = Containers[ci];
                        Inventory inv = container.GetInventory();
                        if (inv == null || inv == own) continue;
                        // Only containers already holding this item by name receive it.
                        if (!inv.ContainsItemByName(proto.m_shared.m_name)) continue;
                        if (ContainerRegistry.FreeSpaceFor(inv, proto) <= 0) continue;
                        if (!ContainerRegistry.PrepareWrite(container)) continue;
                        if (!ContainerRegistry.Usable(container, false, player.GetPlayerID())) continue;
                        // Checked again after PrepareWrite and Usable.
                        if (!inv.ContainsItemByName(proto.m_shared.m_name)) continue;
                        int space = Mathf.Min(left, ContainerRegistry.FreeSpaceFor(inv, proto));
                        if (space <= 0) continue;
                        // Stops when the item has left or shrunk below the amount to move.
                        if (!own.GetAllItems().Contains(item) || item.m_stack < space) break;
                        if (!own.RemoveItem(item, space)) break;
                        left -= space;
                        // Removed first, then added. Example: space 20 and added 15 leave a spill
                        // of 5; if the inventory takes back 3, the last 2 are dropped above the
                        // player in stacks of at most the max stack size.
                        int added = ContainerRegistry.AddExact(inv, proto, space);
                        if (added < space)
                        {
                            int spill = space - added;
                            int covered = ContainerRegistry.AddExact(own, proto, spill);
                            if (covered < spill)
                            {
                                int drop = spill - covered;
                                int dropStack = Mathf.Max(1, proto.m_shared.m_maxStackSize);
                                try
                                {
                                    while (drop > 0)
                                    {
                                        int take = Mathf.Min(dropStack, drop);
                                        ItemDrop.DropItem(proto, take, player.transform.position + Vector3.up, Quaternion.identity);
                                        drop -= take;
                                    }
                                }
                                catch (System.Exception e)
                                {
                                    Plugin.Warn("Deposit could not return " + drop + " " + proto.m_shared.m_name + ": " + e.Message);
                                }
                            }
                        }
                        // Only what reached a container counts as moved.
                        moved += added;
                        if (added > 0)
                        {
                            Touched.Add(container);
                            if (Cfg.DepositFeedback.Value) DepositFeedback.Flash(container, proto.m_shared.m_name, added);
                        }
                        // A short add ends this item's deposit; its shortfall was already returned
                        // above.
                        if (added != space) break;
                    }
                }
            }
            finally
            {
                Snapshot.Clear();
                Containers.Clear();
            }
            // At most two retries follow one Run.
            bool retry = ContainerRegistry.PlayerClaimPending && _retries < 2;
            if (retry)
            {
                _retries++;
                _retryAt = Time.time + 1.5f + 0.2f;
            }
            if (moved > 0)
            {
                NearbyCounts.InvalidateAll();
                GameAccess.Message(Translation.T("deposit_done", moved, Touched.Count));
            }
            else if (!retry) GameAccess.Message(Translation.T("deposit_nothing"));
            Touched.Clear();
        }

    }

}
