using System;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;

namespace UltimateQOL
{
    // The consumer side: one connection to a server that owns the server's data. At connection
    // time the client identifies its character and the server answers Restore, NeedUpload, Denied
    // or Maintenance. A restored byte array is installed only through the validating parser.
    internal static class CdClient
    {
        /// <summary>
        /// The thread-pool callback in Step() reads _capToken and writes _built and _cap only under
        /// this lock. DropPendingCapture also takes it, so a callback that finishes after a drop
        /// sees a changed token and discards its sender.
        /// </summary>
        static readonly object CapLock = new object();
        static float _admissionSince = -1f; // when we sent Hello; -1 means not waiting

        internal static bool SessionActive;
        internal static string PendingMessage;

        /// <summary>
        /// The numeric value of the reason picks the translation key: reason 3 reads "cd_deny_3".
        /// Renumbering CdReason changes which text the player sees.
        /// </summary>
        internal static string DenyText(CdReason reason)
        {
            return Translation.T("uq_notice_prefix", Translation.T("cd_deny_" + ((int)reason).ToString()));
        }

        static Capture _cap;          // snapshot in progress
        static volatile CdSender _built; // prepared off-thread; the main thread only hands it over
        static int _capToken;          // bumped whenever a pending capture is dropped
        static CdSender _sender;
        static readonly CdAssembler _restore = new CdAssembler();
        static int _generation;
        static long _worldUid;
        static long _revision;
        static bool _blocked;          // the server must not save this character's stale copy
        static float _watchUntil;
        static bool _inInventoryLoad;
        static float _deathWishAt;

        static ZNetPeer _link;        // our connection to the server

        static bool _queued;           // a save request arrived while another capture is in progress
        static long _qRequest, _qRevision;
        static int _qGeneration;

        // Leaving: send the last complete version before the connection goes away.
        static bool _changed;
        static bool _changedSent;
        static CdSender _leaveSender;
        static long _leaveId;
        static bool _leaveConfirmed, _leaveOk;

        /// <summary>
        /// Bumping the token invalidates a sender still being built off-thread. Clearing _cap alone
        /// would let that callback publish _built afterwards.
        /// </summary>
        static void DropPendingCapture()
        {
            lock (CapLock) { _capToken++; _cap = null; _built = null; }
        }

        // Called when the session ends (disconnect, quit). Anything in flight for the old
        // connection is stale, and a transfer half-applied would have to be undone later.
        internal static void Reset()
        {
            _link = null;
            _changed = false; _changedSent = false;
            _admissionSince = -1f;
            _queued = false;
            _leaveSender = null; _leaveId = 0; _leaveConfirmed = false;
            SessionActive = false;
            DropPendingCapture();
            _sender = null;
            _restore.Reset();
            _generation = 0; _worldUid = 0; _revision = 0; _blocked = false;
            _watchUntil = 0f;
            _deathWishAt = 0f;
            // Also resets the capture hook, so a later ordinary profile save is not collected for
            // this session.
            CdProfile.ResetCapture();
        }

        // Client connection callback. A fresh connection receives Restore or NeedUpload from the
        // server; the saved profile is not uploaded here merely because the connection exists.
        internal static void OnClientConnection(ZNetPeer peer)
        {
            // Nothing from a previous connection (generation, revision, blocked flag, senders,
            // queued request) may carry into this one. PendingMessage is not cleared by Reset, so
            // a denial text survives a disconnect until the next connection clears it here.
            Reset();
            PendingMessage = null;
            if (peer == null || peer.m_rpc == null) return;
            _link = peer;
            // Handlers are registered on this peer's RPC object, so each new connection registers
            // them again. The names must match what the server invokes.
            peer.m_rpc.Register<ZPackage>("Cynotix.UQ.CD.State", OnState);
            peer.m_rpc.Register<ZPackage>("Cynotix.UQ.CD.Blob", OnBlob);
            peer.m_rpc.Register<ZPackage>("Cynotix.UQ.CD.SaveReq", OnSaveReq);
            peer.m_rpc.Register<ZPackage>("Cynotix.UQ.CD.SaveRes", OnSaveRes);
        }

        // Hello is a state request only; the server answers Restore, NeedUpload, Denied or
        // Maintenance from its own data.
        internal static void SendHello(ZRpc rpc)
        {
            try
            {
                Game g = Game.instance;
                PlayerProfile p = g != null ? CdGame.ProfileOf(g) : null;
                if (rpc == null || p == null) return;
                ZPackage pkg = new ZPackage();
                // The field order (an int, player ID, name) is what the server reads for Hello.
                pkg.Write(CdNet.Protocol);
                pkg.Write(p.GetPlayerID());
                pkg.Write(p.GetName() ?? "");
                rpc.Invoke("Cynotix.UQ.CD.Hello", pkg);
                // This arms the 100 s admission timeout in Step(). It is set only after Invoke
                // returned, so a send that throws never arms it.
                _admissionSince = Time.realtimeSinceStartup;
                Plugin.Log("CharacterData: introduced the character to the server.");
            }
            catch (Exception e) { Plugin.Warn("CharacterData: could not introduce the character: " + e.Message); }
        }

        // A world is ready: the server admitted us. The addressing phase is over, so no
        // timeout may run any more.
        internal static void NoteAdmitted() { _admissionSince = -1f; }

        static void OnState(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                // Every State message carries all five fields in this order, whatever the code.
                // _generation and _worldUid are overwritten for every code, including Denied, but
                // the revision is kept only for Restore.
                CdStateCode code = (CdStateCode)pkg.ReadInt();
                CdReason reason = (CdReason)pkg.ReadInt();
                _generation = pkg.ReadInt();
                long revision = pkg.ReadLong();
                _worldUid = pkg.ReadLong();
                Plugin.Log("CharacterData: server state = " + code + (reason != CdReason.None ? " (" + reason + ")" : "") + ".");
                switch (code)
                {
                    case CdStateCode.Restore:
                        _revision = revision;
                        // A new transfer starts from an empty assembler, so its chunks never join
                        // leftovers from an earlier one.
                        _restore.Reset();
                        break;
                    case CdStateCode.NeedUpload:
                        StartUpload();
                        break;
                    case CdStateCode.Registered:
                        // A freshly registered character starts at revision 1. Codes not listed
                        // here change nothing but the fields read above.
                        _revision = 1;
                        Plugin.Log("CharacterData: the server registered this character.");
                        SessionActive = true;
                        break;
                    case CdStateCode.Maintenance:
                        SessionActive = false;
                        Plugin.Log("CharacterData: the server waits for an administrator decision about the stored characters. "
                            + "This session is not controlled or saved by the server.");
                        break;
                    case CdStateCode.Denied:
                        SessionActive = false;
                        // This stops the admission timeout, so Step() does not also call
                        // Fail(Timeout) and replace the denial text.
                        _admissionSince = -1f;
                        PendingMessage = DenyText(reason);
                        Plugin.Warn("CharacterData: the server did not admit this character (" + reason + ").");
                        break;
                }
            }
            catch (Exception e) { Plugin.Warn("CharacterData: bad State message: " + e.Message); }
        }

        static void StartUpload()
        {
            // The marker is written before sending. The uploaded bytes then count as the server's
            // copy, and a later ProtectLocalOriginal keeps no duplicate of them.
            byte[] raw = CaptureNow(Game.instance);
            if (raw == null) { Plugin.Warn("CharacterData: the local character could not be read for the first registration."); Fail(CdReason.UploadRejected); return; }
            RememberServerHash(null, raw);
            // A first upload has revision and request id 0. Step() pumps _sender until the
            // transfer is done.
            _sender = new CdSender(CdBlobKind.Upload, DateTime.UtcNow.Ticks, _generation, 0, 0, raw);
            Plugin.Log("CharacterData: sending the character to the server for its first registration ("
                       + raw.Length + " bytes).");
        }

        // The server sends its stored character in chunks; once complete it is installed and acknowledged.
        static void OnBlob(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                // Add returns a negative value for a bad chunk, 0 while chunks are missing, and a
                // positive value once the blob is whole. Every exit below resets the assembler.
                int kind = _restore.Add(pkg, Time.realtimeSinceStartup, 2L);
                // A bad chunk is only reported to the server; unlike the later failures, it does
                // not call Fail or leave the session.
                if (kind < 0) { _restore.Reset(); SendAck(rpc, false, 0, new byte[32], CdReason.RestoreFailed); return; }
                if (kind == 0) return; // more chunks to come

                CdBlobMeta meta;
                byte[] raw = _restore.TakeRaw(out meta);
                _restore.Reset();
                if (raw == null) { SendAck(rpc, false, 0, new byte[32], CdReason.RestoreFailed); Fail(CdReason.RestoreFailed); return; }

                CdReason reason = ApplyRestore(Game.instance, raw, meta.Revision, rpc);
                if (reason != CdReason.None)
                {
                    // A refused install still echoes the transfer's revision and hash, so the
                    // server can tell which transfer failed.
                    SendAck(rpc, false, meta.Revision, meta.RawHash, reason);
                    Fail(reason);
                    return;
                }
                // Revision and generation are adopted only after the profile was installed, and
                // before the success Ack.
                _revision = meta.Revision;
                _generation = meta.Generation;
                SessionActive = true;
                SendAck(rpc, true, meta.Revision, meta.RawHash, CdReason.None);
            }
            catch (Exception e) { Plugin.Warn("CharacterData: restore failed: " + e.Message); SendAck(rpc, false, 0, new byte[32], CdReason.RestoreFailed); Fail(CdReason.RestoreFailed); }
        }

        static void SendAck(ZRpc rpc, bool ok, long revision, byte[] hash, CdReason reason)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(ok);
            pkg.Write(revision);
            // A null hash is replaced, so the Ack always holds the same four fields in this order.
            pkg.Write(hash != null ? hash : new byte[32]);
            pkg.Write((int)reason);
            rpc.Invoke("Cynotix.UQ.CD.Ack", pkg);
        }

        // Something went wrong and the connection is useless: say so and leave the server.
        static void Fail(CdReason reason)
        {
            SessionActive = false;
            PendingMessage = DenyText(reason);
            try
            {
                CdGame.SetConnectionStatus(ZNet.ConnectionStatus.ErrorConnectFailed);
            }
            catch { }
            try { if (Game.instance != null) Game.instance.Logout(true, true); }
            catch { }
        }

        // ---------------------------------------------------------------------
        // Restore + uploaded profile checking
        // ---------------------------------------------------------------------

        // Install a transferred profile and put it in place so Game.SavePlayerProfile writes it.
        internal static CdReason ApplyRestore(Game game, byte[] raw, long revision, ZRpc rpc)
        {
            if (game == null || CdGame.ProfileOf(game) == null || raw == null) return CdReason.RestoreFailed;

            // Without the capture hook the local original cannot be serialised and kept. Restoring
            // is then refused rather than replacing it without a copy.
            if (!CdProfile.CaptureReady)
            {
                Plugin.Warn("CharacterData: cannot protect the local character on this game version; not restoring.");
                return CdReason.RestoreFailed;
            }
            PlayerProfile original = CdGame.ProfileOf(game);
            PlayerProfile profile; string why;
            if (!CdProfile.TryParse(raw, original.m_filename, original.m_fileSource, out profile, out why))
            {
                Plugin.Warn("CharacterData: the stored character could not be read: " + why);
                return CdReason.RestoreFailed;
            }
            if (profile.GetPlayerID() != original.GetPlayerID()) return CdReason.WrongIdentity;

            string keepSource = ProtectLocalOriginal(game, original);
            if (keepSource != null) { Plugin.Warn("CharacterData: the local character could not be copied safely (" + keepSource + "); not restoring."); return CdReason.RestoreFailed; }

            if (!CdGame.SetProfile(game, profile))
            {
                Plugin.Warn("CharacterData: the restored character could not be put in place on this game version; not restoring.");
                return CdReason.RestoreFailed;
            }
            // The marker now matches the installed copy. A later join with no local change
            // therefore keeps no new original.
            RememberServerHash(null, raw);
            _blocked = false;
            // NoteMissingPrefab reacts only within 180 s of a restore. Missing items reported
            // later are ignored.
            _watchUntil = Time.unscaledTime + 180f;
            try { Plugin.Log("CharacterData: restored revision " + revision + " from the server (map data of this world: "
                             + CdProfile.MapBytes(profile, _worldUid) + " bytes)."); }
            catch { }
            return CdReason.None;
        }

        // Existing players keep their local original before being switched to the server's copy.
        // The newest five are retained.
        static string ProtectDir(PlayerProfile p)
        {
            // Layout: <root>/LocalOriginals/<account folder>, shared by all worlds. The per-world
            // part is only in the marker name.
            return Path.Combine(Path.Combine(CdWorldStore.RootFolder(), "LocalOriginals"), CdWorldStore.AccountFolderName(p.m_filename));
        }

        // The per-world identity used in the marker file names.
        internal static void SetWorld(long uid) { _worldUid = uid; }

        static ZNetPeer Link()
        {
            var peer = _link;
            if (peer == null || peer.m_rpc == null || !peer.m_rpc.IsConnected()) return null;
            return peer;
        }

        static string WorldKey()
        {
            // A fixed 16-digit hex key: uid 255 gives "00000000000000ff". The marker name
            // therefore stays the same for a world.
            return _worldUid.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null when the copy was kept or none was needed, otherwise the error text.
        /// ApplyRestore aborts on any non-null result.
        /// </summary>
        static string ProtectLocalOriginal(Game game, PlayerProfile original)
        {
            try
            {
                byte[] raw = CaptureProfileBytes(original);
                if (raw == null) return "the local profile could not be serialised";
                string dir = ProtectDir(original);
                Directory.CreateDirectory(dir);
                string hash = CdWorldStore.ToHex(CdWorldStore.Sha256(raw), 32);
                string marker = Path.Combine(dir, "last_server_" + WorldKey() + ".sha");
                // RememberServerHash writes the marker through Background.Run; the marker is read
                // only after this wait.
                Background.Wait(2000);
                string last = File.Exists(marker) ? File.ReadAllText(marker).Trim() : "";
                if (last == hash) return null; // no new local change since it last came from the server

                // Name = UTC stamp + "_" + first 12 hex digits of the hash + ".fch". A hash
                // starting "a1b2c3d4e5f6…" gives "<stamp>_a1b2c3d4e5f6.fch".
                string name = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)
                    + "_" + hash.Substring(0, 12) + ".fch";
                // The same content kept earlier under another stamp is not written again. The
                // match uses only the 12-digit prefix.
                if (Directory.GetFiles(dir, "*_" + hash.Substring(0, 12) + ".fch").Length > 0) return null;
                // The bytes are written with write-through to a .tmp file, flushed, then renamed.
                // A finished *.fch is therefore complete, and an interrupted write leaves only a
                // .tmp that the *.fch searches skip.
                string tmp = Path.Combine(dir, name + ".tmp");
                using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                { f.Write(raw, 0, raw.Length); f.Flush(true); }
                File.Move(tmp, Path.Combine(dir, name));
                Plugin.Log("CharacterData: your local copy of this character was kept in " + dir + ".");
                // Pruning runs only after a new file was written.
                PruneOriginals(dir);
                return null;
            }
            catch (Exception e) { return e.Message; }
        }

        static void PruneOriginals(string dir)
        {
            try
            {
                string[] all = Directory.GetFiles(dir, "*.fch");
                if (all.Length <= 5) return;
                // names sort chronologically, so all but the newest five come first after sorting
                System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>(all);
                list.Sort(StringComparer.Ordinal);
                // With 7 files, the loop deletes list[0] and list[1], the two oldest. A file that
                // cannot be deleted is skipped and stays.
                for (int i = 0; i < list.Count - 5; i++)
                    try { File.Delete(list[i]); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Errors are swallowed. A missing marker only means the next restore keeps one more local
        /// original.
        /// </summary>
        static void RememberServerHash(PlayerProfile profileOrNull, byte[] rawOrNull)
        {
            try
            {
                Game g = Game.instance;
                PlayerProfile p = profileOrNull != null ? profileOrNull : (g != null ? CdGame.ProfileOf(g) : null);
                if (p == null) return;
                byte[] raw = rawOrNull != null ? rawOrNull : CaptureProfileBytes(p);
                if (raw == null) return;
                // The path is fixed now, with the current _worldUid. A later SetWorld does not
                // redirect a write still queued.
                string dir = ProtectDir(p), marker = Path.Combine(dir, "last_server_" + WorldKey() + ".sha");
                // Hashing and writing run in the background. The delegate holds its own reference
                // to raw.
                Background.Run(delegate
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                        File.WriteAllText(marker, CdWorldStore.ToHex(CdWorldStore.Sha256(raw), 32));
                    }
                    catch { }
                });
            }
            catch { }
        }

        static byte[] CaptureProfileBytes(PlayerProfile profile)
        {
            if (!CdProfile.CaptureReady || profile == null) return null;
            // Reset before, so bytes from an earlier save are not returned. Reset after, so the
            // next ordinary save is not captured.
            CdProfile.ResetCapture();
            CdProfile.CaptureArmed = true;
            try { CdGameExt.SavePlayerToDisk(profile); }
            catch (Exception e) { Plugin.Warn("CharacterData: could not serialise the profile: " + e.Message); }
            byte[] raw = CdProfile.Captured;
            CdProfile.ResetCapture();
            return raw;
        }

        internal static byte[] CaptureNow(Game game)
        {
            if (game == null) return null;
            return CaptureProfileBytes(CdGame.ProfileOf(game));
        }

        // The simulation noted a change somewhere. Rate decisions belong to the server.
        internal static void MarkChanged()
        {
            // Only the first change after a capture arms a wish. Further changes collapse into it
            // until StartCapture or BeginLeaveSave clears _changed.
            if (_changed || !SessionActive || _blocked) return;
            _changed = true;
            _changedSent = false;
        }

        internal static void NoteDeath()
        {
            // A later death moves the time forward again.
            if (SessionActive) _deathWishAt = Time.unscaledTime + 4f; // once it seems stable
        }

        static void OnSaveReq(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                long id = pkg.ReadLong();
                long revision = pkg.ReadLong();
                int gen = pkg.ReadInt();
                pkg.ReadBool();
                // Only the latest request waits. An earlier queued request is overwritten, not
                // answered.
                if (Busy()) { _queued = true; _qRequest = id; _qRevision = revision; _qGeneration = gen; return; }
                if (!StartCapture(id, revision, gen, false)) SendBusy(rpc);
            }
            catch (Exception e) { Plugin.Warn("CharacterData: bad save request: " + e.Message); }
        }

        // The host's own character. No round trip through the network layer for our own data.
        internal static void RequestLocalSnapshot(long requestId)
        {
            CdWorldStore store = CdServer.Store;
            // The host captures at revision 0 with the store's generation. A refusal is reported
            // straight to CdServer.
            if (store == null || !StartCapture(requestId, 0, store.Generation, true)) CdServer.HostBusy(requestId);
        }

        /// <summary>
        /// Leaving counts as busy, so no snapshot starts while the final version is being taken.
        /// </summary>
        static bool Busy() { return _cap != null || _sender != null || _built != null || CdLeave.Running; }

        static bool StartCapture(long requestId, long revision, int generation, bool local)
        {
            Game game = Game.instance;
            // At most one capture or transfer at a time. The Busy answer tells the server to ask
            // again.
            if (!SessionActive || _blocked || _cap != null || _sender != null || _built != null || !CdProfile.CaptureReady) return false;
            if (game == null || CdGame.ProfileOf(game) == null || Player.m_localPlayer == null) return false;
            // Pair each revision with one payload generation.
            _cap = new Capture { RequestId = requestId, Revision = revision, Generation = generation,
                Local = local, Kind = CdBlobKind.Snapshot, StartedAt = Time.realtimeSinceStartup };
            // Changes made before this point are covered by the snapshot. Later ones arm a new
            // wish.
            _changed = false;
            _changedSent = false;
            // Arm then SavePlayerProfile on the main thread; finalising happens in Step().
            CdProfile.ResetCapture();
            CdProfile.CaptureArmed = true;
            // The bytes land in CdProfile.Captured; Step() picks them up. The finally clears
            // InAutosave even when the save throws.
            try { SmoothProfile.InAutosave = true; game.SavePlayerProfile(false, false); }
            catch (Exception e) { Plugin.Warn("CharacterData: snapshot failed: " + e.Message); _cap = null; CdProfile.ResetCapture(); return false; }
            finally { SmoothProfile.InAutosave = false; }
            return true;
        }

        static void SendBusy(ZRpc rpc)
        {
            try { ZPackage pkg = new ZPackage(); pkg.Write((int)CdWhy.Busy); rpc.Invoke("Cynotix.UQ.CD.Wish", pkg); }
            catch { }
        }

        // The server stored something. Either our own snapshot, or the final one.
        static void OnSaveRes(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                long id = pkg.ReadLong();
                bool ok = pkg.ReadBool();
                long revision = pkg.ReadLong();
                int code = pkg.ReadInt();
                // Only accepted results advance the revision.
                if (ok) _revision = revision;
                // _leaveId is non-zero only after BeginLeaveSave on a client. This answer
                // completes the wait in LeaveSaveFinished.
                if (_leaveId != 0 && id == _leaveId)
                {
                    _leaveConfirmed = true;
                    _leaveOk = ok;
                    if (!ok) Plugin.Warn("CharacterData: the server did not accept the last version (code " + code + ").");
                    return;
                }
                if (!ok) Plugin.Warn("CharacterData: the server did not confirm the last save (code " + code + "); it will try again.");
            }
            catch { }
        }

        // ---------------------------------------------------------------------
        // Driving it from the MonoBehaviour update loop
        // ---------------------------------------------------------------------

        internal static void Step()
        {
            // A stalled restore is discarded; a complete copy must come from the server again.
            if (_restore.Active && _restore.Stalled(Time.realtimeSinceStartup)) _restore.Reset();

            // No world state came: the client sits at the addressing phase (empty player list).
            if (_admissionSince >= 0f && Time.realtimeSinceStartup - _admissionSince > 100f)
            {
                _admissionSince = -1f;
                Plugin.Warn("CharacterData: the server did not finish preparing this character in time; returning to the menu.");
                Fail(CdReason.Timeout);
            }

            // A save request that arrived while busy goes once any capture has finished.
            if (_queued && !Busy())
            {
                _queued = false;
                ZNetPeer p = Link();
                // If the link is gone, the queued request is dropped without an answer.
                if (!StartCapture(_qRequest, _qRevision, _qGeneration, false) && p != null && p.m_rpc != null) SendBusy(p.m_rpc);
            }
            // The last version is sent before an intentional leave. A lost connection drops it.
            if (_leaveSender != null)
            {
                ZNetPeer lp = Link();
                if (lp == null || lp.m_rpc == null) _leaveSender = null;
                else if (_leaveSender.Pump(lp.m_rpc, lp.m_socket, 8, CdNet.LeaveQueueLimit)) _leaveSender = null;
            }
            // The client never rate-limits its own wishes; it simply tells the authority that
            // something changed.
            if (_changed && !_changedSent && SessionActive && !_blocked && !CdLeave.Running)
            {
                // Marked sent before sending. If no link exists the wish is lost, and MarkChanged
                // cannot re-arm it until a capture clears _changed.
                _changedSent = true;
                ZNet net = ZNet.instance;
                // The host reports to its own server part directly.
                if (net != null && net.IsServer()) CdServer.WishHost(CdWhy.Changed);
                else
                {
                    ZNetPeer p = Link();
                    if (p != null && p.m_rpc != null) { ZPackage wish = new ZPackage(); wish.Write((int)CdWhy.Changed); p.m_rpc.Invoke("Cynotix.UQ.CD.Wish", wish); }
                }
            }
            // Deaths send their own wish a few seconds later.
            if (_deathWishAt > 0f && Time.unscaledTime >= _deathWishAt)
            {
                _deathWishAt = 0f;
                ZNet net = ZNet.instance;
                // A death wish is dropped if the session ended or was blocked in the meantime.
                if (net != null && SessionActive && !_blocked)
                {
                    if (net.IsServer()) CdServer.WishHost(CdWhy.Death);
                    else
                    {
                        ZNetPeer p = Link();
                        if (p != null && p.m_rpc != null) { ZPackage wish = new ZPackage(); wish.Write((int)CdWhy.Death); p.m_rpc.Invoke("Cynotix.UQ.CD.Wish", wish); }
                    }
                }
            }
            // Finalise a snapshot once SavePlayerProfile has produced the bytes; the sender is
            // prepared off-thread.
            Capture cap = _cap;
            if (cap != null)
            {
                // Runs once per capture, because the bytes are reset just below. It waits while a
                // built sender is still waiting to be adopted.
                if (CdProfile.Captured != null && _built == null)
                {
                    byte[] raw = CdProfile.Captured;
                    CdProfile.ResetCapture();
                    // The host's snapshot goes straight to CdServer, without a sender.
                    if (cap.Local)
                    {
                        _cap = null;
                        CdServer.HostSnapshot(cap.RequestId, raw);
                    }
                    else
                    {
                        // The token is read now. A DropPendingCapture before the callback ends
                        // changes it, and the built sender is then discarded.
                        Capture c = cap; int token; lock (CapLock) { token = _capToken; }
                        System.Threading.ThreadPool.QueueUserWorkItem(delegate
                        {
                            CdSender s = null;
                            try { s = new CdSender(c.Kind, DateTime.UtcNow.Ticks, c.Generation, c.Revision, c.RequestId, raw); }
                            catch (Exception e) { Plugin.Warn("CharacterData: could not prepare the snapshot: " + e.Message); }
                            lock (CapLock)
                            {
                                if (token != _capToken) return; // connection gone; drop it
                                // On a build error, _cap is cleared only if it is still this
                                // capture, so a newer one is not lost.
                                if (s != null) _built = s; else if (_cap == c) _cap = null;
                            }
                        });
                    }
                }
                else if (Time.realtimeSinceStartup - cap.StartedAt > 60f)
                {
                    Plugin.Warn("CharacterData: the snapshot was not produced in time."); _cap = null; CdProfile.ResetCapture();
                }
            }
            CdSender bs = _built;
            // A built sender is adopted only when no transfer is pumping. Clearing _cap then lets
            // the next capture start.
            if (bs != null && _sender == null) { _sender = bs; _built = null; _cap = null; }
            if (_sender != null)
            {
                ZNetPeer p = Link();
                if (p == null || p.m_rpc == null) { _sender = null; Plugin.Warn("CharacterData: the connection to the server is gone; the transfer was dropped."); return; }
                if (_sender.Pump(p.m_rpc, p.m_socket, 3)) _sender = null;
            }
        }

        // ---------------------------------------------------------------------
        // Quit and restart first send the last version to the server. Only
        // after that is the client allowed to close. A timeout still leaves.
        // ---------------------------------------------------------------------

        internal static bool CanLeaveSave()
        {
            if (!SessionActive || _blocked || !CdProfile.CaptureReady) return false;
            Game g = Game.instance;
            if (g == null || CdGame.ProfileOf(g) == null) return false;
            ZNet net = ZNet.instance;
            if (net == null) return false;
            // The host's own character is saved through CdServer, so only the host side's state
            // matters.
            if (net.IsServer()) return CdServer.HostActive; // the host itself is leaving
            if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return false;
            ZNetPeer p = Link();
            return p != null && p.IsReady();
        }

        // Capture locally and return at once; Step() then sends the copy to the server.
        internal static bool BeginLeaveSave()
        {
            // The final version replaces any snapshot in progress or queued, so it is the only
            // transfer left.
            DropPendingCapture();
            _sender = null; _queued = false;
            _leaveConfirmed = false; _leaveOk = false;
            Game game = Game.instance;
            byte[] raw = null;
            _changed = false; _changedSent = false;
            CdProfile.ResetCapture();
            CdProfile.CaptureArmed = true;
            try { SmoothProfile.InAutosave = false; game.SavePlayerProfile(true, false); raw = CdProfile.Captured; }
            catch (Exception e) { Plugin.Warn("CharacterData: the last version could not be captured: " + e.Message); }
            finally { CdProfile.ResetCapture(); }
            if (raw == null) return false;
            ZNet net = ZNet.instance;
            // The host stores the copy itself, so it counts as confirmed at once.
            if (net != null && net.IsServer()) { CdServer.HostFinalSync(raw); _leaveConfirmed = true; _leaveOk = true; return true; }
            // The same tick value is both transfer and request id, and OnSaveRes matches it. The
            // final copy claims the next revision.
            _leaveId = DateTime.UtcNow.Ticks;
            _leaveSender = new CdSender(CdBlobKind.Final, _leaveId, _generation, _revision + 1, _leaveId, raw);
            Plugin.Log("CharacterData: sending the last version of the character (" + raw.Length + " bytes) before leaving.");
            return true;
        }

        internal static bool LeaveSaveFinished()
        {
            if (_leaveConfirmed) return true;
            // A closed connection ends the wait.
            return Link() == null;
        }

        internal static bool LeaveSaveOk { get { return _leaveConfirmed && _leaveOk; } }

        // ---------------------------------------------------------------------
        // Unknown content on the server. Detected while the restored inventory
        // is loading, when vanilla has already replaced the missing item with an
        // empty slot. Saving that would overwrite the server's stored version, so
        // the connection is simply abandoned.
        // ---------------------------------------------------------------------

        internal static void NoteInventoryLoad(bool begin) { _inInventoryLoad = begin; }
        internal static bool InInventoryLoad { get { return _inInventoryLoad; } }

        internal static void NoteMissingPrefab(string name)
        {
            // Acts once, only while a restored inventory loads, and only within the window set by
            // ApplyRestore.
            if (!_inInventoryLoad || !SessionActive || _blocked || Time.unscaledTime > _watchUntil) return;
            // Blocked before Fail, so MarkChanged, StartCapture and CanLeaveSave all refuse. No
            // save of this copy reaches the server.
            _blocked = true;
            Plugin.Warn("CharacterData: the restored inventory contains '" + name + "', which this installation does not have. "
                       + "The server's version is NOT overwritten; the player is sent back to the menu.");
            Fail(CdReason.MissingContent);
        }

        sealed class Capture
        {
            internal long RequestId;
            internal long Revision;
            internal int Generation;
            internal bool Local;
            internal CdBlobKind Kind;
            internal float StartedAt;
        }
    }
}
