/*
 * Shared settings and state for clipboard writes: the retryable HRESULT, attempt limits, the delay
 * table indexed by attempt, the request id counter, the current request and the lazily started
 * worker.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

public static partial class ClipboardHelper
{
    private const int ClipboardCannotOpen = unchecked((int)0x800401D0);
    private const int SetAttemptCount = 10;
    private const int FlushAttemptCount = 12;

    private static readonly int[] RetryDelaysMilliseconds =
    {
        20,
        40,
        80,
        120,
        180,
        260,
        360,
        500,
        750
    };

    private static long _latestRequestId;

    private static readonly object RequestLock = new object();
    private static ClipboardRequest _currentRequest;
    /// <summary>
    /// StartWorker runs only once, so all writes share one STA thread.
    /// </summary>
    private static readonly Lazy<Task<Dispatcher>> Worker =
        new Lazy<Task<Dispatcher>>(
            StartWorker,
            LazyThreadSafetyMode.ExecutionAndPublication);
}
