/*
 * Splits SQL text into a flat list of tokens, each a kind plus a start offset and a length into
 * the original string. Dialect flags decide which quoting, comment, variable and dollar syntaxes
 * apply. Tokenize walks the text once with one index and dispatches on the current character to
 * helpers that return an end position or a length, where zero means no match. Whitespace and
 * comments are skipped and produce no token. Every token passes through Add, which for PostgreSQL
 * sets afterBodyKeyword. That lets a dollar tag right after AS or DO open a function body whose
 * tag stays in dollarTerminator across iterations until the same tag appears again.
 */
using System.Collections.Generic;

namespace MelsaVel.Source.Tokenizers;

public static class SQLTokenLexer
{
  /// <summary>
  /// Tokens come out in text order and never overlap; empty text yields an empty list.
  /// </summary>
  public static List<SQLToken> Tokenize(string text, SQLLexerDialect dialect)
  {
    List<SQLToken> tokens = new List<SQLToken>();
    bool isMySQL = dialect == SQLLexerDialect.MySQL;
    bool isPostgreSQL = dialect == SQLLexerDialect.PostgreSQL;
    // PostgreSQL, Snowflake and DuckDB get dollar-tag handling; only Snowflake and DuckDB also let
    // '$' continue a word inside WordLength.
    bool dollarInWords = isPostgreSQL || dialect == SQLLexerDialect.Snowflake || dialect == SQLLexerDialect.DuckDB;
    bool dollarSnippetAllowed = dialect == SQLLexerDialect.Snowflake || dialect == SQLLexerDialect.DuckDB;
    // Tag of the currently open PostgreSQL body, such as "$fn$"; null while no body is open.
    string? dollarTerminator = null;
    // True only when the last token added was the word AS or DO under PostgreSQL.
    bool afterBodyKeyword = false;
    int length = text.Length;
    int i = 0;
    while (i < length)
    {
      int tokenStart = i;
      char ch = text[i];
      if (IsSpace(ch))
      {
        while (i < length && IsSpace(text[i]))
        {
          i++;
        }

        continue;
      }

      SQLTokenKind kind;
      // A snippet opener such as "${1:" becomes one Other token. Its body is skipped without
      // tokens; an escaped "\}" becomes its own 2-character Other token; the first bare "}" is
      // emitted and ends the snippet. With no "}" the rest of the text is skipped.
      if (ch == '$')
      {
        int snippetStart = SnippetStartLength(text, i);
        if (snippetStart > 0)
        {
          Add(tokens, SQLTokenKind.Other, tokenStart, snippetStart, isPostgreSQL, text, ref afterBodyKeyword);
          i += snippetStart;
          while (i < length)
          {
            if (text[i] == '\\' && i + 1 < length && text[i + 1] == '}')
            {
              Add(tokens, SQLTokenKind.Other, i, 2, isPostgreSQL, text, ref afterBodyKeyword);
              i += 2;
              continue;
            }

            if (text[i] == '}')
            {
              Add(tokens, SQLTokenKind.Other, i, 1, isPostgreSQL, text, ref afterBodyKeyword);
              i++;
              break;
            }

            i++;
          }

          continue;
        }
      }

      // MySQL ends quotes with backslash escapes, other dialects with doubled quotes; an
      // unterminated quote runs to the end of the text.
      if (ch == '"')
      {
        i = isMySQL ? EscapedQuoteEnd(text, i, '"') : DoubledQuoteEnd(text, i, '"');
        kind = SQLTokenKind.DoubleQuoted;
      }
      else if (ch == '\'')
      {
        i = isMySQL ? EscapedQuoteEnd(text, i, '\'') : DoubledQuoteEnd(text, i, '\'');
        kind = SQLTokenKind.SingleQuoted;
      }
      else if (ch == '`' && isMySQL)
      {
        i = DoubledQuoteEnd(text, i, '`');
        kind = SQLTokenKind.BacktickQuoted;
      }
      else if (ch == '[' && dialect == SQLLexerDialect.SQLServer)
      {
        // The first ']' ends the identifier; with none, the token runs to the end.
        int closingBracket = text.IndexOf(']', i + 1);
        i = closingBracket < 0 ? length : closingBracket + 1;
        kind = SQLTokenKind.BracketQuoted;
      }
      else if (ch == '/' && i + 1 < length && text[i + 1] == '*')
      {
        int commentEnd = text.IndexOf("*/", i + 2, System.StringComparison.Ordinal);
        i = commentEnd < 0 ? length : commentEnd + 2;
        continue;
      }
      else
      {
        if (isMySQL && (ch == 'd' || ch == 'D'))
        {
          // MySQL "DELIMITER" plus its trailing whitespace becomes one Function token; the
          // delimiter string after it is tokenized by the normal rules.
          int delimiterWhitespace = DelimiterLength(text, i);
          if (delimiterWhitespace > 0)
          {
            i += delimiterWhitespace;
            kind = SQLTokenKind.Function;
            {
              Add(tokens, kind, tokenStart, i - tokenStart, isPostgreSQL, text, ref afterBodyKeyword);
              continue;
            }
          }
        }

        if (isMySQL && ch == '#')
        {
          i = LineCommentEnd(text, i + 1);
          continue;
        }

        // Under MySQL "--" starts a comment only when followed by a space, tab or line break;
        // otherwise it falls through and is handled as an operator or number.
        if (ch == '-' && i + 1 < length && text[i + 1] == '-'
            && (!isMySQL || (i + 2 < length
                             && (text[i + 2] == ' ' || text[i + 2] == '\t' || text[i + 2] == '\n' || text[i + 2] == '\r'))))
        {
          // Here the comment is empty, so only the "--" and the single line-break character are
          // skipped.
          if (isMySQL && (text[i + 2] == '\n' || text[i + 2] == '\r'))
          {
            i += 3;
            continue;
          }

          i = LineCommentEnd(text, i + 2);
          continue;
        }

        // PostgreSQL E'...' strings: the E becomes a 1-character Word token, then the quoted part
        // becomes a SingleQuoted token that accepts both backslash escapes and doubled quotes.
        if (isPostgreSQL && (ch == 'E' || ch == 'e') && i + 1 < length && text[i + 1] == '\'')
        {
          Add(tokens, SQLTokenKind.Word, tokenStart, 1, isPostgreSQL, text, ref afterBodyKeyword);
          tokenStart = i + 1;
          i = EscapedQuoteEnd(text, tokenStart, '\'', true);
          kind = SQLTokenKind.SingleQuoted;
          {
            Add(tokens, kind, tokenStart, i - tokenStart, isPostgreSQL, text, ref afterBodyKeyword);
            continue;
          }
        }

        if (ch == '$' && dollarInWords)
        {
          // Example "AS $fn$ ... $fn$" under PostgreSQL: the first $fn$ follows AS, so it becomes
          // a Function token and is stored. The body is tokenized normally, and the second $fn$
          // matches and clears the stored tag. Any other tag, including a different tag inside an
          // open body, starts a dollar-quoted string running to the next copy of the same tag and
          // is emitted as SingleQuoted.
          int tagLength = DollarTagLength(text, i, dialect);
          if (tagLength > 0)
          {
            string tag = text.Substring(i, tagLength);
            i += tagLength;
            if (isPostgreSQL && dollarTerminator != null && tag == dollarTerminator)
            {
              dollarTerminator = null;
              kind = SQLTokenKind.Function;
            }
            else if (isPostgreSQL && dollarTerminator == null && afterBodyKeyword && tagLength < 256)
            {
              dollarTerminator = tag;
              kind = SQLTokenKind.Function;
            }
            else if (tagLength < 256)
            {
              int terminator = text.IndexOf(tag, i, System.StringComparison.Ordinal);
              i = terminator < 0 ? length : terminator + tagLength;
              kind = SQLTokenKind.SingleQuoted;
            }
            else
            {
              kind = SQLTokenKind.Other;
            }

            {
              Add(tokens, kind, tokenStart, i - tokenStart, isPostgreSQL, text, ref afterBodyKeyword);
              continue;
            }
          }
        }

        if (ch == '$' && dialect == SQLLexerDialect.Athena)
        {
          // Athena "$name$" forms become Function tokens; the name may hold letters, digits, '.'
          // and '@', and "$$" also matches.
          int athenaLength = AthenaFunctionLength(text, i);
          if (athenaLength > 0)
          {
            i += athenaLength;
            kind = SQLTokenKind.Function;
            {
              Add(tokens, kind, tokenStart, i - tokenStart, isPostgreSQL, text, ref afterBodyKeyword);
              continue;
            }
          }
        }

        // Variable, number and word candidates are measured from the same start, and the longest
        // wins; ties keep the earlier candidate because each test uses a strict greater-than. A
        // variable or number directly followed by + - * / is split off, and that operator becomes
        // its own Other token. Example "2*3": "2" is Numeric, "*" is Other, and "3" is read on the
        // next pass.
        int variableLength = ch == '@' ? VariableLength(text, i) : 0;
        int numberLength = NumericLength(text, i);
        int wordLength = WordLength(text, i, dollarSnippetAllowed);
        int tokenLength = 0;
        int operatorIndex = 0;
        bool operatorTerminal = false;
        kind = SQLTokenKind.Other;
        if (variableLength > 0 && IsOperator(text, i + variableLength))
        {
          tokenLength = variableLength + 1;
          operatorIndex = variableLength;
          kind = SQLTokenKind.Variable;
          operatorTerminal = true;
        }

        if (variableLength > tokenLength)
        {
          tokenLength = operatorIndex = variableLength;
          kind = SQLTokenKind.Variable;
          operatorTerminal = false;
        }

        if (numberLength > 0 && IsOperator(text, i + numberLength) && numberLength + 1 > tokenLength)
        {
          tokenLength = numberLength + 1;
          operatorIndex = numberLength;
          kind = SQLTokenKind.Numeric;
          operatorTerminal = true;
        }

        if (numberLength > 0 && i + numberLength < length && IsAlpha(text[i + numberLength])
            && numberLength + 1 > tokenLength)
        {
          tokenLength = numberLength + 1;
          operatorIndex = numberLength;
          kind = SQLTokenKind.Word;
          operatorTerminal = false;
        }

        if (numberLength > tokenLength)
        {
          tokenLength = operatorIndex = numberLength;
          kind = SQLTokenKind.Numeric;
          operatorTerminal = false;
        }

        if (wordLength > tokenLength)
        {
          tokenLength = operatorIndex = wordLength;
          kind = SQLTokenKind.Word;
          operatorTerminal = false;
        }

        // No candidate matched, so a single character, or a whole surrogate pair, becomes an Other
        // token.
        if (tokenLength == 0)
        {
          operatorIndex = char.IsHighSurrogate(ch) && i + 1 < length && char.IsLowSurrogate(text[i + 1]) ? 2 : 1;
        }

        i += operatorIndex;
        Add(tokens, kind, tokenStart, operatorIndex, isPostgreSQL, text, ref afterBodyKeyword);
        if (!operatorTerminal)
        {
          continue;
        }

        Add(tokens, SQLTokenKind.Other, i, 1, isPostgreSQL, text, ref afterBodyKeyword);
        i++;
        continue;
      }

      // Reached only by the quoted kinds, whose helpers have already moved i past the closing
      // quote.
      Add(tokens, kind, tokenStart, i - tokenStart, isPostgreSQL, text, ref afterBodyKeyword);
    }

    return tokens;
  }

  /// <summary>
  /// Under PostgreSQL every added token resets afterBodyKeyword. It stays true only when the token
  /// is a 2-character Word equal to AS or DO, ignoring case, so a body tag must be the very next
  /// token.
  /// </summary>
  private static void Add(List<SQLToken> tokens, SQLTokenKind kind, int start, int length, bool isPostgreSQL,
                          string text, ref bool afterBodyKeyword)
  {
    tokens.Add(new SQLToken(kind, start, length));
    if (isPostgreSQL)
    {
      afterBodyKeyword = kind == SQLTokenKind.Word && length == 2
                         && (string.Compare(text, start, "AS", 0, 2, System.StringComparison.OrdinalIgnoreCase) == 0
                             || string.Compare(text, start, "DO", 0, 2, System.StringComparison.OrdinalIgnoreCase) == 0);
    }
  }

  private static bool IsSpace(char c)
  {
    return c == ' ' || c == '\t' || c == '\n' || c == '\r';
  }

  private static bool IsWide(char c)
  {
    // Any non-ASCII character that is not a surrogate counts as a letter; surrogate pairs fall
    // through to the single Other token path.
    return c >= 128 && !char.IsSurrogate(c);
  }

  private static bool IsLetter(char c)
  {
    return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '_' || IsWide(c);
  }

  private static bool IsDigit(char c)
  {
    return c >= '0' && c <= '9';
  }

  private static bool IsWordCharacter(char c)
  {
    // Because '.' and '@' are word characters, "schema.table" and "a@b" each form one word.
    return IsLetter(c) || IsDigit(c) || c == '.' || c == '@';
  }

  private static bool IsAlpha(char c)
  {
    return IsLetter(c) || c == '.';
  }

  private static bool IsOperator(string text, int index)
  {
    return index < text.Length
           && (text[index] == '+' || text[index] == '-' || text[index] == '*' || text[index] == '/')
           && !(index + 1 < text.Length
                && ((text[index] == '-' && text[index + 1] == '-') || (text[index] == '/' && text[index + 1] == '*')));
  }

  /// <summary>
  /// Returns 4 for "${5:" and 5 for "${12:"; a two-digit number must start with 1, so only 10 to 19
  /// qualify. Any other form returns 0.
  /// </summary>
  private static int SnippetStartLength(string text, int index)
  {
    int position = index + 1;
    if (position >= text.Length || text[position] != '{')
    {
      return 0;
    }

    position++;
    if (position < text.Length && text[position] == '1' && position + 1 < text.Length && IsDigit(text[position + 1])
        && position + 2 < text.Length && text[position + 2] == ':')
    {
      return position + 3 - index;
    }

    if (position < text.Length && IsDigit(text[position]) && position + 1 < text.Length && text[position + 1] == ':')
    {
      return position + 2 - index;
    }

    return 0;
  }

  /// <summary>
  /// Returns the index just past the closing quote, treating a doubled quote as a literal: for
  /// 'it''s' that is past the final quote. Unterminated input returns text.Length.
  /// </summary>
  private static int DoubledQuoteEnd(string text, int index, char quote)
  {
    int position = index + 1;
    while (position < text.Length)
    {
      if (text[position] == quote)
      {
        if (position + 1 < text.Length && text[position + 1] == quote)
        {
          position += 2;
          continue;
        }

        return position + 1;
      }

      position++;
    }

    return text.Length;
  }

  /// <summary>
  /// A backslash skips the next character. A backslash as the last character returns its own
  /// position, so the string token ends before it. Doubled quotes count as literals only when
  /// alsoDoubled is set.
  /// </summary>
  private static int EscapedQuoteEnd(string text, int index, char quote, bool alsoDoubled = false)
  {
    int position = index + 1;
    while (position < text.Length)
    {
      char ch = text[position];
      if (ch == '\\')
      {
        if (position + 1 >= text.Length)
        {
          return position;
        }

        position += 2;
        continue;
      }

      if (ch == quote)
      {
        if (alsoDoubled && position + 1 < text.Length && text[position + 1] == quote)
        {
          position += 2;
          continue;
        }

        return position + 1;
      }

      position++;
    }

    return text.Length;
  }

  /// <summary>
  /// Returns the index just past the first '\n' or '\r', or text.Length. For "\r\n" only '\r' is
  /// consumed, and the '\n' is later skipped as whitespace.
  /// </summary>
  private static int LineCommentEnd(string text, int position)
  {
    while (position < text.Length && text[position] != '\n' && text[position] != '\r')
    {
      position++;
    }

    return position >= text.Length ? position : position + 1;
  }

  private static int DelimiterLength(string text, int index)
  {
    // The keyword must be followed by at least one whitespace character, which the first test also
    // guarantees to exist. Example: "DELIMITER  //" returns 9 + 2 = 11.
    if (index + "delimiter".Length >= text.Length
        || string.Compare(text, index, "delimiter", 0, "delimiter".Length,
          System.StringComparison.OrdinalIgnoreCase) != 0
        || !IsSpace(text[index + "delimiter".Length]))
    {
      return 0;
    }

    int position = index + "delimiter".Length;
    while (position < text.Length && IsSpace(text[position]))
    {
      position++;
    }

    return position - index;
  }

  /// <summary>
  /// "$$" returns 2 and "$tag1$" returns 6; a tag name starts with a letter and continues with
  /// letters or digits. Snowflake only accepts "$$". Returns 0 when no closing '$' follows.
  /// </summary>
  private static int DollarTagLength(string text, int index, SQLLexerDialect dialect)
  {
    int position = index + 1;
    if (dialect != SQLLexerDialect.Snowflake && position < text.Length && IsLetter(text[position]))
    {
      position++;
      while (position < text.Length && (IsLetter(text[position]) || IsDigit(text[position])))
      {
        position++;
      }
    }

    return position < text.Length && text[position] == '$' ? position + 1 - index : 0;
  }

  private static int AthenaFunctionLength(string text, int index)
  {
    int position = index + 1;
    while (position < text.Length && IsWordCharacter(text[position]))
    {
      position++;
    }

    return position < text.Length && text[position] == '$' ? position + 1 - index : 0;
  }

  private static int VariableLength(string text, int index)
  {
    // Tries a "@@" prefix before "@"; the prefix counts only if at least one letter, digit, '.' or
    // '$' follows. Example "@@x" gives 3, while "@@" alone gives 0.
    for (int atCount = System.Math.Min(2, CountAts(text, index)); atCount >= 1; atCount--)
    {
      int position = index + atCount;
      while (position < text.Length && (IsLetter(text[position]) || IsDigit(text[position]) || text[position] == '.'
                                        || text[position] == '$'))
      {
        position++;
      }

      if (position > index + atCount)
      {
        return position - index;
      }
    }

    return 0;
  }

  private static int CountAts(string text, int index)
  {
    int count = 0;
    while (index + count < text.Length && text[index + count] == '@')
    {
      count++;
    }

    return count;
  }

  /// <summary>
  /// Reads an optional sign, digits, a fraction only when a digit follows the '.', and an exponent
  /// kept only if it has digits. Examples: "1.5e-3" gives 6, "1e" gives 1, ".5" gives 2, "5." gives
  /// 1, a lone "-" gives 0.
  /// </summary>
  private static int NumericLength(string text, int index)
  {
    int position = index;
    if (position < text.Length && (text[position] == '+' || text[position] == '-'))
    {
      position++;
    }

    int integerStart = position;
    while (position < text.Length && IsDigit(text[position]))
    {
      position++;
    }

    bool hasInteger = position > integerStart;
    if (position + 1 < text.Length && text[position] == '.' && IsDigit(text[position + 1]))
    {
      position++;
      while (position < text.Length && IsDigit(text[position]))
      {
        position++;
      }
    }
    else if (!hasInteger)
    {
      return 0;
    }

    if (position < text.Length && (text[position] == 'e' || text[position] == 'E'))
    {
      int exponentPosition = position + 1;
      if (exponentPosition < text.Length
          && (text[exponentPosition] == '+' || text[exponentPosition] == '-'))
      {
        exponentPosition++;
      }

      int exponentStart = exponentPosition;
      while (exponentPosition < text.Length && IsDigit(text[exponentPosition]))
      {
        exponentPosition++;
      }

      if (exponentPosition > exponentStart)
      {
        position = exponentPosition;
      }
    }

    return position - index;
  }

  /// <summary>
  /// Callers always pass index &lt; text.Length. Digits count as word characters, so "1abc" is one
  /// word, and with the flag set "a$b" is too.
  /// </summary>
  private static int WordLength(string text, int index, bool dollarInWords)
  {
    if (!IsWordCharacter(text[index]))
    {
      return 0;
    }

    int position = index + 1;
    while (position < text.Length
           && (IsWordCharacter(text[position]) || (dollarInWords && text[position] == '$')))
    {
      position++;
    }

    return position - index;
  }
}
