/*
 * Harmony hooks that connect the station automation to the game's smelters. Awake registers each
 * smelter, and every UpdateSmelter pass runs AutomationSystem.Tick inside a timing probe. The ore
 * and fuel RPCs wake the station. Spawn can send finished products into nearby containers, and
 * both hover prompts gain timing and rule lines. Every smelter hook first looks up the station
 * state and does nothing when Register did not accept that smelter.
 */
using System;
using HarmonyLib;
using UnityEngine;
using static UltimateQOL.Plugin;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(Windmill), "GetPowerOutput")]
    internal static class WindmillPowerPatch
    {
        private static void Postfix(ref float __result)
        {
            // Runs after the vanilla calculation, so with the wind option on, every windmill
            // reports full power and wind-driven stations run at a constant rate.
            if (Cfg.IgnoreWind != null && Cfg.IgnoreWind.Value) __result = 1f;
        }
    }

    [HarmonyPatch(typeof(Smelter), "Awake")]
    internal static class SmelterAwakePatch
    {
        private static void Postfix(Smelter __instance)
        {
            try { AutomationSystem.Register(__instance); }
            catch (Exception ex) { Warn("Station setup failed: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Smelter), "UpdateSmelter")]
    internal static class SmelterUpdatePatch
    {
        private static void Postfix(Smelter __instance)
        {
            StationState st = AutomationSystem.Get(__instance);
            if (st == null) return;
            long started = Perf.Begin();
            // A failing tick moves the station's next check 60 seconds out, and Tick returns early
            // until then, so a repeating error is logged about once a minute instead of every
            // update. Perf.End sits in finally so the timing sample closes even when Tick throws.
            try { AutomationSystem.Tick(st); }
            catch (Exception ex) { st.NextCheck = Time.time + 60f; Warn("Station automation error (" + st.Def.Id + "): " + ex.Message); }
            finally { Perf.End(Perf.Stations, started); }
        }
    }

    [HarmonyPatch(typeof(Smelter), "RPC_AddOre")]
    internal static class SmelterAddOreWakePatch
    {
        private static void Postfix(Smelter __instance)
        {
            StationState st = AutomationSystem.Get(__instance);
            // A manual ore insert calls Wake on the station state instead of leaving it to its
            // scheduled check.
            if (st != null) st.Wake();
        }
    }

    [HarmonyPatch(typeof(Smelter), "RPC_AddFuel")]
    internal static class SmelterAddFuelWakePatch
    {
        private static void Postfix(Smelter __instance)
        {
            StationState st = AutomationSystem.Get(__instance);
            if (st != null) st.Wake();
        }
    }

    [HarmonyPatch(typeof(Smelter), "Spawn")]
    internal static class SmelterSpawnPatch
    {
        private static bool Prefix(Smelter __instance, string ore, ref int stack)
        {
            if (stack <= 0) return true;
            StationState st = AutomationSystem.Get(__instance);
            // The vanilla spawn runs unchanged unless four things hold: the station is automated,
            // store-output is on, this peer owns the network object, and the piece rules are not
            // switched off. Only the owner writes into containers.
            if (st == null || !st.Def.Enabled.Value || st.Def.StoreOutput == null || !st.Def.StoreOutput.Value) return true;
            if (st.NView == null || !st.NView.IsValid() || !st.NView.IsOwner()) return true;
            if (AutomationSystem.Rules(st).Off) return true;

            try
            {
                // Stack is replaced by the count StoreOutput returns, and the vanilla spawn then
                // runs only for a positive count. If StoreOutput throws, stack is left as it was
                // and the full vanilla spawn runs.
                stack = AutomationSystem.StoreOutput(st, ore, stack);
                return stack > 0;
            }
            catch (Exception ex)
            {
                Warn("Storing station output failed: " + ex.Message);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnHoverAddOre")]
    internal static class SmelterHoverOrePatch
    {
        private static void Postfix(Smelter __instance, ref string __result)
        {
            StationState st = AutomationSystem.Get(__instance);
            if (st == null) return;
            try
            {
                // The timing line comes from HoverLine's one-second cache. The per-piece rule
                // lines appear only while automation is enabled for this station.
                if (st.Def.ShowTime != null && st.Def.ShowTime.Value) __result += AutomationSystem.HoverLine(st);
                if (st.Def.Enabled.Value) __result += PieceConfig.HoverLines(st.NView);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(Smelter), "OnHoverAddFuel")]
    internal static class SmelterHoverFuelPatch
    {
        private static void Postfix(Smelter __instance, ref string __result)
        {
            StationState st = AutomationSystem.Get(__instance);
            if (st == null) return;
            try
            {
                // The timing line goes on the fuel prompt only when the station has no ore switch,
                // so a station with both prompts shows it once.
                if (st.Def.ShowTime != null && st.Def.ShowTime.Value && __instance.m_addOreSwitch == null) __result += AutomationSystem.HoverLine(st);
                if (st.Def.Enabled.Value) __result += PieceConfig.HoverLines(st.NView);
            }
            catch { }
        }
    }
}
