/*
 * Turns a Markdown string into a flat list of MDToken values. It scans left to right and returns
 * one match per GetNextToken call, without building a tree. Each call resumes just after the
 * previous match. It tries block readers only where a line's content begins, then a fence placed
 * right after a list marker, then an inline reader chosen by the current character; text that
 * matches nothing produces no token. Readers return a TokenMatch whose EndIndex moves the
 * position, and container readers append tokens for their inner text by running a nested parser
 * and shifting ranges back into this string. Line bounds, paragraph ends and reference URLs are
 * cached per Content value and dropped on every assignment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelsaVel.Source.Service.AIChat.Markdown;

/// <summary>
/// Scans Markdown source directly and emits tokens with their ranges and params.
/// </summary>
public sealed class MDMarkdownParser
{
    /// <summary>
    /// Never null: the setter maps null to an empty string, so every reader can index it directly.
    /// </summary>
    private string     content                = "";
    /// <summary>
    /// Index of the last character consumed by a match, or the last one examined when a scan ran
    /// out; null means the next GetNextToken call starts at 0.
    /// </summary>
    private int?       position;
    /// <summary>
    /// Bounds of each line found so far, kept in document order and grown lazily by
    /// LineBoundsContaining; End is the index of the line-break character, or Length for the last
    /// line.
    /// </summary>
    private readonly List<LineBounds> cachedLineBounds = new List<LineBounds>();
    /// <summary>
    /// Position in cachedLineBounds of the most recent lookup, checked first because readers ask
    /// about the same line many times in a row.
    /// </summary>
    private int?                      cachedLineIndex;
    /// <summary>
    /// Maps a line start to the end of the paragraph containing that line, as computed by
    /// InlineParagraphEnd, so emphasis and code readers on the same paragraph do not rescan it.
    /// </summary>
    private readonly Dictionary<int, int> cachedInlineEnds = new Dictionary<int, int>();
    /// <summary>
    /// Normalized reference label to destination URL; stays null until FindReferenceURL first needs
    /// it.
    /// </summary>
    private Dictionary<string, string> cachedReferenceURLs;

    public string Content
    {
        get { return content; }
        set
        {
            // Assigning restarts tokenizing at 0 and clears all caches, because every cached
            // offset refers to the previous string; one parser instance can thus be reused for new
            // text.
            content = value ?? "";
            position = null;
            cachedLineBounds.Clear();
            cachedInlineEnds.Clear();
            cachedLineIndex = null;
            cachedReferenceURLs = null;
        }
    }

    private int EndIndex
    {
        get { return content.Length; }
    }

    /// <summary>
    /// Steps one character forward but treats "\r\n" as a single step, so no scan ever stops
    /// between the two; at or past the end it returns Length. In "a\r\nb", After(1) is 3.
    /// </summary>
    private int After(int index)
    {
        if (index >= content.Length)
        {
            return content.Length;
        }

        return content[index] == '\r' && index + 1 < content.Length && content[index + 1] == '\n'
            ? index + 2
            : index + 1;
    }

    /// <summary>
    /// Mirror of After: in "a\r\nb", Before(3) is 1. It clamps at 0, so callers may pass 0 safely.
    /// </summary>
    private int Before(int index)
    {
        if (index <= 0)
        {
            return 0;
        }

        return index >= 2 && content[index - 1] == '\n' && content[index - 2] == '\r'
            ? index - 2
            : index - 1;
    }

    /// <summary>
    /// Line terminators used to split lines: LF, vertical tab, form feed, CR, NEL, and the Unicode
    /// line and paragraph separators.
    /// </summary>
    private static bool IsNewline(char c)
    {
        switch (c)
        {
        case '\n':
        case '\u000B':
        case '\u000C':
        case '\r':
        case '\u0085':
        case '\u2028':
        case '\u2029':
            return true;
        default:
            return false;
        }
    }

    /// <summary>
    /// Unicode whitespace, which includes line breaks; IsSpaceOrTab is the narrower test used for
    /// indentation and marker spacing.
    /// </summary>
    private static bool IsWhitespace(char c)
    {
        return char.IsWhiteSpace(c);
    }

    /// <summary>
    /// Returns the tokens of the next match after the current position, in order: one token for
    /// simple matches, or a container token followed by its inner and escape tokens. An empty list
    /// means the rest of the content holds no more matches; unmatched text is skipped silently.
    /// </summary>
    public List<MDToken> GetNextToken()
    {
        if (content.Length == 0)
        {
            return new List<MDToken>();
        }

        // After(position) lands exactly on the end index of the previous match, because
        // MovePosition stored the character just before it.
        var start = position.HasValue ? After(position.Value) : 0;
        if (start >= EndIndex)
        {
            return new List<MDToken>();
        }

        for (var index = start; index < EndIndex; index = After(index))
        {
            // Recorded on every step, so a scan that finds nothing leaves position on the last
            // character and the next call starts at Length and returns empty at once.
            position = index;
            // Block syntax is only tried where the characters before index on its line are at most
            // three columns of spaces or tabs plus zero-width prefixes.
            if (IsBlockStart(index))
            {
                var block = ReadBlockToken(index);
                if (block != null)
                {
                    MovePosition(block.EndIndex);
                    return block.Tokens.ToList();
                }
            }

            var c = content[index];
            // After "- " the fence character is not a block start, because the marker precedes it,
            // so fences in list items get this separate check; a run shorter than three falls
            // through to the inline readers below.
            if ((c == '`' || c == '~') && IsBehindListMarker(index))
            {
                var codeBlock = ReadCodeBlockToken(index);
                if (codeBlock != null)
                {
                    MovePosition(codeBlock.EndIndex);
                    return codeBlock.Tokens.ToList();
                }
            }

            TokenMatch inline = null;
            switch (c)
            {
            case '\\':
                inline = ReadEscape(index);
                break;
            case '&':
                inline = ReadEntity(index);
                break;
            case '`':
                inline = ReadInlineCode(index);
                break;
            case '*':
                inline = ReadInlineEmphasis(index, '*');
                break;
            case '_':
                inline = ReadInlineEmphasis(index, '_');
                break;
            case '~':
                inline = ReadDoubleDelimitedToken(index, '~', MDTokenKind.StrikeThrough);
                break;
            case '[':
                // Order matters: "[[" must be a file token before it can be a link, and "[^" must
                // become a footnote before the link reader tries it as a reference link.
                inline = ReadFileToken(index) ?? ReadFootnote(index) ?? ReadInlineLink(index, false);
                break;
            case '!':
                inline = ReadInlineLink(index, true);
                break;
            case '<':
                inline = ReadAngleAutoLink(index) ?? ReadInlineHTML(index);
                break;
            // Bare URLs are only looked for where an http or https prefix could begin;
            // ReadBareAutoLink checks the prefix case-insensitively.
            case 'H':
            case 'h':
                inline = ReadBareAutoLink(index);
                break;
            }

            if (inline != null)
            {
                MovePosition(inline.EndIndex);
                return inline.Tokens.ToList();
            }
        }

        return new List<MDToken>();
    }

    /// <summary>
    /// Tokenizes token.Params[0] with a fresh parser and moves each result into this string's
    /// coordinates. Whole ranges shift by the outer start plus padding, which is the width of the
    /// opening syntax; content ranges shift by the outer content start. For "*a `b` c*" at 4, the
    /// inner CodeInline at (2,3) with content (3,1) becomes (7,3) with content (8,1).
    /// </summary>
    private static List<MDToken> GetTokenInside(MDToken token, int padding)
    {
        var parser = new MDMarkdownParser
        {
            Content = token.Params[0],
        };

        var tokens = new List<MDToken>();
        var next = parser.GetNextToken();
        while (next.Count > 0)
        {
            // Tokens built with Completed false, such as an unclosed code fence, are left out of
            // nested results; ParseAll keeps them at the top level.
            tokens.AddRange(next.Where(t => t.Completed));
            next = parser.GetNextToken();
        }

        return tokens
            .Select(sub => new MDToken(
                sub.Kind,
                new MDRange(token.Range.Location + sub.Range.Location + padding, sub.Range.Length),
                new MDRange(token.ContentRange.Location + sub.ContentRange.Location, sub.ContentRange.Length),
                sub.Params,
                sub.Table,
                sub.Completed))
            .ToList();
    }

    /// <summary>
    /// Stores the character just before endIndex so that After(position) returns endIndex on the
    /// next call, even when endIndex follows a "\r\n" pair. An endIndex of 0 or less resets the
    /// parser to the beginning.
    /// </summary>
    private void MovePosition(int endIndex)
    {
        if (endIndex <= 0)
        {
            position = null;
            return;
        }

        position = Before(endIndex);
    }

    /// <summary>
    /// First match wins. A code fence is checked before anything else. Separators come before lists
    /// so "- - -" is a rule, and checkboxes come before lists so "- [ ] x" is a task item. Setext
    /// headings are tried last because they need the following line.
    /// </summary>
    private TokenMatch ReadBlockToken(int index)
    {
        return ReadCodeBlockToken(index)
            ?? ReadHToken(index)
            ?? ReadSeparator(index)
            ?? ReadCheckbox(index)
            ?? ReadList(index)
            ?? ReadBlockquote(index)
            ?? ReadFootnoteDefinition(index)
            ?? ReadReferenceDefinition(index)
            ?? ReadHTMLBlock(index)
            ?? ReadTable(index)
            ?? ReadSetextHeading(index);
    }

    /// <summary>
    /// Recognizes a pipe table: the current line holds a '|', the next line is a delimiter row with
    /// the same cell count, and body rows continue while each following non-blank line contains a
    /// '|'. The token has no params; all rows, with header first and delimiter row second, go in
    /// its Table.
    /// </summary>
    private TokenMatch ReadTable(int index)
    {
        var lineStart = LineStart(index);
        var lineEnd = LineEnd(index);
        // index is the line's first non-space character, so only the text from there to the line
        // end is searched for a pipe.
        if (content.AsSpan(index, lineEnd - index).IndexOf('|') < 0)
        {
            return null;
        }

        var delimiterStart = NextLineStart(lineEnd);
        if (delimiterStart >= EndIndex)
        {
            return null;
        }

        // A blank or deeply indented second line cannot be a delimiter row.
        var delimiterNonSpace = FirstNonSpaceIndex(delimiterStart);
        if (delimiterNonSpace == null)
        {
            return null;
        }
        var delimiterLineEnd = LineEnd(delimiterNonSpace.Value);
        var headerCells = ParseTableCells(index, lineEnd);
        var delimiterCells = ParseTableCells(delimiterNonSpace.Value, delimiterLineEnd);

        // Since && binds tighter than ||, a single header cell is accepted only when both header
        // and delimiter rows are wrapped in pipes, as in "| a |" over "| --- |". Beyond that, the
        // cell counts must match and each delimiter cell must be dashes with optional colons.
        if (headerCells.Count <= 1
            && !(headerCells.Count == 1 && IsPipedRow(index, lineEnd) && IsPipedRow(delimiterNonSpace.Value, delimiterLineEnd))
            || delimiterCells.Count != headerCells.Count
            || !delimiterCells.All(c => IsTableDelimiterCell(c.Content)))
        {
            return null;
        }

        var rows = new List<IReadOnlyList<MDTableCell>>
        {
            headerCells,
            delimiterCells,
        };
        var lastLineEnd = delimiterLineEnd;

        var nextLineStart = NextLineStart(delimiterLineEnd);
        // Body rows end at the content end, at a blank or deeply indented line, or at the first
        // line without a pipe; that line stays for normal scanning.
        while (nextLineStart < EndIndex)
        {
            var rowLineEnd = LineEnd(nextLineStart);
            var rowNonSpace = FirstNonSpaceIndex(nextLineStart);
            if (rowNonSpace == null)
            {
                break;
            }
            var rowStart = rowNonSpace.Value;
            if (content.AsSpan(rowStart, rowLineEnd - rowStart).IndexOf('|') < 0)
            {
                break;
            }

            rows.Add(ParseTableCells(rowStart, rowLineEnd));
            lastLineEnd = rowLineEnd;
            nextLineStart = NextLineStart(rowLineEnd);
        }

        // The range starts at the line start rather than index, so leading indentation is
        // included.
        var range = ToRange(lineStart, lastLineEnd);
        return new TokenMatch(
            new MDToken(MDTokenKind.Table, range, range, Array.Empty<string>(), rows),
            lastLineEnd);
    }

    /// <summary>
    /// Handles "[text](dest)" and "![alt](dest)", with the text confined to one line and ending at
    /// the first unescaped ']', so brackets do not nest. Params are the raw text and the unescaped
    /// URL, followed by Escape tokens found inside the text. Without a valid "(...)" part it falls
    /// back to reference-link syntax.
    /// </summary>
    private TokenMatch ReadInlineLink(int index, bool image)
    {
        var openBracket = image ? index + 1 : index;
        if (image)
        {
            if (content[index] != '!' || index + 1 >= EndIndex || content[index + 1] != '[')
            {
                return null;
            }
        }
        else if (content[index] != '[')
        {
            return null;
        }

        var contentStart = After(openBracket);
        var lineEnd = LineEnd(index);
        // Escaped brackets such as "\]" are stepped over and do not close the text.
        var closeBracket = FirstUnescapedIndex(']', contentStart, lineEnd);
        if (closeBracket == null)
        {
            return null;
        }

        var linkText = Slice(contentStart, closeBracket.Value);
        var afterClose = NextIndex(closeBracket.Value);
        // The '(' must follow ']' immediately; "[a] (b)" is not an inline link.
        if (afterClose != null
            && afterClose.Value < lineEnd
            && content[afterClose.Value] == '(')
        {
            var destination = ReadLinkDestination(afterClose.Value + 1, lineEnd);
            if (destination != null)
            {
                var (url, end) = destination.Value;
                // An empty destination is allowed for images, but for a plain link it yields no
                // token and no reference fallback.
                if (!image && url.Length == 0)
                {
                    return null;
                }
                var inlineLinkToken = new MDToken(
                    image ? MDTokenKind.Image : MDTokenKind.Link,
                    ToRange(index, end),
                    ToRange(contentStart, closeBracket.Value),
                    new[] { linkText, url });
                return new TokenMatch(
                    new[]
                    {
                        inlineLinkToken,
                    }
                    .Concat(EscapesIn(contentStart, closeBracket.Value))
                    .ToList(),
                    end);
            }
        }

        return ReadReferenceLink(index, contentStart, closeBracket.Value, linkText, image);
    }

    /// <summary>
    /// Reads the part after "(" up to and including ")", all before end. The destination is either
    /// "&lt;...&gt;" or a run of non-space characters with balanced parentheses. An optional title
    /// in double quotes, single quotes or parentheses may follow after whitespace. Returns the
    /// unescaped destination and the index after ')', or null when the syntax does not close on the
    /// line. For `(a.png "t")` the URL is "a.png" and the title is dropped.
    /// </summary>
    private (string Url, int End)? ReadLinkDestination(int index, int end)
    {
        var destinationStart = ConsumeSpaces(index, end);
        var valueStart = destinationStart;
        int valueEnd;
        // In the angle form, destinationStart moves past '<' and valueEnd stops at '>', so the
        // brackets are excluded from the URL.
        if (valueStart < end && content[valueStart] == '<')
        {
            valueStart++;
            destinationStart = valueStart;
            while (valueStart < end && content[valueStart] != '>')
            {
                valueStart = AfterEscape(valueStart);
            }

            if (valueStart >= end)
            {
                return null;
            }

            valueEnd = valueStart;
            valueStart++;
        }
        else
        {
            // Nested parentheses are counted so "(a(b)c)" yields "a(b)c"; a ')' with no open pair
            // ends the destination.
            var openParens = 0;
            while (valueStart < end)
            {
                var value = content[valueStart];
                if (value == '\\')
                {
                    valueStart = AfterEscape(valueStart);
                    continue;
                }

                if (IsWhitespace(value))
                {
                    break;
                }
                if (value == '(')
                {
                    openParens++;
                }
                else if (value == ')')
                {
                    if (openParens == 0)
                    {
                        break;
                    }
                    openParens--;
                }
                valueStart++;
            }

            if (openParens != 0)
            {
                return null;
            }
            valueEnd = valueStart;
        }

        var afterDestination = valueStart;
        valueStart = ConsumeSpaces(valueStart, end);
        // A title is only looked for when whitespace separated it from the destination; a
        // character other than a quote or '(' there rejects the whole link.
        if (valueStart < end && content[valueStart] != ')' && valueStart > afterDestination)
        {
            var quote = content[valueStart];
            if (quote != '"' && quote != '\'' && quote != '(')
            {
                return null;
            }

            var closeQuote = quote == '(' ? ')' : quote;
            valueStart++;
            while (valueStart < end && content[valueStart] != closeQuote)
            {
                valueStart = AfterEscape(valueStart);
            }

            if (valueStart >= end)
            {
                return null;
            }
            valueStart = ConsumeSpaces(valueStart + 1, end);
        }

        if (valueStart >= end || content[valueStart] != ')')
        {
            return null;
        }

        // Escapes are removed from the URL only; title text is never returned.
        return (Unescape(Slice(destinationStart, valueEnd)), valueStart + 1);
    }

    /// <summary>
    /// Recognizes a named entity such as "&amp;amp;" and stores its decoded text from
    /// WebUtility.HtmlDecode. The name is letters and digits only, about 32 at most, ended by ';'.
    /// A '#' stops the scan, so numeric forms like "&amp;#123;" are not matched here.
    /// </summary>
    private TokenMatch ReadEntity(int index)
    {
        var semicolon = index + 1;
        while (semicolon < EndIndex && semicolon - index <= 32 && char.IsLetterOrDigit(content[semicolon]))
        {
            semicolon++;
        }

        if (semicolon <= index + 1 || semicolon >= EndIndex || content[semicolon] != ';')
        {
            return null;
        }

        var entity = Slice(index, semicolon + 1);
        var decoded = System.Net.WebUtility.HtmlDecode(entity);
        // An unknown name decodes to itself, and the '&' is then left as plain text.
        if (decoded == entity)
        {
            return null;
        }

        var range = ToRange(index, semicolon + 1);
        return new TokenMatch(
            new MDToken(MDTokenKind.Entity, range, range, new[] { decoded }),
            semicolon + 1);
    }

    /// <summary>
    /// Recognizes "[[path]]" on one line; the first "]]" ends it. Params hold the path exactly as
    /// written, and the content range covers only the path.
    /// </summary>
    private TokenMatch ReadFileToken(int index)
    {
        if (content[index] != '[')
        {
            return null;
        }

        var secondOpen = NextIndex(index);
        if (secondOpen == null || secondOpen.Value >= EndIndex || content[secondOpen.Value] != '[')
        {
            return null;
        }

        var pathStart = NextIndex(secondOpen.Value);
        if (pathStart == null)
        {
            return null;
        }

        var lineEnd = LineEnd(index);
        for (var pathEndIndex = pathStart.Value; pathEndIndex < lineEnd; pathEndIndex = After(pathEndIndex))
        {
            if (content[pathEndIndex] != ']')
            {
                continue;
            }

            var next = NextIndex(pathEndIndex);
            if (next == null || next.Value >= lineEnd || content[next.Value] != ']')
            {
                continue;
            }

            // "[[]]" yields null at once rather than looking for a later "]]".
            if (pathEndIndex <= pathStart.Value)
            {
                return null;
            }
            var end = After(next.Value);
            var path = Slice(pathStart.Value, pathEndIndex);
            if (path.Trim().Length == 0)
            {
                return null;
            }
            return new TokenMatch(
                new MDToken(
                    MDTokenKind.File,
                    ToRange(index, end),
                    ToRange(pathStart.Value, pathEndIndex),
                    new[] { path }),
                end);
        }

        return null;
    }

    /// <summary>
    /// Resolves full "[text][label]", collapsed "[text][]" and shortcut "[text]" forms against
    /// reference definitions found anywhere in the content. Params are text, URL, the marker
    /// "reference", and the label used for lookup. Unknown labels give null, so the brackets remain
    /// plain text.
    /// </summary>
    private TokenMatch ReadReferenceLink(int index, int contentStart, int closeBracket, string name, bool image)
    {
        var lineEnd = LineEnd(index);
        var afterClose = After(closeBracket);
        string label;
        int end;

        if (afterClose < lineEnd && content[afterClose] == '[')
        {
            var labelStart = After(afterClose);
            var labelEnd = FirstIndex(']', labelStart, lineEnd);
            if (labelEnd == null)
            {
                return null;
            }

            var explicitLabel = Slice(labelStart, labelEnd.Value);
            // An empty second bracket pair means the link text itself is the label.
            label = explicitLabel.Length > 0 ? explicitLabel : name;
            end = After(labelEnd.Value);
        }
        else
        {
            label = name;
            end = afterClose;
        }

        if (label.StartsWith("^", StringComparison.Ordinal))
        {
            // Footnote-style references are owned by ReadFootnote.
            return null;
        }

        // Lookup compares labels after NormalizedReferenceLabel, so "[Foo Bar]" finds a definition
        // written "[foo   bar]:".
        var url = FindReferenceURL(label);
        if (url == null || url.Length == 0)
        {
            return null;
        }

        var range = ToRange(index, end);
        var contentRange = ToRange(contentStart, closeBracket);
        var token = new MDToken(
            image ? MDTokenKind.Image : MDTokenKind.Link,
            range,
            contentRange,
            new[] { name, url, "reference", label });
        return new TokenMatch(
            new[]
            {
                token,
            }
            .Concat(EscapesIn(contentStart, closeBracket))
            .ToList(),
            end);
    }

    /// <summary>
    /// Recognizes a footnote reference "[^name]" with a non-empty name on one line; params are
    /// "reference" and the name. A ':' right after ']' marks a definition, which this reader leaves
    /// to ReadFootnoteDefinition.
    /// </summary>
    private TokenMatch ReadFootnote(int index)
    {
        if (content[index] != '[')
        {
            return null;
        }

        var caretIndex = NextIndex(index);
        if (caretIndex == null || caretIndex.Value >= EndIndex || content[caretIndex.Value] != '^')
        {
            return null;
        }

        var nameStart = NextIndex(caretIndex.Value);
        if (nameStart == null)
        {
            return null;
        }

        var lineEnd = LineEnd(index);
        var nameEnd = FirstIndex(']', nameStart.Value, lineEnd);
        if (nameEnd == null || nameEnd.Value <= nameStart.Value)
        {
            return null;
        }

        var afterBracket = After(nameEnd.Value);
        if (afterBracket < lineEnd && content[afterBracket] == ':')
        {
            return null;
        }

        var name = Slice(nameStart.Value, nameEnd.Value);
        var range = ToRange(index, afterBracket);
        var contentRange = ToRange(nameStart.Value, nameEnd.Value);
        return new TokenMatch(
            new MDToken(MDTokenKind.Footnote, range, contentRange, new[] { "reference", name }),
            afterBracket);
    }

    /// <summary>
    /// Recognizes "[^name]:" at a block start. The token covers the marker and the spaces after the
    /// colon, and the match ends there, so the note text on the rest of the line is scanned as
    /// ordinary inline content. Params are "definition" and the name.
    /// </summary>
    private TokenMatch ReadFootnoteDefinition(int index)
    {
        if (content[index] != '[')
        {
            return null;
        }

        var caretIndex = NextIndex(index);
        if (caretIndex == null || caretIndex.Value >= EndIndex || content[caretIndex.Value] != '^')
        {
            return null;
        }

        var nameStart = NextIndex(caretIndex.Value);
        if (nameStart == null)
        {
            return null;
        }

        var lineEnd = LineEnd(index);
        var nameEnd = FirstIndex(']', nameStart.Value, lineEnd);
        if (nameEnd == null || nameEnd.Value <= nameStart.Value)
        {
            return null;
        }

        var colonIndex = NextIndex(nameEnd.Value);
        if (colonIndex == null || colonIndex.Value >= lineEnd || content[colonIndex.Value] != ':')
        {
            return null;
        }

        var footnoteContentStart = ConsumeSpaces(After(colonIndex.Value), lineEnd);
        var name = Slice(nameStart.Value, nameEnd.Value);
        var range = ToRange(index, footnoteContentStart);
        var contentRange = ToRange(nameStart.Value, nameEnd.Value);
        return new TokenMatch(
            new MDToken(MDTokenKind.Footnote, range, contentRange, new[] { "definition", name }),
            footnoteContentStart);
    }

    /// <summary>
    /// Recognizes "[label]: destination" at a block start; params are the raw label and the
    /// destination. A label starting with '^' belongs to footnotes, and a whitespace-only label is
    /// rejected after normalization. Anything after the destination and its trailing spaces, such
    /// as a title, is left for later scanning.
    /// </summary>
    private TokenMatch ReadReferenceDefinition(int index)
    {
        if (content[index] != '[')
        {
            return null;
        }

        var labelStart = NextIndex(index);
        if (labelStart == null || labelStart.Value >= EndIndex || content[labelStart.Value] == '^')
        {
            return null;
        }

        var lineEnd = LineEnd(index);
        var labelEnd = FirstIndex(']', labelStart.Value, lineEnd);
        if (labelEnd == null || labelEnd.Value <= labelStart.Value)
        {
            return null;
        }

        var colonIndex = NextIndex(labelEnd.Value);
        if (colonIndex == null || colonIndex.Value >= lineEnd || content[colonIndex.Value] != ':')
        {
            return null;
        }

        var destinationStart = ConsumeSpaces(After(colonIndex.Value), lineEnd);
        var destination = ReadReferenceDestination(destinationStart, lineEnd);
        if (destination == null)
        {
            return null;
        }

        var label = Slice(labelStart.Value, labelEnd.Value);
        if (NormalizedReferenceLabel(label).Length == 0)
        {
            return null;
        }

        var end = ConsumeSpaces(destination.Value.End, lineEnd);
        var range = ToRange(index, end);
        var contentRange = ToRange(labelStart.Value, labelEnd.Value);
        return new TokenMatch(
            new MDToken(
                MDTokenKind.ReferenceDefinition,
                range,
                contentRange,
                new[] { label, destination.Value.Url }),
            end);
    }

    /// <summary>
    /// Reads a destination from index up to lineEnd: either a non-empty "&lt;...&gt;" without the
    /// brackets, or a run of non-whitespace. "&lt;&gt;" or an unclosed '&lt;' falls back to the
    /// bare run, which keeps the '&lt;'. Returns the text and the index after it, or null when
    /// nothing is there.
    /// </summary>
    private (string Url, int End)? ReadReferenceDestination(int index, int lineEnd)
    {
        if (index >= lineEnd)
        {
            return null;
        }

        if (content[index] == '<')
        {
            var valueStart = NextIndex(index);
            if (valueStart != null)
            {
                var valueEnd = FirstIndex('>', valueStart.Value, lineEnd);
                if (valueEnd != null && valueEnd.Value > valueStart.Value)
                {
                    return (Slice(valueStart.Value, valueEnd.Value), After(valueEnd.Value));
                }
            }
        }

        var destinationEnd = index;
        while (destinationEnd < lineEnd && !IsWhitespace(content[destinationEnd]))
        {
            destinationEnd = After(destinationEnd);
        }
        if (destinationEnd <= index)
        {
            return null;
        }
        return (Slice(index, destinationEnd), destinationEnd);
    }

    /// <summary>
    /// On first use, builds a table by trying ReadReferenceDefinition at the first non-space of
    /// every line, with the first definition of each normalized label kept. Later calls reuse the
    /// table until Content changes. Returns null for an empty label, an unknown label, or a label
    /// that normalizes to nothing.
    /// </summary>
    private string FindReferenceURL(string label)
    {
        var normalized = NormalizedReferenceLabel(label);
        if (normalized.Length == 0)
        {
            return null;
        }

        if (cachedReferenceURLs == null)
        {
            var urls = new Dictionary<string, string>();
            var lineStart = 0;
            while (lineStart < EndIndex)
            {
                var lineEnd = LineEnd(lineStart);
                var nonSpace = FirstNonSpaceIndex(lineStart);
                if (nonSpace != null)
                {
                    var match = ReadReferenceDefinition(nonSpace.Value);
                    var token = match?.Tokens.FirstOrDefault();
                    if (token != null && token.Params.Count >= 2)
                    {
                        var key = NormalizedReferenceLabel(token.Params[0]);
                        if (!urls.ContainsKey(key))
                        {
                            urls.Add(key, token.Params[1]);
                        }
                    }
                }
                lineStart = NextLineStart(lineEnd);
            }
            cachedReferenceURLs = urls;
        }

        return cachedReferenceURLs.TryGetValue(normalized, out var value) ? value : null;
    }

    /// <summary>
    /// Collapses each whitespace run to one space, trims, and lowercases invariantly: "  Foo \t Bar
    /// " becomes "foo bar". A whitespace-only label becomes empty, which callers treat as no label.
    /// </summary>
    private static string NormalizedReferenceLabel(string label)
    {
        return string.Join(" ", label.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
    }

    private TokenMatch ReadAngleAutoLink(int index)
    {
        if (content[index] != '<')
        {
            return null;
        }

        var valueStart = NextIndex(index);
        if (valueStart == null)
        {
            return null;
        }

        var lineEnd = LineEnd(index);
        var valueEnd = FirstIndex('>', valueStart.Value, lineEnd);
        if (valueEnd == null)
        {
            return null;
        }

        var url = Slice(valueStart.Value, valueEnd.Value);
        if (!IsAutoLinkText(url))
        {
            return null;
        }

        var end = After(valueEnd.Value);
        var range = ToRange(index, end);
        var contentRange = ToRange(valueStart.Value, valueEnd.Value);
        return new TokenMatch(
            new MDToken(MDTokenKind.AutoLink, range, contentRange, new[] { url, url, "angle" }),
            end);
    }

    /// <summary>
    /// Produces an Html token whose single param gives its kind: "comment", "declaration" or "tag".
    /// Sub and sup pairs are instead turned into text tokens by ReadSubOrSupHTML. Tags must close
    /// with '&gt;' on the same line and start with an ASCII letter after an optional '/';
    /// attributes are not checked.
    /// </summary>
    private TokenMatch ReadInlineHTML(int index)
    {
        if (content[index] != '<')
        {
            return null;
        }

        var valueStart = NextIndex(index);
        if (valueStart == null || valueStart.Value >= EndIndex)
        {
            return null;
        }

        // Only comments may span lines: the search for "-->" runs to the end of the content.
        if (MatchesPrefix("<!--", index))
        {
            var commentEnd = FirstString("-->", valueStart.Value, EndIndex);
            if (commentEnd == null)
            {
                return null;
            }

            var end = commentEnd.Value + 3;
            if (end > EndIndex)
            {
                return null;
            }
            var range = ToRange(index, end);
            return new TokenMatch(
                new MDToken(MDTokenKind.Html, range, range, new[] { "comment" }),
                end);
        }

        // Sub and sup are tried before the generic tag rule, which would otherwise take just
        // "<sub>".
        var subOrSup = ReadSubOrSupHTML(index);
        if (subOrSup != null)
        {
            return subOrSup;
        }

        var lineEnd = LineEnd(index);
        var valueEnd = FirstIndex('>', valueStart.Value, lineEnd);
        if (valueEnd == null)
        {
            return null;
        }

        // "<!...>" and "<?...>" on one line are reported as declarations whatever their content.
        if (content[valueStart.Value] == '!' || content[valueStart.Value] == '?')
        {
            var declarationEnd = After(valueEnd.Value);
            var declarationRange = ToRange(index, declarationEnd);
            return new TokenMatch(
                new MDToken(MDTokenKind.Html, declarationRange, declarationRange, new[] { "declaration" }),
                declarationEnd);
        }
        int nameStart;
        if (content[valueStart.Value] == '/')
        {
            var afterSlash = NextIndex(valueStart.Value);
            if (afterSlash == null)
            {
                return null;
            }
            nameStart = afterSlash.Value;
        }
        else
        {
            nameStart = valueStart.Value;
        }
        if (nameStart >= valueEnd.Value || !IsHTMLTagNameStart(content[nameStart]))
        {
            return null;
        }

        var endIndex = After(valueEnd.Value);
        var tagRange = ToRange(index, endIndex);
        return new TokenMatch(
            new MDToken(MDTokenKind.Html, tagRange, tagRange, new[] { "tag" }),
            endIndex);
    }

    /// <summary>
    /// Turns "&lt;sub&gt;text&lt;/sub&gt;" or "&lt;sup&gt;text&lt;/sup&gt;" on one line into
    /// SubscriptText or SuperscriptText. Tag names match case-insensitively and the opening tag may
    /// carry attributes. Params are the inner text, the tag name, the opening tag and the closing
    /// tag. Empty inner text gives null.
    /// </summary>
    private TokenMatch ReadSubOrSupHTML(int index)
    {
        if (content[index] != '<')
        {
            return null;
        }

        var nameStart = NextIndex(index);
        if (nameStart == null)
        {
            return null;
        }

        var lineEnd = LineEnd(index);
        foreach (var (name, kind) in new[]
        {
            ("sub", MDTokenKind.SubscriptText),
            ("sup", MDTokenKind.SuperscriptText),
        })
        {
            var nameEnd = nameStart.Value + name.Length;
            // The name must fit before the line end and be followed by another character, so
            // "<sub" at the end of a line is skipped.
            if (nameEnd > lineEnd
                || !string.Equals(Slice(nameStart.Value, nameEnd), name, StringComparison.OrdinalIgnoreCase)
                || nameEnd >= lineEnd)
            {
                continue;
            }

            // A space or '>' must follow the name, so "<subject>" does not count as "<sub>".
            var boundary = content[nameEnd];
            if (boundary != '>' && !IsWhitespace(boundary))
            {
                continue;
            }

            var openEnd = FirstIndex('>', nameEnd, lineEnd);
            if (openEnd == null)
            {
                continue;
            }

            var contentStart = After(openEnd.Value);
            // The first matching "</sub>" or "</sup>" ends the text; same-named tags inside are
            // not counted.
            var close = ClosingHTMLTagRange(name, contentStart, lineEnd);
            if (close == null || close.Value.Start <= contentStart)
            {
                continue;
            }

            var range = ToRange(index, close.Value.End);
            var contentRange = ToRange(contentStart, close.Value.Start);
            var text = Slice(contentStart, close.Value.Start);
            var openTag = Slice(index, contentStart);
            var closeTag = Slice(close.Value.Start, close.Value.End);
            return new TokenMatch(
                new MDToken(kind, range, contentRange, new[] { text, name, openTag, closeTag }),
                close.Value.End);
        }

        return null;
    }

    private TokenMatch ReadBareAutoLink(int index)
    {
        if (!IsAutoLinkBoundary(index))
        {
            return null;
        }

        if (!MatchesPrefix("http://", index) && !MatchesPrefix("https://", index))
        {
            return null;
        }

        var end = index;
        while (end < EndIndex)
        {
            var c = content[end];
            if (IsWhitespace(c) || c == '<' || c == '>' || c == ')' || c == ']')
            {
                break;
            }
            end = After(end);
        }

        // Removes any trailing mix of . , : ; ! ? one character at a time.
        while (end > index)
        {
            var last = Before(end);
            switch (content[last])
            {
            case '.':
            case ',':
            case ':':
            case ';':
            case '!':
            case '?':
                end = last;
                continue;
            }
            break;
        }

        if (end <= index)
        {
            return null;
        }

        var url = Slice(index, end);
        var range = ToRange(index, end);
        return new TokenMatch(
            new MDToken(MDTokenKind.AutoLink, range, range, new[] { url, url, "bare" }),
            end);
    }

    /// <summary>
    /// Recognizes a code span opened by a run of N backticks and closed by the next run of exactly
    /// N, so "``a`b``" yields "a`b". The span may cross line breaks within the same paragraph.
    /// Params are the untrimmed inner text and the fence string.
    /// </summary>
    private TokenMatch ReadInlineCode(int index)
    {
        if (content[index] != '`')
        {
            return null;
        }

        var contentStart = ConsumeRun('`', index);
        var opening = contentStart - index;
        var lineEnd = InlineParagraphEnd(index);
        var end = contentStart;
        while (end < lineEnd)
        {
            if (content[end] == '`')
            {
                var closeEnd = ConsumeRun('`', end);
                // Runs of another length are skipped whole, so a single backtick inside a
                // double-backtick span cannot close it.
                if (closeEnd - end == opening)
                {
                    var tokenEnd = closeEnd;
                    var range = ToRange(index, tokenEnd);
                    var contentRange = ToRange(contentStart, end);
                    var value = Slice(contentStart, end);
                    return new TokenMatch(
                        new MDToken(MDTokenKind.CodeInline, range, contentRange, new[] { value, new string('`', opening) }),
                        tokenEnd);
                }
                end = closeEnd;
                continue;
            }

            end = After(end);
        }

        return null;
    }

    /// <summary>
    /// Chooses by run length: three delimiters go to the triple reader for BoldItalic, two to Bold,
    /// one to Italic. A triple run with no matching closer returns null without trying bold or
    /// italic. An '_' right after a letter, digit or another '_' cannot open, so "snake_case" stays
    /// plain text.
    /// </summary>
    private TokenMatch ReadInlineEmphasis(int index, char delimiter)
    {
        if (delimiter == '_' && index > 0)
        {
            var previous = content[Before(index)];
            if (previous == '_' || char.IsLetterOrDigit(previous))
            {
                return null;
            }
        }

        var second = After(index);
        if (second < EndIndex && content[second] == delimiter)
        {
            var third = NextIndex(second);
            if (third != null && third.Value < EndIndex && content[third.Value] == delimiter)
            {
                return ReadTripleDelimitedToken(index, delimiter);
            }
        }

        return second < EndIndex && content[second] == delimiter
            ? ReadDoubleDelimitedToken(index, delimiter, MDTokenKind.Bold)
            : ReadSingleDelimitedToken(index, delimiter, MDTokenKind.Italic);
    }

    /// <summary>
    /// An '_' closer must not be followed by a letter or digit; '*' closers have no such limit.
    /// </summary>
    private bool CanCloseEmphasis(int runEnd, char delimiter)
    {
        return delimiter != '_' || runEnd >= EndIndex || !char.IsLetterOrDigit(content[runEnd]);
    }

    /// <summary>
    /// Returns the end of the paragraph holding index. It walks forward through lines until the
    /// content ends, a line is blank or indented four or more, or a line would start another block.
    /// That block may be a '#', '&gt;' or '`' line, a separator, list item, fence or table. For "a
    /// *b\nc* d\n\ne" from the first line, the result is the end of "c* d". Every line start passed
    /// is cached with that result.
    /// </summary>
    private int InlineParagraphEnd(int index)
    {
        var lineStart = LineStart(index);
        if (cachedInlineEnds.TryGetValue(lineStart, out var cached))
        {
            return cached;
        }

        var starts = new List<int> { lineStart };
        var lineEnd = LineEnd(index);
        while (lineEnd < EndIndex)
        {
            var nextStart = NextLineStart(lineEnd);
            if (nextStart >= EndIndex)
            {
                break;
            }
            var nonSpace = FirstNonSpaceIndex(nextStart);
            if (nonSpace == null)
            {
                break;
            }
            var start = nonSpace.Value;
            // Measured in characters rather than columns, so content pushed four or more
            // characters in also ends the paragraph even if some of those characters are
            // zero-width prefixes that FirstNonSpaceIndex ignored.
            if (start - nextStart >= 4)
            {
                break;
            }

            var first = content[start];
            if (first == '#'
                || first == '>'
                || first == '`'
                || ReadSeparator(start) != null
                || ReadList(start) != null
                || ReadCodeBlockToken(start) != null
                || ReadTable(start) != null)
            {
                break;
            }
            starts.Add(nextStart);
            // A later line already cached carries the end of the whole remaining paragraph, so the
            // walk can stop there.
            if (cachedInlineEnds.TryGetValue(nextStart, out cached))
            {
                lineEnd = cached;
                break;
            }
            lineEnd = LineEnd(nextStart);
        }

        foreach (var value in starts)
        {
            cachedInlineEnds[value] = lineEnd;
        }
        return lineEnd;
    }

    /// <summary>
    /// Steps over a complete code span in one move, so delimiters inside backticks never close
    /// emphasis; otherwise it steps over an escape pair or one character.
    /// </summary>
    private int AfterInlineContent(int index)
    {
        return content[index] == '`' ? ReadInlineCode(index)?.EndIndex ?? AfterEscape(index) : AfterEscape(index);
    }

    /// <summary>
    /// Finds the first delimiter in the same paragraph that may close. For "_a_b_" the middle '_'
    /// is followed by 'b' and is skipped, so the value is "a_b". Returns the token followed by
    /// tokens parsed from its inner text.
    /// </summary>
    private TokenMatch ReadSingleDelimitedToken(int index, char delimiter, MDTokenKind kind)
    {
        if (content[index] != delimiter)
        {
            return null;
        }

        var contentStart = NextIndex(index);
        if (contentStart == null)
        {
            return null;
        }

        var lastContentEnd = InlineParagraphEnd(index);
        var contentEnd = contentStart.Value;
        // Escaped delimiters like "\*" are stepped over by AfterInlineContent and never close.
        while (contentEnd < lastContentEnd
               && (content[contentEnd] != delimiter || !CanCloseEmphasis(After(contentEnd), delimiter)))
        {
            contentEnd = AfterInlineContent(contentEnd);
        }

        if (contentEnd >= lastContentEnd)
        {
            return null;
        }

        var end = After(contentEnd);
        var range = ToRange(index, end);
        var contentRange = ToRange(contentStart.Value, contentEnd);
        var value = Slice(contentStart.Value, contentEnd);
        var token = new MDToken(kind, range, contentRange, new[] { value });
        // Padding 1 accounts for the single opening delimiter when nested ranges are shifted.
        return new TokenMatch(
            new[] { token }.Concat(GetTokenInside(token, 1)).ToList(),
            end);
    }

    /// <summary>
    /// Shared by Bold, with "**" or "__", and StrikeThrough, with "~~". The closer is the first
    /// pair of delimiters within the paragraph that may close, so in "**a*b**" the lone '*' is
    /// passed over. The inner text is parsed with padding 2.
    /// </summary>
    private TokenMatch ReadDoubleDelimitedToken(int index, char delimiter, MDTokenKind kind)
    {
        if (content[index] != delimiter)
        {
            return null;
        }

        var second = NextIndex(index);
        if (second == null || second.Value >= EndIndex || content[second.Value] != delimiter)
        {
            return null;
        }

        var contentStart = NextIndex(second.Value);
        if (contentStart == null)
        {
            return null;
        }

        var lastContentEnd = InlineParagraphEnd(index);
        for (var contentEnd = contentStart.Value; contentEnd < lastContentEnd; contentEnd = AfterInlineContent(contentEnd))
        {
            if (content[contentEnd] != delimiter)
            {
                continue;
            }

            var closeSecond = NextIndex(contentEnd);
            if (closeSecond == null
                || closeSecond.Value >= lastContentEnd
                || content[closeSecond.Value] != delimiter
                || !CanCloseEmphasis(After(closeSecond.Value), delimiter))
            {
                continue;
            }

            var end = After(closeSecond.Value);
            var range = ToRange(index, end);
            var contentRange = ToRange(contentStart.Value, contentEnd);
            var value = Slice(contentStart.Value, contentEnd);
            var token = new MDToken(kind, range, contentRange, new[] { value });
            if (kind == MDTokenKind.Bold)
            {
                var innerTokens = GetTokenInside(token, 2);
                return new TokenMatch(new[] { token }.Concat(innerTokens).ToList(), end);
            }

            return new TokenMatch(
                new[] { token }.Concat(GetTokenInside(token, 2)).ToList(),
                end);
        }

        return null;
    }

    /// <summary>
    /// Like the double reader, but both fences are three delimiters long and the result is a
    /// BoldItalic token whose inner text is parsed with padding 3.
    /// </summary>
    private TokenMatch ReadTripleDelimitedToken(int index, char delimiter)
    {
        if (content[index] != delimiter)
        {
            return null;
        }

        var second = NextIndex(index);
        if (second == null || second.Value >= EndIndex || content[second.Value] != delimiter)
        {
            return null;
        }

        var third = NextIndex(second.Value);
        if (third == null || third.Value >= EndIndex || content[third.Value] != delimiter)
        {
            return null;
        }

        var contentStart = NextIndex(third.Value);
        if (contentStart == null)
        {
            return null;
        }

        var lastContentEnd = InlineParagraphEnd(index);
        for (var contentEnd = contentStart.Value; contentEnd < lastContentEnd; contentEnd = AfterInlineContent(contentEnd))
        {
            if (content[contentEnd] != delimiter)
            {
                continue;
            }

            var closeSecond = NextIndex(contentEnd);
            if (closeSecond == null
                || closeSecond.Value >= lastContentEnd
                || content[closeSecond.Value] != delimiter)
            {
                continue;
            }

            var closeThird = NextIndex(closeSecond.Value);
            if (closeThird == null
                || closeThird.Value >= lastContentEnd
                || content[closeThird.Value] != delimiter
                || !CanCloseEmphasis(After(closeThird.Value), delimiter))
            {
                continue;
            }

            var end = After(closeThird.Value);
            var range = ToRange(index, end);
            var contentRange = ToRange(contentStart.Value, contentEnd);
            var value = Slice(contentStart.Value, contentEnd);
            var token = new MDToken(MDTokenKind.BoldItalic, range, contentRange, new[] { value });
            var innerTokens = GetTokenInside(token, 3);
            return new TokenMatch(new[] { token }.Concat(innerTokens).ToList(), end);
        }

        return null;
    }

    /// <summary>
    /// Recognizes a task marker: '*', '+' or '-', at least one space or tab, then "[ ]", "[x]" or
    /// "[X]", then a required space or tab. The token's param is the text from the marker through
    /// ']', such as "- [x]". The match ends after the spaces that follow, so the task text is
    /// scanned next.
    /// </summary>
    private TokenMatch ReadCheckbox(int index)
    {
        if (!IsUnorderedListMarker(content[index]))
        {
            return null;
        }

        var lineEnd = LineEnd(index);
        var afterMarker = NextIndex(index);
        if (afterMarker == null || afterMarker.Value >= lineEnd || !IsSpaceOrTab(content[afterMarker.Value]))
        {
            return null;
        }

        var bracketIndex = ConsumeSpaces(afterMarker.Value, lineEnd);
        if (bracketIndex >= lineEnd || content[bracketIndex] != '[')
        {
            return null;
        }

        var mark = NextIndex(bracketIndex);
        if (mark == null || mark.Value >= lineEnd)
        {
            return null;
        }

        switch (content[mark.Value])
        {
        case ' ':
        case 'X':
        case 'x':
            var close = NextIndex(mark.Value);
            if (close != null && close.Value < lineEnd && content[close.Value] == ']')
            {
                var afterClose = After(close.Value);
                if (afterClose >= lineEnd || !IsSpaceOrTab(content[afterClose]))
                {
                    return null;
                }

                var end = ConsumeSpaces(afterClose, lineEnd);
                var range = ToRange(index, end);
                var value = Slice(index, afterClose);
                return new TokenMatch(
                    new MDToken(MDTokenKind.Checkbox, range, range, new[] { value }),
                    end);
            }
            break;
        }

        return null;
    }

    /// <summary>
    /// Recognizes only the item marker and the spaces after it; the item text is scanned afterward.
    /// Unordered markers store the marker character as the param. Ordered markers take 1 to 9
    /// digits followed by '.' or ')' and store both, so "12) x" stores "12)".
    /// </summary>
    private TokenMatch ReadList(int index)
    {
        var lineEnd = LineEnd(index);
        if (IsUnorderedListMarker(content[index]))
        {
            var afterMarker = NextIndex(index);
            if (afterMarker == null || afterMarker.Value >= lineEnd || !IsSpaceOrTab(content[afterMarker.Value]))
            {
                return null;
            }

            var contentStart = ConsumeSpaces(afterMarker.Value, lineEnd);
            var range = ToRange(index, contentStart);
            return new TokenMatch(
                new MDToken(MDTokenKind.List, range, range, new[] { content[index].ToString() }),
                contentStart);
        }

        if (!char.IsDigit(content[index]))
        {
            return null;
        }

        var digitEnd = index;
        var digits = new StringBuilder();
        while (digitEnd < lineEnd && char.IsDigit(content[digitEnd]))
        {
            // A tenth digit rejects the marker, so "1234567890. x" is not a list item.
            if (digits.Length >= 9)
            {
                return null;
            }
            digits.Append(content[digitEnd]);
            digitEnd = After(digitEnd);
        }

        if (digits.Length == 0 || digitEnd >= lineEnd)
        {
            return null;
        }

        switch (content[digitEnd])
        {
        case '.':
        case ')':
            break;
        default:
            return null;
        }

        var afterDelimiter = NextIndex(digitEnd);
        if (afterDelimiter == null || afterDelimiter.Value >= lineEnd || !IsSpaceOrTab(content[afterDelimiter.Value]))
        {
            return null;
        }

        var valueEnd = ConsumeSpaces(afterDelimiter.Value, lineEnd);
        var orderedValueRange = ToRange(index, valueEnd);
        var orderedValue = digits.ToString() + content[digitEnd];
        return new TokenMatch(
            new MDToken(
                MDTokenKind.List,
                orderedValueRange,
                orderedValueRange,
                new[] { orderedValue }),
            valueEnd);
    }

    /// <summary>
    /// Matches '&gt;' and the spaces after it. The token's content range runs to the line end, but
    /// the match stops before the text, so that text is scanned next as inline content only, since
    /// nothing after '&gt;' counts as a block start.
    /// </summary>
    private TokenMatch ReadBlockquote(int index)
    {
        if (content[index] != '>')
        {
            return null;
        }

        var lineEnd = LineEnd(index);
        var afterMarker = After(index);
        var contentStart = ConsumeSpaces(afterMarker, lineEnd);
        var range = ToRange(index, contentStart);
        var contentRange = ToRange(contentStart, lineEnd);
        return new TokenMatch(
            new MDToken(MDTokenKind.Blockquote, range, contentRange, new[] { ">" }),
            contentStart);
    }

    /// <summary>
    /// Gives no block token for an autolink, so the inline pass in GetNextToken reports it as an
    /// AutoLink; other HTML at a block start is read the same way as inline HTML.
    /// </summary>
    private TokenMatch ReadHTMLBlock(int index)
    {
        var autolink = ReadAngleAutoLink(index);
        if (autolink != null)
        {
            return null;
        }

        return ReadInlineHTML(index);
    }

    /// <summary>
    /// Recognizes a thematic break: a line made only of one repeated marker character, with spaces
    /// or tabs between. The markers are '*', '-', '_', en dash or em dash, and at least three are
    /// needed. Mixed markers such as "-*-" are rejected. The param is the whole line from index.
    /// </summary>
    private TokenMatch ReadSeparator(int index)
    {
        var marker = content[index];
        switch (marker)
        {
        case '*':
        case '-':
        case '_':
        case '–':
        case '—':
            break;
        default:
            return null;
        }

        var lineEnd = LineEnd(index);
        var value = index;
        var markerCount = 0;
        while (value < lineEnd)
        {
            var c = content[value];
            if (c == marker)
            {
                markerCount++;
            }
            else if (!IsSpaceOrTab(c))
            {
                return null;
            }
            value = After(value);
        }

        if (markerCount < 3)
        {
            return null;
        }

        var range = ToRange(index, lineEnd);
        return new TokenMatch(
            new MDToken(MDTokenKind.Separator, range, range, new[] { Slice(index, lineEnd) }),
            lineEnd);
    }

    /// <summary>
    /// Recognizes an ATX heading: 1 to 6 '#' followed by a space, a tab or the line end, so "#tag"
    /// is not a heading. Trailing spaces and an optional closing '#' run are trimmed from the
    /// title.
    /// </summary>
    private TokenMatch ReadHToken(int index)
    {
        if (content[index] != '#')
        {
            return null;
        }

        var lineEnd = LineEnd(index);
        var level = ConsumeRun('#', index);
        var hashes = level - index;
        if (hashes > 6 || (level < lineEnd && !IsSpaceOrTab(content[level])))
        {
            return null;
        }

        var textStart = ConsumeSpaces(level, lineEnd);
        var textEnd = lineEnd;
        while (textEnd > textStart && IsSpaceOrTab(content[textEnd - 1]))
        {
            textEnd--;
        }

        var closeEnd = textEnd;
        while (closeEnd > textStart && content[closeEnd - 1] == '#')
        {
            closeEnd--;
        }
        // The closing run counts only when a space or tab precedes it: "## C#" keeps "C#", while
        // "## Title ##" gives "Title".
        if (closeEnd < textEnd && closeEnd > 0 && IsSpaceOrTab(content[closeEnd - 1]))
        {
            textEnd = closeEnd;
            while (textEnd > textStart && IsSpaceOrTab(content[textEnd - 1]))
            {
                textEnd--;
            }
        }

        return Heading(index, lineEnd, textStart, textEnd, hashes);
    }

    /// <summary>
    /// Recognizes a setext heading: a non-blank line followed by a line of '=' (level 1) or '-'
    /// (level 2). The second line is indented at most three and holds nothing but the run and
    /// trailing spaces or tabs. The token spans both lines, and its content is the first line
    /// without trailing spaces.
    /// </summary>
    private TokenMatch ReadSetextHeading(int index)
    {
        var lineEnd = LineEnd(index);
        var underlineStart = NextLineStart(lineEnd);
        if (underlineStart >= EndIndex)
        {
            return null;
        }
        var underlineNonSpace = FirstNonSpaceIndex(underlineStart);
        if (underlineNonSpace == null || underlineNonSpace.Value - underlineStart > 3)
        {
            return null;
        }
        var underlineIndex = underlineNonSpace.Value;

        var marker = content[underlineIndex];
        switch (marker)
        {
        case '-':
        case '=':
            break;
        default:
            return null;
        }

        var underlineLineEnd = LineEnd(underlineIndex);
        var underlineEnd = ConsumeRun(marker, underlineIndex);
        if (ConsumeSpaces(underlineEnd, underlineLineEnd) != underlineLineEnd)
        {
            return null;
        }

        var textEnd = lineEnd;
        while (textEnd > index && IsSpaceOrTab(content[textEnd - 1]))
        {
            textEnd--;
        }
        if (textEnd <= index)
        {
            return null;
        }

        return Heading(index, underlineLineEnd, index, textEnd, marker == '=' ? 1 : 2);
    }

    /// <summary>
    /// Emits one H token whose param is '#' repeated level times, followed by tokens from the title
    /// text. The nested parse uses a second H token holding the title, with padding titleStart -
    /// start. For "## a *b*" the italic's nested range (2,3) lands at (5,3).
    /// </summary>
    private TokenMatch Heading(int start, int end, int titleStart, int titleEnd, int level)
    {
        var range = ToRange(start, end);
        var contentRange = ToRange(titleStart, titleEnd);
        var headingToken = new MDToken(
            MDTokenKind.H,
            range,
            contentRange,
            new[] { new string('#', level) });
        var inlineToken = new MDToken(MDTokenKind.H, range, contentRange, new[] { Slice(titleStart, titleEnd) });
        // The padding turns nested offsets, which are relative to the title, into offsets relative
        // to start; content ranges are already shifted by titleStart.
        return new TokenMatch(new[] { headingToken }.Concat(GetTokenInside(inlineToken, titleStart - start)).ToList(), end);
    }

    /// <summary>
    /// Recognizes a fence of three or more backticks or tildes. The rest of the opening line is the
    /// info string, and the closing line starts with at least as many of the same marker, followed
    /// only by spaces, tabs or zero-width prefixes. Params are the body, the trimmed info, the
    /// opening fence, the raw info and the closing fence. An unclosed fence runs to the end with
    /// Completed false and no closing-fence param.
    /// </summary>
    private TokenMatch ReadCodeBlockToken(int index)
    {
        var marker = content[index];
        switch (marker)
        {
        case '`':
        case '~':
            break;
        default:
            return null;
        }

        var openStart = ConsumeRun(marker, index);
        var markerCount = openStart - index;
        if (markerCount < 3)
        {
            return null;
        }

        var openEnd = LineEnd(index);
        var language = Slice(openStart, openEnd);
        // A backtick fence whose info string contains a backtick is treated as inline code
        // instead.
        if (marker == '`' && language.IndexOf('`') >= 0)
        {
            return null;
        }
        var languageEffective = language.Trim();
        // The body starts at the line break ending the opening line, so for "```js\nx\n```" the
        // value is "\nx\n", with both line breaks included.
        var lineStart = openEnd;
        var fence = new string(marker, markerCount);

        var lineIndex = NextLineStart(openEnd);
        while (lineIndex < EndIndex)
        {
            var lineEnd = LineEnd(lineIndex);
            var nonSpace = FirstNonSpaceIndex(lineIndex);
            if (nonSpace != null)
            {
                var first = nonSpace.Value;
                if (first < lineEnd && content[first] == marker)
                {
                    var closeStart = ConsumeRun(marker, first);
                    var closeCount = closeStart - first;
                    if (closeCount >= markerCount && Slice(closeStart, lineEnd).All(c => IsSpaceOrTab(c) || IsIgnorableMarkdownPrefix(c)))
                    {
                        // The range stops after the closing run, so trailing spaces on the closing
                        // line are left for later scanning.
                        var range = ToRange(index, closeStart);
                        var contentRange = ToRange(lineStart, lineIndex);
                        var value = Slice(lineStart, lineIndex);
                        var closeFence = new string(marker, closeCount);
                        return new TokenMatch(
                            new MDToken(
                                MDTokenKind.CodeBlock,
                                range,
                                contentRange,
                                new[] { value, languageEffective, fence, language, closeFence }),
                            closeStart);
                    }
                }
            }
            lineIndex = NextLineStart(lineEnd);
        }

        {
            var range = ToRange(index, EndIndex);
            var contentRange = ToRange(lineStart, EndIndex);
            var value = content.Substring(lineStart);
            return new TokenMatch(
                new MDToken(
                    MDTokenKind.CodeBlock,
                    range,
                    contentRange,
                    new[] { value, languageEffective, fence, language },
                    null,
                    false),
                EndIndex);
        }
    }

    /// <summary>
    /// True when the fence character at index comes right where a list marker and its spaces end on
    /// this line, as in "- ```js". The rest of the line after the fence run must contain no
    /// backtick.
    /// </summary>
    private bool IsBehindListMarker(int index)
    {
        var line = LineStart(index);
        var nonSpace = FirstNonSpaceIndex(line);
        if (nonSpace == null || nonSpace.Value >= index)
        {
            return false;
        }

        var list = ReadList(nonSpace.Value);
        if (list == null || list.EndIndex != index)
        {
            return false;
        }

        var close = ConsumeRun(content[index], index);
        return content.AsSpan(close, LineEnd(index) - close).IndexOf('`') < 0;
    }

    /// <summary>
    /// Walks back from index to the start of the line, adding one column per space and four per tab
    /// and skipping zero-width prefixes. Returns false on any other character or when the total
    /// passes 3. "   # x" gives true at '#', and "    # x" gives false.
    /// </summary>
    private bool IsBlockStart(int index)
    {
        var current = index;
        var indent = 0;
        while (current > 0)
        {
            var previous = Before(current);
            var c = content[previous];
            if (IsNewline(c))
            {
                break;
            }
            if (c == ' ')
            {
                indent++;
            }
            else if (c == '\t')
            {
                indent += 4;
            }
            else if (!IsIgnorableMarkdownPrefix(c))
            {
                return false;
            }
            if (indent > 3)
            {
                return false;
            }
            current = previous;
        }

        return true;
    }

    private int LineStart(int index)
    {
        return LineBoundsContaining(index).Start;
    }

    private int LineEnd(int index)
    {
        return LineBoundsContaining(index).End;
    }

    /// <summary>
    /// Start is the first character of a line; End is the index of its line-break character, or
    /// Length for the last line.
    /// </summary>
    private readonly record struct LineBounds(int Start, int End);

    /// <summary>
    /// Returns the line whose range, with End inclusive, contains index; a line-break character
    /// thus belongs to the line it ends. For "ab\ncd" the lines are (0,2) and (3,5), so index 2
    /// maps to the first line. Expects 0 ≤ index ≤ Length.
    /// </summary>
    private LineBounds LineBoundsContaining(int index)
    {
        if (cachedLineIndex != null)
        {
            var cached = cachedLineBounds[cachedLineIndex.Value];
            if (index >= cached.Start && index <= cached.End)
            {
                return cached;
            }
        }

        // Binary search for the first known line whose End is at least index.
        if (cachedLineBounds.Count > 0 && index <= cachedLineBounds[cachedLineBounds.Count - 1].End)
        {
            var lower = 0;
            var upper = cachedLineBounds.Count;
            while (lower < upper)
            {
                var middle = lower + (upper - lower) / 2;
                if (cachedLineBounds[middle].End < index)
                {
                    lower = middle + 1;
                }
                else
                {
                    upper = middle;
                }
            }
            cachedLineIndex = lower;
            return cachedLineBounds[lower];
        }

        // The index lies past every known line, so new lines are added one by one from just after
        // the last known end until one contains index.
        var start = cachedLineBounds.Count > 0
            ? NextLineStart(cachedLineBounds[cachedLineBounds.Count - 1].End)
            : 0;
        while (true)
        {
            var end = start;
            while (end < EndIndex && !IsNewline(content[end]))
            {
                end++;
            }
            var bounds = new LineBounds(start, end);
            cachedLineBounds.Add(bounds);
            if (index <= end)
            {
                cachedLineIndex = cachedLineBounds.Count - 1;
                return bounds;
            }
            start = NextLineStart(end);
        }
    }

    /// <summary>
    /// Steps past the line break at lineEnd, counting "\r\n" as one; at the content end it stays at
    /// Length.
    /// </summary>
    private int NextLineStart(int lineEnd)
    {
        return lineEnd < EndIndex ? After(lineEnd) : EndIndex;
    }

    /// <summary>
    /// Skips spaces (1 column), tabs (4 columns) and zero-width prefixes (0 columns) from
    /// lineStart. Returns the first other character's index when the indent is at most 3; returns
    /// null for blank lines and for lines indented four or more.
    /// </summary>
    private int? FirstNonSpaceIndex(int lineStart)
    {
        var lineEnd = LineEnd(lineStart);
        var index = lineStart;
        var indent = 0;
        while (index < lineEnd)
        {
            var c = content[index];
            if (c == ' ')
            {
                indent++;
                index = After(index);
                continue;
            }
            if (c == '\t')
            {
                indent += 4;
                index = After(index);
                continue;
            }
            if (IsIgnorableMarkdownPrefix(c))
            {
                index = After(index);
                continue;
            }
            break;
        }

        return indent <= 3 && index < lineEnd ? index : null;
    }

    /// <summary>
    /// Splits one row into cells on unescaped pipes, after dropping a leading pipe at lineStart and
    /// a trailing pipe before any trailing whitespace. Both "| a | b |" and "a | b" give cells "a"
    /// and "b". The last cell is always added, so a row never has zero cells.
    /// </summary>
    private List<MDTableCell> ParseTableCells(int lineStart, int lineEnd)
    {
        if (lineStart > lineEnd)
        {
            return new List<MDTableCell>();
        }

        var start = lineStart;
        var end = lineEnd;
        // Only a pipe exactly at lineStart is dropped; callers pass the first non-space index.
        if (start < end && content[start] == '|')
        {
            start = After(start);
        }
        if (start < end)
        {
            var value = Before(end);
            while (value > start && IsWhitespace(content[value]))
            {
                value = Before(value);
            }
            if (content[value] == '|' && !IsEscapedTablePipe(value, start))
            {
                end = value;
            }
        }

        var cells = new List<MDTableCell>();
        var cellStart = start;
        for (var cellEnd = start; cellEnd < end; cellEnd = After(cellEnd))
        {
            if (content[cellEnd] == '|' && !IsEscapedTablePipe(cellEnd, cellStart))
            {
                cells.Add(MakeTableCell(cellStart, cellEnd));
                cellStart = After(cellEnd);
            }
        }
        cells.Add(MakeTableCell(cellStart, end));
        return cells;
    }

    /// <summary>
    /// A pipe is escaped when an odd number of backslashes directly precede it, counting no further
    /// back than lowerBound. "\|" is escaped, while "\\|" is a real separator.
    /// </summary>
    private bool IsEscapedTablePipe(int index, int lowerBound)
    {
        var slashCount = 0;
        for (var value = index - 1; value >= lowerBound && content[value] == '\\'; value--)
        {
            slashCount++;
        }
        return (slashCount & 1) != 0;
    }

    /// <summary>
    /// True when the row, trimmed of whitespace, is at least two characters long and begins and
    /// ends with '|', with the final pipe unescaped.
    /// </summary>
    private bool IsPipedRow(int start, int end)
    {
        while (start < end && IsWhitespace(content[start]))
        {
            start = After(start);
        }
        while (start < end && IsWhitespace(content[Before(end)]))
        {
            end = Before(end);
        }
        return end - start >= 2
               && content[start] == '|'
               && content[Before(end)] == '|'
               && !IsEscapedTablePipe(Before(end), After(start));
    }

    /// <summary>
    /// Trims the cell and turns "\|" back into "|"; the range keeps the untrimmed bounds, and empty
    /// or reversed bounds give an empty cell.
    /// </summary>
    private MDTableCell MakeTableCell(int start, int end)
    {
        var value = end > start ? Slice(start, end).Trim().Replace("\\|", "|") : "";
        return new MDTableCell(value, ToRange(start, Math.Max(start, end)));
    }

    /// <summary>
    /// Accepts "---", ":---", "---:" and ":---:" with three or more dashes; "--" and an empty cell
    /// are rejected.
    /// </summary>
    private static bool IsTableDelimiterCell(string cell)
    {
        var value = cell.Trim();
        if (value.Length == 0)
        {
            return false;
        }
        if (value.StartsWith(":", StringComparison.Ordinal))
        {
            value = value.Substring(1);
        }
        if (value.EndsWith(":", StringComparison.Ordinal))
        {
            value = value.Substring(0, value.Length - 1);
        }
        return value.Length >= 3 && value.All(c => c == '-');
    }

    /// <summary>
    /// Plain forward search that steps over "\r\n" as one; backslashes get no special meaning here.
    /// </summary>
    private int? FirstIndex(char character, int start, int end)
    {
        for (var value = start; value < end; value = After(value))
        {
            if (content[value] == character)
            {
                return value;
            }
        }
        return null;
    }

    /// <summary>
    /// Like FirstIndex, but an escape pair such as "\]" is stepped over as a unit, so the escaped
    /// character is never returned.
    /// </summary>
    private int? FirstUnescapedIndex(char character, int start, int end)
    {
        for (var value = start; value < end; value = AfterEscape(value))
        {
            if (content[value] == character)
            {
                return value;
            }
        }
        return null;
    }

    /// <summary>
    /// ASCII punctuation that a backslash may escape; before any other character a backslash stays
    /// literal.
    /// </summary>
    private static bool IsEscapable(char character)
    {
        switch (character)
        {
        case '!':
        case '"':
        case '#':
        case '$':
        case '%':
        case '&':
        case '\'':
        case '(':
        case ')':
        case '*':
        case '+':
        case ',':
        case '-':
        case '.':
        case '/':
        case ':':
        case ';':
        case '<':
        case '=':
        case '>':
        case '?':
        case '@':
        case '[':
        case '\\':
        case ']':
        case '^':
        case '_':
        case '`':
        case '{':
        case '|':
        case '}':
        case '~':
            return true;
        default:
            return false;
        }
    }

    private bool IsEscape(int index)
    {
        return index + 1 < EndIndex
            && content[index] == '\\'
            && IsEscapable(content[index + 1]);
    }

    /// <summary>
    /// Moves two characters past an escape pair, otherwise one step.
    /// </summary>
    private int AfterEscape(int index)
    {
        return IsEscape(index) ? index + 2 : After(index);
    }

    private TokenMatch ReadEscape(int index)
    {
        return IsEscape(index)
            ? new TokenMatch(EscapeToken(index), index + 2)
            : null;
    }

    /// <summary>
    /// The token covers the backslash and the escaped character; the content range and param hold
    /// only the character.
    /// </summary>
    private MDToken EscapeToken(int index)
    {
        var range = new MDRange(index, 2);
        var valueRange = new MDRange(index + 1, 1);
        var value = content[index + 1].ToString();
        return new MDToken(MDTokenKind.Escape, range, valueRange, new[] { value });
    }

    /// <summary>
    /// Yields Escape tokens for escape pairs lying wholly in [start, end); link readers append
    /// these after the link token so escapes in link text are reported too.
    /// </summary>
    private IEnumerable<MDToken> EscapesIn(int start, int end)
    {
        var index = start;
        while (index < end)
        {
            if (IsEscape(index) && index + 1 < end)
            {
                yield return EscapeToken(index);
            }
            index = AfterEscape(index);
        }
    }

    /// <summary>
    /// Removes the backslash before each escapable character: "a\*b" becomes "a*b" and "\\\\"
    /// becomes "\". Other backslashes stay. Strings with no backslash are returned as they are.
    /// </summary>
    public static string Unescape(string value)
    {
        if (value.IndexOf('\\') < 0)
        {
            return value;
        }

        var result = new StringBuilder(value.Length);
        for (var index = 0; index < value.Length; index++)
        {
            if (value[index] == '\\' && index + 1 < value.Length && IsEscapable(value[index + 1]))
            {
                index++;
            }
            result.Append(value[index]);
        }
        return result.ToString();
    }

    /// <summary>
    /// Ordinal search for value starting before end and fitting completely before it; returns null
    /// once too few characters remain. An empty value matches at start.
    /// </summary>
    private int? FirstString(string value, int start, int end)
    {
        if (value.Length == 0)
        {
            return start;
        }

        for (var index = start; index < end; index = After(index))
        {
            if (index + value.Length > end)
            {
                return null;
            }
            if (string.CompareOrdinal(content, index, value, 0, value.Length) == 0)
            {
                return index;
            }
        }
        return null;
    }

    /// <summary>
    /// Finds "&lt;/name&gt;" spelled exactly, apart from letter case, between start and end;
    /// whitespace inside the closing tag is not allowed.
    /// </summary>
    private (int Start, int End)? ClosingHTMLTagRange(string name, int start, int end)
    {
        var closing = "</" + name + ">";
        for (var index = start; index < end; index = After(index))
        {
            var closeEnd = index + closing.Length;
            if (closeEnd > end)
            {
                return null;
            }
            if (string.Equals(Slice(index, closeEnd), closing, StringComparison.OrdinalIgnoreCase))
            {
                return (index, closeEnd);
            }
        }
        return null;
    }

    private string Slice(int start, int end)
    {
        return content.Substring(start, end - start);
    }

    /// <summary>
    /// Returns null only when index is already at or past the end; the result may equal Length,
    /// which is why callers also test against EndIndex.
    /// </summary>
    private int? NextIndex(int index)
    {
        return index < EndIndex ? After(index) : (int?)null;
    }

    /// <summary>
    /// Returns the index after a run of character starting at index, or index itself when there is
    /// no run; with the start subtracted this gives the run length.
    /// </summary>
    private int ConsumeRun(char character, int index)
    {
        var value = index;
        while (value < EndIndex && content[value] == character)
        {
            value = After(value);
        }
        return value;
    }

    /// <summary>
    /// Skips spaces and tabs but never moves past end, so the result is at most end.
    /// </summary>
    private int ConsumeSpaces(int index, int end)
    {
        var value = index;
        while (value < end && IsSpaceOrTab(content[value]))
        {
            value = After(value);
        }
        return value;
    }

    private static bool IsSpaceOrTab(char character)
    {
        return character == '\t' || character == ' ';
    }

    /// <summary>
    /// Zero-width space, word joiner and byte-order mark: they are skipped, adding no indentation,
    /// wherever line starts are measured.
    /// </summary>
    private static bool IsIgnorableMarkdownPrefix(char character)
    {
        switch (character)
        {
        case '\u200B':
        case '\u2060':
        case '\uFEFF':
            return true;
        default:
            return false;
        }
    }

    private static bool IsUnorderedListMarker(char character)
    {
        return character == '*' || character == '+' || character == '-';
    }

    private static bool IsHTMLTagNameStart(char character)
    {
        return (character >= 'a' && character <= 'z') || (character >= 'A' && character <= 'Z');
    }

    /// <summary>
    /// Case-insensitive ordinal comparison; false when the prefix would run past the end.
    /// </summary>
    private bool MatchesPrefix(string prefix, int index)
    {
        if (index + prefix.Length > EndIndex)
        {
            return false;
        }

        return string.Equals(Slice(index, index + prefix.Length), prefix, StringComparison.OrdinalIgnoreCase);
    }

    private bool IsAutoLinkBoundary(int index)
    {
        if (index <= 0)
        {
            return true;
        }

        var previous = content[Before(index)];
        return IsWhitespace(previous)
            || previous == '('
            || previous == '<'
            || previous == '[';
    }

    /// <summary>
    /// Checks the scheme case-insensitively; anything after the scheme is not checked.
    /// </summary>
    private static bool IsAutoLinkText(string value)
    {
        var lower = value.ToLowerInvariant();
        return lower.StartsWith("http://")
            || lower.StartsWith("https://")
            || lower.StartsWith("ftp://")
            || lower.StartsWith("mailto:");
    }

    /// <summary>
    /// A reversed pair gives length 0 instead of a negative length.
    /// </summary>
    private static MDRange ToRange(int start, int end)
    {
        return new MDRange(start, Math.Max(0, end - start));
    }

    /// <summary>
    /// Tokenizes all of content with a new parser and returns every token in scan order, including
    /// ones with Completed false.
    /// </summary>
    public static List<MDToken> ParseAll(string content)
    {
        var parser = new MDMarkdownParser
        {
            Content = content,
        };

        var tokens = new List<MDToken>();
        var next = parser.GetNextToken();
        while (next.Count > 0)
        {
            tokens.AddRange(next);
            next = parser.GetNextToken();
        }
        return tokens;
    }

    /// <summary>
    /// Result of a reader: the tokens to return and the index where scanning should continue.
    /// </summary>
    private sealed class TokenMatch
    {
        public IReadOnlyList<MDToken> Tokens { get; }
        /// <summary>
        /// First index after the matched text; MovePosition turns it into the resume point.
        /// </summary>
        public int EndIndex { get; }

        public TokenMatch(MDToken token, int endIndex)
        {
            Tokens = new[] { token };
            EndIndex = endIndex;
        }

        public TokenMatch(IReadOnlyList<MDToken> tokens, int endIndex)
        {
            Tokens = tokens;
            EndIndex = endIndex;
        }
    }
}
