using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // How long each stage takes per frame, by name. Start sets the clock, Lap charges the time
    // since the previous Lap to a stage, Frame counts frames, Window reads what the stages cost
    // since the previous Window call, and Append writes the totals into a report.
    internal static class ModProfile
    {
        private const int Max = 96;
        private static readonly string[] Names = new string[Max];
        private static readonly long[] Total = new long[Max];
        private static readonly long[] Peak = new long[Max];
        private static readonly Dictionary<string, int> Slots = new Dictionary<string, int>(Max, StringComparer.Ordinal);
        private static int _count;
        private static long _last;
        /// <summary>
        /// Milliseconds per Stopwatch tick. At 10,000,000 ticks per second this is 0.0001 ms.
        /// </summary>
        private static readonly double TickMs = 1000.0 / Stopwatch.Frequency;
        private static readonly long[] Seen = new long[Max];
        private static long _frames;
        private static long _seenFrames;
        private static int _cursor;

        internal static void Start() { _last = Stopwatch.GetTimestamp(); }

        /// <summary>
        /// Called once per frame. Averages in Window and Append divide by this count.
        /// </summary>
        internal static void Frame() { _frames++; }

        // Charges the time since the last Lap to this stage.
        internal static void Lap(string name)
        {
            long now = Stopwatch.GetTimestamp();
            long elapsed = now - _last;
            _last = now;
            // Stages tend to be lapped in the same order every frame, so the slot after the last
            // one used is tried first before looking the name up.
            int index = _cursor;
            // The fast path matches only the same string instance. Equal text in another instance
            // falls back to the ordinal dictionary lookup.
            if (index >= _count || !ReferenceEquals(Names[index], name))
            {
                int known;
                if (!Slots.TryGetValue(name, out known))
                {
                    // With all 96 slots taken, a new name's time is dropped. _last has already
                    // moved, so the next lap does not absorb it.
                    if (_count >= Max)
                        return;
                    known = _count++;
                    Names[known] = name;
                    Slots[name] = known;
                }
                index = known;
            }
            // The cursor may equal _count. The next Lap then fails the range check and does the
            // lookup.
            _cursor = index + 1;
            Total[index] += elapsed;
            if (elapsed > Peak[index])
                Peak[index] = elapsed;
        }

        // Fills the caller's names and milliseconds per frame, heaviest first, leaving unused
        // slots empty, and returns the sum over all stages.
        internal static float Window(string[] names, float[] ms)
        {
            // With no Frame call since the last Window, the costs are divided by one instead of
            // zero.
            long frames = Math.Max(1, _frames - _seenFrames);
            _seenFrames = _frames;
            float whole = 0f;
            // ms must be at least as long as names.
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = null;
                ms[i] = 0f;
            }

            for (int i = 0; i < _count; i++)
            {
                // Example: 50,000 new ticks over 10 frames at 10 MHz gives 0.5 ms per frame.
                float took = (float)((Total[i] - Seen[i]) * TickMs / frames);
                Seen[i] = Total[i];
                whole += took;
                for (int s = 0; s < names.Length; s++)
                {
                    // This inserts into a list kept heaviest first. When there are more stages
                    // than slots, only the heaviest stay, but whole still sums every stage.
                    if (names[s] == null || ms[s] < took)
                    {
                        for (int k = names.Length - 1; k > s; k--)
                        {
                            names[k] = names[k - 1];
                            ms[k] = ms[k - 1];
                        }
                        names[s] = Names[i];
                        ms[s] = took;
                        break;
                    }
                }
            }

            return whole;
        }

        // Average per frame and worst single lap for each stage, heaviest first, up to fifteen
        // lines, skipping stages that cost next to nothing.
        internal static void Append(StringBuilder b)
        {
            // This uses all-time totals and frames, unaffected by Window's bookkeeping.
            long frames = Math.Max(1, _frames);
            b.Append("Time per frame of each part (average / worst, ms, ").Append(frames)
             .Append(" frames):\n");
            var order = new List<int>(_count);
            double whole = 0;
            for (int i = 0; i < _count; i++)
            {
                order.Add(i);
                whole += Total[i] * TickMs / frames;
            }

            order.Sort((a, c) => Total[c].CompareTo(Total[a]));
            b.Append("  whole mod ").Append(whole.ToString("0.000", CultureInfo.InvariantCulture))
             .Append(" ms\n");
            int lines = 0;
            for (int k = 0; k < order.Count && lines < 15; k++)
            {
                int i = order[k];
                double per = Total[i] * TickMs / frames;
                // A stage is left out only when its average is under 0.001 ms and its worst lap
                // under 1 ms.
                if (per < 0.001 && Peak[i] * TickMs < 1)
                    continue;
                b.Append("  ").Append(Names[i]).Append(' ')
                 .Append(per.ToString("0.000", CultureInfo.InvariantCulture)).Append(" / ")
                 .Append((Peak[i] * TickMs).ToString("0.0", CultureInfo.InvariantCulture))
                 .Append('\n');
                lines++;
            }
        }
    }
}
