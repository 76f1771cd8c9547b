/*
 * Exercises the upkeep features on a running host session: each test changes settings through Set,
 * builds what it needs (character prefabs, spawners, chests, doors, a smelter, loopback players),
 * then advances frames, wall time or the server's net time and checks ZDOs, inventories, files,
 * HUD messages and the drawn panel. Set records each setting's prior value, and Dispose restores
 * those values back to front, removes the objects listed in _made, returns the player to the
 * origin and resets the dedicated flag, auto pickup and frame step. ZDOs that a test creates
 * outside _made, such as the survivors of a cleanup, are destroyed by that test itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace UltimateQOL.Tests
{
    /// <summary>Area "upkeep": cleanup, saving, performance, monitor, sleep, anti-AFK, restarts.</summary>
    public sealed class UpkeepTests : IDisposable
    {
        /// <summary>
        /// Prior values in the order Set saw them; a setting that is Set twice appears twice, the
        /// first time with its original value.
        /// </summary>
        private readonly List<KeyValuePair<Setting, object>> _restore = new List<KeyValuePair<Setting, object>>();
        /// <summary>
        /// Objects that Dispose passes to Loaded.Gone after the settings are restored.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();

        public UpkeepTests()
        {
            // xUnit creates a new instance for each test, so the session is ensured before every
            // test.
            Loaded.Ensure();
        }

        public void Dispose()
        {
            // Back to front, so Set(A, 1) then Set(A, 2) restores 1 and then the original, leaving
            // A as it was before the test.
            for (int i = _restore.Count - 1; i >= 0; i--) _restore[i].Key.Entry.BoxedValue = _restore[i].Value;
            Loaded.Gone(_made.ToArray());
            // Skipped when no local player exists.
            if (Player.m_localPlayer != null) Loaded.MovePlayer(Vector3.zero);
            // Tests change these directly rather than through Set, so they are reset here; 0.02 s
            // is the frame step the tests otherwise run at.
            ZNet.m_isDedicated = false;
            Player.m_enableAutoPickup = true;
            Time.frameStep = 0.02f;
            // Two frames let the restored settings and the removals take effect before the next
            // test.
            HostSession.Frames(2);
        }

        // Sets a setting the way an edit of the .cfg file does; put back after the test.
        private void Set(Setting s, object value)
        {
            // The value is read before the write, so a test may later change the setting through
            // Entry.BoxedValue and still get the original back.
            _restore.Add(new KeyValuePair<Setting, object>(s, s.Entry.BoxedValue));
            s.Entry.BoxedValue = value;
        }

        /// <summary>
        /// Parented under HostSession.Prefabs and registered both in m_prefabs and under the stable
        /// hash of its name, so the scene can create it by name; 'Greyling' gets the display name
        /// '$enemy_greyling'.
        /// </summary>
        private GameObject Prefab(string name, Character.Faction faction, bool tameable)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(HostSession.Prefabs.transform);
            go.AddComponent<ZNetView>();
            Character c = go.AddComponent<Character>();
            c.m_name = "$enemy_" + name.ToLowerInvariant();
            c.m_faction = faction;
            go.AddComponent<MonsterAI>();
            if (tameable) go.AddComponent<Tameable>();
            ZNetScene.instance.m_prefabs.Add(go);
            ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
            return go;
        }

        /// <summary>
        /// A prefix match, because Unity names instances like 'Greyling(Clone)'; null entries are
        /// skipped.
        /// </summary>
        private static List<Character> Spawned(string prefab)
        {
            return Character.GetAllCharacters().Where(c => c != null && c.name.StartsWith(prefab, StringComparison.Ordinal)).ToList();
        }

        // ---------------------------------------------------------------- 21. abandoned monsters

        [Fact]
        public void AbandonedMonsters_SpawnedByTheWorldAndLeftAlone_AreRemoved_RaidsAndOlderOnesStay()
        {
            // A monster left without a player near it for 5 minutes (300 s) is to be removed.
            Set(Cfg.MobDespawn, true);
            Set(Cfg.MobDespawnMinutes, 5);
            GameObject greyling = Prefab("Greyling", Character.Faction.ForestMonsters, false);
            // A creature that was there before, and a raid's creature.
            GameObject old = UnityEngine.Object.Instantiate(greyling, new Vector3(30f, 0f, 0f), Quaternion.identity);
            GameObject spawnerGo = new GameObject("zone spawner");
            _made.Add(spawnerGo);
            SpawnSystem spawner = spawnerGo.AddComponent<SpawnSystem>();
            SpawnSystemList list = spawnerGo.AddComponent<SpawnSystemList>();
            SpawnSystem.SpawnData data = new SpawnSystem.SpawnData { m_name = "greylings", m_prefab = greyling, m_maxSpawned = 3, m_spawnDistance = 20f };
            list.m_spawners.Add(data);
            spawner.m_spawnLists.Add(list);
            // This spawn must stay unmarked: the Single below, which picks the ZDO carrying
            // MonsterDespawn.Key, would throw if this one were marked too.
            spawner.Spawn(data, new Vector3(-30f, 0f, 0f), true);
            // The world's spawning puts one down near the player.
            Time.frameStep = 1f;
            // With one-second frames the spawn system gets six seconds; m_maxSpawned 3 leaves room
            // for exactly one more beside the two already placed.
            HostSession.Frames(6);
            List<Character> all = Spawned("Greyling");
            // Two placed by the test plus the world's one.
            Assert.Equal(3, all.Count);
            ZDO oldZdo = old.GetComponent<ZNetView>().GetZDO();
            List<ZDO> zdos = all.Select(c => c.GetComponent<ZNetView>().GetZDO()).ToList();
            ZDO wild = zdos.Single(z => z.GetBool(MonsterDespawn.Key, false));
            // With the marked one and the pre-existing one excluded, the remaining ZDO is the
            // raid's.
            ZDO raid = zdos.Single(z => z != wild && z != oldZdo);

            // The player walks far away; the server's time passes.
            Loaded.MovePlayer(new Vector3(2000f, 0f, 0f));
            HostSession.Frames(25);
            // 400 s of net time is past the 300 s limit; frames run both before and after the jump
            // so the check can see each side of it.
            ZNet.instance.m_netTime += 400.0;
            // Read just before the last frames, so an increase shows that this removal was
            // counted.
            long removed = MonsterDespawn.Removed;
            HostSession.Frames(25);

            // Only the marked ZDO is gone; the raid's creature and the older one stay.
            Assert.Null(ZDOMan.instance.GetZDO(wild.m_uid));
            Assert.True(MonsterDespawn.Removed > removed);
            Assert.NotNull(ZDOMan.instance.GetZDO(raid.m_uid));
            Assert.NotNull(ZDOMan.instance.GetZDO(oldZdo.m_uid));
            // The survivors are not in _made, so they are destroyed here.
            ZDOMan.instance.DestroyZDO(raid);
            ZDOMan.instance.DestroyZDO(oldZdo);
        }

        // A player's game connecting to this server: what the server answers, and its peer there.
        private static int Join(string name, long uid, out ZNetPeer peer)
        {
            // The server end is handed to ZNet.Connect as an incoming connection, and the client
            // end is driven by the RPC that Loaded.Remote builds.
            ZLoopbackSocket.CreatePair("server", name, out ZLoopbackSocket serverEnd, out ZLoopbackSocket clientEnd);
            peer = ZNet.instance.Connect(serverEnd);
            ZRpc client = Loaded.Remote(clientEnd);
            // Stays -1 unless the server sends an Error RPC, so -1 means the join was not refused.
            int error = -1;
            client.Register<int>("Error", (rpc, e) => error = e);
            ZPackage info = new ZPackage();
            // The version fields come from ZNet's own constants, so only the checks under test can
            // turn the join away; the trailing string is left empty.
            info.Write(uid); info.Write(ZNet.c_version); info.Write(ZNet.c_networkVersion); info.Write(Vector3.zero); info.Write(name); info.Write("");
            client.Invoke("PeerInfo", info);
            // Two frames let the server handle PeerInfo; client.Update then reads any reply, so
            // the Error handler has run before error is returned.
            HostSession.Frames(2);
            client.Update(0.02f);
            return error;
        }

        // ---------------------------------------------------------------- 22. scheduled restart

        // The text a key gives, cut where its argument goes, so it matches whatever the argument is.
        private static string Lead(string key)
        {
            string t = Translation.T(key, "\u0001");
            int i = t.IndexOf('\u0001');
            return i < 0 ? t : t.Substring(0, i);
        }

        // The coming full minute of the wall clock, at least 4 s away and never more than a minute: close to a minute's
        // end, the next one is waited for, so the restart set for it is inside its last minute.
        private static DateTime NextMinuteWithinTheLast()
        {
            DateTime now = DateTime.UtcNow;
            // From second 56 on it sleeps into the next minute: at 12:34:58 it sleeps 3 s to
            // 12:35:01 and returns 12:36:00, while at 12:34:20 it returns 12:35:00, 40 s away.
            if (now.Second >= 56) { System.Threading.Thread.Sleep((61 - now.Second) * 1000); now = DateTime.UtcNow; }
            return now.Date.AddHours(now.Hour).AddMinutes(now.Minute + 1);
        }

        [Fact]
        public void ScheduledRestart_WarnsCountsDownRefusesNewPlayers_ThenSavesAndQuits()
        {
            // Set directly, not through Set, and Dispose clears it; the cancelled-restart test
            // shows that a host which is not dedicated never restarts.
            ZNet.m_isDedicated = true;
            DateTime at = NextMinuteWithinTheLast();
            Set(Cfg.RsWarn1, true);
            Set(Cfg.RsSkip, "");
            // Written as UTC HH:mm with the invariant culture, the form that the restart-times
            // test finds stored in RsTimes.
            Set(Cfg.RsTimes, at.ToString("HH:mm", CultureInfo.InvariantCulture));
            // Switched on last, once the time and the skip are in place.
            Set(Cfg.RsEnabled, true);
            // Emptied so the checks below see only this restart's messages.
            Chat.instance.m_chatBuffer.Clear();
            MessageHud.instance.m_shown.Clear();
            HostSession.Frames(3);

            // Inside the last minute: the chat warning, the message in the middle, the countdown at the bottom.
            Assert.Contains("The server restarts in 1 min.", Chat.instance.m_chatBuffer);
            Assert.Contains("The server restarts within a minute. Save your work!", MessageHud.instance.m_shown);
            // Lead ignores the countdown's changing number and matches any control text that
            // begins with the fixed part.
            Assert.Contains(GuiLog.Controls, c => c.Text != null && c.Text.StartsWith(Lead("rs_countdown"), StringComparison.Ordinal));

            // A player who tries to join now is turned away.
            Assert.Equal((int)ZNet.ConnectionStatus.ErrorFull, Join("late", 777L, out ZNetPeer peer));
            // The peer was connected but refused, so it never became ready.
            Assert.False(peer.IsReady());

            // At the time: the world is saved, everyone is disconnected and the server quits.
            string world = Path.Combine(Application.persistentDataPath, "worlds", ZNet.instance.GetWorldName() + ".db");
            // Any running save is awaited before the file is deleted, so only the restart's save
            // can make the file exist again.
            if (ZNet.instance.m_saveThread != null) ZNet.instance.m_saveThread.Join();
            if (File.Exists(world)) File.Delete(world);
            // Waits until the restart minute plus 300 ms; Math.Max keeps a negative wait at zero
            // when the minute has already come.
            System.Threading.Thread.Sleep(Math.Max(0, (int)(at - DateTime.UtcNow).TotalMilliseconds) + 300);
            // Sixty frames for the save, the final message, the disconnects and the quit.
            HostSession.Frames(60);
            try
            {
                Assert.True(File.Exists(world));
                Assert.Contains(Translation.T("rs_msg_now"), MessageHud.instance.m_shown);
                // The quit is seen in Application.isQuitting, which finally clears so later tests
                // keep running.
                Assert.True(Application.isQuitting);
                Assert.DoesNotContain(peer, ZNet.instance.GetPeers());
            }
            finally { Application.isQuitting = false; }
        }

        [Fact]
        public void RestartTimes_PanelShowsLocalStoresUtc_DropsWhatIsNoTime_CancelSkipsTheNextOne()
        {
            // The local offset in minutes at this moment; Local maps a UTC minute of the day to
            // the HH:mm the panel shows.
            int offset = (int)Math.Round(TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMinutes);
            string Local(int utcMinute)
            {
                // The double modulo keeps the result in 0..1439: with an offset of +120, 300 gives
                // 420, or 07:00; with -360, 300 gives -60, then 1380, or 23:00.
                int m = ((utcMinute + offset) % 1440 + 1440) % 1440;
                return (m / 60).ToString("00") + ":" + (m % 60).ToString("00");
            }
            Set(Cfg.RsEnabled, true);
            Set(Cfg.RsSkip, "");
            // An empty list and an empty skip, so the panel starts with no restart.
            Set(Cfg.RsTimes, "");
            Panel(Translation.T("page_restart"));
            // Looked up by setting, since the panel names its fields itself.
            string field = PanelField(Cfg.RsTimes);
            try
            {
                // Typed in local time and Enter: stored in UTC and shown back the same; what is not a time is dropped.
                TypeAndEnter(field, Local(5 * 60) + ", 25:00, soon, " + Local(17 * 60 + 30));
                // '25:00' and 'soon' are dropped, and the two local entries are stored as UTC
                // 05:00 and 17:30.
                Assert.Equal("05:00, 17:30", Cfg.RsTimes.Value);
                // The field shows local times sorted, because the offset can swap their order: at
                // +480, 05:00 UTC is 13:00 and 17:30 UTC is 01:30, so 01:30 comes first.
                Assert.Contains(("TextField", string.Join(", ", new[] { Local(300), Local(1050) }.OrderBy(x => x))), GuiLog.Controls);
                // Nothing in this text is a time, so the list empties and the page reports no next
                // restart.
                TypeAndEnter(field, "tomorrow");
                Assert.Equal("", Cfg.RsTimes.Value);
                AssertPanelShows(Translation.T("rs_next_none"));

                // The page's button cancels the next restart only, after a second click; a third brings it back.
                DateTime now = DateTime.UtcNow;
                // Whole hours two and three ahead, with minutes dropped, so a is the next restart
                // and b the one after; AddHours carries past midnight.
                DateTime a = now.Date.AddHours(now.Hour + 2);
                DateTime b = a.AddHours(1);
                // Written straight to the entry, because Set has already recorded RsTimes.
                Cfg.RsTimes.Entry.BoxedValue = a.ToString("HH:mm") + ", " + b.ToString("HH:mm");
                HostSession.Frames(2);
                // The text for a, kept to check that cancelling hides it and undoing brings it
                // back.
                string before = ServerRestart.NextText();
                AssertPanelShows(before);
                PanelPress(Translation.T("rs_cancel_btn"));
                // The first click only asks for confirmation.
                Assert.Equal("", Cfg.RsSkip.Value);
                PanelPress(Translation.T("rs_cancel_sure"));
                // The skip names only a, down to the minute, as yyyyMMddHHmm.
                Assert.Equal(a.ToString("yyyyMMddHHmm"), Cfg.RsSkip.Value);
                Assert.False(GuiLog.Controls.Exists(c => c.Text == before));
                // The button now reads as cancelled; pressing it empties the skip and a is the
                // next restart again.
                PanelPress(Translation.T("rs_cancelled"));
                Assert.Equal("", Cfg.RsSkip.Value);
                AssertPanelShows(before);
            }
            finally { ConfigPanel.Close(); }
        }

        // The settings panel opened with its command, on the page with this title.
        private static void Panel(string page)
        {
            // Each step gets two frames, so the panel is redrawn and GuiLog lists its new
            // controls.
            HostSession.Command(Plugin.PanelCommand);
            HostSession.Frames(2);
            Assert.True(ConfigPanel.IsOpen);
            PanelPress(page);
        }

        private static void PanelPress(string text)
        {
            GuiLog.Press(text);
            HostSession.Frames(2);
        }

        private static void AssertPanelShows(string text)
        {
            Assert.True(GuiLog.Controls.Exists(c => c.Text == text), "'" + text + "' is not drawn");
        }

        // The name of the panel's text field of this setting (the panel names each card's field).
        private static string PanelField(Setting s)
        {
            // ByFieldName is a private static map from field name to PanelCard, read through
            // HarmonyLib's AccessTools; the first card holding s gives its key, and if no card
            // holds s the method throws.
            var cards = (System.Collections.IDictionary)HarmonyLib.AccessTools.Field(typeof(ConfigPanel), "ByFieldName").GetValue(null);
            foreach (System.Collections.DictionaryEntry e in cards)
                if (((PanelCard)e.Value).Setting == s) return (string)e.Key;
            throw new InvalidOperationException("no field for " + s.Entry.Definition.Key);
        }

        /// <summary>
        /// The typed text gets a frame before Return is queued, and the checks come two frames
        /// after Return.
        /// </summary>
        private static void TypeAndEnter(string field, string text)
        {
            GuiLog.Type(field, text);
            HostSession.Frames(1);
            GuiLog.Queue(new Event { type = EventType.KeyDown, keyCode = KeyCode.Return });
            HostSession.Frames(2);
        }

        [Fact]
        public void RestartCancelledInTheLastMinute_StopsTheCountdown_AndNothingHappensOnADedicatedlessHost()
        {
            DateTime at = NextMinuteWithinTheLast();
            Set(Cfg.RsSkip, "");
            // Due at the next full minute, so the last-minute phase applies at once.
            Set(Cfg.RsTimes, at.ToString("HH:mm", CultureInfo.InvariantCulture));
            Set(Cfg.RsEnabled, true);
            Chat.instance.m_chatBuffer.Clear();
            MessageHud.instance.m_shown.Clear();
            // A server with its own player (not dedicated) never restarts.
            HostSession.Frames(60);
            // Sixty frames pass with m_isDedicated still false, and neither the phase nor its
            // last-minute message appears.
            Assert.False(ServerRestart.Busy);
            Assert.DoesNotContain(Translation.T("rs_msg_last"), MessageHud.instance.m_shown);

            ZNet.m_isDedicated = true;
            // With the flag set, the same settings start the phase.
            HostSession.Frames(60);
            Assert.True(ServerRestart.Busy);
            // Written to the entry directly, without the panel's two clicks.
            Cfg.RsSkip.Entry.BoxedValue = ServerRestart.CancelValue();
            HostSession.Frames(60);
            Assert.False(ServerRestart.Busy);
            // The cancellation is announced in chat, and the countdown is no longer drawn.
            Assert.Contains(Translation.T("rs_msg_cancelled"), Chat.instance.m_chatBuffer);
            Assert.DoesNotContain(GuiLog.Controls, c => c.Text != null && c.Text.StartsWith(Lead("rs_countdown"), StringComparison.Ordinal));
        }

        [Fact]
        public void AbandonedMonsters_APlayerComingCloseStartsTheTimeAgain_TamedAndAnimalsStay()
        {
            Set(Cfg.MobDespawn, true);
            Set(Cfg.MobDespawnMinutes, 5);
            // Animals are left out at first.
            Set(Cfg.MobDespawnAnimals, false);
            GameObject troll = Prefab("Troll2", Character.Faction.ForestMonsters, false);
            // Wolf2 is tameable and belongs to another faction; what happens to it follows the
            // animals option below.
            GameObject wolf = Prefab("Wolf2", Character.Faction.MountainMonsters, true);
            GameObject spawnerGo = new GameObject("zone spawner 2");
            _made.Add(spawnerGo);
            SpawnSystem spawner = spawnerGo.AddComponent<SpawnSystem>();
            Vector3 far = new Vector3(3000f, 0f, 0f);
            // The player stands 10 to 30 m from where the three are put.
            Loaded.MovePlayer(new Vector3(0f, 0f, 3000f));
            HostSession.Frames(2);
            // Spawns with the last argument false and returns the ZDO of the newest character of
            // that prefab, taken as the last one GetAllCharacters lists.
            ZDO Put(GameObject prefab, Vector3 pos)
            {
                spawner.Spawn(new SpawnSystem.SpawnData { m_prefab = prefab }, pos, false);
                HostSession.Frames(1);
                return Spawned(prefab.name).Last().GetComponent<ZNetView>().GetZDO();
            }
            ZDO visited = Put(troll, new Vector3(0f, 0f, 3010f));
            ZDO tamed = Put(troll, new Vector3(0f, 0f, 3020f));
            ZDO animal = Put(wolf, new Vector3(0f, 0f, 3030f));
            // Tamed through the ZDO value the game reads.
            tamed.Set(ZDOVars.s_tamed, true);
            // The wolf carries the mark even though the animals option is off.
            Assert.True(animal.GetBool(MonsterDespawn.Key, false));

            // Far from all of them for four minutes, then a visit to the first one, then four minutes more.
            Time.frameStep = 1f;
            // Timeline: 240 s away, a visit, then 240 s more. That is 480 s in total, past the 300
            // s limit, but only 240 s have passed since the visit, so the troll stays.
            Loaded.MovePlayer(far);
            HostSession.Frames(25);
            ZNet.instance.m_netTime += 240.0;
            HostSession.Frames(12);
            Loaded.MovePlayer(new Vector3(0f, 0f, 3000f));
            HostSession.Frames(12);
            Loaded.MovePlayer(far);
            HostSession.Frames(2);
            ZNet.instance.m_netTime += 240.0;
            HostSession.Frames(12);
            Assert.NotNull(ZDOMan.instance.GetZDO(visited.m_uid));
            Assert.NotNull(ZDOMan.instance.GetZDO(tamed.m_uid));
            Assert.NotNull(ZDOMan.instance.GetZDO(animal.m_uid));
            // At least one creature is being timed.
            Assert.True(MonsterDespawn.Watched >= 1);

            // With the animals' option the wolf is timed too, and goes with the rest; the tamed one never does.
            Cfg.MobDespawnAnimals.Entry.BoxedValue = true;
            // With the animals option on, 400 s more pass: the troll is 640 s past its visit and
            // the wolf 400 s into its time, both past 300 s, while the tamed one stays.
            HostSession.Frames(12);
            ZNet.instance.m_netTime += 400.0;
            HostSession.Frames(12);
            Assert.Null(ZDOMan.instance.GetZDO(visited.m_uid));
            Assert.Null(ZDOMan.instance.GetZDO(animal.m_uid));
            Assert.NotNull(ZDOMan.instance.GetZDO(tamed.m_uid));
            // The tamed survivor is not in _made, so it is destroyed here.
            ZDOMan.instance.DestroyZDO(tamed);
        }

        // ---------------------------------------------------------------- 1-3. ground items

        // The world has run a few days, so the spawn stamps of old things fit in the server's time.
        private static void WorldIsDaysOld()
        {
            // 100000 s is about 27.8 hours. It is added only while the clock is below that, so 500
            // becomes 100500 and 150000 is left alone, and repeated calls do not keep pushing the
            // clock.
            if (ZNet.instance.m_netTime < 100000.0) ZNet.instance.m_netTime += 100000.0;
        }

        // A drop of a registered item; the game stamps its spawn time on its ZDO.
        private GameObject Drop(string prefab, Vector3 pos)
        {
            WorldIsDaysOld();
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), pos, Quaternion.identity);
            // Listed so that Dispose removes it if a cleanup has not.
            _made.Add(go);
            return go;
        }

        [Fact]
        public void GroundCleanup_RemovesDropsOlderThanTheLimit_KeepsNewerOnes()
        {
            // A one-hour limit.
            Set(Cfg.CleanupHours, 1f);
            Set(Cfg.CleanupEnabled, true);
            GameObject old = Drop("Wood", new Vector3(40f, 0f, -40f));
            // Two hours of world time pass before the next drop falls.
            ZNet.instance.m_netTime += 2 * 3600;
            // The wood is 7200 s old when the stone appears, twice the 3600 s limit, while the
            // stone is new.
            GameObject fresh = Drop("Stone", new Vector3(50f, 0f, -40f));
            Time.frameStep = 0.1f;
            // 80 frames of 0.1 s give 8 s of game time for the cleanup to run.
            HostSession.Frames(80);
            // Unity's == null is true for a destroyed object.
            Assert.True(old == null);
            Assert.False(fresh == null);
        }

        [Fact]
        public void WorldCleanNow_RemovesOldSavedDrops_NotPiecesOrNewOnes()
        {
            Set(Cfg.CleanupHours, 1f);
            Set(Cfg.CleanupEnabled, true);
            // Drops that fell far away: the scene unloads them, their saved ZDOs stay.
            ZDO Saved(string prefab, Vector3 pos, bool piece)
            {
                ItemDrop drop = Drop(prefab, pos).GetComponent<ItemDrop>();
                // A drop turned into a piece must survive the clean.
                if (piece) drop.MakePiece();
                return drop.GetComponent<ZNetView>().GetZDO();
            }
            ZDO old = Saved("Wood", new Vector3(-3000f, 0f, 3000f), false);
            ZDO placed = Saved("Wood", new Vector3(-3000f, 0f, 3010f), true);
            // The first two are three hours old when the Resin falls, past the one-hour limit.
            ZNet.instance.m_netTime += 3 * 3600;
            ZDO recent = Saved("Resin", new Vector3(-3000f, 0f, 3020f), false);
            HostSession.Frames(1);
            // The cleanup page's "clean now" of the master (here the host), clicked twice.
            Panel(Translation.T("page_opt"));
            // The first press only asks to confirm, so nothing is removed yet.
            PanelPress(Translation.T("cl_now_button"));
            Assert.NotNull(ZDOMan.instance.GetZDO(old.m_uid));
            PanelPress(Translation.T("cl_now_confirm"));
            AssertPanelShows(Translation.T("cl_now_sent"));
            ConfigPanel.Close();
            // Forty frames after closing, for the cleaner to go through the saved ZDOs and stop.
            HostSession.Frames(40);
            Assert.False(WorldCleaner.Running);
            Assert.Null(ZDOMan.instance.GetZDO(old.m_uid));
            Assert.NotNull(ZDOMan.instance.GetZDO(placed.m_uid));
            Assert.NotNull(ZDOMan.instance.GetZDO(recent.m_uid));
            // Survivors outside _made are destroyed here.
            ZDOMan.instance.DestroyZDO(placed);
            ZDOMan.instance.DestroyZDO(recent);
        }

        [Fact]
        public void GroundSweep_MovesALyingItemIntoAChestThatHoldsIt_NotIntoOneThatDoesNot()
        {
            // Items that lie within 10 m for a minute are swept.
            Set(Cfg.SweepRange, 10f);
            Set(Cfg.SweepMinutes, 1f);
            Set(Cfg.SweepEnabled, true);
            GameObject chestGo = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), new Vector3(70f, 0f, 70f), Quaternion.identity);
            // A second chest about 5.7 m from the first; it is empty, so it holds no resin.
            GameObject emptyGo = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), new Vector3(66f, 0f, 74f), Quaternion.identity);
            _made.Add(chestGo);
            _made.Add(emptyGo);
            HostSession.Frames(2);
            Inventory inv = chestGo.GetComponent<Container>().GetInventory();
            // Five resin make this the chest that already holds the item.
            inv.AddItem(ZNetScene.instance.GetPrefab("Resin"), 5);
            GameObject drop = Drop("Resin", new Vector3(72f, 0f, 70f));
            // A stack of 7, so the chest ends with 5 + 7 = 12.
            drop.GetComponent<ItemDrop>().m_itemData.m_stack = 7;
            // No chest holds stone, so it stays on the ground.
            GameObject other = Drop("Stone", new Vector3(68f, 0f, 72f));
            // One lies a metre from the player (auto pickup off), who may be about to pick it up.
            Player.m_enableAutoPickup = false;
            // Auto pickup is off and the player stands 1 m from the next drop, which must be left
            // where it is.
            Loaded.MovePlayer(new Vector3(70f, 0f, 66f));
            GameObject near = Drop("Resin", new Vector3(70f, 0f, 67f));
            // Ten minutes of world time pass.
            ZNet.instance.m_netTime += 600.0;
            // After a 600 s jump past the one-minute wait, 400 frames of 0.05 s give 20 s of game
            // time.
            Time.frameStep = 0.05f;
            HostSession.Frames(400);
            Assert.True(drop == null);
            // The near drop's resin was not added, only 5 + 7.
            Assert.Equal(12, inv.CountItems("$item_resin"));
            Assert.False(other == null);
            Assert.False(near == null);
            // This chest is also in range, but it holds no resin, so it receives nothing.
            Assert.Equal(0, emptyGo.GetComponent<Container>().GetInventory().NrOfItems());
        }

        // ---------------------------------------------------------------- 10-11. saving and the monitor

        [Fact]
        public void WorldSaveButton_SavesTheWorld_ThenTheCooldownRefusesTheNextClick()
        {
            // A 15-minute cooldown, or 900 s.
            Set(Cfg.SaveCooldownMinutes, 15);
            Set(Cfg.ManualWorldSave, true);
            string world = Path.Combine(Application.persistentDataPath, "worlds", ZNet.instance.GetWorldName() + ".db");
            // The file is deleted after any running save ends, so only the button's save can
            // recreate it.
            if (ZNet.instance.m_saveThread != null) ZNet.instance.m_saveThread.Join();
            if (File.Exists(world)) File.Delete(world);
            MessageHud.instance.m_shown.Clear();
            // 100 frames pass before the menu opens.
            HostSession.Frames(100);
            // The pause menu gets the button beside its own save button.
            Input.PressKey(KeyCode.Escape);
            HostSession.Frames(1);
            Transform entries = Menu.instance.m_saveButton.transform.parent;
            // The button is found by name among the menu entries that hold the game's save button.
            UnityEngine.UI.Button button = entries.Find("UltimateQOL_SaveServer").GetComponent<UnityEngine.UI.Button>();
            try
            {
                // It sits directly after the game's save button.
                Assert.Equal(Menu.instance.m_saveButton.transform.GetSiblingIndex() + 1, button.transform.GetSiblingIndex());
                button.onClick.Invoke();
                // The world is written on the save thread, as the game does.
                if (ZNet.instance.m_saveThread != null) ZNet.instance.m_saveThread.Join();
                // Checked after joining the save thread, where the world is written.
                Assert.True(File.Exists(world));
                Assert.Contains(Translation.T("world_save_accepted"), MessageHud.instance.m_shown);
                // A click within 1.5 s is not even a request; a later one meets the cooldown.
                button.onClick.Invoke();
                // The click inside 1.5 s adds no message, so only the accepted one is shown.
                Assert.Single(MessageHud.instance.m_shown);
                // Two and a half seconds, in steps the clock adds exactly however long the shared world has run.
                Time.frameStep = 0.5f;
                // Five frames of 0.5 s make 2.5 s, and the step is then put back to 0.02.
                HostSession.Frames(5);
                Time.frameStep = 0.02f;
                button.onClick.Invoke();
                // 900 s less 2.5 s is shown as Clock(898), so the half second is not counted.
                Assert.Equal(Translation.T("world_save_cooldown", WorldSaveAction.Clock(900 - 2)), MessageHud.instance.m_shown.Last());
            }
            finally { Menu.instance.Hide(); }
        }

        [Fact]
        public void SaveWithoutFreezing_TheAutosaveWritesTheWorldOverFrames_ItLoadsBack_TheMapIsInTheCharacter()
        {
            Set(Cfg.SmoothSave, true);
            // Two objects far out, with a note and a portal link between them, to be read back
            // from the saved file.
            ZDO portal = ZDOMan.instance.CreateNewZDO(new Vector3(7300f, 0f, 7300f), "Stone".GetStableHashCode());
            ZDO target = ZDOMan.instance.CreateNewZDO(new Vector3(7400f, 0f, 7300f), "Stone".GetStableHashCode());
            portal.Set("note", "kept in the world");
            portal.SetConnection(ZDOExtraData.ConnectionType.Portal, target.m_uid);
            // A pin changes the map data, which must reach the character file.
            Minimap.PinData pin = Minimap.instance.AddPin(new Vector3(30f, 0f, 40f), Minimap.PinType.Icon0, "smooth", true, false);
            // The world and character files are deleted after any running save, so if they exist
            // later they come from this save.
            string world = ZNet.m_world.GetDBPath();
            string character = Game.instance.GetPlayerProfile().GetPath();
            if (ZNet.instance.m_saveThread != null) ZNet.instance.m_saveThread.Join();
            if (File.Exists(world)) File.Delete(world);
            if (File.Exists(character)) File.Delete(character);
            try
            {
                // The game's autosave comes due: the world is not written in that frame.
                Game.instance.m_saveTimer = Game.instance.m_saveInterval;
                // The autosave timer was set to its interval, so this frame makes the save due;
                // the world file must still be absent after it.
                HostSession.Frames(1);
                if (ZNet.instance.m_saveThread != null) ZNet.instance.m_saveThread.Join();
                Assert.False(File.Exists(world));
                // Up to 200 rounds of a 5 ms sleep, a frame and a save-thread join, until both
                // files exist.
                for (int i = 0; i < 200 && !(File.Exists(world) && File.Exists(character)); i++)
                {
                    System.Threading.Thread.Sleep(5);
                    HostSession.Frames(1);
                    if (ZNet.instance.m_saveThread != null) ZNet.instance.m_saveThread.Join();
                }
                // A fresh profile read from the same file, whose map data must equal the live
                // map's.
                PlayerProfile saved = new PlayerProfile(Game.instance.GetPlayerProfile().m_filename, FileHelpers.FileSource.Local);
                Assert.True(saved.Load());
                Assert.Equal(Minimap.instance.GetMapData(), saved.GetMapData());

                // The objects are gone from the world, then read back from the file into a world of its own.
                ZDOID portalId = portal.m_uid, targetId = target.m_uid;
                // Destroyed in the live world, so whatever is checked below comes only from the
                // file.
                ZDOMan.instance.DestroyZDO(portal);
                ZDOMan.instance.DestroyZDO(target);
                // Constructing a ZDOMan changes the static instance and session ID, and finally
                // puts them back from these copies.
                ZDOMan live = ZDOMan.instance;
                long session = ZDOMan.GetSessionID();
                ZDOMan back = new ZDOMan(1L);
                ZPackage file = new ZPackage(File.ReadAllBytes(world));
                try
                {
                    file.ReadDouble();             // the world's clock, then its objects
                    back.Load(file);
                }
                finally { ZDOMan.s_instance = live; ZDOMan.s_sessionID = session; }
                ZDO loaded = back.GetZDO(portalId);
                Assert.Equal("kept in the world", loaded.GetString("note"));
                Assert.Equal(targetId, loaded.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
                Assert.NotNull(back.GetZDO(targetId));
                // Destroyed in the loaded copy as well.
                back.DestroyZDO(loaded);
                back.DestroyZDO(back.GetZDO(targetId));
            }
            finally
            {
                // This also runs if a check fails; destroying the portal and target again covers a
                // failure before their first destruction.
                Minimap.instance.RemovePin(pin);
                ZDOMan.instance.DestroyZDO(portal);
                ZDOMan.instance.DestroyZDO(target);
            }
        }

        // ---------------------------------------------------------------- 20. player limit

        [Fact]
        public void PlayerLimit_ReplacesTheGamesTenInTheJoinCheck()
        {
            // A limit of one, with the host's own player counted.
            Set(Cfg.PlayerLimit, 1);
            Set(Cfg.PlayerLimitEnabled, true);
            // The host's own player fills a limit of one.
            Assert.Equal((int)ZNet.ConnectionStatus.ErrorFull, Join("second", 801L, out ZNetPeer refused));
            Assert.False(refused.IsReady());
            // With the limit raised to two, the same kind of join is admitted.
            Cfg.PlayerLimit.Entry.BoxedValue = 2;
            Join("second", 802L, out ZNetPeer admitted);
            // Both peers are disconnected even if the check fails.
            try { Assert.True(admitted.IsReady()); }
            finally { ZNet.instance.Disconnect(admitted); ZNet.instance.Disconnect(refused); }
        }

        [Fact]
        public void PlayerLimit_ReachesTheCrossplayLobby()
        {
            Set(Cfg.PlayerLimit, 24);
            Set(Cfg.PlayerLimitEnabled, true);
            // A server on the cross-play backend opens its lobby.
            ZPlayFabMatchmaking.CreateLobby();
            // The lobby's maximum equals PlayerLimit.
            Assert.Equal(24, ZPlayFabMatchmaking.s_lobby.MaxPlayers);
        }

        // ---------------------------------------------------------------- 16. obliterator

        private static GameObject Registered(string name, string token, ItemDrop.ItemData.ItemType type)
        {
            // Creates an item through HostSession.Item, sets its type, and registers it in
            // ObjectDB and in ZNetScene under its name's stable hash, so it can be counted and
            // looked up by name.
            GameObject go = HostSession.Item(name, token, 1, 1f);
            go.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = type;
            ObjectDB.instance.m_items.Add(go);
            ZNetScene.instance.m_prefabs.Add(go);
            ZNetScene.instance.m_namedPrefabs[name.GetStableHashCode()] = go;
            return go;
        }

        [Fact]
        public void Obliterator_GivesBackProtectedItems_AndAShareOfTheMaterials()
        {
            // Half of a recipe's materials come back.
            Set(Cfg.ObliteratorPercent, 50);
            Set(Cfg.RecycleWeapons, true);
            Set(Cfg.ObliteratorRecycle, true);
            GameObject club = Registered("ClubU", "$item_clubu", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            // A quest item, the protected kind that must come back whole.
            GameObject key = Registered("KeyU", "$item_keyu", ItemDrop.ItemData.ItemType.Material);
            key.GetComponent<ItemDrop>().m_itemData.m_shared.m_questItem = true;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = club.GetComponent<ItemDrop>();
            // One club costs 4 wood, so 50% returns 2.
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = ZNetScene.instance.GetPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 4 } };
            ObjectDB.instance.m_recipes.Add(recipe);

            GameObject machine = new GameObject("incinerator");
            machine.transform.SetParent(HostSession.Prefabs.transform);
            machine.AddComponent<ZNetView>();
            Container box = machine.AddComponent<Container>();
            // A 4 by 2 container for the incinerator to work on.
            box.m_width = 4; box.m_height = 2;
            machine.AddComponent<Incinerator>();
            GameObject lever = new GameObject("lever");
            lever.transform.SetParent(machine.transform, false);
            // The lever sits one unit behind the machine as its switch.
            lever.transform.localPosition = Vector3.back;
            lever.AddComponent<Switch>();
            // The prototype is instantiated at the site, and only the copy is in _made.
            GameObject placed = UnityEngine.Object.Instantiate(machine, new Vector3(90f, 0f, -90f), Quaternion.identity);
            _made.Add(placed);
            HostSession.Frames(1);
            Inventory inv = placed.GetComponent<Container>().GetInventory();
            inv.AddItem(club, 1);
            inv.AddItem(key, 1);
            try
            {
                // The player pulls the lever.
                Loaded.MovePlayer(new Vector3(90f, 0f, -92f));
                Loaded.Use(placed.GetComponent<Incinerator>().m_incinerateSwitch);
                // Seventy frames after the lever is pulled, with the player standing 2 m away.
                HostSession.Frames(70);
                Assert.Equal(0, inv.CountItems("$item_clubu"));
                Assert.Equal(1, inv.CountItems("$item_keyu"));
                // The club is gone and the key kept, and 4 × 50% = 2 wood came back.
                Assert.Equal(2, inv.CountItems("$item_wood"));
            }
            finally { ObjectDB.instance.m_recipes.Remove(recipe); }
        }

        // ---------------------------------------------------------------- 14. sleep pause

        [Fact]
        public void SleepPause_ASmelterDoesNotCountTheNightSkippedBySleeping_ButDoesCountAwakeTime()
        {
            Set(Cfg.SleepPause, true);
            // Late evening of the next day, before the smelter is built.
            double day = EnvMan.instance.m_dayLengthSec;
            // Sets the clock to 0.8 of the way through the next day: with an 1800 s day and a
            // netTime of 4000, floor(2.22) = 2, so the clock becomes (2 + 1.8) × 1800 = 6840.
            ZNet.instance.m_netTime = (Math.Floor(ZNet.instance.m_netTime / day) + 1.8) * day;
            GameObject proto = new GameObject("smelter_u");
            proto.transform.SetParent(HostSession.Prefabs.transform);
            proto.AddComponent<ZNetView>();
            Smelter sm = proto.AddComponent<Smelter>();
            sm.m_maxFuel = 0;
            // One product every 60 s, turning resin into stone.
            sm.m_secPerProduct = 60f;
            sm.m_conversion.Add(new Smelter.ItemConversion { m_from = ZNetScene.instance.GetPrefab("Resin").GetComponent<ItemDrop>(), m_to = ZNetScene.instance.GetPrefab("Stone").GetComponent<ItemDrop>() });
            GameObject placed = UnityEngine.Object.Instantiate(proto, new Vector3(-90f, 0f, -90f), Quaternion.identity);
            _made.Add(placed);
            Smelter smelter = placed.GetComponent<Smelter>();
            // Sixty frames pass before the resin is queued.
            HostSession.Frames(60);
            for (int i = 0; i < 5; i++) smelter.QueueOre("Resin", false);
            Player p = Player.m_localPlayer;
            try
            {
                // The player claims a bed by a fire (a heat area) and lies down: the game skips the night and wakes the player
                // in the morning.
                GameObject bed = new GameObject("bed_u");
                // The bed is 2 m from the player, with a heat area on the same object.
                bed.transform.position = p.transform.position + new Vector3(0f, 0f, 2f);
                bed.AddComponent<ZNetView>();
                bed.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
                _made.Add(bed);
                Loaded.Use(bed.AddComponent<Bed>());
                // Used twice: the first use claims the bed and the second lies down.
                Loaded.Use(bed.GetComponent<Bed>());
                Assert.True(p.InBed());
                // Up to 2000 frames, until the game wakes the player.
                for (int i = 0; i < 2000 && p.InBed(); i++) HostSession.Frames(1);
                Assert.False(p.InBed());
                Assert.True(EnvMan.IsDay());
                // All five remain, so the skipped night produced nothing.
                Assert.Equal(5, smelter.GetQueueSize());
            }
            finally { p.AttachStop(); }
            // Awake, time passing at its pace is counted: 61 s make one product.
            HostSession.Frames(60 * 50 + 60);
            // 3060 frames of 0.02 s make 61.2 s awake, enough for one 60 s product, so 5 becomes
            // 4.
            Assert.Equal(4, smelter.GetQueueSize());
        }

        // ---------------------------------------------------------------- 19-20. world QoL, crossbow

        [Fact]
        public void Doors_APlayersOpenDoorClosesByItself_OneInTheDoorwayStaysOpen()
        {
            // Player-built doors close by themselves after 5 s.
            Set(Cfg.DoorSeconds, 5);
            Set(Cfg.DoorAuto, true);
            GameObject proto = new GameObject("wood_door_u");
            proto.transform.SetParent(HostSession.Prefabs.transform);
            proto.AddComponent<ZNetView>();
            proto.AddComponent<Piece>();
            proto.AddComponent<Door>();
            Door Place(Vector3 at)
            {
                GameObject go = UnityEngine.Object.Instantiate(proto, at, Quaternion.identity);
                _made.Add(go);
                // The local player is set as the creator, which makes it a player's door.
                go.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
                return go.GetComponent<Door>();
            }
            Door door = Place(new Vector3(-60f, 0f, 60f));
            // Placed near the origin, where the player then stands in its doorway.
            Door blocked = Place(new Vector3(0.5f, 0f, 0.5f));
            HostSession.Frames(2);
            // The player opens both, then stays in the second doorway.
            Loaded.MovePlayer(new Vector3(-60f, 0f, 58f));
            Loaded.Use(door);
            Loaded.MovePlayer(Vector3.zero);
            Loaded.Use(blocked);
            Assert.NotEqual(0, door.GetState());
            // 300 frames of 0.02 s make 6 s, past the 5 s limit.
            HostSession.Frames(6 * 50);
            Assert.Equal(0, door.GetState());
            // The door the player stands in stays open.
            Assert.NotEqual(0, blocked.GetState());
        }

        [Fact]
        public void Crossbow_StaysLoadedWhenPutAwayAndTakenOutAgain()
        {
            Set(Cfg.KeepCrossbowLoaded, true);
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData bow = new ItemDrop.ItemData();
            bow.m_shared.m_name = "$item_crossbow_u";
            bow.m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            bow.m_shared.m_skillType = Skills.SkillType.Crossbows;
            // It needs a reload, so it has a loaded state.
            bow.m_shared.m_attack.m_requiresReload = true;
            p.GetInventory().AddItem(bow);
            try
            {
                p.EquipItem(bow);
                // The attack button loads it over its load time (two seconds).
                Input.PressKey(KeyCode.Mouse0);
                // Frames for 2.5 s at the current step, for example 125 at 0.02 s, which is past
                // the two-second load.
                HostSession.Frames(Mathf.CeilToInt(2.5f / Time.deltaTime));
                p.UnequipItem(bow);
                // Put away and taken out again, and the loaded state must survive this.
                p.EquipItem(bow);
                Assert.True(p.IsWeaponLoaded());
            }
            finally
            {
                // Unequipped and removed even if the check fails.
                p.UnequipItem(bow);
                p.GetInventory().RemoveItem(bow);
            }
        }

        // ---------------------------------------------------------------- 15. anti-AFK

        [Fact]
        public void AntiAfk_AfterTheAwayTimeOnline_ACodeWindowOpens_AndInputIsBlocked_OffClosesIt()
        {
            // Five minutes away, with no pattern checks and no kick, so only the code window is
            // under test.
            Set(Cfg.AfkMinutes, 5);
            Set(Cfg.AfkPatterns, false);
            Set(Cfg.AfkKick, false);
            Set(Cfg.AfkEnabled, true);
            // Alone on a host nobody is challenged; with a friend online the clock runs.
            Assert.Equal(-1, Join("friend", 901L, out ZNetPeer friend));
            try
            {
                // With one-second frames, 200 s is under the 300 s limit, and the 320 s reached
                // after the next 120 frames is past it.
                Time.frameStep = 1f;
                HostSession.Frames(200);
                Assert.False(AntiAfk.Challenge);
                HostSession.Frames(120);
                Assert.True(AntiAfk.Challenge);
                // The window is modal and blocks input.
                Assert.True(QolUi.Modal);
            }
            finally
            {
                // Turning the feature off closes the window and releases input.
                Cfg.AfkEnabled.Entry.BoxedValue = false;
                HostSession.Frames(2);
                ZNet.instance.Disconnect(friend);
            }
            Assert.False(AntiAfk.Challenge);
            Assert.False(QolUi.Modal);
        }

        // ---------------------------------------------------------------- 18. health bars

        [Fact]
        public void HealthBars_OfCreaturesAreHidden_AndComeBackWhenTheOptionIsOff()
        {
            Set(Cfg.HudHideEnemyBars, true);
            EnemyHud hud = EnemyHud.instance;
            GameObject boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(2f, 0f, -2f), Quaternion.identity);
            _made.Add(boar);
            HostSession.Frames(3);
            // The creature's plate after three frames.
            EnemyHud.HudData plate = hud.m_huds[boar.GetComponent<Character>()];
            Component[] parts = { plate.m_healthFast, plate.m_healthFastFriendly, plate.m_healthSlow, plate.m_healthText };
            // Hidden parts are scaled to zero.
            foreach (Component part in parts) Assert.Equal(Vector3.zero, part.transform.localScale);
            Cfg.HudHideEnemyBars.Entry.BoxedValue = false;
            HostSession.Frames(2);
            // With the option off they are back at full scale.
            foreach (Component part in parts) Assert.Equal(Vector3.one, part.transform.localScale);
        }

        [Fact]
        public void StarRow_ACreatureAboveThreeStarsGetsARowOfItsLevel_TheGameRowsServeTwoAndThree()
        {
            EnemyHud hud = EnemyHud.instance;
            GameObject high = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(2f, 0f, -2f), Quaternion.identity);
            GameObject low = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Boar"), new Vector3(-2f, 0f, -2f), Quaternion.identity);
            _made.Add(high);
            _made.Add(low);
            // Level 5 is four stars and level 3 is two, which the game's own rows show.
            high.GetComponent<Character>().SetLevel(5);
            low.GetComponent<Character>().SetLevel(3);
            HostSession.Frames(3);
            // The added row is a child named UQ_Stars under the plate.
            Transform row = hud.m_huds[high.GetComponent<Character>()].m_gui.transform.Find("UQ_Stars");
            int shown = 0;
            for (int i = 0; i < row.childCount; i++) if (row.GetChild(i).gameObject.activeSelf) shown++;
            // Four stars are active for level 5.
            Assert.Equal(4, shown);
            Transform none = hud.m_huds[low.GetComponent<Character>()].m_gui.transform.Find("UQ_Stars");
            // The level 3 creature has either no row or an inactive one.
            Assert.True(none == null || !none.gameObject.activeSelf);
        }
    }
}
