using System.Collections.Generic;

namespace UltimateQOL
{
    // Binary min-heap ordered by DeviceState.Due. Entries carry their own HeapIndex for
    // O(log n) remove/reschedule.
    internal sealed class DueHeap
    {
        internal int Count => _items.Count;
        /// <summary>
        /// On an empty heap, _items[0] throws.
        /// </summary>
        internal DeviceState Peek() => _items[0];

        internal void Push(DeviceState s) { s.HeapIndex = _items.Count; _items.Add(s); SiftUp(s.HeapIndex); }

        internal DeviceState Pop()
        {
            DeviceState top = _items[0];
            RemoveAt(0);
            return top;
        }

        internal void Remove(DeviceState s)
        {
            int i = s.HeapIndex;
            // A stale or foreign index makes this a no-op apart from resetting HeapIndex to -1.
            // Removing twice is therefore harmless.
            if (i < 0 || i >= _items.Count || !ReferenceEquals(_items[i], s)) { s.HeapIndex = -1; return; }
            RemoveAt(i);
        }

        // Re-evaluate after s.Due changed: float toward the front if it fires sooner, sink toward the back if later.
        internal void Update(DeviceState s)
        {
            int i = s.HeapIndex;
            if (i < 0 || i >= _items.Count || !ReferenceEquals(_items[i], s)) return;
            SiftUp(i);
            // This reads s.HeapIndex again because SiftUp may have moved s. At most one of the two
            // sifts moves it.
            SiftDown(s.HeapIndex);
        }

        private void RemoveAt(int i)
        {
            DeviceState removed = _items[i];
            int last = _items.Count - 1;
            if (i != last)
            {
                DeviceState moved = _items[last];
                _items[i] = moved;
                moved.HeapIndex = i;
                _items.RemoveAt(last);
                // The item that filled the gap can need to move either way depending on how it compares.
                SiftUp(i);
                // This uses moved.HeapIndex because SiftUp may already have relocated it.
                SiftDown(moved.HeapIndex);
            }
            else
            {
                _items.RemoveAt(last);
            }
            removed.HeapIndex = -1;
        }

        private readonly System.Collections.Generic.List<DeviceState> _items = new System.Collections.Generic.List<DeviceState>(256);

        private void Swap(int i, int j)
        {
            // Both entries get their HeapIndex updated, which keeps _items[k].HeapIndex == k for every
            // k.
            DeviceState t = _items[i]; DeviceState u = _items[j];
            _items[i] = u; u.HeapIndex = i;
            _items[j] = t; t.HeapIndex = j;
        }

        private void SiftUp(int i)
        {
            while (i > 0)
            {
                // For example, index 5 has parent 2, and index 2 has children 5 and 6.
                int p = (i - 1) / 2;
                if (_items[p].Due <= _items[i].Due) break;
                Swap(i, p);
                i = p;
            }
        }

        private void SiftDown(int i)
        {
            int n = _items.Count;
            while (true)
            {
                int l = 2 * i + 1;
                if (l >= n) break;
                int r = l + 1;
                int m = (r < n && _items[r].Due < _items[l].Due) ? r : l;
                if (_items[i].Due <= _items[m].Due) break;
                Swap(i, m);
                i = m;
            }
        }
    }
}
