/*
 * DeviceState is a per-device component holding vanilla values, lookup tables, scheduling fields
 * and its heap and list slots; destroying it unregisters it from DeviceSystem. DueHeap keeps these
 * states in a binary min-heap ordered by Due and writes each state's slot into HeapIndex, so
 * removal and reordering can reach a state without searching.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal sealed class DeviceState : MonoBehaviour
    {
        internal DeviceDef Def;
        internal Component Target;
        internal ZNetView NView;
        internal Piece Piece;
        internal int VanillaMax;
        internal bool VanillaInfiniteFuel;
        internal float VanillaFerment;

        internal int TargetKey = -1;
        internal float VanillaSec;
        internal float TimeScale = 1f;
        internal float[] VanillaCook;
        internal bool CookDirty;
        internal readonly Dictionary<string, string> InputByShared =
            new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, float> CookTime =
            new Dictionary<string, float>(StringComparer.Ordinal);
        internal readonly Dictionary<int, Fermenter.ItemConversion> FermentByHash =
            new Dictionary<int, Fermenter.ItemConversion>();
        internal readonly Dictionary<string, string> OutputByInput =
            new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, string> OutputShared =
            new Dictionary<string, string>(StringComparer.Ordinal);
        internal string FuelShared;
        internal float Due;
        internal bool Urgent;
        internal float RetryAt;
        internal bool Waiting;
        internal int Signature = int.MinValue;
        internal string CfgRaw;
        internal PieceSettings Cfg;
        /// <summary>
        /// Slot in DueHeap, or -1 after removal.
        /// </summary>
        internal int HeapIndex = -1;
        internal int AllIndex = -1;

        private void OnDestroy() { DeviceSystem.Unregister(this); }
    }

    /// <summary>Min-heap of DeviceStates ordered by due time, with back-indices
    /// for O(log n) updates and removals.</summary>
    internal sealed class DueHeap
    {
        private readonly List<DeviceState> _a = new List<DeviceState>(256);

        internal int Count { get { return _a.Count; } }

        /// <summary>
        /// Reads the root, so callers must check Count first; an empty list throws.
        /// </summary>
        internal DeviceState Peek() { return _a[0]; }

        internal void Push(DeviceState s)
        {
            s.HeapIndex = _a.Count;
            _a.Add(s);
            SiftUp(s.HeapIndex);
        }

        internal DeviceState Pop()
        {
            DeviceState top = _a[0];
            RemoveAt(0);
            return top;
        }

        /// <summary>
        /// A stale or foreign index leaves the heap unchanged and only resets HeapIndex.
        /// </summary>
        internal void Remove(DeviceState s)
        {
            int i = s.HeapIndex;
            if (i < 0 || i >= _a.Count || !ReferenceEquals(_a[i], s))
            {
                s.HeapIndex = -1;
                return;
            }
            RemoveAt(i);
        }

        /// <summary>
        /// Call this after changing Due; the state sifts up and then down from wherever it ended.
        /// </summary>
        internal void Update(DeviceState s)
        {
            int i = s.HeapIndex;
            if (i < 0 || i >= _a.Count || !ReferenceEquals(_a[i], s))
                return;
            SiftUp(i);
            SiftDown(s.HeapIndex);
        }

        /// <summary>
        /// The last element fills the hole and must sift both ways, since it may be earlier or
        /// later than the removed one.
        /// </summary>
        private void RemoveAt(int i)
        {
            DeviceState removed = _a[i];
            int last = _a.Count - 1;
            if (i != last)
            {
                DeviceState moved = _a[last];
                _a[i] = moved;
                moved.HeapIndex = i;
                _a.RemoveAt(last);
                SiftUp(i);
                SiftDown(moved.HeapIndex);
            }
            else
                _a.RemoveAt(last);
            removed.HeapIndex = -1;
        }

        private void Swap(int i, int j)
        {
            DeviceState a = _a[i];
            DeviceState b = _a[j];
            _a[i] = b; b.HeapIndex = i;
            _a[j] = a; a.HeapIndex = j;
        }

        private void SiftUp(int i)
        {
            while (i > 0)
            {
                int p = (i - 1) / 2;
                if (_a[p].Due <= _a[i].Due) break;
                Swap(i, p);
                i = p;
            }
        }

        private void SiftDown(int i)
        {
            int n = _a.Count;
            while (true)
            {
                int l = 2 * i + 1;
                if (l >= n) break;
                int r = l + 1;
                // Picks the earlier child, so a parent is never swapped below a sibling that is
                // due sooner.
                int m = r < n && _a[r].Due < _a[l].Due ? r : l;
                if (_a[i].Due <= _a[m].Due) break;
                Swap(i, m);
                i = m;
            }
        }
    }
}
