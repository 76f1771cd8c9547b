/*
 * Hands ward (PrivateArea) behaviour to WardSystem and enforces its protection and sanctuary rules
 * through Harmony patches. While WardSystem.Active is set, the ward patches look up a WardState
 * for the ward; when there is none, the game's own method runs unchanged. Interaction, pickup and
 * piece-damage hooks ask LocalMayTake about the target position and cancel the call with a false
 * result when it refuses. The sanctuary patches filter AI targeting, damage, spawning and PvP
 * switching by position. WardSystem.ForceAccess is a shared flag that is raised only while
 * Player.RemovePiece runs.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Component = UnityEngine.Component;
using Object = UnityEngine.Object;

namespace UltimateQOL
{
    [HarmonyPatch(typeof(PrivateArea), "Awake")]
    internal static class WardAwakePatch
    {
        /// <summary>
        /// Registers every ward as it wakes. A failure is logged as a warning instead of being
        /// rethrown, so one bad ward does not break the game's Awake.
        /// </summary>
        private static void Postfix(PrivateArea __instance)
        {
            try
            {
                WardSystem.Register(__instance);
            }
            catch (Exception e)
            {
                Plugin.Warn("Ward setup failed: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "IsInside")]
    internal static class WardIsInsidePatch
    {
        /// <summary>
        /// Returning false skips the game's own radius test, so state.Contains alone decides the
        /// result for registered wards. Unregistered wards, or an inactive system, fall back to the
        /// original.
        /// </summary>
        private static bool Prefix(PrivateArea __instance, Vector3 point, float radius, ref bool __result)
        {
            if (!WardSystem.Active) return true;
            WardState state = WardSystem.Of(__instance);
            if (state == null) return true;
            __result = state.Contains(point, radius);
            return false;
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "ShowAreaMarker")]
    internal static class WardMarkerPatch
    {
        /// <summary>
        /// The checks run in order. With visibility off, no marker is drawn at all. Refresh runs
        /// before the checks that read the state. An enabled ward with LineAlways draws nothing
        /// here. Shape 0 lets the game draw its own marker, and any other shape is drawn by
        /// ShowRect.
        /// </summary>
        private static bool Prefix(PrivateArea __instance)
        {
            if (!WardSystem.Active) return true;
            WardState state = WardSystem.Of(__instance);
            if (state == null) return true;
            if (!Cfg.WardVisible.Value) return false;
            state.Refresh();
            if (state.LineAlways && WardSystem.IsEnabled(state)) return false;
            if (state.Shape == 0) return true;
            state.ShowRect();
            return false;
        }
    }

    [HarmonyPatch]
    internal static class WardEffectsPatch
    {
        /// <summary>
        /// Each effect method is looked up by name, and only those that exist are yielded, so a
        /// missing method is skipped instead of failing the patch.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "FlashShield", "StartInRangeEffect", "StartConnectionEffects" })
            {
                var m = AccessTools.Method(typeof(PrivateArea), name);
                if (m != null) yield return m;
            }
        }

        /// <summary>
        /// Effects are suppressed only when all three hold: the system is active, visibility is
        /// off, and the ward is a player ward.
        /// </summary>
        private static bool Prefix(PrivateArea __instance)
        {
            return !WardSystem.Active || Cfg.WardVisible.Value || !WardSystem.IsPlayerWard(__instance);
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "Interact")]
    internal static class WardInteractPatch
    {
        /// <summary>
        /// Only a plain press by the local player can toggle. A hold, or any other humanoid, gets
        /// false and the original is still skipped. The toggle is sent through WardSystem.Send
        /// instead of changing state here, and __result becomes true only when it was sent.
        /// </summary>
        private static bool Prefix(PrivateArea __instance, Humanoid human, bool hold, ref bool __result)
        {
            if (!WardSystem.Active || !WardSystem.IsPlayerWard(__instance)) return true;
            WardState state = WardSystem.Of(__instance);
            if (state == null) return true;
            __result = false;
            if (hold || !ReferenceEquals(human, Player.m_localPlayer)) return false;
            if (WardSystem.LocalCanToggle(state))
            {
                WardSystem.Send(state, WardSystem.OpToggle);
                __result = true;
            }
            else
            {
                GameAccess.Center(Translation.T("wd_no_toggle"));
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "GetHoverText")]
    internal static class WardHoverPatch
    {
        /// <summary>
        /// The hover text falls back to the game's text when the state or its net view is unusable.
        /// </summary>
        private static bool Prefix(PrivateArea __instance, ref string __result)
        {
            if (!WardSystem.Active || !WardSystem.IsPlayerWard(__instance)) return true;
            WardState state = WardSystem.Of(__instance);
            if (state == null || state.NView == null || !state.NView.IsValid()) return true;
            try
            {
                // Calling ShowAreaMarker here sends hovering through WardMarkerPatch, so the
                // marker follows the same visibility and shape rules. Any exception returns true
                // and lets the game build the text.
                __instance.ShowAreaMarker();
                __result = WardPanel.HoverText(state);
                return false;
            }
            catch
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "HaveLocalAccess")]
    internal static class WardAccessPatch
    {
        /// <summary>
        /// This postfix can only turn a denial into access and never revokes access the game
        /// granted. Access is granted by ForceAccess, or by the admin-bypass setting for an admin.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (__result || !WardSystem.Active) return;
            if (WardSystem.ForceAccess || (Cfg.WardAdminBypass.Value && WardSystem.LocalIsAdmin)) __result = true;
        }
    }

    [HarmonyPatch(typeof(Player), "RemovePiece")]
    internal static class WardAdminRemovePatch
    {
        /// <summary>
        /// ForceAccess is cleared first so a stale value cannot carry over. It is then raised only
        /// when an admin removes a hovered player ward; HoveringPiece is a delegate and may be
        /// null.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            WardSystem.ForceAccess = false;
            try
            {
                if (!WardSystem.Active || !WardSystem.LocalIsAdmin || WardSystem.HoveringPiece == null) return;
                Piece piece = WardSystem.HoveringPiece(__instance);
                if (piece != null && WardSystem.IsPlayerWard(piece.GetComponent<PrivateArea>())) WardSystem.ForceAccess = true;
            }
            catch { }
        }

        /// <summary>
        /// Clears the flag after a normal return, so access is widened only for this one call.
        /// </summary>
        private static void Postfix()
        {
            WardSystem.ForceAccess = false;
        }

        /// <summary>
        /// The Finalizer also clears the flag when RemovePiece throws, and passes the exception on
        /// unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            WardSystem.ForceAccess = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    internal static class WardPlacePatch
    {
        /// <summary>
        /// __state tells Postfix whether this placement was a checked player ward. MayPlace judges
        /// the ghost's position and rotation. If the check throws, a warning is logged and
        /// placement proceeds unchecked.
        /// </summary>
        private static bool Prefix(Player __instance, Piece piece, ref bool __result, out bool __state)
        {
            __state = false;
            try
            {
                if (!WardSystem.Active || piece == null || !WardSystem.IsPlayerWard(piece.GetComponent<PrivateArea>())) return true;
                GameObject ghost = WardSystem.PlacementGhost != null ? WardSystem.PlacementGhost(__instance) : null;
                if (ghost == null) return true;
                if (!WardSystem.MayPlace(__instance, ghost.transform.position, ghost.transform.rotation))
                {
                    __result = false;
                    return false;
                }
                __state = true;
            }
            catch (Exception e)
            {
                Plugin.Warn("Ward placement check failed: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// MyCount rises only when a checked ward was actually placed. A negative MyCount is left
        /// as it is.
        /// </summary>
        private static void Postfix(bool __result, bool __state)
        {
            if (__state && __result && WardSystem.MyCount >= 0) WardSystem.MyCount++;
        }
    }

    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    internal static class WardGhostPatch
    {
        /// <summary>
        /// Resizes the ghost's radius so the preview matches the allowed shape, and refreshes the
        /// limit data through Ask when a limit is set. Errors are ignored so ghost setup continues.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            try
            {
                if (!WardSystem.Active || WardSystem.PlacementGhost == null) return;
                GameObject ghost = WardSystem.PlacementGhost(__instance);
                PrivateArea area = ghost != null ? ghost.GetComponent<PrivateArea>() : null;
                if (area == null) return;
                float base_r = WardSystem.DefaultSize;
                // A non-zero first allowed shape scales the radius by 1.4142, about the square
                // root of 2. For example, a DefaultSize of 10 gives 14.142, the distance from the
                // centre to a corner of a square 20 wide.
                area.m_radius = WardSystem.FirstAllowed() == 0 ? base_r : base_r * 1.4142f;
                if (Cfg.WardLimit.Value > 0) WardSystem.Ask(false);
            }
            catch { }
        }
    }

    [HarmonyPatch]
    internal static class WardProtectPatch
    {
        /// <summary>
        /// Each pair names a type and a method. Unknown types or methods are skipped, and only
        /// methods returning bool are yielded, because the shared Prefix writes a bool __result.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            string[][] targets =
            {
                new[] { "CookingStation", "Interact" },
                new[] { "CookingStation", "UseItem" },
                new[] { "Fireplace", "Interact" },
                new[] { "Fireplace", "UseItem" },
                new[] { "Turret", "Interact" },
                new[] { "Turret", "UseItem" },
                new[] { "ShieldGenerator", "Interact" },
                new[] { "ShieldGenerator", "UseItem" },
                new[] { "ShieldGenerator", "OnAddFuel" },
                new[] { "Pickable", "Interact" },
                new[] { "Smelter", "OnAddOre" },
                new[] { "Smelter", "OnAddFuel" },
                new[] { "Smelter", "OnEmpty" },
            };
            foreach (string[] t in targets)
            {
                Type type = AccessTools.TypeByName(t[0]);
                var method = type != null ? AccessTools.Method(type, t[1]) : null;
                if (method != null && method.ReturnType == typeof(bool)) yield return method;
            }
        }

        /// <summary>
        /// One prefix serves every target. The component's position is checked, and the call is
        /// refused with a false result when LocalMayTake declines.
        /// </summary>
        private static bool Prefix(Component __instance, ref bool __result)
        {
            if (!WardSystem.Active || __instance == null || Player.m_localPlayer == null) return true;
            if (WardSystem.LocalMayTake(__instance.transform.position, true)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class WardContainerPatch
    {
        /// <summary>
        /// Containers that already check guard stones themselves, and tombstones, are left to the
        /// game.
        /// </summary>
        private static bool Prefix(Container __instance, ref bool __result)
        {
            if (!WardSystem.Active || __instance == null) return true;
            if (__instance.m_checkGuardStone) return true;
            if (__instance.GetComponent<TombStone>() != null) return true;
            if (WardSystem.LocalMayTake(__instance.transform.position, true)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "Pickup")]
    internal static class WardPickupPatch
    {
        /// <summary>
        /// Filters only item drops picked up by the local player. Other humanoids and other objects
        /// pass through.
        /// </summary>
        private static bool Prefix(Humanoid __instance, GameObject go, ref bool __result)
        {
            if (!WardSystem.Active || go == null || !ReferenceEquals(__instance, Player.m_localPlayer)) return true;
            if (go.GetComponent<ItemDrop>() == null) return true;
            if (WardSystem.LocalMayTake(go.transform.position, true)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class WardPieceDamagePatch
    {
        /// <summary>
        /// Only damage whose attacker is the local player is filtered. Returning false drops the
        /// hit on the piece.
        /// </summary>
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            if (!WardSystem.Active || hit == null || __instance == null) return true;
            Character attacker = hit.GetAttacker();
            if (attacker == null || !ReferenceEquals(attacker, Player.m_localPlayer)) return true;
            return WardSystem.LocalMayTake(__instance.transform.position, true);
        }
    }

    [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
    internal static class SanctuaryFindEnemyPatch
    {
        /// <summary>
        /// An enemy that WardSystem.Ignored rejects is cleared, so the AI finds no target.
        /// </summary>
        private static void Postfix(BaseAI __instance, ref Character __result)
        {
            if (__result != null && WardSystem.Ignored(__instance, __result)) __result = null;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "CanSeeTarget", new[] { typeof(Character) })]
    internal static class SanctuarySeePatch
    {
        // A target is only hidden from sight, never revealed; a false result stays false.
        private static void Postfix(BaseAI __instance, Character target, ref bool __result)
        {
            if (__result && WardSystem.Ignored(__instance, target)) __result = false;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "CanHearTarget", new[] { typeof(Character) })]
    internal static class SanctuaryHearPatch
    {
        // Hearing follows the same rule as sight.
        private static void Postfix(BaseAI __instance, Character target, ref bool __result)
        {
            if (__result && WardSystem.Ignored(__instance, target)) __result = false;
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class SanctuaryDamagePatch
    {
        /// <summary>
        /// Hidden players take no damage, before any sanctuary rule is applied. Bosses, boss
        /// attackers, and a player hitting a tamed creature with a tamed-only weapon are exempt. A
        /// player or tamed victim inside a sanctuary is shielded from all damage in a blocking
        /// area, and otherwise from player attackers. A player attacker standing in a blocking area
        /// harms nothing. A player attacker standing in a sanctuary cannot harm players or tamed
        /// creatures. Any exception lets the damage through.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            try
            {
                Player hiddenPlayer = __instance as Player;
                if (hiddenPlayer != null && AdminFreecam.IsHidden(hiddenPlayer)) return false;
                if (!WardSystem.HasSanctuaries || __instance.IsBoss()) return true;
                Character attacker = hit != null ? hit.GetAttacker() : null;
                if (attacker != null && attacker.IsBoss()) return true;
                if (attacker != null && attacker.IsPlayer() && !__instance.IsPlayer()
                    && __instance.IsTamed() && WorldQol.TamedOnlyWeapon(attacker)) return true;
                Vector3 point = __instance.transform.position;
                if (__instance.IsPlayer() || __instance.IsTamed())
                {
                    if (WardSystem.InSanctuary(point))
                    {
                        if (WardSystem.InBlocking(point)) return false;
                        if (attacker != null && attacker.IsPlayer()) return false;
                    }
                }
                if (attacker != null && attacker.IsPlayer())
                {
                    if (WardSystem.InBlocking(attacker.transform.position)) return false;
                    if ((__instance.IsPlayer() || __instance.IsTamed()) && WardSystem.InSanctuary(attacker.transform.position)) return false;
                }
            }
            catch { }
            return true;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class SanctuaryAttackPatch
    {
        /// <summary>
        /// This prefix judges the local player's outgoing hits by where that player stands. For
        /// example, standing in a sanctuary that is not blocking, hitting a wild creature goes
        /// through, while hitting a tamed creature or another player is refused.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            try
            {
                if (!WardSystem.HasSanctuaries || __instance == null || __instance.IsBoss() || hit == null) return true;
                Player local = Player.m_localPlayer;
                if (local == null || ReferenceEquals(__instance, local)) return true;
                if (!ReferenceEquals(hit.GetAttacker(), local)) return true;
                if (!__instance.IsPlayer() && __instance.IsTamed() && WorldQol.TamedOnlyWeapon(local)) return true;
                if (WardSystem.InBlocking(local.transform.position)) return false;
                return __instance.IsPlayer() || __instance.IsTamed()
                    ? !WardSystem.InSanctuary(local.transform.position) : true;
            }
            catch
            {
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
    internal static class SanctuarySpawnPatch
    {
        /// <summary>
        /// Spawn points inside a sanctuary are rejected even when the game judged them good.
        /// </summary>
        private static void Postfix(ref Vector3 spawnPoint, ref bool __result)
        {
            if (__result && WardSystem.HasSanctuaries && WardSystem.InSanctuary(spawnPoint)) __result = false;
        }
    }

    [HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
    internal static class SanctuaryCreatureSpawnerPatch
    {
        /// <summary>
        /// The spawner's whole update is skipped inside a sanctuary. Errors are reported once per
        /// key and let the update run.
        /// </summary>
        private static bool Prefix(CreatureSpawner __instance)
        {
            if (!WardSystem.HasSanctuaries) return true;
            try { return !WardSystem.InSanctuary(__instance.transform.position); }
            catch (Exception e) { ErrorGuards.Once("p:SanctSpawner", "Sanctuary spawner: " + e.Message); return true; }
        }
    }

    [HarmonyPatch(typeof(SpawnArea), "UpdateSpawn")]
    internal static class SanctuarySpawnAreaPatch
    {
        /// <summary>
        /// Spawn areas use the same rule, with their own error key.
        /// </summary>
        private static bool Prefix(SpawnArea __instance)
        {
            if (!WardSystem.HasSanctuaries) return true;
            try { return !WardSystem.InSanctuary(__instance.transform.position); }
            catch (Exception e) { ErrorGuards.Once("p:SanctArea", "Sanctuary spawn area: " + e.Message); return true; }
        }
    }

    [HarmonyPatch(typeof(Player), "CanSwitchPVP")]
    internal static class SanctuaryPvpPatch
    {
        /// <summary>
        /// The local player cannot switch PvP while standing in a sanctuary. Other players and
        /// denials made by the game are left as they are.
        /// </summary>
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (__result && WardSystem.HasSanctuaries && ReferenceEquals(__instance, Player.m_localPlayer)
                && WardSystem.InSanctuary(__instance.transform.position)) __result = false;
        }
    }
}
