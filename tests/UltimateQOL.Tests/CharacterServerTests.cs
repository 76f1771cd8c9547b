/*
 * Tests for characters kept on the server, driving simulated players' games over paired loopback
 * sockets. Join builds a Client whose handlers for the state, blob, save-request and save-result
 * RPCs answer as the player's game would. The helpers Until, Run and RunUntil step host frames and
 * pump every client's RPC and outgoing blob between checks. Results are read back through
 * CdServer.Store.Probe, the admin panel bridge and the host's game objects. Settings changed
 * through Set are written back in reverse order on Dispose, after every client made by Join is
 * disconnected.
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
    /// <summary>Characters kept on the server (CdServer, CdWorldStore), a client driven over the network stand-in.</summary>
    public sealed class CharacterServerTests : IDisposable
    {
        /// <summary>
        /// One entry per Set call, holding the setting and its value from before that call. Dispose
        /// walks the list backwards, so a setting changed twice ends at its first value. For
        /// example, Set(import, false) then Set(import, true) records [original, false]; the
        /// reverse walk writes false and then the original.
        /// </summary>
        private readonly List<KeyValuePair<Setting, object>> _restore = new List<KeyValuePair<Setting, object>>();
        /// <summary>
        /// Every client made by Join, including ones a test already sent through Leave; Dispose
        /// disconnects each of them.
        /// </summary>
        private readonly List<Client> _clients = new List<Client>();

        /// <summary>
        /// xUnit builds a new instance for each test, so this setup runs once per test. The feature
        /// is switched on through Set so that Dispose puts the old value back.
        /// </summary>
        public CharacterServerTests()
        {
            Loaded.Ensure();
            Set(Cfg.CharServerEnabled, true);
        }

        /// <summary>
        /// Clients are cut before settings are written back, and three frames then let the host
        /// work through both before the next test starts.
        /// </summary>
        public void Dispose()
        {
            foreach (Client c in _clients) ZNet.instance.Disconnect(c.Peer);
            for (int i = _restore.Count - 1; i >= 0; i--) _restore[i].Key.Entry.BoxedValue = _restore[i].Value;
            HostSession.Frames(3);
        }

        /// <summary>
        /// The old value is taken before the new one is written, so the list holds what to restore.
        /// </summary>
        private void Set(Setting s, object value)
        {
            _restore.Add(new KeyValuePair<Setting, object>(s, s.Entry.BoxedValue));
            s.Entry.BoxedValue = value;
        }

        // The player's game at the other end of a connection: says Hello, sends its peer info, uploads when asked,
        // takes over a restore and answers save requests, as CdClient does.
        private sealed class Client
        {
            /// <summary>
            /// The server-side peer made by ZNet.Connect; Leave and Dispose disconnect it, and
            /// tests check its readiness and presence among the peers.
            /// </summary>
            internal ZNetPeer Peer;
            internal string Account;
            internal ZRpc Rpc;
            internal ZLoopbackSocket End;
            internal long CharacterId;
            internal byte[] Profile;
            /// <summary>
            /// Each state message in arrival order, so index 0 is the first answer the server gave
            /// to this join.
            /// </summary>
            internal readonly List<(CdStateCode Code, CdReason Reason, long Revision)> States = new List<(CdStateCode, CdReason, long)>();
            internal readonly List<(long Id, bool Ok, long Revision, CdSaveResult Code)> SaveResults = new List<(long, bool, long, CdSaveResult)>();
            /// <summary>
            /// Collects restore pieces across RPC calls and is reset after each complete blob, so a
            /// later restore starts empty.
            /// </summary>
            internal readonly CdAssembler Restore = new CdAssembler();
            internal byte[] Restored;
            /// <summary>
            /// Taken from the latest state message and passed into every CdSender this client or
            /// the test builds.
            /// </summary>
            internal int Generation;
            /// <summary>
            /// When false, a save request is only counted and its id and revision recorded; the
            /// test then answers later by hand with AskedId and AskedRevision.
            /// </summary>
            internal bool AnswerSaves = true;
            internal int SaveRequests;
            internal long AskedId, AskedRevision;
            /// <summary>
            /// The single blob in flight. Assigning a new sender replaces any that has not
            /// finished, and Pump clears the field once the sender reports it is done.
            /// </summary>
            internal CdSender Sending;
            internal bool Errored;

            /// <summary>
            /// Processes incoming RPCs first, so a state or save request received this step can
            /// start a sender, then advances that sender by one step.
            /// </summary>
            internal void Pump()
            {
                Rpc.Update(0.02f);
                if (Sending != null && Sending.Pump(Rpc, End, 10)) Sending = null;
            }
        }

        /// <summary>
        /// Pairs two loopback sockets, hands the server end to ZNet and wraps the client end in its
        /// own ZRpc. All handlers are registered before Hello and PeerInfo are sent, so no early
        /// answer from the server is lost. With hello false, only PeerInfo is sent, as from a game
        /// without the mod.
        /// </summary>
        private Client Join(string account, string name, long characterId, byte[] profile, bool hello = true)
        {
            ZLoopbackSocket.CreatePair("server", account, out ZLoopbackSocket serverEnd, out ZLoopbackSocket clientEnd);
            Client c = new Client { End = clientEnd, Rpc = new ZRpc(clientEnd), CharacterId = characterId, Profile = profile, Account = account };
            c.Peer = ZNet.instance.Connect(serverEnd);
            _clients.Add(c);
            c.Rpc.Register<ZPackage>(CdNet.RpcState, (rpc, p) =>
            {
                // The payload is read in the order code, reason, generation, revision, which must
                // match the order the server writes them in.
                CdStateCode code = (CdStateCode)p.ReadInt();
                CdReason reason = (CdReason)p.ReadInt();
                c.Generation = p.ReadInt();
                long rev = p.ReadLong();
                c.States.Add((code, reason, rev));
                // The server asking for an upload makes this client send its Profile as an Upload
                // blob, with zero for the revision and id arguments.
                if (code == CdStateCode.NeedUpload) c.Sending = new CdSender(CdBlobKind.Upload, DateTime.UtcNow.Ticks, c.Generation, 0, 0, c.Profile);
            });
            c.Rpc.Register<ZPackage>(CdNet.RpcBlob, (rpc, p) =>
            {
                // Only pieces whose kind bit matches Restore are accepted. A result of zero or
                // less means the blob is not yet complete, so nothing is taken until the last
                // piece arrives.
                if (c.Restore.Add(p, Time.realtimeSinceStartup, 1L << (int)CdBlobKind.Restore) <= 0) return;
                c.Restored = c.Restore.TakeRaw(out CdBlobMeta meta);
                c.Restore.Reset();
                ZPackage ack = new ZPackage();
                // The acknowledgement echoes the revision and raw hash from the received blob's
                // meta, so the server can match it to what it sent.
                ack.Write(true); ack.Write(meta.Revision); ack.Write(meta.RawHash); ack.Write(0);
                rpc.Invoke(CdNet.RpcAck, ack);
            });
            c.Rpc.Register<ZPackage>(CdNet.RpcSaveReq, (rpc, p) =>
            {
                // The request is counted and recorded even when AnswerSaves is false, which lets
                // tests wait for it and then reply with the asked id and revision.
                c.SaveRequests++;
                long id = p.ReadLong(), rev = p.ReadLong();
                int gen = p.ReadInt();
                c.AskedId = id;
                c.AskedRevision = rev;
                // An automatic answer sends the current Profile as a Snapshot carrying the
                // generation, revision and id the server asked for.
                if (c.AnswerSaves) c.Sending = new CdSender(CdBlobKind.Snapshot, DateTime.UtcNow.Ticks, gen, rev, id, c.Profile);
            });
            // Each result is stored with fields read in the order id, ok flag, revision, result
            // code.
            c.Rpc.Register<ZPackage>(CdNet.RpcSaveRes, (rpc, p) => c.SaveResults.Add((p.ReadLong(), p.ReadBool(), p.ReadLong(), (CdSaveResult)p.ReadInt())));
            // Any server error RPC only sets the flag.
            c.Rpc.Register<int>("Error", (rpc, e) => c.Errored = true);
            if (hello)
            {
                ZPackage h = new ZPackage();
                // Hello carries the protocol number, the character id and the name, in that order.
                h.Write(CdNet.Protocol); h.Write(characterId); h.Write(name);
                c.Rpc.Invoke(CdNet.RpcHello, h);
            }
            ZPackage info = new ZPackage();
            // Peer info carries a value derived from the id, ZNet's own version constants, a zero
            // position, the name and an empty string.
            info.Write(characterId ^ 0x5a5a); info.Write(ZNet.c_version); info.Write(ZNet.c_networkVersion); info.Write(Vector3.zero); info.Write(name); info.Write("");
            c.Rpc.Invoke("PeerInfo", info);
            return c;
        }

        // Frames (and the store's worker thread) run until the condition holds.
        private static void Until(Func<bool> done, Client c, int frames = 400)
        {
            // Each round runs one host frame, pumps the client if there is one, and sleeps 2 ms so
            // the store's worker thread can proceed. A condition that never holds fails the final
            // assert. Host-only tests pass a null client.
            for (int i = 0; i < frames && !done(); i++)
            {
                HostSession.Frames(1);
                c?.Pump();
                System.Threading.Thread.Sleep(2);
            }
            Assert.True(done());
        }

        // A character file as the game writes it, made by the client half's own capture.
        private static byte[] ProfileBytes(long id, string name, bool progress)
        {
            // With progress set, one world-data entry is added. The join-rule tests show that the
            // server treats such a file as an import from elsewhere.
            PlayerProfile p = new PlayerProfile("uq_cd_test_" + id, FileHelpers.FileSource.Local);
            p.m_playerID = id;
            p.m_playerName = name;
            if (progress) p.m_worldData[12345L] = new PlayerProfile.WorldPlayerData();
            // The private capture method is called by reflection, so the bytes are exactly what
            // the client half would upload.
            byte[] raw = (byte[])HarmonyLib.AccessTools.Method(typeof(CdClient), "CaptureProfileBytes").Invoke(null, new object[] { p });
            Assert.NotNull(raw);
            return raw;
        }

        /// <summary>
        /// An eight-hex-digit random suffix keeps each test's account separate in the shared store,
        /// producing a name and then a dash followed by eight characters.
        /// </summary>
        private static string Account(string who) { return who + "-" + Guid.NewGuid().ToString("N").Substring(0, 8); }

        /// <summary>
        /// The two frames give the server time to handle the disconnect before the test goes on.
        /// </summary>
        private static void Leave(Client c)
        {
            ZNet.instance.Disconnect(c.Peer);
            HostSession.Frames(2);
        }

        // ---------------------------------------------------------------- 1. kept on the server

        [Fact]
        public void Join_NewCharacterIsRegistered_NextJoinGetsTheStoredOne()
        {
            // The first join answers NeedUpload, and the upload registers the character. The
            // second join's own file has progress added, yet what it receives is byte-for-byte the
            // first upload.
            string account = Account("ingrid");
            long id = 81001;
            byte[] first = ProfileBytes(id, "Ingrid", false);
            Client c = Join(account, "Ingrid", id, first);
            // Readiness alone is not enough here; the wait also requires the Registered state, so
            // the count below is read after the store has accepted the upload.
            Until(() => c.States.Any(s => s.Code == CdStateCode.Registered) && c.Peer.IsReady(), c);
            Assert.Equal(CdStateCode.NeedUpload, c.States[0].Code);
            Assert.Equal(1, CdServer.Store.CountFor(account));
            Leave(c);

            // The next join gets the server's copy back, whatever the player's own file holds, and only then enters.
            Client again = Join(account, "Ingrid", id, ProfileBytes(id, "Ingrid", true));
            Until(() => again.Peer.IsReady(), again);
            Assert.Equal(CdStateCode.Restore, again.States[0].Code);
            Assert.Equal(first, again.Restored);
        }

        [Fact]
        public void Join_Rules_ImportRefusedUnlessAllowed_LimitPerAccount_NoHelloNoEntry()
        {
            // Every step uses one account. An import is denied while imports are off and enters
            // once they are on. That import then counts toward the per-account limit, so the
            // second character is refused.
            string account = Account("olaf");
            // A character that has played elsewhere is an import: refused unless allowed.
            Set(Cfg.CharAllowImport, false);
            Client old = Join(account, "Olaf", 81011, ProfileBytes(81011, "Olaf", true));
            Until(() => old.States.Any(s => s.Code == CdStateCode.Denied), old);
            Assert.Equal(CdReason.NewCharacterRequired, old.States.Last().Reason);
            // A denied peer never becomes ready, so it never enters the world.
            Assert.False(old.Peer.IsReady());
            Leave(old);

            Set(Cfg.CharAllowImport, true);
            Client imported = Join(account, "Olaf", 81011, ProfileBytes(81011, "Olaf", true));
            Until(() => imported.Peer.IsReady(), imported);
            Leave(imported);

            // One character per account (the default limit): a second one is refused.
            Client second = Join(account, "Olaf2", 81012, ProfileBytes(81012, "Olaf2", false));
            Until(() => second.States.Any(s => s.Code == CdStateCode.Denied), second);
            Assert.Equal(CdReason.LimitReached, second.States.Last().Reason);
            Leave(second);

            // A harmless mistake: a game without the mod (no Hello) is refused, its peer info held back.
            Client plain = Join(Account("plain"), "Plain", 81013, null, hello: false);
            Until(() => plain.States.Any(s => s.Code == CdStateCode.Denied), plain);
            Assert.Equal(CdReason.ModRequired, plain.States.Last().Reason);
            Assert.False(plain.Peer.IsReady());
        }

        [Fact]
        public void Store_Rules_RevisionOrder_DamagedCopyIsNeverSent()
        {
            string account = Account("gunnar");
            long id = 81021;
            byte[] profile = ProfileBytes(id, "Gunnar", false);
            Client c = Join(account, "Gunnar", id, profile);
            Until(() => c.Peer.IsReady(), c);
            // Automatic answers are turned off so server-issued save requests do not mix with the
            // revisions this test sends.
            c.AnswerSaves = false;
            // The player's game sends versions: an old one and one that skips a revision are refused, the next is kept.
            foreach (long rev in new long[] { 1, 3, 2 })
            {
                int had = c.SaveResults.Count;
                c.Sending = new CdSender(CdBlobKind.Snapshot, DateTime.UtcNow.Ticks, c.Generation, rev, 0, profile);
                Until(() => c.SaveResults.Count > had, c);
            }
            Assert.Equal(new[] { CdSaveResult.StaleRevision, CdSaveResult.RevisionGap, CdSaveResult.Ok }, c.SaveResults.Select(r => r.Code));
            Assert.Equal(CdProbe.Valid, CdServer.Store.Probe(account, id, out CdSnapshot stored));
            Assert.Equal(2, stored.Revision);
            Leave(c);

            // A stored file damaged on disk is refused, never sent.
            string file = Directory.GetFiles(CdWorldStore.RootFolder(), "current.cdc", SearchOption.AllDirectories)
                .First(f => f.Contains(CdWorldStore.AccountFolderName(account)));
            byte[] bytes = File.ReadAllBytes(file);
            bytes[bytes.Length - 1] ^= 0xff;
            File.WriteAllBytes(file, bytes);
            Client back = Join(account, "Gunnar", id, ProfileBytes(id, "Gunnar", false));
            Until(() => back.States.Any(s => s.Code == CdStateCode.Denied), back);
            Assert.Equal(CdReason.CharacterInconsistent, back.States.Last().Reason);
            Assert.Null(back.Restored);
        }

        // ---------------------------------------------------------------- 2. saved on kick and leave

        [Fact]
        public void Kick_CharacterIsSavedFirst_ThenThePlayerIsCut()
        {
            string account = Account("sven");
            long id = 81031;
            Client c = Join(account, "Sven", id, ProfileBytes(id, "Sven", false));
            Until(() => c.Peer.IsReady(), c);
            byte[] later = ProfileBytes(id, "Sven the Second", false);
            c.Profile = later;
            // Automatic answers are turned off so the kick's save request stays open until the
            // test replies.
            c.AnswerSaves = false;

            Management.NoticeAndKick(c.Peer, Management.NoticeKick, "Host", "test");
            Until(() => c.SaveRequests == 1, c);
            // The cut waits for the save the kick asked for.
            for (int i = 0; i < 100; i++) { HostSession.Frames(1); c.Pump(); }
            Assert.Contains(c.Peer, ZNet.instance.GetPeers());
            // Replying with the asked revision and id completes the save. The peer is then
            // removed, and the store holds revision 2 with the new bytes.
            c.Sending = new CdSender(CdBlobKind.Snapshot, DateTime.UtcNow.Ticks, c.Generation, c.AskedRevision, c.AskedId, later);
            Until(() => !ZNet.instance.GetPeers().Contains(c.Peer), c);
            Assert.Equal(CdProbe.Valid, CdServer.Store.Probe(account, id, out CdSnapshot stored));
            Assert.Equal(2, stored.Revision);
            Assert.Equal(later, stored.Payload);
        }

        [Fact]
        public void Leave_LastVersionSentOnLeavingIsStored()
        {
            string account = Account("tove");
            long id = 81041;
            Client c = Join(account, "Tove", id, ProfileBytes(id, "Tove", false));
            Until(() => c.Peer.IsReady(), c);
            byte[] last = ProfileBytes(id, "Tove at the end", false);
            // A Final blob is sent unasked, with revision 2 and id 0, and the store keeps it
            // directly.
            c.Sending = new CdSender(CdBlobKind.Final, DateTime.UtcNow.Ticks, c.Generation, 2, 0, last);
            Until(() => c.SaveResults.Count == 1, c);
            Assert.True(c.SaveResults[0].Ok);
            Assert.Equal(CdProbe.Valid, CdServer.Store.Probe(account, id, out CdSnapshot stored));
            Assert.Equal(2, stored.Revision);
            Assert.Equal(last, stored.Payload);
        }

        // ---------------------------------------------------------------- saves: world save, death, timing, leaving

        // A player who has entered with a character of their own.
        private Client Active(string name, long id)
        {
            Client c = Join(Account(name.ToLowerInvariant()), name, id, ProfileBytes(id, name, false));
            Until(() => c.Peer.IsReady(), c);
            return c;
        }

        /// <summary>
        /// Sends the reason as an int over the wish RPC, telling the server why a save is wanted.
        /// </summary>
        private static void Wish(Client c, CdWhy why)
        {
            ZPackage p = new ZPackage();
            p.Write((int)why);
            c.Rpc.Invoke(CdNet.RpcWish, p);
        }

        /// <summary>
        /// Returns 0 when nothing valid is stored, so waits on revision 2 or 3 simply keep running
        /// until the store catches up.
        /// </summary>
        private static long Stored(Client c)
        {
            return CdServer.Store.Probe(c.Account, c.CharacterId, out CdSnapshot snap) == CdProbe.Valid ? snap.Revision : 0;
        }

        // Seconds of game time, one a frame, with the players' games answering.
        private static void Run(int seconds, params Client[] all)
        {
            for (int i = 0; i < seconds; i++)
            {
                HostSession.Frames(1);
                foreach (Client c in all) c.Pump();
                System.Threading.Thread.Sleep(1);
            }
        }

        // Frames until the condition holds, giving the store's worker thread real time between them.
        private static void RunUntil(Func<bool> done, int frames, params Client[] all)
        {
            for (int i = 0; i < frames && !done(); i++)
            {
                HostSession.Frames(1);
                foreach (Client c in all) c.Pump();
                System.Threading.Thread.Sleep(20);
            }
            Assert.True(done());
        }

        [Fact]
        public void WorldSave_EveryoneOnlineIsSavedRightAfter()
        {
            // Five seconds without a save request show that only the world save sets one off. The
            // request is answered automatically, bringing the store to revision 2.
            Client c = Active("Runa", 81061);
            c.Profile = ProfileBytes(81061, "Runa after the save", false);
            Run(5, c);
            Assert.Equal(0, c.SaveRequests);
            ZNet.instance.SaveWorld(true);
            Until(() => c.SaveResults.Count == 1, c);
            Assert.Equal(1, c.SaveRequests);
            Assert.Equal(2, Stored(c));
            // A harmless mistake: the same revision sent again is refused, the stored one stays.
            c.Sending = new CdSender(CdBlobKind.Snapshot, DateTime.UtcNow.Ticks, c.Generation, 2, c.AskedId, ProfileBytes(81061, "Runa again", false));
            Until(() => c.SaveResults.Count == 2, c);
            Assert.False(c.SaveResults[1].Ok);
            Assert.Equal(CdProbe.Valid, CdServer.Store.Probe(c.Account, c.CharacterId, out CdSnapshot stored));
            Assert.Equal(c.Profile, stored.Payload);
        }

        [Fact]
        public void Timing_ChangeIsSavedAboutThreeMinutesLater_IdleEveryTenMinutes_OneAtATime()
        {
            Client a = Active("Eydis", 81071);
            Client b = Active("Falk", 81072);
            float step = Time.frameStep;
            float autosave = Game.instance.m_saveTimer;
            try
            {
                // A one-second frame step makes frame counts equal seconds. The autosave timer is
                // zeroed, and both values are put back in the finally block.
                Time.frameStep = 1f;
                Game.instance.m_saveTimer = 0f;
                a.AnswerSaves = b.AnswerSaves = false;
                Wish(a, CdWhy.Changed);
                Wish(b, CdWhy.Changed);
                Run(170, a, b);
                // After 170 seconds neither change is due yet. By 190 seconds both are due, but
                // only one request has gone out.
                Assert.Equal(0, a.SaveRequests + b.SaveRequests);
                // Both are due now; one character at a time.
                Run(20, a, b);
                Assert.Equal(1, a.SaveRequests + b.SaveRequests);
                Client first = a.SaveRequests == 1 ? a : b, second = first == a ? b : a;
                first.Sending = new CdSender(CdBlobKind.Snapshot, DateTime.UtcNow.Ticks, first.Generation, first.AskedRevision, first.AskedId, first.Profile);
                // The second request comes only after the first character's snapshot has been
                // answered and stored, which shows that saves run one at a time.
                RunUntil(() => second.SaveRequests == 1, 5, a, b);
                Assert.Equal(2, Stored(first));
                a.AnswerSaves = b.AnswerSaves = true;
                second.Sending = new CdSender(CdBlobKind.Snapshot, DateTime.UtcNow.Ticks, second.Generation, second.AskedRevision, second.AskedId, second.Profile);
                RunUntil(() => Stored(second) == 2, 5, a, b);

                // Nothing changes any more: the next save comes ten minutes after the last one.
                Run(570, a, b);
                Assert.Equal(1, first.SaveRequests);
                RunUntil(() => first.SaveRequests == 2 && second.SaveRequests == 2, 60, a, b);
                RunUntil(() => Stored(first) == 3 && Stored(second) == 3, 10, a, b);
            }
            finally
            {
                Time.frameStep = step;
                Game.instance.m_saveTimer = autosave;
            }
        }

        [Fact]
        public void Leave_LogoutWaitsForTheLastSaves_ShowsTheMessage_NoDamageMeanwhile()
        {
            Client c = Active("Leif", 81091);
            c.Profile = ProfileBytes(81091, "Leif at the end", false);
            // No automatic answer, so the logout wait stays open while the checks below run.
            c.AnswerSaves = false;
            string file = Game.instance.m_playerProfile.GetPath();
            // The local profile file's write time is captured, or MinValue if the file is absent,
            // to show that nothing writes the file until the server has stored the character.
            DateTime before = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue;
            int shown = MessageHud.instance.m_shown.Count;
            Player me = Player.m_localPlayer;
            try
            {
                // Logout from the pause menu.
                Input.PressKey(KeyCode.Escape);
                HostSession.Frames(1);
                HostSession.Press("$menu_logout");
                Assert.True(CdLeave.Running);
                Run(3, c);
                Assert.Equal(1, c.SaveRequests);
                // Only messages shown after the logout started are searched, so an earlier copy of
                // the text cannot satisfy the check.
                Assert.Contains(Translation.T("cd_leave_saving"), MessageHud.instance.m_shown.Skip(shown));
                float hp = me.GetHealth();
                HitData hit = new HitData();
                hit.m_damage.m_damage = 5f;
                // During the wait, damage leaves health unchanged and the player takes no input.
                me.Damage(hit);
                Assert.Equal(hp, me.GetHealth());
                Assert.False(me.TakeInput());
                Assert.False(File.Exists(file) && File.GetLastWriteTimeUtc(file) > before);

                // The player's game answers: stored, then the logout goes on.
                c.Sending = new CdSender(CdBlobKind.Snapshot, DateTime.UtcNow.Ticks, c.Generation, c.AskedRevision, c.AskedId, c.Profile);
                // Once the answer is stored, the wait ends, the local file is written and input
                // comes back.
                Until(() => !CdLeave.Running, c);
                Assert.Equal(2, Stored(c));
                Assert.True(File.Exists(file) && File.GetLastWriteTimeUtc(file) > before);
                Assert.True(me.TakeInput());
            }
            finally
            {
                // If an assert failed mid-wait, the test waits for the logout to finish so the
                // next test does not start inside it. Health is then reset.
                if (CdLeave.Running) Until(() => !CdLeave.Running, c, 2000);
                me.SetHealth(me.GetMaxHealth());
            }
        }

        [Fact]
        public void Leave_Rules_NothingToSaveLeavesAtOnce_AnUnansweredSaveStopsWaitingInTime()
        {
            // Nobody's character is kept (a harmless mistake: leaving with the feature on but no one online).
            HostSession.Frames(2);
            // With nobody's character kept, logout starts no wait at all.
            Game.instance.Logout(false, false);
            Assert.False(CdLeave.Running);

            Client c = Active("Brand", 81092);
            c.AnswerSaves = false;
            try
            {
                Game.instance.Logout(false, false);
                Assert.True(CdLeave.Running);
                // The player's game never answers: the wait ends within the 20 s limit.
                int frames = 0;
                // The loop allows the limit's frames plus 100 more, so a wait that stopped only at
                // the limit still ends inside the loop. The store keeps revision 1 from
                // registration because no snapshot ever arrived.
                while (CdLeave.Running && frames < (int)(CdLeave.MaxSeconds / Time.frameStep) + 100) { HostSession.Frames(1); c.Pump(); frames++; }
                Assert.False(CdLeave.Running);
                Assert.Equal(1, Stored(c));
            }
            finally
            {
                // The world would end here; its character state with it.
                CdServer.ResetWorld();
            }
        }

        // ---------------------------------------------------------------- the host's own character

        private static long NewId() { return 820000000L + new System.Random().Next(1, 10000000); }

        // The host plays a character of the test's own (profile and account); everything is put back after.
        private void AsHost(long id, bool progress, Action body)
        {
            Game game = Game.instance;
            Player me = Player.m_localPlayer;
            PlayerProfile was = game.m_playerProfile;
            long wasId = me.GetPlayerID();
            string wasName = me.GetPlayerName();
            PlayerProfile mine = new PlayerProfile("uq_cd_host_" + id, FileHelpers.FileSource.Local);
            mine.m_playerID = id;
            mine.m_playerName = "Host" + id;
            if (progress) mine.m_worldData[4242L] = new PlayerProfile.WorldPlayerData();
            game.m_playerProfile = mine;
            me.SetPlayerID(id, mine.m_playerName);
            try { body(); }
            finally
            {
                // Switched off for a frame, the server lets go of the host's character.
                Cfg.CharServerEnabled.Entry.BoxedValue = false;
                HostSession.Frames(1);
                Cfg.CharServerEnabled.Entry.BoxedValue = true;
                CdClient.Reset();
                CdClient.PendingMessage = null;
                game.m_playerProfile = was;
                // The ids are put back on the current local player and on the captured one if that
                // object was replaced during the body.
                if (Player.m_localPlayer != null) Player.m_localPlayer.SetPlayerID(wasId, wasName);
                if (me != null && me != Player.m_localPlayer) me.SetPlayerID(wasId, wasName);
                Loaded.Ensure();
            }
        }

        [Fact]
        public void Host_OwnCharacterIsRegisteredAtStart_AndTakenBackAtTheNext()
        {
            // Start registers the host's character at revision 1 under the id's string. The next
            // Start replaces the locally changed name with the stored one.
            long id = NewId();
            AsHost(id, false, () =>
            {
                Game.instance.Start();
                Assert.True(CdServer.HostActive);
                Assert.Equal(CdProbe.Valid, CdServer.Store.Probe(id.ToString(), id, out CdSnapshot stored));
                Assert.Equal(1, stored.Revision);

                // Changed on this machine only; the next start takes the server's copy.
                Game.instance.m_playerProfile.m_playerName = "Changed here";
                Game.instance.Start();
                Assert.True(CdServer.HostActive);
                Assert.Equal("Host" + id, Game.instance.m_playerProfile.GetName());
            });
        }

        [Fact]
        public void Host_Rules_ImportRefused_ShowsWhy_AndIsNotControlled()
        {
            // A profile with progress counts as an import. With imports off, the host is not
            // controlled, the deny text waits to be shown, and nothing is stored.
            Set(Cfg.CharAllowImport, false);
            long id = NewId();
            AsHost(id, true, () =>
            {
                Game.instance.Start();
                Assert.False(CdServer.HostActive);
                Assert.Equal(CdClient.DenyText(CdReason.NewCharacterRequired), CdClient.PendingMessage);
                Assert.Equal(CdProbe.None, CdServer.Store.Probe(id.ToString(), id, out CdSnapshot _));
            });
        }

        [Fact]
        public void Host_DeathSavesTheCharacterSoonAfter()
        {
            long id = NewId();
            AsHost(id, false, () =>
            {
                Game.instance.Start();
                Assert.True(CdServer.HostActive);
                Player me = Player.m_localPlayer;
                HitData hit = new HitData();
                // The damage is large enough to kill. The save at revision 2 is awaited for up to
                // 1000 frames with no client, since the game brings the player back later.
                hit.m_damage.m_damage = 100000f;
                me.Damage(hit);
                Assert.True(me.IsDead());
                // The game brings the player back ten seconds later.
                Until(() => CdServer.Store.Probe(id.ToString(), id, out CdSnapshot s) == CdProbe.Valid && s.Revision == 2, null, 1000);
            });
        }

        // ---------------------------------------------------------------- admin page: archive and resume

        [Fact]
        public void AdminPage_ArchivePutsEveryCharacterAside_TheNextJoinRegistersAgain()
        {
            Client c = Active("Arne", 81101);
            // With the only player gone, the archive runs at once. It raises the store generation
            // by one, removes the character, and creates a folder under the world's 16-digit hex
            // uid.
            Leave(c);
            HostSession.Frames(2);
            int generation = CdServer.Store.Generation;
            Assert.True(CdPanelBridge.Request(1));
            Assert.Equal("cd_res_archived", CdPanelBridge.LastMessage);
            Assert.Equal(generation + 1, CdServer.Store.Generation);
            Assert.Equal(CdProbe.None, CdServer.Store.Probe(c.Account, c.CharacterId, out CdSnapshot _));
            Assert.NotEmpty(Directory.GetDirectories(Path.Combine(CdWorldStore.RootFolder(), ZNet.instance.GetWorldUID().ToString("x16"), "archive")));

            // The same character comes back and is registered anew.
            Client again = Join(c.Account, "Arne", c.CharacterId, ProfileBytes(c.CharacterId, "Arne", false));
            Until(() => again.Peer.IsReady(), again);
            // The returning character is unknown again, so it is asked to upload as new.
            Assert.Equal(CdStateCode.NeedUpload, again.States[0].Code);
        }

        [Fact]
        public void AdminPage_ResumeLiftsAWaitingArchive_OnlyTheMasterArchives()
        {
            Client c = Active("Siv", 81111);
            try
            {
                ResumeThenMasterOnly(c);
            }
            finally
            {
                // Never leave an archive waiting for the tests after this one.
                if (!string.IsNullOrEmpty(CdServer.Store.State.PendingArchive)) { CdServer.Store.State.PendingArchive = ""; CdServer.Store.SaveState(); }
            }
        }

        private void ResumeThenMasterOnly(Client c)
        {
            // Someone is online: the archive waits for them, and nobody new may enter meanwhile.
            Assert.True(CdPanelBridge.Request(1));
            Assert.Equal("cd_res_archive_pending", CdPanelBridge.LastMessage);
            Assert.Equal("cd_block_archive_pending", CdServer.AdminBlock(1));
            Client late = Join(Account("late"), "Late", 81112, ProfileBytes(81112, "Late", false));
            Until(() => late.States.Any(s => s.Code == CdStateCode.Denied), late);
            Assert.Equal(CdReason.ArchivePending, late.States.Last().Reason);

            int generation = CdServer.Store.Generation;
            // Resume drops the pending archive. After the online player leaves, the generation is
            // unchanged and the character is still counted.
            Assert.True(CdPanelBridge.Request(2));
            Assert.Equal("cd_res_resumed", CdPanelBridge.LastMessage);
            Run(5, c);
            Leave(c);
            Run(5);
            Assert.Equal(generation, CdServer.Store.Generation);
            Assert.Equal(1, CdServer.Store.CountFor(c.Account));
            // A harmless mistake: resume again with nothing waiting.
            CdPanelBridge.Request(2);
            Assert.Equal("cd_block_nothing_to_resume", CdPanelBridge.LastMessage);

            // An admin who is not the master (the first id on the admin list) may not archive.
            Client admin = Active("Vigdis", 81113);
            List<string> admins = ZNet.instance.m_adminList.m_list;
            // Inserting another id at position 0 makes it the master. The test admin is added at
            // the end, and both are removed in finally.
            admins.Insert(0, "master-cd");
            admins.Add(admin.Account);
            try
            {
                ZPackage op = new ZPackage();
                op.Write(1);
                // The archive request is routed as if sent from the admin's peer. It gets exactly
                // one reply refusing it, the generation is unchanged and no archive is pending.
                List<ZPackage> res = Loaded.Capture(CdNet.RpcAdminRes, () => ZRoutedRpc.instance.InvokeRoutedRPCAs(admin.Peer.m_uid, ZNet.GetUID(), CdNet.RpcAdmin, op));
                Assert.Equal("mg_denied_master_only", Assert.Single(res).ReadString());
                Assert.Equal(generation, CdServer.Store.Generation);
                Assert.Null(CdServer.AdminBlock(1));
            }
            finally
            {
                admins.Remove("master-cd");
                admins.Remove(admin.Account);
            }
        }

        // ---------------------------------------------------------------- 3. admin page

        [Fact]
        public void AdminPage_ListsCharactersAndBackups_RestoresABackup()
        {
            string account = Account("hilda");
            long id = 81051;
            byte[] first = ProfileBytes(id, "Hilda", false);
            Client c = Join(account, "Hilda", id, first);
            Until(() => c.Peer.IsReady(), c);
            // A Final at revision 2 turns the registered revision 1 into the single backup that
            // the panel lists.
            c.Sending = new CdSender(CdBlobKind.Final, DateTime.UtcNow.Ticks, c.Generation, 2, 0, ProfileBytes(id, "Hilda later", false));
            Until(() => c.SaveResults.Count == 1, c);

            // Online, the character can not be restored under the player.
            Assert.True(CdPanelBridge.Request(3));
            CdWorldStore.CdCharInfo mine = CdPanelBridge.Chars.Single(x => x.Account == account);
            Assert.Equal(2, mine.Revision);
            Assert.Equal(1, mine.Backups);
            Assert.True(mine.Online);
            // Request 4 loads the backups for one account and character; request 5 restores the
            // named backup file.
            Assert.True(CdPanelBridge.Request(4, account, id, ""));
            Assert.Equal(account, CdPanelBridge.BackupsAccount);
            CdWorldStore.CdBackupInfo backup = Assert.Single(CdPanelBridge.Backups);
            Assert.Equal(1, backup.Revision);
            CdPanelBridge.Request(5, account, id, backup.File);
            Assert.Equal("cd_res_online", CdPanelBridge.LastMessage);

            Leave(c);
            HostSession.Frames(2);
            // A harmless mistake: a file name with a path is refused.
            CdPanelBridge.Request(5, account, id, "../" + backup.File);
            Assert.Equal("cd_res_failed", CdPanelBridge.LastMessage);
            // Restoring the revision 1 backup stores a new revision 3 holding the first upload's
            // bytes, rather than rolling the number back.
            CdPanelBridge.Request(5, account, id, backup.File);
            Assert.Equal("cd_res_restored", CdPanelBridge.LastMessage);
            Assert.Equal(CdProbe.Valid, CdServer.Store.Probe(account, id, out CdSnapshot stored));
            Assert.Equal(3, stored.Revision);
            Assert.Equal(first, stored.Payload);
        }
    }
}
