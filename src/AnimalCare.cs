/*
 * Two data holders with no behaviour. AnimalState groups one creature's components, its AnimalDef
 * and several numeric values, and GrowState pairs a component with an AnimalDef, a float and an
 * egg flag.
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
  /// Both maps compare keys ordinally, so lookups are case-sensitive and culture-independent.
  /// </summary>
  internal readonly Dictionary<string,string> Food=new Dictionary<string,string>(StringComparer.Ordinal);
  internal readonly Dictionary<string,ItemDrop> FoodDrop=new Dictionary<string,ItemDrop>(StringComparer.Ordinal);
 }
 internal sealed class GrowState
 {
  internal Component C;
  internal AnimalDef Def;
  internal float Vanilla;
  internal bool Egg;
 }
}
