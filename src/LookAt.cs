using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Turns the character toward a point, smoothly, over a fraction of a
    // second. Used when the chest search locates an item: the player's
    // private look yaw and pitch are written directly and eased from the
    // current view to the target.
    internal static class LookAt
    {
        internal static void Begin(Player p, Vector3 target)
        {
            if (p == null || YawF == null || PitchF == null) return;
            try
            {
                Vector3 eye = p.m_eye != null ? p.m_eye.position
                    : p.transform.position + Vector3.up * 1.6f;
                Vector3 d = target - eye;
                // A target closer than 0.1 units gives no usable direction.
                if (d.sqrMagnitude < 0.01f) return;
                d.Normalize();

                //   lookDir = (sin(yaw) cos(pitch), -sin(pitch), cos(yaw) cos(pitch)).
                _toYaw = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
                _toPitch = Mathf.Clamp(
                    -Mathf.Asin(Mathf.Clamp(d.y, -1f, 1f)) * Mathf.Rad2Deg, -60f, 60f);

                // Yaw is stored as a rotation, so the starting angle is read from its euler y.
                _fromYaw = ((Quaternion)YawF.GetValue(p)).eulerAngles.y;
                _fromPitch = (float)PitchF.GetValue(p);

                _start = Time.unscaledTime;
                _on = true;
            }
            catch
            {
                _on = false;
            }
        }

        internal static void Tick()
        {
            if (!_on) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) { _on = false; return; }

            // Uses unscaled time, so the 0.35 s turn is not stretched by the time scale.
            float raw = Mathf.Clamp01((Time.unscaledTime - _start) / Seconds);
            // At the midpoint raw 0.5 gives 0.5, and a quarter of the way, 0.25, gives about
            // 0.156.
            float k = raw * raw * (3f - 2f * raw);   // ease in and out

            try
            {
                YawF.SetValue(p, Quaternion.Euler(0f,
                    Mathf.LerpAngle(_fromYaw, _toYaw, k), 0f));
                PitchF.SetValue(p, Mathf.Lerp(_fromPitch, _toPitch, k));
                p.SetMouseLook(Vector2.zero);
            }
            catch
            {
                _on = false;
                return;
            }
            // The final frame writes the exact target before the turn stops.
            if (raw >= 1f) _on = false;
        }

        private static readonly FieldInfo YawF = AccessTools.Field(typeof(Player), "m_lookYaw");
        private static readonly FieldInfo PitchF = AccessTools.Field(typeof(Player), "m_lookPitch");

        private const float Seconds = 0.35f;

        private static bool _on;
        private static float _start;
        private static float _fromYaw;
        private static float _fromPitch;
        private static float _toYaw;
        private static float _toPitch;
    }
}
