/*
 * Follows one world save from NoteStarted until Poll decides it has ended, then calls
 * CdServer.OnWorldSaved only when the save looks successful. When ZNet has SaveWorldThread,
 * NoteThreadEnded supplies the end and the failure flag. Otherwise Poll reads m_saveThread and
 * treats the save as done once that thread is gone and more than 3 seconds have passed. Poll has
 * to be called repeatedly, and it gives up after 180 seconds.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace UltimateQOL
{
    // Asks when the world save is done.  Where the game has a save thread routine, its end is
    // reported to this class; otherwise the end of the save thread is read by polling.  In both
    // cases the world database file has to have been written since the save started before the
    // characters follow.
    internal static class CdWorldSaveWatch
    {
        internal static readonly bool FinalizerAvailable =
            AccessTools.Method(typeof(ZNet), "SaveWorldThread") != null;

        private static readonly FieldInfo F_saveThread =
            AccessTools.Field(typeof(ZNet), "m_saveThread");
        private static readonly MethodInfo M_dbPath = AccessTools.Method(typeof(World), "GetDBPath", Type.EmptyTypes);

        private static volatile bool _watching;
        private static volatile bool _threadDone;
        private static volatile bool _threadFailed;
        private static float _startedAt;
        private static DateTime _startedUtc;

        internal static bool Busy { get { return _watching; } }

        internal static void Reset()
        {
            _watching = false;
            _threadDone = false;
            _threadFailed = false;
        }

        internal static void NoteStarted()
        {
            // Nothing is watched while CdServer is disabled, so Poll returns at once.
            if (!CdServer.Enabled) return;
            _watching = true;
            _threadDone = false;
            _threadFailed = false;
            _startedAt = Time.realtimeSinceStartup;
            _startedUtc = DateTime.UtcNow;
        }

        internal static void NoteThreadEnded(bool failed)
        {
            _threadFailed = failed;
            _threadDone = true;
        }

        internal static void Poll()
        {
            if (!_watching) return;
            float now = Time.realtimeSinceStartup;
            bool done;
            if (FinalizerAvailable)
            {
                done = _threadDone;
            }
            else
            {
                Thread t = null;
                try { t = F_saveThread != null && ZNet.instance != null ? F_saveThread.GetValue(ZNet.instance) as Thread : null; }
                catch { }
                // The 3-second floor keeps a thread that has not yet appeared from reading as
                // finished; for example, no thread at 2 s is not done, but a dead thread at 3.5 s
                // is.
                done = (t == null || !t.IsAlive) && now - _startedAt > 3f;
            }
            if (!done)
            {
                if (now - _startedAt > 180f)
                {
                    _watching = false;
                    Plugin.Warn("CharacterData: the world save did not report an end; characters are not triggered by it this time.");
                }
                return;
            }
            _watching = false;
            // The failure flag is only meaningful with the finalizer; both branches that reject
            // the save only warn, and OnWorldSaved is skipped.
            if (FinalizerAvailable && _threadFailed) Plugin.Warn("CharacterData: the world save was not confirmed as successful; characters are not triggered by it this time.");
            else if (DatabaseIsFresh()) CdServer.OnWorldSaved();
            else Plugin.Warn("CharacterData: the world save was not confirmed as successful; characters are not triggered by it this time.");
        }

        private static bool DatabaseIsFresh()
        {
            try
            {
                string path = null;
                if (CdGame.CurrentWorld != null && M_dbPath != null) path = M_dbPath.Invoke(CdGame.CurrentWorld, null) as string;
                // When the database path is unknown or missing, the result follows
                // FinalizerAvailable: the thread-end report alone counts with a finalizer, and
                // never without one.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return FinalizerAvailable;
                // Allows 2 seconds of slack; with a start at time t, a file stamped t − 1.5 s
                // passes and one stamped t − 3 s fails.
                return File.GetLastWriteTimeUtc(path) >= _startedUtc.AddSeconds(-2);
            }
            catch { return FinalizerAvailable; }
        }
    }
}
