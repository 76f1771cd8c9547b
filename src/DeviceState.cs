/*
 * Per-device state for DeviceSystem, kept as a component on the device's GameObject. It holds the
 * config, the target component, vanilla values for restoring, scheduling fields and lookup maps
 * from input names to outputs and times. Destroying it unregisters it from DeviceSystem.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using static UltimateQOL.Plugin;

namespace UltimateQOL
{
    internal sealed class DeviceState : MonoBehaviour
    {
        internal DeviceDef Def;
        internal Component Target;
        internal int TargetKey = -1;
        internal ZNetView NView;
        internal Piece Piece;
        /// <summary>
        /// The vanilla aim fields start at -1 until a value is captured.
        /// </summary>
        internal int VanillaMax, VanillaAimPlayers = -1, VanillaAimTamed = -1, VanillaAimTamedConfig = -1;
        internal bool VanillaInfiniteFuel, MadeInfinite;
        internal float VanillaFerment, VanillaSec;
        internal float TimeScale = 1f;

        internal float[] VanillaCook;
        internal bool CookDirty;

        internal float Due;
        internal bool Urgent;
        internal float RetryAt;
        internal bool Waiting;
        /// <summary>
        /// The heap and list positions start at -1, and Signature starts at int.MinValue.
        /// </summary>
        internal int HeapIndex = -1, AllIndex = -1;
        internal int Signature = int.MinValue;

        internal readonly Dictionary<string, string> InputByShared = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, float> CookTime = new Dictionary<string, float>(StringComparer.Ordinal);
        internal readonly Dictionary<int, Fermenter.ItemConversion> FermentByHash = new Dictionary<int, Fermenter.ItemConversion>();
        internal readonly Dictionary<string, string> OutputByInput = new Dictionary<string, string>(StringComparer.Ordinal);
        internal readonly Dictionary<string, string> OutputShared = new Dictionary<string, string>(StringComparer.Ordinal);
        internal string FuelShared, CfgRaw;
        internal PieceSettings Cfg;
        internal string TimeLine;
        internal float TimeLineAt;

        private void OnDestroy() { DeviceSystem.Unregister(this); }
    }
}
