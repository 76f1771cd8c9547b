/*
 * Holds the Ultimate Stone's shared names, protocol codes and ZDO keys, and the helpers that read
 * its fuel state from a ZDO. While burning, a charge is stored as an end timestamp in
 * milliseconds; when stopped, it is stored as leftover one-to-one seconds in KLeft. Each form goes
 * with a burn rate of at least 1. Remaining and Left1x convert between these views, and Units and
 * WholeUnits turn one-to-one seconds into fuel units. Config-backed properties clamp their values
 * and fall back to defaults when the config entries are null, and Write stores state back,
 * touching only changed fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltimateQOL
{
    // Shared constants and helpers of the Ultimate Stone.
    internal static class UStone
    {
        /// <summary>
        /// RPC names, action codes (Act*) and result codes (Res*) exchanged between peers.
        /// </summary>
        internal const string PrefabName = "UQOL_UltimateStone";
        internal const string Name = "Ultimate Stone";
        internal const string RpcAction = "UQOL_US_Action";
        internal const string RpcResult = "UQOL_US_Result";
        internal const string RpcApply = "UQOL_US_Apply";
        internal const string RpcPlaced = "UQOL_US_Placed";
        internal const string RpcMapAsk = "UQOL_US_MapAsk";
        internal const string RpcMapList = "UQOL_US_MapList";
        internal const string RpcInside = "UQOL_US_Inside";
        internal const int Protocol = 1;
        internal const int ActToggle = 1;
        internal const int ActFuel = 2;
        internal const int ActSpawners = 3;
        internal const int ResOn = 1;
        internal const int ResOff = 2;
        internal const int ResNoFuel = 3;
        internal const int ResFull = 4;
        internal const int ResPlayerLimit = 5;
        internal const int ResServerLimit = 6;
        internal const int ResDenied = 7;
        internal const int ResAdminsOnly = 8;
        internal const int ResSpawnersOn = 9;
        internal const int ResSpawnersOff = 10;
        internal const int ResSpawnersOffServer = 11;
        internal const int ResDisabled = 12;
        internal const int ResFuelAdded = 13;
        internal const int ResTooFar = 14;
        internal const int ResInfinite = 15;

        /// <summary>
        /// ZDO keys are stable hashes of fixed strings, so they are the same on every peer;
        /// PrefabHash hashes the same string as PrefabName.
        /// </summary>
        internal static readonly int PrefabHash = "UQOL_UltimateStone".GetStableHashCode();
        internal static readonly int KOn = "UQOL_US_On".GetStableHashCode();
        internal static readonly int KPaused = "UQOL_US_Paused".GetStableHashCode();
        internal static readonly int KEnd = "UQOL_US_End".GetStableHashCode();
        internal static readonly int KLeft = "UQOL_US_Left".GetStableHashCode();
        internal static readonly int KRate = "UQOL_US_Rate".GetStableHashCode();
        internal static readonly int KSpawners = "UQOL_US_Spawners".GetStableHashCode();
        internal static readonly int KOk = "UQOL_US_Ok".GetStableHashCode();
        internal static readonly int KCap = "UQOL_US_Cap".GetStableHashCode();
        internal static readonly int KName = "UQOL_US_OwnerName".GetStableHashCode();
        internal static readonly int KSpawned = "UQOL_US_Spawned".GetStableHashCode();

        /// <summary>
        /// -1 until first queried, then 1 or 0 cached.
        /// </summary>
        private static int _headless = -1;

        internal static bool Headless
        {
            get
            {
                // Headless means Unity reports no graphics device; the check runs only once.
                if (_headless < 0) _headless = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ? 1 : 0;
                return _headless == 1;
            }
        }

        internal static bool Enabled
        {
            get { return Cfg.StoneEnabled != null && Cfg.StoneEnabled.Value; }
        }

        internal static bool Infinite
        {
            get { return Cfg.StoneInfinite != null && Cfg.StoneInfinite.Value; }
        }

        // Seconds of burn time one unit of fuel gives.
        internal static float SecondsPerUnit
        {
            // Default 15 minutes, clamped to 5..240, so the default gives 900 s.
            get { return Mathf.Clamp(Cfg.StoneMinutesPerFuel != null ? Cfg.StoneMinutesPerFuel.Value : 15, 5, 240) * 60f; }
        }

        // How many fuel units a full charge holds.
        internal static int Capacity
        {
            // Default 48, clamped to 1..200.
            get { return Mathf.Clamp(Cfg.StoneCapacity != null ? Cfg.StoneCapacity.Value : 48, 1, 200); }
        }

        // What a full charge holds, in seconds.
        internal static float CapacitySeconds
        {
            // The defaults give 48 * 900 = 43200 s.
            get { return Capacity * SecondsPerUnit; }
        }

        internal static bool SpawnersAllowed
        {
            // Either the nests setting or the fixed setting turns spawner control on.
            get { return Cfg.StoneNests != null && (Cfg.StoneNests.Value || Cfg.StoneFixed.Value); }
        }

        // The configured spawner fuel rate, 2 when unset.
        internal static float SpawnerRate
        {
            get { return Cfg.StoneSpawnerFuel != null ? Mathf.Clamp(Cfg.StoneSpawnerFuel.Value, 1f, 5f) : 2f; }
        }

        // 0 for the stone's own zone, 1 for the surrounding zones as well.
        internal static int Radius
        {
            get { return Cfg.StoneArea != null && Cfg.StoneArea.Value >= 1 ? 1 : 0; }
        }

        internal static double Now
        {
            // Network time in seconds, or 0 before a network exists.
            get { return ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0; }
        }

        // Seconds the charge still lasts at its current burn rate.
        internal static float Remaining(ZDO zdo)
        {
            if (zdo == null) return 0f;
            // Stored rates below 1 count as 1.
            float rate = Mathf.Max(1f, zdo.GetFloat(KRate, 1f));
            // While burning, the end time is in milliseconds of network time, so the seconds left
            // follow directly; otherwise KLeft holds one-to-one seconds divided by the rate, so
            // KLeft 900 at rate 2 gives 450 s.
            if (Burning(zdo)) return Mathf.Max(0f, (float)(zdo.GetLong(KEnd, 0L) / 1000.0 - Now));
            return Mathf.Max(0f, zdo.GetFloat(KLeft, 0f)) / rate;
        }

        // The bare seconds the charge will still last at the one-to-one rate.
        internal static float Left1x(ZDO zdo)
        {
            if (zdo == null) return 0f;
            float rate = Mathf.Max(1f, zdo.GetFloat(KRate, 1f));
            if (!Burning(zdo)) return Mathf.Max(0f, zdo.GetFloat(KLeft, 0f));
            // Inverse of Remaining: an end 300 s away at rate 2 gives 600 one-to-one seconds.
            return Mathf.Max(0f, (float)(zdo.GetLong(KEnd, 0L) / 1000.0 - Now)) * rate;
        }

        internal static bool Burning(ZDO zdo)
        {
            // Infinite mode or a disabled stone never burns, even when switched on; the ZDO must
            // not be null.
            return zdo.GetBool(KOn, false) && !zdo.GetBool(KPaused, false) && !Infinite && Enabled;
        }

        // Units the charge still holds, rounded up so any remainder counts.
        internal static int Units(float left1x)
        {
            // Half a second or less counts as empty; the small offset stops an exact multiple
            // rounding up from float error, so 1800 s at 900 s per unit gives 2, 901 s also gives
            // 2, and the result is capped at Capacity.
            if (left1x <= 0.5f) return 0;
            return Mathf.Min(Capacity, Mathf.CeilToInt(left1x / SecondsPerUnit - 0.0001f));
        }

        // Whole units the charge still holds, rounded down.
        internal static int WholeUnits(float left1x)
        {
            // The offset absorbs float error just below a multiple: 1799.99 s at 900 s per unit
            // gives 2; negative input gives 0.
            return Mathf.Max(0, Mathf.FloorToInt(left1x / SecondsPerUnit + 0.0001f));
        }

        // The stone screen time readout, hh:mm:ss.
        internal static string Clock(float seconds)
        {
            // Hours do not wrap at 24, so 90061 s shows 25:01:01; negative input shows 00:00:00.
            int s = Mathf.Max(0, Mathf.FloorToInt(seconds));
            return (s / 3600).ToString("00", CultureInfo.InvariantCulture) + ":" + ((s / 60) % 60).ToString("00", CultureInfo.InvariantCulture) + ":" + (s % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        // A minute count as a readable length.
        internal static string Hours(float minutes)
        {
            // Rounds first, so 59.6 becomes "1 h", and 135 gives "2 h 15 min".
            int m = Mathf.RoundToInt(minutes);
            if (m < 60) return m.ToString(CultureInfo.InvariantCulture) + " min";
            int h = m / 60;
            int rest = m % 60;
            return h.ToString(CultureInfo.InvariantCulture) + " h" + (rest > 0 ? " " + rest.ToString(CultureInfo.InvariantCulture) + " min" : "");
        }

        internal static GameObject FuelPrefab()
        {
            ObjectDB db = ObjectDB.instance;
            // The configured item name is trimmed; an empty name or no ObjectDB gives null.
            string wanted = Cfg.StoneFuelItem != null ? (Cfg.StoneFuelItem.Value ?? "").Trim() : "";
            if (db == null || wanted.Length == 0) return null;
            return db.GetItemPrefab(wanted);
        }

        // The fuel item's name token, or null when the item is unknown.
        internal static string FuelToken()
        {
            GameObject prefab = FuelPrefab();
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return null;
            return drop.m_itemData.m_shared.m_name;
        }

        internal static string FuelName()
        {
            string token = FuelToken();
            // For an unknown item, shows the configured name as typed.
            if (token == null) return Cfg.StoneFuelItem != null ? Cfg.StoneFuelItem.Value : "";
            return GameAccess.Localize(token);
        }

        // The zone the stone stands in and, with the area setting on,
        // the eight zones around it.
        internal static void ZonesOf(Vector3 pos, List<Vector2s> into)
        {
            // Clears the list first, then adds one zone at radius 0, or nine zones row by row at
            // radius 1.
            into.Clear();
            Vector2s center = ZoneSystem.GetZone(pos);
            int r = Radius;
            for (int dy = -r; dy <= r; dy++)
                for (int dx = -r; dx <= r; dx++)
                    into.Add(new Vector2s(center.x + dx, center.y + dy));
        }

        // Whether the zone lies within the stone's radius.
        internal static bool InArea(Vector2s stoneZone, Vector2s zone)
        {
            int r = Radius;
            // Square area: the distance along each axis must be within the radius.
            return Mathf.Abs(zone.x - stoneZone.x) <= r && Mathf.Abs(zone.y - stoneZone.y) <= r;
        }

        internal static void Message(string key, params object[] args)
        {
            // Arguments go to the translation only when there are some.
            GameAccess.Center(args != null && args.Length > 0 ? Translation.T(key, args) : Translation.T(key));
        }

        // Writes only the fields that actually changed so a tick on unchanged state
        // does not resave the ZDO and bump its revision.
        internal static void Write(ZDO zdo, bool on, bool paused, long endMs, float left, float rate, bool spawners, int ok, bool cap, string name)
        {
            if (zdo == null) return;
            if (zdo.GetBool(KOn, false) != on) zdo.Set(KOn, on);
            if (zdo.GetBool(KPaused, false) != paused) zdo.Set(KPaused, paused);
            if (zdo.GetLong(KEnd, 0L) != endMs) zdo.Set(KEnd, endMs);
            // Float differences of 0.01 s or less on KLeft, and 0.0001 or less on the rate, are
            // not written.
            if (Mathf.Abs(zdo.GetFloat(KLeft, 0f) - left) > 0.01f) zdo.Set(KLeft, left);
            if (Mathf.Abs(zdo.GetFloat(KRate, 1f) - rate) > 0.0001f) zdo.Set(KRate, rate);
            if (zdo.GetBool(KSpawners, false) != spawners) zdo.Set(KSpawners, spawners);
            if (zdo.GetInt(KOk, 0) != ok) zdo.Set(KOk, ok, false);
            if (zdo.GetBool(KCap, false) != cap) zdo.Set(KCap, cap);
            // A null name is stored as an empty string, so null and empty never count as a change.
            string safe = name ?? "";
            if (zdo.GetString(KName, "") != safe) zdo.Set(KName, safe);
        }
    }
}
