/*
 * Renders a prefab into a 128×128 sprite icon with a transparent background. Chosen visual
 * children, or as a fallback bare copies of its meshes, are put under a hidden stage far above the
 * world. Their scripts and colliders are removed and everything is moved onto an unused layer. A
 * temporary directional light and camera frame the stage's bounds, and two renders, one on black
 * and one on white, are combined to recover alpha. It returns null when no free layer exists,
 * nothing can be rendered, or too few pixels come out visible. The finally block destroys every
 * temporary object on every path.
 */
using System;
using BepInEx;
using UnityEngine;

namespace UltimateQOL
{
    internal static class PostIcon
    {
        /// <summary>
        /// Side length in pixels of both the render texture and the resulting sprite.
        /// </summary>
        private const int Size = 128;

        internal static Sprite Render(GameObject prefab)
        {
            // An otherwise unused layer lets the camera and light cull everything except the
            // staged copies.
            int layer = FreeLayer();
            if (layer < 0)
            {
                return null;
            }

            GameObject stage = new GameObject("UQ_IconStage");
            // Copies instantiated under an inactive parent stay inactive, so their scripts do not
            // wake up before they are destroyed below.
            stage.SetActive(false);
            GameObject camRig = null;
            GameObject lightRig = null;
            RenderTexture rt = null;
            try
            {
                // Placed 10000 units up, away from world geometry.
                stage.transform.position = new Vector3(0f, 10000f, 0f);
                foreach (Transform child in prefab.transform)
                {
                    // Only direct children with these two names are copied, each keeping its local
                    // position and rotation.
                    if (child.name == "BlackMarblePostVisual" || child.name == "DvergrDemisterOnTop")
                    {
                        GameObject copy = UnityEngine.Object.Instantiate(child.gameObject, stage.transform);
                        copy.transform.localPosition = child.localPosition;
                        copy.transform.localRotation = child.localRotation;
                    }
                }

                if (stage.transform.childCount == 0)
                {
                    // fallback: copy the bare meshes in their relative placement
                    foreach (MeshRenderer mr in prefab.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        MeshFilter mf = mr.GetComponent<MeshFilter>();
                        if (mf == null || mf.sharedMesh == null)
                        {
                            continue;
                        }
                        GameObject part = new GameObject("part");
                        part.transform.SetParent(stage.transform, false);
                        // Each mesh keeps its offset from the prefab root. World rotation and
                        // lossy scale are applied directly, because the stage itself is unrotated
                        // and unscaled.
                        part.transform.position = stage.transform.position + (mr.transform.position - prefab.transform.position);
                        part.transform.rotation = mr.transform.rotation;
                        part.transform.localScale = mr.transform.lossyScale;
                        part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                        part.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                    }
                }

                // DestroyImmediate removes scripts and colliders before the stage is activated
                // further down.
                foreach (MonoBehaviour mb in stage.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    UnityEngine.Object.DestroyImmediate(mb);
                }
                foreach (Collider col in stage.GetComponentsInChildren<Collider>(true))
                {
                    UnityEngine.Object.DestroyImmediate(col);
                }
                foreach (Transform t in stage.GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.layer = layer;
                }
                // Lights inside the copies are limited to the stage layer so they cannot light the
                // world.
                foreach (Light light in stage.GetComponentsInChildren<Light>(true))
                {
                    light.cullingMask = 1 << layer;
                }

                stage.SetActive(true);
                DemisterPostSystem.FitLamp(stage);

                Bounds bounds = default(Bounds);
                bool any = false;
                foreach (Renderer r in stage.GetComponentsInChildren<Renderer>(false))
                {
                    // Particle renderers are left out so effects do not enlarge the framed bounds.
                    if (r == null || r.GetType().Name.IndexOf("Particle", StringComparison.Ordinal) >= 0)
                    {
                        continue;
                    }
                    if (!any)
                    {
                        bounds = r.bounds;
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(r.bounds);
                    }
                }
                if (!any)
                {
                    return null;
                }

                lightRig = new GameObject("UQ_IconLight");
                Light sun = lightRig.AddComponent<Light>();
                sun.type = LightType.Directional;
                sun.intensity = 1.3f;
                sun.cullingMask = 1 << layer;
                // Fixed key light, tilted down and to the side, lighting only the stage layer.
                lightRig.transform.rotation = Quaternion.Euler(35f, -35f, 0f);

                camRig = new GameObject("UQ_IconCamera");
                Camera cam = camRig.AddComponent<Camera>();
                // Disabled so the camera draws only when Shoot calls Render explicitly.
                cam.enabled = false;
                cam.cullingMask = 1 << layer;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.renderingPath = RenderingPath.Forward;
                cam.fieldOfView = 25f;
                cam.allowHDR = false;
                cam.allowMSAA = false;

                // alpha is recovered from two renders from the same camera spot, on black and on white
                float radius = bounds.extents.magnitude;
                // Distance at which the bounding sphere fits the vertical field of view, with a 5%
                // margin. For example, a radius of 1 with a 25° FOV gives 1 / sin 12.5° ≈ 4.62,
                // times 1.05 ≈ 4.85.
                float distance = radius / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.05f;
                Vector3 outward = (Quaternion.Euler(12f, 30f, 0f) * Vector3.back);
                // Subtracting outward times -distance places the camera distance units along
                // outward from the centre, looking back at it.
                cam.transform.position = bounds.center - outward * (-distance);
                cam.transform.LookAt(bounds.center);
                // The clip planes bracket the sphere with room to spare; the near plane never
                // drops below 0.05.
                cam.nearClipPlane = Mathf.Max(0.05f, distance - radius * 2f);
                cam.farClipPlane = distance + radius * 2f;

                rt = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                Color32[] onBlack = Shoot(cam, rt, Color.black);
                Color32[] onWhite = Shoot(cam, rt, Color.white);
                cam.targetTexture = null;

                Texture2D tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                Color32[] pixels = new Color32[Size * Size];
                int lit = 0;
                for (int i = 0; i < pixels.Length; i++)
                {
                    // Opaque pixels look the same on both backgrounds (difference 0, alpha 1),
                    // while empty pixels differ by 255 on each channel (total 765, alpha 0). A
                    // half-covered pixel differing by about 382 gets alpha ≈ 0.5.
                    float a = 1f - ((onWhite[i].r - onBlack[i].r) + (onWhite[i].g - onBlack[i].g) + (onWhite[i].b - onBlack[i].b)) / 765f;
                    a = Mathf.Clamp01(a);
                    // Nearly transparent pixels are cleared, which also avoids dividing by a tiny
                    // alpha below.
                    if (a < 0.02f)
                    {
                        pixels[i] = new Color32(0, 0, 0, 0);
                        continue;
                    }
                    lit++;
                    // Dividing the on-black colour by alpha recovers the unblended colour. For
                    // example, red 60 at alpha 0.5 becomes 120.
                    pixels[i] = new Color32(
                        (byte)Mathf.Clamp(onBlack[i].r / a, 0f, 255f),
                        (byte)Mathf.Clamp(onBlack[i].g / a, 0f, 255f),
                        (byte)Mathf.Clamp(onBlack[i].b / a, 0f, 255f),
                        (byte)(a * 255f));
                }
                // Fewer than 327 visible pixels out of 16384 (one fiftieth) is treated as a failed
                // render.
                if (lit < pixels.Length / 50)
                {
                    UnityEngine.Object.Destroy(tex);
                    return null;
                }
                tex.SetPixels32(pixels);
                tex.Apply();
                tex.name = "UQ_MistPostIcon";
                // Pivot at the centre, at 100 pixels per unit.
                return Sprite.Create(tex, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
            }
            finally
            {
                if (rt != null)
                {
                    rt.Release();
                    UnityEngine.Object.Destroy(rt);
                }
                if (camRig != null)
                {
                    UnityEngine.Object.Destroy(camRig);
                }
                if (lightRig != null)
                {
                    UnityEngine.Object.Destroy(lightRig);
                }
                // Deactivating before Destroy hides the stage for the rest of the frame, since
                // Destroy takes effect later.
                stage.SetActive(false);
                UnityEngine.Object.Destroy(stage);
            }
        }

        /// <summary>
        /// Renders on the given background and reads the pixels back from the render texture. The
        /// active render texture is swapped in only for ReadPixels and then restored.
        /// </summary>
        private static Color32[] Shoot(Camera cam, RenderTexture rt, Color background)
        {
            cam.backgroundColor = background;
            cam.Render();
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;
            Texture2D shot = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            shot.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0);
            shot.Apply();
            RenderTexture.active = previous;
            Color32[] pixels = shot.GetPixels32();
            UnityEngine.Object.Destroy(shot);
            return pixels;
        }

        /// <summary>
        /// Layers 0–7 are Unity's built-in layers, so only 31 down to 8 are scanned. An unnamed
        /// layer is taken as free, and -1 means none was found.
        /// </summary>
        private static int FreeLayer()
        {
            // user layers only, highest unnamed one first
            for (int layer = 31; layer >= 8; layer--)
            {
                if (string.IsNullOrEmpty(LayerMask.LayerToName(layer)))
                {
                    return layer;
                }
            }
            return -1;
        }
    }
}
