/*
 * Buffers values from synchronous producers for asynchronous consumers, and all mutable state is
 * read and written only under one lock. Yield gives a value straight to the reader that has waited
 * longest when one is parked; otherwise it stores or drops the value according to the policy and
 * limit. ReadAsync takes buffered values first and only then parks a completion source in the
 * waiter list. Finish closes the queue, releases every parked reader and then fires the Terminated
 * handlers once, outside the lock. ReadAllAsync wraps repeated reads in an async stream and closes
 * the queue itself when the stream ends other than by draining.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// A small policy-driven asynchronous queue.
    /// Producers synchronously enqueue or discard values; consumers wait for values or
    /// termination. Once terminated, later yields are ignored and reads report termination
    /// after the buffered values have been taken.
    /// </summary>
    public sealed class MCPAsyncQueue<T>
    {
        /// <summary>
        /// Guards buffer, waiters and every termination field. Waiters are completed while this
        /// lock is held, which is why they are created with asynchronous continuations.
        /// </summary>
        private readonly object gate = new();
        private readonly Queue<T> buffer = new();
        /// <summary>
        /// Parked readers in arrival order. Yield hands off to a waiter before it buffers anything,
        /// and ReadAsync parks only when the buffer is empty, so at most one of buffer and waiters
        /// holds entries at any time.
        /// </summary>
        private readonly LinkedList<TaskCompletionSource<(bool HasValue, T Value)>> waiters = new();
        private readonly MCPBufferingPolicy policy;
        /// <summary>
        /// Read only by the two buffering policies, where it caps the buffered count; a limit of 0
        /// means nothing is ever buffered.
        /// </summary>
        private readonly int limit;
        private bool finished;
        /// <summary>
        /// Delivered to a single reader only, because TakeFinishErrorLocked clears it as it hands
        /// it out.
        /// </summary>
        private Exception finishError;
        /// <summary>
        /// Kept apart from finished because Finish releases the lock before raising, and handlers
        /// added in that gap must still be captured.
        /// </summary>
        private bool terminationRaised;
        /// <summary>
        /// Cleared when raised, so each handler runs at most once through this list.
        /// </summary>
        private Action terminatedHandlers;

        public MCPAsyncQueue() : this(MCPBufferingPolicy.Unbounded, 0)
        { }

        public MCPAsyncQueue(MCPBufferingPolicy policy, int limit)
        {
            // A negative limit is accepted for Unbounded because that policy never reads it.
            if (policy != MCPBufferingPolicy.Unbounded && limit < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(limit), "The buffering limit must not be negative.");
            }

            this.policy = policy;
            this.limit = limit;
        }

        public MCPYieldResult Yield(T item)
        {
            lock (gate)
            {
                // After Finish the item is neither stored nor handed to a reader.
                if (finished)
                {
                    return MCPYieldResult.Terminated;
                }

                // A parked reader means the buffer is empty, so the direct hand-off keeps FIFO
                // order; this path ignores the limit.
                if (waiters.First != null)
                {
                    TaskCompletionSource<(bool, T)> waiter = waiters.First.Value;
                    waiters.RemoveFirst();
                    waiter.TrySetResult((true, item));
                    return MCPYieldResult.Enqueued;
                }

                switch (policy)
                {
                    // Keeps what is already buffered: with limit 2 holding [a, b], yielding c
                    // returns Dropped and the buffer stays [a, b].
                    case MCPBufferingPolicy.BufferingOldest:
                        if (buffer.Count < limit)
                        {
                            buffer.Enqueue(item);
                            return MCPYieldResult.Enqueued;
                        }

                        return MCPYieldResult.Dropped;
                    case MCPBufferingPolicy.BufferingNewest:
                        if (buffer.Count < limit)
                        {
                            buffer.Enqueue(item);
                            return MCPYieldResult.Enqueued;
                        }

                        // Evicts the oldest item to make room: [a, b] plus c becomes [b, c] and
                        // reports Enqueued. With limit 0 the buffer stays empty and the item is
                        // dropped.
                        if (buffer.Count > 0)
                        {
                            buffer.Dequeue();
                            buffer.Enqueue(item);
                            return MCPYieldResult.Enqueued;
                        }

                        return MCPYieldResult.Dropped;
                    // Unbounded, and any other policy value, buffers without checking the limit.
                    default:
                        buffer.Enqueue(item);
                        return MCPYieldResult.Enqueued;
                }
            }
        }

        public void Finish(Exception error = null)
        {
            lock (gate)
            {
                // Only the first call has an effect; a later call with a different error is
                // ignored.
                if (finished)
                {
                    return;
                }

                finished = true;
                finishError = error;
                while (waiters.First != null)
                {
                    TaskCompletionSource<(bool, T)> waiter = waiters.First.Value;
                    waiters.RemoveFirst();
                    // Only the first released reader gets the error: with two readers parked and
                    // Finish(ex), the first faults with ex, the second completes with (false,
                    // default), and so do later reads.
                    Exception waiterError = TakeFinishErrorLocked();
                    if (waiterError != null)
                    {
                        waiter.TrySetException(waiterError);
                    }
                    else
                    {
                        waiter.TrySetResult((false, default));
                    }
                }
            }

            // Runs after the lock is released, so handlers never run while gate is held.
            RaiseTerminated();
        }

        public bool IsFinished
        {
            get
            {
                lock (gate)
                {
                    return finished;
                }
            }
        }

        /// <summary>
        /// Subscribing after termination has been raised runs the handler at once on the
        /// subscribing thread instead of storing it; null is ignored.
        /// </summary>
        public event Action Terminated
        {
            add
            {
                if (value == null)
                {
                    return;
                }

                bool raise;
                lock (gate)
                {
                    raise = terminationRaised;
                    if (!raise)
                    {
                        terminatedHandlers += value;
                    }
                }

                if (raise)
                {
                    InvokeHandlers(value);
                }
            }
            remove
            {
                if (value == null)
                {
                    return;
                }

                lock (gate)
                {
                    // After raising, the list is already null, so removal then has no effect.
                    terminatedHandlers -= value;
                }
            }
        }

        /// <summary>
        /// Completes with (true, value) for an item, (false, default) once finished and drained,
        /// the finish error for the one reader that takes it, or cancellation.
        /// </summary>
        public Task<(bool HasValue, T Value)> ReadAsync(CancellationToken cancellationToken = default)
        {
            TaskCompletionSource<(bool, T)> waiter;
            LinkedListNode<TaskCompletionSource<(bool HasValue, T Value)>> node;
            lock (gate)
            {
                // Buffered values win even after Finish, so items yielded before termination are
                // still delivered.
                if (buffer.Count > 0)
                {
                    return Task.FromResult<(bool, T)>((true, buffer.Dequeue()));
                }

                if (finished)
                {
                    Exception error = TakeFinishErrorLocked();
                    return error != null
                        ? Task.FromException<(bool, T)>(error)
                        : Task.FromResult<(bool, T)>((false, default));
                }

                // Checked last, so a canceled token still receives a value or the end signal when
                // one is available.
                if (cancellationToken.IsCancellationRequested)
                {
                    return Task.FromCanceled<(bool, T)>(cancellationToken);
                }

                // Yield and Finish complete this source while holding gate; this option keeps the
                // reader's continuation from running inline on their thread inside the lock.
                waiter = new TaskCompletionSource<(bool, T)>(TaskCreationOptions.RunContinuationsAsynchronously);
                node = waiters.AddLast(waiter);
            }

            if (!cancellationToken.CanBeCanceled)
            {
                return waiter.Task;
            }

            return WaitWithCancellationAsync(waiter, node, cancellationToken);
        }

        public IAsyncEnumerable<T> ReadAllAsync(CancellationToken cancellationToken = default)
        {
            return ReadAllCoreAsync(cancellationToken);
        }

        /// <summary>
        /// Cancellation ends the stream quietly instead of throwing.
        /// </summary>
        private async IAsyncEnumerable<T> ReadAllCoreAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Set only when the end of the queue was seen. Any other exit (the consumer stopping
            // early, cancellation, or a thrown finish error) closes the queue, so later Yield
            // calls return Terminated.
            bool drained = false;
            try
            {
                while (true)
                {
                    (bool hasValue, T value, bool cancelled) = await ReadOrCancelledAsync(cancellationToken)
                        .ConfigureAwait(false);
                    if (cancelled)
                    {
                        yield break;
                    }

                    if (!hasValue)
                    {
                        drained = true;
                        yield break;
                    }

                    yield return value;
                }
            }
            finally
            {
                if (!drained)
                {
                    // Finish is idempotent, so this is harmless when termination already happened.
                    Finish();
                }
            }
        }

        private async Task<(bool HasValue, T Value, bool Cancelled)> ReadOrCancelledAsync(
            CancellationToken cancellationToken)
        {
            try
            {
                (bool hasValue, T value) = await ReadAsync(cancellationToken).ConfigureAwait(false);
                return (hasValue, value, false);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return (false, default, true);
            }
        }

        private async Task<(bool HasValue, T Value)> WaitWithCancellationAsync(
            TaskCompletionSource<(bool HasValue, T Value)> waiter,
            LinkedListNode<TaskCompletionSource<(bool HasValue, T Value)>> node,
            CancellationToken cancellationToken)
        {
            // Register runs the callback at once if the token was canceled after ReadAsync checked
            // it. Disposing after the wait keeps later cancellation from touching a finished
            // waiter.
            using (cancellationToken.Register(() => CancelWaiter(waiter, node, cancellationToken)))
            {
                return await waiter.Task.ConfigureAwait(false);
            }
        }

        private void CancelWaiter(TaskCompletionSource<(bool, T)> waiter,
            LinkedListNode<TaskCompletionSource<(bool, T)>> node,
            CancellationToken cancellationToken)
        {
            lock (gate)
            {
                // The waiter was already removed by a yield or by termination.
                if (!ReferenceEquals(node.List, waiters))
                {
                    return;
                }

                // Removal and cancellation happen under the same lock as Yield, so an item is
                // never handed to a waiter that has been canceled.
                waiters.Remove(node);
                waiter.TrySetCanceled(cancellationToken);
            }
        }

        /// <summary>
        /// Must be called with gate held.
        /// </summary>
        private Exception TakeFinishErrorLocked()
        {
            Exception error = finishError;
            finishError = null;
            return error;
        }

        private void RaiseTerminated()
        {
            Action handlers;
            lock (gate)
            {
                if (terminationRaised)
                {
                    return;
                }

                terminationRaised = true;
                // Handlers are captured and cleared under the lock, then invoked outside it.
                handlers = terminatedHandlers;
                terminatedHandlers = null;
            }

            if (handlers != null)
            {
                InvokeHandlers(handlers);
            }
        }

        /// <summary>
        /// Each handler is called separately, and its exceptions are discarded, so one failing
        /// handler never stops later ones or escapes into Finish or the event's add accessor.
        /// </summary>
        private static void InvokeHandlers(Action handlers)
        {
            foreach (Delegate handler in handlers.GetInvocationList())
            {
                try
                {
                    ((Action)handler)();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
