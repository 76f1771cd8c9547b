/*
 * Declares two mutable holder classes with fields only and no methods: InfusedState groups
 * references to a character, its network view, AI, light, a HUD object and star components with
 * float, int, bool and string values, and InfusedHit groups an attacker, a health value and four
 * flags. All fields are internal, so any code in the assembly reads and writes them directly.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal sealed class InfusedState
    {
        internal Character C;
        internal ZNetView NView;
        internal int Trait;
        internal int Element;
        internal bool Saved;
        internal float Speed, Walk, Run, Swim, FlySlow, FlyFast;
        internal MonsterAI Monster;
        internal BaseAI Ai;
        internal float AttackInterval, View, Hear;
        internal Light Glow;
        internal float GlowBase;
        internal object Hud;
        internal List<UnityEngine.Component> Stars;
        internal List<Color> StarOriginal;
        internal string BaseName;
        /// <summary>
        /// Starts at -1 rather than the int default of 0; every other field starts at its type's
        /// default.
        /// </summary>
        internal int NameVersion = -1;
        internal string Name;
        internal float Shield, ShieldAt;
        internal bool ShieldReady;
        internal bool Used;
        internal bool Enraged;
        internal bool GoldGlow;
        internal int Evolved;
        internal float FleeLow, FleeTime;
    }

    internal sealed class InfusedHit
    {
        internal Character Attacker;
        internal float Health;
        internal bool Vampiric, Thorns, Summon, Evolve;
    }
}
