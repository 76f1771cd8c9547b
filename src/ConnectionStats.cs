/*
 * Gathers per-player connection readings, scores them, and shares them between the server and
 * admin clients. On the server, Build reads each ready peer through ReadPeer, and Finish scores
 * and sorts the rows. The result either becomes Latest directly or is written by CnSnapshot.Write
 * and sent to an admin who asked for it. A client's Watch sends a throttled request; OnData checks
 * the sender, reads and rescores the snapshot, and stores it in Latest, which IsFresh ages out.
 * ConnectionInfo separately turns the current hosting kind and online backend into translated
 * text.
 */
using System.Collections.Generic; using UnityEngine;
namespace UltimateQOL {
    internal static class ConnectionInfo {
        internal enum Hosting { Unknown, Local, Dedicated, Remote }
        internal enum Backend { Unknown, Steamworks, PlayFab }
        internal static Backend CurrentBackend() {
            try {
                // A missing network instance or any exception yields Unknown instead of reaching
                // the caller.
                if (!ZNet.instance) return Backend.Unknown;
                switch (ZNet.m_onlineBackend) {
                    case OnlineBackendType.Steamworks: return Backend.Steamworks;
                    case OnlineBackendType.PlayFab: return Backend.PlayFab;
                    default: return Backend.Unknown;
                }
            } catch { return Backend.Unknown; }
        }
        // Who is running the world you are in.
        internal static Hosting CurrentHosting() {
            try {
                ZNet z = ZNet.instance; if (!z) return Hosting.Unknown;
                // A client that is not the server is Remote; a server is Dedicated or Local
                // depending on its dedicated flag.
                if (!z.IsServer()) return Hosting.Remote;
                return z.IsDedicated() ? Hosting.Dedicated : Hosting.Local;
            } catch { return Hosting.Unknown; }
        }
        internal static string HostingName(Hosting h) {
            switch (h) {
                case Hosting.Local: return Translation.T("cn_host_local");
                case Hosting.Dedicated: return Translation.T("cn_host_dedicated");
                case Hosting.Remote: return Translation.T("cn_host_remote");
                default: return Translation.T("cn_unknown");
            }
        }
        internal static string BackendName(Backend b) {
            switch (b) {
                case Backend.Steamworks: return Translation.T("cn_backend_steam");
                case Backend.PlayFab: return Translation.T("cn_backend_playfab");
                default: return Translation.T("cn_unknown");
            }
        }
        internal static string TopText() {
            // Two lines, host first and backend second, each a translated label followed by its
            // value.
            return Translation.T("cn_host_label") + ": " + HostingName(CurrentHosting())
                + "\n" + Translation.T("cn_backend_label") + ": " + BackendName(CurrentBackend());
        }
    }
    /// <summary>
    /// Negative Quality, Perf, Score and Band mean nothing was measured, and ScoreOf and BandOf
    /// treat them that way. Score and Band are never sent; Finish recomputes them.
    /// </summary>
    internal sealed class CnPlayer {
        internal string Name = ""; internal bool IsHost;
        internal int PingMs = 0;
        internal float Quality = -1f, Perf = -1f, Stall = 0f;
        internal int QueueBytes = 0, OutKb = 0;
        internal int MinKb, MaxKb, LimitState;
        internal int Fps;
        internal float Score = -1f;
        internal int Band = -1;
    }
    internal sealed class CnSnapshot {
        internal readonly List<CnPlayer> Players = new List<CnPlayer>(16);
        internal float ReceivedAt;
        /// <summary>
        /// The field order here is the wire format, and Read must take the same fields in the same
        /// order after the Proto number and count. Score, Band and ReceivedAt are not written.
        /// </summary>
        internal void Write(ZPackage pkg) {
            pkg.Write(ConnectionStats.Proto);
            pkg.Write(Players.Count);
            for (int i = 0; i < Players.Count; i++) {
                CnPlayer p = Players[i];
                pkg.Write(p.Name ?? ""); pkg.Write(p.IsHost); pkg.Write(p.PingMs);
                pkg.Write(p.Quality); pkg.Write(p.Stall); pkg.Write(p.QueueBytes);
                pkg.Write(p.OutKb); pkg.Write(p.MinKb); pkg.Write(p.MaxKb);
                pkg.Write(p.LimitState); pkg.Write(p.Perf); pkg.Write(p.Fps);
            }
        }
        internal static CnSnapshot Read(ZPackage pkg) {
            if (pkg == null) return null;
            // A package with another Proto number is dropped, as is a count outside 0 to
            // MaxPlayers, so the loop below never runs more than MaxPlayers times.
            if (pkg.ReadInt() != ConnectionStats.Proto) return null;
            int n = pkg.ReadInt();
            if (n < 0 || n > ConnectionStats.MaxPlayers) return null;
            CnSnapshot s = new CnSnapshot();
            for (int i = 0; i < n; i++) {
                CnPlayer p = new CnPlayer();
                p.Name = pkg.ReadString(); p.IsHost = pkg.ReadBool(); p.PingMs = pkg.ReadInt();
                p.Quality = pkg.ReadSingle(); p.Stall = pkg.ReadSingle(); p.QueueBytes = pkg.ReadInt();
                p.OutKb = pkg.ReadInt(); p.MinKb = pkg.ReadInt(); p.MaxKb = pkg.ReadInt();
                p.LimitState = pkg.ReadInt(); p.Perf = pkg.ReadSingle(); p.Fps = pkg.ReadInt();
                s.Players.Add(p);
            }
            return s;
        }
    }
    internal static class ConnectionStats {
        // Client to server: asks for the player list.
        internal const string RpcReq = "Cynotix.UQ.CnReq";
        // Server to client: the player list.
        internal const string RpcData = "Cynotix.UQ.CnData";
        internal const int Proto = 2; // a structured snapshot
        internal const int MaxPlayers = 64;
        /// <summary>
        /// Watch waits RefreshSeconds between asks, or ForceGap when forced; a snapshot older than
        /// StaleSeconds stops counting as fresh.
        /// </summary>
        internal const float RefreshSeconds = 4f;
        internal const float ForceGap = 1.5f;
        internal const float StaleSeconds = 15f;
        /// <summary>
        /// Stall up to StallOk costs nothing in ScoreOf, and at StallBad the stall part reaches
        /// zero.
        /// </summary>
        private const float StallOk = 1.2f, StallBad = 3f;
        /// <summary>
        /// Server side: the time of the last answer to each requesting uid, used for the one-second
        /// throttle in OnRequest.
        /// </summary>
        private static readonly Dictionary<long, float> Answered = new Dictionary<long, float>();
        /// <summary>
        /// _lastAsk starts far in the past so the first Watch passes its throttle; _firstAsk stays
        /// -1 until a client's first ask.
        /// </summary>
        private static float _lastAsk = -100f, _firstAsk = -1f; private static bool _silentWarned;
        internal static CnSnapshot Latest;
        /// <summary>
        /// Clears all per-session state so the next session starts with no list, no throttle and
        /// the warning re-armed.
        /// </summary>
        internal static void ResetSession() {
            Latest = null;
            Answered.Clear(); _lastAsk = -100f; _firstAsk = -1f;
            _silentWarned = false;
        }
        internal static bool IsFresh() { return Latest != null && Time.unscaledTime - Latest.ReceivedAt <= StaleSeconds; }
        internal static void Watch(bool force) {
            ZNet z = ZNet.instance; if (!z) return;
            // Example: with the last ask 3 s ago, an unforced call stops because 3 < 4, while a
            // forced call goes ahead because 3 >= 1.5.
            float now = Time.unscaledTime; if (now - _lastAsk < (force ? ForceGap : RefreshSeconds)) return;
            _lastAsk = now;
            // The server needs no request: it builds the list itself and returns before the client
            // steps below.
            if (z.IsServer()) { try { CnSnapshot s = Build(); s.ReceivedAt = now; Latest = s; } catch (System.Exception ex) { Plugin.Warn("Connection: reading the players failed: " + ex.Message); } return; }
            if (_firstAsk < 0f) _firstAsk = now;
            // The warning fires once per session, and only if no list has arrived StaleSeconds
            // after the first ask.
            if (!_silentWarned && Latest == null && now - _firstAsk > StaleSeconds) {
                _silentWarned = true;
                Plugin.Warn("Connection: no player list arrived from the server after 15 s. Check that the server runs this mod and that your id is in its admin list.");
            }
            if (!ConfigSync.ServerHasMod) return;
            ZNetPeer server = z.GetServerPeer(); if (server == null || ZRoutedRpc.instance == null) return;
            ConfigSync.EnsureRegistered();
            // The request carries only the Proto number.
            ZPackage pkg = new ZPackage(); pkg.Write(Proto);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcReq, pkg);
        }
        internal static void OnData(long sender, ZPackage pkg) {
            try {
                // Only clients accept data, and only from the peer they see as the server.
                ZNet z = ZNet.instance; if (!z || z.IsServer()) return;
                ZNetPeer sp = z.GetServerPeer(); if (sp == null || sp.m_uid != sender) return; // only the server sends this
                CnSnapshot s = CnSnapshot.Read(pkg); if (s == null) return;
                // Scores and bands are not on the wire, so they are recomputed and the rows
                // re-sorted locally before the snapshot replaces Latest.
                Finish(s);
                s.ReceivedAt = Time.unscaledTime; Latest = s;
            } catch (System.Exception ex) { Plugin.Warn("Connection: player list ignored: " + ex.Message); }
        }
        // The server answers admins only, at most once per second each.
        internal static void OnRequest(long sender, ZPackage pkg) {
            try {
                ZNet z = ZNet.instance; if (!z || !z.IsServer() || ZRoutedRpc.instance == null) return;
                ZNetPeer peer = z.GetPeer(sender); if (peer == null || !ConfigSync.IsPeerAdmin(peer)) return;
                float now = Time.unscaledTime, at;
                // Example: a second request from the same sender 0.4 s after the last answer is
                // dropped.
                if (Answered.TryGetValue(sender, out at) && now - at < 1f) return;
                // The map is emptied once it holds more than MaxPlayers senders, which bounds its
                // size; the current sender is recorded either way.
                if (Answered.Count > MaxPlayers) Answered.Clear(); Answered[sender] = now;
                ZPackage pkg2 = new ZPackage(); Build().Write(pkg2);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcData, pkg2);
            } catch (System.Exception ex) { Plugin.Warn("Connection: player list request failed: " + ex.Message); }
        }
        internal static CnSnapshot Build() {
            CnSnapshot s = new CnSnapshot(); ZNet z = ZNet.instance; if (!z) return s;
            // A non-dedicated server first adds a row for itself, marked as host with full
            // quality.
            if (!z.IsDedicated()) { CnPlayer me = new CnPlayer(); me.IsHost = true; me.Quality = 1f;
                string n = null; try { if (Player.m_localPlayer) n = Player.m_localPlayer.GetPlayerName(); } catch { }
                me.Name = string.IsNullOrEmpty(n) ? Translation.T("cn_host_local") : n;
                // The host's own performance reading goes on his row.
                if (PlayerPerformance.LocalScore >= 0f) { me.Perf = PlayerPerformance.LocalScore; me.Fps = PlayerPerformance.LocalFps; }
                s.Players.Add(me); }
            List<ZNetPeer> peers = z.GetPeers();
            // Only ready peers are read, and reading stops once the list, host row included, holds
            // MaxPlayers rows.
            if (peers != null) for (int i = 0; i < peers.Count && s.Players.Count < MaxPlayers; i++) { ZNetPeer p = peers[i]; if (p != null && p.IsReady()) s.Players.Add(ReadPeer(z, p)); }
            Finish(s); return s;
        }
        // Readings come from the peer's socket; when it reports nothing usable, a dedicated
        // server falls back to the game server status.
        private static CnPlayer ReadPeer(ZNet z, ZNetPeer p) {
            CnPlayer c = new CnPlayer(); c.Name = p.m_playerName ?? "";
            ISocket socket = p.m_socket;
            if (socket != null) {
                float q = -1f, loss = -1f, tx = 0f, rx = 0f; int ms = 0;
                try { socket.GetConnectionQuality(out q, out loss, out ms, out tx, out rx); } catch { ms = 0; q = -1f; loss = -1f; tx = 0f; }
                // When ping is not positive or either quality reading is negative, a dedicated
                // server tries the game server status instead.
                if (ms <= 0 || q < 0f || loss < 0f) { int g; float gq, gl, gt;
                    if (z.IsDedicated() && MonsterOwnership.TryGameServerStatus(socket, out g, out gq, out gl, out gt)) { ms = g; q = gq; loss = gl; tx = gt; } }
                // Quality is the smaller of the two readings, capped at 1, or -1 if either is
                // missing; for example, 0.97 and 0.93 give 0.93.
                c.PingMs = System.Math.Max(0, ms); c.Quality = q >= 0f && loss >= 0f ? System.Math.Min(1f, System.Math.Min(q, loss)) : -1f;
                // A negative tx counts as zero and the division truncates, so 5000 gives 4.
                c.OutKb = (int)(System.Math.Max(0f, tx) / 1024f);
                try { c.QueueBytes = System.Math.Max(0, socket.GetSendQueueSize()); } catch { c.QueueBytes = 0; }
                // The limit fields stay zero when TryLimits fails.
                int mn, mx, st; if (NetSteam.TryLimits(socket, out mn, out mx, out st)) { c.MinKb = mn; c.MaxKb = mx; c.LimitState = st; }
            }
            // Stall is the time since the last ping on the peer's RPC, or 0 when there is no RPC
            // or the call fails.
            try { c.Stall = p.m_rpc != null ? p.m_rpc.GetTimeSinceLastPing() : 0f; } catch { c.Stall = 0f; }
            float perf; int fps;
            if (MonsterOwnership.PerfOf(p.m_uid, out perf, out fps)) { c.Perf = perf; c.Fps = fps; }
            return c;
        }
        /// <summary>
        /// Must run after building or reading a snapshot: it fills Score and Band for each row and
        /// sorts the list in place.
        /// </summary>
        internal static void Finish(CnSnapshot s) {
            for (int i = 0; i < s.Players.Count; i++) { CnPlayer p = s.Players[i]; p.Score = ScoreOf(p); p.Band = BandOf(p.Score); }
            s.Players.Sort(Compare);
        }
        private static int Compare(CnPlayer a, CnPlayer b) {
            // Higher band first, then lower ping, then ordinal name order, so ties always break
            // the same way.
            if (a.Band != b.Band) return b.Band.CompareTo(a.Band);
            if (a.PingMs != b.PingMs) return a.PingMs.CompareTo(b.PingMs);
            return string.CompareOrdinal(a.Name ?? "", b.Name ?? "");
        }
        // -1 for a peer with nothing measured.
        internal static float ScoreOf(CnPlayer p) {
            if (p.IsHost) return 1f;
            // Nothing measured means no ping, no quality reading and a stall under StallOk.
            if (p.PingMs <= 0 && p.Quality < 0f && p.Stall < StallOk) return -1f;
            // Each part runs from 0 to 1, and a missing ping or quality counts as 1. Example: 100
            // ms gives (300-100)/250 = 0.8, quality 0.95 gives 0.07/0.11 ≈ 0.64, and stall 2.1
            // gives 1 - 0.9/1.8 = 0.5. The score is the lowest part, 0.5.
            float ping = p.PingMs > 0 ? Mathf.Clamp01((300f - p.PingMs) / 250f) : 1f;
            float qual = p.Quality >= 0f ? Mathf.Clamp01((p.Quality - 0.88f) / 0.11f) : 1f;
            float stall = Mathf.Clamp01(1f - Mathf.Max(0f, p.Stall - StallOk) / (StallBad - StallOk));
            return Mathf.Min(ping, Mathf.Min(qual, stall));
        }
        internal static int BandOf(float score) {
            // Bands step every 0.2, so 0.5 is band 2 and 0.8 or more is band 4; unmeasured scores
            // stay -1.
            if (score < 0f) return -1;
            if (score >= .8f) return 4; if (score >= .6f) return 3; if (score >= .4f) return 2; if (score >= .2f) return 1; return 0;
        }
        internal static Color ColorOf(float score) {
            // Below 0.5 the color runs from red to yellow, and above it from yellow to green; 0.25
            // lies halfway between red and yellow. Scores are clamped first, so -1 shows as red.
            score = Mathf.Clamp01(score);
            return score < .5f ? Color.Lerp(Red, Yellow, score * 2f) : Color.Lerp(Yellow, Green, (score - .5f) * 2f);
        }
        /// <summary>
        /// Six uppercase hex digits in RRGGBB order with no prefix; Red gives FF6657.
        /// </summary>
        internal static string Hex(Color c) { return Mathf.RoundToInt(c.r * 255f).ToString("X2") + Mathf.RoundToInt(c.g * 255f).ToString("X2") + Mathf.RoundToInt(c.b * 255f).ToString("X2"); }
        private static readonly Color Red = new Color(1f, .4f, .34f, 1f), Yellow = new Color(.98f, .84f, .25f, 1f), Green = new Color(.55f, .9f, .45f, 1f);
    }
}
