/*
 * Keeps one Entry per tracked ground item in Watch. Its due time is in Time.time seconds and comes
 * from how much life the item has left under the configured hour limit. Step runs each tick: once
 * the earliest due time in _minDue has passed, ScanDue moves due entries from Watch into the Kill
 * queue, ProcessKills destroys a few of them, and Prune drops dead entries every two seconds. An
 * entry sits in Watch or in Kill, never both, and Requeue returns postponed ones to Watch.
 * OnCfgChanged rebuilds Watch when cleanup turns on or the limit changes, and empties both
 * collections when it turns off.
 */
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

// Item cleanup by timer.
//
// The age of an item comes from its ZDO. Nothing scans the world for this: the
// worker checks each tracked item when it is due. Removals are spread over
// frames inside a millisecond budget, and only the owner of the ZDO removes it.
internal static class GroundCleanup
{
    private sealed class Entry
    {
        internal ItemDrop Item;
        internal ZNetView NView;
        internal float Due;
    }

    /// <summary>
    /// The list is unordered: a removal swaps the last entry into the freed slot, so indexes shift
    /// during any walk.
    /// </summary>
    private static readonly List<Entry> Watch = new(256);
    private static readonly Queue<Entry> Kill = new();

    /// <summary>
    /// Holds the earliest Due in Watch. Track and Requeue lower it and ScanDue recomputes it;
    /// MaxValue means nothing is waiting.
    /// </summary>
    private static float _minDue = float.MaxValue;
    /// <summary>
    /// Starts at -1 so that no configured limit is mistaken for the previous one.
    /// </summary>
    private static float _lastLimit = -1f;
    private static bool _wasActive;
    internal static long Removed;
    internal static int Tracked => Watch.Count;
    internal static int Queued => Kill.Count;

    internal static bool Active => Cfg.CleanupEnabled != null && Cfg.CleanupEnabled.Value;

    internal static void Initialize()
    {
        Cfg.Changed += OnCfgChanged;
    }

    /// <summary>
    /// Converts hours to seconds, for example 2 hours gives 7200.
    /// </summary>
    private static float Limit => Cfg.CleanupHours.Value * 3600f;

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

        // A negative age means the ZDO gives no usable age, and such an item is never tracked.
        double age = GroundItemsList.AgeOf(nv.GetZDO());
        if (age < 0)
        {
            return;
        }

        Entry e = new() { Item = item, NView = nv };
        // With a 7200 second limit, an item aged 1800 comes due 5400 seconds from now. One already
        // past the limit comes due within 0 to 5 seconds, which spreads old items over several
        // frames.
        e.Due = Time.time + (age >= Limit ? Random.value * 5f : (float)(Limit - age));
        Watch.Add(e);
        if (e.Due < _minDue)
        {
            _minDue = e.Due;
        }
    }

    private static void OnCfgChanged()
    {
        if (!Active)
        {
            if (_wasActive)
            {
                Watch.Clear();
                Kill.Clear();
                _minDue = float.MaxValue;
            }

            _wasActive = false;
            return;
        }

        // Reached only while active; the three cases below are switching on, an unchanged limit,
        // and a new limit.
        float limit = Limit;
        if (!_wasActive)
        {
            _wasActive = true;
            _lastLimit = limit;
            List<ItemDrop> all = GroundItemsList.All;
            if (all != null)
            {
                for (int i = 0; i < all.Count; i++)
                {
                    Track(all[i]);
                }
            }

            return;
        }

        if (Mathf.Approximately(limit, _lastLimit))
        {
            return;
        }

        _lastLimit = limit;
        // Watch is copied first because Track adds back into it after it is cleared below. Track
        // also rereads each age and eligibility, so items no longer eligible fall out.
        List<Entry> old = new(Watch);
        Watch.Clear();
        _minDue = float.MaxValue;
        for (int i = 0; i < old.Count; i++)
        {
            ItemDrop it = old[i].Item;
            if (it != null)
            {
                Track(it);
            }
        }
    }

    // Running jobs, on every tick. The list stays small, so finding what is due
    // costs nothing. Only the deletions are budgeted.
    internal static void Step()
    {
        // Step also calls OnCfgChanged when the active flag and _wasActive disagree, so a switch
        // is picked up even without a Changed event.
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
        if (now >= _minDue)
        {
            ScanDue(now);
        }

        if (Kill.Count > 0)
        {
            ProcessKills(now);
        }

        if (now >= _pruneAt)
        {
            Prune(now);
        }
    }

    // Entries whose item or view has gone away are dropped, a handful per pass.
    private static int _pruneCursor;
    /// <summary>
    /// Starts at 0, so the first active Step prunes at once.
    /// </summary>
    private static float _pruneAt;

    /// <summary>
    /// Looks at up to 64 entries per pass; with 200 entries the whole list is covered in four
    /// passes, about eight seconds. The cursor does not step past a removed slot, because RemoveAt
    /// puts an unchecked entry there.
    /// </summary>
    private static void Prune(float now)
    {
        _pruneAt = now + 2f;
        int n = Mathf.Min(64, Watch.Count);
        for (int k = 0; k < n && Watch.Count > 0; k++)
        {
            if (_pruneCursor >= Watch.Count)
            {
                _pruneCursor = 0;
            }

            Entry e = Watch[_pruneCursor];
            if (e.Item == null || e.NView == null || !e.NView.IsValid())
            {
                RemoveAt(_pruneCursor);
            }
            else
            {
                _pruneCursor++;
            }
        }
    }

    private static void ScanDue(float now)
    {
        float next = float.MaxValue;
        // Walks backwards so the entry RemoveAt swaps into slot i has already been visited.
        for (int i = Watch.Count - 1; i >= 0; i--)
        {
            Entry e = Watch[i];
            ItemDrop item = e.Item;
            if (item == null)
            {
                RemoveAt(i);
                continue;
            }

            // The entry is taken out of Watch before queueing, so a later scan cannot queue it
            // twice.
            if (e.Due <= now)
            {
                RemoveAt(i);
                Kill.Enqueue(e);
                continue;
            }

            if (e.Due < next)
            {
                next = e.Due;
            }
        }

        // Ends as MaxValue when no entry is left.
        _minDue = next;
    }

    private static void RemoveAt(int i)
    {
        int last = Watch.Count - 1;
        Watch[i] = Watch[last];
        Watch.RemoveAt(last);
    }

    private static readonly Stopwatch Clock = new();

    private static void ProcessKills(float now)
    {
        // A stalling frame paid for this, so do the removals on a later frame when
        // there is spare time.
        if (Time.unscaledDeltaTime > 0.1f)
        {
            return;
        }

        Clock.Reset();
        Clock.Start();
        int done = 0;
        // Allows at most four destructions per call within 0.5 ms; skipped entries use up time but
        // do not count toward the four.
        while (Kill.Count > 0 && done < 4 && Clock.Elapsed.TotalMilliseconds < 0.5)
        {
            Entry e = Kill.Dequeue();
            if (e.Item == null)
            {
                // Entries dropped here are not requeued and leave tracking.
                continue;
            }

            ZNetView nv = e.NView;
            if (nv == null || !nv.IsValid())
            {
                continue;            // already gone
            }

            if (!nv.IsOwner())
            {
                // Owned by someone else right now. Check again later.
                Requeue(e, now + 120f);
                continue;
            }

            if (!GroundItemsList.Eligible(e.Item))
            {
                continue;            // no longer eligible. Drop it.
            }

            double age = GroundItemsList.AgeOf(nv.GetZDO());
            if (age < 0)
            {
                continue;
            }

            // An age up to one second under the limit still counts as expired. With a 7200 limit
            // and an age of 7000, the entry comes back in 200 seconds.
            if (age < Limit - 1f)
            {
                Requeue(e, now + (float)(Limit - age));
                continue;
            }

            nv.Destroy();
            Removed++;
            done++;
        }

        Clock.Stop();
    }

    /// <summary>
    /// The entry goes back into Watch so a later ScanDue picks it up; lowering _minDue makes sure
    /// that scan runs in time.
    /// </summary>
    private static void Requeue(Entry e, float due)
    {
        e.Due = due;
        Watch.Add(e);
        if (due < _minDue)
        {
            _minDue = due;
        }
    }
}
