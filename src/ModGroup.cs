/*
 * Holds one group's id, its name, and its lists of creature, item and piece names; Total adds up
 * the counts of the three lists.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    internal sealed class ModGroup
    {
        internal string Id;
        internal string Name;
        internal readonly List<string> Creatures = new List<string>();
        internal readonly List<string> Items = new List<string>();
        internal readonly List<string> Pieces = new List<string>();
        internal int Total { get { return Creatures.Count + Items.Count + Pieces.Count; } }
    }
}
