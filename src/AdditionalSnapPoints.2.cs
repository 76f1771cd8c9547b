/*
 * Adds extra snap nodes to chests, fences and certain wall, beam and floor pieces whenever the
 * game asks a piece for its snap points. The prefix records how many points the list held before
 * the game filled it. The postfix classifies the piece once and measures its piece-local bounds.
 * It then builds a hidden holder object whose child transforms sit at the box corners or fence
 * ends, and appends those children to the list. Classification is cached per instance ID and
 * measurements per prefab name, so repeat queries skip both the component lookups and the mesh
 * walk.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(Piece), nameof(Piece.GetSnapPoints), typeof(List<Transform>))]
    internal static class AdditionalSnapPoints
    {
        // 0=none 1=container 2=fence 4=wall/beam/floor.
        private static readonly Dictionary<int, int> Kinds =
            new Dictionary<int, int>();
        /// <summary>
        /// Keyed by the prefab name without "(Clone)" plus "|v" or "|c". A failed measurement is
        /// stored as zero-size bounds, so it is not retried.
        /// </summary>
        private static readonly Dictionary<string, Bounds> Measured =
            new Dictionary<string, Bounds>(System.StringComparer.Ordinal);
        /// <summary>
        /// Scratch buffer for the eight transformed corners of one part in Encapsulate, reused on
        /// every call instead of allocating.
        /// </summary>
        private static readonly Vector3[] Corner = new Vector3[8];

        /// <summary>
        /// Runs before the game fills the list. __state carries the starting count to the postfix
        /// so it can tell whether the game added any points of its own.
        /// </summary>
        private static void Prefix(List<Transform> points, out int __state)
        {
            __state = points != null ? points.Count : 0;
        }

        private static void Postfix(Piece __instance,
            List<Transform> points, int __state)
        {
            if (!(Cfg.SmartSnap != null && Cfg.SmartSnap.Value &&
                  __instance != null) ||
                points == null)
                return;
            // The kind is cached by instance ID so the name and component lookups below do not
            // repeat on every snap query.
            int id = __instance.GetInstanceID();
            if (!Kinds.TryGetValue(id, out int kind))
            {
                // Matching uses substrings of the lowercased name, so clone suffixes and letter
                // case do not matter.
                string name = __instance.gameObject.name.ToLowerInvariant();
                kind = 0;
                if (__instance.GetComponent<Container>() != null)
                    kind |= 1;
                if (name.Contains("fence") || name.Contains("stakewall") ||
                    name.Contains("sharpstakes"))
                    kind |= 2;
                // The structure kind needs a WearNTear component as well as a matching name. Flags
                // combine, so a container whose name holds "fence" gets kind 3.
                if (__instance.GetComponent<WearNTear>() != null &&
                    (name.Contains("woodwall") || name.Contains("woodbeam") ||
                     name.Contains("stonewall") ||
                     name.Contains("blackmarble") ||
                     name.Contains("woodfloor") || name.Contains("ironwall")))
                    kind |= 4;
                // The cache is simply emptied past 20000 entries to bound its size. Cleared pieces
                // are reclassified on their next query.
                if (Kinds.Count > 20000)
                    Kinds.Clear();
                Kinds[id] = kind;
            }
            if (kind == 0)
                return;
            bool containers = Cfg.SnapContainers.Value && (kind & 1) != 0;
            bool fences = Cfg.SnapFences.Value && (kind & 2) != 0;
            // Structures only get extra nodes when the game itself added none, that is, when the
            // count still equals the prefix's value.
            bool structure = Cfg.SnapStructures.Value && (kind & 4) != 0 &&
                             points.Count == __state;
            if (!containers && !fences && !structure)
                return;

            // The holder is built once per piece instance, so its node layout is fixed by the
            // settings at that moment. Later calls only re-add its children.
            Transform root = __instance.transform.Find("UQ_ExtraSnaps");
            if (root == null)
            {
                // Fences pass visual = false, so they are measured from colliders or all meshes.
                // If no usable bounds exist, no holder is made and nothing is added.
                if (!LocalBounds(__instance, !fences, out Bounds bounds))
                    return;
                Vector3 min = bounds.min, max = bounds.max;
                root = new GameObject("UQ_ExtraSnaps").transform;
                root.SetParent(__instance.transform, false);
                if (fences)
                {
                    // Two bottom nodes at the ends of the longer horizontal axis.
                    bool x = bounds.size.x >= bounds.size.z;
                    // Example: bounds centre (0,1,0) and size (4,2,0.2) give x = true and nodes at
                    // (-2,0,0) and (2,0,0), both at the base height.
                    Vector3 c = bounds.center;
                    AddNode(root, 0, x
                        ? new Vector3(min.x, min.y, c.z)
                        : new Vector3(c.x, min.y, min.z));
                    AddNode(root, 1, x
                        ? new Vector3(max.x, min.y, c.z)
                        : new Vector3(c.x, min.y, max.z));
                }
                else
                {
                    // Eight corners plus, for containers, the top and bottom centres.
                    int n = 0;
                    // Index order is y outer, x middle, z inner. Node 0 is the min corner, node 7
                    // the max corner, and the container centres get indices 8 (top) and 9
                    // (bottom).
                    for (int y = 0; y < 2; y++)
                        for (int x = 0; x < 2; x++)
                            for (int z = 0; z < 2; z++)
                                AddNode(root, n++, new Vector3(
                                    x == 0 ? min.x : max.x,
                                    y == 0 ? min.y : max.y,
                                    z == 0 ? min.z : max.z));
                    if (containers)
                    {
                        Vector3 c = bounds.center;
                        AddNode(root, n++, new Vector3(c.x, max.y, c.z));
                        AddNode(root, n++, new Vector3(c.x, min.y, c.z));
                    }
                }
            }
            // Children are appended after any points the game already added, so the existing snap
            // order is kept.
            for (int i = 0; i < root.childCount; i++)
                points.Add(root.GetChild(i));
        }

        /// <summary>
        /// The holder sits at the piece origin with an identity local transform, so these local
        /// positions equal piece-local coordinates.
        /// </summary>
        private static void AddNode(Transform root, int index, Vector3 local)
        {
            Transform node = new GameObject("uq_snap_" + index).transform;
            node.SetParent(root, false);
            node.localPosition = local;
        }

        // Piece-local bounds of the visible meshes, falling back to box
        // colliders and then to every mesh.
        private static bool LocalBounds(Piece piece, bool visual, out Bounds result)
        {
            // Stripping the clone suffix lets every instance of a prefab share one measurement per
            // mode.
            string key = piece.gameObject.name.Replace("(Clone)", "").Trim() +
                         (visual ? "|v" : "|c");
            if (Measured.TryGetValue(key, out result))
                return result.size.sqrMagnitude > 0.0001f;
            Transform root = piece.transform;
            bool any = false;
            Vector3 min = Vector3.zero, max = Vector3.zero;
            if (visual)
            {
                // The first pass counts only active children with an enabled MeshRenderer. Other
                // renderer types are skipped.
                foreach (MeshFilter filter in piece.GetComponentsInChildren<MeshFilter>(false))
                {
                    if (filter == null || filter.sharedMesh == null ||
                        filter.transform.name ==
                            "UQ_ExtraSnaps")
                        continue;
                    Renderer r = filter.GetComponent<Renderer>();
                    if (r == null || !r.enabled ||
                        !(r is MeshRenderer))
                        continue;
                    Bounds bounds = filter.sharedMesh.bounds;
                    Encapsulate(root, filter.transform, bounds.center,
                        bounds.extents, ref any, ref min, ref max);
                }
            }
            if (!any)
            {
                // Fallback: non-trigger box colliders, including ones on inactive children.
                foreach (BoxCollider collider in piece.GetComponentsInChildren<BoxCollider>(true))
                {
                    if (collider == null || collider.isTrigger) continue;
                    Encapsulate(root, collider.transform, collider.center,
                        collider.size * 0.5f, ref any, ref min, ref max);
                }
            }
            if (!any)
            {
                // Last resort: every mesh filter, inactive ones included, with no renderer checks.
                foreach (MeshFilter filter in piece.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (filter == null || filter.sharedMesh == null) continue;
                    Bounds bounds = filter.sharedMesh.bounds;
                    Encapsulate(root, filter.transform, bounds.center,
                        bounds.extents, ref any, ref min, ref max);
                }
            }
            Vector3 size = max - min;
            // Bounds narrower than 0.05 on x or z, or 12 or more on any axis, are rejected. For
            // example, a 2 by 3 by 0.03 panel fails on z and gets no extra nodes.
            result = any && size.x > 0.05f && size.z > 0.05f &&
                     size.x < 12f && size.y < 12f && size.z < 12f
                ? new Bounds((min + max) * 0.5f, size)
                : new Bounds(Vector3.zero, Vector3.zero);
            Measured[key] = result;
            return result.size.sqrMagnitude > 0.0001f;

        }

        /// <summary>
        /// Takes a part's local box (centre and half extents) and maps its eight corners through
        /// the part's transform into world space, then into the root's local space. It grows min
        /// and max to cover them, and the first corner seeds both while any is false.
        /// </summary>
        private static void Encapsulate(Transform root, Transform part,
            Vector3 center, Vector3 half, ref bool any,
            ref Vector3 min, ref Vector3 max)
        {
            int n = 0;
            for (int x = -1; x <= 1; x += 2)
                for (int y = -1; y <= 1; y += 2)
                    for (int z = -1; z <= 1; z += 2)
                        Corner[n++] = root.InverseTransformPoint(part
                            .TransformPoint(center + new Vector3(
                                half.x * x, half.y * y, half.z * z)));
            for (int i = 0; i < 8; i++)
            {
                if (!any)
                {
                    min = max = Corner[i];
                    any = true;
                    continue;
                }
                min = Vector3.Min(min, Corner[i]);
                max = Vector3.Max(max, Corner[i]);
            }
        }
    }
}
