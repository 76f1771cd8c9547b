/*
 * Keeps a shared settings list in step between a server and its clients over routed RPCs, and
 * disconnects clients that never confirm they run the mod. On the server, the RPC_PeerInfo postfix
 * records each joining peer's offer time in Joined and sends it a full snapshot. The client's
 * acknowledgement clears that entry, and KickStep, which throttles itself to one pass every two
 * seconds, disconnects peers left unconfirmed past KickAfter. Clients send change requests through
 * RequestChange. The server checks admin rights, reads the whole request before applying any of
 * it, replies with a status, and broadcasts single changes to everybody through
 * OnLocalEntryChanged. The ZNet Awake and OnDestroy patches clear the session state and register
 * handlers on the current ZRoutedRpc.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // The handshake hooks ZNet.Awake to register and hangs the offer off RPC_PeerInfo on the server.
    // The client acknowledges the offer; a peer that never does is disconnected by KickStep when the
    // server requires the mod.
    //
    // Wire protocol:
    //   client -> server   int protocol, int request, int count, count * (string key, typed value)
    //   client -> server   int protocol
    //   server -> client   int protocol, string version, bool admin, int count,
    //                      count * (string key, typed value)
    //   server -> clients  int protocol, int count, string key, typed value
    //   server -> client   int protocol, int request, int status, string message
    internal static class ConfigSync
    {
        /// <summary>
        /// Every packet in both directions starts with this int, and receivers drop or warn on a
        /// mismatch, so any change to a packet layout has to change this value on both ends.
        /// </summary>
        private const int Protocol = 2;
        /// <summary>
        /// These names are the routing keys and must be identical on server and client, or the
        /// packets are never delivered to a handler.
        /// </summary>
        private const string RpcFull = "Cynotix.UQ.CfgFull";
        private const string RpcDelta = "Cynotix.UQ.CfgDelta";
        private const string RpcSet = "Cynotix.UQ.CfgSet";
        private const string RpcReply = "Cynotix.UQ.CfgReply";
        private const string RpcHello = "Cynotix.UQ.CfgHello";
        private const string RpcAck = "Cynotix.UQ.CfgAck";
        /// <summary>
        /// Seconds of unscaled time an offered peer may go without acknowledging before KickStep
        /// may disconnect it.
        /// </summary>
        private const float KickAfter = 30f;
        // Why a settings change did not take.
        internal const int StatusOk = 0;
        /// <summary>
        /// A NotAdmin reply also clears the client's ServerSaysAdmin flag in OnReplyRpc.
        /// </summary>
        internal const int StatusNotAdmin = 1;
        internal const int StatusInvalid = 2;
        // The registration is remembered per ZRoutedRpc instance, which is re-created on every
        // connection, so it happens once per connection.
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// Looked up by reflection. If the overload is not found the field is null, OnPeerJoined
        /// gets no peer, and nothing is recorded or sent.
        /// </summary>
        private static readonly MethodInfo GetPeerByRpc =
            AccessTools.Method(typeof(ZNet), "GetPeer", new[] { typeof(ZRpc) });

        /// <summary>
        /// Maps a peer uid to the unscaled time its first snapshot was offered. An entry leaves on
        /// acknowledgement, when the peer is gone, or once KickStep has judged it.
        /// </summary>
        private static readonly Dictionary<long, float> Joined = new Dictionary<long, float>();
        /// <summary>
        /// Holds the uids that acknowledged. It is cleared wholesale once it holds more than 512
        /// entries.
        /// </summary>
        private static readonly HashSet<long> Confirmed = new HashSet<long>();
        /// <summary>
        /// Scratch list reused by KickStep so that Joined is not modified while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<long> Done = new List<long>();
        private static readonly MethodInfo InternalKick =
            AccessTools.Method(typeof(ZNet), "InternalKick", new[] { typeof(ZNetPeer) });

        /// <summary>
        /// Starting at 1 keeps request ids apart from RequestChange's 0 and -1 results.
        /// </summary>
        private static int _nextRequestId = 1;

        /// <summary>
        /// Empty until a snapshot sets it, and empty again after ResetSession.
        /// </summary>
        internal static string ServerVersion = "";
        // The two facts below arrive in the same snapshot as the settings. On a vanilla
        // server both stay false.
        internal static bool ServerHasMod;
        internal static bool ServerSaysAdmin;
        /// <summary>
        /// Called with request id, status and message when the server answers a RequestChange.
        /// OnSnapshot fires after a full snapshot has been applied.
        /// </summary>
        internal static System.Action<int, int, string> OnReply;
        internal static System.Action OnSnapshot;

        internal static bool IsAuthority
        {
            get
            {
                ZNet net = ZNet.instance;
                // With no ZNet at all the local process counts as the authority, matching
                // RequestChange, which writes values directly in that case.
                return net == null || net.IsServer();
            }
        }

        internal static bool IsRemoteClient
        {
            get
            {
                ZNet net = ZNet.instance;
                // This is exactly the negation of IsAuthority.
                return net != null && !net.IsServer();
            }
        }

        // Whether the local player may edit the shared settings. Always true on
        // the server. On a client the server must run the mod; then the
        // server's answer counts, and otherwise ZNet's own notion of admin.
        internal static bool LocalCanEdit
        {
            get
            {
                ZNet net = ZNet.instance;
                if (net == null) return false;
                if (net.IsServer()) return true;
                if (!ServerHasMod) return false;
                if (ServerSaysAdmin) return true;
                // If the admin query throws, editing is refused.
                try { return net.LocalPlayerIsAdminOrHost(); } catch { return false; }
            }
        }

        // Reset on a join or a disconnect.
        internal static void ResetSession()
        {
            // A failure in these two resets is swallowed, so the rest of the reset still runs.
            try { BuildCam.Reset(); TreeRegrow.Reset(); } catch { }
            ServerHasMod = false;
            ServerSaysAdmin = false;
            ServerVersion = "";
            Cfg.ClearServerValues();
            ServerMonitor.ResetSession();
            NetCompression.ResetSession();
            ConnectionStats.ResetSession();
        }

        internal static void EnsureRegistered()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // The same ZRoutedRpc instance means the handlers are already in place. A new instance
            // gets the whole set registered again.
            if (rpc == null || rpc == _registeredOn) return;
            _registeredOn = rpc;
            // The handlers of other features are registered in this same pass, so they share the
            // once-per-instance guard.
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
        }

        // RPC_PeerInfo runs server-side once per accepted peer.
        internal static void OnPeerJoined(ZNet znet, ZRpc rpc)
        {
            // Only the server offers snapshots, and registration is ensured first so the
            // acknowledgement can be received.
            if (znet == null || rpc == null || !znet.IsServer()) return;
            EnsureRegistered();
            ZNetPeer peer = null;
            // Any exception from the reflective call leaves peer null.
            try { peer = GetPeerByRpc != null ? GetPeerByRpc.Invoke(znet, new object[] { rpc }) as ZNetPeer : null; }
            catch { }
            // A missing peer or a zero uid stops here, before anything is recorded or sent.
            if (peer == null || peer.m_uid == 0) return;

            // Recorded on offer; the acknowledgement removes the entry again.
            if (!Joined.ContainsKey(peer.m_uid)) Joined[peer.m_uid] = Time.unscaledTime;
            SendFull(peer);
        }

        private static void OnAck(long sender, ZPackage pkg)
        {
            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer()) return;
            // The uid stays in Confirmed after its Joined entry is removed. If OnPeerJoined
            // records the same uid again, KickStep drops it on its next pass instead of judging
            // it.
            Confirmed.Add(sender);
            Joined.Remove(sender);
        }

        private static float _nextKickCheck;

        internal static void KickStep()
        {
            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer())
            {
                // Off the server, all tracking is discarded on every call, so a later hosted
                // session starts empty.
                Joined.Clear();
                Confirmed.Clear();
                return;
            }

            float now = Time.unscaledTime;
            // Throttle: a pass at 10.0 sets the next check to 12.0, and calls at 10.5 through 11.9
            // return here.
            if (now < _nextKickCheck) return;
            _nextKickCheck = now + 2f;
            if (Joined.Count == 0) return;

            // Either setting enables disconnecting. With both off, peers are never disconnected
            // but stay in Joined until they acknowledge or leave.
            bool checkModInstalled = (Cfg.KickWithoutMod != null && Cfg.KickWithoutMod.Value)
                || (Cfg.MgModCheck != null && Cfg.MgModCheck.Value);

            Done.Clear();
            foreach (KeyValuePair<long, float> p in Joined)
            {
                ZNetPeer peer = znet.GetPeer(p.Key);
                // Peers that have left or acknowledged are dropped without further checks.
                if (peer == null || Confirmed.Contains(p.Key)) { Done.Add(p.Key); continue; }
                // While the admission is still pending the peer is not judged yet.
                if (CdServer.IsAdmissionPending(peer)) continue;
                // Example: offered at 100, a pass at 125 gives 25 < 30 and waits, while a pass at
                // 131 goes on to judge the peer.
                if (!checkModInstalled || now - p.Value < KickAfter) continue;
                // The peer is marked done before the admin check, so an admin is judged once and
                // then forgotten rather than rechecked every pass.
                Done.Add(p.Key);
                if (IsPeerAdmin(peer)) continue; // admins are never disconnected

                Plugin.Log("Disconnecting a player who does not run Ultimate QOL: " + peer.m_playerName + " (uid " + p.Key + ").");
                // If the notice-and-kick path throws, the fallback is the reflected InternalKick,
                // or plain Disconnect when that method was not found. A failure there is
                // swallowed, and the peer is not retried because it is already done.
                try { Management.NoticeAndKick(peer, 1, Management.KeyRef("uq_name"), Management.KeyRef("kick_reason_nomod")); }
                catch (System.Exception ex)
                {
                    Plugin.Warn("Could not disconnect the player: " + ex.Message);
                    try
                    {
                        if (InternalKick != null) InternalKick.Invoke(znet, new object[] { peer });
                        else znet.Disconnect(peer);
                    }
                    catch { }
                }
            }
            // Removal waits until after the loop, since Joined cannot change while it is being
            // enumerated.
            for (int i = 0; i < Done.Count; i++) Joined.Remove(Done[i]);
            if (Confirmed.Count > 512) Confirmed.Clear();
        }

        private static void SendFull(ZNetPeer peer)
        {
            if (ZRoutedRpc.instance == null || peer == null) return;
            ZPackage pkg = new ZPackage();
            // The layout must match OnFull's reads: protocol, version string, this peer's admin
            // flag, count, then a key and a tagged value for each setting in Cfg.All.
            pkg.Write(Protocol);
            pkg.Write("1.0.0");
            // The admin flag is computed for each recipient, so every peer gets its own answer.
            pkg.Write(IsPeerAdmin(peer));
            pkg.Write(Cfg.All.Count);
            for (int i = 0; i < Cfg.All.Count; i++)
            {
                Setting s = Cfg.All[i];
                pkg.Write(s.Key);
                WriteValue(pkg, s.Entry.BoxedValue);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcFull, pkg);
        }

        /// <summary>
        /// A peer counts as admin when the host name of its socket is in ZNet's admin list. A
        /// missing or empty host name, or any exception, means not admin.
        /// </summary>
        internal static bool IsPeerAdmin(ZNetPeer peer)
        {
            ZNet net = ZNet.instance;
            if (net == null || peer == null) return false;
            try
            {
                string host = peer.m_socket != null ? peer.m_socket.GetHostName() : null;
                return !string.IsNullOrEmpty(host) && net.IsAdmin(host);
            }
            catch { return false; }
        }

        internal static void OnLocalEntryChanged(Setting s)
        {
            ZNet net = ZNet.instance;
            // Only the server broadcasts. If its own handler receives the packet, FromServer
            // rejects it there.
            if (net == null || !net.IsServer() || ZRoutedRpc.instance == null || s == null) return;
            if (s.LocalOnly) return;

            ZPackage pkg = new ZPackage();
            // A delta uses the same count-prefixed layout as a request, always with a count of 1
            // here.
            pkg.Write(Protocol); pkg.Write(1); pkg.Write(s.Key);
            WriteValue(pkg, s.Entry.BoxedValue);
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcDelta, pkg);
        }

        private static void OnHello(long sender, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            // A hello does not touch Joined, so it never starts or resets a kick timer. If the
            // peer is null, SendFull returns without sending.
            ZNetPeer peer = net.GetPeer(sender);
            // The management block goes first, but a failure in it must not cost
            // the player their settings.
            try { Management.SendInfo(peer); }
            catch (System.Exception e) { Plugin.Warn("Management info: " + e.Message); }
            SendFull(peer);
        }

        private static void OnSet(long sender, ZPackage pkg)
        {
            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            ZNetPeer peer = net.GetPeer(sender);

            int requestId = 0;
            try
            {
                // The protocol and request id are read before the admin check, so a refusal can
                // still carry the id. A throw before the id is read makes the reply use 0.
                if (pkg.ReadInt() != Protocol) return;
                requestId = pkg.ReadInt();
                if (peer == null || !IsPeerAdmin(peer))
                {
                    Plugin.Warn("Refused a settings change from '" + (peer != null ? peer.m_playerName : "?") + "': not in the server admin list.");
                    Reply(sender, requestId, StatusNotAdmin, "");
                    return;
                }

                int count = pkg.ReadInt();
                // Example: a count of 300 is answered StatusInvalid without reading any entries.
                if (count < 0 || count > 256) { Reply(sender, requestId, StatusInvalid, ""); return; }

                // Read everything first so one bad entry cannot leave the settings half-applied.
                List<KeyValuePair<Setting, object>> accepted = new List<KeyValuePair<Setting, object>>(count);
                for (int i = 0; i < count; i++)
                {
                    string key = pkg.ReadString();
                    // The value is read before the key is looked up, so skipped entries still
                    // consume their bytes and later entries stay aligned.
                    object value = ReadValue(pkg);
                    Setting s;
                    // Unknown keys, LocalOnly settings, and master-only settings from a non-master
                    // admin are skipped silently, and the request still reports StatusOk.
                    if (Cfg.ByKey.TryGetValue(key, out s) && !s.LocalOnly
                        && (!Management.MasterOnlySetting(s) || Management.PeerIsMaster(peer)))
                        accepted.Add(new KeyValuePair<Setting, object>(s, s.Normalize(value)));
                }

                for (int i = 0; i < accepted.Count; i++)
                {
                    Setting s = accepted[i].Key;
                    object before = s.Entry.BoxedValue;
                    s.Entry.BoxedValue = accepted[i].Value;
                    // peer is non-null here because the admin check rejected a null peer.
                    Plugin.Log("Admin '" + peer.m_playerName + "' changed " + s.Key + ": " + System.Convert.ToString(before) + " -> " + System.Convert.ToString(s.Entry.BoxedValue));
                }

                Reply(sender, requestId, StatusOk, "");
            }
            catch (System.Exception e)
            {
                Plugin.Warn("Invalid settings request: " + e.Message);
                Reply(sender, requestId, StatusInvalid, "");
            }
        }

        private static void Reply(long target, int requestId, int status, string message)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(requestId);
            pkg.Write(status);
            pkg.Write(message ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcReply, pkg);
        }

        // On a client only packets from the server are accepted.
        private static bool FromServer(long sender)
        {
            ZNet net = ZNet.instance;
            // On the server nothing counts as coming from the server, so the server never applies
            // its own broadcasts.
            if (net == null || net.IsServer()) return false;
            ZNetPeer server = net.GetServerPeer();
            return server != null && server.m_uid == sender;
        }

        private static void OnFull(long sender, ZPackage pkg)
        {
            if (!FromServer(sender)) return;
            try
            {
                // On a mismatch no acknowledgement is sent, so a server that requires the mod
                // disconnects this client after KickAfter.
                if (pkg.ReadInt() != Protocol)
                {
                    Plugin.Warn("The server runs a different version of Ultimate QOL; settings could not be synchronized.");
                    return;
                }
                ServerVersion = pkg.ReadString();
                bool admin = pkg.ReadBool();
                int count = pkg.ReadInt();
                // A truncated packet throws partway through. In that case the flags below stay
                // unset and no acknowledgement is sent, although entries read before the throw
                // have already been applied.
                for (int i = 0; i < count; i++)
                {
                    string key = pkg.ReadString();
                    object value = ReadValue(pkg);
                    Setting s;
                    if (!Cfg.ByKey.TryGetValue(key, out s)) continue;
                    Cfg.ApplyServerValue(s, value);
                }

                // These flags are set only after every entry has been read, which is what
                // LocalCanEdit relies on.
                ServerHasMod = true;
                ServerSaysAdmin = admin;

                NetCompression.ClientStart();

                // Without this the server may disconnect the player.
                try
                {
                    ZPackage ack = new ZPackage();
                    ack.Write(Protocol);
                    // The acknowledgement goes back to the sender, and a failure to send it is
                    // swallowed.
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcAck, ack);
                }
                catch { }

                Management.SendModList(sender);

                // The snapshot raises a single change event for the whole batch, unlike OnDelta,
                // which notifies once for each entry it applies.
                Cfg.RaiseChanged();
                if (OnSnapshot != null) OnSnapshot();
            }
            catch (System.Exception e)
            {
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
                for (int i = 0; i < count; i++)
                {
                    string key = pkg.ReadString();
                    object value = ReadValue(pkg);
                    Setting s;
                    if (!Cfg.ByKey.TryGetValue(key, out s)) continue;
                    // NotifyChanged runs only for entries where ApplyServerValue returns true.
                    if (Cfg.ApplyServerValue(s, value)) Cfg.NotifyChanged();
                }
                // A delta marks the server as running the mod but leaves ServerSaysAdmin as it is.
                ServerHasMod = true;
            }
            catch (System.Exception e) { Plugin.Warn("Could not read a settings update: " + e.Message); }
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

                // The local answer follows the server's.
                if (status == StatusNotAdmin) ServerSaysAdmin = false;

                if (OnReply != null) OnReply(requestId, status, message);
            }
            catch { }
        }

        internal static void SendHello()
        {
            ZNet net = ZNet.instance;
            // Client only. The server answers through OnHello with management info and a fresh
            // full snapshot.
            if (net == null || net.IsServer() || ZRoutedRpc.instance == null) return;
            ZNetPeer server = net.GetServerPeer();
            if (server == null) return;
            EnsureRegistered();
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcHello, pkg);
        }

        // Two toggles for one thing: turning either one on also has to turn the other off.
        //
        // The change list is re-built rather than patched in place, since a caller may pass a list
        // it will reuse. The common case returns the list unchanged, allocating nothing.
        private static IList<KeyValuePair<Setting, object>> PortalExclusion(IList<KeyValuePair<Setting, object>> changes)
        {
            // Without both portal settings there is nothing to reconcile.
            if (Cfg.BgPortal == null || Cfg.BgPortalAll == null) return changes;

            bool wantOn = false, wantAllOn = false, touchesOne = false, touchesAll = false;
            for (int i = 0; i < changes.Count; i++)
            {
                // A non-bool value counts as off. If a setting appears twice in the list, its last
                // entry decides.
                bool on = changes[i].Value is bool && (bool)changes[i].Value;
                if (changes[i].Key == Cfg.BgPortal) { touchesOne = true; wantOn = on; }
                else if (changes[i].Key == Cfg.BgPortalAll) { touchesAll = true; wantAllOn = on; }
            }
            if (!touchesOne && !touchesAll) return changes;

            // The toggle being turned ON wins; if both are turned on, prefer the all one,
            // which is the stronger setting.
            Setting turnOff = null;
            // Example: {BgPortalAll=true} returns {BgPortalAll=true, BgPortal=false}.
            // {BgPortal=true, BgPortalAll=true} drops the BgPortal entry and appends
            // BgPortal=false.
            if (wantAllOn && (!touchesOne || wantOn)) turnOff = Cfg.BgPortal;
            else if (wantOn && !touchesAll) turnOff = Cfg.BgPortalAll;
            if (turnOff == null) return changes;

            // The capacity allows one extra slot for the appended false entry.
            List<KeyValuePair<Setting, object>> result = new List<KeyValuePair<Setting, object>>(changes.Count + 1);
            for (int i = 0; i < changes.Count; i++)
                if (changes[i].Key != turnOff) result.Add(changes[i]);
            result.Add(new KeyValuePair<Setting, object>(turnOff, false));
            return result;
        }

        // Sends one or more setting changes to the server in one packet.
        // Returns the request id to match against the eventual reply, 0 if the changes were
        // applied locally, or -1 if nothing was sent.
        internal static int RequestChange(IList<KeyValuePair<Setting, object>> changes)
        {
            if (changes == null || changes.Count == 0) return -1;
            // The steps run in order: portal reconciliation, then splitting off LocalOnly
            // settings, then either a direct write on the authority or a request to the server.
            changes = PortalExclusion(changes);
            // A setting tagged LocalOnly is this client's own choice: it is applied
            // here and never sent.
            List<KeyValuePair<Setting, object>> netOnly = null;
            for (int i = 0; i < changes.Count; i++)
            {
                Setting s = changes[i].Key;
                if (s != null && s.LocalOnly)
                {
                    // A LocalOnly value is applied at once, even if the remaining changes later
                    // fail to send and the call returns -1.
                    s.Entry.BoxedValue = s.Normalize(changes[i].Value);
                    if (netOnly == null)
                    {
                        netOnly = new List<KeyValuePair<Setting, object>>(changes.Count);
                        // The copy is made lazily. Entries before the first LocalOnly one are all
                        // networked, so they are copied once. Example: [A, L, B] gives [A] at L,
                        // then [A, B].
                        for (int k = 0; k < i; k++) netOnly.Add(changes[k]);
                    }
                    continue;
                }
                if (netOnly != null) netOnly.Add(changes[i]);
            }
            if (netOnly != null)
            {
                // When every change was LocalOnly, all were applied here, so the result is 0.
                if (netOnly.Count == 0) return 0;
                changes = netOnly;
            }
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer())
            {
                // On the server each value is written directly.
                for (int i = 0; i < changes.Count; i++)
                {
                    Setting s = changes[i].Key;
                    s.Entry.BoxedValue = s.Normalize(changes[i].Value);
                }
                return 0;
            }
            // A client without edit rights gets -1 and sends nothing.
            if (!LocalCanEdit || ZRoutedRpc.instance == null) return -1;

            ZNetPeer server = net.GetServerPeer();
            if (server == null) return -1;
            EnsureRegistered();

            // Ids keep increasing for the whole process, because ResetSession does not reset them.
            int requestId = _nextRequestId++;
            ZPackage pkg = new ZPackage();
            pkg.Write(Protocol);
            pkg.Write(requestId);
            pkg.Write(changes.Count);
            for (int i = 0; i < changes.Count; i++)
            {
                pkg.Write(changes[i].Key.Key);
                // Values are normalized before sending, and OnSet normalizes them again on the
                // server.
                WriteValue(pkg, changes[i].Key.Normalize(changes[i].Value));
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcSet, pkg);
            return requestId;
        }

        internal static int RequestChange(Setting s, object value)
        {
            return RequestChange(new List<KeyValuePair<Setting, object>>(1) { new KeyValuePair<Setting, object>(s, value) });
        }

        private static void WriteValue(ZPackage pkg, object value)
        {
            // Each value is written as a tag byte followed by the value: 1 for bool, 2 for int, 3
            // for float, and 4 for everything else sent as its ToString text, with null sent as an
            // empty string.
            if (value is bool) { pkg.Write((byte)1); pkg.Write((bool)value); }
            else if (value is int) { pkg.Write((byte)2); pkg.Write((int)value); }
            else if (value is float) { pkg.Write((byte)3); pkg.Write((float)value); }
            else { pkg.Write((byte)4); pkg.Write(value == null ? "" : value.ToString()); }
        }

        private static object ReadValue(ZPackage pkg)
        {
            // Tag 4, and any unknown tag, is read as a string, so both sides must agree on the
            // tags for the stream to stay aligned.
            byte t = pkg.ReadByte();
            switch (t)
            {
                case 1: return pkg.ReadBool();
                case 2: return pkg.ReadInt();
                case 3: return pkg.ReadSingle();
                default: return pkg.ReadString();
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNetAwakePatch
    {
        private static void Postfix()
        {
            // Session state from any previous connection is cleared before handlers are
            // registered. If ZRoutedRpc.instance does not exist yet, a later EnsureRegistered call
            // from OnPeerJoined, SendHello or RequestChange registers them.
            ConfigSync.ResetSession();
            ConfigSync.EnsureRegistered();
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class ZNetDestroyPatch
    {
        /// <summary>
        /// Running as a prefix clears the state before ZNet tears itself down.
        /// </summary>
        private static void Prefix() { ConfigSync.ResetSession(); ContainerRegistry.Clear(); }
    }

    // Fires once per peer on the server once it has a valid connection.
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    internal static class ZNetPeerInfoPatch
    {
        private static void Postfix(ZNet __instance, ZRpc rpc)
        {
            // The catch keeps an exception in the offer from leaving the patched method.
            try { ConfigSync.OnPeerJoined(__instance, rpc); }
            catch (System.Exception e) { Plugin.Warn("Could not send settings to a joining player: " + e.Message); }
        }
    }
}
