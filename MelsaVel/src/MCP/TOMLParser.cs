/*
 * Parses TOML-style text into a tree of dictionaries with ordinal string keys, by recursive
 * descent over an array of Unicode code points. The constructor converts the text once, and Parse
 * walks it statement by statement with a single cursor. It tracks the path of the current table
 * header so that each key/value line goes into the tree through Insert. Value reads strings,
 * arrays and inline tables itself and keeps any other value as raw text, and BasicString and
 * LiteralString handle the quoted forms. Failures come back as null or false, and Parse then
 * returns null for the whole input rather than a partial tree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MelsaVel.Source.MCP
{
    internal sealed class TOMLParser
    {
        /// <summary>
        /// Caps nesting of arrays and inline tables so recursion stays bounded: 512 nested levels
        /// are accepted and the 513th is rejected.
        /// </summary>
        private const int MaxNesting = 512;
        /// <summary>
        /// Cannot collide with real input, because every entry in scalars is a char value or code
        /// point and so is never negative.
        /// </summary>
        private const int EndOfText = -1;

        /// <summary>
        /// A surrogate pair takes one entry, so index and all offsets count code points, not UTF-16
        /// units.
        /// </summary>
        private readonly int[] scalars;
        private readonly Dictionary<string, TOMLValue> root = new(StringComparer.Ordinal);
        private int index;
        /// <summary>
        /// Key path of the current header; empty at top level. It becomes null after a [[...]]
        /// header, and key/value lines that follow are then checked for syntax but not stored.
        /// </summary>
        private List<string> table = new();

        public TOMLParser(string text)
        {
            scalars = ToScalars(text);
        }

        /// <summary>
        /// Neither root nor index is reset, so a second call finds the cursor at the end and
        /// returns the same dictionary.
        /// </summary>
        public Dictionary<string, TOMLValue> Parse()
        {
            while (true)
            {
                SkipTrivia(newlines: true);
                int next = Peek(0);
                if (next == EndOfText)
                {
                    return root;
                }

                if (next == '[') // '['
                {
                    // Treated as [[ only when the two brackets are adjacent.
                    bool array = Peek(1) == '['; // '['
                    index += array ? 2 : 1;
                    SkipTrivia(newlines: false);
                    List<string> path = KeyPath();
                    if (path == null)
                    {
                        return null;
                    }

                    SkipTrivia(newlines: false);
                    if (!Consume(array ? "]]" : "]"))
                    {
                        return null;
                    }

                    // When the name already holds a value whose Kind is Table, Insert leaves it in
                    // place, so reopening a header keeps the keys already stored under it.
                    table = array ? null : path;
                    if (!array && !Insert(TOMLValue.NewTable(), path, root, header: true))
                    {
                        return null;
                    }
                }
                else
                {
                    List<string> path = KeyPath();
                    if (path == null)
                    {
                        return null;
                    }

                    SkipTrivia(newlines: false);
                    if (!Consume("="))
                    {
                        return null;
                    }

                    TOMLValue value = Value(0);
                    if (value == null)
                    {
                        return null;
                    }

                    // A null table means the line follows a [[...]] header, and the value is
                    // dropped.
                    if (table != null)
                    {
                        // Under [server], the line port = 80 is stored at server.port; at top
                        // level the prefix is empty.
                        List<string> complete = new(table);
                        complete.AddRange(path);
                        if (!Insert(value, complete, root, header: false))
                        {
                            return null;
                        }
                    }
                }

                // Only one statement is allowed per line: in a = 1 b = 2 the b follows the value
                // and Parse returns null. A trailing comment is skipped first.
                SkipTrivia(newlines: false);
                int terminator = Peek(0);
                if (terminator != EndOfText && !IsNewline(terminator))
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Walks the path and creates missing intermediate tables. It fails on an empty path or
        /// when an intermediate value's MutableTable is null. An existing final key is overwritten,
        /// so a = 1 followed by a = 2 leaves 2.
        /// </summary>
        private static bool Insert(TOMLValue value, IReadOnlyList<string> path,
            Dictionary<string, TOMLValue> dictionary, bool header)
        {
            if (path.Count == 0)
            {
                return false;
            }

            Dictionary<string, TOMLValue> parent = dictionary;
            for (int component = 0; component < path.Count - 1; component++)
            {
                if (parent.TryGetValue(path[component], out TOMLValue existing))
                {
                    Dictionary<string, TOMLValue> table = existing.MutableTable;
                    if (table == null)
                    {
                        return false;
                    }

                    parent = table;
                }
                else
                {
                    TOMLValue newTable = TOMLValue.NewTable();
                    parent[path[component]] = newTable;
                    parent = newTable.MutableTable;
                }
            }

            string final = path[path.Count - 1];
            // Exception for headers only: an existing table under the final name is kept, not
            // replaced.
            if (header && parent.TryGetValue(final, out TOMLValue existingValue)
                && existingValue.Kind == TOMLValue.ValueKind.Table)
            {
                return true;
            }

            parent[final] = value;
            return true;
        }

        private int Peek(int offset)
        {
            int position = index + offset;
            return position >= scalars.Length ? EndOfText : scalars[position];
        }

        /// <summary>
        /// Matches the literal against scalars and advances only on a full match, leaving index
        /// unchanged otherwise, so callers can test one alternative after another.
        /// </summary>
        private bool Consume(string text)
        {
            if (index + text.Length > scalars.Length)
            {
                return false;
            }

            for (int offset = 0; offset < text.Length; offset++)
            {
                if (scalars[index + offset] != text[offset])
                {
                    return false;
                }
            }

            index += text.Length;
            return true;
        }

        private static bool IsNewline(int scalar)
        {
            return scalar == '\n' || scalar == '\r';
        }

        /// <summary>
        /// Newlines are skipped only on request; a comment runs up to the newline but not past it,
        /// so callers that need the line end still see it.
        /// </summary>
        private void SkipTrivia(bool newlines)
        {
            while (true)
            {
                int next = Peek(0);
                if (next == EndOfText)
                {
                    return;
                }

                if (next == ' ' || next == '\t' || (newlines && IsNewline(next)))
                {
                    index++;
                    continue;
                }

                if (next == '#')
                {
                    while (true)
                    {
                        int comment = Peek(0);
                        if (comment == EndOfText || IsNewline(comment))
                        {
                            break;
                        }

                        index++;
                    }

                    continue;
                }

                return;
            }
        }

        /// <summary>
        /// Reads dotted keys with optional whitespace around the dots: a . "b c" gives [a, b c]. An
        /// empty segment, as in a..b, makes Key return null and the path fails.
        /// </summary>
        private List<string> KeyPath()
        {
            List<string> path = new();
            while (true)
            {
                SkipTrivia(newlines: false);
                string key = Key();
                if (key == null)
                {
                    return null;
                }

                path.Add(key);
                SkipTrivia(newlines: false);
                if (Peek(0) != '.') // '.'
                {
                    return path;
                }

                index++;
            }
        }

        /// <summary>
        /// Quoted keys use the string readers. Bare keys take letters, ASCII digits, underscore and
        /// hyphen, and an empty bare key yields null.
        /// </summary>
        private string Key()
        {
            int next = Peek(0);
            if (next == '"') // '"'
            {
                return BasicString();
            }

            if (next == '\'') // '\''
            {
                return LiteralString();
            }

            int start = index;
            while (true)
            {
                int scalar = Peek(0);
                if (scalar == EndOfText || !(IsAlphabetic(scalar) || scalar >= '0' && scalar <= '9'
                    || scalar == '_' || scalar == '-'))
                {
                    break;
                }

                index++;
            }

            return index > start ? FromScalars(start, index) : null;
        }

        /// <summary>
        /// Returns null on any syntax error, on too deep nesting, or when no value text is present.
        /// </summary>
        private TOMLValue Value(int depth)
        {
            SkipTrivia(newlines: false);
            int next = Peek(0);
            if (next == '"') // '"'
            {
                string text = BasicString();
                return text != null ? TOMLValue.String(text) : null;
            }

            if (next == '\'') // '\''
            {
                string text = LiteralString();
                return text != null ? TOMLValue.String(text) : null;
            }

            if (next == '[') // '['
            {
                if (depth >= MaxNesting)
                {
                    return null;
                }

                index++;
                List<TOMLValue> items = new();
                while (true)
                {
                    // Newlines and comments may sit between items, and a trailing comma is
                    // accepted: [1, 2,] yields two items, because after the comma the loop finds
                    // the closing bracket first.
                    SkipTrivia(newlines: true);
                    if (Consume("]"))
                    {
                        return TOMLValue.Array(items);
                    }

                    TOMLValue item = Value(depth + 1);
                    if (item == null)
                    {
                        return null;
                    }

                    items.Add(item);
                    SkipTrivia(newlines: true);
                    if (Consume("]"))
                    {
                        return TOMLValue.Array(items);
                    }

                    if (!Consume(","))
                    {
                        return null;
                    }
                }
            }

            if (next == '{') // '{'
            {
                if (depth >= MaxNesting)
                {
                    return null;
                }

                index++;
                TOMLValue inline = TOMLValue.NewTable();
                Dictionary<string, TOMLValue> table = inline.MutableTable;
                while (true)
                {
                    SkipTrivia(newlines: true);
                    if (Consume("}"))
                    {
                        return inline;
                    }

                    List<string> path = KeyPath();
                    if (path == null)
                    {
                        return null;
                    }

                    SkipTrivia(newlines: false);
                    if (!Consume("="))
                    {
                        return null;
                    }

                    TOMLValue item = Value(depth + 1);
                    // Inserting into the inline table's own dictionary makes dotted keys inside it
                    // nest within it, and a repeated key overwrites the earlier one.
                    if (item == null || !Insert(item, path, table, header: false))
                    {
                        return null;
                    }

                    SkipTrivia(newlines: true);
                    if (Consume("}"))
                    {
                        return inline;
                    }

                    if (!Consume(","))
                    {
                        return null;
                    }
                }
            }

            {
                // Other values (numbers, booleans, dates and the rest) are not interpreted here.
                // The run up to whitespace, comma, closing bracket or brace, comment or newline
                // becomes TOMLValue.Other, so port = 8080 # x yields Other("8080"), and an empty
                // run yields null.
                int start = index;
                while (true)
                {
                    int scalar = Peek(0);
                    if (scalar == EndOfText || scalar == ' ' || scalar == '\t' || scalar == ',' || scalar == ']'
                        || scalar == '}' || scalar == '#' || IsNewline(scalar))
                    {
                        break;
                    }

                    index++;
                }

                return index > start ? TOMLValue.Other(FromScalars(start, index)) : null;
            }
        }

        /// <summary>
        /// Called with the cursor on the opening quote.
        /// </summary>
        private string BasicString()
        {
            // An empty "" is not taken as triple: Consume fails on the third scalar, the
            // single-quote path skips one quote, and the next quote closes the empty string.
            bool multiline = Consume("\"\"\"");
            if (!multiline)
            {
                index++;
            }

            // A newline right after the opening triple quote is dropped, whether it is written
            // as '\n' or as "\r\n".
            if (multiline && (Peek(0) == '\n' || Peek(0) == '\r' && Peek(1) == '\n'))
            {
                index += Peek(0) == '\r' ? 2 : 1;
            }

            StringBuilder builder = new();
            while (true)
            {
                int scalar = Peek(0);
                if (scalar == EndOfText)
                {
                    return null;
                }

                // A multiline string closes at the first """ found.
                if (multiline ? Consume("\"\"\"") : scalar == '"')
                {
                    if (!multiline)
                    {
                        index++;
                    }

                    return builder.ToString();
                }

                if (!multiline && IsNewline(scalar))
                {
                    return null;
                }

                index++;
                if (scalar != '\\')
                {
                    AppendScalar(builder, scalar);
                    continue;
                }

                int escape = Peek(0);
                if (escape == EndOfText)
                {
                    return null;
                }

                index++;
                switch (escape)
                {
                    case 'b':
                        builder.Append('\b');
                        break;
                    case 't':
                        builder.Append('\t');
                        break;
                    case 'n':
                        builder.Append('\n');
                        break;
                    case 'f':
                        builder.Append('\f');
                        break;
                    case 'r':
                        builder.Append('\r');
                        break;
                    case '"':
                        builder.Append('"');
                        break;
                    case '\\':
                        builder.Append('\\');
                        break;
                    case 'u':
                    case 'U':
                    {
                        int count = escape == 'u' ? 4 : 8;
                        // ParseHex indexes scalars without bounds checks, so the digits must fit
                        // before it is called.
                        if (index + count > scalars.Length)
                        {
                            return null;
                        }

                        uint? code = ParseHex(index, count);
                        // Surrogate code points and values above 0x10FFFF are rejected.
                        if (code == null || !IsValidScalar(code.Value))
                        {
                            return null;
                        }

                        AppendScalar(builder, (int)code.Value);
                        index += count;
                        break;
                    }
                    // A backslash before whitespace joins lines in a multiline string: every
                    // following space, tab and newline is skipped. A single-line string rejects
                    // it.
                    case '\n':
                    case '\r':
                    case ' ':
                    case '\t':
                        if (!multiline)
                        {
                            return null;
                        }

                        while (true)
                        {
                            int whitespace = Peek(0);
                            if (whitespace != ' ' && whitespace != '\t' && !IsNewline(whitespace))
                            {
                                break;
                            }

                            index++;
                        }

                        break;
                    // Any other escape character fails the string.
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// No escapes are processed; the text between the quotes is taken verbatim, with the same
        /// leading-newline trim as BasicString for the multiline form.
        /// </summary>
        private string LiteralString()
        {
            bool multiline = Consume("'''");
            if (!multiline)
            {
                index++;
            }

            if (multiline && (Peek(0) == '\n' || Peek(0) == '\r' && Peek(1) == '\n'))
            {
                index += Peek(0) == '\r' ? 2 : 1;
            }

            int start = index;
            while (true)
            {
                int scalar = Peek(0);
                if (scalar == EndOfText)
                {
                    return null;
                }

                // Recorded before Consume advances, so the closing quotes are left out of the
                // result.
                int end = index;
                if (multiline ? Consume("'''") : scalar == '\'')
                {
                    if (!multiline)
                    {
                        index++;
                    }

                    return FromScalars(start, end);
                }

                if (!multiline && IsNewline(scalar))
                {
                    return null;
                }

                index++;
            }
        }

        /// <summary>
        /// Reads exactly count scalars. An optional leading sign uses one of them, so +041 gives
        /// 0x41. A minus is accepted only when the value is zero, and a sign alone gives null.
        /// </summary>
        private uint? ParseHex(int start, int count)
        {
            int position = start;
            int end = start + count;
            bool negative = false;
            if (scalars[position] == '+' || scalars[position] == '-')
            {
                negative = scalars[position] == '-';
                position++;
            }

            if (position >= end)
            {
                return null;
            }

            // Accumulates in ulong so a value above uint.MaxValue can be detected and rejected.
            ulong value = 0;
            for (; position < end; position++)
            {
                int scalar = scalars[position];
                int digit;
                if (scalar >= '0' && scalar <= '9')
                {
                    digit = scalar - '0';
                }
                else if (scalar >= 'a' && scalar <= 'f')
                {
                    digit = scalar - 'a' + 10;
                }
                else if (scalar >= 'A' && scalar <= 'F')
                {
                    digit = scalar - 'A' + 10;
                }
                else
                {
                    return null;
                }

                value = value * 16 + (uint)digit;
                if (value > uint.MaxValue)
                {
                    return null;
                }
            }

            return negative && value != 0 ? null : (uint)value;
        }

        private static bool IsValidScalar(uint code)
        {
            return code <= 0x10ffff && (code < 0xd800 || code > 0xdfff);
        }

        /// <summary>
        /// UnicodeCategory lists the five letter categories first, UppercaseLetter through
        /// OtherLetter, so the &lt;= test covers them, and LetterNumber is added. Unpaired
        /// surrogates and out-of-range values are rejected before lookup.
        /// </summary>
        private static bool IsAlphabetic(int scalar)
        {
            if (scalar < 0 || scalar > 0x10ffff || scalar >= 0xd800 && scalar <= 0xdfff)
            {
                return false;
            }

            UnicodeCategory category = scalar <= 0xffff
                ? CharUnicodeInfo.GetUnicodeCategory((char)scalar)
                : CharUnicodeInfo.GetUnicodeCategory(char.ConvertFromUtf32(scalar), 0);
            return category <= UnicodeCategory.OtherLetter || category == UnicodeCategory.LetterNumber;
        }

        /// <summary>
        /// Well-formed surrogate pairs become one code point; an unpaired surrogate is kept as its
        /// own value, so no input character is lost.
        /// </summary>
        private static int[] ToScalars(string text)
        {
            List<int> scalars = new(text.Length);
            for (int index = 0; index < text.Length; index++)
            {
                char high = text[index];
                if (char.IsHighSurrogate(high) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
                {
                    scalars.Add(char.ConvertToUtf32(high, text[index + 1]));
                    index++;
                }
                else
                {
                    scalars.Add(high);
                }
            }

            return scalars.ToArray();
        }

        /// <summary>
        /// Rebuilds the text of the half-open range [start, end).
        /// </summary>
        private string FromScalars(int start, int end)
        {
            StringBuilder builder = new(end - start);
            for (int index = start; index < end; index++)
            {
                AppendScalar(builder, scalars[index]);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Values above 0xFFFF are written as surrogate pairs and all others as one char, so
        /// unpaired surrogates pass through unchanged.
        /// </summary>
        private static void AppendScalar(StringBuilder text, int scalar)
        {
            if (scalar > 0xffff && scalar <= 0x10ffff)
            {
                text.Append(char.ConvertFromUtf32(scalar));
            }
            else
            {
                text.Append((char)scalar);
            }
        }
    }
}
