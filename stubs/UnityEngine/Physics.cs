// Stand-in for UnityEngine's physics: colliders, Rigidbody, LayerMask, RaycastHit, Ray and Physics queries.
// Each collider answers queries through its world bounding box; nothing moves by itself.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        VelocityChange = 2,
        Acceleration = 5
    }

    public struct LayerMask
    {
        // Stand-in only: layer names by index, as the game's project sets them (Unity's built-in layers and the
        // game layers the plug-in names). An empty name is a free layer.
        public static readonly string[] layerNames = new string[32]
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "piece", "piece_nonsolid", "terrain", "item", "static_solid", "Default_small", "vehicle", "",
            "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", ""
        };

        private int m_Mask;

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(layerNames, layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? layerNames[layer] : "";

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }

    public struct Ray
    {
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }

        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;

        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => m_Collider;
        /// <summary>
        /// Unity returns the transform of the hit collider's Rigidbody when there is one; this stub
        /// always gives the collider's own transform.
        /// </summary>
        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // World bounding box, from the collider's shape.
        public Bounds bounds => WorldBounds();

        // A plain collider is a point at its transform.
        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            Bounds b = bounds;
            Vector3 lo = b.min, hi = b.max;
            return new Vector3(Mathf.Clamp(position.x, lo.x, hi.x), Mathf.Clamp(position.y, lo.y, hi.y), Mathf.Clamp(position.z, lo.z, hi.z));
        }

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            return Physics.RayBox(this, ray.origin, ray.direction, maxDistance, out hitInfo);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds WorldBounds() => Physics.WorldBox(transform, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;

        internal override Bounds WorldBounds() => Physics.WorldBox(transform, center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        // 0 = x, 1 = y, 2 = z.
        public int direction { get; set; } = 1;

        internal override Bounds WorldBounds()
        {
            Vector3 s = Vector3.one * (radius * 2f);
            s[direction] = Mathf.Max(height, radius * 2f);
            return Physics.WorldBox(transform, center, s);
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override Bounds WorldBounds() => sharedMesh != null ? Physics.WorldBox(transform, sharedMesh.bounds.center, sharedMesh.bounds.size) : base.WorldBounds();
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        // Closest point on the box around the body's colliders.
        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            Collider[] cols = GetComponentsInChildren<Collider>();
            if (cols.Length == 0) return transform.position;
            Bounds b = cols[0].bounds;
            foreach (Collider c in cols) b.Encapsulate(c.bounds);
            Vector3 lo = b.min, hi = b.max;
            return new Vector3(Mathf.Clamp(position.x, lo.x, hi.x), Mathf.Clamp(position.y, lo.y, hi.y), Mathf.Clamp(position.z, lo.z, hi.z));
        }

        /// <summary>
        /// Unity applies Force and Acceleration in the next physics step, so linearVelocity changes
        /// only after it. Here the velocity changes at once: Force (10,0,0) on mass 2 with
        /// fixedDeltaTime 0.02 adds 0.1 to x immediately.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: linearVelocity += force * (Time.fixedDeltaTime / mass); break;
                case ForceMode.Acceleration: linearVelocity += force * Time.fixedDeltaTime; break;
                case ForceMode.Impulse: linearVelocity += force / mass; break;
                default: linearVelocity += force; break;
            }
        }

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);

        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            if (isKinematic) return;
            // Unity scales torque by the inertia tensor. Here Impulse divides by mass,
            // VelocityChange adds the torque as is, and Force and Acceleration both multiply by
            // fixedDeltaTime with mass ignored.
            angularVelocity += mode == ForceMode.Impulse || mode == ForceMode.VelocityChange ? torque / (mode == ForceMode.Impulse ? mass : 1f) : torque * Time.fixedDeltaTime;
        }

        public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        // World box of a local box (center, size) under a transform, rotation and scale included.
        internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size)
        {
            Vector3 c = t.TransformPoint(center);
            Bounds b = new Bounds(c, Vector3.zero);
            Vector3 h = size * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z);
                b.Encapsulate(t.TransformPoint(center + corner));
            }
            return b;
        }

        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            List<Collider> list = new List<Collider>();
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                // UseGlobal lets triggers through. That matches Unity only under its default
                // setting, where queries hit triggers; there is no global switch here.
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && q == QueryTriggerInteraction.Ignore) continue;
                list.Add(c);
            }
            return list;
        }

        // Slab test of the ray against the collider's world box.
        internal static bool RayBox(Collider c, Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            Bounds b = c.bounds;
            Vector3 lo = b.min, hi = b.max, d = direction.normalized;
            // tmin starts at 0, so a ray starting inside the box hits it at distance 0 with the
            // origin as point. Since no axis moved tmin, the normal is zero. Unity's raycasts do
            // not report colliders that contain the origin.
            float tmin = 0f, tmax = maxDistance;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1E-8f)
                {
                    if (origin[i] < lo[i] || origin[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - origin[i]) / d[i], t2 = (hi[i] - origin[i]) / d[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                if (t1 > tmin) { tmin = t1; axis = i; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            Vector3 n = Vector3.zero;
            if (axis >= 0) n[axis] = d[axis] > 0f ? -1f : 1f;
            hit = new RaycastHit { m_Collider = c, point = origin + d * tmin, distance = tmin, normal = n };
            return true;
        }

        private static List<RaycastHit> RayAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (RayBox(c, origin, direction, maxDistance, out RaycastHit h)) hits.Add(h);
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default(RaycastHit);
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return Raycast(origin, direction, out hitInfo, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            return Raycast(origin, direction, out hitInfo, maxDistance, DefaultRaycastLayers, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            return Raycast(origin, direction, out RaycastHit hit, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = RayAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask)
        {
            return RaycastNonAlloc(origin, direction, results, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out RaycastHit hit, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // The sphere is swept as its centre ray widened by the radius on every collider box.
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                Bounds b = c.bounds;
                // The box is widened by the radius on every axis, so its corners reach farther
                // than a rounded sphere sweep. A sphere already touching a collider at the origin
                // gives distance 0, which Unity's SphereCast does not report. The normal is always
                // the reversed direction, not the surface normal.
                b.extents += Vector3.one * radius;
                if (RayBounds(b, origin, direction, maxDistance, out float dist) && (!found || dist < hitInfo.distance))
                {
                    hitInfo = new RaycastHit { m_Collider = c, distance = dist, point = c.ClosestPointOnBounds(origin + direction.normalized * dist), normal = -direction.normalized };
                    found = true;
                }
            }
            return found;
        }

        private static bool RayBounds(Bounds b, Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            distance = 0f;
            Vector3 lo = b.min, hi = b.max, d = direction.normalized;
            float tmin = 0f, tmax = maxDistance;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1E-8f)
                {
                    if (origin[i] < lo[i] || origin[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - origin[i]) / d[i], t2 = (hi[i] - origin[i]) / d[i];
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                tmin = Math.Max(tmin, t1);
                tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            distance = tmin;
            return true;
        }

        private static bool SphereTouches(Collider c, Vector3 position, float radius)
        {
            return (c.ClosestPointOnBounds(position) - position).sqrMagnitude <= radius * radius;
        }

        private static List<Collider> Overlap(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q)
        {
            List<Collider> list = new List<Collider>();
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (SphereTouches(c, position, radius)) list.Add(c);
            }
            return list;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius) => Overlap(position, radius, AllLayers, QueryTriggerInteraction.UseGlobal).ToArray();

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) => Overlap(position, radius, layerMask, QueryTriggerInteraction.UseGlobal).ToArray();

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> found = Overlap(position, radius, layerMask, queryTriggerInteraction);
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            return OverlapSphereNonAlloc(position, radius, results, layerMask, QueryTriggerInteraction.UseGlobal);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results)
        {
            return OverlapSphereNonAlloc(position, radius, results, AllLayers, QueryTriggerInteraction.UseGlobal);
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // The oriented query box becomes the axis-aligned box around its eight corners, so
            // colliders lying only in that slack count too, unlike Unity's oriented test.
            Bounds box = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                box.Encapsulate(center + orientation * new Vector3((i & 1) != 0 ? halfExtents.x : -halfExtents.x, (i & 2) != 0 ? halfExtents.y : -halfExtents.y, (i & 4) != 0 ? halfExtents.z : -halfExtents.z));
            }
            int n = 0;
            foreach (Collider c in Candidates(mask, queryTriggerInteraction))
            {
                if (n >= results.Length) break;
                if (c.bounds.Intersects(box)) results[n++] = c;
            }
            return n;
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Overlap(position, radius, layerMask, queryTriggerInteraction).Count > 0;
        }


        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // The capsule is the box around its two end points widened by the radius, so it
            // reaches beyond Unity's rounded capsule, most of all along a diagonal segment.
            Bounds capsule = new Bounds(start, Vector3.zero);
            capsule.Encapsulate(end);
            capsule.extents += Vector3.one * radius;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                if (c.bounds.Intersects(capsule)) return true;
            }
            return false;
        }


        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return OverlapBoxNonAlloc(center, halfExtents, new Collider[1], orientation, layermask, queryTriggerInteraction) > 0;
        }
    }
}
