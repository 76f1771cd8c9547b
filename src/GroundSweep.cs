using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

// On a timer, an item that has been lying on the ground for a while is moved
// into a nearby container that already holds the same kind and has room.
//
//   * Nothing in the world is scanned. The worker looks at each known item when
//     it is due, and schedules the next look from what it found.
//   * The move is add to chest, then reduce the ground stack and only destroy it
//     if the whole stack went. If the ground item cannot be updated, what was
//     added to the chest is taken back out.
//   * The chest has to be prepared for writing, and the item rechecked after
//     that, since both can change underneath it.
//   * Work is bounded: a millisecond budget per look, and a handful of items
//     per look, so a backlog of due items is absorbed over several frames.
internal static class GroundSweep
{
    /// <summary>
    /// Same shape as the cleanup entry. Due is in Time.time seconds.
    /// </summary>
    private sealed class Entry
    {
        internal ItemDrop Item;
        internal ZNetView NView;
        internal float Due;
    }

    private static readonly List<Entry> Watch = new(256);
    private static readonly List<Container> Buffer = new(32);
    private static readonly Stopwatch Clock = new();

    private static float _minDue = float.MaxValue;
    private static float _nextLook;
    private static int _cursor;
    private static bool _wasActive;
    internal static long Moved;

    internal static int Tracked => Watch.Count;

    internal static bool Active => Cfg.SweepEnabled != null && Cfg.SweepEnabled.Value;

    internal static void Initialize()
    {
        Cfg.Changed += OnCfgChanged;
    }

    // How long an item has to lie still before it is looked at.
    private static float Wait => Cfg.SweepMinutes.Value * 60f;

    internal static void Track(ItemDrop item)
    {
        if (!Active || !GroundItemsList.Eligible(item))
        {
            return;
        }

        ZNetView nv = item.GetComponent<ZNetView>();
        if (nv == null || !nv.IsValid())
        {
            return;
        }

        // An item that has been down a while is looked at soon after it is first
        // seen, rather than being left for a full cycle.
        double age = GroundItemsList.AgeOf(nv.GetZDO());
        // Unknown age (negative) waits the full time. With a 600 s wait, an item 450 s old is
        // looked at after 150 s.
        float wait = age >= 0 ? Mathf.Max(0f, Wait - (float)age) : Wait;
        Entry w = new() { Item = item, NView = nv };
        // Items that are already due get extra jitter of 0.05 s per watched entry, clamped to 2 to
        // 30 s. 100 entries gives up to 5 s, and 1000 gives up to 30 s.
        w.Due = Time.time + wait + (wait <= 0f ? Random.value * Mathf.Clamp(Watch.Count * 0.05f, 2f, 30f) : 0f);
        Watch.Add(w);
        if (w.Due < _minDue)
        {
            _minDue = w.Due;
        }
    }

    private static void OnCfgChanged()
    {
        if (!Active)
        {
            if (_wasActive)
            {
                Watch.Clear();
                _minDue = float.MaxValue;
            }

            _wasActive = false;
            return;
        }

        // A change while active keeps the existing schedules. A new SweepMinutes applies as each
        // entry is rescheduled.
        if (_wasActive)
        {
            return;
        }

        _wasActive = true;
        List<ItemDrop> all = GroundItemsList.All;
        if (all != null)
        {
            for (int i = 0; i < all.Count; i++)
            {
                Track(all[i]);
            }
        }
    }

    // Running jobs: pick up whatever has come due and look at it. The list stays
    // small (one entry per dropped item), so finding what is due costs nothing;
    // only the work on each one is budgeted.
    internal static void Step()
    {
        if (!Active)
        {
            if (_wasActive)
            {
                OnCfgChanged();
            }

            return;
        }

        if (!_wasActive)
        {
            OnCfgChanged();
        }

        float now = Time.time;
        // _nextLook caps the walks at four a second, and _minDue skips them entirely when nothing
        // can be due.
        if (now < _nextLook || now < _minDue)
        {
            return;
        }

        // A stalling frame needs time to think; leave it for a later one.
        if (Time.unscaledDeltaTime > 0.08f)
        {
            _nextLook = now + 1f;
            return;
        }

        // How often the list is walked for items that have come due. Each walk
        // only looks at a handful of entries, so this is cheap.
        _nextLook = now + 0.25f;

        Clock.Reset();
        Clock.Start();
        int looked = 0;
        int count = Watch.Count;
        float next = float.MaxValue;
        int scanned = 0;
        // One lap at most (scanned counts removed entries too), 3 sweeps and 0.4 ms per walk. The
        // lap resumes from _cursor on the next walk.
        while (scanned < count && looked < 3 && Clock.Elapsed.TotalMilliseconds < 0.4)
        {
            if (_cursor >= Watch.Count)
            {
                _cursor = 0;
            }

            Entry e = Watch[_cursor];
            scanned++;
            // RemoveAt swaps the last entry into _cursor, so the cursor does not move and that
            // entry is seen next.
            if (e.Item == null)
            {
                RemoveAt(_cursor);
                continue;
            }

            if (e.Due > now)
            {
                if (e.Due < next)
                {
                    next = e.Due;
                }

                _cursor++;
                continue;
            }

            looked++;
            int result = TrySweep(e, now);
            if (result == 0)
            {
                RemoveAt(_cursor);
                continue;
            }

            // Result 2 waits a fifth of the cycle, but at least 20 s. A 600 s wait gives 120 s,
            // and a 60 s wait gives 20 s.
            e.Due = now + (result == 3            // waiting for a claim to arrive
                ? 2.5f
                : result == 2                            // a player is close by
                    ? Mathf.Max(20f, Wait * 0.2f)
                    : Wait);
            if (e.Due < next)
            {
                next = e.Due;
            }

            _cursor++;
        }

        Clock.Stop();

        // _minDue is only a lower bound now: new items can still set it sooner.
        // MaxValue when a whole pass found nothing due.
        _minDue = scanned >= count ? next : now; // scanned the whole list: trust it; else look again at once
    }

    private static void RemoveAt(int i)
    {
        int last = Watch.Count - 1;
        Watch[i] = Watch[last];
        Watch.RemoveAt(last);
    }

    // 0 drops the item from the watch list; 1 waits a full cycle, 2 waits for a
    // player to leave, 3 waits for a claim to arrive.
    private static int TrySweep(Entry entry, float now)
    {
        ItemDrop item = entry.Item;
        ZNetView nv = entry.NView;
        if (nv == null || !nv.IsValid())
        {
            return 0;
        }

        if (!nv.IsOwner())
        {
            // Ask for the ownership when nobody connected holds it, and look again
            // shortly after it arrives.
            ZNet znet = ZNet.instance;
            ZDO zdo = nv.GetZDO();
            long owner = zdo != null ? zdo.GetOwner() : 0;
            // True on the server when the recorded owner is neither a connected peer nor this
            // server. Nobody is left to act on it, so the server claims it.
            bool dedicated = znet != null && znet.IsServer() && znet.GetPeer(owner) == null && owner != ZNet.GetUID();
            if (owner != 0 && !dedicated)
            {
                return 1;                            // the client holding it will do the move
            }

            // Ownership is only claimed when a container is in range, so items with nowhere to go
            // are not taken over.
            ContainerRegistry.Query(item.transform.position, Cfg.SweepRange.Value, true, 0, Buffer);
            ContainerRegistry.ClaimPending = false;
            if (Buffer.Count == 0)
            {
                return 1;
            }

            nv.ClaimOwnership();
            return 3;
        }

        if (!GroundItemsList.Eligible(item))
        {
            return 0;
        }

        ItemDrop.ItemData data = item.m_itemData;
        if (data == null || data.m_shared == null || data.m_stack <= 0)
        {
            return 0;
        }

        // Somebody is standing there and may well be about to pick it up.
        Vector3 pos = item.transform.position;
        if (Player.IsPlayerInRange(pos, 2f))
        {
            return 2;
        }

        ContainerRegistry.Query(pos, Cfg.SweepRange.Value, true, 0, Buffer);
        // Cleared after the query so that the check after the loop sees only what the chest
        // preparations below set.
        ContainerRegistry.ClaimPending = false;
        if (Buffer.Count == 0)
        {
            return 1;
        }

        // Set for the duration of the move and restored to its earlier value in finally, on every
        // return and throw.
        bool suppress = ContainerEvents.Suppress;
        ContainerEvents.Suppress = true;
        try
        {
            for (int i = 0; i < Buffer.Count; i++)
            {
                Container c = Buffer[i];
                Inventory inv = c.GetInventory();
                if (inv == null || !inv.ContainsItemByName(data.m_shared.m_name))
                {
                    continue;
                }

                // Cheap check before PrepareWrite, which can change the chest.
                if (ContainerRegistry.FreeSpaceFor(inv, data) <= 0)
                {
                    continue;
                }

                if (!ContainerRegistry.PrepareWrite(c))
                {
                    continue;                        // chest was just taken by somebody
                }

                // The prepare may have changed the chest, so it is read again.
                inv = c.GetInventory();
                if (inv == null || !inv.ContainsItemByName(data.m_shared.m_name))
                {
                    continue;
                }

                int freeNow = ContainerRegistry.FreeSpaceFor(inv, data);
                if (freeNow <= 0)
                {
                    continue;
                }

                // The item changed or its ownership went away during the prepare. Look again
                // shortly.
                if (!nv.IsValid() || !nv.IsOwner() || !ReferenceEquals(item.m_itemData, data))
                {
                    return 3;
                }

                int stack = data.m_stack;

                // Whatever the container will not hold stays on the ground.
                int added = ContainerRegistry.AddExact(inv, data, Mathf.Min(stack, freeNow));
                if (added <= 0)
                {
                    continue;
                }

                int left = stack - added;
                bool completed = false;
                try
                {
                    // Checked again after the add. The throw sends it down the undo path below.
                    if (!nv.IsValid() || !nv.IsOwner())
                    {
                        throw new System.InvalidOperationException("ownership of the ground item was lost");
                    }

                    if (left <= 0)
                    {
                        nv.Destroy();
                    }
                    else
                    {
                        item.SetStack(left);
                    }
                    completed = true;
                }
                catch (System.Exception ex)
                {
                    Plugin.Warn("Ground sweep could not update an item, the move is undone: " + ex.Message);
                }

                if (!completed)
                {
                    try
                    {
                        // Takes back the same count by name and quality that AddExact reported.
                        inv.RemoveItem(data.m_shared.m_name, added, data.m_quality, false);
                    }
                    catch (System.Exception ex)
                    {
                        Plugin.Warn("Ground sweep could not undo a move: " + ex.Message);
                    }

                    return 1;
                }

                Moved++;
                DepositFeedback.Broadcast(c, data.m_shared.m_name, added);
                // Only the first chest that accepts gets items on a given call. A leftover waits
                // for a full cycle, and an emptied stack drops the entry.
                return left > 0 ? 1 : 0;
            }
        }
        finally
        {
            ContainerEvents.Suppress = suppress;
        }

        // No chest took anything, but a chest preparation is still waiting on a claim, so retry in
        // 2.5 s.
        if (ContainerRegistry.ClaimPending)
        {
            return 3;
        }

        return 1;
    }
}
