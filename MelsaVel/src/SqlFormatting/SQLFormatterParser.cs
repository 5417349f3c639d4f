/*
 * Turns a flat list of SQL tokens into a tree of statements, clauses, expressions and comments for
 * the formatter. A recursive-descent parser walks the tokens through one shared cursor, `index`,
 * and each Parse method consumes the tokens it recognizes. When a lookahead finds nothing useful,
 * the method restores the saved cursor so the caller can handle the same tokens. Comments are kept
 * by attaching them to neighbouring nodes as leading or trailing comments, using copies of those
 * nodes. Deep nesting is limited both by a counter for parentheses and CASE expressions and by a
 * check on the execution stack, so overly deep input ends in a parse exception. All failures are
 * reported as exceptions that give the expected construct and the line and column where parsing
 * stopped.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MelsaVel.Source.SqlFormatting
{
    /// <summary>
    /// One statement from the input: the top-level nodes that `Parse` read before a delimiter or
    /// the end of input.
    /// </summary>
    internal sealed class SQLFormatterStatement
    {
        internal List<SQLFormatterNode> Children { get; set; }
        /// <summary>
        /// True when a delimiter token ended the statement. Two delimiters in a row produce a
        /// statement with no children and this flag set.
        /// </summary>
        internal bool HasSemicolon { get; set; }
    }

    /// <summary>
    /// A single node type for every kind of tree node. `Kind` decides which of the fields below are
    /// set; the other fields keep their defaults, so most list fields stay null.
    /// </summary>
    internal sealed class SQLFormatterNode
    {
        internal SQLFormatterNodeKind Kind;
        /// <summary>
        /// The two comment lists start empty rather than null, so callers can read them on any
        /// node. The `Adding...Comments` copies replace these lists rather than add to them.
        /// </summary>
        internal List<SQLFormatterNode> LeadingComments = new List<SQLFormatterNode>();
        internal List<SQLFormatterNode> TrailingComments = new List<SQLFormatterNode>();
        internal SQLFormatterNode Name;
        internal SQLFormatterNode Parenthesis;
        internal SQLFormatterNode DataType;
        internal SQLFormatterNode Array;
        internal SQLFormatterNode Object;
        internal SQLFormatterNode Property;
        internal SQLFormatterNode BetweenKeyword;
        internal SQLFormatterNode AndKeyword;
        internal SQLFormatterNode CaseKeyword;
        internal SQLFormatterNode EndKeyword;
        internal SQLFormatterNode WhenKeyword;
        internal SQLFormatterNode ThenKeyword;
        internal SQLFormatterNode ElseKeyword;
        internal SQLFormatterNode LimitKeyword;
        /// <summary>
        /// These lists are null unless the parse method that builds the node's kind sets them. For
        /// example, `Offset` stays null for a LIMIT clause that has no comma.
        /// </summary>
        internal List<SQLFormatterNode> Children;
        internal List<SQLFormatterNode> Expression1;
        internal List<SQLFormatterNode> Expression2;
        internal List<SQLFormatterNode> Expression;
        internal List<SQLFormatterNode> Clauses;
        internal List<SQLFormatterNode> Condition;
        internal List<SQLFormatterNode> Result;
        internal List<SQLFormatterNode> Count;
        internal List<SQLFormatterNode> Offset;
        internal string Text;
        internal string Raw;
        internal string Key;
        internal string OperatorText;
        internal string OpenParen;
        internal string CloseParen;
        internal string PrecedingWhitespace;
        /// <summary>
        /// Set to true for quoted identifiers and also for variables. Bare identifiers and array
        /// identifiers get false.
        /// </summary>
        internal bool Quoted;
        internal SQLFormatterKeyword Keyword;
        internal SQLFormatterCommentKind CommentKind;

        internal SQLFormatterNode(SQLFormatterNodeKind kind)
        {
            this.Kind = kind;
        }

        /// <summary>
        /// Returns a shallow copy that has the given leading comments, and leaves the receiver
        /// unchanged. An empty list returns the same instance, so nodes without comments are never
        /// cloned.
        /// </summary>
        internal SQLFormatterNode AddingLeadingComments(List<SQLFormatterNode> comments)
        {
            if (comments.Count == 0)
                return this;
            // `MemberwiseClone` copies field references, so the clone shares every child node and
            // list with the original except the one list replaced on the next line.
            var copy = (SQLFormatterNode)MemberwiseClone();
            copy.LeadingComments = comments;
            return copy;
        }

        /// <summary>
        /// Same as the leading form but for trailing comments. An empty list returns the receiver
        /// itself.
        /// </summary>
        internal SQLFormatterNode AddingTrailingComments(List<SQLFormatterNode> comments)
        {
            if (comments.Count == 0)
                return this;
            var copy = (SQLFormatterNode)MemberwiseClone();
            copy.TrailingComments = comments;
            return copy;
        }
    }

    /// <summary>
    /// Holds the token list and one cursor into it. An instance keeps its cursor and depth after
    /// `Parse`, so each input needs its own parser.
    /// </summary>
    internal sealed class SQLFormatterParser
    {
        /// <summary>
        /// The deepest allowed nesting of parentheses and CASE expressions combined. `EnterNesting`
        /// throws when this is exceeded.
        /// </summary>
        private const int MaxNestingDepth = 500;

        private readonly List<SQLFormatterToken> tokens;
        private readonly string input;
        /// <summary>
        /// Position of the current token. `Advance` never moves it past the last token, and
        /// backtracking code writes saved values back into it.
        /// </summary>
        private int index;
        /// <summary>
        /// Counts parentheses and CASE expressions that are open right now. It is raised in
        /// `EnterNesting` and lowered in the matching `finally` blocks.
        /// </summary>
        private int nestingDepth;

        internal SQLFormatterParser(List<SQLFormatterToken> tokens, string input)
        {
            this.tokens = tokens;
            this.input = input;
        }

        /// <summary>
        /// Reads statements until the end of input. Each round parses the clauses and expressions
        /// of one statement and then expects either a delimiter or Eof; any other token is a parse
        /// error.
        /// </summary>
        internal List<SQLFormatterStatement> Parse()
        {
            var statements = new List<SQLFormatterStatement>();
            for (;;)
            {
                // A null closing text means that no bracket is open, so close-parenthesis tokens
                // do not stop this call.
                var children = ParseExpressionsOrClauses(null);
                if (Current.Type == SQLFormatterTokenType.Delimiter)
                {
                    Advance();
                    // The statement is added even when `children` is empty, so input such as ";;"
                    // yields two empty statements that both have the semicolon flag.
                    statements.Add(new SQLFormatterStatement { Children = children, HasSemicolon = true });
                    continue;
                }
                // The inner call stops only at a boundary or by throwing, so reaching here without
                // Eof means a token sat where a statement had to end.
                if (Current.Type != SQLFormatterTokenType.Eof)
                    throw Error("semicolon or end of input");
                // A trailing statement without a semicolon is kept only if it has content. This
                // way input that ends in a delimiter does not gain an extra empty statement.
                if (children.Count > 0)
                    statements.Add(new SQLFormatterStatement { Children = children, HasSemicolon = false });
                return statements;
            }
        }

        /// <summary>
        /// Parses a sequence in two phases. First comes free-form SQL up to the first clause
        /// keyword, then only clauses until the boundary. `closingText` names the bracket that ends
        /// the sequence; it is null at statement level.
        /// </summary>
        private List<SQLFormatterNode> ParseExpressionsOrClauses(string closingText)
        {
            var nodes = new List<SQLFormatterNode>();
            // The prefix before the first clause, such as an expression written with no leading
            // keyword, is kept as plain free-form nodes.
            while (!IsExpressionsBoundary(closingText) && !IsClauseStart(Current.Type))
                nodes.Add(ParseFreeFormSQL());
            while (!IsExpressionsBoundary(closingText))
            {
                // Clause parsers stop at a boundary or at the next clause keyword. Some, such as
                // LIMIT, can also stop at a token that fits neither, and that case ends here as an
                // error.
                if (!IsClauseStart(Current.Type))
                    throw Error("SQL clause");
                nodes.Add(ParseClause(closingText));
            }
            return nodes;
        }

        /// <summary>
        /// Picks the clause parser from the token type. The cases match the four types that
        /// `IsClauseStart` accepts.
        /// </summary>
        private SQLFormatterNode ParseClause(string closingText)
        {
            switch (Current.Type)
            {
                case SQLFormatterTokenType.ReservedSelect:
                    return ParseSelectClause(closingText);
                case SQLFormatterTokenType.ReservedClause:
                    return ParseOrdinaryClause(closingText);
                case SQLFormatterTokenType.ReservedSetOperation:
                    return ParseSetOperation(closingText);
                case SQLFormatterTokenType.Limit:
                    return ParseLimitClause(closingText);
                default:
                    throw Error("SQL clause");
            }
        }

        /// <summary>
        /// A leading asterisk right after SELECT becomes an AllColumnsAsterisk node, and later
        /// asterisks become operator nodes. In "SELECT *, a * b" the first "*" is the column
        /// wildcard and the second is an Operator.
        /// </summary>
        private SQLFormatterNode ParseSelectClause(string closingText)
        {
            var name = KeywordNode(Consume(SQLFormatterTokenType.ReservedSelect));
            var children = new List<SQLFormatterNode>();
            // Only the position right after SELECT is checked for the wildcard. Everything after
            // it is ordinary free-form SQL.
            if (Current.Type == SQLFormatterTokenType.Asterisk)
            {
                Advance();
                children.Add(new SQLFormatterNode(SQLFormatterNodeKind.AllColumnsAsterisk));
                while (!IsFreeFormBoundary(closingText))
                    children.Add(ParseFreeFormSQL());
            }
            else if (!IsFreeFormBoundary(closingText))
            {
                // The first item is parsed asterisk-less because an asterisk was already ruled out
                // above. Tokens that cannot start free-form SQL at all are not parsed here.
                if (CanStartAsterisklessFreeForm(Current.Type))
                    children.Add(ParseAsterisklessFreeFormSQL());
                else
                    return new SQLFormatterNode(SQLFormatterNodeKind.Clause) { Name = name, Children = children };
                while (!IsFreeFormBoundary(closingText))
                    children.Add(ParseFreeFormSQL());
            }
            return new SQLFormatterNode(SQLFormatterNodeKind.Clause) { Name = name, Children = children };
        }

        /// <summary>
        /// A clause keyword followed by free-form SQL up to the next clause, the enclosing close
        /// bracket, a delimiter or the end of input.
        /// </summary>
        private SQLFormatterNode ParseOrdinaryClause(string closingText)
        {
            var name = KeywordNode(Consume(SQLFormatterTokenType.ReservedClause));
            var children = new List<SQLFormatterNode>();
            while (!IsFreeFormBoundary(closingText))
                children.Add(ParseFreeFormSQL());
            return new SQLFormatterNode(SQLFormatterNodeKind.Clause) { Name = name, Children = children };
        }

        /// <summary>
        /// Built like an ordinary clause, but tagged SetOperation so that the formatter can tell
        /// the two apart.
        /// </summary>
        private SQLFormatterNode ParseSetOperation(string closingText)
        {
            var name = KeywordNode(Consume(SQLFormatterTokenType.ReservedSetOperation));
            var children = new List<SQLFormatterNode>();
            while (!IsFreeFormBoundary(closingText))
                children.Add(ParseFreeFormSQL());
            return new SQLFormatterNode(SQLFormatterNodeKind.SetOperation) { Name = name, Children = children };
        }

        /// <summary>
        /// Handles "LIMIT count" and "LIMIT offset, count". Comments right after LIMIT trail the
        /// keyword node. The first expression chain stops at a comma so that the two forms can be
        /// told apart.
        /// </summary>
        private SQLFormatterNode ParseLimitClause(string closingText)
        {
            var keyword = KeywordNode(Consume(SQLFormatterTokenType.Limit)).AddingTrailingComments(ParseComments());
            var values = ParseExpressionChainWithTrailingComments(closingText, SQLFormatterTokenType.Comma);
            // With a comma, the first chain was the offset. For "LIMIT 10, 20", Offset is [10] and
            // Count is [20].
            if (Current.Type == SQLFormatterTokenType.Comma)
            {
                Advance();
                var count = new List<SQLFormatterNode>();
                // A comma must be followed by at least one item before the clause ends. "LIMIT
                // 10," followed by the end of input fails here.
                if (IsFreeFormBoundary(closingText))
                    throw Error("expression after LIMIT comma");
                while (!IsFreeFormBoundary(closingText))
                    count.Add(ParseFreeFormSQL());
                return new SQLFormatterNode(SQLFormatterNodeKind.LimitClause) { LimitKeyword = keyword, Count = count, Offset = values };
            }
            // Without a comma the single chain is the count, and Offset stays null. For "LIMIT
            // 20", Count is [20].
            return new SQLFormatterNode(SQLFormatterNodeKind.LimitClause) { LimitKeyword = keyword, Count = values, Offset = null };
        }

        /// <summary>
        /// One item of free-form SQL. A bare asterisk here counts as an operator, for example
        /// multiplication. Everything else goes to the asterisk-less form.
        /// </summary>
        private SQLFormatterNode ParseFreeFormSQL()
        {
            if (Current.Type == SQLFormatterTokenType.Asterisk)
                return new SQLFormatterNode(SQLFormatterNodeKind.Operator) { Text = TakeCurrent().Text };
            return ParseAsterisklessFreeFormSQL();
        }

        /// <summary>
        /// Accepts connective and CASE keywords, commas and comments as standalone nodes, in
        /// addition to expressions. Free-form lists are therefore flat sequences, and the formatter
        /// decides how to lay them out.
        /// </summary>
        private SQLFormatterNode ParseAsterisklessFreeFormSQL()
        {
            switch (Current.Type)
            {
                case SQLFormatterTokenType.And:
                case SQLFormatterTokenType.Or:
                case SQLFormatterTokenType.Xor:
                case SQLFormatterTokenType.When:
                case SQLFormatterTokenType.Then:
                case SQLFormatterTokenType.ElseKeyword:
                case SQLFormatterTokenType.End:
                    return KeywordNode(TakeCurrent());
                case SQLFormatterTokenType.Comma:
                    // The comma token's text is not stored, because a Comma node is enough to
                    // print it.
                    Advance();
                    return new SQLFormatterNode(SQLFormatterNodeKind.Comma);
                case SQLFormatterTokenType.LineComment:
                case SQLFormatterTokenType.BlockComment:
                case SQLFormatterTokenType.DisableComment:
                    return ParseComment();
                default:
                    return ParseAsterisklessAndlessExpression();
            }
        }

        /// <summary>
        /// One element of an expression chain. Boolean connectives stand alone as keyword nodes,
        /// and WHEN/THEN/ELSE/END are not accepted here, so chains inside CASE stop at them.
        /// </summary>
        private SQLFormatterNode ParseExpression()
        {
            switch (Current.Type)
            {
                case SQLFormatterTokenType.And:
                case SQLFormatterTokenType.Or:
                case SQLFormatterTokenType.Xor:
                    return KeywordNode(TakeCurrent());
                default:
                    return ParseAndlessExpression();
            }
        }

        /// <summary>
        /// An expression that cannot be a boolean connective. BETWEEN uses this so that its AND is
        /// left for it to consume.
        /// </summary>
        private SQLFormatterNode ParseAndlessExpression()
        {
            if (Current.Type == SQLFormatterTokenType.Asterisk)
                return new SQLFormatterNode(SQLFormatterNodeKind.Operator) { Text = TakeCurrent().Text };
            return ParseAsterisklessAndlessExpression();
        }

        /// <summary>
        /// Every nested descent passes through here, so the stack check here fires before deeply
        /// nested input can overflow the stack.
        /// </summary>
        private SQLFormatterNode ParseAsterisklessAndlessExpression()
        {
            // This complements `MaxNestingDepth`. It also covers recursion that does not pass
            // through `EnterNesting`, such as long BETWEEN chains.
            EnsureStack();
            switch (Current.Type)
            {
                case SQLFormatterTokenType.CaseKeyword:
                    return ParseCaseExpression();
                case SQLFormatterTokenType.Between:
                    return ParseBetweenPredicate();
                default:
                    return ParseAtomicExpression();
            }
        }

        /// <summary>
        /// Parses a base term and then any property accesses, building them left to right. "a.b.c"
        /// becomes PropertyAccess(PropertyAccess(a, b), c).
        /// </summary>
        private SQLFormatterNode ParseAtomicExpression()
        {
            var node = ParseAtomicBase();
            for (;;)
            {
                // The cursor is saved before the comments are read, so a failed lookahead can give
                // the comments back to the caller unparsed.
                int position = index;
                var opComments = ParseComments();
                if (Current.Type != SQLFormatterTokenType.PropertyAccessOperator)
                {
                    // Without a property-access operator, the comments just read belong to
                    // whatever follows, so the cursor is rewound.
                    index = position;
                    break;
                }
                string op = TakeCurrent().Text;
                var operandComments = ParseComments();
                if (!CanStartProperty(Current.Type))
                {
                    // The rewind also gives back the operator token, so an operator with no valid
                    // property after it stays in the stream for the caller.
                    index = position;
                    break;
                }
                var property = ParseProperty().AddingLeadingComments(operandComments);
                // Comments between the object and the operator trail the object. Comments after
                // the operator lead the property.
                node = new SQLFormatterNode(SQLFormatterNodeKind.PropertyAccess)
                {
                    Object = node.AddingTrailingComments(opComments),
                    OperatorText = op,
                    Property = property,
                };
            }
            return node;
        }

        /// <summary>
        /// Maps one token to a leaf node, or hands off to the parser for a construct that begins
        /// with that token. Any other token type cannot start an expression and raises an error.
        /// </summary>
        private SQLFormatterNode ParseAtomicBase()
        {
            switch (Current.Type)
            {
                case SQLFormatterTokenType.ReservedFunctionName:
                    return ParseFunctionCall();
                case SQLFormatterTokenType.ReservedParameterizedDataType:
                    return ParseParameterizedDataType();
                case SQLFormatterTokenType.ArrayIdentifier:
                case SQLFormatterTokenType.ArrayKeyword:
                    return ParseArraySubscript();
                case SQLFormatterTokenType.OpenParen:
                    return ParseParenthesis();
                case SQLFormatterTokenType.Operator:
                    return new SQLFormatterNode(SQLFormatterNodeKind.Operator) { Text = TakeCurrent().Text };
                case SQLFormatterTokenType.Identifier:
                    return new SQLFormatterNode(SQLFormatterNodeKind.Identifier) { Text = TakeCurrent().Text, Quoted = false };
                case SQLFormatterTokenType.Variable:
                // Variables are grouped with quoted identifiers and marked Quoted, unlike bare
                // identifiers.
                case SQLFormatterTokenType.QuotedIdentifier:
                    return new SQLFormatterNode(SQLFormatterNodeKind.Identifier) { Text = TakeCurrent().Text, Quoted = true };
                // Parameters keep the token's Key alongside its text. `ParseProperty` handles the
                // same five parameter types in the same way.
                case SQLFormatterTokenType.NumberedParameter:
                case SQLFormatterTokenType.NamedParameter:
                case SQLFormatterTokenType.QuotedParameter:
                case SQLFormatterTokenType.PositionalParameter:
                case SQLFormatterTokenType.CustomParameter:
                    var token = TakeCurrent();
                    return new SQLFormatterNode(SQLFormatterNodeKind.Parameter) { Key = token.Key, Text = token.Text };
                case SQLFormatterTokenType.Number:
                case SQLFormatterTokenType.String:
                    return new SQLFormatterNode(SQLFormatterNodeKind.Literal) { Text = TakeCurrent().Text };
                case SQLFormatterTokenType.ReservedDataType:
                case SQLFormatterTokenType.ReservedDataTypePhrase:
                    var t = TakeCurrent();
                    return new SQLFormatterNode(SQLFormatterNodeKind.DataType) { Text = t.Text, Raw = t.Raw };
                // Keyword tokens inside an expression, joins included, become keyword nodes rather
                // than clauses.
                case SQLFormatterTokenType.ReservedKeyword:
                case SQLFormatterTokenType.ReservedKeywordPhrase:
                case SQLFormatterTokenType.ReservedJoin:
                    return KeywordNode(TakeCurrent());
                default:
                    throw Error("SQL expression");
            }
        }

        /// <summary>
        /// The function name may be followed by comments, which trail the name. Then the next token
        /// must be an open parenthesis whose text is "(".
        /// </summary>
        private SQLFormatterNode ParseFunctionCall()
        {
            var name = KeywordNode(Consume(SQLFormatterTokenType.ReservedFunctionName)).AddingTrailingComments(ParseComments());
            // The text check is needed because the OpenParen token type also covers "{" and "[",
            // which cannot start an argument list.
            if (Current.Type != SQLFormatterTokenType.OpenParen || Current.Text != "(")
                throw Error("( after function name");
            return new SQLFormatterNode(SQLFormatterNodeKind.FunctionCall)
            {
                Name = name,
                Parenthesis = ParseParenthesis(),
            };
        }

        /// <summary>
        /// Works like a function call, but with a data-type node in front of the "(" parameter
        /// list. Comments between the two trail the type.
        /// </summary>
        private SQLFormatterNode ParseParameterizedDataType()
        {
            var token = Consume(SQLFormatterTokenType.ReservedParameterizedDataType);
            var type = new SQLFormatterNode(SQLFormatterNodeKind.DataType)
            {
                Text = token.Text,
                Raw = token.Raw,
            }.AddingTrailingComments(ParseComments());
            if (Current.Type != SQLFormatterTokenType.OpenParen || Current.Text != "(")
                throw Error("( after data type");
            return new SQLFormatterNode(SQLFormatterNodeKind.ParameterizedDataType)
            {
                DataType = type,
                Parenthesis = ParseParenthesis(),
            };
        }

        /// <summary>
        /// The head is either the array keyword or a plain identifier, and it must be followed by a
        /// "[" bracket. Comments before the bracket trail the head.
        /// </summary>
        private SQLFormatterNode ParseArraySubscript()
        {
            var token = TakeCurrent();
            SQLFormatterNode expression;
            if (token.Type == SQLFormatterTokenType.ArrayKeyword)
            {
                expression = KeywordNode(token);
            }
            else
            {
                expression = new SQLFormatterNode(SQLFormatterNodeKind.Identifier)
                {
                    Quoted = false,
                    Text = token.Text,
                };
            }
            expression = expression.AddingTrailingComments(ParseComments());
            // "[" is required here, so an array identifier followed by "(" is an error rather than
            // a call.
            if (Current.Type != SQLFormatterTokenType.OpenParen || Current.Text != "[")
                throw Error("[ after array expression");
            return new SQLFormatterNode(SQLFormatterNodeKind.ArraySubscript)
            {
                Array = expression,
                Parenthesis = ParseParenthesis(),
            };
        }

        /// <summary>
        /// Parses the part to the right of a property-access operator. Only the types listed in
        /// `CanStartProperty` reach here; the default case covers other callers.
        /// </summary>
        private SQLFormatterNode ParseProperty()
        {
            switch (Current.Type)
            {
                case SQLFormatterTokenType.Identifier:
                    return new SQLFormatterNode(SQLFormatterNodeKind.Identifier) { Quoted = false, Text = TakeCurrent().Text };
                case SQLFormatterTokenType.Variable:
                case SQLFormatterTokenType.QuotedIdentifier:
                    return new SQLFormatterNode(SQLFormatterNodeKind.Identifier) { Quoted = true, Text = TakeCurrent().Text };
                case SQLFormatterTokenType.ArrayIdentifier:
                case SQLFormatterTokenType.ArrayKeyword:
                    return ParseArraySubscript();
                // "t.*" yields an AllColumnsAsterisk property rather than an operator.
                case SQLFormatterTokenType.Asterisk:
                    Advance();
                    return new SQLFormatterNode(SQLFormatterNodeKind.AllColumnsAsterisk);
                case SQLFormatterTokenType.NumberedParameter:
                case SQLFormatterTokenType.NamedParameter:
                case SQLFormatterTokenType.QuotedParameter:
                case SQLFormatterTokenType.PositionalParameter:
                case SQLFormatterTokenType.CustomParameter:
                    var token = TakeCurrent();
                    return new SQLFormatterNode(SQLFormatterNodeKind.Parameter) { Key = token.Key, Text = token.Text };
                default:
                    throw Error("property name");
            }
        }

        /// <summary>
        /// Parses a bracketed group and checks that it closes with the partner of its opening
        /// bracket: "(" with ")", "{" with "}", "[" with "]". The group counts toward the nesting
        /// limit.
        /// </summary>
        private SQLFormatterNode ParseParenthesis()
        {
            // This runs before the try, so the `finally` below undoes the increment only if
            // `EnterNesting` returned normally.
            EnterNesting();
            try
            {
                string open = Consume(SQLFormatterTokenType.OpenParen).Text;
                string close;
                switch (open)
                {
                    case "(": close = ")"; break;
                    case "{": close = "}"; break;
                    case "[": close = "]"; break;
                    default: throw Error("known opening parenthesis");
                }
                List<SQLFormatterNode> children;
                // Only round parentheses may contain clauses, which allows subqueries such as
                // "(SELECT ...)". Braces and square brackets hold only free-form SQL, so a clause
                // keyword inside them fails in `ParseAtomicBase`.
                if (open == "(")
                {
                    children = ParseExpressionsOrClauses(close);
                }
                else
                {
                    // The loop stops at the matching close bracket, a delimiter or the end of
                    // input. The check below tells these apart.
                    children = new List<SQLFormatterNode>();
                    while (!IsExpressionsBoundary(close))
                        children.Add(ParseFreeFormSQL());
                }
                // A delimiter, the end of input or a different closing bracket here gives an error
                // such as "Expected ), found end of input".
                if (Current.Type != SQLFormatterTokenType.CloseParen || Current.Text != close)
                    throw Error(close);
                Advance();
                return new SQLFormatterNode(SQLFormatterNodeKind.Parenthesis)
                {
                    Children = children,
                    OpenParen = open,
                    CloseParen = close,
                };
            }
            finally
            {
                // Decrements on success and on exceptions alike, so an error deep inside a group
                // does not leave the counter raised for the enclosing frames.
                nestingDepth--;
            }
        }

        /// <summary>
        /// Parses "BETWEEN low AND high". The low side may have several terms but no boolean
        /// connective, so the first AND ends it. The high side is a single term. For "BETWEEN 1 AND
        /// 10", Expression1 is [1] and Expression2 is [10].
        /// </summary>
        private SQLFormatterNode ParseBetweenPredicate()
        {
            var between = KeywordNode(Consume(SQLFormatterTokenType.Between));
            var leading = ParseComments();
            // This chain stops before AND because AND cannot start an AND-less expression.
            var expression1 = ParseAndlessExpressionChain();
            // Comments right after BETWEEN lead the first term of the low side. Comments before
            // AND trail its last term.
            expression1 = AddCommentsToArray(expression1, leading, ParseComments());
            // Any token other than AND after the low side, such as a clause keyword or a close
            // bracket, is an error.
            if (Current.Type != SQLFormatterTokenType.And)
                throw Error("AND in BETWEEN expression");
            var and = KeywordNode(TakeCurrent());
            var commentsBeforeExpression2 = ParseComments();
            // Only one term is read after AND, so in "BETWEEN 1 AND 10 + 1" the "+ 1" remains for
            // the enclosing free-form list.
            var expression2 = ParseAndlessExpression().AddingLeadingComments(commentsBeforeExpression2);
            return new SQLFormatterNode(SQLFormatterNodeKind.BetweenPredicate)
            {
                BetweenKeyword = between,
                Expression1 = expression1,
                AndKeyword = and,
                Expression2 = new List<SQLFormatterNode> { expression2 },
            };
        }

        /// <summary>
        /// Reads one or more AND-less expressions in a row. Comments between them lead the next
        /// expression.
        /// </summary>
        private List<SQLFormatterNode> ParseAndlessExpressionChain()
        {
            var chain = new List<SQLFormatterNode> { ParseAndlessExpression() };
            for (;;)
            {
                int position = index;
                var comments = ParseComments();
                // The cursor is rewound so that comments before the stopping token stay unread.
                // `ParseBetweenPredicate` then attaches them itself.
                if (!CanStartAndlessExpression(Current.Type))
                {
                    index = position;
                    return chain;
                }
                chain.Add(ParseAndlessExpression().AddingLeadingComments(comments));
            }
        }

        /// <summary>
        /// Parses "CASE [operand] WHEN ... THEN ... [ELSE ...] END". The operand list may be empty
        /// (searched CASE). WHEN and ELSE branches are accepted in any order and number, and END is
        /// required.
        /// </summary>
        private SQLFormatterNode ParseCaseExpression()
        {
            EnterNesting();
            try
            {
                var caseKeyword = KeywordNode(Consume(SQLFormatterTokenType.CaseKeyword)).AddingTrailingComments(ParseComments());
                var expression = new List<SQLFormatterNode>();
                // WHEN is not among the types that can start an expression, so this loop ends at
                // the first branch.
                while (CanStartExpression(Current.Type))
                    expression.Add(ParseExpressionWithTrailingComments());
                var clauses = new List<SQLFormatterNode>();
                // The loop accepts branches after ELSE and more than one ELSE branch, and keeps
                // them in input order.
                while (Current.Type == SQLFormatterTokenType.When || Current.Type == SQLFormatterTokenType.ElseKeyword)
                {
                    clauses.Add(Current.Type == SQLFormatterTokenType.When ? ParseCaseWhen() : ParseCaseElse());
                }
                // A missing END, for example at the end of input or at a clause keyword, fails
                // here.
                if (Current.Type != SQLFormatterTokenType.End)
                    throw Error("END for CASE expression");
                var endKeyword = KeywordNode(TakeCurrent());
                return new SQLFormatterNode(SQLFormatterNodeKind.CaseExpression)
                {
                    CaseKeyword = caseKeyword,
                    Expression = expression,
                    Clauses = clauses,
                    EndKeyword = endKeyword,
                };
            }
            finally
            {
                nestingDepth--;
            }
        }

        /// <summary>
        /// The condition runs until THEN, and the result runs until the next WHEN, ELSE or END.
        /// Each part needs at least one expression, and comments after the WHEN and THEN keywords
        /// trail those keywords.
        /// </summary>
        private SQLFormatterNode ParseCaseWhen()
        {
            var when = KeywordNode(Consume(SQLFormatterTokenType.When)).AddingTrailingComments(ParseComments());
            // A null closing text means that this chain ignores close brackets. It stops at them
            // only because they cannot start an expression.
            var condition = ParseExpressionChainWithTrailingComments(null, SQLFormatterTokenType.Then);
            if (Current.Type != SQLFormatterTokenType.Then)
                throw Error("THEN in CASE expression");
            var then = KeywordNode(TakeCurrent()).AddingTrailingComments(ParseComments());
            // After the result, the loop in `ParseCaseExpression` checks which branch keyword
            // comes next.
            var result = ParseExpressionChainWithTrailingComments(null,
                SQLFormatterTokenType.When, SQLFormatterTokenType.ElseKeyword, SQLFormatterTokenType.End);
            return new SQLFormatterNode(SQLFormatterNodeKind.CaseWhen)
            {
                WhenKeyword = when,
                Condition = condition,
                ThenKeyword = then,
                Result = result,
            };
        }

        /// <summary>
        /// The ELSE result runs until END, or until a token that cannot start an expression.
        /// Whether END follows is checked by the caller.
        /// </summary>
        private SQLFormatterNode ParseCaseElse()
        {
            var elseKeyword = KeywordNode(Consume(SQLFormatterTokenType.ElseKeyword)).AddingTrailingComments(ParseComments());
            var result = ParseExpressionChainWithTrailingComments(null, SQLFormatterTokenType.End);
            return new SQLFormatterNode(SQLFormatterNodeKind.CaseElse)
            {
                ElseKeyword = elseKeyword,
                Result = result,
            };
        }

        /// <summary>
        /// Collects expressions, each with its trailing comments, until a stop type, the named
        /// close bracket, a delimiter or end of input, or a token that cannot start an expression.
        /// It throws if nothing was read.
        /// </summary>
        private List<SQLFormatterNode> ParseExpressionChainWithTrailingComments(
            string closingText, params SQLFormatterTokenType[] stopTypes)
        {
            var expressions = new List<SQLFormatterNode>();
            // `Array.IndexOf` returns -1 when the current type is not in `stopTypes`. An empty
            // `stopTypes` therefore stops nothing here.
            while (Array.IndexOf(stopTypes, Current.Type) < 0
                && !IsExpressionsBoundary(closingText)
                && CanStartExpression(Current.Type))
            {
                expressions.Add(ParseExpressionWithTrailingComments());
            }
            // An empty result means the construct had no expression at all, for example "THEN END"
            // or "LIMIT ;".
            if (expressions.Count == 0)
                throw Error("SQL expression");
            return expressions;
        }

        /// <summary>
        /// Any comments after the expression trail it, so that no comment is lost between chain
        /// elements.
        /// </summary>
        private SQLFormatterNode ParseExpressionWithTrailingComments()
        {
            return ParseExpression().AddingTrailingComments(ParseComments());
        }

        /// <summary>
        /// Reads zero or more consecutive comment tokens. It returns an empty list, not null, when
        /// there are none, and the `Adding...Comments` helpers treat that as a no-op.
        /// </summary>
        private List<SQLFormatterNode> ParseComments()
        {
            var comments = new List<SQLFormatterNode>();
            while (IsComment(Current.Type))
                comments.Add(ParseComment());
            return comments;
        }

        /// <summary>
        /// Only the three comment token types reach here, because callers check `IsComment` first
        /// or switch on those types.
        /// </summary>
        private SQLFormatterNode ParseComment()
        {
            var token = TakeCurrent();
            SQLFormatterCommentKind kind;
            switch (token.Type)
            {
                case SQLFormatterTokenType.LineComment: kind = SQLFormatterCommentKind.Line; break;
                case SQLFormatterTokenType.BlockComment: kind = SQLFormatterCommentKind.Block; break;
                // The default stands for the third comment type, DisableComment, because only
                // comment tokens arrive here.
                default: kind = SQLFormatterCommentKind.DisableComment; break;
            }
            return new SQLFormatterNode(SQLFormatterNodeKind.Comment)
            {
                CommentKind = kind,
                Text = token.Text,
                PrecedingWhitespace = token.PrecedingWhitespace ?? "",
            };
        }

        /// <summary>
        /// Increments first and then checks, so depth 500 is allowed and the 501st open level
        /// throws. A throw leaves the counter raised, which only the `finally` blocks of enclosing
        /// frames lower.
        /// </summary>
        private void EnterNesting()
        {
            nestingDepth++;
            if (nestingDepth > MaxNestingDepth)
                throw SQLFormatterException.Parse("Parse error: expression nesting exceeds " + MaxNestingDepth + " levels.");
        }

        /// <summary>
        /// Turns the runtime's insufficient-stack signal into the same parse exception type that
        /// every other parse failure uses, so callers handle one exception type.
        /// </summary>
        internal static void EnsureStack()
        {
            try
            {
                RuntimeHelpers.EnsureSufficientExecutionStack();
            }
            catch (InsufficientExecutionStackException)
            {
                throw SQLFormatterException.Parse("Parse error: expression nesting exceeds the available stack.");
            }
        }

        /// <summary>
        /// Keeps the token type, text and raw form of a keyword token in one node of kind Keyword.
        /// </summary>
        private static SQLFormatterNode KeywordNode(SQLFormatterToken token)
        {
            return new SQLFormatterNode(SQLFormatterNodeKind.Keyword)
            {
                Keyword = new SQLFormatterKeyword { TokenType = token.Type, Text = token.Text, Raw = token.Raw },
            };
        }

        /// <summary>
        /// Returns a new list where the first node has `leading` and the last has `trailing`. The
        /// input list is left unchanged, and an empty list comes back as is.
        /// </summary>
        private static List<SQLFormatterNode> AddCommentsToArray(
            List<SQLFormatterNode> nodes, List<SQLFormatterNode> leading, List<SQLFormatterNode> trailing)
        {
            if (nodes.Count == 0)
                return nodes;
            // The list is copied so that the caller's list, and the nodes in it, keep their
            // original comments.
            var adjusted = new List<SQLFormatterNode>(nodes);
            adjusted[0] = adjusted[0].AddingLeadingComments(leading);
            // With a single node, the first and last index are the same. The node is then cloned
            // twice, and the second clone keeps the leading comments set by the first.
            adjusted[adjusted.Count - 1] = adjusted[adjusted.Count - 1].AddingTrailingComments(trailing);
            return adjusted;
        }

        /// <summary>
        /// True for the connectives AND, OR and XOR and for anything that can start an AND-less
        /// expression. WHEN, THEN, ELSE, END and commas are excluded, which is how expression
        /// chains stop at them.
        /// </summary>
        private static bool CanStartExpression(SQLFormatterTokenType type)
        {
            switch (type)
            {
                case SQLFormatterTokenType.And:
                case SQLFormatterTokenType.Or:
                case SQLFormatterTokenType.Xor:
                    return true;
                default:
                    return CanStartAndlessExpression(type);
            }
        }

        /// <summary>
        /// Adds the asterisk, which `ParseAndlessExpression` turns into an operator node, to the
        /// asterisk-less starters.
        /// </summary>
        private static bool CanStartAndlessExpression(SQLFormatterTokenType type)
        {
            return type == SQLFormatterTokenType.Asterisk || CanStartAsterisklessAndlessExpression(type);
        }

        /// <summary>
        /// Must stay in step with `ParseAsterisklessAndlessExpression` and `ParseAtomicBase`. A
        /// type listed here but missing there would pass the check and then throw "SQL expression".
        /// </summary>
        private static bool CanStartAsterisklessAndlessExpression(SQLFormatterTokenType type)
        {
            switch (type)
            {
                case SQLFormatterTokenType.Identifier:
                case SQLFormatterTokenType.QuotedIdentifier:
                case SQLFormatterTokenType.Variable:
                case SQLFormatterTokenType.ReservedDataType:
                case SQLFormatterTokenType.ReservedParameterizedDataType:
                case SQLFormatterTokenType.ReservedKeyword:
                case SQLFormatterTokenType.ReservedKeywordPhrase:
                case SQLFormatterTokenType.ReservedFunctionName:
                case SQLFormatterTokenType.ReservedDataTypePhrase:
                case SQLFormatterTokenType.ReservedJoin:
                case SQLFormatterTokenType.ArrayIdentifier:
                case SQLFormatterTokenType.ArrayKeyword:
                case SQLFormatterTokenType.CaseKeyword:
                case SQLFormatterTokenType.Between:
                case SQLFormatterTokenType.Operator:
                case SQLFormatterTokenType.OpenParen:
                case SQLFormatterTokenType.Number:
                case SQLFormatterTokenType.String:
                case SQLFormatterTokenType.NumberedParameter:
                case SQLFormatterTokenType.NamedParameter:
                case SQLFormatterTokenType.QuotedParameter:
                case SQLFormatterTokenType.PositionalParameter:
                case SQLFormatterTokenType.CustomParameter:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Matches the cases of `ParseAsterisklessFreeFormSQL`: keywords, comma and comments, plus
        /// every asterisk-less expression starter. SELECT uses it to avoid parsing a token that
        /// cannot begin its list.
        /// </summary>
        private static bool CanStartAsterisklessFreeForm(SQLFormatterTokenType type)
        {
            switch (type)
            {
                case SQLFormatterTokenType.And:
                case SQLFormatterTokenType.Or:
                case SQLFormatterTokenType.Xor:
                case SQLFormatterTokenType.When:
                case SQLFormatterTokenType.Then:
                case SQLFormatterTokenType.ElseKeyword:
                case SQLFormatterTokenType.End:
                case SQLFormatterTokenType.Comma:
                case SQLFormatterTokenType.LineComment:
                case SQLFormatterTokenType.BlockComment:
                case SQLFormatterTokenType.DisableComment:
                    return true;
                default:
                    return CanStartAsterisklessAndlessExpression(type);
            }
        }

        /// <summary>
        /// Matches the cases of `ParseProperty`. `ParseAtomicExpression` uses it to decide whether
        /// an access operator really starts a property access before consuming anything
        /// permanently.
        /// </summary>
        private static bool CanStartProperty(SQLFormatterTokenType type)
        {
            switch (type)
            {
                case SQLFormatterTokenType.Identifier:
                case SQLFormatterTokenType.QuotedIdentifier:
                case SQLFormatterTokenType.Variable:
                case SQLFormatterTokenType.ArrayIdentifier:
                case SQLFormatterTokenType.ArrayKeyword:
                case SQLFormatterTokenType.Asterisk:
                case SQLFormatterTokenType.NamedParameter:
                case SQLFormatterTokenType.QuotedParameter:
                case SQLFormatterTokenType.NumberedParameter:
                case SQLFormatterTokenType.PositionalParameter:
                case SQLFormatterTokenType.CustomParameter:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The four token types that begin a clause. These end every free-form list and switch
        /// `ParseExpressionsOrClauses` into its clause phase.
        /// </summary>
        private static bool IsClauseStart(SQLFormatterTokenType type)
        {
            return type == SQLFormatterTokenType.Limit
                || type == SQLFormatterTokenType.ReservedSelect
                || type == SQLFormatterTokenType.ReservedClause
                || type == SQLFormatterTokenType.ReservedSetOperation;
        }

        /// <summary>
        /// Free-form lists also stop before the next clause keyword, so that the keyword starts a
        /// sibling clause rather than being read as content.
        /// </summary>
        private bool IsFreeFormBoundary(string closingText)
        {
            return IsExpressionsBoundary(closingText) || IsClauseStart(Current.Type);
        }

        /// <summary>
        /// The end of input and a delimiter always end a sequence. A close bracket ends it only
        /// when its text matches the bracket that is open.
        /// </summary>
        private bool IsExpressionsBoundary(string closingText)
        {
            return Current.Type == SQLFormatterTokenType.Eof
                || Current.Type == SQLFormatterTokenType.Delimiter
                || (closingText != null && Current.Type == SQLFormatterTokenType.CloseParen && Current.Text == closingText);
        }

        /// <summary>
        /// The three comment token types. Comments are otherwise invisible to the lookahead
        /// predicates, which is why callers read them explicitly before checking a type.
        /// </summary>
        private static bool IsComment(SQLFormatterTokenType type)
        {
            return type == SQLFormatterTokenType.LineComment
                || type == SQLFormatterTokenType.BlockComment
                || type == SQLFormatterTokenType.DisableComment;
        }

        /// <summary>
        /// The token at the cursor. If the list is empty, an Eof token placed at the end of the
        /// input text stands in.
        /// </summary>
        private SQLFormatterToken Current
        {
            get
            {
                // `Advance` keeps `index` below `tokens.Count` whenever the list is non-empty, so
                // only an empty list reaches the synthesized Eof.
                return index < tokens.Count ? tokens[index] : SQLFormatterToken.Eof(input.Length);
            }
        }

        /// <summary>
        /// Takes the current token if it has the required type. Otherwise it reports the type's
        /// enum name with its first letter lowercased, so ReservedSelect appears as
        /// "reservedSelect".
        /// </summary>
        private SQLFormatterToken Consume(SQLFormatterTokenType type)
        {
            if (Current.Type != type)
            {
                var name = type.ToString();
                throw Error(char.ToLowerInvariant(name[0]) + name.Substring(1));
            }
            return TakeCurrent();
        }

        /// <summary>
        /// Returns the current token and moves past it.
        /// </summary>
        private SQLFormatterToken TakeCurrent()
        {
            var token = Current;
            Advance();
            return token;
        }

        /// <summary>
        /// Stops on the last token, so once the cursor reaches the end, every later read sees that
        /// same token.
        /// </summary>
        private void Advance()
        {
            if (index < tokens.Count - 1)
                index++;
        }

        /// <summary>
        /// Builds, but does not throw, a parse exception naming what was expected and what was
        /// found. Callers write `throw Error(...)`.
        /// </summary>
        private SQLFormatterException Error(string expected)
        {
            var token = Current;
            // The token start is clamped into [0, input.Length] so that the scan below stays
            // inside the string.
            int position = Math.Min(Math.Max(token.Start, 0), input.Length);
            int line = 1;
            int column = 1;
            for (int i = 0; i < position; i++)
            {
                if (input[i] == '\n')
                {
                    line++;
                    column = 1;
                }
                else
                {
                    column++;
                }
            }
            string found;
            // Eof has no useful raw text, so it is described in words. Other tokens show their raw
            // text in double quotes.
            if (token.Type == SQLFormatterTokenType.Eof)
            {
                found = "end of input";
            }
            else
            {
                found = "\"" + token.Raw + "\"";
            }
            return SQLFormatterException.Parse("Parse error: Expected " + expected + ", found " + found + " at line " + line + " column " + column + ".");
        }
    }
}
