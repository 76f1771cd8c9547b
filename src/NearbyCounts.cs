/*
 * Counts, by item name, the items in usable containers near the player, with a summed total and a
 * per-quality total for each name. Ensure rebuilds the counts only when the registry, config,
 * world level or range has changed, when the player has moved a metre or more, when the counts are
 * 2 s old, or when strict mode has been toggled. Otherwise Get reads the cached counts. In strict
 * mode the caller brackets its checks with BeginStrict and FinishStrict. Containers that are not
 * ready are then skipped and remembered, and after a failure they are claimed and the longest
 * remaining wait is reported.
 */
using System;
using System.Collections.Generic;

namespace UltimateQOL
{
    // Ingredient counts within range, quality-bucketed. One instance for crafting and one for building;
    // the result is cached on registry version, config version, world level, range, position and age.
    internal sealed class NearbyCounts
    {
        private const int MaxQuality = 15;
        /// <summary>
        /// Example: 20 wood at quality 1 plus 5 at quality 2 gives [0]=25, [1]=20 and [2]=5.
        /// </summary>
        private readonly Dictionary<string, int[]> _counts = new Dictionary<string, int[]>(StringComparer.Ordinal); // [0] summed, [1..15] exact quality
        private readonly List<Container> _containers = new List<Container>(32);
        /// <summary>
        /// Cleared arrays are recycled here between rebuilds, so rebuilding does not allocate new
        /// arrays for names already seen.
        /// </summary>
        private readonly Stack<int[]> _pool = new Stack<int[]>();
        /// <summary>
        /// Names that have already given up their one reserved copy in the current container.
        /// </summary>
        private readonly HashSet<string> _kept = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Sentinel values that make the first Get always rebuild.
        /// </summary>
        private float _range = -1f;
        private int _version = -1;
        private int _cfgVersion = -1;
        private int _worldLevel = -1;
        private UnityEngine.Vector3 _center;
        private float _builtAt = -100f;
        private bool _strict;
        // Strict counting: containers that are not ready (not owned or claim not settled) are left out of the count and
        // remembered, so a failed attempt can claim the ones holding asked-for items and report how long to wait.
        internal static bool Strict;
        /// <summary>
        /// Strict, StrictWaited and StrictWaitLeft are static, so they are shared by Craft and
        /// Build.
        /// </summary>
        internal static bool StrictWaited;
        internal static float StrictWaitLeft;
        private readonly List<Container> _pending = new List<Container>(16);
        private readonly HashSet<string> _asked = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Invalidate makes the next Get recount under strict rules.
        /// </summary>
        internal void BeginStrict()
        {
            Strict = true;
            StrictWaited = false;
            StrictWaitLeft = 0f;
            _pending.Clear();
            _asked.Clear();
            Invalidate();
        }

        // On failure, start claims on the skipped containers that hold an asked-for item
        internal void FinishStrict(bool failed)
        {
            // Strict is turned off before anything else, so an exception below cannot leave it on.
            Strict = false;
            try
            {
                // Claims start only on failure, when both a skipped container and an asked-for
                // name exist.
                if (!failed || _pending.Count == 0 || _asked.Count == 0) return;
                for (int i = 0; i < _pending.Count; i++)
                {
                    Container c = _pending[i];
                    if (c == null) continue;
                    Inventory inv = c.GetInventory();
                    if (inv == null || !HoldsAsked(inv)) continue;
                    ContainerRegistry.PlayerReady(c);
                    StrictWaited = true;
                    // Takes the longest remaining settle time across the claimed containers.
                    StrictWaitLeft = UnityEngine.Mathf.Max(StrictWaitLeft, ContainerRegistry.SettleLeft(c));
                }
            }
            finally { _pending.Clear(); _asked.Clear(); Invalidate(); }
        }

        private bool HoldsAsked(Inventory inv)
        {
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData d = all[i];
                if (d == null || d.m_shared == null) continue;
                if (_asked.Contains(d.m_shared.m_name)) return true;
            }
            return false;
        }
        /// <summary>
        /// -1 never equals a live registry Version, so the next Get rebuilds.
        /// </summary>
        internal void Invalidate() => _version = -1;

        internal static void InvalidateAll()
        {
            Craft.Invalidate();
            Build.Invalidate();
        }

        internal int Get(Player player, float range, string name, int quality)
        {
            if (player == null || string.IsNullOrEmpty(name)) return 0;
            // At most 64 names are remembered per strict pass.
            if (Strict && _asked.Count < 64) _asked.Add(name);
            Ensure(player, range);
            int[] b;
            if (!_counts.TryGetValue(name, out b)) return 0;
            // A negative quality asks for the summed total, while quality 0 or anything above 15
            // returns 0.
            if (quality < 0) return b[0];
            if (quality < 1 || quality > MaxQuality) return 0;
            return b[quality];
        }

        private void Ensure(Player player, float range)
        {
            UnityEngine.Vector3 pos = player.transform.position;
            float now = UnityEngine.Time.time;
            // The full cache key must match before the position and age checks are even made.
            if (_version == ContainerRegistry.Version && _cfgVersion == Cfg.Version && _worldLevel == Game.m_worldLevel &&
                UnityEngine.Mathf.Approximately(_range, range))
            {
                // reuse for up to 2s while the player stays within a metre and the strict mode is unchanged
                if ((pos - _center).sqrMagnitude < 1f && now - _builtAt < 2f && _strict == Strict) return;
            }

            _version = ContainerRegistry.Version;
            _cfgVersion = Cfg.Version;
            _worldLevel = Game.m_worldLevel;
            _range = range;
            _center = pos;
            _builtAt = now;
            _strict = Strict;
            // Each array is zeroed before pooling, so a reused array starts from empty counts.
            foreach (KeyValuePair<string, int[]> kv in _counts)
            {
                Array.Clear(kv.Value, 0, kv.Value.Length);
                _pool.Push(kv.Value);
            }
            _counts.Clear();
            // Pending containers are rebuilt along with the counts.
            if (Strict) _pending.Clear();
            ContainerRegistry.Query(pos, range, false, player.GetPlayerID(), _containers);
            bool keepOne = Cfg.CraftKeepOne != null && Cfg.CraftKeepOne.Value;
            for (int i = 0; i < _containers.Count; i++)
            {
                if (keepOne) _kept.Clear();
                // in strict mode a not-ready container counts as zero and is remembered for FinishStrict
                if (Strict && !ContainerRegistry.IsReady(_containers[i])) _pending.Add(_containers[i]);
                else
                {
                    Inventory inv = _containers[i].GetInventory();
                    if (inv == null) continue;
                    List<ItemDrop.ItemData> all = inv.GetAllItems();
                    for (int j = 0; j < all.Count; j++)
                    {
                        ItemDrop.ItemData d = all[j];
                        // Items from a lower world level are not counted.
                        if (d == null || d.m_shared == null || d.m_worldLevel < Game.m_worldLevel) continue;
                        int[] b;
                        if (!_counts.TryGetValue(d.m_shared.m_name, out b))
                        {
                            b = _pool.Count > 0 ? _pool.Pop() : new int[MaxQuality + 1];
                            _counts[d.m_shared.m_name] = b;
                        }
                        int s = d.m_stack;
                        // With KeepOne on, stacks of 10 and 5 wood in one chest count as 14; a
                        // lone single item counts as 0.
                        if (keepOne && _kept.Add(d.m_shared.m_name)) s--; // reserve one copy per container
                        b[0] += s;
                        // Quality 0 adds only to the summed total.
                        int q = UnityEngine.Mathf.Clamp(d.m_quality, 0, MaxQuality);
                        if (q > 0) b[q] += s;
                    }
                }
            }
            // Cleared so that the instance holds no container references between rebuilds.
            _containers.Clear();
        }

        internal static readonly NearbyCounts Craft = new NearbyCounts();
        internal static readonly NearbyCounts Build = new NearbyCounts();
    }
}
