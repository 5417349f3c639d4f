/*
 * Builds JSON result envelopes as text and reads members, array elements and whole numbers out of
 * JSON text. Success and Failure wrap a raw value, or an escaped message and code, in an object
 * with an ok flag, and JsonString does the escaping. Members, Member, TopLevelElements and
 * IsScalarWrapper scan raw text by hand through SkipWhitespace, ReadString and SkipValue, and give
 * back each value as unparsed JSON text. Options and Number parse with System.Text.Json, and
 * Numeric turns a value into a long only when it is an exact whole number, or else returns null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JsonException = System.Text.Json.JsonException;

namespace MelsaVel.Source.Drivers.Mongo;

internal static class MongoScriptJson
{
    /// <summary>
    /// The value is inserted as is, so the caller must pass text that is already valid JSON, such
    /// as "[1,2]" giving {"ok":true,"v":[1,2]}.
    /// </summary>
    internal static string Success(string value) => "{\"ok\":true,\"v\":" + value + "}";

    internal static string Failure(string message, uint code) => "{\"ok\":false," +
        "\"e\":{\"m\":" + JsonString(message) + ",\"c\":" + code.ToString(CultureInfo.InvariantCulture) + "}}";

    /// <summary>
    /// Negative codes clamp to zero before the cast, so -5 is written as "c":0 and never wraps to a
    /// large unsigned number.
    /// </summary>
    internal static string Failure(string message, int code) => Failure(
        message,
        (uint)Math.Max(0, code));

    /// <summary>
    /// Adds the surrounding quotes itself; value must be non-null because its Length is read first.
    /// </summary>
    internal static string JsonString(string value)
    {
        StringBuilder builder = new(value.Length + 2);
        builder.Append('"');
        foreach (char character in value)
        {
            switch (character)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (character < 0x20)
                    {
                        builder.Append("\\u");
                        builder.Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                        builder.Append(character);
                    break;
            }
        }
        builder.Append('"');
        return builder.ToString();
    }

    /// <summary>
    /// True for a one-member object whose key starts with "$", such as {"$oid":"..."}, or for
    /// exactly "$code" followed by "$scope" in that order; {"$scope":{},"$code":"x"} and {"a":1}
    /// both give false.
    /// </summary>
    internal static bool IsScalarWrapper(string objectJson)
    {
        List<MemberValue> members = Members(objectJson);
        if (members.Count is 0 || !members[0].Key.StartsWith("$", StringComparison.Ordinal)) return false;
        if (members.Count is 1) return true;
        return members.Count is 2 && members[0].Key is "$code" && members[1].Key is "$scope";
    }

    /// <summary>
    /// Accepts only a .NET string, a System.Text.Json string element or a Newtonsoft string token;
    /// any other kind, such as an object element, gives null, as does text that is empty after
    /// trimming.
    /// </summary>
    internal static string? RawJson(object? value)
    {
        string? text = value switch
        {
            string raw => raw,
            JsonElement element when element.ValueKind is JsonValueKind.String => element.GetString(),
            JValue token when token.Type is JTokenType.String => token.Value<string>(),
            _ => null,
        };
        string? trimmed = text?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Every failure path gives a new empty ordinal dictionary: no text, the literal null, a root
    /// that is not an object, or text that fails to parse.
    /// </summary>
    internal static Dictionary<string, object?> Options(object? value)
    {
        string? json = RawJson(value);
        if (json is null || json == "null") return new(StringComparer.Ordinal);
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind is not JsonValueKind.Object) return new(StringComparer.Ordinal);
            Dictionary<string, object?> result = new(StringComparer.Ordinal);
            // Clone keeps each element usable after the using block disposes the document; a
            // repeated property name overwrites the earlier one.
            foreach (JsonProperty property in document.RootElement.EnumerateObject()) result[property.Name] = property.Value.Clone();
            return result;
        }
        catch (JsonException)
        {
            return new(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Looks only at a top-level property of an object root; a missing key, another root kind or
    /// text that fails to parse gives null.
    /// </summary>
    internal static long? Number(string replyJson, string key)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(replyJson);
            return document.RootElement.ValueKind is JsonValueKind.Object &&
                document.RootElement.TryGetProperty(key, out JsonElement value)
                ? Numeric(value)
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Integer types widen directly and bool maps to 1 or 0, while ulong above long.MaxValue and
    /// non-whole float, double or decimal values give null.
    /// </summary>
    internal static long? Numeric(object? value)
    {
        switch (value)
        {
            case null: return null;
            case JsonElement element: return NumericElement(element);
            case JsonDocument document: return NumericElement(document.RootElement);
            case JToken token: return NumericToken(token);
            case bool number: return number ? 1L : 0L;
            case byte number: return number;
            case sbyte number: return number;
            case short number: return number;
            case ushort number: return number;
            case int number: return number;
            case uint number: return number;
            case long number: return number;
            case ulong number: return number <= (ulong)long.MaxValue ? (long)number : null;
            case float number: return Whole(number);
            case double number: return Whole(number);
            case decimal number: return decimal.Truncate(number) == number &&
                number >= long.MinValue && number <= long.MaxValue ? decimal.ToInt64(number) : null;
            // Dictionary<string, object?> implements both interfaces, so it matches this first
            // branch; both overloads of NumericWrapper apply the same rules.
            case IReadOnlyDictionary<string, object?> wrapper: return NumericWrapper(wrapper);
            case IDictionary<string, object?> wrapper: return NumericWrapper(wrapper);
            default: return null;
        }
    }

    internal static long? Whole(double value)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || Math.Truncate(value) != value) return null;
        // Convert only the Int64 exact-double range.  9_223_372_036_854_775_808d is 2^63.
        return value is >= -9_223_372_036_854_775_808d and < 9_223_372_036_854_775_808d
            ? (long)value
            : null;
    }

    /// <summary>
    /// Returns the raw JSON text of the first member with this key, so {"a":"x"} yields "x" with
    /// its quotes still on; null when no member matches.
    /// </summary>
    internal static string? Member(string objectJson, string key)
    {
        foreach (MemberValue member in Members(objectJson))
            if (member.Key == key) return member.Value;
        return null;
    }

    /// <summary>
    /// A lenient scanner that starts after the first '{' anywhere in the text and returns the pairs
    /// read so far at the first character it does not expect. For {"a":1,"b":{"c":2}} it gives a
    /// with 1 and b with {"c":2}; for {} it gives an empty list.
    /// </summary>
    internal static List<MemberValue> Members(string objectJson)
    {
        int index = objectJson.IndexOf('{');
        if (index < 0) return new();
        index++;
        List<MemberValue> result = new();
        while (index < objectJson.Length)
        {
            SkipWhitespace(objectJson, ref index);
            if (index >= objectJson.Length || objectJson[index] != '"') return result;
            string? key = ReadString(objectJson, ref index);
            if (key is null) return result;
            SkipWhitespace(objectJson, ref index);
            if (index >= objectJson.Length || objectJson[index] != ':') return result;
            index++;
            SkipWhitespace(objectJson, ref index);
            int valueStart = index;
            // SkipValue stops before the comma or before the closing brace of this object, so the
            // next check decides whether another member follows.
            SkipValue(objectJson, ref index);
            string value = objectJson.Substring(valueStart, index - valueStart);
            result.Add(new(key, TrimWhitespaceOnly(value)));
            SkipWhitespace(objectJson, ref index);
            if (index >= objectJson.Length || objectJson[index] != ',') return result;
            index++;
        }
        return result;
    }

    /// <summary>
    /// Same scan for arrays: [1,[2,3],{"a":4}] gives "1", "[2,3]" and {"a":4}, and a trailing comma
    /// as in [1,] stops at the ']' with just "1".
    /// </summary>
    internal static List<string> TopLevelElements(string arrayJson)
    {
        int index = arrayJson.IndexOf('[');
        if (index < 0) return new();
        index++;
        List<string> result = new();
        while (index < arrayJson.Length)
        {
            SkipWhitespace(arrayJson, ref index);
            if (index >= arrayJson.Length || arrayJson[index] == ']') break;
            int start = index;
            SkipValue(arrayJson, ref index);
            string value = arrayJson.Substring(start, index - start);
            result.Add(TrimWhitespaceOnly(value));
            SkipWhitespace(arrayJson, ref index);
            if (index >= arrayJson.Length || arrayJson[index] != ',') break;
            index++;
        }
        return result;
    }

    // Malformed or out-of-scope values return null rather than being rewritten as strings.
    private static long? NumericElement(JsonElement value)
    {
        if (value.ValueKind is JsonValueKind.Number)
        {
            if (value.TryGetInt64(out long raw)) return raw;
            return value.TryGetDouble(out double decimalValue) ? Whole(decimalValue) : null;
        }
        if (value.ValueKind is JsonValueKind.True) return 1L;
        if (value.ValueKind is JsonValueKind.False) return 0L;
        if (value.ValueKind is not JsonValueKind.Object) return null;
        // $numberInt is tried before $numberLong, and each counts only when it holds a string that
        // parses as an integer; only then is $numberDouble tried, so {"$numberLong":"42"} gives 42
        // and {"$numberDouble":"3.0"} gives 3.
        foreach (string key in new[] { "$numberInt", "$numberLong" })
            if (value.TryGetProperty(key, out JsonElement candidate)
                && candidate.ValueKind == JsonValueKind.String
                && long.TryParse(candidate.GetString(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out long raw))
                return raw;
        return value.TryGetProperty("$numberDouble", out JsonElement doubleValue)
            && doubleValue.ValueKind == JsonValueKind.String
            && double.TryParse(doubleValue.GetString(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double parsed)
                ? Whole(parsed)
                : null;
    }

    private static long? NumericToken(JToken value)
    {
        // Integer tokens are parsed from their text, so a value too large for long fails TryParse
        // and gives null.
        if (value.Type == JTokenType.Integer)
            return long.TryParse(value.ToString(Formatting.None), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out long raw)
                ? raw
                : null;
        if (value.Type == JTokenType.Float) return Whole(value.Value<double>());
        if (value.Type == JTokenType.Boolean) return value.Value<bool>() ? 1L : 0L;
        if (value is not JObject wrapper) return null;
        // A missing key makes Value return null, which TryParse rejects, so the next wrapper key
        // is tried.
        foreach (string key in new[] { "$numberInt", "$numberLong" })
            if (long.TryParse(wrapper.Value<string>(key), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out long raw))
                return raw;
        return double.TryParse(wrapper.Value<string>("$numberDouble"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double parsed)
            ? Whole(parsed)
            : null;
    }

    /// <summary>
    /// Wrapped values may be a .NET string or a JSON or Newtonsoft string, as TryWrappedString
    /// allows; {"$numberInt":"7"} gives 7.
    /// </summary>
    private static long? NumericWrapper(IReadOnlyDictionary<string, object?> wrapper)
    {
        foreach (string key in new[] { "$numberInt", "$numberLong" })
            if (wrapper.TryGetValue(key, out object? candidate)
                && TryWrappedString(candidate, out string? text)
                && long.TryParse(text, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out long raw))
                return raw;
        return wrapper.TryGetValue("$numberDouble", out object? doubleValue)
            && TryWrappedString(doubleValue, out string? doubleText)
            && double.TryParse(doubleText, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double parsed)
                ? Whole(parsed)
                : null;
    }

    // Only a string inside each numeric wrapper is accepted.
    private static long? NumericWrapper(IDictionary<string, object?> wrapper)
    {
        foreach (string key in new[] { "$numberInt", "$numberLong" })
            if (wrapper.TryGetValue(key, out object? candidate)
                && TryWrappedString(candidate, out string? text)
                && long.TryParse(text, NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out long raw))
                return raw;
        return wrapper.TryGetValue("$numberDouble", out object? doubleValue)
            && TryWrappedString(doubleValue, out string? doubleText)
            && double.TryParse(doubleText, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double parsed)
                ? Whole(parsed)
                : null;
    }

    /// <summary>
    /// A JSON null string is given back as empty text, which the later TryParse call then rejects.
    /// </summary>
    private static bool TryWrappedString(object? value, out string text)
    {
        switch (value)
        {
            case string raw:
                text = raw;
                return true;
            case JsonElement { ValueKind: JsonValueKind.String } element:
                text = element.GetString() ?? string.Empty;
                return true;
            case JValue { Type: JTokenType.String } token:
                text = token.Value<string>() ?? string.Empty;
                return true;
            default:
                text = string.Empty;
                return false;
        }
    }

    private static void SkipWhitespace(string text, ref int index)
    {
        while (index < text.Length && char.IsWhiteSpace(text[index])) index++;
    }

    /// <summary>
    /// Expects index at an opening quote and leaves it just past the closing quote. A backslash and
    /// the character after it are skipped, not decoded, so the key a\"b reads as ab; text with no
    /// closing quote gives null.
    /// </summary>
    private static string? ReadString(string text, ref int index)
    {
        if (index >= text.Length || text[index] != '"') return null;
        index++;
        StringBuilder result = new();
        while (index < text.Length)
        {
            char character = text[index];
            if (character == '\\')
            {
                index = Math.Min(index + 2, text.Length);
                continue;
            }
            index++;
            if (character == '"') return result.ToString();
            result.Append(character);
        }
        return null;
    }

    /// <summary>
    /// Moves index to the end of one JSON value, ignoring commas and brackets inside strings. For a
    /// scalar it stops before the next ',' or closing bracket at depth zero, so trailing whitespace
    /// stays in the value; for an object or array it stops just past the bracket that closes it.
    /// </summary>
    private static void SkipValue(string text, ref int index)
    {
        int depth = 0;
        bool inString = false;
        bool escaped = false;
        while (index < text.Length)
        {
            char character = text[index];
            if (escaped) { escaped = false; index++; continue; }
            if (inString)
            {
                if (character == '\\') escaped = true;
                if (character == '"') inString = false;
                index++;
                continue;
            }
            if (character == '"') inString = true;
            else if (character == '{' || character == '[') depth++;
            else if (character == '}' || character == ']')
            {
                // A closing bracket at depth zero belongs to the enclosing container, so it is
                // left for the caller to see.
                if (depth == 0) return;
                depth--;
            }
            else if (character == ',' && depth == 0) return;
            index++;
            // Reached only when this bracket took depth from one to zero, which ends a nested
            // value such as [2,3].
            if (depth == 0 && (character == '}' || character == ']')) return;
        }
    }

    /// <summary>
    /// CR and LF are not trimmed, so "1 \n" stays as it is, while a value of only spaces becomes
    /// empty.
    /// </summary>
    private static string TrimWhitespaceOnly(string value)
    {
        int start = 0;
        while (start < value.Length && IsWhitespaceOnly(value[start])) start++;
        int end = value.Length - 1;
        while (end >= start && IsWhitespaceOnly(value[end])) end--;
        return value.Substring(start, end - start + 1);
    }

    private static bool IsWhitespaceOnly(char character) =>
        char.IsWhiteSpace(character) && character is not '\r' and not '\n';

    /// <summary>
    /// Key is the name as ReadString read it, and Value is the member's raw JSON text, trimmed.
    /// </summary>
    internal sealed class MemberValue(string key, string value)
    {
        internal string Key { get; } = key;
        internal string Value { get; } = value;
    }
}
