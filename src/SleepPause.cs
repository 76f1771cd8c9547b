using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Keeps sleep from advancing smelters. Every frame the ZNet clock is read; when one frame
    /// advances it by more than half a second and more than five times the real frame time,
    /// while the local player was in bed within the last ten seconds, the gap is recorded as
    /// skipped. A device's delta time then has the skipped part inside it taken out.
    /// </summary>
    [HarmonyPatch(typeof(Smelter), "GetDeltaTime")]
    internal static class SleepPauseSmelterPatch
    {
        private static void Postfix(ref double __result)
        {
            double cut = SleepPause.SkippedIn(__result);
            // Clamped so the delta never goes negative.
            if (cut > 0d) __result = Math.Max(0d, __result - cut);
        }
    }

    /// <summary>The same for cooking stations.</summary>
    [HarmonyPatch(typeof(CookingStation), "GetDeltaTime")]
    internal static class SleepPauseCookingPatch
    {
        private static void Postfix(ref float __result)
        {
            double cut = SleepPause.SkippedIn(__result);
            if (cut > 0d) __result = (float)Math.Max(0d, __result - cut);
        }
    }

    internal static class SleepPause
    {
        /// <summary>ZNet's clock and the real time at the last look.</summary>
        private static long _lastTicks = -1;
        /// <summary>
        /// A negative _lastTicks means no earlier reading; the first frame after a reset only
        /// records.
        /// </summary>
        private static float _lastReal;

        /// <summary>Real time the local player was last seen in bed.</summary>
        private static float _inBedAt = -100f;
        private static ZNet _session;

        private struct Skip { internal long From, To; }
        private static readonly List<Skip> Skips = new List<Skip>(8);

        private static bool Enabled
        {
            get { return Cfg.SleepPause != null && Cfg.SleepPause.Value; }
        }

        /// <summary>Called once per frame.</summary>
        internal static void Tick()
        {
            ZNet zn = ZNet.instance;
            if (!Enabled || zn == null) { _lastTicks = -1; return; }
            // A new ZNet instance is a new session; old skips belong to another clock.
            if (!ReferenceEquals(zn, _session)) { _session = zn; Skips.Clear(); _lastTicks = -1; }

            Player p = Player.m_localPlayer;
            float real = Time.unscaledTime;
            if (p != null && (p.InBed() || p.IsSleeping())) _inBedAt = real;

            long now = zn.GetTime().Ticks;
            if (_lastTicks > 0)
            {
                // Ticks are 100 ns, 1e7 per second. For example, 3600 s in a 0.02 s frame passes
                // both tests.
                double adv = (now - _lastTicks) / 1e7;
                double frame = real - _lastReal;
                // More than half a second and more than five times this frame's real time,
                // while someone was in bed: the clock skipped ahead.
                if (adv > 0.5 && adv > frame * 5.0 && real - _inBedAt < 10f)
                {
                    int last = Skips.Count - 1;
                    if (last >= 0 && Skips[last].To == _lastTicks)
                        Skips[last] = new Skip { From = Skips[last].From, To = now };   // one sleep, however many frames cross it
                    else
                    {
                        Skips.Add(new Skip { From = _lastTicks, To = now });
                        // Only the 16 most recent skips are kept.
                        if (Skips.Count > 16) Skips.RemoveAt(0);
                    }
                }
            }
            _lastTicks = now;
            _lastReal = real;
        }

        /// <summary>How much of the coming <paramref name="deltaSeconds"/> the server just skipped.</summary>
        internal static double SkippedIn(double deltaSeconds)
        {
            // Deltas of a second or less are ordinary updates and are never reduced.
            if (!Enabled || Skips.Count == 0 || deltaSeconds <= 1.0 || ZNet.instance == null) return 0d;
            long now = ZNet.instance.GetTime().Ticks;
            // The window is the last deltaSeconds before now; each skip's overlap with it is
            // summed.
            long from = now - (long)(deltaSeconds * 1e7);
            long cut = 0;
            for (int i = 0; i < Skips.Count; i++)
            {
                long a = Math.Max(from, Skips[i].From), b = Math.Min(now, Skips[i].To);
                if (b > a) cut += b - a;
            }
            // For example, a 4000 s delta holding a 3600 s skip yields 3600, leaving 400 s of
            // work.
            return cut / 1e7;
        }
    }
}
