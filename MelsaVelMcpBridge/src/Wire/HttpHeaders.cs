/*
 * Holds HTTP headers as an ordered list of name/value pairs, keeping duplicates and insertion
 * order. Lookups by name ignore case and scan the list from the start. Equality and hashing
 * compare names and values exactly and in order. The list is only filled in the constructor, and
 * All is a read-only view over it.
 */
using System;
using System.Collections.Generic;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// Ordered HTTP header list with case-insensitive name lookup.
    /// </summary>
    public sealed class HttpHeaders : IEquatable<HttpHeaders>
    {
        /// <summary>
        /// Nothing adds to the list after construction, so every caller of Empty sees zero headers.
        /// </summary>
        private static readonly HttpHeaders EmptyHeaders = new HttpHeaders(null);

        private readonly List<(string Name, string Value)> storage;

        /// <summary>
        /// Creates an ordered header collection, optionally seeded with name/value pairs.
        /// </summary>
        public HttpHeaders(IEnumerable<(string Name, string Value)> pairs = null)
        {
            storage = new List<(string Name, string Value)>();
            if (pairs != null)
            {
                foreach (var pair in pairs)
                {
                    // A null name or value makes the constructor throw, so no instance is created
                    // from that input.
                    if (pair.Name == null || pair.Value == null)
                    {
                        throw new ArgumentException("Header names and values must not be null.", "pairs");
                    }
                    storage.Add(pair);
                }
            }
            // AsReadOnly wraps the backing list rather than copying it.
            All = storage.AsReadOnly();
        }

        public static HttpHeaders Empty => EmptyHeaders;

        /// <summary>
        /// Read-only view of all header name/value pairs in insertion order.
        /// </summary>
        public IReadOnlyList<(string Name, string Value)> All { get; }

        /// <summary>
        /// Gets the first value for a header name using case-insensitive matching.
        /// </summary>
        public string Value(string name)
        {
            // Returns the first match: for headers Accept: a and accept: b, Value("ACCEPT") gives
            // a. No match gives null.
            foreach (var pair in storage)
            {
                if (String.Equals(pair.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets every value for a header name using case-insensitive matching.
        /// </summary>
        public IReadOnlyList<string> Values(string name)
        {
            // Always returns a new list, which is empty when the name is absent.
            var found = new List<string>();
            foreach (var pair in storage)
            {
                if (String.Equals(pair.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    found.Add(pair.Value);
                }
            }
            return found;
        }

        /// <summary>
        /// Reports whether any header uses the supplied name.
        /// </summary>
        public bool Contains(string name)
        {
            foreach (var pair in storage)
            {
                if (String.Equals(pair.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public bool Equals(HttpHeaders other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            if (other is null || storage.Count != other.storage.Count)
            {
                return false;
            }
            for (int i = 0; i < storage.Count; i++)
            {
                var lhs = storage[i];
                var rhs = other.storage[i];
                // Names compare case-sensitively here, so Content-Type and content-type make two
                // collections unequal even though lookups treat them alike. Order also matters.
                if (!String.Equals(lhs.Name, rhs.Name, StringComparison.Ordinal) ||
                    !String.Equals(lhs.Value, rhs.Value, StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as HttpHeaders);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Mixes the count and then each name and value in order, consistent with the
                // ordinal, order-sensitive Equals. unchecked lets the multiplication wrap.
                int hash = storage.Count;
                foreach (var pair in storage)
                {
                    hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(pair.Name);
                    hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(pair.Value);
                }
                return hash;
            }
        }
    }
}
