/*
 * Keeps mod settings in step between a server and its clients over routed RPCs, and checks that
 * joined peers run the mod. When a peer joins, the server records the join time and sends a full
 * snapshot. The client applies the snapshot, acknowledges it, and the watchdog stops tracking that
 * peer. Later host edits go out as deltas. Client edits go up as Set requests, which the server
 * checks against admin and owner rank and answers with a status Reply. Values use a small tagged
 * encoding that every packet builder and reader here shares, and each packet starts with the
 * protocol number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace UltimateQOL
{
    // File format version (unrelated to the mod version). The server writes every
    // packet with this value; a client on a different version refuses the data
    // instead of guessing at the layout.
    internal static class ConfigSync
    {
        /// <summary>
        /// Every packet builder writes this first and every reader compares it first. Raising it
        /// makes older and newer builds ignore each other's settings traffic.
        /// </summary>
        private const int Protocol = 2;

        // Routed RPC names. Every message carries its own protocol number.
        private const string RpcFull = "Cynotix.UQ.CfgFull";
        private const string RpcDelta = "Cynotix.UQ.CfgDelta";
        private const string RpcSet = "Cynotix.UQ.CfgSet";
        private const string RpcReply = "Cynotix.UQ.CfgReply";
        private const string RpcHello = "Cynotix.UQ.CfgHello";
        private const string RpcAck = "Cynotix.UQ.CfgAck";

        // Seconds a joined peer has to confirm the mod before it may be disconnected.
        private const float KickAfter = 30f;

        // Result of a SetValue request (last field of the reply packet).
        internal const int StatusOk = 0;
        internal const int StatusNotAdmin = 1;
        internal const int StatusInvalid = 2;
        internal const int StatusNotSaved = 3; // applied but could not be saved

        private static int _nextRequestId = 1;
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Resolved once by reflection. If the lookup fails, the field is null and OnPeerJoined
        /// finds no peer, so no snapshot goes out from that path.
        /// </summary>
        private static readonly MethodInfo GetPeerByRpc = AccessTools.Method(typeof(ZNet), "GetPeer", new Type[] { typeof(ZRpc) });

        internal static string ServerVersion = "";
        internal static bool ServerHasMod;
        internal static bool ServerSaysAdmin;
        internal static Action<int, int, string> OnReply;
        internal static Action OnSnapshot;

        /// <summary>
        /// Server side, keyed by peer uid, holding the unscaled time when the peer was first seen.
        /// Entries leave the dictionary on ack, on disconnect, or when the timeout is handled.
        /// </summary>
        private static readonly Dictionary<long, float> Joined = new Dictionary<long, float>();
        /// <summary>
        /// Uids whose ack arrived. It is checked in KickStep so a peer that acked is dropped from
        /// Joined without a kick.
        /// </summary>
        private static readonly HashSet<long> Confirmed = new HashSet<long>();
        /// <summary>
        /// Scratch list reused by KickStep, because Joined cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<long> Done = new List<long>();
        private static float _nextKickCheck;

        private static readonly MethodInfo InternalKick = AccessTools.Method(typeof(ZNet), "InternalKick", new Type[] { typeof(ZNetPeer) });

        internal static bool IsAuthority
        {
            get
            {
                ZNet net = ZNet.instance;
                // With no network instance, for example in single player or the main menu, this
                // counts as the authority. LocalCanEdit returns false in the same situation, so
                // the two properties do not agree there.
                return net == null || net.IsServer();
            }
        }

        // A dedicated-server client (the host's own console is the authority).
        internal static bool IsRemoteClient
        {
            get
            {
                ZNet net = ZNet.instance;
                return net != null && !net.IsServer();
            }
        }

        // Whether the local player may edit the settings: the host, or a
        // connected remote admin once the server has confirmed it.
        internal static bool LocalCanEdit
        {
            get
            {
                ZNet net = ZNet.instance;
                if (net == null) return false;
                if (net.IsServer()) return true;
                // Until a snapshot or delta has set ServerHasMod, even an admin is refused here.
                if (!ServerHasMod) return false; // read-only until the server answers
                if (ServerSaysAdmin) return true;

                // Otherwise fall back to the client's own live check.
                try { return net.LocalPlayerIsAdminOrHost(); } catch { return false; }
            }
        }

        // Back to the plain state (joining a world or quitting the game):
        // read-only, no snapshot received yet.
        internal static void ResetSession()
        {
            // Clears the per-session flags so ClientStep starts asking for a snapshot again. It
            // also clears cached server values so the next world starts from local values.
            try { BuildCam.Reset(); TreeRegrow.Reset(); } catch { }
            ServerHasMod = false;
            ServerSaysAdmin = false;
            _gotSnapshot = false;
            _connectedAt = -1f;
            _snapshotRetries = 0;
            ServerVersion = "";
            VersionNotice.Reset();
            try { PortalPhoto.ResetSession(); } catch { }
            Cfg.ClearServerValues();
            ServerMonitor.ResetSession();
            NetCompression.ResetSession();
            ConnectionStats.ResetSession();
        }

        /// <summary>
        /// Registers every routed handler once per ZRoutedRpc instance. A new instance after
        /// rejoining differs from _registeredOn, so the handlers are registered on it again.
        /// Repeated calls on the same instance return early, which makes it safe to call before
        /// every send.
        /// </summary>
        internal static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == _registeredOn) return;
            _registeredOn = rpc;
            rpc.Register<ZPackage>(RpcFull, OnFull);
            rpc.Register<ZPackage>(RpcDelta, OnDelta);
            rpc.Register<ZPackage>(RpcSet, OnSet);
            rpc.Register<ZPackage>(RpcReply, OnReplyRpc);
            rpc.Register<ZPackage>(RpcHello, OnHello);
            rpc.Register<ZPackage>("Cynotix.UQ.AnimalCounts", AnimalCounts.OnCounts);
            rpc.Register<ZPackage>("Cynotix.UQ.PurgeReq", AnimalPurge.OnRequest);
            rpc.Register<ZPackage>("Cynotix.UQ.PurgeDo", AnimalPurge.OnDo);
            rpc.Register<ZPackage>("Cynotix.UQ.MonSub", ServerMonitor.OnSub);
            rpc.Register<ZPackage>("Cynotix.UQ.MonData", ServerMonitor.OnData);
            rpc.Register<ZPackage>("Cynotix.UQ.CleanReq", ServerMonitor.OnCleanRequest);
            rpc.Register<ZPackage>("Cynotix.UQ.WorldSaveRequest", WorldSaveAction.Receive);
            rpc.Register<ZPackage>("Cynotix.UQ.WorldSaveReply", WorldSaveAction.ReceiveResult);
            rpc.Register<ZPackage>("Cynotix.UQ.PlantRemoveReq", NaturalPlantRemoval.OnRequest);
            rpc.Register<ZPackage>("Cynotix.UQ.ChestRenameReq", ChestLabel.OnRequest);
            rpc.Register<ZPackage>("Cynotix.UQ.ChestRenameApply", ChestLabel.OnApply);
            rpc.Register<ZPackage>("Cynotix.UQ.DepositFx", DepositFeedback.OnBroadcast);
            rpc.Register<ZPackage>("Cynotix.UQ.Vehicles", VehicleMarkers.OnReceive);
            rpc.Register<ZPackage>("Cynotix.UQ.VehiclesAsk", VehicleMarkers.OnAsk);
            rpc.Register<ZPackage>("Cynotix.UQ.RestAnswer", SleepVote.OnAnswer);
            rpc.Register<ZPackage>("Cynotix.UQ.RestState", SleepVote.OnState);
            rpc.Register<ZPackage>("Cynotix.UQ.MapShareReq", MapShare.OnRequest);
            rpc.Register<ZPackage>("Cynotix.UQ.BossTimer", BossDespawn.OnRpc);
            rpc.Register<ZPackage>("Cynotix.UQ.BossSeen", SanctuaryBreak.OnSeen);
            rpc.Register<ZPackage>("Cynotix.UQ.BossPos", SanctuaryBreak.OnBosses);
            rpc.Register<ZPackage>("Cynotix.UQ.BuildCamReq", BuildCam.OnRequest);
            rpc.Register<ZPackage>("Cynotix.UQ.BuildCamAns", BuildCam.OnAnswer);
            rpc.Register<ZPackage>("Cynotix.UQ.MgInfo", Management.OnInfo);
            rpc.Register<ZPackage>("Cynotix.UQ.MgReq", Management.OnRequest);
            rpc.Register<ZPackage>("Cynotix.UQ.MgData", Management.OnData);
            rpc.Register<ZPackage>("Cynotix.UQ.MgDo", Management.OnDo);
            rpc.Register<ZPackage>("Cynotix.UQ.MgResult", Management.OnResultRpc);
            rpc.Register<ZPackage>("Cynotix.UQ.MgNotice", Management.OnNotice);
            rpc.Register<ZPackage>("Cynotix.UQ.ModList", Management.OnModList);
            rpc.Register<ZPackage>("Cynotix.UQ.MapShare", MapShare.OnShare);
            rpc.Register<ZPackage>("Cynotix.UQ.BossCredit", BossProgress.OnCredit);
            rpc.Register<ZPackage>(RpcAck, OnAck);
            rpc.Register<ZPackage>("Cynotix.UQ.NetCaps", NetCompression.OnCaps);
            rpc.Register<ZPackage>("Cynotix.UQ.Perf", PlayerPerformance.OnReport);
            rpc.Register<ZPackage>("Cynotix.UQ.WardReq", WardSystem.OnRequest);
            rpc.Register<ZPackage>("Cynotix.UQ.WardOpReq", WardSystem.OnOpRequest);
            rpc.Register<ZPackage>("Cynotix.UQ.WardRes", WardSystem.OnResponse);
            rpc.Register<ZPackage>("Cynotix.UQ.CnReq", ConnectionStats.OnRequest);
            rpc.Register<ZPackage>("Cynotix.UQ.CnData", ConnectionStats.OnData);
            rpc.Register<ZPackage>("Cynotix.UQ.AfkKick", AntiAfk.OnKick);
            rpc.Register<ZPackage>("Cynotix.UQ.WardMapAsk", WardMap.OnAsk);
            rpc.Register<ZPackage>("Cynotix.UQ.DiagReq", Diag.OnRequest);
            rpc.Register<ZPackage>("Cynotix.UQ.DiagRes", Diag.OnResponse);
            rpc.Register<ZPackage>("Cynotix.UQ.MtAsk", ModTexts.OnAsk);
            rpc.Register<ZPackage>("Cynotix.UQ.MtData", ModTexts.OnData);
            rpc.Register<ZPackage>("Cynotix.UQ.MtPut", ModTexts.OnPut);
            rpc.Register<ZPackage>("Cynotix.UQ.WardMapList", WardMap.OnList);
            rpc.Register<ZPackage>("Cynotix.UQ.WardMapDirty", WardMap.OnDirty);
            rpc.Register<ZPackage>("Cynotix.UQ.LongPingAsk", PingMarks.OnAsk);
            rpc.Register<ZPackage>("Cynotix.UQ.LongPingShow", PingMarks.OnShow);
            rpc.Register<ZPackage>("Cynotix.UQ.BossDied", BossScore.OnDied);
            rpc.Register<ZPackage>("Cynotix.UQ.BossPanel", BossScore.OnPanel);
            rpc.Register<ZPackage>("Cynotix.UQ.BossStore", BossScore.OnStore);
            rpc.Register<ZPackage>("Cynotix.UQ.BossRecAsk", BossScore.OnAsk);
            rpc.Register<ZPackage>("Cynotix.UQ.BossRecords", BossScore.OnRecords);
            rpc.Register<ZPackage>("Cynotix.UQ.BossReset", BossScore.OnReset);
            // ===== Shared XP =====
            rpc.Register<ZPackage>("Cynotix.UQ.XpShare", SharedXp.OnShare);
            rpc.Register<ZPackage>("Cynotix.UQ.XpGain", SharedXp.OnGain);
            // ===== End Shared XP =====
            rpc.Register<ZPackage>("UQOL_US_Action", UStoneServer.OnAction);
            rpc.Register<ZPackage>("UQOL_US_Placed", UStoneServer.OnPlaced);
            rpc.Register<ZPackage>("UQOL_US_MapAsk", UStoneServer.OnMapAsk);
            rpc.Register<ZPackage>("UQOL_US_Result", UStoneClient.OnResult);
            rpc.Register<ZPackage>("UQOL_US_Apply", UStoneClient.OnApply);
            rpc.Register<ZPackage>("UQOL_US_MapList", UStoneClient.OnMapList);
            rpc.Register<ZPackage>("UQOL_US_Inside", UStoneClient.OnInside);
            rpc.Register<ZPackage>("Cynotix.UQ.NjordGhostBan", NjordGhost.OnBan);
            rpc.Register<ZPackage>("Cynotix.UQ.NjordTestReq", NjordNet.OnTestRequest);
            rpc.Register<ZPackage>("Cynotix.UQ.NjordTest", NjordNet.OnTest);
            rpc.Register<ZPackage>("Cynotix.UQ.NjordGhostState", NjordNet.OnGhost);
            rpc.Register<ZPackage>("Cynotix.UQ.TraitFx", CreatureTraitFx.OnMessage);
        }

        // Server: a peer just joined. Remember it for the watchdog, then send
        // the snapshot.
        internal static void OnPeerJoined(ZNet znet, ZRpc rpc)
        {
            if (znet == null || rpc == null) return;
            if (!znet.IsServer()) return;
            EnsureRegistered();

            ZNetPeer peer = null;
            try
            {
                // The peer is resolved from the raw connection. A reflection failure or a missing
                // method leaves peer null, and the method then returns without sending anything.
                peer = GetPeerByRpc != null ? GetPeerByRpc.Invoke(znet, new object[] { rpc }) as ZNetPeer : null;
            }
            catch { }
            if (peer == null || peer.m_uid == 0L) return;

            // Remember when it joined (only the first time).
            if (!Joined.ContainsKey(peer.m_uid)) Joined[peer.m_uid] = Time.unscaledTime;

            // The snapshot carries this peer's admin flag. The client's ack to it is what clears
            // the peer from the watchdog.
            SendFull(peer);
            try { Management.SendInfo(peer); } catch (Exception e) { Plugin.Warn("Management info: " + e.Message); }
        }

        /// <summary>
        /// The payload is not read; any ack from a uid confirms it. On a client this does nothing.
        /// </summary>
        private static void OnAck(long sender, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            Confirmed.Add(sender);
            Joined.Remove(sender);
        }

        // Server: the watchdog. Every two seconds, finish the admission of peers the
        // mod has spoken to, and remove the peers that do not run the mod.
        internal static void KickStep()
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer())
            {
                // A machine that is not the server keeps no admission state, so leftovers from a
                // hosted session are dropped here.
                Joined.Clear();
                Confirmed.Clear();
                return;
            }

            float now = Time.unscaledTime;
            if (now < _nextKickCheck) return;
            // Throttled to one pass every two seconds. A peer that joined at t=100 without acking
            // is handled at the first pass at or after t=130, which falls between 130 and 132.
            _nextKickCheck = now + 2f;
            if (Joined.Count == 0) return;

            // Either of the two options turns kicking on. With both off, unconfirmed peers stay in
            // Joined until they ack or leave, and nobody is kicked.
            bool kickEnabled = (Cfg.KickWithoutMod != null && Cfg.KickWithoutMod.Value)
                || (Cfg.MgModCheck != null && Cfg.MgModCheck.Value);

            Done.Clear();
            foreach (KeyValuePair<long, float> entry in Joined)
            {
                ZNetPeer peer = net.GetPeer(entry.Key);
                // A peer that has gone or has acked leaves the list without further checks.
                if (peer == null || Confirmed.Contains(entry.Key))
                {
                    Done.Add(entry.Key);
                    continue;
                }

                // A peer still waiting for admission is left alone for now.
                if (CdServer.IsAdmissionPending(peer)) continue;

                // Past the timeout the entry is removed whether or not a kick follows. An admin is
                // released from the watchdog instead of being disconnected.
                if (kickEnabled && now - entry.Value >= KickAfter)
                {
                    Done.Add(entry.Key);
                    if (!IsPeerAdmin(peer))
                    {
                        Plugin.Log("Disconnecting a player who does not run Ultimate QOL: " + peer.m_playerName + " (uid " + entry.Key + ").");
                        try
                        {
                            Management.NoticeAndKick(peer, 1, Management.KeyRef("uq_name"), Management.KeyRef("kick_reason_nomod"));
                        }
                        catch (Exception e)
                        {
                            Plugin.Warn("Could not disconnect the player: " + e.Message);
                            try
                            {
                                // Fallback when the notice-and-kick path throws: the reflected
                                // InternalKick if it was found, otherwise a plain Disconnect.
                                if (InternalKick != null) InternalKick.Invoke(net, new object[] { peer });
                                else net.Disconnect(peer);
                            }
                            catch { }
                        }
                    }
                }
            }
            for (int i = 0; i < Done.Count; i++) Joined.Remove(Done[i]);
            // Caps the size of the set by emptying it once it passes 512 uids.
            if (Confirmed.Count > 512) Confirmed.Clear();
        }

        /// <summary>
        /// Snapshot layout: protocol, sender version, admin flag, count, then key and tagged value
        /// pairs. The count is computed with the same LocalOnly test as the write loop, so the
        /// reader gets exactly as many pairs as announced.
        /// </summary>
        private static void SendFull(ZNetPeer peer)
        {
            if (ZRoutedRpc.instance == null || peer == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(Plugin.Version);
            pkg.Write(IsPeerAdmin(peer));   // the server's answer about this client
            int count = 0;
            for (int i = 0; i < Cfg.All.Count; i++) if (!Cfg.All[i].LocalOnly) count++;
            pkg.Write(count);
            for (int i = 0; i < Cfg.All.Count; i++)
            {
                Setting s = Cfg.All[i];
                if (s.LocalOnly) continue; // this machine's own setting: never sent anyone's way
                pkg.Write(s.Key);
                WriteValue(pkg, s.Entry.BoxedValue);
            }
            // Sent only to this peer's uid, because the admin flag is specific to it.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcFull, new object[] { pkg });
        }

        // Is this a player the server control would accept - the host, or
        // someone in the admin list?
        internal static bool IsPeerAdmin(ZNetPeer peer)
        {
            // The answer depends on the socket's host name and the player name passed to
            // Management.IsAdminHost. A missing host name or any exception counts as not admin.
            if (ZNet.instance == null || peer == null) return false;
            try
            {
                string host = peer.m_socket != null ? peer.m_socket.GetHostName() : null;
                return !string.IsNullOrEmpty(host) && Management.IsAdminHost(host, peer.m_playerName);
            }
            catch { return false; }
        }

        // Server: called from every synchronized entry's change handler. When the
        // host themselves (or the local client) edited the value, push it once to
        // the connected clients so they mirror it live.
        internal static void OnLocalEntryChanged(Setting s)
        {
            ZNet net = ZNet.instance;
            // Only the server broadcasts, and local-only settings never leave this machine.
            if (net == null || !net.IsServer() || ZRoutedRpc.instance == null || s == null || s.LocalOnly) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            // A delta uses the same pair format as the snapshot. Here it holds one pair, so the
            // count is 1.
            pkg.Write(1);
            pkg.Write(s.Key);
            WriteValue(pkg, s.Entry.BoxedValue);
            // On the host, OnDelta drops this copy because FromServer is false on the server.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L /* everyone connected, including the local host */, RpcDelta, new object[] { pkg });
        }

        // Client request to (re)send the authoritative snapshot.
        private static float _lastHello = -1000f;
        /// <summary>
        /// Per-sender time of the last answered hello, used for the two-second limit in OnHello.
        /// </summary>
        private static readonly Dictionary<long, float> LastHello = new Dictionary<long, float>();

        private static void OnHello(long sender, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            // At most one answer per sender every two seconds.
            float now = Time.unscaledTime;
            float prev;
            if (LastHello.TryGetValue(sender, out prev) && now - prev < 2f) return;
            // Bounds the map. Clearing it can let a sender get an answer sooner than two seconds
            // after its last one.
            if (LastHello.Count > 256) LastHello.Clear();
            LastHello[sender] = now;
            ZNetPeer peer = net.GetPeer(sender);
            if (peer == null) return;
            // The management info goes out before the snapshot.
            try { Management.SendInfo(peer); } catch (Exception e) { Plugin.Warn("Management info: " + e.Message); }
            SendFull(peer);
        }

        // Server: a client asks to change one setting. Only admins are honoured.
        private static void OnSet(long sender, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            ZNetPeer peer = net.GetPeer(sender);

            int requestId = 0;
            try
            {
                // A request from another protocol is dropped without a Reply, so the client's
                // request id never gets an answer.
                if (pkg.ReadInt() != Protocol) return;
                requestId = pkg.ReadInt();

                bool isAdmin = peer != null && IsPeerAdmin(peer);
                // Owner-only settings may be written by the owner alone.
                bool isOwner = peer != null && Igxd.PeerIsOwner(peer);
                if (peer == null || (!isAdmin && !isOwner))
                {
                    Plugin.Warn("Refused a settings change from '" + (peer != null ? peer.m_playerName : "?") + "': not in the server admin list.");
                    Reply(sender, requestId, StatusNotAdmin, "");
                    return;
                }

                int count = pkg.ReadInt();
                // Anything outside 0 to 256 is treated as a corrupt or abusive request and refused
                // before any entry is read.
                if (count < 0 || count > 256)
                {
                    Reply(sender, requestId, StatusInvalid, "");
                    return;
                }

                var changes = new List<KeyValuePair<Setting, object>>(count);
                int skippedMaster = 0, skippedOwner = 0;
                for (int i = 0; i < count; i++)
                {
                    string key = pkg.ReadString();
                    // The value is read even when the key turns out to be unknown, so the reader
                    // stays aligned with the next pair.
                    object value = ReadValue(pkg);
                    Setting s;
                    if (Cfg.ByKey.TryGetValue(key, out s) && !s.LocalOnly)
                    {
                        // Checked per setting, so a mixed batch keeps its acceptable part.
                        if (s == Cfg.Igxd ? !isOwner : !isAdmin) { skippedOwner++; continue; }
                        // A master-only setting also needs PeerIsMaster, which is checked after
                        // the rank test above.
                        if (Management.MasterOnlySetting(s) && !Management.PeerIsMaster(peer)) { skippedMaster++; continue; }
                        // Values are normalized before they are applied, so an entry gets a value
                        // in its own accepted form.
                        changes.Add(new KeyValuePair<Setting, object>(s, s.Normalize(value)));
                    }
                }

                // Refuse only a batch that had nothing acceptable because of a
                // rank check. A batch of unknown keys is skipped silently.
                if (changes.Count == 0 && (skippedMaster > 0 || skippedOwner > 0))
                {
                    Reply(sender, requestId, StatusNotAdmin, "");
                    return;
                }

                // All accepted changes are applied inside one Cfg.Batch call. Each change is
                // logged with its old and new value, except changes to the owner setting.
                Cfg.Batch(() =>
                {
                    for (int i = 0; i < changes.Count; i++)
                    {
                        Setting s = changes[i].Key;
                        object before = s.Entry.BoxedValue;
                        s.Entry.BoxedValue = changes[i].Value;
                        // Changes to the owner's setting are not written to the log.
                        if (s != Cfg.Igxd)
                            Plugin.Log("Admin '" + peer.m_playerName + "' changed " + s.Key + ": " + Convert.ToString(before) + " -> " + Convert.ToString(s.Entry.BoxedValue));
                    }
                });
                // The status is chosen after the batch, so a save failure inside it is reported as
                // StatusNotSaved even though the values were applied.
                Reply(sender, requestId, Cfg.LastSaveFailed ? StatusNotSaved : StatusOk, "");
            }
            catch (Exception e)
            {
                Plugin.Warn("Invalid settings request: " + e.Message);
                // Any read past the end of a truncated packet lands here. The request id is 0 if
                // the failure came before the id was read.
                Reply(sender, requestId, StatusInvalid, "");
            }
        }

        /// <summary>
        /// Reply layout: protocol, request id, status, message. OnReplyRpc reads it in that order.
        /// </summary>
        private static void Reply(long target, int requestId, int status, string message)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(requestId);
            pkg.Write(status);
            pkg.Write(message ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcReply, new object[] { pkg });
        }

        /// <summary>
        /// Accepts only packets whose sender is the server peer's uid. On the server itself this is
        /// always false, so the host ignores snapshots, deltas and replies addressed to it.
        /// </summary>
        private static bool FromServer(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer()) return false;
            ZNetPeer server = net.GetServerPeer();
            return server != null && server.m_uid == sender;
        }

        // Client: the server's authoritative snapshot.
        private static bool _gotSnapshot; // got this session's snapshot (stops the re-asks)
        private static int _snapshotRetries;
        private static float _connectedAt = -1f;
        /// <summary>
        /// Retry times in seconds after _connectedAt. Once all four are used, ClientStep stops
        /// asking.
        /// </summary>
        private static readonly float[] SnapshotRetryAt = { 4f, 10f, 16f, 45f };

        private static void OnFull(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            // Set before parsing, so a protocol mismatch also stops the retries. The catch below
            // undoes it only for a packet that fails to parse.
            _gotSnapshot = true;
            try
            {
                if (pkg.ReadInt() != Protocol)
                {
                    Plugin.Warn("The server runs a different version of Ultimate QOL; settings could not be synchronized.");
                    VersionNotice.Show("?"); // the sender's version is unknown to this build
                    return;
                }

                ServerVersion = pkg.ReadString();
                // A different build on the server is worth a notice.
                if (!string.Equals(ServerVersion, Plugin.Version, StringComparison.Ordinal))
                    VersionNotice.Show(ServerVersion);
                bool admin = pkg.ReadBool();
                int count = pkg.ReadInt();
                // The preallocation is capped at 4096, so a bogus count does not reserve huge
                // memory. A count larger than the data makes a read throw, and the catch handles
                // it.
                var updates = new List<KeyValuePair<Setting, object>>(Math.Min(Math.Max(count, 0), 4096));
                for (int i = 0; i < count; i++)
                {
                    string key = pkg.ReadString();
                    object value = ReadValue(pkg);
                    Setting s;
                    if (Cfg.ByKey.TryGetValue(key, out s))
                        updates.Add(new KeyValuePair<Setting, object>(s, value));
                }
                // Values are applied only after the whole packet has parsed. A failure partway
                // through applies none of them. Unknown keys were skipped in the loop above.
                for (int i = 0; i < updates.Count; i++) Cfg.ApplyServerValue(updates[i].Key, updates[i].Value);
                ServerHasMod = true;
                // The server's verdict about this client's admin rights, which LocalCanEdit trusts
                // ahead of the local check.
                ServerSaysAdmin = admin;
                NetCompression.ClientStart();
                // Admission is now complete on this side; tell the host so its
                // watchdog does not disconnect us 30 s after joining.
                try
                {
                    ZPackage ack = new ZPackage();
                    ack.Write(Protocol);
                    // The ack goes back to the sender that is already confirmed as the server. It
                    // carries only the protocol number.
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAck, new object[] { ack });
                }
                catch { }
                Management.SendModList(sender);
                // One change event for the whole snapshot, raised after all values are in place.
                Cfg.RaiseChanged();

                // The management console waits for the snapshot before showing its values.
                if (OnSnapshot != null) OnSnapshot();
            }
            catch (Exception e)
            {
                _gotSnapshot = false; // a broken snapshot is retried too
                Plugin.Warn("Could not read the server settings: " + e.Message);
            }
        }

        private static void OnDelta(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            try
            {
                if (pkg.ReadInt() != Protocol) return;
                int count = pkg.ReadInt();
                // Same two-phase parsing as OnFull: parse every pair first, then apply.
                var updates = new List<KeyValuePair<Setting, object>>(Math.Min(Math.Max(count, 0), 4096));
                for (int i = 0; i < count; i++)
                {
                    string key = pkg.ReadString();
                    object value = ReadValue(pkg);
                    Setting s;
                    if (Cfg.ByKey.TryGetValue(key, out s))
                        updates.Add(new KeyValuePair<Setting, object>(s, value));
                }
                // One change notification for the whole broadcast.
                bool any = false;
                for (int i = 0; i < updates.Count; i++)
                    if (Cfg.ApplyServerValue(updates[i].Key, updates[i].Value)) any = true;
                // NotifyChanged is raised only if at least one ApplyServerValue call reported a
                // change.
                if (any) Cfg.NotifyChanged();
                // A delta also proves the server runs the mod, even if the snapshot never arrived.
                ServerHasMod = true;
            }
            catch (Exception e)
            {
                Plugin.Warn("Could not read a settings update: " + e.Message);
            }
        }

        private static void OnReplyRpc(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            try
            {
                if (pkg.ReadInt() != Protocol) return;
                int requestId = pkg.ReadInt();
                int status = pkg.ReadInt();
                string message = pkg.ReadString();

                // A refusal withdraws the server's earlier admin verdict. LocalCanEdit then falls
                // back to the client's live check until a new snapshot arrives.
                if (status == StatusNotAdmin) ServerSaysAdmin = false;
                if (OnReply != null) OnReply(requestId, status, message);

                // Every reply is passed both to the general listener and to Igxd.Reply, which gets
                // the id and status.
                Igxd.Reply(requestId, status);
            }
            catch { }
        }

        // Re-check the local player's right to edit by asking the server again,
        // at most once every 30 seconds.
        internal static void RefreshRights()
        {
            // Reuses the 30-second constant as the throttle, counted from the last hello sent by
            // any path.
            if (Time.unscaledTime - _lastHello < KickAfter) return;
            SendHello();
        }

        // Client: ask again for the snapshot while it has not arrived, on a
        // fixed schedule counted from the moment the local player appeared.
        internal static void ClientStep()
        {
            if (_gotSnapshot || _snapshotRetries >= SnapshotRetryAt.Length) return;
            ZNet net = ZNet.instance;
            // The clock does not start until a local player exists on a connected client.
            if (net == null || net.IsServer() || net.GetServerPeer() == null || Player.m_localPlayer == null) return;

            float now = Time.unscaledTime;
            // The first qualifying call only records the start time. The retries fire at 4, 10, 16
            // and 45 seconds after it, one index per call.
            if (_connectedAt < 0f) { _connectedAt = now; return; }
            if (now - _connectedAt < SnapshotRetryAt[_snapshotRetries]) return;

            _snapshotRetries++;
            Plugin.Log("The server settings of Ultimate QOL have not arrived yet: asking the server again (" + _snapshotRetries + "/" + SnapshotRetryAt.Length + ").");
            SendHello();
        }

        internal static void SendHello()
        {
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer() || ZRoutedRpc.instance == null) return;
            ZNetPeer server = net.GetServerPeer();
            if (server == null) return;

            // Recorded before sending, so RefreshRights counts this hello toward its 30-second
            // limit.
            _lastHello = Time.unscaledTime;
            // Makes sure the reply handlers are registered before the server can answer.
            EnsureRegistered();
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcHello, new object[] { pkg });
        }

        // The two portal settings exclude each other: when a request turns one
        // on, the other one is turned off in the same request.
        private static System.Collections.Generic.IList<KeyValuePair<Setting, object>> PortalExclusion(System.Collections.Generic.IList<KeyValuePair<Setting, object>> changes)
        {
            // Without both settings there is nothing to enforce, and the list goes back unchanged.
            if (Cfg.BgPortal == null || Cfg.BgPortalAll == null) return changes;
            bool friendOn = false, allOn = false, hasF = false, hasA = false;
            for (int i = 0; i < changes.Count; i++)
            {
                // A value that is not a boxed bool counts as off.
                bool on = changes[i].Value is bool && (bool)changes[i].Value;
                if (changes[i].Key == Cfg.BgPortal) { hasF = true; friendOn = on; }
                else if (changes[i].Key == Cfg.BgPortalAll) { hasA = true; allOn = on; }
            }
            if (!hasF && !hasA) return changes;   // neither targeted: unchanged
            Setting turn = null;
            // Both switched on, or only All switched on, turns Friend off. Only Friend switched on
            // turns All off. Friend on with All explicitly off needs nothing added.
            if (allOn && (!hasF || friendOn)) turn = Cfg.BgPortal;   // All wins
            else if (friendOn && !hasA) turn = Cfg.BgPortalAll;
            if (turn == null) return changes;
            // A new list is built instead of editing the caller's list. The existing entry for the
            // setting being turned off is replaced by a false entry appended at the end.
            var copy = new System.Collections.Generic.List<KeyValuePair<Setting, object>>(changes.Count + 1);
            for (int i = 0; i < changes.Count; i++)
                if (changes[i].Key != turn) copy.Add(changes[i]);
            copy.Add(new KeyValuePair<Setting, object>(turn, false));
            return copy;
        }

        // Ask for one or more settings to change. Local-only settings are applied
        // right here; on the host everything is applied at once. A remote client
        // sends the request to the server and gets back the request id
        // (-1 when nothing could be sent, 0 when nothing had to be sent).
        internal static int RequestChange(System.Collections.Generic.IList<KeyValuePair<Setting, object>> changes)
        {
            // -1 for a null or empty request, as for one that could not be sent.
            if (changes == null || changes.Count == 0) return -1;
            changes = PortalExclusion(changes);

            List<KeyValuePair<Setting, object>> remaining = null;
            // Local-only entries are applied immediately. The remaining list is created when the
            // first one is found, and the entries before it are copied in. For example, [A local,
            // B, C] applies A and leaves [B, C].
            for (int i = 0; i < changes.Count; i++)
            {
                Setting s = changes[i].Key;
                if (s != null && s.LocalOnly)
                {
                    s.Entry.BoxedValue = s.Normalize(changes[i].Value);
                    if (remaining == null)
                    {
                        remaining = new List<KeyValuePair<Setting, object>>(changes.Count);
                        for (int j = 0; j < i; j++) remaining.Add(changes[j]);
                    }
                }
                else if (remaining != null) remaining.Add(changes[i]);
            }
            if (remaining != null)
            {
                // Everything was local-only, so nothing needs to go to the server.
                if (remaining.Count == 0) return 0;
                changes = remaining;
            }

            ZNet net = ZNet.instance;
            // With no network or on the host, values are applied directly in one batch and there
            // is no request id to return.
            if (net == null || net.IsServer())
            {
                System.Collections.Generic.IList<KeyValuePair<Setting, object>> all = changes;
                Cfg.Batch(() =>
                {
                    for (int i = 0; i < all.Count; i++)
                    {
                        Setting s = all[i].Key;
                        s.Entry.BoxedValue = s.Normalize(all[i].Value);
                    }
                });
                return 0;
            }

            // A client who cannot edit may still send a request that contains only the owner
            // setting, as checked by Igxd.OnlyThis, if Igxd.LocalIsOwner is true and the server
            // has confirmed the mod.
            if ((!LocalCanEdit && (!ServerHasMod || !Igxd.OnlyThis(changes) || !Igxd.LocalIsOwner())) || ZRoutedRpc.instance == null) return -1;
            ZNetPeer server = net.GetServerPeer();
            if (server == null) return -1;

            EnsureRegistered();
            // Ids start at 1 and increase for each request sent. OnReplyRpc passes the server's
            // echoed id to OnReply and Igxd.Reply.
            int requestId = _nextRequestId++;
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(requestId);
            pkg.Write(changes.Count);
            for (int i = 0; i < changes.Count; i++)
            {
                pkg.Write(changes[i].Key.Key);
                // Values are normalized on the client before sending. The server normalizes them
                // again when applying.
                WriteValue(pkg, changes[i].Key.Normalize(changes[i].Value));
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcSet, new object[] { pkg });
            return requestId;
        }

        /// <summary>
        /// A single-setting request goes through the same checks and portal rule as a list.
        /// </summary>
        internal static int RequestChange(Setting s, object value)
        {
            return RequestChange(new List<KeyValuePair<Setting, object>>(1) { new KeyValuePair<Setting, object>(s, value) });
        }

        // Values travel with a one-byte type tag: 1 bool, 2 int, 3 float, 4 text.
        private static void WriteValue(ZPackage pkg, object value)
        {
            if (value is bool)
            {
                pkg.Write((byte)1);
                pkg.Write((bool)value);
                return;
            }
            if (value is int)
            {
                pkg.Write((byte)2);
                pkg.Write((int)value);
                return;
            }
            if (value is float)
            {
                pkg.Write((byte)3);
                pkg.Write((float)value);
                return;
            }
            // Any type other than bool, int or float travels as its ToString text. A null value
            // travels as an empty string.
            pkg.Write((byte)4);
            pkg.Write(value == null ? "" : value.ToString());
        }

        private static object ReadValue(ZPackage pkg)
        {
            // Any tag other than 1 to 3 is read as text, matching the tag 4 case in WriteValue.
            switch (pkg.ReadByte())
            {
                case 1: return pkg.ReadBool();
                case 2: return pkg.ReadInt();
                case 3: return pkg.ReadSingle();
                default: return pkg.ReadString();
            }
        }
    }
}
