namespace UltimateQOL
{
    // True while Teleport.Interact runs (set by DoorTeleportPatch), so PortalStartPatch can tell
    // a dungeon door teleport from a portal.
    internal static class DoorTeleport
    {
        internal static bool Active;
    }
}
