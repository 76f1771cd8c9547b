using System;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // A day and a night of any length, applied for the whole world.
    //
    // The host writes the two lengths, with the midnight the cycle is anchored at, into a global key that every install reads;
    // each install works the time of day out of that key. Without the key the game's own day length is used.
    internal static class DayCycle
    {
        internal static bool Active;

        const string KeyName = "cynotix_uq_daycycle";

        // The game's cycle: 30 minutes in all, with night taking 0.15 of it on each side of midnight.
        const double VanillaLength = 1800d, VanillaNightHalf = 0.15;

        static double _t0;			// the world time of the midnight the cycle is anchored at
        static int _d0;			// the day that begins at that midnight
        static string _raw;			// the value last read
        static double _len = VanillaLength, _half = VanillaNightHalf;
        static long _vanillaDayLength = -1;
        static float _nextServer, _nextRead;

        static HarmonyLib.AccessTools.FieldRef<EnvMan, T> Field<T>(string name)
        {
            try { return AccessTools.Field(typeof(EnvMan), name) != null ? AccessTools.FieldRefAccess<EnvMan, T>(name) : null; }
            catch { return null; }
        }

        // Sleep-skip fields of the game; one that is missing is left alone.
        static readonly HarmonyLib.AccessTools.FieldRef<EnvMan, bool> SkipTime = Field<bool>("m_skipTime");
        static readonly HarmonyLib.AccessTools.FieldRef<EnvMan, double> SkipTo = Field<double>("m_skipToTime");
        static readonly HarmonyLib.AccessTools.FieldRef<EnvMan, double> SkipSpeed = Field<double>("m_timeSkipSpeed");

        // The game's day fraction for a share of the cycle: night takes half on each side of midnight, day the rest, and each
        // part is stretched onto the game's own quarters.
        internal static float Visual(double raw, double half)
        {
            if (raw < half) return (float)(raw / half * 0.25);
            if (raw <= 1d - half) return (float)(0.25 + (raw - half) / (1d - 2d * half) * 0.5);
            return (float)(0.75 + (raw - (1d - half)) / half * 0.25);
        }

        static double RawOf(double visual, double half)
        {
            if (visual < 0.25) return visual / 0.25 * half;
            if (visual <= 0.75) return half + (visual - 0.25) / 0.5 * (1d - 2d * half);
            return 1d - half + (visual - 0.75) / 0.25 * half;
        }

        // Cycles since the anchor; the day number and the share of the current day under the lengths last read.
        static double Cycles(double t) { return (t - _t0) / _len; }
        internal static int Day(double t) { return _d0 + (int)Math.Floor(Cycles(t)); }
        internal static double Raw(double t) { double c = Cycles(t); return c - Math.Floor(c); }

        // The world time at which the given day's morning starts, under the lengths last read.
        internal static double MorningStart(int day) { return _t0 + (day - _d0) * _len + _half * _len; }
        internal static double Length { get { return _len; } }
        internal static double NightHalf { get { return _half; } }

        // ---- every install: the lengths the host set, read as they are set and put onto the game's clock --------------------------
        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now >= _nextRead) { _nextRead = now + 1f; Read(); }
            if (now >= _nextServer) { _nextServer = now + 2f; try { ServerCheck(); } catch (Exception e) { Plugin.Warn("Day length: " + e.Message); } }
        }

        static void Read()
        {
            ZoneSystem zs = ZoneSystem.instance;
            EnvMan env = EnvMan.instance;

            string raw = null;
            bool set = false;
            try { set = zs != null && zs.GetGlobalKey(KeyName, out raw); }
            catch { set = false; }

            if (!set || string.IsNullOrEmpty(raw))
            {
                if (Active) Plugin.Log("Day length: the game's own day length is used.");
                Active = false; _raw = null;
                RestoreLength(env);
                return;
            }

            if (Active && string.Equals(raw, _raw, StringComparison.Ordinal))
            {
                KeepLength(env);
                return;
            }

            double t0, len, night;
            int d0;
            if (!Parse(raw, out t0, out d0, out len, out night)) { Active = false; _raw = null; RestoreLength(env); return; }

            _raw = raw; _t0 = t0; _d0 = d0;
            _len = len;
            _half = night / len / 2d;
            Active = true;
            KeepLength(env);
        }

        // The game's own day length is set to the cycle here, and put back when the key is gone.
        static void KeepLength(EnvMan env)
        {
            if (env == null) return;
            if (_vanillaDayLength < 0) _vanillaDayLength = env.m_dayLengthSec;
            long want = Math.Max(1L, (long)Math.Round(_len));
            if (env.m_dayLengthSec != want) env.m_dayLengthSec = want;
        }

        static void RestoreLength(EnvMan env)
        {
            if (env == null || _vanillaDayLength < 0) return;
            if (env.m_dayLengthSec != _vanillaDayLength) env.m_dayLengthSec = _vanillaDayLength;
        }

        static bool Parse(string value, out double t0, out int d0, out double len, out double night)
        {
            t0 = 0d; d0 = 0; len = VanillaLength; night = VanillaLength * VanillaNightHalf * 2d;
            string[] parts = value.Trim().Split(';');
            if (parts.Length < 4) return false;
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            return double.TryParse(parts[0], System.Globalization.NumberStyles.Float, inv, out t0) &&
                   int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, inv, out d0) &&
                   double.TryParse(parts[2], System.Globalization.NumberStyles.Float, inv, out len) &&
                   double.TryParse(parts[3], System.Globalization.NumberStyles.Float, inv, out night) &&
                   len >= 60d && night > 0d && night < len && !double.IsNaN(t0) && !double.IsInfinity(t0);
        }

        // ---- host: work out the anchor and write it when the lengths have been changed -------------------------------------------
        static void ServerCheck()
        {
            ZNet zn = ZNet.instance;
            ZoneSystem zs = ZoneSystem.instance;
            if (zn == null || !zn.IsServer() || zs == null || EnvMan.instance == null) return;
            if (Cfg.DayMinutes == null) return;
            double day = Mathf.Clamp(Cfg.DayMinutes.Value, 1, 720) * 60d, night = Mathf.Clamp(Cfg.NightMinutes.Value, 1, 720) * 60d;
            double len = day + night;
            double now = zn.GetTimeSeconds();

            int curDay;
            float curVisual;
            if (Active)
            {	// nothing to write while the lengths are those already set
                if (Math.Abs(_len - len) < 0.5 && Math.Abs(_half * 2d * _len - night) < 0.5) return;
                curDay = Day(now);
                curVisual = Visual(Raw(now), _half);
            }
            else
            {
                if (Math.Abs(day - 1260d) < 0.5 && Math.Abs(night - 540d) < 0.5) return;
                double systemLength = _vanillaDayLength > 0 ? _vanillaDayLength : VanillaLength;
                double vraw = now / systemLength;
                curDay = (int)Math.Floor(vraw);
                curVisual = Visual(vraw - Math.Floor(vraw), VanillaNightHalf);
            }
            double half = night / len / 2d;
            double rawNow = RawOf(curVisual, half);

            // Four numbers: the anchor, the day that begins there, the cycle length and the night length, written without culture.
            System.Globalization.CultureInfo cu = System.Globalization.CultureInfo.InvariantCulture;
            string value = (now - rawNow * len).ToString("R", cu) + ";" + curDay.ToString(cu) + ";" +
                           len.ToString("R", cu) + ";" + night.ToString("R", cu);
            zs.SetGlobalKey(KeyName + " " + value);
            Plugin.Log("Day length set: " + (day / 60).ToString("0", cu) + " min of day and " + (night / 60).ToString("0", cu) + " min of night (day " + curDay + " kept).");
            _nextRead = 0f;
        }

        // Sleeping skips ahead to the next morning under the lengths set here.
        internal static void SkipToMorning(EnvMan env)
        {
            double now = ZNet.instance.GetTimeSeconds();
            int lastDay = Day(now - _half * _len);		// the day ending in the midnight that started the night being slept through
            double goal = MorningStart(lastDay + 1);		// dawn: the midnight that day in the new length ends in
            if (SkipTime != null) SkipTime(env) = true;
            if (SkipTo != null) SkipTo(env) = goal;
            if (SkipSpeed != null) SkipSpeed(env) = (goal - now) / 12d;
        }
    }

    // The game's own fraction of the day, worked out from the lengths set here.
    [HarmonyPatch(typeof(EnvMan), "RescaleDayFraction")]
    static class DayCycleFractionPatch
    {
        static bool Prefix(ref float __result)
        {
            if (!DayCycle.Active || ZNet.instance == null) return true;
            __result = DayCycle.Visual(DayCycle.Raw(ZNet.instance.GetTimeSeconds()), DayCycle.NightHalf);
            return false;
        }
    }

}
