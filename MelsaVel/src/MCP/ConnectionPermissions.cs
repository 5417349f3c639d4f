using System;
using System.Collections.Generic;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// A per-connection override layered over a token's global <see cref="TokenPermissions"/> baseline.
    /// </summary>
    public sealed class ConnectionPermissions : IEquatable<ConnectionPermissions>
    {
        /// <summary>
        /// The dictionary is held as given, not copied. A fallback that is not a defined enum value
        /// is stored unchecked.
        /// </summary>
        public ConnectionPermissions(IReadOnlyDictionary<Guid, TokenPermissions> levels, TokenPermissions fallback)
        {
            Levels = levels ?? throw new ArgumentNullException(nameof(levels));
            Fallback = fallback;
        }

        /// <summary>
        /// The stored connection ids with their explicit levels.
        /// </summary>
        public IReadOnlyDictionary<Guid, TokenPermissions> Levels { get; }

        /// <summary>
        /// The level for connections not listed in <see cref="Levels"/>.
        /// </summary>
        public TokenPermissions Fallback { get; }

        /// <summary>
        /// Gets the explicit connection permissions or the supplied fallback permissions.
        /// </summary>
        public TokenPermissions Level(Guid connectionId) =>
            Levels.TryGetValue(connectionId, out var level) ? level : Fallback;

        public bool Equals(ConnectionPermissions other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            // These cheap checks run first; with equal counts, a one-way lookup is enough to prove
            // both maps hold the same pairs.
            if (Fallback != other.Fallback || Levels.Count != other.Levels.Count)
                return false;

            foreach (var pair in Levels)
            {
                if (!other.Levels.TryGetValue(pair.Key, out var level) || level != pair.Value)
                    return false;
            }
            return true;
        }

        public override bool Equals(object obj) => Equals(obj as ConnectionPermissions);

        public override int GetHashCode()
        {
            // XOR over the pairs does not depend on enumeration order, so equal maps hash alike
            // however they were built.
            var hash = (int)Fallback * 397 ^ Levels.Count;
            foreach (var pair in Levels)
                hash ^= pair.Key.GetHashCode() * 31 + (int)pair.Value;
            return hash;
        }
    }
}
