/*
 * Harmony postfixes pass each new ZNetScene to UStonePrefab after Awake and narrow piece removal
 * by the local player. A piece carrying UStoneMono stays removable only by its creator or when
 * ConfigSync.LocalCanEdit holds; otherwise removal is denied with a message.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class UStoneSceneAwakePatch
    {
        [HarmonyPostfix]
        static void Postfix(ZNetScene __instance)
        {
            UStonePrefab.OnSceneAwake(__instance);
        }
    }
    
    [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
    static class UStoneRemovePatch
    {
        [HarmonyPostfix]
        static void Postfix(Player __instance, Piece piece, ref bool __result)
        {
            // Any exception is swallowed, leaving the vanilla result in place.
            try
            {
                // Only tightens an already-allowed removal and ignores checks for non-local
                // players.
                if (!__result || piece == null || __instance != Player.m_localPlayer) return;
                
                // Nur unsere U-Stones
                if (piece.GetComponent<UStoneMono>() == null) return;
                
                // Eigener Stone → erlaubt
                if (piece.GetCreator() == __instance.GetPlayerID()) return;
                
                // LocalCanEdit → erlaubt
                if (ConfigSync.LocalCanEdit) return;
                
                __result = false;
                UStone.Message("us_msg_remove_denied");
            }
            catch { /* niemals das Removen killen */ }
        }
    }

}
