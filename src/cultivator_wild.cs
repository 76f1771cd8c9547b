/*
 * Turns selected wild bushes and forage plants into cultivator pieces whose cost is paid in their
 * own harvested item. AddTo runs the List through PrepareWild, which adds and fills a Piece on
 * each usable prefab and records its name in Prepared and, for bushes, in EmptyOnPlant. The later
 * patches read those sets. RefreshBiomes runs before each placement ghost and sets or clears each
 * prepared piece's biome limit. The removal patch keeps creator-less copies unremovable, and the
 * SetCreator patch marks a freshly placed bush as already picked. All of them act only on names
 * PrepareWild has recorded, so AddTo must run first.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Cultivator extras: wild berry bushes and small forage plants, paid for with their own harvest.
    // Picked spots refill through the normal respawn timer.
    internal static class WildPlants
    {
        /// <summary>
        /// One plantable entry: the prefab name, the base cost in harvested items, and whether a
        /// placed copy starts picked.
        /// </summary>
        private struct Wild
        {
            internal string Prefab;
            internal int BaseCost;
            internal bool StartEmpty;

            internal Wild(string prefab, int cost, bool empty)
            {
                Prefab = prefab;
                BaseCost = cost;
                StartEmpty = empty;
            }
        }

        /// <summary>
        /// AddTo and RefreshBiomes walk this array in order, and any entry whose prefab is missing
        /// from the scene is skipped.
        /// </summary>
        private static readonly Wild[] List =
        {
            new Wild("RaspberryBush", 5, true),
            new Wild("BlueberryBush", 5, true),
            new Wild("CloudberryBush", 5, true),
            new Wild("Pickable_Mushroom", 3, false),         // MushroomRed
            new Wild("Pickable_Mushroom_yellow", 3, false),   // MushroomYellow
            new Wild("Pickable_Mushroom_blue", 3, false),     // MushroomBlue
            new Wild("Pickable_Thistle", 3, false),
            new Wild("Pickable_Dandelion", 3, false),
            new Wild("Pickable_Fiddlehead", 3, false),
            new Wild("Pickable_SmokePuff", 3, false),
            new Wild("LingonberryBush", 5, true)
        };

        // Used when the world's vegetation list has no enabled entry for the plant.
        private static readonly Dictionary<string, Heightmap.Biome> Fallback =
            new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal)
            {
                { "RaspberryBush", Heightmap.Biome.Meadows },
                { "BlueberryBush", Heightmap.Biome.BlackForest },
                { "CloudberryBush", Heightmap.Biome.Plains },
                { "Pickable_Mushroom", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest },
                { "Pickable_Dandelion", Heightmap.Biome.Meadows },
                { "Pickable_Thistle", Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest },
                { "Pickable_Mushroom_yellow", Heightmap.Biome.Swamp | Heightmap.Biome.BlackForest },
                { "Pickable_Fiddlehead", Heightmap.Biome.AshLands },
                { "Pickable_SmokePuff", Heightmap.Biome.AshLands },
                { "LingonberryBush", Heightmap.Biome.Mountain | Heightmap.Biome.DeepNorth }
            };

        // Entries whose biome is fixed regardless of the vegetation list.
        private static readonly Dictionary<string, Heightmap.Biome> Forced =
            new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal)
            {
                { "Pickable_Mushroom_blue", Heightmap.Biome.BlackForest }
            };

        /// <summary>
        /// Biome masks from OwnBiome, keyed by prefab name. Entries are stored only while the
        /// world's vegetation list is loaded, so an answer taken from Fallback alone is worked out
        /// again on a later call.
        /// </summary>
        private static readonly Dictionary<string, Heightmap.Biome> OwnCache =
            new Dictionary<string, Heightmap.Biome>(StringComparer.Ordinal);

        // Names this mod turned into Pieces, kept apart from names that already were Pieces.
        private static readonly HashSet<string> Prepared = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Names of prepared StartEmpty entries; the SetCreator patch checks this set to start a
        /// placed copy as picked.
        /// </summary>
        private static readonly HashSet<string> EmptyOnPlant =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Expects the prefab name without the "(Clone)" suffix, as the SetCreator patch passes it.
        /// </summary>
        internal static bool StartsEmpty(string prefabName)
        {
            return EmptyOnPlant.Contains(prefabName);
        }

        /// <summary>
        /// Adds each usable List entry to the cultivator's piece table and also appends it to
        /// added. An entry is skipped if the scene lacks it, the table already holds it, it has no
        /// Pickable with an item and a positive respawn time, its item lacks shared data, or
        /// PrepareWild refuses it. A null scene or table adds nothing.
        /// </summary>
        internal static void AddTo(ZNetScene scene, PieceTable cultivator, List<GameObject> added)
        {
            if (scene == null || cultivator == null)
            {
                return;
            }

            // Copy category/placement settings from the vanilla entry so these sit with the other
            // cultivator pieces.
            Piece template = null;
            // If the carrot sapling is missing, template stays null and the prepared pieces keep
            // their default category and place effect.
            GameObject vanilla = scene.GetPrefab("sapling_carrot");
            if (vanilla != null)
            {
                template = vanilla.GetComponent<Piece>();
            }

            for (int i = 0; i < List.Length; i++)
            {
                Wild wild = List[i];
                GameObject prefab = scene.GetPrefab(wild.Prefab);
                // The Contains check keeps a repeated call from adding the same prefab twice to
                // one table.
                if (prefab == null || cultivator.m_pieces.Contains(prefab))
                {
                    continue;
                }

                Pickable pick = prefab.GetComponent<Pickable>();
                // A positive respawn time is required because a picked spot refills only through
                // that timer.
                if (pick == null || pick.m_itemPrefab == null || pick.m_respawnTimeMinutes <= 0f)
                {
                    continue;
                }

                ItemDrop item = pick.m_itemPrefab.GetComponent<ItemDrop>();
                if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
                {
                    continue;
                }

                // Skip anything that already was a Piece before this mod touched it.
                if (!PrepareWild(prefab, pick, item, wild, template))
                {
                    continue;
                }

                cultivator.m_pieces.Add(prefab);
                added.Add(prefab);
            }
        }

        // True for pickable plants this mod turned into Pieces.
        internal static bool IsWildPiece(Piece piece)
        {
            if (piece == null || Prepared.Count == 0 || piece.GetComponent<Pickable>() == null)
            {
                return false;
            }

            // Placed instances carry a "(Clone)" suffix; stripping it gives the prefab name stored
            // in Prepared.
            string name = piece.gameObject.name.Replace("(Clone)", "").Trim();
            return Prepared.Contains(name);
        }

        /// <summary>
        /// Resolves a biome mask in three steps. A Forced entry wins outright, then a cached answer
        /// is used, and otherwise the code ORs m_biome over every enabled vegetation entry with
        /// exactly this prefab name. If that scan finds nothing, Fallback supplies the mask, and a
        /// name in neither table gives 0. Example: enabled entries in Meadows and in BlackForest
        /// give Meadows | BlackForest.
        /// </summary>
        private static Heightmap.Biome OwnBiome(string name)
        {
            Heightmap.Biome forced;
            if (Forced.TryGetValue(name, out forced))
            {
                return forced;
            }

            Heightmap.Biome cached;
            if (OwnCache.TryGetValue(name, out cached))
            {
                return cached;
            }

            Heightmap.Biome found = 0;
            ZoneSystem zones = ZoneSystem.instance;
            bool trust = zones != null && zones.m_vegetation != null && zones.m_vegetation.Count > 0;
            if (trust)
            {
                for (int i = 0; i < zones.m_vegetation.Count; i++)
                {
                    ZoneSystem.ZoneVegetation veg = zones.m_vegetation[i];
                    if (veg == null || !veg.m_enable || veg.m_prefab == null ||
                        veg.m_prefab.name != name)
                    {
                        continue;
                    }

                    found |= veg.m_biome;
                }
            }

            if (found == 0 && !Fallback.TryGetValue(name, out found))
            {
                found = 0;
            }

            // Without the vegetation list the answer came from Fallback, so it is not cached and
            // is looked up again once the world has loaded.
            if (trust)
            {
                OwnCache[name] = found;
            }

            return found;
        }

        // Vegetation only loads with the world, so the biome limit is set lazily and cached only
        // once the vegetation list is available.
        internal static void RefreshBiomes(ZNetScene scene)
        {
            if (scene == null || Cfg.ExtraCultivatorPlants == null || !Cfg.ExtraCultivatorPlants.Value)
            {
                return;
            }

            // With WildPlantsOwnBiome off, each prepared piece gets Biome.None, the same value
            // PrepareWild sets; with it on, the piece gets the OwnBiome mask. Only names in
            // Prepared whose prefab still has a Piece are touched.
            bool owner = Cfg.WildPlantsOwnBiome != null && Cfg.WildPlantsOwnBiome.Value;
            for (int i = 0; i < List.Length; i++)
            {
                string name = List[i].Prefab;
                if (!Prepared.Contains(name))
                {
                    continue;
                }

                GameObject prefab = scene.GetPrefab(name);
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null)
                {
                    continue;
                }

                piece.m_onlyInBiome = owner ? OwnBiome(name) : Heightmap.Biome.None;
            }
        }

        /// <summary>
        /// Makes the prefab a cultivator piece and returns true, or returns false and changes
        /// nothing. A prefab without a Piece gets one and is recorded, unless it was recorded
        /// before. A prefab that already has a Piece is redone only if its name is in Prepared, so
        /// Pieces from other sources are never rewritten.
        /// </summary>
        private static bool PrepareWild(GameObject prefab, Pickable pick, ItemDrop item,
            Wild wild, Piece template)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                // Prepared once already and lost its Piece since; leave it alone.
                if (Prepared.Contains(prefab.name))
                {
                    return false;
                }

                piece = prefab.AddComponent<Piece>();
            }
            else if (!Prepared.Contains(prefab.name))
            {
                // Already a Piece from elsewhere, so leave it.
                return false;
            }

            Prepared.Add(prefab.name);

            // Match what one harvest yields.
            int picks = pick.m_amount;
            if (!pick.m_dontScale && Game.instance != null)
            {
                try
                {
                    picks = Mathf.Max(pick.m_minAmountScaled, Game.instance.ScaleDrops(pick.m_itemPrefab, pick.m_amount));
                }
                catch
                {
                    picks = pick.m_amount * 3;
                }
            }

            // Bushes cost exactly BaseCost; other plants cost at least one more than one harvest
            // yields. Example: BaseCost 3 with picks 1 gives max(3, 2) = 3, and with picks 4 it
            // gives 5.
            int cost = wild.StartEmpty ? wild.BaseCost : Mathf.Max(wild.BaseCost, picks + 1);

            // Name and icon come from the harvested item, and the description comes from one of
            // two translation keys, chosen by StartEmpty.
            piece.m_name = item.m_itemData.m_shared.m_name;
            piece.m_description = Translation.T(wild.StartEmpty ? "fm_wild_bush_desc" : "fm_wild_desc");
            piece.m_icon = item.m_itemData.GetIcon();
            piece.m_enabled = true;

            // Not recoverable, matching dandelion/sapling: picking back up never refunds.
            piece.m_resources = new Piece.Requirement[]
            {
                new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = cost,
                    m_recover = false
                }
            };

            // These settings make the piece removable, ground-only and not placeable in water. The
            // biome limit starts at None until RefreshBiomes sets it.
            piece.m_canBeRemoved = true;
            piece.m_targetNonPlayerBuilt = false;
            piece.m_randomTarget = false;
            piece.m_primaryTarget = false;
            piece.m_groundPiece = true;
            piece.m_groundOnly = true;
            piece.m_cultivatedGroundOnly = false;       // grows on plain ground, not just tilled soil
            piece.m_noInWater = true;
            piece.m_onlyInBiome = Heightmap.Biome.None;
            if (template != null)
            {
                piece.m_category = template.m_category;
                piece.m_placeEffect = template.m_placeEffect;
            }

            if (wild.StartEmpty)
            {
                EmptyOnPlant.Add(prefab.name);
            }

            return true;
        }
    }

    // Wild plants without a creator (world-spawned copies) stay unremovable.
    [HarmonyPatch(typeof(Piece), "CanBeRemoved")]
    internal static class WildPlantRemoval
    {
        /// <summary>
        /// Can only turn a true result into false. For a piece this mod prepared whose creator id
        /// is 0, removal is refused; a copy placed by a player keeps the game's answer.
        /// </summary>
        private static void Postfix(Piece __instance, ref bool __result)
        {
            if (!__result || !WildPlants.IsWildPiece(__instance))
            {
                return;
            }

            if (__instance.GetCreator() == 0L)
            {
                __result = false;
            }
        }
    }

    // Refreshes the biome limit of the wild plant pieces whenever a placement ghost is set up.
    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    internal static class WildPlantBiomeGhost
    {
        /// <summary>
        /// Runs before the ghost is built, so its biome limit follows the current config and
        /// vegetation data. An exception is logged rather than passed into the game's placement
        /// code.
        /// </summary>
        private static void Prefix()
        {
            try
            {
                WildPlants.RefreshBiomes(ZNetScene.instance);
            }
            catch (Exception ex)
            {
                Plugin.Warn("Wild plant biome: " + ex.Message);
            }
        }
    }

    // A planted bush starts picked; the owner copies the stored pick time into the local field.
    [HarmonyPatch(typeof(Piece), "SetCreator")]
    internal static class WildPlantPlaced
    {
        /// <summary>
        /// Reflection handle for Pickable's m_pickedTime. If the field is not found it is null, and
        /// only SetPicked runs.
        /// </summary>
        private static readonly System.Reflection.FieldInfo PickedTime =
            AccessTools.Field(typeof(Pickable), "m_pickedTime");

        private static void Postfix(Piece __instance)
        {
            try
            {
                if (__instance == null || Cfg.ExtraCultivatorPlants == null ||
                    !Cfg.ExtraCultivatorPlants.Value)
                {
                    return;
                }

                // The clone suffix is stripped to match the names in EmptyOnPlant, so only
                // StartEmpty bushes go on past this check.
                string name = __instance.gameObject.name.Replace("(Clone)", "").Trim();
                if (!WildPlants.StartsEmpty(name))
                {
                    return;
                }

                Pickable pick = __instance.GetComponent<Pickable>();
                if (pick == null)
                {
                    return;
                }

                // Marks the new bush as picked, so it has no harvest until its respawn time
                // passes.
                pick.SetPicked(true);

                ZNetView view = pick.GetComponent<ZNetView>();
                // Only the owner of a valid network view copies the ZDO's stored picked time (0 if
                // unset) into the private field; other clients keep just the SetPicked result.
                if (PickedTime != null && view != null && view.IsValid() && view.IsOwner())
                {
                    PickedTime.SetValue(pick, view.GetZDO().GetLong(ZDOVars.s_pickedTime, 0L));
                }
            }
            catch (Exception ex)
            {
                Plugin.Warn("Planted bush: " + ex.Message);
            }
        }
    }
}
