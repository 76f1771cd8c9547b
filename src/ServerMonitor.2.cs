/*
 * Runs the monitoring exchange between admin clients and the server. A client's repeated Watch
 * calls send a subscribe RPC every 4 s, and the server's OnSub records the sender only if the
 * server's own admin list approves it. Every 2 s, Step on the server drops subscribers silent for
 * over 12 s, builds a MonitorSnapshot and routes it to each one. OnData on the client accepts it
 * only from the server peer and stores it in Latest. A server viewing its own panel gets Latest
 * directly, and world-clean requests pass the same server-side admin check.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltimateQOL
{
    // "Control panel > Monitoring": the server measures itself and sends the
    // readings to ADMINS ONLY, approved on the receiving end as well.
    internal static class ServerMonitor
    {
        internal const string RpcSub = "Cynotix.UQ.MonSub";
        internal const string RpcData = "Cynotix.UQ.MonData";
        internal const string RpcClean = "Cynotix.UQ.CleanReq";
        /// <summary>
        /// Maps each subscriber's peer id to the unscaled time of its last subscribe request; Dead
        /// is scratch space for expiry, since Subs cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly Dictionary<long, float> Subs = new Dictionary<long, float>();
        private static readonly List<long> Dead = new List<long>(4);
        /// <summary>
        /// Peers already reported as refused, so each refusal warning appears once per session.
        /// </summary>
        private static readonly HashSet<long> Logged = new HashSet<long>();
        private static bool _silentWarned;

        private static float _nextSample;
        private static float _localUntil;
        private static float _nextSub;
        internal static MonitorSnapshot Latest;

        /// <summary>
        /// Resetting _firstAsk and _silentWarned lets the 15 s no-reply warning fire again next
        /// session; clearing _haveCpu stops the first CPU reading from being a delta against stale
        /// samples.
        /// </summary>
        internal static void ResetSession()
        {
            Subs.Clear();
            Dead.Clear();
            Logged.Clear();
            _firstAsk = -1f;
            _silentWarned = false;
            Latest = null;
            _nextSample = 0;
            _localUntil = 0;
            _nextSub = 0;
            _haveCpu = false;
        }

        /// <summary>
        /// Must be called repeatedly while the panel is open; on the server each call extends local
        /// sampling by 6 s, so Step stops building snapshots 6 s after the last call.
        /// </summary>
        internal static void Watch()
        {
            var net = ZNet.instance;
            if (net == null) return;
            var now = Time.unscaledTime;
            if (net.IsServer())
            {
                _localUntil = now + 6f; // the control panel open
            }
            else
            {
                // The first Watch call of the session starts the 15 s clock that the one-time
                // warning measures against.
                if (_firstAsk < 0) _firstAsk = now;
                // A connected admin that never hears back is the common
                // case of the mod not being installed on the server. Reported
                // once, with something to act on.
                if (!_silentWarned && Latest == null && now - _firstAsk > 15f)
                {
                    _silentWarned = true;
                    Plugin.Warn("Monitoring: no reading arrived from the server after 15 s. Check that the server runs this mod and that your id is in its admin list (see the server log).");
                }
                // Requests go out every 4 s, well inside the server's 12 s expiry, so one lost
                // request does not drop the subscription.
                if (now < _nextSub) return;
                _nextSub = now + 4f;
                var peer = net.GetServerPeer();
                if (peer == null || ZRoutedRpc.instance == null) return;
                // Approval is checked BY THE SERVER against its own admin
                // list (OnSub).
                ConfigSync.EnsureRegistered();
                // The request carries no data; the sender id alone identifies the subscriber.
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcSub, new ZPackage());
            }
        }

        internal static void Step()
        {
            // Frame timing accumulates on every call, even on clients; everything after this is
            // server-only and limited to one pass every 2 s.
            Perf.Frame(Time.unscaledDeltaTime);
            var net = ZNet.instance;
            if (net == null || !net.IsServer()) return;
            var now = Time.unscaledTime;
            if (now < _nextSample) return;
            _nextSample = now + 2f;

            // Expire lost subscribers (pause menu, closed game, lost link).
            Dead.Clear();
            // A subscriber last heard at 100 s is dropped by the first pass after 112 s.
            foreach (var kv in Subs) if (now - kv.Value > 12f) Dead.Add(kv.Key);
            for (int i = 0; i < Dead.Count; i++) Subs.Remove(Dead[i]);

            var local = now < _localUntil;
            if (!local && Subs.Count == 0)
            {
                // With nobody watching, the accumulated frame data is emptied so the next snapshot
                // covers only recent frames, and the CPU baseline is dropped so the first reading
                // does not average over the idle gap.
                Perf.Take(out _, out _, null); // discard what accumulated unseen
                _haveCpu = false;
                return;
            }

            var snap = Build();
            if (local) { snap.ReceivedAt = now; Latest = snap; } // own panel: no round trip
            if (ZRoutedRpc.instance == null) return;
            foreach (var kv in Subs)
            {
                var pkg = new ZPackage();
                // Each subscriber gets its own package, written from the same snapshot.
                snap.Write(pkg);
                ZRoutedRpc.instance.InvokeRoutedRPC(kv.Key, RpcData, pkg);
            }
        }

        private static MonitorSnapshot Build()
        {
            var s = new MonitorSnapshot();
            // Cpu stays -1 on the first sample after a reset, because it needs a previous reading
            // to take a difference from.
            Perf.Take(out s.FrameAvg, out s.FrameMax, s.Mod);

            // CPU: a delta of the process clock against the wall clock,
            // spread over all cores, for the whole server process.
            s.Cpu = -1f;
            try
            {
                if (_proc == null) _proc = System.Diagnostics.Process.GetCurrentProcess();
                _proc.Refresh();
                var cpu = _proc.TotalProcessorTime;
                var wall = System.Diagnostics.Stopwatch.GetTimestamp();
                s.Cores = Math.Max(1, Environment.ProcessorCount);
                if (_haveCpu)
                {
                    // 1.6 s of process CPU time over 2 s of wall time on 4 cores gives 1.6 / 2 / 4
                    // * 100 = 20%; gaps of 0.01 s or less leave Cpu at -1.
                    var dt = (wall - _lastWall) / (double)System.Diagnostics.Stopwatch.Frequency;
                    if (dt > 0.01)
                        s.Cpu = (float)((cpu - _lastCpu).TotalSeconds / dt / s.Cores * 100.0);
                }
                // The baseline is stored even when no value was produced, so the next call can
                // take a delta.
                _lastCpu = cpu; _lastWall = wall; _haveCpu = true;
                s.MemMb = _proc.WorkingSet64 / (1024f * 1024f);
                // A working set of 0 falls back to reading the resident size directly.
                if (s.MemMb <= 0) s.MemMb = ResidentMb();
            }
            catch { _haveCpu = false; }
            try { s.ManagedMb = GC.GetTotalMemory(false) / (1024f * 1024f); } catch { } // managed heap

            try { s.Zdos = ZDOMan.instance != null ? ZDOMan.instance.NrOfObjects() : 0; } catch { }
            try { s.Players = ZNet.instance != null ? ZNet.instance.GetNrOfPlayers() : 0; } catch { }
            s.Items = GroundItemsList.Count;
            try { s.Creatures = Character.GetAllCharacters().Count; } catch { }
            s.Containers = ContainerRegistry.Count;

            // The rest is copied from other subsystems' static state; Removed adds the ground and
            // world cleaners' totals.
            s.CleanTracked = GroundCleanup.Tracked;
            s.CleanQueued = GroundCleanup.Queued;
            s.SweepTracked = GroundSweep.Tracked;
            DeviceSystem.GetState(out s.DeviceBudget, out s.DeviceInterval, out s.Pressure, out s.DeviceQueue);
            s.WorldRunning = WorldCleaner.Running;
            s.WorldProgress = WorldCleaner.Progress;
            s.WorldPending = WorldCleaner.Pending;
            s.Removed = GroundCleanup.Removed + WorldCleaner.Removed;
            s.Moved = GroundSweep.Moved;
            return s;
        }

        private static float ResidentMb()
        {
            // Process.WorkingSet64 is not populated on every runtime/version.
            // On Linux the resident size is read from this process's own
            // entry; used only when the framework figure is missing.
            try
            {
                // The second field of statm is resident pages, taken as 4096 bytes each: 25600
                // pages gives 100 MB. A missing or unparsable file gives 0.
                if (!System.IO.File.Exists("/proc/self/statm")) return 0f;
                var text = System.IO.File.ReadAllText("/proc/self/statm").Split(' ');
                long pages;
                if (text.Length > 1 && long.TryParse(text[1], out pages))
                    return pages * 4096f / (1024f * 1024f);
            }
            catch { }
            return 0f;
        }
        private static float _firstAsk = -1f;

        private static System.Diagnostics.Process _proc;
        private static TimeSpan _lastCpu;
        private static long _lastWall;
        private static bool _haveCpu;

        internal static void OnSub(long sender, ZPackage pkg)
        {
            try
            {
                var net = ZNet.instance;
                if (net == null || !net.IsServer()) return;
                var peer = net.GetPeer(sender);
                // Server-side admin check, reading the server's OWN config -
                // never the client's - and logging each client's id ONCE:
                // the request repeats every few seconds while the panel is
                // open.
                if (peer == null || !ConfigSync.IsPeerAdmin(peer))
                {
                    // HashSet.Add returns false on repeats, so each refused sender is logged once;
                    // the reported id is the socket's host name.
                    if (Logged.Add(sender))
                    {
                        var nm = "?";
                        try { if (peer != null && peer.m_socket != null) nm = peer.m_socket.GetHostName(); } catch { }
                        Plugin.Warn("Monitoring: refused '" + (peer != null ? peer.m_playerName : "?")
                            + "' because its id '" + nm + "' is not in the server admin list.");
                    }
                    return;
                }
                // A repeat request only refreshes the timestamp; only the first accepted request
                // is logged.
                if (!Subs.ContainsKey(sender)) Plugin.Log("Monitoring: sending readings to admin '" + peer.m_playerName + "'.");
                Subs[sender] = Time.unscaledTime;
            }
            catch (Exception ex) { Plugin.Warn("Monitoring request failed: " + ex.Message); }
        }

        internal static void OnData(long sender, ZPackage pkg)
        {
            try
            {
                var net = ZNet.instance;
                if (net == null || net.IsServer()) return;
                var peer = net.GetServerPeer();
                // Snapshots from any sender other than the server peer are dropped, and a null
                // read is ignored.
                if (peer == null || peer.m_uid != sender) return;
                var snap = MonitorSnapshot.Read(pkg);
                if (snap == null) return;
                snap.ReceivedAt = Time.unscaledTime;
                Latest = snap;
            }
            catch (Exception ex) { Plugin.Warn("Monitoring data ignored: " + ex.Message); }
        }

        /// <summary>The button on the server tab: run the world pass now,
        /// on the server.</summary>
        internal static bool RequestWorldClean()
        {
            // True on a client means only that the request was sent; the server repeats the admin
            // check and sends nothing back.
            var net = ZNet.instance;
            if (net == null || ZRoutedRpc.instance == null) return false;
            // LocalCanEdit is a client-side gate; OnCleanRequest checks again on the server
            // against its own admin list.
            if (!ConfigSync.LocalCanEdit) return false;
            if (net.IsServer()) return WorldCleaner.Start();
            var peer = net.GetServerPeer();
            if (peer == null) return false;
            ConfigSync.EnsureRegistered();
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, RpcClean, new ZPackage());
            return true;
        }

        internal static void OnCleanRequest(long sender, ZPackage pkg)
        {
            try
            {
                var net = ZNet.instance;
                if (net == null || !net.IsServer()) return;
                var peer = net.GetPeer(sender);
                // Server-side approval against the server's own admin list.
                if (peer == null || !ConfigSync.IsPeerAdmin(peer))
                {
                    // Every refused clean request is logged, with no once-only filter.
                    Plugin.Warn("Refused a 'clean the world' request from '" + (peer != null ? peer.m_playerName : "?") + "': not in the server admin list.");
                    return;
                }
                // The result of WorldCleaner.Start is not reported back to the requester.
                WorldCleaner.Start();
            }
            catch (Exception ex) { Plugin.Warn("World cleanup request failed: " + ex.Message); }
        }

    }
}
