using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaVel.Source.MCP
{
    /// <summary>Verdict of recording an authentication attempt.</summary>
    public sealed class MCPRateLimitVerdict : IEquatable<MCPRateLimitVerdict>
    {
        /// <summary>Allowed — no rate limit applies.</summary>
        public static MCPRateLimitVerdict Allowed { get; } = new MCPRateLimitVerdict(true, null);

        /// <summary>
        /// Private so every verdict comes from Allowed or LockedUntil; Until is null exactly when
        /// IsAllowed is true.
        /// </summary>
        private MCPRateLimitVerdict(bool isAllowed, DateTime? until)
        {
            IsAllowed = isAllowed;
            Until = until;
        }

        /// <summary>Builds a verdict representing lockout until a specific instant.</summary>
        public static MCPRateLimitVerdict LockedUntil(DateTime until) =>
            new MCPRateLimitVerdict(false, until);

        /// <summary>Is the caller allowed to attempt (i.e. not locked out)?</summary>
        public bool IsAllowed { get; }

        /// <summary>Instant when the lockout expires; null unless the caller is locked out.</summary>
        public DateTime? Until { get; }

        /// <inheritdoc/>
        public bool Equals(MCPRateLimitVerdict other)
        {
            if (other is null) return false;
            // DateTime? equality compares ticks only, so two lockout instants with different Kind
            // but equal ticks count as equal.
            return IsAllowed == other.IsAllowed && Until == other.Until;
        }

        /// <inheritdoc/>
        public override bool Equals(object obj) => Equals(obj as MCPRateLimitVerdict);

        /// <inheritdoc/>
        public override int GetHashCode() =>
            (IsAllowed ? 1 : 0) * 397 ^ (Until.HasValue ? Until.Value.GetHashCode() : 0);

        public static bool operator ==(MCPRateLimitVerdict left, MCPRateLimitVerdict right)
        {
            if (ReferenceEquals(left, right)) return true;
            return left is not null && left.Equals(right);
        }

        public static bool operator !=(MCPRateLimitVerdict left, MCPRateLimitVerdict right) => !(left == right);
    }

    /// <summary>
    /// Sliding-window rate limiter for MCP bearer-token authentication attempts,
    /// keyed by <see cref="MCPRateLimitKey"/>. Time comes from an
    /// <see cref="IMCPClock"/>. Inject a pinned clock to test the window behavior
    /// deterministically.
    /// </summary>
    public sealed class MCPRateLimiter
    {
        /// <summary>
        /// Per-key state: failures inside the window, and the lockout end while one is in force.
        /// </summary>
        private sealed class Bucket
        {
            public DateTime? LockedUntil;
            public readonly List<DateTime> FailureTimestamps = new List<DateTime>();
        }

        private readonly MCPRateLimitPolicy policy;
        private readonly IMCPClock clock;
        private readonly object gate = new object();
        /// <summary>
        /// Guarded by gate; a key stays here after its lockout expires until a success or Reset
        /// removes it.
        /// </summary>
        private readonly Dictionary<MCPRateLimitKey, Bucket> buckets = new Dictionary<MCPRateLimitKey, Bucket>();

        /// <param name="policy">Window/threshold knobs. Defaults to <see cref="MCPRateLimitPolicy.Standard"/>.</param>
        /// <param name="clock">Abstract clock — inject a fake clock to test window behavior deterministically.</param>
        public MCPRateLimiter(MCPRateLimitPolicy policy = null, IMCPClock clock = null)
        {
            this.policy = policy ?? MCPRateLimitPolicy.Standard;
            this.clock = clock ?? MCPSystemClock.Shared;
        }

        /// <summary>
        /// Records one authentication attempt for <paramref name="key"/> and reports
        /// whether the attempt is allowed. A success resets the per-key failure count.
        /// </summary>
        public MCPRateLimitVerdict RecordAttempt(MCPRateLimitKey key, bool success)
        {
            if (key is null) throw new ArgumentNullException(nameof(key));

            string lockoutLogLine = null;
            MCPRateLimitVerdict verdict;

            lock (gate)
            {
                DateTime now = clock.Now();

                buckets.TryGetValue(key, out Bucket bucket);

                // An active lockout wins over everything, including a correct token; the attempt
                // is not recorded, so failures during lockout never extend it.
                if (bucket?.LockedUntil is DateTime lockedUntil && lockedUntil > now)
                {
                    return MCPRateLimitVerdict.LockedUntil(lockedUntil);
                }

                // Success drops the whole bucket, so the failure count starts from zero next time.
                if (success)
                {
                    buckets.Remove(key);
                    return MCPRateLimitVerdict.Allowed;
                }

                var currentBucket = bucket ?? new Bucket();
                // Clamped arithmetic, so an oversized WindowDuration floors at DateTime.MinValue
                // instead of throwing.
                DateTime windowStart = MCPClockTime.AddSeconds(now, -policy.WindowDuration);
                // Prune before adding so only failures within the last WindowDuration seconds
                // count; timestamps exactly on windowStart survive.
                currentBucket.FailureTimestamps.RemoveAll(timestamp => timestamp < windowStart);
                currentBucket.FailureTimestamps.Add(now);

                // For example, with MaxFailedAttempts 5 the fifth failure inside the window locks
                // the key; that failing attempt itself is already refused.
                if (currentBucket.FailureTimestamps.Count >= policy.MaxFailedAttempts)
                {
                    // A lockout that would pass DateTime.MaxValue clamps to it, which in practice
                    // never expires.
                    DateTime until = MCPClockTime.AddSeconds(now, policy.LockoutDuration);
                    currentBucket.LockedUntil = until;
                    buckets[key] = currentBucket;
                    lockoutLogLine = $"Rate limit lockout {Describe(key)} until {FormatDate(until)}";
                    verdict = MCPRateLimitVerdict.LockedUntil(until);
                }
                else
                {
                    // Clears an expired lockout from an earlier round; the old timestamps were
                    // already pruned by the window.
                    currentBucket.LockedUntil = null;
                    buckets[key] = currentBucket;
                    verdict = MCPRateLimitVerdict.Allowed;
                }
            }

            if (lockoutLogLine is not null)
            {
                // Keep NOTICE logging outside the lock so other request threads
                // are not held up by the logging I/O.
                MelsaVel.Notice(lockoutLogLine);
            }

            return verdict;
        }

        /// <summary>Is <paramref name="key"/> currently locked out (inspection under the same lock)?</summary>
        public bool IsLocked(MCPRateLimitKey key)
        {
            // A null key is never locked, matching LockedUntil returning null, while RecordAttempt
            // throws on null.
            if (key is null) return false;
            lock (gate)
            {
                return buckets.TryGetValue(key, out var bucket)
                    && bucket.LockedUntil is DateTime lockedUntil
                    && lockedUntil > clock.Now();
            }
        }

        /// <summary>Expiry time of the lockout for <paramref name="key"/>, if still in effect.</summary>
        public DateTime? LockedUntil(MCPRateLimitKey key)
        {
            if (key is null) return null;
            lock (gate)
            {
                if (buckets.TryGetValue(key, out var bucket)
                    && bucket.LockedUntil is DateTime lockedUntil
                    && lockedUntil > clock.Now())
                {
                    return lockedUntil;
                }
            }
            return null;
        }

        /// <summary>Clears a key's failure state entirely (post-success hygiene).</summary>
        public void Reset(MCPRateLimitKey key)
        {
            if (key is null) return;
            lock (gate)
            {
                buckets.Remove(key);
            }
        }

        private static string Describe(MCPRateLimitKey key)
        {
            // A null RemoteHost on a non-loopback address yields an empty origin, so the line
            // reads "/fingerprint".
            string origin = key.ClientAddress.IsLoopback ? "loopback" : key.ClientAddress.RemoteHost ?? string.Empty;
            string fingerprint = key.PrincipalFingerprint ?? "anon";
            return $"{origin}/{fingerprint}";
        }

        /// <summary>
        /// Local times are shifted to UTC first; Utc and Unspecified values are printed as they are
        /// and labelled +0000.
        /// </summary>
        private static string FormatDate(DateTime date) =>
            (date.Kind == DateTimeKind.Local ? date.ToUniversalTime() : date)
                .ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " +0000";
    }
}
