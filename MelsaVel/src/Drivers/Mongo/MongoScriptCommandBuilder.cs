/*
 * Builds MongoDB command documents as JSON text by joining string fragments. Filter, update, key
 * and pipeline arguments arrive as JSON text and are inserted verbatim. Only collection and index
 * names are quoted through MongoScriptJson.JsonString. Loose option dictionaries become fields
 * through AppendPassThrough and JsonText, which drop keys that are absent, null or of a type they
 * cannot render. The find and aggregate builders read the typed MongoScriptCursorOptions instead.
 * BulkOperation reads one bulk-write entry and routes it back through Update or Delete, so single
 * writes and bulk writes share one statement shape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace MelsaVel.Source.Drivers.Mongo
{
    internal static class MongoScriptCommandBuilder
    {
        /// <summary>
        /// Wraps one update statement in a one-element updates array, and upsert is false unless
        /// the option holds a real boolean true. Example: multi true with no options gives
        /// {"update": "c", "updates": [{"q": F, "u": U, "multi": true, "upsert": false}]}.
        /// </summary>
        internal static string Update(string collection, string filter, string update, bool multi, IReadOnlyDictionary<string, object?> options)
        {
            List<string> fields = new()
            {
                "\"q\": " + filter,
                "\"u\": " + update,
                "\"multi\": " + JsonBoolean(multi),
                "\"upsert\": " + JsonBoolean(BooleanOption(options, "upsert"))
            };

            // Pass-through keys follow the fixed fields in the order listed, and each one is
            // written only when it is present and JsonText can render its value.
            AppendPassThrough(fields, options, "arrayFilters", "hint", "collation");
            return "{\"update\": " + MongoScriptJson.JsonString(collection) + ", \"updates\": [{" + string.Join(", ", fields) + "}]}";
        }

        internal static string Delete(string collection, string filter, bool multi, IReadOnlyDictionary<string, object?> options)
        {
            // A limit of 0 deletes every match and 1 deletes at most one, so multi false maps to
            // "1".
            List<string> fields = new() { "\"q\": " + filter, "\"limit\": " + (multi ? "0" : "1") };
            AppendPassThrough(fields, options, "hint", "collation");
            return "{\"delete\": " + MongoScriptJson.JsonString(collection) + ", \"deletes\": [{" + string.Join(", ", fields) + "}]}";
        }

        /// <summary>
        /// Remove takes precedence over update. When remove is false and update is null, no write
        /// field is added, so the command carries only the query and the pass-through options.
        /// </summary>
        internal static string FindAndModify(string collection, string filter, string? update, bool remove, IReadOnlyDictionary<string, object?> options)
        {
            List<string> fields = new()
            {
                "\"findAndModify\": " + MongoScriptJson.JsonString(collection),
                "\"query\": " + filter
            };

            if (remove)
            {
                fields.Add("\"remove\": true");
            }
            else if (update != null)
            {
                fields.Add("\"update\": " + update);
                // ReturnsUpdatedDocument resolves "new" from returnNewDocument, returnDocument or
                // new, in that order.
                fields.Add("\"new\": " + JsonBoolean(ReturnsUpdatedDocument(options)));
                fields.Add("\"upsert\": " + JsonBoolean(BooleanOption(options, "upsert")));
            }

            AppendPassThrough(fields, options, "sort", "arrayFilters", "hint", "collation");

            // The "projection" option is written under the command's "fields" name.
            // AppendPassThrough always keeps the option key, which is why this option is handled
            // separately.
            if (options.TryGetValue("projection", out object? projection))
            {
                string? text = JsonText(projection);

                if (text != null)
                {
                    fields.Add("\"fields\": " + text);
                }
            }

            return "{" + string.Join(", ", fields) + "}";
        }

        /// <summary>
        /// The index name comes from a non-empty "name" option or is derived from the key document
        /// by IndexName.
        /// </summary>
        internal static string CreateIndex(string collection, string keys, IReadOnlyDictionary<string, object?> options)
        {
            List<string> fields = new()
            {
                "\"key\": " + keys,
                "\"name\": " + MongoScriptJson.JsonString(IndexName(keys, options))
            };

            AppendPassThrough(fields, options, "unique", "sparse", "expireAfterSeconds", "partialFilterExpression", "collation", "background", "hidden", "weights", "default_language");
            return "{\"createIndexes\": " + MongoScriptJson.JsonString(collection) + ", \"indexes\": [{" + string.Join(", ", fields) + "}]}";
        }

        /// <summary>
        /// The limit field is always written with the value from options.EffectiveLimit(ceiling).
        /// Sort, projection, hint and collation are inserted as raw JSON text.
        /// </summary>
        internal static string Find(string collection, string filter, MongoScriptCursorOptions options, long ceiling)
        {
            List<string> fields = new()
            {
                "\"find\": " + MongoScriptJson.JsonString(collection),
                "\"filter\": " + filter,
                "\"limit\": " + options.EffectiveLimit(ceiling).ToString(CultureInfo.InvariantCulture)
            };

            if (options.Sort != null)
            {
                fields.Add("\"sort\": " + options.Sort);
            }

            if (options.Projection != null)
            {
                fields.Add("\"projection\": " + options.Projection);
            }

            // A skip of zero or less is left out, not written as a number.
            if (options.Skip != null && options.Skip.Value > 0)
            {
                fields.Add("\"skip\": " + options.Skip.Value.ToString(CultureInfo.InvariantCulture));
            }

            if (options.Hint != null)
            {
                fields.Add("\"hint\": " + options.Hint);
            }

            if (options.Collation != null)
            {
                fields.Add("\"collation\": " + options.Collation);
            }

            if (options.BatchSize != null)
            {
                fields.Add("\"batchSize\": " + options.BatchSize.Value.ToString(CultureInfo.InvariantCulture));
            }

            if (options.MaxTimeMS != null)
            {
                fields.Add("\"maxTimeMS\": " + options.MaxTimeMS.Value.ToString(CultureInfo.InvariantCulture));
            }

            if (options.AllowDiskUse)
            {
                fields.Add("\"allowDiskUse\": true");
            }

            return "{" + string.Join(", ", fields) + "}";
        }

        /// <summary>
        /// The pipeline is passed through options.DecoratedPipeline before insertion. The empty
        /// cursor document asks the server to reply with a cursor.
        /// </summary>
        internal static string Aggregate(string collection, string pipeline, MongoScriptCursorOptions options)
        {
            List<string> fields = new()
            {
                "\"aggregate\": " + MongoScriptJson.JsonString(collection),
                "\"pipeline\": " + options.DecoratedPipeline(pipeline),
                "\"cursor\": {}"
            };

            if (options.Hint != null)
            {
                fields.Add("\"hint\": " + options.Hint);
            }

            if (options.Collation != null)
            {
                fields.Add("\"collation\": " + options.Collation);
            }

            if (options.AllowDiskUse)
            {
                fields.Add("\"allowDiskUse\": true");
            }

            if (options.MaxTimeMS != null)
            {
                fields.Add("\"maxTimeMS\": " + options.MaxTimeMS.Value.ToString(CultureInfo.InvariantCulture));
            }

            return "{" + string.Join(", ", fields) + "}";
        }

        /// <summary>
        /// Pairs a finished command document with the kind of write it performs.
        /// </summary>
        internal readonly struct BulkStatement
        {
            internal BulkStatement(BulkKind kind, string document)
            {
                Kind = kind;
                Document = document;
            }

            internal BulkKind Kind { get; }

            internal string Document { get; }
        }

        internal enum BulkKind
        {
            Insert,
            Update,
            Delete
        }

        /// <summary>
        /// Looks for insertOne first, then updateOne, updateMany and replaceOne, then deleteOne and
        /// deleteMany, and returns on the first member found. An entry with none of these throws. A
        /// missing document, filter or update becomes {}.
        /// </summary>
        internal static BulkStatement BulkOperation(string operation, string collection)
        {
            string? inserted = MongoScriptJson.Member(operation, "insertOne");

            if (inserted != null)
            {
                string document = MongoScriptJson.Member(inserted, "document") ?? "{}";
                return new BulkStatement(BulkKind.Insert, "{\"insert\": " + MongoScriptJson.JsonString(collection) + ", \"documents\": [" + document + "]}");
            }

            foreach (string name in new[] { "updateOne", "updateMany", "replaceOne" })
            {
                string? body = MongoScriptJson.Member(operation, name);

                if (body != null)
                {
                    string filter = MongoScriptJson.Member(body, "filter") ?? "{}";
                    // replaceOne takes its new document from "replacement" and is still emitted as
                    // an update statement. Only updateMany sets multi.
                    string replacementKey = name == "replaceOne" ? "replacement" : "update";
                    string changes = MongoScriptJson.Member(body, replacementKey) ?? "{}";
                    // Options for update entries are read from the entry body through
                    // MongoScriptJson.Options.
                    return new BulkStatement(BulkKind.Update, Update(collection, filter, changes, name == "updateMany", MongoScriptJson.Options(body)));
                }
            }

            foreach (string name in new[] { "deleteOne", "deleteMany" })
            {
                string? body = MongoScriptJson.Member(operation, name);

                if (body != null)
                {
                    string filter = MongoScriptJson.Member(body, "filter") ?? "{}";
                    // Delete entries pass an empty option dictionary, so no hint or collation from
                    // the entry body reaches the command. deleteMany maps to limit 0.
                    return new BulkStatement(BulkKind.Delete, Delete(collection, filter, name == "deleteMany", new Dictionary<string, object?>()));
                }
            }

            throw new MongoScriptException(MongoScriptText.UnsupportedBulkOperation(operation));
        }

        /// <summary>
        /// A non-empty string "name" option wins. Otherwise each key member becomes key_direction
        /// and the parts are joined by underscores. Examples: {"a": 1, "b": -1} gives "a_1_b_-1",
        /// {"t": "text"} gives "t_text", and an empty key document gives "index".
        /// </summary>
        internal static string IndexName(string keys, IReadOnlyDictionary<string, object?> options)
        {
            if (options.TryGetValue("name", out object? configured))
            {
                string? name = StringOption(configured);

                if (name != null && name.Length > 0)
                {
                    return name;
                }
            }

            List<string> parts = new();

            foreach (MongoScriptJson.MemberValue member in MongoScriptJson.Members(keys))
            {
                parts.Add(member.Key + "_" + Direction(member.Value));
            }

            return parts.Count == 0 ? "index" : string.Join("_", parts);
        }

        /// <summary>
        /// Integers are printed back in invariant form, so " +1 " becomes "1". Quoted strings lose
        /// their outer quotes without unescaping. Other values are parsed and converted by
        /// MongoScriptJson.Numeric, and when that yields nothing or parsing fails the direction is
        /// "1".
        /// </summary>
        private static string Direction(string valueJson)
        {
            string text = valueJson.Trim(' ', '\t');

            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer))
            {
                return integer.ToString(CultureInfo.InvariantCulture);
            }

            // A lone quote character passes both the StartsWith and EndsWith checks, so the length
            // check keeps Substring from receiving a negative length.
            if (text.StartsWith("\"", StringComparison.Ordinal) && text.EndsWith("\"", StringComparison.Ordinal) && text.Length >= 2)
            {
                return text.Substring(1, text.Length - 2);
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(text);
                return MongoScriptJson.Numeric(document.RootElement)?.ToString(CultureInfo.InvariantCulture) ?? "1";
            }
            catch (JsonException)
            {
                return "1";
            }
        }

        /// <summary>
        /// Precedence runs as follows. A boolean returnNewDocument decides first. Otherwise a
        /// string returnDocument decides, and it counts as true only when it equals "after"
        /// ignoring case. Otherwise a boolean "new" decides, and the result is false when none
        /// applies. Example: returnNewDocument false together with returnDocument "after" gives
        /// false.
        /// </summary>
        private static bool ReturnsUpdatedDocument(IReadOnlyDictionary<string, object?> options)
        {
            if (TryBooleanOption(options, "returnNewDocument", out bool first))
            {
                return first;
            }

            if (options.TryGetValue("returnDocument", out object? document))
            {
                string? text = StringOption(document);

                if (text != null)
                {
                    return string.Equals(text, "after", StringComparison.OrdinalIgnoreCase);
                }
            }

            return TryBooleanOption(options, "new", out bool second) && second;
        }

        /// <summary>
        /// Appends "key": json for each listed key that is present and renders to non-null text,
        /// keeping the key name unchanged.
        /// </summary>
        private static void AppendPassThrough(List<string> fields, IReadOnlyDictionary<string, object?> options, params string[] keys)
        {
            foreach (string key in keys)
            {
                if (!options.TryGetValue(key, out object? value))
                {
                    continue;
                }

                string? text = JsonText(value);

                if (text != null)
                {
                    fields.Add("\"" + key + "\": " + text);
                }
            }
        }

        /// <summary>
        /// Renders an option value as JSON text, where null means the field is omitted. JsonElement
        /// strings are re-quoted, and other non-null elements such as numbers, objects and arrays
        /// are copied as raw text. CLR numbers use invariant formatting. Dictionaries, lists and
        /// arrays are serialized with default System.Text.Json settings, and a
        /// NotSupportedException gives null. Any other type also gives null.
        /// </summary>
        private static string? JsonText(object? value)
        {
            switch (value)
            {
                case null:
                    return null;
                case JsonElement element:
                    switch (element.ValueKind)
                    {
                        case JsonValueKind.Undefined:
                        case JsonValueKind.Null:
                            return null;
                        case JsonValueKind.True:
                            return "true";
                        case JsonValueKind.False:
                            return "false";
                        case JsonValueKind.String:
                            return MongoScriptJson.JsonString(element.GetString() ?? string.Empty);
                        default:
                            return element.GetRawText();
                    }
                case JsonDocument document:
                    return JsonText(document.RootElement);
                case bool truth:
                    return JsonBoolean(truth);
                case string text:
                    return MongoScriptJson.JsonString(text);
            }

            if (IsNumber(value))
            {
                // Invariant culture keeps the decimal separator as a dot whatever the process
                // culture is.
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            }

            if (value is System.Collections.IDictionary || value is System.Collections.IList || value.GetType().IsArray)
            {
                try
                {
                    return JsonSerializer.Serialize(value, value.GetType(), (JsonSerializerOptions)null);
                }
                catch (NotSupportedException)
                {
                    return null;
                }
            }

            return null;
        }

        private static bool BooleanOption(IReadOnlyDictionary<string, object?> options, string key)
        {
            return TryBooleanOption(options, key, out bool value) && value;
        }

        /// <summary>
        /// Reports success only for a CLR bool or a JsonElement true or false. Strings such as
        /// "true" and numbers are rejected, and value stays false.
        /// </summary>
        private static bool TryBooleanOption(IReadOnlyDictionary<string, object?> options, string key, out bool value)
        {
            value = false;

            if (!options.TryGetValue(key, out object? raw) || raw == null)
            {
                return false;
            }

            if (raw is bool truth)
            {
                value = truth;
                return true;
            }

            if (raw is JsonElement element && (element.ValueKind == JsonValueKind.True || element.ValueKind == JsonValueKind.False))
            {
                value = element.GetBoolean();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts a CLR string or a JsonElement string and returns null for anything else.
        /// </summary>
        private static string? StringOption(object? value)
        {
            if (value is string text)
            {
                return text;
            }

            return value is JsonElement element && element.ValueKind == JsonValueKind.String ? element.GetString() : null;
        }

        /// <summary>
        /// Only the built-in numeric primitives count here. Other numeric types fall through to the
        /// collection check or to null.
        /// </summary>
        private static bool IsNumber(object value)
        {
            return value is byte || value is sbyte || value is short || value is ushort || value is int || value is uint || value is long || value is ulong || value is float || value is double || value is decimal;
        }

        private static string JsonBoolean(bool value)
        {
            return value ? "true" : "false";
        }
    }
}
