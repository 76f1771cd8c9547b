/*
 * Moves loose items from the player's inventory into nearby containers that already hold an item
 * of the same name. Run throttles calls to one pass per 0.3 s and resets the retry count. RunOnce
 * queries the containers in range, walks a snapshot of the player's items and fills matching
 * containers in query order. Any units a container refuses go back to the player or are dropped at
 * their feet. When ContainerRegistry reports a claim still pending after a pass, a deferred pass
 * is scheduled for Tick, polled each update, to start once due; at most two follow one Run. The
 * static collections are buffers shared by every pass.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    internal static class DepositSystem
    {
        /// <summary>
        /// Filled by ContainerRegistry.Query with the containers in range and cleared in the
        /// finally block, so no container reference outlives a pass.
        /// </summary>
        private static readonly List<Container> Containers = new List<Container>(32);
        /// <summary>
        /// Copy of the player's item list taken before anything moves, so removing items from the
        /// live inventory during the loop does not shift this iteration.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> Snapshot = new List<ItemDrop.ItemData>(64);
        /// <summary>
        /// Containers that accepted at least one item this pass; its count goes into the done
        /// message.
        /// </summary>
        private static readonly HashSet<Container> Touched = new HashSet<Container>();

        /// <summary>
        /// Starts at -10 so the first Run is never held back by the 0.3 s throttle.
        /// </summary>
        private static float _lastRun = -10f;
        // Deferred retries for containers whose ownership claim was still pending.
        private static int _retries;
        /// <summary>
        /// A negative value means no deferred pass is scheduled.
        /// </summary>
        private static float _retryAt = -1f;

        /// <summary>
        /// Clearing _retries here gives each manual run a fresh budget of two deferred passes;
        /// deferred passes go straight to RunOnce and keep counting.
        /// </summary>
        internal static void Run(Player player)
        {
            if (player == null || !Cfg.DepositEnabled.Value) return;
            // RunOnce sets _lastRun, so a call 0.2 s after any pass, deferred ones included, is
            // ignored.
            if (Time.time - _lastRun < 0.3f) return;
            _retries = 0;
            RunOnce(player);
        }

        // Called from OnUpdate: runs the one deferred retry once it is due.
        internal static void Tick()
        {
            if (_retryAt < 0f || Time.time < _retryAt) return;
            // Cleared before RunOnce so this retry fires only once; RunOnce may schedule the next
            // one.
            _retryAt = -1f;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead() || !Cfg.DepositEnabled.Value) return;
            RunOnce(p);
        }

        private static void RunOnce(Player player)
        {
            _lastRun = Time.time;
            // Reset so the flag reflects only claims left pending by this pass.
            ContainerRegistry.PlayerClaimPending = false;
            ContainerRegistry.Query(player.transform.position, Cfg.StorageRange.Value, false, player.GetPlayerID(), Containers);
            if (Containers.Count == 0)
            {
                GameAccess.Message(Translation.T("deposit_none_near"));
                return;
            }

            Inventory playerInv = player.GetInventory();
            Snapshot.Clear();
            Snapshot.AddRange(playerInv.GetAllItems());
            Touched.Clear();
            int moved = 0;

            try
            {
                for (int s = 0; s < Snapshot.Count; s++)
                {
                    ItemDrop.ItemData item = Snapshot[s];
                    if (item == null || item.m_shared == null || item.m_stack <= 0) continue;
                    // Equipped items, items in protected cells and items in extra slots stay with
                    // the player.
                    if (item.m_equipped || player.IsItemEquiped(item)) continue;
                    if (ProtectedSlots.IsProtected(player, item.m_gridPos.x, item.m_gridPos.y)) continue;
                    if (ExtraSlots.IsSlotItem(playerInv, item)) continue;
                    // Reload guard: a stale snapshot entry might have been consumed/changed.
                    if (!playerInv.GetAllItems().Contains(item)) continue;

                    int remaining = item.m_stack;
                    // The clone keeps the item's properties for every add below, even after the
                    // original stack shrinks or leaves the inventory.
                    ItemDrop.ItemData template = item.Clone();

                    for (int d = 0; d < Containers.Count && remaining > 0; d++)
                    {
                        Container cont = Containers[d];
                        Inventory inv = cont.GetInventory();
                        if (inv == null || inv == playerInv) continue;
                        // Only containers already holding an item with this name receive it.
                        if (!inv.ContainsItemByName(template.m_shared.m_name)) continue;

                        if (ContainerRegistry.FreeSpaceFor(inv, template) <= 0) continue;

                        // Prepare the container for writing before the first add to it.
                        if (!ContainerRegistry.PrepareWrite(cont)) continue;
                        // Re-verify the container after preparing it.
                        if (!ContainerRegistry.Usable(cont, false, player.GetPlayerID()) || !inv.ContainsItemByName(template.m_shared.m_name)) continue;

                        // With 30 remaining and room for 20, this moves 20 and the next matching
                        // container gets the other 10.
                        int moveAmount = Mathf.Min(remaining, ContainerRegistry.FreeSpaceFor(inv, template));
                        if (moveAmount <= 0) continue;

                        // The snapshot may be stale: re-check the item before removing it.
                        if (!playerInv.GetAllItems().Contains(item) || item.m_stack < moveAmount) break;
                        // If removal fails the loop stops and the item stays with the player.
                        if (!playerInv.RemoveItem(item, moveAmount)) break;

                        // The full amount counts as handled because it left the player; any
                        // shortfall below is returned or dropped, not offered to the next
                        // container.
                        remaining -= moveAmount;
                        int placed = ContainerRegistry.AddExact(inv, template, moveAmount);
                        if (placed < moveAmount)
                        {
                            // The container took fewer than predicted: hand the rest back
                            // to the player, and drop whatever does not fit there either.
                            int returned = moveAmount - placed;
                            int taken = ContainerRegistry.AddExact(playerInv, template, returned);
                            if (taken < returned)
                            {
                                int unplaced = returned - taken;
                                // The floor of 1 keeps the drop loop from spinning when the max
                                // stack size is zero.
                                int stackMax = Mathf.Max(1, template.m_shared.m_maxStackSize);
                                try
                                {
                                    while (unplaced > 0)
                                    {
                                        int spawn = Mathf.Min(stackMax, unplaced);
                                        // Drops in stacks of at most stackMax just above the
                                        // player: 120 units with a max of 50 drop as 50, 50 and
                                        // 20.
                                        ItemDrop.DropItem(template, spawn, player.transform.position + Vector3.up, Quaternion.identity);
                                        unplaced -= spawn;
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    Plugin.Warn("Deposit could not return " + unplaced + " " + template.m_shared.m_name + ": " + ex.Message);
                                }
                            }
                        }
                        // Counts only what the container accepted.
                        moved += placed;

                        if (placed > 0)
                        {
                            Touched.Add(cont);
                            if (Cfg.DepositFeedback.Value) DepositFeedback.Flash(cont, template.m_shared.m_name, placed);
                        }

                        // After a shortfall this item is done; units not yet removed stay with the
                        // player.
                        if (placed != moveAmount) break; // inventory full, give up on this item
                    }
                }
            }
            finally
            {
                // Runs even if a move throws, so the buffers never carry entries into the next
                // pass.
                Snapshot.Clear();
                Containers.Clear();
            }

            // Retry later when a container's ownership claim had not resolved
            // during the scan, capped at 2 retries.
            bool retry = ContainerRegistry.PlayerClaimPending && _retries < 2;
            if (retry)
            {
                _retries++;
                // The deferred pass becomes due 1.7 s from now.
                _retryAt = Time.time + 1.5f + 0.2f;
            }

            if (moved > 0)
            {
                // Touched containers changed live; the player's own inventory changed too.
                NearbyCounts.InvalidateAll();
                GameAccess.Message(Translation.T("deposit_done", moved, Touched.Count));
            }
            else if (!retry)
            {
                // When nothing moved but a retry is pending, no message is shown yet, so the retry
                // can still report.
                GameAccess.Message(Translation.T("deposit_nothing"));
            }
            Touched.Clear();
        }
    }
}
