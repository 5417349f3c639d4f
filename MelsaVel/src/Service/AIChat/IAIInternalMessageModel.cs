using System.Text.Json.Serialization;

namespace MelsaVel.Source.Service.AIChat
{
    /// <summary>
    /// A message as sent to an OpenAI-style API: each kind (plain, tool call, tool result)
    /// writes its own JSON shape.
    /// </summary>
    public interface IAIInternalMessageModel
    {
        string Role { get; set; }
        string? Content { get; set; }
    }

    public class AIInternalMessageModel(string role, string content) : IAIInternalMessageModel
    {
        [JsonPropertyName("role")] public string Role { get; set; } = role;
        [JsonPropertyName("content")] public string? Content { get; set; } = content;
    }

    public class AIFunctionModel(string id, string name, string arguments)
    {
        [JsonPropertyName("name")] public string Name { get; set; } = name;
        /// <summary>
        /// Kept out of JSON, so the function object sent to the API holds only the name and the
        /// arguments.
        /// </summary>
        [JsonIgnore] public string Id { get; set; } = id;
        [JsonPropertyName("arguments")] public string? Arguments { get; set; } = arguments;
    }

}
