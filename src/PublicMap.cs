using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // ==================================================================
    //  Public player map location
    // ==================================================================
    //  The server marks every peer's position as public, the client's own
    //  setting is forced on, and the toggle next to the map is held on and
    //  locked so it cannot be switched off.
    internal static class PublicMap
    {
        internal static bool Forced
        {
            get
            {
                return Cfg.ForcePublicMap != null && Cfg.ForcePublicMap.Value;
            }
        }

        // The toggle was locked while forced and still has to be released.
        internal static bool Locked;
    }

    // ------------------------------------------------------------------
    //  ALWAYS on, for everyone, whatever they asked for.
    // ------------------------------------------------------------------

    [HarmonyPatch(typeof(ZNet), "UpdatePlayerList")]
    internal static class PublicMapServer
    {
        private static void Prefix(ZNet __instance)
        {
            try
            {
                // This runs before each player-list update, so a peer that switched its flag off
                // is reset before the list is built.
                if (!PublicMap.Forced || __instance == null) return;
                if (!__instance.IsServer()) return;
                var peers = __instance.GetPeers();
                for (int i = 0; i < peers.Count; i++)
                    if (peers[i] != null) peers[i].m_publicRefPos = true;
                __instance.SetPublicReferencePosition(true);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(ZNet), "SetPublicReferencePosition")]
    internal static class PublicMapClient
    {
        private static void Prefix(ref bool pub)
        {
            // Changing the argument covers every caller, including the player's own toggle.
            if (PublicMap.Forced) pub = true;
        }
    }

    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class PublicMapToggle
    {
        private static readonly FieldInfo Field = AccessTools.Field(typeof(Minimap), "m_publicPosition");
        private static PropertyInfo _isOn;
        private static PropertyInfo _interactable;

        private static void Postfix(Minimap __instance)
        {
            try
            {
                if (__instance == null || Field == null) return;
                // Nothing to do unless forced, or still locked from being forced.
                if (!PublicMap.Forced && !PublicMap.Locked) return;
                var toggle = Field.GetValue(__instance);
                if (toggle == null) return;
                // The properties are resolved once, by reflection on the toggle's runtime type.
                if (_isOn == null || _interactable == null)
                {
                    // Looked up once; a toggle without these properties is
                    // left alone.
                    var tType = toggle.GetType();
                    _isOn = tType.GetProperty("isOn");
                    _interactable = tType.GetProperty("interactable");
                    if (_isOn == null || _interactable == null) return;
                }
                if (PublicMap.Forced)
                {
                    if (!(bool)_isOn.GetValue(toggle, null)) _isOn.SetValue(toggle, true, null);
                    if ((bool)_interactable.GetValue(toggle, null)) _interactable.SetValue(toggle, false, null);
                    // Locked remembers the lock so the toggle can be made usable again once
                    // forcing is turned off.
                    PublicMap.Locked = true;
                }
                else
                {
                    // This unlocks the toggle once and clears Locked, so afterwards the patch does
                    // nothing on each frame.
                    _interactable.SetValue(toggle, true, null);
                    PublicMap.Locked = false;
                }
            }
            catch { }
        }
    }

    // ==================================================================
    //  Map and minimap on or off for everyone
    // ==================================================================
    //  With the map refused, opening the large map is turned into closing
    //  it; with the minimap refused, its small root is hidden.
    [HarmonyPatch(typeof(Minimap), "SetMapMode")]
    internal static class MapRulesSet
    {
        private static void Prefix(ref Minimap.MapMode mode)
        {
            if (mode == Minimap.MapMode.Large && Cfg.DisableMap != null && Cfg.DisableMap.Value)
                mode = Minimap.MapMode.None;
        }
    }

    // Enforced EVERY frame, whatever opened the map.
    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class MapRulesUpdate
    {
        private static void Postfix(Minimap __instance)
        {
            if (__instance == null) return;
            bool map = Cfg.DisableMap != null && Cfg.DisableMap.Value;
            // Full map refused: close it.
            if (map && __instance.m_mode == Minimap.MapMode.Large)
            {
                // This also catches openings that did not go through the SetMapMode prefix.
                __instance.SetMapMode(Minimap.MapMode.None);
                return;
            }
            if (__instance.m_mode != Minimap.MapMode.Small || __instance.m_smallRoot == null) return;
            bool show = Cfg.DisableMinimap == null || !Cfg.DisableMinimap.Value;
            // The root is only touched when its state is wrong, to avoid calling SetActive every
            // frame.
            if (__instance.m_smallRoot.activeSelf != show) __instance.m_smallRoot.SetActive(show);
        }
    }
}
