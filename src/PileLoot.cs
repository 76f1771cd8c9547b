/*
 * Merges the many single item copies that ores, trees, breakables and creatures would spawn into a
 * few full stacks. Patched methods wrap each drop source in Enter and Exit, which share a depth
 * counter, the drop kind and a position. Inside that bracket, Collapse and CollapseCreature
 * shorten the drop list and queue the wanted stack sizes per prefab name. Appeared runs as each
 * ItemDrop wakes, takes the next size queued for its name and applies it. When the outermost Exit
 * runs, Flush drops any amount that was never delivered or only partly filled as ground stacks,
 * then clears all per-bracket state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class PileLoot
    {
        /// <summary>
        /// Kinds passed to Enter and checked by On; each one selects its own config switch.
        /// </summary>
        internal const int Creatures = 0, Ores = 1, Trees = 2, Breakables = 3;
        /// <summary>
        /// _depth counts nested Enter calls, so inner drop sources share the outer source's _kind
        /// and _at; _at is also where leftover stacks land when no catcher is set.
        /// </summary>
        static int _depth, _kind;
        static Vector3 _at;
        /// <summary>
        /// Set whenever a size was queued; it lets Appeared and Exit skip their work when nothing
        /// was collapsed.
        /// </summary>
        static bool _any;
        /// <summary>
        /// Player transform that new drops are moved to; set by CatchFor and cleared at the
        /// outermost Exit.
        /// </summary>
        static Transform _catcher;
        /// <summary>
        /// Limits Warn to a single log line for the life of the process, because nothing resets it.
        /// </summary>
        static bool _warned;
        /// <summary>
        /// Stack sizes still to apply, in spawn order, keyed by prefab name; Appeared takes them
        /// from the front.
        /// </summary>
        static readonly Dictionary<string, Queue<int>> Pending =
            new Dictionary<string, Queue<int>>();
        /// <summary>
        /// Last prefab seen for each name, so Flush can spawn the amounts that Appeared never
        /// received.
        /// </summary>
        static readonly Dictionary<string, GameObject> Prefabs =
            new Dictionary<string, GameObject>();
        /// <summary>
        /// Units per name that were queued but not delivered; Flush adds them up and drops them.
        /// </summary>
        static readonly Dictionary<string, int> Missing =
            new Dictionary<string, int>();
        /// <summary>
        /// Scratch space for Collapse: Order keeps the first-seen order of distinct prefabs and
        /// Units holds their copy counts; both are cleared on each call.
        /// </summary>
        static readonly List<GameObject> Order =
            new List<GameObject>(16);
        static readonly Dictionary<GameObject, int> Units =
            new Dictionary<GameObject, int>();

        /// <summary>
        /// False when ground stacking is off globally, when the kind has no config entry, or when
        /// that entry is null or switched off.
        /// </summary>
        static bool On(int kind)
        {
            if (!GroundStack.Enabled) return false;
            var s = kind == Breakables ? Cfg.GroundStackBreakables
                  : kind == Trees ? Cfg.GroundStackTrees
                  : kind == Ores ? Cfg.GroundStackOres
                  : kind == Creatures ? Cfg.GroundStackCreatures : null;
            return s != null && s.Value;
        }

        internal static void Enter(int kind, Component where)
        {
            Enter(kind, where != null ? where.transform.position : Vector3.zero);
        }

        internal static void Enter(int kind, Vector3 at)
        {
            // Only the outermost Enter records kind and position, so a nested source does not move
            // where the pending flush lands.
            if (_depth++ == 0) { _kind = kind; _at = at; }
        }

        /// <summary>
        /// Rewrites (prefab, count) pairs so each count becomes a number of stacks, and queues one
        /// size per stack. Returns null outside a bracket, when stacking is off, or when no entry
        /// needed splitting, so the caller keeps its own list. Example: count 7 with max stack 5
        /// queues 5 then 2 and yields (prefab, 2).
        /// </summary>
        internal static List<KeyValuePair<GameObject, int>> CollapseCreature(
            List<KeyValuePair<GameObject, int>> drops)
        {
            if (_depth <= 0 || drops == null || !On(_kind)) return null;
            List<KeyValuePair<GameObject, int>> list = null;
            for (int i = 0; i < drops.Count; i++)
            {
                var prefab = drops[i].Key; int count = drops[i].Value;
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                int max = item != null && item.m_itemData != null &&
                          item.m_itemData.m_shared != null
                          ? item.m_itemData.m_shared.m_maxStackSize : 1;
                // Unstackable items and single copies pass through unchanged; they are only copied
                // once the output list exists.
                if (max <= 1 || count <= 1) { if (list != null) list.Add(drops[i]); continue; }
                // The output list is created at the first entry that splits and back-filled with
                // the entries before it, which keeps the original order.
                if (list == null)
                {
                    list = new List<KeyValuePair<GameObject, int>>(drops.Count);
                    for (int k = 0; k < i; k++) list.Add(drops[k]);
                }
                string name = prefab.name;
                Queue<int> q;
                if (!Pending.TryGetValue(name, out q)) { q = new Queue<int>(); Pending[name] = q; }
                Prefabs[name] = prefab;
                int n = 0;
                while (count > 0)
                {
                    int take = Mathf.Min(count, max);
                    count -= take;
                    q.Enqueue(take);
                    n++;
                    _any = true;
                }
                list.Add(new KeyValuePair<GameObject, int>(prefab, n));
            }
            return list;
        }

        /// <summary>
        /// An Exit without a matching Enter resets the counter instead of letting it go negative.
        /// Only the outermost Exit flushes, so all nested drops are handled together.
        /// </summary>
        internal static void Exit()
        {
            if (_depth <= 0) { _depth = 0; _catcher = null; return; }
            if (--_depth > 0) return;
            if (_any) Flush();
            _catcher = null;
        }

        /// <summary>
        /// Acts only for the outermost source, only when its recorded height is at least 4500, and
        /// only when the config switch is on; a non-player attacker clears the catcher.
        /// </summary>
        internal static void CatchFor(HitData hit)
        {
            if (_depth != 1 || _at.y < 4500f || hit == null ||
                Cfg.DungeonOreToFeet == null || !Cfg.DungeonOreToFeet.Value) return;
            try
            {
                var a = hit.GetAttacker();
                _catcher = a is Player ? a.transform : null;
            }
            catch { _catcher = null; }
        }

        /// <summary>
        /// Puts the item at a random point within 0.3 of the catcher horizontally and 0.5 above it,
        /// and zeroes the rigidbody velocity so the item stays there.
        /// </summary>
        static void Catch(ItemDrop item)
        {
            try
            {
                var r = UnityEngine.Random.insideUnitCircle * 0.3f;
                var p = _catcher.position + new Vector3(r.x, 0.5f, r.y);
                item.transform.position = p;
                var rb = item.GetComponent<Rigidbody>();
                if (rb != null) { rb.position = p; rb.linearVelocity = Vector3.zero; }
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>
        /// Merges repeated GameObjects in a drop list into one entry per full stack, in first-seen
        /// order, and queues each stack's size. Example: eight copies of a prefab with max stack 5
        /// become two entries with queued sizes 5 and 3. Null entries are removed from the
        /// rewritten list.
        /// </summary>
        internal static void Collapse(List<GameObject> list)
        {
            if (_depth <= 0 || list == null || list.Count < 2 || !On(_kind)) return;
            Order.Clear(); Units.Clear();
            for (int i = 0; i < list.Count; i++)
            {
                var g = list[i];
                if (g == null) continue;
                int units;
                if (Units.TryGetValue(g, out units)) Units[g] = units + 1;
                else { Units[g] = 1; Order.Add(g); }
            }
            // Equal counts mean there were no duplicates and no nulls, so the list is left as it
            // is.
            if (Order.Count == list.Count) return;
            var fresh = new List<GameObject>(Order.Count);
            for (int k = 0; k < Order.Count; k++)
            {
                var g = Order[k]; int units = Units[g];
                var item = g.GetComponent<ItemDrop>();
                int max = item != null && item.m_itemData != null &&
                          item.m_itemData.m_shared != null
                          ? item.m_itemData.m_shared.m_maxStackSize : 1;
                // Unstackable or single items are added back once per copy, so their count does
                // not change.
                if (max <= 1 || units <= 1)
                {
                    for (int i = 0; i < units; i++) fresh.Add(g);
                    continue;
                }
                string name = g.name;
                Queue<int> q;
                if (!Pending.TryGetValue(name, out q)) { q = new Queue<int>(); Pending[name] = q; }
                Prefabs[name] = g;
                while (units > 0)
                {
                    int take = Mathf.Min(units, max);
                    units -= take;
                    fresh.Add(g);
                    q.Enqueue(take);
                    _any = true;
                }
            }
            // The list is rewritten in place, so the caller spawns only the shortened list.
            list.Clear();
            list.AddRange(fresh);
        }

        /// <summary>
        /// Inside a bracket, this moves each new item to the catcher and gives it the next queued
        /// size for its prefab name. Any part of that size the item does not end up holding is
        /// added to Missing.
        /// </summary>
        internal static void Appeared(ItemDrop item)
        {
            if (_depth <= 0 || item == null) return;
            if (_catcher != null) Catch(item);
            if (!_any) return;
            Queue<int> q;
            string name = Utils.GetPrefabName(item.gameObject.name);
            if (!Pending.TryGetValue(name, out q) || q.Count == 0) return;
            // has defaults to the single unit the spawned item is counted as holding, so a failed
            // SetStack records want minus one as missing.
            int want = q.Dequeue(), has = 1;
            try { if (want > 1) item.SetStack(want);
                  has = item.m_itemData != null ? Mathf.Clamp(item.m_itemData.m_stack, 1, want) : 1; }
            catch (Exception e) { Warn(e); }
            if (has < want) { int m; Missing.TryGetValue(name, out m); Missing[name] = m + (want - has); }
        }

        /// <summary>
        /// Sizes that no spawned item claimed are moved into Missing first. Each name with a
        /// positive total is then dropped as stacks at the catcher, or one unit above the recorded
        /// position. All three maps are cleared so the next bracket starts empty.
        /// </summary>
        static void Flush()
        {
            _any = false;
            foreach (var kv in Pending)
                while (kv.Value.Count > 0)
                {
                    int m; Missing.TryGetValue(kv.Key, out m);
                    Missing[kv.Key] = m + kv.Value.Dequeue();
                }
            foreach (var kv in Missing)
            {
                GameObject prefab;
                if (kv.Value <= 0 || !Prefabs.TryGetValue(kv.Key, out prefab) || prefab == null) continue;
                var list = new List<KeyValuePair<GameObject, int>>(1);
                list.Add(new KeyValuePair<GameObject, int>(prefab, kv.Value));
                bool dungeon = false;
                var at = _catcher != null ? _catcher.position + Vector3.up * 0.5f
                                          : _at + Vector3.up;
                try { GroundStack.DropStacked(list, at, _catcher != null ? 0.3f : 0.5f,
                                              false, ref dungeon); }
                catch (Exception e) { Warn(e); }
            }
            Pending.Clear(); Prefabs.Clear(); Missing.Clear();
        }

        /// <summary>
        /// Logs only the first failure, so a broken item does not produce one message per drop.
        /// </summary>
        static void Warn(Exception ex)
        {
            if (_warned) return;
            _warned = true;
            Plugin.Warn("Loot as piles: " + ex.Message);
        }
    }

    /// <summary>
    /// Every drop-table roll goes through Collapse; outside a bracket, Collapse returns at once.
    /// </summary>
    [HarmonyPatch(typeof(DropTable), "GetDropList", new Type[] { typeof(int) })]
    internal static class PileLootListPatch
    {
        static void Postfix(List<GameObject> __result) { PileLoot.Collapse(__result); }
    }
    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    internal static class PileLootAppearPatch
    {
        static void Postfix(ItemDrop __instance) { PileLoot.Appeared(__instance); }
    }
    /// <summary>
    /// Each source patch pairs Enter in a Prefix with Exit in a Finalizer. The Finalizer runs even
    /// when the original method throws, which keeps the depth counter balanced.
    /// </summary>
    [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
    internal static class PileLootMineRockPatch
    {
        static void Prefix(MineRock __instance, HitData hit) { PileLoot.Enter(PileLoot.Ores, __instance); PileLoot.CatchFor(hit); }
        static void Finalizer() { PileLoot.Exit(); }
    }
    [HarmonyPatch(typeof(MineRock5), "DamageArea")]
    internal static class PileLootMineRock5Patch
    {
        static void Prefix(MineRock5 __instance, HitData hit) { PileLoot.Enter(PileLoot.Ores, __instance); PileLoot.CatchFor(hit); }
        static void Finalizer() { PileLoot.Exit(); }
    }
    [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
    internal static class PileLootTreePatch
    {
        static void Prefix(TreeBase __instance) { PileLoot.Enter(PileLoot.Trees, __instance); }
        static void Finalizer() { PileLoot.Exit(); }
    }
    [HarmonyPatch(typeof(TreeLog), "Destroy")]
    internal static class PileLootLogPatch
    {
        static void Prefix(TreeLog __instance) { PileLoot.Enter(PileLoot.Trees, __instance); }
        static void Finalizer() { PileLoot.Exit(); }
    }
    [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
    internal static class PileLootBreakPatch
    {
        static void Prefix(DropOnDestroyed __instance) { PileLoot.Enter(PileLoot.Breakables, __instance); }
        static void Finalizer() { PileLoot.Exit(); }
    }
}
