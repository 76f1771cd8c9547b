using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // The Steam send capacity of a server.
    //
    // In Steamworks every connection has two send rates, a minimum and a
    // maximum, in bytes per second.
    //
    // Where the connection can be given its own capacity, each connection gets
    // its own: it starts above the game's capacity, rises while the connection
    // sends at its limit with a full queue, and comes back down when the
    // connection shows trouble. Where only one capacity for the whole server is
    // available, a global ceiling is used: it rises by 25 % at a time while the
    // fastest connection actually uses it, and falls back on a bad connection
    // quality or a long queue.
    internal static class NetSteam
    {
        // Steam configuration values (Steamworks.ESteamNetworkingConfigValue).
        private const int KeyMin = 10; // SteamNetworkingConfig_SendRateMin
        private const int KeyMax = 11; // SteamNetworkingConfig_SendRateMax
        private const int ScopeGlobal = 1; // k_ESteamNetworkingConfig_Global
        private const int ScopeConnection = 4; // k_ESteamNetworkingConfig_Connection

        private const int Ceiling = 524288;   // 512 KB/s, the highest capacity ever set
        private const int StartMax = 262144;  // 256 KB/s, where a connection starts
        private const int Floor = 65536;      // the lowest minimum a lowering goes to
        private const float StepFactor = 1.25f; // rise by 25 % at a time
        private const float Interval = 2f;    // seconds between samples
        private const float UseShare = 0.85f; // sending at least this share of the capacity while the queue fills means it is being used
        private const int GameQueue = 10240;  // the game's ZDOMan.SendZDOs queue limit
        private const int MaxQueue = 51200;   // the largest queue limit this class hands out
        /// <summary>
        /// Twice this much owed on one connection counts as severe.
        /// </summary>
        private const int QueueTooLong = 65536; // Steam holding this much of our data means the capacity is not enough
        private const float QualityGood = 0.98f;
        private const float QualityBad = 0.95f;
        private const float QualitySevere = 0.85f; // quality bad enough to put the capacity back at once
        /// <summary>
        /// Raises and recovery steps both wait this long after any change.
        /// </summary>
        private const float MinBetweenChanges = 10f;
        private const float BlockAfterDrop = 30f; // seconds without raising again after trouble
        private const float MinLowerGap = 5f;    // never lower again within this many seconds of a change
        private const float RecoverSeconds = 30f; // seconds of good measurements before a recovery step
        private const float SlowShare = 0.5f;    // owed data leaving slower than this share of the capacity counts as trouble
        private const int SlowTicksNeeded = 3;   // such samples in a row count as a strain, even when Steam reports no bad quality

        private static float _nextAt = 0f;
        private static ZNet _session = null;
        private static bool _dead = false;
        private static bool _deadLogged = false;
        private static int _baseline = 0;   // capacity the game set at start-up, in bytes per second
        private static int _current = 0;    // current ceiling; 0 while not raised
        private static bool _changed = false;
        private static float _lastChange = -100f;
        private static int _needTicks = 0;
        private static float _noRaiseUntil = 0f;
        private static int _ups = 0;
        private static int _downs = 0;
        private static float _lastWorst = -1f;
        private static int _lastQueue = 0;
        private static float _lastOut = 0f;

        // How the capacity is spread over the connections. Decided once the first
        // server-side Steam connection exists: per connection when that can be
        // proven, otherwise one global ceiling.
        private enum Mode { Unknown, PerConnection, Global }
        private static Mode _mode = Mode.Unknown;

        // One entry per Steam connection the server holds in per-connection mode.
        private sealed class Conn
        {
            internal ISocket Sock;
            internal IntPtr Scope;     // the connection handle used to set its capacity
            internal int Min;          // current minimum of its capacity (bytes per second)
            internal int Max;          // current maximum of its capacity (bytes per second)
            internal float LastChange = -100f;
            internal bool Changed;     // the game's value has been replaced
            internal bool Started;
            /// <summary>
            /// This is -1 while the quality is not good.
            /// </summary>
            internal float GoodSince = -1f;
            internal int NeedTicks;
            internal int BadTicks;
            internal int SlowTicks;
            internal float NoRaiseUntil;
            internal bool Broken;      // its capacity could not be read or set; not managed
            /// <summary>
            /// This is -1 until a quality has been measured.
            /// </summary>
            internal float LastQuality = -1f;
            /// <summary>
            /// The pass number in which this connection was last seen.
            /// </summary>
            internal int Stamp;
            internal float LastOut;    // send rate measured at the last check
            internal int LastQueue;
        }
        private static readonly Dictionary<ISocket, Conn> Conns = new Dictionary<ISocket, Conn>();
        // Scratch list of connections that left, reused.
        private static readonly List<ISocket> GoneKeys = new List<ISocket>();

        internal static void Step()
        {
            bool want = Cfg.NetCapacity.Value;
            ZNet z = ZNet.instance;
            // gone is worked out before the sampling interval. A switched-off option or an ended
            // session is therefore restored on the next call, not after up to 2 s.
            bool gone = z == null || z != _session;
            if (_changed && (!want || gone))
            {
                Restore("option off or session ended");
                // With the option on and a new session present, Step carries on, and ResetSession
                // below starts that session from scratch.
                if (!want || z == null) return;
            }
            if (Conns.Count > 0 && (!want || gone))
            {
                // Per-connection values are written back only while the same session still runs.
                // After a session change the entries are simply dropped.
                if (z != null && z == _session)
                    RestoreConnections();
                Conns.Clear();
                if (!want || z == null) return;
            }
            if (!want) return;

            float now = UnityEngine.Time.unscaledTime;
            if (now < _nextAt) return;
            _nextAt = now + Interval;

            z = ZNet.instance;
            // Without a session everything is reset, so the next session reads its baseline and
            // decides its mode again.
            if (z == null) { ResetSession(null); return; }
            if (z != _session) ResetSession(z);
            if (_dead) return;

            // Using the capacity only helps through Steam; any other transport keeps its own queue and limits.
            if (ConnectionInfo.CurrentBackend() != ConnectionInfo.Backend.Steamworks) return;

            List<ZNetPeer> peers = z.GetPeers();
            // DecideMode returns false when it cannot decide yet, or when ReadBaseline has
            // disabled the feature. Either way nothing is adjusted this sample.
            if (_mode == Mode.Unknown && !DecideMode(peers)) return;
            if (_mode == Mode.PerConnection) { StepPerConnection(z, peers, now); return; }
            StepGlobal(z, peers, now);
        }

        // Steam socket classes are internal; match by exact type name, so no other
        // socket type is ever treated as a Steam one.
        private static Type _steamType = null;
        private static Type _otherType = null;
        private static bool IsSteamSocket(ISocket s)
        {
            if ((object)s == null) return false;
            Type t = s.GetType();
            // The object casts compare Type references directly. Only the last non-Steam type is
            // remembered, so another one just repeats the name check.
            if ((object)t == (object)_steamType) return true;
            if ((object)t == (object)_otherType) return false;
            if (t.Name == "ZSteamSocket") { _steamType = t; return true; }
            _otherType = t;
            return false;
        }

        // The send limits for a socket, in kilobytes per second, or false when
        // this socket is not one Ultimate QOL manages. Per connection where the
        // connection carries its own capacity; the server-wide ceiling for every
        // connection while the ceiling is up.
        internal static bool TryLimits(ISocket s, out int minKb, out int maxKb, out int state)
        {
            // 150 KB/s is reported until the game's value has been read.
            minKb = maxKb = 150;
            state = 0;
            if (!IsSteamSocket(s)) return false;

            int baseKb = _baseline > 0 ? _baseline / 1024 : 150;
            minKb = baseKb;
            maxKb = baseKb;
            if (!Cfg.NetCapacity.Value || _dead) return true;

            if (_mode == Mode.PerConnection)
            {
                Conn c;
                if (!Conns.TryGetValue(s, out c)) return true;
                if (c.Broken) { state = 3; return true; }
                minKb = c.Min / 1024;
                maxKb = c.Max / 1024;
                // State 0 means the game's limits, 1 changed limits, 2 a raised global ceiling,
                // and 3 a connection left unmanaged.
                state = c.Min == _baseline && c.Max == _baseline ? 0 : 1;
                return true;
            }
            if (_mode == Mode.Global && _changed)
            {
                // In global mode only the maximum is raised; the minimum stays at the game's
                // value.
                maxKb = _current / 1024;
                state = 2;
            }
            return true;
        }

        private static bool DecideMode(List<ZNetPeer> peers)
        {
            ISocket probe = null;
            if (peers != null)
                for (int i = 0; i < peers.Count; i++)
                {
                    ISocket s = peers[i] != null ? peers[i].m_socket : null;
                    if (IsSteamSocket(s)) { probe = s; break; }
                }
            // With no Steam connection yet, the mode stays Unknown and the decision is tried again
            // at the next sample.
            if ((object)probe == null) return false;
            // The baseline is needed in either mode, and failing to read it is a
            // reason to do nothing at all (ReadBaseline() already disabled the feature).
            if (_baseline == 0 && !ReadBaseline()) return false;
            _mode = ProbePerConnection(probe) ? Mode.PerConnection : Mode.Global;
            Plugin.Log("Connection: Steam send capacity mode = " + (_mode == Mode.PerConnection
                ? "per connection (each player has its own limits)"
                : "global (per-connection control could not be proven; one ceiling for every connection)"));
            return true;
        }

        // Reads a connection's own maximum, sets the same value again and reads
        // it back: only when all three succeed and agree is per-connection
        // control used.
        private static bool ProbePerConnection(ISocket s)
        {
            try
            {
                IntPtr scope;
                int v; int v2;
                if (!TryHandle(s, out scope)) return false;
                if (!GetIntAt(KeyMax, ScopeConnection, scope, out v) || v <= 0) return false;
                string err;
                // Writing back the value just read changes nothing on success, and the read-back
                // shows the write reached that connection.
                if (!SetValue(KeyMax, ScopeConnection, scope, v, out err)) return false;
                if (!GetIntAt(KeyMax, ScopeConnection, scope, out v2) || v2 != v) return false;
                return true;
            }
            catch { return false; }
        }

        // The handle of the native connection, the scope Steam takes for the
        // per-connection limits. The socket keeps its connection holder (m_con)
        // with the native handle inside (m_HSteamNetConnection); both fields are
        // looked up once and reused.
        private static bool _handleLooked = false;
        private static FieldInfo _fCon = null;
        private static FieldInfo _fConInner = null;
        private static bool TryHandle(ISocket s, out IntPtr scope)
        {
            scope = IntPtr.Zero;
            if ((object)s == null) return false;
            // The lookup runs once for the process, from the first socket passed in. If it fails,
            // TryHandle returns false from then on.
            if (!_handleLooked)
            {
                _handleLooked = true;
                try
                {
                    Type t = s.GetType();
                    _fCon = AccessTools.Field(t, "m_con");
                    // m_con is used only when it has the handle struct type; otherwise the first
                    // field of that type is taken.
                    if (_fCon != null && _fCon.FieldType.Name != "HSteamNetConnection") _fCon = null;
                    if (_fCon == null)
                    {
                        // fallback: any field of that exact struct type
                        FieldInfo[] fs = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        for (int i = 0; i < fs.Length; i++)
                            if (fs[i].FieldType.Name == "HSteamNetConnection") { _fCon = fs[i]; break; }
                    }
                    if (_fCon != null)
                        _fConInner = _fCon.FieldType.GetField("m_HSteamNetConnection",
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                }
                catch { _fCon = null; _fConInner = null; }
            }
            if (_fCon == null || _fConInner == null) return false;
            try
            {
                object holder = _fCon.GetValue(s);
                if (holder == null) return false;
                uint h = Convert.ToUInt32(_fConInner.GetValue(holder));
                // A handle of 0 is refused as a scope.
                if (h == 0) return false;
                scope = new IntPtr(h);
                return true;
            }
            catch { return false; }
        }

        // One entry per server-side Steam connection: new connections are added,
        // each one is evaluated, and connections that left are dropped.
        private static void StepPerConnection(ZNet z, List<ZNetPeer> peers, float now)
        {
            // Each pass gets a new stamp, and every connection seen in it is marked with that
            // stamp. Entries left with an older stamp belong to players who left.
            _stamp++;
            int connected = 0;
            float worst = 2f;
            int maxQueue = 0;
            float maxOut = 0f;
            if (peers != null)
            for (int i = 0; i < peers.Count; i++)
            {
                ISocket s = peers[i] != null ? peers[i].m_socket : null;
                if (!IsSteamSocket(s)) continue;
                connected++;
                Conn c;
                if (!Conns.TryGetValue(s, out c))
                {
                    // Entries are kept even when NewConn marks them Broken, so an unmanaged
                    // connection is read and warned about only once.
                    c = NewConn(s);
                    Conns[s] = c;
                }
                c.Stamp = _stamp;
                Evaluate(c, z, now);
                if (c.LastQuality >= 0f && c.LastQuality < worst) worst = c.LastQuality;
                if (c.LastQueue > maxQueue) maxQueue = c.LastQueue;
                if (c.LastOut > maxOut) maxOut = c.LastOut;
            }
            // worst starts at 2, above any real quality. A value still above 1.5 therefore means
            // no connection was measured, and it is reported as -1.
            _lastWorst = worst > 1.5f ? -1f : worst;
            _lastQueue = maxQueue;
            _lastOut = maxOut;
            // Anyone who left drops out of the map.
            GoneKeys.Clear();
            foreach (KeyValuePair<ISocket, Conn> kv in Conns)
                if (kv.Value.Stamp != _stamp) GoneKeys.Add(kv.Key);
            for (int i = 0; i < GoneKeys.Count; i++) Conns.Remove(GoneKeys[i]);
            GoneKeys.Clear();
        }

        // A new connection entry at the game's capacity, or one that is not
        // managed (its values could not be read, or are already set by something
        // else) and so keeps whatever it was given.
        private static Conn NewConn(ISocket s)
        {
            Conn c = new Conn();
            c.Sock = s;
            c.Min = _baseline;
            c.Max = _baseline;
            IntPtr scope;
            int cmin = 0; int cmax = 0;
            if (!TryHandle(s, out scope) || !GetIntAt(KeyMin, ScopeConnection, scope, out cmin)
                || !GetIntAt(KeyMax, ScopeConnection, scope, out cmax))
            {
                c.Broken = true;
                Plugin.Warn("Connection: the Steam send capacity of one connection cannot be read; that connection stays as the game set it.");
                return c;
            }
            c.Scope = scope;
            // Any value other than the game's own on either limit is taken as set by something
            // else. The connection is then not managed.
            if (cmin != _baseline || cmax != _baseline)
            {
                c.Broken = true;
                Plugin.Warn("Connection: one connection already has its own send rate (minimum " + cmin + ", maximum " + cmax + "); Ultimate QOL leaves it alone.");
            }
            return c;
        }

        private static void Evaluate(Conn c, ZNet z, float now)
        {
            if (c.Broken) return;
            ISocket s = c.Sock;
            float localQuality = -1f, remoteQuality = -1f, outRate = 0f, inRate = 0f;
            int ping = 0;
            try { s.GetConnectionQuality(out localQuality, out remoteQuality, out ping, out outRate, out inRate); }
            catch { localQuality = -1f; remoteQuality = -1f; }
            // On a dedicated server the quality may have to be read through the
            // game server's status instead.
            if (localQuality < 0f || remoteQuality < 0f)
            {
                int gsPing; float gsLocal, gsRemote, gsOut;
                if (z.IsDedicated() && MonsterOwnership.TryGameServerStatus(s, out gsPing, out gsLocal, out gsRemote, out gsOut))
                {
                    localQuality = gsLocal;
                    remoteQuality = gsRemote;
                    outRate = gsOut;
                }
            }

            bool measured = localQuality >= 0f && remoteQuality >= 0f;
            float quality = measured ? Math.Min(localQuality, remoteQuality) : -1f;
            int owed = s.GetSendQueueSize();
            c.LastQuality = quality; c.LastQueue = owed; c.LastOut = outRate;

            // Start, once: a connection whose quality is not already bad is
            // raised to the starting capacity.
            if (!c.Started)
            {
                c.Started = true;
                if (!(measured && quality < QualityBad) && StartMax > c.Max)
                {
                    // A failed write marks the entry Broken inside Apply, and Evaluate skips it
                    // from then on.
                    if (!Apply(c, KeyMax, StartMax)) return;
                    c.Changed = true;
                    c.LastChange = now;
                    _ups++;
                }
            }

            // Severe means quality under 0.85 or more than 131072 bytes owed. Strained is the
            // milder level, at 0.95 and 65536 bytes.
            bool severe = (measured && quality < QualitySevere) || owed > QueueTooLong * 2;
            bool strained = (measured && quality < QualityBad) || owed > QueueTooLong;
            // Sending this connection's owed data away at less than half its
            // capacity while its queue is mostly full: Steam is holding this
            // connection back.
            int slowQueue = Math.Max(QueueTooLong / 8, (int)(QueueOf(c) * 0.75f));
            // An outRate of 0 means no rate was measured, so it never counts as slow.
            bool slowSend = owed >= slowQueue && outRate > 0f && outRate < c.Max * SlowShare;
            c.SlowTicks = slowSend ? c.SlowTicks + 1 : 0;
            if (c.SlowTicks >= SlowTicksNeeded) strained = true;
            c.BadTicks = strained ? c.BadTicks + 1 : 0;
            if (strained)
            {
                c.NeedTicks = 0;
                c.GoodSince = -1f;
                // Every strained sample pushes the earliest raise 30 s past now and restarts both
                // the rise count and the recovery count.
                c.NoRaiseUntil = now + BlockAfterDrop;
                // A lowering needs either severe trouble or two strained samples in a row, and
                // never comes within 5 s of the previous change.
                if (severe || c.BadTicks >= 2)
                    if (now - c.LastChange >= MinLowerGap) LowerConn(c, now);
                return;
            }

            if (measured && quality >= QualityGood)
            {
                if (c.GoodSince < 0f) c.GoodSince = now;
            }
            else c.GoodSince = -1f;

            // While this connection's capacity is below its starting values
            // (the start could not be set, or an earlier lowering went further),
            // it is put back up a step at a time after a stretch of good quality,
            // and the general rise below waits until that is done.
            if (c.Min < _baseline || c.Max < StartMax)
            {
                c.NeedTicks = 0;
                if (measured && quality >= QualityGood && now - c.GoodSince >= RecoverSeconds
                    && now >= c.NoRaiseUntil && now - c.LastChange >= MinBetweenChanges)
                    RecoverConn(c, now);
                return;
            }

            // Another rise is earned by sending at most of the current capacity
            // while the queue stays mostly full, at a good measured quality.
            bool saturated = outRate >= c.Max * UseShare && owed >= slowQueue && measured && quality >= QualityGood;
            if (!saturated) { c.NeedTicks = 0; return; }

            c.NeedTicks++;
            // Two saturated samples in a row are needed, about 4 s at the 2 s interval. The 30 s
            // block after trouble and the 10 s gap since the last change must also both have
            // passed.
            if (c.NeedTicks >= 2 && now >= c.NoRaiseUntil && now - c.LastChange >= MinBetweenChanges && c.Max < Ceiling)
            {
                // Example: 262144 becomes 327680, then 409600, then 512000. The next step is cut
                // from 640000 to the 524288 ceiling.
                int next = Math.Min(Ceiling, (int)(c.Max * StepFactor));
                if (next > c.Max && Apply(c, KeyMax, next))
                {
                    c.Changed = true;
                    c.LastChange = now;
                    c.NeedTicks = 0;
                    _ups++;
                }
            }
        }

        // One step up towards the starting values: first the minimum back up to
        // the game's value, then the maximum up to the starting capacity, each by
        // the same 25 % step as a raise uses.
        private static void RecoverConn(Conn c, float now)
        {
            bool done = false;
            if (c.Min < _baseline)
            {
                // Math.Ceiling keeps each step moving upward even for small values. The cap at the
                // target makes the last step land exactly on it.
                int next = Math.Min(_baseline, (int)Math.Ceiling(c.Min * StepFactor));
                done = next > c.Min && Apply(c, KeyMin, next);
            }
            else if (c.Max < StartMax)
            {
                int next = Math.Min(StartMax, (int)Math.Ceiling(c.Max * StepFactor));
                done = next > c.Max && Apply(c, KeyMax, next);
            }
            // GoodSince is restarted, so the next recovery step needs another 30 s of good
            // quality.
            if (done) { c.LastChange = now; c.GoodSince = now; _ups++; }
        }

        // One step down: first the maximum back towards the game's value, then
        // the minimum towards the floor, each by the same 25 % step as a raise
        // uses.
        private static void LowerConn(Conn c, float now)
        {
            if (c.Max > _baseline)
            {
                // Example: a maximum of 524288 drops to 419430, then 335544, and so on until it
                // reaches the game's value. Only then does the minimum start to fall.
                int next = Math.Max(_baseline, (int)(c.Max / StepFactor));
                if (next < c.Max && Apply(c, KeyMax, next))
                {
                    c.Changed = true;
                    c.LastChange = now;
                    _downs++;
                }
                return;
            }
            if (c.Min > Floor)
            {
                // The minimum can go below the game's value, down to Floor. While it is below,
                // QueueOf gives the game's queue, and Evaluate only recovers, never raises.
                int next = Math.Max(Floor, (int)(c.Min / StepFactor));
                if (next < c.Min && Apply(c, KeyMin, next))
                {
                    c.Changed = true;
                    c.LastChange = now;
                    _downs++;
                }
            }
        }

        private static bool Apply(Conn c, int key, int value)
        {
            string err;
            if (SetValue(key, ScopeConnection, c.Scope, value, out err))
            {
                if (key == KeyMax) c.Max = value; else c.Min = value;
                return true;
            }
            c.Broken = true;
            // At most three such warnings are written for as long as the process runs, because the
            // counter is never reset.
            if (_brokenLogged++ < 3)
                Plugin.Warn("Connection: Steam send capacity of one connection stays as it is from now on: " + err);
            return false;
        }

        private static int _brokenLogged = 0;
        private static int _stamp = 0;

        // Put every changed connection back to the game's own values, when the
        // option goes off or the session ends.
        private static void RestoreConnections()
        {
            foreach (KeyValuePair<ISocket, Conn> kv in Conns)
            {
                Conn c = kv.Value;
                if (!c.Changed) continue;
                string err;
                // Only the limits that differ from the game's value are written, and a failed
                // minimum skips the maximum.
                bool ok = c.Min == _baseline || SetValue(KeyMin, ScopeConnection, c.Scope, _baseline, out err);
                ok = ok && (c.Max == _baseline || SetValue(KeyMax, ScopeConnection, c.Scope, _baseline, out err));
                if (!ok) Plugin.Warn("Connection: could not restore the Steam send rate of one connection.");
                c.Min = _baseline;
                c.Max = _baseline;
                c.Changed = false;
            }
        }

        private static void StepGlobal(ZNet z, List<ZNetPeer> peers, float now)
        {
            float worst = 2f;
            bool gap = false;
            int maxQueue = 0;
            float maxOut = 0f;
            int connected = 0;
            if (peers != null)
            for (int i = 0; i < peers.Count; i++)
            {
                ISocket s = peers[i] != null ? peers[i].m_socket : null;
                if (!IsSteamSocket(s)) continue;
                connected++;
                float localQuality = -1f, remoteQuality = -1f, outRate = 0f, inRate = 0f;
                int ping = 0;
                try { s.GetConnectionQuality(out localQuality, out remoteQuality, out ping, out outRate, out inRate); }
                catch { localQuality = -1f; remoteQuality = -1f; }
                // On a dedicated server the quality may have to be read through
                // the game server's status instead.
                if (localQuality < 0f || remoteQuality < 0f)
                {
                    int gsPing; float gsLocal, gsRemote, gsOut;
                    if (z.IsDedicated() && MonsterOwnership.TryGameServerStatus(s, out gsPing, out gsLocal, out gsRemote, out gsOut))
                    {
                        localQuality = gsLocal;
                        remoteQuality = gsRemote;
                        outRate = gsOut;
                    }
                }
                // A connection without a measured quality blocks raising the ceiling but not
                // lowering it.
                if (localQuality < 0f || remoteQuality < 0f) gap = true;
                else worst = Math.Min(worst, Math.Min(localQuality, remoteQuality));
                if (outRate > maxOut) maxOut = outRate;
                int q = s.GetSendQueueSize();
                if (q > maxQueue) maxQueue = q;
            }
            _lastWorst = worst > 1.5f ? -1f : worst;
            _lastQueue = maxQueue;
            _lastOut = maxOut;

            if (connected == 0) { if (_changed) Restore("no player connected"); _needTicks = 0; return; }
            if (_baseline == 0 && !ReadBaseline()) return;

            int cap = _changed ? _current : _baseline;

            // A bad measured quality on any connection, or a long backlog,
            // lowers the ceiling and blocks raising it for a while.
            if ((worst <= 1.5f && worst < QualityBad) || maxQueue > QueueTooLong)
            {
                _needTicks = 0;
                _noRaiseUntil = now + BlockAfterDrop;
                // Lowering only happens while the ceiling is raised. At the game's value, the
                // block on raising is the only effect.
                if (_changed && now - _lastChange >= MinLowerGap) Lower(now, cap);
                return;
            }

            // Raise the capacity only when the fastest connection actually uses
            // most of it while the queue stays mostly full, and every connection
            // has a measured quality nobody complains about.
            bool saturated = maxOut >= cap * UseShare && maxQueue >= Math.Max(QueueTooLong / 8, (int)(GlobalQueue() * 0.75f));
            bool ok = !gap && worst <= 1.5f && worst >= QualityGood;
            if (!saturated || !ok) { _needTicks = 0; return; }

            _needTicks++;
            if (_needTicks >= 2 && now >= _noRaiseUntil && now - _lastChange >= MinBetweenChanges && cap < Ceiling)
            {
                int next = Math.Min(Ceiling, (int)(cap * StepFactor));
                if (next > cap && SetMax(next))
                {
                    _current = next;
                    _changed = true;
                    _lastChange = now;
                    _ups++;
                    _needTicks = 0;
                }
            }
        }

        private static void Lower(float now, int cap)
        {
            // Example: a ceiling of 327680 comes down to 262144. A step that reaches the game's
            // value goes through Restore instead, which also clears the raised state.
            int next = Math.Max(_baseline, (int)(cap / StepFactor));
            if (next >= cap) return;
            if (next <= _baseline) { Restore("congestion"); return; }
            if (SetMax(next))
            {
                _current = next;
                _lastChange = now;
                _downs++;
            }
        }

        private static void Restore(string why)
        {
            if (_baseline > 0 && !SetMax(_baseline)) Plugin.Warn("Connection: could not restore the Steam send rate (" + why + ").");
            // Only a restore from a raised ceiling is counted as a lowering.
            if (_changed) _downs++;
            _changed = false;
            _current = 0;
            _needTicks = 0;
            // The restore counts as a change, so the 5 s and 10 s gaps start from it.
            _lastChange = UnityEngine.Time.unscaledTime;
        }

        private static void ResetSession(ZNet z)
        {
            _session = z;
            // The raise and lower counters are not reset here, so the report totals span sessions.
            _dead = false; _deadLogged = false;
            _baseline = 0; _current = 0; _changed = false;
            _needTicks = 0;
            _lastChange = -100f; _noRaiseUntil = 0f;
            _mode = Mode.Unknown;
            Conns.Clear();
            GoneKeys.Clear();
        }

        private static void Disable(string why)
        {
            // The feature stays off for the rest of this session only, since ResetSession clears
            // it. The warning is logged once per session.
            _dead = true;
            if (_deadLogged) return;
            _deadLogged = true;
            Plugin.Warn("Connection: Steam send capacity adjustment stays off: " + why);
        }

        private static bool ReadBaseline()
        {
            int min, max;
            if (!Bind() || !GetInt(KeyMin, out min) || !GetInt(KeyMax, out max))
            {
                Disable("the Steamworks configuration could not be read.");
                return false;
            }
            // Only an equal minimum and maximum between Floor and StartMax is taken as the game's
            // own setting.
            if (min != max || max < Floor || max > StartMax)
            {
                Disable("the send rate is already set by something else (minimum " + min + ", maximum " + max + ").");
                return false;
            }
            _baseline = max;
            return true;
        }

        private static bool SetMax(int value)
        {
            string err;
            if (SetValue(KeyMax, ScopeGlobal, IntPtr.Zero, value, out err)) return true;
            // A failed global write disables the whole feature for this session instead of
            // retrying every sample.
            Disable(err);
            return false;
        }

        // The Steamworks enums are looked up by type name and passed as boxed
        // enum values.
        private static Type _tValue, _tScope, _tData;
        private static MethodInfo _set, _get;
        private static bool _boundFor;
        private static bool _boundDedicated;

        private static bool SetValue(int key, int scopeType, IntPtr scopeObj, int value, out string error)
        {
            error = null;
            try
            {
                if (!Bind()) { error = "the Steamworks networking helper was not found."; return false; }
                // The value goes through a 4-byte native buffer, which is freed in finally even
                // when the call throws.
                IntPtr data = Marshal.AllocHGlobal(4);
                try
                {
                    Marshal.WriteInt32(data, value);
                    // The Steamworks enum types are only found at run time, so each argument is
                    // built with Enum.ToObject.
                    object r = _set.Invoke(null, new object[] { Enum.ToObject(_tValue, key), Enum.ToObject(_tScope, scopeType), scopeObj,
                        Enum.ToObject(_tData, 1) /* k_ESteamNetworkingConfig_Int32 */, data });
                    // Any result other than a true bool counts as refused.
                    bool ok = r is bool && (bool)r;
                    if (!ok) error = "Steam refused the new send rate.";
                    return ok;
                }
                finally { Marshal.FreeHGlobal(data); }
            }
            catch (Exception e) { error = "setting the send rate failed: " + e.Message; return false; }
        }

        private static bool GetInt(int key, out int value)
        {
            return GetIntAt(key, ScopeGlobal, IntPtr.Zero, out value);
        }

        private static bool GetIntAt(int key, int scopeType, IntPtr scopeObj, out int value)
        {
            value = 0;
            try
            {
                if (!Bind()) return false;
                // GetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType,
                //   IntPtr scopeObj, out ESteamNetworkingConfigDataType pOutDataType, IntPtr pResult,
                //   ref ulong cbResult)
                ParameterInfo[] ps = _get.GetParameters();
                // These checks guard against a GetConfigValue with another signature. A mismatch
                // reads as failure instead of a bad call.
                if (ps.Length != 6) return false;
                if (ps[5].ParameterType.GetElementType() != typeof(ulong)) return false;
                IntPtr data = Marshal.AllocHGlobal(4);
                try
                {
                    Marshal.WriteInt32(data, 0);
                    object[] args = { Enum.ToObject(_tValue, key), Enum.ToObject(_tScope, scopeType), scopeObj,
                        Activator.CreateInstance(ps[3].ParameterType.GetElementType()), data, (ulong)4 };
                    int r = Convert.ToInt32(_get.Invoke(null, args));
                    // Only a positive result counts as a value read.
                    if (r <= 0) return false;
                    value = Marshal.ReadInt32(data);
                    return true;
                }
                finally { Marshal.FreeHGlobal(data); }
            }
            catch { return false; }
        }

        // Binds Steamworks.SteamNetworkingUtils (dedicated: 
        // Steamworks.SteamGameServerNetworkingUtils), again whenever the kind of
        // session changes.
        private static bool Bind()
        {
            ZNet z = ZNet.instance;
            bool wantDed;
            if (z != null) wantDed = z.IsDedicated();
            else if (_boundFor) wantDed = _boundDedicated;
            else return false;
            // A bind is reused only for the same kind of session. A switch between dedicated and
            // non-dedicated binds the other helper class.
            if (_boundFor && _boundDedicated == wantDed) return _set != null && _get != null;
            _boundFor = true; _boundDedicated = wantDed;
            // These are cleared first, so a failed lookup leaves both methods null and every later
            // call fails.
            _set = null; _get = null;
            try
            {
                Type t = AccessTools.TypeByName(wantDed ? "Steamworks.SteamGameServerNetworkingUtils" : "Steamworks.SteamNetworkingUtils");
                _tValue = AccessTools.TypeByName("Steamworks.ESteamNetworkingConfigValue");
                _tScope = AccessTools.TypeByName("Steamworks.ESteamNetworkingConfigScope");
                _tData = AccessTools.TypeByName("Steamworks.ESteamNetworkingConfigDataType");
                if (t == null || _tValue == null || _tScope == null || _tData == null) return false;
                _set = t.GetMethod("SetConfigValue", BindingFlags.Public | BindingFlags.Static);
                _get = t.GetMethod("GetConfigValue", BindingFlags.Public | BindingFlags.Static);
            }
            catch { _set = null; _get = null; }
            return _set != null && _get != null;
        }

        internal static int State
        {
            get
            {
                // 0 off, 1 active, 2 on but unused (no session / other transport / not possible).
                if (!Cfg.NetCapacity.Value) return 0;
                return ZNet.instance == null || _dead || ConnectionInfo.CurrentBackend() != ConnectionInfo.Backend.Steamworks ? 2 : 1;
            }
        }
        internal static int Connections { get { return Conns.Count; } }

        internal static string ReportLine()
        {
            string s;
            if (!Cfg.NetCapacity.Value) s = "off";
            else if (ZNet.instance == null) s = "on (no session)";
            else if (ConnectionInfo.CurrentBackend() != ConnectionInfo.Backend.Steamworks) s = "on, not used (not Steamworks)";
            else if (_dead) s = "on, idle (unavailable or controlled by something else)";
            else s = "on";
            string cap;
            if (_mode == Mode.PerConnection)
            {
                string list = "";
                foreach (KeyValuePair<ISocket, Conn> kv in Conns)
                {
                    Conn c = kv.Value;
                    list += (c.Broken ? "unmanaged" : (c.Min / 1024) + "-" + (c.Max / 1024) + " q" + (QueueOf(c) / 1024)) + "; ";
                }
                cap = "per connection, " + Conns.Count + " connection(s) [min-max KB/s: " + (list.Length > 0 ? list.TrimEnd(' ', ';') : "none") + "] (game value "
                    + (_baseline / 1024) + " KB/s, starts at " + (StartMax / 1024) + ")";
            }
            else if (_baseline > 0) cap = "global ceiling " + ((_changed ? _current : _baseline) / 1024) + " KB/s (game value " + (_baseline / 1024) + " KB/s)";
            else cap = "ceiling not read yet";
            string last = _lastWorst >= 0f
                ? "last check: worst quality " + _lastWorst.ToString("0.00") + ", largest queue " + _lastQueue + " B, fastest sender " + (int)(_lastOut / 1024f) + " KB/s"
                : "last check: none";
            return "steam send: " + s + "; " + cap + "; raised " + _ups + "x, lowered/restored " + _downs + "x; " + last;
        }

        // The ZDOMan.SendZDOs queue limit for a socket: larger while the
        // capacity is raised for that connection, the game's value otherwise.
        internal static int QueueLimit(ISocket s)
        {
            if (!Cfg.NetCapacity.Value || _dead || (object)s == null || !IsSteamSocket(s)) return GameQueue;
            if (_mode == Mode.PerConnection)
            {
                Conn c;
                return Conns.TryGetValue(s, out c) ? QueueOf(c) : GameQueue;
            }
            // Until the mode is decided, the game's queue is used.
            return _mode == Mode.Global ? GlobalQueue() : GameQueue;
        }

        // One connection's own queue limit (bytes): a tenth of its own maximum
        // rate, kept between the game's value and MaxQueue.
        private static int QueueOf(Conn c)
        {
            if (c == null || c.Broken || _baseline <= 0) return GameQueue;
            // A minimum below the game's value means the connection has been lowered, so the queue
            // goes back to the game's limit.
            if (c.Min < _baseline || c.Max <= _baseline) return GameQueue;
            // Example: a maximum of 262144 gives a queue of 26214 bytes, while 524288 would give
            // 52428, capped at 51200.
            return Math.Max(GameQueue, Math.Min(MaxQueue, c.Max / 10));
        }

        // Same scaling for the global ceiling, used when the per-connection
        // control is not available.
        private static int GlobalQueue()
        {
            if (!_changed || _current <= _baseline) return GameQueue;
            // Example: a ceiling of 327680 gives 32768 bytes.
            return Math.Max(GameQueue, Math.Min(MaxQueue, _current / 10));
        }

        // The queue limit for a ZDO peer, for the transpiler below: its own
        // socket's limit, or the game's when the socket has none or the
        // feature is off. The field is looked up once.
        internal static int QueueLimitFor(object zdoPeer)
        {
            try
            {
                if (zdoPeer == null || !Cfg.NetCapacity.Value) return GameQueue;
                // The field is taken from the type of the first ZDO peer seen and reused for all
                // later ones.
                if (_fZdoPeerNet == null) _fZdoPeerNet = AccessTools.Field(zdoPeer.GetType(), "m_peer");
                ZNetPeer peer = _fZdoPeerNet != null ? _fZdoPeerNet.GetValue(zdoPeer) as ZNetPeer : null;
                return peer != null ? QueueLimit(peer.m_socket) : GameQueue;
            }
            catch { return GameQueue; }
        }

        private static FieldInfo _fZdoPeerNet = null;
    }

    // The ZDOMan.SendZDOs queue limit per recipient: the game's fixed limit is
    // replaced by NetSteam.QueueLimitFor for the peer being sent to. When the
    // limit is not found exactly twice, the method is left unchanged.
    [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
    internal static class NetQueuePatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            MethodInfo getter = AccessTools.Method(typeof(NetSteam), nameof(NetSteam.QueueLimitFor));
            int hits = 0;
            for (int i = 0; i < list.Count; i++)
            {
                // The limit is matched as ldc.i4 with 10240 because that value does not fit the
                // short ldc.i4.s form. Each match becomes ldarg.1 plus a call to QueueLimitFor, so
                // the instruction count grows by exactly one per match.
                if (list[i].opcode != OpCodes.Ldc_I4 || !(list[i].operand is int) || (int)list[i].operand != 10240)
                    continue;
                // argument 1 is the ZDO peer the data goes to
                CodeInstruction dup = new CodeInstruction(OpCodes.Ldarg_1);
                // Labels move to the inserted ldarg.1, so a branch that targeted the constant
                // still loads the peer before the call.
                dup.labels.AddRange(list[i].labels);
                list[i] = new CodeInstruction(OpCodes.Call, getter);
                list.Insert(i, dup);
                // Skips the call just written so it is not examined again.
                i++;
                hits++;
            }
            // Exactly two sites are expected. Any other count returns the original instructions,
            // because the copied list has already been altered.
            if (hits != 2)
            {
                Plugin.Warn("Connection: the game's world-data queue was not recognised (" + hits + " matches); adaptive send capacity keeps the game's queue.");
                return instructions;
            }
            return list;
        }
    }
}
