using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using BepInEx.Bootstrap;

namespace UltimateQOL
{
    // FIRST PERSON VIEW + FAR VIEW.
    //
    //   What it does
    //     First-person  - while the key is held (or no key is set) the minimum
    //                     scroll distance drops to 0.  Scrolled all the way in,
    //                     the view stays first-person until the wheel moves
    //                     out again.
    //     Aiming        - drawing a bow, or a crossbow with a draw time
    //                     running, views from the eye while it lasts.
    //     Far view      - raises the maximum scroll distance; it never lowers
    //                     what Valheim set.
    //
    //   How it works
    //     Valheim's own distances are remembered once per camera.  Before the
    //     camera position is worked out, the distance and the tilt smoothing
    //     are lent out and handed back right afterwards, and the player's
    //     body is hidden while the camera sits inside it.
    internal static class PlayerView
    {
        // Upper bound for the far view distance.
        internal const int Ceiling = 20;

        static readonly string[] OtherMods =
        {
            "Landoria.FirstPerson",
            "firstpersonbow",
            "jpvalheim.firstpersonpov",
            "com.geronimo.valheim.immersivefirstperson",
            "com.example.survivalview"
        };
        /// <summary>
        /// -1 means not yet checked, 0 means none found, 1 means found.
        /// </summary>
        private static int _other = -1;

        // Checked once and cached.
        internal static bool OtherModActive
        {
            get
            {
                if (_other < 0)
                {
                    // This is set before the lookup, so a throwing Chainloader counts as "none
                    // found" and is not retried.
                    _other = 0;
                    try
                    {
                        for (var i = 0; i < OtherMods.Length; i++)
                            if (Chainloader.PluginInfos.ContainsKey(OtherMods[i])) { _other = 1; break; }
                    }
                    catch { }
                }
                return _other == 1;
            }
        }

        // ----------------------------------------------------------------- state

        private static GameCamera _cam;
        private static float _vMin, _vMax, _vBoat;
        internal static readonly AccessTools.FieldRef<GameCamera, float> Dist = GameFixes.Ref<GameCamera, float>("m_distance");
        private static readonly AccessTools.FieldRef<Player, float> DrawTime = GameFixes.Ref<Player, float>("m_attackDrawTime");
        internal static bool InFp;       // we placed the camera (our key, or bow aiming)
        internal static bool Aiming;     // of those, the bow is why
        private static bool _posUsed;     // GetCameraPosition ran this frame

        // ------------------------------------------------------------ decide

        private static bool FpOn()
        {
            // A null Dist turns first-person off. InFp can only become true after this returns
            // true, so code that runs while InFp is set can invoke Dist without a null check.
            return Dist != null && Cfg.ViewFpAllow != null && Cfg.ViewFpAllow.Value
                && Cfg.ViewFpOn != null && Cfg.ViewFpOn.Value && !OtherModActive;
        }

        private static bool BowOn()
        {
            return Dist != null && Cfg.ViewBowAllow != null && Cfg.ViewBowAllow.Value
                && Cfg.ViewBowOn != null && Cfg.ViewBowOn.Value && !OtherModActive;
        }

        /// <summary>
        /// Example: ViewFarDist 30 and ViewFarMax 25 give min(25, 20) = 20, so the result is 20. A
        /// zero or negative distance turns far view off.
        /// </summary>
        private static float FarWanted()
        {
            if (Cfg.ViewFarAllow == null || !Cfg.ViewFarAllow.Value
                || Cfg.ViewFarDist == null || Cfg.ViewFarMax == null) return 0f;
            var f = Cfg.ViewFarDist.Value;
            if (f <= 0) return 0f;
            var ceil = Mathf.Min(Cfg.ViewFarMax.Value, Ceiling);
            return Mathf.Min(f, ceil);
        }

        // ----------------------------------------------------------- the frame

        internal static void Prepare(GameCamera cam)
        {
            if (cam == null) return;
            // Valheim's distances are captured only when a different camera appears, before this
            // code has written to it. Every write below starts from these captured values, so
            // changes never stack from frame to frame.
            if (cam != _cam)
            {
                _cam = cam;
                _vMin = cam.m_minDistance;
                _vMax = cam.m_maxDistance;
                _vBoat = cam.m_maxDistanceBoat;
                InFp = false;
                Aiming = false;
                Visuals.Restore();
            }

            var wanted = FarWanted();
            // Once first-person is on, releasing the key does not end it; Snap decides when it
            // ends.
            var first = FpOn() && (InFp || ShortcutHeld());

            // Never let either maximum get smaller than Valheim left it:
            // ours can lift the ceiling, it can never take anything away.
            var tgt = first ? 0f : _vMin;
            // Example: with _vMax 6, a wanted distance of 12 gives 12, while 4 or 0 keeps 6.
            var mx = wanted > _vMax ? wanted : _vMax;
            var bx = wanted > _vBoat ? wanted : _vBoat;
            if (cam.m_minDistance != tgt) cam.m_minDistance = tgt;
            if (cam.m_maxDistance != mx) cam.m_maxDistance = mx;
            if (cam.m_maxDistanceBoat != bx) cam.m_maxDistanceBoat = bx;
        }

        private static void Snap(GameCamera cam)
        {
            var p = Player.m_localPlayer;
            if (!FpOn() || p == null || p.IsDead())
            {
                // First-person is no longer possible: hand the distance back
                // to Valheim's own minimum.
                if (InFp) { InFp = false; if (Dist.Invoke(cam) < _vMin) Dist.Invoke(cam) = _vMin; }
                return;
            }
            // Valheim's own minimum is already zero, so there is nothing to lend or put back; InFp
            // just follows whether the wheel is fully in.
            if (_vMin <= 0.001f) { InFp = Dist.Invoke(cam) <= 0.001f; return; }
            // A distance under _vMin can only be reached because Prepare lowered m_minDistance to
            // 0 while first-person was wanted.
            var d = Dist.Invoke(cam);
            if (InFp)
            {
                if (d > 0.001f) // you scrolled out: hand back
                {
                    InFp = false;
                    Dist.Invoke(cam) = _vMin;
                }
            }
            else if (d < _vMin - 0.0001f)
            {
                // Below Valheim's minimum: only the held key makes this
                // first-person, otherwise the minimum is put back.
                if (ShortcutHeld()) { Dist.Invoke(cam) = 0f; InFp = true; }
                else Dist.Invoke(cam) = _vMin;
            }
        }

        // Prefix of GetCameraPosition: the calculation runs right after this,
        // so we can lend it a plainer distance and take it back afterwards.
        internal static void BeforePosition(GameCamera cam)
        {
            // Only the camera that Prepare captured is handled; for any other camera _posUsed
            // stays false.
            if (cam != _cam) return;
            Snap(cam);        // may turn InFp off/on - that is why the state is read *after*
            _posUsed = true;
            var p = Player.m_localPlayer;
            Aiming = p != null && !p.IsDead() && BowAiming(p);
        }

        // Postfix of UpdateCamera: covers frames where GetCameraPosition did not run.
        internal static void After(GameCamera cam)
        {
            if (cam == null || cam != _cam) return;
            // _posUsed is cleared every frame, so a frame where GetCameraPosition did not run is
            // never taken for one where it did.
            var positioned = _posUsed;
            _posUsed = false;
            if (!positioned) { Snap(cam); Aiming = false; }  // cover exceptions / other callers

            var p = Player.m_localPlayer;
            // The body is hidden only on frames whose position was taken from the eye; every other
            // frame puts it back.
            if (positioned && (InFp || Aiming) && p != null && !p.IsDead())
                Visuals.Hide(p);
            else
                Visuals.Restore();
        }

        private static bool ShortcutHeld()
        {
            var k = Cfg.ViewFpKey != null ? Cfg.ViewFpKey.Value : KeyCode.None;
            // With no key set the key counts as held, so while first-person is enabled the minimum
            // distance is always 0.
            return k == KeyCode.None || GameAccess.KeyHeld(k);
        }

        // Drawing a bow, or holding a crossbow whose draw time is running.
        // Never while a menu or the inventory is open.
        private static bool BowAiming(Player p)
        {
            if (!BowOn()) return false;
            if (Menu.IsVisible() || InventoryGui.IsVisible()) return false;
            if (p.IsDrawingBow()) return true;
            var w = p.GetCurrentWeapon();
            // A crossbow counts only while m_attackDrawTime is above zero.
            if (w == null || w.m_shared == null || w.m_shared.m_skillType != Skills.SkillType.Crossbows) return false;
            return DrawTime != null && DrawTime.Invoke(p) > 0f;
        }

        // --------------------------------------------------------- the hiding

        internal static class Visuals
        {
            private static readonly List<Renderer> Hidden = new List<Renderer>();
            private static readonly AccessTools.FieldRef<VisEquipment, GameObject> Left =
                GameFixes.Ref<VisEquipment, GameObject>("m_leftItemInstance");
            private static readonly AccessTools.FieldRef<VisEquipment, GameObject> Right =
                GameFixes.Ref<VisEquipment, GameObject>("m_rightItemInstance");
            private static Player _for;
            private static float _collectedAt;
            internal static bool Hiding;       // whether we have turned any of it off
            internal static bool Dirty;         // the player's equipment has changed under us

            // The hide list is collected once, and again only after the
            // equipment has changed - at most every quarter second.
            internal static void Hide(Player p)
            {
                var now = Time.unscaledTime;
                // Example: collected at 10.0 and marked dirty at 10.1, the list is collected again
                // on the first call after 10.25.
                if (Hiding && _for == p && (!Dirty || (now - _collectedAt) <= 0.25f)) return;
                // The previous list is put back first, so no renderer is listed twice and
                // switching player leaves nothing hidden on the old one.
                Restore();
                try
                {
                    var ve = p.GetComponent<VisEquipment>();
                    var lh = ve != null && Left != null ? Left.Invoke(ve) : null;
                    var rh = ve != null && Right != null ? Right.Invoke(ve) : null;
                    var rs = p.GetComponentsInChildren<Renderer>(true);
                    for (var i = 0; i < rs.Length; i++)
                    {
                        var r = rs[i];
                        // Renderers that are already off are skipped, so Restore never turns on
                        // one that was switched off elsewhere.
                        if (r == null || r.forceRenderingOff) continue;
                        // Only mesh renderers are hidden; other renderer kinds are left as they
                        // are.
                        if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                        if (Under(r, lh) || Under(r, rh)) continue;   // weapons stay visible
                        r.forceRenderingOff = true;
                        Hidden.Add(r);
                    }
                }
                catch { }
                // The list is marked collected even after an exception; whatever was hidden up to
                // that point is in Hidden and comes back on Restore.
                _for = p;
                _collectedAt = now;
                Dirty = false;
                Hiding = true;
            }

            private static bool Under(Renderer r, GameObject root)
            {
                return root != null && r.transform.IsChildOf(root.transform);
            }

            internal static void Restore()
            {
                if (Hidden.Count > 0)
                {
                    for (var i = 0; i < Hidden.Count; i++)
                    {
                        var r = Hidden[i];
                        if (r != null) r.forceRenderingOff = false;   // only what *we* turned off
                    }
                    Hidden.Clear();
                }
                _for = null;
                Hiding = false;
            }
        }
    }

    // ---------------------------------------------------------------- patches

    // Runs ahead of other patches of the same method, so the distances are
    // set before they look at them.
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    [HarmonyPriority(Priority.First)]
    internal static class PlayerViewUpdate
    {
        private static void Prefix(GameCamera __instance)
        {
            // Exceptions are swallowed so a failure here never stops the game's own camera update.
            try { PlayerView.Prepare(__instance); } catch { }
        }

        private static void Postfix(GameCamera __instance)
        {
            try { PlayerView.After(__instance); } catch { }
        }
    }

    // Between smoothing and the position sample: the calculation is lent a
    // zero distance and no tilt smoothing.  The Finalizer (never skipped,
    // even on an exception) hands both back.
    [HarmonyPatch(typeof(GameCamera), "GetCameraPosition")]
    internal static class PlayerViewPosition
    {
        /// <summary>
        /// One slot is enough because each lending Prefix is paired with its own Finalizer.
        /// </summary>
        private static bool _tilt;

        private static void Prefix(GameCamera __instance, out float __state)
        {
            // -1 means nothing was lent; the Finalizer restores only when the value is 0 or more.
            __state = -1f;
            try { PlayerView.BeforePosition(__instance); } catch { }
            // InFp and Aiming are only true after FpOn or BowOn confirmed Dist is non-null, so the
            // invokes below have a field to use.
            if (!PlayerView.InFp && !PlayerView.Aiming) return;

            __state = PlayerView.Dist.Invoke(__instance);
            _tilt = __instance.m_smoothYTilt;
            PlayerView.Dist.Invoke(__instance) = 0f;
            __instance.m_smoothYTilt = false;
        }

        private static Exception Finalizer(GameCamera __instance, float __state, Exception __exception)
        {
            if (__state >= 0f)
            {
                PlayerView.Dist.Invoke(__instance) = __state;
                __instance.m_smoothYTilt = _tilt;
            }
            // Returning the exception passes it on unchanged, whereas returning null would swallow
            // it.
            return __exception;
        }
    }

    // The body has to turn with the look in first-person.
    [HarmonyPatch(typeof(Player), "AlwaysRotateCamera")]
    internal static class PlayerViewRotate
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            // Only the local player is forced; other players keep the game's answer.
            if (PlayerView.InFp && __instance == Player.m_localPlayer) __result = true;
        }
    }

    // The local player's visual equipment was rebuilt: mark the hide list
    // as stale so it is collected again.
    [HarmonyPatch(typeof(VisEquipment), "UpdateLodgroup")]
    internal static class PlayerViewEquipment
    {
        private static void Postfix(VisEquipment __instance)
        {
            // This acts only while hiding and only for the local player's own equipment; rebuilds
            // for other players are ignored.
            if (!PlayerView.Visuals.Hiding) return;
            var p = Player.m_localPlayer;
            if (p != null && __instance.gameObject == p.gameObject)
                PlayerView.Visuals.Dirty = true;
        }
    }
}
