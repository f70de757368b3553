using System;
using System.Collections.Concurrent;
using System.Threading;

namespace TiaBridge.Openness
{
    /// <summary>
    /// Single background thread with STA apartment state.
    /// TIA Openness COM calls require STA; all calls must funnel through here.
    /// </summary>
    public sealed class StaWorker : IDisposable
    {
        readonly Thread _thread;
        readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        public StaWorker()
        {
            // A background thread, so a worker that was never disposed does not keep the process
            // alive.
            _thread = new Thread(RunLoop) { IsBackground = true };
            _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        /// <summary>
        /// Runs queued actions one at a time in order until CompleteAdding is called and the queue
        /// drains.
        /// </summary>
        void RunLoop()
        {
            foreach (var work in _queue.GetConsumingEnumerable())
                work();
        }

        /// <summary>Run func on the STA thread and return its result.</summary>
        public T Invoke<T>(Func<T> func)
        {
            // Written by the worker thread and read after the wait, which gives the ordering the
            // read needs.
            T result = default(T);
            Exception error = null;
            using (var done = new ManualResetEventSlim(false))
            {
                _queue.Add(delegate
                {
                    try { result = func(); }
                    catch (Exception ex) { error = ex; }
                    finally { done.Set(); }
                });
                // Blocks the caller until the action has run. Calling Invoke from the worker
                // thread itself would deadlock.
                done.Wait();
            }
            if (error != null)
                throw new Exception(error.GetType().FullName + ": " + error.Message);
            return result;
        }

        public void Dispose()
        {
            _queue.CompleteAdding();
            // Returns after two seconds even if an action is still running.
            _thread.Join(TimeSpan.FromSeconds(2));
        }
    }
}
