/*
 * Stops smelter and cooking station timers from counting game time that jumped while the local
 * player slept. Each Tick call compares how far game time moved against real time. A large jump
 * soon after the player was in bed is stored as an interval, keeping at most 16. SkippedIn sums
 * how much of a recent window overlaps those intervals, and both postfixes subtract that amount
 * from the station's delta.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace UltimateQOL
{
    internal static class SleepPause
    {
        private struct Skip { internal long From, To; }
        private static readonly List<Skip> Skips = new List<Skip>(8);
        private static long _lastTicks = -1;
        private static float _lastReal;
        private static float _inBedAt = -100f;

        private static bool Enabled => Cfg.SleepPause != null && Cfg.SleepPause.Value;

        private static ZNet _session;

        internal static void Tick()
        {
            ZNet clock = ZNet.instance;
            // Resetting the baseline stops the next sample from measuring across the gap.
            if (!Enabled || clock == null) { _lastTicks = -1; return; }

            // A new ZNet instance starts a new clock, so intervals from the previous one are
            // dropped.
            if (!ReferenceEquals(clock, _session))
            {
                _session = clock;
                Skips.Clear();
                _lastTicks = -1;
            }

            Player me = Player.m_localPlayer;
            float realNow = UnityEngine.Time.unscaledTime;
            if (me != null && (me.InBed() || me.IsSleeping())) _inBedAt = realNow;

            long ticks = clock.GetTime().Ticks;
            if (_lastTicks > 0)
            {
                double advanced = (ticks - _lastTicks) / 1e7;
                double realElapsed = realNow - _lastReal;
                const double Threshold = 3.0;
                // Example: 0.5 s real and 3600 s of game time gives 3600 - 1.5 > 60, which is
                // recorded only if the player was in bed within the last 10 real seconds.
                if (advanced - realElapsed * Threshold > 60.0 && realNow - _inBedAt < 10f)
                {
                    Skips.Add(new Skip { From = _lastTicks, To = ticks });
                    if (Skips.Count > 16) Skips.RemoveAt(0);
                }
            }
            _lastTicks = ticks;
            _lastReal = realNow;
        }

        internal static double SkippedIn(double deltaSeconds)
        {
            if (!Enabled || Skips.Count == 0 || deltaSeconds <= 1d || ZNet.instance == null) return 0d;
            long now = ZNet.instance.GetTime().Ticks;
            // TimeSpan ticks run at 1e7 per second.
            long start = now - (long)(deltaSeconds * 1e7);
            long missed = 0;
            for (int i = 0; i < Skips.Count; i++)
            {
                // Each interval is clamped to the window: with a window of 500..1500 s and a skip
                // of 400..900 s, 400 s counts.
                long from = Math.Max(start, Skips[i].From);
                long to = Math.Min(now, Skips[i].To);
                if (to > from) missed += to - from;
            }
            return missed / 1e7;
        }
    }

    [HarmonyPatch(typeof(Smelter), "GetDeltaTime")]
    internal static class SleepPauseSmelterPatch
    {
        private static void Postfix(ref double __result)
        {
            double skipped = SleepPause.SkippedIn(__result);
            if (skipped > 0d) __result = Math.Max(0d, __result - skipped);
        }
    }

    [HarmonyPatch(typeof(CookingStation), "GetDeltaTime")]
    internal static class SleepPauseCookingPatch
    {
        private static void Postfix(ref float __result)
        {
            double skipped = SleepPause.SkippedIn(__result);
            if (skipped > 0d) __result = (float)Math.Max(0d, __result - skipped);
        }
    }
}
