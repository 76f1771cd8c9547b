/*
 * Turns a true result from PlayerController.TakeInput into false while Elden Heim is loaded and
 * the local player is held.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace UltimateQOL {
  [HarmonyPatch(typeof(PlayerController), "TakeInput", new[] { typeof(bool) })]
  internal static class EldenControllerInputPatch {
    private static void Postfix(ref bool __result) {
      if (__result && EldenCompat.Present && EldenCompat.HoldLocal())
        __result = false;
    }
  }
}
