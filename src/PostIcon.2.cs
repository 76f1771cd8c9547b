using System;
using Object = UnityEngine.Object;
using UnityEngine;

namespace UltimateQOL;

// Renders a menu icon for the demister post from its model.
//
// The prefab is shot twice, over a pitch-black and a pure-white background, with its own
// light on a layer nothing else uses. The per-pixel difference gives the coverage:
// coverage = 1 - (white - black)/765. The black render divided by the coverage gives the colour.
internal static class PostIcon
{
    /// <summary>
    /// Both renders and the finished icon are 128 by 128, so the pixel arrays line up index for
    /// index.
    /// </summary>
    private const int Size = 128;

    // Null when nothing usable could be rendered.
    internal static Sprite Render(GameObject prefab)
    {
        // Searching from layer 31 down means only a layer with no name is borrowed, so the camera
        // sees nothing of the scene around it.
        int layer = FreeLayer();
        if (layer < 0) return null;
        // The stage starts inactive so copied scripts cannot wake up (Awake/OnEnable) before they
        // are stripped below.
        GameObject stage = new GameObject("UQ_IconStage");
        stage.SetActive(false);
        GameObject cameraGo = null, lightGo = null;
        RenderTexture rt = null;
        try
        {
            // The stage sits far above the world so scene geometry stays out of the camera's clip
            // range.
            stage.transform.position = new Vector3(0f, 10000f, 0f);

            // Only the post and the demister on top of it are copied.
            foreach (Transform part in prefab.transform)
            {
                if (part.name != "BlackMarblePostVisual" && part.name != "DvergrDemisterOnTop")
                    continue;
                GameObject copy = Object.Instantiate(part.gameObject, stage.transform);
                copy.transform.localPosition = part.localPosition;
                copy.transform.localRotation = part.localRotation;
            }
            // Copying by name found nothing, so the model is rebuilt from its mesh renderers
            // instead.
            if (stage.transform.childCount == 0)
            {
                // No named parts: take the model over as meshes with their own materials.
                foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    MeshFilter mf = mr.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    GameObject part = new GameObject("part");
                    part.transform.SetParent(stage.transform, false);
                    // World offsets relative to the prefab root are kept, so the parts stay in the
                    // same arrangement around the stage.
                    part.transform.position = stage.transform.position
                                              + (mr.transform.position - prefab.transform.position);
                    part.transform.rotation = mr.transform.rotation;
                    // lossyScale is used because the new parts hang directly under the stage and
                    // would otherwise lose their parents' scale.
                    part.transform.localScale = mr.transform.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    part.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                }
            }

            // Leave only visuals: scripts and colliders would run once the stage is switched on.
            foreach (MonoBehaviour mb in stage.GetComponentsInChildren<MonoBehaviour>(true))
                Object.DestroyImmediate(mb);
            // Destroying immediately, not at frame end, matters because the stage is switched on a
            // few lines below.
            foreach (Collider col in stage.GetComponentsInChildren<Collider>(true))
                Object.DestroyImmediate(col);
            foreach (Transform t in stage.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
            // Lights in the copied model only light the icon layer, not the world.
            foreach (Light lgt in stage.GetComponentsInChildren<Light>(true))
                lgt.cullingMask = 1 << layer;

            // Renderer bounds and the fitting in FitLamp need an active hierarchy.
            stage.SetActive(true);
            DemisterPostSystem.FitLamp(stage);

            Bounds box = default;
            bool first = false;
            foreach (Renderer r in stage.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || r.GetType().Name.IndexOf("Particle", StringComparison.Ordinal) >= 0)
                    continue; // particles stay out of the framing
                if (!first) { box = r.bounds; first = true; }
                else box.Encapsulate(r.bounds);
            }
            // With no non-particle renderer there is nothing to frame.
            if (!first) return null;

            lightGo = new GameObject("UQ_IconLight");
            Light key = lightGo.AddComponent<Light>();
            key.type = LightType.Directional;
            key.intensity = 1.3f;
            key.cullingMask = 1 << layer;
            lightGo.transform.rotation = Quaternion.Euler(35f, -35f, 0f);

            cameraGo = new GameObject("UQ_IconCamera");
            Camera cam = cameraGo.AddComponent<Camera>();
            // A disabled camera only draws when Render is called, which happens exactly twice.
            cam.enabled = false;
            cam.cullingMask = 1 << layer;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.renderingPath = RenderingPath.Forward;
            cam.fieldOfView = 25f;
            // HDR and MSAA are off so the readback is plain 8-bit colour with no blended edge
            // samples that would spoil the coverage formula.
            cam.allowHDR = false;
            cam.allowMSAA = false;

            float radius = box.extents.magnitude;
            // The bounding sphere just fits the 25° view: distance = radius / sin(12.5°) × 1.05,
            // so a radius of 1 gives about 4.85.
            float distance = radius / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.05f;
            // An oblique view shows body and base, not only the front face.
            Vector3 away = Quaternion.Euler(12f, 30f, 0f) * Vector3.back;
            cam.transform.position = box.center - away * -distance;
            cam.transform.LookAt(box.center);
            // Near and far clip enclose the sphere with one radius of margin on each side; near is
            // kept at 0.05 or above.
            cam.nearClipPlane = Mathf.Max(0.05f, distance - radius * 2f);
            cam.farClipPlane = distance + radius * 2f;

            rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
            cam.targetTexture = rt;
            // The black render must come first here only because the two arrays are compared pixel
            // by pixel; both use the same camera pose.
            Color32[] black = Shoot(cam, rt, Color.black);
            Color32[] white = Shoot(cam, rt, Color.white);
            cam.targetTexture = null;

            Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            Color32[] rgba = new Color32[Size * Size];
            int solid = 0;
            for (int i = 0; i < rgba.Length; i++)
            {
                // An opaque pixel looks the same on both backgrounds (difference 0, coverage 1);
                // an empty one goes from 0 to 255 on all three channels (difference 765, coverage
                // 0).
                float coverage = 1f - (white[i].r - black[i].r + (white[i].g - black[i].g)
                                       + (white[i].b - black[i].b)) / 765f;
                coverage = Mathf.Clamp01(coverage);
                // Pixels under 2% coverage become fully transparent, so noise around the model
                // leaves no faint halo.
                if (coverage < 0.02f)
                {
                    rgba[i] = new Color32(0, 0, 0, 0);
                    continue;
                }
                solid++;
                // Dividing the black render by the coverage takes the background back out.
                rgba[i] = new Color32(
                    (byte)Mathf.Clamp(black[i].r / coverage, 0f, 255f),
                    (byte)Mathf.Clamp(black[i].g / coverage, 0f, 255f),
                    (byte)Mathf.Clamp(black[i].b / coverage, 0f, 255f),
                    (byte)(coverage * 255f));
            }
            // Fewer than 16384 / 50 = 327 visible pixels counts as a failed render.
            if (solid < rgba.Length / 50)
            {
                Object.Destroy(tex);
                return null;
            }
            tex.SetPixels32(rgba);
            tex.Apply();
            tex.name = "UQ_MistPostIcon";
            return Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
        }
        finally
        {
            // Cleanup runs on every exit, including the early null returns.
            if (rt != null) { rt.Release(); Object.Destroy(rt); }
            if (cameraGo != null) Object.Destroy(cameraGo);
            if (lightGo != null) Object.Destroy(lightGo);
            stage.SetActive(false);
            Object.Destroy(stage);
        }
    }

    // One render over the given background colour, read back as pixels.
    private static Color32[] Shoot(Camera cam, RenderTexture rt, Color background)
    {
        cam.backgroundColor = background;
        cam.Render();
        // RenderTexture.active is restored afterwards so other rendering is not left reading from
        // this texture.
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
        tex.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
        tex.Apply();
        RenderTexture.active = previous;
        Color32[] pixels = tex.GetPixels32();
        Object.Destroy(tex);
        return pixels;
    }

    // A layer nothing uses: the stage's meshes are only visible to the camera.
    private static int FreeLayer()
    {
        // Layers 0 to 7 are skipped: Unity reserves them.
        for (int i = 31; i >= 8; i--)
            if (string.IsNullOrEmpty(LayerMask.LayerToName(i))) return i;
        return -1;
    }
}
