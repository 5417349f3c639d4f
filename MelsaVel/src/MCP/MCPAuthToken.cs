using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// RawValue strings are persisted, so renaming an enum case must not change them. FromRawValue
    /// is case-sensitive, so "ReadOnly" yields null.
    /// </summary>
    public static class TokenPermissionsExtensions
    {
        /// <summary>
        /// Stable wire spelling, independent of the case name.
        /// </summary>
        public static string RawValue(this TokenPermissions p)
        {
            switch (p)
            {
                case TokenPermissions.ReadOnly: return "readOnly";
                case TokenPermissions.ReadWrite: return "readWrite";
                case TokenPermissions.FullAccess: return "fullAccess";
                // Undefined enum values throw here instead of writing an unreadable spelling.
                default: throw new ArgumentOutOfRangeException(nameof(p), p, null);
            }
        }

        /// <summary>
        /// Resolves the permission from its exact wire spelling, or null when it is unknown.
        /// </summary>
        public static TokenPermissions? FromRawValue(string raw)
        {
            switch (raw)
            {
                case "readOnly": return TokenPermissions.ReadOnly;
                case "readWrite": return TokenPermissions.ReadWrite;
                case "fullAccess": return TokenPermissions.FullAccess;
                default: return null;
            }
        }

        /// <summary>
        /// Localized label shown in the token UI, looked up fresh each call.
        /// </summary>
        public static string DisplayName(this TokenPermissions p)
        {
            switch (p)
            {
                case TokenPermissions.ReadOnly: return Localizer.Localized("MCP_Permission_read_only");
                case TokenPermissions.ReadWrite: return Localizer.Localized("MCP_Permission_read_write");
                case TokenPermissions.FullAccess: return Localizer.Localized("MCP_Permission_full_access");
                default: throw new ArgumentOutOfRangeException(nameof(p), p, null);
            }
        }

        /// <summary>Monotonic strength, so permission comparisons read as numbers.</summary>
        public static int Rank(this TokenPermissions p)
        {
            switch (p)
            {
                case TokenPermissions.ReadOnly: return 0;
                case TokenPermissions.ReadWrite: return 1;
                case TokenPermissions.FullAccess: return 2;
                // Undefined values rank as ReadOnly, so in HighestPermission they never outrank a
                // real level.
                default: return 0;
            }
        }

        /// <summary>
        /// Whether a token granted <paramref name="p"/> may perform an operation requiring <paramref name="required"/>.
        /// </summary>
        public static bool Satisfies(this TokenPermissions p, TokenPermissions required)
        {
            switch (required)
            {
                // A ReadOnly requirement is met by any granted value, including an undefined one.
                case TokenPermissions.ReadOnly: return true;
                case TokenPermissions.ReadWrite: return p == TokenPermissions.ReadWrite || p == TokenPermissions.FullAccess;
                case TokenPermissions.FullAccess: return p == TokenPermissions.FullAccess;
                // An undefined requirement is never satisfied, so unknown operations are refused.
                default: return false;
            }
        }

        /// <summary>
        /// All cases in ascending strength, for building UI choices.
        /// </summary>
        public static IReadOnlyList<TokenPermissions> AllCases { get; } =
            new[] { TokenPermissions.ReadOnly, TokenPermissions.ReadWrite, TokenPermissions.FullAccess };
    }

    /// <summary>
    /// A stored MCP token. Only a hash of the raw token is kept, together with its <see cref="Salt"/>.
    /// </summary>
    public sealed class MCPAuthToken
    {
        /// <summary>Shared stateless fallback: the one map when a caller passes none, for every instance that has none of its own.</summary>
        private static readonly IReadOnlyDictionary<Guid, TokenPermissions> NoConnectionPermissions =
            new Dictionary<Guid, TokenPermissions>();

        /// <summary>
        /// Dates are normalized to UTC here, so every instance, including those made by the With*
        /// copies, holds UTC values. A null connectionAccess means unrestricted.
        /// </summary>
        public MCPAuthToken(Guid id, string name, string prefix, string tokenHash, string salt,
                            TokenPermissions permissions, ConnectionAccess connectionAccess,
                            DateTime createdAt, DateTime? lastUsedAt, DateTime? expiresAt, bool isActive,
                            IReadOnlyDictionary<Guid, TokenPermissions> connectionPermissions = null)
        {
            Id = id;
            Name = name ?? throw new ArgumentNullException(nameof(name));
            Prefix = prefix ?? throw new ArgumentNullException(nameof(prefix));
            TokenHash = tokenHash ?? throw new ArgumentNullException(nameof(tokenHash));
            Salt = salt ?? throw new ArgumentNullException(nameof(salt));
            Permissions = permissions;
            // The type name is qualified with the namespace because the ConnectionAccess property
            // shadows the type inside this class.
            ConnectionAccess = connectionAccess ?? MCP.ConnectionAccess.All;
            CreatedAt = MCPTokenDates.ToUtc(createdAt);
            LastUsedAt = lastUsedAt.HasValue ? (DateTime?)MCPTokenDates.ToUtc(lastUsedAt.Value) : null;
            ExpiresAt = expiresAt.HasValue ? (DateTime?)MCPTokenDates.ToUtc(expiresAt.Value) : null;
            IsActive = isActive;
            // A non-empty map is copied, so later changes to the caller's dictionary do not leak
            // in. An empty or null map becomes the shared empty instance, and HasCustomPermissions
            // relies on Count alone.
            ConnectionPermissions = connectionPermissions != null && connectionPermissions.Count > 0
                ? connectionPermissions.ToDictionary(pair => pair.Key, pair => pair.Value)
                : NoConnectionPermissions;
        }

        /// <summary>
        /// Identifier of this token record.
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// User-chosen label shown in Settings.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Short plaintext prefix of the raw token, kept in the clear so a user can tell tokens apart.
        /// </summary>
        public string Prefix { get; }

        /// <summary>
        /// Hash of the raw token; the raw value is not stored.
        /// </summary>
        public string TokenHash { get; }

        /// <summary>
        /// Salt mixed into the hash.
        /// </summary>
        public string Salt { get; }

        /// <summary>
        /// The read/write capability this credential grants.
        /// </summary>
        public TokenPermissions Permissions { get; }

        /// <summary>
        /// Connections this token may read/write.
        /// </summary>
        public ConnectionAccess ConnectionAccess { get; }

        /// <summary>
        /// When the token was created (UTC).
        /// </summary>
        public DateTime CreatedAt { get; }

        /// <summary>
        /// When the token was last used, or null if never used (UTC).
        /// </summary>
        public DateTime? LastUsedAt { get; }

        /// <summary>
        /// Optional expiry instant (UTC); null means it never expires on its own.
        /// </summary>
        public DateTime? ExpiresAt { get; }

        /// <summary>
        /// False once the token has been revoked/deactivated.
        /// </summary>
        public bool IsActive { get; }

        /// <summary>
        /// connectionId -&gt; permission override; empty means every connection uses Permissions
        /// </summary>
        public IReadOnlyDictionary<Guid, TokenPermissions> ConnectionPermissions { get; }

        /// <summary>
        /// Only the count matters; an override equal to Permissions still counts as custom.
        /// </summary>
        public bool HasCustomPermissions => ConnectionPermissions.Count > 0;

        /// <summary>The permission in effect for <paramref name="connectionId"/>: its explicit level, else <see cref="Permissions"/>.</summary>
        public TokenPermissions Permission(Guid connectionId) =>
            ConnectionPermissions.TryGetValue(connectionId, out var level) ? level : Permissions;

        /// <summary>Strongest permission this token can hold on any connection.</summary>
        public TokenPermissions HighestPermission
        {
            get
            {
                // The start value is the baseline, so the result is never weaker than Permissions.
                // For example, a ReadOnly baseline with one FullAccess override gives FullAccess.
                var best = Permissions;
                foreach (var level in ConnectionPermissions.Values)
                    if (level.Rank() > best.Rank()) best = level;
                return best;
            }
        }

        /// <summary>
        /// Null when there are no overrides; otherwise the fallback is the token's global
        /// Permissions.
        /// </summary>
        public ConnectionPermissions CustomPermissions =>
            ConnectionPermissions.Count > 0 ? new ConnectionPermissions(ConnectionPermissions, Permissions) : null;

        /// <summary>True once <see cref="DateTime.UtcNow"/> has reached <see cref="ExpiresAt"/>.</summary>
        public bool IsExpired => ExpiresAt is DateTime e && DateTime.UtcNow >= e;

        /// <summary>Active and not expired -- the condition for accepting a presented token.</summary>
        public bool IsEffectivelyActive => IsActive && !IsExpired;

        /// <summary>
        /// The prefix is replaced along with the usage time, and every other field is carried over
        /// unchanged.
        /// </summary>
        internal MCPAuthToken WithUsage(string prefix, DateTime lastUsedAt) =>
            new MCPAuthToken(Id, Name, prefix, TokenHash, Salt, Permissions, ConnectionAccess, CreatedAt, lastUsedAt, ExpiresAt, IsActive, ConnectionPermissions);

        internal MCPAuthToken WithActive(bool isActive) =>
            new MCPAuthToken(Id, Name, Prefix, TokenHash, Salt, Permissions, ConnectionAccess, CreatedAt, LastUsedAt, ExpiresAt, isActive, ConnectionPermissions);

        internal MCPAuthToken WithConnectionAccess(ConnectionAccess connectionAccess) =>
            new MCPAuthToken(Id, Name, Prefix, TokenHash, Salt, Permissions, connectionAccess, CreatedAt, LastUsedAt, ExpiresAt, IsActive, ConnectionPermissions);
    }
}
