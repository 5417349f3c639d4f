using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelsaVel.Source.Service.ConnectionSources
{
    /// <summary>
    /// Merges connection records from several devices so none of them wins on its own.
    /// Known connections contribute the fields this device changed relative to the snapshot it last loaded,
    /// and connections nobody has seen before come through whole.
    /// </summary>
    internal static class ConnectionRecords
    {
        private sealed class MergeEntry
        {
            public MergeEntry(string key, Dictionary<string, object> record)
            {
                Key = key;
                Record = record;
            }

            public string Key { get; }
            public Dictionary<string, object> Record { get; }
        }

        private enum ValueKind
        {
            Number,
            String,
            Data,
            Date,
            Dictionary,
            List,
            Other
        }

        /// <summary>
        /// Shared and never written to; Applying reads it only, for connections the snapshot lacks.
        /// </summary>
        private static readonly Dictionary<string, object> EmptyRecord = new Dictionary<string, object>(StringComparer.Ordinal);

        /// <summary>
        /// Only a non-empty string ID counts; anything else makes the record anonymous and keyed by
        /// position.
        /// </summary>
        public static string Id(Dictionary<string, object> record)
        {
            object value;
            return record.TryGetValue("ID", out value) && value is string id && id.Length > 0 ? id : null;
        }

        /// <summary>The entries of values that the record lacks or holds with another value.</summary>
        public static Dictionary<string, object> Changes(Dictionary<string, object> record, Dictionary<string, object> values)
        {
            return values
                .Where(pair => !record.TryGetValue(pair.Key, out var current) || !ValuesEqual(current, pair.Value))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <summary>The values of the given keys, for the keys the record holds.</summary>
        public static Dictionary<string, object> Pick(Dictionary<string, object> record, IEnumerable<string> keys)
        {
            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var key in keys)
            {
                if (record.TryGetValue(key, out var value)) values[key] = value;
            }
            return values;
        }

        /// <summary>
        /// Two values are equal when they hold the same number, the same text, the same bytes, the same timestamp
        /// down to the tick or recursively end up equal. Exact numeric kinds are compared as decimals, other
        /// numbers as doubles; everything else is compared as .NET sees it.
        /// </summary>
        public static bool ValuesEqual(object lhs, object rhs)
        {
            // Null equals only null, so a missing key on one side matches a null on the other in
            // IsEqual.
            if (lhs == null || rhs == null)
            {
                return lhs == null && rhs == null;
            }

            ValueKind kind = KindOf(lhs);
            if (kind != KindOf(rhs))
            {
                return false;
            }

            switch (kind)
            {
                case ValueKind.Number:
                    return NumbersEqual(lhs, rhs);

                case ValueKind.String:
                    return string.Equals((string)lhs, (string)rhs, StringComparison.Ordinal);

                case ValueKind.Data:
                    return ((byte[])lhs).SequenceEqual((byte[])rhs);

                case ValueKind.Date:
                    // Compared in UTC so the same instant stored as local and as UTC time is
                    // equal.
                    return ((DateTime)lhs).ToUniversalTime() == ((DateTime)rhs).ToUniversalTime();

                case ValueKind.Dictionary:
                    return DictionariesEqual((IDictionary)lhs, (IDictionary)rhs);

                case ValueKind.List:
                    return ListsEqual((IList)lhs, (IList)rhs);

                default:
                    return lhs.Equals(rhs);
            }
        }

        /// <summary>
        /// Missing keys read as null, so a key present with a null value equals an absent key.
        /// </summary>
        public static bool IsEqual(
            Dictionary<string, object> lhs,
            Dictionary<string, object> rhs,
            ICollection<string> ignoring = null)
        {
            foreach (var entry in lhs)
            {
                if (ignoring != null && ignoring.Contains(entry.Key))
                {
                    continue;
                }

                rhs.TryGetValue(entry.Key, out var other);
                if (!ValuesEqual(entry.Value, other))
                {
                    return false;
                }
            }

            // Keys shared with lhs were checked in the first loop; only keys that exist on rhs
            // alone are left.
            foreach (var entry in rhs)
            {
                if (lhs.ContainsKey(entry.Key))
                {
                    continue;
                }

                if (ignoring != null && ignoring.Contains(entry.Key))
                {
                    continue;
                }

                if (!ValuesEqual(null, entry.Value))
                {
                    return false;
                }
            }

            return true;
        }

        public static bool IsEqual(
            IReadOnlyList<Dictionary<string, object>> lhs,
            IReadOnlyList<Dictionary<string, object>> rhs,
            ICollection<string> ignoring = null)
        {
            // Order matters: the same records in another order are unequal.
            if (lhs.Count != rhs.Count)
            {
                return false;
            }

            for (var i = 0; i < lhs.Count; i++)
            {
                if (!IsEqual(lhs[i], rhs[i], ignoring))
                {
                    return false;
                }
            }

            return true;
        }

        public static Dictionary<string, Dictionary<string, object>> Index(IEnumerable<Dictionary<string, object>> records)
        {
            var index = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            foreach (var record in records)
            {
                var id = Id(record);
                // The first record with an ID wins; later duplicates are not indexed.
                if (id != null && !index.ContainsKey(id))
                {
                    index[id] = record;
                }
            }

            return index;
        }

        /// <summary>
        /// Merges what this device changed with what the other devices changed, since all of them read
        /// the same snapshot in <paramref name="baseRecords"/> when they started.
        /// </summary>
        /// <remarks>
        /// <para>
        /// Records nobody changed keep the position the file has, records this device deleted leave it, and
        /// records others added keep the position and the relative order they have. When this device kept the
        /// order of the connections it shares with the snapshot, its own records are inserted into the file's
        /// order; otherwise its order wins and the rest is inserted after the records they followed.
        /// </para>
        /// <para>
        /// Records without an ID of their own are keyed by their position in the file.
        /// </para>
        /// </remarks>
        public static List<Dictionary<string, object>> Merge(
            IReadOnlyList<Dictionary<string, object>> baseRecords,
            IReadOnlyList<Dictionary<string, object>> mine,
            IReadOnlyList<Dictionary<string, object>> disk,
            ICollection<string> overlayKeys)
        {
            var baseIndex = Index(baseRecords);
            var mineIndex = Index(mine);
            var entries = new List<MergeEntry>();
            var handled = new HashSet<string>(StringComparer.Ordinal);

            for (var position = 0; position < disk.Count; position++)
            {
                var record = disk[position];
                var id = Id(record);

                // A record without an ID is kept from the file as it is, keyed "#" plus its
                // position, such as "#3".
                if (id == null)
                {
                    entries.Add(new MergeEntry(PositionKey(position), Copy(record)));
                    continue;
                }

                // A duplicate is dropped only when this device deleted the connection; otherwise
                // it stays under its position key.
                if (handled.Contains(id))
                {
                    // A duplicate of a connection already taken; keep it as found.
                    if (mineIndex.ContainsKey(id) || !baseIndex.ContainsKey(id))
                    {
                        entries.Add(new MergeEntry(PositionKey(position), Copy(record)));
                    }
                    continue;
                }

                handled.Add(id);

                Dictionary<string, object> mineRecord;
                if (mineIndex.TryGetValue(id, out mineRecord))
                {
                    // This device has the connection, so the fields it changed win.
                    var baseRecord = baseIndex.TryGetValue(id, out var snapshot) ? snapshot : EmptyRecord;
                    // Without a snapshot record, every field this device holds counts as changed.
                    entries.Add(new MergeEntry(id, Applying(baseRecord, mineRecord, record, overlayKeys)));
                }
                else if (!baseIndex.ContainsKey(id))
                {
                    // Added by another device since this one started.
                    entries.Add(new MergeEntry(id, Copy(record)));
                }
                // Deleted on this device, so it stays gone.
            }

            // Connections this device has that the file no longer has or never had; they are put
            // back unless only overlay keys differ from the snapshot.
            var overlay = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
            foreach (var record in mine)
            {
                var id = Id(record);
                if (id == null || handled.Contains(id))
                {
                    continue;
                }

                // A connection missing from the snapshot was added here and is always put back.
                if (baseIndex.TryGetValue(id, out var snapshot) && IsEqual(snapshot, record, overlayKeys))
                {
                    // Unchanged here apart from overlay keys, so its removal from the file stands.
                    continue;
                }

                // Overlay keys are removed so the record put back carries only stored fields.
                overlay[id] = Without(record, overlayKeys);
            }

            var devices = FirstOccurrences(mine);
            var existing = FirstOccurrences(baseRecords);

            // When this device kept the relative order of the connections it shares with the snapshot, the
            // file's order stays and its own records are inserted after the ones they follow.
            var mineMoved = new HashSet<string>(existing, StringComparer.Ordinal);
            mineMoved.IntersectWith(devices);
            var baseOrder = existing.Where(mineMoved.Contains);
            var mineOrder = devices.Where(mineMoved.Contains);

            List<MergeEntry> ordered;
            if (baseOrder.SequenceEqual(mineOrder, StringComparer.Ordinal))
            {
                ordered = new List<MergeEntry>(entries);
                foreach (var id in devices)
                {
                    if (!overlay.TryGetValue(id, out var record))
                    {
                        continue;
                    }

                    var index = 0;
                    // Inserts after the nearest earlier connection in this device's order that is
                    // already placed, or at the front when none is.
                    for (var previous = devices.IndexOf(id) - 1; previous >= 0; previous--)
                    {
                        var previousKey = devices[previous];
                        var found = ordered.FindIndex(item => item.Key == previousKey);
                        if (found >= 0)
                        {
                            index = found + 1;
                            break;
                        }
                    }
                    ordered.Insert(index, new MergeEntry(id, record));
                }
            }
            else
            {
                ordered = new List<MergeEntry>();
                foreach (var id in devices)
                {
                    // Only the first entry with this key is taken; position-keyed entries never
                    // match an ID and are placed in the next loop.
                    var entry = entries.Find(candidate => candidate.Key == id);
                    if (entry != null)
                    {
                        ordered.Add(entry);
                    }
                    else if (overlay.TryGetValue(id, out var record))
                    {
                        ordered.Add(new MergeEntry(id, record));
                    }
                }

                var withPosition = new HashSet<string>(ordered.Select(item => item.Key), StringComparer.Ordinal);
                // Everything not yet placed, such as records added elsewhere and anonymous ones,
                // follows the nearest earlier file entry that is already placed, which keeps their
                // relative order.
                for (var i = 0; i < entries.Count; i++)
                {
                    var entry = entries[i];
                    if (withPosition.Contains(entry.Key))
                    {
                        continue;
                    }

                    var index = 0;
                    for (var previous = i - 1; previous >= 0; previous--)
                    {
                        var previousKey = entries[previous].Key;
                        var found = ordered.FindIndex(candidate => candidate.Key == previousKey);
                        if (found >= 0)
                        {
                            index = found + 1;
                            break;
                        }
                    }
                    ordered.Insert(index, entry);
                }
            }

            return ordered.Select(item => item.Record).ToList();
        }

        // Fields this device changed relative to the snapshot are applied over the record on disk.
        private static Dictionary<string, object> Applying(
            Dictionary<string, object> baseRecord,
            Dictionary<string, object> mine,
            Dictionary<string, object> disk,
            ICollection<string> ignoring)
        {
            var merged = Copy(disk);
            // Only keys in the snapshot or on this device are looked at; fields only the file has
            // are kept as the file has them.
            var keys = baseRecord.Keys.Union(mine.Keys, StringComparer.Ordinal);
            foreach (var key in keys)
            {
                if (ignoring.Contains(key))
                {
                    continue;
                }

                baseRecord.TryGetValue(key, out var snapshot);
                mine.TryGetValue(key, out var local);
                if (ValuesEqual(snapshot, local))
                {
                    continue;
                }

                // A field this device cleared or removed is removed from the merged record.
                if (local != null)
                {
                    merged[key] = local;
                }
                else
                {
                    merged.Remove(key);
                }
            }

            return merged;
        }

        private static List<string> FirstOccurrences(IEnumerable<Dictionary<string, object>> records)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var record in records)
            {
                var id = Id(record);
                if (id != null && seen.Add(id))
                {
                    order.Add(id);
                }
            }

            return order;
        }

        /// <summary>
        /// The merge key of a record without an ID of its own, taken from its position in the file.
        /// </summary>
        private static string PositionKey(int position)
        {
            return "#" + position.ToString(CultureInfo.InvariantCulture);
        }

        private static Dictionary<string, object> Copy(Dictionary<string, object> record)
        {
            return new Dictionary<string, object>(record, StringComparer.Ordinal);
        }

        private static Dictionary<string, object> Without(Dictionary<string, object> record, ICollection<string> keys)
        {
            var copy = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var entry in record)
            {
                if (!keys.Contains(entry.Key))
                {
                    copy[entry.Key] = entry.Value;
                }
            }

            return copy;
        }

        /// <summary>
        /// The key of an overlay entry: the source it came from, then the connection ID.
        /// </summary>
        public static string OverlayKey(string sourceID, string id)
        {
            // Source IDs must not contain a slash, since Overlay splits the key at the first one.
            return sourceID + "/" + id;
        }

        public static Dictionary<string, Dictionary<string, object>> Overlay(
            IReadOnlyDictionary<string, Dictionary<string, object>> overlay,
            IReadOnlyDictionary<string, Dictionary<string, object>> entries,
            ICollection<string> loadedSourceIDs,
            ICollection<string> knownSourceIDs)
        {
            var merged = new Dictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);

            // Entries of sources that are known but were not loaded this time are kept; a key without a slash
            // is taken whole as its source.
            foreach (var entry in overlay)
            {
                var slash = entry.Key.IndexOf('/');
                var sourceID = slash >= 0 ? entry.Key.Substring(0, slash) : entry.Key;
                // Entries of loaded sources are dropped here and come back only through entries,
                // so their removals take effect.
                if (knownSourceIDs.Contains(sourceID) && !loadedSourceIDs.Contains(sourceID))
                {
                    merged[entry.Key] = Copy(entry.Value);
                }
            }

            // Entries given now replace any kept entry under the same key.
            foreach (var entry in entries)
            {
                merged[entry.Key] = Copy(entry.Value);
            }

            return merged;
        }

        private static ValueKind KindOf(object value)
        {
            // Booleans count as exact numbers, so true equals 1 and false equals 0.
            if (IsExactNumber(value) || value is float || value is double)
            {
                return ValueKind.Number;
            }
            if (value is string)
            {
                return ValueKind.String;
            }
            if (value is byte[])
            {
                return ValueKind.Data;
            }
            if (value is DateTime)
            {
                return ValueKind.Date;
            }
            if (value is IDictionary)
            {
                return ValueKind.Dictionary;
            }
            if (value is IList)
            {
                return ValueKind.List;
            }

            return ValueKind.Other;
        }

        private static bool IsExactNumber(object value)
        {
            return value is bool || value is sbyte || value is byte || value is short || value is ushort
                || value is int || value is uint || value is long || value is ulong || value is decimal;
        }

        private static bool NumbersEqual(object lhs, object rhs)
        {
            // With any float or double present both sides become doubles, so 1 and 1.0 are equal;
            // NaN equals NaN because double.Equals is used.
            if (!IsExactNumber(lhs) || !IsExactNumber(rhs))
            {
                return Convert.ToDouble(lhs, CultureInfo.InvariantCulture)
                    .Equals(Convert.ToDouble(rhs, CultureInfo.InvariantCulture));
            }

            return Convert.ToDecimal(lhs, CultureInfo.InvariantCulture).Equals(Convert.ToDecimal(rhs, CultureInfo.InvariantCulture));
        }

        private static bool DictionariesEqual(IDictionary lhs, IDictionary rhs)
        {
            if (lhs.Count != rhs.Count)
            {
                return false;
            }

            foreach (DictionaryEntry entry in lhs)
            {
                // Keys are matched by the rhs dictionary's own comparer, while values are compared
                // recursively.
                if (!rhs.Contains(entry.Key))
                {
                    return false;
                }

                if (!ValuesEqual(entry.Value, rhs[entry.Key]))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool ListsEqual(IList lhs, IList rhs)
        {
            if (lhs.Count != rhs.Count)
            {
                return false;
            }

            for (var i = 0; i < lhs.Count; i++)
            {
                if (!ValuesEqual(lhs[i], rhs[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
