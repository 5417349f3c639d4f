/*
 * Holds one result set (its position, the SQL item it came from, and its rows and columns), all
 * set at once by the constructor.
 */
using System.Collections.Generic;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Windows.Workspace
{
    public class ResultData
    {
        public int Index { get; set; }
        public SQLItem Item;

        public List<RowInterface> Rows { get; set; }
        public List<ColumnInterface> Columns { get; set; }

        /// <summary>
        /// The lists are stored by reference, not copied, so later changes by the caller show here;
        /// null arguments are stored as null.
        /// </summary>
        public ResultData(int index, SQLItem item, List<RowInterface> rows, List<ColumnInterface> columns)
        {
            Index = index;
            Item = item;
            Rows = rows;
            Columns = columns;
        }
    }
}
