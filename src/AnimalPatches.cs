using System;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // The game hooks for breeding, taming and growth. Each one hands over to AnimalSystem and falls
    // back to the game's own behaviour if that throws.

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class AnimalDiscoveryPatch
    {
        /// <summary>
        /// Runs after other postfixes on this Awake, so prefabs they add are in the scene when
        /// animals are discovered.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(ZNetScene __instance)
        {
            try
            {
                // Counts are reset before discovery so the previous world's numbers never outlive
                // the scene change.
                AnimalCounts.Reset();
                Cfg.DiscoverAnimals(__instance);
            }
            catch (Exception ex) { Plugin.Warn("Animal discovery skipped: " + ex.Message); }
        }
    }

    // AnimalSystem decides whether the game's own taming step runs.
    [HarmonyPatch(typeof(Tameable), "TamingUpdate")]
    internal static class TamingUpdatePatch
    {
        static bool Prefix(Tameable __instance)
        {
            // False from TamingStep skips the game's own taming step for this call.
            try { return AnimalSystem.TamingStep(__instance); }
            catch { return true; } // never strand a creature on a mid-taming pose because our logic threw
        }
    }

    [HarmonyPatch(typeof(Tameable), "Tame")]
    internal static class TameCallPatch
    {
        static bool Prefix(Tameable __instance)
        {
            // False from TameCall skips the game's Tame.
            try { return AnimalSystem.TameCall(__instance); }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Tameable), "UseItem")]
    internal static class TameableHandFeedPatch
    {
        // When AnimalSystem takes the hand-fed item, the game's own UseItem is skipped and reports success.
        static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                // False means AnimalSystem did not take the item, and the game handles it as
                // usual.
                if (!AnimalSystem.HandFeed(__instance, user, item)) return true;
                __result = true;
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class TameableAwakePatch
    {
        static void Postfix(Tameable __instance)
        {
            try { AnimalSystem.Register(__instance); }
            catch (Exception ex) { Plugin.Warn("Animal registration failed: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Growup), "Start")]
    internal static class GrowupStartPatch
    {
        static void Postfix(Growup __instance)
        {
            // The flag separates growing young from eggs.
            try { AnimalSystem.RegisterGrowth(__instance, false); }
            catch (Exception ex) { Plugin.Warn("Growth speed skipped: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(EggGrow), "Start")]
    internal static class EggGrowStartPatch
    {
        static void Postfix(EggGrow __instance)
        {
            try { AnimalSystem.RegisterGrowth(__instance, true); }
            catch (Exception ex) { Plugin.Warn("Egg speed skipped: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Procreation), "Procreate")]
    internal static class ProcreateLimitPatch
    {
        static bool Prefix(Procreation __instance)
        {
            // False blocks this breeding attempt; an exception lets the game breed as normal.
            try { return AnimalSystem.AllowBreeding(__instance); }
            catch { return true; }
        }
    }
}
