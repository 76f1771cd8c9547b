/*
 * Measures the local client's frame rate over 5-second windows, grades it from 0 to 1, and sends
 * the grade with the rounded FPS to the server through a routed RPC. Step must run every frame and
 * owns all window state. Restart clears the counters when the player changes, while the player is
 * not ready, and after each finished window. On the server, OnReport validates the values and
 * passes them to MonsterOwnership.NotePerformance.
 */
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    internal static class PlayerPerformance
    {
        internal const string RpcName = "Cynotix.UQ.Perf";
        private const int Proto = 1;
        private const float Window = 5f;               // measured per window
        private const float HitchSeconds = 0.100f;     // a frame longer than this is a hitch
        private const float HitchShare = 0.02f;        // and more than this share of frames, halves it
        private const float SpawnGrace = 10f;
        private const float KeepAlive = 15f;

        private static int _frames;
        private static int _hitches;
        private static float _time;
        private static float _windowStart = -1f;
        private static float _spawnedAt = -100f;
        private static float _lastSent = -100f;
        private static float _lastSentScore = -2f;
        private static float _quietSince = -1f;
        /// <summary>
        /// A different local player object, including null, restarts the 10-second spawn grace.
        /// </summary>
        private static Player _seenPlayer;

        internal static float LocalScore = -1f;   // -1 until this client has its own reading
        internal static int LocalFps;

        /// <summary>
        /// Called every frame for every client. Measures this client's own frame time and reports it when it has enough of one. -1 on a dedicated server or when Monster Net Handling is off.
        /// </summary>
        internal static void Step()
        {
            if (Cfg.NetMonsters == null || !Cfg.NetMonsters.Value || ZNet.instance == null || ZNet.instance.IsDedicated())
            {
                _windowStart = -1f;
                LocalScore = -1f;
                return;
            }
            float now = Time.realtimeSinceStartup;

            Player player = Player.m_localPlayer;
            if (player != _seenPlayer) { _seenPlayer = player; _spawnedAt = now; Restart(now); }
            bool ready = player != null && now - _spawnedAt >= SpawnGrace && !player.IsTeleporting();
            // While not ready, the first such frame records _quietSince. Once a held score has
            // been quiet for 5 seconds, it is reset to -1 and reported.
            if (!ready) { Restart(now); if (_quietSince < 0f) _quietSince = now; else if (LocalScore >= 0f && now - _quietSince >= 5f) { LocalScore = -1f; Report(now); } return; }
            _quietSince = -1f;

            // After a reset to -1, the window starts on this frame, and this frame is not counted.
            if (_windowStart < 0f) { Restart(now); return; }

            float dt = Time.unscaledDeltaTime;
            _frames++;
            _time += dt;
            if (dt > HitchSeconds) _hitches++;
            if (now - _windowStart < Window) return;

            // FPS is frames divided by summed frame time, so 250 frames in 5.0 s gives 50.
            float fps = _time > 0f ? _frames / _time : 0f;
            float score = GradeOf(fps);
            // FPS alone reads a stutter and a steady rate as the same. Losing more than 2 percent of frames to hitches, those over 100 ms, scores half.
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

        internal static float GradeOf(float fps)
        {
            if (fps >= 60f) return 1f;
            // The grade is piecewise linear: 45 fps gives 0.6 + 15/30 * 0.4 = 0.8, 25 gives 0.45
            // and 17 gives 0.12. At 15 or below it is 0, and at 60 or above it is 1.
            if (fps >= 30f) return 0.6f + (fps - 30f) / 30f * 0.4f;
            if (fps >= 20f) return 0.3f + (fps - 20f) / 10f * 0.3f;
            if (fps > KeepAlive) return (fps - KeepAlive) / 5f * 0.3f;
            return 0f;
        }

        private static void Report(float now)
        {
            ZNet net = ZNet.instance;
            if (net == null || net.IsServer()) return;
            // A report is sent only when the score moved by at least 0.1 or 15 seconds have passed
            // since the last send. Skipped or failed sends leave _lastSent unchanged.
            if (Mathf.Abs(LocalScore - _lastSentScore) < 0.1f && now - _lastSent < KeepAlive) return;
            if (!ConfigSync.ServerHasMod || ZRoutedRpc.instance == null) return;
            ZNetPeer host = net.GetServerPeer();
            if (host == null) return;

            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(Proto);
                pkg.Write(LocalScore);
                pkg.Write(LocalFps);
                ZRoutedRpc.instance.InvokeRoutedRPC(host.m_uid, RpcName, pkg);
                _lastSent = now;
                _lastSentScore = LocalScore;
            }
            catch { }
        }

        internal static void OnReport(long sender, ZPackage pkg)
        {
            try
            {
                ZNet net = ZNet.instance;
                if (net == null || !net.IsServer() || pkg == null) return;
                if (pkg.ReadInt() != Proto) return;
                float score = pkg.ReadSingle();
                int fps = pkg.ReadInt();
                // NaN and values above 1 become 1, and the FPS is clamped to 0 through 999.
                if (float.IsNaN(score) || score > 1f) score = 1f;
                // Any negative value means this client has no measurement yet.
                if (score < 0f) score = -1f;
                MonsterOwnership.NotePerformance(sender, score, Mathf.Clamp(fps, 0, 999));
            }
            catch { }
        }
    }
}
