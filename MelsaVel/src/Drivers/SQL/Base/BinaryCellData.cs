/*
 * Detects which columns hold binary payloads, reads a cell back as bytes or as a short head plus
 * byte length for labels, and writes bytes back in the form the driver expects. Reading tries the
 * row's original binary first while the cell is unedited and hex-flagged, then a compact UTF-8
 * field, then the last raw text decoded by LastIsHex. GetBytes and TryGetHead follow that same
 * order, so a label always describes the bytes that would be read. Writing goes through Encode,
 * whose EncodedBinary flag picks between UpdateHex and Update. Content detection checks leading
 * signature bytes, then strict UTF-8 decoding.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Drivers.SQL.Base;

// Shared plumbing for binary cell editing: detection, labels, reading and writing payloads.
internal static class BinaryCellData
{
    /// <summary>
    /// ToHex indexes this string by a nibble from 0 to 15, so its output is uppercase; HexValue
    /// still reads both cases.
    /// </summary>
    private const string HexDigits = "0123456789ABCDEF";

    // Whether a column holds binary data, and how its payload is encoded.
    // PostgreSQL bytea is stored as `\x<hex>` text; every other driver stores the bytes
    // themselves.
    internal static bool IsFileColumn(ColumnInterface column, SQLDriver driver)
        => IsFileColumn(column, column.IsBytea(), driver);

    /// <summary>
    /// The isBytea overload lets callers pass a flag they already computed. A bytea flag counts
    /// unless the type is BQ_BYTES; without it, only SQL Server binary, varbinary and image columns
    /// qualify.
    /// </summary>
    internal static bool IsFileColumn(ColumnInterface column, bool isBytea, SQLDriver driver)
    {
        if (isBytea) return column.Type != DataType.BQ_BYTES;

        return driver == SQLDriver.MicrosoftSQLServer
            && column.Type is DataType.SS_BINARY or DataType.SS_VARBINARY or DataType.SS_IMAGE;
    }

    /// <summary>
    /// MySQL binary columns get file actions even though IsFileColumn returns false for them.
    /// </summary>
    internal static bool SupportsFileActions(ColumnInterface column, SQLDriver driver)
        => IsFileColumn(column, driver) || IsMySqlBinaryColumn(column);

    // MySQL binary columns are recognised by the binary character set (63).
    internal static bool IsMySqlBinaryColumn(ColumnInterface column)
    {
        // The charset is checked first, because the string and varchar types listed below count as
        // binary only under that charset.
        if (column.Charset != 63) return false;

        return column.Type is
            DataType.MS_BLOB or DataType.MS_LONG_BLOB or DataType.MS_MEDIUM_BLOB or
            DataType.MS_STRING or DataType.MS_TINY_BLOB or DataType.MS_VARCHAR or
            DataType.MS_VAR_STRING;
    }

    // ---- Reading a cell ----

    internal static byte[] GetBytes(RowInterface row, ColumnInterface column)
    {
        int index = column.Index;
        // A non-null constant means the cell shows a fixed value instead of a stored payload, so
        // it yields null, just like a NULL cell.
        if (row.Constant(index) != null) return null;

        // The original binary is used only while the cell is unedited; after an edit, the new
        // value lives in LastRaw.
        if (!row.IsModified(index) && row.IsHex(index))
        {
            var raw = row.Binary(column);
            if (raw != null)
            {
                return raw;
            }
        }

        string last = row.LastRaw(index);
        // A null raw value is a SQL NULL and stays null instead of becoming an empty array.
        if (last == null) return null;

        // Decode by the flag that produced `last`.
        if (row.LastIsHex(index)) return TryParseHex(last, out var hex) ? hex : null;

        // For example, bytea text "\x4142" gives {0x41, 0x42}, and any other type gives the UTF-8
        // bytes of the text. A hex-flagged value that fails to parse returned null on the line
        // above.
        return column.Type == DataType.PG_bytea ? DecodePostgresBytea(last) : Encoding.UTF8.GetBytes(last);
    }

    internal static bool TryGetLabel(RowInterface row, ColumnInterface column, out string label)
    {
        label = string.Empty;
        // Only one byte is needed, because TypeName looks only at the first byte.
        if (!TryGetHead(row, column, 1, out var head, out long length, out bool hexEncoded)) return false;

        // An empty payload passes -1, which makes TypeName answer "BINARY".
        int firstByte = head.Length == 0 ? -1 : head[0];
        label = Label(firstByte, length, hexEncoded);
        return true;
    }

    // `length` counts BINARY bytes (a hex payload is half its character length) and
    // `hexEncoded` is the flag that produced the head (see RowHexExtensions.LastIsHex).
    internal static bool TryGetHead(RowInterface row, ColumnInterface column, int count, out byte[] head,
                                    out long length, out bool hexEncoded)
    {
        head = Array.Empty<byte>();
        length = 0;
        hexEncoded = false;

        int index = column.Index;
        // A constant cell has no payload, so no label is produced.
        if (row.Constant(index) != null) return false;

        if (!row.IsModified(index))
        {
            if (row.IsHex(index))
            {
                var raw = row.Binary(column);
                if (raw != null)
                {
                    // For original binary data, length is its real byte count, and hexEncoded is
                    // true because IsHex produced it.
                    head = Take(raw, count);
                    length = raw.Length;
                    hexEncoded = true;
                    return true;
                }
            }

            // Compact rows let the head come from a slice of the stored UTF-8 field without
            // building the whole string. If TryHeadFromField declines, for example with non-ASCII
            // escape bytea, control drops to the LastRaw fallback.
            if (row is CompactRowData compact && compact.TryGetCompactUtf8Field(index, out var field)
                && TryHeadFromField(field, count, row.IsHex(index), column, out head, out length, out hexEncoded))
            {
                return true;
            }
        }

        // Same flag as GetBytes uses to parse `last`, so the head always describes that payload.
        string last = row.LastRaw(index);
        if (last == null) return false;

        // This path always succeeds once a raw value exists, even if its hex is malformed;
        // ParseHexHead then returns only the bytes it could read.
        HeadFromText(last, count, row.LastIsHex(index), column, out head, out length, out hexEncoded);
        return true;
    }

    private static bool TryHeadFromField(CompactUtf8Field field, int count, bool isHex, ColumnInterface column,
                                         out byte[] head, out long length, out bool hexEncoded)
    {
        head = Array.Empty<byte>();
        length = 0;
        hexEncoded = false;

        if (isHex)
        {
            // Each byte takes two hex chars. For example, with count 1 and field "89504E47", the
            // slice "89" gives head {0x89} and length 4.
            head = ParseHexHead(field.GetSlice(0, Math.Min(field.ByteLength, count * 2)), 0, count);
            length = field.ByteLength / 2;
            hexEncoded = true;
            return true;
        }

        if (column.Type == DataType.PG_bytea)
        {
            // The slice leaves room for the two-char "\x" prefix ahead of count hex pairs.
            var text = field.GetSlice(0, Math.Min(field.ByteLength, 2 + count * 2));
            if (text.StartsWith("\\x", StringComparison.Ordinal))
            {
                head = ParseHexHead(text, 2, count);
                // The length leaves out the prefix: "\x4142" has a ByteLength of 6, which gives 2
                // bytes.
                length = Math.Max(0, field.ByteLength - 2) / 2;
                hexEncoded = true;
                return true;
            }

            // Classic escape bytea is ASCII-only; a non-ASCII multi-byte field cannot be
            // walked byte-by-byte, so leave it to the full fallback.
            if (!field.IsAscii()) return false;

            // Escape lengths vary, so the binary length is known only after scanning the whole
            // field. The field is fed in 65536-char slices, and the scanner carries any partial
            // escape across a slice boundary.
            var scanner = new EscapeByteaScanner(count);
            for (int offset = 0; offset < field.ByteLength; offset += 65536)
            {
                scanner.Feed(field.GetSlice(offset, Math.Min(65536, field.ByteLength - offset)));
            }
            // Flush emits a trailing backslash or an incomplete escape as literal bytes, as
            // DecodePostgresBytea does.
            scanner.Flush();
            head = scanner.Head();
            length = scanner.Length;
            return true;
        }

        // Other types are measured as UTF-8: the head is cut from the re-encoded leading slice,
        // and the length is the field's full byte length.
        var bytes = Encoding.UTF8.GetBytes(field.GetSlice(0, Math.Min(field.ByteLength, count + 4)));
        head = Take(bytes, count);
        length = field.ByteLength;
        return true;
    }

    private static void HeadFromText(string text, int count, bool isHex, ColumnInterface column,
                                     out byte[] head, out long length, out bool hexEncoded)
    {
        if (isHex)
        {
            head = ParseHexHead(text, 0, count);
            // An odd trailing hex char is dropped by the integer division.
            length = text.Length / 2;
            hexEncoded = true;
            return;
        }

        if (column.Type == DataType.PG_bytea)
        {
            if (text.StartsWith("\\x", StringComparison.Ordinal))
            {
                head = ParseHexHead(text, 2, count);
                // For example, "\x0102" gives (6 - 2) / 2 = 2 bytes.
                length = (text.Length - 2) / 2;
                hexEncoded = true;
                return;
            }

            // Plain text is already whole, so it is fed in one call.
            var scanner = new EscapeByteaScanner(count);
            scanner.Feed(text);
            scanner.Flush();
            head = scanner.Head();
            length = scanner.Length;
            hexEncoded = false;
            return;
        }

        // Chars may expand to more than one UTF-8 byte, so cut a cap's worth of chars and trim.
        int take = Math.Min(text.Length, count);
        // This keeps a surrogate pair together. With count 1 and text "😀a", the first char is a
        // high surrogate, so take becomes 2; the emoji encodes to 4 bytes, and Take keeps 0xF0.
        if (take > 0 && take < text.Length && char.IsHighSurrogate(text[take - 1])) take++;

        var headBytes = Encoding.UTF8.GetBytes(text[..take]);
        head = Take(headBytes, count);

        // The length is in UTF-8 bytes, not chars, so "é" counts as 2.
        length = Encoding.UTF8.GetByteCount(text);
        hexEncoded = false;
    }

    // ---- Signatures & labels ----

    internal static bool IsImage(byte[] head) => ImageExtension(head) != null;

    // " - 100 KB" prefixed with the detected type.
    internal static string Label(int firstByte, long length, bool hexEncoded)
        => $"{TypeName(firstByte, length, hexEncoded)} - {PrettySize(length)}";

    internal static string TypeName(int firstByte, long length, bool hexEncoded)
    {
        // A decoded binary value needs at least 1 byte and a text value at least 2; anything
        // shorter reports "BINARY".
        if (firstByte < 0 || length < (hexEncoded ? 1 : 2)) return "BINARY";

        return firstByte switch
        {
            0xFF => "JPEG",                    // FF D8 FF
            0x89 => "PNG",                     // 89 50 4E 47
            0x47 => "GIF",                     // 47 49 46 38
            0x52 => "WEBP",                    // 52 49 46 46 .. WEBP
            0x25 or 0x44 => "PDF",
            0x6E or 0x78 => "TXT",
            0x46 => "Text plain",
            0x22 => "CSV",
            0x03 or 0x04 or 0x4B => "ZIP",
            _ => "BINARY",
        };
    }

    /// <summary>
    /// Units are decimal and use integer division with a strict greater-than: 1000 gives "1000
    /// bytes", 1500 gives "1 KB", and 2500000 gives "2 MB".
    /// </summary>
    internal static string PrettySize(long size)
        => size > 1_000_000 ? $"{size / 1_000_000} MB"
         : size > 1_000 ? $"{size / 1_000} KB"
         : $"{size} bytes";

    // ---- Writing a cell ----

    internal static void SetBytes(RowInterface row, ColumnInterface column, byte[] bytes, SQLDriver driver)
    {
        if (bytes == null)
        {
            // Writes a real NULL — the same shape as a keyboard-cleared cell.
            row.Update(null, column.Index);
            return;
        }

        // The encoding depends on both the column type and the driver, so the same bytes can be
        // stored differently.
        var encoded = Encode(column, bytes, driver);
        encoded.ApplyTo(row, column.Index);
    }

    // PostgreSQL bytea (except on Vertica) is written as `\x` text; everything else as hex.
    internal static EncodedBinary Encode(ColumnInterface column, byte[] bytes, SQLDriver driver)
    {
        // On Vertica, even bytea columns take the plain hex branch and go through UpdateHex.
        if (column.Type == DataType.PG_bytea && driver != SQLDriver.Vertica)
        {
            // The flag is false because "\x..." text is not bare hex, so ApplyTo stores it with
            // Update.
            return new EncodedBinary(ToHex(bytes, "\\x"), false);
        }

        return new EncodedBinary(ToHex(bytes), true);
    }

    // ---- Payload encodings ----

    internal static string ToHex(byte[] bytes, string prefix = "")
    {
        // The buffer holds the prefix plus two chars per byte: {0xAB} with prefix "\x" gives
        // "\xAB".
        var chars = new char[prefix.Length + bytes.Length * 2];
        prefix.CopyTo(0, chars, 0, prefix.Length);

        int k = prefix.Length;
        for (int i = 0; i < bytes.Length; i++)
        {
            byte b = bytes[i];
            chars[k++] = HexDigits[b >> 4];
            chars[k++] = HexDigits[b & 0x0F];
        }

        return new string(chars);
    }

    internal static bool TryParseHex(string text, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        // An odd length fails at once; an empty string succeeds with an empty array.
        if (text.Length % 2 != 0) return false;

        var result = new byte[text.Length / 2];
        for (int i = 0; i < result.Length; i++)
        {
            int high = HexValue(text[i * 2]);
            int low = HexValue(text[i * 2 + 1]);
            // Any non-hex char fails the whole parse and leaves bytes empty.
            if (high < 0 || low < 0) return false;

            result[i] = (byte)((high << 4) | low);
        }

        bytes = result;
        return true;
    }

    // Decodes either the `\x` hex format or classic backslash octet escaping.
    internal static byte[] DecodePostgresBytea(string text)
    {
        if (text.StartsWith("\\x", StringComparison.Ordinal))
        {
            // Malformed hex after the prefix gives an empty array, not null.
            return TryParseHex(text[2..], out var hex) ? hex : Array.Empty<byte>();
        }

        // Each char yields at most one byte, so text.Length is an upper bound; the array is
        // trimmed afterwards.
        var result = new byte[text.Length];
        int count = 0;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\\' && i + 1 < text.Length)
            {
                if (text[i + 1] == '\\')
                {
                    result[count++] = (byte)'\\';
                    i++;
                    continue;
                }

                // Three octal digits form one byte: "\101" is 1*64 + 0*8 + 1 = 65. A backslash
                // that matches neither form falls through and is kept as a literal byte.
                if (i + 3 < text.Length && IsOctal(text[i + 1]) && IsOctal(text[i + 2]) && IsOctal(text[i + 3]))
                {
                    result[count++] = (byte)((text[i + 1] - '0') * 64 + (text[i + 2] - '0') * 8 + (text[i + 3] - '0'));
                    i += 3;
                    continue;
                }
            }

            // Casting keeps only the low 8 bits of each char.
            result[count++] = (byte)c;
        }

        // With no escapes found, the buffer is already exact and is returned without copying.
        if (count == result.Length) return result;

        var trimmed = new byte[count];
        Buffer.BlockCopy(result, 0, trimmed, 0, count);
        return trimmed;
    }

    // ---- Content detection ----

    internal static BinaryContentKind DetectContent(byte[] bytes)
    {
        // Checks run in order: image signatures, then PDF, then strict text; anything else is
        // Binary. An empty array decodes as empty text.
        if (ImageExtension(bytes) != null) return BinaryContentKind.Image;

        if (StartsWith(bytes, 0x25, 0x50, 0x44, 0x46, 0x2D)) return BinaryContentKind.Pdf; // %PDF-

        return TryDecodeText(bytes, out string _) ? BinaryContentKind.Text : BinaryContentKind.Binary;
    }

    // Strict UTF-8 decode: any invalid sequence or embedded NUL means binary.
    internal static bool TryDecodeText(byte[] bytes, out string text)
    {
        text = string.Empty;
        // The NUL check runs before decoding, because NUL is valid UTF-8 yet marks the data as
        // binary here.
        if (Array.IndexOf(bytes, (byte)0) >= 0) return false;

        try
        {
            // With throwOnInvalidBytes set, GetString throws instead of substituting replacement
            // chars, which turns bad bytes into a false result.
            text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    internal static string FileExtension(byte[] bytes)
    {
        var image = ImageExtension(bytes);
        if (image != null) return image;

        if (StartsWith(bytes, 0x25, 0x50, 0x44, 0x46, 0x2D)) return "pdf"; // %PDF-
        // ZIP is checked before text, because its signature bytes are printable ASCII.
        if (StartsWith(bytes, 0x50, 0x4B, 0x03, 0x04)) return "zip"; // PK..

        if (TryDecodeText(bytes, out string text))
        {
            var trimmedStart = text.TrimStart();
            // JSON is guessed from the first non-whitespace char alone.
            if (trimmedStart.StartsWith("{", StringComparison.Ordinal) || trimmedStart.StartsWith("[", StringComparison.Ordinal)) return "json";
            // A leading double-quote byte is taken as CSV; other text is txt.
            return bytes.Length > 0 && bytes[0] == 0x22 ? "csv" : "txt";
        }

        return "bin";
    }

    private static string ImageExtension(byte[] bytes)
    {
        if (StartsWith(bytes, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A)) return "png";
        if (StartsWith(bytes, 0xFF, 0xD8, 0xFF)) return "jpg";
        if (StartsWith(bytes, 0x47, 0x49, 0x46, 0x38)) return "gif"; // GIF8
        // BMP and ICO also need a minimum length, so short data with a matching prefix is not
        // reported as an image.
        if (StartsWith(bytes, 0x42, 0x4D) && bytes.Length > 14) return "bmp"; // BM plus a plausible header size
        if (StartsWith(bytes, 0x52, 0x49, 0x46, 0x46) && bytes.Length >= 12
            && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50) return "webp";
        if (StartsWith(bytes, 0x49, 0x49, 0x2A, 0x00) || StartsWith(bytes, 0x4D, 0x4D, 0x00, 0x2A)) return "tiff";
        if (StartsWith(bytes, 0x00, 0x00, 0x01, 0x00) && bytes.Length > 6) return "ico";
        return null;
    }

    private static bool StartsWith(byte[] bytes, params byte[] signature)
    {
        // Data shorter than the signature never matches, so empty arrays fall through every check.
        if (bytes.Length < signature.Length) return false;
        for (int i = 0; i < signature.Length; i++)
        {
            if (bytes[i] != signature[i]) return false;
        }
        return true;
    }

    // ---- Internals ----

    private static byte[] Take(byte[] bytes, int count)
    {
        // A short enough array is returned as is, not copied.
        if (bytes.Length <= count) return bytes;

        var result = new byte[count];
        Buffer.BlockCopy(bytes, 0, result, 0, count);
        return result;
    }

    private static byte[] ParseHexHead(string text, int start, int count)
    {
        // The result is capped by count and by the hex pairs after start; Max(0) covers a start
        // past the end.
        int available = Math.Max(0, Math.Min(count, (text.Length - start) / 2));
        var head = new byte[available];

        for (int i = 0; i < available; i++)
        {
            int value = ParseHexByte(text, start + i * 2);
            // Parsing stops at the first invalid pair and keeps the bytes read so far.
            if (value < 0) return Take(head, i);
            head[i] = (byte)value;
        }

        return head;
    }

    private static int ParseHexByte(string text, int start)
    {
        if (text.Length < start + 2) return -1;

        int high = HexValue(text[start]);
        int low = HexValue(text[start + 1]);
        return (high >= 0 && low >= 0) ? (high << 4) | low : -1;
    }

    private static int HexValue(char c)
    {
        // Both letter cases are accepted; any other char gives -1, which callers treat as a
        // failure.
        if (c >= '0' && c <= '9') return c - '0';
        if (c >= 'A' && c <= 'F') return c - 'A' + 10;
        if (c >= 'a' && c <= 'f') return c - 'a' + 10;
        return -1;
    }

    private static bool IsOctal(char c) => c >= '0' && c <= '7';

    // Incremental classic-escape-bytea decoder: a complete \ooo escape costs four chars, so
    // a text longer than its retained head must still continue across chunk boundaries.
    private sealed class EscapeByteaScanner(int headCount)
    {
        /// <summary>
        /// Only the first headCount bytes are kept, while Length counts every decoded byte.
        /// </summary>
        private readonly byte[] HeadBytes = new byte[headCount];
        /// <summary>
        /// Holds the backslash and up to two octal digits; a third octal digit completes the
        /// escape.
        /// </summary>
        private readonly char[] Pending = new char[3];
        private int HeadCount;
        private int PendingCount;

        internal long Length { get; private set; }

        internal byte[] Head() => BinaryCellData.Take(HeadBytes, HeadCount);

        internal void Feed(string text)
        {
            for (int i = 0; i < text.Length; i++) Feed(text[i]);
        }

        private void Feed(char c)
        {
            // PendingCount is the state: 0 means idle, 1 means a backslash was seen, and 2 or 3
            // mean one or two octal digits were seen.
            switch (PendingCount)
            {
                case 0:
                    if (c == '\\') { Pending[0] = c; PendingCount = 1; }
                    else Emit(c);
                    break;

                case 1:
                    // A doubled backslash yields one backslash. A backslash followed by a
                    // non-octal char is emitted literally, together with that char.
                    if (c == '\\') { PendingCount = 0; Emit('\\'); }
                    else if (IsOctal(c)) { Pending[1] = c; PendingCount = 2; }
                    else { PendingCount = 0; Emit('\\'); Emit(c); }
                    break;

                case 2:
                    if (IsOctal(c)) { Pending[2] = c; PendingCount = 3; }
                    else { Flush(); Feed(c); }
                    break;

                default:
                    if (IsOctal(c))
                    {
                        PendingCount = 0;
                        // For example, pending "\", "1", "0" and then c = '1' emit 65.
                        Emit((char)((Pending[1] - '0') * 64 + (Pending[2] - '0') * 8 + (c - '0')));
                    }
                    else { Flush(); Feed(c); }
                    break;
            }
        }

        internal void Flush()
        {
            // Flush runs at the end of the input, so a dangling escape is counted in Length.
            for (int i = 0; i < PendingCount; i++) Emit(Pending[i]);
            PendingCount = 0;
        }

        private void Emit(char c)
        {
            // Bytes past the head are counted but not kept.
            if (HeadCount < HeadBytes.Length) HeadBytes[HeadCount++] = (byte)c;
            Length++;
        }
    }
}

// How an encoder wants its payload stored (BinaryCellData.Encode). Postgres `\x..` text is
// not hex, so the two kinds are not interchangeable; ApplyTo picks the matching update.
internal readonly struct EncodedBinary(string text, bool isHex)
{
    internal string Text { get; } = text;
    internal bool IsHex { get; } = isHex;

    internal void ApplyTo(RowInterface row, int index)
    {
        // The flag decides the update: hex payloads use UpdateHex and Postgres "\x" text uses
        // Update, because the two are not interchangeable.
        if (IsHex) row.UpdateHex(Text, index);
        else row.Update(Text, index);
    }
}

// The hex flag of the value currently held by a cell: the edited flag when modified, else the original.
internal static class RowHexExtensions
{
    /// <summary>
    /// EditedIsHex can be null; then the original flag applies even to an edited cell.
    /// </summary>
    internal static bool LastIsHex(this RowInterface row, int index)
        => row.IsModified(index) ? row.EditedIsHex(index) ?? row.IsHex(index) : row.IsHex(index);
}
