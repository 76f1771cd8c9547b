/*
 * Lets one key switch to a detached flying camera for building while the player stands in a
 * sanctuary or, when the settings allow, near a workbench, holding a hammer, out of combat and
 * with no hostiles near. Tick runs the client side: it ends a live session when Escape, a menu or
 * a failing ExitReason call for it, and on a key press calls TryEnter. TryEnter checks locally,
 * then either enters at once on a server or sends a request RPC and sets _waiting until OnAnswer
 * or a four-second timeout clears it. While Active is set, two Harmony patches swap the vanilla
 * free-fly update for MoveCamera and report InFreeFly as false. On the server, OnRequest records
 * granted peers, and ServerStep rechecks them each second against saved world data and sends a
 * revoke to any who fail.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// All state is static, so there is one session per process; Reset clears both the client flags
    /// and the server's grant set.
    /// </summary>
    internal static class BuildCam
    {
        // One key lifts the camera inside a sanctuary to build from above and sends it home.
        internal const string RpcReq = "Cynotix.UQ.BuildCamReq";
        /// <summary>
        /// A request carries one bool, true to ask and false to release; an answer carries a
        /// granted bool followed by a reason key, empty when granted.
        /// </summary>
        internal const string RpcAns = "Cynotix.UQ.BuildCamAns";

        /// <summary>
        /// Units per second before the Run multiplier, so 8 normally and 8 * 2 = 16 while Run is
        /// held.
        /// </summary>
        internal const float Speed = 8f;
        internal const float FastFactor = 2f;

        /// <summary>
        /// Read by both Harmony patches; it is set true only inside Enter and cleared by Exit.
        /// </summary>
        internal static bool Active;
        /// <summary>
        /// The player the session began for; if the local player changes, ExitReason ends the
        /// session.
        /// </summary>
        private static Player _player;
        /// <summary>
        /// The sanctuary the session began in, null in bench mode; MoveCamera keeps the camera
        /// inside it.
        /// </summary>
        private static WardState _ws;
        /// <summary>
        /// Degrees; pitch stays within -89 to 89 so the view cannot flip over the vertical.
        /// </summary>
        private static float _yaw, _pitch;
        /// <summary>
        /// Smoothed flight velocity, zeroed on entry, exit, an open panel or a blocked move.
        /// </summary>
        private static Vector3 _vel;
        /// <summary>
        /// Set by NoteHit and consumed once by ExitReason.
        /// </summary>
        private static bool _hitPending;
        /// <summary>
        /// Time before which TryEnter refuses, set by Exit from the cooldown setting.
        /// </summary>
        private static float _blockedUntil;
        /// <summary>
        /// Starts far in the past so the combat window does not block the first entry.
        /// </summary>
        private static float _lastCombat = -1000;
        /// <summary>
        /// When the last request was sent; Tick measures the four-second timeout from it.
        /// </summary>
        private static float _askedAt = -100;
        /// <summary>
        /// Throttles the hostile scan in ExitReason to once per 0.4 seconds.
        /// </summary>
        private static float _nextScan;
        /// <summary>
        /// True from sending a request until an answer or the timeout; while set, another key press
        /// sends no second request.
        /// </summary>
        private static bool _waiting;
        // The reason a reconfirm handed the camera back while it was still flying.
        private static string _revoke;

        /// <summary>
        /// Requires the config switch plus either bench mode or sanctuaries being on; a missing
        /// config entry reads as off.
        /// </summary>
        internal static bool Enabled =>
            Cfg.BuildCamEnabled != null && Cfg.BuildCamEnabled.Value
            && (BenchMode || WardSystem.SanctuaryOn);

        // Build anywhere with a crafting station when the sanctuary is not required.
        internal static bool BenchMode =>
            Cfg.BuildCamEnabled != null && Cfg.BuildCamEnabled.Value
            && Cfg.BuildCamRequireSanct != null && !Cfg.BuildCamRequireSanct.Value;

        // Only what this machine has loaded is checked here; the server asks the world data instead.
        private static bool BenchNear(Vector3 pos)
        {
            // Any exception from the lookup counts as no bench.
            try { return CraftingStation.HaveBuildStationInRange("$piece_workbench", pos) != null; }
            catch { return false; }
        }

        // Any combat, dealt or taken, blocks or ends the session.
        internal static void NoteCombat() { _lastCombat = Time.time; }

        /// <summary>
        /// Records combat like NoteCombat and, while a session is live, flags it so the next
        /// ExitReason ends it with the hit message.
        /// </summary>
        internal static void NoteHit()
        {
            _lastCombat = Time.time;
            if (Active)
                _hitPending = true;
        }

        /// <summary>
        /// Exit checks run first, then the request timeout, then the key, so a session that should
        /// end is closed before the key is read.
        /// </summary>
        internal static void Tick()
        {
            var local = Player.m_localPlayer;

            // A player who attacks counts as being in combat.
            if (!Active && local != null && EldenCompat.Present && local.InAttack())
                NoteCombat();

            if (Active)
            {
                // The return keeps the rest of this update, including the toggle key, from acting
                // on the same frame.
                if (GameAccess.KeyDown(KeyCode.Escape) || Menu.IsVisible() || ConfigPanel.IsOpen)
                {
                    Exit("bc_closed");
                    return;
                }

                // A non-null result is a translation key naming why the session ends.
                var gone = ExitReason(local);
                if (gone != null)
                    Exit(gone);
            }

            // A server that never answers must not leave the flag set or the key dies for good.
            if (_waiting && Time.time - _askedAt > 4f)
            {
                _waiting = false;
                GameAccess.Center(Translation.T("bc_why_server"));
            }

            // Without a player or a bound key there is nothing to toggle.
            if (local == null || Cfg.BuildCamKey == null || Cfg.BuildCamKey.Value == KeyCode.None)
                return;
            // Text input, a modal window or the config panel owns the keyboard, so the key is not
            // treated as a toggle.
            if (GameAccess.KeyboardBusy() || QolUi.Modal || ConfigPanel.IsOpen)
                return;
            if (!GameAccess.KeyDown(Cfg.BuildCamKey.Value))
                return;

            // The same key switches the camera off.
            if (Active)
            {
                Exit("bc_closed");
                return;
            }

            // Only one request may be outstanding; a press during the wait does nothing.
            if (_waiting)
                return;

            TryEnter(local);
        }

        /// <summary>
        /// Checks run in priority order and the first match wins. The revoke reason and the hit
        /// flag are cleared when returned, so each ends one session only. The hostile scan runs at
        /// most every 0.4 s: checked at 10.0, the next runs at 10.4 or later.
        /// </summary>
        private static string ExitReason(Player local)
        {
            if (local == null || local != _player || local.IsDead() || GameCamera.instance == null)
                return "bc_closed";
            if (_revoke != null)
            {
                var reason = _revoke;
                _revoke = null;
                return reason;
            }
            if (!Enabled)
                return "bc_exit_sanct";
            // Still inside if within the sanctuary entered, or in bench mode near a workbench
            // loaded on this machine.
            if (!(_ws != null && WardSystem.SanctuaryOn && WardSystem.IsSanctuary(_ws) && _ws.Contains(local.transform.position, 0f))
                && !(BenchMode && BenchNear(local.transform.position)))
                return BenchMode ? "bc_exit_bench" : "bc_exit_sanct";
            if (local.IsTeleporting() || local.IsAttached())
                return "bc_closed";
            if (_hitPending)
            {
                _hitPending = false;
                return "bc_exit_hit";
            }
            if (!HoldsHammer(local))
                return "bc_exit_tool";
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 0.4f;
                if (HostileNear(local))
                    return "bc_exit_enemy";
            }
            return null;
        }

        /// <summary>
        /// Cheap local checks come first; most failures show a centred message, while an active
        /// freecam, death, teleporting, being attached or swimming refuse silently.
        /// </summary>
        private static void TryEnter(Player local)
        {
            if (!Enabled) { GameAccess.Center(Translation.T("bc_why_off")); return; }
            // Two camera changes must never stack; the freecam test runs one.
            if (AdminFreecam.Active)
                return;
            if (local.IsDead() || local.IsTeleporting() || local.IsAttached() || local.IsSwimming())
                return;
            if (Time.time < _blockedUntil)
            { GameAccess.Center(Translation.T("bc_why_wait")); return; }
            // The combat window is at least one second: a setting of 0 still waits 1 s, and a
            // setting of 10 after a hit at t=100 refuses until t=110.
            if (Time.time - _lastCombat < Mathf.Max(1, Cfg.BuildCamCombatSeconds.Value))
            { GameAccess.Center(Translation.T("bc_why_combat")); return; }

            // Only looked up when sanctuaries are on; in bench mode it stays null and MoveCamera
            // has no field bound.
            var ws = WardSystem.SanctuaryOn ? WardSystem.SanctuaryAt(local.transform.position) : null;
            if (ws == null
                && !(BenchMode && BenchNear(local.transform.position)))
            { GameAccess.Center(Translation.T(BenchMode ? "bc_why_bench" : "bc_why_sanct")); return; }
            if (!HoldsHammer(local))
            { GameAccess.Center(Translation.T("bc_why_tool")); return; }
            if (HostileNear(local))
            { GameAccess.Center(Translation.T("bc_why_enemy")); return; }

            var cfg = ZNet.instance;
            // Without a network instance or RPC router nothing can be checked or sent, so the
            // press is dropped without a message.
            if (cfg == null || ZRoutedRpc.instance == null)
                return;

            // As the server there is no one to ask, so the local world is the truth.
            if (cfg.IsServer())
            {
                var reason = ServerCheck(local.transform.position, false);
                if (reason != null) { GameAccess.Center(Translation.T(reason)); return; }
                Enter(local, ws);
                return;
            }

            // Without the mod on the server the key does nothing at all, so a
            // silent wait would only teach the player that the mod is broken.
            if (!ConfigSync.ServerHasMod)
            { GameAccess.Center(Translation.T("bc_why_off")); return; }

            // The flag and timestamp are set before sending, so if there is no server peer nothing
            // goes out and Tick's timeout clears the wait with the server message.
            var pkg = new ZPackage();
            pkg.Write(true);
            _waiting = true;
            _askedAt = Time.time;
            var srv = cfg.GetServerPeer();
            if (srv != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(srv.m_uid, RpcReq, pkg);
        }

        /// <summary>
        /// Packages not sent by the server are ignored. A grant is rechecked locally because things
        /// may have changed during the round trip; a denial either shows its reason or, during a
        /// live session, is queued as the revoke reason.
        /// </summary>
        internal static void OnAnswer(long sender, ZPackage pkg)
        {
            try
            {
                if (pkg == null || !ServerAuth.FromServer(sender))
                    return;

                var granted = pkg.ReadBool();
                var reason = pkg.ReadString();
                var local = Player.m_localPlayer;

                if (granted)
                {
                    // The key was pressed while the question was on the wire, so
                    // the answer is for a request that no longer exists.
                    if (!_waiting || local == null)
                        return;

                    _waiting = false;
                    var ws = WardSystem.SanctuaryOn ? WardSystem.SanctuaryAt(local.transform.position) : null;
                    // Any local check that now fails hands the grant straight back with a release
                    // instead of entering.
                    if (!((ws != null || (BenchMode && BenchNear(local.transform.position))) && Enabled)
                        || !HoldsHammer(local) || HostileNear(local))
                    {
                        SendRelease();
                        return;
                    }
                    Enter(local, ws);
                    return;
                }

                // An empty reason falls back to the bench or sanctuary key for the current mode,
                // in either its exit or refusal form.
                _waiting = false;
                if (Active)
                    _revoke = string.IsNullOrEmpty(reason)
                        ? (BenchMode ? "bc_exit_bench" : "bc_exit_sanct")
                        : reason;
                else
                    GameAccess.Center(Translation.T(string.IsNullOrEmpty(reason)
                        ? (BenchMode ? "bc_why_bench" : "bc_why_sanct")
                        : reason));
            }
            catch (Exception e) { Plugin.Warn("Build camera answer: " + e.Message); }
        }

        /// <summary>
        /// Tells the server to drop this client's grant; it does nothing on the server itself,
        /// where entry never goes through a grant. Failures are swallowed.
        /// </summary>
        private static void SendRelease()
        {
            try
            {
                var net = ZNet.instance;
                if (net == null || net.IsServer() || ZRoutedRpc.instance == null)
                    return;
                var pkg = new ZPackage();
                pkg.Write(false);
                var srv = net.GetServerPeer();
                if (srv != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(srv.m_uid, RpcReq, pkg);
            }
            catch { }
        }

        /// <summary>
        /// Needs the camera and the free-fly field accessor; without them the grant that led here
        /// is released.
        /// </summary>
        private static void Enter(Player p, WardState ws)
        {
            var gc = GameCamera.instance;
            if (gc == null || FreeFly == null)
            { SendRelease(); return; }

            try
            {
                _player = p;
                _ws = ws;
                _hitPending = false;
                _vel = Vector3.zero;
                _revoke = null;

                var e = gc.transform.eulerAngles;
                _yaw = e.y;
                // Euler x runs from 0 to 360, so 350 becomes -10 and 30 stays 30 before clamping
                // to the pitch range.
                _pitch = Mathf.Clamp(e.x > 180 ? e.x - 360 : e.x, -89f, 89f);

                // Free fly takes over whatever mouse state a preview had set.
                if (FlyYaw != null) FlyYaw(gc) = e.y;
                if (FlyPitch != null) FlyPitch(gc) = _pitch;
                if (FlyVel != null) FlyVel(gc) = Vector3.zero;
                if (FlyLockon != null) FlyLockon(gc) = null;
                if (FlyTarget != null) FlyTarget(gc) = null;

                // The prefix keeps this camera where it is; the game drives the
                // vanilla one underneath from its own flag.
                if (!FreeFly(gc))
                    gc.ToggleFreeFly();

                // Set only after the toggle succeeds, so the patches take over from the next
                // camera update.
                Active = true;
                GameAccess.Center(Translation.T("bc_on", Cfg.BuildCamKey.Value.ToString()));
            }
            catch (Exception ex)
            {
                Plugin.Warn("Build camera could not start: " + ex.Message);
                // Marked live so that Exit turns free fly back off and releases the server grant.
                Active = true;
                Exit(null);
            }
        }

        /// <summary>
        /// Clears Active first and restores the camera. The cooldown starts from every exit; a
        /// missing or negative setting gives none.
        /// </summary>
        private static void Exit(string messageKey)
        {
            bool was = Active;
            Active = false;

            try
            {
                var gc = GameCamera.instance;
                // Toggles only while the game's free-fly flag is still on, so a second Exit cannot
                // switch free fly back on.
                if (gc != null && FreeFly != null && FreeFly(gc))
                    gc.ToggleFreeFly();
            }
            catch (Exception ex) { Plugin.Warn("Build camera could not stop cleanly: " + ex.Message); }

            _player = null;
            _ws = null;
            _vel = Vector3.zero;
            _blockedUntil = Time.time + Mathf.Max(0, Cfg.BuildCamCooldown != null ? Cfg.BuildCamCooldown.Value : 0);

            // A release is sent only when a session was running.
            if (was)
                SendRelease();

            if (!string.IsNullOrEmpty(messageKey))
                GameAccess.Center(Translation.T(messageKey));
        }

        // A hammer in the right hand; the left may hold nothing, a torch, a
        // shield or another build tool. Letting go of it sends the camera back.
        private static bool HoldsHammer(Player p)
        {
            try
            {
                var right = RightRef != null ? RightRef(p) : null;
                if (right == null || right.m_shared == null || right.m_shared.m_buildPieces == null)
                    return false;
                bool mason = right.m_shared.m_name == "$item_hammer"
                    || right.m_shared.m_buildPieces.name.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!mason)
                    return false;

                var left = LeftRef != null ? LeftRef(p) : null;
                if (left != null && left.m_shared != null
                    && left.m_shared.m_buildPieces == null
                    && left.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch
                    && left.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield)
                    return false;

                return true;
            }
            catch { return false; }
        }

        // A creature or a raider close enough to matter. Tamed things do not count.
        private static bool HostileNear(Player p)
        {
            // Radius is at least 10, defaulting to 40 when the setting is missing; distances are
            // compared squared, so 40 compares against 1600.
            float r = Mathf.Max(10, Cfg.BuildCamEnemyRadius != null ? Cfg.BuildCamEnemyRadius.Value : 40);
            float r2 = r * r;
            var me = p.transform.position;
            var all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c == null || c == p || c.IsDead())
                    continue;
                if ((c.transform.position - me).sqrMagnitude > r2)
                    continue;
                var other = c as Player;
                if (other != null)
                {
                    // Another player counts only when both have PvP switched on.
                    if (other.IsPVPEnabled() && p.IsPVPEnabled())
                        return true;
                    continue;
                }
                // Tamed creatures and anything without a MonsterAI are skipped before the enemy
                // test.
                if (c.IsTamed() || c.GetComponent<MonsterAI>() == null)
                    continue;
                if (BaseAI.IsEnemy(c, p))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// An exception from any check counts as no panel being open.
        /// </summary>
        private static bool PanelOpen()
        {
            try
            {
                if (Hud.IsPieceSelectionVisible())
                    return true;
                if (InventoryGui.IsVisible())
                    return true;
                if (Menu.IsActive())
                    return true;
            }
            catch { }
            return false;
        }

        private static bool Button(string name)
        {
            // An exception counts as the button not being held.
            try { return ZInput.GetButton(name); }
            catch { return false; }
        }

        // Flies the camera from mouse and movement buttons.
        internal static void MoveCamera(GameCamera gc, float dt)
        {
            // Called from the free-fly prefix; no session player or a non-positive dt leaves the
            // camera untouched.
            if (gc == null || dt <= 0 || _player == null)
                return;

            var t = gc.transform;

            // A panel up to press a piece or open a builder stops the flight, so
            // the hand can be used without the wheel turning the view underneath.
            if (PanelOpen())
            {
                _vel = Vector3.zero;
                return;
            }

            if (!Console.IsVisible() && !GameAccess.KeyboardBusy())
            {
                // Mouse movement scaled by the game's sensitivity; yaw is unbounded, pitch is
                // clamped.
                var md = ZInput.GetMouseDelta() * PlayerController.m_mouseSens;
                _yaw += md.x;
                _pitch += PlayerController.m_invertMouse ? md.y : -md.y;
                _pitch = Mathf.Clamp(_pitch, -89f, 89f);
            }

            var rot = Quaternion.Euler(_pitch, _yaw, 0f);

            var want = Vector3.zero;
            if (!GameAccess.KeyboardBusy())
            {
                var fwd = rot * Vector3.forward;
                var right = rot * Vector3.right;
                if (Button("Forward")) want += fwd;
                if (Button("Backward")) want -= fwd;
                if (Button("Right")) want += right;
                if (Button("Left")) want -= right;
                if (Button("Jump")) want += Vector3.up;
                if (Button("Crouch")) want -= Vector3.up;
                // Normalised only when longer than 1, so forward plus right (about 1.41) becomes 1
                // while a single direction stays 1 and diagonals are not faster.
                if (want.sqrMagnitude > 1f)
                    want.Normalize();
                want *= Speed * (Button("Run") ? FastFactor : 1f);
            }

            // Eases toward the target: at dt = 1/60 each frame covers about 17% of the gap, and dt
            // of 0.1 or more reaches it at once.
            _vel = Vector3.Lerp(_vel, want, Mathf.Clamp01(dt * 10f));
            var next = t.position + _vel * dt;

            // The hammer from above needs the whole yurt and then some, so the
            // leash is generous, but never an unlimited flight away.
            var centre = _player.transform.position;
            // At least 5, defaulting to 25; a point beyond the leash is pulled back onto the
            // sphere of that radius around the player.
            float reach = Mathf.Max(5, Cfg.BuildCamRadius != null ? Cfg.BuildCamRadius.Value : 25);
            var gap = next - centre;
            if (gap.sqrMagnitude > reach * reach)
                next = centre + gap.normalized * reach;

            // Never outside the field itself.
            if (_ws != null && !_ws.Contains(next, 0f))
            { next = t.position; _vel = Vector3.zero; }

            // Never below the land either.
            if (ZoneSystem.instance != null)
            {
                // Keeps the camera at least 0.5 above the ground height at the new position.
                float g = ZoneSystem.instance.GetGroundHeight(next);
                if (next.y < g + 0.5f)
                    next.y = g + 0.5f;
            }

            t.position = next;
            t.rotation = rot;
        }

        /// <summary>
        /// Clears server grants and any pending request, and ends a live session without a message.
        /// </summary>
        internal static void Reset()
        {
            Granted.Clear();
            _waiting = false;
            if (Active)
                Exit(null);
        }

        // --- Server side -------------------------------------------------------

        private static readonly HashSet<long> Granted = new HashSet<long>();
        /// <summary>
        /// Granted is copied here so ServerStep can remove entries while looping.
        /// </summary>
        private static readonly List<long> Scratch = new List<long>(8);
        /// <summary>
        /// Each accessor is null if the field is absent, and every use checks for that.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameCamera, bool> FreeFly = Ref<GameCamera, bool>("m_freeFly");
        private static readonly AccessTools.FieldRef<GameCamera, float> FlyYaw = Ref<GameCamera, float>("m_freeFlyYaw");
        private static readonly AccessTools.FieldRef<GameCamera, float> FlyPitch = Ref<GameCamera, float>("m_freeFlyPitch");
        private static readonly AccessTools.FieldRef<GameCamera, Vector3> FlyVel = Ref<GameCamera, Vector3>("m_freeFlyVel");
        private static readonly AccessTools.FieldRef<GameCamera, Transform> FlyLockon = Ref<GameCamera, Transform>("m_freeFlyLockon");
        private static readonly AccessTools.FieldRef<GameCamera, Transform> FlyTarget = Ref<GameCamera, Transform>("m_freeFlyTarget");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightRef = Ref<Humanoid, ItemDrop.ItemData>("m_rightItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftRef = Ref<Humanoid, ItemDrop.ItemData>("m_leftItem");

        private static float _nextServer;
        /// <summary>
        /// Built on the first server bench check from the prefab list; BenchRange holds each
        /// workbench prefab's build range by prefab hash.
        /// </summary>
        private static HashSet<int> _benchHashes;
        private static readonly Dictionary<int, float> BenchRange = new Dictionary<int, float>();
        private static readonly List<ZDO> BenchNearZdos = new List<ZDO>(256);
        private static readonly List<ZDO> BenchFarZdos = new List<ZDO>(16);

        /// <summary>
        /// Returns null instead of throwing when the field is missing.
        /// </summary>
        private static AccessTools.FieldRef<T, F> Ref<T, F>(string name)
        {
            try
            {
                return AccessTools.Field(typeof(T), name) != null
                    ? AccessTools.FieldRefAccess<T, F>(name) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Searches saved objects in the sectors around pos for workbench prefabs and matches on
        /// horizontal distance under build range plus 10: a range of 20 gives 30, so dx = 20, dz =
        /// 20 (800 &lt; 900) is found.
        /// </summary>
        private static bool BenchInWorldData(Vector3 pos)
        {
            if (ZDOMan.instance == null || ZNetScene.instance == null)
                return false;

            if (_benchHashes == null)
            {
                _benchHashes = new HashSet<int>();
                var prefabs = ZNetScene.instance.m_prefabs;
                for (int i = 0; i < prefabs.Count; i++)
                {
                    var cs = prefabs[i] != null ? prefabs[i].GetComponent<CraftingStation>() : null;
                    if (cs == null || cs.m_name != "$piece_workbench") continue;
                    int h = (prefabs[i]).name.GetStableHashCode();
                    _benchHashes.Add(h);
                    BenchRange[h] = cs.m_rangeBuild;
                }
            }

            // Read from ZDOMan rather than the server's own loaded objects.
            BenchNearZdos.Clear();
            BenchFarZdos.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(pos), SimulationDistance.OriginalDistance,
                BenchNearZdos, BenchFarZdos);

            bool found = false;
            for (int i = 0; i < BenchNearZdos.Count && !found; i++)
            {
                var z = BenchNearZdos[i];
                if (z == null || !_benchHashes.Contains(z.GetPrefab()))
                    continue;
                var at = z.GetPosition();
                float dx = pos.x - at.x, dz = pos.z - at.z;
                float r = BenchRange[z.GetPrefab()] + 10f;
                if (dx * dx + dz * dz < r * r)
                    found = true;
            }
            BenchNearZdos.Clear();
            BenchFarZdos.Clear();
            return found;
        }

        /// <summary>
        /// A false bool drops the sender's grant. A true one is checked at the peer's reference
        /// position against world data; the answer holds whether it passed and the reason, empty on
        /// success. Sender 0 and non-servers are ignored.
        /// </summary>
        internal static void OnRequest(long sender, ZPackage pkg)
        {
            try
            {
                var net = ZNet.instance;
                if (net == null || !net.IsServer() || sender == 0)
                    return;

                if (!pkg.ReadBool())
                {
                    Granted.Remove(sender);
                    return;
                }

                var peer = net.GetPeer(sender);
                var reason = peer == null ? "bc_why_off" : ServerCheck(peer.m_refPos, true);
                if (reason == null)
                    Granted.Add(sender);

                var ans = new ZPackage();
                ans.Write(reason == null);
                ans.Write(reason ?? "");
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAns, ans);
            }
            catch (Exception e) { Plugin.Warn("Build camera request: " + e.Message); }
        }

        // Once a second: anyone granted who no longer passes the check is told
        // to leave, so the server's copy of the world stays authoritative.
        internal static void ServerStep()
        {
            // Runs at most once a second; peers no longer connected are dropped without a message.
            var net = ZNet.instance;
            if (net == null || !net.IsServer() || Granted.Count == 0)
                return;
            if (Time.time < _nextServer) return;
            _nextServer = Time.time + 1f;

            Scratch.Clear();
            foreach (long uid in Granted) Scratch.Add(uid);

            for (int i = 0; i < Scratch.Count; i++)
            {
                var uid = Scratch[i];
                var peer = net.GetPeer(uid);
                if (peer == null)
                { Granted.Remove(uid); continue; }

                if (ServerCheck(peer.m_refPos, true) == null)
                    continue;

                Granted.Remove(uid);
                var pk = new ZPackage();
                pk.Write(false);
                pk.Write(BenchMode ? "bc_exit_bench" : "bc_exit_sanct");
                ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcAns, pk);
            }
        }

        // Sanctuary or bench, whichever the settings allow.
        // `remote` reads what the server has saved about another player, since
        // that player's own sanctuary list is not on this machine.
        private static string ServerCheck(Vector3 pos, bool remote)
        {
            // Null means allowed. A sanctuary is tried first, then a bench if bench mode is on;
            // otherwise the reason names what was missing.
            if (Cfg.BuildCamEnabled == null || !Cfg.BuildCamEnabled.Value) return "bc_why_off";
            if (!BenchMode && !WardSystem.SanctuaryOn) return "bc_why_off";
            if (WardSystem.SanctuaryOn)
            {
                bool inSanctuary = remote ? WardSystem.SanctuaryInWorldData(pos) : WardSystem.InSanctuary(pos);
                if (inSanctuary) return null;
            }
            if (BenchMode)
                return (remote ? BenchInWorldData(pos) : BenchNear(pos)) ? null : "bc_why_bench";
            return "bc_why_sanct";
        }
    }

    /// <summary>
    /// While the build camera is live, the prefix returns false so the vanilla free-fly update is
    /// skipped and MoveCamera moves the camera instead.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateFreeFly")]
    internal static class BuildCamMovePatch
    {
        // The build camera moves itself; the vanilla free fly is skipped meanwhile.
        [HarmonyPriority(600)]
        private static bool Prefix(GameCamera __instance, float dt)
        {
            if (!BuildCam.Active)
                return true;

            // Exceptions from MoveCamera are swallowed; the vanilla update is still skipped for
            // that frame.
            try { BuildCam.MoveCamera(__instance, dt); }
            catch { }
            return false;
        }
    }

    // While the build camera is up, the game is told it is not in free fly.
    [HarmonyPatch(typeof(GameCamera), "InFreeFly")]
    internal static class BuildCamInputPatch
    {
        /// <summary>
        /// Reports false while a session is live so the game does not treat the player as being in
        /// free fly.
        /// </summary>
        private static void Postfix(ref bool __result) { if (BuildCam.Active) __result = false; }
    }

    internal static class BuildCamFind
    {
        /// <summary>
        /// Among methods declared on the type itself with that name, the one with most parameters
        /// wins; on a tie the first found stays, and no match or an error gives null.
        /// </summary>
        internal static MethodBase Method(Type type, string name)
        {
            try
            {
                // Every overload of the name; the one with the most parameters wins.
                MethodBase best = null;
                foreach (var candidate in type.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
                    if (candidate.Name == name
                        && (best == null || candidate.GetParameters().Length > best.GetParameters().Length))
                        best = candidate;
                return best;
            }
            catch { return null; }
        }
    }

    internal static class BuildCamControls
    {
        private static readonly MethodBase SetControls = BuildCamFind.Method(typeof(Player), "SetControls");
        private static System.Reflection.ParameterInfo[] _params;
        private static object[] _args;
        private static readonly object BoxedZero = Vector3.zero;
        private static readonly object BoxedFalse = false;

        /// <summary>
        /// Calls SetControls through reflection with every argument at its type's default,
        /// unwrapping by-ref types first. Parameters and the argument array are cached on the first
        /// call and reused, and any failure is ignored.
        /// </summary>
        internal static void Zero(Player p)
        {
            if (p == null || SetControls == null)
                return;

            try
            {
                // Every parameter is driven with its own default.
                if (_params == null)
                {
                    _params = SetControls.GetParameters();
                    _args = new object[_params.Length];
                }
                for (int i = 0; i < _params.Length; i++)
                {
                    var t = _params[i].ParameterType;
                    if (t.IsByRef)
                        t = t.GetElementType();
                    FillDefault(t, i);
                }
                SetControls.Invoke(p, _args);
            }
            catch { }
        }

        // Vector3.zero and false are boxed once instead of being re-boxed each call.
        private static void FillDefault(Type t, int i)
        {
            if (t == typeof(Vector3)) { _args[i] = BoxedZero; return; }
            if (t == typeof(bool)) { _args[i] = BoxedFalse; return; }
            _args[i] = t.IsValueType ? Activator.CreateInstance(t) : null;
        }
    }
}
