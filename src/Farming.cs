/*
 * Harmony patches for a farming feature. Each one either leaves the vanilla method alone or
 * redirects part of its work into FarmSystem. FarmPlacementScope.Active is shared state: it is set
 * by the UpdatePlacement prefix, cleared by its finalizer, and read by the HaveRequirements
 * prefix. That way requirements are widened only during the local player's placement update. The
 * transpilers swap ZInput button calls or field loads for FarmSystem static methods with matching
 * stack shapes. The remaining patches scale grow time, bracket harvesting and extend hover text.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // ---------- placement scope -----------------------------------------------
    // Widens HaveRequirements while UpdatePlacement runs for the local player.
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    internal static class FarmPlacementScope
    {
        /// <summary>
        /// True only between this prefix and finalizer, for the local player with the grid enabled;
        /// FarmHaveRequirementsPatch reads it.
        /// </summary>
        internal static bool Active;

        static void Prefix(Player __instance)
        {
            // The object casts force reference comparison, bypassing UnityEngine.Object's
            // overloaded equality operator.
            Active = Cfg.GridEnabled.Value && (object)__instance == (object)Player.m_localPlayer;
        }

        /// <summary>
        /// A finalizer runs whether or not UpdatePlacement throws, so Active cannot stay true and
        /// widen HaveRequirements calls made outside placement.
        /// </summary>
        static void Finalizer() { Active = false; }
    }

    // ---------- whole-grid placement ---------------------------------------------------------
    [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
    internal static class FarmHaveRequirementsPatch
    {
        /// <summary>
        /// Only CanBuild checks inside the placement scope are overridden; returning false skips
        /// the original and reports true. Any exception falls back to the vanilla check.
        /// </summary>
        static bool Prefix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            if (!FarmPlacementScope.Active || mode != Player.RequirementMode.CanBuild) return true;
            try
            {
                if (!FarmSystem.GridArmed(__instance, piece)) return true;
                __result = true;
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
    internal static class FarmTryPlacePatch
    {
        static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (!Cfg.GridEnabled.Value) return true;          // feature off: vanilla path untouched
            // Computed before HandlePlace so the catch block knows whether the grid was armed when
            // something failed.
            bool armed = false;
            try
            {
                armed = FarmSystem.GridArmed(__instance, piece);
                if (!FarmSystem.HandlePlace(__instance, piece)) return true;   // not ours: vanilla path
                // HandlePlace did the placement itself, so vanilla placement is skipped and the
                // caller sees false.
                __result = false;
                return false;
            }
            catch (Exception e)
            {
                Plugin.Warn("Farming grid placement error: " + e.Message);
                // When the grid was armed, vanilla is still skipped after an error rather than
                // placing a single piece as well; otherwise vanilla runs.
                if (!armed) return true;
                __result = false;
                return false;
            }
        }
    }

    // ---------- crouch input redirects ----------------------------------------------------------
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
    internal static class FarmCrouchPatch
    {
        /// <summary>
        /// Replaces each ZInput.GetButton("Crouch") call with FarmSystem.CrouchButton. The
        /// preceding Ldstr is left in place and becomes CrouchButton's argument. It logs a warning
        /// when nothing matched.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo getButton = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButton), new[] { typeof(string) });
            MethodInfo crouch = AccessTools.Method(typeof(FarmSystem), nameof(FarmSystem.CrouchButton));
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int replaced = 0;
            for (int i = 1; i < code.Count; i++)
            {
                // If either method failed to resolve, the instructions are returned unchanged.
                if (getButton == null || crouch == null) break;
                if (code[i].Calls(getButton) && code[i - 1].opcode == OpCodes.Ldstr
                    && (code[i - 1].operand as string) == "Crouch")
                {
                    // Call rather than Callvirt because the replacement is static.
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = crouch;
                    replaced++;
                }
            }
            if (replaced == 0)
                Plugin.Warn("Farming: crouch input not found (game update?); Ctrl may also crouch while sizing the grid.");
            return code;
        }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class FarmHidePatch
    {
        /// <summary>
        /// Same redirect as the crouch patch, for GetButtonDown("Hide") to
        /// FarmSystem.HideButtonDown. No warning is logged when nothing matches.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo getButtonDown = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown), new[] { typeof(string) });
            MethodInfo hide = AccessTools.Method(typeof(FarmSystem), nameof(FarmSystem.HideButtonDown));
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            for (int i = 1; i < code.Count; i++)
            {
                if (getButtonDown == null || hide == null) break;
                if (code[i].Calls(getButtonDown) && code[i - 1].opcode == OpCodes.Ldstr
                    && (code[i - 1].operand as string) == "Hide")
                {
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = hide;
                }
            }
            return code;
        }
    }

    // ---------- growth speed ----------------------------------------------------------------------
    [HarmonyPatch(typeof(Plant), "GetGrowTime")]
    internal static class FarmGrowTimePatch
    {
        static void Postfix(ref float __result)
        {
            int speed = Cfg.PlantGrowSpeed.Value;
            // A speed of 100 is a no-op, and zero or negative speeds are ignored to avoid dividing
            // by zero.
            if (speed == 100 || speed <= 0) return;
            // Example: speed 200 turns 3000 into 3000*100/200 = 1500 (faster); speed 50 turns it
            // into 6000.
            __result = __result * 100f / speed;
        }
    }

    // ---------- biome-relaxed crop health (optional) ------------------------------------------------
    [HarmonyPatch(typeof(Plant), "UpdateHealth")]
    internal static class FarmPlantBiomePatch
    {
        /// <summary>
        /// Each ldfld of Plant.m_biome becomes a call to FarmSystem.PlantBiome. The Plant reference
        /// already on the stack becomes its argument, so the call yields a value in place of the
        /// field. As an iterator, the warning is only logged once Harmony has enumerated every
        /// instruction.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo biome = AccessTools.Field(typeof(Plant), "m_biome");
            MethodInfo filter = AccessTools.Method(typeof(FarmSystem), nameof(FarmSystem.PlantBiome));
            int replaced = 0;
            foreach (CodeInstruction ins in instructions)
            {
                if (biome != null && filter != null && ins.opcode == OpCodes.Ldfld && Equals(ins.operand, biome))
                {
                    ins.opcode = OpCodes.Call;
                    ins.operand = filter;
                    replaced++;
                }
                yield return ins;
            }
            if (replaced == 0)
                Plugin.Warn("Farming: plant biome check not found (game update?); crops keep their biome rule.");
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class FarmGhostBiomePatch
    {
        /// <summary>
        /// Same swap for Piece.m_onlyInBiome during ghost updates, with FarmSystem.PieceBiome
        /// receiving the Piece; no warning when nothing matched.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo only = AccessTools.Field(typeof(Piece), "m_onlyInBiome");
            MethodInfo filter = AccessTools.Method(typeof(FarmSystem), nameof(FarmSystem.PieceBiome));
            foreach (CodeInstruction ins in instructions)
            {
                if (only != null && filter != null && ins.opcode == OpCodes.Ldfld && Equals(ins.operand, only))
                {
                    ins.opcode = OpCodes.Call;
                    ins.operand = filter;
                }
                yield return ins;
            }
        }
    }

    // ---------- yield bracketing around Pickable.RPC_Pick ------------------------
    [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
    internal static class FarmYieldPatch
    {
        static void Prefix(Pickable __instance)
        {
            // Errors are swallowed so a failure in the farming code never blocks the pick itself.
            try { FarmSystem.YieldBegin(__instance); } catch { }
        }

        static void Finalizer()
        {
            // Finalizer always runs even if the method throws; the game's own exceptions still propagate.
            FarmSystem.YieldEnd();
        }
    }

    // ---------- grow timer under plant hovers ----------------------------------------------------------
    [HarmonyPatch(typeof(Plant), "GetHoverText")]
    internal static class FarmPlantHoverPatch
    {
        static void Postfix(Plant __instance, ref string __result)
        {
            // With the timer off, the vanilla hover text is kept as is; on an exception the
            // original text also stands.
            if (!Cfg.ShowGrowTimer.Value) return;
            try { __result = FarmSystem.PlantHover(__instance, __result); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Pickable), "GetHoverText")]
    internal static class FarmPickableHoverPatch
    {
        static void Postfix(Pickable __instance, ref string __result)
        {
            // Both flags are read once and passed on, so PickableHover sees one consistent
            // setting. The postfix returns early when neither feature is on.
            bool harvest = Cfg.HarvestEnabled.Value;
            bool timer = Cfg.ShowGrowTimer.Value;
            if (!harvest && !timer) return;
            try { __result = FarmSystem.PickableHover(__instance, __result, harvest, timer); }
            catch { }
        }
    }

    /// <summary>
    /// Plain data holder. Name and Group start empty, Target starts as ZDOID.None, and Distance
    /// starts at -1. Label, Shown and ShownSrc start null.
    /// </summary>
    internal sealed class PortalInfo
    {
        internal ZDOID Id;
        internal int Order;
        internal Vector3 Pos;
        internal long Key;
        internal string Name = "";
        internal string Group = "";
        internal ZDOID Target = ZDOID.None;
        internal string Label;
        internal float Distance = -1f;
        internal string Shown;
        internal string ShownSrc;
    }
}
