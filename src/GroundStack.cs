using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimateQOL
{
    /// <summary>
    /// Ground stacking. Two parts: loot spawned as stacks instead of one actor per item, and a
    /// delayed sweep that merges each new loose drop into nearby owned drops of the same item.
    /// ItemDrop.Start only enqueues; the sweep does the scanning and merging, a bounded number
    /// of drops per frame.
    /// </summary>
    internal static class GroundStack
    {
        /// <summary>
        /// Seconds a new drop waits before the sweep considers it.
        /// </summary>
        private const float Delay = 1f;
        /// <summary>
        /// Caps the merges per Tick so a large burst of drops is spread over several frames.
        /// </summary>
        private const int PerFrame = 16;

        /// <summary>
        /// Every entry is due at its enqueue time plus the same Delay, so entries are in due order.
        /// </summary>
        private static readonly List<KeyValuePair<ItemDrop, float>> Queue = new List<KeyValuePair<ItemDrop, float>>(64);
        /// <summary>
        /// Shared buffer; colliders past the first 64 in range are not seen.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];
        /// <summary>
        /// Below zero means the layer mask has not been looked up yet.
        /// </summary>
        private static int _mask = -1;

        /// <summary>
        /// Loot as piles: spawns each drop entry as stacks of up to the item's maximum stack
        /// size, each at a random spot around the creature's body.
        /// </summary>
        internal static void DropStacked(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos,
            float dropArea, bool cheated, ref bool started)
        {
            for (int i = 0; i < drops.Count; i++)
            {
                GameObject prefab = drops[i].Key;
                int n = drops[i].Value;
                if (prefab == null || n <= 0) continue;

                ItemDrop d = prefab.GetComponent<ItemDrop>();
                // At least 1, so the loop below always makes progress; a prefab with no item data
                // drops one per actor.
                int cap = d != null && d.m_itemData != null && d.m_itemData.m_shared != null
                    ? Mathf.Max(1, d.m_itemData.m_shared.m_maxStackSize)
                    : 1;

                // For example, 120 items with a cap of 50 go out as stacks of 50, 50 and 20.
                int remaining = n;
                while (remaining > 0)
                {
                    int take = Mathf.Min(remaining, cap);
                    remaining -= take;

                    // Set before spawning, so the caller sees true even if the spawn fails.
                    started = true;
                    int made = DropOne(prefab, take, centerPos, dropArea, cheated);

                    // Whatever the stack did not take is dropped one by one so the count stays right.
                    for (int r = made; r < take; r++)
                        DropOne(prefab, 1, centerPos, dropArea, cheated);
                }
            }
        }

        /// <summary>
        /// Only the first failure is logged, so a bad prefab cannot flood the log.
        /// </summary>
        private static bool _dropWarned;

        private static int DropOne(GameObject prefab, int n, Vector3 centerPos, float dropArea, bool cheated)
        {
            int made = 0;
            try
            {
                // The integer Range excludes its upper bound, giving 0 to 359 degrees.
                Quaternion rot = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);
                // The offset can point downward as well as sideways, up to dropArea away.
                Vector3 pos = centerPos + UnityEngine.Random.insideUnitSphere * dropArea;
                GameObject go = Object.Instantiate(prefab, pos, rot);
                made = 1;   // from here the actor exists, whatever happens to its stack below

                ItemDrop id = go.GetComponent<ItemDrop>();
                if (id != null && id.m_itemData != null)
                {
                    id.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
                    id.m_itemData.m_cheated = cheated;
                    if (n > 1)
                    {
                        id.SetStack(n);
                        // Kept within 1..n; if SetStack held fewer, say 30 of 50, the other 20 go
                        // out one by one.
                        made = Mathf.Clamp(id.m_itemData.m_stack, 1, n);
                    }
                }

                Rigidbody rb = go.GetComponent<Rigidbody>();
                if (rb != null)
                {
                    // A random push, never downward.
                    Vector3 dir = UnityEngine.Random.insideUnitSphere;
                    if (dir.y < 0f) dir.y = -dir.y;
                    // VelocityChange ignores mass, so every drop gets the same push of up to 5.
                    rb.AddForce(dir * 5f, ForceMode.VelocityChange);
                }
            }
            catch (Exception e)
            {
                // The actor still counts, so a failure past Instantiate cannot drop it a second time.
                if (!_dropWarned)
                {
                    _dropWarned = true;
                    Plugin.Warn("Loot as piles: " + e.Message);
                }
            }
            // Zero only when Instantiate itself threw.
            return made;
        }

        internal static bool Enabled
        {
            // Reads as off while the setting is not bound yet.
            get { return Cfg.GroundStack != null && Cfg.GroundStack.Value; }
        }

        /// <summary>ItemDrop's private network view. Treated as optional: a miss means no view.</summary>
        private static readonly AccessTools.FieldRef<ItemDrop, ZNetView> DropNView = Ref("m_nview");

        private static AccessTools.FieldRef<ItemDrop, ZNetView> Ref(string name)
        {
            try
            {
                // Checking the field first makes a missing field a null accessor rather than an
                // exception.
                return AccessTools.Field(typeof(ItemDrop), name) != null
                    ? AccessTools.FieldRefAccess<ItemDrop, ZNetView>(name) : null;
            }
            catch { return null; }
        }

        /// <summary>Queues a new drop for the sweep, due after a short delay.</summary>
        internal static void Enqueue(ItemDrop item)
        {
            // Past 4096 pending entries, new drops are not queued and never merged.
            if (!Enabled || item == null || Queue.Count > 4096) return;
            Queue.Add(new KeyValuePair<ItemDrop, float>(item, Time.time + Delay));
        }

        /// <summary>Merges the drops that are due, at most <see cref="PerFrame"/> per call.</summary>
        internal static void Tick()
        {
            if (Queue.Count == 0) return;
            if (!Enabled)
            {
                // Pending entries are dropped so they are not merged after a later re-enable.
                Queue.Clear();
                return;
            }

            float now = Time.time;
            int merged = 0;
            while (Queue.Count > 0 && merged < PerFrame)
            {
                KeyValuePair<ItemDrop, float> next = Queue[0];
                // Destroyed drops are removed without counting against PerFrame.
                if (next.Key == null)
                {
                    Queue.RemoveAt(0);
                    continue;
                }
                // Entries are in due order, so none behind a drop that is not yet due can be due.
                if (next.Value > now) break;

                Queue.RemoveAt(0);
                // Counted before Merge, so failing merges still use up the frame's budget.
                merged++;
                try
                {
                    Merge(next.Key);
                }
                catch (Exception e)
                {
                    Plugin.Warn("Ground pile skipped: " + e.Message);
                }
            }
        }

        private static ZNetView NView(ItemDrop d)
        {
            // With no accessor, every drop has no view: it is never owned and never built by its
            // ZDO flag.
            if (d == null || DropNView == null) return null;
            return DropNView(d);
        }

        private static bool Owned(ItemDrop d)
        {
            ZNetView nview = NView(d);
            // Only drops whose network object this client owns are changed.
            return nview != null && nview.IsValid() && nview.IsOwner();
        }

        /// <summary>True for a drop that is part of a build (a placed material pile).</summary>
        internal static bool Built(ItemDrop d)
        {
            // Null counts as built, so callers skip it.
            if (d == null || d.IsPiece()) return true;
            ZNetView nview = NView(d);
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            return zdo != null && zdo.GetBool(ZDOVars.s_piece, false);
        }

        private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            // Every field must match, so a merge never changes quality, variant, world level or
            // cheat state.
            return a.m_shared.m_name == b.m_shared.m_name
                && a.m_quality == b.m_quality
                && a.m_variant == b.m_variant
                && a.m_worldLevel == b.m_worldLevel
                && a.m_cheated == b.m_cheated
                && a.m_dropPrefab == b.m_dropPrefab
                && EpicLootCompat.SameMagic(a, b);
        }

        /// <summary>
        /// Moves the drop's stack into the fullest matching owned drop in range, repeating
        /// while anything is left; an emptied drop is destroyed.
        /// </summary>
        private static void Merge(ItemDrop item)
        {
            if (!Owned(item) || Built(item)) return;
            ItemDrop.ItemData mine = item.m_itemData;
            if (mine == null || mine.m_shared == null || mine.m_shared.m_maxStackSize <= 1 || mine.m_stack <= 0) return;
            // A full stack has nothing to give.
            if (mine.m_stack >= mine.m_shared.m_maxStackSize) return;

            if (_mask < 0) _mask = LayerMask.GetMask("item");
            // The configured range is kept within 1 to 10.
            float range = Mathf.Clamp(Cfg.GroundStackRange.Value, 1f, 10f);
            int n = Physics.OverlapSphereNonAlloc(item.transform.position, range, Hits, _mask);
            try
            {
                // At most 8 passes; each pass tops up one target.
                for (int pass = 0; pass < 8 && mine.m_stack > 0; pass++)
                {
                    ItemDrop target = null;
                    for (int i = 0; i < n; i++)
                    {
                        Collider c = Hits[i];
                        ItemDrop other = c != null && c.attachedRigidbody != null
                            ? c.attachedRigidbody.GetComponent<ItemDrop>() : null;
                        if (other == null || ReferenceEquals(other, item) || !Owned(other) || Built(other)) continue;
                        ItemDrop.ItemData theirs = other.m_itemData;
                        if (theirs == null || theirs.m_shared == null || !Same(mine, theirs)
                            || theirs.m_stack >= theirs.m_shared.m_maxStackSize) continue;
                        // The fullest partial stack is filled first, so fewer partial piles
                        // remain.
                        if (target == null || theirs.m_stack > target.m_itemData.m_stack) target = other;
                    }
                    if (target == null) return;

                    int move = Mathf.Min(target.m_itemData.m_shared.m_maxStackSize - target.m_itemData.m_stack, mine.m_stack);
                    if (move <= 0) return;
                    int before = target.m_itemData.m_stack;
                    target.SetStack(before + move);
                    // Measured after SetStack, since the target may hold less than asked.
                    int taken = target.m_itemData.m_stack - before;
                    if (taken <= 0) return;
                    move = Mathf.Min(move, taken);

                    // For example, 10 left against a target at 45 of 50 moves 5 and leaves 5 for
                    // the next pass.
                    if (move >= mine.m_stack)
                    {
                        mine.m_stack = 0;
                        // Owned() above proved the view exists and is valid.
                        NView(item).Destroy();
                        return;
                    }
                    item.SetStack(mine.m_stack - move);
                }
            }
            finally
            {
                // Clears the shared buffer so it keeps no references to colliders between calls.
                for (int i = 0; i < n; i++) Hits[i] = null;
            }
        }
    }
}
