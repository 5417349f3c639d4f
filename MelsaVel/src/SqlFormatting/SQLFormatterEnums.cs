namespace MelsaVel.Source.SqlFormatting;

/// <summary>
/// The kinds of token the formatter's tokenizer gives and its parser reads.
/// </summary>
internal enum SQLFormatterTokenType
{
    QuotedIdentifier,
    Identifier,
    String,
    Variable,
    ReservedDataType,
    ReservedParameterizedDataType,
    ReservedKeyword,
    ReservedFunctionName,
    ReservedKeywordPhrase,
    ReservedDataTypePhrase,
    ReservedSetOperation,
    ReservedClause,
    ReservedSelect,
    ReservedJoin,
    ArrayIdentifier,
    ArrayKeyword,
    CaseKeyword,
    End,
    When,
    ElseKeyword,
    Then,
    Limit,
    Between,
    And,
    Or,
    Xor,
    Operator,
    Comma,
    Asterisk,
    PropertyAccessOperator,
    OpenParen,
    CloseParen,
    LineComment,
    BlockComment,
    DisableComment,
    Number,
    NamedParameter,
    QuotedParameter,
    NumberedParameter,
    PositionalParameter,
    CustomParameter,
    Delimiter,
    Eof
}

/// <summary>
/// How keywords, identifiers, data types and function names are cased.
/// </summary>
public enum SQLFormatterCase
{
    Preserve,
    Upper,
    Lower
}

/// <summary>
/// Standard indents clause bodies on their own lines; the tabular styles pad clause keywords to a
/// column and keep the body beside them, the keyword on the left or right of its column.
/// </summary>
public enum SQLFormatterIndentStyle
{
    Standard,
    TabularLeft,
    TabularRight
}

/// <summary>
/// Whether AND/OR/XOR start a new line (Before) or end the line (After).
/// </summary>
public enum SQLFormatterLogicalOperatorNewline
{
    Before,
    After
}

/// <summary>
/// The dialects the formatter knows. Tsql and Transactsql name the same dialect.
/// </summary>
public enum SQLFormatterLanguage
{
    Sql,
    Bigquery,
    Clickhouse,
    Duckdb,
    Mariadb,
    Mysql,
    Plsql,
    Postgresql,
    Redshift,
    Snowflake,
    Sqlite,
    Transactsql,
    Tsql,
    Vertica
}

public enum SQLFormatterErrorKind
{
    UnsupportedDialect,
    InvalidConfiguration,
    Tokenization,
    Parse,
    InternalFailure
}

internal enum SQLFormatterCommentKind
{
    Line,
    Block,
    DisableComment
}

internal enum SQLFormatterNodeKind
{
    Clause,
    SetOperation,
    LimitClause,
    FunctionCall,
    ParameterizedDataType,
    ArraySubscript,
    PropertyAccess,
    Parenthesis,
    BetweenPredicate,
    CaseExpression,
    CaseWhen,
    CaseElse,
    AllColumnsAsterisk,
    Literal,
    Identifier,
    Keyword,
    DataType,
    Parameter,
    Operator,
    Comma,
    Comment
}

/// <summary>
/// The dialect-specific pass the tokenizer runs over its tokens; named in the dialect data.
/// </summary>
internal enum SQLFormatterPostProcessor
{
    Bigquery,
    MariaDBLike,
    Plsql,
    Spark,
    Clickhouse
}
