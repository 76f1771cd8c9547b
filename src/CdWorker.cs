using System;
using System.Collections.Concurrent;
using System.Threading;

namespace UltimateQOL
{
    // A unit of work run off the main thread.
    internal sealed class CdJob
    {
        internal Action Run;
        internal volatile bool Done;
        internal string Error;
        internal object Tag;
    }

    // Runs jobs on one background thread; finished jobs are taken back on the main thread.
    internal sealed class CdWorker
    {
        Thread _thread;
        /// <summary>
        /// Bounded to 64 jobs; TryAdd fails at once when full, without blocking.
        /// </summary>
        readonly BlockingCollection<CdJob> _in = new BlockingCollection<CdJob>(new ConcurrentQueue<CdJob>(), 64);
        readonly ConcurrentQueue<CdJob> _out = new ConcurrentQueue<CdJob>();
        int _pending;

        internal int Pending { get { return Volatile.Read(ref _pending); } }

        internal bool Submit(CdJob job)
        {
            if (_thread == null)
            {
                // A background thread, started on the first Submit, so it never keeps the process
                // alive.
                _thread = new Thread(Loop) { IsBackground = true, Name = "UQ-CharacterData" };
                _thread.Start();
            }
            // Pending counts a job from Submit until TryTake, including finished jobs not yet
            // taken.
            Interlocked.Increment(ref _pending);
            if (_in.TryAdd(job)) return true;
            Interlocked.Decrement(ref _pending); // queue full; the caller keeps the data
            return false;
        }

        internal bool TryTake(out CdJob job)
        {
            if (_out.TryDequeue(out job)) { Interlocked.Decrement(ref _pending); return true; }
            return false;
        }

        void Loop()
        {
            foreach (CdJob job in _in.GetConsumingEnumerable())
            {
                try { job.Run(); }
                catch (Exception e) { job.Error = e.Message; }
                job.Done = true;
                _out.Enqueue(job);
            }
        }
    }
}
