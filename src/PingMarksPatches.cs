using System;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Hooks for pings: the map's middle click, filtering ping messages by sender, the map's pins
    // and the chat's world texts. The work itself is done in PingMarks.
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapMiddleClick))]
    internal static class PingClickPatch
    {
        private static bool Prefix(Minimap __instance)
        {
            try
            {
                return PingMarks.OnMiddleClick(__instance);
            }
            catch (Exception exc)
            {
                Plugin.Warn("Ping click: " + exc.Message);
                // A prefix returning true lets the game's own middle click run, so a failure here
                // leaves the normal ping intact.
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Chat), nameof(Chat.OnNewChatMessage))]
    internal static class PingSpamPatch
    {
        private static bool Prefix(long senderID, Talker.Type type)
        {
            // Returning false skips the game's handling of the message. Only ping messages are
            // checked. All others always pass.
            return type != Talker.Type.Ping || PingMarks.AllowPing(senderID);
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
    internal static class PingMapPinsPatch
    {
        private static void Postfix(Minimap __instance)
        {
            try { PingMarks.MapPins(__instance); }
            catch (Exception exc) { Plugin.Warn("Long ping pin: " + exc.Message); }
        }
    }

    [HarmonyPatch(typeof(Chat), nameof(Chat.UpdateWorldTexts))]
    internal static class PingDistancePatch
    {
        // After the game has placed its world texts, the ping distance texts and the long ping
        // markers are updated.
        private static void Postfix(Chat __instance)
        {
            try { PingMarks.WorldTexts(__instance); }
            catch (Exception exc) { Plugin.Warn("Ping distance: " + exc.Message); }
            // This has its own try, so a failure in the distance texts does not stop the markers
            // from being placed.
            try { PingMarks.PlaceMarks(__instance); }
            catch (Exception exc) { Plugin.Warn("Long ping text: " + exc.Message); }
        }
    }
}
