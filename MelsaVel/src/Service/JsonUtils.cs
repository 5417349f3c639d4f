using System.Text.Json;

namespace MelsaVel.Source.Service;

/// JsonElement convenience helper'iai su safe access'u ir sensible defaults.
public static class JsonUtils
{
    /// <summary>
    /// Returns the default when the key is missing or the value is not a string, so a JSON number
    /// or null never throws.
    /// </summary>
    public static string GetStringOrDefault(this JsonElement element, string key, string defaultValue = "")
    {
        if (element.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
            return v.GetString() ?? defaultValue;
        return defaultValue;
    }
}
