/*
 * Token validation failures: unknown, expired or revoked.
 */
using System.Collections.Concurrent;
using System.Net.Http;

namespace MelsaVel.Source.MCP
{
    public enum MCPTokenValidationError
    {
        UnknownToken,
        Expired,
        Revoked
    }
}
