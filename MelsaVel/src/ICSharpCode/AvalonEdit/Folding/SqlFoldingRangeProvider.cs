/*
 * Computes fold regions for SQL text. A per-character map first marks which offsets are code, that
 * is, outside comments, quoted text and dollar-quoted bodies. The code is reduced to word,
 * semicolon and parenthesis tokens, and the token stream is cut into statements while nested CASE,
 * BEGIN, IF and LOOP blocks are tracked. Each statement whose first word is a known statement
 * keyword gets a whole-statement Query fold, then Section folds for multi-line parenthesized
 * subqueries, indentation-based clauses and the re-tokenized bodies of DO blocks and CREATE
 * FUNCTION or PROCEDURE dollar quotes. Multi-line block comments are folded last. A shared set of
 * anchor-line end offsets lets only one Section fold start on a line, and results are sorted into
 * a fixed order with identities built from statement number, anchor keyword and occurrence count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace ICSharpCode.AvalonEdit.Folding
{
    /// <summary>
    /// The class keeps no instance fields; each call builds its own lists, so a result depends only
    /// on the arguments passed.
    /// </summary>
    public sealed class SqlFoldingRangeProvider
    {
        /// <summary>
        /// Cancellation is polled only when a loop index has its low six bits clear, which is once
        /// every 64 iterations (0, 64, 128, ...).
        /// </summary>
        private const int CancellationCheckMask = 0x3F;
        /// <summary>
        /// Upper bound for tabSize; values from 1 up to this limit are accepted, anything else
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private const int MaximumTabSize = 1000;

        /// <summary>
        /// First words that make a statement eligible for folds. SplitStatements also uses them to
        /// start a new statement at a line-initial keyword when the current statement began with a
        /// word outside this set. Matching is ordinal against upper-cased token values.
        /// </summary>
        private static readonly HashSet<string> QueryStarters = new HashSet<string>(StringComparer.Ordinal)
        {
            "SELECT",
            "WITH",
            "INSERT",
            "UPDATE",
            "DELETE",
            "MERGE",
            "REPLACE",
            "VALUES",
            "TABLE",
            "CALL",
            "EXEC",
            "EXECUTE",
            "CREATE",
            "ALTER",
            "DROP",
            "TRUNCATE",
            "DO",
            "BEGIN",
            "DECLARE",
            "EXPLAIN",
            "SHOW",
            "DESCRIBE",
            "DESC",
            "PRAGMA",
            "SET"
        };

        /// <summary>
        /// Words that, when they follow an opening parenthesis with only whitespace or comments
        /// between, mark a subquery whose multi-line body gets its own Section fold.
        /// </summary>
        private static readonly HashSet<string> ParenthesizedQueryStarters = new HashSet<string>(StringComparer.Ordinal)
        {
            "SELECT",
            "WITH",
            "VALUES",
            "TABLE",
            "INSERT",
            "UPDATE",
            "DELETE",
            "MERGE",
            "REPLACE"
        };

        /// <summary>
        /// First words of a line that open an indentation-based section on their own; multi-word
        /// anchors such as ORDER BY or LEFT JOIN are recognized separately in TryGetSectionAnchor.
        /// </summary>
        private static readonly HashSet<string> SingleWordSectionAnchors = new HashSet<string>(StringComparer.Ordinal)
        {
            "SELECT",
            "FROM",
            "WHERE",
            "HAVING",
            "LIMIT",
            "OFFSET",
            "WITH",
            "VALUES",
            "SET",
            "RETURNING",
            "USING",
            "CASE",
            "WHEN",
            "ELSE",
            "BEGIN",
            "LOOP",
            "JOIN",
            "UPDATE",
            "INSERT"
        };

        /// <summary>
        /// Public entry point; runs the same pipeline as the internal overload, with no way to
        /// cancel it.
        /// </summary>
        public IReadOnlyList<SqlFoldRange> GetRanges(string source, int tabSize, SqlFoldingDialect dialect)
        {
            return GetRanges(source, tabSize, dialect, CancellationToken.None);
        }

        /// <summary>
        /// Runs the stages in a fixed order: code map, tokens, lines, statement slices,
        /// per-statement folds, then block-comment folds, checking the token between stages. A null
        /// source throws ArgumentNullException, tabSize outside 1 to MaximumTabSize throws
        /// ArgumentOutOfRangeException, and an empty source returns an empty array.
        /// </summary>
        internal IReadOnlyList<SqlFoldRange> GetRanges(
            string source,
            int tabSize,
            SqlFoldingDialect dialect,
            CancellationToken cancellationToken)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (tabSize < 1 || tabSize > MaximumTabSize)
            {
                throw new ArgumentOutOfRangeException(nameof(tabSize));
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (source.Length == 0)
            {
                return Array.Empty<SqlFoldRange>();
            }

            // Side outputs of BuildCodeMap: the spans of every block comment and every
            // dollar-quoted string, each list in increasing start order because the map is built
            // in one left-to-right pass.
            List<SourceSpan> blockComments = new List<SourceSpan>();
            List<DollarQuoteSpan> dollarQuotes = new List<DollarQuoteSpan>();
            bool[] codeMap = BuildCodeMap(source, dialect, blockComments, dollarQuotes);
            cancellationToken.ThrowIfCancellationRequested();
            // Tokens come only from offsets the map marks as code, so keywords inside comments,
            // strings or dollar-quoted bodies are invisible to every later stage.
            List<Token> tokens = Tokenize(source, codeMap);
            cancellationToken.ThrowIfCancellationRequested();
            List<LineInfo> lines = BuildLines(source, tabSize);
            cancellationToken.ThrowIfCancellationRequested();
            // Slices cover the source end to end with no gaps, each starting where the previous
            // one ended; the loop below relies on this to hand out tokens and dollar quotes with
            // cursors that only move forward.
            List<StatementSlice> statements = SplitStatements(tokens, source, dialect, cancellationToken);
            List<SqlFoldRange> ranges = new List<SqlFoldRange>();
            // End offsets of anchor lines that already carry a Section fold. The set is shared by
            // all statements and by the block-comment pass, so one line anchors at most one
            // Section fold.
            HashSet<int> occupiedSectionStarts = new HashSet<int>();
            // Counts only statements that pass the first-word check below, so skipped slices do
            // not use up a number in fold identities.
            int statementIndex = 0;
            int tokenIndex = 0;
            int quoteIndex = 0;

            foreach (StatementSlice statement in statements)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Tokens and slices are both in offset order. Skipping the tokens before the slice
                // and then collecting those that start inside it takes each token exactly once.
                while (tokenIndex < tokens.Count && tokens[tokenIndex].Start < statement.Start)
                {
                    tokenIndex++;
                }

                int first = tokenIndex;
                while (tokenIndex < tokens.Count && tokens[tokenIndex].Start < statement.End)
                {
                    tokenIndex++;
                }

                List<Token> statementTokens = tokens.GetRange(first, tokenIndex - first);
                // The same forward scan assigns dollar-quoted spans by start offset, so the
                // procedural pass sees only the quotes that open inside this statement.
                while (quoteIndex < dollarQuotes.Count && dollarQuotes[quoteIndex].Start < statement.Start)
                {
                    quoteIndex++;
                }

                int firstQuote = quoteIndex;
                while (quoteIndex < dollarQuotes.Count && dollarQuotes[quoteIndex].Start < statement.End)
                {
                    quoteIndex++;
                }

                List<DollarQuoteSpan> statementDollarQuotes =
                    dollarQuotes.GetRange(firstQuote, quoteIndex - firstQuote);

                // The statement qualifies only if its first word token is in QueryStarters;
                // comments and quoted text ahead of it are not tokens, so they do not count.
                Token statementStarter = statementTokens.FirstOrDefault(t => t.Kind == TokenKind.Word);
                if (statementStarter == null || !QueryStarters.Contains(statementStarter.Value))
                {
                    continue;
                }

                Token lastToken = statementTokens.LastOrDefault();
                if (lastToken == null)
                {
                    continue;
                }

                // The body starts at the line of the first word, not at the slice start, so
                // leading blank lines or comments carried over after the previous semicolon stay
                // outside the query fold.
                int bodyFirstLine = FindLineIndex(lines, statementStarter.Start);
                // A statement counts as terminated only when its last token is the semicolon that
                // closes the slice. An unterminated slice ends at the source end or where the next
                // statement's first word begins.
                bool includesTerminator = lastToken.Kind == TokenKind.Semicolon && lastToken.End == statement.End;
                // This is the offset used to find the last body line: the semicolon itself, or
                // else the slice's last character. Math.Max keeps it from falling before the first
                // word, so the last line is never above the first.
                int bodyOffsetForEnd = includesTerminator
                    ? Math.Max(statementStarter.Start, lastToken.End - 1)
                    : Math.Max(statementStarter.Start, statement.End - 1);
                int bodyLastLine = FindLineIndex(lines, bodyOffsetForEnd);
                // After the token loops, tokenIndex points at the first token of the next slice.
                // If that token shares the semicolon's line, the fold has to stop right after the
                // semicolon instead of taking the whole line.
                bool hasFollowingStatementOnFinalLine = includesTerminator &&
                    tokenIndex < tokens.Count &&
                    FindLineIndex(lines, tokens[tokenIndex].Start) == bodyLastLine;
                int end = !includesTerminator
                    ? Math.Min(source.Length, statement.End)
                    : hasFollowingStatementOnFinalLine
                        ? Math.Min(source.Length, statement.End)
                        : lines[bodyLastLine].EndIncludingDelimiter;
                // Without this step, an end at or before the first line's content end would make
                // the fold empty or backward. The end moves to the last body line's content end
                // instead, and the fold is still added only if that lies past the first line.
                if (end <= lines[bodyFirstLine].ContentEnd)
                {
                    end = Math.Min(source.Length, lines[bodyLastLine].ContentEnd);
                }
                // Per-statement counters keyed by anchor name. The parenthesized, section and
                // procedural passes share them, so repeated anchors in one statement get
                // occurrence numbers 0, 1, 2 in the order the passes find them.
                var anchorOccurrences = new Dictionary<string, int>(StringComparer.Ordinal);

                string statementAnchorKey = statementStarter.Value;
                int statementAnchorOccurrence = 0;

                // The Query fold is anchored at the first word, hides text from the end of the
                // first line to end, and reports the number of lines after the first; in the
                // example above that count is 1 and the identity is Q:0:SELECT:0.
                int queryHiddenLines = bodyLastLine - bodyFirstLine;
                if (queryHiddenLines > 0 && end > lines[bodyFirstLine].ContentEnd)
                {
                    ranges.Add(CreateRange(
                        source,
                        SqlFoldKind.Query,
                        CreateIdentity("Q", statementIndex, statementAnchorKey, statementAnchorOccurrence),
                        statementStarter.Start,
                        lines[bodyFirstLine].ContentEnd,
                        end,
                        queryHiddenLines));
                }

                // The order of these three passes matters because each one claims anchor lines in
                // occupiedSectionStarts: a subquery fold takes a line before a clause fold can,
                // and both take lines before folds found inside dollar-quoted bodies.
                AddParenthesizedQueryRanges(
                    source,
                    lines,
                    statementTokens,
                    dialect,
                    statementIndex,
                    anchorOccurrences,
                    occupiedSectionStarts,
                    ranges,
                    cancellationToken);
                AddSectionRanges(
                    source,
                    lines,
                    statementTokens,
                    bodyFirstLine,
                    bodyLastLine,
                    end,
                    statementIndex,
                    anchorOccurrences,
                    occupiedSectionStarts,
                    ranges,
                    cancellationToken);
                AddProceduralSectionRanges(
                    source,
                    lines,
                    statementTokens,
                    statementDollarQuotes,
                    dialect,
                    statementIndex,
                    anchorOccurrences,
                    occupiedSectionStarts,
                    ranges,
                    cancellationToken);
                // Incremented only after all passes for a qualifying statement have run, so every
                // fold identity from one statement carries the same number.
                statementIndex++;
            }

            // Because this runs after all statements, a line that already anchors a statement's
            // Section fold keeps it, and a comment starting on that line gets no fold.
            AddBlockCommentRanges(
                source,
                lines,
                blockComments,
                occupiedSectionStarts,
                ranges,
                cancellationToken);
            // Sorts by anchor offset, puts a Query fold before Section folds at the same offset,
            // then sorts by end offset and finally by identity with ordinal comparison, which
            // gives a deterministic order for the caller.
            return new ReadOnlyCollection<SqlFoldRange>(
                ranges.OrderBy(r => r.AnchorOffset)
                    .ThenBy(r => r.Kind == SqlFoldKind.Query ? 0 : 1)
                    .ThenBy(r => r.EndOffset)
                    .ThenBy(r => r.Id, StringComparer.Ordinal)
                    .ToArray());
        }

        /// <summary>
        /// Adds a Section fold for each block comment spanning at least three lines. The fold hides
        /// the lines strictly between the comment's first and last line, so the closing line stays
        /// visible. Identities use the comment's position in the full comment list, not a
        /// per-statement counter.
        /// </summary>
        private static void AddBlockCommentRanges(
            string source,
            List<LineInfo> lines,
            List<SourceSpan> comments,
            HashSet<int> occupiedSectionStarts,
            List<SqlFoldRange> output,
            CancellationToken cancellationToken)
        {
            for (int index = 0; index < comments.Count; index++)
            {
                if ((index & CancellationCheckMask) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                SourceSpan comment = comments[index];
                if (comment.End <= comment.Start)
                {
                    continue;
                }

                int startLineIndex = FindLineIndex(lines, comment.Start);
                int endLineIndex = FindLineIndex(lines, comment.End - 1);
                int hiddenLineCount = endLineIndex - startLineIndex - 1;
                if (hiddenLineCount < 1)
                {
                    continue;
                }

                LineInfo anchorLine = lines[startLineIndex];
                // The fold ends at the start of the comment's last line, so everything from the
                // first line's content end through the line break before that line is hidden.
                int targetOffset = lines[endLineIndex].Start;
                // HashSet.Add returns false when the first line already anchors a Section fold,
                // and this comment is then skipped; when the call succeeds it also claims the
                // line.
                if (targetOffset <= anchorLine.ContentEnd ||
                    !occupiedSectionStarts.Add(anchorLine.ContentEnd))
                {
                    continue;
                }

                output.Add(CreateRange(
                    source,
                    SqlFoldKind.Section,
                    "S:C:BLOCK_COMMENT:" + index.ToString(CultureInfo.InvariantCulture),
                    comment.Start,
                    anchorLine.ContentEnd,
                    targetOffset,
                    hiddenLineCount));
            }

            // Checks once more after the loop, since inside the loop the token is polled only on
            // every 64th comment.
            cancellationToken.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Folds each multi-line parenthesized subquery: an opening parenthesis whose next token is
        /// a word from ParenthesizedQueryStarters, with only whitespace or comments between them,
        /// and a matching closing parenthesis in the same token list. The fold hides the lines
        /// strictly between the parenthesis line and the closing-parenthesis line, and it is
        /// anchored at the first non-blank character of the parenthesis line.
        /// </summary>
        private static void AddParenthesizedQueryRanges(
            string source,
            List<LineInfo> lines,
            List<Token> statementTokens,
            SqlFoldingDialect dialect,
            int statementIndex,
            Dictionary<string, int> anchorOccurrences,
            HashSet<int> occupiedSectionStarts,
            List<SqlFoldRange> output,
            CancellationToken cancellationToken)
        {
            // Indices in this map are positions in statementTokens, so closeIndex indexes the same
            // list.
            Dictionary<int, int> closeByOpen = BuildParenthesisMap(statementTokens);
            for (int index = 0; index < statementTokens.Count; index++)
            {
                if ((index & CancellationCheckMask) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                Token token = statementTokens[index];
                if (token.Kind != TokenKind.OpenParenthesis)
                {
                    continue;
                }

                Token nextToken = index + 1 < statementTokens.Count ? statementTokens[index + 1] : null;
                // The trivia check is needed because the token list skips comments and quoted
                // text. A string literal between the parenthesis and the keyword is not trivia, so
                // the candidate is rejected.
                if (nextToken == null ||
                    nextToken.Kind != TokenKind.Word ||
                    !ParenthesizedQueryStarters.Contains(nextToken.Value) ||
                    !ContainsOnlySqlTrivia(source, token.End, nextToken.Start, dialect) ||
                    !closeByOpen.TryGetValue(index, out int closeIndex))
                {
                    continue;
                }

                // The occurrence number is taken before the line-count checks, so numbering
                // follows every qualifying parenthesis in the statement, whether or not a fold is
                // added for it.
                int occurrence = TakeOccurrence(anchorOccurrences, "PARENTHESIZED_QUERY");
                int anchorLineIndex = FindLineIndex(lines, token.Start);
                LineInfo anchorLine = lines[anchorLineIndex];
                int targetLineIndex = FindLineIndex(lines, statementTokens[closeIndex].Start);
                int hiddenLineCount = targetLineIndex - anchorLineIndex - 1;
                if (hiddenLineCount < 1)
                {
                    continue;
                }

                int targetOffset = lines[targetLineIndex].Start;
                if (targetOffset <= anchorLine.ContentEnd ||
                    !occupiedSectionStarts.Add(anchorLine.ContentEnd))
                {
                    continue;
                }

                // The anchor is the start of the line's text rather than the parenthesis, so the
                // anchor text shows the whole line, such as WHERE id IN (SELECT id.
                int anchorOffset = FindFirstNonWhitespaceOffset(source, anchorLine);
                output.Add(CreateRange(
                    source,
                    SqlFoldKind.Section,
                    CreateIdentity("S", statementIndex, "PARENTHESIZED_QUERY", occurrence),
                    anchorOffset,
                    anchorLine.ContentEnd,
                    targetOffset,
                    hiddenLineCount));
            }
        }

        /// <summary>
        /// Pairs each opening parenthesis index with the index of its matching close using a stack.
        /// A close with no open is ignored, and an unmatched open is left out of the map. Example:
        /// the tokens ( ( ) ) give {1: 2, 0: 3}.
        /// </summary>
        private static Dictionary<int, int> BuildParenthesisMap(List<Token> tokens)
        {
            var map = new Dictionary<int, int>();
            var stack = new Stack<int>();
            for (int index = 0; index < tokens.Count; index++)
            {
                Token token = tokens[index];
                if (token.Kind == TokenKind.OpenParenthesis)
                {
                    stack.Push(index);
                }
                else if (token.Kind == TokenKind.CloseParenthesis && stack.Count > 0)
                {
                    map[stack.Pop()] = index;
                }
            }

            return map;
        }

        /// <summary>
        /// Returns the offset of the first non-whitespace character on the line, or ContentEnd when
        /// the line holds only whitespace.
        /// </summary>
        private static int FindFirstNonWhitespaceOffset(string source, LineInfo line)
        {
            int offset = line.Start;
            while (offset < line.ContentEnd && char.IsWhiteSpace(source[offset]))
            {
                offset++;
            }

            return offset;
        }

        /// <summary>
        /// Reports whether source[start, end) holds only whitespace and complete comments, using
        /// the same dialect rules as BuildCodeMap for -- and # comments. An empty range returns
        /// true; a block comment that does not close before end returns false.
        /// </summary>
        private static bool ContainsOnlySqlTrivia(
            string source,
            int start,
            int end,
            SqlFoldingDialect dialect)
        {
            int index = start;
            while (index < end)
            {
                char value = source[index];
                if (char.IsWhiteSpace(value))
                {
                    index++;
                    continue;
                }

                // In MySQL, -- starts a comment only when followed by whitespace or the end of the
                // text. Outside PostgreSQL, # starts a comment unless the next character is >.
                bool dashComment = value == '-' && index + 1 < end && source[index + 1] == '-' &&
                    (dialect != SqlFoldingDialect.MySql || index + 2 >= source.Length || char.IsWhiteSpace(source[index + 2]));
                bool hashComment = value == '#' &&
                    dialect != SqlFoldingDialect.PostgreSql &&
                    (index + 1 >= source.Length || source[index + 1] != '>');
                if (dashComment || hashComment)
                {
                    // A line comment runs to the next line break or to end, whichever comes first.
                    while (index < end && !IsLineDelimiter(source[index]))
                    {
                        index++;
                    }

                    continue;
                }

                if (value == '/' && index + 1 < end && source[index + 1] == '*')
                {
                    int commentDepth = 1;
                    index += 2;
                    while (index < end && commentDepth > 0)
                    {
                        if (source[index] == '/' && index + 1 < end && source[index + 1] == '*')
                        {
                            commentDepth++;
                            index += 2;
                        }
                        else if (source[index] == '*' && index + 1 < end && source[index + 1] == '/')
                        {
                            commentDepth--;
                            index += 2;
                        }
                        else
                        {
                            index++;
                        }
                    }

                    // If depth is still above zero here, the comment ran past end and control
                    // falls through to return false.
                    if (commentDepth == 0)
                    {
                        continue;
                    }
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds folds inside the body of a DO block, or of a CREATE statement that has FUNCTION or
        /// PROCEDURE among its words; MySQL is excluded. BuildCodeMap masks dollar-quoted content,
        /// so the outer tokens never see the body. The body text is therefore mapped and tokenized
        /// again here, and its tokens are shifted back to source offsets.
        /// </summary>
        private static void AddProceduralSectionRanges(
            string source,
            List<LineInfo> lines,
            List<Token> statementTokens,
            List<DollarQuoteSpan> dollarQuotes,
            SqlFoldingDialect dialect,
            int statementIndex,
            Dictionary<string, int> anchorOccurrences,
            HashSet<int> occupiedSectionStarts,
            List<SqlFoldRange> output,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Token starter = statementTokens.FirstOrDefault(token => token.Kind == TokenKind.Word);
            bool isAnonymousBlock = starter != null && starter.Value == "DO";
            // FUNCTION or PROCEDURE may appear anywhere in the statement, as in CREATE OR REPLACE
            // FUNCTION.
            bool isFunctionOrProcedure = starter != null &&
                starter.Value == "CREATE" &&
                statementTokens.Any(token => token.Kind == TokenKind.Word &&
                    (token.Value == "FUNCTION" || token.Value == "PROCEDURE"));
            if (dialect == SqlFoldingDialect.MySql || (!isAnonymousBlock && !isFunctionOrProcedure))
            {
                return;
            }

            // Only closed dollar quotes are used; an unclosed one would run to the end of the
            // source.
            IEnumerable<DollarQuoteSpan> candidates = dollarQuotes.Where(candidate => candidate.IsClosed);
            if (isAnonymousBlock)
            {
                // A DO block folds only its first closed dollar quote.
                candidates = candidates.Take(1);
            }
            else if (isFunctionOrProcedure)
            {
                // For CREATE, the body is the first closed quote whose nearest preceding word is
                // AS, so dollar-quoted literals elsewhere in the statement are passed over.
                candidates = candidates
                    .Where(quote =>
                    {
                        Token lastBeforeQuote = statementTokens
                            .Where(token => token.Kind == TokenKind.Word && token.End <= quote.Start)
                            .LastOrDefault();
                        return lastBeforeQuote != null && lastBeforeQuote.Value == "AS";
                    })
                    .Take(1);
            }

            foreach (DollarQuoteSpan quote in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An empty body such as $$$$ has a content start equal to its content end and
                // nothing to fold.
                if (quote.ContentEnd <= quote.ContentStart)
                {
                    continue;
                }

                string body = source.Substring(quote.ContentStart, quote.ContentEnd - quote.ContentStart);
                // The body is always scanned with PostgreSQL comment and quote rules, whichever
                // non-MySQL dialect the outer text uses.
                bool[] bodyCodeMap = BuildCodeMap(body, SqlFoldingDialect.PostgreSql);
                // Token offsets are relative to body, so they are shifted by ContentStart before
                // FindLineIndex and the occupancy set use them as source offsets.
                List<Token> bodyTokens = Tokenize(body, bodyCodeMap)
                    .Select(token => new Token(
                        token.Kind,
                        token.Start + quote.ContentStart,
                        token.End + quote.ContentStart,
                        token.Value))
                    .ToList();
                if (bodyTokens.Count == 0)
                {
                    continue;
                }

                int firstLineIndex = FindLineIndex(lines, quote.ContentStart);
                int lastLineIndex = FindLineIndex(lines, quote.ContentEnd - 1);
                // Both passes share anchorOccurrences and statementIndex with the outer statement,
                // so body folds continue the statement's numbering. The section pass uses the
                // closing delimiter's start as the end of a section that runs past the body's last
                // line.
                AddParenthesizedQueryRanges(
                    source,
                    lines,
                    bodyTokens,
                    SqlFoldingDialect.PostgreSql,
                    statementIndex,
                    anchorOccurrences,
                    occupiedSectionStarts,
                    output,
                    cancellationToken);
                AddSectionRanges(
                    source,
                    lines,
                    bodyTokens,
                    firstLineIndex,
                    lastLineIndex,
                    quote.ContentEnd,
                    statementIndex,
                    anchorOccurrences,
                    occupiedSectionStarts,
                    output,
                    cancellationToken);
            }
        }

        /// <summary>
        /// Adds indentation-based Section folds. A line whose first word is a section anchor starts
        /// a fold when the next non-blank line is indented deeper, and the fold extends over all
        /// following lines that are blank or indented deeper than the anchor line. Only lines from
        /// firstLineIndex to lastLineIndex are examined, and only word tokens from statementTokens
        /// can serve as anchors.
        /// </summary>
        private static void AddSectionRanges(
            string source,
            List<LineInfo> lines,
            List<Token> statementTokens,
            int firstLineIndex,
            int lastLineIndex,
            int statementEndOffset,
            int statementIndex,
            Dictionary<string, int> anchorOccurrences,
            HashSet<int> occupiedSectionStarts,
            List<SqlFoldRange> output,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Groups word tokens by line. Tokens arrive in offset order, so each list runs left to
            // right and its first entry is the line's first word.
            var wordsByLine = new Dictionary<int, List<Token>>();
            foreach (Token token in statementTokens)
            {
                if (token.Kind != TokenKind.Word)
                {
                    continue;
                }

                int lineIndex = FindLineIndex(lines, token.Start);
                if (!wordsByLine.TryGetValue(lineIndex, out List<Token> lineWords))
                {
                    lineWords = new List<Token>();
                    wordsByLine.Add(lineIndex, lineWords);
                }

                lineWords.Add(token);
            }

            for (int lineIndex = firstLineIndex; lineIndex <= lastLineIndex; lineIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!wordsByLine.TryGetValue(lineIndex, out List<Token> words) || words.Count == 0)
                {
                    continue;
                }

                if (!TryGetSectionAnchor(words, out string anchorKey, out Token anchorWord))
                {
                    continue;
                }

                LineInfo anchorLine = lines[lineIndex];
                // First scan: skip blank lines and look at the first non-blank line after the
                // anchor. It must be indented more than the anchor line, or no fold is made.
                int childLineIndex = lineIndex + 1;
                bool hasDeeperChild = false;
                while (childLineIndex <= lastLineIndex)
                {
                    if ((childLineIndex & CancellationCheckMask) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    LineInfo candidate = lines[childLineIndex];
                    if (candidate.IsBlank)
                    {
                        childLineIndex++;
                        continue;
                    }

                    if (candidate.VisualIndent <= anchorLine.VisualIndent)
                    {
                        break;
                    }

                    hasDeeperChild = true;
                    break;
                }

                if (!hasDeeperChild)
                {
                    continue;
                }

                // Second scan, starting past that first child: keep going while lines are blank or
                // indented deeper, and stop at the first non-blank line at or left of the anchor's
                // indent.
                childLineIndex++;
                while (childLineIndex <= lastLineIndex)
                {
                    if ((childLineIndex & CancellationCheckMask) == 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    LineInfo candidate = lines[childLineIndex];
                    if (!candidate.IsBlank && candidate.VisualIndent <= anchorLine.VisualIndent)
                    {
                        break;
                    }

                    childLineIndex++;
                }

                int hiddenLineCount = childLineIndex - 1 - lineIndex;
                if (hiddenLineCount < 1)
                {
                    continue;
                }

                // When the children run past the last examined line there is no stopping line, so
                // the fold ends at the given statement end offset.
                int targetOffset = childLineIndex <= lastLineIndex
                    ? lines[childLineIndex].Start
                    : statementEndOffset;
                if (targetOffset <= anchorLine.ContentEnd)
                {
                    continue;
                }

                // The occurrence is taken before the occupancy check, so an anchor that loses its
                // line to an earlier fold still advances the counter for its key.
                int occurrence = TakeOccurrence(anchorOccurrences, anchorKey);
                if (!occupiedSectionStarts.Add(anchorLine.ContentEnd))
                {
                    continue;
                }

                output.Add(CreateRange(
                    source,
                    SqlFoldKind.Section,
                    CreateIdentity("S", statementIndex, anchorKey, occurrence),
                    anchorWord.Start,
                    anchorLine.ContentEnd,
                    targetOffset,
                    hiddenLineCount));
            }
        }

        /// <summary>
        /// Builds a fold whose anchor text is source[anchorOffset, anchorEndOffset) with trailing
        /// whitespace removed; TrimEnd with an empty array trims white space. Callers pass the
        /// anchor line's content end as anchorEndOffset, and it goes to the constructor in two
        /// argument positions.
        /// </summary>
        private static SqlFoldRange CreateRange(
            string source,
            SqlFoldKind kind,
            string id,
            int anchorOffset,
            int anchorEndOffset,
            int endOffset,
            int hiddenLineCount)
        {
            string anchorText = source.Substring(anchorOffset, anchorEndOffset - anchorOffset)
                .TrimEnd(Array.Empty<char>());
            return new SqlFoldRange(
                id,
                kind,
                anchorOffset,
                anchorEndOffset,
                anchorEndOffset,
                endOffset,
                hiddenLineCount,
                anchorText);
        }

        /// <summary>
        /// Matches a line's words against the anchors. A first word in SingleWordSectionAnchors
        /// wins at once; otherwise the first two or three words are tested for ORDER BY, GROUP BY,
        /// the qualified JOINs, ON CONFLICT and DO UPDATE SET. IF needs THEN, and FOR or WHILE need
        /// LOOP, anywhere on the same line. The anchor token is always the line's first word.
        /// </summary>
        private static bool TryGetSectionAnchor(
            List<Token> words,
            out string anchorKey,
            out Token anchorToken)
        {
            anchorKey = null;
            anchorToken = null;
            if (words == null || words.Count == 0)
            {
                return false;
            }

            Token firstWord = words[0];
            string value = firstWord.Value;
            if (SingleWordSectionAnchors.Contains(value))
            {
                anchorKey = value;
                anchorToken = firstWord;
                return true;
            }

            // A missing second or third word becomes an empty string, so the comparisons below
            // simply fail on short lines.
            string second = words.Count > 1 ? words[1].Value : string.Empty;
            string third = words.Count > 2 ? words[2].Value : string.Empty;
            // Examples: ORDER BY created_at gives the key ORDER BY, and FOR r IN rows LOOP gives
            // FOR LOOP. IF x > 0 with no THEN on the line gives no anchor.
            if ((value == "ORDER" || value == "GROUP") && second == "BY")
            {
                anchorKey = value + " BY";
            }
            else if ((value == "LEFT" || value == "RIGHT" || value == "FULL" || value == "INNER" ||
                      value == "CROSS" || value == "NATURAL") && second == "JOIN")
            {
                anchorKey = value + " JOIN";
            }
            else if (value == "ON" && second == "CONFLICT")
            {
                anchorKey = "ON CONFLICT";
            }
            else if (value == "DO" && second == "UPDATE" && third == "SET")
            {
                anchorKey = "DO UPDATE SET";
            }
            else if (value == "IF" && words.Any(t => t.Value == "THEN"))
            {
                anchorKey = "IF THEN";
            }
            else if ((value == "FOR" || value == "WHILE") && words.Any(t => t.Value == "LOOP"))
            {
                anchorKey = value + " LOOP";
            }

            if (anchorKey == null)
            {
                return false;
            }

            anchorToken = firstWord;
            return true;
        }

        /// <summary>
        /// Returns how many times key was taken before in this statement and records one more. The
        /// first call for WHERE returns 0 and the second returns 1.
        /// </summary>
        private static int TakeOccurrence(Dictionary<string, int> occurrences, string key)
        {
            if (!occurrences.TryGetValue(key, out int value))
            {
                value = 0;
            }

            occurrences[key] = value + 1;
            return value;
        }

        /// <summary>
        /// Builds identities such as S:2:GROUP_BY:0 from the prefix, the statement number, the
        /// anchor key with spaces turned into underscores, and the occurrence. Numbers use the
        /// invariant culture, so the text does not change with the current culture.
        /// </summary>
        private static string CreateIdentity(
            string prefix,
            int statementIndex,
            string anchorKey,
            int occurrence)
        {
            return prefix + ":" +
                statementIndex.ToString(CultureInfo.InvariantCulture) + ":" +
                anchorKey.Replace(' ', '_') + ":" +
                occurrence.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Cuts the token stream into contiguous slices that together cover the whole source. A
        /// slice ends after a semicolon outside parentheses and outside any open CASE, BEGIN, IF or
        /// LOOP block, so semicolons inside procedural bodies do not split the statement. A slice
        /// also ends before a line-initial QueryStarters word at depth zero with no open block,
        /// when the slice so far began with a word outside that set.
        /// </summary>
        private static List<StatementSlice> SplitStatements(
            List<Token> tokens,
            string source,
            SqlFoldingDialect dialect,
            CancellationToken cancellationToken)
        {
            List<StatementSlice> slices = new List<StatementSlice>();
            // Stack of open block keywords; any END pops the top entry whatever keyword it holds,
            // and an END with an empty stack does nothing.
            Stack<string> blocks = new Stack<string>();
            int parenthesisDepth = 0;
            int statementStart = 0;
            // Holds the first word token of the current slice, or null until one is seen.
            Token statementTerminator = null;

            for (int index = 0; index < tokens.Count; index++)
            {
                if ((index & CancellationCheckMask) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                Token token = tokens[index];
                if (token.Kind == TokenKind.OpenParenthesis)
                {
                    parenthesisDepth++;
                    continue;
                }

                if (token.Kind == TokenKind.CloseParenthesis)
                {
                    // The depth never goes below zero, so a stray closing parenthesis does not
                    // affect later semicolons.
                    if (parenthesisDepth > 0)
                    {
                        parenthesisDepth--;
                    }

                    continue;
                }

                if (token.Kind != TokenKind.Word)
                {
                    if (token.Kind == TokenKind.Semicolon && parenthesisDepth == 0 && blocks.Count == 0)
                    {
                        // The semicolon belongs to the slice it ends, and the next slice begins
                        // right after it, including any whitespace or line break that follows.
                        slices.Add(new StatementSlice(statementStart, token.End));
                        statementStart = token.End;
                        statementTerminator = null;
                    }

                    continue;
                }

                if (statementTerminator == null)
                {
                    statementTerminator = token;
                }
                else if (!QueryStarters.Contains(statementTerminator.Value) &&
                         QueryStarters.Contains(token.Value) &&
                         parenthesisDepth == 0 &&
                         blocks.Count == 0 &&
                         (token.Start == 0 || IsLineDelimiter(source[token.Start - 1])))
                {
                    slices.Add(new StatementSlice(statementStart, token.Start));
                    statementStart = token.Start;
                    statementTerminator = token;
                }

                // Block tracking runs after the split check. GetPreviousWord stops at a semicolon,
                // so a word right after one has no previous word.
                string previousWord = GetPreviousWord(tokens, index);
                // END pops a block. CASE, BEGIN, IF or LOOP preceded by END are closing words, as
                // in END IF or END LOOP, so they push nothing.
                if (token.Value == "END")
                {
                    if (blocks.Count > 0)
                    {
                        blocks.Pop();
                    }
                }
                else if (previousWord != "END" && token.Value == "CASE")
                {
                    blocks.Push("CASE");
                }
                else if (previousWord != "END" && token.Value == "BEGIN" &&
                         OpensBeginBlock(tokens, index, dialect))
                {
                    blocks.Push("BEGIN");
                }
                else if (previousWord != "END" && token.Value == "IF" &&
                         OpensIfBlock(tokens, index, cancellationToken))
                {
                    blocks.Push("IF");
                }
                else if (previousWord != "END" && token.Value == "LOOP")
                {
                    blocks.Push("LOOP");
                }
            }

            // Whatever follows the last split becomes a final slice, possibly with no tokens at
            // all; GetRanges skips it when it has no qualifying first word.
            if (statementStart < source.Length)
            {
                slices.Add(new StatementSlice(statementStart, source.Length));
            }

            return slices;
        }

        /// <summary>
        /// Decides whether BEGIN opens a block that a later END closes, rather than starting a
        /// transaction. BEGIN at the end of the tokens or before a semicolon does not open one,
        /// BEGIN before a parenthesis does, and BEGIN followed by TRANSACTION, WORK, ISOLATION,
        /// READ, DEFERRABLE or NOT does not. In SQLite, DEFERRED, IMMEDIATE and EXCLUSIVE after
        /// BEGIN also mean no block.
        /// </summary>
        private static bool OpensBeginBlock(List<Token> tokens, int index, SqlFoldingDialect dialect)
        {
            Token next = GetNextSignificantToken(tokens, index);
            if (next == null || next.Kind == TokenKind.Semicolon)
            {
                return false;
            }

            if (next.Kind != TokenKind.Word)
            {
                return true;
            }

            if (dialect == SqlFoldingDialect.SQLite &&
                (next.Value == "DEFERRED" || next.Value == "IMMEDIATE" || next.Value == "EXCLUSIVE"))
            {
                return false;
            }

            return next.Value != "TRANSACTION" && next.Value != "WORK" && next.Value != "ISOLATION" &&
                   next.Value != "READ" && next.Value != "DEFERRABLE" && next.Value != "NOT";
        }

        /// <summary>
        /// Counts IF as a block opener only when it is not directly followed by a parenthesis and a
        /// THEN appears before the next semicolon. Example: DROP TABLE IF EXISTS t; has no THEN
        /// before its semicolon, so no block is pushed.
        /// </summary>
        private static bool OpensIfBlock(
            List<Token> tokens,
            int index,
            CancellationToken cancellationToken)
        {
            Token next = GetNextSignificantToken(tokens, index);
            if (next == null || next.Kind == TokenKind.OpenParenthesis)
            {
                return false;
            }

            for (int cursor = index + 1; cursor < tokens.Count; cursor++)
            {
                if ((cursor & CancellationCheckMask) == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                Token token = tokens[cursor];
                if (token.Kind == TokenKind.Semicolon)
                {
                    return false;
                }

                if (token.Kind == TokenKind.Word && token.Value == "THEN")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Comments and quoted text never become tokens, so the next list entry is the next
        /// significant token; returns null at the end of the list.
        /// </summary>
        private static Token GetNextSignificantToken(List<Token> tokens, int index)
        {
            return index + 1 < tokens.Count ? tokens[index + 1] : null;
        }

        /// <summary>
        /// Walks backwards to the nearest word token, skipping parentheses. It gives up and returns
        /// null at a semicolon or at the start of the list.
        /// </summary>
        private static string GetPreviousWord(List<Token> tokens, int index)
        {
            for (int cursor = index - 1; cursor >= 0; cursor--)
            {
                if (tokens[cursor].Kind == TokenKind.Word)
                {
                    return tokens[cursor].Value;
                }

                if (tokens[cursor].Kind == TokenKind.Semicolon)
                {
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Produces tokens only from code characters. A word starts with a letter or underscore and
        /// continues through letters, digits, underscores and dollar signs while still in code, and
        /// it is upper-cased with the invariant culture. Semicolons and parentheses become
        /// one-character tokens; all other characters are dropped, including a digit that starts a
        /// run, so 2x yields only the word X.
        /// </summary>
        private static List<Token> Tokenize(string source, bool[] codeMap)
        {
            List<Token> tokens = new List<Token>();
            int index = 0;
            while (index < source.Length)
            {
                if (!codeMap[index])
                {
                    index++;
                    continue;
                }

                char value = source[index];
                if (char.IsLetter(value) || value == '_')
                {
                    int start = index++;
                    while (index < source.Length && codeMap[index] &&
                           (char.IsLetterOrDigit(source[index]) || source[index] == '_' || source[index] == '$'))
                    {
                        index++;
                    }

                    tokens.Add(new Token(TokenKind.Word, start, index,
                        source.Substring(start, index - start).ToUpperInvariant()));
                    continue;
                }

                TokenKind? kind = null;
                if (value == ';')
                {
                    kind = TokenKind.Semicolon;
                }
                else if (value == '(')
                {
                    kind = TokenKind.OpenParenthesis;
                }
                else if (value == ')')
                {
                    kind = TokenKind.CloseParenthesis;
                }

                if (kind != null)
                {
                    tokens.Add(new Token(kind.Value, index, index + 1, value.ToString()));
                }

                index++;
            }

            return tokens;
        }

        /// <summary>
        /// Variant for text whose comment and dollar-quote spans are not needed.
        /// </summary>
        private static bool[] BuildCodeMap(string source, SqlFoldingDialect dialect)
        {
            return BuildCodeMap(source, dialect, null, null);
        }

        /// <summary>
        /// Returns one flag per character: true for code, false for anything inside a comment, a
        /// quoted string or identifier, a bracketed identifier or a dollar-quoted string. The scan
        /// runs left to right, so whichever construct opens first wins. When the lists are
        /// supplied, block comment spans and dollar-quote spans are appended in order of their
        /// start.
        /// </summary>
        private static bool[] BuildCodeMap(
            string source,
            SqlFoldingDialect dialect,
            List<SourceSpan> blockComments,
            List<DollarQuoteSpan> dollarQuotes)
        {
            bool[] codeMap = Enumerable.Repeat(true, source.Length).ToArray();
            int index = 0;
            while (index < source.Length)
            {
                char value = source[index];
                // MySQL requires whitespace or the end of the text after -- for a comment, while
                // other dialects accept -- alone. The masked range stops before the line break.
                if (value == '-' && index + 1 < source.Length && source[index + 1] == '-' &&
                    (dialect != SqlFoldingDialect.MySql || index + 2 >= source.Length || char.IsWhiteSpace(source[index + 2])))
                {
                    index = MaskLineComment(source, codeMap, index);
                    continue;
                }

                // # starts a line comment except in PostgreSQL and except when it is followed by
                // >.
                if (value == '#' && dialect != SqlFoldingDialect.PostgreSql &&
                    (index + 1 >= source.Length || source[index + 1] != '>'))
                {
                    index = MaskLineComment(source, codeMap, index);
                    continue;
                }

                if (value == '/' && index + 1 < source.Length && source[index + 1] == '*')
                {
                    int start = index;
                    index = MaskBlockComment(source, codeMap, index);
                    if (blockComments != null)
                    {
                        blockComments.Add(new SourceSpan(start, index));
                    }

                    continue;
                }

                if (value == '\'' || value == '"' || value == '`')
                {
                    // Backslash escapes are honoured in every quote kind for MySQL, Generic and
                    // SQLite. In PostgreSQL they apply only to single-quoted strings with an E
                    // prefix, such as E'a\'b'.
                    bool allowBackslashEscape = dialect == SqlFoldingDialect.MySql ||
                        dialect == SqlFoldingDialect.Generic ||
                        dialect == SqlFoldingDialect.SQLite ||
                        (dialect == SqlFoldingDialect.PostgreSql && value == '\'' &&
                            IsPostgreSqlEscapeStringPrefix(source, index));
                    index = MaskDelimited(source, codeMap, index, value, value, allowBackslashEscape);
                    continue;
                }

                // Square-bracket identifiers are recognized only for Generic and SQLite.
                if (value == '[' && (dialect == SqlFoldingDialect.Generic || dialect == SqlFoldingDialect.SQLite))
                {
                    index = MaskDelimited(source, codeMap, index, '[', ']', false);
                    continue;
                }

                if (value == '$' && dialect != SqlFoldingDialect.MySql)
                {
                    if (TryReadDollarDelimiter(source, index, out string delimiter))
                    {
                        int start = index;
                        int contentStart = start + delimiter.Length;
                        // The search for the close starts after the opening delimiter, so $$
                        // cannot close itself. If no close is found, the content ends at the
                        // source end and IsClosed is false.
                        int delimiterEnd = source.IndexOf(delimiter, contentStart, StringComparison.Ordinal);
                        index = MaskDollarQuote(source, codeMap, index, delimiter);
                        if (dollarQuotes != null)
                        {
                            dollarQuotes.Add(new DollarQuoteSpan(
                                start,
                                index,
                                contentStart,
                                delimiterEnd < 0 ? source.Length : delimiterEnd,
                                delimiterEnd >= 0));
                        }
                    }
                    else
                    {
                        // A $ that does not begin a valid delimiter, such as in the parameter $1,
                        // is left as code.
                        index++;
                    }

                    continue;
                }

                index++;
            }

            return codeMap;
        }

        /// <summary>
        /// True when the character before the quote is E or e and that letter stands alone: it is
        /// at offset 0, or it follows a character that is not a letter, digit, underscore or dollar
        /// sign. So E'x' qualifies but name'x' does not.
        /// </summary>
        private static bool IsPostgreSqlEscapeStringPrefix(string source, int quoteOffset)
        {
            if (quoteOffset < 1 || (source[quoteOffset - 1] != 'E' && source[quoteOffset - 1] != 'e'))
            {
                return false;
            }

            if (quoteOffset == 1)
            {
                return true;
            }

            char previous = source[quoteOffset - 2];
            return !char.IsLetterOrDigit(previous) && previous != '_' && previous != '$';
        }

        /// <summary>
        /// Masks from start up to, but not including, the next \r or \n, and returns that line
        /// break's offset or the source length.
        /// </summary>
        private static int MaskLineComment(string source, bool[] codeMap, int start)
        {
            int index = start;
            while (index < source.Length && source[index] != '\r' && source[index] != '\n')
            {
                codeMap[index] = false;
                index++;
            }

            return index;
        }

        private static int MaskBlockComment(string source, bool[] codeMap, int start)
        {
            int depth = 0;
            int index = start;
            while (index < source.Length)
            {
                if (index + 1 < source.Length && source[index] == '/' && source[index + 1] == '*')
                {
                    depth++;
                    codeMap[index] = false;
                    codeMap[index + 1] = false;
                    index += 2;
                    continue;
                }

                if (index + 1 < source.Length && source[index] == '*' && source[index + 1] == '/')
                {
                    codeMap[index] = false;
                    codeMap[index + 1] = false;
                    index += 2;
                    depth--;
                    if (depth == 0)
                    {
                        return index;
                    }

                    continue;
                }

                codeMap[index] = false;
                index++;
            }

            return index;
        }

        /// <summary>
        /// Masks a quoted run from the opening character and returns the offset just past the
        /// closing character, or the source length if there is none. A doubled closing character,
        /// as in 'it''s', counts as part of the text.
        /// </summary>
        private static int MaskDelimited(
            string source,
            bool[] codeMap,
            int start,
            char open,
            char close,
            bool allowBackslashEscape)
        {
            int index = start;
            // The opening character is masked first; each later character is masked before it is
            // examined, so the closing character is masked too.
            codeMap[index++] = false;
            while (index < source.Length)
            {
                codeMap[index] = false;
                // A backslash masks itself and the character after it, so an escaped closing
                // character does not end the run.
                if (allowBackslashEscape && source[index] == '\\' && close != ']')
                {
                    index++;
                    if (index < source.Length)
                    {
                        codeMap[index++] = false;
                    }

                    continue;
                }

                if (source[index] == close)
                {
                    if (index + 1 < source.Length && source[index + 1] == close)
                    {
                        codeMap[index + 1] = false;
                        index += 2;
                        continue;
                    }

                    return index + 1;
                }

                index++;
            }

            return index;
        }

        /// <summary>
        /// Reads a delimiter made of $, any run of letters, digits or underscores, and a closing $.
        /// It fails if no second $ follows or if the tag starts with a digit. Examples: $$ and
        /// $body$ are accepted, $1 and $1$ are not.
        /// </summary>
        private static bool TryReadDollarDelimiter(string source, int start, out string delimiter)
        {
            delimiter = null;
            int index = start + 1;
            while (index < source.Length &&
                   (char.IsLetterOrDigit(source[index]) || source[index] == '_'))
            {
                index++;
            }

            if (index >= source.Length || source[index] != '$')
            {
                return false;
            }

            if (index > start + 1 && char.IsDigit(source[start + 1]))
            {
                return false;
            }

            delimiter = source.Substring(start, index - start + 1);
            return true;
        }

        /// <summary>
        /// Masks from the opening delimiter through the end of the next occurrence of the same
        /// delimiter, or to the source end when there is none, and returns the offset after the
        /// masked range.
        /// </summary>
        private static int MaskDollarQuote(string source, bool[] codeMap, int start, string delimiter)
        {
            int contentStart = start + delimiter.Length;
            int closeStart = source.IndexOf(delimiter, contentStart, StringComparison.Ordinal);
            int end = closeStart < 0 ? source.Length : closeStart + delimiter.Length;
            for (int index = start; index < end; index++)
            {
                codeMap[index] = false;
            }

            return end;
        }

        /// <summary>
        /// Splits the source into lines ended by \r\n, \r or \n, recording where each line's
        /// content ends and where the line ends including its break. Example: a\r\nb\n gives
        /// [0,1,3), [3,4,5) and an extra empty line at 5.
        /// </summary>
        private static List<LineInfo> BuildLines(string source, int tabSize)
        {
            List<LineInfo> lines = new List<LineInfo>();
            int start = 0;
            while (start < source.Length)
            {
                int contentEnd = start;
                while (contentEnd < source.Length && !IsLineDelimiter(source[contentEnd]))
                {
                    contentEnd++;
                }

                int end = contentEnd;
                if (end < source.Length && source[end] == '\r')
                {
                    end++;
                }

                if (end < source.Length && source[end] == '\n')
                {
                    end++;
                }

                lines.Add(new LineInfo(source, start, contentEnd, end, tabSize));
                start = end;
            }

            // When the text ends with a line break, an empty final line is added so that an offset
            // equal to the source length still maps to a line of its own.
            if (lines.Count == 0 || (start == source.Length && IsLineDelimiter(source[source.Length - 1])))
            {
                lines.Add(new LineInfo(source, source.Length, source.Length, source.Length, tabSize));
            }

            return lines;
        }

        private static bool IsLineDelimiter(char value)
        {
            return value == '\r' || value == '\n';
        }

        private static int FindLineIndex(List<LineInfo> lines, int offset)
        {
            int low = 0;
            int high = lines.Count - 1;
            while (low <= high)
            {
                int middle = low + ((high - low) / 2);
                LineInfo line = lines[middle];
                if (offset < line.Start)
                {
                    high = middle - 1;
                }
                else if (offset >= line.EndIncludingDelimiter && middle < lines.Count - 1)
                {
                    low = middle + 1;
                }
                else
                {
                    return middle;
                }
            }

            // Fallback clamp that keeps the returned index inside the list.
            return Math.Max(0, Math.Min(lines.Count - 1, low));
        }

        /// <summary>
        /// Half-open range [Start, End) in source offsets.
        /// </summary>
        private class SourceSpan
        {
            internal SourceSpan(int start, int end)
            {
                Start = start;
                End = end;
            }

            internal int Start;
            internal int End;
        }

        /// <summary>
        /// Start and End cover both delimiters. ContentStart and ContentEnd cover only the text
        /// between them, and ContentEnd is the source length when IsClosed is false.
        /// </summary>
        private sealed class DollarQuoteSpan : SourceSpan
        {
            internal DollarQuoteSpan(
                int start,
                int end,
                int contentStart,
                int contentEnd,
                bool isClosed)
                : base(start, end)
            {
                ContentStart = contentStart;
                ContentEnd = contentEnd;
                IsClosed = isClosed;
            }

            internal int ContentStart;
            internal int ContentEnd;
            internal bool IsClosed;
        }

        /// <summary>
        /// One source line: Start, ContentEnd before the line break, EndIncludingDelimiter after
        /// it, and the leading indentation measured in columns.
        /// </summary>
        private sealed class LineInfo
        {
            internal LineInfo(string source, int start, int contentEnd, int endIncludingDelimiter, int tabSize)
            {
                Start = start;
                ContentEnd = contentEnd;
                EndIncludingDelimiter = endIncludingDelimiter;
                int indent = 0;
                int cursor = start;
                // Only spaces and tabs count as indentation, and a tab moves to the next multiple
                // of tabSize; with tabSize 4, two spaces and a tab measure 2 + (4 - 2) = 4.
                while (cursor < contentEnd)
                {
                    if (source[cursor] == ' ')
                    {
                        indent++;
                    }
                    else if (source[cursor] == '\t')
                    {
                        indent += tabSize - (indent % tabSize);
                    }
                    else
                    {
                        break;
                    }

                    cursor++;
                }

                VisualIndent = indent;
                // A line is blank when it holds only spaces and tabs; any other character,
                // including other whitespace, stops the scan and makes the line non-blank.
                IsBlank = cursor == contentEnd;
            }

            internal int Start;
            internal int ContentEnd;
            internal int EndIncludingDelimiter;
            internal int VisualIndent;
            internal bool IsBlank;
        }

        /// <summary>
        /// End is exclusive. Value is the upper-cased text for words and the single character for
        /// punctuation.
        /// </summary>
        private sealed class Token
        {
            internal Token(TokenKind kind, int start, int end, string value)
            {
                Kind = kind;
                Start = start;
                End = end;
                Value = value;
            }

            internal TokenKind Kind;
            internal int Start;
            internal int End;
            internal string Value;
        }

        /// <summary>
        /// One statement's range [Start, End) in the source.
        /// </summary>
        private sealed class StatementSlice
        {
            internal StatementSlice(int start, int end)
            {
                Start = start;
                End = end;
            }

            internal int Start;
            internal int End;
        }

        /// <summary>
        /// The only token kinds kept; Tokenize drops every other code character.
        /// </summary>
        private enum TokenKind
        {
            Word,
            Semicolon,
            OpenParenthesis,
            CloseParenthesis
        }
    }
}
