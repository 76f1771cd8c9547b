using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>Player-built structures always count as supported while the no-collapse rule is on.</summary>
    [HarmonyPatch(typeof(WearNTear), "HaveSupport")]
    internal static class StructureCollapsePatch
    {
        private static void Postfix(WearNTear __instance, ref bool __result)
        {
            // The result only ever changes from false to true, so structures the game already
            // supports are left as they are.
            if (__result || !StructureRules.On(Cfg.SiNoCollapse)) { return; }
            try { if (StructureRules.PlayerBuilt(__instance)) { __result = true; } }
            catch { }
        }
    }

    /// <summary>Keeps a player-built structure's support at its maximum instead of running the support
    /// simulation. When the support field or the max-support method cannot be bound, the original runs.</summary>
    [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
    internal static class StructureSupportSkipPatch
    {
        /// <summary>
        /// Bound once when the type loads. If the field is missing this stays null and the prefix
        /// always runs the original.
        /// </summary>
        private static readonly AccessTools.FieldRef<WearNTear, float> SupportRef = MakeRef();

        private static AccessTools.FieldRef<WearNTear, float> MakeRef()
        {
            try { return AccessTools.FieldRefAccess<WearNTear, float>("m_support"); } catch { return null; }
        }

        private static readonly System.Func<WearNTear, float> MaxSupport = MakeMax();

        private static System.Func<WearNTear, float> MakeMax()
        {
            try
            {
                System.Reflection.MethodInfo m = GameAccess.FindMethod(typeof(WearNTear), "GetMaxSupport");
                return m != null ? AccessTools.MethodDelegate<System.Func<WearNTear, float>>(m) : null;
            }
            catch { return null; }
        }

        private static bool Prefix(WearNTear __instance)
        {
            if (SupportRef == null || MaxSupport == null || !StructureRules.On(Cfg.SiNoCollapse)) { return true; }
            try
            {
                if (!StructureRules.PlayerBuilt(__instance)) { return true; }
                // Writing the maximum on every update means a player-built piece's support never
                // decays.
                SupportRef(__instance) = MaxSupport(__instance);
                // Returning false skips the original UpdateSupport.
                return false;
            }
            catch { return true; }
        }
    }

    /// <summary>Height and material support for player-built structures: removes the vertical support
    /// loss when the height limit is off and scales the maximum support by the material's multiplier.</summary>
    [HarmonyPatch(typeof(WearNTear), "GetMaterialProperties")]
    internal static class StructureSupportPatch
    {
        private static void Postfix(WearNTear __instance, ref float maxSupport, ref float verticalLoss)
        {
            try
            {
                bool noHeight = StructureRules.On(Cfg.SiNoHeightLimit);
                float multiplier = StructureRules.Support(__instance.m_materialType);
                // A multiplier within 0.001 of 1, such as 1.0005, is treated as unchanged. This
                // lets cheap checks exit before the PlayerBuilt test.
                bool changed = Mathf.Abs(multiplier - 1f) >= 0.001f;
                if (!noHeight && !changed) { return; }
                if (!StructureRules.PlayerBuilt(__instance)) { return; }
                // A multiplier of 2 turns a maximum support of 100 into 200.
                if (changed) { maxSupport = maxSupport * multiplier; }
                if (noHeight) { verticalLoss = 0f; }
            }
            catch { }
        }
    }
}
