/*
 * Harmony patches on WearNTear that change damage, wear, support and collapse for player-built
 * pieces. Each patch checks a config toggle together with StructureRules.PlayerBuilt and otherwise
 * leaves the vanilla call untouched. StructureRules resolves private WearNTear members by
 * reflection and caches per-material support multipliers, rebuilding them whenever Cfg.Version
 * changes. Any exception inside a patch is swallowed and falls back to the vanilla path.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Structure rules. They apply only to pieces placed by a player (Piece.IsPlacedByPlayer);
    // everything else keeps the vanilla behaviour.
    internal static class StructureRules
    {
        /// <summary>
        /// Null when m_piece cannot be resolved, in which case PlayerBuilt falls back to
        /// GetComponent.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, Piece> PieceRef = SafeRef();
        internal static readonly Func<WearNTear, bool> HaveSupport = MakeSupport();
        /// <summary>
        /// Multipliers indexed by material enum value. -1 marks the cache as not yet built against
        /// any Cfg.Version.
        /// </summary>
        private static float[] _support = new float[0];
        private static int _supportVersion = -1;
        /// <summary>
        /// False when every multiplier is within 0.001 of 1, which lets Support skip the array
        /// lookup.
        /// </summary>
        private static bool _supportChanged;

        private static AccessTools.FieldRef<WearNTear, Piece> SafeRef()
        {
            try { return AccessTools.FieldRefAccess<WearNTear, Piece>("m_piece"); }
            catch { return null; }
        }

        private static Func<WearNTear, bool> MakeSupport()
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(WearNTear), "HaveSupport");
                return method != null ? AccessTools.MethodDelegate<Func<WearNTear, bool>>(method) : null;
            }
            catch { return null; }
        }

        internal static bool PlayerBuilt(WearNTear w)
        {
            Piece piece = PieceRef != null ? PieceRef(w) : null;
            // A null field value also falls back to the component lookup.
            if (piece == null) piece = w.GetComponent<Piece>();
            return piece != null && piece.IsPlacedByPlayer();
        }

        internal static bool On(BoolSetting s)
        {
            return s != null && s.Value;
        }

        internal static float Support(WearNTear.MaterialType mt)
        {
            if (_supportVersion != Cfg.Version)
            {
                _supportVersion = Cfg.Version;
                List<KeyValuePair<WearNTear.MaterialType, IntSetting>> supports = Cfg.SiSupport;
                int length = 0;
                // The array spans the largest configured enum value, so configured keys 0 and 3
                // give length 4. Index 1, 2 and any unconfigured entry stay at 1.
                for (int i = 0; i < supports.Count; i++) length = Mathf.Max(length, (int)supports[i].Key + 1);
                float[] support = new float[length];
                bool changed = false;
                for (int i = 0; i < length; i++) support[i] = 1f;
                for (int i = 0; i < supports.Count; i++)
                {
                    int e = (int)supports[i].Key;
                    // Negative enum values and null settings keep the neutral 1.
                    if (e < 0 || supports[i].Value == null) continue;
                    // The percent is clamped to 50..500, so 250 gives 2.5 and 30 gives 0.5.
                    support[e] = Mathf.Clamp(supports[i].Value.Value, 50, 500) / 100f;
                    if (Mathf.Abs(support[e] - 1f) > 0.001f) changed = true;
                }
                _support = support;
                _supportChanged = changed;
            }
            if (!_supportChanged) return 1f;
            int index = (int)mt;
            // Materials beyond the cached range get 1.
            return index >= 0 && index < _support.Length ? _support[index] : 1f;
        }
    }

    // Player structures can be spared damage from creatures and from players.
    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class StructureDamagePatch
    {
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            try
            {
                // Reads as hit == null || (both toggles off). Either case leaves vanilla damage in
                // place.
                if (hit == null || !StructureRules.On(Cfg.SiNoCreature) && !StructureRules.On(Cfg.SiNoPlayer)) return true;
                if (!StructureRules.PlayerBuilt(__instance)) return true;
                Character attacker = hit.GetAttacker();
                if (attacker == null) return true;
                // Returning false skips the whole vanilla damage handler. Players are blocked by
                // the player toggle and any other attacker by the creature toggle. Hits with no
                // attacker always go through.
                return attacker.IsPlayer() ? !StructureRules.On(Cfg.SiNoPlayer) : !StructureRules.On(Cfg.SiNoCreature);
            }
            catch { }
            return true;
        }
    }

    // Damage without a hit is wear; supported player structures skip it.
    [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
    internal static class StructureWearPatch
    {
        private static bool Prefix(WearNTear __instance, HitData hitData, ref bool __result)
        {
            try
            {
                // Hits that carry HitData pass through to vanilla.
                if (hitData != null || !StructureRules.On(Cfg.SiNoWear) || !StructureRules.PlayerBuilt(__instance)) return true;
                // Unsupported pieces still take wear, and so does every piece when the support
                // delegate is missing.
                if (StructureRules.HaveSupport == null || !StructureRules.HaveSupport(__instance)) return true;
                // Reports false as the method's result while the vanilla body is skipped.
                __result = false;
                return false;
            }
            catch { }
            return true;
        }
    }

    // With collapse switched off, player structures get their full support instead of the
    // computed value.
    [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
    internal static class StructureSupportSkipPatch
    {
        private static readonly AccessTools.FieldRef<WearNTear, float> SupportRef = MakeRef();
        private static readonly Func<WearNTear, float> MaxSupport = MakeMax();

        private static AccessTools.FieldRef<WearNTear, float> MakeRef()
        {
            try { return AccessTools.FieldRefAccess<WearNTear, float>("m_support"); }
            catch { return null; }
        }

        private static Func<WearNTear, float> MakeMax()
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(WearNTear), "GetMaxSupport");
                return method != null ? AccessTools.MethodDelegate<Func<WearNTear, float>>(method) : null;
            }
            catch { return null; }
        }

        private static bool Prefix(WearNTear __instance)
        {
            // Both accessors must resolve. Without them the vanilla support computation runs.
            if (SupportRef == null || MaxSupport == null || !StructureRules.On(Cfg.SiNoCollapse)) return true;
            try
            {
                if (!StructureRules.PlayerBuilt(__instance)) return true;
                // The piece always has its maximum support, and the vanilla computation is
                // skipped.
                SupportRef(__instance) = MaxSupport(__instance);
                return false;
            }
            catch { }
            return true;
        }
    }

    // With collapse switched off, unsupported player structures count as supported.
    [HarmonyPatch(typeof(WearNTear), "HaveSupport")]
    internal static class StructureCollapsePatch
    {
        private static void Postfix(WearNTear __instance, ref bool __result)
        {
            // Only a false result is changed. Supported pieces need no lookup.
            if (__result || !StructureRules.On(Cfg.SiNoCollapse)) return;
            try { if (StructureRules.PlayerBuilt(__instance)) __result = true; }
            catch { }
        }
    }

    // For player structures, MaxSupport is scaled per material and the height limit can be
    // lifted by setting VerticalLoss to 0.
    [HarmonyPatch(typeof(WearNTear), "GetMaterialProperties")]
    internal static class StructureSupportPatch
    {
        private static void Postfix(WearNTear __instance, ref float maxSupport, ref float verticalLoss)
        {
            try
            {
                bool height = StructureRules.On(Cfg.SiNoHeightLimit);
                float mult = StructureRules.Support(__instance.m_materialType);
                // Uses the same 0.001 tolerance as Support.
                bool scale = Mathf.Abs(mult - 1f) >= 0.001f;
                // Exits before the PlayerBuilt lookup when neither change applies.
                if (!height && !scale) return;
                if (!StructureRules.PlayerBuilt(__instance)) return;
                // A maxSupport of 100 with a 250 percent setting becomes 250.
                if (scale) maxSupport = maxSupport * mult;
                if (height) verticalLoss = 0f;
            }
            catch { }
        }
    }
}
