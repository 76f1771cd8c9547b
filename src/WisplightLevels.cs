/*
 * Every two seconds, when the object database or the config version has changed, finds the
 * Demister item and its recipe, saves their original maximum quality and costs, and then either
 * restores them or raises the maximum quality and adds per-level upgrade costs from the config.
 * While the light is active, a status effect patch calls Range, which finds the level of the
 * wisplight the player carries and scales the light's force fields by it. A third patch sets the
 * station level the recipe asks for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

/// <summary>
/// The wisplight can be taken on into a better one. Each upgrade adds a level to it,
/// which brightens the light.
/// </summary>
internal static class WisplightLevels
{
    private const string Prefab = "Demister";

    /// <summary>
    /// Starts below any real version, so the first Tick after a reset always applies.
    /// </summary>
    private static int _version = int.MinValue;
    private static ObjectDB _db;
    private static float _next;
    /// <summary>
    /// Original maximum quality, put back when the feature is turned off.
    /// </summary>
    private static int _baseQuality = -1;
    private static ItemDrop.ItemData.SharedData _shared;
    private static Recipe _recipe;
    /// <summary>
    /// Original recipe costs, put back when off and copied as the starting cost when on.
    /// </summary>
    private static Piece.Requirement[] _baseResources;
    /// <summary>
    /// Force field instance id to its endRange when first seen, the size every scale starts from.
    /// </summary>
    private static readonly Dictionary<int, float> BaseRange = new Dictionary<int, float>();
    /// <summary>The level and percentage each light was last brightened to, so it is not changed every second.</summary>
    private static readonly Dictionary<int, int> Applied = new Dictionary<int, int>();
    private static readonly Dictionary<int, float> NextLook = new Dictionary<int, float>();

    internal static bool On => Cfg.WispUpgrade != null && Cfg.WispUpgrade.Value;

    internal static bool IsWisplight(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null || _shared == null) return false;
        if (item.m_shared == _shared) return true;
        // A different SharedData also counts when its non-empty name matches by ordinal
        // comparison.
        return !string.IsNullOrEmpty(_shared.m_name)
               && string.Equals(item.m_shared.m_name, _shared.m_name, StringComparison.Ordinal);
    }

    internal static bool IsRecipe(Recipe r) => r != null && _recipe != null && r == _recipe;

    internal static void Tick()
    {
        if (Time.unscaledTime < _next) return;
        _next = Time.unscaledTime + 2f;

        var db = ObjectDB.instance;
        if (db == null) return;
        // A new database instance clears every cached lookup, so the prefab and recipe are found
        // again in it.
        if (db != _db) { _db = db; _shared = null; _recipe = null; _baseResources = null; _baseQuality = -1; _version = int.MinValue; }
        // Applies only when the config version differs from the one last applied.
        if (_version == Cfg.Version) return;
        _version = Cfg.Version;

        try { Apply(db); }
        catch (Exception ex) { Plugin.Warn("Wisplight levels: " + ex.Message); }
    }

    private static void Apply(ObjectDB db)
    {
        if (_shared == null)
        {
            var prefab = db.GetItemPrefab(Prefab);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return;

            _shared = drop.m_itemData.m_shared;
            _baseQuality = _shared.m_maxQuality;

            for (int i = 0; i < db.m_recipes.Count; i++)
            {
                var r = db.m_recipes[i];
                if (r != null && r.m_item == drop) { _recipe = r; _baseResources = r.m_resources; break; }
            }
        }

        // Turning off puts back the saved quality and the original resource array.
        if (!On)
        {
            _shared.m_maxQuality = _baseQuality;
            if (_recipe != null) _recipe.m_resources = _baseResources;
            return;
        }

        // Between 2 and 4 levels, whatever the config says.
        _shared.m_maxQuality = Mathf.Clamp(Cfg.WispLevels.Value, 2, 4);
        if (_recipe == null) return;

        // The starting cost is left alone, and a per level cost is added for the rest
        var resources = new List<Piece.Requirement>();
        if (_baseResources != null)
            for (int i = 0; i < _baseResources.Length; i++)
            {
                var r = _baseResources[i];
                if (r == null) continue;
                // Fresh copies with no per-level amount, so the first craft costs what it did and
                // upgrades cost only the extras.
                resources.Add(new Piece.Requirement
                    { m_resItem = r.m_resItem, m_amount = r.m_amount, m_amountPerLevel = 0, m_recover = r.m_recover });
            }

        var extra = Cfg.WispCost != null ? Cfg.WispCost.Value : "";
        var parts = string.IsNullOrEmpty(extra)
            ? new string[0]
            : extra.Split(new[] { ',' });

        // Each comma-separated entry is a prefab name with an optional amount after a colon. With
        // "A:5, B, C:x", A costs 5 per level, B costs 1, and C costs 1 because x does not parse;
        // names with no prefab are skipped.
        foreach (var part in parts)
        {
            var trimmed = part.Trim();
            var cut = trimmed.IndexOf(':');
            var name = (cut >= 0 ? trimmed.Substring(0, cut) : trimmed).Trim();
            int amount = 1;
            if (cut >= 0 && !int.TryParse(trimmed.Substring(cut + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount)) amount = 1;

            var prefab = name.Length > 0 ? db.GetItemPrefab(name) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;

            // Extras cost nothing for the first craft and 1 to 9999 per level.
            resources.Add(new Piece.Requirement
                { m_resItem = drop, m_amount = 0, m_amountPerLevel = Mathf.Clamp(amount, 1, 9999), m_recover = false });
        }

        // Rebuilt from the saved base each time, so extras are never added twice.
        _recipe.m_resources = resources.ToArray();
    }

    /// <summary>Brightens the glow of a wisplight held by the player.</summary>
    internal static void Range(Character who, GameObject ball)
    {
        if (ball == null || who == null) return;
        var humanoid = who as Humanoid;
        if (humanoid == null) return;

        int id = ball.GetInstanceID();
        float now = Time.unscaledTime;
        // Each light is looked at no more than once a second; the table is emptied past 64 entries
        // to bound its size.
        if (NextLook.TryGetValue(id, out float next) && now < next) return;
        if (NextLook.Count > 64) NextLook.Clear();
        NextLook[id] = now + 1f;

        // Stays 1 when the feature is off, which gives a scale of 1 and returns the fields to
        // their base size.
        int level = 1;
        if (On)
        {
            var inv = humanoid.GetInventory();
            var worn = inv != null ? inv.GetEquippedItems() : null;

            // The first equipped wisplight gives the level, its quality but at least 1.
            if (worn != null)
                for (int i = 0; i < worn.Count; i++)
                    if (IsWisplight(worn[i])) { level = Mathf.Max(1, worn[i].m_quality); break; }

            // In one of the extra slots it is not equipped, so it is looked for there too
            if (level == 1)
            {
                var slot = ExtraSlots.WispInSlot(inv);
                if (IsWisplight(slot)) level = Mathf.Max(1, slot.m_quality);
            }
        }

        int percent = Cfg.WispPercent != null ? Cfg.WispPercent.Value : 25;
        // Packs both values into one number: level 3 at 25% gives 3025.
        int key = level * 1000 + percent;

        // The game calls this every tick, so the spheres are only touched when the level or percentage changes
        int id0 = ball.GetInstanceID();
        if (Applied.TryGetValue(id0, out int done) && done == key) return;
        if (Applied.Count > 64) Applied.Clear();
        Applied[id0] = key;

        // Each level above the first adds the percentage: level 3 at 25% gives 1 + 2 × 25 / 100 =
        // 1.5 times the base range.
        float scale = 1f + Mathf.Max(0, level - 1) * percent / 100f;

        // The glow of the wisplight is the hidden spheres that push tar away.
        // These are what are enlarged, from their own size each time, not from what they were changed to last time
        var fields = ball.GetComponentsInChildren<ParticleSystemForceField>(true);
        for (int i = 0; i < fields.Length; i++)
        {
            var f = fields[i];
            if (f == null) continue;

            int fieldId = f.GetInstanceID();
            if (!BaseRange.TryGetValue(fieldId, out float basic))
            {
                if (BaseRange.Count > 256) BaseRange.Clear();
                // The first endRange seen for a field is kept as its base.
                basic = f.endRange;
                BaseRange[fieldId] = basic;
            }
            f.endRange = basic * scale;
        }
    }
}

/// <summary>Enlarges the glow of a wisplight.</summary>
[HarmonyPatch(typeof(SE_Demister), "UpdateStatusEffect", new[] { typeof(float) })]
internal static class WisplightRangePatch
{
    // Resolved once; when either field is missing, Postfix does nothing.
    private static readonly AccessTools.FieldRef<SE_Demister, GameObject> Ball = Make();
    private static readonly AccessTools.FieldRef<StatusEffect, Character> Owner = MakeOwner();

    private static AccessTools.FieldRef<StatusEffect, Character> MakeOwner()
    {
        try { return AccessTools.Field(typeof(StatusEffect), "m_character") != null ? AccessTools.FieldRefAccess<StatusEffect, Character>("m_character") : null; }
        catch { return null; }
    }

    private static AccessTools.FieldRef<SE_Demister, GameObject> Make()
    {
        try { return AccessTools.Field(typeof(SE_Demister), "m_ballInstance") != null ? AccessTools.FieldRefAccess<SE_Demister, GameObject>("m_ballInstance") : null; }
        catch { return null; }
    }

    private static void Postfix(SE_Demister __instance)
    {
        if (Ball == null || Owner == null) return;
        try { WisplightLevels.Range(Owner(__instance), Ball(__instance)); }
        catch { }
    }
}

/// <summary>The level a wisplight needs depends on how good it is.</summary>
[HarmonyPatch]
internal static class WisplightStationPatch
{
    private static bool Prepare() => TargetMethod() != null;
    private static System.Reflection.MethodBase TargetMethod() =>
        AccessTools.Method(typeof(Recipe), "GetRequiredStationLevel", new[] { typeof(int) });

    private static void Postfix(Recipe __instance, ref int __result)
    {
        if (!WisplightLevels.On || !WisplightLevels.IsRecipe(__instance)) return;
        // The recipe's own minimum station level, at least 1, is returned for every quality,
        // replacing whatever the game worked out.
        __result = Mathf.Max(1, __instance.m_minStationLevel);
    }
}
