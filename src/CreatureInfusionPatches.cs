/*
 * Hooks creature spawn, removal, damage, max health, death, drop lists, hover names and the enemy
 * HUD, and forwards each to CreatureInfusions. Most hooks return early unless
 * CreatureInfusions.Active is set, but the Awake, OnDestroy and drop-list hooks call through
 * without that check. Each call is wrapped so that an exception in infusion code is swallowed and
 * the game's own method still runs; the death hook logs a warning instead. The damage hook carries
 * an InfusedHit from its prefix to its postfix through Harmony's __state.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Character.Awake postfix so new creatures can roll an infusion.
    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class InfusionAwakePatch
    {
        private static void Postfix(Character __instance)
        {
            try { CreatureInfusions.OnAwake(__instance); } catch { }
        }
    }

    [HarmonyPatch(typeof(Character), "OnDestroy")]
    internal static class InfusionDestroyPatch
    {
        private static void Prefix(Character __instance)
        {
            // As a prefix, this runs while the creature is still intact, before the game's
            // OnDestroy.
            try { CreatureInfusions.OnDestroyed(__instance); } catch { }
        }
    }

    // The prefix reads the hit before damage lands; the postfix follows up
    // on the state it returned.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class InfusionDamagePatch
    {
        private static void Prefix(Character __instance, HitData hit, ref InfusedHit __state)
        {
            // Cleared first so the postfix skips its follow-up when infusions are inactive or
            // OnHit throws.
            __state = null;
            if (!CreatureInfusions.Active) return;
            try { __state = CreatureInfusions.OnHit(__instance, hit); } catch { }
        }

        private static void Postfix(Character __instance, InfusedHit __state)
        {
            if (__state == null) return;
            try { CreatureInfusions.AfterHit(__instance, __state); } catch { }
        }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class InfusionAppliedPatch
    {
        private static void Postfix(Character __instance)
        {
            if (!CreatureInfusions.Active) return;
            try { CreatureInfusions.OnDamageApplied(__instance); }
            catch { }
        }
    }

    // Scales base max health by the infusion's factor.
    [HarmonyPatch(typeof(Character), "GetMaxHealthBase")]
    internal static class InfusionHealthPatch
    {
        private static void Postfix(Character __instance, ref float __result)
        {
            if (!CreatureInfusions.Active) return;
            // Not wrapped in try, so an exception from HealthFactor reaches the caller. With a
            // base of 100 and a factor of 1.5, the result is 150.
            __result = __result * CreatureInfusions.HealthFactor(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class InfusionDeathPatch
    {
        private static void Prefix(Character __instance)
        {
            if (!CreatureInfusions.Active) return;
            // Runs before the game's OnDeath, so the creature's state is unchanged when
            // CreatureInfusions sees it.
            try { CreatureInfusions.OnDeath(__instance); }
            catch (System.Exception e) { Plugin.Warn("Splitting creature: " + e.Message); }
        }
    }

    // Lets infusions adjust the drop list.
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    internal static class InfusionLootPatch
    {
        private static void Postfix(CharacterDrop __instance,
            List<KeyValuePair<UnityEngine.GameObject, int>> __result)
        {
            // OnDrops edits the game's drop list in place.
            try { CreatureInfusions.OnDrops(__instance, __result); } catch { }
        }
    }

    // Name tag, when enabled.
    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
    internal static class InfusionNamePatch
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            if (!CreatureInfusions.Active || Cfg.CiNameTag == null || !Cfg.CiNameTag.Value) return;
            // The hover name is replaced only if Name returns without throwing.
            try { __result = CreatureInfusions.Name(__instance, __result); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(EnemyHud), "ShowHud")]
    internal static class InfusionHudPatch
    {
        private static void Postfix(EnemyHud __instance, Character c)
        {
            if (!CreatureInfusions.Active || c == null) return;
            try { CreatureInfusions.OnShowHud(__instance, c); }
            catch { }
        }
    }
}
