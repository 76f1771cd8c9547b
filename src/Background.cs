using System;
using System.Collections.Generic;
using System.Threading;

namespace UltimateQOL
{
    // One long-lived background thread that runs queued jobs one after another. A job that throws
    // is counted and its message is logged. If the thread cannot be made, every job runs right
    // where Run was called, so nothing queues and nothing is lost.
    internal static class Background
    {
        /// <summary>
        /// Jobs and Idle change only under Gate, so Idle is never left set while a job sits in the
        /// queue.
        /// </summary>
        private static readonly Queue<Action> Jobs = new Queue<Action>();
        private static readonly object Gate = new object();
        private static readonly AutoResetEvent Wake = new AutoResetEvent(initialState: false);
        private static readonly ManualResetEvent Idle = new ManualResetEvent(initialState: true);
        private static Thread _thread;
        private static volatile bool _broken;
        private static int _done;
        private static int _failed;

        // Jobs queued and not yet started.
        internal static int Waiting
        {
            get { lock (Gate) return Jobs.Count; }
        }

        internal static int Failed
        {
            get { return _failed; }
        }

        /// <summary>
        /// A null job is ignored. Once the thread is known to be unavailable, every job runs at
        /// once on the caller's thread.
        /// </summary>
        internal static void Run(Action work)
        {
            if (work == null)
                return;
            if (!Ensure())
            {
                Inline(work);
                return;
            }

            lock (Gate)
            {
                Jobs.Enqueue(work);
                // Reset happens under the same lock as the enqueue. A Wait that starts after this
                // sees the job as pending.
                Idle.Reset();
            }

            // AutoResetEvent keeps one Set until the loop waits, so a job queued just before the
            // loop sleeps still wakes it.
            Wake.Set();
        }

        // Waits, up to ms, until nothing is queued or running. True once the work has drained
        // (or there is no background thread), false if the time ran out first.
        internal static bool Wait(int ms)
        {
            // Without a thread, jobs already ran inside Run, so nothing is pending.
            if (_thread == null || _broken)
                return true;
            // On the background thread itself the queue would not drain until this returns, so
            // waiting would only cost the time asked.
            if (Thread.CurrentThread == _thread)
                return true;
            return Idle.WaitOne(ms);
        }

        internal static string ReportLine()
        {
            int waiting;
            lock (Gate)
                waiting = Jobs.Count;
            return "Background work: "
                + (_broken ? "off (done on the game's thread)" : _thread != null ? "on" : "not started")
                + ", jobs done " + _done
                + ", failed " + _failed
                + ", waiting " + waiting;
        }

        private static void Inline(Action work)
        {
            try
            {
                work();
                _done++;
            }
            catch (Exception exc)
            {
                _failed++;
                Plugin.Warn("Background job failed: " + exc.Message);
            }
        }

        private static bool Ensure()
        {
            if (_broken)
                return false;
            if (_thread != null)
                return true;
            try
            {
                // IsBackground lets the process exit without waiting for this endless loop.
                _thread = new Thread(Loop)
                {
                    IsBackground = true,
                    Name = "UQ-Background",
                    Priority = ThreadPriority.BelowNormal
                };
                _thread.Start();
                return true;
            }
            catch (Exception exc)
            {
                // Broken is never reset, so creating the thread is tried only once.
                _broken = true;
                _thread = null;
                Plugin.Warn("Background work is not available (" + exc.Message + "): done on the game's thread.");
                return false;
            }
        }

        private static void Loop()
        {
            while (true)
            {
                Action next = null;
                lock (Gate)
                {
                    // Idle is set only here, after the previous job has returned. Set therefore
                    // means nothing is queued and nothing is running.
                    if (Jobs.Count > 0)
                        next = Jobs.Dequeue();
                    else
                        Idle.Set();
                }

                if (next == null)
                {
                    // The one-second timeout makes the loop recheck the queue even without a wake.
                    Wake.WaitOne(1000);
                    continue;
                }

                try
                {
                    next();
                    Interlocked.Increment(ref _done);
                }
                catch (Exception exc)
                {
                    Interlocked.Increment(ref _failed);
                    // A throw escaping the loop would end the only worker, so a failing log call
                    // is swallowed too.
                    try { Plugin.Warn("Background job failed: " + exc.Message); }
                    catch { }
                }
            }
        }
    }
}
