/*
 * Replaces the game's fixed day length with a server-chosen split of day and night minutes. The
 * server turns the configured minutes into a global key that holds a start time, a start day
 * number, the cycle length and the night length. Every peer polls that key, parses it into shared
 * static state and sets Active. While Active is set, Harmony prefixes on EnvMan answer the day
 * fraction, day number, morning start and skip-to-morning from that state instead of the game's
 * own math. Tick must be called regularly, since it drives both the polling and the server's
 * check.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Globalization;
using UnityEngine;

namespace UltimateQOL
{
    internal static class DayCycle
    {
        /// <summary>
        /// Set only by Read once a valid key has been parsed; while it is false every patch below
        /// lets the game's own method run.
        /// </summary>
        internal static bool Active;

        /// <summary>
        /// Cycle origin: network time _t0 is the start of day _d0, at raw phase 0, where the visual
        /// fraction is also 0.
        /// </summary>
        private static double _t0;
        private static int _d0;
        private static double _len = VanillaLength;
        /// <summary>
        /// Fraction of the cycle spent in each of the two night halves, so a full night lasts 2 *
        /// _half * _len; the vanilla 0.15 of 1800 gives 540 s.
        /// </summary>
        private static double _half = VanillaNightHalf;
        /// <summary>
        /// Last key string applied, kept so an unchanged key is not parsed again.
        /// </summary>
        private static string _raw;
        /// <summary>
        /// The game's own m_dayLengthSec, captured the first time KeepLength runs; -1 means not yet
        /// captured, and RestoreLength then does nothing.
        /// </summary>
        private static long _vanillaDayLength = -1L;

        private const string KeyName = "cynotix_uq_daycycle";
        private const double VanillaLength = 1800.0;
        private const double VanillaNightHalf = 0.15;

        /// <summary>
        /// Reflection handles to EnvMan's skip fields; any of them may be null when the field is
        /// absent, and SkipToMorning then leaves that field alone.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnvMan, bool> SkipTime = Field<bool>("m_skipTime");
        private static readonly AccessTools.FieldRef<EnvMan, double> SkipTo = Field<double>("m_skipToTime");
        private static readonly AccessTools.FieldRef<EnvMan, double> SkipSpeed = Field<double>("m_timeSkipSpeed");

        /// <summary>
        /// Returns null instead of throwing when the field does not exist or the accessor cannot be
        /// built.
        /// </summary>
        private static AccessTools.FieldRef<EnvMan, T> Field<T>(string name)
        {
            try
            {
                return AccessTools.Field(typeof(EnvMan), name) != null ? AccessTools.FieldRefAccess<EnvMan, T>(name) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Maps raw cycle phase to the game's visual day fraction, keeping morning at 0.25 and
        /// evening at 0.75 whatever the night length: the first night half fills 0 to 0.25,
        /// daylight 0.25 to 0.75, the second night half 0.75 to 1. With half 0.15, raw 0.15 gives
        /// 0.25 and raw 0.5 gives 0.25 + 0.35 / 0.7 * 0.5 = 0.5.
        /// </summary>
        internal static float Visual(double raw, double half)
        {
            if (raw < half) return (float)(raw / half * 0.25);
            if (raw <= 1.0 - half) return (float)(0.25 + (raw - half) / (1.0 - 2.0 * half) * 0.5);
            return (float)(0.75 + (raw - (1.0 - half)) / half * 0.25);
        }

        /// <summary>
        /// Exact inverse of Visual for the same half; ServerCheck uses it to find the raw phase
        /// that keeps the visible time of day when the night length changes.
        /// </summary>
        private static double RawOf(double visual, double half)
        {
            if (visual < 0.25) return visual / 0.25 * half;
            if (visual <= 0.75) return half + (visual - 0.25) / 0.5 * (1.0 - 2.0 * half);
            return 1.0 - half + (visual - 0.75) / 0.25 * half;
        }

        private static double Cycles(double t)
        {
            return (t - _t0) / _len;
        }

        /// <summary>
        /// The day count grows by one each time raw phase wraps to 0; Math.Floor keeps times before
        /// _t0 on lower day numbers.
        /// </summary>
        internal static int Day(double t)
        {
            return _d0 + (int)Math.Floor(Cycles(t));
        }

        internal static double Raw(double t)
        {
            double c = Cycles(t);
            return c - Math.Floor(c);
        }

        /// <summary>
        /// Time at which raw phase reaches _half in the given day, which Visual maps to 0.25, the
        /// morning.
        /// </summary>
        internal static double MorningStart(int day)
        {
            return _t0 + (day - _d0) * _len + _half * _len;
        }

        internal static double Length { get { return _len; } }

        internal static double NightHalf { get { return _half; } }

        private static float _nextServer;
        private static float _nextRead;

        /// <summary>
        /// Uses unscaled time so polling keeps its pace when the game's time scale changes; the key
        /// is read at most once a second and the server check runs at most every two seconds, with
        /// its failures logged rather than thrown.
        /// </summary>
        internal static void Tick()
        {
            float t = Time.unscaledTime;
            if (t >= _nextRead)
            {
                _nextRead = t + 1f;
                Read();
            }
            if (t >= _nextServer)
            {
                _nextServer = t + 2f;
                try { ServerCheck(); }
                catch (Exception e) { Plugin.Warn("Day length: " + e.Message); }
            }
        }

        private static void Read()
        {
            ZoneSystem zs = ZoneSystem.instance;
            EnvMan env = EnvMan.instance;
            string value = null;
            bool has = false;
            // A throwing or missing ZoneSystem counts as no key.
            try { has = zs != null && zs.GetGlobalKey(KeyName, out value); } catch { has = false; }
            // With no key the game's own length comes back; the message is logged only on the
            // switch away from active.
            if (!has || string.IsNullOrEmpty(value))
            {
                if (Active) Plugin.Log("Day length: the game's own day length is used.");
                Active = false;
                _raw = null;
                RestoreLength(env);
                return;
            }
            // Unchanged key: only reassert the length in case m_dayLengthSec was reset elsewhere.
            if (Active && string.Equals(value, _raw, StringComparison.Ordinal))
            {
                KeepLength(env);
                return;
            }
            double t0, len, night;
            int d0;
            // A malformed key is treated like no key, so it never leaves half-applied state.
            if (!Parse(value, out t0, out d0, out len, out night))
            {
                Active = false;
                _raw = null;
                RestoreLength(env);
                return;
            }
            _raw = value;
            _t0 = t0;
            _d0 = d0;
            _len = len;
            // The night is split into two halves around raw phase 0; a key night of 600 with
            // length 2400 gives 0.125.
            _half = night / len / 2.0;
            Active = true;
            KeepLength(env);
        }

        private static void KeepLength(EnvMan env)
        {
            if (env == null) return;
            // Capture must happen before the first write, or RestoreLength would restore the
            // modded length.
            if (_vanillaDayLength < 0L) _vanillaDayLength = env.m_dayLengthSec;
            long want = Math.Max(1L, (long)Math.Round(_len));
            if (env.m_dayLengthSec != want) env.m_dayLengthSec = want;
        }

        private static void RestoreLength(EnvMan env)
        {
            if (env == null || _vanillaDayLength < 0L) return;
            if (env.m_dayLengthSec != _vanillaDayLength) env.m_dayLengthSec = _vanillaDayLength;
        }

        /// <summary>
        /// Expects "t0;d0;len;night" in invariant culture, ignoring fields after the fourth. It
        /// rejects lengths outside 60 s to 31536000 s, nights not shorter than the cycle and a
        /// non-finite t0; a NaN length or night also fails the range checks.
        /// </summary>
        private static bool Parse(string value, out double t0, out int d0, out double len, out double night)
        {
            t0 = 0.0;
            d0 = 0;
            len = VanillaLength;
            night = 540.0;
            string[] p = value.Trim().Split(';');
            if (p.Length < 4) return false;
            CultureInfo inv = CultureInfo.InvariantCulture;
            bool ok = double.TryParse(p[0], NumberStyles.Float, inv, out t0)
                      && int.TryParse(p[1], NumberStyles.Integer, inv, out d0)
                      && double.TryParse(p[2], NumberStyles.Float, inv, out len)
                      && double.TryParse(p[3], NumberStyles.Float, inv, out night);
            return ok && len >= 60.0 && len <= 31536000.0 && night > 0.0 && night < len
                      && !double.IsNaN(t0) && !double.IsInfinity(t0);
        }

        /// <summary>
        /// Runs only on the server: writes a new key when the configured minutes differ from what
        /// is in force, keeping the current day number and visible time of day.
        /// </summary>
        private static void ServerCheck()
        {
            ZNet net = ZNet.instance;
            ZoneSystem zs = ZoneSystem.instance;
            if (net == null || !net.IsServer() || zs == null || EnvMan.instance == null) return;
            if (Cfg.DayMinutes == null) return;
            // Minutes are clamped to 1..720 and converted to seconds.
            double dayQ = Mathf.Clamp(Cfg.DayMinutes.Value, 1, 720) * 60.0;
            double nightQ = Mathf.Clamp(Cfg.NightMinutes.Value, 1, 720) * 60.0;
            double totalQ = dayQ + nightQ;

            double now = net.GetTimeSeconds();
            int day;
            float visualB;
            if (Active)
            {
                // Both lengths already match within half a second, so there is nothing to write.
                if (Math.Abs(_len - totalQ) < 0.5 && Math.Abs(_half * 2.0 * _len - nightQ) < 0.5) return;
                day = Day(now);
                visualB = Visual(Raw(now), _half);
            }
            else
            {
                // With no key in force, a config equal to the game's 1260 s day and 540 s night
                // needs no key.
                if (Math.Abs(dayQ - 1260.0) < 0.5 && Math.Abs(nightQ - 540.0) < 0.5) return;
                // The current day and phase come from the game's own length, preferring the
                // captured value.
                double vanLen = _vanillaDayLength > 0L ? _vanillaDayLength : Math.Max(1L, EnvMan.instance.m_dayLengthSec);
                double c = now / vanLen;
                day = (int)Math.Floor(c);
                visualB = Visual(c - Math.Floor(c), VanillaNightHalf);
            }
            // a is the new night half; tB puts the new origin where Cycles(now) equals rawB, so
            // Day(now) stays day and the visual fraction is unchanged. For a 20 min day and 10 min
            // night, a = 600 / 1800 / 2 = 1/6; at visual 0.5, rawB = 1/6 + 0.25 / 0.5 * 2/3 = 0.5,
            // so tB = now - 900.
            double a = nightQ / totalQ / 2.0;
            double rawB = RawOf(visualB, a);
            double tB = now - rawB * totalQ;
            CultureInfo inv = CultureInfo.InvariantCulture;
            // The round-trip "R" format lets Parse read back the exact doubles.
            string v = tB.ToString("R", inv) + ";" + day.ToString(inv) + ";" + totalQ.ToString("R", inv) + ";" + nightQ.ToString("R", inv);
            zs.SetGlobalKey(KeyName + " " + v);
            Plugin.Log("Day length set: " + (dayQ / 60.0).ToString("0", inv) + " min of day and "
                       + (nightQ / 60.0).ToString("0", inv) + " min of night (day " + day + " kept).");
            // Forces the next Tick to read the new key at once instead of up to a second later.
            _nextRead = 0f;
        }

        /// <summary>
        /// Targets the next morning still ahead, because subtracting one night half moves day
        /// boundaries onto mornings. Past _half, now - _half * _len lies in the current day, so the
        /// target is tomorrow's morning; in the early night half it lies in the previous day, so +1
        /// gives this day's morning. The speed is one twelfth of the gap, so a longer wait skips
        /// faster.
        /// </summary>
        internal static void SkipToMorning(EnvMan env)
        {
            double now = ZNet.instance.GetTimeSeconds();
            double m = MorningStart(Day(now - _half * _len) + 1);
            if (SkipTime != null) SkipTime(env) = true;
            if (SkipTo != null) SkipTo(env) = m;
            if (SkipSpeed != null) SkipSpeed(env) = (m - now) / 12.0;
        }
    }

    [HarmonyPatch(typeof(EnvMan), "RescaleDayFraction")]
    internal static class DayCycleFractionPatch
    {
        /// <summary>
        /// Replaces the day fraction with the visual fraction of the current raw phase; returning
        /// false skips the original.
        /// </summary>
        private static bool Prefix(ref float __result)
        {
            if (!DayCycle.Active || ZNet.instance == null) return true;
            __result = DayCycle.Visual(DayCycle.Raw(ZNet.instance.GetTimeSeconds()), DayCycle.NightHalf);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnvMan), "GetDay", typeof(double))]
    internal static class DayCycleDayPatch
    {
        private static bool Prefix(double time, ref int __result)
        {
            if (!DayCycle.Active) return true;
            // Day number for any given time from the shared origin and length.
            __result = DayCycle.Day(time);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnvMan), "GetCurrentDay")]
    internal static class DayCycleCurrentDayPatch
    {
        private static bool Prefix(ref int __result)
        {
            if (!DayCycle.Active || ZNet.instance == null) return true;
            __result = DayCycle.Day(ZNet.instance.GetTimeSeconds());
            return false;
        }
    }

    [HarmonyPatch(typeof(EnvMan), "GetMorningStartSec")]
    internal static class DayCycleMorningPatch
    {
        private static bool Prefix(int day, ref double __result)
        {
            if (!DayCycle.Active) return true;
            // Morning time of the requested day from the shared cycle.
            __result = DayCycle.MorningStart(day);
            return false;
        }
    }

    [HarmonyPatch(typeof(EnvMan), "SkipToMorning")]
    internal static class DayCycleSkipPatch
    {
        private static bool Prefix(EnvMan __instance)
        {
            if (!DayCycle.Active || ZNet.instance == null) return true;
            // Any exception lets the game's own skip run instead.
            try { DayCycle.SkipToMorning(__instance); return false; }
            catch { return true; }
        }
    }
}
