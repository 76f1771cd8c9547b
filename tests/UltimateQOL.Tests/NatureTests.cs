/*
 * Runs xUnit tests against the running game with the plug-in loaded, for its creature, taming,
 * breeding, difficulty, day-length, serpent, plant-removal and creature-editor features. Each test
 * changes settings through Set, which records the prior effective value, and Dispose undoes them
 * in reverse order, so a test leaves the settings as it found them. Missing prefabs are built once
 * by the static helpers and registered in the scene's tables, then reused by later tests. Objects
 * spawned by a test are destroyed in its finally block, and a frame is stepped so the removal
 * takes effect before the next test.
 */
using System;
using System.Collections.Generic;
using Host;
using UnityEngine;
using Xunit;

namespace UltimateQOL.Tests
{
    /// <summary>Area "nature": creatures, animals, difficulty, day length, plants and nets, through the loaded plug-in.</summary>
    public sealed class NatureTests : IDisposable
    {
        /// <summary>
        /// Pairs of setting and the effective value it had before this test changed it. They are
        /// replayed back to front, so a setting changed twice ends at its first recorded value.
        /// </summary>
        private readonly List<KeyValuePair<Setting, object>> _restore = new List<KeyValuePair<Setting, object>>();

        public NatureTests()
        {
            // Makes sure the plug-in is loaded before any test body runs.
            Loaded.Ensure();
        }

        public void Dispose()
        {
            // Puts back every setting the test changed. The two frames that follow let the
            // requested changes be applied before the next test starts.
            RestoreNow();
            HostSession.Frames(2);
        }

        private void RestoreNow()
        {
            // Walks the list backwards. For example, MaxRange is recorded first with its original
            // value, then with 2 before being set to 3. The replay sets 2, then the original, so
            // the original wins.
            for (int i = _restore.Count - 1; i >= 0; i--) ConfigSync.RequestChange(_restore[i].Key, _restore[i].Value);
            _restore.Clear();
        }

        // A setting changed the way the panel commits it; put back after the test.
        private void Set(Setting s, object value)
        {
            // The current effective value is captured before the request, so the restore uses what
            // was in force and not the normalized new value.
            _restore.Add(new KeyValuePair<Setting, object>(s, s.Effective));
            ConfigSync.RequestChange(s, s.Normalize(value));
        }

        private static GameObject Prefab(string name)
        {
            // Returns null when the scene has no prefab of that name; the builders below rely on
            // this to make a prefab only once.
            return ZNetScene.instance.GetPrefab(name);
        }

        // A prefab added to the scene's list and name table, as the game's Awake would have it.
        private static void Known(GameObject go)
        {
            // The prefab goes into both the list and the hash-keyed table, because lookups by name
            // go through the stable hash of the name.
            ZNetScene.instance.m_prefabs.Add(go);
            ZNetScene.instance.m_namedPrefabs[go.name.GetStableHashCode()] = go;
        }

        // An item prefab known to the scene and the object database, made once.
        private static GameObject Food(string name)
        {
            GameObject go = Prefab(name);
            // A prefab already known, whether from the game or from an earlier test, is returned
            // as is, so every test shares one food item.
            if (go != null) return go;
            go = HostSession.Item(name, "$item_" + name.ToLowerInvariant(), 20, 1f);
            // Marks the item as a consumable, as food items are.
            go.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            Known(go);
            // The item is also added to the object database, so inventories and other item lookups
            // can resolve it as well as the scene.
            ObjectDB.instance.m_items.Add(go);
            return go;
        }

        // A tameable creature prefab with its food, as the game has the wolf.
        private static GameObject Tamer(string name, string food)
        {
            GameObject go = Prefab(name);
            // A prefab that already exists is reused unchanged. That includes one that a later
            // test has given a Procreation component.
            if (go != null) return go;
            go = new GameObject(name);
            go.transform.SetParent(HostSession.Prefabs.transform);
            go.AddComponent<ZNetView>();
            go.AddComponent<Character>().m_name = "$enemy_" + name.ToLowerInvariant();
            // The wolf's food list gets the food prefab's ItemDrop, which Food creates first if
            // needed, so the creature has something it will eat.
            go.AddComponent<MonsterAI>().m_consumeItems.Add(Food(food).GetComponent<ItemDrop>());
            go.AddComponent<Tameable>();
            Known(go);
            return go;
        }

        // A monster of the forest, as the game has the greyling.
        private static void Greyling()
        {
            // Built only once per session. The faction is set, but no level, so its stars come
            // only from the difficulty settings.
            if (Prefab("Greyling") != null) return;
            GameObject p = new GameObject("Greyling");
            p.transform.SetParent(HostSession.Prefabs.transform);
            p.AddComponent<ZNetView>();
            p.AddComponent<Character>().m_faction = Character.Faction.ForestMonsters;
            p.AddComponent<MonsterAI>();
            Known(p);
        }

        // Spawns a prefab two metres ahead of the player with the console's spawn and returns its component.
        private static T Spawn<T>(string prefab) where T : Component
        {
            // Takes a snapshot of every existing component of the type, so the newly spawned one
            // can be told apart from the others.
            List<T> before = new List<T>(UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None));
            HostSession.Command("spawn " + prefab);
            HostSession.Frames(1);
            // Returns the first component not in the snapshot, or null if the spawn produced none
            // within the frame.
            return Array.Find(UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None), t => !before.Contains(t));
        }

        // Steps frames of the given length.
        private static void Seconds(float seconds, float step = 5f)
        {
            // The frame step is saved and put back in the finally block, so a failing assert
            // cannot leave later tests running with a changed clock.
            float was = Time.frameStep;
            Time.frameStep = step;
            // Frame count is rounded up. For example, Seconds(3f, 0.5f) steps 6 frames of 0.5 s,
            // and Seconds(5f) steps one 5 s frame.
            try { HostSession.Frames(Mathf.CeilToInt(seconds / step)); }
            finally { Time.frameStep = was; }
        }

        // ---- 1: feeding from chests ----------------------------------------------------------------

        [Fact]
        public void TamedWolf_EatsOneFoodFromANearbyChest()
        {
            Tamer("Wolf", "RawMeat");
            // The feeding option is switched on before the wolf exists, so the wolf is covered
            // from its first check.
            Set(Cfg.AnimalFor("Wolf").Feed, true);
            Container chest = Spawn<Container>("piece_chest_wood");
            Character wolf = Spawn<Character>("Wolf");
            try
            {
                // Three pieces of meat go in. If the wolf eats exactly one, two remain, which is
                // what the count check below expects.
                chest.GetInventory().AddItem(Food("RawMeat"), 3);
                wolf.SetTamed(true);
                ZDO zdo = wolf.GetComponent<ZNetView>().GetZDO();
                // The first check comes within two minutes of the wolf being known.
                for (int i = 0; i < 30 && zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L) == 0L; i++) Seconds(5f);

                // A non-zero last-feeding stamp shows that the wolf was fed from the chest and not
                // merely left alone.
                Assert.NotEqual(0L, zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L));
                Assert.Equal(2, chest.GetInventory().CountItems(Food("RawMeat").GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            }
            finally
            {
                // The wolf and the chest are destroyed through the scene, which also removes their
                // networked state.
                ZNetScene.instance.Destroy(wolf.gameObject);
                ZNetScene.instance.Destroy(chest.gameObject);
                HostSession.Frames(1);
            }
        }

        // ---- 2: animal timings per kind ------------------------------------------------------------

        [Fact]
        public void TamingAndFedTimes_FollowTheKindsSettings_AndGoBackWhenDefault()
        {
            Tamer("Wolf", "RawMeat");
            Tameable wolf = Spawn<Tameable>("Wolf");
            try
            {
                // The component's own values are kept, so the scaled values can be compared with
                // them and the restored values matched exactly.
                float taming = wolf.m_tamingTime, fed = wolf.m_fedDuration;
                AnimalDef def = Cfg.AnimalFor("Wolf");
                Set(def.TameSpeed, 200);
                Set(def.FoodSpeed, 300);
                HostSession.Frames(1);
                // Speed 200 halves the taming time; food 300 % keeps it fed three times as long.
                Assert.Equal(taming / 2f, wolf.m_tamingTime, 3);
                Assert.Equal(fed * 3f, wolf.m_fedDuration, 3);

                Set(def.TameSpeed, 100);
                Set(def.FoodSpeed, 100);
                HostSession.Frames(1);
                // Exact equality without a precision argument: at 100 the fields must hold the
                // original values again, not values recomputed from them.
                Assert.Equal(taming, wolf.m_tamingTime);
                Assert.Equal(fed, wolf.m_fedDuration);
            }
            finally { ZNetScene.instance.Destroy(wolf.gameObject); }
        }

        // ---- 4: breeding limits ---------------------------------------------------------------------

        [Fact]
        public void Breeding_BlockedByKind_RangeCap_AndServerCount_OnlyTheServersCountsTaken_TheYoungTameWithTheOffspringStar()
        {
            GameObject prefab = Tamer("Wolf", "RawMeat");
            // The shared Wolf prefab gets Procreation only once; its offspring is itself and it
            // needs 100 love points.
            if (prefab.GetComponent<Procreation>() == null)
            {
                Procreation pr = prefab.AddComponent<Procreation>();
                pr.m_myPrefab = prefab;
                pr.m_requiredLovePoints = 100;
            }
            Procreation a = Spawn<Procreation>("Wolf");
            Procreation b = Spawn<Procreation>("Wolf");
            Character young = null;
            try
            {
                foreach (Procreation p in new[] { a, b })
                {
                    p.GetComponent<Character>().SetTamed(true);
                    // Both wolves are tamed and freshly fed, so the only things that can block
                    // breeding are the limits under test.
                    p.GetComponent<Tameable>().ResetFeedingTimer();
                }
                ZDO zdo = a.GetComponent<ZNetView>().GetZDO();
                AnimalDef def = Cfg.AnimalFor("Wolf");

                Set(def.BlockBreed, true);
                a.Procreate();
                // With the kind blocked, Procreate adds no love point.
                Assert.Equal(0, zdo.GetInt("lovePoints", 0));

                // Clears the block so only the range cap applies from here on.
                RestoreNow();
                // Two wolves are nearby. A cap of 2 blocks Procreate and a cap of 3 lets it add
                // one love point.
                Set(def.MaxRange, 2);
                a.Procreate();
                Assert.Equal(0, zdo.GetInt("lovePoints", 0));
                Set(def.MaxRange, 3);
                a.Procreate();
                Assert.Equal(1, zdo.GetInt("lovePoints", 0));

                // The server counts the tamed wolves of the world and shares the number.
                RestoreNow();
                Set(def.MaxServer, 2);
                // Five frames give the server time to count the world's tamed wolves and share the
                // result.
                HostSession.Frames(5);
                int total;
                Assert.True(AnimalCounts.TryGet("Wolf".GetStableHashCode(), out total));
                // The shared count is the two spawned wolves. Having reached the cap of 2,
                // Procreate leaves the love points at 1.
                Assert.Equal(2, total);
                a.Procreate();
                Assert.Equal(1, zdo.GetInt("lovePoints", 0));

                // Counts from anyone but the server are ignored.
                ZPackage forged = new ZPackage();
                // The package has one entry, the wolf's hash with a count of 0. It is routed as if
                // sent from a peer id that is not the server's, so the shared total must stay 2.
                forged.Write(1);
                forged.Write("Wolf".GetStableHashCode());
                forged.Write(0);
                ZRoutedRpc.instance.InvokeRoutedRPCAs(123456789L, 0L, AnimalCounts.RpcName, forged);
                Assert.True(AnimalCounts.TryGet("Wolf".GetStableHashCode(), out total));
                Assert.Equal(2, total);

                // Due, the wolf gives birth: the young is tame like its parent, a star up with the offspring star at 100 %.
                RestoreNow();
                Set(Cfg.OfChance, 100);
                // The offspring is set to an existing Boar prefab, and the pregnancy stamp is set
                // far in the past, so the next Procreate gives birth at once.
                a.m_offspring = Prefab("Boar");
                zdo.Set(ZDOVars.s_pregnant, 1L);
                a.Procreate();
                // The newborn is taken as the last character in the list, the one added most
                // recently.
                young = Character.GetAllCharacters()[Character.GetAllCharacters().Count - 1];
                Assert.True(young.IsTamed());
                // Level 2 is the parent's level plus the one star that the offspring chance of 100
                // % always grants.
                Assert.Equal(2, young.GetLevel());
            }
            finally
            {
                // The young is null when the birth failed, so it is destroyed only when it exists.
                if (young != null) ZNetScene.instance.Destroy(young.gameObject);
                ZNetScene.instance.Destroy(a.gameObject);
                ZNetScene.instance.Destroy(b.gameObject);
                HostSession.Frames(1);
            }
        }

        // ---- 8: star levels and size ----------------------------------------------------------------

        [Fact]
        public void NewEnemy_GetsTheMinimumStars_AndGrowsPerStar()
        {
            Greyling();
            Set(Cfg.DfMinStars, 2);
            Set(Cfg.DfMaxStars, 2);
            Set(Cfg.DfSizePerStar, 10);
            // Custom difficulty is switched on last and a frame is stepped, so the star settings
            // are in force before the spawn.
            Set(Cfg.DifficultyCustom, true);
            HostSession.Frames(1);
            Character monster = Spawn<Character>("Greyling");
            try
            {
                // Three seconds in half-second frames, six frames, give the plug-in time to act on
                // the new creature.
                Seconds(3f, 0.5f);
                // Two stars mean level 3, and with 10 % per star the scale is 1 + 2 × 0.10 = 1.2.
                Assert.Equal(3, monster.GetLevel());
                Assert.Equal(1.2f, monster.transform.localScale.x, 3);
            }
            finally { ZNetScene.instance.Destroy(monster.gameObject); HostSession.Frames(1); }
        }

        [Fact]
        public void StarRings_OnTheMapOpenedWithItsKey_TheChipHidesAndShowsThem()
        {
            Set(Cfg.DsOn, true);
            Set(Cfg.DsMapRings, true);
            Set(Cfg.DsStart, 2000);
            Set(Cfg.DsWidth, 2000);
            Set(Cfg.DifficultyCustom, true);
            // M opens the large map; the two frames let it draw its controls into the GUI log.
            Input.PressKey(KeyCode.M);
            HostSession.Frames(2);
            // The first ring's label on the large map; the chip hides the rings, clicked again it shows them.
            string ring = Translation.T("ds_ring_label", 1, 1, 10), hide = Translation.T("ds_map_hide"), show = Translation.T("ds_map_show");
            Assert.Contains(GuiLog.Controls, c => c.Text == ring);
            // Finds the chip by its label, clicks the centre of its rectangle and waits two
            // frames. It then checks that the chip shows the other label and that the ring label
            // is present or absent as expected.
            void Click(string chip, string then, bool rings)
            {
                int at = GuiLog.Controls.FindIndex(c => c.Text == chip);
                Assert.True(at >= 0, "chip not drawn: " + chip);
                GuiLog.Click(GuiLog.RectOf(at).center);
                HostSession.Frames(2);
                Assert.Contains(GuiLog.Controls, c => c.Text == then);
                Assert.Equal(rings, GuiLog.Controls.Exists(c => c.Text == ring));
            }
            Click(hide, show, false);
            Click(show, hide, true);
        }

        // ---- 10: peaceful biomes -------------------------------------------------------------------

        [Fact]
        public void PeacefulBiome_CalmAfterTheBoss_UntilAPlayerHitsIt()
        {
            // A meadows heightmap is placed at the spot where the monster will stand, so the biome
            // there reads as meadows.
            GameObject land = new GameObject("Heightmap_meadows");
            land.transform.position = new Vector3(700f, 0f, 700f);
            land.AddComponent<Heightmap>().m_biome = Heightmap.Biome.Meadows;
            Greyling();
            Character monster = Spawn<Character>("Greyling");
            monster.transform.position = new Vector3(700f, 0f, 700f);
            Player player = Player.m_localPlayer;
            try
            {
                Set(Cfg.BgPeaceful, true);
                // Before the boss key is set, the monster is still hostile even with the option
                // on.
                Assert.True(BaseAI.IsEnemy(monster, player));
                ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                // Two one-second frames let the plug-in notice the new global key.
                Seconds(2f, 1f);
                Assert.False(BaseAI.IsEnemy(monster, player));
                Assert.False(monster.GetComponent<MonsterAI>().IsEnemy(player));
                // A creature never calms toward other creatures, only toward players.
                Assert.True(BaseAI.IsEnemy(player, monster));

                HitData hit = new HitData();
                // A single point of damage with the player as attacker is enough to make the
                // monster hostile again.
                hit.m_damage.m_damage = 1f;
                hit.SetAttacker(player);
                monster.Damage(hit);
                HostSession.Frames(1);
                Assert.True(BaseAI.IsEnemy(monster, player));
            }
            finally
            {
                // The global key is removed first, so later tests do not start in a world where
                // the boss is defeated.
                ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                ZNetScene.instance.Destroy(monster.gameObject);
                UnityEngine.Object.Destroy(land);
                HostSession.Frames(1);
            }
        }

        // ---- 11: vegvisirs disabled ----------------------------------------------------------------

        [Fact]
        public void DisabledVegvisir_CannotBeRead()
        {
            GameObject go = new GameObject("Vegvisir_test");
            go.transform.position = new Vector3(0f, 0f, 2f);
            Vegvisir stone = go.AddComponent<Vegvisir>();
            // The pin count is taken before the stone is used. The one pin that reading adds is
            // what the asserts count, and the finally block removes it.
            int pins = Minimap.instance.m_pins.Count;
            try
            {
                Loaded.Use(stone);
                Assert.Equal(pins + 1, Minimap.instance.m_pins.Count);
                Set(Cfg.BgNoVegvisir, true);
                // Using the disabled stone adds no further pin, and its hover text is empty.
                Loaded.Use(stone);
                Assert.Equal(pins + 1, Minimap.instance.m_pins.Count);
                Assert.Equal("", stone.GetHoverText());
            }
            finally
            {
                // Reading the stone showed its place on the map with a pin: both are put back.
                Minimap.instance.m_pins.RemoveRange(pins, Minimap.instance.m_pins.Count - pins);
                // Reading the stone may have opened the map, so the map is closed again.
                Minimap.instance.SetMapMode(Minimap.MapMode.None);
                UnityEngine.Object.Destroy(go);
                HostSession.Frames(1);
            }
        }

        // ---- 12: day and night length --------------------------------------------------------------

        [Fact]
        public void DayLength_ServerWritesTheKey_LengthFollows_DayNumberKept()
        {
            EnvMan env = EnvMan.instance;
            long vanilla = env.m_dayLengthSec;
            // Only the day number is checked, so changing the day length must not move the world
            // to a different day.
            int day = env.GetCurrentDay();
            try
            {
                Set(Cfg.DayMinutes, 40);
                Set(Cfg.NightMinutes, 20);
                Seconds(4f, 0.5f);
                string key;
                Assert.True(ZoneSystem.instance.GetGlobalKey("cynotix_uq_daycycle", out key));
                // Forty minutes of day and twenty of night make 60 minutes, 3600 seconds.
                Assert.Equal(3600L, env.m_dayLengthSec);
                Assert.Equal(day, env.GetCurrentDay());
            }
            finally
            {
                // Back at 21 + 9 minutes the server rewrites the key; without any key the game's own length returns.
                RestoreNow();
                Seconds(3f, 0.5f);
                // With the key removed, the following three seconds let the game's own length take
                // over again.
                ZoneSystem.instance.RemoveGlobalKey("cynotix_uq_daycycle");
                Seconds(3f, 0.5f);
            }
            // The check sits after the finally block, so it sees the state once the cleanup has
            // run.
            Assert.Equal(vanilla, env.m_dayLengthSec);
        }

        // ---- 13: sea serpents -----------------------------------------------------------------------

        [Fact]
        public void SerpentSpawns_ScaledAndByDay_OriginalsBackAtDefault()
        {
            // The world's serpents: at night, chance 10, interval 1000, max 1.
            SpawnSystem.SpawnData data = HostSession.Main.GetComponent<SpawnSystemList>().m_spawners.Find(d => d.m_name == "Serpent");
            float step = Time.frameStep;
            // One-second frames make each stepped frame one second of game time for the spawn
            // system.
            Time.frameStep = 1f;
            try
            {
                // Past the last turn's interval (forgotten: an earlier test may have set the clock back before it), then
                // midday, well before the evening.
                HostSession.Main.GetComponent<SpawnSystem>().m_spawnTimes.Remove(data);
                ZNet.instance.m_netTime += 1000.0;
                while (EnvMan.instance.GetDayFraction() < 0.3f || EnvMan.instance.GetDayFraction() > 0.6f) ZNet.instance.m_netTime += 60.0;
                // A factor of 10: chance 10 becomes 100, interval 1000 becomes 100, and at most 1
                // becomes 10.
                Set(Cfg.SerpentSpawnPercent, 1000);
                Assert.Equal(100f, data.m_spawnChance);
                Assert.Equal(100f, data.m_spawnInterval);
                Assert.Equal(10, data.m_maxSpawned);
                // The world's spawning out on the sea east of the start: no serpent by day until they may come by day,
                // then its maximum at once, each 5 m under the water.
                Loaded.MovePlayer(new Vector3(500f, 0f, 0f));
                HostSession.Frames(5);
                Assert.Empty(Serpents());
                Set(Cfg.SerpentsByDay, true);
                // The setting is applied to the spawn data at once, without waiting for a frame.
                Assert.True(data.m_spawnAtDay);
                HostSession.Frames(5);
                Assert.Equal(10, Serpents().Count);
                Assert.All(Serpents(), s => Assert.Equal(ZoneSystem.instance.m_waterLevel - 5f, s.transform.position.y));
                // The next comes once the shortened interval has passed.
                Loaded.Gone(Serpents().ToArray());
                HostSession.Frames(5);
                Assert.Empty(Serpents());
                // One hundred seconds is the shortened interval, so exactly one new serpent may
                // come.
                ZNet.instance.m_netTime += 100.0;
                HostSession.Frames(5);
                Assert.Single(Serpents());

                // Restoring both settings must put back the world's values, including spawning at
                // night only.
                RestoreNow();
                Assert.Equal(10f, data.m_spawnChance);
                Assert.Equal(1000f, data.m_spawnInterval);
                Assert.Equal(1, data.m_maxSpawned);
                Assert.False(data.m_spawnAtDay);
            }
            finally
            {
                Time.frameStep = step;
                // Removes any serpents left behind if an assert failed partway.
                Loaded.Gone(Serpents().ToArray());
                HostSession.Frames(1);
            }
        }

        private static List<Character> Serpents()
        {
            // Unity names copies made from a prefab "Serpent(Clone)", so the prefix matches only
            // spawned serpents. Null entries are skipped.
            return Character.GetAllCharacters().FindAll(c => c != null && c.name.StartsWith("Serpent(", StringComparison.Ordinal));
        }

        // ---- 16: remove natural plants -------------------------------------------------------------

        [Fact]
        public void DeleteKey_RemovesTheDandelionLookedAt_NotAnUnlistedPlant()
        {
            // The branch prefab gets a box collider, so the player's look can hit it the same way
            // it hits the dandelion.
            foreach (string name in new[] { "Pickable_Branch" })
            {
                if (Prefab(name) != null) continue;
                GameObject p = new GameObject(name);
                p.transform.SetParent(HostSession.Prefabs.transform);
                p.AddComponent<ZNetView>();
                p.AddComponent<Pickable>();
                p.AddComponent<BoxCollider>();
                Known(p);
            }
            // The game's camera, 4 m behind the player's eyes, looks down at it from a metre away.
            Pickable flower = Spawn<Pickable>("Pickable_Dandelion");
            // Stands the player one metre south of the flower; with the downward look below, the
            // camera's aim falls on it.
            Loaded.MovePlayer(flower.transform.position - new Vector3(0f, 0f, 1f));
            HostSession.Look(0f, -40f);
            try
            {
                Set(Cfg.RemoveNaturalPlants, true);
                // At most one request every quarter second.
                Seconds(1f, 0.5f);
                Input.PressKey(KeyCode.Delete);
                HostSession.Frames(2);
                // Unity's equality reports a destroyed object as null, which shows the flower was
                // removed.
                Assert.True(flower == null);

                // A plant not on the list stays.
                Pickable branch = Spawn<Pickable>("Pickable_Branch");
                Loaded.MovePlayer(branch.transform.position - new Vector3(0f, 0f, 1f));
                // The limit applies again, so another second passes before the second press.
                Seconds(1f, 0.5f);
                Input.PressKey(KeyCode.Delete);
                HostSession.Frames(2);
                Assert.False(branch == null);
                // The branch is destroyed only on this path; if an assert fails first, the branch
                // is left in the scene.
                ZNetScene.instance.Destroy(branch.gameObject);
            }
            finally
            {
                if (flower != null) ZNetScene.instance.Destroy(flower.gameObject);
                HostSession.Frames(1);
            }
        }

        // ---- 20: creature editor -------------------------------------------------------------------

        [Fact]
        public void CreatureEditor_ChangesBoar_AndRestoresWhenRemovedOrOff()
        {
            Character boar = Prefab("Boar").GetComponent<Character>();
            // The prefab's values are kept, so the changes can be checked as multiples and the
            // restores checked exactly.
            float health = boar.m_health, run = boar.m_runSpeed;

            Set(Cfg.MmOn, true);
            // Entry format is name, health, speed percent and resistances. The third resistance
            // slot is set to 3, which the asserts read as pierce immune.
            Set(Cfg.CreatureChanges, "Boar|500|200|,,3||");
            HostSession.Frames(1);
            Assert.Equal(500f, boar.m_health);
            // A speed of 200 % doubles the run speed.
            Assert.Equal(run * 2f, boar.m_runSpeed, 3);
            Assert.Equal(HitData.DamageModifier.Immune, boar.m_damageModifiers.m_pierce);
            // The editor still shows the game's own values.
            Assert.Equal(health, CreatureEdits.OriginalHealth(boar));

            // Switching the Mod Manager off puts the game's values back, the text is kept.
            Set(Cfg.MmOn, false);
            HostSession.Frames(1);
            Assert.Equal(health, boar.m_health);
            Assert.Equal(run, boar.m_runSpeed);
            Assert.Equal(HitData.DamageModifier.Normal, boar.m_damageModifiers.m_pierce);
            // Switching off only undoes the changes; the entry text stays saved, so switching on
            // again can reapply it.
            Assert.Equal("Boar|500|200|,,3||", CreatureEdits.Text);

            // On again, then the entry removed: restored as well.
            Set(Cfg.MmOn, true);
            HostSession.Frames(1);
            Assert.Equal(500f, boar.m_health);
            // An empty text removes every entry, which restores the prefab's values.
            Set(Cfg.CreatureChanges, "");
            HostSession.Frames(1);
            Assert.Equal(health, boar.m_health);
        }

        [Fact]
        public void CreatureEditor_AttackPercent_DropList_AndAnUnknownDropSkipped()
        {
            // Builds, once, a humanoid whose default weapon deals 40 blunt and whose only drop is
            // Wood.
            if (Prefab("TrollTest") == null)
            {
                GameObject club = HostSession.Item("TrollTest_club", "$item_club", 1, 1f);
                club.GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_blunt = 40f;
                GameObject p = new GameObject("TrollTest");
                p.transform.SetParent(HostSession.Prefabs.transform);
                p.AddComponent<ZNetView>();
                Humanoid h = p.AddComponent<Humanoid>();
                h.m_defaultItems = new GameObject[] { club };
                p.AddComponent<MonsterAI>();
                p.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Prefab("Wood") });
                Known(p);
            }
            GameObject troll = Prefab("TrollTest");
            CharacterDrop drop = troll.GetComponent<CharacterDrop>();
            // The shared data of the first attack is taken before any edit, so the same object
            // shows both the edited and the restored damage.
            ItemDrop.ItemData.SharedData clubData = CreatureEdits.Attacks(troll)[0].m_itemData.m_shared;

            Set(Cfg.MmOn, true);
            // The attack field raises the club to 150 %. The drop field has two entries: Stone
            // with amounts 1 to 3 and chance 500, and an item the game does not have.
            Set(Cfg.CreatureChanges, "TrollTest||||TrollTest_club:150|Stone:1:3:500:0,NoSuchItem:1:1:1000:0");
            HostSession.Frames(1);
            // 150 % of 40 blunt is 60.
            Assert.Equal(60f, clubData.m_damages.m_blunt, 3);
            Assert.Equal(40f, CreatureEdits.OriginalDamage(clubData));
            // The unknown item is skipped, so only the Stone drop remains.
            CharacterDrop.Drop only = Assert.Single(drop.m_drops);
            Assert.Equal("Stone", only.m_prefab.name);
            Assert.Equal(3, only.m_amountMax);
            // A chance of 500 becomes 0.5 on the drop.
            Assert.Equal(0.5f, only.m_chance);
            Assert.Equal("Wood", Assert.Single(CreatureEdits.OriginalDrops(drop)).m_prefab.name);

            // "-" is a creature that drops nothing.
            Set(Cfg.CreatureChanges, "TrollTest|||||-");
            HostSession.Frames(1);
            Assert.Empty(drop.m_drops);
            // Without an attack field in the new entry, the club is back at its original 40 blunt.
            Assert.Equal(40f, clubData.m_damages.m_blunt);

            Set(Cfg.CreatureChanges, "");
            HostSession.Frames(1);
            // Removing the entry puts back the original single Wood drop.
            Assert.Equal("Wood", Assert.Single(drop.m_drops).m_prefab.name);
        }

        [Fact]
        public void CreatureEditorText_ReadsBack_ClampsNumbers_AndDropsBrokenLines()
        {
            // Only the Boar entry parses; the Wolf, Neck and Deer entries are rejected, so the map
            // holds a single entry.
            Dictionary<string, CeEntry> map = CreatureEdits.Parse(" Boar|2000000|5|9,,-3||Wood:5:2:0:1 ;Wolf|100|;Neck||||;Deer|x|x|||");
            CeEntry boar = Assert.Single(map).Value;
            // Health 2,000,000 is clamped to 1,000,000, and speed 5 is raised to 10.
            Assert.Equal(1000000, boar.Health);
            Assert.Equal(10, boar.Speed);
            // A resistance of 9 is clamped to 8 and -3 to 0. Empty slots read as -1, and the list
            // is padded to ten slots.
            Assert.Equal(new[] { 8, -1, 0, -1, -1, -1, -1, -1, -1, -1 }, boar.Res);
            // Max is never below min, and a chance of 0 is at least one in a thousand.
            Assert.Equal(5, boar.Drops[0].Max);
            // The drop "Wood:5:2:0:1" has minimum 5 and maximum 2, so the maximum is raised to 5.
            // Chance 0 becomes 1, and the last field set to 1 means one per player.
            Assert.Equal(1, boar.Drops[0].Chance);
            Assert.True(boar.Drops[0].OnePerPlayer);

            string text = CreatureEdits.Write(map);
            // Slots holding -1 are written as empty fields, and the clamped values are the ones
            // written back.
            Assert.Equal("Boar|1000000|10|8,,0,,,,,,,||Wood:5:5:1:1", text);
            // Writing the parsed text again gives the same text, so reading and writing are
            // stable.
            Assert.Equal(text, CreatureEdits.Write(CreatureEdits.Parse(text)));
        }

        // ---- 6: tames follow and adopt a new home --------------------------------------------------

        [Fact]
        public void TamedWolf_FollowsWhenAllowed_AndTakesItsPatrolPointAsHome()
        {
            Tamer("Wolf", "RawMeat");
            Tameable wolf = Spawn<Tameable>("Wolf");
            try
            {
                wolf.GetComponent<Character>().SetTamed(true);
                MonsterAI ai = wolf.GetComponent<MonsterAI>();
                // Used, a wolf (not commandable in the game) follows only with the option.
                Loaded.Use(wolf);
                // Without the option the wolf stays put when used.
                Assert.Null(ai.GetFollowTarget());
                Set(Cfg.AllTamesFollow, true);
                Loaded.Use(wolf);
                Assert.Same(Player.m_localPlayer.gameObject, ai.GetFollowTarget());

                // It walks after the player; used again where it followed to, it stays there: that spot becomes its home only
                // with the option.
                Loaded.MovePlayer(new Vector3(0f, 0f, 12f));
                // One hundred frames let the wolf walk after the player to z = 12.
                HostSession.Frames(100);
                Vector3 home = wolf.transform.position;
                // It stops short of the player, between 8 and 9.5 m along z.
                Assert.InRange(home.z, 8f, 9.5f);
                Loaded.Use(wolf);
                Assert.Null(ai.GetFollowTarget());
                Assert.NotEqual(home, ai.m_spawnPoint);
                Set(Cfg.TameHome, true);
                // The first use makes it follow again and the second makes it stay, at which point
                // the spot where it stands becomes its home.
                Loaded.Use(wolf);
                Loaded.Use(wolf);
                Assert.Equal(home, ai.m_spawnPoint);
                // The home is written to the wolf's network record as well as to the AI, so it
                // holds beyond this component.
                Assert.Equal(home, wolf.GetComponent<ZNetView>().GetZDO().GetVec3(ZDOVars.s_spawnPoint, Vector3.zero));
            }
            finally { ZNetScene.instance.Destroy(wolf.gameObject); HostSession.Frames(1); }
        }

        // ---- 7: custom difficulty ------------------------------------------------------------------

        [Fact]
        public void CustomDifficulty_ScalesWorldRates_AndRestoresWhenOff()
        {
            // The game's rates are kept before any change, so the scaled rates are compared with
            // them and the restored rates matched exactly.
            float enemy = Game.m_enemyDamageRate, food = Game.m_foodRate, stamina = Game.m_staminaRate, regen = Game.m_staminaRegenRate;
            Set(Cfg.DfEnemyDamage, 150);
            Set(Cfg.DfPlayerDamage, 300);
            Set(Cfg.DfFood, 200);
            Set(Cfg.DfStamina, 50);
            Set(Cfg.DfStaminaRegen, 300);
            Set(Cfg.DifficultyCustom, true);
            // The game reads its world rates again (as when a world modifier changes): the scaling is not applied twice.
            Game.instance.UpdateWorldRates();
            HostSession.Frames(1);
            Assert.Equal(enemy * 1.5f, Game.m_enemyDamageRate, 3);
            // Food is divided: 200 % halves the rate.
            Assert.Equal(food / 2f, Game.m_foodRate, 3);
            Assert.Equal(stamina / 2f, Game.m_staminaRate, 3);
            Assert.Equal(regen * 3f, Game.m_staminaRegenRate, 3);
            // The plug-in keeps the game's own unscaled enemy rate separately from the scaled one.
            Assert.Equal(enemy, Difficulty.WorldEnemyDamage);
            // Hits land at the rates: a creature's bite on the player at 150 %, the player's blow on the creature at 300 %.
            Character boar = Spawn<Character>("Boar");
            // Deals 2 blunt from one character to another, measures the health lost, then puts the
            // health back, so later hits start from the same health.
            float Hit(Character from, Character to)
            {
                float before = to.GetHealth();
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 2f;
                hit.SetAttacker(from);
                to.Damage(hit);
                float lost = before - to.GetHealth();
                to.SetHealth(before);
                return lost;
            }
            // 2 × 1.5 = 3 taken by the player; then 2 × 3 = 6 taken by the boar.
            Assert.Equal(3f, Hit(boar, Player.m_localPlayer), 3);
            Assert.Equal(6f, Hit(Player.m_localPlayer, boar), 3);
            // The boar is destroyed here rather than in a finally block, so a failed assert above
            // leaves it in the scene.
            ZNetScene.instance.Destroy(boar.gameObject);

            Set(Cfg.DifficultyCustom, false);
            HostSession.Frames(1);
            Assert.Equal(enemy, Game.m_enemyDamageRate);
            Assert.Equal(food, Game.m_foodRate);
            Assert.Equal(stamina, Game.m_staminaRate);
            Assert.Equal(regen, Game.m_staminaRegenRate);
        }

        [Fact]
        public void CustomDifficulty_EnemyHealthScaled_TamedAndPlayersLeftAlone()
        {
            Character boar = Spawn<Character>("Boar");
            try
            {
                float health = boar.GetMaxHealthBase();
                Set(Cfg.DfEnemyHealth, 250);
                // The health setting alone changes nothing until custom difficulty is switched on.
                Assert.Equal(health, boar.GetMaxHealthBase());
                Set(Cfg.DifficultyCustom, true);
                // A value of 250 % gives 2.5 times the base health.
                Assert.Equal(health * 2.5f, boar.GetMaxHealthBase(), 3);
                // The health texts show the creature's own health again.
                Assert.Equal(health, boar.GetMaxHealthBase() / Difficulty.ExtraHealth(false), 3);
                boar.SetTamed(true);
                // Once tamed, the boar gets its unscaled health back.
                Assert.Equal(health, boar.GetMaxHealthBase());
                // The player is not scaled: its base maximum equals its own health field.
                Assert.Equal(Player.m_localPlayer.m_health, Player.m_localPlayer.GetMaxHealthBase());
            }
            finally { ZNetScene.instance.Destroy(boar.gameObject); HostSession.Frames(1); }
        }
    }
}
