using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// The boss reward rules that are not in the blocks table, because they act on one prefab and not on following ones.
    /// 
    /// A power: it cannot be taken from its stand before its boss is killed.
    /// A key item: equipping it is refused, and the door it opens stays closed, before its boss is killed.
    /// Drops in company: rows of amount 1 give one per nearby player (at most 10) when there are two or more players.
    /// Traders: an offer that needs a boss key disappears until that boss is taken down.
    /// Altar: enough living players must stand near it.
    /// </summary>
    internal static class BossExtras
    {
        /// <summary>
        /// Distances are in world units around the altar and around the dying boss.
        /// </summary>
        private const float AltarRange = 30f;
        private const float DropRange = 50f;

        /// <summary>
        /// Every rule here is inactive on a client whose server lacks the mod.
        /// </summary>
        private static bool Active { get { return ConfigSync.IsAuthority || ConfigSync.ServerHasMod; } }
        private static bool On(BoolSetting s) { return s != null && s.Value && Active; }
        internal static bool PowerRule { get { return On(Cfg.BgPowers); } }
        internal static bool KeyItemRule { get { return On(Cfg.BgKeyItems); } }
        internal static bool DropRule { get { return On(Cfg.BgDropsPerPlayer); } }
        internal static bool TraderRule { get { return On(Cfg.BgTraders); } }
        internal static int MinPlayers
        {
            // 1 turns the altar check off. The setting is held to 1..10, so 15 acts as 10.
            get { return Cfg.BgMinPlayers != null && Active ? Mathf.Clamp(Cfg.BgMinPlayers.Value, 1, 10) : 1; }
        }
        /// <summary>Killed, for the local player: it has the boss's credit, or it knows the boss's trophy.</summary>
        internal static bool Killed(BossInfo boss)
        {
            var player = Player.m_localPlayer;
            // No boss counts as killed. A boss with no local player does not.
            if (boss == null || player == null) return boss == null;
            if (BossProgress.HasCredit(boss)) return true;
            if (string.IsNullOrEmpty(boss.Trophy)) return false;
            string mat;
            // Only found names are cached. A trophy that could not be resolved is looked up again
            // on the next call.
            if (!TrophyNames.TryGetValue(boss.Trophy, out mat))
            {
                var go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(boss.Trophy) : null;
                var drop = go != null ? go.GetComponent<ItemDrop>() : null;
                mat = drop != null ? drop.m_itemData.m_shared.m_name : null;
                if (mat != null) TrophyNames[boss.Trophy] = mat;
            }
            return mat != null && player.IsMaterialKnown(mat);
        }

        private static void Refuse(string key, BossInfo boss)
        {
            BossRules.Notify(Translation.T(key, BossRules.Name(boss)));
        }

        /// <summary>
        /// A boss's power cannot be taken from its stand before that boss is killed; the power already held is left alone.
        /// The boss is found from the trophies the stand supports.
        /// </summary>
        internal static bool PowerBlocked(ItemStand stand, Humanoid user)
        {
            if (!PowerRule || stand == null || stand.m_guardianPower == null || user == null || user != Player.m_localPlayer) return false;
            BossInfo boss = BossOfStand(stand);
            if (boss == null || Killed(boss)) return false;
            // Taking the power the player already holds is never refused.
            if (((Player)user).GetGuardianPowerName() == stand.m_guardianPower.name) return false;
            Refuse("bg_msg_power", boss);
            return true;
        }

        /// <summary>
        /// The first supported item whose prefab name equals a boss trophy, ignoring case, decides
        /// the boss. A stand with none is not blocked.
        /// </summary>
        private static BossInfo BossOfStand(ItemStand stand)
        {
            if (stand.m_supportedItems != null)
            {
                for (int i = 0; i < stand.m_supportedItems.Count; i++)
                {
                    var drop = stand.m_supportedItems[i];
                    if (drop == null) continue;
                    string prefab = drop.gameObject.name;
                    for (int k = 0; k < BossRules.Bosses.Count; k++)
                        if (string.Equals(BossRules.Bosses[k].Trophy, prefab, StringComparison.OrdinalIgnoreCase)) return BossRules.Bosses[k];
                }
            }
            return null;
        }

        // Pairs: the key item prefab, then the boss it belongs to.
        private static readonly string[] KeyItems = {
            "PickaxeAntler", "Eikthyr",
            "CryptKey", "TheElder",
            "Wishbone", "Bonemass",
            "Demister", "Yagluth"
        };

        private static BossInfo KeyBoss(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            for (int i = 0; i < KeyItems.Length; i += 2)
                if (string.Equals(KeyItems[i], prefab, StringComparison.OrdinalIgnoreCase)) return BossRules.ByKey(KeyItems[i + 1]);
            return null;
        }

        internal static bool EquipBlocked(Humanoid who, ItemDrop.ItemData item)
        {
            if (!KeyItemRule || item == null || item.m_dropPrefab == null || who == null || who != Player.m_localPlayer) return false;
            BossInfo boss = KeyBoss(item.m_dropPrefab.name);
            if (boss == null || Killed(boss)) return false;
            Refuse("bg_msg_keyitem", boss);
            return true;
        }

        internal static bool KeyDoorBlocked(Door door, Humanoid user)
        {
            if (!KeyItemRule || door == null || door.m_keyItem == null || user == null || user != Player.m_localPlayer) return false;
            BossInfo boss = KeyBoss(door.m_keyItem.gameObject.name);
            if (boss == null || Killed(boss)) return false;
            Refuse("bg_msg_keyitem", boss);
            return true;
        }

        /// <summary>
        /// Shared buffer. It is cleared before and after each use, so no players are held between
        /// calls.
        /// </summary>
        private static readonly List<Player> Near = new List<Player>();

        // Enough living players must stand near the altar.
        internal static bool TooFewPlayers(OfferingBowl bowl)
        {
            int need = MinPlayers;
            if (need <= 1 || bowl == null) return false;
            Near.Clear();
            Player.GetPlayersInRange(bowl.transform.position, AltarRange, Near);
            int alive = 0;
            for (int i = 0; i < Near.Count; i++)
                if (Near[i] != null && !Near[i].IsDead()) alive++;
            Near.Clear();
            if (alive >= need) return false;
            BossRules.Notify(Translation.T("bg_msg_minplayers", need, alive));
            return true;
        }
        internal static void Drops(CharacterDrop drop, List<KeyValuePair<GameObject, int>> list)
        {
            if (!DropRule || drop == null || list == null || list.Count == 0) return;
            Character who = drop.GetComponent<Character>();
            if (who == null || !who.IsBoss()) return;
            Near.Clear();
            Player.GetPlayersInRange(who.transform.position, DropRange, Near);
            // Unlike the altar count, dead players in range are counted here too.
            int count = Near.Count;
            Near.Clear();
            // A lone player gets the normal drops.
            if (count <= 1) return;
            // 4 players turn each amount-1 row into 4; 15 players give 10.
            count = Mathf.Min(count, 10);

            // Each row of amount 1 gives one per nearby player.
            for (int i = 0; i < list.Count; i++)
            {
                var pair = list[i];
                // Rows with an amount above 1 keep their amount.
                if (pair.Key != null && pair.Value == 1) list[i] = new KeyValuePair<GameObject, int>(pair.Key, count);
            }
        }

        internal static void TraderItems(List<Trader.TradeItem> items)
        {
            // Without a local player no offer is removed.
            if (!TraderRule || items == null || items.Count == 0 || Player.m_localPlayer == null) return;
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                string key = items[i] != null ? items[i].m_requiredGlobalKey : null;
                if (string.IsNullOrEmpty(key)) continue;
                BossInfo boss = BossOfKey(key);
                if (boss != null && !Killed(boss)) items.RemoveAt(i);
            }
        }

        private static BossInfo BossOfKey(string key)
        {
            for (int i = 0; i < BossRules.Bosses.Count; i++)
                foreach (string k in BossRules.Bosses[i].DefeatKeys)
                    if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return BossRules.Bosses[i];
            return null;
        }

        // Asking the prefab by name is a game lookup: once it has an answer, it is not asked again.
        private static readonly Dictionary<string, string> TrophyNames = new Dictionary<string, string>();
    }

    /// <summary>Taking a power from its stand; holding the key is left alone.</summary>
    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.Interact))]
    internal static class BossPowerPatch
    {
        private static bool Prefix(ItemStand __instance, Humanoid user, bool hold, ref bool __result)
        {
            try
            {
                // Holding the interact key passes through to the game.
                if (hold || !BossExtras.PowerRule) return true;
                if (BossExtras.PowerBlocked(__instance, user)) { __result = false; return false; }
            }
            catch { }
            // Any failure falls through to the game's own behaviour.
            return true;
        }
    }

    /// <summary>The key item of a boss: it is not equipped before the boss is dead.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    [HarmonyBefore("com.gargantua.eldenheim")]
    internal static class BossKeyItemPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            try
            {
                if (!BossExtras.KeyItemRule) return true;
                if (BossExtras.EquipBlocked(__instance, item)) { __result = false; return false; }
            }
            catch { }
            return true;
        }
    }

    /// <summary>Opening a door that needs a boss key item: it stays shut before the boss is dead.</summary>
    [HarmonyPatch(typeof(Door), nameof(Door.Interact))]
    internal static class BossKeyDoorPatch
    {
        /// <summary>
        /// __0 is the user and __1 the hold flag. Holding passes through.
        /// </summary>
        private static bool Prefix(Door __instance, Humanoid __0, bool __1, ref bool __result)
        {
            try
            {
                if (__1 || !BossExtras.KeyItemRule) return true;
                // True reports the interaction as handled while the door stays shut.
                if (BossExtras.KeyDoorBlocked(__instance, __0)) { __result = true; return false; }
            }
            catch { }
            return true;
        }
    }

    /// <summary>Using an item on the door: the same boss key items do not open the door early.</summary>
    [HarmonyPatch(typeof(Door), nameof(Door.UseItem))]
    internal static class BossKeyDoorItemPatch
    {
        private static bool Prefix(Door __instance, Humanoid __0, ref bool __result)
        {
            try
            {
                if (!BossExtras.KeyItemRule) return true;
                if (BossExtras.KeyDoorBlocked(__instance, __0)) { __result = true; return false; }
            }
            catch { }
            return true;
        }
    }

    /// <summary>Boss drops reward the players who are there.</summary>
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    internal static class BossDropsPatch
    {
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            // Runs after the list is built, so the changed amounts are the ones dropped.
            if (!BossExtras.DropRule) return;
            try { BossExtras.Drops(__instance, __result); }
            catch { }
        }
    }

    /// <summary>The offer that needs a boss key.</summary>
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    internal static class BossTraderPatch
    {
        private static void Postfix(List<Trader.TradeItem> __result)
        {
            if (!BossExtras.TraderRule) return;
            try { BossExtras.TraderItems(__result); }
            catch { }
        }
    }
}
