/*
 * Shows one database item as a workspace tab whose content is an inner tab control with data,
 * structure and extra pages placed at the bottom, plus a check page at index 3 when one has been
 * added. Switching pages by button tag or by number goes through a mapping that subclasses can
 * override, then a per-driver block, then checks that keep items not yet inserted off some pages,
 * and finally tells the selected page's content that the row changed. The header shows the edited
 * name or the item name, in italics while `_isTabbed` is set. Renames, row changes and close
 * requests are passed to the owner through events.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;

#pragma warning disable CS8618, CS8601, CS8622, CS8602, CS8604

namespace MelsaVel.Source.Windows.Workspace.Control
{
    public class ItemTab : ItemTabBase
    {
        internal readonly TabControl tabControl = new();
        internal readonly TabItem Data = new();
        internal readonly TabItem Structure = new();
        internal readonly TabItem Extra = new();

        /// <summary>
        /// These are positions in `tabControl.Items` and follow the order the constructor adds
        /// pages. No page is added at `CheckTabIndex` here, so it is only reachable when `Items`
        /// holds more than three entries.
        /// </summary>
        internal const int DataTabIndex = 0;
        internal const int StructureTabIndex = 1;
        internal const int ExtraTabIndex = 2;
        internal const int CheckTabIndex = 3;

        /// <summary>
        /// Starts from the workspace tab-mode setting, where mode 1 means true, and later changes
        /// through `IsUnusedTab`. It decides whether the header name is italic.
        /// </summary>
        private bool _isTabbed = AppDelegate.AppSetting.WorkspaceTabMode == 1;

        internal LoadingState DataLoadingState;
        internal LoadingState StructureLoadingState;

        internal bool IsForeignKeyTrigger;
        /// <summary>
        /// Set by `SetEditedHeader`. Once set, `SetHeader` shows this name instead of the item
        /// name.
        /// </summary>
        private string? EditedName;

        public event ClosedEventHandler Closed;
        public event EventHandler ItemNameChanged;
        public event SelectedRowsEventHandler RowChanged;

        #region Initializations

        /// <summary>
        /// Negative available sizes are clamped to zero before measuring. The tab then reports the
        /// full finite available width instead of its content's desired width, and an infinite
        /// width keeps the measured one. Example: available (-5, 300) is measured as (0, 300) and
        /// returns a width of 0.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            var originalAvailableSize = availableSize;

            if (originalAvailableSize.Width < 0)
            {
                originalAvailableSize.Width = 0;
            }

            if (originalAvailableSize.Height < 0)
            {
                originalAvailableSize.Height = 0;
            }

            var baseSize = base.MeasureOverride(originalAvailableSize);

            if (!double.IsInfinity(originalAvailableSize.Width))
                baseSize.Width = originalAvailableSize.Width;

            return new Size(
                Math.Max(baseSize.Width, 0),
                Math.Max(baseSize.Height, 0));
        }

        public ItemTab(SQLItem item, DatabaseService databaseSv) : base(item, databaseSv) {
            SetHeader(item);

            tabControl.TabStripPlacement = Dock.Bottom;
            tabControl.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            tabControl.VerticalContentAlignment = VerticalAlignment.Stretch;

            // Collapsed pages keep their headers out of the bottom strip, while the selected
            // page's content still shows, so pages are switched only through `SelectedIndex` in
            // code.
            Data.Visibility = Visibility.Collapsed;
            Structure.Visibility = Visibility.Collapsed;
            Extra.Visibility = Visibility.Collapsed;

            Data.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            Data.VerticalContentAlignment = VerticalAlignment.Stretch;
            Structure.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            Structure.VerticalContentAlignment = VerticalAlignment.Stretch;
            Extra.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            Extra.VerticalContentAlignment = VerticalAlignment.Stretch;

            // A resource reference, not a fixed brush, so the background follows later changes to
            // the resource.
            tabControl.SetResourceReference(BackgroundProperty, "WindowBackgroundSecondaryBrush");
            tabControl.BorderBrush = null;

            tabControl.Items.Add(Data);
            tabControl.Items.Add(Structure);
            tabControl.Items.Add(Extra);

            Content = tabControl;

            tabControl.SelectedIndex = DataTabIndex;
        }

        /// <summary>
        /// A new header is built on every call. Its tooltip is always schema.name of the item, even
        /// when an edited name is shown.
        /// </summary>
        public void SetHeader(SQLItem item) {
            var header = new TabHeader(EditedName ?? item.Name) { ToolTip = item.Schema + "." + item.Name };
            header.NameTbl.FontStyle = _isTabbed ? FontStyles.Italic : FontStyles.Normal;
            Header = header;
        }

        /// <summary>
        /// Keeps the tooltip of the current `TabHeader` when there is one, and otherwise falls back
        /// to the new name itself.
        /// </summary>
        public void SetEditedHeader(string name) {
            EditedName = name;
            object toolTip = name;

            if (Header is TabHeader th) {
                toolTip = th.ToolTip;
            }

            var newHeader = new TabHeader(name) { ToolTip = toolTip };

            newHeader.NameTbl.FontStyle = _isTabbed ? FontStyles.Italic : FontStyles.Normal;
            Header = newHeader;
        }

        #endregion

        #region Ctrl+1/2/3
        /// <summary>
        /// Identity hook that lets subclasses remap a requested index before the driver and insert
        /// checks run.
        /// </summary>
        internal virtual int NormalizeTabIndex(int index) => index;

        /// <summary>
        /// A missing or non-numeric button tag falls back to 2, the extra page. After that it
        /// follows the same rules as `ChangeTab(int)`.
        /// </summary>
        internal virtual void ChangeTab(object sender, RoutedEventArgs e)
        {
            string tag = ((System.Windows.Controls.Button)sender).Tag?.ToString();
            int index;
            if (!int.TryParse(tag, out index))
                index = 2;
            index = NormalizeTabIndex(index);
            // Redis and MongoDB block every page, and ElasticSearch allows only the data page. A
            // blocked request shows a warning and returns before `RowDidChange`.
            if (DatabaseSv.database?.Driver() == SQLDriver.Redis || DatabaseSv.database?.Driver() == SQLDriver.MongoDB || (DatabaseSv.database?.Driver() == SQLDriver.ElasticSearch && index != DataTabIndex))
            {
                Alert.ShowInMain(Localizer.Localized("This_feature_is_not_available_for_this_driver"), Localizer.Localized("Warning"));
                return;
            }
            if (index == DataTabIndex)
            {
                // An item pending insert is not moved to the data page. The selection stays as it
                // was, but `RowDidChange` still runs.
                if (!Item.WillInsert)
                {
                    tabControl.SelectedIndex = DataTabIndex;
                }
            }
            else if (index == StructureTabIndex)
            {
                if (!IsNewViewItem())
                {
                    tabControl.SelectedIndex = StructureTabIndex;
                }
            }
            else if(index == CheckTabIndex && tabControl.Items.Count > CheckTabIndex)
            {
                if (!IsNewTableItem())
                {
                    tabControl.SelectedIndex = CheckTabIndex;
                }
            }
            else if(!IsNewTableItem())
            {
                tabControl.SelectedIndex = ExtraTabIndex;
            }
            // Runs after every request that passed the driver check, even when an insert check
            // left the selection unchanged.
            RowDidChange();
        }

        public void ChangeTab(int index)
        {
            index = NormalizeTabIndex(index);
            if (DatabaseSv.database?.Driver() == SQLDriver.Redis || DatabaseSv.database?.Driver() == SQLDriver.MongoDB || (DatabaseSv.database?.Driver() == SQLDriver.ElasticSearch && index != DataTabIndex))
            {
                Alert.ShowInMain(Localizer.Localized("This_feature_is_not_available_for_this_driver"),Localizer.Localized("Warning"));
                return;
            }
            if (index == DataTabIndex)
            {
                if (!Item.WillInsert)
                {
                    tabControl.SelectedIndex = DataTabIndex;
                }
            }
            else if (index == StructureTabIndex)
            {
                if (!IsNewViewItem())
                {
                    tabControl.SelectedIndex = StructureTabIndex;
                }
            }
            else if (index == CheckTabIndex && tabControl.Items.Count > CheckTabIndex)
            {
                if (!IsNewTableItem())
                {
                    tabControl.SelectedIndex = CheckTabIndex;
                }
            }
            else if(!IsNewTableItem())
            {
                tabControl.SelectedIndex = ExtraTabIndex;
            }
            RowDidChange();
        }
        #endregion

        #region Rename
        /// <summary>
        /// Acts only when the text differs from `LastName`. The previous name and the undo count
        /// are captured before `UpdateName` so the diagram service can rename pending keys against
        /// that earlier state. The undo entry records the edited name if there was one, and
        /// otherwise the original name.
        /// </summary>
        internal void ItemNameFieldLostFocus(object sender, RoutedEventArgs e)
        {
            if (Item != null)
            {
                if (sender is TextBox tbox && tbox.Text != Item.LastName)
                {
                    var preRenamedName = Item.LastName;
                    var preUndoCount = DatabaseSv.UndoStackCount;
                    var oldName = Item.EditedName ?? Item.Name;
                    Item.UpdateName(tbox.Text);
                    ItemNameChanged?.Invoke(this, null);

                    DatabaseSv.AddUndoStack(new ItemChangeObject(Item, ActionType.Rename, -1, oldName));
                    // `preUndoCount` was read before `AddUndoStack`, so it excludes the rename
                    // entry just pushed.
                    Source.Windows.Diagram.DiagramToolService.RenamePendingKeysByHand(DatabaseSv, Item, preRenamedName, preUndoCount);
                }
            }
        }
        #endregion

        #region Making this tab data's write-capable when being chosen
        /// <summary>
        /// Mirrors `_isTabbed`. Setting it also restyles the header that is already shown.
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
            if (Header is TabHeader th)
            {
                th.NameTbl.FontStyle = isTabbed ? FontStyles.Italic : FontStyles.Normal;
            }
        }

        /// <summary>
        /// Rows are forwarded only while this tab is the selected item of its parent `TabControl`;
        /// otherwise the change is dropped.
        /// </summary>
        internal virtual void RowChangedHandler(List<Drivers.SQL.Interfaces.RowInterface> rows, List<Drivers.SQL.Interfaces.ColumnInterface> columns, Drivers.SQL.Interfaces.RowType type, SQLItem item)
        {
            if (Parent is TabControl tc && tc.SelectedItem == this)
            {
                RowChanged?.Invoke(rows, columns, type, item);
            }
        }

        internal void CloseTab(object sender) {
            Closed?.Invoke(sender);
        }

        /// <summary>
        /// This overload always reports the tab itself as the sender, whatever the event source
        /// was.
        /// </summary>
        internal void CloseTab(object sender, EventArgs e) {
            CloseTab(this);
        }

        #endregion

        /// <summary>
        /// The indexer throws `KeyNotFoundException` if either key is missing. A value of the wrong
        /// type is skipped, leaving that table cache unchanged.
        /// </summary>
        internal virtual void LoadOptions(TableContentV4 table, Dictionary<string, object> options) {
            var columnSizeOption = options["columnSize"];
            var columnPositionOption = options["columnPosition"];

            var cachedColumnSize = columnSizeOption as Dictionary<string, DataGridLength>;

            if (cachedColumnSize != null)
                table.CachedColumnSize = cachedColumnSize;

            var cachedColumnPosition = columnPositionOption as Dictionary<string, int>;

            if (cachedColumnPosition != null) {
                table.CachedColumnPosition = cachedColumnPosition;
            }
        }

        /// <summary>
        /// A global default of "closed" wins over any saved state. Otherwise the filter opens if
        /// either the saved state or the default is "opened", and in any other case
        /// `WillShowFilter` is left untouched. A non-string `filterState` makes the cast throw.
        /// </summary>
        internal virtual void LoadAdvancedFilterState(TableDataController dataController, Dictionary<string, object> options)
        {
            var state = (string)options["filterState"];

            if (AppDelegate.AppSetting.GetDefaultAdvancedFilterState() == "closed")
            {
                dataController.WillShowFilter = false;
            }
            else if (state == "opened" || AppDelegate.AppSetting.GetDefaultAdvancedFilterState() == "opened")
            {
                dataController.WillShowFilter = true;
            }
        }

        /// <summary>
        /// Index 0 goes to the data content of tables and views, index 1 to their structure
        /// content, and index 2 only to a table's index content. Index 3 notifies nothing.
        /// </summary>
        public override void RowDidChange()
        {
            if (tabControl.SelectedIndex == 0)
            {
                if (this is TableTab tabletab)
                {
                    tabletab.TableData.RowDidChange();
                }
                if (this is ViewTab viewtab)
                {
                    viewtab.TableData.RowDidChange();
                }
            }
            if (tabControl.SelectedIndex == 1)
            {
                if (this is TableTab tabletab)
                {
                    tabletab.TableStructure.RowDidChange();
                }
                else if (this is ViewTab viewtab)
                {
                    viewtab.ViewStructure.RowDidChange();
                }
            }
            if(tabControl.SelectedIndex == 2)
            {
                if (this is TableTab tabletab)
                {
                    tabletab.TableIndex.RowDidChange();
                }
            }
        }

        /// <summary>
        /// Uses the same page-to-content mapping as `RowDidChange`. The check page, or a tab that
        /// is neither a table nor a view, gives false.
        /// </summary>
        internal override bool HasActiveRowSelection()
        {
            TableContentV4 tableContent = null;

            if (tabControl.SelectedIndex == DataTabIndex)
            {
                if (this is TableTab tableTab)
                {
                    tableContent = tableTab.TableData;
                }
                else if (this is ViewTab viewTab)
                {
                    tableContent = viewTab.TableData;
                }
            }
            else if (tabControl.SelectedIndex == StructureTabIndex)
            {
                if (this is TableTab tableTab)
                {
                    tableContent = tableTab.TableStructure;
                }
                else if (this is ViewTab viewTab)
                {
                    tableContent = viewTab.ViewStructure;
                }
            }
            else if (tabControl.SelectedIndex == ExtraTabIndex && this is TableTab tableTab2)
            {
                tableContent = tableTab2.TableIndex;
            }

            return tableContent != null && tableContent.EffectiveSelectedRowCount > 0;
        }

        /// <summary>
        /// Type matching is exact. Types "view" and "materializedview" are handled by
        /// `IsNewViewItem`.
        /// </summary>
        private bool IsNewTableItem()
        {
            return Item.WillInsert && Item.Type == "table";
        }

        private bool IsNewViewItem()
        {
            return Item.WillInsert && (Item.Type == "view" || Item.Type == "materializedview");
        }
    }
}
