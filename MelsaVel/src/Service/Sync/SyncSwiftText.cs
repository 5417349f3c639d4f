using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MelsaVel.Source.Service.Sync;

/// <summary>
/// Text rules the sync code relies on: strict whole-number parsing (an optional sign and digits,
/// nothing else), trimming and splitting on every Unicode whitespace and newline, UTF-8 decoding
/// that replaces bad bytes, and walking a string by Unicode scalar.
/// </summary>
internal static class SyncSwiftText
{
    private static readonly char[] Newlines = ['\n', '\r', '\u000B', '\u000C', '\u0085', '\u2028', '\u2029'];

    /// <summary>UTF-8 bytes as text; invalid sequences become U+FFFD.</summary>
    public static string Decode(byte[] bytes, int offset, int count) => new UTF8Encoding(false, false).GetString(bytes, offset, count);

    public static int? ParseInt(string text) => ParseInt64(text) is long value && value >= int.MinValue && value <= int.MaxValue ? (int)value : null;

    /// <summary>A sign and ASCII digits only; anything else, including spaces, gives null.</summary>
    public static long? ParseInt64(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var digits = text[0] == '+' || text[0] == '-' ? text.Substring(1) : text;
        if (digits.Length == 0 || !digits.All(char.IsAsciiDigit)) return null;
        return long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    /// <summary>The text without leading and trailing whitespace and newlines.</summary>
    public static string TrimWhitespaces(string text) => text.Trim();

    /// <summary>The lines of the text, split at every kind of newline, empty lines left out.</summary>
    public static List<string> SplitOnNewline(string text) => text.Split(Newlines, StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>
    /// How many UTF-16 units from <paramref name="start"/> the leading run of scalars takes for
    /// which the test holds; the test gets the text, the scalar's index and its length in units.
    /// </summary>
    public static int PrefixLength(string text, int start, Func<string, int, int, bool> test)
    {
        var index = start;
        while (index < text.Length)
        {
            var length = char.IsSurrogatePair(text, index) ? 2 : 1;
            if (!test(text, index, length)) break;
            index += length;
        }
        return index - start;
    }

    /// <summary>The first <paramref name="count"/> scalars of the text.</summary>
    public static string Prefix(string text, int count)
    {
        var index = 0;
        for (var taken = 0; taken < count && index < text.Length; taken++)
            index += char.IsSurrogatePair(text, index) ? 2 : 1;
        return text.Substring(0, index);
    }

    public static bool IsLetter(string text, int index) => char.IsLetter(text, index);

    public static bool IsNumber(string text, int index) => char.IsNumber(text, index);
}

/// <summary>How the sync screens and logs name a database on a connection.</summary>
internal static class SyncLabel
{
    public static string Database(string database, string placeName) =>
        string.IsNullOrEmpty(placeName) ? database : placeName + " / " + database;
}

/// <summary>A table in the source list, and whether it has partitions or child tables.</summary>
internal sealed record SyncTableInfo(SyncObjectName Name, bool HasChildren);
