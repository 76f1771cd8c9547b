/*
 * Routes the game's portal behaviour into the mod's portal system while PortalSystem.Active is
 * set. The game's ConnectPortals is skipped, tag changes restore the saved pairing and pass on the
 * new name, Interact opens the mod's panels, and the hover text is rewritten. Other patches pass
 * newly added portal ZDOs and the local player's spawn to PortalSystem. They also reset its
 * session state on ZNet.Awake, before registering, and again on ZNet.OnDestroy. Each patch catches
 * its own errors, and in the Interact patch an error hands control back to the game.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(Game), "ConnectPortals")]
    internal static class PortalConnectPatch
    {
        /// <summary>
        /// While active, the game's own portal linking is skipped and pairings come only from
        /// PortalSystem.
        /// </summary>
        static bool Prefix()
        {
            return !PortalSystem.Active;
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "RPC_SetTag")]
    internal static class PortalSetTagPatch
    {
        static void Postfix(TeleportWorld __instance)
        {
            if (!PortalSystem.Active || __instance == null) return;
            try
            {
                // TwNView is an optional delegate that yields the pad's ZNetView; without it the
                // patch does nothing.
                var nv = PortalSystem.TwNView != null ? PortalSystem.TwNView(__instance) : null;
                if (nv == null || !nv.IsValid() || !PortalSystem.IsPortalPrefab(nv.GetZDO().GetPrefab())) return;
                var zdo = nv.GetZDO();
                // Restore the learned pairing if a game refresh dropped it.
                // Only the pad's owner writes, and only on a genuine change.
                PortalInfo saved;
                // Only the pad's owner writes, and only when the live connection differs from the
                // saved Target, so matching ZDOs get no extra writes.
                if (nv.IsOwner() && PortalSystem.HaveData && PortalSystem.Reg.TryGetValue(zdo.m_uid, out saved)
                    && zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != saved.Target)
                    zdo.SetConnection(ZDOExtraData.ConnectionType.Portal, saved.Target);
                // The new tag, or "" when none is set, is passed on whether or not the pairing was
                // restored.
                PortalSystem.RequestRename(nv.GetZDO().m_uid, nv.GetZDO().GetString(ZDOVars.s_tag, ""));
            }
            catch { }
        }
    }

    // Interact opens our panel and the organize modifier opens the organizer;
    // alt-interact stays with the vanilla pad, so the game teleport, private-area
    // check and consumable use are unchanged when someone wants them.
    [HarmonyPatch(typeof(TeleportWorld), "Interact")]
    internal static class PortalInteractPatch
    {
        /// <summary>
        /// Order: hold or inactive goes to the game. A non-local player, an invalid view, a
        /// non-portal prefab, or no private-area access also goes to the game. Holding the modifier
        /// opens the organizer, even with alt. Alt alone goes to the game, and anything else opens
        /// the panel. Returning false with __result set skips the game's Interact.
        /// </summary>
        static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            if (hold || !PortalSystem.Active) return true;
            try
            {
                if (human == null || human != Player.m_localPlayer) return true;
                var nv = PortalSystem.TwNView != null ? PortalSystem.TwNView(__instance) : null;
                if (nv == null || !nv.IsValid()) return true;
                var zdo = nv.GetZDO();
                if (zdo == null || !PortalSystem.IsPortalPrefab(zdo.GetPrefab())) return true;
                // Denied access falls through to the game's own Interact instead of opening a
                // panel.
                if (!PrivateArea.CheckAccess(__instance.transform.position, 0, false, false)) return true;
                var mod = Cfg.PortalOrganizeModifier.Value;
                // KeyCode.None turns the organizer shortcut off.
                if (mod != KeyCode.None && GameAccess.KeyHeld(mod)) { __result = PortalUi.OpenOrganize(zdo); return false; }
                if (alt) return true;
                __result = PortalUi.OpenFromPortal(zdo);
                return false;
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(TeleportWorld), "GetHoverText")]
    internal static class PortalHoverPatch
    {
        static void Postfix(TeleportWorld __instance, ref string __result)
        {
            if (!PortalSystem.Active) return;
            // The game's text is passed in so PortalUi can extend or replace it; on error the
            // game's text stays.
            try { __result = PortalUi.HoverText(__instance, __result); }
            catch { }
        }
    }

    [HarmonyPatch(typeof(ZDOMan), "AddIfPortal")]
    internal static class PortalZdoAddedPatch
    {
        static void Postfix(ZDO zdo, int prefabHash)
        {
            if (!Cfg.PortalsEnabled.Value) return;
            try { PortalSystem.OnPortalZdo(zdo, prefabHash); } catch { }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    internal static class PortalSpawnPatch
    {
        static void Postfix(Player __instance)
        {
            if (!Cfg.PortalsEnabled.Value) return;
            // Casting to object compares references directly, bypassing Unity's overloaded ==
            // operator.
            try { if ((object)__instance == Player.m_localPlayer) PortalSystem.OnLocalSpawn(); } catch { }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class PortalNetAwakePatch
    {
        static void Postfix()
        {
            try
            {
                // Resetting first means registration starts from empty session state for each new
                // ZNet.
                PortalSystem.ResetSession();
                PortalSystem.EnsureRegistered();
            }
            catch (Exception e) { Plugin.Warn("Portal RPC registration failed: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class PortalNetDestroyPatch
    {
        /// <summary>
        /// A prefix, so the reset runs while ZNet is still alive.
        /// </summary>
        static void Prefix()
        {
            try
            {
                PortalSystem.ResetSession();
            }
            catch { }
        }
    }
}
