/*
 * Generates a procedural square net enclosure in one of four styles picked by an index 0–3. It has
 * four corner posts, two tiers of rails, four floating logs, netted walls and floor, and lashings
 * or nails, and it is attached with box colliders under a given transform. Build asks GetCache for
 * the style's seven meshes and seven materials. GetCache creates them once by filling MeshDraft
 * accumulators from GenerateFrame, GenerateNet and GenerateFasteners, painting textures
 * procedurally and cloning a wood material found on the game's prefabs. The static Cache and Icons
 * arrays keep these per style, so every built instance shares them. MakeIcon rasterises a
 * projected drawing of the same layout with IconPainter on a 256-pixel canvas and downsamples it
 * to a 128-pixel sprite.
 */
namespace UltimateQOL;

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

internal static class FishingNetLook
{
    /// <summary>
    /// Half-width of the post square, in the body's local space: posts stand at x and z of ±1.1,
    /// and rails end at 1.1.
    /// </summary>
    private const float Half = 1.1f;
    /// <summary>
    /// Net walls hang at ±1.005, just inside the posts; the floor collider is NetHalf * 2 = 2.01
    /// wide.
    /// </summary>
    private const float NetHalf = 1.005f;
    /// <summary>
    /// Vertical extents: the net spans NetBottom to NetTop and the posts span PostBottom to
    /// PostTop. The floor grid lies at NetBottom, and the floor collider's underside lands on it:
    /// -0.75 - 0.04 = -0.79.
    /// </summary>
    private const float NetBottom = -0.79f;
    private const float NetTop = 0.68f;
    private const float PostBottom = -0.75f;
    private const float PostTop = 0.85f;
    /// <summary>
    /// Rails run at ±1.145 from the centre, outside the net walls at ±1.005.
    /// </summary>
    private const float RailOffset = 1.145f;
    /// <summary>
    /// Floating logs lie at ±1.275 and are 2 * 1.36 = 2.72 long. Their collider thickness is twice
    /// FloatRadius, 0.27.
    /// </summary>
    private const float FloatOffset = 1.275f;
    private const float FloatHalfLength = 1.36f;
    private const float FloatRadius = 0.135f;
    /// <summary>
    /// One entry per normalized kind, filled by GetCache. An entry stays null until a build
    /// succeeds.
    /// </summary>
    private static readonly NetCache[] Cache = new NetCache[4];
    /// <summary>
    /// Sprites per normalized kind, filled lazily by MakeIcon.
    /// </summary>
    private static readonly Sprite[] Icons = new Sprite[4];
    /// <summary>
    /// Used only to name the root object and the icon texture.
    /// </summary>
    private static readonly string[] KindNames = { "Wood_Leather", "CoreWood_Bronze", "Frostwood_Bloodgold", "Blackwood_Flametal" };
    /// <summary>
    /// Base albedo per kind. MakeWoodTexture multiplies it by a procedural brightness, and the icon
    /// shades from it.
    /// </summary>
    private static readonly Color[] WoodColors =
    {
        new Color(0.53f, 0.33f, 0.19f),
        new Color(0.39f, 0.24f, 0.18f),
        new Color(0.78f, 0.79f, 0.77f),
        new Color(0.21f, 0.20f, 0.19f)
    };
    /// <summary>
    /// Per-kind tint for the woven net texture and for the icon's net lines.
    /// </summary>
    private static readonly Color[] NetColors =
    {
        new Color(0.43f, 0.20f, 0.105f),
        new Color(0.82f, 0.52f, 0.22f),
        new Color(0.80f, 0.30f, 0.16f),
        new Color(0.50f, 0.36f, 0.30f)
    };

    /// <summary>
    /// Seven mesh/material pairs for one kind; Build attaches each mesh with the material in the
    /// same position. A mesh stays null when its draft received no geometry, and AttachMesh then
    /// skips it.
    /// </summary>
    private sealed class NetCache
    {
        internal Mesh Wood, Ends, Grain, Net, Knots, Fasteners, FastenerDetails;
        internal Material WoodMaterial, EndMaterial, GrainMaterial, NetMaterial, KnotMaterial, FastenerMaterial, DetailMaterial;
    }

    /// <summary>
    /// Geometry accumulator. Only Vertex adds to vertices and uv, so the two lists always have
    /// equal length. tubeSeamPairs holds pairs of vertex indices that share a position along a UV
    /// seam; MakeMesh later gives each pair one shared normal.
    /// </summary>
    private sealed class MeshDraft
    {
        private readonly List<Vector3> vertices = new List<Vector3>(2048);
        private readonly List<Vector2> uv = new List<Vector2>(2048);
        private readonly List<int> triangles = new List<int>(4096);
        private readonly List<int> tubeSeamPairs = new List<int>(256);

        /// <summary>
        /// Returns the new vertex's index. Callers use it as a base and address the vertices they
        /// add next as start + 1, start + 2 and so on.
        /// </summary>
        private int Vertex(Vector3 p, Vector2 tex)
        {
            int index = vertices.Count;
            vertices.Add(p);
            uv.Add(tex);
            return index;
        }
        private void Triangle(int a, int b, int c) { triangles.Add(a); triangles.Add(b); triangles.Add(c); }
        /// <summary>
        /// Emits corners a..d with UVs spanning uTiles by vTiles, shifted by the phases, as
        /// triangles a-b-c and a-c-d. The double-sided copy uses new vertices with reversed
        /// winding. If the two faces shared vertices, RecalculateNormals would sum opposite face
        /// normals to about zero.
        /// </summary>
        private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float uTiles, float vTiles, bool doubleSided, float uPhase = 0f, float vPhase = 0f)
        {
            int start = Vertex(a, new Vector2(uPhase, vPhase));
            Vertex(b, new Vector2(uTiles + uPhase, vPhase));
            Vertex(c, new Vector2(uTiles + uPhase, vTiles + vPhase));
            Vertex(d, new Vector2(uPhase, vTiles + vPhase));
            Triangle(start, start + 1, start + 2);
            Triangle(start, start + 2, start + 3);
            if (doubleSided)
            {
                int back = Vertex(a, new Vector2(uPhase, vPhase));
                Vertex(b, new Vector2(uTiles + uPhase, vPhase));
                Vertex(c, new Vector2(uTiles + uPhase, vTiles + vPhase));
                Vertex(d, new Vector2(uPhase, vTiles + vPhase));
                Triangle(back + 2, back + 1, back);
                Triangle(back + 3, back + 2, back);
            }
        }
        /// <summary>
        /// Open cylinder without caps from a to b. Vertices are interleaved: index 2i is column i
        /// at a and 2i+1 is the same column at b. Column i == sides repeats column 0's position
        /// with u = 1, so the texture wraps without a stretched quad. Example, sides = 5: 12
        /// vertices, and the seam pairs are (first, first+10) and (first+1, first+11). A length
        /// under 0.0001 adds nothing.
        /// </summary>
        internal void AddTube(Vector3 a, Vector3 b, float radius, int sides, float irregularity, int seed,
            float uvTiling, float uPhase = 0f, float vPhase = 0f)
        {
            Vector3 axis = b - a;
            float length = axis.magnitude;
            if (length < 0.0001f) return;
            axis /= length;
            Vector3 d1 = GetPerpendicular(axis);
            Vector3 d2 = Vector3.Cross(axis, d1).normalized;
            int first = vertices.Count;
            for (int i = 0; i <= sides; i++)
            {
                int side = i % sides;
                float angle = i * Mathf.PI * 2f / sides;
                Vector3 normal = d1 * Mathf.Cos(angle) + d2 * Mathf.Sin(angle);
                // The noise is keyed on side = i % sides, so the seam column gets exactly the same
                // radius as column 0. An irregularity of 0 gives a true circle.
                float radialNoise = 1f + irregularity * (Hash01(seed, side, 5) - 0.5f);
                Vector3 v = normal * (radius * radialNoise);
                // v grows with length * uvTiling, so longer tubes repeat the texture instead of
                // stretching it.
                Vertex(a + v, new Vector2(i / (float)sides + uPhase, vPhase));
                Vertex(b + v, new Vector2(i / (float)sides + uPhase, length * uvTiling + vPhase));
            }
            // The first and last columns sit at the same position; MakeMesh averages their normals
            // so the seam is not lit as a crease.
            tubeSeamPairs.Add(first); tubeSeamPairs.Add(first + sides * 2);
            tubeSeamPairs.Add(first + 1); tubeSeamPairs.Add(first + sides * 2 + 1);
            for (int i = 0; i < sides; i++)
            {
                // a0 and a0+1 are column i at a and at b; a0+2 and a0+3 are column i+1. The two
                // triangles close that side's quad.
                int a0 = first + i * 2;
                Triangle(a0, a0 + 2, a0 + 3);
                Triangle(a0, a0 + 3, a0 + 1);
            }
        }
        /// <summary>
        /// Subdivided irregular cylinder: segments+1 rings of sides+1 vertices each, the last
        /// vertex of a ring repeating the first. segments = clamp(ceil(length / 0.43), 2, 9): a 1.6
        /// post gives 4, a 2.2 rail gives 6 and a 2.72 float gives 7.
        /// </summary>
        internal void AddWeatheredLog(Vector3 a, Vector3 b, float radius, int sides, float irregularity, int seed,
            float uvTiling, float uPhase, float vPhase)
        {
            Vector3 axis = b - a;
            float length = axis.magnitude;
            if (length < 0.0001f) return;
            Vector3 direction = axis / length;
            Vector3 d1 = GetPerpendicular(direction);
            Vector3 d2 = Vector3.Cross(direction, d1).normalized;
            int segments = Mathf.Clamp(Mathf.CeilToInt(length / 0.43f), 2, 9);
            int ring = sides + 1;
            int first = vertices.Count;
            for (int n = 0; n <= segments; n++)
            {
                float t = n / (float)segments;
                Vector3 centre = Vector3.Lerp(a, b, t);
                for (int side = 0; side <= sides; side++)
                {
                    int s = side % sides;
                    float angle = side * Mathf.PI * 2f / sides;
                    Vector3 normal = d1 * Mathf.Cos(angle) + d2 * Mathf.Sin(angle);
                    // stableWarp depends only on the side, giving the log a constant irregular
                    // cross-section. segmentWarp varies per ring at 24% strength and is scaled by
                    // sin(t·π), which is 0 at t = 0 and t = 1. The end rings therefore keep only
                    // stableWarp, which AddWeatheredCap reproduces with the same seed.
                    float stableWarp = (Hash01(seed, s, 5) - 0.5f) * irregularity;
                    float segmentWarp = (Hash01(seed * 7 + s, n, 39) - 0.5f) * irregularity * 0.24f;
                    float endProtection = Mathf.Sin(t * Mathf.PI);
                    float radial = 1f + stableWarp + segmentWarp * endProtection;
                    Vertex(centre + normal * (radius * radial), new Vector2(side / (float)sides + uPhase, length * t * uvTiling + vPhase));
                }
                // Each ring's first and last vertex share a position, so they are recorded as a
                // seam pair.
                tubeSeamPairs.Add(first + n * ring);
                tubeSeamPairs.Add(first + n * ring + sides);
            }
            for (int n = 0; n < segments; n++)
                for (int side = 0; side < sides; side++)
                {
                    // b0 is the vertex at the same side in the next ring, one ring-length further
                    // on.
                    int a0 = first + n * ring + side;
                    int b0 = a0 + ring;
                    Triangle(a0, a0 + 1, b0 + 1);
                    Triangle(a0, b0 + 1, b0);
                }
        }
        /// <summary>
        /// Fan disc at a or at b, using the same basis, side count and per-side warp as
        /// AddWeatheredLog. Given the same seed, its rim follows the log's end ring. The rim has
        /// only sides vertices because the triangle loop wraps with a modulo. Winding is reversed
        /// between the two ends so they face opposite ways.
        /// </summary>
        internal void AddWeatheredCap(Vector3 a, Vector3 b, float radius, int sides, float irregularity, int seed, bool startCap)
        {
            Vector3 direction = (b - a).normalized;
            Vector3 d1 = GetPerpendicular(direction);
            Vector3 d2 = Vector3.Cross(direction, d1).normalized;
            Vector3 centre = startCap ? a : b;
            // Centre vertex of the fan; the rim UVs circle it at radius 0.48.
            int first = Vertex(centre, new Vector2(0.5f, 0.5f));
            for (int side = 0; side < sides; side++)
            {
                float angle = side * Mathf.PI * 2f / sides;
                Vector3 normal = d1 * Mathf.Cos(angle) + d2 * Mathf.Sin(angle);
                float warp = (Hash01(seed, side, 5) - 0.5f) * irregularity;
                float currentRadius = radius * (1f + warp);
                Vertex(centre + normal * currentRadius, new Vector2(0.5f + Mathf.Cos(angle) * 0.48f, 0.5f + Mathf.Sin(angle) * 0.48f));
            }
            for (int side = 0; side < sides; side++)
            {
                int next = first + 1 + ((side + 1) % sides);
                int ring = first + 1 + side;
                if (startCap) Triangle(first, next, ring);
                else Triangle(first, ring, next);
            }
        }
        /// <summary>
        /// Octagonal prism: a rectangle 2·radius by 2·radius·heightRatio with corners cut by c,
        /// where c is capped at radius / 4. Example: radius 0.06, chamfer 0.012 and ratio 0.66 give
        /// h = 0.0396 and c = min(0.012, 0.015) = 0.012. Each edge becomes its own single-sided
        /// Quad, so the faces are flat-shaded. The ends are left open for AddHewnCap.
        /// </summary>
        internal void AddHewnBeam(Vector3 a, Vector3 b, float radius, float chamfer, float heightRatio,
            float uPhase = 0f, float vPhase = 0f)
        {
            Vector3 direction = (b - a).normalized;
            Vector3 wide = GetPerpendicular(direction);
            Vector3 thick = Vector3.Cross(direction, wide).normalized;
            float h = radius * heightRatio;
            float c = Mathf.Min(chamfer, radius * 0.25f);
            Vector2[] p =
            {
                new Vector2(-radius + c, -h), new Vector2(radius - c, -h),
                new Vector2(radius, -h + c), new Vector2(radius, h - c),
                new Vector2(radius - c, h), new Vector2(-radius + c, h),
                new Vector2(-radius, h - c), new Vector2(-radius, -h + c)
            };
            for (int i = 0; i < p.Length; i++)
            {
                Vector2 q = p[i];
                Vector2 near = p[(i + 1) % p.Length];
                Vector3 a0 = a + wide * q.x + thick * q.y;
                Vector3 a1 = a + wide * near.x + thick * near.y;
                Vector3 b1 = b + wide * near.x + thick * near.y;
                Vector3 b0 = b + wide * q.x + thick * q.y;
                Quad(a0, a1, b1, b0, 0.6f, (b - a).magnitude * 0.8f, false, uPhase, vPhase);
            }
        }
        /// <summary>
        /// Builds the end piece for AddHewnBeam. It uses the same profile and the same
        /// GetPerpendicular basis for the same direction, so the fan's rim sits on the beam's end
        /// edges. A zero direction adds nothing.
        /// </summary>
        internal void AddHewnCap(Vector3 center, Vector3 direction, float radius, float chamfer,
            float heightRatio, bool startCap)
        {
            // Triangulating the chamfered polygon from its centre creates a matching faceted disc.
            if (direction.sqrMagnitude < 1e-06f) return;
            Vector3 axis = direction.normalized;
            Vector3 wide = GetPerpendicular(axis);
            Vector3 height = Vector3.Cross(axis, wide).normalized;
            float h = radius * heightRatio;
            float c = Mathf.Min(chamfer, radius * 0.25f);
            Vector2[] p =
            {
                new Vector2(-radius + c, -h), new Vector2(radius - c, -h),
                new Vector2(radius, -h + c), new Vector2(radius, h - c),
                new Vector2(radius - c, h), new Vector2(-radius + c, h),
                new Vector2(-radius, h - c), new Vector2(-radius, -h + c)
            };
            int first = Vertex(center, new Vector2(0.5f, 0.5f));
            for (int i = 0; i < p.Length; i++)
            {
                Vector2 q = p[i];
                // UV divides by 2·radius, mapping the profile's ±radius width onto 0..1 around the
                // centre at 0.5.
                Vertex(center + wide * q.x + height * q.y, new Vector2(0.5f + q.x / (2f * radius), 0.5f + q.y / (2f * radius)));
            }
            for (int i = 0; i < p.Length; i++)
            {
                int a = first + 1 + i;
                int b = first + 1 + ((i + 1) % p.Length);
                if (startCap) Triangle(first, b, a); else Triangle(first, a, b);
            }
        }
        /// <summary>
        /// One-sided triangle fan. The rim has sides+1 vertices, the last at angle 2π repeating the
        /// first, so the closing triangle needs no modulo.
        /// </summary>
        internal void AddDisk(Vector3 center, Vector3 facing, float radius, int sides, float scale)
        {
            Vector3 normal = facing.normalized;
            Vector3 d1 = GetPerpendicular(normal);
            Vector3 d2 = Vector3.Cross(normal, d1).normalized;
            int first = Vertex(center, new Vector2(0.5f, 0.5f));
            for (int i = 0; i <= sides; i++)
            {
                float angle = i * Mathf.PI * 2f / sides;
                Vector3 v = d1 * Mathf.Cos(angle) + d2 * Mathf.Sin(angle);
                Vertex(center + v * radius, new Vector2(0.5f + Mathf.Cos(angle) * 0.48f, 0.5f + Mathf.Sin(angle) * 0.48f));
            }
            for (int i = 0; i < sides; i++) Triangle(first, first + 1 + i, first + 2 + i);
        }
        /// <summary>
        /// Flat strip across the segment. The half-width offset is perpendicular to both the axis
        /// and facing, so the strip's face points roughly along facing. UV tiles scale with width *
        /// 14 and length * 5.
        /// </summary>
        internal void AddRibbon(Vector3 a, Vector3 b, float width, Vector3 facing, bool doubleSided)
        {
            Vector3 axis = (b - a).normalized;
            Vector3 offset = Vector3.Cross(axis, facing).normalized * (width * 0.5f);
            // When facing is parallel to the axis the cross product vanishes, so a fixed
            // perpendicular is used instead.
            if (offset.sqrMagnitude < 0.000001f) offset = GetPerpendicular(axis) * width * 0.5f;
            Quad(a - offset, a + offset, b + offset, b - offset, width * 14f, (b - a).magnitude * 5f, doubleSided);
        }
        /// <summary>
        /// Short open cylinder made of segments double-sided quads, width long along axis.
        /// Double-siding keeps the inside visible too.
        /// </summary>
        internal void AddBand(Vector3 center, Vector3 axis, float radius, float width, int segments)
        {
            Vector3 a = axis.normalized;
            Vector3 d1 = GetPerpendicular(a), d2 = Vector3.Cross(a, d1).normalized;
            for (int i = 0; i < segments; i++)
            {
                float v1 = i * Mathf.PI * 2f / segments;
                float v2 = (i + 1) * Mathf.PI * 2f / segments;
                Vector3 p1 = (d1 * Mathf.Cos(v1) + d2 * Mathf.Sin(v1)) * radius;
                Vector3 p2 = (d1 * Mathf.Cos(v2) + d2 * Mathf.Sin(v2)) * radius;
                Quad(center + p1 - a * (width * 0.5f), center + p2 - a * (width * 0.5f), center + p2 + a * (width * 0.5f), center + p1 + a * (width * 0.5f), 0.22f, 0.3f, true);
            }
        }
        /// <summary>
        /// Six axis-aligned tips that ignore any orientation, shared by eight faces. Because the
        /// vertices are shared, RecalculateNormals smooths them and the small knot reads as
        /// rounded. Faces are emitted in reversed order (c, b, a) to set their winding.
        /// </summary>
        internal void AddOctahedron(Vector3 center, float radius)
        {
            int first = vertices.Count;
            Vertex(center + Vector3.up * radius, new Vector2(0.5f, 1f));
            Vertex(center - Vector3.up * radius, new Vector2(0.5f, 0f));
            Vertex(center + Vector3.right * radius, new Vector2(1f, 0.5f));
            Vertex(center - Vector3.right * radius, new Vector2(0f, 0.5f));
            Vertex(center + Vector3.forward * radius, new Vector2(0.25f, 0.5f));
            Vertex(center - Vector3.forward * radius, new Vector2(0.75f, 0.5f));
            int[,] faces = { { 0, 2, 4 }, { 0, 4, 3 }, { 0, 3, 5 }, { 0, 5, 2 }, { 1, 4, 2 }, { 1, 3, 4 }, { 1, 5, 3 }, { 1, 2, 5 } };
            for (int i = 0; i < 8; i++) Triangle(first + faces[i, 2], first + faces[i, 1], first + faces[i, 0]);
        }
        /// <summary>
        /// Returns null for an empty draft so AttachMesh skips it. Above 65535 vertices the mesh
        /// switches to 32-bit indices, because 16-bit indices cannot address more.
        /// </summary>
        internal Mesh MakeMesh(string name)
        {
            if (vertices.Count == 0) return null;
            Mesh m = new Mesh();
            m.name = name;
            if (vertices.Count > 65535) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(vertices);
            m.SetUVs(0, uv);
            m.SetTriangles(triangles, 0, true);
            // Normals are computed per vertex index, so duplicated seam vertices first receive
            // different normals.
            m.RecalculateNormals();
            if (tubeSeamPairs.Count > 0)
            {
                // Mesh.normals returns a copy, so the averaged array has to be assigned back. A
                // pair whose normals cancel to near zero is left unchanged.
                Vector3[] normals = m.normals;
                for (int i = 0; i < tubeSeamPairs.Count; i += 2)
                {
                    int a = tubeSeamPairs[i], b = tubeSeamPairs[i + 1];
                    Vector3 n = normals[a] + normals[b];
                    if (n.sqrMagnitude > 0.000001f)
                    {
                        n.Normalize();
                        normals[a] = n;
                        normals[b] = n;
                    }
                }
                m.normals = normals;
            }
            m.RecalculateBounds();
            return m;
        }
    }

    /// <summary>
    /// Does nothing when body is null. An out-of-range kind is mapped to 0, and every created
    /// object gets the given layer. The new root is built completely before older looks are
    /// removed, so a failure keeps the previous look in place.
    /// </summary>
    internal static void Build(Transform body, int kind, int layer)
    {
        if (body == null) return;
        kind = NormalizeKind(kind);
        GameObject root = null;
        try
        {
            // A null cache means no usable source material was found; nothing is added and old
            // children stay.
            NetCache cache = GetCache(kind);
            if (cache == null) return;
            root = new GameObject("FishingNetLook_" + KindNames[kind]);
            root.layer = layer;
            // The local transform is reset after parenting, so the look sits exactly in body's
            // local space.
            root.transform.SetParent(body, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;
            // Wood, ends and fasteners cast and receive shadows. Grain marks, net, knots and
            // fastener details do neither.
            AttachMesh(root.transform, "Wood_frame", cache.Wood, cache.WoodMaterial, layer, true);
            AttachMesh(root.transform, "Cut_endgrain", cache.Ends, cache.EndMaterial, layer, true);
            AttachMesh(root.transform, "Handmade_grain_and_cracks", cache.Grain, cache.GrainMaterial, layer, false);
            AttachMesh(root.transform, "Floating_net_no_collision", cache.Net, cache.NetMaterial, layer, false);
            AttachMesh(root.transform, "Net_knots_no_collision", cache.Knots, cache.KnotMaterial, layer, false);
            AttachMesh(root.transform, "Bindings_or_nails", cache.Fasteners, cache.FastenerMaterial, layer, true);
            AttachMesh(root.transform, "Fastener_detail", cache.FastenerDetails, cache.DetailMaterial, layer, false);

            // Colliders follow GenerateFrame's bar endpoints, with a thickness of twice the mesh
            // radius: posts 0.08 → 0.16 or 0.085 → 0.17, rails 0.06 → 0.12, floats 0.135 → 0.27.
            // The net itself has no collider; the floor box stands in for it.
            for (int x = -1; x <= 1; x += 2)
                for (int z = -1; z <= 1; z += 2)
                    AddBarCollider(root.transform, "Corner_post", new Vector3(x * Half, PostBottom, z * Half), new Vector3(x * Half, PostTop, z * Half),
                        kind < 2 ? .16f : 0.17f, layer, kind >= 2);
            for (int side = -1; side <= 1; side += 2)
            {
                AddBarCollider(root.transform, "Top_rail_X", new Vector3(-1.10f, .74f, side * RailOffset), new Vector3(Half, .74f, side * RailOffset), .12f, layer, kind >= 2);
                AddBarCollider(root.transform, "Top_rail_Z", new Vector3(side * RailOffset, .62f, -1.10f), new Vector3(side * RailOffset, .62f, Half), .12f, layer, kind >= 2);
                AddBarCollider(root.transform, "Middle_rail_X", new Vector3(-1.10f, .26f, side * RailOffset), new Vector3(Half, .26f, side * RailOffset), .12f, layer, kind >= 2);
                AddBarCollider(root.transform, "Middle_rail_Z", new Vector3(side * RailOffset, .16f, -1.10f), new Vector3(side * RailOffset, .16f, Half), .12f, layer, kind >= 2);
                // Floats are always round logs in GenerateFrame, so their boxes keep a square
                // section.
                AddBarCollider(root.transform, "Float_X", new Vector3(-FloatHalfLength, -.06f, side * FloatOffset), new Vector3(FloatHalfLength, -.06f, side * FloatOffset), FloatRadius * 2f, layer);
                AddBarCollider(root.transform, "Float_Z", new Vector3(side * FloatOffset, .12f, -FloatHalfLength), new Vector3(side * FloatOffset, .12f, FloatHalfLength), FloatRadius * 2f, layer);
            }
            AddFloorCollider(root.transform, layer);

            // Children with the prefix other than the new root are earlier builds. They are
            // deactivated first because Destroy only takes effect at the end of the frame, and
            // until then they would still render and collide.
            for (int i = body.childCount - 1; i >= 0; i--)
            {
                Transform child = body.GetChild(i);
                if (child == null || child == root.transform || !child.name.StartsWith("FishingNetLook_", StringComparison.Ordinal)) continue;
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
        }
        catch
        {
            // Only the partly built root is removed here; older looks were not touched yet because
            // the cleanup loop comes last.
            try { if (root != null) UnityEngine.Object.Destroy(root); } catch { }
        }
    }

    /// <summary>
    /// Any value outside 0..3, such as -1 or 7, becomes 0, which keeps every per-kind array index
    /// in range.
    /// </summary>
    private static int NormalizeKind(int kind)
    {
        return kind >= 0 && kind <= 3 ? kind : 0;
    }

    /// <summary>
    /// Skips a null mesh, a null material or an empty mesh. Assigning sharedMesh and sharedMaterial
    /// makes every instance use the cached objects.
    /// </summary>
    private static void AttachMesh(Transform parent, string name, Mesh mesh, Material material, int layer, bool castShadow)
    {
        if (mesh == null || material == null || mesh.vertexCount == 0) return;
        GameObject go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = material;
        r.shadowCastingMode = castShadow ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = castShadow;
    }
    /// <summary>
    /// Box 2.01 × 0.08 × 2.01 centred at PostBottom, spanning y from -0.79 to -0.71.
    /// </summary>
    private static void AddFloorCollider(Transform parent, int layer)
    {
        GameObject go = new GameObject("Net_floor") { layer = layer };
        go.transform.SetParent(parent, false);
        BoxCollider c = go.AddComponent<BoxCollider>();
        c.center = new Vector3(0f, PostBottom, 0f);
        c.size = new Vector3(NetHalf * 2f, .08f, NetHalf * 2f);
        c.isTrigger = false;
    }
    /// <summary>
    /// The box sits at the bar's midpoint and is rotated so local +Z runs along the bar, with its
    /// length on Z. Bars shorter than 0.01 (squared length below 1e-4) are skipped.
    /// </summary>
    private static void AddBarCollider(Transform parent, string name, Vector3 from, Vector3 to, float thickness, int layer, bool hewn = false)
    {
        Vector3 delta = to - from;
        if (delta.sqrMagnitude < 0.0001f) return;
        GameObject go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = (from + to) * .5f;
        go.transform.localRotation = Quaternion.FromToRotation(Vector3.forward, delta.normalized);
        BoxCollider c = go.AddComponent<BoxCollider>();
        c.center = Vector3.zero;
        float w = thickness, h = thickness;
        if (hewn)
        {
            // A bar within about 25° of vertical counts as a post. Hewn posts are narrowed in
            // width and other hewn bars in height, both to 0.66, matching the heightRatio
            // AddHewnBeam is given. Example: a hewn rail of thickness 0.12 gets 0.12 × 0.0792 ×
            // 2.2.
            bool post = Mathf.Abs(Vector3.Dot(delta.normalized, Vector3.up)) > .9f;
            w = post ? thickness * .66f : thickness;
            h = post ? thickness : thickness * .66f;
        }
        c.size = new Vector3(w, h, delta.magnitude);
        c.isTrigger = false;
    }

    /// <summary>
    /// Returns the cached set, or builds it. Nothing is cached when no source material exists or
    /// any step throws, so the next Build tries again.
    /// </summary>
    private static NetCache GetCache(int kind)
    {
        if (Cache[kind] != null) return Cache[kind];
        try
        {
            // The kind's preferred wood prefab comes first, then any known or loaded material.
            Material source = FindWoodSource(kind);
            if (source == null) source = FindAnyMaterial();
            if (source == null) return null;

            NetCache c = new NetCache();
            MeshDraft wood = new MeshDraft(), ends = new MeshDraft(), grain = new MeshDraft();
            MeshDraft net = new MeshDraft(), knots = new MeshDraft(), fast = new MeshDraft(), detail = new MeshDraft();
            GenerateFrame(kind, wood, ends, grain);
            GenerateNet(kind, net, knots);
            GenerateFasteners(kind, fast, detail);
            // Empty drafts yield null meshes, which AttachMesh later skips.
            c.Wood = wood.MakeMesh("NetWood_" + kind); c.Ends = ends.MakeMesh("NetEnds_" + kind);
            c.Grain = grain.MakeMesh("NetGrain_" + kind); c.Net = net.MakeMesh("NetWires_" + kind);
            c.Knots = knots.MakeMesh("NetKnots_" + kind); c.Fasteners = fast.MakeMesh("NetBindings_" + kind);
            c.FastenerDetails = detail.MakeMesh("NetFastenerDetail_" + kind);

            // The woven texture is shared by net and knots, and for kinds 0 and 1 also by
            // fasteners; kinds 2 and 3 use flat grey for fixings.
            Texture2D woven = MakeWovenTexture(kind);
            Texture2D iron = kind < 2 ? woven : MakeSolidTexture(new Color(0.28f, 0.30f, 0.33f));
            // Arguments after the tint are metallic and smoothness; kind 0 stays non-metallic on
            // every material.
            c.WoodMaterial = MaterialFrom(source, "NetWood", MakeWoodTexture(kind, false), Color.white, 0f, 0.12f);
            c.EndMaterial = MaterialFrom(source, "NetEndgrain", MakeWoodTexture(kind, true), Color.white, 0f, 0.07f);
            c.GrainMaterial = MaterialFrom(source, "NetCracks", MakeSolidTexture(ChooseCrack(kind)), Color.white, 0f, 0f);
            c.NetMaterial = MaterialFrom(source, "NetWoven", woven, Color.white, kind == 0 ? 0f : 0.46f, kind == 0 ? 0.06f : 0.50f);
            // A tint channel above 1 brightens the texture's red for kind 3.
            c.KnotMaterial = MaterialFrom(source, "NetKnot", woven,
                kind == 3 ? new Color(1.25f, 0.91f, 0.64f) : (kind == 0 ? new Color(0.74f, 0.65f, 0.58f) : Color.white),
                kind == 0 ? 0f : .44f, kind == 0 ? .02f : .4f);
            c.FastenerMaterial = MaterialFrom(source, "NetFixings", iron, Color.white, kind == 0 ? 0f : .52f, kind == 0 ? .06f : .48f);
            c.DetailMaterial = MaterialFrom(source, "NetMetalDetail", MakeSolidTexture(kind == 1 ? new Color(.40f, .22f, .12f) : (kind == 0 ? new Color(.26f, .12f, .075f) : new Color(.12f, .13f, .14f))), Color.white, kind == 0 ? 0f : .34f, .20f);
            // Stored only after every mesh and material was created.
            Cache[kind] = c;
            return c;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the first name whose prefab yields a material, so the order of each list sets the
    /// preference.
    /// </summary>
    private static Material FindWoodSource(int kind)
    {
        string[] names = kind == 1 ? new[] { "wood_pole_log", "wood_wall_log", "wood_pole_log_4", "RoundLog" }
            : kind == 2 ? new[] { "Frostwood", "wood_pole2", "wood_frost_stack" }
            : kind == 3 ? new[] { "ashwood_beam_2m", "ashwood_pole_2m", "Blackwood", "blackwood_stack" }
            : new[] { "wood_pole2", "wood_pole", "wood_beam", "Wood" };
        for (int i = 0; i < names.Length; i++)
        {
            Material m = GetPrefabMaterial(names[i]);
            if (m != null) return m;
        }
        return null;
    }
    /// <summary>
    /// Fallbacks widen step by step: a fixed list of names, then every registered prefab, then
    /// every active MeshRenderer in the loaded scenes. The last two require a _MainTex or _BaseMap
    /// property so MaterialFrom can place its texture.
    /// </summary>
    private static Material FindAnyMaterial()
    {
        string[] names = { "wood_pole2", "wood_pole", "wood_beam", "wood_pole_log", "ashwood_beam_2m", "Wood", "RoundLog", "Blackwood" };
        for (int i = 0; i < names.Length; i++)
        {
            Material m = GetPrefabMaterial(names[i]);
            if (m != null) return m;
        }
        try
        {
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
                for (int i = 0; i < ZNetScene.instance.m_prefabs.Count; i++)
                {
                    Material m = GetNewVersionMaterial(ZNetScene.instance.m_prefabs[i]);
                    if (m != null && (m.HasProperty("_MainTex") || m.HasProperty("_BaseMap"))) return m;
                }
        }
        catch { }
        try
        {
            MeshRenderer[] renderers = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);
            for (int i = 0; i < renderers.Length; i++)
            {
                Material m = renderers[i] != null ? renderers[i].sharedMaterial : null;
                if (m != null && (m.HasProperty("_MainTex") || m.HasProperty("_BaseMap"))) return m;
            }
        }
        catch { }
        return null;
    }
    /// <summary>
    /// Looks in the scene prefab registry, then in the item registry. Errors from either lookup
    /// yield null.
    /// </summary>
    private static Material GetPrefabMaterial(string prefabId)
    {
        try
        {
            if (ZNetScene.instance != null)
            {
                Material m = GetNewVersionMaterial(ZNetScene.instance.GetPrefab(prefabId));
                if (m != null) return m;
            }
            if (ObjectDB.instance != null)
            {
                Material m = GetNewVersionMaterial(ObjectDB.instance.GetItemPrefab(prefabId));
                if (m != null) return m;
            }
        }
        catch { }
        return null;
    }
    /// <summary>
    /// When the prefab has a WearNTear whose m_new is set, only that object is searched. The first
    /// MeshRenderer with a material in LOD 0 wins; otherwise the first one among all children,
    /// inactive ones included. Only the first shared material is taken.
    /// </summary>
    private static Material GetNewVersionMaterial(GameObject p)
    {
        if (p == null) return null;
        try
        {
            WearNTear wear = p.GetComponent<WearNTear>();
            if (wear == null) wear = p.GetComponentInChildren<WearNTear>(true);
            Transform target = wear != null && wear.m_new != null ? wear.m_new.transform : p.transform;
            LODGroup lod = target.GetComponentInChildren<LODGroup>(true);
            if (lod != null)
            {
                LOD[] lods = lod.GetLODs();
                if (lods != null && lods.Length > 0 && lods[0].renderers != null)
                    for (int i = 0; i < lods[0].renderers.Length; i++)
                        if (lods[0].renderers[i] is MeshRenderer && lods[0].renderers[i].sharedMaterial != null) return lods[0].renderers[i].sharedMaterial;
            }
            MeshRenderer[] renderers = target.GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
                if (renderers[i] != null && renderers[i].sharedMaterial != null) return renderers[i].sharedMaterial;
        }
        catch { }
        return null;
    }
    /// <summary>
    /// Copies the source shader and properties, then sets each value only if the shader declares
    /// it. This covers built-in names (_MainTex, _Color, _Glossiness, _Mode) as well as newer
    /// pipeline names (_BaseMap, _BaseColor, _Smoothness, _Surface).
    /// </summary>
    private static Material MaterialFrom(Material baseMaterial, string name, Texture2D tex, Color tint, float metal, float gloss)
    {
        Material m = new Material(baseMaterial);
        m.name = "UltimateQOL_" + name;
        // Tiling and offset are reset so the source's own texture scale does not repeat the
        // procedural texture.
        if (m.HasProperty("_MainTex")) { m.mainTexture = tex; m.mainTextureScale = Vector2.one; m.mainTextureOffset = Vector2.zero; }
        if (m.HasProperty("_BaseMap")) { m.SetTexture("_BaseMap", tex); m.SetTextureScale("_BaseMap", Vector2.one); m.SetTextureOffset("_BaseMap", Vector2.zero); }
        if (m.HasProperty("_Color")) m.color = tint;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
        if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", gloss);
        // The source's normal, gloss, emission, occlusion, detail and height maps are cleared so
        // they cannot overlay the procedural albedo.
        string[] improvedTextureMaps = { "_BumpMap", "_MetallicGlossMap", "_SpecGlossMap", "_EmissionMap", "_OcclusionMap", "_DetailAlbedoMap", "_ParallaxMap" };
        for (int i = 0; i < improvedTextureMaps.Length; i++)
            if (m.HasProperty(improvedTextureMaps[i])) m.SetTexture(improvedTextureMaps[i], null);
        if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
        // Source materials may be cutout or transparent. This object is deliberately solid
        // and intentionally does not fade, so use Unity's standard opaque state with no cutoff.
        if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", 0f);
        // Reset every common state a cutout or transparent wood material can carry.
        if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 0f);
        if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 0f);
        if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 0f);
        if (m.HasProperty("_AlphaToMask")) m.SetFloat("_AlphaToMask", 0f);
        if (m.HasProperty("_SrcBlend")) m.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
        if (m.HasProperty("_DstBlend")) m.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.Zero);
        if (m.HasProperty("_ZWrite")) m.SetFloat("_ZWrite", 1f);
        if (m.HasProperty("_Cull")) m.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Back);
        // Keywords are disabled as well as properties, because shaders pick their compiled variant
        // from keywords rather than from the float values alone.
        m.SetOverrideTag("RenderType", "Opaque");
        m.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        m.DisableKeyword("_EMISSION");
        m.DisableKeyword("_METALLICGLOSSMAP");
        m.DisableKeyword("_SPECGLOSSMAP");
        m.DisableKeyword("_NORMALMAP");
        m.DisableKeyword("_ALPHATEST_ON");
        m.DisableKeyword("_ALPHABLEND_ON");
        m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        // 2000 is the opaque geometry queue.
        m.renderQueue = 2000;
        return m;
    }

    /// <summary>
    /// Flat colour for the crack tubes; kinds 0 and 1 share the dark brown.
    /// </summary>
    private static Color ChooseCrack(int kind) { return kind == 2 ? new Color(.29f, .34f, .36f) : (kind == 3 ? new Color(.54f, .27f, .12f) : new Color(.22f, .115f, .065f)); }
    /// <summary>
    /// 256² texture. Brightness multipliers built from noise are applied to WoodColors[kind] and
    /// clamped to 0.3..1.3. In the side-grain branch, every noise lattice and every sine has a
    /// whole number of cycles per tile in u, so the texture wraps seamlessly along the bars.
    /// </summary>
    private static Texture2D MakeWoodTexture(int kind, bool endgrain)
    {
        const int size = 256;
        Color32[] pixels = new Color32[size * size];
        Color baseColor = WoodColors[kind];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float u = x / (float)size, v = y / (float)size;
                // grit is per-pixel hash noise. broad, fine and blotch are tiling value noises at
                // rising lattice densities, all centred on zero.
                float grit = Hash01(x * 19, y * 13, kind * 71 + 7) - .5f;
                float broad = SmoothNoiseTile(u, v, 7, 5, kind * 101 + 3) - .5f;
                float fine = SmoothNoiseTile(u, v, 29, 11, kind * 107 + 6) - .5f;
                float blotch = SmoothNoiseTile(u, v, 61, 23, kind * 113 + 9) - .5f;
                float pattern = (SmoothNoiseTile(u, v, 5, 7, kind * 117 + 11) - .5f) * .052f;
                float value;
                float polish = 0f;
                Color c;
                if (endgrain)
                {
                    float du = u - .5f, dv = v - .5f;
                    float radius = Mathf.Sqrt(du * du + dv * dv);
                    float wobble = broad * .016f + blotch * .003f;
                    // 16 cycles per unit radius give about 8 rings from the centre to the edge at
                    // r = 0.5, roughened by the noise wobble.
                    float ring = Mathf.Sin((radius + wobble) * Mathf.PI * 2f * 16f);
                    // Rays: 17 lobes around the centre, narrowed by the 16th power so only thin
                    // spokes stay dark.
                    float medullary = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(Mathf.Atan2(dv, du) * 17f + fine)), 16f);
                    value = .84f + ring * .125f + broad * .17f + blotch * .07f - medullary * .095f - grit * .04f;
                    // The pith within r < 0.055 is darkened by 22%.
                    if (radius < .055f) value *= .78f;
                    if (kind == 3) value *= .72f;
                }
                else
                {
                    // Whole band counts per kind keep the vein sine periodic across u.
                    float bands = kind == 2 ? 10f : (kind == 1 ? 14f : (kind == 0 ? 19f : 24f));
                    float vein = Mathf.Sin((u + pattern) * Mathf.PI * 2f * bands + broad * 3f);
                    float streak = Mathf.Sin((u + pattern * .33f) * Mathf.PI * 2f * (kind == 3 ? 83f : 57f) + fine * 4.2f);
                    // The 7th power keeps only the crests of the vein wave, giving thin darker
                    // file lines.
                    float fileMark = Mathf.Pow(Mathf.Max(0f, vein), 7f);
                    float weatheredGrain = vein * .09f + streak * .029f;
                    float knot = 0f;
                    if (kind == 0 || kind == 1)
                    {
                        // A single tiling knot, feathered into the surrounding grain.
                        float kx = Mathf.Abs(u - .36f);
                        // min(k, 1 - k) measures distance with wraparound, so the knot at (0.36,
                        // 0.58) also continues across the tile edges; at u = 0.95, kx = 0.59,
                        // which wraps to 0.41. The 56-to-6 weighting makes the knot narrow in u
                        // and long in v. It fades out at distance 0.9 and has 3 ring cycles per
                        // unit distance.
                        kx = Mathf.Min(kx, 1f - kx);
                        float ky = Mathf.Abs(v - .58f);
                        ky = Mathf.Min(ky, 1f - ky);
                        float knotDistance = Mathf.Sqrt(kx * kx * 56f + ky * ky * 6f);
                        knot = Mathf.Clamp01((.9f - knotDistance) * 2.2f) * (-.12f + Mathf.Sin(knotDistance * Mathf.PI * 2f * 3f) * .14f);
                    }
                    if (kind == 0)
                    {
                        // 21 very narrow dark split lines per tile, shaped by the 24th power.
                        float split = Mathf.Pow(Mathf.Max(0f, Mathf.Sin((u + pattern) * Mathf.PI * 2f * 21f + fine * 2.3f)), 24f);
                        value = .83f + weatheredGrain + broad * .33f + fine * .2f + blotch * .09f + grit * .09f + knot - split * .32f - fileMark * .09f;
                    }
                    else if (kind == 1)
                    {
                        value = .9f + weatheredGrain * .82f + broad * .25f + fine * .13f + blotch * .035f + grit * .035f + knot * .7f;
                    }
                    else if (kind == 2)
                    {
                        // 12 narrow lighter-to-darker frost streaks per tile, warped by blotch
                        // noise.
                        float frostLine = Mathf.Pow(Mathf.Max(0f, Mathf.Sin((u + pattern) * Mathf.PI * 2f * 12f + blotch * 4f)), 14f);
                        value = .95f + weatheredGrain * .64f + broad * .15f + fine * .15f + blotch * .06f + grit * .04f - frostLine * .1f;
                    }
                    else
                    {
                        float darkMark = Mathf.Pow(Mathf.Max(0f, Mathf.Sin((u + pattern) * Mathf.PI * 2f * 24f + broad * 2f)), 21f);
                        // charring is 0 where broad noise is below -0.09 and grows from there.
                        // polish then adds a lift, mostly in red, inside the dark marks.
                        float charring = Mathf.Clamp01((broad + 0.09f) * 3.1f);
                        polish = darkMark * charring * .12f;
                        value = .69f + weatheredGrain * .5f + broad * .32f + fine * .18f + blotch * .1f + grit * .13f - darkMark * .31f;
                    }
                }
                value = Mathf.Clamp(value, .3f, 1.3f);
                // Example for kind 0: base red 0.53 at value 1.0 gives 0.53; at the 1.3 cap it
                // gives 0.689.
                c = new Color(Mathf.Clamp01(baseColor.r * value + polish), Mathf.Clamp01(baseColor.g * value + polish * .27f), Mathf.Clamp01(baseColor.b * value + polish * .075f), 1f);
                pixels[y * size + x] = c;
            }
        return NewTexture("FishingNet_Wood_" + kind + (endgrain ? "_Cut" : "_Bark"), size, pixels);
    }
    /// <summary>
    /// 64² texture: per-pixel hash noise plus a slanted sine with 12 cycles across and 2 (kind 0)
    /// or 1 down, all whole numbers so it tiles. Brightness is clamped to 0..1 before tinting with
    /// NetColors, and alpha stays at 1.
    /// </summary>
    private static Texture2D MakeWovenTexture(int kind)
    {
        const int size = 64;
        Color32[] pixels = new Color32[size * size];
        Color tint = NetColors[kind];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                float woven = Hash01(x * 31, y * 17, kind * 100 + 19) - .5f;
                float lay = Mathf.Sin((x / (float)size * 12f + y / (float)size * (kind == 0 ? 2f : 1f)) * Mathf.PI * 2f);
                float value = Mathf.Clamp01(.91f + woven * (kind == 0 ? .2f : .14f) + lay * .06f);
                pixels[y * size + x] = new Color(tint.r * value, tint.g * value, tint.b * value);
            }
        return NewTexture("FishingNet_Weave_" + kind, size, pixels);
    }
    private static Texture2D MakeSolidTexture(Color color)
    {
        Color32[] pixels = new Color32[8 * 8];
        // Each Color converts to Color32 on assignment. A fresh texture is made on every call.
        for (int i = 0; i < pixels.Length; i++) pixels[i] = color;
        return NewTexture("FishingNet_Solid", 8, pixels);
    }
    /// <summary>
    /// Builds full mipmaps with trilinear filtering and repeat wrap. Apply(true, true) uploads them
    /// and drops the CPU copy, so the pixels cannot be read back afterwards.
    /// </summary>
    private static Texture2D NewTexture(string name, int size, Color32[] data)
    { Texture2D t = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = name }; t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Trilinear; t.anisoLevel = 2; t.SetPixels32(data); t.Apply(true, true); return t; }
    /// <summary>
    /// Deterministic integer hash with wrapping multiplies, mixed by xor-shifts. The low 24 bits
    /// divided by 16777215 give a value in [0, 1], both ends included. Equal inputs always give
    /// equal results, so every build produces identical geometry and textures.
    /// </summary>
    private static float Hash01(int a, int b, int seed) { uint h = unchecked((uint)(a * 374761393 + b * 668265263 + seed * 1442695041)); h = (h ^ (h >> 13)) * 1274126177; return ((h ^ (h >> 16)) & 0xffffff) / 16777215f; }
    /// <summary>
    /// Value noise over a lattice of repeatX × repeatY cells on the unit square, with smoothstep
    /// blending between hashed corners. Lattice indices are wrapped, so u = 1 hashes like u = 0 and
    /// the result tiles. Example: repeatX 7 and u 0.99 give x = 6.93, x1 = 6, x2 = 0 and a blended
    /// fx of 0.986.
    /// </summary>
    private static float SmoothNoiseTile(float u, float v, int repeatX, int repeatY, int seed)
    {
        float x = u * repeatX, y = v * repeatY;
        int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
        float fx = x - x0, fy = y - y0;
        fx *= fx * (3f - 2f * fx); fy *= fy * (3f - 2f * fy);
        // Corrects C#'s negative remainder so negative coordinates still wrap into 0..repeat-1.
        int x1 = x0 % repeatX; if (x1 < 0) x1 += repeatX;
        int y1 = y0 % repeatY; if (y1 < 0) y1 += repeatY;
        int x2 = (x1 + 1) % repeatX, y2 = (y1 + 1) % repeatY;
        float a = Mathf.Lerp(Hash01(x1, y1, seed), Hash01(x2, y1, seed), fx);
        float b = Mathf.Lerp(Hash01(x1, y2, seed), Hash01(x2, y2, seed), fx);
        return Mathf.Lerp(a, b, fy);
    }

    /// <summary>
    /// Emits the same 16 bars whose colliders Build places. seed increases once per bar in call
    /// order, so reordering calls changes each bar's noise. Kinds 2 and 3 use hewn beams, while
    /// floats are always round logs. segments is the number of sides around a log: posts 11 (kind
    /// 0) or 12, rails 10, floats 14.
    /// </summary>
    private static void GenerateFrame(int kind, MeshDraft wood, MeshDraft ends, MeshDraft grain)
    {
        float postRadius = kind < 2 ? .08f : .085f;
        bool chopped = kind >= 2;
        int segments = kind == 0 ? 11 : 12;
        int seed = 0;
        for (int x = -1; x <= 1; x += 2)
            for (int z = -1; z <= 1; z += 2)
                AddWoodBar(kind, wood, ends, grain, new Vector3(x * Half, PostBottom, z * Half), new Vector3(x * Half, PostTop, z * Half), postRadius, chopped, segments, seed++);
        for (int side = -1; side <= 1; side += 2)
        {
            AddWoodBar(kind, wood, ends, grain, new Vector3(-1.10f, .74f, side * RailOffset), new Vector3(Half, .74f, side * RailOffset), .06f, chopped, 10, seed++);
            AddWoodBar(kind, wood, ends, grain, new Vector3(side * RailOffset, .62f, -1.10f), new Vector3(side * RailOffset, .62f, Half), .06f, chopped, 10, seed++);
            AddWoodBar(kind, wood, ends, grain, new Vector3(-1.10f, .26f, side * RailOffset), new Vector3(Half, .26f, side * RailOffset), .06f, chopped, 10, seed++);
            AddWoodBar(kind, wood, ends, grain, new Vector3(side * RailOffset, .16f, -1.10f), new Vector3(side * RailOffset, .16f, Half), .06f, chopped, 10, seed++);
            AddWoodBar(kind, wood, ends, grain, new Vector3(-FloatHalfLength, -.06f, side * FloatOffset), new Vector3(FloatHalfLength, -.06f, side * FloatOffset), FloatRadius, false, 14, seed++);
            AddWoodBar(kind, wood, ends, grain, new Vector3(side * FloatOffset, .12f, -FloatHalfLength), new Vector3(side * FloatOffset, .12f, FloatHalfLength), FloatRadius, false, 14, seed++);
        }
    }
    /// <summary>
    /// Body, end caps and crack marks for one bar. The log and its caps both get seed * 31 + kind *
    /// 991 and the same irregularity, which keeps the cap rims matching the log ends. The log's
    /// uvTiling is Half.
    /// </summary>
    private static void AddWoodBar(int kind, MeshDraft wood, MeshDraft ends, MeshDraft grain, Vector3 a, Vector3 b, float radius, bool hewn, int segments, int seed)
    {
        // Per-bar phase values keep the separately tiled texture from placing every weathering mark
        // on a single shared seam while preserving its exact original proportions.
        float uPhase = Hash01(seed * 23, kind * 7, 53);
        // The v phase is spread over 0..5 so marks shift along the bar, not only around it.
        float vPhase = Hash01(seed * 17, kind * 13, 113) * 5f;
        if (hewn) wood.AddHewnBeam(a, b, radius, kind == 3 ? .015f : .012f, .66f, uPhase, vPhase);
        else wood.AddWeatheredLog(a, b, radius, segments, kind == 0 ? 0.16f : 0.035f, seed * 31 + kind * 991, Half, uPhase, vPhase);
        if (hewn) { float chamfer = kind == 3 ? 0.015f : 0.012f; ends.AddHewnCap(a, b - a, radius, chamfer, 0.66f, true); ends.AddHewnCap(b, b - a, radius, chamfer, 0.66f, false); }
        else { int coreSeed = seed * 31 + kind * 991; float coreIrregularity = kind == 0 ? .16f : .035f; ends.AddWeatheredCap(a, b, radius, segments, coreIrregularity, coreSeed, true); ends.AddWeatheredCap(a, b, radius, segments, coreIrregularity, coreSeed, false); }
        // The basis is derived exactly as in AddWeatheredLog and AddHewnBeam, so the marks orient
        // to the bar's own faces.
        Vector3 axis = (b - a).normalized, d1 = GetPerpendicular(axis), d2 = Vector3.Cross(axis, d1).normalized;
        float length = Vector3.Distance(a, b);
        // Floats (radius 0.135 ≥ 0.13) get 17 marks, bars longer than 2 (the 2.2 rails) get 8, and
        // the 1.6 posts get 4.
        int splitCount = radius >= .13f ? 17 : (length > 2f ? 8 : 4);
        for (int i = 0; i < splitCount; i++)
        {
            // f lies in 0.12..0.88, keeping marks off the bar ends. Mark length is 0.025 plus up
            // to 0.18 on thick bars or 0.11 on thin ones.
            float f = .12f + Hash01(seed, i, kind * 9 + 2) * .76f;
            float angle = Hash01(seed * 3, i, 91) * Mathf.PI * 2f;
            Vector3 normal = d1 * Mathf.Cos(angle) + d2 * Mathf.Sin(angle);
            float side = .025f + Hash01(seed, i * 7, 32) * (radius > .1f ? .18f : .11f);
            Vector3 p, wobble;
            if (hewn)
            {
                // Marks sit on one of the four flat faces, nudged slightly outward so they are not
                // coplanar with the beam's surface.
                int face = (int)(Hash01(seed, i * 11, 47) * 4f);
                float along = (Hash01(seed, i * 17, 51) - 0.5f) * radius * .95f;
                // The offsets match the beam's half-width radius and half-height radius * 0.66.
                // along keeps each mark within ±0.475·radius across its face.
                float faceX = radius + 0.0015f;
                float faceY = radius * 0.66f + 0.0015f;
                switch (face)
                {
                    case 0: p = d1 * faceX + d2 * along; break;
                    case 1: p = -d1 * faceX + d2 * along; break;
                    case 2: p = d2 * faceY + d1 * along; break;
                    default: p = -d2 * faceY + d1 * along; break;
                }
            }
            else p = normal * (0f + radius * 1.008f);
            Vector3 centre = Vector3.Lerp(a, b, f) + p;
            // The far end is tilted sideways by up to ±0.007 so the marks are not perfectly
            // straight.
            wobble = d2 * ((Hash01(seed * 7, i, 14) - .5f) * .014f);
            // Thin 4-sided tubes without irregularity, radius 0.002, or 0.0025 for kind 3.
            grain.AddTube(centre - axis * side * .5f, centre + axis * side * .5f + wobble, kind == 3 ? .0025f : .002f, 4, 0f, 0, 1f);
        }
    }

    /// <summary>
    /// Four walls: axis 0 places walls at x = ±NetHalf and axis 1 at z = ±NetHalf. Kind 0 uses wide
    /// ribbons (0.029) with crossed-tube knots; the other kinds use thin tubes (0.0065) with
    /// octahedron beads. Each wall has meshRow+1 vertical and meshColumn+1 horizontal strands, 9×7
    /// or 11×9, with a junction at each of the 63 or 99 crossings.
    /// </summary>
    private static void GenerateNet(int kind, MeshDraft net, MeshDraft knots)
    {
        bool leather = kind == 0;
        int meshRow = leather ? 8 : 10, meshColumn = leather ? 6 : 8;
        float strand = leather ? 0.029f : 0.0065f;
        for (int axis = 0; axis < 2; axis++)
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 outward = axis == 0 ? new Vector3(side, 0, 0) : new Vector3(0, 0, side);
                for (int i = 0; i <= meshRow; i++)
                {
                    float along = Mathf.Lerp(-NetHalf, NetHalf, i / (float)meshRow);
                    Vector3 bottom = NetPoint(axis, side, along, NetBottom), top = NetPoint(axis, side, along, NetTop);
                    AddNetStrand(net, bottom, top, outward, strand, leather);
                }
                for (int i = 0; i <= meshColumn; i++)
                {
                    float y = Mathf.Lerp(NetBottom, NetTop, i / (float)meshColumn);
                    Vector3 a = NetPoint(axis, side, -NetHalf, y), b = NetPoint(axis, side, NetHalf, y);
                    AddNetStrand(net, a, b, outward, strand, leather);
                    for (int j = 0; j <= meshRow; j++)
                    {
                        float along = Mathf.Lerp(-NetHalf, NetHalf, j / (float)meshRow);
                        // Junctions are pushed outward, by 0.004 for leather or 0.0005 otherwise,
                        // so they sit on the strands' outer face.
                        Vector3 p = NetPoint(axis, side, along, y) + outward * (leather ? .004f : .0005f);
                        AddNetJunction(knots, p, outward, leather);
                    }
                }
            }
        // Tie the net edges to the rails.
        for (int side = -1; side <= 1; side += 2)
            for (int i = 0; i < 6; i++)
            {
                // Six ties per rail, with a stepping from -0.84 to 0.84 in steps of 0.336.
                // Top-rail ties rise from the net's top edge to the rail; middle-rail ties stay
                // level.
                float a = Mathf.Lerp(-.84f, .84f, i / 5f);
                AddNetTie(kind, net, knots, new Vector3(a, NetTop, side * NetHalf), new Vector3(a, .74f, side * Half), new Vector3(0, 0, side));
                AddNetTie(kind, net, knots, new Vector3(a, .26f, side * NetHalf), new Vector3(a, .26f, side * Half), new Vector3(0, 0, side));
                AddNetTie(kind, net, knots, new Vector3(side * NetHalf, NetTop, a), new Vector3(side * Half, .62f, a), new Vector3(side, 0, 0));
                AddNetTie(kind, net, knots, new Vector3(side * NetHalf, .16f, a), new Vector3(side * Half, .16f, a), new Vector3(side, 0, 0));
            }
        // The floor grid uses meshRow+1 strands each way. Its knots sit at y = -0.787, 0.003 above
        // NetBottom.
        Vector3 floorNormal = Vector3.up;
        for (int i = 0; i <= meshRow; i++)
        {
            float z = Mathf.Lerp(-NetHalf, NetHalf, i / (float)meshRow);
            AddNetStrand(net, new Vector3(z, NetBottom, -NetHalf), new Vector3(z, NetBottom, NetHalf), floorNormal, strand, leather);
            AddNetStrand(net, new Vector3(-NetHalf, NetBottom, z), new Vector3(NetHalf, NetBottom, z), floorNormal, strand, leather);
        }
        for (int x = 0; x <= meshRow; x++)
            for (int z = 0; z <= meshRow; z++)
            {
                float fx = Mathf.Lerp(-NetHalf, NetHalf, x / (float)meshRow);
                float fz = Mathf.Lerp(-NetHalf, NetHalf, z / (float)meshRow);
                AddNetJunction(knots, new Vector3(fx, -.787f, fz), floorNormal, leather);
            }
        for (int side = -1; side <= 1; side += 2)
        {
            // A thicker hem runs along each wall's top edge: 0.036 for leather, 0.011 otherwise.
            AddNetStrand(net, new Vector3(-NetHalf, NetTop, side * NetHalf), new Vector3(NetHalf, NetTop, side * NetHalf), Vector3.forward, leather ? .036f : .011f, leather);
            AddNetStrand(net, new Vector3(side * NetHalf, NetTop, -NetHalf), new Vector3(side * NetHalf, NetTop, NetHalf), Vector3.right, leather ? .036f : .011f, leather);
        }
    }
    /// <summary>
    /// Kind 0 ties are ribbons wrapped by a short vertical tube at the net edge. Other kinds use a
    /// thin tube with a bead pushed 0.002 outward.
    /// </summary>
    private static void AddNetTie(int kind, MeshDraft net, MeshDraft knots, Vector3 edge, Vector3 rail, Vector3 normal)
    {
        if (kind == 0)
        {
            net.AddRibbon(edge, rail, .016f, Vector3.up, true);
            knots.AddTube(edge - Vector3.up * .014f, edge + Vector3.up * .014f, .006f, 5, 0f, 0, 1f);
            return;
        }
        net.AddTube(edge, rail, .0043f, 5, 0f, 0, 1.6f);
        knots.AddOctahedron(edge + normal * .002f, .009f);
    }
    /// <summary>
    /// Axis 0 puts the point on the plane x = sign·NetHalf with along running in z; any other axis
    /// uses the plane z = sign·NetHalf with along in x. Example: NetPoint(0, -1, 0.5, 0.2) =
    /// (-1.005, 0.2, 0.5).
    /// </summary>
    private static Vector3 NetPoint(int axis, int sign, float along, float y)
    {
        return axis != 0 ? new Vector3(along, y, sign * NetHalf) : new Vector3(sign * NetHalf, y, along);
    }
    private static void AddNetStrand(MeshDraft target, Vector3 from, Vector3 to, Vector3 normal, float size, bool leather)
    {
        // Leather strands are double-sided ribbons of width size; the others are 5-sided tubes of
        // radius size.
        if (leather) target.AddRibbon(from, to, size, normal, true);
        else target.AddTube(from, to, size, 5, 0f, 0, 1.8f);
    }
    private static void AddNetJunction(MeshDraft target, Vector3 pos, Vector3 normal, bool leather)
    {
        if (leather)
        {
            Vector3 across = GetPerpendicular(normal);
            Vector3 up = Vector3.Cross(normal, across).normalized;
            // Two crossed tubes form the leather knot; the second is lifted 0.007 along normal so
            // it lies over the first.
            target.AddTube(pos - across * .019f, pos + across * .019f, .008f, 5, 0f, 0, 1f);
            target.AddTube(pos - up * .016f + normal * .007f, pos + up * .016f + normal * .007f, .007f, 5, 0f, 0, 1f);
        }
        else target.AddOctahedron(pos, .010f);
    }
    /// <summary>
    /// Each of the four corners gets fixings at six joints: four rail heights and two float ends.
    /// Kind 0 uses leather lashings. Kinds 1–3 use three-nail clusters on every joint plus two
    /// metal bands around each float near the corner.
    /// </summary>
    private static void GenerateFasteners(int kind, MeshDraft fast, MeshDraft detail)
    {
        bool rustedMetal = kind != 0;
        for (int x = -1; x <= 1; x += 2)
            for (int z = -1; z <= 1; z += 2)
            {
                float px = x * Half, pz = z * Half;
                if (!rustedMetal)
                {
                    MakeLeatherLashing(fast, new Vector3(px, .74f, pz), new Vector3(0, 0, z), .085f, x, z);
                    MakeLeatherLashing(fast, new Vector3(px, .62f, pz), new Vector3(x, 0, 0), .085f, x, z);
                    MakeLeatherLashing(fast, new Vector3(px, .26f, pz), new Vector3(0, 0, z), .080f, x, z);
                    MakeLeatherLashing(fast, new Vector3(px, .16f, pz), new Vector3(x, 0, 0), .080f, x, z);
                    MakeFloatLashing(fast, new Vector3(px, -.06f, z * FloatOffset), Vector3.forward * z);
                    MakeFloatLashing(fast, new Vector3(x * FloatOffset, .12f, pz), Vector3.right * x);
                }
                else
                {
                    AddNails(fast, detail, new Vector3(px, .74f, z * 1.206f), Vector3.forward * z, .054f);
                    AddNails(fast, detail, new Vector3(x * 1.206f, .62f, pz), Vector3.right * x, .054f);
                    AddNails(fast, detail, new Vector3(px, .26f, z * 1.206f), Vector3.forward * z, .045f);
                    AddNails(fast, detail, new Vector3(x * 1.206f, .16f, pz), Vector3.right * x, .045f);
                    AddNails(fast, detail, new Vector3(px, -.06f, z * 1.4046f), Vector3.forward * z, .045f);
                    AddNails(fast, detail, new Vector3(x * 1.4046f, .12f, pz), Vector3.right * x, .045f);
                    MakeMetalFloatCollar(fast, new Vector3(px, -.06f, z * FloatOffset), Vector3.right);
                    MakeMetalFloatCollar(fast, new Vector3(x * FloatOffset, .12f, pz), Vector3.forward);
                }
            }
    }
    private static void MakeMetalFloatCollar(MeshDraft target, Vector3 center, Vector3 along)
    {
        for (int i = 0; i < 2; i++)
        {
            // Two bands 0.067 apart, centred on center, at radius 0.1415, just outside the float's
            // surface.
            Vector3 p = center + along * ((i - .5f) * .067f);
            target.AddBand(p, along, FloatRadius + .0065f, .024f, 14);
        }
    }
    private static void MakeLeatherLashing(MeshDraft target, Vector3 center, Vector3 outward, float radius, int sx, int sz)
    {
        // Four wraps around the post, stacked from -0.045 to +0.045, sit just outside the given
        // radius.
        for (int i = 0; i < 4; i++) target.AddBand(center + Vector3.up * ((i - 1.5f) * .03f), Vector3.up, radius + .012f, .024f, 12);
        Vector3 side = Vector3.Cross(Vector3.up, outward).normalized;
        Vector3 face = center + outward * (radius + .016f);
        // Two ribbons crossing as an X on the outward face, then a tail hanging about 0.13 down,
        // and a short tube as the knot.
        target.AddRibbon(face - side * .073f - Vector3.up * .085f, face + side * .073f + Vector3.up * .085f, .032f, outward, true);
        target.AddRibbon(face + side * .073f - Vector3.up *  .085f, face - side * .073f + Vector3.up * .085f, .032f, outward, true);
        target.AddRibbon(face + Vector3.up * .020f, face + Vector3.up * -.13f + side * .027f, .028f, outward, true);
        target.AddTube(face - side * .022f + outward * .008f, face + side * .022f + outward * .008f, .011f, 6, 0f, 0, 1f);
    }
    private static void MakeFloatLashing(MeshDraft target, Vector3 center, Vector3 outward)
    {
        // Like MakeLeatherLashing, but the wraps go around the float, stacked along its length
        // beside the corner.
        Vector3 side = Vector3.Cross(Vector3.up, outward).normalized;
        for (int i = 0; i < 4; i++)
        {
            Vector3 c = center + side * ((i - 1.5f) * .035f);
            target.AddBand(c, side, FloatRadius + .006f, .027f, 14);
        }
        Vector3 face = center + outward * (FloatRadius + .01f);
        target.AddRibbon(face - side * .1f - Vector3.up * .06f, face + side * .1f + Vector3.up * .06f, .028f, outward, true);
        target.AddRibbon(face + side * .1f - Vector3.up *  .06f, face - side * .1f + Vector3.up * .06f, .028f, outward, true);
        target.AddRibbon(face + Vector3.up * .012f, face - Vector3.up * .115f + side * .035f, .026f, outward, true);
        target.AddTube(face - side * .021f + outward * .008f, face + side * .021f + outward * .008f, .011f, 6, 0f, 0, 1f);
    }
    private static void AddNails(MeshDraft fast, MeshDraft detail, Vector3 face, Vector3 normal, float spacing)
    {
        // Three nails in a triangle: two at ±spacing sideways and 0.02 up, one centred 0.033 down.
        // Each has an 8-sided shank 0.013 long, a disk head, and a thin slot across the head in
        // the detail mesh. The slot is lifted 0.0008 so it is not coplanar with the head.
        Vector3 a0 = Vector3.Cross(Vector3.up, normal).normalized;
        Vector3[] ends = { a0 * -spacing + Vector3.up * .02f, a0 * spacing + Vector3.up * .02f, Vector3.up * -.033f };
        for (int i = 0; i < ends.Length; i++)
        {
            Vector3 p = face + ends[i];
            Vector3 tip = p + normal * .013f;
            fast.AddTube(p, tip, .0125f, 8, 0f, 0, 1f);
            fast.AddDisk(tip, normal, .0125f, 8, 0f);
            detail.AddTube(tip + normal * .0008f - a0 * .007f, tip + normal * .0008f + a0 * .007f, .0015f, 4, 0f, 0, 1f);
        }
    }
    /// <summary>
    /// Uses up as the reference unless the axis is within about 30° of vertical (|cos| &gt; 0.87),
    /// then right, so the cross product never nears zero. Equal axes always get the same basis.
    /// Example: axis up gives cross(up, right) = (0, 0, -1).
    /// </summary>
    private static Vector3 GetPerpendicular(Vector3 axis) { Vector3 r = Mathf.Abs(Vector3.Dot(axis.normalized, Vector3.up)) > .87f ? Vector3.right : Vector3.up; return Vector3.Cross(axis, r).normalized; }

    /// <summary>
    /// Point on the icon canvas, in pixels, with y growing downward.
    /// </summary>
    private struct P2
    {
        internal readonly float X, Y;
        internal P2(float x, float y) { X = x; Y = y; }
        public static P2 operator +(P2 a, P2 b) { return new P2(a.X + b.X, a.Y + b.Y); }
    }
    /// <summary>
    /// Oblique projection onto the 256 canvas: x - z runs across, while x + z and -y run down.
    /// Example: Project(0, 0, 0) = (128, 149) and Project(1.1, 0, -1.1) = (216, 149).
    /// </summary>
    private static P2 Project(float x, float y, float z) { return new P2(128f + (x - z) * 40f, 149f + (x + z) * 17f - y * 43f); }
    /// <summary>
    /// Scales the RGB channels by factor; conversion to Color32 saturates factors that push a
    /// channel above 1.
    /// </summary>
    private static Color32 IconColor(Color c, float factor, byte alpha = 255) { return new Color(c.r * factor, c.g * factor, c.b * factor, alpha / 255f); }
    /// <summary>
    /// Square canvas with straight alpha. Later shapes draw over earlier ones, so call order
    /// provides the depth.
    /// </summary>
    private sealed class IconPainter
    {
        private readonly int size;
        private readonly Color32[] pixels;
        internal IconPainter(int s) { size = s; pixels = new Color32[s * s]; }
        /// <summary>
        /// Alpha-over compositing; pixels outside the canvas and fully transparent ink are ignored.
        /// Canvas y = 0 is stored in the last row, which texture row order shows at the top.
        /// Example: ink alpha 128 over an opaque pixel gives aOut = 1 and colour 0.502·ink +
        /// 0.498·old.
        /// </summary>
        private void Blend(int x, int y, Color32 ink)
        {
            if (x < 0 || y < 0 || x >= size || y >= size || ink.a == 0) return;
            int i = (size - 1 - y) * size + x;
            Color32 b = pixels[i];
            float a0 = ink.a / 255f, a1 = b.a / 255f;
            float aOut = a0 + a1 * (1f - a0);
            if (aOut < .0001f) return;
            pixels[i] = new Color32((byte)Mathf.Clamp(Mathf.RoundToInt((ink.r * a0 + b.r * a1 * (1f - a0)) / aOut), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt((ink.g * a0 + b.g * a1 * (1f - a0)) / aOut), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt((ink.b * a0 + b.b * a1 * (1f - a0)) / aOut), 0, 255),
                (byte)Mathf.Clamp(Mathf.RoundToInt(aOut * 255f), 0, 255));
        }
        internal void Circle(float cx, float cy, float radius, Color32 color)
        {
            // Scans the circle's bounding box, padded by a pixel, and fills pixel positions within
            // the radius, without antialiasing.
            int minX = Mathf.Max(0, Mathf.FloorToInt(cx - radius - 1)), maxX = Mathf.Min(size - 1, Mathf.CeilToInt(cx + radius + 1));
            int minY = Mathf.Max(0, Mathf.FloorToInt(cy - radius - 1)), maxY = Mathf.Min(size - 1, Mathf.CeilToInt(cy + radius + 1));
            float r2 = radius * radius;
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                    if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r2) Blend(x, y, color);
        }
        internal void Line(P2 a, P2 b, float width, Color32 color)
        {
            // Capsule test: pixels within the radius of the segment are filled, and the clamped t
            // gives rounded ends. The radius is at least 0.3. A zero-length segment draws a dot at
            // a.
            float radius = Mathf.Max(.3f, width * .5f);
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.X, b.X) - radius - 1)), maxX = Mathf.Min(size - 1, Mathf.CeilToInt(Mathf.Max(a.X, b.X) + radius + 1));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.Y, b.Y) - radius - 1)), maxY = Mathf.Min(size - 1, Mathf.CeilToInt(Mathf.Max(a.Y, b.Y) + radius + 1));
            float dx = b.X - a.X, dy = b.Y - a.Y, length2 = dx * dx + dy * dy;
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    float t = length2 < .00001f ? 0f : Mathf.Clamp01(((x - a.X) * dx + (y - a.Y) * dy) / length2);
                    float px = x - (a.X + t * dx), py = y - (a.Y + t * dy);
                    if (px * px + py * py <= radius * radius) Blend(x, y, color);
                }
        }
        internal void Polygon(P2[] points, Color32 color)
        {
            if (points == null || points.Length < 3) return;
            // Fan from the first point, so only outlines convex as seen from point 0 fill
            // correctly. Fewer than three points draw nothing.
            for (int i = 1; i < points.Length - 1; i++) Triangle(points[0], points[i], points[i + 1], color);
        }
        private void Triangle(P2 a, P2 b, P2 c, Color32 color)
        {
            int minX = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.X, Mathf.Min(b.X, c.X)))), maxX = Mathf.Min(size - 1, Mathf.CeilToInt(Mathf.Max(a.X, Mathf.Max(b.X, c.X))));
            int minY = Mathf.Max(0, Mathf.FloorToInt(Mathf.Min(a.Y, Mathf.Min(b.Y, c.Y)))), maxY = Mathf.Min(size - 1, Mathf.CeilToInt(Mathf.Max(a.Y, Mathf.Max(b.Y, c.Y))));
            // Dividing by the signed area makes the barycentric test work for either winding.
            // Near-zero area is skipped.
            float denominator = (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            if (Mathf.Abs(denominator) < 0.001f) return;
            for (int y = minY; y <= maxY; y++)
                for (int x = minX; x <= maxX; x++)
                {
                    float w0 = ((x - a.X) * (c.Y - a.Y) - (y - a.Y) * (c.X - a.X)) / denominator;
                    float w1 = ((b.X - a.X) * (y - a.Y) - (b.Y - a.Y) * (x - a.X)) / denominator;
                    if (w0 >= 0f && w1 >= 0f && w0 + w1 <= 1f) Blend(x, y, color);
                }
        }
        /// <summary>
        /// 2×2 box filter that averages colour weighted by alpha. The output is fixed at 128², so
        /// the canvas must be 256. Example: two opaque red and two clear pixels average to red with
        /// alpha 2·255/4 = 127.
        /// </summary>
        internal Color32[] Downsample2x()
        {
            Color32[] output = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float premultipliedR = 0f, premultipliedG = 0f, premultipliedB = 0f, alpha = 0f;
                    for (int oy = 0; oy < 2; oy++)
                        for (int ox = 0; ox < 2; ox++)
                        {
                            Color32 p = pixels[(y * 2 + oy) * size + x * 2 + ox];
                            float a = p.a / 255f;
                            alpha += a; premultipliedR += p.r * a; premultipliedG += p.g * a; premultipliedB += p.b * a;
                        }
                    output[y * 128 + x] = alpha > .001f
                        ? new Color32((byte)(premultipliedR / alpha), (byte)(premultipliedG / alpha), (byte)(premultipliedB / alpha), (byte)(alpha * 255f / 4f))
                        : new Color32(0, 0, 0, 0);
                }
            return output;
        }
    }
    /// <summary>
    /// 7 or 9 segments per direction, fewer than the mesh so the lines stay legible at icon size.
    /// </summary>
    private static void DrawIconFloor(IconPainter p, Color32 wire, int kind)
    {
        int segments = kind == 0 ? 7 : 9;
        for (int i = 0; i <= segments; i++)
        {
            float v = Mathf.Lerp(-NetHalf, NetHalf, i / (float)segments);
            p.Line(Project(v, NetBottom, -NetHalf), Project(v, NetBottom, NetHalf), kind == 0 ? 1.3f : .9f, wire);
            p.Line(Project(-NetHalf, NetBottom, v), Project(NetHalf, NetBottom, v), kind == 0 ? 1.3f : .9f, wire);
        }
    }
    private static void DrawIconWall(IconPainter p, int side, bool xWall, Color32 wire, int kind)
    {
        // rows are vertical lines and columns horizontal, each with one more line than its segment
        // count.
        int rows = kind == 0 ? 7 : 9, columns = kind == 0 ? 6 : 8;
        for (int i = 0; i <= rows; i++)
        {
            float z = Mathf.Lerp(-NetHalf, NetHalf, i / (float)rows);
            P2 a = xWall ? Project(side * NetHalf, NetBottom, z) : Project(z, NetBottom, side * NetHalf);
            P2 b = xWall ? Project(side * NetHalf, NetTop, z) : Project(z, NetTop, side * NetHalf);
            p.Line(a, b, kind == 0 ? 1.8f : 1.1f, wire);
        }
        for (int i = 0; i <= columns; i++)
        {
            float y = Mathf.Lerp(NetBottom, NetTop, i / (float)columns);
            P2 a = xWall ? Project(side * NetHalf, y, -NetHalf) : Project(-NetHalf, y, side * NetHalf);
            P2 b = xWall ? Project(side * NetHalf, y, NetHalf) : Project(NetHalf, y, side * NetHalf);
            p.Line(a, b, kind == 0 ? 1.8f : 1.1f, wire);
        }
    }
    /// <summary>
    /// Three stacked strokes: an outline 3 wider, the body, and a highlight 0.53 wide shifted up by
    /// 0.15·width. Four short grain ticks follow at t = 0.2..0.8 with fixed jitter of ±1.5. The
    /// endgrain circles sit at b, and kind 0 floats get two diagonal lashing strokes.
    /// </summary>
    private static void DrawIconLog(IconPainter p, P2 a, P2 b, float width, Color32 edge, Color32 shadow, Color32 light, int kind, bool floatLog)
    {
        p.Line(a, b, width + 3f, edge);
        p.Line(a, b, width, shadow);
        p.Line(new P2(a.X, a.Y - width * .15f), new P2(b.X, b.Y - width * .15f), width * .53f, light);
        for (int i = 1; i < 5; i++)
        {
            float t = i / 5f;
            float jitter = Hash01(i * 13, kind * 17, floatLog ? 4 : 2) * 3f - 1.5f;
            P2 mark = new P2(Mathf.Lerp(a.X, b.X, t), Mathf.Lerp(a.Y, b.Y, t));
            p.Line(new P2(mark.X - 2f, mark.Y + jitter), new P2(mark.X + 3f, mark.Y + jitter - 1f), .75f, IconColor(WoodColors[kind], .5f, 200));
        }
        // Endgrain at the far end of the log.
        p.Circle(b.X, b.Y, width * .36f, edge);
        p.Circle(b.X, b.Y, width * .27f, IconColor(WoodColors[kind], 1.25f));
        p.Circle(b.X, b.Y, width * .08f, shadow);
        if (floatLog && kind == 0)
        {
            for (int i = 0; i < 2; i++)
            {
                float t = .2f + i * .58f;
                P2 center = new P2(Mathf.Lerp(a.X, b.X, t), Mathf.Lerp(a.Y, b.Y, t));
                p.Line(new P2(center.X - 4f, center.Y - 4f), new P2(center.X + 4f, center.Y + 4f), 2.5f,
                    new Color32(111, 51, 29, 255));
            }
        }
    }
    private static void PaintIcon(IconPainter p, int kind)
    {
        Color wood = WoodColors[kind], wire = NetColors[kind];
        // Icon shades derive from the kind's wood and net colours; the net colour is brightened by
        // 22% and drawn at alpha 222.
        Color32 outline = new Color32(24, 19, 18, 255), shadow = IconColor(wood, .64f), light = IconColor(wood, 1.44f), hewn = IconColor(wood, 1.1f), netColor = IconColor(wire, 1.22f, 222);
        Color32 fixing = kind == 1 ? new Color32(220, 145, 68, 255) : (kind == 0 ? new Color32(112, 58, 29, 255) : new Color32(80, 82, 85, 255));
        P2 floorA = Project(-NetHalf, 0, -NetHalf), floorB = Project(NetHalf, 0, -NetHalf), floorC = Project(NetHalf, 0, NetHalf), floorD = Project(-NetHalf, 0, NetHalf);
        // A translucent blue-green quad at y = 0 with seven lighter streaks goes down first,
        // beneath everything else.
        p.Polygon(new[] { floorA, floorB, floorC, floorD }, new Color32(27, 86, 112, 178));
        for (int i = 0; i < 7; i++)
        {
            float t = i / 6f;
            p.Line(Project(-.9f + t * 1.8f, .015f, -.72f), Project(-.68f + t * 1.55f, .015f, -.55f), 1.3f, new Color32(119, 180, 179, 115));
        }
        DrawIconFloor(p, netColor, kind);
        // Drawing runs back to front: floor net, the far walls, a small shape made of two strokes,
        // a triangle and a dot, the near walls, the floats, lower rails, upper rails, then posts
        // with fixings. Moving a call changes what overlaps what.
        DrawIconWall(p, -1, true, netColor, kind); DrawIconWall(p, -1, false, netColor, kind);
        P2 floatCore = Project(.06f, .04f, -.02f);
        p.Line(new P2(floatCore.X - 11f, floatCore.Y + 3f), new P2(floatCore.X + 7f, floatCore.Y - 2f), 6f, outline);
        p.Line(new P2(floatCore.X - 10f, floatCore.Y + 2f), new P2(floatCore.X + 7f, floatCore.Y - 2f), 4f, new Color32(196, 221, 212, 255));
        p.Polygon(new[] { new P2(floatCore.X - 12f, floatCore.Y + 3f), new P2(floatCore.X - 20f, floatCore.Y - 3f), new P2(floatCore.X - 19f, floatCore.Y + 11f) }, new Color32(126, 164, 166, 255));
        p.Circle(floatCore.X + 4.2f, floatCore.Y - 1.1f, 1.2f, outline);

        DrawIconWall(p, 1, true, netColor, kind); DrawIconWall(p, 1, false, netColor, kind);
        for (int side = -1; side <= 1; side += 2)
        {
            DrawIconLog(p, Project(-1.36f, -.06f, side * FloatOffset), Project(1.36f, -.06f, side * FloatOffset), 11f, outline, shadow, hewn, kind, true);
            DrawIconLog(p, Project(side * FloatOffset, .12f, -1.36f), Project(side * FloatOffset, .12f, 1.36f), 11f, outline, shadow, hewn, kind, true);
        }
        for (int side = -1; side <= 1; side += 2)
        {
            DrawIconLog(p, Project(-1.1f, .26f, side * RailOffset), Project(Half, .26f, side * RailOffset), 6f, outline, shadow, hewn, kind, false);
            DrawIconLog(p, Project(side * RailOffset, .16f, -1.1f), Project(side * RailOffset, .16f, Half), 6f, outline, shadow, hewn, kind, false);
            DrawIconLog(p, Project(-1.1f, .74f, side * RailOffset), Project(Half, .74f, side * RailOffset), 7f, outline, shadow, light, kind, false);
            DrawIconLog(p, Project(side * RailOffset, .62f, -1.1f), Project(side * RailOffset, .62f, Half), 7f, outline, shadow, light, kind, false);
        }
        for (int sx = -1; sx <= 1; sx += 2)
            for (int sz = -1; sz <= 1; sz += 2)
            {
                P2 bottom = Project(sx * Half, PostBottom, sz * Half), top = Project(sx * Half, PostTop, sz * Half);
                DrawIconLog(p, bottom, top, 8.5f, outline, shadow, light, kind, false);
                // Kind 0 marks each post with an X of lashing at net-top height; other kinds get
                // two nail heads near the top rail.
                if (kind == 0)
                {
                    P2 knot = Project(sx * Half, NetTop, sz * Half);
                    p.Line(new P2(knot.X - 5f, knot.Y - 5f), new P2(knot.X + 5f, knot.Y + 5f), 2.9f, fixing);
                    p.Line(new P2(knot.X + 5f, knot.Y - 5f), new P2(knot.X - 5f, knot.Y + 5f), 2.9f, fixing);
                }
                else
                {
                    P2 plate = Project(sx * Half, .71f, sz * Half);
                    p.Circle(plate.X - 2f, plate.Y - 2f, 2.2f, outline);
                    p.Circle(plate.X - 2f, plate.Y - 2f, 1.4f, fixing);
                    p.Circle(plate.X + 3f, plate.Y + 3f, 1.7f, fixing);
                }
            }
    }
    /// <summary>
    /// Returns the kind's cached sprite, or paints one at 2× resolution and downsamples it for
    /// smoother edges. The texture has no mipmaps, clamps at its edges and is made non-readable.
    /// The sprite pivots at its centre at 100 pixels per unit. On any exception the texture is
    /// destroyed and null returned, uncached, so a later call retries.
    /// </summary>
    internal static Sprite MakeIcon(int kind)
    {
        kind = NormalizeKind(kind);
        if (Icons[kind] != null) return Icons[kind];
        Texture2D texture = null;
        try
        {
            const int scale = 2;
            IconPainter paint = new IconPainter(128 * scale);
            PaintIcon(paint, kind);
            texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            texture.name = "UltimateQOL_FishingNet_Icon_" + KindNames[kind];
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.SetPixels32(paint.Downsample2x());
            texture.Apply(false, true);
            Sprite s = Sprite.Create(texture, new Rect(0f, 0f, 128f, 128f), new Vector2(.5f, .5f), 100f);
            s.name = texture.name;
            Icons[kind] = s;
            return s;
        }
        catch { if (texture != null) UnityEngine.Object.Destroy(texture); return null; }
    }
}
