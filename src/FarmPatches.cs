/*
 * Harmony patches that hook the game's build placement, input, plant and pickable code into
 * FarmSystem. FarmPlacementScope raises a flag only during the local player's UpdatePlacement. The
 * requirement patch reads that flag, so an armed grid passes the CanBuild check, and TryPlacePiece
 * then defers to FarmSystem.HandlePlace. Transpilers swap selected input reads and biome field
 * loads for FarmSystem calls, while postfixes rescale grow time and extend hover text. Several
 * hooks catch exceptions and fall back to the game's behaviour.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

// Marks the local player's UpdatePlacement while the grid is enabled.
[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
static class FarmPlacementScope
{
    /// <summary>
    /// Read by FarmHaveRequirementsPatch. It is true only between the prefix and the finalizer, so
    /// requirement checks made outside placement see false.
    /// </summary>
    internal static bool Active;
    static void Prefix(Player __instance) => Active = Cfg.GridEnabled.Value && __instance == Player.m_localPlayer;
    /// <summary>
    /// Harmony runs finalizers even when UpdatePlacement throws, so the flag cannot stay set and
    /// leak into later requirement checks.
    /// </summary>
    static void Finalizer() => Active = false;
}

// During placement with the grid armed, the CanBuild requirement check reports success.
[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
static class FarmHaveRequirementsPatch
{
    // Returning false skips the game's method and reports __result, and returning true lets the
    // game check normally. Other requirement modes and calls outside placement are left untouched.
    static bool Prefix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
    {
        if (!FarmPlacementScope.Active || mode != Player.RequirementMode.CanBuild) return true;
        try
        {
            // If GridArmed throws, the catch returns true and the game's own check decides.
            if (!FarmSystem.GridArmed(__instance, piece)) return true;
            __result = true;
            return false;
        }
        catch { return true; }
    }
}

// While the grid is enabled, the farming system handles placement; on error an armed grid
// blocks the game's own placement.
[HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
static class FarmTryPlacePatch
{
    /// <summary>
    /// When HandlePlace returns true it has taken over the placement, so the game's TryPlacePiece
    /// is skipped and reports false.
    /// </summary>
    static bool Prefix(Player __instance, Piece piece, ref bool __result)
    {
        if (!Cfg.GridEnabled.Value) return true;
        // The armed state is captured before HandlePlace, so the catch knows whether the grid was
        // active. If GridArmed itself throws, armed stays false and the game places normally.
        bool armed = false;
        try
        {
            armed = FarmSystem.GridArmed(__instance, piece);
            if (!FarmSystem.HandlePlace(__instance, piece)) return true;
            __result = false;
            return false;
        }
        catch (System.Exception e)
        {
            Plugin.Warn("Farming grid placement error: " + e.Message);
            if (!armed) return true;
            __result = false;
            return false;
        }
    }
}

// Routes the crouch input through the farming system so Ctrl can size the grid.
[HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
static class FarmCrouchPatch
{
    /// <summary>
    /// Each ZInput.GetButton call directly preceded by ldstr "Crouch" becomes a static call to
    /// FarmSystem.CrouchButton. That method receives the same string argument and must return the
    /// same type. The loop starts at 1 because it inspects the previous instruction.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo get = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButton), new[] { typeof(string) });
        MethodInfo ours = AccessTools.Method(typeof(FarmSystem), nameof(FarmSystem.CrouchButton));
        var list = new List<CodeInstruction>(instructions);
        int n = 0;
        for (int i = 1; i < list.Count; i++)
            if (get != null && ours != null && list[i].Calls(get)
                && list[i - 1].opcode == OpCodes.Ldstr && list[i - 1].operand as string == "Crouch")
            {
                list[i].opcode = OpCodes.Call;
                list[i].operand = ours;
                n++;
            }
        // A count of zero means nothing matched, so the game's own crouch read stays in place and
        // only a warning is logged.
        if (n == 0) Plugin.Warn("Farming: crouch input not found (game update?); Ctrl may also crouch while sizing the grid.");
        return list;
    }
}

// Routes the hide input in Player.Update through the farming system.
[HarmonyPatch(typeof(Player), "Update")]
static class FarmHidePatch
{
    /// <summary>
    /// Same rewrite as the crouch patch, applied to GetButtonDown("Hide"), but nothing is logged
    /// when no call matches.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo get = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown), new[] { typeof(string) });
        MethodInfo ours = AccessTools.Method(typeof(FarmSystem), nameof(FarmSystem.HideButtonDown));
        var list = new List<CodeInstruction>(instructions);
        for (int i = 1; i < list.Count; i++)
            if (get != null && ours != null && list[i].Calls(get)
                && list[i - 1].opcode == OpCodes.Ldstr && list[i - 1].operand as string == "Hide")
            {
                list[i].opcode = OpCodes.Call;
                list[i].operand = ours;
            }
        return list;
    }
}

// Grow-speed multiplier for planted crops.
[HarmonyPatch(typeof(Plant), nameof(Plant.GetGrowTime))]
static class FarmGrowTimePatch
{
    static void Postfix(ref float __result)
    {
        int speed = Cfg.PlantGrowSpeed.Value;
        // Zero and negative values return early, leaving the grow time unchanged.
        if (speed == 100 || speed <= 0) return;
        // The time is divided by the speed percent. At 200, a 3000 second grow time becomes
        // 3000*100/200 = 1500, and at 50 it becomes 6000.
        __result = __result * 100f / speed;
    }
}

// Routes the plant's biome read in UpdateHealth through the farming system.
[HarmonyPatch(typeof(Plant), nameof(Plant.UpdateHealth))]
static class FarmPlantBiomePatch
{
    /// <summary>
    /// Every ldfld of Plant.m_biome becomes a call to FarmSystem.PlantBiome. That call consumes the
    /// Plant already on the stack and returns the value the method goes on to use. As an iterator,
    /// this method logs its warning only after all instructions are enumerated.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var biome = AccessTools.Field(typeof(Plant), nameof(Plant.m_biome));
        var filter = AccessTools.Method(typeof(FarmSystem), nameof(FarmSystem.PlantBiome));
        int replaced = 0;
        foreach (var ci in instructions)
        {
            if (biome != null && filter != null && ci.opcode == OpCodes.Ldfld && Equals(ci.operand, biome))
            {
                ci.opcode = OpCodes.Call;
                ci.operand = filter;
                replaced++;
            }
            yield return ci;
        }
        if (replaced == 0) Plugin.Warn("Farming: plant biome check not found (game update?); crops keep their biome rule.");
    }
}

// Routes the placement ghost's m_onlyInBiome read through the farming system.
[HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
static class FarmGhostBiomePatch
{
    /// <summary>
    /// The same field-to-call swap is applied to Piece.m_onlyInBiome, handing the Piece to
    /// FarmSystem.PieceBiome. Nothing is logged when no load matches.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var only = AccessTools.Field(typeof(Piece), nameof(Piece.m_onlyInBiome));
        var filter = AccessTools.Method(typeof(FarmSystem), nameof(FarmSystem.PieceBiome));
        foreach (var ci in instructions)
        {
            if (only != null && filter != null && ci.opcode == OpCodes.Ldfld && Equals(ci.operand, only))
            {
                ci.opcode = OpCodes.Call;
                ci.operand = filter;
            }
            yield return ci;
        }
    }
}

// Lets the farming system wrap Pickable.RPC_Pick for yield handling.
[HarmonyPatch(typeof(Pickable), nameof(Pickable.RPC_Pick))]
static class FarmYieldPatch
{
    /// <summary>
    /// Errors from YieldBegin are swallowed so picking proceeds. YieldEnd in the finalizer is
    /// called after every RPC_Pick, including failed ones.
    /// </summary>
    static void Prefix(Pickable __instance) { try { FarmSystem.YieldBegin(__instance); } catch { } }
    static void Finalizer() => FarmSystem.YieldEnd();
}

// Plant growth timer on the plant's hover text.
[HarmonyPatch(typeof(Plant), nameof(Plant.GetHoverText))]
static class FarmPlantHoverPatch
{
    static void Postfix(Plant __instance, ref string __result)
    {
        if (!Cfg.ShowGrowTimer.Value) return;
        // On any exception the game's original hover text is kept.
        try { __result = FarmSystem.PlantHover(__instance, __result); }
        catch { }
    }
}

// Harvest and grow-timer information on pickable hover text.
[HarmonyPatch(typeof(Pickable), nameof(Pickable.GetHoverText))]
static class FarmPickableHoverPatch
{
    static void Postfix(Pickable __instance, ref string __result)
    {
        // Both flags are passed on to PickableHover. When both are off, the text is left as the
        // game built it.
        bool harvest = Cfg.HarvestEnabled.Value;
        bool show = Cfg.ShowGrowTimer.Value;
        if (!harvest && !show) return;
        try { __result = FarmSystem.PickableHover(__instance, __result, harvest, show); }
        catch { }
    }
}
