/*
 * Defines the token value with its end-of-input marker and copy-with-changes helper, and groups
 * token types into reserved words and comments.
 */
namespace MelsaVel.Source.SqlFormatting;

internal static class SQLFormatterTokenTypeExtensions
{
    /// <summary>
    /// Covers every reserved category plus single control keywords such as CASE, WHEN, AND and XOR,
    /// so one call tests whether a token is reserved.
    /// </summary>
    public static bool IsReserved(this SQLFormatterTokenType type)
    {
        return type is SQLFormatterTokenType.ReservedDataType
            or SQLFormatterTokenType.ReservedKeyword
            or SQLFormatterTokenType.ReservedFunctionName
            or SQLFormatterTokenType.ReservedKeywordPhrase
            or SQLFormatterTokenType.ReservedDataTypePhrase
            or SQLFormatterTokenType.ReservedSetOperation
            or SQLFormatterTokenType.ReservedClause
            or SQLFormatterTokenType.ReservedSelect
            or SQLFormatterTokenType.ReservedJoin
            or SQLFormatterTokenType.ArrayKeyword
            or SQLFormatterTokenType.CaseKeyword
            or SQLFormatterTokenType.End
            or SQLFormatterTokenType.When
            or SQLFormatterTokenType.ElseKeyword
            or SQLFormatterTokenType.Then
            or SQLFormatterTokenType.Limit
            or SQLFormatterTokenType.Between
            or SQLFormatterTokenType.And
            or SQLFormatterTokenType.Or
            or SQLFormatterTokenType.Xor;
    }

    public static bool IsComment(this SQLFormatterTokenType type)
    {
        return type is SQLFormatterTokenType.BlockComment or SQLFormatterTokenType.LineComment;
    }
}

/// <summary>
/// A mutable struct: assignment copies every field, so changing a copy never alters a token stored
/// elsewhere.
/// </summary>
internal struct SQLFormatterToken
{
    /// <summary>
    /// Start is set to the given index, while Key and PrecedingWhitespace stay null.
    /// </summary>
    public static SQLFormatterToken Eof(int index)
    {
        return new SQLFormatterToken
        {
            Type = SQLFormatterTokenType.Eof,
            Raw = "«EOF»",
            Text = "«EOF»",
            Start = index
        };
    }

    public SQLFormatterTokenType Type;

    public string Raw;

    public string Text;

    public int Start;

    public string? Key;

    public string? PrecedingWhitespace;

    /// <summary>
    /// Works on a copy of this value. A null text keeps the current Text, and Raw, Start, Key and
    /// PrecedingWhitespace carry over unchanged.
    /// </summary>
    public SQLFormatterToken Changing(SQLFormatterTokenType type, string? text = null)
    {
        SQLFormatterToken token = this;
        token.Type = type;
        if (text != null)
        {
            token.Text = text;
        }

        return token;
    }
}
