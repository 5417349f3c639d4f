using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// A value as it may appear in a TOML settings file, enough for parsing an
    /// agent's file without destroying it.
    /// </summary>
    public sealed class TOMLValue : IEquatable<TOMLValue>
    {
        /// <summary>
        /// The kind of a value, which determines what it can hold.
        /// </summary>
        public enum ValueKind
        {
            /// <summary>
            /// String holds decoded text, while Other holds raw source text; Text returns both, so
            /// callers that need to tell them apart must check Kind.
            /// </summary>
            String,
            Array,
            Table,
            Other,
        }

        private ValueKind kind;
        private string? text;
        private List<TOMLValue>? items;
        private Dictionary<string, TOMLValue>? table;
        /// <summary>
        /// Built lazily by Table and wrapping the same dictionary, so edits through MutableTable
        /// show through it.
        /// </summary>
        private ReadOnlyDictionary<string, TOMLValue>? readOnlyTable;

        private TOMLValue()
        {
        }

        /// <summary>
        /// Constructs a string value.
        /// </summary>
        /// <param name="value">The text carried by the constructed value.</param>
        /// <returns>The constructed value.</returns>
        public static TOMLValue String(string value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            return new TOMLValue() { kind = ValueKind.String, text = value };
        }

        /// <summary>
        /// Constructs an array value from its contents.
        /// </summary>
        /// <param name="items">The values carried by the constructed value.</param>
        /// <returns>The constructed value.</returns>
        public static TOMLValue Array(IEnumerable<TOMLValue> items)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));
            // The items are copied, so later changes to the source sequence do not affect this
            // value.
            return new TOMLValue() { kind = ValueKind.Array, items = items.ToList() };
        }

        /// <summary>
        /// Creates a table from its key and value pairs.
        /// </summary>
        /// <param name="table">A mapping from keys to their separately valued entries.</param>
        /// <returns>The value derived from table.</returns>
        public static TOMLValue CreateTable(IEnumerable<KeyValuePair<string, TOMLValue>> table)
        {
            if (table == null)
                throw new ArgumentNullException(nameof(table));
            // With duplicate keys the last pair wins, and keys are compared ordinally, so letter
            // case matters.
            Dictionary<string, TOMLValue> pairs = new Dictionary<string, TOMLValue>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, TOMLValue> pair in table)
                pairs[pair.Key] = pair.Value;
            return Wrap(pairs);
        }

        /// <summary>
        /// A value the app does not interpret, carried as its raw text so
        /// writing it back changes nothing of it — an integer, a boolean, a
        /// multi-line string, a datetime.
        /// </summary>
        /// <param name="rawText">The value's raw TOML text.</param>
        public static TOMLValue Other(string rawText)
        {
            if (rawText == null)
                throw new ArgumentNullException(nameof(rawText));
            return new TOMLValue() { kind = ValueKind.Other, text = rawText };
        }

        /// <summary>
        /// The kind of this value.
        /// </summary>
        public ValueKind Kind
        {
            get { return kind; }
        }

        /// <summary>
        /// The decoded text, when this is a string.
        /// </summary>
        public string? Text
        {
            // Other values are included, so a number comes back as its raw source text, such as
            // "0x10".
            get { return kind == ValueKind.String || kind == ValueKind.Other ? text : null; }
        }

        /// <summary>
        /// The contents, when this is an array.
        /// </summary>
        public IReadOnlyList<TOMLValue>? Items
        {
            get { return kind == ValueKind.Array ? items : null; }
        }

        /// <summary>
        /// The entries, by key and each with its own value, when this is a
        /// table.
        /// </summary>
        public IReadOnlyDictionary<string, TOMLValue>? Table
        {
            get
            {
                // A table value always holds a dictionary because Wrap is the only way one is
                // built; the null check just guards the cast.
                return kind == ValueKind.Table && table != null
                    ? (readOnlyTable ?? (readOnlyTable = new ReadOnlyDictionary<string, TOMLValue>(table)))
                    : null;
            }
        }

        /// <summary>
        /// The plain representation of this table: nested tables and
        /// arrays as dictionaries and lists again, and every other value as
        /// its text.
        /// </summary>
        public IReadOnlyDictionary<string, object>? Plain
        {
            // Only tables have a plain form. Leaf values, both strings and raw Other text, become
            // strings, so a TOML integer 5 and a string "5" look the same here.
            get { return kind == ValueKind.Table && table != null ? PlainTable(table) : null; }
        }

        /// <summary>
        /// Parses TOML text into a table of its top level keys, nested tables
        /// and arrays of tables each as a value of their own; returns null
        /// when the text is not strict TOML.
        /// </summary>
        public static IReadOnlyDictionary<string, TOMLValue>? Parse(string? text)
        {
            if (text == null)
                return null;
            // A null root from the parser means the text was not strict TOML, and the caller falls
            // back to TomlHasTable.
            Dictionary<string, TOMLValue>? root = new TOMLParser(text).Parse();
            return root != null ? new ReadOnlyDictionary<string, TOMLValue>(root) : null;
        }

        /// <summary>
        /// Indicates whether other represents the same value as this one.
        /// </summary>
        /// <param name="other">The value to compare with this one.</param>
        /// <returns><see langword="true"/> if the values are the same; otherwise, <see langword="false"/>.</returns>
        public bool Equals(TOMLValue other)
        {
            if (ReferenceEquals(this, other))
                return true;
            if (other == null || other.kind != kind)
                return false;

            switch (kind)
            {
                case ValueKind.String:
                case ValueKind.Other:
                    return string.Equals(text, other.text, StringComparison.Ordinal);
                case ValueKind.Array:
                    // Arrays compare in order, element by element, using these same equality
                    // rules.
                    return items!.SequenceEqual(other.items!);
                case ValueKind.Table:
                    // Tables compare by count first, so every key of this table being found in the
                    // other proves the key sets are equal.
                    if (table!.Count != other.table!.Count)
                        return false;
                    foreach (KeyValuePair<string, TOMLValue> pair in table)
                    {
                        if (!(other.table.TryGetValue(pair.Key, out TOMLValue otherValue) && pair.Value.Equals(otherValue)))
                            return false;
                    }
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Indicates whether the specified object represents the same value as this one.
        /// </summary>
        /// <param name="obj">The object to compare with the current instance.</param>
        /// <returns><see langword="true"/> if the specified object is a value equal to this one; otherwise, <see langword="false"/>.</returns>
        public override bool Equals(object? obj)
        {
            return obj is TOMLValue other && Equals(other);
        }

        /// <summary>
        /// Returns a hash code consistent with this value's equality rules.
        /// </summary>
        /// <returns>A hash code derived from the compared values.</returns>
        public override int GetHashCode()
        {
            // The kind is mixed in so that a String and an Other with the same text usually hash
            // differently, just as Equals treats them as different.
            int hash = (int)kind * 397;
            switch (kind)
            {
                case ValueKind.String:
                case ValueKind.Other:
                    return hash ^ StringComparer.Ordinal.GetHashCode(text ?? "");
                case ValueKind.Array:
                    foreach (TOMLValue item in items!)
                        hash = hash * 31 + item.GetHashCode();
                    return hash;
                case ValueKind.Table:
                    int sum = 0;
                    // XOR makes the table hash ignore the order of entries, which agrees with
                    // Equals ignoring dictionary order.
                    foreach (KeyValuePair<string, TOMLValue> pair in table!)
                        sum ^= StringComparer.Ordinal.GetHashCode(pair.Key) * 31 + pair.Value.GetHashCode();
                    return hash ^ sum;
                default:
                    return hash;
            }
        }

        internal static TOMLValue NewTable()
            => Wrap(new Dictionary<string, TOMLValue>(StringComparer.Ordinal));

        internal static TOMLValue Wrap(Dictionary<string, TOMLValue> table)
        {
            return new TOMLValue() { kind = ValueKind.Table, table = table };
        }

        /// <summary>
        /// The table's own dictionary, for updating it in place, when this is
        /// a table.
        /// </summary>
        internal Dictionary<string, TOMLValue>? MutableTable
        {
            // This exposes the live dictionary, so any change here also changes the Table view and
            // the value's hash.
            get { return kind == ValueKind.Table ? table : null; }
        }

        private static Dictionary<string, object> PlainTable(Dictionary<string, TOMLValue> table)
        {
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, TOMLValue> pair in table)
                result[pair.Key] = pair.Value.PlainValue();
            return result;
        }

        private object PlainValue()
        {
            switch (kind)
            {
                case ValueKind.Array:
                    return items!.Select(item => item.PlainValue()).ToList();
                case ValueKind.Table:
                    return PlainTable(table!);
                default:
                    return text ?? "";
            }
        }
    }
}
