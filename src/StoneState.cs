/*
 * Holds one record's mutable state as plain internal fields, with no logic; only a few fields get
 * non-default starting values.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

internal sealed class StoneState
{
    internal ZDOID Id;
    internal Vector3 Pos;
    internal Vector2s Zone;
    internal long Creator;
    /// <summary>
    /// Starts empty rather than null, so reads need no null check until something assigns null.
    /// </summary>
    internal string OwnerName = "";
    internal bool On;
    internal bool Paused;
    internal bool Spawners;
    internal bool Cap;
    internal int Ok;
    internal float Rate = 1f;
    internal bool Burn;
    internal double End;
    internal float Left;
    internal int Spawned;
    internal bool Dirty;
    internal float EmptySince = -1f;
    internal float PushedAt = -100f;
}
