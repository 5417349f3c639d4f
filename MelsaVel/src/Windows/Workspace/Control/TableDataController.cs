/*
 * Builds a table tab's data page entirely in code: a three-row grid with a collapsible filter bar
 * on top, the host's grid in the middle and a footer of page, row, filter, paging, SQL and export
 * buttons. Filter rows live in an observable collection bound to a code-built template. Applying
 * them turns each enabled row into a condition, either raw SQL text or one built by
 * DatabaseHelper, and joins them into CurrentFilterCondition before raising Filter so the host
 * reloads its rows. Rows are copied into a static cache keyed by connection, database, schema and
 * item name, so SetItem must come before LoadCachedFilters. Hidden columns and paging input reach
 * the host only through events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// The data page of a table or view tab: the filter bar (rows of column, operator and value,
    /// or raw SQL) above the grid (DataContent holds the tab's TableContentV4), and the footer
    /// with the page switch (data, structure and the extra page), add/delete row, filter, the row
    /// counter, paging (offset and limit) and the SQL preview and export of the filtered rows.
    /// The grid finds this controller through its DataContext for the column menu (filter with
    /// or hide a column).
    /// </summary>
    public class TableDataController : UserControl
    {
        /// <summary>
        /// A row with this column uses its value text as the whole condition (see Condition). Like
        /// AnyColumn, it is always offered in the column box.
        /// </summary>
        public const string RawSQLColumn = "Raw SQL";
        /// <summary>
        /// Appended to the column choices by RefreshColumnNames, and used by NewFilter when the
        /// primary-key default finds no key.
        /// </summary>
        public const string AnyColumn = "Any column";
        /// <summary>
        /// Compared with the default-column setting in NewFilter, where it is replaced by the
        /// item's first primary key column.
        /// </summary>
        public const string PrimaryKeyColumn = "Primary key (if exist)";
        /// <summary>
        /// Used both as the template row height and to size the bar: three rows give 3 × 34 + 4 =
        /// 106.
        /// </summary>
        private const double FilterRowHeight = 34;
        /// <summary>
        /// Below this width the labeled Add row and Filter buttons give way to their one-character
        /// versions.
        /// </summary>
        private const double NarrowWidth = 640;

        /// <summary>
        /// Receives the offset and limit parsed from the two paging boxes when Enter is pressed.
        /// </summary>
        public delegate void GotoOffsetEventHandler(int offset, int limit);
        /// <summary>
        /// Lets the host supply the live column list; with no subscriber or a null answer, Columns
        /// falls back to the item's cached fields.
        /// </summary>
        public delegate List<ColumnInterface> GetColumnsEventHandler();

        /// <summary>
        /// Raised when a paging box gains focus, and when Enter is pressed in one with text that
        /// does not parse as an integer.
        /// </summary>
        public event EventHandler ShowPaging;
        public event GotoOffsetEventHandler GotoOffset;
        /// <summary>
        /// The sender is the list of visible column names; an empty list means every column is
        /// shown.
        /// </summary>
        public event EventHandler ColumnFilter;
        /// <summary>
        /// Raised after ApplyFilters has set CurrentFilterCondition and saved the rows.
        /// </summary>
        public event EventHandler Filter;
        public event EventHandler ShowQuery;
        public event EventHandler ExportFilterResult;
        public event EventHandler DeleteSelectedRows;
        public event GetColumnsEventHandler GetColumnsEvent;
        public event EventHandler CountClicked;
        /// <summary>
        /// Raised only when HideFilter actually collapses a bar that was open.
        /// </summary>
        public event EventHandler AdvancedFilterClosed;

        /// <summary>Filters kept per item while the app runs, so a reopened tab gets them back.</summary>
        private static readonly Dictionary<string, List<AdvancedFilter>> FilterCache = new Dictionary<string, List<AdvancedFilter>>();

        /// <summary>
        /// Supplies the cache key, the database object that conditions are built for, and the query
        /// used to learn the columns.
        /// </summary>
        private readonly DatabaseService DatabaseSv;

        public SQLItem Item { get; set; }

        /// <summary>
        /// Row 0 is the filter bar (height 0 while hidden), row 1 holds DataContent at star height,
        /// and row 2 is the footer.
        /// </summary>
        public readonly Grid SplitView = new Grid();
        public readonly Grid DataContent = new Grid();
        public readonly ItemsControl AdvancedFilterControl = new ItemsControl();
        public readonly Button ShowDataTabButton;
        public readonly Button ShowStructureButton;
        public readonly Button ShowExtraButton;
        public readonly Button AddRowButton;
        public readonly Button AddRowButtonSmall;
        public readonly Button FilterButton;
        public readonly Button FilterButtonSmall;
        public readonly Button QueryCount;
        public readonly Button ShowPreviousPageButton;
        public readonly Button ShowNextPageButton;
        /// <summary>
        /// ValidatePagingButtons writes these boxes, and PagingKeyDown reads them back when Enter
        /// is pressed.
        /// </summary>
        public readonly TextBox OffsetTextBox = new TextBox { Width = 60, VerticalContentAlignment = VerticalAlignment.Center };
        public readonly TextBox LimitTextBox = new TextBox { Width = 60, VerticalContentAlignment = VerticalAlignment.Center };

        /// <summary>The filter rows shown in the bar.</summary>
        public ObservableCollection<AdvancedFilter> Filters { get; } = new ObservableCollection<AdvancedFilter>();

        /// <summary>The choices of a filter row's column box: the item's columns, "Any column", "Raw SQL".</summary>
        public ObservableCollection<string> ColumnNames { get; } = new ObservableCollection<string>();

        /// <summary>
        /// The operator box offers these strings, which are passed unchanged to
        /// DatabaseHelper.GetFilterCondition.
        /// </summary>
        public List<string> Formulas { get; } = new List<string>
        {
            "=", "<>", "<", ">", "<=", ">=",
            "Contains", "Not contains", "Contains - Case insensitive", "Not contains - Case insensitive",
            "Has prefix", "Has suffix", "Has prefix - Case insensitive", "Has suffix - Case insensitive",
            "IN", "NOT IN", "BETWEEN", "NOT BETWEEN", "LIKE", "NOT LIKE", "IS NULL", "IS NOT NULL"
        };

        /// <summary>The condition of the filters applied last; the tab loads its rows with it.</summary>
        public string CurrentFilterCondition { get; private set; } = "";

        /// <summary>Whether the filter bar opens with the first rows (the saved or default state).</summary>
        public bool WillShowFilter { get; set; }

        /// <summary>
        /// When false, opening the bar does not move the keyboard focus; set through
        /// SetWillFocusOnSearch.
        /// </summary>
        private bool WillFocusOnSearch = true;
        /// <summary>
        /// Set by the first ShowFilterIfNeeded call and never reset, not even by SetItem.
        /// </summary>
        private bool FilterShownOnce;
        /// <summary>
        /// Ordinal comparison, so column names that differ only in case are hidden separately.
        /// </summary>
        private readonly HashSet<string> HiddenColumns = new HashSet<string>(StringComparer.Ordinal);

        public TableDataController(DatabaseService databaseSv)
        {
            DatabaseSv = databaseSv;
            // The filter template reaches ColumnNames and Formulas through the DataContext of its
            // ItemsControl ancestor, which inherits this controller.
            DataContext = this;

            ShowDataTabButton = FooterButton(Localizer.Localized("Data"));
            ShowStructureButton = FooterButton(Localizer.Localized("Structure"));
            ShowExtraButton = FooterButton(Localizer.Localized("Index"));
            // ItemTab.ChangeTab reads the page from the button's tag.
            ShowDataTabButton.Tag = "0";
            ShowStructureButton.Tag = "1";
            ShowExtraButton.Tag = "2";
            AddRowButton = FooterButton(Localizer.Localized("Add_row"));
            AddRowButtonSmall = FooterButton("+");
            var deleteButton = FooterButton("−");
            // Only raises the event; the host decides which rows are selected and deletes them.
            deleteButton.Click += (o, e) => DeleteSelectedRows?.Invoke(this, EventArgs.Empty);
            FilterButton = FooterButton(Localizer.Localized("Filter"));
            FilterButtonSmall = FooterButton("⌕");
            // Starts with no text, and nothing in this controller sets any. Clicks are forwarded
            // to CountClicked with the button as sender.
            QueryCount = FooterButton("");
            QueryCount.Click += (o, e) => CountClicked?.Invoke(o, e);
            ShowPreviousPageButton = FooterButton("‹");
            ShowNextPageButton = FooterButton("›");
            var sqlButton = FooterButton(Localizer.Localized("SQL"));
            sqlButton.Click += (o, e) => ShowQuery?.Invoke(this, EventArgs.Empty);
            var exportButton = FooterButton(Localizer.Localized("Export"));
            exportButton.Click += (o, e) => ExportFilterResult?.Invoke(this, EventArgs.Empty);

            // The page switch is one segment: a border around the three buttons.
            var pages = new StackPanel { Orientation = Orientation.Horizontal };
            pages.Children.Add(ShowDataTabButton);
            pages.Children.Add(ShowStructureButton);
            pages.Children.Add(ShowExtraButton);
            var segment = new Border { Child = pages, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Margin = new Thickness(4, 0, 4, 0) };
            segment.SetResourceReference(Border.BorderBrushProperty, "ControlBorderColorBrush");
            // The Data page starts marked as the selected segment.
            HookButton.SetIsSelected(ShowDataTabButton, true);

            var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            left.Children.Add(segment);
            left.Children.Add(AddRowButton);
            left.Children.Add(AddRowButtonSmall);
            left.Children.Add(deleteButton);
            left.Children.Add(FilterButton);
            left.Children.Add(FilterButtonSmall);

            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            right.Children.Add(sqlButton);
            right.Children.Add(exportButton);
            right.Children.Add(ShowPreviousPageButton);
            right.Children.Add(OffsetTextBox);
            right.Children.Add(LimitTextBox);
            right.Children.Add(ShowNextPageButton);

            // QueryCount is added last, so LastChildFill stretches it across the space between the
            // left and right groups.
            var footer = new DockPanel { LastChildFill = true, Height = 32 };
            DockPanel.SetDock(left, Dock.Left);
            DockPanel.SetDock(right, Dock.Right);
            footer.Children.Add(left);
            footer.Children.Add(right);
            footer.Children.Add(QueryCount);
            footer.SetResourceReference(Panel.BackgroundProperty, "WindowBackgroundSecondaryBrush");

            OffsetTextBox.ToolTip = Localizer.Localized("Offset");
            LimitTextBox.ToolTip = Localizer.Localized("Limit");
            OffsetTextBox.GotKeyboardFocus += (o, e) => ShowPaging?.Invoke(this, EventArgs.Empty);
            LimitTextBox.GotKeyboardFocus += (o, e) => ShowPaging?.Invoke(this, EventArgs.Empty);
            OffsetTextBox.KeyDown += PagingKeyDown;
            LimitTextBox.KeyDown += PagingKeyDown;

            AdvancedFilterControl.ItemsSource = Filters;
            AdvancedFilterControl.ItemTemplate = BuildFilterTemplate();
            var filterScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = AdvancedFilterControl };

            // The filter bar starts at height 0, which IsFilterShown reads as hidden.
            SplitView.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
            SplitView.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            SplitView.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(filterScroll, 0);
            Grid.SetRow(DataContent, 1);
            Grid.SetRow(footer, 2);
            SplitView.Children.Add(filterScroll);
            SplitView.Children.Add(DataContent);
            SplitView.Children.Add(footer);
            Content = SplitView;

            SizeChanged += (o, e) => UpdateCompactButtons();
            // During construction ActualWidth is still 0, which UpdateCompactButtons treats as
            // wide, so the labeled buttons show until the first SizeChanged.
            UpdateCompactButtons();
        }

        private static Button FooterButton(string text)
        {
            var button = new Button { Content = text, MinWidth = 28, Margin = new Thickness(2, 0, 2, 0) };
            // A resource reference rather than a fixed style, so a theme change restyles the
            // buttons.
            button.SetResourceReference(StyleProperty, "IconButtonStyle");
            return button;
        }

        /// <summary>A filter row: on/off, column, operator, value, add and remove buttons.</summary>
        private DataTemplate BuildFilterTemplate()
        {
            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            // A fixed height keeps the bar-height formula in ShowFilter in step with the rows.
            row.SetValue(HeightProperty, FilterRowHeight);

            var enabled = new FrameworkElementFactory(typeof(CheckBox));
            enabled.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(AdvancedFilter.IsEnabled)) { Mode = BindingMode.TwoWay });
            enabled.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            row.AppendChild(enabled);

            var column = new FrameworkElementFactory(typeof(ComboBox));
            column.SetValue(WidthProperty, 160.0);
            // Each row's DataContext is its AdvancedFilter, so the list of choices is read from
            // the ancestor ItemsControl's DataContext instead.
            column.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("DataContext." + nameof(ColumnNames)) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ItemsControl), 1) });
            column.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(AdvancedFilter.Column)) { Mode = BindingMode.TwoWay });
            row.AppendChild(column);

            var formula = new FrameworkElementFactory(typeof(ComboBox));
            formula.SetValue(WidthProperty, 150.0);
            formula.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("DataContext." + nameof(Formulas)) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ItemsControl), 1) });
            formula.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(AdvancedFilter.Formula)) { Mode = BindingMode.TwoWay });
            row.AppendChild(formula);

            var value = new FrameworkElementFactory(typeof(TextBox));
            value.SetValue(MinWidthProperty, 240.0);
            value.SetValue(VerticalContentAlignmentProperty, VerticalAlignment.Center);
            // Updates on each keystroke, so Value already holds the typed text when Enter triggers
            // ApplyFilters.
            value.SetBinding(TextBox.TextProperty, new Binding(nameof(AdvancedFilter.Value)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            // Enter applies the filters and Escape hides the bar (see FilterValueKeyDown).
            value.AddHandler(KeyDownEvent, new KeyEventHandler(FilterValueKeyDown));
            row.AppendChild(value);

            var status = new FrameworkElementFactory(typeof(TextBlock));
            status.SetBinding(TextBlock.TextProperty, new Binding(nameof(AdvancedFilter.AppliedStatus)));
            status.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            status.SetValue(MarginProperty, new Thickness(6, 0, 6, 0));
            row.AppendChild(status);

            var add = new FrameworkElementFactory(typeof(Button));
            add.SetValue(ContentProperty, "+");
            add.SetValue(WidthProperty, 26.0);
            // The button's DataContext is the row's filter, so the new row is inserted directly
            // below it.
            add.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((o, e) => AddFilterAfter((o as FrameworkElement)?.DataContext as AdvancedFilter)));
            row.AppendChild(add);

            var remove = new FrameworkElementFactory(typeof(Button));
            remove.SetValue(ContentProperty, "−");
            remove.SetValue(WidthProperty, 26.0);
            remove.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((o, e) => RemoveFilter((o as FrameworkElement)?.DataContext as AdvancedFilter)));
            row.AppendChild(remove);

            var apply = new FrameworkElementFactory(typeof(Button));
            apply.SetValue(ContentProperty, Localizer.Localized("Apply"));
            // Every row's Apply button applies the whole set, not just its own row.
            apply.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((o, e) => ApplyFilters()));
            row.AppendChild(apply);

            return new DataTemplate(typeof(AdvancedFilter)) { VisualTree = row };
        }

        private void UpdateCompactButtons()
        {
            // Width 0 means layout has not run yet; that case counts as wide.
            bool narrow = ActualWidth > 0 && ActualWidth < NarrowWidth;
            AddRowButton.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
            AddRowButtonSmall.Visibility = narrow ? Visibility.Visible : Visibility.Collapsed;
            FilterButton.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
            FilterButtonSmall.Visibility = narrow ? Visibility.Visible : Visibility.Collapsed;
        }

        #region Item and columns

        /// <summary>
        /// Hidden columns belong to the previous item, so they are cleared here. Filters stay until
        /// LoadCachedFilters replaces them.
        /// </summary>
        public void SetItem(SQLItem item)
        {
            Item = item;
            HiddenColumns.Clear();
            RefreshColumnNames();
        }

        private static string CacheKey(DatabaseService databaseSv, SQLItem item)
        {
            // Null parts become empty text, giving for example "k|db||orders". Tabs for the same
            // item on the same connection and database share one cache entry.
            return $"{databaseSv?.connection?.Key}|{databaseSv?.DatabaseName}|{item?.Schema}|{item?.Name}";
        }

        private List<ColumnInterface> Columns()
        {
            // The host's answer comes first, then the item's cached fields, and finally an empty
            // list.
            return GetColumnsEvent?.Invoke() ?? Item?.CachedField ?? new List<ColumnInterface>();
        }

        private void RefreshColumnNames()
        {
            // Blank names are dropped. When the sort setting is 1 the names are sorted
            // case-insensitively; otherwise they keep the column order.
            var names = Columns().Select(column => column.Name).Where(name => !string.IsNullOrEmpty(name)).ToList();
            if (AppDelegate.AppSetting.DefaultAvancedFilterColumnSort == 1)
            {
                names.Sort(StringComparer.OrdinalIgnoreCase);
            }
            names.Add(AnyColumn);
            names.Add(RawSQLColumn);
            // A column named by an existing row that is no longer among the item's columns is kept
            // as a choice, so that row's column box still has a matching entry.
            foreach (var filter in Filters)
            {
                if (!string.IsNullOrEmpty(filter.Column) && !names.Contains(filter.Column))
                    names.Add(filter.Column);
            }
            // The collection is refilled in place because every column box in the template binds
            // to this same instance.
            ColumnNames.Clear();
            foreach (var name in names)
                ColumnNames.Add(name);
        }

        /// <summary>A complete result (no projection) gives the item its column list.</summary>
        public void UpdateCachedField(SQLItem item, QueryResultInterface res)
        {
            if (item == null || res?.Columns == null || res.Columns.Count == 0)
            {
                return;
            }
            // The list is replaced only when none exists or the result is wider. With 3 cached
            // columns, a 5-column result replaces it, while a 2-column projection leaves it alone.
            if (item.CachedField == null || item.CachedField.Count < res.Columns.Count)
            {
                item.CachedField = res.Columns.ToList();
                RefreshColumnNames();
            }
        }

        /// <summary>Without a cached column list, one row is fetched in the background to learn it.</summary>
        public async void LoadCachedFieldAsyncIfNeeded()
        {
            // The item is captured before the await, so the check after the await can tell whether
            // SetItem has switched items in the meantime.
            var item = Item;
            if (item == null || item.CachedField != null || DatabaseSv?.database == null)
            {
                RefreshColumnNames();
                return;
            }
            // The one-row query runs off the UI thread. The code after the await continues on the
            // dispatcher, where ColumnNames may be changed.
            var result = await Task.Run(() => DatabaseSv.ExecuteQuery(DatabaseSv.FetchRowQuery(item, 1)));
            // Status 0 counts as success. A result for an item that is no longer current is
            // dropped.
            if (result != null && result.Status == 0 && result.Columns != null && ReferenceEquals(item, Item))
            {
                item.CachedField = result.Columns;
                RefreshColumnNames();
            }
        }

        /// <summary>The filter preferences changed: the column list is sorted again.</summary>
        public void UpdateAdvancedFilterSetting()
        {
            RefreshColumnNames();
            // Rebuilds the row containers so their combo boxes pick up the refreshed list.
            AdvancedFilterControl.Items.Refresh();
        }

        #endregion

        #region Column visibility

        /// <summary>
        /// An empty list means nothing is hidden. Otherwise the result is the column order minus
        /// the hidden names: columns id, name, age with name hidden give [id, age].
        /// </summary>
        public List<string> CopyAppliedColumnNames()
        {
            if (HiddenColumns.Count == 0)
            {
                return new List<string>();
            }
            return Columns().Select(column => column.Name).Where(name => !HiddenColumns.Contains(name)).ToList();
        }

        /// <summary>
        /// Wired to the grid's column menu; the sender is the column name, and anything else is
        /// ignored.
        /// </summary>
        public void HideColumn(object sender, EventArgs e)
        {
            if (sender is string name)
            {
                HiddenColumns.Add(name);
                ColumnFilter?.Invoke(CopyAppliedColumnNames(), EventArgs.Empty);
            }
        }

        public void ShowColumn(string name)
        {
            // The event is raised only if the name was actually hidden.
            if (HiddenColumns.Remove(name))
            {
                ColumnFilter?.Invoke(CopyAppliedColumnNames(), EventArgs.Empty);
            }
        }

        public void ShowAllColumns(object sender, EventArgs e)
        {
            HiddenColumns.Clear();
            // Sends the empty list that means every column is shown.
            ColumnFilter?.Invoke(new List<string>(), EventArgs.Empty);
        }

        /// <summary>"Filter with this column": a row for the column, with the bar open on its value.</summary>
        public void FilterColumn(object sender, EventArgs e)
        {
            if (sender is not string name)
            {
                return;
            }
            // The row names the clicked column and takes its operator from settings, with an empty
            // value for the user to fill in.
            var filter = NewFilter(name);
            Filters.Add(filter);
            RefreshColumnNames();
            ShowOrFocusAdvancedFilter();
        }

        #endregion

        #region Filters

        private AdvancedFilter NewFilter(string column = null)
        {
            var defaultColumn = AppDelegate.AppSetting.GetDefaultAdvancedFilterColumn();
            // The primary-key default applies only when no column is given. It becomes the item's
            // first key column, or AnyColumn when there is no item or no key.
            if (column == null && defaultColumn == PrimaryKeyColumn)
            {
                column = Item?.Primary?.FirstOrDefault() ?? AnyColumn;
            }
            return new AdvancedFilter
            {
                IsEnabled = true,
                Column = column ?? defaultColumn,
                Formula = AppDelegate.AppSetting.GetDefaultAdvancedFilterOperator(),
                Value = ""
            };
        }

        private void AddFilterAfter(AdvancedFilter filter)
        {
            // A null anchor appends at the end. An anchor not in the list gives IndexOf −1 + 1 =
            // 0, so the row goes first; the clamp keeps the index in range.
            int index = filter == null ? Filters.Count : Filters.IndexOf(filter) + 1;
            Filters.Insert(Math.Max(0, Math.Min(index, Filters.Count)), NewFilter());
        }

        private void RemoveFilter(AdvancedFilter filter)
        {
            if (filter == null)
            {
                return;
            }
            // Read before removal because re-applying is only needed when the removed row was part
            // of the loaded condition.
            bool applied = filter.IsFilterApplied;
            Filters.Remove(filter);
            if (Filters.Count == 0)
            {
                // Removing the last row also collapses the bar.
                HideFilter();
            }
            if (applied)
            {
                ApplyFilters();
            }
        }

        private void FilterValueKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                ApplyFilters();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                HideFilter();
                e.Handled = true;
            }
        }

        private string Condition(AdvancedFilter filter)
        {
            if (filter.Column == RawSQLColumn)
            {
                // Raw SQL is trimmed and used as is; the row's operator plays no part.
                return (filter.Value ?? "").Trim();
            }
            // Other rows are turned into a condition by DatabaseHelper from the database, value,
            // column, operator and the current column list.
            return DatabaseHelper.GetFilterCondition(DatabaseSv.database, filter.Value, filter.Column, filter.Formula, Columns());
        }

        /// <summary>
        /// The enabled filters joined by <paramref name="op"/>; with <paramref name="appliedOnly"/>
        /// only those applied last.
        /// </summary>
        public string BuildConditionString(string op, bool appliedOnly = false)
        {
            // Disabled rows are skipped, and rows whose condition comes out blank are dropped.
            var conditions = Filters
                .Where(filter => filter.IsEnabled && (!appliedOnly || filter.IsFilterApplied))
                .Select(Condition)
                .Where(condition => !string.IsNullOrWhiteSpace(condition))
                .ToList();
            // No conditions give "", and a single one is returned without parentheses.
            if (conditions.Count <= 1)
            {
                return conditions.FirstOrDefault() ?? "";
            }
            // An ElasticSearch database combines the conditions its own way instead of with text
            // joining.
            if (DatabaseSv.database is MelsaVel.Source.Drivers.ElasticSearch.ESDatabase)
            {
                return MelsaVel.Source.Drivers.ElasticSearch.ESDatabase.CombineFilterConditions(conditions, op);
            }
            // Conditions a=1 and b=2 with "AND" give "(a=1) AND (b=2)".
            return string.Join($" {op} ", conditions.Select(condition => $"({condition})"));
        }

        /// <summary>The enabled rows become the applied filter and the tab reloads its rows.</summary>
        private void ApplyFilters()
        {
            foreach (var filter in Filters)
            {
                // A row counts as applied when it is enabled and its condition is not blank. Its
                // status is cleared until UpdateFilterState reports the load result.
                filter.IsFilterApplied = filter.IsEnabled && !string.IsNullOrWhiteSpace(Condition(filter));
                filter.AppliedStatus = "";
            }
            // Built from the flags just set, so it covers exactly the enabled rows with non-blank
            // conditions.
            CurrentFilterCondition = BuildConditionString("AND", true);
            // Saved before Filter is raised, so a reopened tab gets the same rows even if loading
            // fails.
            SaveFilters();
            Filter?.Invoke(this, EventArgs.Empty);
        }

        public void AddQuickFilter(string column, string value, string op)
        {
            // Always adds a new row, even when an identical one already exists.
            Filters.Add(new AdvancedFilter { IsEnabled = true, Column = column, Formula = op, Value = value });
            RefreshColumnNames();
            ShowFilter(false);
            ApplyFilters();
        }

        /// <summary>The filter (from a database search) is added unless the same one is there, then applied.</summary>
        public void AddFilterIfNeeded(AdvancedFilter filter)
        {
            if (filter == null)
            {
                return;
            }
            // Duplicates are matched by column, operator and value only. A matching row that is
            // disabled stays disabled, so ApplyFilters leaves it out.
            if (!Filters.Any(f => f.Column == filter.Column && f.Formula == filter.Formula && f.Value == filter.Value))
            {
                filter.IsEnabled = true;
                Filters.Add(filter);
                RefreshColumnNames();
            }
            ShowFilter(false);
            ApplyFilters();
        }

        /// <summary>The SQL condition is added as a raw SQL filter unless it is there, then applied.</summary>
        public void AddQueryIfNeeded(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return;
            }
            // The "=" is only a placeholder, because Condition ignores the operator for raw SQL
            // rows.
            AddFilterIfNeeded(new AdvancedFilter { IsEnabled = true, Column = RawSQLColumn, Formula = "=", Value = query });
        }

        /// <summary>After the rows loaded, the applied filters say so.</summary>
        public void UpdatedFilters()
        {
            foreach (var filter in Filters)
            {
                // Rows that are applied keep the status set by UpdateFilterState.
                if (!filter.IsFilterApplied)
                {
                    filter.AppliedStatus = "";
                }
            }
        }

        public void UpdateFilterState(bool success)
        {
            foreach (var filter in Filters.Where(filter => filter.IsFilterApplied))
            {
                // Every applied row shows the same outcome, because the conditions ran as one
                // query.
                filter.AppliedStatus = success ? Localizer.Localized("Applied") : Localizer.Localized("Error");
            }
        }

        public void SaveFilters()
        {
            if (Item == null)
            {
                return;
            }
            // Copies are stored so later edits to the bound rows do not change the cache.
            // AppliedStatus is not kept.
            FilterCache[CacheKey(DatabaseSv, Item)] = Filters.Select(filter => new AdvancedFilter
            {
                IsEnabled = filter.IsEnabled,
                Column = filter.Column,
                Formula = filter.Formula,
                Value = filter.Value,
                IsFilterApplied = filter.IsFilterApplied
            }).ToList();
        }

        public void LoadCachedFilters()
        {
            // The rows are cleared even when there is no item or no cache entry, so another item's
            // rows never carry over.
            Filters.Clear();
            if (Item != null && FilterCache.TryGetValue(CacheKey(DatabaseSv, Item), out var cached))
            {
                foreach (var filter in cached)
                {
                    // Copied again so that editing the shown rows leaves the cached list unchanged
                    // until the next SaveFilters.
                    Filters.Add(new AdvancedFilter
                    {
                        IsEnabled = filter.IsEnabled,
                        Column = filter.Column,
                        Formula = filter.Formula,
                        Value = filter.Value,
                        IsFilterApplied = filter.IsFilterApplied
                    });
                }
            }
            RefreshColumnNames();
            // Recomputed from the restored applied flags so the first load can use them. Filter is
            // not raised here.
            CurrentFilterCondition = BuildConditionString("AND", true);
            if (Filters.Any(filter => filter.IsFilterApplied))
            {
                // This only turns the flag on; an earlier true value survives a cache entry with
                // no applied rows.
                WillShowFilter = true;
            }
        }

        #endregion

        #region Filter bar

        /// <summary>
        /// A shown bar is at least 1 × 34 + 4 = 38 high and a hidden one is 0, so 10 separates
        /// them.
        /// </summary>
        private bool IsFilterShown => SplitView.RowDefinitions[0].Height.Value >= 10;

        private void ShowFilter(bool focus)
        {
            // Opening an empty bar always adds one default row to edit.
            if (Filters.Count == 0)
            {
                Filters.Add(NewFilter());
            }
            // Two rows give 2 × 34 + 4 = 72. Eight rows are capped at five, giving 174, and the
            // rest scroll.
            SplitView.RowDefinitions[0].Height = new GridLength(Math.Min(Filters.Count, 5) * FilterRowHeight + 4);
            if (focus && WillFocusOnSearch)
            {
                // Deferred to Loaded priority so the container for a row just added exists before
                // it is searched for.
                Dispatcher.BeginInvoke(new Action(FocusLastFilterValue), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        private void HideFilter()
        {
            // Returns early when the bar is already hidden, so AdvancedFilterClosed is not raised
            // again.
            if (!IsFilterShown)
            {
                return;
            }
            SplitView.RowDefinitions[0].Height = new GridLength(0);
            AdvancedFilterClosed?.Invoke(this, EventArgs.Empty);
        }

        private void FocusLastFilterValue()
        {
            if (Filters.Count == 0)
            {
                return;
            }
            // The template's StackPanel is the first visual child of the row's ContentPresenter,
            // and its first TextBox is the value box.
            var container = AdvancedFilterControl.ItemContainerGenerator.ContainerFromIndex(Filters.Count - 1) as ContentPresenter;
            if (container == null || VisualChildCount(container) == 0)
            {
                return;
            }
            if (System.Windows.Media.VisualTreeHelper.GetChild(container, 0) is Panel panel)
            {
                panel.Children.OfType<TextBox>().FirstOrDefault()?.Focus();
            }
        }

        private static int VisualChildCount(DependencyObject element) => System.Windows.Media.VisualTreeHelper.GetChildrenCount(element);

        public void ToggleFilter()
        {
            if (IsFilterShown)
                HideFilter();
            else
                ShowFilter(true);
        }

        public void ShowOrFocusAdvancedFilter()
        {
            ShowFilter(true);
        }

        /// <summary>The saved state opens the bar with the first rows, once.</summary>
        public void ShowFilterIfNeeded()
        {
            // Only the first call can open the bar; later loads leave it as the user set it.
            if (FilterShownOnce)
            {
                return;
            }
            FilterShownOnce = true;
            if (WillShowFilter)
            {
                ShowFilter(false);
            }
        }

        /// <summary>Whether opening the filter bar moves the keyboard focus into it.</summary>
        public void SetWillFocusOnSearch(bool willFocus)
        {
            WillFocusOnSearch = willFocus;
        }

        #endregion

        #region Footer

        /// <summary>The extra page button names a localized page (Index, Check).</summary>
        public void ConfigureExtraTab(string key, double width)
        {
            // Localizes the key and then sets the text and width like ConfigureExtraTabText.
            ConfigureExtraTabText(Localizer.Localized(key), width);
        }

        public void ConfigureExtraTabText(string text, double width)
        {
            ShowExtraButton.Content = text;
            ShowExtraButton.Width = width;
        }

        public void SetExtraTabVisible(bool visible)
        {
            ShowExtraButton.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Back only past the first page; forward only after a full page.</summary>
        public void ValidatePagingButtons(int totalRows, int offset, int limit)
        {
            // With offset 0, limit 100 and 100 rows, Back is disabled and Forward enabled. With 40
            // rows Forward is disabled, and a limit of 0 always disables it.
            ShowPreviousPageButton.IsEnabled = offset > 0;
            ShowNextPageButton.IsEnabled = limit > 0 && totalRows >= limit;
            OffsetTextBox.Text = $"{offset}";
            LimitTextBox.Text = $"{limit}";
        }

        private void PagingKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }
            // Both boxes must parse as integers; values such as negatives are passed on as typed.
            // Enter is marked handled either way.
            if (int.TryParse(OffsetTextBox.Text.Trim(), out int offset) && int.TryParse(LimitTextBox.Text.Trim(), out int limit))
            {
                GotoOffset?.Invoke(offset, limit);
            }
            else
            {
                ShowPaging?.Invoke(this, EventArgs.Empty);
            }
            e.Handled = true;
        }

        #endregion
    }
}
