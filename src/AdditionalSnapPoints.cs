using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    // Extra snap nodes at a piece's measured bounds. Storage and structures get
    // the eight corners, storage also a top and bottom centre node, and fences
    // the two bottom ends along their longer side. Each kind has its own switch.
    [HarmonyPatch(typeof(Piece), "GetSnapPoints", new Type[] { typeof(List<Transform>) })]
    internal static class AdditionalSnapPoints
    {
        // Bit flags. A piece can be several kinds at once, e.g. Storage | Fence = 3.
        private const int Storage = 1;
        private const int Fence = 2;
        private const int Structure = 4;

        // These caches are keyed by instance id. Each is cleared whole once past 20000 entries,
        // and entries are rebuilt on the next call.
        private static readonly Dictionary<int, int> Kinds = new Dictionary<int, int>();
        private static readonly Dictionary<int, Transform> Roots = new Dictionary<int, Transform>();
        // Pieces whose bounds could not be measured are not measured again.
        private static readonly HashSet<int> NoShape = new HashSet<int>();
        // Keyed by prefab name and by whether the visible meshes were measured.
        private static readonly Dictionary<string, Bounds> Measured = new Dictionary<string, Bounds>(StringComparer.Ordinal);
        private static readonly Vector3[] Corner = new Vector3[8];

        // Count before the game's own snap points are added; structures only get
        // extra nodes when they have none of their own.
        private static void Prefix(List<Transform> points, out int __state)
        {
            __state = points != null ? points.Count : 0;
        }

        private static void Postfix(Piece __instance, List<Transform> points, int __state)
        {
            if (Cfg.SmartSnap == null || !Cfg.SmartSnap.Value || __instance == null || points == null) return;

            int id = __instance.GetInstanceID();
            if (!Kinds.TryGetValue(id, out int kind))
            {
                // Lowercased so the substring tests below match in any case.
                string prefab = __instance.gameObject.name.ToLowerInvariant();
                kind = 0;
                if (__instance.GetComponent<Container>() != null) kind |= Storage;
                if (prefab.Contains("fence") || prefab.Contains("stakewall") || prefab.Contains("sharpstakes")) kind |= Fence;
                if (__instance.GetComponent<WearNTear>() != null) // repairable = genuine structure
                {
                    // Only walls, beams and floors by name; other pieces with
                    // WearNTear, such as torches and planters, stay out.
                    if (prefab.Contains("woodwall") || prefab.Contains("woodbeam") ||
                        prefab.Contains("stonewall") || prefab.Contains("blackmarble") ||
                        prefab.Contains("woodfloor") || prefab.Contains("ironwall"))
                        kind |= Structure;
                }
                if (Kinds.Count > 20000) Kinds.Clear();
                Kinds[id] = kind;
            }
            if (kind == 0) return;

            // Switches are read on every call, so toggling one takes effect without clearing the
            // cached kind.
            bool storage = Cfg.SnapContainers.Value && ((kind & Storage) != 0);
            bool fence = Cfg.SnapFences.Value && ((kind & Fence) != 0);
            // A structure qualifies only if the game added no snap points between prefix and
            // postfix.
            bool structure = Cfg.SnapStructures.Value && ((kind & Structure) != 0) && points.Count == __state;

            if (!storage && !fence && !structure) return;

            // The Unity null check also rejects a node root that was destroyed.
            if (Roots.TryGetValue(id, out Transform root) && root != null)
            {
                for (int i = 0; i < root.childCount; i++) points.Add(root.GetChild(i));
                return;
            }

            if (NoShape.Contains(id)) return;

            // A root left on the piece from before a cache clear is reused rather than built
            // twice.
            root = __instance.transform.Find("UQ_ExtraSnaps");
            // Fences are measured by their colliders, everything else by its
            // visible meshes first.
            if (root == null)
            {
                // visual is !fence, so fences are measured by colliders.
                if (!LocalBounds(__instance, !fence, out Bounds b))
                {
                    if (NoShape.Count > 20000) NoShape.Clear();
                    NoShape.Add(id);
                    return;
                }
                Vector3 min = b.min, max = b.max, c = b.center;
                root = new GameObject("UQ_ExtraSnaps").transform;
                root.SetParent(__instance.transform, false);

                // Fence wins. A piece that is both fence and storage gets only the two fence
                // nodes.
                if (fence)
                {
                    // Along the longer footprint side.
                    bool alongX = b.size.x >= b.size.z;
                    AddNode(root, 0, alongX ? new Vector3(min.x, min.y, c.z) : new Vector3(c.x, min.y, min.z));
                    AddNode(root, 1, alongX ? new Vector3(max.x, min.y, c.z) : new Vector3(c.x, min.y, max.z));
                }
                else
                {
                    // Indices 0-3 are the bottom corners, 4-7 the top. Storage adds 8 (top centre)
                    // and 9 (bottom centre).
                    int idx = 0;
                    // Eight corners, bottom layer first.
                    for (int yy = 0; yy < 2; yy++)
                        for (int xx = 0; xx < 2; xx++)
                            for (int zz = 0; zz < 2; zz++)
                                AddNode(root, idx++, new Vector3(xx == 0 ? min.x : max.x, yy == 0 ? min.y : max.y, zz == 0 ? min.z : max.z));

                    if (storage)
                    {
                        AddNode(root, idx++, new Vector3(c.x, max.y, c.z));
                        AddNode(root, idx++, new Vector3(c.x, min.y, c.z));
                    }
                }
            }

            if (Roots.Count > 20000) Roots.Clear();
            Roots[id] = root;
            for (int i = 0; i < root.childCount; i++) points.Add(root.GetChild(i));
        }

        // The root sits at the piece origin with identity local transform, so piece-local bounds
        // map directly to node positions.
        private static void AddNode(Transform root, int index, Vector3 local)
        {
            Transform point = new GameObject("uq_snap_" + index).transform;
            point.SetParent(root, false);
            point.localPosition = local;
        }

        // Bounds of the piece in its own space, cached per prefab: enabled mesh
        // renderers first (when asked), then solid box colliders, then any mesh.
        // Shapes that are flat or larger than 12 m count as no shape.
        private static bool LocalBounds(Piece piece, bool visual, out Bounds result)
        {
            // The suffix keeps visual and collider measurements of the same prefab apart. All
            // instances of a prefab share the entry.
            string key = piece.gameObject.name.Replace("(Clone)", "").Trim() + (visual ? "|v" : "|c");
            // A cached zero-size entry records an earlier failure.
            if (Measured.TryGetValue(key, out result)) return result.size.sqrMagnitude > 0.0001f;

            Transform root = piece.transform;
            bool any = false;
            Vector3 min = Vector3.zero, max = Vector3.zero;

            if (visual)
            {
                MeshFilter[] meshes = piece.GetComponentsInChildren<MeshFilter>(false);
                for (int i = 0; i < meshes.Length; i++)
                {
                    if (meshes[i] == null || meshes[i].sharedMesh == null) continue;
                    if (meshes[i].transform.name == "UQ_ExtraSnaps") continue;
                    Renderer renderer = meshes[i].GetComponent<Renderer>();
                    // Only enabled MeshRenderers count. Skinned and disabled meshes are left for
                    // the last fallback.
                    if (renderer == null || !renderer.enabled || !(renderer is MeshRenderer)) continue;
                    Bounds mb = meshes[i].sharedMesh.bounds;
                    Encapsulate(root, meshes[i].transform, mb.center, mb.extents, ref any, ref min, ref max);
                }
            }

            if (!any)
            {
                // Inactive children are included here. Triggers are skipped because they are not
                // solid.
                foreach (BoxCollider box in piece.GetComponentsInChildren<BoxCollider>(true))
                {
                    if (box == null || box.isTrigger) continue;
                    Encapsulate(root, box.transform, box.center, box.size * 0.5f, ref any, ref min, ref max);
                }
            }

            if (!any)
            {
                // Last resort: every mesh, inactive or without a renderer.
                MeshFilter[] meshes = piece.GetComponentsInChildren<MeshFilter>(true);
                for (int i = 0; i < meshes.Length; i++)
                {
                    if (meshes[i] == null || meshes[i].sharedMesh == null) continue;
                    Bounds mb = meshes[i].sharedMesh.bounds;
                    Encapsulate(root, meshes[i].transform, mb.center, mb.extents, ref any, ref min, ref max);
                }
            }

            Vector3 size = max - min;
            // Width and depth must exceed 0.05 m and every axis must stay under 12 m. Height has
            // no minimum, so a 2 x 0.02 x 2 floor passes.
            result = any
                && size.x > 0.05f && size.z > 0.05f
                && size.x < 12f && size.y < 12f && size.z < 12f
                ? new Bounds((min + max) * 0.5f, size)
                : new Bounds(Vector3.zero, Vector3.zero);
            Measured[key] = result;
            return result.size.sqrMagnitude > 0.0001f;
        }

        // Grows min and max by the eight corners of a part's box, expressed in
        // the root's local space.
        private static void Encapsulate(Transform root, Transform part, Vector3 center, Vector3 half,
            ref bool any, ref Vector3 min, ref Vector3 max)
        {
            // All eight corners are transformed rather than the centre, so rotated or scaled parts
            // still enclose correctly.
            int corners = 0;
            for (int sx = -1; sx <= 1; sx += 2)
                for (int sy = -1; sy <= 1; sy += 2)
                    for (int sz = -1; sz <= 1; sz += 2)
                        Corner[corners++] = root.InverseTransformPoint(
                            part.TransformPoint(center + new Vector3(half.x * sx, half.y * sy, half.z * sz)));

            for (int i = 0; i < 8; i++)
            {
                if (!any) { min = max = Corner[i]; any = true; }
                else { min = Vector3.Min(min, Corner[i]); max = Vector3.Max(max, Corner[i]); }
            }
        }
    }
}
