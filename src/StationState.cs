using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Per-station state attached to a vanilla smelter-type station.
    /// </summary>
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
        internal string HoverLine; // cached hover line
        internal string CfgRaw;    // settings string at last parse
        internal PieceSettings Cfg;

        /// <summary>Re-arm this station's checks so they run on the next update.</summary>
        internal void Wake()
        {
            // Zero is never later than the current time, so every check is due on the next update.
            NextCheck = 0f;
            OreRetryAt = 0f;
            FuelRetryAt = 0f;
        }
        private void OnDestroy()
        {
            // Removes the destroyed station from automation so it is no longer processed.
            AutomationSystem.Unregister(this);
        }
        internal int SyncedVersion = -1;
        /// <summary>
        /// Ordinal comparison, so keys match exactly and are case-sensitive.
        /// </summary>
        internal readonly Dictionary<string, string> OrePrefabByShared =
            new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, Smelter.ItemConversion> ConversionByPrefab =
            new Dictionary<string, Smelter.ItemConversion>(StringComparer.Ordinal);
        internal float HoverBuiltAt = -10f;
        // ore shared name -> output prefab.
        internal readonly Dictionary<string, string> OutputByOre =
            new Dictionary<string, string>(StringComparer.Ordinal);
        // shared name -> prefab for displayed outputs.
        internal readonly Dictionary<string, string> OutputShared = new Dictionary<string, string>(StringComparer.Ordinal);
    }
}
