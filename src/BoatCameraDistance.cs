/*
 * Temporarily raises the camera's maximum zoom distance while the local player steers a ship or
 * stands on one, using the configured value. The prefix stores the original limits in __state and
 * changes them only for the length of UpdateCamera, and the postfix puts them back. A value of -1
 * in either component means that limit was not changed.
 */
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
    internal static class BoatCameraDistance
    {
        // raise the camera distance while steering or standing on a ship, restored after the update
        private static void Prefix(GameCamera __instance, out Vector2 __state)
        {
            // Real distance limits are not negative, so -1 tells the postfix to leave that field
            // alone.
            __state = new Vector2(-1f, -1f);
            try
            {
                if (__instance == null || Cfg.BoatCameraDistance == null)
                {
                    return;
                }
                int mult = Cfg.BoatCameraDistance.Value;
                if (mult <= 0)
                {
                    return;
                }
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return;
                }
                bool helm = player.GetControlledShip() != null;
                // Steering takes precedence; standing on deck is checked only when not at the
                // helm.
                bool standing = !helm && player.GetStandingOnShip() != null;
                if (!helm && !standing)
                {
                    return;
                }
                // Never lowers the limit. For example, a boat limit of 6 with a setting of 20
                // gives 20, while a setting of 4 keeps 6.
                float want = Mathf.Max(__instance.m_maxDistanceBoat, (float)mult);
                __state.x = __instance.m_maxDistanceBoat;
                __instance.m_maxDistanceBoat = want;
                if (standing)
                {
                    // standing on deck also uses the land distance, so raise it as well
                    __state.y = __instance.m_maxDistance;
                    __instance.m_maxDistance = Mathf.Max(__instance.m_maxDistance, want);
                }
            }
            catch
            {
            }
        }

        private static void Postfix(GameCamera __instance, Vector2 __state)
        {
            if (__instance == null)
            {
                return;
            }
            // Restoring after every update keeps the game's own limits in place between frames, so
            // turning the option off or leaving the ship takes effect on the next update.
            if (__state.x >= 0f)
            {
                __instance.m_maxDistanceBoat = __state.x;
            }
            if (__state.y >= 0f)
            {
                __instance.m_maxDistance = __state.y;
            }
        }
    }
}
