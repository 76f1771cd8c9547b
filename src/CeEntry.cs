/*
 * Holds one keyed override record: health, speed, an int array Res, an attack map and a drop list,
 * where numbers below zero keep the game's value. Empty reports whether a record sets anything at
 * all, and Clone gives a deep copy.
 */
using System;
using System.Collections.Generic;

namespace UltimateQOL
{
    internal sealed class CeDrop
    {
        internal string Item;
        internal int Min = 1;
        internal int Max = 1;
        internal int Chance = 1000;
        internal bool OnePerPlayer;

        internal CeDrop Clone()
        {
            return new CeDrop { Item = Item, Min = Min, Max = Max, Chance = Chance, OnePerPlayer = OnePerPlayer };
        }
    }

    // A value below zero means "leave as the game has it".
    internal sealed class CeEntry
    {
        internal string Key;
        internal int Health = -1;
        internal int Speed = -1;
        internal int[] Res;
        internal Dictionary<string, int> Attacks;
        internal List<CeDrop> Drops;

        /// <summary>
        /// A Drops list counts as soon as it exists, even empty, while Attacks needs one entry and
        /// Res one element at zero or above; e.g. Res {-1,-1} and nothing else gives true.
        /// </summary>
        internal bool Empty
        {
            get
            {
                if (Health >= 0 || Speed >= 0 || Drops != null) return false;
                if (Attacks != null && Attacks.Count > 0) return false;
                if (Res != null)
                    for (int i = 0; i < Res.Length; i++) if (Res[i] >= 0) return false;
                return true;
            }
        }

        /// <summary>
        /// Res, Attacks and every drop are copied into new objects, so edits to the copy never
        /// reach this entry; the copied map compares keys ordinally whatever the source used.
        /// </summary>
        internal CeEntry Clone()
        {
            CeEntry c = new CeEntry { Key = Key, Health = Health, Speed = Speed };
            if (Res != null) c.Res = (int[])Res.Clone();
            if (Attacks != null) c.Attacks = new Dictionary<string, int>(Attacks, StringComparer.Ordinal);
            if (Drops != null)
            {
                c.Drops = new List<CeDrop>(Drops.Count);
                for (int i = 0; i < Drops.Count; i++) c.Drops.Add(Drops[i].Clone());
            }
            return c;
        }
    }
}
