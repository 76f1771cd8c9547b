/*
 * Two Harmony patches act on player-placed pieces. One patches Player.Interact: for the local
 * player, while the configured panel key is held, it looks for a ward first and then for a station
 * or device on the target. When it finds one, it opens the matching panel and returns false, which
 * skips the game's own interaction. The other appends the lines from PieceConfig.HoverLines to the
 * hover text of several device types, but only for devices with tracked state, enabled in config
 * and placed by a player.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// While the panel key is held, interacting with a ward or a configurable piece opens its panel instead of using it.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class PiecePanelInteractPatch
    {
        private static bool Prefix(Player __instance, GameObject go, bool hold)
        {
            try
            {
                if (go == null || __instance != Player.m_localPlayer) return true;
                KeyCode k = Cfg.PiecePanelKey != null ? Cfg.PiecePanelKey.Value : KeyCode.None;
                // A key of KeyCode.None means the feature is off, and a key that is not held lets
                // the normal interaction run.
                if (k == KeyCode.None || !GameAccess.KeyHeld(k)) return true;

                if (WardSystem.Active)
                {
                    WardState ws = WardSystem.Of(go.GetComponentInParent<PrivateArea>());
                    if (ws != null)
                    {
                        // The panel opens only on a press, not on a hold. A held interaction still
                        // returns false, so the ward is not used while the key is down.
                        if (!hold) WardPanel.Open(ws);
                        return false;
                    }
                }

                StationState ss;
                DeviceState ds;
                if (!PiecePanel.Find(go, out ss, out ds)) return true;
                if (!hold) PiecePanel.Open(ss, ds);
                return false;
            }
            catch (Exception ex)
            {
                Plugin.Warn("Piece panel could not open: " + ex.Message);
                // On any error the original interaction runs, so a failing panel never blocks
                // using the piece.
                return true;
            }
        }
    }

    /// <summary>
    /// Extends the built-in hover text of player-placed devices with the piece's own state lines.
    /// </summary>
    [HarmonyPatch]
    internal static class DeviceHoverPatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            string[] types = { "Fireplace", "CookingStation", "Fermenter", "Beehive", "SapCollector", "ShieldGenerator", "Turret" };
            foreach (string t in types)
            {
                System.Reflection.MethodInfo m = AccessTools.Method(AccessTools.TypeByName(t), "GetHoverText");
                // Type names that don't resolve, or whose GetHoverText doesn't return a string,
                // are skipped. The postfix binds only to methods whose result it can extend.
                if (m != null && m.ReturnType == typeof(string)) yield return m;
            }
        }

        private static void Postfix(Component __instance, ref string __result)
        {
            try
            {
                DeviceState ds = DeviceSystem.Get(__instance);
                if (ds == null || !ds.Def.Enabled.Value || ds.Piece == null || !ds.Piece.IsPlacedByPlayer()) return;
                // An empty result means no hover is shown, and appending lines would make one
                // appear.
                if (string.IsNullOrEmpty(__result)) return;
                __result = __result + PieceConfig.HoverLines(ds.NView);
            }
            catch { }
        }
    }
}
