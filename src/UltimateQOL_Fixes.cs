using System;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>Keeps portals out of the game's own login sweep while our revalidation is running.</summary>
    [HarmonyPatch(typeof(Game), nameof(Game.ConnectPortals))]
    internal static class PortalConnectPatch
    {
        /// <summary>
        /// Returning false skips the game's whole sweep while the portal list is active. With the
        /// list off, the original runs as before.
        /// </summary>
        static bool Prefix()
        {
            return !PortalSystem.Active;
        }
    }

    /// <summary>Subscribes to a portal's tag, so the list keeps up with renames made by anyone else in range.</summary>
    [HarmonyPatch(typeof(TeleportWorld), "RPC_SetTag")]
    internal static class PortalSetTagPatch
    {
        static void Postfix(TeleportWorld __instance)
        {
            if (!PortalSystem.Active || __instance == null) return;
            try
            {
                ZNetView nv = PortalSystem.TwNView != null ? PortalSystem.TwNView(__instance) : null;
                if (nv == null || !nv.IsValid() || !PortalSystem.IsPortalPrefab(nv.GetZDO().GetPrefab())) return;
                ZDO zdo = nv.GetZDO();

                // Our own connection is written first, so the list is sent with it and every observer inherits our decision.
                PortalInfo info;
                // Only the owner writes, and only when the stored connection differs from our
                // registered target, so an unchanged link causes no extra write.
                if (nv.IsOwner() && PortalSystem.HaveData && PortalSystem.Reg.TryGetValue(zdo.m_uid, out info) && zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != info.Target)
                    zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, info.Target);

                // The tag is read after any connection write above, so the rename request carries
                // the tag as it stands now.
                PortalSystem.RequestRename(nv.GetZDO().m_uid, nv.GetZDO().GetString(ZDOVars.s_tag, ""));
            }
            catch { /* never block a portal tag update on an optional list */ }
        }
    }

    /// <summary>Routes "Use" to our page only while the portal list is switched on; otherwise the original method runs untouched.</summary>
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact))]
    internal static class PortalInteractPatch
    {
        /// <summary>
        /// Every early "return true" hands the use to the original method. __result is set only on
        /// the paths that return false.
        /// </summary>
        static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            if (hold || !PortalSystem.Active) return true;
            try
            {
                // Only the local player's use is redirected; any other humanoid gets the game's
                // handling.
                if (human == null || !object.ReferenceEquals(human, Player.m_localPlayer)) return true;
                ZNetView nv = PortalSystem.TwNView != null ? PortalSystem.TwNView(__instance) : null;
                if (nv == null || !nv.IsValid()) return true;
                ZDO zdo = nv.GetZDO();
                if (zdo == null || !PortalSystem.IsPortalPrefab(zdo.GetPrefab())) return true;

                // Inside someone's private area nothing opens for us; the game's own handling runs instead.
                if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return true;

                KeyCode organize = Cfg.PortalOrganizeModifier.Value;
                // The organize modifier is checked before alt, so holding it opens the organize
                // page even on "other use".
                if (organize != KeyCode.None && GameAccess.KeyHeld(organize))
                {
                    __result = PortalUi.OpenOrganize(zdo);
                    return false;
                }
                if (alt) return true;                                    // "Other use" keeps the game's own behaviour
                __result = PortalUi.OpenFromPortal(zdo);
                return false;
            }
            catch { return true; }
        }
    }

    /// <summary>Adds our two lines when a portal builds its hover text (cheap cached reads only).</summary>
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText))]
    internal static class PortalHoverPatch
    {
        static void Postfix(TeleportWorld __instance, ref string __result)
        {
            if (!PortalSystem.Active) return;
            try { __result = PortalUi.HoverText(__instance, __result); }
            catch { /* hover text must never break on an optional feature */ }
        }
    }

    /// <summary>
    /// Adds portals to our list as their ZDO is created. Patches the game's creation method itself rather
    /// than the ZNetScene wrapper, which does not cover static prefabs or the background ZDO load.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.AddIfPortal))]
    internal static class PortalZdoAddedPatch
    {
        static void Postfix(ZDO zdo, int prefabHash)
        {
            // The settings check comes first, so portal creation pays almost nothing when the
            // feature is off.
            if (!Cfg.PortalsEnabled.Value) return;
            try { PortalSystem.OnPortalZdo(zdo, prefabHash); }
            catch { /* never let an optional scan interrupt portal creation */ }
        }
    }

    /// <summary>Tells the portal list once the local player has spawned.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    internal static class PortalSpawnPatch
    {
        static void Postfix(Player __instance)
        {
            if (!Cfg.PortalsEnabled.Value) return;
            try
            {
                if (ReferenceEquals(__instance, Player.m_localPlayer)) PortalSystem.OnLocalSpawn();
            }
            catch { /* a portal safety net must never break spawning */ }
        }
    }

    /// <summary>Resets session data and registers our RPCs when the network object starts.</summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class PortalNetAwakePatch
    {
        static void Postfix()
        {
            // Reset runs before registration, so a new session never starts with the previous
            // session's data.
            try { PortalSystem.ResetSession(); PortalSystem.EnsureRegistered(); }
            catch (Exception ex) { Plugin.Warn("Portal RPC registration failed: " + ex.Message); }
        }
    }

    /// <summary>Forgets session data before the network object goes away.</summary>
    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class PortalNetDestroyPatch
    {
        static void Prefix()
        {
            try { PortalSystem.ResetSession(); }
            catch { /* cleanup cannot interrupt the game's own shutdown */ }
        }
    }

    // ---------------------------------------------------------------------
    // World map pins
    // ---------------------------------------------------------------------

    /// <summary>A left click on one of our portal pins opens the portal page instead of the game's handling.</summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.OnMapLeftClick))]
    internal static class PortalMapClickPatch
    {
        static bool Prefix(Minimap __instance)
        {
            // With pins switched off or none placed there is nothing to pick, and the click goes
            // to the game unchanged.
            if (!Cfg.PortalsEnabled.Value || !Cfg.PortalMapPins.Value || !PortalPins.HasPins) return true;
            try
            {
                ZDOID id;
                if (!PortalPins.TryPickAtCursor(__instance, out id)) return true;
                PortalUi.OpenFromMap(id);
                return false;
            }
            catch { return true; }
        }
    }

    /// <summary>Lets the portal pins decide whether one of them may be removed.</summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePin), new[] { typeof(Minimap.PinData) })]
    internal static class PortalPinRemovePatch
    {
        static bool Prefix(Minimap.PinData pin)
        {
            // Without pins nothing on the map is ours, so every removal proceeds unchanged.
            if (!PortalPins.HasPins) return true;
            try { return PortalPins.AllowRemove(pin); }
            catch { return true; }
        }
    }

    /// <summary>Tells the portal pins when the map data has been reloaded.</summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.SetMapData))]
    internal static class PortalMapDataPatch
    {
        static void Postfix()
        {
            if (!Cfg.PortalsEnabled.Value) return;
            try { PortalPins.OnMapDataReset(); }
            catch { /* optional feature must not break map data loading */ }
        }
    }

    // ---------------------------------------------------------------------
    // Typing guard
    // ---------------------------------------------------------------------

    /// <summary>While one of our text fields has focus, button presses do not reach the game.</summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown), new[] { typeof(string) })]
    internal static class PortalTypingButtonPatch
    {
        // Setting __result to false and skipping the original makes the game see no press at all.
        static bool Prefix(ref bool __result)
        {
            if (!TypingGuard.Any) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>Key presses honour the same guard.</summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKeyDown), new[] { typeof(KeyCode), typeof(bool) })]
    internal static class PortalTypingKeyPatch
    {
        static bool Prefix(ref bool __result)
        {
            if (!TypingGuard.Any) return true;
            __result = false;
            return false;
        }
    }
    /// <summary>Shared by all held-input guards so adding an edit box later needs one place changed.</summary>
    internal static class TypingGuard
    {
        /// <summary>
        /// True while any of the four edit boxes has focus. Each pressed and held input patch asks
        /// only this property.
        /// </summary>
        internal static bool Any { get { return PortalUi.Typing || SignEditor.Typing || RecipeSearch.Typing || ConfigPanel.Typing; } }
    }
    /// <summary>
    /// Held buttons need the guard too, or a bound letter key would keep acting while it is held
    /// during typing.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton), new[] { typeof(string) })]
    internal static class TypingHeldButtonPatch
    {
        static bool Prefix(ref bool __result)
        {
            if (!TypingGuard.Any) return true; __result = false; return false;
        }
    }
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetKey), new[] { typeof(KeyCode), typeof(bool) })]
    internal static class TypingHeldKeyPatch
    {
        static bool Prefix(ref bool __result)
        {
            if (!TypingGuard.Any) return true; __result = false; return false;
        }
    }
}
