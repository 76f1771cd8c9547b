/*
 * Lets the local player sleep in a bed that another player owns. Private members of the game's Bed
 * class are bound once through reflection into static delegates, and Ready reports whether every
 * one of them resolved. A Harmony prefix on Bed.Interact takes over only for the local player, a
 * non-repeat interaction, and a bed with a nonzero owner that is not the player's own. It runs the
 * bed's own sleep checks and then attaches the player to the bed. A postfix on GetHoverText adds a
 * sleep prompt to such beds, using a localized line that is cached and rebuilt at most every three
 * seconds.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class AnyBed
    {
        /// <summary>
        /// Reference to Bed's private m_nview field; null when the lookup throws, which makes Ready
        /// false.
        /// </summary>
        private static readonly AccessTools.FieldRef<Bed, ZNetView> ViewRef = Ref<Bed, ZNetView>("m_nview");
        /// <summary>
        /// Each delegate is bound by name to a private Bed method, with the bed passed as the first
        /// argument; it is null when the method is missing or cannot be bound.
        /// </summary>
        private static readonly Func<Bed, long> OwnerOf = Call<Func<Bed, long>>("GetOwner");
        private static readonly Func<Bed, bool> IsMine = Call<Func<Bed, bool>>("IsMine");
        private static readonly Func<Bed, Player, bool> CheckEnemies = Call<Func<Bed, Player, bool>>("CheckEnemies");
        private static readonly Func<Bed, Player, bool> CheckExposure = Call<Func<Bed, Player, bool>>("CheckExposure");
        private static readonly Func<Bed, Player, bool> CheckFire = Call<Func<Bed, Player, bool>>("CheckFire");
        private static readonly Func<Bed, Player, bool> CheckWet = Call<Func<Bed, Player, bool>>("CheckWet");

        /// <summary>
        /// Turns a lookup failure into null, so a missing field does not throw during static
        /// initialization.
        /// </summary>
        private static AccessTools.FieldRef<T, F> Ref<T, F>(string name)
        {
            try { return AccessTools.FieldRefAccess<T, F>(name); } catch { return null; }
        }

        /// <summary>
        /// Binds the named Bed method as a delegate of type D. It returns null when
        /// AccessTools.Method finds nothing, or when MethodDelegate throws because the signature
        /// does not match D.
        /// </summary>
        private static D Call<D>(string name) where D : Delegate
        {
            try
            {
                var m = AccessTools.Method(typeof(Bed), name);
                return m != null ? AccessTools.MethodDelegate<D>(m) : null;
            }
            catch { return null; }
        }

        internal static bool Ready
        {
            get
            {
                // IsOthersBed and TrySleep call the delegates without null checks, so every path
                // into them goes through Enabled, which includes this check.
                return ViewRef != null && OwnerOf != null && IsMine != null && CheckEnemies != null &&
                       CheckExposure != null && CheckFire != null && CheckWet != null;
            }
        }

        internal static bool Enabled
        {
            get { return Cfg.SleepAnyBed != null && Cfg.SleepAnyBed.Value && Ready; }
        }

        /// <summary>
        /// An owner of 0 counts as no owner, so unclaimed beds and the player's own beds fall
        /// through to the game's normal Interact.
        /// </summary>
        internal static bool IsOthersBed(Bed bed)
        {
            if (bed == null)
            {
                return false;
            }
            ZNetView view = ViewRef(bed);
            // Without a valid network view the owner cannot be read, so the bed is not treated as
            // someone else's.
            if (view == null || !view.IsValid())
            {
                return false;
            }
            return OwnerOf(bed) != 0L && !IsMine(bed);
        }

        /// <summary>
        /// Runs the prerequisites in a fixed order and stops at the first one that fails. Only the
        /// "can't sleep" case sends a message from here; the reflected Check methods are the bed's
        /// own.
        /// </summary>
        internal static bool TrySleep(Bed bed, Player player)
        {
            // The ward check comes first, so a bed inside a ward the player cannot access is
            // refused before any other test.
            if (!PrivateArea.CheckAccess(bed.transform.position))
            {
                return false;
            }
            if (!EnvMan.CanSleep())
            {
                player.Message(MessageHud.MessageType.Center, "$msg_cantsleep");
                return false;
            }
            if (!CheckEnemies(bed, player))
            {
                return false;
            }
            if (!CheckExposure(bed, player))
            {
                return false;
            }
            if (!CheckFire(bed, player))
            {
                return false;
            }
            if (!CheckWet(bed, player))
            {
                return false;
            }
            // Ownership of the bed is left unchanged. The player is only attached to its spawn
            // point with the bed animation, raised half a unit.
            player.AttachStart(bed.m_spawnPoint, bed.gameObject, true, true, false, "attach_bed", new Vector3(0f, 0.5f, 0f));
            return false;
        }
    }

    [HarmonyPatch(typeof(Bed), "Interact")]
    internal static class AnyBedInteract
    {
        /// <summary>
        /// Returning true lets the original Interact run. Returning false skips it, and __result
        /// becomes the interaction's result.
        /// </summary>
        private static bool Prefix(Bed __instance, Humanoid human, bool repeat, ref bool __result)
        {
            try
            {
                if (repeat || !AnyBed.Enabled)
                {
                    return true;
                }
                Player player = human as Player;
                // Other humanoids and remote players keep the game's behaviour.
                if (player == null || player != Player.m_localPlayer)
                {
                    return true;
                }
                if (!AnyBed.IsOthersBed(__instance))
                {
                    return true;
                }
                __result = AnyBed.TrySleep(__instance, player);
                return false;
            }
            catch (Exception e)
            {
                // On any exception a warning is logged and the original Interact still runs.
                Plugin.Warn("Sleep in any bed: " + e.Message);
                return true;
            }
        }
    }

    [HarmonyPatch(typeof(Bed), "GetHoverText")]
    internal static class AnyBedHover
    {
        /// <summary>
        /// Cached prompt and the unscaled time it was built. The -100 start makes sure the first
        /// call builds it.
        /// </summary>
        private static string _line;
        private static float _lineAt = -100f;

        private static void Postfix(Bed __instance, ref string __result)
        {
            try
            {
                // Empty hover text is left empty, so no prompt is added where the game shows
                // nothing.
                if (!AnyBed.Enabled || string.IsNullOrEmpty(__result) || !AnyBed.IsOthersBed(__instance))
                {
                    return;
                }
                __result = __result + Line();
            }
            catch
            {
            }
        }

        private static string Line()
        {
            // Hover text is requested over and over, so localizing is throttled to once every
            // three seconds of unscaled time. A change in the localized text therefore shows up
            // within that window.
            if (_line == null || Time.unscaledTime - _lineAt > 3f)
            {
                _lineAt = Time.unscaledTime;
                _line = GameAccess.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $piece_bed_sleep");
            }
            return _line;
        }
    }
}
