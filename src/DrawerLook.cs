/*
 * Builds the 3D look of a storage drawer from the meshes of an existing building piece of the
 * matching material, and draws a flat hammer icon for each drawer kind. Build checks whether the
 * body is already decorated, lets DrawerBox.Build try first, then asks Get for a Model and places
 * six stretched copies of it. Get looks through named prefabs, then a scored search of the
 * hammer's pieces, then a tinted copy of a sibling kind, then the chest, and caches the result per
 * ZNetScene instance. Part either uses meshes that Bake has flattened once or rebuilds each mesh's
 * transform chain as nested GameObjects. MakeIcon paints a 320 px canvas with polygons, strokes
 * and textured panels, crops it and box-filters it down to a cached 128 px Sprite.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltimateQOL
{
    /// <summary>
    /// All state is static, and the six-element arrays below are parallel, indexed by drawer kind 0
    /// to 5; Build and MakeIcon reject any kind outside that range before indexing.
    /// </summary>
    internal static class DrawerLook
    {
        /// <summary>
        /// Both names start with the DrawerLook_ prefix that Build looks for to skip an already
        /// decorated body, and FaceZ finds the front by the path RootName/FrontName, so renaming
        /// either one affects both.
        /// </summary>
        internal const string RootName = "DrawerLook_Root";
        internal const string FrontName = "DrawerLook_Front";

        /// <summary>
        /// Side length in pixels of the final icon; DrawIcon's 320 px canvas is cropped and
        /// downsampled to this size.
        /// </summary>
        private const int IconResolution = 128;

        /// <summary>
        /// Thickness in body-local units of each shell panel; FillPanel also reuses it as the width
        /// of the vertical brick joints.
        /// </summary>
        private const float Shell = 0.03f;
        /// <summary>
        /// How far the front part reaches back from the front face at +depth.
        /// </summary>
        private const float FrontDepth = 0.15f;
        /// <summary>
        /// Gap left on every side between the front part and the shell walls around it.
        /// </summary>
        private const float Play = 0.002f;
        /// <summary>
        /// The scene whose models are held in Models; when ZNetScene.instance is a different
        /// object, Get clears the whole cache.
        /// </summary>
        private static ZNetScene _modelsFor;
        /// <summary>
        /// Set once the chest fallback has been logged, so the warning appears only once per scene.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// Shader property id looked up once and used to set the tint colour in the shared property
        /// block.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Per-kind cache filled by Get; a null entry means the kind has not been looked up in this
        /// scene, or nothing usable was found.
        /// </summary>
        private static readonly Model[] Models = new Model[6];

        // Allocated once and reused by every tinted part.
        private static MaterialPropertyBlock _block;
        // One-line log per kind, emitted the first time that kind's model is read in a scene.
        private static readonly bool[] Logged = new bool[6];

        /// <summary>
        /// Prefab names Get tries for each kind, first readable one wins; kinds 1 and 3 have none,
        /// so they go straight to the material search and then the tinted fallback.
        /// </summary>
        private static readonly string[][] Sources =
        {
            new[] { "wood_floor_1x1", "wood_floor", "woodwall" },
            new string[0],
            new[] { "stone_wall_1x1", "stone_floor_2x2", "stone_wall_2x1" },
            new string[0],
            new[] { "blackmarble_1x1", "blackmarble_floor", "blackmarble_2x1x1" },
            new[] { "Piece_grausten_floor_2x2", "Piece_grausten_wall_2x2", "piece_grausten_floor_2x2" }
        };

        /// <summary>
        /// Resource prefab names that Search compares against each piece's requirement items, also
        /// used in the log line; kinds 1 and 3 share the same item.
        /// </summary>
        private static readonly string[] Items = { "Wood", "FineWood", "Stone", "FineWood", "BlackMarble", "Grausten" };

        // Kinds without a piece of their own borrow a sibling kind's model, tinted.
        private static readonly int[] Backup = { -1, 0, -1, 0, -1, 2 };

        /// <summary>
        /// Colours used only when a kind falls back to a sibling's model; Part treats white as
        /// untinted, and the kinds with white here have their own sources and no backup.
        /// </summary>
        private static readonly Color[] Tints =
        {
            Color.white,
            new Color(0.66f, 0.48f, 0.38f, 1f),
            Color.white,
            new Color(0.58f, 0.4f, 0.34f, 1f),
            Color.white,
            new Color(0.72f, 0.7f, 0.68f, 1f)
        };

        // Common non-panel objects are eliminated by name up front, so they are never even measured.
        private static readonly string[] BadWords =
        {
            "chest","bed","table","chair","bench","throne","stool","door","gate","stair","ladder",
            "roof","pole","beam","window","sign","torch","lamp","brazier","rack","stand","banner",
            "fence","arch","column","post","pillar","statue","rug","shelf","crate","barrel","cage",
            "grate","bar","rail","tower","spike","trap","sconce","candle","chain","hook","lantern",
            "cart","boat","ship","portal","station","forge","kiln","smelter","furnace","cauldron",
            "oven","hearth","fire","bonfire","chimney","vent","stake","palisade","tile","corner",
            "slope","wedge","triangle","_26","_45","decor","drawer","box","storage","bin"
        };

        /// <summary>
        /// Returns 2/3 for every kind; Build uses it as the box's width and height, and FaceZ
        /// returns it when no front can be measured.
        /// </summary>
        internal static float FrontZ(int kind)
        {
            return 2f / 3f;
        }

        /// <summary>
        /// Adds a DrawerLook_Root child to body holding five shell panels and a front child, all
        /// put on the given layer. Returns without change on a null body, an out-of-range kind, an
        /// existing DrawerLook_ child, a true result from DrawerBox.Build, or no model.
        /// </summary>
        internal static void Build(Transform body, int kind, int layer)
        {
            // Guards the indexes into Sources, Items, Backup and Tints further down.
            if (body == null || kind < 0 || kind >= 6)
                return;

            // Any direct child with the prefix means the look was already built, which keeps
            // repeated calls from stacking copies.
            for (int i = 0; i < body.childCount; i++)
            {
                if (body.GetChild(i).name.StartsWith("DrawerLook_", StringComparison.Ordinal))
                    return;
            }

            // When DrawerBox.Build reports true, nothing is added here.
            if (DrawerBox.Build(body, kind, layer))
                return;

            // Get returns null when no ZNetScene exists or no piece, not even the chest, could be
            // read.
            Model model = Get(kind);
            if (model == null)
                return;

            // SetParent with worldPositionStays false leaves the root at the body's local origin
            // with no rotation or scale of its own, so all part coordinates below are in body
            // space.
            var root = new GameObject(RootName);
            root.layer = layer;
            root.transform.SetParent(body, false);

            // The front sits in its own child so FaceZ can find it by path and measure it apart
            // from the shell.
            var front = new GameObject(FrontName);
            front.layer = layer;
            front.transform.SetParent(root.transform, false);

            // With size 2/3: half is about 0.3333, so the box spans x from -0.3333 to 0.3333 and y
            // from 0 to 0.6667, and z runs from -depth to +depth.
            float size = FrontZ(kind);
            float half = size / 2f;
            float depth = ItemDrawers.Depth / 2f;
            float shell = Shell;

            // Five thin shell panels around the empty core that gives the item room, plus the front.
            Transform outer = root.transform;
            // Top panel: full width and depth, from y 0.6367 to 0.6667, facing +Y.
            Part(model, outer, new Vector3(-half, size - shell, -depth), new Vector3(half, size, depth), 1, 1, layer);
            // Bottom panel: full width and depth, from y 0 to 0.03, facing -Y.
            Part(model, outer, new Vector3(-half, 0f, -depth), new Vector3(half, shell, depth), 1, -1, layer);
            // Left wall between the top and bottom panels, from x -0.3333 to -0.3033, facing -X.
            Part(model, outer, new Vector3(-half, shell, -depth), new Vector3(-half + shell, size - shell, depth), 0, -1, layer);
            // Right wall, the mirror of the left one, facing +X.
            Part(model, outer, new Vector3(half - shell, shell, -depth), new Vector3(half, size - shell, depth), 0, 1, layer);
            // Back panel at -depth, fitted inside the four walls so no two panels overlap, facing
            // -Z.
            Part(model, outer, new Vector3(-half + shell, shell, -depth), new Vector3(half - shell, size - shell, -depth + shell), 2, -1, layer);

            // Front part, inset from the walls by shell plus Play on each side: x from about
            // -0.3013 to 0.3013 and y from 0.032 to 0.6347, spanning FrontDepth back from +depth,
            // facing +Z.
            Part(model, front.transform,
                new Vector3(-half + shell + Play, shell + Play, depth - FrontDepth),
                new Vector3(half - shell - Play, size - shell - Play, depth),
                2, 1, layer);
        }

        // One mesh per source mesh, baked once relative to the model's bounds centre with
        // its transform chain folded in.
        private static Mesh[] Bake(Model m)
        {
            // Tinted copies own nothing: they borrow the meshes of the original they were tinted from.
            if (m.Origin != null)
                return Bake(m.Origin);
            // BakeTried makes the first outcome final: after a failure Baked stays null and Part
            // keeps using the chained hierarchy, without trying to bake again.
            if (m.BakeTried)
                return m.Baked;

            // Set before the work starts, so an exception inside the try also counts as a finished
            // attempt.
            m.BakeTried = true;
            try
            {
                // Filled in the same order as Meshes, so baked[i] replaces Meshes[i] together with
                // Chains[i].
                var baked = new Mesh[m.Meshes.Count];
                for (int i = 0; i < m.Meshes.Count; i++)
                {
                    Mesh src = m.Meshes[i];
                    // Vertex data of a mesh that is not readable cannot be fetched, so the copies
                    // made so far are destroyed; Baked is only assigned after the loop, so it
                    // stays null.
                    if (src == null || !src.isReadable)
                    {
                        DestroyBaked(baked);
                        return null;
                    }

                    // Folds the centring offset and every link's TRS, from the top of the chain to
                    // the leaf, into one matrix; this matches what Part's fallback builds, since
                    // Translate(-c) * TRS(P0, R0, S0) equals TRS(P0 - c, R0, S0). The fallback may
                    // snap rotations, but baking never does.
                    Matrix4x4 transform = Matrix4x4.Translate(-m.Bounds.center);
                    Link[] chain = m.Chains[i];
                    for (int j = 0; j < chain.Length; j++)
                        transform = transform * Matrix4x4.TRS(chain[j].P, chain[j].R, chain[j].S);
                    // The inverse transpose keeps normals perpendicular to their surfaces when the
                    // chain has non-uniform scale.
                    Matrix4x4 normals = transform.inverse.transpose;
                    // A negative determinant means the chain mirrors the mesh, and both the
                    // tangent signs and the triangle winding below depend on that.
                    bool flipped = transform.determinant < 0f;

                    // Changes are made on an instantiated copy so the source piece's shared mesh
                    // keeps its data; the suffix marks the copy in its name.
                    var mesh = UnityEngine.Object.Instantiate(src);
                    mesh.name = src.name + "_UQ";
                    // The copy is neither saved nor shown in the hierarchy and is not unloaded
                    // with the scene, so Get destroys it through DestroyBaked when the scene
                    // changes.
                    mesh.hideFlags = HideFlags.HideAndDontSave;

                    var vertices = mesh.vertices;
                    for (int v = 0; v < vertices.Length; v++)
                        vertices[v] = transform.MultiplyPoint3x4(vertices[v]);
                    mesh.vertices = vertices;

                    var meshNormals = mesh.normals;
                    // Normals are only rewritten when there is exactly one per vertex; otherwise
                    // the copy keeps whatever it had.
                    if (meshNormals != null && meshNormals.Length == vertices.Length)
                    {
                        for (int v = 0; v < meshNormals.Length; v++)
                            meshNormals[v] = normals.MultiplyVector(meshNormals[v]).normalized;
                        mesh.normals = meshNormals;
                    }

                    var meshTangents = mesh.tangents;
                    if (meshTangents != null && meshTangents.Length == vertices.Length)
                    {
                        for (int v = 0; v < meshTangents.Length; v++)
                        {
                            // Tangents are directions, so they use the forward matrix without
                            // translation; w is negated under mirroring to keep the bitangent's
                            // handedness.
                            Vector3 t = transform.MultiplyVector(new Vector3(
                                meshTangents[v].x, meshTangents[v].y, meshTangents[v].z)).normalized;
                            meshTangents[v] = new Vector4(t.x, t.y, t.z,
                                flipped ? -meshTangents[v].w : meshTangents[v].w);
                        }
                        mesh.tangents = meshTangents;
                    }

                    // Mirroring (a negative-determinant chain) turns every face inside out.
                    if (flipped)
                    {
                        // Swapping the second and third index reverses each triangle, for example
                        // (0, 1, 2) becomes (0, 2, 1), so mirrored faces point outward again.
                        for (int s = 0; s < mesh.subMeshCount; s++)
                        {
                            int[] tri = mesh.GetTriangles(s);
                            for (int t = 0; t + 2 < tri.Length; t += 3)
                            {
                                int swap = tri[t + 1];
                                tri[t + 1] = tri[t + 2];
                                tri[t + 2] = swap;
                            }
                            // Bounds are not recalculated for each submesh here because
                            // RecalculateBounds runs once after all changes.
                            mesh.SetTriangles(tri, s, false);
                        }
                    }

                    mesh.RecalculateBounds();
                    baked[i] = mesh;
                }
                // Only reached when every mesh baked; a partial array is never kept.
                m.Baked = baked;
            }
            catch
            {
                // Baking is an optimisation; the chained hierarchy always works.
                m.Baked = null;
            }
            // Null when any mesh was unreadable or an exception was thrown.
            return m.Baked;
        }

        // Snaps a rotation to the nearest axis-aligned one when it is within 15 degrees of it.
        private static Quaternion Squared(Quaternion q)
        {
            // Both axes are snapped to the world axis they are closest to, so the rebuilt rotation
            // is a pure axis-aligned one.
            Vector3 forward = Axis(q * Vector3.forward);
            Vector3 up = Axis(q * Vector3.up);

            // When forward and up snap to the same or opposite axes, LookRotation has no valid
            // basis, so the rotation is kept as it is.
            if (Mathf.Abs(Vector3.Dot(forward, up)) > 0.01f)
                return q;

            Quaternion squared = Quaternion.LookRotation(forward, up);
            // For example, a 10 degree turn about Y snaps to identity, while a 20 degree turn is
            // left unchanged.
            return Quaternion.Angle(q, squared) < 15f ? squared : q;
        }

        /// <summary>
        /// Returns the unit vector along v's largest component with its sign; ties prefer X, then
        /// Y, and because Mathf.Sign returns 1 for 0, a zero vector gives (1, 0, 0).
        /// </summary>
        private static Vector3 Axis(Vector3 v)
        {
            float ax = Mathf.Abs(v.x), ay = Mathf.Abs(v.y), az = Mathf.Abs(v.z);
            if (ax >= ay && ax >= az) return new Vector3(Mathf.Sign(v.x), 0f, 0f);
            if (ay >= az) return new Vector3(0f, Mathf.Sign(v.y), 0f);
            return new Vector3(0f, 0f, Mathf.Sign(v.z));
        }

        /// <summary>
        /// Destroys each non-null mesh, leaving the array entries themselves in place.
        /// </summary>
        private static void DestroyBaked(Mesh[] list)
        {
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] != null)
                    UnityEngine.Object.Destroy(list[i]);
            }
        }

        // outAxis/outSign define which box axis and sign this part faces (0 = X, 1 = Y, 2 = Z).
        // The model's shortest axis is turned to face that way; the other two model axes
        // are stretched over the part's remaining extents.
        private static void Part(Model m, Transform parent, Vector3 min, Vector3 max, int outAxis, int outSign, int layer)
        {
            // Size of the target box in body space; scale divides it by the model's size.
            Vector3 extent = max - min;
            // Model size in the source piece's local space, as measured by Read.
            Vector3 shape = m.Bounds.size;

            // mapping[modelAxis] is the box axis that model axis will lie along, and
            // faces[modelAxis] is its sign.
            int[] mapping = { 0, 1, 2 };
            float[] faces = { 1f, 1f, 1f };

            // Shortest model axis: the part's face direction; the other two fill the plane.
            int thin = shape.x <= shape.y && shape.x <= shape.z ? 0 : shape.y <= shape.z ? 1 : 2;
            // mid and other are the two model axes left after thin, in ascending order; for
            // example, thin = 1 gives mid = 0 and other = 2.
            int mid = thin == 0 ? 1 : 0, other = thin == 2 ? 1 : 2;
            // The same split for the box: outMid and outOther are the two box axes left after
            // outAxis, in ascending order.
            int outMid = outAxis == 0 ? 1 : 0, outOther = outAxis == 2 ? 1 : 2;

            // Example: a model thinnest along Z used for the top panel (outAxis 1, outSign 1)
            // gives mapping {0, 2, 1}, so model X goes to box X, model Y to box Z and model Z to
            // box Y.
            mapping[thin] = outAxis;
            faces[thin] = outSign;
            mapping[mid] = outMid;
            mapping[other] = outOther;

            // The rotation has to be right-handed; if it is not, one in-plane axis is turned around.
            Vector3[] faceVectors = new Vector3[3];
            // faceVectors[axis] is the box-space direction that model axis will point along after
            // rotation.
            for (int axis = 0; axis < 3; axis++)
            {
                Vector3 v = Vector3.zero;
                v[mapping[axis]] = faces[axis];
                faceVectors[axis] = v;
            }

            // In the example above, X = (1,0,0), Y = (0,0,1) and Z = (0,1,0); cross(X, Y) =
            // (0,-1,0), which has a dot of -1 with Z, so model Y is turned to (0,0,-1) to make a
            // proper rotation.
            if (Vector3.Dot(Vector3.Cross(faceVectors[0], faceVectors[1]), faceVectors[2]) < 0f)
                faceVectors[other] = -faceVectors[other];

            // LookRotation sends local Z and Y to the given directions and X follows them; faces
            // only ever holds 1 or outSign, so the identity fallback is only reached when outSign
            // is 0.
            Quaternion rotation = faceVectors[2].sqrMagnitude > 0.0001f && faceVectors[1].sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(faceVectors[2], faceVectors[1])
                : Quaternion.identity;

            // Scale per model axis is the box extent along its mapped axis divided by the model
            // size; for the top panel, scale.z is 0.03 / shape.z. The 0.0001 floor keeps a flat
            // model from dividing by zero.
            var scale = new Vector3(
                extent[mapping[0]] / Mathf.Max(0.0001f, shape.x),
                extent[mapping[1]] / Mathf.Max(0.0001f, shape.y),
                extent[mapping[2]] / Mathf.Max(0.0001f, shape.z));

            var holder = new GameObject("Part");
            holder.layer = layer;
            holder.transform.SetParent(parent, false);
            // Both paths centre the meshes on the model's bounds centre, so placing the holder at
            // the box centre puts the model's centre there too.
            holder.transform.localPosition = (min + max) / 2f;
            holder.transform.localRotation = rotation;
            holder.transform.localScale = scale;

            // White counts as no tint, so kinds using their own model get no property block.
            bool tinted = m.Tint != Color.white;
            if (tinted)
            {
                // The block is allocated once and cleared before each use, so a colour from an
                // earlier part never remains set.
                if (_block == null)
                    _block = new MaterialPropertyBlock();
                _block.Clear();
                _block.SetColor(ColorId, m.Tint);
            }

            // Null means baking failed or is impossible, which selects the chained-hierarchy path
            // below.
            Mesh[] baked = Bake(m);

            // Strongly non-uniform parts get their chain rotations snapped square.
            float biggest = Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z));
            // Example: scale (4, 0.5, 1) gives a ratio of 8, above 1.5, so chain rotations are
            // snapped; this only affects the unbaked path, because baked meshes already contain
            // their rotations.
            float thinnest = Mathf.Max(0.0001f, Mathf.Min(scale.x, Mathf.Min(scale.y, scale.z)));
            bool squared = biggest / thinnest > 1.5f;

            // Meshes, Materials and Chains were filled together in Read, so index i refers to the
            // same renderer in all three lists.
            for (int i = 0; i < m.Meshes.Count; i++)
            {
                Link[] chain = m.Chains[i];

                if (baked != null)
                {
                    // A baked mesh already contains its chain and the centring offset, so one
                    // child at the holder's origin is enough.
                    var quad = new GameObject("Mesh") { layer = layer };
                    quad.transform.SetParent(holder.transform, false);
                    quad.AddComponent<MeshFilter>().sharedMesh = baked[i];
                    var rend = quad.AddComponent<MeshRenderer>();
                    rend.sharedMaterials = m.Materials[i];
                    rend.shadowCastingMode = ShadowCastingMode.On;
                    rend.receiveShadows = true;
                    // Drawer parts are set never to produce per-object motion vectors.
                    rend.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                    if (tinted)
                        rend.SetPropertyBlock(_block);
                    continue;
                }

                // Fallback: the chain is rebuilt as nested transforms, with the leaf named Mesh
                // carrying the renderer.
                var go = new GameObject(chain.Length <= 1 ? "Mesh" : "Node").transform;
                go.gameObject.layer = layer;
                go.SetParent(holder.transform, false);
                // The centring offset is applied on the topmost node, and the first link's
                // position is added to it.
                go.localPosition = -m.Bounds.center;

                if (chain.Length > 0)
                {
                    go.localPosition += chain[0].P;
                    go.localRotation = squared ? Squared(chain[0].R) : chain[0].R;
                    go.localScale = chain[0].S;
                }

                // Each further link is nested under the previous one, so the leaf ends up with the
                // same transform it had under the source piece.
                for (int j = 1; j < chain.Length; j++)
                {
                    var child = new GameObject(j == chain.Length - 1 ? "Mesh" : "Node").transform;
                    child.gameObject.layer = layer;
                    child.SetParent(go, false);
                    child.localPosition = chain[j].P;
                    child.localRotation = squared ? Squared(chain[j].R) : chain[j].R;
                    child.localScale = chain[j].S;
                    go = child;
                }

                GameObject meshObject = go.gameObject;
                // The source's shared mesh is referenced here, not copied.
                meshObject.AddComponent<MeshFilter>().sharedMesh = m.Meshes[i];
                var renderer = meshObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = m.Materials[i];
                renderer.shadowCastingMode = ShadowCastingMode.On;
                renderer.receiveShadows = true;
                renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                if (tinted)
                    renderer.SetPropertyBlock(_block);
            }
        }

        // Known pieces first, then a piece found by its material, then a tinted copy of a
        // sibling kind, and finally the wood chest. Cached per scene.
        private static Model Get(int kind)
        {
            // Nothing is cached or looked up before a ZNetScene exists.
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
                return null;

            // A new scene instance invalidates every cached model, so the baked copies are
            // destroyed and the per-kind logs and the chest warning are reset. Tinted copies never
            // store Baked, so each baked array is destroyed only once, through its original.
            if (scene != _modelsFor)
            {
                _modelsFor = scene;
                for (int i = 0; i < Models.Length; i++)
                {
                    if (Models[i] != null && Models[i].Baked != null)
                        DestroyBaked(Models[i].Baked);
                    Models[i] = null;
                    Logged[i] = false;
                }
                _warned = false;
            }

            // Alive checks that the cached meshes and materials have not been destroyed since they
            // were read.
            Model cached = Models[kind];
            if (cached != null && cached.Alive)
                return cached;

            Model m = null;
            string note = "";

            // 1. Known pieces of this material, tried in order.
            string[] order = Sources[kind];
            // The loop stops at the first prefab that Read can turn into a model.
            for (int i = 0; i < order.Length && m == null; i++)
                m = Read(scene.GetPrefab(order[i]));

            // 2. Any other hammer piece built mainly from this material.
            if (m == null)
            {
                // Search returns null when the hammer's piece table cannot be reached or no piece
                // scores above 0.5.
                m = Search(Items[kind]);
                if (m != null)
                    note = " (found by its material)";
            }

            // 3. A copy of a sibling drawer, recoloured.
            if (m == null && Backup[kind] >= 0)
            {
                // Recursion depth is at most one, because the backup kinds 0 and 2 have no backup
                // of their own; the call also fills and logs that kind's cache entry.
                Model src = Get(Backup[kind]);
                if (src != null)
                {
                    // The copy shares the source's lists and points at its untinted origin for
                    // baking.
                    m = src.Tinted(Tints[kind]);
                    note = " (tinted, no piece of this material was found)";
                }
            }

            if (m == null)
            {
                // Read may still return null here; the null is cached, and the Alive check makes
                // the next call look again.
                m = Read(scene.GetPrefab("piece_chest_wood"));
                if (!_warned) { _warned = true; Plugin.Warn("Item drawer look: no model was found for drawer kind " + (kind + 1) + "; the chest's model is used."); }
            }

            // Each kind's source is logged once per scene.
            if (m != null && !Logged[kind])
            {
                Logged[kind] = true;
                Plugin.Log("Item drawer look: the " + Items[kind] + " drawer is made from " + m.Source + note + ".");
            }

            // Stored even when null.
            Models[kind] = m;
            return m;
        }

        private static Model Search(string item)
        {
            // Walks from the hammer item to its build piece table, stopping with null at any
            // missing link.
            ObjectDB db = ObjectDB.instance;
            GameObject hammer = db != null ? db.GetItemPrefab("Hammer") : null;
            ItemDrop drop = hammer != null ? hammer.GetComponent<ItemDrop>() : null;
            PieceTable table = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                ? drop.m_itemData.m_shared.m_buildPieces : null;

            if (table == null || table.m_pieces == null)
                return null;

            Model best = null;
            // A piece has to score above 0.5 to be chosen, and ties keep the earlier piece.
            float bestScore = 0.5f;

            for (int i = 0; i < table.m_pieces.Count; i++)
            {
                GameObject psrc = table.m_pieces[i];
                // Pieces whose names carry this fixed prefix are skipped.
                if (psrc == null || psrc.name.StartsWith("Cynotix_UQ_", StringComparison.Ordinal)) continue;

                Piece piece = psrc.GetComponent<Piece>();
                if (piece == null || piece.m_resources == null) continue;
                // Only pieces with a WearNTear component are considered.
                if (psrc.GetComponent<WearNTear>() == null) continue;

                // Totals the amounts of requirements that use the wanted item against all other
                // requirements.
                int mine = 0, other = 0;
                for (int j = 0; j < piece.m_resources.Length; j++)
                {
                    Piece.Requirement r = piece.m_resources[j];
                    if (r == null || r.m_resItem == null) continue;

                    if (r.m_resItem.gameObject.name == item)
                        mine += r.m_amount;
                    else
                        other += r.m_amount;
                }

                // The item must make up at least half of the cost; for example, 4 Stone plus 2
                // Wood passes, while 2 Stone plus 4 Wood fails.
                if (mine == 0 || mine < other)
                    continue;

                // Matching is by substring on the lowercased name, so for example a name
                // containing pillar is rejected.
                string low = psrc.name.ToLowerInvariant();
                bool rejected = false;
                for (int j = 0; j < BadWords.Length && !rejected; j++)
                {
                    if (low.Contains(BadWords[j]))
                        rejected = true;
                }

                if (rejected)
                    continue;

                Model mm = Read(psrc);
                if (mm == null)
                    continue;

                // mixed lowers the score when any other resource is part of the cost.
                float score = Score(mm, low, other > 0);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = mm;
                }
            }

            return best;
        }

        // Measured from the piece's own size: flat panels about a metre across score best,
        // several meshes or mixed materials score down, floor/wall/block names score up.
        private static float Score(Model m, string lower, bool mixed)
        {
            // The three compare-swaps sort the sides so that a <= b <= c; the thinnest side a has
            // no effect on the score.
            Vector3 ext = m.Bounds.size;
            float a = ext.x, b = ext.y, c = ext.z;
            if (a > b) { float t = a; a = b; b = t; }
            if (b > c) { float t = b; b = c; c = t; }
            if (a > b) { float t = a; a = b; b = t; }

            // A largest side outside 0.2 to 6 gives -1, which is below Search's 0.5 threshold.
            if (c < 0.2f || c > 6f)
                return -1f;

            // plate is 1 for a square panel and drops as the panel gets longer.
            float plate = b / c;
            // The absolute log is 0 for a largest side of exactly 1 and grows both above and below
            // it.
            float square = Mathf.Abs(Mathf.Log(c));
            // Example: a one-mesh, single-material 1 x 1 named floor scores 3 + 1 = 4; a 2 x 1
            // scores 1.5 - 0.83 = 0.67, and with a second mesh it drops to -0.13.
            float score = plate * 3f - square * 1.2f - (m.Meshes.Count - 1) * 0.8f - (mixed ? 0.4f : 0f);
            if (lower.Contains("floor") || lower.Contains("wall") || lower.Contains("1x1") || lower.Contains("block") || lower.Contains("cube"))
                score += 1f;
            return score;
        }

        // Visible meshes of a piece (first LOD only), without snow and without the worn and
        // broken variants, with their transform chains and bounds in the piece's local space.
        private static Model Read(GameObject src)
        {
            // A missing prefab gives no model.
            if (src == null)
                return null;

            WearNTear wear = src.GetComponent<WearNTear>();
            // When WearNTear names an intact model object, only that subtree is read; otherwise
            // the whole prefab is read.
            GameObject piece = wear != null && wear.m_new != null ? wear.m_new : src;

            var list = new List<MeshRenderer>(4);
            // Looks for an LODGroup under the intact model, including inactive objects, and then
            // on the prefab root.
            LODGroup group = piece.GetComponentInChildren<LODGroup>(true);
            if (group == null)
                group = src.GetComponent<LODGroup>();

            if (group != null)
            {
                LOD[] lods = group.GetLODs();
                // Only first-LOD MeshRenderers that lie under the intact model are kept, without
                // duplicates.
                if (lods != null && lods.Length > 0 && lods[0].renderers != null)
                {
                    foreach (Renderer r in lods[0].renderers)
                    {
                        MeshRenderer mr = r as MeshRenderer;
                        if (mr != null && !list.Contains(mr) && mr.transform.IsChildOf(piece.transform))
                            list.Add(mr);
                    }
                }
            }

            // Without usable LOD renderers, every MeshRenderer under the intact model is taken,
            // including inactive ones.
            if (list.Count == 0)
            {
                foreach (MeshRenderer r in piece.GetComponentsInChildren<MeshRenderer>(true))
                    list.Add(r);
            }

            var m = new Model();
            // Kept only for the log line in Get.
            m.Source = src.name;
            // Bounds are measured in the source's local space.
            Matrix4x4 invFromSrc = src.transform.worldToLocalMatrix;
            // The first corner starts the bounds, so they never include the origin unless a mesh
            // reaches it.
            bool started = false;

            for (int k = 0; k < list.Count; k++)
            {
                MeshRenderer r = list[k];
                MeshFilter mf = r.GetComponent<MeshFilter>();
                // Renderers without a filter or mesh are skipped.
                if (mf == null || mf.sharedMesh == null) continue;
                if (Snow(r)) continue;

                Material[] mats = r.sharedMaterials;
                bool skinned = false;
                // skinned ends up true when at least one material slot is non-null; renderers with
                // none are skipped.
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] != null)
                        skinned = true;
                }
                if (!skinned) continue;

                // Worn and broken model subtrees are not part of the intact look.
                if (Under(r.transform, wear != null ? wear.m_worn : null, src)) continue;
                if (Under(r.transform, wear != null ? wear.m_broken : null, src)) continue;

                // Maps mesh-local points into the source's local space for the bounds below.
                Matrix4x4 localToSrc = invFromSrc * r.transform.localToWorldMatrix;
                // Full hierarchy chain under the source, copied so the prefab is not touched.
                var chain = new List<Link>(4);
                // Walks up from the renderer to the source, inserting at the front, so chain[0] is
                // the topmost transform under the source and the last link is the renderer's own
                // transform; a renderer on the source itself gets an empty chain.
                for (Transform t = r.transform; t != null && t != src.transform; t = t.parent)
                    chain.Insert(0, new Link { P = t.localPosition, R = t.localRotation, S = t.localScale });

                m.Meshes.Add(mf.sharedMesh);
                m.Materials.Add(mats);
                m.Chains.Add(chain.ToArray());

                Bounds lb = mf.sharedMesh.bounds;
                // Bits 0, 1 and 2 of s pick the sign on X, Y and Z, so the eight values cover
                // every corner of the mesh's box; for example, s = 5 is (+x, -y, +z).
                for (int s = 0; s < 8; s++)
                {
                    Vector3 corner = lb.center + Vector3.Scale(lb.extents, new Vector3(
                        (s & 1) == 0 ? -1f : 1f, (s & 2) == 0 ? -1f : 1f, (s & 4) == 0 ? -1f : 1f));
                    Vector3 world = localToSrc.MultiplyPoint3x4(corner);
                    if (!started) { m.Bounds = new Bounds(world, Vector3.zero); started = true; }
                    else m.Bounds.Encapsulate(world);
                }
            }

            // No renderer passed the filters.
            if (!started)
                return null;
            return m;
        }

        /// <summary>
        /// A null look excludes nothing, and neither does a look that is the source itself, which
        /// would otherwise exclude every renderer.
        /// </summary>
        private static bool Under(Transform t, GameObject look, GameObject src)
        {
            return look != null && look != src && t.IsChildOf(look.transform);
        }

        // How far the front panel's meshes reach forward from the front's own position;
        // FrontZ when there is no front.
        internal static float FaceZ(Transform body, int kind)
        {
            // Found by path only when Build created the root and front.
            Transform plane = (body != null) ? body.Find(RootName + "/" + FrontName) : null;
            if (plane == null)
                return FrontZ(kind);

            // MinValue marks that no mesh corner has been measured yet.
            float maxZ = float.MinValue;
            Matrix4x4 fromWorld = body.worldToLocalMatrix;

            foreach (MeshFilter mf in plane.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds lb = mf.sharedMesh.bounds;
                // Corners go from mesh space to body space, so the result is a body-local depth.
                Matrix4x4 toBody = fromWorld * mf.transform.localToWorldMatrix;
                for (int s = 0; s < 8; s++)
                {
                    Vector3 corner = lb.center + Vector3.Scale(lb.extents, new Vector3(
                        (s & 1) == 0 ? -1f : 1f, (s & 2) == 0 ? -1f : 1f, (s & 4) == 0 ? -1f : 1f));
                    float z = toBody.MultiplyPoint3x4(corner).z;
                    if (z > maxZ) maxZ = z;
                }
            }

            // The front is parented without an offset, so this is the largest corner z in body
            // space; if the front has no meshes, FrontZ is returned instead.
            return (maxZ == float.MinValue) ? FrontZ(kind) : maxZ - plane.localPosition.z;
        }

        // Snow overlays are left out of the model.
        private static bool Snow(MeshRenderer r)
        {
            // A renderer counts as snow when its name contains snow in any case, or when its only
            // material has such a name; a snow material next to other materials is kept.
            if (r.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            Material mat = r.sharedMaterial;
            return mat != null && mat.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0
                && r.sharedMaterials.Length == 1;
        }

        /// <summary>
        /// Per-kind colours for the icon: Face, Side and Top fill the three box faces, Outline and
        /// Edge are strokes, Light draws highlight lines, and R, G and B are the panel's base
        /// colour in 0 to 255 units. Banded kinds also get Metal bands.
        /// </summary>
        private struct Paint
        {
            internal Color32 Face, Side, Top, Outline, Edge, Light, Metal;
            internal bool Banded;
            internal float R, G, B;
        }

        // One icon per drawer kind, drawn once.
        private static readonly Sprite[] Icons = new Sprite[6];

        /// <summary>
        /// Returns the cached sprite after the first call for a kind, and null for a kind outside 0
        /// to 5.
        /// </summary>
        internal static Sprite MakeIcon(int kind)
        {
            if (kind < 0 || kind >= 6)
                return null;
            if (Icons[kind] != null)
                return Icons[kind];

            var texture = new Texture2D(IconResolution, IconResolution, TextureFormat.RGBA32, false)
            { name = "UQ_DrawerHammerIconTex_" + kind, hideFlags = HideFlags.HideAndDontSave };
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.SetPixels32(DrawIcon(kind));
            // No mipmaps are generated and the CPU-side pixel copy is released after upload, so
            // the texture cannot be read back.
            texture.Apply(false, true);

            // The pivot is at the centre, with 100 pixels per unit.
            Sprite icon = Sprite.Create(texture, new Rect(0f, 0f, IconResolution, IconResolution),
                new Vector2(0.5f, 0.5f), 100f);
            icon.name = "UQ_DrawerHammerIcon_" + kind;
            icon.hideFlags = HideFlags.HideAndDontSave;
            Icons[kind] = icon;
            return icon;
        }

        /// <summary>
        /// Rounds and then clamps, so 262.4 becomes 255 and -3 becomes 0.
        /// </summary>
        private static byte ToByte(float value)
        {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(value), 0, 255);
        }

        /// <summary>
        /// Kinds 1 to 5 have their own colours, and kind 0 or any other value uses the default
        /// branch; only kinds 1, 3 and 5 are Banded.
        /// </summary>
        private static Paint PaintOf(int kind)
        {
            var p = default(Paint);
            switch (kind)
            {
                case 1:
                    p.Face = Rgb(70, 38, 26);
                    p.Side = Rgb(48, 27, 20);
                    p.Top = Rgb(104, 60, 40);
                    p.Outline = Rgb(30, 18, 14);
                    p.Edge = Rgb(38, 22, 16);
                    p.Light = Rgb(150, 92, 62);
                    p.R = 128f; p.G = 74f; p.B = 48f;
                    p.Banded = true;
                    p.Metal = Rgb(112, 115, 120);
                    break;
                case 2:
                    p.Face = Rgb(82, 89, 95);
                    p.Side = Rgb(65, 71, 79);
                    p.Top = Rgb(140, 147, 153);
                    p.Outline = Rgb(48, 54, 62);
                    p.Edge = Rgb(60, 66, 75);
                    p.Light = Rgb(171, 174, 172);
                    p.R = 130f; p.G = 135f; p.B = 140f;
                    break;
                case 3:
                    p.Face = Rgb(70, 40, 30);
                    p.Side = Rgb(50, 30, 24);
                    p.Top = Rgb(110, 66, 46);
                    p.Outline = Rgb(14, 16, 15);
                    p.Edge = Rgb(30, 20, 16);
                    p.Light = Rgb(150, 96, 70);
                    p.R = 132f; p.G = 78f; p.B = 56f;
                    p.Banded = true;
                    p.Metal = Rgb(46, 58, 52);
                    break;
                case 4:
                    p.Face = Rgb(29, 35, 46);
                    p.Side = Rgb(20, 26, 37);
                    p.Top = Rgb(65, 73, 86);
                    p.Outline = Rgb(11, 17, 26);
                    p.Edge = Rgb(78, 91, 108);
                    p.Light = Rgb(106, 125, 141);
                    p.R = 37f; p.G = 44f; p.B = 54f;
                    break;
                case 5:
                    p.Face = Rgb(86, 82, 78);
                    p.Side = Rgb(66, 63, 60);
                    p.Top = Rgb(132, 126, 119);
                    p.Outline = Rgb(38, 36, 34);
                    p.Edge = Rgb(52, 49, 46);
                    p.Light = Rgb(168, 162, 154);
                    p.R = 114f; p.G = 109f; p.B = 103f;
                    p.Banded = true;
                    p.Metal = Rgb(196, 204, 214);
                    break;
                default:
                    p.Face = Rgb(78, 49, 30);
                    p.Side = Rgb(55, 36, 26);
                    p.Top = Rgb(111, 73, 44);
                    p.Outline = Rgb(35, 25, 21);
                    p.Edge = Rgb(41, 29, 22);
                    p.Light = Rgb(140, 92, 57);
                    p.R = 158f; p.G = 107f; p.B = 62f;
                    break;
            }
            return p;
        }

        // A small isometric drawer over a soft ground shadow, drawn at 320 px and
        // box-filtered down to the icon size.
        private static Color32[] DrawIcon(int kind)
        {
            // The square canvas is drawn larger than the icon and reduced afterwards, which
            // smooths the edges.
            const int width = 320;
            var pixels = new Color32[width * width];
            Paint c = PaintOf(kind);

            // Soft shadow ellipse centred at (165, 50) with radii 150 by 26; alpha is 45 at its
            // centre and falls to 0 at the rim. Row 0 is the texture's bottom row, so this sits
            // under the box.
            for (int y = 0; y < width; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float nx = (x - 165f) / 150f;
                    float ny = (y - 50f) / 26f;
                    float alpha = nx * nx + ny * ny;
                    if (alpha < 1f)
                        Blend(pixels, x, y, width, new Color32(4, 8, 12, (byte)(45f * (1f - alpha))));
                }
            }

            // Each polygon is four corners given as x, y pairs; the banded panel is inset further
            // so the metal band stroked later does not cover it.
            Vector2[] front = Points(35, 177, 178, 169, 178, 39, 35, 47);
            Vector2[] side = Points(178, 169, 288, 235, 288, 105, 178, 39);
            Vector2[] top = Points(35, 177, 145, 243, 288, 235, 178, 169);
            Vector2[] panel = c.Banded
                ? Points(45, 167, 168, 160, 168, 49, 45, 57)
                : Points(41, 171, 172, 164, 172, 45, 41, 53);

            // Fills overwrite without blending, so the front and then the panel cover any overlap
            // with the faces drawn before them.
            FillPolygon(pixels, width, side, c.Side);
            FillPolygon(pixels, width, top, c.Top);
            FillPolygon(pixels, width, front, c.Face);
            FillPanel(pixels, width, panel, kind, c);

            // Metal bands are drawn before the outlines so the outlines stay on top.
            if (c.Banded)
            {
                StrokePolygon(pixels, width, side, c.Metal, 8f);
                StrokePolygon(pixels, width, top, c.Metal, 8f);
                StrokePolygon(pixels, width, front, c.Metal, 9f);
            }

            StrokePolygon(pixels, width, side, c.Outline, 2.2f);
            StrokePolygon(pixels, width, top, c.Outline, 2.2f);
            StrokePolygon(pixels, width, front, c.Outline, 2.8f);
            StrokePolygon(pixels, width, panel, c.Edge, 2f);
            // A 9 px dark line with a 5 px green line over it, drawn on top of the panel.
            Line(pixels, width, new Vector2(70, 72), new Vector2(146, 69), new Color32(14, 17, 22, 255), 9f);
            Line(pixels, width, new Vector2(72, 72), new Vector2(122, 70), new Color32(96, 196, 84, 255), 5f);
            // Light lines along the front's lower and left edges.
            Line(pixels, width, new Vector2(38, 175), new Vector2(175, 167), c.Light, 1.8f);
            Line(pixels, width, new Vector2(38, 175), new Vector2(38, 53), c.Light, 1.3f);

            // Only pixels with alpha above 24 count, so the faint rim of the shadow does not widen
            // the crop.
            int minX = width, minY = width, maxX = -1, maxY = -1;

            for (int y = 0; y < width; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (pixels[y * width + x].a <= 24)
                        continue;

                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }

            // An empty canvas falls back to cropping the whole 320 x 320 area.
            if (maxX < 0)
                { minX = 0; minY = 0; maxX = 319; maxY = 319; }

            // The crop is a square around the drawn content with a 5 px margin per side. Example:
            // content 254 x 204 gives cropSide 264 and step 264 / 128 = 2.06 source pixels per icon
            // pixel.
            float cropSide = Mathf.Max(maxX - minX + 1, maxY - minY + 1) + 10f;
            // Centres the square crop on the content; it may extend past the canvas, where samples
            // are skipped below.
            float left = (minX + maxX + 1) / 2f - cropSide / 2f;
            float topEdge = (minY + maxY + 1) / 2f - cropSide / 2f;
            float step = cropSide / IconResolution;
            var output = new Color32[IconResolution * IconResolution];

            for (int y = 0; y < IconResolution; y++)
            {
                for (int x = 0; x < IconResolution; x++)
                {
                    int red = 0, green = 0, blue = 0, opaque = 0;

                    // Each icon pixel averages a 3 x 3 grid of sample points; colour is weighted
                    // by alpha so transparent pixels do not darken the edges.
                    for (int yy = 0; yy < 3; yy++)
                    {
                        for (int xx = 0; xx < 3; xx++)
                        {
                            int sourceX = Mathf.FloorToInt(left + (x + (xx + 0.5f) / 3f) * step);
                            int sourceY = Mathf.FloorToInt(topEdge + (y + (yy + 0.5f) / 3f) * step);

                            if (sourceX < 0 || sourceY < 0 || sourceX >= width || sourceY >= width)
                                continue;

                            Color32 s = pixels[sourceY * width + sourceX];
                            red += s.r * s.a; green += s.g * s.a; blue += s.b * s.a; opaque += s.a;
                        }
                    }

                    // Alpha is the nine-sample mean rounded to nearest, so nine opaque samples
                    // give (2295 + 4) / 9 = 255, and samples outside the canvas count as
                    // transparent.
                    output[y * IconResolution + x] = opaque == 0 ? new Color32(0, 0, 0, 0) : new Color32(
                        (byte)((red + opaque / 2) / opaque),
                        (byte)((green + opaque / 2) / opaque),
                        (byte)((blue + opaque / 2) / opaque),
                        (byte)((opaque + 4) / 9));
                }
            }

            return output;
        }

        // Board seams and grain for the wood kinds, veins for black marble, brick courses
        // for grausten and plain noise for stone.
        private static void FillPanel(Color32[] pixels, int width, Vector2[] polygon, int kind, Paint c)
        {
            // Bounding box of the polygon, rounded outward, from which u and v are taken.
            int minX = width, maxX = 0, minY = width, maxY = 0;
            for (int i = 0; i < polygon.Length; i++)
            {
                minX = Mathf.Min(minX, Mathf.FloorToInt(polygon[i].x));
                minY = Mathf.Min(minY, Mathf.FloorToInt(polygon[i].y));
                maxX = Mathf.Max(maxX, Mathf.CeilToInt(polygon[i].x));
                maxY = Mathf.Max(maxY, Mathf.CeilToInt(polygon[i].y));
            }

            // A floor of 1 keeps u and v finite for a degenerate polygon.
            float spanX = Mathf.Max(1f, maxX - minX);
            float spanY = Mathf.Max(1f, maxY - minY);

            for (int y = Mathf.Max(0, minY); y <= Mathf.Min(width - 1, maxY); y++)
            {
                for (int x = Mathf.Max(0, minX); x <= Mathf.Min(width - 1, maxX); x++)
                {
                    // Tests the pixel centre, as FillPolygon does, so the panel covers the same
                    // pixels a fill would.
                    if (!InPolygon(polygon, x + 0.5f, y + 0.5f)) continue;

                    // u and v run from 0 to 1 across the bounding box.
                    float u = (x - minX) / spanX, v = (y - minY) / spanY;
                    // Two Perlin layers, shifted to centre on zero, make coarse and fine
                    // variation; detail stays within about plus or minus 23.
                    float noise = Mathf.PerlinNoise(u * 10f + 3f, v * 10f + 7f) - 0.5f;
                    float fineNoise = Mathf.PerlinNoise(u * 38f + 9f, v * 38f + 31f) - 0.5f;
                    float detail = noise * 31f + fineNoise * 15f;
                    float red = c.R, green = c.G, blue = c.B;

                    if (kind == 0 || kind == 1 || kind == 3)
                    {
                        // Board phase slopes slightly with x, with one board every 26.2 px for
                        // kind 0 and 21 px for the other wood kinds; pixels near a board edge
                        // darken by 29.
                        float phase = (y - x * 0.056f) / (kind == 0 ? 26.2f : 21f);
                        float seam = Mathf.Repeat(phase, 1f);
                        if (seam < 0.042f || seam > 0.982f)
                            detail -= 29f;
                        // Sine grain along v, shifted by the coarse noise; the channel weights 1,
                        // 0.78 and 0.63 keep the wood's hue.
                        detail += Mathf.Sin((v + noise * 0.027f) * 95f) * 4.5f;
                        red += detail; green += detail * 0.78f; blue += detail * 0.63f;
                    }
                    else if (kind == 4)
                    {
                        // cos raised to the 40th power is near 1 only close to whole multiples of
                        // pi, giving thin bright veins, and the low-frequency Perlin term bends
                        // them.
                        float crack = Mathf.PerlinNoise(u * 3f + 21f, v * 3f + 61f);
                        float vein = Mathf.Pow(Mathf.Abs(Mathf.Cos((u * 1.9f + v * 3f + (crack - 0.5f) * 0.85f) * Mathf.PI)), 40f) * 55f;
                        red += detail * 0.4f + vein * 0.82f;
                        green += detail * 0.5f + vein * 0.92f;
                        blue += detail * 0.6f + vein;
                    }
                    else if (kind == 5)
                    {
                        // Three brick rows with every second row shifted half a brick and two
                        // bricks per row; joints are where the row fraction is below 0.05 or the
                        // course fraction below Shell.
                        float rowNumber = v * 3f;
                        float joint = Mathf.Floor(v * 3f) % 2f == 0f ? 0f : 0.5f;
                        float course = u * 2f + joint;
                        if (Mathf.Repeat(rowNumber, 1f) < 0.05f || Mathf.Repeat(course, 1f) < Shell)
                            detail -= 34f;
                        red += detail * 0.9f; green += detail * 0.88f; blue += detail * 0.85f;
                    }
                    else { red += detail; green += detail; blue += detail; }

                    // Every panel pixel is written fully opaque, replacing what the front fill
                    // left there.
                    pixels[y * width + x] = new Color32(ToByte(red), ToByte(green), ToByte(blue), 255);
                }
            }
        }

        private static Color32 Rgb(byte r, byte g, byte b)
        {
            return new Color32(r, g, b, 255);
        }

        /// <summary>
        /// Pairs values into points; an odd trailing value is ignored.
        /// </summary>
        private static Vector2[] Points(params float[] coordinates)
        {
            var points = new Vector2[coordinates.Length / 2];
            for (int i = 0; i < points.Length; i++)
                points[i] = new Vector2(coordinates[i * 2], coordinates[i * 2 + 1]);
            return points;
        }

        /// <summary>
        /// Even-odd ray test: each edge that crosses the horizontal line at py to the right of px
        /// toggles inside. Horizontal edges never pass the first check, so the division cannot be
        /// by zero.
        /// </summary>
        private static bool InPolygon(Vector2[] poly, float px, float py)
        {
            bool inside = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                Vector2 pi = poly[i], pj = poly[j];
                if ((pi.y > py) != (pj.y > py) && px < (pj.x - pi.x) * (py - pi.y) / (pj.y - pi.y) + pi.x)
                    inside = !inside;
            }
            return inside;
        }

        private static void FillPolygon(Color32[] pixels, int width, Vector2[] polygon, Color32 color)
        {
            // Scans only the bounding box clamped to the canvas and overwrites each covered pixel.
            int minX = width, minY = width, maxX = 0, maxY = 0;
            for (int i = 0; i < polygon.Length; i++)
            {
                minX = Mathf.Min(minX, Mathf.FloorToInt(polygon[i].x));
                minY = Mathf.Min(minY, Mathf.FloorToInt(polygon[i].y));
                maxX = Mathf.Max(maxX, Mathf.CeilToInt(polygon[i].x));
                maxY = Mathf.Max(maxY, Mathf.CeilToInt(polygon[i].y));
            }

            for (int y = Mathf.Max(0, minY); y <= Mathf.Min(width - 1, maxY); y++)
            {
                for (int x = Mathf.Max(0, minX); x <= Mathf.Min(width - 1, maxX); x++)
                {
                    if (InPolygon(polygon, x + 0.5f, y + 0.5f))
                        pixels[y * width + x] = color;
                }
            }
        }

        private static void StrokePolygon(Color32[] pixels, int width, Vector2[] polygon, Color32 color, float thickness)
        {
            // The modulo joins the last corner back to the first.
            for (int i = 0; i < polygon.Length; i++)
                Line(pixels, width, polygon[i], polygon[(i + 1) % polygon.Length], color, thickness);
        }

        /// <summary>
        /// Paints every pixel whose centre lies within radius of the segment, so the ends come out
        /// round; bounds are clamped to the canvas.
        /// </summary>
        private static void Line(Color32[] pixels, int width, Vector2 a, Vector2 b, Color32 color, float thickness)
        {
            float radius = thickness / 2f;
            int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.x, b.x) - radius), 0, width - 1);
            int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.x, b.x) + radius), 0, width - 1);
            int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(a.y, b.y) - radius), 0, width - 1);
            int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(a.y, b.y) + radius), 0, width - 1);
            Vector2 direction = b - a;
            // The floor lets a zero-length segment draw a round dot instead of dividing by zero.
            float lengthSquared = Mathf.Max(Vector2.Dot(direction, direction), 0.0001f);

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    float t = Mathf.Clamp01(Vector2.Dot(p - a, direction) / lengthSquared);
                    if (Vector2.Distance(p, a + t * direction) <= radius)
                        pixels[y * width + x] = color;
                }
            }
        }

        /// <summary>
        /// Source-over blend: colour is fg times alpha plus the old colour times (1 - alpha), and
        /// alpha is fg.a plus the old alpha times (1 - alpha); on a transparent pixel the result's
        /// alpha equals fg.a.
        /// </summary>
        private static void Blend(Color32[] pixels, int x, int y, int width, Color32 fg)
        {
            int index = y * width + x;
            Color32 b = pixels[index];
            float alpha = fg.a / 255f;
            float inverse = 1f - alpha;
            pixels[index] = new Color32(
                ToByte(fg.r * alpha + b.r * inverse),
                ToByte(fg.g * alpha + b.g * inverse),
                ToByte(fg.b * alpha + b.b * inverse),
                ToByte(fg.a + b.a * inverse));
        }

        /// <summary>
        /// A piece's meshes, materials and transform chains, measured in the piece's local space.
        /// </summary>
        private sealed class Model
        {
            /// <summary>
            /// Meshes, Materials and Chains are filled in step by Read, with one entry per
            /// renderer.
            /// </summary>
            internal List<Mesh> Meshes = new List<Mesh>(2);
            internal List<Material[]> Materials = new List<Material[]>(2);
            internal List<Link[]> Chains = new List<Link[]>(2);
            /// <summary>
            /// Box around all meshes in the source piece's local space; its centre is what both
            /// Part paths centre on.
            /// </summary>
            internal Bounds Bounds;
            /// <summary>
            /// Per-mesh baked copies at the same indexes as Meshes, or null; tinted copies never
            /// set this.
            /// </summary>
            internal Mesh[] Baked;
            internal bool BakeTried;
            /// <summary>
            /// Set only on tinted copies, and always to an untinted model because Tinted passes
            /// Origin ?? this.
            /// </summary>
            internal Model Origin;
            internal Color Tint = Color.white;
            internal string Source = "";

            /// <summary>
            /// False when there are no meshes, when the mesh and material counts differ, or when a
            /// mesh or its whole material array is null or destroyed; Chains are not checked.
            /// </summary>
            internal bool Alive
            {
                get
                {
                    if (Meshes.Count == 0 || Meshes.Count != Materials.Count)
                        return false;
                    for (int i = 0; i < Meshes.Count; i++)
                    {
                        if (Meshes[i] == null || Materials[i] == null)
                            return false;
                        bool any = false;
                        for (int j = 0; j < Materials[i].Length; j++)
                        {
                            if (Materials[i][j] != null)
                                { any = true; break; }
                        }
                        if (!any)
                            return false;
                    }
                    return true;
                }
            }

            /// <summary>
            /// The copy shares the same list instances and does not copy Baked, so Bake on it goes
            /// to Origin and baked meshes are shared.
            /// </summary>
            internal Model Tinted(Color tint)
            {
                return new Model { Meshes = Meshes, Materials = Materials, Chains = Chains,
                    Bounds = Bounds, Source = Source, Tint = tint, Origin = Origin ?? this };
            }
        }

        /// <summary>
        /// One transform of a mesh's chain under the model root.
        /// </summary>
        private struct Link
        {
            /// <summary>
            /// Local position, rotation and scale of one transform, copied from the prefab when
            /// Read ran.
            /// </summary>
            internal Vector3 P;
            internal Quaternion R;
            internal Vector3 S;
        }
    }
}
