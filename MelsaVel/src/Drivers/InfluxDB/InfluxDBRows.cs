/*
 * Turns InfluxDB result objects, each an ordered list of field name and value pairs, into a table.
 * The constructor walks every object once: it builds a dictionary for each row, records each
 * column's type from the first value seen for it, and merges column names into one ordered list.
 * InfluxDBValue supplies that type name from its kind and text.
 */
using System.Collections.Generic;

namespace MelsaVel.Source.Drivers.InfluxDB
{
    internal readonly struct InfluxDBValue
    {
        public InfluxDBValue(InfluxDBValueKind kind, string text)
        {
            Kind = kind;
            Text = text;
        }

        public InfluxDBValueKind Kind { get; }
        public string Text { get; }

        // Strings laid out like an RFC3339 date and time are reported as timestamps.
        public string TypeName
        {
            get
            {
                switch (Kind)
                {
                    case InfluxDBValueKind.String:
                        return LooksLikeTimestamp(Text) ? "Timestamp(ns)" : "Utf8";
                    case InfluxDBValueKind.Number:
                        // A decimal point or exponent anywhere marks a float, so "3" is Int64
                        // while "3.0" and "1e3" are Float64.
                        return Text.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 ? "Float64" : "Int64";
                    case InfluxDBValueKind.Bool:
                        return "Boolean";
                    default:
                        return "List";
                }
            }
        }

        // "YYYY-MM-DDTHH:MM:SS" is a 19-char fixed layout; validate the
        // separators and digits rather than calling DateTimeOffset.TryParse.
        private static bool LooksLikeTimestamp(string value)
        {
            // Only the first 19 characters are checked, so fractional seconds and any zone suffix
            // after them are accepted as they are.
            if (value.Length < 19) {
                return false;
            }

            for (var i = 0; i < 19; i++) {
                var c = value[i];
                switch (i) {
                    case 4:
                    case 7:
                        if (c != '-') return false;
                        break;
                    case 10:
                        if (c != 'T') return false;
                        break;
                    case 13:
                    case 16:
                        if (c != ':') return false;
                        break;
                    default:
                        if (c < '0' || c > '9') return false;
                        break;
                }
            }

            return true;
        }
    }

    internal sealed class InfluxDBRows
    {
        /// <summary>
        /// An empty result has no columns, types or rows.
        /// </summary>
        public InfluxDBRows()
        {
        }

        public InfluxDBRows(List<List<KeyValuePair<string, InfluxDBValue>>> objects)
        {
            var uniqueColumns = new HashSet<string>();
            Rows.Capacity = objects.Count;
            foreach (var objectFields in objects) {
                var values = new Dictionary<string, InfluxDBValue>(objectFields.Count);
                for (var i = 0; i < objectFields.Count; i++) {
                    var key = objectFields[i].Key;
                    var value = objectFields[i].Value;
                    // A key repeated inside one object overwrites its earlier value in that row.
                    values[key] = value;
                    // A column's type comes from the first row that has it; a later value of
                    // another kind leaves it unchanged.
                    if (!Types.ContainsKey(key)) {
                        Types[key] = value.TypeName;
                    }

                    // A new column goes before the next already known column of the same object,
                    // else it is appended
                    if (uniqueColumns.Add(key)) {
                        // Example: a first object [a, c] appends both, giving [a, c]; a second
                        // object [a, b, c] finds c as the next known key and inserts b before it,
                        // giving [a, b, c]; an object [d] has no known later key, so d is
                        // appended.
                        string nextKey = null;
                        for (var j = i + 1; j < objectFields.Count; j++) {
                            if (uniqueColumns.Contains(objectFields[j].Key)) {
                                nextKey = objectFields[j].Key;
                                break;
                            }
                        }

                        // A found nextKey is always already in Columns, because every key added to
                        // uniqueColumns is placed in Columns before the next field is read.
                        var nextIndex = nextKey == null ? -1 : Columns.IndexOf(nextKey);
                        if (nextIndex >= 0) {
                            Columns.Insert(nextIndex, key);
                        }
                        else {
                            Columns.Add(key);
                        }
                    }
                }

                Rows.Add(values);
            }
        }

        public List<string> Columns { get; } = new List<string>();
        public Dictionary<string, string> Types { get; } = new Dictionary<string, string>();
        public List<Dictionary<string, InfluxDBValue>> Rows { get; } = new List<Dictionary<string, InfluxDBValue>>();
    }
}
