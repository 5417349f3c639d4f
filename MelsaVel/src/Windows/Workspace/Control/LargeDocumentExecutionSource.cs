/*
 * Turns an editor text snapshot into the input for Run All. That input is either the whole text as
 * one string or a list of statements with their start offsets, plus a preview and whether every
 * statement only reads. ResolveMode chooses Whole or Split, and Build then fills a
 * LargeExecutionInput through BuildWhole or BuildSplit. Both paths cut statements with
 * EnumerateStatements, which asks QueryTokenizer for delimiter positions. Text is copied out in
 * chunks, so cancellation is checked often.
 */
using ICSharpCode.AvalonEdit.Document;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using MelsaVel.Source.Models;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Tokenizers;
using Range = MelsaVel.Source.Tokenizers.Range;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Offset is where the raw chunk starts in the snapshot. When TrimDelimiterIfNeeded rewrote a
    /// DELIMITER block, Text no longer matches the snapshot from that offset.
    /// </summary>
    internal sealed class LargeSourceStatement
    {
        public LargeSourceStatement(string text, int offset)
        {
            Text = text;
            Offset = offset;
        }

        public string Text { get; set; }
        public int Offset { get; }
        public bool HasExactSourceMap { get; set; } = true;
    }

    /// <summary>
    /// WholeText is filled only in Whole mode and Statements only in Split mode; when ErrorKey is
    /// set, WholeText stays null.
    /// </summary>
    internal sealed class LargeExecutionInput
    {
        public LargeExecutionInputMode Mode { get; set; }
        public string WholeText { get; set; }
        public List<LargeSourceStatement> Statements { get; } = new List<LargeSourceStatement>();
        public bool WholeTextHasExactSourceMap { get; set; } = true;
        /// <summary>
        /// False unless read-only inspection was requested and every visited statement, together
        /// with the tokenizer's flag, passed.
        /// </summary>
        public bool AllStatementsRead { get; set; }
        // Holds a locale key rather than a translated string. Null if no error.
        public string ErrorKey { get; set; }
        public string Preview { get; set; } = string.Empty;
    }

    internal static class LargeDocumentExecutionSource
    {
        private const int MaxWholeTextCharacters = 1073741791;
        /// <summary>
        /// Also the chunk size MaterializeText copies per step, so cancellation is checked every
        /// 65,536 characters.
        /// </summary>
        private const int PreviewCharacters = 64 * 1024;

        // Locale key for "Run All content exceeds the editor's single-batch limit."
        internal const string ContentTooLargeErrorKey = "Run_all_content_too_large_for_single_batch";

        /// <summary>
        /// Mongo shell input runs whole whatever the driver is. Redis and SQL Server also run
        /// whole. Elasticsearch runs whole only when its first non-whitespace character is '{' and
        /// otherwise splits. A null or any other driver splits.
        /// </summary>
        internal static LargeExecutionInputMode ResolveMode(ITextSource snapshot, SQLDriver? driver, bool isMongoShell)
        {
            if (isMongoShell)
                return LargeExecutionInputMode.Whole;

            if (driver != null)
            {
                switch (driver)
                {
                    case SQLDriver.Redis:
                    case SQLDriver.MicrosoftSQLServer:
                        return LargeExecutionInputMode.Whole;
                    case SQLDriver.ElasticSearch:
                        return StartsWithBrace(snapshot)
                            ? LargeExecutionInputMode.Whole
                            : LargeExecutionInputMode.Split;
                }
            }
            return LargeExecutionInputMode.Split;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null snapshot and OperationCanceledException once the
        /// token is cancelled. The preview is built before either mode runs, so it is present even
        /// when Whole mode ends with ErrorKey set.
        /// </summary>
        internal static LargeExecutionInput Build(
            ITextSource snapshot,
            LargeExecutionInputMode mode,
            SQLDriver? driver,
            bool computeReadOnly,
            CancellationToken cancellationToken,
            Action<int> progressChanged)
        {
            if (snapshot == null)
                throw new ArgumentNullException(nameof(snapshot));

            cancellationToken.ThrowIfCancellationRequested();
            var textLength = snapshot.TextLength;
            var input = new LargeExecutionInput
            {
                Mode = mode,
                Preview = BuildPreview(snapshot)
            };

            if (mode == LargeExecutionInputMode.Whole)
            {
                BuildWhole(snapshot, driver, computeReadOnly, cancellationToken, progressChanged, input);
            }
            else
            {
                BuildSplit(snapshot, driver, computeReadOnly, cancellationToken, progressChanged, input);
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Both builders stop at 99 at most, so 100 is reported only here.
            progressChanged?.Invoke(100);
            return input;
        }

        private static void BuildWhole(
            ITextSource snapshot,
            SQLDriver? driver,
            bool computeReadOnly,
            CancellationToken cancellationToken,
            Action<int> progressChanged,
            LargeExecutionInput input)
        {
            var textLength = snapshot.TextLength;
            // Checked before any tokenizing or copying, so oversized text is refused at once and
            // AllStatementsRead stays false.
            if (textLength > MaxWholeTextCharacters)
            {
                input.ErrorKey = ContentTooLargeErrorKey;
                return;
            }

            if (computeReadOnly)
            {
                // Starts true; the first non-read statement clears it and makes the visitor return
                // false, which ends enumeration early because the answer is already known.
                input.AllStatementsRead = true;
                // Read-only inspection still uses the bounded tokenizer path. Query text is copied
                // incrementally, and Run All materialization is capped below the CLR/AvalonEdit limit.
                EnumerateStatements(
                    snapshot,
                    driver,
                    cancellationToken,
                    processed => progressChanged?.Invoke(Percent(processed, textLength, phaseStart: 0, phaseLength: 50)),
                    (text, offset) =>
                    {
                        if (!IsReadStatement(text, driver, cancellationToken))
                        {
                            input.AllStatementsRead = false;
                            return false;
                        }
                        return true;
                    },
                    out var tokenizerRead);
                input.AllStatementsRead &= tokenizerRead;
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Progress jumps from the tokenizing phase, which reaches at most 50, to 99 after the
            // copy; the copy itself reports nothing.
            input.WholeText = MaterializeText(snapshot, 0, textLength, cancellationToken);
            progressChanged?.Invoke(99);
        }

        private static string MaterializeText(
            ITextSource snapshot,
            int offset,
            int length,
            CancellationToken cancellationToken)
        {
            if (length == 0)
                return string.Empty;

            // The writer is sized to the exact length, and text is copied in PreviewCharacters
            // chunks. For example, 150,000 characters are copied as 65,536, 65,536 and 18,928.
            var output = new PinnedStringWriter(length);
            var written = 0;
            while (written < length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var chunkCount = Math.Min(PreviewCharacters, length - written);
                snapshot.WriteTextTo(output, offset + written, chunkCount);
                written += chunkCount;
            }

            cancellationToken.ThrowIfCancellationRequested();
            return output.Complete();
        }

        private static void BuildSplit(
            ITextSource snapshot,
            SQLDriver? driver,
            bool computeReadOnly,
            CancellationToken cancellationToken,
            Action<int> progressChanged,
            LargeExecutionInput input)
        {
            var textLength = snapshot.TextLength;
            // Stays true until the first statement fails IsReadStatement; after that the check is
            // skipped, but every statement is still collected.
            var allRead = true;
            EnumerateStatements(
                snapshot,
                driver,
                cancellationToken,
                processed => progressChanged?.Invoke(Percent(processed, textLength, phaseStart: 0, phaseLength: 99)),
                (text, offset) =>
                {
                    input.Statements.Add(new LargeSourceStatement(text, offset));
                    if (computeReadOnly && allRead && !IsReadStatement(text, driver, cancellationToken))
                        allRead = false;
                    return true;
                },
                out var tokenizerRead);
            input.AllStatementsRead = computeReadOnly && allRead && tokenizerRead;
        }

        /// <summary>
        /// Each token position is treated as the last character of a statement, so a chunk runs
        /// from just after the previous token through that position. The visitor receives each
        /// chunk after DELIMITER handling, together with its raw start offset. Returning false from
        /// the visitor stops the token loop.
        /// </summary>
        private static void EnumerateStatements(
            ITextSource snapshot,
            SQLDriver? driver,
            CancellationToken cancellationToken,
            Action<int> processedChanged,
            Func<string, int, bool> visitor,
            out bool tokenizerRead)
        {
            var textLength = snapshot.TextLength;
            Queue<Token> tokens;
            using (var reader = snapshot.CreateReader(0, textLength))
            {
                var tokenizer = new QueryTokenizer(
                    reader,
                    driver,
                    cancellationToken,
                    processedChanged);
                try
                {
                    (tokens, tokenizerRead) = tokenizer.GetTokens();
                }
                finally
                {
                    tokenizer.Close();
                }
            }
            cancellationToken.ThrowIfCancellationRequested();

            // No delimiter was found, so the whole text becomes one statement at offset 0. Text
            // that is too long throws InvalidOperationException, with the error key as its
            // message.
            if (tokens.Count == 0)
            {
                if (textLength > MaxWholeTextCharacters)
                    throw new InvalidOperationException(ContentTooLargeErrorKey);
                var fallback = TrimDelimiterIfNeeded(
                    MaterializeText(snapshot, 0, textLength, cancellationToken),
                    cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                visitor(fallback, 0);
                return;
            }

            var offset = 0;
            foreach (var token in tokens)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // For example, "a;b;" with tokens at 1 and 3 gives offset 0 length 2 ("a;"), then
                // offset 2 length 2 ("b;"), leaving offset 4.
                var length = token.Position - offset + 1;
                var raw = MaterializeText(snapshot, offset, length, cancellationToken);
                var statement = TrimDelimiterIfNeeded(raw, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                if (!visitor(statement, offset))
                    return;
                offset = token.Position + 1;
            }

            // The tail after the last delimiter is visited only when offset is before the last
            // character and the trimmed tail is not all whitespace.
            if (offset < textLength - 1)
            {
                var length = textLength - offset;
                var raw = MaterializeText(snapshot, offset, length, cancellationToken);
                var statement = TrimDelimiterIfNeeded(raw, cancellationToken);
                if (!string.IsNullOrWhiteSpace(statement))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    visitor(statement, offset);
                }
            }
        }

        private static bool IsReadStatement(string query, SQLDriver? driver, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var isMySqlLike = driver == SQLDriver.MySQL || driver == SQLDriver.MariaDB;
            // Lowercasing first makes the prefix tests case-insensitive; MySQL and MariaDB pass
            // true to TrimComment.
            var lowered = query.ToLower();
            var trimmed = StringUtils.TrimComment(lowered, isMySqlLike);
            cancellationToken.ThrowIfCancellationRequested();
            return trimmed.StartsWith("select")
                || trimmed.StartsWith("explain")
                || trimmed.StartsWith("show")
                || trimmed.StartsWith("describe")
                || trimmed.StartsWith("desc")
                || trimmed.StartsWith("with");
        }

        /// <summary>
        /// Rewrites a block of the form "DELIMITER x ... x" into SQL ending in ';'. The body
        /// between the delimiter line and the last x gets ';' appended, and other unquoted x become
        /// ';'. Anything else comes back unchanged. For example, "DELIMITER $$\nCREATE PROCEDURE
        /// p() BEGIN SELECT 1; END $$" gives delimiter "$$", a body start of 13, and the result
        /// "CREATE PROCEDURE p() BEGIN SELECT 1; END ;".
        /// </summary>
        private static string TrimDelimiterIfNeeded(string text, CancellationToken cancellationToken)
        {
            var originalText = text;
            var length = text.Length;
            var index = SkipComment(text, cancellationToken);
            // More than ten characters must follow any leading comments: the keyword, its
            // separator and at least one more character.
            if (index + 10 >= length)
                return originalText;

            var delimiterPrefix = text.Substring(index, 10).ToUpper();
            // The keyword match ignores case and needs a space, tab or newline directly after it.
            if (!delimiterPrefix.Equals("DELIMITER ")
                && !delimiterPrefix.Equals("DELIMITER\t")
                && !delimiterPrefix.Equals("DELIMITER\n"))
                return originalText;

            index += 10;
            for (; index < length; index++)
            {
                CheckCancellation(cancellationToken, index);
                if (!char.IsWhiteSpace(text[index]))
                    break;
            }

            var startDelimiter = index;
            var endDelimiter = index;
            // The delimiter runs up to the next whitespace. If no whitespace follows, the
            // delimiter is empty, no body remains and the original text is returned.
            while (index < length)
            {
                CheckCancellation(cancellationToken, index);
                if (!char.IsWhiteSpace(text[index]))
                {
                    index += 1;
                    continue;
                }
                endDelimiter = index;
                break;
            }

            var delimiter = text.Substring(startDelimiter, endDelimiter - startDelimiter).ToUpper();
            for (; index < length; index++)
            {
                CheckCancellation(cancellationToken, index);
                if (!char.IsWhiteSpace(text[index]))
                    break;
            }

            var delimiterLength = delimiter.Length;
            // Scans backwards, ignoring case, for the last delimiter that begins after the body
            // start; the first hit from the end closes the body.
            for (var reverseIndex = length - delimiterLength; reverseIndex > index; reverseIndex--)
            {
                CheckCancellation(cancellationToken, reverseIndex);
                var candidate = text.Substring(reverseIndex, delimiterLength).ToUpper();
                if (!candidate.Equals(delimiter))
                    continue;

                return ReplaceExceptQuote(text.Substring(index, reverseIndex - index) + ";", delimiter, cancellationToken);
            }

            return originalText;
        }

        /// <summary>
        /// Checks the token only when offset is a multiple of 65,536, so per-character loops stay
        /// cheap.
        /// </summary>
        private static void CheckCancellation(CancellationToken cancellationToken, int offset)
        {
            if ((offset & 0xFFFF) == 0)
                cancellationToken.ThrowIfCancellationRequested();
        }

        private static int SkipComment(string text, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var length = text.Length;
            var index = 0;
            while (true)
            {
                while (index < length && char.IsWhiteSpace(text[index]))
                {
                    CheckCancellation(cancellationToken, index);
                    index++;
                }

                if (index == length)
                    break;

                if (text[index] == '#' || (index + 2 < text.Length && text[index] == '-' && text[index + 1] == '-' && text[index + 2] == ' '))
                {
                    var position = index;
                    while (position < text.Length && text[position] != '\n')
                    {
                        CheckCancellation(cancellationToken, position);
                        position++;
                    }
                    if (position == length)
                        break;
                    index = position + 1;
                    cancellationToken.ThrowIfCancellationRequested();
                    continue;
                }

                if (index + 1 < text.Length && text[index] == '/' && text[index + 1] == '*')
                {
                    var position = index + 2;
                    while (position + 1 < text.Length && (text[position] != '*' || text[position + 1] != '/'))
                    {
                        CheckCancellation(cancellationToken, position);
                        position++;
                    }
                    if (position + 1 >= text.Length)
                        break;
                    index = position + 2;
                    cancellationToken.ThrowIfCancellationRequested();
                    continue;
                }

                break;
            }

            cancellationToken.ThrowIfCancellationRequested();
            return index;
        }

        /// <summary>
        /// The regex finds the backtick, single-quoted and double-quoted spans once. Each
        /// occurrence of word outside those spans is recorded left to right, then replaced from the
        /// last one back, so earlier offsets stay valid.
        /// </summary>
        private static string ReplaceExceptQuote(string text, string word, CancellationToken cancellationToken)
        {
            var mutableText = text;
            var length = text.Length;
            const string quoteRegex = @"`([^`]*)`|'([^']*)'|""([^""]*)""";
            var matches = Regex.Matches(text, quoteRegex);
            var range = new Range(0, word.Length);
            List<Range> rangesToReplace = new List<Range>();

            while (range.Location >= 0 && range.Location < length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                range.Location = text.IndexOf(word, range.Location);
                if (range.Location >= 0)
                {
                    bool shouldReplace = !CheckRangeContains(range, matches);
                    if (shouldReplace)
                        rangesToReplace.Add(new Range(range.Location, range.Length));
                    // Skipping past the whole match keeps overlapping occurrences from being
                    // counted: "$$" in "$$$" matches only at 0.
                    range.Location += range.Length;
                }
            }

            if (rangesToReplace.Count > 0)
            {
                for (int i = rangesToReplace.Count - 1; i >= 0; i--)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var r = rangesToReplace[i];
                    mutableText = mutableText.Remove(r.Location, r.Length).Insert(r.Location, ";");
                }
            }

            return mutableText;
        }

        private static bool CheckRangeContains(Range range, MatchCollection matches)
        {
            foreach (Match match in matches)
            {
                if (range.Intersect(match))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads one character at a time instead of copying text; empty or all-whitespace input
        /// gives false, which makes Elasticsearch input split.
        /// </summary>
        private static bool StartsWithBrace(ITextSource snapshot)
        {
            var textLength = snapshot.TextLength;
            for (var i = 0; i < textLength; i++)
            {
                var character = snapshot.GetCharAt(i);
                if (char.IsWhiteSpace(character))
                    continue;
                return character == '{';
            }
            return false;
        }

        private static string BuildPreview(ITextSource snapshot)
        {
            var count = Math.Min(snapshot.TextLength, PreviewCharacters);
            return count <= 0 ? string.Empty : snapshot.GetText(0, count);
        }

        /// <summary>
        /// Maps processed out of total onto phaseStart through phaseStart+phaseLength, clamped to
        /// that range. For example, 250 of 1,000 in a 0 to 50 phase gives 12, since 12.5 is
        /// truncated. With no total, the phase counts as finished.
        /// </summary>
        private static int Percent(long processed, long total, int phaseStart, int phaseLength)
        {
            if (total <= 0)
                return phaseStart + phaseLength;
            var value = phaseStart + (processed * phaseLength / total);
            return (int)Math.Max(phaseStart, Math.Min(phaseStart + phaseLength, value));
        }
    }
}
