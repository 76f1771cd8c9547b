/*
 * Makes felled trees grow back from their stumps. While a tree handles damage, the RPC_Damage
 * prefix records its name, stump prefab, position and scale in static fields, and the postfix
 * clears them. A stump spawned during that window at that spot has its network object stamped with
 * the tree name, cut time and scale, and is added to Stumps. Step scans the owned stumps at most
 * every 120 seconds. When a stump's wait is over, it spawns the sapling, or the tree itself, and
 * destroys the stump. A blocked attempt is retried after 300 seconds. Sapling data is built lazily
 * from plant prefabs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

[HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
internal static class TreeRegrowFallPatch
{
    /// <summary>
    /// Falling is cleared first, so a failed capture leaves nothing stale. It is set only for trees
    /// that have a stump prefab.
    /// </summary>
    private static void Prefix(TreeBase __instance)
    {
        try
        {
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

    private static void Postfix()
    {
        // Cleared after the damage call, so stumps spawned later are never matched to this tree.
        TreeRegrow.Falling = false;
    }
}

[HarmonyPatch(typeof(ZNetView), "Awake")]
internal static class TreeRegrowViewPatch
{
    private static void Postfix(ZNetView __instance)
    {
        try
        {
            TreeRegrow.OnViewAwake(__instance);
        }
        catch { }
    }
}

internal static class TreeRegrow
{
    /// <summary>
    /// ZDO keys for the stamped tree name, cut time and scale.
    /// </summary>
    private static readonly int HTree = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.treeprefab");
    private static readonly int HCut = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.treecut");
    private static readonly int HScale = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.treescale");

    /// <summary>
    /// Both values are Time.time seconds: the gap between Step scans, and the wait after a failed
    /// Grow.
    /// </summary>
    private const float CheckEvery = 120f;
    private const float BlockedRetry = 300f;
    // How long a stump of a tree that has no sapling waits to regrow.
    private const float FallbackMinutes = 60f;
    // How long a stump of a tree that has a sapling waits to regrow.
    private const float SaplingMinutes = 10f;

    /// <summary>
    /// Views with a stamped tree name. RetryAt holds each blocked stump's next allowed attempt.
    /// </summary>
    private static readonly List<ZNetView> Stumps = new List<ZNetView>(64);
    private static readonly Dictionary<ZNetView, float> RetryAt = new Dictionary<ZNetView, float>();
    /// <summary>
    /// Maps a tree prefab name to its sapling prefab. The two tables below hold that sapling's grow
    /// radius and average grow seconds.
    /// </summary>
    private static readonly Dictionary<string, string> Saplings =
        new Dictionary<string, string>(StringComparer.Ordinal);
    private static readonly Dictionary<string, float> SaplingRadius =
        new Dictionary<string, float>(StringComparer.Ordinal);
    private static readonly Dictionary<string, float> SaplingSeconds =
        new Dictionary<string, float>(StringComparer.Ordinal);
    /// <summary>
    /// Buffer for the clearance check, so at most 64 colliders are looked at.
    /// </summary>
    private static readonly Collider[] Hits = new Collider[64];

    // Clearance check for a seedling against solid pieces and props only.
    private static int _spaceMask;

    /// <summary>
    /// Stable hashes of every stump prefab name, used to filter out other objects cheaply.
    /// </summary>
    private static readonly HashSet<int> StubHashes = new HashSet<int>();
    private static bool _stubsScanned;
    private static float _next;
    private static bool _plantsScanned;

    /// <summary>
    /// Set by the damage prefix and used up by the first matching stump in OnViewAwake.
    /// </summary>
    internal static bool Falling;
    internal static string FallingName;
    internal static string FallingStub;
    internal static Vector3 FallingPos;
    internal static float FallingScale = 1f;

    internal static bool Enabled
    {
        get { return Cfg.TreeRegrow != null && Cfg.TreeRegrow.Value; }
    }

    /// <summary>
    /// Runs for every network view that wakes. Stumps loaded later that already carry a tree name
    /// are listed too, so regrowth carries on after the area reloads.
    /// </summary>
    internal static void OnViewAwake(ZNetView view)
    {
        if (view == null) return;
        ZDO zdo = view.GetZDO();
        if (zdo == null || !zdo.IsValid()) return;

        if (!_stubsScanned) ScanStubs();
        if (!StubHashes.Contains(zdo.GetPrefab())) return;

        if (Falling && view.IsOwner())
        {
            // Only the stump spawned where the felled tree stood is stamped.
            string name = Utils.GetPrefabName(view.gameObject);
            // Only the owner stamps, and only a stump of the recorded prefab within 2 m (squared
            // distance under 4). Falling is then cleared, so one felling stamps one stump.
            if (name == FallingStub && (view.transform.position - FallingPos).sqrMagnitude < 4f)
            {
                zdo.Set(HTree, FallingName);
                zdo.Set(HCut, (long)ZNet.instance.GetTimeSeconds());
                zdo.Set(HScale, FallingScale);
                Falling = false;
            }
        }

        if (zdo.GetString(HTree, "").Length > 0) Stumps.Add(view);
    }

    internal static void Step()
    {
        // With no stumps, _next is not moved forward, so the first stump added is checked on the
        // next call.
        if (Stumps.Count == 0) return;
        float now = Time.time;
        if (now < _next) return;
        _next = now + CheckEvery;

        // _next is already advanced, so the 120 second gap applies while the feature is disabled
        // too.
        if (!Enabled) return;
        ZNetScene scene = ZNetScene.instance;
        ZNet net = ZNet.instance;
        if (scene == null || net == null) return;
        double t = net.GetTimeSeconds();

        // The loop runs backwards so RemoveAt does not skip entries.
        for (int i = Stumps.Count - 1; i >= 0; i--)
        {
            ZNetView view = Stumps[i];
            if (view == null || !view.IsValid())
            {
                RetryAt.Remove(view);
                Stumps.RemoveAt(i);
                continue;
            }

            // Only the owner grows the stump, so one client spawns the replacement.
            if (!view.IsOwner()) continue;
            ZDO zdo = view.GetZDO();
            string tree = zdo.GetString(HTree, "");
            if (tree.Length == 0)
            {
                RetryAt.Remove(view);
                Stumps.RemoveAt(i);
                continue;
            }

            // Cut time and now are both network seconds. A tree with a sapling waits 600 s; any
            // other tree waits 3600 s.
            double elapsed = t - zdo.GetLong(HCut, 0L);
            if (elapsed < WaitSeconds(tree, scene)) continue;

            float retry;
            if (RetryAt.TryGetValue(view, out retry) && now < retry) continue;

            if (!Grow(view, zdo, tree, scene, elapsed)) RetryAt[view] = now + BlockedRetry;
        }
    }

    /// <summary>
    /// Returns true when the stump is finished with, grown or abandoned. False means retry after
    /// BlockedRetry.
    /// </summary>
    private static bool Grow(ZNetView stump, ZDO zdo, string tree,
        ZNetScene scene, double elapsed)
    {
        string sapling;
        bool hasSapling = Saplings.TryGetValue(tree, out sapling);

        // Where the sapling doesn't fit, wait for its growth time and then
        // grow the full tree instead.
        if (hasSapling && !SaplingFits(stump, tree))
        {
            float wait;
            // The growth time is the average of m_growTime and the larger of m_growTime and
            // m_growTimeMax; for example, 3000 and 5000 give 4000 seconds. With no recorded time,
            // it waits indefinitely.
            if (!SaplingSeconds.TryGetValue(tree, out wait) || elapsed < wait) return false;
            hasSapling = false;
        }

        GameObject prefab = scene.GetPrefab(hasSapling ? sapling : tree);
        if (prefab == null)
        {
            // The prefab is unknown here; the stump could never grow.
            zdo.Set(HTree, "");
            return true;
        }

        Vector3 pos = stump.transform.position;
        if (Blocked(pos)) return false;

        // A seedling gets a random facing and full size; a tree keeps the
        // stump's rotation and its own scale.
        Quaternion rot = hasSapling ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : stump.transform.rotation;
        float scale = hasSapling ? 1f : zdo.GetFloat(HScale, 1f);

        GameObject obj = UnityEngine.Object.Instantiate(prefab, pos, rot);
        if (obj == null) return false;

        // Only a scale that is not 1 is applied. SetLocalScale is looked up by reflection with a
        // Vector3 parameter, and if that fails only the local transform is scaled.
        if (Mathf.Abs(scale - 1f) > 0.001f)
        {
            obj.transform.localScale = new Vector3(scale, scale, scale);
            ZNetView newView = obj.GetComponent<ZNetView>();
            if (newView != null)
            {
                try
                {
                    MethodInfo m = AccessTools.Method(typeof(ZNetView), "SetLocalScale", new Type[] { typeof(Vector3) });
                    if (m != null) m.Invoke(newView, new object[] { obj.transform.localScale });
                }
                catch { }
            }
        }

        RetryAt.Remove(stump);
        scene.Destroy(stump.gameObject);
        return true;
    }

    /// <summary>
    /// Fits when no grow radius is known. Otherwise it checks a sphere of the sapling's grow radius
    /// on the listed layers, ignoring the stump's own colliders. Errors count as fitting.
    /// </summary>
    private static bool SaplingFits(ZNetView stump, string tree)
    {
        float radius;
        if (!SaplingRadius.TryGetValue(tree, out radius) || radius <= 0f) return true;

        try
        {
            if (_spaceMask == 0)
                _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small",
                    "piece", "piece_nonsolid");
            int count = Physics.OverlapSphereNonAlloc(stump.transform.position, radius,
                Hits, _spaceMask);
            for (int i = 0; i < count; i++)
            {
                Collider c = Hits[i];
                if (c == null || c.GetComponentInParent<ZNetView>() == stump) continue;
                // A plant that isn't healthy doesn't block the spot.
                Plant pl = c.GetComponent<Plant>();
                if (pl != null && pl.GetStatus() != global::Plant.Status.Healthy) continue;
                return false;
            }
        }
        catch { }
        return true;
    }

    // A piece or a creature at the stump keeps it waiting.
    private static bool Blocked(Vector3 pos)
    {
        try
        {
            // The sphere has radius 1.4 and is centred 1.5 m above the stump, so it covers roughly
            // head height.
            Collider[] hits = Physics.OverlapSphere(pos + Vector3.up * 1.5f, 1.4f);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i];
                if (c == null) continue;
                if (c.GetComponentInParent<Piece>() != null) return true;
                if (c.GetComponentInParent<Character>() != null) return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Collects the stump prefabs of every tree prefab. If none are found it stays unscanned and
    /// tries again on the next view. After an error it is marked scanned so it stops retrying.
    /// </summary>
    private static void ScanStubs()
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return;

        try
        {
            FieldInfo fi = AccessTools.Field(typeof(ZNetScene), "m_prefabs");
            List<GameObject> all = fi != null ? fi.GetValue(scene) as List<GameObject> : null;
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                TreeBase tb = all[i] != null ? all[i].GetComponent<TreeBase>() : null;
                if (tb != null && tb.m_stubPrefab != null)
                    StubHashes.Add(tb.m_stubPrefab.name.GetStableHashCode());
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
    /// SaplingMinutes or FallbackMinutes converted to seconds: 600 with a sapling, 3600 without.
    /// </summary>
    private static float WaitSeconds(string tree, ZNetScene scene)
    {
        if (!_plantsScanned) ScanPlants(scene);
        return (Saplings.ContainsKey(tree) ? SaplingMinutes : FallbackMinutes) * 60f;
    }

    private static void ScanPlants(ZNetScene scene)
    {
        // Set before the scan, so it runs only once even if it throws.
        _plantsScanned = true;
        try
        {
            FieldInfo fi = AccessTools.Field(typeof(ZNetScene), "m_prefabs");
            List<GameObject> all = fi != null ? fi.GetValue(scene) as List<GameObject> : null;
            if (all == null) return;

            for (int i = 0; i < all.Count; i++)
            {
                GameObject obj = all[i];
                Plant plant = obj != null ? obj.GetComponent<Plant>() : null;
                if (plant == null || plant.m_grownPrefabs == null) continue;

                for (int j = 0; j < plant.m_grownPrefabs.Length; j++)
                {
                    GameObject grown = plant.m_grownPrefabs[j];
                    if (grown == null || grown.GetComponent<TreeBase>() == null) continue;
                    // The first plant that grows a given tree is the one kept.
                    if (Saplings.ContainsKey(grown.name)) continue; // a tree has one sapling
                    Saplings[grown.name] = obj.name;
                    SaplingRadius[grown.name] = plant.m_growRadius;
                    SaplingSeconds[grown.name] =
                        (plant.m_growTime + Mathf.Max(plant.m_growTime, plant.m_growTimeMax)) * 0.5f;
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Warn("Tree saplings: " + e.Message);
        }
    }

    /// <summary>
    /// Clears the tracked stumps, retry times and any pending capture. The prefab scans stay
    /// cached.
    /// </summary>
    internal static void Reset()
    {
        Stumps.Clear();
        RetryAt.Clear();
        Falling = false;
    }
}
