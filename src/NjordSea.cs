namespace UltimateQOL;

using System.Collections.Generic;
using UnityEngine;

// The deep-ocean hazards of Njord's tiers (see NjordWrath): sea fog, lightning strikes
// (deterministic, so everyone aboard the same boat sees the same bolt at the same moment),
// poisoned water patches, and a small number of whirlpools. Weather and ocean are
// client-side, so each machine computes the same world from shared hashes instead of syncing it.
internal static class NjordSea
{
    // ---- the zones: hashed grid cells, identical on every machine at the same time -------------
    private const float PoisonCell = 500f;
    /// <summary>
    /// Poison zones sit in 500 m cells and whirlpools in 800 m cells. A center always falls in the
    /// middle 60% of its cell, so two centers of the same kind in neighbouring cells are at least
    /// 0.4 cells apart. That is 200 m against 2 × 90 m for poison and 320 m against 2 × 130 m for
    /// whirlpools, so zones of one kind never overlap.
    /// </summary>
    private const float PoisonRadius = 90f;
    private const float WhirlCell = 800f;
    private const float WhirlRadius = 130f;
    /// <summary>
    /// The slot is taken from shared network time, so every machine changes zones at the same
    /// moment. For example, Now() = 5400 gives period 3, which ends at 7200.
    /// </summary>
    private const float Period = 1800f;                       // weather slots are 30 min

    private const string Unsent = "Njord test: could not reach the server (admins only).";

    /// <summary>
    /// A zone placed by the admin test. Until is this machine's Time.time, not network time.
    /// </summary>
    private struct TempZone
    {
        public Vector3 Center;
        public float Radius;
        public float Until;
        public bool Whirl;
    }

    private static readonly List<TempZone> Temp = new List<TempZone>();

    // every-level tuning: chance per zone cell, bolt interval, damage at close range
    private static readonly float[] FogDensity = { 0f, 0.010f, 0.014f, 0.018f, 0.024f, 0.032f };
    /// <summary>
    /// Each table has six entries, one for each level from 0 to 5, and is read with
    /// NjordWrath.Level. A zero chance or damage turns that hazard off at that level.
    /// </summary>
    private static readonly float[] BoltInterval = { 0f, 40f, 28f, 20f, 14f, 9f };
    private static readonly float[] BoltMinDist = { 0f, 70f, 55f, 40f, 20f, 8f };
    private static readonly float[] BoltDamage = { 0f, 0f, 0f, 0f, 30f, 50f };
    private static readonly float[] PoisonChance = { 0f, 0f, 0.10f, 0.16f, 0.24f, 0.35f };
    private static readonly float[] PoisonDamage = { 0f, 0f, 6f, 9f, 13f, 18f };
    private static readonly float[] WhirlChance = { 0f, 0f, 0f, 0.15f, 0.22f, 0.30f };
    // per-level pull numbers (applied to the ship)
    private static readonly float[] WhirlTurn = { 0f, 0f, 0f, 5.5f, 7f, 8.5f };
    /// <summary>
    /// Turn is the tangential current and Suck the inward current, both in m/s and fed through
    /// GiveBack. Pull is a direct inward acceleration, and Spin is the yaw added against angular
    /// damping.
    /// </summary>
    private static readonly float[] WhirlSuck = { 0f, 0f, 0f, 1.8f, 2.4f, 3f };
    private static readonly float[] WhirlPull = { 0f, 0f, 0f, 0.6f, 0.8f, 1f };
    private static readonly float[] WhirlSpin = { 0f, 0f, 0f, 0.12f, 0.16f, 0.22f };

    private static float _seaCheckAt = -1f;
    private static bool _sea;

    // Gates the per-frame hooks (bolts, fog) to the deep ocean.
    // Checked at most twice a second, and the answer is kept in a field meanwhile.
    private static bool AtSea()
    {
        float now = Time.time;
        if (now < _seaCheckAt)
            return _sea;
        _seaCheckAt = now + 0.5f;
        EnvMan env = EnvMan.instance;
        Player me = Player.m_localPlayer;
        _sea = env != null && EnvMan.instance.GetCurrentBiome() == Heightmap.Biome.Ocean
            && (me == null || !AshlandsSea(me.transform.position.x, me.transform.position.z));
        return _sea;
    }

    private static bool Opt(BoolSetting s) { return s != null && s.Value && NjordWrath.On; }

    // admin test fog shows regardless of the setting
    internal static bool FogOn { get { return ForceFog || Opt(Cfg.NjordFog); } }
    private static bool BoltOn { get { return Opt(Cfg.NjordLightning); } }
    private static bool PoisonOn { get { return Opt(Cfg.NjordPoison) && NjordWrath.Level >= 2; } }
    private static bool WhirlOn { get { return Opt(Cfg.NjordWhirlpool) && NjordWrath.Level >= 3; } }

    /// <summary>
    /// Shared server time keeps hashes and slots the same on every machine. Without a ZNet the
    /// local clock is used, and the results are then only consistent on this machine.
    /// </summary>
    internal static double Now() { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time; }
    internal static float Water() { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }

    // deep open ocean, outside the Ashlands sea
    internal static bool DeepOcean(float x, float z, float depth)
    {
        WorldGenerator wg = WorldGenerator.instance;
        if (wg == null)
            return false;
        if (wg.GetBiome(new Vector3(x, 0f, z)) != Heightmap.Biome.Ocean ||
            wg.GetHeight(x, z) >= Water() - depth)
            return false;
        return !AshlandsSea(x, z);
    }

    // WorldGenerator lists the Ashlands sea as Ocean, so it is told apart here. Never let a
    // WorldGenerator hiccup ruin a zone placement — just fall back to "not Ashlands".
    internal static bool AshlandsSea(float x, float z)
    {
        try
        {
            // Any exception from either call counts as "not Ashlands", so a zone check falls
            // through to plain ocean.
            return WorldGenerator.IsAshlands(x, z) || WorldGenerator.GetAshlandsOceanGradient(x, z) > 0f;
        }
        catch
        {
            return false;
        }
    }

    // a permanent zone must fit wholly in open deep ocean (center and ring)
    internal static bool OpenCircle(float x, float z, float radius)
    {
        // depth is how far the terrain must lie below the water level. The center needs 15 m,
        // half-radius 10 m, the rim 6 m, and 25 m beyond the rim 3 m.
        if (!DeepOcean(x, z, 15f))
            return false;
        // Sixteen spokes 22.5° apart. A single shallow sample rejects the whole circle.
        for (int i = 0; i < 16; i++)
        {
            float a = i * Mathf.PI / 8f;
            float cos = Mathf.Cos(a);
            float sin = Mathf.Sin(a);
            if (!DeepOcean(x + cos * radius * 0.5f, z + sin * radius * 0.5f, 10f) ||
                !DeepOcean(x + cos * radius, z + sin * radius, 6f) ||
                !DeepOcean(x + cos * (radius + 25f), z + sin * (radius + 25f), 3f))
                return false;
        }
        return true;
    }

    internal static uint Hash(long a, long b, long c, int salt)
    {
        unchecked
        {
            // FNV-1a offset basis and prime over a and b split into low and high 32-bit halves.
            // Only the low 32 bits of c and salt are mixed in. A final xor-shift and multiply
            // round spreads the low bits, which R01 relies on.
            uint h = 2166136261;
            h = (h ^ (uint)a) * 16777619; h = (h ^ (uint)(a >> 32)) * 16777619;
            h = (h ^ (uint)b) * 16777619; h = (h ^ (uint)(b >> 32)) * 16777619;
            h = (h ^ (uint)c) * 16777619; h = (h ^ (uint)salt) * 16777619;
            h = (h ^ (h >> 15)) * 0x2c1b3c6d; h = (h ^ (h >> 12)) * 0x297a2d39; h = h ^ (h >> 15);
            return h;
        }
    }

    /// <summary>
    /// Uses the low 24 bits so the result is exact in a float and lies in [0, 1). For example,
    /// 0x800000 gives 0.5.
    /// </summary>
    internal static float R01(uint h) { return (h & 0xFFFFFF) / 16777216f; }

    // ---- the shared bolt: one point per boat, derived from shared world time -----------------

    private static long _boltSlot = long.MinValue;

    /// <summary>
    /// Everyone aboard the same ship hashes with the same ship id and so gets the same bolt. A
    /// player off a ship uses their own id, which only they share.
    /// </summary>
    internal static long AnchorId(Ship ship, Player me)
    {
        if (ship != null)
        {
            ZNetView view = ship.GetComponent<ZNetView>();
            if (view != null && view.IsValid())
                return view.GetZDO().m_uid.GetHashCode();
        }
        return me != null ? me.GetPlayerID() : 0;
    }

    // ---- sea fog: thicker density ramped in at night, plus a green haze near poisoned water ---

    private static float _fogBlend;

    /// <summary>
    /// Blends advance by at least 0.01 per call even when dt is 0. Sea fog takes 6 s to fade fully
    /// in or out, and the poison haze takes 3 s.
    /// </summary>
    internal static void Fog(float nightInt, float eveningInt, float dt)
    {
        float target = FogOn && (ForceFog || AtSea()) ? 1f : 0f;
        _fogBlend = Mathf.MoveTowards(_fogBlend, target, Mathf.Max(dt, 0.01f) / 6f);
        _poisonHaze = Mathf.MoveTowards(_poisonHaze, _poisonHazeTarget, Mathf.Max(dt, 0.01f) / 3f);
        if (_fogBlend <= 0.001f && _poisonHaze <= 0.001f)
            return;
        float density = RenderSettings.fogDensity;
        if (_fogBlend > 0.001f)
        {
            // sea fog is a night thing: admin-forced fog has no night ramp, so it uses the
            // full strength at any time instead
            float night = ForceFog ? 1f : Mathf.Clamp01(nightInt + eveningInt * 0.5f);
            // Night weighting is nightInt plus half of eveningInt, clamped to 1. Fog is therefore
            // full at night and at most half strength in the evening.
            float k = _fogBlend * night;
            if (k > 0.001f)
                density = Mathf.Lerp(density, Mathf.Max(density, FogDensity[NjordWrath.Level]), k);
        }
        if (_poisonHaze > 0.001f)
        {
            // Max keeps the scene's fog from ever being thinned. The haze only raises density
            // toward 0.012 and pulls the color 75% of the way to green at full haze.
            density = Mathf.Lerp(density, Mathf.Max(density, 0.012f), _poisonHaze);
            RenderSettings.fogColor = Color.Lerp(RenderSettings.fogColor, PoisonFogColor,
                0.75f * _poisonHaze);
        }
        RenderSettings.fogDensity = density;
    }

    private static readonly Color PoisonFogColor = new Color(0.20f, 0.36f, 0.12f, 1f);

    // ---- zones: recomputed twice a second near the player -------------------------------------

    private static readonly List<Vector3> Poisons = new List<Vector3>();
    private static readonly List<Vector3> Whirls = new List<Vector3>();
    private static readonly Dictionary<long, Vector3> CellCache = new Dictionary<long, Vector3>();
    private static long _cachePeriod = long.MinValue;
    private static float _nextZones;

    // the zone of one grid cell for this period, if any: x and z are its center, y its radius
    // (0 when the cell has none)
    private static bool ZoneOfCell(int cx, int cz, long period, bool whirl, int lvl, out Vector3 zone)
    {
        zone = Vector3.zero;
        float chance = whirl ? WhirlChance[lvl] : PoisonChance[lvl];
        if (chance <= 0f)
            return false;
        // Cell x goes in the high word and cell z in the low word, with separate bits for kind and
        // level. The period is not part of the key because FindZones clears the cache whenever the
        // period changes.
        long key = ((long)cx << 32) ^ (uint)cz ^ (whirl ? 1L << 30 : 0) ^ ((long)lvl << 60);
        // Cells with no zone are cached too, as y = 0, so empty cells are not re-hashed and
        // OpenCircle is not re-run every half second.
        if (CellCache.TryGetValue(key, out Vector3 cached))
        {
            zone = cached;
            return cached.y > 0f;
        }
        int salt0 = whirl ? 200 : 100;
        float cell = whirl ? WhirlCell : PoisonCell;
        float radius = whirl ? WhirlRadius : PoisonRadius;
        Vector3 found = Vector3.zero;
        if (R01(Hash(cx, cz, period, salt0)) < chance)
        {
            // Salts +1 and +2 give independent x and z offsets. The center lands 20–80% across the
            // cell, which keeps the spacing set by the constants above.
            float wx = (cx + 0.2f + 0.6f * R01(Hash(cx, cz, period, salt0 + 1))) * cell;
            float wz = (cz + 0.2f + 0.6f * R01(Hash(cx, cz, period, salt0 + 2))) * cell;
            if (OpenCircle(wx, wz, radius))
                found = new Vector3(wx, radius, wz);
        }
        // When the cache outgrows 512 entries it is dropped whole rather than trimmed. The next
        // scans just recompute.
        if (CellCache.Count > 512)
            CellCache.Clear();
        CellCache[key] = found;
        zone = found;
        return found.y > 0f;
    }

    private static void FindZones(Vector3 at, float range)
    {
        Poisons.Clear();
        Whirls.Clear();
        // Floor rather than a cast, so negative times still fall into the earlier slot.
        long period = (long)System.Math.Floor(Now() / Period);
        if (period != _cachePeriod)
        {
            _cachePeriod = period;
            CellCache.Clear();
        }
        int lvl = NjordWrath.Level;
        float now = Time.time;
        // Runs backwards so RemoveAt does not skip the next entry. Live test zones go in first and
        // show regardless of level or settings.
        for (int i = Temp.Count - 1; i >= 0; i--)
        {
            if (now > Temp[i].Until)
                Temp.RemoveAt(i);
            else
            {
                Vector3 z = new Vector3(Temp[i].Center.x, Temp[i].Radius, Temp[i].Center.z);
                if (Temp[i].Whirl)
                    Whirls.Add(z);
                else
                    Poisons.Add(z);
            }
        }
        if (PoisonOn)
            Scan(at, range, period, false, lvl, PoisonCell, Poisons);
        if (WhirlOn)
            Scan(at, range, period, true, lvl, WhirlCell, Whirls);
    }

    private static void Scan(Vector3 at, float range, long period, bool whirl, int lvl, float cell,
        List<Vector3> into)
    {
        // Every cell that the square of half-width range around the player touches is visited. A
        // 300 m range over 500 m cells gives at most 3 × 3 cells.
        int minX = Mathf.FloorToInt((at.x - range) / cell);
        int maxX = Mathf.FloorToInt((at.x + range) / cell);
        int minZ = Mathf.FloorToInt((at.z - range) / cell);
        int maxZ = Mathf.FloorToInt((at.z + range) / cell);
        for (int cx = minX; cx <= maxX; cx++)
        for (int cz = minZ; cz <= maxZ; cz++)
            if (ZoneOfCell(cx, cz, period, whirl, lvl, out Vector3 zone))
                into.Add(zone);
    }

    // ---- poisoned water: a green haze and tint, plus damage every few seconds inside a zone ---

    private static float _nextPoison;
    private static float _poisonHaze, _poisonHazeTarget;
    private static float _poisonTint;
    private static long _poisonNoticed = long.MinValue;

    // ---- whirlpool: a swirl of splashes, pull and spin when inside its zone --------------------

    private static float _nextWhirlFx;
    private static int _whirlFxCount;
    private static long _whirlNoticed = long.MinValue;

    /// <summary>
    /// Returns the distance from p to the nearest zone's rim, so a negative value means inside. An
    /// empty list returns float.MaxValue and leaves zone at zero.
    /// </summary>
    private static float Nearest(List<Vector3> zones, Vector3 p, out Vector3 zone)
    {
        float best = float.MaxValue;
        zone = Vector3.zero;
        for (int i = 0; i < zones.Count; i++)
        {
            float dx = p.x - zones[i].x;
            float dz = p.z - zones[i].z;
            float d = Mathf.Sqrt(dx * dx + dz * dz) - zones[i].y;
            if (d < best)
            {
                best = d;
                zone = zones[i];
            }
        }
        return best;
    }

    // ---- per-frame entry, plus the ghost boat --------------------------------------------------

    // The biome check is cached for a second; when nothing of Njord's is active, the frame
    // only tidies up once and then does no more work.
    private static bool _wasActive;
    private static bool _seaGate;
    private static float _nextSeaGate;

    internal static void Frame()
    {
        Player me = Player.m_localPlayer;
        float now = Time.time;
        // This is a plain biome check without the Ashlands test. It only decides whether to do any
        // work; AtSea does the finer check.
        if (now >= _nextSeaGate)
        {
            _nextSeaGate = now + 1f;
            EnvMan env = EnvMan.instance;
            _seaGate = env != null && EnvMan.instance.GetCurrentBiome() == Heightmap.Biome.Ocean;
        }
        // admin-forced things (fog, a test zone, the ghost) and pending thunder keep it running
        // away from the sea too
        bool any = me != null &&
            ((NjordWrath.On && _seaGate) || Temp.Count > 0 || ForceFog || PendingThunder.Count > 0
                || NjordGhost.Active);
        // _wasActive makes the cleanup run once on the transition. After that an idle frame only
        // forgets found zones and lets the ghost idle.
        if (!any)
        {
            if (_wasActive)
            {
                Poisons.Clear();
                Whirls.Clear();
                _poisonHazeTarget = 0f;
                _poisonTint = 0f;
                _whirlMap = 0f;
                NjordVisuals.ClearWater();
            }
            // found zones are forgotten once Njord's wrath is off
            if (!NjordWrath.On)
            {
                Revealed.Clear();
                RevealedEnd.Clear();
            }
            _wasActive = false;
            NjordGhost.Frame(null, null);
            return;
        }
        _wasActive = true;
        float t = Time.time;
        Ship ship = LocalShip(me);
        Vector3 pos = me.transform.position;
        if (t >= _nextZones)
        {
            _nextZones = t + 0.5f;
            FindZones(pos, 300f);
        }
        Poison(me, ship, pos, t);
        WhirlFx(me, pos, t);
        NjordVisuals.Whirls(Whirls, pos);
        Lightning(me, ship, pos);
        ThunderLater();
        NjordGhost.Frame(me, ship);
    }

    internal static Ship LocalShip(Player me)
    {
        Ship ship = Ship.GetLocalShip();
        return ship != null ? ship : (me != null ? me.GetStandingOnShip() : null);
    }

    private static void Poison(Player me, Ship ship, Vector3 pos, float now)
    {
        Vector3 zone = Vector3.zero;
        float dist = Poisons.Count > 0 ? Nearest(Poisons, pos, out zone) : float.MaxValue;
        // The haze target is linear from 0 at 60 m outside the rim to 1 at the rim. For example,
        // 30 m outside gives 0.5.
        _poisonHazeTarget = dist < 60f ? Mathf.Clamp01(1f - dist / 60f) : 0f;
        // Dead players take no damage, get no notice and have the tint eased away.
        bool inside = dist < 0f && !me.IsDead();
        // the greenish screen tint: eased, so crossing the edge doesn't snap
        _poisonTint = Mathf.MoveTowards(_poisonTint, inside ? 1f : 0f, Time.deltaTime * 0.8f);
        if (!inside)
            return;
        // Id built from the rounded center. The notice and reveal fire once per zone entered, not
        // every frame spent inside it.
        long id = ((long)Mathf.RoundToInt(zone.x) << 32) ^ (uint)Mathf.RoundToInt(zone.z);
        if (id != _poisonNoticed)
        {
            _poisonNoticed = id;
            Reveal(id, zone);
            Message(me, "njord_poison_msg");
        }
        // _nextPoison only moves forward when a hit lands, so climbing out onto land pauses the
        // 3-second tick instead of using it up.
        if (now < _nextPoison)
            return;
        if (!me.InWater() && ship == null)
            return;
        _nextPoison = now + 3f;
        HitData hit = new HitData();
        // Floored at level 2 so test zones placed at levels 0 or 1 still do damage instead of
        // reading the zero entries.
        hit.m_damage.m_poison = PoisonDamage[Mathf.Max(2, NjordWrath.Level)];
        hit.m_point = me.GetCenterPoint();
        me.Damage(hit);
    }

    // ---- finding a zone remembers it for the map until its period ends -------------------------

    private struct Found { public long Id; public double End; }
    private static readonly List<NjordVisuals.Mark> Revealed = new List<NjordVisuals.Mark>();
    private static readonly List<Found> RevealedEnd = new List<Found>();
    private static readonly List<NjordVisuals.Mark> Shown = new List<NjordVisuals.Mark>();

    // a found zone stays until the end of its 30-minute slot, a test zone until it runs out;
    // at most 32 are kept
    private static void Reveal(long id, Vector3 zone)
    {
        // A zone already remembered keeps its first end time.
        for (int i = 0; i < RevealedEnd.Count; i++)
            if (RevealedEnd[i].Id == id)
                return;
        // For example, period 3 gives an end at 4 × 1800 = 7200 s of network time.
        double end = (_cachePeriod + 1) * (double)Period;     // the end of this slot
        // A test poison zone is matched by its center within 1 m. Its remaining local lifetime is
        // then turned into network time so its marker expires with it.
        for (int i = 0; i < Temp.Count; i++)
            if (!Temp[i].Whirl && Mathf.Abs(Temp[i].Center.x - zone.x) < 1f &&
                Mathf.Abs(Temp[i].Center.z - zone.z) < 1f)
                end = Now() + (Temp[i].Until - Time.time);
        // Revealed and RevealedEnd are parallel lists. Every add and remove must touch both at the
        // same index.
        if (Revealed.Count >= 32)
        {
            Revealed.RemoveAt(0);
            RevealedEnd.RemoveAt(0);
        }
        Revealed.Add(new NjordVisuals.Mark { X = zone.x, Z = zone.z, Radius = zone.y, Since = Time.time });
        RevealedEnd.Add(new Found { Id = id, End = end });
    }

    private static float _whirlMap;
    private static Vector3 _whirlMapZone;

    private static void DrawMap()
    {
        if (Revealed.Count > 0)
        {
            double now = Now();
            // Expired marks are removed backwards from both lists together.
            for (int i = RevealedEnd.Count - 1; i >= 0; i--)
                if (now > RevealedEnd[i].End)
                {
                    RevealedEnd.RemoveAt(i);
                    Revealed.RemoveAt(i);
                }
        }
        Shown.Clear();
        Player me = Player.m_localPlayer;
        for (int i = 0; i < Revealed.Count && me != null; i++)
        {
            NjordVisuals.Mark m = Revealed[i];
            float dx = me.transform.position.x - m.X;
            float dz = me.transform.position.z - m.Z;
            float d = Mathf.Sqrt(dx * dx + dz * dz) - m.Radius;
            // Alpha is full within 150 m of a mark's rim and fades to 0 at 300 m. For example, 225
            // m gives 0.5.
            m.Alpha = Mathf.Clamp01((300f - d) / 150f);
            if (m.Alpha > 0.01f)
                Shown.Add(m);
        }
        bool ghost = NjordGhost.MapMark(out Vector3 gPos, out float gCourse);
        if (Shown.Count == 0 && _whirlMap <= 0.01f && !ghost)
            return;
        NjordVisuals.DrawMap(Shown, _whirlMapZone, _whirlMap, ghost, gPos, gCourse);
    }

    internal static void DrawGui()
    {
        // OnGUI runs for layout and input events too. Drawing only on Repaint keeps it to one draw
        // per frame.
        if (Event.current.type != EventType.Repaint)
            return;
        // map marks first, then the green poison tint over the whole screen
        if (Revealed.Count > 0 || _whirlMap > 0.01f || NjordGhost.Active)
            DrawMap();
        if (_poisonTint <= 0.01f)
            return;
        Color c = GUI.color;
        GUI.color = new Color(0.25f, 0.6f, 0.15f, 0.14f * _poisonTint);
        GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = c;
    }

    // a centre-screen notice; a HUD hiccup never breaks the frame
    private static void Message(Player me, string key)
    {
        try { me.Message(MessageHud.MessageType.Center, Translation.T(key)); } catch { }
    }

    // the whirlpool: its map marker fades in within 40 m, a notice comes within 50 m, and
    // splashes circle its center while within 220 m
    private static void WhirlFx(Player me, Vector3 pos, float now)
    {
        // Starts from the last shown whirlpool so the map marker keeps its place while fading out
        // after the list empties.
        Vector3 near = _whirlMapZone;
        float dist = Whirls.Count > 0 ? Nearest(Whirls, pos, out near) : float.MaxValue;
        bool on = dist < 40f;
        if (on)
            _whirlMapZone = near;
        // The marker fades in or out over about 0.8 s. The 40, 50 and 220 m thresholds are
        // measured from the rim, not the center.
        _whirlMap = Mathf.MoveTowards(_whirlMap, on ? 1f : 0f, Time.deltaTime * 1.2f);
        if (dist > 220f)
            return;
        if (dist < 50f)
        {
            long id = ((long)Mathf.RoundToInt(near.x) << 32) ^
                (uint)Mathf.RoundToInt(near.z);
            if (id != _whirlNoticed)
            {
                _whirlNoticed = id;
                Message(me, "njord_whirl_msg");
            }
        }
        if (now < _nextWhirlFx)
            return;
        _nextWhirlFx = now + 0.30f;
        if (Splash() == null)
            return;
        // four splashes orbiting the middle: tight swirl near the center, wider near the brim,
        // slowly circling one way
        int i = _whirlFxCount++ % 4;
        // Ring radii are 0.11, 0.33, 0.55 and 0.77 of the zone radius. A 130 m whirlpool gives
        // about 14, 43, 72 and 100 m.
        float r = (i + 0.5f) * near.y * 0.22f;
        // The angular speed is 6/r, so every ring moves about 6 m/s along its circle and the inner
        // rings turn faster. The count terms stagger successive splashes.
        float a = now * 6f / r + i * 1.3f + _whirlFxCount * 2.4f;
        Vector3 p = new Vector3(near.x + Mathf.Cos(a) * r, Water(), near.z + Mathf.Sin(a) * r);
        Visual(_splash, p, Quaternion.Euler(0f, -a * Mathf.Rad2Deg, 0f), 6f);
    }

    // the karve's water splash as a short-lived whirlpool visual
    internal static EffectList Splash()
    {
        // The lookup is repeated on each call until it succeeds, because ZNetScene may not exist
        // yet.
        if (_splash == null && ZNetScene.instance != null)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("Karve");
            Ship ship = prefab != null ? prefab.GetComponent<Ship>() : null;
            _splash = ship != null ? ship.m_waterImpactEffect : null;
        }
        return _splash;
    }

    // visual-only instance of an effect list: networked prefabs and anything with a sound or a
    // script are skipped, the rest is spawned locally and destroyed after its life
    internal static void Visual(EffectList list, Vector3 p, Quaternion rot, float life)
    {
        if (list == null || list.m_effectPrefabs == null)
            return;
        for (int i = 0; i < list.m_effectPrefabs.Length; i++)
        {
            EffectList.EffectData d = list.m_effectPrefabs[i];
            if (d == null || !d.m_enabled || d.m_prefab == null)
                continue;
            // "sfx" prefabs are sounds, not visuals
            if (d.m_prefab.name.StartsWith("sfx", System.StringComparison.OrdinalIgnoreCase))
                continue;
            // Networked prefabs are skipped so the visual stays a purely local object on this
            // machine.
            if (d.m_prefab.GetComponent<ZNetView>() != null)
                continue;
            // nothing that plays audio or runs its own scripts
            if (HasSound(d.m_prefab))
                continue;
            // Each copy is destroyed after life seconds.
            UnityEngine.Object.Destroy(UnityEngine.Object.Instantiate(d.m_prefab, p, rot), life);
        }
    }

    private static readonly Dictionary<GameObject, bool> Sounds = new Dictionary<GameObject, bool>();
    private static bool HasSound(GameObject go)
    {
        if (Sounds.TryGetValue(go, out bool known))
            return known;
        known = false;
        foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>(true))
        {
            if (b == null)
                continue;
            string t = b.GetType().Name;
            // Any MonoBehaviour other than TimedDestruction counts, so "sound" here also covers
            // scripted prefabs. Inactive children are included.
            if (t == "AudioSource" || (b is MonoBehaviour && t != "TimedDestruction"))
            {
                known = true;
                break;
            }
        }
        // The cache is cleared whole once it passes 64 prefabs.
        if (Sounds.Count > 64) Sounds.Clear();
        Sounds[go] = known;
        return known;
    }

    // ---- whirlpool pull ------------------------------------------------------------------------
    // Applied to a ship inside a whirlpool zone, only on the machine that owns the ship.

    internal static void Pull(Ship ship, float dt)
    {
        if (Whirls.Count == 0 || ship == null)
            return;
        Vector3 pos = ship.transform.position;
        Vector3 near;
        if (Nearest(Whirls, pos, out near) >= 0f)
            return;
        ZNetView view = ship.GetComponent<ZNetView>();
        // Only the owner simulates the ship's rigidbody. A push applied anywhere else would be
        // lost.
        if (view == null || !view.IsValid() || !view.IsOwner())
            return;
        Rigidbody body = ship.GetComponent<Rigidbody>();
        if (body == null)
            return;
        Vector3 toward = new Vector3(near.x - pos.x, 0f, near.z - pos.z);
        float dist = toward.magnitude;
        // Inside 3 m of the center no pull is applied, which also avoids normalizing a near-zero
        // vector.
        if (dist < 3f)
            return;
        toward /= dist;
        int lvl = Mathf.Max(3, NjordWrath.Level);
        // strength falls from 1 at the center to 0 at the rim, and the 0.7 power flattens it. For
        // example, at half radius it is 0.5^0.7 ≈ 0.62.
        float strength = Mathf.Clamp01(1f - dist / near.y);
        strength = Mathf.Pow(strength, 0.7f);
        bool full = false;
        try { full = ship.GetSpeedSetting() == Ship.Speed.Full; } catch { }
        // At full sail the inward terms are cut to 40%, but the swirl is not.
        float engine = full ? 0.4f : 1f;
        // the current: a swirl around the center plus a draw inward, weaker at full sail
        Vector3 wind = Vector3.Cross(Vector3.up, toward) * (WhirlTurn[lvl] * strength) +
            toward * (WhirlSuck[lvl] * strength * engine);
        Vector3 vel = body.linearVelocity;
        Vector3 fwd = ship.transform.forward;
        fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.01f)
            return;
        fwd.Normalize();
        // Starboard unit vector: forward (0, 0, 1) gives (1, 0, 0).
        Vector3 side = new Vector3(fwd.z, 0f, -fwd.x);
        float surge = Vector3.Dot(vel, fwd), swayV = Vector3.Dot(vel, side);
        float cSurge = Vector3.Dot(wind, fwd), cSway = Vector3.Dot(wind, side);
        // The current is split into the hull's forward and sideways axes so each can use the
        // ship's own damping for that axis.
        float dForward = GiveBack(surge, cSurge, ship.m_dampingForward);
        float dSway = GiveBack(swayV, cSway, ship.m_dampingSideway);
        body.AddForce(fwd * dForward + side * dSway, ForceMode.VelocityChange);
        body.AddForce(toward * (WhirlPull[lvl] * strength * engine), ForceMode.Acceleration);
        // spin the hull against its angular damping, and roll it toward the center
        float spin = WhirlSpin[lvl] * strength;
        float dampingRef = Mathf.Max(ship.m_angularDamping, 0.02f);
        // The first term scales with angular damping to offset what damping removes. The second
        // adds a small dt-scaled turn.
        body.AddTorque(Vector3.down * (spin * dampingRef + spin * 0.5f * dt), ForceMode.VelocityChange);
        // Roll about the forward axis grows with strength squared, with its sign set by which side
        // the center lies on.
        body.AddTorque(fwd * (Vector3.Dot(toward, side) * 0.5f * strength * strength), ForceMode.Acceleration);
    }

    /// <summary>
    /// Returns a velocity change equal to 85% of the gap between the damping on v and on v − c, as
    /// if the water were moving at c. For example, v = 0, c = 2 and k = 0.05 give 0.85 × 0.2 =
    /// 0.17.
    /// </summary>
    private static float GiveBack(float v, float c, float k)
    {
        if (Mathf.Abs(c) < 0.01f)
            return 0f;
        // Nothing is given once the ship already moves with the current faster than 1.2 × c.
        if (Mathf.Sign(v) == Mathf.Sign(c) && Mathf.Abs(v) > Mathf.Abs(c) * 1.2f)
            return 0f;
        return 0.85f * (Damp(v, k) - Damp(v - c, k));
    }
    private static float Damp(float v, float k) { return Mathf.Clamp(v * Mathf.Abs(v) * k, -1f, 1f); }

    // ---- lightning ------------------------------------------------------------------------------

    private static readonly List<KeyValuePair<float, Vector3>> PendingThunder =
        new List<KeyValuePair<float, Vector3>>();

    // One bolt per interval slot, timed and placed from hashes of the slot and the boat
    // (AnchorId above), so everyone aboard sees the same strike. Only in wet weather at sea.
    private static void Lightning(Player me, Ship ship, Vector3 pos)
    {
        if (!BoltOn || !AtSea())
            return;
        EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
        if (env == null || !env.m_isWet)
            return;
        int lvl = NjordWrath.Level;
        double now = Now();
        float interval = BoltInterval[lvl];
        // For example, interval 20 s and Now() = 2005 give slot 100.
        long slot = (long)System.Math.Floor(now / interval);
        if (slot == _boltSlot)
            return;
        long anchorId = AnchorId(ship, me);
        // The strike time falls in the first 80% of the slot. Slot 100 with a hash value of 0.5
        // strikes at 2000 + 8 = 2008 s.
        double at = (double)slot * interval + R01(Hash(slot, anchorId, 0, 301)) * interval * 0.8f;
        if (now < at)
            return;
        // The slot is claimed only once its time has come, so each slot strikes at most once per
        // machine.
        _boltSlot = slot;
        // claimed and late (the player was away): bolts aren't worth replaying — the next
        // one is already due
        if (now - at > 3)
            return;
        float angle = R01(Hash(slot, anchorId, 0, 302)) * Mathf.PI * 2f;
        // Distance ranges from the level's minimum up to 150 m from the boat.
        float dist = Mathf.Lerp(BoltMinDist[lvl], 150f, R01(Hash(slot, anchorId, 0, 303)));
        Vector3 target = ship != null ? ship.transform.position : pos;
        Vector3 sp = new Vector3(target.x + Mathf.Cos(angle) * dist, Water(),
            target.z + Mathf.Sin(angle) * dist);
        // a point near or over land: flip to the other side of the boat, and a still-dry
        // destination just has no strike
        if (!DeepOcean(sp.x, sp.z, 2f))
            sp = new Vector3(target.x - Mathf.Cos(angle) * dist, Water(),
                target.z - Mathf.Sin(angle) * dist);
        if (!DeepOcean(sp.x, sp.z, 2f))
            return;
        Strike(sp, me, lvl);
    }

    // the strike itself: a flash light, a jagged bolt, the game's flash effect and a splash,
    // thunder delayed by distance, a camera shake close by, and damage right beside it
    internal static void Strike(Vector3 p, Player me, int lvl)
    {
        UnityEngine.GameObject flash;
        if (!_thunderLooked)
        {
            // The flag is set before searching, so a failed search or a missing shader is not
            // retried every strike.
            _thunderLooked = true;       // one look per session is enough
            try
            {
                List<EnvSetup> envs = EnvMan.instance != null ? EnvMan.instance.m_environments : null;
                if (envs != null)
                    for (int i = 0; i < envs.Count && _flash == null; i++)
                    {
                        if (envs[i] == null || envs[i].m_envObject == null)
                            continue;
                        Thunder t = envs[i].m_envObject.GetComponentInChildren<Thunder>(true);
                        if (t != null)
                        {
                            _flash = t.m_flashEffect;
                            _thunder = t.m_thunderEffect;
                        }
                    }
            }
            catch { }
            Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (sh != null)
                _boltMat = new Material(sh);
        }
        flash = new GameObject("UQ_NjordBolt");
        flash.transform.position = p;
        Light light = flash.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.75f, 0.85f, 1f);
        light.range = 140f;
        light.intensity = 7f;
        light.shadows = LightShadows.None;
        // the bolt is a jagged line reaching down from the sky
        if (_boltMat != null)
        {
            LineRenderer lr = flash.AddComponent<LineRenderer>();
            lr.sharedMaterial = _boltMat;
            lr.useWorldSpace = true;
            int n = 14;
            lr.positionCount = n;
            lr.startWidth = 1.4f;
            lr.endWidth = 0.5f;
            Color c = new Color(0.85f, 0.92f, 1f, 1f);
            lr.startColor = c;
            lr.endColor = c;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Top offset and jags use local randomness, so the bolt's shape differs between
            // machines. Only its point and time are shared.
            Vector3 top = p + Vector3.up * 180f +
                new Vector3(UnityEngine.Random.Range(-20f, 20f), 0f, UnityEngine.Random.Range(-20f, 20f));
            for (int i = 0; i < n; i++)
            {
                float k = i / (float)(n - 1);
                Vector3 q = Vector3.Lerp(top, p, k);
                float jag = (1f - k) * 7f;
                lr.SetPosition(i, i == n - 1 ? p
                    : q + new Vector3(UnityEngine.Random.Range(-jag, jag), 0f,
                        UnityEngine.Random.Range(-jag, jag)));
            }
        }
        // The light and line are a 0.22 s flash.
        UnityEngine.Object.Destroy(flash, 0.22f);
        try
        {
            if (_flash != null)
                _flash.Create(p + Vector3.up * 40f, Quaternion.identity, null);
        }
        catch { }
        Visual(Splash(), p, Quaternion.identity, 6f);
        if (me != null)
        {
            // Thunder is delayed by dist / 340 s, capped at 4 s. For example, 680 m gives 2 s. At
            // most eight are queued.
            float dist = (me.transform.position - p).magnitude;
            // thunder arrives at the speed of sound, at most four seconds late
            if (_thunder != null && PendingThunder.Count < 8)
                PendingThunder.Add(new KeyValuePair<float, Vector3>(
                    Time.time + Mathf.Min(dist / 340f, 4f), p));
            try
            {
                if (GameCamera.instance != null && dist < 60f)
                    GameCamera.instance.AddShake(p, 60f, 3f, false);
            }
            catch { }
            float flat = new Vector2(me.transform.position.x - p.x, me.transform.position.z - p.z).magnitude;
            // Only levels 4 and 5 have bolt damage, and only within 9 m measured flat. Test bolts
            // pass level 1 and so never hurt.
            if (BoltDamage[lvl] > 0f && flat < 9f && !me.IsDead())
            {
                HitData hit = new HitData();
                hit.m_damage.m_lightning = BoltDamage[lvl];
                hit.m_point = me.GetCenterPoint();
                hit.m_dir = Vector3.down;
                me.Damage(hit);
            }
        }
    }

    // the game's own flash and thunder effects, found once on its thunder weather, plus the
    // bolt material and the whirlpool splash
    private static EffectList _flash, _thunder;
    private static Material _boltMat;
    private static EffectList _splash;
    private static bool _thunderLooked;
    /// <summary>
    /// Runs backwards because due entries are removed while iterating.
    /// </summary>
    private static void ThunderLater()
    {
        for (int i = PendingThunder.Count - 1; i >= 0; i--)
        {
            if (Time.time < PendingThunder[i].Key)
                continue;
            Vector3 p = PendingThunder[i].Value;
            PendingThunder.RemoveAt(i);
            try
            {
                if (_thunder != null)
                    _thunder.Create(p, Quaternion.identity, null);
            }
            catch { }
        }
    }

    // ---- the admin test hook ------------------------------------------------------------------

    // Admin tests, sent to everyone on the server: thick fog at any time of day (toggled),
    // a harmless lightning bolt, poisoned water or a whirlpool nearby for 3 minutes, the ghost
    // boat, or clearing it all.
    internal static bool ForceFog;

    internal static string Command(string what, Player me)
    {
        if (me == null)
            return "Only in game.";
        Ship ship = LocalShip(me);
        Vector3 p = me.transform.position;
        switch ((what ?? "").ToLowerInvariant())
        {
            case "fog":
            {
                ZPackage pkg = NjordNet.Test("fog");
                // The new state is sent, not applied here. Each machine, including this one,
                // applies it in ApplyTest.
                bool was = ForceFog;
                pkg.Write(!was);
                if (!NjordNet.Send(pkg))
                    return Unsent;
                // The reply is picked from ForceFog as read before sending: on the host the
                // broadcast has already flipped it by now.
                return was
                    ? "Njord test: fog back to normal for everyone."
                    : "Njord test: thick sea fog on for everyone (any time). Run it again to stop.";
            }
            case "bolt":
            {
                // Random angle, so test bolts fall 25 m away in any direction.
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                ZPackage pkg = NjordNet.Test("bolt");
                pkg.Write(p.x + Mathf.Cos(a) * 25f);
                pkg.Write(p.z + Mathf.Sin(a) * 25f);
                if (!NjordNet.Send(pkg))
                    return Unsent;
                return "Njord test: lightning 25 m away, seen by everyone (harmless).";
            }
            case "poison":
            case "whirl":
            {
                // try a few distances ahead, fanning out to both sides, for a spot that fits
                // wholly in open deep sea
                bool whirl = what.ToLowerInvariant() == "whirl";
                float r = whirl ? WhirlRadius : PoisonRadius;
                Vector3 fwd = ship != null ? ship.transform.forward : me.transform.forward;
                fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.01f)
                    fwd = Vector3.forward;
                fwd.Normalize();
                // Whirlpool tries are at 170, 220 and 280 m. Poison tries are at the player, then
                // 120 and 180 m.
                float[] dist = whirl
                    ? new[] { r + 40f, r + PoisonRadius, r + 150f }
                    : new[] { 0f, r + 30f, r + PoisonRadius };
                for (int d = 0; d < dist.Length; d++)
                    for (int i = 0; i < 12; i++)
                    {
                        // Turns of 0, −30, +30, −60, … +150, −180 degrees, alternating sides until
                        // all twelve 30° headings are covered.
                        Vector3 dir = Quaternion.Euler(0f, (i % 2 == 0 ? 1 : -1) * ((i + 1) / 2) * 30f, 0f) * fwd;
                        Vector3 c = p + dir * dist[d];
                        // a whirlpool is never placed right on top of the player
                        if (dist[d] > 0f && whirl && (c - p).magnitude < r + 30f)
                            continue;
                        if (OpenCircle(c.x, c.z, r))
                        {
                            ZPackage pkg = NjordNet.Test("zone");
                            pkg.Write(c.x);
                            pkg.Write(c.z);
                            pkg.Write(r);
                            pkg.Write(whirl);
                            if (!NjordNet.Send(pkg))
                                return Unsent;
                            return "Njord test: " + (whirl ? "a whirlpool" : "poisoned water")
                                + " " + Mathf.RoundToInt(dist[d]) + " m away for 3 minutes, for everyone.";
                        }
                    }
                return "Njord test: no open deep sea here for it (land, shallows or the Ashlands sea too close).";
            }
            case "ghost":
                return NjordGhost.Force(me, ship);
            case "clear":
            {
                if (!NjordNet.Send(NjordNet.Test("clear")))
                    return Unsent;
                return "Njord test: everything cleared for everyone.";
            }
            default:
                return "Use: ultimateqol_njord fog | bolt | poison | whirl | ghost | clear";
        }
    }

    // the receiving half, on every machine the test reaches; kinds this build doesn't know
    // fall through to nothing rather than an exception in the receive path
    internal static void ApplyTest(string kind, ZPackage pkg, Player me)
    {
        switch (kind)
        {
            case "fog":
                ForceFog = pkg.ReadBool();
                return;
            case "bolt":
            {
                // Reads must follow the order of the writes in Command.
                float x = pkg.ReadSingle();
                float z = pkg.ReadSingle();
                Strike(new Vector3(x, Water(), z), me, 1);
                return;
            }
            case "zone":
            {
                float x = pkg.ReadSingle();
                float z = pkg.ReadSingle();
                float r = pkg.ReadSingle();
                bool whirl = pkg.ReadBool();
                // Lifetime is 180 s of this machine's clock, counted from receipt.
                Temp.Add(new TempZone { Center = new Vector3(x, Water(), z), Radius = r,
                    Until = Time.time + 180f, Whirl = whirl });
                _nextZones = 0f;            // found from the next frame, not the next scan
                return;
            }
            case "ghost":
            {
                // The sender's height is not sent. Each machine puts the ghost at its own water
                // level, with x and z read in the sender's order.
                Vector3 pos = new Vector3(pkg.ReadSingle(), Water(), 0f);   // this machine's own water level
                pos.z = pkg.ReadSingle();
                Vector3 target = new Vector3(pkg.ReadSingle(), Water(), 0f);
                target.z = pkg.ReadSingle();
                long seed = pkg.ReadLong();
                long phase = pkg.ReadLong();
                // a ghost forced more than 600 m away is not this player's to show
                if (me == null || Vector3.SqrMagnitude(me.transform.position - pos) > 600f * 600f)
                    return;
                NjordGhost.ForceAt(me, pos, target, seed, phase);
                return;
            }
            case "clear":
                Temp.Clear();
                ForceFog = false;
                NjordGhost.Clear(false);
                _nextZones = 0f;
                return;
            default:
                return;
        }
    }
}
