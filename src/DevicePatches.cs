/*
 * Hooks the game's fireplaces, cooking stations, fermenters, beehives, sap collectors, shield
 * generators and turrets through Harmony patches, so that each one is handed to DeviceSystem with
 * a DeviceKind when it starts up. Fireplaces are sorted into torch-like lights or fires by
 * matching their lowercased prefab name against a word list. Later, player RPC handlers, turret
 * shots and shield fuel updates call back into DeviceSystem to wake the matching device state.
 * Infinite-fuel fireplaces are also kept full, and cooking stations resync their speed before each
 * cooking update. A sap collector that is still unregistered after Awake gets a helper component
 * that retries on a timer.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(Fireplace), "Awake")]
    internal static class FireplaceAwakePatch
    {
        /// <summary>
        /// These words are matched as substrings of the lowercased prefab name, and the first hit
        /// makes the fireplace a Torch. A name containing "brazier" becomes a Torch, while a name
        /// containing none of the words stays Fire.
        /// </summary>
        private static readonly string[] LightWords =
        {
            "torch",
            "brazier",
            "sconce",
            "lantern",
            "candle",
            "lamp",
            "jackoturnip",
        };

        private static void Postfix(Fireplace __instance)
        {
            // Any exception from the name lookup or from registration is swallowed, so a failing
            // fireplace never breaks the game's own Awake.
            try
            {
                string prefabName = Utils.GetPrefabName(__instance.gameObject).ToLowerInvariant();
                DeviceKind kind = DeviceKind.Fire;
                for (int i = 0; i < LightWords.Length; i++)
                {
                    if (prefabName.Contains(LightWords[i]))
                    {
                        kind = DeviceKind.Torch;
                        break;
                    }
                }

                DeviceSystem.Register(__instance, kind);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
    internal static class FireplaceKeepFullPatch
    {
        private static void Postfix(Fireplace __instance)
        {
            // This postfix runs on every fireplace update, so fireplaces without infinite fuel
            // leave before any DeviceSystem call.
            if (!__instance.m_infiniteFuel)
            {
                return;
            }

            try
            {
                DeviceSystem.KeepFull(__instance);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
    internal static class CookingSyncPatch
    {
        /// <summary>
        /// This runs as a prefix, so the cooking scale is synced before UpdateCooking uses it.
        /// Unlike the fireplace patches, a failure here is logged as a warning instead of being
        /// silently dropped.
        /// </summary>
        private static void Prefix(CookingStation __instance)
        {
            try
            {
                DeviceSystem.SyncCookScale(__instance);
            }
            catch (System.Exception ex)
            {
                Plugin.Warn("Cooking speed sync failed: " + ex.Message);
            }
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
    /// This helper is attached only when registration during Awake left no state for the collector.
    /// It polls one second after Start and then every four seconds.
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
            // If the collector component is missing or destroyed, the retries stop instead of
            // calling Register with null forever.
            if (_collector == null)
            {
                CancelInvoke("TryRegister");
                return;
            }

            DeviceSystem.Register(_collector, DeviceKind.SapCollector);
            // Register is called on every tick, and the polling stops only once Get finds a state
            // for the collector.
            if (DeviceSystem.Get(_collector) != null)
            {
                CancelInvoke("TryRegister");
            }
        }
    }

    [HarmonyPatch(typeof(SapCollector), "Awake")]
    internal static class SapAwakePatch
    {
        private static void Postfix(SapCollector __instance)
        {
            DeviceSystem.Register(__instance, DeviceKind.SapCollector);
            // The retry helper is added at most once per collector, and only when the Awake-time
            // registration did not take effect.
            if (__instance != null &&
                DeviceSystem.Get(__instance) == null &&
                __instance.GetComponent<SapRegistrationRetry>() == null)
            {
                __instance.gameObject.AddComponent<SapRegistrationRetry>();
            }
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

    [HarmonyPatch]
    internal static class DeviceWakePatch
    {
        /// <summary>
        /// Each type and method is resolved by name at patch time. A pair whose type or method
        /// can't be found is skipped, so the other targets are still patched.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            string[][] targets =
            {
                new[] { "Fireplace", "RPC_AddFuel" },
                new[] { "Fireplace", "RPC_AddFuelAmount" },
                new[] { "Fireplace", "RPC_ToggleOn" },
                new[] { "CookingStation", "RPC_AddItem" },
                new[] { "CookingStation", "RPC_AddFuel" },
                new[] { "CookingStation", "RPC_RemoveDoneItem" },
                new[] { "Fermenter", "RPC_AddItem" },
                new[] { "Fermenter", "RPC_Tap" },
                new[] { "Beehive", "RPC_Extract" },
                new[] { "SapCollector", "RPC_Extract" },
                new[] { "ShieldGenerator", "RPC_AddFuel" },
                new[] { "Turret", "RPC_AddAmmo" },
            };

            foreach (string[] target in targets)
            {
                MethodInfo method = AccessTools.Method(AccessTools.TypeByName(target[0]), target[1]);
                if (method != null)
                {
                    yield return method;
                }
            }
        }

        /// <summary>
        /// One shared postfix serves every RPC listed above. Its parameter is typed as Component so
        /// it fits all the device classes.
        /// </summary>
        private static void Postfix(Component __instance)
        {
            // While DeviceSystem.Internal is true, this postfix does nothing, so RPCs that run
            // under that flag wake no device.
            if (DeviceSystem.Internal)
            {
                return;
            }

            // Instances that were never registered have no state and are left alone.
            DeviceState state = DeviceSystem.Get(__instance);
            if (state != null)
            {
                DeviceSystem.WakeNow(state);
            }
        }
    }

    [HarmonyPatch(typeof(Turret), "ShootProjectile")]
    internal static class TurretShotWakePatch
    {
        /// <summary>
        /// After every shot, the turret is handed to WakeIfLow. Exceptions are swallowed so firing
        /// is never interrupted.
        /// </summary>
        private static void Postfix(Turret __instance)
        {
            try
            {
                DeviceSystem.WakeIfLow(__instance);
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(ShieldGenerator), "RPC_SetFuel")]
    internal static class ShieldFuelWakePatch
    {
        /// <summary>
        /// Each time the shield's fuel is set, the generator goes through WakeIfLow, with failures
        /// swallowed as for turret shots.
        /// </summary>
        private static void Postfix(ShieldGenerator __instance)
        {
            try
            {
                DeviceSystem.WakeIfLow(__instance);
            }
            catch
            {
            }
        }
    }
}
