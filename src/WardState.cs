/*
 * Tracks one ward's protected area as a circle or a rotated rectangle and draws its boundaries.
 * Refresh reads the shape and half-extents from the ward's ZDO through WardSystem. It caches the
 * yaw's cosine and sine, which Contains, ToLocal, ToWorld and the edge builders share, and resizes
 * the vanilla PrivateArea and its marker to match. ShowRect briefly swaps the vanilla marker for
 * pooled marker copies along a rectangle, which Update keeps placed until a half-second timer
 * lapses. SetPermanent builds a persistent line and a translucent dome mesh, cutting out the parts
 * that lie inside the other wards passed in.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL;

/// <summary>
/// Sits on a ward object beside its PrivateArea. X and Z are half-extents along the ward's local
/// right and forward axes; for a circle, X alone is the radius.
/// </summary>
internal sealed class WardState : MonoBehaviour
{
    internal Vector3 Center => transform.position;
    internal float X = 32f;
    internal float Z = 32f;
    internal PrivateArea Area;
    internal ZNetView NView;
    internal Piece Piece;
    internal float VanillaRadius;
    internal float VanillaMarkerRadius;
    internal int VanillaSegments;
    /// <summary>
    /// Cosine and sine of the ward's yaw, cached by Refresh; the defaults mean no rotation until
    /// the first refresh.
    /// </summary>
    private float _cos = 1f, _sin;
    /// <summary>
    /// Sentinels that match no real revision or config version, so the first Refresh always runs in
    /// full.
    /// </summary>
    private uint _rev = uint.MaxValue;
    private int _cfgVersion = -1;
    internal int Shape;
    private bool _wasActive;

    /// <summary>The values stored in the ward's ZDO under WardSystem.ShapeHash.</summary>
    internal enum WardShape
    {
        Circle = 0,
        Square = 1,
        Rectangle = 2,
    }

    /// <summary>
    /// A circle's radius, or the box's half-diagonal, so a circle of this radius encloses every
    /// corner; X=3, Z=4 gives 5.
    /// </summary>
    internal float Bounding => Shape == (int)WardShape.Circle ? X : Mathf.Sqrt((X * X) + (Z * Z));

    internal void Refresh()
    {
        var z = NView != null && NView.IsValid() ? NView.GetZDO() : null;
        if (z == null) return;
        var active = WardSystem.Active;
        // Nothing is recomputed unless the ZDO data, the config version or WardSystem's active
        // flag changed since the last pass.
        if (z.DataRevision == _rev && _cfgVersion == Cfg.Version && active == _wasActive) return;
        _rev = z.DataRevision;
        _cfgVersion = Cfg.Version;
        _wasActive = active;
        var yaw = transform.eulerAngles.y * Mathf.Deg2Rad;
        _cos = Mathf.Cos(yaw);
        _sin = Mathf.Sin(yaw);
        // With the system off, the ward reverts to the vanilla circle values captured in the
        // Vanilla fields.
        if (!active)
        {
            Shape = (int)WardShape.Circle;
            X = Z = VanillaRadius;
            Area.m_radius = VanillaRadius;
            if (Area.m_areaMarker != null)
            {
                Area.m_areaMarker.m_radius = VanillaMarkerRadius;
                Area.m_areaMarker.m_nrOfSegments = VanillaSegments;
            }
            return;
        }
        WardSystem.Effective(z, out Shape, out X, out Z);
        LineAlways = z.GetBool(WardSystem.LineHash);
        DomeAlways = z.GetBool(WardSystem.DomeHash);
        // Radius-based vanilla checks see the bounding circle; Contains is the exact shape test.
        Area.m_radius = Bounding;
        // Only circles reuse the vanilla marker; boxes are drawn by ShowRect or BuildLine instead.
        if (Area.m_areaMarker != null && Shape == (int)WardShape.Circle)
        {
            Area.m_areaMarker.m_radius = X;
            // Segment count scales with radius relative to vanilla so spacing stays near
            // vanilla's: 20 segments at radius 10 become 50 at X=25, clamped to 8..256. Max(1)
            // guards against a zero vanilla radius.
            var vanillaArc = Mathf.Max(1f, VanillaMarkerRadius);
            Area.m_areaMarker.m_nrOfSegments = Mathf.Clamp(
                Mathf.RoundToInt(VanillaSegments * X / vanillaArc), 8, 256);
        }
    }

    /// <summary>
    /// Tests only the horizontal plane. A positive extra grows the shape on every side and a
    /// negative one shrinks it.
    /// </summary>
    internal bool Contains(Vector3 p, float extra)
    {
        Refresh();
        var c = transform.position;
        var dx = p.x - c.x;
        var dz = p.z - c.z;
        float lx, lz;
        if (Shape == (int)WardShape.Circle)
        {
            var r = X + extra;
            return (dx * dx) + (dz * dz) < r * r;
        }
        // Rotates the offset into the ward's frame; this is the exact inverse of ToWorld.
        lx = (dx * _cos) - (dz * _sin);
        lz = (dx * _sin) + (dz * _cos);
        return Mathf.Abs(lx) < X + extra && Mathf.Abs(lz) < Z + extra;
    }

    /// <summary>
    /// Uses the cached _cos/_sin without refreshing, so callers rely on an earlier Refresh. The
    /// result keeps the ward's height.
    /// </summary>
    internal Vector3 ToWorld(float lx, float lz)
    {
        var c = transform.position;
        return new Vector3(c.x + (lx * _cos) + (lz * _sin), c.y, c.z - (lx * _sin) + (lz * _cos));
    }

    internal void ToLocal(Vector3 p, out float lx, out float lz)
    {
        Refresh();
        var c = transform.position;
        var dx = p.x - c.x;
        var dz = p.z - c.z;
        lx = (dx * _cos) - (dz * _sin);
        lz = (dx * _sin) + (dz * _cos);
    }

    /// <summary>
    /// Returns a point margin beyond the nearest edge, keeping p's height.
    /// </summary>
    internal Vector3 OutsidePoint(Vector3 p, float margin)
    {
        Refresh();
        var c = transform.position;
        if (Shape == (int)WardShape.Circle)
        {
            var dir = new Vector3(p.x - c.x, 0f, p.z - c.z);
            // A point at the center has no direction, so the ward's forward axis is used.
            if (dir.sqrMagnitude < 0.01f) dir = transform.forward;
            dir.y = 0f;
            dir.Normalize();
            return new Vector3(c.x, p.y, c.z) + (dir * (X + margin));
        }
        ToLocal(p, out var lx, out var lz);
        // These are the gaps to the nearest x edge and z edge; the point is pushed across the
        // closer one. With X=10, Z=5, lx=8, lz=1: dx=2 and dz=4, so lx becomes 10+margin and lz
        // stays 1.
        var dx = X - Mathf.Abs(lx);
        var dz = Z - Mathf.Abs(lz);
        if (dx <= dz) lx = (lx >= 0f ? 1f : -1f) * (X + margin);
        else lz = (lz >= 0f ? 1f : -1f) * (Z + margin);
        var w = ToWorld(lx, lz);
        w.y = p.y;
        return w;
    }

    private readonly List<GameObject> _segments = new(64);
    private GameObject _rectRoot;
    private float _hideAt;

    /// <summary>
    /// Must be called again within half a second to keep the outline up; each call extends the
    /// timer and re-enables Update.
    /// </summary>
    internal void ShowRect()
    {
        var marker = Area.m_areaMarker;
        if (marker == null || marker.m_prefab == null) return;
        if (_rectRoot == null)
        {
            _rectRoot = new GameObject("UQ_WardEdge");
            _rectRoot.transform.SetParent(transform, false);
        }
        // The vanilla marker stays hidden while the rectangle outline shows.
        if (marker.gameObject.activeSelf) marker.gameObject.SetActive(false);
        _rectRoot.SetActive(true);
        _hideAt = Time.time + 0.5f;
        enabled = true;
    }

    private int _edgeCount = -1;
    private float _edgeX = -1f, _edgeZ = -1f, _edgeCos, _edgeSin;
    private Vector3 _edgePos;

    private void Update()
    {
        // Ends the temporary outline once it lapses or no longer applies. Resetting _edgeCount
        // forces the segments to be placed afresh on the next show.
        if (_rectRoot == null || Time.time > _hideAt || Shape == (int)WardShape.Circle || !WardSystem.Active)
        {
            if (_rectRoot != null) _rectRoot.SetActive(false);
            _edgeCount = -1;
            enabled = false;
            return;
        }
        Refresh();
        var marker = Area.m_areaMarker;
        if (marker == null || marker.m_prefab == null) return;

        var vanillaArc = Mathf.Max(1f, VanillaMarkerRadius);
        // Vanilla arc length per marker segment, compared with the full box perimeter 4(X+Z). A
        // vanilla radius of 10 with 20 segments gives about 3.14; X=10, Z=5 gives 60, so
        // round(19.1)=19 segments.
        var vanillaSegLen = 2f * Mathf.PI * vanillaArc / Mathf.Max(8, VanillaSegments);
        var perimeter = 2f * (X + Z) * 2f;
        var count = Mathf.Clamp(
            Mathf.RoundToInt(perimeter / Mathf.Max(0.5f, vanillaSegLen)), 8, 256);
        var pos = transform.position;
        // Skips re-placing when count, size, rotation and position are all unchanged.
        if (count == _edgeCount && X == _edgeX && Z == _edgeZ && _cos == _edgeCos && _sin == _edgeSin
            && (pos - _edgePos).sqrMagnitude < 0.0001f) return;
        _edgeCount = count;
        _edgeX = X;
        _edgeZ = Z;
        _edgeCos = _cos;
        _edgeSin = _sin;
        _edgePos = pos;

        // The pool only grows; surplus segments are deactivated, not destroyed.
        while (_segments.Count < count)
            _segments.Add(Instantiate(marker.m_prefab, _rectRoot.transform));
        for (var i = 0; i < _segments.Count; i++) _segments[i].SetActive(i < count);

        var mask = marker.m_mask.value;
        for (var i = 0; i < count; i++)
        {
            var p = PerimeterPoint((i / (float)count) * perimeter);
            // A point half a segment ahead gives the heading each segment faces.
            var next = PerimeterPoint(((i + 0.5f) / count) * perimeter);
            // Drops each point onto whatever the marker's mask hits within 500 units above or
            // below, so the outline follows terrain.
            if (Physics.Raycast(p + (Vector3.up * 500f), Vector3.down, out var hit, 1000f, mask))
                p.y = hit.point.y;
            var t = _segments[i].transform;
            t.position = p;
            var dir = next - p;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.0001f) t.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
        }
    }

    /// <summary>
    /// Walks the rectangle from corner (-X,-Z) along +x, +z, -x and then -z, with d wrapped into
    /// one perimeter. With X=10, Z=5, d=25 passes the 20-long first edge and lands 5 along the
    /// second, at local (10, 0).
    /// </summary>
    private Vector3 PerimeterPoint(float d)
    {
        var w = 2f * X;
        var h = 2f * Z;
        d = Mathf.Repeat(d, 2f * (w + h));
        if (d < w) return ToWorld(-X + d, -Z);
        d -= w;
        if (d < h) return ToWorld(X, -Z + d);
        d -= h;
        if (d < w) return ToWorld(X - d, Z);
        d -= w;
        return ToWorld(-X, Z - d);
    }

    internal bool LineAlways;
    internal bool DomeAlways;
    private GameObject _lineRoot;
    private GameObject _dome;
    private bool _lineShown, _domeShown;
    internal bool WantLine, WantDome;
    internal int Sig;
    private readonly List<GameObject> _lineSegments = new(64);
    private List<WardState> _lineCut;
    private List<WardState> _domeCut;
    private int _builtShape = -1;
    private float _builtX = -1f, _builtZ = -1f;
    private int _lineSig = int.MinValue;
    private int _domeSig = int.MinValue;
    private Mesh _domeMesh;

    /// <summary>
    /// Quantizes shape, size, position and yaw to tenths and mixes them into one number, so callers
    /// can compare values to notice an area that moved or changed.
    /// </summary>
    internal int AreaSig()
    {
        var c = transform.position;
        return (((((((Shape * 31) + Mathf.RoundToInt(X * 10f)) * 31 + Mathf.RoundToInt(Z * 10f)) * 31
            + Mathf.RoundToInt(c.x * 10f)) * 31 + Mathf.RoundToInt(c.y * 10f)) * 31 + Mathf.RoundToInt(c.z * 10f)) * 31
            + Mathf.RoundToInt(transform.eulerAngles.y * 10f));
    }

    /// <summary>
    /// Box height taken from the smaller half-extent, kept between 6 and 30.
    /// </summary>
    private float BoxHeight => Mathf.Clamp(Mathf.Min(X, Z), 6f, 30f);

    internal bool DomeContains(Vector3 p)
    {
        var c = transform.position;
        // A circle's dome is a full sphere of radius X, tested in 3D with a small inward
        // tolerance.
        if (Shape == (int)WardShape.Circle) return (p - c).sqrMagnitude < (X * X) - 0.01f;
        var e = BoxHeight;
        // The box spans from 2 below the ward to e-2 above it, matching where BuildDome places it.
        var mid = c.y + (e * 0.5f) - 2f;
        if (Mathf.Abs(p.y - mid) >= e * 0.5f) return false;
        return Contains(p, -0.01f);
    }

    internal void SetPermanent(bool line, bool dome, List<WardState> lineCut, int lineSig,
        List<WardState> domeCut, int domeSig)
    {
        // A shape or size that differs from the last build forces both meshes to be rebuilt.
        var rebuild = _builtShape != Shape || !Mathf.Approximately(_builtX, X) || !Mathf.Approximately(_builtZ, Z);
        // The single bar binds tighter than ||, so this reads as (newly shown or resized) or the
        // other wards' signature changed. lineCut is held only during BuildLine, where
        // InsideOtherLine reads it.
        if (line && (!_lineShown | rebuild || lineSig != _lineSig))
        {
            _lineCut = lineCut;
            BuildLine();
            _lineCut = null;
            _lineSig = lineSig;
        }
        if (_lineRoot != null && _lineRoot.activeSelf != line) _lineRoot.SetActive(line);
        _lineShown = line;
        if (dome && (!_domeShown | rebuild || _dome == null || domeSig != _domeSig))
        {
            _domeCut = domeCut;
            BuildDome();
            _domeCut = null;
            _domeSig = domeSig;
        }
        if (_dome != null && _dome.activeSelf != dome) _dome.SetActive(dome);
        _domeShown = dome;
        // The built size is recorded only when something was drawn, so showing again after a
        // resize still rebuilds.
        if (line | dome)
        {
            _builtShape = Shape;
            _builtX = X;
            _builtZ = Z;
        }
    }

    // Boundary points inside another ward's area would show that ward's line through
    // ours; hide those segments instead.
    private bool InsideOtherLine(Vector3 p)
    {
        if (_lineCut == null) return false;
        for (var i = 0; i < _lineCut.Count; i++)
            if (_lineCut[i] != null && _lineCut[i].Contains(p, -0.01f)) return true;
        return false;
    }

    /// <summary>
    /// Same cut test against other wards' dome volumes, used per vertex by BuildDome.
    /// </summary>
    private bool InsideOtherDome(Vector3 p)
    {
        if (_domeCut == null) return false;
        for (var i = 0; i < _domeCut.Count; i++)
            if (_domeCut[i] != null && _domeCut[i].DomeContains(p)) return true;
        return false;
    }

    /// <summary>
    /// Persistent outline made of marker-prefab copies under its own root. Segments inside another
    /// ward are hidden, and pooled ones beyond count are turned off.
    /// </summary>
    private void BuildLine()
    {
        var marker = Area.m_areaMarker;
        if (marker == null || marker.m_prefab == null) return;
        if (_lineRoot == null)
        {
            _lineRoot = new GameObject("UQ_WardLine");
            _lineRoot.transform.SetParent(transform, false);
        }
        var vanillaArc = Mathf.Max(1f, VanillaMarkerRadius);
        var vanillaSegLen = 2f * Mathf.PI * vanillaArc / Mathf.Max(8, VanillaSegments);
        // A circle's perimeter is 2πX; a box's is 4(X+Z).
        var perimeter = Shape == (int)WardShape.Circle ? 2f * Mathf.PI * X : 2f * (X + Z) * 2f;
        var count = Mathf.Clamp(Mathf.RoundToInt(perimeter / Mathf.Max(0.5f, vanillaSegLen)), 8, 256);
        while (_lineSegments.Count < count)
            _lineSegments.Add(Instantiate(marker.m_prefab, _lineRoot.transform));
        var mask = marker.m_mask.value;
        for (var i = 0; i < _lineSegments.Count; i++)
        {
            var seg = _lineSegments[i];
            if (i >= count) { seg.SetActive(false); continue; }
            var p = EdgePoint(i / (float)count, perimeter);
            var next = EdgePoint((i + 0.5f) / count, perimeter);
            if (InsideOtherLine(p))
            {
                seg.SetActive(false);
                continue;
            }
            seg.SetActive(true);
            if (Physics.Raycast(p + (Vector3.up * 500f), Vector3.down, out var hit, 1000f, mask))
                p.y = hit.point.y;
            seg.transform.position = p;
            var dir = next - p;
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.0001f) seg.transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
        }
    }

    /// <summary>
    /// t runs over 0..1. On a circle, t=0 sits on the local +z side and moves toward +x as t grows.
    /// </summary>
    private Vector3 EdgePoint(float t, float perimeter)
    {
        if (Shape == (int)WardShape.Circle)
        {
            var a = t * 2f * Mathf.PI;
            return ToWorld(Mathf.Sin(a) * X, Mathf.Cos(a) * X);
        }
        return PerimeterPoint(t * perimeter);
    }

    /// <summary>
    /// Shared by every ward. BuildDome clears them before filling and after uploading, so no
    /// geometry carries over between wards.
    /// </summary>
    private static readonly List<Vector3> DomeVerts = new(4096);
    private static readonly List<Color32> DomeColors = new(4096);
    private static readonly List<int> DomeTris = new(16384);
    private static Material _domeMaterial;

    // Own translucent mesh at the ward center aligned with the area box.
    private void BuildDome()
    {
        if (_dome == null)
        {
            _dome = new GameObject("UQ_WardDome", typeof(MeshFilter), typeof(MeshRenderer));
            _dome.transform.SetParent(transform, false);
        }
        var e = BoxHeight;
        var rot = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        // Circles center on the ward; boxes are lifted so their vertical span matches
        // DomeContains.
        var wanted = Shape == (int)WardShape.Circle
            ? transform.position
            : transform.position + (Vector3.up * ((e * 0.5f) - 2f));
        _dome.transform.rotation = rot;
        _dome.transform.position = wanted;
        // The inverse of the parent's scale cancels the ward's scaling, so vertex positions stay
        // in world units.
        var p = _dome.transform.parent != null ? _dome.transform.parent.lossyScale : Vector3.one;
        _dome.transform.localScale = p.x != 0f && p.y != 0f && p.z != 0f
            ? new Vector3(1f / p.x, 1f / p.y, 1f / p.z) : Vector3.one;

        DomeVerts.Clear();
        DomeColors.Clear();
        DomeTris.Clear();
        if (Shape == (int)WardShape.Circle)
        {
            SphereMesh(X);
        }
        else
        {
            var s = new Vector3(X, e * 0.5f, Z);
            BoxFace(s, Vector3.right, Vector3.up, Vector3.forward);
            BoxFace(s, -Vector3.right, Vector3.up, -Vector3.forward);
            BoxFace(s, Vector3.forward, Vector3.up, -Vector3.right);
            BoxFace(s, -Vector3.forward, Vector3.up, Vector3.right);
            BoxFace(s, Vector3.up, Vector3.forward, Vector3.right);
            BoxFace(s, -Vector3.up, Vector3.forward, -Vector3.right);
        }
        var cut = _domeCut != null && _domeCut.Count > 0;
        for (var i = 0; i < DomeVerts.Count; i++)
        {
            // Each vertex is turned back into world space to test against other domes; alpha 0
            // marks vertices inside one.
            var hole = cut && InsideOtherDome(wanted + (rot * DomeVerts[i]));
            DomeColors.Add(new Color32(255, 255, 255, (byte)(hole ? 0 : 255)));
        }
        // Triangles whose three vertices all lie inside another dome are dropped by compacting the
        // kept ones to the front. Partly covered triangles stay and fade through the vertex alpha.
        if (cut)
        {
            var n = 0;
            for (var i = 0; i + 2 < DomeTris.Count; i += 3)
            {
                var a = DomeTris[i];
                var b = DomeTris[i + 1];
                var c = DomeTris[i + 2];
                if (DomeColors[a].a == 0 && DomeColors[b].a == 0 && DomeColors[c].a == 0) continue;
                DomeTris[n++] = a;
                DomeTris[n++] = b;
                DomeTris[n++] = c;
            }
            DomeTris.RemoveRange(n, DomeTris.Count - n);
        }
        if (_domeMesh == null)
        {
            _domeMesh = new Mesh { name = "UQ_WardDomeMesh" };
            // HideAndDontSave keeps Unity from unloading the mesh, which is why OnDestroy destroys
            // it.
            _domeMesh.hideFlags = HideFlags.HideAndDontSave;
        }
        _domeMesh.Clear();
        _domeMesh.SetVertices(DomeVerts);
        _domeMesh.SetColors(DomeColors);
        _domeMesh.SetTriangles(DomeTris, 0);
        _domeMesh.RecalculateBounds();
        DomeVerts.Clear();
        DomeColors.Clear();
        DomeTris.Clear();
        _dome.GetComponent<MeshFilter>().sharedMesh = _domeMesh;
        var r = _dome.GetComponent<Renderer>();
        if (r == null) return;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;
        // One material shared by all domes: pale blue at 10% alpha in the transparent render
        // queue.
        if (_domeMaterial == null)
        {
            var shader = Shader.Find("Sprites/Default");
            if (shader != null)
            {
                _domeMaterial = new Material(shader);
                _domeMaterial.color = new Color(0.35f, 0.75f, 1f, 0.1f);
                _domeMaterial.renderQueue = 3000;
                _domeMaterial.hideFlags = HideFlags.HideAndDontSave;
            }
        }
        if (_domeMaterial != null)
        {
            r.sharedMaterial = _domeMaterial;
            return;
        }
        // Without the shader, the dome stays built but is not drawn.
        r.enabled = false;
    }

    /// <summary>
    /// Latitude-longitude sphere of 33 rows by 65 columns. The last column repeats the first and
    /// the pole rows collapse to points, giving 32*64*2 triangles.
    /// </summary>
    private static void SphereMesh(float radius)
    {
        const int stacks = 32;
        const int slices = 64;
        for (var i = 0; i <= stacks; i++)
        {
            var phi = Mathf.PI * i / stacks;
            var sp = Mathf.Sin(phi);
            var cp = Mathf.Cos(phi);
            for (var j = 0; j <= slices; j++)
            {
                var th = 2f * Mathf.PI * j / slices;
                DomeVerts.Add(new Vector3(sp * Mathf.Cos(th), cp, sp * Mathf.Sin(th)) * radius);
            }
        }
        for (var i = 0; i < stacks; i++)
        {
            for (var j = 0; j < slices; j++)
            {
                // a and b are the same column on adjacent rows; each cell makes two triangles.
                var a = i * (slices + 1) + j;
                var b = a + slices + 1;
                DomeTris.Add(a);
                DomeTris.Add(b);
                DomeTris.Add(a + 1);
                DomeTris.Add(a + 1);
                DomeTris.Add(b);
                DomeTris.Add(b + 1);
            }
        }
    }

    private static void BoxFace(Vector3 e, Vector3 normal, Vector3 up, Vector3 side)
    {
        // e holds the box half-extents; the absolute dot with each axis picks the half-size along
        // it, and the face lies hn out along normal.
        var hu = Mathf.Abs(Vector3.Dot(up, e));
        var hs = Mathf.Abs(Vector3.Dot(side, e));
        var hn = Mathf.Abs(Vector3.Dot(normal, e));
        const float maxStep = 3f;
        // Cells are at most 3 units across, with 2 to 32 per side; a half-size of 10 gives
        // ceil(20/3)=7. The fine grid lets the per-vertex cut follow another dome's edge.
        var nu = Mathf.Clamp(Mathf.CeilToInt(hu * 2f / maxStep), 2, 32);
        var ns = Mathf.Clamp(Mathf.CeilToInt(hs * 2f / maxStep), 2, 32);
        // Offset of this face's first vertex; faces share no vertices.
        var o = DomeVerts.Count;
        for (var a = 0; a <= nu; a++)
        {
            for (var b = 0; b <= ns; b++)
            {
                var au = -hu + (2f * hu * a / nu);
                var bs = -hs + (2f * hs * b / ns);
                DomeVerts.Add((normal * hn) + (up * au) + (side * bs));
            }
        }
        for (var a = 0; a < nu; a++)
        {
            for (var b = 0; b < ns; b++)
            {
                var i = o + (a * (ns + 1)) + b;
                var j = i + ns + 1;
                DomeTris.Add(i);
                DomeTris.Add(j);
                DomeTris.Add(i + 1);
                DomeTris.Add(i + 1);
                DomeTris.Add(j);
                DomeTris.Add(j + 1);
            }
        }
    }

    private void OnDestroy()
    {
        // Only the per-ward mesh is destroyed; the static material stays for other wards.
        if (_domeMesh != null) Destroy(_domeMesh);
        WardSystem.Unregister(this);
    }
}
