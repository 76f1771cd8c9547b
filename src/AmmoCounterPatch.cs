/*
 * Runs the ammo counter after each hotkey bar icon refresh, turning any exception into a logged
 * warning.
 */
using System;
using HarmonyLib;

namespace UltimateQOL
{
  [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
  internal static class AmmoCounterPatch
  {
    private static void Postfix(HotkeyBar __instance, Player player)
    {
      try { QuickSlotHud.AfterHotbar(__instance, player); }
      catch (Exception e) { Plugin.Warn("Ammo counter: " + e.Message); }
    }
  }
}
