using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // =====================================================================
    // Admin Free Camera (staff only) for screenshots and moderation.
    // The local camera flies freely. The character is invulnerable,
    // intangible and invisible while you fly. It is carried along behind
    // the lens and put back where you entered when you exit. A ZDO flag
    // marks the character as hidden, and other clients running this mod
    // hide every player that carries the flag.
    internal static class AdminFreecam
    {
        /// <summary>
        /// Other clients test this key, so every client must hash the same string.
        /// </summary>
        internal static readonly int HiddenHash = "Cynotix.UQ.Hidden".GetStableHashCode();

        internal static bool Active;
        private static Player _player;
        private static Vector3 _pos;
        private static Quaternion _rot;
        private static bool _god, _ghost, _hud, _public, _kinematic;
        private static float _godUntil = -1f;   // god stays on for a short grace period after exit
        private static bool _godToRestore;
        private static readonly List<Collider> Colliders = new List<Collider>(16);
        private static readonly List<Renderer> Renderers = new List<Renderer>(64);
        private static readonly HashSet<Player> Hidden = new HashSet<Player>();
        private static readonly Dictionary<Player, List<Renderer>> HiddenRenderers = new Dictionary<Player, List<Renderer>>();
        private static readonly Dictionary<Player, List<Collider>> HiddenColliders = new Dictionary<Player, List<Collider>>();
        private static readonly List<Player> Scratch = new List<Player>(8);
        private static float _nextScan;
        internal const float WalkSpeed = 7f;
        internal const float FastFactor = 3f;
        private static float _yaw;
        private static float _pitch;
        private static Vector3 _vel;

        // GameCamera free-fly internals. Ref() returns null when the game
        // renames them so a new build still loads; the mode then stays off.
        private static readonly AccessTools.FieldRef<GameCamera, bool> FreeFly = Ref<GameCamera, bool>("m_freeFly");
        private static readonly AccessTools.FieldRef<GameCamera, float> FlyYaw = Ref<GameCamera, float>("m_freeFlyYaw");
        private static readonly AccessTools.FieldRef<GameCamera, float> FlyPitch = Ref<GameCamera, float>("m_freeFlyPitch");
        private static readonly AccessTools.FieldRef<GameCamera, Vector3> FlyVel = Ref<GameCamera, Vector3>("m_freeFlyVel");
        private static readonly AccessTools.FieldRef<GameCamera, Transform> FlyLockon = Ref<GameCamera, Transform>("m_freeFlyLockon");
        private static readonly AccessTools.FieldRef<GameCamera, Transform> FlyTarget = Ref<GameCamera, Transform>("m_freeFlyTarget");
        private static readonly AccessTools.FieldRef<Character, float> MaxAir = Ref<Character, float>("m_maxAirAltitude");
        internal static readonly AccessTools.FieldRef<SEMan, Character> SemanCharacter = Ref<SEMan, Character>("m_character");

        private static AccessTools.FieldRef<T, F> Ref<T, F>(string name)
        {
            try
            {
                return (AccessTools.Field(typeof(T), name) != null) ? AccessTools.FieldRefAccess<T, F>(name) : null;
            }
            catch { return null; }
        }

        internal static bool IsHidden(Player p)
        {
            if (p == null) return false;
            // The local player counts as hidden exactly while its own free camera is on, whatever
            // its ZDO says.
            if (p == Player.m_localPlayer) return Active;
            // The Count test skips the hash lookup in the usual case where nobody is hidden.
            return Hidden.Count > 0 && Hidden.Contains(p);
        }

        private static bool Allowed => Cfg.FreecamEnabled != null && Cfg.FreecamEnabled.Value && ConfigSync.LocalCanEdit;

        internal static void Tick()
        {
            Player local = Player.m_localPlayer;
            // A dead, swapped or missing player, lost rights or a missing camera all end the mode.
            // Character state is restored only when the same player is still here.
            if (Active && (local == null || local != _player || local.IsDead() || !Allowed || GameCamera.instance == null))
                Exit(local != null && local == _player);
            // Escape and any menu also end the mode, so the camera is never left flying behind a
            // menu.
            if (Active && (GameAccess.KeyDown(KeyCode.Escape) || Menu.IsVisible() || ConfigPanel.IsOpen))
                Exit(local != null && local == _player);

            if (local != null && Cfg.FreecamKey != null && Cfg.FreecamKey.Value != KeyCode.None
                && !GameAccess.KeyboardBusy() && !QolUi.Modal && !ConfigPanel.IsOpen && GameAccess.KeyDown(Cfg.FreecamKey.Value))
            {
                // The key toggles. Entry is refused while dead or teleporting.
                if (Active) Exit(true);
                else if (Allowed && !local.IsDead() && !local.IsTeleporting()) Enter(local);
            }

            if (Active) Follow(local);
            else if (local != null) ClearOwnFlag(local);

            if (_godUntil > 0f && Time.time > _godUntil)
            {
                // Grace period over with no new free camera to reuse the flag:
                // god mode belongs to the character now, restore it.
                _godUntil = -1f;
                // God mode is restored only for the same character that entered. Otherwise the
                // pending restore is simply dropped.
                if (_godToRestore && local != null && local == _player) local.SetGodMode(_god);
                _godToRestore = false;
            }

            if (Time.time >= _nextScan)
            {
                // Other players are rescanned every 0.25 s, so hiding reacts within about a
                // quarter second.
                _nextScan = Time.time + 0.25f;
                ScanOthers(local);
            }
        }

        private static void Enter(Player p)
        {
            GameCamera gc = GameCamera.instance;
            if (gc == null || FreeFly == null) return;
            try
            {
                _player = p;
                _pos = p.transform.position;
                _rot = p.transform.rotation;
                // Re-entering inside the grace period must not read god mode from the character.
                // It is still forced on by the last entry, so reading it would keep god mode on
                // for good after the next exit.
                if (_godUntil > 0f)
                {
                    // Coming from the grace period: _god still holds the
                    // character's real state from the previous entry.
                    _godUntil = -1f;
                    _godToRestore = false;
                }
                else _god = p.InGodMode();
                _ghost = p.InGhostMode();
                p.SetGodMode(true);             // nothing can hurt the body
                p.SetGhostMode(true);           // mobs ignore it

                Rigidbody body = WardSystem.CharBody != null ? WardSystem.CharBody(p) : null;
                if (body != null)
                {
                    // _kinematic holds the body's gravity setting, which Exit puts back. Gravity
                    // is off while flying so the carried body does not drop.
                    _kinematic = body.useGravity;
                    body.linearVelocity = Vector3.zero;
                    body.useGravity = false;
                }

                Colliders.Clear();
                foreach (Collider c in p.GetComponentsInChildren<Collider>())
                    if (c != null && c.enabled) { c.enabled = false; Colliders.Add(c); }
                Renderers.Clear();
                foreach (Renderer r in p.GetComponentsInChildren<Renderer>())
                    if (r != null && r.enabled) { r.enabled = false; Renderers.Add(r); }

                SetOwnFlag(p, true);
                if (ZNet.instance != null)
                {
                    // The reference position is made private for the flight and the previous
                    // choice is restored on exit.
                    _public = ZNet.instance.IsReferencePositionPublic();
                    ZNet.instance.SetPublicReferencePosition(false);
                }
                if (Hud.instance != null)
                {
                    _hud = Hud.instance.m_userHidden;
                    Hud.instance.m_userHidden = true;
                }

                // Seed the fly angles from the current camera so entering the
                // mode never jumps.
                Vector3 e = gc.transform.eulerAngles;
                _yaw = e.y;
                // Euler x runs from 0 to 360. Folding it to signed degrees keeps the clamp
                // correct: 350 becomes -10, not 89.
                _pitch = Mathf.Clamp(e.x > 180f ? e.x - 360f : e.x, -89f, 89f);
                _vel = Vector3.zero;
                if (FlyYaw != null) FlyYaw(gc) = e.y;
                if (FlyPitch != null) FlyPitch(gc) = _pitch;
                if (FlyVel != null) FlyVel(gc) = Vector3.zero;
                if (FlyLockon != null) FlyLockon(gc) = null;
                if (FlyTarget != null) FlyTarget(gc) = null;
                // Free fly is only turned on if it is not already on, since the call toggles it.
                if (!FreeFly(gc)) gc.ToggleFreeFly();

                Active = true;
                GameAccess.Center(Translation.T("fc_on", Cfg.FreecamKey.Value.ToString()));
            }
            catch (Exception ex)
            {
                Plugin.Warn("Free camera could not start: " + ex.Message);
                // Active is set so Exit runs its full undo for whatever Enter had already changed
                // before it threw.
                Active = true;
                Exit(true);
            }
        }

        private static void Exit(bool restoreCharacter)
        {
            // Active is cleared first, so the mode is over even if the restore below throws.
            Active = false;
            Player p = _player;
            try
            {
                GameCamera gc = GameCamera.instance;
                // Toggle only when free fly is on, or this would turn it back on.
                if (gc != null && FreeFly != null && FreeFly(gc)) gc.ToggleFreeFly();
                if (Hud.instance != null) Hud.instance.m_userHidden = _hud;
                if (ZNet.instance != null) ZNet.instance.SetPublicReferencePosition(_public);
                for (int i = 0; i < Colliders.Count; i++)
                    if (Colliders[i] != null) Colliders[i].enabled = true;
                for (int i = 0; i < Renderers.Count; i++)
                    if (Renderers[i] != null) Renderers[i].enabled = true;
                Colliders.Clear();
                Renderers.Clear();
                if (restoreCharacter && p != null)
                {
                    Rigidbody body = WardSystem.CharBody != null ? WardSystem.CharBody(p) : null;
                    // The character returns to where it entered, not to where it was carried
                    // behind the lens.
                    WardSystem.Move(p, _pos);
                    p.transform.rotation = _rot;
                    if (body != null)
                    {
                        body.rotation = _rot;
                        body.useGravity = _kinematic;
                        // Velocity can only be written on a non-kinematic body, so it is reset
                        // only then.
                        if (!body.isKinematic) body.linearVelocity = Vector3.zero;
                    }
                    // Fall altitude is set to the landing height, so the flight counts as no fall.
                    if (MaxAir != null) MaxAir(p) = _pos.y; // no fall damage for the flight
                    p.SetGhostMode(_ghost);
                    SetOwnFlag(p, false);
                    _godToRestore = true;               // god stays on for the grace period
                    // God mode stays on for three seconds after exit. Entering again inside that
                    // window reuses the saved state.
                    _godUntil = Time.time + 3f;         // grace for toggling right back on
                }
            }
            catch (Exception e) { Plugin.Warn("Free camera could not stop cleanly: " + e.Message); }
        }

        private static bool Button(string name)
        {
            // An unknown button name reads as not pressed instead of throwing every frame.
            try { return ZInput.GetButton(name); }
            catch { return false; }
        }

        internal static void MoveCamera(GameCamera gc, float dt)
        {
            // A zero or negative frame time does not move the camera.
            if (gc == null || dt <= 0f) return;
            Transform t = gc.transform;
            // Mouse look pauses while the console or a text field has the keyboard.
            if (!Console.IsVisible() && !GameAccess.KeyboardBusy())
            {
                Vector2 d = ZInput.GetMouseDelta() * PlayerController.m_mouseSens;
                _yaw += d.x;
                _pitch += PlayerController.m_invertMouse ? d.y : -d.y;
                // Pitch is kept short of straight up or down, where yaw would flip.
                _pitch = Mathf.Clamp(_pitch, -89f, 89f);
            }
            Quaternion rot = Quaternion.Euler(_pitch, _yaw, 0f);
            Vector3 move = Vector3.zero;
            if (!GameAccess.KeyboardBusy())
            {
                Vector3 fwd = rot * Vector3.forward, right = rot * Vector3.right;
                if (Button("Forward")) move += fwd;
                if (Button("Backward")) move -= fwd;
                if (Button("Right")) move += right;
                if (Button("Left")) move -= right;
                if (Button("Jump")) move += Vector3.up;
                if (Button("Crouch")) move -= Vector3.up;
                // Normalizing keeps diagonal moves at the same speed as straight ones. A single
                // key stays at length 1.
                if (move.sqrMagnitude > 1f) move.Normalize();
                // 7 m/s walking and 21 m/s with Run.
                move *= WalkSpeed * (Button("Run") ? FastFactor : 1f);
            }
            // Velocity eases toward the target. At 60 fps (dt 0.0167) it closes about 17% of the
            // gap per frame. The clamp stops a long frame (dt 0.1 or more) from overshooting.
            _vel = Vector3.Lerp(_vel, move, Mathf.Clamp01(dt * 10f));
            t.position += _vel * dt;
            t.rotation = rot;
        }

        // ------------------------------------------------------------------
        // Keep the character three meters behind the lens, and keep its
        // fall altitude at the current height so the flight never counts
        // as a fall.
        private static void Follow(Player p)
        {
            GameCamera gc = GameCamera.instance;
            if (p == null || gc == null) return;
            Transform t = gc.transform;
            // The body is carried three meters behind the lens, so it stays outside the view.
            Vector3 pos = t.position - t.forward * 3f;
            WardSystem.Move(p, pos);
            // Fall altitude follows the body each frame, so the flight never builds up as a fall.
            if (MaxAir != null) MaxAir(p) = pos.y;
        }

        // The hidden marker rides on the character's ZDO; only the owner
        // writes it, and only when it changes.
        private static void SetOwnFlag(Player p, bool hidden)
        {
            ZNetView nv = WardSystem.CharNView != null ? WardSystem.CharNView(p) : null;
            ZDO z = (nv != null && nv.IsValid() && nv.IsOwner()) ? nv.GetZDO() : null;
            // The ZDO is written only by its owner and only when the value changes, to avoid
            // needless network updates.
            if (z != null && z.GetBool(HiddenHash, false) != hidden) z.Set(HiddenHash, hidden);
        }

        // A flag left set by an interrupted exit is cleared every two seconds.
        private static float _flagCheck;

        private static void ClearOwnFlag(Player p)
        {
            if (Time.time < _flagCheck) return;
            _flagCheck = Time.time + 2f;
            SetOwnFlag(p, false);
        }

        // ------------------------------------------------------------------
        // Rebuilt four times a second rather than every frame.
        private static void ScanOthers(Player local)
        {
            List<Player> all = Player.GetAllPlayers();
            Scratch.Clear();
            // Show removes entries from Hidden, so the loop walks a copy.
            foreach (Player p in Hidden) Scratch.Add(p);
            for (int i = 0; i < Scratch.Count; i++)
            {
                Player p = Scratch[i];
                // Players that left, were destroyed or lost the flag are shown again.
                if (p == null || !all.Contains(p) || !Flag(p)) Show(p);
            }
            for (int i = 0; i < all.Count; i++)
            {
                Player p = all[i];
                // The local player is never hidden from itself here.
                if (p == null || p == local) continue;
                if (Flag(p)) Hide(p);
            }
        }

        private static bool Flag(Player p)
        {
            if (p == null) return false;
            ZNetView nv = WardSystem.CharNView != null ? WardSystem.CharNView(p) : null;
            ZDO z = (nv != null && nv.IsValid()) ? nv.GetZDO() : null;
            return z != null && z.GetBool(HiddenHash, false);
        }

        // Renderers and colliders are toggled, not destroyed, so showing the
        // player again is instant. The lists are cached per player and only
        // hold what this code switched off.
        private static void Hide(Player p)
        {
            Hidden.Add(p);
            List<Renderer> rs;
            // Lists are reused across scans. Later scans add only parts that were re-enabled
            // meanwhile.
            if (!HiddenRenderers.TryGetValue(p, out rs)) { rs = new List<Renderer>(32); HiddenRenderers[p] = rs; }
            List<Collider> cs;
            if (!HiddenColliders.TryGetValue(p, out cs)) { cs = new List<Collider>(8); HiddenColliders[p] = cs; }
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>())
                if (r != null && r.enabled) { r.enabled = false; rs.Add(r); }
            // The hitbox goes too - melee and bow swings land through the
            // collider, so this is the hard guarantee nothing reacts to it.
            foreach (Collider c in p.GetComponentsInChildren<Collider>())
                if (c != null && c.enabled) { c.enabled = false; cs.Add(c); }
        }

        private static void Show(Player p)
        {
            Hidden.Remove(p);
            List<Renderer> rs;
            List<Collider> cs;
            if (p != null && HiddenRenderers.TryGetValue(p, out rs))
                for (int i = 0; i < rs.Count; i++) if (rs[i] != null) rs[i].enabled = true;
            if (p != null && HiddenColliders.TryGetValue(p, out cs))
                for (int i = 0; i < cs.Count; i++) if (cs[i] != null) cs[i].enabled = true;
            // ReferenceEquals still matches a destroyed player that Unity compares equal to null,
            // so its entries are removed and do not pile up.
            if (!ReferenceEquals(p, null)) { HiddenRenderers.Remove(p); HiddenColliders.Remove(p); }
        }
    }

    // =====================================================================
    // While the admin camera is active, its own controls replace the
    // game's free-fly movement.
    [HarmonyPatch(typeof(GameCamera), "UpdateFreeFly")]
    internal static class FreecamMovePatch
    {
        private static bool Prefix(GameCamera __instance, float dt)
        {
            // Returning false skips the game's own free-fly movement. Any throw in MoveCamera is
            // swallowed so the game still runs.
            if (!AdminFreecam.Active) return true;
            try { AdminFreecam.MoveCamera(__instance, dt); }
            catch { }
            return false;
        }
    }

    // =====================================================================
    // No health bar over a hidden player.
    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    internal static class FreecamEnemyHudPatch
    {
        private static void Postfix(Character c, ref bool __result)
        {
            // The health bar can only be turned off here, never turned on.
            if (__result && c is Player && AdminFreecam.IsHidden((Player)c)) __result = false;
        }
    }

    // Food and stats of the local player stand still while the camera flies.
    [HarmonyPatch(typeof(Player), "UpdateFood")]
    internal static class FreecamFoodPatch
    {
        private static bool Prefix(Player __instance)
        {
            // Only the local player's food is frozen, and only while flying.
            return !AdminFreecam.Active || __instance != Player.m_localPlayer;
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateStats", new Type[] { typeof(float) })]
    internal static class FreecamStatsPatch
    {
        private static bool Prefix(Player __instance)
        {
            // Same rule as food, for the local player's stats.
            return !AdminFreecam.Active || __instance != Player.m_localPlayer;
        }
    }

    // ---------------------------------------------------------------------
    // Status effects of the local player are paused while the camera flies.
    [HarmonyPatch(typeof(SEMan), "Update")]
    internal static class FreecamEffectsPatch
    {
        private static bool Prefix(SEMan __instance)
        {
            if (!AdminFreecam.Active || AdminFreecam.SemanCharacter == null) return true;
            // Status effects of other characters keep running.
            return AdminFreecam.SemanCharacter(__instance) != Player.m_localPlayer;
        }
    }
}
