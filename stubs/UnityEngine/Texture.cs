// Stand-in for UnityEngine's textures: Texture, Texture2D (real pixel storage), RenderTexture, Sprite and their enums.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        Default = 7
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public float mipMapBias { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        private Color32[] m_Pixels;
        private int m_Width;
        private int m_Height;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored here; Unity builds mipmaps when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Reinitialize(width, height);
        }

        public TextureFormat format { get; private set; }
        public override int width { get { return m_Width; } set { } }
        public override int height { get { return m_Height; } set { } }
        /// <summary>
        /// Always true here; in Unity it depends on import settings and on Apply with
        /// makeNoLongerReadable.
        /// </summary>
        public bool isReadable => true;

        private static Texture2D s_White;

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    s_White.SetPixels(Fill(16, Color.white));
                }
                return s_White;
            }
        }

        private static Color[] Fill(int n, Color c)
        {
            Color[] a = new Color[n];
            for (int i = 0; i < n; i++) a[i] = c;
            return a;
        }

        public bool Reinitialize(int width, int height)
        {
            m_Width = Math.Max(1, width);
            m_Height = Math.Max(1, height);
            m_Pixels = new Color32[m_Width * m_Height];
            return true;
        }

        public Color GetPixel(int x, int y)
        {
            // Out-of-range coordinates are clamped here whatever wrapMode is; Unity clamps or
            // repeats them by wrapMode.
            x = Mathf.Clamp(x, 0, m_Width - 1);
            y = Mathf.Clamp(y, 0, m_Height - 1);
            return m_Pixels[y * m_Width + x];
        }

        /// <summary>
        /// Takes the nearest pixel here with no interpolation, unlike Unity's bilinear filtering.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * m_Width), (int)(v * m_Height));

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_Width || y >= m_Height) return;
            m_Pixels[y * m_Width + x] = color;
        }

        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < m_Pixels.Length && i < colors.Length; i++) m_Pixels[i] = colors[i];
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
            {
                for (int i = 0; i < blockWidth; i++) SetPixel(x + i, y + j, colors[j * blockWidth + i]);
            }
        }

        public Color32[] GetPixels32() => (Color32[])m_Pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            Array.Copy(colors, m_Pixels, Math.Min(colors.Length, m_Pixels.Length));
        }

        // Pixels stay uncompressed here.
        public void Compress(bool highQuality) { }

        // Nothing to upload: the pixels are read back from memory.
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        /// <summary>
        /// makeNoLongerReadable is ignored here; in Unity the pixels then can't be read back on the
        /// CPU.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Copies from the active RenderTexture (blank here: nothing is rendered).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    // With no active RenderTexture this writes clear pixels; Unity reads from the
                    // screen instead.
                    Color c = rt != null ? rt.m_Pixels.GetPixel((int)source.x + x, (int)source.y + y) : Color.clear;
                    SetPixel(destX + x, destY + y, c);
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        // The render target's pixels; nothing draws into them but Graphics.Blit.
        internal Texture2D m_Pixels;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
            m_Pixels = new Texture2D(width, height, TextureFormat.RGBA32, false);
        }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        private bool m_Created;

        /// <summary>
        /// Only a flag here; Unity allocates the texture on the GPU.
        /// </summary>
        public bool Create() => m_Created = true;
        public bool IsCreated() => m_Created;
        public void Release() => m_Created = false;

        /// <summary>
        /// Always a new texture here; Unity reuses pooled ones.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);

        /// <summary>
        /// Destroys the texture here; Unity returns it to the pool for reuse.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        private Vector2 m_Pivot;

        // In pixels from the rect's corner (given normalised to Create).
        public Vector2 pivot => Vector2.Scale(m_Pivot, rect.size);
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        // Sprites here are full rectangles: no trimming offset.
        public Vector2 textureRectOffset => Vector2.zero;

        // Size in world units around the pivot.
        public Bounds bounds
        {
            get
            {
                Vector2 size = rect.size / pixelsPerUnit;
                Vector2 c = Vector2.Scale(new Vector2(0.5f, 0.5f) - m_Pivot, size);
                return new Bounds(new Vector3(c.x, c.y, 0f), new Vector3(size.x, size.y, 0.2f));
            }
        }

        /// <summary>
        /// extrude and meshType are ignored here; Unity uses them to build the sprite's mesh.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            return new Sprite { texture = texture, rect = rect, m_Pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight);
        }
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public static class Graphics
    {
        // Copies the source pixels into the destination, scaled (and offset) as given.
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            Texture2D src = source as Texture2D ?? (source as RenderTexture)?.m_Pixels;
            // A null dest does nothing here; Unity blits to the screen.
            if (dest == null || src == null) return;
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width * scale.x + offset.x;
                    float v = (y + 0.5f) / dest.height * scale.y + offset.y;
                    dest.m_Pixels.SetPixel(x, y, src.GetPixelBilinear(u, v));
                }
            }
        }

        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        // Nothing is drawn here.
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, Rendering.ShadowCastingMode castShadows, bool receiveShadows) { }
    }

    public static class GL
    {
        public const int QUADS = 7;

        // Immediate-mode drawing draws nothing here.
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void MultMatrix(Matrix4x4 m) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex(Vector3 v) { }
    }

    // Image files: here a "JPEG" holds the pixels as they are (width, height, then RGBA bytes), and LoadImage reads
    // exactly that back.
    public static class ImageConversion
    {
        public static byte[] EncodeToJPG(Texture2D tex, int quality) => Encode(tex.GetPixels32(), tex.width, tex.height);

        public static byte[] EncodeArrayToJPG(Array array, Experimental.Rendering.GraphicsFormat format, uint width, uint height, uint rowBytes = 0, int quality = 75)
        {
            // Only a Color32[] of width*height pixels is accepted here, with format, rowBytes and
            // quality ignored; Unity encodes any supported format.
            return array is Color32[] pixels && pixels.Length == width * height ? Encode(pixels, (int)width, (int)height) : null;
        }

        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // markNonReadable is ignored here; in Unity true makes the texture unreadable
            // afterwards.
            if (tex == null || data == null || data.Length < 8) return false;
            int w = BitConverter.ToInt32(data, 0), h = BitConverter.ToInt32(data, 4);
            if (w <= 0 || h <= 0 || data.Length != 8 + w * h * 4) return false;
            Color32[] pixels = new Color32[w * h];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = new Color32(data[8 + i * 4], data[9 + i * 4], data[10 + i * 4], data[11 + i * 4]);
            tex.Reinitialize(w, h);
            tex.SetPixels32(pixels);
            return true;
        }

        private static byte[] Encode(Color32[] pixels, int w, int h)
        {
            byte[] data = new byte[8 + pixels.Length * 4];
            BitConverter.GetBytes(w).CopyTo(data, 0);
            BitConverter.GetBytes(h).CopyTo(data, 4);
            for (int i = 0; i < pixels.Length; i++)
            {
                data[8 + i * 4] = pixels[i].r;
                data[9 + i * 4] = pixels[i].g;
                data[10 + i * 4] = pixels[i].b;
                data[11 + i * 4] = pixels[i].a;
            }
            return data;
        }
    }
}
