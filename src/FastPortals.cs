/*
 * Shortens portal travel for the local player while the FastPortals option is on. PortalStartPatch
 * checks at TeleportTo whether the destination is already loaded; if it is, it clears the distant
 * flag, bumps the teleport timer and marks the trip instant. FastPortalPatch then runs ahead of
 * each UpdateTeleport. It pushes the timer to the move point, announces the new position once,
 * restores the distant flag on instant trips, and ends the wait early once the area is ready and
 * its object count holds still. PortalFadePatch alters the screen fade while FadeUntil lies ahead.
 * All three patches share static state, which is reset when teleporting stops.
 */
using HarmonyLib;
using UnityEngine;
using System.Reflection;


namespace UltimateQOL;



/* No save data; shared state of the current faster portal trip. */
internal static class FastPortalState {
    internal const float FadeSeconds = 0.12f, SettleSeconds = 0.5f;
    internal static bool Instant;
    internal static float StartedAt, FadeUntil;
    internal static bool Moved;
    internal static float MovedAt, StableSince;
    /// <summary>
    /// -1 means no count has been sampled yet, so the first sample always starts the stability
    /// window.
    /// </summary>
    internal static int LastCount = -1;

    /// <summary>
    /// A missing config entry counts as off.
    /// </summary>
    internal static bool On { get { return Cfg.FastPortals != null && Cfg.FastPortals.Value; } }

    internal static void Reset() { Instant = false; Moved = false; LastCount = -1; }

    /* Neighbouring zones, objects, and floor are loaded. */
    internal static bool DestinationLoaded(Vector3 pos) {
        ZNetScene scene = ZNetScene.instance;
        ZoneSystem zones = ZoneSystem.instance;
        if (scene == null || zones == null) return false;
        // Samples points 64 units apart in a 3×3 grid around the target; a single unloaded sample
        // means the destination is not loaded.
        for (int dx = -1; dx <= 1; dx++)
            for (int dz = -1; dz <= 1; dz++)
                if (!zones.IsZoneLoaded(pos + new Vector3(dx * 64f, 0f, dz * 64f))) return false;
        return scene.IsAreaReady(pos) && zones.FindFloor(pos, out float _);
    }
}

/* An already loaded destination skips the distant-teleport wait. */
[HarmonyPatch(typeof(Player), "TeleportTo")]
internal static class PortalStartPatch {
    /// <summary>
    /// Carries the prefix's decision into the postfix of the same call; _armed means the prefix
    /// accepted this teleport.
    /// </summary>
    private static bool _armed, _instant;

    [HarmonyPrefix]
    private static void Prefix(Player __instance, Vector3 pos, ref bool distantTeleport) {
        _armed = false; _instant = false;
        // Any exception leaves the call unarmed, so the postfix does nothing.
        try {
            if (!FastPortalState.On || __instance == null || __instance != Player.m_localPlayer) return;
            // A teleport that is already running is left unarmed, so the postfix keeps that trip's
            // state.
            if (__instance.IsTeleporting()) return;
            _armed = true;
            // distantTeleport is passed by ref, so clearing it here makes the original method run
            // as a short-range teleport.
            if (distantTeleport && FastPortalState.DestinationLoaded(pos)) {
                distantTeleport = false;
                _instant = true;
            }
        } catch { _armed = false; }
    }

    [HarmonyPostfix]
    private static void Postfix(Player __instance, bool __result) {
        if (!_armed) return;
        _armed = false;
        try {
            // The state is reset even when the game refuses the teleport, which clears leftovers
            // from an earlier trip.
            FastPortalState.Reset();
            if (!__result || __instance == null) return;
            FastPortalState.Instant = _instant;
            FastPortalState.StartedAt = Time.unscaledTime;
            FastPortalState.FadeUntil = Time.unscaledTime + 4f;
            // Moving the timer just past MoveAt sends FastPortalPatch straight to its post-move
            // branch on the next update.
            if (_instant && Timer != null) Timer.SetValue(__instance, 2.01f);
        } catch { }
    }
    private static readonly FieldInfo Timer = AccessTools.Field(typeof(Player), "m_teleportTimer");
}

/* Short fade for a normal trip, a held fade for an instant one, until FadeUntil passes. */
[HarmonyPatch(typeof(Hud), "GetFadeDuration")]
internal static class PortalFadePatch {
    private static void Postfix(Player player, ref float __result) {
        try {
            if (!FastPortalState.On || player == null || player != Player.m_localPlayer) return;
            if (Time.unscaledTime > FastPortalState.FadeUntil || player.IsDead() || player.IsSleeping()) return;
            // Returns 1000 for an instant trip and FadeSeconds otherwise, and only while FadeUntil
            // lies ahead and the player is neither dead nor sleeping.
            __result = FastPortalState.Instant ? 1000f : FastPortalState.FadeSeconds;
        } catch { }
    }
}

/* After the move at 2 s, release at 8 s as soon as the destination area is
   ready and its object count has held still for 0.5 s. */
[HarmonyPatch(typeof(Player), "UpdateTeleport")]
internal static class FastPortalPatch {
    private static readonly FieldInfo Teleporting = AccessTools.Field(typeof(Player), "m_teleporting");
    private static readonly FieldInfo Distant = AccessTools.Field(typeof(Player), "m_distantTeleport");
    private static readonly FieldInfo Timer = AccessTools.Field(typeof(Player), "m_teleportTimer");
    private static readonly FieldInfo Target = AccessTools.Field(typeof(Player), "m_teleportTargetPos");
    private static readonly FieldInfo View = AccessTools.Field(typeof(Character), "m_nview");
    private static readonly FieldInfo Temp = AccessTools.Field(typeof(ZNetScene), "m_tempCurrentObjects");
    private const float MoveAt = 2f, CheckAt = 8f;

    private static void Prefix(Player __instance) {
        if (!FastPortalState.On || __instance == null || __instance != Player.m_localPlayer) return;
        if (Teleporting == null || Distant == null || Timer == null || Target == null) return;
        try {
            // Once teleporting stops, the shared state is reset for the next trip.
            if (!(bool)Teleporting.GetValue(__instance)) { FastPortalState.Reset(); return; }
            // Refreshed every teleport frame, so the fade override lasts until 4 s after the last
            // one.
            FastPortalState.FadeUntil = Time.unscaledTime + 4f;
            float timer = (float)Timer.GetValue(__instance);
            float now = Time.unscaledTime;
            if (timer <= MoveAt) {
                FastPortalState.Moved = false;
                /* Skip the wait before the move. */
                if (FastPortalState.Instant || now - FastPortalState.StartedAt >= 0.14999999f) Timer.SetValue(__instance, MoveAt);
                return;
            }
            Vector3 pos = (Vector3)Target.GetValue(__instance);
            // First update past MoveAt: record the move time and restart the count sampling.
            if (!FastPortalState.Moved) {
                FastPortalState.Moved = true;
                FastPortalState.MovedAt = now;
                FastPortalState.LastCount = -1;
                Announce(__instance, pos);
            }
            // 1.5 s after the move an instant trip gets its distant flag back, so the readiness
            // checks below apply to it as well.
            if (FastPortalState.Instant && now - FastPortalState.MovedAt > 1.5f) {
                Distant.SetValue(__instance, true);
                FastPortalState.Instant = false;
            }
            // Past CheckAt the game's own timing is left alone.
            if (timer > CheckAt) return;
            if (!(bool)Distant.GetValue(__instance) || ZNetScene.instance == null) return;
            if (now - FastPortalState.MovedAt < FastPortalState.SettleSeconds) return;
            if (!ZNetScene.instance.IsAreaReady(pos)) {
                FastPortalState.LastCount = -1;
                return;
            }
            // Counts ZNetScene's m_tempCurrentObjects list, or uses 0 if that field is missing, in
            // which case the count never changes after the first sample.
            int count = Temp != null ? ((System.Collections.Generic.List<ZDO>)Temp.GetValue(ZNetScene.instance)).Count : 0;
            // Any change restarts the window; with samples 40, 52, 52 … the release comes once 52
            // has held for 0.5 s.
            if (count != FastPortalState.LastCount) {
                FastPortalState.LastCount = count;
                FastPortalState.StableSince = now;
                return;
            }
            if (now - FastPortalState.StableSince < FastPortalState.SettleSeconds) return;
            // Jumping the timer to CheckAt ends the wait before 8 s of teleporting have actually
            // passed.
            Timer.SetValue(__instance, CheckAt);
        } catch { }
    }

    private static void Announce(Player player, Vector3 pos) {
        // Points the network reference position and the player's ZDO position at the destination.
        if (ZNet.instance != null) ZNet.instance.SetReferencePosition(pos);
        if (View == null) return;
        ZNetView view = View.GetValue(player) as ZNetView;
        if (view != null && view.IsValid()) {
            ZDO ZDO = view.GetZDO();
            if (ZDO != null) ZDO.SetPosition(pos);
        }
    }
}
