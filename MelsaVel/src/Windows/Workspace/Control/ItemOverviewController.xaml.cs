/*
 * Fills an overview grid with the database items whose schema matches Schema, one row per item and
 * one text column per requested name. Rows are rebuilt from the in-memory item list on each load,
 * sorted first when a sort is active. Each row is mapped to its item so the grid can find the item
 * behind a row. The selected row index is carried across reloads.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public partial class ItemOverviewController : UserControl
    {
        public readonly DatabaseService DatabaseSv;
        public string Schema { get; set; }
        public readonly TableContentV4 ItemTable;
        /// <summary>
        /// The names from the last LoadData call, reused when a sort change or ReloadData triggers
        /// a rebuild.
        /// </summary>
        List<string> ColumnNames = new List<string>();
        HeaderSort CurrentSort;
        /// <summary>
        /// Keyed by row instance, so only rows from the latest load resolve to an item.
        /// </summary>
        readonly Dictionary<RowInterface, SQLItem> OverviewItems = new Dictionary<RowInterface, SQLItem>();

        public ItemOverviewController(DatabaseService databaseSv, string schema)
        {
            DatabaseSv = databaseSv; Schema = schema;
            ItemTable = new TableContentV4(databaseSv)
            {
                Margin = new System.Windows.Thickness(6.5, 5, 5, 5),
            };
            ItemTable.SortChanged += ItemOverSortChanged;
            ItemTable.OverviewItemResolver = ResolveOverviewItem;
            InitializeComponent();
            TableContainer.Children.Add(ItemTable);
        }

        private void ItemOverSortChanged(List<HeaderSort> sorts)
        {
            // Only the first sort is applied; an empty list clears sorting.
            CurrentSort = (sorts.Count > 0) ? sorts[0] : null;
            LoadData(this.ColumnNames);
        }

        public void LoadData(List<string> names)
        {
            ColumnNames = names;
            if (DatabaseSv == null || Schema == null) return;
            // If the grid cannot commit a pending edit, the reload is abandoned and the current
            // rows are kept.
            if (!ItemTable.CommitEdit()) return;

            var items = new List<SQLItem>();
            // A null item schema counts as "", so an empty Schema selects the items that have no
            // schema.
            items.AddRange(this.DatabaseSv.Tables.FindAll((o) => { return IsOverviewSchema(o, Schema); }));
            OverviewItems.Clear();

            var columns = new List<ColumnInterface>();
            var colMaps = new Dictionary<int, ColumnInterface>();
            for (int i = 0; i < names.Count; i++)
            {
                // Every column is declared with the same text descriptor whatever the item field
                // holds; only name and index differ.
                ColumnInterface col = new ColumnData(name: names[i], index: i, charset: -1, typeID: 25, size: 0, type: DataType.PG_text);
                columns.Add(col);
                colMaps.Add(i, col);
            }
            var rows = new List<RowInterface>();

            // Sorting happens only when the sort names a column and has a direction other than
            // Unsorted.
            if (CurrentSort != null && !string.IsNullOrEmpty(CurrentSort.Column.Name) && CurrentSort.Direction != HeaderSortDirection.Unsorted)
            {
                var sortName = CurrentSort.Column.Name;
                Int32 sortDirection = CurrentSort.SortDirection();
                items.Sort((item1, item2) =>
                {
                    // A direction of 1 keeps the operands in order, giving ascending order; any
                    // other value swaps them, which reverses it.
                    var i1 = (sortDirection == 1) ? item1 : item2;
                    var i2 = (sortDirection == 1) ? item2 : item1;
                    if (sortName == "name") return i1.Name.CompareTo(i2.Name);
                    else if (sortName == "schema") return (i1.Schema ?? "").CompareTo(i2.Schema ?? "");
                    else if (sortName == "kind") return (i1.Type ?? "").CompareTo(i2.Type ?? "");
                    else if (sortName == "owner") return (i1.Owner ?? "").CompareTo(i2.Owner ?? "");
                    else if (sortName == "engine") return (i1.Engine ?? "").CompareTo(i2.Engine ?? "");
                    else if (sortName == "collation") return (i1.Collation ?? "").CompareTo(i2.Collation ?? "");
                    else if (sortName == "charset") return (i1.Charset ?? "").CompareTo(i2.Charset ?? "");
                    else if (sortName == "estimated_row") return i1.EstimatedRowsCount.CompareTo(i2.EstimatedRowsCount);
                    else if (sortName == "total_size") return i1.TotalItemSize.CompareTo(i2.TotalItemSize);
                    else if (sortName == "data_size") return i1.DataSize.CompareTo(i2.DataSize);
                    else if (sortName == "index_size") return i1.IndexSize.CompareTo(i2.IndexSize);
                    else if (sortName == "comment") return (i1.Comment ?? "").CompareTo(i2.Comment ?? "");
                    // An unknown column name counts all items as equal, and List.Sort is not
                    // stable, so their order is not guaranteed.
                    return 0;
                });
            }
            foreach (var item in items)
            {
                var datas = new Dictionary<Int32, FieldDataInterface>();
                foreach (var pair in colMaps)
                {
                    var d = new FieldData();
                    // A column name not handled below leaves the field with its default Data.
                    if (pair.Value.Name == "name") d.Data = item.Name;
                    else if (pair.Value.Name == "schema") d.Data = item.Schema;
                    else if (pair.Value.Name == "owner") d.Data = item.Owner ?? "--";
                    else if (pair.Value.Name == "engine") d.Data = item.Engine ?? "--";
                    else if (pair.Value.Name == "kind") d.Data = this.FormatItemKind(item.Type);
                    else if (pair.Value.Name == "collation") d.Data = item.Collation ?? "--";
                    else if (pair.Value.Name == "charset") d.Data = item.Charset ?? "--";
                    else if (pair.Value.Name == "estimated_row") d.Data = this.FormatRowsCount(item.EstimatedRowsCount);
                    else if (pair.Value.Name == "total_size") d.Data = this.FormatSize(item.TotalItemSize);
                    else if (pair.Value.Name == "data_size") d.Data = this.FormatSize(item.DataSize);
                    else if (pair.Value.Name == "index_size") d.Data = this.FormatSize(item.IndexSize);
                    else if (pair.Value.Name == "comment")
                    {
                        d.Data = item.Comment;
                        // A pending comment edit that differs from the stored comment is shown as
                        // a modified cell that keeps the original value.
                        if (item.EditedComment != null && item.EditedComment != item.Comment)
                        {
                            d.IsModified = true;
                            d.EditedData = item.EditedComment;
                        }
                    }
                    datas[pair.Key] = d;
                }
                RowInterface row = new RowData(fields: datas, columns: colMaps);
                rows.Add(row);
                OverviewItems[row] = item;
            }
            // The index is read before the rows are cleared and is restored only if it is still in
            // range after the new rows load.
            var selectedIndex = ItemTable.SelectedIndex;
            ItemTable.CleanUpRows();
            ItemTable.AppendData(columns: columns, rows: rows);
            ItemTable.FinishLoadingData(() =>
            {
                if (selectedIndex >= 0 && selectedIndex < ItemTable.ResRows.Count)
                {
                    ItemTable.SelectedIndex = selectedIndex;
                }
            });
        }

        private SQLItem ResolveOverviewItem(RowInterface row)
        {
            return OverviewItems.TryGetValue(row, out SQLItem item) ? item : null;
        }

        static bool IsOverviewSchema(SQLItem item, string schema)
        {
            return (item.Schema ?? "") == schema;
        }

        public void ReloadData()
        {
            // The default list applies only when ColumnNames is null; its initial value is an
            // empty list, so a reload before any LoadData builds a grid with no columns.
            var names = this.ColumnNames ?? new List<string> { "name", "schema", "kind", "owner", "estimated_row", "total_size", "data_size", "index_size", "comment" };
            this.LoadData(names);
        }

        /// <summary>
        /// Example: 1234567 gives "567" and 1234, then "234,567" and 1, so the result is
        /// "1,234,567". Values below 1000, including negatives, are returned unchanged.
        /// </summary>
        string FormatRowsCount(Int32 count)
        {
            if (count < 1000) return count.ToString();
            var remainStr = "";
            count = TrimInt(count, "", ref remainStr);
            while (count >= 1000) count = TrimInt(count, ",", ref remainStr);
            remainStr = count.ToString() + "," + remainStr;
            return remainStr;
        }

        Int32 TrimInt(Int32 value, string sep, ref string str)
        {
            Int32 remain = (value % 1000);
            // The three-digit format keeps leading zeros in inner groups, so 1005 becomes "1,005"
            // and not "1,5".
            string tmp = string.Format("{0:000}", remain);
            str = tmp + sep + str;
            return (value - remain) / 1000;
        }

        string FormatSize(Int64 count)
        {
            // Zero is shown as "--" rather than "0 B".
            if (count == 0) return "--";
            List<string> CAP = new List<string> { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
            int i = 0;
            // Units go up only while the value is strictly above 1000, and integer division
            // truncates: 1000 stays "1000 B", and 1500000 becomes 1500 and then 1, giving "1 MB".
            // EB is the highest unit.
            while (count > 1000 && i < CAP.Count - 1) { count /= 1000; i++; }
            return $"{count} {CAP[i]}";
        }

        private string FormatItemKind(string type)
        {
            // The match ignores case, so "View" gives "VIEW"; any other type is shown blank.
            if (type.ToLower() == "table") return "TABLE";
            if (type.ToLower() == "view") return "VIEW";
            if (type.ToLower() == "materializedview") return "MATERIALIZED VIEW";
            return "";
        }
    }
}
