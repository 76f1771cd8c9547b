/*
 * Blocks building placement in two cases: a ghost carrying UStoneMono that sits on uneven ground
 * or has something overhead, and any other ghost whose meshes reach over a nearby UStoneMono.
 * After each UpdatePlacementGhost of the local player, the postfix checks the ghost and, if the
 * spot fails, marks it Invalid and stores a reason key in Reason. The TryPlacePiece prefix reads
 * Reason, shows it through UStone.Message and cancels the placement. Because Reason is cleared at
 * the start of every postfix, only the latest ghost update can block a placement.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class UStonePlacePatch
    {
        internal static string Reason;                       // read by the TryPlace prefix
        /// <summary>
        /// Each accessor is null when the Player field is not found; the postfix then does nothing
        /// at all.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> GhostRef = Ref<GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> StatusRef = Ref<Player.PlacementStatus>("m_placementStatus");
        /// <summary>
        /// This is null if SetPlacementGhostValid(bool) is missing, and then only the status field
        /// is changed.
        /// </summary>
        private static readonly System.Action<Player, bool> SetValid = MakeSetValid();
        /// <summary>
        /// This buffer is shared by every raycast, so each cast sees at most 16 hits.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[16];
        /// <summary>
        /// These are sample points in the ghost's local X/Z plane: the centre and four corners at
        /// ±0.9.
        /// </summary>
        private static readonly Vector2[] Feet =
            { new Vector2(0f, 0f), new Vector2(0.9f, 0.9f), new Vector2(-0.9f, 0.9f), new Vector2(0.9f, -0.9f), new Vector2(-0.9f, -0.9f) };
        private static readonly List<Renderer> Rends = new List<Renderer>(16);
        /// <summary>
        /// The horizontal radius comes to about 0.67; a renderer box closer than this to a stone's
        /// centre counts as over it.
        /// </summary>
        private static readonly float MonolithR = Mathf.Sqrt(1.0865f) * 0.5f + 0.15f;

        private static AccessTools.FieldRef<Player, T> Ref<T>(string name)
        {
            try { return AccessTools.FieldRefAccess<Player, T>(name); } catch { return null; }
        }

        private static System.Action<Player, bool> MakeSetValid()
        {
            try
            {
                var m = AccessTools.Method(typeof(Player), "SetPlacementGhostValid", new[] { typeof(bool) });
                return m != null ? AccessTools.MethodDelegate<System.Action<Player, bool>>(m, null, true) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// These fields cache per-ghost state across frames; _ghostId changing is what triggers a
        /// rebuild.
        /// </summary>
        private static int _ghostId;
        private static int _groundMask, _coverMask;
        private static bool _isStone;
        private static string _cached;
        private static float _next;
        private static Vector3 _lastPos;
        private static Quaternion _lastRot;

        private static void Postfix(Player __instance)
        {
            Reason = null;
            try
            {
                if (GhostRef == null || StatusRef == null || __instance == null || __instance != Player.m_localPlayer)
                    return;
                var ghost = GhostRef(__instance);
                if (ghost == null || !ghost.activeSelf)
                {
                    _ghostId = 0;
                    return;
                }
                if (StatusRef(__instance) != Player.PlacementStatus.Valid)
                    return;     // already something else wrong with the spot

                // A new instance ID means a different ghost, so the stone flag and renderer list
                // are rebuilt and _next = 0 forces a fresh check below.
                int gid = ghost.GetInstanceID();
                if (gid != _ghostId)
                {
                    _ghostId = gid;
                    _isStone = ghost.GetComponent<UStoneMono>() != null;
                    Rends.Clear();
                    // Only active mesh renderers under 6 m wide in X and Z are kept, and those
                    // under a CircleProjector are left out.
                    if (!_isStone)
                        foreach (var r in ghost.GetComponentsInChildren<Renderer>(true))
                            if ((r is MeshRenderer || r is SkinnedMeshRenderer) && r.gameObject.activeInHierarchy
                                && r.bounds.size.x < 6f && r.bounds.size.z < 6f
                                && r.GetComponentInParent<CircleProjector>() == null)
                                Rends.Add(r);
                    _next = 0f;
                }
                // A non-stone ghost has nothing to collide with when no stones are registered.
                if (!_isStone && UStoneMono.All.Count == 0)
                    return;

                var t = ghost.transform;
                float now = Time.time;
                // The check reruns every 0.25 s, or sooner after a move of over 0.02 m
                // (sqrMagnitude 0.0004) or a turn of over 0.5°; otherwise the last result is
                // reused.
                if (now >= _next || (t.position - _lastPos).sqrMagnitude > 0.0004f || Quaternion.Angle(t.rotation, _lastRot) > 0.5f)
                {
                    _next = now + 0.25f;
                    _lastPos = t.position;
                    _lastRot = t.rotation;
                    _cached = _isStone ? StoneSpot(t) : OverStone(t);
                }
                if (_cached == null)
                    return;

                Reason = _cached;
                // The spot is invalidated only when a reason was found and the game had already
                // judged it Valid.
                StatusRef(__instance) = Player.PlacementStatus.Invalid;
                if (SetValid != null)
                    SetValid(__instance, false);
            }
            catch
            {
            }
        }

        private static void Masks()
        {
            // A zero mask means the masks are not yet built; they are built once and kept after
            // that.
            if (_groundMask != 0)
                return;
            _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            _coverMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
        }

        /// <summary>
        /// This returns the nearest hit whose collider is not part of the ghost itself, and false
        /// if every hit belongs to the ghost or nothing was hit.
        /// </summary>
        private static bool Cast(Vector3 from, Vector3 dir, float dist, int mask, Transform ghost, out RaycastHit best)
        {
            best = default;
            int n = Physics.RaycastNonAlloc(from, dir, Hits, dist, mask, QueryTriggerInteraction.Ignore);
            float bd = float.MaxValue;
            for (int i = 0; i < n; i++)
            {
                var col = Hits[i].collider;
                if (col == null || col.transform.IsChildOf(ghost) || Hits[i].distance >= bd)
                    continue;
                bd = Hits[i].distance;
                best = Hits[i];
            }
            return bd < float.MaxValue;
        }

        private static string StoneSpot(Transform ghost)
        {
            Masks();
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < Feet.Length; i++)
            {
                // Each cast starts 1.5 m above a foot and reaches 3.5 m down, so it finds ground
                // from 1.5 m above to 2 m below the ghost.
                var f = ghost.TransformPoint(new Vector3(Feet[i].x, 0f, Feet[i].y)) + Vector3.up * 1.5f;
                if (!Cast(f, Vector3.down, 3.5f, _groundMask, ghost, out var g))
                    return "us_place_flat";
                lo = Mathf.Min(lo, g.point.y);
                hi = Mathf.Max(hi, g.point.y);
            }
            // If any foot misses the ground, or the heights spread more than 0.2 (for example
            // 10.00 against 10.25), the spot counts as not flat.
            if (hi - lo > 0.2f)
                return "us_place_flat";
            for (int i = 0; i < Feet.Length; i++)
            {
                // The roof test casts up to 40 m from points pulled in to ±0.72 and raised 0.35;
                // the cover mask also includes non-solid pieces.
                var p = ghost.TransformPoint(new Vector3(Feet[i].x * 0.8f, 0.35000002f, Feet[i].y * 0.8f));
                if (Cast(p, Vector3.up, 40f, _coverMask, ghost, out _))
                    return "us_place_roof";
            }
            return null;
        }

        private static string OverStone(Transform ghost)
        {
            if (Rends.Count == 0)
                return null;
            var gpos = ghost.position;
            var list = UStoneMono.All;
            for (int k = 0; k < list.Count; k++)
            {
                var m = list[k];
                if (m == null)
                    continue;
                var mpos = m.transform.position;
                // Stones more than 30 m away are skipped; the check compares squared distances
                // against 900.
                if ((mpos - gpos).sqrMagnitude > 30f * 30f)
                    continue;
                for (int i = 0; i < Rends.Count; i++)
                {
                    var r = Rends[i];
                    if (r == null)
                        continue;
                    var b = r.bounds;
                    // dx and dz give the horizontal gap from the stone's centre to the renderer's
                    // box, and are 0 when inside it. With a box spanning x 1..3 and a stone at x
                    // 0.5, dx is 0.5, so with dz at 0 the squared gap of 0.25 is under about 0.45
                    // and the renderer counts as overlapping.
                    float dx = Mathf.Max(0f, Mathf.Max(b.min.x - mpos.x, mpos.x - b.max.x));
                    float dz = Mathf.Max(0f, Mathf.Max(b.min.z - mpos.z, mpos.z - b.max.z));
                    if (dx * dx + dz * dz > MonolithR * MonolithR)
                        continue;
                    // A renderer whose top stays within 0.4 above the stone's base does not block
                    // placement.
                    if (b.max.y <= mpos.y + 0.3f + 0.1f)
                        continue;
                    return "us_place_over";
                }
            }
            return null;
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    [HarmonyPriority(Priority.First)]
    internal static class UStoneTryPlacePatch
    {
        /// <summary>
        /// When a reason is set, the original TryPlacePiece is skipped and false is reported as its
        /// result.
        /// </summary>
        private static bool Prefix(Player __instance, ref bool __result)
        {
            var why = UStonePlacePatch.Reason;
            if (why == null || __instance != Player.m_localPlayer)
                return true;
            UStone.Message(why);
            __result = false;
            return false;
        }
    }
}
