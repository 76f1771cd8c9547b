// Stand-in for UnityEngine's renderers, materials and meshes: Renderer kinds, Material, Shader, MaterialPropertyBlock,
// Mesh, MeshFilter, LODGroup, and the UnityEngine.Rendering enums. Plain data: nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Always = 8 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Camera = 0, Object = 1, ForceNoMotion = 2 }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    // Named property values, shared by Material and MaterialPropertyBlock.
    internal sealed class PropertySheet
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        internal PropertySheet Copy()
        {
            PropertySheet c = new PropertySheet();
            foreach (KeyValuePair<int, object> p in Values) c.Values[p.Key] = p.Value;
            return c;
        }

        internal T Get<T>(int id, T fallback) => Values.TryGetValue(id, out object v) && v is T t ? t : fallback;
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();
        private readonly (string Name, ShaderPropertyType Type)[] m_Properties;

        // Stand-in only: a shader with its declared properties, found afterwards by Shader.Find(name).
        public Shader(string name, params (string Name, ShaderPropertyType Type)[] properties)
        {
            this.name = name;
            m_Properties = properties ?? new (string, ShaderPropertyType)[0];
            s_Shaders[name] = this;
        }

        public static int PropertyToID(string name)
        {
            if (!s_Ids.TryGetValue(name, out int id))
            {
                id = s_Ids.Count + 1;
                s_Ids[name] = id;
            }
            return id;
        }

        // Unity's built-in shaders that the plug-in asks for, with their properties.
        public static Shader Find(string name)
        {
            if (s_Shaders.TryGetValue(name, out Shader s) && s) return s;
            // Any other name not already built with the constructor gives null here, while Unity
            // also finds its other built-in shaders and project shaders.
            switch (name)
            {
                case "Sprites/Default":
                case "UI/Default":
                    return new Shader(name, ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color));
                case "Unlit/Transparent":
                    return new Shader(name, ("_MainTex", ShaderPropertyType.Texture));
                case "Hidden/Internal-Colored":
                    return new Shader(name, ("_Color", ShaderPropertyType.Color), ("_SrcBlend", ShaderPropertyType.Float), ("_DstBlend", ShaderPropertyType.Float),
                        ("_Cull", ShaderPropertyType.Float), ("_ZWrite", ShaderPropertyType.Float), ("_ZTest", ShaderPropertyType.Float));
                default:
                    return null;
            }
        }

        public int GetPropertyCount() => m_Properties.Length;
        public string GetPropertyName(int propertyIndex) => m_Properties[propertyIndex].Name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_Properties[propertyIndex].Type;

        internal bool Declares(int id)
        {
            foreach (var p in m_Properties) if (PropertyToID(p.Name) == id) return true;
            return false;
        }
    }

    public class Material : Object
    {
        internal PropertySheet m_Sheet = new PropertySheet();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            m_Sheet = source.m_Sheet.Copy();
            m_Keywords = new HashSet<string>(source.m_Keywords);
            m_Tags = new Dictionary<string, string>(source.m_Tags);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        public Vector2 mainTextureScale
        {
            get { return GetTextureScale("_MainTex"); }
            set { SetTextureScale("_MainTex", value); }
        }

        public Vector2 mainTextureOffset
        {
            get { return GetTextureOffset("_MainTex"); }
            set { SetTextureOffset("_MainTex", value); }
        }

        private readonly Dictionary<string, string> m_Tags = new Dictionary<string, string>();

        public void SetOverrideTag(string tag, string val) => m_Tags[tag] = val;

        // Activates the pass for GL drawing; nothing is drawn here.
        public bool SetPass(int pass) => shader != null;

        public string[] shaderKeywords
        {
            get { return new List<string>(m_Keywords).ToArray(); }
            set
            {
                m_Keywords.Clear();
                if (value != null) m_Keywords.UnionWith(value);
            }
        }

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);

        // A property exists when the shader declares it.
        public bool HasProperty(int nameID) => shader != null && shader.Declares(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => m_Sheet.Values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_Sheet.Get(nameID, 0f);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(int nameID, Color value) => m_Sheet.Values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => m_Sheet.Get(nameID, Color.white);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetTexture(int nameID, Texture value) => m_Sheet.Values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => m_Sheet.Get<Texture>(nameID, null);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetTextureScale(string name, Vector2 value) => m_Sheet.Values[Shader.PropertyToID(name + "_ST.scale")] = value;
        public Vector2 GetTextureScale(string name) => m_Sheet.Get(Shader.PropertyToID(name + "_ST.scale"), Vector2.one);
        public void SetTextureOffset(string name, Vector2 value) => m_Sheet.Values[Shader.PropertyToID(name + "_ST.offset")] = value;
        public Vector2 GetTextureOffset(string name) => m_Sheet.Get(Shader.PropertyToID(name + "_ST.offset"), Vector2.zero);
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertySheet m_Sheet = new PropertySheet();

        public bool isEmpty => m_Sheet.Values.Count == 0;

        public void Clear() => m_Sheet.Values.Clear();

        public void SetFloat(int nameID, float value) => m_Sheet.Values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_Sheet.Get(nameID, 0f);
        public void SetColor(int nameID, Color value) => m_Sheet.Values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => m_Sheet.Get(nameID, Color.clear);
        public void SetTexture(int nameID, Texture value) => m_Sheet.Values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
    }

    public class Renderer : Component
    {
        private Material[] m_Materials = new Material[0];
        private bool m_Instanced;
        private PropertySheet m_Block;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; }
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public int sortingOrder { get; set; }

        // Nothing is rendered here, so no camera sees the renderer.
        public bool isVisible => false;

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                else m_Materials = (Material[])m_Materials.Clone();
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        // The renderer's own copies of its materials, made on first use, as in Unity.
        public Material material
        {
            get { return materials.Length > 0 ? m_Materials[0] : null; }
            set { sharedMaterial = value; m_Instanced = true; }
        }

        public Material[] materials
        {
            get
            {
                if (!m_Instanced)
                {
                    m_Instanced = true;
                    m_Materials = (Material[])m_Materials.Clone();
                    for (int i = 0; i < m_Materials.Length; i++)
                    {
                        if (m_Materials[i] != null) m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
                    }
                }
                return (Material[])m_Materials.Clone();
            }
            set { sharedMaterials = value; m_Instanced = true; }
        }

        // World box of the mesh of this object (or a point at the transform when it has none).
        public Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                Mesh m = f != null ? f.sharedMesh : (this as SkinnedMeshRenderer)?.sharedMesh;
                return m != null ? Physics.WorldBox(transform, m.bounds.center, m.bounds.size) : new Bounds(transform.position, Vector3.zero);
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_Block = properties != null && !properties.isEmpty ? properties.m_Sheet.Copy() : null;
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (m_Block != null) foreach (KeyValuePair<int, object> p in m_Block.Values) dest.m_Sheet.Values[p.Key] = p.Value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get { return m_Positions.Length; }
            set { Array.Resize(ref m_Positions, Math.Max(0, value)); }
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < m_Positions.Length; i++) m_Positions[i] = positions[i];
        }

        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_Positions.Length);
            Array.Copy(m_Positions, positions, n);
            return n;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        public Mesh mesh
        {
            // Returns the shared mesh itself; Unity's mesh getter first replaces it with a copy
            // owned by this filter, so edits made through it here reach every user of the mesh.
            get { return sharedMesh; }
            set { sharedMesh = value; }
        }
    }

    public sealed class Mesh : Object
    {
        private int[][] m_SubMeshes = new int[1][] { new int[0] };

        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];

        public Color32[] colors32
        {
            get
            {
                Color32[] a = new Color32[colors.Length];
                for (int i = 0; i < a.Length; i++) a[i] = colors[i];
                return a;
            }
            set
            {
                Color[] a = new Color[value.Length];
                for (int i = 0; i < a.Length; i++) a[i] = value[i];
                colors = a;
            }
        }
        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable => true;
        public int vertexCount => vertices.Length;

        public int subMeshCount
        {
            get { return m_SubMeshes.Length; }
            set { Array.Resize(ref m_SubMeshes, Math.Max(1, value)); }
        }

        public int[] triangles
        {
            get { return GetTriangles(0); }
            set { SetTriangles(value, 0, true); }
        }

        public int[] GetTriangles(int submesh) => (int[])(m_SubMeshes[submesh] ?? new int[0]).Clone();

        public void GetTriangles(List<int> triangles, int submesh)
        {
            triangles.Clear();
            triangles.AddRange(m_SubMeshes[submesh] ?? new int[0]);
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            // Stores any index list as given; Unity logs an error and keeps the old indices when
            // their count is not a multiple of three or one points past the vertices, and a
            // submesh index out of range throws here where Unity logs an error.
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            // Other channels are dropped here; Unity stores channels 1 to 7 as uv2 to uv8.
            if (channel == 0) uv = uvs.ToArray();
        }

        public void SetColors(List<Color32> inColors)
        {
            Color[] a = new Color[inColors.Count];
            for (int i = 0; i < a.Length; i++) a[i] = inColors[i];
            colors = a;
        }

        /// <summary>
        /// Has no effect here; in Unity it only hints that the mesh will be updated often.
        /// </summary>
        public void MarkDynamic() { }

        // Nothing is uploaded here; the data stays readable.
        public void UploadMeshData(bool markNoLongerReadable) { }

        // Every submesh is a triangle list here.
        public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;

        public void GetVertices(List<Vector3> vertices)
        {
            vertices.Clear();
            vertices.AddRange(this.vertices);
        }

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();

        // Tangents along the u direction of each triangle, w = 1 (or -1 when the uv map is mirrored).
        public void RecalculateTangents()
        {
            Vector3[] v = vertices;
            Vector2[] t = uv;
            Vector3[] acc = new Vector3[v.Length];
            // Only submesh 0's triangles are used here, while Unity's RecalculateTangents covers
            // every submesh.
            int[] tri = triangles;
            if (t.Length == v.Length)
            {
                for (int i = 0; i + 2 < tri.Length; i += 3)
                {
                    int a = tri[i], b = tri[i + 1], c = tri[i + 2];
                    Vector3 e1 = v[b] - v[a], e2 = v[c] - v[a];
                    Vector2 d1 = t[b] - t[a], d2 = t[c] - t[a];
                    float r = d1.x * d2.y - d2.x * d1.y;
                    if (Math.Abs(r) < 1E-12f) continue;
                    Vector3 dir = (e1 * d2.y - e2 * d1.y) / r;
                    acc[a] += dir;
                    acc[b] += dir;
                    acc[c] += dir;
                }
            }
            Vector3[] n = normals;
            Vector4[] result = new Vector4[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 nn = i < n.Length ? n[i] : Vector3.up;
                Vector3 tt = (acc[i] - nn * Vector3.Dot(nn, acc[i])).normalized;
                // w is 1 for every vertex here; Unity sets -1 where the uv map is mirrored.
                result[i] = new Vector4(tt.x, tt.y, tt.z, 1f);
            }
            tangents = result;
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            Bounds b = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 v in vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[vertices.Length];
            // Only submesh 0 feeds the normals here; Unity uses the triangles of every submesh.
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(vertices[t[i + 1]] - vertices[t[i]], vertices[t[i + 2]] - vertices[t[i]]);
                n[t[i]] += f;
                n[t[i + 1]] += f;
                n[t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        public void Clear()
        {
            vertices = new Vector3[0];
            normals = new Vector3[0];
            tangents = new Vector4[0];
            uv = new Vector2[0];
            colors = new Color[0];
            m_SubMeshes = new int[1][] { new int[0] };
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] m_LODs = new LOD[0];

        public bool enabled { get; set; } = true;

        /// <summary>
        /// Nothing in this stub fills m_LODs, so this gives an empty array; Unity returns the LODs
        /// set on the group.
        /// </summary>
        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();
    }
}
