/*
 * Runs AI chat sessions against an OpenAI-style chat completions endpoint and lets the model call
 * database and host tools along the way. EmbedAndStreamAsync registers a stream id and starts a
 * streaming request. HandleStreamEvent gathers the streamed chunks and reports the growing text
 * through OnDataStreaming. When a chunk finishes with "tool_calls", ExecuteToolCallAsync runs the
 * first requested tool, adds the call and its result to the conversation, and starts a new session
 * with the call counter raised by one. _activeStreams decides whether events and chained tool
 * rounds for an id are still processed. _streamRequests holds each stream's cancellation source,
 * which Notify cancels on any finishing notification.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MelsaVel.Source.Models.AI;
using MelsaVel.Source.Service.AIChat.Model;

namespace MelsaVel.Source.Service.AIChat
{
    public class AIVendorService
    {
        public readonly DatabaseService DatabaseSv;
        /// <summary>
        /// Ids of streams whose events are still handled. Once an id is removed, later stream
        /// events are dropped and no further tool round is chained.
        /// </summary>
        private readonly HashSet<string> _activeStreams;
        /// <summary>Ends the HTTP requests of a live stream once it finishes, fails or is stopped.</summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _streamRequests = new();
        /// <summary>
        /// Extra tools supplied by the host. BuildToolPayloads advertises them to the model, and
        /// they are checked before the built-in tool names when a call arrives.
        /// </summary>
        public IChatToolHost? ToolHost { get; set; }

        /// <summary>
        /// When finish is true, this is the last notification for the stream. Content is the whole
        /// text gathered so far, not just the newest delta.
        /// </summary>
        public delegate void OnDataStreamingEventHandler(string streamId, bool finish, string content, bool error = false);

        public event OnDataStreamingEventHandler? OnDataStreaming;

        public delegate Task<AIQueryApprovalResponse> QueryApprovalRequestedEventHandler(AIQueryApprovalRequest request);

        public delegate Task<bool> QuerySafeModeValidationRequestedEventHandler(string query);

        /// <summary>
        /// If nothing subscribes, RequestQueryApprovalAsync rejects every approval request.
        /// </summary>
        public event QueryApprovalRequestedEventHandler? QueryApprovalRequested;

        /// <summary>
        /// If nothing subscribes, RequestQuerySafeModeValidationAsync falls back to whether the
        /// connection's SafeMode is 0.
        /// </summary>
        public event QuerySafeModeValidationRequestedEventHandler? QuerySafeModeValidationRequested;

        public AIVendorService(DatabaseService databaseSv)
        {
            DatabaseSv = databaseSv;
            _activeStreams = new HashSet<string>();
        }

        public async Task<List<string>> ListModelsAsync(AIVendorModel vendor, string apiKey)
        {
            try
            {
                var url = AIUtil.BuildUrl(vendor, "/models");
                var headers = AIUtil.HeadersForVendor(vendor, apiKey);

                var res = await AINetwork.GetAsync<AIModelsResponse>(url, headers);
                var resList = res.Data.ConvertAll(model => model.Id);
                var lst = AIUtil.AppendMissingModels(vendor, resList);
                // Comparing b to a sorts in descending ordinal order, so "gpt-4o" comes before
                // "gpt-4" because it shares the prefix and is longer.
                lst.Sort((a, b) => string.CompareOrdinal(b, a));
                return lst;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        // Stop streaming logic
        public void StopStreaming(string streamId)
        {
            // Notify with finish set cancels the stream's HTTP request. Removing the id afterwards
            // makes any events still in flight be ignored.
            Notify(streamId, true, Localizer.Localized("AI_Cancelled"), true);
            _activeStreams.Remove(streamId);
        }

        // Main streaming method
        public void EmbedAndStreamAsync(string streamId, string apiKey, AIVendorModel vendor, string model, EmbedData data)
        {
            // The id must be registered before the request starts, or HandleStreamEvent would drop
            // every event. The token source made here is shared by all chained tool rounds of this
            // stream.
            this._activeStreams.Add(streamId);
            _streamRequests[streamId] = new CancellationTokenSource();
            Notify(streamId, false, Localizer.Localized("AI_Thinking_dots"));
            var messages = PrepareMessagesWithEmbeddings(data);

            if (messages == null)
            {
                return;
            }

            // The tool call counter starts at 0 for the first request of a conversation.
            ExecuteStreamingSession(streamId, apiKey, messages, vendor, model, 0);
        }

        /// <summary>
        /// Builds the messages in order: an optional system prompt (skipped when blank), then the
        /// history in its given order, then the current question as the user message.
        /// </summary>
        private List<IAIInternalMessageModel>? PrepareMessagesWithEmbeddings(EmbedData data)
        {
            var messages = new List<IAIInternalMessageModel>();

            // 1. Minimal System Core
            if (!string.IsNullOrWhiteSpace(data.Prompt))
            {
                messages.Add(new AIInternalMessageModel("system", data.Prompt));
            }

            // 2. Conversation History
            if (data.Histories != null)
            {
                foreach (var h in data.Histories)
                    messages.Add(new AIInternalMessageModel(h.Role, h.Content));
            }

            // 3. User's Current Question
            messages.Add(new AIInternalMessageModel("user", data.Question));

            return messages;
        }

        private void ExecuteStreamingSession(
            string streamId,
            string apiKey,
            List<IAIInternalMessageModel> messages,
            AIVendorModel vendor,
            string model,
            int funcCallCounter
        )
        {
            // Each session starts a fresh text buffer and chunk list, so the text reported after a
            // tool round holds only that round's reply.
            var buffer = new List<string>();
            var chunks = new List<JsonElement>();
            var url = AIUtil.BuildUrl(vendor, "/chat/completions");
            var headers = AIUtil.HeadersForVendor(vendor, apiKey);

            var tools = BuildToolPayloads();

            // The converter is needed because the list is typed by the interface. Without it,
            // System.Text.Json would write only the interface's Role and Content, and the tool
            // call fields would be lost.
            var options = new JsonSerializerOptions
            {
                Converters = { new IAIInternalMessageModelConverter() },
                WriteIndented = true
            };
            var body = new
            {
                tool_choice = "auto",
                tools,
                model,
                stream = true,
                messages
            };

            // For DeepSeek, thinking is switched off when an earlier assistant tool call message
            // carries no reasoning content. Otherwise the body goes out unchanged.
            object requestBody = VendorNeedsDeepSeekThinkingDisabled(vendor, messages)
                ? (object)new
                {
                    tool_choice = "auto",
                    tools,
                    model,
                    stream = true,
                    messages,
                    thinking = new { type = "disabled" }
                }
                : body;

            var payload = JsonSerializer.Serialize(requestBody, options);

            // The callback captures this session's buffer and chunks. If the stream's token source
            // is already gone, the request runs with no cancellation token.
            AINetwork.StreamAsync(url, payload, headers, ev => { HandleStreamEvent(streamId, buffer, ev, vendor, apiKey, messages, chunks, model, funcCallCounter); },
                _streamRequests.TryGetValue(streamId, out var request) ? request.Token : CancellationToken.None);
        }

        private void HandleStreamEvent(
            string streamId,
            List<string> buffer,
            StreamEvent ev,
            AIVendorModel vendor,
            string apiKey,
            List<IAIInternalMessageModel> baseMessages,
            List<JsonElement> chunks,
            string model,
            int funcCallCounter
        )
        {
            // Events that arrive after the stream was stopped or finished are ignored.
            if (!_activeStreams.Contains(streamId))
            {
                return;
            }

            switch (ev.Type)
            {
                case "data":
                    try
                    {
                        if (ev.Data != null)
                        {
                            // Each data event is parsed as one JSON object, and only its first
                            // choice is looked at.
                            var obj = JsonSerializer.Deserialize<JsonElement>(ev.Data!);

                            if (obj.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
                            {
                                var choice = choices[0];

                                if (choice.TryGetProperty("delta", out var delta))
                                {
                                    // The chunk is stored before the finish checks, so the final
                                    // chunk's tool call fragments are included when tool calls are
                                    // extracted.
                                    chunks.Add(obj);

                                    if (choice.TryGetProperty("finish_reason", out var finishR) &&
                                        finishR.GetString() == "tool_calls")
                                    {
                                        // The tool round is started without awaiting it. It ends
                                        // the stream itself on failure or continues it with a new
                                        // session.
                                        _ = ExecuteToolCallAsync(vendor, apiKey, obj, streamId, baseMessages, chunks,
                                            model, funcCallCounter);
                                    }
                                    else if (choice.TryGetProperty("finish_reason", out var finishResult) &&
                                             finishResult.GetString() == "stop")
                                    {
                                        Notify(streamId, true, string.Join("", buffer));
                                        _activeStreams.Remove(streamId);
                                    }
                                    else
                                    {
                                        if (delta.TryGetProperty("content", out var contentEl))
                                        {
                                            var chunk = contentEl.GetString();

                                            if (chunk != null)
                                            {
                                                buffer.Add(chunk);
                                                // Each update carries the full text so far. For
                                                // example, deltas "Hel" and "lo" produce "Hel" and
                                                // then "Hello".
                                                Notify(streamId, false, string.Join("", buffer));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A chunk that cannot be parsed or read ends the stream as an error with
                        // the exception message. Event types other than "data" and "error" are
                        // ignored.
                        Notify(streamId, true, ex.Message, true);
                        _activeStreams.Remove(streamId);
                    }

                    break;
                case "error":
                    Notify(streamId, true, ev.Error ?? Localizer.Localized("Unknown_error"), true);
                    _activeStreams.Remove(streamId);
                    break;
            }
        }

        public async Task ExecuteToolCallAsync(
            AIVendorModel vendor,
            string apiKey,
            object item,
            string streamId,
            List<IAIInternalMessageModel> baseMessages,
            List<JsonElement> chunks,
            string model,
            int funcCallCounter
        )
        {
            // The check uses >, so with a limit of N, rounds with counters 0 through N still run a
            // tool, and only counter N+1 stops the stream.
            if (funcCallCounter > AIVendorConstant.FUNCTION_CALL_LIMIT)
            {
                Notify(streamId, true, Localizer.Localized("AI_Too_many_function_calls"), true);
                _activeStreams.Remove(streamId);
                return;
            }

            // Only the first extracted tool call is run, even when the model asked for several.
            var toolCalls = ExtractToolCallsFromChunks(chunks);
            var firstTool = toolCalls.FirstOrDefault();

            if (firstTool == null)
            {
                Notify(streamId, true, Localizer.Localized("AI_Could_not_find_tool_name"), true);
                _activeStreams.Remove(streamId);
                return;
            }

            var toolName = firstTool.Name;
            var callId = firstTool.Id;
            var args = string.IsNullOrWhiteSpace(firstTool.Arguments) ? "{}" : firstTool.Arguments;

            var output = string.Empty;
            var isHostTool = ChatToolHostRunner.HasTool(ToolHost, toolName);

            // Block data-dependent tools while disconnected.
            if (!isHostTool && DatabaseSv.IsDisconnected && toolName != AIVendorConstant.CONNECTION_STATUS_TOOL)
            {
                Notify(streamId, true, Localizer.Localized("AI_Connection_is_disconnected"), true);
                _activeStreams.Remove(streamId);
                return;
            }

            Notify(streamId, false, string.Format(Localizer.Localized("AI_Calling_tool_format"), toolName));

            try
            {
                // Host tools are checked first, so a host tool with the same name as a built-in
                // tool takes its place.
                if (isHostTool)
                {
                    output = await RunHostToolAsync(streamId, toolName, args);
                }
                else switch (toolName)
                {
                    case AIVendorConstant.READ_QUERY_TOOL:
                        output = await ExecuteReadQueryToolAsync(streamId, args);
                        break;
                    case AIVendorConstant.EXECUTE_QUERY_TOOL:
                        output = await ExecuteQueryToolAsync(streamId, args);
                        break;
                    case AIVendorConstant.CONNECTION_STATUS_TOOL:
                        output = DatabaseSv.AIConnectionStatus();
                        break;
                    default:
                        Notify(streamId, true, string.Format(Localizer.Localized("AI_Unsupported_tool_format"), toolName), true);
                        _activeStreams.Remove(streamId);
                        return;
                }
            }
            catch (Exception ex)
            {
                // Any exception thrown by a tool ends the stream as an error, and no new request
                // is sent.
                Notify(streamId, true, ex.Message, true);
                _activeStreams.Remove(streamId);
                return;
            }

            // The stream may have been stopped while the tool ran, for example while waiting for
            // approval, so no follow-up request is sent in that case.
            if (!_activeStreams.Contains(streamId))
            {
                return;
            }

            // Deepseek thinking mode gives reasoning_content,
            // That need to be included in the next request if you want to call a function again
            var reasoningContent = string.Equals(vendor.Id, AIVendorManager.DeepseekVendor.Id, StringComparison.Ordinal)
                ? ExtractReasoningContentFromChunks(chunks)
                : null;

            // The conversation is copied rather than changed. Because each round builds on the
            // previous round's list, every request carries all earlier tool calls and results.
            var newMessages = new List<IAIInternalMessageModel>();
            newMessages.AddRange(baseMessages);

            // The assistant message replays the single call under callId, and the tool message
            // below answers that same id, so the API can match the result to the call.
            newMessages.Add(new AIMessageFunctionInputModel("assistant",
                [new AIToolCallModel(callId, new AIFunctionModel(callId, toolName, args))], reasoningContent));
            newMessages.Add(new AIMessageFunctionOutputModel("tool", callId, output));

            // The next session gets the counter raised by one, which is how the limit check above
            // bounds the chain of tool rounds.
            ExecuteStreamingSession(streamId, apiKey, newMessages, vendor, model, funcCallCounter + 1);
        }

        /// <summary>
        /// Invokes a database tool outside the streaming session (used by function-call UI during stream).
        /// </summary>
        public async Task<string> RunChatToolAsync(string streamId, string toolName, string args)
        {
            if (string.IsNullOrWhiteSpace(args))
            {
                args = "{}";
            }

            var isHostTool = ChatToolHostRunner.HasTool(ToolHost, toolName);
            if (!isHostTool && DatabaseSv.IsDisconnected && toolName != AIVendorConstant.CONNECTION_STATUS_TOOL)
            {
                return SerializeToolError(toolName, Localizer.Localized("AI_Connection_is_disconnected"));
            }

            Notify(streamId, false, string.Format(Localizer.Localized("AI_Calling_tool_format"), toolName));

            try
            {
                if (isHostTool)
                {
                    return await RunHostToolAsync(streamId, toolName, args);
                }

                return toolName switch
                {
                    AIVendorConstant.READ_QUERY_TOOL => await ExecuteReadQueryToolAsync(streamId, args),
                    AIVendorConstant.EXECUTE_QUERY_TOOL => await ExecuteQueryToolAsync(streamId, args),
                    AIVendorConstant.CONNECTION_STATUS_TOOL => DatabaseSv.AIConnectionStatus(),
                    _ => SerializeToolError(toolName, string.Format(Localizer.Localized("AI_Unsupported_tool_format"), toolName))
                };
            }
            catch (Exception ex)
            {
                return SerializeToolError(toolName, ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds tool calls from streamed fragments grouped by their "index". An id or name seen
        /// in any fragment is kept, and the argument pieces are joined in arrival order. For
        /// example, '{"que' and 'ry":"x"}' become '{"query":"x"}'. Entries without a "function"
        /// object add nothing, and calls that never get a name are dropped.
        /// </summary>
        private List<ToolCallData> ExtractToolCallsFromChunks(List<JsonElement> chunks)
        {
            var dict = new Dictionary<int, (string? id, string? name, List<string> args)>();

            foreach (var c in chunks)
            {
                if (!c.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
                {
                    continue;
                }

                if (!choices[0].TryGetProperty("delta", out var delta) ||
                    !delta.TryGetProperty("tool_calls", out var toolCalls) ||
                    toolCalls.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                foreach (var tc in toolCalls.EnumerateArray())
                {
                    if (tc.TryGetProperty("index", out var indexElement))
                    {
                        var index = indexElement.GetInt32();

                        string? id = null;
                        if (tc.TryGetProperty("id", out var idElement))
                        {
                            id = idElement.GetString();
                        }

                        // Kumpulin nama function (function.name)
                        if (tc.TryGetProperty("function", out var function))
                        {
                            string? fnName = null;
                            if (function.TryGetProperty("name", out var fnNameEl))
                            {
                                fnName = fnNameEl.GetString();
                            }

                            // Kumpulin arguments (function.arguments)
                            var fnArgs = "";
                            if (function.TryGetProperty("arguments", out var argsEl))
                            {
                                fnArgs = argsEl.GetString() ?? "";
                            }

                            if (!dict.ContainsKey(index))
                            {
                                // The tuple is a value, so changes to id and name are made on a
                                // copy and written back below. The argument list is shared by
                                // reference.
                                dict[index] = (id, fnName, new List<string>());
                            }

                            var data = dict[index];
                            if (!string.IsNullOrEmpty(id))
                            {
                                data.id = id;
                            }

                            if (!string.IsNullOrEmpty(fnName))
                            {
                                data.name = fnName;
                            }

                            if (!string.IsNullOrEmpty(fnArgs))
                            {
                                data.args.Add(fnArgs);
                            }

                            // This write-back is what keeps the updated id and name. Without it,
                            // only the argument pieces would be kept.
                            dict[index] = data;
                        }
                    }
                }
            }

            var result = new List<ToolCallData>();
            foreach (var (id, name, args) in dict.Values)
            {
                if (name is { Length: > 0 })
                {
                    result.Add(new ToolCallData
                    {
                        Id = id ?? "",
                        Name = name,
                        Arguments = string.Join("", args)
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Checks, in order, that the SQL is present, that the database is valid, that the query is
        /// read-only, and that Safe Mode allows it. Then it runs the query on the database queue.
        /// Each failure is returned as JSON so the model can read the reason.
        /// </summary>
        private async Task<string> ExecuteReadQueryToolAsync(string streamId, string args)
        {
            var input = AIQueryToolInput.Parse(args);
            if (!input.HasSql)
            {
                return SerializeToolError(AIVendorConstant.READ_QUERY_TOOL, "Query is empty");
            }

            var databaseError = DatabaseSv.ValidateAIQueryDatabase(input.Database);
            if (databaseError != null)
            {
                return SerializeToolError(AIVendorConstant.READ_QUERY_TOOL, databaseError);
            }

            var queryError = DatabaseSv.ValidateAIReadOnlyQuery(input.Sql!);
            if (queryError != null)
            {
                return SerializeToolError(AIVendorConstant.READ_QUERY_TOOL, queryError);
            }

            var canExecute = await RequestQuerySafeModeValidationAsync(input.Sql!);
            if (!canExecute)
            {
                return JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["ok"] = false,
                    ["cancelled"] = true,
                    ["error"] = "Safe Mode rejected query execution"
                }, AIVendorConstant.JsonOptions);
            }

            Notify(streamId, false, Localizer.Localized("AI_Running_read_query_dots"));
            var output = "";
            // The lambda runs on DatabaseService's queue and fills output there. Awaiting the
            // queue makes sure output is set before it is returned.
            await DatabaseSv.Queue.Enqueue(() =>
                output = DatabaseSv.ExecuteAIReadQuery(input.Sql!, input.TimeoutSeconds)
            );

            return output;
        }

        /// <summary>
        /// SQL that passes the read-only check only needs Safe Mode validation and runs with the
        /// default row cap. Any other SQL needs the user's explicit approval before it runs.
        /// </summary>
        private async Task<string> ExecuteQueryToolAsync(string streamId, string args)
        {
            var input = AIQueryToolInput.Parse(args);
            if (!input.HasSql)
            {
                return SerializeToolError(AIVendorConstant.EXECUTE_QUERY_TOOL, "Query is empty");
            }

            var databaseError = DatabaseSv.ValidateAIQueryDatabase(input.Database);
            if (databaseError != null)
            {
                return SerializeToolError(AIVendorConstant.EXECUTE_QUERY_TOOL, databaseError);
            }

            if (DatabaseSv.ValidateAIReadOnlyQuery(input.Sql!) == null)
            {
                var canExecuteRead = await RequestQuerySafeModeValidationAsync(input.Sql!);
                if (!canExecuteRead)
                {
                    return JsonSerializer.Serialize(new Dictionary<string, object?>
                    {
                        ["ok"] = false,
                        ["cancelled"] = true,
                        ["error"] = "Safe Mode rejected query execution"
                    }, AIVendorConstant.JsonOptions);
                }

                Notify(streamId, false, Localizer.Localized("AI_Running_read_query_dots"));
                var readOutput = "";
                await DatabaseSv.Queue.Enqueue(() =>
                    readOutput = DatabaseSv.ExecuteAIQuery(input.Sql!, AIVendorConstant.EXECUTE_QUERY_DEFAULT_MAX_ROWS, input.TimeoutSeconds)
                );

                return readOutput;
            }

            Notify(streamId, false, Localizer.Localized("AI_Approval_required_to_execute_query"));
            var approvalRequest = new AIQueryApprovalRequest
            {
                StreamId = streamId,
                Query = input.Sql!,
                Intent = "",
                DriverName = DatabaseSv.AIDriverName(),
                ServerVersion = DatabaseSv.AIServerVersion(),
                DatabaseName = DatabaseSv.AICurrentDatabaseName(),
                MaxRows = AIVendorConstant.EXECUTE_QUERY_DEFAULT_MAX_ROWS,
                TimeoutSeconds = input.TimeoutSeconds
            };

            // With no approval handler subscribed, this comes back rejected with "Approval UI is
            // unavailable".
            var response = await RequestQueryApprovalAsync(approvalRequest);
            if (!response.Approved)
            {
                return JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["ok"] = false,
                    ["cancelled"] = true,
                    ["error"] = string.IsNullOrWhiteSpace(response.Message) ? "User rejected query execution" : response.Message
                }, AIVendorConstant.JsonOptions);
            }

            var output = "";
            await DatabaseSv.Queue.Enqueue(() =>
                output = DatabaseSv.ExecuteAIQuery(input.Sql!, AIVendorConstant.EXECUTE_QUERY_DEFAULT_MAX_ROWS, input.TimeoutSeconds)
            );
            return output;
        }

        private Task<string> RunHostToolAsync(string streamId, string toolName, string args)
        {
            // Host tools get the same approval flow and can post progress notices into this
            // stream.
            return ChatToolHostRunner.RunAsync(ToolHost, streamId, toolName, args, DatabaseSv, RequestQueryApprovalAsync,
                notice => Notify(streamId, false, notice));
        }

        private async Task<AIQueryApprovalResponse> RequestQueryApprovalAsync(AIQueryApprovalRequest request)
        {
            var handler = QueryApprovalRequested;
            if (handler == null)
            {
                return AIQueryApprovalResponse.Reject("Approval UI is unavailable");
            }

            return await handler(request);
        }

        private async Task<bool> RequestQuerySafeModeValidationAsync(string query)
        {
            var handler = QuerySafeModeValidationRequested;
            if (handler == null)
            {
                // Without a validation handler, the query is allowed only when the connection's
                // SafeMode is 0. Any other value blocks it.
                return DatabaseSv.connection.SafeMode == 0;
            }

            return await handler(query);
        }

        private static string SerializeToolError(string toolName, string message)
        {
            // Tool errors have the shape {"ok":false,"tool":...,"error":...}. Rejections by Safe
            // Mode or the user use "cancelled" instead of "tool".
            return JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["ok"] = false,
                ["tool"] = toolName,
                ["error"] = message
            }, AIVendorConstant.JsonOptions);
        }

        // Prefer concatenated delta.reasoning_content deltas, else message.reasoning_content.
        private static string? ExtractReasoningContentFromChunks(List<JsonElement> chunks)
        {
            var fromDelta = ConcatReasoningFromChoices(chunks, useMessage: false);
            if (!string.IsNullOrEmpty(fromDelta))
            {
                return fromDelta;
            }

            return ConcatReasoningFromChoices(chunks, useMessage: true);
        }

        /// <summary>
        /// Joins every non-empty string reasoning_content from the first choice of each chunk, read
        /// from either "message" or "delta". It returns null when none is found.
        /// </summary>
        private static string? ConcatReasoningFromChoices(List<JsonElement> chunks, bool useMessage)
        {
            var parts = new List<string>();
            foreach (var c in chunks)
            {
                if (!c.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
                {
                    continue;
                }

                var choice = choices[0];
                if (useMessage)
                {
                    if (!choice.TryGetProperty("message", out var message))
                    {
                        continue;
                    }

                    if (message.TryGetProperty("reasoning_content", out var rc) &&
                        rc.ValueKind == JsonValueKind.String)
                    {
                        var s = rc.GetString();
                        if (s != null && s.Length > 0)
                        {
                            parts.Add(s);
                        }
                    }
                }
                else
                {
                    if (!choice.TryGetProperty("delta", out var delta))
                    {
                        continue;
                    }

                    if (delta.TryGetProperty("reasoning_content", out var drc) &&
                        drc.ValueKind == JsonValueKind.String)
                    {
                        var s = drc.GetString();
                        if (s != null && s.Length > 0)
                        {
                            parts.Add(s);
                        }
                    }
                }
            }

            return parts.Count == 0 ? null : string.Join("", parts);
        }

        /// <summary>
        /// Only writing is supported. Each message is written by its concrete type, so each kind's
        /// own JSON property attributes apply.
        /// </summary>
        public class IAIInternalMessageModelConverter : JsonConverter<IAIInternalMessageModel>
        {
            public override IAIInternalMessageModel? Read(ref Utf8JsonReader reader, Type typeToConvert,
                JsonSerializerOptions options)
            {
                throw new NotSupportedException();
            }

            public override void Write(Utf8JsonWriter writer, IAIInternalMessageModel value,
                JsonSerializerOptions options)
            {
                switch (value)
                {
                    case AIInternalMessageModel m:
                        JsonSerializer.Serialize(writer, m, options);
                        break;
                    case AIMessageFunctionInputModel m:
                        JsonSerializer.Serialize(writer, m, options);
                        break;
                    case AIMessageFunctionOutputModel m:
                        JsonSerializer.Serialize(writer, m, options);
                        break;
                }
            }
        }

        private void Notify(string streamId, bool finish, string content, bool error = false)
        {
            // TryRemove makes sure each source is cancelled only once, and a later finish for the
            // same id finds nothing to cancel. Cancelling happens before subscribers are told.
            if (finish && _streamRequests.TryRemove(streamId, out var request)) request.Cancel();
            OnDataStreaming?.Invoke(streamId, finish, content, error);
        }

        private List<object> BuildToolPayloads()
        {
            // Each database tool definition is wrapped as {"type":"function","function":...}, and
            // host tools are added after them in the same shape.
            var tools = DatabaseSv.GetAITools().Select(o => new Dictionary<string, object> { ["type"] = "function", ["function"] = o }).ToList<object>();
            foreach (var t in ToolHost?.ChatTools ?? Array.Empty<ChatHostTool>())
            {
                tools.Add(new Dictionary<string, object>
                {
                    ["type"] = "function",
                    ["function"] = new Dictionary<string, object>
                    {
                        ["name"] = t.Name,
                        ["description"] = t.Description,
                        ["parameters"] = t.InputSchema
                    }
                });
            }

            return tools;
        }

        /// <summary>
        /// True only for DeepSeek when any assistant message holding tool calls has empty reasoning
        /// content, such as a tool round whose stream produced no reasoning_content.
        /// </summary>
        private static bool VendorNeedsDeepSeekThinkingDisabled(AIVendorModel vendor, List<IAIInternalMessageModel> messages)
        {
            if (!string.Equals(vendor.Id, AIVendorManager.DeepseekVendor.Id, StringComparison.Ordinal))
            {
                return false;
            }

            foreach (var m in messages)
            {
                if (m is AIMessageFunctionInputModel { ToolCalls.Count: > 0 } fin &&
                    string.IsNullOrEmpty(fin.ReasoningContent))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Input for EmbedAndStreamAsync. A blank Prompt adds no system message, and Histories is sent
    /// before Question.
    /// </summary>
    public class EmbedData
    {
        public string Prompt { get; set; } = "";
        public string Question { get; set; } = "";
        public List<AIMessageModel> Histories { get; set; } = new List<AIMessageModel>();
    }

}
