using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltimateQOL
{
    /// <summary>
    /// Optional dungeon reset: once a set number of in-game days has passed,
    /// unoccupied dungeons are regenerated from scratch. A dungeon whose content
    /// epoch is older than the configured one is regenerated on its next unoccupied
    /// check, and a dungeon found incomplete is repaired. The day of the last reset
    /// is stored in the dungeon's ZDO. The zone owner does the rebuilding; other
    /// machines only watch and wait.
    /// </summary>
    internal static class DungeonReset
    {
        private static readonly string EpochKey = "Cynotix.UQ.dgepoch";
        private static readonly int FixKey = StringExtensionMethods.GetStableHashCode("Cynotix.UQ.dgfix");
        private const string StampKey = "Cynotix.UQ.dgreset";          // dungeon ZDO: day of last reset
        /// <summary>
        /// Entries are held weakly per generator, so nothing here ever removes them; a destroyed
        /// instance's origin goes away with it.
        /// </summary>
        private static readonly ConditionalWeakTable<DungeonGenerator, Origin> Origins
            = new ConditionalWeakTable<DungeonGenerator, Origin>();

        private sealed class Origin { public Vector3 Pos; }

        internal enum Result
        {
            Wait,
            NotDue,
            Blocked,
            Done
        }

        private static readonly List<DungeonGenerator> Live = new List<DungeonGenerator>(8);
        private static float _pace;

        /// <summary>
        /// Only objects at or above this height count as inside a dungeon footprint; anything lower
        /// is ignored by both the occupancy check and the clear.
        /// </summary>
        private const float SkyY = 4000f;
        internal const float NearRange = 120f;
        internal static bool Busy;        // inside our own regeneration: don't react to it
        /// <summary>
        /// Written by Health when it returns 1 and read by Try only for the repair log line.
        /// </summary>
        internal static string Why = "";

        internal static bool Enabled { get { return Cfg.DgrEnabled != null && Cfg.DgrEnabled.Value; } }
        internal static int Epoch { get { return Cfg.DgrEpoch == null ? 0 : Cfg.DgrEpoch.Value; } }

        /// <summary>True when this dungeon still carries the previous content epoch.</summary>
        internal static bool EpochDue(DungeonGenerator dg)
        {
            int e = Epoch;
            // An epoch of 0 or less turns epoch resets off. A missing key reads as 0, so any
            // positive epoch makes a never-stamped dungeon due.
            if (e <= 0 || dg == null) return false;
            ZNetView view = dg.GetComponent<ZNetView>();
            ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
            return z != null && z.GetInt(EpochKey, 0) < e;
        }

        /// <summary>Record the epoch on a dungeon whose own generation used the new layout.</summary>
        internal static void Fresh(DungeonGenerator dg)
        {
            if (dg == null || Busy || Epoch <= 0) return;
            ZNetView view = dg.GetComponent<ZNetView>();
            ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
            // Only the owner writes the ZDO; other machines leave the epoch for the owner to
            // record.
            if (z != null && view.IsOwner()) z.Set(EpochKey, Epoch);
        }

        private static FieldInfo _functions;
        private static bool _functionsLooked;

        internal static int DaysFor(string prefab)
        {
            int d;
            switch (DungeonRooms.KindOf(prefab))
            {
                case 1: d = Cfg.DgrBurialDays.Value; break;
                case 2: d = Cfg.DgrSunkenDays.Value; break;
                case 3: d = Cfg.DgrCaveDays.Value; break;
                case 4: d = Cfg.DgrMineDays.Value; break;
                case 5: d = Cfg.DgrQueenDays.Value; break;
                case 6: d = Cfg.DgrHoleDays.Value; break;
                case 7: d = Cfg.DgrMorkDays.Value; break;
                default: d = 0; break;
            }
            // A kind-specific count of 0 or less falls back to DgrDays, and the result is kept in
            // 1..3650. For example, cave days 0 with a global 5 gives 5, and a global 0 gives 1.
            return Mathf.Clamp(d > 0 ? d : Cfg.DgrDays.Value, 1, 3650);
        }

        /// <summary>
        /// Remember an instance's original position the first time it generates,
        /// so a later rebuild can restore it.
        /// </summary>
        internal static void Before(DungeonGenerator dg)
        {
            if (dg == null || Busy) return;
            Origin _;
            if (!Origins.TryGetValue(dg, out _)) Origins.Add(dg, new Origin { Pos = dg.m_originalPosition });
        }

        /// <summary>
        /// Called after every instance spawn: tracks the instance and, except on a
        /// dedicated server, gives it a watcher.
        /// </summary>
        internal static void After(DungeonGenerator dg)
        {
            if (dg == null || Busy) return;
            // Destroyed instances compare equal to null in Unity; pruning them keeps the list from
            // growing across zone loads.
            Live.RemoveAll(x => x == null);
            if (!Live.Contains(dg)) Live.Add(dg);
            // The watcher works from Player.m_localPlayer, so a dedicated server gets none.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return; // server resets
            if (dg.GetComponent<DungeonResetWatcher>() == null) dg.gameObject.AddComponent<DungeonResetWatcher>();
        }

        /// <summary>
        /// Half the diagonal of the dungeon's zone size: the XZ reach from its root.
        /// </summary>
        private static float Radius(DungeonGenerator dg)
        {
            // For example, a zone size of 64 x 64 gives sqrt(32² + 32²) ≈ 45.3.
            float x = dg.m_zoneSize.x * 0.5f, z = dg.m_zoneSize.z * 0.5f;
            return Mathf.Sqrt(x * x + z * z);
        }

        /// <summary>
        /// Only X and Z are compared, and squares are compared so no square root is needed; height
        /// is handled separately by SkyY.
        /// </summary>
        private static bool Within(Vector3 a, Vector3 b, float distance)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz <= distance * distance;
        }

        /// <summary>
        /// True when a player, a tombstone or (when builds are kept) a player-built
        /// piece is inside this instance's footprint.
        /// </summary>
        private static bool Occupied(DungeonGenerator dg, float radius, bool keep)
        {
            Vector3 pos = dg.transform.position;
            List<Player> players = Player.GetAllPlayers();
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p != null && p.transform.position.y >= SkyY && Within(pos, p.transform.position, radius)) return true;
            }
            foreach (GameObject obj in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                if (obj == null || obj.transform.position.y < SkyY || !Within(pos, obj.transform.position, radius)) continue;
                if (obj.GetComponent<TombStone>() != null) return true;
                // A piece with a non-zero creator counts as player-built and keeps the dungeon
                // occupied only when builds are kept.
                if (keep) { Piece piece = obj.GetComponent<Piece>(); if (piece != null && piece.GetCreator() != 0L) return true; }
            }
            return false;
        }

        /// <summary>Regenerate one dungeon now if it is due (timer elapsed) and unoccupied.</summary>
        internal static Result Try(DungeonGenerator dg, bool force, bool repair)
        {
            // World systems are not up yet; Wait makes the watcher poll again in a second.
            if (dg == null || EnvMan.instance == null || ZNet.instance == null) return Result.Wait;
            ZNetView view = dg.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return Result.Wait; // not placed/loaded yet; try again later
            if (!view.IsOwner())
            {
                // Not the owner: only a forced reset claims ownership and asks to be run again.
                if (!force) return Result.Blocked;
                Plugin.Log("Dungeon " + Utils.GetPrefabName(dg.gameObject) + ": taking over its data first; run the command again in a moment.");
                view.ClaimOwnership();
                // Wait rather than Blocked, so the watcher keeps Force and retries once ownership
                // has arrived.
                return Result.Wait;
            }

            string prefab = Utils.GetPrefabName(dg.gameObject);
            int day = EnvMan.instance.GetDay();

            int last = zdo.GetInt(StampKey, -1);
            // Forced and repair runs skip both the day timer and the epoch check. Only
            // epoch-driven runs are paced.
            bool due = !force && !repair && EpochDue(dg);  // a newer content epoch is pending
            // Epoch-driven resets are spaced out by the pacer.
            if (due && Time.unscaledTime < _pace) return Result.Wait;
            if (!force && !repair && !due)
            {
                // A missing stamp, or one later than today, restarts the count from today without
                // resetting.
                if (last < 0 || last > day) { zdo.Set(StampKey, day); return Result.NotDue; }
                // For example, last 10, today 17 and 7 days for this kind gives 7 ≥ 7, so the
                // reset is due.
                if (day - last < DaysFor(prefab)) return Result.NotDue;
            }

            // Even a forced reset does not run while the dungeon is occupied.
            float radius = Radius(dg);
            // A repair always spares player builds, whatever DgrKeepBuilds says.
            if (Occupied(dg, radius, repair || Cfg.DgrKeepBuilds.Value)) {
                if (force) Plugin.Log("Dungeon " + prefab + " not reset: a player or something a player left is inside.");
                return Result.Blocked;
            }

            FieldInfo fnField = FunctionsField();
            if (fnField == null) return Result.Blocked;

            if (force) Plugin.Log("Dungeon " + prefab + ": rebuilding it now.");
            // If Generate then throws, the day is already stamped, so the timer does not retry the
            // dungeon before a full period has passed.
            zdo.Set(StampKey, day);  // stamped before rebuilding
            int want, u;
            DungeonRooms.Expected(dg, out want, out u);
            // Health treats a matching FixKey as complete, so a dungeon rebuilt here is not judged
            // incomplete again.
            zdo.Set(FixKey, want, false);
            // Busy makes the Awake and Generate patches ignore everything the nested Generate
            // spawns. The finally block clears it even when Generate throws.
            Busy = true;
            try
            {
                Clear(dg, radius);
                Origin origin;
                // The rebuild starts from the position recorded at first generation.
                if (Origins.TryGetValue(dg, out origin)) dg.m_originalPosition = origin.Pos;
                // The view's m_functions is replaced with a new empty instance of its own type
                // before Generate runs again.
                fnField.SetValue(view, Activator.CreateInstance(fnField.FieldType));
                dg.Generate(ZoneSystem.SpawnMode.Full);
                // Written only after Generate returns, so a failed rebuild still counts as
                // epoch-due.
                zdo.Set(EpochKey, Epoch);
                _pace = Time.unscaledTime + 4f;
                if (repair) Plugin.Log("Dungeon " + prefab + " rebuilt: it was incomplete (" + Why + ").");
                else Plugin.Log("Dungeon " + prefab + " reset (day " + day + (last >= 0 ? ", " + (day - last) + " days after the last reset" : "") + ").");
                return Result.Done;
            }
            catch (Exception ex) { Plugin.Warn("Dungeon reset failed for " + prefab + ": " + ex.Message); return Result.Blocked; }
            finally { Busy = false; }
        }

        /// <summary>
        /// -1 when nothing can be judged yet, 1 when the dungeon is incomplete
        /// (the reason goes to <see cref="Why"/>), otherwise 0.
        /// </summary>
        internal static int Health(DungeonGenerator dg)
        {
            ZNetView view = dg != null ? dg.GetComponent<ZNetView>() : null;
            ZDO z = view != null && view.IsValid() ? view.GetZDO() : null;
            if (z == null) return -1;
            int want, unused;
            DungeonRooms.Expected(dg, out want, out unused);
            // A match means this dungeon was rebuilt here with the current expected count; the
            // rooms are not counted again.
            if (z.GetInt(FixKey, -1) == want) return 0;
            Room[] rooms = dg.GetComponentsInChildren<Room>(true);
            // No rooms at all means the dungeon is not built yet, not that it is incomplete.
            if (rooms.Length == 0) return -1;
            // Count how many of the required rooms are present.
            int need;
            List<string> required = RequiredRooms(dg, out need);
            if (required != null && need > 0) {
                int have = 0;
                for (int i = 0; i < required.Count; i++) {
                    string prefab = required[i];
                    if (string.IsNullOrEmpty(prefab)) continue;
                    for (int r = 0; r < rooms.Length; r++) {
                        // Each required name is matched at most once, ignoring case, so duplicate
                        // rooms do not raise the count.
                        if (rooms[r] != null && string.Equals(Utils.GetPrefabName(rooms[r].gameObject), prefab, StringComparison.OrdinalIgnoreCase)) { have++; break; }
                    }
                }
                if (have < need) { Why = have + " of the " + need + " rooms it needs"; return 1; }
            }
            // A positive MarkKey skips the minimum room count below.
            if (z.GetInt(DungeonRooms.MarkKey, 0) > 0) return 0;
            if (rooms.Length < want) { Why = rooms.Length + " rooms, at least " + want + " expected"; return 1; }
            return 0;
        }

        private static FieldInfo _required, _requiredMin;
        private static bool _requiredLooked;

        private static List<string> RequiredRooms(DungeonGenerator dg, out int need)
        {
            need = 0;
            // Looked up once. If either field is missing, the required-room check is skipped for
            // good.
            if (!_requiredLooked) { _requiredLooked = true; _required = AccessTools.Field(typeof(DungeonGenerator), "m_requiredRooms"); _requiredMin = AccessTools.Field(typeof(DungeonGenerator), "m_minRequiredRooms"); }
            if (_required == null || _requiredMin == null) return null;
            List<string> req = _required.GetValue(dg) as List<string>;
            object m = _requiredMin.GetValue(dg);
            if (req == null || req.Count == 0 || !(m is int)) return null;
            // Capped at the list size. For example, a minimum of 5 with 3 names needs 3.
            need = Mathf.Min((int)m, req.Count);
            return req;
        }

        /// <summary>
        /// Destroy everything in this dungeon footprint except dungeon instances,
        /// location proxies, players, offering bowls, tombstones and tamed creatures.
        /// Ownership is taken first so the destroy goes through.
        /// </summary>
        private static void Clear(DungeonGenerator dg, float radius)
        {
            Vector3 pos = dg.transform.position;
            foreach (GameObject obj in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                if (obj == null || obj.transform.position.y < SkyY || !Within(pos, obj.transform.position, radius)) continue;
                if (obj.GetComponent<DungeonGenerator>() != null) continue;      // this instance / others sharing the footprint
                if (obj.GetComponent<LocationProxy>() != null) continue;          // location spawner
                if (obj.GetComponent<Player>() != null) continue;                 // defensive
                if (obj.GetComponent<OfferingBowl>() != null) continue;           // offering bowl
                if (obj.GetComponent<TombStone>() != null) continue;              // player's tombstone
                Character player = obj.GetComponent<Character>();
                if (player != null && player.IsTamed()) continue;                 // tamed creature
                ZNetView view = obj.GetComponent<ZNetView>();
                // Ownership is set to this session before the destroy.
                if (view != null && view.GetZDO() != null) view.GetZDO().SetOwner(ZDOMan.GetSessionID());
                ZNetScene.instance.Destroy(obj);
            }
        }

        private static FieldInfo FunctionsField()
        {
            // The lookup and its warning happen once per session.
            if (_functionsLooked) return _functions;
            _functionsLooked = true;
            _functions = AccessTools.Field(typeof(ZNetView), "m_functions");
            // If a game update removes or renames this, at least say so instead of
            // silently never resetting (the toggle would otherwise do nothing).
            if (_functions == null) Plugin.Warn("Dungeon reset: the game changed (ZNetView.m_functions not found); dungeons will not be reset.");
            return _functions;
        }

        /// <summary>
        /// Force a reset of every tracked dungeon instance within range of the local
        /// player; returns how many were asked.
        /// </summary>
        internal static int ForceNear(float range)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return 0;
            int count = 0;
            Live.RemoveAll(x => x == null);
            for (int i = 0; i < Live.Count; i++)
            {
                DungeonGenerator dg = Live[i];
                if (!Within(player.transform.position, dg.transform.position, range)) continue;
                DungeonResetWatcher w = dg.GetComponent<DungeonResetWatcher>();
                if (w == null) w = dg.gameObject.AddComponent<DungeonResetWatcher>();
                w.Force = true;
                // The watcher runs on its next Update. The count is of dungeons asked, not of
                // dungeons reset.
                w.Hurry();
                count++;
            }
            return count;
        }
    }

    /// <summary>
    /// Per-dungeon watcher: once the local player is near and the area is loaded,
    /// checks whether the dungeon is complete and tries a reset, polling less often
    /// when far away or not due.
    /// </summary>
    internal sealed class DungeonResetWatcher : MonoBehaviour
    {
        internal bool Force;
        private DungeonGenerator _dg;
        private float _next;
        private bool _repair;
        private bool _looked;
        private int _tries;

        private void Awake()
        {
            _dg = GetComponent<DungeonGenerator>();
            // The first check comes 5 seconds after the instance wakes.
            _next = Time.unscaledTime + 5f;
        }

        internal void Hurry() { _next = 0f; }

        private void Update()
        {
            float now = Time.unscaledTime;
            if (now < _next) return;
            // The default poll is once a second. Outcomes in Step push it further out.
            _next = now + 1f;
            // A throwing check backs off for a minute instead of warning every second.
            try { Step(now); } catch (Exception ex) { _next = now + 60f; Plugin.Warn("Dungeon reset check: " + ex.Message); }
        }

        private void Step(float now)
        {
            // The generator is gone, so this watcher removes itself.
            if (_dg == null) { UnityEngine.Object.Destroy(this); return; }
            if (!Force && !DungeonReset.Enabled && !DungeonReset.EpochDue(_dg)) { _next = now + 30f; return; }
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Vector3 pos = _dg.transform.position;
            float dx = player.transform.position.x - pos.x, dz = player.transform.position.z - pos.z;
            if (dx * dx + dz * dz > DungeonReset.NearRange * DungeonReset.NearRange) { _next = now + 15f; return; }      // far away: just keep an eye open

            // Wait until the location is actually around us.
            if (ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(pos)) return;
            // Completeness is judged once per watcher. A forced run skips it and is never a
            // repair.
            if (!_looked && !Force)
            {
                int health = DungeonReset.Health(_dg);
                // -1 is retried up to 29 times. On the 30th check the dungeon is taken as complete
                // and no repair follows.
                if (health < 0 && ++_tries < 30) return; // nothing built here yet; check again
                _looked = true;
                _repair = health > 0;
            }
            switch (DungeonReset.Try(_dg, Force, _repair && !Force))
            {
                case DungeonReset.Result.NotDue:  _next = now + 120f; return;
                // Clearing Force means a forced reset that finds the dungeon occupied is not
                // retried; a repair retries after 10 s.
                case DungeonReset.Result.Blocked: _next = now + (_repair ? 10f : 30f); Force = false; return; // player or something a player left nearby
                case DungeonReset.Result.Done:    _next = now + 120f; Force = false; _repair = false; return;
                // Force and _repair stay set, so the next poll tries again.
                default: return; // Wait: keep polling
            }
        }
    }

    [HarmonyPatch(typeof(DungeonGenerator), "Awake")]
    internal static class DungeonResetAwakePatch
    {
        // Every instance spawn/wake-up, including reused instances.
        private static void Postfix(DungeonGenerator __instance)
        {
            if (DungeonReset.Busy || __instance == null) return;
            try
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Instances with no valid view yet are picked up later by the Generate postfix.
                if (view == null || !view.IsValid()) return;
                DungeonReset.After(__instance);
            }
            catch (Exception ex) { Plugin.Warn("Dungeon reset (load): " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(DungeonGenerator), "Generate", new Type[] { typeof(ZoneSystem.SpawnMode) })]
    internal static class DungeonResetGeneratePatch
    {
        private static void Prefix(DungeonGenerator __instance)
        {
            // Runs before Generate, so the recorded position is the one before this generation.
            try { DungeonReset.Before(__instance); }
            catch (Exception ex) { Plugin.Warn("Dungeon reset (before): " + ex.Message); }
        }

        private static void Postfix(DungeonGenerator __instance)
        {
            // The epoch is recorded before tracking. Both calls return early while Busy.
            try { DungeonReset.Fresh(__instance); DungeonReset.After(__instance); }
            catch (Exception ex) { Plugin.Warn("Dungeon reset (after): " + ex.Message); }
        }
    }
}
