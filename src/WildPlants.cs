/*
 * Lets the Cultivator place a fixed list of vanilla pickable plants by turning each prefab into a
 * build piece. AddTo receives the Cultivator's table and the caller's list of added prefabs. It
 * checks that each listed plant has a respawning Pickable that yields an item, prepares it once,
 * and appends it to both the table and the list. Prepare adds a Piece priced in the plant's own
 * item and copies category and place effect from sapling_carrot when that exists. Bush entries are
 * recorded as starting empty, and WildPlantPlaced reads that record to put a newly placed bush
 * into its picked state.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;



namespace UltimateQOL;



/* Extra source: pickable vanilla plant; no save data. */
internal static class WildPlants {
    private struct Wild {
        /// <summary>
        /// StartEmpty bushes cost exactly BaseCost; the others cost at least one more than a single
        /// pick yields.
        /// </summary>
        internal string Prefab; internal int BaseCost; internal bool StartEmpty;
        internal Wild(string prefab, int cost, bool empty)
            { Prefab = prefab; BaseCost = cost; StartEmpty = empty; }
    }
    private static readonly Wild[] List = { new Wild("RaspberryBush", 5, true),
        new Wild("BlueberryBush", 5, true), new Wild("CloudberryBush", 5, true),
        new Wild("Pickable_Mushroom", 3, false), new Wild("Pickable_Mushroom_yellow", 3, false),
        new Wild("Pickable_Mushroom_blue", 3, false), new Wild("Pickable_Thistle", 3, false),
        new Wild("Pickable_Dandelion", 3, false) };
    /// <summary>
    /// Names of prefabs this code has given a Piece; the checks are by name, so they hold across
    /// repeated AddTo calls.
    /// </summary>
    private static readonly HashSet<string> Prepared = new HashSet<string>(StringComparer.Ordinal);
    private static readonly HashSet<string> EmptyOnPlant = new HashSet<string>(StringComparer.Ordinal);

    internal static bool StartsEmpty(string prefabName) { return EmptyOnPlant.Contains(prefabName); }

    internal static void AddTo(ZNetScene scene, PieceTable cultivator, List<GameObject> added) {
        if (scene == null || cultivator == null) return;
        Piece template = null;
        GameObject templatePrefab = scene.GetPrefab("sapling_carrot");
        if (templatePrefab != null) template = templatePrefab.GetComponent<Piece>();
        for (int index = 0; index < List.Length; index++) {
            GameObject prefab = scene.GetPrefab(List[index].Prefab);
            // Plants already on the table are skipped, so repeated polls add nothing twice.
            if (prefab == null || cultivator.m_pieces.Contains(prefab)) continue;
            Pickable pick = prefab.GetComponent<Pickable>();
            // Plants that never respawn are skipped.
            if (pick == null || pick.m_itemPrefab == null || pick.m_respawnTimeMinutes <= 0f) continue;
            ItemDrop item = pick.m_itemPrefab.GetComponent<ItemDrop>();
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) continue;
            if (!Prepare(prefab, pick, item, List[index], template)) continue;
            cultivator.m_pieces.Add(prefab);
            added.Add(prefab);
        }
    }

    /* Turns the pickable prefab into a cultivator piece paid with its own item. */
    private static bool Prepare(GameObject prefab, Pickable pick, ItemDrop item, Wild wild, Piece template) {
        Piece piece = prefab.GetComponent<Piece>();
        if (piece == null) {
            // A name already prepared whose prefab now lacks a Piece is not prepared a second
            // time.
            if (Prepared.Contains(prefab.name)) return false;
            piece = prefab.AddComponent<Piece>();
        } else if (!Prepared.Contains(prefab.name)) {
            /* A Piece this code did not add is left alone. */
            return false;
        }
        Prepared.Add(prefab.name);
        int fallback = pick.m_amount;
        if (!pick.m_dontScale && Game.instance != null) {
            try {
                // With m_amount 1, ScaleDrops returning 4 and m_minAmountScaled 1, fallback is 4,
                // so a mushroom costs max(3, 5) = 5; if scaling throws, fallback becomes three
                // times m_amount.
                fallback = Mathf.Max(pick.m_minAmountScaled, Game.instance.ScaleDrops(pick.m_itemPrefab, pick.m_amount));
            } catch { fallback = pick.m_amount * 3; }
        }
        /* Planting costs more than one pick yields. */
        int cost = wild.StartEmpty ? wild.BaseCost : Mathf.Max(wild.BaseCost, fallback + 1);
        piece.m_name = item.m_itemData.m_shared.m_name;
        piece.m_description = Translation.T(wild.StartEmpty ? "fm_wild_bush_desc" : "fm_wild_desc");
        piece.m_icon = item.m_itemData.GetIcon();
        piece.m_enabled = true;
        // A single requirement paid in the plant's own item and not refunded; combined with
        // m_canBeRemoved false, the planted piece cannot be taken back.
        piece.m_resources = new Piece.Requirement[1];
        piece.m_resources[0] = new Piece.Requirement { m_resItem = item, m_amount = cost, m_recover = false };
        piece.m_canBeRemoved = false;
        piece.m_targetNonPlayerBuilt = false;
        piece.m_randomTarget = false;
        piece.m_primaryTarget = false;
        // Placement is on ground only, not limited to cultivated soil, never in water, and under
        // no biome restriction.
        piece.m_groundPiece = true; piece.m_groundOnly = true;
        piece.m_cultivatedGroundOnly = false;
        piece.m_noInWater = true; piece.m_onlyInBiome = Heightmap.Biome.None;
        if (template != null) { piece.m_category = template.m_category; piece.m_placeEffect = template.m_placeEffect; }
        // Only bush entries are marked to start in the picked state.
        if (wild.StartEmpty) EmptyOnPlant.Add(prefab.name);
        return true;
    }
}

/* A freshly planted bush starts in its picked state. */
[HarmonyPatch(typeof(Piece), "SetCreator")]
internal static class WildPlantPlaced {
    private static readonly FieldInfo PickedTime = AccessTools.Field(typeof(Pickable), "m_pickedTime");
    private static void Postfix(Piece __instance) {
        try {
            if (__instance == null || Cfg.ExtraCultivatorPlants == null || !Cfg.ExtraCultivatorPlants.Value) return;
            // Drops the "(Clone)" suffix that instances carry so the name matches the recorded
            // prefab names.
            string prefab = __instance.gameObject.name.Replace("(Clone)", "").Trim();
            if (!WildPlants.StartsEmpty(prefab)) return;
            Pickable pick = __instance.GetComponent<Pickable>();
            if (pick == null) return;
            /* Mark picked, then copy the stored pick time onto the component. */
            pick.SetPicked(true);
            ZNetView view = pick.GetComponent<ZNetView>();
            // Only the owner with a valid view copies the ZDO's stored pick time, using 0 when
            // none is stored.
            if (PickedTime != null && view != null && view.IsValid() && view.IsOwner())
                PickedTime.SetValue(pick, view.GetZDO().GetLong(ZDOVars.s_pickedTime, 0));
        } catch (Exception ex) { Plugin.Warn("Planted bush: " + ex.Message); }
    }
}
