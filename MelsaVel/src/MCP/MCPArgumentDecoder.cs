/*
 * Reads typed tool arguments out of a JSON object. A missing or malformed required value becomes
 * an invalid-params protocol error, and an optional value falls back to a default. Integers are
 * read as 64-bit values, optionally clamped to a range, and then saturated into int so
 * out-of-range input never wraps.
 */
using System;
using System.Linq;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP;

internal static class MCPArgumentDecoder
{
    public static string RequireString(JsonValue args, string key)
    {
        if (args?[key]?.StringValue is string s)
        {
            return s;
        }
        throw MCPProtocolError.InvalidParams("Missing required parameter: " + key);
    }
    public static string OptionalString(JsonValue args, string key)
    {
        return args?[key]?.StringValue;
    }
    public static Guid RequireUuid(JsonValue args, string key)
    {
        if (!MCPUuid.TryParse(RequireString(args, key), out var uuid))
        {
            throw MCPProtocolError.InvalidParams("Invalid UUID for parameter: " + key);
        }
        return uuid;
    }
    public static int? OptionalInt(JsonValue args, string key, int? defaultValue = null, (int, int)? clamp = null)
    {
        // When args is null, the key is absent or IntValue is null, defaultValue is returned, and
        // it is not clamped.
        if (args?[key]?.IntValue is not long n)
        {
            return defaultValue;
        }
        // Example: with clamp (1, 100), an input of 500 gives 100 and an input of -3 gives 1.
        if (clamp is (int min, int max))
        {
            long clampedValue = Math.Min(Math.Max(n, min), max);
            return SaturatedInt(clampedValue);
        }
        return SaturatedInt(n);
    }
    public static bool OptionalBool(JsonValue args, string key, bool defaultValue = false)
    {
        return args?[key]?.BoolValue ?? defaultValue;
    }
    private static int SaturatedInt(long value)
    {
        if (value > int.MaxValue)
        {
            return int.MaxValue;
        }
        if (value < int.MinValue)
        {
            return int.MinValue;
        }
        return (int)value;
    }
}
