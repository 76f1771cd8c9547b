/*
 * Builds the meshes and materials that draw an item drawer, once per drawer kind and length mode,
 * and hangs them as child objects under a given transform. Build first calls Ready. Ready takes
 * materials from prefabs in the current ZNetScene through Find, BeamSide and Clean, and fills the
 * mesh caches through MakeBody, MakeBars, MakeFront and MakeSeams, which all feed boxes and quads
 * to a Builder. Materials are cached per kind and dropped when the scene instance changes. Meshes
 * sit in flat arrays indexed by ItemDrawers.LengthMode * KindCount + kind. Part gives every child
 * its own renderer, and tints go through one shared property block instead of new materials.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltimateQOL
{
	// The look of the item drawers, cut from the textures of existing pieces rather than from a model.
	// Each kind of drawer gets one entry here.
	//   Long   is the UV rectangle for the long faces, Square the one for the ends and the front.
	//   Strip  is the UV rectangle the bars are cut from.
	//   BarPrefab and BarMaterial name the material the bars are drawn with; without them the
	//     body's own material is used.
	//   BarTint is laid over the bars.
	//   Proud is how far inside the outer edge the body sits, so the bars stand out from it.
	internal static class DrawerBox
	{
		/// <summary>
		/// Per-kind settings. Each Vector4 UV rectangle is (minU, minV, maxU, maxV), because Quad
		/// lerps x to z for U and y to w for V.
		/// </summary>
		private struct Look
		{
			internal string Prefab;
			internal string Material;
			internal Vector4 Long;    // top, bottom and sides
			internal Vector4 Square;  // back and front
			/// <summary>
			/// When true, Quad swaps which edge of a face the texture's U runs along; of the looks,
			/// only the Black Metal Chest sets it.
			/// </summary>
			internal bool AlongV;
			internal Vector4 Strip;   // bars
			internal string BarPrefab;
			internal string BarMaterial;
			internal Color BarTint;
			internal float Proud;
			internal string BeamPrefab;
			internal string BeamMaterial;
			// Lay the source textures onto a copy of the wood chest's material instead of using the
			// source material itself.
			internal bool Rebase;
		}

		/// <summary>
		/// Number of entries in Looks; every per-kind array and every per-length mesh array is
		/// sized from it, so a new Look needs it raised.
		/// </summary>
		private const int KindCount = 6;

		private static Look[] _looks;

		/// <summary>
		/// Built on first read and then kept. The position of an entry is the kind number passed to
		/// Build, so kind 0 is the wood chest, the one that gets seams in Ready.
		/// </summary>
		private static Look[] Looks
		{
			get
			{
				if (_looks != null) return _looks;

				// Frame greys a bar to 62%, while Rivet leaves it as drawn, because Part sets no
				// property block for a white tint.
				Color Frame = new Color(0.62f, 0.62f, 0.62f, 1f);
				Color Rivet = Color.white;
				_looks = new Look[]
				{
					// Classic Chest.
					new() { Prefab = "piece_chest_wood", Material = "woodchest", Long = new Vector4(0f, 0.8f, 0.48f, 0.99f), Square = new Vector4(0.79f, 0.30f, 0.99f, 0.52f), Strip = new Vector4(0.000f, 0.56f, 0.45f, 0.62f),
						BarPrefab = "piece_chest_wood", BarMaterial = "woodchest", BarTint = Frame, Proud = Relief },
					// Iron Chest.
					new() { Prefab = "piece_chest", Material = "ironchest", Long = new Vector4(0, 0.010f, 0.60f, 0.22f), Square = new Vector4(0.62f, 0.010f, 0.86f, 0.22f), Strip = new Vector4(0.020f, 0.708f, 0.98f, 0.742f),
						BarPrefab = "piece_chest", BarMaterial = "ironchest", BarTint = Rivet, Proud = Relief },
					// Stone Cabinet.
					new() { Prefab = "stone_wall_1x1", Material = "stone_mat", Long = new Vector4(0.020f, 0.02f, 0.70f, 0.36f), Square = new Vector4(0.10f, 0.05f, 0.40f, 0.35f), Strip = new Vector4(0.020f, 0.10f, 0.70f, 0.16f),
						BarPrefab = "stone_wall_1x1", BarMaterial = "stone_mat", BarTint = Frame, Proud = Relief, Rebase = true },
					// Black Metal Chest.
					new() { Prefab = "piece_chest_blackmetal", Material = "BlackMetalChest_mat", Long = new Vector4(0.630f, 0.020f, 0.990f, 0.500f), Square = new Vector4(0.64f, 0.05f, 0.98f, 0.40f), AlongV = true, Strip = new Vector4(0.030f, 0.45f, 0.50f, 0.50f),
						BarPrefab = "piece_chest_blackmetal", BarMaterial = "BlackMetalChest_mat", BarTint = Rivet, Proud = Relief },
					// Marble.
					new() { Prefab = "blackmarble_1x1", Material = "blackmarble", Long = new Vector4(0, 0, 1.0f, 0.50f), Square = new Vector4(0.25f, 0.50f, 0.75f, 1.0f), Strip = new Vector4(0f, 0.60f, 1.0f, 0.65f),
						Rebase = true, BarPrefab = "blackmarble_1x1", BarMaterial = "blackmarble", BarTint = Frame, Proud = Relief },
					// Gravestone Chest. Its bars come from the flametal beam where that can be read,
					// else from the Iron Chest.
					new() { Prefab = "piece_chest_grausten", Material = "graustenchest_mat", Long = new Vector4(0.02f, 0.50f, 0.66f, 0.98f), Square = new Vector4(0.05f, 0.05f, 0.40f, 0.40f), Strip = new Vector4(0.02f, 0.708f, 0.98f, 0.742f), BarPrefab = "piece_chest", BarMaterial = "ironchest", BarTint = new Color(1.15f, 1.22f, 1.35f, 1f), Proud = Relief, BeamPrefab = "Piece_flametal_beam", BeamMaterial = "flametalbeam_mat" }
				};
				return _looks;
			}
		}

		/// <summary>
		/// Thickness in metres of every edge bar; seams also stop this far short of each end.
		/// </summary>
		private const float Bar = 0.035f;
		private const float Gap = 0.002f;
		// How far the body stands in from the bars.
		private const float Relief = 0.006f;

		/// <summary>
		/// Set as _Color on the front and seams, which reuse the body material, so they differ from
		/// the body only by tint.
		/// </summary>
		private static readonly Color FrontTint = new Color(0.85f, 0.85f, 0.85f, 1f);
		private static readonly Color SeamTint = new Color(0.32f, 0.30f, 0.28f, 1f);
		/// <summary>
		/// Looked up once and used by every Part that tints.
		/// </summary>
		private static readonly int ColorId = Shader.PropertyToID("_Color");

		// One mesh per length mode and kind.
		private static readonly Mesh[] Bars = new Mesh[KindCount * 3];
		private static readonly Mesh[] Bodies = new Mesh[KindCount * 3];
		private static readonly Mesh[] Fronts = new Mesh[KindCount * 3];
		private static readonly Mesh[] Grooves = new Mesh[KindCount * 3];
		/// <summary>
		/// Per-kind material caches; Ready empties them whenever ZNetScene.instance is no longer
		/// the scene in _matsFor, since the materials come from that scene's prefabs.
		/// </summary>
		private static readonly Material[] BodyMats = new Material[KindCount];
		private static readonly Material[] BarMats = new Material[KindCount];
		private static readonly Color[] BarTints = new Color[KindCount];
		/// <summary>
		/// The strip and direction the bar meshes were last built with; Ready compares against them
		/// to decide whether to rebuild.
		/// </summary>
		private static readonly Vector4[] BarStrips = new Vector4[KindCount];
		private static readonly bool[] BarAlong = new bool[KindCount];
		private static ZNetScene _matsFor;
		/// <summary>
		/// One block reused by every Part; Clear before each use keeps an earlier tint from
		/// carrying over to the next renderer.
		/// </summary>
		private static MaterialPropertyBlock _block;
		// Prepared copies of materials, keyed by their source.
		private static readonly Dictionary<Material, Material> Steadied = new Dictionary<Material, Material>();
		/// <summary>
		/// A destroyed material stored here compares equal to null, so the lookups in Steady and
		/// Clean treat it as missing and rebuild it.
		/// </summary>
		private static readonly Dictionary<Material, Material> Rebased = new Dictionary<Material, Material>();

		// How far the front panel sits back from the front edge.
		private const float FrontDepth = 0.15f;

		/// <summary>
		/// Returns false and adds nothing when Ready fails, for example with no ZNetScene or a kind
		/// outside 0..5. Otherwise it creates a root under body and a Front child under that root,
		/// all on the given layer, and fills them with the cached shared meshes.
		/// </summary>
		internal static bool Build(Transform body, int kind, int layer)
		{
			if (!Ready(kind)) return false;
			GameObject root = new GameObject("DrawerLook_Root") { layer = layer };
			root.transform.SetParent(body, false);
			GameObject fronts = new GameObject("DrawerLook_Front") { layer = layer };
			fronts.transform.SetParent(root.transform, false);
			// Mesh arrays hold three length modes, so this index stays in range only for
			// LengthMode 0 to 2; for example, mode 2 with kind 5 gives 17, the last slot.
			int li = ItemDrawers.LengthMode * KindCount + kind;

			Part(root.transform, "Body", Bodies[li], BodyMats[kind], Color.white, layer);
			Part(root.transform, "Edges", Bars[li], BarMats[kind], BarTints[kind], layer);
			// Seams are built only for kind 0, so other kinds get no Seams child.
			if (Grooves[li] != null) Part(root.transform, "Seams", Grooves[li], BodyMats[kind], SeamTint, layer);
			Part(fronts.transform, "Front", Fronts[li], BodyMats[kind], FrontTint, layer);
			return true;
		}

		/// <summary>
		/// Mesh and material are assigned as shared assets, so every drawer of a kind draws with
		/// the same cached mesh and material rather than its own copy.
		/// </summary>
		private static void Part(Transform parent, string name, Mesh mesh, Material mat, Color tint, int layer)
		{
			GameObject part = new GameObject(name) { layer = layer };
			part.transform.SetParent(parent, false);
			part.AddComponent<MeshFilter>().sharedMesh = mesh;
			MeshRenderer mr = part.AddComponent<MeshRenderer>();
			mr.sharedMaterial = mat;
			// Cast and receive shadows like the rest of the world.
			mr.shadowCastingMode = ShadowCastingMode.On;
			mr.receiveShadows = true;
			mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;

			// A white tint leaves the renderer with no property block, so the material draws
			// unchanged.
			if (tint != Color.white)
			{
				if (_block == null) _block = new MaterialPropertyBlock();
				_block.Clear();
				_block.SetColor(ColorId, tint);
				mr.SetPropertyBlock(_block);
			}
		}

		/// <summary>
		/// Makes sure the materials and all meshes exist for this kind and the current length mode,
		/// building whatever is missing. It returns false only when there is no scene, the kind is
		/// out of range or no body material can be found.
		/// </summary>
		private static bool Ready(int kind)
		{
			ZNetScene scene = ZNetScene.instance;
			if (scene == null || kind < 0 || kind >= KindCount) return false;
			// Materials from an earlier scene may belong to prefabs that are gone, so every kind's
			// materials are looked up again, while the meshes are kept.
			if (scene != _matsFor)
			{
				_matsFor = scene;
				for (int i = 0; i < KindCount; ++i) { BodyMats[i] = null; BarMats[i] = null; }
			}

			Look l = Looks[kind];
			// Find falls back to any other non-snow material of the prefab, so null here means the
			// prefab is missing or uses none.
			if (BodyMats[kind] == null) BodyMats[kind] = Clean(scene, l, Find(scene, l.Prefab, l.Material));
			if (BodyMats[kind] == null) return false;

			// Resolved once per scene and kind, in order of preference: a readable beam side, then
			// the named bar material, then the body material itself.
			if (BarMats[kind] == null)
			{
				Vector4 Strip = l.Strip;
				bool AlongV = false;
				Color Tint = l.BarTint;
				Material barMat = null;
				// Where a beam is named, the bars use the beam's own side, found from its mesh.
				if (l.BeamPrefab != null)
				{
					barMat = BeamSide(scene, l.BeamPrefab, l.BeamMaterial, out Vector4 r, out bool v);
					// A beam side is drawn untinted and uses the UV rectangle and direction
					// measured from its own mesh instead of the Look's Strip.
					if (barMat != null) { Strip = r; AlongV = v; Tint = Color.white; }
				}
				if (barMat == null) barMat = Find(scene, l.BarPrefab, l.BarMaterial) ?? BodyMats[kind];
				BarMats[kind] = Clean(scene, l, barMat);
				BarTints[kind] = Tint;
				// Only the current length mode's bar mesh is rebuilt here, when none exists or
				// when the strip or direction differs from the stored ones.
				if (Bars[ItemDrawers.LengthMode * KindCount + kind] == null || BarStrips[kind] != Strip || BarAlong[kind] != AlongV)
				{
					Bars[ItemDrawers.LengthMode * KindCount + kind] = MakeBars(l, Strip, AlongV);
					BarStrips[kind] = Strip;
					BarAlong[kind] = AlongV;
				}
			}

			int li = ItemDrawers.LengthMode * KindCount + kind;
			// Other length modes of this kind build their bars later, from the strip stored above.
			if (Bars[li] == null) Bars[li] = MakeBars(l, BarStrips[kind], BarAlong[kind]);
			if (Bodies[li] == null) Bodies[li] = MakeBody(l);
			if (Fronts[li] == null) Fronts[li] = MakeFront(l);
			// Only the wood chest gets seams.
			if (kind == 0 && Grooves[li] == null) Grooves[li] = MakeSeams(l);
			return true;
		}

		// The named material of a prefab together with the UV rectangle of its main side, read from
		// the first readable mesh that uses it.
		private static Material BeamSide(ZNetScene scene, string prefab, string name, out Vector4 rect, out bool alongV)
		{
			rect = Vector4.zero;
			alongV = false;
			GameObject go = scene.GetPrefab(prefab);
			if (go == null) return null;
			// Renderers, inactive ones included, are tried in turn; the submesh index is the slot
			// of the named material, and meshes that can't be read on the CPU or lack that submesh
			// are passed over.
			foreach (MeshRenderer mr in go.GetComponentsInChildren<MeshRenderer>(true))
			{
				Material[] mats = mr.sharedMaterials;
				int sub = -1;
				for (int i = 0; i < mats.Length; ++i)
					if (mats[i] != null && mats[i].name == name) { sub = i; break; }
				MeshFilter mf = mr.GetComponent<MeshFilter>();
				Mesh mesh = mf != null ? mf.sharedMesh : null;
				if (sub < 0 || mesh == null || !mesh.isReadable || sub >= mesh.subMeshCount) continue;
				// An exception while reading a mesh is swallowed so the search goes on; with no
				// renderer left the result is null and Ready falls back to BarPrefab.
				try { if (Side(mesh, sub, out rect, out alongV)) return mats[sub]; }
				catch { }
			}
			return null;
		}

		// The side is the axis-aligned direction with the most triangle area, leaving out the mesh's
		// longest axis. Its UV bounds give the rectangle, and the UVs at either end of the longest
		// axis tell whether the texture runs along U or V.
		private static bool Side(Mesh mesh, int sub, out Vector4 rect, out bool alongV)
		{
			rect = Vector4.zero;
			alongV = false;
			Vector3[] V = mesh.vertices;
			Vector2[] uv = mesh.uv;
			int[] tris = mesh.GetTriangles(sub);
			// Needs one UV per vertex and at least one triangle, otherwise no rectangle is given.
			if (V == null || uv == null || uv.Length != V.Length || tris == null || tris.Length < 3) return false;

			Vector3 ext = mesh.bounds.size;
			// Index of the longest bounds axis, with ties going to x, then y; for example, bounds
			// of (0.2, 0.2, 2) give 2, the z axis.
			int faceAxis = ext.x >= ext.y && ext.x >= ext.z ? 0 : ext.y >= ext.z ? 1 : 2;
			float[] weight = new float[6];
			for (int i = 0; i + 2 < tris.Length; i += 3)
			{
				// The length of the cross product is twice the triangle area; only the relative
				// weights matter.
				Vector3 n = Vector3.Cross(V[tris[i + 1]] - V[tris[i]], V[tris[i + 2]] - V[tris[i]]);
				float area = n.magnitude;
				if (area < 1e-8f) continue;
				n /= area;
				int axis = Mathf.Abs(n.x) >= Mathf.Abs(n.y) && Mathf.Abs(n.x) >= Mathf.Abs(n.z) ? 0
					: Mathf.Abs(n.y) >= Mathf.Abs(n.z) ? 1 : 2;
				// Triangles facing along the long axis (the end caps) are skipped, and so are
				// those tilted more than about 25 degrees off every axis.
				if (axis == faceAxis || Mathf.Abs(n[axis]) < 0.9f) continue;
				// Slots 0 to 5 stand for -x, +x, -y, +y, -z and +z.
				weight[axis * 2 + (n[axis] > 0 ? 1 : 0)] += area;
			}

			int face = -1;
			for (int i = 0; i < 6; ++i)
				if (weight[i] > 0 && (face < 0 || weight[i] > weight[face])) face = i;
			if (face < 0) return false;

			int axis2 = face / 2;
			float sign = face % 2 == 1 ? 1f : -1f;
			float minU = float.MaxValue, minV = float.MaxValue, maxU = float.MinValue, maxV = float.MinValue;
			float minW = float.MaxValue, maxW = float.MinValue;
			Vector2 lo = Vector2.zero, hi = Vector2.zero;
			for (int i = 0; i + 2 < tris.Length; i += 3)
			{
				Vector3 n = Vector3.Cross(V[tris[i + 1]] - V[tris[i]], V[tris[i + 2]] - V[tris[i]]).normalized;
				// The second pass keeps only triangles facing the chosen direction; for example,
				// face 3 gives axis2 1 and sign +1, so only normals with y above 0.9 count.
				if (n[axis2] * sign < 0.9f) continue;
				for (int c = 0; c < 3; ++c)
				{
					int v = tris[i + c];
					Vector2 uvc = uv[v];
					minU = Mathf.Min(minU, uvc.x); maxU = Mathf.Max(maxU, uvc.x);
					minV = Mathf.Min(minV, uvc.y); maxV = Mathf.Max(maxV, uvc.y);
					float w = V[v][faceAxis];
					// lo and hi are the UVs of the vertices lying farthest toward each end of the
					// long axis, and the first vertex to reach an extreme is kept.
					if (w < minW) { minW = w; lo = uvc; }
					if (w > maxW) { maxW = w; hi = uvc; }
				}
			}
			// A rectangle with no width or no height in UV counts as not found.
			if (maxU <= minU || maxV <= minV) return false;

			rect = new Vector4(minU, minV, maxU, maxV);
			Vector2 span = hi - lo;
			// If V changes more than U from one end to the other, the texture runs along V; for
			// example, lo (0.1, 0.2) and hi (0.15, 0.9) give a span of (0.05, 0.7), so alongV is
			// true.
			alongV = Mathf.Abs(span.y) > Mathf.Abs(span.x);
			return true;
		}

		// Prepares a material for the drawers: vertex movement is turned off, and for rebased looks
		// the textures are laid onto a copy of the wood chest's material.
		private static Material Clean(ZNetScene scene, Look look, Material m)
		{
			if (m == null) return null;
			// Looks that aren't rebased only lose vertex movement, through the Steadied cache.
			if (!look.Rebase) return Steady(m);

			Material r;
			if (Rebased.TryGetValue(m, out r) && r != null) return r;

			Material wood = Find(scene, "piece_chest_wood", "woodchest");
			// With no wood chest, or when m is the wood chest's own material, there is nothing to
			// rebase onto, so m is only steadied.
			if (wood == null || wood == m) return Steady(m);

			// The copy keeps the wood chest's shader and settings; only texture properties that
			// both shaders share by name are carried over from m.
			Material c = Copy(wood);
			c.name = m.name + " (drawer)";
			Shader sh = m.shader;
			int n = sh != null ? sh.GetPropertyCount() : 0;
			for (int i = 0; i < n; ++i)
			{
				if (sh.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Texture) continue;
				string k = sh.GetPropertyName(i);
				if (!c.HasProperty(k)) continue;
				// The texture and where it was cut from, nothing else.
				c.SetTexture(k, m.GetTexture(k));
				c.SetTextureScale(k, m.GetTextureScale(k));
				c.SetTextureOffset(k, m.GetTextureOffset(k));
			}
			if (m.HasProperty("_Color") && c.HasProperty("_Color")) c.SetColor("_Color", m.GetColor("_Color"));
			// Steady runs on the copy, so vertex settings of the wood chest shader are turned off
			// too; the result is cached under the source m.
			c = Steady(c);
			Rebased[m] = c;
			return c;
		}

		// Zeroes the shader floats and turns off the keywords that look like vertex noise, offset,
		// displacement or wobble, on a copy made only when something has to change.
		private static Material Steady(Material m)
		{
			if (m == null) return null;
			Material r;
			if (Steadied.TryGetValue(m, out r) && r != null) return r;
			Material new_ = null;

			Shader sh = m.shader;
			int n = sh != null ? sh.GetPropertyCount() : 0;
			for (int i = 0; i < n; ++i)
			{
				UnityEngine.Rendering.ShaderPropertyType t = sh.GetPropertyType(i);
				if (t != UnityEngine.Rendering.ShaderPropertyType.Float && t != UnityEngine.Rendering.ShaderPropertyType.Range) continue;
				string name = sh.GetPropertyName(i);
				string low = name.ToLowerInvariant();
				// A float is zeroed only when its lower-cased name contains "vert" together with
				// one of noise, offset, displace or wobble; for example, a property named
				// _VertexNoise set to 0.3 would become 0.
				if (!low.Contains("vert")) continue;
				if (!low.Contains("noise") && !low.Contains("offset") && !low.Contains("displace") && !low.Contains("wobble")) continue;
				// Values already at zero cause no copy, so a material that needs no change is
				// returned and cached as itself.
				if (Mathf.Approximately(m.GetFloat(name), 0f)) continue;
				if (new_ == null) new_ = Copy(m);
				new_.SetFloat(name, 0f);
			}
			string[] KW = m.shaderKeywords;
			// Keywords pass the same name test, upper-cased, and are disabled on the copy, which
			// is made at most once.
			for (int i = 0; KW != null && i < KW.Length; ++i)
			{
				string up = KW[i].ToUpperInvariant();
				if (!up.Contains("VERT")) continue;
				if (!up.Contains("NOISE") && !up.Contains("OFFSET") && !up.Contains("DISPLACE") && !up.Contains("WOBBLE")) continue;
				if (new_ == null) new_ = Copy(m);
				new_.DisableKeyword(KW[i]);
			}

			// The result is cached even when it is m itself, so later calls skip the scan.
			Material result = new_ ?? m;
			Steadied[m] = result;
			if (new_ != null) Plugin.Log("Item drawer look: the vertex movement of " + m.name + " is turned off for the drawers.");
			return result;
		}

		// A private copy that is neither shown nor saved with the scene.
		private static Material Copy(Material m)
		{
			return new Material(m) { name = m.name + " (drawer)", hideFlags = HideFlags.HideAndDontSave };
		}

		// The material of a prefab with the given name, else the first other one it uses; snow
		// materials are skipped.
		private static Material Find(ZNetScene scene, string prefab, string name)
		{
			GameObject go = scene.GetPrefab(prefab);
			if (go == null) return null;
			Material fallback = null;
			// An exact name match returns at once; otherwise the first non-snow material seen is
			// returned, or null when there is none.
			foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
				foreach (Material m in r.sharedMaterials)
				{
					if (m == null) continue;
					if (m.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0) continue; // drift
					if (m.name == name) return m;
					if (fallback == null) fallback = m;
				}
			return fallback;
		}

		// The body of a drawer, 2/3 m wide and high.
		private static Mesh MakeBody(Look l)
		{
			// A piece is 2/3 m, and the body is inset by Proud on every side; for example, Proud
			// 0.006 gives a half-width of 0.3273 and a height from 0.006 to 0.6607.
			float piece = 2f / 3f;
			float w = piece * .5f - l.Proud;
			float back = ItemDrawers.Depth * .5f - l.Proud;
			float bot = l.Proud, top = piece - l.Proud;
			Builder b = new Builder();
			Vector3 ex = new Vector3(2f * w, 0f, 0f), ey = new Vector3(0f, top - bot, 0f), ez = new Vector3(0f, 0f, 2f * back);
			// Ratio of half depth to inset height, passed to the four long faces so that their z
			// edges use a matching share of the Long texture; if Depth were 0.5 it would be 0.244
			// / 0.6607, about 0.369, and Quad ignores values of 0.999 or more.
			float zShare = (ItemDrawers.Depth * .5f - l.Proud) / Mathf.Max(.001f, piece - l.Proud);
			b.Quad(new Vector3(-w, top, -back), ex, ez, Vector3.up, l.Long, l.AlongV, zShare);
			b.Quad(new Vector3(-w, bot, -back), ex, ez, Vector3.down, l.Long, l.AlongV, zShare);
			b.Quad(new Vector3(-w, bot, -back), ez, ey, Vector3.left, l.Long, l.AlongV, zShare);
			b.Quad(new Vector3(w, bot, -back), ez, ey, Vector3.right, l.Long, l.AlongV, zShare);
			// The ends use the Square rectangle at full size, without zShare.
			b.Quad(new Vector3(-w, bot, -back), ex, ey, Vector3.back, l.Square, l.AlongV);
			// The front face is set back, behind the drawer front.
			float fz = ItemDrawers.Depth * .5f - FrontDepth;
			b.Quad(new Vector3(-w, bot, fz), ex, ey, Vector3.forward, l.Square, l.AlongV);
			return b.Make("UQ_DrawerBody");
		}

		// Thin bands running the length of the drawer: one at the top, one at the bottom and one
		// halfway up either side.
		private static Mesh MakeSeams(Look l)
		{
			float piece = 2f / 3f;
			float half = piece * .5f - l.Proud;
			float face = ItemDrawers.Depth * .5f - Bar;
			float edge = l.Proud;
			float end = piece - l.Proud;
			Builder b = new Builder();
			Vector4 long_ = l.Long;
			// Top and bottom bands are 2 × Relief wide in x and centred; each sinks 0.001 into its
			// face and stands 0.003 out of it.
			b.Block(new Vector3(-Relief, end - .001f, -face), new Vector3(Relief, end + .003f, face), long_, false, true);
			b.Block(new Vector3(-Relief, edge - .003f, -face), new Vector3(Relief, edge + .001f, face), long_, false, true);

			float mid = piece * .5f;
			// The side bands sit at mid height, 2 × Relief tall, and in the same way stand 0.003
			// outside the side faces at ±half.
			b.Block(new Vector3(-half - .003f, mid - Relief, -face), new Vector3(-half + .001f, mid + Relief, face), long_, false, true);
			b.Block(new Vector3(half - .001f, mid - Relief, -face), new Vector3(half + .003f, mid + Relief, face), long_, false, true);
			return b.Make("UQ_DrawerSeams");
		}

		// The drawer front: a block inside the frame, filling the set-back front of the body.
		private static Mesh MakeFront(Look l)
		{
			float piece = 2f / 3f;
			float w = piece * .5f;
			float face = ItemDrawers.Depth * .5f;
			float Lip = 0.037f; // margin to the frame
			Builder b = new Builder();
			// A box from FrontDepth behind the front edge to Proud behind it, inset by Lip on four
			// sides; with Proud 0.006 it is 0.144 deep and 0.5927 m square. Its -z face is left
			// out because it lies on the body's set-back front face.
			b.Block(new Vector3(-w + Lip, Lip, face - FrontDepth), new Vector3(w - Lip, piece - Lip, face - l.Proud), l.Square, l.AlongV, false);
			return b.Make("UQ_DrawerFront");
		}

		/// <summary>
		/// Twelve bars of square Bar cross-section on the edges of the frame: four full-length
		/// along x, four uprights and four along z. Uprights stop t short of the top and bottom,
		/// and z-bars t short of each end, so no two bars overlap.
		/// </summary>
		private static Mesh MakeBars(Look l, Vector4 r, bool v)
		{
			float piece = 2f / 3f;
			float x = piece * .5f, z = ItemDrawers.Depth * .5f, t = Bar;

			Builder b = new Builder();
			for (int a = 0; a < 2; ++a)
				for (int s = 0; s < 2; ++s)
				{
					float y0 = a == 0 ? 0 : piece - t, y1 = a == 0 ? t : piece;
					float z0 = s == 0 ? -z : z - t, z1 = s == 0 ? -z + t : z;
					b.Block(new Vector3(-x, y0, z0), new Vector3(x, y1, z1), r, v, true);
				}
			for (int a = 0; a < 2; ++a)
				for (int s = 0; s < 2; ++s)
				{
					float x0 = a == 0 ? -x : x - t, x1 = a == 0 ? -x + t : x;
					float z0 = s == 0 ? -z : z - t, z1 = s == 0 ? -z + t : z;
					b.Block(new Vector3(x0, t, z0), new Vector3(x1, piece - t, z1), r, v, true);
				}
			for (int a = 0; a < 2; ++a)
				for (int y = 0; y < 2; ++y)
				{
					float x0 = a == 0 ? -x : x - t, x1 = a == 0 ? -x + t : x;
					float y0 = y == 0 ? 0 : piece - t, y1 = y == 0 ? t : piece;
					b.Block(new Vector3(x0, y0, -z + t), new Vector3(x1, y1, z - t), r, v, true);
				}
			return b.Make("UQ_DrawerEdges");
		}

		/// <summary>
		/// Collects vertices, normals, UVs and indices for one mesh; each Quad adds four vertices
		/// of its own, so every face keeps its own normal and UVs.
		/// </summary>
		private sealed class Builder
		{
			internal readonly List<Vector3> V = new List<Vector3>(256);
			internal readonly List<Vector3> N = new List<Vector3>(256);
			internal readonly List<Vector2> U = new List<Vector2>(256);
			internal readonly List<int> T = new List<int>(384);

			internal void Quad(Vector3 o, Vector3 a, Vector3 b, Vector3 n, Vector4 r, bool alongV)
			{
				Quad(o, a, b, n, r, alongV, 1f);
			}

			/// <summary>
			/// o is a corner, a and b are the two edges from it, n is the outward normal, and r is
			/// the UV rectangle.
			/// </summary>
			internal void Quad(Vector3 o, Vector3 a, Vector3 b, Vector3 n, Vector4 r, bool alongV, float zShare)
			{
				Vector3 wide = a, tall = b;
				if (zShare < .999f && zShare > .001f) { wide.z /= zShare; tall.z /= zShare; }
				// Dividing z by zShare makes z edges count as longer in this test. swap is true
				// when a is at least as long as b, so that U follows the longer edge, and alongV
				// reverses that choice.
				bool swap = (wide.sqrMagnitude >= tall.sqrMagnitude - 1e-6f) != alongV;
				// Corners run round the quad; edges along z are shrunk towards the middle of the
				// rectangle by zShare.
				int baseV = V.Count;
				Vector3[] P = { o, o + a, o + a + b, o + b };
				Vector2[] C = { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
				bool span_x = Mathf.Abs(a.z) > 1e-5f, span_y = Mathf.Abs(b.z) > 1e-5f;
				float zt = zShare < .999f && zShare > .001f ? zShare : 1f;
				for (int i = 0; i < 4; ++i)
				{
					float uc = C[i].x, vc = C[i].y;
					if (zt < 1f)
					{
						// For example, zt 0.5 maps 0..1 to 0.25..0.75, so a z edge uses the middle
						// half of the rectangle.
						if (span_x) uc = (1f - zt) * .5f + uc * zt;
						if (span_y) vc = (1f - zt) * .5f + vc * zt;
					}
					float un = swap ? uc : vc;
					float vn = swap ? vc : uc;
					V.Add(P[i]); N.Add(n); U.Add(new Vector2(Mathf.Lerp(r.x, r.z, un), Mathf.Lerp(r.y, r.w, vn)));
				}
				// The winding follows the sign of (a × b)·n, so every quad is wound the same way
				// relative to its normal whatever order a and b come in.
				if (Vector3.Dot(Vector3.Cross(a, b), n) > 0)
				{
					T.Add(baseV); T.Add(baseV + 1); T.Add(baseV + 2); T.Add(baseV); T.Add(baseV + 2); T.Add(baseV + 3);
				}
				else
				{
					T.Add(baseV); T.Add(baseV + 2); T.Add(baseV + 1); T.Add(baseV); T.Add(baseV + 3); T.Add(baseV + 2);
				}
			}

			/// <summary>
			/// An axis-aligned box from min to max with the same UV rectangle on every face; back
			/// false leaves out the -z face, for blocks set against another surface.
			/// </summary>
			internal void Block(Vector3 min, Vector3 max, Vector4 r, bool alongV, bool back)
			{
				Vector3 d = max - min;
				Vector3 X = new Vector3(d.x, 0, 0), Y = new Vector3(0, d.y, 0), Z = new Vector3(0, 0, d.z);
				Quad(new Vector3(min.x, max.y, min.z), X, Z, Vector3.up, r, alongV);
				Quad(min, X, Z, Vector3.down, r, alongV);
				Quad(min, Z, Y, Vector3.left, r, alongV);
				Quad(new Vector3(max.x, min.y, min.z), Z, Y, Vector3.right, r, alongV);
				Quad(new Vector3(min.x, min.y, max.z), X, Y, Vector3.forward, r, alongV);
				if (back) Quad(min, X, Y, Vector3.back, r, alongV);
			}

			internal Mesh Make(string name)
			{
				Mesh m = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
				m.SetVertices(V);
				m.SetNormals(N);
				m.SetUVs(0, U);
				// White vertex colours, so the texture shows untinted.
				Color32[] c = new Color32[V.Count];
				for (int i = 0; i < c.Length; ++i) c[i] = new Color32(255, 255, 255, 255);
				m.colors32 = c;
				m.SetTriangles(T, 0);
				// Tangents are derived from the normals and UVs set above, so those must come
				// first.
				m.RecalculateBounds();
				m.RecalculateTangents();
				// Passing true drops the CPU copy, so these meshes can't be read or edited after
				// Make.
				m.UploadMeshData(true);
				return m;
			}
		}
	}
}
