/*
 * Writes each container's name as 3D TextMeshPro text on the container's own surfaces, and adds a
 * clear-name button to the game's rename box. Tick reads the settings into one stamp and drops
 * every tag when the stamp changes. It then refills a small build budget that TakeBuild spends,
 * and steps a rotating slice of All. Build asks LayoutOf for the faces of the label's prefab.
 * Measure and Fit work these out once per prefab from mesh triangles or colliders, then Build
 * creates one TMP child per chosen face through reflection, sharing two materials. The clear
 * button is a clone of the game's Cancel button when that can be made; otherwise DrawClear draws a
 * plain button instead. All measuring goes through shared static scratch lists, so these calls
 * must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

namespace UltimateQOL
{
    // Viet ten ruong len than ruong.
    // Co ba kieu chu: BURNT (chu chay), vang am, va mau tu chon.
    internal static class ChestTags
    {
        /// <summary>
        /// True only when both config entries exist and are enabled; a missing entry counts as off.
        /// </summary>
        internal static bool On
        {
            get
            {
                return Cfg.ChestNameTags != null && Cfg.ChestNameTags.Value
                    && Cfg.RenameContainers != null && Cfg.RenameContainers.Value;
            }
        }

        /// <summary>
        /// Squared in Tick and passed to each label's TagStep as the range.
        /// </summary>
        private const float ShowDistance = 20f;
        /// <summary>
        /// At most this many labels are stepped per Tick; with 100 labels each one is visited about
        /// every fourth frame.
        /// </summary>
        private const int PerFrame = 32;

        /// <summary>
        /// Labels stepped by Tick and rebuilt on a settings change; null entries are skipped
        /// everywhere.
        /// </summary>
        internal static readonly List<ChestLabel> All = new List<ChestLabel>(64);
        /// <summary>
        /// Round-robin position in All; reset to 0 whenever it reaches Count, so it also recovers
        /// when the list shrinks.
        /// </summary>
        private static int _cursor;

        /// <summary>
        /// Current style: -1 when tags are off, 0 burnt, 1 gold, 2 custom colour.
        /// </summary>
        internal static int Style
        {
            get { return _style; }
        }

        /// <summary>
        /// Number of tag builds allowed per frame; Tick refills it and TakeBuild spends it.
        /// </summary>
        private const int BuildsPerFrame = 3;
        private static int _builds;
        private static int _style = -1;            // -1: chua bat
        private static int _stamp = int.MinValue;  // kieu + so mat + mau, doi la phai lam lai
        /// <summary>
        /// Starts equal to GoldColor and is replaced from the packed rgb on every stamp change.
        /// </summary>
        private static Color _custom = new Color(1f, 0.86f, 0.59f, 1f);

        /// <summary>
        /// Which sides get text, 0 to 3, read by the face filter in Build.
        /// </summary>
        private static int _faces;

        /// <summary>
        /// Spends one unit of the per-frame budget; after three successful calls it returns false
        /// until the next Tick refills it.
        /// </summary>
        internal static bool TakeBuild()
        {
            if (_builds <= 0)
            {
                return false;
            }
            _builds--;
            return true;
        }

        /// <summary>
        /// Name of the holder and of every text object; Measure skips mesh filters with this name,
        /// so a tag that is already attached is not measured as part of the chest.
        /// </summary>
        private const string RootName = "UQ_ChestTag";
        /// <summary>
        /// Set by Build: true only when the prefab has no usable layout, false for every other
        /// outcome, including not being ready yet.
        /// </summary>
        internal static bool LastNotAChest;

        /// <summary>
        /// Kept as a plain Object because the TMP font type is only known through reflection.
        /// </summary>
        private static UnityEngine.Object _font;
        /// <summary>
        /// Both materials are made once from the font's material and shared by every tag.
        /// </summary>
        private static Material _burnt;
        private static Material _gold;
        /// <summary>
        /// One flag for both warnings, so only the first of them is ever logged.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Cap on stored corners in Tris, which is 30000 triangles; it stays a multiple of three
        /// because whole triangles are added.
        /// </summary>
        private const int MaxCorners = 90000;

        /// <summary>
        /// The font search is retried at most five times, ten seconds apart.
        /// </summary>
        private static float _nextFontTry;
        private static int _fontTries;
        private static Texture2D _worn;
        private static float _nextDim;

        /// <summary>
        /// -1 makes the next Dim apply its value even if the light has not changed.
        /// </summary>
        private static float _lastDim = -1f;
        private static GameObject _clearBtn;
        private static TextInput _clearFor;
        private static bool _clearFailed;
        private static Component _clearText;
        private static PropertyInfo _clearTextProp;
        /// <summary>
        /// Null when TextMeshPro cannot be found, which makes Ready fail and disables all tags.
        /// </summary>
        private static readonly Type TmpType = AccessTools.TypeByName("TMPro.TextMeshPro");

        /// <summary>
        /// Face layout per prefab name. A null value is cached too, meaning that prefab gets no
        /// tag, so Measure runs at most once per prefab.
        /// </summary>
        private static readonly Dictionary<string, Face[]> Layouts = new Dictionary<string, Face[]>(StringComparer.Ordinal);
        /// <summary>
        /// Scratch lists reused across calls to avoid allocation; their contents are only valid
        /// inside one Measure or Fit call.
        /// </summary>
        private static readonly List<MeshFilter> Meshes = new List<MeshFilter>(16);
        private static readonly List<BoxCollider> Colliders = new List<BoxCollider>(8);
        private static readonly List<Collider> Solids = new List<Collider>(8);
        private static readonly List<float> Depths = new List<float>(9);
        private static readonly List<Vector3> Tris = new List<Vector3>(4096);
        private static readonly List<Vector3> VBuf = new List<Vector3>(1024);
        private static readonly List<int> IBuf = new List<int>(2048);

        internal static void Tick()
        {
            // A dedicated server draws nothing, so neither the tags nor the clear button are
            // handled there.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }

            // Runs before the On check because the clear button depends only on renaming being
            // enabled, not on tags being shown.
            ClearTick();
            int style = -1;
            int faceMode = 0;
            int rgb = 0;
            if (On)
            {
                // Out-of-range config values are clamped, so style is always 0 to 2 and the face
                // mode 0 to 3.
                style = Cfg.ChestNameStyle != null ? Mathf.Clamp(Cfg.ChestNameStyle.Value, 0, 2) : 0;
                faceMode = Cfg.ChestNameFaces != null ? Mathf.Clamp(Cfg.ChestNameFaces.Value, 0, 3) : 0;
                if (style == 2 && Cfg.ChestNameRed != null)
                {
                    // Packs the three 8-bit channels into 24 bits; for example 255, 128, 0 becomes
                    // 0xFF8000.
                    rgb = Mathf.Clamp(Cfg.ChestNameRed.Value, 0, 255) << 16
                        | Mathf.Clamp(Cfg.ChestNameGreen.Value, 0, 255) << 8
                        | Mathf.Clamp(Cfg.ChestNameBlue.Value, 0, 255);
                }
            }

            // Every setting combination gives its own value: (style*4+faces) fits 0 to 11 above
            // the 24 colour bits, and the largest value, 201326591, still fits an int. For example
            // gold with face mode 2 gives 6*16777216 = 100663296. Off is -1, and the initial
            // int.MinValue forces the first Tick to apply.
            int stamp = style < 0 ? -1 : (style * 4 + faceMode) * 16777216 + rgb;
            if (stamp != _stamp)
            {
                _stamp = stamp;
                _style = style;
                _faces = faceMode;
                // For non-custom styles rgb is 0 and gives black here, which Build never uses
                // because it picks BurntColor or GoldColor instead.
                _custom = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
                // Forces the next Dim to run at once and write its value again.
                _lastDim = -1f;
                _nextDim = 0f;
                // Existing tags were built with the old style, colour or faces, so all of them are
                // dropped and get rebuilt by later TagStep calls.
                for (int i = 0; i < All.Count; i++)
                {
                    if (All[i] != null)
                    {
                        All[i].DropTag();
                    }
                }
            }

            // Refilled even when tags are off, so a later switch-on starts with a full budget.
            _builds = BuildsPerFrame;
            if (style < 0 || All.Count == 0)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            Vector3 pos = player.transform.position;
            float range = ShowDistance * ShowDistance;
            // Bounded by All.Count so that no label is stepped twice in one Tick.
            int count = Mathf.Min(PerFrame, All.Count);
            for (int n = 0; n < count; n++)
            {
                if (_cursor >= All.Count)
                {
                    _cursor = 0;
                }

                ChestLabel label = All[_cursor++];
                if (label != null)
                {
                    label.TagStep(pos, range);
                }
            }

            // Runs after the labels are stepped; it limits itself to once every two seconds.
            Dim();
        }

        // Lay cac tam giac cua mesh, doi sang toa do cuc bo cua ruong.
        private static void TakeSurface(Transform root, MeshFilter mf)
        {
            // Unreadable meshes are skipped because their vertices cannot be read on the CPU; once
            // the cap is reached, further meshes add nothing.
            Mesh mesh = mf.sharedMesh;
            if (mesh == null || !mesh.isReadable || Tris.Count >= MaxCorners)
            {
                return;
            }

            VBuf.Clear();
            mesh.GetVertices(VBuf);
            // Mesh local to world to chest root local, so every stored triangle is in the same
            // space as the Face positions.
            Matrix4x4 toRoot = root.worldToLocalMatrix * mf.transform.localToWorldMatrix;
            for (int sub = 0; sub < mesh.subMeshCount; sub++)
            {
                // Lines or points have no surface to hit, so only triangle submeshes are used.
                if (mesh.GetTopology(sub) != MeshTopology.Triangles)
                {
                    continue;
                }

                IBuf.Clear();
                mesh.GetTriangles(IBuf, sub);
                // The cap is checked before each triangle, so Tris never holds a partial triangle.
                for (int i = 0; i + 2 < IBuf.Count && Tris.Count < MaxCorners; i += 3)
                {
                    Tris.Add(toRoot.MultiplyPoint3x4(VBuf[IBuf[i]]));
                    Tris.Add(toRoot.MultiplyPoint3x4(VBuf[IBuf[i + 1]]));
                    Tris.Add(toRoot.MultiplyPoint3x4(VBuf[IBuf[i + 2]]));
                }
            }

            VBuf.Clear();
            IBuf.Clear();
        }

        // Khoang cach toi tam giac gan nhat theo tia, -1 neu khong trung.
        private static float SurfaceHit(Vector3 origin, Vector3 dir)
        {
            // Standard Möller–Trumbore test. Both windings count because negative determinants are
            // kept; dist is in units of dir's length, and Fit always passes a unit direction.
            float best = -1f;
            for (int i = 0; i + 2 < Tris.Count; i += 3)
            {
                Vector3 v0 = Tris[i];
                Vector3 e1 = Tris[i + 1] - v0;
                Vector3 e2 = Tris[i + 2] - v0;
                Vector3 p = Vector3.Cross(dir, e2);
                float det = Vector3.Dot(e1, p);
                // A near-zero determinant means the ray runs parallel to the triangle's plane.
                if (det > -1e-07f && det < 1e-07f)
                {
                    continue;
                }

                float inv = 1f / det;
                Vector3 t = origin - v0;
                float u = Vector3.Dot(t, p) * inv;
                if (u < 0f || u > 1f)
                {
                    continue;
                }

                Vector3 q = Vector3.Cross(t, e1);
                float v = Vector3.Dot(dir, q) * inv;
                if (v < 0f || u + v > 1f)
                {
                    continue;
                }

                float dist = Vector3.Dot(e2, q) * inv;
                // Only hits in front of the origin count, and the closest one wins.
                if (dist > 0f && (best < 0f || dist < best))
                {
                    best = dist;
                }
            }

            return best;
        }

        // Do sau mat ruong tai chin diem doc mat, dat chu sat mat that.
        private static void Fit(ChestLabel c, ref Face f, Vector3 normal, Vector3 along, float full, float lift, float share)
        {
            // Finds where the surface really lies under a planned face and moves the face onto it.
            // Nine points are spread over 96% of the face's full width and probed from 3 units
            // outside along the normal. Triangles from Measure are used when there are any;
            // otherwise the chest's solid colliders are used.
            Transform root = c.transform;
            Solids.Clear();
            c.GetComponentsInChildren<Collider>(false, Solids);
            Depths.Clear();
            float lo = float.MaxValue;
            float hi = float.MinValue;
            // Removes the normal component of the face position; the next steps then replace its
            // along component with the sample's offset.
            Vector3 flat = f.Pos - normal * Vector3.Dot(f.Pos, normal);
            for (int s = 0; s < 9; s++)
            {
                // Offsets run from -0.48*full to +0.48*full in eight equal steps; with full = 1
                // that is -0.48, -0.36 ... 0.48.
                float offset = (s / 8f - 0.5f) * full * 0.96f;
                Vector3 p = flat + along * (Vector3.Dot(f.Pos, along) + offset) - along * Vector3.Dot(flat, along);
                float depth;
                if (Tris.Count > 0)
                {
                    // Probes from 3 units out along the normal, pointing inward; a miss means this
                    // sample does not cross the surface and it is dropped.
                    float hit = SurfaceHit(p + normal * 3f, -normal);
                    if (hit < 0f)
                    {
                        continue;
                    }

                    // p has no normal component, so the surface sits at 3 - hit along the normal;
                    // 3 units out minus a 2.9 hit puts it at 0.1.
                    depth = 3f - hit + Vector3.Dot(p, normal);
                }
                else
                {
                    Vector3 start = root.TransformPoint(p + normal * 3f);
                    // Same probe in world space; a 6-unit range reaches as far past the face plane
                    // as the start is outside it.
                    Ray ray = new Ray(start, -root.TransformDirection(normal));
                    float nearest = float.MaxValue;
                    Vector3 point = Vector3.zero;
                    for (int k = 0; k < Solids.Count; k++)
                    {
                        Collider col = Solids[k];
                        RaycastHit rh;
                        if (col != null && !col.isTrigger && col.Raycast(ray, out rh, 6f) && rh.distance < nearest)
                        {
                            nearest = rh.distance;
                            point = rh.point;
                        }
                    }

                    if (nearest == float.MaxValue)
                    {
                        continue;
                    }

                    depth = Vector3.Dot(root.InverseTransformPoint(point), normal);
                }

                Depths.Add(depth);
                // lo and hi keep only the extreme offsets that hit, so the face shrinks to the
                // part of the side that really has a surface.
                lo = Mathf.Min(lo, offset);
                hi = Mathf.Max(hi, offset);
            }

            Solids.Clear();
            // Fewer than three hits is too little to trust, and the face is dropped.
            if (Depths.Count < 3)
            {
                f.Valid = false;
                return;
            }

            Depths.Sort();
            // Takes the median depth so that a single handle or lock sticking out does not lift
            // the text off the main surface.
            float median = Depths[Depths.Count / 2];
            Depths.Clear();
            float span = hi - lo;
            // span is measured on the 0.96-scaled offsets, so dividing by 0.96 restores the real
            // extent, and share keeps the layout's proportion. With full = 1 and all nine hits,
            // span is 0.96 and share 0.8 gives 0.8, the same as the planned width.
            float width = Mathf.Min(f.Size.x, span * share / 0.96f);
            if (width < 0.15f)
            {
                f.Valid = false;
                return;
            }

            float mid = (lo + hi) * 0.5f;
            Vector3 pos = f.Pos;
            pos += along * mid;
            // Sets the normal coordinate to the median surface plus lift, whatever it was before.
            pos += normal * (median + lift - Vector3.Dot(pos, normal));
            f.Pos = pos;
            // Height shrinks with width but less strongly: a width cut from 0.8 to 0.4 keeps 0.5 +
            // 0.25 = 75% of the height.
            f.Size = new Vector2(width, f.Size.y * Mathf.Min(1f, width / Mathf.Max(0.01f, f.Size.x) + 0.25f));
        }

        private static Face[] LayoutOf(ChestLabel c)
        {
            // Keyed by prefab name, so all copies of one container share a single measurement.
            string kind = Utils.GetPrefabName(c.gameObject);
            Face[] faces;
            if (Layouts.TryGetValue(kind, out faces))
            {
                return faces;
            }

            faces = Measure(c, kind);
            Layouts[kind] = faces;
            return faces;
        }

        private static Face[] Measure(ChestLabel c, string kind)
        {
            Tris.Clear();
            try
            {
                // Anything under a Vagon or Ship, or with an Incinerator, gets no tag.
                if (c.GetComponentInParent<Vagon>() != null || c.GetComponentInParent<Ship>() != null
                    || c.GetComponent<Incinerator>() != null)
                {
                    return null;
                }

                Transform root = c.transform;
                Meshes.Clear();
                c.GetComponentsInChildren<MeshFilter>(false, Meshes);

                // First pass: finds the largest mesh volume, used as the yardstick in the second
                // pass.
                float biggest = 0f;
                for (int i = 0; i < Meshes.Count; i++)
                {
                    MeshFilter mf = Meshes[i];
                    if (mf == null || mf.sharedMesh == null || mf.transform.name == RootName)
                    {
                        continue;
                    }

                    Vector3 size = Vector3.Scale(mf.sharedMesh.bounds.size, mf.transform.lossyScale);
                    biggest = Mathf.Max(biggest, Mathf.Abs(size.x * size.y * size.z));
                }

                bool have = false;
                Bounds box = default(Bounds);
                for (int i = 0; i < Meshes.Count; i++)
                {
                    MeshFilter mf = Meshes[i];
                    if (mf == null || mf.sharedMesh == null || mf.transform.name == RootName)
                    {
                        continue;
                    }

                    Bounds mb = mf.sharedMesh.bounds;
                    Vector3 size = Vector3.Scale(mb.size, mf.transform.lossyScale);
                    // Surfaces are gathered before the size filter, so small parts still count for
                    // Fit's probes even when they do not widen the box.
                    TakeSurface(root, mf);
                    // Meshes under a quarter of the biggest volume are left out of the box; with a
                    // 1.0 volume body, a 0.2 volume latch is left out.
                    if (Mathf.Abs(size.x * size.y * size.z) < biggest * 0.25f)
                    {
                        continue;
                    }

                    // The bits of k pick the minus or plus extent on each axis, giving all eight
                    // box corners, each carried into chest-root space.
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 corner = mb.center + new Vector3(
                            (k & 1) == 0 ? -mb.extents.x : mb.extents.x,
                            (k & 2) == 0 ? -mb.extents.y : mb.extents.y,
                            (k & 4) == 0 ? -mb.extents.z : mb.extents.z);
                        Vector3 local = root.InverseTransformPoint(mf.transform.TransformPoint(corner));
                        if (!have)
                        {
                            box = new Bounds(local, Vector3.zero);
                            have = true;
                        }
                        else
                        {
                            box.Encapsulate(local);
                        }
                    }
                }

                Meshes.Clear();
                // Without any mesh, solid box colliders give the box instead; triggers are left
                // out.
                if (!have)
                {
                    Colliders.Clear();
                    c.GetComponentsInChildren<BoxCollider>(false, Colliders);
                    for (int i = 0; i < Colliders.Count; i++)
                    {
                        BoxCollider bc = Colliders[i];
                        if (bc == null || bc.isTrigger)
                        {
                            continue;
                        }

                        for (int k = 0; k < 8; k++)
                        {
                            Vector3 corner = bc.center + Vector3.Scale(bc.size * 0.5f, new Vector3(
                                (k & 1) == 0 ? -1f : 1f,
                                (k & 2) == 0 ? -1f : 1f,
                                (k & 4) == 0 ? -1f : 1f));
                            Vector3 local = root.InverseTransformPoint(bc.transform.TransformPoint(corner));
                            if (!have)
                            {
                                box = new Bounds(local, Vector3.zero);
                                have = true;
                            }
                            else
                            {
                                box.Encapsulate(local);
                            }
                        }
                    }

                    Colliders.Clear();
                }

                Vector3 dims = box.size;
                // Boxes smaller than 0.25 by 0.2 by 0.25 or larger than 4 on any side are not
                // treated as containers.
                if (!have || dims.x < 0.25f || dims.y < 0.2f || dims.z < 0.25f || dims.x > 4f || dims.y > 4f || dims.z > 4f)
                {
                    return null;
                }

                // A prefab name containing "barrel" gets one flat face on top: 68% of the smaller
                // horizontal size wide, and 0.42 of that tall.
                if (kind.IndexOf("barrel", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    float w = Mathf.Min(dims.x, dims.z) * 0.68f;
                    Face top = default(Face);
                    top.Pos = new Vector3(box.center.x, box.max.y + 0.012f, box.center.z);
                    // Turns the text to lie flat and face upward.
                    top.Rot = Quaternion.Euler(90f, 180f, 0f);
                    top.Size = new Vector2(w, w * 0.42f);
                    top.Valid = true;
                    Fit(c, ref top, Vector3.up, Vector3.right, Mathf.Min(dims.x, dims.z), 0.012f, 0.68f);
                    if (!top.Valid)
                    {
                        return null;
                    }

                    return new Face[] { top };
                }

                // Text is 20% of the box height tall; the front and back sit at 24% of the height,
                // the sides at 30%.
                float height = dims.y * 0.2f;
                float frontY = box.min.y + dims.y * 0.24f;
                float sideY = box.min.y + dims.y * 0.3f;

                // The order matters: Build's face filter reads index 0 as +z, 1 as +x, 2 as -x and
                // 3 as -z. Each face sits 0.012 outside the box, and Fit uses the same lift.
                Face f0 = default(Face);
                f0.Pos = new Vector3(box.center.x, frontY, box.max.z + 0.012f);
                f0.Rot = Quaternion.Euler(0f, 180f, 0f);
                f0.Size = new Vector2(dims.x * 0.8f, height);

                Face f1 = default(Face);
                f1.Pos = new Vector3(box.max.x + 0.012f, sideY, box.center.z);
                f1.Rot = Quaternion.Euler(0f, -90f, 0f);
                f1.Size = new Vector2(dims.z * 0.78f, height);

                Face f2 = default(Face);
                f2.Pos = new Vector3(box.min.x - 0.012f, sideY, box.center.z);
                f2.Rot = Quaternion.Euler(0f, 90f, 0f);
                f2.Size = new Vector2(dims.z * 0.78f, height);

                Face f3 = default(Face);
                f3.Pos = new Vector3(box.center.x, frontY, box.min.z - 0.012f);
                f3.Rot = Quaternion.Euler(0f, 0f, 0f);
                f3.Size = new Vector2(dims.x * 0.8f, height);

                f0.Valid = f1.Valid = f2.Valid = f3.Valid = true;
                Fit(c, ref f0, Vector3.forward, Vector3.right, dims.x, 0.012f, 0.8f);
                Fit(c, ref f1, Vector3.right, Vector3.forward, dims.z, 0.012f, 0.78f);
                Fit(c, ref f2, Vector3.left, Vector3.forward, dims.z, 0.012f, 0.78f);
                Fit(c, ref f3, Vector3.back, Vector3.right, dims.x, 0.012f, 0.8f);
                // Kept when any single side fits; sides that fail stay in the array with Valid
                // false.
                if (!f0.Valid && !f1.Valid && !f2.Valid && !f3.Valid)
                {
                    return null;
                }

                return new Face[] { f0, f1, f2, f3 };
            }
            catch (Exception ex)
            {
                // The null returned here is cached by LayoutOf, so a prefab that throws is not
                // measured again.
                Plugin.Warn("Chest name on the chest (" + kind + "): " + ex.Message);
                return null;
            }
            finally
            {
                // Tris is emptied even on failure; a buffer grown past 16384 by a large mesh is
                // cut back to 4096 to free the memory.
                Tris.Clear();
                if (Tris.Capacity > 16384)
                {
                    Tris.Capacity = 4096;
                }
            }
        }

        /// <summary>
        /// Lets the font search start before the first tag is built.
        /// </summary>
        internal static void WarmFont()
        {
            if (On)
            {
                Ready();
            }
        }

        private static readonly Type FontType = AccessTools.TypeByName("TMPro.TMP_FontAsset");

        private static readonly Dictionary<string, PropertyInfo> Props = new Dictionary<string, PropertyInfo>(StringComparer.Ordinal);

        /// <summary>
        /// True once a TMP font asset has been found. The search runs at most five times, ten
        /// seconds apart, and an exception counts as one failed try.
        /// </summary>
        private static bool Ready()
        {
            if (TmpType == null || FontType == null)
            {
                return false;
            }

            if (_font == null && _fontTries < 5 && Time.unscaledTime >= _nextFontTry)
            {
                _fontTries++;
                _nextFontTry = Time.unscaledTime + 10f;
                try
                {
                    Object serif = null, bold = null, any = null;
                    foreach (Object o in Resources.FindObjectsOfTypeAll(FontType))
                    {
                        if (o == null)
                        {
                            continue;
                        }
                        if (any == null)
                        {
                            any = o;
                        }
                        // Prefers a font whose name holds "Averia" and "Bold", then any "Averia",
                        // then the first font asset found.
                        if (o.name.IndexOf("Averia", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (serif == null)
                            {
                                serif = o;
                            }
                            if (bold == null && o.name.IndexOf("Bold", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                bold = o;
                            }
                        }
                    }

                    _font = bold ?? serif ?? any;
                    if (_font != null)
                    {
                        Plugin.Log("Chest name on the chest: using the font " + _font.name + ".");
                        DefaultFont(_font);
                    }
                }
                catch
                {
                    _font = null;
                }

                // Warns once, after the fifth failed try.
                if (_font == null && _fontTries >= 5 && !_warned)
                {
                    _warned = true;
                    Plugin.Warn("Chest name on the chest: no font of the game was found; the names are not written on chests.");
                }
            }

            return _font != null;
        }

        /// <summary>
        /// Makes the burnt and gold materials once, from the material the new TMP component got
        /// with its font or, failing that, from the font asset's own material field or property.
        /// Build sets the font and activates the object before calling this.
        /// </summary>
        private static bool Looks(Component tmp)
        {
            if (_burnt != null && _gold != null)
            {
                return true;
            }

            Material looked = null;
            try
            {
                PropertyInfo pi = AccessTools.Property(TmpType, "fontSharedMaterial");
                looked = pi == null ? null : pi.GetValue(tmp, null) as Material;
                if (looked == null)
                {
                    FieldInfo fi = AccessTools.Field(FontType, "material");
                    PropertyInfo pp = fi == null ? AccessTools.Property(FontType, "material") : null;
                    looked = fi != null ? fi.GetValue(_font) as Material
                        : pp != null ? pp.GetValue(_font, null) as Material
                        : null;
                }
            }
            catch
            {
                looked = null;
            }

            if (looked == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Warn("Chest name on the chest: the font has no material; the names are not written on chests.");
                }

                return false;
            }

            _burnt = Look(looked, true);
            _gold = Look(looked, false);
            return true;
        }

        private static Material Look(Material source, bool burnt)
        {
            // Works on a copy, so the font's own material used by other text is not changed.
            Material look = new Material(source);
            look.name = burnt ? "UQ_ChestTag_Burnt" : "UQ_ChestTag_Gold";
            // Not saved and not unloaded with a scene; the material lives until it is destroyed
            // explicitly.
            look.hideFlags = HideFlags.HideAndDontSave;

            // Outline, underlay and glow are turned off so the text looks painted rather than like
            // UI text.
            if (look.HasProperty("_OutlineWidth"))
            {
                look.SetFloat("_OutlineWidth", 0f);
            }

            if (look.HasProperty("_UnderlayColor"))
            {
                look.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0f));
            }

            if (look.HasProperty("_GlowPower"))
            {
                look.SetFloat("_GlowPower", 0f);
            }

            // Burnt text is made slightly bolder and gets the worn mask, stretched 1.6 times
            // across.
            if (burnt && look.HasProperty("_FaceDilate"))
            {
                look.SetFloat("_FaceDilate", 0.06f);
            }

            if (burnt && look.HasProperty("_FaceTex"))
            {
                look.SetTexture("_FaceTex", Worn());
                look.SetTextureScale("_FaceTex", new Vector2(1.6f, 1f));
            }

            return look;
        }

        private static readonly Color BurntColor = new Color(0.16f, 0.095f, 0.045f, 0.82f);
        private static readonly Color GoldColor = new Color(1f, 0.86f, 0.59f, 1f);

        // Van go mon cho kieu chu chay.
        private static Texture2D Worn()
        {
            // Built once and shared by every burnt material.
            if (_worn != null)
            {
                return _worn;
            }

            // An alpha-only mask: colour stays white, so the face colour is kept and only coverage
            // changes.
            Texture2D t = new Texture2D(128, 48, TextureFormat.RGBA32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Bilinear;

            Color32[] px = new Color32[128 * 48];
            // Fixed seed, so the texture is identical on every run.
            System.Random rng = new System.Random(7177);
            // Each grid has one cell more than the range it is sampled over (0 to 16 and 0 to 6
            // for A), so the next cell is always in range; B gives a finer second layer.
            float[] gridA = new float[17 * 7];
            float[] gridB = new float[33 * 13];
            for (int i = 0; i < gridA.Length; i++)
            {
                gridA[i] = (float)rng.NextDouble();
            }

            for (int i = 0; i < gridB.Length; i++)
            {
                gridB[i] = (float)rng.NextDouble();
            }

            for (int y = 0; y < 48; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float n = 0.65f * Noise(gridA, 17, x / 128f * 16f, y / 48f * 6f)
                        + 0.35f * Noise(gridB, 33, x / 128f * 32f, y / 48f * 12f);

                    // Noise at 0.30 or below leaves 30% alpha and 0.62 or above leaves full alpha,
                    // with a smooth ramp between.
                    float cov = Mathf.Lerp(0.30f, 1.00f, Mathf.SmoothStep(0.30f, 0.62f, n));
                    px[y * 128 + x] = new Color32(255, 255, 255, (byte)(cov * 255f));
                }
            }

            // Nine scratches of 10 to 35 pixels each; the positions wrap around the edges to match
            // the repeat mode, and every pixel hit keeps 45% of its alpha.
            for (int k = 0; k < 9; k++)
            {
                int cx = rng.Next(128);
                int cy = rng.Next(48);
                int len = 10 + rng.Next(26);
                float dx = (float)(rng.NextDouble() * 2 - 1);
                float dy = (float)(rng.NextDouble() * 0.6 - 0.3);
                for (int s = 0; s < len; s++)
                {
                    int x = ((cx + Mathf.RoundToInt(dx * s)) % 128 + 128) % 128;
                    int y = ((cy + Mathf.RoundToInt(dy * s)) % 48 + 48) % 48;
                    Color32 p = px[y * 128 + x];
                    p.a = (byte)(p.a * 0.45f);
                    px[y * 128 + x] = p;
                }
            }

            t.SetPixels32(px);
            // No mipmaps; making it non-readable drops the CPU copy of the pixels.
            t.Apply(false, true);
            _worn = t;
            return t;
        }

        private static float Noise(float[] g, int gw, float x, float y)
        {
            // Bilinear value noise with smoothstep weights 3f²-2f³; indices are clamped to the
            // last row and column of the grid.
            int x0 = (int)x, y0 = (int)y;
            float fx = x - x0, fy = y - y0;
            fx = fx * fx * (3 - 2 * fx);
            fy = fy * fy * (3 - 2 * fy);
            int gh = g.Length / gw;
            int x1 = Mathf.Min(x0 + 1, gw - 1), y1 = Mathf.Min(y0 + 1, gh - 1);
            x0 = Mathf.Min(x0, gw - 1); y0 = Mathf.Min(y0, gh - 1);
            float a = Mathf.Lerp(g[y0 * gw + x0], g[y0 * gw + x1], fx);
            float b = Mathf.Lerp(g[y1 * gw + x0], g[y1 * gw + x1], fx);
            return Mathf.Lerp(a, b, fy);
        }

        // Lam toi chu vang theo anh sang moi truong.
        private static void Dim()
        {
            // Only the gold and custom styles, which both use _gold, are dimmed; the check runs at
            // most every two seconds.
            if (_gold == null || _style < 1 || Time.unscaledTime < _nextDim)
            {
                return;
            }

            _nextDim = Time.unscaledTime + 2f;
            Color amb = RenderSettings.ambientLight;
            // Luma weights: an ambient light with luma 0.25 gives 0.30 + 0.4 = 0.70; luma 0.4375
            // or more gives full brightness.
            float lum = amb.r * 0.30f + amb.g * 0.59f + amb.b * 0.11f;
            float c = Mathf.Clamp(0.30f + lum * 1.6f, 0.30f, 1f);
            // Changes under 0.02 are ignored so the shared material is not rewritten for flicker.
            if (Mathf.Abs(c - _lastDim) < 0.02f)
            {
                return;
            }

            _lastDim = c;
            if (_gold.HasProperty("_FaceColor"))
            {
                // This writes the shared material, so every gold and custom tag dims together.
                _gold.SetColor("_FaceColor", new Color(c, c, c, 1f));
            }
        }

        /// <summary>
        /// Writes a property by name through reflection. Lookups are cached by name alone, so the
        /// type of the first component passed decides the lookup for every later one; missing or
        /// read-only properties are cached as null and skipped.
        /// </summary>
        private static void Set(Component c, string name, object value)
        {
            try
            {
                PropertyInfo pi;
                if (!Props.TryGetValue(name, out pi))
                {
                    pi = AccessTools.Property(c.GetType(), name);
                    if (pi != null && !pi.CanWrite)
                    {
                        pi = null;
                    }

                    Props[name] = pi;
                }

                if (pi == null)
                {
                    return;
                }

                Type pt = pi.PropertyType;
                if (value != null && !pt.IsInstanceOfType(value))
                {
                    // Lets ints stand in for enum values (as with alignment and wrapping) and
                    // converts other values, such as float to double, through Convert.
                    value = pt.IsEnum ? Enum.ToObject(pt, value) : Convert.ChangeType(value, pt);
                }

                pi.SetValue(c, value, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Creates the holder with one TMP child per chosen valid face and returns it; the caller
        /// owns the holder. It returns null when tags are off, TMP or the font is not ready, the
        /// prefab has no layout, or any step fails. Every face may be filtered out, in which case
        /// the holder comes back with no children.
        /// </summary>
        internal static UnityEngine.GameObject Build(ChestLabel c, string text)
        {
            LastNotAChest = false;
            if (_style < 0 || !Ready())
            {
                return null;
            }

            ChestTags.Face[] faces = LayoutOf(c);
            if (faces == null)
            {
                LastNotAChest = true;
                return null;
            }

            UnityEngine.GameObject holder = new UnityEngine.GameObject(RootName);
            holder.transform.SetParent(c.transform, false);

            // On the first build both materials are still null; they are read again after Looks
            // creates them.
            UnityEngine.Material material = _style == 0 ? _burnt : _gold;
            UnityEngine.Color color = _style == 0 ? BurntColor : _style == 1 ? GoldColor : _custom;
            try
            {
                bool single = faces.Length == 1;
                for (int i = 0; i < faces.Length; i++)
                {
                    // Face modes: 0 skips the back, 1 keeps only the front, 2 keeps only the two
                    // sides, 3 keeps all four. A barrel's single face is always kept.
                    if (!single && (_faces == 0 && i == 3 || _faces == 1 && i != 0 || _faces == 2 && (i == 0 || i == 3)))
                    {
                        continue;
                    }

                    ChestTags.Face f = faces[i];
                    if (!f.Valid)
                    {
                        continue;
                    }

                    UnityEngine.GameObject go = new UnityEngine.GameObject(RootName);
                    // Inactive while the transform and font are set; it is activated only after
                    // the font has been assigned.
                    go.SetActive(false);
                    go.transform.SetParent(holder.transform, false);

                    UnityEngine.Component tmp = go.AddComponent(TmpType);
                    if (tmp == null)
                    {
                        UnityEngine.Object.Destroy(holder);
                        return null;
                    }

                    go.transform.localPosition = f.Pos;
                    go.transform.localRotation = f.Rot;
                    go.transform.localScale = UnityEngine.Vector3.one;

                    // The font must be in place before Looks, which copies the material the
                    // component got from this font.
                    Set(tmp, "font", _font);
                    go.SetActive(true);

                    if (!Looks(tmp))
                    {
                        UnityEngine.Object.Destroy(holder);
                        return null;
                    }

                    if (material == null)
                    {
                        material = _style == 0 ? _burnt : _gold;
                    }

                    Set(tmp, "fontSharedMaterial", material);
                    Set(tmp, "enableAutoSizing", true);
                    Set(tmp, "fontSizeMin", 0.05f);
                    // The largest size is nine times the face height, with a floor of 0.1;
                    // auto-sizing then shrinks the text down to 0.05 to fit the rect. A height of
                    // 0.16 allows up to 1.44.
                    Set(tmp, "fontSizeMax", Mathf.Max(0.1f, f.Size.y * 9f));
                    // Both the older bool and the newer mode are written; whichever this TMP
                    // version lacks is skipped by Set.
                    Set(tmp, "enableWordWrapping", false);
                    Set(tmp, "textWrappingMode", 0);
                    Set(tmp, "alignment", (int)TextAlignmentOptions.Center);
                    Set(tmp, "richText", false);

                    if (_style == 0)
                    {
                        // Paragraph mapping spreads the worn texture across the whole name instead
                        // of repeating it per letter.
                        Set(tmp, "horizontalMapping", (int)TextureMappingOptions.Paragraph);
                        Set(tmp, "verticalMapping", (int)TextureMappingOptions.Paragraph);
                    }

                    Set(tmp, "color", color);
                    Set(tmp, "text", text);

                    UnityEngine.RectTransform rt = go.GetComponent<UnityEngine.RectTransform>();
                    if (rt != null)
                    {
                        rt.sizeDelta = f.Size;
                    }

                    UnityEngine.MeshRenderer mr = go.GetComponent<UnityEngine.MeshRenderer>();
                    if (mr != null)
                    {
                        // Shadows and probes are turned off so the text does not darken or reflect
                        // its surroundings.
                        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        mr.receiveShadows = false;
                        mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                        mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A failure part way through destroys the partial holder with every child made so
                // far.
                UnityEngine.Object.Destroy(holder);
                Plugin.Warn("Chest name on the chest: " + ex.Message);
                return null;
            }

            return holder;
        }

        // Dat font cua game lam font mac dinh cua TextMeshPro neu chua co.
        private static void DefaultFont(UnityEngine.Object font)
        {
            // Sets the game font as TMP's default only when no default has been set, and only when
            // the field's type accepts it.
            try
            {
                Type cfg = AccessTools.TypeByName("TMPro.TMP_Settings");
                if (cfg == null)
                {
                    return;
                }

                PropertyInfo inst = cfg.GetProperty("instance", BindingFlags.Public | BindingFlags.Static);
                FieldInfo def = AccessTools.Field(cfg, "m_defaultFontAsset");
                object o = inst == null ? null : inst.GetValue(null, null);
                if (o == null || def == null || !def.FieldType.IsInstanceOfType(font))
                {
                    return;
                }

                if (def.GetValue(o) as UnityEngine.Object == null)
                {
                    def.SetValue(o, font);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads TextInput's m_queuedSign, the receiver now being edited; it is null when the field
        /// is absent, which turns both clear-button paths off.
        /// </summary>
        private static readonly AccessTools.FieldRef<TextInput, TextReceiver> Queued = QueuedRef();
        private static readonly List<Component> UiParts = new List<Component>(32);

        private static AccessTools.FieldRef<TextInput, TextReceiver> QueuedRef()
        {
            try
            {
                return AccessTools.Field(typeof(TextInput), "m_queuedSign") == null
                    ? null
                    : AccessTools.FieldRefAccess<TextInput, TextReceiver>("m_queuedSign");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The rename input field, used by Place to keep the cloned button clear of it.
        /// </summary>
        private static readonly FieldInfo InputField = AccessTools.Field(typeof(TextInput), "m_inputField");

        // Nut du phong, chi ve khi khong chep duoc nut Cancel cua game.
        internal static void DrawClear()
        {
            // Runs only after MakeClear has given up, so the two buttons never show together.
            if (!_clearFailed)
            {
                return;
            }

            if (Cfg.RenameContainers == null || !Cfg.RenameContainers.Value || Queued == null)
            {
                return;
            }

            TextInput ti = TextInput.instance;
            if (ti == null || !TextInput.IsVisible() || ti.m_panel == null)
            {
                return;
            }

            ChestLabel cur = Queued(ti) as ChestLabel;
            // Shown only while the rename box edits a container label that already has a name.
            if (cur == null || string.IsNullOrEmpty(cur.GetText()))
            {
                return;
            }

            Rect p;
            if (!QolUi.ScreenRect(ti.m_panel.transform, out p) || p.width < ShowDistance)
            {
                return;
            }

            float s = QolUi.Scale;
            float bw = 190f * s, bh = 34f * s;
            // 190 by 34 scaled pixels, centred under the panel 10 scaled pixels below it, and kept
            // at least 4 pixels above the screen's bottom edge.
            Rect r = new Rect(p.center.x - bw * 0.5f, Mathf.Min(p.yMax + 10f * s, Screen.height - bh - 4f), bw, bh);
            QolUi.GameLook = true;
            bool clicked;
            try
            {
                clicked = QolUi.Button(r, Translation.T("chest_clear"), 0, true);
            }
            finally
            {
                // Restored in finally so a failing button draw does not leave the game look
                // switched on.
                QolUi.GameLook = false;
            }

            if (!clicked)
            {
                return;
            }

            // Clears the name first so it is gone even if hiding the box fails.
            cur.SetText("");
            try
            {
                ti.Hide();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Shows or hides the cloned Cancel button to match the rename box, creating it when the
        /// box's TextInput has changed.
        /// </summary>
        private static void ClearTick()
        {
            TextInput ti = TextInput.instance;
            bool show = false;
            if (ti != null && Queued != null && Cfg.RenameContainers != null
                && Cfg.RenameContainers.Value && TextInput.IsVisible())
            {
                ChestLabel cur = Queued(ti) as ChestLabel;
                show = cur != null && !string.IsNullOrEmpty(cur.GetText());
            }

            if (!show)
            {
                // Hidden whenever the box is closed, not editing a label, or the label has no name
                // yet.
                if (_clearBtn != null && _clearBtn.activeSelf)
                {
                    _clearBtn.SetActive(false);
                }

                return;
            }

            if (_clearBtn == null || _clearFor != ti)
            {
                // After a failure no new clone is tried; DrawClear takes over.
                if (_clearFailed)
                {
                    return;
                }

                MakeClear(ti);
                if (_clearBtn == null)
                {
                    return;
                }
            }

            if (!_clearBtn.activeSelf)
            {
                _clearBtn.SetActive(true);
                // The label is written again each time the button appears, so a change of language
                // shows up.
                ClearLabel();
            }
        }

        /// <summary>
        /// The cloned button's only listener. MakeClear finds it through its name string, so the
        /// name must stay as it is.
        /// </summary>
        private static void ClearClicked()
        {
            try
            {
                TextInput ti = TextInput.instance;
                ChestLabel cur = ti == null || Queued == null ? null : Queued(ti) as ChestLabel;
                if (cur == null)
                {
                    return;
                }

                cur.SetText("");
                ti.Hide();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Errors are swallowed, since a failed label write only leaves the copied Cancel text
        /// showing.
        /// </summary>
        private static void ClearLabel()
        {
            try
            {
                if (_clearText != null && _clearTextProp != null)
                {
                    _clearTextProp.SetValue(_clearText, Translation.T("chest_clear"), null);
                }
            }
            catch
            {
            }
        }

        // Tim nut trong panel co su kien luu san goi ham ten handler.
        private static Component FindButton(GameObject panel, string handler, out PropertyInfo onClick)
        {
            // Searches inactive children too and returns the first Button whose inspector-set
            // listeners call the named method. The type is matched by its name alone, and onClick
            // is returned for MakeClear to write.
            onClick = null;
            UiParts.Clear();
            panel.GetComponentsInChildren<Component>(true, UiParts);
            Component found = null;
            for (int i = 0; i < UiParts.Count && found == null; i++)
            {
                Component c = UiParts[i];
                if (c == null || c.GetType().Name != "Button")
                {
                    continue;
                }

                PropertyInfo oc = c.GetType().GetProperty("onClick", BindingFlags.Public | BindingFlags.Instance);
                UnityEventBase ev = oc == null ? null : oc.GetValue(c, null) as UnityEventBase;
                if (ev == null)
                {
                    continue;
                }

                for (int k = 0; k < ev.GetPersistentEventCount(); k++)
                {
                    if (ev.GetPersistentMethodName(k) == handler)
                    {
                        found = c;
                        onClick = oc;
                        break;
                    }
                }
            }

            UiParts.Clear();
            return found;
        }

        // Chep nut Cancel cua game thanh nut xoa ten.
        private static void MakeClear(TextInput ti)
        {
            // Recorded first so ClearTick sees this TextInput as handled even when making the
            // clone fails.
            _clearFor = ti;
            _clearBtn = null;
            try
            {
                if (ti.m_panel == null)
                {
                    _clearFailed = true;
                    return;
                }

                PropertyInfo cancelClick, okClick;
                Component cancel = FindButton(ti.m_panel, "OnCancel", out cancelClick);
                Component ok = FindButton(ti.m_panel, "OnEnter", out okClick);
                if (cancel == null || cancelClick == null || !cancelClick.CanWrite)
                {
                    _clearFailed = true;
                    Plugin.Log("Chest name: the rename box has no Cancel button to copy; a simple button is used.");
                    return;
                }

                // A copy of Cancel keeps the game's look and sits beside it under the same parent;
                // it stays inactive until ClearTick shows it.
                GameObject clone = UnityEngine.Object.Instantiate(cancel.gameObject, cancel.transform.parent);
                clone.name = "UQ_ClearName";
                clone.SetActive(false);

                Component cc = clone.GetComponent(cancel.GetType());
                // A fresh event replaces the cloned onClick, dropping the copied call to the
                // game's cancel handler so only ClearClicked runs.
                object ev = Activator.CreateInstance(cancelClick.PropertyType);
                MethodInfo add = cancelClick.PropertyType.GetMethod("AddListener");
                ParameterInfo[] addArgs = add == null ? null : add.GetParameters();

                if (cc == null || addArgs == null || addArgs.Length != 1)
                {
                    UnityEngine.Object.Destroy(clone);
                    _clearFailed = true;
                    return;
                }

                // The delegate type is taken from AddListener's single parameter, so it matches
                // whatever action type that event expects.
                add.Invoke(ev, new object[]
                {
                    Delegate.CreateDelegate(addArgs[0].ParameterType,
                        typeof(ChestTags).GetMethod("ClearClicked", BindingFlags.NonPublic | BindingFlags.Static))
                });
                cancelClick.SetValue(cc, ev, null);

                // Nhan la thanh phan chu gan goc nhat cua nut.
                _clearText = null;
                _clearTextProp = null;
                // Picks the text component closest to the clone's root; on a tie the first one
                // found is kept.
                int best = int.MaxValue;
                UiParts.Clear();
                clone.GetComponentsInChildren<Component>(true, UiParts);
                for (int i = 0; i < UiParts.Count; i++)
                {
                    Component tx = UiParts[i];
                    if (tx == null)
                    {
                        continue;
                    }

                    Type tt = tx.GetType();
                    // Any type whose name contains Text or TMP and that has a writable string text
                    // property counts as a label.
                    if (!(tt.Name.Contains("Text") || tt.Name.Contains("TMP")))
                    {
                        continue;
                    }

                    PropertyInfo text = tt.GetProperty("text", BindingFlags.Public | BindingFlags.Instance);
                    if (text == null || text.PropertyType != typeof(string) || !text.CanWrite)
                    {
                        continue;
                    }

                    int depth = 0;
                    for (Transform t = tx.transform; t != null && t != clone.transform; t = t.parent)
                    {
                        depth++;
                    }

                    if (depth < best)
                    {
                        best = depth;
                        _clearText = tx;
                        _clearTextProp = text;
                    }
                }

                UiParts.Clear();
                // Placement happens while the clone is still inactive; the input field is passed
                // so the button can be narrowed to stay beside it.
                Place(clone, cancel, ok, InputField == null ? null : InputField.GetValue(ti) as Component);

                _clearBtn = clone;
                ClearLabel();
            }
            catch (Exception ex)
            {
                _clearFailed = true;
                Plugin.Warn("Chest name: could not make the clear button: " + ex.Message);
            }
        }

        // Dat nut ben trai nut Cancel, cach mot khoang bang khoang giua Cancel va OK.
        private static void Place(GameObject clone, Component cancel, Component ok, Component field)
        {
            // Puts the button to the left of Cancel, separated by the same gap Cancel has to OK.
            // The corners are read in the parent's space: index 0 is bottom-left, index 3
            // bottom-right.
            RectTransform rt = clone.transform as RectTransform;
            RectTransform can = cancel.transform as RectTransform;
            RectTransform parent = cancel.transform.parent as RectTransform;
            if (rt == null || can == null || parent == null)
            {
                return;
            }

            Vector3[] w = new Vector3[4];
            can.GetWorldCorners(w);
            float cancelX = parent.InverseTransformPoint(w[0]).x;
            float rightX = parent.InverseTransformPoint(w[3]).x;

            // The 10-unit default applies when there is no OK button or OK is not to the right of
            // Cancel.
            float gap = 10f;
            RectTransform okRect = ok == null ? null : ok.transform as RectTransform;
            if (okRect != null)
            {
                okRect.GetWorldCorners(w);
                float ok0 = parent.InverseTransformPoint(w[0]).x;
                if (ok0 > rightX)
                {
                    gap = ok0 - rightX;
                }
            }

            float width = can.rect.width;
            // With Cancel at 100 to 220 and OK starting at 240, the gap is 20 and the button spans
            // -40 to 80.
            float x = cancelX - gap - width;

            RectTransform fieldRect = field == null ? null : field.transform as RectTransform;
            if (fieldRect != null)
            {
                fieldRect.GetWorldCorners(w);
                float field0 = parent.InverseTransformPoint(w[0]).x;
                // If the input field starts right of that left edge, the button is narrowed to
                // start where the field does, but only if it keeps at least 55% of its width; at
                // field 0, that is 80 of 120, so it becomes 0 to 80.
                if (field0 > x)
                {
                    float shrunk = cancelX - gap - field0;
                    if (shrunk >= width * 0.55f)
                    {
                        width = shrunk;
                        x = field0;
                    }
                }
            }

            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
            Vector3 pos = can.localPosition;
            // Turns the left edge into the pivot position; height and depth are copied from
            // Cancel.
            pos.x = x + width * rt.pivot.x;
            rt.localPosition = pos;
        }

        /// <summary>
        /// One planned text spot in chest-root space: position, rotation, text rect size, and Valid
        /// set to false when Fit rejects it.
        /// </summary>
        private struct Face
        {
            internal Vector3 Pos;
            internal Quaternion Rot;
            internal Vector2 Size;
            internal bool Valid;
        }
    }

}
