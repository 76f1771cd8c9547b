/*
 * Compresses the game's ZDOData messages on each connection where both ends have advertised
 * support, keeping every decision in static state tied to the current ZNet instance. LocalFlags
 * decides once per session whether this end may compress. ClientStart and OnCaps fill ByRpc with
 * each peer's advertised flags. The Invoke prefix asks MayCompress and TrySend whether to replace
 * an outgoing package with an Encode frame. Each new connection registers OnFrame, which runs
 * Decode and passes the unpacked package to the game's resolved handler. The Disconnect postfix
 * drops that peer's state, and ReportLine summarises and resets the per-report counters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Compresses the ZDOData world-sync messages between two ends that both run this mod.
    //
    // Negotiation: a client on Steamworks announces its capabilities to its server in a routed RPC,
    // and the server answers once. When both sides advertise the capability, a ZDOData package of
    // a suitable size is deflated and sent under another RPC name, carrying the raw length and an
    // Adler-32 checksum. The receiver checks version, length and checksum before handing the
    // unpacked package to the game's own RPC_ZDOData handler.
    //
    // A receiver that fails to decode a frame stops advertising compression for the rest of the
    // session and tells every known peer so.
    internal static class NetCompression
    {
        /// <summary>
        /// Both names are looked up by exact string on the other end, so both sides must use
        /// identical values.
        /// </summary>
        internal const string RpcCaps = "Cynotix.UQ.NetCaps";
        internal const string RpcFrame = "Cynotix.UQ.ZDOZ";

        /// <summary>
        /// Proto is written first in every caps message, and a peer sending any other value is
        /// recorded with no capability. CapZdoDeflate is a bit, so flags 3 with Proto 1 keep 1,
        /// while any flags with Proto 2 keep 0.
        /// </summary>
        private const int Proto = 1;
        private const int CapZdoDeflate = 1;
        /// <summary>
        /// Packages from 512 to 2,097,152 bytes inclusive are tried. Decode rejects any announced
        /// length above MaxRaw, so one frame never makes the receiver allocate more than that.
        /// </summary>
        private const int MinRaw = 512;
        private const int MaxRaw = 2 * 1024 * 1024;
        /// <summary>
        /// Layout: byte 0 is the version, bytes 1 to 4 are the raw length and bytes 5 to 8 are the
        /// checksum, both little-endian, followed by the deflate data.
        /// </summary>
        private const int HeaderBytes = 9;          // 1 version + 4 raw length + 4 adler32
        private const byte FrameVersion = 1;

        /// <summary>
        /// After PoorLimit consecutive rejected encodes on one connection, that connection sends
        /// uncompressed for PoorBackoff seconds of unscaled time. PoorBackoff also spaces out
        /// decode-failure warnings.
        /// </summary>
        private const int PoorLimit = 8;
        private const float PoorBackoff = 10f;

        private sealed class PeerState
        {
            // Caps are remembered per connection, not per player id.
            internal long Uid;
            /// <summary>
            /// RemoteFlags only ever holds 0 or CapZdoDeflate. Poor counts consecutive encode
            /// rejections. BackoffUntil is a Time.unscaledTime deadline.
            /// </summary>
            internal int RemoteFlags;
            internal int Poor;
            internal float BackoffUntil;
        }

        /// <summary>
        /// An entry exists only after a caps message arrived over that connection, so TrySend
        /// leaves unnegotiated peers alone. Requested holds the server uids already asked, so
        /// ClientStart sends at most once per uid until the peer is removed.
        /// </summary>
        private static readonly Dictionary<ZRpc, PeerState> ByRpc = new Dictionary<ZRpc, PeerState>();
        private static readonly HashSet<long> Requested = new HashSet<long>();
        /// <summary>
        /// One stream is reused by every Encode and reset at the start of each call. EndProbe is a
        /// one-byte scratch used to detect trailing deflate data.
        /// </summary>
        private static readonly MemoryStream Buffer = new MemoryStream(16 * 1024);
        private static readonly byte[] EndProbe = new byte[1];
        /// <summary>
        /// _session is the ZNet instance the cached flags belong to, and LocalFlags compares
        /// against it to notice a new session. _lastWarn starts at -100, so the first decode
        /// warning always passes the ten-second gate.
        /// </summary>
        private static ZNet _session;
        private static bool _flagsKnown;
        private static int _localFlags;
        private static bool _selfDisabled;
        private static string _whyIdle = "";
        private static float _lastWarn = -100f;

        /// <summary>
        /// Stopwatch ticks are turned into milliseconds only in ReportLine. That method resets this
        /// group except _decodeFails, _allRaw and _allFrame, which keep growing and feed
        /// SavedPercent.
        /// </summary>
        private static long _sentFrames;
        private static long _rawBytes;
        private static long _frameBytes;
        private static long _vanillaSmall;
        private static long _vanillaPoor;
        private static long _encodeTicks;
        private static long _recvFrames;
        private static long _recvRaw;
        private static long _decodeTicks;
        private static long _decodeFails;
        private static long _allRaw;
        private static long _allFrame;

        internal static void ResetSession()
        {
            // Counters, _lastWarn and the resolved game handler survive this reset.
            ByRpc.Clear();
            Requested.Clear();
            _session = null;
            _flagsKnown = false;
            _localFlags = 0;
            _selfDisabled = false;
            _whyIdle = "";
        }

        /// <summary>
        /// Returns this end's capability bits. A new ZNet instance wipes peer state first, and a
        /// self-disable overrides everything. The checks then run once per session, and their
        /// result is cached even when it is zero.
        /// </summary>
        private static int LocalFlags()
        {
            ZNet net = ZNet.instance;
            if (net == null) return 0;
            if (!ReferenceEquals(net, _session))
            {
                _session = net;
                _flagsKnown = false;
                _selfDisabled = false;
                ByRpc.Clear();
                Requested.Clear();
            }
            if (_selfDisabled) return 0;
            if (_flagsKnown) return _localFlags;

            // Marking the flags known before the checks caches a failure as 0, so the warning
            // below appears once per session rather than on every send.
            _flagsKnown = true;
            _localFlags = 0;
            if (ConnectionInfo.CurrentBackend() != ConnectionInfo.Backend.Steamworks)
            {
                _whyIdle = "not Steamworks";
                return 0;
            }
            if (!ResolveDeliver()) { _whyIdle = "game handler not found"; return 0; }
            string foreign = ForeignCompressor();
            if (foreign != null)
            {
                // Another mod patching the same message path: stay off and say why.
                _whyIdle = "another mod compresses (" + foreign + ")";
                Plugin.Warn("Connection: compression stays off, another mod already patches the same message path (" + foreign + ").");
                return 0;
            }

            _localFlags = CapZdoDeflate;
            return _localFlags;
        }

        // The game's ZDOData handler is not public; it is resolved defensively so a game update
        // costs the feature, never a connection.
        private static bool _deliverLooked;
        private static Action<ZDOMan, ZRpc, ZPackage> _deliver;

        /// <summary>
        /// The lookup runs once per process because _deliverLooked is never reset, so a miss stays
        /// a miss. The delegate is open: the ZDOMan is passed as the first argument, which is why
        /// static methods are refused.
        /// </summary>
        private static bool ResolveDeliver()
        {
            if (_deliverLooked) return _deliver != null;
            _deliverLooked = true;
            try
            {
                MethodInfo m = AccessTools.Method(typeof(ZDOMan), "RPC_ZDOData", new[] { typeof(ZRpc), typeof(ZPackage) });
                if (m != null && !m.IsStatic)
                    _deliver = (Action<ZDOMan, ZRpc, ZPackage>)Delegate.CreateDelegate(typeof(Action<ZDOMan, ZRpc, ZPackage>), m);
            }
            catch { _deliver = null; }
            return _deliver != null;
        }

        private static string ForeignCompressor()
        {
            // Skipping prefixes on ZRpc.Invoke, or any patch on the Steam socket's Send/Recv, may
            // change what goes over the wire; report the first owner found.
            try
            {
                // The mod's own owner id is excluded. On Invoke, only bool-returning prefixes
                // count, since only those can skip the original. On the socket, any prefix,
                // postfix or transpiler counts. An exception yields a non-null text, so the
                // feature stays off.
                MethodBase send = GameAccess.FindMethod(typeof(ZRpc), "Invoke");
                if (send != null)
                {
                    Patches info = Harmony.GetPatchInfo(send);
                    if (info != null)
                        foreach (Patch p in info.Prefixes)
                            if (p.owner != "Cynotix.UltimateQOL" && p.PatchMethod != null && p.PatchMethod.ReturnType == typeof(bool))
                                return p.owner;
                }

                Type sock = AccessTools.TypeByName("ZSteamSocket");
                if (sock != null)
                    foreach (string name in new[] { "Send", "Recv" })
                    {
                        MethodBase m = AccessTools.Method(sock, name);
                        if (m == null) continue;
                        Patches info = Harmony.GetPatchInfo(m);
                        if (info == null) continue;
                        foreach (Patch p in info.Prefixes)
                            if (p.owner != "Cynotix.UltimateQOL") return p.owner;
                        foreach (Patch p in info.Postfixes)
                            if (p.owner != "Cynotix.UltimateQOL") return p.owner;
                        foreach (Patch p in info.Transpilers)
                            if (p.owner != "Cynotix.UltimateQOL") return p.owner;
                    }
                return null;
            }
            catch (Exception e)
            {
                return "unknown (" + e.Message + ")";
            }
        }

        // ---- negotiation ----

        internal static void ClientStart()
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || net.IsServer()) return;
                if (ZRoutedRpc.instance == null) return;
                ZNetPeer server = net.GetServerPeer();
                if (server == null || Requested.Contains(server.m_uid)) return;
                // LocalFlags may clear Requested when the session changed, so it runs before the
                // uid is added; otherwise the new entry could be wiped.
                LocalFlags();
                Requested.Add(server.m_uid);
                SendCaps(server.m_uid, false, LocalFlags());
            }
            catch (Exception e)
            {
                Plugin.Warn("Connection: compression negotiation could not start: " + e.Message);
            }
        }

        private static void SendCaps(long uid, bool reply, int flags)
        {
            if (ZRoutedRpc.instance == null) return;
            // The write order proto, flags, reply must match the read order in OnCaps.
            var pkg = new ZPackage();
            pkg.Write(Proto);
            pkg.Write(flags);
            pkg.Write(reply);
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcCaps, new object[] { pkg });
        }

        internal static void OnCaps(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance; if (net == null || pkg == null) return;
                ZNetPeer peer = net.GetPeer(sender); if (peer == null || peer.m_rpc == null) return;
                // The sender must be a known peer, and a client only trusts its server.
                if (!net.IsServer() && (net.GetServerPeer() == null || net.GetServerPeer().m_uid != sender)) return;

                int proto = pkg.ReadInt();
                int flags = pkg.ReadInt();
                bool isReply = pkg.ReadBool();
                // Called before touching ByRpc so that a session change clears the dictionary
                // first rather than discarding the entry about to be written.
                LocalFlags();
                PeerState st;
                // The remote flags are stored even when local flags are 0, since TrySend checks
                // both sides on every send. Renegotiation clears the poor streak and any backoff.
                if (!ByRpc.TryGetValue(peer.m_rpc, out st)) { st = new PeerState(); ByRpc[peer.m_rpc] = st; }
                st.Uid = sender;
                st.RemoteFlags = proto == Proto ? flags & CapZdoDeflate : 0;
                st.Poor = 0; st.BackoffUntil = 0f;
                // A reply is never answered, which stops two ends from chattering at each other.
                if (!isReply) SendCaps(sender, true, LocalFlags());
            }
            catch (Exception e)
            {
                Plugin.Warn("Connection: compression negotiation message ignored: " + e.Message);
            }
        }

        internal static void OnPeerGone(ZNetPeer peer)
        {
            try
            {
                if (peer == null || peer.m_rpc == null) return;
                // Negotiation state is keyed by connection, so a reconnecting player must exchange
                // caps again before frames flow.
                ByRpc.Remove(peer.m_rpc);
                Requested.Remove(peer.m_uid);
            }
            catch { }
        }

        // ---- sending ----

        // Returns true when the package has been swapped for a frame. On false the caller sends the
        // original, exactly as the game would have on its own.
        internal static bool TrySend(ZRpc rpc, ZPackage pkg)
        {
            // The cheap checks run first because the prefix calls this for every ZDOData send.
            if (ByRpc.Count == 0 || pkg == null) return false;
            PeerState st;
            if (!ByRpc.TryGetValue(rpc, out st)) return false;
            // Only when both ends have advertised the capability.
            if ((st.RemoteFlags & CapZdoDeflate) == 0) return false;
            if ((LocalFlags() & CapZdoDeflate) == 0) return false;

            int size = pkg.Size();
            // A 400-byte package and a 3 MB package both count as small/oversize and go out
            // unchanged.
            if (size < MinRaw || size > MaxRaw) { _vanillaSmall++; return false; }
            float now = Time.unscaledTime;
            if (now < st.BackoffUntil) { _vanillaPoor++; return false; }

            long t0 = Stopwatch.GetTimestamp();
            byte[] raw = pkg.GetArray();
            byte[] frame = Encode(raw);
            _encodeTicks += Stopwatch.GetTimestamp() - t0;
            if (frame == null)
            {
                // Not compressible enough; after several in a row, pause for a while.
                _vanillaPoor++;
                // Example: the eighth null frame in a row sets Poor back to 0 and BackoffUntil to
                // now + 10, so that connection sends uncompressed for the next ten seconds.
                if (++st.Poor >= PoorLimit) { st.Poor = 0; st.BackoffUntil = now + PoorBackoff; }
                return false;
            }
            st.Poor = 0;

            // The frame goes over the same connection under RpcFrame. Returning true makes the
            // prefix skip the original ZDOData call.
            rpc.Invoke(RpcFrame, new object[] { new ZPackage(frame) });

            _sentFrames++; _rawBytes += raw.Length; _frameBytes += frame.Length;
            _allRaw += raw.Length; _allFrame += frame.Length;
            return true;
        }

        // 9-byte header + deflate(raw). Returns null unless the frame saves at least a tenth.
        private static byte[] Encode(byte[] raw)
        {
            try
            {
                // Writing starts past nine reserved bytes, which are filled into the copied array
                // afterwards. leaveOpen keeps Buffer usable. Disposing the DeflateStream flushes
                // the final block before Length is read.
                Buffer.SetLength(0); Buffer.Position = HeaderBytes;
                using (var def = new DeflateStream(Buffer, CompressionLevel.Fastest, true))
                    def.Write(raw, 0, raw.Length);
                // Length includes the header. Example: raw 1000 gives a limit of 900, so a frame
                // of 900 bytes or more is dropped.
                if (Buffer.Length >= raw.Length - raw.Length / 10) return null;
                byte[] frame = Buffer.ToArray();
                frame[0] = FrameVersion;
                PutInt(frame, 1, raw.Length);
                // The cast keeps the bit pattern, and Decode compares with the same cast.
                PutInt(frame, 5, (int)Adler32(raw, raw.Length));
                return frame;
            }
            catch { return null; }
        }

        // ---- receiving ----

        internal static void OnFrame(ZRpc rpc, ZPackage pkg)
        {
            // Any decode exception disables compression for the session. A missing ZDOMan or
            // handler drops the frame silently. Otherwise the unpacked package reaches the game as
            // if ZDOData had arrived on this connection.
            byte[] raw = null;
            long t0 = Stopwatch.GetTimestamp();
            try { raw = Decode(pkg != null ? pkg.GetArray() : null); }
            catch (Exception e) { raw = null; OnDecodeFailure(e.Message); }
            _decodeTicks += Stopwatch.GetTimestamp() - t0;
            if (raw == null) return;

            ZDOMan zdo = ZDOMan.instance;
            if (zdo == null || !ResolveDeliver()) return;
            _recvFrames++; _recvRaw += raw.Length;
            _deliver(zdo, rpc, new ZPackage(raw));
        }

        private static byte[] Decode(byte[] frame)
        {
            // A frame of exactly nine bytes is rejected too, since it carries no deflate data.
            if (frame == null || frame.Length <= HeaderBytes) throw new InvalidDataException("frame too short");
            if (frame[0] != FrameVersion) throw new InvalidDataException("unknown frame version " + frame[0]);
            int rawLen = GetInt(frame, 1);
            // The length is checked before allocation, so a corrupt header cannot request a huge
            // buffer.
            if (rawLen <= 0 || rawLen > MaxRaw) throw new InvalidDataException("bad length " + rawLen);
            int checksum = GetInt(frame, 5);

            byte[] raw = new byte[rawLen];
            using (var src = new MemoryStream(frame, HeaderBytes, frame.Length - HeaderBytes, false))
            using (var inf = new DeflateStream(src, CompressionMode.Decompress))
            {
                int got = 0;
                // Read may return fewer bytes than asked, so the loop continues until rawLen is
                // filled or the stream ends early.
                while (got < rawLen)
                {
                    int n = inf.Read(raw, got, rawLen - got);
                    if (n <= 0) throw new InvalidDataException("stream shorter than announced");
                    got += n;
                }
                // One more successful read means the data outruns the announced length, which also
                // counts as corrupt.
                if (inf.Read(EndProbe, 0, 1) != 0) throw new InvalidDataException("stream longer than announced");
            }
            if ((int)Adler32(raw, rawLen) != checksum) throw new InvalidDataException("checksum mismatch");
            return raw;
        }

        private static void OnDecodeFailure(string why)
        {
            // Every failure is counted, but a warning is written at most once per ten seconds.
            _decodeFails++;
            if (Time.unscaledTime - _lastWarn > PoorBackoff)
            {
                _lastWarn = Time.unscaledTime;
                Plugin.Warn("Connection: a compressed world message could not be decoded (" + why + "). Compression is turned off for the rest of this session.");
            }
            if (_selfDisabled) return;
            // Turn the feature off locally and withdraw it from every known peer.
            _selfDisabled = true;
            _localFlags = 0; _whyIdle = "turned off after a decode failure";
            try
            {
                foreach (KeyValuePair<ZRpc, PeerState> kv in ByRpc)
                    SendCaps(kv.Value.Uid, true, 0);
            }
            catch { }
        }

        // ---- helpers ----

        private static void PutInt(byte[] b, int at, int v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24); }
        /// <summary>
        /// Both helpers are little-endian: bytes 00 02 00 00 read back as 512.
        /// </summary>
        private static int GetInt(byte[] b, int at) { return b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24; }

        private static uint Adler32(byte[] data, int count)
        {
            // The sums run modulo 65521. Blocks of 5552 bytes keep b from overflowing 32 bits
            // before each reduction. Empty input returns 1; the single byte 1 gives a = 2, b = 2,
            // so 0x00020002.
            uint a = 1, b = 0; int i = 0;
            while (i < count)
            {
                int blk = Math.Min(5552, count - i);
                for (int j = 0; j < blk; j++) { a += data[i + j]; b += a; }
                i += blk; a %= 65521; b %= 65521;
            }
            return (b << 16) | a;
        }

        // Cheap gate for the patch, which sees every Invoke.
        internal static bool MayCompress() { return Cfg.NetCompress.Value && ByRpc.Count > 0; }

        // Share of bytes saved by all frames sent so far.
        internal static int SavedPercent
        {
            // Example: 10000 raw bytes sent as 4000 give 60. The figure is cumulative for the
            // process and clamped at zero.
            get { return _allRaw > 0 ? (int)Math.Max(0L, 100 - _allFrame * 100 / _allRaw) : 0; }
        }

        internal static string ReportLine()
        {
            string state;
            // The first matching condition wins, so a local "idle" reason is shown even when peers
            // are known.
            if (!Cfg.NetCompress.Value) state = "off (still able to read compressed messages)";
            else if (ZNet.instance == null) state = "on (no session)";
            else if (_localFlags == 0 && _flagsKnown) state = "on, idle (" + _whyIdle + ")";
            else if (ByRpc.Count == 0) state = "on, idle (no compatible player)";
            else state = "on";

            // This counts peers that advertised the capability, whether or not this end currently
            // compresses.
            int peers = 0;
            foreach (KeyValuePair<ZRpc, PeerState> kv in ByRpc)
                if ((kv.Value.RemoteFlags & CapZdoDeflate) != 0) peers++;

            // Counters cover the time since the last report.
            string sent = _sentFrames > 0
                ? "sent " + _sentFrames + " compressed (" + _rawBytes + " B -> " + _frameBytes + " B, " + _frameBytes * 100 / Math.Max(1L, _rawBytes) + "%, " + (_encodeTicks * 1000.0 / Stopwatch.Frequency).ToString("0.0") + " ms CPU)"
                : "sent none compressed";
            // The sent figure is frame bytes as a share of raw, so 10000 raw sent as 4000 shows
            // 40%.
            string recv = _recvFrames > 0
                ? "received " + _recvFrames + " compressed (" + _recvRaw + " B unpacked, " + (_decodeTicks * 1000.0 / Stopwatch.Frequency).ToString("0.0") + " ms CPU)"
                : "received none compressed";
            string s = "compression: " + state + "; compatible players " + peers + "; " + sent + "; vanilla instead: " + _vanillaSmall + " small/oversize, " + _vanillaPoor + " not worth it; " + recv + "; decode failures " + _decodeFails;
            _sentFrames = _rawBytes = _frameBytes = _vanillaSmall = _vanillaPoor = _encodeTicks = _recvFrames = _recvRaw = _decodeTicks = 0L;
            return s;
        }
    }

    // ---- the interception ----

    [HarmonyPatch]
    internal static class NetCompressionPatch
    {
        // Prefix: when a ZDOData package has been sent as a compressed frame, skip the original.
        [HarmonyPatch(typeof(ZRpc), nameof(ZRpc.Invoke))]
        [HarmonyPrefix]
        private static bool InvokePrefix(ZRpc __instance, string method, object[] parameters, bool __runOriginal)
        {
            // When an earlier prefix already skipped the original, returning false keeps it
            // skipped.
            if (!__runOriginal) return false;
            if (!Cfg.NetCompress.Value) return true;
            // Cheap to reject: only the single-package messages, and only the ZDO stream ever.
            if (parameters == null || parameters.Length != 1 || method == null || method.Length != 7 || method != "ZDOData") return true;
            try
            {
                if (!NetCompression.MayCompress()) return true;
                // A parameter that is not a ZPackage arrives as null, TrySend returns false, and
                // the original runs.
                return !NetCompression.TrySend(__instance, parameters[0] as ZPackage);
            }
            catch { return true; }
        }

        // Registers the frame handler on every new connection.
        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        [HarmonyPostfix]
        private static void OnNewConnectionPostfix(ZNetPeer peer)
        {
            // The handler is registered whatever the config says, which is why the report says
            // received frames can still be read when sending is off.
            try
            {
                if (peer != null && peer.m_rpc != null)
                    peer.m_rpc.Register<ZPackage>(NetCompression.RpcFrame, NetCompression.OnFrame);
            }
            catch (Exception e)
            {
                Plugin.Warn("Connection: compressed messages cannot be received on this link: " + e.Message);
            }
        }

        /// <summary>
        /// Drops the per-connection negotiation state for the peer being disconnected.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        [HarmonyPostfix]
        private static void DisconnectPostfix(ZNetPeer peer)
        {
            NetCompression.OnPeerGone(peer);
        }
    }
}
