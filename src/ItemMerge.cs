/*
 * Merges matching item stacks lying near each other on the ground. Each drop whose Start runs is
 * queued with a due time one second later. Tick drains up to 16 due entries per call, and Merge
 * moves each one's items into nearby matching stacks that are not full. Both the source and every
 * target must be owned by this client's network view. Turning the setting off empties the queue on
 * the next Tick.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class GroundStack
    {
        /// <summary>
        /// If the field is not found this stays null, NView returns null, no drop counts as owned,
        /// and nothing ever merges.
        /// </summary>
        private static readonly AccessTools.FieldRef<ItemDrop, ZNetView> DropNView = Ref("m_nview");

        private static AccessTools.FieldRef<ItemDrop, ZNetView> Ref(string name)
        {
            try
            {
                return (AccessTools.Field(typeof(ItemDrop), name) != null) ? AccessTools.FieldRefAccess<ItemDrop, ZNetView>(name) : null;
            }
            catch { return null; }
        }

        // Merging of matching item stacks lying close together on the ground.
        private static bool Enabled =>
            Cfg.GroundStack != null && Cfg.GroundStack.Value;

        /// <summary>
        /// Each entry pairs a drop with the earliest time it may merge; Enqueue stops adding once
        /// the list passes 4096 entries.
        /// </summary>
        private static readonly List<KeyValuePair<ItemDrop, float>> Queue =
            new List<KeyValuePair<ItemDrop, float>>(64);
        /// <summary>
        /// Shared buffer for the overlap query, so at most 64 colliders are examined per merge and
        /// any beyond that are ignored.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];
        private static int _mask = -1;
        private const float Delay = 1f;
        private const int PerFrame = 16;

        internal static void Enqueue(ItemDrop item)
        {
            if (!Enabled || item == null || Queue.Count > 4096) return;
            Queue.Add(new KeyValuePair<ItemDrop, float>(item, Time.time + Delay));
        }

        internal static void Tick()
        {
            if (Queue.Count == 0) return;
            if (!Enabled)
            {
                Queue.Clear();
                return;
            }
            float now = Time.time;
            int done = 0;
            // Removing an entry leaves i in place, and only entries not yet due advance it.
            // Destroyed drops are dropped without counting toward the 16 per call.
            for (int i = 0; i < Queue.Count && done < PerFrame; )
            {
                KeyValuePair<ItemDrop, float> e = Queue[i];
                if (e.Key == null) { Queue.RemoveAt(i); continue; }
                if (e.Value > now) { i++; continue; }
                Queue.RemoveAt(i);
                done++;
                try { Merge(e.Key); }
                catch (Exception ex) { Plugin.Warn("Ground pile skipped: " + ex.Message); }
            }
        }

        private static ZNetView NView(ItemDrop d)
        {
            return (d != null && DropNView != null) ? DropNView(d) : null;
        }

        private static bool Owned(ItemDrop d)
        {
            ZNetView nv = NView(d);
            return nv != null && nv.IsValid() && nv.IsOwner();
        }

        /// <summary>
        /// Stacks combine only when name, quality, variant, world level, cheated flag and drop
        /// prefab all match.
        /// </summary>
        private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            return a.m_shared.m_name == b.m_shared.m_name
                && a.m_quality == b.m_quality
                && a.m_variant == b.m_variant
                && a.m_worldLevel == b.m_worldLevel
                && a.m_cheated == b.m_cheated
                && a.m_dropPrefab == b.m_dropPrefab;
        }

        private static void Merge(ItemDrop item)
        {
            if (!Owned(item) || item.IsPiece()) return; // built structures are not loot piles
            ItemDrop.ItemData src = item.m_itemData;
            if (src == null || src.m_shared == null || src.m_shared.m_maxStackSize <= 1 || src.m_stack <= 0) return;
            // A full stack never gives items away, so only partial stacks start a merge.
            if (src.m_stack >= src.m_shared.m_maxStackSize) return;
            if (_mask < 0) _mask = LayerMask.GetMask("item");
            float range = Mathf.Clamp(Cfg.GroundStackRange.Value, 1f, 10f);
            int n = Physics.OverlapSphereNonAlloc(item.transform.position, range, Hits, _mask);
            try
            {
                ItemDrop target = null;
                // Each pass picks the fullest matching target that still has room. Example with
                // max 50: source 30 and targets 45 and 20. Pass one moves 5 into the 45, leaving
                // 25. Pass two skips the now full stack and moves all 25 into the 20, which
                // destroys the source.
                for (int merges = 0; merges < 8 && src.m_stack > 0; merges++)
                {
                    target = null;
                    for (int i = 0; i < n; i++)
                    {
                        Collider c = Hits[i];
                        if (c == null || c.attachedRigidbody == null) continue;
                        ItemDrop d = c.attachedRigidbody.GetComponent<ItemDrop>();
                        if (d == null || d == item || d.IsPiece()) continue;
                        if (!Owned(d)) continue;
                        ItemDrop.ItemData o = d.m_itemData;
                        if (o == null || o.m_shared == null) continue;
                        if (!Same(src, o) || o.m_stack >= o.m_shared.m_maxStackSize) continue;
                        if (target == null || o.m_stack > target.m_itemData.m_stack) target = d;
                    }
                    if (target == null) break;
                    int room = target.m_itemData.m_shared.m_maxStackSize - target.m_itemData.m_stack;
                    int move = Mathf.Min(room, src.m_stack);
                    if (move <= 0) break;
                    target.SetStack(target.m_itemData.m_stack + move);
                    if (move >= src.m_stack)
                    {
                        src.m_stack = 0;
                        // When everything fits, the source is removed through its network view
                        // instead of being left as an empty stack.
                        NView(item).Destroy();
                        return;
                    }
                    item.SetStack(src.m_stack - move);
                }
            }
            finally
            {
                // Clears the buffer after every merge, including early returns, so it holds no
                // references to colliders between calls.
                for (int i = 0; i < n; i++) Hits[i] = null;
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Start")]
    internal static class GroundStackStartPatch
    {
        private static void Postfix(ItemDrop __instance) { GroundStack.Enqueue(__instance); }
    }
}
