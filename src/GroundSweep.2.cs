/*
 * Schedules each eligible drop for the moment it has lain on the ground for the configured wait.
 * Step then walks Watch with a persistent cursor, a few entries and a small time budget at a time,
 * and calls TrySweep on entries that are due. The code TrySweep returns decides whether the entry
 * is dropped or when it is looked at again. ContainerRegistry fills the shared Buffer with nearby
 * containers, prepares writes and reports pending claims through ClaimPending.
 * ContainerEvents.Suppress stays set while items are added, and Moved counts completed moves.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Moves loose drops into nearby containers that already hold the same item.
    internal static class GroundSweep
    {
        private static readonly List<Entry> Watch = new List<Entry>(256);
        /// <summary>
        /// Query results are written here and overwritten by the next query.
        /// </summary>
        private static readonly List<Container> Buffer = new List<Container>(32);
        private static readonly Stopwatch Clock = new Stopwatch();
        /// <summary>
        /// Earliest known due time, or now when the last pass stopped before the end of the list.
        /// </summary>
        private static float _minDue = float.MaxValue;
        /// <summary>
        /// Throttle: Step does no work before this time.
        /// </summary>
        private static float _nextLook;
        /// <summary>
        /// Position in Watch where the next pass resumes.
        /// </summary>
        private static int _cursor;
        private static bool _wasActive;
        internal static long Moved;

        internal static int Tracked { get { return Watch.Count; } }
        internal static bool Active { get { return Cfg.SweepEnabled != null && Cfg.SweepEnabled.Value; } }

        private sealed class Entry
        {
            internal ItemDrop Item;
            internal ZNetView NView;
            internal float Due;
        }

        internal static void Initialize()
        {
            Cfg.Changed += OnCfgChanged;
        }

        /// <summary>
        /// Configured minutes in seconds, for example 10 minutes gives 600.
        /// </summary>
        private static float Wait { get { return Cfg.SweepMinutes.Value * 60f; } }

        internal static void Track(ItemDrop item)
        {
            if (!Active || !GroundItemsList.Eligible(item)) return;
            ZNetView view = item.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            double age = GroundItemsList.AgeOf(view.GetZDO());
            // Time still to wait: with Wait 600 and age 450 this gives 150, and an unknown spawn
            // time waits the full 600.
            float overdue = age >= 0 ? Mathf.Max(0f, Wait - (float)age) : Wait;
            Entry e = new Entry();
            e.Item = item;
            e.NView = view;
            // Entries that are already due get jitter that grows with list size: 100 entries give
            // a 0–5 s window, and 1000 entries are capped at 30 s.
            e.Due = Time.time + overdue + (overdue <= 0f ? UnityEngine.Random.value * Mathf.Clamp(Watch.Count * 0.05f, 2f, 30f) : 0f);
            Watch.Add(e);
            if (e.Due < _minDue) _minDue = e.Due;
        }

        private static void OnCfgChanged()
        {
            bool active = Active;
            if (!active)
            {
                if (_wasActive) { Watch.Clear(); _minDue = float.MaxValue; }
                _wasActive = false;
                return;
            }
            // Unlike GroundCleanup, a change of the wait does not reschedule entries that are
            // already tracked.
            if (_wasActive) return;
            _wasActive = true;
            List<ItemDrop> all = GroundItemsList.All;
            if (all != null) for (int i = 0; i < all.Count; i++) Track(all[i]);
        }

        internal static void Step()
        {
            if (!Active) { if (_wasActive) OnCfgChanged(); return; }
            if (!_wasActive) OnCfgChanged();
            float now = Time.time;
            // Work starts only after both the throttle time and the earliest due time have passed.
            if (now < _nextLook || now < _minDue) return;
            // Spend nothing while the client is struggling, look again next second.
            if (Time.unscaledDeltaTime > 0.08f) { _nextLook = now + 1f; return; }
            // At most four passes per second.
            _nextLook = now + 0.25f;
            Clock.Reset();
            Clock.Start();
            int worked = 0;
            int count = Watch.Count;
            float next = float.MaxValue;
            int scanned = 0;
            // Each pass is bounded by one lap of the list, 3 TrySweep calls and about 0.4 ms.
            while (scanned < count && worked < 3 && Clock.Elapsed.TotalMilliseconds < 0.4)
            {
                if (!(_cursor < Watch.Count)) _cursor = 0;
                Entry e = Watch[_cursor];
                scanned++;
                // The swapped-in entry now sits at the cursor, so the cursor is not advanced.
                if (e.Item == null) { RemoveAt(_cursor); continue; }
                if (e.Due > now) { if (e.Due < next) next = e.Due; _cursor++; continue; }
                worked++;
                int outcome = TrySweep(e, now);
                if (outcome == 0) { RemoveAt(_cursor); continue; }
                // Code 3 retries in 2.5 s, code 2 in max(20, 0.2 × Wait), which is 120 s when Wait
                // is 600, and code 1 after the full wait.
                e.Due = now + (outcome == 3 ? 2.5f : outcome == 2 ? Mathf.Max(20f, Wait * 0.2f) : Wait);
                if (e.Due < next) next = e.Due;
                _cursor++;
            }
            Clock.Stop();
            // After a partial lap _minDue is set to now, so the next allowed Step carries on from
            // the cursor.
            _minDue = scanned >= count ? next : now;
        }

        private static void RemoveAt(int i)
        {
            int last = Watch.Count - 1;
            Watch[i] = Watch[last];
            Watch.RemoveAt(last);
        }

        // Returns 0 to drop the entry, 1 to rescan slowly, 2 while a player stands close
        // and 3 when ownership or a claim is pending, both faster.
        private static int TrySweep(Entry e, float now)
        {
            ItemDrop item = e.Item;
            ZNetView view = e.NView;
            if (view == null || !view.IsValid()) return 0;
            if (!view.IsOwner())
            {
                // Move empty-session or vanished-peer drops onto this machine, foreign peers stay untouched.
                ZNet net = ZNet.instance;
                ZDO zdo = view.GetZDO();
                long owner = zdo != null ? zdo.GetOwner() : 0;
                // An orphan has no owner, or, on the server, its owner is neither a connected peer
                // nor this machine.
                bool orphan = owner == 0 || (net != null && net.IsServer() && net.GetPeer(owner) == null && owner != ZNet.GetUID());
                if (!orphan) return 1;
                // Ownership is only claimed when a container is in range.
                ContainerRegistry.Query(item.transform.position, Cfg.SweepRange.Value, true, 0L, Buffer);
                // Cleared after each query, so the value read at the end of TrySweep reflects only
                // later calls.
                ContainerRegistry.ClaimPending = false;
                if (Buffer.Count == 0) return 1;
                // Code 3 checks again in 2.5 s, once ownership may have arrived.
                view.ClaimOwnership();
                return 3;
            }
            if (!GroundItemsList.Eligible(item)) return 0;
            ItemDrop.ItemData data = item.m_itemData;
            if (data == null || data.m_shared == null || data.m_stack <= 0) return 0;
            Vector3 pos = item.transform.position;
            // Leave drops alone while a player stands right next to them.
            if (Player.IsPlayerInRange(pos, 2f)) return 2;
            ContainerRegistry.Query(pos, Cfg.SweepRange.Value, true, 0L, Buffer);
            ContainerRegistry.ClaimPending = false;
            if (Buffer.Count == 0) return 1;
            // The previous value is restored in finally, so an outer setting survives any return
            // or exception.
            bool saved = ContainerEvents.Suppress;
            ContainerEvents.Suppress = true;
            try
            {
                for (int c = 0; c < Buffer.Count; c++)
                {
                    Container cand = Buffer[c];
                    Inventory inv = cand.GetInventory();
                    // Only containers that already hold an item with the same name are used.
                    if (inv == null || !inv.ContainsItemByName(data.m_shared.m_name)) continue;
                    // Cheap check before PrepareWrite; both checks are repeated after it because
                    // the inventory may have changed.
                    if (ContainerRegistry.FreeSpaceFor(inv, data) <= 0) continue;
                    Container source = cand;
                    if (!ContainerRegistry.PrepareWrite(source)) continue;
                    inv = source.GetInventory();
                    if (inv == null || !inv.ContainsItemByName(data.m_shared.m_name)) continue;
                    int free = ContainerRegistry.FreeSpaceFor(inv, data);
                    if (free <= 0) continue;
                    // Preparing the write can change the world, so check the drop again first.
                    if (!view.IsValid() || !view.IsOwner() || !ReferenceEquals(item.m_itemData, data)) return 3;
                    int before = data.m_stack;
                    // The amount is capped by free space, and AddExact may accept less than it was
                    // offered.
                    int accepted = ContainerRegistry.AddExact(inv, data, Mathf.Min(before, free));
                    if (accepted <= 0) continue;
                    int left = before - accepted;
                    bool ok = false;
                    try
                    {
                        // Throwing here sends a lost ownership down the same undo path as a failed
                        // update.
                        if (!view.IsValid() || !view.IsOwner()) throw new InvalidOperationException("ownership of the ground item was lost");
                        if (left <= 0) view.Destroy();
                        else item.SetStack(left);
                        ok = true;
                    }
                    catch (Exception ex) { Plugin.Warn("Ground sweep could not update an item, the move is undone: " + ex.Message); }
                    if (!ok)
                    {
                        // Undo takes the accepted amount back out of the container so the item is
                        // not duplicated.
                        try { inv.RemoveItem(data.m_shared.m_name, accepted, data.m_quality, false); }
                        catch (Exception ex) { Plugin.Warn("Ground sweep could not undo a move: " + ex.Message); }
                        return 1;
                    }
                    Moved++;
                    DepositFeedback.Broadcast(source, data.m_shared.m_name, accepted);
                    // A fully moved stack drops the entry, and a remainder keeps it on the slow
                    // schedule.
                    return left <= 0 ? 0 : 1;
                }
            }
            finally { ContainerEvents.Suppress = saved; }
            // A claim was sent, check again shortly instead of waiting a full interval.
            return ContainerRegistry.ClaimPending ? 3 : 1;
        }
    }
}
