using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Service.Schedules;

/// <summary>
/// Reading and writing the schedule files' JSON. Readers give null for a member that is missing
/// or of the wrong type, so callers pick their own defaults. Dates are ISO 8601 in UTC, ids are
/// upper-case UUIDs, and enum values are their camel-case names.
/// </summary>
internal static class ScheduleJson
{
    private const string DateFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

    /// <summary>The member's token, or null when it is missing or JSON null.</summary>
    public static JToken Present(JObject obj, string key)
    {
        if (obj == null || !obj.TryGetValue(key, out var token) || token.Type == JTokenType.Null) return null;
        return token;
    }

    public static string String(JToken token) => token?.Type == JTokenType.String ? (string)token : null;

    public static string String(JObject obj, string key) => String(Present(obj, key));

    /// <summary>A list of strings; null when the member is missing, not an array, or holds anything else.</summary>
    public static List<string> Strings(JObject obj, string key) => Present(obj, key) is JArray array ? Every(array, String) : null;

    public static bool? Bool(JObject obj, string key) => Present(obj, key) is JValue { Type: JTokenType.Boolean } value ? (bool)value : null;

    public static int? Int(JObject obj, string key) => Integer(obj, key) is long number && number >= int.MinValue && number <= int.MaxValue ? (int)number : null;

    public static long? Integer(JObject obj, string key) => WholeNumber(Present(obj, key));

    public static List<int> Ints(JObject obj, string key) =>
        Present(obj, key) is JArray array ? Every(array, token => WholeNumber(token) is long number && number >= int.MinValue && number <= int.MaxValue ? (int?)number : null)?.Select(number => number.Value).ToList() : null;

    public static double? Double(JObject obj, string key) =>
        Present(obj, key) is JValue { Type: JTokenType.Integer or JTokenType.Float } value ? (double)value : null;

    public static DateTime? Date(JObject obj, string key)
    {
        var token = Present(obj, key);
        if (token is JValue { Type: JTokenType.Date } date)
        {
            var value = date.Value is DateTimeOffset offset ? offset.UtcDateTime : (DateTime)date;
            return value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime() : value.ToLocalTime();
        }
        if (String(token) is string text
            && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed))
        {
            return parsed.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc).ToLocalTime() : parsed.ToLocalTime();
        }
        return null;
    }

    public static string DateText(DateTime date) => date.ToUniversalTime().ToString(DateFormat, CultureInfo.InvariantCulture);

    public static Guid? Uuid(JObject obj, string key) => Uuid(Present(obj, key));

    public static List<Guid> Uuids(JObject obj, string key) =>
        Present(obj, key) is JArray array ? Every(array, token => Uuid(token))?.Select(id => id.Value).ToList() : null;

    public static string UuidText(Guid id) => id.ToString("D").ToUpperInvariant();

    /// <summary>The enum value named by the member, matched to its camel-case or plain name.</summary>
    public static T? Enum<T>(JObject obj, string key) where T : struct, System.Enum =>
        String(obj, key) is string text && System.Enum.TryParse<T>(text, true, out var value) && System.Enum.IsDefined(value) && !char.IsDigit(text.FirstOrDefault()) ? value : null;

    /// <summary>The enum value's name in camel case, as written to the files.</summary>
    public static string Raw<T>(T value) where T : struct, System.Enum
    {
        var name = value.ToString();
        return name.Length == 0 ? name : char.ToLowerInvariant(name[0]) + name.Substring(1);
    }

    public static JObject Object(JObject obj, string key) => Present(obj, key) as JObject;

    public static JArray Array(JObject obj, string key) => Present(obj, key) as JArray;

    /// <summary>An object read as a dictionary; null when missing, not an object, or any value is unreadable.</summary>
    public static Dictionary<string, T> Map<T>(JObject obj, string key, Func<JToken, T> read)
    {
        if (!(Present(obj, key) is JObject map)) return null;
        var result = new Dictionary<string, T>();
        foreach (var property in map.Properties())
        {
            var value = read(property.Value);
            if (value == null) return null;
            result[property.Name] = value;
        }
        return result;
    }

    /// <summary>An array read element by element; null when missing, not an array, or any element is unreadable.</summary>
    public static List<T> List<T>(JObject obj, string key, Func<JToken, T> read) => Present(obj, key) is JArray array ? Every(array, read) : null;

    /// <summary>An array read element by element, leaving out the elements that cannot be read.</summary>
    public static List<T> TolerantList<T>(JArray array, Func<JToken, T> read)
    {
        var result = new List<T>();
        if (array == null) return result;
        foreach (var token in array)
        {
            T value;
            try
            {
                value = read(token);
            }
            catch (Exception)
            {
                continue;
            }
            if (value != null) result.Add(value);
        }
        return result;
    }

    /// <summary>A dump options object as the options class writes itself.</summary>
    public static SyncDumpOptions DumpOptions(JToken token)
    {
        if (!(token is JObject)) return null;
        try
        {
            return token.ToObject<SyncDumpOptions>();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The file's JSON, dates left as text; null when it cannot be read or parsed.</summary>
    public static JToken ReadFile(string path)
    {
        try
        {
            using var reader = new JsonTextReader(new StreamReader(path)) { DateParseHandling = DateParseHandling.None };
            return JToken.ReadFrom(reader);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static string Encode(JToken token, bool indented) => token.ToString(indented ? Formatting.Indented : Formatting.None);

    private static Guid? Uuid(JToken token) => String(token) is string text && Guid.TryParse(text, out var id) ? id : null;

    private static long? WholeNumber(JToken token)
    {
        if (token is JValue { Type: JTokenType.Integer } integer)
        {
            try
            {
                return (long)integer;
            }
            catch (OverflowException)
            {
                return null;
            }
        }
        if (token is JValue { Type: JTokenType.Float } real)
        {
            var number = (double)real;
            return Math.Floor(number) == number && number >= long.MinValue && number <= long.MaxValue ? (long)number : null;
        }
        return null;
    }

    private static List<T> Every<T>(JArray array, Func<JToken, T> read)
    {
        var result = new List<T>();
        foreach (var token in array)
        {
            var value = read(token);
            if (value == null) return null;
            result.Add(value);
        }
        return result;
    }
}
