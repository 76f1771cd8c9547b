using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Off by default, a push for a boat that has nearly stopped: the key gives the boat the player steers a jolt
    /// along the camera's horizontal forward, with a little lift. It takes ownership of the boat first, is refused
    /// while the boat moves faster than 1.5, and works at most once every 1.5 seconds.
    /// </summary>
    internal static class BoatNudge
    {
        private static readonly AccessTools.FieldRef<Ship, Rigidbody?> Body = GameFixes.Ref<Ship, Rigidbody?>("m_body");
        private static readonly AccessTools.FieldRef<Ship, ZNetView?> View = GameFixes.Ref<Ship, ZNetView?>("m_nview");
        /// <summary>
        /// Starts far in the past so the first press works at once.
        /// </summary>
        private static float _last = -10.0f;

        private static bool On =>
            Cfg.BoatNudge != null && Cfg.BoatNudge.Value && Cfg.BoatNudgeKey != null && (ConfigSync.IsAuthority || ConfigSync.ServerHasMod);

        /// <summary>Checked every frame; ignored while typing or while the keyboard is busy.</summary>
        internal static void Tick()
        {
            if (!On)
                return;
            // On has already checked that the key setting is not null.
            if (!GameAccess.KeyDown(Cfg.BoatNudgeKey.Value) || TypingGuard.Any || GameAccess.KeyboardBusy())
                return;
            Player? p = Player.m_localPlayer;
            Ship? ship = p != null ? p.GetControlledShip() : null;
            if (ship == null || Body == null || View == null)
                return;
            float now = Time.time;
            if (now - _last < 1.5f)
                return;
            Rigidbody? body = Body(ship);
            ZNetView? nview = View(ship);
            if (body == null || nview == null || !nview.IsValid())
                return;
            if (!nview.IsOwner())
            {
                // The press that claims ownership does nothing else and does not start the
                // cooldown. A second press pushes.
                nview.ClaimOwnership();
                return;
            }
            // Abs, so moving backwards also counts.
            if (Mathf.Abs(ship.GetSpeed()) > 1.5f)
                return;
            Vector3 dir = GameCamera.instance != null ? GameCamera.instance.transform.forward : p!.transform.forward;
            dir.y = 0.0f;
            // Looking nearly straight up or down leaves almost no flat direction, so there is no
            // push.
            if (dir.sqrMagnitude < 0.01f)
                return;
            dir.Normalize();
            // Strength is 1 to 10, 4 by default.
            float s = Mathf.Clamp(Cfg.BoatNudgeStrength != null ? Cfg.BoatNudgeStrength.Value : 4, 1, 10);
            // The lift is a quarter of the flat push. Strength 4 gives 4 along the direction and 1
            // up, as a change of speed.
            body.AddForce(dir * s + Vector3.up * (s * 0.25f), ForceMode.VelocityChange);
            _last = now;
        }
    }
}
