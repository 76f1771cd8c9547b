using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Where the panel is opened
    //
    // The player's own interaction is patched, so the panel key held together
    // with the use key can be seen and the rest of the use vetoed.
    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class PiecePanelInteractPatch
    {
        /// <summary>
        /// Returning false skips the game's own Interact.
        /// </summary>
        private static bool Prefix(Player __instance, GameObject go, bool hold)
        {
            try
            {
                // Only the local player's own use is intercepted; every other interaction runs
                // unchanged.
                if (go == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return true;
                KeyCode k = Cfg.PiecePanelKey != null ? Cfg.PiecePanelKey.Value : KeyCode.None;
                if (k == KeyCode.None || !GameAccess.KeyHeld(k)) return true;

                // the protection panel first
                if (WardSystem.Active)
                {
                    // A ward takes precedence, so a piece inside a ward's object never opens the
                    // piece panel.
                    WardState ward = WardSystem.Of(go.GetComponentInParent<PrivateArea>());
                    if (ward != null)
                    {
                        // A held use is vetoed as well, but does not reopen the panel every frame.
                        if (!hold) WardPanel.Open(ward);
                        return false;
                    }
                }

                StationState station;
                DeviceState dev;
                // Not something this mod acts on
                if (!PiecePanel.Find(go, out station, out dev)) return true;
                // A hold opens nothing, but is still kept from the game
                if (!hold) PiecePanel.Open(station, dev);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Warn("Piece panel could not open: " + e.Message);
                // On failure the game's own interaction goes ahead.
                return true;
            }
        }
    }
}
