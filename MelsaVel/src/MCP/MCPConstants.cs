/*
 * TLS versions 1.2 and 1.3, and the HTTP server states, with Idle as the zero value.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace MelsaVel.Source.MCP
{
    public enum TLSProtocolVersion
    {
        Tls12,
        Tls13
    }

    public enum MCPHttpServerStateKind
    {
        Idle,
        Starting,
        Running,
        Stopped,
        Failed
    }
}
