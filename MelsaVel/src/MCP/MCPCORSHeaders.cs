/*
 * Decides CORS headers per request origin: an absolute http or https origin whose host,
 * lowercased, is in a fixed set receives Allow-Origin echoing the exact origin plus Vary: Origin
 * and shared method, header, expose and max-age entries. Every other case yields one shared empty
 * array.
 */
using System;
using System.Collections.Generic;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// CORS headers for the endpoint. Only allowlisted origins get Access-Control-Allow-Origin;
    /// any other origin gets no CORS headers at all.
    /// </summary>
    public static class MCPCorsHeaders
    {
        private static readonly HashSet<string> AllowedHosts = new HashSet<string>(StringComparer.Ordinal)
        {
            "localhost",
            "127.0.0.1",
            "claude.ai",
            "app.cursor.com"
        };

        /// <summary>
        /// Max-Age 86400 lets browsers cache a preflight for one day.
        /// </summary>
        private static readonly (string name, string value)[] BaseHeaders =
        {
            ("Access-Control-Allow-Methods", "GET, POST, DELETE, OPTIONS"),
            ("Access-Control-Allow-Headers", "Content-Type, Mcp-Session-Id, mcp-protocol-version, Authorization, Last-Event-ID"),
            ("Access-Control-Expose-Headers", "Mcp-Session-Id"),
            ("Access-Control-Max-Age", "86400")
        };

        private static readonly (string name, string value)[] NoHeaders = new (string name, string value)[0];

        public static IReadOnlyList<(string name, string value)> Headers(string forOrigin)
        {
            if (string.IsNullOrEmpty(forOrigin))
            {
                return NoHeaders;
            }
            if (!IsAllowed(forOrigin))
            {
                return NoHeaders;
            }
            // Vary: Origin is included because the header set depends on the request origin;
            // capacity covers the 2 leading entries plus the 4 shared ones.
            var headers = new List<(string name, string value)>(2 + BaseHeaders.Length)
            {
                ("Access-Control-Allow-Origin", forOrigin),
                ("Vary", "Origin")
            };
            headers.AddRange(BaseHeaders);
            return headers;
        }

        public static bool IsAllowed(string origin)
        {
            if (string.IsNullOrEmpty(origin))
            {
                return false;
            }
            Uri parsed;
            if (!Uri.TryCreate(origin, UriKind.Absolute, out parsed))
            {
                return false;
            }
            string scheme = parsed.Scheme;
            string host = parsed.Host;
            if (string.IsNullOrEmpty(scheme) || string.IsNullOrEmpty(host))
            {
                return false;
            }
            scheme = scheme.ToLowerInvariant();
            if (scheme != "http" && scheme != "https")
            {
                return false;
            }
            return AllowedHosts.Contains(host.ToLowerInvariant());
        }
    }
}
