/*
 * Runs async actions one at a time per signature string, while different signatures run
 * independently. Each signature gets a one-slot semaphore and a count of callers waiting or
 * running. When the count falls to zero, both entries are removed. A blank signature runs its
 * action at once, with no queuing.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVel.Source.Windows.Metrics.ConnectionComponent;

internal static class MetricsConnectionConnectCoordinator
{
    /// <summary>
    /// Guards both dictionaries.
    /// </summary>
    private static readonly object SyncRoot = new object();
    private static readonly Dictionary<string, SemaphoreSlim> Queues = new Dictionary<string, SemaphoreSlim>();
    private static readonly Dictionary<string, int> WorkCounts = new Dictionary<string, int>();

    internal static bool HasActiveWork(string signature)
    {
        if (string.IsNullOrWhiteSpace(signature))
        {
            return false;
        }

        lock (SyncRoot)
        {
            return WorkCounts.ContainsKey(signature);
        }
    }

    internal static async Task RunAsync(string signature, global::System.Func<Task> action)
    {
        if (string.IsNullOrWhiteSpace(signature))
        {
            await action();
            return;
        }

        SemaphoreSlim queue;
        lock (SyncRoot)
        {
            if (!Queues.TryGetValue(signature, out queue))
            {
                queue = new SemaphoreSlim(1, 1);
                Queues[signature] = queue;
            }

            // The count rises before waiting, so HasActiveWork is also true for callers still
            // queued.
            WorkCounts[signature] = WorkCounts.TryGetValue(signature, out var count) ? count + 1 : 1;
        }

        await queue.WaitAsync();
        try
        {
            await action();
        }
        finally
        {
            queue.Release();
            lock (SyncRoot)
            {
                if (WorkCounts.TryGetValue(signature, out var count))
                {
                    // The last caller removes the entries and disposes the semaphore. Example:
                    // three callers make the count 3, then 2, then 1, and the third cleans up.
                    if (count <= 1)
                    {
                        WorkCounts.Remove(signature);
                        Queues.Remove(signature);
                        queue.Dispose();
                    }
                    else
                    {
                        WorkCounts[signature] = count - 1;
                    }
                }
            }
        }
    }
}
