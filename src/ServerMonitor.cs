using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace UltimateQOL
{
    // Live monitoring, the server watches itself and shows it to its admins in the menu bar.
    // A dedicated server has no HUD of its own, so this is the only way to read how it is
    // doing without a terminal. We ask only when someone who may see it actually has a reason,
    // so nobody else pays for it, and stop asking the instant they close it.
    //
    // Shown: how loud the frames are right now (average and worst of a timed window), the
    // heap the game holds onto, how big the world has got, how many containers, leftover drops
    // and queued bits of work there are, things we have pulled back from the middle of nowhere,
    // and how the device machinery has been coping.
    internal static class ServerMonitor
    {
        /// <summary>
        /// Server and clients must use the same three strings, since the routed calls are looked up
        /// by name.
        /// </summary>
        internal const string RpcSub = "Cynotix.UQ.MonSub";
        internal const string RpcData = "Cynotix.UQ.MonData";
        internal const string RpcClean = "Cynotix.UQ.CleanReq";

        // Whoever is being read out to, and the last moment they said so. They have a few
        // seconds to say again, so a small blip of theirs is not enough to cut it off.
        static readonly Dictionary<long, float> Subs = new Dictionary<long, float>();
        /// <summary>
        /// Scratch list for Step, reused each tick. Expired subscribers are gathered here first,
        /// because a Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        static readonly List<long> Dead = new List<long>(4);
        static readonly HashSet<long> Logged = new HashSet<long>();  // IDs already logged once.
        static bool _silentWarned;
        /// <summary>
        /// -1 means nothing has been asked yet this session. Watch stamps the first ask, and the 15
        /// s warning counts from that stamp.
        /// </summary>
        static float _firstAsk = -1f;
        static float _nextSample, _localUntil, _nextSub;

        // CPU load runs through the whole machine rather than us, and the cheap way to read
        // ours is to compare the work this process has done since last time with the time that
        // passed. It is meaningless over the first seconds, while things are loading.
        static System.Diagnostics.Process _proc;
        static TimeSpan _lastCpu;
        static long _lastWall;
        static bool _haveCpu;

        /// <summary>
        /// Null until the first reading arrives, and again after ResetSession. The once-only
        /// warning in Watch depends on this.
        /// </summary>
        internal static MonitorSnapshot Latest;

        // Sixty seconds of recent load at one reading every two, so the menu can draw it as a
        // line instead of a number that jumps about. A reconnect starts it again.
        internal const int HistorySize = 30;
        static readonly float[] HistAvg = new float[HistorySize];
        static readonly float[] HistMax = new float[HistorySize];
        /// <summary>
        /// Ring buffer. _histStart is the oldest slot and _histCount is how many slots are filled,
        /// never more than HistorySize.
        /// </summary>
        static int _histStart, _histCount;

        // The garbage collector is stopping the game dead when its rate jumps, and a one-second
        // bucket will call that a lag spike even if every real frame was lovely. Counting how
        // often it has run over how long it took to do so separates "the game stalled" from
        // "the garbage collector ran", and the second is almost never about performance.
        static int _gcCount;
        /// <summary>
        /// _gcAt stays 0 until the first reading, so that reading only seeds the counters and
        /// leaves GcPerMin at its default.
        /// </summary>
        static float _gcAt;

        internal static int HistoryCount { get { return _histCount; } }

        /// <summary>
        /// i runs from 0, the oldest kept reading, to HistoryCount - 1, the newest. When full with
        /// start 5, i = 29 reads slot (5 + 29) % 30 = 4.
        /// </summary>
        internal static void History(int i, out float avg, out float max)
        {
            int k = (_histStart + i) % HistorySize;
            avg = HistAvg[k];
            max = HistMax[k];
        }

        static void Remember(MonitorSnapshot s)
        {
            // A gap of more than a little longer than one reading is a reconnect or the menu
            // being reopened at a different place, and bridging it with the old numbers would
            // draw a flat line through whatever happened in between.
            if (Latest != null && s.ReceivedAt - Latest.ReceivedAt > 10f) { _histStart = 0; _histCount = 0; }

            // Each write goes just past the newest. Once all 30 slots are full, the oldest is
            // overwritten and the start moves on one: the 31st reading lands in slot 0, and slot 1
            // becomes the oldest.
            int k = (_histStart + _histCount) % HistorySize;
            HistAvg[k] = s.FrameAvg; HistMax[k] = s.FrameMax;
            if (_histCount < HistorySize) _histCount++;
            else _histStart = (_histStart + 1) % HistorySize;

            Latest = s;
        }

        /// <summary>
        /// Clears every per-session trace, including the once-only warnings and refusal log, so a
        /// new connection starts fresh.
        /// </summary>
        internal static void ResetSession()
        {
            Subs.Clear(); Dead.Clear(); Logged.Clear();
            _firstAsk = -1f; _silentWarned = false;
            Latest = null;
            _histStart = 0; _histCount = 0;
            // Dropping _haveCpu makes the next CPU reading set a new baseline instead of dividing
            // across the gap.
            _nextSample = 0f; _localUntil = 0f; _nextSub = 0f; _haveCpu = false;
        }

        // ----- asking for readings, and sampling them on the server -----

        // The host standing at its own machine wants the same readout without a round trip.
        // This keeps it fed for a little while after the menu is closed, which is all that
        // tells a host apart from a server that nobody is watching.
        internal static void Watch()
        {
            ZNet net = ZNet.instance;
            if (net == null) return;
            float now = Time.unscaledTime;

            // The host only extends its own six-second window and never sends itself the
            // subscription. If Watch is not called again within six seconds, Step stops sampling
            // for the host.
            if (net.IsServer()) { _localUntil = now + 6f; return; }

            // A client that is never answered shows nothing, and nothing available says why.
            // Warn once, some time after asking rather than the moment the game starts.
            if (_firstAsk < 0f) _firstAsk = now;
            if (!_silentWarned && Latest == null && now - _firstAsk > 15f)
            {
                _silentWarned = true;
                Plugin.Warn("Monitoring: no reading arrived from the server after 15 s. Check that the server runs this mod and that your id is in its admin list (see the server log).");
            }

            // Three re-asks fit inside the server's 12 s expiry, so one lost ask does not cut the
            // readout off.
            if (now < _nextSub) return;
            _nextSub = now + 4f;
            ZNetPeer peer = net.GetServerPeer();
            if (peer == null || ZRoutedRpc.instance == null) return;
            ConfigSync.EnsureRegistered();
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcSub, new ZPackage());
        }

        internal static void Step()
        {
            // Frame times are fed on every frame on every machine, before the server check, so the
            // average and worst cover the whole time between samples.
            Perf.Frame(Time.unscaledDeltaTime);

            ZNet net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            float now = Time.unscaledTime;
            if (now < _nextSample) return;
            _nextSample = now + 2f;

            Dead.Clear();
            foreach (KeyValuePair<long, float> s in Subs)
                if (now - s.Value > 12f) Dead.Add(s.Key);
            for (int i = 0; i < Dead.Count; i++) Subs.Remove(Dead[i]);

            // True while the host itself is watching, through the window Watch keeps extending.
            bool mine = now < _localUntil;
            if (!mine && Subs.Count == 0)
            {
                // Throw away anything taken while nobody is looking at it, so that the first
                // reading somebody gets after coming back has not been averaged across the gap.
                float a, m; Perf.Take(out a, out m, null);
                // Forgetting the baseline makes the first CPU figure after an idle spell show -1,
                // not an average over the idle time.
                _haveCpu = false;
                return;
            }

            // One snapshot per two-second tick, shared by the host and every subscriber.
            MonitorSnapshot snap = Build();
            // Only the host stamps and stores its own copy here. Clients stamp theirs on arrival
            // in OnData.
            if (mine) { snap.ReceivedAt = now; Remember(snap); }
            if (ZRoutedRpc.instance == null) return;
            foreach (KeyValuePair<long, float> s in Subs)
            {
                ZPackage pkg = new ZPackage();
                snap.Write(pkg);
                ZRoutedRpc.instance.InvokeRoutedRPC(s.Key, RpcData, pkg);
            }
        }

        static MonitorSnapshot Build()
        {
            MonitorSnapshot s = new MonitorSnapshot();

            Perf.Take(out s.FrameAvg, out s.FrameMax, s.Mod);

            s.Cpu = -1f;
            try
            {
                // The handle is kept between ticks. Refresh is needed because Process caches its
                // values after the first read.
                if (_proc == null) _proc = System.Diagnostics.Process.GetCurrentProcess();
                _proc.Refresh();
                TimeSpan cpu = _proc.TotalProcessorTime;
                long wall = Stopwatch.GetTimestamp();
                // At least 1, so the division below is never by zero.
                s.Cores = Math.Max(1, Environment.ProcessorCount);
                if (_haveCpu)
                {
                    // For example, 1.5 s of processor time over 2 s of wall time on 4 cores gives
                    // 1.5 / 2 / 4 * 100 = 18.75%. 100% means every core is busy.
                    double wsec = (double)(wall - _lastWall) / Stopwatch.Frequency;
                    // Asking again a fraction of a second later gives numbers too small to
                    // divide by sensibly. Better to admit we do not know than to show 4000%.
                    if (wsec > 0.01)
                        s.Cpu = (float)((cpu - _lastCpu).TotalSeconds / wsec / s.Cores * 100.0);
                }
                // The baseline moves on at every reading, even when the interval was too short to
                // use.
                _lastCpu = cpu; _lastWall = wall; _haveCpu = true;

                s.MemMb = _proc.WorkingSet64 / (1024f * 1024f);
                // A working set of zero falls back to the resident size from the Linux proc file.
                if (s.MemMb <= 0f) s.MemMb = ResidentMb();
            }
            catch { _haveCpu = false; }

            // Managed heap only, read without forcing a collection.
            try { s.ManagedMb = GC.GetTotalMemory(false) / (1024f * 1024f); } catch { }

            try { s.Zdos = ZDOMan.instance != null ? ZDOMan.instance.NrOfObjects() : 0; } catch { }
            try { s.Players = ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 0; } catch { }

            // Drops and beasts are the two counts that keep coming back in world files, so
            // these are what show whether housekeeping is keeping the server where it should
            // be. The drop count comes from our own list rather than FindObjectsOfType: with
            // thousands of drops on the one game thread that was a hitch every two seconds.
            s.Items = GroundItemsList.Count;
            try { s.Creatures = Character.GetAllCharacters().Count; } catch { }

            s.Containers = ContainerRegistry.Count;
            s.CleanTracked = GroundCleanup.Tracked;
            s.CleanQueued = GroundCleanup.Queued;
            s.SweepTracked = GroundSweep.Tracked;
            DeviceSystem.GetState(out s.DeviceBudget, out s.DeviceInterval, out s.Pressure, out s.DeviceQueue);
            s.WorldRunning = WorldCleaner.Running;
            s.WorldProgress = WorldCleaner.Progress;
            s.WorldPending = WorldCleaner.Pending;
            // Both tidy-ups together, since they are both things we have removed for lag on an
            // old world, and one of them alone leaves the number looking as if nothing happened.
            s.Removed = GroundCleanup.Removed + WorldCleaner.Removed;
            s.Moved = GroundSweep.Moved;
            s.HasMore = true;

            // Which part of the assembly this tick is actually spent on. Without this, every
            // lag report on a server becomes an investigation, because the only number there
            // said was the total. This is the first thing to look at, and it costs nothing
            // while nobody is looking since this method only runs while somebody is.
            try { s.ModAll = ModProfile.Window(s.TopNames, s.TopMs); }
            catch { /* never let the meter take the readout down */ }

            // GC collections a minute, from how many there have been since the last reading
            // and how long has passed.
            try
            {
                int gcs = GC.CollectionCount(0);
                float t = Time.unscaledTime;
                // The generation-0 count also rises with every higher-generation collection, so
                // this counts all of them. For example, 3 more over 2 s gives 3 * 60 / 2 = 90 a
                // minute.
                if (_gcAt > 0f && t > _gcAt) s.GcPerMin = (gcs - _gcCount) * 60f / (t - _gcAt);
                _gcCount = gcs; _gcAt = t;
            }
            catch { }

            s.JobsWaiting = Background.Waiting;
            s.JobsFailed = Background.Failed;
            try { s.SavesWaiting = CdServer.SavesWaiting; } catch { }

            s.NetSaved = NetCompression.SavedPercent;
            try { s.SteamState = NetSteam.State; s.SteamConns = NetSteam.Connections; } catch { }

            s.MonstersMoved = MonsterOwnership.HandedOver;
            s.MonstersTrouble = MonsterOwnership.InTrouble;

            // Cows, boars and deer are the one kind of ZDO besides drops which really does pile
            // up, because the game grows them back and nothing takes them away.
            s.Animals = AnimalSystem.Known;

            // What the old-monster sweep is actually removing. Showing nothing when it has figures
            // is what makes it invisible, and then a lag report makes it look like it did nothing.
            s.HasWild = true;
            s.WildWatched = MonsterDespawn.Watched;
            s.WildRemoved = MonsterDespawn.Removed;
            return s;
        }

        static float ResidentMb()
        {
            try
            {
                if (!System.IO.File.Exists("/proc/self/statm")) return 0f;
                string[] f = System.IO.File.ReadAllText("/proc/self/statm").Split(' ');
                long pages;
                // The second field of statm is resident pages, counted here as 4096 bytes each, so
                // 25600 pages make 100 MB. The result is 0 when the file is missing or unreadable.
                if (f.Length > 1 && long.TryParse(f[1], out pages)) return pages * 4096f / (1024f * 1024f);
            }
            catch { }
            return 0f;
        }

        // ----- server side receivers -----

        internal static void OnSub(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer()) return;
                // A sender with no matching peer is refused the same way as a non-admin.
                ZNetPeer peer = net.GetPeer(sender);
                // Anyone may ask, so without this any connection could switch the counter on
                // and cost the server for it. Only an admin may see the readout.
                if (peer == null || !ConfigSync.IsPeerAdmin(peer))
                {
                    // Once per connection is enough to explain why nothing is shown, and this
                    // is what settles it when it does not show.
                    if (Logged.Add(sender))
                    {
                        string who = "?";
                        try { if (peer != null && peer.m_socket != null) who = peer.m_socket.GetHostName(); } catch { }
                        Plugin.Warn("Monitoring: refused '" + (peer != null ? peer.m_playerName : "?") + "' because its id '" + who + "' is not in the server admin list.");
                    }
                    return;
                }
                if (!Subs.ContainsKey(sender)) Plugin.Log("Monitoring: sending readings to admin '" + peer.m_playerName + "'.");
                // Every ask refreshes the timestamp that Step checks against its 12 s expiry.
                Subs[sender] = Time.unscaledTime;
            }
            catch (Exception ex) { Plugin.Warn("Monitoring request failed: " + ex.Message); }
        }

        internal static void OnData(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || net.IsServer()) return;
                ZNetPeer server = net.GetServerPeer();
                // Readings are accepted only from the server peer. Any other sender is ignored.
                if (server == null || server.m_uid != sender) return;
                MonitorSnapshot s = MonitorSnapshot.Read(pkg);
                // A package that cannot be read gives null and changes nothing.
                if (s == null) return;
                s.ReceivedAt = Time.unscaledTime;
                Remember(s);
            }
            catch (Exception ex) { Plugin.Warn("Monitoring data ignored: " + ex.Message); }
        }

        // ----- on demand cleanup -----

        // From the admin buttons. Runs one pass now rather than waiting for the next sweep.
        internal static bool RequestWorldClean()
        {
            ZNet net = ZNet.instance;
            if (net == null || ZRoutedRpc.instance == null) return false;
            // Both local flags are checked before anything is sent, but the server decides again
            // for itself in OnCleanRequest.
            if (!ConfigSync.LocalCanEdit || !Management.LocalIsMaster) return false;
            if (net.IsServer()) return WorldCleaner.Start();
            ZNetPeer peer = net.GetServerPeer();
            if (peer == null) return false;
            ConfigSync.EnsureRegistered();
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcClean, new ZPackage());
            // True only means the request went out, not that a cleanup started.
            return true;
        }

        // From a client's "clean the world" button. Only the master (the first ID in
        // adminlist.txt) may, because clearing someone's building is too large to leave to
        // an account that merely may edit settings.
        internal static void OnCleanRequest(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer()) return;
                ZNetPeer peer = net.GetPeer(sender);
                // Decided from the sender id on the server, not from anything the client sent.
                if (!Management.SenderIsMaster(sender))
                {
                    Plugin.Warn("Refused a 'clean the world' request from '" + (peer != null ? peer.m_playerName : "?") + "': only the admin master (first ID of adminlist.txt) may.");
                    return;
                }
                WorldCleaner.Start();
            }
            catch (Exception ex) { Plugin.Warn("World cleanup request failed: " + ex.Message); }
        }
    }
}
