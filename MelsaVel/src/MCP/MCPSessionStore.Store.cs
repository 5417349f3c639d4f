/*
 * Keeps live MCP sessions in memory, bounded by the policy's MaxSessions, and tells event
 * subscribers when sessions are created or terminated. One lock, gate, guards the session map, the
 * subscriber map, the cleanup token source and the closed flag. Methods that change sessions
 * gather LogLine entries while holding it and write them only after releasing it. StartCleanup
 * runs a background loop that calls RunCleanupPass every CleanupInterval to end idle sessions.
 * Shutdown stops that loop, ends every session and finishes every subscriber queue, after which
 * Create throws.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// In-memory MCP session lifecycle store.
    /// </summary>
    public sealed class MCPSessionStore
    {
        /// <summary>
        /// Capacity of each subscriber queue, created with the BufferingNewest policy.
        /// </summary>
        private const int EventBufferLimit = 64;

        private readonly MCPSessionPolicy policy;
        private readonly IMCPClock clock;
        private readonly object gate = new object();
        private readonly Dictionary<MCPSessionId, MCPSession> sessions = new Dictionary<MCPSessionId, MCPSession>();
        private readonly Dictionary<Guid, MCPAsyncQueue<MCPSessionEvent>> eventSubscribers = new Dictionary<Guid, MCPAsyncQueue<MCPSessionEvent>>();
        /// <summary>
        /// Non-null while a cleanup loop is meant to run; StartCleanup and StopCleanup swap it
        /// under gate.
        /// </summary>
        private CancellationTokenSource cleanupTask;
        /// <summary>
        /// Set by Shutdown; from then on Create throws StoreClosed.
        /// </summary>
        private bool closed;

        public MCPSessionStore(MCPSessionPolicy policy = null, IMCPClock clock = null)
        {
            this.policy = policy ?? MCPSessionPolicy.Standard;
            this.clock = clock ?? MCPSystemClock.Shared;
        }

        /// <summary>
        /// Example: with MaxSessions 2 and two sessions, the one with the oldest LastActivityAt is
        /// terminated as CapacityEvicted, the count drops to 1 and the new session is added. With
        /// MaxSessions 0 nothing can be evicted, so CapacityExceeded is thrown.
        /// </summary>
        public MCPSession Create()
        {
            var logs = new List<LogLine>();
            MCPSession session = null;
            bool capacityError = false;

            lock (this.gate)
            {
                if (this.closed)
                    throw new MCPSessionStoreError(MCPSessionStoreError.ErrorKind.StoreClosed, 0);

                if (this.sessions.Count >= this.policy.MaxSessions)
                {
                    MCPSessionId leastRecent = null;
                    DateTime leastRecentDate = default(DateTime);

                    foreach (KeyValuePair<MCPSessionId, MCPSession> item in this.sessions)
                    {
                        DateTime lastActivity = item.Value.LastActivityAt;
                        // The strict comparison keeps the first session seen among equal activity
                        // times.
                        if (leastRecent == null || lastActivity < leastRecentDate)
                        {
                            leastRecent = item.Key;
                            leastRecentDate = lastActivity;
                        }
                    }

                    if (leastRecent != null)
                    {
                        logs.Add(LogLine.Notice("Session capacity reached (limit " + this.policy.MaxSessions + "); evicting least-recently-active session"));
                        this.TerminateLocked(leastRecent, MCPSessionTerminationReason.CapacityEvicted, logs);
                    }
                }

                // Checked again because eviction may not have freed a slot.
                if (this.sessions.Count >= this.policy.MaxSessions)
                {
                    logs.Add(LogLine.Notice("Session capacity exceeded (limit " + this.policy.MaxSessions + ")"));
                    capacityError = true;
                }
                else
                {
                    DateTime now = this.clock.Now();
                    MCPSession newSession = new MCPSession(null, now);
                    this.sessions[newSession.Id] = newSession;
                    logs.Add(LogLine.Info("Session created: " + newSession.Id.RawValue));
                    this.BroadcastLocked(MCPSessionEvent.Created(newSession.Id), logs);
                    session = newSession;
                }
            }

            // Logs are written before the throw, so the capacity notice is still emitted.
            WriteLogs(logs);

            if (capacityError || session == null)
                throw new MCPSessionStoreError(MCPSessionStoreError.ErrorKind.CapacityExceeded, this.policy.MaxSessions);

            return session;
        }

        public MCPSession Session(MCPSessionId id)
        {
            if (id == null)
                return null;

            lock (this.gate)
            {
                MCPSession session;
                return this.sessions.TryGetValue(id, out session) ? session : null;
            }
        }

        /// <summary>
        /// Null or unknown ids are ignored, so touching a terminated session does nothing.
        /// </summary>
        public void Touch(MCPSessionId id)
        {
            if (id == null)
                return;

            lock (this.gate)
            {
                MCPSession session;
                if (!this.sessions.TryGetValue(id, out session))
                    return;

                DateTime now = this.clock.Now();
                session.Touch(now);
            }
        }

        public void Terminate(MCPSessionId id, MCPSessionTerminationReason reason)
        {
            if (id == null)
                return;

            var logs = new List<LogLine>();
            lock (this.gate)
            {
                this.TerminateLocked(id, reason, logs);
            }

            WriteLogs(logs);
        }

        public int Count()
        {
            lock (this.gate)
            {
                return this.sessions.Count;
            }
        }

        public IReadOnlyList<MCPSession> AllSessions()
        {
            lock (this.gate)
            {
                // Returns a copy, so callers can enumerate it without holding gate.
                return new List<MCPSession>(this.sessions.Values);
            }
        }

        /// <summary>
        /// Sessions without a principal token id never match.
        /// </summary>
        public IReadOnlyList<MCPSessionId> SessionIds(Guid forPrincipalTokenId)
        {
            List<MCPSessionId> ids = new List<MCPSessionId>();
            lock (this.gate)
            {
                foreach (KeyValuePair<MCPSessionId, MCPSession> item in this.sessions)
                {
                    if (item.Value.PrincipalTokenId.HasValue && item.Value.PrincipalTokenId.Value == forPrincipalTokenId)
                        ids.Add(item.Key);
                }
            }

            return ids;
        }

        public MCPAsyncQueue<MCPSessionEvent> SubscribeEvents()
        {
            MCPAsyncQueue<MCPSessionEvent> queue = new MCPAsyncQueue<MCPSessionEvent>(MCPBufferingPolicy.BufferingNewest, EventBufferLimit);
            Guid subscriberId = Guid.NewGuid();
            // The handler holds only a weak reference, so a queue that outlives the store does not
            // keep it alive.
            WeakReference<MCPSessionStore> weakSelf = new WeakReference<MCPSessionStore>(this);

            lock (this.gate)
            {
                this.eventSubscribers[subscriberId] = queue;
            }

            // Runs when the queue terminates; a store already collected is skipped.
            queue.Terminated += () =>
            {
                // Defer the removal off the caller's thread; a failure stays
                // non-fatal.
                if (!weakSelf.TryGetTarget(out var store))
                    return;
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        store.RemoveSubscriber(subscriberId);
                    }
                    catch (Exception error)
                    {
                        MelsaVel.Notice("Failed to remove session event subscriber: " + error.Message);
                    }
                });
            };

            return queue;
        }

        /// <summary>
        /// Does nothing while a token source exists. The token taken here stays with this loop even
        /// after StopCleanup clears the field.
        /// </summary>
        public void StartCleanup()
        {
            CancellationToken token;
            lock (this.gate)
            {
                if (this.cleanupTask != null)
                    return;

                this.cleanupTask = new CancellationTokenSource();
                token = this.cleanupTask.Token;
            }

            TimeSpan interval = MCPClockTime.Duration(this.policy.CleanupInterval);
            IMCPClock clockRef = this.clock;
            WeakReference<MCPSessionStore> weakSelf = new WeakReference<MCPSessionStore>(this);

            // The loop holds only the clock and a weak reference. It ends when the store is
            // collected, when Sleep throws (cancellation included) or when the token is cancelled.
            // A throwing pass ends it with a notice.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    while (!token.IsCancellationRequested)
                    {
                        try
                        {
                            await clockRef.Sleep(interval, token).ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            return;
                        }
                        if (!weakSelf.TryGetTarget(out var strongSelf))
                            return;
                        strongSelf.RunCleanupPass();
                    }
                }
                catch (Exception error)
                {
                    MelsaVel.Notice("Session cleanup loop failed: " + error.Message);
                }
            });
        }

        /// <summary>
        /// Takes the source out under gate and cancels it outside, so a later StartCleanup can
        /// start a fresh loop at once.
        /// </summary>
        public void StopCleanup()
        {
            CancellationTokenSource oldTask;
            lock (this.gate)
            {
                oldTask = this.cleanupTask;
                this.cleanupTask = null;
            }

            if (oldTask != null)
            {
                try
                {
                    oldTask.Cancel();
                }
                catch (Exception error)
                {
                    MelsaVel.Notice("Failed to stop session cleanup: " + error.Message);
                }
            }
        }

        /// <summary>
        /// Example: with IdleTimeout 300, a session idle for 301 seconds is ended, since its
        /// activity is strictly before the cutoff; one idle for exactly 300 is kept.
        /// </summary>
        public void RunCleanupPass()
        {
            var logs = new List<LogLine>();

            lock (this.gate)
            {
                DateTime now = this.clock.Now();
                DateTime cutoff = MCPClockTime.AddSeconds(now, -this.policy.IdleTimeout);
                // Ids are collected first because TerminateLocked removes entries from the map
                // being enumerated.
                List<MCPSessionId> toTerminate = new List<MCPSessionId>();

                foreach (KeyValuePair<MCPSessionId, MCPSession> item in this.sessions)
                {
                    if (item.Value.LastActivityAt < cutoff)
                        toTerminate.Add(item.Key);
                }

                foreach (MCPSessionId id in toTerminate)
                {
                    this.TerminateLocked(id, MCPSessionTerminationReason.IdleTimeout, logs);
                }

                if (toTerminate.Count > 0)
                    logs.Add(LogLine.Info("Idle cleanup terminated " + toTerminate.Count + " session(s)"));
            }

            WriteLogs(logs);
        }

        /// <summary>
        /// Cleanup is stopped first, so its loop ends at its next sleep instead of starting further
        /// passes.
        /// </summary>
        public void Shutdown(MCPSessionTerminationReason reason = MCPSessionTerminationReason.ServerShutdown)
        {
            StopCleanup();

            var logs = new List<LogLine>();
            List<MCPAsyncQueue<MCPSessionEvent>> subscribers;

            lock (this.gate)
            {
                this.closed = true;

                // Keys are copied because TerminateLocked removes from sessions.
                List<MCPSessionId> allIds = new List<MCPSessionId>(this.sessions.Keys);
                foreach (MCPSessionId id in allIds)
                {
                    this.TerminateLocked(id, reason, logs);
                }

                // Subscribers are taken out under gate and each queue is finished with null after
                // the lock is released.
                subscribers = new List<MCPAsyncQueue<MCPSessionEvent>>(this.eventSubscribers.Values);
                this.eventSubscribers.Clear();
            }

            WriteLogs(logs);

            foreach (MCPAsyncQueue<MCPSessionEvent> queue in subscribers)
            {
                try
                {
                    queue.Finish(null);
                }
                catch (Exception error)
                {
                    MelsaVel.Notice("Failed to finish session event subscriber: " + error.Message);
                }
            }
        }

        /// <summary>
        /// Caller must hold gate. A missing id does nothing, so a session is ended and announced
        /// only once. The entry is removed before the session is told and the event broadcast.
        /// </summary>
        private void TerminateLocked(MCPSessionId id, MCPSessionTerminationReason reason, List<LogLine> logs)
        {
            MCPSession session;
            if (!this.sessions.TryGetValue(id, out session))
                return;

            this.sessions.Remove(id);
            session.Terminate(reason);
            logs.Add(LogLine.Info("Session terminated: " + id.RawValue + " reason=" + reason.Description()));
            this.BroadcastLocked(MCPSessionEvent.Terminated(id, reason), logs);
        }

        /// <summary>
        /// Caller must hold gate. A failing Yield for one subscriber is logged and the rest still
        /// receive the event.
        /// </summary>
        private void BroadcastLocked(MCPSessionEvent sessionEvent, List<LogLine> logs)
        {
            foreach (KeyValuePair<Guid, MCPAsyncQueue<MCPSessionEvent>> item in this.eventSubscribers)
            {
                try
                {
                    item.Value.Yield(sessionEvent);
                }
                catch (Exception error)
                {
                    logs.Add(LogLine.Notice("Failed to deliver session event: " + error.Message));
                }
            }
        }

        private void RemoveSubscriber(Guid id)
        {
            lock (this.gate)
            {
                this.eventSubscribers.Remove(id);
            }
        }

        /// <summary>
        /// Called only outside gate; lines go to MelsaVel.Notice or MelsaVel.Info in the order
        /// collected.
        /// </summary>
        private static void WriteLogs(List<LogLine> logs)
        {
            foreach (LogLine line in logs)
            {
                if (line.IsNotice)
                    MelsaVel.Notice(line.Message);
                else
                    MelsaVel.Info(line.Message);
            }
        }

        /// <summary>
        /// A log message with its level, buffered while gate is held.
        /// </summary>
        private readonly struct LogLine
        {
            private LogLine(bool isNotice, string message)
            {
                this.IsNotice = isNotice;
                this.Message = message;
            }

            public bool IsNotice { get; }
            public string Message { get; }

            public static LogLine Info(string message) => new LogLine(false, message);
            public static LogLine Notice(string message) => new LogLine(true, message);
        }
    }
}
