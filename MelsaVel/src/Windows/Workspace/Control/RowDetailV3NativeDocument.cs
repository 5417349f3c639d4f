/*
 * Produces readable views of a cell's text for a row-detail display: bounded previews that may be
 * reflowed as indented JSON, a document model that serves text from a wrapped origin, a single
 * string or fixed-size chunks with recorded line starts, and a windowed JSON reformatter for very
 * large values. All three reformatters use the same single-pass scheme. They track whether the
 * scan is inside a quoted string and whether the previous character was a backslash, and they drop
 * whitespace outside strings. They break lines after opening brackets and commas and before
 * closing brackets, indent two spaces per level, and keep empty containers such as "{ }" on one
 * line as "{}". JSON is recognised only by the first and last non-whitespace characters, without
 * parsing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using MelsaVel.Source.Drivers.SQL.Core;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Static helpers that cut a value down to at most MaximumPreviewCharacters output characters
    /// and, for JSON-looking text, a limited number of lines.
    /// </summary>
    internal static class RowDetailV3DisplayPreview
    {
        /// <summary>
        /// Text is what to show; Truncated says some input was left out of Text; Pretty says Text
        /// came from the JSON reformatter rather than being a raw cut.
        /// </summary>
        internal readonly struct Result
        {
            internal Result(string text, bool truncated, bool pretty)
            {
                Text = text;
                Truncated = truncated;
                Pretty = pretty;
            }

            internal string Text { get; }
            internal bool Truncated { get; }
            internal bool Pretty { get; }
        }

        internal const int MaximumPreviewCharacters = 65536;
        internal const int MaximumPreviewLines = 43;
        internal const int MaximumEditorPreviewLines = 4096;
        internal const int FullDocumentThresholdCharacters = 4096;

        /// <summary>
        /// Only the first MaximumPreviewCharacters characters are fetched through getText, so a
        /// large value is never read whole, but JSON detection uses the full length, so the head
        /// and tail of the whole value decide. The pretty path formats only that prefix with a
        /// MaximumPreviewLines cap. Truncated is also set when the prefix was shorter than the
        /// value: a length of 100000 reads 65536 characters and is reported truncated even if
        /// formatting used them all.
        /// </summary>
        internal static Result Create(Func<int, int, string> getText, int length, bool prettyJson, CancellationToken cancellationToken)
        {
            if (getText == null) throw new ArgumentNullException(nameof(getText));
            // Negative lengths are treated as empty.
            length = Math.Max(0, length);
            if (length == 0) return new Result(string.Empty, false, false);

            int actualLength = Math.Min(length, MaximumPreviewCharacters);
            string preview = getText(0, actualLength);
            if (prettyJson && LooksLikeJson(getText, length))
            {
                Result pretty = CreatePrettyJsonPreview(preview, cancellationToken, MaximumPreviewLines);
                return new Result(pretty.Text, pretty.Truncated || actualLength < length, true);
            }
            return new Result(preview, actualLength < length, false);
        }

        /// <summary>
        /// Overload that serves slices of an in-memory string; a null value behaves as empty.
        /// </summary>
        internal static Result Create(string value, bool prettyJson, CancellationToken cancellationToken)
        {
            value = value ?? string.Empty;
            return Create((offset, count) => value.Substring(offset, count), value.Length, prettyJson, cancellationToken);
        }

        /// <summary>
        /// Unlike Create, this reformats the whole value and allows up to MaximumEditorPreviewLines
        /// lines, though the character cap inside the reformatter still limits output to
        /// MaximumPreviewCharacters. Input that does not look like JSON gets a raw cut from
        /// CreateRawPreview.
        /// </summary>
        internal static Result CreateEditorPreview(string value, bool prettyJson, CancellationToken cancellationToken)
        {
            value = value ?? string.Empty;
            if (value.Length == 0) return new Result(string.Empty, false, false);
            if (prettyJson && LooksLikeJson(value))
            {
                return CreatePrettyJsonPreview(value, cancellationToken, MaximumEditorPreviewLines);
            }
            return CreateRawPreview(value);
        }

        /// <summary>
        /// Cuts at MaximumPreviewCharacters but steps back one character when the cut would
        /// separate a surrogate pair. Example: for a 70000-character value whose characters 65535
        /// and 65536 form a pair, the result keeps 65535 characters and is marked truncated.
        /// </summary>
        private static Result CreateRawPreview(string value)
        {
            int length = Math.Min(value.Length, MaximumPreviewCharacters);
            if (length < value.Length && length > 0 && char.IsHighSurrogate(value[length - 1]) && char.IsLowSurrogate(value[length]))
            {
                length--;
            }
            // When nothing is cut, the original instance is returned without a Substring call.
            return new Result(length == value.Length ? value : value.Substring(0, length), length < value.Length, false);
        }

        /// <summary>
        /// Looks at most 4096 characters in from each end. The first non-whitespace character of
        /// the head must be { or [ and the last non-whitespace character of the tail the matching }
        /// or ]. For values up to 4096 characters both windows are the whole value, so a brace
        /// followed by a space is rejected because its first and last non-whitespace characters are
        /// the same brace.
        /// </summary>
        private static bool LooksLikeJson(Func<int, int, string> getText, int length)
        {
            if (length < 2) return false;
            int headLength = Math.Min(length, 4096);
            string head = getText(0, headLength);
            int first = 0;
            while (first < head.Length && char.IsWhiteSpace(head[first])) first++;
            // A head made only of whitespace is rejected outright when more text follows, so JSON
            // preceded by 4096 or more whitespace characters is not recognised here.
            if (first == head.Length && headLength < length) return false;
            if (first >= head.Length) return false;
            int tailLength = Math.Min(length, 4096);
            // Reading from length minus tailLength keeps the tail slice inside the value; for
            // short values it overlaps the head completely.
            string tail = getText(length - tailLength, tailLength);
            int last = tail.Length - 1;
            while (last >= 0 && char.IsWhiteSpace(tail[last])) last--;
            if (last < 0) return false;
            char opening = head[first];
            char closing = tail[last];
            return opening == '{' && closing == '}' || opening == '[' && closing == ']';
        }

        /// <summary>
        /// String overload used by CreateEditorPreview; it wraps the value in a slicing delegate.
        /// </summary>
        private static bool LooksLikeJson(string value)
        {
            value = value ?? string.Empty;
            return LooksLikeJson((offset, count) => value.Substring(offset, count), value.Length);
        }

        /// <summary>
        /// Every write goes through TryAppend or TryAppendNewLine, which refuse once output reaches
        /// MaximumPreviewCharacters or lineCount reaches maximumLines. A refusal sets truncated;
        /// the string branch breaks at once and the other branches reach the check after the
        /// switch. Cancellation is polled on every 4096th character and returns the text built so
        /// far, marked truncated.
        /// </summary>
        private static Result CreatePrettyJsonPreview(string value, CancellationToken cancellationToken, int maximumLines)
        {
            // Initial capacity is the input length plus 128, kept between 256 and 16384 and never
            // above MaximumPreviewCharacters; a 100-character input gets 256.
            StringBuilder output = new StringBuilder(Math.Min(MaximumPreviewCharacters, Math.Max(256, Math.Min(value.Length + 128, 16384))));
            bool inString = false;
            bool escaped = false;
            int indent = 0;
            // Starts at 1 because the first line exists before any newline is written.
            int lineCount = 1;
            // Number of input characters processed so far; at the end it decides whether input was
            // left unread.
            int consumed = 0;
            bool truncated = false;
            for (int index = 0; index < value.Length; index++)
            {
                // (index & 4095) == 0 holds at 0, 4096, 8192 and so on, so the token is read once
                // per 4096 characters.
                if ((index & 4095) == 0 && cancellationToken.IsCancellationRequested)
                {
                    return new Result(output.ToString(), true, true);
                }
                consumed = index + 1;
                char character = value[index];
                // Inside a string every character is copied as is, whitespace included. escaped
                // marks that the previous character was a backslash, so an escaped quote does not
                // end the string.
                if (inString)
                {
                    if (!TryAppend(output, character))
                    {
                        truncated = true;
                        break;
                    }
                    if (escaped) escaped = false;
                    else if (character == '\\') escaped = true;
                    else if (character == '"') inString = false;
                    continue;
                }
                // Whitespace between tokens is dropped because the reformatter writes its own line
                // breaks and indentation.
                if (char.IsWhiteSpace(character)) continue;
                switch (character)
                {
                    case '"':
                        inString = true;
                        if (!TryAppend(output, character)) truncated = true;
                        break;
                    case '[':
                    case '{':
                        if (!TryAppend(output, character))
                        {
                            truncated = true;
                            break;
                        }
                        // An empty container is written as a pair with no line break, and index
                        // jumps to its closing bracket so the loop resumes after it; "[  ]"
                        // becomes "[]".
                        int empty = FindEmptyContainerClosing(value, index + 1, character);
                        if (empty >= 0)
                        {
                            if (!TryAppend(output, value[empty])) truncated = true;
                            index = empty;
                            consumed = index + 1;
                            break;
                        }
                        indent++;
                        if (!TryAppendNewLine(output, indent, ref lineCount, maximumLines))
                        {
                            truncated = true;
                        }
                        break;
                    case ']':
                    case '}':
                        // Indent is kept at zero or above, so extra closing brackets still format.
                        indent = Math.Max(0, indent - 1);
                        // A break before the closing bracket is skipped only when output already
                        // ends in a line feed, which happens after a break at indent zero where no
                        // spaces follow. If the break is refused, the bracket itself is not
                        // written.
                        if (output.Length > 0 && output[output.Length - 1] != '\n' && !TryAppendNewLine(output, indent, ref lineCount, maximumLines))
                        {
                            truncated = true;
                        }
                        if (!truncated && !TryAppend(output, character)) truncated = true;
                        break;
                    case ',':
                        if (!TryAppend(output, character) || !TryAppendNewLine(output, indent, ref lineCount, maximumLines))
                        {
                            truncated = true;
                        }
                        break;
                    case ':':
                        // A colon outside strings becomes a colon plus one space, so "a":1 is
                        // written as "a": 1.
                        if (!TryAppend(output, ':') || !TryAppend(output, ' '))
                        {
                            truncated = true;
                        }
                        break;
                    default:
                        if (!TryAppend(output, character)) truncated = true;
                        break;
                }
                // Reaching the line cap stops the scan even when no append failed. truncated is
                // then recomputed so that stopping exactly at the last input character is not
                // reported as truncated.
                if (truncated || lineCount >= maximumLines)
                {
                    truncated = consumed < value.Length;
                    break;
                }
            }
            // A cancellation that arrives after the last poll is still reported as a truncated
            // result.
            if (cancellationToken.IsCancellationRequested)
            {
                return new Result(output.ToString(), true, true);
            }
            // Any unread input marks the result truncated, whichever way the loop ended.
            if (consumed < value.Length) truncated = true;
            // A cut can leave the first half of a surrogate pair at the end; it is dropped so the
            // text never ends in a lone high surrogate.
            if (output.Length > 0 && char.IsHighSurrogate(output[output.Length - 1])) output.Length--;
            return new Result(output.ToString(), truncated, true);
        }

        /// <summary>
        /// Returns the index of the closer matching opening when only whitespace lies between them,
        /// otherwise -1. For "{  }" with index 1 it returns 3; for "{ 1 }" it returns -1.
        /// </summary>
        private static int FindEmptyContainerClosing(string value, int index, char opening)
        {
            while (index < value.Length && char.IsWhiteSpace(value[index])) index++;
            char closing = opening == '{' ? '}' : ']';
            if (index >= value.Length || value[index] != closing)
            {
                return -1;
            }
            return index;
        }

        private static bool TryAppend(StringBuilder output, char character)
        {
            // The check comes before the append, so output can reach but never exceed
            // MaximumPreviewCharacters.
            if (output.Length >= MaximumPreviewCharacters) return false;
            output.Append(character);
            return true;
        }

        /// <summary>
        /// Appends CRLF plus two spaces per indent level, at most 256 spaces. It refuses before
        /// writing when the line cap is reached or fewer than three characters of room remain. If
        /// only the indentation does not fit, the CRLF stays written and counted, but false is
        /// returned.
        /// </summary>
        private static bool TryAppendNewLine(StringBuilder output, int indent, ref int lineCount, int maximumLines)
        {
            if (lineCount >= maximumLines || output.Length + 2 >= MaximumPreviewCharacters) return false;
            output.Append("\r\n");
            lineCount++;
            int spaces = Math.Min(indent * 2, 256);
            if (output.Length + spaces > MaximumPreviewCharacters) return false;
            output.Append(' ', spaces);
            return true;
        }
    }

    /// <summary>
    /// Source of text that a document reads on demand instead of copying into chunks. HasSameSource
    /// tells whether two origins wrap the same underlying data without comparing their text.
    /// </summary>
    internal abstract class RowDetailV3TextOrigin
    {
        internal abstract int Length { get; }
        internal abstract string GetText(int offset, int length);
        internal abstract bool HasSameSource(RowDetailV3TextOrigin other);
        internal abstract void CopyTo(int offset, char[] destination, int destinationOffset, int length);
        internal abstract string Materialize();

        internal static RowDetailV3TextOrigin FromString(string value)
        {
            return new StringOrigin(value ?? string.Empty);
        }

        internal static RowDetailV3TextOrigin FromCompact(CompactUtf8Field field)
        {
            return new CompactOrigin(field);
        }
    }

    /// <summary>
    /// Origin over an in-memory string; null becomes empty.
    /// </summary>
    internal sealed class StringOrigin : RowDetailV3TextOrigin
    {
        internal StringOrigin(string value)
        {
            Value = value ?? string.Empty;
        }

        internal string Value { get; }
        internal override int Length { get { return Value.Length; } }

        /// <summary>
        /// Compares identity, not content: equal strings held in different instances count as
        /// different sources.
        /// </summary>
        internal override bool HasSameSource(RowDetailV3TextOrigin other)
        {
            StringOrigin typed = other as StringOrigin;
            return typed != null && ReferenceEquals(Value, typed.Value);
        }

        /// <summary>
        /// Out-of-range requests are clamped rather than rejected: offset is pulled into 0..Length
        /// and length is shortened to what remains. On a 10-character value, GetText(8, 5) returns
        /// the last 2 characters. A request for the whole value returns the same instance.
        /// </summary>
        internal override string GetText(int offset, int length)
        {
            if (length <= 0 || Value.Length == 0) return string.Empty;
            offset = Math.Max(0, Math.Min(Value.Length, offset));
            length = Math.Min(length, Value.Length - offset);
            if (length <= 0) return string.Empty;
            return offset == 0 && length == Value.Length ? Value : Value.Substring(offset, length);
        }

        /// <summary>
        /// Clamps like GetText and also to the room left in destination after destinationOffset; a
        /// null destination or nothing to copy returns without doing anything.
        /// </summary>
        internal override void CopyTo(int offset, char[] destination, int destinationOffset, int length)
        {
            if (length <= 0 || destination == null || Value.Length == 0) return;
            offset = Math.Max(0, Math.Min(Value.Length, offset));
            length = Math.Min(length, Value.Length - offset);
            length = Math.Min(length, destination.Length - destinationOffset);
            if (length <= 0) return;
            Value.CopyTo(offset, destination, destinationOffset, length);
        }

        internal override string Materialize()
        {
            return Value;
        }
    }

    /// <summary>
    /// Origin over a CompactUtf8Field; all text access is delegated to the field's slice and
    /// materialize methods.
    /// </summary>
    internal sealed class CompactOrigin : RowDetailV3TextOrigin
    {
        private readonly CompactUtf8Field Field;

        internal CompactOrigin(CompactUtf8Field field)
        {
            Field = field;
        }

        /// <summary>
        /// Length reports the field's ByteLength, and offsets passed to GetText and CopyTo go to
        /// the field unchanged.
        /// </summary>
        internal override int Length { get { return Field.ByteLength; } }

        /// <summary>
        /// Same source means the same storage instance plus the same offset and byte length within
        /// it.
        /// </summary>
        internal override bool HasSameSource(RowDetailV3TextOrigin other)
        {
            CompactOrigin typed = other as CompactOrigin;
            return typed != null
                && ReferenceEquals(Field.Storage, typed.Field.Storage)
                && Field.Offset == typed.Field.Offset
                && Field.ByteLength == typed.Field.ByteLength;
        }

        internal override string GetText(int offset, int length)
        {
            return Field.GetSlice(offset, length);
        }

        internal override void CopyTo(int offset, char[] destination, int destinationOffset, int length)
        {
            Field.CopySlice(offset, destination, destinationOffset, length);
        }

        internal override string Materialize()
        {
            return Field.Materialize();
        }
    }

    /// <summary>
    /// Immutable display text with one entry in VisualLineStarts per line. TextOrigin is used when
    /// set, otherwise SourceText, otherwise TextChunks; GetText and CharacterAt test them in that
    /// order.
    /// </summary>
    internal sealed class RowDetailV3NativeDocument
    {
        /// <summary>
        /// Builder cuts chunks at exactly this size, so every chunk but the last is full and an
        /// offset's chunk index is offset / ChunkCharacters.
        /// </summary>
        internal const int ChunkCharacters = 65536;
        /// <summary>
        /// Create never pretty-prints values of this length or longer; they become raw documents.
        /// </summary>
        internal const int FullPrettyMaximumCharacters = 262144;

        private readonly string SourceText;
        private readonly string[] TextChunks;
        private readonly int[] VisualLineStarts;
        private readonly RowDetailV3TextOrigin TextOrigin;

        private RowDetailV3NativeDocument(string sourceText, string[] chunks, int[] visualLineStarts, int length, int charactersPerLine, bool pretty, RowDetailV3TextOrigin textOrigin = null)
        {
            SourceText = sourceText;
            TextChunks = chunks;
            VisualLineStarts = visualLineStarts;
            Length = length;
            CharactersPerLine = charactersPerLine;
            IsPretty = pretty;
            TextOrigin = textOrigin;
        }

        internal int Length { get; }
        internal int VisualLineCount { get { return VisualLineStarts.Length; } }
        internal int CharactersPerLine { get; }
        internal bool IsPretty { get; }
        /// <summary>
        /// Raw documents have a single chunk holding the whole value; origin documents have none.
        /// </summary>
        internal IReadOnlyList<string> Chunks { get { return TextChunks; } }

        /// <summary>
        /// JSON-looking values under the size cap are pretty-printed through Builder, which throws
        /// OperationCanceledException on cancellation; anything else becomes a raw document after
        /// one cancellation check. Both paths raise the wrap width to at least 8.
        /// </summary>
        internal static RowDetailV3NativeDocument Create(string value, bool prettyJson, int charactersPerLine, CancellationToken cancellationToken)
        {
            value = value ?? string.Empty;
            if (prettyJson && value.Length < FullPrettyMaximumCharacters && LooksLikeJson(value))
            {
                Builder builder = new Builder(Math.Max(8, charactersPerLine), cancellationToken);
                builder.AppendPrettyJson(value);
                return builder.Complete(true);
            }

            cancellationToken.ThrowIfCancellationRequested();
            return CreateRaw(value, charactersPerLine);
        }

        /// <summary>
        /// Wraps an origin without reading any of its text. The document reports one line starting
        /// at 0 and takes Length from origin.Length; a null origin becomes an empty string origin.
        /// </summary>
        internal static RowDetailV3NativeDocument CreateFromOrigin(RowDetailV3TextOrigin origin, int charactersPerLine)
        {
            origin = origin ?? RowDetailV3TextOrigin.FromString(string.Empty);
            return new RowDetailV3NativeDocument(
                null,
                Array.Empty<string>(),
                new[] { 0 },
                origin.Length,
                Math.Max(8, charactersPerLine),
                false,
                origin);
        }

        /// <summary>
        /// The value is kept both as SourceText and as the only chunk, and a single line start is
        /// recorded, so line breaks inside raw text are not indexed.
        /// </summary>
        internal static RowDetailV3NativeDocument CreateRaw(string value, int charactersPerLine)
        {
            value = value ?? string.Empty;
            return new RowDetailV3NativeDocument(value, new[] { value }, new[] { 0 }, value.Length, Math.Max(8, charactersPerLine), false);
        }

        internal LineSlice GetVisualLine(int lineIndex)
        {
            if (lineIndex < 0 || lineIndex >= VisualLineStarts.Length) throw new ArgumentOutOfRangeException(nameof(lineIndex));
            int start = VisualLineStarts[lineIndex];
            int nextLogicalLine = lineIndex + 1 < VisualLineStarts.Length ? VisualLineStarts[lineIndex + 1] : Length;
            int end = nextLogicalLine;
            while (end > start)
            {
                char character = CharacterAt(end - 1);
                if (character != '\r' && character != '\n') break;
                end--;
            }
            return new LineSlice(start, end - start);
        }

        internal string GetText(int offset, int length)
        {
            // Writing the test as offset > Length - length avoids overflow from adding a large
            // offset and length; offset equal to Length with length 0 passes and returns empty.
            if (offset < 0 || length < 0 || offset > Length - length) throw new ArgumentOutOfRangeException(nameof(offset));
            if (length == 0) return string.Empty;
            if (TextOrigin != null)
            {
                return TextOrigin.GetText(offset, length);
            }
            if (SourceText != null)
            {
                return offset == 0 && length == SourceText.Length
                    ? SourceText : SourceText.Substring(offset, length);
            }
            if (TextChunks.Length == 0) return string.Empty;
            // Offset 70000 falls in chunk 1 at position 4464; a request that fits inside one chunk
            // is a single Substring.
            int chunkIndex = offset / ChunkCharacters;
            int chunkOffset = offset % ChunkCharacters;
            if (chunkOffset + length <= TextChunks[chunkIndex].Length)
            {
                return TextChunks[chunkIndex].Substring(chunkOffset, length);
            }
            // A request crossing a chunk boundary is copied piece by piece into one buffer, with
            // later chunks read from position 0.
            char[] buffer = new char[length];
            int destination = 0;
            int remaining = length;
            while (remaining > 0)
            {
                string chunk = TextChunks[chunkIndex++];
                int count = Math.Min(remaining, chunk.Length - chunkOffset);
                chunk.CopyTo(chunkOffset, buffer, destination, count);
                destination += count;
                remaining -= count;
                chunkOffset = 0;
            }
            return new string(buffer);
        }

        /// <summary>
        /// Single-character read used by GetVisualLine, whose offsets stay below Length. The origin
        /// path returns '\0' when the origin yields nothing, and so does the chunk path when there
        /// are no chunks.
        /// </summary>
        private char CharacterAt(int offset)
        {
            if (TextOrigin != null)
            {
                string value = TextOrigin.GetText(offset, 1);
                return value.Length > 0 ? value[0] : '\0';
            }
            if (SourceText != null) return SourceText[offset];
            if (TextChunks.Length == 0) return '\0';
            int chunkIndex = offset / ChunkCharacters;
            return TextChunks[chunkIndex][offset % ChunkCharacters];
        }

        /// <summary>
        /// Checks that the first and last non-whitespace characters form a {} or [] pair, scanning
        /// at most 4096 whitespace characters from each end. When the leading run fills that limit,
        /// the value is rejected if the character right after it is also whitespace; the tail
        /// follows the same rule. First and last must be different positions, so "{" and "  [  "
        /// are rejected.
        /// </summary>
        private static bool LooksLikeJson(string value)
        {
            int first = 0;
            int last = value.Length - 1;
            int scanLimit = Math.Min(value.Length, 4096);
            while (first <= last && first < scanLimit && char.IsWhiteSpace(value[first])) first++;
            if (first == scanLimit && first <= last && char.IsWhiteSpace(value[first])) return false;
            // The tail scan never passes the first non-whitespace character, so for short values
            // both scans share one range.
            int tailLimit = Math.Max(first, value.Length - scanLimit);
            while (last >= tailLimit && char.IsWhiteSpace(value[last])) last--;
            if (last < tailLimit && last >= first && char.IsWhiteSpace(value[last])) return false;
            if (last - first < 1) return false;
            char opening = value[first];
            char closing = value[last];
            return opening == '{' && closing == '}'
                || opening == '[' && closing == ']';
        }

        /// <summary>
        /// Offset and length of a line's visible text within the document.
        /// </summary>
        internal readonly struct LineSlice
        {
            internal LineSlice(int offset, int length)
            {
                Offset = offset;
                Length = length;
            }

            internal int Offset { get; }
            internal int Length { get; }
        }

        /// <summary>
        /// Accumulates pretty-printed text into chunks while recording the offset where each line
        /// begins. Every character goes through AppendCharacterWithoutWrap, which advances Length
        /// and flushes Current each time it reaches ChunkCharacters, so a chunk boundary can fall
        /// anywhere, even between CR and LF.
        /// </summary>
        private sealed class Builder
        {
            private readonly int CharactersPerLine;
            private readonly CancellationToken CancellationToken;
            private readonly List<string> Chunks = new List<string>();
            /// <summary>
            /// Holds offset 0 from the start, so the first line is recorded before any text.
            /// </summary>
            private readonly List<int> LineStarts = new List<int> { 0 };
            private readonly StringBuilder Current = new StringBuilder(ChunkCharacters);
            private int Length;
            private int VisualColumn;

            internal Builder(int charactersPerLine, CancellationToken cancellationToken)
            {
                CharactersPerLine = charactersPerLine;
                CancellationToken = cancellationToken;
            }

            /// <summary>
            /// Formats like the preview reformatter but with no character or line limit, and a
            /// closing bracket always gets a line break before it. Cancellation is polled every
            /// 4096 input characters and surfaces as OperationCanceledException.
            /// </summary>
            internal void AppendPrettyJson(string value)
            {
                bool inString = false;
                bool escaped = false;
                int indent = 0;
                for (int index = 0; index < value.Length; index++)
                {
                    CheckCancellation(index);
                    char character = value[index];
                    if (inString)
                    {
                        AppendCharacter(character);
                        if (escaped) escaped = false;
                        else if (character == '\\') escaped = true;
                        else if (character == '"') inString = false;
                        continue;
                    }
                    if (char.IsWhiteSpace(character)) continue;
                    switch (character)
                    {
                        case '"':
                            inString = true;
                            AppendCharacter(character);
                            break;
                        case '[':
                        case '{':
                            AppendCharacter(character);
                            int empty = FindEmptyContainerClosing(value, index + 1, character);
                            if (empty >= 0)
                            {
                                AppendCharacter(value[empty]);
                                index = empty;
                                break;
                            }
                            indent++;
                            AppendPrettyNewLine(indent);
                            break;
                        case ']':
                        case '}':
                            indent = Math.Max(0, indent - 1);
                            AppendPrettyNewLine(indent);
                            AppendCharacter(character);
                            break;
                        case ',':
                            AppendCharacter(character);
                            AppendPrettyNewLine(indent);
                            break;
                        case ':':
                            AppendCharacter(':');
                            AppendCharacter(' ');
                            break;
                        default:
                            AppendCharacter(character);
                            break;
                    }
                }
            }

            /// <summary>
            /// Call once after AppendPrettyJson. It flushes the partly filled last chunk; without
            /// that, the tail of the text would be counted in Length but missing from Chunks.
            /// </summary>
            internal RowDetailV3NativeDocument Complete(bool pretty)
            {
                CancellationToken.ThrowIfCancellationRequested();
                FlushChunk();
                return new RowDetailV3NativeDocument(null, Chunks.ToArray(), LineStarts.ToArray(), Length, CharactersPerLine, pretty);
            }

            /// <summary>
            /// CR and LF are written first, then the new line's start is recorded at the current
            /// Length, then two spaces per level up to 256. At indent 3 the line begins with six
            /// spaces, and its recorded start is the offset of the first space.
            /// </summary>
            private void AppendPrettyNewLine(int indent)
            {
                AppendCharacterWithoutWrap('\r');
                AppendCharacterWithoutWrap('\n');
                StartLogicalLine();
                int spaces = Math.Min(indent * 2, 256);
                for (int item = 0; item < spaces; item++) AppendCharacter(' ');
            }

            private void AppendCharacter(char character)
            {
                AppendCharacterWithoutWrap(character);
                VisualColumn++;
            }

            private void AppendCharacterWithoutWrap(char character)
            {
                Current.Append(character);
                Length++;
                if (Current.Length == ChunkCharacters) FlushChunk();
            }

            private void StartLogicalLine()
            {
                AddLineStart();
            }

            private void AddLineStart()
            {
                // A start equal to the previous one is not added again, so LineStarts has no
                // duplicates.
                if (LineStarts[LineStarts.Count - 1] != Length) LineStarts.Add(Length);
                VisualColumn = 0;
            }

            private void FlushChunk()
            {
                if (Current.Length == 0) return;
                Chunks.Add(Current.ToString());
                Current.Clear();
            }

            private void CheckCancellation(int index)
            {
                // Polls at index 0 and at every 4096th index after it.
                if ((index & 4095) == 0) CancellationToken.ThrowIfCancellationRequested();
            }

            /// <summary>
            /// Returns the index of the closer matching opening when only whitespace precedes it,
            /// otherwise -1, including when the value ends first.
            /// </summary>
            private static int FindEmptyContainerClosing(string value, int start, char opening)
            {
                char closing = opening == '{' ? '}' : ']';
                for (int index = start; index < value.Length; index++)
                {
                    char candidate = value[index];
                    if (char.IsWhiteSpace(candidate)) continue;
                    return candidate == closing ? index : -1;
                }
                return -1;
            }
        }
    }

    /// <summary>
    /// Pretty-prints only the region starting at a viewport position of a possibly huge JSON text.
    /// Along with the text it returns a map from each output character back to its source offset.
    /// </summary>
    internal static class RowDetailV3ViewportPretty
    {
        /// <summary>
        /// SourceMap[i] is the source offset of Text[i]. HasMoreBefore and HasMoreAfter say whether
        /// source lies outside the window. WindowSourceStart and WindowSourceEnd bound the consumed
        /// source range, and the end is never below the start.
        /// </summary>
        internal readonly struct Result
        {
            internal Result(string text, int[] sourceMap, bool hasMoreBefore, bool hasMoreAfter, int windowSourceStart, int windowSourceEnd)
            {
                Text = text;
                SourceMap = sourceMap;
                HasMoreBefore = hasMoreBefore;
                HasMoreAfter = hasMoreAfter;
                WindowSourceStart = windowSourceStart;
                WindowSourceEnd = Math.Max(windowSourceStart, windowSourceEnd);
            }

            internal string Text { get; }
            internal int[] SourceMap { get; }
            internal bool HasMoreBefore { get; }
            internal bool HasMoreAfter { get; }
            internal int WindowSourceStart { get; }
            internal int WindowSourceEnd { get; }
        }

        internal const int PrefixScanCharacters = 32768;
        internal const int MaximumWindowCharacters = 65536;

        /// <summary>
        /// Reads up to PrefixScanCharacters before the viewport to rebuild depth and string state,
        /// then formats up to MaximumWindowCharacters from the viewport on. The viewport is clamped
        /// into 0..totalLength-1. With 100000 characters and viewport 50000, the prefix is
        /// 17232..49999, which is 32768 characters, and the window is 50000..99999.
        /// </summary>
        internal static Result Create(Func<int, int, string> getText, int totalLength, int viewportCharacter, int maximumLines, int maximumOutputCharacters)
        {
            if (getText == null) throw new ArgumentNullException(nameof(getText));
            totalLength = Math.Max(0, totalLength);
            if (totalLength == 0) return new Result(string.Empty, Array.Empty<int>(), false, false, 0, 0);

            int visibleStart = Math.Max(0, Math.Min(totalLength - 1, viewportCharacter));
            int prefixStart = Math.Max(0, visibleStart - PrefixScanCharacters);
            int prefixLength = visibleStart - prefixStart;
            // Nesting opened before prefixStart is not seen, so the starting indent counts only
            // brackets inside the scanned prefix.
            JsonState initialState = ScanState(prefixLength > 0 ? getText(prefixStart, prefixLength) : string.Empty);
            int windowLength = Math.Min(MaximumWindowCharacters, totalLength - visibleStart);
            return PrettyWindow(windowLength > 0 ? getText(visibleStart, windowLength) : string.Empty, visibleStart, totalLength, initialState, maximumLines, maximumOutputCharacters);
        }

        /// <summary>
        /// Tracks only depth and string state, with the same escape rule as the reformatters;
        /// closing brackets never take depth below zero.
        /// </summary>
        private static JsonState ScanState(string prefix)
        {
            int indent = 0;
            bool inString = false;
            bool escaped = false;
            for (int index = 0; index < prefix.Length; index++)
            {
                char character = prefix[index];
                if (inString)
                {
                    if (escaped) escaped = false;
                    else if (character == '\\') escaped = true;
                    else if (character == '"') inString = false;
                    continue;
                }
                if (char.IsWhiteSpace(character)) continue;
                switch (character)
                {
                    case '"': inString = true; break;
                    case '[':
                    case '{': indent++; break;
                    case ']':
                    case '}': indent = Math.Max(0, indent - 1); break;
                }
            }
            return new JsonState(indent, inString, escaped);
        }

        /// <summary>
        /// Formats the window from the given state and stops as soon as an append is refused at
        /// outputLimit or lineLimit; the limits are raised to at least one line and 16 characters.
        /// Every appended character, line breaks and indentation included, records a source offset,
        /// so sourceMap always matches output in length.
        /// </summary>
        private static Result PrettyWindow(string window, int windowStart, int totalLength, JsonState state, int maximumLines, int maximumOutputCharacters)
        {
            int lineLimit = Math.Max(1, maximumLines);
            int outputLimit = Math.Max(16, maximumOutputCharacters);
            StringBuilder output = new StringBuilder(Math.Min(outputLimit, Math.Max(256, Math.Min(window.Length + 128, 16384))));
            List<int> sourceMap = new List<int>(Math.Min(outputLimit, Math.Max(256, window.Length + 128)));
            bool inString = state.InString;
            bool escaped = state.Escaped;
            int indent = state.Indent;
            int lineCount = 1;
            bool truncated = false;
            int windowConsumed = 0;

            for (int index = 0; index < window.Length && !truncated; index++)
            {
                windowConsumed = index + 1;
                int sourceIndex = windowStart + index;
                char character = window[index];
                if (inString)
                {
                    Append(character, sourceIndex);
                    if (escaped) escaped = false;
                    else if (character == '\\') escaped = true;
                    else if (character == '"') inString = false;
                    continue;
                }
                if (char.IsWhiteSpace(character)) continue;
                switch (character)
                {
                    case '"':
                        inString = true;
                        Append(character, sourceIndex);
                        break;
                    case '[':
                    case '{':
                        Append(character, sourceIndex);
                        // The empty-container check looks only inside the window, so an empty pair
                        // split by the window end is written as an opening bracket and a line
                        // break.
                        int empty = FindEmptyContainerClosing(window, index + 1, character);
                        if (empty >= 0)
                        {
                            Append(window[empty], windowStart + empty);
                            index = empty;
                            windowConsumed = index + 1;
                            break;
                        }
                        indent++;
                        // The line break and indentation after an opening bracket or comma map to
                        // the offset just after it, which keeps the map non-decreasing.
                        AppendNewLine(sourceIndex + 1);
                        break;
                    case ']':
                    case '}':
                        indent = Math.Max(0, indent - 1);
                        // As in the preview reformatter, the break before a closing bracket is
                        // skipped when output already ends in a line feed; its CR, LF and
                        // indentation map to the bracket's own offset.
                        if (output.Length > 0 && output[output.Length - 1] != '\n') AppendNewLine(sourceIndex);
                        if (!truncated) Append(character, sourceIndex);
                        break;
                    case ',':
                        Append(character, sourceIndex);
                        if (!truncated) AppendNewLine(sourceIndex + 1);
                        break;
                    case ':':
                        Append(':', sourceIndex);
                        // The space after a colon maps to the colon's offset.
                        if (!truncated) Append(' ', sourceIndex);
                        break;
                    default:
                        Append(character, sourceIndex);
                        break;
                }
            }

            // A trailing lone high surrogate is removed from output together with its map entry,
            // keeping both the same length.
            if (output.Length > 0 && char.IsHighSurrogate(output[output.Length - 1]))
            {
                output.Length--;
                if (sourceMap.Count > output.Length) sourceMap.RemoveRange(output.Length, sourceMap.Count - output.Length);
            }
            // windowConsumed includes the character being processed when a limit was hit, even if
            // it was not written.
            int windowConsumedEnd = windowStart + windowConsumed;
            bool hasMoreAfter = truncated || windowConsumedEnd < totalLength;
            return new Result(output.ToString(), sourceMap.ToArray(), windowStart > 0, hasMoreAfter, windowStart, windowConsumedEnd);

            // Refuses once output holds outputLimit characters; the refusal sets truncated, which
            // ends the main loop after the current character.
            void Append(char character, int sourceIndex)
            {
                if (output.Length >= outputLimit)
                {
                    truncated = true;
                    return;
                }
                output.Append(character);
                sourceMap.Add(sourceIndex);
            }

            void AppendNewLine(int nextSourceIndex)
            {
                // Refuses before writing when the line cap is reached or fewer than three
                // characters of room remain. CR and LF then always fit, but the indentation can
                // still hit the limit and stop partway.
                if (lineCount >= lineLimit || output.Length + 2 >= outputLimit)
                {
                    truncated = true;
                    return;
                }
                Append('\r', nextSourceIndex);
                if (truncated) return;
                Append('\n', nextSourceIndex);
                lineCount++;
                int spaces = Math.Min(indent * 2, 256);
                for (int item = 0; item < spaces && !truncated; item++) Append(' ', nextSourceIndex);
            }
        }

        /// <summary>
        /// Binary search for the first output position whose source offset is at least
        /// sourceOffset. Offsets at or before the first entry map to 0, and offsets at or past the
        /// last entry map to the last position. It relies on the non-decreasing map from
        /// PrettyWindow: with {10, 11, 12, 12, 12, 15}, offset 13 gives 5 and offset 12 gives 2.
        /// </summary>
        internal static int MapSourceToPretty(int[] sourceMap, int sourceOffset)
        {
            if (sourceMap == null || sourceMap.Length == 0) return 0;
            int low = 0;
            int high = sourceMap.Length - 1;
            if (sourceOffset <= sourceMap[0]) return 0;
            if (sourceOffset >= sourceMap[high]) return high;
            while (low < high)
            {
                int middle = low + (high - low) / 2;
                if (sourceMap[middle] < sourceOffset) low = middle + 1;
                else high = middle;
            }
            return low;
        }

        /// <summary>
        /// Returns the index of the matching closer when only whitespace lies before it in the
        /// window, otherwise -1.
        /// </summary>
        private static int FindEmptyContainerClosing(string value, int index, char opening)
        {
            while (index < value.Length && char.IsWhiteSpace(value[index])) index++;
            char closing = opening == '{' ? '}' : ']';
            return index < value.Length && value[index] == closing ? index : -1;
        }

        /// <summary>
        /// State carried from the prefix scan into the window: depth, whether the viewport starts
        /// inside a string, and whether its first character is escaped.
        /// </summary>
        private readonly struct JsonState
        {
            internal JsonState(int indent, bool inString, bool escaped)
            {
                Indent = indent;
                InString = inString;
                Escaped = escaped;
            }

            internal int Indent { get; }
            internal bool InString { get; }
            internal bool Escaped { get; }
        }
    }
}
