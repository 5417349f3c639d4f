/*
 * Describes a function tool for JSON: a name, description, strict flag and a JSON Schema object
 * for its parameters, whose properties map each name to a type and description. With the defaults,
 * a new tool is an object schema with no properties, nothing required and no extra properties
 * allowed.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelsaVel.Source.Service.AIChat.Model;

public class ToolDefinition
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    /// <summary>
    /// Type is left out of the serialized JSON, so the "function" label exists only in memory.
    /// </summary>
    [JsonIgnore]
    public string Type { get; set; } = "function";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    [JsonPropertyName("strict")]
    public bool Strict { get; set; }

    [JsonPropertyName("parameters")]
    public ToolParameters Parameters { get; set; } = new();
}

public class ToolParameters
{
    [JsonPropertyName("$schema")]
    public string Schema { get; set; } = "http://json-schema.org/draft-07/schema#";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "object";

    [JsonPropertyName("properties")]
    public Dictionary<string, ToolProperty> Properties { get; set; } = new();

    [JsonPropertyName("required")]
    public List<string> Required { get; set; } = [];

    [JsonPropertyName("additionalProperties")]
    public bool AdditionalProperties { get; set; }
}

public class ToolProperty
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "string";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";
}
