using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// One skill-bound ability: its id and translation key, the game skill it follows,
    /// its group, its power range and unit, and its settings.
    /// </summary>
    internal sealed class SkillAbility
    {
        internal readonly string Id;
        internal readonly string Key;
        internal readonly Skills.SkillType Skill;
        internal readonly int Group;
        internal readonly int PowerDefault;
        internal readonly int PowerMin;
        internal readonly int PowerMax;
        internal readonly string Unit;
        internal readonly string Desc;
        /// <summary>
        /// The constructor leaves these null.
        /// </summary>
        internal BoolSetting On;
        internal IntSetting Level;
        internal IntSetting Power;

        internal string Name { get { return Translation.T(Key); } }

        internal SkillAbility(string id, Skills.SkillType skill, int group,
                              int def, int min, int max, string unit, string desc)
        {
            Id = id;
            // Lowercased invariantly so the key doesn't depend on the user's culture. For example,
            // "Dash" becomes "sr_dash".
            Key = "sr_" + id.ToLowerInvariant();
            Skill = skill;
            Group = group;
            PowerDefault = def;
            // The constructor doesn't check the order of min, default and max.
            PowerMin = min;
            PowerMax = max;
            Unit = unit;
            Desc = desc;
        }
    }


}
