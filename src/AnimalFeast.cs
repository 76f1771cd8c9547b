/*
 * AnimalState and GrowState are mutable data holders with no behaviour of their own. AnimalState
 * bundles one creature's game components with a definition, a float field and saved numeric
 * values. GrowState pairs any component with a definition, a float and an egg flag.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    internal sealed class AnimalState
    {
        internal int Id;
        internal Tameable Tame;
        internal MonsterAI AI;
        internal ZNetView NView;
        internal Procreation Breeding;
        internal AnimalDef Def;
        internal float Next;
        internal int VanillaMaxCreatures;
        internal float VanillaPregnancy;
        internal float VanillaTame;
        internal float VanillaFed;
        /// <summary>
        /// Ordinal comparers make key lookups exact and case-sensitive, regardless of the current
        /// culture.
        /// </summary>
        internal readonly Dictionary<string, string> Food =
            new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, ItemDrop> FoodDrop =
            new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
    }

    internal sealed class GrowState
    {
        internal Component C;
        internal AnimalDef Def;
        internal float Vanilla;
        internal bool Egg;
    }
}
