using System;
using System.Collections.Generic;
using System.Linq;

using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Windows.Diagram
{
    /// <summary>
    /// Central schema/table/column identity rules. Relationship values from SQL Server, PostgreSQL, demos and
    /// saved project files can disagree about letter case, so every diagram lookup must use these comparisons.
    /// </summary>
    internal static class DiagramIdentity
    {
        private const string Separator = "\u001F";
        public const StringComparison Comparison = StringComparison.Ordinal;
        public static readonly StringComparer Comparer = StringComparer.Ordinal;

        public static string ObjectId(SQLItem item) => ObjectId(item.Schema, item.Name);
        /// <summary>
        /// The unit-separator character keeps schema "a" plus name "bc" apart from schema "ab" plus
        /// name "c".
        /// </summary>
        public static string ObjectId(string schema, string name) => schema + Separator + name;

        /// <summary>
        /// Null is treated as empty, so a missing name matches an empty one.
        /// </summary>
        public static bool Same(string lhs, string rhs) => string.Equals(lhs ?? "", rhs ?? "", Comparison);

        public static int FindColumnIndex(IList<DiagramColumnModel> columns, string columnName)
        {
            var exact = columns.Select((column, index) => new { column, index })
                .FirstOrDefault(pair => Same(pair.column.Name, columnName) || Same(pair.column.OriginalName, columnName));
            if (exact != null)
                return exact.index;

            // Only use case-insensitive matching when it is unambiguous. Duplicate columns differing only by
            // case are rare, but guessing could create a relationship that belongs to the wrong column.
            var caseInsensitive = columns.Select((column, index) => new { column, index })
                .Where(pair => string.Equals(pair.column.Name, columnName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(pair.column.OriginalName, columnName, StringComparison.OrdinalIgnoreCase))
                .Take(2).ToList();
            // Two matches that differ only by case count as not found, returning -1, just as
            // having no match does.
            return caseInsensitive.Count == 1 ? caseInsensitive[0].index : -1;
        }
    }
}
