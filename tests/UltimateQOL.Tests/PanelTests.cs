/*
 * Drives the mod's in-game panel, main-menu quick connect, host protection, station feeding and
 * stone guard through a single running host session, and checks what gets drawn, stored in
 * settings and written to disk. Each test pumps frames with HostSession, then reads the controls
 * recorded by GuiLog to find, press and assert on drawn texts. Anything a test changes is recorded
 * in the instance lists as it goes: setting values, joined peers, created objects and undo
 * actions. Dispose puts all of it back in reverse order, so every test starts from the server
 * state the constructor leaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Host;
using Steamworks;
using UnityEngine;
using Xunit;

namespace UltimateQOL.Tests
{
    /// <summary>Area "panel": the settings panel and its pages, the main-menu quick connect, host protection, station feeding, stone guard.</summary>
    public sealed class PanelTests : IDisposable
    {
        /// <summary>
        /// Each entry pairs a setting with the value it had before the test first touched it;
        /// Dispose writes these back.
        /// </summary>
        private readonly List<KeyValuePair<Setting, object>> _restore = new List<KeyValuePair<Setting, object>>();
        /// <summary>
        /// Server-side peers created by Join, disconnected again in Dispose.
        /// </summary>
        private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
        /// <summary>
        /// Scene objects made by the test, destroyed in Dispose unless already destroyed.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();
        /// <summary>
        /// Cleanup actions run newest first in Dispose, so a later change is undone before the
        /// earlier one it may depend on.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();

        /// <summary>
        /// Every test starts with the mod loaded, the panel shut and one frame pumped so the closed
        /// state is drawn before the first assertion.
        /// </summary>
        public PanelTests()
        {
            Loaded.Ensure();
            ConfigPanel.Close();
            HostSession.Frames(1);
        }

        /// <summary>
        /// Cleanup follows a fixed order: close the panel, return to server mode, drop peers and
        /// the admin entries that tests added, run undo actions, restore settings, destroy objects,
        /// then reset the sync session and the menu's notice and error.
        /// </summary>
        public void Dispose()
        {
            ConfigPanel.Close();
            // The world goes back to server mode before peers are disconnected, so the disconnects
            // and everything after them run as the server each test expects.
            ZNet.m_isServer = true;
            foreach (ZNetPeer p in _peers) ZNet.instance.Disconnect(p);
            // Join and the host-protection test add admin entries that start with "panel-";
            // removing every such entry leaves the list as it was.
            ZNet.instance.m_adminList.m_list.RemoveAll(h => h.StartsWith("panel-", StringComparison.Ordinal));
            // Undo actions run in reverse, newest first, so restoring one change never gets
            // overwritten by an older action.
            for (int i = _undo.Count - 1; i >= 0; i--) _undo[i]();
            // Restoring in reverse makes the earliest saved value win when a setting was saved
            // twice. For example, Keep records false and a later Set records true; true is written
            // first and false last, so the pre-test value stays.
            for (int i = _restore.Count - 1; i >= 0; i--) _restore[i].Key.Entry.BoxedValue = _restore[i].Value;
            foreach (GameObject go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            ConfigSync.ResetSession();
            // A kick notice meant for the kicked player lands in this one-process world too.
            MenuPanels.Notice = null;
            MenuPanels.Error = null;
            // Two frames let the panel and menu redraw with everything restored before the next
            // test's constructor runs.
            HostSession.Frames(2);
        }

        // ---------------------------------------------------------------- helpers

        private void Set(Setting s, object value)
        {
            // The current value is saved before it is overwritten, so Dispose can put it back.
            _restore.Add(new KeyValuePair<Setting, object>(s, s.Entry.BoxedValue));
            s.Entry.BoxedValue = value;
        }

        // Remembers a setting's value so the test may change it through the panel.
        private void Keep(Setting s)
        {
            // Only the value is saved; the test then changes the setting by clicking in the panel.
            _restore.Add(new KeyValuePair<Setting, object>(s, s.Entry.BoxedValue));
        }

        /// <summary>
        /// Calls the plain one-argument Translation.T when no arguments are given and the
        /// formatting overload otherwise.
        /// </summary>
        private static string T(string key, params object[] args)
        {
            return args.Length > 0 ? Translation.T(key, args) : Translation.T(key);
        }

        /// <summary>
        /// Looks only at the controls GuiLog recorded for the latest drawn frame; the text must
        /// match exactly.
        /// </summary>
        private static bool Drawn(string text)
        {
            return GuiLog.Controls.Exists(c => c.Text == text);
        }

        /// <summary>
        /// On failure the message lists every drawn text, leaving out empty ones and "?", so the
        /// assertion shows what the panel actually showed.
        /// </summary>
        private static void AssertDrawn(string text)
        {
            Assert.True(Drawn(text), "'" + text + "' is not drawn; drawn: " + string.Join(" | ", GuiLog.Controls.ConvertAll(c => c.Text).FindAll(t => !string.IsNullOrEmpty(t) && t != "?")));
        }

        /// <summary>
        /// Counts exact matches, useful for labels that repeat once per card or per row.
        /// </summary>
        private static int Count(string text)
        {
            return GuiLog.Controls.FindAll(c => c.Text == text).Count;
        }

        /// <summary>
        /// Press acts on the control with this exact text; the two frames that follow let the click
        /// take effect and the page redraw.
        /// </summary>
        private static void Click(string text)
        {
            HostSession.Press(text);
            HostSession.Frames(2);
        }

        /// <summary>
        /// Opens the panel through the console command rather than the key, so it works in tests
        /// that change the key binding or hide the console.
        /// </summary>
        private static void OpenPanel()
        {
            HostSession.Command(Plugin.PanelCommand);
            HostSession.Frames(2);
            Assert.True(ConfigPanel.IsOpen);
        }

        /// <summary>
        /// Reads the config file that holds DepositEnabled's entry; other tests search the same
        /// text for other keys such as BlockedCommands and StorageRange.
        /// </summary>
        private static string CfgFile()
        {
            return File.ReadAllText(Cfg.DepositEnabled.Entry.ConfigFile.ConfigFilePath);
        }

        /// <summary>
        /// Instantiates the prefab, switches it on and records it so Dispose destroys it.
        /// </summary>
        private GameObject Place(GameObject prefab, Vector3 at)
        {
            GameObject go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            go.SetActive(true);
            _made.Add(go);
            return go;
        }

        /// <summary>
        /// Creates an empty object under HostSession.Prefabs to be filled in as a template; it is
        /// recorded so Dispose removes it as well.
        /// </summary>
        private GameObject Prefab(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(HostSession.Prefabs.transform);
            _made.Add(go);
            return go;
        }

        // A player's game connecting to this server over the network stand-in; returns the client's end.
        private ZRpc Join(string name, long uid, bool admin, out ZNetPeer peer)
        {
            // The "panel-" prefix lets Dispose clear these admin entries with a single RemoveAll.
            string host = "panel-" + name.ToLowerInvariant();
            if (admin) ZNet.instance.m_adminList.Add(host);
            // The server end becomes the peer on ZNet, and the client end is returned wrapped in a
            // ZRpc, so the test can call the server as this player would.
            ZLoopbackSocket.CreatePair("server", host, out ZLoopbackSocket serverEnd, out ZLoopbackSocket clientEnd);
            peer = ZNet.instance.Connect(serverEnd);
            _peers.Add(peer);
            ZRpc client = new ZRpc(clientEnd);
            ZPackage info = new ZPackage();
            // PeerInfo is written field by field as uid, game version, network version, position,
            // name and an empty password; PasswordServer below reads fields in the same order.
            info.Write(uid); info.Write(ZNet.c_version); info.Write(ZNet.c_networkVersion); info.Write(Vector3.zero); info.Write(name); info.Write("");
            client.Invoke("PeerInfo", info);
            // Two frames let the server handle PeerInfo before the caller uses the peer.
            HostSession.Frames(2);
            return client;
        }

        // This game as a client of a server (that does not answer), for the length of act.
        private static void AsClient(Action act)
        {
            // The peer added to ZNet is a server that never replies, so any request that expects
            // an answer from it waits or times out.
            ZLoopbackSocket.CreatePair("me", "server", out ZLoopbackSocket a, out ZLoopbackSocket b);
            ZNetPeer server = new ZNetPeer(a, true) { m_uid = 4343L, m_playerName = "Server" };
            ZNet.m_isServer = false;
            ZNet.instance.m_peers.Add(server);
            // The sync session is reset on the way in and again on the way out, so nothing learned
            // as host carries into the client state and back.
            ConfigSync.ResetSession();
            try { act(); }
            finally
            {
                // Cleanup runs in finally, so a failed assertion inside act still returns the
                // world to server mode.
                ConfigPanel.Close();
                ZNet.instance.m_peers.Remove(server);
                ZNet.m_isServer = true;
                ConfigSync.ResetSession();
                // A personal view forced on the client stays the chosen tab: back to the admin view for later opens.
                HostSession.Command(Plugin.PanelCommand);
                HostSession.Frames(2);
                // The label status_player is drawn only in the personal view; pressing pf_switch
                // then brings the admin view back.
                if (Drawn(Translation.T("status_player"))) { GuiLog.Press(Translation.T("pf_switch")); HostSession.Frames(2); }
                ConfigPanel.Close();
                HostSession.Frames(1);
            }
        }

        /// <summary>
        /// Counts how many times this exact text appears among the messages MessageHud has shown,
        /// so tests compare before and after.
        /// </summary>
        private static int Shown(string text)
        {
            return MessageHud.instance.m_shown.FindAll(m => m == text).Count;
        }

        // The main menu on screen, recent_servers.txt holding these lines and no servers.txt; the game reads both once a run,
        // so the quick connect reads them afresh.
        private FejdStartup MainMenu(string recent)
        {
            // Both files sit in ModPaths.Root; servers.txt is deleted first, so only the recent
            // lines given here are read unless a test writes it afterwards.
            string file = Path.Combine(ModPaths.Root, "recent_servers.txt");
            string pinned = Path.Combine(ModPaths.Root, "servers.txt");
            FieldInfo loaded = AccessTools.Field(typeof(QuickConnect), "_loaded");
            Directory.CreateDirectory(ModPaths.Root);
            File.Delete(pinned);
            File.WriteAllText(file, recent);
            // Resetting the private _loaded flag through reflection makes QuickConnect read both
            // files again on its next pass.
            loaded.SetValue(null, false);
            _undo.Add(() =>
            {
                // The undo ends the quick-connect session, then waits up to 5000 for background
                // work, so no save writes a file after it has been deleted.
                QuickConnect.OnSessionEnd();
                Background.Wait(5000);
                File.Delete(file);
                File.Delete(pinned);
                loaded.SetValue(null, false);
            });
            GameObject menu = new GameObject("panel_menu");
            _made.Add(menu);
            GameObject main = new GameObject("main");
            main.transform.SetParent(menu.transform);
            // A bare FejdStartup with only its main-menu object is enough for the quick connect to
            // draw over it.
            FejdStartup start = menu.AddComponent<FejdStartup>();
            start.m_mainMenu = main;
            // The static instance is cleared only if it still points at this menu, so another menu
            // that set itself there is left alone.
            _undo.Add(() => { if (FejdStartup.instance == start) FejdStartup.instance = null; });
            HostSession.Frames(2);
            return start;
        }

        // A server at the other end of mine that asks for a password, notes the one it gets and refuses it.
        private static ZRpc PasswordServer(out ZLoopbackSocket mine, List<string> got)
        {
            // This game's end is returned through mine and the server side is wrapped in a ZRpc,
            // which the caller pumps with Update.
            ZLoopbackSocket.CreatePair("me", "play.example", out mine, out ZLoopbackSocket theirs);
            ZRpc server = new ZRpc(theirs);
            // The handshake is answered with true, which leads the client to send PeerInfo with
            // its password.
            server.Register("ServerHandshake", rpc => rpc.Invoke("ClientHandshake", true));
            server.Register<ZPackage>("PeerInfo", (rpc, pkg) =>
            {
                // Reads uid, version, network version, position and name, then the password field,
                // which is recorded in got before the refusal is sent.
                pkg.ReadLong(); pkg.ReadString(); pkg.ReadUInt(); pkg.ReadVector3(); pkg.ReadString();
                got.Add(pkg.ReadString());
                // Each PeerInfo is answered with ErrorPassword, so the client ends up in that
                // status and any password-forgetting logic runs.
                rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorPassword);
            });
            return server;
        }

        // This game joins that server as a client for the length of act, then the session ends as the engine ends it
        // (ZNet destroyed); the world is put back as the server it was.
        private static void Session(ZRpc server, ZLoopbackSocket mine, Action act)
        {
            // The singletons, role, data and server name are saved first, because destroying ZNet
            // below changes what the rest of the suite relies on.
            ZNet net = ZNet.instance;
            ZDOMan zdos = ZDOMan.s_instance;
            ZRoutedRpc routed = ZRoutedRpc.s_instance;
            MgRole role = Management.LocalRole;
            MgData data = Management.Data;
            string name = Management.ServerName;
            ZNet.m_isServer = false;
            try
            {
                net.Connect(mine);
                // Three rounds of server update plus a frame deliver the handshake, its reply and
                // the PeerInfo before act runs.
                for (int i = 0; i < 3; i++) { server.Update(0f); HostSession.Frames(1); }
                act();
                // OnDestroy is private and is called through reflection so the session ends along
                // the engine's own path.
                AccessTools.Method(typeof(ZNet), "OnDestroy").Invoke(net, null);
            }
            finally
            {
                // Everything saved at the start is written back in finally, so the server world
                // returns even when act fails.
                ZNet.m_instance = net;
                ZDOMan.s_instance = zdos;
                ZRoutedRpc.s_instance = routed;
                ZNet.m_isServer = true;
                // The status is set to Connected because the refusal left it at ErrorPassword.
                ZNet.m_connectionStatus = ZNet.ConnectionStatus.Connected;
                Management.LocalRole = role;
                Management.Data = data;
                Management.ServerName = name;
            }
        }

        // ---------------------------------------------------------------- 1. open and close

        [Fact]
        public void Open_F3OpensTheAdminEditor_ClosesChatAndInventory_F3ClosesIt()
        {
            // A chat window object is assigned so the console has a window, and the inventory is
            // shown, so the test can check the panel hides both.
            GameObject chat = new GameObject("panel_console_window", typeof(RectTransform));
            _made.Add(chat);
            global::Console.instance.m_chatWindow = (RectTransform)chat.transform;
            _undo.Add(() => global::Console.instance.m_chatWindow = null);
            InventoryGui.instance.Show(null);
            _undo.Add(() => InventoryGui.instance.Hide());

            // While the console window is up, F3 is typing, not the panel.
            Input.PressKey(KeyCode.F3);
            HostSession.Frames(2);
            // F3 typed while the console is up must not open the panel.
            Assert.False(ConfigPanel.IsOpen);

            // The console command opens it and the panel takes the screen over.
            OpenPanel();
            AssertDrawn(T("status_live_local"));
            Assert.False(global::Console.IsVisible());
            Assert.False(InventoryGui.IsVisible());
            // While the panel is open the player takes no input.
            Assert.False(Player.m_localPlayer.TakeInput());

            Input.PressKey(KeyCode.F3);
            HostSession.Frames(2);
            Assert.False(ConfigPanel.IsOpen);
            // A second F3 closes the panel, and its status line is gone from the very next drawn
            // frame.
            Assert.False(Drawn(T("status_live_local")));

            Input.PressKey(KeyCode.F3);
            HostSession.Frames(2);
            // A third F3 opens the panel again, now that the console is hidden.
            Assert.True(ConfigPanel.IsOpen);
        }

        /// <summary>
        /// With Control held, F3 is left to other bindings; with the key set to "None", F3 alone
        /// opens nothing.
        /// </summary>
        [Fact]
        public void Open_CtrlF3IsLeftToOtherBindings_AndAnUnsetKeyOpensNothing()
        {
            Input.PressKey(KeyCode.LeftControl);
            Input.PressKey(KeyCode.F3);
            HostSession.Frames(2);
            Assert.False(ConfigPanel.IsOpen);

            Set(Cfg.PanelKey, "None");
            Input.PressKey(KeyCode.F3);
            HostSession.Frames(2);
            Assert.False(ConfigPanel.IsOpen);
        }

        [Fact]
        public void Open_AsAClient_ServerWithoutTheModOrSilent_OpensThePersonalPages()
        {
            AsClient(() =>
            {
                // No mod on the server: the personal pages open at once, with the reason in the console, and
                // from the panel key in the middle of the screen.
                List<string> said = global::Console.instance.m_chatBuffer;
                // Only the lines added after opening are searched, so earlier chat lines cannot
                // satisfy the check.
                int before = said.Count;
                HostSession.Command(Plugin.PanelCommand);
                HostSession.Frames(2);
                Assert.True(ConfigPanel.IsOpen);
                Assert.Contains(T("console_server_no_mod"), said.GetRange(before, said.Count - before));
                AssertDrawn(T("status_player"));
                // The admin view would draw both the page_defaults button and the Storage page;
                // they must not both appear on the personal pages.
                Assert.False(Drawn(T("page_defaults")) && Drawn("Storage"));
                ConfigPanel.Close();
                HostSession.Frames(1);
                // The count taken before F3 shows that opening by key adds exactly one centred
                // message.
                int noMod = Shown(T("console_server_no_mod"));
                Input.PressKey(KeyCode.F3);
                HostSession.Frames(2);
                Assert.True(ConfigPanel.IsOpen);
                Assert.Equal(noMod + 1, Shown(T("console_server_no_mod")));
                ConfigPanel.Close();
                HostSession.Frames(1);

                // The server runs the mod but gives no answer: after 6 s the personal pages open.
                ConfigSync.ServerHasMod = true;
                int silent = Shown(T("console_no_answer"));
                Input.PressKey(KeyCode.F3);
                HostSession.Frames(2);
                Assert.False(ConfigPanel.IsOpen);
                // After 310 more frames the wait is over: the panel opens on the personal pages
                // and the no-answer message appears once.
                HostSession.Frames(310);
                Assert.True(ConfigPanel.IsOpen);
                Assert.Equal(silent + 1, Shown(T("console_no_answer")));
                AssertDrawn(T("status_player"));
            });
        }

        // ---------------------------------------------------------------- 2. edit a setting

        [Fact]
        public void Edit_AToggleClickedOnAPageLandsInTheCfgFile_CardsWithoutEffectLightUp_PageDefaultsUndoes()
        {
            // The setting starts off; Keep lets Dispose restore it after the panel changes it.
            Keep(Cfg.DepositEnabled);
            Assert.False(Cfg.DepositEnabled.Value);
            OpenPanel();
            Click("Storage");
            AssertDrawn("1 - Storage  >  DepositEnabled");
            // Cards whose setting has no effect draw an italic note; this count must fall once
            // deposit is switched on.
            int dim = Count("<i>" + T("note_no_effect") + "</i>");
            Assert.True(dim > 0);

            // The first switch of the page is "Deposit enabled".
            int first = GuiLog.Controls.FindIndex(c => c.Text == T("off"));
            // The first "off" control must come after the DepositEnabled title, so the click below
            // lands on that switch; on failure the 13 controls around it are listed.
            Assert.True(first > GuiLog.Controls.FindIndex(c => c.Text == "1 - Storage  >  DepositEnabled"), "an earlier switch: " + string.Join(" | ", GuiLog.Controls.GetRange(Math.Max(0, first - 12), 13).ConvertAll(c => c.Text)));
            // Clicking the "off" label of a switch that is off turns it on; the change must reach
            // both the setting and the cfg file.
            Click(T("off"));
            Assert.True(Cfg.DepositEnabled.Value);
            Assert.Contains("DepositEnabled = true", CfgFile());
            AssertDrawn(T("toast_applied"));
            Assert.True(Count("<i>" + T("note_no_effect") + "</i>") < dim);

            // page_defaults puts the page's settings back to their defaults, writing false again
            // for DepositEnabled.
            Click(T("page_defaults"));
            Assert.False(Cfg.DepositEnabled.Value);
            Assert.Contains("DepositEnabled = false", CfgFile());

            // The range's slider, left of its number box, dragged past its end and let go keeps its highest value.
            Keep(Cfg.StorageRange);
            // Searches from the StorageRange title forward for the next text field, which is the
            // range's number box.
            Rect box = GuiLog.RectOf(GuiLog.Controls.FindIndex(GuiLog.Controls.FindIndex(c => c.Text == "1 - Storage  >  StorageRange"), c => c.Kind == "TextField"));
            // GUI rects count y from the top, while the pointer counts from the bottom, hence
            // Screen.height minus y. The drag starts 100 px left of the box on the slider and ends
            // past its right end, so the value clamps to its top, 50.
            HostSession.Drag(new Vector2(box.x - 100f, Screen.height - box.center.y), new Vector2(box.xMax, Screen.height - box.center.y));
            Assert.Contains("StorageRange = 50", CfgFile());
        }

        [Fact]
        public void Edit_KeyCaptureHoldsThePanelKey_AClickAgainCancels_ReadOnlyViewChangesNothing()
        {
            Keep(Cfg.DepositKey);
            OpenPanel();
            Click("Storage");
            // "N" is the label of DepositKey's current binding; clicking it starts key capture.
            Click("N");
            AssertDrawn(T("key_waiting"));
            // F3 while a key is being captured is the key being assigned: the panel stays.
            Input.PressKey(KeyCode.F3);
            HostSession.Frames(2);
            Assert.True(ConfigPanel.IsOpen);
            // Clicking the waiting label again cancels, and the binding stays N.
            Click(T("key_waiting"));
            Assert.False(Drawn(T("key_waiting")));
            Assert.Equal(KeyCode.N, Cfg.DepositKey.Value);
            // The key pressed while waiting is stored.
            Click("N");
            // A key-down event for M is queued into the GUI while capture is waiting, and it
            // becomes the new binding.
            GuiLog.Queue(new Event { type = EventType.KeyDown, keyCode = KeyCode.M });
            HostSession.Frames(2);
            Assert.Equal(KeyCode.M, Cfg.DepositKey.Value);
            ConfigPanel.Close();
            HostSession.Frames(1);

            // A client that may not edit sees values but its clicks change nothing.
            Keep(Cfg.DepositEnabled);
            // The client here does not get edit rights, so clicking "off" leaves the saved false
            // in place.
            AsClient(() =>
            {
                HostSession.Command(Plugin.PanelCommand);
                HostSession.Frames(2);
                Assert.True(ConfigPanel.IsOpen);
                Click(T("off"));
                Assert.False(Cfg.DepositEnabled.Value);
            });
        }

        [Fact]
        public void Page_AClickOnTheScrollBarTrackMovesThePage()
        {
            // The title's y before the click is the baseline the scroll is measured against.
            OpenPanel();
            Click("Storage");
            int title = GuiLog.Controls.FindIndex(c => c.Text == "1 - Storage  >  StorageRange");
            float top = GuiLog.RectOf(title).y;
            // At 1920x1080 the page's bar is its right edge, x 1578 to 1586 and y 188 to 905: a click low on its track.
            ZInput.pointerPosition = new Vector3(1582f, 300f, 0f);
            _undo.Add(() => ZInput.pointerPosition = Vector3.zero);
            Input.PressKey(KeyCode.Mouse0);
            HostSession.Frames(3);
            // The title must have moved up by more than 1000 px, which shows the page jumped by
            // far more than one wheel step.
            Assert.True(GuiLog.RectOf(title).y < top - 1000f, "the page stayed at " + GuiLog.RectOf(title).y);
        }

        // ---------------------------------------------------------------- 3. search

        [Fact]
        public void Search_AMistypedQueryFindsTheCard_AHitOpensItsPage_NonsenseFindsNothing()
        {
            OpenPanel();
            // The typo "depsoit" must still find the DepositEnabled card; 30 frames give the
            // search time to run.
            GuiLog.Type("uq_panel_search", "depsoit enabled");
            HostSession.Frames(30);
            Assert.Contains(GuiLog.Controls, c => c.Text == "1 - Storage  >  DepositEnabled");
            // The results heading ends with the query in quotes.
            Assert.Contains(GuiLog.Controls, c => c.Text != null && c.Text.EndsWith("\"depsoit enabled\"", StringComparison.Ordinal));

            // search_open opens the hit's page: the Storage description shows and the results
            // heading is gone.
            Click(T("search_open"));
            AssertDrawn("Quick deposit, chest finder and other storage help.");
            Assert.False(GuiLog.Controls.Exists(c => c.Text != null && c.Text.EndsWith("\"depsoit enabled\"", StringComparison.Ordinal)));

            GuiLog.Type("uq_panel_search", "zqxjv");
            HostSession.Frames(30);
            // A query with no hit draws search_none filled in with the query.
            AssertDrawn(T("search_none", "zqxjv"));
        }

        // ---------------------------------------------------------------- 4. animal pages

        [Fact]
        public void Animals_RemoveAllOfAKindTakesTwoClicks_AndKillsTheTamedOnes()
        {
            // One tamed boar and one wild boar; purging acts only on the tamed one.
            GameObject boar = Place(ZNetScene.instance.GetPrefab("Boar"), new Vector3(7f, 0f, -9f));
            Character c = boar.GetComponent<Character>();
            c.SetTamed(true);
            GameObject wild = Place(ZNetScene.instance.GetPrefab("Boar"), new Vector3(9f, 0f, -9f));
            OpenPanel();
            Click("Boar");
            Click(T("an_purge_button"));
            // The first click only arms the purge: nothing has died yet, and the confirm button is
            // drawn.
            Assert.False(c.IsDead());
            AssertDrawn(T("an_purge_confirm"));
            Click(T("an_purge_confirm"));
            HostSession.Frames(2);
            AssertDrawn(T("an_purge_sent"));
            // Unity's overloaded null also counts the boar as killed if the kill destroyed its
            // object.
            Assert.True(c == null || c.IsDead());
            Assert.False(wild.GetComponent<Character>().IsDead());
            // It does not come back: the scene builds no fresh boar in its place.
            HostSession.Frames(2);
            // Only the wild boar's name remains among all characters, so no fresh copy of the
            // tamed boar appeared.
            Assert.Single(Character.GetAllCharacters().FindAll(x => x != null && x.m_name == wild.GetComponent<Character>().m_name));
        }

        /// <summary>
        /// Picks a wild creature from the add page's drop-down and checks it is stored and gets its
        /// own animal entry.
        /// </summary>
        [Fact]
        public void Animals_AWildCreaturePickedOnTheAddPageGetsItsOwnPage()
        {
            Keep(Cfg.AnimalExtra);
            OpenPanel();
            Click(T("an_add_title"));
            // The closed drop-down's label is the empty choice followed by "   v"; clicking it
            // lists the choices.
            Click(T("an_pick_none") + "   v");
            // Wild creatures carry the wild tag after their name in the list.
            Click("Neck   [" + T("an_wild_tag") + "]");
            Click(T("an_add_button"));

            Assert.Equal("Neck", Cfg.AnimalExtra.Value);
            Assert.NotNull(Cfg.AnimalFor("Neck"));
        }

        // ---------------------------------------------------------------- 5. mod manager

        [Fact]
        public void ModTexts_ExportWritesTheShownTexts_ImportOfAnUnchangedFileSendsNothing()
        {
            OpenPanel();
            Click("Mod texts");
            Click(T("mm_tab_texts"));
            // The files present before export are listed, so the newly written one can be told
            // apart afterwards.
            string[] before = Directory.Exists(ModTexts.ExportFolder) ? Directory.GetFiles(ModTexts.ExportFolder) : new string[0];
            Click(T("mm_export"));
            string[] after = Directory.GetFiles(ModTexts.ExportFolder);
            string made = Array.Find(after, f => Array.IndexOf(before, f) < 0);
            Assert.NotNull(made);
            _undo.Add(() => File.Delete(made));
            string text = File.ReadAllText(made);
            // Rows are the non-empty lines that do not start with '#'; the confirmation message
            // must show that same number.
            int rows = Array.FindAll(text.Split('\n'), l => l.Length > 0 && l[0] != '#').Length;
            Assert.True(rows > 0, text);
            Assert.Contains("enemy_boar = ", text);
            AssertDrawn(T("mm_exported", rows));

            // Importing the file as exported adds nothing.
            Click(T("mm_import"));
            // The file as exported matches the texts in use, so importing it sends nothing.
            AssertDrawn(T("mm_import_nothing"));
        }

        /// <summary>
        /// Checks that one "+" step on the attack speed is applied: 0.2 plus 0.1 gives 0.3 in the
        /// stored item changes.
        /// </summary>
        [Fact]
        public void ItemEditor_OnePlusClickOnAMultiplierBelowTwo_IsApplied()
        {
            Keep(Cfg.ItemChanges);
            Set(Cfg.MmOn, true);
            // Wood given a swing, so its attack fields show; its attack speed is 0.2, stepped by 0.1.
            Attack swing = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
            swing.m_attackAnimation = "swing";
            _undo.Add(() => swing.m_attackAnimation = "");
            GameObject wood = Place(ObjectDB.instance.GetItemPrefab("Wood"), new Vector3(3f, 0f, 3f));
            // Facing the placed wood makes it the object the mm_look button opens in the editor.
            Loaded.Face(wood.transform.position);
            OpenPanel();
            Click("Mod texts");
            Click(T("mm_look"));
            // A press goes to the first "+" not yet pressed in the frame: one click each, down to the attack speed's.
            int row = GuiLog.Controls.FindIndex(c => c.Text == T("ie_at_spd"));
            // The pointer on a field's name shows its tip.
            ZInput.pointerPosition = new Vector3(GuiLog.RectOf(row).center.x, Screen.height - GuiLog.RectOf(row).center.y, 0f);
            _undo.Add(() => ZInput.pointerPosition = Vector3.zero);
            HostSession.Frames(1);
            AssertDrawn(T("ie_tip_at_spd"));
            // The attack rows stand under their own group's header.
            int head = GuiLog.Controls.FindLastIndex(row, c => c.Kind == "Label" && c.Text != null && c.Text.Any(char.IsLetter) && c.Text == c.Text.ToUpperInvariant());
            Assert.Equal("PRIMARY ATTACK", GuiLog.Controls[head].Text);
            int plus = GuiLog.Controls.FindIndex(row, c => c.Kind == "Button" && c.Text == "+");
            // One press is queued for every "+" up to and including the attack speed's; since each
            // press goes to the first "+" not yet pressed, the last one lands on that row.
            for (int i = 0; i <= plus; i++) if (GuiLog.Controls[i].Kind == "Button" && GuiLog.Controls[i].Text == "+") GuiLog.Press("+");
            HostSession.Frames(2);
            Click(T("rc_apply"));
            // Applying stores the change; the attack speed reads 0.2 + 0.1 = 0.3.
            Assert.Contains("a1_spd=0.3", (string)Cfg.ItemChanges.Value);
            // Restored, so no edit is left open in the editor for later tests.
            Click(T("rc_restore"));
        }

        /// <summary>
        /// Opens a creature from the list and from the summary of changes, and checks the change's
        /// value shows only for the changed boar.
        /// </summary>
        [Fact]
        public void ModManager_ARowOfTheListOrOfTheChangesOpensItsCreature()
        {
            Set(Cfg.MmOn, true);
            // One creature change is set up, so the summary button reads mm_sum_btn with a count
            // of 1, and "500" is drawn only once the boar is open.
            Set(Cfg.CreatureChanges, "Boar|500|200|,,3||");
            OpenPanel();
            Click("Mod texts");
            AssertDrawn(T("mm_pick_one"));

            // A row of the list: its text is drawn over the row's button.
            Click("Neck");
            HostSession.Frames(1);
            Assert.False(Drawn(T("mm_pick_one")));
            // The prompt to pick one is gone, and the unchanged creature does not show the boar's
            // value.
            Assert.False(Drawn("500"));

            // A row of the changes opens the changed boar.
            Click(T("mm_sum_btn", 1));
            Click("Boar   · " + T("mm_k_creature"));
            HostSession.Frames(1);
            AssertDrawn("500");
            // Opening the boar replaces the summary row with its editor.
            Assert.False(Drawn("Boar   · " + T("mm_k_creature")));
            // Closed again, so that the entry does not outlive the changes put back after the test.
            Click("X");
        }

        // ---------------------------------------------------------------- 6. server management

        [Fact]
        public void Management_BlockedCommandRemovedWithX_AndKickNeedsAReason()
        {
            // Keep lets the panel remove a blocked command; Dispose restores the list.
            Keep(Cfg.BlockedCommands);
            ZRpc client = Join("Tove", 72001, false, out ZNetPeer tove);
            OpenPanel();
            Click("Commands");
            AssertDrawn("printseeds");
            Click("x");
            // The "x" next to printseeds takes it out of the setting and the file, and off the
            // page.
            Assert.DoesNotContain("printseeds", (string)Cfg.BlockedCommands.Value);
            Assert.Contains("BlockedCommands", CfgFile());
            Assert.False(Drawn("printseeds"));

            // The players page lists Tove; with no reason typed the kick button does nothing.
            Click("Players");
            HostSession.Frames(30);
            AssertDrawn("Tove");
            Click(T("mg_kick"));
            HostSession.Frames(2);
            // With no reason typed, the kick button leaves the peer connected.
            Assert.Contains(tove, ZNet.instance.GetPeers());

            // With a reason, Tove is kicked.
            GuiLog.Type("UQ_MgReason", "griefing");
            HostSession.Frames(2);
            Click(T("mg_kick"));
            // The kick completes within 100 frames and the peer is gone.
            HostSession.Frames(100);
            Assert.DoesNotContain(tove, ZNet.instance.GetPeers());
        }

        /// <summary>
        /// Adding an id to the whitelist needs a second, confirming click, and clearing it needs
        /// one too; the undo removes the id in case a check fails first.
        /// </summary>
        [Fact]
        public void Management_WhitelistAddTakesTwoClicksWhileOpen_AndTheMasterClearsIt()
        {
            const string id = "76561199999000001";
            _undo.Add(() => ZNet.instance.m_permittedList.m_list.Remove(id));
            OpenPanel();
            Click("Whitelist");
            GuiLog.Type("UQ_MgWlId", id);
            HostSession.Frames(2);
            Click(T("mg_add"));
            AssertDrawn(T("mg_confirm"));
            // After the first click only the confirm button shows; nothing has been added yet.
            Assert.DoesNotContain(id, ZNet.instance.m_permittedList.GetList());
            Click(T("mg_confirm"));
            HostSession.Frames(2);
            Assert.Contains(id, ZNet.instance.m_permittedList.GetList());
            // The whitelist line reports one permitted id.
            AssertDrawn(T("mg_wl_on", 1));

            Click(T("mg_wl_clear"));
            Click(T("mg_confirm"));
            HostSession.Frames(2);
            Assert.DoesNotContain(id, ZNet.instance.m_permittedList.GetList());
        }

        // ---------------------------------------------------------------- 7. monitor and connection

        [Fact]
        public void Monitor_TheHostsOwnReadingsReplaceTheWait_ConnectionPageListsTheHostAndAPlayer()
        {
            Join("Ylva", 72011, false, out ZNetPeer ylva);
            OpenPanel();
            Click("Server monitor");
            // 300 frames give the monitor time to take the host's own readings and replace the
            // waiting text with one of the three states.
            HostSession.Frames(300);
            Assert.False(Drawn(T("mon_wait")));
            Assert.True(Drawn(T("mon_ok")) || Drawn(T("mon_busy")) || Drawn(T("mon_bad")));
            Assert.True(ServerMonitor.HistoryCount > 0);
            AssertDrawn("Abandoned monsters");

            Click("Connection");
            // 60 frames let the connection page gather both players.
            HostSession.Frames(60);
            AssertDrawn(Player.m_localPlayer.GetPlayerName());
            AssertDrawn("Ylva");
            // The player's row: each reading once, with its unit (the loopback reports no ping).
            Assert.Matches(@"^Ping - · 100 % · stalls \d+\.\d s · queue \d+(\.\d)? KB$", GuiLog.Controls.Find(c => c.Text != null && c.Text.StartsWith("Ping ")).Text);
        }

        // ---------------------------------------------------------------- 8. personal performance

        [Fact]
        public void Performance_ThePersonalViewAppliesAPreset_AndResetGoesBack()
        {
            // Every setting that profile 1 changes is kept, so Dispose undoes the preset.
            foreach (KeyValuePair<Setting, object> kv in PerfProfiles.Changes(1)) Keep(kv.Key);
            OpenPanel();
            Click(T("pf_switch"));
            try
            {
                AssertDrawn(T("status_player"));
                Click(T("pf_prof_1"));
                AssertDrawn(T("pf_prof_applied", T("pf_prof_1")));
                // Values are compared after Normalize, so equal values stored in different forms
                // still count as equal.
                foreach (KeyValuePair<Setting, object> kv in PerfProfiles.Changes(1))
                    Assert.Equal(kv.Key.Normalize(kv.Value), kv.Key.Normalize(kv.Key.Effective));
                Assert.Equal(1, PerfProfiles.Current());

                Click(T("pf_reset"));
                AssertDrawn(T("pf_reset_done"));
                // After reset the current profile is no longer 1.
                Assert.NotEqual(1, PerfProfiles.Current());
            }
            finally
            {
                // Back to the admin view, so later opens start there.
                Click(T("pf_switch"));
            }
        }

        // ---------------------------------------------------------------- 9. character data

        [Fact]
        public void CharacterData_TheActionsShowOnlyWithServerCharacters_AndArchiveArmsOnTheFirstClick()
        {
            OpenPanel();
            Click("Server characters");
            // The archive action stays hidden while server characters are off.
            Assert.False(Drawn(T("cd_archive_button")));

            // Turning the setting on shows both actions after two frames, with no reopening
            // needed.
            Set(Cfg.CharServerEnabled, true);
            HostSession.Frames(2);
            AssertDrawn(T("cd_archive_button"));
            AssertDrawn(T("cd_resume_button"));
            Click(T("cd_archive_button"));
            AssertDrawn(T("cd_archive_confirm"));
            // The first archive click only arms it: the confirm button appears and nothing has
            // been sent.
            Assert.False(Drawn(T("cd_admin_sent")));
        }

        // ---------------------------------------------------------------- 10. boss pages

        [Fact]
        public void Bosses_TheTableReadsTheDayRule()
        {
            // The day rule for Eikthyr is set one day past today, so the table shows bg_st_until
            // with today + 1 and 1.
            int today = BossRules.CurrentDay();
            Set(BossRules.ByKey("Eikthyr").Day, today + 1);
            OpenPanel();
            Click("Bosses");
            AssertDrawn("Eikthyr");
            AssertDrawn(T("bg_st_until", today + 1, 1));

            // A day later the world has reached it.
            ZNet.instance.m_netTime += EnvMan.instance.m_dayLengthSec;
            HostSession.Frames(60);
            Assert.False(Drawn(T("bg_st_until", today + 1, 1)));
            AssertDrawn(T("bg_st_open"));
        }

        // ---------------------------------------------------------------- 11. integrations

        [Fact]
        public void Integrations_NoOtherModIsInstalledHere_GetOpensTheModsPage()
        {
            // The last opened address is cleared, so the assertion sees only what Get opens.
            Application.lastOpenedUrl = null;
            OpenPanel();
            Click("Other mods");
            // The two recommended mods, each not installed; the first one's Get opens its page.
            AssertDrawn("OdinBet ForgeOfPotential");
            // Both recommended mods show as not installed, so no "open" button is drawn.
            Assert.Equal(2, Count(T("ig_not_installed")));
            Assert.False(Drawn(T("ig_open")));
            Click(T("ig_get"));
            // The first Get opens the address constant for the first recommended mod.
            Assert.Equal(IntegrationHub.OdinBetUrl, Application.lastOpenedUrl);
        }

        // ---------------------------------------------------------------- 12. map places

        [Fact]
        public void MapPlaces_APlaceClickedHiddenGoesIntoTheList_AndBackOut()
        {
            // A named location icon is added so the map page lists it as a place that is shown.
            Keep(Cfg.MiHideOther);
            Minimap.LocationSpriteData icon = new Minimap.LocationSpriteData { m_name = "PanelCrypt" };
            Minimap.instance.m_locationIcons.Add(icon);
            _undo.Add(() => Minimap.instance.m_locationIcons.Remove(icon));
            OpenPanel();
            Click("Map");
            HostSession.Frames(60);
            AssertDrawn(T("mi_shown"));
            Click(T("mi_shown"));
            // Clicking "shown" adds the name to MiHideOther; clicking "hidden" takes it out again.
            Assert.Contains("PanelCrypt", (string)Cfg.MiHideOther.Value);
            Click(T("mi_hidden"));
            Assert.DoesNotContain("PanelCrypt", (string)Cfg.MiHideOther.Value);
        }

        // ---------------------------------------------------------------- 13. main-menu quick connect

        [Fact]
        public void QuickConnect_TheMainMenuListsTheLastServer_AndWritesTheServersTemplate()
        {
            // The recent line carries the host, port, a password and the server's name, which the
            // menu lists.
            MainMenu("d\tplay.example\t2456\t\tsecret\tPanel Town\t0\n");
            AssertDrawn(T("qc_title"));
            AssertDrawn("Panel Town");
            // With no servers.txt present, the quick connect writes one holding the format
            // template.
            Assert.Contains("NAME:IP:PORT:PASSWORD", File.ReadAllText(Path.Combine(ModPaths.Root, "servers.txt")));
        }

        [Fact]
        public void QuickConnect_PinnedServersComeFirst_NamedOrNot_BadLinesAndRepeatsSkipped_SixAtMost()
        {
            // Two recent servers: play.example, which also appears among the pinned lines, and
            // other.example, which does not.
            MainMenu("d\tplay.example\t2456\t\t\tPanel Town\t0\nd\tother.example\t2460\t\t\tOld Hall\t0\n");
            File.WriteAllLines(Path.Combine(ModPaths.Root, "servers.txt"), new[]
            {
                "# mine", "MY_HALL:hall.example:2456:pw:with:colons", "play.example:2456", "nohost", "bad.example:PORT",
                "hall.example:2456:again", "a.example:1", "b.example:2", "c.example:3", "d.example:4", "e.example:5"
            });
            // The flag is reset again because servers.txt was written after MainMenu had already
            // reset it.
            AccessTools.Field(typeof(QuickConnect), "_loaded").SetValue(null, false);
            HostSession.Frames(1);

            // Pinned lines come first, in file order. "nohost" and "bad.example:PORT" are skipped,
            // the repeated hall.example is skipped, and after six pinned lines e.example is
            // dropped. Then other.example comes from the recent list, while play.example is not
            // listed twice.
            Assert.Equal(new[] { "hall.example", "play.example", "a.example", "b.example", "c.example", "d.example", "other.example" },
                QuickConnect.Shown.Select(x => x.Host).ToArray());
            Assert.Equal("MY HALL", QuickConnect.Shown[0].Name);
            // Underscores in a pinned name become spaces, and everything after the port, colons
            // included, is the password.
            Assert.Equal("pw:with:colons", QuickConnect.Shown[0].Password);
            // A pinned line without a name takes the name of the same server among the recent ones.
            Assert.Equal("Panel Town", QuickConnect.Shown[1].Name);
            AssertDrawn("MY HALL");
        }

        [Fact]
        public void QuickConnect_ConnectSendsTheSavedPasswordAtTheHandshake_AndARefusalForgetsIt()
        {
            // The recent server holds the password "secret", which must be sent at the handshake.
            MainMenu("d\tplay.example\t2456\t\tsecret\tPanel Town\t0\n");
            List<string> got = new List<string>();
            ZRpc server = PasswordServer(out ZLoopbackSocket mine, got);
            // The Connect click comes before Session opens the socket, so the join is already
            // chosen when the handshake arrives.
            Click(T("qc_connect"));
            Session(server, mine, () =>
            {
                Assert.Equal(new[] { "secret" }, got.ToArray());
                Assert.Equal(ZNet.ConnectionStatus.ErrorPassword, ZNet.GetConnectionStatus());
            });
            // Once the background save finishes, the server stays in recent_servers.txt but its
            // refused password has been dropped.
            Assert.True(Background.Wait(5000));
            string saved = File.ReadAllText(Path.Combine(ModPaths.Root, "recent_servers.txt"));
            Assert.Contains("play.example\t2456", saved);
            Assert.DoesNotContain("secret", saved);
        }

        /// <summary>
        /// A password typed by hand replaces the saved one, and its refusal keeps the saved one.
        /// </summary>
        [Fact]
        public void QuickConnect_APasswordTypedByHandGoesInsteadOfTheSavedOne_AndItsRefusalForgetsNothing()
        {
            MainMenu("d\tplay.example\t2456\t\tsecret\tPanel Town\t0\n");
            FejdStartup.ServerPassword = "guess";
            _undo.Add(() => FejdStartup.ServerPassword = null);
            List<string> got = new List<string>();
            ZRpc server = PasswordServer(out ZLoopbackSocket mine, got);
            Click(T("qc_connect"));
            Session(server, mine, () =>
            {
                // No PeerInfo reached the server at the handshake, so the saved password was not
                // sent on its own.
                Assert.Empty(got);
                // The game's password prompt answers with what was typed.
                AccessTools.Method(typeof(ZNet), "OnPasswordEntered").Invoke(ZNet.instance, new object[] { "guess" });
                // The server is pumped so the PeerInfo carrying "guess" arrives, and then it is
                // refused.
                server.Update(0f);
                HostSession.Frames(2);
                Assert.Equal(new[] { "guess" }, got.ToArray());
            });
            Assert.True(Background.Wait(5000));
            // The refusal was for the typed password, so the saved "secret" stays in the file
            // between tabs.
            Assert.Contains("\tsecret\t", File.ReadAllText(Path.Combine(ModPaths.Root, "recent_servers.txt")));
        }

        [Fact]
        public void QuickConnect_AFriendOnAServerIsListedWithAJoinButton_AKickNoticeIsCopiedWithItsButton()
        {
            // The friend counts as in the game, and its rich presence carries the join address and
            // the hall name the list shows.
            SteamFriends.Friend astrid = new SteamFriends.Friend { Id = new CSteamID(76561190000000042UL), PersonaName = "Astrid", GameId = 892970UL };
            astrid.RichPresence["uq_join"] = "d|friend.example|2457";
            astrid.RichPresence["uq_name"] = "Astrid's hall";
            SteamFriends.Friends.Add(astrid);
            _undo.Add(() => SteamFriends.Friends.Remove(astrid));
            // The friends list is read every 10 s: now.
            AccessTools.Field(typeof(SteamBridge), "_nextRefresh").SetValue(null, 0f);
            FejdStartup start = MainMenu("");
            Assert.Contains(GuiLog.Controls, c => c.Text != null && c.Text.StartsWith("Astrid\n", StringComparison.Ordinal) && c.Text.Contains("Astrid's hall"));
            Click(T("qc_join_friend"));
            // The Join button sets FejdStartup's private m_joinServer to the friend's host and
            // port, 2457.
            ServerJoinData joined = (ServerJoinData)AccessTools.Field(typeof(FejdStartup), "m_joinServer").GetValue(start);
            Assert.Equal("friend.example", joined.Dedicated.GetHost());
            Assert.Equal(2457, joined.Dedicated.m_port);

            // A kick notice takes the menu's place; its copy button puts it on the clipboard.
            MenuPanels.Notice = new DisconnectNotice { Server = "Astrid's hall", By = "Astrid", Reason = "afk", When = new DateTime(2026, 1, 2, 3, 4, 0) };
            HostSession.Frames(1);
            Assert.False(Drawn(T("qc_title")));
            Click(T("dn_copy"));
            Assert.Contains(T("dn_kicked", "Astrid's hall"), GUIUtility.systemCopyBuffer);
            // The copy holds the notice's whole text, Text(true), and includes the kick line
            // naming the server.
            Assert.Equal(MenuPanels.Notice.Text(true), GUIUtility.systemCopyBuffer);
        }

        // ---------------------------------------------------------------- 14. host protection

        [Fact]
        public void MasterGuard_KickingTheHostIsRefusedAndTheCallerTold_OthersAreKicked()
        {
            // "panel-host" is put at the head of the admin list, the spot the guard treats as the
            // host in this test; Dispose removes it through its prefix.
            ZNet.instance.m_adminList.m_list.Insert(0, "panel-host");
            ZRpc admin = Join("Sigrun", 73001, true, out ZNetPeer sigrun);
            List<string> told = new List<string>();
            // The joined admin's RemotePrint replies are recorded so the test can read what it was
            // told.
            admin.Register<string>("RemotePrint", (rpc, text) => told.Add(text));
            ZRpc other = Join("Orm", 73002, false, out ZNetPeer orm);

            admin.Invoke("Kick", "panel-host");
            admin.Invoke("RemoteCommand", "ban panel-host");
            HostSession.Frames(2);
            // Updating the admin's connection handles both replies: the kick and the ban are each
            // refused with the same message.
            admin.Update(0f);
            Assert.Equal(new[] { T("mg_denied_master"), T("mg_denied_master") }, told.ToArray());
            Assert.DoesNotContain("panel-host", ZNet.instance.m_bannedList.GetList());

            admin.Invoke("Kick", "Orm");
            HostSession.Frames(2);
            // A kick aimed at another player goes through, while the admin who sent it stays
            // connected.
            Assert.DoesNotContain(orm, ZNet.instance.GetPeers());
            Assert.Contains(sigrun, ZNet.instance.GetPeers());
        }

        // ---------------------------------------------------------------- 16. feed stations from chests

        [Fact]
        public void Stations_ASmelterIsFedOneLogFromANearbyChest_OnlyWhenTheSettingIsOnAndThePlayerHasNone()
        {
            Player me = Player.m_localPlayer;
            Vector3 at = me.transform.position;
            // The player's inventory is emptied so the smelter can only take wood from the chest;
            // undo empties it again.
            me.GetInventory().RemoveAll();
            _undo.Add(() => me.GetInventory().RemoveAll());

            GameObject wood = ZNetScene.instance.GetPrefab("Wood");
            GameObject prefab = Prefab("panel_smelter");
            prefab.AddComponent<ZNetView>();
            Smelter sm = prefab.AddComponent<Smelter>();
            // The template smelter burns Wood, and its add-wood switch sits one unit in front at
            // local z -1.
            sm.m_fuelItem = wood.GetComponent<ItemDrop>();
            GameObject fuel = new GameObject("fuel");
            fuel.transform.SetParent(prefab.transform, false);
            fuel.transform.localPosition = new Vector3(0f, 0f, -1f);
            sm.m_addWoodSwitch = fuel.AddComponent<Switch>();
            Smelter smelter = Place(prefab, at + new Vector3(0f, 0f, 3f)).GetComponent<Smelter>();
            Container chest = Place(ZNetScene.instance.GetPrefab("piece_chest_wood"), at + new Vector3(-6f, 0f, 5f)).GetComponent<Container>();
            ItemDrop.ItemData logs = wood.GetComponent<ItemDrop>().m_itemData.Clone();
            logs.m_dropPrefab = wood;
            logs.m_stack = 5;
            // The chest holds 5 logs, 6 units to the left of the player and 5 ahead.
            chest.GetInventory().AddItem(logs);
            HostSession.Frames(2);

            // Off: nothing is borrowed.
            Set(Cfg.StationFromContainers, false);
            Loaded.Use(smelter.m_addWoodSwitch);
            Assert.Equal(0f, smelter.GetFuel());
            // With the setting off the smelter takes nothing: fuel stays 0 and the chest keeps 5.
            Assert.Equal(5, chest.GetInventory().CountItems("$item_wood"));

            Set(Cfg.StationFromContainers, true);
            Loaded.Use(smelter.m_addWoodSwitch);
            // With it on, one use moves one log: fuel becomes 1, the chest drops to 4 and the
            // player still carries none.
            Assert.Equal(1f, smelter.GetFuel());
            Assert.Equal(4, chest.GetInventory().CountItems("$item_wood"));
            Assert.Equal(0, me.GetInventory().CountItems("$item_wood"));

            // A player who carries logs uses his own first.
            ItemDrop.ItemData own = logs.Clone();
            own.m_stack = 1;
            me.GetInventory().AddItem(own);
            Loaded.Use(smelter.m_addWoodSwitch);
            // With a log in the player's own pack, that one is used: fuel becomes 2 and the chest
            // stays at 4.
            Assert.Equal(2f, smelter.GetFuel());
            Assert.Equal(4, chest.GetInventory().CountItems("$item_wood"));
        }

        // ---------------------------------------------------------------- 17. ultimate stone guard

        [Fact]
        public void Stone_OnlyItsCreatorOrAnAdminMayRemoveIt()
        {
            Player me = Player.m_localPlayer;
            GameObject go = new GameObject("panel_stone");
            // The object is kept inactive while the piece and stone component are added; the
            // creator is set to a player id other than the local one.
            go.SetActive(false);
            _made.Add(go);
            Piece piece = go.AddComponent<Piece>();
            go.AddComponent<UStoneMono>();
            piece.SetCreator(me.GetPlayerID() + 1);

            // The host may edit: allowed.
            Assert.True(me.CheckCanRemovePiece(piece));
            AsClient(() =>
            {
                int before = Shown(T("us_msg_remove_denied"));
                // As a client, removal is refused and the denial message is shown exactly once.
                Assert.False(me.CheckCanRemovePiece(piece));
                Assert.Equal(before + 1, Shown(T("us_msg_remove_denied")));
                piece.SetCreator(me.GetPlayerID());
                // Once the creator is the local player, removal is allowed as a client too.
                Assert.True(me.CheckCanRemovePiece(piece));
            });
        }

        // ---------------------------------------------------------------- 15. container window helpers

        [Fact]
        public void ChestIgnore_ClickingTheBoxBesideAnOpenChestTogglesItsFlag()
        {
            Loaded.Ensure();
            InventoryGui gui = InventoryGui.instance;
            // The armour and weight panels are looked up so they can be hidden for the test and
            // shown again in finally.
            Transform armor = gui.m_player.Find("Armor"), weight = gui.m_player.Find("Weight");
            Container chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), new Vector3(-7f, 0f, 9f), Quaternion.identity).GetComponent<Container>();
            chest.gameObject.SetActive(true);
            try
            {
                Set(Cfg.ChestIgnoreOn, true);
                // Without the armour and weight panels to copy, the box stands above the container panel.
                armor.gameObject.SetActive(false);
                weight.gameObject.SetActive(false);
                // Opening the chest's window draws the box, and the ZDO flag starts false.
                gui.Show(chest, 1);
                HostSession.Frames(2);
                ZDO z = chest.GetComponent<ZNetView>().GetZDO();
                Assert.False(z.GetBool(ChestIgnore.Key, false));

                // Two clicks on the box's centre flip the flag to true on the first pass and back
                // to false on the second.
                for (int n = 0; n < 2; n++)
                {
                    int at = GuiLog.Controls.FindLastIndex(c => c.Text == T("chest_ignore_box"));
                    Assert.True(at >= 0);
                    GuiLog.Click(GuiLog.RectOf(at).center);
                    HostSession.Frames(2);
                    Assert.Equal(n == 0, z.GetBool(ChestIgnore.Key, false));
                }
            }
            finally
            {
                gui.Hide();
                armor.gameObject.SetActive(true);
                weight.gameObject.SetActive(true);
                // In finally the window is hidden, both panels come back and the chest is removed,
                // even when an assertion failed.
                Loaded.Gone(chest);
            }
        }

        /// <summary>
        /// With the armour panel present, the lock panel UQ_Ignore is used and the drawn box is
        /// not.
        /// </summary>
        [Fact]
        public void ChestIgnore_TheLockBesideTheArmourPanelTogglesTheFlagOfTheOpenChest()
        {
            Loaded.Ensure();
            InventoryGui gui = InventoryGui.instance;
            Container chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), new Vector3(-7f, 0f, 11f), Quaternion.identity).GetComponent<Container>();
            chest.gameObject.SetActive(true);
            try
            {
                Set(Cfg.ChestIgnoreOn, true);
                gui.Show(chest, 1);
                HostSession.Frames(2);
                ZDO z = chest.GetComponent<ZNetView>().GetZDO();
                Transform lockPanel = gui.m_player.Find("UQ_Ignore");
                // The lock panel must exist and be active, and the fallback box must not be drawn
                // as well.
                Assert.True(lockPanel != null && lockPanel.gameObject.activeSelf);
                Assert.False(Drawn(T("chest_ignore_box")));

                for (int n = 0; n < 2; n++)
                {
                    Assert.True(QolUi.ScreenRect(lockPanel, out Rect at));
                    // The click lands 4 px inside the right edge of the lock's screen rect, at
                    // half its height, and flips the flag to true and then back to false.
                    GuiLog.Click(new Vector2(at.xMax - 4f, at.center.y));
                    HostSession.Frames(2);
                    Assert.Equal(n == 0, z.GetBool(ChestIgnore.Key, false));
                }
            }
            finally
            {
                gui.Hide();
                // The window is hidden and the chest removed in finally, so later tests get a
                // closed inventory.
                Loaded.Gone(chest);
            }
        }
    }
}
