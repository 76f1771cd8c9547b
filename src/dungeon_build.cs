/*
 * Widens where building is allowed, lets the hammer take vehicles apart, and limits map icons by
 * distance. Two patches relax the interior check and the no-build-location check according to the
 * BuildDungeon, BuildTraders, BuildBossAltars and BuildForge options, sorting covering locations
 * by prefab name or ForgeRules and caching that per instance. VehicleDismantle holds shared
 * helpers and reflected Player fields. The hover patch keeps the remove ray mask in step with the
 * option, and the RemovePiece patch makes a hovered vehicle removable only for the length of that
 * one call, restoring the flag in a finalizer. MapIconRule is a standalone distance test.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// With BuildDungeon on, a false interior-building result becomes true; a true result is never
    /// changed.
    /// </summary>
    [HarmonyPatch(typeof(EnvMan), "CheckInteriorBuildingOverride")]
    internal static class DungeonInteriorBuildPatch
    {
        private static void Postfix(ref bool __result)
        {
            if (!__result && Cfg.BuildDungeon != null && Cfg.BuildDungeon.Value)
            {
                __result = true;
            }
        }
    }

    // Interiors sit above y 3000; other no-build locations open up by kind.
    [HarmonyPatch(typeof(Location), "IsInsideNoBuildLocation")]
    internal static class BuildLocationPatch
    {
        /// <summary>
        /// Returns a kind for each location instance, cached by instance id: 1 trader, 2 boss, 3
        /// forge, 0 other. Traders are tested first, so a name matching both lists counts as a
        /// trader. When ForgeRules.Version changes, entries cached as 0 are dropped so they are
        /// checked again with ForgeRules.InLocation; entries of other kinds stay cached.
        /// </summary>
        private static int KindOf(Location loc)
        {
            if (_forgeVersion != ForgeRules.Version)
            {
                _forgeVersion = ForgeRules.Version;
                // The keys are gathered first because a Dictionary cannot be changed while it is
                // being enumerated.
                List<int> stale = null;
                foreach (KeyValuePair<int, int> pair in Kind)
                {
                    if (pair.Value == 0)
                    {
                        (stale ?? (stale = new List<int>())).Add(pair.Key);
                    }
                }
                if (stale != null)
                {
                    for (int i = 0; i < stale.Count; i++)
                    {
                        Kind.Remove(stale[i]);
                    }
                }
            }

            int id = loc.GetInstanceID();
            int kind;
            if (Kind.TryGetValue(id, out kind))
            {
                return kind;
            }

            // Matching is by substring on the lowercased prefab name, so the keys in Bosses and
            // Traders must be lowercase.
            string name = Utils.GetPrefabName(loc.gameObject).ToLowerInvariant();
            kind = Contains(name, Traders) ? 1
                : Contains(name, Bosses) ? 2
                : ForgeRules.InLocation(loc) ? 3 : 0;
            // Clearing the whole cache past 4096 entries keeps it bounded; kinds are then rebuilt
            // on demand.
            if (Kind.Count > 4096)
            {
                Kind.Clear();
            }
            Kind[id] = kind;
            return kind;
        }

        private static bool Contains(string name, string[] keys)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                if (name.Contains(keys[i]))
                {
                    return true;
                }
            }
            return false;
        }

        private static readonly string[] Bosses = { "eikthyrnir", "gdking", "bonemass",
            "dragonqueen", "goblinking", "faderlocation", "starttemple" };

        private static readonly string[] Traders = { "haldor", "hildir", "bogwitch", "trader", "vendor" };
        private static readonly FieldInfo AllField = AccessTools.Field(typeof(Location), "s_allLocations");
        private static readonly Dictionary<int, int> Kind = new Dictionary<int, int>();
        private static int _forgeVersion = -1;

        /// <summary>
        /// Only turns a blocked point into an allowed one. With BuildDungeon on, any point above y
        /// 3000 is allowed outright. Otherwise every no-build location containing the point must be
        /// of an opened kind, or the block stays. The result is cleared only when at least one
        /// location covered the point, so a block from another cause is kept. Example: a point
        /// inside both a trader and a boss location, with only BuildTraders on, stays blocked.
        /// </summary>
        private static void Postfix(Vector3 point, ref bool __result)
        {
            if (!__result || Cfg.BuildDungeon == null)
            {
                return;
            }

            if (Cfg.BuildDungeon.Value && point.y > 3000f)
            {
                __result = false;
                return;
            }

            bool needTraders = Cfg.BuildTraders.Value;
            bool needBosses = Cfg.BuildBossAltars.Value;
            bool needForge = Cfg.BuildForge != null && Cfg.BuildForge.Value;
            // With all three options off nothing can be opened, so the location scan is skipped.
            if (!needTraders && !needBosses && !needForge)
            {
                return;
            }

            // s_allLocations is read by reflection; if the field or the list is missing, the block
            // stays.
            var all = AllField != null
                ? AllField.GetValue(null) as System.Collections.Generic.List<Location> : null;
            if (all == null)
            {
                return;
            }

            bool ourNoBuild = false;
            for (int i = 0; i < all.Count; i++)
            {
                Location loc = all[i];
                if (loc == null || !loc.m_noBuild || !loc.IsInside(point, 0f, true))
                {
                    continue;
                }
                ourNoBuild = true;

                // Any covering no-build location of a kind not opened up keeps the block.
                int kind = KindOf(loc);
                if (!((kind == 1 && needTraders) || (kind == 2 && needBosses) ||
                    (kind == 3 && needForge)))
                {
                    return;
                }
            }
            if (ourNoBuild)
            {
                __result = false;
            }
        }
    }

    // Lets the hammer dismantle ships, carts, siege machines and battering rams.
    internal static class VehicleDismantle
    {
        internal static bool On
        {
            get { return Cfg.DismantleVehicles != null && Cfg.DismantleVehicles.Value; }
        }

        /// <summary>
        /// Returns null when the reflected field was not found or player is null.
        /// </summary>
        internal static Piece HoveredBy(Player player)
        {
            return Hovering != null && player != null ? Hovering(player) : null;
        }

        /// <summary>
        /// A vehicle is any piece carrying a Ship, Vagon or SiegeMachine component, or whose prefab
        /// name contains BatteringRam in any letter case.
        /// </summary>
        internal static bool IsVehicle(Piece piece)
        {
            if (piece == null)
            {
                return false;
            }

            if (piece.GetComponent<Ship>() != null || piece.GetComponent<Vagon>() != null ||
                piece.GetComponent<SiegeMachine>() != null)
            {
                return true;
            }

            string name = Utils.GetPrefabName(piece.gameObject);
            return name != null && name.IndexOf("BatteringRam", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private const string WorkbenchName = "$piece_workbench";

        // Pieces without a station of their own need a workbench in range, unless no-cost mode is on.
        internal static bool StationOk(Player player, Piece piece)
        {
            if (piece.m_craftingStation != null)
            {
                return true;
            }

            // An exception from the cheat or station lookup counts as no station, so the
            // RemovePiece prefix does not force removal.
            try
            {
                if (player.NoCostCheat())
                {
                    return true;
                }

                return CraftingStation.HaveBuildStationInRange(
                    WorkbenchName, player.transform.position) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the field is absent, so Hovering and RemoveMask
        /// are null-checked before each use.
        /// </summary>
        private static AccessTools.FieldRef<T, F> SafeRef<T, F>(string name)
        {
            try
            {
                return AccessTools.Field(typeof(T), name) != null
                    ? AccessTools.FieldRefAccess<T, F>(name) : null;
            }
            catch
            {
                return null;
            }
        }

        private static readonly AccessTools.FieldRef<Player, Piece> Hovering =
            SafeRef<Player, Piece>("m_hoveringPiece");

        // The remove ray mask gets the vehicle layer while the option is on.
        private static readonly AccessTools.FieldRef<Player, int> RemoveMask =
            SafeRef<Player, int>("m_removeRayMask");

        /// <summary>
        /// Mask bit of the "vehicle" layer: -1 until first computed, 0 if no such layer exists.
        /// </summary>
        private static int _vehicleBit = -1;
        /// <summary>
        /// _maskPlayer is the player last synced, and _maskAdded records whether SyncMask itself
        /// put the vehicle bit into that player's mask.
        /// </summary>
        private static Player _maskPlayer;
        private static bool _maskAdded;

        /// <summary>
        /// Adds the vehicle bit to the player's remove ray mask while the option is on. When the
        /// option is off it removes the bit, but only if SyncMask added it. A new player object
        /// resets _maskAdded, so a bit that was already present on it is never stripped. Example:
        /// if the layer index were 5, the bit would be 1 &lt;&lt; 5 = 32. With no such layer
        /// nothing changes.
        /// </summary>
        internal static void SyncMask(Player player)
        {
            if (player == null || RemoveMask == null)
            {
                return;
            }

            if (!ReferenceEquals(player, _maskPlayer))
            {
                _maskPlayer = player;
                _maskAdded = false;
            }

            if (_vehicleBit < 0)
            {
                int layer = LayerMask.NameToLayer("vehicle");
                _vehicleBit = layer >= 0 ? 1 << layer : 0;
            }
            if (_vehicleBit == 0)
            {
                return;
            }

            int mask = RemoveMask(player);
            if (On)
            {
                if ((mask & _vehicleBit) != 0)
                {
                    return;              // already hitting vehicles
                }
                mask |= _vehicleBit;
                RemoveMask(player) = mask;
                _maskAdded = true;
            }
            else if (_maskAdded)
            {
                RemoveMask(player) = mask & ~_vehicleBit;
                _maskAdded = false;
            }
        }

        /// <summary>
        /// Passed from the RemovePiece prefix to its finalizer: the vehicle piece and its original
        /// m_canBeRemoved flag.
        /// </summary>
        internal sealed class Saved
        {
            internal Piece Piece;
            internal bool CanBeRemoved;
        }
    }

    // Keeps the remove mask in sync so hovering a vehicle in build mode highlights it.
    [HarmonyPatch(typeof(Player), "UpdateWearNTearHover")]
    internal static class VehicleDismantleHoverPatch
    {
        private static void Prefix(Player __instance)
        {
            try
            {
                // Only the local player's mask is kept in sync.
                if (__instance != Player.m_localPlayer || __instance == null)
                {
                    return;
                }
                VehicleDismantle.SyncMask(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Warn("Dismantle vehicles: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "RemovePiece")]
    internal static class VehicleDismantlePatch
    {
        /// <summary>
        /// For the local player hovering a vehicle, with the option on and a station in reach, it
        /// saves the piece's removable flag and sets it true so the game's own RemovePiece can take
        /// the vehicle apart. Without a station it shows the missing-station message and leaves the
        /// flag alone. In every other case __state stays null, which tells the finalizer there is
        /// nothing to restore.
        /// </summary>
        private static void Prefix(Player __instance, out VehicleDismantle.Saved __state)
        {
            __state = null;
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                VehicleDismantle.SyncMask(__instance);
                if (!VehicleDismantle.On)
                {
                    return;
                }

                Piece piece = VehicleDismantle.HoveredBy(__instance);
                if (!VehicleDismantle.IsVehicle(piece))
                {
                    return;
                }

                if (!VehicleDismantle.StationOk(__instance, piece))
                {
                    __instance.Message(MessageHud.MessageType.Center, "$msg_missingstation");
                    return;
                }

                __state = new VehicleDismantle.Saved
                {
                    Piece = piece,
                    CanBeRemoved = piece.m_canBeRemoved
                };
                piece.m_canBeRemoved = true;
            }
            catch (Exception ex)
            {
                Plugin.Warn("Dismantle vehicles: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs even when RemovePiece throws, so a forced removable flag never outlives the call.
        /// The exception is returned unchanged, so the game still sees it.
        /// </summary>
        private static Exception Finalizer(Exception __exception, VehicleDismantle.Saved __state)
        {
            try
            {
                if (__state != null && __state.Piece != null)
                {
                    __state.Piece.m_canBeRemoved = __state.CanBeRemoved;
                }
            }
            catch
            {
            }
            return __exception;
        }
    }
    // Map icons can be limited to those near the player.
    internal static class MapIconRule
    {
        /// <summary>
        /// Returns true for every icon while the option is off. With it on, only horizontal
        /// distance counts, tested against MapIconsDistance (or 170 if that entry is missing) using
        /// squared values. Example: player at (0, 0, 0) and icon at (100, 50, 120) gives 100² +
        /// 120² = 24400 ≤ 170² = 28900, so the icon shows. With no local player, every icon is
        /// hidden.
        /// </summary>
        internal static bool Allowed(Vector3 pos)
        {
            if (Cfg.MapIconsNearOnly == null || !Cfg.MapIconsNearOnly.Value)
            {
                return true;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return false;
            }

            Vector3 d = player.transform.position - pos;
            d.y = 0f;
            float max = Cfg.MapIconsDistance != null ? Cfg.MapIconsDistance.Value : 170;
            return d.sqrMagnitude <= max * max;
        }
    }
}
