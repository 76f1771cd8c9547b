using UnityEngine;

namespace UltimateQOL
{
    // The range the player picks things up from the ground at, as set; the game's own rules for what is taken are kept.
    internal static class PickupRange
    {
        static Player _player;
        static float _next, _vanilla = -1f;

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null) { _player = null; return; }
            float now = Time.unscaledTime;
            if (now < _next && ReferenceEquals(p, _player)) return;
            _next = now + 0.5f;
            if (!ReferenceEquals(p, _player)) { _player = p; _vanilla = p.m_autoPickupRange; }
            int pct = Cfg.PickupRange != null ? Cfg.PickupRange.Value : 0;
            float wanted = pct > 0 ? Mathf.Clamp(pct, 1, 20) : _vanilla;	// 0 is the game's own range, where nothing has been changed
            if (wanted > 0 && !Mathf.Approximately(p.m_autoPickupRange, wanted)) p.m_autoPickupRange = wanted;
        }
    }
}
