/*
 * Keeps the list of tracked containers and decides which of them may be read or written.
 * Containers enter through Add and leave through Remove, which ContainerTracker.OnDestroy calls.
 * Query returns usable containers in range, nearest first, and PlayerReady, IsReady and
 * PrepareWrite gate access on network ownership. A freshly claimed container is held back for
 * ClaimSettle seconds, and the ClaimedAt timestamps are shared by all of these gates. FreeSpaceFor
 * and AddExact size and perform the actual inserts, and Version rises on every change so that
 * callers can tell when results they cached have gone stale.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Replaces FindObjectsOfType<Container> sweeps with a live-maintained list (Harmony Awake/OnDestroy). Version changes on every
    // registry change so callers can cache what they built from it.
    internal static class ContainerRegistry
    {
        /// <summary>
        /// Order is not stable, because Remove swaps the last entry into the freed slot.
        /// </summary>
        private static readonly List<Container> All = new List<Container>(512);
        /// <summary>
        /// Lets the Inventory.Changed patch tell cheaply whether an inventory belongs to a tracked
        /// container.
        /// </summary>
        private static readonly HashSet<Inventory> Inventories = new HashSet<Inventory>();
        internal static int Version;

        struct Candidate { internal Container Container; internal float Distance; }
        /// <summary>
        /// Reused by Query on every call, so Query must not run re-entrantly.
        /// </summary>
        private static readonly List<Candidate> Candidates = new List<Candidate>(64);

        private static readonly System.Comparison<Candidate> CompareDistance =
            (a, b) => a.Distance.CompareTo(b.Distance);

        internal static int Count => All.Count;

        internal static void Add(Container c)
        {
            // The linear Contains check keeps a container from being listed twice if Add runs
            // again for it.
            if (c == null || All.Contains(c)) return;
            All.Add(c);
            Inventory inv = c.GetInventory();
            if (inv != null) Inventories.Add(inv);
            Version++;
        }

        internal static void Remove(Container c)
        {
            if (c != null)
            {
                // Drops any claim timestamp so a later object that reuses the instance id starts
                // without one.
                ClaimedAt.Remove(c.GetInstanceID());
                Inventory inv = c.GetInventory();
                if (inv != null) Inventories.Remove(inv);
            }
            // Swap-remove: with [A,B,C,D], removing B copies D into slot 1 and trims the end,
            // giving [A,D,C] without shifting the rest of the list.
            int i = All.IndexOf(c);
            if (i >= 0)
            {
                int last = All.Count - 1;
                All[i] = All[last];
                All.RemoveAt(last);
            }
            // Version rises even when the container was not found, so callers always rebuild after
            // a removal.
            Version++;
        }

        internal static void Clear()
        {
            All.Clear();
            Inventories.Clear();
            Version++;
        }

        internal static void Touch() => Version++;

        internal static bool Tracked(Inventory inv) => inv != null && Inventories.Contains(inv);

        /// <summary>Snapshot all containers (caller reuses dst; nulls compacted away).</summary>
        internal static void Snapshot(List<Container> dst)
        {
            // dst is cleared first, so a caller's previous contents never mix with the new
            // snapshot.
            dst.Clear();
            for (int i = 0; i < All.Count; i++)
                if (All[i] != null) dst.Add(All[i]);
        }

        /// <summary>Closest-first, in range, filtered to usable ones only.</summary>
        internal static void Query(Vector3 center, float range, bool automation, long playerId, List<Container> result)
        {
            result.Clear();
            Candidates.Clear();
            float r2 = range * range;

            // Walking backwards lets RemoveAt drop destroyed entries without skipping the next
            // element.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                Container c = All[i];
                if (c == null) { All.RemoveAt(i); Version++; continue; }  // lazy drop anything destroyed but not yet removed

                float d2 = (c.transform.position - center).sqrMagnitude;

                if (d2 > r2) continue;
                if (!Usable(c, automation, playerId)) continue;
                Candidates.Add(new Candidate { Container = c, Distance = d2 });
            }

            // Sorted on squared distance, which gives the same order as true distance; for
            // example, 4 (2 m) comes before 9 (3 m).
            Candidates.Sort(CompareDistance);
            for (int i = 0; i < Candidates.Count; i++) result.Add(Candidates[i].Container);
        }

        /// <summary>The single "can we take from this" test, shared by every caller that reads or writes containers.</summary>
        internal static bool Usable(Container c, bool automation, long playerId)
        {
            // Cheap network and inventory checks come first, and the ward and ship lookups only
            // run for containers that pass them.
            ZNetView nv = GameAccess.NView(c);
            if (nv == null || !nv.IsValid()) return false;
            if (c.GetInventory() == null) return false;
            if (GameAccess.BusyForOthers(c, nv)) return false;
            if (ChestIgnore.Ignored(nv)) return false;
            if (automation && c.IsInUse()) return false;  // someone else is in this chest
            if (!GameAccess.PrivacyAllows(c, playerId, automation)) return false;
            // a manual action respects ward access
            if (!automation && c.m_checkGuardStone)
            {
                // Any exception from the ward check counts as no access.
                try { if (!PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) return false; }
                catch { return false; }
            }
            // Only a cart this client does not own is refused, and only while it is in use or
            // attached.
            if (c.m_wagon != null && !nv.IsOwner())
                if (c.m_wagon.InUse() || c.m_wagon.IsAttached()) return false;  // a cart someone else is pulling or using
            // a container on a ship someone else owns is left alone while players are aboard
            if (c.m_rootObjectOverride != null && !nv.IsOwner())
            {
                Ship ship = c.m_rootObjectOverride.GetComponent<Ship>();
                if (ship != null && ship.HasPlayerOnboard()) return false;
            }
            return true;
        }

        // Ownership claims: a freshly claimed container is only read or written after ClaimSettle seconds.
        private static readonly Dictionary<int, float> ClaimedAt = new Dictionary<int, float>();
        /// <summary>
        /// Time of the last ownership request per container, which throttles PlayerReady to one
        /// request every 2 s.
        /// </summary>
        private static readonly Dictionary<int, float> LastClaimTry = new Dictionary<int, float>();
        private static readonly List<Container> WarmList = new List<Container>(32);
        /// <summary>
        /// Item names collected by ClaimHolding, cleared again when it finishes.
        /// </summary>
        private static readonly HashSet<string> WarmNames = new HashSet<string>(StringComparer.Ordinal);
        internal const float ClaimSettle = 1.5f;
        internal static bool ClaimPending;        // a write was held back while events were suppressed
        internal static bool PlayerClaimPending;  // a write was held back for a player action
        internal static bool PlayerImmediate;     // player actions may write into a container whose claim has not settled yet

        /// <summary>Claims a remote container at most once every 2s; true only once we own it and the claim has settled.</summary>
        internal static bool PlayerReady(Container c)
        {
            // Never writes anything. It either starts a claim or reports whether an owned
            // container's claim has settled.
            ZNetView nv = GameAccess.NView(c);
            if (nv == null || !nv.IsValid()) return false;
            int id = c.GetInstanceID();
            float now = Time.time;
            if (!nv.IsOwner())
            {
                float tried;
                // Throttle example: a request at 10.0 s blocks any new one until 12.0 s, so at
                // 11.5 s this returns false.
                if (LastClaimTry.TryGetValue(id, out tried) && now - tried < 2f) return false;
                if (GameAccess.BusyForOthers(c, nv)) return false;
                // The whole table is dropped once it passes 512 entries, which resets the throttle
                // for every container.
                if (LastClaimTry.Count > 512) LastClaimTry.Clear();
                LastClaimTry[id] = now;
                nv.ClaimOwnership();
                // A timestamp is recorded only if ownership actually changed hands during this
                // call.
                if (nv.IsOwner()) RememberClaim(id, now);
                // Returns false even after a successful claim, because the settle delay starts
                // now.
                return false;
            }
            float claimed;
            if (ClaimedAt.TryGetValue(id, out claimed))
            {
                // Claimed at 20.0 s: at 21.0 s only 1.0 s has passed, which is under 1.5, so
                // false; at 21.6 s the entry is removed and true is returned.
                if (now - claimed < ClaimSettle) return false;
                ClaimedAt.Remove(id);
            }
            return true;
        }

        internal static bool IsReady(Container c)
        {
            ZNetView nv = GameAccess.NView(c);
            // Read-only counterpart of PlayerReady. It never claims and never removes the
            // timestamp.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return false;
            float claimed;
            return !ClaimedAt.TryGetValue(c.GetInstanceID(), out claimed) || Time.time - claimed >= ClaimSettle;
        }

        internal static float SettleLeft(Container c)
        {
            ZNetView nv = GameAccess.NView(c);
            // An unowned container reports the full settle time, since any claim on it would start
            // from zero.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return ClaimSettle;
            float claimed;
            if (!ClaimedAt.TryGetValue(c.GetInstanceID(), out claimed)) return 0f;
            // Claimed at 5.0 s and asked at 5.4 s gives 1.5 − 0.4 = 1.1 s left, which is clamped
            // at zero once the claim has settled.
            return Mathf.Max(0f, ClaimSettle - (Time.time - claimed));
        }

        /// <summary>Starts claims on nearby not-ready containers that hold any of the given requirements.</summary>
        internal static void ClaimHolding(Player player, float range, Piece.Requirement[] reqs)
        {
            // Only containers that are not yet ready and that hold one of the requirement names
            // get a claim, so nearby chests unrelated to the recipe are left alone.
            if (player == null || reqs == null || reqs.Length == 0) return;
            WarmNames.Clear();
            for (int i = 0; i < reqs.Length; i++)
            {
                Piece.Requirement req = reqs[i];
                if (req != null && req.m_resItem != null && req.m_resItem.m_itemData != null && req.m_resItem.m_itemData.m_shared != null)
                    WarmNames.Add(req.m_resItem.m_itemData.m_shared.m_name);
            }
            if (WarmNames.Count == 0) return;
            // automation is false here, so ward and privacy rules for manual actions apply.
            Query(player.transform.position, range, false, player.GetPlayerID(), WarmList);
            try
            {
                for (int i = 0; i < WarmList.Count; i++)
                {
                    Container c = WarmList[i];
                    if (IsReady(c)) continue;
                    Inventory inv = c.GetInventory();
                    if (inv == null) continue;
                    List<ItemDrop.ItemData> items = inv.GetAllItems();
                    for (int j = 0; j < items.Count; j++)
                    {
                        ItemDrop.ItemData d = items[j];
                        if (d != null && d.m_shared != null && WarmNames.Contains(d.m_shared.m_name))
                        {
                            // PlayerReady's 2 s throttle stops repeated calls from flooding
                            // ownership requests.
                            PlayerReady(c);
                            break;
                        }
                    }
                }
            }
            finally { WarmList.Clear(); WarmNames.Clear(); }
        }

        static void RememberClaim(int id, float now)
        {
            // Pruning runs only above 512 entries and removes claims older than 10 s, well past
            // ClaimSettle.
            if (ClaimedAt.Count > 512)
            {
                // prune claims that have long settled
                List<int> stale = null;
                foreach (var kv in ClaimedAt)
                    if (now - kv.Value > 10f) (stale ?? (stale = new List<int>())).Add(kv.Key);
                if (stale != null) for (int i = 0; i < stale.Count; i++) ClaimedAt.Remove(stale[i]);
            }
            ClaimedAt[id] = now;
        }

        /// <summary>
        /// While a write is held back under suppression, retries wait 2.5 s, longer than
        /// ClaimSettle, so the next attempt finds the claim settled.
        /// </summary>
        internal static float RetryDelay(float normal) => ClaimPending ? 2.5f : normal;

        /// <summary>Makes sure we own the container, its claim has settled (or may be skipped), and its contents are loaded.</summary>
        internal static bool PrepareWrite(Container c)
        {
            ZNetView nv = GameAccess.NView(c);
            if (nv == null || !nv.IsValid()) return false;
            int id = c.GetInstanceID();
            // Read once so that the hold-back decision below and the flag it sets agree.
            bool suppressed = ContainerEvents.Suppress;
            if (!nv.IsOwner())
            {
                if (GameAccess.BusyForOthers(c, nv)) return false;
                nv.ClaimOwnership();
                if (!nv.IsOwner()) return false;
                RememberClaim(id, Time.time);
            }
            float claimed;
            if (ClaimedAt.TryGetValue(id, out claimed))
            {
                if (Time.time - claimed < ClaimSettle)
                {
                    // During suppressed or automated work an unsettled claim always blocks the
                    // write. A player action is blocked as well unless PlayerImmediate allows it
                    // through. Each case raises its own pending flag so the right caller knows to
                    // retry.
                    if (suppressed || !PlayerImmediate)
                    {
                        if (suppressed) ClaimPending = true;
                        else PlayerClaimPending = true;
                        return false;
                    }
                }
                else ClaimedAt.Remove(id);
            }
            // Without the load delegate the contents cannot be loaded, so the write is refused.
            if (GameAccess.ContainerLoad == null) return false;
            try { GameAccess.ContainerLoad.Invoke(c); }
            catch { return false; }
            return true;
        }

        /// <summary>How many of this item still fit: room on matching stacks plus empty slots.</summary>
        internal static int FreeSpaceFor(Inventory inv, ItemDrop.ItemData item)
        {
            if (inv == null || item == null || item.m_shared == null) return 0;
            // A refusal from ItemDrawers means zero space.
            if (ItemDrawers.Boxes.Count > 0 && ItemDrawers.Refuse(inv, item, false)) return 0;
            int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
            int empty = inv.GetEmptySlots();
            // Items that do not stack take one slot each, so only empty slots count.
            if (maxStack <= 1) return empty;
            int room = 0;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData d = all[i];
                // A stack only has room for this item if the name, quality and world level all
                // match.
                if (d.m_shared.m_name == item.m_shared.m_name && d.m_quality == item.m_quality &&
                    d.m_worldLevel == item.m_worldLevel && d.m_stack < maxStack)
                    room += maxStack - d.m_stack;
            }
            // With maxStack 50, stacks of 30 and 50 and 2 empty slots: room 20 + 2 × 50 = 120.
            return room + empty * maxStack;
        }

        /// <summary>Adds clones of the template in full stacks; returns how many were actually added.</summary>
        internal static int AddExact(Inventory inv, ItemDrop.ItemData template, int amount)
        {
            // Amount 120 with maxStack 50 is added as chunks of 50, 50 and 20.
            int maxStack = Mathf.Max(1, template.m_shared.m_maxStackSize);
            int added = 0;
            while (added < amount)
            {
                int chunk = Mathf.Min(maxStack, amount - added);
                ItemDrop.ItemData d = template.Clone();
                d.m_stack = chunk;
                d.m_equipped = false;
                // After a failed add, whatever the clone's stack no longer holds is counted as
                // added, and the loop stops.
                if (!inv.AddItem(d))
                {
                    added += chunk - Mathf.Max(0, d.m_stack);
                    break;
                }
                added += chunk;
            }
            return added;
        }
    }
}
