/*
 * Negotiates and carries optional Deflate compression for world-object data messages between peers
 * that both run this code. A client sends its capability flags to the server through a routed RPC,
 * the server answers with its own, and each side records the other's flags per connection in
 * ByRpc. TrySend then swaps a large enough package for a compact frame sent on a separate RPC: a
 * version byte, the raw length, an Adler-32 checksum and the Deflate body. OnFrame unpacks such a
 * frame and passes it to the game's own data handler. Local capability is worked out once per
 * network session and drops to zero after any decode failure, which is announced to every known
 * peer.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace UltimateQOL
{
    internal static class NetCompression
    {
        /// <summary>
        /// Per-connection negotiation result: the peer's uid, the capability bits it announced, its
        /// run of frames that did not shrink enough, and the unscaled time until which compression
        /// to it is skipped.
        /// </summary>
        private sealed class PeerState
        {
            internal long Uid;
            internal int RemoteFlags;
            internal int Poor;
            internal float BackoffUntil;
        }

        /// <summary>
        /// Keyed by connection object so TrySend can find state from the ZRpc it is given; an entry
        /// exists only after a capability message from that peer.
        /// </summary>
        private static readonly Dictionary<ZRpc, PeerState> ByRpc = new Dictionary<ZRpc, PeerState>();

        /// <summary>
        /// Server uids this client has already sent its opening capability message to, so the
        /// handshake starts once per server.
        /// </summary>
        private static readonly HashSet<long> Requested = new HashSet<long>();

        /// <summary>
        /// Reused encode buffer; Encode copies its contents out with ToArray, so a returned frame
        /// does not share it.
        /// </summary>
        private static readonly MemoryStream Buffer = new MemoryStream(1 << 14);
        /// <summary>
        /// One-byte scratch read that Decode uses to prove the Deflate stream has nothing after the
        /// announced length.
        /// </summary>
        private static readonly byte[] EndProbe = new byte[1];

        internal const string RpcCaps = "Cynotix.UQ.NetCaps";
        internal const string RpcFrame = "Cynotix.UQ.ZDOZ";
        private const int Proto = 1;
        private const int CapZdoDeflate = 1;

        private const byte FrameVersion = 1;
        /// <summary>
        /// Frame header: one version byte, then the raw length and the Adler-32 of the raw bytes,
        /// each as a 4-byte little-endian int.
        /// </summary>
        private const int HeaderBytes = 9;

        private const int MinRaw = 512;
        /// <summary>
        /// 2 &lt;&lt; 20 is 2,097,152 bytes; Decode rejects any larger announced length.
        /// </summary>
        private const int MaxRaw = 2 << 20;
        /// <summary>
        /// After 8 encodes in a row that do not save enough, compression to that peer pauses for 10
        /// seconds; the same 10 seconds spaces out decode warnings.
        /// </summary>
        private const int PoorLimit = 8;
        private const float PoorBackoff = 10f;

        /// <summary>
        /// Harmony owner id that ForeignCompressor treats as this plugin's own.
        /// </summary>
        private const string OwnHarmonyId = "Cynotix.UltimateQOL";

        private static ZNet _session;
        private static bool _flagsKnown;
        private static int _localFlags;
        private static bool _selfDisabled;
        private static string _whyIdle = "";
        /// <summary>
        /// Set after the first handler lookup, so a failed lookup is not retried; ResetSession
        /// leaves it as it is.
        /// </summary>
        private static bool _deliverLooked;
        private static Action<ZDOMan, ZRpc, ZPackage> _deliver;

        private static long _sentFrames, _rawBytes, _frameBytes;
        private static long _vanillaSmall, _vanillaPoor;
        private static long _encodeTicks;
        private static long _recvFrames, _recvRaw;
        private static long _decodeTicks, _decodeFails;
        private static float _lastWarn = -100f;

        /// <summary>
        /// Drops all negotiation state; the handler lookup and the counters are kept, so statistics
        /// keep adding up until ReportLine.
        /// </summary>
        internal static void ResetSession()
        {
            ByRpc.Clear();
            Requested.Clear();
            _session = null;
            _flagsKnown = false;
            _localFlags = 0;
            _selfDisabled = false;
            _whyIdle = "";
        }

        /// <summary>
        /// Returns the capability bits this side offers, computed at most once per ZNet instance; a
        /// new instance counts as a new session and clears peer state first. Once self-disabled it
        /// returns 0 until the next session. Checks run in order (Steamworks backend, game handler
        /// found, no other mod patching the send path) and the first failing one stores its reason
        /// for ReportLine.
        /// </summary>
        private static int LocalFlags()
        {
            ZNet zNet = ZNet.instance;
            if (zNet == null) return 0;
            if (!ReferenceEquals(zNet, _session))
            {
                _session = zNet;
                _flagsKnown = false;
                _selfDisabled = false;
                ByRpc.Clear();
                Requested.Clear();
            }
            if (_selfDisabled) return 0;
            if (_flagsKnown) return _localFlags;
            // Marked known before the checks so a failing check is not repeated in this session.
            _flagsKnown = true;
            _localFlags = 0;
            if (ConnectionInfo.CurrentBackend() != ConnectionInfo.Backend.Steamworks)
            {
                _whyIdle = "not Steamworks";
                return 0;
            }
            if (!ResolveDeliver())
            {
                _whyIdle = "game handler not found";
                return 0;
            }
            string foreign = ForeignCompressor();
            if (foreign != null)
            {
                _whyIdle = "another mod compresses (" + foreign + ")";
                Plugin.Warn("Connection: compression stays off, another mod already patches the same message path (" + foreign + ").");
                return 0;
            }
            _localFlags = CapZdoDeflate;
            return _localFlags;
        }

        /// <summary>
        /// Binds ZDOMan.RPC_ZDOData(ZRpc, ZPackage) as an open instance delegate, so OnFrame can
        /// call it with any ZDOMan as first argument; a static or missing method leaves _deliver
        /// null.
        /// </summary>
        private static bool ResolveDeliver()
        {
            if (_deliverLooked) return _deliver != null;
            _deliverLooked = true;
            try
            {
                MethodInfo m = HarmonyLib.AccessTools.Method(typeof(ZDOMan), "RPC_ZDOData",
                    new Type[] { typeof(ZRpc), typeof(ZPackage) });
                if (m != null && !m.IsStatic) _deliver = (Action<ZDOMan, ZRpc, ZPackage>)Delegate.CreateDelegate(typeof(Action<ZDOMan, ZRpc, ZPackage>), m);
            }
            catch { _deliver = null; }
            return _deliver != null;
        }

        /// <summary>
        /// Returns the Harmony owner of a conflicting patch, or null when none is found. On
        /// ZRpc.Invoke only prefixes returning bool count, since those can skip the original call;
        /// on the socket Send and Recv methods any prefix, postfix or transpiler of another owner
        /// counts. A failed scan also returns text, so LocalFlags stays off.
        /// </summary>
        private static string ForeignCompressor()
        {
            try
            {
                MethodBase send = HarmonyLib.AccessTools.Method(typeof(ZRpc), "Invoke");
                if (send != null)
                {
                    HarmonyLib.Patches info = HarmonyLib.Harmony.GetPatchInfo(send);
                    if (info != null)
                    {
                        foreach (HarmonyLib.Patch p in info.Prefixes)
                            if (p.owner != OwnHarmonyId && p.PatchMethod != null && p.PatchMethod.ReturnType == typeof(bool)) return p.owner;
                    }
                }
                Type sock = HarmonyLib.AccessTools.TypeByName("ZSteamSocket");
                if (sock != null)
                {
                    string[] names = { "Send", "Recv" };
                    for (int i = 0; i < names.Length; i++)
                    {
                        MethodBase m = HarmonyLib.AccessTools.Method(sock, names[i]);
                        if (m == null) continue;
                        HarmonyLib.Patches old = HarmonyLib.Harmony.GetPatchInfo(m);
                        if (old == null) continue;
                        foreach (HarmonyLib.Patch p in old.Prefixes) if (p.owner != OwnHarmonyId) return p.owner;
                        foreach (HarmonyLib.Patch p in old.Postfixes) if (p.owner != OwnHarmonyId) return p.owner;
                        foreach (HarmonyLib.Patch p in old.Transpilers) if (p.owner != OwnHarmonyId) return p.owner;
                    }
                }
                return null;
            }
            catch (Exception e) { return "unknown (" + e.Message + ")"; }
        }

        /// <summary>
        /// Client-side start of the handshake: sends this side's flags to the server with reply
        /// false, which makes the server answer with its own.
        /// </summary>
        internal static void ClientStart()
        {
            try
            {
                ZNet zNet = ZNet.instance;
                if (zNet == null || zNet.IsServer() || ZRoutedRpc.instance == null) return;
                ZNetPeer server = zNet.GetServerPeer();
                if (server == null || Requested.Contains(server.m_uid)) return;
                // Runs the session check first, which may clear Requested, before the uid is
                // recorded.
                LocalFlags();
                Requested.Add(server.m_uid);
                SendCaps(server.m_uid, false, LocalFlags());
            }
            catch (Exception e) { Plugin.Warn("Connection: compression negotiation could not start: " + e.Message); }
        }

        /// <summary>
        /// Package layout is protocol number, flags, reply bit; OnCaps reads them back in that
        /// order.
        /// </summary>
        private static void SendCaps(long uid, bool reply, int flags)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage p = new ZPackage();
            p.Write(Proto);
            p.Write(flags);
            p.Write(reply);
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcCaps, new object[] { p });
        }

        /// <summary>
        /// Records the flags a peer announced and, unless the message was itself a reply, answers
        /// with this side's flags, so each handshake is one request and one reply. A client accepts
        /// this only from its server peer; the server accepts it from any connected peer. A
        /// protocol mismatch stores flags 0, which keeps TrySend from compressing to that peer.
        /// </summary>
        internal static void OnCaps(long sender, ZPackage pkg)
        {
            try
            {
                ZNet zNet = ZNet.instance;
                if (zNet == null || pkg == null) return;
                ZNetPeer peer = zNet.GetPeer(sender);
                if (peer == null || peer.m_rpc == null) return;
                if (!zNet.IsServer() && (zNet.GetServerPeer() == null || zNet.GetServerPeer().m_uid != sender)) return;
                int proto = pkg.ReadInt();
                int flags = pkg.ReadInt();
                bool reply = pkg.ReadBool();
                LocalFlags();
                PeerState st;
                if (!ByRpc.TryGetValue(peer.m_rpc, out st))
                {
                    st = new PeerState();
                    ByRpc[peer.m_rpc] = st;
                }
                st.Uid = sender;
                st.RemoteFlags = proto == Proto ? flags & CapZdoDeflate : 0;
                // A fresh announcement clears any earlier pause, so compression to this peer can
                // resume at once.
                st.Poor = 0;
                st.BackoffUntil = 0f;
                if (!reply) SendCaps(sender, true, LocalFlags());
            }
            catch (Exception e) { Plugin.Warn("Connection: compression negotiation message ignored: " + e.Message); }
        }

        internal static void OnPeerGone(ZNetPeer peer)
        {
            try
            {
                if (peer == null || peer.m_rpc == null) return;
                ByRpc.Remove(peer.m_rpc);
                Requested.Remove(peer.m_uid);
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when it has sent the package itself as a frame on RpcFrame; false
        /// leaves the package unsent here. Both sides must offer the Deflate bit and the size must
        /// fall within 512 to 2,097,152 bytes. Example: the eighth failed encode in a row sets Poor
        /// back to 0 and pauses this peer until now plus 10 seconds, each send in between counted
        /// as not worth it.
        /// </summary>
        internal static bool TrySend(ZRpc rpc, ZPackage pkg)
        {
            if (ByRpc.Count == 0 || pkg == null) return false;
            PeerState st;
            if (!ByRpc.TryGetValue(rpc, out st) || (st.RemoteFlags & CapZdoDeflate) == 0) return false;
            if ((LocalFlags() & CapZdoDeflate) == 0) return false;
            int size = pkg.Size();
            if (size < MinRaw || size > MaxRaw)
            {
                _vanillaSmall++;
                return false;
            }
            // Unscaled time keeps the pause in real seconds whatever the game time scale.
            float now = UnityEngine.Time.unscaledTime;
            if (now < st.BackoffUntil)
            {
                _vanillaPoor++;
                return false;
            }
            long t0 = Stopwatch.GetTimestamp();
            byte[] raw = pkg.GetArray();
            byte[] frame = Encode(raw);
            _encodeTicks += Stopwatch.GetTimestamp() - t0;
            if (frame == null)
            {
                _vanillaPoor++;
                if (++st.Poor >= PoorLimit)
                {
                    st.Poor = 0;
                    st.BackoffUntil = now + PoorBackoff;
                }
                return false;
            }
            // Any success restarts the count, so only consecutive poor results lead to a pause.
            st.Poor = 0;
            rpc.Invoke(RpcFrame, new object[] { new ZPackage(frame) });
            _sentFrames++; _rawBytes += raw.Length; _frameBytes += frame.Length;
            return true;
        }

        /// <summary>
        /// Returns a finished frame, or null when Deflate does not shrink the data enough or
        /// throws.
        /// </summary>
        private static byte[] Encode(byte[] raw)
        {
            try
            {
                Buffer.SetLength(0);
                // Leaves room for the header, filled in after compression; the skipped bytes read
                // as zero until then.
                Buffer.Position = HeaderBytes;
                // Disposing the stream flushes the last Deflate block, so Buffer.Length is read
                // only after the using ends; leaveOpen true keeps Buffer usable.
                using (DeflateStream d = new DeflateStream(Buffer, CompressionLevel.Fastest, true))
                    d.Write(raw, 0, raw.Length);
                long body = Buffer.Length;
                // body includes the 9 header bytes. Example: raw of 1,000 bytes gives a limit of
                // 900, so the whole frame must be at most 899 bytes to be sent.
                if (body >= raw.Length - raw.Length / 10) return null;
                byte[] frame = Buffer.ToArray();
                frame[0] = FrameVersion;
                PutInt(frame, 1, raw.Length);
                PutInt(frame, 5, (int)Adler32(raw, raw.Length));
                return frame;
            }
            catch { return null; }
        }

        /// <summary>
        /// Unpacks a received frame and hands the raw package to the game's data handler as if it
        /// had arrived uncompressed; on any decode error the failure is reported and the message
        /// dropped.
        /// </summary>
        internal static void OnFrame(ZRpc rpc, ZPackage pkg)
        {
            byte[] raw = null;
            long t0 = Stopwatch.GetTimestamp();
            try { raw = Decode(pkg != null ? pkg.GetArray() : null); }
            catch (Exception e) { raw = null; OnDecodeFailure(e.Message); }
            _decodeTicks += Stopwatch.GetTimestamp() - t0;
            if (raw == null) return;
            ZDOMan zdo = ZDOMan.instance;
            if (zdo == null || _deliver == null) return;
            _recvFrames++; _recvRaw += raw.Length;
            _deliver(zdo, rpc, new ZPackage(raw));
        }

        /// <summary>
        /// Checks the header, inflates exactly the announced number of bytes and verifies the
        /// checksum, throwing InvalidDataException on any mismatch.
        /// </summary>
        private static byte[] Decode(byte[] frame)
        {
            if (frame == null || frame.Length <= HeaderBytes) throw new InvalidDataException("frame too short");
            if (frame[0] != FrameVersion) throw new InvalidDataException("unknown frame version " + frame[0]);
            int len = GetInt(frame, 1);
            if (len <= 0 || len > MaxRaw) throw new InvalidDataException("bad length " + len);
            int sum = GetInt(frame, 5);
            byte[] raw = new byte[len];
            using (MemoryStream src = new MemoryStream(frame, HeaderBytes, frame.Length - HeaderBytes, false))
            using (DeflateStream d = new DeflateStream(src, CompressionMode.Decompress))
            {
                int at = 0;
                // Read may return fewer bytes than asked, so this loops until len is filled; a 0
                // return before that means the data is truncated.
                while (at < len)
                {
                    int r = d.Read(raw, at, len - at);
                    if (r <= 0) throw new InvalidDataException("stream shorter than announced");
                    at += r;
                }
                if (d.Read(EndProbe, 0, 1) != 0) throw new InvalidDataException("stream longer than announced");
            }
            if ((int)Adler32(raw, len) != sum) throw new InvalidDataException("checksum mismatch");
            return raw;
        }

        /// <summary>
        /// Warns at most once per 10 seconds, then turns compression off once for this session and
        /// tells every known peer it now offers 0, sent as a reply so they do not answer back; they
        /// then store 0 and stop sending frames here.
        /// </summary>
        private static void OnDecodeFailure(string why)
        {
            _decodeFails++;
            // _lastWarn starts at -100, so the first failure always warns.
            if (UnityEngine.Time.unscaledTime - _lastWarn > PoorBackoff)
            {
                _lastWarn = UnityEngine.Time.unscaledTime;
                Plugin.Warn("Connection: a compressed world message could not be decoded (" + why + "). Compression is turned off for the rest of this session.");
            }
            if (_selfDisabled) return;
            _selfDisabled = true;
            _localFlags = 0;
            _whyIdle = "turned off after a decode failure";
            try
            {
                foreach (KeyValuePair<ZRpc, PeerState> kv in ByRpc) SendCaps(kv.Value.Uid, true, 0);
            }
            catch { }
        }

        /// <summary>
        /// Little-endian write; GetInt reads the same layout back.
        /// </summary>
        private static void PutInt(byte[] b, int at, int v)
        {
            b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24);
        }

        private static int GetInt(byte[] b, int at)
        {
            return b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24);
        }

        /// <summary>
        /// Adler-32 over the first count bytes: a is 1 plus the byte sum, b the sum of the running
        /// a values, both mod 65521. The modulo is applied every 5,552 bytes, the longest run for
        /// which b cannot overflow 32 bits.
        /// </summary>
        private static uint Adler32(byte[] data, int count)
        {
            const uint Mod = 65521;
            uint a = 1, b = 0;
            int done = 0;
            while (done < count)
            {
                int chunk = Math.Min(5552, count - done);
                for (int i = 0; i < chunk; i++)
                {
                    a += data[done + i]; b += a;
                }
                done += chunk; a %= Mod; b %= Mod;
            }
            return (b << 16) | a;
        }

        /// <summary>
        /// True when the setting is on and at least one peer has announced flags, even flags of 0.
        /// </summary>
        internal static bool MayCompress()
        {
            return Cfg.NetCompress.Value && ByRpc.Count > 0;
        }

        /// <summary>
        /// Builds one status line and then zeroes the traffic counters, so each line covers the
        /// time since the previous call; decode failures are not reset and keep a running total.
        /// </summary>
        internal static string ReportLine()
        {
            string mode;
            // Mode checks go in order; the idle reason shows only once flags were computed and
            // came out 0.
            if (!Cfg.NetCompress.Value) mode = "off (still able to read compressed messages)";
            else if (ZNet.instance == null) mode = "on (no session)";
            else if (_localFlags == 0 && _flagsKnown) mode = "on, idle (" + _whyIdle + ")";
            else if (ByRpc.Count == 0) mode = "on, idle (no compatible player)";
            else mode = "on";
            int compatible = 0;
            foreach (KeyValuePair<ZRpc, PeerState> kv in ByRpc) if ((kv.Value.RemoteFlags & CapZdoDeflate) != 0) compatible++;
            // Percentage is frame bytes over raw bytes in integer math: 10,000 raw and 4,000 frame
            // bytes give 40; ticks become milliseconds through Stopwatch.Frequency.
            string sent = _sentFrames > 0
                ? "sent " + _sentFrames + " compressed (" + _rawBytes + " B -> " + _frameBytes + " B, " + (_frameBytes * 100 / Math.Max(1L, _rawBytes)) + "%, " + (_encodeTicks * 1000.0 / Stopwatch.Frequency).ToString("0.0") + " ms CPU)"
                : "sent none compressed";
            string recv = _recvFrames > 0
                ? "received " + _recvFrames + " compressed (" + _recvRaw + " B unpacked, " + (_decodeTicks * 1000.0 / Stopwatch.Frequency).ToString("0.0") + " ms CPU)"
                : "received none compressed";

            string line = "compression: " + mode + "; compatible players " + compatible
                + "; " + sent + "; vanilla instead: " + _vanillaSmall + " small/oversize, " + _vanillaPoor + " not worth it; " + recv
                + "; decode failures " + _decodeFails;
            _sentFrames = _rawBytes = _frameBytes = _vanillaSmall = _vanillaPoor = _encodeTicks = 0;
            _recvFrames = _recvRaw = _decodeTicks = 0;
            return line;
        }
    }
}
