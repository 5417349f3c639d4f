/*
 * Holds immutable JSON values as a tree of typed nodes and converts them to and from compact UTF-8
 * text. Parsing walks a Utf8JsonReader token by token through ReadValue, which recurses into
 * arrays and objects. Object members keep their first-seen order, and a repeated key keeps its
 * last value. Writing goes through Utf8JsonWriter, can sort keys by ordinal, and formats doubles
 * by hand. Equality and hashing are structural and ignore object member order. JsonObjectBuilder
 * collects ordered members and produces a value through the lenient Object factory.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace MelsaVel.Source.MCP.Wire
{
    /// <summary>
    /// Immutable JSON document used by the MCP wire codecs.
    /// Parsing uses the System.Text.Json reader; serialization writes compact
    /// UTF-8 through a local encoder.
    /// </summary>
    public sealed class JsonValue : IEquatable<JsonValue>
    {
        /// <summary>
        /// InvalidJsonMessage covers every grammar or structure failure while parsing;
        /// CannotDecodeMessage is used only when a well-formed number cannot become a finite
        /// double.
        /// </summary>
        internal const string InvalidJsonMessage = "The given data was not valid JSON.";
        internal const string CannotDecodeMessage = "Cannot decode JsonValue";
        /// <summary>
        /// Passed to the reader as MaxDepth; deeper nesting makes the reader throw, which ParseCore
        /// turns into the invalid-JSON error. It also bounds how deep ReadValue can recurse.
        /// </summary>
        const int MaxParseDepth = 512;
        /// <summary>
        /// Used only by Indent, as the depth limit when compact output is parsed again before
        /// pretty-printing.
        /// </summary>
        const int MaxWriteDepth = 1000;
        /// <summary>
        /// Exactly 2^63. long.MaxValue converted to double rounds up to this value, so
        /// TryGetIntegral uses it as a strict upper bound.
        /// </summary>
        const double TwoPow63 = 9223372036854775808d;

        /// <summary>
        /// Shared singletons: Null, the Bool factory, the implicit bool conversion and the parser
        /// all return them, so the reference check in Equals often settles the comparison early.
        /// </summary>
        static readonly JsonValue NullInstance = new JsonValue(JsonValueType.Null);
        static readonly JsonValue TrueInstance = new JsonValue(true);
        static readonly JsonValue FalseInstance = new JsonValue(false);

        /// <summary>
        /// Only the payload field that matches type is assigned; the others keep their defaults,
        /// and every accessor checks type before reading one.
        /// </summary>
        readonly JsonValueType type;
        readonly bool boolPayload;
        readonly long intPayload;
        readonly double doublePayload;
        readonly string stringPayload;
        readonly ReadOnlyCollection<JsonValue> arrayPayload;
        /// <summary>
        /// objectMembers keeps member order for writing, hashing and plain-object conversion;
        /// objectPayload holds the same pairs keyed by ordinal string for lookup and equality.
        /// FromOrderedMembers builds both from one deduplicated list, so they always agree.
        /// </summary>
        readonly ReadOnlyCollection<KeyValuePair<string, JsonValue>> objectMembers;
        readonly ReadOnlyDictionary<string, JsonValue> objectPayload;

        JsonValue(JsonValueType type)
        {
            this.type = type;
        }

        JsonValue(bool value)
        {
            this.type = JsonValueType.Bool;
            this.boolPayload = value;
        }

        JsonValue(long value)
        {
            this.type = JsonValueType.Int;
            this.intPayload = value;
        }

        JsonValue(double value)
        {
            this.type = JsonValueType.Double;
            this.doublePayload = value;
        }

        JsonValue(string value)
        {
            this.type = JsonValueType.String;
            this.stringPayload = value;
        }

        /// <summary>
        /// Wraps the list without copying it; every caller passes a list it has just built and
        /// holds no other reference to.
        /// </summary>
        JsonValue(List<JsonValue> items)
        {
            this.type = JsonValueType.Array;
            arrayPayload = new ReadOnlyCollection<JsonValue>(items);
        }

        JsonValue(List<KeyValuePair<string, JsonValue>> members, Dictionary<string, JsonValue> lookup)
        {
            this.type = JsonValueType.Object;
            objectMembers = new ReadOnlyCollection<KeyValuePair<string, JsonValue>>(members);
            objectPayload = new ReadOnlyDictionary<string, JsonValue>(lookup);
        }

        public static JsonValue Null => NullInstance;
        public static JsonValue Bool(bool value) => value ? TrueInstance : FalseInstance;
        public static JsonValue Int(long value) => new JsonValue(value);
        public static JsonValue Double(double value) => new JsonValue(value);
        /// <summary>
        /// Unlike the implicit string conversion, which maps null to Null, this factory rejects
        /// null.
        /// </summary>
        public static JsonValue String(string value)
        {
            if (value == null) throw new ArgumentNullException("value");
            return new JsonValue(value);
        }

        public static JsonValue Array(params JsonValue[] items)
        {
            if (items == null) throw new ArgumentNullException("items");
            return Array((IEnumerable<JsonValue>)items);
        }

        /// <summary>
        /// Enumerates the source once into a new list; null elements become the Null singleton, so
        /// an array never holds a C# null.
        /// </summary>
        public static JsonValue Array(IEnumerable<JsonValue> items)
        {
            if (items == null) throw new ArgumentNullException("items");
            var list = new List<JsonValue>();
            foreach (var item in items) list.Add(item ?? NullInstance);
            return new JsonValue(list);
        }

        /// <summary>
        /// The tuple form is strict: a repeated key throws ArgumentException. A null member value
        /// becomes Null.
        /// </summary>
        public static JsonValue Object(params (string, JsonValue)[] members)
        {
            if (members == null) throw new ArgumentNullException("members");
            var ordered = new List<KeyValuePair<string, JsonValue>>(members.Length);
            foreach (var member in members) ordered.Add(new KeyValuePair<string, JsonValue>(member.Item1, member.Item2));
            return CreateObject(ordered, true);
        }

        /// <summary>
        /// The enumerable form is lenient: a repeated key replaces the earlier value, and the last
        /// value wins.
        /// </summary>
        public static JsonValue Object(IEnumerable<KeyValuePair<string, JsonValue>> members)
        {
            if (members == null) throw new ArgumentNullException("members");
            return CreateObject(members, false);
        }

        /// <summary>
        /// positions maps each key to its index in ordered, so a repeat in lenient mode overwrites
        /// in place. For example, ("a",1),("b",2),("a",3) gives a:3 then b:2. A null key throws in
        /// either mode.
        /// </summary>
        static JsonValue CreateObject(IEnumerable<KeyValuePair<string, JsonValue>> members, bool throwOnDuplicate)
        {
            var ordered = new List<KeyValuePair<string, JsonValue>>();
            var positions = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var member in members)
            {
                if (member.Key == null) throw new ArgumentNullException("members", "JSON object keys cannot be null.");
                var normalized = new KeyValuePair<string, JsonValue>(
                    member.Key, member.Value ?? NullInstance);
                int position;
                if (positions.TryGetValue(member.Key, out position))
                {
                    if (throwOnDuplicate)
                        throw new ArgumentException(
                            "Dictionary literal contains duplicate keys: \"" + member.Key + "\"", "members");
                    ordered[position] = normalized;
                }
                else
                {
                    positions[member.Key] = ordered.Count;
                    ordered.Add(normalized);
                }
            }
            return FromOrderedMembers(ordered);
        }

        /// <summary>
        /// The input is already deduplicated, so the ordinal lookup has exactly one entry per
        /// member.
        /// </summary>
        static JsonValue FromOrderedMembers(List<KeyValuePair<string, JsonValue>> members)
        {
            var lookup = new Dictionary<string, JsonValue>(members.Count, StringComparer.Ordinal);
            foreach (var member in members) lookup[member.Key] = member.Value;
            return new JsonValue(members, lookup);
        }

        /// <summary>
        /// null becomes the JSON Null value here instead of throwing.
        /// </summary>
        public static implicit operator JsonValue(string value) => value == null ? NullInstance : new JsonValue(value);
        public static implicit operator JsonValue(long value) => new JsonValue(value);
        /// <summary>
        /// int widens to long, so a plain literal such as 5 becomes an Int value.
        /// </summary>
        public static implicit operator JsonValue(int value) => new JsonValue((long)value);
        public static implicit operator JsonValue(double value) => new JsonValue(value);
        public static implicit operator JsonValue(bool value) => value ? TrueInstance : FalseInstance;

        public JsonValueType Type => type;
        public bool IsNull => type == JsonValueType.Null;
        /// <summary>
        /// Each typed accessor returns null when the kind differs; there is no conversion, so the
        /// string "5" has no IntValue.
        /// </summary>
        public string StringValue => type == JsonValueType.String ? stringPayload : null;
        public long? IntValue => type == JsonValueType.Int ? (long?)intPayload : null;
        public bool? BoolValue => type == JsonValueType.Bool ? (bool?)boolPayload : null;

        /// <summary>Int widens exactly to Double; Double keeps its stored binary bits.</summary>
        public double? DoubleValue
        {
            get
            {
                // Both numeric kinds answer here, so callers can read an Int as a double; every
                // other kind gives null.
                switch (type)
                {
                    case JsonValueType.Int: return intPayload;
                    case JsonValueType.Double: return doublePayload;
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Each of these is null unless the value has the matching kind.
        /// </summary>
        public IReadOnlyList<JsonValue> ArrayValue => arrayPayload;
        public IReadOnlyList<KeyValuePair<string, JsonValue>> ObjectMembers => objectMembers;
        public IReadOnlyDictionary<string, JsonValue> ObjectValue => objectPayload;

        public JsonValue this[string key]
        {
            get
            {
                // Returns C# null, not JsonValue.Null, for a non-object, a null key or a missing
                // key. A member that holds JSON null returns the Null singleton, so callers can
                // tell an absent member from a null one.
                if (objectPayload == null || key == null) return null;
                JsonValue value;
                return objectPayload.TryGetValue(key, out value) ? value : null;
            }
        }

        /// <summary>Strict RFC 8259 input. NaN and Infinity are errors.</summary>
        public static JsonValue Parse(byte[] utf8Json)
        {
            if (utf8Json == null) throw new ArgumentNullException("utf8Json");
            return ParseCore(new ReadOnlySpan<byte>(utf8Json));
        }

        /// <summary>
        /// A default segment, whose array is null, is parsed as empty input and ends in the
        /// invalid-JSON error instead of ArgumentNullException.
        /// </summary>
        public static JsonValue Parse(ArraySegment<byte> utf8Json)
        {
            if (utf8Json.Array == null) return ParseCore(ReadOnlySpan<byte>.Empty);
            return ParseCore(new ReadOnlySpan<byte>(utf8Json.Array, utf8Json.Offset, utf8Json.Count));
        }

        public static JsonValue Parse(string json)
        {
            if (json == null) throw new ArgumentNullException("json");
            // The string is encoded to UTF-8 first, so all three overloads share ParseCore.
            return ParseCore(new ReadOnlySpan<byte>(WireText.Utf8.GetBytes(json)));
        }

        static JsonValue ParseCore(ReadOnlySpan<byte> utf8)
        {
            // Skip one leading BOM, which the reader would reject. Keep the reader's
            // grammar otherwise unchanged (no comments/trailing commas, UTF-8 validation).
            if (utf8.Length >= 3 && utf8[0] == 0xEF && utf8[1] == 0xBB && utf8[2] == 0xBF)
                utf8 = utf8.Slice(3);
            // A reader built over a single span treats it as the final block, so truncated input
            // fails instead of waiting for more bytes.
            var options = new JsonReaderOptions
            {
                CommentHandling = JsonCommentHandling.Disallow,
                AllowTrailingCommas = false,
                MaxDepth = MaxParseDepth
            };
            var reader = new Utf8JsonReader(utf8, options);
            try
            {
                // A document of only whitespace has no top-level value and is invalid.
                if (!reader.Read()) throw new JsonValueDecodingError(InvalidJsonMessage);
                JsonValue value = ReadValue(ref reader);
                // Once the top-level value is read, any further token means trailing content, and
                // the input is rejected.
                if (reader.Read()) throw new JsonValueDecodingError(InvalidJsonMessage);
                return value;
            }
            catch (JsonException exception) { throw new JsonValueDecodingError(InvalidJsonMessage, exception); }
            catch (InvalidOperationException exception) { throw new JsonValueDecodingError(InvalidJsonMessage, exception); }
            catch (ArgumentException exception) { throw new JsonValueDecodingError(InvalidJsonMessage, exception); }
        }

        static JsonValue ReadValue(ref Utf8JsonReader reader)
        {
            // The reader must be positioned on the first token of a value. The method leaves it on
            // that value's last token (EndArray or EndObject for containers), which the container
            // loops depend on before their next Read.
            switch (reader.TokenType)
            {
                case JsonTokenType.Null:
                    return NullInstance;
                case JsonTokenType.True:
                    return TrueInstance;
                case JsonTokenType.False:
                    return FalseInstance;
                case JsonTokenType.Number:
                    return ReadNumber(ref reader);
                case JsonTokenType.String:
                    // GetString returns the unescaped text.
                    return new JsonValue(reader.GetString() ?? string.Empty);
                case JsonTokenType.StartArray:
                {
                    var items = new List<JsonValue>();
                    while (true)
                    {
                        // If Read fails inside a container, the input ended before the closing
                        // bracket.
                        if (!reader.Read()) throw new JsonValueDecodingError(InvalidJsonMessage);
                        if (reader.TokenType == JsonTokenType.EndArray) break;
                        items.Add(ReadValue(ref reader));
                    }
                    return new JsonValue(items);
                }
                case JsonTokenType.StartObject:
                {
                    var members = new List<KeyValuePair<string, JsonValue>>();
                    var positions = new Dictionary<string, int>(StringComparer.Ordinal);
                    while (true)
                    {
                        if (!reader.Read()) throw new JsonValueDecodingError(InvalidJsonMessage);
                        if (reader.TokenType == JsonTokenType.EndObject) break;
                        // Inside an object, only a property name or the end token may come next;
                        // anything else is reported as invalid JSON.
                        if (reader.TokenType != JsonTokenType.PropertyName)
                            throw new JsonValueDecodingError(InvalidJsonMessage);
                        string key = reader.GetString() ?? string.Empty;
                        if (!reader.Read()) throw new JsonValueDecodingError(InvalidJsonMessage);
                        var member = new KeyValuePair<string, JsonValue>(key, ReadValue(ref reader));
                        int position;
                        // A repeated key keeps its first position but takes the later value, the
                        // same rule as the lenient Object factory.
                        if (positions.TryGetValue(key, out position)) members[position] = member;
                        else { positions[key] = members.Count; members.Add(member); }
                    }
                    return FromOrderedMembers(members);
                }
                default:
                    throw new JsonValueDecodingError(InvalidJsonMessage);
            }
        }

        static JsonValue ReadNumber(ref Utf8JsonReader reader)
        {
            long integer;
            // Succeeds for plain integer text within the long range; for example, "42" becomes Int
            // 42. Text with a fraction or exponent falls through to the double path.
            if (reader.TryGetInt64(out integer)) return new JsonValue(integer);

            // Preserve already-valid fractions, exponents, -0, and large
            // integer-looking values as binary Doubles (no integer truncation).
            // A non-finite Double conversion raises a (non-invalid-JSON) decoding error.
            double value;
            // Input such as 1e400 cannot become a finite double, so it raises the
            // CannotDecodeMessage error rather than the invalid-JSON one.
            if (!reader.TryGetDouble(out value) || double.IsNaN(value) || double.IsInfinity(value))
                throw new JsonValueDecodingError(CannotDecodeMessage);

            long integral;
            // Whole doubles in range become Int, so "3.0" and "1e2" give Int 3 and Int 100, and
            // "2.5" stays Double. "9223372036854775808" stays Double because it is not below 2^63.
            return TryGetIntegral(value, out integral) ? new JsonValue(integral) : new JsonValue(value);
        }

        internal static bool TryGetIntegral(double number, out long integral)
        {
            // The non-finite checks and the Floor comparison ensure the number has no fractional
            // part. The bounds keep the cast in range: -2^63 is exact as a double, so it may be
            // included, and 2^63 is excluded.
            if (!double.IsNaN(number) && !double.IsInfinity(number)
                && Math.Floor(number) == number
                && number >= long.MinValue
                && number < TwoPow63)
            {
                integral = (long)number;
                return true;
            }
            integral = 0;
            return false;
        }

        public static JsonWriterOptions WriterOptions => new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Indented = false
        };

        /// <summary>
        /// sortedKeys applies to objects at every depth. InvalidOperationException and
        /// ArgumentException from the writer become JsonValueEncodingError with the same message
        /// and the original as inner exception.
        /// </summary>
        public void WriteTo(Utf8JsonWriter writer, bool sortedKeys = false)
        {
            if (writer == null) throw new ArgumentNullException("writer");
            try { WriteValue(writer, this, sortedKeys); }
            catch (InvalidOperationException exception) { throw new JsonValueEncodingError(exception.Message, exception); }
            catch (ArgumentException exception) { throw new JsonValueEncodingError(exception.Message, exception); }
        }

        static void WriteValue(Utf8JsonWriter writer, JsonValue value, bool sortedKeys)
        {
            switch (value.type)
            {
                case JsonValueType.Null:
                    writer.WriteNullValue();
                    break;
                case JsonValueType.Bool:
                    writer.WriteBooleanValue(value.boolPayload);
                    break;
                case JsonValueType.Int:
                    writer.WriteNumberValue(value.intPayload);
                    break;
                case JsonValueType.Double:
                    // The text is written raw with validation skipped, so FormatDouble must
                    // produce a valid JSON number; it rejects NaN and infinities before any text
                    // is written.
                    writer.WriteRawValue(FormatDouble(value.doublePayload), skipInputValidation: true);
                    break;
                case JsonValueType.String:
                    writer.WriteStringValue(value.stringPayload);
                    break;
                case JsonValueType.Array:
                    writer.WriteStartArray();
                    foreach (var child in value.arrayPayload) WriteValue(writer, child, sortedKeys);
                    writer.WriteEndArray();
                    break;
                case JsonValueType.Object:
                    writer.WriteStartObject();
                    IEnumerable<KeyValuePair<string, JsonValue>> members = value.objectMembers;
                    // Sorting works on a copy, so the stored member order is unchanged. The order
                    // is ordinal, so keys "b", "B", "a" are written as "B", "a", "b".
                    if (sortedKeys)
                    {
                        var sorted = new List<KeyValuePair<string, JsonValue>>(value.objectMembers);
                        sorted.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
                        members = sorted;
                    }
                    foreach (var member in members)
                    {
                        writer.WritePropertyName(member.Key);
                        WriteValue(writer, member.Value, sortedKeys);
                    }
                    writer.WriteEndObject();
                    break;
            }
        }

        /// <summary>
        /// "R" gives a short round-trip form, and parsing it back confirms the form reproduces the
        /// exact value; otherwise G17, with 17 significant digits, is used. For example, 0.1 is
        /// written as "0.1", and 1e20 as "1E+20", which is still a valid JSON number.
        /// </summary>
        static string FormatDouble(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                string expression = double.IsNaN(value) ? "Double.nan" : value > 0
                    ? "Double.infinity" : "-Double.infinity";
                throw new JsonValueEncodingError("Unable to encode " + expression + " directly in JSON. " +
                    "Use JSONEncoder.NonConformingFloatEncodingStrategy.convertToString to specify how the value should be encoded.");
            }
            string text = value.ToString("R", CultureInfo.InvariantCulture);
            double roundTrip;
            if (double.TryParse(
                    text,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out roundTrip) && roundTrip == value)
                return text;
            return value.ToString("G17", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The writer is disposed, and so flushed, before ToArray, so the array holds every written
        /// byte. Encoding errors propagate to the caller.
        /// </summary>
        public byte[] Encode(bool sortedKeys = false)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, WriterOptions))
                {
                    WriteTo(writer, sortedKeys);
                    writer.Flush();
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Any exception, for example from a NaN double anywhere in the tree, makes this return
        /// "{}" instead of throwing. The pretty form also sorts keys.
        /// </summary>
        public string JsonString(bool prettyPrinted = false)
        {
            try
            {
                if (!prettyPrinted) return WireText.Utf8.GetString(Encode());
                return WireText.Utf8.GetString(Indent(Encode(true)));
            }
            catch (Exception) { return "{}"; }
        }

        /// <summary>
        /// Parses the compact bytes into a JsonDocument and writes them again, indented with LF
        /// line breaks, using the same relaxed encoder so escaping stays as it was.
        /// </summary>
        static byte[] Indent(byte[] compact)
        {
            var documentOptions = new JsonDocumentOptions { MaxDepth = MaxWriteDepth };
            var writerOptions = new JsonWriterOptions
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                Indented = true,
                NewLine = "\n"
            };
            using (var document = JsonDocument.Parse(compact, documentOptions))
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream, writerOptions))
                {
                    document.WriteTo(writer);
                    writer.Flush();
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Gives the same text for objects whose members differ only in order, and falls back to
        /// "{}" on any failure.
        /// </summary>
        public string SortedKeysJson()
        {
            try { return WireText.Utf8.GetString(Encode(true)); }
            catch (Exception) { return "{}"; }
        }

        /// <summary>
        /// Goes through Encode and Parse, so the result matches what a reader of the wire form
        /// would see: a Double 3.0 comes back as long 3. Encoding errors propagate here instead of
        /// falling back.
        /// </summary>
        public object JsonObject()
        {
            var document = Encode();
            return ToPlainObject(Parse(document));
        }

        /// <summary>
        /// Null maps to null, numbers to boxed long or double, arrays to List&lt;object&gt; and
        /// objects to an ordinal Dictionary&lt;string, object&gt;.
        /// </summary>
        static object ToPlainObject(JsonValue value)
        {
            switch (value.type)
            {
                case JsonValueType.Bool: return value.boolPayload;
                case JsonValueType.Int: return value.intPayload;
                case JsonValueType.Double: return value.doublePayload;
                case JsonValueType.String: return value.stringPayload;
                case JsonValueType.Array:
                {
                    var items = new List<object>(value.arrayPayload.Count);
                    foreach (var item in value.arrayPayload) items.Add(ToPlainObject(item));
                    return items;
                }
                case JsonValueType.Object:
                {
                    var result = new Dictionary<string, object>(value.objectMembers.Count, StringComparer.Ordinal);
                    foreach (var member in value.objectMembers)
                        result[member.Key] = ToPlainObject(member.Value);
                    return result;
                }
                default: return null;
            }
        }

        /// <summary>
        /// Kinds must match first, so Int 1 and Double 1.0 are not equal. Doubles compare with ==,
        /// so -0.0 equals 0.0.
        /// </summary>
        public bool Equals(JsonValue other)
        {
            if ((object)other == null) return false;
            if ((object)this == (object)other) return true;
            if (type != other.type) return false;
            switch (type)
            {
                case JsonValueType.Null: return true;
                case JsonValueType.Bool: return boolPayload == other.boolPayload;
                case JsonValueType.Int: return intPayload == other.intPayload;
                case JsonValueType.Double: return doublePayload == other.doublePayload;
                case JsonValueType.String: return string.Equals(stringPayload, other.stringPayload, StringComparison.Ordinal);
                case JsonValueType.Array:
                {
                    var left = arrayPayload;
                    var right = other.arrayPayload;
                    if (left.Count != right.Count) return false;
                    for (int i = 0; i < left.Count; i++)
                        if (!left[i].Equals(right[i])) return false;
                    return true;
                }
                case JsonValueType.Object:
                {
                    // Compared through the lookup dictionaries, so member order does not matter.
                    // Equal counts plus every left key found on the right means the key sets are
                    // the same.
                    var left = objectPayload;
                    var right = other.objectPayload;
                    if (left.Count != right.Count) return false;
                    foreach (var member in left)
                    {
                        JsonValue candidate;
                        if (!right.TryGetValue(member.Key, out candidate)) return false;
                        if (!member.Value.Equals(candidate)) return false;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any object that is not a JsonValue, including null, compares unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as JsonValue;
            return other != null && Equals(other);
        }

        /// <summary>
        /// Alloc-free structural hash. Deterministic, not cryptographic. Zero
        /// doubles hash as 0 to match Equals(-0.0,+0.0).
        /// </summary>
        public override int GetHashCode()
        {
            switch (type)
            {
                case JsonValueType.Null: return 0x5bd1e995;
                case JsonValueType.Bool: return boolPayload ? 0x1F3D5B79 : 0x2E4C6A88;
                case JsonValueType.Int: return intPayload.GetHashCode() * 31 + 2;
                // Maps both zeros to 0 so that -0.0 and 0.0, which Equals treats as equal, get the
                // same hash.
                case JsonValueType.Double: return (doublePayload == 0.0 ? 0 : doublePayload.GetHashCode()) * 31 + 3;
                case JsonValueType.String: return StringComparer.Ordinal.GetHashCode(stringPayload) * 31 + 4;
                case JsonValueType.Array:
                {
                    int hash = 5;
                    // Arrays combine element hashes in order with unchecked wraparound, so [1,2]
                    // and [2,1] usually hash differently.
                    foreach (var item in arrayPayload) hash = unchecked(hash * 31 + item.GetHashCode());
                    return hash;
                }
                case JsonValueType.Object:
                {
                    // Order-independent (XOR) to match object equality independent
                    // of member order. Equal objects hash equally; not cryptographic.
                    int hash = 6;
                    foreach (var member in objectMembers)
                        hash = unchecked(hash ^ (StringComparer.Ordinal.GetHashCode(member.Key) * 397 + member.Value.GetHashCode()));
                    return hash;
                }
                default: return 0;
            }
        }

        /// <summary>
        /// The reference check comes first, so two nulls are equal, and one null side never reaches
        /// Equals.
        /// </summary>
        public static bool operator ==(JsonValue a, JsonValue b)
        {
            if ((object)a == (object)b) return true;
            if ((object)a == null || (object)b == null) return false;
            return a.Equals(b);
        }

        public static bool operator !=(JsonValue a, JsonValue b) { return !(a == b); }

        /// <summary>Compact JSON, same as JsonString() (diagnostics only).</summary>
        public override string ToString() { return JsonString(); }
    }

    /// <summary>Ordered object builder. Duplicate writes update in place.</summary>
    public sealed class JsonObjectBuilder : IEnumerable<KeyValuePair<string, JsonValue>>
    {
        /// <summary>
        /// members keeps insertion order; positions maps each key to its index in members. Add and
        /// Remove keep the two in step.
        /// </summary>
        readonly List<KeyValuePair<string, JsonValue>> members = new List<KeyValuePair<string, JsonValue>>();
        readonly Dictionary<string, int> positions = new Dictionary<string, int>(StringComparer.Ordinal);

        public JsonObjectBuilder() { }

        /// <summary>
        /// A null value is stored as JsonValue.Null. A repeated key replaces the value at its first
        /// position.
        /// </summary>
        public void Add(string key, JsonValue value)
        {
            if (key == null) throw new ArgumentNullException("key");
            var member = new KeyValuePair<string, JsonValue>(key, value ?? JsonValue.Null);
            int position;
            if (positions.TryGetValue(key, out position))
            {
                members[position] = member; // dictionary literal: update in place, original order
                return;
            }
            positions[key] = members.Count;
            members.Add(member);
        }

        /// <summary>Chainable form of Add that returns the same builder.</summary>
        public JsonObjectBuilder Set(string key, JsonValue value)
        {
            Add(key, value);
            return this;
        }

        /// <summary>
        /// Removing an entry shifts every later entry down by one, so their positions are rewritten
        /// from the removed index onward. For example, removing "a" from a, b, c leaves b at 0 and
        /// c at 1.
        /// </summary>
        public bool Remove(string key)
        {
            int position;
            if (key == null || !positions.TryGetValue(key, out position)) return false;
            members.RemoveAt(position);
            positions.Remove(key);
            for (int i = position; i < members.Count; i++) positions[members[i].Key] = i;
            return true;
        }

        public bool ContainsKey(string key) { return key != null && positions.ContainsKey(key); }

        /// <summary>
        /// CreateObject copies the members into fresh lists, so changes to the builder after Build
        /// do not affect the value it returned.
        /// </summary>
        public JsonValue Build()
        {
            // Uses the non-throwing Object() overload, never the strict
            // duplicate-checking literal factory.
            return JsonValue.Object(members);
        }

        /// <summary>
        /// Each conversion calls Build, producing a new snapshot.
        /// </summary>
        public static implicit operator JsonValue(JsonObjectBuilder builder)
        {
            if (builder == null) throw new ArgumentNullException("builder");
            return builder.Build();
        }

        /// <summary>
        /// Enumerates in insertion order over the live list, so adding or removing members during
        /// enumeration makes the enumerator throw.
        /// </summary>
        public IEnumerator<KeyValuePair<string, JsonValue>> GetEnumerator() { return members.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
