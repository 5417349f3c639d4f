/*
 * Holds a set of column definitions keyed by column index in a thread-safe map, and links itself
 * to rows through Attach so those rows can resolve columns by index or by name.
 */
using System.Collections.Concurrent;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.SQL.Core
{
    internal sealed class SparseRowColumns
    {
        private readonly ConcurrentDictionary<int, ColumnInterface> columns = new ConcurrentDictionary<int, ColumnInterface>();

        internal void Add(ColumnInterface column)
        {
            // TryAdd keeps the first column registered for an index, and later columns with the
            // same index are ignored.
            columns.TryAdd(column.Index, column);
        }

        internal bool TryGet(int index, out ColumnInterface column)
        {
            return columns.TryGetValue(index, out column);
        }

        /// <summary>
        /// Scans the columns one by one for a matching name. If several columns share a name, which
        /// one is returned depends on the dictionary's enumeration order.
        /// </summary>
        internal bool TryGet(string name, out ColumnInterface column)
        {
            foreach (ColumnInterface candidate in columns.Values)
            {
                if (candidate.Name == name)
                {
                    column = candidate;
                    return true;
                }
            }

            column = null;
            return false;
        }

        /// <summary>
        /// Only CompactRowData and RowData receive the reference, and other row types are left
        /// unchanged.
        /// </summary>
        internal void Attach(RowInterface row)
        {
            if (row is CompactRowData compact)
            {
                compact.SparseColumns = this;
            }
            else if (row is RowData full)
            {
                full.SparseColumns = this;
            }
        }
    }
}
