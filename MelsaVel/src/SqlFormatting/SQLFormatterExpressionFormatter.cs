/*
 * Turns a list of parsed SQL syntax nodes into layout items (text, spaces, newlines, indents)
 * added to a shared SQLFormatterLayout, applying the casing, tabular padding, operator spacing and
 * comment placement set by the options and dialect. Format walks the nodes, FormatNode wraps each
 * one in its leading and trailing comments, and FormatNodeWithoutComments dispatches on the node
 * kind. Child lists go through FormatSubExpression, which creates a new formatter over the same
 * layout. Indentation changes made before that call therefore apply to everything it writes and
 * must be undone afterwards. Parentheses are first tried on one line in a separate width-limited
 * layout, and fall back to a multi-line block when that attempt throws
 * SQLFormatterInlineLayoutException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MelsaVel.Source.SqlFormatting;

/// <summary>
/// Syntax tree traversal to form a sql string
/// </summary>
internal sealed class SQLFormatterExpressionFormatter
{
    /// <summary>
    /// Matches text that starts with OPERATOR, in any case, followed by optional whitespace and an
    /// opening parenthesis; FormatOperator gives such operators one space on each side.
    /// </summary>
    private static readonly Regex OperatorKeywordRegex = new Regex(@"^OPERATOR\s*\(", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches any run of whitespace, including line breaks; EqualizeWhitespace replaces each run
    /// with a single space.
    /// </summary>
    private static readonly Regex WhitespaceRegex = new Regex(@"\s+");
    /// <summary>
    /// Anchored at the start of the string, so replacing it with an empty string strips only a
    /// line's indentation.
    /// </summary>
    private static readonly Regex LeadingWhitespaceRegex = new Regex(@"^\s*");
    private static readonly Regex CommentStartRegex = new Regex(@"^/\*\*?$");
    private static readonly Regex CommentMiddleRegex = new Regex(@"^\s*\*");
    private static readonly Regex CommentEndRegex = new Regex(@"^\s*\*/$");

    /// <summary>
    /// Read throughout for casing, indent style, operator density, expression width and where
    /// logical operators break lines.
    /// </summary>
    private readonly SQLFormatterOptions options;
    /// <summary>
    /// Supplies the oneline clause lists for each style, the always-dense operators and whether
    /// dashes may appear in identifiers.
    /// </summary>
    private readonly SQLFormatterDialect dialect;
    /// <summary>
    /// Shared with every nested formatter and with the inline attempt; FormatInlineExpression saves
    /// its PositionalIndex before the attempt and restores it if the attempt fails.
    /// </summary>
    private readonly SQLFormatterParams parameters;
    /// <summary>
    /// True only in the trial one-line layout, where commas keep the list on one line instead of
    /// breaking it; nested formatters inherit the value.
    /// </summary>
    private readonly bool inline;
    /// <summary>
    /// Holds the opening bracket of the nearest enclosing parenthesis node, or null when there is
    /// none. Sub-expressions inherit it unless a parenthesis passes its own bracket. A ":" directly
    /// inside "[" gets no space on either side.
    /// </summary>
    private readonly string? enclosingParenthesis;

    /// <summary>
    /// Receives every item. Formatters created by FormatSubExpression share this instance, while an
    /// inline attempt writes to a layout of its own.
    /// </summary>
    private readonly SQLFormatterLayout layout;

    internal SQLFormatterExpressionFormatter(
        SQLFormatterOptions options,
        SQLFormatterDialect dialect,
        SQLFormatterParams parameters,
        SQLFormatterLayout layout,
        bool inline = false,
        string? enclosingParenthesis = null)
    {
        this.options = options;
        this.dialect = dialect;
        this.parameters = parameters;
        this.layout = layout;
        this.inline = inline;
        this.enclosingParenthesis = enclosingParenthesis;
    }

    /// <summary>
    /// Formats an expression into an SQLFormatterLayout
    /// </summary>
    internal SQLFormatterLayout Format(List<SQLFormatterNode> nodes)
    {
        // Nodes are written in order into the same layout. The returned layout is this.layout
        // itself; only FormatInlineExpression uses the return value.
        foreach (var node in nodes)
        {
            this.FormatNode(node);
        }
        return this.layout;
    }

    /// <summary>
    /// Formats a node to layout (including surrounding whitespace and comments)
    /// </summary>
    private void FormatNode(SQLFormatterNode node)
    {
        // Called on entry to every node, before any recursion into its children.
        SQLFormatterParser.EnsureStack();
        // Leading comments are written before the node's own text and trailing comments after it,
        // so each comment stays on its side of the token.
        this.FormatComments(node.LeadingComments);
        this.FormatNodeWithoutComments(node);
        this.FormatComments(node.TrailingComments);
    }

    /// <summary>
    /// Formats a single node to layout.
    /// Assumes that any comments of the node have already been added to the layout.
    /// </summary>
    private void FormatNodeWithoutComments(SQLFormatterNode node)
    {
        // Each case adds the node's text and the spacing around it. Most leaf kinds end with a
        // Space item, and kinds that start a line add Newline followed by Indent.
        switch (node.Kind)
        {
            case SQLFormatterNodeKind.FunctionCall:
                // Only the name's comments are written, plus its text cased by FunctionCase when
                // the name is a keyword; a non-keyword name yields no text here. The argument list
                // then goes through FormatParenthesis, which may keep it on one line.
                this.WithComments(node.Name, () =>
                {
                    if (node.Name.Kind == SQLFormatterNodeKind.Keyword)
                    {
                        this.layout.Add(SQLFormatterLayoutItem.T(this.ShowFunctionKeyword(node.Name.Keyword!)));
                    }
                });
                this.FormatNode(node.Parenthesis!);
                break;

            case SQLFormatterNodeKind.ParameterizedDataType:
                // Same shape as a function call, but the type name is cased by DataTypeCase; a
                // name that is not a DataType node produces only its comments.
                this.WithComments(node.DataType, () =>
                {
                    if (node.DataType.Kind == SQLFormatterNodeKind.DataType)
                    {
                        this.layout.Add(SQLFormatterLayoutItem.T(this.ShowDataType(node.DataType.Text!, node.DataType.Raw!)));
                    }
                });
                this.FormatNode(node.Parenthesis!);
                break;

            case SQLFormatterNodeKind.ArraySubscript:
                {
                    // The text is computed first so WithComments can place it between the array
                    // name's leading and trailing comments. Kinds other than DataType, Keyword and
                    // Identifier contribute an empty string.
                    var formattedArray = node.Array!.Kind switch
                    {
                        SQLFormatterNodeKind.DataType => this.ShowDataType(node.Array.Text!, node.Array.Raw!),
                        SQLFormatterNodeKind.Keyword => this.ShowKeyword(node.Array.Keyword!),
                        SQLFormatterNodeKind.Identifier => this.ShowIdentifier(node.Array.Quoted, node.Array.Text!),
                        _ => ""
                    };
                    this.WithComments(node.Array, () =>
                    {
                        this.layout.Add(SQLFormatterLayoutItem.T(formattedArray));
                    });
                    this.FormatNode(node.Parenthesis!);
                    break;
                }

            case SQLFormatterNodeKind.PropertyAccess:
                // The operator item has NoSpace before it and no Space after it, unlike most
                // tokens, so the property text follows the operator directly.
                this.FormatNode(node.Object!);
                this.layout.Add(SQLFormatterLayoutItem.NoSpace, SQLFormatterLayoutItem.T(node.OperatorText!));
                this.FormatNode(node.Property!);
                break;

            case SQLFormatterNodeKind.Parenthesis:
                this.FormatParenthesis(node.Children!, node.OpenParen!, node.CloseParen!);
                break;

            case SQLFormatterNodeKind.BetweenPredicate:
                // BETWEEN x AND y is written here rather than through FormatKeyword. The AND uses
                // the non-tabular text and is added without a Newline, so it is never put on its
                // own line or padded like a logical AND.
                this.layout.Add(
                    SQLFormatterLayoutItem.T(this.KeywordText(node.BetweenKeyword!)),
                    SQLFormatterLayoutItem.Space
                );
                this.FormatSubExpression(node.Expression1!);
                this.layout.Add(
                    SQLFormatterLayoutItem.NoSpace,
                    SQLFormatterLayoutItem.Space,
                    SQLFormatterLayoutItem.T(this.NonTabularKeywordText(node.AndKeyword!)),
                    SQLFormatterLayoutItem.Space
                );
                this.FormatSubExpression(node.Expression2!);
                this.layout.Add(
                    SQLFormatterLayoutItem.NoSpace,
                    SQLFormatterLayoutItem.Space
                );
                break;

            case SQLFormatterNodeKind.CaseExpression:
                // Block level is raised around the operand and the WHEN/ELSE clauses, which start
                // their own lines, so each clause sits one block deeper. The level is lowered
                // before END, so END goes on a new line at the outer level.
                this.FormatNode(node.CaseKeyword!);
                this.layout.Indentation.IncreaseBlockLevel();
                this.FormatSubExpression(node.Expression!);
                this.FormatSubExpression(node.Clauses!);
                this.layout.Indentation.DecreaseBlockLevel();
                this.layout.Add(
                    SQLFormatterLayoutItem.Newline,
                    SQLFormatterLayoutItem.Indent
                );
                this.FormatNode(node.EndKeyword!);
                break;

            case SQLFormatterNodeKind.CaseWhen:
                // A new line is started before every WHEN, so consecutive WHEN clauses each begin
                // their own line at the level set by the enclosing CaseExpression.
                this.layout.Add(
                    SQLFormatterLayoutItem.Newline,
                    SQLFormatterLayoutItem.Indent
                );
                this.FormatNode(node.WhenKeyword!);
                this.FormatSubExpression(node.Condition!);
                this.FormatNode(node.ThenKeyword!);
                this.FormatSubExpression(node.Result!);
                break;

            case SQLFormatterNodeKind.CaseElse:
                this.layout.Add(
                    SQLFormatterLayoutItem.Newline,
                    SQLFormatterLayoutItem.Indent
                );
                this.FormatNode(node.ElseKeyword!);
                this.FormatSubExpression(node.Result!);
                break;

            case SQLFormatterNodeKind.Clause:
                this.FormatClause(node.Name!, node.Children!);
                break;

            case SQLFormatterNodeKind.SetOperation:
                // The set-operation keyword sits alone on its line, and the following query starts
                // on the next line at the same indentation.
                this.layout.Add(
                    SQLFormatterLayoutItem.Newline,
                    SQLFormatterLayoutItem.Indent,
                    SQLFormatterLayoutItem.T(this.KeywordText(node.Name!)),
                    SQLFormatterLayoutItem.Newline,
                    SQLFormatterLayoutItem.Indent
                );
                this.FormatSubExpression(node.Children!);
                break;

            case SQLFormatterNodeKind.LimitClause:
                // The LIMIT keyword's comments wrap only the keyword text, not the values.
                this.WithComments(node.LimitKeyword!, () =>
                {
                    this.layout.Add(
                        SQLFormatterLayoutItem.Newline,
                        SQLFormatterLayoutItem.Indent,
                        SQLFormatterLayoutItem.T(this.KeywordText(node.LimitKeyword!))
                    );
                });
                // Top level is raised for the values. Tabular style keeps them on the LIMIT line
                // after a space, while other styles move them to an indented new line.
                this.layout.Indentation.IncreaseTopLevel();
                if (this.IsTabularStyle)
                {
                    this.layout.Add(SQLFormatterLayoutItem.Space);
                }
                else
                {
                    this.layout.Add(
                        SQLFormatterLayoutItem.Newline,
                        SQLFormatterLayoutItem.Indent
                    );
                }
                // With an offset the values are written as offset, comma, count: an offset of 10
                // and a count of 20 give "LIMIT 10, 20". The NoSpace before the comma keeps it
                // attached to the offset.
                if (node.Offset != null)
                {
                    this.FormatSubExpression(node.Offset);
                    this.layout.Add(
                        SQLFormatterLayoutItem.NoSpace,
                        SQLFormatterLayoutItem.T(","),
                        SQLFormatterLayoutItem.Space
                    );
                }
                this.FormatSubExpression(node.Count!);
                // Balances the increase above; without it every following line would stay one top
                // level deeper.
                this.layout.Indentation.DecreaseTopLevel();
                break;

            case SQLFormatterNodeKind.AllColumnsAsterisk:
                this.layout.Add(
                    SQLFormatterLayoutItem.T("*"),
                    SQLFormatterLayoutItem.Space
                );
                break;

            case SQLFormatterNodeKind.Literal:
                this.layout.Add(
                    SQLFormatterLayoutItem.T(node.Text!),
                    SQLFormatterLayoutItem.Space
                );
                break;

            case SQLFormatterNodeKind.Identifier:
                this.layout.Add(
                    SQLFormatterLayoutItem.T(this.ShowIdentifier(node.Quoted, node.Text!)),
                    SQLFormatterLayoutItem.Space
                );
                break;

            case SQLFormatterNodeKind.Parameter:
                // If an inline attempt is abandoned, the parameters written during it are written
                // again in block form after FormatInlineExpression restores the positional index.
                this.layout.Add(
                    SQLFormatterLayoutItem.T(this.parameters.Value(node.Key!, node.Text!)),
                    SQLFormatterLayoutItem.Space
                );
                break;

            case SQLFormatterNodeKind.Operator:
                this.FormatOperator(node.Text!);
                break;

            case SQLFormatterNodeKind.Comma:
                // In the trial one-line layout a comma is followed by a space. In block mode each
                // comma ends the line and the next element starts indented, giving one list
                // element per line.
                if (this.inline)
                {
                    this.layout.Add(
                        SQLFormatterLayoutItem.NoSpace,
                        SQLFormatterLayoutItem.T(","),
                        SQLFormatterLayoutItem.Space
                    );
                }
                else
                {
                    this.layout.Add(
                        SQLFormatterLayoutItem.NoSpace,
                        SQLFormatterLayoutItem.T(","),
                        SQLFormatterLayoutItem.Newline,
                        SQLFormatterLayoutItem.Indent
                    );
                }
                break;

            case SQLFormatterNodeKind.Comment:
                // Comment nodes that appear as ordinary children are placed by the same rules
                // FormatComments uses for leading and trailing comments.
                if (node.CommentKind == SQLFormatterCommentKind.Line)
                {
                    this.FormatLineComment(node.Text!, node.PrecedingWhitespace!);
                }
                else
                {
                    this.FormatBlockComment(node.CommentKind, node.Text!, node.PrecedingWhitespace!);
                }
                break;

            case SQLFormatterNodeKind.DataType:
                this.layout.Add(
                    SQLFormatterLayoutItem.T(this.ShowDataType(node.Text!, node.Raw!)),
                    SQLFormatterLayoutItem.Space
                );
                break;

            case SQLFormatterNodeKind.Keyword:
                this.FormatKeyword(node.Keyword!);
                break;

            default:
                break;
        }
    }

    /// <summary>
    /// Tries the one-line form first. If that fails, it writes the opening bracket, the children on
    /// indented lines and the closing bracket on its own line.
    /// </summary>
    private void FormatParenthesis(List<SQLFormatterNode> children, string openParen, string closeParen)
    {
        // A non-null result means the children fit in the width-limited trial layout; its items
        // are then copied into this layout between the brackets.
        var inlineLayout = this.FormatInlineExpression(children, openParen);
        if (inlineLayout != null)
        {
            this.layout.Add(SQLFormatterLayoutItem.T(openParen));
            this.layout.Add(inlineLayout.LayoutItems);
            this.layout.Add(
                SQLFormatterLayoutItem.NoSpace,
                SQLFormatterLayoutItem.T(closeParen),
                SQLFormatterLayoutItem.Space
            );
        }
        else
        {
            this.layout.Add(
                SQLFormatterLayoutItem.T(openParen),
                SQLFormatterLayoutItem.Newline
            );
            // Tabular style does not raise the block level, so the contents start at the current
            // indent. Standard style indents them one block deeper and restores the level before
            // the closing bracket.
            if (this.IsTabularStyle)
            {
                this.layout.Add(SQLFormatterLayoutItem.Indent);
                // The bracket is handed to the children as their enclosingParenthesis, which
                // controls colon spacing inside square brackets.
                this.FormatSubExpression(children, openParen);
            }
            else
            {
                this.layout.Indentation.IncreaseBlockLevel();
                this.layout.Add(SQLFormatterLayoutItem.Indent);
                this.FormatSubExpression(children, openParen);
                this.layout.Indentation.DecreaseBlockLevel();
            }
            this.layout.Add(
                SQLFormatterLayoutItem.Newline,
                SQLFormatterLayoutItem.Indent,
                SQLFormatterLayoutItem.T(closeParen),
                SQLFormatterLayoutItem.Space
            );
        }
    }

    /// <summary>
    /// Handles three layouts. A oneline clause keeps its children on the keyword's line and leaves
    /// indentation alone. Tabular style also keeps them on that line but raises the top level for
    /// the lines that follow. Standard style puts the keyword on its own line and the children on
    /// the next line, one top level deeper.
    /// </summary>
    private void FormatClause(SQLFormatterNode name, List<SQLFormatterNode> children)
    {
        if (this.IsOnelineClause(name))
        {
            this.layout.Add(
                SQLFormatterLayoutItem.Newline,
                SQLFormatterLayoutItem.Indent,
                SQLFormatterLayoutItem.T(this.KeywordText(name)),
                SQLFormatterLayoutItem.Space
            );
            this.FormatSubExpression(children);
        }
        else
        {
            if (this.IsTabularStyle)
            {
                this.layout.Add(
                    SQLFormatterLayoutItem.Newline,
                    SQLFormatterLayoutItem.Indent,
                    SQLFormatterLayoutItem.T(this.KeywordText(name)),
                    SQLFormatterLayoutItem.Space
                );
                // Raised only while the children are formatted, so the next clause returns to this
                // clause's level.
                this.layout.Indentation.IncreaseTopLevel();
                this.FormatSubExpression(children);
                this.layout.Indentation.DecreaseTopLevel();
            }
            else
            {
                this.layout.Add(
                    SQLFormatterLayoutItem.Newline,
                    SQLFormatterLayoutItem.Indent,
                    SQLFormatterLayoutItem.T(this.KeywordText(name)),
                    SQLFormatterLayoutItem.Newline
                );
                this.layout.Indentation.IncreaseTopLevel();
                this.layout.Add(SQLFormatterLayoutItem.Indent);
                this.FormatSubExpression(children);
                this.layout.Indentation.DecreaseTopLevel();
            }
        }
    }

    /// <summary>
    /// A non-keyword name is never oneline. Tabular and standard styles check separate dialect
    /// lists, matched on the keyword's Text.
    /// </summary>
    private bool IsOnelineClause(SQLFormatterNode name)
    {
        if (name.Kind != SQLFormatterNodeKind.Keyword)
        {
            return false;
        }
        return (this.IsTabularStyle ? this.dialect.TabularOnelineClauses : this.dialect.OnelineClauses)
            .Contains(name.Keyword!.Text);
    }

    /// <summary>
    /// Branches are tried from top to bottom and the first match wins. With DenseOperators on, for
    /// example, a ":" inside "[" is already handled by the dense branch.
    /// </summary>
    private void FormatOperator(string text)
    {
        // When the dialect allows dashes in identifiers, "-" is written like an ordinary token
        // (text plus space) with no NoSpace before it, even when dense operators are on.
        if (text == "-" && this.dialect.IdentifierDashes)
        {
            this.layout.Add(
                SQLFormatterLayoutItem.T(text),
                SQLFormatterLayoutItem.Space
            );
        }
        else if (Encoding.UTF8.GetByteCount(text) > 9 && OperatorKeywordRegex.IsMatch(text))
        {
            // Reached for text longer than 9 UTF-8 bytes that starts with OPERATOR(, such as
            // "OPERATOR(+)" at 11 bytes. "OPERATOR(" alone is 9 bytes, so at least one character
            // must follow the bracket. The operator gets exactly one space on each side.
            this.layout.Add(
                SQLFormatterLayoutItem.NoSpace,
                SQLFormatterLayoutItem.Space,
                SQLFormatterLayoutItem.T(text),
                SQLFormatterLayoutItem.Space
            );
        }
        else if (this.options.DenseOperators || this.dialect.AlwaysDenseOperators.Contains(text))
        {
            // Dense operators attach to the previous token and add no space after, so the next
            // token follows directly, as in a+b.
            this.layout.Add(
                SQLFormatterLayoutItem.NoSpace,
                SQLFormatterLayoutItem.T(text)
            );
        }
        else if (text == ":" && this.enclosingParenthesis == "[")
        {
            // Inside square brackets a colon gets no space on either side, as in a slice written
            // arr[1:2].
            this.layout.Add(
                SQLFormatterLayoutItem.NoSpace,
                SQLFormatterLayoutItem.T(text)
            );
        }
        else if (text == ":")
        {
            // Elsewhere a colon attaches to the preceding token and is followed by a space.
            this.layout.Add(
                SQLFormatterLayoutItem.NoSpace,
                SQLFormatterLayoutItem.T(text),
                SQLFormatterLayoutItem.Space
            );
        }
        else
        {
            // Other operators follow the preceding space and add one after.
            this.layout.Add(
                SQLFormatterLayoutItem.T(text),
                SQLFormatterLayoutItem.Space
            );
        }
    }

    private void FormatKeyword(SQLFormatterKeyword keyword)
    {
        switch (keyword.TokenType)
        {
            case SQLFormatterTokenType.ReservedJoin:
                // In tabular style the top level is lowered only for this Add and raised again
                // right after. The join keyword's line uses the outer level, and the net
                // indentation after the keyword is unchanged.
                if (this.IsTabularStyle)
                {
                    this.layout.Indentation.DecreaseTopLevel();
                }
                this.layout.Add(
                    SQLFormatterLayoutItem.Newline,
                    SQLFormatterLayoutItem.Indent,
                    SQLFormatterLayoutItem.T(this.ShowKeyword(keyword)),
                    SQLFormatterLayoutItem.Space
                );
                if (this.IsTabularStyle)
                {
                    this.layout.Indentation.IncreaseTopLevel();
                }
                break;

            case SQLFormatterTokenType.And:
            case SQLFormatterTokenType.Or:
            case SQLFormatterTokenType.Xor:
                this.FormatLogicalOperator(keyword);
                break;

            default:
                // Other keywords are written inline with a trailing space; ShowKeyword may still
                // apply tabular padding.
                this.layout.Add(
                    SQLFormatterLayoutItem.T(this.ShowKeyword(keyword)),
                    SQLFormatterLayoutItem.Space
                );
                break;
        }
    }

    /// <summary>
    /// With the Before setting the operator starts a new line, using the same tabular
    /// lower-and-restore step as joins. With any other setting the operator ends the current line
    /// and the next condition starts indented.
    /// </summary>
    private void FormatLogicalOperator(SQLFormatterKeyword keyword)
    {
        if (this.options.LogicalOperatorNewline == SQLFormatterLogicalOperatorNewline.Before)
        {
            if (this.IsTabularStyle)
            {
                this.layout.Indentation.DecreaseTopLevel();
            }
            this.layout.Add(
                SQLFormatterLayoutItem.Newline,
                SQLFormatterLayoutItem.Indent,
                SQLFormatterLayoutItem.T(this.ShowKeyword(keyword)),
                SQLFormatterLayoutItem.Space
            );
            if (this.IsTabularStyle)
            {
                this.layout.Indentation.IncreaseTopLevel();
            }
        }
        else
        {
            this.layout.Add(
                SQLFormatterLayoutItem.T(this.ShowKeyword(keyword)),
                SQLFormatterLayoutItem.Newline,
                SQLFormatterLayoutItem.Indent
            );
        }
    }

    // Helpers

    private void WithComments(SQLFormatterNode node, Action body)
    {
        // Writes the comments around whatever body adds; used for sub-nodes whose text is written
        // inline rather than through FormatNode.
        this.FormatComments(node.LeadingComments);
        body();
        this.FormatComments(node.TrailingComments);
    }

    /// <summary>
    /// Only nodes of kind Comment are written; any other node in the list is skipped.
    /// </summary>
    private void FormatComments(List<SQLFormatterNode> comments)
    {
        foreach (var comment in comments)
        {
            if (comment.Kind == SQLFormatterNodeKind.Comment)
            {
                if (comment.CommentKind == SQLFormatterCommentKind.Line)
                {
                    this.FormatLineComment(comment.Text!, comment.PrecedingWhitespace!);
                }
                else
                {
                    this.FormatBlockComment(comment.CommentKind, comment.Text!, comment.PrecedingWhitespace!);
                }
            }
        }
    }

    /// <summary>
    /// A line comment always ends with MandatoryNewline, since anything written after it on the
    /// same line would become part of the comment.
    /// </summary>
    private void FormatLineComment(string text, string precedingWhitespace)
    {
        // If the source had a line break before the comment, it goes on its own line. Otherwise it
        // stays at the end of the current line after one space, with NoNewline placed before it.
        // The last branch covers a comment that is the first item in the layout.
        if (HasLineFeed(precedingWhitespace))
        {
            this.layout.Add(
                SQLFormatterLayoutItem.Newline,
                SQLFormatterLayoutItem.Indent,
                SQLFormatterLayoutItem.T(text),
                SQLFormatterLayoutItem.MandatoryNewline,
                SQLFormatterLayoutItem.Indent
            );
        }
        else if (this.layout.LayoutItems.Count > 0)
        {
            this.layout.Add(
                SQLFormatterLayoutItem.NoNewline,
                SQLFormatterLayoutItem.Space,
                SQLFormatterLayoutItem.T(text),
                SQLFormatterLayoutItem.MandatoryNewline,
                SQLFormatterLayoutItem.Indent
            );
        }
        else
        {
            this.layout.Add(
                SQLFormatterLayoutItem.T(text),
                SQLFormatterLayoutItem.MandatoryNewline,
                SQLFormatterLayoutItem.Indent
            );
        }
    }

    private void FormatBlockComment(SQLFormatterCommentKind kind, string text, string precedingWhitespace)
    {
        // Only the Block kind can be standalone; other kinds are always written inline with a
        // trailing space. A standalone comment is split into lines, each on its own indented line,
        // and a new line follows the last one.
        if (kind == SQLFormatterCommentKind.Block && this.IsStandaloneBlockComment(text, precedingWhitespace))
        {
            foreach (var line in SplitBlockComment(text))
            {
                this.layout.Add(
                    SQLFormatterLayoutItem.Newline,
                    SQLFormatterLayoutItem.Indent,
                    SQLFormatterLayoutItem.T(line)
                );
            }
            this.layout.Add(
                SQLFormatterLayoutItem.Newline,
                SQLFormatterLayoutItem.Indent
            );
        }
        else
        {
            this.layout.Add(
                SQLFormatterLayoutItem.T(text),
                SQLFormatterLayoutItem.Space
            );
        }
    }

    /// <summary>
    /// A comment counts as standalone when it spans lines, was preceded by a line break, or the
    /// layout is already at the start of a line.
    /// </summary>
    private bool IsStandaloneBlockComment(string text, string precedingWhitespace)
        => HasLineFeed(text) || HasLineFeed(precedingWhitespace) || this.layout.IsAtStartOfLine;

    private static bool HasLineFeed(string text) => text.IndexOf('\n') >= 0;

    private static IEnumerable<string> SplitBlockComment(string comment)
    {
        var lines = comment.Split('\n');
        // A single-line comment fails the length check and takes the plain path.
        if (lines.Length >= 2
            && CommentStartRegex.IsMatch(lines[0])
            && CommentEndRegex.IsMatch(lines[lines.Length - 1])
            && lines.Skip(1).Take(lines.Length - 2).All(line => CommentMiddleRegex.IsMatch(line))
        )
        {
            // Comment is multiple lines - doc-like comment
            return lines.Select(line =>
                CommentMiddleRegex.IsMatch(line)
                    ? " " + LeadingWhitespaceRegex.Replace(line, "")
                    : line
            );
        }
        // Normally standalone multiline comment
        return lines.Select(line => LeadingWhitespaceRegex.Replace(line, ""));
    }

    /// <summary>
    /// Passes on the current enclosing parenthesis, so a clause or CASE body inside brackets still
    /// sees the same bracket.
    /// </summary>
    private SQLFormatterLayout FormatSubExpression(List<SQLFormatterNode> nodes)
    {
        return this.FormatSubExpression(nodes, this.enclosingParenthesis);
    }

    /// <summary>
    /// The child formatter writes into this.layout and inherits inline, so indentation set by the
    /// caller before this call applies to every item it adds.
    /// </summary>
    private SQLFormatterLayout FormatSubExpression(List<SQLFormatterNode> nodes, string? parenthesis)
    {
        return new SQLFormatterExpressionFormatter(
            this.options, this.dialect, this.parameters, this.layout, this.inline, parenthesis
        )
            .Format(nodes);
    }

    /// <summary>
    /// Attempts to format expression as an "inline block" (guaranteed to be less than expressionWidth).
    /// Returns null if the expression does not fit.
    /// </summary>
    private SQLFormatterLayout? FormatInlineExpression(List<SQLFormatterNode> nodes, string parenthesis)
    {
        // Saved before the attempt so that, if it fails, the parameters object is put back where
        // it was and the block-form pass formats the same parameters again.
        var originalPositionalIndex = this.parameters.PositionalIndex;
        try
        {
            // The trial layout starts with empty indentation and is limited to ExpressionWidth.
            // Exceptions other than SQLFormatterInlineLayoutException are not caught here and
            // propagate to the caller.
            var inlineLayout = new SQLFormatterLayout(new SQLFormatterIndentation(""), this.options.ExpressionWidth);
            return new SQLFormatterExpressionFormatter(
                this.options, this.dialect, this.parameters, inlineLayout, true, parenthesis
            ).Format(nodes);
        }
        catch (SQLFormatterInlineLayoutException)
        {
            // Reset the query param index so it's correct for the second attempted formatting
            this.parameters.SetPositionalIndex(originalPositionalIndex);
            return null;
        }
    }

    /// <summary>
    /// Only TabularLeft and TabularRight count as tabular.
    /// </summary>
    private bool IsTabularStyle =>
        this.options.IndentStyle == SQLFormatterIndentStyle.TabularLeft ||
        this.options.IndentStyle == SQLFormatterIndentStyle.TabularRight;

    private string KeywordText(SQLFormatterNode node)
    {
        // A non-keyword node yields an empty string, so the layout receives an empty text item.
        return node.Kind == SQLFormatterNodeKind.Keyword ? this.ShowKeyword(node.Keyword!) : "";
    }

    private string NonTabularKeywordText(SQLFormatterNode node)
    {
        return node.Kind == SQLFormatterNodeKind.Keyword ? this.ShowNonTabularKeyword(node.Keyword!) : "";
    }

    /// <summary>
    /// Formats keyword token according to configured options
    /// </summary>
    private string ShowKeyword(SQLFormatterKeyword keyword)
    {
        var tabular = this.ShowNonTabularKeyword(keyword);
        // Only the tabular tokens such as SELECT, JOIN, AND and LIMIT are padded. Other keywords
        // keep their plain casing.
        return IsTabularToken(keyword.TokenType) ? this.ToTabularFormat(tabular) : tabular;
    }

    /// <summary>
    /// Upper uses keyword.Text unchanged and Lower lowercases it with the invariant culture. Any
    /// other setting keeps the source spelling from Raw with whitespace runs collapsed, so "group\n
    /// by" becomes "group by".
    /// </summary>
    private string ShowNonTabularKeyword(SQLFormatterKeyword keyword)
    {
        return this.options.KeywordCase switch
        {
            SQLFormatterCase.Upper => keyword.Text,
            SQLFormatterCase.Lower => keyword.Text.ToLowerInvariant(),
            _ => EqualizeWhitespace(keyword.Raw),
        };
    }

    private string ShowFunctionKeyword(SQLFormatterKeyword keyword)
    {
        var preCased = this.options.FunctionCase switch
        {
            SQLFormatterCase.Upper => keyword.Text,
            SQLFormatterCase.Lower => keyword.Text.ToLowerInvariant(),
            _ => EqualizeWhitespace(keyword.Raw),
        };
        // Function names get tabular padding only when their token type is one of the tabular
        // types.
        return IsTabularToken(keyword.TokenType) ? this.ToTabularFormat(preCased) : preCased;
    }

    private string ShowIdentifier(bool quoted, string text)
    {
        // Quoted identifiers keep their exact text; only unquoted ones follow IdentifierCase,
        // using the invariant culture.
        if (quoted)
        {
            return text;
        }
        return this.options.IdentifierCase switch
        {
            SQLFormatterCase.Upper => text.ToUpperInvariant(),
            SQLFormatterCase.Lower => text.ToLowerInvariant(),
            _ => text,
        };
    }

    private string ShowDataType(string text, string raw)
    {
        // As with keywords, Upper returns text as passed, Lower lowercases it, and any other
        // setting works from raw with whitespace collapsed.
        return this.options.DataTypeCase switch
        {
            SQLFormatterCase.Upper => text,
            SQLFormatterCase.Lower => text.ToLowerInvariant(),
            _ => EqualizeWhitespace(raw),
        };
    }

    private static string EqualizeWhitespace(string text) => WhitespaceRegex.Replace(text, " ");

    /// <summary>
    /// Lists the token types whose keywords ToTabularFormat pads; all other keywords keep their
    /// plain text.
    /// </summary>
    private static bool IsTabularToken(SQLFormatterTokenType type) => type switch
    {
        SQLFormatterTokenType.ReservedClause or
        SQLFormatterTokenType.ReservedSelect or
        SQLFormatterTokenType.ReservedSetOperation or
        SQLFormatterTokenType.ReservedJoin or
        SQLFormatterTokenType.Limit or
        SQLFormatterTokenType.And or
        SQLFormatterTokenType.Or or
        SQLFormatterTokenType.Xor => true,
        _ => false,
    };

    /// <summary>
    /// Pads the first word to 9 characters. TabularLeft appends spaces and any other non-Standard
    /// style prepends them, so "SELECT" becomes "SELECT" plus three spaces, or three spaces plus
    /// "SELECT".
    /// </summary>
    private string ToTabularFormat(string source)
    {
        if (this.options.IndentStyle == SQLFormatterIndentStyle.Standard)
        {
            return source;
        }

        string? rest = null;
        // Only keywords of 10 or more characters that contain a space are split at the first
        // space, and only their first word is padded. "INNER JOIN" gives "INNER" padded to 9, then
        // " JOIN"; "LEFT JOIN" is exactly 9 characters and passes through unchanged.
        if (source.Length >= 10 && source.Contains(" "))
        {
            var spaceIndex = source.IndexOf(' ');
            rest = source.Substring(spaceIndex + 1);
            source = source.Substring(0, spaceIndex);
        }

        // Words of 9 or more characters are left as they are, neither padded nor cut.
        if (source.Length < 9)
        {
            var spaces = new string(' ', 9 - source.Length);
            source = this.options.IndentStyle == SQLFormatterIndentStyle.TabularLeft
                ? source + spaces
                : spaces + source;
        }

        return rest != null ? source + " " + rest : source;
    }
}
