/*
 * Carries one set of server frame, memory, world and plugin counters. Write puts every field into
 * a ZPackage behind a version number of 2, and Read takes them out in exactly the same order, so
 * any field that is added or moved must change in both together. Read also accepts version 1
 * packets, which end after Moved and leave HasMore false, and it reads the two wild counters only
 * when bytes remain. Verdict and ModTotal are computed from the received values.
 */
using System;
using UnityEngine;

namespace UltimateQOL;
// Numbers for !qol monitor as sent from the server to clients.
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
    /// Sets the fixed number of slots in Mod, TopNames and TopMs. Write and Read loop over it, so
    /// changing it changes the packet layout.
    /// </summary>
    internal const int Top = 5;
    internal readonly float[] Mod = new float[Top];       // this plugin, sliced by system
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
    /// <summary>
    /// These two are 64-bit and go out through the long overload, so Read must take them back with
    /// ReadLong.
    /// </summary>
    internal long Removed;
    internal long Moved;

    internal float ReceivedAt;        // client side only

    // Fields below are only present from version 2 on.

    internal bool HasMore;
    internal float ModAll;
    internal float GcPerMin;
    /// <summary>
    /// A null entry marks an unused slot.
    /// </summary>
    internal readonly string[] TopNames = new string[Top];
    internal readonly float[] TopMs = new float[Top];

    internal int JobsWaiting;
    internal int JobsFailed;
    internal int SavesWaiting;
    internal int NetSaved;
    internal int SteamState;
    internal int SteamConns;
    internal long MonstersMoved;
    internal int MonstersTrouble;
    internal int Animals;

    // Only present when the packet still has data left after the fields above.
    internal bool HasWild;
    /// <summary>
    /// Both stay 0 when HasWild is false; HasWild is what separates a sent zero from a counter that
    /// was never sent.
    /// </summary>
    internal int WildWatched;
    internal long WildRemoved;

    /// <summary>
    /// Always writes the full version 2 layout including the wild counters, so a snapshot read back
    /// from it has HasMore and HasWild set.
    /// </summary>
    internal void Write(ZPackage p)
    {
        const int version = 2;
        p.Write(version);
        p.Write(FrameAvg);
        p.Write(FrameMax);
        p.Write(Cpu);
        p.Write(MemMb);
        p.Write(ManagedMb);
        p.Write(Cores);
        p.Write(Zdos);
        p.Write(Players);
        p.Write(Items);
        p.Write(Creatures);
        p.Write(Containers);
        for (int i = 0; i < Top; i++)
        {
            p.Write(Mod[i]);
        }

        p.Write(CleanTracked);
        p.Write(CleanQueued);
        p.Write(SweepTracked);
        p.Write(DeviceQueue);
        p.Write(WorldPending);
        p.Write(WorldProgress);
        p.Write(DeviceBudget);
        p.Write(DeviceInterval);
        p.Write(WorldRunning);
        p.Write(Pressure);
        p.Write(Removed);
        p.Write(Moved);

        p.Write(ModAll);
        p.Write(GcPerMin);
        for (int i = 0; i < Top; i++)
        {
            // An unused slot goes out as an empty string, and Read turns it back into null.
            p.Write(TopNames[i] ?? "");
            p.Write(TopMs[i]);
        }

        p.Write(JobsWaiting);
        p.Write(JobsFailed);
        p.Write(SavesWaiting);
        p.Write(NetSaved);
        p.Write(SteamState);
        p.Write(SteamConns);
        p.Write(MonstersMoved);
        p.Write(MonstersTrouble);
        p.Write(Animals);
        p.Write(WildWatched);
        p.Write(WildRemoved);
    }

    // null for an unknown version.
    internal static MonitorSnapshot Read(ZPackage p)
    {
        int v = p.ReadInt();
        // Any other version returns before a field is read, leaving the package position just past
        // the version number.
        if (v != 1 && v != 2)
        {
            return null;
        }

        var s = new MonitorSnapshot();
        s.FrameAvg = p.ReadSingle();
        s.FrameMax = p.ReadSingle();
        s.Cpu = p.ReadSingle();
        s.MemMb = p.ReadSingle();
        s.ManagedMb = p.ReadSingle();
        s.Cores = p.ReadInt();
        s.Zdos = p.ReadInt();
        s.Players = p.ReadInt();
        s.Items = p.ReadInt();
        s.Creatures = p.ReadInt();
        s.Containers = p.ReadInt();
        for (int i = 0; i < Top; i++)
        {
            s.Mod[i] = p.ReadSingle();
        }

        s.CleanTracked = p.ReadInt();
        s.CleanQueued = p.ReadInt();
        s.SweepTracked = p.ReadInt();
        s.DeviceQueue = p.ReadInt();
        s.WorldPending = p.ReadInt();
        s.WorldProgress = p.ReadSingle();
        s.DeviceBudget = p.ReadSingle();
        s.DeviceInterval = p.ReadSingle();
        s.WorldRunning = p.ReadBool();
        s.Pressure = p.ReadBool();
        s.Removed = p.ReadLong();
        s.Moved = p.ReadLong();
        // A version 1 packet ends here, so all later fields keep their defaults: zeros, false and
        // null names.
        if (v >= 2)
        {
            // Marks that the version 2 fields were present, so a display can tell them apart from
            // defaults.
            s.HasMore = true;
            s.ModAll = p.ReadSingle();
            s.GcPerMin = p.ReadSingle();
            for (int i = 0; i < Top; i++)
            {
                string name = p.ReadString();
                s.TopNames[i] = name.Length > 0 ? name : null;
                s.TopMs[i] = p.ReadSingle();
            }

            s.JobsWaiting = p.ReadInt();
            s.JobsFailed = p.ReadInt();
            s.SavesWaiting = p.ReadInt();
            s.NetSaved = p.ReadInt();
            s.SteamState = p.ReadInt();
            s.SteamConns = p.ReadInt();
            s.MonstersMoved = p.ReadLong();
            s.MonstersTrouble = p.ReadInt();
            s.Animals = p.ReadInt();

            // Read only while the packet still has data left: an older sender
            // stops after the line above.
            if (p.GetPos() < p.Size())
            {
                s.HasWild = true;
                s.WildWatched = p.ReadInt();
                s.WildRemoved = p.ReadLong();
            }
        }

        return s;
    }

    // 0, 1 or 2 from the average and worst frame times; higher is worse.
    internal int Verdict
    {
        get
        {
            int v = 0;
            // For example, a FrameAvg of 45 gives 1, and a FrameMax of 600 then raises it to 2.
            // The worst frame can only raise the level, never lower it.
            if (FrameAvg > 70) { v = 2; } else if (FrameAvg > 40) { v = 1; }
            if (FrameMax > 500) { v = Math.Max(v, 2); } else if (FrameMax > 150) { v = Math.Max(v, 1); }
            return v;
        }
    }

    internal float ModTotal
    {
        get
        {
            // Sums every Mod slot; a new snapshot gives 0.
            float t = 0;
            for (int i = 0; i < Mod.Length; i++)
            {
                t += Mod[i];
            }

            return t;
        }
    }
}
