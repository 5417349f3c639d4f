namespace MelsaVel.Source.Tokenizers;

/// <summary>
/// The SQL flavour SQLTokenLexer reads: which quotes, dollar tags and variables it knows.
/// </summary>
public enum SQLLexerDialect
{
  MySQL,
  PostgreSQL,
  SQLite,
  SQLServer,
  Snowflake,
  DuckDB,
  Athena
}

/// <summary>
/// The kind of a SQLTokenLexer token. The lexer gives no Whitespace or Comment tokens; readers
/// of token lists still pass over them.
/// </summary>
public enum SQLTokenKind
{
  Whitespace,
  Comment,
  Word,
  ReservedWord,
  Function,
  Numeric,
  Variable,
  SingleQuoted,
  DoubleQuoted,
  BacktickQuoted,
  BracketQuoted,
  Other
}

/// <summary>
/// A token of SQLTokenLexer: its kind and where it stands in the text.
/// </summary>
public readonly struct SQLToken
{
  public SQLToken(SQLTokenKind kind, int start, int length)
  {
    Kind = kind;
    Start = start;
    Length = length;
  }

  public SQLTokenKind Kind { get; }

  public int Start { get; }

  public int Length { get; }
}
