/*
 * Holds an application quit back until the last character data has been sent or a time limit
 * passes. Init hooks Application.wantsToQuit once; WantsToQuit asks Intercept, which starts the
 * Sequence coroutine on the plugin instance when the client or the host side has something to
 * send, and that cancels this quit. Sequence starts both sides, polls them each frame, shows a
 * centre message about once a second, then calls resume with _bypass set. The resume delegate sets
 * _quitAllowed before quitting again, so every later wantsToQuit returns true.
 */
using System;
using System.Collections;
using UnityEngine;

namespace UltimateQOL
{
    // Quit and restart both go through UnityEngine.Application.Quit(); the last save is sent first.
    internal static class CdLeave
    {
        /// <summary>
        /// After 20 seconds without both sides finished, the wait ends, flushed becomes false and
        /// the quit goes ahead anyway.
        /// </summary>
        internal const float MaxSeconds = 20f;
        /// <summary>
        /// True from Intercept until Sequence finishes; CdClient reads it to hold back new captures
        /// and change wishes while leaving.
        /// </summary>
        internal static bool Running;

        static bool _bypass;
        static bool _quitAllowed;
        static bool _hooked;

        internal static void Init()
        {
            // Prevents a second subscription, which would run the quit check twice per quit.
            if (_hooked) return;
            _hooked = true;
            UnityEngine.Application.wantsToQuit += WantsToQuit;
        }

        static bool WantsToQuit()
        {
            try
            {
                if (_quitAllowed) return true;
                // Intercept returns true when it took over the quit, so wantsToQuit gets false and
                // this quit is cancelled until the coroutine calls the delegate.
                return !Intercept(delegate { _quitAllowed = true; UnityEngine.Application.Quit(); });
            }
            catch (Exception e) { Plugin.Warn("CharacterData: quit check failed: " + e.Message); return true; }
        }

        // True when a save is needing to happen and the resume has been scheduled.
        internal static bool Intercept(Action resume)
        {
            // _bypass is true only while resume runs, so a resume that quits or restarts is not
            // intercepted again.
            if (_bypass || _quitAllowed) return false;
            if (Running) return true; // already at work on it; swallow further quits
            bool wantClient = CdClient.CanLeaveSave();
            bool wantServer = CdServer.HasFlushable();
            if (!wantClient && !wantServer) return false;
            Plugin backing = Plugin.Instance;
            if (backing == null) return false; // cannot schedule; let the quit proceed

            Running = true;
            backing.StartCoroutine(Sequence(wantClient, wantServer, resume));
            return true;
        }

        static IEnumerator Sequence(bool client, bool server, Action resume)
        {
            float start = Time.realtimeSinceStartup;
            float nextMessage = 0f;
            bool clientDone = true, serverDone = true, flushed = true;

            // Start both sides before polling. A player leaving a host can have both accounts
            // active.
            try
            {
                // A count of zero from BeginFlushAll means the server side has nothing to wait
                // for.
                if (server) serverDone = CdServer.BeginFlushAll() == 0;
                // BeginLeaveSave returns false when no bytes were captured, so the client side
                // counts as already done.
                if (client) clientDone = !CdClient.BeginLeaveSave();
            }
            catch (Exception e) { Plugin.Warn("CharacterData: the last save could not start: " + e.Message); clientDone = serverDone = true; flushed = false; }

            while (true)
            {
                float now = Time.realtimeSinceStartup;
                bool polled = true;
                try
                {
                    if (!clientDone) clientDone = CdClient.LeaveSaveFinished();
                    if (!serverDone) serverDone = CdServer.FlushAllDone();
                }
                catch { polled = false; flushed = false; }
                // A poll that throws ends the wait and marks the flush as not completed.
                if (!polled || (clientDone && serverDone)) break;

                if (now - start > MaxSeconds)
                {
                    Plugin.Warn("CharacterData: the last save was not confirmed within " + (int)MaxSeconds + " s; leaving anyway.");
                    flushed = false;
                    break;
                }
                if (now >= nextMessage)
                {
                    nextMessage = now + 1f;
                    try { if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Translation.T("cd_leave_saving")); }
                    catch { }
                }
                yield return null;
            }

            if (client)
            {
                if (CdClient.LeaveSaveOk) Plugin.Log("CharacterData: the server confirmed the last version of the character.");
                else Plugin.Warn("CharacterData: the server did not confirm the last version of the character.");
            }
            // The flush is noted as finished only after no exception, no timeout and no reported
            // server problem.
            if (server && flushed && !CdServer.FlushHadProblem()) CdServer.NoteFlushFinished();

            Running = false;
            _bypass = true;
            try { if (resume != null) resume(); yield break; }
            catch (Exception e) { Plugin.Warn("CharacterData: could not continue leaving: " + e.Message); yield break; }
            finally { _bypass = false; }
        }

        internal static bool Linger() { return true; }
    }
}
