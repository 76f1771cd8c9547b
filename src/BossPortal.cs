/*
 * Lets items that the game marks as non-teleportable pass a portal once the bosses tied to them
 * count as defeated. Init builds Groups and a reverse index from lowercase item id to the bosses
 * it requires. BossRules.ByKey must already resolve keys at that point, because a group with an
 * unresolved boss is dropped. MayTravel judges a single item, and AllowsAll applies it to a whole
 * inventory. The IsTeleportable postfix only ever turns a refusal into permission. The grid
 * postfix hides the no-teleport icon on items MayTravel now allows.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Boss-tied portal rules: items that normally cannot travel are let through once
    // every boss their group requires has been defeated.
    //
    // Runs on Inventory.IsTeleportable, which decides whether the whole inventory may travel.
    internal static class BossPortal
    {
        /// <summary>
        /// Pairs one set of required bosses with its item ids. The same Required array is stored in
        /// ItemRequirements for each of those ids.
        /// </summary>
        internal sealed class Group
        {
            internal BossInfo[] Required; // all must be defeated to release the items
            internal string[] ItemIds;    // lowercase prefab names
        }

        internal static readonly List<Group> Groups = new List<Group>();
        private static readonly Dictionary<string, BossInfo[]> ItemRequirements = new Dictionary<string, BossInfo[]>();

        private const int AlwaysBlockedToolTier = 1000; // items at this tier never travel

        /// <summary>
        /// Both collections are cleared first, so calling Init again rebuilds them without
        /// duplicates. Elder, Moder and Yagluth are looked up once and reused by the chest groups
        /// below.
        /// </summary>
        internal static void Init()
        {
            Groups.Clear();
            ItemRequirements.Clear();

            BossInfo elder = BossRules.ByKey("TheElder");
            BossInfo moder = BossRules.ByKey("Moder");
            BossInfo yagluth = BossRules.ByKey("Yagluth");

            Map(new BossInfo[] { elder }, "copper", "copperore", "copperscrap", "tin", "tinore", "bronze", "bronzescrap");
            Map(new BossInfo[] { BossRules.ByKey("Bonemass") }, "iron", "ironore", "ironscrap", "ironpit");
            Map(new BossInfo[] { moder }, "silver", "silverore", "dragonegg");
            Map(new BossInfo[] { yagluth }, "blackmetal", "blackmetalscrap");
            Map(new BossInfo[] { BossRules.ByKey("TheQueen") }, "mechanicalspring", "dvergrneedle");
            Map(new BossInfo[] { BossRules.ByKey("Fader") }, "flametal", "flametalore", "flametalnew", "flametalorenew", "charredcogwheel");
            Map(new BossInfo[] { BossRules.ByKey("Kall") }, "gold", "goldore");

            // Each chest needs two defeats: its miniboss, tracked by its own key, and a main boss.
            // For example, chest_hildir1 needs bosshildir1 and TheElder.
            Map(new BossInfo[] { Miniboss("Brenna", "bosshildir1"), elder }, "chest_hildir1");
            Map(new BossInfo[] { Miniboss("Geirrhafa", "bosshildir2"), moder }, "chest_hildir2");
            Map(new BossInfo[] { Miniboss("Zil & Thungr", "bosshildir3"), yagluth }, "chest_hildir3");
        }

        /// <summary>
        /// Builds a standalone BossInfo whose only defeat key is defeatKey and whose hint arrays
        /// are empty. Track makes BossProgress accept personal credit for that key.
        /// </summary>
        private static BossInfo Miniboss(string name, string defeatKey)
        {
            // Minibosses count by their own defeat key.
            BossProgress.Track(new string[] { defeatKey });

            BossInfo boss = new BossInfo();
            boss.Key = name;
            boss.FallbackName = name;
            boss.PrefabHints = BossRules.NoHints;
            boss.LocTokens = BossRules.NoHints;
            boss.ItemHints = BossRules.NoHints;
            boss.DefeatKeys = new string[] { defeatKey };
            return boss;
        }

        private static void Map(BossInfo[] required, params string[] itemIds)
        {
            // If any required boss failed to resolve, the whole group is skipped, and its items
            // stay blocked unless the game already lets them travel.
            if (Array.IndexOf(required, null) >= 0) return;

            for (int i = 0; i < itemIds.Length; i++) ItemRequirements[itemIds[i]] = required;
            Groups.Add(new Group { Required = required, ItemIds = itemIds });
        }

        /// <summary>
        /// True only when every required boss is defeated; a group with no requirements counts as
        /// released.
        /// </summary>
        internal static bool Released(Group g)
        {
            for (int i = 0; i < g.Required.Length; i++)
                if (!BossRules.IsDefeated(g.Required[i])) return false;

            return true;
        }

        /// <summary>
        /// AllItems is checked before PortalRule so the travel-everything option works even when
        /// the portal rule is off. A null item list refuses, while an empty inventory is allowed.
        /// </summary>
        internal static bool AllowsAll(Inventory inventory)
        {
            if (inventory == null) return false;
            if (AllItems) return true;                // config lets every item travel
            if (!BossRules.PortalRule) return false;

            var items = inventory.GetAllItems();
            if (items == null) return false;

            for (int i = 0; i < items.Count; i++)
                if (!MayTravel(items[i])) return false;

            return true;
        }

        /// <summary>
        /// A missing config entry reads as off.
        /// </summary>
        internal static bool AllItems { get { return Cfg.BgPortalAll != null && Cfg.BgPortalAll.Value; } }

        /// <summary>
        /// The checks run in a set order. A null item or missing shared data passes. Then the
        /// all-items option applies, then the tier-1000 block, which wins over everything below.
        /// After that the game's own teleportable flag counts, and last the required bosses. An id
        /// with no mapping is refused.
        /// </summary>
        internal static bool MayTravel(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return true;
            if (AllItems) return true;
            if (item.m_shared.m_toolTier >= AlwaysBlockedToolTier) return false;
            if (item.m_shared.m_teleportable) return true;

            BossInfo[] req;
            if (!ItemRequirements.TryGetValue(IdOf(item), out req)) return false;

            for (int i = 0; i < req.Length; i++)
                if (!BossRules.IsDefeated(req[i])) return false;

            return true;
        }

        /// <summary>
        /// For example, a drop prefab named "IronOre(Clone)" becomes "ironore". With no prefab,
        /// "$item_copper" becomes "copper". A "(" at index 0 is not cut off.
        /// </summary>
        private static string IdOf(ItemDrop.ItemData item)
        {
            string id;
            if (IdCache.TryGetValue(item.m_shared, out id)) return id;

            id = "";
            var prefab = item.m_dropPrefab;
            if (prefab != null) id = prefab.name;
            else if (!string.IsNullOrEmpty(item.m_shared.m_name))
            {
                id = item.m_shared.m_name;
                if (id.StartsWith("$item_", StringComparison.OrdinalIgnoreCase)) id = id.Substring(6);
            }

            int paren = id.IndexOf('(');
            if (paren > 0) id = id.Substring(0, paren);
            id = id.Trim().ToLowerInvariant();

            // Only names taken from a loaded prefab are cached.
            if (id.Length > 0 && prefab != null) IdCache[item.m_shared] = id;
            return id;
        }

        private static readonly Dictionary<ItemDrop.ItemData.SharedData, string> IdCache =
            new Dictionary<ItemDrop.ItemData.SharedData, string>();
    }

    [HarmonyPatch(typeof(Inventory), "IsTeleportable")]
    internal static class BossPortalPatch
    {
        /// <summary>
        /// Runs early among IsTeleportable postfixes.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        private static void Postfix(Inventory __instance, ref bool __result)
        {
            // A true result from the game is never taken back, and if AllowsAll throws, the game's
            // refusal stands.
            if (__result) return;
            try
            {
                if (BossPortal.AllowsAll(__instance)) __result = true;
            }
            catch { }
        }
    }

    // Hides the no-teleport mark on items that may travel after all.
    [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
    internal static class BossPortalMarkPatch
    {
        private static readonly FieldInfo NoTeleportField = AccessTools.Field(typeof(InventoryElement), "m_noteleport");

        private static void Postfix(InventoryGrid __instance)
        {
            try
            {
                // Returns early when the reflected field or the grid accessor is missing, or when
                // neither portal option is on.
                if (NoTeleportField == null || GameAccess.GridElements == null || (!BossRules.PortalRule && !BossPortal.AllItems)) return;

                Inventory inventory = __instance.GetInventory();
                List<InventoryElement> elements = GameAccess.GridElements(__instance);
                if (inventory == null || elements == null) return;

                int width = inventory.GetWidth();
                List<ItemDrop.ItemData> items = inventory.GetAllItems();
                for (int i = 0; i < items.Count; i++)
                {
                    ItemDrop.ItemData item = items[i];
                    if (item == null || item.m_shared == null || item.m_shared.m_teleportable || !BossPortal.MayTravel(item)) continue;

                    // Element index is row-major over the inventory width. For example, an item at
                    // (3,2) in a grid 8 wide uses element 2*8+3 = 19. Indexes out of range are
                    // skipped.
                    int index = item.m_gridPos.y * width + item.m_gridPos.x;
                    if (index < 0 || index >= elements.Count || elements[index] == null) continue;

                    // Only items the game marks non-teleportable but MayTravel allows reach this
                    // point, and their icon is turned off.
                    Behaviour mark = NoTeleportField.GetValue(elements[index]) as Behaviour;
                    if (mark != null && mark.enabled) mark.enabled = false;
                }
            }
            catch { }
        }
    }
}
