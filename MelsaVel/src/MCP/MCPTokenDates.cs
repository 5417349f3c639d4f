/*
 * Converts token timestamps to and from UTC text with second precision, so a value formatted here
 * can be parsed back by TryParse.
 */
namespace MelsaVel.Source.MCP;

using System;
using System.Globalization;

internal static class MCPTokenDates
{
    private const string EncodeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";
    private const string DecodeFormat = "yyyy-MM-dd'T'HH:mm:ssK";

    public static DateTime ToUtc(DateTime value)
    {
        // Unspecified kinds are taken to already be UTC rather than converted.
        return value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
    }

    public static string Format(DateTime value)
    {
        return ToUtc(value).ToString(EncodeFormat, CultureInfo.InvariantCulture);
    }

    public static bool TryParse(string? text, out DateTime value)
    {
        if (text is not null &&
            DateTimeOffset.TryParseExact(text, DecodeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var offset))
        {
            // An offset in the text is applied, so 12:00:00+02:00 yields 10:00:00 UTC.
            value = offset.UtcDateTime;
            return true;
        }

        value = default;
        return false;
    }
}
