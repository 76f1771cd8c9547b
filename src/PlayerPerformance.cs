using UnityEngine;

namespace UltimateQOL
{
    // Client-side frame-time sampling
    //
    // Whether this client runs the game well enough to host monsters is a
    // property of the client, not of the world state, so the client measures it
    // and the server rules on the measurements.
    internal static class PlayerPerformance
    {
        /// <summary>
        /// The routed message name the server registers its report handler under.
        /// </summary>
        internal const string RpcName = "Cynotix.UQ.Perf";
        /// <summary>
        /// Written first in every report; OnReport drops any packet whose version differs.
        /// </summary>
        private const int Proto = 1;

        // Averaged over this window, so a single slow frame cannot move anything
        private const float Window = 5f;

        // A frame above this is counted as a hitch regardless of what the average
        // says.
        private const float HitchSeconds = 0.1f;
        /// <summary>
        /// More than 2% of a window's frames above HitchSeconds halves the score. At 300 frames
        /// that is 7 hitches or more.
        /// </summary>
        private const float HitchShare = 0.02f;

        // The first seconds after spawning are spent loading, so they read as
        // slow no matter the hardware
        private const float SpawnGrace = 10f;

        // Re-announced this often even when nothing changed
        private const float KeepAlive = 15f;

        private static int _frames;
        private static int _hitches;
        private static float _time;

        /// <summary>
        /// Below zero means no window is open. The first sampled frame opens one instead of
        /// counting.
        /// </summary>
        private static float _windowStart = -1f;
        private static Player _seenPlayer;
        private static float _spawnedAt = -100f;
        private static float _lastSent = -100f;
        /// <summary>
        /// Lies outside the -1 to 1 range a score can take, so the first report always differs
        /// enough to be sent.
        /// </summary>
        private static float _lastSentScore = -2f;
        /// <summary>
        /// Below zero means no loading spell is being timed.
        /// </summary>
        private static float _quietSince = -1f;

        /// <summary>
        /// -1 means no figure, which is also what the server is told when one is withdrawn.
        /// </summary>
        internal static float LocalScore = -1f;
        // The frame rate behind LocalScore.
        internal static int LocalFps;

        /// <summary>
        /// Each call counts as one frame, measured by Time.unscaledDeltaTime.
        /// </summary>
        internal static void Step()
        {
            // With the feature off or on a dedicated server, nothing is sampled or sent, and any
            // held figure is dropped.
            if (Cfg.NetMonsters == null || !Cfg.NetMonsters.Value || ZNet.instance == null || ZNet.instance.IsDedicated())
            {
                _windowStart = -1f;
                LocalScore = -1f;
                return;
            }
            float now = Time.realtimeSinceStartup;
            Player lp = Player.m_localPlayer;
            // A new local player object, such as after a respawn, restarts the spawn grace.
            if (lp != _seenPlayer)
            {
                _seenPlayer = lp;
                _spawnedAt = now;
                Restart(now);
            }

            // Teleporting loads the destination, which costs frames and has nothing
            // to do with how long this machine can stay up.
            if (lp == null || now - _spawnedAt < SpawnGrace || lp.IsTeleporting())
            {
                Restart(now);
                // Once loading has lasted a whole window, the last figure is
                // withdrawn so the server does not keep counting on it.
                if (_quietSince < 0f) { _quietSince = now; return; }
                // Withdraws only a figure that is actually held, and only once, because LocalScore
                // is then -1.
                if (LocalScore >= 0f && now - _quietSince >= Window)
                {
                    LocalScore = -1f;
                    Report(now);
                }
                return;
            }
            _quietSince = -1f;
            // After the feature was off, this frame only opens a window, since its delta may span
            // the time nothing was sampled.
            if (_windowStart < 0f) { Restart(now); return; }

            float dt = Time.unscaledDeltaTime;
            _frames++;
            _time += dt;
            if (dt > HitchSeconds) _hitches++;
            if (now - _windowStart < Window) return;

            // For example, 300 frames over 5.0 seconds gives 60 fps.
            float fps = _time > 0f ? _frames / _time : 0f;
            float score = GradeOf(fps);
            // A client that stalls constantly is not usable however good its average
            // reads
            if (_frames > 0 && _hitches > _frames * HitchShare) score *= 0.5f;
            LocalScore = score;
            LocalFps = Mathf.RoundToInt(fps);
            Restart(now);
            Report(now);
        }

        private static void Restart(float now)
        {
            _windowStart = now;
            _frames = 0;
            _hitches = 0;
            _time = 0f;
        }

        // 60 and above is a full 1.0; 30 to 60 climbs from 0.6 to 1.0, 20 to 30
        // from 0.3 to 0.6, and 15 to 20 from 0 to 0.3.
        internal static float GradeOf(float fps)
        {
            // For example, 45 fps gives 0.6 + 15/30*0.4 = 0.8, and 25 fps gives 0.45. The bands
            // meet at 30 and 20, so the grade never jumps.
            if (fps >= 60f) return 1f;
            if (fps >= 30f) return 0.6f + ((fps - 30f) / 30f) * 0.4f;
            if (fps >= 20f) return 0.3f + ((fps - 20f) / 10f) * 0.3f;
            if (fps > KeepAlive) return ((fps - KeepAlive) / 5f) * 0.3f;
            return 0f;
        }

        private static void Report(float now)
        {
            ZNet net = ZNet.instance;
            // Only clients report; a host grades nothing to itself.
            if (net == null || net.IsServer()) return;
            // A figure is sent only if it moved by 0.1 or more, or KeepAlive seconds have passed.
            // A withdrawal to -1 always moves far enough.
            if (Mathf.Abs(LocalScore - _lastSentScore) < HitchSeconds && now - _lastSent < KeepAlive) return;
            // Without the mod on the server, _lastSent stays put, so the next window tries again.
            if (!ConfigSync.ServerHasMod || ZRoutedRpc.instance == null) return;
            ZNetPeer server = net.GetServerPeer();
            if (server == null) return;
            try
            {
                var pkg = new ZPackage();
                pkg.Write(Proto);
                pkg.Write(LocalScore);
                pkg.Write(LocalFps);
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcName, pkg);
                // Updated only after the send went out, so a failed send is retried.
                _lastSent = now;
                _lastSentScore = LocalScore;
            }
            catch { }
        }

        /// <summary>
        /// Runs on the server and reads the fields in the order Report writes them: version, score,
        /// fps.
        /// </summary>
        internal static void OnReport(long sender, ZPackage pkg)
        {
            try
            {
                var net = ZNet.instance;
                if (net == null || !net.IsServer() || pkg == null) return;
                if (pkg.ReadInt() != Proto) return;
                float score = pkg.ReadSingle();
                int fps = pkg.ReadInt();
                // NaN would compare false on every check it met, leaving the client in
                // a state nothing could change - treat it as a full report instead.
                if (float.IsNaN(score) || score > 1f) score = 1f;
                // Any negative value becomes -1, the single "no figure" value.
                if (score < 0f) score = -1f;
                MonsterOwnership.NotePerformance(sender, score, Mathf.Clamp(fps, 0, 999));
            }
            catch { }
        }
    }
}
