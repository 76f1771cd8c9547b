using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

// ===========================================================================
// WARD SHAPE (circle / rotated rectangle)
//
// Each shaped ward carries a WardState holding its shape and half-extents,
// read from its ZDO whenever the data, the config or the global switch
// changed. Shape 0 is the vanilla circle; any other shape is a rectangle
// rotated with the ward.
//
// Optional visuals, all local to this client:
//  - a short-lived ground edge shown in place of the vanilla marker;
//  - an always-on ground line built from the marker's projector prefab;
//  - a translucent dome (sphere for circles, box for rectangles).
// ===========================================================================
internal sealed class WardState : MonoBehaviour
{
    internal PrivateArea Area;
    internal ZNetView NView;
    internal Piece Piece;
    internal float VanillaRadius;
    internal float VanillaMarkerRadius;
    internal int VanillaSegments;

    internal int Shape;     // 0 = circle
    internal float X = 32f, Z = 32f;  // outline half-extents (circle: X is the radius)
    private float _cos = 1f, _sin;    // ward's Y rotation
    /// <summary>
    /// Starts at uint.MaxValue, and _cfgVersion at -1, so the first Refresh never matches and
    /// always reads the ZDO.
    /// </summary>
    private uint _rev = uint.MaxValue;
    private int _cfgVersion = -1;
    private bool _wasActive;
    private GameObject _rectRoot;
    private float _hideAt;
    internal bool LineAlways, DomeAlways; // per-ward: line/dome always on?
    private GameObject _lineRoot;   // always-on vanilla projector along the edge
    private GameObject _dome;
    private readonly List<GameObject> _segments = new List<GameObject>(64);
    private readonly List<GameObject> _lineSegments = new List<GameObject>(64);
    private bool _lineShown, _domeShown;
    private int _builtShape = -1;
    private float _builtX = -1f, _builtZ = -1f; // outline the meshes were built for
    private static Material _domeMaterial;

    internal Vector3 Center => transform.position;
    internal float Bounding => Shape == 0 ? X : Mathf.Sqrt(X * X + Z * Z);

    // Push the footprint onto the PrivateArea + marker, but only when the
    // ZDO data, the config version or the global switch changed. When the
    // switch is off the ward falls back to its vanilla circle.
    internal void Refresh()
    {
        ZDO zdo = NView != null && NView.IsValid() ? NView.GetZDO() : null;
        if (zdo == null) return;
        bool active = WardSystem.Active;
        // Early out: when neither the ZDO data revision, the config version nor the global switch
        // moved, the cached shape and rotation stay as they are. Contains, ToLocal and
        // OutsidePoint call this on every query, so this check keeps them cheap.
        if (zdo.DataRevision == _rev && _cfgVersion == Cfg.Version && active == _wasActive) return;
        _rev = zdo.DataRevision;
        _cfgVersion = Cfg.Version;
        _wasActive = active;

        // The rotation is cached only here, so turning a ward does not update _cos/_sin until one
        // of the three change triggers fires.
        float ang = transform.eulerAngles.y * Mathf.Deg2Rad;
        _cos = Mathf.Cos(ang); _sin = Mathf.Sin(ang);

        if (!active)
        {
            Shape = 0;
            X = Z = VanillaRadius;
            Area.m_radius = VanillaRadius;
            if (Area.m_areaMarker != null)
            {
                Area.m_areaMarker.m_radius = VanillaMarkerRadius;
                Area.m_areaMarker.m_nrOfSegments = VanillaSegments;
            }
            return;
        }

        WardSystem.Effective(zdo, out Shape, out X, out Z);

        // per-ward visual toggles
        LineAlways = zdo.GetBool(WardSystem.LineHash);
        DomeAlways = zdo.GetBool(WardSystem.DomeHash);

        // radius tracks the bounding circle of the footprint
        Area.m_radius = Bounding;

        // stretch the vanilla ground circle only for circles
        if (Area.m_areaMarker != null && Shape == 0)
        {
            Area.m_areaMarker.m_radius = X;
            // Segment count scales with the radius ratio. With 64 vanilla segments over a radius
            // of 10, X=32 gives 205 segments, clamped to 8..256. The floor of 1 on the vanilla
            // radius prevents a division by zero.
            float vr = Mathf.Max(1f, VanillaMarkerRadius);
            Area.m_areaMarker.m_nrOfSegments = Mathf.Clamp(
                Mathf.RoundToInt(VanillaSegments * X / vr), 8, 256);
        }
    }

    internal bool Contains(Vector3 p, float extra)
    {
        Refresh();
        Vector3 c = transform.position;
        float dx = p.x - c.x, dz = p.z - c.z;

        if (Shape == 0)
        {
            float er = X + extra;
            return dx * dx + dz * dz < er * er;
        }

        // inverse-rotate into the ward's local frame
        float lx = dx * _cos - dz * _sin;
        float lz = dx * _sin + dz * _cos;
        // Strict comparison: a point exactly on the edge plus extra counts as outside. extra
        // widens or shrinks both half-extents equally.
        return Mathf.Abs(lx) < X + extra && Mathf.Abs(lz) < Z + extra;
    }

    // ward-local (x,z) offset -> world XZ, the inverse of ToLocal
    internal Vector3 ToWorld(float lx, float lz)
    {
        Vector3 c = transform.position;
        return new Vector3(c.x + lx * _cos + lz * _sin, c.y,
            c.z - lx * _sin + lz * _cos);
    }

    // world XZ -> ward-local offset
    internal void ToLocal(Vector3 p, out float lx, out float lz)
    {
        Refresh();
        Vector3 c = transform.position;
        float dx = p.x - c.x, dz = p.z - c.z;
        lx = dx * _cos - dz * _sin;
        lz = dx * _sin + dz * _cos;
    }

    // point just outside the footprint: circles along the direction from the
    // center, rectangles past the nearest edge
    internal Vector3 OutsidePoint(Vector3 p, float margin)
    {
        Refresh();
        Vector3 c = transform.position;
        if (Shape == 0)
        {
            Vector3 dir = new Vector3(p.x - c.x, 0f, p.z - c.z);
            // A point within 0.1m of the center has no usable direction, so the ward's forward is
            // used instead.
            if (dir.sqrMagnitude < 0.01f) dir = transform.forward;
            dir.y = 0f; dir.Normalize();
            return new Vector3(c.x, p.y, c.z) + dir * (X + margin);
        }

        // push the local coordinate of the nearer edge out past it
        ToLocal(p, out float lx, out float lz);
        // Distance to each edge pair. The smaller one is the nearer edge, and ties go to the X
        // edges. A point already outside gives a negative value and is still moved onto that edge
        // plus margin.
        float dxx = X - Mathf.Abs(lx);
        float dzz = Z - Mathf.Abs(lz);
        if (dxx <= dzz) lx = (lx >= 0 ? 1f : -1f) * (X + margin);
        else lz = (lz >= 0 ? 1f : -1f) * (Z + margin);

        Vector3 o = ToWorld(lx, lz);
        o.y = p.y;
        return o;
    }

    // show the shaped ground edge in place of the vanilla marker for a short
    // while; repeated calls keep it up
    internal void ShowRect()
    {
        CircleProjector proto = Area.m_areaMarker;
        if (proto == null || proto.m_prefab == null) return;
        if (_rectRoot == null)
        {
            _rectRoot = new GameObject("UQ_WardEdge");
            _rectRoot.transform.SetParent(transform, false); // follows the rotation
        }

        // take the vanilla marker down so the edge isn't doubled over it
        if (proto.gameObject.activeSelf) proto.gameObject.SetActive(false);
        _rectRoot.SetActive(true);
        // Each call pushes the hide time half a second ahead. Update shows the edge only until
        // then, so the edge stays up while callers keep calling and fades one frame after they
        // stop.
        _hideAt = Time.time + 0.5f; // repeated calls keep sliding it forward
        // This re-enables Update, which disables itself once the edge expires. That keeps idle
        // wards from running Update every frame.
        enabled = true;
    }

    private void Update()
    {
        // Circles never use this edge, because the stretched vanilla marker already draws them.
        // The vanilla marker is not re-activated here.
        bool rect = _rectRoot != null && Time.time <= _hideAt && Shape != 0;
        if (!rect || !WardSystem.Active)
        {
            if (_rectRoot != null) _rectRoot.SetActive(false);
            enabled = false;
            return;
        }
        CircleProjector proto = Area.m_areaMarker;
        if (proto == null || proto.m_prefab == null) return;

        // Segment spacing copies the vanilla marker's arc length. The perimeter divided by that
        // gives the count: X=Z=32 over a vanilla 10m/64 segments (about 0.98m) gives 256 after the
        // clamp. The 0.5m floor caps density on tiny markers.
        float segLen = 2f * Mathf.PI * Mathf.Max(1f, VanillaMarkerRadius)
                       / Mathf.Max(8, VanillaSegments);
        float per = 4f * (X + Z);
        int n = Mathf.Clamp(Mathf.RoundToInt(per / Mathf.Max(0.5f, segLen)), 8, 256);

        // The pool only grows. Extra instances are deactivated rather than destroyed, so shrinking
        // the outline costs nothing.
        while (_segments.Count < n)
            _segments.Add(Instantiate(proto.m_prefab, _rectRoot.transform));
        for (int i = 0; i < _segments.Count; i++) _segments[i].SetActive(i < n);

        int mask = proto.m_mask.value;
        for (int i = 0; i < n; i++)
        {
            Vector3 v0 = PerimeterPoint(i / (float)n * per);
            // A point half a segment ahead only sets the heading, so each dash points along the
            // edge.
            Vector3 v1 = PerimeterPoint((i + 0.5f) / n * per);

            // Casts down from 500m above over 1000m on the marker's own layer mask. If nothing is
            // hit, the dash keeps the ward's height.
            if (Physics.Raycast(v0 + Vector3.up * 500f, Vector3.down, out RaycastHit hit, 1000f, mask))
                v0.y = hit.point.y;

            Transform s = _segments[i].transform;
            s.position = v0;
            Vector3 d = v1 - v0; d.y = 0f;
            if (d.sqrMagnitude > 0.0001f)
                s.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
        }
    }

    // point at world-distance `d` along the ward's perimeter, starting at its
    // local (-X,-Z) corner
    private Vector3 PerimeterPoint(float d)
    {
        float half = 2f * X;             // edge length x
        float half2 = 2f * Z;            // edge length z
        // Wraps any distance, including negatives, onto one lap of length 4(X+Z). The locals named
        // half and half2 hold full edge lengths, not halves.
        d = Mathf.Repeat(d, 2f * (half + half2));

        if (d < half) return ToWorld(-X + d, -Z);
        d -= half;
        if (d < half2) return ToWorld(X, -Z + d);
        d -= half2;
        if (d < half) return ToWorld(X - d, Z);
        d -= half;
        return ToWorld(-X, Z - d);
    }

    // Drives both optional visuals: the ground line and the dome. Each is
    // rebuilt when it is shown anew or the outline changed since it was built.
    internal void SetPermanent(bool line, bool dome)
    {
        // Mathf.Approximately keeps float noise in the ZDO values from triggering rebuilds. The
        // built values are recorded only while some visual is shown.
        bool shapeChanged = _builtShape != Shape || !Mathf.Approximately(_builtX, X) || !Mathf.Approximately(_builtZ, Z);
        if ((line && (!_lineShown || shapeChanged))) BuildLine();
        if (_lineRoot != null && _lineRoot.activeSelf != line) _lineRoot.SetActive(line);
        _lineShown = line;

        // _dome == null is checked separately because the dome can be destroyed along with the
        // ward's children even while _domeShown is still true.
        if (dome && (!_domeShown || shapeChanged || _dome == null)) BuildDome();
        if (_dome != null && _dome.activeSelf != dome) _dome.SetActive(dome);
        _domeShown = dome;

        if (line || dome) { _builtShape = Shape; _builtX = X; _builtZ = Z; }
    }

    // the always-on ground line: instances of the marker's projector prefab
    // placed along the edge and grounded by a raycast
    private void BuildLine()
    {
        CircleProjector proto = Area.m_areaMarker;
        if (proto == null || proto.m_prefab == null) return;
        if (_lineRoot == null)
        {
            _lineRoot = new GameObject("UQ_WardLine");
            _lineRoot.transform.SetParent(transform, false);
        }
        // use the vanilla circumference per segment as the spacing budget
        float spacing = 2f * Mathf.PI * Mathf.Max(1f, VanillaMarkerRadius)
                        / Mathf.Max(8, VanillaSegments);
        float per = Shape == 0 ? 2f * Mathf.PI * X : 4f * (X + Z);
        int n = Mathf.Clamp(Mathf.RoundToInt(per / Mathf.Max(0.5f, spacing)), 8, 256);
        while (_lineSegments.Count < n)
            _lineSegments.Add(Instantiate(proto.m_prefab, _lineRoot.transform));

        int mask = proto.m_mask.value;
        for (int i = 0; i < _lineSegments.Count; i++)
        {
            GameObject go = _lineSegments[i];
            if (i >= n) { go.SetActive(false); continue; }
            go.SetActive(true);
            Vector3 v0 = EdgePoint(i / (float)n, per);
            Vector3 v1 = EdgePoint((i + 0.5f) / n, per);
            if (Physics.Raycast(v0 + Vector3.up * 500f, Vector3.down, out RaycastHit hit, 1000f, mask))
                v0.y = hit.point.y;
            go.transform.position = v0;
            Vector3 d = v1 - v0; d.y = 0f;
            if (d.sqrMagnitude > 0.0001f)
                go.transform.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
        }
    }

    private Vector3 EdgePoint(float t, float perimeter)
    {
        if (Shape == 0)
        {
            float a = t * 2f * Mathf.PI;
            // Sin goes on x and cos on z, so t=0 starts at local +Z and runs clockwise seen from
            // above. A full circle is 2πX of perimeter.
            return ToWorld(Mathf.Sin(a) * X, Mathf.Cos(a) * X);
        }
        return PerimeterPoint(t * perimeter);
    }

    // rebuilds the dome primitive, so it runs only when the dome is shown
    // anew or the outline changed; the material is shared by all domes.
    private void BuildDome()
    {
        if (_dome != null) Destroy(_dome);
        _dome = GameObject.CreatePrimitive(Shape == 0
            ? PrimitiveType.Sphere : PrimitiveType.Cube);
        _dome.name = "UQ_WardDome";
        var col = _dome.GetComponent<Collider>();
        if (col != null) Destroy(col);
        _dome.transform.SetParent(transform, false);
        // Only the Y rotation is applied, so a tilted ward still gets an upright dome.
        _dome.transform.rotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);

        if (Shape == 0)
        {
            _dome.transform.position = transform.position;
            _dome.transform.localScale = new Vector3(2 * X, 2 * X, 2 * X);
        }
        else
        {
            // a box of clamped height whose floor sits 2m below the ward base
            float height = Mathf.Clamp(Mathf.Min(X, Z), 6f, 30f);
            _dome.transform.position = transform.position
                                       + Vector3.up * (height * 0.5f - 2f);
            _dome.transform.localScale = new Vector3(2 * X, height, 2 * Z);
        }
        var parent = _dome.transform.parent;
        // localScale is multiplied by the parent's world scale, so dividing it back out keeps the
        // dome at world size. A zero axis is skipped to avoid infinity.
        if (parent != null) // cancel any parent (the ward's) scale
        {
            Vector3 ps = parent.lossyScale, ls = _dome.transform.localScale;
            if (ps.x != 0f && ps.y != 0f && ps.z != 0f)
                _dome.transform.localScale =
                    new Vector3(ls.x / ps.x, ls.y / ps.y, ls.z / ps.z);
        }

        var r = _dome.GetComponent<Renderer>();
        if (r != null)
        {
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            if (_domeMaterial == null)
            {
                var sh = Shader.Find("Sprites/Default");
                if (sh != null)
                {
                    _domeMaterial = new Material(sh);
                    _domeMaterial.color = new Color(0.35f, 0.75f, 1f, 0.1f);
                    // 3000 is Unity's Transparent queue, so the dome draws after opaque geometry.
                    // HideAndDontSave keeps the shared material from being saved or unloaded with
                    // a scene.
                    _domeMaterial.renderQueue = 3000;
                    _domeMaterial.hideFlags = HideFlags.HideAndDontSave;
                }
            }
            if (_domeMaterial != null) r.sharedMaterial = _domeMaterial;
            else r.enabled = false; // no shader found: keep the dome hidden
        }
    }

    private void OnDestroy() { WardSystem.Unregister(this); }
}
