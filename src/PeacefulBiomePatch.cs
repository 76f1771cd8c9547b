/*
 * Connects PeacefulBiome and MistRule to the game's AI and mist. Both IsEnemy postfixes can only
 * turn an enemy result into false, when IsCalm holds. The UpdateAI prefix drops a calm creature's
 * current target, and the RPC_Damage prefix records provocation before the damage runs. The mist
 * prefix skips ParticleMist updates while MistRule.Hidden is true.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
    internal static class PeacefulIsEnemyStaticPatch
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (__result && PeacefulBiome.IsCalm(a, b)) __result = false;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character) })]
    internal static class PeacefulIsEnemyPatch
    {
        private static void Postfix(Character ___m_character, Character other, ref bool __result)
        {
            if (__result && PeacefulBiome.IsCalm(___m_character, other)) __result = false;
        }
    }

    // drop the target of a calm creature
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class PeacefulTargetPatch
    {
        private static void Prefix(Character ___m_character, ref Character ___m_targetCreature)
        {
            // Clearing the target before UpdateAI runs keeps a calm creature from acting on a
            // player it already chose.
            if (___m_targetCreature != null
                && PeacefulBiome.IsCalm(___m_character, ___m_targetCreature))
                ___m_targetCreature = null;
        }
    }

    // 被打才进入处于活动状态
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class PeacefulHitPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            PeacefulBiome.OnHit(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(ParticleMist), "Update")]
    internal static class MistUpdatePatch
    {
        private static readonly FieldInfo PsField
            = AccessTools.Field(typeof(ParticleMist), "m_ps");
        private static MethodInfo _clear;
        private static bool _cleared;

        private static bool Prefix(ParticleMist __instance)
        {
            // When the mist shows again, _cleared resets, so the next hidden period clears
            // particles once more.
            if (!MistRule.Hidden())
            {
                _cleared = false;
                return true;
            }
            if (!_cleared)
            {
                _cleared = true;
                try
                {
                    object ps = PsField != null ? PsField.GetValue(__instance) : null;
                    if (ps != null)
                    {
                        // Clear is looked up by reflection once and reused. _clear and _cleared
                        // are static, so every ParticleMist shares them.
                        if (_clear == null) _clear = ps.GetType().GetMethod("Clear", Type.EmptyTypes);
                        if (_clear != null) _clear.Invoke(ps, null);
                    }
                }
                catch { }
            }
            // Returning false skips the game's Update for as long as the mist is hidden.
            return false;
        }
    }
}
