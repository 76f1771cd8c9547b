using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Every Container the client knows about, kept current as containers are added and
    // removed rather than re-walked. Entries may turn invalid at any time, so every user
    // re-checks the object is still live before touching it and a stale entry simply
    // drops out of the results.
    internal static class ContainerRegistry
    {
        private static readonly List<Container> All = new List<Container>(512);
        private static readonly List<Candidate> Candidates = new List<Candidate>(64);
        private static readonly Comparison<Candidate> CompareDistance = delegate(Candidate a, Candidate b) { return a.Distance.CompareTo(b.Distance); };
        internal static int Version;

        internal static int Count { get { return All.Count; } }

        private struct Candidate
        {
            internal Container Container;
            internal float Distance;
        }

        internal static void Add(Container c)
        {
            // Contains is a linear scan; it keeps duplicates out at the cost of O(n) per add.
            if (c == null || All.Contains(c)) return;
            All.Add(c);
            Version++;
        }

        internal static void Remove(Container c)
        {
            // Drops the settle timestamp too, so a later container that reuses the id does not
            // inherit it.
            if (c != null) ClaimedAt.Remove(c.GetInstanceID());
            int i = All.IndexOf(c);
            if (i >= 0)
            {
                // Swap-remove: O(1) after the lookup, but the list order changes. Nothing may rely
                // on order in All.
                int last = All.Count - 1;
                All[i] = All[last];
                All.RemoveAt(last);
            }
            Version++;
        }

        internal static void Clear() { All.Clear(); Version++; }
        internal static void Touch() { Version++; }

        // Live candidates within range, nearest first, each one re-checked before use.
        internal static void Query(Vector3 center, float range, bool automation, long playerId, List<Container> result)
        {
            result.Clear();
            Candidates.Clear();
            float r2 = range * range;
            // Walks backwards so destroyed entries can be removed in place. A destroyed Unity
            // object compares equal to null.
            for (int i = All.Count - 1; i >= 0; i--)
            {
                Container c = All[i];
                if (c == null)
                {
                    All.RemoveAt(i);
                    Version++;
                    continue;
                }
                // Squared distances throughout, so no square root is taken. A range of 10 means r2
                // is 100.
                float d = (c.transform.position - center).sqrMagnitude;
                if (d > r2 || !Usable(c, automation, playerId)) continue;
                Candidates.Add(new Candidate { Container = c, Distance = d });
            }
            Candidates.Sort(CompareDistance);
            for (int i = 0; i < Candidates.Count; i++) result.Add(Candidates[i].Container);
        }

        // Everything here must hold at the moment of use, not merely when the list was
        // built: the container may have been claimed by another client, floated away
        // onto a ship, or had its wagon taken.
        internal static bool Usable(Container c, bool automation, long playerId)
        {
            ZNetView nv = GameAccess.NView(c);
            if (nv == null || !nv.IsValid()) return false;
            if (c.GetInventory() == null) return false;
            if (GameAccess.BusyForOthers(c, nv)) return false;
            // For automation a container the player has open is skipped too, even when we own it.
            if (automation && c.IsInUse()) return false;
            if (!GameAccess.PrivacyAllows(c, playerId, automation)) return false;
            if (!automation && c.m_checkGuardStone)
            {
                try
                {
                    // Any error from the ward check refuses access rather than allowing it.
                    if (!PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            if (c.m_wagon != null && !nv.IsOwner())
            {
                // Not ours and someone is using it: leave it alone, it moves while you work.
                if (c.m_wagon.InUse() || c.m_wagon.IsAttached()) return false;
            }
            if (c.m_rootObjectOverride != null && !nv.IsOwner())
            {
                Ship ship = c.m_rootObjectOverride.GetComponent<Ship>();
                if (ship != null && ship.HasPlayerOnboard()) return false;
            }
            return true;
        }

        // Claim ownership ourselves rather than assuming a write will be accepted: ZDO
        // writes from a non-owner are dropped.
        //
        // Ownership is not asked for on every tick: while a claim is in flight it is
        // asked again at most once every two seconds.
        internal static bool PlayerReady(Container c)
        {
            ZNetView nv = GameAccess.NView(c);
            if (nv == null || !nv.IsValid()) return false;
            int id = c.GetInstanceID();
            float now = Time.time;
            if (!nv.IsOwner())
            {
                float last;
                // Example: a claim tried at 10.0 s is not asked again before 12.0 s; each call in
                // between just returns false.
                if (LastClaimTry.TryGetValue(id, out last) && now - last < 2f)
                {
                    return false;
                }
                // A crude size cap: the whole map is dropped at once, which at worst allows one
                // early retry.
                if (LastClaimTry.Count > 512) LastClaimTry.Clear();
                LastClaimTry[id] = now;
                nv.ClaimOwnership();
                // A claim granted at once still has to settle before it is used.
                if (nv.IsOwner()) RememberClaim(id, now);
                // Even a claim granted at once returns false; use waits at least ClaimSettle
                // seconds after it.
                return false;
            }
            float claimed;
            if (ClaimedAt.TryGetValue(id, out claimed))
            {
                if (now - claimed < ClaimSettle)
                {
                    return false;
                }
                ClaimedAt.Remove(id);
            }
            return true;
        }

        // Our own claims, timestamped, so a freshly claimed container is left alone
        // until the claim has had time to settle.
        private static readonly Dictionary<int, float> ClaimedAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> LastClaimTry = new Dictionary<int, float>();
        internal const float ClaimSettle = 1.5f;

        // Set when a write was held back because its claim had not settled yet: the
        // first by an automatic sweep, the second by the player's own action.
        internal static bool ClaimPending;
        internal static bool PlayerClaimPending;

        private static void RememberClaim(int id, float now)
        {
            // Pruning runs only once the map is large, and removes only claims older than 10 s, so
            // the map can stay above 512.
            if (ClaimedAt.Count > 512)
            {
                List<int> stale = null;
                foreach (KeyValuePair<int, float> e in ClaimedAt)
                {
                    if (now - e.Value > 10f) (stale ?? (stale = new List<int>())).Add(e.Key);
                }
                if (stale != null)
                {
                    for (int i = 0; i < stale.Count; i++) ClaimedAt.Remove(stale[i]);
                }
            }
            ClaimedAt[id] = now;
        }

        // `normal` when there is nothing waiting for a claim, otherwise a longer fixed
        // delay that gives the claim time to settle.
        internal static float RetryDelay(float normal)
        {
            // 2.5 s is longer than the 1.5 s settle time, so the retry lands after the claim can
            // be used.
            return ClaimPending ? 2.5f : normal;
        }

        // Whether we may write this container's contents right now. We take the claim
        // ourselves, and refuse to write until the claim has had time to settle;
        // denied, the caller simply acts on a later tick, so no item is lost or
        // duplicated either way. Once allowed, the container is reloaded so the write
        // starts from its current contents.
        internal static bool PrepareWrite(Container c)
        {
            ZNetView nv = GameAccess.NView(c);
            if (nv == null || !nv.IsValid()) return false;
            int id = c.GetInstanceID();
            bool sweeping = ContainerEvents.Suppress;
            if (!nv.IsOwner())
            {
                nv.ClaimOwnership();
                // Unlike PlayerReady there is no two-second throttle here, so ownership is asked
                // for on every call until it is granted.
                if (!nv.IsOwner()) return false;
                RememberClaim(id, Time.time);
            }
            float claimed;
            if (ClaimedAt.TryGetValue(id, out claimed))
            {
                if (Time.time - claimed < ClaimSettle)
                {
                    // Which flag gets set depends on ContainerEvents.Suppress: set means an
                    // automatic sweep, clear means the player's own action.
                    if (sweeping) ClaimPending = true; else PlayerClaimPending = true;
                    return false;
                }
                ClaimedAt.Remove(id);
            }
            if (GameAccess.ContainerLoad == null) return false;
            // The reload replaces stale local contents with the ZDO's current data; a missing or
            // failing Load refuses the write.
            try { GameAccess.ContainerLoad(c); } catch { return false; }
            return true;
        }

        // How many of an item the inventory can still take: the room left on matching
        // stacks plus full stacks in the empty slots.
        internal static int FreeSpaceFor(Inventory inv, ItemDrop.ItemData item)
        {
            if (inv == null || item == null || item.m_shared == null) return 0;
            int self = Mathf.Max(1, item.m_shared.m_maxStackSize);
            int free = inv.GetEmptySlots();
            // Unstackable items need one empty slot each. Example: max stack 50 with stacks of 30
            // and 45 plus 2 empty slots gives 20 + 5 + 100 = 125.
            if (self <= 1) return free;
            int partial = 0;
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData other = all[i];
                // Stacks merge only on the same name, quality and world level; full stacks add
                // nothing.
                if (other.m_shared.m_name == item.m_shared.m_name && other.m_quality == item.m_quality && other.m_worldLevel == item.m_worldLevel && other.m_stack < self)
                {
                    partial += self - other.m_stack;
                }
            }
            return partial + free * self;
        }

        // Adds `amount` copies of an item's template in whole stacks, returning how many were
        // actually taken.
        internal static int AddExact(Inventory inv, ItemDrop.ItemData template, int amount)
        {
            int stackMax = Mathf.Max(1, template.m_shared.m_maxStackSize);
            int taken = 0;
            while (taken < amount)
            {
                int want = Mathf.Min(stackMax, amount - taken);
                // A fresh clone per stack, so the template itself is never changed or placed in
                // the inventory.
                ItemDrop.ItemData stack = template.Clone();
                stack.m_stack = want;
                stack.m_equipped = false;
                if (!inv.AddItem(stack))
                {
                    // A failed add may have placed part of the stack; whatever is left in
                    // stack.m_stack was not taken.
                    taken += want - Mathf.Max(0, stack.m_stack);
                    break;
                }
                taken += want;
            }
            return taken;
        }
    }
}
