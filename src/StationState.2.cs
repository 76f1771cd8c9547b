/*
 * Holds per-smelter state as a component: the smelter and its network view, captured settings,
 * timers for the next check and for ore and fuel retries, cached hover and config text, and name
 * lookup tables using ordinal comparison. Wake zeroes the three timers so checks and retries come
 * due at once; destroying the component unregisters it from AutomationSystem.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Per-station state attached to a smelter.
    internal sealed class StationState : MonoBehaviour
    {
        internal Smelter Station;
        internal ZNetView NView;
        internal StationDef Def;
        internal float VanillaSec;
        internal int VanillaMaxOre;
        internal int VanillaMaxFuel;
        internal float NextCheck;
        internal float OreRetryAt;
        internal float FuelRetryAt;
        internal string FuelShared;
        internal string HoverLine;
        internal string CfgRaw;
        internal PieceSettings Cfg;
        /// <summary>
        /// -1 marks that no version has been synced yet.
        /// </summary>
        internal int SyncedVersion = -1;
        internal readonly Dictionary<string, string> OrePrefabByShared
            = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, Smelter.ItemConversion> ConversionByPrefab
            = new Dictionary<string, Smelter.ItemConversion>(StringComparer.Ordinal);
        internal float HoverBuiltAt = -10f;
        internal readonly Dictionary<string, string> OutputByOre
            = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, string> OutputShared
            = new Dictionary<string, string>(StringComparer.Ordinal);

        internal void Wake()
        {
            NextCheck = 0f;
            OreRetryAt = 0f;
            FuelRetryAt = 0f;
        }

        private void OnDestroy() { AutomationSystem.Unregister(this); }
    }
}
