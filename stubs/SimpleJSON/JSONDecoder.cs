// Stands in for SimpleJSON's JSONDecoder, which no registry here serves: Decode parses JSON text
// into a JObject tree (System.Text.Json does the parsing; bad JSON throws).
using System.Collections.Generic;
using System.Text.Json;

namespace SimpleJSON
{
    public static class JSONDecoder
    {
        public static JObject Decode(string text)
        {
            using (var document = JsonDocument.Parse(text))
            {
                return FromElement(document.RootElement);
            }
        }

        private static JObject FromElement(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var members = new Dictionary<string, JObject>();
                    // A repeated name keeps its last value.
                    foreach (var property in element.EnumerateObject()) members[property.Name] = FromElement(property.Value);
                    return JObject.CreateObject(members);
                case JsonValueKind.Array:
                    var items = new List<JObject>();
                    foreach (var item in element.EnumerateArray()) items.Add(FromElement(item));
                    return JObject.CreateArray(items);
                case JsonValueKind.String:
                    return JObject.CreateString(element.GetString());
                case JsonValueKind.Number:
                    return JObject.CreateNumber(element.GetRawText());
                case JsonValueKind.True:
                    return JObject.CreateBoolean(true);
                case JsonValueKind.False:
                    return JObject.CreateBoolean(false);
                default:
                    return JObject.CreateNull();
            }
        }
    }
}
