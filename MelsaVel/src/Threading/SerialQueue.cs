using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVel.Source.Threading
{
    /// <summary>
    /// Runs the work given to it one piece at a time, in the order given, off the caller's thread
    /// (a database session's queries, an export's writes). Each piece gets a task that ends (or
    /// faults) with it; asynchronous work holds the queue until it has finished.
    /// </summary>
    public class SerialQueue
    {
        private static readonly AsyncLocal<SerialQueue> current = new AsyncLocal<SerialQueue>();

        private readonly object gate = new object();
        private readonly Queue<(Func<Task> Work, TaskCompletionSource Done)> pending = new Queue<(Func<Task>, TaskCompletionSource)>();
        private bool isRunning;
        private int count;

        /// <summary>The queue whose work is running here; null outside any queue.</summary>
        public static SerialQueue Current => current.Value;

        /// <summary>The pieces of work given and not finished yet, the running one included.</summary>
        public int Count
        {
            get { lock (gate) return count; }
        }

        /// <summary>How many of <see cref="Count"/> are keep-alive pings rather than the user's work.</summary>
        public int PingCount { get; set; }

        /// <summary>
        /// Raised on the queue after each piece of work, with the number of the user's pieces still
        /// to run (Count less PingCount) as the sender.
        /// </summary>
        public event EventHandler TaskCb;

        public Task Enqueue(Action action)
        {
            return Enqueue(() =>
            {
                action();
                return Task.CompletedTask;
            });
        }

        public Task Enqueue(Func<Task> work)
        {
            var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            bool start;
            lock (gate)
            {
                pending.Enqueue((work, done));
                count++;
                start = !isRunning;
                isRunning = true;
            }
            if (start) Task.Run(RunAsync);
            return done.Task;
        }

        private async Task RunAsync()
        {
            current.Value = this;
            while (true)
            {
                (Func<Task> Work, TaskCompletionSource Done) next;
                lock (gate)
                {
                    if (pending.Count == 0)
                    {
                        isRunning = false;
                        return;
                    }
                    next = pending.Dequeue();
                }
                try
                {
                    await next.Work().ConfigureAwait(false);
                    next.Done.TrySetResult();
                }
                catch (OperationCanceledException)
                {
                    next.Done.TrySetCanceled();
                }
                catch (Exception error)
                {
                    next.Done.TrySetException(error);
                }
                // An awaited piece may resume elsewhere; the rest of the loop is still this queue's.
                current.Value = this;
                int remaining;
                lock (gate)
                {
                    count--;
                    remaining = Math.Max(0, count - PingCount);
                }
                try
                {
                    TaskCb?.Invoke(remaining, null);
                }
                catch (Exception)
                {
                    // A listener's failure must not stop the queue.
                }
            }
        }
    }
}
