using System;
using System.Threading.Tasks;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// Optional loopback convenience: when authentication is not required, clients on a loopback
    /// connection without a usable credential are mapped to a broad anonymous principal.
    ///
    /// A client that presents a well-formed bearer is validated against its scope/connection
    /// restrictions first. Any non-loopback connection, and any client while authentication is
    /// required, still needs a genuine bearer.
    /// </summary>
    public sealed class MCPCompositeAuthenticator : IMCPAuthenticator
    {
        private readonly MCPBearerTokenAuthenticator bearer;
        private readonly bool requireAuthentication;

        public MCPCompositeAuthenticator(MCPBearerTokenAuthenticator bearer, bool requireAuthentication)
        {
            this.bearer = bearer;
            this.requireAuthentication = requireAuthentication;
        }

        public async Task<MCPAuthDecision> AuthenticateAsync(string authorizationHeader, MCPClientAddress clientAddress)
        {
            // The loopback shortcut applies only while authentication is optional; when it is
            // required, loopback clients go through the bearer check like everyone else.
            if (!requireAuthentication && clientAddress.IsLoopback)
            {
                // A well-formed bearer is validated first so its restrictions apply; if it is not
                // accepted, the loopback client falls back to the anonymous principal.
                if (authorizationHeader != null && MCPBearerTokenAuthenticator.ParseBearerToken(authorizationHeader) != null)
                {
                    // A bearer that is accepted may carry narrower scopes or connection limits
                    // than the anonymous principal, and returning its decision keeps them.
                    var decision = await bearer.AuthenticateAsync(authorizationHeader, clientAddress).ConfigureAwait(false);
                    if (decision.IsAllowed)
                    {
                        return decision;
                    }
                }

                // Both a missing header and one that does not parse as a bearer end up here.
                return MCPAuthDecision.Allow(AnonymousLoopbackPrincipal);
            }

            // For non-loopback clients, or when authentication is required, the bearer decision is
            // returned unchanged, including a denial.
            return await bearer.AuthenticateAsync(authorizationHeader, clientAddress).ConfigureAwait(false);
        }

        /// <summary>Broad anonymous principal for loopback convenience.</summary>
        public static MCPPrincipal AnonymousLoopbackPrincipal { get; } = new MCPPrincipal(
            tokenFingerprint: "CLI (melsavel_mcp)",
            tokenId: null,
            scopes: new[] { MCPScope.ToolsRead, MCPScope.ToolsWrite, MCPScope.ResourcesRead, MCPScope.Admin },
            connectionAccess: ConnectionAccess.All,
            metadata: new MCPPrincipalMetadata("CLI (melsavel_mcp)", null, DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc), null));
    }
}
