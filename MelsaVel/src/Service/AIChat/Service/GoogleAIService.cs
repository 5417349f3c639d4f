/*
 * Runs Gemini chats through the GenerativeAI library's GoogleAi client and streams the growing
 * answer to OnDataStreaming listeners, keyed by a stream id. It also lists the available Gemini
 * models. When a DatabaseService is supplied, each chat gets one function tool through which the
 * model can check the connection, run queries or call ToolHost tools; the library calls that tool
 * and sends its JSON result back to the model. Read queries must pass a Safe Mode check, other
 * queries need approval through QueryApprovalRequested, and every query runs on the database
 * queue. StopStreaming drops a stream id, which ends that stream's loop at its next chunk.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GenerativeAI;
using GenerativeAI.Core;
using GenerativeAI.Types;
using Newtonsoft.Json.Linq;
using MelsaVel.Source.Models.AI;
using MelsaVel.Source.Service.AIChat.Model;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using GenerativeContentBlob = GenerativeAI.Types.Blob;
using Content = GenerativeAI.Types.Content;
using FunctionCall = GenerativeAI.Types.FunctionCall;
using FunctionResponse = GenerativeAI.Types.FunctionResponse;

namespace MelsaVel.Source.Service.AIChat.Service;

public class GoogleAIService
{
    /// <summary>
    /// Optional source of extra chat tools. Their names are allowed and declared to the model, and
    /// when DatabaseSv is set they take precedence over the built-in tool names.
    /// </summary>
    public IChatToolHost? ToolHost { get; set; }
    /// <summary>
    /// Stream ids that are still being answered. A stream whose id is missing from this set stops
    /// sending chunks and skips its final notice.
    /// </summary>
    private readonly HashSet<string> _activeStreams = [];
    /// <summary>
    /// The parameterless constructor leaves this null, which turns off every database tool for that
    /// instance.
    /// </summary>
    private readonly DatabaseService DatabaseSv;

    public GoogleAIService()
    {

    }

    public GoogleAIService(DatabaseService databaseSv)
    {
        DatabaseSv = databaseSv;
    }
    /// <summary>
    /// Asks Google for all models and strips "models/" from names that start with "models/gemini".
    /// It then keeps only names that start with "gemini". For example, "models/gemini-pro" becomes
    /// "gemini-pro", while "models/text-embedding" keeps its prefix and is dropped. A null model
    /// list gives an empty result, and errors reach the caller.
    /// </summary>
    public async Task<List<string>> ListModelsAsync(AIVendorModel vendor, string apiKey)
    {
        try
        {
            GenAI genAI = new GoogleAi(apiKey);
            ListModelResponse response = await genAI.ListModelsAsync();
            List<string> models = (response.Models ?? [])
                .Select(o => o.Name.StartsWith("models/gemini") ? o.Name.Substring("models/".Length) : o.Name)
                .ToList()
                .FindAll(o => o.StartsWith("gemini"));
            return models.ToList();
        }
        catch (Exception err)
        {
            throw err;
        }

    }

    /// <summary>
    /// Each call carries the full text so far, not just the new piece. finish marks the last call
    /// for a stream, and error marks a failure or a cancel.
    /// </summary>
    public delegate void OnDataStreamingEventHandler(string streamId, bool finish, string content, bool error = false);
    public event OnDataStreamingEventHandler? OnDataStreaming;
    /// <summary>
    /// Returns the user's decision on a query that is not read-only. If nobody listens, the query
    /// is rejected.
    /// </summary>
    public delegate Task<AIQueryApprovalResponse> QueryApprovalRequestedEventHandler(AIQueryApprovalRequest request);
    public event QueryApprovalRequestedEventHandler? QueryApprovalRequested;
    /// <summary>
    /// Decides whether a read-only query may run. If nobody listens, the connection's Safe Mode
    /// setting decides.
    /// </summary>
    public event QuerySafeModeValidationRequestedEventHandler? QuerySafeModeValidationRequested;
    public delegate Task<bool> QuerySafeModeValidationRequestedEventHandler(string query);

    /// <summary>
    /// Sends the localized cancel notice as a finished error first, then drops the id. The running
    /// loop then returns quietly at its next chunk instead of sending its own final notice.
    /// </summary>
    public void StopStreaming(string streamId)
    {
        Notify(streamId, finish: true, content: Localizer.Localized("AI_Cancelled"), error: true);
        _activeStreams.Remove(streamId);
    }

    /// <summary>
    /// Chat with the model, and listen Data Streaming events.
    /// </summary>
    public async void EmbedAndStreamAsync(
        string streamId,
        string apiKey,
        AIVendorModel vendor,
        string model,
        EmbedData data
    )
    {
        try
        {
            GenAI genAI = new GoogleAi(apiKey);
            // The model is named with a "models/" prefix, so a name from ListModelsAsync such as
            // "gemini-pro" becomes "models/gemini-pro".
            GenerativeModel generativeModel = genAI.CreateGenerativeModel("models/" + model);
            if (!string.IsNullOrWhiteSpace(data.Prompt))
            {
                // A blank prompt leaves the model without a system instruction.
                generativeModel.SystemInstruction = data.Prompt;
            }
            ConfigureDatabaseTool(streamId, generativeModel);

            ChatSession? chat = EnsureConversation(generativeModel, data.Histories);
            if (chat == null)
            {
                return;
            }

            // The id is added here, after setup. The checks below end the stream once
            // StopStreaming removes it.
            _activeStreams.Add(streamId);

            string question = data.Question;
            List<string> chunks = [];
            await foreach (GenerateContentResponse? chunk in
                chat.StreamContentAsync(question))
            {
                if (!_activeStreams.Contains(streamId))
                {
                    return;
                }
                // Chunks are kept and joined again on every update, so each notice holds the whole
                // answer so far. For example, chunks "Hel" and "lo" give the notices "Hel" and
                // then "Hello".
                chunks.Add(chunk.Text);
                Notify(streamId, finish: false, content: string.Join("", chunks));
            }

            // Checked again in case the stream was stopped after its last chunk. In that case
            // StopStreaming has already sent the final notice.
            if (!_activeStreams.Contains(streamId))
            {
                return;
            }

            Notify(streamId, finish: true, content: string.Join("", chunks));
            _activeStreams.Remove(streamId);
        }
        catch (Exception error)
        {
            // Any exception raised in the body ends the stream with its message as a finished
            // error notice.
            Notify(streamId, finish: true, content: error.Message, error: true);
            _activeStreams.Remove(streamId);
        }
    }

    /// <summary>
    /// Registers one DatabaseFunctionTool bound to this stream id, in automatic mode. The allowed
    /// names are the three built-in tool names followed by every ToolHost tool name. The behaviour
    /// flags enable calling, automatic calling, automatic replies with the function result, and
    /// automatic handling of bad calls.
    /// </summary>
    private void ConfigureDatabaseTool(string streamId, GenerativeModel generativeModel)
    {
        if (DatabaseSv == null)
        {
            return;
        }

        generativeModel.AddFunctionTool(
            new DatabaseFunctionTool(this, streamId),
            new ToolConfig
            {
                FunctionCallingConfig = new FunctionCallingConfig
                {
                    Mode = FunctionCallingMode.AUTO,
                    AllowedFunctionNames =
                    (
                        new List<string>
                        {
                            AIVendorConstant.READ_QUERY_TOOL,
                            AIVendorConstant.EXECUTE_QUERY_TOOL,
                            AIVendorConstant.CONNECTION_STATUS_TOOL
                        }
                    ).Concat((ToolHost?.ChatTools ?? Array.Empty<ChatHostTool>()).Select(tool => tool.Name)).ToList()
                }
            },
            new FunctionCallingBehaviour
            {
                FunctionEnabled = true,
                AutoCallFunction = true,
                AutoReplyFunction = true,
                AutoHandleBadFunctionCalls = true
            }
        );
    }

    /// <summary>
    /// Builds the single Tool declared to the model. Each DatabaseSv tool becomes an object schema
    /// with flat properties, each given a mapped type and a description. Each ToolHost tool
    /// follows, with its JSON input schema converted by GoogleSchema. This is reached only through
    /// DatabaseFunctionTool, which is added only when DatabaseSv is set.
    /// </summary>
    private Tool BuildDatabaseTools()
    {
        return new Tool
        {
            FunctionDeclarations = DatabaseSv.GetAITools()
                .Select(tool => new FunctionDeclaration
                {
                    Name = tool.Name,
                    Description = tool.Description,
                    Parameters = new Schema(SchemaType.OBJECT.ToString())
                    {
                        Required = tool.Parameters.Required,
                        Properties = tool.Parameters.Properties.ToDictionary(
                            o => o.Key,
                            o => new Schema(GoogleSchemaType(o.Value.Type))
                            {
                                Description = o.Value.Description
                            }
                        )
                    }
                })
                .Concat((ToolHost?.ChatTools ?? Array.Empty<ChatHostTool>()).Select(tool => new FunctionDeclaration
                {
                    Name = tool.Name,
                    Description = tool.Description,
                    Parameters = GoogleSchema(tool.InputSchema)
                }))
                .ToList()
        };
    }

    /// <summary>
    /// Converts a JSON Schema element into a Google Schema, recursing into object properties and
    /// array items and carrying over description, enum and required names.
    /// </summary>
    private static Schema GoogleSchema(JsonElement element)
    {
        // The type falls back to string when it is missing. A type array such as
        // ["null","integer"] takes its first non-empty entry that is not "null", which here gives
        // integer.
        string type = "string";
        if (element.TryGetProperty("type", out JsonElement typeElement))
        {
            if (typeElement.ValueKind == JsonValueKind.String)
            {
                type = typeElement.GetString() ?? "string";
            }
            else if (typeElement.ValueKind == JsonValueKind.Array)
            {
                type = typeElement.EnumerateArray().Select(o => o.GetString() ?? "").FirstOrDefault(o => o.Length > 0 && o != "null") ?? "string";
            }
        }

        string? description = element.TryGetProperty("description", out JsonElement descriptionElement)
            ? descriptionElement.GetString()
            : null;

        // An object counts as having properties only when "properties" is an object with at least
        // one member.
        bool hasProperties = element.TryGetProperty("properties", out JsonElement propertiesElement) &&
            propertiesElement.ValueKind == JsonValueKind.Object && propertiesElement.EnumerateObject().Any();

        // Free-form JSON object: declared as a plain string so the model passes it as JSON text.
        if (type == "object" && !hasProperties)
        {
            // For example, the description "Filter" becomes "Filter (a JSON object, as text)".
            return new Schema(SchemaType.STRING.ToString())
            {
                Description = string.IsNullOrWhiteSpace(description)
                    ? "A JSON object, as text"
                    : description + " (a JSON object, as text)"
            };
        }

        Schema schema = new(GoogleSchemaType(type))
        {
            Description = description
        };

        if (element.TryGetProperty("enum", out JsonElement enumElement) && enumElement.ValueKind == JsonValueKind.Array)
        {
            // Only string enum values are kept, so numeric entries are dropped. Format is set to
            // "enum" alongside them.
            schema.Enum = enumElement.EnumerateArray()
                .Where(o => o.ValueKind == JsonValueKind.String)
                .Select(o => o.GetString() ?? "")
                .ToList();
            schema.Format = "enum";
        }

        if (type == "object")
        {
            // Reaching this point means the properties object exists and is not empty, because an
            // object without properties returned above. propertiesElement is therefore set here.
            List<JsonProperty> properties = propertiesElement.EnumerateObject().ToList();
            schema.Properties = properties.ToDictionary(
                o => o.Name,
                o => GoogleSchema(o.Value)
            );
            if (element.TryGetProperty("required", out JsonElement requiredElement) && requiredElement.ValueKind == JsonValueKind.Array)
            {
                // Required names with no matching property are dropped. For example, required
                // ["a","b"] with only property a gives ["a"].
                schema.Required = requiredElement.EnumerateArray()
                    .Select(o => o.GetString() ?? "")
                    .Where(o => schema.Properties.ContainsKey(o))
                    .ToList();
            }
        }

        if (type == "array")
        {
            // Missing or non-object items fall back to string items.
            schema.Items = element.TryGetProperty("items", out JsonElement itemsElement) && itemsElement.ValueKind == JsonValueKind.Object
                ? GoogleSchema(itemsElement)
                : new Schema(SchemaType.STRING.ToString());
        }

        return schema;
    }

    /// <summary>
    /// Turns the model's call into a tool run. Arguments become JSON text, or "{}" when absent, and
    /// a blank name falls back to the execute-query tool. The tool's JSON output becomes the
    /// response, tagged with the call's id and the name used.
    /// </summary>
    private async Task<FunctionResponse> ExecuteDatabaseFunctionAsync(
        string streamId,
        FunctionCall functionCall,
        CancellationToken cancellationToken)
    {
        string args = functionCall.Args?.ToJsonString() ?? "{}";

        string functionName = string.IsNullOrWhiteSpace(functionCall.Name) ? AIVendorConstant.EXECUTE_QUERY_TOOL : functionCall.Name!;
        string output = await ExecuteToolAsync(streamId, functionName, args, cancellationToken);

        return new FunctionResponse(functionName)
        {
            Id = functionCall.Id,
            Name = functionName,
            Response = JsonNode.Parse(output) ?? JsonSerializer.SerializeToNode(new Dictionary<string, object?>
            {
                ["ok"] = false,
                ["error"] = "Could not parse query execution response"
            }, AIVendorConstant.JsonOptions)
        };
    }

    /// <summary>
    /// Host tools are checked first, but only when DatabaseSv is set. The runner gets the approval
    /// callback and a way to post progress messages to this stream. Other names go to the built-in
    /// handlers, and an unknown name gives a JSON error rather than an exception.
    /// </summary>
    private async Task<string> ExecuteToolAsync(string streamId, string toolName, string args, CancellationToken cancellationToken)
    {
        if (DatabaseSv != null && ToolHost is IChatToolHost host && ChatToolHostRunner.HasTool(host, toolName))
        {
            Notify(streamId, finish: false, content: string.Format(Localizer.Localized("AI_Calling_tool_format"), toolName));
            return await ChatToolHostRunner.RunAsync(host, streamId, toolName, args, DatabaseSv,
                RequestQueryApprovalAsync,
                message => Notify(streamId, finish: false, content: message));
        }

        return toolName switch
        {
            AIVendorConstant.CONNECTION_STATUS_TOOL => DatabaseSv?.AIConnectionStatus() ?? SerializeToolError(toolName, "Database context is unavailable"),
            AIVendorConstant.READ_QUERY_TOOL => await ExecuteReadQueryToolAsync(streamId, args, cancellationToken),
            AIVendorConstant.EXECUTE_QUERY_TOOL => await ExecuteQueryToolAsync(streamId, args, cancellationToken),
            _ => SerializeToolError(toolName, "Unsupported tool " + toolName)
        };
    }

    /// <summary>
    /// Checks in this order: database service present, connection open, SQL given, target database
    /// valid, query read-only, Safe Mode passed. Each failed check returns a JSON error object, and
    /// the query runs only after all of them pass.
    /// </summary>
    private async Task<string> ExecuteReadQueryToolAsync(string streamId, string args, CancellationToken cancellationToken)
    {
        if (DatabaseSv == null)
        {
            return SerializeToolError(AIVendorConstant.READ_QUERY_TOOL, "Database context is unavailable");
        }

        if (DatabaseSv.IsDisconnected)
        {
            return SerializeToolError(AIVendorConstant.READ_QUERY_TOOL, "Connection is disconnected");
        }

        AIQueryToolInput input = AIQueryToolInput.Parse(args);
        if (!input.HasSql)
        {
            return SerializeToolError(AIVendorConstant.READ_QUERY_TOOL, "Query is empty");
        }

        string? databaseError = DatabaseSv.ValidateAIQueryDatabase(input.Database);
        if (databaseError != null)
        {
            return SerializeToolError(AIVendorConstant.READ_QUERY_TOOL, databaseError);
        }

        string? readOnlyError = DatabaseSv.ValidateAIReadOnlyQuery(input.Sql);
        if (readOnlyError != null)
        {
            return SerializeToolError(AIVendorConstant.READ_QUERY_TOOL, readOnlyError);
        }
        
        // A Safe Mode refusal is returned with cancelled set, so it can be told apart from a
        // validation error.
        bool approved = await RequestQuerySafeModeValidationAsync(input.Sql);
        if (!approved)
        {
            return JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["ok"] = false,
                ["cancelled"] = true,
                ["error"] = "Safe Mode rejected query execution"
            }, AIVendorConstant.JsonOptions);
        }

        // A cancel during the Safe Mode wait throws here, so the query never starts.
        cancellationToken.ThrowIfCancellationRequested();
        Notify(streamId, finish: false, content: Localizer.Localized("AI_Running_read_query_dots"));
        string output = "";
        // The query runs as work on the database queue. Its output is captured in the closure and
        // read after the awaited Enqueue returns.
        await DatabaseSv.Queue.Enqueue(() =>
        {
            output = DatabaseSv.ExecuteAIReadQuery(input.Sql, input.TimeoutSeconds);
        });
        return output;
    }

    /// <summary>
    /// Runs the same first checks as the read tool. A query that passes the read-only check then
    /// goes through Safe Mode and runs with the default row cap. Any other query needs approval
    /// through QueryApprovalRequested before it runs.
    /// </summary>
    private async Task<string> ExecuteQueryToolAsync(string streamId, string args, CancellationToken cancellationToken)
    {
        if (DatabaseSv == null)
        {
            return SerializeToolError(AIVendorConstant.EXECUTE_QUERY_TOOL, "Database context is unavailable");
        }

        if (DatabaseSv.IsDisconnected)
        {
            return SerializeToolError(AIVendorConstant.EXECUTE_QUERY_TOOL, "Connection is disconnected");
        }

        AIQueryToolInput input = AIQueryToolInput.Parse(args);
        if (!input.HasSql)
        {
            return SerializeToolError(AIVendorConstant.EXECUTE_QUERY_TOOL, "Query is empty");
        }

        string? databaseError = DatabaseSv.ValidateAIQueryDatabase(input.Database);
        if (databaseError != null)
        {
            return SerializeToolError(AIVendorConstant.EXECUTE_QUERY_TOOL, databaseError);
        }

        // A null result means the read-only check found no problem, so this is the read-only
        // branch.
        if (DatabaseSv.ValidateAIReadOnlyQuery(input.Sql) == null)
        {
            bool approved = await RequestQuerySafeModeValidationAsync(input.Sql);
            if (!approved)
            {
                return JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["ok"] = false,
                    ["cancelled"] = true,
                    ["error"] = "Safe Mode rejected query execution"
                }, AIVendorConstant.JsonOptions);
            }
            
            cancellationToken.ThrowIfCancellationRequested();
            Notify(streamId, finish: false, content: Localizer.Localized("AI_Running_read_query_dots"));
            string readOutput = "";
            await DatabaseSv.Queue.Enqueue(() => {
                readOutput = DatabaseSv.ExecuteAIQuery(input.Sql, AIVendorConstant.EXECUTE_QUERY_DEFAULT_MAX_ROWS, input.TimeoutSeconds);
            });
            return readOutput;
        }

        Notify(streamId, finish: false, content: Localizer.Localized("AI_Approval_required_to_execute_query"));
        // Intent is sent empty. The request carries the driver, server version, database name, row
        // cap and timeout for the approval prompt.
        AIQueryApprovalResponse approval = await RequestQueryApprovalAsync(new AIQueryApprovalRequest
        {
            StreamId = streamId,
            Query = input.Sql,
            Intent = "",
            DriverName = DatabaseSv.AIDriverName(),
            ServerVersion = DatabaseSv.AIServerVersion(),
            DatabaseName = DatabaseSv.AICurrentDatabaseName(),
            MaxRows = AIVendorConstant.EXECUTE_QUERY_DEFAULT_MAX_ROWS,
            TimeoutSeconds = input.TimeoutSeconds
        });
        // Checked after the approval wait, so a cancelled stream does not run the query even if it
        // was approved.
        cancellationToken.ThrowIfCancellationRequested();
        if (!approval.Approved)
        {
            // A blank rejection message is replaced by a default text.
            return JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["ok"] = false,
                ["cancelled"] = true,
                ["error"] = string.IsNullOrWhiteSpace(approval.Message) ? "User rejected query execution" : approval.Message
            }, AIVendorConstant.JsonOptions);
        }

        string output = "";
        await DatabaseSv.Queue.Enqueue(() => {
            output = DatabaseSv.ExecuteAIQuery(input.Sql, AIVendorConstant.EXECUTE_QUERY_DEFAULT_MAX_ROWS, input.TimeoutSeconds);
        });
        return output;
    }

    /// <summary>
    /// The event is copied into a local once, so the null check and the call see the same delegate.
    /// With no listener, the query is rejected.
    /// </summary>
    private async Task<AIQueryApprovalResponse> RequestQueryApprovalAsync(AIQueryApprovalRequest request)
    {
        QueryApprovalRequestedEventHandler? handler = QueryApprovalRequested;
        if (handler == null)
        {
            return AIQueryApprovalResponse.Reject("Approval UI is unavailable");
        }

        // With several listeners, each one is invoked, but only the last one's task is awaited and
        // returned.
        return await handler(request);
    }

    private async Task<bool> RequestQuerySafeModeValidationAsync(string query)
    {
        QuerySafeModeValidationRequestedEventHandler? handler = QuerySafeModeValidationRequested;
        if (handler == null)
        {
            // With no listener, read queries are allowed only when the connection's SafeMode is 0,
            // and never when DatabaseSv is null.
            return DatabaseSv?.connection.SafeMode == 0;
        }

        return await handler(query);
    }

    /// <summary>
    /// Starts a new chat and clears its history, so the session starts from the given messages
    /// alone. Only "user" and "assistant" roles are copied; any other role, such as a system entry,
    /// is skipped.
    /// </summary>
    private ChatSession EnsureConversation(GenerativeModel generativeModel, List<AIMessageModel> histories)
    {
        ChatSession conversation = generativeModel.StartChat();
        conversation.History.Clear();
        foreach (AIMessageModel history in histories)
        {
            switch (history.Role)
            {
                case "user":
                    conversation.History.Add(new Content(history.Content, "user"));
                    break;
                case "assistant":
                    // Google's protocol expect model not assistant
                    conversation.History.Add(new Content(history.Content, "model"));
                    break;
            }
        }

        return conversation;
    }

    /// <summary>
    /// Raises one event when a listener is attached; with no listener the update is dropped.
    /// </summary>
    private void Notify(string streamId, bool finish, string content, bool error = false)
    {
        OnDataStreaming?.Invoke(streamId, finish, content, error);
    }

    /// <summary>
    /// Error objects carry ok set to false, the tool name and the message, serialized with the
    /// shared JSON options.
    /// </summary>
    private static string SerializeToolError(string toolName, string message)
    {
        return JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["ok"] = false,
            ["tool"] = toolName,
            ["error"] = message
        }, AIVendorConstant.JsonOptions);
    }

    /// <summary>
    /// Maps JSON Schema type names to Google schema type names. The match is case-sensitive, and
    /// every other name, including "string" and unknown names, maps to string.
    /// </summary>
    private static string GoogleSchemaType(string toolPropertyType)
    {
        return toolPropertyType switch
        {
            "integer" => SchemaType.INTEGER.ToString(),
            "number" => SchemaType.NUMBER.ToString(),
            "boolean" => SchemaType.BOOLEAN.ToString(),
            "array" => SchemaType.ARRAY.ToString(),
            "object" => SchemaType.OBJECT.ToString(),
            _ => SchemaType.STRING.ToString()
        };
    }

    /// <summary>
    /// Adapter that shows the library the database and host tools as one function tool bound to a
    /// single stream id, so tool progress messages reach that stream.
    /// </summary>
    private class DatabaseFunctionTool : IFunctionTool
    {
        private readonly GoogleAIService Service;
        private readonly string StreamId;

        public DatabaseFunctionTool(GoogleAIService service, string streamId)
        {
            Service = service;
            StreamId = streamId;
        }

        public Tool AsTool()
        {
            // The declarations are rebuilt on every call, from the current ToolHost tools.
            return Service.BuildDatabaseTools();
        }

        public async Task<FunctionResponse> CallAsync(FunctionCall functionCall, CancellationToken cancellationToken)
        {
            return await Service.ExecuteDatabaseFunctionAsync(StreamId, functionCall, cancellationToken);
        }

        public bool IsContainFunction(string name)
        {
            // Matches the built-in names exactly and case-sensitively, then asks the runner
            // whether the host offers the name.
            return string.Equals(name, AIVendorConstant.READ_QUERY_TOOL, StringComparison.Ordinal) ||
                   string.Equals(name, AIVendorConstant.EXECUTE_QUERY_TOOL, StringComparison.Ordinal) ||
                   string.Equals(name, AIVendorConstant.CONNECTION_STATUS_TOOL, StringComparison.Ordinal) ||
                   ChatToolHostRunner.HasTool(Service.ToolHost, name);
        }
    }
}
