/*
 * Balances ownership of ordinary wild monsters between players, on the machine that runs the
 * world. Every five seconds it samples each player's connection and reported performance and turns
 * them into a health score. When a player's health has stayed poor, it moves monsters that player
 * owns to a nearby player who has been healthy for a while. Step throttles and guards the work,
 * Tick drives BuildCandidates, CheckPastMoves and HandOver, and ChooseCandidate scores the takers.
 * All state lives in static collections shared by these methods, and it is wiped when the session
 * changes, the setting is switched off, or the feature disables itself.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL;

internal static class MonsterOwnership
{
    /// <summary>
    /// Per-player record kept across ticks in States, keyed by player id. It holds smoothed network
    /// readings, the latest performance report and the timers that decide trouble. Negative times
    /// and scores mean "not known yet".
    /// </summary>
    private sealed class PeerState
    {
        /// <summary>
        /// Exponential average of ping; -1 until the first positive ping arrives.
        /// </summary>
        internal float Ema = -1f;
        /// <summary>
        /// Average deviation of ping from Ema, updated with the same 0.30 weight.
        /// </summary>
        internal float Jitter;
        /// <summary>
        /// Worse of the local and remote connection quality, or -1 when unknown.
        /// </summary>
        internal float Quality = -1f;
        /// <summary>
        /// Seconds since the last ping on the player's RPC link; it grows while the link stalls.
        /// </summary>
        internal float Stall;
        /// <summary>
        /// BadSince, GoodSince and SevereSince mark when an unbroken run of that state began, and
        /// are -1 while not in it. One tick out of the state restarts the clock.
        /// </summary>
        internal float BadSince = -1f;
        internal float GoodSince = -1f;
        /// <summary>
        /// Last time StateOf touched this record; Prune drops records untouched for PerfStale
        /// seconds.
        /// </summary>
        internal float Seen;
        internal float Perf = -1f;
        /// <summary>
        /// Starts far in the past, so a record with no report counts as stale at once.
        /// </summary>
        internal float PerfAt = -1000f;
        internal int Fps;
        /// <summary>
        /// Last time monsters were handed to this player. For ReceiveGrace seconds afterwards,
        /// Judge leaves its performance score out when deciding trouble, so the load it just took
        /// cannot at once mark it bad.
        /// </summary>
        internal float ReceivedAt = -1000f;
        /// <summary>
        /// Combined health from 0 to 1, or -1 when there is neither network data nor a fresh
        /// performance score.
        /// </summary>
        internal float Health = -1f;
        internal bool Bad;
        internal bool Good;
        /// <summary>
        /// Bad for at least PersistSeconds; only such players give monsters away.
        /// </summary>
        internal bool Persistent;
        /// <summary>
        /// Persistent and either severe for PersistSeconds or stalled SevereStallSeconds. A severe
        /// owner also gives away monsters that have a target.
        /// </summary>
        internal bool Severe;
        internal float SevereSince = -1f;
    }

    private const float TickSeconds = 5f;
    private const float PersistSeconds = 10f;
    private const float HealthySeconds = 10f;
    private const float MinBetweenMoves = 30f;
    private const float CandidateRadius = 48f;

    /// <summary>
    /// Health thresholds on the 0 to 1 scale: below TroubleHealth is bad, below SevereHealth is
    /// severe, and at or above GoodHealth is good. A taker must beat the owner by at least MinGain.
    /// </summary>
    private const float TroubleHealth = 0.45f;
    private const float SevereHealth = 0.30f;
    private const float GoodHealth = 0.80f;
    private const float MinGain = 0.30f;
    private const float SevereStallSeconds = 8f;
    private const float ReceiveGrace = 30f;
    private const float PerfStale = 30f;

    /// <summary>
    /// Each tick moves at most MaxMovesPerTick monsters in all, and one taker gets at most
    /// MaxMovesPerCandidateTick of them. A taker already owning MaxLoad monsters near it gets none.
    /// </summary>
    private const int MaxMovesPerTick = 4;
    private const int MaxMovesPerCandidateTick = 3;
    private const int MaxLoad = 15;
    private const int MaxReverts = 5;
    private const int MaxFailures = 3;
    private const int MaxRemembered = 512;

    /// <summary>
    /// Cands is rebuilt each tick, and LastMove keeps a monster from being moved again within
    /// MinBetweenMoves. Verify holds moves waiting to be checked, the four ZDO lists are reused
    /// buffers for sector searches, and WildMonsterPrefab caches the per-prefab part of
    /// IsCommonWildMonster.
    /// </summary>
    private static readonly Dictionary<long, PeerState> States = [];
    private static readonly List<Candidate> Cands = new(16);
    private static readonly Dictionary<ZDOID, float> LastMove = [];
    private static readonly List<Pending> Verify = new(16);
    private static readonly List<ZDO> Near = new(512);
    private static readonly List<ZDO> Far = new(64);
    private static readonly List<ZDO> CountNear = new(512);
    private static readonly List<ZDO> CountFar = new(64);
    private static readonly Dictionary<int, bool> WildMonsterPrefab = [];
    private static readonly List<long> Gone = new(8);

    /// <summary>
    /// Zero at start, so the first Step after load ticks at once.
    /// </summary>
    private static float _nextAt;
    /// <summary>
    /// The session whose state is held; a different ZNet instance resets everything in Tick.
    /// </summary>
    private static ZNet _session;
    /// <summary>
    /// Set by Disable and cleared only by ResetSession, so a disabled feature stays off until a new
    /// session.
    /// </summary>
    private static bool _dead;
    private static bool _foreignChecked;
    private static bool _foreign;
    private static int _failures;
    private static int _reverts;

    /// <summary>
    /// Running totals shown by ReportLine; nothing here resets them.
    /// </summary>
    private static long _moved;
    private static long _movedSevere;
    private static long _revertedTotal;
    private static long _noCandidate;
    private static long _hasTarget;
    private static long _recently;
    private static long _notCaughtUp;
    private static long _loadFull;
    private static long _notBetter;
    private static long _movedPerf;
    private static int _troubleNow;
    private static int _lastCandidates;
    private static string _whyIdle = "";

    /// <summary>
    /// Reflection handles for the dedicated-server status read, looked up once. _gsBroken stays set
    /// for the life of the process once the lookup fails or reading throws MaxFailures times in a
    /// row.
    /// </summary>
    private static bool _gsLooked;
    private static bool _gsBroken;
    private static int _gsFailures;
    private static MethodInfo _gsGet;
    private static Type _gsStatus;
    private static Type _gsLane;
    private static FieldInfo _gsPing;
    private static FieldInfo _gsLocal;
    private static FieldInfo _gsRemote;
    private static FieldInfo _gsOut;
    private static FieldInfo _gsCon;

    /// <summary>
    /// Reflection handles HoldsState uses to see what a player already holds. _peerApiBroken, once
    /// set, is never cleared.
    /// </summary>
    private static bool _peerApiLooked;
    private static bool _peerApiBroken;
    private static MethodInfo _getPeer;
    private static FieldInfo _fZdos;
    private static FieldInfo _fOwnerRev;

    /// <summary>
    /// One player taking part in this tick. Load stays -1 until ChooseCandidate counts it, and
    /// Taken counts the monsters handed to the player this tick. Because this is a struct, changes
    /// must be written back into Cands.
    /// </summary>
    private struct Candidate
    {
        internal long Uid;
        internal Vector3 Pos;
        internal PeerState State;
        internal bool IsHost;
        internal int Load;
        internal int Taken;
    }

    /// <summary>
    /// A handover waiting for CheckPastMoves: the monster, the owner it was given to, and when.
    /// </summary>
    private struct Pending
    {
        internal ZDOID Id;
        internal long Expected;
        internal float At;
    }

    /// <summary>
    /// Meant to be called often, but does real work only every TickSeconds. It turns the feature
    /// off after MaxFailures consecutive exceptions.
    /// </summary>
    internal static void Step()
    {
        if (!Cfg.NetMonsters.Value)
        {
            // Turning the setting off drops all state once; later calls find the collections empty
            // and skip the clear.
            if (States.Count > 0 || LastMove.Count > 0 || Verify.Count > 0)
            {
                ClearAll();
            }

            return;
        }

        float now = Time.unscaledTime;
        if (now < _nextAt)
        {
            return;
        }

        // Set before Tick runs, so a tick that throws still waits the full interval before the
        // next try.
        _nextAt = now + TickSeconds;

        try
        {
            Tick(now);
            // Only consecutive failures count; one good tick resets the count.
            _failures = 0;
        }
        catch (Exception e)
        {
            if (++_failures >= MaxFailures)
            {
                Disable("it failed " + MaxFailures + " times in a row (" + e.Message + ").");
            }
        }
    }

    private static void Tick(float now)
    {
        ZNet z = ZNet.instance;
        if (z == null)
        {
            ResetSession(null);
            _whyIdle = "no session";
            return;
        }

        // A new ZNet instance starts a new session, and the reset lets a disabled or patch-blocked
        // feature try again.
        if (!ReferenceEquals(z, _session))
        {
            ResetSession(z);
        }

        if (_dead)
        {
            return;
        }

        // Only the machine that runs the world acts; everywhere else this stays idle.
        if (!z.IsServer())
        {
            _whyIdle = "this machine does not run the world";
            return;
        }

        ZDOMan zm = ZDOMan.instance;
        if (zm == null)
        {
            return;
        }

        // The Harmony patch check runs once per session.
        if (!_foreignChecked)
        {
            CheckForeign();
        }

        if (_foreign)
        {
            return;
        }

        BuildCandidates(z, zm, now);
        _lastCandidates = Cands.Count;

        // With fewer than two players there is nobody to hand to. Pending checks are dropped, so
        // the moves made before are never judged.
        if (Cands.Count < 2)
        {
            _whyIdle = "fewer than two players";
            _troubleNow = 0;
            Verify.Clear();
            return;
        }

        _whyIdle = "";

        // Runs before new handovers, so moves made in this tick are judged on a later tick. It can
        // end the session's work by calling Disable.
        CheckPastMoves(zm, now);
        if (_dead)
        {
            return;
        }

        int troubled = 0;
        for (int i = 0; i < Cands.Count; i++)
        {
            if (Cands[i].State.Persistent)
            {
                troubled++;
            }
        }

        _troubleNow = troubled;

        // Pruning runs even when nobody is in trouble, which keeps States and LastMove bounded.
        Prune(now);

        if (troubled == 0)
        {
            return;
        }

        // Troubled players are served in list order from one shared budget. An earlier troubled
        // owner can use all of it and leave later ones for the next tick.
        int budget = MaxMovesPerTick;
        for (int i = 0; i < Cands.Count && budget > 0; i++)
        {
            if (Cands[i].State.Persistent)
            {
                budget -= HandOver(zm, i, now, budget);
            }
        }
    }

    /// <summary>
    /// Fills Cands with the players who can own or take monsters and updates each one's PeerState
    /// on the way. The host's network fields are set to ideal values each tick, so only its local
    /// performance score can lower its health.
    /// </summary>
    private static void BuildCandidates(ZNet z, ZDOMan zm, float now)
    {
        Cands.Clear();

        if (!z.IsDedicated())
        {
            long hostUid = ZDOMan.GetSessionID();
            PeerState hs = StateOf(hostUid, now);
            hs.Ema = 0f;
            hs.Jitter = 0f;
            hs.Quality = 1f;
            hs.Stall = 0f;
            hs.Perf = PlayerPerformance.LocalScore;
            hs.Fps = PlayerPerformance.LocalFps;
            hs.PerfAt = now;
            Judge(hs, now);

            Vector3 hostPos = z.GetReferencePosition();
            // The host is listed only when there is a local player and a known position; its state
            // is still judged and kept either way.
            if (Player.m_localPlayer != null && hostPos != Vector3.zero)
            {
                Cands.Add(new Candidate { Uid = hostUid, Pos = hostPos, State = hs, IsHost = true, Load = -1 });
            }
        }

        List<ZNetPeer> peers = z.GetPeers();
        if (peers == null)
        {
            return;
        }

        for (int i = 0; i < peers.Count; i++)
        {
            ZNetPeer p = peers[i];
            // Players who are not ready or sit at the zero position are left out. Their records
            // are not touched, so Prune removes them after PerfStale seconds.
            if (p == null || !p.IsReady())
            {
                continue;
            }

            Vector3 pos = p.GetRefPos();
            if (pos == Vector3.zero)
            {
                continue;
            }

            PeerState s = StateOf(p.m_uid, now);
            Sample(p, s);
            Judge(s, now);
            Cands.Add(new Candidate { Uid = p.m_uid, Pos = pos, State = s, IsHost = false, Load = -1 });
        }
    }

    /// <summary>
    /// Gets or creates the record and stamps Seen, which keeps it alive through Prune.
    /// NotePerformance also calls this, so a performance report on its own keeps a record alive.
    /// </summary>
    private static PeerState StateOf(long uid, float now)
    {
        if (!States.TryGetValue(uid, out PeerState s))
        {
            s = new PeerState();
            States[uid] = s;
        }

        s.Seen = now;
        return s;
    }

    /// <summary>
    /// Reads ping, quality and stall for one peer into its record. Ping feeds Ema and Jitter only
    /// when it is positive, so a missing reading leaves the averages as they were.
    /// </summary>
    private static void Sample(ZNetPeer p, PeerState s)
    {
        ISocket sock = p.m_socket;
        if (sock != null)
        {
            float lq = -1f;
            float rq = -1f;
            float outRate = 0f;
            float inRate = 0f;
            int ping = 0;
            try
            {
                sock.GetConnectionQuality(out lq, out rq, out ping, out outRate, out inRate);
            }
            catch
            {
                ping = 0;
                lq = -1f;
                rq = -1f;
            }

            // On a dedicated server, a zero ping falls back to the Steam game-server status read.
            if (ping <= 0 && _session != null && _session.IsDedicated() &&
                TryGameServerStatus(sock, out int gPing, out float gLq, out float gRq, out float gOut))
            {
                ping = gPing;
                lq = gLq;
                rq = gRq;
            }

            if (ping > 0)
            {
                if (s.Ema < 0f)
                {
                    s.Ema = ping;
                    s.Jitter = 0f;
                }
                else
                {
                    // Jitter uses the old Ema, so it has to be updated first. Example: Ema 100,
                    // Jitter 0 and ping 200 give Jitter 30, then Ema 130.
                    s.Jitter += 0.30f * (Mathf.Abs(ping - s.Ema) - s.Jitter);
                    s.Ema += 0.30f * (ping - s.Ema);
                }
            }

            // Quality is the worse of the two directions. It is -1 if either direction is unknown,
            // or when a socket with no ping reads 0 both ways (no status at all).
            s.Quality = lq >= 0f && rq >= 0f && (ping > 0 || lq > 0f || rq > 0f) ? Math.Min(lq, rq) : -1f;
        }

        try
        {
            // Stall is how long the RPC link has gone without a ping; an exception counts as no
            // stall.
            s.Stall = p.m_rpc != null ? p.m_rpc.GetTimeSinceLastPing() : 0f;
        }
        catch
        {
            s.Stall = 0f;
        }
    }

    // Connection-quality read that also works on dedicated servers, where the game's own ping reading is always empty for Steam.
    internal static bool TryGameServerStatus(ISocket sock, out int ping, out float lq, out float rq, out float outBps)
    {
        ping = 0;
        lq = -1f;
        rq = -1f;
        outBps = 0f;
        // Only sockets whose type is named ZSteamSocket are read. Other sockets return false
        // without touching the cache.
        if (_gsBroken || sock == null || sock.GetType().Name != "ZSteamSocket")
        {
            return false;
        }

        try
        {
            // The lookup happens once. If any required member is missing, the read is marked
            // broken for good.
            if (!_gsLooked)
            {
                _gsLooked = true;
                Type gs = AccessTools.TypeByName("Steamworks.SteamGameServerNetworkingSockets");
                _gsStatus = AccessTools.TypeByName("Steamworks.SteamNetConnectionRealTimeStatus_t");
                _gsLane = AccessTools.TypeByName("Steamworks.SteamNetConnectionRealTimeLaneStatus_t");
                if (gs != null && _gsStatus != null && _gsLane != null)
                {
                    _gsGet = gs.GetMethod("GetConnectionRealTimeStatus", BindingFlags.Public | BindingFlags.Static);
                    _gsPing = _gsStatus.GetField("m_nPing");
                    _gsLocal = _gsStatus.GetField("m_flConnectionQualityLocal");
                    _gsRemote = _gsStatus.GetField("m_flConnectionQualityRemote");
                    _gsOut = _gsStatus.GetField("m_flOutBytesPerSec");
                    _gsCon = AccessTools.Field(sock.GetType(), "m_con");
                }

                if (_gsGet == null || _gsGet.GetParameters().Length != 4 || _gsPing == null || _gsLocal == null || _gsRemote == null || _gsCon == null)
                {
                    _gsBroken = true;
                    return false;
                }
            }

            // The arguments are the socket's connection handle, a fresh status struct, lane count
            // 0 and a lane struct. Invoke writes by-reference results back into the array, which
            // is why the filled status is read from call[1].
            object[] call = [_gsCon.GetValue(sock), Activator.CreateInstance(_gsStatus), 0, Activator.CreateInstance(_gsLane)];
            // Any result other than 1 counts as no reading, without counting as a failure.
            if (Convert.ToInt32(_gsGet.Invoke(null, call)) != 1)
            {
                return false;
            }

            object status = call[1];
            int p = Convert.ToInt32(_gsPing.GetValue(status));
            float l = Convert.ToSingle(_gsLocal.GetValue(status));
            float r = Convert.ToSingle(_gsRemote.GetValue(status));
            // A zero ping with positive local quality is raised to 1, so Sample still treats it as
            // a live reading.
            if (p == 0 && l > 0f)
            {
                p = 1;
            }

            ping = p;
            lq = l;
            rq = r;
            if (_gsOut != null)
            {
                outBps = Convert.ToSingle(_gsOut.GetValue(status));
            }

            _gsFailures = 0;
            return p > 0;
        }
        catch
        {
            // Only exceptions count toward breaking the read; MaxFailures in a row turn it off for
            // the rest of the process.
            if (++_gsFailures >= MaxFailures)
            {
                _gsBroken = true;
            }

            return false;
        }
    }

    /// <summary>
    /// Network part of health, from 0 to 1, taken as the minimum of the ping, quality and stall
    /// scores; it is -1 when there is nothing to judge. Ping plus jitter of 50 or less scores 1 and
    /// 300 scores 0, so Ema 130 with Jitter 30 gives 0.56. Quality 0.88 scores 0 and 0.99 scores 1.
    /// Stall up to 1.2 s scores 1 and reaches 0 at 3 s. An unknown ping or quality scores 1, so
    /// only known readings pull health down.
    /// </summary>
    private static float ConnectionHealth(PeerState s)
    {
        bool noData = s.Ema < 0f && s.Quality < 0f && s.Stall < 1.2f;
        if (noData)
        {
            return -1f;
        }

        float pi = s.Ema >= 0f ? Mathf.Clamp01((300f - (s.Ema + s.Jitter)) / 250f) : 1f;
        float qi = s.Quality >= 0f ? Mathf.Clamp01((s.Quality - 0.88f) / 0.11f) : 1f;
        float ri = Mathf.Clamp01(1f - Mathf.Max(0f, s.Stall - 1.2f) / 1.8f);
        return Mathf.Min(pi, Mathf.Min(qi, ri));
    }

    /// <summary>
    /// Combines network health with fresh performance into Health and sets Bad, Good and Severe,
    /// keeping the since-times that make those states persistent. Health, used to choose takers, is
    /// the minimum of both parts. The live value used for trouble leaves performance out during the
    /// ReceiveGrace window. With five-second ticks, a player first seen bad at time 0 becomes
    /// Persistent on the tick at 10 s.
    /// </summary>
    private static void Judge(PeerState s, float now)
    {
        float netHealth = ConnectionHealth(s);

        bool perfFresh = s.Perf >= 0f && now - s.PerfAt <= PerfStale;
        float perfHealth = perfFresh ? s.Perf : -1f;
        float liveHealth = perfHealth >= 0f && now - s.ReceivedAt < ReceiveGrace ? -1f : perfHealth;

        // When one part is -1 the other is used alone; when both are -1 the result is -1, which is
        // neither bad nor good.
        float health = netHealth < 0f ? perfHealth : perfHealth < 0f ? netHealth : Mathf.Min(netHealth, perfHealth);
        float liveWhole = netHealth < 0f ? liveHealth : liveHealth < 0f ? netHealth : Mathf.Min(netHealth, liveHealth);

        s.Health = health;

        bool bad = liveWhole >= 0f && liveWhole < TroubleHealth;
        bool good = health >= GoodHealth;
        bool severeNow = liveWhole >= 0f && liveWhole < SevereHealth;

        s.Bad = bad;
        s.Good = good;

        if (bad)
        {
            if (s.BadSince < 0f)
            {
                s.BadSince = now;
            }
        }
        else
        {
            s.BadSince = -1f;
        }

        if (good)
        {
            if (s.GoodSince < 0f)
            {
                s.GoodSince = now;
            }
        }
        else
        {
            s.GoodSince = -1f;
        }

        if (severeNow)
        {
            if (s.SevereSince < 0f)
            {
                s.SevereSince = now;
            }
        }
        else
        {
            s.SevereSince = -1f;
        }

        // Severe also needs Persistent. A stall of SevereStallSeconds makes a persistent player
        // severe at once, without the extra severe run.
        s.Persistent = bad && now - s.BadSince >= PersistSeconds;
        s.Severe = s.Persistent && ((s.SevereSince >= 0f && now - s.SevereSince >= PersistSeconds) || s.Stall >= SevereStallSeconds);
    }

    /// <summary>
    /// Records a performance score and frame rate for a player and creates the record if needed. It
    /// is ignored while the setting is off.
    /// </summary>
    internal static void NotePerformance(long uid, float score, int fps)
    {
        if (Cfg.NetMonsters == null || !Cfg.NetMonsters.Value)
        {
            return;
        }

        PeerState s = StateOf(uid, Time.unscaledTime);
        s.Perf = score;
        s.Fps = fps;
        s.PerfAt = Time.unscaledTime;
    }

    /// <summary>
    /// Gives the stored score only while it is fresher than PerfStale seconds; otherwise it returns
    /// false with -1 and 0.
    /// </summary>
    internal static bool PerfOf(long uid, out float score, out int fps)
    {
        score = -1f;
        fps = 0;
        if (!States.TryGetValue(uid, out PeerState s) || s.Perf < 0f || Time.unscaledTime - s.PerfAt > PerfStale)
        {
            return false;
        }

        score = s.Perf;
        fps = s.Fps;
        return true;
    }

    /// <summary>
    /// Moves monsters owned by one troubled player to better players, at most budget of them, and
    /// returns how many moved so Tick can shrink its budget. Only the near list from the search
    /// around the owner's zone is scanned. Each monster must pass the wild, recent-move and target
    /// checks before a taker is sought.
    /// </summary>
    private static int HandOver(ZDOMan zm, int ownerIndex, float now, int budget)
    {
        Candidate owner = Cands[ownerIndex];

        Near.Clear();
        Far.Clear();
        zm.FindSectorObjects(ZoneSystem.GetZone(owner.Pos), SimulationDistance.OriginalDistance, Near, Far);

        int moved = 0;
        for (int i = 0; i < Near.Count && moved < budget; i++)
        {
            ZDO zdo = Near[i];
            if (zdo == null || !zdo.IsValid() || zdo.GetOwner() != owner.Uid || !IsCommonWildMonster(zdo))
            {
                continue;
            }

            if (LastMove.TryGetValue(zdo.m_uid, out float when) && now - when < MinBetweenMoves)
            {
                _recently++;
                continue;
            }

            // Monsters with a target stay put unless the owner is severe.
            if (zdo.GetBool(ZDOVars.s_haveTargetHash, false) && !owner.State.Severe)
            {
                _hasTarget++;
                continue;
            }

            int pick = ChooseCandidate(zm, zdo, ownerIndex, now);
            if (pick < 0)
            {
                continue;
            }

            // The move is remembered three ways. LastMove blocks a quick move back, Verify lets
            // CheckPastMoves see whether it held, and the taker's ReceivedAt starts its grace
            // window in Judge.
            zdo.SetOwner(Cands[pick].Uid);
            LastMove[zdo.m_uid] = now;
            Verify.Add(new Pending { Id = zdo.m_uid, Expected = Cands[pick].Uid, At = now });

            // Candidate is a struct, so the copy is changed and stored back; later choices in this
            // tick then see the new Taken and Load.
            Candidate c = Cands[pick];
            c.Taken++;
            if (c.Load >= 0)
            {
                c.Load++;
            }

            c.State.ReceivedAt = now;
            Cands[pick] = c;

            _moved++;
            // Counted as a performance move when the owner's stored performance score is below the
            // trouble line, whether or not the score is fresh.
            if (owner.State.Perf >= 0f && owner.State.Perf < TroubleHealth)
            {
                _movedPerf++;
            }

            if (owner.State.Severe)
            {
                _movedSevere++;
            }

            moved++;
        }

        return moved;
    }

    /// <summary>
    /// Picks the best taker for one monster, or returns -1. A taker must be within CandidateRadius
    /// on the ground plane, good for at least HealthySeconds, at least MinGain healthier than the
    /// owner, already holding the monster's state, and have room. The score favours health, then
    /// less load, then shorter distance: health 0.95, load 5, taken 1 and distance 24 give 0.95 -
    /// 0.12 - 0.05 = 0.78.
    /// </summary>
    private static int ChooseCandidate(ZDOMan zm, ZDO zdo, int ownerIndex, float now)
    {
        Candidate owner = Cands[ownerIndex];
        Vector3 at = zdo.GetPosition();

        int best = -1;
        float bestScore = float.MinValue;
        bool sawSomebody = false;
        // An owner with unknown health (-1) counts as 0.
        float ownerHealth = Mathf.Max(0f, owner.State.Health);

        for (int i = 0; i < Cands.Count; i++)
        {
            if (i == ownerIndex)
            {
                continue;
            }

            Candidate c = Cands[i];
            float dx = c.Pos.x - at.x;
            float dz = c.Pos.z - at.z;
            // Squared distance on the ground plane; height is ignored, and the radius is compared
            // squared.
            float d = dx * dx + dz * dz;
            if (d > CandidateRadius * CandidateRadius)
            {
                continue;
            }

            sawSomebody = true;
            PeerState s = c.State;
            if (!s.Good || s.GoodSince < 0f || now - s.GoodSince < HealthySeconds)
            {
                continue;
            }

            if (s.Health - ownerHealth < MinGain)
            {
                _notBetter++;
                continue;
            }

            // The reflective state check and the load count come after the cheap tests, so they
            // run only for players who could otherwise take the monster.
            if (!HoldsState(zm, c, zdo))
            {
                _notCaughtUp++;
                continue;
            }

            if (c.Taken >= MaxMovesPerCandidateTick)
            {
                _loadFull++;
                continue;
            }

            // Load is counted at most once per player per tick and cached back into Cands;
            // HandOver then keeps it current as monsters are added.
            if (c.Load < 0)
            {
                c.Load = CountOwned(zm, c);
                Cands[i] = c;
            }

            if (c.Load >= MaxLoad)
            {
                _loadFull++;
                continue;
            }

            float score = s.Health - 0.02f * (c.Load + c.Taken) - 0.10f * Mathf.Sqrt(d) / CandidateRadius;
            if (score > bestScore)
            {
                bestScore = score;
                best = i;
            }
        }

        // No-candidate is counted only when no other player was in range at all; players in range
        // but rejected are counted under their own reasons.
        if (best < 0 && !sawSomebody)
        {
            _noCandidate++;
        }

        return best;
    }

    // Handing over ownership without the matching state gains little and can leave the monster jumping, so the taker must already hold this monster at its current owner revision.
    private static bool HoldsState(ZDOMan zm, Candidate c, ZDO zdo)
    {
        if (c.IsHost)
        {
            return true;
        }

        if (!ResolvePeerApi())
        {
            return false;
        }

        object peer = _getPeer.Invoke(zm, [c.Uid]);
        if (peer == null)
        {
            return false;
        }

        // The peer's m_zdos must be a dictionary that contains this monster's id with a non-null
        // entry.
        if (_fZdos.GetValue(peer) is not System.Collections.IDictionary held || !held.Contains(zdo.m_uid))
        {
            return false;
        }

        object state = held[zdo.m_uid];
        if (state == null)
        {
            return false;
        }

        // The owner-revision field is looked up from the first entry seen and then reused. If it
        // is missing, the check is marked broken and every non-host taker is refused from then on.
        if (_fOwnerRev == null)
        {
            _fOwnerRev = AccessTools.Field(state.GetType(), "m_ownerRevision");
            if (_fOwnerRev == null)
            {
                _peerApiBroken = true;
                return false;
            }
        }

        int theirs = Convert.ToInt32(_fOwnerRev.GetValue(state));
        return theirs >= Convert.ToInt32(zdo.OwnerRevision);
    }

    /// <summary>
    /// Looks up ZDOMan.GetPeer(long) and the m_zdos field of its return type, once. If either is
    /// missing it warns once and stays broken, after which only the host can pass HoldsState.
    /// </summary>
    private static bool ResolvePeerApi()
    {
        if (_peerApiBroken)
        {
            return false;
        }

        if (_peerApiLooked)
        {
            return _getPeer != null && _fZdos != null;
        }

        _peerApiLooked = true;
        try
        {
            _getPeer = AccessTools.Method(typeof(ZDOMan), "GetPeer", [typeof(long)]);
            if (_getPeer != null)
            {
                _fZdos = AccessTools.Field(_getPeer.ReturnType, "m_zdos");
            }
        }
        catch
        {
            _getPeer = null;
        }

        if (_getPeer == null || _fZdos == null)
        {
            _peerApiBroken = true;
            Plugin.Warn("Connection: smart monster management cannot check what each player already holds (game members not found); it stays idle.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Counts the wild monsters a player already owns in the near list around its own zone. It uses
    /// separate buffers because it runs inside HandOver's loop over Near, which must stay intact.
    /// </summary>
    private static int CountOwned(ZDOMan zm, Candidate c)
    {
        CountNear.Clear();
        CountFar.Clear();
        zm.FindSectorObjects(ZoneSystem.GetZone(c.Pos), SimulationDistance.OriginalDistance, CountNear, CountFar);

        int n = 0;
        for (int i = 0; i < CountNear.Count; i++)
        {
            ZDO zdo = CountNear[i];
            if (zdo != null && zdo.IsValid() && zdo.GetOwner() == c.Uid && IsCommonWildMonster(zdo))
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>
    /// Judges earlier handovers, walking backwards so RemoveAt skips nothing. A move counts as
    /// reverted when, within 11 s, the monster has a different nonzero owner and the intended taker
    /// is still a player here. MaxReverts such reverts, less one for each move that held, disable
    /// the feature. Entries are dropped once 4.5 s old, and ticks are at least TickSeconds apart,
    /// so the first tick that sees an entry removes it.
    /// </summary>
    private static void CheckPastMoves(ZDOMan zm, float now)
    {
        for (int i = Verify.Count - 1; i >= 0; i--)
        {
            Pending p = Verify[i];
            ZDO zdo = zm.GetZDO(p.Id);
            if (zdo != null && zdo.IsValid() && zdo.GetOwner() != p.Expected && zdo.GetOwner() != 0L && now - p.At < 11f)
            {
                if (IsCandidate(p.Expected))
                {
                    _revertedTotal++;
                    if (++_reverts >= MaxReverts)
                    {
                        Disable("something else keeps changing the owner of monsters I handed over (another mod?).");
                        return;
                    }
                }
            }

            if (now - p.At >= 4.5f)
            {
                if (zdo != null && zdo.IsValid() && zdo.GetOwner() == p.Expected && _reverts > 0)
                {
                    _reverts--;
                }

                Verify.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Linear search over this tick's players.
    /// </summary>
    private static bool IsCandidate(long uid)
    {
        for (int i = 0; i < Cands.Count; i++)
        {
            if (Cands[i].Uid == uid)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Decides whether a monster may be moved. The prefab part is cached: it needs Character and
    /// MonsterAI, must not be a boss, and must not belong to one of the listed factions. The
    /// instance part is checked every time, and tamed, dead or following monsters are skipped.
    /// Nothing is cached while the scene is missing.
    /// </summary>
    private static bool IsCommonWildMonster(ZDO zdo)
    {
        int prefab = zdo.GetPrefab();
        if (!WildMonsterPrefab.TryGetValue(prefab, out bool common))
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return false;
            }

            common = false;
            GameObject go = scene.GetPrefab(prefab);
            if (go != null)
            {
                Character ch = go.GetComponent<Character>();
                if (ch != null && go.GetComponent<MonsterAI>() != null && !ch.m_boss)
                {
                    string faction = ch.m_faction.ToString();
                    common = faction != "Players" && faction != "PlayerSpawned" && faction != "Boss" && faction != "Dverger";
                }
            }

            WildMonsterPrefab[prefab] = common;
        }

        if (!common)
        {
            return false;
        }

        if (zdo.GetBool(ZDOVars.s_tamed, false))
        {
            return false;
        }

        if (zdo.GetBool(ZDOVars.s_dead, false))
        {
            return false;
        }

        if (!string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_follow, "")))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Looks once per session for Harmony patches by other owners on the ownership methods. Finding
    /// one, or failing to check, keeps the feature idle for the session. SetOwner and
    /// SetOwnerInternal are judged by prefixes and transpilers only, ReleaseNearbyZDOS by every
    /// patch kind.
    /// </summary>
    private static void CheckForeign()
    {
        _foreignChecked = true;
        try
        {
            string who = null;

            who = ForeignOn(AccessTools.Method(typeof(ZDO), "SetOwner", [typeof(long)]), includePostfix: false);
            who ??= ForeignOn(AccessTools.Method(typeof(ZDO), "SetOwnerInternal", [typeof(long)]), includePostfix: false);
            who ??= ForeignOn(GameAccess.FindMethod(typeof(ZDOMan), "ReleaseNearbyZDOS"), includePostfix: true);

            if (who != null)
            {
                _foreign = true;
                _whyIdle = "another mod patches ownership (" + who + ")";
                Plugin.Warn("Connection: smart monster management stays off, another mod already patches monster ownership (" + who + ").");
            }
        }
        catch (Exception e)
        {
            _foreign = true;
            _whyIdle = "ownership patches could not be checked";
            Plugin.Warn("Connection: smart monster management stays off, the patch check failed: " + e.Message);
        }
    }

    /// <summary>
    /// Returns the owner id of the first patch on m whose owner differs from this plugin's id, or
    /// null when there is no method or no such patch.
    /// </summary>
    private static string ForeignOn(MethodBase m, bool includePostfix)
    {
        if (m == null)
        {
            return null;
        }

        Patches info = Harmony.GetPatchInfo(m);
        if (info == null)
        {
            return null;
        }

        foreach (Patch p in info.Prefixes)
        {
            if (p.owner != "Cynotix.UltimateQOL")
            {
                return p.owner;
            }
        }

        foreach (Patch p in info.Transpilers)
        {
            if (p.owner != "Cynotix.UltimateQOL")
            {
                return p.owner;
            }
        }

        if (includePostfix)
        {
            foreach (Patch p in info.Postfixes)
            {
                if (p.owner != "Cynotix.UltimateQOL")
                {
                    return p.owner;
                }
            }

            foreach (Patch p in info.Finalizers)
            {
                if (p.owner != "Cynotix.UltimateQOL")
                {
                    return p.owner;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Drops records for players not seen for PerfStale seconds, collecting the keys first because
    /// a dictionary cannot change while it is being enumerated. LastMove is trimmed only past
    /// MaxRemembered entries: entries older than twice MinBetweenMoves go first, and if that is not
    /// enough the whole map is cleared.
    /// </summary>
    private static void Prune(float now)
    {
        Gone.Clear();
        foreach (KeyValuePair<long, PeerState> kv in States)
        {
            if (now - kv.Value.Seen > PerfStale)
            {
                Gone.Add(kv.Key);
            }
        }

        for (int i = 0; i < Gone.Count; i++)
        {
            States.Remove(Gone[i]);
        }

        if (LastMove.Count > MaxRemembered)
        {
            List<ZDOID> old = [];
            foreach (KeyValuePair<ZDOID, float> kv in LastMove)
            {
                if (now - kv.Value > MinBetweenMoves * 2f)
                {
                    old.Add(kv.Key);
                }
            }

            for (int i = 0; i < old.Count; i++)
            {
                LastMove.Remove(old[i]);
            }

            if (LastMove.Count > MaxRemembered)
            {
                LastMove.Clear();
            }
        }
    }

    /// <summary>
    /// Warns only the first time, then keeps the feature off until ResetSession.
    /// </summary>
    private static void Disable(string why)
    {
        if (!_dead)
        {
            Plugin.Warn("Connection: smart monster management stays off for this session: " + why);
        }

        _dead = true;
        _whyIdle = "off for this session (" + why + ")";
        ClearAll();
    }

    /// <summary>
    /// Starting point for a session: clears the disable, failure, revert and patch-check state,
    /// while the running counters stay.
    /// </summary>
    private static void ResetSession(ZNet z)
    {
        _session = z;
        _dead = false;
        _failures = 0;
        _reverts = 0;
        _foreignChecked = false;
        _foreign = false;
        ClearAll();
    }

    /// <summary>
    /// Clears the per-session collections; the prefab cache and the reflection handles are kept.
    /// </summary>
    private static void ClearAll()
    {
        States.Clear();
        Cands.Clear();
        LastMove.Clear();
        Verify.Clear();
        Near.Clear();
        Far.Clear();
        CountNear.Clear();
        CountFar.Clear();
        _troubleNow = 0;
    }

    /// <summary>
    /// HandedOver and InTrouble expose the running totals to other code.
    /// </summary>
    internal static long HandedOver => _moved;
    internal static int InTrouble => _troubleNow;

    /// <summary>
    /// Builds the one-line status (off, no session, idle with its reason, or on) followed by the
    /// running counters.
    /// </summary>
    internal static string ReportLine()
    {
        string state;
        if (!Cfg.NetMonsters.Value)
        {
            state = "off";
        }
        else if (ZNet.instance == null)
        {
            state = "on (no session)";
        }
        else if (_dead || _foreign || !string.IsNullOrEmpty(_whyIdle))
        {
            state = "on, idle (" + (string.IsNullOrEmpty(_whyIdle) ? "unavailable" : _whyIdle) + ")";
        }
        else
        {
            state = "on";
        }

        return "monsters: " + state + "; handed over " + _moved + " (" + _movedPerf
            + " because of performance, " + _movedSevere + " severe), later overridden by something else " + _revertedTotal
            + "; players " + _lastCandidates + ", in trouble now " + _troubleNow
            + "; left in place: no player near " + _noCandidate + ", has target " + _hasTarget + ", moved <"
            + (int)MinBetweenMoves + " s ago " + _recently + ", not clearly better " + _notBetter
            + ", candidate not up to date " + _notCaughtUp + ", candidate full " + _loadFull;
    }
}
