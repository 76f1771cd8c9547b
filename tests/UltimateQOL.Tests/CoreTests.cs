using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace UltimateQOL.Tests
{
    /// <summary>Area "core": settings sync, server rules, notices, fixes and the shared helpers.</summary>
    public sealed class CoreTests : IDisposable
    {
        /// <summary>
        /// Routed RPC names the tests capture or invoke. The full snapshot goes to a joining
        /// player, a delta carries one host edit, a set carries a change request, a hello is the
        /// client's repeated ask, and an ack is the client's answer in the kick test.
        /// </summary>
        private const string RpcFull = "Cynotix.UQ.CfgFull";
        private const string RpcDelta = "Cynotix.UQ.CfgDelta";
        private const string RpcSet = "Cynotix.UQ.CfgSet";
        private const string RpcHello = "Cynotix.UQ.CfgHello";
        private const string RpcAck = "Cynotix.UQ.CfgAck";
        private const long ServerUid = 4242L;

        /// <summary>
        /// Each entry pairs a setting with its value before the test touched it. Dispose walks the
        /// list from the end, so a setting set twice ends at its first value. Set(X, 1) then Set(X,
        /// 2) records (X, old) and (X, 1); restoring in reverse writes 1, then old.
        /// </summary>
        private readonly List<KeyValuePair<Setting, object>> _restore = new List<KeyValuePair<Setting, object>>();
        /// <summary>
        /// Peers made by Join, disconnected in Dispose.
        /// </summary>
        private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
        /// <summary>
        /// Objects made by the helpers, destroyed in Dispose; entries already destroyed by a test
        /// are skipped by the null check.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();

        public CoreTests()
        {
            // xUnit builds a new instance for every test, so Loaded.Ensure runs before each one.
            Loaded.Ensure();
        }

        public void Dispose()
        {
            // Server mode comes back first, so the disconnects and the session reset run in the
            // role every test starts from.
            ZNet.m_isServer = true;
            foreach (ZNetPeer p in _peers) ZNet.instance.Disconnect(p);
            // Removes the admin entries the tests added. Join builds every host as lower-cased
            // name plus "-core", and the master line in the request test ends the same way.
            ZNet.instance.m_adminList.m_list.RemoveAll(h => h.EndsWith("-core", StringComparison.Ordinal));
            // Restores in reverse order, as described at the field.
            for (int i = _restore.Count - 1; i >= 0; i--) _restore[i].Key.Entry.BoxedValue = _restore[i].Value;
            foreach (GameObject go in _made) if (go != null) UnityEngine.Object.Destroy(go);
            // Clears the client session state that the tests and AsClient build up. That includes
            // server values and the once-per-session version notice.
            ConfigSync.ResetSession();
            Terminal.m_cheat = false;
            // Several tests change the frame step to cover seconds in fewer frames; 0.02 is the
            // step the other tests assume.
            Time.frameStep = 0.02f;
            // Unity's Destroy takes effect at the end of a frame, so two frames let the destroys
            // and disconnects above finish before the next test.
            HostSession.Frames(2);
        }

        // Sets a setting the way an edit of the .cfg file does; put back after the test.
        private void Set(Setting s, object value)
        {
            // The earlier value is recorded before the write. Writing BoxedValue goes through the
            // config entry, so change handlers fire; the delta test relies on this to capture the
            // broadcast.
            _restore.Add(new KeyValuePair<Setting, object>(s, s.Entry.BoxedValue));
            s.Entry.BoxedValue = value;
        }

        // A player's game connecting to this server over the network stand-in; its peer on the server.
        private ZNetPeer Join(string name, long uid, bool admin)
        {
            // This host string is what the admin list is matched against and what Dispose later
            // strips.
            string host = name.ToLowerInvariant() + "-core";
            if (admin) ZNet.instance.m_adminList.Add(host);
            // The server end becomes an incoming connection on ZNet. The client end is driven by
            // the remote ZRpc from Loaded.Remote.
            ZLoopbackSocket.CreatePair("server", host, out ZLoopbackSocket serverEnd, out ZLoopbackSocket clientEnd);
            ZNetPeer peer = ZNet.instance.Connect(serverEnd);
            _peers.Add(peer);
            ZRpc client = Loaded.Remote(clientEnd);
            // Starts at -1 so a failed join can tell "no Error RPC came" from a real error code
            // the server sent.
            int error = -1;
            client.Register<int>("Error", (rpc, e) => error = e);
            ZPackage info = new ZPackage();
            // The PeerInfo fields in the order the server reads them: uid, game version, network
            // version, position, player name, then an empty string.
            info.Write(uid); info.Write(ZNet.c_version); info.Write(ZNet.c_networkVersion); info.Write(Vector3.zero); info.Write(name); info.Write("");
            client.Invoke("PeerInfo", info);
            // Two host frames let the server handle PeerInfo; the client update then processes the
            // server's replies before readiness is checked.
            HostSession.Frames(2);
            client.Update(0.02f);
            Assert.True(peer.IsReady(), name + " could not join: error " + error + ", players " + ZNet.instance.GetNrOfPlayers());
            return peer;
        }

        // This game as a client of the server ServerUid, for the length of act.
        private static void AsClient(Action act)
        {
            ZLoopbackSocket.CreatePair("me", "server", out ZLoopbackSocket a, out ZLoopbackSocket b);
            ZNetPeer server = new ZNetPeer(a, true) { m_uid = ServerUid, m_playerName = "Server" };
            // The game now counts as a client, which is what makes client-side code paths in
            // ConfigSync and elsewhere run.
            ZNet.m_isServer = false;
            ZNet.instance.m_peers.Add(server);
            ZRoutedRpc.instance.AddPeer(server);
            Loaded.Remote(b);
            // What the ZNet.OnDestroy patch does when the host's session ends, and the ZNet.Awake patch when a client
            // session starts.
            MgRole role = Management.LocalRole;
            // Role and LocalTrusted are saved because ResetClient clears them; the finally gives
            // the host its values back.
            bool trusted = Management.LocalTrusted;
            Management.ResetClient();
            ConfigSync.ResetSession();
            try { act(); }
            finally
            {
                Management.LocalRole = role;
                Management.LocalTrusted = trusted;
                ZNet.instance.m_peers.Remove(server);
                ZRoutedRpc.instance.RemovePeer(server);
                a.Close();
                ZNet.m_isServer = true;
            }
        }

        private static void FromServer(string rpc, ZPackage pkg)
        {
            // Rewinds first: a captured package may already have been read, and several tests send
            // the same package twice.
            pkg.SetPos(0);
            ZRoutedRpc.instance.InvokeRoutedRPCAs(ServerUid, ZNet.GetUID(), rpc, pkg);
        }

        private static string LogOf(Action act)
        {
            // Console output is redirected to a buffer for the length of act and restored in the
            // finally even if act throws. The function returns everything written meanwhile.
            TextWriter was = System.Console.Out;
            StringWriter w = new StringWriter();
            System.Console.SetOut(w);
            try { act(); }
            finally { System.Console.SetOut(was); }
            return w.ToString();
        }

        // ---------------------------------------------------------------- 1. settings sync

        [Fact]
        public void Sync_JoiningPlayerGetsTheServersValues_AdminsChangeIsAppliedAndSaved_NonAdminsRefused()
        {
            // The server value is set before the join, so the snapshot the joining admin gets
            // carries 31; exactly one snapshot is expected.
            Set(Cfg.StorageRange, 31f);
            ZNetPeer astrid = null;
            List<ZPackage> full = Loaded.Capture(RpcFull, () => astrid = Join("Astrid", 71001, true));
            Assert.Single(full);

            // On the player's side: its own file says 12, the server's snapshot says 31 and that it is an admin.
            Cfg.StorageRange.Entry.BoxedValue = 12f;
            // The request package the admin's client sends, captured so it can be replayed on the
            // server afterwards.
            List<ZPackage> set = null;
            AsClient(() =>
            {
                // Before any snapshot the client may not edit, even though it will turn out to be
                // an admin.
                Assert.False(ConfigSync.LocalCanEdit);
                // After the snapshot, the server's 31 shadows the local 12, and the admin flag
                // from the snapshot grants edit rights.
                FromServer(RpcFull, full[0]);
                Assert.Equal(31f, Cfg.StorageRange.Value);
                Assert.True(ConfigSync.ServerSaysAdmin && ConfigSync.LocalCanEdit);
                // A positive return means the request went to the server; exactly one set package
                // is captured.
                set = Loaded.Capture(RpcSet, () => Assert.True(ConfigSync.RequestChange(Cfg.StorageRange, 44f) > 0));
            });
            Assert.Single(set);
            // Back on the server side, the session reset drops the server values, so the local
            // file's 12 shows again.
            ConfigSync.ResetSession();
            Assert.Equal(12f, Cfg.StorageRange.Value);

            // On the server: the admin's request is applied, written to the .cfg and logged.
            set[0].SetPos(0);
            // Replays the captured request as if the admin's peer sent it; the log capture catches
            // the change line.
            string log = LogOf(() => ZRoutedRpc.instance.InvokeRoutedRPCAs(astrid.m_uid, ZNet.GetUID(), RpcSet, set[0]));
            Assert.Equal(44f, Cfg.StorageRange.Value);
            // The change is written to the .cfg file and logged with old and new value, 12 -> 44,
            // since the entry held 12 when the request arrived.
            Assert.Contains("StorageRange = 44", File.ReadAllText(Plugin.Instance.Config.ConfigFilePath));
            Assert.Contains("Admin 'Astrid' changed 1 - Storage/StorageRange: 12 -> 44", log);

            // The same request from a player who is no admin is refused.
            ZNetPeer bjorn = Join("Bjorn", 71002, false);
            // Back to 12 so that a refusal is visible as an unchanged value.
            Cfg.StorageRange.Entry.BoxedValue = 12f;
            // The same package is rewound and replayed from the non-admin's uid.
            set[0].SetPos(0);
            log = LogOf(() => ZRoutedRpc.instance.InvokeRoutedRPCAs(bjorn.m_uid, ZNet.GetUID(), RpcSet, set[0]));
            Assert.Equal(12f, Cfg.StorageRange.Value);
            Assert.Contains("Refused a settings change from 'Bjorn'", log);
        }

        /// <summary>
        /// The first check runs with the file saying true: before any snapshot the client reads
        /// false for this world rule, and after the reset the host reads its file again.
        /// </summary>
        [Fact]
        public void Sync_HostsEditIsBroadcast_PersonalSettingsNeverTravel_WorldRulesUseTheDefaultUntilTheServerSpeaks()
        {
            // A world rule read on a client before any snapshot: the default, not this machine's file.
            Set(Cfg.TombOwnerOnly, true);
            AsClient(() => Assert.False(Cfg.TombOwnerOnly.Value));
            ConfigSync.ResetSession();
            Assert.True(Cfg.TombOwnerOnly.Value);

            // The host's edit goes out as a delta; a personal setting's does not.
            List<ZPackage> delta = Loaded.Capture(RpcDelta, () => Set(Cfg.StorageRange, 37f));
            Assert.Single(delta);
            Assert.Empty(Loaded.Capture(RpcDelta, () => Set(Cfg.PanelKey, "F4")));
            // Strings written into a ZPackage sit in the byte array as UTF-8, so a text search of
            // the raw array shows which keys a snapshot holds.
            List<ZPackage> full = Loaded.Capture(RpcFull, () => Join("Dagny", 71003, false));
            full[0].SetPos(0);
            string snapshot = System.Text.Encoding.UTF8.GetString(full[0].GetArray());
            Assert.Contains(Cfg.StorageRange.Key, snapshot);
            Assert.DoesNotContain(Cfg.PanelKey.Key, snapshot);

            // The local file holds 5, so the 37 read afterwards can only come from the delta.
            Cfg.StorageRange.Entry.BoxedValue = 5f;
            AsClient(() =>
            {
                // The delta sets the value but brings no admin flag; only a snapshot carries that.
                FromServer(RpcDelta, delta[0]);
                // A delta alone does not give edit rights, and a snapshot's personal value never lands.
                Assert.Equal(37f, Cfg.StorageRange.Value);
                Assert.False(ConfigSync.ServerSaysAdmin);
                // The snapshot is applied, yet the personal setting keeps the locally set F4 and
                // gets no server value.
                FromServer(RpcFull, full[0]);
                Assert.Equal("F4", Cfg.PanelKey.Entry.BoxedValue);
                Assert.False(Cfg.PanelKey.HasServerValue);
                // A non-admin client's change is not sent; a personal one is applied at home at once.
                Assert.Equal(-1, ConfigSync.RequestChange(Cfg.StorageRange, 8f));
                Assert.Equal(0, ConfigSync.RequestChange(Cfg.PanelKey, "F6"));
                Assert.Equal("F6", Cfg.PanelKey.Entry.BoxedValue);
            });
        }

        [Fact]
        public void Sync_ClientAsksAgainAt4_10_16_45Seconds_ThenStops()
        {
            // Half-second frames: 130 frames are 65 s. Asks at 4, 10, 16 and 45 s give four hellos
            // and none up to 65 s.
            Time.frameStep = 0.5f;
            List<ZPackage> hellos = null;
            AsClient(() => hellos = Loaded.Capture(RpcHello, () => HostSession.Frames(130)));
            Assert.Equal(4, hellos.Count);
        }

        [Fact]
        public void Sync_PortalRulesExcludeEachOther_BadPacketsChangeNothing()
        {
            // This game is the server, so RequestChange applies at once. Turning either portal
            // rule on turns the other off, checked in both directions.
            Set(Cfg.BgPortal, true);
            Set(Cfg.BgPortalAll, false);
            ConfigSync.RequestChange(Cfg.BgPortalAll, true);
            Assert.True(Cfg.BgPortalAll.Value);
            Assert.False(Cfg.BgPortal.Value);
            ConfigSync.RequestChange(Cfg.BgPortal, true);
            Assert.True(Cfg.BgPortal.Value);
            Assert.False(Cfg.BgPortalAll.Value);

            // A truncated snapshot changes no setting; one of another protocol leaves the client read-only.
            Set(Cfg.StorageRange, 9f);
            // The header says two entries follow but only one is written, so reading runs out. No
            // value from it lands, 40 included, and the server is not marked as having the mod.
            ZPackage cut = new ZPackage();
            cut.Write(2); cut.Write(Plugin.Version); cut.Write(true); cut.Write(2);
            cut.Write(Cfg.StorageRange.Key); cut.Write((byte)3); cut.Write(40f);
            ZPackage other = new ZPackage();
            // A package whose first int is 3 instead of 2. The client still does not count the
            // server as having the mod and stays read-only.
            other.Write(3);
            AsClient(() =>
            {
                FromServer(RpcFull, cut);
                Assert.Equal(9f, Cfg.StorageRange.Value);
                Assert.False(ConfigSync.ServerHasMod);
                FromServer(RpcFull, other);
                Assert.False(ConfigSync.ServerHasMod);
                Assert.False(ConfigSync.LocalCanEdit);
            });
        }

        // ---------------------------------------------------------------- 2. players without the mod

        [Fact]
        public void Kick_APlayerWithoutTheModIsDisconnectedAfter30s_AnAckingOneAndAnAdminStay()
        {
            // Three players join: one sends nothing, one sends an ack, one is an admin.
            // Half-second frames make 70 frames 35 s, past the 30 s limit; only the silent
            // non-admin is gone.
            Set(Cfg.KickWithoutMod, true);
            ZNetPeer plain = Join("Egil", 71011, false);
            ZNetPeer modded = Join("Frida", 71012, false);
            ZNetPeer admin = Join("Gorm", 71013, true);
            ZPackage ack = new ZPackage();
            ack.Write(2);
            ZRoutedRpc.instance.InvokeRoutedRPCAs(modded.m_uid, ZNet.GetUID(), RpcAck, ack);
            Time.frameStep = 0.5f;
            HostSession.Frames(70);
            List<ZNetPeer> peers = ZNet.instance.GetPeers();
            Assert.DoesNotContain(plain, peers);
            Assert.Contains(modded, peers);
            Assert.Contains(admin, peers);
        }

        [Fact]
        public void Kick_WithBothSwitchesOffNobodyIsDisconnected()
        {
            // Both switches off: after the same 35 s a player who never acked is still connected.
            Set(Cfg.KickWithoutMod, false);
            Set(Cfg.MgModCheck, false);
            ZNetPeer plain = Join("Hakon", 71014, false);
            Time.frameStep = 0.5f;
            HostSession.Frames(70);
            Assert.Contains(plain, ZNet.instance.GetPeers());
        }

        // ---------------------------------------------------------------- 3. version notice

        [Fact]
        public void VersionNotice_AnotherServerVersionGivesOneCentreMessageAndALine()
        {
            // Left-side notices are off, so messages go through MessageHud and its shown list,
            // which the test counts.
            Set(Cfg.LeftSideNotifications, false);
            ZPackage full = new ZPackage();
            // A snapshot header whose version string differs from Plugin.Version.
            full.Write(2); full.Write("1.0.9"); full.Write(false); full.Write(0);
            string text = Translation.T("ver_mismatch", "1.0.9", Plugin.Version);
            // Earlier tests may have shown the same text, so only the growth of the count is
            // checked.
            int before = MessageHud.instance.m_shown.Count(m => m == text);
            AsClient(() =>
            {
                FromServer(RpcFull, full);
                FromServer(RpcFull, full);
                Assert.True(ConfigSync.ServerHasMod);
            });
            // The count grows by 2 although the snapshot arrived twice. The test name attributes
            // this to one centre message and one line, not one message per snapshot.
            HostSession.Frames(3);
            Assert.Equal(before + 2, MessageHud.instance.m_shown.Count(m => m == text));
        }

        [Fact]
        public void VersionNotice_AnotherProtocolShowsAnUnknownVersionAndStaysReadOnly()
        {
            Set(Cfg.LeftSideNotifications, false);
            ZPackage full = new ZPackage();
            // First int 99 and no further fields: the notice names the server version "?" rather
            // than reading "2.0.0", and the client stays read-only.
            full.Write(99); full.Write("2.0.0");
            string text = Translation.T("ver_mismatch", "?", Plugin.Version);
            int before = MessageHud.instance.m_shown.Count(m => m == text);
            AsClient(() =>
            {
                FromServer(RpcFull, full);
                Assert.False(ConfigSync.LocalCanEdit);
            });
            HostSession.Frames(3);
            Assert.Equal(before + 2, MessageHud.instance.m_shown.Count(m => m == text));
        }

        // ---------------------------------------------------------------- 4. support report and action log

        [Fact]
        public void Diag_AClientsReportGetsTheServersPart_OnlyAdminsGetTheServerWarnings()
        {
            // Logged on the server, so it belongs to the server warnings in the report.
            Plugin.Warn("core test warning");
            ZNetPeer admin = Join("Ingrid", 71021, true);
            ZNetPeer plain = Join("Jarl", 71022, false);
            ZPackage ask = new ZPackage();
            // Both requests carry the same int 1. A reply starts with an int, skipped below, then
            // the server's text part.
            ask.Write(1);
            List<ZPackage> toAdmin = Loaded.Capture(Diag.RpcRes, () => ZRoutedRpc.instance.InvokeRoutedRPCAs(admin.m_uid, ZNet.GetUID(), Diag.RpcReq, ask));
            ask.SetPos(0);
            List<ZPackage> toPlain = Loaded.Capture(Diag.RpcRes, () => ZRoutedRpc.instance.InvokeRoutedRPCAs(plain.m_uid, ZNet.GetUID(), Diag.RpcReq, ask));
            toAdmin[0].SetPos(0); toAdmin[0].ReadInt();
            toPlain[0].SetPos(0); toPlain[0].ReadInt();
            Assert.Contains("core test warning", toAdmin[0].ReadString());
            string plainPart = toPlain[0].ReadString();
            Assert.DoesNotContain("core test warning", plainPart);
            // A non-admin's part leaves the warnings out and says why.
            Assert.Contains("(server warnings are only sent to admins)", plainPart);

            // The client: its report is printed at once, the server's part is added when it comes.
            string path = Path.Combine(BepInEx.Paths.ConfigPath, "UltimateQOL_check.txt");
            ZPackage full = new ZPackage();
            // A snapshot that marks the server as having the mod, so the check command also asks
            // the server for its part.
            full.Write(2); full.Write(Plugin.Version); full.Write(false); full.Write(0);
            global::Console console = global::Console.instance;
            AsClient(() =>
            {
                FromServer(RpcFull, full);
                // The check command sends exactly one request and first prints the waiting line;
                // the server's reply then prints the added line.
                List<ZPackage> asked = Loaded.Capture(Diag.RpcReq, () => HostSession.Command(Plugin.CheckCommand));
                Assert.Single(asked);
                Assert.Equal(Translation.T("diag_server_wait"), console.m_chatBuffer.Last());
                FromServer(Diag.RpcRes, toPlain[0]);
                Assert.Equal(Translation.T("diag_server_added"), console.m_chatBuffer.Last());
            });
            // The report file is polled for up to 200 tries of 10 ms, about 2 s, until it holds
            // the server section.
            for (int i = 0; i < 200 && !(File.Exists(path) && File.ReadAllText(path).Contains("---- SERVER ----")); i++) System.Threading.Thread.Sleep(10);
            Assert.Contains("---- SERVER ----", File.ReadAllText(path));
        }

        [Fact]
        public void ActionLog_RecordsInventoryChangesIntoTheReport_OffRemovesItsHooks()
        {
            global::Console console = global::Console.instance;
            Inventory inv = Player.m_localPlayer.GetInventory();
            GameObject wood = ZNetScene.instance.GetPrefab("Wood");
            try
            {
                // Logging on prints its line. Adding three wood to the player's own inventory must
                // show as an inventory entry in the appended report, with no "not possible" note.
                HostSession.Command("ultimateqol_log on");
                Assert.Equal(Translation.T("alog_on"), console.m_chatBuffer.Last());
                inv.AddItem(wood, 3);
                System.Text.StringBuilder b = new System.Text.StringBuilder();
                ActionLog.Append(b);
                Assert.Contains("inv | AddItem own inventory", b.ToString());
                Assert.DoesNotContain("not possible", b.ToString());
            }
            finally { HostSession.Command("ultimateqol_log off"); }
            Assert.False(ActionLog.On);
            // Off removes every Harmony patch owned by ActionLogHooks.OwnerId from every patched
            // method.
            Assert.DoesNotContain(HarmonyLib.Harmony.GetAllPatchedMethods(),
                m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Contains(ActionLogHooks.OwnerId));
            // Takes back the wood the test added.
            inv.RemoveItem("$item_wood", 3);
        }

        // ---------------------------------------------------------------- 5. blocked console commands

        [Fact]
        public void BlockedCommand_IsRefusedAndHidden_AdminWithCheatsIsExempt()
        {
            // The list mixes spaces, a leading slash and an entry with an argument. The checks
            // below show that plain "spawn" ends up blocked.
            Set(Cfg.BlockedCommands, "printseeds, /Spawn ,spawn x");
            global::Console console = global::Console.instance;
            // A blocked spawn creates no item drop: the count of ItemDrop objects is the same
            // before and after.
            int items = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Length;
            HostSession.Command("spawn Wood");
            Assert.Equal(Translation.T("bc_blocked", "spawn"), console.m_chatBuffer.Last());
            Assert.Equal(items, UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Length);
            // The blocked command is also missing from the rebuilt command list.
            console.updateCommandList();
            Assert.DoesNotContain("spawn", console.m_commandList);

            // With devcommands on, this host is exempt and the command is listed again; Dispose
            // switches cheats back off.
            HostSession.Command("devcommands");
            console.updateCommandList();
            Assert.Contains("spawn", console.m_commandList);
            // Parse trims, drops a leading slash, lower-cases, drops duplicates, and drops entries
            // that hold a space or are empty. "kill, /God ,god,spawn x,," therefore yields kill
            // and god.
            Assert.Equal(new List<string> { "kill", "god" }, CommandBlock.Parse("kill, /God ,god,spawn x,,"));
        }
        // ---------------------------------------------------------------- 6. developer commands for admins

        [Fact]
        public void DevCommands_OtherAdminsGetOnlyReleasedCheats_AllSwitchGivesEverything()
        {
            // The first command adds 1 and the second adds 10, so the total shows which ran: 1
            // means the first only, 11 means both once each.
            int ran = 0;
            new Terminal.ConsoleCommand("core_cheat", "", a => ran++, true);
            new Terminal.ConsoleCommand("core_cheat2", "", a => ran += 10, true);
            global::Console console = global::Console.instance;
            try
            {
                // The released name differs in case from the command, yet running it is allowed
                // below, so release is matched without regard to case.
                Set(Cfg.AdminAllowedCommands, "Core_Cheat");
                // Two snapshots are captured: one from a join while only one cheat is released,
                // one from a join after the all-commands switch is on.
                List<ZPackage> full = Loaded.Capture(RpcFull, () => Join("Knut", 71031, true));
                Set(Cfg.DevAllCommands, true);
                List<ZPackage> all = Loaded.Capture(RpcFull, () => Join("Leif", 71032, true));
                // Cheats are switched on before acting as client. A snapshot alone gives nothing,
                // as the second block shows.
                HostSession.Command("devcommands");
                AsClient(() =>
                {
                    FromServer(RpcFull, full[0]);
                    HostSession.Command("core_cheat");
                    HostSession.Command("core_cheat2");
                    Assert.Equal(1, ran);
                    // The unreleased cheat is refused with the not-released message instead of
                    // running.
                    Assert.Equal(Translation.T("dv_not_released", "core_cheat2"), console.m_chatBuffer.Last());
                    FromServer(RpcFull, all[0]);
                    HostSession.Command("core_cheat2");
                    Assert.Equal(11, ran);
                });
                // Without devcommands typed, nothing is given.
                HostSession.Command("devcommands");
                AsClient(() =>
                {
                    FromServer(RpcFull, all[0]);
                    HostSession.Command("core_cheat2");
                    Assert.Equal(11, ran);
                });
            }
            finally
            {
                // The two test commands are taken out of the global command table again.
                Terminal.commands.Remove("core_cheat");
                Terminal.commands.Remove("core_cheat2");
            }
        }

        [Fact]
        public void DevCommands_InTheHostsOwnGameDevcommandsSwitchOnByThemselves()
        {
            // With the switch on, cheats turn on by themselves within 60 frames, 1.2 s at the
            // default step.
            Terminal.m_cheat = false;
            Set(Cfg.DevAutoLocal, true);
            HostSession.Frames(60);
            Assert.True(Terminal.m_cheat);
        }

        // ---------------------------------------------------------------- 7. achievements and tombstones

        [Fact]
        public void Achievements_DevcommandsAloneNoLongerCount_RealCheatsDo_AnywaySwitchAllows()
        {
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            // The profile's cheat flag is saved and restored in the finally, since the test sets
            // it.
            bool used = profile.m_usedCheats;
            HostSession.Command("devcommands");
            try
            {
                // Right after devcommands, achievements are blocked until the allowed switch is
                // on. A real cheat use blocks them again, and only the anyway switch then lets
                // them through.
                Assert.False(Achievements.CanGetAchievements());
                Set(Cfg.AchievementsAllowed, true);
                Assert.True(Achievements.CanGetAchievements());
                profile.m_usedCheats = true;
                HostSession.Frames(1);
                Assert.False(Achievements.CanGetAchievements());
                Set(Cfg.AchievementsAnyway, true);
                Assert.True(Achievements.CanGetAchievements());
            }
            finally { profile.m_usedCheats = used; }
        }

        private TombStone Tomb(Vector3 at, long owner)
        {
            // A tombstone instance at a point, tracked for teardown and given an owner id through
            // Setup.
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player_tombstone"), at, Quaternion.identity);
            _made.Add(go);
            TombStone t = go.GetComponent<TombStone>();
            t.Setup("someone", owner);
            return t;
        }

        [Fact]
        public void Tombstone_OnlyTheOwnerOpensIt_EmptyingItRemovesTheNearestDeathPinWithin12m()
        {
            long me = Game.instance.GetPlayerProfile().GetPlayerID();
            Set(Cfg.TombOwnerOnly, true);
            Set(Cfg.TombClearsPin, true);
            TombStone mine = Tomb(new Vector3(700f, 0f, 700f), me);
            Container box = mine.GetComponent<Container>();
            // The owner may open it and any other id may not.
            Assert.True(box.CheckAccess(me));
            Assert.False(box.CheckAccess(me + 1));
            // A grave without a recorded owner keeps the game's answer.
            Assert.True(Tomb(new Vector3(720f, 0f, 700f), 0L).GetComponent<Container>().CheckAccess(me + 1));

            Minimap map = Minimap.instance;
            // Three death pins around the grave at (700, 0, 700). "nearer" is about 1.4 m off,
            // "near" is 3 m off across the ground but 40 m higher, and "far" is 14 m off. Emptying
            // removes only "nearer": one pin, the nearest, and "far" is beyond 12 m anyway.
            Minimap.PinData near = map.AddPin(new Vector3(703f, 40f, 700f), Minimap.PinType.Death, "", true, false);
            Minimap.PinData nearer = map.AddPin(new Vector3(701f, 0f, 701f), Minimap.PinType.Death, "", true, false);
            Minimap.PinData far = map.AddPin(new Vector3(714f, 0f, 700f), Minimap.PinType.Death, "", true, false);
            try
            {
                // Moves the player 2 m from the grave and uses it, emptying it; Unity's null
                // comparison then shows the grave destroyed.
                Loaded.MovePlayer(new Vector3(700f, 0f, 698f));
                Loaded.Use(mine);
                Assert.True(mine == null);
                Assert.DoesNotContain(nearer, map.m_pins);
                Assert.Contains(near, map.m_pins);
                Assert.Contains(far, map.m_pins);
            }
            finally
            {
                // The pins are removed in a finally whether or not the checks passed.
                map.RemovePin(near);
                map.RemovePin(nearer);
                map.RemovePin(far);
            }
        }

        // ---------------------------------------------------------------- 8. left-side notifications

        private static bool Drawn(string text)
        {
            // True when any left-side control's text contains the given text; controls without
            // text are skipped.
            foreach (var c in GuiLog.Controls) if (c.Text != null && c.Text.Contains(text)) return true;
            return false;
        }

        [Fact]
        public void Notices_TopLeftMessagesQueueOnTheLeft_OldestGoesFirst_CentreMessagesStay()
        {
            // At most two left-side notices at a time.
            Set(Cfg.LeftSideNotifications, true);
            Set(Cfg.NotificationMax, 2);
            MessageHud hud = MessageHud.instance;
            int shown = hud.m_shown.Count;
            // A top-left message with amount 3 is drawn as "x3". A message of only spaces shows
            // nothing, and neither message reaches the HUD's shown list.
            hud.ShowMessage(MessageHud.MessageType.TopLeft, "Core apple", 3);
            hud.ShowMessage(MessageHud.MessageType.TopLeft, "   ", 1);
            HostSession.Frames(1);
            Assert.True(Drawn("Core apple x3"));
            Assert.Equal(shown, hud.m_shown.Count);

            // Two more top-left messages push the oldest out under the limit of two. A centre
            // message still goes through the HUD and adds one entry to its shown list.
            hud.ShowMessage(MessageHud.MessageType.TopLeft, "Core pear", 1);
            hud.ShowMessage(MessageHud.MessageType.TopLeft, "Core plum", 1);
            hud.ShowMessage(MessageHud.MessageType.Center, "Core centre", 1);
            HostSession.Frames(1);
            Assert.False(Drawn("Core apple"));
            Assert.True(Drawn("Core pear") && Drawn("Core plum"));
            Assert.Equal(shown + 1, hud.m_shown.Count);

            // They fade out after their seconds.
            Time.frameStep = 1f;
            HostSession.Frames(32);
            Assert.False(Drawn("Core plum"));
        }

        // ---------------------------------------------------------------- 9. game fixes

        [Fact]
        public void Fixes_WhileTeleportingEffectsAndTheGuardianPowerCooldownStandStill()
        {
            // Sixty frames at 0.02 let the setting take effect. The test then adds a 100 s status
            // effect and sets a 50 s guardian power cooldown.
            Set(Cfg.FxTravelPause, true);
            HostSession.Frames(60);
            Player me = Player.m_localPlayer;
            StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = "core_travel";
            se.m_ttl = 100f;
            StatusEffect running = me.GetSEMan().AddStatusEffect(se);
            me.m_guardianPowerCooldown = 50f;
            try
            {
                // Teleports to the current position. After 80 frames, 1.6 s, the player is still
                // teleporting while effect time and cooldown have barely moved.
                Assert.True(me.TeleportTo(me.transform.position, me.transform.rotation, true));
                HostSession.Frames(80);
                Assert.True(me.IsTeleporting());
                Assert.True(running.m_time < 0.1f);
                Assert.True(me.m_guardianPowerCooldown > 49.9f);
                // After 60 more frames the teleport is over, and both the effect timer and the
                // cooldown run again.
                HostSession.Frames(60);
                Assert.False(me.IsTeleporting());
                Assert.True(running.m_time > 0.5f);
                Assert.True(me.m_guardianPowerCooldown < 49.5f);
            }
            finally
            {
                // Removes the test effect and clears the cooldown whatever the outcome.
                me.GetSEMan().m_statusEffects.Remove(running);
                me.m_guardianPowerCooldown = 0f;
            }
        }

        // An effect area of the given kind with a 1 m sphere, listing the local player as standing in it.
        private EffectArea Area(Vector3 at, EffectArea.Type type)
        {
            // The object is built inactive so the collider and area type are in place before the
            // EffectArea's Unity startup runs on activation. The player is then listed in it by
            // hand.
            GameObject go = new GameObject("core_area");
            _made.Add(go);
            go.SetActive(false);
            go.transform.position = at;
            go.AddComponent<SphereCollider>().radius = 1f;
            EffectArea ea = go.AddComponent<EffectArea>();
            ea.m_type = type;
            go.SetActive(true);
            ea.m_collidedWithCharacter.Add(Player.m_localPlayer);
            return ea;
        }

        private GameObject Made(string name, Vector3 at)
        {
            // An empty named object at a point, tracked for teardown.
            GameObject go = new GameObject(name);
            _made.Add(go);
            go.transform.position = at;
            return go;
        }

        [Fact]
        public void Fixes_LeftoverFireWarmthIsDropped_StationsResolveTheirExtensionsAt3sAnd12sAfterLoad()
        {
            // Steps of 0.1 s make the second counts easy: 12 frames are 1.2 s.
            Set(Cfg.FxWarmth, true);
            Set(Cfg.FxStationRange, true);
            Time.frameStep = 0.1f;
            HostSession.Frames(12);
            Player me = Player.m_localPlayer;
            // The game still lists the player in a fire 40 m away; a fire whose edge is 1 m off and a far base area stay.
            EffectArea far = Area(new Vector3(40f, 0f, 0f), EffectArea.Type.Heat);
            EffectArea near = Area(new Vector3(2f, 0f, 0f), EffectArea.Type.Heat);
            EffectArea home = Area(new Vector3(0f, 0f, 40f), EffectArea.Type.PlayerBase);

            // A workbench loads beside its chopping block; its own extension check is far off (no player near).
            StationExtension block = Made("core_block", new Vector3(-30f, 0f, 0f)).AddComponent<StationExtension>();
            CraftingStation bench = Made("core_bench", new Vector3(-32f, 0f, 0f)).AddComponent<CraftingStation>();
            // The bench starts after one frame. Setting its timer to -100 keeps its own extension
            // check from running soon, so attachments can only come from the timed checks. From
            // here, 12 frames bring it to 1.3 s, 35 more to 4.8 s, 40 more to 8.8 s, and 50 more
            // to 13.8 s.
            HostSession.Frames(1);
            bench.m_updateExtensionTimer = -100f;
            HostSession.Frames(12);
            // At 1.3 s the leftover listing in the fire 40 m away is dropped. The fire 2 m away
            // with a 1 m radius and the far base area stay, and the bench has found nothing yet.
            Assert.DoesNotContain(me, far.m_collidedWithCharacter);
            Assert.Contains(me, near.m_collidedWithCharacter);
            Assert.Contains(me, home.m_collidedWithCharacter);
            Assert.Empty(bench.m_attachedExtensions);

            HostSession.Frames(35);
            // By 4.8 s the check at 3 s has attached the block. The build range then equals the
            // base range plus one level's extra range.
            Assert.Equal(new[] { block }, bench.m_attachedExtensions);
            Assert.Equal(bench.m_rangeBuild + bench.m_extraRangePerLevel, bench.m_buildRange);
            // A second block built later is found by the check at 12 s.
            Made("core_block", new Vector3(-34f, 0f, 0f)).AddComponent<StationExtension>();
            bench.m_updateExtensionTimer = -100f;
            HostSession.Frames(40);
            // At 8.8 s the block built later is still not attached; by 13.8 s the check at 12 s
            // has found it.
            Assert.Single(bench.m_attachedExtensions);
            HostSession.Frames(50);
            Assert.Equal(2, bench.m_attachedExtensions.Count);
        }

        [Fact]
        public void Fixes_GroundDropsMergeOnlyWhenTheNonFishCountIsOverTheLimit()
        {
            // After the switch takes effect, one stone lies alone; the second slot is filled
            // later.
            Set(Cfg.FxGroundFish, true);
            HostSession.Frames(60);
            GameObject stone = ObjectDB.instance.GetItemPrefab("Stone");
            ItemDrop[] pebbles = { UnityEngine.Object.Instantiate(stone, new Vector3(40f, 0f, 40f), Quaternion.identity).GetComponent<ItemDrop>(), null };
            // 201 fish that can be picked up swim nearby: with a second stone beside the first, 203 drops, 2 not fish.
            List<Fish> fish = new List<Fish>();
            for (int i = 0; i < 201; i++)
            {
                GameObject go = Made("core_fish", new Vector3(70f, 0f, 70f));
                go.AddComponent<ItemDrop>();
                fish.Add(go.AddComponent<Fish>());
            }
            // The second stone is dropped beside the first only after the fish exist. Sixty frames
            // later it has not stacked and the first stack is still 1, because just 2 of the 203
            // drops are not fish.
            HostSession.Frames(60);
            pebbles[1] = UnityEngine.Object.Instantiate(stone, new Vector3(41f, 0f, 40f), Quaternion.identity).GetComponent<ItemDrop>();
            HostSession.Frames(60);
            Assert.NotNull(pebbles[1]);
            Assert.False(pebbles[1].m_haveAutoStacked);
            Assert.Equal(1, pebbles[0].m_itemData.m_stack);

            // Without the fish, the 203 drops are not over a threshold of 300, but over 200: the two merge into one.
            foreach (Fish f in fish) f.enabled = false;
            Set(Cfg.FxGroundLimit, 300);
            HostSession.Frames(110);
            Assert.True(pebbles[0] != null && pebbles[1] != null);
            Set(Cfg.FxGroundLimit, 200);
            HostSession.Frames(110);
            // Exactly one stone object is left, and it holds both stones in a stack of 2.
            Assert.True(pebbles[0] == null ^ pebbles[1] == null);
            Assert.Equal(2, (pebbles[0] != null ? pebbles[0] : pebbles[1]).m_itemData.m_stack);
        }

        // ---------------------------------------------------------------- 10. HUD cosmetics

        [Fact]
        public void Hud_StatusEffectsAreScaledAndMoved_BackWhenTheSettingsGoBack()
        {
            Hud hud = Hud.instance;
            Player me = Player.m_localPlayer;
            List<StatusEffect> added = new List<StatusEffect>();
            try
            {
                // Three long-lived effects so the status list has rows to scale and move.
                for (int i = 0; i < 3; i++)
                {
                    StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
                    se.name = "core_row" + i;
                    se.m_ttl = 500f;
                    added.Add(me.GetSEMan().AddStatusEffect(se));
                }
                // Scale 150 becomes a local scale of 1.5, and the offsets become the anchored
                // position of the list root.
                Set(Cfg.StatusScale, 150);
                Set(Cfg.StatusOffsetX, 20);
                Set(Cfg.StatusOffsetY, -10);
                HostSession.Frames(2);
                Assert.Equal(new Vector2(20f, -10f), hud.m_statusEffectListRoot.anchoredPosition);
                Assert.Equal(1.5f, hud.m_statusEffectListRoot.localScale.x, 3);
                // Written directly: these settings were already recorded by Set above, so Dispose
                // still restores their first values.
                Cfg.StatusScale.Entry.BoxedValue = 100;
                Cfg.StatusOffsetX.Entry.BoxedValue = 0;
                Cfg.StatusOffsetY.Entry.BoxedValue = 0;
                HostSession.Frames(2);
                Assert.Equal(Vector2.zero, hud.m_statusEffectListRoot.anchoredPosition);
                Assert.Equal(1f, hud.m_statusEffectListRoot.localScale.x, 3);
            }
            finally
            {
                foreach (StatusEffect se in added) me.GetSEMan().m_statusEffects.Remove(se);
            }
        }

        [Fact]
        public void Hud_TextColourTintsTheStatusRowsButNotTheirTimer_OriginalBackWhenReset()
        {
            Player me = Player.m_localPlayer;
            StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = "core_tint";
            se.m_ttl = 500f;
            // AddStatusEffect's return value is kept, since that instance is the one removed in
            // the finally.
            se = me.GetSEMan().AddStatusEffect(se);
            try
            {
                HostSession.Frames(2);
                Transform row = Hud.instance.m_statusEffectListRoot.GetChild(0);
                TMPro.TMP_Text name = row.Find("Name").GetComponent<TMPro.TMP_Text>();
                TMPro.TMP_Text timer = row.Find("TimeText").GetComponent<TMPro.TMP_Text>();
                // The name colour before tinting, used to check the alpha is kept and that the
                // earlier colour returns later.
                Color was = name.color;
                Set(Cfg.PfHudR, 255);
                Set(Cfg.PfHudG, 0);
                Set(Cfg.PfHudB, 0);
                HostSession.Frames(30);
                // Pure red is applied to the row name with its old alpha and to the guardian power
                // name with alpha 1; the timer text keeps its colour.
                Assert.Equal(new Color(1f, 0f, 0f, was.a), name.color);
                Assert.Equal(was, timer.color);
                Assert.Equal(new Color(1f, 0f, 0f, 1f), Hud.instance.m_gpName.color);
                // The test treats 255/250/240 as the reset colour: after it the row name shows its
                // earlier colour again.
                Cfg.PfHudG.Entry.BoxedValue = 250;
                Cfg.PfHudB.Entry.BoxedValue = 240;
                HostSession.Frames(30);
                Assert.Equal(was, name.color);
            }
            finally { me.GetSEMan().m_statusEffects.Remove(se); }
        }

        [Fact]
        public void Hud_FoodSlotsTakeTheColourOfWhatTheFoodMainlyFills()
        {
            Player me = Player.m_localPlayer;
            // A test item made into food worth 50 health and 10 stamina, so health is what it
            // mainly fills.
            GameObject prefab = HostSession.Item("core_meat", "$item_core_meat", 10, 0.5f);
            _made.Add(prefab);
            ItemDrop.ItemData.SharedData meat = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            meat.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            meat.m_food = 50f;
            meat.m_foodStamina = 10f;
            meat.m_foodBurnTime = 600f;
            Set(Cfg.FoodColors, true);
            Set(Cfg.PoFood, false);
            try
            {
                // After eating it, the first slot's timer takes the health colour at full alpha
                // and its edge object is shown. The second slot stays hidden, as only one food is
                // eaten.
                Assert.True(me.EatFood(prefab.GetComponent<ItemDrop>().m_itemData.Clone()));
                HostSession.Frames(2);
                Color health = FoodHudColors.Health;
                Assert.Equal(new Color(health.r, health.g, health.b, 1f), Hud.instance.m_foodTime[0].color);
                Assert.True(Hud.instance.m_foodIcons[0].transform.parent.Find("uq_food_edge").gameObject.activeSelf);
                Assert.False(Hud.instance.m_foodIcons[1].gameObject.activeSelf);
            }
            finally { me.m_foods.Clear(); }
        }

        // ---------------------------------------------------------------- 11. mod texts and conflicts

        [Fact]
        public void ModTexts_AnAdminsTextIsStoredAndPatchedIntoTheGame_ANonAdminsIsNot()
        {
            // Sixty frames let the switch take effect before the text is sent.
            Set(Cfg.MmOn, true);
            HostSession.Frames(60);
            string file = Path.Combine(ModPaths.Sub("ModTexts"), "English.txt");
            Dictionary<string, ModText> put = new Dictionary<string, ModText> { { "core_word", new ModText { Text = "Core hello" } } };
            try
            {
                // Sent as the host, the text is stored at once, localizes the token, and is
                // written to the language file.
                Assert.True(ModTexts.Send("English", put, false));
                Assert.Equal("Core hello", Localization.instance.Localize("$core_word"));
                Assert.Contains("core_word", File.ReadAllText(file));

                // A player who is no admin sends a text of his own: nothing changes.
                ZNetPeer plain = Join("Olaf", 71051, false);
                put["core_word"] = new ModText { Text = "Core forged" };
                // Captures the package a send produces, then replays it as if the non-admin peer
                // had sent it. The token and the file keep the host's text.
                List<ZPackage> sent = Loaded.Capture(ModTexts.RpcPut, () => ModTexts.Send("English", put, false));
                sent[0].SetPos(0);
                ZRoutedRpc.instance.InvokeRoutedRPCAs(plain.m_uid, ZNet.GetUID(), ModTexts.RpcPut, sent[0]);
                Assert.Equal("Core hello", Localization.instance.Localize("$core_word"));
                Assert.DoesNotContain("Core forged", File.ReadAllText(file));
            }
            finally
            {
                // A null text for the key removes it, so afterwards the token localizes to itself
                // again.
                ModTexts.Send("English", new Dictionary<string, ModText> { { "core_word", null } }, false);
            }
            Assert.Equal("$core_word", Localization.instance.Localize("$core_word"));
        }

        [Fact]
        public void ModCatalog_TheGamesOwnContentIsTheGames_ContentAddedLaterBelongsToAnotherMod()
        {
            // The catalog is rebuilt when the item count changes: read it once first, so the item added below changes it.
            ModCatalog.GroupOf("Boar");
            GameObject troll = new GameObject("core_modtroll");
            // A creature prefab and an item added after the game's own content are put in the
            // scene and item lists, and taken out again in the finally.
            troll.transform.SetParent(HostSession.Prefabs.transform);
            troll.AddComponent<ZNetView>();
            troll.AddComponent<Character>().m_name = "$core_modtroll";
            GameObject gem = HostSession.Item("core_modgem", "$core_modgem", 10, 1f);
            _made.Add(troll);
            _made.Add(gem);
            ZNetScene.instance.m_prefabs.Add(troll);
            ObjectDB.instance.m_items.Add(gem);
            try
            {
                // The game's own creature belongs to the vanilla group. Both additions land in one
                // shared other group. A name found nowhere yields null.
                Assert.Equal(ModCatalog.VanillaId, ModCatalog.GroupOf("Boar").Id);
                ModGroup other = ModCatalog.GroupOf("core_modtroll");
                Assert.Equal(ModCatalog.OtherId, other.Id);
                Assert.Same(other, ModCatalog.GroupOf("core_modgem"));
                Assert.Null(ModCatalog.GroupOf("core_nothing"));
            }
            finally
            {
                ZNetScene.instance.m_prefabs.Remove(troll);
                ObjectDB.instance.m_items.Remove(gem);
            }
        }

        /// <summary>
        /// Empty postfix used as a second owner's patch on a game method.
        /// </summary>
        private static void OtherPostfix() { }

        [Fact]
        public void ModConflicts_AGameMethodAlsoPatchedByAnotherModIsNamedInTheReport()
        {
            // A separate Harmony id patches Player.TakeInput, so that method has patches from this
            // mod and from another owner.
            HarmonyLib.Harmony other = new HarmonyLib.Harmony("core.othermod");
            other.Patch(HarmonyLib.AccessTools.Method(typeof(Player), "TakeInput"),
                postfix: new HarmonyLib.HarmonyMethod(typeof(CoreTests), nameof(OtherPostfix)));
            string path = Path.Combine(BepInEx.Paths.ConfigPath, "UltimateQOL_check.txt");
            try
            {
                // The old report is deleted so waiting for the file to exist means waiting for the
                // new one. After it appears, another 50 ms pass before the file is read.
                File.Delete(path);
                HostSession.Command(Plugin.CheckCommand);
                for (int i = 0; i < 200 && !File.Exists(path); i++) System.Threading.Thread.Sleep(10);
                System.Threading.Thread.Sleep(50);
                Assert.Contains("Player.TakeInput <- core.othermod", File.ReadAllText(path));
                // The conflict list, once refreshed, holds an entry naming the same method.
                ModConflicts.Refresh();
                Assert.Contains(ModConflicts.Get(), e => e.Items.Any(i => i.Method == "Player.TakeInput"));
            }
            finally { other.UnpatchAll("core.othermod"); }
        }

        // ---------------------------------------------------------------- 12. companion mods

        [Fact]
        public void Companions_AbsentModsAreFoundNowhere_WithoutAnError()
        {
            // With none of the companion mods loaded, each reports absent, the hub still returns a
            // view, and a lookup by guid finds nothing. Two frames run as well.
            string log = LogOf(() =>
            {
                Assert.False(EldenCompat.Present);
                Assert.False(BackpacksCompat.Present);
                Assert.False(EpicLootCompat.Present);
                Assert.NotNull(IntegrationHub.Shown(true));
                Assert.Null(IntegrationHub.Find(EldenCompat.Guid));
                HostSession.Frames(2);
            });
            // Neither "Warning" nor "Error" may appear in the captured output.
            Assert.DoesNotContain("Warning", log);
            Assert.DoesNotContain("Error", log);
        }
        // ---------------------------------------------------------------- 13. routed sender guard

        [Fact]
        public void SenderGuard_ARoutedCallClaimingAnotherSenderIsDropped()
        {
            Set(Cfg.RenameContainers, true);
            Set(Cfg.StorageRange, 12f);
            ZNetPeer admin = Join("Magnus", 71041, true);
            ZNetPeer plain = Join("Njal", 71042, false);
            ZPackage set = new ZPackage();
            // A change request for one setting to 45. The same header layout is read in SetStatus,
            // which shows the second int echoed in the reply.
            set.Write(2); set.Write(900); set.Write(1); set.Write(Cfg.StorageRange.Key); set.Write((byte)3); set.Write(45f);

            // Njal's connection carries a call that claims to come from the admin Magnus.
            ZRoutedRpc.RoutedRPCData forged = new ZRoutedRpc.RoutedRPCData
            {
                m_msgID = 1, m_senderPeerID = admin.m_uid, m_targetPeerID = ZNet.GetUID(), m_methodHash = RpcSet.GetStableHashCode()
            };
            ZRpc.Serialize(new object[] { set }, forged.m_parameters);
            ZPackage wire = new ZPackage();
            forged.Serialize(wire);
            wire.SetPos(0);
            ZRoutedRpc.instance.RPC_RoutedRPC(plain.m_rpc, wire);
            Assert.Equal(12f, Cfg.StorageRange.Value);

            // The same call over Magnus's own connection goes through.
            wire.SetPos(0);
            ZRoutedRpc.instance.RPC_RoutedRPC(admin.m_rpc, wire);
            Assert.Equal(45f, Cfg.StorageRange.Value);
        }

        // ---------------------------------------------------------------- 14. input blocked by mod windows

        [Fact]
        public void Input_TheGameTakesNoInputWhileTheSettingsPanelIsOpen()
        {
            Player me = Player.m_localPlayer;
            // Input works before the panel opens, is refused while it is open, and works again
            // after Close and a frame.
            Assert.True(me.TakeInput());
            HostSession.Command(Plugin.PanelCommand);
            HostSession.Frames(1);
            try
            {
                Assert.True(ConfigPanel.IsOpen);
                Assert.False(me.TakeInput());
            }
            finally
            {
                ConfigPanel.Close();
                HostSession.Frames(1);
            }
            Assert.True(me.TakeInput());
        }
        // ---------------------------------------------------------------- rules, branches and error paths

        // The status of the reply the server sends for one change request from a peer.
        private static int SetStatus(ZNetPeer from, Action<ZPackage> body)
        {
            // Writes the header ints 2 and 777, then the test's body. Exactly one reply is
            // expected; it echoes 2 and 777, and its third int is the status returned.
            ZPackage set = new ZPackage();
            set.Write(2);
            set.Write(777);
            body(set);
            List<ZPackage> replies = Loaded.Capture("Cynotix.UQ.CfgReply",
                () => ZRoutedRpc.instance.InvokeRoutedRPCAs(from.m_uid, ZNet.GetUID(), RpcSet, set));
            Assert.Single(replies);
            replies[0].SetPos(0);
            Assert.Equal(2, replies[0].ReadInt());
            Assert.Equal(777, replies[0].ReadInt());
            return replies[0].ReadInt();
        }

        [Fact]
        public void SyncRequests_BadCountsCutPacketsOwnerAndMasterSettingsAndUnknownKeys()
        {
            Set(Cfg.StorageRange, 12f);
            Set(Cfg.AdminAllowedCommands, "");
            // The first line of the admin list is the master; Ragnar is an admin after it.
            ZNet.instance.m_adminList.Add("master-core");
            ZNetPeer admin = Join("Ragnar", 71061, true);
            // A count of 300 is rejected as invalid, and so is a count of 1 whose entry ends after
            // the key.
            Assert.Equal(ConfigSync.StatusInvalid, SetStatus(admin, p => p.Write(300)));
            Assert.Equal(ConfigSync.StatusInvalid, SetStatus(admin, p => { p.Write(1); p.Write(Cfg.StorageRange.Key); }));
            // The owner's setting and a master's setting are nobody's here; nothing acceptable is left.
            Assert.Equal(ConfigSync.StatusNotAdmin, SetStatus(admin, p => { p.Write(1); p.Write(Cfg.Igxd.Key); p.Write((byte)2); p.Write(5); }));
            Assert.Equal(ConfigSync.StatusNotAdmin, SetStatus(admin, p => { p.Write(1); p.Write(Cfg.AdminAllowedCommands.Key); p.Write((byte)4); p.Write("kill"); }));
            Assert.Equal(0, Cfg.Igxd.Value);
            Assert.Equal("", Cfg.AdminAllowedCommands.Value);
            // Unknown keys are passed over; the rest of the batch is applied, clamped to its range.
            Assert.Equal(ConfigSync.StatusOk, SetStatus(admin, p =>
            {
                p.Write(2);
                p.Write("1 - Storage/NoSuchSetting"); p.Write((byte)1); p.Write(true);
                p.Write(Cfg.StorageRange.Key); p.Write((byte)3); p.Write(500f);
            }));
            Assert.Equal(50f, Cfg.StorageRange.Value);
        }

        [Fact]
        public void Normalize_ConvertsClampsCutsAndFallsBackToTheDefaultOnNonsense()
        {
            // For a bool, "1" falls back to the default while "true" converts. 500 clamps to 50
            // and "far" falls back to the default. 7.4 becomes 7 for an int, and a 5000-character
            // text is cut to MaxText.
            Assert.Equal(Cfg.TombOwnerOnly.Default, Cfg.TombOwnerOnly.Normalize("1"));
            Assert.Equal(true, Cfg.TombOwnerOnly.Normalize("true"));
            Assert.Equal(50f, Cfg.StorageRange.Normalize(500));
            Assert.Equal(Cfg.StorageRange.Default, Cfg.StorageRange.Normalize("far"));
            Assert.Equal(7, Cfg.NotificationMax.Normalize(7.4f));
            Assert.Equal(Cfg.BlockedCommands.MaxText, ((string)Cfg.BlockedCommands.Normalize(new string('a', 5000))).Length);
        }

        [Fact]
        public void Notices_AnEmptyServerVersionShowsAsUnknown_OnlyOnceUntilTheNextSession()
        {
            Set(Cfg.LeftSideNotifications, false);
            ZPackage full = new ZPackage();
            // A snapshot header with an empty version string; the notice shows "?" for it.
            full.Write(2); full.Write(""); full.Write(false); full.Write(0);
            string text = Translation.T("ver_mismatch", "?", Plugin.Version);
            int before = MessageHud.instance.m_shown.Count(m => m == text);
            // Two separate client sessions, each receiving the snapshot once; two entries per
            // session make the growth 4.
            AsClient(() => FromServer(RpcFull, full));
            HostSession.Frames(2);
            AsClient(() => FromServer(RpcFull, full));
            HostSession.Frames(2);
            // Each session (ResetSession) shows it again, once.
            Assert.Equal(before + 4, MessageHud.instance.m_shown.Count(m => m == text));
        }

        [Fact]
        public void Diag_ASecondRequestWithin10sIsNotAnswered_ActionLogFoldsRepeats()
        {
            // The first request from a peer is answered; an immediate second one gets no reply.
            ZNetPeer peer = Join("Sigurd", 71071, false);
            ZPackage ask = new ZPackage();
            ask.Write(1);
            Assert.Single(Loaded.Capture(Diag.RpcRes, () => ZRoutedRpc.instance.InvokeRoutedRPCAs(peer.m_uid, ZNet.GetUID(), Diag.RpcReq, ask)));
            ask.SetPos(0);
            Assert.Empty(Loaded.Capture(Diag.RpcRes, () => ZRoutedRpc.instance.InvokeRoutedRPCAs(peer.m_uid, ZNet.GetUID(), Diag.RpcReq, ask)));

            try
            {
                // Without an argument the command toggles. Three identical entries fold into one
                // line ending "(x3)", and the second toggle turns logging off.
                HostSession.Command("ultimateqol_log");
                Assert.True(ActionLog.On);
                for (int i = 0; i < 3; i++) ActionLog.Add("core", "same thing");
                System.Text.StringBuilder b = new System.Text.StringBuilder();
                ActionLog.Append(b);
                Assert.Contains("core | same thing (x3)", b.ToString());
            }
            finally { HostSession.Command("ultimateqol_log"); }
            Assert.False(ActionLog.On);
        }

        [Fact]
        public void Commands_AnEmptyBlockListBlocksNothing_UnknownCommandsNeedNoRelease_BadLanguageNamesAreNotSent()
        {
            // A list of only spaces and commas blocks nothing.
            Set(Cfg.BlockedCommands, " , ,");
            Assert.False(CommandBlock.IsBlocked("printseeds"));
            // A command the game does not know needs no release, and an empty release list counts
            // as nothing released.
            Assert.False(DevCommandsAdmin.NeedsRelease("core_nosuchcommand"));
            Set(Cfg.AdminAllowedCommands, "");
            Assert.False(DevCommandsAdmin.HasReleased());
            Set(Cfg.MmOn, true);
            // A language name with a path part is refused and nothing is sent.
            Assert.False(ModTexts.Send("../English", new Dictionary<string, ModText>(), false));
        }

        // Two places that turn something towards no direction, as a game part or another mod may.
        private static Quaternion AimAtNothing() { return Quaternion.LookRotation(Vector3.zero); }
        /// <summary>
        /// A second method, so the trace sees two distinct callers.
        /// </summary>
        private static Quaternion AimAtNothingAgain() { return Quaternion.LookRotation(Vector3.zero, Vector3.up); }

        [Fact]
        public void LookTrace_NamesEachCallerOfTheEnginesZeroLookWarningOnce_UntilTurnedOff()
        {
            // With the trace on, three zero-direction calls log three engine warnings but only two
            // trace lines, one per calling method. Issuing the command again turns the trace off:
            // the engine warning still appears, without a trace line.
            string on = LogOf(() => { HostSession.Command(Plugin.LookTraceCommand); AimAtNothing(); AimAtNothing(); AimAtNothingAgain(); });
            string off = LogOf(() => { HostSession.Command(Plugin.LookTraceCommand); AimAtNothing(); });
            Assert.Equal(3, on.Split("Look rotation viewing vector is zero").Length - 1);
            Assert.Equal(2, on.Split("Look trace: a zero direction comes from").Length - 1);
            Assert.Contains("CoreTests:AimAtNothing (", on);
            Assert.Contains("CoreTests:AimAtNothingAgain (", on);
            Assert.Contains("Look rotation viewing vector is zero", off);
            Assert.DoesNotContain("comes from", off);
        }
    }
}
