/*
 * Provides a DataTable whose rows are CustomDataRow objects, each able to carry a RowInterface
 * next to its column values, and a VirtualTableContent subclass that only passes a DatabaseService
 * to its base.
 */
using System;
using System.Data;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public class CustomDataTable : DataTable
    {
        public CustomDataTable()
        {
        }

        /// <summary>
        /// This override and NewRowFromBuilder below together make base.NewRow create CustomDataRow
        /// objects, which is what lets both NewRow methods cast its result.
        /// </summary>
        protected override Type GetRowType()
        {
            return typeof(CustomDataRow);
        }

        protected override System.Data.DataRow NewRowFromBuilder(DataRowBuilder builder)
        {
            return new CustomDataRow(builder);
        }

        public new CustomDataRow NewRow()
        {
            return (CustomDataRow)base.NewRow();
        }

        /// <summary>
        /// The new row only gets its RowInterface; it is not added to Rows, so callers must add it
        /// themselves.
        /// </summary>
        public CustomDataRow NewRow(RowInterface row)
        {
            CustomDataRow dataRow = (CustomDataRow)base.NewRow();
            dataRow.Row = row;
            return dataRow;
        }
    }

    public class CustomDataRow : DataRow
    {
        public CustomDataRow(DataRowBuilder builder) : base(builder)
        {
        }
        
        public RowInterface Row { get; set; }
    }

    public class QueryResultVirtualTableContent : VirtualTableContent
    {
        public QueryResultVirtualTableContent(DatabaseService databaseSv) : base(databaseSv)
        {
        }
    }
}
