/*
 * Attaches a PortalPhotoTag to each portal as it wakes, except on a dedicated server, and hooks
 * portal hover text, teleporting and ZDO destruction into PortalPhoto. While enabled, a tag is
 * listed in PortalPhoto.Loaded. It holds a mesh and a UV array made by MakeView. On the first
 * Opening call it measures the portal's opening once and caches it in the portal's local space,
 * then converts it to world space on every call. PhotoKey pairs a spot with a slot and has value
 * equality and a hash, so it can serve as a hash key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltimateQOL
{
    internal struct PhotoKey : IEquatable<PhotoKey>
    {
        internal readonly long Spot;
        internal readonly int Slot;

        internal PhotoKey(long spot, int slot)
        {
            Spot = spot;
            Slot = slot;
        }

        public bool Equals(PhotoKey o) { return Slot == o.Slot && Spot == o.Spot; }
        public override bool Equals(object o) { return o is PhotoKey && Equals((PhotoKey)o); }
        /// <summary>
        /// Multiplication binds tighter than XOR, so a spot hash of 3 and slot 1 give (3*7)^1 = 20.
        /// </summary>
        public override int GetHashCode() { return Spot.GetHashCode() * 7 ^ Slot; }
        public static bool operator ==(PhotoKey a, PhotoKey b) { return a.Equals(b); }
        public static bool operator !=(PhotoKey a, PhotoKey b) { return !a.Equals(b); }
    }

    internal sealed class PortalPhotoTag : MonoBehaviour
    {
        internal TeleportWorld Portal;
        internal long TargetSpot;
        internal float Reveal;
        internal Mesh View;
        internal Vector2[] Uv;
        internal Color Tint = Color.white;
        internal float Phase;
        internal PhotoKey ShowA;
        internal PhotoKey ShowB;
        internal float Mix;
        private bool _measured;
        private bool _ok;
        private Vector3 _localC;
        private Vector3 _localN;
        private Vector3 _localUp;
        private float _w;
        private float _h;

        internal void MakeView()
        {
            View = PortalPhoto.NewMesh();
            Uv = new Vector2[View.vertexCount];
            // Only the low 10 bits of the instance ID are kept, so Phase lies between 0 and
            // 1023*0.37, about 378.5; an ID of 1025 gives 0.37.
            Phase = (GetInstanceID() & 0x3FF) * 0.37f;
        }

        void OnDestroy()
        {
            if (View != null) Object.Destroy(View);
            View = null;
        }

        void Awake()
        {
            Portal = GetComponent<TeleportWorld>();
        }

        void OnEnable()
        {
            PortalPhoto.Loaded.Add(this);
        }

        void OnDisable()
        {
            PortalPhoto.Loaded.Remove(this);
        }

        /// <summary>
        /// All outputs are zeroed first, so callers get zeros along with false when the opening
        /// could not be measured.
        /// </summary>
        internal bool Opening(out Vector3 c, out Vector3 n, out Vector3 up, out float w, out float h)
        {
            c = n = up = Vector3.zero;
            w = h = 0f;
            if (!_measured) Measure();
            if (!_ok) return false;
            Transform t = transform;
            c = t.TransformPoint(_localC);
            n = t.TransformDirection(_localN).normalized;
            up = t.TransformDirection(_localUp).normalized;
            w = _w;
            h = _h;
            return true;
        }

        void Measure()
        {
            // The flag is set before any work, so a failed or thrown measurement is not retried
            // and the tag stays unusable.
            _measured = true;
            try
            {
                Transform me = transform;

                // Wooden portals skip collider measurement and use a fixed frame: centre 1.45 up,
                // normal local forward, 2.1 wide by 2.4 high.
                if (Utils.GetPrefabName(gameObject) == "portal_wood")
                {
                    _localC = new Vector3(0f, 1.45f, 0f);
                    _localN = Vector3.forward;
                    _localUp = Vector3.up;
                    _w = 2.1f;
                    _h = 2.4f;
                    _ok = true;
                    return;
                }

                // Passing true lets the search include inactive children.
                TeleportWorldTrigger trig = GetComponentInChildren<TeleportWorldTrigger>(true);
                BoxCollider bc = trig != null ? trig.GetComponent<BoxCollider>() : null;
                if (bc == null) return;

                Transform t = bc.transform;
                // An oblique box still has exact planes: two tangents along its widest
                // faces and the third as the normal, whichever way it sits.
                Vector3 sx = me.InverseTransformVector(t.TransformVector(new Vector3(bc.size.x, 0f, 0f)));
                Vector3 sy = me.InverseTransformVector(t.TransformVector(new Vector3(0f, bc.size.y, 0f)));
                Vector3 sz = me.InverseTransformVector(t.TransformVector(new Vector3(0f, 0f, bc.size.z)));
                Vector3[] s = { sx, sy, sz };
                // The shortest box edge is taken as the thickness and its direction as the normal;
                // ties keep the earlier axis. For edges of 2, 3 and 0.2, nm is 2, o1 is 0 and o2
                // is 1.
                int nm = 0;
                for (int i = 1; i < 3; i++)
                    if (s[i].magnitude < s[nm].magnitude) nm = i;
                int o1 = (nm + 1) % 3;
                int o2 = (nm + 2) % 3;

                // Whichever is mostly vertical is the panel's height, the other its width.
                Vector3 upl = me.InverseTransformDirection(Vector3.up);
                int hi = Mathf.Abs(Vector3.Dot(s[o1].normalized, upl)) >= Mathf.Abs(Vector3.Dot(s[o2].normalized, upl)) ? o1 : o2;
                int wi = (hi == o1) ? o2 : o1;
                // Both sides are enlarged by 12%, so a 2.0 edge becomes 2.24.
                _h = s[hi].magnitude * 1.12f;
                _w = s[wi].magnitude * 1.12f;
                // A size outside these bounds, or a zero-thickness box, returns with _ok still
                // false.
                if (_w < 0.5f || _h < 0.8f || _w > 8f || _h > 10f || s[nm].sqrMagnitude < 1e-8f) return;
                _localC = me.InverseTransformPoint(t.TransformPoint(bc.center));
                _localN = s[nm].normalized;
                // Flipping puts the normal in the local +Z half-space and the up vector toward
                // world up, so the frame's facing does not depend on the box's sign conventions.
                if (Vector3.Dot(_localN, Vector3.forward) < 0f) _localN = -_localN;
                _localUp = s[hi].normalized;
                if (Vector3.Dot(_localUp, upl) < 0f) _localUp = -_localUp;
                _ok = true;
            }
            catch
            {
                _ok = false;
            }
        }

    }

    [HarmonyLib.HarmonyPatch(typeof(TeleportWorld), "Awake")]
    internal static class PortalPhotoAttach
    {
        static void Postfix(TeleportWorld __instance)
        {
            // An existing tag stops a second one from being added.
            if (__instance == null || __instance.GetComponent<PortalPhotoTag>() != null) return;
            bool dedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
            if (dedicated)
            {
                return;
            }
            __instance.gameObject.AddComponent<PortalPhotoTag>();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
    internal static class PortalPhotoHover
    {
        /// <summary>
        /// Harmony priority 200 is below normal, so this postfix runs after normal-priority
        /// postfixes and sees the text they produced.
        /// </summary>
        [HarmonyLib.HarmonyPriority(200)]
        static void Postfix(ref string __result)
        {
            if (!PortalPhoto.AdminOn) return;
            // If Hover throws, the exception is swallowed and the earlier hover text is left
            // unchanged.
            try { __result = PortalPhoto.Hover(__result); } catch { }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(TeleportWorld), "Teleport")]
    internal static class PortalPhotoUsed
    {
        static void Postfix(TeleportWorld __instance, Player player)
        {
            try { PortalPhoto.UsedPortal(__instance, player); } catch { }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ZNetScene), "OnZDODestroyed")]
    internal static class PortalPhotoDestroyed
    {
        static void Postfix(ZDO zdo)
        {
            // Forget runs only when AdminOn is set, on a non-dedicated instance, and for portal
            // prefabs.
            if (zdo == null || !PortalPhoto.AdminOn) return;
            try
            {
                if (ZNet.instance == null || ZNet.instance.IsDedicated()
                    || !PortalSystem.IsPortalPrefab(zdo.GetPrefab())) return;
                // The destroyed ZDO's position is reduced by Spot to the same spot value used
                // elsewhere in PortalPhoto.
                PortalPhoto.Forget(PortalPhoto.Spot(zdo.GetPosition()));
            }
            catch { }
        }
    }
}
