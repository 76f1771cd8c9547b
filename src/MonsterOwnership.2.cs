/*
 * Runs on the machine that hosts the world and, every few seconds, hands wild monsters from
 * players whose connection or reported performance has stayed poor to nearby players who have
 * stayed healthy. Step limits work to one Tick per interval. Tick builds a candidate list of
 * players, including the host when it also plays, and each has a PeerState that Sample and Judge
 * update from ping, connection quality, RPC silence and reported performance. For each player
 * judged persistently bad, HandOver scans the monsters it owns nearby and ChooseCandidate picks a
 * receiver by health, load and distance. Each hand-over is recorded in LastMove and Verify, so
 * CheckPastMoves can count owner changes made by something else and switch the feature off. All
 * state is static and is cleared when the session object changes or the feature is disabled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Smart owner placement for wild monsters.
    //
    // The position of a monster is whatever its owner simulates. When that
    // owner has a poor connection or a slow machine while somebody else close
    // by is fine, the monster runs on a lagging snapshot and stutters for
    // everyone around. This class only hands such a monster to somebody
    // clearly better. It runs on the machine that runs the world.
    //
    // Safety:
    //   at most a few hand-overs per tick, and a few per receiving player;
    //   never two changes to one monster inside 30 seconds;
    //   a monster holding a target is left where it is unless its owner is
    //   in severe trouble;
    //   a player is only judged in trouble after 10 seconds in a row;
    //   a monster only ever moves to a player that has been doing well for
    //   10 seconds and is at least 0.3 health better than the current owner;
    //   the candidate must already hold a current copy of the monster;
    //   if something else keeps changing the owner of the monsters we hand
    //   over, or another mod patches ownership, the class turns itself off.
    internal static class MonsterOwnership
    {
        /// <summary>
        /// A player first judged bad at one tick becomes Persistent at the tick 10 s later, which
        /// is the third tick, because the Since timestamps are only sampled this often.
        /// </summary>
        const float TickSeconds = 5f;
        const float PersistSeconds = 10f;
        const float HealthySeconds = 10f;
        const float MinBetweenMoves = 30f;
        const float CandidateRadius = 48f;
        /// <summary>
        /// Trouble and severe thresholds apply to the gated score in Judge. Good applies to the
        /// ungated health, and every value runs from 0 to 1.
        /// </summary>
        const float TroubleHealth = 0.45f;
        const float SevereHealth = 0.30f;
        const float GoodHealth = 0.80f;
        /// <summary>
        /// The receiver must beat the owner's health by this much. With an owner at 0.4 the
        /// receiver needs 0.7, but the Good rule already requires at least 0.8.
        /// </summary>
        const float MinGain = 0.30f;
        /// <summary>
        /// RPC silence of this length makes a persistent player severe at once, without waiting for
        /// SevereSince to age.
        /// </summary>
        const float SevereStallSeconds = 8f;
        /// <summary>
        /// For this long after receiving a monster, a player's reported performance is left out of
        /// its bad and severe verdicts, so the load it just took does not immediately mark it for
        /// hand-over.
        /// </summary>
        const float ReceiveGrace = 30f;
        /// <summary>
        /// Performance reports older than this count as unknown in Judge and PerfOf.
        /// </summary>
        const float PerfStale = 30f;
        /// <summary>
        /// Shared by all troubled owners in one tick. MaxMovesPerCandidateTick caps one receiver
        /// through Taken, and MaxLoad caps the monsters a receiver already owns nearby plus those
        /// given to it this tick.
        /// </summary>
        const int MaxMovesPerTick = 4;
        const int MaxMovesPerCandidateTick = 3;
        const int MaxLoad = 15;
        /// <summary>
        /// A net count: each confirmed hand-over takes one off, so only a surplus of five
        /// overridden hand-overs disables the feature.
        /// </summary>
        const int MaxReverts = 5;
        const int MaxFailures = 3;
        /// <summary>
        /// LastMove size above which Prune trims it.
        /// </summary>
        const int MaxRemembered = 512;

        /// <summary>
        /// Starts at 0, so the first Step ticks at once.
        /// </summary>
        static float _nextAt;
        /// <summary>
        /// The ZNet instance that the current state belongs to. A different instance means a new
        /// session and a full reset.
        /// </summary>
        static ZNet _session;
        /// <summary>
        /// Set by Disable and cleared only by ResetSession, so the feature stays off until the
        /// session object changes.
        /// </summary>
        static bool _dead;
        static bool _foreignChecked;
        static bool _foreign;
        /// <summary>
        /// Counts consecutive Tick exceptions only. A successful tick sets it back to 0.
        /// </summary>
        static int _failures;
        static int _reverts;
        /// <summary>
        /// Empty while the manager is active. Otherwise it holds the reason ReportLine shows.
        /// </summary>
        static string _whyIdle = "";
        // Report counters
        static long _moved;
        static long _movedSevere;
        static long _revertedTotal;
        static long _noCandidate;
        static long _hasTarget;
        static long _recently;
        static long _notCaughtUp;
        static long _loadFull;
        static long _notBetter;
        static long _movedPerf;
        static int _troubleNow;
        static int _lastCandidates;

        /// <summary>
        /// Per-player measurements and verdicts, kept across ticks in States so smoothing and the
        /// Since timestamps can build up. -1 means unknown or not started, and -1000 makes PerfAt
        /// and ReceivedAt count as long ago.
        /// </summary>
        class PeerState
        {
            /// <summary>
            /// Smoothed absolute deviation of ping from Ema, in milliseconds.
            /// </summary>
            public float Jitter;
            /// <summary>
            /// Seconds since the last RPC ping from this peer.
            /// </summary>
            public float Stall;
            /// <summary>
            /// Last time StateOf touched this entry. Prune drops entries older than 30 s.
            /// </summary>
            public float Seen;
            public int Fps;
            public bool Bad;
            public bool Good;
            public bool Persistent;
            public bool Severe;
            /// <summary>
            /// Smoothed ping in milliseconds, -1 until the first positive reading.
            /// </summary>
            public float Ema = -1f;
            /// <summary>
            /// The lower of the local and remote connection quality, or -1 when unknown.
            /// </summary>
            public float Quality = -1f;
            public float BadSince = -1f;
            public float GoodSince = -1f;
            public float Perf = -1f;
            public float PerfAt = -1000f;
            public float ReceivedAt = -1000f;
            /// <summary>
            /// The lower of connection health and fresh performance, whichever are known, or -1
            /// when both are unknown.
            /// </summary>
            public float Health = -1f;
            public float SevereSince = -1f;
        }

        /// <summary>
        /// A per-tick snapshot of one player. It is a struct, so changes to Load and Taken must be
        /// written back into Cands. State is a shared reference, so writes to it persist across
        /// ticks.
        /// </summary>
        struct Candidate
        {
            public long Uid;
            public Vector3 Pos;
            public PeerState State;
            public bool IsHost;
            /// <summary>
            /// -1 until CountOwned has counted this candidate during the current tick.
            /// </summary>
            public int Load;
            public int Taken;
        }

        /// <summary>
        /// A hand-over waiting for confirmation: which monster, which uid received it, and when.
        /// </summary>
        struct Pending
        {
            public ZDOID Id;
            public long Expected;
            public float At;
        }

        static readonly Dictionary<long, PeerState> States = new Dictionary<long, PeerState>();
        static readonly List<Candidate> Cands = new List<Candidate>(16);
        static readonly Dictionary<ZDOID, float> LastMove = new Dictionary<ZDOID, float>();
        static readonly List<Pending> Verify = new List<Pending>(16);
        /// <summary>
        /// Reused scratch lists, so searches do not allocate each tick.
        /// </summary>
        static readonly List<ZDO> Near = new List<ZDO>(512);
        static readonly List<ZDO> Far = new List<ZDO>(64);
        /// <summary>
        /// Separate from Near and Far because CountOwned runs from ChooseCandidate while HandOver
        /// is still iterating Near. Sharing the lists would overwrite the loop's data.
        /// </summary>
        static readonly List<ZDO> CountNear = new List<ZDO>(512);
        static readonly List<ZDO> CountFar = new List<ZDO>(64);
        /// <summary>
        /// Caches, per prefab hash, whether the prefab is a wild monster. ClearAll leaves it
        /// intact.
        /// </summary>
        static readonly Dictionary<int, bool> WildMonsterPrefab = new Dictionary<int, bool>();
        /// <summary>
        /// Collects keys to remove, since States cannot be changed while it is being enumerated.
        /// </summary>
        static readonly List<long> Gone = new List<long>(8);

        /// <summary>
        /// Entry point that limits work to one Tick per TickSeconds and turns repeated exceptions
        /// into a disable.
        /// </summary>
        internal static void Step()
        {
            if (!Cfg.NetMonsters.Value)
            {
                // Dropping all histories while off means re-enabling starts from fresh
                // measurements.
                if (States.Count > 0 || LastMove.Count > 0 || Verify.Count > 0) ClearAll();
                return;
            }
            float now = Time.unscaledTime;
            if (now < _nextAt) return;
            // The next time is set before Tick runs, so a failing tick still waits the full
            // interval. Three failures in a row therefore disable the feature at about t, t+5 and
            // t+10.
            _nextAt = now + TickSeconds;
            try
            {
                Tick(now);
                _failures = 0;
            }
            catch (Exception e)
            {
                if (++_failures >= MaxFailures) Disable("it failed " + MaxFailures + " times in a row (" + e.Message + ").");
            }
        }

        /// <summary>
        /// One pass: checks the session and server role, refreshes candidates, checks earlier
        /// hand-overs, then spends the move budget on troubled players.
        /// </summary>
        static void Tick(float now)
        {
            ZNet z = ZNet.instance;
            if (z == null)
            {
                // Storing null makes a later ZNet instance compare as a new session.
                ResetSession(null);
                _whyIdle = "no session";
                return;
            }
            // A reference comparison detects a new world session, which clears histories and any
            // earlier disable.
            if (!object.ReferenceEquals(z, _session)) ResetSession(z);
            if (_dead) return;
            if (!z.IsServer())
            {
                _whyIdle = "this machine does not run the world";
                return;
            }
            ZDOMan zm = ZDOMan.instance;
            if (zm == null) return;
            // Checked once per session, and only after this machine is known to host the world.
            if (!_foreignChecked) CheckForeign();
            if (_foreign) return;

            BuildCandidates(z, zm, now);
            _lastCandidates = Cands.Count;
            if (Cands.Count < 2)
            {
                _whyIdle = "fewer than two players";
                _troubleNow = 0;
                // Pending checks rely on IsCandidate, which needs a meaningful player list, so
                // they are dropped.
                Verify.Clear();
                return;
            }
            _whyIdle = "";
            // Earlier hand-overs are checked before new ones, so a revert surplus can disable the
            // feature before it acts again this tick.
            CheckPastMoves(zm, now);
            if (_dead) return;

            int trouble = 0;
            for (int i = 0; i < Cands.Count; i++) if (Cands[i].State.Persistent) trouble++;
            _troubleNow = trouble;
            Prune(now);
            if (trouble == 0) return;

            // The budget is spent in Cands order, which puts the host first and then the peers in
            // list order, so earlier players use it first.
            int budget = MaxMovesPerTick;
            for (int c = 0; c < Cands.Count && budget > 0; c++)
            {
                if (!Cands[c].State.Persistent) continue; // nobody to check this player's monsters for
                budget -= HandOver(zm, c, now, budget);
            }
        }

        /// <summary>
        /// Refreshes every player's state and verdict and fills Cands. Peers without a reference
        /// position are skipped before StateOf, so their state stops being Seen and ages out.
        /// </summary>
        static void BuildCandidates(ZNet z, ZDOMan zm, float now)
        {
            Cands.Clear();
            if (!z.IsDedicated())
            {
                // the host is a player too. It has no ping to itself, so only
                // its own performance is judged.
                PeerState s = StateOf(ZDOMan.GetSessionID(), now);
                // Perfect connection terms make ConnectionHealth return 1: rank (300-0)/250 and
                // packet quality (1-0.88)/0.11 both clamp to 1. Health is then the local
                // performance score alone.
                s.Ema = 0f; s.Jitter = 0f; s.Quality = 1f; s.Stall = 0f;
                s.Perf = PlayerPerformance.LocalScore;
                s.Fps = PlayerPerformance.LocalFps;
                s.PerfAt = now;
                Judge(s, now);
                Vector3 pos = z.GetReferencePosition();
                // The host is only a candidate while it has a local character and a position.
                if (Player.m_localPlayer != null && pos != Vector3.zero)
                    Cands.Add(new Candidate { Uid = ZDOMan.GetSessionID(), Pos = pos, State = s, IsHost = true, Load = -1 });
            }
            List<ZNetPeer> peers = z.GetPeers();
            if (peers == null) return;
            for (int i = 0; i < peers.Count; i++)
            {
                ZNetPeer p = peers[i];
                if (p == null || !p.IsReady()) continue;
                Vector3 pos = p.GetRefPos();
                if (pos == Vector3.zero) continue; // no character yet, nothing to stand under
                PeerState s = StateOf(p.m_uid, now);
                Sample(p, s);
                Judge(s, now);
                Cands.Add(new Candidate { Uid = p.m_uid, Pos = pos, State = s, IsHost = false, Load = -1 });
            }
        }

        /// <summary>
        /// Creates the state on first use and stamps Seen, so both Tick and NotePerformance keep an
        /// entry alive.
        /// </summary>
        static PeerState StateOf(long uid, float now)
        {
            PeerState s;
            if (!States.TryGetValue(uid, out s))
            {
                s = new PeerState();
                States[uid] = s;
            }
            s.Seen = now;
            return s;
        }

        /// <summary>
        /// Reads ping, connection quality and RPC silence for one peer into its state.
        /// </summary>
        static void Sample(ZNetPeer p, PeerState s)
        {
            ISocket sock = p.m_socket;
            if (sock != null)
            {
                // the same call the game's own net graph uses; 0 when unavailable
                float local = -1f, remote = -1f, outBps = 0f, inBps = 0f;
                int steamPing = 0;
                // An exception restores the unknown values rather than stopping the tick.
                try { sock.GetConnectionQuality(out local, out remote, out steamPing, out outBps, out inBps); }
                catch { steamPing = 0; local = -1f; remote = -1f; }
                // on a dedicated host the socket gives no reading, so it is
                // read from Steam instead
                if (steamPing <= 0 && _session != null && _session.IsDedicated()
                    && TryGameServerStatus(sock, out int gsPing, out float gsLocal, out float gsRemote, out _))
                {
                    // The Steam values are used only when the socket itself gave no ping.
                    steamPing = gsPing;
                    local = gsLocal;
                    remote = gsRemote;
                }
                if (steamPing > 0)
                {
                    if (s.Ema < 0f)
                    {
                        // The first reading seeds the average directly, with no jitter yet.
                        s.Ema = steamPing;
                        s.Jitter = 0f;
                    }
                    else
                    {
                        // Exponential smoothing with factor 0.3. Jitter uses the error before Ema
                        // moves. Example: Ema 100, Jitter 0, reading 200 gives error 100, Jitter
                        // 30, Ema 130.
                        float e = steamPing - s.Ema;
                        s.Jitter += 0.3f * (Mathf.Abs(e) - s.Jitter);
                        s.Ema += 0.3f * e;
                    }
                }
                // Unknown must stay unknown: a player we cannot measure is not
                // one we declare fine.
                s.Quality = local < 0f || remote < 0f || (steamPing <= 0 && local <= 0f && remote <= 0f) ? -1f : Math.Min(local, remote);
            }
            // Silence is read on every tick, even without a socket. A failure reads as 0, not as
            // silence.
            try { s.Stall = p.m_rpc != null ? p.m_rpc.GetTimeSinceLastPing() : 0f; }
            catch { s.Stall = 0f; }
        }

        /// <summary>
        /// The reflection lookup happens once. ResetSession does not clear _gsBroken, so once set
        /// it stays for the rest of the process.
        /// </summary>
        static bool _gsLooked;
        static bool _gsBroken;
        static int _gsFailures;
        static MethodInfo _gsGet;
        static Type _gsStatus;
        static Type _gsLane;
        static FieldInfo _gsPing;
        static FieldInfo _gsLocal;
        static FieldInfo _gsRemote;
        static FieldInfo _gsOut;
        static FieldInfo _gsCon;

        // Steam's RTT to one client of our own game server, read through
        // SteamGameServerNetworkingSockets directly, because the game's socket
        // wrapper does not expose it there. Looked up by reflection; after
        // repeated failures it is disabled rather than risking anything.
        internal static bool TryGameServerStatus(ISocket sock,
            out int ping, out float lq, out float rq, out float outBps)
        {
            ping = 0; lq = -1f; rq = -1f; outBps = 0f;
            // Only the game's Steam socket type is read this way. Any other socket returns no
            // reading.
            if (_gsBroken || sock == null || sock.GetType().Name != "ZSteamSocket") return false;
            try
            {
                if (!_gsLooked)
                {
                    _gsLooked = true;
                    Type snx = AccessTools.TypeByName("Steamworks.SteamGameServerNetworkingSockets");
                    _gsStatus = AccessTools.TypeByName("Steamworks.SteamNetConnectionRealTimeStatus_t");
                    _gsLane = AccessTools.TypeByName("Steamworks.SteamNetConnectionRealTimeLaneStatus_t");
                    if (snx != null && _gsStatus != null && _gsLane != null)
                    {
                        _gsGet = snx.GetMethod("GetConnectionRealTimeStatus",
                            BindingFlags.Public | BindingFlags.Static);
                        _gsPing = _gsStatus.GetField("m_nPing");
                        _gsLocal = _gsStatus.GetField("m_flConnectionQualityLocal");
                        _gsRemote = _gsStatus.GetField("m_flConnectionQualityRemote");
                        _gsOut = _gsStatus.GetField("m_flOutBytesPerSec");
                        _gsCon = AccessTools.Field(sock.GetType(), "m_con");
                    }
                    // The invoke below passes exactly four arguments, so any other signature marks
                    // the path broken.
                    if (_gsGet == null || _gsGet.GetParameters().Length != 4
                        || _gsPing == null || _gsLocal == null || _gsRemote == null || _gsCon == null)
                    {
                        _gsBroken = true;
                        return false;
                    }
                }
                // Connection handle, empty status struct, 0, and lane struct. Reflection writes
                // by-reference results back into this array, so the filled status is read from
                // args[1].
                object[] args = { _gsCon.GetValue(sock), Activator.CreateInstance(_gsStatus), 0, Activator.CreateInstance(_gsLane) };
                object ok = _gsGet.Invoke(null, args);
                if (Convert.ToInt32(ok) != 1) return false; // anything but k_EResultOK: no reading
                object st = args[1];
                int p = Convert.ToInt32(_gsPing.GetValue(st));
                float l = Convert.ToSingle(_gsLocal.GetValue(st));
                float r = Convert.ToSingle(_gsRemote.GetValue(st));
                // a reading with a confident quality implies at least one packet rtt
                if (p == 0 && l > 0f) p = 1;
                ping = p;
                lq = l;
                rq = r;
                if (_gsOut != null) outBps = Convert.ToSingle(_gsOut.GetValue(st));
                _gsFailures = 0;
                // Only a positive ping counts as a reading for Sample.
                return p > 0;
            }
            catch
            {
                // Three exceptions in a row turn the path off. A success resets the count.
                if (++_gsFailures >= 3) _gsBroken = true;
                return false;
            }
        }

        // 1 is a fine connection, 0 is terrible, -1 is unknown.
        static float ConnectionHealth(PeerState s)
        {
            // Unknown only when there is no measurement and no notable silence. A silent peer with
            // no readings is still scored on silence alone.
            if (s.Ema < 0f && s.Quality < 0f && s.Stall < 1.2f) return -1f;
            float rank = s.Ema < 0f ? 1f : Mathf.Clamp01((300f - (s.Ema + s.Jitter)) / 250f);
            float packets = s.Quality < 0 ? 1f : Mathf.Clamp01((s.Quality - 0.88f) / 0.11f);
            float silence = Mathf.Clamp01(1f - Mathf.Max(0f, s.Stall - 1.2f) / 1.8f);
            return Mathf.Min(rank, Mathf.Min(packets, silence));
        }

        // Combines connection and reported performance into one health value.
        // A player that has just received monsters is not judged bad on its
        // performance until the grace period has passed.
        static void Judge(PeerState s, float now)
        {
            float net = ConnectionHealth(s);
            // Performance counts only when it has been reported and is at most PerfStale old.
            float perf = s.Perf >= 0f && now - s.PerfAt <= PerfStale ? s.Perf : -1f;
            float gate = perf >= 0f && now - s.ReceivedAt < ReceiveGrace ? -1f : perf;
            // Unknown is unknown: a player with nothing reported yet is not
            // declared fine.
            float health = net < 0f ? perf : perf < 0f ? net : Mathf.Min(net, perf);
            // Health, without the grace period, decides Good and the receiver comparison. The
            // gated score decides bad and severe. Example: net 0.9 and perf 0.3 received 10 s ago
            // give gateScore 0.9, so not bad, but health 0.3, so not good.
            float gateScore = net < 0f ? gate : gate < 0f ? net : Mathf.Min(net, gate);
            s.Health = health;
            bool bad = gateScore >= 0f && gateScore < TroubleHealth;
            bool good = health >= GoodHealth;
            bool severe = gateScore >= 0f && gateScore < SevereHealth;
            s.Bad = bad;
            s.Good = good;
            // Each Since timestamp starts when its condition first holds and resets as soon as it
            // fails, so one tick without the condition restarts the 10 s wait.
            if (bad) { if (s.BadSince < 0f) s.BadSince = now; } else s.BadSince = -1f;
            if (good) { if (s.GoodSince < 0f) s.GoodSince = now; } else s.GoodSince = -1f;
            if (severe) { if (s.SevereSince < 0f) s.SevereSince = now; } else s.SevereSince = -1f;
            s.Persistent = bad && now - s.BadSince >= PersistSeconds;
            // Severe needs Persistent, plus either a severe score held for 10 s or RPC silence of
            // at least 8 s.
            s.Severe = s.Persistent && ((s.SevereSince >= 0f && now - s.SevereSince >= PersistSeconds) || s.Stall >= SevereStallSeconds);
        }

        // How one player's machine is doing, as that player reports it.
        internal static void NotePerformance(long uid, float score, int fps)
        {
            // Ignored while the option is off or not yet bound. The stored score is used by Judge
            // on the next tick.
            if (Cfg.NetMonsters == null || !Cfg.NetMonsters.Value) return;
            PeerState s = StateOf(uid, Time.unscaledTime);
            s.Perf = score;
            s.Fps = fps;
            s.PerfAt = Time.unscaledTime;
        }

        /// <summary>
        /// Returns the latest score and fps for a player, or false when none is stored or it is
        /// older than PerfStale.
        /// </summary>
        internal static bool PerfOf(long uid, out float score, out int fps)
        {
            score = -1f;
            fps = 0;
            if (!States.TryGetValue(uid, out PeerState s) || s.Perf < 0f
                || Time.unscaledTime - s.PerfAt > PerfStale) return false;
            score = s.Perf;
            fps = s.Fps;
            return true;
        }

        // Hands the wild monsters of one player in trouble to better players,
        // within the budget. Returns how many were handed over.
        static int HandOver(ZDOMan zm, int ownerIndex, float now, int budget)
        {
            Candidate owner = Cands[ownerIndex];
            Near.Clear();
            Far.Clear();
            // Searches the sectors around the owner's zone at the game's original simulation
            // distance. Only the Near list is examined.
            zm.FindSectorObjects(ZoneSystem.GetZone(owner.Pos), SimulationDistance.OriginalDistance, Near, Far);
            int moved = 0;
            for (int i = 0; i < Near.Count && moved < budget; i++)
            {
                ZDO zdo = Near[i];
                if (zdo == null || !zdo.IsValid() || zdo.GetOwner() != owner.Uid) continue;
                if (!IsCommonWildMonster(zdo)) continue;
                // Per-monster cooldown, so no monster changes owner twice within MinBetweenMoves.
                if (LastMove.TryGetValue(zdo.m_uid, out float last) && now - last < MinBetweenMoves) { _recently++; continue; }
                // A monster with a target stays with its owner unless that owner is severe.
                if (zdo.GetBool(ZDOVars.s_haveTargetHash, false) && !owner.State.Severe) { _hasTarget++; continue; }
                int target = ChooseCandidate(zm, zdo, ownerIndex, now);
                if (target < 0) continue;
                zdo.SetOwner(Cands[target].Uid);
                LastMove[zdo.m_uid] = now;
                // Recorded so the next tick's CheckPastMoves can see whether the new owner held.
                Verify.Add(new Pending { Id = zdo.m_uid, Expected = Cands[target].Uid, At = now });
                Candidate c = Cands[target];
                c.Taken++;
                // An uncounted Load stays -1 so that ChooseCandidate counts it lazily.
                if (c.Load >= 0) c.Load++;
                // Charge this one to the receiver before the next monster of
                // this tick is placed, or a whole flock funnels onto whoever
                // the tick started judging best.
                c.State.ReceivedAt = now;
                Cands[target] = c;
                _moved++;
                if (owner.State.Perf >= 0f && owner.State.Perf < TroubleHealth) _movedPerf++;
                if (owner.State.Severe) _movedSevere++;
                moved++;
            }
            return moved;
        }

        /// <summary>
        /// Returns the index in Cands of the best receiver for one monster, or -1. The filters run
        /// in order, and each rejection bumps its report counter.
        /// </summary>
        static int ChooseCandidate(ZDOMan zm, ZDO zdo, int ownerIndex, float now)
        {
            Candidate owner = Cands[ownerIndex];
            Vector3 mp = zdo.GetPosition();
            int best = -1;
            float bestScore = float.MinValue;
            bool offeredNear = false;
            // Unknown owner health is taken as 0 for the gain comparison.
            float heldHealth = Mathf.Max(0f, owner.State.Health);
            for (int i = 0; i < Cands.Count; i++)
            {
                if (i == ownerIndex) continue;
                Candidate c = Cands[i];
                float dx = c.Pos.x - mp.x, dz = c.Pos.z - mp.z;
                float d2 = dx * dx + dz * dz;
                // Horizontal distance only, compared squared. Height is ignored.
                if (d2 > CandidateRadius * CandidateRadius) continue;
                // Records that someone was in range, so _noCandidate counts only monsters with
                // nobody near.
                offeredNear = true;
                PeerState s = c.State;
                // The receiver must have been Good without a break for HealthySeconds.
                if (!s.Good || s.GoodSince < 0f || now - s.GoodSince < HealthySeconds) continue;
                if (s.Health - heldHealth < MinGain) { _notBetter++; continue; }
                if (!HoldsState(zm, c, zdo)) { _notCaughtUp++; continue; }
                if (c.Taken >= MaxMovesPerCandidateTick) { _loadFull++; continue; }
                // Counted at most once per candidate per tick and written back, since Candidate is
                // a struct.
                if (c.Load < 0) { c.Load = CountOwned(zm, c); Cands[i] = c; }
                if (c.Load >= MaxLoad) { _loadFull++; continue; }
                // Prefer the healthiest, least loaded and nearest candidate.
                float score = s.Health - 0.02f * (c.Load + c.Taken) - 0.10f * Mathf.Sqrt(d2) / CandidateRadius;
                if (score > bestScore) { bestScore = score; best = i; }
            }
            if (best < 0 && !offeredNear) _noCandidate++;
            return best;
        }

        // Does a candidate peer already hold this monster, at least as current
        // as the owner revision in our world? Otherwise the new owner would
        // start simulating from an old snapshot.
        static bool HoldsState(ZDOMan zm, Candidate c, ZDO zdo)
        {
            if (c.IsHost) return true; // the host's world is this one
            if (!ResolvePeerApi()) return false;
            // Reflection into the server's record for that peer. Its m_zdos map holds what the
            // server has sent to that peer, keyed by ZDOID.
            object peer = _getPeer.Invoke(zm, new object[] { c.Uid });
            if (peer == null) return false;
            if (!(_fZdos.GetValue(peer) is System.Collections.IDictionary zdos)) return false;
            if (!zdos.Contains(zdo.m_uid)) return false;
            object entry = zdos[zdo.m_uid];
            if (entry == null) return false;
            // Resolved from the first entry's type and cached. If it is missing, the peer API is
            // marked broken and every non-host candidate is refused from then on.
            if (_fOwnerRev == null)
            {
                _fOwnerRev = AccessTools.Field(entry.GetType(), "m_ownerRevision");
                if (_fOwnerRev == null)
                {
                    _peerApiBroken = true;
                    return false;
                }
            }
            // The copy is current when its owner revision is at least the server's.
            return Convert.ToInt32(_fOwnerRev.GetValue(entry)) >= Convert.ToInt32(zdo.OwnerRevision);
        }

        static bool _peerApiLooked;
        static bool _peerApiBroken;
        static MethodInfo _getPeer;
        static FieldInfo _fZdos;
        static FieldInfo _fOwnerRev;

        /// <summary>
        /// A one-time lookup of the game members HoldsState needs. ResetSession does not clear the
        /// broken flag.
        /// </summary>
        static bool ResolvePeerApi()
        {
            if (_peerApiBroken) return false;
            if (_peerApiLooked) return _getPeer != null && _fZdos != null;
            _peerApiLooked = true;
            try
            {
                _getPeer = AccessTools.Method(typeof(ZDOMan), "GetPeer", new Type[] { typeof(long) });
                if (_getPeer != null) _fZdos = AccessTools.Field(_getPeer.ReturnType, "m_zdos");
            }
            catch { _getPeer = null; }
            if (_getPeer == null || _fZdos == null)
            {
                _peerApiBroken = true;
                Plugin.Warn("Connection: smart monster management cannot check what each player already holds (game members not found); it stays idle.");
                return false;
            }
            return true;
        }

        // How many wild monsters near this player it already owns.
        static int CountOwned(ZDOMan zm, Candidate c)
        {
            CountNear.Clear();
            CountFar.Clear();
            zm.FindSectorObjects(ZoneSystem.GetZone(c.Pos), SimulationDistance.OriginalDistance, CountNear, CountFar);
            int n = 0;
            for (int i = 0; i < CountNear.Count; i++)
            {
                ZDO z = CountNear[i];
                if (z == null || !z.IsValid() || z.GetOwner() != c.Uid) continue;
                if (IsCommonWildMonster(z)) n++;
            }
            return n;
        }

        /// <summary>
        /// Each entry is added during a tick and looked at on a later tick, at least 5 s later and
        /// so past 4.5 s. It is therefore judged once and removed. The loop runs backward so
        /// RemoveAt does not skip entries.
        /// </summary>
        static void CheckPastMoves(ZDOMan zm, float now)
        {
            for (int i = Verify.Count - 1; i >= 0; i--)
            {
                Pending p = Verify[i];
                ZDO z = zm.GetZDO(p.Id);
                // An owner change counts as an override only if the owner is non-zero, the
                // hand-over is under 11 s old, and the receiver is still a player.
                if (z != null && z.IsValid() && z.GetOwner() != p.Expected && z.GetOwner() != 0
                    && now - p.At < 11f && IsCandidate(p.Expected))
                {
                    _revertedTotal++;
                    // Too many hand-overs undone by something else: another
                    // mod is fighting over ownership.
                    if (++_reverts >= MaxReverts) { Disable("something else keeps changing the owner of monsters I handed over (another mod?)."); return; }
                }
                if (now - p.At >= 4.5f)
                {
                    // A hand-over that held cancels one earlier override.
                    if (z != null && z.IsValid() && z.GetOwner() == p.Expected && _reverts > 0) _reverts--;
                    Verify.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Linear search. Cands holds one entry per player.
        /// </summary>
        static bool IsCandidate(long uid)
        {
            for (int i = 0; i < Cands.Count; i++) if (Cands[i].Uid == uid) return true;
            return false;
        }

        // Wild monsters only: no bosses, no player-side factions, and no tamed,
        // dead or following ones.
        static bool IsCommonWildMonster(ZDO zdo)
        {
            int prefab = zdo.GetPrefab();
            if (!WildMonsterPrefab.TryGetValue(prefab, out bool wanted))
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene == null) return false;
                wanted = false;
                GameObject go = scene.GetPrefab(prefab);
                if (go != null)
                {
                    Character ch = go.GetComponent<Character>();
                    if (ch != null && go.GetComponent<MonsterAI>() != null && !ch.m_boss)
                    {
                        string fac = ch.m_faction.ToString();
                        // Factions are compared by their enum names.
                        wanted = fac != "Players" && fac != "PlayerSpawned" && fac != "Boss" && fac != "Dverger";
                    }
                }
                WildMonsterPrefab[prefab] = wanted;
            }
            if (!wanted) return false;
            if (zdo.GetBool(ZDOVars.s_tamed, false)) return false;
            if (zdo.GetBool(ZDOVars.s_dead, false)) return false;
            if (!string.IsNullOrEmpty(zdo.GetString(ZDOVars.s_follow, ""))) return false;
            return true;
        }

        // The manager stays off if another mod already patches the ownership
        // methods. Our own patches are not counted.
        static void CheckForeign()
        {
            _foreignChecked = true;
            try
            {
                // Prefixes and transpilers count on both SetOwner variants. On ReleaseNearbyZDOS,
                // postfixes and finalizers count too.
                string who = ForeignOn(AccessTools.Method(typeof(ZDO), "SetOwner", new Type[] { typeof(long) }), false);
                if (who == null) who = ForeignOn(AccessTools.Method(typeof(ZDO), "SetOwnerInternal", new Type[] { typeof(long) }), false);
                if (who == null) who = ForeignOn(AccessTools.Method(typeof(ZDOMan), "ReleaseNearbyZDOS"), true);
                if (who != null)
                {
                    _foreign = true;
                    _whyIdle = "another mod patches ownership (" + who + ")";
                    Plugin.Warn("Connection: smart monster management stays off, another mod already patches monster ownership (" + who + ").");
                }
            }
            catch (Exception e)
            {
                // Could not look, so it must not act.
                _foreign = true;
                _whyIdle = "ownership patches could not be checked";
                Plugin.Warn("Connection: smart monster management stays off, the patch check failed: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the Harmony owner id of the first patch on the method that is not this plugin's
        /// own id, or null. Postfixes and finalizers are checked only when includePostfix is true.
        /// </summary>
        static string ForeignOn(MethodBase m, bool includePostfix)
        {
            if (m == null) return null;
            Patches pi = Harmony.GetPatchInfo(m);
            if (pi == null) return null;
            foreach (Patch p in pi.Prefixes)
                if (p.owner != "Cynotix.UltimateQOL") return p.owner;
            foreach (Patch p in pi.Transpilers)
                if (p.owner != "Cynotix.UltimateQOL") return p.owner;
            if (includePostfix)
            {
                foreach (Patch p in pi.Postfixes)
                    if (p.owner != "Cynotix.UltimateQOL") return p.owner;
                foreach (Patch p in pi.Finalizers)
                    if (p.owner != "Cynotix.UltimateQOL") return p.owner;
            }
            return null;
        }

        /// <summary>
        /// Drops player states unseen for 30 s. LastMove is trimmed only above MaxRemembered,
        /// removing entries older than twice the cooldown, which no longer block a move.
        /// </summary>
        static void Prune(float now)
        {
            Gone.Clear();
            foreach (KeyValuePair<long, PeerState> kv in States)
                if (now - kv.Value.Seen > 30f) Gone.Add(kv.Key);
            for (int i = 0; i < Gone.Count; i++) States.Remove(Gone[i]);
            if (LastMove.Count > MaxRemembered)
            {
                List<ZDOID> old = new List<ZDOID>();
                foreach (KeyValuePair<ZDOID, float> kv in LastMove)
                    if (now - kv.Value > MinBetweenMoves * 2f) old.Add(kv.Key);
                for (int i = 0; i < old.Count; i++) LastMove.Remove(old[i]);
                // If nothing was old enough, wipe the bookkeeping rather than
                // let it grow.
                if (LastMove.Count > MaxRemembered) LastMove.Clear();
            }
        }

        /// <summary>
        /// Warns only on the first call per session. _dead stays set until ResetSession.
        /// </summary>
        static void Disable(string why)
        {
            if (!_dead) Plugin.Warn("Connection: smart monster management stays off for this session: " + why);
            _dead = true;
            _whyIdle = "off for this session (" + why + ")";
            ClearAll();
        }

        /// <summary>
        /// Starts fresh for a new ZNet instance. Report counters, the prefab cache and the
        /// reflection broken flags are kept.
        /// </summary>
        static void ResetSession(ZNet z)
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
        /// Clears per-session data only. _nextAt and the report counters are left as they are.
        /// </summary>
        static void ClearAll()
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
        /// A one-line status for display. Counters are not reset by ResetSession or ClearAll. The
        /// skip counters count each monster on each tick it is skipped, so one monster can add
        /// several times.
        /// </summary>
        internal static string ReportLine()
        {
            string state = !Cfg.NetMonsters.Value ? "off"
                : ZNet.instance == null ? "on (no session)"
                : (_dead || _foreign) || !string.IsNullOrEmpty(_whyIdle) ? "on, idle (" + (string.IsNullOrEmpty(_whyIdle) ? "unavailable" : _whyIdle) + ")"
                : "on";
            return "monsters: " + state
                + "; handed over " + _moved + " (" + _movedPerf + " because of performance, " + _movedSevere + " severe)"
                + ", later overridden by something else " + _revertedTotal
                + "; players " + _lastCandidates + ", in trouble now " + _troubleNow
                + "; left in place: no player near " + _noCandidate
                + ", has target " + _hasTarget + ", moved <30 s ago " + _recently
                + ", not clearly better " + _notBetter + ", candidate not up to date " + _notCaughtUp
                + ", candidate full " + _loadFull;
        }
    }
}
