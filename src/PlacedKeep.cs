using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Stops a placed piece changing its own pose: the random rotation some
    // pieces give themselves (RandomPieceRotation) and the settle step
    // (StaticPhysics). Pieces placed while an option is on are marked in their
    // ZDO, and the mark is read back when the component runs. Each needs its
    // own setting on.
    internal static class PlacedKeep
    {
        // Stable hashes, so the marks mean the same on every machine.
        internal static readonly int RotationMark = global::StringExtensionMethods.GetStableHashCode("Cynotix.UQ.KeepRotation");
        /// <summary>
        /// Used as ZDO keys. The bool values mark the piece.
        /// </summary>
        internal static readonly int HeightMark = global::StringExtensionMethods.GetStableHashCode("Cynotix.UQ.KeepHeight");

        internal static bool Rotation { get { return Cfg.AbKeepRotation != null && Cfg.AbKeepRotation.Value; } }
        internal static bool Height { get { return Cfg.AbKeepHeight != null && Cfg.AbKeepHeight.Value; } }

        // Raised while a piece is being placed (Player.PlacePiece) or its ghost
        // set up (Player.SetupPlacementGhost).
        //
        // Int, not bool, and released by a finalizer - a placement that throws
        // midway must not leave it raised.
        internal static int Placing;

        private static readonly FieldInfo InitZdoF = AccessTools.Field(typeof(ZNetView), "m_initZDO");
        private static readonly FieldInfo UseInitF = AccessTools.Field(typeof(ZNetView), "m_useInitZDO");

        internal static ZDO DataOf(Component c)
        {
            ZNetView nv = c.GetComponentInParent<ZNetView>();
            if (nv != null) { ZDO z = nv.GetZDO(); if (z != null) return z; }

            // While an object is being created its ZDO is not attached yet, but
            // the initial one is already set.
            try
            {
                // Both fields are read as statics, hence the null instance.
                if (UseInitF != null && InitZdoF != null && (bool)UseInitF.GetValue(null)) return InitZdoF.GetValue(null) as ZDO;
            }
            catch { }
            return null;
        }

        internal static void Leave()
        {
            if (Placing > 0) Placing--;
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    internal static class KeepPlacePiecePatch
    {
        static void Prefix() { PlacedKeep.Placing++; }
        static void Finalizer() { PlacedKeep.Leave(); }
    }

    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    internal static class KeepGhostPatch
    {
        static void Prefix() { PlacedKeep.Placing++; }
        static void Finalizer() { PlacedKeep.Leave(); }
    }

    [HarmonyPatch(typeof(Piece), "SetCreator")]
    internal static class KeepMarkPatch
    {
        static void Postfix(Piece __instance)
        {
            // Only pieces created during a placement are marked, and only when at least one option
            // is on.
            if (PlacedKeep.Placing <= 0 || (!PlacedKeep.Rotation && !PlacedKeep.Height) || __instance == null) return;

            try
            {
                ZNetView nv = __instance.GetComponent<ZNetView>();
                // Only the owner writes the ZDO, so the marks are set once, by the placing client.
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                ZDO z = nv.GetZDO();

                // Inactive children count too.
                if (PlacedKeep.Rotation && __instance.GetComponentInChildren<RandomPieceRotation>(true) != null)
                    z.Set(PlacedKeep.RotationMark, true);
                if (PlacedKeep.Height && __instance.GetComponentInChildren<StaticPhysics>(true) != null)
                    z.Set(PlacedKeep.HeightMark, true);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(RandomPieceRotation), "Awake")]
    internal static class KeepRotationPatch
    {
        static bool Prefix(RandomPieceRotation __instance)
        {
            if (!PlacedKeep.Rotation) return true;
            // During placement or ghost setup, Awake is skipped outright, so the piece keeps the
            // pose the player chose.
            if (PlacedKeep.Placing > 0) return false;

            try
            {
                ZDO z = PlacedKeep.DataOf(__instance);
                // Without a ZDO, or without the mark, the game's own Awake runs.
                return z == null || !z.GetBool(PlacedKeep.RotationMark);
            }
            catch { return true; }
        }
    }

    // The settle step lives here - one component, one option.
    [HarmonyPatch(typeof(StaticPhysics), "SUpdate")]
    internal static class KeepHeightPatch
    {
        static readonly HarmonyLib.AccessTools.FieldRef<StaticPhysics, ZNetView> View = GameFixes.Ref<StaticPhysics, ZNetView>("m_nview");

        static bool Prefix(StaticPhysics __instance)
        {
            // With the option off, the game's settle step runs even for marked pieces.
            if (!PlacedKeep.Height) return true;

            try
            {
                ZNetView nv = View != null ? View(__instance) : __instance.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid()) return true;
                // Pieces placed while the option was off carry no mark and still settle.
                return !nv.GetZDO().GetBool(PlacedKeep.HeightMark);
            }
            catch { return true; }
        }
    }
}
