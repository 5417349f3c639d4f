/*
 * Defines two value-compared types used for rate limiting. One is a policy holding a
 * failed-attempt limit plus window and lockout durations. The other is a key combining a client
 * address with an optional principal fingerprint.
 */
using System;

namespace MelsaVel.Source.MCP;

public sealed class MCPRateLimitPolicy : IEquatable<MCPRateLimitPolicy>
{
    /// <summary>
    /// The shared default allows 5 failed attempts, with a window of 60 and a lockout of 300, in
    /// whatever units consumers read these durations.
    /// </summary>
    public static MCPRateLimitPolicy Standard { get; } = new MCPRateLimitPolicy(5, 60, 300);
    public MCPRateLimitPolicy(int maxFailedAttempts, double windowDuration, double lockoutDuration)
    {
        this.MaxFailedAttempts = maxFailedAttempts;
        this.WindowDuration = windowDuration;
        this.LockoutDuration = lockoutDuration;
    }
    public int MaxFailedAttempts { get; }
    public double WindowDuration { get; }
    public double LockoutDuration { get; }
    public bool Equals(MCPRateLimitPolicy? other)
    {
        return other is not null
            && this.MaxFailedAttempts == other.MaxFailedAttempts
            && this.WindowDuration.Equals(other.WindowDuration)
            && this.LockoutDuration.Equals(other.LockoutDuration);
    }
    public override bool Equals(object? obj) => Equals(obj as MCPRateLimitPolicy);
    /// <summary>
    /// Combines the same three fields that Equals compares, so equal policies always produce equal
    /// hashes.
    /// </summary>
    public override int GetHashCode() => (this.MaxFailedAttempts * 31 + this.WindowDuration.GetHashCode()) * 31 + this.LockoutDuration.GetHashCode();
}

public sealed class MCPRateLimitKey : IEquatable<MCPRateLimitKey>
{
    public MCPRateLimitKey(MCPClientAddress clientAddress, string principalFingerprint)
    {
        // The address is required, but a null fingerprint is accepted and matches only another
        // null fingerprint, using ordinal comparison.
        ClientAddress = clientAddress ?? throw new ArgumentNullException(nameof(clientAddress));
        PrincipalFingerprint = principalFingerprint;
    }
    public MCPClientAddress ClientAddress { get; }
    public string? PrincipalFingerprint { get; }
    public bool Equals(MCPRateLimitKey? other)
    {
        if (other is null)
        {
            return false;
        }
        return ClientAddress.Equals(other.ClientAddress)
            && string.Equals(PrincipalFingerprint, other.PrincipalFingerprint, StringComparison.Ordinal);
    }
    public override bool Equals(object? obj) => Equals(obj as MCPRateLimitKey);
    /// <summary>
    /// A null fingerprint contributes 0, so keys with the same address and no fingerprint hash
    /// alike.
    /// </summary>
    public override int GetHashCode() => this.ClientAddress.GetHashCode() * 31 + (this.PrincipalFingerprint != null ? StringComparer.Ordinal.GetHashCode(this.PrincipalFingerprint) : 0);

    /// <summary>
    /// The reference check comes first so two null keys compare equal, while a null left operand
    /// with a non-null right compares unequal without calling Equals.
    /// </summary>
    public static bool operator == (MCPRateLimitKey left, MCPRateLimitKey right)
    {
        if (ReferenceEquals(left, right))
        {
            return true;
        }
        if (left is null)
        {
            return false;
        }
        return left.Equals(right);
    }
    public static bool operator != (MCPRateLimitKey left, MCPRateLimitKey right)
    {
        return !(left == right);
    }
}
