// Part of the stand-in for Google_GenerativeAI (GenerativeAI.Extensions), which no registry here
// serves: the helpers the types use to write their JSON.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace GenerativeAI.Extensions
{
    internal static class JsonExtensions
    {
        /// <summary>A JSON array of the strings.</summary>
        internal static JsonArray ToJsonArray(this IEnumerable<string> values)
        {
            return new JsonArray(values.Select(value => (JsonNode)value).ToArray());
        }
    }
}
