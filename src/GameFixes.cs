/*
 * Applies a set of small gameplay fixes, each enabled by its own setting: re-checking crafting
 * station extensions after the station starts, freezing the local player's status effects and
 * guardian power cooldown while teleporting, catching up plant timers, dropping the player from
 * heat areas they are no longer near, and holding back ground item stacking below a count limit.
 * Tick snapshots the settings into static flags once a second and runs the periodic scans. The
 * Harmony patches at the end read those flags and the shared state. Private game fields are
 * reached through Ref, and any feature whose fields cannot be found quietly does nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using static HarmonyLib.AccessTools;

namespace UltimateQOL
{
    // Quality-of-life fixes, each switched by its own setting.
    internal static class GameFixes
    {
        /// <summary>
        /// Snapshots of the settings, refreshed by Tick once a second; the patches read these flags
        /// instead of the settings on every call.
        /// </summary>
        internal static bool StationOn;
        internal static bool TravelOn;
        internal static bool PlantsOn;
        internal static bool WarmthOn;
        internal static bool FishOn;
        private static float _next;

        /// <summary>
        /// A missing setting counts as off.
        /// </summary>
        private static bool IsOn(BoolSetting s) { return s != null && s.Value; }

        /// <summary>
        /// Each periodic scan has its own try, so an exception in one leaves the others and the
        /// per-frame Travel call running.
        /// </summary>
        internal static void Tick()
        {
            float now = Time.unscaledTime;
            if (now >= _next)
            {
                _next = now + 1f;
                StationOn = IsOn(Cfg.FxStationRange);
                TravelOn = IsOn(Cfg.FxTravelPause);
                PlantsOn = IsOn(Cfg.FxPlants);
                WarmthOn = IsOn(Cfg.FxWarmth);
                FishOn = IsOn(Cfg.FxGroundFish);
                // GroundLimit never drops below 200: a setting of 150 gives 200, and a missing
                // setting also gives 200.
                GroundLimit = Cfg.FxGroundLimit != null ? Mathf.Max(200, Cfg.FxGroundLimit.Value) : 200;
                try { if (WarmthOn) Warmth(); } catch { }
                try { if (FishOn) CountItems(); } catch { }
                try { if (StationOn) Stations(now); } catch { }
            }
            // Per frame: keep the travel hold current.
            Travel();
        }

        /// <summary>
        /// Returns null when the field does not exist or the accessor cannot be built; every caller
        /// checks for null and skips its feature in that case.
        /// </summary>
        internal static FieldRef<T, F> Ref<T, F>(string name) where T : class
        {
            try { return AccessTools.Field(typeof(T), name) != null ? AccessTools.FieldRefAccess<T, F>(name) : null; }
            catch { return null; }
        }

        // ---- CraftingStation range: re-resolve extensions after nearby builds load ----

        private static readonly MethodInfo GetExtensionsM = AccessTools.Method(typeof(CraftingStation), "GetExtensions", Type.EmptyTypes);
        /// <summary>
        /// Before each re-check this field is raised to at least 2.1, and GetExtensions is then
        /// called directly through reflection.
        /// </summary>
        private static readonly FieldRef<CraftingStation, float> ExtTimer = Ref<CraftingStation, float>("m_updateExtensionTimer");
        /// <summary>
        /// PendingStations and PendingAt are parallel lists: index i in both describes one
        /// scheduled check, so entries are always added and removed in pairs.
        /// </summary>
        private static readonly List<CraftingStation> PendingStations = new List<CraftingStation>(16);
        private static readonly List<float> PendingAt = new List<float>(16);

        // Two checks after Start: at 3 s and at 12 s.
        internal static void StationLoaded(CraftingStation s)
        {
            // Stops queueing once more than 256 checks are pending; because the test runs before
            // two entries are added, the lists can reach 258.
            if (!StationOn || s == null || PendingStations.Count > 256) return;
            float now = Time.unscaledTime;
            PendingStations.Add(s); PendingAt.Add(now + 3f);
            PendingStations.Add(s); PendingAt.Add(now + 12f);
        }

        private static void Stations(float now)
        {
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = PendingStations.Count - 1; i >= 0; i--)
            {
                // An entry waits until its time comes, but a null station is removed at once,
                // whatever its time.
                if (now < PendingAt[i] && PendingStations[i] != null) continue;
                CraftingStation s = PendingStations[i];
                PendingStations.RemoveAt(i); PendingAt.RemoveAt(i);
                if (s == null || GetExtensionsM == null) continue;
                if (ExtTimer != null && ExtTimer(s) < 2.1f) ExtTimer(s) = 2.1f;
                try { GetExtensionsM.Invoke(s, null); } catch { }
            }
        }

        // ---- Pausing while teleporting ----

        internal static bool TravelHold;
        /// <summary>
        /// TravelWho is the player whose status effects the StatusEffect prefix freezes; it is null
        /// whenever TravelHold is false.
        /// </summary>
        internal static Character TravelWho;
        private static float _power;

        private static void Travel()
        {
            Player p = Player.m_localPlayer;
            bool now = TravelOn && p != null && !p.IsDead() && p.IsTeleporting();
            // The cooldown is captured only on the frame the hold begins and is written back on
            // every later frame, so it cannot change until teleporting ends.
            if (now && !TravelHold) _power = p.m_guardianPowerCooldown;
            TravelHold = now;
            TravelWho = now ? p : null;
            if (now) p.m_guardianPowerCooldown = _power;   // held for the whole trip
        }

        // ---- Warmth effect area scan ----

        private static readonly FieldInfo AllAreasF = AccessTools.Field(typeof(EffectArea), "s_allAreas");
        private static readonly FieldRef<EffectArea, List<Character>> Inside = Ref<EffectArea, List<Character>>("m_collidedWithCharacter");
        private static readonly FieldRef<EffectArea, bool> IsHeat = Ref<EffectArea, bool>("m_isHeatType");
        private static readonly FieldRef<EffectArea, int> SeHash = Ref<EffectArea, int>("m_statusEffectHash");
        private static readonly FieldRef<EffectArea, Collider> AreaCollider = Ref<EffectArea, Collider>("m_collider");
        private static readonly FieldRef<Character, CapsuleCollider> BodyCollider = Ref<Character, CapsuleCollider>("m_collider");

        /// <summary>
        /// Takes the local player out of an area's collided-character list when the player's bounds
        /// no longer touch that area's collider bounds. Only areas that are heat areas or carry a
        /// nonzero status effect hash are handled.
        /// </summary>
        private static void Warmth()
        {
            Player p = Player.m_localPlayer;
            if (p == null || AllAreasF == null || Inside == null || IsHeat == null || SeHash == null || AreaCollider == null) return;
            List<EffectArea> all = AllAreasF.GetValue(null) as List<EffectArea>;
            if (all == null || all.Count == 0) return;
            CapsuleCollider body = BodyCollider != null ? BodyCollider(p) : null;
            // Falls back to a 1 x 2 x 1 box centred one unit above the player's position when the
            // body collider is missing or disabled.
            Bounds me = body != null && body.enabled ? body.bounds
                : new Bounds(p.transform.position + Vector3.up, new Vector3(1f, 2f, 1f));
            for (int i = 0; i < all.Count; i++)
            {
                EffectArea ea = all[i];
                if (ea == null || !ea.isActiveAndEnabled) continue;
                List<Character> list = Inside(ea);
                if (list == null || list.Count == 0 || !list.Contains(p)) continue;
                if (!IsHeat(ea) && SeHash(ea) == 0) continue;
                Collider col = AreaCollider(ea);
                if (col == null || !col.enabled) continue;
                Bounds b = col.bounds;
                // Grows the area's bounds by 2 in size, giving a margin before the player is
                // removed.
                b.Expand(2f);
                if (!b.Intersects(me)) list.Remove(p);
            }
        }

        // ---- Ground item auto-merge ----

        private static readonly FieldInfo DropsF = AccessTools.Field(typeof(ItemDrop), "s_instances");
        /// <summary>
        /// Flag written by FixGroundMergePatch around each ItemDrop.SlowUpdate call.
        /// </summary>
        internal static readonly FieldRef<ItemDrop, bool> Stacked = Ref<ItemDrop, bool>("m_haveAutoStacked");
        internal static int GroundLimit = 200;
        internal static bool MergeAllowed = true;

        /// <summary>
        /// Fish that carry an ItemDrop are subtracted from the drop count. Example: 250 drops, 30
        /// of them fish, limit 200 gives 220 &gt; 200, so merging is allowed; with 60 fish it gives
        /// 190, and merging is held back.
        /// </summary>
        private static void CountItems()
        {
            List<ItemDrop> drops = DropsF != null ? DropsF.GetValue(null) as List<ItemDrop> : null;
            // When the drop list cannot be read, merging is left allowed.
            if (drops == null) { MergeAllowed = true; return; }
            int fish = 0;
            List<IMonoUpdater> fs = Fish.Instances;
            if (fs != null)
                for (int i = 0; i < fs.Count; i++)
                    if ((fs[i] as Fish) != null && ((Fish)fs[i]).GetComponent<ItemDrop>() != null) fish++;
            MergeAllowed = drops.Count - fish > GroundLimit;
        }
    }

    [HarmonyPatch(typeof(CraftingStation), "Start")]
    internal static class FixStationStartPatch
    {
        /// <summary>
        /// StationLoaded checks StationOn too; the check here skips the call entirely when the fix
        /// is off.
        /// </summary>
        private static void Postfix(CraftingStation __instance)
        {
            if (!GameFixes.StationOn) return;
            try { GameFixes.StationLoaded(__instance); } catch { }
        }
    }

    [HarmonyPatch(typeof(StatusEffect), "UpdateStatusEffect", new[] { typeof(float) })]
    internal static class FixTravelPausePatch
    {
        // No time passes for the local player's effects while teleporting.
        private static void Prefix(StatusEffect __instance, ref float __0)
        {
            if (!GameFixes.TravelHold) return;
            // Only status effects belonging to the player captured by Travel get a zero time step;
            // effects on every other character advance normally.
            if (ReferenceEquals(__instance.m_character, GameFixes.TravelWho)) __0 = 0f;
        }
    }

    [HarmonyPatch(typeof(Plant), "SUpdate")]
    internal static class FixPlantPatch
    {
        private static readonly FieldRef<Plant, float> Due = GameFixes.Ref<Plant, float>("m_updateTime");

        private static void Prefix(Plant __instance, float __0)
        {
            // When the passed time is later than the plant's stored m_updateTime, the stored value
            // is moved forward to it.
            if (!GameFixes.PlantsOn || Due == null) return;
            ref float due = ref Due(__instance);
            if (__0 > due) due = __0;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "SlowUpdate")]
    internal static class FixGroundMergePatch
    {
        // Marks the item as already stacked for this call only, and restores the
        // flag afterwards.
        private static void Prefix(ItemDrop __instance, out bool __state)
        {
            // __state carries to the Postfix whether this call set the flag, so only a flag set
            // here is cleared afterwards.
            __state = false;
            if (!GameFixes.FishOn || GameFixes.MergeAllowed || GameFixes.Stacked == null) return;
            ref bool done = ref GameFixes.Stacked(__instance);
            // A flag that was already true is left alone, and the Postfix then leaves it true.
            if (done) return;
            done = true;
            __state = true;
        }

        private static void Postfix(ItemDrop __instance, bool __state)
        {
            // Restores false only when the Prefix set the flag, so between calls the flag keeps
            // the value it had before.
            if (__state && GameFixes.Stacked != null && __instance != null)
                GameFixes.Stacked(__instance) = false;
        }
    }
}
