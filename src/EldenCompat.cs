using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace UltimateQOL {
  // Compatibility with the Elden Heim mod: its stamina regen rate is scaled by the difficulty
  // factor, and its controller input is held while the local player is frozen or CdLeave runs.
  internal static class EldenCompat {
    internal const string Guid = "com.gargantua.eldenheim";
    private static bool _patched;
    private static ConfigEntry<bool> _enabled;
    private static ConfigEntry<int> _regen;
    /// <summary>
    /// -1 not yet known, 0 absent, 1 present.
    /// </summary>
    private static int _present = -1;

    internal static bool Present {
      get {
        if (_present < 0) {
          bool found;
          // A lookup failure answers false but stays unknown, so it is retried.
          try { found = Chainloader.PluginInfos.ContainsKey(Guid); } catch { return false; }
          if (found) { _present = 1; PatchOnce(); }
          else if (FejdStartup.instance != null || ZNet.instance != null) _present = 0;
          else return false;
        }
        return _present == 1;
      }
    }

    private static void PatchOnce() {
      if (_patched) return;
      // Set before trying, so a failed patch is not attempted again.
      _patched = true;
      try {
        System.Type settings = AccessTools.TypeByName("Eldenheim.Settings");
        if (settings != null) {
          _enabled = AccessTools.Field(settings, "Enabled")?.GetValue(null) as ConfigEntry<bool>;
          _regen = AccessTools.Field(settings, "StaminaRegenRate")?.GetValue(null) as ConfigEntry<int>;
        }
        System.Type ctl = AccessTools.TypeByName("Eldenheim.Controller");
        System.Reflection.MethodInfo update = ctl != null ? AccessTools.Method(ctl, "Update") : null;
        if (update == null) return;
        // The postfix is installed only when Controller.Update exists. If the settings fields are
        // missing, AfterUpdate does nothing.
        new Harmony("Cynotix.UltimateQOL.eldenheim").Patch(update,
          postfix: new HarmonyMethod(typeof(EldenCompat), "AfterUpdate"));
      } catch (Exception e) {
        Plugin.Warn("Eldenheim compatibility: " + e.Message);
      }
    }

    // Eldenheim sets an absolute stamina regen rate each frame; the difficulty factor is applied on top.
    private static void AfterUpdate() {
      try {
        float factor = Difficulty.RegenFactor;
        // A factor of 1 leaves Eldenheim's value untouched.
        if (factor == 1f || _enabled == null || _regen == null || !_enabled.Value) return;
        // For example, a setting of 150 with factor 0.5 gives 1.5 × 0.5 = 0.75.
        Game.m_staminaRegenRate = _regen.Value / 100f * factor;
      } catch { }
    }

    internal static bool HoldLocal() {
      Player p = Player.m_localPlayer;
      return p != null && (BuildCamControlsPatch.Frozen(p) || CdLeave.Running);
    }
  }
}
