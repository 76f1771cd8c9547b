using HarmonyLib;
using UnityEngine;

// Enemy ragdolls go away sooner.
//
// When a ragdoll wakes up, its pending DestroyNow is cancelled and rescheduled after
// the configured number of seconds (clamped to 0..10), then repeated every second.
// Player ragdolls are left alone, and nothing changes when the configured time is not
// shorter than the ragdoll's own ttl.
namespace UltimateQOL;

[HarmonyPatch(typeof(Ragdoll), "Awake")]
internal static class QuickLootPatch
{
    static void Postfix(Ragdoll __instance)
    {
        if (Cfg.QuickLoot == null || !Cfg.QuickLoot.Value) return;
        if (__instance == null) return;
        try
        {
            // a player's ragdoll keeps its vanilla timing
            if (__instance.gameObject.name.StartsWith("Player", System.StringComparison.Ordinal)) return;
            // A missing setting means 0.5 seconds.
            float t = Mathf.Clamp(Cfg.QuickLootSeconds != null ? Cfg.QuickLootSeconds.Value : 0.5f, 0f, 10f);
            // at or above the natural ttl there's nothing to bring forward
            if (t >= __instance.m_ttl) return;
            __instance.CancelInvoke("DestroyNow");
            // After the first call, DestroyNow is called again every second.
            __instance.InvokeRepeating("DestroyNow", t, 1f);
        }
        catch { }
    }
}
