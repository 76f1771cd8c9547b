using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    // "Player joined/left" lines in the pickup list's corner (PlayerJoinedNotice, PlayerLeftNotice).
    // The server's player list reaches every peer, so each compares it with the names it saw last.
    internal static class JoinNotice
    {
        private static readonly HashSet<string> _seen = new HashSet<string>();
        private static readonly HashSet<string> _now = new HashSet<string>();
        private static bool _primed;
        private static float _next;

        internal static void Tick()
        {
            bool join = Cfg.PfJoinNotice != null && Cfg.PfJoinNotice.Value;
            bool leave = Cfg.PfLeaveNotice != null && Cfg.PfLeaveNotice.Value;
            if ((!join && !leave) || ZNet.instance == null) { _primed = false; return; }
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;

            _now.Clear();
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                if (!string.IsNullOrEmpty(info.m_name)) _now.Add(info.m_name);
            // The first list only records who is already there, so joining a server lists nobody.
            if (_primed)
            {
                string me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : null;
                if (join) foreach (string name in _now) if (!_seen.Contains(name) && name != me) PickupList.AddNotice(name, true);
                if (leave) foreach (string name in _seen) if (!_now.Contains(name) && name != me) PickupList.AddNotice(name, false);
            }
            _seen.Clear();
            _seen.UnionWith(_now);
            _primed = true;
        }
    }
}
