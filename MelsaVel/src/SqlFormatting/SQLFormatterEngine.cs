namespace MelsaVel.Source.SqlFormatting;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// A keyword as the parser keeps it: its token type, canonical (upper-case) text and the raw text.
/// </summary>
internal sealed class SQLFormatterKeyword
{
    public SQLFormatterTokenType TokenType { get; set; }

    public string Text { get; set; } = null!;

    public string Raw { get; set; } = null!;
}

/// <summary>
/// Gives the values put in place of the query's parameters (SQLFormatterOptions.Parameters).
/// Named, quoted, numbered and custom parameters carry a key and take the named value of that
/// key (a numbered key over positional values takes the value at that index); a positional "?"
/// takes the next positional value. With no value the parameter stays as written.
/// </summary>
internal sealed class SQLFormatterParams
{
    private readonly SQLFormatterParameters? values;

    internal SQLFormatterParams(SQLFormatterParameters? values)
    {
        this.values = values;
    }

    internal int PositionalIndex { get; private set; }

    internal void SetPositionalIndex(int index)
    {
        PositionalIndex = index;
    }

    internal string Value(string? key, string text)
    {
        if (values == null)
        {
            return text;
        }

        if (key != null)
        {
            if (values.NamedValues != null)
            {
                return values.NamedValues.TryGetValue(key, out string? named) ? named : text;
            }

            // A numbered parameter such as "$1" over positional values takes the value at that
            // index of the list.
            return int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out int position)
                   && values.PositionalValues != null && position < values.PositionalValues.Count
                ? values.PositionalValues[position]
                : text;
        }

        if (values.PositionalValues == null)
        {
            return text;
        }

        int index = PositionalIndex++;
        return index < values.PositionalValues.Count ? values.PositionalValues[index] : text;
    }
}

/// <summary>
/// Lays out the parsed statements: each statement is formatted on its own, its semicolon placed
/// by NewlineBeforeSemicolon, and the statements are joined with LinesBetweenQueries empty lines;
/// trailing whitespace is cut (leading padding of a right-aligned first keyword stays).
/// </summary>
internal sealed class SQLFormatterEngine
{
    private readonly SQLFormatterDialect dialect;
    private readonly SQLFormatterOptions options;
    private readonly SQLFormatterParams parameters;

    internal SQLFormatterEngine(SQLFormatterDialect dialect, SQLFormatterOptions options)
    {
        this.dialect = dialect;
        this.options = options;
        parameters = new SQLFormatterParams(options.Parameters);
    }

    internal string Format(List<SQLFormatterStatement> statements)
    {
        string separator = new string('\n', options.LinesBetweenQueries + 1);
        return string.Join(separator, statements.Select(FormatStatement)).TrimEnd();
    }

    private string FormatStatement(SQLFormatterStatement statement)
    {
        SQLFormatterLayout layout = new SQLFormatterExpressionFormatter(options, dialect, parameters,
                new SQLFormatterLayout(new SQLFormatterIndentation(IndentString())))
            .Format(statement.Children);
        if (statement.HasSemicolon)
        {
            layout.Add(options.NewlineBeforeSemicolon ? SQLFormatterLayoutItem.Newline : SQLFormatterLayoutItem.NoNewline,
                SQLFormatterLayoutItem.T(";"));
        }

        return layout.ToString();
    }

    /// <summary>
    /// The tabular styles pad keywords to nine characters plus a space, so one indent step is ten
    /// spaces there; otherwise a tab or TabWidth spaces.
    /// </summary>
    private string IndentString()
    {
        if (options.IndentStyle is SQLFormatterIndentStyle.TabularLeft or SQLFormatterIndentStyle.TabularRight)
        {
            return new string(' ', 10);
        }

        return options.UseTabs ? "\t" : new string(' ', options.TabWidth);
    }
}
