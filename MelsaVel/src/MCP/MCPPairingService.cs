using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Windows.MCP;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// Pairs an outside client with MelsaVel's MCP server, PKCE-style: a
    /// melsavel://integrations/pair URL brings the client's name, an S256 challenge and a
    /// redirect; once the user approves, MelsaVel sends a one-time code to the redirect, and the
    /// client swaps code and verifier for an access token at POST /v1/integrations/exchange.
    /// </summary>
    public sealed class MCPPairingService
    {
        /// <summary>How long an issued code can be exchanged.</summary>
        private static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);

        /// <summary>How long the approval prompt waits for the user.</summary>
        private static readonly TimeSpan ApprovalTimeout = TimeSpan.FromMinutes(5);

        private static readonly HashSet<string> LoopbackHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "localhost",
            "127.0.0.1",
            "[::1]",
            "::1"
        };

        private readonly object gate = new object();
        private readonly Dictionary<string, PendingCode> pending = new Dictionary<string, PendingCode>(StringComparer.Ordinal);

        public static MCPPairingService Shared { get; } = new MCPPairingService();

        /// <summary>
        /// The code is handed only to a loopback listener of the client (http or https on
        /// localhost, 127.0.0.1 or ::1), as native apps receive OAuth redirects, or to an https
        /// page of a host the MCP server already trusts as an origin.
        /// </summary>
        public static bool IsAllowedRedirectURL(Uri url)
        {
            if (url == null || !url.IsAbsoluteUri) return false;
            string scheme = url.Scheme.ToLowerInvariant();
            if (scheme != "http" && scheme != "https") return false;
            if (!string.IsNullOrEmpty(url.UserInfo)) return false;
            if (LoopbackHosts.Contains(url.Host)) return true;
            return scheme == "https" && MCPCorsHeaders.IsAllowed(url.GetLeftPart(UriPartial.Authority));
        }

        /// <summary>
        /// Asks the user to approve the request; on approval issues a one-time code and opens the
        /// redirect with it. A declined or unanswered prompt ends in a user-cancelled error.
        /// </summary>
        public async Task StartPairingAsync(PairingRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (!IsAllowedRedirectURL(request.RedirectURL))
                throw MCPDataLayerError.InvalidArgument("The pairing redirect is not allowed: " + request.RedirectURL);
            TokenPermissions permissions = PermissionsFor(request.RequestedScopes);
            bool? answer = await MCPMainThread.RunAsync(() => MCPApprovalWindow.Prompt(
                "Connect " + request.ClientName + " to MelsaVel",
                request.ClientName + " asks to use MelsaVel's MCP server.",
                Describe(permissions, request.RequestedConnectionIds),
                default(MCPApprovalStyle),
                ApprovalTimeout)).ConfigureAwait(false);
            if (answer != true)
            {
                MelsaVel.Info("MCP pairing for " + request.ClientName + " was not approved");
                throw MCPDataLayerError.UserCancelled("Pairing was cancelled");
            }
            var approval = new PairingApproval(permissions, request.RequestedConnectionIds, null);
            string code = MCPTokenHashing.Base64UrlEncode(MCPTokenHashing.RandomBytes(32));
            lock (gate)
            {
                RemoveExpiredLocked(DateTime.UtcNow);
                pending[code] = new PendingCode(request, approval, DateTime.UtcNow + CodeLifetime);
            }
            MelsaVel.Info("MCP pairing approved for " + request.ClientName);
            AppDelegate.OpenURL(RedirectWithCode(request.RedirectURL, code));
        }

        /// <summary>
        /// Swaps a code and its verifier for a new access token. An unknown code is NotFound, an
        /// expired one Expired, a verifier that does not match the challenge Forbidden; a code is
        /// used at most once, whatever the outcome.
        /// </summary>
        public Task<string> ExchangeAsync(PairingExchange exchange)
        {
            if (exchange == null) throw new ArgumentNullException(nameof(exchange));
            PendingCode entry;
            lock (gate)
            {
                if (!pending.TryGetValue(exchange.Code, out entry))
                    throw MCPDataLayerError.NotFound("Pairing code not found");
                pending.Remove(exchange.Code);
            }
            if (DateTime.UtcNow > entry.ExpiresAt)
                throw MCPDataLayerError.Expired("Pairing code expired");
            if (!MCPTokenHashing.ConstantTimeEquals(Challenge(exchange.Verifier), entry.Request.Challenge))
                throw MCPDataLayerError.Forbidden("Challenge mismatch");
            return Task.Run(() =>
            {
                MCPTokenStore store = MCPServerManager.Shared.TokenStore ?? MCPServerManager.Shared.TokenStoreForUI();
                ConnectionAccess access = entry.Approval.AllowedConnectionIds == null
                    ? ConnectionAccess.All
                    : ConnectionAccess.Limited(entry.Approval.AllowedConnectionIds);
                var generated = store.Generate(entry.Request.ClientName, entry.Approval.GrantedPermissions, access, entry.Approval.ExpiresAt);
                return generated.PlaintextToken;
            });
        }

        /// <summary>The S256 challenge of a verifier: base64url of its SHA-256, unpadded.</summary>
        private static string Challenge(string verifier)
        {
            using (var sha = SHA256.Create())
            {
                return MCPTokenHashing.Base64UrlEncode(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            }
        }

        /// <summary>
        /// Requested scopes are MCP scope names separated by spaces or commas; the token gets the
        /// smallest permission that covers them, read-only when none are named.
        /// </summary>
        private static TokenPermissions PermissionsFor(string requestedScopes)
        {
            var scopes = (requestedScopes ?? string.Empty)
                .Split(new[] { ' ', ',', '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(MCPScopeExtensions.FromRawValue)
                .Where(scope => scope.HasValue)
                .Select(scope => scope.Value)
                .ToList();
            if (scopes.Contains(MCPScope.Admin)) return TokenPermissions.FullAccess;
            if (scopes.Contains(MCPScope.ToolsWrite) || scopes.Contains(MCPScope.ToolsControl)) return TokenPermissions.ReadWrite;
            return TokenPermissions.ReadOnly;
        }

        private static string Describe(TokenPermissions permissions, IReadOnlyCollection<Guid> connectionIds)
        {
            string access = permissions == TokenPermissions.FullAccess ? "Full access"
                : permissions == TokenPermissions.ReadWrite ? "Read and write"
                : "Read only";
            string connections = connectionIds == null ? "all connections"
                : connectionIds.Count == 1 ? "1 connection"
                : connectionIds.Count + " connections";
            return access + ", " + connections;
        }

        private static string RedirectWithCode(Uri redirect, string code)
        {
            var builder = new UriBuilder(redirect);
            string query = builder.Query.TrimStart('?');
            builder.Query = (query.Length > 0 ? query + "&" : string.Empty) + "code=" + WebUtility.UrlEncode(code);
            return builder.Uri.AbsoluteUri;
        }

        private void RemoveExpiredLocked(DateTime now)
        {
            foreach (var key in pending.Where(pair => pair.Value.ExpiresAt < now).Select(pair => pair.Key).ToList())
            {
                pending.Remove(key);
            }
        }

        private sealed class PendingCode
        {
            public PendingCode(PairingRequest request, PairingApproval approval, DateTime expiresAt)
            {
                Request = request;
                Approval = approval;
                ExpiresAt = expiresAt;
            }

            public PairingRequest Request { get; }
            public PairingApproval Approval { get; }
            public DateTime ExpiresAt { get; }
        }
    }
}
