/*
 * Keeps a player's character on the server and in step with it, from the client side and from the
 * host's own session. When a connection opens, handlers are registered and a hello is sent. The
 * server's state message then decides whether the local profile is uploaded, a stored one is
 * restored over it after the local bytes are backed up, or admission is refused. Save requests
 * capture the profile through the game's own save, which CdProfile intercepts. The bytes move
 * through _cap, then _built, then _sender, so only one transfer runs at a time, and Step pumps it
 * every frame. CdLeave delays quitting or leaving for up to 20 s while a final version is sent,
 * and CdWorker runs queued jobs on one background thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    /// <summary>
    /// Holds the state of one character session in plain mutable fields, with no logic of its own.
    /// </summary>
    internal sealed class CdSession
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so each new session gets its own
        /// compact id.
        /// </summary>
        internal readonly string SessionId = Guid.NewGuid().ToString("N");
        internal ZRpc Rpc;
        internal bool IsHost;
        internal CdPhase Phase = CdPhase.Waiting;
        internal long CharacterId;
        internal string AccountId = "";
        internal string Name = "";
        internal int Protocol;
        internal bool HelloSeen;
        internal bool Released;
        internal ZPackage PendingPeerInfo;
        internal float Deadline;
        internal long Revision;
        internal long LastPayloadBytes;
        internal int Generation;
        internal readonly CdAssembler Incoming = new CdAssembler();
        internal CdSender Sender;
        internal byte[] RestoreHash;
        internal float LastWishAt = -100f;

        internal bool Queued;
        internal bool InFlight;
        internal bool Blocked;
        internal bool Urgent;
        internal long RequestId;
        internal long ExpectedRevision;
        internal float NextDue;
        internal bool Dirty;
        internal float DirtySince;
        internal float LastConfirmed;
        internal float RetryAt;
        internal int Failures;
        internal bool BeginPending;
        internal bool FlushPending;
        internal bool FlushDone;
        internal long FlushRequestId;
        internal float FlushStarted;
    }

    /// <summary>
    /// All state is static, so only one server connection and one capture can be tracked at a time.
    /// Every member touches these fields on the game thread, except that _built is also written
    /// from a thread-pool worker.
    /// </summary>
    internal static class CdClient
    {
        /// <summary>
        /// True only after the server registered the character or a restore was acknowledged.
        /// Changes, captures and leave saves are all refused while it is false.
        /// </summary>
        internal static bool SessionActive;
        /// <summary>
        /// Text to show the player after a refusal or failure. Reset leaves it alone, so a message
        /// from Fail survives the cleanup; only a new connection clears it.
        /// </summary>
        internal static string PendingMessage;
        static readonly CdAssembler _restore = new CdAssembler();
        /// <summary>
        /// -1 means no admission timer is running. Otherwise it holds the real time at which the
        /// hello went out, and Step fails the session 100 s later.
        /// </summary>
        static float _admissionSince = -1f;

        static Capture _cap;
        /// <summary>
        /// Volatile because a thread-pool worker in Step assigns it while the game thread polls it
        /// every frame.
        /// </summary>
        static volatile CdSender _built;
        static CdSender _sender;
        static int _generation;
        static long _worldUid;
        static long _revision;
        static bool _blocked;
        /// <summary>
        /// End of the window, in unscaled time, during which a missing prefab in a restored
        /// inventory rejects the restore.
        /// </summary>
        static float _watchUntil;
        static bool _inInventoryLoad;
        /// <summary>
        /// 0 means no death wish is scheduled; a positive value is the unscaled time at which Step
        /// sends one.
        /// </summary>
        static float _deathWishAt;

        // The connection the capture belongs to.
        static ZNetPeer _link;

        // Snapshot requested while another save was in flight.
        static bool _queued;
        /// <summary>
        /// Only the newest queued request is kept. A second request that arrives while busy
        /// overwrites the first.
        /// </summary>
        static long _qRequest;
        static long _qRevision;
        static int _qGeneration;

        /// <summary>
        /// _changed marks unsaved changes, and _changedSent makes Step send one wish per change.
        /// Each new capture clears both flags.
        /// </summary>
        static bool _changed;
        static bool _changedSent;

        /// <summary>
        /// One capture in progress. Local captures go straight to CdServer.HostSnapshot; the others
        /// become a CdSender that is pumped to the server.
        /// </summary>
        sealed class Capture
        {
            internal long RequestId;
            internal long Revision;
            internal int Generation;
            internal bool Local;
            internal CdBlobKind Kind;
            internal float StartedAt;
        }

        /// <summary>
        /// Looks up a key built from the reason's numeric value, so a reason whose value is 3 reads
        /// "cd_deny_3", then wraps the result in the shared notice prefix.
        /// </summary>
        internal static string DenyText(CdReason reason)
        {
            return Translation.T("uq_notice_prefix", Translation.T("cd_deny_" + ((int)reason)));
        }

        /// <summary>
        /// Drops every in-flight transfer, queued request, leave state and timer, and clears
        /// CdProfile's capture buffer so stale bytes cannot be mistaken for a new snapshot.
        /// </summary>
        internal static void Reset()
        {
            _link = null;
            _changed = false;
            _changedSent = false;
            _admissionSince = -1f;
            _queued = false;
            _leaveSender = null;
            _leaveId = 0;
            _leaveConfirmed = false;
            SessionActive = false;
            _cap = null;
            _built = null;
            _sender = null;
            _restore.Reset();
            _generation = 0;
            _worldUid = 0;
            _revision = 0;
            _blocked = false;
            _watchUntil = 0f;
            _deathWishAt = 0f;
            CdProfile.ResetCapture();
        }

        // A new connection to a world always begins by assuming nothing.
        internal static void OnClientConnection(ZNetPeer peer)
        {
            Reset();
            PendingMessage = null;
            if (peer == null || peer.m_rpc == null) return;
            _link = peer;
            // When peer or its RPC is missing, the method returns before this point, so _link
            // stays null, Link() returns null, and every later send in Step is dropped.
            peer.m_rpc.Register<ZPackage>("Cynotix.UQ.CD.State", OnState);
            peer.m_rpc.Register<ZPackage>("Cynotix.UQ.CD.Blob", OnBlob);
            peer.m_rpc.Register<ZPackage>("Cynotix.UQ.CD.SaveReq", OnSaveReq);
            peer.m_rpc.Register<ZPackage>("Cynotix.UQ.CD.SaveRes", OnSaveRes);
        }

        /// <summary>
        /// Writes the int 1, then the player id and then the name (never null). It returns quietly
        /// when there is no profile or RPC, and in that case the admission timer is not started.
        /// </summary>
        internal static void SendHello(ZRpc rpc)
        {
            try
            {
                var game = Game.instance;
                var profile = (UnityEngine.Object)game != null ? CdGame.ProfileOf(game) : null;
                if (rpc == null || profile == null) return;
                var pkg = new ZPackage();
                pkg.Write(1);
                pkg.Write(profile.GetPlayerID());
                pkg.Write(profile.GetName() ?? "");
                rpc.Invoke("Cynotix.UQ.CD.Hello", pkg);
                // If the server never finishes preparing us, do not leave the
                // player staring at a menu that cannot move on.
                _admissionSince = Time.realtimeSinceStartup;
                Plugin.Log("CharacterData: introduced the character to the server.");
            }
            catch (Exception ex)
            {
                Plugin.Warn("CharacterData: could not introduce the character: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops the admission timer, so Step no longer sends the player back to the menu.
        /// </summary>
        internal static void NoteAdmitted()
        {
            _admissionSince = -1f;
        }

        static void OnState(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                // Fields are read in the order code, reason, generation, revision, world uid.
                // Generation and world uid are adopted for every code, but the revision only for
                // Restore.
                var code = (CdStateCode)pkg.ReadInt();
                var reason = (CdReason)pkg.ReadInt();
                _generation = pkg.ReadInt();
                var revision = pkg.ReadLong();
                _worldUid = pkg.ReadLong();
                Plugin.Log("CharacterData: server state = " + code +
                    (reason != CdReason.None ? " (" + reason + ")" : "") + ".");
                switch (code)
                {
                    case CdStateCode.Restore:
                        _revision = revision;
                        // Clears any half-received blob so that the pieces announced by this
                        // Restore start from nothing.
                        _restore.Reset();
                        break;
                    case CdStateCode.NeedUpload:
                        StartUpload();
                        break;
                    case CdStateCode.Registered:
                        // A freshly registered character starts at revision 1, so the first leave
                        // save will claim revision 2.
                        _revision = 1;
                        Plugin.Log("CharacterData: the server registered this character.");
                        SessionActive = true;
                        break;
                    case CdStateCode.Maintenance:
                        SessionActive = false;
                        Plugin.Log("CharacterData: the server waits for an administrator decision about the" +
                            " stored characters. This session is not controlled or saved by the server.");
                        break;
                    case CdStateCode.Denied:
                        SessionActive = false;
                        _admissionSince = -1f;
                        // Stores the text, but unlike Fail this does not log out, so the current
                        // screen is left to show it.
                        PendingMessage = DenyText(reason);
                        Plugin.Warn("CharacterData: the server did not admit this character (" + reason + ").");
                        break;
                }
            }
            catch (Exception ex)
            {
                Plugin.Warn("CharacterData: bad State message: " + ex.Message);
            }
        }

        /// <summary>
        /// Serialises the live profile and records its hash as what the server holds for this
        /// world. The bytes are then queued as an Upload sender with request id and revision 0, and
        /// Step pumps it. While it runs, Busy() holds save requests in the queue.
        /// </summary>
        static void StartUpload()
        {
            var game = Game.instance;
            var raw = CaptureNow(game);
            if (raw == null)
            {
                Plugin.Warn("CharacterData: the local character could not be read for the first registration.");
                Fail(CdReason.UploadRejected);
                return;
            }
            RememberServerHash(null, raw);
            _sender = new CdSender(CdBlobKind.Upload, DateTime.UtcNow.Ticks, _generation, 0, 0, raw);
            Plugin.Log("CharacterData: sending the character to the server for its first registration (" +
                raw.Length + " bytes).");
        }

        static void OnBlob(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                // A negative status is a broken transfer, 0 means more pieces are expected, and a
                // positive value means the blob is complete.
                int status = _restore.Add(pkg, Time.realtimeSinceStartup, 2);
                // Failure acks carry revision 0 and an all-zero hash, so the reply has the same
                // layout as a success.
                if (status < 0) { _restore.Reset(); SendAck(rpc, false, 0, new byte[32], CdReason.RestoreFailed); return; }
                if (status == 0) return;   // more pieces follow
                CdBlobMeta meta;
                var raw = _restore.TakeRaw(out meta);
                _restore.Reset();
                if (raw == null) { SendAck(rpc, false, 0, new byte[32], CdReason.RestoreFailed); Fail(CdReason.RestoreFailed); return; }

                var reason = ApplyRestore(Game.instance, raw, meta.Revision, rpc);
                if (reason != CdReason.None)
                {
                    SendAck(rpc, false, meta.Revision, meta.RawHash, reason);
                    Fail(reason);
                    return;
                }
                // The revision and generation come from the blob's own metadata, not from the
                // earlier State message, and they are adopted only after the restore succeeded.
                _revision = meta.Revision;
                _generation = meta.Generation;
                SessionActive = true;
                SendAck(rpc, true, meta.Revision, meta.RawHash, CdReason.None);
            }
            catch (Exception ex)
            {
                Plugin.Warn("CharacterData: restore failed: " + ex.Message);
                SendAck(rpc, false, 0, new byte[32], CdReason.RestoreFailed);
                Fail(CdReason.RestoreFailed);
            }
        }

        /// <summary>
        /// The layout is bool, long revision, hash bytes and int reason. A null hash becomes 32
        /// zero bytes so the reader always finds a hash field.
        /// </summary>
        static void SendAck(ZRpc rpc, bool ok, long revision, byte[] hash, CdReason reason)
        {
            var pkg = new ZPackage();
            pkg.Write(ok);
            pkg.Write(revision);
            pkg.Write(hash ?? new byte[32]);
            pkg.Write((int)reason);
            rpc.Invoke("Cynotix.UQ.CD.Ack", pkg);
        }

        /// <summary>
        /// Each step has its own try, so a failure to set the status still lets the logout run, and
        /// the reverse.
        /// </summary>
        static void Fail(CdReason reason)
        {
            SessionActive = false;
            PendingMessage = DenyText(reason);
            try { CdGame.SetConnectionStatus(ZNet.ConnectionStatus.ErrorConnectFailed); } catch { }
            try { if (Game.instance != null) Game.instance.Logout(true, true); } catch { }
        }

        // ------------------------------------------------------------------
        // Restoring the server's character into the game.
        // ------------------------------------------------------------------

        internal static CdReason ApplyRestore(Game game, byte[] raw, long revision, ZRpc rpc)
        {
            // Checks run in order: readiness, parsing, identity, backup, swap. Every refusal
            // before SetProfile leaves the game's profile untouched.
            if (game == null || CdGame.ProfileOf(game) == null || raw == null) return CdReason.RestoreFailed;
            if (!CdProfile.CaptureReady)
            {
                // The local character cannot be protected, so restoring would
                // replace it without keeping it. Refuse, and say so.
                Plugin.Warn("CharacterData: cannot protect the local character on this game version; not restoring.");
                return CdReason.RestoreFailed;
            }

            var original = CdGame.ProfileOf(game);
            PlayerProfile profile;
            string why;
            // The parsed profile is given the original's filename and file source.
            if (!CdProfile.TryParse(raw, original.m_filename, original.m_fileSource, out profile, out why))
            {
                Plugin.Warn("CharacterData: the stored character could not be read: " + why);
                return CdReason.RestoreFailed;
            }
            // Refuses a stored character whose player id differs from the local one, so one
            // character never replaces another.
            if (profile.GetPlayerID() != original.GetPlayerID())
                return CdReason.WrongIdentity;

            // Keep the original local bytes once, outside the game's own files.
            var backupError = ProtectLocalOriginal(game, original);
            if (backupError != null)
            {
                // Refusing before touching the game profile: the player
                // still has their own unchanged character.
                Plugin.Warn("CharacterData: the local character could not be copied safely (" + backupError +
                    "); not restoring.");
                return CdReason.RestoreFailed;
            }

            if (!CdGame.SetProfile(game, profile))
            {
                Plugin.Warn("CharacterData: the restored character could not be put in place on this game" +
                    " version; not restoring.");
                return CdReason.RestoreFailed;
            }

            // The restored bytes become the new baseline. A later ProtectLocalOriginal that sees
            // the same bytes writes no extra backup.
            RememberServerHash(null, raw);
            // A new restore starts unblocked, and the missing-content watch runs for 180 s of
            // unscaled time from here.
            _blocked = false;
            _watchUntil = Time.unscaledTime + 180f;   // missing-content window
            try
            {
                Plugin.Log("CharacterData: restored revision " + revision + " from the server (map data of" +
                    " this world: " + CdProfile.MapBytes(profile, _worldUid) + " bytes).");
            }
            catch { }
            return CdReason.None;
        }

        /// <summary>
        /// Builds &lt;root&gt;/LocalOriginals/&lt;account folder for the profile's filename&gt;.
        /// </summary>
        static string ProtectDir(PlayerProfile p)
        {
            return Path.Combine(Path.Combine(CdWorldStore.RootFolder(), "LocalOriginals"),
                CdWorldStore.AccountFolderName(p.m_filename));
        }

        internal static void SetWorld(long uid)
        {
            _worldUid = uid;
        }

        static ZNetPeer Link()
        {
            var p = _link;
            return p != null && p.m_rpc != null && p.m_rpc.IsConnected() ? p : null;
        }

        static string WorldKey()
        {
            // The cast to ulong keeps negative uids as 16 hex digits: -1 gives "ffffffffffffffff"
            // and 255 gives "00000000000000ff".
            return ((ulong)_worldUid).ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns null when the backup was written or was not needed, and an error message
        /// otherwise. ApplyRestore refuses to restore on any message.
        /// </summary>
        static string ProtectLocalOriginal(Game game, PlayerProfile original)
        {
            try
            {
                var raw = CaptureProfileBytes(original);
                if (raw == null) return "the local profile could not be serialised";
                string dir = ProtectDir(original);
                Directory.CreateDirectory(dir);
                string hash = CdWorldStore.ToHex(CdWorldStore.Sha256(raw), 32);
                string marker = Path.Combine(dir, "last_server_" + WorldKey() + ".sha");
                string existing = File.Exists(marker) ? File.ReadAllText(marker).Trim() : "";
                // The local bytes match what the server last sent or received for this world, so
                // the server already holds them and no copy is made.
                if (existing == hash) return null;   // the local copy is what this world last saw, already on disk
                // A UTC timestamp leads the name so that ordinal order is chronological, and the
                // first 12 hex digits of the hash end it.
                string name = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) +
                    "_" + hash.Substring(0, 12) + ".fch";
                // An original with this content is already kept.
                string[] existingOrigins = Directory.GetFiles(dir, "*_" + hash.Substring(0, 12) + ".fch");
                // Skips the write when a file ending in the same 12 hash digits exists, whatever
                // its timestamp.
                if (existingOrigins.Length != 0) return null;
                string tmp = Path.Combine(dir, name + ".tmp");
                // The bytes go to a .tmp file with write-through and a flushed disk buffer, and
                // only then is the file renamed. An interrupted write leaves a .tmp file, never a
                // truncated .fch.
                using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None,
                    4096, FileOptions.WriteThrough))
                {
                    fs.Write(raw, 0, raw.Length);
                    fs.Flush(true);
                }
                File.Move(tmp, Path.Combine(dir, name));
                Plugin.Log("CharacterData: your local copy of this character was kept in " + dir + ".");
                PruneOriginals(dir);
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        // Keep at most the last five local originals.
        static void PruneOriginals(string dir)
        {
            try
            {
                var list = new List<string>(Directory.GetFiles(dir, "*.fch"));
                if (list.Count <= 5) return;
                list.Sort(StringComparer.Ordinal);
                for (int i = 0; i < list.Count - 5; i++)
                {
                    try { File.Delete(list[i]); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the SHA-256 hex of the server's copy to the per-world marker. When no bytes are
        /// passed, it serialises the given profile or the game's current one. Every error is
        /// swallowed, and a missing marker only leads to an extra backup later.
        /// </summary>
        static void RememberServerHash(PlayerProfile profileOrNull, byte[] rawOrNull)
        {
            try
            {
                var game = Game.instance;
                var p = profileOrNull != null ? profileOrNull : (UnityEngine.Object)game != null ? CdGame.ProfileOf(game) : null;
                if (p == null) return;
                var raw = rawOrNull != null ? rawOrNull : CaptureProfileBytes(p);
                if (raw == null) return;
                string dir = ProtectDir(p);
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "last_server_" + WorldKey() + ".sha"),
                    CdWorldStore.ToHex(CdWorldStore.Sha256(raw), 32));
            }
            catch { }
        }

        /// <summary>
        /// Arms CdProfile, runs the game's save, and takes whatever was intercepted. The buffer is
        /// cleared before and after, so bytes from an earlier save can never be returned. Returns
        /// null when capture is unavailable or nothing arrived.
        /// </summary>
        static byte[] CaptureProfileBytes(PlayerProfile profile)
        {
            if (!CdProfile.CaptureReady || profile == null) return null;
            CdProfile.ResetCapture();
            CdProfile.CaptureArmed = true;
            try { CdGameExt.SavePlayerToDisk(profile); }
            catch (Exception ex) { Plugin.Warn("CharacterData: could not serialise the profile: " + ex.Message); }
            var data = CdProfile.Captured;
            CdProfile.ResetCapture();
            return data;
        }

        // ------------------------------------------------------------------
        // Capturing (the game thread).
        // ------------------------------------------------------------------

        internal static byte[] CaptureNow(Game game)
        {
            return game != null ? CaptureProfileBytes(CdGame.ProfileOf(game)) : null;
        }

        /// <summary>
        /// Only the first change after a capture is recorded. Changes are ignored while no session
        /// is active or the session is blocked.
        /// </summary>
        internal static void MarkChanged()
        {
            if (!_changed && SessionActive && !_blocked)
            {
                _changed = true;
                _changedSent = false;
            }
        }

        internal static void NoteDeath()
        {
            // Schedules a wish 4 s of unscaled time later. A second death inside that window moves
            // the time later instead of adding another wish.
            if (SessionActive) _deathWishAt = Time.unscaledTime + 4f;
        }

        static void OnSaveReq(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                var requestId = pkg.ReadLong();
                var revision = pkg.ReadLong();
                int generation = pkg.ReadInt();
                // The trailing bool is read to consume it and is then ignored.
                pkg.ReadBool();

                // While busy, the request is parked rather than refused. Step starts it once the
                // current transfer, capture or leave save has cleared.
                if (Busy())
                {
                    _queued = true;
                    _qRequest = requestId;
                    _qRevision = revision;
                    _qGeneration = generation;
                    return;
                }
                if (!StartCapture(requestId, revision, generation, false))
                    SendBusy(rpc);
            }
            catch (Exception ex)
            {
                Plugin.Warn("CharacterData: bad save request: " + ex.Message);
            }
        }

        /// <summary>
        /// The host's own session takes the same capture path with revision 0 and the store's
        /// generation, and CdServer.HostBusy is told when it cannot start.
        /// </summary>
        internal static void RequestLocalSnapshot(long requestId)
        {
            var store = CdServer.Store;
            if (store == null || !StartCapture(requestId, 0, store.Generation, true))
                CdServer.HostBusy(requestId);
        }

        static bool Busy()
        {
            // A running leave sequence also counts as busy, so new snapshots wait behind the final
            // save.
            return _cap != null || _sender != null || _built != null || CdLeave.Running;
        }

        static bool StartCapture(long requestId, long revision, int generation, bool local)
        {
            var game = Game.instance;
            if (!SessionActive || _blocked || _cap != null || _sender != null || _built != null)
                return false;
            if (!CdProfile.CaptureReady || game == null || CdGame.ProfileOf(game) == null || Player.m_localPlayer == null)
                return false;

            _cap = new Capture { RequestId = requestId, Revision = revision, Generation = generation,
                Local = local, Kind = CdBlobKind.Snapshot, StartedAt = Time.realtimeSinceStartup };
            // The flags are cleared before the save because the snapshot will contain every change
            // made up to this point.
            _changed = false;
            _changedSent = false;
            CdProfile.ResetCapture();
            CdProfile.CaptureArmed = true;
            try
            {
                SmoothProfile.InAutosave = true;
                // The bytes may reach CdProfile.Captured after this call returns. Step collects
                // them, and drops the capture if nothing arrived within 60 s.
                game.SavePlayerProfile(false, false);
            }
            catch (Exception ex)
            {
                Plugin.Warn("CharacterData: snapshot failed: " + ex.Message);
                _cap = null;
                CdProfile.ResetCapture();
                return false;
            }
            finally
            {
                SmoothProfile.InAutosave = false;
            }
            return true;
        }

        /// <summary>
        /// Sends wish code 9 over the same Wish RPC that Step uses for its change and death wishes.
        /// Send errors are ignored.
        /// </summary>
        static void SendBusy(ZRpc rpc)
        {
            try
            {
                var pkg = new ZPackage();
                pkg.Write(9);
                rpc.Invoke("Cynotix.UQ.CD.Wish", pkg);
            }
            catch { }
        }

        static void OnSaveRes(ZRpc rpc, ZPackage pkg)
        {
            try
            {
                var requestId = pkg.ReadLong();
                bool ok = pkg.ReadBool();
                var revision = pkg.ReadLong();
                int reason = pkg.ReadInt();
                // Any confirmed save moves the known revision forward, and that includes the leave
                // save.
                if (ok) _revision = revision;

                // A reply whose id matches the leave save only sets the flags that
                // LeaveSaveFinished and LeaveSaveOk read. Other replies are logged when they fail.
                if (_leaveId != 0 && requestId == _leaveId)
                {
                    _leaveConfirmed = true;
                    _leaveOk = ok;
                    if (!ok) Plugin.Warn("CharacterData: the server did not accept the last version (code " + reason + ").");
                    return;
                }

                if (!ok)
                    Plugin.Warn("CharacterData: the server did not confirm the last save (code " + reason + ");" +
                        " it will try again.");
            }
            catch { }
        }

        // ------------------------------------------------------------------
        // Per-frame driver.
        // ------------------------------------------------------------------

        internal static void Step()
        {
            // A restore that stops receiving pieces is discarded, so a later Restore starts from
            // nothing.
            if (_restore.Active && _restore.Stalled(Time.realtimeSinceStartup)) _restore.Reset();
            if (_admissionSince >= 0f && Time.realtimeSinceStartup - _admissionSince > 100f)
            {
                _admissionSince = -1f;
                Plugin.Warn("CharacterData: the server did not finish preparing this character in time;" +
                    " returning to the menu.");
                Fail(CdReason.Timeout);
            }

            if (_queued && !Busy())
            {
                _queued = false;
                var L = Link();
                // A queued request that still cannot start, for example because the session ended
                // meanwhile, is answered with a busy wish when the link is up.
                if (!StartCapture(_qRequest, _qRevision, _qGeneration, false) && L != null && L.m_rpc != null)
                    SendBusy(L.m_rpc);
            }

            // The last version of the character travels before the connection
            // is taken down.
            if (_leaveSender != null)
            {
                // The leave sender is pumped with arguments of its own and is dropped once Pump
                // reports it finished or the link is gone.
                var Lv = Link();
                if (Lv == null || Lv.m_rpc == null)
                    _leaveSender = null;
                else if (_leaveSender.Pump(Lv.m_rpc, Lv.m_socket, 8, 262144))
                    _leaveSender = null;
            }

            if (_changed && !_changedSent && SessionActive && !_blocked && !CdLeave.Running)
            {
                // Marked as sent before the send is tried, so a missing link costs this wish
                // rather than retrying it every frame.
                _changedSent = true;
                // The server holding the session asks itself.
                var zn = ZNet.instance;
                if (zn != null && zn.IsServer())
                    CdServer.WishHost(CdWhy.Changed);
                else
                {
                    var L = Link();
                    if (L != null && L.m_rpc != null)
                    {
                        var pkg = new ZPackage();
                        // Clients send wish code 4 for a change and code 2 for a death. The host
                        // calls CdServer.WishHost with a CdWhy value instead.
                        pkg.Write(4);
                        L.m_rpc.Invoke("Cynotix.UQ.CD.Wish", pkg);
                    }
                }
            }

            if (_deathWishAt > 0f && Time.unscaledTime >= _deathWishAt)
            {
                _deathWishAt = 0f;
                var zn = ZNet.instance;
                if (zn != null && SessionActive && !_blocked)
                {
                    if (zn.IsServer())
                        CdServer.WishHost(CdWhy.Death);
                    else
                    {
                        var L = Link();
                        if (L != null && L.m_rpc != null)
                        {
                            var pkg = new ZPackage();
                            pkg.Write(2);
                            L.m_rpc.Invoke("Cynotix.UQ.CD.Wish", pkg);
                        }
                    }
                }
            }

            var cap = _cap;
            if (cap != null)
            {
                // The bytes are taken only when no built sender is waiting, so a second snapshot
                // cannot overwrite one that has not been handed to _sender yet.
                if (CdProfile.Captured != null && _built == null)
                {
                    var raw = CdProfile.Captured;
                    CdProfile.ResetCapture();
                    if (cap.Local)
                    {
                        _cap = null;
                        CdServer.HostSnapshot(cap.RequestId, raw);
                    }
                    else
                    {
                        // Preparing the transfer off the game thread.
                        var c = cap;
                        ThreadPool.QueueUserWorkItem(_ =>
                        {
                            try { _built = new CdSender(c.Kind, DateTime.UtcNow.Ticks, c.Generation,
                                c.Revision, c.RequestId, raw); }
                            catch (Exception ex) { Plugin.Warn("CharacterData: could not prepare the snapshot: " + ex.Message); _built = null; _cap = null; }
                        });
                    }
                }
                else if (Time.realtimeSinceStartup - cap.StartedAt > 60f)
                {
                    Plugin.Warn("CharacterData: the snapshot was not produced in time.");
                    _cap = null;
                    CdProfile.ResetCapture();
                }
            }
            var built = _built;
            // A built sender is promoted only when no transfer is running, and the capture ends at
            // the handoff.
            if (built != null && _sender == null)
            {
                _sender = built;
                _built = null;
                _cap = null;
            }
            if (_sender != null)
            {
                var L = Link();
                if (L == null || L.m_rpc == null)
                {
                    _sender = null;
                    Plugin.Warn("CharacterData: the connection to the server is gone; the transfer was dropped.");
                }
                else if (_sender.Pump(L.m_rpc, L.m_socket, 3)) _sender = null;
            }
        }

        // ------------------------------------------------------------------
        // Leaving.
        // ------------------------------------------------------------------

        static CdSender _leaveSender;
        /// <summary>
        /// Request id of the final save, taken from the current UTC ticks. OnSaveRes compares
        /// incoming replies with it. 0 means no leave save was sent.
        /// </summary>
        static long _leaveId;
        static bool _leaveConfirmed;
        static bool _leaveOk;

        /// <summary>
        /// The host qualifies when CdServer reports it active. A client also needs the Connected
        /// status and the very link the session was opened on to be ready.
        /// </summary>
        internal static bool CanLeaveSave()
        {
            if (!SessionActive || _blocked || !CdProfile.CaptureReady) return false;
            var game = Game.instance;
            if (game == null || CdGame.ProfileOf(game) == null) return false;
            var zn = ZNet.instance;
            if (zn == null) return false;
            if (zn.IsServer()) return CdServer.HostActive;
            if (ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected) return false;
            // The connection is the one the capture belongs to, not merely some
            // link that is up.
            var L = Link();
            return L != null && L.IsReady();
        }

        /// <summary>
        /// Captures synchronously, because SavePlayerProfile(true, false) runs with InAutosave off
        /// and Captured is read right after it. Returns false when nothing was captured, and the
        /// leave sequence then treats the client side as done.
        /// </summary>
        internal static bool BeginLeaveSave()
        {
            // Whatever was in flight is superseded; the leave save is the
            // newest statement the server can ever need.
            _cap = null;
            _built = null;
            _sender = null;
            _queued = false;
            _leaveConfirmed = false;
            _leaveOk = false;

            var game = Game.instance;
            byte[] raw = null;
            _changed = false;
            _changedSent = false;
            CdProfile.ResetCapture();
            CdProfile.CaptureArmed = true;
            try
            {
                SmoothProfile.InAutosave = false;
                game.SavePlayerProfile(true, false);
                raw = CdProfile.Captured;
            }
            catch (Exception ex)
            {
                Plugin.Warn("CharacterData: the last version could not be captured: " + ex.Message);
            }
            finally
            {
                CdProfile.ResetCapture();
            }
            if (raw == null) return false;

            var zn = ZNet.instance;
            if (zn != null && zn.IsServer())
            {
                // The host's final bytes are handed to CdServer directly, so the save counts as
                // confirmed and successful at once.
                CdServer.HostFinalSync(raw);
                _leaveConfirmed = true;
                _leaveOk = true;
                return true;
            }

            _leaveId = DateTime.UtcNow.Ticks;
            // Claims the revision after the last confirmed one, so 41 confirmed means 42 is sent.
            // The request id and the sender id are the same ticks value.
            _leaveSender = new CdSender(CdBlobKind.Final, _leaveId, _generation, _revision + 1, _leaveId, raw);
            Plugin.Log("CharacterData: sending the last version of the character (" + raw.Length +
                " bytes) before leaving.");
            return true;
        }

        /// <summary>
        /// Finished once the server's reply arrived or the link dropped. The latter keeps a
        /// vanished server from holding the player for the whole 20 s.
        /// </summary>
        internal static bool LeaveSaveFinished()
        {
            if (_leaveConfirmed) return true;
            // The connection going away on its own ends the wait, so the
            // leave does not hang.
            return Link() == null;
        }

        /// <summary>
        /// True only when a reply arrived and it reported success. A dropped link leaves this
        /// false.
        /// </summary>
        internal static bool LeaveSaveOk { get { return _leaveConfirmed && _leaveOk; } }

        // ------------------------------------------------------------------
        // Missing content: the restored character mentions something this
        // installation does not have.
        // ------------------------------------------------------------------

        internal static void NoteInventoryLoad(bool begin)
        {
            _inInventoryLoad = begin;
        }

        /// <summary>
        /// Fires only during an inventory load, in an active and unblocked session, within 180 s of
        /// a restore. Blocking first stops MarkChanged and StartCapture, so no snapshot missing the
        /// item can replace the server's copy before Fail logs out.
        /// </summary>
        internal static void NoteMissingPrefab(string name)
        {
            if (!_inInventoryLoad || !SessionActive || _blocked || Time.unscaledTime > _watchUntil) return;
            _blocked = true;
            Plugin.Warn("CharacterData: the restored inventory contains '" + name +
                "', which this installation does not have. The server's version is NOT overwritten; the" +
                " player is sent back to the menu.");
            Fail(CdReason.MissingContent);
        }
    }

    /// <summary>
    /// Guards quitting, and any action passed to Intercept, with a final save that runs as a
    /// coroutine on Plugin.Instance.
    /// </summary>
    internal static class CdLeave
    {
        // How long the last save may keep the player waiting.
        internal const float MaxSeconds = 20f;

        internal static bool Running;
        static bool _bypass;
        static bool _quitAllowed;
        static bool _hooked;

        /// <summary>
        /// _hooked makes repeated calls subscribe only once.
        /// </summary>
        internal static void Init()
        {
            if (_hooked) return;
            _hooked = true;
            Application.wantsToQuit += WantsToQuit;
        }

        static bool WantsToQuit()
        {
            try
            {
                // The second pass: the save already finished (or was abandoned).
                if (_quitAllowed) return true;
                // The first quit request starts the save and returns false, which cancels the
                // quit. The resume action sets _quitAllowed and quits again, and that second pass
                // returns true.
                return !Intercept(delegate { _quitAllowed = true; Application.Quit(); });
            }
            catch (Exception ex)
            {
                Plugin.Warn("CharacterData: quit check failed: " + ex.Message);
                return true;    // never trap the player in the game over our own bug
            }
        }

        // Returns true when a final save was started and the original action
        // must wait. False means nothing needs to happen (or this pass is the
        // one that performs it).
        internal static bool Intercept(Action resume)
        {
            // _bypass is set while a finished sequence runs its resume action, so that action
            // passes through this check instead of starting another save.
            if (_bypass || _quitAllowed) return false;
            if (Running) return true;    // a save is in progress; do not run a second one
            bool haveClient = CdClient.CanLeaveSave();
            bool haveServer = CdServer.HasFlushable();
            if (!haveClient && !haveServer) return false;
            var p = Plugin.Instance;
            // Without a plugin instance no coroutine can run, so the action goes ahead unguarded.
            if (p == null) return false;
            Running = true;
            p.StartCoroutine(Sequence(haveClient, haveServer, resume));
            return true;
        }

        static System.Collections.IEnumerator Sequence(bool client, bool server, Action resume)
        {
            float start = Time.realtimeSinceStartup;
            float nextMessage = 0f;
            bool clientDone = true, serverDone = true;
            try
            {
                // BeginFlushAll returns how many flushes were started. Zero means there is nothing
                // on the server side to wait for.
                if (server) serverDone = CdServer.BeginFlushAll() == 0;
                if (client) clientDone = !CdClient.BeginLeaveSave();
            }
            catch (Exception ex)
            {
                Plugin.Warn("CharacterData: the last save could not start: " + ex.Message);
                clientDone = serverDone = true;
            }

            // Polls once per frame. It ends when both sides finish or 20 s of real time pass, and
            // it repeats the on-screen notice every second.
            while (true)
            {
                float now = Time.realtimeSinceStartup;
                bool finished;
                try
                {
                    if (!clientDone) clientDone = CdClient.LeaveSaveFinished();
                    if (!serverDone) serverDone = CdServer.FlushAllDone();
                    finished = clientDone && serverDone;
                }
                catch { finished = true; }   // never trap the player in the game over our own bug
                if (finished) break;
                if (now - start > MaxSeconds)
                {
                    Plugin.Warn("CharacterData: the last save was not confirmed within " + ((int)MaxSeconds) + " s; leaving anyway.");
                    break;
                }
                if (now >= nextMessage)
                {
                    nextMessage = now + 1f;
                    try { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Translation.T("cd_leave_saving"), 0, null, true, false); }
                    catch { }
                }
                yield return null;
            }

            if (client)
            {
                if (CdClient.LeaveSaveOk) Plugin.Log("CharacterData: the server confirmed the last version of the character.");
                else Plugin.Warn("CharacterData: the server did not confirm the last version of the character.");
            }
            if (server) CdServer.NoteFlushFinished();

            // Running is cleared before the resume action runs, and _bypass lets that action
            // through Intercept. It is reset in finally even when the action throws.
            Running = false;
            _bypass = true;
            try { if (resume != null) resume(); }
            catch (Exception ex) { Plugin.Warn("CharacterData: could not continue leaving: " + ex.Message); }
            finally { _bypass = false; }
        }

        internal static bool Linger()
        {
            return true;
        }

    }

    // ---------------------------------------------------------------------
    // The serialising thread.
    // ---------------------------------------------------------------------

    internal sealed class CdJob
    {
        internal Action Run;
        internal volatile bool Done;
        internal string Error;
        internal object Tag;
    }

    internal sealed class CdWorker
    {
        /// <summary>
        /// Bounded to 64 waiting jobs. TryAdd without a timeout fails at once when the queue is
        /// full, so Submit never blocks its caller.
        /// </summary>
        readonly BlockingCollection<CdJob> _in = new BlockingCollection<CdJob>(new ConcurrentQueue<CdJob>(), 64);
        readonly ConcurrentQueue<CdJob> _out = new ConcurrentQueue<CdJob>();
        Thread _thread;

        // How many jobs are waiting, queued or running.
        int _pending;
        internal int Pending { get { return Volatile.Read(ref _pending); } }

        internal bool Submit(CdJob job)
        {
            // The background thread starts on the first submit and does not keep the process alive
            // at exit.
            if (_thread == null)
            {
                _thread = new Thread(Loop) { IsBackground = true, Name = "UQ-CharacterData" };
                _thread.Start();
            }
            // The count goes up before the add and down again on rejection, so Pending is never
            // lower than the number of jobs really in flight.
            Interlocked.Increment(ref _pending);
            if (_in.TryAdd(job)) return true;
            Interlocked.Decrement(ref _pending);
            return false;   // the caller rejects rather than stalling
        }

        internal bool TryTake(out CdJob job)
        {
            if (_out.TryDequeue(out job))
            {
                Interlocked.Decrement(ref _pending);
                return true;
            }
            return false;
        }

        void Loop()
        {
            // Runs jobs one at a time in submission order. An exception is kept as the job's Error
            // message instead of ending the thread, and Done is set before the job is queued for
            // TryTake.
            foreach (var job in _in.GetConsumingEnumerable())
            {
                try { job.Run(); }
                catch (Exception ex) { job.Error = ex.Message; }
                job.Done = true;
                _out.Enqueue(job);
            }
        }
    }
}
