/*
 * Lets the local player hold a building ghost in place and nudge it by keys. The Harmony prefix on
 * Player.UpdatePlacementGhost calls BeforeGhostUpdate on each ghost update. That method swaps in
 * the configured wheel rotation step, toggles the hold on the hold key, applies key steps to the
 * captured pose, writes that pose onto the ghost and computes its placement status itself. The
 * static fields hold the captured pose and the ghost it belongs to. Release clears the hold and is
 * also called after a piece is placed or when the prefix throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Advanced building tools. The hold key freezes the current ghost at its position and
    // rotation (optionally snapped to a grid); while frozen the vanilla ghost update is
    // skipped, the arrow and page keys move or rotate the ghost, and its validity is
    // computed from the captured transform.
    internal static class AdvancedBuild
    {
        /// <summary>
        /// The hold is bound to one ghost object through its instance id. A different ghost object
        /// drops the hold even if _frozen is still set.
        /// </summary>
        private static bool _frozen;
        private static int _ghostId;
        private static Vector3 _pos;
        private static Quaternion _rot;
        /// <summary>
        /// -1 means no vanilla wheel step has been saved yet.
        /// </summary>
        private static float _vanillaWheel = -1f;
        /// <summary>
        /// Maps each key to the unscaled time of its next auto-repeat. It is cleared on every
        /// freeze so deadlines from an earlier hold cannot fire at once.
        /// </summary>
        private static readonly Dictionary<KeyCode, float> RepeatAt = new Dictionary<KeyCode, float>();

        /// <summary>
        /// Accessors for private Player fields resolved by name. Each is null when the field cannot
        /// be resolved, and every use checks for null first.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> GhostRef = Ref<GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus> StatusRef = Ref<Player.PlacementStatus>("m_placementStatus");
        private static readonly AccessTools.FieldRef<Player, float> WheelRef = Ref<float>("m_placeRotationDegrees");

        /// <summary>
        /// Delegates to private Player methods. The listed parameter types pick the overload, and
        /// each delegate is null when the method is missing.
        /// </summary>
        private static readonly Action<Player, bool> SetValid = Make<Action<Player, bool>>(
            "SetPlacementGhostValid", typeof(bool));
        private static readonly Func<Player, bool> PlayersInTheWay = Make<Func<Player, bool>>(
            "CheckPlacementGhostVSPlayers");
        private static readonly Func<Player, GameObject, float, bool> Clipping = Make<Func<Player, GameObject, float, bool>>(
            "TestGhostClipping", typeof(GameObject), typeof(float));

        private static AccessTools.FieldRef<Player, T> Ref<T>(string name)
        {
            // Any failure while resolving the field yields null instead of breaking type
            // initialisation.
            try { return AccessTools.FieldRefAccess<Player, T>(name); }
            catch { return null; }
        }

        private static D Make<D>(string name, params Type[] args) where D : Delegate
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(Player), name, args);
                // Returns null both when no matching method exists and when delegate creation
                // throws.
                return method != null ? AccessTools.MethodDelegate<D>(method) : null;
            }
            catch { return null; }
        }

        internal static bool On
        {
            get { return Cfg.AbEnabled != null && Cfg.AbEnabled.Value; }
        }

        internal static void Release()
        {
            _frozen = false;
            _ghostId = 0;
        }

        /// <summary>
        /// Harmony prefix contract: true lets the vanilla ghost update run, false skips it. Only
        /// the local player is handled.
        /// </summary>
        internal static bool BeforeGhostUpdate(Player p, bool flash)
        {
            if (p == null || p != Player.m_localPlayer) return true;
            if (!On)
            {
                if (_frozen) Release();
                // With the feature off, a saved vanilla step is written back once and the marker
                // is reset to -1.
                if (_vanillaWheel > 0f && WheelRef != null) { WheelRef(p) = _vanillaWheel; _vanillaWheel = -1f; }
                return true;
            }
            // The wheel rotation step is replaced by the configured step; the vanilla
            // value is kept and restored once the feature is switched off.
            if (WheelRef != null)
            {
                // The value is saved only while the marker is -1, so the configured step written
                // on an earlier update is not mistaken for the vanilla value.
                if (_vanillaWheel < 0f) _vanillaWheel = WheelRef(p);
                // A configured step of 120 becomes 90, and 0.5 becomes 1.
                WheelRef(p) = Mathf.Clamp(Cfg.AbWheelStep.Value, 1f, 90f);
            }
            GameObject ghost = GhostRef != null ? GhostRef(p) : null;
            // Without a ghost there is nothing to hold, so any hold is dropped.
            if (ghost == null) { Release(); return true; }
            if (_frozen && ghost.GetInstanceID() != _ghostId) Release(); // box was replaced
            // While typing or while the map or inventory is open, the hold key and movement keys
            // are ignored, but a frozen ghost stays in place.
            bool gui = GameAccess.KeyboardBusy() || Minimap.IsOpen() || InventoryGui.IsVisible();
            if (!gui && GameAccess.KeyDown(Cfg.AbKey.Value))
            {
                // A second press releases the hold and returns true, so the vanilla update already
                // repositions the ghost in this same call.
                if (_frozen) { Release(); p.Message(MessageHud.MessageType.TopLeft, Translation.T("ab_released")); return true; }
                TryFreeze(p, ghost);
            }
            if (!_frozen) return true;
            if (!gui) Keys();
            // The transform is written before validation so that the clipping test in Validate
            // sees the ghost at the captured pose.
            ghost.transform.SetPositionAndRotation(_pos, _rot);
            Validate(p, ghost, flash);
            // Skipping the vanilla update keeps it from moving the ghost back under the cursor.
            return false;
        }

        // Only a currently valid ghost of a freely placed piece can be frozen.
        private static void TryFreeze(Player p, GameObject g)
        {
            Piece piece = g.GetComponent<Piece>();
            // If the status field is unavailable, validity cannot be confirmed and the freeze is
            // refused.
            if (piece == null || StatusRef == null || StatusRef(p) != Player.PlacementStatus.Valid || !Freezable(piece, g))
            {
                p.Message(MessageHud.MessageType.TopLeft, Translation.T("ab_cant"));
                return;
            }
            _pos = g.transform.position;
            float snap = Cfg.AbGrid.Value;
            if (snap >= 0.01f)
            {
                // With a grid of 0.5, x = 3.3 becomes Round(6.6) * 0.5 = 3.5. Height is never
                // snapped, and a grid below 0.01 disables snapping.
                _pos.x = Mathf.Round(_pos.x / snap) * snap;
                _pos.z = Mathf.Round(_pos.z / snap) * snap;
            }
            _rot = g.transform.rotation;
            _ghostId = g.GetInstanceID();
            _frozen = true;
            RepeatAt.Clear();
            p.Message(MessageHud.MessageType.TopLeft, Translation.T("ab_frozen"));
        }

        /// <summary>
        /// Refuses any piece with a placement restriction, a space requirement, the repair or
        /// remove flag, or a StationExtension anywhere below it, including inactive children.
        /// Validate checks none of these rules.
        /// </summary>
        private static bool Freezable(Piece piece, GameObject g)
        {
            bool free = !piece.m_groundPiece && !piece.m_groundOnly && !piece.m_cultivatedGroundOnly
                && !piece.m_waterPiece && !piece.m_vegetationGroundOnly && !piece.m_inCeilingOnly
                && !piece.m_onlyInTeleportArea && !piece.m_requireDeepSnow && !piece.m_noInWater
                && !piece.m_notOnWood && !piece.m_notOnTiltingSurface && !piece.m_notOnFloor
                && !piece.m_mustBeAboveConnected && piece.m_spaceRequirement <= 0f
                && !piece.m_repairPiece && !piece.m_removePiece;
            return free && g.GetComponentInChildren<StationExtension>(true) == null;
        }

        // A key fires on its first press, then repeats every 0.07 s once it has been
        // held for 0.35 s.
        private static bool Pressed(KeyCode k)
        {
            // Unscaled time keeps repeat timing independent of the game's time scale.
            float now = Time.unscaledTime;
            if (GameAccess.KeyDown(k))
            {
                // A press at t = 10 repeats at 10.35, then 10.42, 10.49 and so on while the key
                // stays held.
                RepeatAt[k] = now + 0.35f;
                return true;
            }
            float next;
            // A key already held before the freeze has no entry, so it does not repeat until it is
            // pressed again.
            if (GameAccess.KeyHeld(k) && RepeatAt.TryGetValue(k, out next) && now >= next)
            {
                RepeatAt[k] = now + 0.07f;
                return true;
            }
            return false;
        }

        // Ctrl scales the step down to a tenth, Shift up tenfold. With Alt held the keys
        // rotate instead of move. Directions follow the camera's nearest world axis.
        private static void Keys()
        {
            // Ctrl takes precedence when Ctrl and Shift are both held.
            float speed = GameAccess.KeyHeld(KeyCode.LeftControl) || GameAccess.KeyHeld(KeyCode.RightControl) ? 0.1f
                : GameAccess.KeyHeld(KeyCode.LeftShift) || GameAccess.KeyHeld(KeyCode.RightShift) ? 10f : 1f;
            bool rotate = GameAccess.KeyHeld(KeyCode.LeftAlt) || GameAccess.KeyHeld(KeyCode.RightAlt);
            Vector3 fwd = Vector3.forward;
            if (GameCamera.instance != null)
            {
                Vector3 v = GameCamera.instance.transform.forward;
                // A camera forward of (0.3, -0.5, -0.8) has the larger z component, so fwd becomes
                // (0, 0, -1). A tie picks the z axis.
                fwd = Mathf.Abs(v.x) > Mathf.Abs(v.z) ? new Vector3(Mathf.Sign(v.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(v.z));
            }
            // up × fwd gives the axis to the right of fwd, for example (1, 0, 0) when fwd is (0,
            // 0, 1).
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            if (rotate)
            {
                float d = Mathf.Clamp(Cfg.AbRotStep.Value, 0.5f, 90f) * speed;
                // Pre-multiplying rotates about world axes rather than the ghost's own axes.
                if (Pressed(KeyCode.LeftArrow)) _rot = Quaternion.AngleAxis(-d, Vector3.up) * _rot;
                if (Pressed(KeyCode.RightArrow)) _rot = Quaternion.AngleAxis(d, Vector3.up) * _rot;
                if (Pressed(KeyCode.UpArrow)) _rot = Quaternion.AngleAxis(d, side) * _rot;
                if (Pressed(KeyCode.DownArrow)) _rot = Quaternion.AngleAxis(-d, side) * _rot;
                if (Pressed(KeyCode.PageUp)) _rot = Quaternion.AngleAxis(d, fwd) * _rot;
                if (Pressed(KeyCode.PageDown)) _rot = Quaternion.AngleAxis(-d, fwd) * _rot;
            }
            else
            {
                // The clamp runs before the speed factor, so Shift turns a 2 m step into 20 m.
                float d = Mathf.Clamp(Cfg.AbMoveStep.Value, 0.01f, 2f) * speed;
                if (Pressed(KeyCode.UpArrow)) _pos += fwd * d;
                if (Pressed(KeyCode.DownArrow)) _pos -= fwd * d;
                if (Pressed(KeyCode.RightArrow)) _pos += side * d;
                if (Pressed(KeyCode.LeftArrow)) _pos -= side * d;
                if (Pressed(KeyCode.PageUp)) _pos += Vector3.up * d;
                if (Pressed(KeyCode.PageDown)) _pos -= Vector3.up * d;
            }
        }

        // Validity of the frozen ghost from its captured position: distance, no-build
        // locations, wards, players in the way, dungeons, biome and clipping.
        private static void Validate(Player p, GameObject g, bool flash)
        {
            Piece piece = g.GetComponent<Piece>();
            Player.PlacementStatus fail = Player.PlacementStatus.Valid;
            // Checks run in order and the first failing rule sets the status. The distance limit
            // gets 2 m of extra tolerance.
            if (piece == null || Vector3.Distance(p.transform.position, _pos) > p.m_maxPlaceDistance + 2f)
                fail = Player.PlacementStatus.Invalid;
            else if (Location.IsInsideNoBuildLocation(_pos))
                fail = Player.PlacementStatus.NoBuildZone;
            else if (!PrivateArea.CheckAccess(_pos, 0f, flash, false))
                fail = Player.PlacementStatus.PrivateZone;
            else if (PlayersInTheWay != null && PlayersInTheWay(p))
                fail = Player.PlacementStatus.BlockedbyPlayer;
            else if (!piece.m_allowedInDungeons && p.InInterior()
                && (EnvMan.instance == null || !EnvMan.instance.CheckInteriorBuildingOverride()))
                fail = Player.PlacementStatus.NotInDungeon;
            else if (piece.m_onlyInBiome != Heightmap.Biome.None
                && (Heightmap.FindBiome(_pos) & piece.m_onlyInBiome) == Heightmap.Biome.None)
                fail = Player.PlacementStatus.WrongBiome;
            else if (piece.m_noClipping && Clipping != null && Clipping(p, g, 0.2f))
                fail = Player.PlacementStatus.Invalid;
            // Status and ghost validity are written through the reflected field and method, and
            // each write is skipped when its accessor could not be resolved.
            if (StatusRef != null) StatusRef(p) = fail;
            if (SetValid != null) SetValid(p, fail == Player.PlacementStatus.Valid);
        }
    }

    // Returning false skips the vanilla ghost update while the ghost is frozen.
    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    internal static class AdvancedBuildGhostPatch
    {
        private static bool Prefix(Player __instance, bool flashGuardStone)
        {
            // On an exception the hold is dropped and true is returned so the vanilla update runs.
            try { return AdvancedBuild.BeforeGhostUpdate(__instance, flashGuardStone); }
            catch (Exception e) { AdvancedBuild.Release(); Plugin.Warn("Advanced building: " + e.Message); return true; }
        }
    }

    // A placed piece releases the frozen ghost.
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class AdvancedBuildPlacedPatch
    {
        private static void Postfix(Player __instance)
        {
            // Remote players placing pieces do not affect the local hold.
            if (__instance == Player.m_localPlayer) AdvancedBuild.Release();
        }
    }
}
