/*
 * Writes text or data objects to the Windows clipboard on a dedicated STA worker thread, and reads
 * through WPF's Clipboard with errors swallowed. Each write becomes the current request, which
 * cancels any earlier one. It then awaits the lazily started worker dispatcher and runs
 * OleSetClipboard and OleFlushClipboard there, with retries. When a request ends it is cleared and
 * disposed. Its result is posted to the application dispatcher only if no newer request has
 * started, so callers hear only about their latest write; cancelled requests report nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

public static partial class ClipboardHelper
{
    /// <summary>
    /// Any exception from the clipboard yields an empty string instead of propagating.
    /// </summary>
    public static string GetText()
    {
        try
        {
            return Clipboard.GetText();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns null on any exception, so null can mean either a failed read or absent data.
    /// </summary>
    public static object GetData(string format)
    {
        try
        {
            return Clipboard.GetData(format);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null text is ignored without calling completed. Embedded NUL characters are removed, so
    /// "a\0b" is written as "ab".
    /// </summary>
    internal static void SetText(string text, Action<ClipboardWriteResult> completed)
    {
        if (text == null) return;
        QueueWrite(ClipboardPayload.FromText(text.Replace("\0", string.Empty)), completed);
    }

    internal static void SetDataObject(IDataObject dataObject, Action<ClipboardWriteResult> completed)
    {
        // If copying the formats throws, the failure still goes through a request, so it obeys the
        // latest-request rule.
        if (dataObject == null) return;

        try
        {
            QueueWrite(ClipboardPayload.From(dataObject), completed);
        }
        catch (Exception ex)
        {
            CompleteFailedRequest(completed, Failed(ex));
        }
    }

    private static void QueueWrite(ClipboardPayload payload, Action<ClipboardWriteResult> completed)
    {
        // BeginRequest runs synchronously, so the new request is current, and its predecessor
        // cancelled, before this returns.
        RunRequestAsync(BeginRequest(payload, completed));
    }

    private static async Task RunRequestAsync(ClipboardRequest request)
    {
        // Null means nothing is reported, which is the case after any cancellation, even one
        // noticed after the write finished.
        ClipboardWriteResult result = null;
        try
        {
            // The first use starts the worker thread. An OleInitialize failure is rethrown here
            // and becomes a Failed result.
            var dispatcher = await Worker.Value.ConfigureAwait(false);
            request.Token.ThrowIfCancellationRequested();

            // InvokeAsync yields a task of the inner task, so Unwrap waits for the whole write on
            // the worker, including its retry delays.
            result = await dispatcher.InvokeAsync(
                () => WriteOnWorkerAsync(request),
                DispatcherPriority.Normal).Task.Unwrap().ConfigureAwait(false);

            request.Token.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException)
        {
            result = null;
        }
        catch (Exception ex)
        {
            result = Failed(ex);
        }
        finally
        {
            // The request ends before reporting. QueueCompletion afterwards reads only the id and
            // callback, not the disposed token.
            EndRequest(request);
        }

        if (result != null)
            QueueCompletion(request, result);
    }

    private static async Task<ClipboardWriteResult> WriteOnWorkerAsync(
        ClipboardRequest request)
    {
        var dataObject = request.Payload.CreateDataObject();
        // OleSetClipboard needs the COM IDataObject view of the WPF object.
        var comDataObject = dataObject as System.Runtime.InteropServices.ComTypes.IDataObject;
        if (comDataObject == null)
            return new ClipboardWriteResult(
                ClipboardWriteStatus.Failed,
                message: "The clipboard data format is not supported.");

        ClipboardOperationResult setResult = await RetryAsync(
            request,
            SetAttemptCount,
            () => OleSetClipboard(comDataObject));
        if (!setResult.Succeeded)
            return Failed(setResult);

        // A flush failure is retried only while OleIsCurrentClipboard still returns 0 for this
        // object, meaning it still owns the clipboard.
        ClipboardOperationResult flushResult = await RetryAsync(
            request,
            FlushAttemptCount,
            OleFlushClipboard,
            () => OleIsCurrentClipboard(comDataObject) == 0);

        // A successful flush maps to Confirmed. A failed flush while this object still owns the
        // clipboard maps to DelayedRendering. Anything else maps to Failed, carrying the last
        // HRESULT.
        return new ClipboardWriteResult(
            flushResult.Succeeded ? ClipboardWriteStatus.Confirmed
            : flushResult.DataAvailable ? ClipboardWriteStatus.DelayedRendering
            : ClipboardWriteStatus.Failed,
            hResult: flushResult.HResult);
    }

    /// <summary>
    /// Runs the operation up to attemptCount times; a non-negative HRESULT counts as success. Only
    /// ClipboardCannotOpen is retried, and only while dataAvailableAfterFailure, if given, returns
    /// true. For example, 12 busy flush attempts give 11 waits: 20 ms rising to 750 ms, then 750 ms
    /// twice more.
    /// </summary>
    private static async Task<ClipboardOperationResult> RetryAsync(
        ClipboardRequest request,
        int attemptCount,
        Func<int> operation,
        Func<bool> dataAvailableAfterFailure = null)
    {
        // Returned unchanged only when attemptCount is zero or less, since every pass of the loop
        // returns.
        var lastResult = new ClipboardOperationResult(
            false,
            ClipboardCannotOpen,
            dataAvailableAfterFailure != null);

        for (var attempt = 0; attempt < attemptCount; attempt++)
        {
            // Checked before each try, so a superseded request stops touching the clipboard.
            request.Token.ThrowIfCancellationRequested();

            int hResult = operation();
            if (hResult >= 0)
                return new ClipboardOperationResult(true, hResult, true);

            bool dataAvailable = dataAvailableAfterFailure != null
                && dataAvailableAfterFailure();
            lastResult = new ClipboardOperationResult(
                false,
                hResult,
                dataAvailable);

            bool canRetry = hResult == ClipboardCannotOpen
                && (dataAvailableAfterFailure == null || dataAvailable)
                && attempt < attemptCount - 1;
            if (!canRetry)
                return lastResult;

            // Cancellation makes Task.Delay throw, which ends the request through the cancellation
            // path in RunRequestAsync.
            await DelayBeforeRetryAsync(attempt, request.Token);
        }

        return lastResult;
    }

    private static Task DelayBeforeRetryAsync(
        int attempt,
        CancellationToken cancellationToken)
    {
        // Attempts beyond the end of the table reuse its last delay.
        int index = Math.Min(attempt, RetryDelaysMilliseconds.Length - 1);
        return Task.Delay(RetryDelaysMilliseconds[index], cancellationToken);
    }

    private static ClipboardRequest BeginRequest(
        ClipboardPayload payload,
        Action<ClipboardWriteResult> completed)
    {
        // Ids only grow, so comparing against _latestRequestId decides which result may be
        // reported.
        long requestId = Interlocked.Increment(ref _latestRequestId);
        var request = new ClipboardRequest(requestId, payload, completed);
        lock (RequestLock)
        {
            var previousRequest = _currentRequest;
            _currentRequest = request;
            // Cancelling under the same lock that EndRequest disposes under keeps a request from
            // being cancelled after disposal.
            previousRequest?.Cancel();
        }
        return request;
    }

    private static void CompleteFailedRequest(
        Action<ClipboardWriteResult> completed,
        ClipboardWriteResult result)
    {
        // The empty request gives the failure a fresh id, which makes it the latest and cancels
        // any write in flight.
        var request = BeginRequest(ClipboardPayload.Empty, completed);
        EndRequest(request);
        QueueCompletion(request, result);
    }

    private static void QueueCompletion(
        ClipboardRequest request,
        ClipboardWriteResult result)
    {
        long requestId = request.Id;
        Action<ClipboardWriteResult> completed = request.Completed;
        // Checked again in InvokeCompletion, because a newer request may start between posting and
        // running the callback.
        if (!IsLatestRequest(requestId)) return;

        Dispatcher dispatcher = Application.Current == null
            ? null : Application.Current.Dispatcher;
        // Without a live application dispatcher, the result is dropped.
        if (dispatcher == null || dispatcher.HasShutdownStarted) return;

        try
        {
            // Runs inline on the UI thread and posts otherwise; dispatcher exceptions are ignored.
            if (dispatcher.CheckAccess())
                InvokeCompletion(requestId, completed, result);
            else
                dispatcher.BeginInvoke(new Action(() =>
                    InvokeCompletion(requestId, completed, result)));
        }
        catch (Exception)
        {
        }
    }

    private static void InvokeCompletion(
        long requestId,
        Action<ClipboardWriteResult> completed,
        ClipboardWriteResult result)
    {
        if (!IsLatestRequest(requestId)) return;

        try
        {
            completed(result);
        }
        catch (Exception)
        {
            // UI notification failed after the clipboard operation itself.
        }
    }

    private static void EndRequest(ClipboardRequest request)
    {
        lock (RequestLock)
        {
            if (ReferenceEquals(_currentRequest, request))
                _currentRequest = null;
            request.Dispose();
        }
    }

    private static bool IsLatestRequest(long requestId)
    {
        return requestId == Interlocked.Read(ref _latestRequestId);
    }

    private static ClipboardWriteResult Failed(Exception exception)
    {
        return new ClipboardWriteResult(
            ClipboardWriteStatus.Failed,
            exception.HResult,
            exception.Message);
    }

    private static ClipboardWriteResult Failed(
        ClipboardOperationResult result)
    {
        return new ClipboardWriteResult(
            ClipboardWriteStatus.Failed,
            result.HResult);
    }

    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting code from running on the new thread inside
    /// TrySetResult, just before Dispatcher.Run.
    /// </summary>
    private static Task<Dispatcher> StartWorker()
    {
        var ready = new TaskCompletionSource<Dispatcher>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        var thread = new Thread(() => WorkerMain(ready));
        thread.IsBackground = true;
        thread.Name = "MelsaVel Clipboard";
        // OLE clipboard calls require a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task;
    }

    private static void WorkerMain(TaskCompletionSource<Dispatcher> ready)
    {
        int result = OleInitialize(IntPtr.Zero);
        if (result < 0)
        {
            ready.TrySetException(Marshal.GetExceptionForHR(result)
                ?? new InvalidOperationException(
                    "Could not initialize the clipboard worker."));
            return;
        }

        Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
        // This context makes awaits inside WriteOnWorkerAsync resume on this thread, so retries
        // after a delay still call OLE from the STA thread.
        System.Threading.SynchronizationContext.SetSynchronizationContext(
            new DispatcherSynchronizationContext(dispatcher));
        ready.TrySetResult(dispatcher);
        // Pumps messages until the dispatcher shuts down; OleUninitialize runs only after that.
        Dispatcher.Run();
        OleUninitialize();
    }
}
