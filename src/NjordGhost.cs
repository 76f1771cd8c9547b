/*
 * Runs an optional spectral longship that appears near the local player's boat and shoots at the
 * players aboard. Frame is the per-frame entry point. With no ship present, it makes one seeded
 * spawn decision per time slot and calls Build, which clones the VikingShip and draugr prefabs,
 * strips them down to visuals, tints them and seats the crew. With a ship present, it hands
 * control to Move, which orbits, rides the waves, rises or sinks and calls Volley. One client
 * leads and broadcasts position and flags, and the others follow through OnState. Arrow deaths go
 * through AddBan, which blocks spawns and makes a live ship cease. All state is static, and Clear
 * resets it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace UltimateQOL;

// A spectral longship that may surface near the local player's boat on deep water at night.
// It circles the boat, its archers loose arrows at the players aboard, and it sinks again later.
// One client leads and sends the ship's state to the others.
// A death to its arrows keeps it away from that stretch of sea for a while.
internal static class NjordGhost
{
    /// <summary>
    /// Name of the routed RPC that OnLocalDeath sends a death position under. OnBan reads the same
    /// two floats back.
    /// </summary>
    internal const string RpcBan = "Cynotix.UQ.NjordGhostBan";

    /// <summary>
    /// Length of one spawn window in NjordSea.Now() units. The start falls within the first 360 and
    /// lasts Life (210), so 360 + 210 = 570 keeps a ship inside its own window.
    /// </summary>
    private const float Slot = 600f;
    /// <summary>
    /// How long a ship lives after its start. Frame also refuses a spawn once this has passed.
    /// </summary>
    private const float Life = 210f;
    /// <summary>
    /// Orbit radius in metres around the anchor boat.
    /// </summary>
    private const float Hold = 95f;
    /// <summary>
    /// Serves three roles: the distance under which the ship dives, the minimum archery range, and
    /// the length of the course probe ahead.
    /// </summary>
    private const float SinkAt = 45f;
    /// <summary>
    /// Volleys fire only while the local player is between SinkAt and this many metres from the
    /// hull.
    /// </summary>
    private const float MaxRange = 170f;
    private const float ArrowSpeed = 75f;
    /// <summary>
    /// Radius in metres of a ban, both for blocking spawns and for making a live ship cease.
    /// </summary>
    private const float BanRange = 800f;
    /// <summary>
    /// Added to NjordSea.Now() to set when a ban expires.
    /// </summary>
    private const float BanTime = 1800f;

    /// <summary>
    /// Bit values packed into the state messages. The leader sends FlagGone on its own from Clear
    /// to remove the ship for followers.
    /// </summary>
    private const int FlagSinking = 1;
    private const int FlagRising = 2;
    private const int FlagCease = 4;
    private const int FlagGone = 8;

    /// <summary>
    /// Per-level tables indexed by NjordWrath.Level, so that level must stay within 0..5. Each
    /// entry 0 holds zeros.
    /// </summary>
    private static readonly int[] CrewCount = { 0, 2, 3, 4, 6, 8 };
    private static readonly float[] Chance = { 0f, 0.25f, 0.35f, 0.45f, 0.6f, 0.75f };
    private static readonly float[] VolleyEvery = { 0f, 14f, 11f, 9f, 7f, 5f };
    private static readonly int[] ArrowsPerVolley = { 0, 1, 2, 2, 3, 4 };
    private static readonly float[] Pierce = { 0f, 18f, 24f, 30f, 38f, 48f };
    private static readonly float[] Fire = { 0f, 6f, 9f, 12f, 16f, 20f };
    private static readonly float[] Spread = { 0f, 1.2f, 0.9f, 0.7f, 0.5f, 0.35f };
    private static readonly float[] BoatDamage = { 0f, 2f, 3f, 4f, 5f, 6f };
    /// <summary>
    /// Ring radii that FindSpot tries in this order, not in sorted order, with 16 bearings each.
    /// </summary>
    private static readonly float[] SpawnDistances = { 95f, 130f, 70f, 165f };

    /// <summary>
    /// Archer transforms parented to the hull. They are used for aiming, facing, shot origins, and
    /// for excluding crew from keel and report measurements.
    /// </summary>
    private static readonly List<Transform> Crew = new();
    /// <summary>
    /// Animator components found by type name in Archer. Every one is triggered on each volley.
    /// </summary>
    private static readonly List<Behaviour> Anims = new();
    /// <summary>
    /// Material instances collected by Tint. Clear destroys them because they belong to this code.
    /// </summary>
    private static readonly List<Material> Mats = new();
    /// <summary>
    /// At most six non-particle renderers of the ship, used by Visible.
    /// </summary>
    private static readonly List<Renderer> Seen = new();
    /// <summary>
    /// Projectiles fired by Volley. OnArrowHit changes only arrows in this set, and Frame drops
    /// destroyed entries every 5 seconds.
    /// </summary>
    private static readonly HashSet<Projectile> Arrows = new();
    /// <summary>
    /// Bans and BanEnds are parallel lists with the same index, always added and removed together.
    /// </summary>
    private static readonly List<Vector3> Bans = new();
    private static readonly List<double> BanEnds = new();
    /// <summary>
    /// Cache of RequireComponent attributes per script type, so Needed reflects over each type
    /// once.
    /// </summary>
    private static readonly Dictionary<Type, RequireComponent[]> Requires = new();
    /// <summary>
    /// Trigger name per animator, with null stored when none was found, so the parameter scan runs
    /// once per animator.
    /// </summary>
    private static readonly Dictionary<Behaviour, string> ShootName = new();

    // The animation module is not referenced, so the animator is reached by reflection.
    private static readonly Type AnimatorT = Type.GetType("UnityEngine.Animator, UnityEngine.AnimationModule");
    /// <summary>
    /// Each reflected member is null when the Animator type cannot be loaded. Strip and Shoot check
    /// for null before use.
    /// </summary>
    private static readonly PropertyInfo RootMotion = AnimatorT != null ? AnimatorT.GetProperty("applyRootMotion") : null;
    private static readonly PropertyInfo Params = AnimatorT != null ? AnimatorT.GetProperty("parameters") : null;
    private static readonly MethodInfo SetTrig = AnimatorT != null ? AnimatorT.GetMethod("SetTrigger", new[] { typeof(string) }) : null;

    /// <summary>
    /// Inactive parent kept across scene loads. Clones instantiated under it stay inactive, so
    /// Strip can remove their scripts before those scripts start running.
    /// </summary>
    private static GameObject _holder;
    /// <summary>
    /// The live ship. Non-null means Active and makes Frame call Move.
    /// </summary>
    private static GameObject _root;
    private static GameObject _glowGo;
    private static Material _glowMat;
    /// <summary>
    /// Sinking deadline in NjordSea.Now() units.
    /// </summary>
    private static double _until;
    private static bool _sinking;
    private static bool _cease;
    private static bool _rising;
    /// <summary>
    /// Result of the last course probe. While true, Move widens the orbit from 95 m to 125 m.
    /// </summary>
    private static bool _blocked;
    /// <summary>
    /// Set once the rising ship shows its centre message. It also gates MapMark.
    /// </summary>
    private static bool _announced;
    /// <summary>
    /// Horizontal velocity in metres per second, integrated by Move.
    /// </summary>
    private static Vector3 _gVel;
    /// <summary>
    /// Orbit direction sign, +1 or -1. Flips are limited to one every 8 seconds through
    /// _orbitFlipAt.
    /// </summary>
    private static float _orbit = 1f;
    private static float _orbitFlipAt;
    private static float _nextLand;
    private static float _yaw;
    private static float _pitch;
    private static float _roll;
    /// <summary>
    /// Metres below the floating height. Starts at 12, rises to 0, and the ship is removed past 25.
    /// </summary>
    private static float _sinkDepth;
    private static float _nextVolley;
    private static float _ceaseAt;
    /// <summary>
    /// Offset from the water surface to the model root. Move places the root at surface -
    /// _waterOffset - _sinkDepth.
    /// </summary>
    private static float _waterOffset;
    private static float _nextPurge;
    private static float _noShipSince = -1f;
    private static float _lastHit = -100f;
    /// <summary>
    /// Smoothed height of a real VikingShip's root above the water. NaN until Calibrate takes its
    /// first sample.
    /// </summary>
    private static float _calib = float.NaN;
    /// <summary>
    /// Layer mask for Blocked, built on first use. -1 means not built yet.
    /// </summary>
    private static int _blockMask = -1;
    /// <summary>
    /// Last slot for which a spawn decision was final, so each slot spawns at most once per client.
    /// </summary>
    private static long _doneSlot = long.MinValue;
    private static GameObject _arrowPrefab;
    /// <summary>
    /// The arrow lookup runs only once, and a null result is cached too.
    /// </summary>
    private static bool _arrowLooked;
    /// <summary>
    /// A test ship, which ignores the night, no-boat and close-range sinking rules.
    /// </summary>
    private static bool _forced;
    private static bool _leader;
    /// <summary>
    /// Identifies which ship incoming states belong to. Frame ids are odd and Force ids are even,
    /// and 0 means none.
    /// </summary>
    private static long _netId;
    private static Vector3 _netPos;
    private static Vector3 _netVel;
    private static float _netYaw;
    private static float _netSink;
    /// <summary>
    /// Time of the last accepted state message. -100 makes a new ship start out not following.
    /// </summary>
    private static float _netTime = -100f;
    private static float _nextSend;
    private static int _netFlags;
    private static float _leadCheck;
    /// <summary>
    /// A client may take over as lowest id nearby only 3 seconds after building.
    /// </summary>
    private static float _builtAt;

    /// <summary>
    /// Requires the config entry to exist and be on, and NjordWrath.On to be true.
    /// </summary>
    private static bool Enabled => Cfg.NjordGhost != null && Cfg.NjordGhost.Value && NjordWrath.On;

    internal static bool HasArrows => Arrows.Count > 0;

    internal static bool Active => _root != null;

    /// <summary>
    /// Uses the same 10-second window that OnLocalDeath checks before banning.
    /// </summary>
    internal static bool RecentHit => Time.time - _lastHit <= 10f;

    /// <summary>
    /// Per-frame driver. It handles cleanup and calibration, runs Move while a ship exists, and
    /// otherwise tries to spawn. Every spawn input comes from the slot and anchor hashes, not
    /// Random, so each salt (401 to 404) gives a separate roll, start offset, angle and id.
    /// </summary>
    internal static void Frame(Player me, Ship ship)
    {
        if (Arrows.Count > 0 && Time.time >= _nextPurge)
        {
            _nextPurge = Time.time + 5f;
            Arrows.RemoveWhere(arrow => arrow == null);
        }
        // Samples the real boat's float height on one frame in sixteen, when the low four bits of
        // frameCount are zero.
        if (ship != null && (Time.frameCount & 15) == 0)
            Calibrate(ship);

        // The root can read as null after Unity destroys it elsewhere while crew and materials
        // remain. This releases them without sending FlagGone.
        if (_root == null && (Mats.Count > 0 || Crew.Count > 0 || _glowMat != null))
            Clear(false);

        if (_root != null)
        {
            // Clear() without arguments also tells followers the ship is gone when this client
            // leads.
            if (me == null || !Enabled && !_forced)
            {
                Clear();
                return;
            }
            Move(me, ship);
            return;
        }

        if (me == null || ship == null || !Enabled || me.IsDead() || !EnvMan.IsNight())
            return;

        int level = NjordWrath.Level;
        double now = NjordSea.Now();
        // Example: now 1325 gives slot floor(1325 / 600) = 2.
        long slot = (long)Math.Floor(now / Slot);
        if (slot == _doneSlot)
            return;

        long anchor = NjordSea.AnchorId(ship, me);
        // A failed chance roll is final for the slot, so it is not rerolled each frame.
        if (NjordSea.R01(NjordSea.Hash(slot, anchor, 0L, 401)) >= Chance[level])
        {
            _doneSlot = slot;
            return;
        }

        // Example: slot 2 with a hash of 0.5 gives start 1200 + 180 = 1380, so the spawn window
        // closes at 1590.
        double start = slot * (double)Slot + NjordSea.R01(NjordSea.Hash(slot, anchor, 0L, 402)) * 360f;
        // Too early returns without marking the slot, so the same check repeats on later frames.
        if (now < start)
            return;
        if (now > start + Life)
        {
            _doneSlot = slot;
            return;
        }

        Vector3 shipPos = ship.transform.position;
        // A ban or shallow water leaves the slot open, so the ship can still appear if the boat
        // moves on within the window.
        if (Banned(shipPos, now) || !NjordSea.DeepOcean(shipPos.x, shipPos.z, 10f))
            return;

        float angle = NjordSea.R01(NjordSea.Hash(slot, anchor, 0L, 403)) * 360f;
        if (!FindSpot(shipPos, angle, out Vector3 spot))
            return;

        // Marked before Build, so a failed build is not retried in this slot.
        _doneSlot = slot;
        if (Build(me, ship, shipPos, spot, start + Life))
        {
            // OR-ing with 1 keeps the id odd and nonzero, distinct from Force ids and from the
            // cleared value 0.
            _netId = NjordSea.Hash(slot, anchor, 0L, 404) | 1L;
            _leader = ShipOwner(ship);
        }
    }

    /// <summary>
    /// True when no other player within 60 m (3600 is 60 squared) has a smaller player id. For
    /// example, ids 5 and 9 standing 40 m apart give only id 5 true.
    /// </summary>
    private static bool LowestAround(Player me)
    {
        long myId = me.GetPlayerID();
        List<Player> players = Player.GetAllPlayers();
        Vector3 here = me.transform.position;
        foreach (Player other in players)
        {
            if (other == null || other == me)
                continue;
            if ((other.transform.position - here).sqrMagnitude <= 3600f && other.GetPlayerID() < myId)
                return false;
        }
        return true;
    }

    private static bool ShipOwner(Ship ship)
    {
        // Leadership follows ownership of the boat's network view, which needs a valid view.
        ZNetView view = ship != null ? ship.GetComponent<ZNetView>() : null;
        return view != null && view.IsValid() && view.IsOwner();
    }

    /// <summary>
    /// Applies a leader's broadcast. A state for another id or with no ship is dropped. A client
    /// that believes it leads yields only to a sender with a lower player id and ignores higher
    /// ids. FlagGone removes the ship without echoing.
    /// </summary>
    internal static void OnState(long id, long leaderPlayer, Vector3 pos, float yaw, float sink, int flags)
    {
        if (_root == null || id != _netId)
            return;

        if (_leader)
        {
            Player local = Player.m_localPlayer;
            if (local == null || leaderPlayer >= local.GetPlayerID())
                return;
            _leader = false;
        }

        if ((flags & FlagGone) != 0)
        {
            Clear(false);
            return;
        }

        float now = Time.time;
        // Estimates velocity only from two messages less than 2 seconds apart. For example, 4 m
        // moved in 0.4 s gives 10 m/s. Otherwise it assumes zero.
        _netVel = now - _netTime < 2f && now > _netTime ? (pos - _netPos) / (now - _netTime) : Vector3.zero;
        _netPos = pos;
        _netYaw = yaw;
        _netSink = sink;
        _netFlags = flags;
        _netTime = now;
    }

    /// <summary>
    /// Test command. It picks a random open spot around the boat, or around the player when not
    /// aboard, asks the server to spawn the ship for everyone, and returns the chat reply.
    /// </summary>
    internal static string Force(Player me, Ship ship)
    {
        Vector3 from = ship != null ? ship.transform.position : me.transform.position;
        if (!FindSpot(from, Random.Range(0f, 360f), out Vector3 at))
            return "Njord test: no open sea around you for the ghost ship (land, shallows or the Ashlands sea too close).";

        Vector3 offset = at - from;
        offset.y = 0f;
        // Shifting left 20 bits and OR-ing with 2 keeps the id even, so it never equals a Frame
        // id.
        long id = (long)Random.Range(1, int.MaxValue) << 20 | 2L;

        ZPackage package = NjordNet.Test("ghost");
        package.Write(at.x);
        package.Write(at.z);
        package.Write(from.x);
        package.Write(from.z);
        package.Write(id);
        package.Write(me.GetPlayerID());
        if (!NjordNet.Send(package))
            return "Njord test: could not reach the server.";

        string[] compass = { "north", "north-east", "east", "south-east", "south", "south-west", "west", "north-west" };
        // Atan2(x, z) measures the bearing clockwise from +z, taken as north. Example: an offset
        // of (100, 0, 0) gives 90 / 45 = 2, east. 350 degrees gives 7.78, which rounds to 8, and 8
        // % 8 = 0, north.
        int sector = Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg, 360f) / 45f) % 8;
        return "Njord test: a ghost ship rises " + Mathf.RoundToInt(offset.magnitude) + " m to the " + compass[sector] + " for everyone (green mark on the map). It shoots!";
    }

    /// <summary>
    /// Builds the ship announced by a test broadcast. The from position is used as the boat
    /// position for Build's heading even if this client's boat is elsewhere. Any exception is
    /// logged and the partial build is cleared.
    /// </summary>
    internal static void ForceAt(Player me, Vector3 at, Vector3 from, long id, long leaderPlayer)
    {
        if (me == null)
            return;

        Clear(false);
        Ship ship = NjordSea.LocalShip(me);
        try
        {
            if (!Build(me, ship, from, at, NjordSea.Now() + Life))
                return;
        }
        catch (Exception e)
        {
            Clear(false);
            Plugin.Log("Njord test: the ghost ship could not be made: " + e.Message);
            return;
        }

        _forced = true;
        _netId = id;
        _leader = me.GetPlayerID() == leaderPlayer;
        if (_leader)
            Plugin.Log("Njord test:\n" + Report());
    }

    /// <summary>
    /// Builds a diagnostic text listing the ship's largest renderers with their heights relative to
    /// the water. The list holds at most 14 rows, and no more than 3 of those come from crew.
    /// </summary>
    private static string Report()
    {
        if (_root == null)
            return "";

        float water = NjordSea.Water();
        Renderer[] all = _root.GetComponentsInChildren<Renderer>(true);
        var biggestFirst = new List<Renderer>(all);
        // Sorts by the squared size of the bounds, largest first.
        biggestFirst.Sort((x, y) => y.bounds.size.sqrMagnitude.CompareTo(x.bounds.size.sqrMagnitude));

        var text = new StringBuilder();
        text.Append("Ghost: ").Append(all.Length).Append(" pictures, root ")
            .Append((_root.transform.position.y - water).ToString("0.0")).Append(" m from the water (+")
            .Append(_sinkDepth.ToString("0")).Append(" m still rising), crew ").Append(Crew.Count).Append('.');

        int rows = 0;
        int crewRows = 0;
        for (int i = 0; i < biggestFirst.Count && rows < 14; i++)
        {
            Renderer renderer = biggestFirst[i];
            if (renderer == null || renderer is ParticleSystemRenderer)
                continue;

            bool onCrew = false;
            for (int c = 0; c < Crew.Count && !onCrew; c++)
                onCrew = Crew[c] != null && renderer.transform.IsChildOf(Crew[c]);
            if (onCrew && crewRows >= 3)
                continue;
            if (onCrew)
                crewRows++;
            rows++;

            Bounds bounds = renderer.bounds;
            text.Append(onCrew ? "\n  (crew)" : "")
                .Append("\n  ").Append(renderer.name)
                .Append(" [").Append(renderer.GetType().Name)
                .Append(renderer.gameObject.activeInHierarchy ? "" : ", hidden")
                .Append(renderer.enabled ? "" : ", off")
                .Append("] ").Append((bounds.min.y - water).ToString("0.0"))
                .Append(" .. ").Append((bounds.max.y - water).ToString("0.0"))
                .Append(" m, size ").Append(bounds.size.x.ToString("0"))
                .Append('x').Append(bounds.size.z.ToString("0"));
        }
        return text.ToString();
    }

    /// <summary>
    /// Offers the map marker only after the ship has announced itself, so a ship still deep under
    /// water stays off the map.
    /// </summary>
    internal static bool MapMark(out Vector3 pos, out float yaw)
    {
        pos = Vector3.zero;
        yaw = 0f;
        if (_root == null || !_announced)
            return false;
        pos = _root.transform.position;
        yaw = _root.transform.eulerAngles.y;
        return true;
    }

    internal static void Clear()
    {
        Clear(true);
    }

    /// <summary>
    /// Removes the ship and all per-ship state. It resets the network fields but keeps bans,
    /// _doneSlot and the calibration. Object.Destroy takes effect at the end of the frame, so the
    /// lists are cleared here rather than relying on null checks.
    /// </summary>
    internal static void Clear(bool announce)
    {
        if (announce && _root != null && _leader && Player.m_localPlayer != null)
            NjordNet.Ghost(_netId, Player.m_localPlayer.GetPlayerID(), Vector3.zero, 0f, 0f, FlagGone);

        // Destroys the glow's mesh and material, which are not part of any prefab.
        if (_glowGo != null)
        {
            MeshFilter filter = _glowGo.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null)
                Object.Destroy(filter.sharedMesh);
        }
        if (_glowMat != null)
            Object.Destroy(_glowMat);
        _glowGo = null;
        _glowMat = null;

        if (_root != null)
            Object.Destroy(_root);
        _root = null;

        // Removes any clones still under the hidden holder, such as archers that were never
        // seated.
        if (_holder != null)
            for (int i = _holder.transform.childCount - 1; i >= 0; i--)
                Object.Destroy(_holder.transform.GetChild(i).gameObject);

        ShootName.Clear();
        foreach (Material material in Mats)
            if (material != null)
                Object.Destroy(material);
        Mats.Clear();
        Crew.Clear();
        Anims.Clear();
        Seen.Clear();

        _forced = false;
        _leader = false;
        _netId = 0L;
        _netTime = -100f;
    }

    /// <summary>
    /// Tries 4 rings × 16 bearings = 64 candidates, starting at the given angle and stepping 22.5
    /// degrees. A spot must be deep at its centre, deep at 8 points 25 m out, and free of colliders
    /// within 22 m. When nothing fits, at is left at the last candidate, and callers use it only on
    /// true.
    /// </summary>
    private static bool FindSpot(Vector3 center, float angle, out Vector3 at)
    {
        at = Vector3.zero;
        bool found = false;
        for (int ring = 0; ring < SpawnDistances.Length && !found; ring++)
        {
            for (int step = 0; step < 16 && !found; step++)
            {
                float radians = (angle + step * 22.5f) * Mathf.Deg2Rad;
                at = new Vector3(center.x + Mathf.Cos(radians) * SpawnDistances[ring], NjordSea.Water(), center.z + Mathf.Sin(radians) * SpawnDistances[ring]);
                found = NjordSea.DeepOcean(at.x, at.z, 6f) && Open(at, 25f) && !Blocked(at, 22f);
            }
        }
        return found;
    }

    /// <summary>
    /// Clones and prepares the ship at the given point facing across the line to the boat. It
    /// returns false only when the VikingShip prefab is missing, and exceptions reach the caller.
    /// It overwrites _root without destroying a previous one, so callers clear first.
    /// </summary>
    private static bool Build(Player me, Ship ship, Vector3 from, Vector3 at, double until)
    {
        ZNetScene scene = ZNetScene.instance;
        GameObject shipPrefab = scene != null ? scene.GetPrefab("VikingShip") : null;
        if (shipPrefab == null)
            return false;

        at.y = NjordSea.Water();
        GameObject model = Model(shipPrefab);
        // Ropes must run before the model moves, because it converts the rope points relative to
        // the root's current pose.
        Ropes(model);
        _waterOffset = -RootHeight(model, model.GetComponent<Ship>(), ship);

        // Shows only the intact state of each damageable part, so the ghost never looks worn,
        // broken or wet.
        foreach (WearNTear wear in model.GetComponentsInChildren<WearNTear>(true))
        {
            if (wear.m_worn != null && wear.m_worn != wear.m_new)
                wear.m_worn.SetActive(false);
            if (wear.m_broken != null && wear.m_broken != wear.m_new)
                wear.m_broken.SetActive(false);
            if (wear.m_wet != null)
                wear.m_wet.SetActive(false);
            if (wear.m_new != null)
                wear.m_new.SetActive(true);
        }

        // Seat and helm positions are read before Strip, which can destroy the Chair and
        // ShipControlls scripts.
        var seats = new List<Vector3>();
        foreach (Chair chair in model.GetComponentsInChildren<Chair>(true))
            seats.Add(model.transform.InverseTransformPoint(chair.transform.position));
        foreach (ShipControlls helm in model.GetComponentsInChildren<ShipControlls>(true))
            seats.Add(model.transform.InverseTransformPoint(helm.transform.position));

        Strip(model);

        int level = NjordWrath.Level;
        GameObject archerPrefab = scene.GetPrefab("Draugr_Ranged") ?? scene.GetPrefab("Draugr");
        int crewCount = archerPrefab != null ? CrewCount[level] : 0;
        for (int i = 0; i < crewCount; i++)
        {
            // Extra archers beyond the seats stand in a fore-and-aft row. Example: with 4 crew and
            // 1 seat, archer 1 stands at z = -6 + 12 × 1.5 / 4 = -1.5.
            Vector3 seat = i < seats.Count
                ? seats[i]
                : new Vector3(0f, seats.Count > 0 ? seats[0].y : 1.5f, -6f + 12f * (i + 0.5f) / crewCount);
            Transform archer = Archer(archerPrefab);
            if (archer == null)
                break;
            archer.SetParent(model.transform, false);
            archer.localPosition = seat + Vector3.down * 0.4f;
            archer.localRotation = Quaternion.identity;
            Crew.Add(archer);
        }

        // Tint runs after the crew are parented, so archers and bows are tinted with the hull.
        Tint(model);

        var glow = new GameObject("UQ_GhostGlow");
        glow.transform.SetParent(model.transform, false);
        glow.transform.localPosition = new Vector3(0f, 6f, 0f);
        Light light = glow.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.35f, 1f, 0.6f);
        light.range = 60f;
        light.intensity = 3.5f;
        light.shadows = LightShadows.None;
        _glowGo = NjordVisuals.Glow(model.transform, new Vector3(0f, 7f, 0f), 38f, out _glowMat);

        // Only the first six renderers are sampled, to keep Visible cheap.
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < renderers.Length && Seen.Count < 6; i++)
            if (!(renderers[i] is ParticleSystemRenderer))
                Seen.Add(renderers[i]);

        // Detaching places the model at world coordinates before the keel is measured against real
        // bounds.
        model.transform.SetParent(null, false);
        model.transform.position = at + Vector3.down * _waterOffset;

        // Settle the keel just under the surface, judged by the hull mesh if there is one.
        float lowest = float.MaxValue;
        float hullLowest = float.MaxValue;
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(false))
        {
            // Skips this code's own UQ_ objects, shadow, water-mask and rope meshes, and disabled
            // or inactive renderers.
            if (renderer == null || !renderer.enabled || !(renderer is MeshRenderer) || renderer.name.StartsWith("UQ_", StringComparison.Ordinal))
                continue;
            string name = renderer.name.ToLowerInvariant();
            if (name.Contains("shadow") || name.Contains("watermask") || name.Contains("rope"))
                continue;

            bool onCrew = false;
            for (int c = 0; c < Crew.Count && !onCrew; c++)
                onCrew = Crew[c] != null && renderer.transform.IsChildOf(Crew[c]);
            if (onCrew)
                continue;

            lowest = Mathf.Min(lowest, renderer.bounds.min.y);
            if (name == "hull")
                hullLowest = Mathf.Min(hullLowest, renderer.bounds.min.y);
        }
        // A renderer named exactly hull takes priority over the lowest point of all meshes.
        if (hullLowest < float.MaxValue)
            lowest = hullLowest;
        if (lowest < float.MaxValue)
        {
            // Example: the root 2 m above the lowest point gives keel 2 and an offset of -1.1,
            // which places that point 0.9 m below the water. Readings outside -5..8 keep
            // RootHeight's offset.
            float keel = model.transform.position.y - lowest;
            if (keel > -5f && keel < 8f)
                _waterOffset = 0.9f - keel;
            model.transform.position = new Vector3(at.x, at.y - _waterOffset, at.z);
        }

        var toShip = new Vector3(from.x - at.x, 0f, from.z - at.z);
        // Cross(up, toShip) points sideways to the boat, so the ship starts along its orbit rather
        // than heading straight at it.
        Vector3 heading = toShip.sqrMagnitude > 0.01f ? Vector3.Cross(Vector3.up, toShip.normalized) : Vector3.forward;
        model.transform.rotation = Quaternion.LookRotation(heading);

        _root = model;
        _until = until;
        _sinking = false;
        _cease = false;
        _sinkDepth = 12f;
        _rising = true;
        _noShipSince = -1f;
        _nextVolley = Time.time + 8f;
        _gVel = Vector3.zero;
        _builtAt = Time.time;
        _netTime = -100f;
        // Picks the orbit direction from the parity of a truncated position sum. Example: x 10, z
        // 0 gives 70, which is even, so +1.
        _orbit = ((long)(at.x * 7f + at.z * 13f) & 1L) == 0L ? 1f : -1f;
        _roll = _pitch = 0f;
        _announced = false;
        return true;
    }

    /// <summary>
    /// Smooths the real boat's root height above the water into _calib. Only instances named like
    /// vanilla VikingShip clones count, and readings outside -4..2 m are discarded.
    /// </summary>
    private static void Calibrate(Ship ship)
    {
        if (!ship.gameObject.name.StartsWith("VikingShip(", StringComparison.Ordinal))
            return;

        Vector3 pos = ship.transform.position;
        float level = Floating.GetLiquidLevel(pos, 1f, LiquidType.Water);
        // A level below -1000 is treated as no water found.
        if (level < -1000f)
            return;

        float height = pos.y - level;
        if (height < -4f || height > 2f)
            return;

        // The first sample is taken as is, and later ones move the average 5% per sample.
        _calib = float.IsNaN(_calib) ? height : Mathf.Lerp(_calib, height, 0.05f);
    }

    /// <summary>
    /// Returns the root height above the water for the ghost, clamped to -3..1 m. The calibrated
    /// value comes first. Next is the real boat's measured height corrected by the difference
    /// between the two float-collider centres. -0.8 is the last resort.
    /// </summary>
    private static float RootHeight(GameObject model, Ship ghost, Ship real)
    {
        if (!float.IsNaN(_calib))
            return Mathf.Clamp(_calib, -3f, 1f);

        try
        {
            if (ghost != null && real != null && ghost.m_floatCollider != null && real.m_floatCollider != null)
            {
                Vector3 pos = real.transform.position;
                float level = Floating.GetLiquidLevel(pos, 1f, LiquidType.Water);
                if (level > -1000f)
                    return Mathf.Clamp(pos.y - level + BoxCenter(real.transform, real.m_floatCollider) - BoxCenter(model.transform, ghost.m_floatCollider), -3f, 1f);
            }
        }
        catch
        {
        }
        return -0.8f;
    }

    /// <summary>
    /// Height of the box's centre in the root's local space.
    /// </summary>
    private static float BoxCenter(Transform root, BoxCollider box)
    {
        return root.InverseTransformPoint(box.transform.TransformPoint(box.center)).y;
    }

    /// <summary>
    /// Switches world-space rope lines to local space. Each stored point is treated as relative to
    /// the model root and re-expressed in the line's own space, so ropes move with the hull.
    /// </summary>
    private static void Ropes(GameObject model)
    {
        foreach (LineRenderer line in model.GetComponentsInChildren<LineRenderer>(true))
        {
            if (line == null || !line.useWorldSpace || line.positionCount == 0)
                continue;
            var points = new Vector3[line.positionCount];
            line.GetPositions(points);
            for (int i = 0; i < points.Length; i++)
                points[i] = line.transform.InverseTransformPoint(model.transform.TransformPoint(points[i]));
            line.useWorldSpace = false;
            line.SetPositions(points);
        }
    }

    /// <summary>
    /// True when any collider on the listed layers overlaps a box r metres wide each way, reaching
    /// from 1 m below to 13 m above the water. A physics exception counts as not blocked.
    /// </summary>
    private static bool Blocked(Vector3 p, float r)
    {
        if (_blockMask < 0)
            _blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");

        float water = NjordSea.Water();
        try
        {
            return Physics.CheckBox(new Vector3(p.x, water + 6f, p.z), new Vector3(r, 7f, r), Quaternion.identity, _blockMask, QueryTriggerInteraction.Ignore);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True only when all 8 points at 45-degree steps around p are deep ocean.
    /// </summary>
    private static bool Open(Vector3 p, float range)
    {
        for (int i = 0; i < 8; i++)
        {
            float radians = i * Mathf.PI / 4f;
            if (!NjordSea.DeepOcean(p.x + Mathf.Cos(radians) * range, p.z + Mathf.Sin(radians) * range, 4f))
                return false;
        }
        return true;
    }

    private static GameObject Holder()
    {
        if (_holder == null)
        {
            _holder = new GameObject("UQ_NjordHolder");
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);
        }
        return _holder;
    }

    /// <summary>
    /// Instantiates under the inactive holder, so the clone does not start running.
    /// </summary>
    private static GameObject Model(GameObject prefab)
    {
        GameObject model = Object.Instantiate(prefab, Holder().transform, false);
        model.name = "UQ_GhostShip";
        return model;
    }

    /// <summary>
    /// Makes one archer clone and puts a bow model in its left hand, or its right hand if there is
    /// no left. The bow comes from its default items, then its random weapons, then ObjectDB's Bow.
    /// Only the bow's attach child is copied, then stripped and shrunk to at most 1.8 m.
    /// </summary>
    private static Transform Archer(GameObject prefab)
    {
        GameObject body = Object.Instantiate(prefab, Holder().transform, false);
        body.name = "UQ_GhostArcher";

        VisEquipment gear = body.GetComponent<VisEquipment>();
        Transform hand = gear != null ? gear.m_leftHand : null;
        if (hand == null && gear != null)
            hand = gear.m_rightHand;

        GameObject bow = null;
        Humanoid humanoid = body.GetComponent<Humanoid>();
        if (humanoid != null)
        {
            bow = FindBow(humanoid.m_defaultItems);
            if (bow == null)
                bow = FindBow(humanoid.m_randomWeapon);
        }
        if (bow == null && ObjectDB.instance != null)
            bow = ObjectDB.instance.GetItemPrefab("Bow");

        Strip(body);

        Transform attach = bow != null ? bow.transform.Find("attach") : null;
        if (hand != null && attach != null)
        {
            GameObject held = Object.Instantiate(attach.gameObject, Holder().transform, false);
            Strip(held);
            held.transform.SetParent(hand, true);
            held.transform.localPosition = Vector3.zero;
            held.transform.localRotation = Quaternion.identity;
            KeepSize(held.transform, 1.8f);
        }

        foreach (Behaviour behaviour in body.GetComponentsInChildren<Behaviour>(true))
            if (behaviour != null && behaviour.GetType().Name == "Animator")
                Anims.Add(behaviour);

        return body.transform;
    }

    /// <summary>
    /// Scales down so the largest mesh dimension is no more than the given metres. Smaller objects
    /// are left alone. Example: a 3.6 m bow with a 1.8 m limit gets half its scale.
    /// </summary>
    private static void KeepSize(Transform t, float meters)
    {
        float largest = 0f;
        foreach (MeshFilter filter in t.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter == null || filter.sharedMesh == null)
                continue;
            Vector3 size = Vector3.Scale(filter.sharedMesh.bounds.size, filter.transform.lossyScale);
            largest = Mathf.Max(largest, Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
        }
        foreach (SkinnedMeshRenderer skin in t.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (skin == null || skin.sharedMesh == null)
                continue;
            Vector3 size = Vector3.Scale(skin.sharedMesh.bounds.size, skin.transform.lossyScale);
            largest = Mathf.Max(largest, Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z));
        }
        if (largest > meters)
            t.localScale *= meters / largest;
    }

    /// <summary>
    /// Returns the first item whose shared data marks it as a bow, or null.
    /// </summary>
    private static GameObject FindBow(GameObject[] items)
    {
        if (items == null)
            return null;
        foreach (GameObject item in items)
        {
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
                return item;
        }
        return null;
    }

    // Leaves only looks: scripts go (those others still require are kept), physics, lights, particles and sound are off.
    private static void Strip(GameObject go)
    {
        var left = new List<MonoBehaviour>(go.GetComponentsInChildren<MonoBehaviour>(true));
        // Several passes, because a script kept for another's RequireComponent may become
        // removable once that script is gone. The loop stops after 8 passes or when nothing is
        // left.
        for (int pass = 0; pass < 8 && left.Count > 0; pass++)
        {
            for (int i = left.Count - 1; i >= 0; i--)
            {
                MonoBehaviour script = left[i];
                if (script == null)
                {
                    left.RemoveAt(i);
                }
                else if (!Needed(script, left))
                {
                    // The script is destroyed immediately so later checks in the same pass run
                    // against the components that are actually left.
                    Object.DestroyImmediate(script);
                    left.RemoveAt(i);
                }
            }
        }

        foreach (Collider collider in go.GetComponentsInChildren<Collider>(true))
            collider.enabled = false;

        foreach (Rigidbody body in go.GetComponentsInChildren<Rigidbody>(true))
        {
            body.isKinematic = true;
            body.useGravity = false;
            body.detectCollisions = false;
        }

        foreach (Light light in go.GetComponentsInChildren<Light>(true))
            light.enabled = false;

        foreach (ParticleSystem particles in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.enabled = false;
            ParticleSystem.MainModule main = particles.main;
            main.playOnAwake = false;
        }

        foreach (Behaviour behaviour in go.GetComponentsInChildren<Behaviour>(true))
        {
            if (behaviour == null)
                continue;
            string typeName = behaviour.GetType().Name;
            if (typeName == "AudioSource")
            {
                behaviour.enabled = false;
            }
            else if (typeName == "Animator")
            {
                try
                {
                    if (RootMotion != null)
                        RootMotion.SetValue(behaviour, false, null);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// True when another remaining script on the same GameObject declares RequireComponent for this
    /// script's type or a base of it. Scripts already removed from the list no longer count.
    /// </summary>
    private static bool Needed(MonoBehaviour script, List<MonoBehaviour> left)
    {
        Type type = script.GetType();
        foreach (MonoBehaviour other in left)
        {
            if (other == null || other == script || other.gameObject != script.gameObject)
                continue;

            Type otherType = other.GetType();
            if (!Requires.TryGetValue(otherType, out RequireComponent[] required))
            {
                object[] attributes = otherType.GetCustomAttributes(typeof(RequireComponent), true);
                required = new RequireComponent[attributes.Length];
                for (int i = 0; i < attributes.Length; i++)
                    required[i] = (RequireComponent)attributes[i];
                Requires[otherType] = required;
            }

            foreach (RequireComponent need in required)
            {
                if (need.m_Type0 != null && need.m_Type0.IsAssignableFrom(type)
                    || need.m_Type1 != null && need.m_Type1.IsAssignableFrom(type)
                    || need.m_Type2 != null && need.m_Type2.IsAssignableFrom(type))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Shifts each material towards a grey-green scaled by its own brightness and adds a green
    /// emission. Example: grey 1 gives (0.3, 0.63, 0.45) and grey 0 gives (0.1, 0.28, 0.2), with
    /// alpha kept. Shadows are turned off.
    /// </summary>
    private static void Tint(GameObject go)
    {
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is ParticleSystemRenderer || renderer is LineRenderer)
                continue;

            // renderer.materials gives per-renderer copies, which is why each goes into Mats for
            // Clear to destroy.
            foreach (Material material in renderer.materials)
            {
                if (material == null)
                    continue;
                Mats.Add(material);
                if (material.HasProperty("_Color"))
                {
                    Color color = material.GetColor("_Color");
                    float grey = color.grayscale;
                    material.SetColor("_Color", new Color(0.1f + 0.2f * grey, 0.28f + 0.35f * grey, 0.2f + 0.25f * grey, color.a));
                }
                if (material.HasProperty("_EmissionColor"))
                {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", new Color(0.05f, 0.35f, 0.2f));
                }
            }
            renderer.shadowCastingMode = ShadowCastingMode.Off;
        }
    }

    /// <summary>
    /// True when any sampled renderer is being drawn by some camera.
    /// </summary>
    private static bool Visible()
    {
        foreach (Renderer renderer in Seen)
            if (renderer != null && renderer.isVisible)
                return true;
        return false;
    }

    /// <summary>
    /// Advances the ship by one frame. It settles who leads, decides sinking, steers or follows,
    /// tilts on the waves, places the hull, broadcasts if leading, animates the glow and crew, and
    /// fires when due.
    /// </summary>
    private static void Move(Player me, Ship ship)
    {
        float dt = Time.deltaTime;
        Transform hull = _root.transform;
        Vector3 anchor = ship != null ? ship.transform.position : me.transform.position;
        Vector3 pos = hull.position;
        var away = new Vector3(pos.x - anchor.x, 0f, pos.z - anchor.z);
        float distance = away.magnitude;
        float now = Time.time;

        // Follows only a leader heard within 3 seconds. After longer silence, a non-leader
        // rechecks once per second whether to take over.
        bool following = !_leader && now - _netTime < 3f;
        if (!following && !_leader && now - _netTime > 3f && now >= _leadCheck)
        {
            _leadCheck = now + 1f;
            // Boat ownership counts only for non-test ships. The lowest id nearby can take over 3
            // seconds after the build.
            _leader = !_forced && ShipOwner(ship) || now - _builtAt > 3f && LowestAround(me);
        }

        // Beyond 450 m the ship is dropped, and FlagGone is sent if this client leads.
        if (distance > 450f)
        {
            Clear();
            return;
        }

        if (following)
        {
            _sinking = (_netFlags & FlagSinking) != 0;
            _rising = (_netFlags & FlagRising) != 0;
            if ((_netFlags & FlagCease) != 0 && !_cease)
            {
                _cease = true;
                _ceaseAt = now;
            }
        }
        else
        {
            if (ship != null)
                _noShipSince = -1f;
            else if (_noShipSince < 0f)
                _noShipSince = Time.time;

            // A non-test ship dives once the player has been off a boat for more than 8 seconds.
            if (ship == null && !_forced && Time.time - _noShipSince > 8f)
                _sinking = true;
            if (NjordSea.Now() > _until)
                _sinking = true;
            if (!_forced && !EnvMan.IsNight())
                _sinking = true;
            // Coming within 45 m of the anchor makes the ship dive, but only after it has fully
            // risen.
            if (distance < SinkAt && !_forced && !_rising)
                _sinking = true;
            if (_cease)
            {
                // A ceased ship that nobody is looking at vanishes at once. A visible one dives 20
                // seconds after the cease.
                if (!Visible())
                {
                    Clear();
                    return;
                }
                if (Time.time - _ceaseAt > 20f)
                    _sinking = true;
            }
        }

        var flat = new Vector3(pos.x, 0f, pos.z);
        Vector3 next;
        if (following)
        {
            // Extrapolates the last state by at most 1 second of its velocity, then eases towards
            // it.
            Vector3 guess = _netPos + _netVel * Mathf.Min(now - _netTime, 1f);
            next = Vector3.Lerp(flat, new Vector3(guess.x, 0f, guess.z), Mathf.Clamp01(dt * 4f));
            _gVel = (next - flat) / Mathf.Max(dt, 0.001f);
            _yaw = Mathf.LerpAngle(hull.eulerAngles.y, _netYaw, Mathf.Clamp01(dt * 3f));
        }
        else
        {
            Vector3 outward = distance > 0.01f ? away / distance : Vector3.forward;
            Vector3 ahead = _gVel.sqrMagnitude > 1f ? _gVel.normalized : new Vector3(hull.forward.x, 0f, hull.forward.z).normalized;

            // Every 0.5 seconds it probes 45 m ahead and the next orbit station 14 degrees on.
            // Shallow water or colliders at either point flip the orbit direction, at most once
            // per 8 seconds, and widen the circle.
            if (now >= _nextLand)
            {
                _nextLand = now + 0.5f;
                Vector3 probe = pos + ahead * SinkAt;
                Vector3 station = anchor + Quaternion.Euler(0f, 14f * _orbit, 0f) * outward * Hold;
                bool blocked = !NjordSea.DeepOcean(probe.x, probe.z, 4f) || !NjordSea.DeepOcean(station.x, station.z, 4f) || Blocked(probe, 14f) || Blocked(station, 14f);
                // An obstacle within 16 m ahead, while moving faster than 0.5 m/s, reverses 30% of
                // the velocity.
                if (_gVel.sqrMagnitude > 0.25f && Blocked(pos + ahead * 16f, 9f))
                {
                    _gVel *= -0.3f;
                    if (now >= _orbitFlipAt)
                    {
                        _orbit = -_orbit;
                        _orbitFlipAt = now + 8f;
                    }
                }
                if (blocked && now >= _orbitFlipAt)
                {
                    _orbit = -_orbit;
                    _orbitFlipAt = now + 8f;
                }
                _blocked = blocked;
            }

            float radius = _blocked ? 125f : Hold;
            Vector3 target = anchor + Quaternion.Euler(0f, 10f * _orbit, 0f) * outward * radius;
            // The wanted speed is 0.4 per second of the gap, capped at 12 m/s. For example, a 20 m
            // gap gives 8 m/s and a 30 m gap is capped. Acceleration is limited to 2.5 m/s².
            Vector3 wanted = Vector3.ClampMagnitude(new Vector3(target.x - flat.x, 0f, target.z - flat.z) * 0.4f, 12f);
            _gVel = Vector3.MoveTowards(_gVel, wanted, 2.5f * dt);
            next = flat + _gVel * dt;
            // A step into shallow water is cancelled and the velocity bounced back.
            if (!NjordSea.DeepOcean(next.x, next.z, 2f))
            {
                next = flat;
                _gVel *= -0.3f;
            }

            // Turns at up to 18 degrees per second towards the direction of travel, and holds its
            // heading when nearly stopped.
            _yaw = _gVel.sqrMagnitude > 0.25f
                ? Mathf.MoveTowardsAngle(hull.eulerAngles.y, Mathf.Atan2(_gVel.x, _gVel.z) * Mathf.Rad2Deg, 18f * dt)
                : hull.eulerAngles.y;
        }

        // Ride the waves: pitch and roll follow the water under bow, stern and both sides.
        Quaternion facing = Quaternion.Euler(0f, _yaw, 0f);
        Vector3 forward = facing * Vector3.forward;
        Vector3 right = facing * Vector3.right;
        float middle = Liquid(next);
        float bow = Liquid(next + forward * 9f);
        float stern = Liquid(next - forward * 9f);
        float port = Liquid(next - right * 3f);
        float starboard = Liquid(next + right * 3f);
        float ease = Mathf.Clamp01(dt * 2f);
        // Example: bow water 1 m above stern gives atan2(-1, 18) ≈ -3.2 degrees, a negative x
        // rotation that lifts the nose. Roll uses the 6 m beam and is damped to 60%.
        _pitch = Mathf.Lerp(_pitch, Mathf.Atan2(stern - bow, 18f) * Mathf.Rad2Deg, ease);
        _roll = Mathf.Lerp(_roll, Mathf.Atan2(port - starboard, 6f) * Mathf.Rad2Deg * 0.6f, ease);

        if (following)
        {
            // Followers take the leader's depth at up to 4 m/s. Own ships sink at 2.5 m/s and rise
            // at 2.2 m/s, so rising from 12 m takes about 5.5 seconds.
            _sinkDepth = Mathf.MoveTowards(_sinkDepth, _netSink, dt * 4f);
        }
        else if (_sinking)
        {
            _rising = false;
            _sinkDepth += dt * 2.5f;
        }
        else if (_rising)
        {
            _sinkDepth = Mathf.Max(0f, _sinkDepth - dt * 2.2f);
            if (_sinkDepth <= 0f)
                _rising = false;
        }

        // Sinking from the surface reaches 25 m after 10 seconds, and the ship is then removed.
        if (_sinkDepth > 25f)
        {
            Clear();
            return;
        }

        // The centre message appears once the rising ship is within 6 m of the surface, about 2.7
        // seconds into its rise.
        if (!_announced && !_sinking && _sinkDepth <= 6f)
        {
            _announced = true;
            try
            {
                me.Message(MessageHud.MessageType.Center, Translation.T("njord_ghost_msg"), 0, null, false);
            }
            catch
            {
            }
        }

        float surface = (middle + (bow + stern) * 0.5f) * 0.5f;
        hull.position = new Vector3(next.x, surface - _waterOffset - _sinkDepth, next.z);
        // While sinking, the bow dips 0.6 degrees and the hull lists 0.4 degrees per metre of
        // depth, capped at 10 and 6. Example: 10 m gives 6 and 4 degrees.
        float noseDown = _sinking ? Mathf.Min(_sinkDepth * 0.6f, 10f) : 0f;
        float list = _sinking ? Mathf.Min(_sinkDepth * 0.4f, 6f) : 0f;
        hull.rotation = Quaternion.Euler(_pitch + noseDown, _yaw, _roll + list);

        // The leader broadcasts at most every 0.4 seconds, and only when NjordNet reports other
        // players.
        if (_leader && now >= _nextSend && NjordNet.Others())
        {
            _nextSend = now + 0.4f;
            int flags = (_sinking ? FlagSinking : 0) | (_rising ? FlagRising : 0) | (_cease ? FlagCease : 0);
            NjordNet.Ghost(_netId, me.GetPlayerID(), hull.position, _yaw, _sinkDepth, flags);
        }

        if (_glowGo != null && _glowMat != null)
        {
            Camera cam = Utils.GetMainCamera();
            if (cam != null)
            {
                Vector3 look = _glowGo.transform.position - cam.transform.position;
                if (look.sqrMagnitude > 0.0001f)
                    _glowGo.transform.rotation = Quaternion.LookRotation(look);
            }
            // The glow turns towards the camera. It is invisible within 25 m, full beyond 75 m,
            // and fades out by 12 m of depth. It pulses between 70% and 100%.
            float fade = cam != null ? Mathf.Clamp01((Vector3.Distance(cam.transform.position, _glowGo.transform.position) - 25f) / 50f) : 1f;
            float alpha = 0.55f * fade * Mathf.Clamp01(1f - _sinkDepth / 12f) * (0.85f + 0.15f * Mathf.Sin(Time.time * 1.7f));
            _glowMat.color = new Color(0.35f, 1f, 0.55f, alpha);
        }

        Vector3 mine = me.transform.position;
        foreach (Transform archer in Crew)
        {
            if (archer == null)
                continue;
            Vector3 look = mine - archer.position;
            look.y = 0f;
            if (look.sqrMagnitude > 1f)
                archer.rotation = Quaternion.LookRotation(look);
        }

        // No shots while rising, sinking, ceased, dead, or before the next volley time.
        if (_sinking || _rising || _cease || me.IsDead() || Time.time < _nextVolley)
            return;

        float range = Vector3.Distance(mine, hull.position);
        if (range > MaxRange || range < SinkAt)
            return;

        int level = NjordWrath.Level;
        // The interval grows with the players near the local player. Example: level 3 with 3
        // players gives 9 × 3 = 27 seconds, ±15%.
        _nextVolley = Time.time + VolleyEvery[level] * Random.Range(0.85f, 1.15f) * Aboard(me);
        Volley(me, ship, level);
    }

    /// <summary>
    /// Water height at the point, falling back to NjordSea.Water() when the lookup fails or finds
    /// no water.
    /// </summary>
    private static float Liquid(Vector3 p)
    {
        float water = NjordSea.Water();
        try
        {
            float level = Floating.GetLiquidLevel(new Vector3(p.x, water, p.z), 1f, LiquidType.Water);
            if (level > -1000f)
                return level;
        }
        catch
        {
        }
        return water;
    }

    /// <summary>
    /// Living players within 30 m, the local player included, clamped to 1..10.
    /// </summary>
    private static int Aboard(Player me)
    {
        int count = 0;
        Vector3 here = me.transform.position;
        foreach (Player player in Player.GetAllPlayers())
            if (player != null && !player.IsDead() && (player.transform.position - here).sqrMagnitude < 900f)
                count++;
        return Mathf.Clamp(count, 1, 10);
    }

    /// <summary>
    /// Takes the projectile of the first arrow item that has one, ArrowFire before ArrowWood. The
    /// search runs once.
    /// </summary>
    private static GameObject ArrowPrefab()
    {
        if (_arrowLooked)
            return _arrowPrefab;
        _arrowLooked = true;

        ObjectDB db = ObjectDB.instance;
        string[] names = { "ArrowFire", "ArrowWood" };
        for (int i = 0; i < names.Length && _arrowPrefab == null && db != null; i++)
        {
            GameObject item = db.GetItemPrefab(names[i]);
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null && drop.m_itemData.m_shared.m_attack != null)
                _arrowPrefab = drop.m_itemData.m_shared.m_attack.m_attackProjectile;
        }
        return _arrowPrefab;
    }

    /// <summary>
    /// Fires up to the level's arrow count, one per archer, starting at a random archer and going
    /// round in turn. Aim leads the boat's velocity, or the player's when not aboard. The damage
    /// comes from the level tables, no owner is set, and each arrow is tracked in Arrows. Every
    /// animator is triggered, even when fewer archers shot.
    /// </summary>
    private static void Volley(Player me, Ship ship, int lvl)
    {
        GameObject prefab = ArrowPrefab();
        if (prefab == null || Crew.Count == 0)
            return;

        Rigidbody boat = ship != null ? ship.GetComponent<Rigidbody>() : null;
        Vector3 targetVel = boat != null ? boat.linearVelocity : me.GetVelocity();
        Vector3 targetPos = me.GetCenterPoint();
        int shots = Mathf.Min(ArrowsPerVolley[lvl], Crew.Count);
        int first = Random.Range(0, Crew.Count);

        for (int i = 0; i < shots; i++)
        {
            Transform archer = Crew[(first + i) % Crew.Count];
            if (archer == null)
                continue;

            Vector3 muzzle = archer.position + Vector3.up * 1.5f;
            Projectile template = prefab.GetComponent<Projectile>();
            float gravity = template != null ? template.m_gravity : 5f;
            Vector3 dir = Aim(muzzle, targetPos, targetVel, ArrowSpeed, gravity);

            float spread = Spread[lvl];
            Vector3 side = Vector3.Cross(dir, Vector3.up);
            if (side.sqrMagnitude < 0.0001f)
                side = Vector3.right;
            // Adds random yaw and pitch of up to Spread degrees each, so lower levels scatter
            // wider.
            dir = Quaternion.AngleAxis(Random.Range(-spread, spread), Vector3.up) * Quaternion.AngleAxis(Random.Range(-spread, spread), side.normalized) * dir;
            // Skips an arrow whose direction has become zero or NaN, so it is not spawned with a
            // broken rotation.
            if (dir.sqrMagnitude < 0.0001f || float.IsNaN(dir.x) || float.IsNaN(dir.y) || float.IsNaN(dir.z))
                continue;

            GameObject shot = Object.Instantiate(prefab, muzzle, Quaternion.LookRotation(dir));
            Projectile projectile = shot.GetComponent<Projectile>();
            if (projectile == null)
            {
                Object.Destroy(shot);
                continue;
            }

            var hit = new HitData();
            hit.m_damage.m_pierce = Pierce[lvl];
            hit.m_damage.m_fire = Fire[lvl];
            hit.m_pushForce = 15f;
            hit.m_skill = Skills.SkillType.Bows;
            projectile.m_respawnItemOnHit = false;
            projectile.Setup(null, dir, -1f, hit, null, null);
            projectile.m_spawnOnHit = null;
            projectile.m_spawnItem = null;
            projectile.m_drag = 0f;
            // Gives an 8-second lifetime, with no drag and nothing spawned on hit.
            projectile.m_ttl = 8f;
            Arrows.Add(projectile);
        }

        foreach (Behaviour animator in Anims)
            Shoot(animator);
    }

    /// <summary>
    /// Fires the archer's shoot trigger through reflection. It picks the first trigger parameter
    /// whose name contains bow, or else the first containing attack. The choice is cached,
    /// including no match.
    /// </summary>
    private static void Shoot(Behaviour animator)
    {
        if (animator == null || !animator.isActiveAndEnabled || SetTrig == null)
            return;

        if (!ShootName.TryGetValue(animator, out string trigger))
        {
            trigger = null;
            try
            {
                if (Params != null && Params.GetValue(animator, null) is Array parameters)
                {
                    foreach (object parameter in parameters)
                    {
                        Type type = parameter.GetType();
                        object kind = type.GetProperty("type").GetValue(parameter, null);
                        if (kind == null || kind.ToString() != "Trigger")
                            continue;
                        string name = type.GetProperty("name").GetValue(parameter, null) as string;
                        if (string.IsNullOrEmpty(name))
                            continue;
                        string lower = name.ToLowerInvariant();
                        if (lower.Contains("bow"))
                        {
                            trigger = name;
                            break;
                        }
                        if (trigger == null && lower.Contains("attack"))
                            trigger = name;
                    }
                }
            }
            catch
            {
                trigger = null;
            }
            // The cache is emptied when it grows past 64 entries.
            if (ShootName.Count > 64)
                ShootName.Clear();
            ShootName[animator] = trigger;
        }

        if (trigger != null)
        {
            try
            {
                SetTrig.Invoke(animator, new object[] { trigger });
            }
            catch
            {
            }
        }
    }

    // Leads a moving target, using the lower ballistic arc when gravity is in play.
    private static Vector3 Aim(Vector3 from, Vector3 target, Vector3 targetVel, float v, float g)
    {
        Vector3 aimAt = target;
        Vector3 velocity = (target - from).normalized * v;
        for (int pass = 0; pass < 3; pass++)
        {
            Vector3 delta = aimAt - from;
            var level = new Vector3(delta.x, 0f, delta.z);
            float horizontal = level.magnitude;
            float height = delta.y;
            float flight;
            // With no gravity, or a target almost straight up or down, it aims along the straight
            // line.
            if (g <= 0.01f || horizontal < 0.5f)
            {
                velocity = delta.normalized * v;
                flight = delta.magnitude / v;
            }
            else
            {
                float v2 = v * v;
                float root = v2 * v2 - g * (g * horizontal * horizontal + 2f * height * v2);
                float angle = root >= 0f ? Mathf.Atan((v2 - Mathf.Sqrt(root)) / (g * horizontal)) : Mathf.PI / 4f;
                velocity = level / horizontal * (Mathf.Cos(angle) * v) + Vector3.up * (Mathf.Sin(angle) * v);
                flight = horizontal / Mathf.Max(0.1f, v * Mathf.Cos(angle));
            }
            aimAt = target + targetVel * flight;
        }
        return velocity;
    }

    /// <summary>
    /// Called for projectile hits. It ignores arrows not in Arrows. A non-player hit loses all
    /// damage, except a boat, which takes the level's small pierce. A hit on the local player
    /// records the time for RecentHit and OnLocalDeath.
    /// </summary>
    internal static void OnArrowHit(Projectile p, Collider collider)
    {
        if (p == null || !Arrows.Contains(p))
            return;

        Character hitCharacter = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (!(hitCharacter is Player))
        {
            // Only players take the arrows' full damage; a boat takes a little, anything else none.
            HitData.DamageTypes damage = default;
            if (hitCharacter == null && collider != null && collider.GetComponentInParent<Ship>() != null)
                damage.m_pierce = BoatDamage[NjordWrath.Level];
            p.m_damage = damage;
            return;
        }

        if (hitCharacter == Player.m_localPlayer)
            _lastHit = Time.time;
    }

    /// <summary>
    /// A death within 10 seconds of an arrow hit bans the spot, stores the ban locally, and sends
    /// it by RPC. Resetting _lastHit allows only one ban per hit. A copy that comes back here falls
    /// within 50 m and only refreshes the ban.
    /// </summary>
    internal static void OnLocalDeath(Player me)
    {
        if (me == null || Time.time - _lastHit > 10f)
            return;

        _lastHit = -100f;
        Vector3 pos = me.transform.position;
        AddBan(pos.x, pos.z);
        try
        {
            if (ZRoutedRpc.instance != null)
            {
                var package = new ZPackage();
                package.Write(pos.x);
                package.Write(pos.z);
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcBan, package);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A malformed package is ignored.
    /// </summary>
    internal static void OnBan(long sender, ZPackage pkg)
    {
        try
        {
            float x = pkg.ReadSingle();
            float z = pkg.ReadSingle();
            AddBan(x, z);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A ban within 50 m on both axes of an existing one refreshes that ban instead of adding
    /// another. At most 32 bans are kept, and the oldest is dropped first. Each ban also asks a
    /// nearby live ship to cease.
    /// </summary>
    private static void AddBan(float x, float z)
    {
        double now = NjordSea.Now();
        for (int i = 0; i < Bans.Count; i++)
        {
            if (Mathf.Abs(Bans[i].x - x) < 50f && Mathf.Abs(Bans[i].z - z) < 50f)
            {
                BanEnds[i] = now + BanTime;
                Cease(x, z);
                return;
            }
        }

        if (Bans.Count >= 32)
        {
            Bans.RemoveAt(0);
            BanEnds.RemoveAt(0);
        }
        Bans.Add(new Vector3(x, 0f, z));
        BanEnds.Add(now + BanTime);
        Cease(x, z);
    }

    /// <summary>
    /// Starts the cease only for a live ship within BanRange of the ban, and only once.
    /// </summary>
    private static void Cease(float x, float z)
    {
        if (_root == null || _cease)
            return;

        Vector3 pos = _root.transform.position;
        if (new Vector2(pos.x - x, pos.z - z).sqrMagnitude > BanRange * BanRange)
            return;

        _cease = true;
        _ceaseAt = Time.time;
    }

    /// <summary>
    /// Removes expired bans while checking, walking backwards so removals do not shift entries not
    /// yet visited. It returns on the first ban whose range covers the point.
    /// </summary>
    private static bool Banned(Vector3 at, double now)
    {
        for (int i = Bans.Count - 1; i >= 0; i--)
        {
            if (now > BanEnds[i])
            {
                Bans.RemoveAt(i);
                BanEnds.RemoveAt(i);
            }
            else if (new Vector2(Bans[i].x - at.x, Bans[i].z - at.z).sqrMagnitude <= BanRange * BanRange)
            {
                return true;
            }
        }
        return false;
    }
}
