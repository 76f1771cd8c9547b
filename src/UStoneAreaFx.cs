/*
 * Plays a timed light show made of child LineRenderers and one point light, all parented to one
 * GameObject that destroys itself when the show ends. Play builds the shared art through
 * UStoneArt, replaces any running show held in the static _current, and calls Setup. Setup
 * computes the area square and the ground-following points once. Update then drives every element
 * from the time since the start, each on its own schedule. Geometry is rewritten until it reaches
 * its final shape and then left alone, tracked by the done flags, while colours change every
 * frame.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace UltimateQOL;

// Short light show over the area an Ultimate Stone keeps running: a beam from the stone
// to the sky, a square (and the radius grid) overhead, jittering rays out to the edge
// points, columns dropping from the sky onto them and a pulsing border on the ground.
internal sealed class UStoneAreaFx : MonoBehaviour
{
    /// <summary>
    /// Height in metres above the stone at which the beam ends, the burst light sits, and the sky
    /// square and columns start.
    /// </summary>
    const float Sky = 40f;

    Vector3 _centre;
    float _start;
    float _duration;
    /// <summary>
    /// Half the side of the area square, 32 + 64 × radius: radius 0 gives 32 (a 64 m square) and
    /// radius 1 gives 96 (a 192 m square).
    /// </summary>
    float _half;
    LineRenderer _beam;
    LineRenderer _border;
    Light _burst;
    float _nextJitter;
    Color _col;
    Color _light;
    /// <summary>
    /// The one running show; Showing tests it, Play replaces it and OnDestroy clears it.
    /// </summary>
    static UStoneAreaFx _current;
    Vector3 _beamFrom;
    bool _beamUp;
    bool _skyDone;

    readonly LineRenderer[] _sky = new LineRenderer[4];
    readonly LineRenderer[] _grid = new LineRenderer[4];
    readonly LineRenderer[] _rays = new LineRenderer[8];
    readonly LineRenderer[] _cols = new LineRenderer[8];
    readonly Vector3[] _ends = new Vector3[8];
    /// <summary>
    /// Shared scratch buffer, filled and handed to one ray at a time.
    /// </summary>
    readonly Vector3[] _rayPts = new Vector3[10];
    readonly bool[] _colsDone = new bool[8];
    readonly Vector3[] _sq = new Vector3[4];

    internal static bool Showing => _current != null;

    // Only one show at a time: a new one replaces the running one.
    internal static void Play(Vector3 at, float seconds)
    {
        // If the shared art can't be built, nothing new is shown and any running show keeps going.
        if (!UStoneArt.Build()) return;
        // Destroy takes effect later in the frame, so the old show's OnDestroy already sees the
        // new _current and leaves it in place.
        if (_current != null) Destroy(_current.gameObject);
        _current = new GameObject("UQ_StoneShowArea").AddComponent<UStoneAreaFx>();
        _current.Setup(at, seconds);
    }

    /// <summary>
    /// Each line is a child of this object, so destroying the show removes it too. Points are in
    /// world space, and the line starts disabled so Update decides when it appears.
    /// </summary>
    LineRenderer Line(string name, float width, int points, bool loop)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(transform, false);
        LineRenderer line = go.AddComponent<LineRenderer>();
        line.sharedMaterial = UStoneArt.GlowMat;
        line.useWorldSpace = true;
        line.positionCount = points;
        line.loop = loop;
        line.widthMultiplier = width;
        line.numCapVertices = 2;
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        line.enabled = false;
        return line;
    }

    /// <summary>
    /// Uses the terrain height when a ZoneSystem exists, otherwise the point's own height.
    /// </summary>
    static float Ground(Vector3 p)
    {
        ZoneSystem zones = ZoneSystem.instance;
        if (zones == null) return p.y;
        return zones.GetGroundHeight(p);
    }

    void Setup(Vector3 at, float seconds)
    {
        _start = Time.time;
        // Shows last at least 5 s, whatever is asked.
        _duration = Mathf.Max(5f, seconds);
        _col = UStoneClient.AreaColor();
        _light = Color.Lerp(_col, Color.white, 0.6f);
        Vector3 zone = ZoneSystem.GetZonePos(ZoneSystem.GetZone(at));
        _half = 32f + UStone.Radius * 64f;
        // The centre is snapped to the zone's centre on x and z but keeps the stone's height, so
        // the square lines up with zone borders.
        _centre = new Vector3(zone.x, at.y, zone.z);
        transform.position = _centre;
        _beam = Line("Beam", 0.35f, 2, false);
        for (int i = 0; i < 4; i++)
        {
            _sky[i] = Line("Sky" + i, 0.5f, 2, false);
            _grid[i] = Line("Grid" + i, 0.3f, 2, false);
        }

        // Corners and edge midpoints of the area, going round.
        float half = _half;
        Vector3[] points =
        {
            new Vector3(-half, 0f, -half), new Vector3(0f, 0f, -half), new Vector3(half, 0f, -half), new Vector3(half, 0f, 0f),
            new Vector3(half, 0f, half), new Vector3(0f, 0f, half), new Vector3(-half, 0f, half), new Vector3(-half, 0f, 0f)
        };
        for (int i = 0; i < 8; i++)
        {
            Vector3 end = _centre + points[i];
            end.y = Ground(end) + 0.3f;
            _ends[i] = end;
            _rays[i] = Line("Ray" + i, 0.18f, _rayPts.Length, false);
            _cols[i] = Line("Column" + i, 0.6f, 2, false);
        }

        // The border follows the ground, one point about every 4 m.
        int perSide = Mathf.Max(4, Mathf.CeilToInt(half * 2f / 4f));
        // For example, half 96 gives ceil(192 / 4) = 48 points per side and 192 in all. The loop
        // flag closes the last side back to the first point.
        _border = Line("Border", 0.25f, perSide * 4, true);
        int index = 0;
        for (int side = 0; side < 4; side++)
        {
            for (int k = 0; k < perSide; k++)
            {
                // t runs from -half up to one step short of +half, because the next side starts at
                // that corner. Sides 2 and 3 negate t so the points keep going round in order.
                float t = (float)k / perSide * 2f * half - half;
                Vector3 p;
                switch (side)
                {
                    case 0: p = new Vector3(t, 0f, -half); break;
                    case 1: p = new Vector3(half, 0f, t); break;
                    case 2: p = new Vector3(-t, 0f, half); break;
                    default: p = new Vector3(-half, 0f, -t); break;
                }
                p += _centre;
                p.y = Ground(p) + 0.3f;
                _border.SetPosition(index++, p);
            }
        }

        GameObject burst = new GameObject("Burst");
        burst.transform.SetParent(transform, false);
        burst.transform.position = at + Vector3.up * Sky;
        _burst = burst.AddComponent<Light>();
        _burst.type = LightType.Point;
        _burst.range = 60f;
        _burst.color = _light;
        _burst.intensity = 0f;
        _burst.shadows = LightShadows.None;
        _burst.enabled = false;
        // The beam starts 2.9 m above the stone.
        _beamFrom = at + Vector3.up * 2.9f;
    }

    static void SetColor(LineRenderer lr, Color c, float a)
    {
        // Alpha is clamped to 0..1, so callers can pass products that overshoot.
        Color color = new Color(c.r, c.g, c.b, Mathf.Clamp01(a));
        lr.startColor = color;
        lr.endColor = color;
    }

    static void Show(LineRenderer lr, bool on)
    {
        // Assigns only on a change, since Update calls this every frame for every line.
        if (lr != null && lr.enabled != on) lr.enabled = on;
    }

    void Update()
    {
        float age = Time.time - _start;
        // The show lasts _duration plus one second of fading. fade goes from 1 to 0 over that last
        // second; with a duration of 5, age 5.5 gives 0.5.
        if (age > _duration + 1f)
        {
            Destroy(gameObject);
            return;
        }
        float half = _half;
        float fade = Mathf.Clamp01(_duration + 1f - age);
        // Swings between 0.64 and 1.0.
        float pulse = 0.82f + 0.18f * Mathf.Sin(age * 3f);

        // Beam: rises from the stone to the sky in 0.7 s.
        float rise = Mathf.Clamp01(age / 0.7f);
        Show(_beam, true);
        // The end point is rewritten while rising and once more on the frame the rise reaches 1,
        // then _beamUp stops further updates.
        if (rise < 1f || !_beamUp)
        {
            _beamUp = rise >= 1f;
            _beam.SetPosition(0, _beamFrom);
            // The end height works out to _centre.y + Sky, whatever the beam's start height.
            _beam.SetPosition(1, Vector3.Lerp(_beamFrom, _beamFrom + Vector3.up * (Sky - (_beamFrom.y - _centre.y)), rise));
        }
        // Full strength for the first 1.5 s, then a 55% pulse.
        SetColor(_beam, _light, (age < 1.5f ? 1f : 0.55f * pulse) * fade);

        // Flash where the beam hits the sky.
        float flash = age >= 0.7f ? Mathf.Clamp01(1f - (age - 0.7f) / 0.8f) : 0f;
        // Lit from age 0.7 to 1.5, fading linearly from intensity 4 to 0; the light is enabled
        // only while the flash is above zero.
        if (_burst.enabled != flash > 0f) _burst.enabled = flash > 0f;
        if (flash > 0f) _burst.intensity = 4f * flash;

        // Sky square: spreads out from the beam top.
        float skyAlpha = age < 0.7f ? 0f : 0.9f * pulse * fade;
        // Grows from 0 at age 0.7 to the full square at age 1.6.
        float spread = Mathf.Clamp01((age - 0.7f) / 0.9f);
        float skyY = _centre.y + Sky;
        Vector3 top = new Vector3(_centre.x, skyY, _centre.z);
        // Corners move only while growing, including the frame spread reaches 1; after that
        // _skyDone freezes them.
        bool moveSky = !_skyDone && skyAlpha > 0f;
        if (moveSky)
        {
            _skyDone = spread >= 1f;
            Vector3 c0 = new Vector3(-half, 0f, -half) * spread;
            Vector3 c1 = new Vector3(half, 0f, -half) * spread;
            Vector3 c2 = new Vector3(half, 0f, half) * spread;
            Vector3 c3 = new Vector3(-half, 0f, half) * spread;
            _sq[0] = top + c0;
            _sq[1] = top + c1;
            _sq[2] = top + c2;
            _sq[3] = top + c3;
        }
        for (int i = 0; i < 4; i++)
        {
            Show(_sky[i], skyAlpha > 0f);
            if (skyAlpha <= 0f) continue;
            if (moveSky)
            {
                _sky[i].SetPosition(0, _sq[i]);
                // Side i joins corner i to the next, wrapping from 3 back to 0.
                _sky[i].SetPosition(1, _sq[(i + 1) % 4]);
            }
            SetColor(_sky[i], _col, skyAlpha);
        }

        // Grid: splits the sky square in thirds when the area is more than one zone.
        int radius = UStone.Radius;
        // Lines at ±half/3 cut each axis into three equal strips.
        float third = half / 3f;
        for (int i = 0; i < 4; i++)
        {
            // Appears once spread passes 0.6 (age 1.24), and never with radius 0.
            bool on = radius > 0 && skyAlpha > 0f && spread > 0.6f;
            Show(_grid[i], on);
            if (!on) continue;
            // Grid positions are rewritten with the square, so they freeze with it.
            if (moveSky || spread < 1f)
            {
                float offset = (i % 2 == 0 ? -third : third) * spread;
                if (i < 2)
                {
                    _grid[i].SetPosition(0, top + new Vector3(offset, 0f, -half * spread));
                    _grid[i].SetPosition(1, top + new Vector3(offset, 0f, half * spread));
                }
                else
                {
                    _grid[i].SetPosition(0, top + new Vector3(-half * spread, 0f, offset));
                    _grid[i].SetPosition(1, top + new Vector3(half * spread, 0f, offset));
                }
            }
            // Fades in as spread goes from 0.6 to 1.0 (the factor 2.5 maps those 0.4 to 0..1), up
            // to 75% of the sky alpha.
            SetColor(_grid[i], _col, skyAlpha * Mathf.Clamp01((spread - 0.6f) * 2.5f) * 0.75f);
        }

        // Rays: crawl over the ground from the stone to the edge points, jittering.
        bool jitter = age < 3.2f && Time.time >= _nextJitter;
        // A new random shape at most every 0.06 s and only before age 3.2, so the rays keep their
        // last shape while fading out.
        if (jitter) _nextJitter = Time.time + 0.06f;
        for (int i = 0; i < 8; i++)
        {
            // Reach grows from 0 at age 0.8 to 1 at age 1.9.
            float reach = Mathf.Clamp01((age - 0.8f) / 1.1f);
            // Hidden before 0.8 s, full until 2.4 s, gone by 3.2 s.
            float alpha = age < 0.8f ? 0f : age < 2.4f ? 1f : Mathf.Clamp01(1f - (age - 2.4f) / 0.8f);
            Show(_rays[i], alpha > 0f);
            if (alpha <= 0f) continue;
            if (jitter)
            {
                Vector3 from = new Vector3(_centre.x, _beamFrom.y - 2.6f, _centre.z);
                for (int k = 0; k < _rayPts.Length; k++)
                {
                    // t spans 0..reach, so a reach of 0.5 draws the ray halfway to its end point.
                    float t = (float)k / (_rayPts.Length - 1) * reach;
                    Vector3 p = Vector3.Lerp(from, _ends[i], t);
                    // The two end points stay fixed. Inner points move up to 1.6 m, but the next
                    // line replaces y with the ground height, so only the sideways offset remains.
                    if (k > 0 && k < _rayPts.Length - 1) p += Random.insideUnitSphere * 1.6f;
                    p.y = Ground(p) + 0.4f;
                    _rayPts[k] = p;
                }
                _rays[i].SetPositions(_rayPts);
            }
            SetColor(_rays[i], _light, alpha);
        }

        // Columns: drop from the sky onto the edge points.
        for (int i = 0; i < 8; i++)
        {
            bool on = age > 1.5f;
            Show(_cols[i], on);
            if (!on) continue;
            // Each column grows from sky to ground between age 1.5 and 2.1, and _colsDone freezes
            // it after its final frame.
            float drop = Mathf.Clamp01((age - 1.5f) / 0.6f);
            if (drop < 1f || !_colsDone[i])
            {
                _colsDone[i] = drop >= 1f;
                Vector3 from = new Vector3(_ends[i].x, skyY, _ends[i].z);
                _cols[i].SetPosition(0, from);
                _cols[i].SetPosition(1, Vector3.Lerp(from, _ends[i], drop));
            }
            SetColor(_cols[i], _col, (age < 2.6f ? 0.75f : 0.55f * pulse) * fade);
        }

        bool border = age > 1.6f;
        Show(_border, border);
        if (border)
        {
            // Swings between 0.3 and 1.0, times the final fade.
            float alpha = (0.65f + 0.35f * Mathf.Sin(age * 4f)) * fade;
            SetColor(_border, _col, alpha);
        }
    }

    void OnDestroy()
    {
        // A show already replaced must not clear the newer one.
        if (_current == this) _current = null;
    }
}
