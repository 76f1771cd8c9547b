/*
 * Boss-related plug-in features are tested inside one host session that all tests share. A test
 * takes the local player from Me(), sets options through With(...) in a using block so they
 * revert, builds scene objects, advances the game with HostSession.Frames or Seconds, and then
 * checks what the player would see: the console's last line, GuiLog controls, MessageHud lines,
 * inventory counts, and global or unique keys. Since the world and the player carry over between
 * tests, finally blocks remove keys, empty the inventory and destroy created objects. MadeItem,
 * BossPrefab and DungeonChestPrefab create a prefab once, register it and return that same object
 * afterwards.
 */
using System;
using System.Collections.Generic;
using Host;
using UnityEngine;
using Xunit;

namespace UltimateQOL.Tests
{
    /// <summary>Area "bosses": progress lock, notices and death messages, through the loaded plug-in.</summary>
    public sealed class BossTests
    {
        // ---- helpers -------------------------------------------------------------------

        private static Player Me()
        {
            // Every test starts here. The grave test calls it again in its finally block, because
            // a death there leaves a new Player instance in Player.m_localPlayer.
            Loaded.Ensure();
            // Ensure leaves a living, networked local player.
            return Player.m_localPlayer;
        }

        /// <summary>Sets settings the way the file does (setting, value, ...), undone on Dispose.</summary>
        private static IDisposable With(params object[] pairs) { return Loaded.With(pairs); }

        private static string LastConsoleLine()
        {
            // Gives the newest line of the console's chat buffer. An empty buffer gives "" rather
            // than an index error, so a StartsWith or Equal check on it fails as a plain mismatch.
            List<string> buffer = global::Console.instance.m_chatBuffer;
            return buffer.Count > 0 ? buffer[buffer.Count - 1] : "";
        }

        private static bool Drawn(string text)
        {
            // Does a substring match over every control GuiLog has recorded, skipping controls
            // whose text is null. A name also matches inside a longer line, which the notice and
            // scoreboard checks rely on; DrawnExactly serves cells that must equal the text.
            foreach (var c in GuiLog.Controls) if (c.Text != null && c.Text.Contains(text)) return true;
            return false;
        }

        private static int Shown(string text)
        {
            // Counts, rather than just finds, the MessageHud lines that contain the text, because
            // m_shown keeps earlier messages. The death test compares against a count taken before
            // its report, so a dropped second report shows as no change: for example 3 before, 4
            // after the first report, still 4 after the second.
            int n = 0;
            foreach (string s in MessageHud.instance.m_shown) if (s.Contains(text)) n++;
            return n;
        }

        // ---- 6: progress lock reset ------------------------------------------------------------

        [Fact]
        public void ResetProgressCommandRemovesBossKeysAndTheCharactersKeysButKeepsWorldSettings()
        {
            Player me = Me();
            // Two global keys are set: one of the kind a boss defeat sets, and one that the
            // command is expected to keep. A unique key is also put on the character, for the
            // command to clear.
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            ZoneSystem.instance.SetGlobalKey("NoBuildCost");
            me.AddUniqueKey("bossgate_test_key");
            try
            {
                // The command goes through the console by its constant name, and the test advances
                // one frame before reading the result.
                HostSession.Command(Plugin.ResetProgressCommand);
                HostSession.Frames(1);

                // The console must answer with a line starting "Progress removed:". The unique-key
                // check is Empty, so every unique key the character had is expected gone, not only
                // the one added here. The finally block then removes NoBuildCost, the only key the
                // command left.
                Assert.StartsWith("Progress removed:", LastConsoleLine());
                Assert.False(ZoneSystem.instance.GetGlobalKey("defeated_eikthyr"));
                Assert.True(ZoneSystem.instance.GetGlobalKey("NoBuildCost"));
                Assert.Empty(me.GetUniqueKeys());
            }
            finally { ZoneSystem.instance.RemoveGlobalKey("NoBuildCost"); }
        }

        [Fact]
        public void ALockedFoodShowsTheQuestionChipInItsInventoryCellUntilTheFirstBossIsBeaten()
        {
            Player me = Me();
            GameObject carrot = MadeItem("Carrot");
            // MadeItem may hand back a prefab shared with other tests, so this m_food value stays
            // on its shared data after the test. It gives the carrot a food value so that the lock
            // applies to it.
            carrot.GetComponent<ItemDrop>().m_itemData.m_shared.m_food = 10f;
            // The first boss starts unbeaten, whatever an earlier test left in the world keys.
            ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
            using (With(Cfg.PlUse, true))
            {
                try
                {
                    me.GetInventory().AddItem(carrot, 1);
                    InventoryGui.instance.Show(null);
                    HostSession.Frames(1);
                    // GetAllItems()[0] is taken to be the carrot, which holds only when the
                    // inventory was empty before AddItem. The matching grid cell is the element
                    // whose m_pos equals the item's m_gridPos.
                    Vector2i at = me.GetInventory().GetAllItems()[0].m_gridPos;
                    InventoryElement cell = InventoryGui.instance.m_playerGrid.m_elements.Find(e => e.m_pos.x == at.x && e.m_pos.y == at.y);
                    // ScreenRect must succeed for the cell. The first GuiLog control whose text is
                    // exactly "?" must have its centre inside the cell's screen rectangle, which
                    // ties the chip to that cell rather than to anywhere on screen.
                    Assert.True(QolUi.ScreenRect(cell.transform, out Rect box));
                    int chip = GuiLog.Controls.FindIndex(c => c.Text == "?");
                    Assert.True(chip >= 0 && box.Contains(GuiLog.RectOf(chip).center));

                    Kill(Boss(me.transform.position + new Vector3(5f, 0f, 0f)), null);
                    Seconds(1.5f);
                    Assert.DoesNotContain(GuiLog.Controls, c => c.Text == "?");
                }
                finally
                {
                    // Cleanup removes the key the kill set, so later tests again start with the
                    // first boss unbeaten.
                    InventoryGui.instance.Hide();
                    ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                    me.GetInventory().RemoveAll();
                }
            }
        }

        // The cooking lock: serpent meat (the Elder's biome's) is refused by the cooking station that the player looks at
        // and gives the number key of its cell; raw meat goes on.
        [Fact]
        public void TheCookingLockKeepsSerpentMeatOffTheCookingStationButNotRawMeat()
        {
            Player me = Me();
            GameObject serpent = MadeItem("SerpentMeat");
            // The station is spawned 1.5 m from the player, so Loaded.Face can turn the player
            // toward it before each offer.
            GameObject grill = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_cookingstation"), me.transform.position + new Vector3(1.5f, 0f, 0f), Quaternion.identity);
            CookingStation station = grill.GetComponent<CookingStation>();
            // The station gets its own conversion for serpent meat, so it would accept the meat by
            // itself. A refusal can then come only from the lock under Cfg.PlCook.
            station.m_conversion.Add(new CookingStation.ItemConversion { m_from = serpent.GetComponent<ItemDrop>(), m_to = MadeItem("CookedMeat").GetComponent<ItemDrop>() });
            using (With(Cfg.PlCook, true))
            {
                try
                {
                    // Each offer starts from an emptied inventory holding the one item in cell (0,
                    // 0). It presses Alpha1 while facing the station and returns the count of that
                    // token after one frame: 1 means the station refused the item, 0 that it took
                    // it.
                    int Offer(GameObject meat, string token)
                    {
                        // The inventory gets a clone, not the prefab's own ItemData, and
                        // m_dropPrefab links the clone back to its prefab.
                        ItemDrop.ItemData item = meat.GetComponent<ItemDrop>().m_itemData.Clone();
                        item.m_dropPrefab = meat;
                        me.GetInventory().RemoveAll();
                        me.GetInventory().AddItem(item, new Vector2i(0, 0));
                        Loaded.Face(grill.transform.position);
                        Input.PressKey(KeyCode.Alpha1);
                        HostSession.Frames(1);
                        return me.GetInventory().CountItems(token);
                    }
                    Assert.Equal(1, Offer(serpent, "$item_serpentmeat"));
                    Assert.Equal(0, Offer(MadeItem("RawMeat"), "$item_meat_raw"));
                    // Slot 0 holding "RawMeat" shows that the raw meat went onto the station,
                    // rather than just leaving the inventory.
                    station.GetSlot(0, out string onIt, out _, out _);
                    Assert.Equal("RawMeat", onIt);
                }
                finally
                {
                    me.GetInventory().RemoveAll();
                    // The networked station is removed through ZNetScene.Destroy, followed by one
                    // frame.
                    ZNetScene.instance.Destroy(grill);
                    HostSession.Frames(1);
                }
            }
        }

        // ---- 17: join and leave lines -------------------------------------------------------------

        [Fact]
        public void TestNoticeCommandShowsAJoinLineAndAnUnknownKindShowsNone()
        {
            Me();
            // The notice command takes a kind and a name. "join" must draw a line naming the
            // player given, and an unknown kind must draw nothing with its name. The two names
            // differ, so the first line cannot satisfy the second check.
            HostSession.Command(Plugin.NoticeTestCommand + " join Sigrun");
            HostSession.Frames(1);
            Assert.True(Drawn("Sigrun"));

            HostSession.Command(Plugin.NoticeTestCommand + " wave Halvard");
            HostSession.Frames(1);
            Assert.False(Drawn("Halvard"));
        }

        [Fact]
        public void APeerJoiningAndLeavingGivesOneLineEachOnlyWhileTheNoticesAreOn()
        {
            Me();
            ZLoopbackSocket a, b;
            // A loopback socket pair gives the fake peer a connection. The peer gets uid 90001 and
            // a player name that the check looks for.
            ZLoopbackSocket.CreatePair("server", "astrid-pc", out a, out b);
            ZNetPeer peer = new ZNetPeer(a, false) { m_uid = 90001, m_playerName = "Astrid" };
            using (With(Cfg.PfJoinNotice, true, Cfg.PfLeaveNotice, false))
            {
                // The first list only records who is there.
                HostSession.Frames(3);
                // Adding the peer straight to m_peers stands for a join. The test then polls one
                // frame at a time, for at most 3 s of unscaled time, and stops as soon as a
                // control names the peer.
                ZNet.instance.m_peers.Add(peer);
                try
                {
                    float until = Time.unscaledTime + 3f;
                    bool seen = false;
                    while (Time.unscaledTime < until && !seen) { HostSession.Frames(1); seen = Drawn("Astrid"); }
                    Assert.True(seen);
                }
                finally { ZNet.instance.m_peers.Remove(peer); }
                // Leaving lines are off: after the join line has expired nothing names her again.
                float was = Time.frameStep;
                // Removing the peer in the finally above stands for leaving. 40 frames at 0.5 s
                // each advance 20 s of game time, and frameStep is put back even if a frame
                // throws.
                Time.frameStep = 0.5f;
                try { HostSession.Frames(40); }
                finally { Time.frameStep = was; }
                // With leave notices off, no control may still name the peer after those 20 s.
                Assert.False(Drawn("Astrid"));
            }
        }

        // ---- 21: death messages ---------------------------------------------------------------------

        // What a victim's client sends to the server when its player dies (cause, killer name).
        private static void ReportDeath(int cause, string by)
        {
            // The package holds the cause as an int, then the killer's name as a string, in that
            // order.
            ZPackage pkg = new ZPackage();
            pkg.Write(cause);
            pkg.Write(by);
            ZRoutedRpc.instance.InvokeRoutedRPC("UQOL_DeathReport", pkg);
        }

        [Fact]
        public void ADeathReportIsAnnouncedToAllOnceWithinFiveSeconds()
        {
            // Cfg.LeftSideNotifications is off for this test, whose checks all read
            // MessageHud.instance.m_shown.
            using (With(Cfg.DeathMessages, true, Cfg.LeftSideNotifications, false))
            {
                Player me = Me();
                // The announcement is expected to show the name inside this colour tag, so the tag
                // is part of what Shown counts.
                string who = "<color=#FFC34D>" + me.GetPlayerName() + "</color>";
                // Out of the 5 s window of any earlier report.
                Seconds(6f);
                // Takes a baseline count, since m_shown still holds messages from earlier tests.
                int before = Shown(who);
                ReportDeath(DeathNotice.Fall, "");
                HostSession.Frames(1);
                Assert.Equal(before + 1, Shown(who));
                // The full line must equal the dm_fall translation filled in with the tagged name.
                Assert.Contains(Translation.T("dm_fall", who), MessageHud.instance.m_shown);

                // A second report of the same sender within 5 s is dropped by the server.
                ReportDeath(DeathNotice.Drowned, "");
                HostSession.Frames(1);
                Assert.Equal(before + 1, Shown(who));

                // A kill report without a killer's name becomes a plain death.
                Seconds(6f);
                // After a wait that leaves the 5 s window again, a KilledBy cause with an empty
                // killer name must come out as the dm_died line.
                ReportDeath(DeathNotice.KilledBy, "");
                HostSession.Frames(1);
                Assert.Contains(Translation.T("dm_died", who), MessageHud.instance.m_shown);
            }
        }

        // ---- 1: boss order ----------------------------------------------------------------------

        private static GameObject MadeItem(string name)
        {
            // An existing prefab of that name is returned as it is. Otherwise HostSession.Item
            // builds one with the token "$item_" plus the lower-case name ("SerpentMeat" gives
            // "$item_serpentmeat"). The new prefab is registered in ZNetScene's list, in
            // m_namedPrefabs under the name's stable hash, and in ObjectDB. Repeated calls return
            // the same object, so changes a test makes to its shared data stay for later tests.
            GameObject go = ZNetScene.instance.GetPrefab(name);
            if (go != null) return go;
            go = HostSession.Item(name, "$item_" + name.ToLowerInvariant(), 50, 1f);
            ZNetScene.instance.m_prefabs.Add(go);
            ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
            ObjectDB.instance.m_items.Add(go);
            return go;
        }

        private static void Seconds(float seconds)
        {
            // Time moves in fixed 0.5 s frames, and the frame count is the seconds divided by 0.5,
            // rounded up: 1.5 s gives 3 frames, 6 s gives 12, 100 s gives 200 and 0.1 s gives 1.
            // The old frameStep comes back even if a frame throws.
            float was = Time.frameStep;
            Time.frameStep = 0.5f;
            try { HostSession.Frames(Mathf.CeilToInt(seconds / 0.5f)); }
            finally { Time.frameStep = was; }
        }

        [Fact]
        public void TheElderAltarRefusesUntilEikthyrIsBeatenThenTakesTheSeed()
        {
            Player me = Me();
            GameObject seed = MadeItem("AncientSeed");
            // The boss prefab is a bare GameObject named gd_king, kept inactive, so any
            // Instantiate copy of it starts inactive too. The finally block destroys copies by the
            // "gd_king(Clone)" name that Unity gives instances.
            GameObject elder = new GameObject("gd_king");
            elder.SetActive(false);
            GameObject altarGo = new GameObject("altar");
            altarGo.transform.position = me.transform.position + new Vector3(0f, 0f, 2f);
            OfferingBowl altar = altarGo.AddComponent<OfferingBowl>();
            altar.m_bossItem = seed.GetComponent<ItemDrop>();
            altar.m_bossPrefab = elder;
            me.GetInventory().AddItem(seed, 1);
            // The seed is found by the token that MadeItem made from its name.
            ItemDrop.ItemData offered = me.GetInventory().GetAllItems().Find(x => x.m_shared.m_name == "$item_ancientseed");
            ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
            // With these settings and defeated_eikthyr removed, the test expects the seed to be
            // refused because the previous boss is unbeaten.
            using (With(Cfg.BgLock, false, Cfg.BgPrevious, true, Cfg.BgPerPlayer, false))
            {
                try
                {
                    // The seed is used while looking at the altar.
                    Loaded.Face(altarGo.transform.position);
                    Seconds(2f);
                    // A refused offer leaves the seed in the inventory (count 1) and shows the
                    // bg_msg_previous line.
                    me.UseItem(null, offered, false);
                    Assert.Equal(1, me.GetInventory().CountItems("$item_ancientseed"));
                    Assert.Contains(Translation.T("bg_msg_previous"), MessageHud.instance.m_shown);

                    // Beaten, the Elder still waits for its unlock day and comes on that day.
                    ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
                    // The Elder's unlock day is a setting on its BossInfo, changed through With
                    // for a single UseItem. With today + 1, the refusal line is built from the
                    // name, the unlock day and today: for today 3, that is 4 and 3.
                    BossInfo theElder = BossRules.ByKey("TheElder");
                    Seconds(2f);
                    int today = BossRules.CurrentDay();
                    using (With(theElder.Day, today + 1)) me.UseItem(null, offered, false);
                    Assert.Contains(Translation.T("bg_msg_locked_day", BossRules.Name(theElder), today + 1, today),
                        MessageHud.instance.m_shown);
                    Seconds(2f);
                    // With the unlock day set to today, the altar takes the seed and leaves none.
                    using (With(theElder.Day, BossRules.CurrentDay())) me.UseItem(null, offered, false);
                    Assert.Equal(0, me.GetInventory().CountItems("$item_ancientseed"));
                }
                finally
                {
                    ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
                    me.GetInventory().RemoveItem("$item_ancientseed", 10);
                    // Cleanup also removes every gd_king copy the altar may have spawned, found by
                    // name prefix with an ordinal comparison.
                    foreach (GameObject go in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
                        if (go.name.StartsWith("gd_king(Clone)", StringComparison.Ordinal)) UnityEngine.Object.Destroy(go);
                    UnityEngine.Object.Destroy(altarGo);
                    HostSession.Frames(1);
                }
            }
        }

        [Fact]
        public void LockAllRefusesEvenAnAltarOfNoKnownBoss()
        {
            Player me = Me();
            GameObject stone = MadeItem("Stone");
            GameObject altarGo = new GameObject("shrine");
            OfferingBowl altar = altarGo.AddComponent<OfferingBowl>();
            altar.m_bossItem = stone.GetComponent<ItemDrop>();
            // The item and boss prefab are meant to match none of the known bosses, so only the
            // Cfg.BgLock setting can refuse them.
            altar.m_bossPrefab = new GameObject("pebble");
            me.GetInventory().AddItem(stone, 1);
            using (With(Cfg.BgLock, true))
            {
                try
                {
                    Seconds(2f);
                    // UseItem must return true while the stone stays in the inventory and
                    // bg_msg_locked is shown. The altar reports the use as handled even though it
                    // refused the offering.
                    Assert.True(altar.UseItem(me, me.GetInventory().GetAllItems().Find(x => x.m_shared.m_name == "$item_stone")));
                    Assert.Equal(1, me.GetInventory().CountItems("$item_stone"));
                    Assert.Contains(Translation.T("bg_msg_locked"), MessageHud.instance.m_shown);
                }
                finally
                {
                    // RemoveItem takes up to 50 stones, more than the one added.
                    me.GetInventory().RemoveItem("$item_stone", 50);
                    UnityEngine.Object.Destroy(altarGo);
                    HostSession.Frames(1);
                }
            }
        }

        // ---- 2: personal boss credit --------------------------------------------------------------

        private static Character Boss(Vector3 at)
        {
            // Makes a Boar copy marked as a boss whose defeat sets defeated_eikthyr, so killing it
            // sets the same key the tests check.
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), at, Quaternion.identity);
            Character c = go.GetComponent<Character>();
            c.m_boss = true;
            c.m_defeatSetGlobalKey = "defeated_eikthyr";
            return c;
        }

        private static bool HasCredit(Player p)
        {
            // Any unique key that starts with "bossgate_" and ends with "_defeated_eikthyr"
            // counts, whatever lies between. The "bossgate_test_key" from the reset test does not.
            foreach (string k in p.GetUniqueKeys())
                if (k.StartsWith("bossgate_", StringComparison.Ordinal) && k.EndsWith("_defeated_eikthyr", StringComparison.Ordinal)) return true;
            return false;
        }

        // A killing hit on the boss, the player's own or (attacker null) the world's.
        private static void Kill(Character boss, Player attacker)
        {
            // 100000 blunt damage is meant to kill in one hit. With no attacker set, the hit comes
            // from no one. Two frames follow so the death is handled before the caller checks.
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 100000f;
            if (attacker != null) hit.SetAttacker(attacker);
            boss.Damage(hit);
            HostSession.Frames(2);
        }

        [Fact]
        public void ABossCreditsThePlayerWhoHitItOrStoodNearbyButNotOneFarAwayThatNeverHitIt()
        {
            Player me = Me();
            // The keys are copied into a new list before removal, so the loop does not walk the
            // collection it changes.
            foreach (string k in new List<string>(me.GetUniqueKeys())) me.RemoveUniqueKey(k);
            Vector3 here = me.transform.position;

            // Three cases run in turn. A world kill 100 m away gives no credit, a world kill 10 m
            // away does, and at 100 m the player's own hit does. The nearby range therefore lies
            // somewhere between 10 and 100 m.
            Kill(Boss(here + new Vector3(100f, 0f, 0f)), null);
            Assert.False(HasCredit(me));

            Kill(Boss(here + new Vector3(10f, 0f, 0f)), null);
            Assert.True(HasCredit(me));
            foreach (string k in new List<string>(me.GetUniqueKeys())) me.RemoveUniqueKey(k);

            // Beyond the range, the player's own hit earns the credit.
            Kill(Boss(here + new Vector3(100f, 0f, 0f)), me);
            Assert.True(HasCredit(me));
            foreach (string k in new List<string>(me.GetUniqueKeys())) me.RemoveUniqueKey(k);
            // The kills set defeated_eikthyr, so that key is removed along with the credits.
            ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
        }

        // ---- 19: tombstone within reach ---------------------------------------------------------

        private static TombStone Grave(Vector3 at, Player owner)
        {
            // Makes a wooden chest copy with a TombStone added, owned by the given player. It
            // holds 7 TestAmber, the count the reach test expects after taking one grave.
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at, Quaternion.identity);
            TombStone t = go.AddComponent<TombStone>();
            t.Setup(owner.GetPlayerName(), owner.GetPlayerID());
            t.m_container.GetInventory().AddItem(MadeItem("TestAmber"), 7);
            return t;
        }

        [Fact]
        public void AltLTakesTheTombstoneWithinReachButNotOneFurther()
        {
            Player me = Me();
            // Starts with no amber, so any amber counted later came out of a grave.
            me.GetInventory().RemoveItem("$item_testamber", 999);
            // Graves that earlier deaths left at the origin would be nearer than this test's.
            foreach (TombStone old in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
                UnityEngine.Object.Destroy(old.gameObject);
            HostSession.Frames(1);
            // The far grave is 6 m east, and the near one, made later, is 2 m east. The checks
            // expect Alt+L to reach 2 m but not 6 m.
            TombStone far = Grave(me.transform.position + new Vector3(6f, 0f, 0f), me);
            TombStone near = null;
            using (With(Cfg.TombReach, true))
            {
                try
                {
                    Seconds(6f);
                    Input.PressKey(KeyCode.LeftAlt); Input.PressKey(KeyCode.L);
                    HostSession.Frames(2);
                    Assert.Equal(0, me.GetInventory().CountItems("$item_testamber"));

                    near = Grave(me.transform.position + new Vector3(2f, 0f, 0f), me);
                    HostSession.Frames(2);
                    // The hint shows on the HUD, frame after frame, but never joins the player's own effects.
                    HostSession.Frames(3);
                    // For example, with two effects on the player's SEMan, the HUD must list
                    // three, the extra one being the hint.
                    Assert.Equal(me.GetSEMan().m_statusEffects.Count + 1, Hud.instance.m_statusEffects.Count);
                    Assert.DoesNotContain(me.GetSEMan().m_statusEffects, se => se is TombHint);
                    // The key alone, without the modifier, does nothing.
                    Input.PressKey(KeyCode.L);
                    HostSession.Frames(2);
                    Assert.Equal(0, me.GetInventory().CountItems("$item_testamber"));

                    // Alt+L now takes the near grave. All 7 amber arrive, the near grave is
                    // destroyed (Unity's null check on it is true), and the far one remains.
                    Input.PressKey(KeyCode.LeftAlt); Input.PressKey(KeyCode.L);
                    HostSession.Frames(2);
                    Assert.Equal(7, me.GetInventory().CountItems("$item_testamber"));
                    Assert.True(near == null);
                    Assert.False(far == null);
                }
                finally
                {
                    me.GetInventory().RemoveItem("$item_testamber", 999);
                    if (far != null) UnityEngine.Object.Destroy(far.gameObject);
                    if (near != null) UnityEngine.Object.Destroy(near.gameObject);
                    HostSession.Frames(1);
                }
            }
        }

        // ---- 9: abandoned boss despawn ----------------------------------------------------------

        private static GameObject BossPrefab()
        {
            // The prefab is built once and registered in ZNetScene like MadeItem's items, but not
            // in ObjectDB. It is a networked boss named $enemy_testboss, instantiated by the
            // despawn, drop, health bar and scoreboard tests.
            GameObject go = ZNetScene.instance.GetPrefab("TestBoss");
            if (go != null) return go;
            go = new GameObject("TestBoss");
            go.transform.SetParent(HostSession.Prefabs.transform);
            go.AddComponent<ZNetView>();
            Character c = go.AddComponent<Character>();
            c.m_name = "$enemy_testboss";
            c.m_boss = true;
            ZNetScene.instance.m_prefabs.Add(go);
            ZNetScene.instance.m_namedPrefabs["TestBoss".GetStableHashCode()] = go;
            return go;
        }

        [Fact]
        public void ABossIsKeptWhileAPlayerStaysNearAndRemovedWhenLeftAloneForItsMinutes()
        {
            Player me = Me();
            GameObject prefab = BossPrefab();
            Vector3 home = me.transform.position;
            // The despawn time is set to one minute.
            using (With(Cfg.BgDespawnMinutes, 1))
            {
                // The boss starts 20 m from the player.
                GameObject boss = UnityEngine.Object.Instantiate(prefab, home + new Vector3(20f, 0f, 0f), Quaternion.identity);
                ZDO zdo = boss.GetComponent<ZNetView>().GetZDO();
                try
                {
                    // After 100 s (200 frames) with the player close, the boss's ZDO is still
                    // known to ZDOMan.
                    Seconds(100f);
                    Assert.NotNull(ZDOMan.instance.GetZDO(zdo.m_uid));

                    // The boss is left behind, beyond 300 m of any player.
                    boss.transform.position = home + new Vector3(400f, 0f, 0f);
                    // Both the transform and the ZDO are moved, so the boss is 400 m away
                    // whichever position is read.
                    zdo.SetPosition(boss.transform.position);
                    // After another 100 s, longer than the one minute, the ZDO must be gone from
                    // ZDOMan.
                    Seconds(100f);
                    Assert.Null(ZDOMan.instance.GetZDO(zdo.m_uid));
                }
                finally
                {
                    // The boss may already be destroyed, in which case Unity's null check on boss
                    // skips the Destroy.
                    if (boss != null) UnityEngine.Object.Destroy(boss);
                    HostSession.Frames(1);
                }
            }
        }

        // ---- 12: dungeon reset command --------------------------------------------------------------

        // A dungeon's instance high above the world, the way a location places it, with loot lying in it.
        private static DungeonGenerator Dungeon(string name, Vector3 at, out GameObject loot)
        {
            // Only a ZNetView and a DungeonGenerator are added, and Generate is not called, so the
            // dungeon has no rooms until something builds it. The Resin copy 2 m east stands as
            // its loot.
            GameObject go = new GameObject(name);
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            DungeonGenerator dg = go.AddComponent<DungeonGenerator>();
            loot = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Resin"), at + new Vector3(2f, 0f, 0f), Quaternion.identity);
            return dg;
        }

        [Fact]
        public void ResetDungeonsCommandRebuildsTheDungeonsWithinRangeOnly()
        {
            Player me = Me();
            // With the player at the start, nothing lies within 30 m, and the reply must be
            // exactly this line.
            HostSession.Command(Plugin.ResetDungeonsCommand + " 30");
            Assert.Equal("No loaded dungeon within 30 m.", LastConsoleLine());

            // The world's dungeon, 80 m east of the start, built as its zone loaded; another 100 m beyond it.
            DungeonGenerator near = Array.Find(UnityEngine.Object.FindObjectsByType<DungeonGenerator>(FindObjectsSortMode.None), d => d.transform.position == new Vector3(80f, 5000f, 0f));
            Room[] built = near.GetComponentsInChildren<Room>();
            Assert.NotEmpty(built);
            GameObject nearLoot = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Resin"), near.transform.position + new Vector3(2f, 0f, 0f), Quaternion.identity);
            // The expected replies fit a distance taken without height. From (60, 0, 0), the near
            // dungeon at (80, 5000, 0) is 20 m off and the far one 100 m. So 10 m finds none, the
            // 50 m fallback finds one, and the far one stays out.
            Loaded.MovePlayer(new Vector3(60f, 0f, 0f));
            DungeonGenerator far = Dungeon("Crypt3", me.transform.position + new Vector3(100f, 5000f, 0f), out GameObject farLoot);
            try
            {
                HostSession.Frames(1);
                HostSession.Command(Plugin.ResetDungeonsCommand + " 10");
                Assert.Equal("No loaded dungeon within 10 m.", LastConsoleLine());
                // A range that can't be read falls back to 50 m.
                HostSession.Command(Plugin.ResetDungeonsCommand + " far");
                Assert.StartsWith("1 dungeon(s) within 50 m", LastConsoleLine());
                // Within the next two seconds, once its zone is loaded.
                HostSession.Frames(100);
                // The near one is cleared and built again; the far one is left as it was.
                Assert.True(nearLoot == null);
                // Every old room object must be destroyed while the generator has rooms again. The
                // far dungeon must keep its loot and still have no rooms.
                Assert.All(built, r => Assert.True(r == null));
                Assert.NotEmpty(near.GetComponentsInChildren<Room>());
                Assert.False(farLoot == null);
                Assert.Empty(far.GetComponentsInChildren<Room>());
                // Never while a player is inside: with the player in one of its rooms, the dungeon stays as it is.
                Room[] rebuilt = near.GetComponentsInChildren<Room>();
                Loaded.MovePlayer(rebuilt[0].transform.position);
                // The command runs without a range argument. The player now stands on a rebuilt
                // room, so after 100 frames every one of those rooms must still exist.
                HostSession.Command(Plugin.ResetDungeonsCommand);
                HostSession.Frames(100);
                Assert.All(rebuilt, r => Assert.False(r == null));
            }
            finally { Loaded.Gone(far, nearLoot, farLoot); }
        }

        [Fact]
        public void ADungeonBuiltWithFewerRoomsThanNowExpectedIsRebuiltWhenThePlayerComesNear()
        {
            Player me = Me();
            // Places a crypt 30 m east of the player, at the dungeon height used elsewhere in
            // these tests.
            DungeonGenerator crypt = Dungeon("DG_ForestCrypt", me.transform.position + new Vector3(30f, 5000f, 0f), out GameObject loot);
            // The frame step is saved here and put back in the finally block, since this test sets
            // it to 1 s.
            float step = Time.frameStep;
            try
            {
                // Built by the game's own counts before the room counts were raised.
                crypt.Generate(ZoneSystem.SpawnMode.Full);
                // Generate with the generator's own counts gives 3 to 20 rooms.
                Assert.InRange(crypt.GetComponentsInChildren<Room>().Length, 3, 20);
                // With the burial counts set to 40..45 and Cfg.DgrEnabled on, 40 frames of 1 s
                // each must leave the crypt rebuilt with 40 to 45 rooms.
                using (With(Cfg.DgEnabled, true, Cfg.DgBurialMin, 40, Cfg.DgBurialMax, 45, Cfg.DgrEnabled, true))
                {
                    Time.frameStep = 1f;
                    HostSession.Frames(40);
                    Assert.InRange(crypt.GetComponentsInChildren<Room>().Length, 40, 45);
                }
            }
            finally { Time.frameStep = step; Loaded.Gone(crypt, loot); }
        }

        // ---- 20: grave gear re-equipped -----------------------------------------------------------

        [Fact]
        public void TakingBackTheGraveReEquipsWhatWasWornAtDeath()
        {
            Player me = Me();
            GameObject helmetPrefab = MadeItem("HelmetTestBronze");
            // The cached prefab's shared data is turned into a helmet that stacks one per cell,
            // and the change stays on the prefab.
            ItemDrop.ItemData.SharedData shared = helmetPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Helmet;
            shared.m_maxStackSize = 1;
            // Old graves are destroyed first, so the only TombStone found later is this test's and
            // the Empty check after respawn holds.
            foreach (TombStone old in UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None))
                UnityEngine.Object.Destroy(old.gameObject);
            HostSession.Frames(1);
            using (With(Cfg.TombRestore, true))
            {
                TombStone grave = null;
                try
                {
                    // Worn, and kept in a cell of the player's choice.
                    Vector2i cell = new Vector2i(5, 2);
                    me.GetInventory().AddItem(helmetPrefab.GetComponent<ItemDrop>().m_itemData.Clone(), cell);
                    ItemDrop.ItemData helmet = me.GetInventory().GetAllItems().Find(x => x.m_shared.m_name == shared.m_name);
                    me.EquipItem(helmet);
                    // Dead far from the start: the grave is left behind when the player comes back there.
                    Vector3 died = new Vector3(1000f, 0f, 0f);
                    Loaded.MovePlayer(died);
                    HostSession.Frames(1);
                    HitData hit = new HitData();
                    // 100000 plain damage with no attacker kills the player.
                    hit.m_damage.m_damage = 100000f;
                    me.Damage(hit);
                    Assert.True(me.IsDead());
                    // The game brings the player back ten seconds later.
                    for (int i = 0; i < 1000 && Player.m_localPlayer == me; i++) HostSession.Frames(1);

                    Player again = Player.m_localPlayer;
                    // A new Player instance must have replaced the old one, with no helmet in its
                    // inventory. One frame later, no TombStone exists in the scene.
                    Assert.NotSame(me, again);
                    Assert.Equal(0, again.GetInventory().CountItems(shared.m_name));
                    HostSession.Frames(1);
                    Assert.Empty(UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None));
                    // Back there, the scene builds the grave again with what it holds.
                    Loaded.MovePlayer(died);
                    HostSession.Frames(1);
                    // The first TombStone found is taken as the grave, since the older ones were
                    // destroyed at the start.
                    grave = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)[0];
                    // The player stands 2 m south of the grave before using it.
                    Loaded.MovePlayer(grave.transform.position + new Vector3(0f, 0f, -2f));
                    // Wood since put in the helmet's old cell; taking the grave back clears that cell for the helmet.
                    again.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone(), cell);
                    // Using the grave must bring the helmet back equipped and in cell (5, 2)
                    // again, even though wood was placed there.
                    Loaded.Use(grave);
                    ItemDrop.ItemData back = again.GetInventory().GetAllItems().Find(x => x.m_shared.m_name == shared.m_name);
                    Assert.NotNull(back);
                    Assert.True(again.IsItemEquiped(back));
                    Assert.Equal(cell, back.m_gridPos);
                }
                finally
                {
                    // Me() is called again, because the death replaced the local player.
                    Player p = Me();
                    foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems()) if (it.m_shared.m_name == shared.m_name) p.UnequipItem(it);
                    p.GetInventory().RemoveItem(shared.m_name, 10);
                    p.GetInventory().RemoveItem("$item_wood", 1);
                    if (grave != null) Loaded.Gone(grave);
                    HostSession.Frames(1);
                }
            }
        }
            // ---- 3: ores through portals ----------------------------------------------------------------

        [Fact]
        public void CopperOreMayTravelOnceTheElderIsBeatenAndAnyItemWithTheAllItemsOption()
        {
            Player me = Me();
            GameObject ore = MadeItem("CopperOre");
            // Both cached prefabs are marked not teleportable, so only the plug-in's rule can let
            // them through.
            ore.GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = false;
            GameObject relic = MadeItem("TestRelicStone");
            relic.GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = false;
            Inventory inv = me.GetInventory();
            ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
            using (With(Cfg.BgPortal, true, Cfg.BgPortalAll, false, Cfg.BgPerPlayer, false))
            {
                try
                {
                    inv.AddItem(ore, 5);
                    InventoryGui.instance.Show(null);
                    // The inventory window is open, and 1.5 s pass before the first check. With
                    // defeated_gdking removed, the ore keeps the inventory from teleporting.
                    Seconds(1.5f);
                    Assert.False(inv.IsTeleportable());
                    // The ore's cell in the inventory window carries the no-teleport mark until the ore may travel.
                    Vector2i at = inv.GetAllItems()[0].m_gridPos;
                    UnityEngine.UI.Image mark = InventoryGui.instance.m_playerGrid.m_elements.Find(e => e.m_pos.x == at.x && e.m_pos.y == at.y).m_noteleport;
                    Assert.True(mark.enabled);

                    // Setting defeated_gdking must let the ore travel and turn the mark off within
                    // 1.5 s.
                    ZoneSystem.instance.SetGlobalKey("defeated_gdking");
                    Seconds(1.5f);
                    Assert.True(inv.IsTeleportable());
                    Assert.False(mark.enabled);

                    // An item that no boss releases keeps the whole inventory back.
                    inv.AddItem(relic, 1);
                    Assert.False(inv.IsTeleportable());
                    // With Cfg.BgPortalAll on, even the relic travels. The With block ends right
                    // after this one check.
                    using (With(Cfg.BgPortalAll, true)) Assert.True(inv.IsTeleportable());
                }
                finally
                {
                    InventoryGui.instance.Hide();
                    ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
                    inv.RemoveAll();
                }
            }
        }

        // ---- 4: dungeons gated by biome --------------------------------------------------------------

        [Fact]
        public void ASwampDungeonStaysShutUntilTheElderIsBeatenButItsExitNever()
        {
            Player me = Me();
            // A Swamp Heightmap object at (6000, 0, 6000) places the entrance in that biome. The
            // exit sits 5000 m above the same spot, and both lead to a target at the player's
            // position.
            Vector3 at = new Vector3(6000f, 0f, 6000f);
            GameObject land = new GameObject("Heightmap_swamp");
            land.transform.position = at;
            land.AddComponent<Heightmap>().m_biome = Heightmap.Biome.Swamp;
            GameObject target = new GameObject("dungeon_target");
            target.transform.position = me.transform.position;
            Teleport targetPoint = target.AddComponent<Teleport>();
            GameObject door = new GameObject("dungeon_entrance");
            door.transform.position = at;
            Teleport entrance = door.AddComponent<Teleport>();
            entrance.m_targetPoint = targetPoint;
            GameObject exitGo = new GameObject("dungeon_exit");
            exitGo.transform.position = at + new Vector3(0f, 5000f, 0f);
            Teleport exit = exitGo.AddComponent<Teleport>();
            exit.m_targetPoint = targetPoint;
            ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
            using (With(Cfg.BgDungeons, true, Cfg.BgPerPlayer, false))
            {
                try
                {
                    Seconds(1.5f);
                    // Interact returns true, yet no teleport starts, and the bg_msg_dungeon line
                    // names the boss to beat.
                    Assert.True(entrance.Interact(me, false, false));
                    Assert.False(me.IsTeleporting());
                    Assert.Contains(Translation.T("bg_msg_dungeon", BossRules.Name(BossRules.ByKey("TheElder"))), MessageHud.instance.m_shown);

                    // The way out of a dungeon is never held.
                    Assert.True(exit.Interact(me, false, false));
                    // The exit starts a teleport, and 3 s let it end before the next check.
                    Assert.True(me.IsTeleporting());
                    Seconds(3f);
                    Assert.False(me.IsTeleporting());

                    // Once defeated_gdking is set, the entrance teleports too.
                    ZoneSystem.instance.SetGlobalKey("defeated_gdking");
                    Seconds(1.5f);
                    Assert.True(entrance.Interact(me, false, false));
                    Assert.True(me.IsTeleporting());
                    Seconds(3f);
                }
                finally
                {
                    ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
                    UnityEngine.Object.Destroy(land);
                    UnityEngine.Object.Destroy(target);
                    UnityEngine.Object.Destroy(door);
                    UnityEngine.Object.Destroy(exitGo);
                    HostSession.Frames(1);
                }
            }
        }

        // ---- 5: boss reward rules ---------------------------------------------------------------------

        [Fact]
        public void TheCryptKeyAndTheElderTradesWaitForThePlayersOwnKill()
        {
            Player me = Me();
            // All unique keys are cleared, so the player starts with no kill of their own.
            foreach (string k in new List<string>(me.GetUniqueKeys())) me.RemoveUniqueKey(k);
            GameObject keyPrefab = MadeItem("CryptKey");
            // The Utility type and a stack size of 1 let EquipItem apply to the key.
            keyPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Utility;
            keyPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 1;
            string trophy = MadeItem("TrophyTheElder").GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            GameObject traderGo = new GameObject("trader_test");
            Trader trader = traderGo.AddComponent<Trader>();
            // One offer requires defeated_gdking, and the other (resin) requires nothing. The
            // available count, 1 or 2, tells whether the first offer is shown.
            trader.m_items.Add(new Trader.TradeItem { m_prefab = keyPrefab.GetComponent<ItemDrop>(), m_requiredGlobalKey = "defeated_gdking" });
            trader.m_items.Add(new Trader.TradeItem { m_prefab = MadeItem("Resin").GetComponent<ItemDrop>() });
            // The world key is set from the start, so only a rule on the player's own kill can
            // hold back the key and the offer.
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            ItemDrop.ItemData key = null;
            using (With(Cfg.BgKeyItems, true, Cfg.BgTraders, true, Cfg.BgPerPlayer, false))
            {
                try
                {
                    me.GetInventory().AddItem(keyPrefab, 1);
                    key = me.GetInventory().GetAllItems().Find(x => x.m_shared.m_name == "$item_cryptkey");
                    Seconds(1.5f);
                    // The world's kill is not this player's: the key stays off and its offer hidden.
                    Assert.False(me.EquipItem(key));
                    Assert.Contains("You must defeat " + BossRules.Name(BossRules.ByKey("TheElder")) + " before you can use this.", MessageHud.instance.m_shown);
                    Assert.Single(trader.GetAvailableItems());

                    // Knowing the boss's trophy (picked up once) counts as having killed it.
                    ItemDrop.DropItem(MadeItem("TrophyTheElder").GetComponent<ItemDrop>().m_itemData, 1, me.transform.position, Quaternion.identity);
                    // The trophy was dropped at the player's feet, and 1.5 s later the player is
                    // expected to know it.
                    Seconds(1.5f);
                    Assert.True(me.EquipItem(key));
                    Assert.Equal(2, trader.GetAvailableItems().Count);
                }
                finally
                {
                    if (key != null) me.UnequipItem(key);
                    // Removing the trophy from m_knownMaterial takes the kill back for later
                    // tests.
                    me.m_knownMaterial.Remove(trophy);
                    me.GetInventory().RemoveAll();
                    ZoneSystem.instance.RemoveGlobalKey("defeated_gdking");
                    UnityEngine.Object.Destroy(traderGo);
                    HostSession.Frames(1);
                }
            }
        }

        [Fact]
        public void ABossStonesPowerWaitsForThePlayersOwnKill()
        {
            Player me = Me();
            foreach (string k in new List<string>(me.GetUniqueKeys())) me.RemoveUniqueKey(k);
            // Eikthyr's BossInfo supplies the trophy name used for the prefab.
            BossInfo eikthyr = BossRules.ByKey("Eikthyr");
            GameObject trophyPrefab = MadeItem(eikthyr.Trophy);
            string trophy = trophyPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            // The player starts without knowing the trophy, and so without the kill.
            me.m_knownMaterial.Remove(trophy);
            GameObject stoneGo = new GameObject("bossstone_test");
            stoneGo.transform.position = me.transform.position + new Vector3(0f, 0f, 2f);
            ItemStand stone = stoneGo.AddComponent<ItemStand>();
            stone.m_supportedItems.Add(trophyPrefab.GetComponent<ItemDrop>());
            // The stand's power is a fresh StatusEffect named GP_Eikthyr.
            stone.m_guardianPower = ScriptableObject.CreateInstance<StatusEffect>();
            stone.m_guardianPower.name = "GP_Eikthyr";
            // The current power is kept, to check that a refused use leaves it untouched and to
            // restore it afterwards.
            StatusEffect held = me.m_guardianSE;
            using (With(Cfg.BgPowers, true))
            {
                try
                {
                    Loaded.Use(stone);
                    Assert.Contains("You must defeat " + BossRules.Name(eikthyr) + " before you can take this power.", MessageHud.instance.m_shown);
                    Assert.Same(held, me.m_guardianSE);

                    // Once the trophy is known, the same use gives the stand's power.
                    ItemDrop.DropItem(trophyPrefab.GetComponent<ItemDrop>().m_itemData, 1, me.transform.position, Quaternion.identity);
                    Seconds(1.5f);
                    Loaded.Use(stone);
                    Assert.Same(stone.m_guardianPower, me.m_guardianSE);
                }
                finally
                {
                    me.m_guardianSE = held;
                    me.m_knownMaterial.Remove(trophy);
                    UnityEngine.Object.Destroy(stoneGo);
                    HostSession.Frames(1);
                }
            }
        }

        [Fact]
        public void ABossDropsOneOfItsSingleItemsPerPlayerAroundItOnlyWithTheRuleOn()
        {
            Player me = Me();
            GameObject boss = UnityEngine.Object.Instantiate(BossPrefab(), me.transform.position + new Vector3(5f, 0f, 0f), Quaternion.identity);
            // The trophy row keeps CharacterDrop's default amounts, and the resin row is fixed at
            // 3. Neither scales with level.
            CharacterDrop drop = boss.AddComponent<CharacterDrop>();
            GameObject trophy = MadeItem("TrophyTestBoss");
            GameObject resin = MadeItem("Resin");
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy, m_levelMultiplier = false });
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = resin, m_amountMin = 3, m_amountMax = 3, m_levelMultiplier = false });
            // A second player beside the boss, for as long as the drops are worked out.
            GameObject friend = new GameObject("friend_player");
            // A second Player object stands 8 m from the local player, which is 3 m from the boss.
            friend.transform.position = me.transform.position + new Vector3(8f, 0f, 0f);
            friend.AddComponent<Player>();
            try
            {
                using (With(Cfg.BgDropsPerPlayer, true))
                {
                    // With the rule on, the trophy count is 2, one for each player around, while
                    // the resin row keeps 3. With the rule off, the trophy count is 1.
                    List<KeyValuePair<GameObject, int>> list = drop.GenerateDropList();
                    Assert.Equal(2, list.Find(x => x.Key == trophy).Value);
                    // Rows of more than one keep their amount.
                    Assert.Equal(3, list.Find(x => x.Key == resin).Value);
                }
                using (With(Cfg.BgDropsPerPlayer, false))
                    Assert.Equal(1, drop.GenerateDropList().Find(x => x.Key == trophy).Value);
            }
            finally
            {
                UnityEngine.Object.Destroy(friend);
                ZNetScene.instance.Destroy(boss);
                HostSession.Frames(1);
            }
        }

        // ---- 11: health numbers on bars ----------------------------------------------------------------

        [Fact]
        public void TheBossBarShowsItsHealthWithoutTheExtraHealthFactor()
        {
            Player me = Me();
            GameObject boss = UnityEngine.Object.Instantiate(BossPrefab(), me.transform.position + new Vector3(3f, 0f, 0f), Quaternion.identity);
            Character c = boss.GetComponent<Character>();
            // Max 1000 and current 500 are the scaled values. With Cfg.DfBossHealth at 200, the
            // bar must show 500 / 2 = 250 of 1000 / 2 = 500, still 50%, with two spaces before the
            // percentage.
            c.SetMaxHealth(1000f);
            c.SetHealth(500f);
            using (With(Cfg.HudBossHealth, true, Cfg.PoBossHp, false, Cfg.DifficultyCustom, true, Cfg.DfBossHealth, 200))
            {
                try
                {
                    HostSession.Frames(3);
                    Assert.True(Drawn("250 / 500  (50%)"));

                    // The player's own switch turns the numbers off.
                    using (With(Cfg.PoBossHp, true))
                    {
                        HostSession.Frames(2);
                        Assert.False(Drawn("250 / 500"));
                    }
                }
                finally
                {
                    ZNetScene.instance.Destroy(boss);
                    HostSession.Frames(1);
                }
            }
        }

        [Fact]
        public void AnEnemysHealthNumbersStandOnItsBarOverTheCreatureWhereTheCameraSeesIt()
        {
            Player me = Me();
            // The boar stands 3 m to the side and 8 m along z from the player, and is set to half
            // health.
            GameObject boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), me.transform.position + new Vector3(3f, 0f, 8f), Quaternion.identity);
            Character c = boar.GetComponent<Character>();
            c.SetHealth(c.GetMaxHealth() / 2f);
            using (With(Cfg.HudEnemyHealth, true, Cfg.PoEnemyHp, false))
            {
                try
                {
                    HostSession.Frames(3);
                    // The expected text is the health and the maximum, each rounded up, followed
                    // by "  (50%)". The last matching control is taken.
                    int label = GuiLog.Controls.FindLastIndex(l => l.Text == Mathf.CeilToInt(c.GetHealth()) + " / " + Mathf.CeilToInt(c.GetMaxHealth()) + "  (50%)");
                    Assert.True(label >= 0);
                    // The boar stands ahead and to the right: its numbers right of the screen's middle, above it.
                    Vector2 at = GuiLog.RectOf(label).center;
                    // A y between 0 and half the height counts as above the middle, so the
                    // rectangle's y grows downward from the top of the screen.
                    Assert.InRange(at.x, Screen.width / 2f + 100f, Screen.width);
                    Assert.InRange(at.y, 0f, Screen.height / 2f);
                }
                finally
                {
                    ZNetScene.instance.Destroy(boar);
                    HostSession.Frames(1);
                }
            }
        }

        // ---- 13: dungeon room counts ---------------------------------------------------------------------

        [Fact]
        public void BurialChambersTakeTheirOwnRoomCountsAndOtherDungeonsKeepTheirs()
        {
            Me();
            // Two generators stand at the same height, one named DG_ForestCrypt and one not. The
            // setting is expected to change the room counts of the first only.
            GameObject crypt = new GameObject("DG_ForestCrypt");
            crypt.transform.position = new Vector3(7000f, 5000f, 7000f);
            DungeonGenerator dg = crypt.AddComponent<DungeonGenerator>();
            GameObject camp = new GameObject("DG_TestCamp");
            camp.transform.position = new Vector3(7100f, 5000f, 7000f);
            DungeonGenerator other = camp.AddComponent<DungeonGenerator>();
            using (With(Cfg.DgEnabled, true, Cfg.DgBurialMin, 40, Cfg.DgBurialMax, 45))
            {
                try
                {
                    dg.Generate(ZoneSystem.SpawnMode.Full);
                    // The crypt places 40 to 45 rooms, and the other generator keeps 3 to 20.
                    Assert.InRange(dg.m_placedRooms.Count, 40, 45);
                    other.Generate(ZoneSystem.SpawnMode.Full);
                    Assert.InRange(other.m_placedRooms.Count, 3, 20);

                    // A maximum set below the minimum is raised to meet it.
                    using (With(Cfg.DgBurialMax, 20))
                    {
                        // A maximum of 20 under a minimum of 40 gives exactly 40 rooms.
                        dg.Generate(ZoneSystem.SpawnMode.Full);
                        Assert.Equal(40, dg.m_placedRooms.Count);
                    }

                    // Off again: the generator's own counts come back.
                    using (With(Cfg.DgEnabled, false))
                    {
                        // Switched off, m_minRooms and m_maxRooms must read 3 and 20 again, so the
                        // setting does not leave its own counts in the generator's fields.
                        dg.Generate(ZoneSystem.SpawnMode.Full);
                        Assert.Equal(3, dg.m_minRooms);
                        Assert.Equal(20, dg.m_maxRooms);
                    }
                }
                finally
                {
                    UnityEngine.Object.Destroy(crypt);
                    UnityEngine.Object.Destroy(camp);
                    HostSession.Frames(1);
                }
            }
        }

        // ---- 14: building inside dungeons --------------------------------------------------------------

        [Fact]
        public void BuildingInsideDungeonsIsAllowedOnlyWithTheOption()
        {
            Me();
            EnvMan env = EnvMan.instance;
            // The game's own override flag is saved and forced off, so only Cfg.BuildDungeon
            // decides the result. It is put back in finally.
            bool was = env.m_interiorBuildingOverride;
            env.m_interiorBuildingOverride = false;
            try
            {
                using (With(Cfg.BuildDungeon, false)) Assert.False(env.CheckInteriorBuildingOverride());
                using (With(Cfg.BuildDungeon, true)) Assert.True(env.CheckInteriorBuildingOverride());
            }
            finally { env.m_interiorBuildingOverride = was; }
        }

        // ---- 18: mist particle size ----------------------------------------------------------------------

        [Fact]
        public void MistParticlesGrowWithTheOptionAndGetTheirSizeBackWhenItIsOff()
        {
            Me();
            GameObject go = new GameObject("Mist_test");
            ParticleSystemRenderer ren = go.AddComponent<ParticleSystemRenderer>();
            // The renderer starts at 0.5, and ParticleMist is added after it.
            ren.maxParticleSize = 0.5f;
            go.AddComponent<ParticleMist>();
            try
            {
                using (With(Cfg.PfOn, true, Cfg.PfMistSize, false))
                {
                    Seconds(2f);
                    // With the size option off, the value stays 0.5. With it on, it reads 1 after
                    // 2 s, and off again it is back at 0.5, so the first value is kept.
                    Assert.Equal(0.5f, ren.maxParticleSize);
                    using (With(Cfg.PfMistSize, true))
                    {
                        Seconds(2f);
                        Assert.Equal(1f, ren.maxParticleSize);
                    }
                    Seconds(2f);
                    Assert.Equal(0.5f, ren.maxParticleSize);
                }
            }
            finally
            {
                UnityEngine.Object.Destroy(go);
                HostSession.Frames(1);
            }
        }
            // ---- 7 and 8: boss scoreboard and records ------------------------------------------------------

        // A boss of 1000 health of this test's own, hit by the local player with these hits: the last one kills it.
        private static void KillBoss(Player me, Vector3 at, params float[] hits)
        {
            // Health is set to 1000 of 1000. Each hit names the local player as attacker by ZDOID,
            // one frame apart, with one more frame at the end. For example, hits of 400 and 600
            // leave 600 and then 0.
            GameObject boss = UnityEngine.Object.Instantiate(BossPrefab(), at, Quaternion.identity);
            Character c = boss.GetComponent<Character>();
            c.SetMaxHealth(1000f);
            c.SetHealth(1000f);
            foreach (float damage in hits)
            {
                HitData hit = new HitData { m_attacker = me.GetZDOID() };
                hit.m_damage.m_blunt = damage;
                c.Damage(hit);
                HostSession.Frames(1);
            }
            HostSession.Frames(1);
        }

        private static bool DrawnExactly(string text)
        {
            // Uses exact equality, so "1000" does not match a line such as "1000 / 1000".
            foreach (var c in GuiLog.Controls) if (c.Text == text) return true;
            return false;
        }

        [Fact]
        public void ABossKillShowsTheDamageRankingUntilTheCloseKey()
        {
            Player me = Me();
            string name = me.GetPlayerName();
            using (With(Cfg.BossScoreboard, true, Cfg.BossRecords, false, Cfg.BossScoreboardKey, "Backspace"))
            {
                // Two hits, 400 then 600, kill the boss with its 1000 health.
                KillBoss(me, me.transform.position + new Vector3(5f, 0f, 0f), 400f, 600f);
                Assert.True(Drawn(name));
                // All 1000 damage in the damage column (a kill within half a second shows the damage itself), the
                // killing hit the biggest.
                Assert.True(DrawnExactly("1000"));
                Assert.True(DrawnExactly(Translation.T("boss_biggest", name, "600")));

                // Backspace is the configured close key; two frames after pressing it, nothing
                // names the player.
                Input.PressKey(KeyCode.Backspace);
                HostSession.Frames(2);
                Assert.False(Drawn(name));
            }
        }

        [Fact]
        public void ABossKillIsRecordedAndTheAltarShowsTheBoardOnlyWithTheKeyHeldUntilTheHostResetsIt()
        {
            Player me = Me();
            string name = me.GetPlayerName();
            GameObject altarGo = new GameObject("altar_records");
            altarGo.transform.position = me.transform.position + new Vector3(2f, 0f, 0f);
            OfferingBowl altar = altarGo.AddComponent<OfferingBowl>();
            // The altar's boss prefab is TestBoss, the boss that KillBoss makes, so the altar is
            // tied to that boss's records.
            altar.m_bossPrefab = BossPrefab();
            // Cfg.KnockbackPct is set to 150 while the kill happens.
            using (With(Cfg.BossScoreboard, false, Cfg.BossRecords, true, Cfg.BossRecordsKey, "LeftAlt", Cfg.KnockbackPct, 150))
            {
                try
                {
                    // One hit kills it.
                    KillBoss(me, me.transform.position + new Vector3(5f, 0f, 0f), 1000f);

                    // Using the altar without the key is the altar's own business.
                    Loaded.Use(altar);
                    HostSession.Frames(1);
                    // Without the key held, the board's time column header is not drawn.
                    Assert.False(Drawn(Translation.T("boss_rec_c_time")));

                    // With LeftAlt, the configured key, and E pressed, the board shows its header
                    // and the player's name.
                    Input.PressKey(KeyCode.LeftAlt);
                    Input.PressKey(KeyCode.E);
                    HostSession.Frames(3);
                    Assert.True(Drawn(Translation.T("boss_rec_c_time")));
                    Assert.True(Drawn(name));
                    // Only a setting that counts toward neither side (the knockback) was changed: the kill reads as Normal.
                    Assert.True(DrawnExactly(Translation.T("boss_diff_normal")));
                    Assert.False(DrawnExactly(Translation.T("boss_diff_easy")));

                    // The host's reset, confirmed, empties the board the altar shows.
                    GuiLog.Press(Translation.T("boss_rec_reset"));
                    HostSession.Frames(2);
                    // The confirm button is pressed by its translated text after the reset button.
                    // The board must then show boss_rec_none and no name, and the records stay
                    // cleared for any later test.
                    GuiLog.Press(Translation.T("boss_rec_reset_yes"));
                    HostSession.Frames(3);
                    Assert.True(Drawn(Translation.T("boss_rec_none")));
                    Assert.False(Drawn(name));
                }
                finally
                {
                    // The panel is closed whether or not the checks passed.
                    BossRecordsPanel.Close();
                    UnityEngine.Object.Destroy(altarGo);
                    HostSession.Frames(1);
                }
            }
        }

        // ---- 15: fast dungeon doors ----------------------------------------------------------------------

        [Fact]
        public void ADungeonDoorIsInstantWithFastDungeonsWhenItsDestinationIsLoaded()
        {
            Player me = Me();
            GameObject target = new GameObject("door_target");
            // The target is 4 m east of the player, and the door 1 m east.
            target.transform.position = me.transform.position + new Vector3(4f, 0f, 0f);
            Teleport targetPoint = target.AddComponent<Teleport>();
            GameObject doorGo = new GameObject("door_entrance");
            doorGo.transform.position = me.transform.position + new Vector3(1f, 0f, 0f);
            Teleport door = doorGo.AddComponent<Teleport>();
            door.m_targetPoint = targetPoint;
            // With every fast option and the dungeon gate off, the door starts a normal teleport,
            // which ends within 3 s.
            using (With(Cfg.FastDungeons, false, Cfg.FastPortals, false, Cfg.BgDungeons, false))
            {
                try
                {
                    Loaded.Use(door);
                    Assert.True(me.IsTeleporting());
                    Seconds(3f);
                    Assert.False(me.IsTeleporting());

                    // Back at the origin, with Cfg.FastDungeons on, the same door moves the player
                    // at once. No teleport is in progress, and the position equals the target's
                    // within Vector3 =='s tolerance.
                    Loaded.MovePlayer(Vector3.zero);
                    using (With(Cfg.FastDungeons, true))
                    {
                        Loaded.Use(door);
                        Assert.False(me.IsTeleporting());
                        Assert.Equal(target.transform.position, me.transform.position);
                    }
                }
                finally
                {
                    // Three seconds pass first, so any teleport still running ends before the
                    // player is moved back.
                    Seconds(3f);
                    Loaded.MovePlayer(Vector3.zero);
                    UnityEngine.Object.Destroy(target);
                    UnityEngine.Object.Destroy(doorGo);
                    HostSession.Frames(1);
                }
            }
        }

        // ---- 16: looted dungeon cross ----------------------------------------------------------------------

        private static GameObject DungeonChestPrefab()
        {
            // Makes a 4 by 2 container whose default items are one Resin. It is built once and
            // registered in ZNetScene like the other test prefabs.
            GameObject go = ZNetScene.instance.GetPrefab("TreasureChest_test");
            if (go != null) return go;
            go = new GameObject("TreasureChest_test");
            go.transform.SetParent(HostSession.Prefabs.transform);
            go.AddComponent<ZNetView>();
            Container c = go.AddComponent<Container>();
            c.m_width = 4;
            c.m_height = 2;
            c.m_defaultItems.m_drops.Add(new DropTable.DropData { m_item = MadeItem("Resin"), m_stackMin = 1, m_stackMax = 1, m_weight = 1f });
            ZNetScene.instance.m_prefabs.Add(go);
            ZNetScene.instance.m_namedPrefabs["TreasureChest_test".GetStableHashCode()] = go;
            return go;
        }

        [Fact]
        public void AnEmptiedDungeonGetsACrossOnItsPinUntilAChestIsFilledAgain()
        {
            Player me = Me();
            Vector3 at = new Vector3(3500f, 5000f, 3500f);
            GameObject dgGo = new GameObject("DG_TestLooted");
            dgGo.transform.position = at;
            dgGo.AddComponent<DungeonGenerator>();
            GameObject chest = UnityEngine.Object.Instantiate(DungeonChestPrefab(), at + new Vector3(5f, 0f, 0f), Quaternion.identity);
            // Adds a pin 10 m north of the dungeon at ground level. Its m_checked flag is the
            // cross the test looks for.
            Minimap.PinData pin = Minimap.instance.AddPin(new Vector3(at.x, 0f, at.z + 10f), Minimap.PinType.Icon3, "crypt", true, false);
            using (With(Cfg.AutoPinLooted, true))
            {
                try
                {
                    // Outside the dungeon, beside its entrance, the chests are not counted.
                    Loaded.MovePlayer(new Vector3(at.x + 2f, 0f, at.z));
                    // Beside the entrance at ground level, far below the dungeon at height 5000,
                    // the chests are not counted and the pin stays unchecked.
                    Seconds(4f);
                    Assert.False(pin.m_checked);

                    // Inside, 2 m from the spot, the pin is crossed within 4 s and the character's
                    // custom data records the dungeon. The entry's first two numbers are the
                    // dungeon's x and z.
                    Loaded.MovePlayer(at + new Vector3(2f, 0f, 0f));
                    Seconds(4f);
                    Assert.True(pin.m_checked);
                    Assert.Equal("3500,3500,0", me.m_customData["UQOL_looted"]);

                    // One resin put back into the chest clears both the cross and the custom data
                    // entry.
                    chest.GetComponent<Container>().GetInventory().AddItem(MadeItem("Resin"), 1);
                    Seconds(4f);
                    Assert.False(pin.m_checked);
                    Assert.False(me.m_customData.ContainsKey("UQOL_looted"));
                }
                finally
                {
                    // The player is moved back only when a local player exists.
                    if (Player.m_localPlayer != null) Loaded.MovePlayer(Vector3.zero);
                    me.m_customData.Remove("UQOL_looted");
                    Minimap.instance.RemovePin(pin);
                    ZNetScene.instance.Destroy(chest);
                    UnityEngine.Object.Destroy(dgGo);
                    HostSession.Frames(1);
                }
            }
        }
            // ---- 10: a boss breaks sanctuaries ------------------------------------------------------------------

        [Fact]
        public void ABossNearASanctuaryBreaksItWithAMessageAndItComesBackWhenTheBossIsGone()
        {
            Player me = Me();
            Vector3 at = new Vector3(-380f, 0f, 380f);
            // Builds a ward prefab by hand under HostSession.Prefabs, with a ZNetView, a Piece
            // named $piece_guardstone and a PrivateArea. It is not registered in ZNetScene.
            GameObject wardPrefab = new GameObject("guard_stone_sanct_test");
            wardPrefab.transform.SetParent(HostSession.Prefabs.transform);
            wardPrefab.AddComponent<ZNetView>();
            wardPrefab.AddComponent<Piece>().m_name = "$piece_guardstone";
            wardPrefab.AddComponent<PrivateArea>();
            GameObject ward = null, boss = null;
            // A base: a bed and a workbench inside the ward for the sanctuary's minute.
            GameObject bed = new GameObject("bed_test");
            // The bed is 3 m east and the workbench 3 m west of the ward.
            bed.transform.position = at + new Vector3(3f, 0f, 0f);
            bed.AddComponent<Piece>();
            bed.AddComponent<Bed>();
            GameObject bench = new GameObject("piece_workbench_test");
            bench.transform.position = at + new Vector3(-3f, 0f, 0f);
            bench.AddComponent<Piece>();
            bench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
            using (With(Cfg.WardSystem, true, Cfg.WardSanctuary, true, Cfg.WardSanctuaryMinutes, 1))
            {
                try
                {
                    ward = UnityEngine.Object.Instantiate(wardPrefab, at, Quaternion.identity);
                    // The ward belongs to the player, and its ZDO is marked enabled.
                    ward.GetComponent<Piece>().SetCreator(me.GetPlayerID());
                    ZDO wz = ward.GetComponent<ZNetView>().GetZDO();
                    wz.Set(ZDOVars.s_enabled, true);
                    // The test adds no WardState; it reads the one it expects to find on the
                    // instance.
                    WardState ws = ward.GetComponent<WardState>();
                    Loaded.MovePlayer(at);
                    // 100 s with the player at the ward, longer than the one-minute setting, must
                    // make it a sanctuary.
                    Seconds(100f);
                    Assert.True(WardSystem.IsSanctuary(ws));

                    // The world's own boss: the plug-in learns the boss prefabs once, as the world starts.
                    boss = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr"), at + new Vector3(60f, 0f, 0f), Quaternion.identity);
                    string name = GameAccess.Localize(boss.GetComponent<Character>().m_name);
                    // The boss stands 60 m from the ward. Within 25 s, the sanctuary must be
                    // broken and the wd_broken_msg line must name the boss by its localized name.
                    Seconds(25f);
                    Assert.False(WardSystem.IsSanctuary(ws));
                    Assert.Contains(Translation.T("wd_broken_msg", name), MessageHud.instance.m_shown);

                    // With the boss destroyed, 25 s later the sanctuary is back and wd_back_msg is
                    // shown.
                    ZNetScene.instance.Destroy(boss);
                    Seconds(25f);
                    Assert.True(WardSystem.IsSanctuary(ws));
                    Assert.Contains(Translation.T("wd_back_msg"), MessageHud.instance.m_shown);
                }
                finally
                {
                    // Cleanup moves the player home and removes the boss, the ward, its prefab,
                    // the bed and the bench.
                    Loaded.MovePlayer(Vector3.zero);
                    if (boss != null) ZNetScene.instance.Destroy(boss);
                    if (ward != null) ZNetScene.instance.Destroy(ward);
                    UnityEngine.Object.Destroy(wardPrefab);
                    UnityEngine.Object.Destroy(bed);
                    UnityEngine.Object.Destroy(bench);
                    HostSession.Frames(1);
                }
            }
        }
    }
}
