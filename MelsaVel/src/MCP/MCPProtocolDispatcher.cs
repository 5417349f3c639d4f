/*
 * Routes inbound JSON-RPC messages for the MCP server. Requests go to a handler chosen by method
 * name, notifications handle cancellation and the initialized handshake, and responses from the
 * client are acknowledged and dropped. For each request, HandleRequestAsync checks authentication
 * and scopes, finds or creates the session, checks its lifecycle state and registers a
 * cancellation token in the in-flight registry. It then builds an MCPRequestContext and runs the
 * handler, turning handler failures into JSON-RPC error responses. Other exceptions reach
 * DispatchAsync, which only logs them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    public static class MCPMethodHandlerHelpers
    {
        public static JsonRpcMessage SuccessResponse(JsonRpcId id, JsonValue result)
        {
            // A null id cannot be answered by id, so it yields an InvalidRequest error with a null
            // id instead of a success; a null result is sent as JSON null.
            if (id == null)
                return new JsonRpcErrorResponse(null, JsonRpcError.InvalidRequest("Missing request id", null));
            return new JsonRpcSuccessResponse(id, result ?? JsonValue.Null);
        }

        public static JsonRpcMessage ErrorResponse(JsonRpcId id, MCPProtocolError error)
        {
            if (error == null) throw new ArgumentNullException(nameof(error));
            return error.ToJsonRpcErrorResponse(id);
        }
    }

    internal static class MCPHandlerTask
    {
        /// <summary>
        /// Runs a synchronous body so that its exception comes back as a faulted task instead of
        /// being thrown from the call, letting callers await sync and async work the same way.
        /// </summary>
        public static Task<JsonRpcMessage> Run(Func<JsonRpcMessage> body)
        {
            try
            {
                return Task.FromResult(body());
            }
            catch (Exception ex)
            {
                return Task.FromException<JsonRpcMessage>(ex);
            }
        }
    }

    public sealed class MCPProgressEmitter
    {
        private const string ProgressMethod = "notifications/progress";
        private readonly JsonValue progressToken;
        private readonly IMCPProgressSink target;
        private readonly MCPSessionId sessionId;

        public MCPProgressEmitter(JsonValue progressToken, IMCPProgressSink target, MCPSessionId sessionId)
        {
            this.progressToken = progressToken;
            this.target = target ?? throw new ArgumentNullException(nameof(target));
            this.sessionId = sessionId ?? throw new ArgumentNullException(nameof(sessionId));
        }

        public bool HasProgressToken => progressToken != null;

        /// <summary>
        /// Does nothing without a progress token, so handlers can call it unconditionally. Total
        /// and message are added only when given; for example, EmitAsync(3, 10) sends
        /// progressToken, progress 3 and total 10. Send failures are logged and swallowed, so
        /// progress reporting never fails the request.
        /// </summary>
        public async Task EmitAsync(double progress, double? total = null, string message = null)
        {
            var token = progressToken;
            if (token == null) return;

            var fields = new List<KeyValuePair<string, JsonValue>>
            {
                new("progressToken", token),
                new("progress", JsonValue.Double(progress))
            };
            if (total.HasValue)
                fields.Add(new("total", JsonValue.Double(total.Value)));
            if (message != null)
                fields.Add(new("message", JsonValue.String(message)));

            var notification = new JsonRpcNotification(ProgressMethod, JsonValue.Object(fields));
            try
            {
                await target.SendNotificationAsync(notification, sessionId).ConfigureAwait(false);
            }
            catch (Exception error)
            {
                MelsaVel.Notice("Failed to send progress notification: " + error.Message);
            }
        }

        public static JsonValue ExtractProgressToken(JsonValue @params)
        {
            // The token comes from params._meta.progressToken; null params give null, which turns
            // the emitter into a no-op.
            var meta = @params?["_meta"];
            if (meta == null) return null;
            return meta["progressToken"];
        }
    }

    public sealed class MCPProtocolDispatcher
    {
        private const string InitializeMethod = "initialize";
        private const string CancelledNotification = "notifications/cancelled";
        private const string InitializedNotification = "notifications/initialized";
        private readonly Dictionary<string, IMCPMethodHandler> handlers;
        private readonly MCPSessionStore sessionStore;
        private readonly IMCPProgressSink progressSink;
        private readonly IMCPClock clock;
        private readonly MCPInflightRegistry inflight;

        public MCPProtocolDispatcher(IEnumerable<IMCPMethodHandler> handlers, MCPSessionStore sessionStore, IMCPProgressSink progressSink, IMCPClock clock = null)
        {
            if (handlers == null) throw new ArgumentNullException(nameof(handlers));
            var map = new Dictionary<string, IMCPMethodHandler>(StringComparer.Ordinal);
            foreach (var h in handlers)
            {
                if (h == null) continue;
                // A later handler with the same method replaces an earlier one; null handlers are
                // skipped.
                map[h.Method] = h;
            }
            this.handlers = map;
            this.sessionStore = sessionStore ?? throw new ArgumentNullException(nameof(sessionStore));
            this.progressSink = progressSink ?? throw new ArgumentNullException(nameof(progressSink));
            this.clock = clock ?? MCPSystemClock.Shared;
            this.inflight = new MCPInflightRegistry();
        }

        public async Task DispatchAsync(MCPInboundExchange exchange)
        {
            if (exchange == null) throw new ArgumentNullException(nameof(exchange));
            // This catch keeps DispatchAsync from faulting. An exception raised while handling or
            // while writing the response is only logged, and the client may then get no reply.
            try
            {
                switch (exchange.Message)
                {
                    case JsonRpcRequest request:
                        await HandleRequestAsync(request, exchange).ConfigureAwait(false);
                        break;
                    case JsonRpcNotification notification:
                        await HandleNotificationAsync(notification, exchange).ConfigureAwait(false);
                        break;
                    default:
                        MelsaVel.Info("Ignoring inbound response message");
                        await exchange.Responder.AcknowledgeAcceptedAsync().ConfigureAwait(false);
                        break;
                }
            }
            catch (Exception error)
            {
                MelsaVel.Notice("Dispatch failed: " + error.Message);
            }
        }

        public void Cancel(JsonRpcId requestId, MCPSessionId sessionId)
        {
            inflight.Cancel(requestId, sessionId);
        }

        public IReadOnlyList<MCPSessionId> CancelInflight(Guid matchingTokenId)
        {
            return inflight.CancelAll(matchingTokenId);
        }

        private async Task HandleRequestAsync(JsonRpcRequest request, MCPInboundExchange exchange)
        {
            IMCPMethodHandler handler;
            if (!handlers.TryGetValue(request.Method, out handler))
            {
                await RespondErrorAsync(exchange, request.Id, MCPProtocolError.MethodNotFound(request.Method)).ConfigureAwait(false);
                return;
            }

            var principal = exchange.Context.Principal;

            // The auth result is computed up front but reported at different points depending on
            // the method.
            MCPProtocolError authError = null;
            if (principal == null)
            {
                authError = MCPProtocolError.Unauthenticated("Bearer realm=\"MelsaVel\"");
            }
            else
            {
                var required = handler.RequiredScopes;
                if (required.Count > 0 && !principal.HasScopes(required))
                {
                    authError = MCPProtocolError.Forbidden("missing required scopes");
                }
            }

            var isInitialize = string.Equals(request.Method, InitializeMethod, StringComparison.Ordinal);

            // For initialize, an auth failure is answered before any session is resolved or
            // created, so unauthenticated or under-scoped callers never allocate a session.
            if (isInitialize && authError != null)
            {
                await RespondErrorAsync(exchange, request.Id, authError).ConfigureAwait(false);
                return;
            }

            // Resolving the session for initialize may create one; for any other method it only
            // looks up the id the exchange carries.
            var session = ResolveOrCreateSession(request.Method, exchange);
            if (session == null)
            {
                // A failed session creation during initialize rejects the whole exchange as
                // service unavailable instead of sending a JSON-RPC error.
                if (isInitialize)
                    await exchange.Responder.RejectAsync(MCPProtocolError.ServiceUnavailable()).ConfigureAwait(false);
                else
                    await RespondErrorAsync(exchange, request.Id, MCPProtocolError.SessionNotFound("Session not found")).ConfigureAwait(false);
                return;
            }

            // For methods other than initialize, a missing session or a wrong lifecycle state is
            // reported ahead of any auth error.
            var stateError = CheckSessionState(session, handler.AllowedSessionStates);
            if (stateError != null)
            {
                await RespondErrorAsync(exchange, request.Id, stateError).ConfigureAwait(false);
                return;
            }

            // Past this check principal is non-null, because a null principal always sets
            // authError.
            if (authError != null)
            {
                await RespondErrorAsync(exchange, request.Id, authError).ConfigureAwait(false);
                return;
            }

            var token = new MCPCancellationToken();
            // The entry is tagged with the principal's token id so that CancelInflight can later
            // cancel every running request made with that token.
            if (!inflight.TryRegister(request.Id, session.Id, token, principal.TokenId))
            {
                await RespondErrorAsync(exchange, request.Id, MCPProtocolError.InvalidRequest("Request id already in flight")).ConfigureAwait(false);
                return;
            }

            JsonRpcMessage response;
            try
            {
                // Touch and BindPrincipal sit inside the try so that the finally unregisters the
                // token even if they throw.
                session.Touch(clock.Now());
                session.BindPrincipal(principal.TokenId, principal.Metadata.Label, principal.Metadata.TokenPrefix, exchange.Context.ClientAddress.AuditDescription);

                var progress = new MCPProgressEmitter(MCPProgressEmitter.ExtractProgressToken(request.Params), progressSink, session.Id);
                var context = new MCPRequestContext(exchange, session, principal, this, progress, token, clock);
                response = await InvokeHandlerAsync(handler, request.Params, context, request.Id).ConfigureAwait(false);
            }
            finally
            {
                // The token is only unregistered here, not cancelled, and an entry that now holds
                // a different token is left alone.
                inflight.RemoveIfOwned(request.Id, session.Id, token);
            }

            // The response is written after unregistering, so a cancel notification arriving at
            // this point finds nothing to cancel.
            await exchange.Responder.RespondAsync(response, session.Id).ConfigureAwait(false);
        }

        private static async Task<JsonRpcMessage> InvokeHandlerAsync(IMCPMethodHandler handler, JsonValue @params, MCPRequestContext context, JsonRpcId requestId)
        {
            Exception error;
            try
            {
                var response = await handler.HandleAsync(@params, context).ConfigureAwait(false);
                if (response != null) return response;
                // A handler that returns null is treated as an error and answered with
                // InternalError, like a thrown exception.
                error = new InvalidOperationException("Handler returned no response");
            }
            catch (Exception ex)
            {
                error = Unwrap(ex);
            }

            // Protocol errors keep their own code, cancellations become -32002 to match
            // ThrowIfCancelled, and anything else is logged and sent as InternalError carrying the
            // exception message.
            if (error is MCPProtocolError protocol)
                return MCPMethodHandlerHelpers.ErrorResponse(requestId, protocol);
            if (error is OperationCanceledException)
                return MCPMethodHandlerHelpers.ErrorResponse(requestId, new MCPProtocolError(-32002, "Request cancelled", HttpStatus.Ok, null, null));

            MelsaVel.Notice("Handler threw error: " + error.Message);
            return MCPMethodHandlerHelpers.ErrorResponse(requestId, MCPProtocolError.InternalError(error.Message));
        }

        /// <summary>
        /// Peels off AggregateExceptions that hold exactly one non-null inner exception, so a
        /// wrapped protocol error or cancellation is still recognised. For example, an aggregate
        /// inside an aggregate around OperationCanceledException unwraps to the
        /// OperationCanceledException, while an aggregate of two errors is returned unchanged.
        /// </summary>
        private static Exception Unwrap(Exception error)
        {
            var current = error;
            while (current is AggregateException aggregate && aggregate.InnerExceptions.Count == 1 && aggregate.InnerExceptions[0] != null)
            {
                current = aggregate.InnerExceptions[0];
            }
            return current;
        }

        private async Task HandleNotificationAsync(JsonRpcNotification notification, MCPInboundExchange exchange)
        {
            if (string.Equals(notification.Method, CancelledNotification, StringComparison.Ordinal))
            {
                HandleCancellationNotification(notification, exchange);
                // Notifications get no JSON-RPC reply; every branch, including unknown methods,
                // only acknowledges acceptance.
                await exchange.Responder.AcknowledgeAcceptedAsync().ConfigureAwait(false);
                return;
            }

            if (string.Equals(notification.Method, InitializedNotification, StringComparison.Ordinal))
            {
                var sessionId = exchange.Context.SessionId;
                var session = sessionId == null ? null : sessionStore.Session(sessionId);
                // Only an Initializing session moves to Ready; a repeated notification on a Ready
                // session is ignored, and a failed transition is only logged.
                if (session != null && session.State.Kind == MCPSessionStateKind.Initializing)
                {
                    try { session.TransitionToReady(); }
                    catch (Exception error) { MelsaVel.Notice("Failed to transition session to ready: " + error.Message); }
                }
                await exchange.Responder.AcknowledgeAcceptedAsync().ConfigureAwait(false);
                return;
            }

            await exchange.Responder.AcknowledgeAcceptedAsync().ConfigureAwait(false);
        }

        private void HandleCancellationNotification(JsonRpcNotification notification, MCPInboundExchange exchange)
        {
            var @params = notification.Params;
            var sessionId = exchange.Context.SessionId;
            // Cancellation is limited to the sending session; without params or a session id there
            // is nothing to look up.
            if (@params == null || sessionId == null) return;

            var requestIdValue = @params["requestId"];
            JsonRpcId requestId = null;
            if (requestIdValue != null)
            {
                switch (requestIdValue.Type)
                {
                    case JsonValueType.String:
                        requestId = JsonRpcId.String(requestIdValue.StringValue);
                        break;
                    case JsonValueType.Int:
                        requestId = JsonRpcId.Number(requestIdValue.IntValue.Value);
                        break;
                    // A fractional id is truncated, so 7.9 cancels request 7. The strict upper
                    // bound matters because long.MaxValue converts to 2^63 as a double, which does
                    // not fit in a long. Any other JSON type leaves requestId null, and the
                    // notification is then ignored.
                    case JsonValueType.Double:
                        var d = requestIdValue.DoubleValue.Value;
                        if (!double.IsNaN(d) && d >= long.MinValue && d < long.MaxValue)
                            requestId = JsonRpcId.Number((long)d);
                        break;
                }
            }
            if (requestId == null) return;

            inflight.Cancel(requestId, sessionId);
        }

        private MCPSession ResolveOrCreateSession(string method, MCPInboundExchange exchange)
        {
            var existingId = exchange.Context.SessionId;
            // Initialize reuses the exchange's session if the store still has it, and otherwise
            // creates a new one. Any other method needs an existing session id and gets null when
            // the id is missing or unknown.
            if (string.Equals(method, InitializeMethod, StringComparison.Ordinal))
            {
                if (existingId != null)
                {
                    var existing = sessionStore.Session(existingId);
                    if (existing != null) return existing;
                }
                try
                {
                    return sessionStore.Create();
                }
                catch (Exception error)
                {
                    MelsaVel.Notice("Failed to create session: " + error.Message);
                    return null;
                }
            }

            if (existingId == null) return null;
            return sessionStore.Session(existingId);
        }

        private static MCPProtocolError CheckSessionState(MCPSession session, IReadOnlyCollection<MCPSessionAllowedState> allowed)
        {
            // An Initializing session accepts only handlers that allow Uninitialized and a Ready
            // session only handlers that allow Ready. Any other state is reported as a terminated,
            // not-found session.
            switch (session.State.Kind)
            {
                case MCPSessionStateKind.Initializing:
                    return allowed.Contains(MCPSessionAllowedState.Uninitialized) ? null : MCPProtocolError.InvalidRequest("Session not initialized");
                case MCPSessionStateKind.Ready:
                    return allowed.Contains(MCPSessionAllowedState.Ready) ? null : MCPProtocolError.InvalidRequest("Session already initialized");
                default:
                    return MCPProtocolError.SessionNotFound("Session terminated");
            }
        }

        private static Task RespondErrorAsync(MCPInboundExchange exchange, JsonRpcId requestId, MCPProtocolError error)
        {
            var message = MCPMethodHandlerHelpers.ErrorResponse(requestId, error);
            // Error replies use the session id from the exchange, which may be null when no
            // session was resolved.
            return exchange.Responder.RespondAsync(message, exchange.Context.SessionId);
        }
    }

    /// <summary>
    /// Bundles what a handler needs for one request; the constructor rejects any null part, so
    /// handlers can use every property without checks.
    /// </summary>
    public sealed class MCPRequestContext
    {
        public MCPRequestContext(MCPInboundExchange exchange, MCPSession session, MCPPrincipal principal,
            MCPProtocolDispatcher dispatcher, MCPProgressEmitter progress, MCPCancellationToken cancellation,
            IMCPClock clock)
        {
            Exchange = exchange ?? throw new ArgumentNullException(nameof(exchange));
            Session = session ?? throw new ArgumentNullException(nameof(session));
            Principal = principal ?? throw new ArgumentNullException(nameof(principal));
            Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            Progress = progress ?? throw new ArgumentNullException(nameof(progress));
            Cancellation = cancellation ?? throw new ArgumentNullException(nameof(cancellation));
            Clock = clock ?? throw new ArgumentNullException(nameof(clock));
        }

        public MCPInboundExchange Exchange { get; }
        public MCPSession Session { get; }
        public MCPPrincipal Principal { get; }
        public MCPProtocolDispatcher Dispatcher { get; }
        public MCPProgressEmitter Progress { get; }
        public MCPCancellationToken Cancellation { get; }
        public IMCPClock Clock { get; }

        public JsonRpcId RequestId => (Exchange.Message as JsonRpcRequest)?.Id;
        public MCPSessionId SessionId => Session.Id;
        /// <summary>
        /// Falls back to notification params, though the dispatcher builds contexts only for
        /// requests.
        /// </summary>
        public JsonValue RequestParams => (Exchange.Message as JsonRpcRequest)?.Params ?? (Exchange.Message as JsonRpcNotification)?.Params;

        public ConnectionAccess CurrentConnectionAccess()
        {
            return MCPConnectionResolver.CurrentAccess(Principal);
        }

        /// <summary>
        /// Throws instead of returning false so that a tool can use it as a guard, as
        /// DisconnectTool does before touching the connection.
        /// </summary>
        public void AuthorizeConnectionAccess(Guid connectionId)
        {
            if (!CurrentConnectionAccess().Allows(connectionId))
                throw MCPProtocolError.Forbidden($"Token is not allowed to access connection {MCPUuid.Format(connectionId)}");
        }
    }
}
