using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelsaVel.Source.Models.WorkspaceCache
{
    /// <summary>
    /// Reads a tab back as the class its "type" names, and writes each tab with the members of its
    /// own class. A tab of an unknown type reads as null.
    /// </summary>
    public class WorkspaceTabConverter : JsonConverter<WorkspaceTabCache>
    {
        public override WorkspaceTabCache Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            using (var document = JsonDocument.ParseValue(ref reader))
            {
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;
                string type = null;
                foreach (var property in root.EnumerateObject())
                {
                    if (string.Equals(property.Name, "type", StringComparison.OrdinalIgnoreCase) && property.Value.ValueKind == JsonValueKind.String)
                    {
                        type = property.Value.GetString();
                        break;
                    }
                }
                switch (type)
                {
                    case "editor":
                        return root.Deserialize<EditorTabCache>(options);
                    case "overview":
                        return root.Deserialize<OverviewTabCache>(options);
                    case "item":
                        return root.Deserialize<ItemTabCache>(options);
                    default:
                        return null;
                }
            }
        }

        public override void Write(Utf8JsonWriter writer, WorkspaceTabCache value, JsonSerializerOptions options)
        {
            // Written as its own class, so the members of the kind are kept along with the type.
            JsonSerializer.Serialize(writer, value, value.GetType(), options);
        }
    }
}
