using System;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Drivers.SQL.Base;
/// <summary>
/// Settings for running one query. Fields are public and mutable, so callers adjust them after
/// construction.
/// </summary>
public class QueryParams
{
    public QueryType Type;
    public string Raw;
    public string[] Argv;
    public SQLItem Item;
    public string Where;
    public int TimeoutSeconds;
    public QuerySyntax Syntax;


    /// <summary>
    /// When true, the driver may materialize <see cref="CompactUtf8RowData"/> for this query.
    /// Default false so existing callers keep standard <see cref="RowData"/> behavior.
    /// </summary>
    public bool UseCompactRows;

    public bool CaptureServerMessages;

    public QueryParams(string raw, QueryType type = QueryType.Data, string where = "", SQLItem item = null, QuerySyntax syntax = QuerySyntax.Command)
    {
        // A null query text becomes empty so later parsing, such as GuessTableName, never sees
        // null.
        Raw = raw ?? "";
        Type = type;
        Argv = new string[] { };
        Item = item;
        Where = where;
        // Zero is the default timeout value; how zero is interpreted is left to whoever reads it.
        TimeoutSeconds = 0;
        Syntax = syntax;
        UseCompactRows = false;
    }

    /// <summary>
    /// When set, a SELECT returning more rows than this limit can be reported.
    /// Null = no expectation set.
    /// </summary>
    public int? ExpectedMaxRows;

    /// <summary>
    /// True when <paramref name="recordsAffected"/> exceeds the expected result-set size for this query.
    /// Returns false when no expectation is set.
    /// </summary>
    public bool ExceedsExpectedRows(int recordsAffected)
    {
        if (ExpectedMaxRows == null) return false;
        return recordsAffected > ExpectedMaxRows.Value;
    }

    /// <summary>
    /// Zero-based index of the SELECT result set to surface as <c>Cols</c>/<c>Rows</c> in the
    /// <see cref="Result"/> DTO. Defaults to 0 (first result set).
    /// </summary>
    public int ResultSetIndex;

    /// <summary>
    /// Uses the first two guessed names as (first, second) of the QueryItem; a single name goes in
    /// the second slot with the first empty, and any names past the second are ignored.
    /// </summary>
    public QueryItem GuessTableName()
    {
        var names = DatabaseUtils.GuessTableName(Raw).Select(name =>
        {
            // Quotes and escapes are removed so the names compare as plain identifiers.
            return name.RemoveQuoteAndEscape();
        }).ToList();

        if (names.Count == 0)
        {
            return new QueryItem("", "");
        }
        else if (names.Count == 1)
        {
            return new QueryItem("", names[0]);
        }
        else
        {
            return new QueryItem(names[0], names[1]);
        }
    }
}
