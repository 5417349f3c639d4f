/*
 * Parses and rewrites JSON text with Utf8JsonReader under strict options: no comments, no trailing
 * commas and a depth limit of 512. DocumentFields splits a top-level object into name, kind and
 * text, ArrayElements splits a top-level array into raw element texts, TryGetKind validates a
 * value, and the minify and pretty entry points re-emit one value through FormatValue. Number
 * tokens can be rewritten by the two normalizers into a short decimal that parses back to the same
 * double; they use exact BigInteger arithmetic on the IEEE 754 bits, and DecimalText lays out the
 * digits. Entry points report bad input as null or false rather than throwing.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source {
    /// <summary>
    /// One top-level property: Value is the unescaped content for strings, null for JSON null, and
    /// source or re-emitted text for other kinds.
    /// </summary>
    sealed class TPJsonDocumentField {
        internal string Name { get; }
        internal TPJsonFieldType Type { get; }
        internal string Value { get; }
        internal TPJsonDocumentField(string name, TPJsonFieldType type, string value) {
            Name = name;
            Type = type;
            Value = value;
        }
    }

    static class TPJson {
        /// <summary>
        /// No byte order mark, and throwing on invalid data, so an input string with a lone
        /// surrogate raises EncoderFallbackException, which the entry points turn into null or
        /// false.
        /// </summary>
        static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// A number token containing none of these is an integer literal, and both normalizers
        /// return it unchanged.
        /// </summary>
        static readonly char[] DecimalMarkers = new[] { '.', 'e', 'E' };
        /// <summary>
        /// 10^0 to 10^343. The largest index needed is 19 - (-324) = 343, in BsonDoubleText for the
        /// smallest subnormal double, whose decimal exponent is -324.
        /// </summary>
        static readonly BigInteger[] PowersOfTen = Powers(10, 343);
        static readonly JsonReaderOptions Options = new JsonReaderOptions {
            MaxDepth = MaxDepth,
            CommentHandling = JsonCommentHandling.Disallow,
            AllowTrailingCommas = false
        };
        /// <summary>
        /// Also caps the growth of the per-depth counters in FormatValue.
        /// </summary>
        internal const int MaxDepth = 512;

        /// <summary>
        /// Builds radix^0 through radix^maximum; for example, Powers(10, 3) gives [1, 10, 100,
        /// 1000].
        /// </summary>
        private static BigInteger[] Powers(int radix, int maximum) {
            BigInteger[] powers = new BigInteger[maximum + 1];
            powers[0] = BigInteger.One;
            for(int index = 1; index <= maximum; index++) {
                powers[index] = powers[index - 1] * radix;
            }
            return powers;
        }

        /// <summary>
        /// Returns null unless the text is exactly one JSON object. Duplicate property names are
        /// not rejected and appear as separate entries in source order.
        /// </summary>
        internal static List<TPJsonDocumentField> DocumentFields(string text,
            bool normalizeBsonDoubles = true, bool fromBson = false) {
            try {
                byte[] bytes = Utf8.GetBytes(text);
                Utf8JsonReader reader = new Utf8JsonReader(bytes, Options);
                // Top-level arrays and scalars are rejected here.
                if(!reader.Read() || reader.TokenType != JsonTokenType.StartObject) {
                    return null;
                }
                List<TPJsonDocumentField> fields = new List<TPJsonDocumentField>();
                // For an object or array value, FormatValue leaves the reader on the matching
                // closing token, so the next Read lands on the following property name.
                while(reader.Read() && reader.TokenType != JsonTokenType.EndObject) {
                    if(reader.TokenType != JsonTokenType.PropertyName) {
                        return null;
                    }
                    String name = reader.GetString();
                    if(!reader.Read()) {
                        return null;
                    }
                    TPJsonFieldType type = Kind(reader.TokenType);
                    // The token start combined with BytesConsumed after the token marks its exact
                    // source bytes, such as "true" or "1.50".
                    Int32 start = (Int32)reader.TokenStartIndex;
                    String value;
                    if(type == TPJsonFieldType.String) {
                        value = reader.GetString();
                    } else if(type == TPJsonFieldType.Null) {
                        value = null;
                    } else if(type == TPJsonFieldType.Array ||
                        type == TPJsonFieldType.Object) {
                        // Nested values are rebuilt in compact form, and numbers inside them are
                        // normalized with the same flags.
                        value = FormatValue(ref reader, bytes, false,
                            normalizeBsonDoubles, fromBson);
                    } else {
                        // Booleans and numbers are kept as written before any number
                        // normalization.
                        value = Utf8.GetString(bytes, start,
                            (Int32)reader.BytesConsumed - start);
                        if(type == TPJsonFieldType.Number && normalizeBsonDoubles) {
                            value = fromBson ? NormalizeNativeBsonDouble(value)
                                : NormalizeBsonDouble(value);
                        }
                    }
                    fields.Add(new TPJsonDocumentField(name, type, value));
                }
                // The loop must have stopped on the closing brace with nothing after it; otherwise
                // the result is null.
                return reader.TokenType == JsonTokenType.EndObject && !reader.Read()
                    ? fields : null;
            } catch(JsonException) {
                return null;
            } catch(EncoderFallbackException) {
                return null;
            } catch(InvalidOperationException) {
                return null;
            }
        }

        /// <summary>
        /// Validates the whole text first, then returns each element's raw source text with no
        /// normalization. For example, [1, {"a":2}] gives "1" and {"a":2}.
        /// </summary>
        internal static List<String> ArrayElements(String text) {
            if(!IsValidJson(text)) {
                return null;
            }
            try {
                Byte[] bytes = Utf8.GetBytes(text);
                Utf8JsonReader validator = new Utf8JsonReader(bytes, Options);
                if(!validator.Read() || validator.TokenType != JsonTokenType.StartArray) {
                    return null;
                }
                List<String> elements = new List<String>();
                while(validator.Read() && validator.TokenType != JsonTokenType.EndArray) {
                    Int32 start = (Int32)validator.TokenStartIndex;
                    // Skip moves to the closing token of a container element and leaves a scalar
                    // where it is, so BytesConsumed marks the element's end.
                    validator.Skip();
                    elements.Add(Utf8.GetString(bytes, start,
                        (Int32)validator.BytesConsumed - start));
                }
                return validator.TokenType == JsonTokenType.EndArray && !validator.Read()
                    ? elements : null;
            } catch(JsonException) {
                return null;
            } catch(EncoderFallbackException) {
                return null;
            }
        }

        /// <summary>
        /// Any single JSON value counts, including a bare scalar such as 42 or "x".
        /// </summary>
        internal static Boolean IsValidJson(String text) {
            TPJsonFieldType kind;
            return TryGetKind(text, out kind);
        }

        /// <summary>
        /// The kind comes from the first token, but every token is read so the reader checks the
        /// whole input. When the result is false, kind may still hold the first token's kind, so it
        /// should be ignored.
        /// </summary>
        internal static Boolean TryGetKind(String text, out TPJsonFieldType kind) {
            kind = TPJsonFieldType.Null;
            try {
                Utf8JsonReader reader = new Utf8JsonReader(Utf8.GetBytes(text), Options);
                if(!reader.Read()) {
                    return false;
                }
                kind = Kind(reader.TokenType);
                do {
                    ValidateEscapedString(ref reader);
                } while(reader.Read());
                return true;
            } catch(JsonException) {
                return false;
            } catch(EncoderFallbackException) {
                return false;
            } catch(InvalidOperationException) {
                return false;
            }
        }

        /// <summary>
        /// Decoding is forced only for strings containing a backslash, because only escapes can
        /// produce invalid text that the reader's structural pass accepts; the decoded value is
        /// discarded.
        /// </summary>
        private static void ValidateEscapedString(ref Utf8JsonReader reader) {
            if((reader.TokenType == JsonTokenType.String ||
                reader.TokenType == JsonTokenType.PropertyName) &&
                reader.ValueSpan.IndexOf((Byte)'\\') >= 0) {
                reader.GetString();
            }
        }

        /// <summary>
        /// Numbers keep their source text because normalization is off; the result is null for
        /// invalid input.
        /// </summary>
        internal static String MinifyJsonString(String text) {
            return Format(text, false, false);
        }

        internal static String PrettyJsonString(String text) {
            return Format(text, true, false);
        }

        internal static String Quote(String text) {
            StringBuilder builder = new StringBuilder(text.Length + 2);
            builder.Append('"');
            for(int index = 0; index < text.Length; index++) {
                Char character = text[index];
                switch(character) {
                case '"': builder.Append("\\\""); continue;
                case '\\': builder.Append("\\\\"); continue;
                case '\n': builder.Append("\\n"); continue;
                case '\r': builder.Append("\\r"); continue;
                case '\t': builder.Append("\\t"); continue;
                case '\b': builder.Append("\\b"); continue;
                case '\f': builder.Append("\\f"); continue;
                }
                // A high surrogate is copied only when a low surrogate follows, and both are
                // consumed together.
                if(Char.IsHighSurrogate(character) && index + 1 < text.Length
                    && Char.IsLowSurrogate(text[index + 1])) {
                    builder.Append(character).Append(text[++index]);
                } else if(character < 32 || Char.IsSurrogate(character)) {
                    builder.Append("\\u").Append(((Int32)character).ToString("x4",
                        CultureInfo.InvariantCulture));
                } else {
                    builder.Append(character);
                }
            }
            return builder.Append('"').ToString();
        }

        /// <summary>
        /// Maps a token that starts a value; any other token, such as a property name or closing
        /// bracket, throws, and callers treat that as invalid input.
        /// </summary>
        private static TPJsonFieldType Kind(JsonTokenType token) {
            switch(token) {
            case JsonTokenType.Null: return TPJsonFieldType.Null;
            case JsonTokenType.False:
            case JsonTokenType.True: return TPJsonFieldType.Bool;
            case JsonTokenType.Number: return TPJsonFieldType.Number;
            case JsonTokenType.String: return TPJsonFieldType.String;
            case JsonTokenType.StartArray: return TPJsonFieldType.Array;
            case JsonTokenType.StartObject: return TPJsonFieldType.Object;
            default: throw new JsonException("Expected a JSON value.");
            }
        }

        /// <summary>
        /// Reads exactly one value, and any further token makes the result null.
        /// </summary>
        private static String Format(String text, Boolean pretty,
            Boolean normalizeBsonDoubles) {
            try {
                Byte[] bytes = Utf8.GetBytes(text);
                Utf8JsonReader reader = new Utf8JsonReader(bytes, Options);
                if(!reader.Read()) {
                    return null;
                }
                String result = FormatValue(ref reader, bytes, pretty, normalizeBsonDoubles, false);
                return reader.Read() ? null : result;
            } catch(JsonException) {
                return null;
            } catch(EncoderFallbackException) {
                return null;
            } catch(InvalidOperationException) {
                return null;
            }
        }

        /// <summary>
        /// Walks from the current token to the end of that value and emits each token with its own
        /// separators; pretty output indents four spaces per level. itemCounts[depth] counts items
        /// already written at each level, which decides commas and whether a closing bracket starts
        /// a new line. Depth 0 is outside the value. The method returns when depth returns to 0,
        /// leaving the reader on the value's last token.
        /// </summary>
        private static String FormatValue(ref Utf8JsonReader reader, Byte[] bytes,
            Boolean pretty, Boolean normalizeBsonDoubles, Boolean fromBson) {
            StringBuilder builder = new StringBuilder();
            // Starts with 16 slots and doubles up to MaxDepth + 1. The reader throws beyond depth
            // 512, so index 512 is the highest used.
            Int32[] itemCounts = new Int32[16];
            Int32 depth = 0;
            Boolean propertyValue = false;
            do {
                ValidateEscapedString(ref reader);
                JsonTokenType token = reader.TokenType;
                if(token == JsonTokenType.EndObject || token == JsonTokenType.EndArray) {
                    // An empty container closes on the same line, giving {} or []; a non-empty one
                    // closes on a new line at the parent's indent.
                    if(pretty && itemCounts[depth] > 0) {
                        builder.Append('\n').Append(' ', (depth - 1) * 4);
                    }
                    depth--;
                    builder.Append(token == JsonTokenType.EndObject ? '}' : ']');
                    if(depth == 0) {
                        return builder.ToString();
                    }
                    continue;
                }

                // A value right after a property name gets no comma or newline, because those were
                // written before the name.
                if(!propertyValue) {
                    if(itemCounts[depth]++ > 0) {
                        builder.Append(',');
                    }
                    if(pretty && depth > 0) {
                        builder.Append('\n').Append(' ', depth * 4);
                    }
                }
                propertyValue = false;
                switch(token) {
                case JsonTokenType.StartObject:
                case JsonTokenType.StartArray:
                    builder.Append(token == JsonTokenType.StartObject ? '{' : '[');
                    if(++depth == itemCounts.Length) {
                        Array.Resize(ref itemCounts, Math.Min(itemCounts.Length * 2, MaxDepth + 1));
                    }
                    itemCounts[depth] = 0;
                    break;
                case JsonTokenType.PropertyName:
                    // Copies the raw bytes between the quotes, so escapes stay exactly as written;
                    // +1 skips the opening quote.
                    builder.Append('"')
                        .Append(Utf8.GetString(bytes, (Int32)reader.TokenStartIndex + 1, reader.ValueSpan.Length))
                        .Append(pretty ? "\": " : "\":");
                    propertyValue = true;
                    break;
                case JsonTokenType.String:
                    builder.Append('"')
                        .Append(Utf8.GetString(bytes, (Int32)reader.TokenStartIndex + 1, reader.ValueSpan.Length))
                        .Append('"');
                    break;
                case JsonTokenType.Number:
                    // For a number, the value span is the whole token, so this is the source text.
                    String number = Utf8.GetString(bytes, (Int32)reader.TokenStartIndex, reader.ValueSpan.Length);
                    builder.Append(!normalizeBsonDoubles ? number : fromBson ? NormalizeNativeBsonDouble(number) : NormalizeBsonDouble(number));
                    break;
                case JsonTokenType.True: builder.Append("true"); break;
                case JsonTokenType.False: builder.Append("false"); break;
                case JsonTokenType.Null: builder.Append("null"); break;
                default: throw new JsonException("Expected a JSON value.");
                }
                // A top-level scalar finishes right after its single token.
                if(depth == 0) {
                    return builder.ToString();
                }
            } while(reader.Read());
            throw new JsonException("Incomplete JSON value.");
        }

        /// <summary>
        /// Rewrites a number token to few significant digits. Integer literals pass through
        /// unchanged. Up to 15 significant digits are re-laid out directly; 16 to 20 digits are
        /// rounded to 15 and kept only if the result parses to the same double. Other cases defer
        /// to NormalizeBsonDouble or keep the token. For example, 1.50 gives 1.5, and 0.000120
        /// gives 0.00012.
        /// </summary>
        internal static String NormalizeNativeBsonDouble(String token) {
            if(token.IndexOfAny(DecimalMarkers) < 0) {
                return token;
            }
            Boolean negative = token[0] == '-';
            Int32 exponentOffset = token.IndexOfAny(new[] { 'e', 'E' });
            String mantissa = (exponentOffset < 0 ? token : token.Substring(0, exponentOffset)).TrimStart('-');
            // Int32.Parse throws on an exponent that does not fit an Int32, and only the JSON and
            // encoding exceptions are caught by callers.
            Int32 exponent = exponentOffset < 0 ? 0 : Int32.Parse(token.Substring(exponentOffset + 1), CultureInfo.InvariantCulture);
            Int32 decimalPoint = mantissa.IndexOf('.');
            if(decimalPoint < 0) {
                decimalPoint = mantissa.Length;
            }
            String rawDigits = mantissa.Replace(".", "");
            Int32 first = 0;
            while(first < rawDigits.Length && rawDigits[first] == '0') {
                first++;
            }
            String digits = rawDigits.Substring(first).TrimEnd('0');
            if(digits.Length == 0) {
                return negative ? "-0" : "0";
            }
            // Converts to the power of ten of the first significant digit. For 0.000120:
            // decimalPoint 1, four leading zeros, so 0 + 1 - 4 - 1 = -4. For 1.5e3: 3 + 1 - 0 - 1
            // = 3, giving 1500.
            exponent += decimalPoint - first - 1;
            // Values this small are handled by the exact path in NormalizeBsonDouble.
            if(exponent < -307) {
                return NormalizeBsonDouble(token);
            }
            String sign = negative ? "-" : "";
            // No round-trip check here; the trimmed digits are laid out as given, switching to
            // scientific form outside exponents -6 to 20, so 1e21 becomes 1e+21.
            if(digits.Length <= 15) {
                return sign + DecimalText(digits, exponent, -6, 21, false);
            }
            Double exact;
            if(digits.Length > 20 || !Double.TryParse(token,
                System.Globalization.NumberStyles.Float,
                CultureInfo.InvariantCulture, out exact) ||
                Double.IsInfinity(exact) || Double.IsNaN(exact)) {
                return token;
            }
            Int64 bits = BitConverter.DoubleToInt64Bits(exact);
            // Exactly 16 digits ending in 5 is a tie for 15-digit rounding, which this path does
            // not resolve.
            if(digits[15] == '5' && digits.Length == 16) {
                return NormalizeBsonDouble(token);
            }
            Char[] first15 = digits.Substring(0, 15).ToCharArray();
            Int32 candidateExponent = exponent;
            // Rounds half up on the 16th digit with carry; when all 15 digits are nines, they
            // become 1 followed by zeros and the exponent goes up by one.
            if(digits[15] >= '5') {
                Int32 index = first15.Length - 1;
                while(index >= 0 && first15[index] == '9') {
                    first15[index--] = '0';
                }
                if(index < 0) {
                    first15[0] = '1';
                    candidateExponent++;
                } else {
                    first15[index]++;
                }
            }
            String candidate = new String(first15).TrimEnd('0');
            Double candidateValue;
            // Parses the candidate as an integer with a shifted exponent: digits 123 with exponent
            // 0 give 123e-2, which is 1.23.
            if(Double.TryParse(sign + candidate + "e" + (candidateExponent -
                candidate.Length + 1).ToString(CultureInfo.InvariantCulture),
                System.Globalization.NumberStyles.Float,
                CultureInfo.InvariantCulture, out candidateValue) &&
                BitConverter.DoubleToInt64Bits(candidateValue) == bits) {
                return sign + DecimalText(candidate, candidateExponent, -6, 21, false);
            }
            return NormalizeBsonDouble(token);
        }

        /// <summary>
        /// Acts only on a token that is exactly the text BsonDoubleText produces for its parsed
        /// double; any other spelling, such as 1.50, is returned as is. A matching token such as
        /// 1.5 or 2.0 is replaced by the shortest decimal that parses back to the same bits: first
        /// the G15 form, then precisions 1 to 17 taken from exact digits.
        /// </summary>
        internal static String NormalizeBsonDouble(String token) {
            Double value;
            if(token.IndexOfAny(DecimalMarkers) < 0 || !Double.TryParse(token,
                System.Globalization.NumberStyles.Float,
                CultureInfo.InvariantCulture, out value) ||
                Double.IsInfinity(value) || Double.IsNaN(value)) {
                return token;
            }
            Int64 bits = BitConverter.DoubleToInt64Bits(value);
            // Forces the negative-zero bit pattern for a minus-signed zero token, so the
            // comparison with -0.0 and the returned sign follow the text.
            if(value == 0 && token[0] == '-') {
                bits = Int64.MinValue;
            }
            if(!String.Equals(BsonDoubleText(bits), token, StringComparison.Ordinal)) {
                return token;
            }
            if(value == 0) {
                return bits >= 0 ? "0" : "-0";
            }
            String shortest = value.ToString("G15", CultureInfo.InvariantCulture);
            Double shortestExact;
            // The smallest normal double; subnormals skip the G15 shortcut and use the exact digit
            // search.
            if(Math.Abs(value) >= 2.2250738585072014E-308 &&
                Double.TryParse(shortest,
                    System.Globalization.NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out shortestExact) &&
                BitConverter.DoubleToInt64Bits(shortestExact) == bits) {
                return CanonicalDecimal(shortest, bits < 0);
            }
            Int32 exponent;
            Boolean inexact;
            // Eighteen truncated digits plus an inexact flag give RoundDigits a guard digit and a
            // sticky bit for correct half-even rounding up to precision 17.
            String digits = TruncatedDigits(bits, 18, out exponent, out inexact);
            String sign = bits < 0 ? "-" : "";
            // Returns the first, and so shortest, precision whose rounded value parses back to the
            // same bits.
            for(Int32 precision = 1; precision <= 17; precision++) {
                Int32 rounded = exponent;
                String mantissa = RoundDigits(digits, precision, inexact, ref rounded).TrimEnd('0');
                Double candidate;
                if(Double.TryParse(sign + mantissa[0] + (mantissa.Length > 1 ? "." + mantissa.Substring(1) : "") +
                    "e" + rounded.ToString(CultureInfo.InvariantCulture), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out candidate) &&
                    BitConverter.DoubleToInt64Bits(candidate) == bits) {
                    return sign + DecimalText(mantissa, rounded, -6, 21, false);
                }
            }
            return token;
        }

        /// <summary>
        /// Decodes the IEEE bits into an exact fraction actual/denominator and scales it by a power
        /// of ten so the quotient has exactly count digits. The result is truncated; exponent is
        /// the power of ten of the first digit, and inexact is set when a remainder is left. For
        /// 0.1 and count 18, this gives 100000000000000005, exponent -1, inexact true.
        /// </summary>
        private static String TruncatedDigits(Int64 bits, Int32 count, out Int32 exponent, out Boolean inexact) {
            // The low 52 bits are the fraction and the next 11 the biased exponent. A raw exponent
            // of 0 means a subnormal, with no implicit leading bit and a fixed binary exponent of
            // -1074.
            UInt64 fraction = unchecked((UInt64)bits) & 0xFFFFFFFFFFFFFUL;
            Int32 rawExponent = (Int32)((unchecked((UInt64)bits) >> 52) & 0x7FF);
            BigInteger numerator = new BigInteger(rawExponent == 0 ? fraction : fraction | (1UL << 52));
            Int32 binaryExponent = rawExponent == 0 ? -1074 : rawExponent - 1023 - 52;
            BigInteger actual = binaryExponent < 0 ? numerator : numerator << binaryExponent;
            BigInteger denominator = binaryExponent < 0 ? BigInteger.One << -binaryExponent : BigInteger.One;

            // The Log10 estimate can be off by one near powers of ten; the comparison below
            // corrects it.
            exponent = (Int32)Math.Floor(Math.Log10(Math.Abs(BitConverter.Int64BitsToDouble(bits))));
            Int32 scale = count - 1 - exponent;
            if(scale >= 0) {
                actual *= PowersOfTen[scale];
            } else {
                denominator *= PowersOfTen[-scale];
            }
            if(actual < denominator * PowersOfTen[count - 1]) {
                actual *= 10;
                exponent--;
            } else if(actual >= denominator * PowersOfTen[count]) {
                denominator *= 10;
                exponent++;
            }
            BigInteger remainder;
            BigInteger truncated = BigInteger.DivRem(actual, denominator, out remainder);
            inexact = !remainder.IsZero;
            return truncated.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rounds digits to precision places, half to even. A tie needs a next digit of 5 with no
        /// nonzero digit after it and inexact false. For example, 125 at precision 2 gives 12, and
        /// 135 gives 14. A carry through all nines yields 1 followed by zeros and raises exponent.
        /// digits must be longer than precision.
        /// </summary>
        private static String RoundDigits(String digits, Int32 precision, Boolean inexact,
            ref Int32 exponent) {
            Char[] mantissa = digits.Substring(0, precision).ToCharArray();
            Char next = digits[precision];
            Boolean remainder = inexact;
            for(Int32 index = precision + 1; index < digits.Length && !remainder; index++) {
                remainder = digits[index] != '0';
            }
            // Truncates when the next digit is below 5, or when it is 5 with no remainder and an
            // even last digit.
            if(next <= '5' && !(next == '5' && (remainder ||
                (mantissa[precision - 1] - '0') % 2 == 1))) {
                return new String(mantissa);
            }
            Int32 carry = precision - 1;
            while(carry >= 0 && mantissa[carry] == '9') {
                mantissa[carry--] = '0';
            }
            if(carry >= 0) {
                mantissa[carry]++;
                return new String(mantissa);
            }
            exponent++;
            return "1" + new String('0', precision - 1);
        }

        /// <summary>
        /// Converts G15 output, which may use forms like 1.5E-07, into DecimalText layout: 1.5E-07
        /// gives digits 15 and exponent -7, so the result is 1.5e-7.
        /// </summary>
        private static String CanonicalDecimal(String text, Boolean negative) {
            text = text.TrimStart('-');
            Int32 marker = text.IndexOf('E');
            Int32 exponent = marker < 0 ? 0 : Int32.Parse(text.Substring(marker + 1), CultureInfo.InvariantCulture);
            String mantissa = marker < 0 ? text : text.Substring(0, marker);
            Int32 point = mantissa.IndexOf('.');
            if(point < 0) point = mantissa.Length;
            String digits = mantissa.Replace(".", "");
            Int32 leading = digits.Length - digits.TrimStart('0').Length;
            digits = digits.TrimStart('0').TrimEnd('0');
            exponent += point - leading - 1;
            return (negative ? "-" : "") + DecimalText(digits, exponent, -6, 21, false);
        }

        /// <summary>
        /// Rounds the exact double to 20 significant digits, half to even, and trims trailing
        /// zeros. It writes plain text for exponents -4 to 19, otherwise scientific form with at
        /// least two exponent digits, and appends .0 to plain integral results. For 1.5, the
        /// 20-digit quotient 15000000000000000000 trims to 15, giving 1.5.
        /// </summary>
        private static String BsonDoubleText(Int64 bits) {
            Boolean negative = bits < 0;
            UInt64 fraction = unchecked((UInt64)bits) & 0xFFFFFFFFFFFFFUL;
            Int32 rawExponent = (Int32)((unchecked((UInt64)bits) >> 52) & 0x7FF);
            if(rawExponent == 0 && fraction == 0) {
                return negative ? "-0.0" : "0.0";
            }

            BigInteger numerator = new BigInteger(rawExponent == 0 ? fraction : fraction | (1UL << 52));
            Int32 binaryExponent = rawExponent == 0 ? -1074 : rawExponent - 1023 - 52;
            BigInteger actual = binaryExponent < 0 ? numerator : numerator << binaryExponent;
            BigInteger denominator = binaryExponent < 0 ? BigInteger.One << -binaryExponent : BigInteger.One;

            Int32 exponent = (Int32)Math.Floor(Math.Log10(Math.Abs(BitConverter.Int64BitsToDouble(bits))));
            Int32 scale = 19 - exponent;
            if(scale >= 0) {
                actual *= PowersOfTen[scale];
            } else {
                denominator *= PowersOfTen[-scale];
            }
            // Corrects the Log10 estimate so the quotient has exactly 20 digits.
            if(actual < denominator * PowersOfTen[19]) {
                actual *= 10;
                exponent--;
            } else if(actual >= denominator * PowersOfTen[20]) {
                denominator *= 10;
                exponent++;
            }

            BigInteger remainder;
            BigInteger decimalDigits = BigInteger.DivRem(actual, denominator, out remainder);
            Int32 comparison = (remainder * 2).CompareTo(denominator);
            // Rounds up past the midpoint, or at the midpoint when the quotient is odd, which is
            // half to even.
            if(comparison > 0 || comparison == 0 && !decimalDigits.IsEven) {
                decimalDigits += 1;
            }
            String digits = decimalDigits.ToString(CultureInfo.InvariantCulture);
            // Rounding 99999999999999999999 up yields 21 digits; the exponent rises by one, and
            // the extra trailing zero is trimmed next.
            if(digits.Length > 20) {
                exponent++;
            }
            digits = digits.TrimEnd('0');
            String sign = negative ? "-" : "";
            String result = sign + DecimalText(digits, exponent, -4, 20, true);
            // For 2.0, the trimmed digits are 2 and the layout gives 2, so .0 is added to give
            // 2.0.
            return result.IndexOfAny(new[] { '.', 'e' }) >= 0 ? result : result + ".0";
        }

        /// <summary>
        /// digits are the significant digits starting from a nonzero digit, and exponent is the
        /// power of ten of the first one. Scientific form is used outside [plainMin, plainMax).
        /// With -6 and 21: 15 at exponent 2 gives 150, at -2 gives 0.015, and at -7 gives 1.5e-7,
        /// or 1.5e-07 when paddedExponent is set. digits must not be empty.
        /// </summary>
        private static String DecimalText(String digits, Int32 exponent, Int32 plainMin, Int32 plainMax,
            Boolean paddedExponent) {
            if(exponent < plainMin || exponent >= plainMax) {
                return digits[0] + (digits.Length > 1 ? "." + digits.Substring(1) : "") + "e" +
                    (exponent < 0 ? "-" : "+") +
                    Math.Abs(exponent).ToString(paddedExponent ? "D2" : "D", CultureInfo.InvariantCulture);
            }
            Int32 decimalPoint = exponent + 1;
            if(decimalPoint <= 0) {
                return "0." + new String('0', -decimalPoint) + digits;
            }
            if(decimalPoint >= digits.Length) {
                return digits + new String('0', decimalPoint - digits.Length);
            }
            return digits.Insert(decimalPoint, ".");
        }
    }
}
