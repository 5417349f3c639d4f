using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaVel.Source.MCP
{
    public static class MCPScopeExtensions
    {
        public static string RawValue(this MCPScope scope)
        {
            switch (scope)
            {
                case MCPScope.ToolsRead: return "tools:read";
                case MCPScope.ToolsWrite: return "tools:write";
                case MCPScope.ToolsControl: return "tools:control";
                case MCPScope.ResourcesRead: return "resources:read";
                case MCPScope.Admin: return "admin";
                // Any value not listed above yields its enum name, and FromRawValue searches only
                // AllCases, so that name parses back to null.
                default: return scope.ToString();
            }
        }

        public static MCPScope? FromRawValue(string rawValue)
        {
            if (rawValue == null) return null;
            foreach (var scope in AllCases)
            {
                // The match is ordinal and case-sensitive, so "Admin" or "TOOLS:READ" returns
                // null.
                if (string.Equals(scope.RawValue(), rawValue, StringComparison.Ordinal))
                {
                    return scope;
                }
            }
            return null;
        }

        /// <summary>
        /// A new scope must be added here as well as in RawValue, or FromRawValue can never return
        /// it.
        /// </summary>
        public static IReadOnlyList<MCPScope> AllCases { get; } = new[]
        {
            MCPScope.ToolsRead, MCPScope.ToolsWrite, MCPScope.ToolsControl, MCPScope.ResourcesRead, MCPScope.Admin
        };
    }

    /// <summary>
    /// Descriptive data about where a principal came from. Carries no security
    /// weight -- purely for display and auditing.
    /// </summary>
    public sealed class MCPPrincipalMetadata : IEquatable<MCPPrincipalMetadata>
    {
        public MCPPrincipalMetadata(string label, string tokenPrefix, DateTime issuedAt, DateTime? expiresAt)
        {
            Label = label;
            TokenPrefix = tokenPrefix;
            IssuedAt = issuedAt;
            ExpiresAt = expiresAt;
        }

        public string Label { get; }
        public string TokenPrefix { get; }
        public DateTime IssuedAt { get; }
        public DateTime? ExpiresAt { get; }

        public bool Equals(MCPPrincipalMetadata other)
        {
            if (other is null) return false;
            return string.Equals(Label, other.Label, StringComparison.Ordinal)
                && string.Equals(TokenPrefix, other.TokenPrefix, StringComparison.Ordinal)
                && IssuedAt == other.IssuedAt
                && ExpiresAt == other.ExpiresAt;
        }

        public override bool Equals(object obj) => Equals(obj as MCPPrincipalMetadata);

        /// <summary>
        /// This hashes the same four fields Equals compares, and a null string contributes 0.
        /// </summary>
        public override int GetHashCode()
            => (((Label == null ? 0 : StringComparer.Ordinal.GetHashCode(Label)) * 31
                 + (TokenPrefix == null ? 0 : StringComparer.Ordinal.GetHashCode(TokenPrefix))) * 31
                 + IssuedAt.GetHashCode()) * 31 + (ExpiresAt.HasValue ? ExpiresAt.Value.GetHashCode() : 0);

        public static bool operator ==(MCPPrincipalMetadata left, MCPPrincipalMetadata right)
        {
            // This also covers both operands being null; a null left with a non-null right gives
            // false.
            if (ReferenceEquals(left, right)) return true;
            return !(left is null) && left.Equals(right);
        }

        public static bool operator !=(MCPPrincipalMetadata left, MCPPrincipalMetadata right) => !(left == right);
    }

    /// <summary>
    /// The authenticated caller of an MCP request. Built by authentication
    /// paths (token verification, or the loopback anonymous convenience).
    /// Immutable; compares by value against another principal -- use it to tell
    /// whether two requests came from the same caller.
    /// </summary>
    public sealed class MCPPrincipal : IEquatable<MCPPrincipal>
    {
        private readonly HashSet<MCPScope> scopeSet;

        public MCPPrincipal(string tokenFingerprint, Guid? tokenId, IEnumerable<MCPScope> scopes,
            ConnectionAccess connectionAccess, MCPPrincipalMetadata metadata,
            ConnectionPermissions connectionPermissions = null)
        {
            if (scopes == null) throw new ArgumentNullException(nameof(scopes));
            TokenFingerprint = tokenFingerprint ?? throw new ArgumentNullException(nameof(tokenFingerprint));
            TokenId = tokenId;
            // The scopes are copied into a new set, so duplicates collapse and later changes to
            // the caller's sequence do not reach this principal.
            scopeSet = new HashSet<MCPScope>(scopes);
            Scopes = scopeSet;
            // A null connectionAccess means unrestricted (All), not no access.
            ConnectionAccess = connectionAccess ?? ConnectionAccess.All;
            ConnectionPermissions = connectionPermissions;
            Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        }

        public string TokenFingerprint { get; }
        public Guid? TokenId { get; }
        public IReadOnlyCollection<MCPScope> Scopes { get; }
        public ConnectionAccess ConnectionAccess { get; }

        /// <summary>
        /// When set, this authenticated principal may only read or write the listed
        /// connections (and only at the listed level). When null, the principal is
        /// not view-scoped: write access is decided by the ToolsWrite scope.
        /// </summary>
        public ConnectionPermissions ConnectionPermissions { get; }

        public MCPPrincipalMetadata Metadata { get; }

        /// <summary>
        /// Whether this principal may write (i.e. execute a write-effect tool)
        /// against the given connection. Under view scoping (ConnectionPermissions
        /// set) this is a per-connection read_write check; otherwise it falls back
        /// to the ToolsWrite scope. This is a write-authority hint, never a
        /// substitute for native MelsaVel connection/database/user authentication.
        /// </summary>
        public bool CanWrite(Guid connectionId)
        {
            if (ConnectionPermissions != null)
            {
                // Under view scoping the ToolsWrite scope is not consulted, so the per-connection
                // level alone decides, in either direction.
                return ConnectionPermissions.Level(connectionId).Satisfies(TokenPermissions.ReadWrite);
            }
            return scopeSet.Contains(MCPScope.ToolsWrite);
        }

        /// <summary>
        /// The coarse access level surfaced to agents for a connection.
        /// </summary>
        public string AccessLevel(Guid connectionId)
            => CanWrite(connectionId) ? "read_write" : "read_only";

        public bool HasScopes(IEnumerable<MCPScope> required)
        {
            // An empty requirement is always satisfied.
            if (required == null) throw new ArgumentNullException(nameof(required));
            foreach (var scope in required)
            {
                if (!scopeSet.Contains(scope))
                {
                    return false;
                }
            }
            return true;
        }

        public bool HasScope(MCPScope scope) => scopeSet.Contains(scope);

        public bool Equals(MCPPrincipal other)
        {
            if (other is null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Scopes are compared as sets, so the order they were supplied in does not matter.
            return string.Equals(TokenFingerprint, other.TokenFingerprint, StringComparison.Ordinal)
                && TokenId == other.TokenId
                && scopeSet.SetEquals(other.scopeSet)
                && ConnectionAccess.Equals(other.ConnectionAccess)
                && Equals(ConnectionPermissions, other.ConnectionPermissions)
                && Metadata.Equals(other.Metadata);
        }

        public override bool Equals(object obj) => Equals(obj as MCPPrincipal);

        /// <summary>
        /// Only fields that Equals also compares are hashed, so equal principals always hash equal.
        /// Principals that differ only in scopes, permissions or metadata share a hash but remain
        /// unequal.
        /// </summary>
        public override int GetHashCode()
            => (StringComparer.Ordinal.GetHashCode(TokenFingerprint) * 31
                + (TokenId.HasValue ? TokenId.Value.GetHashCode() : 0)) * 31 + ConnectionAccess.GetHashCode();

        public static bool operator ==(MCPPrincipal left, MCPPrincipal right)
        {
            if (ReferenceEquals(left, right)) return true;
            return !(left is null) && left.Equals(right);
        }

        public static bool operator !=(MCPPrincipal left, MCPPrincipal right) => !(left == right);
    }
}
