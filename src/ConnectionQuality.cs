/*
 * Defines the per-player connection statistics and the snapshot that carries them in a ZPackage.
 * Write emits a version number, the player count and each player's fields in a fixed order. Read
 * accepts only version 2 with a count between zero and ConnectionStats.MaxPlayers, reading the
 * fields back in that same order. Score and Band are left out of the package entirely.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal sealed class CnPlayer
    {
        internal string Name = "";
        internal bool IsHost;
        internal int PingMs;
        /// <summary>
        /// Quality and Perf default to -1 instead of zero, and that value travels unchanged through
        /// Write and Read.
        /// </summary>
        internal float Quality = -1f;
        internal float Stall;
        internal int QueueBytes;
        internal int OutKb;
        internal int MinKb;
        internal int MaxKb;
        internal int LimitState;
        internal float Perf = -1f;
        internal int Fps;
        // Server-side fields (do not travel to the client):
        internal float Score = -1f;
        internal int Band = -1;
    }

    // Snapshot v2: [int version][int count] then per player
    //   str name, bool isHost, int ping, float quality, float stall,
    //   int queue, int outKb, int min, int max, int limitState,
    //   float perf, int fps
    internal sealed class CnSnapshot
    {
        /// <summary>
        /// Capacity 16 is only an initial size; Read adds one entry per serialized player.
        /// </summary>
        internal readonly List<CnPlayer> Players =
            new List<CnPlayer>(16);
        internal float ReceivedAt;

        internal void Write(ZPackage pkg)
        {
            // The leading 2 must match the check in Read. Changing the field list means changing
            // both methods and this number together, or Read will misalign.
            pkg.Write(2);
            pkg.Write(Players.Count);
            for (int i = 0; i < Players.Count; i++)
            {
                CnPlayer p = Players[i];
                // A null name is written as empty so the reader always gets a string.
                pkg.Write(p.Name ?? "");
                pkg.Write(p.IsHost);
                pkg.Write(p.PingMs);
                pkg.Write(p.Quality);
                pkg.Write(p.Stall);
                pkg.Write(p.QueueBytes);
                pkg.Write(p.OutKb);
                pkg.Write(p.MinKb);
                pkg.Write(p.MaxKb);
                pkg.Write(p.LimitState);
                pkg.Write(p.Perf);
                pkg.Write(p.Fps);
            }
        }

        internal static CnSnapshot Read(ZPackage pkg)
        {
            if (pkg == null) return null;
            int version = pkg.ReadInt();
            if (version != 2) return null;
            int count = pkg.ReadInt();
            // A negative or oversized count makes Read return null before any player is read.
            if (count < 0 || count > ConnectionStats.MaxPlayers) return null;
            CnSnapshot snap = new CnSnapshot();
            for (int i = 0; i < count; i++)
            {
                CnPlayer p = new CnPlayer();
                p.Name = pkg.ReadString();
                p.IsHost = pkg.ReadBool();
                p.PingMs = pkg.ReadInt();
                p.Quality = pkg.ReadSingle();
                p.Stall = pkg.ReadSingle();
                p.QueueBytes = pkg.ReadInt();
                p.OutKb = pkg.ReadInt();
                p.MinKb = pkg.ReadInt();
                p.MaxKb = pkg.ReadInt();
                p.LimitState = pkg.ReadInt();
                p.Perf = pkg.ReadSingle();
                p.Fps = pkg.ReadInt();
                snap.Players.Add(p);
            }
            // ReceivedAt is not set here, so a fresh snapshot holds 0 until the caller stamps it.
            return snap;
        }
    }
}
