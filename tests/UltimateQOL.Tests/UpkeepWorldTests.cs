/*
 * Runs integration tests against a live host session. Each test changes plug-in settings, builds
 * item prefabs, effect objects, lights, machines or network peers, and advances frames with
 * HostSession.Frames. It then asserts on game state: stack counts, Floating components,
 * memory-clean timestamps, shadow distances, graphics options, reported performance figures, night
 * skipping and sound volume modifiers. Set and the helpers record every setting they change and
 * every object or prefab they create. Dispose undoes all of this after each test and puts the
 * frame step back, so tests do not leak state into one another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace UltimateQOL.Tests
{
    /// <summary>Area "upkeep", the jobs UpkeepTests leaves: ground piles, floating items, memory cleanup,
    /// the performance tuning and profiles, the performance grade, the sleep vote and machine sound volumes.</summary>
    public sealed class UpkeepWorldTests : IDisposable
    {
        /// <summary>
        /// Each pair holds a setting and the value it had before Set changed it. A test may later
        /// write the same setting directly through Entry.BoxedValue, and the value recorded here is
        /// still the one Dispose puts back.
        /// </summary>
        private readonly List<KeyValuePair<Setting, object>> _restore = new List<KeyValuePair<Setting, object>>();
        /// <summary>
        /// Every GameObject a test built, including prefabs, clones and created effects. Dispose
        /// destroys them all through Loaded.Gone.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// Prefabs this test added to ObjectDB.instance.m_items. Dispose removes them so later
        /// tests do not find them in the object database.
        /// </summary>
        private readonly List<GameObject> _items = new List<GameObject>();

        /// <summary>
        /// xUnit builds a new instance for every test, so Loaded.Ensure runs before each one.
        /// </summary>
        public UpkeepWorldTests()
        {
            Loaded.Ensure();
        }

        public void Dispose()
        {
            // Restores in reverse order, so a setting recorded twice ends at its first recorded
            // value. For example, Set(x, 1) from 0 and then Set(x, 2) record 0 and then 1; going
            // backwards writes 1 and then 0.
            for (int i = _restore.Count - 1; i >= 0; i--) _restore[i].Key.Entry.BoxedValue = _restore[i].Value;
            foreach (GameObject item in _items) ObjectDB.instance.m_items.Remove(item);
            // Clones of the test prefabs keep names beginning with the prefab name, so the "Upk"
            // prefix catches drops that were spawned indirectly, such as creature loot. The null
            // check skips entries already destroyed.
            Loaded.Gone(ItemDrop.s_instances.Where(d => d != null && d.name.StartsWith("Upk", StringComparison.Ordinal)).Cast<UnityEngine.Object>().ToArray());
            Loaded.Gone(_made.ToArray());
            // Tests change the step to 20, 0.5, 1 or 0.04 seconds, and 0.02 is the value they
            // return to.
            Time.frameStep = 0.02f;
            // Two frames run after the cleanup, so the host processes it before the next test
            // starts.
            HostSession.Frames(2);
        }

        private void Set(Setting s, object value)
        {
            // The old value is captured before the write, which is what lets Dispose put it back.
            _restore.Add(new KeyValuePair<Setting, object>(s, s.Entry.BoxedValue));
            s.Entry.BoxedValue = value;
        }

        // An item prefab that lies in the world as the game's do (a body and a collider on the item layer),
        // known to the object database.
        private GameObject ItemPrefab(string name, ItemDrop.ItemData.ItemType type)
        {
            // The 50 acts as the stack limit the pile tests depend on: 45 + 10 fills one pile to
            // 50 and leaves 5, and 120 units of loot fall as 50, 50 and 20.
            GameObject go = HostSession.Item(name, "$item_" + name.ToLowerInvariant(), 50, 1f);
            // The item type matters to the floating-item rules, which work by category as well as
            // by name.
            go.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = type;
            _made.Add(go);
            _items.Add(go);
            // Registering the prefab lets the plug-in's prefab scans find it, as they would a real
            // item.
            ObjectDB.instance.m_items.Add(go);
            return go;
        }

        private static ItemDrop Drop(GameObject prefab, Vector3 at, int stack)
        {
            ItemDrop d = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<ItemDrop>();
            // The stack is set right after spawning, before any frame runs, so pile logic sees the
            // intended count.
            d.SetStack(stack);
            return d;
        }

        private static List<ItemDrop> Lying(string prefab)
        {
            // Utils.GetPrefabName strips the clone suffix, so every instance of a prefab matches
            // its name. The null check skips destroyed drops still held in s_instances.
            return ItemDrop.s_instances.Where(d => d != null && Utils.GetPrefabName(d.gameObject) == prefab).ToList();
        }

        // ---------------------------------------------------------------- 4. ground piles

        [Fact]
        public void GroundPiles_NewDropsJoinAPartPileInRange_ABuiltPileNeverTakesOne()
        {
            // Ground piles are on with an 8 m range. That is wider than the 6 m gaps used below.
            Set(Cfg.GroundStack, true);
            Set(Cfg.GroundStackRange, 8f);
            GameObject ore = ItemPrefab("UpkOre", ItemDrop.ItemData.ItemType.Material);
            ItemDrop a = Drop(ore, new Vector3(20f, 0f, -20f), 45);
            // Sixty frames let the first drop land and settle before the second arrives.
            HostSession.Frames(60);
            // Two drops fall 6 m away (beyond the game's own 4 m): the first fills the pile, its rest stays,
            // the next one joins that rest and is gone.
            ItemDrop b = Drop(ore, new Vector3(26f, 0f, -20f), 10);
            // Drop b lies 6 m from a, inside 8 m. Since 45 + 10 = 55 exceeds the 50 limit, a is
            // filled to 50 and b keeps the remaining 5.
            HostSession.Frames(60);
            Assert.Equal(50, a.m_itemData.m_stack);
            Assert.Equal(5, b.m_itemData.m_stack);
            // Drop c lies 3 m from b and about 6.7 m from a (the root of 36 + 9), so both are in
            // range. Drop a is full, so c joins b: 5 + 3 = 8, and c is destroyed.
            ItemDrop c = Drop(ore, new Vector3(26f, 0f, -17f), 3);
            HostSession.Frames(60);
            // Unity's overloaded == reports a destroyed object as null, which is how the merge is
            // detected.
            Assert.True(c == null);
            Assert.Equal(8, b.m_itemData.m_stack);

            // A placed material pile keeps its count; the drop next to it stays on its own.
            ItemDrop pile = Drop(ore, new Vector3(-20f, 0f, -20f), 20);
            // MakePiece turns the pile into a built piece. The loose drop 6 m away must neither
            // feed it nor take from it.
            pile.MakePiece();
            ItemDrop loose = Drop(ore, new Vector3(-26f, 0f, -20f), 4);
            HostSession.Frames(60);
            Assert.Equal(20, pile.m_itemData.m_stack);
            Assert.True(loose != null);
            Assert.Equal(4, loose.m_itemData.m_stack);
        }

        [Fact]
        public void CreatureLoot_FallsAsFullStacks_OrOneByOneWithPilesOff()
        {
            Set(Cfg.GroundStack, true);
            Set(Cfg.GroundStackCreatures, true);
            GameObject ore = ItemPrefab("UpkLoot", ItemDrop.ItemData.ItemType.Material);
            // Drops 120 units of one prefab as creature loot at a single point, using a 0.5
            // spread.
            CharacterDrop.DropItems(new List<KeyValuePair<GameObject, int>> { new KeyValuePair<GameObject, int>(ore, 120) }, new Vector3(20f, 0f, 25f), 0.5f);
            // The stacks are sorted because the order of instances is not fixed. With piles on,
            // the loot falls as full stacks of 50 plus the remainder 20.
            Assert.Equal(new[] { 20, 50, 50 }, Lying("UpkLoot").Select(d => d.m_itemData.m_stack).OrderBy(n => n).ToArray());
            // Removing the first batch keeps the next count limited to the new drops.
            Loaded.Gone(Lying("UpkLoot").ToArray());

            // Written directly because Set already recorded the original value, so Dispose still
            // restores it.
            Cfg.GroundStack.Entry.BoxedValue = false;
            CharacterDrop.DropItems(new List<KeyValuePair<GameObject, int>> { new KeyValuePair<GameObject, int>(ore, 7) }, new Vector3(20f, 0f, 25f), 0.5f);
            // With piles off, all 7 units fall one by one as separate stacks of 1.
            Assert.Equal(7, Lying("UpkLoot").Count(d => d.m_itemData.m_stack == 1));
        }

        // ---------------------------------------------------------------- faster loot

        [Fact]
        public void FasterLoot_TheBodyDropsTheLootAfterTheSetSeconds_OffAfterTheGamesOwn()
        {
            // The world's boar: its body drops one or two raw meat and leather scraps.
            GameObject boar = ZNetScene.instance.GetPrefab("Boar");
            // Only drops within 3 m of the kill point count, so stray meat or scraps elsewhere in
            // the world do not. The sum is of stack sizes, not of drops.
            int Loot() => Lying("RawMeat").Concat(Lying("LeatherScraps")).Where(d => Vector3.Distance(d.transform.position, new Vector3(30f, 0f, 30f)) < 3f).Sum(d => d.m_itemData.m_stack);
            void Kill()
            {
                // Each call spawns a fresh boar and kills it with one 1000 blunt hit. One frame
                // lets the death register.
                Character c = UnityEngine.Object.Instantiate(boar, new Vector3(30f, 0f, 30f), Quaternion.identity).GetComponent<Character>();
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 1000f;
                c.Damage(hit);
                HostSession.Frames(1);
            }
            try
            {
                Set(Cfg.QuickLoot, true);
                Set(Cfg.QuickLootSeconds, 1f);
                Kill();
                // Right after death nothing has dropped yet, which shows the loot is delayed
                // rather than instant.
                Assert.Equal(0, Loot());
                // At a 0.02 s step, sixty frames are 1.2 s, past the 1 s setting.
                HostSession.Frames(60);
                // The 2 to 4 range covers one or two of each of the two loot kinds.
                Assert.InRange(Loot(), 2, 4);
                Loaded.Gone(Lying("RawMeat").Concat(Lying("LeatherScraps")).ToArray());

                // Off: the body keeps the loot for the game's 8 seconds.
                Cfg.QuickLoot.Entry.BoxedValue = false;
                Kill();
                // Three hundred frames at 0.02 s are 6 s, still inside the game's 8 s, so no loot
                // has dropped. The next 120 frames bring the total to 8.4 s, past it.
                HostSession.Frames(300);
                Assert.Equal(0, Loot());
                HostSession.Frames(120);
                Assert.InRange(Loot(), 2, 4);
            }
            finally { Loaded.Gone(Lying("RawMeat").Concat(Lying("LeatherScraps")).ToArray()); }
        }

        // ---------------------------------------------------------------- 5. floating items

        [Fact]
        public void FloatingItems_ByCategoryAndByName_TheSinkListWins_OffGivesBackWhatWasThere()
        {
            Set(Cfg.FlTrophies, true);
            // Matching ignores case, since "upkscale" is expected to float UpkScale. UpkNails is
            // on both lists, so the sink list must win over the float list.
            Set(Cfg.FlFloatList, "upkscale, UpkNails, UpkCork");
            Set(Cfg.FlSinkList, "upknails, UpkPlank");
            GameObject trophy = ItemPrefab("UpkTrophy", ItemDrop.ItemData.ItemType.Trophy);
            GameObject scale = ItemPrefab("UpkScale", ItemDrop.ItemData.ItemType.Material);
            GameObject pebble = ItemPrefab("UpkPebble", ItemDrop.ItemData.ItemType.Material);
            // Two items with a Floating of their own: one that floats, one switched off.
            GameObject nails = ItemPrefab("UpkNails", ItemDrop.ItemData.ItemType.Material);
            // Nails carry an enabled Floating of their own, so the sink list has to turn it off,
            // and turning the feature off must turn it back on.
            nails.AddComponent<Floating>();
            GameObject cork = ItemPrefab("UpkCork", ItemDrop.ItemData.ItemType.Material);
            // Cork carries a disabled Floating and is on the float list, so the feature must
            // enable it, and turning the feature off must disable it again.
            cork.AddComponent<Floating>().enabled = false;
            GameObject plank = ItemPrefab("UpkPlank", ItemDrop.ItemData.ItemType.Material);
            // Plank carries a disabled Floating and is on the sink list, so it stays disabled in
            // both states.
            plank.AddComponent<Floating>().enabled = false;
            // A nails instance already lying in the world checks that live drops are switched too,
            // not only the prefab.
            ItemDrop lying = Drop(nails, new Vector3(12f, 0f, -25f), 1);
            // A trophy without a body can't float: it is left alone.
            GameObject bare = HostSession.Item("UpkTrophyBare", "$item_upk", 1, 1f);
            bare.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Trophy;
            // Removing the Rigidbody gives a trophy that the category rule would otherwise float.
            UnityEngine.Object.DestroyImmediate(bare.GetComponent<Rigidbody>());
            _made.Add(bare); _items.Add(bare); ObjectDB.instance.m_items.Add(bare);

            Set(Cfg.FlOn, true);
            // One frame is enough for the switch to reach prefabs and lying drops.
            HostSession.Frames(1);
            Assert.True(trophy.GetComponent<Floating>().enabled);
            Assert.True(scale.GetComponent<Floating>().enabled);
            Assert.True(cork.GetComponent<Floating>().enabled);
            Assert.False(nails.GetComponent<Floating>().enabled);
            Assert.False(lying.GetComponent<Floating>().enabled);
            // Pebble is neither a trophy nor on either list, so no Floating is added to it. The
            // bare trophy gets none either, for lack of a body.
            Assert.Null(pebble.GetComponent<Floating>());
            Assert.Null(bare.GetComponent<Floating>());

            // Turning the feature off disables the Floating it added to the trophy rather than
            // removing it, restores each item's own enabled state, and leaves plank off.
            Cfg.FlOn.Entry.BoxedValue = false;
            HostSession.Frames(1);
            Assert.False(trophy.GetComponent<Floating>().enabled);
            Assert.False(cork.GetComponent<Floating>().enabled);
            Assert.True(nails.GetComponent<Floating>().enabled);
            Assert.True(lying.GetComponent<Floating>().enabled);
            Assert.False(plank.GetComponent<Floating>().enabled);
        }

        // ---------------------------------------------------------------- 6. memory cleanup

        [Fact]
        public void MemoryCleanup_ReplacesTheGamesClean_AtMostEveryThreeMinutes_AndHoldsTheHourlyOneBack()
        {
            Set(Cfg.LoadingCleanup, true);
            Game g = Game.instance;
            // Past the cooldown of anything before.
            Time.frameStep = 20f;
            HostSession.Frames(10);
            Time.frameStep = 0.02f;
            // An hour-old timestamp makes any clean that runs visible as a jump to about now.
            DateTime hourAgo = DateTime.Now.AddHours(-1);

            // The game frees memory on a black screen (sleep, respawn, pause): the clean runs.
            g.m_lastCollectResources = hourAgo;
            // The game's check on a loading screen runs the plug-in's clean, which moves the
            // timestamp to within the last minute.
            g.CollectResourcesCheck();
            Assert.True(g.m_lastCollectResources > DateTime.Now.AddMinutes(-1));

            // Again right after: the cooldown holds it, and the game's own clean does not run instead;
            // the game's hourly check in the middle of play waits for two hours without a clean.
            g.m_lastCollectResources = hourAgo;
            g.CollectResourcesCheck();
            HostSession.Frames(5);
            Assert.Equal(hourAgo, g.m_lastCollectResources);

            // Off: the game's own hourly clean runs again.
            Cfg.LoadingCleanup.Entry.BoxedValue = false;
            HostSession.Frames(1);
            Assert.NotEqual(hourAgo, g.m_lastCollectResources);
        }

        [Fact]
        public void MemoryCleanup_RunsOnADistantTeleport()
        {
            Set(Cfg.LoadingCleanup, true);
            Game g = Game.instance;
            Player me = Player.m_localPlayer;
            // Past the cooldown of anything before.
            Time.frameStep = 20f;
            HostSession.Frames(10);
            Time.frameStep = 0.02f;
            g.m_lastCollectResources = DateTime.Now.AddHours(-1);

            // A portal trip: the clean runs on its loading screen, once it is past its move.
            Assert.True(me.TeleportTo(new Vector3(0f, 0f, 40f), Quaternion.identity, true));
            // One hundred fifty frames at 0.02 s are 3 s, enough for the move to finish and the
            // loading-screen clean to run.
            HostSession.Frames(150);
            Assert.False(me.IsTeleporting());
            Assert.True(g.m_lastCollectResources > DateTime.Now.AddMinutes(-1));
        }

        [Fact]
        public void MemoryCleanup_PersonalSwitchHoldsTheHourlyCleanBack_ALongVoyageRunsIt()
        {
            Set(Cfg.PfOn, true);
            Set(Cfg.PfMemClean, true);
            Set(Cfg.PfVoyageClean, true);
            // A voyage of 1 km triggers the clean. It sits on top of the personal memory switch,
            // which holds back the hourly clean.
            Set(Cfg.PfVoyageKm, 1);
            Game g = Game.instance;
            // Past the cooldown of anything before.
            Time.frameStep = 20f;
            HostSession.Frames(10);
            // With a 0.5 s step, the three frames at each 100 m position make 1.5 s per 100 m.
            Time.frameStep = 0.5f;
            DateTime hourAgo = DateTime.Now.AddHours(-1);
            g.m_lastCollectResources = hourAgo;
            // A bare Ship object is enough here. The lambda below moves it and the player
            // together.
            Ship ship = new GameObject("UpkVoyage").AddComponent<Ship>();
            _made.Add(ship.gameObject);
            // The boat with the player on deck sails 100 m every second and a half.
            Action<int, int> sail = (from, to) =>
            {
                // Positions step by 100 m from "from" to "to" inclusive.
                for (int m = from; m <= to; m += 100)
                {
                    ship.transform.position = new Vector3(m, 0f, 0f);
                    Loaded.MovePlayer(ship.transform.position);
                    HostSession.Frames(3);
                }
            };

            // Sailing 0 to 600 m covers 600 m, short of 1 km, so the hour-old timestamp must stay.
            sail(0, 600);
            Assert.Equal(hourAgo, g.m_lastCollectResources);
            // Continuing from 700 to 1200 m brings the voyage to 1200 m, past 1 km, so the clean
            // runs and the timestamp jumps to now.
            sail(700, 1200);
            Assert.True(g.m_lastCollectResources > DateTime.Now.AddMinutes(-1));
        }

        // ---------------------------------------------------------------- 7. performance tuning

        [Fact]
        public void PerformanceTuning_LowersTheSunShadowDistance_AndGivesItBackWhenOff()
        {
            // The game's own shadow distance is kept so the test can check it is restored exactly
            // once the feature is off.
            float game = QualitySettings.shadowDistance;
            Set(Cfg.PfOn, true);
            Set(Cfg.PfSunShadow, 40);
            // Thirty frames give the tuning time to apply, and again after it is turned off.
            HostSession.Frames(30);
            Assert.Equal(40f, QualitySettings.shadowDistance);

            Cfg.PfOn.Entry.BoxedValue = false;
            HostSession.Frames(30);
            Assert.Equal(game, QualitySettings.shadowDistance);
        }

        // An effect prefab of the game, as its scene holds it.
        private GameObject Fx(string name)
        {
            // Parented under HostSession.Prefabs, the object stands in the scene the way the
            // game's effect prefabs do.
            GameObject go = new GameObject(name);
            go.transform.SetParent(HostSession.Prefabs.transform);
            _made.Add(go);
            return go;
        }

        private static Transform[] Played(string prefab)
        {
            // Counts every Transform whose name begins with the prefix, which takes in spawned
            // copies whose names carry a suffix.
            return UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name.StartsWith(prefab, StringComparison.Ordinal)).ToArray();
        }

        [Fact]
        public void StepAndHitDust_IsLeftOutWhileItsSwitchIsOn_TheSoundsStay()
        {
            GameObject sound = Fx("sfx_UpkStep"), dust = Fx("vfx_UpkStep_dust");
            // Gives an object a FootStep whose single step effect plays both the sound and the
            // dust prefab, and records the object for cleanup.
            Func<GameObject, FootStep> walker = go =>
            {
                FootStep f = go.AddComponent<FootStep>();
                f.m_effects.Add(new FootStep.StepEffect { m_effectPrefabs = new[] { sound, dust } });
                _made.Add(go);
                return f;
            };
            FootStep boar = walker(new GameObject("UpkBoar").AddComponent<Character>().gameObject);
            FootStep friend = walker(new GameObject("UpkFriend").AddComponent<Player>().gameObject);
            MineRock rock = new GameObject("UpkRock").AddComponent<MineRock>();
            _made.Add(rock.gameObject);
            rock.m_hitEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sound }, new EffectList.EffectData { m_prefab = dust } };
            // One frame lets the new components start before anything is played.
            HostSession.Frames(1);
            // A step of the creature and of the other player, and a pickaxe hit on the rock.
            Action play = () =>
            {
                // Each walker moves 2 m and gets a frame so its FootStep can fire. The rock then
                // takes a default hit, which plays both of its hit effects.
                boar.transform.position += Vector3.forward * 2f;
                friend.transform.position += Vector3.forward * 2f;
                HostSession.Frames(1);
                rock.Damage(new HitData());
            };
            try
            {
                // The server hides creatures' step dust, the player his own kind.
                Set(Cfg.DustCreatureSteps, true);
                Set(Cfg.PfOn, true);
                Set(Cfg.PfDustP, true);
                play();
                // Counts are cumulative, since played effects stay in the scene between rounds.
                // The first round yields 3 sounds and only 1 dust.
                Assert.Equal(3, Played("sfx_UpkStep").Length);
                Assert.Single(Played("vfx_UpkStep_dust"));
                Set(Cfg.DustEffects, true);
                play();
                // The second round adds 3 more sounds, for 6 in all, but no dust, so the dust
                // total is still 1.
                Assert.Equal(6, Played("sfx_UpkStep").Length);
                Assert.Single(Played("vfx_UpkStep_dust"));

                Cfg.DustCreatureSteps.Entry.BoxedValue = false;
                Cfg.PfOn.Entry.BoxedValue = false;
                Cfg.DustEffects.Entry.BoxedValue = false;
                play();
                // With every switch off, all three sources make dust again: 1 + 3 = 4.
                Assert.Equal(4, Played("vfx_UpkStep_dust").Length);
            }
            finally
            {
                Loaded.Gone(Played("sfx_UpkStep").Concat(Played("vfx_UpkStep_dust")).ToArray());
            }
        }

        [Fact]
        public void FireLightShadows_GoNoFartherThanTheShorterOfTheServersAndThePlayersDistance()
        {
            // Builds a light under an object, with a Fireplace when fire is true. Its LightLod
            // starts at a 40 m shadow distance, so any change to that value is visible.
            Func<string, bool, LightLod> light = (name, fire) =>
            {
                GameObject go = new GameObject(name);
                _made.Add(go);
                if (fire) go.AddComponent<Fireplace>();
                GameObject l = new GameObject("Light");
                l.transform.SetParent(go.transform);
                l.AddComponent<Light>();
                LightLod lod = l.AddComponent<LightLod>();
                lod.m_shadowDistance = 40f;
                return lod;
            };
            // Only the torch has a Fireplace. The lamp must keep 40 m through every step.
            LightLod torch = light("UpkTorch", true), lamp = light("UpkLamp", false);
            Set(Cfg.FireShadowDist, 30);
            Set(Cfg.PfOn, true);
            Set(Cfg.PfFireShadow, 12);
            HostSession.Frames(30);
            // With the server at 30 and the player at 12, the shorter value of 12 wins.
            Assert.Equal(12f, torch.m_shadowDistance);
            Assert.Equal(40f, lamp.m_shadowDistance);

            Cfg.PfOn.Entry.BoxedValue = false;
            HostSession.Frames(30);
            // With the player's switch off, the server's 30 applies alone.
            Assert.Equal(30f, torch.m_shadowDistance);
            Cfg.FireShadowDist.Entry.BoxedValue = 0;
            HostSession.Frames(30);
            // A server value of 0 applies no limit, so the light's own 40 m returns.
            Assert.Equal(40f, torch.m_shadowDistance);

            // The other way round: the server's distance is the shorter one.
            Cfg.FireShadowDist.Entry.BoxedValue = 15;
            Cfg.PfFireShadow.Entry.BoxedValue = 30;
            Cfg.PfOn.Entry.BoxedValue = true;
            HostSession.Frames(30);
            // With the server at 15 and the player at 30, the shorter value of 15 wins.
            Assert.Equal(15f, torch.m_shadowDistance);
        }

        // ---------------------------------------------------------------- 8. performance profiles

        private static bool Drawn(string text)
        {
            // A text counts as on screen if any control that GuiLog recorded carries exactly that
            // text.
            return GuiLog.Controls.Exists(c => c.Text == text);
        }

        [Fact]
        public void PerformanceProfile_APanelButtonSetsItsValues_DefaultsPutThemBack()
        {
            // The profile buttons write these settings directly, bypassing Set, so every one is
            // recorded here for Dispose. Null entries in PerfProfiles.All are skipped.
            foreach (Setting s in PerfProfiles.All) if (s != null) _restore.Add(new KeyValuePair<Setting, object>(s, s.Entry.BoxedValue));
            // The snapshot of the game's graphics options is also written by the profile code, so
            // it is restored too.
            _restore.Add(new KeyValuePair<Setting, object>(Cfg.PfGameSnap, Cfg.PfGameSnap.Entry.BoxedValue));
            // The player's own choices in the game's graphics options; the plug-in reads them at most every half second.
            GraphicsSettingsManager gm = GraphicsSettingsManager.Instance;
            // The original options are kept for the finally block. The test works on a clone with
            // four options set, so each can be seen being lowered and then given back.
            GraphicsSettingsState before = gm.GetCurrentSettingsWithCurrentPresetApplied(false, false);
            GraphicsSettingsState mine = before.Clone();
            mine.SetValue(GraphicsSettingBool.HighQualityInterior, true);
            mine.SetValue(GraphicsSettingInt.DistantLightFading, 3);
            mine.SetValue(GraphicsSettingBool.LowerLightDistance, true);
            mine.SetValue(GraphicsSettingBool.DisablePlayerReflections, true);
            gm.SaveAndApplyGraphicsSettingsCustom(ref mine);
            // Thirty frames at 0.02 s are 0.6 s, past the half-second read.
            HostSession.Frames(30);
            HostSession.Command(Plugin.PanelCommand);
            HostSession.Frames(2);
            try
            {
                Assert.True(ConfigPanel.IsOpen, "open");
                // The panel remembers its view, so the player view is chosen only if its status
                // text is not already drawn.
                if (!Drawn(Translation.T("status_player"))) { GuiLog.Press(Translation.T("pf_switch")); HostSession.Frames(2); }
                GuiLog.Press(Translation.T("page_pf_general"));
                HostSession.Frames(2);

                GuiLog.Press(Translation.T("pf_prof_2"));
                HostSession.Frames(2);
                Assert.Equal(50, Cfg.PfSunShadow.Value);
                Assert.True(Cfg.PfSmoke.Value, "smoke " + Cfg.PfSunShadow.Value);
                Assert.True(Cfg.PfMemClean.Value, "mem");
                // Profile 2 is recognised as current because every value matches it.
                Assert.Equal(2, PerfProfiles.Current());
                // The game's options of the profile go off or lowest; what they were is kept.
                GraphicsSettingsState now = gm.GetCurrentSettingsWithCurrentPresetApplied(false, false);
                Assert.False(now.GetValue(GraphicsSettingBool.HighQualityInterior));
                Assert.Equal(0, now.GetValue(GraphicsSettingInt.DistantLightFading));
                // The snapshot records HighQualityInterior's former value as "b<option
                // number>=1;", which the reset later uses to give it back.
                Assert.Contains("b" + (int)GraphicsSettingBool.HighQualityInterior + "=1;", Cfg.PfGameSnap.Value);

                // The lowest profile wants a lower light distance and no player reflections: both stay on.
                GuiLog.Press(Translation.T("pf_prof_3"));
                HostSession.Frames(2);
                now = gm.GetCurrentSettingsWithCurrentPresetApplied(false, false);
                Assert.True(now.GetValue(GraphicsSettingBool.LowerLightDistance) && now.GetValue(GraphicsSettingBool.DisablePlayerReflections));
                Assert.True(PerfGame.Matches(3));

                // One value changed by hand: no profile any more.
                Cfg.PfSunShadow.Entry.BoxedValue = 51;
                HostSession.Frames(2);
                // A value that matches no profile makes Current return -1.
                Assert.Equal(-1, PerfProfiles.Current());

                GuiLog.Press(Translation.T("pf_reset"));
                HostSession.Frames(2);
                // After a reset, Current returns 0, the defaults profile, and the sun shadow is
                // back at its default.
                Assert.Equal(0, PerfProfiles.Current());
                Assert.Equal(Cfg.PfSunShadow.Default, Cfg.PfSunShadow.Entry.BoxedValue);
                // The game's options are given back and the snapshot is let go.
                now = gm.GetCurrentSettingsWithCurrentPresetApplied(false, false);
                Assert.True(now.GetValue(GraphicsSettingBool.HighQualityInterior));
                Assert.Equal(3, now.GetValue(GraphicsSettingInt.DistantLightFading));
                // The restored options equal the test's own choices of true and 3, and the emptied
                // snapshot shows it was released.
                Assert.Equal("", Cfg.PfGameSnap.Value);
            }
            finally
            {
                // Puts back the options the player had before the test, whatever the profile code
                // left behind.
                gm.SaveAndApplyGraphicsSettingsCustom(ref before);
                // The chosen view survives a re-open: back to the admin view for later opens.
                ConfigPanel.Close();
                HostSession.Frames(1);
                HostSession.Command(Plugin.PanelCommand);
                HostSession.Frames(2);
                if (Drawn(Translation.T("status_player"))) { GuiLog.Press(Translation.T("pf_switch")); HostSession.Frames(2); }
                ConfigPanel.Close();
                HostSession.Frames(1);
            }
        }

        // ---------------------------------------------------------------- 12. performance grade

        private static ZPackage Report(int proto, float score, int fps)
        {
            // The report is written as a protocol number, a score and a frame rate, in that order.
            ZPackage pkg = new ZPackage();
            pkg.Write(proto); pkg.Write(score); pkg.Write(fps);
            return pkg;
        }

        [Fact]
        public void PerformanceGrade_TheHostGradesItsFrames_APlayersReportReachesMonsterOwnership()
        {
            Set(Cfg.NetMonsters, true);
            // 25 frames a second, past the spawn grace and one window.
            Time.frameStep = 0.04f;
            HostSession.Frames(420);
            Assert.Equal(25, PlayerPerformance.LocalFps);
            Assert.InRange(PlayerPerformance.LocalScore, 0.44f, 0.46f);

            // A player's game reports its grade to the server.
            ZRoutedRpc.instance.InvokeRoutedRPCAs(9101L, ZNet.GetUID(), PlayerPerformance.RpcName, Report(1, 0.7f, 40));
            Assert.True(MonsterOwnership.PerfOf(9101L, out float score, out int fps));
            Assert.Equal(0.7f, score);
            Assert.Equal(40, fps);
            // Past the top, not a number, another version, below zero.
            ZRoutedRpc.instance.InvokeRoutedRPCAs(9102L, ZNet.GetUID(), PlayerPerformance.RpcName, Report(1, float.NaN, 2000));
            Assert.True(MonsterOwnership.PerfOf(9102L, out score, out fps));
            Assert.Equal(1f, score);
            Assert.Equal(999, fps);
            // A report with protocol 2 is not stored.
            ZRoutedRpc.instance.InvokeRoutedRPCAs(9103L, ZNet.GetUID(), PlayerPerformance.RpcName, Report(2, 0.5f, 30));
            Assert.False(MonsterOwnership.PerfOf(9103L, out score, out fps));
            // A negative score is refused rather than raised to zero.
            ZRoutedRpc.instance.InvokeRoutedRPCAs(9104L, ZNet.GetUID(), PlayerPerformance.RpcName, Report(1, -0.3f, 30));
            Assert.False(MonsterOwnership.PerfOf(9104L, out score, out fps));

            // Off: no figure.
            Cfg.NetMonsters.Entry.BoxedValue = false;
            HostSession.Frames(1);
            Assert.Equal(-1f, PlayerPerformance.LocalScore);
        }

        // ---------------------------------------------------------------- 13. sleep vote

        // A friend on this server whose character lies in bed (or not).
        private static ZNetPeer Friend(long uid, bool inBed, out ZDO character)
        {
            // The server connects to one end of a loopback pair. The client end sends PeerInfo
            // with the uid, both versions, a position, a name and an empty string, so the server
            // registers it as a real peer.
            ZLoopbackSocket.CreatePair("server", "friend" + uid, out ZLoopbackSocket serverEnd, out ZLoopbackSocket clientEnd);
            ZNetPeer peer = ZNet.instance.Connect(serverEnd);
            ZRpc client = new ZRpc(clientEnd);
            ZPackage info = new ZPackage();
            info.Write(uid); info.Write(ZNet.c_version); info.Write(ZNet.c_networkVersion); info.Write(Vector3.zero); info.Write("friend" + uid); info.Write("");
            client.Invoke("PeerInfo", info);
            HostSession.Frames(2);
            // A character ZDO is registered in ZDOMan with the in-bed flag and tied to the peer,
            // which is what the sleep code reads for that player.
            character = new ZDO(new ZDOID(uid, 1), new Vector3(5f, 0f, 5f));
            ZDOMan.instance.m_objectsByID[character.m_uid] = character;
            character.Set(ZDOVars.s_inBed, inBed);
            peer.m_characterID = character.m_uid;
            return peer;
        }

        // Frames at night: whether the game's sleep check on the server let the night pass (its skip to morning began).
        private static bool SleepChecks(int frames)
        {
            double day = EnvMan.instance.m_dayLengthSec;
            // If it is not night, time jumps to 1 s past the start of the next day. With a 1200 s
            // day and a time of 3000, the result is (2 + 1) × 1200 + 1 = 3601.
            if (!EnvMan.CanSleep()) ZNet.instance.m_netTime = (System.Math.Floor(ZNet.instance.m_netTime / day) + 1.0) * day + 1.0;
            bool any = false;
            // The loop stops as soon as the skip begins, so frames is only an upper bound.
            for (int i = 0; i < frames && !any; i++)
            {
                HostSession.Frames(1);
                any = EnvMan.instance.m_skipTime;
            }
            // Clearing the skip flag keeps the world in the night and lets the next call start
            // fresh.
            EnvMan.instance.m_skipTime = false;
            return any;
        }

        [Fact]
        public void SleepVote_AFriendInBedOpensTheVote_YesFromTheHostLetsTheNightPass()
        {
            Set(Cfg.RestVote, true);
            Set(Cfg.RestStartPercent, 50);
            Set(Cfg.RestApprovePercent, 60);
            Time.frameStep = 1f;
            HostSession.Frames(16);
            Time.frameStep = 0.02f;
            ZNetPeer friend = Friend(9201L, true, out ZDO bed);
            try
            {
                // The host is not in bed, so one of the two players, 50 percent, is in bed. That
                // meets the 50 percent start, so a vote opens, yet the night does not pass on its
                // own.
                Assert.False(SleepChecks(60));
                Assert.True(SleepVote.IsVoting);
                Assert.True(Drawn(Translation.T("sleep_vote_title")));
                // The host answers with Y, and the next sleep check lets the night pass and closes
                // the vote.
                Input.PressKey(KeyCode.Y);
                HostSession.Frames(1);
                Assert.True(SleepChecks(60));
                Assert.False(SleepVote.IsVoting);
            }
            finally
            {
                // The peer and its character ZDO are removed whatever the outcome, so later tests
                // see only the host.
                ZNet.instance.Disconnect(friend);
                ZDOMan.instance.DestroyZDO(bed);
            }
        }

        [Fact]
        public void SleepVote_ANoEndsIt_TooFewInBedStartNone_OffLeavesTheGamesOwnCheck()
        {
            Set(Cfg.RestVote, true);
            Set(Cfg.RestStartPercent, 50);
            Set(Cfg.RestApprovePercent, 60);
            Set(Cfg.RestVoteSeconds, 20);
            Time.frameStep = 1f;
            HostSession.Frames(16);
            Time.frameStep = 0.02f;
            ZNetPeer friend = Friend(9202L, true, out ZDO bed);
            try
            {
                Assert.False(SleepChecks(60));
                Assert.True(SleepVote.IsVoting);
                // A No from the host ends the vote. No skip follows, and the vote window is no
                // longer drawn.
                Input.PressKey(KeyCode.N);
                HostSession.Frames(1);
                Assert.False(SleepChecks(60));
                Assert.False(Drawn(Translation.T("sleep_vote_title")));

                // Needing both in bed to start: one is not enough.
                Cfg.RestStartPercent.Entry.BoxedValue = 100;
                Time.frameStep = 1f;
                HostSession.Frames(16);
                Time.frameStep = 0.02f;
                Assert.False(SleepChecks(60));
                Assert.False(SleepVote.IsVoting);

                // Off: the game's own check, which wants everyone in bed.
                Cfg.RestVote.Entry.BoxedValue = false;
                // With the vote off, the game's own check needs everyone in bed. The host is not,
                // so the night stays.
                Assert.False(SleepChecks(60));
            }
            finally
            {
                ZNet.instance.Disconnect(friend);
                ZDOMan.instance.DestroyZDO(bed);
            }
        }

        // ---------------------------------------------------------------- 17. machine sound volumes

        [Fact]
        public void MachineVolume_ScalesItsLoopAndItsEffects_ThePersonalSwitchLeavesEffectsAlone()
        {
            // The volume setting for the "Smelter" machine kind. A value of 40 gives a modifier of
            // 0.4.
            IntSetting volume = SoundSystem.VolumeOf("Smelter");
            Set(volume, 40);
            GameObject sound = new GameObject("sfx_upk_smelt");
            sound.transform.SetParent(HostSession.Prefabs.transform);
            sound.AddComponent<ZSFX>();
            _made.Add(sound);
            // The prototype carries a ZNetView, a Piece and a Smelter, one produce effect playing
            // the sound prefab, and a child loop with its own ZSFX.
            GameObject proto = new GameObject("smelter");
            proto.transform.SetParent(HostSession.Prefabs.transform);
            proto.AddComponent<ZNetView>();
            proto.AddComponent<Piece>();
            Smelter smelter = proto.AddComponent<Smelter>();
            smelter.m_produceEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = sound } };
            GameObject loop = new GameObject("loop");
            loop.transform.SetParent(proto.transform);
            loop.AddComponent<ZSFX>();
            _made.Add(proto);

            GameObject placed = UnityEngine.Object.Instantiate(proto, new Vector3(-25f, 0f, 25f), Quaternion.identity);
            _made.Add(placed);
            // Single holds because the loop is the only ZSFX under the placed machine. The produce
            // sound is a separate prefab.
            ZSFX hum = placed.GetComponentsInChildren<ZSFX>(true).Single();
            Assert.Equal(0.4f, hum.m_volumeModifier, 3);
            // Create returns the spawned effect objects. The first one is the sound, which must
            // already carry the machine's 0.4.
            GameObject[] made = placed.GetComponent<Smelter>().m_produceEffects.Create(placed.transform.position, Quaternion.identity);
            _made.AddRange(made);
            Assert.Equal(0.4f, made[0].GetComponent<ZSFX>().m_volumeModifier, 3);

            // A new volume reaches the machine already standing.
            volume.Entry.BoxedValue = 70;
            HostSession.Frames(1);
            Assert.Equal(0.7f, hum.m_volumeModifier, 3);

            // The player's own volume switch: the machine's effects play at the game's volume.
            Set(Cfg.PoVolume, true);
            HostSession.Frames(1);
            made = placed.GetComponent<Smelter>().m_produceEffects.Create(placed.transform.position, Quaternion.identity);
            _made.AddRange(made);
            Assert.Equal(1f, made[0].GetComponent<ZSFX>().m_volumeModifier, 3);

            // A piece no machine word matches gets no control.
            GameObject wall = new GameObject("upk_wall");
            wall.transform.SetParent(HostSession.Prefabs.transform);
            wall.AddComponent<ZNetView>();
            wall.AddComponent<Piece>();
            _made.Add(wall);
            GameObject built = UnityEngine.Object.Instantiate(wall, new Vector3(-29f, 0f, 25f), Quaternion.identity);
            _made.Add(built);
            Assert.Null(built.GetComponent<SoundScale>());
        }
    }
}
