// Stands in for Google_GenerativeAI's request and response types (GenerativeAI.Types), which no
// registry here serves: only the members GoogleAIService uses, each able to write itself as (or be
// read from) the JSON of Gemini's API.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using GenerativeAI.Extensions;
using GenerativeAI.Models;

namespace GenerativeAI.Types
{
    /// <summary>One turn of a conversation: a role ("user" or "model") and its parts, kept as their JSON.</summary>
    public class Content
    {
        internal readonly string Role;
        internal readonly List<JsonNode> Parts;

        public Content(string text, string role)
        {
            Role = role;
            Parts = new List<JsonNode> { new JsonObject { ["text"] = text } };
        }

        internal Content(string role, List<JsonNode> parts)
        {
            Role = role;
            Parts = parts;
        }

        internal JsonObject ToJson()
        {
            var parts = new JsonArray();
            foreach (var part in Parts) parts.Add(part.DeepClone());
            return new JsonObject { ["role"] = Role, ["parts"] = parts };
        }
    }

    /// <summary>Inline binary data of a part; GoogleAIService only names the type.</summary>
    public class Blob
    {
    }

    public class FunctionCall
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public JsonNode Args { get; set; }

        internal static FunctionCall FromJson(JsonNode call)
        {
            return new FunctionCall
            {
                Id = call["id"]?.GetValue<string>(),
                Name = call["name"]?.GetValue<string>(),
                Args = call["args"]?.DeepClone()
            };
        }
    }

    public class FunctionResponse
    {
        public FunctionResponse(string name)
        {
            Name = name;
        }

        public string Id { get; set; }
        public string Name { get; set; }
        public JsonNode Response { get; set; }

        internal JsonObject ToPart()
        {
            var response = new JsonObject { ["name"] = Name };
            if (Id != null) response["id"] = Id;
            // The API wants an object; any other value is wrapped.
            response["response"] = Response is JsonObject ? Response.DeepClone() : new JsonObject { ["result"] = Response?.DeepClone() };
            return new JsonObject { ["functionResponse"] = response };
        }
    }

    public enum SchemaType
    {
        STRING,
        NUMBER,
        INTEGER,
        BOOLEAN,
        ARRAY,
        OBJECT
    }

    public class Schema
    {
        public Schema(string type)
        {
            Type = type;
        }

        public string Type { get; }
        public string Description { get; set; }
        public string Format { get; set; }
        public List<string> Enum { get; set; }
        public List<string> Required { get; set; }
        public Dictionary<string, Schema> Properties { get; set; }
        public Schema Items { get; set; }

        internal JsonObject ToJson()
        {
            var json = new JsonObject { ["type"] = Type };
            if (Description != null) json["description"] = Description;
            if (Format != null) json["format"] = Format;
            if (Enum != null) json["enum"] = Enum.ToJsonArray();
            if (Properties != null)
            {
                var properties = new JsonObject();
                foreach (var pair in Properties) properties[pair.Key] = pair.Value.ToJson();
                json["properties"] = properties;
            }
            if (Required != null) json["required"] = Required.ToJsonArray();
            if (Items != null) json["items"] = Items.ToJson();
            return json;
        }
    }

    public class FunctionDeclaration
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Schema Parameters { get; set; }

        internal JsonObject ToJson()
        {
            var json = new JsonObject { ["name"] = Name };
            if (Description != null) json["description"] = Description;
            if (Parameters != null) json["parameters"] = Parameters.ToJson();
            return json;
        }
    }

    public class Tool
    {
        public List<FunctionDeclaration> FunctionDeclarations { get; set; }

        internal JsonObject ToJson()
        {
            var declarations = new JsonArray();
            foreach (var declaration in FunctionDeclarations ?? new List<FunctionDeclaration>()) declarations.Add(declaration.ToJson());
            return new JsonObject { ["functionDeclarations"] = declarations };
        }
    }

    public enum FunctionCallingMode
    {
        AUTO,
        ANY,
        NONE
    }

    public class FunctionCallingConfig
    {
        public FunctionCallingMode Mode { get; set; }
        public List<string> AllowedFunctionNames { get; set; }

        internal JsonObject ToJson()
        {
            var json = new JsonObject { ["mode"] = Mode.ToString() };
            // The API takes a list of allowed names only with mode ANY; otherwise the declared
            // tools are the choice.
            if (Mode == FunctionCallingMode.ANY && AllowedFunctionNames != null)
                json["allowedFunctionNames"] = AllowedFunctionNames.ToJsonArray();
            return json;
        }
    }

    public class ToolConfig
    {
        public FunctionCallingConfig FunctionCallingConfig { get; set; }

        internal JsonObject ToJson()
        {
            var json = new JsonObject();
            if (FunctionCallingConfig != null) json["functionCallingConfig"] = FunctionCallingConfig.ToJson();
            return json;
        }
    }

    /// <summary>One streamed chunk of a model's answer.</summary>
    public class GenerateContentResponse
    {
        internal readonly List<JsonNode> Parts;

        internal GenerateContentResponse(JsonNode json)
        {
            Parts = new List<JsonNode>();
            // A blocked prompt or a usage-only chunk has no candidates.
            var parts = json?["candidates"] is JsonArray { Count: > 0 } candidates ? candidates[0]?["content"]?["parts"] as JsonArray : null;
            if (parts != null) foreach (var part in parts) Parts.Add(part.DeepClone());
        }

        /// <summary>The answer text of this chunk (thought parts left out).</summary>
        public string Text
        {
            get
            {
                var text = new StringBuilder();
                foreach (var part in Parts)
                {
                    if (part["thought"]?.GetValue<bool>() == true) continue;
                    if (part["text"] != null) text.Append(part["text"].GetValue<string>());
                }
                return text.ToString();
            }
        }

        internal IEnumerable<FunctionCall> FunctionCalls =>
            Parts.Where(part => part["functionCall"] != null).Select(part => FunctionCall.FromJson(part["functionCall"]));
    }

    public class ListModelResponse
    {
        public List<Model> Models { get; set; }
    }
}
