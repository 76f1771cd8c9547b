/*
 * Holds one set of frame, memory, world and mod counters and packs it into a ZPackage for the
 * network. Write and Read must list the same fields in the same order and types, starting with the
 * version word 1. Read returns null for any other version. ModTotal and Verdict derive summary
 * values from the stored numbers.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal sealed class MonitorSnapshot
    {
        internal float FrameAvg;
        internal float FrameMax;
        internal float Cpu;
        internal float MemMb;
        internal float ManagedMb;
        internal int Cores;
        internal int Zdos;
        internal int Players;
        internal int Items;
        internal int Creatures;
        internal int Containers;
        /// <summary>
        /// Fixed at 5 values, matching the loops in Write and Read.
        /// </summary>
        internal readonly float[] Mod = new float[5];
        internal int CleanTracked;
        internal int CleanQueued;
        internal int SweepTracked;
        internal int DeviceQueue;
        internal int WorldPending;
        internal float WorldProgress;
        internal float DeviceBudget;
        internal float DeviceInterval;
        internal bool WorldRunning;
        internal bool Pressure;
        internal long Removed;
        internal long Moved;
        /// <summary>
        /// Not part of Write or Read.
        /// </summary>
        internal float ReceivedAt;

        internal void Write(ZPackage p)
        {
            // A version word first so old and new builds share one server without garbage.
            p.Write(1);
            p.Write(FrameAvg); p.Write(FrameMax); p.Write(Cpu); p.Write(MemMb); p.Write(ManagedMb);
            p.Write(Cores); p.Write(Zdos); p.Write(Players); p.Write(Items); p.Write(Creatures); p.Write(Containers);
            for (int i = 0; i < 5; i++) p.Write(Mod[i]);
            p.Write(CleanTracked); p.Write(CleanQueued); p.Write(SweepTracked);
            p.Write(DeviceQueue); p.Write(WorldPending); p.Write(WorldProgress);
            p.Write(DeviceBudget); p.Write(DeviceInterval);
            p.Write(WorldRunning); p.Write(Pressure); p.Write(Removed); p.Write(Moved);
        }

        internal static MonitorSnapshot Read(ZPackage p)
        {
            // For any other version the rest of the package is left unread and no snapshot is
            // made.
            if (p.ReadInt() != 1) return null;
            MonitorSnapshot s = new MonitorSnapshot();
            s.FrameAvg = p.ReadSingle(); s.FrameMax = p.ReadSingle(); s.Cpu = p.ReadSingle();
            s.MemMb = p.ReadSingle(); s.ManagedMb = p.ReadSingle();
            s.Cores = p.ReadInt(); s.Zdos = p.ReadInt(); s.Players = p.ReadInt(); s.Items = p.ReadInt();
            s.Creatures = p.ReadInt(); s.Containers = p.ReadInt();
            for (int i = 0; i < 5; i++) s.Mod[i] = p.ReadSingle();
            s.CleanTracked = p.ReadInt(); s.CleanQueued = p.ReadInt(); s.SweepTracked = p.ReadInt();
            s.DeviceQueue = p.ReadInt(); s.WorldPending = p.ReadInt(); s.WorldProgress = p.ReadSingle();
            s.DeviceBudget = p.ReadSingle(); s.DeviceInterval = p.ReadSingle();
            s.WorldRunning = p.ReadBool(); s.Pressure = p.ReadBool(); s.Removed = p.ReadLong(); s.Moved = p.ReadLong();
            return s;
        }

        internal float ModTotal
        {
            // Sum of the five Mod values.
            get { float t = 0; for (int i = 0; i < Mod.Length; i++) t += Mod[i]; return t; }
        }

        internal int Verdict
        {
            get
            {
                int v = 0;
                // The grade is 0, 1 or 2, taking the worse of the two tests: FrameAvg 50 gives 1,
                // and FrameMax 600 then raises it to 2.
                if (FrameAvg > 70f) v = 2; else if (FrameAvg > 40f) v = 1;
                if (FrameMax > 500f) v = Math.Max(v, 2); else if (FrameMax > 150f) v = Math.Max(v, 1);
                return v;
            }
        }
    }

}
