/*
 * Turns a JSON string into plain .NET values: objects become dictionaries keyed by property name,
 * arrays become lists, and any other token yields its JValue's value, with ToObject recursing into
 * nested tokens.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaVel.Source.Windows.Metrics
{
    public static class JsonHelper
    {
        public static object? Deserialize(string json)
        {
            var jToken = JToken.Parse(json);
            return ToObject(jToken);
        }

        public static object? ToObject(JToken token)
        {
            return token.Type switch
            {
                JTokenType.Object => token.Children<JProperty>().ToDictionary(
                    prop => prop.Name,
                    prop => ToObject(prop.Value)
                ),
                JTokenType.Array => ((IEnumerable<JToken>)token).Select(ToObject).ToList(),
                _ => ((JValue)token)?.Value
            };
        }
    }
}
