using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Forces every player's position to be public on the map. The server marks each peer
    // public before it builds the player list, and a client never asks to be private.
    [HarmonyPatch(typeof(ZNet), "UpdatePlayerList")]
    internal static class PublicMapServer
    {
        private static void Prefix(ZNet __instance)
        {
            try
            {
                // Runs before every player-list build, so the list always goes out with every peer
                // marked public.
                if (!PublicMap.Forced || __instance == null || !__instance.IsServer()) return;
                System.Collections.Generic.List<ZNetPeer> peers = __instance.GetPeers();
                for (int i = 0; i < peers.Count; i++)
                    if (peers[i] != null) peers[i].m_publicRefPos = true;
                // The server's own position is made public too. This call also passes through
                // PublicMapClient.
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
            // While forced, any request for a private position becomes public, whoever makes it.
            if (PublicMap.Forced) pub = true;
        }
    }

    internal static class PublicMap
    {
        // Whether the map's public position toggle is currently held on and greyed out by us,
        // so it can be handed back once the setting is switched off.
        internal static bool Locked;

        internal static bool Forced
        {
            get { return Cfg.ForcePublicMap != null && Cfg.ForcePublicMap.Value; }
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
                // Does nothing while neither forcing nor holding, so the toggle is never touched
                // if the setting was never on.
                if (!PublicMap.Forced && !PublicMap.Locked) return;
                // Once it is held, checking every sixteenth frame is plenty to catch the game
                // turning it back. Releasing it happens on the very next frame.
                if (PublicMap.Forced && PublicMap.Locked && (Time.frameCount & 15) != 0) return;
                object toggle = Field.GetValue(__instance);
                if (toggle == null) return;

                // Found once from the toggle's runtime type. If either property is missing,
                // nothing changes and Locked keeps its value, so the lookup is retried next frame.
                if (_isOn == null || _interactable == null)
                {
                    System.Type t = toggle.GetType();
                    _isOn = t.GetProperty("isOn");
                    _interactable = t.GetProperty("interactable");
                    if (_isOn == null || _interactable == null) return;
                }

                if (PublicMap.Forced)
                {
                    if (!(bool)_isOn.GetValue(toggle, null)) _isOn.SetValue(toggle, true, null);
                    if ((bool)_interactable.GetValue(toggle, null)) _interactable.SetValue(toggle, false, null);
                    PublicMap.Locked = true;
                }
                else
                {
                    // Releasing makes the toggle usable again but leaves isOn where it was, so the
                    // player decides from there.
                    _interactable.SetValue(toggle, true, null);
                    PublicMap.Locked = false;
                }
            }
            catch { }
        }
    }

    // These govern what appears on the map itself rather than where you are on it, so they
    // apply to your own overlay and cost the server nothing.
    [HarmonyPatch(typeof(Minimap), "SetMapMode")]
    internal static class MapRulesSet
    {
        /// <summary>
        /// A request for the large map becomes None while the map is disabled, unless
        /// CartographyMap allows it.
        /// </summary>
        private static void Prefix(ref Minimap.MapMode mode)
        {
            // Refused outright, so nothing can ask for it by any route, not just the key.
            if (mode == Minimap.MapMode.Large && Cfg.DisableMap != null && Cfg.DisableMap.Value
                && !CartographyMap.Allowed) mode = Minimap.MapMode.None;
        }
    }

    [HarmonyPatch(typeof(Minimap), "Update")]
    internal static class MapRulesUpdate
    {
        private static void Postfix(Minimap __instance)
        {
            if (__instance == null) return;
            try
            {
                // Before the guard sends it back, so it cannot be undone by the guard.
                if (CartographyMap.Reading) CartographyMap.Update(__instance);

                // The game keeps sending us back onto the big map, so undoing it here beats
                // trying to stop it getting there.
                if (Cfg.DisableMap != null && Cfg.DisableMap.Value
                    && __instance.m_mode == Minimap.MapMode.Large && !CartographyMap.Allowed)
                {
                    // Returning here leaves the small-map handling for a later frame.
                    __instance.SetMapMode(Minimap.MapMode.None);
                    return;
                }
                // The small map's root is shown or hidden only in Small mode, and is set only when
                // it differs from the wanted state.
                if (__instance.m_mode == Minimap.MapMode.Small && __instance.m_smallRoot != null)
                {
                    bool visible = Cfg.DisableMinimap == null || !Cfg.DisableMinimap.Value;
                    if (__instance.m_smallRoot.activeSelf != visible) __instance.m_smallRoot.SetActive(visible);
                }
            }
            catch (Exception ex) { ErrorGuards.Once("p:MapRules", "Map rules: " + ex.Message); }
        }
    }
}
