/*
 * Registers four kinds of net build pieces at run time and turns fitting bait in their inventories
 * into fish. OnSceneAwake and Tick build each kind by copying a chest prefab from the current
 * scene, hide the chest's own renderers and colliders, and register the copy in the scene's prefab
 * list and hash maps. Tick then keeps the hammer's piece list, recipes, icons and translated names
 * in step with the settings and the local player's skill. Guard uses Nets to limit what goes into
 * a net, IsClear and Allowed judge a placement spot, and Settle pays out fish from the elapsed
 * time stored on the net's ZDO. Static fields carry the shared state: built prefabs, current
 * scene, ObjectDB, hammer table, and version numbers that force a refresh when settings or
 * translations change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Fishing net pieces: cloned from the game's wooden chest and set over deep water, they turn
    /// bait that suits their biome into fish as time passes.
    /// </summary>
    internal static class FishingNet
    {
        /// <summary>
        /// Number of net kinds; every per-kind array below (names, hashes, name keys, biome lists,
        /// prefabs, icons) is indexed from 0 to Kinds - 1 and must keep this length.
        /// </summary>
        internal const int Kinds = 4;
        /// <summary>
        /// Least water depth needed at each of the nine points IsClear samples under the net's
        /// footprint.
        /// </summary>
        internal const float MinDepth = 2.2f;
        /// <summary>
        /// Names given to the cloned prefabs; the position sets the kind index, and KindOf depends
        /// on the later names all starting with the first.
        /// </summary>
        internal static readonly string[] PrefabNames =
        {
            "Cynotix_UQ_FishingNet",
            "Cynotix_UQ_FishingNet_Hard",
            "Cynotix_UQ_FishingNet_Nordic",
            "Cynotix_UQ_FishingNet_Charred"
        };
        /// <summary>
        /// Stable hashes of the names above, which Register uses as keys into the scene's
        /// hash-to-prefab maps; PrefabNames is declared earlier, so it is already filled when this
        /// initializer runs.
        /// </summary>
        private static readonly int[] PrefabHashes =
        {
            PrefabNames[0].GetStableHashCode(),
            PrefabNames[1].GetStableHashCode(),
            PrefabNames[2].GetStableHashCode(),
            PrefabNames[3].GetStableHashCode()
        };
        /// <summary>
        /// Translation keys for each kind's display name, read by NameKey and by Tick whenever the
        /// translation version changes.
        /// </summary>
        private static readonly string[] KindNameKeys = { "sr_net_piece", "sr_net_piece2", "sr_net_piece3", "sr_net_piece4" };
        // the biome indices each kind of net may stand in
        internal static readonly int[][] KindBiomes = { new[] { 0, 1, 2, 3 }, new[] { 4, 5, 8 }, new[] { 7 }, new[] { 6 } };
        /// <summary>
        /// Chest prefabs tried in order as the source of every net; the first that carries Piece,
        /// WearNTear, ZNetView and Container is used.
        /// </summary>
        private static readonly string[] BaseNames = { "piece_chest_wood", "piece_chest" };
        /// <summary>
        /// Prefabs tried in order to borrow a wood material from; the first with any MeshRenderer
        /// is used.
        /// </summary>
        private static readonly string[] PoleNames = { "wood_pole2", "wood_pole", "wood_pole_log" };
        /// <summary>
        /// Water volume cached across IsClear calls and passed by ref to Floating.GetWaterLevel.
        /// </summary>
        private static WaterVolume _clearWater;
        /// <summary>
        /// Reused buffer for IsClear's overlap test, so at most 24 colliders are examined per
        /// check.
        /// </summary>
        private static readonly Collider[] _clearHits = new Collider[24];
        /// <summary>
        /// Stays -1 until IsClear first builds the layer mask.
        /// </summary>
        private static int _clearMask = -1;
        /// <summary>
        /// Holder kept inactive and across scene loads, so the chest copies made under it are
        /// inactive in the hierarchy.
        /// </summary>
        private static GameObject _parent;
        /// <summary>
        /// Scene whose prefab list holds the nets; when ZNetScene.instance differs, Reset runs.
        /// </summary>
        private static ZNetScene _scene;
        /// <summary>
        /// ObjectDB seen by the last Tick; a new one drops the hammer table and forces the recipes
        /// to be rebuilt.
        /// </summary>
        private static ObjectDB _db;
        /// <summary>
        /// The hammer's piece table, where Tick adds or removes the nets.
        /// </summary>
        private static PieceTable _hammer;
        /// <summary>
        /// Unscaled time before which Tick skips its main work, so that work runs at most every 2
        /// seconds.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Keeps the missing-chest warning to a single message.
        /// </summary>
        private static bool _warned;
        /// <summary>
        /// Player for whom the build list was last refreshed with nets shown; another local player
        /// forces a new refresh.
        /// </summary>
        private static Player _listedFor;
        /// <summary>
        /// Whether the previous Tick offered the nets.
        /// </summary>
        private static bool _shown;
        /// <summary>
        /// Material found by the latest Build, used for the sphere shape ItemModel creates when an
        /// item has no mesh.
        /// </summary>
        private static Material _wood;
        /// <summary>
        /// Set while Settle adds fish or returns bait, so Guard lets those additions through.
        /// </summary>
        internal static bool Internal;
        /// <summary>
        /// Unscaled time of the last refusal message; Say stays silent for 1.5 seconds after it.
        /// </summary>
        private static float _lastBlockMsg;
        /// <summary>
        /// Reflection handle to the player's piece-list rebuild; the flag below makes the lookup
        /// happen once even when it finds nothing.
        /// </summary>
        private static MethodInfo _refreshList;
        private static bool _refreshLookedUp;
        /// <summary>
        /// Built net prefabs by kind; a null entry means Build must run again.
        /// </summary>
        private static readonly GameObject[] _prefabs = new GameObject[Kinds];
        /// <summary>
        /// Cfg.Version the recipes were last built from; -1 forces a rebuild on the next Tick.
        /// </summary>
        private static int _recipeVersion = -1;
        /// <summary>
        /// Translation.Version the names were last set from; -1 forces a refresh on the next Tick.
        /// </summary>
        private static int _translated = -1;
        /// <summary>
        /// Icons made once per kind by FishingNetLook and put back on the piece whenever it
        /// differs.
        /// </summary>
        private static readonly Sprite[] _icons = new Sprite[Kinds];
        /// <summary>
        /// Inventory of each placed net mapped to its component; Guard refuses only for inventories
        /// found here, and Keys does nothing while it is empty.
        /// </summary>
        internal static readonly Dictionary<Inventory, NetMono> Nets = new Dictionary<Inventory, NetMono>();
        /// <summary>
        /// WearNTear components of nets; Reset empties it when the scene changes.
        /// </summary>
        internal static readonly HashSet<WearNTear> Mine = new HashSet<WearNTear>();
        /// <summary>
        /// Item names Recipe has already reported as unknown, compared without case, so each is
        /// warned about once.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// ModelParts results per source prefab: mesh and material pairs, their matrices and the
        /// overall bounds, boxed in an object array.
        /// </summary>
        private static readonly Dictionary<GameObject, object[]> _partsCache = new Dictionary<GameObject, object[]>();
        /// <summary>
        /// Half the net's width: IsClear samples the ground at -Half, 0 and +Half on each axis and
        /// uses it as the overlap box's half extent on x and z.
        /// </summary>
        internal const float Half = 1.1f;
        internal const float Scale = 1.2941177f;
        // Biome indices: 0 Meadows, 1 Black Forest, 2 Swamp, 3 Mountain, 4 Plains, 5 Mistlands,
        // 6 Ash Lands, 7 Deep North, 8 Ocean.
        internal static readonly string[] Biomes = { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean" };
        /// <summary>
        /// Localization tokens in the same biome index order as Biomes.
        /// </summary>
        internal static readonly string[] BiomeTokens = { "$biome_meadows", "$biome_blackforest", "$biome_swamp", "$biome_mountain", "$biome_plains", "$biome_mistlands", "$biome_ashlands", "$biome_deepnorth", "$biome_ocean" };
        /// <summary>
        /// Fish a net may yield for each biome index; PickFish gives the first entry weight 2 and
        /// each later entry weight 1.
        /// </summary>
        private static readonly string[][] BiomeFish = {
            /* Meadows    */ new[] { "Fish1" },
            /* Black Forest */ new[] { "Fish2", "Fish1" },
            /* Swamp */ new[] { "Fish5", "Fish2" },
            /* Mountain   */ new[] { "Fish4_cave", "Fish1" },
            /* Plains     */ new[] { "Fish7", "Fish2" },
            /* Mistlands  */ new[] { "Fish9", "Fish7" },
            /* Ash Lands  */ new[] { "Fish11" },
            /* Deep North */ new[] { "Fish10", "Fish4_cave" },
            /* Ocean      */ new[] { "Fish3", "Fish8", "Fish12" }
        };
        /// <summary>
        /// Fish prefab names known to the settings; IsFish also accepts any item whose drop prefab
        /// carries one of these names.
        /// </summary>
        internal static readonly string[] FishIds = { "Fish1", "Fish2", "Fish3", "Fish4_cave", "Fish5", "Fish7", "Fish8", "Fish9", "Fish10", "Fish11", "Fish12" };
        /// <summary>
        /// Listed in the same order as FishIds, so each default belongs to the fish at the same
        /// index.
        /// </summary>
        internal static readonly int[] FishDefault = { 90, 80, 55, 70, 65, 60, 55, 50, 40, 40, 35 }; // % per fish

        // The net needs deep enough water under its whole footprint and nothing solid around it.
        internal static bool IsClear(Vector3 pos, Transform self)
        {
            var zs = ZoneSystem.instance;
            // Without a zone system there is nothing to measure, so the spot is not refused.
            if (zs == null) { return true; }
            float water;
            // A failing water lookup also lets the spot pass rather than refusing it.
            try { water = Floating.GetWaterLevel(pos, ref _clearWater); } catch { return true; }
            // Nine ground samples on a 3 by 3 grid spaced Half apart; with water at 30 and ground
            // at 28.5 under one corner the depth is 1.5, below MinDepth, and the spot is refused.
            for (int x = -1; x <= 1; x++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    float ground = zs.GetGroundHeight(pos + new Vector3(x * Half, 0f, z * Half));
                    if (water - ground < MinDepth) { return false; }
                }
            }
            // The mask is built on the first call and reused afterwards.
            if (_clearMask < 0) { _clearMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle"); }
            // Box centred just under the water surface, 2 × Half wide on x and z and 1.5 tall;
            // trigger colliders are ignored.
            int n = Physics.OverlapBoxNonAlloc(new Vector3(pos.x, water - 0.05f, pos.z), new Vector3(Half, 0.75f, Half), _clearHits, Quaternion.identity, _clearMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var hit = _clearHits[i];
                if (hit == null) { continue; }
                // A collider that is not part of the net itself blocks the spot; without a self
                // transform, any collider blocks.
                if (self == null || !hit.transform.IsChildOf(self)) { return false; }
            }
            return true;
        }
        /// <summary>
        /// Out-of-range kinds are clamped, so -1 gives the first key and 9 the last.
        /// </summary>
        internal static string NameKey(int kind) { return KindNameKeys[Mathf.Clamp(kind, 0, Kinds - 1)]; }
        /// <summary>
        /// Drops the whole stack near the spot with up to 0.3 units of random offset on x and z; a
        /// failing drop is only logged.
        /// </summary>
        internal static void Drop(ItemDrop.ItemData item, Vector3 spot)
        {
            try
            {
                Vector3 at = spot + new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 0f, UnityEngine.Random.Range(-0.3f, 0.3f));
                ItemDrop.DropItem(item, item.m_stack, at, Quaternion.identity);
            }
            catch (Exception e) { Plugin.Warn("Fishing net drop: " + e.Message); }
        }
        /// <summary>
        /// Gives the kind for a prefab or instance name, or -1 for null, empty or foreign names.
        /// </summary>
        internal static int KindOf(string name)
        {
            if (string.IsNullOrEmpty(name)) { return -1; }
            // Every other name begins with the first prefab name, so the longer names are tried
            // first. Example: "Cynotix_UQ_FishingNet_Hard(Clone)" must give 1, not 0. StartsWith
            // also accepts clone suffixes.
            for (int i = Kinds - 1; i >= 0; i--) { if (name.StartsWith(PrefabNames[i], StringComparison.Ordinal)) { return i; } }
            return -1;
        }
        /// <summary>
        /// Unknown kinds are not restricted; otherwise the biome at pos must be in that kind's
        /// KindBiomes list. Example: kind 2 lists only 7, so a Meadows spot (index 0) is refused.
        /// </summary>
        internal static bool Allowed(int kind, Vector3 pos)
        {
            if (kind < 0 || kind >= Kinds) { return true; }
            int biome = BiomeIndex(pos);
            foreach (int b in KindBiomes[kind]) { if (b == biome) { return true; } }
            return false;
        }
        /// <summary>
        /// Shows a centred message with MaxBait as its argument, at most once every 1.5 seconds.
        /// </summary>
        private static void Say(string key)
        {
            if (Time.unscaledTime - _lastBlockMsg <= 1.5f) { return; }
            _lastBlockMsg = Time.unscaledTime;
            var me = Player.m_localPlayer;
            if (me != null) { me.Message(MessageHud.MessageType.Center, Translation.T(key, new object[] { MaxBait }), 0, null, false); }
        }
        // Only fitting bait goes into a net, and no more than it has room for.
        internal static bool Guard(Inventory inv, ItemDrop.ItemData item, ref int amount)
        {
            // Returns true to refuse the item and may lower amount instead. Settle's own
            // additions, null input and inventories not in Nets are not refused.
            if (Internal || item == null || Nets.Count == 0 || inv == null) { return false; }
            NetMono net;
            if (!Nets.TryGetValue(inv, out net) || net == null) { return false; }
            int biome = BiomeIndex(net.transform.position);
            // Messages appear only while this net's inventory is on screen; otherwise a refusal is
            // silent.
            bool open = OpenOn(net);
            if (!BaitFits(item, biome)) { if (open) { Say("sr_net_onlybait"); } return true; }
            int bait, fish;
            Scan(inv, biome, out bait, out fish);
            // Reaching the fish limit leaves no room for bait. Example: MaxFish 10, 3 bait and 4
            // fish give room 7, so an attempt to add 12 is cut to 7.
            int room = fish >= MaxFish ? 0 : MaxBait - bait;
            // The message says the bait is full when the bait count caused the refusal, otherwise
            // that the net is full of fish.
            if (room <= 0) { if (open) { Say(bait >= MaxBait ? "sr_net_baitfull" : "sr_net_full"); } return true; }
            if (amount > room) { amount = room; }
            return false;
        }
        /// <summary>
        /// Reads the inventory screen's current container by reflection and compares its object
        /// with the net's; any failure counts as not open.
        /// </summary>
        private static bool OpenOn(NetMono net)
        {
            try
            {
                var gui = InventoryGui.instance;
                if (gui == null || OpenContainerF == null || !InventoryGui.IsVisible()) { return false; }
                var box = OpenContainerF.GetValue(gui) as Container;
                return box != null && box.gameObject == net.gameObject;
            }
            catch { return false; }
        }
        /// <summary>
        /// Text with bait and fish counts against their limits for a net's container, or empty when
        /// it has no inventory.
        /// </summary>
        internal static string CountsText(Container box)
        {
            var inv = box != null ? box.GetInventory() : null;
            if (inv == null) { return ""; }
            int bait, fish;
            Scan(inv, BiomeIndex(box.transform.position), out bait, out fish);
            return Translation.T("sr_net_counts", new object[] { bait, MaxBait, fish, MaxFish });
        }
        internal static bool Enabled => SkillRewards.Net.On != null && SkillRewards.Net.On.Value;
        /// <summary>
        /// Minutes from the net skill setting, 5 when absent, clamped to 1..240 and turned into
        /// seconds: 5 gives 300.
        /// </summary>
        internal static float SecondsPerFish => Mathf.Clamp(SkillRewards.Net.Power != null ? SkillRewards.Net.Power.Value : 5, 1, 240) * 60f;
        /// <summary>
        /// Bait and fish share one limit.
        /// </summary>
        internal static int MaxBait => MaxFish;
        /// <summary>
        /// Fish limit from the settings, 10 when absent, kept within 1..100.
        /// </summary>
        internal static int MaxFish  => Mathf.Clamp(Cfg.NetMaxFish != null ? Cfg.NetMaxFish.Value : 10, 1, 100);
        /// <summary>
        /// A setting of 55 gives 0.55; values are clamped to 0..100, and a fish with no setting
        /// gets 0.8.
        /// </summary>
        internal static float ChanceOf(string fish)
        {
            IntSetting s;
            return Cfg.NetChance != null && Cfg.NetChance.TryGetValue(fish, out s) && s != null ? Mathf.Clamp(s.Value, 0, 100) * 0.01f : 0.8f;
        }
        /// <summary>
        /// Maps the world generator's biome to the index used throughout; no generator, a failing
        /// lookup or any biome not listed gives 0.
        /// </summary>
        internal static int BiomeIndex(Vector3 pos)
        {
            var b = Heightmap.Biome.Meadows;
            try { if (WorldGenerator.instance != null) { b = WorldGenerator.instance.GetBiome(pos); } } catch {}
            switch (b)
            {
                case Heightmap.Biome.BlackForest:  return 1;
                case Heightmap.Biome.Swamp:        return 2;
                case Heightmap.Biome.Mountain:     return 3;
                case Heightmap.Biome.Plains:       return 4;
                case Heightmap.Biome.Mistlands:    return 5;
                case Heightmap.Biome.AshLands:     return 6;
                case Heightmap.Biome.DeepNorth:    return 7;
                case Heightmap.Biome.Ocean:        return 8;
                default:                           return 0;
            }
        }
        /// <summary>
        /// Percentage setting per biome name, clamped to 1..1000 and turned into a factor, so 150
        /// gives 1.5; a missing setting or bad index gives 1.
        /// </summary>
        internal static float TimeFactor(int biome)
        {
            IntSetting s;
            return Cfg.NetTime != null && biome >= 0 && biome < Biomes.Length && Cfg.NetTime.TryGetValue(Biomes[biome], out s) && s != null ? Mathf.Clamp(s.Value, 1, 1000) * 0.01f : 1f;
        }
        /// <summary>
        /// Example: 300 seconds per fish with factor 1.5 waits 450 seconds; the result is never
        /// below 5.
        /// </summary>
        internal static float WaitSeconds(int biome) { return Mathf.Max(5f, SecondsPerFish * TimeFactor(biome)); }
        /// <summary>
        /// Rounds to whole seconds first: 59.6 gives "1 min", 125 gives "2 min 5 s".
        /// </summary>
        internal static string TimeText(float sec)
        {
            int s = Mathf.RoundToInt(sec); if (s < 60) { return s + " s"; }
            int m = s / 60, r = s % 60; return r == 0 ? m + " min" : m + " min " + r + " s";
        }
        // The first fish of a biome is twice as likely as all the others together.
        internal static string PickFish(int biome)
        {
            // Out-of-range biomes are clamped. With three fish the total is 4: a pick below 2
            // gives the first, 2 to 3 the second, 3 to 4 the third; the Min keeps a pick of
            // exactly 4 inside the array.
            string[] f = BiomeFish[Mathf.Clamp(biome, 0, BiomeFish.Length - 1)];
            if (f.Length == 1) { return f[0]; }
            float total = 2 + (f.Length - 1), pick = UnityEngine.Random.value * total;
            if (pick < 2) { return f[0]; }
            return f[Mathf.Min(f.Length - 1, 1 + (int)(pick - 2))];
        }
        /// <summary>
        /// Gives one fixed fish per biome, with no bait or chance involved; Ocean spots choose
        /// among three fish from their coordinates.
        /// </summary>
        internal static string FishFor(Vector3 pos)
        {
            var biome = Heightmap.Biome.Meadows;
            try { if (WorldGenerator.instance != null) { biome = WorldGenerator.instance.GetBiome(pos); } } catch { }
            switch (biome)
            {
                case Heightmap.Biome.BlackForest:  return "Fish2";
                case Heightmap.Biome.Swamp:        return "Fish5";
                case Heightmap.Biome.Mountain:     return "Fish4_cave";
                case Heightmap.Biome.Plains:       return "Fish7";
                case Heightmap.Biome.Mistlands:    return "Fish9";
                case Heightmap.Biome.AshLands:     return "Fish11";
                case Heightmap.Biome.DeepNorth:    return "Fish10";
                case Heightmap.Biome.Ocean:
                    // Example: x 10 and z 10 give round(3.7) = 4 plus round(7.1) = 7, and 11 mod 3
                    // = 2 selects Fish12.
                    switch (Mathf.Abs(Mathf.RoundToInt(pos.x * 0.37f) + Mathf.RoundToInt(pos.z * 0.71f)) % 3)
                    {
                        case 1:  return "Fish8";
                        case 0:  return "Fish3";
                        default: return "Fish12";
                    }
                default:           return "Fish1";
            }
        }
        /// <summary>
        /// ZDO keys: KLast holds the time settlement counts from, KEvt counts catches, KFish
        /// records the latest fish's prefab name.
        /// </summary>
        internal static readonly int KLast = "UQOL_net_last".GetStableHashCode();
        internal static readonly int KEvt = "UQOL_net_evt".GetStableHashCode();
        internal static readonly int KFish = "UQOL_net_fish".GetStableHashCode();
        /// <summary>
        /// Text expected after "FishingBait" for each biome index; Meadows takes the bare name.
        /// </summary>
        private static readonly string[] BaitSuffix = { "", "Forest", "Swamp", "Cave", "Plains", "Mistlands", "Ashlands", "DeepNorth", "Ocean" };
        /// <summary>
        /// Bait is recognized only by its drop prefab name starting with "FishingBait".
        /// </summary>
        internal static bool IsBait(ItemDrop.ItemData item) { return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith("FishingBait", StringComparison.Ordinal); }
        /// <summary>
        /// An item counts as fish by its item type, or by a drop prefab name found in FishIds.
        /// </summary>
        internal static bool IsFish(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) { return false; }
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish) { return true; }
            string n = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
            return n != null && Array.IndexOf(FishIds, n) >= 0;
        }
        /// <summary>
        /// Compares the rest of the prefab name without case: "FishingBaitSwamp" fits only biome 2,
        /// and bare "FishingBait" fits only Meadows.
        /// </summary>
        internal static bool BaitFits(ItemDrop.ItemData item, int biome)
        {
            return IsBait(item) && biome >= 0 && biome < BaitSuffix.Length
                && string.Equals(item.m_dropPrefab.name.Substring("FishingBait".Length), BaitSuffix[biome], StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// An unknown biome gives the bare bait name.
        /// </summary>
        internal static string BaitPrefabFor(int biome) { return "FishingBait" + (biome >= 0 && biome < BaitSuffix.Length ? BaitSuffix[biome] : ""); }
        /// <summary>
        /// Localized name of the biome's bait, or its prefab name when ObjectDB or the item is not
        /// found.
        /// </summary>
        internal static string BaitNameFor(int biome)
        {
            var o = ObjectDB.instance; var prefab = o != null ? o.GetItemPrefab(BaitPrefabFor(biome)) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? GameAccess.Localize(drop.m_itemData.m_shared.m_name) : BaitPrefabFor(biome);
        }
        // Counts the fitting bait and the fish in a net, by stack size.
        internal static void Scan(Inventory inv, int biome, out int bait, out int fish)
        {
            // Each stack counts at least 1. Fish are tested first, so nothing is counted twice,
            // and bait for other biomes is not counted at all.
            bait = 0; fish = 0;
            if (inv == null) { return; }
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++)
            {
                var it = items[i];
                if (IsFish(it)) { fish += Mathf.Max(1, it.m_stack); }
                else if (BaitFits(it, biome)) { bait += Mathf.Max(1, it.m_stack); }
            }
        }

        // Takes one item of fitting bait off the inventory.
        private static bool RemoveOneBait(Inventory inv, int biome)
        {
            // Removes one item from the first fitting stack and returns what Inventory.RemoveItem
            // reports.
            var items = inv.GetAllItems();
            for (int i = 0; i < items.Count; i++) { if (BaitFits(items[i], biome)) { return inv.RemoveItem(items[i], 1); } }
            return false;
        }

        /// <summary>
        /// Reflection handles to the inventory screen's open container and Container.Save; either
        /// may be null, and both callers check.
        /// </summary>
        private static readonly FieldInfo OpenContainerF = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly MethodInfo SaveF = AccessTools.Method(typeof(Container), "Save");
        private static void SaveNow(Container box)
        {
            // Stores the container's inventory right after Settle changes it; a failing call is
            // ignored.
            try { if (SaveF != null) { SaveF.Invoke(box, null); } } catch { }
        }
        /// <summary>
        /// Time in 100 ns ticks from the network clock, or from UTC when no network exists; Settle
        /// divides differences by 10,000,000 to get seconds.
        /// </summary>
        internal static long Now => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.UtcNow.Ticks;
        // Pays one fish for each waiting time that has passed since the last settlement,
        // as long as there is bait and room for fish.
        internal static void Settle(Container box, ZDO zdo)
        {
            var inv = box.GetInventory();
            if (inv == null) { return; }
            int have, wasFish;
            int biome = BiomeIndex(box.transform.position);
            // have is the fitting bait on hand and wasFish the fish already in the net.
            Scan(inv, biome, out have, out wasFish);
            long now = Now;
            long last = zdo.GetLong(KLast, 0L);
            int cap = MaxFish;
            // Without bait, or with the fish limit reached, the clock is cleared, so idle time
            // does not pile up into later catches.
            if (have <= 0 || wasFish >= cap) { if (last != 0L) { zdo.Set(KLast, 0L); } return; }
            // A first settlement, or time running backward, starts the clock at now and pays
            // nothing.
            if (last <= 0L || now < last) { zdo.Set(KLast, now); return; }
            double seconds = (now - last) / 10000000.0; float per = WaitSeconds(biome);
            var db = ObjectDB.instance;
            if (db == null) { zdo.Set(KLast, now); return; }
            int rounds = 0;
            // Each round spends one waiting period, with at most 60 rounds per call. Example: 1000
            // s elapsed with 300 s per fish allows three rounds and leaves 100 s.
            while (have > 0 && wasFish < cap && seconds >= per && rounds < 60)
            {
                rounds++;
                string id = PickFish(biome);
                // An unknown fish falls back to Fish1; if that is also missing, the loop stops and
                // the clock restarts at now.
                GameObject prefab = db.GetItemPrefab(id) ?? db.GetItemPrefab("Fish1");
                if (prefab == null) { seconds = 0d; break; }
                // A failed chance roll still spends the period but keeps the bait.
                if (UnityEngine.Random.value >= ChanceOf(id)) { seconds -= per; }
                else
                {
                    // Fetched before the bait is removed so it can be returned if the fish does
                    // not fit.
                    GameObject baitPrefab = db.GetItemPrefab(BaitPrefabFor(biome));
                    if (!RemoveOneBait(inv, biome)) { seconds = 0d; break; }
                    int fishBefore, fishAfter, unused;
                    // Fish counts before and after the add show whether the inventory actually
                    // took the fish.
                    Scan(inv, biome, out unused, out fishBefore);
                    // Guard would otherwise apply its bait rules to Settle's own addition.
                    Internal = true;
                    try { inv.AddItem(prefab, 1); }
                    finally { Internal = false; }
                    Scan(inv, biome, out unused, out fishAfter);
                    if (fishAfter <= fishBefore)
                    {
                        // no room for the fish: the bait goes back
                        if (baitPrefab != null) { Internal = true; try { inv.AddItem(baitPrefab, 1); } finally { Internal = false; } }
                        seconds = 0d;
                        break;
                    }
                    wasFish++; have--; seconds -= per;
                    // KEvt rises by one per catch and KFish takes the prefab name of the caught
                    // fish.
                    zdo.Set(KEvt, zdo.GetInt(KEvt, 0) + 1, false);
                    zdo.Set(KFish, id);
                }
            }
            // When no round ran, last is left alone and the elapsed time keeps counting.
            if (rounds == 0) { return; }
            SaveNow(box);
            // Out of bait or at the fish limit, the clock is cleared as at the start.
            if (have <= 0 || wasFish >= cap) { zdo.Set(KLast, 0L); return; }
            // Leftover time is kept by moving last back: 100 s left sets last to now minus
            // 1,000,000,000 ticks. After a break, seconds is 0 and last becomes now.
            zdo.Set(KLast, now - (long)(seconds * 10000000.0));
        }
        /// <summary>
        /// Builds any missing net prefab for the given scene, resetting first when the scene
        /// differs; errors are logged.
        /// </summary>
        internal static void OnSceneAwake(ZNetScene scene)
        {
            if (scene == null) { return; }
            try
            {
                if (scene != _scene) { Reset(scene); }
                for (int i = 0; i < Kinds; i++) { if (_prefabs[i] == null) { Build(i); } }
            }
            catch (Exception e) { Plugin.Warn("Fishing net registration: " + e.Message); }
        }
        /// <summary>
        /// Takes the old prefabs off the hammer, destroys them and clears the cached references and
        /// versions, so the next Tick rebuilds everything for the new scene.
        /// </summary>
        private static void Reset(ZNetScene scene)
        {
            for (int i = 0; i < Kinds; i++)
            {
                if (_hammer != null && _prefabs[i] != null) { _hammer.m_pieces.Remove(_prefabs[i]); }
                if (_prefabs[i] != null) { UnityEngine.Object.Destroy(_prefabs[i]); }
                _prefabs[i] = null;
            }
            _hammer = null;
            _scene = scene;
            _db = null;
            _recipeVersion = -1;
            _translated = -1;
            _shown = false;
            _listedFor = null;
            Mine.Clear();
        }
        /// <summary>
        /// Checks the removal key on every call; the rest runs every 2 seconds in a fixed order:
        /// scene check, prefab build, ObjectDB check, hammer lookup, then per-piece refresh.
        /// </summary>
        internal static void Tick()
        {
            Keys();
            if (Time.unscaledTime < _nextTick) { return; }
            _nextTick = Time.unscaledTime + 2f;
            if (ZNetScene.instance != _scene) { Reset(ZNetScene.instance); }
            if (_scene == null) { return; }
            // A failed build ends this tick, and the next one retries.
            for (int i = 0; i < Kinds; i++) { if (_prefabs[i] == null && !Build(i)) { return; } }
            // A new ObjectDB takes the nets off the old hammer table and forces recipes and the
            // build list to refresh.
            if (ObjectDB.instance != _db)
            {
                if (_hammer != null) { for (int i = 0; i < Kinds; i++) { _hammer.m_pieces.Remove(_prefabs[i]); } }
                _hammer = null;
                _db = ObjectDB.instance;
                _recipeVersion = -1;
                _shown = false;
            }
            if (_db == null) { return; }
            if (_hammer == null)
            {
                var hammerPrefab = _db.GetItemPrefab("Hammer");
                var drop = hammerPrefab != null ? hammerPrefab.GetComponent<ItemDrop>() : null;
                // The hammer's build pieces table, or null when the item is not set up yet; it is
                // looked up again each tick until found.
                _hammer = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_buildPieces : null;
            }
            var me = Player.m_localPlayer;
            // Nets are offered only while enabled, with a local player, skill rewards on and the
            // player holding the net skill.
            bool show = Enabled && me != null && SkillRewards.AnyOn && SkillRewards.Has(SkillRewards.Net, me);
            bool changed = false;
            for (int i = 0; i < Kinds; i++)
            {
                var piece = _prefabs[i].GetComponent<Piece>();
                if (piece == null) { continue; }
                // Recipes are rebuilt only when the settings version changes; an empty or missing
                // setting gives no requirements.
                if (_recipeVersion != Cfg.Version) { piece.m_resources = Recipe(Cfg.NetRecipes != null && Cfg.NetRecipes[i] != null ? Cfg.NetRecipes[i].Value : ""); }
                if (_icons[i] == null) { _icons[i] = FishingNetLook.MakeIcon(i); }
                if (piece.m_icon != _icons[i]) { piece.m_icon = _icons[i]; }
                // Names are set only when the translation version changes, and the container takes
                // the piece's name.
                if (_translated != Translation.Version)
                {
                    piece.m_name = Translation.T(KindNameKeys[i]);
                    piece.m_description = Translation.T("sr_net_piece_desc");
                    var box = _prefabs[i].GetComponent<Container>();
                    if (box != null) { box.m_name = piece.m_name; }
                }
                // Each piece is disabled when not shown, even if the hammer table is still
                // unknown.
                piece.m_enabled = show;
                if (_hammer == null) { continue; }
                // changed records any add or remove, so the build list is refreshed only when
                // needed.
                if (show && !_hammer.m_pieces.Contains(_prefabs[i])) { _hammer.m_pieces.Add(_prefabs[i]); changed = true; }
                else if (!show && _hammer.m_pieces.Contains(_prefabs[i])) { _hammer.m_pieces.Remove(_prefabs[i]); changed = true; }
            }
            // Versions are recorded after the loop, so every kind gets the same update.
            _recipeVersion = Cfg.Version;
            _translated = Translation.Version;
            if (_hammer == null) { return; }
            // Refreshes when the list changed, visibility flipped, or the nets are shown to a
            // different player than before.
            if (changed || show != _shown || (show && me != _listedFor)) { RefreshBuildList(me, show); }
            _shown = show;
        }
        // Shift+R on a hovered net takes it down.
        private static void Keys()
        {
            // Nothing to remove while no net is registered.
            if (Nets.Count == 0) { return; }
            if (!GameAccess.KeyDown(KeyCode.R) || !(GameAccess.KeyHeld(KeyCode.LeftShift) || GameAccess.KeyHeld(KeyCode.RightShift))) { return; }
            var me = Player.m_localPlayer;
            // Ignored while the keyboard is busy, so typing does not remove nets.
            if (me == null || GameAccess.KeyboardBusy()) { return; }
            // Looks for a net component on the hovered object or its parents and asks it to remove
            // itself for the player; errors are ignored.
            try { var hovered = me.GetHoverObject(); var nm = hovered != null ? hovered.GetComponentInParent<NetMono>() : null; if (nm != null) { nm.Remove(me); } } catch { }
        }
        // The game only rebuilds the hammer's list of pieces on request.
        private static void RefreshBuildList(Player me, bool show)
        {
            // Recorded first, so a failed refresh is not repeated for the same player.
            _listedFor = show ? me : null;
            if (me == null) { return; }
            try
            {
                // The lookup happens once; a null result stops later invokes.
                if (!_refreshLookedUp)
                {
                    _refreshLookedUp = true;
                    _refreshList = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList", Type.EmptyTypes);
                }
                if (_refreshList != null) { _refreshList.Invoke(me, null); }
            }
            catch { }
        }
        // A recipe from the settings: "Item:amount, Item:amount".
        private static Piece.Requirement[] Recipe(string text)
        {
            // Example: "Wood:10, Resin:x, Stone" gives Wood 10, Resin 1 because the amount does
            // not parse, and Stone 1. Amounts are clamped to 1..9999, unknown items are skipped,
            // and without ObjectDB the recipe is empty.
            var list = new List<Piece.Requirement>(6);
            if (!string.IsNullOrEmpty(text) && _db != null)
            {
                foreach (string part in text.Split(','))
                {
                    string entry = part.Trim();
                    if (entry.Length == 0) { continue; }
                    int colon = entry.IndexOf(':');
                    string name = (colon >= 0 ? entry.Substring(0, colon) : entry).Trim();
                    int amount = 1;
                    if (colon >= 0 && !int.TryParse(entry.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount)) { amount = 1; }
                    amount = Mathf.Clamp(amount, 1, 9999);
                    var prefab = _db.GetItemPrefab(name);
                    var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        if (Warned.Add(name)) { Plugin.Warn("Fishing net recipe: unknown item '" + name + "' skipped."); }
                    }
                    else { list.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true }); }
                }
            }
            return list.ToArray();
        }
        // Clones the game's wooden chest into a net piece, with its own look hidden.
        private static bool Build(int kind)
        {
            // The first chest name with all four required components is used.
            GameObject chest = null;
            for (int i = 0; i < BaseNames.Length && chest == null; i++)
            {
                var p = _scene.GetPrefab(BaseNames[i]);
                if (p != null && p.GetComponent<Piece>() != null && p.GetComponent<WearNTear>() != null && p.GetComponent<ZNetView>() != null && p.GetComponent<Container>() != null) { chest = p; }
            }
            if (chest == null)
            {
                // Warns once; the build is tried again on each call.
                if (!_warned) { Plugin.Warn("Fishing net unavailable: no wooden chest of the game was found to build it from."); }
                _warned = true;
                return false;
            }
            GameObject pole = null;
            for (int i = 0; i < PoleNames.Length && pole == null; i++)
            {
                var p = _scene.GetPrefab(PoleNames[i]);
                if (p != null && p.GetComponentInChildren<MeshRenderer>(true) != null) { pole = p; }
            }
            // The holder is created once and serves every kind.
            if (_parent == null)
            {
                _parent = new GameObject("Cynotix_UQ_NetStorage");
                _parent.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_parent);
            }
            // Cloned under the inactive holder, so the copy stays inactive as a prefab.
            var go = UnityEngine.Object.Instantiate(chest, _parent.transform);
            go.name = PrefabNames[kind];
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            Material wood = null;
            // Wood material from the first pole renderer with a material, or from the chest's own
            // renderers when no pole was found.
            foreach (var mr in (pole != null ? pole : go).GetComponentsInChildren<MeshRenderer>(true))
            {
                if (mr.sharedMaterial != null) { wood = mr.sharedMaterial; break; }
            }
            _wood = wood;
            // The chest's renderers, LOD groups and colliders are switched off, so nothing of the
            // chest shows or collides.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) { r.enabled = false; }
            foreach (var lod in go.GetComponentsInChildren<LODGroup>(true)) { lod.enabled = false; }
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) { col.enabled = false; }
            // Placement rules are reset to a water piece for any biome, with no station, DLC,
            // comfort or resources; it stays disabled until Tick sets its recipe and decides to
            // offer it.
            var piece = go.GetComponent<Piece>();
            piece.m_name = "Fishing net";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_craftingStation = null;
            piece.m_cultivatedGroundOnly = false;
            piece.m_vegetationGroundOnly = false;
            piece.m_onlyInBiome = Heightmap.Biome.None;
            piece.m_dlc = "";
            piece.m_noClipping = false;
            piece.m_inCeilingOnly = false;
            piece.m_onlyInTeleportArea = false;
            piece.m_allowedInDeepSnow = true;
            piece.m_requireDeepSnow = false;
            piece.m_groundPiece = false;
            piece.m_groundOnly = false;
            piece.m_waterPiece = true;
            piece.m_noInWater = false;
            piece.m_notOnFloor = false;
            piece.m_allowedInDungeons = false;
            piece.m_canBeRemoved = true;
            piece.m_comfort = 0;
            piece.m_resources = new Piece.Requirement[0];
            piece.m_enabled = false;
            // No fragments on breaking, no roof or support wear, and it gives no support to other
            // pieces.
            var wear = go.GetComponent<WearNTear>();
            wear.m_autoCreateFragments = false;
            wear.m_noRoofWear = true;
            wear.m_noSupportWear = true;
            wear.m_supports = false;
            var box = go.GetComponent<Container>();
            box.m_name = "Fishing net";
            // 5 by 4 gives 20 slots.
            box.m_width = 5;
            box.m_height = 4;
            int layer = go.layer;
            // An empty child named UQ_Body on the chest's layer, added before the NetMono
            // component.
            new GameObject("UQ_Body") { layer = layer }.transform.SetParent(go.transform, false);
            go.AddComponent<NetMono>();
            _prefabs[kind] = go;
            // A failed registration destroys the copy and leaves the slot empty, so later calls
            // retry.
            if (!Register(kind))
            {
                Plugin.Warn("Fishing net: the network registration failed; the net is not offered.");
                UnityEngine.Object.Destroy(_prefabs[kind]);
                _prefabs[kind] = null;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Hands the look to FishingNetLook with the kind clamped; without ObjectDB nothing
        /// happens, and errors are swallowed.
        /// </summary>
        internal static void BuildLook(Transform body, int kind, int layer)
        {
            if (body == null || ObjectDB.instance == null) { return; }
            try { FishingNetLook.Build(body, Mathf.Clamp(kind, 0, Kinds - 1), layer); } catch { }
        }
        // The meshes of a prefab's first level of detail, in the prefab's own space, cached per prefab.
        private static bool ModelParts(GameObject src, out List<KeyValuePair<Mesh, Material[]>> parts, out List<Matrix4x4> local, out Bounds bounds)
        {
            // Cached results are returned as they are, empty ones included, so a prefab without
            // meshes is not searched again.
            object[] cached;
            if (_partsCache.TryGetValue(src, out cached))
            {
                parts = (List<KeyValuePair<Mesh, Material[]>>)cached[0];
                local = (List<Matrix4x4>)cached[1];
                bounds = (Bounds)cached[2];
                return parts.Count > 0;
            }
            parts = new List<KeyValuePair<Mesh, Material[]>>(4);
            local = new List<Matrix4x4>(4);
            bounds = default(Bounds);
            var renderers = new List<MeshRenderer>(4);
            var wear = src.GetComponent<WearNTear>();
            // For a piece, its WearNTear's m_new object is searched instead of the root.
            GameObject look = wear != null && wear.m_new != null ? wear.m_new : src;
            var lodGroup = look.GetComponentInChildren<LODGroup>(true);
            if (lodGroup != null)
            {
                // Only renderers of the first LOD are used, without duplicates; with none, all
                // mesh renderers are taken.
                var lods = lodGroup.GetLODs();
                if (lods != null && lods.Length != 0 && lods[0].renderers != null)
                {
                    foreach (var r in lods[0].renderers)
                    {
                        var mr = r as MeshRenderer;
                        if (mr != null && !renderers.Contains(mr)) { renderers.Add(mr); }
                    }
                }
            }
            if (renderers.Count == 0) { foreach (var mr in look.GetComponentsInChildren<MeshRenderer>(true)) { renderers.Add(mr); } }
            Matrix4x4 toLocal = src.transform.worldToLocalMatrix;
            bool any = false;
            for (int i = 0; i < renderers.Count; i++)
            {
                var filter = renderers[i].GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null) { continue; }
                // Matrix from the renderer's space into the space of the prefab's root.
                Matrix4x4 m = toLocal * renderers[i].transform.localToWorldMatrix;
                parts.Add(new KeyValuePair<Mesh, Material[]>(filter.sharedMesh, renderers[i].sharedMaterials));
                local.Add(m);
                Bounds mb = filter.sharedMesh.bounds;
                // The eight corners of each mesh's local bounds are carried into root space to
                // grow the overall box; the three bits of c pick the sign on x, y and z.
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents, new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                    Vector3 p = m.MultiplyPoint3x4(corner);
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else { bounds.Encapsulate(p); }
                }
            }
            // Stored even when empty.
            _partsCache[src] = new object[] { parts, local, bounds };
            return parts.Count > 0;
        }
        // Copies a prefab's visible meshes under a holder, scaled so that its longest side is
        // the given length (a negative length only shrinks), and reports that longest axis.
        private static Transform CopyModel(GameObject src, Transform parent, Vector3 at, Quaternion rot, float length, int layer, out Vector3 axis)
        {
            // Collects first-LOD mesh renderers as ModelParts does, but searches src directly and
            // creates a child object for each part.
            axis = Vector3.forward;
            var renderers = new List<MeshRenderer>(4);
            var lodGroup = src.GetComponentInChildren<LODGroup>(true);
            if (lodGroup != null)
            {
                var lods = lodGroup.GetLODs();
                if (lods != null && lods.Length != 0 && lods[0].renderers != null)
                {
                    foreach (var r in lods[0].renderers)
                    {
                        var mr = r as MeshRenderer;
                        if (mr != null && !renderers.Contains(mr)) { renderers.Add(mr); }
                    }
                }
            }
            if (renderers.Count == 0) { foreach (var mr in src.GetComponentsInChildren<MeshRenderer>(true)) { renderers.Add(mr); } }
            var model = new GameObject("Model");
            model.layer = layer;
            model.transform.SetParent(parent, false);
            Matrix4x4 toLocal = src.transform.worldToLocalMatrix;
            Bounds bounds = default(Bounds);
            bool any = false;
            for (int i = 0; i < renderers.Count; i++)
            {
                var mr = renderers[i];
                var filter = mr != null ? mr.GetComponent<MeshFilter>() : null;
                if (filter == null || filter.sharedMesh == null) { continue; }
                Matrix4x4 m = toLocal * mr.transform.localToWorldMatrix;
                var part = new GameObject("Part" + i) { layer = layer };
                part.transform.SetParent(model.transform, false);
                part.transform.localPosition = (Vector3)m.GetColumn(3);
                part.transform.localRotation = m.rotation;
                part.transform.localScale = m.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                Bounds mb = filter.sharedMesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents, new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f));
                    Vector3 p = m.MultiplyPoint3x4(corner);
                    if (!any) { bounds = new Bounds(p, Vector3.zero); any = true; }
                    else { bounds.Encapsulate(p); }
                }
            }
            if (!any) { UnityEngine.Object.Destroy(model); return null; }
            float longest = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            // Example: longest 2 with length 0.5 gives 0.25; length -0.5 with longest 0.25 gives
            // 1, since a negative length never enlarges; a near-zero model keeps scale 1.
            float scale = longest <= 0.0001f ? 1f : length > 0f ? length / longest : Mathf.Min(1f, -length / longest);
            var holder = new GameObject("Holder");
            holder.layer = layer;
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = at;
            holder.transform.localRotation = rot;
            model.transform.SetParent(holder.transform, false);
            model.transform.localScale = Vector3.one * scale;
            // Shifts the model so its bounds centre sits on the holder's origin.
            model.transform.localPosition = -bounds.center * scale;
            // The longest side picks the axis; ties favour x, then z over y.
            axis = bounds.size.x >= bounds.size.y && bounds.size.x >= bounds.size.z ? Vector3.right : bounds.size.z >= bounds.size.y ? Vector3.forward : Vector3.up;
            return holder.transform;
        }
        /// <summary>
        /// Same copy without the axis.
        /// </summary>
        private static Transform CopyModel(GameObject src, Transform parent, Vector3 at, Quaternion rot, float length, int layer)
        {
            Vector3 axis;
            return CopyModel(src, parent, at, rot, length, layer, out axis);
        }
        // Adds the net to the scene's prefab list and its hash lookup.
        private static bool Register(int kind)
        {
            // Returns true only when the scene's own lookup by name yields this net.
            var go = _prefabs[kind];
            if (_scene == null || go == null) { return false; }
            ModCatalog.MarkOwn(go);
            // Added to the scene's prefab list once, then checked through the scene's lookup.
            if (_scene.m_prefabs != null && !_scene.m_prefabs.Contains(go)) { _scene.m_prefabs.Add(go); }
            if (_scene.GetPrefab(PrefabNames[kind]) == go) { return true; }
            try
            {
                // Walks the scene's type and its bases for fields holding an int-to-GameObject map
                // and places the net under its name hash in each; a map already holding a
                // different object under that hash makes registration fail.
                for (Type t = _scene.GetType(); t != null; t = t.BaseType)
                {
                    foreach (var f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (!typeof(IDictionary<int, GameObject>).IsAssignableFrom(f.FieldType)) { continue; }
                        var map = f.GetValue(_scene) as IDictionary<int, GameObject>;
                        if (map == null) { continue; }
                        GameObject existing;
                        if (map.TryGetValue(PrefabHashes[kind], out existing) && existing != null && existing != go) { return false; }
                        map[PrefabHashes[kind]] = go;
                    }
                }
            }
            catch (Exception e) { Plugin.Warn("Fishing net prefab list: " + e.Message); }
            // Success is judged only by the lookup, even after a logged exception.
            return _scene.GetPrefab(PrefabNames[kind]) == go;
        }
        // A copy of an item's model pointing forward, or a wooden stand-in when it has none.
        internal static Transform ItemModel(string prefabName, Transform parent, float length)
        {
            // Null when ObjectDB or the item is missing.
            var db = ObjectDB.instance;
            var prefab = db != null ? db.GetItemPrefab(prefabName) : null;
            if (prefab == null) { return null; }
            Vector3 axis;
            var copy = CopyModel(prefab, parent, Vector3.zero, Quaternion.identity, length, parent.gameObject.layer, out axis);
            if (copy != null)
            {
                // Turns the model's longest axis to face forward.
                copy.localRotation = Quaternion.FromToRotation(axis, Vector3.forward);
                return copy;
            }
            // Without a wood material nothing is made.
            if (_wood == null) { return null; }
            var standIn = new GameObject("Stand-in");
            standIn.layer = parent.gameObject.layer;
            standIn.transform.SetParent(parent, false);
            var shape = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Its collider is destroyed, leaving only the visible shape.
            UnityEngine.Object.Destroy(shape.GetComponent<Collider>());
            shape.layer = standIn.layer;
            shape.transform.SetParent(standIn.transform, false);
            float size = length > 0f ? length : 0.5f;
            // A long sphere, 0.28 of its length wide; a length of 0 or less gives 0.5.
            shape.transform.localScale = new Vector3(size * 0.28f, size * 0.28f, size);
            shape.GetComponent<MeshRenderer>().sharedMaterial = _wood;
            return standIn.transform;
        }
    }
}
