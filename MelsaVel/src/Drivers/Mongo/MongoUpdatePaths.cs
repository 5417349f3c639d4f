/*
 * Turns a changed field value into MongoDB $set and $unset entries. When the previous value is
 * known and both the old and new values are plain objects or arrays, it walks them together and
 * emits dotted paths only for the parts that changed. Otherwise it sets the whole field. Set
 * entries are appended as "path": json fragments and unset entries as bare paths, both into lists
 * owned by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Drivers.Mongo
{
    internal static class MongoUpdatePaths
    {
        /// <summary>
        /// Allows nesting up to 512 levels, which is deeper than the parser's default depth of 64.
        /// </summary>
        private static readonly JsonDocumentOptions Options = new() { MaxDepth = 512 };

        /// <summary>
        /// Without a baseline, for a field name that cannot be dotted, or when diffing is refused,
        /// the whole value is set. Example: field "a", baseline {"x":1,"y":2} and value
        /// {"x":1,"z":3} give a set of "a.z": 3 and an unset of "a.y".
        /// </summary>
        internal static void Add(string field, string? baseline, string value, List<string> sets, List<string> unsets)
        {
            if (baseline != null && Addressable(field) && TryDiff(field, baseline, value, sets, unsets))
            {
                return;
            }

            sets.Add(StringUtils.JsonDoubleQuote(field) + ": " + value);
        }

        /// <summary>
        /// Returns false when either text fails to parse or either root is a scalar or an all-$
        /// operator object, leaving the caller to set the whole value.
        /// </summary>
        private static bool TryDiff(string field, string baseline, string value, List<string> sets, List<string> unsets)
        {
            try
            {
                using var before = JsonDocument.Parse(baseline, Options);
                using var after = JsonDocument.Parse(value, Options);

                if (!IsContainer(before.RootElement) || !IsContainer(after.RootElement))
                {
                    return false;
                }

                Compare(field, before.RootElement, after.RootElement, sets, unsets);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Equal subtrees emit nothing. Objects with unique, addressable keys are diffed key by
        /// key, and arrays of equal length are diffed index by index. Anything else, including a
        /// change of kind or array length, sets the whole value at path.
        /// </summary>
        private static void Compare(string path, JsonElement before, JsonElement after, List<string> sets, List<string> unsets)
        {
            if (Same(before, after))
            {
                return;
            }

            if (before.ValueKind == JsonValueKind.Object && after.ValueKind == JsonValueKind.Object && IsContainer(before) && IsContainer(after))
            {
                List<string> beforeKeys = before.EnumerateObject().Select(member => member.Name).ToList();
                List<string> afterKeys = after.EnumerateObject().Select(member => member.Name).ToList();

                // Duplicate keys, or keys containing '$', '.' or NUL, cannot be written as dotted
                // paths, so the object falls through to a whole-value set.
                if (beforeKeys.Concat(afterKeys).All(Addressable) && beforeKeys.Distinct(StringComparer.Ordinal).Count() == beforeKeys.Count && afterKeys.Distinct(StringComparer.Ordinal).Count() == afterKeys.Count)
                {
                    Dictionary<string, JsonElement> previous = before.EnumerateObject().ToDictionary(member => member.Name, member => member.Value, StringComparer.Ordinal);

                    foreach (JsonProperty member in after.EnumerateObject())
                    {
                        string child = path + "." + member.Name;

                        if (previous.TryGetValue(member.Name, out JsonElement old))
                        {
                            Compare(child, old, member.Value, sets, unsets);
                        }
                        else
                        {
                            sets.Add(StringUtils.JsonDoubleQuote(child) + ": " + member.Value.GetRawText());
                        }
                    }

                    HashSet<string> kept = new(afterKeys, StringComparer.Ordinal);
                    // Keys present before but missing after become unset paths such as "a.y".
                    unsets.AddRange(beforeKeys.Where(key => !kept.Contains(key)).Select(key => path + "." + key));
                    return;
                }
            }
            else if (before.ValueKind == JsonValueKind.Array && after.ValueKind == JsonValueKind.Array && before.GetArrayLength() == after.GetArrayLength())
            {
                // Array indexes become path segments, for example "tags.2", and the equal-length
                // check guarantees that old[index] exists.
                List<JsonElement> old = before.EnumerateArray().ToList();
                int index = 0;

                foreach (JsonElement item in after.EnumerateArray())
                {
                    Compare(path + "." + index, old[index], item, sets, unsets);
                    index++;
                }

                return;
            }

            sets.Add(StringUtils.JsonDoubleQuote(path) + ": " + after.GetRawText());
        }

        /// <summary>
        /// An object whose keys all start with '$' is treated as a single value, not a container.
        /// An empty object and any array still count as containers.
        /// </summary>
        private static bool IsContainer(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    List<string> keys = element.EnumerateObject().Select(member => member.Name).ToList();
                    return keys.Count == 0 || !keys.All(key => key.StartsWith("$", StringComparison.Ordinal));
                case JsonValueKind.Array:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// A key can be used as a path segment only when it is non-empty, does not start with '$',
        /// and contains no '.' or NUL.
        /// </summary>
        private static bool Addressable(string key)
        {
            return key.Length > 0 && key[0] != '$' && key.IndexOf('.') < 0 && key.IndexOf('\0') < 0;
        }

        /// <summary>
        /// Two elements match when their kinds agree and TPJson.MinifyJsonString returns
        /// ordinal-equal text for both raw JSON values.
        /// </summary>
        private static bool Same(JsonElement a, JsonElement b)
        {
            return a.ValueKind == b.ValueKind && string.Equals(TPJson.MinifyJsonString(a.GetRawText()), TPJson.MinifyJsonString(b.GetRawText()), StringComparison.Ordinal);
        }
    }
}
