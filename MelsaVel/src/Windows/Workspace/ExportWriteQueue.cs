using System;
using System.Collections.Generic;
using System.Threading;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// A bounded write queue of the exports: one background thread runs the queued writes in
    /// order, apart from the thread that fetches rows. The producer blocks in WaitForCapacity while
    /// `capacity` batches are pending, so fetched data never piles up in memory. The first failed
    /// write is kept in Error and stops the queue.
    /// </summary>
    public sealed class ExportWriteQueue : IDisposable
    {
        private readonly int Capacity;
        private readonly Queue<Action> Pending = new Queue<Action>();
        private readonly object Lock = new object();
        private readonly Thread Worker;
        private bool Running;
        private bool Cancelled;
        private bool Disposed;

        public Exception Error { get; private set; }

        public ExportWriteQueue(int capacity)
        {
            Capacity = Math.Max(1, capacity);
            Worker = new Thread(Run) { IsBackground = true, Name = "ExportWriteQueue" };
            Worker.Start();
        }

        public void Enqueue(Action action)
        {
            lock (Lock)
            {
                if (Cancelled || Disposed || Error != null) return;
                Pending.Enqueue(action);
                Monitor.PulseAll(Lock);
            }
        }

        /// <summary>
        /// Blocks until fewer than the capacity of batches are pending (the running one counts),
        /// the queue is cancelled, or `isCancelled` says so. A failed write is rethrown here, so
        /// the producer stops fetching.
        /// </summary>
        public void WaitForCapacity(Func<bool> isCancelled = null)
        {
            lock (Lock)
            {
                while (Error == null && !Cancelled && !Disposed
                    && Pending.Count + (Running ? 1 : 0) >= Capacity
                    && !(isCancelled?.Invoke() ?? false))
                {
                    Monitor.Wait(Lock, 25);
                }
                if (Error != null) throw Error;
            }
        }

        /// <summary>
        /// Blocks until every queued write has run, or the queue is cancelled or failed, or
        /// `isCancelled` says so.
        /// </summary>
        public void Drain(Func<bool> isCancelled = null)
        {
            lock (Lock)
            {
                while (Error == null && !Cancelled && !Disposed
                    && (Pending.Count > 0 || Running)
                    && !(isCancelled?.Invoke() ?? false))
                {
                    Monitor.Wait(Lock, 25);
                }
            }
        }

        /// <summary>
        /// Drops the writes not yet started; the running one finishes.
        /// </summary>
        public void Cancel()
        {
            lock (Lock)
            {
                Cancelled = true;
                Pending.Clear();
                Monitor.PulseAll(Lock);
            }
        }

        private void Run()
        {
            while (true)
            {
                Action action;
                lock (Lock)
                {
                    while (Pending.Count == 0 && !Disposed)
                    {
                        Monitor.Wait(Lock);
                    }
                    if (Pending.Count == 0) return;
                    action = Pending.Dequeue();
                    Running = true;
                }
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    lock (Lock)
                    {
                        Error ??= e;
                        Pending.Clear();
                    }
                }
                finally
                {
                    lock (Lock)
                    {
                        Running = false;
                        Monitor.PulseAll(Lock);
                    }
                }
            }
        }

        /// <summary>
        /// Stops the worker once the writes still queued have run (none, after Cancel).
        /// </summary>
        public void Dispose()
        {
            lock (Lock)
            {
                if (Disposed) return;
                Disposed = true;
                Monitor.PulseAll(Lock);
            }
            if (Thread.CurrentThread != Worker) Worker.Join();
        }
    }
}
