using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using HarmonyLib;

namespace UltimateQOL
{
    // Where the mod's frame time goes, measured rather than guessed at: a timer per section of the mod
    // and the frame time beside it, averaged over each report.

    // The items lying on the ground, read from the game's own instance list.
    internal static class GroundItemsList
    {
        /// <summary>
        /// The game's private static list; null if the field is missing.
        /// </summary>
        static readonly FieldInfo Field = AccessTools.Field(typeof(ItemDrop), "s_instances");

        internal static List<ItemDrop> All
        {
            get { try { return Field != null ? Field.GetValue(null) as List<ItemDrop> : null; } catch { return null; } }
        }

        /// <summary>
        /// Zero when the list can't be read.
        /// </summary>
        internal static int Count { get { List<ItemDrop> all = All; return all == null ? 0 : all.Count; } }

        /// <summary>
        /// Seconds since the spawn stamp (DateTime ticks); -1 when there is no stamp or no ZNet.
        /// </summary>
        internal static double AgeOf(ZDO zdo)
        {
            if (zdo == null || ZNet.instance == null) return -1d;
            long stamp = zdo.GetLong(ZDOVars.s_spawnTime, 0L);
            if (stamp <= 0L) return -1d;
            return (ZNet.instance.GetTime() - new System.DateTime(stamp)).TotalSeconds;
        }

        // What auto-destroy may take: dropped items, not part of anything built, and not a fish.
        internal static bool Eligible(ItemDrop item)
        {
            if (item == null || !item.m_autoDestroy) return false;
            if (item.IsPiece()) return false;
            if (item.GetComponent<Fish>() != null) return false;
            ZNetView view = item.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo != null && zdo.GetBool(ZDOVars.s_piece, false)) return false;
            return true;
        }
    }

    internal static class Perf
    {
        /// <summary>
        /// Bucket indices for End; Count is the array length, not a bucket.
        /// </summary>
        internal const int Devices = 0, Animals = 1, Stations = 2, Cleanup = 3, Sweep = 4, Count = 5;
        static readonly long[] Ticks = new long[Count];
        static double _frameSum;
        static double _frameMax;
        static int _frames;

        internal static long Begin() { return Stopwatch.GetTimestamp(); }
        internal static void End(int bucket, long start) { Ticks[bucket] += Stopwatch.GetTimestamp() - start; }

        internal static void Frame(float seconds)
        {
            _frameSum += seconds;
            if (seconds > _frameMax) _frameMax = seconds;
            _frames++;
        }

        // Everything since the last report, then start again - a continuous average would wash a
        // ten-second stall into nothing two updates on.
        internal static void Take(out float avgMs, out float maxMs, float[] modMs)
        {
            // With no frames recorded the divisor is 1, so the mod times come back as raw totals
            // rather than a division by zero.
            int frames = System.Math.Max(1, _frames);
            avgMs = (float)(_frameSum / frames * 1000.0);
            maxMs = (float)(_frameMax * 1000.0);
            for (int i = 0; i < Count; i++)
            {
                // Ticks to milliseconds per frame: 50,000 ticks at a frequency of 10,000,000 over
                // 10 frames gives 0.5 ms.
                if (modMs != null && i < modMs.Length) modMs[i] = (float)(Ticks[i] * 1000.0 / Stopwatch.Frequency / frames);
                // Reset even when modMs is null or too short, so each report starts from zero.
                Ticks[i] = 0;
            }
            _frameSum = 0.0;
            _frameMax = 0.0;
            _frames = 0;
        }
    }
}
