/*
 * Shortens portal and dungeon-door teleports while leaving the actual move to Valheim's teleport
 * code. The TeleportTo patch decides for each teleport whether the move can be instant and records
 * that in FastPortalState. The Teleport.Interact patch marks door teleports through
 * DoorTeleport.Active for the length of that call. Each frame, the UpdateTeleport prefix pushes
 * m_teleportTimer forward and ends the loading wait once the target area is ready and stable,
 * while the fade patch changes the fade duration during a managed teleport. FastPortalState is
 * shared static state for the local player, and Reset clears its flags when the teleport ends.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Fast portals. Instant only once the destination is loaded. Cuts short Valheim's 2 s timer by
    // jumping the timer, so its own code does the teleport.
    internal static class FastPortalState
    {
        internal static bool On
        {
            get { return Cfg.FastPortals != null && Cfg.FastPortals.Value; }
        }

        internal static bool DungeonsOn
        {
            get { return Cfg.FastDungeons != null && Cfg.FastDungeons.Value; }
        }

        /// <summary>
        /// Instant means the destination was loaded when the teleport began; Managed means a
        /// teleport started through the TeleportTo patch is running. The times use
        /// Time.unscaledTime.
        /// </summary>
        internal static bool Instant;
        internal static bool Managed;
        internal static float StartedAt;
        internal static float FadeUntil;

        internal const float FadeSeconds = 0.12f;
        internal const float SettleSeconds = 0.5f;

        /// <summary>
        /// StartedAt, FadeUntil, MovedAt and StableSince are not cleared here; each is set again
        /// before it is next read.
        /// </summary>
        internal static void Reset()
        {
            Instant = false;
            Moved = false;
            LastCount = -1;
            Managed = false;
        }

        /// <summary>
        /// True only if the 3x3 block of zones around pos, stepped 64 m apart on x and z, is
        /// loaded, the scene reports the area ready, and a floor is found at pos. A missing scene
        /// or zone system gives false.
        /// </summary>
        internal static bool DestinationLoaded(Vector3 pos)
        {
            ZNetScene scene = ZNetScene.instance;
            ZoneSystem zones = ZoneSystem.instance;
            if (scene == null || zones == null)
            {
                return false;
            }

            for (int x = -1; x <= 1; x++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    if (!zones.IsZoneLoaded(pos + new Vector3(x * 64f, 0f, z * 64f)))
                    {
                        return false;
                    }
                }
            }

            if (!scene.IsAreaReady(pos))
            {
                return false;
            }

            float ground;
            return zones.FindFloor(pos, out ground);
        }

        internal static bool Moved;
        internal static float MovedAt;
        internal static float StableSince;
        internal static int LastCount = -1;
    }

    [HarmonyPatch(typeof(Teleport), "Interact")]
    internal static class DoorTeleportPatch
    {
        /// <summary>
        /// DoorTeleport.Active is true only while Teleport.Interact runs, so TeleportTo calls made
        /// from it count as door teleports. The finalizer clears it even if Interact throws.
        /// </summary>
        private static void Prefix()
        {
            DoorTeleport.Active = true;
        }

        private static void Finalizer()
        {
            DoorTeleport.Active = false;
        }
    }

    [HarmonyPatch(typeof(Player), "TeleportTo")]
    internal static class PortalStartPatch
    {
        private static bool _armed;
        private static bool _instant;

        /// <summary>
        /// Acts only for the local player who is not already teleporting, and only when fast
        /// portals are on or this is a door teleport with fast dungeons on. _armed tells the
        /// postfix to take over, and any exception disarms it.
        /// </summary>
        private static void Prefix(Player __instance, Vector3 pos, ref bool distantTeleport)
        {
            _armed = false;
            _instant = false;
            try
            {
                bool portal = FastPortalState.DungeonsOn && DoorTeleport.Active;
                if ((!FastPortalState.On && !portal) || __instance == null ||
                    __instance != Player.m_localPlayer ||
                    __instance.IsTeleporting())
                {
                    return;
                }

                _armed = true;

                // Dungeon doors call TeleportTo with distant=false. A loaded destination makes the
                // move instant; otherwise a door teleport goes through the loading wait.
                if ((distantTeleport || portal) && FastPortalState.DestinationLoaded(pos))
                {
                    // Clearing distantTeleport makes the game skip its loading wait for an already
                    // loaded target.
                    distantTeleport = false;
                    _instant = true;
                }
                else if (portal)
                {
                    distantTeleport = true;
                }
            }
            catch
            {
                _armed = false;
            }
        }

        /// <summary>
        /// Starts a managed teleport only when the prefix armed and TeleportTo returned true; state
        /// left from an earlier teleport is reset either way. FadeUntil is set 4 s ahead, and the
        /// UpdateTeleport prefix keeps renewing it.
        /// </summary>
        private static void Postfix(Player __instance, bool __result)
        {
            if (!_armed)
            {
                return;
            }

            _armed = false;
            try
            {
                FastPortalState.Reset();
                if (!__result || __instance == null)
                {
                    return;
                }

                FastPortalState.Instant = _instant;
                FastPortalState.Managed = true;
                FastPortalState.StartedAt = Time.unscaledTime;
                FastPortalState.FadeUntil = Time.unscaledTime + 4f;

                // Jump straight to the end of the 2 s start delay.
                if (_instant && Timer != null)
                {
                    // 2.01 is just past MoveAt, so the next UpdateTeleport prefix skips the
                    // start-delay branch and goes straight to the move handling.
                    Timer.SetValue(__instance, 2.01f);
                }
            }
            catch
            {
            }
        }

        private static readonly FieldInfo Timer =
            AccessTools.Field(typeof(Player), "m_teleportTimer");
    }

    // Short fade while a managed teleport runs; a long one for instant moves.
    [HarmonyPatch(typeof(Hud), "GetFadeDuration")]
    internal static class PortalFadePatch
    {
        /// <summary>
        /// While a managed teleport runs and FadeUntil has not passed, the fade lasts 1000 s for an
        /// instant move and FadeSeconds otherwise. A dead or sleeping player keeps the game's
        /// value.
        /// </summary>
        private static void Postfix(Player player, ref float __result)
        {
            try
            {
                if (!FastPortalState.Managed || player == null || player != Player.m_localPlayer ||
                    Time.unscaledTime > FastPortalState.FadeUntil || player.IsDead() || player.IsSleeping())
                {
                    return;
                }

                __result = FastPortalState.Instant ? 1000f : FastPortalState.FadeSeconds;
            }
            catch
            {
            }
        }
    }

    // Drives the teleport timer so Valheim still does the move itself, and ends the loading wait as
    // soon as the destination area is ready.
    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    internal static class FastPortalPatch
    {
        /// <summary>
        /// Returns null for a missing field; the prefix does nothing unless all four refs were
        /// found.
        /// </summary>
        private static AccessTools.FieldRef<Player, T> Ref<T>(string name)
        {
            try
            {
                return AccessTools.Field(typeof(Player), name) != null
                    ? AccessTools.FieldRefAccess<Player, T>(name) : null;
            }
            catch
            {
                return null;
            }
        }

        private static readonly AccessTools.FieldRef<Player, bool> Teleporting =
            Ref<bool>("m_teleporting");
        private static readonly AccessTools.FieldRef<Player, bool> Distant =
            Ref<bool>("m_distantTeleport");
        private static readonly AccessTools.FieldRef<Player, float> Timer =
            Ref<float>("m_teleportTimer");
        private static readonly AccessTools.FieldRef<Player, Vector3> Target =
            Ref<Vector3>("m_teleportTargetPos");
        private static readonly FieldInfo View =
            AccessTools.Field(typeof(Character), "m_nview");
        private static readonly FieldInfo CurrentObjects =
            AccessTools.Field(typeof(ZNetScene), "m_tempCurrentObjects");

        /// <summary>
        /// Timer marks: at MoveAt the start delay is over. The loading wait is shortened only while
        /// the timer is at or below CheckAt, and writing CheckAt is how the wait is ended.
        /// </summary>
        private const float MoveAt = 2f;
        private const float CheckAt = 8f;

        private static void Prefix(Player __instance)
        {
            if (!FastPortalState.Managed || __instance == null || __instance != Player.m_localPlayer ||
                Teleporting == null || Distant == null || Timer == null || Target == null)
            {
                return;
            }

            try
            {
                if (!Teleporting(__instance))
                {
                    // Once the game stops teleporting, the managed state ends, and the fade patch
                    // returns to the game's values.
                    FastPortalState.Reset();
                    return;
                }

                // Keep the fade going while the teleport runs.
                FastPortalState.FadeUntil = Time.unscaledTime + 4f;
                float left = Timer(__instance);
                float now = Time.unscaledTime;

                // In the start delay, a normal teleport waits until the short fade has run
                // (FadeSeconds plus 0.03 s, 0.15 s in all) before jumping the timer to MoveAt; an
                // instant one jumps at once.
                if (left <= MoveAt)
                {
                    // Still in the start delay: jump to the move point once the fade has run.
                    FastPortalState.Moved = false;
                    if (FastPortalState.Instant || now - FastPortalState.StartedAt >= FastPortalState.FadeSeconds + 0.03f)
                    {
                        Timer(__instance) = MoveAt;
                    }
                    return;
                }

                Vector3 pos = Target(__instance);

                // The first frame past MoveAt records the move time and announces the target, once
                // per teleport.
                if (!FastPortalState.Moved)
                {
                    FastPortalState.Moved = true;
                    FastPortalState.MovedAt = now;
                    FastPortalState.LastCount = -1;
                    Announce(__instance, pos);
                }

                // An instant move that takes too long falls back to the loading screen.
                if (FastPortalState.Instant && now - FastPortalState.MovedAt > 1.5f)
                {
                    // Setting m_distantTeleport true hands the move to the loading-wait path
                    // below.
                    Distant(__instance) = true;
                    FastPortalState.Instant = false;
                }

                // Only distant teleports at or below CheckAt are shortened, and only after
                // SettleSeconds have passed since the move.
                if (left > CheckAt || !Distant(__instance) || ZNetScene.instance == null)
                {
                    return;
                }
                if (now - FastPortalState.MovedAt < FastPortalState.SettleSeconds)
                {
                    return;
                }

                // Wait until the area is ready and the pending object count stops changing.
                if (!ZNetScene.instance.IsAreaReady(pos))
                {
                    FastPortalState.LastCount = -1;
                    return;
                }

                // Counts the ZDOs in ZNetScene's m_tempCurrentObjects list, or 0 if the field is
                // missing. The wait ends only after this count has stayed the same for
                // SettleSeconds. Example: the move happens at 10.0 s and the first ready check at
                // 10.5 s reads 40, so StableSince becomes 10.5. If the count is still 40 at 11.0
                // s, the timer is set to CheckAt. A change restarts the wait, and an area that is
                // not ready clears LastCount.
                int count = CurrentObjects != null
                    ? ((List<ZDO>)CurrentObjects.GetValue(ZNetScene.instance)).Count : 0;
                if (count != FastPortalState.LastCount)
                {
                    FastPortalState.LastCount = count;
                    FastPortalState.StableSince = now;
                    return;
                }

                if (now - FastPortalState.StableSince < FastPortalState.SettleSeconds)
                {
                    return;
                }

                Timer(__instance) = CheckAt;
            }
            catch
            {
            }
        }

        // Move the network reference point and the player's zdo to the target right away.
        private static void Announce(Player player, Vector3 pos)
        {
            if (ZNet.instance != null)
            {
                ZNet.instance.SetReferencePosition(pos);
            }

            if (View == null)
            {
                return;
            }

            // Character's m_nview is read by reflection; without a valid view, only the reference
            // position is moved.
            ZNetView view = View.GetValue(player) as ZNetView;
            if (view != null && view.IsValid())
            {
                ZDO zdo = view.GetZDO();
                if (zdo != null)
                {
                    zdo.SetPosition(pos);
                }
            }
        }
    }
}
