/*
 * Holds each remote player back at connection time until their character is settled, then drives
 * that player's saves for the rest of the session. Every connection gets a CdSession in Sessions,
 * keyed by its ZRpc. The session moves from Waiting, through Evaluating, to either Restoring (the
 * stored copy is streamed down and must be acknowledged) or WaitUpload and Registering (the
 * client's own file is checked and written as revision 1). After that it is Active, and Closing is
 * the end of every path. Store reads and writes run on Worker, and their follow-up delegates only
 * run when Step or ShutdownFlush take the finished jobs, so all session state is changed on the
 * calling thread. Step also expires deadlines and asks at most one due character for a snapshot at
 * a time. The host's session (_host) goes through the same save logic, but it is filled in
 * synchronously and has no Rpc.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // The authority side: the server keeps every character of this world.  A connecting client
    // says Hello; its peer info is held back until its character is restored from the store or
    // registered, so nobody enters the world with a character the server does not hold.  Saves
    // are asked for by the server, one character at a time: about 3 minutes after a change,
    // every 10 minutes while idle, and at once on death, world save, kick and stop.  The host's
    // own character takes the same way without the network (CdClient's local calls).
    internal static class CdServer
    {
        const float ChangedDelay = 180f;   // a change is saved about 3 minutes later
        const float IdleInterval = 600f;   // and every 10 minutes anyway
        /// <summary>
        /// Seconds a new connection has to get from connecting to being released; after that Step
        /// denies it with Timeout.
        /// </summary>
        const float AdmissionSeconds = 100f;
        /// <summary>
        /// A save request with no answer within this many seconds is counted as a failure by Step
        /// through SaveFailed, which also starts the back-off.
        /// </summary>
        const float RequestTimeout = 60f;
        /// <summary>
        /// A flush that has not ended within this many seconds is marked failed, so KickMayProceed
        /// and FlushAllDone stop waiting for it.
        /// </summary>
        const float FlushTimeout = 15f;
        // Upload, Snapshot and Final may come from a client; Restore only goes to it.
        const long ClientKinds = (1L << (int)CdBlobKind.Upload) | (1L << (int)CdBlobKind.Snapshot) | (1L << (int)CdBlobKind.Final);

        /// <summary>
        /// The game's own PeerInfo handler, found by reflection; PassPeerInfo calls it to hand on a
        /// held package and does nothing when this lookup found no method.
        /// </summary>
        static readonly MethodInfo M_peerInfo = AccessTools.Method(typeof(ZNet), "RPC_PeerInfo");

        /// <summary>
        /// Opened lazily by EnsureStore for the current world UID and set back to null by
        /// ResetWorld; all store work goes through this instance.
        /// </summary>
        internal static CdWorldStore Store;
        /// <summary>
        /// Only remote connections live here; the host's session is kept apart in _host and is
        /// handled separately wherever both are visited.
        /// </summary>
        static readonly Dictionary<ZRpc, CdSession> Sessions = new Dictionary<ZRpc, CdSession>();
        /// <summary>
        /// Reused copy of the sessions, so Step can remove entries from Sessions while it walks
        /// them.
        /// </summary>
        static readonly List<CdSession> Scratch = new List<CdSession>();
        /// <summary>
        /// Null on a dedicated server, when the host's character is not controlled, and after an
        /// archive.
        /// </summary>
        static CdSession _host;
        /// <summary>
        /// Runs store jobs off the main thread; finished jobs carry their follow-up delegate in Tag
        /// and are picked up by Step or ShutdownFlush.
        /// </summary>
        static readonly CdWorker Worker = new CdWorker();
        /// <summary>
        /// Set by BeginFlushAll and cleared by NoteFlushFinished; while it is set, Step sends no
        /// ordinary save requests.
        /// </summary>
        static bool _flushing;
        /// <summary>
        /// Remembers that opening failed, so EnsureStore does not retry on every call; ResetWorld
        /// clears it for the next world.
        /// </summary>
        static bool _storeFailed;

        internal static bool Enabled
        {
            get
            {
                ZNet z = ZNet.instance;
                // Needs a running ZNet that is the server and the config switch on; a client or a
                // missing config entry gives false.
                return z != null && z.IsServer() && Cfg.CharServerEnabled != null && Cfg.CharServerEnabled.Value;
            }
        }

        internal static bool HostActive { get { return _host != null && _host.Phase == CdPhase.Active; } }

        // Characters with a change not yet stored, requests on their way, and writes in progress.
        internal static int SavesWaiting
        {
            get
            {
                int n = Worker.Pending;
                // Counts queued worker jobs plus every active character with work left. For
                // example, two queued writes, one dirty client and an in-flight host give 4.
                foreach (CdSession s in Sessions.Values) if (s.Phase == CdPhase.Active && (s.Dirty || s.Urgent || s.InFlight)) n++;
                if (HostActive && (_host.Dirty || _host.Urgent || _host.InFlight)) n++;
                return n;
            }
        }

        /// <summary>
        /// Used as the id of each save request and of the restore transfer; answers are matched to
        /// requests by comparing these ids.
        /// </summary>
        static long NewId() { return DateTime.UtcNow.Ticks; }

        static bool EnsureStore()
        {
            // Returns true once a store is open. It returns false while the world UID is still 0,
            // and for the rest of this world after a failed open.
            if (Store != null) return true;
            if (_storeFailed) return false;
            ZNet z = ZNet.instance;
            long uid = z != null ? z.GetWorldUID() : 0L;
            if (uid == 0L) return false;
            try
            {
                Store = CdWorldStore.Open(uid);
                // CdClient is told the world UID as soon as the store opens.
                CdClient.SetWorld(uid);
                Plugin.Log("CharacterData: characters of this world are kept on the server (generation " + Store.Generation + ").");
                return true;
            }
            catch (Exception e)
            {
                _storeFailed = true;
                Plugin.Warn("CharacterData: the character store could not be opened: " + e.Message);
                return false;
            }
        }

        // ZNet is going away: nothing of this world carries into the next one.
        internal static void ResetWorld()
        {
            Sessions.Clear();
            _host = null;
            Store = null;
            // Cleared so that the next world tries to open its own store again.
            _storeFailed = false;
            _flushing = false;
            CdWorldSaveWatch.Reset();
        }

        // ---------------------------------------------------------------------
        // Admission
        // ---------------------------------------------------------------------

        internal static void OnServerConnection(ZNetPeer peer)
        {
            // Does nothing while the feature is off, so the game's handlers stay in place for that
            // peer.
            if (!Enabled || peer == null || peer.m_rpc == null) return;
            // Every connection starts held back, with AdmissionSeconds to finish; Step denies it
            // once the deadline has passed.
            var s = new CdSession { Rpc = peer.m_rpc, Phase = CdPhase.Waiting, Deadline = Time.realtimeSinceStartup + AdmissionSeconds };
            // A second connection on the same ZRpc replaces the earlier session.
            Sessions[peer.m_rpc] = s;
            peer.m_rpc.Register<ZPackage>(CdNet.RpcHello, OnHello);
            peer.m_rpc.Register<ZPackage>(CdNet.RpcBlob, OnBlob);
            peer.m_rpc.Register<ZPackage>(CdNet.RpcAck, OnAck);
            peer.m_rpc.Register<ZPackage>(CdNet.RpcWish, OnWish);
            // Replaces the game's handler: the peer info waits here until the character is ready.
            peer.m_rpc.Register<ZPackage>("PeerInfo", OnPeerInfo);
        }

        /// <summary>
        /// Peers with no session, such as vanilla joins in maintenance or while the feature is off,
        /// are never pending.
        /// </summary>
        internal static bool IsAdmissionPending(ZNetPeer peer)
        {
            CdSession s;
            return peer != null && peer.m_rpc != null && Sessions.TryGetValue(peer.m_rpc, out s) && !s.Released;
        }

        static void OnPeerInfo(ZRpc rpc, ZPackage pkg)
        {
            CdSession s;
            // Peer info from connections that are untracked or already released goes straight to
            // the game's handler.
            if (!Sessions.TryGetValue(rpc, out s) || s.Released) { PassPeerInfo(rpc, pkg); return; }
            // Only the latest package is kept; Release hands it on once the character is ready.
            s.PendingPeerInfo = pkg;
            // The client sends its Hello before its peer info: none means no Ultimate QOL there.
            if (!s.HelloSeen) Deny(s, CdReason.ModRequired);
        }

        static void PassPeerInfo(ZRpc rpc, ZPackage pkg)
        {
            if (ZNet.instance == null || M_peerInfo == null || pkg == null) return;
            // Rewound so the game's handler reads the package from its start.
            pkg.SetPos(0);
            M_peerInfo.Invoke(ZNet.instance, new object[] { rpc, pkg });
        }

        static void Release(CdSession s)
        {
            // The flag is set before the hand-off, so any later call returns at once and the
            // package is passed on no more than once.
            if (s.Released) return;
            s.Released = true;
            ZPackage held = s.PendingPeerInfo;
            s.PendingPeerInfo = null;
            if (held != null) PassPeerInfo(s.Rpc, held);
        }

        static void SendState(CdSession s, CdStateCode code, CdReason reason, long revision)
        {
            if (s.Rpc == null) return;
            ZPackage pkg = new ZPackage();
            // Layout read by the client: state code, reason, store generation, revision and world
            // UID, with zeros while no store is open.
            pkg.Write((int)code);
            pkg.Write((int)reason);
            pkg.Write(Store != null ? Store.Generation : 0);
            pkg.Write(revision);
            pkg.Write(Store != null ? Store.WorldUid : 0L);
            s.Rpc.Invoke(CdNet.RpcState, pkg);
        }

        // The client learns why and is sent back to the menu; the connection closes shortly after.
        static void Deny(CdSession s, CdReason reason)
        {
            Plugin.Log("CharacterData: '" + s.Name + "' (" + s.AccountId + ") was not admitted: " + reason + ".");
            // Sending may throw on a connection that is already failing; the session is closed
            // whatever happens.
            try
            {
                SendState(s, CdStateCode.Denied, reason, 0);
                s.Rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorConnectFailed);
            }
            catch { }
            // Closing ends any restore stream, and Step disconnects the peer once this 2 second
            // deadline passes.
            s.Phase = CdPhase.Closing;
            s.Sender = null;
            s.Deadline = Time.realtimeSinceStartup + 2f;
        }

        static void OnHello(ZRpc rpc, ZPackage pkg)
        {
            CdSession s;
            // Unknown connections and a repeated Hello are ignored, so a session reads its
            // identity only once.
            if (!Sessions.TryGetValue(rpc, out s) || s.HelloSeen) return;
            try
            {
                s.Protocol = pkg.ReadInt();
                s.CharacterId = pkg.ReadLong();
                s.Name = pkg.ReadString();
            }
            catch { Deny(s, CdReason.ProtocolMismatch); return; }
            s.HelloSeen = true;
            ZNetPeer peer = CdGame.PeerOf(ZNet.instance, rpc);
            // The account id is the socket's host name; any failure or null leaves it empty.
            try { s.AccountId = peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() ?? "" : ""; } catch { s.AccountId = ""; }
            if (s.Protocol != CdNet.Protocol) { Deny(s, CdReason.ProtocolMismatch); return; }
            if (!EnsureStore()) { Deny(s, CdReason.StoreUnavailable); return; }
            if (Store.State.NeedsDecision)
            {
                // Not controlled until an administrator has decided; the player joins as in vanilla.
                SendState(s, CdStateCode.Maintenance, CdReason.NeedsDecision, 0);
                Release(s);
                // The session is dropped entirely, so this player is not held, timed out or asked
                // for saves.
                Sessions.Remove(rpc);
                return;
            }
            if (!string.IsNullOrEmpty(Store.State.PendingArchive)) { Deny(s, CdReason.ArchivePending); return; }
            // The same account and character id already in play, on another connection or as the
            // host, is refused.
            if (IsOnline(s.AccountId, s.CharacterId, s)) { Deny(s, CdReason.AlreadyConnected); return; }
            s.Phase = CdPhase.Evaluating;
            // Plain locals are captured for the worker, so the background job touches neither the
            // session nor the static Store field.
            string account = s.AccountId;
            long id = s.CharacterId;
            CdWorldStore store = Store;
            CdSnapshot snap = null;
            CdProbe probe = CdProbe.None;
            int count = 0;
            // The probe and the account's character count run on the worker; Evaluated runs later,
            // when Step takes the finished job.
            Submit(delegate { probe = store.Probe(account, id, out snap); count = store.CountFor(account); },
                delegate(CdJob job) { Evaluated(s, job, probe, snap, count); });
        }

        static void Evaluated(CdSession s, CdJob job, CdProbe probe, CdSnapshot snap, int count)
        {
            // Results for a session that was denied or moved on in the meantime, or for a world
            // that was reset, are dropped.
            if (s.Phase != CdPhase.Evaluating || Store == null) return;
            if (job.Error != null) { Plugin.Warn("CharacterData: reading the store failed: " + job.Error); Deny(s, CdReason.StoreUnavailable); return; }
            if (probe == CdProbe.Inconsistent)
            {
                Plugin.Warn("CharacterData: the stored copy of '" + s.Name + "' is damaged; an administrator can restore one of its backups.");
                Deny(s, CdReason.CharacterInconsistent);
                return;
            }
            if (probe == CdProbe.Valid)
            {
                // Revision and payload hash are kept so that OnAck can check that the client took
                // exactly this version.
                s.Revision = snap.Revision;
                s.Generation = snap.Generation;
                s.RestoreHash = snap.PayloadHash;
                s.Phase = CdPhase.Restoring;
                SendState(s, CdStateCode.Restore, CdReason.None, snap.Revision);
                // The stored payload is streamed by Step through Pump, three pieces per call,
                // until the sender reports it is done.
                s.Sender = new CdSender(CdBlobKind.Restore, NewId(), snap.Generation, snap.Revision, 0L, snap.Payload);
                return;
            }
            // Lowering the limit later never removes a registered character: it only stops new ones.
            if (count >= Cfg.CharLimit.Value) { Deny(s, CdReason.LimitReached); return; }
            // The client must now send its own file as an Upload; OnBlob accepts it only in this
            // phase.
            s.Phase = CdPhase.WaitUpload;
            SendState(s, CdStateCode.NeedUpload, CdReason.None, 0);
        }

        /// <summary>
        /// Sessions without a Hello, closing sessions and the excluded one do not count; the host's
        /// session is compared as well.
        /// </summary>
        static bool IsOnline(string account, long id, CdSession except)
        {
            foreach (CdSession o in Sessions.Values)
                if (o != except && o.HelloSeen && o.Phase != CdPhase.Closing && o.CharacterId == id && o.AccountId == account) return true;
            return _host != null && _host != except && _host.CharacterId == id && _host.AccountId == account;
        }

        // Whether a character may be registered: brand new, or an import where allowed.
        static CdReason CheckNew(PlayerProfile profile, long characterId)
        {
            // The uploaded profile must carry the same player id the client gave in its Hello.
            if (profile.GetPlayerID() != characterId) return CdReason.WrongIdentity;
            // A profile with progress counts as an import and is refused unless imports are
            // allowed.
            if (CdProfile.HasProgress(profile) && !Cfg.CharAllowImport.Value) return CdReason.NewCharacterRequired;
            return CdReason.None;
        }

        static void OnAck(ZRpc rpc, ZPackage pkg)
        {
            CdSession s;
            // Acknowledgements are only taken while a restore is under way; late or repeated ones
            // are ignored.
            if (!Sessions.TryGetValue(rpc, out s) || s.Phase != CdPhase.Restoring) return;
            try
            {
                bool ok = pkg.ReadBool();
                long revision = pkg.ReadLong();
                byte[] hash = pkg.ReadByteArray();
                CdReason reason = (CdReason)pkg.ReadInt();
                // Acceptance needs success, the revision that was sent and the same payload hash;
                // anything else closes the session after 5 seconds.
                if (ok && revision == s.Revision && SameHash(hash, s.RestoreHash))
                {
                    s.RestoreHash = null;
                    Activate(s);
                    return;
                }
                // The client leaves by itself; its stored copy stays as it was.
                Plugin.Warn("CharacterData: '" + s.Name + "' could not take over the stored character (" + reason + ").");
                s.Phase = CdPhase.Closing;
                s.Deadline = Time.realtimeSinceStartup + 5f;
            }
            catch (Exception e) { Plugin.Warn("CharacterData: bad acknowledgement: " + e.Message); }
        }

        static bool SameHash(byte[] a, byte[] b)
        {
            // Null or different lengths count as different; otherwise the arrays are compared byte
            // by byte.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        static void Activate(CdSession s)
        {
            float now = Time.realtimeSinceStartup;
            s.Phase = CdPhase.Active;
            // A registered or restored character carries on under the store's current generation.
            s.Generation = Store != null ? Store.Generation : s.Generation;
            s.LastConfirmed = now;
            // The first idle save falls 10 minutes after entering; changes and urgent events can
            // bring it forward.
            s.NextDue = now + IdleInterval;
            // Only now does the game get the held peer info and let the player into the world.
            Release(s);
            Plugin.Log("CharacterData: '" + s.Name + "' entered with the server's character (revision " + s.Revision + ").");
        }

        // ---------------------------------------------------------------------
        // Files from the client: first registration, snapshots and the last version
        // ---------------------------------------------------------------------

        static void OnBlob(ZRpc rpc, ZPackage pkg)
        {
            CdSession s;
            // Pieces from closing sessions and unknown connections are dropped.
            if (!Sessions.TryGetValue(rpc, out s) || s.Phase == CdPhase.Closing) return;
            // ClientKinds is passed as the mask of kinds a client may send. A negative result
            // discards the partial transfer, zero means more pieces are awaited, and any positive
            // value means the file can be taken.
            int r = s.Incoming.Add(pkg, Time.realtimeSinceStartup, ClientKinds);
            if (r < 0)
            {
                s.Incoming.Reset();
                // A refused transfer during registration ends the admission; for an active player
                // it is only discarded.
                if (s.Phase == CdPhase.WaitUpload) Deny(s, CdReason.UploadRejected);
                return;
            }
            if (r == 0) return;
            CdBlobMeta meta;
            byte[] raw = s.Incoming.TakeRaw(out meta);
            s.Incoming.Reset();
            if (meta == null) return;
            // An upload counts only while the server is waiting for one, so a second or late
            // upload is ignored.
            if (meta.Kind == CdBlobKind.Upload)
            {
                if (s.Phase != CdPhase.WaitUpload) return;
                if (raw == null) { Deny(s, CdReason.UploadRejected); return; }
                Register(s, raw);
                return;
            }
            // Snapshots and final versions are only stored for active characters.
            if (s.Phase != CdPhase.Active) return;
            // An unreadable file is answered as Invalid and counts as a failed save, with
            // back-off.
            if (raw == null) { SendSaveRes(s, meta.RequestId, false, s.Revision, CdSaveResult.Invalid); SaveFailed(s, meta.RequestId); return; }
            StoreVersion(s, raw, meta.Revision, meta.Generation, meta.RequestId);
        }

        static void Register(CdSession s, byte[] raw)
        {
            PlayerProfile profile; string why;
            // The file must parse as a profile before anything is written.
            if (!CdProfile.TryParse(raw, "uq_cd_check", FileHelpers.FileSource.Local, out profile, out why))
            {
                Plugin.Warn("CharacterData: the character of '" + s.Name + "' could not be read: " + why);
                Deny(s, CdReason.UploadRejected);
                return;
            }
            CdReason reason = Store == null ? CdReason.StoreUnavailable : CheckNew(profile, s.CharacterId);
            if (reason != CdReason.None) { Deny(s, reason); return; }
            // Registering stops OnBlob from taking a second upload while this write runs.
            s.Phase = CdPhase.Registering;
            // A new character is always stored as revision 1 of the current generation.
            CdSnapshot snap = NewSnapshot(s, raw, 1, Store.Generation);
            CdWorldStore store = Store;
            string account = s.AccountId;
            CdSaveResult result = CdSaveResult.IoError;
            Submit(delegate
            {
                // Checked again where it is written: two first connections of one account at once.
                if (store.CountFor(account) >= Cfg.CharLimit.Value) { result = CdSaveResult.Blocked; return; }
                result = store.Save(snap);
            },
            delegate(CdJob job)
            {
                // Answers for a session that was denied or dropped in the meantime are ignored.
                if (s.Phase != CdPhase.Registering) return;
                if (result == CdSaveResult.Blocked) { Deny(s, CdReason.LimitReached); return; }
                if (job.Error != null || result != CdSaveResult.Ok) { Deny(s, CdReason.StoreUnavailable); return; }
                s.Revision = 1;
                SendState(s, CdStateCode.Registered, CdReason.None, 1);
                Plugin.Log("CharacterData: registered '" + s.Name + "' (" + s.AccountId + ").");
                Activate(s);
            });
        }

        /// <summary>
        /// Reads Store.WorldUid, so it needs an open store; each caller checks Store first.
        /// </summary>
        static CdSnapshot NewSnapshot(CdSession s, byte[] raw, long revision, int generation)
        {
            return new CdSnapshot
            {
                WorldUid = Store.WorldUid, CharacterId = s.CharacterId, AccountId = s.AccountId, SessionId = s.SessionId,
                DisplayName = s.Name, Generation = generation, Revision = revision, SavedUtcTicks = DateTime.UtcNow.Ticks, Payload = raw,
            };
        }

        // Writes one version off the main thread and answers the client (or the host) when done.
        static void StoreVersion(CdSession s, byte[] raw, long revision, int generation, long requestId)
        {
            // Without a store the request fails at once and is retried after the back-off.
            if (Store == null) { SaveFailed(s, requestId); return; }
            CdSnapshot snap = NewSnapshot(s, raw, revision, generation);
            CdWorldStore store = Store;
            CdSaveResult result = CdSaveResult.IoError;
            // The write runs on the worker; the delegate runs later on the thread that takes the
            // job.
            Submit(delegate { result = store.Save(snap); }, delegate(CdJob job)
            {
                // A job that threw counts as an I/O error even if the save had set a result.
                if (job.Error != null) result = CdSaveResult.IoError;
                bool ok = result == CdSaveResult.Ok;
                if (ok)
                {
                    s.Revision = revision;
                    s.Dirty = false;
                    s.Urgent = false;
                    s.Failures = 0;
                    s.RetryAt = 0f;
                    s.LastConfirmed = Time.realtimeSinceStartup;
                    // A stored version clears every pending reason and pushes the next idle save
                    // 10 minutes on.
                    s.NextDue = s.LastConfirmed + IdleInterval;
                }
                else Plugin.Warn("CharacterData: a version of '" + s.Name + "' was not stored (" + result + ").");
                // Only the answer to the current request ends it; an answer to an older request
                // leaves a newer one running.
                if (s.InFlight && s.RequestId == requestId) s.InFlight = false;
                if (s.FlushPending && s.FlushRequestId == requestId) { s.FlushPending = false; s.FlushDone = ok; s.FlushFailed = !ok; }
                if (!ok) SaveFailed(s, requestId);
                // The answer carries the session's revision after the write: the new one on
                // success and the unchanged one on failure. The host has no Rpc, so nothing is
                // sent for it.
                SendSaveRes(s, requestId, ok, s.Revision, result);
            });
        }

        static void SaveFailed(CdSession s, long requestId)
        {
            if (s.InFlight && s.RequestId == requestId) s.InFlight = false;
            if (s.FlushPending && s.FlushRequestId == requestId) { s.FlushPending = false; s.FlushFailed = true; }
            s.Failures++;
            // Back-off grows by 10 seconds per failure in a row and stops at 120. For example, the
            // third failure waits 30 seconds, and the twelfth and later wait 120.
            s.RetryAt = Time.realtimeSinceStartup + Mathf.Min(120f, 10f * s.Failures);
        }

        static void SendSaveRes(CdSession s, long requestId, bool ok, long revision, CdSaveResult code)
        {
            if (s.Rpc == null) return;
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(requestId);
                pkg.Write(ok);
                pkg.Write(revision);
                pkg.Write((int)code);
                s.Rpc.Invoke(CdNet.RpcSaveRes, pkg);
            }
            catch { }
        }

        static void OnWish(ZRpc rpc, ZPackage pkg)
        {
            CdSession s;
            // Wishes only count for active characters; a package that cannot be read is ignored.
            if (!Sessions.TryGetValue(rpc, out s) || s.Phase != CdPhase.Active) return;
            try { Wish(s, (CdWhy)pkg.ReadInt()); }
            catch { }
        }

        static void Wish(CdSession s, CdWhy why)
        {
            float now = Time.realtimeSinceStartup;
            // The time of each wish is recorded, whatever its reason.
            s.LastWishAt = now;
            switch (why)
            {
                case CdWhy.Changed:
                    // DirtySince is only set on the first change, so later changes do not push the
                    // save back; ChangedDelay counts from the earliest one.
                    if (!s.Dirty) { s.Dirty = true; s.DirtySince = now; }
                    break;
                case CdWhy.Busy:
                    // The client could not take a snapshot now: ask again a little later.
                    s.InFlight = false;
                    s.RetryAt = now + 5f;
                    break;
                default:
                    // Any other reason asks for a save at the next chance.
                    s.Urgent = true;
                    break;
            }
        }

        // ---------------------------------------------------------------------
        // The host's own character
        // ---------------------------------------------------------------------

        internal static void HostBegin(Game game)
        {
            // Cleared first, so any early return leaves the host uncontrolled.
            _host = null;
            ZNet z = ZNet.instance;
            // Enabled is checked first, which makes sure ZNet exists before IsDedicated is called;
            // a dedicated server has no host character.
            if (!Enabled || z.IsDedicated() || game == null) return;
            if (!EnsureStore()) return;
            PlayerProfile profile = CdGame.ProfileOf(game);
            string account = CdGame.LocalUserId();
            if (profile == null || string.IsNullOrEmpty(account))
            {
                Plugin.Warn("CharacterData: the host's account is not known; the host's character is not kept on the server.");
                return;
            }
            // The host has no peer info to hold back, so the session starts as released and with
            // its Hello seen.
            var s = new CdSession { IsHost = true, AccountId = account, CharacterId = profile.GetPlayerID(), Name = profile.GetName() ?? "", HelloSeen = true, Released = true };
            // Unlike a remote player, the host is never refused here; the character simply stays
            // uncontrolled this session.
            if (Store.State.NeedsDecision || !string.IsNullOrEmpty(Store.State.PendingArchive))
            {
                Plugin.Log("CharacterData: the store waits for an administrator decision; the host's character is not controlled this time.");
                return;
            }
            CdSnapshot snap;
            // For the host, the probe, the restore and the first save all run synchronously on the
            // calling thread.
            CdProbe probe = Store.Probe(account, s.CharacterId, out snap);
            CdReason reason = CdReason.None;
            if (probe == CdProbe.Inconsistent) reason = CdReason.CharacterInconsistent;
            else if (probe == CdProbe.Valid)
            {
                // The stored version replaces the host's running character.
                reason = CdClient.ApplyRestore(game, snap.Payload, snap.Revision, null);
                s.Revision = snap.Revision;
            }
            else if (Store.CountFor(account) >= Cfg.CharLimit.Value) reason = CdReason.LimitReached;
            else
            {
                reason = CheckNew(profile, s.CharacterId);
                byte[] raw = reason == CdReason.None ? CdClient.CaptureNow(game) : null;
                if (reason == CdReason.None && raw == null) reason = CdReason.UploadRejected;
                // Registration for the host captures the current character and writes it as
                // revision 1 straight away.
                if (reason == CdReason.None && Store.Save(NewSnapshot(s, raw, 1, Store.Generation)) != CdSaveResult.Ok) reason = CdReason.StoreUnavailable;
                s.Revision = 1;
            }
            if (reason != CdReason.None)
            {
                Plugin.Warn("CharacterData: the host's character is not kept on the server (" + reason + ").");
                // The reason is shown to the host through CdClient's pending message.
                CdClient.PendingMessage = CdClient.DenyText(reason);
                return;
            }
            _host = s;
            Activate(s);
            // Only a fully started host session marks the local client session as active.
            CdClient.SessionActive = true;
        }

        internal static void WishHost(CdWhy why)
        {
            if (HostActive) Wish(_host, why);
        }

        internal static void HostBusy(long requestId)
        {
            // An answer for any request other than the current one is ignored.
            if (_host == null || _host.RequestId != requestId) return;
            _host.InFlight = false;
            _host.RetryAt = Time.realtimeSinceStartup + 5f;
            // A busy reply ends a pending flush as failed.
            if (_host.FlushPending && _host.FlushRequestId == requestId) { _host.FlushPending = false; _host.FlushFailed = true; }
        }

        internal static void HostSnapshot(long requestId, byte[] raw)
        {
            // Snapshots that arrive after the host session ended, or arrive empty, are dropped.
            if (!HostActive || raw == null) return;
            // The host's version number is one past the current one. For example, revision 4 is
            // stored as 5, and StoreVersion sets Revision to 5 if the write works.
            StoreVersion(_host, raw, _host.Revision + 1, Store != null ? Store.Generation : 0, requestId);
        }

        // The host leaves: its last version is written before this returns.
        internal static void HostFinalSync(byte[] raw)
        {
            if (!HostActive || Store == null || raw == null) return;
            // Written directly rather than through the worker, so the write is over when this
            // returns.
            CdSaveResult r = Store.Save(NewSnapshot(_host, raw, _host.Revision + 1, Store.Generation));
            if (r == CdSaveResult.Ok) { _host.Revision++; _host.Dirty = false; }
            else Plugin.Warn("CharacterData: the host's last version was not stored (" + r + ").");
        }

        // ---------------------------------------------------------------------
        // Asking for saves
        // ---------------------------------------------------------------------

        static void Request(CdSession s, bool urgent)
        {
            // A fresh id for every request makes answers to earlier requests stop matching.
            s.RequestId = NewId();
            // The client is asked for the next revision. For example, a character at revision 7 is
            // asked for 8.
            s.ExpectedRevision = s.Revision + 1;
            s.InFlight = true;
            // RetryAt serves here as the answer deadline; Step counts the request as failed once
            // it has passed.
            s.RetryAt = Time.realtimeSinceStartup + RequestTimeout;
            // The host's snapshot is requested locally; its answer comes back through HostSnapshot
            // or HostBusy.
            if (s.IsHost) { CdClient.RequestLocalSnapshot(s.RequestId); return; }
            ZPackage pkg = new ZPackage();
            pkg.Write(s.RequestId);
            pkg.Write(s.ExpectedRevision);
            pkg.Write(Store != null ? Store.Generation : s.Generation);
            pkg.Write(urgent);
            s.Rpc.Invoke(CdNet.RpcSaveReq, pkg);
        }

        static bool Due(CdSession s, float now)
        {
            // Nothing is due while a request is running or during a back-off.
            if (s.Phase != CdPhase.Active || s.InFlight || now < s.RetryAt) return false;
            // For example, a change at 100 seconds becomes due at 280, unless it is urgent or the
            // idle time comes first.
            return s.Urgent || (s.Dirty && now - s.DirtySince >= ChangedDelay) || now >= s.NextDue;
        }

        internal static void Step()
        {
            // Finished store jobs are delivered first, so their results are in place before
            // deadlines and picks are checked.
            CdWorldSaveWatch.Poll();
            CdJob job;
            while (Worker.TryTake(out job))
            {
                Action<CdJob> then = job.Tag as Action<CdJob>;
                if (then != null) then(job);
            }
            if (!Enabled)
            {
                // Switched off: nobody is held back or controlled any more.
                if (Sessions.Count > 0)
                {
                    // Closing sessions are not released; every other held player gets into the
                    // world as in vanilla.
                    foreach (CdSession s in new List<CdSession>(Sessions.Values)) if (s.Phase != CdPhase.Closing) Release(s);
                    Sessions.Clear();
                }
                _host = null;
                return;
            }
            // An open is tried on each call, so a store can open once the world UID is known.
            EnsureStore();
            float now = Time.realtimeSinceStartup;
            ZNet z = ZNet.instance;
            Scratch.Clear();
            Scratch.AddRange(Sessions.Values);
            // A running host request also blocks new requests, because only one character is asked
            // at a time.
            bool inFlight = _host != null && _host.InFlight;
            foreach (CdSession s in Scratch)
            {
                ZNetPeer peer = CdGame.PeerOf(z, s.Rpc);
                // A session whose peer has gone or disconnected is removed without any further
                // step.
                if (peer == null || !s.Rpc.IsConnected()) { Sessions.Remove(s.Rpc); continue; }
                if (s.Phase == CdPhase.Closing)
                {
                    // A closing session is kept until its deadline, so the denial or error can
                    // reach the client before the disconnect.
                    if (now > s.Deadline) { Sessions.Remove(s.Rpc); z.Disconnect(peer); }
                    continue;
                }
                if (!s.Released && now > s.Deadline)
                {
                    Plugin.Warn("CharacterData: '" + s.Name + "' did not finish joining in time.");
                    Deny(s, CdReason.Timeout);
                    continue;
                }
                // A transfer that has stalled is thrown away, and the client's next attempt starts
                // fresh.
                if (s.Incoming.Active && s.Incoming.Stalled(now)) s.Incoming.Reset();
                // Restore pieces are sent three per call; the sender is dropped once Pump reports
                // it is finished.
                if (s.Sender != null && s.Sender.Pump(s.Rpc, peer.m_socket, 3)) s.Sender = null;
                if (s.InFlight && now > s.RetryAt) SaveFailed(s, s.RequestId);
                if (s.FlushPending && now - s.FlushStarted > FlushTimeout) { s.FlushPending = false; s.FlushFailed = true; }
                if (s.InFlight) inFlight = true;
            }
            if (_host != null && _host.InFlight && now > _host.RetryAt) SaveFailed(_host, _host.RequestId);

            if (Store == null) return;
            // A pending archive is tried again on every call until nobody with a controlled
            // character is left.
            if (!string.IsNullOrEmpty(Store.State.PendingArchive)) TryArchive();
            // One character at a time: the most urgent, then the one waiting longest.
            if (inFlight || _flushing) return;
            CdSession pick = null;
            foreach (CdSession s in Sessions.Values)
                if (Due(s, now) && (pick == null || (s.Urgent && !pick.Urgent) || (s.Urgent == pick.Urgent && s.NextDue < pick.NextDue))) pick = s;
            // The host only takes over a client's pick when the host is urgent and that client is
            // not.
            if (_host != null && Due(_host, now) && (pick == null || (_host.Urgent && !pick.Urgent))) pick = _host;
            if (pick != null) Request(pick, pick.Urgent);
        }

        static void Submit(Action run, Action<CdJob> then)
        {
            var job = new CdJob { Run = run, Tag = then };
            // When the worker refuses a job, the follow-up runs at once on the caller's thread,
            // with an error that each follow-up treats as a failure.
            if (!Worker.Submit(job))
            {
                job.Error = "the store is busy";
                then(job);
            }
        }

        // ---------------------------------------------------------------------
        // Saving at once: world save, kick, leaving and stop
        // ---------------------------------------------------------------------

        internal static void OnWorldSaved()
        {
            // Each active character is asked for a save, one at a time, through Step's usual pick.
            foreach (CdSession s in Sessions.Values) if (s.Phase == CdPhase.Active) s.Urgent = true;
            if (HostActive) _host.Urgent = true;
        }

        /// <summary>
        /// Asks for a save at once. Unlike Step, this ignores Due and any request already running.
        /// </summary>
        static void Flush(CdSession s)
        {
            s.FlushPending = true;
            s.FlushDone = false;
            s.FlushFailed = false;
            s.FlushStarted = Time.realtimeSinceStartup;
            Request(s, true);
            // Taken after Request, because Request creates the id this flush is waiting for.
            s.FlushRequestId = s.RequestId;
        }

        internal static void FlushBeforeKick(ZNetPeer peer)
        {
            CdSession s;
            // Only active remote players are flushed; the kick is not held up for anyone else.
            if (!Enabled || peer == null || peer.m_rpc == null || !Sessions.TryGetValue(peer.m_rpc, out s) || s.Phase != CdPhase.Active) return;
            Flush(s);
        }

        internal static bool KickMayProceed(ZNetPeer peer)
        {
            CdSession s;
            // Peers without a session never hold up a kick; a flushed one waits until its answer,
            // a failure or the FlushTimeout.
            if (peer == null || peer.m_rpc == null || !Sessions.TryGetValue(peer.m_rpc, out s)) return true;
            return !s.FlushPending;
        }

        // Remote characters that would be lost if the server closed now.
        internal static bool HasFlushable()
        {
            if (!Enabled) return false;
            // The host's own character is not counted here.
            foreach (CdSession s in Sessions.Values) if (s.Phase == CdPhase.Active) return true;
            return Worker.Pending > 0;
        }

        /// <summary>
        /// Returns how many things must finish. For example, one queued write and two active
        /// players give 3.
        /// </summary>
        internal static int BeginFlushAll()
        {
            // Stops Step from starting ordinary requests while the flush runs.
            _flushing = true;
            int n = Worker.Pending;
            foreach (CdSession s in Sessions.Values)
                if (s.Phase == CdPhase.Active) { Flush(s); n++; }
            return n;
        }

        internal static bool FlushAllDone()
        {
            if (Worker.Pending > 0) return false;
            // Worker jobs must be delivered before the flush flags can settle, so both are
            // checked.
            foreach (CdSession s in Sessions.Values) if (s.FlushPending) return false;
            return true;
        }

        internal static bool FlushHadProblem()
        {
            // The flags stay as the last flush left them until the next Flush resets them.
            foreach (CdSession s in Sessions.Values) if (s.FlushFailed) return true;
            return false;
        }

        internal static void NoteFlushFinished()
        {
            _flushing = false;
            Plugin.Log("CharacterData: every character was stored before leaving.");
        }

        // The server stops: writes still queued are finished before the world goes away.
        internal static void ShutdownFlush()
        {
            // Waits at most 10 seconds, delivering finished jobs on this thread and sleeping 20
            // milliseconds between checks.
            DateTime until = DateTime.UtcNow.AddSeconds(10);
            while (Worker.Pending > 0 && DateTime.UtcNow < until)
            {
                CdJob job;
                while (Worker.TryTake(out job)) { Action<CdJob> then = job.Tag as Action<CdJob>; if (then != null) then(job); }
                if (Worker.Pending > 0) System.Threading.Thread.Sleep(20);
            }
            if (Worker.Pending > 0) Plugin.Warn("CharacterData: the server stopped before every character was written.");
        }

        // ---------------------------------------------------------------------
        // The admin page: 1 archive, 2 resume, 3 list, 4 backups, 5 restore a backup
        // ---------------------------------------------------------------------

        internal static void OnAdmin(long sender, ZPackage pkg)
        {
            // Requests from the network are judged by the sender's rights, not by the local
            // user's.
            HandleAdmin(sender, pkg, false);
        }

        // Why an admin action cannot be done now (a translation key), or null.
        internal static string AdminBlock(int op)
        {
            ZNet z = ZNet.instance;
            // Each block is a translation key. Ops: 1 is archive, which is refused while one is
            // pending, and 2 is resume, which needs something to resume.
            if (z == null) return "cd_block_no_world";
            // A client's request is judged by the server when it arrives.
            if (!z.IsServer()) return null;
            if (!Enabled) return "cd_block_off";
            if (Store == null) return "cd_block_store";
            if (op == 1 && !string.IsNullOrEmpty(Store.State.PendingArchive)) return "cd_block_archive_pending";
            if (op == 2 && !Store.State.NeedsDecision && string.IsNullOrEmpty(Store.State.PendingArchive)) return "cd_block_nothing_to_resume";
            return null;
        }

        internal static void HandleAdmin(long sender, ZPackage pkg, bool local)
        {
            ZNet z = ZNet.instance;
            // Only the server carries out admin operations.
            if (z == null || !z.IsServer()) return;
            try
            {
                // Package layout: op, then account and character id for ops 4 and 5, then a backup
                // file name for op 5.
                int op = pkg.ReadInt();
                string account = op >= 4 ? pkg.ReadString() : "";
                long id = op >= 4 ? pkg.ReadLong() : 0L;
                string file = op == 5 ? pkg.ReadString() : "";
                bool admin = local ? ConfigSync.LocalCanEdit : ConfigSync.IsPeerAdmin(z.GetPeer(sender));
                bool master = local ? Management.LocalIsMaster : Management.SenderIsMaster(sender);
                // Every op needs an admin, and archiving also needs the master. An admin who is
                // not the master gets the master-only message for an archive.
                if (!admin || (op == 1 && !master)) { Answer(sender, local, op == 1 && admin ? "mg_denied_master_only" : "cd_unavail_admin"); return; }
                string block = AdminBlock(op);
                if (block != null) { Answer(sender, local, block); return; }
                switch (op)
                {
                    case 1:
                        // The archive request time is stored, so a pending archive is remembered
                        // in the store's saved state.
                        Store.State.PendingArchive = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture);
                        Store.SaveState();
                        // Everyone online is stored first; the archive follows once they have left.
                        foreach (CdSession s in Sessions.Values) if (s.Phase == CdPhase.Active) s.Urgent = true;
                        Plugin.Log("CharacterData: the characters of this world will be archived.");
                        // The archive runs at once when nobody is in play; otherwise Step keeps
                        // trying until everyone has left.
                        Answer(sender, local, TryArchive() ? "cd_res_archived" : "cd_res_archive_pending");
                        break;
                    case 2:
                        // Clears both the pending decision and a pending archive, so control
                        // starts again with the current store.
                        Store.State.NeedsDecision = false;
                        Store.State.PendingArchive = "";
                        Store.SaveState();
                        Plugin.Log("CharacterData: the stored characters of this world are in use again.");
                        Answer(sender, local, "cd_res_resumed");
                        break;
                    case 3:
                    {
                        List<CdWorldStore.CdCharInfo> list = Store.List();
                        ZPackage p = new ZPackage();
                        p.Write(3);
                        // At most 200 characters are sent. Each entry holds account, id, name,
                        // revision, save time, backup count and whether it is online.
                        int n = Math.Min(list.Count, 200);
                        p.Write(n);
                        for (int i = 0; i < n; i++)
                        {
                            CdWorldStore.CdCharInfo c = list[i];
                            p.Write(c.Account ?? ""); p.Write(c.CharacterId); p.Write(c.Name ?? ""); p.Write(c.Revision);
                            p.Write(c.SavedTicks); p.Write(c.Backups); p.Write(IsOnline(c.Account, c.CharacterId, null));
                        }
                        Data(sender, local, p);
                        break;
                    }
                    case 4:
                    {
                        List<CdWorldStore.CdBackupInfo> list = Store.Backups(account, id);
                        ZPackage p = new ZPackage();
                        p.Write(4);
                        p.Write(account);
                        p.Write(id);
                        // At most 20 backups are sent, each as file name, revision, save time and
                        // size.
                        int n = Math.Min(list.Count, 20);
                        p.Write(n);
                        for (int i = 0; i < n; i++) { p.Write(list[i].File); p.Write(list[i].Revision); p.Write(list[i].SavedTicks); p.Write(list[i].Bytes); }
                        Data(sender, local, p);
                        break;
                    }
                    case 5:
                        // A character in play would overwrite the restored version with its next save.
                        if (IsOnline(account, id, null)) { Answer(sender, local, "cd_res_online"); break; }
                        // The result is logged and answered as either restored or failed.
                        CdSaveResult r = Store.RestoreBackup(account, id, file);
                        Plugin.Log("CharacterData: restoring " + file + " of " + account + "/" + id + ": " + r + ".");
                        Answer(sender, local, r == CdSaveResult.Ok ? "cd_res_restored" : "cd_res_failed");
                        break;
                }
            }
            catch (Exception e) { Plugin.Warn("CharacterData: admin request failed: " + e.Message); Answer(sender, local, "cd_res_failed"); }
        }

        // Archives once no player with a controlled character is online any more.
        static bool TryArchive()
        {
            // Queued writes must land first, and any session that is not closing blocks the
            // archive.
            if (Store == null || Worker.Pending > 0) return false;
            foreach (CdSession s in Sessions.Values) if (s.Phase != CdPhase.Closing) return false;
            try
            {
                Store.Archive();
                // The host's session does not block the archive; it is dropped, and the local
                // session flag is cleared.
                _host = null;
                CdClient.SessionActive = false;
                Plugin.Log("CharacterData: the characters were archived; generation " + Store.Generation + " starts empty.");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Warn("CharacterData: the archive failed: " + e.Message);
                return false;
            }
        }

        static void Answer(long sender, bool local, string key)
        {
            // A local answer is left on the panel bridge with the time it arrived; a remote one
            // goes back to the sender by routed RPC.
            if (local) { CdPanelBridge.LastMessage = key; CdPanelBridge.LastAt = Time.unscaledTime; return; }
            if (ZRoutedRpc.instance == null) return;
            ZPackage p = new ZPackage();
            p.Write(key);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, CdNet.RpcAdminRes, new object[] { p });
        }

        static void Data(long sender, bool local, ZPackage p)
        {
            // Rewound so the panel reads from the start, and passed on with sender 0.
            if (local) { p.SetPos(0); CdPanelBridge.OnData(0L, p); return; }
            if (ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, CdNet.RpcAdminData, new object[] { p });
        }
    }
}
