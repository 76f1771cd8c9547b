// Stand-in for UnityEngine.Camera and Light (with their enums): plain data; a camera projects points but renders nothing.
using System;

namespace UnityEngine
{
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredShading = 3 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public float[] layerCullDistances { get; set; } = new float[32];
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        private float m_Aspect = -1f;

        public float aspect
        {
            get { return m_Aspect > 0f ? m_Aspect : pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; }
            set { m_Aspect = value; }
        }

        public void ResetAspect() => m_Aspect = -1f;

        // The enabled camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (Camera c in FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
                {
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        // Only set while a camera renders, which never happens here.
        public static Camera current => null;

        // Perspective projection to pixels; z is the distance along the view direction.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Math.Abs(v.z) < 1E-6f) return new Vector3(0f, 0f, v.z);
            float x = v.x / (v.z * t * aspect);
            float y = v.y / (v.z * t);
            return new Vector3((x * 0.5f + 0.5f) * pixelWidth, (y * 0.5f + 0.5f) * pixelHeight, v.z);
        }

        // Nothing is rendered here: the target keeps its pixels.
        public void Render() { }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public int cullingMask { get; set; } = -1;
        public float[] layerShadowCullDistances { get; set; } = new float[32];
    }
}
