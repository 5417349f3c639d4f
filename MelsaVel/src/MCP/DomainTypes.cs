/*
 * Two async seams for authentication: one decides on an Authorization header given the client's
 * address, the other validates a bearer token.
 */
using System.Threading.Tasks;

namespace MelsaVel.Source.MCP
{
    public interface IMCPAuthenticator
    {
        Task<MCPAuthDecision> AuthenticateAsync(string authorizationHeader, MCPClientAddress clientAddress);
    }

    public interface IMCPTokenStore
    {
        Task<MCPTokenValidationResult> ValidateBearerTokenAsync(string token);
    }
}
