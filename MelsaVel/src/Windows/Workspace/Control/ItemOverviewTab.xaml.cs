/*
 * Builds a tab that lists the tables, functions and sequences of one schema, together with their
 * owner, charset, engine, size and row estimates. The constructor creates an
 * ItemOverviewController, hooks its item table's sort and row events, and sets that controller as
 * the tab's content. LoadItemAsync fills the table from the DatabaseService cache and from two
 * queued queries, and DatabaseSv.IsSchemaInfoUpdated decides whether it rebuilds the columns or
 * only reloads. The tab shows italic text in its header while it counts as unused, and a sort
 * change clears that state. CleanUpForRemoval detaches everything exactly once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control {

    public class ItemOverviewTab : TabItem {

        public delegate void ClosedEventHandler(object sender);
        public event ClosedEventHandler Closed;
        public event SelectedRowsEventHandler RowChanged;

        public readonly DatabaseService DatabaseSv;
        public readonly string Schema;
        public ItemOverviewController Controller { get; set; }

        /// <summary>
        /// Starts at 0 and is swapped to 1 by the first CleanUpForRemoval call, so the cleanup body
        /// runs at most once.
        /// </summary>
        private int RemovalCleanupState;

        /// <summary>
        /// Clamps negative available sizes to zero and reports the full available width when it is finite, so
        /// the tab takes its whole slot whatever its content measures.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            Size availableSizeCopy = availableSize;
            if (availableSizeCopy.Width < 0) {
                availableSizeCopy.Width = 0;
            }

            if (availableSizeCopy.Height < 0) {
                availableSizeCopy.Height = 0;
            }

            Size measured = base.MeasureOverride(availableSizeCopy);
            // For example, an available size of 300 by -5 is measured as 300 by 0, and content
            // that measures 120 wide is still reported as 300 wide.
            if (!double.IsInfinity(availableSizeCopy.Width))
                measured.Width = availableSizeCopy.Width;
            return new Size(
                Math.Max(measured.Width, 0),
                Math.Max(measured.Height, 0));
        }
        /// <summary>
        /// Starts as true when the workspace tab mode setting is 1, which marks a new tab as unused
        /// (italic header) until the user sorts it.
        /// </summary>
        bool _isTabbed = AppDelegate.AppSetting.WorkspaceTabMode == 1;

        public ItemOverviewTab(DatabaseService database, string schema)
        {
            DatabaseSv = database; Schema = schema;
            // Implicit styles are matched on the element's exact type, so this subclass binds the
            // TabItem-keyed style explicitly to look like the other tabs.
            this.SetResourceReference(StyleProperty, typeof(TabItem));

            var ovController = new ItemOverviewController(database, schema);
            // Any sort on the item table turns this tab from unused into used.
            ovController.ItemTable.SortChanged += ItemOverSortChanged;
            Controller = ovController;

            DatabaseSv = database; Schema = schema;
            SetHeader();
            this.Content = Controller;
            Controller.ItemTable.Type = RowType.Overview;
            // Row changes pass through RowChangedHandler, which forwards them only while this tab
            // is selected.
            Controller.ItemTable.RowChanged += RowChangedHandler;
        }

        public void ReloadData()
        {
            // Clearing the flag sends LoadItemAsync down the full rebuild path, with fresh queries
            // and a new column set, instead of a plain reload.
            DatabaseSv.IsSchemaInfoUpdated = false;
            LoadItemAsync();
        }

        public void SetHeader()
        {
            var header = new TabHeader("Tables." + Schema)
            {
                ToolTip = "Tables." + Schema
            };

            header.NameTbl.FontStyle = _isTabbed ?
                System.Windows.FontStyles.Italic :
                System.Windows.FontStyles.Normal;

            this.Header = header;
        }

        /// <summary>
        /// Being async void, this returns to the caller at the first await. On a full rebuild, the
        /// column list starts with name, schema and kind, and each optional column is added once,
        /// in the order it first gets a value. For example, if only one table has an engine,
        /// "engine" is still added for the whole table.
        /// </summary>
        public async void LoadItemAsync(bool isFirstLoad = false)
        {
            if (Schema is null || DatabaseSv is null) return;
            if (isFirstLoad || !DatabaseSv.IsSchemaInfoUpdated) {
                var items = new List<SQLItem>();
                // An item whose Schema is null matches only when the requested schema is the empty
                // string.
                items.AddRange(DatabaseSv.Tables.FindAll(o => IsOverviewSchema(o, Schema)));
                items.AddRange(DatabaseSv.Functions.FindAll(o => IsOverviewSchema(o, Schema)));
                items.AddRange(DatabaseSv.Sequences.FindAll(o => IsOverviewSchema(o, Schema)));

                QueryResultInterface? resOverview = null;
                // The query runs through the service's queue. Its result is captured in the
                // closure and read only after the await completes.
                await DatabaseSv.Queue.Enqueue(() => {
                    resOverview = DatabaseSv.TableOverview(Schema);
                });

                var columnNames = new List<string> { "name", "schema", "kind" };
                if (resOverview is not null && resOverview.Rows.Count > 0) {
                    foreach (var item in items) {
                        // Rows are matched to items by exact name, and the first match wins. Items
                        // without a matching row keep whatever values they already had.
                        var row = resOverview.Rows.Find(o => o.Raw("name") == item.Name);
                        if (row is not null) {
                            var overOwner = row.Raw("owner");
                            if (overOwner is not null) {
                                item.Owner = overOwner;
                                if (!columnNames.Contains("owner"))
                                    columnNames.Add("owner");
                            }

                            var overCharset = row.Raw("charset");
                            if (overCharset is not null) {
                                item.Charset = overCharset;
                                if (!columnNames.Contains("charset"))
                                    columnNames.Add("charset");
                            }

                            var overCollation = row.Raw("collation");
                            if (overCollation is not null) {
                                item.Collation = overCollation;
                                if (!columnNames.Contains("collation"))
                                    columnNames.Add("collation");
                            }

                            var overEngine = row.Raw("engine");
                            if (overEngine is not null) {
                                item.Engine = overEngine;
                                if (!columnNames.Contains("engine"))
                                    columnNames.Add("engine");
                            }

                            var estimatedRow = row.Raw("estimated_row");
                            if (estimatedRow is not null && int.TryParse(estimatedRow, out int estimated)) {
                                item.EstimatedRowsCount = estimated;
                                if (!columnNames.Contains("estimated_row"))
                                    columnNames.Add("estimated_row");
                            }
                            // A comment from the overview is stored, but the comment column is
                            // added only through AllowCommentOnTable below.
                            var overComment = row.Raw("comment");
                            if (overComment is not null) {
                                item.Comment = overComment;
                            }
                        }
                    }
                }

                // The statistics pass runs after the overview pass, so a parsable estimated_row
                // value here overwrites the one taken from the overview.
                QueryResultInterface? resStatistic = null;
                await DatabaseSv.Queue.Enqueue(() => {
                    resStatistic = DatabaseSv.AllTableStatistics(Schema);
                });

                if (resStatistic is not null && resStatistic.Rows.Count > 0) {
                    foreach (var item in items) {
                        var row = resStatistic.Rows.Find(o => o.Raw("name") == item.Name);
                        if (row is not null) {
                            var estimatedRow = row.Raw("estimated_row");
                            if (estimatedRow is not null && int.TryParse(estimatedRow, out int estimated)) {
                                item.EstimatedRowsCount = estimated;
                                if (!columnNames.Contains("estimated_row"))
                                    columnNames.Add("estimated_row");
                            }

                            var totalSize = row.Raw("total_size");
                            if (totalSize is not null && long.TryParse(totalSize, out long total)) {
                                item.TotalItemSize = total;
                                if (!columnNames.Contains("total_size"))
                                    columnNames.Add("total_size");
                            }

                            var dataSize = row.Raw("data_size");
                            if (dataSize is not null && long.TryParse(dataSize, out long data)) {
                                item.DataSize = data;
                                if (!columnNames.Contains("data_size"))
                                    columnNames.Add("data_size");
                            }

                            var indexSize = row.Raw("index_size");
                            if (indexSize is not null && long.TryParse(indexSize, out long index)) {
                                item.IndexSize = index;
                                if (!columnNames.Contains("index_size"))
                                    columnNames.Add("index_size");
                            }

                            var comment = row.Raw("comment");
                            if (comment is not null) {
                                item.Comment = comment;
                            }

                            // Only items that have a statistics row are given an empty comment in
                            // place of null.
                            if (item.Comment is null) {
                                item.Comment = "";
                            }
                        }
                    }
                }

                // The comment column always comes last, and only when the connected database
                // allows comments on tables.
                if (DatabaseSv.database?.AllowCommentOnTable ?? false)
                    columnNames.Add("comment");

                // The flag is set before the data is loaded, so later calls only reload until
                // ReloadData clears it again.
                DatabaseSv.IsSchemaInfoUpdated = true;
                Controller.LoadData(columnNames);
            }
            else {
                Controller.ReloadData();
            }
        }

        private static bool IsOverviewSchema(SQLItem item, string schema)
        {
            return (item.Schema ?? "") == schema;
        }

        /// <summary>
        /// Raises Closed with the tab itself as the sender; the event arguments are ignored.
        /// </summary>
        private void CloseTab(object sender, EventArgs e)
        {
            Closed?.Invoke(this);
        }
        private void RowChangedHandler(List<RowInterface> rows, List<ColumnInterface> columns, RowType type, SQLItem item)
        {
            // Tabs in the background stay silent, so listeners only ever see rows from the tab
            // currently selected in its parent TabControl.
            if (Parent is TabControl tabParent && tabParent.SelectedItem == this)
                RowChanged?.Invoke(rows, columns, type, item);
        }

        internal void CleanUpForRemoval()
        {
            // Exchange stores 1 and returns the previous value. A second call sees 1 and returns
            // without doing anything.
            if (Interlocked.Exchange(ref RemovalCleanupState, 1) != 0) {
                return;
            }

            // The item table is cleaned up and removed from its container before the subscribers
            // and the content are dropped.
            Controller.ItemTable.CleanUpForRemoval();
            Controller.TableContainer.Children.Remove(Controller.ItemTable);
            
            Closed = null;
            RowChanged = null;
            Content = null;
        }

        /// <summary>
        /// Shares _isTabbed with the header style. Setting it restyles the current header at once,
        /// italic for true and normal for false.
        /// </summary>
        public bool IsUnusedTab
        {
            get => _isTabbed;
            set
            {
                _isTabbed = value;
                UpdateHeaderTabbedStyle(value);
            }
        }

        private void UpdateHeaderTabbedStyle(bool isTabbed)
        {
            if (Header is TabHeader headerControl)
            {
                headerControl.NameTbl.FontStyle =
                    isTabbed ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
            }
        }

        public void ItemOverSortChanged(List<HeaderSort> sorts) {
            IsUnusedTab = false;
        }
    }
}
