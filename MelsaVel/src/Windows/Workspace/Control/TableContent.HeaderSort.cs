/*
 * Keeps per-column sort state for a table view and turns it into sort clauses and header labels.
 * Each HeaderSort pairs a column with a direction, and Next cycles Unsorted, Descending, Acending,
 * then back to Unsorted. A List<HeaderSort> holds multi-column order. Its extensions find a
 * column, split out columns and flags, or join the sorted entries into one clause, using Mongo's
 * own syntax for MGDatabase.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using MelsaVel.Source.Drivers.CloudflareD1;
using MelsaVel.Source.Drivers.LibSQL;
using MelsaVel.Source.Drivers.Mongo;
using MelsaVel.Source.Drivers.PostgreSQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public class HeaderSort
    {
        public ColumnInterface Column;
        public HeaderSortDirection Direction;

        public HeaderSort(ColumnInterface column, HeaderSortDirection direction)
        {
            Column = column;
            Direction = direction;
        }

        public string SortStatement(DatabaseInterface database)
        {
            // RSDatabase, LSDatabase and CLDatabase always get double-quoted names; every other
            // driver quotes through its own AddQuote.
            var col = database switch
            {
                RSDatabase or LSDatabase or CLDatabase => DatabaseUtils.AddDoubleQuote(Column.Name),
                _ => database.AddQuote(Column.Name),
            };
            // Unsorted yields an empty string, which the list overload avoids by skipping such
            // entries before joining.
            return Direction switch
            {
                HeaderSortDirection.Acending => col + " ASC",
                HeaderSortDirection.Descending => col + " DESC",
                _ => ""
            };
        }

        public int SortDirection()
        {
            return Direction switch
            {
                HeaderSortDirection.Acending => 1,
                HeaderSortDirection.Descending => -1,
                _ => 0
            };
        }

        public string HeaderSortedName(int order)
        {
            // Only a positive order adds a number suffix. Underscores are doubled so WPF header
            // text shows them literally instead of as access keys. For example, user_id with
            // Descending and order 2 gives "user__id ↓ (2)".
            var _order = order > 0 ? $" ({order})" : "";
            return Direction switch
            {
                HeaderSortDirection.Acending => Column.Name.Replace("_", "__") + " ↑" + _order,
                HeaderSortDirection.Descending => Column.Name.Replace("_", "__") + " ↓" + _order,
                _ => Column.Name.Replace("_", "__"),
            };
        }
    }

    public static class HeaderSortDirectionExtensions
    {
        public static HeaderSortDirection Next(this HeaderSortDirection current)
        {
            // The default arm covers Unsorted and any other value, starting the cycle at
            // Descending.
            return current switch
            {
                HeaderSortDirection.Acending => HeaderSortDirection.Unsorted,
                HeaderSortDirection.Descending => HeaderSortDirection.Acending,
                _ => HeaderSortDirection.Descending,
            };
        }
    }

    public static class HeaderSortListExtension
    {
        public static HeaderSort Find(this List<HeaderSort> list, ColumnInterface col)
        {
            // Matches by Column.Compare rather than by reference and yields null when nothing
            // matches. This call resolves to List<T>.Find, because instance methods win over this
            // extension.
            var result = list.Find(o => o.Column.Compare(col));
            return result ?? null;
        }
        
        public static List<ColumnInterface> Columns(this List<HeaderSort> list)
        {
            return list.Select(o => o.Column).ToList();
        }

        public static List<bool> Sorts(this List<HeaderSort> list)
        {
            // True only for Acending; Descending and Unsorted both give false.
            return list.Select(o => o.Direction == HeaderSortDirection.Acending).ToList();
        }

        public static string SortStatement(this List<HeaderSort> list, DatabaseInterface database)
        {
            var list_string = new List<string>();
            foreach (var item in list)
            {
                if (item.Direction != HeaderSortDirection.Unsorted)
                {
                    // For example, name Acending and age Descending on a double-quoting driver
                    // join to "name" ASC, "age" DESC. An empty or all-unsorted list gives an empty
                    // string.
                    var current = database is MGDatabase ? MGDatabase.SortCondition(item.Column.Name, item.Direction == HeaderSortDirection.Acending) : item.SortStatement(database);
                    
                    list_string.Add(current);
                }
            }
            return string.Join(", ", list_string);
        }
    }
}
