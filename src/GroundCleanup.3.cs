/*
 * Keeps loose ground items in a list, each with a due time taken from its spawn age and the
 * configured cleanup hours, and destroys them once they are due. Step runs the whole cycle: it
 * follows the enable toggle, moves due entries from Watch into the Kill queue, destroys a few
 * queued items within a small time budget, and every two seconds drops entries whose item or view
 * is gone. _minDue holds the earliest due time so the scan runs only when something may be due.
 * Entries owned by another machine, or still too young, go back into Watch with a new due time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class GroundCleanup
    {
        /// <summary>
        /// Entries waiting for their due time; removal swaps in the last element, so the order is
        /// not kept.
        /// </summary>
        private static readonly List<Entry> Watch = new List<Entry>(256);
        /// <summary>
        /// Entries already past due, waiting for ProcessKills to check and destroy them.
        /// </summary>
        private static readonly Queue<Entry> Kill = new Queue<Entry>();
        /// <summary>
        /// Earliest Due in Watch, or float.MaxValue when nothing is pending; Step compares it with
        /// Time.time before scanning.
        /// </summary>
        private static float _minDue = float.MaxValue;
        /// <summary>
        /// Active as last handled, so Step can spot a toggle and call OnCfgChanged once for it.
        /// </summary>
        private static bool _wasActive;
        private static float _lastLimit = -1f;
        /// <summary>
        /// Running count of items destroyed by ProcessKills.
        /// </summary>
        internal static long Removed;
        private static float _pruneAt;
        /// <summary>
        /// Position where the next Prune pass starts, so successive passes cover the whole list.
        /// </summary>
        private static int _pruneCursor;
        private static readonly Stopwatch Clock = new Stopwatch();

        internal static int Tracked { get { return Watch.Count; } }
        internal static int Queued { get { return Kill.Count; } }
        internal static bool Active { get { return Cfg.CleanupEnabled != null && Cfg.CleanupEnabled.Value; } }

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
        /// Configured hours in seconds, for example 2 hours gives 7200.
        /// </summary>
        private static float Limit { get { return Cfg.CleanupHours.Value * 3600f; } }

        // Called when an item begins to exist, on client and server.
        internal static void Track(ItemDrop item)
        {
            if (!Active || !GroundItemsList.Eligible(item)) return;
            ZNetView view = item.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return;
            double age = GroundItemsList.AgeOf(view.GetZDO());
            if (age < 0) return; // no spawn time, the vanilla timer handles it
            Entry e = new Entry();
            e.Item = item;
            e.NView = view;
            // With a 7200 s limit, an item aged 7000 s is due in 200 s, while one aged 8000 s is
            // due within a random 0–5 s so a backlog is spread out.
            e.Due = Time.time + (age >= Limit ? UnityEngine.Random.value * 5f : (float)(Limit - age));
            Watch.Add(e);
            if (e.Due < _minDue) _minDue = e.Due;
        }

        internal static void Step()
        {
            // A toggle is handled here as well: turning off clears the lists once, and turning on
            // rebuilds them from GroundItemsList.All.
            if (!Active) { if (_wasActive) OnCfgChanged(); return; }
            if (!_wasActive) OnCfgChanged();
            float now = Time.time;
            if (now >= _minDue) ScanDue(now);
            if (Kill.Count > 0) ProcessKills(now);
            if (now >= _pruneAt) Prune(now);
        }

        // Wrecked parts get removed with no exit event and whole zones can unload, so
        // check a few entries every two seconds for items that are gone or whose ZDO is dead.
        private static void Prune(float now)
        {
            _pruneAt = now + 2f;
            // Checks at most 64 entries per call.
            int cycles = Mathf.Min(64, Watch.Count);
            for (int c = 0; c < cycles && Watch.Count > 0; c++)
            {
                if (!(_pruneCursor < Watch.Count)) _pruneCursor = 0;
                Entry e = Watch[_pruneCursor];
                bool gone = e.Item == null || e.NView == null || !e.NView.IsValid();
                // The removed slot now holds the former last entry, so the cursor stays where it
                // is and that entry is checked next.
                if (gone) RemoveAt(_pruneCursor);
                else _pruneCursor++;
            }
        }

        private static void ScanDue(float now)
        {
            float next = float.MaxValue;
            // Walks backward, so an entry swapped in by RemoveAt comes from an index already
            // visited.
            int i = Watch.Count - 1;
            while (i >= 0)
            {
                Entry e = Watch[i];
                if (e.Item == null) { RemoveAt(i); i--; continue; }
                if (e.Due > now)
                {
                    if (e.Due < next) next = e.Due;
                    i--;
                    continue;
                }
                RemoveAt(i);
                Kill.Enqueue(e);
                i--;
            }
            // The scan has seen every remaining entry, so next is the true earliest due time.
            _minDue = next;
        }

        private static void RemoveAt(int i)
        {
            int last = Watch.Count - 1;
            Watch[i] = Watch[last];
            Watch.RemoveAt(last);
        }

        private static void ProcessKills(float now)
        {
            // Destroys send a network message each, so spread a backlog over several frames.
            if (Time.unscaledDeltaTime > 0.1f) return;
            Clock.Reset();
            Clock.Start();
            int destroyed = 0;
            // At most 4 destroys and about 0.5 ms per frame.
            while (Kill.Count > 0 && destroyed < 4 && Clock.Elapsed.TotalMilliseconds < 0.5)
            {
                Entry e = Kill.Dequeue();
                if (e.Item == null) continue;
                ZNetView view = e.NView;
                if (view == null || !view.IsValid()) continue;
                // Only the owner can destroy it, so the entry is checked again in 120 s.
                if (!view.IsOwner()) { Requeue(e, now + 120f); continue; }
                if (!GroundItemsList.Eligible(e.Item)) continue;
                double age = GroundItemsList.AgeOf(view.GetZDO());
                if (age < 0) continue; // spawn time vanished, leave it to the vanilla timer
                // Still young by its spawn time: with a 7200 s limit and age 7100 s it is
                // rescheduled 100 s ahead.
                if (age < Limit - 1f) { Requeue(e, now + (float)(Limit - age)); continue; }
                view.Destroy();
                Removed++;
                destroyed++;
            }
            Clock.Stop();
        }

        private static void Requeue(Entry e, float due)
        {
            e.Due = due;
            Watch.Add(e);
            if (due < _minDue) _minDue = due;
        }

        // Rebuild when the delay changes or the feature toggles.
        private static void OnCfgChanged()
        {
            bool active = Active;
            // Turning off clears both collections, but only if the feature was on.
            if (!active)
            {
                if (_wasActive) { Watch.Clear(); Kill.Clear(); _minDue = float.MaxValue; }
                _wasActive = false;
                return;
            }
            float limit = Limit;
            if (!_wasActive)
            {
                _wasActive = true;
                _lastLimit = limit;
                List<ItemDrop> items = GroundItemsList.All;
                if (items != null) for (int i = 0; i < items.Count; i++) Track(items[i]);
                return;
            }
            // Only a change in the limit forces a rebuild; other config changes return here.
            if (Mathf.Approximately(limit, _lastLimit)) return;
            _lastLimit = limit;
            // Copied first because Track adds to Watch while the old entries are read.
            List<Entry> old = new List<Entry>(Watch);
            Watch.Clear();
            _minDue = float.MaxValue;
            for (int i = 0; i < old.Count; i++) if (old[i].Item != null) Track(old[i].Item);
        }
    }
}
