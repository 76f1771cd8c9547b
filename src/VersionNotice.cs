using BepInEx.Bootstrap;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// One message when the server runs a different version than the player. It waits until the local player and
    /// the message box exist, then shows the notice once.
    /// </summary>
    internal static class VersionNotice
    {
        private static string _pending;
        private static bool _shown;

        /// <summary>
        /// Ignored once the notice has been shown, until Reset. An empty version shows as "?".
        /// </summary>
        internal static void Show(string serverVersion)
        {
            if (_shown) return;
            _pending = string.IsNullOrEmpty(serverVersion) ? "?" : serverVersion;
        }

        internal static void Reset()
        {
            _pending = null;
            _shown = false;
        }

        internal static void Tick()
        {
            // Meant to be called repeatedly. Nothing happens until the player and message box
            // exist.
            if (_pending == null || Player.m_localPlayer == null || MessageHud.instance == null) return;
            _shown = true;
            string text = Translation.T("ver_mismatch", _pending, Plugin.Version);
            _pending = null;
            GameAccess.Center(text);
            GameAccess.Message(text);
            Plugin.Log("Version notice: server " + text);
        }
    }
}
