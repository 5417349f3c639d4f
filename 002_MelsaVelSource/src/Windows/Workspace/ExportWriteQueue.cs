using System;
using System.Collections.Generic;
using System.Threading;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// The file writes of an export, run one after another on a thread of their own so fetching
    /// the next rows need not wait for the disk. Capacity bounds the writes waiting: the producer
    /// waits for room with WaitForCapacity. A write that throws cancels the rest, and its
    /// exception is kept in Error.
    /// </summary>
    public sealed class ExportWriteQueue : IDisposable
    {
        private readonly int Capacity;
        private readonly Queue<Action> Pending = new Queue<Action>();
        private readonly object Sync = new object();
        private Thread Worker;
        private bool IsRunning;
        private bool IsDisposed;
        /// <summary>What the first failed write threw; null while every write succeeded.</summary>
        public Exception Error { get; private set; }

        public ExportWriteQueue(int capacity)
        {
            Capacity = Math.Max(1, capacity);
        }

        /// <summary>The writes waiting or running.</summary>
        public int Count
        {
            get
            {
                lock (Sync)
                    return Pending.Count + (IsRunning ? 1 : 0);
            }
        }

        /// <summary>Adds a write; nothing is added once the queue is disposed or a write failed.</summary>
        public void Enqueue(Action write)
        {
            if (write == null)
                return;
            lock (Sync)
            {
                if (IsDisposed || Error != null)
                    return;
                Pending.Enqueue(write);
                if (Worker == null)
                {
                    Worker = new Thread(Run) { IsBackground = true, Name = "Export writes" };
                    Worker.Start();
                }
                Monitor.PulseAll(Sync);
            }
        }

        /// <summary>Waits while the queue is full, unless shouldStop says to give up.</summary>
        public void WaitForCapacity(Func<bool> shouldStop = null)
        {
            lock (Sync)
            {
                while (!IsDisposed && Error == null && Pending.Count + (IsRunning ? 1 : 0) >= Capacity)
                {
                    if (shouldStop?.Invoke() == true)
                        return;
                    Monitor.Wait(Sync, 25);
                }
            }
        }

        /// <summary>
        /// Waits until every write has run, unless shouldStop says to give up or a write failed.
        /// </summary>
        public void Drain(Func<bool> shouldStop)
        {
            lock (Sync)
            {
                while (Error == null && (Pending.Count > 0 || IsRunning))
                {
                    if (shouldStop?.Invoke() == true)
                        return;
                    Monitor.Wait(Sync, 25);
                }
            }
        }

        /// <summary>Drops the writes not started yet; the running one finishes.</summary>
        public void Cancel()
        {
            lock (Sync)
            {
                Pending.Clear();
                Monitor.PulseAll(Sync);
            }
        }

        /// <summary>Drops what is left and lets the thread end after the running write.</summary>
        public void Dispose()
        {
            lock (Sync)
            {
                IsDisposed = true;
                Pending.Clear();
                Monitor.PulseAll(Sync);
            }
        }

        private void Run()
        {
            while (true)
            {
                Action write;
                lock (Sync)
                {
                    while (Pending.Count == 0 && !IsDisposed)
                        Monitor.Wait(Sync);
                    if (Pending.Count == 0)
                        return;
                    write = Pending.Dequeue();
                    IsRunning = true;
                }
                try
                {
                    write();
                }
                catch (Exception ex)
                {
                    lock (Sync)
                    {
                        Error ??= ex;
                        Pending.Clear();
                    }
                }
                finally
                {
                    lock (Sync)
                    {
                        IsRunning = false;
                        Monitor.PulseAll(Sync);
                    }
                }
            }
        }
    }
}
