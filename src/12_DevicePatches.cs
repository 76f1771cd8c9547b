/*
 * Registers the game's fire, cooking, fermenting, beehive, sap, shield and turret components with
 * DeviceSystem as they start, and wakes their tracked state when players or the game act on them.
 * Fireplaces are sorted into Fire or Torch by prefab name. A sap collector whose first
 * registration yields no state gets a helper component that retries until it does. Cooking
 * stations sync their scale before each cooking update, and the wake postfixes do nothing while
 * DeviceSystem.Internal is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // ============================================================
    // Harmony patches that register devices with the device system.
    // ============================================================

    [HarmonyPatch(typeof(Fireplace), "Awake")]
    internal static class FireplaceAwakePatch
    {
        /// <summary>
        /// Lowercase substrings matched against the prefab name; for example "piece_walltorch"
        /// contains "torch" and registers as Torch, while a name matching none stays Fire.
        /// </summary>
        private static readonly string[] LightWords =
        {
            "torch", "brazier", "sconce", "lantern", "candle", "lamp", "jackoturnip"
        };

        private static void Postfix(Fireplace __instance)
        {
            try
            {
                // Lowercasing makes the match case-insensitive against the lowercase word list;
                // any exception in this block is swallowed, so a failed lookup simply leaves the
                // fireplace unregistered.
                string name = Utils.GetPrefabName(__instance.gameObject).ToLowerInvariant();
                var kind = DeviceKind.Fire;
                // The first matching word decides the kind, and the loop stops there.
                for (int i = 0; i < LightWords.Length; i++)
                    if (name.Contains(LightWords[i])) { kind = DeviceKind.Torch; break; }
                DeviceSystem.Register(__instance, kind);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    internal static class CookingSyncPatch
    {
        private static void Prefix(CookingStation __instance)
        {
            // Runs before every UpdateCooking call so the scale applies to that tick; a failure is
            // logged as a warning and cooking proceeds.
            try { DeviceSystem.SyncCookScale(__instance); }
            catch (Exception ex) { Plugin.Warn("Cooking speed sync failed: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(CookingStation), "Awake")]
    internal static class CookingAwakePatch
    {
        private static void Postfix(CookingStation __instance)
        {
            DeviceSystem.Register(__instance, DeviceKind.Cooking);
        }
    }

    [HarmonyPatch(typeof(Fermenter), "Awake")]
    internal static class FermenterAwakePatch
    {
        private static void Postfix(Fermenter __instance)
        {
            DeviceSystem.Register(__instance, DeviceKind.Fermenter);
        }
    }

    [HarmonyPatch(typeof(Beehive), "Awake")]
    internal static class BeehiveAwakePatch
    {
        private static void Postfix(Beehive __instance)
        {
            DeviceSystem.Register(__instance, DeviceKind.Beehive);
        }
    }

    /// <summary>
    /// Polls registration for one sap collector: the first try comes 1 second after Start, then one
    /// every 4 seconds until it succeeds or the collector is gone.
    /// </summary>
    internal sealed class SapRegistrationRetry : MonoBehaviour
    {
        private SapCollector _collector;
        private void Start()
        {
            _collector = GetComponent<SapCollector>();
            InvokeRepeating("TryRegister", 1f, 4f);
        }
        private void TryRegister()
        {
            // Unity's null check is also true for a destroyed component, so the retries end with
            // it.
            if (_collector == null) { CancelInvoke("TryRegister"); return; }
            DeviceSystem.Register(_collector, DeviceKind.SapCollector);
            // Register may produce no state, so success is confirmed through Get before the
            // polling stops.
            if (DeviceSystem.Get(_collector) != null) CancelInvoke("TryRegister");
        }
    }

    [HarmonyPatch(typeof(SapCollector), "Awake")]
    internal static class SapAwakePatch
    {
        private static void Postfix(SapCollector __instance)
        {
            DeviceSystem.Register(__instance, DeviceKind.SapCollector);
            // The helper is added only when this registration produced no state and none is
            // attached yet, so each collector has at most one poller.
            if (__instance != null && DeviceSystem.Get(__instance) == null
                && __instance.GetComponent<SapRegistrationRetry>() == null)
                __instance.gameObject.AddComponent<SapRegistrationRetry>();
        }
    }

    [HarmonyPatch(typeof(ShieldGenerator), "Start")]
    internal static class ShieldStartPatch
    {
        private static void Postfix(ShieldGenerator __instance)
        {
            DeviceSystem.Register(__instance, DeviceKind.Shield);
        }
    }

    [HarmonyPatch(typeof(Turret), "Awake")]
    internal static class TurretAwakePatch
    {
        private static void Postfix(Turret __instance)
        {
            DeviceSystem.Register(__instance, DeviceKind.Ballista);
        }
    }

    // These device RPCs wake the device's tracked state.
    [HarmonyPatch]
    internal static class DeviceWakePatch
    {
        /// <summary>
        /// Resolves each type and method by name when patching; pairs that do not resolve are
        /// skipped instead of failing the whole patch.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[][] targets = new string[][]
            {
                new string[] { "Fireplace", "RPC_AddFuel" },
                new string[] { "Fireplace", "RPC_AddFuelAmount" },
                new string[] { "Fireplace", "RPC_ToggleOn" },
                new string[] { "CookingStation", "RPC_AddItem" },
                new string[] { "CookingStation", "RPC_AddFuel" },
                new string[] { "CookingStation", "RPC_RemoveDoneItem" },
                new string[] { "Fermenter", "RPC_AddItem" },
                new string[] { "Fermenter", "RPC_Tap" },
                new string[] { "Beehive", "RPC_Extract" },
                new string[] { "SapCollector", "RPC_Extract" },
                new string[] { "ShieldGenerator", "RPC_AddFuel" },
                new string[] { "Turret", "RPC_AddAmmo" },
            };
            for (int i = 0; i < targets.Length; i++)
            {
                MethodInfo m = AccessTools.Method(AccessTools.TypeByName(targets[i][0]), targets[i][1]);
                if (m != null) yield return m;
            }
        }

        /// <summary>
        /// Typed as Component so one postfix serves every target type.
        /// </summary>
        private static void Postfix(Component __instance)
        {
            // While DeviceSystem.Internal is set, these RPCs wake nothing.
            if (DeviceSystem.Internal) return;
            DeviceState d = DeviceSystem.Get(__instance);
            // Instances without tracked state are ignored.
            if (d != null) DeviceSystem.WakeNow(d);
        }
    }

    [HarmonyPatch(typeof(Turret), "ShootProjectile")]
    internal static class TurretShotWakePatch
    {
        private static void Postfix(Turret __instance)
        {
            // Checked after every shot; exceptions are swallowed so firing is never interrupted.
            try { DeviceSystem.WakeIfLow(__instance); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(ShieldGenerator), "RPC_SetFuel")]
    internal static class ShieldFuelWakePatch
    {
        /// <summary>
        /// Checked after each fuel update, with exceptions swallowed as for turret shots.
        /// </summary>
        private static void Postfix(ShieldGenerator __instance)
        {
            try { DeviceSystem.WakeIfLow(__instance); }
            catch { }
        }
    }
}
