/*
 * Collects JSON object members in insertion order. It keeps a list of key/value pairs and an
 * ordinal dictionary from key to list index, so lookup and replacement avoid scanning. Adding an
 * existing key overwrites its value in place. Removal shifts later members down and rewrites their
 * indexes so the two collections stay in step. Build and the implicit conversion hand the ordered
 * members to JsonValue.Object.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>Mutable JSON object with ordinal duplicate replacement.</summary>
    public sealed class JsonObjectBuilder : IEnumerable<KeyValuePair<string, JsonValue>>
    {
        private readonly List<KeyValuePair<string, JsonValue>> members = new List<KeyValuePair<string, JsonValue>>();
        private readonly Dictionary<string, int> positions = new Dictionary<string, int>(StringComparer.Ordinal);

        public JsonObjectBuilder() { }

        /// <summary>Adds or replaces at the first-insertion position, preserving that position.</summary>
        public void Add(string key, JsonValue value)
        {
            if (key == null) throw new ArgumentNullException("key");
            // A null value is stored as JsonValue.Null so every member holds a value.
            var member = new KeyValuePair<string, JsonValue>(key, value ?? JsonValue.Null);
            int index;
            if (positions.TryGetValue(key, out index))
            {
                members[index] = member;
                return;
            }

            positions[key] = members.Count;
            members.Add(member);
        }

        /// <summary>Fluent replacement form of <see cref="Add(string, JsonValue)"/>.</summary>
        public JsonObjectBuilder Set(string key, JsonValue value)
        {
            Add(key, value);
            return this;
        }

        /// <summary>Removes by ordinal key, reporting whether the key was present.</summary>
        public bool Remove(string key)
        {
            int index;
            if (key == null || !positions.TryGetValue(key, out index)) return false;
            members.RemoveAt(index);
            positions.Remove(key);
            // Later members move down one slot, so their stored indexes are rewritten. Example:
            // with a, b, c at 0, 1, 2, removing a leaves b at 0 and c at 1.
            for (int i = index; i < members.Count; i++) positions[members[i].Key] = i;
            return true;
        }

        public bool ContainsKey(string key) => key != null && positions.ContainsKey(key);

        public JsonValue Build() => JsonValue.Object(members);

        /// <summary>Stores the builder as its immutable object value.</summary>
        public static implicit operator JsonValue(JsonObjectBuilder builder)
        {
            if (builder == null) throw new ArgumentNullException("builder");
            return builder.Build();
        }

        /// <summary>
        /// Enumerates members in insertion order; a replaced key stays in its first position.
        /// </summary>
        public IEnumerator<KeyValuePair<string, JsonValue>> GetEnumerator() => members.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
