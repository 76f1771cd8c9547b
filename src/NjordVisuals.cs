/*
 * Builds its procedural textures once, keeps at most three animated whirlpool meshes on the water
 * near the player, and paints poison zones, a whirlpool spiral and a ghost-ship icon on the large
 * map. Ready lazily creates the shader and every texture, and Whirls, Glow and DrawMap each call
 * it before drawing anything. Whirls is meant to be called repeatedly: it marks the swirls still
 * in range, creates missing ones through Make, destroys the rest, then reshapes and tints the
 * survivors on a throttled schedule. Shape rebuilds vertex heights from the live water level,
 * scrolls the UVs over time and folds fog into vertex alpha. ClearWater destroys every swirl and
 * empties the list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltimateQOL
{
    internal static class NjordVisuals
    {
        /// <summary>
        /// Mesh grid size: 11 rings outward from the centre by 48 segments around. Each ring has
        /// Segs + 1 vertices, so the seam at angle 0 and a full turn gets its own UV column.
        /// </summary>
        const int Rings = 11, Segs = 48;
        /// <summary>
        /// A whirlpool is built while the player is within this distance of a zone's edge, and
        /// Whirls fades its alpha to zero over the last 40 units of that range.
        /// </summary>
        const float ShowRange = 260f;
        static Texture2D _foam, _softCircle, _glow;
        const int SpiralFrames = 16;
        static Shader _shader;
        /// <summary>
        /// Set on the first Ready call so the texture build runs once. If no shader was found then,
        /// it is not looked up again and Ready keeps returning false.
        /// </summary>
        static bool _looked;
        /// <summary>
        /// Global throttle time: reshaping is considered at most once every 0.08 s.
        /// </summary>
        static float _nextShape;
        static Sprite _shipIcon;
        /// <summary>
        /// The ship icon lookup runs only on the first ghost draw, and whatever it finds is kept,
        /// including null.
        /// </summary>
        static bool _shipIconLooked;
        static readonly List<Swirl> Swirls = new List<Swirl>();
        /// <summary>
        /// Sixteen rotation phases of the spiral, used for the whirlpool marker on the map.
        /// </summary>
        static readonly Texture2D[] Spiral = new Texture2D[SpiralFrames];

        /// <summary>
        /// One poison zone on the map: world X and Z, radius in world units, Since as the Time.time
        /// the fade-in starts from, and Alpha as an extra multiplier.
        /// </summary>
        internal struct Mark
        {
            internal float X, Z, Radius, Since, Alpha;
        }

        /// <summary>
        /// Render objects for one whirlpool plus the CPU-side vertex, UV and colour arrays that
        /// Shape rewrites in place. Alpha keeps each ring's base opacity so fog can be reapplied
        /// every reshape without losing it. Used is a per-call mark for the sweep in Whirls.
        /// </summary>
        sealed class Swirl
        {
            internal GameObject Go;
            internal Mesh Mesh;
            internal Material Mat;
            internal MeshRenderer Renderer;
            /// <summary>
            /// This swirl is not reshaped before this Time.time. Whirls sets it from the player's
            /// distance.
            /// </summary>
            internal float NextShape;
            /// <summary>
            /// x and z are the centre; y is the radius, not a height.
            /// </summary>
            internal Vector3 Zone;
            internal Vector3[] Verts;
            internal Vector2[] Uvs;
            internal Color32[] Cols;
            internal float[] Alpha;
            internal bool Used;
        }

        /// <summary>
        /// Returns a 0..1 foam strength. s traces diagonal bands (u*4 - v*2, wrapped to 0..1); seam
        /// is 1 at a band's centre and 0 once |s - 0.5| reaches about 0.24; two sines vary its
        /// strength. All the multipliers are whole numbers, so the pattern repeats every 1 in both
        /// u and v. Example: u = 0.125, v = 0 gives s = 0.5, seam = 1, wave = 0.55 + 0.177 - 0.141
        /// = 0.586, result = 0.6 + 0.352 = 0.952.
        /// </summary>
        static float Foam(float u, float v)
        {
            float s = u * 4f - v * 2f;
            s -= Mathf.Floor(s);
            float seam = Mathf.Clamp01(1f - Mathf.Abs(s - 0.5f) * 4.2f);
            float wave = 0.55f + 0.25f * Mathf.Sin((u * 3f + v) * Mathf.PI * 2f) + 0.2f * Mathf.Sin((u * 7f - v * 2f) * Mathf.PI * 2f);
            return Mathf.Clamp01(seam * seam * (0.6f + 0.6f * wave));
        }

        /// <summary>
        /// Finds a shader (Sprites/Default, else UI/Default), bakes four textures, and returns
        /// whether a shader exists.
        /// </summary>
        static bool Ready()
        {
            if (_looked) return _shader != null;
            _looked = true;
            _shader = Shader.Find("Sprites/Default");
            if (_shader == null) _shader = Shader.Find("UI/Default");

            // The foam strip is repeat-wrapped so the UVs that Shape scrolls tile around each
            // ring. Each pixel is blended from a dark translucent teal to near-white by Foam.
            _foam = new Texture2D(256, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear
            };
            var px = new Color[256 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 256; x++)
                {
                    float f = Foam(x / 256f, y / 64f);
                    px[y * 256 + x] = Color.Lerp(new Color(0.08f, 0.17f, 0.2f, 0.3f), new Color(0.9f, 0.95f, 1f, 0.9f), f);
                }
            // Apply(false, true) uploads without mipmaps and drops the CPU copy, so these textures
            // can't be read or edited afterwards.
            _foam.SetPixels(px); _foam.Apply(false, true);

            // Each frame samples Foam in polar form, with u as the angle in fractions of a turn
            // and v as the radius, so the diagonal bands become spiral arms. The phase ph advances
            // 1/64 turn per frame, a quarter turn over all 16 frames.
            for (int fi = 0; fi < SpiralFrames; fi++)
            {
                var t = new Texture2D(96, 96, TextureFormat.RGBA32, false)
                {
                    wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
                };
                var p = new Color[96 * 96];
                float ph = fi / (float)SpiralFrames * 0.25f;
                for (int y = 0; y < 96; y++)
                    for (int x = 0; x < 96; x++)
                    {
                        // The pixel centre is mapped to -1..1, so r = 1 at the edge of the
                        // inscribed circle. Pixels outside that circle are transparent.
                        float nx = (x + 0.5f) / 96f * 2f - 1f, ny = (y + 0.5f) / 96f * 2f - 1f;
                        float r = Mathf.Sqrt(nx * nx + ny * ny);
                        if (r >= 1f) { p[y * 96 + x] = new Color(1, 1, 1, 0); continue; }
                        float u = Mathf.Atan2(ny, nx) / (Mathf.PI * 2f) - ph;
                        float ringing = Foam(u - Mathf.Floor(u), r);
                        // fade takes alpha to zero across the outer 12% of the radius. The max
                        // keeps a faint base that is heavier toward the centre: at r = 0.5 with no
                        // foam, a = 0.3 * 0.5 = 0.15.
                        float fade = Mathf.Clamp01((1f - r) / 0.12f);
                        float a = Mathf.Max(ringing * 0.95f, 0.3f * (1f - r)) * fade;
                        float v = Mathf.Lerp(0.35f, 1f, ringing);
                        p[y * 96 + x] = new Color(v, v, v, a);
                    }
                t.SetPixels(p); t.Apply(false, true);
                Spiral[fi] = t;
            }

            _softCircle = new Texture2D(96, 96, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            var cp = new Color[96 * 96];
            for (int y = 0; y < 96; y++)
                for (int x = 0; x < 96; x++)
                {
                    float nx = (x + 0.5f) / 96f * 2f - 1f, ny = (y + 0.5f) / 96f * 2f - 1f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    // Alpha by radius: 0.45 rising to about 0.58 up to r 0.86, a bright 0.95 rim
                    // up to 0.95, then linear down to 0 at r = 1. For example, r = 0.975 gives
                    // 0.475.
                    float a = r >= 1f ? 0f : r < 0.86f ? 0.45f + 0.15f * r : r < 0.95f ? 0.95f : Mathf.Lerp(0.95f, 0f, (r - 0.95f) / 0.05f);
                    cp[y * 96 + x] = new Color(1, 1, 1, a);
                }
            _softCircle.SetPixels(cp); _softCircle.Apply(false, true);

            _glow = new Texture2D(64, 64, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            var gp = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float nx = (x + 0.5f) / 64f * 2f - 1f, ny = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Clamp01(Mathf.Sqrt(nx * nx + ny * ny));
                    // Quadratic falloff: alpha is 1 at the centre, 0.25 at half radius, and 0 at
                    // or beyond the edge, since r is clamped to 1.
                    float k = (1f - r) * (1f - r);
                    gp[y * 64 + x] = new Color(1, 1, 1, k);
                }
            _glow.SetPixels(gp); _glow.Apply(false, true);
            return _shader != null;
        }

        /// <summary>
        /// zones carry the x and z centre and the radius in y. Each call first syncs the swirl list
        /// with zones in range, then animates the swirls that remain.
        /// </summary>
        internal static void Whirls(List<Vector3> zones, Vector3 player)
        {
            float now;
            bool morph;
            float scene;

            // Clear every mark first. Anything not marked again below, or whose GameObject has
            // been destroyed, is torn down by the reverse sweep.
            for (int s = 0; s < Swirls.Count; s++) Swirls[s].Used = false;
            if (zones.Count > 0 && Ready())
                for (int z = 0; z < zones.Count; z++)
                {
                    var c = zones[z];
                    float dx = c.x - player.x, dz = c.z - player.z;
                    // Compares squared distances to avoid a square root. A zone 300 away with
                    // radius 50 passes, because 300² ≤ 310².
                    if (dx * dx + dz * dz > (ShowRange + c.y) * (ShowRange + c.y)) continue;
                    var s = Find(c);
                    if (s == null)
                    {
                        // Cap of three live whirlpools. Further zones in range are skipped until a
                        // slot frees up, so which three appear depends on the order of zones.
                        if (Swirls.Count >= 3) continue;
                        s = Make(c);
                        if (s == null) continue;
                        Swirls.Add(s);
                    }
                    s.Used = true;
                }
            // Iterates backwards so RemoveAt doesn't skip the next item.
            for (int s = Swirls.Count - 1; s >= 0; s--)
                if (!Swirls[s].Used || Swirls[s].Go == null) { Destroy(Swirls[s]); Swirls.RemoveAt(s); }
            if (Swirls.Count == 0) return;

            now = Time.time;
            // Global gate, at most every 0.08 s. Each swirl then applies its own interval on top
            // of it.
            morph = now >= _nextShape;
            if (morph) _nextShape = now + 0.08f;
            // Brightness follows the ambient light, clamped to 0.15..1. Grayscale 0.3 gives 0.3 *
            // 1.8 + 0.12 = 0.66, so whirlpools darken as the scene does.
            scene = Mathf.Clamp(RenderSettings.ambientLight.grayscale * 1.8f + 0.12f, 0.15f, 1f);
            for (int s = 0; s < Swirls.Count; s++)
            {
                var w = Swirls[s];
                if (morph && now >= w.NextShape)
                {
                    // Swirls whose renderer is off screen are not reshaped.
                    if (w.Renderer == null || w.Renderer.isVisible)
                    {
                        float dist = Mathf.Sqrt((w.Zone.x - player.x) * (w.Zone.x - player.x) + (w.Zone.z - player.z) * (w.Zone.z - player.z));
                        // Reshape interval by distance from the zone edge: within 40 units every
                        // gate tick, within 140 every 0.16 s, otherwise every 0.3 s. With radius
                        // 30 and the player 100 from the centre, 100 < 170 gives 0.16 s.
                        w.NextShape = now + (dist < w.Zone.y + 40f ? 0f : dist < w.Zone.y + 140f ? 0.16f : 0.3f);
                        Shape(w, now);
                    }
                }
                float dx = w.Zone.x - player.x, dz = w.Zone.z - player.z;
                // The fade uses distance from the edge, not the centre: full alpha up to 220, zero
                // at ShowRange. The material colour tints the baked vertex colours.
                float d = Mathf.Max(0f, Mathf.Sqrt(dx * dx + dz * dz) - w.Zone.y);
                float fade = Mathf.Clamp01((ShowRange - d) / 40f);
                w.Mat.color = new Color(scene, scene, scene, fade);
            }
        }

        /// <summary>
        /// Matches on X and Z within 1 unit on each axis and ignores the radius, so a matched swirl
        /// keeps the Zone it was created with.
        /// </summary>
        static Swirl Find(Vector3 z)
        {
            for (int s = 0; s < Swirls.Count; s++)
                if (Mathf.Abs(Swirls[s].Zone.x - z.x) < 1f && Mathf.Abs(Swirls[s].Zone.z - z.z) < 1f) return Swirls[s];
            return null;
        }

        /// <summary>
        /// Builds a polar grid of (Rings+1)*(Segs+1) = 588 vertices and 11*48*6 = 3168 triangle
        /// indices. The object sits at y 0, so vertex heights are absolute water levels.
        /// </summary>
        static Swirl Make(Vector3 z)
        {
            var s = new Swirl { Zone = z };
            s.Go = new GameObject("UQ_NjordWhirlpool");
            s.Go.transform.position = new Vector3(z.x, 0f, z.z);
            s.Mesh = new Mesh { name = "UQ_NjordWhirlpool" };
            s.Mesh.MarkDynamic();
            int vc = (Rings + 1) * (Segs + 1);
            s.Verts = new Vector3[vc];
            s.Uvs = new Vector2[vc];
            var cols = new Color32[vc];
            s.Cols = cols;
            s.Alpha = new float[Rings + 1];
            int[] tris = new int[Rings * Segs * 6];
            int ti = 0;
            for (int r = 0; r <= Rings; r++)
            {
                float p = r / (float)Rings;
                // shade is 0.3 at the centre and 1 at the rim, following a square root. edge stays
                // at 1 out to p = 0.65, then falls to 0 at the rim. At p = 0.8: (0.2/0.35) * 0.88
                // ≈ 0.50.
                float shade = Mathf.Lerp(0.3f, 1f, Mathf.Sqrt(p));
                float edge = r == 0 ? 1f : Mathf.Clamp01((1f - p) / 0.35f) * Mathf.Lerp(1f, 0.85f, p);
                for (int i = 0; i <= Segs; i++) cols[r * (Segs + 1) + i] = new Color(shade, shade, Mathf.Min(1f, shade * 1.05f), edge);
                s.Alpha[r] = edge;
                if (r == Rings) continue;
                for (int i = 0; i < Segs; i++)
                {
                    // Two triangles per quad between ring r and ring r+1; b is the same segment
                    // one ring out.
                    int a = r * (Segs + 1) + i, b = a + Segs + 1;
                    tris[ti++] = a; tris[ti++] = b; tris[ti++] = a + 1; tris[ti++] = a + 1; tris[ti++] = b; tris[ti++] = b + 1;
                }
            }
            // Shape fills Verts and Uvs before they are assigned below. Its own upload is skipped
            // here because the new mesh still has 0 vertices.
            Shape(s, Time.time);
            s.Mesh.vertices = s.Verts;
            s.Mesh.uv = s.Uvs;
            s.Mesh.colors32 = cols;
            s.Mesh.triangles = tris;
            {
                // Bounds are set by hand because the vertices move on every reshape. The box is
                // twice the radius plus 10 wide and 60 high, centred at the water level.
                Vector3 ext = new Vector3(z.y * 2f + 10f, 60f, z.y * 2f + 10f);
                s.Mesh.bounds = new Bounds(new Vector3(0f, NjordSea.Water(), 0f), ext);
            }
            s.Go.AddComponent<MeshFilter>().sharedMesh = s.Mesh;
            var rend = s.Go.AddComponent<MeshRenderer>();
            s.Renderer = rend;
            // Queue 3100 draws after the standard transparent queue (3000), so the foam layers
            // over the surface below it.
            s.Mat = new Material(_shader) { mainTexture = _foam, renderQueue = 3100 };
            rend.sharedMaterial = s.Mat;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            return s;
        }

        /// <summary>
        /// Recomputes every vertex. The ring radius grows as p^0.85 out to 1.05 times the zone
        /// radius. Height follows the sampled water surface plus a lift of 0.2 at the centre and
        /// 0.12 at the rim. Alpha is the ring's base alpha times the fog factor squared.
        /// </summary>
        static void Shape(Swirl s, float now)
        {
            float R = s.Zone.y * 1.05f, A = now * 0.045f, B = now * 0.09f;
            float L = NjordSea.Water();
            var cam = Utils.GetMainCamera();
            // Without a camera, fog distance is measured from a point 10 above the centre at water
            // level.
            Vector3 eye = cam != null ? cam.transform.position : new Vector3(s.Zone.x, L + 10f, s.Zone.z);
            bool fog = RenderSettings.fog;
            FogMode fmode = RenderSettings.fogMode;
            float fd = RenderSettings.fogDensity, fs = RenderSettings.fogStartDistance, fe = RenderSettings.fogEndDistance;
            for (int r = 0; r <= Rings; r++)
            {
                float p = r / (float)Rings, rr = R * Mathf.Pow(p, 0.85f);
                for (int i = 0; i <= Segs; i++)
                {
                    float ang = i / (float)Segs * Mathf.PI * 2f;
                    float cx = Mathf.Cos(ang) * rr, cz = Mathf.Sin(ang) * rr;
                    float w = L;
                    // Keeps the flat level from NjordSea.Water when sampling throws or returns
                    // -1000 or less.
                    try { float lv = Floating.GetLiquidLevel(new Vector3(s.Zone.x + cx, L, s.Zone.z + cz), 1f, LiquidType.Water); if (lv > -1000f) w = lv; } catch { }
                    int v = r * (Segs + 1) + i;
                    var vert = new Vector3(cx, w + 0.12f + (1f - p) * 0.08f, cz);
                    s.Verts[v] = vert;
                    // u scrolls 0.045 per second around the ring and v 0.09 per second outward;
                    // the foam texture's Repeat wrap tiles both.
                    s.Uvs[v] = new Vector2(i / (float)Segs - A, p + B);
                    if (s.Cols != null)
                    {
                        float f = 1f;
                        if (fog)
                        {
                            float d = Vector3.Distance(eye, new Vector3(s.Zone.x + cx, w, s.Zone.z + cz));
                            // Follows the three fog modes: the linear fraction between start and
                            // end (span at least 1), exp(-density*d), or exp(-(density*d)²) for
                            // the remaining mode.
                            if (fmode == FogMode.Linear) f = Mathf.Clamp01((fe - d) / Mathf.Max(1f, fe - fs));
                            else if (fmode == FogMode.Exponential) f = Mathf.Exp(-fd * d);
                            else f = Mathf.Exp(-(fd * d) * (fd * d));
                        }
                        // Squaring makes fog fade the foam faster. f = 0.7 with ring alpha 1 gives
                        // 255 * 0.49 = 125.
                        s.Cols[v].a = (byte)Mathf.RoundToInt(255f * s.Alpha[r] * f * f);
                    }
                }
            }
            // Uploads only when the mesh already holds this many vertices, which skips the first
            // call from Make.
            if (s.Mesh.vertexCount != s.Verts.Length) return;
            s.Mesh.vertices = s.Verts;
            s.Mesh.uv = s.Uvs;
            if (s.Cols != null) s.Mesh.colors32 = s.Cols;
        }

        /// <summary>
        /// Mesh and Material are separate assets that destroying the GameObject does not release,
        /// so each is destroyed explicitly.
        /// </summary>
        static void Destroy(Swirl s)
        {
            if (s.Go != null) Object.Destroy(s.Go);
            if (s.Mesh != null) Object.Destroy(s.Mesh);
            if (s.Mat != null) Object.Destroy(s.Mat);
        }

        internal static void ClearWater()
        {
            for (int s = 0; s < Swirls.Count; s++) Destroy(Swirls[s]);
            Swirls.Clear();
        }

        /// <summary>
        /// Makes a size-by-size quad in the parent's local XY plane, textured with the radial glow.
        /// It returns the material so the caller can tint or fade it, and returns null with mat
        /// null when Ready fails. Queue 3050 draws it before the whirlpools.
        /// </summary>
        internal static GameObject Glow(Transform parent, Vector3 local, float size, out Material mat)
        {
            mat = null;
            if (!Ready()) return null;
            var go = new GameObject("UQ_NjordGlow");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            var mesh = new Mesh { name = "UQ_NjordGlow" };
            float h = size * 0.5f;
            mesh.vertices = new[] { new Vector3(-h, -h, 0), new Vector3(h, -h, 0), new Vector3(-h, h, 0), new Vector3(h, h, 0) };
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            mesh.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            mesh.RecalculateBounds();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var rend = go.AddComponent<MeshRenderer>();
            mat = new Material(_shader) { mainTexture = _glow, renderQueue = 3050 };
            rend.sharedMaterial = mat;
            rend.shadowCastingMode = ShadowCastingMode.Off;
            rend.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// IMGUI map overlay, drawn only on Repaint. Poisons are drawn first, then the ghost ship,
        /// then the whirlpool on top, all placed with ToMap inside the rect from WardMap.MapView.
        /// </summary>
        internal static void DrawMap(List<Mark> poisons, Vector3 whirl, float whirlAlpha, bool ghost, Vector3 ghostPos, float ghostYaw)
        {
            if (Event.current.type != EventType.Repaint) return;
            // Returns before Ready when there is nothing to draw, and stays hidden while the
            // config panel or a QolUi modal is open.
            if (poisons.Count == 0 && whirlAlpha <= 0.01f && !ghost) return;
            if (!Ready() || ConfigPanel.IsOpen || QolUi.Modal) return;
            Rect rect, uv;
            if (!WardMap.MapView(out rect, out uv)) return;
            var mm = Minimap.instance;
            float tex = mm.m_textureSize, px = mm.m_pixelSize, half = tex * 0.5f;
            // Converts map texture pixels to screen pixels: rect width divided by the visible
            // share of the texture, in pixels.
            float scale = rect.width / (uv.width * tex);
            // GUI matrix and colour are restored in finally, so this drawing doesn't change later
            // GUI calls, even if a draw throws.
            var m = GUI.matrix;
            var col = GUI.color;
            GUI.BeginGroup(rect);
            try
            {
                float now = Time.time;
                for (int i = 0; i < poisons.Count; i++)
                {
                    var mark = poisons[i];
                    var p = ToMap(mark.X, mark.Z, rect, uv, tex, px, half);
                    // World radius to texture pixels (divide by pixel size), then to screen
                    // pixels, with a floor of 4. Radius 32, pixel size 8 and scale 2 give 8.
                    float r = Mathf.Max(mark.Radius / px * scale, 4f);
                    // Coordinates are local to the group after BeginGroup, so marks wholly outside
                    // the rect are skipped.
                    if (p.x + r < 0 || p.y + r < 0 || p.x - r > rect.width || p.y - r > rect.height) continue;
                    if (mark.Alpha <= 0.01f) continue;
                    // Fades in over 1.5 s from Since, then holds at Alpha. The index term shifts
                    // each mark's pulse phase, so the marks don't pulse together.
                    float a = Mathf.Clamp01((now - mark.Since) / 1.5f) * mark.Alpha;
                    // дышит, знак ещё и на переднем плане не статуя
                    float pulse = 0.85f + 0.15f * Mathf.Sin(now * 2f + i);
                    GUI.color = new Color(0.42f, 0.95f, 0.28f, 0.75f * a * pulse);
                    GUI.DrawTexture(new Rect(p.x - r, p.y - r, r * 2f, r * 2f), _softCircle);
                }
                if (ghost)
                {
                    // Takes the icon from the Piece on the VikingShip prefab, when ZNetScene
                    // exists.
                    if (!_shipIconLooked)
                    {
                        _shipIconLooked = true;
                        var bp = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("VikingShip") : null;
                        var piece = bp != null ? bp.GetComponent<Piece>() : null;
                        _shipIcon = piece != null ? piece.m_icon : null;
                    }
                    var g = ToMap(ghostPos.x, ghostPos.z, rect, uv, tex, px, half);
                    // Icon size is 7% of the map width, clamped to 22..40 scaled UI units.
                    float s = Mathf.Clamp(rect.width * 0.07f, 22f * QolUi.Scale, 40f * QolUi.Scale);
                    var r = new Rect(g.x - s * 0.5f, g.y - s * 0.5f, s, s);
                    float pulse = 0.75f + 0.25f * Mathf.Sin(now * 3f);
                    GUI.color = new Color(0f, 0f, 0f, 0.6f);
                    // A dark halo, wider by 8% of the icon size on each side, is drawn under the
                    // icon.
                    float e = s * 0.08f;
                    GUI.DrawTexture(new Rect(r.x - e, r.y - e, r.width + e * 2f, r.height + e * 2f), _softCircle);
                    GUI.color = new Color(0.45f, 1f, 0.6f, pulse);
                    if (_shipIcon != null && _shipIcon.texture != null)
                    {
                        // The sprite can sit inside a larger texture, so its pixel rect is turned
                        // into 0..1 texture coordinates.
                        var tr = _shipIcon.textureRect;
                        float ww = _shipIcon.texture.width, hh = _shipIcon.texture.height;
                        GUI.DrawTextureWithTexCoords(r, _shipIcon.texture, new Rect(tr.x / ww, tr.y / hh, tr.width / ww, tr.height / hh));
                    }
                    else GUI.DrawTexture(r, _softCircle);
                }
                if (whirlAlpha > 0.01f)
                {
                    var p = ToMap(whirl.x, whirl.z, rect, uv, tex, px, half);
                    // Radius has a floor of 9 px. The spiral advances 6 frames per second, so all
                    // 16 frames take about 2.67 s.
                    float r = Mathf.Max(whirl.y / px * scale, 9f);
                    int frame = Mathf.FloorToInt(now * 6f) % SpiralFrames;
                    GUI.color = new Color(0.62f, 0.86f, 1f, whirlAlpha);
                    GUI.DrawTexture(new Rect(p.x - r, p.y - r, r * 2f, r * 2f), Spiral[frame]);
                }
            }
            finally
            {
                GUI.matrix = m;
                GUI.color = col;
                GUI.EndGroup();
            }
        }

        /// <summary>
        /// Converts world position to a fraction of the map texture, with the world origin at the
        /// texture centre, then maps that into the visible uv window scaled to the rect. y is
        /// flipped because GUI y grows downward. With tex 2048 and px 12, x = 0 gives tx = 0.5.
        /// </summary>
        static Vector2 ToMap(float x, float z, Rect r, Rect uv, float tex, float px, float half)
        {
            float tx = (x / px + half) / tex, tz = (z / px + half) / tex;
            return new Vector2((tx - uv.x) * r.width / uv.width, (1f - (tz - uv.y) / uv.height) * r.height);
        }
    }
}
