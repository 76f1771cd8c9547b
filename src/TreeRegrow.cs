/*
 * Tracks the stumps of felled trees and later replaces each one with regrowth. A prefix on
 * TreeBase.RPC_Damage records the falling tree's prefab name, stump name, position and scale in
 * static Falling fields. The ZNetView.Awake postfix matches a newly woken stump of that prefab
 * within 2 m, writes tree name, cut time and scale into its ZDO, and registers every stump
 * carrying a tree name. Step runs at most once per 120 s and, once network time since the cut
 * exceeds the wait, calls Grow to spawn a sapling or the full tree and destroy the stump. Failed
 * attempts wait 300 s.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Regrowth is measured from the cut: once the wait has passed, the stump
    // is replaced by the tree's sapling when there is room for it, otherwise
    // (after the sapling's own grow time) by the grown tree. The tree's name,
    // cut time and scale ride ZDO fields on the stump.
    internal static class TreeRegrow
    {
        /// <summary>
        /// CheckEvery and BlockedRetry are Time.time seconds. FallbackMinutes and SaplingMinutes
        /// are minutes, converted in WaitSeconds.
        /// </summary>
        const float CheckEvery = 120f;
        const float BlockedRetry = 300f;
        const float FallbackMinutes = 60f;
        const float SaplingMinutes = 10f;

        /// <summary>
        /// Stable hashes used as ZDO keys on the stump.
        /// </summary>
        static readonly int HTree = "Cynotix.UQ.treeprefab".GetStableHashCode();
        static readonly int HCut = "Cynotix.UQ.treecut".GetStableHashCode();
        static readonly int HScale = "Cynotix.UQ.treescale".GetStableHashCode();

        /// <summary>
        /// Views of stumps carrying a tree name. Step removes those destroyed or cleared.
        /// </summary>
        static readonly List<ZNetView> Stumps = new List<ZNetView>(64);
        /// <summary>
        /// Earliest Time.time for the next Grow attempt after a failed one, per stump.
        /// </summary>
        static readonly Dictionary<ZNetView, float> RetryAt = new Dictionary<ZNetView, float>();
        /// <summary>
        /// Filled by ScanPlants and keyed by the grown tree's prefab name.
        /// </summary>
        static readonly Dictionary<string, string> Saplings =
            new Dictionary<string, string>(StringComparer.Ordinal);
        static readonly Dictionary<string, float> SaplingRadius =
            new Dictionary<string, float>(StringComparer.Ordinal);
        static readonly Dictionary<string, float> SaplingSeconds =
            new Dictionary<string, float>(StringComparer.Ordinal);
        static int _spaceMask;
        /// <summary>
        /// Shared result buffer for both overlap queries, capped at 64 colliders.
        /// </summary>
        static readonly Collider[] Hits = new Collider[64];
        /// <summary>
        /// Stays unscanned while no stub prefab is found, so ScanStubs runs again on the next
        /// awake.
        /// </summary>
        static readonly HashSet<int> StubHashes = new HashSet<int>();
        static bool _stubsScanned;
        static float _next;
        static bool _plantsScanned;

        // RPC_Damage destroys the tree before the spawn, so the stump has to
        // carry the name across.
        internal static bool Falling;
        internal static string FallingName;
        internal static string FallingStub;
        internal static Vector3 FallingPos;
        internal static float FallingScale = 1f;

        internal static bool Enabled { get { return Cfg.TreeRegrow != null && Cfg.TreeRegrow.Value; } }

        internal static void OnViewAwake(ZNetView view)
        {
            if (view == null) return;
            ZDO zdo = view.GetZDO();
            if (zdo == null || !zdo.IsValid()) return;
            if (!_stubsScanned) ScanStubs();
            if (!StubHashes.Contains(zdo.GetPrefab())) return;
            // Only the owner marks a stump, and only one of the falling tree's stub prefab lying
            // within 2 m (sqrMagnitude < 4) of the tree. Cut time is network seconds stored as a
            // long.
            if (Falling && view.IsOwner() && Utils.GetPrefabName(view.gameObject) == FallingStub
                && (view.transform.position - FallingPos).sqrMagnitude < 4f)
            {
                zdo.Set(HTree, FallingName);
                zdo.Set(HCut, (long)ZNet.instance.GetTimeSeconds());
                zdo.Set(HScale, FallingScale);
                // A sibling stump on the same spot would steal the marker.
                Falling = false;
            }
            // Stumps that wake again later re-register here because the tree name persists in the
            // ZDO.
            if (zdo.GetString(HTree, "").Length > 0) Stumps.Add(view);
        }

        internal static void Step()
        {
            if (Stumps.Count == 0) return;
            float now = Time.time;
            if (now < _next) return;
            _next = now + CheckEvery;
            // While disabled, dead views are pruned but tracked stumps are kept, so regrowth
            // resumes when the feature is turned back on.
            if (!Enabled)
            {
                for (int i = Stumps.Count - 1; i >= 0; i--)
                {
                    ZNetView view = Stumps[i];
                    if (view == null || !view.IsValid()) { RetryAt.Remove(view); Stumps.RemoveAt(i); }
                }
                return;
            }
            ZNetScene scene = ZNetScene.instance;
            ZNet net = ZNet.instance;
            if (scene == null || net == null) return;
            double t = net.GetTimeSeconds();
            for (int i = Stumps.Count - 1; i >= 0; i--)
            {
                ZNetView view = Stumps[i];
                if (view == null || !view.IsValid()) { RetryAt.Remove(view); Stumps.RemoveAt(i); continue; }
                // Only the owner grows, so one client spawns the replacement.
                if (!view.IsOwner()) continue;
                ZDO zdo = view.GetZDO();
                string tree = zdo.GetString(HTree, "");
                if (tree.Length == 0) { RetryAt.Remove(view); Stumps.RemoveAt(i); continue; }
                double cut = zdo.GetLong(HCut, 0);
                double wait = WaitSeconds(tree, scene);
                // For example, with a known sapling the wait is 600 s: cut at 1000 and now 1500
                // gives 500 < 600, so the stump is skipped.
                if (t - cut < wait) continue;
                float retry;
                if (RetryAt.TryGetValue(view, out retry) && now < retry) continue;
                if (!Grow(view, zdo, tree, scene, t - cut)) RetryAt[view] = now + BlockedRetry;
            }
        }

        /// <summary>
        /// Returns true when the stump is done with, whether replaced or its tree name cleared, and
        /// false to try again after BlockedRetry.
        /// </summary>
        static bool Grow(ZNetView stump, ZDO zdo, string tree, ZNetScene scene, double elapsed)
        {
            string sapling;
            bool sapledge = Saplings.TryGetValue(tree, out sapling);
            // No room for the sapling: wait out its grow time, then place the
            // grown tree instead.
            if (sapledge && !SaplingFits(stump, tree))
            {
                float minutes;
                // The grown tree replaces a blocked sapling only once the elapsed time since the
                // cut reaches the sapling's midpoint grow time.
                if (!SaplingSeconds.TryGetValue(tree, out minutes) || elapsed < minutes) return false;
                sapledge = false;
            }
            GameObject prefab = scene.GetPrefab(sapledge ? sapling : tree);
            // An unknown prefab clears the tree name, so Step drops this stump on its next pass
            // while the stump itself stays.
            if (prefab == null) { zdo.Set(HTree, ""); return true; }
            Vector3 pos = stump.transform.position;
            if (Blocked(pos)) return false;
            // Saplings get a random yaw and scale 1. The grown tree keeps the stump's rotation and
            // the recorded tree scale.
            Quaternion rot = sapledge ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                : stump.transform.rotation;
            float scale = sapledge ? 1f : zdo.GetFloat(HScale, 1f);
            GameObject obj = UnityEngine.Object.Instantiate(prefab, pos, rot);
            if (obj == null) return false;
            // A non-unit scale is set on the transform and passed to ZNetView.SetLocalScale,
            // looked up by reflection. Errors there are ignored.
            if (Mathf.Abs(scale - 1f) > 0.001f)
            {
                obj.transform.localScale = new Vector3(scale, scale, scale);
                ZNetView view = obj.GetComponent<ZNetView>();
                if (view != null)
                    try
                    {
                        MethodInfo M = AccessTools.Method(typeof(ZNetView), "SetLocalScale",
                            new Type[] { typeof(Vector3) });
                        if (M != null) M.Invoke(view, new object[] { obj.transform.localScale });
                    }
                    catch { }
            }
            RetryAt.Remove(stump);
            // The stump is destroyed through ZNetScene only after the replacement is spawned.
            scene.Destroy(stump.gameObject);
            return true;
        }

        // Clear when nothing but the stump itself and unhealthy plants lies
        // within the plant's own growth radius.
        static bool SaplingFits(ZNetView stump, string tree)
        {
            float radius;
            // No known radius, or a radius of 0 or less, counts as fitting. So does an exception
            // during the query.
            if (!SaplingRadius.TryGetValue(tree, out radius) || radius <= 0f) return true;
            try
            {
                // Layer mask computed once, on first use.
                if (_spaceMask == 0)
                    _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                        "piece_nonsolid");
                int n = Physics.OverlapSphereNonAlloc(stump.transform.position, radius, Hits, _spaceMask);
                for (int i = 0; i < n; i++)
                {
                    Collider c = Hits[i];
                    if (c == null) continue;
                    if (c.GetComponentInParent<ZNetView>() == stump) continue;
                    Plant plant = c.GetComponent<Plant>();
                    if (plant == null || plant.GetStatus() == Plant.Status.Healthy) return false;
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Probes a 1.4 m sphere centred 1.5 m above the spawn point on all layers. Any piece or
        /// character there blocks the spawn. Entries are cleared as they are read.
        /// </summary>
        static bool Blocked(Vector3 pos)
        {
            try
            {
                int n = Physics.OverlapSphereNonAlloc(pos + Vector3.up * 1.5f, 1.4f, Hits);
                for (int i = 0; i < n; i++)
                {
                    Collider c = Hits[i];
                    Hits[i] = null;

                    if (c == null) continue;
                    if (c.GetComponentInParent<Piece>() != null) return true;
                    if (c.GetComponentInParent<Character>() != null) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Reads ZNetScene's private prefab list by reflection and records the hash of every
        /// TreeBase stub prefab. After an exception it is marked scanned and never retried.
        /// </summary>
        static void ScanStubs()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;
            try
            {
                FieldInfo F = AccessTools.Field(typeof(ZNetScene), "m_prefabs");
                List<GameObject> prefabs = F != null ? F.GetValue(scene) as List<GameObject> : null;
                if (prefabs == null) return;
                for (int i = 0; i < prefabs.Count; i++)
                {
                    TreeBase tree = prefabs[i] != null ? prefabs[i].GetComponent<TreeBase>() : null;
                    if (tree != null && tree.m_stubPrefab != null)
                        StubHashes.Add(tree.m_stubPrefab.name.GetStableHashCode());
                }
                _stubsScanned = StubHashes.Count > 0;
            }
            catch (Exception e)
            {
                _stubsScanned = true;
                Plugin.Warn("Tree stumps: " + e.Message);
            }
        }

        /// <summary>
        /// 600 s for trees with a known sapling, 3600 s otherwise. Plants are scanned on the first
        /// call.
        /// </summary>
        static float WaitSeconds(string tree, ZNetScene scene)
        {
            if (!_plantsScanned) ScanPlants(scene);
            float minutes = Saplings.ContainsKey(tree) ? SaplingMinutes : FallbackMinutes;
            return minutes * 60f;
        }

        // grown tree name -> sapling prefab, plus growth radius and midpoint
        // grow time per tree.
        static void ScanPlants(ZNetScene scene)
        {
            // Set before scanning, so a failed scan is not repeated.
            _plantsScanned = true;
            try
            {
                FieldInfo F = AccessTools.Field(typeof(ZNetScene), "m_prefabs");
                List<GameObject> prefabs = F != null ? F.GetValue(scene) as List<GameObject> : null;
                if (prefabs == null) return;
                for (int i = 0; i < prefabs.Count; i++)
                {
                    GameObject go = prefabs[i];
                    Plant plant = go != null ? go.GetComponent<Plant>() : null;
                    if (plant == null || plant.m_grownPrefabs == null) continue;
                    for (int j = 0; j < plant.m_grownPrefabs.Length; j++)
                    {
                        GameObject grown = plant.m_grownPrefabs[j];
                        if (grown == null || grown.GetComponent<TreeBase>() == null) continue;
                        // If several plants grow the same tree, the first one in prefab order
                        // wins.
                        if (Saplings.ContainsKey(grown.name)) continue;
                        Saplings[grown.name] = go.name;
                        SaplingRadius[grown.name] = plant.m_growRadius;
                        // Midpoint of the grow-time range. For example, growTime 3000 and
                        // growTimeMax 5000 give 4000. If growTimeMax is smaller, growTime is used
                        // for both ends.
                        SaplingSeconds[grown.name] = (plant.m_growTime
                            + Mathf.Max(plant.m_growTime, plant.m_growTimeMax)) * 0.5f;
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Warn("Tree saplings: " + e.Message);
            }
        }

        /// <summary>
        /// Clears tracked stumps, retry times and the falling flag. The scanned prefab tables are
        /// kept.
        /// </summary>
        internal static void Reset()
        {
            Stumps.Clear();
            RetryAt.Clear();
            Falling = false;
        }
    }

    /// <summary>
    /// The prefix arms the Falling fields, and Postfix and Finalizer disarm them once the damage
    /// call returns or throws. Only stumps that wake during that call can match.
    /// </summary>
    [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
    internal static class TreeRegrowFallPatch
    {
        static void Prefix(TreeBase __instance)
        {
            try
            {
                // Cleared first so that a disabled feature or a tree without a stub leaves nothing
                // armed.
                TreeRegrow.Falling = false;
                if (!TreeRegrow.Enabled || __instance == null || __instance.m_stubPrefab == null) return;
                TreeRegrow.FallingName = Utils.GetPrefabName(__instance.gameObject);
                TreeRegrow.FallingStub = Utils.GetPrefabName(__instance.m_stubPrefab);
                TreeRegrow.FallingPos = __instance.transform.position;
                TreeRegrow.FallingScale = __instance.transform.localScale.x;
                TreeRegrow.Falling = true;
            }
            catch { }
        }
        static void Postfix() { TreeRegrow.Falling = false; }
        static System.Exception Finalizer(System.Exception __exception)
        { TreeRegrow.Falling = false; return __exception; }
    }

    [HarmonyPatch(typeof(ZNetView), "Awake")]
    internal static class TreeRegrowViewPatch
    {
        static void Postfix(ZNetView __instance)
        {
            // Every network view's awake is passed through, and any error is ignored.
            try { TreeRegrow.OnViewAwake(__instance); } catch { }
        }
    }
}
