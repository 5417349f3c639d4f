/*
 * Holds the state of each clipboard write. A request pairs an id, a payload and a completion
 * callback with its own cancellation source. A small result value records the outcome of one OLE
 * call for the retry logic.
 */
using System;
using System.Threading;

public static partial class ClipboardHelper
{
    private sealed class ClipboardRequest : IDisposable
    {
        /// <summary>
        /// Each request owns its source: Cancel runs when a newer request replaces this one, and
        /// Dispose runs once the request ends.
        /// </summary>
        private readonly CancellationTokenSource _cancellation =
            new CancellationTokenSource();

        internal ClipboardRequest(
            long id,
            ClipboardPayload payload,
            Action<ClipboardWriteResult> completed)
        {
            Id = id;
            Payload = payload;
            Completed = completed;
        }

        internal long Id { get; }
        internal ClipboardPayload Payload { get; }
        internal Action<ClipboardWriteResult> Completed { get; }
        internal CancellationToken Token { get { return _cancellation.Token; } }

        internal void Cancel()
        {
            _cancellation.Cancel();
        }

        public void Dispose()
        {
            _cancellation.Dispose();
        }
    }

    private readonly struct ClipboardOperationResult
    {
        internal ClipboardOperationResult(
            bool succeeded, int hResult, bool dataAvailable)
        {
            Succeeded = succeeded;
            HResult = hResult;
            DataAvailable = dataAvailable;
        }

        internal bool Succeeded { get; }
        internal int HResult { get; }
        internal bool DataAvailable { get; }
    }
}
