/*
 * Turns shell-style UUID wrapper text such as a tag followed by a quoted UUID in parentheses into
 * a 16-byte MongoDBBinaryValue with a BSON binary subtype. ParseWrapper splits off the tag before
 * the first '(' and maps it to a subtype and byte order. It then strips one pair of matching
 * quotes and keeps only the hex digits. Finally it rearranges the bytes for the legacy layouts.
 * Any failed step returns null instead of throwing.
 */
using System;
using System.Text;

namespace MelsaVel.Source.Drivers.Mongo
{
    internal static class MongoDBUuidCodec
    {
        private const int UuidByteCount = 16;
        /// <summary>
        /// These are the BSON binary subtypes: 3 marks the older UUID encoding and 4 the standard
        /// one.
        /// </summary>
        private const byte LegacyUuidSubtype = 3;
        private const byte StandardUuidSubtype = 4;

        internal static MongoDBBinaryValue? ParseWrapper(string text)
        {
            var trimmed = text.Trim();
            var open = trimmed.IndexOf('(');
            if (open < 0 || !trimmed.EndsWith(")", StringComparison.Ordinal))
            {
                return null;
            }

            // The tag is not trimmed, so whitespace before '(' makes it match no known wrapper.
            var spec = WrapperSpecFor(trimmed.Substring(0, open));
            if (spec == null)
            {
                return null;
            }

            // Removes the surrounding parentheses and then only spaces and tabs from the argument
            // text.
            var arguments = trimmed.Substring(open + 1, trimmed.Length - open - 2).Trim(' ', '\t');
            var unquoted = Unquote(arguments);
            var bytes = unquoted == null ? null : BytesFromUuidString(unquoted);
            if (bytes == null)
            {
                return null;
            }

            return new MongoDBBinaryValue(Reorder(bytes, spec.Value.Order), spec.Value.Subtype);
        }

        /// <summary>
        /// Expects 16 input bytes, which follows from the 32 hex digits required upstream.
        /// </summary>
        private static byte[] Reorder(byte[] bytes, ByteOrder order)
        {
            var ordered = new byte[UuidByteCount];
            switch (order)
            {
                case ByteOrder.Identity:
                    Buffer.BlockCopy(bytes, 0, ordered, 0, UuidByteCount);
                    break;
                case ByteOrder.JavaLegacy:
                    // Reverses each 8-byte half separately, so input bytes 00..0F become 07 06 ..
                    // 00 followed by 0F 0E .. 08.
                    for (var index = 0; index < 8; index++)
                    {
                        ordered[index] = bytes[7 - index];
                        ordered[index + 8] = bytes[15 - index];
                    }
                    break;
                case ByteOrder.CSharpLegacy:
                    // Reverses the first four bytes and swaps the next two pairs, then copies the
                    // last eight unchanged. For example, 00 01 02 03 04 05 06 07 becomes 03 02 01
                    // 00 05 04 07 06.
                    ordered[0] = bytes[3];
                    ordered[1] = bytes[2];
                    ordered[2] = bytes[1];
                    ordered[3] = bytes[0];
                    ordered[4] = bytes[5];
                    ordered[5] = bytes[4];
                    ordered[6] = bytes[7];
                    ordered[7] = bytes[6];
                    Buffer.BlockCopy(bytes, 8, ordered, 8, 8);
                    break;
            }
            return ordered;
        }

        private static WrapperSpec? WrapperSpecFor(string tag)
        {
            // Tags match case-sensitively. Only the plain UUID tag yields subtype 4, while every
            // legacy alias yields subtype 3 and differs only in byte order.
            switch (tag)
            {
                case "UUID":
                    return new WrapperSpec(StandardUuidSubtype, ByteOrder.Identity);
                case "LegacyJavaUUID":
                case "JUUID":
                    return new WrapperSpec(LegacyUuidSubtype, ByteOrder.JavaLegacy);
                case "NUUID":
                case "LegacyCSharpUUID":
                case "CSUUID":
                    return new WrapperSpec(LegacyUuidSubtype, ByteOrder.CSharpLegacy);
                case "LUUID":
                case "LegacyPythonUUID":
                case "PYUUID":
                    return new WrapperSpec(LegacyUuidSubtype, ByteOrder.Identity);
                default:
                    return null;
            }
        }

        private static string Unquote(string value)
        {
            // The value must open and close with the same quote character, either double or
            // single. An empty pair of quotes passes this check but then fails the 32-digit count.
            if (value.Length < 2)
            {
                return null;
            }
            var quote = value[0];
            if (quote != value[value.Length - 1] || (quote != '"' && quote != '\''))
            {
                return null;
            }
            return value.Substring(1, value.Length - 2);
        }

        private static byte[] BytesFromUuidString(string value)
        {
            var hex = new StringBuilder(32);
            foreach (var character in value)
            {
                // Hyphens and braces are skipped wherever they appear, so both braced and
                // unhyphenated forms are accepted.
                if (character == '-' || character == '{' || character == '}')
                {
                    continue;
                }
                // Any other character, whitespace included, rejects the whole value.
                if (!IsAsciiHexDigit(character))
                {
                    return null;
                }
                hex.Append(character);
            }
            return hex.Length == 32 ? MongoScriptObjectId.DataFromHex(hex.ToString()) : null;
        }

        private static bool IsAsciiHexDigit(char character)
        {
            // Only ASCII ranges are accepted, in either letter case.
            return (character >= '0' && character <= '9')
                || (character >= 'a' && character <= 'f')
                || (character >= 'A' && character <= 'F');
        }

        private enum ByteOrder
        {
            Identity,
            JavaLegacy,
            CSharpLegacy
        }

        private readonly struct WrapperSpec
        {
            internal WrapperSpec(byte subtype, ByteOrder order)
            {
                Subtype = subtype;
                Order = order;
            }

            internal byte Subtype { get; }
            internal ByteOrder Order { get; }
        }
    }
}
