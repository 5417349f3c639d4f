using System;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelsaVel.Source.Drivers.Athena
{
    /// Parses a JSON object with Newtonsoft, leaving date strings as strings.
    internal static class AwsJson
    {
        public static JObject Parse(string text)
        {
            // DateParseHandling.None keeps expiresAt as a string; otherwise Newtonsoft would turn
            // it into a DateTime token and the String type checks would fail.
            using (var reader = new JsonTextReader(new System.IO.StringReader(text)) { DateParseHandling = DateParseHandling.None })
                return JObject.Load(reader);
        }
    }

    /// The ISO 8601 timestamps STS and SSO write, like `2026-05-17T12:00:00Z`; a trailing
    /// UTC is read as Z.
    internal static class AwsDate
    {
        public static DateTime? Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string normalized = text;
            // Some writers end timestamps with "UTC" instead of "Z", e.g.
            // "2026-05-17T12:00:00UTC".
            if (normalized.EndsWith("UTC", StringComparison.Ordinal))
                normalized = normalized.Substring(0, normalized.Length - 3) + "Z";
            if (DateTimeOffset.TryParse(normalized, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset offset)
                && normalized.IndexOf('T') > 0) return offset.UtcDateTime;
            return null;
        }
    }
}
