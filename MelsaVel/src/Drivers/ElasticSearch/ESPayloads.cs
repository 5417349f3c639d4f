/*
 * Immutable holders for query results: a search response carries hit objects, a total count and a
 * point-in-time ID, while a SQL response carries column descriptors, JSON-array rows and a cursor.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace MelsaVel.Source.Drivers.ElasticSearch
{
    internal sealed class ESSearchResponse
    {
        internal IReadOnlyList<JsonObject> Hits { get; }
        internal long Total { get; }
        internal string PointInTimeID { get; }

        /// <summary>
        /// The lists are stored as given, with no copy or null check, so later changes to a
        /// caller's backing list show through Hits.
        /// </summary>
        internal ESSearchResponse(IReadOnlyList<JsonObject> hits, long total, string pointInTimeID)
        {
            Hits = hits;
            Total = total;
            PointInTimeID = pointInTimeID;
        }
    }

    internal sealed class ESSqlResponse
    {
        internal IReadOnlyList<ESSqlColumn> Columns { get; }
        internal IReadOnlyList<JsonArray> Rows { get; }
        internal string Cursor { get; }

        internal ESSqlResponse(IReadOnlyList<ESSqlColumn> columns, IReadOnlyList<JsonArray> rows, string cursor)
        {
            Columns = columns;
            Rows = rows;
            Cursor = cursor;
        }
    }

    /// <summary>
    /// One SQL result column, keeping its name and its type as a plain string.
    /// </summary>
    internal sealed class ESSqlColumn
    {
        internal string Name { get; }
        internal string Type { get; }

        internal ESSqlColumn(string name, string type)
        {
            Name = name;
            Type = type;
        }
    }
}
