/*
 * Parses the JSON handshake that the host writes into what the bridge needs to connect: a loopback
 * endpoint URI and an access token. Decode requires an object with integer port and pid and a
 * string protocolVersion, while token, tls and tlsCertFingerprint may be missing or null. Any
 * other shape raises JsonValueDecodingError. Endpoint and AccessToken work from the decoded values
 * afterwards, and the token prefers an environment variable over the file's value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP.CLI
{
    /// <summary>
    /// Handshake file contents produced by the MelsaVel host.
    /// </summary>
    public sealed class MCPBridgeHandshake
    {
        public const string AccessTokenEnvironmentKey = "MELSAVEL_MCP_ACCESS_TOKEN";

        /// <summary>
        /// The missing-data message is used for an absent or null required key. The wrong-format
        /// message covers unparseable JSON, a non-object root, a value of the wrong type and an
        /// integer out of range.
        /// </summary>
        private const string MissingDataMessage = "The data couldn’t be read because it is missing.";
        private const string WrongFormatMessage = "The data couldn’t be read because it isn’t in the correct format.";

        public int Port { get; }
        public string Token { get; }
        public int Pid { get; }
        public string ProtocolVersion { get; }
        public bool? Tls { get; }
        public string TlsCertFingerprint { get; }

        private MCPBridgeHandshake(
            int port,
            string token,
            int pid,
            string protocolVersion,
            bool? tls,
            string tlsCertFingerprint)
        {
            Port = port;
            Token = token;
            Pid = pid;
            ProtocolVersion = protocolVersion;
            Tls = tls;
            TlsCertFingerprint = tlsCertFingerprint;
        }

        public static MCPBridgeHandshake Decode(byte[] json)
        {
            JsonValue parsed;
            try
            {
                parsed = JsonValue.Parse(json);
            }
            catch (Exception e)
            {
                throw new JsonValueDecodingError(WrongFormatMessage, e);
            }

            if (parsed.Type != JsonValueType.Object)
            {
                throw new JsonValueDecodingError(WrongFormatMessage, null);
            }

            // Port and pid are only checked to fit in Int32. A port such as 70000 therefore
            // decodes, and is caught later when Endpoint returns null.
            long port = RequiredInt(parsed, "port", Int32.MinValue, Int32.MaxValue);
            string token = OptionalString(parsed, "token");
            long pid = RequiredInt(parsed, "pid", Int32.MinValue, Int32.MaxValue);
            string protocolVersion = RequiredString(parsed, "protocolVersion");
            bool? tls = OptionalBool(parsed, "tls");
            string fingerprint = OptionalString(parsed, "tlsCertFingerprint");

            return new MCPBridgeHandshake(
                (int)port,
                token,
                (int)pid,
                protocolVersion,
                tls,
                fingerprint);
        }

        /// <summary>
        /// Builds the absolute http(s) MCP endpoint URI from the handshake.
        /// </summary>
        public Uri Endpoint()
        {
            // Only an explicit true selects https; a missing tls key (null) and false both give
            // http. For Port 8123 and Tls true, the result is https to port 8123 on the loopback
            // address with path /mcp.
            string scheme = Tls == true ? "https" : "http";
            // A string that TryCreate cannot parse, for example one with a port above 65535,
            // yields null rather than an exception, and the entry point checks for null.
            if (!Uri.TryCreate(scheme + "://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture) + "/mcp", UriKind.Absolute, out Uri uri))
            {
                return null;
            }
            return uri;
        }

        /// <summary>
        /// Resolves the environment-backed access token override.
        /// </summary>
        public string AccessToken(IReadOnlyDictionary<string, string> environment = null)
        {
            string fromEnv;
            // A supplied dictionary replaces the process environment entirely, and a missing key
            // counts as no override.
            if (environment == null)
            {
                fromEnv = Environment.GetEnvironmentVariable(AccessTokenEnvironmentKey);
            }
            else
            {
                fromEnv = environment.TryGetValue(AccessTokenEnvironmentKey, out string value) ? value : null;
            }
            // Both candidates are trimmed and blank ones are skipped. An environment value of only
            // spaces and a file token of " abc " give "abc". If neither has text, the result is
            // null.
            return NonEmpty(fromEnv) ?? NonEmpty(Token);
        }

        private static string NonEmpty(string value)
        {
            if (value == null)
            {
                return null;
            }
            string trimmed = value.Trim();
            return trimmed.Length == 0 ? null : trimmed;
        }

        private static long RequiredInt(JsonValue root, string key, long minimum, long maximum)
        {
            JsonValue value = root[key];
            if (value == null || value.IsNull)
            {
                throw new JsonValueDecodingError(MissingDataMessage, null);
            }
            // A null IntValue and an out-of-range number both raise the wrong-format error.
            long? found = value.IntValue;
            if (!found.HasValue || found.Value < minimum || found.Value > maximum)
            {
                throw new JsonValueDecodingError(WrongFormatMessage, null);
            }
            return found.Value;
        }

        private static string RequiredString(JsonValue root, string key)
        {
            JsonValue value = root[key];
            if (value == null || value.IsNull)
            {
                throw new JsonValueDecodingError(MissingDataMessage, null);
            }
            // A present, non-null value whose StringValue is null is a type mismatch, so it is
            // reported as wrong format rather than missing.
            return value.StringValue ?? throw new JsonValueDecodingError(WrongFormatMessage, null);
        }

        private static string OptionalString(JsonValue root, string key)
        {
            JsonValue value = root[key];
            if (value == null || value.IsNull)
            {
                return null;
            }
            // Unlike RequiredString, absence gives null here, but a present value of another type
            // still throws.
            return value.StringValue ?? throw new JsonValueDecodingError(WrongFormatMessage, null);
        }

        private static bool? OptionalBool(JsonValue root, string key)
        {
            JsonValue value = root[key];
            if (value == null || value.IsNull)
            {
                return null;
            }
            // A present non-boolean value throws instead of being read as absent, so a tls value
            // of "yes" fails decoding.
            return value.BoolValue ?? throw new JsonValueDecodingError(WrongFormatMessage, null);
        }
    }
}
