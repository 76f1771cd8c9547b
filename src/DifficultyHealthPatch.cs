using HarmonyLib;

namespace UltimateQOL
{
    // Enemy health: bosses follow the boss multiplier, everything else the enemy multiplier.
    // Tamed creatures and all players are left alone.
    [HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
    internal static class DifficultyHealthPatch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            if (!Difficulty.On || __instance == null) return;
            try
            {
                if (__instance.IsPlayer()) return;
                if (__instance.IsBoss())
                {
                    __result *= Difficulty.BossHealth;
                    return;
                }
                ZNetView view = __instance.GetComponent<ZNetView>();
                // The tamed check only runs once the view has a ZDO, so creatures without network
                // data are scaled as enemies.
                if (view != null && view.GetZDO() != null && __instance.IsTamed()) return;
                __result *= Difficulty.EnemyHealth;
            }
            catch { }
        }
    }

    // Boss damage. While a hit from a boss is processed, the global enemy damage rate is replaced
    // by the boss damage rate and restored afterwards. A negative rate leaves vanilla in place.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class DifficultyBossDamagePatch
    {
        /// <summary>
        /// The state starts empty so that the finalizer restores nothing when this hit did not come
        /// from a boss, the rate stays vanilla or an earlier prefix skipped this one.
        /// </summary>
        private static void Prefix(HitData hit, ref float? __state)
        {
            __state = null;
            float target = Difficulty.BossDamageRate();
            if (target < 0f || hit == null) return;
            try
            {
                Character attacker = hit.GetAttacker();
                if (attacker == null || !attacker.IsBoss()) return;
                __state = Game.m_enemyDamageRate;
                Game.m_enemyDamageRate = target;
            }
            catch { }
        }

        /// <summary>
        /// A finalizer runs even when the original method throws, so the global rate never stays at
        /// the boss value after a failed hit.
        /// </summary>
        private static void Finalizer(float? __state)
        {
            if (__state.HasValue) Game.m_enemyDamageRate = __state.Value;
        }
    }
}
