/*
 * Harmony patches that hand ward coverage, markers, interaction, access, placement and guest rules
 * on the game's ward component to WardSystem, and add sanctuary rules for AI, damage, spawning and
 * PvP. Most patches do nothing unless WardSystem.Active or HasSanctuaries is true. A prefix that
 * returns false skips the original method, and it sets __result where the method returns a value.
 * Two pieces of state cross patches: ForceAccess is set by the RemovePiece prefix, read by the
 * HaveLocalAccess postfix and cleared again afterwards, and MyCount goes up after a placement that
 * passed the limit check.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

// ward placement, visuals and interaction
[HarmonyPatch(typeof(PrivateArea), "Awake")]
internal static class WardAwakePatch
{
    /// <summary>
    /// This runs after vanilla Awake so each ward gets registered. An exception is only logged as a
    /// warning, so it never leaves Awake.
    /// </summary>
    private static void Postfix(PrivateArea __instance)
    {
        try { WardSystem.Register(__instance); }
        catch (System.Exception ex) { Plugin.Warn("Ward setup failed: " + ex.Message); }
    }
}

// ward coverage
[HarmonyPatch(typeof(PrivateArea), "IsInside")]
internal static class WardIsInsidePatch
{
    /// <summary>
    /// For a registered ward, state.Contains answers the coverage test in place of the vanilla
    /// check. When the system is inactive or the ward has no state, vanilla runs.
    /// </summary>
    private static bool Prefix(PrivateArea __instance, Vector3 point, float radius, ref bool __result)
    {
        if (!WardSystem.Active) return true;
        var state = WardSystem.Of(__instance);
        if (state == null) return true;
        __result = state.Contains(point, radius);
        return false;
    }
}

// enabled wards are always lit
[HarmonyPatch(typeof(PrivateArea), "ShowAreaMarker")]
internal static class WardMarkerPatch
{
    private static bool Prefix(PrivateArea __instance)
    {
        if (!WardSystem.Active) return true;
        var state = WardSystem.Of(__instance);
        if (state == null) return true;
        // With visibility off, a registered ward shows no marker at all.
        if (!Cfg.WardVisible.Value) return false;
        state.Refresh();
        // Refresh comes first so that Shape and LineAlways are current. An enabled ward with an
        // always-lit line needs no vanilla marker.
        if (state.LineAlways && WardSystem.IsEnabled(state)) return false;
        // Shape 0 keeps the vanilla round marker, and any other shape draws the rectangle instead.
        if (state.Shape == 0) return true;
        state.ShowRect();
        return false;
    }
}

// vanilla shield effects on player wards follow the visibility setting
[HarmonyPatch]
internal static class WardEffectsPatch
{
    /// <summary>
    /// AccessTools returns null for a method it cannot find, and such a method is skipped, so only
    /// existing methods are patched.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        foreach (var name in new[] { "FlashShield", "StartInRangeEffect", "StartConnectionEffects" })
        {
            var m = AccessTools.Method(typeof(PrivateArea), name);
            if (m != null) yield return m;
        }
    }

    private static bool Prefix(PrivateArea __instance)
    {
        // The effect is skipped only when the system is active, visibility is off and the ward is
        // a player ward.
        return !WardSystem.Active || Cfg.WardVisible.Value || !WardSystem.IsPlayerWard(__instance);
    }
}

// player wards use the toggle instead of opening the vanilla menu
[HarmonyPatch(typeof(PrivateArea), "Interact")]
internal static class WardInteractPatch
{
    private static bool Prefix(PrivateArea __instance, Humanoid human, bool hold, ref bool __result)
    {
        if (!WardSystem.Active || !WardSystem.IsPlayerWard(__instance)) return true;
        var state = WardSystem.Of(__instance);
        if (state == null) return true;

        // The default is false, so every path that skips the original reports that no interaction
        // happened.
        __result = false;
        // A held key or a caller other than the local player does nothing, and the vanilla menu
        // still stays closed.
        if (hold || human != Player.m_localPlayer) return false;

        // __result is true only when the toggle request was sent. Otherwise a centre message
        // explains the refusal.
        if (WardSystem.LocalCanToggle(state))
        {
            WardSystem.Send(state, 1);
            __result = true;
        }
        else GameAccess.Center(Translation.T("wd_no_toggle"));
        return false;
    }
}

// full hover text
[HarmonyPatch(typeof(PrivateArea), "GetHoverText")]
internal static class WardHoverPatch
{
    private static bool Prefix(PrivateArea __instance, ref string __result)
    {
        if (!WardSystem.Active || !WardSystem.IsPlayerWard(__instance)) return true;
        var state = WardSystem.Of(__instance);
        if (state == null || state.NView == null || !state.NView.IsValid()) return true;
        try
        {
            // The marker is shown while hovering, and it goes through WardMarkerPatch. If the
            // marker or the panel text throws, the vanilla hover text is used.
            __instance.ShowAreaMarker();
            __result = WardPanel.HoverText(state);
            return false;
        }
        catch { return true; }
    }
}

// admins can maintain shields they do not own
[HarmonyPatch(typeof(PrivateArea), "HaveLocalAccess")]
internal static class WardAccessPatch
{
    private static void Postfix(ref bool __result)
    {
        // This can only widen access. A true vanilla result stays true, and false becomes true
        // during a forced admin removal or when admin bypass is on and the local player is an
        // admin.
        if (__result || !WardSystem.Active) return;
        if (WardSystem.ForceAccess || (Cfg.WardAdminBypass.Value && WardSystem.LocalIsAdmin))
            __result = true;
    }
}

// admins may remove player wards they do not own
[HarmonyPatch(typeof(Player), "RemovePiece")]
internal static class WardAdminRemovePatch
{
    private static void Prefix(Player __instance)
    {
        // The flag is reset first, so a value left over from an earlier call cannot grant access
        // for a piece that is not a player ward.
        WardSystem.ForceAccess = false;
        try
        {
            // HoveringPiece is a delegate that may be null. In that case nothing is forced.
            if (!WardSystem.Active || !WardSystem.LocalIsAdmin || WardSystem.HoveringPiece == null) return;
            var piece = WardSystem.HoveringPiece(__instance);
            if (piece != null && WardSystem.IsPlayerWard(piece.GetComponent<PrivateArea>()))
                WardSystem.ForceAccess = true;
        }
        catch { }
    }

    /// <summary>
    /// Clearing the flag after the original limits ForceAccess to a single RemovePiece call.
    /// </summary>
    private static void Postfix() => WardSystem.ForceAccess = false;
}

// server-side shield limit
[HarmonyPatch(typeof(Player), "TryPlacePiece")]
internal static class WardPlacePatch
{
    /// <summary>
    /// __state tells the postfix whether a player ward passed the limit check.
    /// </summary>
    private static bool Prefix(Player __instance, Piece piece, ref bool __result, out bool __state)
    {
        __state = false;
        try
        {
            if (!WardSystem.Active || piece == null
                || !WardSystem.IsPlayerWard(piece.GetComponent<PrivateArea>())) return true;

            // Without a ghost there is no position to check, so vanilla placement goes ahead.
            var ghost = WardSystem.PlacementGhost != null ? WardSystem.PlacementGhost(__instance) : null;
            if (ghost == null) return true;

            // A refusal from MayPlace, judged on the ghost's position and rotation, skips
            // placement and reports failure.
            if (!WardSystem.MayPlace(__instance, ghost.transform.position, ghost.transform.rotation))
            {
                __result = false;
                return false;
            }
            __state = true;
        }
        catch (System.Exception ex) { Plugin.Warn("Ward placement check failed: " + ex.Message); }
        // After an exception the check is treated as passed, but __state stays false, so the count
        // is not touched.
        return true;
    }

    private static void Postfix(bool __result, bool __state)
    {
        // The count grows only for a checked ward that was really placed. A negative MyCount is
        // left alone: -1 stays -1, while 2 becomes 3.
        if (__state && __result && WardSystem.MyCount >= 0) WardSystem.MyCount++;
    }
}

// expanded preview before the server gets the placement
[HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
internal static class WardGhostPatch
{
    private static void Postfix(Player __instance)
    {
        try
        {
            if (!WardSystem.Active || WardSystem.PlacementGhost == null) return;
            var ghost = WardSystem.PlacementGhost(__instance);
            var area = ghost != null ? ghost.GetComponent<PrivateArea>() : null;
            if (area == null) return;
            float baseRadius = WardSystem.DefaultSize;
            // When FirstAllowed returns 0 the preview keeps the default radius. Otherwise it is
            // scaled by 1.4142, so a default of 10 becomes 14.142.
            area.m_radius = WardSystem.FirstAllowed() == 0 ? baseRadius : baseRadius * 1.4142f;
            // With a limit configured, WardSystem.Ask(false) is called each time the ghost is set
            // up.
            if (Cfg.WardLimit.Value > 0) WardSystem.Ask(false);
        }
        catch { }
    }
}

// restrictive owner keeps interactive containers and machines closed for guests
[HarmonyPatch]
internal static class WardProtectPatch
{
    /// <summary>
    /// Each pair gives a type and a method, both looked up by name. A pair is skipped if either is
    /// missing or the return type isn't bool, because the prefix writes a bool __result.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        var wanted = new[]
        {
            new[] { "CookingStation", "Interact" }, new[] { "CookingStation", "UseItem" },
            new[] { "Fireplace", "Interact" }, new[] { "Fireplace", "UseItem" },
            new[] { "Turret", "Interact" }, new[] { "Turret", "UseItem" },
            new[] { "ShieldGenerator", "Interact" }, new[] { "ShieldGenerator", "UseItem" }, new[] { "ShieldGenerator", "OnAddFuel" },
            new[] { "Pickable", "Interact" },
            new[] { "Smelter", "OnAddOre" }, new[] { "Smelter", "OnAddFuel" }, new[] { "Smelter", "OnEmpty" }
        };
        foreach (var w in wanted)
        {
            var type = AccessTools.TypeByName(w[0]);
            var m = type != null ? AccessTools.Method(type, w[1]) : null;
            if (m != null && m.ReturnType == typeof(bool)) yield return m;
        }
    }

    private static bool Prefix(Component __instance, ref bool __result)
    {
        // LocalMayTake decides from the object's position. A refusal makes the interaction return
        // false without running.
        if (!WardSystem.Active || __instance == null || Player.m_localPlayer == null) return true;
        if (WardSystem.LocalMayTake(__instance.transform.position, true)) return true;
        __result = false;
        return false;
    }
}

// chests without their own ward check get the same guest boundary; graves stay open
[HarmonyPatch(typeof(Container), "Interact")]
internal static class WardContainerPatch
{
    private static bool Prefix(Container __instance, ref bool __result)
    {
        // Containers that set m_checkGuardStone already get the vanilla ward check, and containers
        // with a TombStone stay open.
        if (!WardSystem.Active || __instance == null || __instance.m_checkGuardStone
            || __instance.GetComponent<TombStone>() != null) return true;
        if (WardSystem.LocalMayTake(__instance.transform.position, true)) return true;
        __result = false;
        return false;
    }
}

// loose items are a protected resource too
[HarmonyPatch(typeof(Humanoid), "Pickup")]
internal static class WardPickupPatch
{
    private static bool Prefix(Humanoid __instance, GameObject go, ref bool __result)
    {
        // Only the local player's pickups of objects that carry an ItemDrop are checked.
        if (!WardSystem.Active || go == null || __instance != Player.m_localPlayer
            || go.GetComponent<ItemDrop>() == null) return true;
        if (WardSystem.LocalMayTake(go.transform.position, true)) return true;
        __result = false;
        return false;
    }
}

// prevent destroying other players' work inside their protection
[HarmonyPatch(typeof(WearNTear), "Damage")]
internal static class WardPieceDamagePatch
{
    private static bool Prefix(WearNTear __instance, HitData hit)
    {
        if (!WardSystem.Active || hit == null || __instance == null) return true;
        var attacker = hit.GetAttacker();
        // Only hits credited to the local player are filtered. The return value of LocalMayTake
        // decides whether the original damage runs.
        if (attacker == null || attacker != Player.m_localPlayer) return true;
        return WardSystem.LocalMayTake(__instance.transform.position, true);
    }
}

// ward protection keeps enemies away from the guarded yard
[HarmonyPatch(typeof(BaseAI), "FindEnemy")]
internal static class SanctuaryFindEnemyPatch
{
    private static void Postfix(BaseAI __instance, ref Character __result)
    {
        // If the found target is one WardSystem.Ignored reports, the AI gets no enemy for this
        // call.
        if (__result != null && WardSystem.Ignored(__instance, __result)) __result = null;
    }
}

/// <summary>
/// The parameter type list picks the CanSeeTarget overload that takes a Character.
/// </summary>
[HarmonyPatch(typeof(BaseAI), "CanSeeTarget", new System.Type[] { typeof(Character) })]
internal static class SanctuarySeePatch
{
    private static void Postfix(BaseAI __instance, Character target, ref bool __result)
    {
        // Sight can only be taken away here, never granted.
        if (__result && WardSystem.Ignored(__instance, target)) __result = false;
    }
}

[HarmonyPatch(typeof(BaseAI), "CanHearTarget", new System.Type[] { typeof(Character) })]
internal static class SanctuaryHearPatch
{
    private static void Postfix(BaseAI __instance, Character target, ref bool __result)
    {
        // Hearing is narrowed the same way as sight.
        if (__result && WardSystem.Ignored(__instance, target)) __result = false;
    }
}

// hidden admins take no damage; players and tamed creatures inside protection neither, nor can players hit from inside it
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class SanctuaryDamagePatch
{
    private static bool Prefix(Character __instance, HitData hit)
    {
        try
        {
            // Hidden admins are checked before HasSanctuaries, so they take no damage even when no
            // sanctuary exists.
            if (__instance is Player hiddenPlayer && AdminFreecam.IsHidden(hiddenPlayer)) return false;
            // Bosses, and hits from bosses, are never stopped by a sanctuary.
            if (!WardSystem.HasSanctuaries || __instance.IsBoss()) return true;
            var attacker = hit != null ? hit.GetAttacker() : null;
            if (attacker != null && attacker.IsBoss()) return true;
            // A player or tamed victim standing in a sanctuary ignores the damage RPC.
            if (WardSystem.InSanctuary(__instance.transform.position) && (__instance.IsPlayer() || __instance.IsTamed()))
                return false;
            // A player attacking from inside a sanctuary deals no damage, wherever the victim
            // stands.
            if (attacker != null && attacker.IsPlayer() && WardSystem.InSanctuary(attacker.transform.position))
                return false;
        }
        catch { }
        // Any exception lets the damage through.
        return true;
    }
}

// the local player cannot attack from inside protection
[HarmonyPatch(typeof(Character), "Damage")]
internal static class SanctuaryAttackPatch
{
    private static bool Prefix(Character __instance, HitData hit)
    {
        try
        {
            if (!WardSystem.HasSanctuaries || __instance == null || __instance.IsBoss() || hit == null) return true;
            var me = Player.m_localPlayer;
            // Casting to object makes this a plain reference test, so hits on the local player are
            // left to the other patches.
            if (me == null || (object)__instance == me) return true;
            var attacker = hit.GetAttacker();
            if (attacker != me) return true;
            // The local player's own hits are cancelled while they stand inside a sanctuary.
            return !WardSystem.InSanctuary(me.transform.position);
        }
        catch { return true; }
    }
}

// block spawning inside protection
[HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood")]
internal static class SanctuarySpawnPatch
{
    private static void Postfix(ref Vector3 spawnPoint, ref bool __result)
    {
        // This can only turn a good spawn point bad.
        if (__result && WardSystem.HasSanctuaries && WardSystem.InSanctuary(spawnPoint)) __result = false;
    }
}

// stop timed spawners too
[HarmonyPatch(typeof(CreatureSpawner), "UpdateSpawner")]
internal static class SanctuaryCreatureSpawnerPatch
{
    private static bool Prefix(CreatureSpawner __instance)
    {
        // A spawner inside a sanctuary skips its whole update.
        return !WardSystem.HasSanctuaries || !WardSystem.InSanctuary(__instance.transform.position);
    }
}

[HarmonyPatch(typeof(SpawnArea), "UpdateSpawn")]
internal static class SanctuarySpawnAreaPatch
{
    private static bool Prefix(SpawnArea __instance)
    {
        // A spawn area inside a sanctuary skips its update in the same way.
        return !WardSystem.HasSanctuaries || !WardSystem.InSanctuary(__instance.transform.position);
    }
}

// no PvP while protected
[HarmonyPatch(typeof(Player), "CanSwitchPVP")]
internal static class SanctuaryPvpPatch
{
    private static void Postfix(Player __instance, ref bool __result)
    {
        // Only the local player is blocked, and only while standing inside a sanctuary.
        if (__result && WardSystem.HasSanctuaries && __instance == Player.m_localPlayer
            && WardSystem.InSanctuary(__instance.transform.position)) __result = false;
    }
}
