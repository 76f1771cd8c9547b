using System;
using HarmonyLib;

namespace UltimateQOL
{
    // Reflection access to the current session's character ("profile") save: capturing the bytes
    // the game writes on a profile save, and reading a character save from memory.
    internal static class CdProfile
    {
        // When set, the prefix on the load routine uses these bytes instead of the file.
        [ThreadStatic] private static byte[] _loadOverride;
        /// <summary>
        /// Thread static, so an override set on one thread never redirects a load on another.
        /// </summary>
        internal static byte[] LoadOverride { get { return _loadOverride; } set { _loadOverride = value; } }

        internal static volatile bool CaptureArmed;
        internal static volatile byte[] Captured;
        internal static volatile PlayerProfile CapturedProfile;
        /// <summary>
        /// Set by the save transpiler once the hook is in place; captures can only happen when it
        /// is true.
        /// </summary>
        internal static bool CaptureReady;

        internal static void ResetCapture()
        {
            CaptureArmed = false;
            Captured = null;
            CapturedProfile = null;
        }

        // Called before the character file is written.  The first save after arming is the one
        // captured.
        internal static byte[] CaptureHook(byte[] data, PlayerProfile profile)
        {
            try
            {
                // Only the first non-empty save after arming is kept; later saves pass through
                // untouched until ResetCapture.
                if (CaptureArmed && Captured == null && data != null && data.Length > 0)
                {
                    CapturedProfile = profile;
                    // Disarms before publishing the bytes, so a reader that sees Captured set also
                    // sees the capture closed.
                    CaptureArmed = false;
                    Captured = data;
                }
            }
            catch (Exception e) { Plugin.Warn("CharacterData: capture hook: " + e.Message); }
            // The bytes are returned unchanged so the game still writes its file.
            return data;
        }

        // Parses one .fch into a throw-away profile container so the result can be inspected and
        // measured without any in-game profile being touched.
        internal static bool TryParse(byte[] data, string fileName, FileHelpers.FileSource source,
            out PlayerProfile profile, out string error)
        {
            profile = null;
            error = null;
            if (data == null || data.Length == 0) { error = "empty"; return false; }
            try
            {
                var tmp = new PlayerProfile(fileName, source);
                _loadOverride = data;
                bool ok;
                // The override lives only for this call; the finally clears it even when the load
                // throws.
                try { ok = tmp.LoadPlayerFromDisk(); }
                finally { _loadOverride = null; }
                if (!ok) { error = "the game could not read the profile"; return false; }
                profile = tmp;
                return true;
            }
            catch (Exception e) { _loadOverride = null; error = e.Message; return false; }
        }

        internal static bool HasProgress(PlayerProfile p)
        {
            // A character with no per-world entry has no progress.
            return p != null && CdGame.WorldData(p) != null && CdGame.WorldData(p).Count > 0;
        }

        internal static int MapBytes(PlayerProfile p, long worldUid)
        {
            try { return CdGame.MapBytesOf(p, worldUid); }
            catch { return 0; }
        }
    }
}
