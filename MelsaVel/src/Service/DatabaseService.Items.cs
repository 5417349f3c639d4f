using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;

namespace MelsaVel.Source.Service
{
    /// <summary>
    /// An item's checks and its extra information, the metadata a result column takes from its
    /// table, and the short row queries the imports and exports read a table's columns with.
    /// </summary>
    public partial class DatabaseService
    {
        // The checks last fetched of each item, which the structure shows in its check column.
        private readonly ConditionalWeakTable<SQLItem, List<SQLCheck>> fetchedChecks = new ConditionalWeakTable<SQLItem, List<SQLCheck>>();

        /// <summary>
        /// The item's CHECK constraints as rows of the check editor (check_name, column_name,
        /// definition). A driver without checks, or no connection, gives the columns and no rows.
        /// </summary>
        public QueryResultInterface FetchChecks(SQLItem item)
        {
            var database = AvailableDatabase();
            var conn = database?.AvailableConnection();
            var checks = new List<SQLCheck>();
            if (item != null && conn != null && database is CheckInterface checkDatabase && checkDatabase.CheckSupport != SQLCheckSupport.Unsupported)
            {
                checks = checkDatabase.TableChecks(conn, item) ?? new List<SQLCheck>();
                fetchedChecks.AddOrUpdate(item, checks);
            }
            return SQLCheck.Rows(checks);
        }

        /// <summary>The checks of the item fetched last, or none when they were not fetched.</summary>
        internal List<SQLCheck> KnownChecks(SQLItem item)
        {
            return item != null && fetchedChecks.TryGetValue(item, out var checks) ? checks : new List<SQLCheck>();
        }

        /// <summary>
        /// Reads the item's information query (the comment the driver keeps apart from the
        /// structure) onto the item. Drivers with no such query read nothing.
        /// </summary>
        public void FetchItemInfo(SQLItem item)
        {
            if (item == null) return;
            QueryResultInterface result = ExecuteItemQuery(database => database.TableInfoQuery(item), item);
            RowInterface row = result?.Rows?.FirstOrDefault();
            if (result == null || result.Status != 0 || row == null) return;
            if (result.Columns != null && result.Columns.Any(column => column.Name == "comment"))
            {
                item.Comment = row.Raw("comment");
            }
        }

        /// <summary>
        /// Gives a result column what its table knows of it: the table's foreign keys on the
        /// column, and its enum type (matched by type oid, or by column name for a type bound to
        /// the table).
        /// </summary>
        public void PopulateColumn(ColumnInterface column, SQLItem table)
        {
            if (column == null || table == null) return;
            string name = string.IsNullOrEmpty(column.Org_Name) ? column.Name : column.Org_Name;
            column.ForeignKeys = table.ForeignKeys.Where(key => !key.WillInsert && key.Compare(name)).ToList();
            column.DefinedType = table.DefinedTypes.FirstOrDefault(type => type.Oid != 0
                ? type.Oid == column.TypeID
                : type.Name == name && (string.IsNullOrEmpty(type.Table) || type.Table == table.Name));
        }

        /// <summary>The first <paramref name="limit"/> rows of the item, every column, in no set order.</summary>
        public QueryParams FetchRowQuery(SQLItem item, int limit)
        {
            return FetchRowQuery(item, null, 0, limit, "", "", false, 0);
        }

        /// <summary>
        /// All the rows of the item in the export's order. The columns are selected in the order
        /// given, or, with <paramref name="keepOriginalColumnOrder"/>, in the table's own order.
        /// </summary>
        public QueryParams FetchRowQuery(SQLItem item, List<string> columns, bool keepOriginalColumnOrder, int orderByMode)
        {
            if (keepOriginalColumnOrder && columns != null && item != null && item.CachedStructure.Count > 0)
            {
                var order = item.CachedStructure.Select(row => row.Raw("column_name")).ToList();
                columns = columns.OrderBy(column => order.IndexOf(column) < 0 ? int.MaxValue : order.IndexOf(column)).ToList();
            }
            return FetchRowQuery(item, columns, -1, -1, "", "", false, orderByMode);
        }
    }
}
