/*
 * Lets the local player sleep in a bed owned by someone else, and widens the camera distance on
 * ships. Reflection handles into Bed are resolved once at type load; if any is missing, Ready is
 * false and both Bed patches do nothing. The Interact prefix takes over only for another player's
 * bed: it runs the private-area check, the time-of-day check and the bed's own checks, then
 * attaches the player. The hover postfix adds the sleep prompt on those same beds. The camera
 * prefix saves each distance it changes into its state, and the postfix puts it back after every
 * UpdateCamera call.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

// Sleep in a bed that belongs to someone else when the private area grants access.
// The bed's own checks (enemies, exposure, fire, wet) run over reflection before the
// player is attached to the bed.
internal static class AnyBed
{
    /// <summary>
    /// Returns null instead of throwing when the field can't be bound, so a missing member only
    /// turns Ready off.
    /// </summary>
    private static AccessTools.FieldRef<T, F> Ref<T, F>(string name)
    {
        try { return AccessTools.FieldRefAccess<T, F>(name); }
        catch { return null; }
    }
    /// <summary>
    /// Binds a Bed instance method by name to a delegate of type D; a failed lookup or bind yields
    /// null.
    /// </summary>
    private static D Call<D>(string name) where D : Delegate
    {
        try
        {
            MethodInfo m = AccessTools.Method(typeof(Bed), name);
            return m == null ? null : AccessTools.MethodDelegate<D>(m);
        }
        catch { return null; }
    }

    private static readonly AccessTools.FieldRef<Bed, ZNetView> ViewRef = Ref<Bed, ZNetView>("m_nview");
    private static readonly Func<Bed, long> OwnerOf = Call<Func<Bed, long>>("GetOwner");
    private static readonly Func<Bed, bool> IsMine = Call<Func<Bed, bool>>("IsMine");
    private static readonly Func<Bed, Player, bool> CheckEnemies = Call<Func<Bed, Player, bool>>("CheckEnemies");
    private static readonly Func<Bed, Player, bool> CheckExposure = Call<Func<Bed, Player, bool>>("CheckExposure");
    private static readonly Func<Bed, Player, bool> CheckFire = Call<Func<Bed, Player, bool>>("CheckFire");
    private static readonly Func<Bed, Player, bool> CheckWet = Call<Func<Bed, Player, bool>>("CheckWet");

    /// <summary>
    /// True only when every reflected handle resolved, because TrySleep and IsOthersBed call them
    /// without null checks.
    /// </summary>
    internal static bool Ready
    {
        get
        {
            return ViewRef != null && OwnerOf != null && IsMine != null
                && CheckEnemies != null && CheckExposure != null && CheckFire != null && CheckWet != null;
        }
    }
    internal static bool Enabled
    {
        get { return Cfg.SleepAnyBed != null && Cfg.SleepAnyBed.Value && Ready; }
    }

    // A bed that has an owner other than the local player.
    internal static bool IsOthersBed(Bed bed)
    {
        if (bed == null) return false;
        ZNetView view = ViewRef(bed);
        // Without a valid network view the owner can't be read, so the bed is not treated as
        // someone else's.
        if (view == null || !view.IsValid()) return false;
        long owner = OwnerOf(bed);
        // An owner of 0 counts as unowned, so such a bed is left to the game's normal handling.
        return owner != 0L && !IsMine(bed);
    }

    internal static bool TrySleep(Bed bed, Player player)
    {
        // A bed inside a private area the player has no access to ends the attempt here, with no
        // message from this code.
        if (!PrivateArea.CheckAccess(bed.transform.position, 0f, true, false)) return false;
        if (!EnvMan.CanSleep())
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
            return false;
        }
        // Each of these is the bed's own check, called in this order; the first one that fails
        // stops the attempt.
        if (!CheckEnemies(bed, player)) return false;
        if (!CheckExposure(bed, player)) return false;
        if (!CheckFire(bed, player)) return false;
        if (!CheckWet(bed, player)) return false;
        player.AttachStart(bed.m_spawnPoint, bed.gameObject, true, true, false, "attach_bed",
            new Vector3(0f, 0.5f, 0f), null);
        return false;
    }
}

[HarmonyPatch(typeof(Bed), "Interact")]
internal static class AnyBedInteract
{
    private static bool Prefix(Bed __instance, Humanoid human, bool repeat, ref bool __result)
    {
        try
        {
            // Held-key repeats and a disabled feature fall through to the game's own Interact.
            if (repeat || !AnyBed.Enabled) return true;
            Player player = human as Player;
            if (player == null || player != Player.m_localPlayer) return true;
            // Own and unowned beds keep the original behaviour; returning false below skips the
            // original only for others' beds.
            if (!AnyBed.IsOthersBed(__instance)) return true;
            __result = AnyBed.TrySleep(__instance, player);
            return false;
        }
        catch (Exception ex) { Plugin.Warn("Sleep in any bed: " + ex.Message); return true; }
    }
}

[HarmonyPatch(typeof(Bed), "GetHoverText")]
internal static class AnyBedHover
{
    private static void Postfix(Bed __instance, ref string __result)
    {
        try
        {
            // An empty hover text means the game shows nothing, so no prompt is added to it.
            if (!AnyBed.Enabled || string.IsNullOrEmpty(__result)) return;
            if (!AnyBed.IsOthersBed(__instance)) return;
            // The added action label is localized here.
            __result = __result + GameAccess.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_sleep");
        }
        catch { }
    }
}

// Zoom further out on a ship. While steering, the boat distance is widened; while standing
// on a ship, the normal maximum distance is widened too. Both are restored after UpdateCamera.
[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
internal static class BoatCameraDistance
{
    private static void Prefix(GameCamera __instance, out Vector2 __state)
    {
        // -1 in either slot marks a distance that was not changed, and Postfix leaves that one
        // alone.
        __state = new Vector2(-1f, -1f);
        try
        {
            if (__instance == null || Cfg.BoatCameraDistance == null) return;
            int extra = Cfg.BoatCameraDistance.Value;
            if (extra <= 0) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Steering a ship, or standing on one.
            bool driving = player.GetControlledShip() != null;
            // Steering takes precedence, so only a player standing on a ship without steering also
            // gets the normal maximum raised.
            bool onBoat = !driving && player.GetStandingOnShip() != null;
            if (!driving && !onBoat) return;

            // Example: a boat distance of 6 with a setting of 12 gives 12; a setting below the
            // current value never shrinks it.
            float widened = Mathf.Max(__instance.m_maxDistanceBoat, extra);
            __state.x = __instance.m_maxDistanceBoat;
            __instance.m_maxDistanceBoat = widened;
            if (onBoat)
            {
                __state.y = __instance.m_maxDistance;
                __instance.m_maxDistance = Mathf.Max(__instance.m_maxDistance, widened);
            }
        }
        catch { }
    }

    /// <summary>
    /// Harmony still runs this after the prefix swallowed an exception, so a distance saved before
    /// the failure is restored.
    /// </summary>
    private static void Postfix(GameCamera __instance, Vector2 __state)
    {
        if (__instance == null) return;
        if (__state.x >= 0f) __instance.m_maxDistanceBoat = __state.x;
        if (__state.y >= 0f) __instance.m_maxDistance = __state.y;
    }
}
