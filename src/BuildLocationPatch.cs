using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Relaxes the no-build zones when the matching options are on. Points above 3000 metres
    /// (dungeon interiors) are freed by the dungeon option alone. Otherwise every no-build
    /// location that contains the point must be a trader, a boss altar or a forge location
    /// whose option is enabled; a single other location keeps the vanilla refusal.
    /// </summary>
    [HarmonyPatch(typeof(Location), nameof(Location.IsInsideNoBuildLocation))]
    internal static class BuildLocationPatch
    {
        /// <summary>
        /// Read by reflection because the list is not public; when the field is absent the postfix
        /// leaves the vanilla result alone.
        /// </summary>
        private static readonly System.Reflection.FieldInfo AllField =
                HarmonyLib.AccessTools.Field(typeof(Location), "s_allLocations");

        static void Postfix(Vector3 point, ref bool __result)
        {
            // Only a refusal can be relaxed, and a null entry means the config is not bound yet,
            // so nothing is changed.
            if (!__result || Cfg.BuildDungeon == null) return;

            // The height test comes before the location scan, so any point above 3000 m is freed
            // even when no location option is on.
            if (Cfg.BuildDungeon.Value && point.y > 3000f)
            {
                __result = false;
                return;
            }

            bool forge = Cfg.BuildForge != null && Cfg.BuildForge.Value;
            if (!Cfg.BuildTraders.Value && !Cfg.BuildBossAltars.Value && !forge) return;

            // A missing or unreadable list keeps the vanilla refusal.
            List<Location> all = AllField != null ? AllField.GetValue(null) as List<Location> : null;
            if (all == null) return;

            bool overlap = false;

            // The kind of each location is cached, so the loop stays cheap.
            for (int i = 0; i < all.Count; i++)
            {
                Location loc = all[i];
                if (loc == null || !loc.m_noBuild || !loc.IsInside(point, 0f, true)) continue;

                // Set only for no-build locations that contain the point; if none match, the
                // refusal came from something else and is kept.
                overlap = true;
                int kind = KindOf(loc);

                bool keep = (kind == Kind_Trader && Cfg.BuildTraders.Value)
                         || (kind == Kind_Boss && Cfg.BuildBossAltars.Value)
                         || (kind == Kind_Forge && forge);
                // One location that is not allowed keeps the whole refusal, even if other
                // overlapping locations are allowed.
                if (!keep) return;
            }

            // A refusal is lifted only when at least one allowed location was found and every
            // overlapping one was allowed.
            if (overlap) __result = false;
        }

        private const int Kind_None = 0, Kind_Trader = 1, Kind_Boss = 2, Kind_Forge = 3;

        /// <summary>
        /// Prefab name fragments used to classify a location.
        /// </summary>
        private static readonly string[] Bosses =
                { "eikthyrnir", "gdking", "bonemass", "dragonqueen", "goblinking", "faderlocation", "starttemple" };

        private static readonly string[] Traders = { "haldor", "hildir", "bogwitch", "trader", "vendor" };

        private static readonly Dictionary<int, int> Kind = new Dictionary<int, int>();

        private static int _forgeVersion = -1;

        private static int KindOf(Location loc)
        {
            // Unclassified results are cached too. When the forge rules change, those are
            // dropped once so the forge check can answer again.
            if (_forgeVersion != ForgeRules.Version)
            {
                _forgeVersion = ForgeRules.Version;
                List<int> stale = null;
                // Only the unclassified entries are dropped, because trader and boss results do
                // not depend on the forge rules.
                foreach (var kv in Kind) if (kv.Value == Kind_None) (stale ?? (stale = new List<int>())).Add(kv.Key);
                if (stale != null) for (int i = 0; i < stale.Count; i++) Kind.Remove(stale[i]);
            }

            // Keyed by instance id, so one prefab name can be classified several times, once for
            // each placed location.
            int id = loc.GetInstanceID();
            int cached;
            if (Kind.TryGetValue(id, out cached)) return cached;

            string name = Utils.GetPrefabName(loc.gameObject).ToLowerInvariant();
            // The order sets priority: a name that matches both lists counts as a trader, and the
            // forge check runs only for names matching neither list.
            cached = Contains(name, Traders) ? Kind_Trader
                   : Contains(name, Bosses) ? Kind_Boss
                   : ForgeRules.InLocation(loc) ? Kind_Forge
                   : Kind_None;

            // Keep the cache bounded.
            if (Kind.Count > 4096) Kind.Clear();
            Kind[id] = cached;
            return cached;
        }

        private static bool Contains(string name, string[] keys)
        {
            // This is an ordinal substring match on the lowercased name, so a fragment such as
            // "trader" also matches longer prefab names.
            for (int i = 0; i < keys.Length; i++) if (name.Contains(keys[i])) return true;
            return false;
        }
    }
}
