using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// Whether a token may address every <see cref="Connection"/> -- including ones created later -- or only a fixed set of their ids.
    /// </summary>
    public sealed class ConnectionAccess : IEquatable<ConnectionAccess>
    {
        /// <summary>
        /// Membership set used by Allows and Equals; null exactly when the instance is All, so
        /// IsAll and the equality checks key off it rather than AllowedIds.
        /// </summary>
        private readonly HashSet<Guid> lookup;

        /// <summary>Built through <see cref="Limited"/> or, with a null set, for <see cref="All"/>.</summary>
        private ConnectionAccess(IReadOnlyCollection<Guid> allowedIds)
        {
            AllowedIds = allowedIds;
            // Ordering lives in AllowedIds while lookups go through this set, so callers see the
            // supplied order but membership checks stay constant time.
            lookup = allowedIds == null ? null : new HashSet<Guid>(allowedIds);
        }

        /// <summary>
        /// The permitted ids, de-duplicated and in the order they were first supplied. Null for <see cref="All"/>.
        /// </summary>
        public IReadOnlyCollection<Guid> AllowedIds { get; }

        /// <summary>Whether no restriction is in force.</summary>
        public bool IsAll => lookup == null;

        /// <summary>Whether a connection with the supplied id may be addressed.</summary>
        public bool Allows(Guid connectionId) => lookup == null || lookup.Contains(connectionId);

        /// <summary>
        /// Duplicates are dropped while keeping the first occurrence's position, so [a, b, a]
        /// becomes [a, b]. An empty sequence yields a value that allows nothing, which is distinct
        /// from All.
        /// </summary>
        public static ConnectionAccess Limited(IEnumerable<Guid> ids)
        {
            if (ids == null)
                throw new ArgumentNullException(nameof(ids));

            // The set tracks ids already kept; the list holds them in their first-seen order.
            var seen = new HashSet<Guid>();
            var list = new List<Guid>();
            foreach (var id in ids)
            {
                if (seen.Add(id))
                    list.Add(id);
            }
            return new ConnectionAccess(list.AsReadOnly());
        }

        #region Serialization

        /// <summary>
        /// Converts the instance to a <see cref="JsonValue"/>.
        /// </summary>
        public JsonValue ToJsonValue()
        {
            // A null AllowedIds marks the All case, which is written as an object with an empty
            // payload.
            if (AllowedIds == null)
            {
                return JsonValue.Object(("all", JsonValue.Object()));
            }

            // Ids are written in AllowedIds order, so a limited value read back by FromJsonValue
            // keeps its order.
            var allowed = AllowedIds.Select(id => JsonValue.String(MCPUuid.Format(id)));
            return JsonValue.Object(("limited", JsonValue.Object(("_0", JsonValue.Array(allowed)))));
        }

        /// <summary>
        /// Creates an instance from the supplied <see cref="JsonValue"/>, or null when the data is not valid.
        /// </summary>
        public static ConnectionAccess FromJsonValue(JsonValue value)
        {
            var members = value?.ObjectMembers;
            // Exactly one member names the case; an empty object, or one with extra keys, is
            // rejected rather than guessed at.
            if (members == null || members.Count != 1)
                return null;

            var member = members[0];
            switch (member.Key)
            {
                case "all":
                    // Any object payload is accepted for "all"; its contents are ignored, but a
                    // non-object payload is rejected.
                    return member.Value.ObjectMembers != null ? All : null;

                case "limited":
                    // A missing "_0" or a non-array value means the data is not valid.
                    var ids = member.Value["_0"]?.ArrayValue;
                    if (ids == null)
                        return null;

                    var parsed = new List<Guid>(ids.Count);
                    foreach (var item in ids)
                    {
                        // One unparsable id rejects the whole value instead of silently narrowing
                        // the set.
                        if (!MCPUuid.TryParse(item.StringValue, out var id))
                            return null;
                        parsed.Add(id);
                    }
                    // Goes through Limited so duplicates in stored data are collapsed exactly as
                    // they are for callers.
                    return Limited(parsed);

                default:
                    return null;
            }
        }

        #endregion

        /// <summary>
        /// The shared unrestricted value for the <c>All</c> case.
        /// </summary>
        public static ConnectionAccess All { get; } = new ConnectionAccess(null);

        #region IEquatable Conformance

        /// <summary>
        /// Indicates whether the current instance of <see cref="ConnectionAccess"/> is equal to that of another instance.
        /// </summary>
        public bool Equals(ConnectionAccess other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            // All equals only All, and a limited set never equals All, not even when that set is
            // empty.
            if (lookup == null || other.lookup == null)
                return lookup == null && other.lookup == null;

            // Ids are compared as sets, so two values listing the same ids in a different order
            // are equal.
            return lookup.SetEquals(other.lookup);
        }

        /// <summary>
        /// Indicates whether the current instance of <see cref="ConnectionAccess"/> is equal to another object instance.
        /// </summary>
        public override bool Equals(object obj) => obj is ConnectionAccess other && Equals(other);

        /// <summary>
        /// Returns the hash code of the current instance of <see cref="ConnectionAccess"/>.
        /// </summary>
        public override int GetHashCode()
        {
            // A fixed constant for All, which stays consistent with Equals because every All
            // instance is equal.
            if (lookup == null)
                return 523918462;

            // XOR is independent of order, which matches SetEquals; the count is mixed in
            // afterward.
            var hash = 0;
            foreach (var id in lookup)
                hash ^= id.GetHashCode();
            return hash * 397 ^ lookup.Count;
        }

        #endregion
    }
}
