using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // The "133 - Combat" rules no other system applies: free sprint out of combat, the stamina
    // of a perfect block, the knockback of melee hits and stagger resistance after a stagger.
    // Tick keeps what they read (whether something targets the local player, which enemies still
    // resist stagger); the patches below apply them where the game works each value out.
    internal static class CombatTweaks
    {
        // Same rule as the other balance options: only when this peer is the authority or the
        // server runs the mod.
        internal static bool Allowed => ConfigSync.IsAuthority || ConfigSync.ServerHasMod;

        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf = TargetRef();

        private static AccessTools.FieldRef<MonsterAI, Character> TargetRef()
        {
            // A renamed field leaves free sprint always on instead of failing when the type loads.
            try { return AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature"); }
            catch { return null; }
        }

        /// <summary>Something targeted the local player at the last scan (every 0.5 s).</summary>
        internal static bool Targeted;
        private static float _scanAt;

        /// <summary>Set by the BlockAttack prefix while the local player's perfect block runs.</summary>
        internal static bool Parrying;

        // Enemy -> Time.time until which it takes less stagger damage.
        private static readonly Dictionary<Character, float> Resisting = new Dictionary<Character, float>();
        private static readonly List<Character> Expired = new List<Character>(8);

        internal static void Tick()
        {
            float now = Time.time;
            if (Resisting.Count > 0)
            {
                // Dead, destroyed and recovered enemies are dropped, so the table stays small.
                foreach (KeyValuePair<Character, float> kv in Resisting)
                    if (kv.Key == null || kv.Key.IsDead() || now >= kv.Value) Expired.Add(kv.Key);
                for (int i = 0; i < Expired.Count; i++) Resisting.Remove(Expired[i]);
                Expired.Clear();
            }
            if (Cfg.FreeSprint == null || !Cfg.FreeSprint.Value)
            {
                Targeted = false;
                _scanAt = 0f;
                return;
            }
            if (now < _scanAt) return;
            _scanAt = now + 0.5f;
            Targeted = IsTargeted(Player.m_localPlayer);
        }

        private static bool IsTargeted(Player p)
        {
            if (p == null || TargetOf == null) return false;
            List<Character> all = Character.GetAllCharacters();
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsPlayer() || c.IsDead()) continue;
                MonsterAI ai = c.GetComponent<MonsterAI>();
                if (ai != null && TargetOf(ai) == p) return true;
            }
            return false;
        }

        // ---- free sprint and parry cost (the local player's stamina) -------------------

        internal static void RunDrain(SEMan sem, ref float drain)
        {
            // Only the running cost is dropped: the game still asks for some stamina to start.
            if (Cfg.FreeSprint == null || !Cfg.FreeSprint.Value || Targeted || !Allowed) return;
            if (SkillRewards.Owner(sem) != null) drain = 0f;
        }

        internal static void BlockStamina(SEMan sem, ref float staminaUse)
        {
            if (!Parrying || Cfg.ParryCostPct == null || SkillRewards.Owner(sem) == null) return;
            // 100 % is the game's cost, 0 % a free parry, 200 % double.
            staminaUse = Mathf.Max(0f, staminaUse * Cfg.ParryCostPct.Value / 100f);
        }

        internal static bool IsParry(Humanoid defender, Character attacker, float blockTimer)
        {
            if (Cfg.ParryCostPct == null || Cfg.ParryCostPct.Value == 100 || !Allowed) return false;
            if (defender == null || defender != Player.m_localPlayer) return false;
            // The same window the block itself uses, lag compensation included.
            return blockTimer < BlockTuning.ParryWindow(defender, attacker);
        }

        // ---- melee knockback -------------------------------------------------------------

        internal static void Knockback(Character target, HitData hit)
        {
            if (Cfg.KnockbackPct == null || Cfg.KnockbackPct.Value == 100 || !Allowed) return;
            if (target == null || target.IsPlayer() || hit.m_ranged || !IsMelee(hit.m_skill)) return;
            Player p = hit.GetAttacker() as Player;
            if (p == null || p != Player.m_localPlayer) return;
            hit.m_pushForce *= Cfg.KnockbackPct.Value / 100f;
        }

        private static bool IsMelee(Skills.SkillType skill)
        {
            switch (skill)
            {
                case Skills.SkillType.Swords:
                case Skills.SkillType.Knives:
                case Skills.SkillType.Clubs:
                case Skills.SkillType.Axes:
                case Skills.SkillType.Spears:
                case Skills.SkillType.Polearms:
                case Skills.SkillType.Unarmed:
                    return true;
                default:
                    return false;
            }
        }

        // ---- stagger resistance ----------------------------------------------------------

        private static bool ResistOn => Cfg.StaggerResistSec != null && Cfg.StaggerResistSec.Value > 0 && Allowed;

        internal static void StaggerTaken(Character c, ref float damage)
        {
            if (!ResistOn || c == null || c.IsPlayer() || Cfg.StaggerResistPct == null) return;
            float until;
            if (Resisting.TryGetValue(c, out until) && Time.time < until)
                damage *= Cfg.StaggerResistPct.Value / 100f;
        }

        internal static void Staggered(Character c)
        {
            // Counted from the moment it staggers: a new stagger starts the time again.
            if (!ResistOn || c == null || c.IsPlayer()) return;
            Resisting[c] = Time.time + Cfg.StaggerResistSec.Value;
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyRunStaminaDrain")]
    internal static class CombatSprintPatch
    {
        private static void Postfix(SEMan __instance, ref float drain)
        {
            try { CombatTweaks.RunDrain(__instance, ref drain); } catch { }
        }
    }

    [HarmonyPatch(typeof(SEMan), "ModifyBlockStaminaUsage")]
    internal static class CombatParryCostPatch
    {
        private static void Postfix(SEMan __instance, ref float staminaUse)
        {
            try { CombatTweaks.BlockStamina(__instance, ref staminaUse); } catch { }
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class CombatParryPatch
    {
        private static void Prefix(Humanoid __instance, Character attacker, float ___m_blockTimer)
        {
            CombatTweaks.Parrying = false;
            try { CombatTweaks.Parrying = CombatTweaks.IsParry(__instance, attacker, ___m_blockTimer); } catch { }
        }

        private static Exception Finalizer(Exception __exception)
        {
            CombatTweaks.Parrying = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class CombatKnockbackPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || SkillRewards.Inside) return;
            try { CombatTweaks.Knockback(__instance, hit); } catch { }
        }
    }

    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    internal static class CombatStaggerPatch
    {
        private static void Prefix(Character __instance, ref float damage)
        {
            try { CombatTweaks.StaggerTaken(__instance, ref damage); } catch { }
        }

        private static void Postfix(Character __instance, bool __result)
        {
            if (!__result) return;
            try { CombatTweaks.Staggered(__instance); } catch { }
        }
    }
}
