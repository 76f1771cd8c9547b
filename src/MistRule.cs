/*
 * Turns off mist particles once the Queen is defeated and the mist option is on. Hidden
 * re-evaluates at most once per second of game time. The Update prefix calls Clear on a mist
 * particle system once through reflection, then skips Update for as long as Hidden stays true.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Once the Queen is defeated and the option is on, the mist is cleared and stops updating.
    internal static class MistRule
    {
        private static float _nextCheck;
        private static bool _hidden;

        internal static bool Hidden()
        {
            // Between checks the last result is returned. The first call always evaluates, because
            // _nextCheck starts at 0.
            if (Time.time < _nextCheck) return _hidden;
            _nextCheck = Time.time + 1f;
            try { _hidden = BossRules.Queen != null && BossRules.ClearMist && BossRules.IsDefeated(BossRules.Queen); }
            catch { _hidden = false; }
            return _hidden;
        }
    }

    [HarmonyPatch(typeof(ParticleMist), "Update")]
    internal static class MistUpdatePatch
    {
        private static readonly FieldInfo PsField = AccessTools.Field(typeof(ParticleMist), "m_ps");
        private static MethodInfo _clear;
        private static bool _cleared;

        private static bool Prefix(ParticleMist __instance)
        {
            if (!MistRule.Hidden())
            {
                // Resetting here means the next hidden period clears the particles again.
                _cleared = false;
                return true;
            }

            if (!_cleared)
            {
                _cleared = true;
                try
                {
                    object ps = PsField != null ? PsField.GetValue(__instance) : null;
                    if (ps != null)
                    {
                        // The parameterless Clear is looked up once and then cached.
                        if (_clear == null) _clear = ps.GetType().GetMethod("Clear", new System.Type[0]);
                        if (_clear != null) _clear.Invoke(ps, null);
                    }
                }
                catch { }
            }
            // While hidden, the original Update is skipped.
            return false;
        }
    }
}
