/*
 * Decides which items the game refuses in portals may travel anyway once the bosses tied to them
 * are defeated. Init builds Groups and an item-id table from fixed id lists. MayTravel derives a
 * lowercase id through IdOf and checks each required boss, and AllowsAll applies that check to a
 * whole inventory. Until Init has run the table is empty, so no gated item passes.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    // 传送道具须击败对应的boss
    internal static class BossPortal
    {
        // 永远阻止传送的道具的工具等级
        const int AlwaysBlockedToolTier = 1000;

        // 各bos对应的道具
        internal sealed class Group
        {
            internal BossInfo[] Required;
            /// <summary>
            /// Ids are in the lowercase form that IdOf produces.
            /// </summary>
            internal string[] ItemIds;
        }

        internal static readonly List<Group> Groups = new List<Group>();
        /// <summary>
        /// An item id missing from this table is never released by MayTravel.
        /// </summary>
        private static readonly Dictionary<string, BossInfo[]> ItemRequirements
            = new Dictionary<string, BossInfo[]>();

        /// <summary>
        /// This is keyed by shared item data, and only ids taken from a drop prefab are stored.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, string> IdCache
            = new Dictionary<ItemDrop.ItemData.SharedData, string>();

        // build the boss ⇄ portal-item pairings
        internal static void Init()
        {
            // Clearing first keeps a repeated Init from adding duplicate groups.
            Groups.Clear();
            ItemRequirements.Clear();

            BossInfo elder = BossRules.ByKey("TheElder");                 // 森林
            BossInfo moder = BossRules.ByKey("Moder");                    // 近山
            BossInfo yagluth = BossRules.ByKey("Yagluth");                // 平原

            Map(new[] { elder }, "copper", "copperore", "copperscrap",
                                 "tin", "tinore", "bronze", "bronzescrap");
            Map(new[] { BossRules.ByKey("Bonemass") },
                "iron", "ironore", "ironscrap", "ironpit");
            Map(new[] { moder }, "silver", "silverore", "dragonegg");
            Map(new[] { yagluth }, "blackmetal", "blackmetalscrap");
            Map(new[] { BossRules.ByKey("TheQueen") },
                "mechanicalspring", "dvergrneedle");
            Map(new[] { BossRules.ByKey("Fader") },
                "flametal", "flametalore", "flametalnew",
                "flametalorenew", "charredcogwheel");
            Map(new[] { BossRules.ByKey("Kall") }, "gold", "goldore");

            // Each chest id requires both its miniboss and a main boss.
            Map(new[] { Miniboss("Brenna", "bosshildir1"), elder }, "chest_hildir1");
            Map(new[] { Miniboss("Geirrhafa", "bosshildir2"), moder }, "chest_hildir2");
            Map(new[] { Miniboss("Zil & Thungr", "bosshildir3"), yagluth }, "chest_hildir3");
        }

        private static BossInfo Miniboss(string name, string defeatKey)
        {
            // Registers the defeat key for tracking and returns a BossInfo with no hints, known
            // only by its name and that key.
            BossProgress.Track(defeatKey);
            return new BossInfo
            {
                Key = name,
                FallbackName = name,
                PrefabHints = BossRules.NoHints,
                LocTokens = BossRules.NoHints,
                ItemHints = BossRules.NoHints,
                DefeatKeys = new[] { defeatKey },
            };
        }

        private static void Map(BossInfo[] required, params string[] itemIds)
        {
            // If any boss could not be resolved, the whole group is dropped. Its items then have
            // no entry and stay blocked.
            if (System.Array.IndexOf(required, null) >= 0) return;
            for (int i = 0; i < itemIds.Length; i++)
                ItemRequirements[itemIds[i]] = required;
            Groups.Add(new Group { Required = required, ItemIds = itemIds });
        }

        internal static bool Released(Group g)
        {
            for (int i = 0; i < g.Required.Length; i++)
                if (!BossRules.IsDefeated(g.Required[i])) return false;
            return true;
        }

        // 背包内每件道具都可传送时才放行
        internal static bool AllowsAll(Inventory inventory)
        {
            // A null inventory is refused. With the portal-all option on, everything passes. With
            // the portal rule off, nothing is widened. An empty item list passes.
            if (inventory == null) return false;
            if (AllItems) return true;
            if (!BossRules.PortalRule) return false;
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null) return false;
            for (int i = 0; i < items.Count; i++)
                if (!MayTravel(items[i])) return false;
            return true;
        }

        internal static bool AllItems
        {
            get { return Cfg.BgPortalAll != null && Cfg.BgPortalAll.Value; }
        }

        internal static bool MayTravel(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return true;
            if (AllItems) return true;
            // This tool-tier block comes after the portal-all switch but before the game's own
            // teleportable flag. Items at tier 1000 or above therefore stay blocked even when the
            // game allows them.
            if (item.m_shared.m_toolTier >= AlwaysBlockedToolTier) return false;
            if (item.m_shared.m_teleportable) return true;

            BossInfo[] required;
            if (!ItemRequirements.TryGetValue(IdOf(item), out required)) return false;
            for (int i = 0; i < required.Length; i++)
                if (!BossRules.IsDefeated(required[i])) return false;
            return true;
        }

        private static string IdOf(ItemDrop.ItemData item)
        {
            string cachedId;
            if (IdCache.TryGetValue(item.m_shared, out cachedId)) return cachedId;

            string id = "";
            GameObject prefab = item.m_dropPrefab;
            if (prefab != null) id = prefab.name;
            else if (!string.IsNullOrEmpty(item.m_shared.m_name))
            {
                id = item.m_shared.m_name;
                // Without a drop prefab, the shared name is used minus its $item_ prefix, so
                // $item_copper gives copper.
                if (id.StartsWith("$item_",
                                  System.StringComparison.OrdinalIgnoreCase))
                    id = id.Substring(6);
            }
            int paren = id.IndexOf('(');
            // Cuts a parenthesised suffix, so Copper(Clone) becomes Copper and then copper. A
            // paren at index 0 is left in place.
            if (paren > 0) id = id.Substring(0, paren);
            id = id.Trim().ToLowerInvariant();

            // Empty ids and ids taken from the name are not cached, so they are recomputed on
            // every call.
            if (id.Length > 0 && prefab != null) IdCache[item.m_shared] = id;
            return id;
        }
    }
}
