using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Megingjord upgrade levels. While the setting is on, the belt's maximum quality is raised to the configured
    /// number of levels and an upgrade-only recipe at the forge is added to the ObjectDB. Each level above the first
    /// adds the carry weight of the MegPerLevel setting (50 by default) to the player wearing the belt. Turning the
    /// setting off restores the belt's original maximum quality and removes the recipe.
    /// </summary>
    internal static class MegingjordLevels
    {
        private const string Prefab = "BeltStrength";
        private const string StationPrefab = "forge";

        private static ObjectDB? _db;
        private static float _next;
        /// <summary>
        /// int.MinValue means never applied. Tick applies again whenever Cfg.Version differs from
        /// it.
        /// </summary>
        private static int _version = int.MinValue;
        private static int _baseQuality = -1;
        /// <summary>
        /// The original maximum is taken once per shared data object. A rebuilt ObjectDB that hands
        /// back the same, already raised object keeps the true original.
        /// </summary>
        private static int _origQuality = 1;
        /// <summary>
        /// Kept for the session and compared case-insensitively, so each bad name is warned about
        /// once.
        /// </summary>
        private static readonly HashSet<string> _warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static ItemDrop? _drop;
        private static ItemDrop.ItemData.SharedData? _shared;
        private static Recipe? _recipe;
        private static ItemDrop.ItemData.SharedData? _origShared;

        internal static bool On => Cfg.MegUpgrade != null && Cfg.MegUpgrade.Value;

        /// <summary>Whether this is the belt, by its shared data or by its name.</summary>
        internal static bool IsBelt(ItemDrop.ItemData? item)
        {
            if (item == null || item.m_shared == null || _shared == null)
                return false;
            if (item.m_shared == _shared)
                return true;
            // The name fallback matches belt items whose shared data is a different object.
            return !string.IsNullOrEmpty(_shared.m_name) && string.Equals(item.m_shared.m_name, _shared.m_name, StringComparison.Ordinal);
        }

        internal static bool IsRecipe(Recipe? r)
        {
            return r != null && _recipe != null && r == _recipe;
        }

        /// <summary>
        /// The setting is clamped to 10..150 per level.
        /// </summary>
        internal static int PerLevel =>
            Cfg.MegPerLevel == null ? 50 : Mathf.Clamp(Cfg.MegPerLevel.Value, RequirementLimit, MaxCarryPerLevel);

        private const int RequirementLimit = 10;
        private const int MaxCarryPerLevel = 150;
        private static int _bonusFrame = -1;
        private static Player? _bonusFor;
        private static float _bonus;

        /// <summary>Every two seconds so the ObjectDB reset at world rebuild is noticed.</summary>
        internal static void Tick()
        {
            // Unscaled time, so the check also runs while the game is paused.
            if (Time.unscaledTime < _next)
                return;
            _next = Time.unscaledTime + 2.0f;
            ObjectDB db = ObjectDB.instance;
            if (db == null)
                return;

            // The recipe and the cached belt belong to the old ObjectDB, so they are dropped.
            if (db != _db)
            {
                _db = db;
                _drop = null;
                _shared = null;
                _recipe = null;
                _baseQuality = -1;
                _version = int.MinValue;
            }

            if (_version == Cfg.Version)
                return;
            try
            {
                // Apply returns false only while the forge is missing, so the work is tried again
                // on the next tick.
                if (Apply(db))
                    _version = Cfg.Version;
            }
            catch (Exception e)
            {
                Plugin.Warn("Megingjord levels: " + e.Message);
                // Marked done anyway, so a failure is not repeated every two seconds until the
                // config changes.
                _version = Cfg.Version;
            }
        }

        private static bool Apply(ObjectDB db)
        {
            if (_shared == null)
            {
                GameObject go = db.GetItemPrefab(Prefab);
                _drop = go != null ? go.GetComponent<ItemDrop>() : null;
                // A game without the belt counts as done. _shared stays null, so the next config
                // change or ObjectDB looks for it again.
                if (_drop == null || _drop.m_itemData == null || _drop.m_itemData.m_shared == null)
                    return true;
                _shared = _drop.m_itemData.m_shared;
                if (_shared != _origShared)
                {
                    _origShared = _shared;
                    _origQuality = _shared.m_maxQuality;
                }
                _baseQuality = _origQuality;
            }

            if (!On)
            {
                // Turning off keeps _recipe, so turning on again adds back the same object.
                _shared.m_maxQuality = _baseQuality;
                if (_recipe != null)
                    db.m_recipes.Remove(_recipe);
                return true;
            }

            if (_recipe == null)
            {
                // The recipe is made once, as an upgrade-only recipe at the forge.
                CraftingStation? station = null;
                GameObject? sp = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(StationPrefab) : null;
                if (sp != null)
                    station = sp.GetComponent<CraftingStation>();
                if (station == null)
                    return false;                                          // the scene may not be loaded yet
                _recipe = ScriptableObject.CreateInstance<Recipe>();
                _recipe.name = "Recipe_UQ_BeltStrength";
                _recipe.m_item = _drop;
                _recipe.m_amount = 1;
                _recipe.m_enabled = true;
                _recipe.m_noCraftOnlyUpgrade = true;
                _recipe.m_craftingStation = station;
                _recipe.m_repairStation = station;
                _recipe.m_minStationLevel = 1;
            }
            // The belt ends with 2 to 4 levels, 4 by default.
            _shared.m_maxQuality = Mathf.Clamp(Cfg.MegLevels != null ? Cfg.MegLevels.Value : 4, 2, 4);
            // The cost is rebuilt on every apply, so an edited cost takes effect.
            _recipe.m_resources = Cost(db);
            // The Contains check keeps the recipe from being added twice.
            if (!db.m_recipes.Contains(_recipe))
                db.m_recipes.Add(_recipe);
            return true;
        }

        /// <summary>
        /// The upgrade cost from the comma separated "Item:amount" list, each amount charged per level (1 when it is
        /// missing or unreadable). Names that are not items of the game are warned about once and skipped.
        /// </summary>
        private static Piece.Requirement[] Cost(ObjectDB db)
        {
            List<Piece.Requirement> list = new List<Piece.Requirement>();
            string csv = Cfg.MegCost != null ? Cfg.MegCost.Value : "";
            foreach (string raw in string.IsNullOrEmpty(csv) ? new string[0] : csv.Split(','))
            {
                string token = raw.Trim();
                int colon = token.IndexOf(':');
                string name = (colon >= 0 ? token.Substring(0, colon) : token).Trim();
                int n = 1;
                // A failed parse leaves n at 0, so it is reset to 1. "Iron" and "Iron:abc" both
                // give 1, and "Iron:0" is raised to 1 below.
                if (colon >= 0 && !int.TryParse(token.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                    n = 1;
                GameObject? go = name.Length > 0 ? db.GetItemPrefab(name) : null;
                ItemDrop? drop = go != null ? go.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    if (name.Length > 0 && _warned.Add(name))
                        Plugin.Warn("Megingjord levels: '" + name + "' in the upgrade cost is not an item of this game and is ignored (check the spelling).");
                    continue;
                }
                list.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = 0,
                    m_amountPerLevel = Mathf.Clamp(n, 1, 9999),
                    m_recover = false
                });
            }
            return list.ToArray();
        }

        /// <summary>The extra carry weight, counted from the equipped belt and once per frame.</summary>
        internal static float Bonus(Player? p)
        {
            if (!On || p == null || _shared == null)
                return 0.0f;
            int frame = Time.frameCount;
            // Cached per frame and player, since the carry weight can be asked for many times in
            // one frame.
            if (frame == _bonusFrame && p == _bonusFor)
                return _bonus;
            _bonusFrame = frame;
            _bonusFor = p;
            // Starts at 1, so having no belt equipped gives no bonus.
            int level = 1;
            Inventory inv = p.GetInventory();
            List<ItemDrop.ItemData>? items = inv != null ? inv.GetAllItems() : null;
            if (items != null)
            {
                foreach (ItemDrop.ItemData? item in items)
                {
                    if (item == null || !item.m_equipped || !IsBelt(item))
                        continue;
                    if (item.m_quality > level)
                        level = item.m_quality;
                }
            }
            // The level is capped by the belt's maximum. For example, quality 3 at 50 per level
            // gives (3 - 1) × 50 = 100.
            _bonus = Mathf.Max(0, Mathf.Min(level, Mathf.Clamp(_shared.m_maxQuality, 1, 4)) - 1) * PerLevel;
            return _bonus;
        }
    }

    /// <summary>Adds the belt level bonus on top of the player's max carry weight.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxCarryWeight))]
    internal static class MegingjordCarryPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            try
            {
                // Exceptions are swallowed, so the game's own carry weight is still returned.
                __result += MegingjordLevels.Bonus(__instance);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The belt's upgrade recipe needs only its own minimum station level (at least 1), whatever the quality.
    /// </summary>
    [HarmonyPatch]
    internal static class MegingjordStationPatch
    {
        private static System.Reflection.MethodBase? TargetMethod()
        {
            return AccessTools.Method(typeof(Recipe), nameof(Recipe.GetRequiredStationLevel), new[] { typeof(int) });
        }

        private static bool Prepare() => TargetMethod() != null;

        private static void Postfix(Recipe __instance, ref int __result)
        {
            if (MegingjordLevels.On && MegingjordLevels.IsRecipe(__instance))
                __result = Mathf.Max(1, __instance.m_minStationLevel);
        }
    }

    /// <summary>
    /// Adds the carry weight the belt's level gives to its tooltip, for levels above the first.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class MegingjordTipPatch
    {
        // __0 is the item and __1 is the quality asked for.
        private static void Postfix(ItemDrop.ItemData __0, int __1, ref string __result)
        {
            try
            {
                if (!MegingjordLevels.On || __result == null || !MegingjordLevels.IsBelt(__0))
                    return;
                // For example, quality 4 at 50 per level shows 150.
                int level = Mathf.Min(Mathf.Max(1, __1), Mathf.Clamp(__0.m_shared.m_maxQuality, 1, 4));
                if (level <= 1)
                    return;
                __result += "\n" + Translation.T("mg_tip", (level - 1) * MegingjordLevels.PerLevel);
            }
            catch
            {
            }
        }
    }
}
