/*
 * Turns text into a JSON.NET token tree. It reads the text with System.Text.Json's strict
 * Utf8JsonReader and rebuilds each value as a JObject, JArray, JValue or number-marked JRaw.
 * TryParseValue drives the reader through the recursive TryReadValue, TryReadObject and
 * TryReadArray. It rejects comments, trailing commas, duplicate property names, content after the
 * root and text that cannot be encoded as UTF-8. Numbers keep their source bytes, so serializing
 * the tree writes them back unchanged instead of through a CLR numeric type. TryParseDocument and
 * TryFormatDocument also require the root to be an object or array.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelsaVel.Source.JsonViewer
{
    /// <summary>
    /// Owns the RFC 8259 lexical boundary for untrusted text before its values may reach the
    /// JSON.NET tree used by JSON Viewer editing and visualization.
    /// </summary>
    public static class LosslessJson
    {
        /// <summary>
        /// Parses only a complete RFC 8259 object or array document. Its numeric spellings
        /// survive through <see cref="Serialize(JToken, Formatting)"/> as raw tokens.
        /// </summary>
        public static bool TryParseDocument(string value, out JToken token)
        {
            // The out value is null on every failure path, so callers can rely on it only when
            // true is returned.
            token = null;
            JToken parsed;
            // The bracket check is only a quick filter that lets obviously wrong text skip the
            // full parse; validity is decided by TryParseValue.
            if (!LooksLikeDocument(value) || !TryParseValue(value, out parsed) || !(parsed is JObject || parsed is JArray)) return false;

            token = parsed;
            return true;
        }

        private static bool LooksLikeDocument(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;

            // Trims whitespace from both ends by index instead of allocating a trimmed copy; the
            // IsNullOrWhiteSpace guard ensures start lands on a non-white character. Example: "
            // [1] " gives start 2 and end 4, which hold '[' and ']'.
            int start = 0;
            while (start < value.Length && char.IsWhiteSpace(value[start])) start++;
            int end = value.Length - 1;
            while (end > start && char.IsWhiteSpace(value[end])) end--;
            return (value[start] == '{' && value[end] == '}') || (value[start] == '[' && value[end] == ']');
        }

        /// <summary>
        /// Parses any complete JSON value without coercing numbers; each number is kept as a
        /// raw token carrying its original spelling.
        /// </summary>
        public static bool TryParseValue(string value, out JToken token)
        {
            token = null;
            if (string.IsNullOrWhiteSpace(value)) return false;

            try
            {
                // The strict encoding throws EncoderFallbackException for text it cannot encode,
                // such as an unpaired surrogate, and the catch below turns that into a rejection.
                byte[] bytes = StrictUtf8.GetBytes(value);
                var reader = new Utf8JsonReader(bytes, new JsonReaderOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow
                });
                JToken parsed;
                // The first Read moves onto the root token, and TryReadValue consumes the whole
                // value including nested containers. A further successful Read means extra content
                // follows the root, which rejects the text.
                if (!reader.Read() || !TryReadValue(ref reader, out parsed) || reader.Read()) return false;

                token = parsed;
                return token != null;
            }
            catch (System.Text.Json.JsonException)
            {
                return false;
            }
            catch (EncoderFallbackException)
            {
                return false;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>Parses a complete JSON value and accepts it only when it is a number.</summary>
        public static bool TryParseNumber(string value, out JToken token)
        {
            JToken parsed;
            if (TryParseValue(value, out parsed) && parsed != null && IsNumber(parsed))
            {
                token = parsed;
                return true;
            }

            token = null;
            return false;
        }

        /// <summary>Recognizes both JSON.NET numbers and preserved numeric spellings.</summary>
        public static bool IsNumber(JToken token)
        {
            // Preserved numbers have token type Raw, not Integer or Float, so they are recognized
            // by the marker annotation; a JRaw built without that annotation does not count as a
            // number.
            return token.Type == JTokenType.Integer || token.Type == JTokenType.Float ||
                (token is JRaw && token.Annotation<NumberAnnotation>() != null);
        }

        /// <summary>Serializes a caller-owned tree with the given formatting.</summary>
        public static string Serialize(JToken token, Formatting formatting)
        {
            // ToString writes each JRaw's text verbatim, so spellings such as "1.50" or "1e400"
            // come out exactly as parsed.
            if (token == null) throw new ArgumentNullException("token");
            return token.ToString(formatting);
        }

        /// <summary>
        /// Reformats an exact RFC 8259 document body without parsing its number spellings
        /// into CLR integer or floating-point values.
        /// </summary>
        public static bool TryFormatDocument(string value, Formatting formatting, out string formatted)
        {
            // Failure leaves formatted as an empty string rather than null.
            formatted = string.Empty;
            JToken token;
            if (!TryParseDocument(value, out token) || token == null) return false;

            formatted = Serialize(token, formatting);
            return true;
        }

        private static bool TryReadValue(ref Utf8JsonReader reader, out JToken token)
        {
            // Expects the reader on a value's first token; for containers the reader ends on the
            // matching End token, so the caller's next Read moves past the whole value.
            switch (reader.TokenType)
            {
                case JsonTokenType.StartObject:
                    return TryReadObject(ref reader, out token);
                case JsonTokenType.StartArray:
                    return TryReadArray(ref reader, out token);
                case JsonTokenType.String:
                    // GetString unescapes the text, so escape spellings inside strings are not
                    // preserved; only numbers keep their source form.
                    token = new JValue(reader.GetString());
                    return true;
                case JsonTokenType.Number:
                    // Wrapping the raw spelling avoids converting to a CLR number, which could
                    // change the spelling or drop digits of a long decimal.
                    var raw = new JRaw(GetRawValue(ref reader));
                    raw.AddAnnotation(NumberAnnotation.Instance);
                    token = raw;
                    return true;
                case JsonTokenType.True:
                    token = new JValue(true);
                    return true;
                case JsonTokenType.False:
                    token = new JValue(false);
                    return true;
                case JsonTokenType.Null:
                    token = JValue.CreateNull();
                    return true;
                default:
                    token = null;
                    return false;
            }
        }

        private static bool TryReadObject(ref Utf8JsonReader reader, out JToken token)
        {
            var encodedObject = new JObject();
            // Ordinal set of names already seen; a repeated name such as {"a":1,"a":2} fails the
            // parse instead of letting one value replace the other.
            var names = new HashSet<string>(StringComparer.Ordinal);
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndObject)
                {
                    token = encodedObject;
                    return true;
                }

                if (reader.TokenType != JsonTokenType.PropertyName)
                {
                    token = null;
                    return false;
                }

                string name = reader.GetString() ?? string.Empty;
                JToken propertyValue;
                // After the name, Read moves onto the property's value token, which TryReadValue
                // then consumes in full.
                if (!names.Add(name) || !reader.Read() || !TryReadValue(ref reader, out propertyValue) || propertyValue == null)
                {
                    token = null;
                    return false;
                }

                encodedObject.Add(new JProperty(name, propertyValue));
            }

            // Reached only when the data ends before the closing brace.
            token = null;
            return false;
        }

        private static bool TryReadArray(ref Utf8JsonReader reader, out JToken token)
        {
            var encodedArray = new JArray();
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray)
                {
                    token = encodedArray;
                    return true;
                }

                JToken element;
                // Each loop Read lands on the first token of the next element, which TryReadValue
                // reads completely.
                if (!TryReadValue(ref reader, out element) || element == null)
                {
                    token = null;
                    return false;
                }

                encodedArray.Add(element);
            }

            token = null;
            return false;
        }

        private static string GetRawValue(ref Utf8JsonReader reader)
        {
            // Number tokens contain no escapes, so the value bytes are exactly the source
            // spelling; the sequence branch covers readers built over multi-segment data.
            byte[] bytes = reader.HasValueSequence ?
                reader.ValueSequence.ToArray() :
                reader.ValueSpan.ToArray();
            return StrictUtf8.GetString(bytes);
        }

        /// <summary>
        /// Used for both encoding and decoding; throwOnInvalidBytes makes both directions throw
        /// instead of substituting replacement characters.
        /// </summary>
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        /// <summary>
        /// Marker type whose single instance tags JRaw tokens created from JSON numbers; the
        /// private constructor keeps Instance the only one.
        /// </summary>
        private sealed class NumberAnnotation
        {
            internal static readonly NumberAnnotation Instance = new NumberAnnotation();

            private NumberAnnotation() { }
        }
    }
}
