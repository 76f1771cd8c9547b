/*
 * Two plain data holders. InfusedState keeps one character's infusion data: its view, trait and
 * element codes, the movement, AI, sense and light values saved before changes, and its name and
 * star-colour data. InfusedHit pairs an attacker with a health value.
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
        internal bool Saved;             // the base values below were taken
        /// <summary>
        /// Valid only once Saved is true; until then these hold no base values.
        /// </summary>
        internal float Speed, Walk, Run, Swim, FlySlow, FlyFast;
        internal MonsterAI Monster;
        internal BaseAI Ai;
        internal float AttackInterval;
        internal float View, Hear;
        internal Light Glow;
        internal float GlowBase;
        internal object Hud;
        internal int NameVersion = -1;
        internal System.Collections.Generic.List<Component> Stars;
        internal System.Collections.Generic.List<Color> StarOriginal;
        internal string BaseName;
        internal string Name;
    }

    internal sealed class InfusedHit
    {
        internal Character Attacker;
        internal float Health;
    }
}
