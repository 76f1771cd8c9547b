/*
 * Runs a free camera for the local player when config and edit rights allow it. Tick drives it: it
 * leaves the mode when it can no longer hold, toggles it on the configured key, keeps the body
 * behind the camera and restores god mode after a delay. Every quarter second it also hides or
 * shows other players by a flag stored on their ZDO. Enter saves the body, HUD and map state and
 * switches the game's free-fly camera on, and Exit puts all of it back. The Harmony patches below
 * read Active to take over the flight and to freeze food, stats and status effects.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Free camera (noclip) for those allowed to edit. It flies with the game's movement buttons,
    // the mouse to look, Jump/Crouch to go up and down and Run for speed. The body trails the camera,
    // invisible, without colliders and in god and ghost mode. Other players see nothing of it.
    internal static class AdminFreecam
    {
        /// <summary>
        /// True from a successful Enter until Exit; the patches and IsHidden read it.
        /// </summary>
        internal static bool Active;

        /// <summary>
        /// The same string hashed the same way gives every client the key of the hidden flag on a
        /// player's ZDO.
        /// </summary>
        internal static readonly int HiddenHash = "Cynotix.UQ.Hidden".GetStableHashCode();

        /// <summary>
        /// Tick leaves the mode as soon as the local player is no longer this one.
        /// </summary>
        private static Player _player;
        /// <summary>
        /// _pos through _kinematic hold what Enter found, so Exit can put it back.
        /// </summary>
        private static Vector3 _pos;
        private static Quaternion _rot;
        private static bool _god;
        private static bool _ghost;
        private static bool _hud;
        private static bool _public;
        private static bool _kinematic;
        /// <summary>
        /// A value of -1 means no god mode restore is waiting; a positive value is the Time.time
        /// when Tick restores _god.
        /// </summary>
        private static float _godUntil = -1f;
        private static bool _godToRestore;
        /// <summary>
        /// The next Time.time at which ScanOthers runs.
        /// </summary>
        private static float _nextScan;

        // The game's whole free-fly camera is in private fields, so it is reached through fast
        // reflection instead of being copied and kept in step with whatever the game changes later.
        private static readonly AccessTools.FieldRef<GameCamera, bool> FreeFly = Ref<GameCamera, bool>("m_freeFly");
        private static readonly AccessTools.FieldRef<GameCamera, float> FlyYaw = Ref<GameCamera, float>("m_freeFlyYaw");
        private static readonly AccessTools.FieldRef<GameCamera, float> FlyPitch = Ref<GameCamera, float>("m_freeFlyPitch");
        private static readonly AccessTools.FieldRef<GameCamera, Vector3> FlyVel = Ref<GameCamera, Vector3>("m_freeFlyVel");
        private static readonly AccessTools.FieldRef<GameCamera, Transform> FlyLockon = Ref<GameCamera, Transform>("m_freeFlyLockon");
        private static readonly AccessTools.FieldRef<GameCamera, Transform> FlyTarget = Ref<GameCamera, Transform>("m_freeFlyTarget");
        /// <summary>
        /// Follow and Exit overwrite it with the body's current height, so the stored air altitude
        /// never sits above the body.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> MaxAir = Ref<Character, float>("m_maxAirAltitude");
        /// <summary>
        /// Internal because FreecamEffectsPatch uses it to find out whose status effects are
        /// updating.
        /// </summary>
        internal static readonly AccessTools.FieldRef<SEMan, Character> SemanCharacter = Ref<SEMan, Character>("m_character");

        /// <summary>
        /// Units per second; holding Run multiplies it by FastFactor, so 7 becomes 21.
        /// </summary>
        internal const float WalkSpeed = 7f;
        internal const float FastFactor = 3f;
        /// <summary>
        /// The mod's own look angles and velocity. Enter seeds them from the camera, and MoveCamera
        /// changes them.
        /// </summary>
        private static float _yaw;
        private static float _pitch;
        private static Vector3 _vel;

        /// <summary>
        /// Returns null when the field does not exist or access throws, so every use checks for
        /// null and that step is skipped.
        /// </summary>
        private static AccessTools.FieldRef<T, F> Ref<T, F>(string name)
        {
            try { return AccessTools.Field(typeof(T), name) != null ? AccessTools.FieldRefAccess<T, F>(name) : null; }
            catch { return null; }
        }

        /// <summary>
        /// True while the local player flies or any other player is currently hidden.
        /// </summary>
        internal static bool AnyHidden => Active || Hidden.Count > 0;

        /// <summary>
        /// The local player's answer comes from Active and never from the set. The count check
        /// skips the lookup when nobody is hidden.
        /// </summary>
        internal static bool IsHidden(Player p)
        {
            if (p == null) return false;
            if (p == Player.m_localPlayer) return Active;
            return Hidden.Count > 0 && Hidden.Contains(p);
        }

        /// <summary>
        /// Needs the config entry, its value and edit rights. Losing any of these mid-flight makes
        /// Tick leave the mode.
        /// </summary>
        private static bool Allowed => Cfg.FreecamEnabled != null && Cfg.FreecamEnabled.Value && ConfigSync.LocalCanEdit;

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            // The character is only restored if the same player still exists; otherwise only the
            // camera, HUD, map and components are reset.
            if (Active && (p == null || p != _player || p.IsDead() || !Allowed || GameCamera.instance == null))
                Exit(p != null && p == _player);
            if (Active && (GameAccess.KeyDown(KeyCode.Escape) || Menu.IsVisible() || ConfigPanel.IsOpen))
                Exit(p != null && p == _player); // never fight with the menus over the mouse

            // The key is ignored while typing, during a modal or with the config panel open, so it
            // cannot fire by accident.
            if (p != null && Cfg.FreecamKey != null && Cfg.FreecamKey.Value != KeyCode.None
                && !GameAccess.KeyboardBusy() && !QolUi.Modal && !ConfigPanel.IsOpen && GameAccess.KeyDown(Cfg.FreecamKey.Value))
            {
                if (Active) Exit(true);
                else if (Allowed && !p.IsDead() && !p.IsTeleporting()) Enter(p);
            }

            // While not flying, a hidden flag left on the own ZDO is cleared, at most every two
            // seconds.
            if (Active) Follow(p);
            else if (p != null) ClearOwnFlag(p);

            // Example: Exit at Time.time 100 sets _godUntil to 103. The first Tick after 103 sets
            // god mode back to the value saved by Enter.
            if (_godUntil > 0f && Time.time > _godUntil)
            {
                _godUntil = -1f;
                if (_godToRestore && p != null && p == _player) p.SetGodMode(_god);
                _godToRestore = false;
            }

            if (Time.time >= _nextScan)
            {
                // Scanning four times a second is enough to follow other players' flags without
                // scanning every frame.
                _nextScan = Time.time + 0.25f;
                ScanOthers(p);
            }
        }

        // ---------- enter / leave ----------

        private static readonly List<Collider> Colliders = new List<Collider>(16);
        /// <summary>
        /// These lists hold only the components Enter itself turned off, so Exit turns back on
        /// exactly those and no others.
        /// </summary>
        private static readonly List<Renderer> Renderers = new List<Renderer>(64);

        private static void Enter(Player p)
        {
            GameCamera gc = GameCamera.instance;
            if (gc == null || FreeFly == null) return;
            try
            {
                _player = p;
                // where the body goes back to when the camera is left
                _pos = p.transform.position;
                _rot = p.transform.rotation;
                // Within three seconds of the last flight, god mode is still the forced true, so
                // reading it now would lose the saved value.
                if (_godUntil > 0f)
                {
                    // The god mode of the last flight is still waiting to be restored; keep the saved value.
                    _godUntil = -1f;
                    _godToRestore = false;
                }
                else _god = p.InGodMode();
                _ghost = p.InGhostMode();
                p.SetGodMode(true);
                p.SetGhostMode(true);
                Rigidbody body = WardSystem.CharBody != null ? WardSystem.CharBody(p) : null;
                if (body != null)
                {
                    // _kinematic stores the body's useGravity, which Exit sets back.
                    _kinematic = body.useGravity;
                    body.linearVelocity = Vector3.zero;
                    body.useGravity = false; // the body follows the camera without falling
                }
                Colliders.Clear();
                // Already disabled colliders are skipped, so Exit does not turn on ones that were
                // off before.
                foreach (Collider c in p.GetComponentsInChildren<Collider>()) // so the camera cannot collide with it either
                {
                    if (c == null || !c.enabled) continue;
                    c.enabled = false;
                    Colliders.Add(c);
                }
                Renderers.Clear();
                foreach (Renderer rd in p.GetComponentsInChildren<Renderer>()) // nobody around should see the body
                {
                    if (rd == null || !rd.enabled) continue;
                    rd.enabled = false;
                    Renderers.Add(rd);
                }
                SetOwnFlag(p, true);
                if (ZNet.instance != null)
                {
                    _public = ZNet.instance.IsReferencePositionPublic();
                    ZNet.instance.SetPublicReferencePosition(false); // off the other players' maps
                }
                if (Hud.instance != null)
                {
                    _hud = Hud.instance.m_userHidden;
                    Hud.instance.m_userHidden = true;
                }
                Vector3 e = gc.transform.eulerAngles;
                _yaw = e.y;
                // Euler x comes in as 0 to 360. For example, 350 becomes -10 and 30 stays 30, and
                // the result is limited to ±89 as in MoveCamera.
                _pitch = Mathf.Clamp(e.x > 180f ? e.x - 360f : e.x, -89f, 89f);
                _vel = Vector3.zero;
                if (FlyYaw != null) FlyYaw(gc) = e.y; // so the camera stays put while it switches over
                if (FlyPitch != null) FlyPitch(gc) = _pitch;
                if (FlyVel != null) FlyVel(gc) = Vector3.zero;
                if (FlyLockon != null) FlyLockon(gc) = null;
                if (FlyTarget != null) FlyTarget(gc) = null;
                // ToggleFreeFly flips the state, so it is only called when free-fly is still off.
                if (!FreeFly(gc)) gc.ToggleFreeFly(); // switches the game to its own free-fly camera
                Active = true;
                GameAccess.Center(Translation.T("fc_on", Cfg.FreecamKey.Value.ToString()));
            }
            catch (Exception ex)
            {
                Plugin.Warn("Free camera could not start: " + ex.Message);
                Active = true; // so Exit does the full cleanup
                Exit(true);
            }
        }

        /// <summary>
        /// Active is cleared first, so the patches stop at once even if a later step throws.
        /// </summary>
        private static void Exit(bool restoreCharacter)
        {
            Active = false;
            Player p = _player;
            try
            {
                GameCamera gc = GameCamera.instance;
                // Checked first because ToggleFreeFly would turn free-fly back on if it were
                // already off.
                if (gc != null && FreeFly != null && FreeFly(gc)) gc.ToggleFreeFly();
                if (Hud.instance != null) Hud.instance.m_userHidden = _hud;
                if (ZNet.instance != null) ZNet.instance.SetPublicReferencePosition(_public);
                // Components whose objects were destroyed meanwhile are skipped by the null
                // checks.
                for (int i = 0; i < Colliders.Count; i++)
                    if (Colliders[i] != null) Colliders[i].enabled = true;
                for (int i = 0; i < Renderers.Count; i++)
                    if (Renderers[i] != null) Renderers[i].enabled = true;
                Colliders.Clear();
                Renderers.Clear();
                if (restoreCharacter && p != null)
                {
                    Rigidbody body = WardSystem.CharBody != null ? WardSystem.CharBody(p) : null;
                    WardSystem.Move(p, _pos);
                    p.transform.rotation = _rot;
                    if (body != null)
                    {
                        body.rotation = _rot;
                        body.useGravity = _kinematic;
                        // Unity does not support setting the velocity of a kinematic body, so
                        // velocity is reset only on a non-kinematic one.
                        if (!body.isKinematic) body.linearVelocity = Vector3.zero;
                    }
                    // The air altitude is set to the landing height, the same as in Follow.
                    if (MaxAir != null) MaxAir(p) = _pos.y;
                    p.SetGhostMode(_ghost);
                    SetOwnFlag(p, false);
                    _godToRestore = true; // god mode stays on a few seconds after landing
                    _godUntil = Time.time + 3f;
                }
            }
            catch (Exception ex)
            {
                Plugin.Warn("Free camera could not stop cleanly: " + ex.Message);
            }
        }

        // ---------- movement ----------

        // Reads one of the game's buttons; false if it cannot be read.
        private static bool Button(string name)
        {
            try { return ZInput.GetButton(name); }
            catch { return false; }
        }

        // Turns the camera with the mouse and flies it with the game's movement buttons.
        internal static void MoveCamera(GameCamera gc, float dt)
        {
            // Nothing moves with a missing camera or a zero or negative frame time.
            if (gc == null || dt <= 0f) return;
            Transform t = gc.transform;

            // With the console open or the keyboard busy, the look stays fixed while the camera
            // still drifts with the current velocity.
            if (!Console.IsVisible() && !GameAccess.KeyboardBusy())
            {
                Vector2 mouse = ZInput.GetMouseDelta() * PlayerController.m_mouseSens;
                _yaw += mouse.x;
                // Mouse up normally lowers pitch, which looks up; the game's invert setting flips
                // the sign.
                _pitch += PlayerController.m_invertMouse ? mouse.y : -mouse.y;
                _pitch = Mathf.Clamp(_pitch, -89f, 89f);
            }
            Quaternion rot = Quaternion.Euler(_pitch, _yaw, 0f);

            Vector3 dir = Vector3.zero;
            if (!GameAccess.KeyboardBusy())
            {
                Vector3 fwd = rot * Vector3.forward;
                Vector3 right = rot * Vector3.right;
                if (Button("Forward")) dir += fwd;
                if (Button("Backward")) dir -= fwd;
                if (Button("Right")) dir += right;
                if (Button("Left")) dir -= right;
                if (Button("Jump")) dir += Vector3.up;
                if (Button("Crouch")) dir -= Vector3.up;
                // Normalizing only above length 1 keeps diagonals from being faster: Forward plus
                // Right has length √2 and becomes 1, while a single button stays 1.
                if (dir.sqrMagnitude > 1f) dir.Normalize();
                // Example: Forward alone gives 7 units per second, and Forward with Run gives 21.
                dir *= WalkSpeed * (Button("Run") ? FastFactor : 1f);
            }
            // The blend factor dt*10 is about 0.17 at 60 fps, so velocity closes about a sixth of
            // the gap each frame. At dt of 0.1 or more it jumps straight to the target.
            _vel = Vector3.Lerp(_vel, dir, Mathf.Clamp01(dt * 10f));
            // Velocity is in units per second, so multiplying by dt keeps the speed the same at
            // any frame rate.
            t.position += _vel * dt;
            t.rotation = rot;
        }

        private static void Follow(Player p)
        {
            GameCamera gc = GameCamera.instance;
            if (p == null || gc == null) return;
            Transform t = gc.transform;
            // Looking straight down points forward downward, so this puts the body three units
            // above the camera.
            Vector3 body = t.position - t.forward * 3f; // the body trails just behind the camera
            WardSystem.Move(p, body);
            if (MaxAir != null) MaxAir(p) = body.y;
        }

        // ---------- being visible to the others ----------

        private static void SetOwnFlag(Player p, bool hidden)
        {
            // Only the owner of the ZDO writes, and only when the value changes, so an unchanged
            // flag causes no write.
            ZNetView nv = WardSystem.CharNView != null ? WardSystem.CharNView(p) : null;
            ZDO z = nv != null && nv.IsValid() && nv.IsOwner() ? nv.GetZDO() : null;
            if (z != null && z.GetBool(HiddenHash, false) != hidden) z.Set(HiddenHash, hidden);
        }

        private static float _flagCheck;

        private static void ClearOwnFlag(Player p)
        {
            if (Time.time < _flagCheck) return;
            // Throttled to once every two seconds because Tick calls it every frame while not
            // flying.
            _flagCheck = Time.time + 2f; // clears a flag that was left behind
            SetOwnFlag(p, false);
        }

        /// <summary>
        /// Players whose flag was seen, mapped to the renderers and colliders this code disabled on
        /// them.
        /// </summary>
        private static readonly HashSet<Player> Hidden = new HashSet<Player>();
        private static readonly Dictionary<Player, List<Renderer>> HiddenRenderers = new Dictionary<Player, List<Renderer>>();
        private static readonly Dictionary<Player, List<Collider>> HiddenColliders = new Dictionary<Player, List<Collider>>();
        /// <summary>
        /// Hidden is copied first because Show removes entries from it during the loop.
        /// </summary>
        private static readonly List<Player> Scratch = new List<Player>(8);

        private static void ScanOthers(Player local)
        {
            List<Player> list = Player.GetAllPlayers();
            Scratch.Clear();
            foreach (Player hidden in Hidden) Scratch.Add(hidden);
            for (int i = 0; i < Scratch.Count; i++) // forget the ones that left, and the ones that came back
            {
                Player p = Scratch[i];
                // A player is shown again when gone, no longer in the player list, or no longer
                // flagged.
                if (p == null || !list.Contains(p) || !Flag(p)) Show(p);
            }
            for (int i = 0; i < list.Count; i++)
            {
                Player p = list[i];
                if (p == null || p == local) continue;
                // Hide runs on every scan for a flagged player. Components it already disabled are
                // skipped as disabled, so each one is recorded once.
                if (Flag(p)) Hide(p);
            }
        }

        private static bool Flag(Player p)
        {
            if (p == null) return false;
            ZNetView nv = WardSystem.CharNView != null ? WardSystem.CharNView(p) : null;
            // Reading the flag needs no ownership, unlike SetOwnFlag.
            ZDO z = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            return z != null && z.GetBool(HiddenHash, false);
        }

        private static void Hide(Player p)
        {
            Hidden.Add(p);
            // The lists persist across scans, so parts that appear on the player later are added
            // to the same lists.
            if (!HiddenRenderers.TryGetValue(p, out List<Renderer> rl)) { rl = new List<Renderer>(32); HiddenRenderers[p] = rl; }
            if (!HiddenColliders.TryGetValue(p, out List<Collider> cl)) { cl = new List<Collider>(8); HiddenColliders[p] = cl; }
            foreach (Renderer rd in p.GetComponentsInChildren<Renderer>())
            {
                if (rd == null || !rd.enabled) continue;
                rd.enabled = false;
                rl.Add(rd);
            }
            foreach (Collider c in p.GetComponentsInChildren<Collider>()) // so nothing bumps into the hidden body
            {
                if (c == null || !c.enabled) continue;
                c.enabled = false;
                cl.Add(c);
            }
        }

        private static void Show(Player p)
        {
            Hidden.Remove(p);
            if (p != null && HiddenRenderers.TryGetValue(p, out List<Renderer> rl))
                for (int i = 0; i < rl.Count; i++)
                    if (rl[i] != null) rl[i].enabled = true;
            if (p != null && HiddenColliders.TryGetValue(p, out List<Collider> cl))
                for (int i = 0; i < cl.Count; i++)
                    if (cl[i] != null) cl[i].enabled = true;
            // Unity's == treats a destroyed player as null. ReferenceEquals still lets its
            // dictionary entries be removed, while its components are left alone.
            if (!ReferenceEquals(p, null)) { HiddenRenderers.Remove(p); HiddenColliders.Remove(p); }
        }
    }

    // Hidden players get no health bar or name above their head.
    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    internal static class FreecamEnemyHudPatch
    {
        private static void Postfix(Character c, ref bool __result)
        {
            // Only a true result for a hidden player is changed, so other characters' bars are
            // unaffected.
            if (__result && c is Player && AdminFreecam.IsHidden((Player)c)) __result = false;
        }
    }

    // Food and stats of the local player stand still while the free camera runs.
    [HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class FreecamFoodPatch
    {
        /// <summary>
        /// Returning false skips the game's method, but only for the local player during flight.
        /// </summary>
        private static bool Prefix(Player __instance) => !AdminFreecam.Active || __instance != Player.m_localPlayer;
    }

    [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })]
    internal static class FreecamStatsPatch
    {
        private static bool Prefix(Player __instance) => !AdminFreecam.Active || __instance != Player.m_localPlayer;
    }

    // The local player's status effects are paused while the free camera runs.
    [HarmonyPatch(typeof(SEMan), "Update")]
    internal static class FreecamEffectsPatch
    {
        private static bool Prefix(SEMan __instance)
        {
            // If the field could not be found, status effects update as usual.
            if (!AdminFreecam.Active || AdminFreecam.SemanCharacter == null) return true;
            try { return AdminFreecam.SemanCharacter(__instance) != Player.m_localPlayer; }
            catch (Exception ex) { ErrorGuards.Once("p:FreecamEffects", "Freecam effects: " + ex.Message); return true; }
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateFreeFly")]
    internal static class FreecamMovePatch
    {
        private static bool Prefix(GameCamera __instance, float dt)
        {
            if (!AdminFreecam.Active) return true;
            try { AdminFreecam.MoveCamera(__instance, dt); } catch { }
            // Errors in MoveCamera are swallowed, and the stock flight stays off for that frame.
            return false; // the mod's own flight replaces the stock one
        }
    }
}
