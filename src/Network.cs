using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Adaptive Steam send capacity. Each Steam connection starts at a maximum send rate of
    // 256 KB/s and is raised step by step, up to 512 KB/s, while its connection quality is very
    // good and the send rate is used up. It is lowered again when quality drops or the send
    // queue grows, and moved back towards the game's value once quality stays good. The
    // world-data send queue cap follows the raised rate. If per connection control cannot be
    // proven, one global ceiling for every connection is used instead. When the setting is off,
    // Steamworks is unavailable, the send rate is already set by something else, or no Steam
    // connection is open, the game's own values stay.
    internal static class NetSteam
    {
        private const int KeyMin = 10; // SendRateMin, in bytes per second
        private const int KeyMax = 11; // SendRateMax, in bytes per second
        private const int ScopeGlobal = 1;
        private const int ScopeConnection = 4;
        private const int Ceiling = 512 * 1024;
        private const int StartMax = 256 * 1024;
        private const int Floor = 64 * 1024;
        private const float StepFactor = 1.25f;
        private const float Interval = 2.0f;
        private const float UseShare = 0.85f; // recent peak sending needs reaching before a raise
        private const int GameQueue = 10240; // the game's queue cap when nothing is raised
        private const int MaxQueue = 50 * 1024; // the queue cap never goes above this
        private const int QueueTooLong = 64 * 1024; // a queue this long means the send rate is lacking
        private const float QualityGood = 0.98f;
        private const float QualityBad = 0.95f;
        private const float QualitySevere = 0.85f; // quality this low, or a very long queue, lowers at once
        private const float MinBetweenChanges = 10.0f;
        private const float BlockAfterDrop = 30.0f; // no raising until this long after a trouble sign
        private const float MinLowerGap = 5.0f;
        private const float RecoverSeconds = 30.0f; // quality this good, for this long, steps back towards the game's value
        private const float SlowShare = 0.50f;
        private const int SlowTicksNeeded = 3;

        private static float _nextAt;
        private static ZNet _session;
        private static bool _dead;
        private static bool _deadLogged;

        // Global fallback: one ceiling for every connection.
        private static int _baseline;     // game's shared send rate; 0 = not read yet
        private static int _current;      // ceiling applied right now, 0 = none
        private static bool _changed;
        private static int _needTicks;

        // Per connection.
        private static readonly Dictionary<ISocket, Conn> Conns = new Dictionary<ISocket, Conn>();
        private static readonly List<ISocket> GoneKeys = new List<ISocket>();
        private static float _lastChange = -100f;
        private static float _noRaiseUntil;

        private static int _ups, _downs;
        private static int _lastQueue;
        private static float _lastOut;
        private static float _lastWorst = -1;
        private static int _stamp;
        private static int _brokenLogged;

        private static bool _boundFor;
        private static bool _boundDedicated;
        private static Type _tValue, _tScope, _tData;
        private static MethodInfo _set, _get;

        private static bool _handleLooked;
        private static FieldInfo _fCon, _fConInner;
        private static FieldInfo _fZdoPeerNet;

        private static Mode _mode = Mode.Unknown;

        private sealed class Conn
        {
            internal ISocket Sock;
            internal IntPtr Scope;
            internal int Min, Max;
            internal bool Changed;
            internal bool Started;
            internal bool Broken;
            internal int NeedTicks, BadTicks, SlowTicks;
            internal float LastChange = -100f;
            internal float NoRaiseUntil;
            internal float GoodSince = -1;
            internal float LastQuality = -1;
            internal int Stamp;
            internal float LastOut;
            internal int LastQueue;
        }

        private enum Mode { Unknown, PerConnection, Global }

        internal static void Step()
        {
            bool want = Cfg.NetCapacity.Value;
            ZNet z = ZNet.instance;
            bool sessionGone = z == null || z != _session;

            // The global ceiling and the per connection values are restored while _session still
            // names the ended session. Only after that can ResetSession wipe _baseline and the
            // connection map.
            if (_changed && (!want || sessionGone))
            {
                Restore("option off or session ended");
                if (!want || z == null) return;
            }

            if (Conns.Count > 0 && (!want || sessionGone))
            {
                // Connection handles belong to _session. They are written back only while that
                // session is still the live one, and are just forgotten once it has gone.
                if (z != null && z == _session) RestoreConnections();
                Conns.Clear();
                if (!want || z == null) return;
            }

            if (!want) return;

            float now = Time.unscaledTime;
            // Everything below runs at most once per Interval, which is 2 seconds, on unscaled
            // time, so pausing or time scaling does not stall it.
            if (now < _nextAt) return;
            _nextAt = now + Interval;

            ZNet s = ZNet.instance;
            if (s == null) { ResetSession(null); return; }
            if (s != _session) ResetSession(s);
            if (_dead) return;
            if (ConnectionInfo.CurrentBackend() != ConnectionInfo.Backend.Steamworks) return;

            List<ZNetPeer> peers = s.GetPeers();
            // The mode stays Unknown, and nothing is changed, until a Steam peer exists and the
            // game's baseline has been read.
            if (_mode == Mode.Unknown && !DecideMode(peers)) return;

            bool perConnection = _mode == Mode.PerConnection;
            if (perConnection) StepPerConnection(s, peers, now);
            else StepGlobal(s, peers, now);
        }

        private static bool IsSteamSocket(ISocket s)
        {
            return s != null && ((object)s).GetType().Name == "ZSteamSocket";
        }

        // The send rate limits of one socket in KB/s and the adaptive state of its connection
        // (0 game value, 1 adjusted, 2 global ceiling raised, 3 unmanaged).
        internal static bool TryLimits(ISocket s, out int minKb, out int maxKb, out int state)
        {
            // Defaults for non-Steam sockets. A Steam socket falls back to 150 as well when the
            // baseline has not been read.
            minKb = 150; maxKb = 150; state = 0;
            if (!IsSteamSocket(s)) return false;

            int baselineKb = _baseline > 0 ? _baseline / 1024 : 150;
            minKb = baselineKb;
            maxKb = baselineKb;
            if (!Cfg.NetCapacity.Value || _dead) return true;

            if (_mode == Mode.PerConnection)
            {
                Conn c;
                if (!Conns.TryGetValue(s, out c)) return true;
                if (c.Broken) { state = 3; return true; }
                minKb = c.Min / 1024;
                maxKb = c.Max / 1024;
                // A value of 0 means both limits equal the game's value, even if they were changed
                // and later recovered.
                state = c.Min == _baseline && c.Max == _baseline ? 0 : 1;
                return true;
            }

            if (_mode == Mode.Global && _changed)
            {
                maxKb = _current / 1024;
                state = 2;
            }

            return true;
        }

        private static bool DecideMode(List<ZNetPeer> peers)
        {
            ISocket ex = null;
            if (peers != null)
            {
                for (int i = 0; i < peers.Count; i++)
                {
                    ISocket sk = peers[i] != null ? peers[i].m_socket : null;
                    if (IsSteamSocket(sk)) { ex = sk; break; }
                }
            }
            if (ex == null) return false; // decided on a later pass, once a Steam player is connected
            // The baseline is read before probing. NewConn and every later comparison measure
            // against it.
            if (_baseline == 0 && !ReadBaseline()) return false;

            _mode = ProbePerConnection(ex) ? Mode.PerConnection : Mode.Global;
            Plugin.Log("Connection: Steam send capacity mode = " +
                       (_mode == Mode.PerConnection
                            ? "per connection (each player has its own limits)"
                            : "global (per-connection control could not be proven; one ceiling for every connection)"));
            return true;
        }

        // Per connection control only counts if it can be proven on this connection: the
        // maximum send rate must be readable and writable in the connection scope, and the
        // written value must read back exactly. The value is written back unchanged, so nothing
        // is left different.
        private static bool ProbePerConnection(ISocket s)
        {
            try
            {
                IntPtr handle;
                int before = 0, after = 0;
                if (!TryHandle(s, out handle)) return false;
                // A maximum of zero or less is treated as unreadable. The same value is then
                // written back, so the probe leaves the rate unchanged.
                if (!GetIntAt(KeyMax, ScopeConnection, handle, out before) || before <= 0) return false;
                string error;
                if (!SetValue(KeyMax, ScopeConnection, handle, before, out error)) return false;
                if (!GetIntAt(KeyMax, ScopeConnection, handle, out after) || after != before) return false;
                return true;
            }
            catch { return false; }
        }

        // The connection's own Steamworks handle. The game stores it in the transport socket
        // (its field holds a connection handle struct); the field is found by its type name.
        private static bool TryHandle(ISocket s, out IntPtr scope)
        {
            scope = IntPtr.Zero;
            if (s == null) return false;
            if (!_handleLooked)
            {
                // Set before the lookup so a failed lookup is never retried. From then on, every
                // connection reports no handle.
                _handleLooked = true;
                try
                {
                    Type t = ((object)s).GetType();
                    _fCon = AccessTools.Field(t, "m_con");
                    if (_fCon != null && _fCon.FieldType.Name != "HSteamNetConnection") _fCon = null;
                    if (_fCon == null)
                    {
                        FieldInfo[] all = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        for (int i = 0; i < all.Length; i++)
                            if (all[i].FieldType.Name == "HSteamNetConnection") { _fCon = all[i]; break; }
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
                object inner = _fCon.GetValue(s);
                if (inner == null) return false;
                uint h = Convert.ToUInt32(_fConInner.GetValue(inner));
                // A zero handle means no live Steam connection, so it is rejected and not used as
                // a scope.
                if (h == 0) return false;
                scope = new IntPtr(h);
                return true;
            }
            catch { return false; }
        }

        private static void StepPerConnection(ZNet z, List<ZNetPeer> peers, float now)
        {
            _stamp++;
            int steam = 0;
            float worst = 2.0f, out_ = 0, queue = 0;
            if (peers != null)
            {
                for (int i = 0; i < peers.Count; i++)
                {
                    ISocket sk = peers[i] != null ? peers[i].m_socket : null;
                    if (!IsSteamSocket(sk)) continue;
                    steam++;

                    Conn c;
                    // A connection is read once, the first time it is seen. Broken entries stay in
                    // the map so they are not re-read or re-warned on every pass.
                    if (!Conns.TryGetValue(sk, out c)) { c = NewConn(sk); Conns[sk] = c; }
                    c.Stamp = _stamp;
                    Evaluate(c, z, now);

                    if (c.LastQuality >= 0)
                        worst = Math.Min(worst, c.LastQuality);
                    if (c.LastQueue > queue) queue = c.LastQueue;
                    if (c.LastOut > out_) out_ = c.LastOut;
                }
            }

            // 2.0 is a sentinel above any real quality. A value still above 1.5 means no
            // connection reported quality on this pass.
            _lastWorst = worst <= 1.5f ? worst : -1;
            _lastQueue = (int)queue;
            _lastOut = out_;

            // Remove anyone who disconnected.
            GoneKeys.Clear();
            foreach (KeyValuePair<ISocket, Conn> kv in Conns)
                if (kv.Value.Stamp != _stamp) GoneKeys.Add(kv.Key);
            for (int i = 0; i < GoneKeys.Count; i++) Conns.Remove(GoneKeys[i]);
            GoneKeys.Clear();
        }

        // Reads the connection's own minimum and maximum send rate now; if either already differs
        // from the game's value, something outside of Ultimate QOL set it and it stays as is.
        private static Conn NewConn(ISocket s)
        {
            Conn c = new Conn();
            c.Sock = s;
            c.Min = _baseline;
            c.Max = _baseline;
            IntPtr handle;
            int min = 0, max = 0;
            if (!TryHandle(s, out handle) || !GetIntAt(KeyMin, ScopeConnection, handle, out min) ||
                !GetIntAt(KeyMax, ScopeConnection, handle, out max))
            {
                c.Broken = true;
                Plugin.Warn("Connection: the Steam send capacity of one connection cannot be read; that connection stays as the game set it.");
            }
            else
            {
                c.Scope = handle;
                // The connection's own values must equal the shared baseline. A differing value is
                // left alone for the whole connection lifetime.
                if (min != _baseline || max != _baseline)
                {
                    c.Broken = true;
                    Plugin.Warn("Connection: one connection already has its own send rate (minimum " + min + ", maximum " + max + "); Ultimate QOL leaves it alone.");
                }
            }
            return c;
        }

        private static void Evaluate(Conn c, ZNet z, float now)
        {
            if (c.Broken) return;
            ISocket s = c.Sock;
            float quality = -1f, ping = -1f, out_ = 0, inRate = 0;
            int queue = 0;
            try { s.GetConnectionQuality(out quality, out ping, out queue, out out_, out inRate); }
            catch { quality = -1f; ping = -1f; }

            // On a dedicated server the socket may not report the quality; then the game
            // server's own status of that connection is used.
            if ((quality < 0 || ping < 0) && z.IsDedicated())
            {
                int st; float gq, gp, go;
                if (MonsterOwnership.TryGameServerStatus(s, out st, out gq, out gp, out go)) { quality = gq; ping = gp; out_ = go; }
            }
            bool good = quality >= 0 && ping >= 0;
            // Quality and ping are both read as scores where lower is worse, so the smaller one
            // decides.
            float worst = good ? Math.Min(quality, ping) : -1f;
            queue = s.GetSendQueueSize();
            c.LastQuality = worst;
            c.LastQueue = queue;
            c.LastOut = out_;

            if (!c.Started)
            {
                c.Started = true;
                // The first pass lifts the maximum to StartMax (256 KB/s) right away, unless
                // quality is already under QualityBad.
                if (!(good && worst < QualityBad) && StartMax > c.Max)
                {
                    if (!Apply(c, KeyMax, StartMax)) return;
                    c.Changed = true;
                    c.LastChange = now;
                    _ups++;
                }
            }

            // bad, meaning severe quality or a queue over 128 KB, allows a lowering on the first
            // pass. worse needs two passes in a row.
            bool bad = good && worst < QualitySevere || queue > QueueTooLong * 2;
            bool worse = good && worst < QualityBad || queue > QueueTooLong;
            // Example: with Max 320 KB/s the queue cap is 32768, so slowAt is 24576. At the game's
            // value the cap is 10240, and slowAt floors at 8192.
            int slowAt = Math.Max(8192, (int)(QueueOf(c) * 0.75f));
            // A queue near its cap that sends under half of Max means the receiver or link drains
            // too slowly, whatever the quality reads.
            bool drained = queue >= slowAt && out_ > 0 && out_ < c.Max * SlowShare;
            c.SlowTicks = drained ? c.SlowTicks + 1 : 0;
            if (c.SlowTicks >= SlowTicksNeeded) worse = true; // a full queue draining slowly for several passes
            c.BadTicks = worse ? c.BadTicks + 1 : 0;

            if (worse)
            {
                c.NeedTicks = 0;
                c.GoodSince = -1;
                // Any trouble sign blocks raising for 30 s and restarts the good-quality timer.
                c.NoRaiseUntil = now + BlockAfterDrop;
                if ((bad || c.BadTicks >= 2) && now - c.LastChange >= MinLowerGap)
                    LowerConn(c, now);
                return;
            }

            bool wayGood = good && worst >= QualityGood;
            if (wayGood)
            {
                if (c.GoodSince < 0) c.GoodSince = now;
            }
            else c.GoodSince = -1;

            // True when the limits sit below the starting values, which only happens after a
            // lowering. Such a connection only recovers step by step and is not raised above
            // StartMax until it is back.
            bool raised = c.Min < _baseline || c.Max < StartMax;
            if (raised)
            {
                c.NeedTicks = 0;
                if (wayGood && now - c.GoodSince >= RecoverSeconds && now >= c.NoRaiseUntil &&
                    now - c.LastChange >= MinBetweenChanges)
                    RecoverConn(c, now);
                return;
            }

            // A raise needs real demand: recent peak sending at 85 % of Max and a queue at least
            // three quarters of its cap.
            bool usingIt = out_ >= c.Max * UseShare && queue >= slowAt;
            if (!usingIt || !wayGood) { c.NeedTicks = 0; return; }
            c.NeedTicks++;
            // Two qualifying passes in a row are needed. With a 2 s interval that is at least
            // about 4 s of demand, and at least 10 s since the last change.
            if (c.NeedTicks >= 2 && now >= c.NoRaiseUntil && now - c.LastChange >= MinBetweenChanges && c.Max < Ceiling)
            {
                // Steps from 256 KB/s: 320, 400, 500, then capped at 512.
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

        internal static int QueueLimit(ISocket s)
        {
            if (!Cfg.NetCapacity.Value || _dead || s == null || !IsSteamSocket(s)) return GameQueue;
            if (_mode == Mode.PerConnection)
            {
                Conn c;
                return Conns.TryGetValue(s, out c) ? QueueOf(c) : GameQueue;
            }
            return _mode == Mode.Global ? GlobalQueue() : GameQueue;
        }

        // The queue cap allowed to commit to one peer this pass; the game commits until it has
        // reached whatever is returned, so it decides how much sending one pass can do.
        internal static int QueueLimitFor(object zdoPeer)
        {
            try
            {
                if (zdoPeer == null || !Cfg.NetCapacity.Value) return GameQueue;
                // The field is looked up from the first peer's type and cached. Every later peer
                // is assumed to be of the same type.
                if (_fZdoPeerNet == null)
                    _fZdoPeerNet = AccessTools.Field(zdoPeer.GetType(), "m_peer");
                ZNetPeer p = _fZdoPeerNet != null ? _fZdoPeerNet.GetValue(zdoPeer) as ZNetPeer : null;
                // Unknown peers and sockets that are not Steam get the game's 10240.
                return p != null ? NetSteam.QueueLimit(p.m_socket) : GameQueue;
            }
            catch { return GameQueue; }
        }

        // World-data send queue cap for this connection on this pass: a tenth of its raised
        // maximum, between the game's value and 50 KB.
        private static int QueueOf(Conn c)
        {
            if (c == null || c.Broken || _baseline <= 0) return GameQueue;
            // The queue grows only while the maximum is above the game's value and the minimum has
            // not been lowered.
            if (c.Min < _baseline || c.Max <= _baseline) return GameQueue;
            // Example: Max 400 KB/s gives 40960, while 512 KB/s would give 52428 and is capped at
            // 51200.
            return Math.Max(GameQueue, Math.Min(MaxQueue, c.Max / 10));
        }

        private static void LowerConn(Conn c, float now)
        {
            // The maximum goes down to the game's value first, then the minimum down to the floor.
            if (c.Max > _baseline)
            {
                // Example: 512 KB/s / 1.25 gives 419430 bytes/s, truncated. The maximum never
                // drops below the game's value.
                int next = Math.Max(_baseline, (int)(c.Max / StepFactor));
                if (next < c.Max && Apply(c, KeyMax, next))
                {
                    c.Changed = true; c.LastChange = now; _downs++;
                }
            }
            else if (c.Min > Floor)
            {
                // The minimum is lowered only once the maximum is at the game's value, and it
                // never goes under Floor (64 KB/s).
                int next = Math.Max(Floor, (int)(c.Min / StepFactor));
                if (next < c.Min && Apply(c, KeyMin, next))
                {
                    c.Changed = true; c.LastChange = now; _downs++;
                }
            }
        }

        // Quality stays very good for a while: move one step back up. The minimum goes back
        // to the game's value first, then the maximum to its starting value.
        private static void RecoverConn(Conn c, float now)
        {
            bool ok = false;
            if (c.Min < _baseline)
            {
                // Rounding up keeps each step at least one byte, so recovery cannot stall on
                // truncation and ends exactly at the cap.
                int next = Math.Min(_baseline, (int)Math.Ceiling(c.Min * StepFactor));
                ok = next > c.Min && Apply(c, KeyMin, next);
            }
            else if (c.Max < StartMax)
            {
                int next = Math.Min(StartMax, (int)Math.Ceiling(c.Max * StepFactor));
                ok = next > c.Max && Apply(c, KeyMax, next);
            }
            if (ok)
            {
                c.LastChange = now;
                // GoodSince restarts, so each further recovery step again needs 30 s of very good
                // quality.
                c.GoodSince = now;
                _ups++;
            }
        }

        private static bool Apply(Conn c, int key, int value)
        {
            string error;
            if (SetValue(key, ScopeConnection, c.Scope, value, out error))
            {
                if (key == KeyMax) c.Max = value; else c.Min = value;
                return true;
            }
            // One failed write stops all management of this connection. It is not retried, and
            // only the first three failures are logged.
            c.Broken = true;
            if (_brokenLogged++ < 3)
                Plugin.Warn("Connection: Steam send capacity of one connection stays as it is from now on: " + error);
            return false;
        }

        private static void RestoreConnections()
        {
            string error;
            foreach (KeyValuePair<ISocket, Conn> kv in Conns)
            {
                Conn c = kv.Value;
                if (!c.Changed) continue;
                // A value already at the baseline is not written. The tracked state is reset even
                // when a write fails, so no retry follows.
                bool ok = (c.Min == _baseline || SetValue(KeyMin, ScopeConnection, c.Scope, _baseline, out error)) &&
                          (c.Max == _baseline || SetValue(KeyMax, ScopeConnection, c.Scope, _baseline, out error));
                if (!ok) Plugin.Warn("Connection: could not restore the Steam send rate of one connection.");
                c.Min = _baseline;
                c.Max = _baseline;
                c.Changed = false;
            }
        }

        // One ceiling for every Steam connection, driven by the worst quality and the longest
        // queue among them.
        private static void StepGlobal(ZNet z, List<ZNetPeer> peers, float now)
        {
            // Fresh look at the link each pass, using the game's own reading of Steam's
            // connection quality, so problems in one player are not hidden by others.
            float worst = 2.0f;
            bool missing = false;
            int queue = 0;
            float out_ = 0;
            int steam = 0;
            if (peers != null)
            {
                for (int i = 0; i < peers.Count; i++)
                {
                    ISocket s = peers[i] != null ? peers[i].m_socket : null;
                    // Same type test as IsSteamSocket, done inline.
                    if (s == null || s.GetType().Name != "ZSteamSocket") continue;
                    steam++;
                    float quality = -1f, ping = -1f, outRate = 0, inRate = 0;
                    int q = 0;
                    try { s.GetConnectionQuality(out quality, out ping, out q, out outRate, out inRate); }
                    catch { quality = -1f; ping = -1f; }
                    if ((quality < 0 || ping < 0) && z.IsDedicated())
                    {
                        int gst; float gq, gp, go;
                        if (MonsterOwnership.TryGameServerStatus(s, out gst, out gq, out gp, out go))
                        { quality = gq; ping = gp; outRate = go; }
                    }
                    // A peer without a reading blocks raising through wayGood, but it does not by
                    // itself count as bad.
                    if (quality < 0 || ping < 0) missing = true;
                    else worst = Math.Min(worst, Math.Min(quality, ping));
                    if (outRate > out_) out_ = outRate;
                    int queue2 = s.GetSendQueueSize();
                    if (queue2 > queue) queue = queue2;
                }
            }
            _lastWorst = worst <= 1.5f ? worst : -1;
            _lastQueue = queue;
            _lastOut = out_;

            if (steam == 0)
            {
                if (_changed) Restore("no player connected");
                _needTicks = 0;
                return;
            }
            if (_baseline == 0 && !ReadBaseline()) return;
            // cap is the ceiling in force now: the raised one, or the game's value when nothing is
            // raised.
            int cap = _changed ? _current : _baseline;

            bool bad = worst <= 1.5f && worst < QualityBad ||
                       queue > QueueTooLong;
            if (bad)
            {
                _needTicks = 0;
                // Matches BlockAfterDrop. The 5 s below matches MinLowerGap.
                _noRaiseUntil = now + 30f;
                if (_changed && now - _lastChange >= 5f)
                    Lower(now, cap);
                return;
            }

            // Raise only while the link is being used up: recent peak sending at least the
            // use share of the cap, with the queue at least three quarters full, and stable quality.
            bool usingIt = out_ >= cap * UseShare && queue >= Math.Max(8192, (int)(GlobalQueue() * 0.75f));
            bool wayGood = !missing && worst <= 1.5f && worst >= QualityGood;
            if (!usingIt || !wayGood) { _needTicks = 0; return; }

            _needTicks++;
            bool canRaise = _needTicks >= 2 && now >= _noRaiseUntil &&
                            now - _lastChange >= MinBetweenChanges && cap < Ceiling;
            if (canRaise)
            {
                int next = Math.Min(Ceiling, (int)(cap * StepFactor));
                if (next > cap && SetMax(next))
                {
                    _current = next; _changed = true; _lastChange = now; _ups++; _needTicks = 0;
                }
            }
        }

        private static void Lower(float now, int cap)
        {
            int next = Math.Max(_baseline, (int)(cap / StepFactor));
            if (next >= cap) return;
            // Reaching the baseline goes through Restore, so the changed state and _current are
            // cleared together.
            if (next <= _baseline) { Restore("congestion"); return; }
            if (SetMax(next))
            {
                _current = next; _lastChange = now; _downs++;
            }
        }

        private static void Restore(string why)
        {
            // Restore writes the baseline even when nothing was raised. A failed write inside
            // SetMax also turns adjustment off for the session.
            if (_baseline > 0 && !SetMax(_baseline))
                Plugin.Warn("Connection: could not restore the Steam send rate (" + why + ").");
            if (_changed) _downs++;
            _changed = false;
            _current = 0;
            _needTicks = 0;
            // Counts as a change, so a new raise must wait MinBetweenChanges after a restore.
            _lastChange = Time.unscaledTime;
        }

        // World-data send queue cap under the global ceiling: a tenth of the raised ceiling,
        // between the game's value and 50 KB.
        private static int GlobalQueue()
        {
            if (!_changed || _current <= _baseline) return GameQueue;
            return Math.Max(GameQueue, Math.Min(MaxQueue, _current / 10));
        }

        private static void ResetSession(ZNet z)
        {
            _session = z;
            // A new session gets a fresh chance. A previous Disable does not carry over.
            _dead = false;
            _deadLogged = false;
            _baseline = 0;
            _current = 0;
            _changed = false;
            _needTicks = 0;
            _lastChange = -100f;
            _noRaiseUntil = 0;
            _mode = Mode.Unknown;
            Conns.Clear();
            GoneKeys.Clear();
        }

        private static void Disable(string why)
        {
            _dead = true;
            if (_deadLogged) return;
            _deadLogged = true;
            Plugin.Warn("Connection: Steam send capacity adjustment stays off: " + why);
        }

        // The game's shared send rate; minimum and maximum must be equal and lie between the
        // floor and the starting maximum.
        private static bool ReadBaseline()
        {
            int min, max;
            if (!Bind() || !GetInt(KeyMin, out min) || !GetInt(KeyMax, out max))
            {
                Disable("the Steamworks configuration could not be read.");
                return false;
            }
            // An unequal pair, or a value outside 64 to 256 KB/s, is taken to mean something else
            // set the rate, and adjustment stays off.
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
            string error;
            if (SetValue(KeyMax, ScopeGlobal, IntPtr.Zero, value, out error)) return true;
            Disable(error);
            return false;
        }

        // Sets one Steamworks configuration value through SteamNetworkingUtils (or
        // SteamGameServerNetworkingUtils on a dedicated server); scopeObj has to be the
        // connection handle for the connection scope and zero for the global one.
        private static bool SetValue(int key, int scopeType, IntPtr scopeObj, int value, out string error)
        {
            error = null;
            try
            {
                if (!Bind()) { error = "the Steamworks networking helper was not found."; return false; }
                IntPtr word = Marshal.AllocHGlobal(4);
                try
                {
                    Marshal.WriteInt32(word, value);
                    object ok = _set.Invoke(null, new object[]
                    {
                        Enum.ToObject(_tValue, key),
                        Enum.ToObject(_tScope, scopeType),
                        scopeObj,
                        Enum.ToObject(_tData, 1),
                        word
                    });
                    // Anything but a boxed true, null included, counts as refused.
                    bool done = ok is bool && (bool)ok;
                    if (!done) error = "Steam refused the new send rate.";
                    return done;
                }
                finally { Marshal.FreeHGlobal(word); }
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
                // The getter is used only if it takes six parameters and the last is a ref ulong
                // buffer size. Any other shape is treated as unreadable, not guessed at.
                ParameterInfo[] ps = _get.GetParameters();
                if (ps.Length != 6) return false;
                Type kind = ps[5].ParameterType.GetElementType();
                if (kind != typeof(ulong)) return false;

                IntPtr word = Marshal.AllocHGlobal(4);
                try
                {
                    // The 4-byte buffer is zeroed first, so a read that writes nothing still gives
                    // 0, not leftover memory.
                    Marshal.WriteInt32(word, 0);
                    object[] args = new object[]
                    {
                        Enum.ToObject(_tValue, key),
                        Enum.ToObject(_tScope, scopeType),
                        scopeObj,
                        Activator.CreateInstance(ps[3].ParameterType.GetElementType()),
                        word,
                        4UL
                    };
                    object used = _get.Invoke(null, args);
                    // The call's result is converted to int. A value of zero or less is taken as a
                    // failed read, and the buffer is ignored then.
                    if (Convert.ToInt32(used) <= 0) return false;
                    value = Marshal.ReadInt32(word);
                    return true;
                }
                finally { Marshal.FreeHGlobal(word); }
            }
            catch { return false; }
        }

        // Finds the Steamworks networking helper (the client's on a client, the game server's
        // on a dedicated server).
        private static bool Bind()
        {
            ZNet z = ZNet.instance;
            // With no session, the last binding's server/client choice is reused. Before any
            // binding has been made there is nothing to bind to.
            bool dedicated = z != null ? z.IsDedicated() : _boundDedicated;
            if (z == null && !_boundFor) return false;
            // A binding is redone only when the dedicated flag changes, because client and game
            // server use different helper types.
            if (_boundFor && _boundDedicated == dedicated) return _set != null && _get != null;

            _boundFor = true;
            _boundDedicated = dedicated;
            _set = null;
            _get = null;
            try
            {
                Type type = AccessTools.TypeByName(dedicated
                    ? "Steamworks.SteamGameServerNetworkingUtils"
                    : "Steamworks.SteamNetworkingUtils");
                _tValue = AccessTools.TypeByName("Steamworks.ESteamNetworkingConfigValue");
                _tScope = AccessTools.TypeByName("Steamworks.ESteamNetworkingConfigScope");
                _tData = AccessTools.TypeByName("Steamworks.ESteamNetworkingConfigDataType");
                if (type == null || _tValue == null || _tScope == null || _tData == null) return false;
                _set = type.GetMethod("SetConfigValue", BindingFlags.Static | BindingFlags.Public);
                _get = type.GetMethod("GetConfigValue", BindingFlags.Static | BindingFlags.Public);
            }
            catch { _set = null; _get = null; }
            return _set != null && _get != null;
        }

        internal static string ReportLine()
        {
            string state;
            if (!Cfg.NetCapacity.Value) state = "off";
            else if (ZNet.instance == null) state = "on (no session)";
            else if (ConnectionInfo.CurrentBackend() != ConnectionInfo.Backend.Steamworks) state = "on, not used (not Steamworks)";
            else if (_dead) state = "on, idle (unavailable or controlled by something else)";
            else state = "on";

            string detail;
            if (_mode == Mode.PerConnection)
            {
                string list = "";
                foreach (KeyValuePair<ISocket, Conn> kv in Conns)
                {
                    Conn c = kv.Value;
                    // Per entry this lists min-max in KB/s and the queue cap in KB, for example
                    // "256-320 q31".
                    list += (c.Broken ? "unmanaged" : (c.Min / 1024) + "-" + (c.Max / 1024) + " q" + (QueueOf(c) / 1024)) + "; ";
                }
                detail = "per connection, " + Conns.Count + " connection(s) [min-max KB/s: " +
                         (list.Length > 0 ? list.TrimEnd(' ', ';') : "none") + "] (game value " +
                         (_baseline / 1024) + " KB/s, starts at " + (StartMax / 1024) + ")";
            }
            else detail = _baseline > 0
                ? "global ceiling " + ((_changed ? _current : _baseline) / 1024) + " KB/s (game value " + (_baseline / 1024) + " KB/s)"
                : "ceiling not read yet";

            string link = _lastWorst >= 0
                ? "last check: worst quality " + _lastWorst.ToString("0.00") + ", largest queue " + _lastQueue + " B, fastest sender " + (int)(_lastOut / 1024) + " KB/s"
                : "last check: none";
            return "steam send: " + state + "; " + detail + "; raised " + _ups + "x, lowered/restored " + _downs + "x; " + link;
        }
    }

    // Replaces the game's fixed world-data send queue cap with the cap for each peer, so the
    // queue follows the adaptive send rate.
    [HarmonyPatch(typeof(ZDOMan), "SendZDOs")]
    internal static class NetQueuePatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            MethodInfo mm = AccessTools.Method(typeof(NetSteam), "QueueLimitFor");
            // Only the queue comparisons are changed, and only when the number of places found is
            // the two expected; otherwise every instruction stays as the game wrote it.
            int found = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].opcode != System.Reflection.Emit.OpCodes.Ldc_I4 ||
                    !(list[i].operand is int) || (int)(object)list[i].operand != 10240) continue;
                // The peer argument is loaded just before the call so that QueueLimitFor(peer)
                // leaves an int on the stack where the constant was. This assumes argument 1 of
                // SendZDOs is the peer.
                CodeInstruction arg = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1);
                // Labels move to the new first instruction, so any branch that targeted the
                // constant now runs the argument load as well. Without this the call would pop an
                // empty stack.
                arg.labels.AddRange(list[i].labels);
                list[i] = new CodeInstruction(System.Reflection.Emit.OpCodes.Call, mm);
                list.Insert(i, arg);
                // Skips over the new call. Without this the loop would revisit it, since the
                // insert shifted it to i + 1.
                i++;
                found++;
            }
            if (found != 2)
            {
                Plugin.Warn("Connection: the game's world-data queue was not recognised (" + found + " matches); adaptive send capacity keeps the game's queue.");
                // Returns the untouched input sequence, not the partly rewritten list, so a failed
                // match changes nothing.
                return instructions;
            }
            return list;
        }
    }
}
