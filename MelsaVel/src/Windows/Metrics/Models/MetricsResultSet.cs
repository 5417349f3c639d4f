using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelsaVel.Source.Windows.Metrics.Models;

/// <summary>
/// Reads the result set position and query stored on a widget, and compares
/// stored result set queries with widget queries.
/// </summary>
public static class MetricsResultSet
{
    /// <summary>
    /// Key under which the position (1, 2, 3, ... in result-set order) is stored
    /// on widgets that may render one of several result sets.
    /// </summary>
    public const string IndexKey = "result_set_index";
    /// <summary>
    /// Key holding the query text the stamped position was taken from.
    /// </summary>
    public const string QueryKey = "result_set_query";

    /// <summary>
    /// The position stamped on a widget, or 0 for a missing or malformed value.
    /// </summary>
    public static int ReadIndex(Dictionary<string, object> data)
    {
        if (!data.TryGetValue(IndexKey, out object? raw) || raw == null)
            return 0;
        // Any stored value is read through its text form; only positive whole numbers count.
        return int.TryParse(raw.ToString(), out int index) && index > 0 ? index : 0;
    }

    /// <summary>
    /// A missing key or null value reads as empty text.
    /// </summary>
    public static string ReadQuery(Dictionary<string, object> data)
        => data.TryGetValue(QueryKey, out object? raw) ? raw?.ToString() ?? "" : "";

    /// <summary>
    /// Whether a stored result set query still refers to the widget query. Line endings
    /// outside quoted text are compared alike, leading whitespace is ignored, and trailing
    /// whitespace is ignored unless the query ends inside an unclosed quote.
    /// </summary>
    public static bool IsSameQuery(string? resultSetQuery, string query)
        => Normalize(resultSetQuery) == Normalize(query);

    /// <summary>
    /// Rebuilds the query, copying quoted text and comments unchanged, with CRLF, CR and LF all
    /// written as LF outside quotes.
    /// </summary>
    private static string Normalize(string? query)
    {
        string source = query ?? "";
        StringBuilder result = new(source.Length);
        char quote = '\0';
        bool lineComment = false;
        int blockComment = 0;
        for (int i = 0; i < source.Length; i++)
        {
            char value = source[i];
            char next = i + 1 < source.Length ? source[i + 1] : '\0';
            // Inside quotes every character is kept, including line breaks, so differing endings
            // there make queries unequal.
            if (quote != '\0')
            {
                result.Append(value);
                if (value == quote)
                {
                    // A doubled quote character is an escaped quote and keeps the quote open.
                    if (next == quote)
                    {
                        result.Append(next);
                        i++;
                    }
                    else
                    {
                        quote = '\0';
                    }
                }
            }
            else if (value is '\r' or '\n')
            {
                // CRLF collapses to one LF, so "a\r\nb" and "a\nb" normalize alike.
                if (value == '\r' && next == '\n') i++;
                result.Append('\n');
                // A line break ends a line comment, so a quote after it opens again.
                lineComment = false;
            }
            else
            {
                result.Append(value);
                // Inside a line comment quote and comment markers are copied but not tracked.
                if (!lineComment)
                {
                    if (value == '/' && next == '*')
                    {
                        blockComment++;
                        result.Append(next);
                        i++;
                    }
                    else if (blockComment > 0)
                    {
                        if (value == '*' && next == '/')
                        {
                            blockComment--;
                            result.Append(next);
                            i++;
                        }
                    }
                    else if (value == '-' && next == '-')
                    {
                        lineComment = true;
                    }
                    else if (value is '\'' or '"')
                    {
                        quote = value;
                    }
                    else if (value == '[')
                    {
                        // A bracketed identifier is closed by "]", tracked the same way as a
                        // quote.
                        quote = ']';
                    }
                }
            }
        }

        string trimmedStart = result.ToString().TrimStart();
        // Trailing whitespace inside an unclosed quote is query text, so it is kept.
        return quote != '\0' ? trimmedStart : trimmedStart.TrimEnd();
    }
}
