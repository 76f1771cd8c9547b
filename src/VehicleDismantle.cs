/*
 * Lets the local player remove ships, carts, siege machines and battering rams with the normal
 * remove action. A prefix on the hover update keeps the vehicle layer bit in the player's
 * remove-ray mask in step with the option, so the ray can hit vehicles. A prefix on RemovePiece
 * checks the hovered piece and the station, then sets m_canBeRemoved to true and hands the old
 * value to the finalizer through Harmony's __state. The finalizer puts that value back whether
 * RemovePiece returns or throws. Both private fields are reached through SafeRef, so if either
 * field is absent the matching step is skipped. MapIconRule is a distance filter for map markers.
 */
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Allows removing player-built ships, carts and siege machines. The hovered vehicle is
    /// temporarily marked removable for Player.RemovePiece, and its original flag is restored
    /// afterwards. The vehicle layer is added to the player's remove ray while the option is on.
    /// </summary>
    internal static class VehicleDismantle
    {
        /// <summary>
        /// Station name passed to HaveBuildStationInRange for vehicles that declare no station of
        /// their own.
        /// </summary>
        private const string WorkbenchName = "$piece_workbench";
        /// <summary>
        /// Null when the field cannot be found; HoveredBy then returns null and the removal patch
        /// leaves every piece alone.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, Piece> Hovering =
            SafeRef<Player, Piece>("m_hoveringPiece");

        private static readonly AccessTools.FieldRef<Player, int> RemoveMask =
            SafeRef<Player, int>("m_removeRayMask");

        /// <summary>
        /// A value of -1 means the layer has not been looked up yet. A value of 0 means no
        /// "vehicle" layer exists, and SyncMask then stops early from that point on. Otherwise it
        /// is a single bit, for example 1 &lt;&lt; 28 for layer 28.
        /// </summary>
        private static int _vehicleBit = -1;
        private static Player _maskPlayer;
        /// <summary>
        /// True only when this code set the bit itself. Because of this, turning the option off
        /// clears a bit this code added but leaves alone a bit the game's mask already had. The
        /// flag resets when the local player object changes.
        /// </summary>
        private static bool _maskAdded;

        /// <summary>
        /// Pieces with their own crafting station are left to the vanilla station check;
        /// any other vehicle needs a workbench in range.
        /// </summary>
        internal static bool StationOk(Player player, Piece piece)
        {
            if (piece.m_craftingStation != null) return true;
            try
            {
                // With the no-cost cheat on, the station requirement is skipped. Any exception
                // makes this return false, so the vehicle is refused rather than removed.
                if (player.NoCostCheat()) return true;
                return CraftingStation.HaveBuildStationInRange(WorkbenchName,
                    player.transform.position) != null;
            }
            catch { return false; }
        }

        /// <summary>Returns null if the field is absent, so a missing field cannot break the patch.</summary>
        private static AccessTools.FieldRef<T, F> SafeRef<T, F>(string name)
        {
            // The field is checked before FieldRefAccess is called, because FieldRefAccess throws
            // when the field does not exist.
            try { return AccessTools.Field(typeof(T), name) != null ? AccessTools.FieldRefAccess<T, F>(name) : null; }
            catch { return null; }
        }

        /// <summary>
        /// A config entry that is not yet bound counts as off.
        /// </summary>
        internal static bool On { get { return Cfg.DismantleVehicles != null && Cfg.DismantleVehicles.Value; } }

        internal static Piece HoveredBy(Player player) { return Hovering != null && player != null ? Hovering(player) : null; }

        internal static bool IsVehicle(Piece piece)
        {
            if (piece == null) return false;
            // Ships, carts and siege machines by component; battering rams also by prefab name.
            if (piece.GetComponent<Ship>() != null || piece.GetComponent<Vagon>() != null ||
                piece.GetComponent<SiegeMachine>() != null) return true;
            string prefab = Utils.GetPrefabName(piece.gameObject);
            // The name can match anywhere and in any letter case, so a prefab whose name merely
            // contains BatteringRam also counts as a vehicle.
            return prefab != null && prefab.IndexOf("BatteringRam", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Safe to call repeatedly. Example: option on and bit clear, so the bit is ORed in and
        /// _maskAdded is set; later, option off, so the bit is cleared and _maskAdded is reset. If
        /// the bit was already set when the option came on, _maskAdded stays false and the bit is
        /// never cleared here.
        /// </summary>
        internal static void SyncMask(Player player)
        {
            if (player == null || RemoveMask == null) return;
            // A new player object brings its own mask, so any earlier add no longer applies to it.
            if (player != _maskPlayer) { _maskPlayer = player; _maskAdded = false; }
            if (_vehicleBit < 0) { int layer = LayerMask.NameToLayer("vehicle"); _vehicleBit = layer >= 0 ? (1 << layer) : 0; }
            if (_vehicleBit == 0) return;
            int mask = RemoveMask(player);
            if (On)
            {
                if ((mask & _vehicleBit) != 0) return;
                RemoveMask(player) = mask | _vehicleBit;
                _maskAdded = true;
            }
            else if (_maskAdded)
            {
                RemoveMask(player) = mask & ~_vehicleBit;
                _maskAdded = false;
            }
        }

        /// <summary>
        /// Carries the piece and its original m_canBeRemoved value from the RemovePiece prefix to
        /// its finalizer.
        /// </summary>
        internal sealed class Saved
        {
            internal Piece Piece;
            internal bool CanBeRemoved;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.UpdateWearNTearHover))]
    internal static class VehicleDismantleHoverPatch
    {
        static void Prefix(Player __instance)
        {
            // Only the local player is handled, because the hovered piece and the remove mask that
            // matter belong to that player.
            try { if (__instance != null && __instance == Player.m_localPlayer) VehicleDismantle.SyncMask(__instance); }
            catch (System.Exception ex) { Plugin.Warn("Dismantle vehicles: " + ex.Message); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    internal static class VehicleDismantlePatch
    {
        /// <summary>
        /// A null __state means nothing was changed, and the finalizer then does nothing.
        /// </summary>
        static void Prefix(Player __instance, out VehicleDismantle.Saved __state)
        {
            __state = null;
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                // The mask is synced before On is checked, so the first removal after the option
                // is turned off still clears the bit.
                VehicleDismantle.SyncMask(__instance);
                if (!VehicleDismantle.On) return;
                Piece piece = VehicleDismantle.HoveredBy(__instance);
                if (!VehicleDismantle.IsVehicle(piece)) return;

                // Without a station in range the vehicle stays unremovable.
                if (!VehicleDismantle.StationOk(__instance, piece))
                {
                    // The method returns with m_canBeRemoved untouched, so vanilla refuses the
                    // removal unless the piece was already removable.
                    __instance.Message(MessageHud.MessageType.Center, "$msg_missingstation");
                    return;
                }

                __state = new VehicleDismantle.Saved { Piece = piece, CanBeRemoved = piece.m_canBeRemoved };
                piece.m_canBeRemoved = true;
            }
            catch (System.Exception ex) { Plugin.Warn("Dismantle vehicles: " + ex.Message); }
        }

        /// <summary>
        /// Harmony runs this after RemovePiece even when it throws. Returning __exception rethrows
        /// the original exception, or nothing if there was none. If the vehicle was destroyed,
        /// Unity's null comparison is true for it, so the restore is skipped.
        /// </summary>
        static System.Exception Finalizer(System.Exception __exception, VehicleDismantle.Saved __state)
        {
            try { if (__state != null && __state.Piece != null) __state.Piece.m_canBeRemoved = __state.CanBeRemoved; }
            catch { }
            return __exception;
        }
    }

    /// <summary>Whether one map marker is shown at all.</summary>
    internal static class MapIconRule
    {
        /// <summary>
        /// Only horizontal distance counts, because y is zeroed, and squared values are compared so
        /// no square root is needed. Example with the default radius of 170: a marker 100 m east
        /// and 150 m north gives 32500, which is more than 28900, so it is hidden. With the option
        /// on and no local player, every marker is hidden.
        /// </summary>
        internal static bool Allowed(Vector3 pos)
        {
            if (Cfg.MapIconsNearOnly == null || !Cfg.MapIconsNearOnly.Value) return true;
            Player player = Player.m_localPlayer;
            if (player == null) return false;
            Vector3 d = player.transform.position - pos;
            d.y = 0f;
            float r = Cfg.MapIconsDistance != null ? Cfg.MapIconsDistance.Value : 170;
            return d.sqrMagnitude <= r * r;
        }
    }

}
