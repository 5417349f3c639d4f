/*
 * Tracks requests that are still running so they can be cancelled later, keyed by session and
 * JSON-RPC request id. The dispatcher registers a fresh MCPCancellationToken before invoking a
 * handler and unregisters it afterwards with RemoveIfOwned. A cancelled notification or a token-id
 * sweep removes entries and then flips their tokens. Dictionary access happens under one lock,
 * while tokens are cancelled after it is released. Cancellation is cooperative: a handler stops
 * only when it checks the token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    public sealed class MCPCancellationToken
    {
        /// <summary>
        /// 0 means running and 1 cancelled; it is an int so that Interlocked and Volatile can be
        /// used across threads.
        /// </summary>
        private int cancelled;

        public bool IsCancelled => Volatile.Read(ref cancelled) != 0;

        public void Cancel()
        {
            Interlocked.Exchange(ref cancelled, 1);
        }

        public void ThrowIfCancelled()
        {
            // Surfaces as JSON-RPC error -32002 with HTTP 200, the same error the dispatcher
            // produces when a handler throws OperationCanceledException.
            if (IsCancelled)
                throw new MCPProtocolError(-32002, "Cancelled", HttpStatus.Ok, null, null);
        }
    }

    internal sealed class MCPInflightRegistry
    {
        private readonly object _gate = new();
        private readonly Dictionary<Key, Entry> _entries = new();

        public bool TryRegister(JsonRpcId requestId, MCPSessionId sessionId, MCPCancellationToken token, Guid? tokenId = null)
        {
            if (requestId == null) throw new ArgumentNullException(nameof(requestId));
            if (sessionId == null) throw new ArgumentNullException(nameof(sessionId));
            if (token == null) throw new ArgumentNullException(nameof(token));

            lock (_gate)
            {
                var key = new Key(sessionId, requestId);
                // A duplicate id in the same session is refused rather than overwritten, which
                // keeps the first request's token reachable by Cancel.
                if (_entries.ContainsKey(key))
                    return false;
                _entries[key] = new Entry(token, tokenId);
                return true;
            }
        }

        public void Cancel(JsonRpcId requestId, MCPSessionId sessionId)
        {
            if (requestId == null || sessionId == null) return;

            Entry entry;
            lock (_gate)
            {
                var key = new Key(sessionId, requestId);
                if (!_entries.TryGetValue(key, out entry)) return;
                _entries.Remove(key);
            }
            // Cancelled outside the lock; the entry is already removed, so a second Cancel for the
            // same id finds nothing.
            entry.Token.Cancel();
        }

        /// <summary>
        /// Example: entries (s1,a,T), (s1,b,T), (s2,c,T) and (s3,d,none) with matchingTokenId T
        /// cancel three tokens and return [s1, s2]. Each session appears once, in the order its
        /// first entry was enumerated, and entries without a token id never match.
        /// </summary>
        public IReadOnlyList<MCPSessionId> CancelAll(Guid matchingTokenId)
        {
            List<KeyValuePair<Key, Entry>> doomed = new();
            lock (_gate)
            {
                foreach (var pair in _entries)
                {
                    var entry = pair.Value;
                    if (entry.TokenId.HasValue && entry.TokenId.Value == matchingTokenId)
                        doomed.Add(pair);
                }
                foreach (var pair in doomed)
                    _entries.Remove(pair.Key);
            }

            HashSet<MCPSessionId> invalidated = new();
            List<MCPSessionId> order = new();
            foreach (var pair in doomed)
            {
                var entry = pair.Value;
                entry.Token.Cancel();
                if (invalidated.Add(pair.Key.SessionId))
                    order.Add(pair.Key.SessionId);
            }
            return order;
        }

        public void RemoveIfOwned(JsonRpcId requestId, MCPSessionId sessionId, MCPCancellationToken token)
        {
            if (requestId == null || sessionId == null || token == null) return;
            lock (_gate)
            {
                var key = new Key(sessionId, requestId);
                // ReferenceEquals makes a finishing request remove only its own entry; if the id
                // was cancelled and then reused by a newer request, the newer token stays
                // registered.
                if (_entries.TryGetValue(key, out var current) && ReferenceEquals(current.Token, token))
                    _entries.Remove(key);
            }
        }

        public int Count()
        {
            lock (_gate) { return _entries.Count; }
        }

        private readonly struct Key : IEquatable<Key>
        {
            public Key(MCPSessionId sessionId, JsonRpcId requestId)
            {
                SessionId = sessionId;
                RequestId = requestId;
            }

            public MCPSessionId SessionId { get; }
            public JsonRpcId RequestId { get; }

            public bool Equals(Key other) => SessionId.Equals(other.SessionId) && RequestId.Equals(other.RequestId);
            public override bool Equals(object obj) => obj is Key other && Equals(other);
            /// <summary>
            /// Multiplication binds tighter than ^, so this is (session hash * 397) XOR request
            /// hash.
            /// </summary>
            public override int GetHashCode() => SessionId.GetHashCode() * 397 ^ RequestId.GetHashCode();
        }

        private readonly struct Entry
        {
            public Entry(MCPCancellationToken token, Guid? tokenId)
            {
                Token = token;
                TokenId = tokenId;
            }

            public MCPCancellationToken Token { get; }
            public Guid? TokenId { get; }
        }
    }
}
