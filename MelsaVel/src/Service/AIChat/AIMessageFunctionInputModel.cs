/*
 * Serializable message shapes for a chat exchange with tool calls. One message carries a list of
 * tool calls, each with an id, a type and a function; the other returns one tool's output under a
 * call id. Both message types implement IAIInternalMessageModel, and their JSON keys come from the
 * JsonPropertyName attributes. ToolCallData is a separate mutable holder of an id, a name and
 * argument text.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelsaVel.Source.Service.AIChat;

public class AIToolCallModel
{
    public AIToolCallModel(string id, AIFunctionModel function)
    {
        Id = id;
        // Every call built by this constructor is typed "function", though the setter can still
        // change it.
        Type = "function";
        Function = function;
    }

    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; }

    [JsonPropertyName("function")]
    public AIFunctionModel Function { get; set; }
}

public class AIMessageFunctionInputModel : IAIInternalMessageModel
{
    public AIMessageFunctionInputModel(string role, List<AIToolCallModel> toolCalls, string reasoningContent = null)
    {
        Role = role;
        ReasoningContent = reasoningContent;
        ToolCalls = toolCalls;
    }

    [JsonPropertyName("role")]
    public string Role { get; set; }

    /// <summary>
    /// The constructor leaves Content null, and unlike reasoning_content it has no ignore-when-null
    /// rule.
    /// </summary>
    [JsonPropertyName("content")]
    public string Content { get; set; }

    [JsonPropertyName("reasoning_content")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ReasoningContent { get; set; }

    [JsonPropertyName("tool_calls")]
    public List<AIToolCallModel> ToolCalls { get; set; }
}

public class AIMessageFunctionOutputModel : IAIInternalMessageModel
{
    public AIMessageFunctionOutputModel(string role, string toolCallId, string content)
    {
        Role = role;
        ToolCallId = toolCallId;
        Content = content;
    }

    [JsonPropertyName("role")]
    public string Role { get; set; }

    [JsonPropertyName("tool_call_id")]
    public string ToolCallId { get; set; }

    [JsonPropertyName("content")]
    public string Content { get; set; }
}

public class ToolCallData
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Arguments { get; set; } = "";
}
