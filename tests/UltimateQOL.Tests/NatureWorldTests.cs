/*
 * Tests for the world side of the nature features, run against a hosted game session. Each test
 * turns on its settings through Set, builds or registers the prefabs it needs, steps frames, and
 * then checks the world, the inventories and the creatures' ZDO data. Every Set records the
 * setting's previous value in _restore, and Dispose replays those values after the test. Known and
 * KnownItem register new prefabs with ZNetScene, and ObjectDB for items, by the stable hash of the
 * name, so that Prefab finds them in later tests. Seconds and Live are the shared ways to advance
 * game time and to find spawned copies.
 */
using System;
using System.Collections.Generic;
using Host;
using UnityEngine;
using Xunit;

namespace UltimateQOL.Tests
{
    /// <summary>Area "nature", the world's side: weather after bosses, wild plants, trees, nets, farming, creatures.</summary>
    public sealed class NatureWorldTests : IDisposable
    {
        /// <summary>
        /// One entry per Set call, holding the value the setting had just before that call, in call
        /// order; a setting changed twice gets two entries.
        /// </summary>
        private readonly List<KeyValuePair<Setting, object>> _restore = new List<KeyValuePair<Setting, object>>();

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test and each test
        /// starts with an empty restore list.
        /// </summary>
        public NatureWorldTests()
        {
            Loaded.Ensure();
        }

        public void Dispose()
        {
            // Walking the list from last to first leaves each setting at its earliest recorded
            // value. For example, ExtraCultivatorPlants starting at X, then set to true and then
            // to false, records X and then true; replaying true and then X ends at X.
            for (int i = _restore.Count - 1; i >= 0; i--) ConfigSync.RequestChange(_restore[i].Key, _restore[i].Value);
            _restore.Clear();
            HostSession.Frames(2);
        }

        // A setting changed the way the panel commits it; put back after the test.
        private void Set(Setting s, object value)
        {
            // Effective is read before the change is requested, so the entry holds the value from
            // before this test's change.
            _restore.Add(new KeyValuePair<Setting, object>(s, s.Effective));
            // The raw value goes through the setting's own Normalize before the change is
            // requested, so tests can pass plain bools, ints and strings.
            ConfigSync.RequestChange(s, s.Normalize(value));
        }

        private static GameObject Prefab(string name)
        {
            // Returns null when the scene has no prefab by that name; callers fall back to Known
            // or KnownItem with ??, or with a null check.
            return ZNetScene.instance.GetPrefab(name);
        }

        // A prefab under the inactive prefab root, known to the scene by name, as the game's Awake would have it.
        private static GameObject Known(string name, params Type[] parts)
        {
            // The ZNetView comes first, then the requested components in the given order.
            GameObject go = new GameObject(name);
            go.transform.SetParent(HostSession.Prefabs.transform);
            go.AddComponent<ZNetView>();
            foreach (Type t in parts) go.AddComponent(t);
            // Registered both in the prefab list and in the name-hash table, so a later
            // Prefab(name) returns this object and a second Known with the same name is skipped
            // through the ?? checks.
            ZNetScene.instance.m_prefabs.Add(go);
            ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
            return go;
        }

        private static GameObject KnownItem(string name)
        {
            // A prefab the scene already has is returned as it is, so any name, amount or shared
            // data set on it by an earlier test stays.
            GameObject go = Prefab(name);
            if (go != null) return go;
            // The shared name is "$item_" plus the lowercased prefab name, which is what the tests
            // pass to CountItems: "UqGridSeeds" counts as "$item_uqgridseeds".
            go = HostSession.Item(name, "$item_" + name.ToLowerInvariant(), 50, 0.1f);
            ZNetScene.instance.m_prefabs.Add(go);
            ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
            // Also added to ObjectDB's item list, not only the scene's prefab tables.
            ObjectDB.instance.m_items.Add(go);
            return go;
        }

        // Steps frames of the given length.
        private static void Seconds(float seconds, float step)
        {
            // The old step is put back in the finally block even if a frame throws, so a failing
            // test does not change the step length for the tests after it.
            float was = Time.frameStep;
            Time.frameStep = step;
            // The frame count is rounded up: 3 s at 0.5 s is 6 frames, 125 s at 5 s is 25, and 2 s
            // at 0.25 s is 8.
            try { HostSession.Frames(Mathf.CeilToInt(seconds / step)); }
            finally { Time.frameStep = was; }
        }

        private static List<T> Live<T>(string prefab) where T : Component
        {
            List<T> found = new List<T>();
            // Matches on the name with "(Clone)" removed and keeps only root-level objects, which
            // leaves out the templates parented under the prefab root; a placement ghost can still
            // match, so callers filter it out where needed.
            foreach (T c in UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.InstanceID))
                if (c != null && c.gameObject.name.Replace("(Clone)", "").Trim() == prefab && c.transform.parent == null) found.Add(c);
            return found;
        }

        // ---- 11: mist and weather after bosses ------------------------------------------------------

        [Fact]
        public void MistClearsAfterTheQueen_SwampAndNorthWeatherCalmAfterTheirBosses()
        {
            // A mist object with five particles, which the mist setting should clear once the
            // Queen is defeated.
            GameObject mistGo = new GameObject("ParticleMist_test");
            ParticleSystem ps = mistGo.AddComponent<ParticleSystem>();
            mistGo.AddComponent<ParticleMist>();
            // Rain is wet and Snow is freezing with snow buildup; these are the entries the test
            // expects to be dropped, while the plain Misty entry stays.
            EnvSetup rain = new EnvSetup { m_name = "Rain", m_isWet = true };
            EnvSetup misty = new EnvSetup { m_name = "Misty" };
            EnvSetup snow = new EnvSetup { m_name = "Snow", m_isFreezing = true, m_snowBuildup = 1f };
            // The scene's own Clear environment, compared by reference once the Deep North list
            // has been emptied.
            EnvSetup clear = EnvMan.instance.m_environments.Find(e => e.m_name == "Clear");
            BiomeSector swamp = new BiomeSector { Biome = Heightmap.Biome.Swamp };
            swamp.m_environments.Add(new EnvEntry { m_environment = "Rain", m_env = rain });
            swamp.m_environments.Add(new EnvEntry { m_environment = "Misty", m_env = misty });
            BiomeSector north = new BiomeSector { Biome = Heightmap.Biome.DeepNorth };
            north.m_environments.Add(new EnvEntry { m_environment = "Snow", m_env = snow });
            try
            {
                Set(Cfg.BgMist, true);
                Set(Cfg.BgSwampWeather, true);
                Set(Cfg.BgNorthWeather, true);
                // Before any boss key is set, all five particles must survive three seconds of
                // frames.
                ps.Emit(5);
                // Six half-second frames.
                Seconds(3f, 0.5f);
                // The Queen still lives: the mist stays, and so does the swamp's rain before Bonemass.
                Assert.Equal(5, ps.particleCount);
                // Both swamp entries are still offered while Bonemass lives.
                Assert.Equal(2, EnvMan.instance.GetAvailableEnvironments(swamp).Count);

                // The three boss keys are set together, and the next three seconds of frames check
                // mist, swamp and north at once.
                ZoneSystem.instance.SetGlobalKey("defeated_queen");
                ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
                ZoneSystem.instance.SetGlobalKey("defeated_frozenking_p3");
                Seconds(3f, 0.5f);
                Assert.Equal(0, ps.particleCount);
                Assert.Equal("Misty", Assert.Single(EnvMan.instance.GetAvailableEnvironments(swamp)).m_env.m_name);
                // Nothing calm left in the Deep North: Clear takes its place.
                Assert.Same(clear, Assert.Single(EnvMan.instance.GetAvailableEnvironments(north)).m_env);
            }
            finally
            {
                // The keys are removed again so later tests in the same session see the bosses
                // alive.
                ZoneSystem.instance.RemoveGlobalKey("defeated_queen");
                ZoneSystem.instance.RemoveGlobalKey("defeated_bonemass");
                ZoneSystem.instance.RemoveGlobalKey("defeated_frozenking_p3");
                // The mist object has no ZNetView, so it is destroyed with plain Object.Destroy
                // and not through ZNetScene.
                UnityEngine.Object.Destroy(mistGo);
                HostSession.Frames(1);
            }
        }

        // ---- planting grid ---------------------------------------------------------------------------

        [Fact]
        public void PlantingGrid_CtrlArrowWidensIt_OneClickPlantsEveryCell_PaidWithSeeds()
        {
            // One sapling piece costing one seed, with 10 seeds in the pack: the seed count
            // afterwards shows how many cells were paid for.
            GameObject seeds = KnownItem("UqGridSeeds");
            GameObject sapling = Prefab("UqGridSapling") ?? Known("UqGridSapling", typeof(Piece), typeof(Plant));
            Piece piece = sapling.GetComponent<Piece>();
            piece.m_name = "$piece_uqgridsapling";
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = seeds.GetComponent<ItemDrop>(), m_amount = 1 } };
            Plant plant = sapling.GetComponent<Plant>();
            plant.m_biome = Heightmap.Biome.Meadows;
            // A grow radius of 0.5 m keeps neighbouring grid cells from blocking each other's
            // space.
            plant.m_growRadius = 0.5f;
            Player player = Player.m_localPlayer;
            GameObject field = new GameObject("Heightmap_uqgrid");
            field.layer = LayerMask.NameToLayer("terrain");
            // The 1 m box centred at y = −0.5 has its top at y = 0, a Meadows terrain surface 40 m
            // square for the grid to land on.
            field.transform.position = new Vector3(0f, -0.5f, 0f);
            field.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
            field.AddComponent<Heightmap>().m_biome = Heightmap.Biome.Meadows;
            try
            {
                Set(Cfg.GridEnabled, true);
                player.GetInventory().AddItem(seeds, 10);
                using (Loaded.Building(piece))
                {
                    // The piece table is switched to the Farming skill while the sapling is being
                    // built.
                    player.m_buildPieces.m_skill = Skills.SkillType.Farming;
                    HostSession.Frames(2);
                    // Ctrl and Right Arrow are pressed together, then five frames pass before the
                    // single placement click.
                    Input.PressKey(KeyCode.LeftControl);
                    Input.PressKey(KeyCode.RightArrow);
                    HostSession.Frames(5);
                    Loaded.Place();
                    HostSession.Frames(5);
                }
                // Two saplings from one click, paid with one seed each: 10 − 2 = 8 seeds left.
                Assert.Equal(2, Live<Plant>("UqGridSapling").Count);
                Assert.Equal(8, player.GetInventory().CountItems("$item_uqgridseeds"));
            }
            finally
            {
                // Removes every root-level sapling, including any left behind when an assertion
                // failed.
                Loaded.Gone(Live<Plant>("UqGridSapling").ToArray());
                Loaded.Gone(field);
                player.GetInventory().RemoveAll();
            }
        }

        // ---- 15: wild plants in the cultivator ------------------------------------------------------

        [Fact]
        public void WildBush_InTheCultivator_PlantedPickedInItsBiome_PaidWithBerries()
        {
            GameObject cultivator = Prefab("Cultivator");
            if (cultivator == null)
            {
                cultivator = KnownItem("Cultivator");
                cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
                GameObject table = new GameObject("_CultivatorPieces");
                table.transform.SetParent(HostSession.Prefabs.transform);
                cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table.AddComponent<PieceTable>();
            }
            PieceTable pieces = cultivator.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            GameObject berry = KnownItem("Raspberry");
            GameObject bush = Prefab("RaspberryBush") ?? Known("RaspberryBush", typeof(Pickable));
            bush.GetComponent<Pickable>().m_itemPrefab = berry;
            // A respawn time of 300 minutes makes the bush one that grows back, so it qualifies;
            // the thistle's 0 keeps it out.
            bush.GetComponent<Pickable>().m_respawnTimeMinutes = 300f;
            // A plant that never grows back is a mistake the list checks for: it stays out.
            GameObject thistle = Prefab("Pickable_Thistle") ?? Known("Pickable_Thistle", typeof(Pickable));
            thistle.GetComponent<Pickable>().m_itemPrefab = KnownItem("Thistle");
            thistle.GetComponent<Pickable>().m_respawnTimeMinutes = 0f;

            Player player = Player.m_localPlayer;
            GameObject land = null;
            GameObject wild = null;
            ItemDrop.ItemData tool = null;
            try
            {
                Set(Cfg.ExtraCultivatorPlants, true);
                Set(Cfg.WildPlantsOwnBiome, true);
                // Seven one-second frames pass before the piece table is checked.
                Seconds(7f, 1f);
                Assert.Contains(bush, pieces.m_pieces);
                Assert.DoesNotContain(thistle, pieces.m_pieces);
                Piece piece = bush.GetComponent<Piece>();
                // The added bush costs exactly one requirement, five of the berry it yields.
                Piece.Requirement cost = Assert.Single(piece.m_resources);
                Assert.Equal(5, cost.m_amount);
                Assert.Same(berry, cost.m_resItem.gameObject);

                player.GetInventory().AddItem(cultivator, 1);
                tool = player.GetInventory().GetAllItems().Find(i => i.m_shared.m_buildPieces == pieces);
                player.EquipItem(tool);
                // Equipping the tool makes the bush the selected piece, so Loaded.Place places it.
                Assert.Same(piece, player.GetSelectedPiece());
                player.GetInventory().AddItem(berry, 5);
                // Raspberries grow in the Meadows only: none in the Black Forest.
                Assert.Equal(Heightmap.Biome.Meadows, piece.m_onlyInBiome);
                land = new GameObject("Heightmap_forest_wild");
                land.AddComponent<Heightmap>().m_biome = Heightmap.Biome.BlackForest;
                // Placing on Black Forest ground fails, so all five berries are still in the pack.
                Loaded.Place();
                Assert.Equal(5, player.GetInventory().CountItems("$item_raspberry"));

                land.GetComponent<Heightmap>().m_biome = Heightmap.Biome.Meadows;
                // The same ground switched to Meadows: the placement goes through and takes all
                // five berries, 5 − 5 = 0.
                Loaded.Place();
                Assert.Equal(0, player.GetInventory().CountItems("$item_raspberry"));
                // The placement ghost is also a root-level RaspberryBush, so it is excluded before
                // the single planted bush is taken.
                Pickable planted = Assert.Single(Live<Pickable>("RaspberryBush").FindAll(x => x.gameObject != player.m_placementGhost));
                // A bush the player plants starts as already picked, and the player who placed it
                // can remove it.
                Assert.True(planted.GetPicked());
                Assert.True(planted.GetComponent<Piece>().CanBeRemoved());
                // A bush the world grew itself has no creator and is never removable.
                wild = UnityEngine.Object.Instantiate(bush, new Vector3(5f, 0f, 5f), Quaternion.identity);
                Assert.False(wild.GetComponent<Piece>().CanBeRemoved());
                // The planted bush is destroyed through ZNetScene before the setting is turned
                // off.
                ZNetScene.instance.Destroy(planted.gameObject);

                Set(Cfg.ExtraCultivatorPlants, false);
                Seconds(7f, 1f);
                // After the setting goes back to false and seven more seconds pass, the bush is
                // gone from the piece table again.
                Assert.DoesNotContain(bush, pieces.m_pieces);
            }
            finally
            {
                // Unequip and RemoveAll run even if an assertion failed, so the next test starts
                // with an empty pack.
                player.UnequipItem(tool);
                player.GetInventory().RemoveAll();
                if (wild != null) Loaded.Gone(wild);
                if (land != null) Loaded.Gone(land);
            }
        }

        // ---- 17: tree regrowth ----------------------------------------------------------------------

        [Fact]
        public void FelledTree_StumpBecomesTheSapling_OnlyWhenRegrowthWasOnAtTheCut()
        {
            GameObject treePrefab = Prefab("Beech1");
            HitData chop = new HitData();
            // 1000 chop damage fells the beech in one hit.
            chop.m_damage.m_chop = 1000f;
            // Two beeches 16 m apart: the one at x = −8 is cut with regrowth off, the one at x = 8
            // with it on.
            TreeBase before = UnityEngine.Object.Instantiate(treePrefab, new Vector3(-8f, 0f, 8f), Quaternion.identity).GetComponent<TreeBase>();
            TreeBase tree = UnityEngine.Object.Instantiate(treePrefab, new Vector3(8f, 0f, 8f), Quaternion.identity).GetComponent<TreeBase>();
            HostSession.Frames(1);
            try
            {
                // Felled while regrowth is off: the stump is not remembered.
                before.Damage(chop);
                // Regrowth is switched on between the two cuts, so the outcome depends on the
                // setting's value at the moment of each cut.
                Set(Cfg.TreeRegrow, true);
                tree.Damage(chop);
                HostSession.Frames(1);
                // Both trees leave a stump at first.
                Assert.Equal(2, Live<ZNetView>("Beech_Stub").Count);

                // Ten minutes after the cut a sapling stands where the stump was.
                ZNet.instance.m_netTime += 700.0;
                // With net time moved 700 s forward, more than ten minutes past the cut, 25 frames
                // of 5 s are stepped.
                Seconds(125f, 5f);
                ZNetView stump = Assert.Single(Live<ZNetView>("Beech_Stub"));
                // The stump that stays is the one from the cut made while regrowth was off.
                Assert.Equal(new Vector3(-8f, 0f, 8f), stump.transform.position);
                ZNetView young = Assert.Single(Live<ZNetView>("Beech_Sapling"));
                Assert.Equal(new Vector3(8f, 0f, 8f), young.transform.position);
            }
            finally
            {
                // Also removes any tree, stump or sapling left behind when an assertion failed.
                foreach (string name in new[] { "Beech_Stub", "Beech1", "Beech_Sapling" })
                    foreach (ZNetView v in Live<ZNetView>(name)) ZNetScene.instance.Destroy(v.gameObject);
                HostSession.Frames(1);
            }
        }
            // ---- 18: fishing nets -----------------------------------------------------------------------

        [Fact]
        public void FishingNet_BaitByHand_TurnsIntoFishOverTime_OtherItemsRefused_NoWear()
        {
            // These Set calls run before the try, and Dispose still puts them back.
            GameObject bait = KnownItem("FishingBait");
            KnownItem("Fish1");
            Set(SkillRewards.Net.On, true);
            Set(SkillRewards.Net.Power, 1);
            // A 100 percent chance for Fish1, so every bait that turns must become that fish.
            Set(Cfg.NetChance["Fish1"], 100);
            GameObject prefab = Prefab("Cynotix_UQ_FishingNet");
            Assert.NotNull(prefab);
            Container net = UnityEngine.Object.Instantiate(prefab, new Vector3(20f, 0f, -20f), Quaternion.identity).GetComponent<Container>();
            Player player = Player.m_localPlayer;
            try
            {
                HostSession.Frames(1);
                Inventory inv = net.GetInventory();
                player.GetInventory().AddItem(bait, 2);
                // A plain E puts one bait in each time.
                Assert.True(net.Interact(player, false, false));
                Assert.True(net.Interact(player, false, false));
                Assert.Equal(0, player.GetInventory().CountItems("$item_fishingbait"));
                Assert.Equal(2, inv.CountItems("$item_fishingbait"));
                // Anything but bait stays out of a net.
                Assert.False(inv.AddItem(Prefab("Wood"), 1));

                // Four half-second frames before net time is moved, and four more after it.
                Seconds(2f, 0.5f);
                // Two and a half minutes at one minute a fish: both baits became fish.
                ZNet.instance.m_netTime += 150.0;
                Seconds(2f, 0.5f);
                Assert.Equal(2, inv.CountItems("$item_fish1"));
                Assert.Equal(0, inv.CountItems("$item_fishingbait"));

                // Nets never wear, even without support.
                WearNTear wear = net.GetComponent<WearNTear>();
                // Support wear is switched off, so only the net's own handling can keep its health
                // unchanged.
                wear.m_noSupportWear = false;
                float health = wear.m_health;
                // UpdateWear is called 100 s ahead of the current time; health must match the
                // value read just before.
                wear.UpdateWear(Time.time + 100f);
                Assert.Equal(health, wear.m_health);
            }
            finally
            {
                player.GetInventory().RemoveAll();
                Loaded.Gone(net);
            }
        }

        // ---- 19: smart monster ownership ------------------------------------------------------------

        // A connection with a ping far too high to hold monsters.
        private sealed class LaggySocket : ZLoopbackSocket
        {
            public LaggySocket(string host) : base(host) { }

            public override void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
            {
                localQuality = 1f;
                remoteQuality = 1f;
                // A 450 ms ping is reported for this connection; every other quality value is
                // fixed at full or zero.
                ping = 450;
                outByteSec = 0f;
                inByteSec = 0f;
            }
        }

        [Fact]
        public void LaggingPlayersMonsters_GoToTheHealthyHost_TamedOnesStay()
        {
            if (Prefab("Greydwarf_own") == null)
            {
                GameObject p = Known("Greydwarf_own", typeof(Character), typeof(MonsterAI));
                p.GetComponent<Character>().m_faction = Character.Faction.ForestMonsters;
            }
            // The lagging peer's uid, which both creatures are given as owner.
            const long lagger = 77001L;
            LaggySocket a = new LaggySocket("lagger-pc");
            ZLoopbackSocket b = new ZLoopbackSocket("server");
            // The two loopback sockets point at each other to form one connection.
            a.m_other = b;
            b.m_other = a;
            // The peer's reference position sits next to both creatures.
            ZNetPeer peer = new ZNetPeer(a, false) { m_uid = lagger, m_playerName = "Lagger", m_refPos = new Vector3(14f, 0f, 10f) };
            // The local player is moved near the creatures as well, so this session is a host
            // close enough to take them over.
            Loaded.MovePlayer(new Vector3(10f, 0f, 10f));
            ZNetView wild = UnityEngine.Object.Instantiate(Prefab("Greydwarf_own"), new Vector3(14f, 0f, 12f), Quaternion.identity).GetComponent<ZNetView>();
            ZNetView tame = UnityEngine.Object.Instantiate(Prefab("Greydwarf_own"), new Vector3(14f, 0f, 14f), Quaternion.identity).GetComponent<ZNetView>();
            float step = Time.frameStep;
            try
            {
                HostSession.Frames(1);
                // Only the second creature is marked tamed, and both start out owned by the
                // lagging peer.
                tame.GetZDO().Set(ZDOVars.s_tamed, true);
                wild.GetZDO().SetOwner(lagger);
                tame.GetZDO().SetOwner(lagger);
                ZNet.instance.m_peers.Add(peer);
                Set(Cfg.NetMonsters, true);
                // Ten seconds in trouble, ten seconds healthy, then the next five-second check.
                Time.frameStep = 0.02f;
                // Ten frames of 0.02 s per loop, stopping once the wild creature changes owner or
                // after 30 s of unscaled time, longer than the 25 s the comment above adds up.
                float until = Time.unscaledTime + 30f;
                while (Time.unscaledTime < until && wild.GetZDO().GetOwner() == lagger) HostSession.Frames(10);
                // The wild creature now belongs to this session, while the tamed one stays with
                // the lagger.
                Assert.Equal(ZDOMan.GetSessionID(), wild.GetZDO().GetOwner());
                Assert.Equal(lagger, tame.GetZDO().GetOwner());
            }
            finally
            {
                // The frame step is restored first, then the peer is removed and the player moved
                // back.
                Time.frameStep = step;
                ZNet.instance.m_peers.Remove(peer);
                Loaded.MovePlayer(Vector3.zero);
                // Only the owner removes an object for good: both are taken back from the lagging peer first.
                foreach (ZNetView v in new[] { wild, tame }) if (v != null && v.GetZDO() != null) v.GetZDO().SetOwner(ZDOMan.GetSessionID());
                Loaded.Gone(wild, tame);
            }
        }
            // ---- 3: extra tameable creatures ------------------------------------------------------------

        [Fact]
        public void ExtraCreatureWithoutMonsterAI_GetsTameable_EatsItsFoodByHand_RefusesWhenFull()
        {
            if (Prefab("Harex") == null)
            {
                GameObject p = Known("Harex", typeof(Character), typeof(BaseAI));
                // With BaseAI and not MonsterAI, the creature is the kind that has to be fed by
                // hand.
                p.GetComponent<Character>().m_name = "Harex";
            }
            GameObject carrot = KnownItem("Carrotx");
            Player player = Player.m_localPlayer;
            Tameable hare = null;
            try
            {
                // The "add animal" page commits the list; the creature gets its own settings.
                Set(Cfg.AnimalExtra, "Harex");
                HostSession.Frames(1);
                AnimalDef def = Cfg.AnimalFor("Harex");
                Assert.NotNull(def);
                Assert.True(def.NoAI);
                Set(def.AllowTame, true);
                // The food list names one real item and one unknown one; the Tameable is still
                // added to the prefab.
                Set(def.Foods, "Carrotx, NoSuchFood");
                HostSession.Frames(1);
                Assert.NotNull(Prefab("Harex").GetComponent<Tameable>());

                hare = UnityEngine.Object.Instantiate(Prefab("Harex"), new Vector3(-15f, 0f, 15f), Quaternion.identity).GetComponent<Tameable>();
                HostSession.Frames(1);
                player.GetInventory().AddItem(carrot, 2);
                // The carrots are taken as the pack's first item, which relies on the pack having
                // been emptied in earlier cleanups.
                ItemDrop.ItemData held = player.GetInventory().GetAllItems()[0];
                // Fed by hand: the carrot used while looking at the hare.
                Loaded.MovePlayer(new Vector3(-15f, 0f, 13f));
                Loaded.Face(hare.transform.position);
                player.UseItem(null, held, false);
                Assert.Equal(1, player.GetInventory().CountItems("$item_carrotx"));
                // A nonzero last-feeding stamp in the hare's ZDO shows the carrot was eaten.
                Assert.NotEqual(0L, hare.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L));

                // Fed already: the second carrot stays in the pack and the player is told.
                player.UseItem(null, player.GetInventory().GetAllItems()[0], false);
                Assert.Equal(1, player.GetInventory().CountItems("$item_carrotx"));
                Assert.Contains(Translation.T("an_not_hungry", "Harex"), MessageHud.instance.m_shown);

                // Fed, it tames by the game's taming step: three seconds every three seconds, so 6 s left take 6 s.
                hare.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tamed, 6f);
                // About 2 s of frames is not enough for 6 s of taming; about 5 s more, 7 s in all,
                // is.
                HostSession.Frames(Mathf.CeilToInt(2f / Time.deltaTime));
                Assert.False(hare.IsTamed());
                HostSession.Frames(Mathf.CeilToInt(5f / Time.deltaTime));
                Assert.True(hare.IsTamed());
            }
            finally
            {
                player.GetInventory().RemoveAll();
                if (hare != null) Loaded.Gone(hare);
            }
        }
        [Fact]
        public void ExtraCreatureWithMonsterAI_GetsTameable_EatsItsFoodDroppedNearby()
        {
            // This creature has MonsterAI, so it is expected to find dropped food by itself.
            if (Prefab("Boarx") == null) Known("Boarx", typeof(Character), typeof(MonsterAI));
            GameObject carrot = KnownItem("Carrotx");
            Tameable boar = null;
            ItemDrop food = null;
            try
            {
                Set(Cfg.AnimalExtra, "Boarx");
                HostSession.Frames(1);
                AnimalDef def = Cfg.AnimalFor("Boarx");
                Set(def.AllowTame, true);
                Set(def.Foods, "Carrotx");
                HostSession.Frames(1);
                boar = UnityEngine.Object.Instantiate(Prefab("Boarx"), new Vector3(-15f, 0f, 15f), Quaternion.identity).GetComponent<Tameable>();
                // A carrot dropped four metres off: the hungry creature finds it, walks up and eats it.
                food = UnityEngine.Object.Instantiate(carrot, new Vector3(-11f, 0f, 15f), Quaternion.identity).GetComponent<ItemDrop>();
                // Thirty half-second frames give the boar 15 s to reach and eat the carrot.
                Seconds(15f, 0.5f);
                Assert.Empty(Live<ItemDrop>("Carrotx"));
                Assert.NotEqual(0L, boar.GetComponent<ZNetView>().GetZDO().GetLong(ZDOVars.s_tameLastFeeding, 0L));
            }
            finally { Loaded.Gone(boar, food); }
        }

            // ---- 9: creature infusions ------------------------------------------------------------------

        [Fact]
        public void WildMonster_RollsTheOnlyAllowedTrait_QuickMovesFaster_TamedAndAnimalsNeverRoll()
        {
            if (Prefab("Skeleton_inf") == null)
            {
                GameObject p = Known("Skeleton_inf", typeof(Character), typeof(MonsterAI));
                p.GetComponent<Character>().m_faction = Character.Faction.Undead;
                p.GetComponent<Character>().m_runSpeed = 10f;
                GameObject deer = Known("Deer_inf", typeof(Character), typeof(BaseAI));
                deer.GetComponent<Character>().m_faction = Character.Faction.AnimalsVeg;
            }
            // The ZDO int key under which a creature's rolled trait is stored; the deer check
            // reads it to see that a roll took place.
            int key = "Cynotix.UQ.Trait".GetStableHashCode();
            Set(Cfg.CiEnabled, true);
            // Trait chance 100 and infusion chance 0: every wild monster gets a trait and none
            // gets an infusion.
            Set(Cfg.CiTraitChance, 100);
            Set(Cfg.CiInfusionChance, 0);
            // Index 0 is skipped and every other trait except Quick is turned off, so Quick is the
            // only trait that can roll.
            for (int t = 1; t < Cfg.CiTraits.Length; t++)
                if (Cfg.CiTraits[t] != null && t != CreatureInfusions.Quick) Set(Cfg.CiTraits[t], false);
            HostSession.Frames(1);
            Character skeleton = UnityEngine.Object.Instantiate(Prefab("Skeleton_inf"), new Vector3(-20f, 0f, -20f), Quaternion.identity).GetComponent<Character>();
            Character deer2 = UnityEngine.Object.Instantiate(Prefab("Deer_inf"), new Vector3(-22f, 0f, -20f), Quaternion.identity).GetComponent<Character>();
            try
            {
                Seconds(2f, 0.25f);
                Assert.Equal(CreatureInfusions.Quick, CreatureInfusions.Get(skeleton).Trait);
                // The run speed of 10 becomes 14, which is 40 percent faster, checked to three
                // decimal places.
                Assert.Equal(14f, skeleton.m_runSpeed, 3);
                // An animal of the meadows is rolled once, as ordinary, and stays as it was.
                Assert.Null(CreatureInfusions.Get(deer2));
                // The deer has no trait, yet its ZDO holds a nonzero value under the key, so it
                // was rolled once and recorded.
                Assert.NotEqual(0, deer2.GetComponent<ZNetView>().GetZDO().GetInt(key, 0));
            }
            finally { Loaded.Gone(skeleton, deer2); }
        }
            // ---- 14: farming: area harvest --------------------------------------------------------------

        [Fact]
        public void ShiftE_HarvestsTheAimedKindAround_ShiftR_ReplantsWhereTheCropWasPicked()
        {
            GameObject turnip = KnownItem("Turnipx");
            GameObject seeds = KnownItem("TurnipSeedsx");
            if (Prefab("Pickable_Turnipx") == null)
            {
                // The crop needs a collider so it can be aimed at and found around the aimed one.
                GameObject p = Known("Pickable_Turnipx", typeof(Pickable), typeof(BoxCollider));
                p.GetComponent<Pickable>().m_itemPrefab = turnip;
                // On the Default layer, where a crop stands among the planting-space layers.
                p.layer = LayerMask.NameToLayer("Default");
                GameObject sapling = Known("sapling_turnipx", typeof(Piece), typeof(Plant));
                // The sapling grows into this crop, and its requirement of one seed is what
                // replanting pays.
                sapling.GetComponent<Plant>().m_grownPrefabs = new[] { p };
                sapling.GetComponent<Plant>().m_growRadius = 0.5f;
                sapling.GetComponent<Plant>().m_biome = Heightmap.Biome.Meadows;
                // A grow time of 3000 s is 50 minutes, which the hover later shows as "50:00".
                sapling.GetComponent<Plant>().m_growTime = 3000f;
                sapling.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = seeds.GetComponent<ItemDrop>(), m_amount = 1 } };
            }
            // Meadows ground under all the crops.
            GameObject land = new GameObject("Heightmap_turnipx");
            land.layer = LayerMask.NameToLayer("terrain");
            land.AddComponent<Heightmap>().m_width = 100;
            // A 100 m square, 0.1 m thick terrain box under all five crops.
            land.AddComponent<BoxCollider>().size = new Vector3(100f, 0.1f, 100f);
            Player player = Player.m_localPlayer;
            List<Pickable> crops = new List<Pickable>();
            // Three crops within about 3 m of the origin, the first two 2 m apart; the other two
            // stand 30 m out on each side, far outside any harvest around the first.
            foreach (Vector3 at in new[] { new Vector3(1f, 0f, 2f), new Vector3(-1f, 0f, 2f), new Vector3(0f, 0f, 3f), new Vector3(30f, 0f, 0f), new Vector3(-30f, 0f, 0f) })
                crops.Add(UnityEngine.Object.Instantiate(Prefab("Pickable_Turnipx"), at, Quaternion.identity).GetComponent<Pickable>());
            try
            {
                Set(Cfg.HarvestEnabled, true);
                HostSession.Frames(1);
                Loaded.Face(crops[0].transform.position);
                HostSession.Frames(1);
                Input.PressKey(KeyCode.LeftShift);
                Input.PressKey(KeyCode.E);
                HostSession.Frames(3);
                // Picked crops that do not grow back are gone; the one outside the harvest radius stands.
                Assert.True(crops[0] == null && crops[1] == null && crops[2] == null);
                Assert.False(crops[3] == null);
                // The game's own Use picks the aimed crop; the harvest takes the two around it.
                Assert.Contains(Translation.T("fmu_msg_harvest_done", 2), MessageHud.instance.m_shown);

                // Replanting pays a seed and plants where the picked crop stood.
                Loaded.MovePlayer(new Vector3(29f, 0f, 0f));
                player.GetInventory().AddItem(seeds, 1);
                Loaded.Face(crops[3].transform.position);
                HostSession.Frames(1);
                Input.PressKey(KeyCode.LeftShift);
                Input.PressKey(KeyCode.R);
                HostSession.Frames(3);
                Assert.True(crops[3] == null);
                Plant planted = Assert.Single(Live<Plant>("sapling_turnipx"));
                // The sapling stands at the picked crop's x = 30, to two decimals, and the single
                // seed is used up.
                Assert.Equal(30f, planted.transform.position.x, 2);
                Assert.Equal(0, player.GetInventory().CountItems("$item_turnipseedsx"));
                Assert.Contains(Translation.T("fmu_msg_harvest_replant", 1, 1), MessageHud.instance.m_shown);
                // With the growth timer on, the young plant's hover tells when it is grown (the picked turnip taken away).
                Loaded.Gone(Live<ItemDrop>("Turnipx").ToArray());
                Set(Cfg.ShowGrowTimer, true);
                HostSession.Frames(1);
                Assert.Same(planted.gameObject, player.GetHoverObject());
                // The timer line is added at the end of the hover text, after a newline.
                Assert.EndsWith("\n" + Translation.T("fmu_ready_in", "50:00"), planted.GetHoverText());
                // A crop picked by hand (E) and then the chord at once: the dropped turnip is hovered, the crop replanted.
                Loaded.MovePlayer(new Vector3(-29f, 0f, 0f));
                player.GetInventory().AddItem(seeds, 1);
                Loaded.Face(crops[4].transform.position);
                HostSession.Frames(1);
                Input.PressKey(KeyCode.E);
                HostSession.Frames(2);
                Assert.True(crops[4] == null);
                // After a plain E the crop is gone and the hover is on the dropped turnip, not on
                // a crop.
                Assert.Same(Assert.Single(Live<ItemDrop>("Turnipx")).gameObject, player.GetHoverObject());
                Input.PressKey(KeyCode.LeftShift);
                Input.PressKey(KeyCode.R);
                HostSession.Frames(3);
                // Shift+R still replants at x = −30 even though the hover is on the dropped item.
                Assert.Contains(Live<Plant>("sapling_turnipx"), pl => Mathf.Abs(pl.transform.position.x + 30f) < 0.01f);
            }
            finally
            {
                Loaded.MovePlayer(Vector3.zero);
                // Crops, dropped turnips and saplings are networked and go through ZNetScene; the
                // terrain has no ZNetView and is destroyed directly.
                foreach (Pickable c in crops) if (c != null) ZNetScene.instance.Destroy(c.gameObject);
                foreach (ItemDrop d in Live<ItemDrop>("Turnipx")) ZNetScene.instance.Destroy(d.gameObject);
                foreach (Plant pl in Live<Plant>("sapling_turnipx")) ZNetScene.instance.Destroy(pl.gameObject);
                UnityEngine.Object.Destroy(land);
                HostSession.Frames(1);
            }
        }
    }
}
