/*
 * Harmony patches that hook game methods on status effects, blocking, hits, projectiles,
 * gathering, mounts, food, crafting, building and skills, and hand each event to SkillRewards.
 * Cost hooks are postfixes that take the game's computed stamina or damage by reference, so
 * SkillRewards can lower the final figure. Hit and placement hooks pass what a prefix saw to a
 * later step, either through Harmony's __state or the shared SpearLanding flag. Finalizers clear
 * that state even when the game's method throws. The TreeLog and Tameable Awake hooks, UseStamina,
 * level-ups and the skills window run without the AnyOn check.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // The game methods that feed SkillRewards. Each patch returns at once while no ability is
    // on (SkillRewards.AnyOn), and swallows its own errors so the game's method always runs.

    // --- Lower costs: the local player's status-effect modifiers ---------------------------

    [HarmonyPatch(typeof(SEMan), "ModifyBlockStaminaUsage")]
    internal static class SkillGuardPatch
    {
        /// <summary>
        /// Runs after the game has worked out staminaUse, so the ref lets Lower reduce that final
        /// figure by the Guard ability.
        /// </summary>
        private static void Postfix(SEMan __instance, ref float staminaUse)
        {
            if (!SkillRewards.AnyOn) return;
            try { SkillRewards.Lower(__instance, SkillRewards.Guard, ref staminaUse); } catch { }
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyRunStaminaDrain")]
    internal static class SkillBreathPatch
    {
        /// <summary>
        /// Same pattern as the block hook, applied to the running drain with the Breath ability.
        /// </summary>
        private static void Postfix(SEMan __instance, ref float drain)
        {
            if (!SkillRewards.AnyOn) return;
            try { SkillRewards.Lower(__instance, SkillRewards.Breath, ref drain); } catch { }
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyDodgeStaminaUsage")]
    internal static class SkillLightStepPatch
    {
        private static void Postfix(SEMan __instance, ref float staminaUse)
        {
            if (!SkillRewards.AnyOn) return;
            try { SkillRewards.Lower(__instance, SkillRewards.LightStep, ref staminaUse); } catch { }
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyFallDamage")]
    internal static class SkillSoftLandingPatch
    {
        /// <summary>
        /// Here the figure lowered is fall damage, not stamina.
        /// </summary>
        private static void Postfix(SEMan __instance, ref float damage)
        {
            if (!SkillRewards.AnyOn) return;
            try { SkillRewards.Lower(__instance, SkillRewards.SoftLanding, ref damage); } catch { }
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyAttackStaminaUsage")]
    internal static class SkillAttackStaminaPatch
    {
        private static void Postfix(SEMan __instance, ref float staminaUse)
        {
            if (!SkillRewards.AnyOn) return;
            // Attacks go through AttackStamina rather than Lower, so their rule is kept apart from
            // the other cost hooks.
            try { SkillRewards.AttackStamina(__instance, ref staminaUse); } catch { }
        }
    }

    // --- Hits ---------------------------------------------------------------------------

    // A perfect block of the local player: the block timer was still inside the parry window
    // when the hit came, and the block held.
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class SkillParryPatch
    {
        /// <summary>
        /// Harmony's triple-underscore injection reads the private m_blockTimer before BlockAttack
        /// runs. The verdict is kept in __state for the postfix.
        /// </summary>
        private static void Prefix(Humanoid __instance, Character attacker, float ___m_blockTimer, out bool __state)
        {
            // An out parameter must be assigned before the try, so a throw inside the check leaves
            // the verdict false.
            __state = false;
            try
            {
                // Example: with a parry window of 0.25, a block timer of 0.1 counts as a parry; a
                // timer of 0.3 does not.
                __state = SkillRewards.AnyOn && __instance == Player.m_localPlayer
                    && ___m_blockTimer < BlockTuning.ParryWindow(__instance, attacker);
            }
            catch { }
        }

        private static void Postfix(bool __result, bool __state)
        {
            // __result is BlockAttack's return; a reward needs both the early timing and a block
            // that held.
            if (!__state || !__result) return;
            try { SkillRewards.Parried(); } catch { }
        }
    }

    // The local player's hits on creatures, before they are sent to the creature's owner.
    // Bleed and pierce hits (Inside) are the abilities' own and are left alone.
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class SkillHitPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Inside is checked first, so hits the abilities deal themselves do not re-enter OnHit
            // and chain more rewards. Hits on players are skipped.
            if (SkillRewards.Inside || hit == null || __instance == null || __instance.IsPlayer() || !SkillRewards.AnyOn) return;
            try
            {
                // The cast gives null when the attacker is not a Player, so only the local
                // player's hits go on.
                Player p = hit.GetAttacker() as Player;
                if (p != null && p == Player.m_localPlayer) SkillRewards.OnHit(p, __instance, hit);
            }
            catch (Exception e) { Plugin.Warn("Skill rewards: hit: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(Projectile), "Setup")]
    internal static class SkillShotPatch
    {
        /// <summary>
        /// As a prefix, OnShot sees hitData and the item before the game's Setup uses them. The
        /// owner is not filtered here.
        /// </summary>
        private static void Prefix(Character owner, HitData hitData, ItemDrop.ItemData item)
        {
            if (!SkillRewards.AnyOn) return;
            try { SkillRewards.OnShot(owner, hitData, item); } catch { }
        }
    }

    // Pierce and the spear's landing. SpearLanding only lives for this one hit, so the drop
    // the projectile leaves in it is the spear that comes back.
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class SkillProjectileHitPatch
    {
        private static void Prefix(Projectile __instance, Collider collider, Vector3 hitPoint)
        {
            // Cleared on every hit, even with abilities off, so a flag left from an earlier hit
            // cannot mark an unrelated drop as the returning spear.
            SkillRewards.SpearLanding = false;
            if (SkillRewards.Inside || !SkillRewards.AnyOn) return;
            try { SkillRewards.BeforeProjectileHit(__instance, collider, hitPoint); } catch { }
        }

        /// <summary>
        /// Runs whether OnHit returned or threw. Returning __exception passes any error on
        /// unchanged, while the flag is still reset.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            SkillRewards.SpearLanding = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "DropItem")]
    internal static class SkillSpearDropPatch
    {
        private static void Postfix(ItemDrop __result)
        {
            // Only the first drop while the flag is up is taken. The flag is cleared before
            // Dropped, so a second drop in the same hit is left alone.
            if (!SkillRewards.SpearLanding || __result == null) return;
            SkillRewards.SpearLanding = false;
            try { SkillRewards.Dropped(__result); } catch { }
        }
    }

    // --- Gathering ----------------------------------------------------------------------

    [HarmonyPatch(typeof(TreeLog), "Damage")]
    internal static class SkillLogHitPatch
    {
        private static void Prefix(TreeLog __instance, HitData hit)
        {
            if (!SkillRewards.AnyOn) return;
            // A prefix, so BeforeLogHit acts before the game applies this hit to the log.
            try { SkillRewards.BeforeLogHit(__instance, hit); } catch { }
        }
    }

    [HarmonyPatch(typeof(TreeLog), "Awake")]
    internal static class SkillLogAppearPatch
    {
        /// <summary>
        /// Runs with abilities off too, so every log that appears reaches LogAppeared.
        /// </summary>
        private static void Postfix(TreeLog __instance)
        {
            try { SkillRewards.LogAppeared(__instance); } catch { }
        }
    }

    [HarmonyPatch(typeof(MineRock5), "Damage")]
    internal static class SkillRockHitPatch
    {
        /// <summary>
        /// A postfix, so AfterRockHit sees the rock after the game has applied the hit.
        /// </summary>
        private static void Postfix(MineRock5 __instance, HitData hit)
        {
            if (!SkillRewards.AnyOn) return;
            try { SkillRewards.AfterRockHit(__instance, hit); }
            catch (Exception e) { Plugin.Warn("Skill rewards: vein mining: " + e.Message); }
        }
    }

    // --- Summons, mounts, food, crafting ------------------------------------------------

    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class SkillSummonPatch
    {
        private static void Postfix(Tameable __instance)
        {
            // Like the log hook, this runs for every tameable whether or not an ability is on.
            try { SkillRewards.TameableAppeared(__instance); } catch { }
        }
    }

    // The mount's stamina comes back faster: its regeneration step runs on a longer time.
    [HarmonyPatch(typeof(Sadle), "UpdateStamina")]
    internal static class SkillMountPatch
    {
        private static void Prefix(Sadle __instance, ref float dt)
        {
            if (!SkillRewards.AnyOn) return;
            // The step is stretched only for a mount OwnMount accepts. Example: if Pct gives 0.5,
            // a 0.02 s step counts as 0.03 s, so the regeneration per frame is 1.5 times.
            try { if (SkillRewards.OwnMount(__instance)) dt *= 1f + SkillRewards.Pct(SkillRewards.MountBond); } catch { }
        }
    }

    [HarmonyPatch(typeof(Player), "EatFood")]
    internal static class SkillEatPatch
    {
        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            // A false __result means the food was not eaten, so nothing is rewarded.
            if (!__result || !SkillRewards.AnyOn) return;
            try { SkillRewards.Ate(__instance, item); } catch { }
        }
    }

    [HarmonyPatch(typeof(Player), "ConsumeResources")]
    internal static class SkillCraftPatch
    {
        private static void Postfix(Player __instance, Piece.Requirement[] requirements, int qualityLevel)
        {
            if (!SkillRewards.AnyOn) return;
            // A postfix, so the resources are already taken when Crafted runs; the quality level
            // is passed on.
            try { SkillRewards.Crafted(__instance, requirements, qualityLevel); }
            catch (Exception e) { Plugin.Warn("Skill rewards: crafting: " + e.Message); }
        }
    }

    // --- Terraforming: the hoe and cultivator's bigger circle ---------------------------

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class SkillPlacePatch
    {
        private static void Prefix(Player __instance, Piece piece, out float[] __state)
        {
            // Assigned before the AnyOn return, since an out parameter must be set on every path.
            // Null means nothing was changed.
            __state = null;
            if (!SkillRewards.AnyOn) return;
            // BeforePlace returns the radii to put back, which Harmony keeps in __state for the
            // finalizer.
            try { __state = SkillRewards.BeforePlace(__instance, piece); } catch { }
        }

        // A finalizer, so the radii are put back even when the game's placement throws.
        private static Exception Finalizer(Exception __exception, Piece piece, float[] __state)
        {
            // AfterPlace is handed __state even when it is null, as when abilities were off or
            // BeforePlace threw.
            try { SkillRewards.AfterPlace(piece, __state); } catch { }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "UseStamina")]
    internal static class SkillPlaceStaminaPatch
    {
        private static void Prefix(Player __instance, ref float v)
        {
            // There is no AnyOn check or filter here. Stamina sees every stamina use of every
            // player and may change v before it is spent.
            try { SkillRewards.Stamina(__instance, ref v); } catch { }
        }
    }

    // --- Skills -------------------------------------------------------------------------

    [HarmonyPatch(typeof(Player), "OnSkillLevelup")]
    internal static class SkillLevelUpPatch
    {
        private static void Postfix(Player __instance, Skills.SkillType skill, float level)
        {
            // Level-ups reach LevelUp even while no ability is on.
            try { SkillRewards.LevelUp(__instance, skill, level); } catch { }
        }
    }

    [HarmonyPatch(typeof(SkillsDialog), "Setup")]
    internal static class SkillsWindowPatch
    {
        private static void Postfix(SkillsDialog __instance, Player player)
        {
            // Runs after the game's Setup has filled the dialog, so SkillsWindow works on the
            // finished window.
            try { SkillRewards.SkillsWindow(__instance, player); }
            catch (Exception e) { Plugin.Warn("Skill rewards: skills window: " + e.Message); }
        }
    }
}
