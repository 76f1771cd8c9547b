/*
 * Checks the plug-in's network features inside the in-process game: test players join over linked
 * loopback socket pairs through ZNet.Connect and a hand-written PeerInfo, routed RPCs are invoked
 * as if those players sent them, and Loaded.Capture gathers what the server sends back under a
 * given RPC name. xUnit builds a new instance per test, so the constructor resets the shared world
 * through Loaded.Ensure each time. Set records each setting's old value before changing it, and
 * Dispose disconnects every joined peer, strips test ids from the admin and ban lists and restores
 * the settings. Many checks advance a run of frames so that delayed or periodic work in the
 * plug-in has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace UltimateQOL.Tests
{
    /// <summary>Area "network": moderation, the mod-list check, world-data compression, the send queue limit.</summary>
    public sealed class NetworkTests : IDisposable
    {
        /// <summary>
        /// Each setting Set changed, paired with the value it held just before, in the order of
        /// change.
        /// </summary>
        private readonly List<KeyValuePair<Setting, object>> _restore = new List<KeyValuePair<Setting, object>>();
        /// <summary>
        /// Every peer Join connected; Dispose disconnects them so a later test does not find them
        /// among ZNet's peers.
        /// </summary>
        private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();

        public NetworkTests()
        {
            Loaded.Ensure();
        }

        public void Dispose()
        {
            // Peers go first, then the list entries their ids were added under.
            foreach (ZNetPeer p in _peers) ZNet.instance.Disconnect(p);
            // Every test id ends in "-net": Join's admins, the "master-net" entry a test inserts,
            // and a ban left behind when a test fails before its unban.
            ZNet.instance.m_adminList.m_list.RemoveAll(h => h.EndsWith("-net", StringComparison.Ordinal));
            ZNet.instance.m_bannedList.m_list.RemoveAll(h => h.EndsWith("-net", StringComparison.Ordinal));
            // Backwards, so a setting changed twice ends at the value it had before the first
            // change.
            for (int i = _restore.Count - 1; i >= 0; i--) _restore[i].Key.Entry.BoxedValue = _restore[i].Value;
            // Two frames let the game's update run with the peers gone and the settings restored
            // before the next test's Ensure.
            HostSession.Frames(2);
        }

        private void Set(Setting s, object value)
        {
            _restore.Add(new KeyValuePair<Setting, object>(s, s.Entry.BoxedValue));
            s.Entry.BoxedValue = value;
        }

        // A player's game connecting to this server over the network stand-in; its peer on the server.
        // A player's game connecting to this server over the network stand-in (over Steam with a connection handle);
        // its peer on the server.
        private ZNetPeer Join(string name, long uid, bool admin, out ZLoopbackSocket clientEnd, uint steam = 0)
        {
            // The player's host id, e.g. "Ragna" becomes "ragna-net"; Act targets players by this
            // form and Dispose removes it by its suffix.
            string host = name.ToLowerInvariant() + "-net";
            // Listed before the connection exists, so the id is already an admin when the server
            // handles this peer's PeerInfo.
            if (admin) ZNet.instance.m_adminList.m_list.Add(host);
            ZLoopbackSocket.CreatePair("server", host, out ZLoopbackSocket serverEnd, out clientEnd);
            // With a handle, the pair's loopback server end is dropped and a ZSteamSocket takes
            // its place, linked both ways to the client end so traffic still flows through the
            // pair.
            if (steam != 0)
            {
                serverEnd = new ZSteamSocket(host, steam) { m_other = clientEnd };
                clientEnd.m_other = serverEnd;
            }
            ZNetPeer peer = ZNet.instance.Connect(serverEnd);
            _peers.Add(peer);
            ZRpc client = new ZRpc(clientEnd);
            ZPackage info = new ZPackage();
            // Written in the order the game reads PeerInfo: uid, game version, network version,
            // position, name, then a final string.
            info.Write(uid); info.Write(ZNet.c_version); info.Write(ZNet.c_networkVersion); info.Write(Vector3.zero); info.Write(name); info.Write("");
            client.Invoke("PeerInfo", info);
            // Two frames so the server handles PeerInfo and sends its join messages before they
            // are read below.
            HostSession.Frames(2);
            // The player's game takes in what the server sent it on joining.
            client.Update(0.02f);
            // The server-side peer is returned; its m_uid is the uid written into PeerInfo.
            return peer;
        }

        private ZNetPeer Join(string name, long uid, bool admin)
        {
            return Join(name, uid, admin, out ZLoopbackSocket _);
        }

        // A management action as the peer's game sends it; the result key it gets back.
        private static string Act(ZNetPeer actor, int action, string id, string text)
        {
            // The request holds the action code, the target id and the free text (reason or name),
            // in that order.
            ZPackage p = new ZPackage();
            p.Write(action); p.Write(id); p.Write(text);
            // Routed with the actor's uid as sender and the server's as target, so the server
            // handles it as that player's request; Capture holds the result handler back and
            // returns every result package.
            List<ZPackage> res = Loaded.Capture(Management.RpcResult, () => ZRoutedRpc.instance.InvokeRoutedRPCAs(actor.m_uid, ZNet.GetUID(), Management.RpcDo, p));
            // Each action must answer exactly once; the key is the package's first string.
            Assert.Single(res);
            return res[0].ReadString();
        }

        private static string ModerationLog()
        {
            Background.Wait(2000);
            string path = Path.Combine(Application.persistentDataPath, "moderation_log.txt");
            // An empty string when no log exists yet, so a Contains check fails instead of
            // throwing.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        // ---------------------------------------------------------------- 1. moderation

        [Fact]
        public void Moderation_AdminsKickSendsTheNoticeFirst_DisconnectsLater_AndIsLogged()
        {
            ZNetPeer ragna = Join("Ragna", 72001, true);
            ZNetPeer ulf = Join("Ulf", 72002, false);
            // A fresh reason per run, so the log check cannot pass on an entry an earlier run
            // wrote to the same file.
            string reason = "griefing-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string result = null;
            // Two captures nest: the outer holds back the notice, the inner (inside Act) the
            // result, both while the kick request is handled.
            List<ZPackage> notice = Loaded.Capture(Management.RpcNotice, () => result = Act(ragna, Management.ActKick, "ulf-net", reason));

            Assert.Equal("mg_kicked", result);
            Assert.Single(notice);
            // Notice layout: kind, a string this test skips, the acting staff member's name, then
            // the reason.
            Assert.Equal(Management.NoticeKick, notice[0].ReadInt());
            notice[0].ReadString();
            Assert.Equal("Ragna", notice[0].ReadString());
            Assert.Equal(reason, notice[0].ReadString());
            // The notice goes out first; the cut follows about 1.5 s later.
            Assert.Contains(ulf, ZNet.instance.GetPeers());
            // Enough frames to cover the delay before the cut; only the target is dropped, the
            // kicker stays.
            HostSession.Frames(100);
            Assert.DoesNotContain(ulf, ZNet.instance.GetPeers());
            Assert.Contains(ragna, ZNet.instance.GetPeers());
            Assert.Contains(reason, ModerationLog());
        }

        [Fact]
        public void Moderation_Rules_RightsReasonSelfOfflineAndBadIds()
        {
            // The first id on the admin list is the master; Sigrid is an admin below it.
            ZNet.instance.m_adminList.m_list.Insert(0, "master-net");
            ZNetPeer sigrid = Join("Sigrid", 72011, true);
            ZNetPeer knut = Join("Knut", 72012, false);
            // A normal player may not kick; staff needs a reason, a target online and not themselves; a harmless
            // mistake (a blank inside the id) is refused before anything happens.
            Assert.Equal("mg_denied", Act(knut, Management.ActKick, "sigrid-net", "because"));
            // A reason of blanks only counts as no reason.
            Assert.Equal("mg_need_reason", Act(sigrid, Management.ActKick, "knut-net", "  "));
            Assert.Equal("mg_self", Act(sigrid, Management.ActKick, "sigrid-net", "test"));
            Assert.Equal("mg_not_online", Act(sigrid, Management.ActKick, "nobody-net", "test"));
            Assert.Equal("mg_bad_id", Act(sigrid, Management.ActKick, "knut net", "test"));
            // None of the refused kicks above may cut Knut later either.
            HostSession.Frames(100);
            Assert.Contains(knut, ZNet.instance.GetPeers());

            // A ban needs no player online and lands on the game's list; unban takes it off again.
            Assert.Equal("mg_banned", Act(sigrid, Management.ActBan, "absent-net", "cheating"));
            // The banned id is written to the game's ban list as given, without the player being
            // connected.
            Assert.Contains("absent-net", ZNet.instance.m_bannedList.GetList());
            Assert.Equal("mg_unbanned", Act(sigrid, Management.ActUnban, "absent-net", ""));
            Assert.DoesNotContain("absent-net", ZNet.instance.m_bannedList.GetList());
            // A second unban of the same id finds nothing to remove.
            Assert.Equal("mg_not_found", Act(sigrid, Management.ActUnban, "absent-net", ""));

            // A moderator is written to moderator.txt beside the admin list and may then kick players, never staff.
            string file = Path.Combine(Application.persistentDataPath, "moderator.txt");
            // The finally removes Knut from moderator.txt even when an assertion fails, so the
            // file does not carry him into later tests.
            try
            {
                Assert.Equal("mg_saved", Act(sigrid, Management.ActModAdd, "knut-net", "Knut"));
                Assert.Contains("knut-net", File.ReadAllText(file));
                Assert.Equal("mg_denied_staff", Act(knut, Management.ActKick, "sigrid-net", "revenge"));
                // Sigrid's id under another platform's prefix is still Sigrid: refused, and she stays.
                Assert.Equal("mg_denied_staff", Act(knut, Management.ActKick, "Xbox_sigrid-net", "revenge"));
                HostSession.Frames(100);
                Assert.Contains(sigrid, ZNet.instance.GetPeers());
            }
            finally
            {
                // Removing a moderator answers with the same key as adding one.
                Assert.Equal("mg_saved", Act(sigrid, Management.ActModRemove, "knut-net", ""));
            }
            // Only checked after the finally, once the remove has run.
            Assert.DoesNotContain("knut-net", File.ReadAllText(file));
        }

        // ---------------------------------------------------------------- 2. mod-list check

        private static ZPackage ModList(List<MgEntry> mods)
        {
            // Mod-list layout: the count, then id, name and extra text per entry, then a closing
            // int of 0.
            ZPackage p = new ZPackage();
            p.Write(mods.Count);
            foreach (MgEntry m in mods) { p.Write(m.Id); p.Write(m.Name); p.Write(m.Extra); }
            p.Write(0);
            return p;
        }

        [Fact]
        public void ModCheck_ClientWithOtherModsIsKickedWithANoticeListingThem()
        {
            // The check starts off; Set turns it on for this test only.
            Set(Cfg.MgModCheck, true);
            ZNetPeer erik = Join("Erik", 72021, false);
            // Copies of the server's own mods, so only the two changes below differ from its list.
            List<MgEntry> mods = Management.LocalMods().Select(m => new MgEntry { Id = m.Id, Name = m.Name, Extra = m.Extra }).ToList();
            MgEntry ours = mods[0];
            // Same id, other Extra value: counted as a wrong version, not as missing.
            mods[0] = new MgEntry { Id = ours.Id, Name = ours.Name, Extra = "0.0.1" };
            // An id the server does not have: counted as an extra mod.
            mods.Add(new MgEntry { Id = "someone.else.mod", Name = "Else", Extra = "1.0" });

            List<ZPackage> notice = Loaded.Capture(Management.RpcNotice,
                () => ZRoutedRpc.instance.InvokeRoutedRPCAs(erik.m_uid, ZNet.GetUID(), Management.RpcMods, ModList(mods)));

            Assert.Single(notice);
            ZPackage n = notice[0];
            // Notice layout: kind, a skipped string, then per group a count and its entries; a
            // wrong-version entry carries its id, two strings and an int, an extra entry its id.
            Assert.Equal(Management.NoticeMods, n.ReadInt());
            n.ReadString();
            Assert.Equal(0, n.ReadInt());                       // missing
            Assert.Equal(1, n.ReadInt());                       // wrong version
            Assert.Equal(ours.Id, n.ReadString());
            n.ReadString(); n.ReadString(); n.ReadInt();
            Assert.Equal(1, n.ReadInt());                       // extra
            Assert.Equal("someone.else.mod", n.ReadString());
            HostSession.Frames(100);
            // The kick follows the notice after the frames pass.
            Assert.DoesNotContain(erik, ZNet.instance.GetPeers());
        }

        [Fact]
        public void ModCheck_Rules_SameListStays_CheckOffIgnores_BrokenListIgnored()
        {
            ZNetPeer astrid = Join("Astrid", 72031, false);
            List<MgEntry> same = Management.LocalMods();
            List<MgEntry> none = new List<MgEntry>();
            // Off: even a client with nothing stays.
            Assert.Empty(Loaded.Capture(Management.RpcNotice, () => ZRoutedRpc.instance.InvokeRoutedRPCAs(astrid.m_uid, ZNet.GetUID(), Management.RpcMods, ModList(none))));
            Set(Cfg.MgModCheck, true);
            // With the check on, a list equal to the server's brings no notice.
            Assert.Empty(Loaded.Capture(Management.RpcNotice, () => ZRoutedRpc.instance.InvokeRoutedRPCAs(astrid.m_uid, ZNet.GetUID(), Management.RpcMods, ModList(same))));
            // A harmless mistake: a list cut short is not read as "no mods".
            ZPackage cut = new ZPackage();
            // Claims three entries but holds one string, so reading runs past its end.
            cut.Write(3);
            cut.Write("only.one");
            Assert.Empty(Loaded.Capture(Management.RpcNotice, () => ZRoutedRpc.instance.InvokeRoutedRPCAs(astrid.m_uid, ZNet.GetUID(), Management.RpcMods, cut)));
            HostSession.Frames(100);
            // Neither the empty list nor the cut one got Astrid dropped.
            Assert.Contains(astrid, ZNet.instance.GetPeers());
        }

        // ---------------------------------------------------------------- 3. connection page data

        [Fact]
        public void ConnectionPage_AnAdminGetsEveryPlayersLine_TheHostsToo()
        {
            // The page's header says how this session is hosted.
            Assert.Equal(Translation.T("cn_host_label") + ": " + Translation.T("cn_host_local") + "\n"
                + Translation.T("cn_backend_label") + ": " + Translation.T("cn_backend_steam"), ConnectionInfo.TopText());
            // Yrsa is an admin: only admins get an answer.
            ZNetPeer yrsa = Join("Yrsa", 72061, true, out ZLoopbackSocket yrsaEnd);
            Join("Halvar", 72062, false);
            // Bytes held as unsent on Yrsa's end; the snapshot must report this figure for her.
            yrsaEnd.m_queuedBytes = 3072;
            ZPackage ask = new ZPackage();
            // The request carries only the protocol number.
            ask.Write(ConnectionStats.Proto);
            List<ZPackage> got = Loaded.Capture(ConnectionStats.RpcData,
                () => ZRoutedRpc.instance.InvokeRoutedRPCAs(yrsa.m_uid, ZNet.GetUID(), ConnectionStats.RpcReq, ask));

            // Assert.Single returns the one answer, which Read parses.
            CnSnapshot snap = CnSnapshot.Read(Assert.Single(got));
            // The host has its own line besides the joined players.
            Assert.Single(snap.Players, p => p.IsHost);
            CnPlayer y = snap.Players.Single(p => p.Name == "Yrsa");
            Assert.Equal(3072, y.QueueBytes);
            // The reported quality for Yrsa's connection is checked to be exactly 1.
            Assert.Equal(1f, y.Quality);
            Assert.Contains(snap.Players, p => p.Name == "Halvar");
        }

        [Fact]
        public void ConnectionPage_Rules_OnlyAdminsAreAnswered_OnceASecond_BadListRefused()
        {
            ZNetPeer admin = Join("Gorm", 72071, true);
            ZNetPeer plain = Join("Dagny", 72072, false);
            // A new package per request.
            ZPackage Ask() { ZPackage p = new ZPackage(); p.Write(ConnectionStats.Proto); return p; }
            // A player who is not an admin asks (a harmless mistake): no answer.
            Assert.Empty(Loaded.Capture(ConnectionStats.RpcData, () => ZRoutedRpc.instance.InvokeRoutedRPCAs(plain.m_uid, ZNet.GetUID(), ConnectionStats.RpcReq, Ask())));
            // An admin asking twice in the same second is answered once.
            Assert.Single(Loaded.Capture(ConnectionStats.RpcData, () =>
            {
                // Both requests come with no frame between them, so they fall in the same second.
                ZRoutedRpc.instance.InvokeRoutedRPCAs(admin.m_uid, ZNet.GetUID(), ConnectionStats.RpcReq, Ask());
                ZRoutedRpc.instance.InvokeRoutedRPCAs(admin.m_uid, ZNet.GetUID(), ConnectionStats.RpcReq, Ask());
            }));
            // A list of another version is not read.
            ZPackage old = new ZPackage();
            old.Write(1); old.Write(0);
            // Write leaves the position at the end; back to the start so Read sees the two ints.
            old.SetPos(0);
            Assert.Null(CnSnapshot.Read(old));
        }

        // ---------------------------------------------------------------- 8. world extras and the HUD clock

        private static string ClockLabel()
        {
            // 45 frames let the HUD draw; the latest drawn label holding the day-5 text is taken,
            // or null when none was drawn.
            HostSession.Frames(45);
            return GuiLog.Controls.Where(c => c.Kind == "Label" && c.Text != null && c.Text.Contains(Translation.T("clock_day", 5))).Select(c => c.Text).LastOrDefault();
        }

        [Fact]
        public void WorldExtras_ClockShowsTimeAndDay_SeasonalPiecesAllYear()
        {
            // The world's time is shared, so the finally puts it back.
            double netTime = ZNet.instance.m_netTime;
            // A prefab named as the maypole with its Piece disabled, registered in both the
            // scene's prefab list and its lookup by name hash.
            GameObject maypole = new GameObject("piece_maypole");
            maypole.transform.SetParent(HostSession.Prefabs.transform);
            maypole.AddComponent<Piece>().m_enabled = false;
            ZNetScene.instance.m_prefabs.Add(maypole);
            ZNetScene.instance.m_namedPrefabs[maypole.name.GetStableHashCode()] = maypole;
            try
            {
                // Day 5, late in the day cycle: 18:00.
                ZNet.instance.m_netTime = 1200.0 * 5 + 0.85 * 1200.0;
                // The player overlay's clock off, since with it on this clock is not drawn.
                Set(Cfg.PoClock, false);
                Set(Cfg.HudShowTime, true);
                Set(Cfg.HudShowDay, true);
                Set(Cfg.Hud24Hour, true);
                string clock = ClockLabel();
                Assert.NotNull(clock);
                Assert.StartsWith("18:0", clock);
                Assert.EndsWith(" - " + Translation.T("clock_day", 5), clock);

                Set(Cfg.SeasonalComfort, true);
                // Enough frames for the seasonal setting to be applied to the registered prefabs.
                HostSession.Frames(320);
                Assert.True(maypole.GetComponent<Piece>().m_enabled);
                // Off again: the piece goes back to what the game had.
                Cfg.SeasonalComfort.Entry.BoxedValue = false;
                HostSession.Frames(320);
                Assert.False(maypole.GetComponent<Piece>().m_enabled);
            }
            finally
            {
                ZNet.instance.m_netTime = netTime;
                // Taken out of both scene tables before the object is destroyed.
                ZNetScene.instance.m_prefabs.Remove(maypole);
                ZNetScene.instance.m_namedPrefabs.Remove(maypole.name.GetStableHashCode());
                UnityEngine.Object.Destroy(maypole);
            }
        }

        [Fact]
        public void WorldExtras_Rules_TwelveHourForm_HiddenUnderThePlayerOverlayClock()
        {
            double netTime = ZNet.instance.m_netTime;
            try
            {
                // Same moment as the other clock test: 18:00 on day 5.
                ZNet.instance.m_netTime = 1200.0 * 5 + 0.85 * 1200.0;
                Set(Cfg.PoClock, false);
                Set(Cfg.HudShowTime, true);
                Set(Cfg.HudShowDay, true);
                Set(Cfg.Hud24Hour, false);
                string clock = ClockLabel();
                Assert.NotNull(clock);
                // 18:00 in twelve-hour form is 06 with PM.
                Assert.StartsWith("06:0", clock);
                Assert.Contains(" PM - ", clock);
                // The overlay's own clock is on: this one is not drawn.
                Set(Cfg.PoClock, true);
                Assert.Null(ClockLabel());
            }
            finally { ZNet.instance.m_netTime = netTime; }
        }

        // ---------------------------------------------------------------- 4. world-data compression

        private static ZPackage Caps(bool reply)
        {
            ZPackage p = new ZPackage();
            // Capability layout: two ints, each 1, then whether the server should reply.
            p.Write(1); p.Write(1); p.Write(reply);
            return p;
        }

        [Fact]
        public void Compression_ZdoDataGoesDeflatedToAPeerThatCanReadIt_AndArrivesWhole()
        {
            // Compression on before Bjorn joins.
            Set(Cfg.NetCompress, true);
            ZNetPeer bjorn = Join("Bjorn", 72041, false, out ZLoopbackSocket clientEnd);
            // World data worth compressing: many objects with the same text.
            List<ZDO> made = new List<ZDO>();
            // 40 objects along x from 7100 to 7139, each with the same long text.
            for (int i = 0; i < 40; i++)
            {
                ZDO z = ZDOMan.instance.CreateNewZDO(new Vector3(7100f + i, 0f, 7100f), "Stone".GetStableHashCode());
                z.Set("note", "a long and repeated piece of text that compresses well");
                made.Add(z);
            }
            // The peer says it can read frames.
            ZRoutedRpc.instance.InvokeRoutedRPCAs(bjorn.m_uid, ZNet.GetUID(), "Cynotix.UQ.NetCaps", Caps(false));
            // Whatever arrived at join time is dropped, and the queue count is zeroed so the next
            // send is not held back by it.
            clientEnd.m_received.Clear();
            clientEnd.m_queuedBytes = 0;
            // One frame for the server to send the new objects.
            HostSession.Frames(1);

            // The client's side: frames arrive under their own name and are inflated into its world data.
            ZDOMan server = ZDOMan.instance;
            long session = ZDOMan.GetSessionID();
            // A client-side object manager with Bjorn's uid, where inflated data lands.
            ZDOMan mine = new ZDOMan(72041);
            ZRpc client = new ZRpc(clientEnd);
            int frames = 0, plain = 0;
            // Counts each frame and hands it to the plug-in's client-side reader.
            client.Register<ZPackage>(NetCompression.RpcFrame, (rpc, pkg) => { frames++; NetCompression.OnFrame(rpc, pkg); });
            client.Register<ZPackage>("ZDOData", (rpc, pkg) => plain++);
            try
            {
                // The static instance is swapped while the client reads, so incoming data goes
                // into the client's manager; the finally restores it and the session id, which
                // building that manager may have changed.
                ZDOMan.s_instance = mine;
                client.Update(0.02f);
            }
            finally { ZDOMan.s_instance = server; ZDOMan.s_sessionID = session; }
            try
            {
                Assert.True(frames >= 1);
                // No world data may arrive uncompressed once the peer can read frames.
                Assert.Equal(0, plain);
                foreach (ZDO z in made)
                {
                    // Each object must arrive with the same id and its text unchanged.
                    ZDO got = mine.GetZDO(z.m_uid);
                    Assert.NotNull(got);
                    Assert.Equal("a long and repeated piece of text that compresses well", got.GetString("note"));
                }
            }
            finally
            {
                // The objects are shared world state, so they are destroyed even if a check fails.
                foreach (ZDO z in made) ZDOMan.instance.DestroyZDO(z);
            }
        }

        [Fact]
        public void Compression_Rules_NoCapsMeansPlain_DamagedFrameIsDropped()
        {
            Set(Cfg.NetCompress, true);
            ZNetPeer frida = Join("Frida", 72051, false, out ZLoopbackSocket clientEnd);
            ZDO z = ZDOMan.instance.CreateNewZDO(new Vector3(7200f, 0f, 7200f), "Stone".GetStableHashCode());
            try
            {
                // 30 keys of repeated text make the object worth compressing, so sending it
                // plainly is down to the missing caps.
                for (int i = 0; i < 30; i++) z.Set("k" + i, "repeated text repeated text repeated text");
                // Frida never sent capabilities before this frame sends the data.
                HostSession.Frames(1);
                // Without caps from that peer, world data goes as the game sends it.
                ZRpc client = new ZRpc(clientEnd);
                int frames = 0, plain = 0;
                client.Register<ZPackage>(NetCompression.RpcFrame, (rpc, pkg) => frames++);
                client.Register<ZPackage>("ZDOData", (rpc, pkg) => plain++);
                client.Update(0.02f);
                Assert.Equal(0, frames);
                Assert.True(plain >= 1);

                // A harmless mistake: a frame too short to hold anything is dropped, nothing reaches the world data.
                int before = ZDOMan.instance.m_objectsByID.Count;
                // Three bytes are too short to hold a frame.
                NetCompression.OnFrame(frida.m_rpc, new ZPackage(new byte[] { 1, 2, 3 }));
                Assert.Equal(before, ZDOMan.instance.m_objectsByID.Count);
            }
            finally { ZDOMan.instance.DestroyZDO(z); }
        }

        // ---------------------------------------------------------------- 5. send queue limit

        // Steam's send rate for one connection, as Steam holds it.
        private static int SteamSendRateMax(uint handle)
        {
            // Four bytes for the 32-bit value Steam writes.
            IntPtr value = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
            try
            {
                ulong size = 4;
                // Read at connection scope with the handle as the object; size goes in as the
                // buffer's length and comes back as the bytes written.
                Steamworks.SteamNetworkingUtils.GetConfigValue(Steamworks.ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax,
                    Steamworks.ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Connection, new IntPtr(handle), out _, value, ref size);
                return System.Runtime.InteropServices.Marshal.ReadInt32(value);
            }
            finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(value); }
        }

        [Fact]
        public void SendQueue_ASteamPlayersSendRateIsRaised_AndItsWorldDataGoesPastTheGamesFixedLimit()
        {
            Set(Cfg.NetCapacity, true);
            ZNetPeer plain = Join("Sigrun", 72081, false, out ZLoopbackSocket plainEnd);
            // Torvi joins with Steam handle 7208; Sigrun over plain loopback.
            ZNetPeer steam = Join("Torvi", 72082, false, out ZLoopbackSocket steamEnd, 7208);
            // Full quality on both sides for that handle, so the plug-in's check sees a good
            // connection.
            Steamworks.SteamGameServerNetworkingSockets.Status[7208] = new Steamworks.SteamNetConnectionRealTimeStatus_t { m_flConnectionQualityLocal = 1f, m_flConnectionQualityRemote = 1f };
            float step = Time.frameStep;
            try
            {
                // The capacity is looked at every 2 s: the Steam connection starts at 256 KB/s, up from the game's 150.
                Time.frameStep = 0.5f;
                HostSession.Frames(6);
                Time.frameStep = step;
                // 256 × 1024 = 262144 bytes per second.
                Assert.Equal(262144, SteamSendRateMax(7208));

                // Both have 12000 bytes not yet sent: only the Steam player's queue may take more world data.
                foreach (ZLoopbackSocket end in new[] { plainEnd, steamEnd })
                {
                    end.m_received.Clear();
                    // The same backlog on both, so any difference comes from the raised limit
                    // alone.
                    end.m_queuedBytes = 12000;
                }
                ZDO z = ZDOMan.instance.CreateNewZDO(new Vector3(7300f, 0f, 7300f), "Stone".GetStableHashCode());
                // One frame for the new object to be sent, then it is removed from the world
                // again.
                HostSession.Frames(1);
                ZDOMan.instance.DestroyZDO(z);
                int data = "ZDOData".GetStableHashCode();
                // Each package starts with its RPC's hash, which tells world data from the rest.
                Assert.Contains(steamEnd.m_received, b => new ZPackage(b).ReadInt() == data);
                Assert.DoesNotContain(plainEnd.m_received, b => new ZPackage(b).ReadInt() == data);
            }
            finally { Time.frameStep = step; Steamworks.SteamGameServerNetworkingSockets.Status.Remove(7208); }
        }

        // ---------------------------------------------------------------- 6. connection time limit

        [Fact]
        public void Timeout_ASilentPlayerIsDroppedAfterTheSetTime_NotTheGames30_EvenWhenTheGameSetsItsOwnAgain()
        {
            // The limit is raised to 120 seconds.
            Set(Cfg.NetTimeout, 120);
            // The game sets its own value again (e.g. after loading): raised back.
            ZRpc.SetLongTimeout(false);
            // A player whose game stops answering.
            ZNetPeer silent = Join("Ulf", 72091, false);
            float step = Time.frameStep;
            try
            {
                // At 1 s per frame, 60 frames pass the game's 30 s yet stay under 120; 70 more
                // make 130 s, past the limit.
                Time.frameStep = 1f;
                HostSession.Frames(60);
                Assert.Contains(silent, ZNet.instance.GetPeers());
                HostSession.Frames(70);
                Assert.DoesNotContain(silent, ZNet.instance.GetPeers());
            }
            finally { Time.frameStep = step; }
        }
    }
}
