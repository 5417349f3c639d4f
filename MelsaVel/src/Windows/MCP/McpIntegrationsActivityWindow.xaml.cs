/*
 * Shows a window with two sections: a table of audit-log activity entries and a table of currently
 * connected clients, plus a read-only JSON details pane for whatever rows are selected. Present
 * keeps a single instance in a static field and reuses it. Activity loads run on background tasks,
 * and their results are dropped when a newer reload has started. Loaded rows pass through the
 * search filter, a stable sort and ReloadTable, which puts back selection, current cell, scroll
 * offsets and focus. Audit-log, server-status and theme events are marshalled to the dispatcher
 * and ignored once the window is closed or the other section is showing.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;
using ICSharpCode.AvalonEdit.Highlighting;
using Newtonsoft.Json.Linq;
using MelsaVel.Source.MCP;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace.Control;
using WpfWindow = System.Windows.Window;

namespace MelsaVel.Source.Windows.MCP;
using MelsaVel = global::MelsaVel.Source.MCP.MelsaVel;

public partial class MCPIntegrationsActivityWindow : WpfWindow {
    /// <summary>
    /// The window Present shows and reuses. The Closed handler resets it to null only while it
    /// still refers to the instance that is closing.
    /// </summary>
    private static MCPIntegrationsActivityWindow? presentedController;
    /// <summary>
    /// Table cells and details JSON show local dates in this format, using the invariant culture,
    /// so the text does not change with the user's locale.
    /// </summary>
    private const string ShortDateFormat = "yyyy-MM-dd HH:mm";
    /// <summary>
    /// Stamp used in the default export file name. It has no separators that are awkward in file
    /// names.
    /// </summary>
    private const string FileDateFormat = "yyyyMMdd-HHmmss";
    /// <summary>
    /// Largest number of audit rows asked for per query. The activity table, the status count and
    /// CSV export never hold more rows than the query returns.
    /// </summary>
    private const int ActivityQueryLimit = 1_000;
    /// <summary>
    /// Height of the details pane when the saved setting is missing, NaN, infinite or not positive.
    /// </summary>
    private const double DefaultDetailsHeight = 312.0;
    /// <summary>
    /// Reference point for turning stored timestamp seconds into DateTime values in
    /// FormatUnixTimestamp.
    /// </summary>
    private static readonly DateTime UnixEpoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Starting widths per column key. A key without an entry gets 140 in
    /// ConfigureActivityTableColumns.
    /// </summary>
    private static readonly Dictionary<string, double> ActivityColumnWidths = new(StringComparer.Ordinal) {
        ["status"] = 90,
        ["timestamp"] = 130,
        ["category"] = 120,
        ["token_name"] = 150,
        ["token_prefix"] = 95,
        ["client_address"] = 150,
        ["connection_id"] = 230,
        ["action"] = 220,
        ["query"] = 240,
        ["raw"] = 320,
    };
    /// <summary>
    /// The order here fixes the index of each value in ActivityRowItem.Cells, the header text, the
    /// JSON keys, the CSV header and the keys passed to MCPAuditLogRow.Value. Reordering or
    /// renaming an entry changes all of these together.
    /// </summary>
    private static readonly string[] ActivityColumns = [
        "status", "timestamp", "category", "token_name", "token_prefix", "client_address",
        "connection_id", "action", "query", "raw",
    ];
    /// <summary>
    /// Columns drawn with the monospaced cell style. "status" is left out because it has a style of
    /// its own.
    /// </summary>
    private static readonly HashSet<string> FixedPitchActivityColumns = new(StringComparer.Ordinal) {
        "token_prefix", "client_address", "connection_id", "query", "raw",
    };

    /// <summary>
    /// Index 0 is always the "all tokens" entry with a null Id. The indices match TokenComboBox
    /// items one to one, which SelectedTokenId relies on.
    /// </summary>
    private List<TokenFilter> tokenFilters = [];
    /// <summary>
    /// Unfiltered rows from the last completed activity query. Search filtering and sorting derive
    /// activityRows from this list.
    /// </summary>
    private List<ActivityRowItem> allActivityRows = [];
    /// <summary>
    /// The filtered and sorted list bound to ActivityGrid. Selection, export, the status count and
    /// details all read this list.
    /// </summary>
    private List<ActivityRowItem> activityRows = [];
    /// <summary>
    /// Unfiltered snapshot of connected clients. clientRows holds the filtered and sorted view
    /// bound to ClientGrid.
    /// </summary>
    private List<ClientRowItem> allClientRows = [];
    private List<ClientRowItem> clientRows = [];
    /// <summary>
    /// Null means no header has been clicked yet: activity then shows the newest timestamp first,
    /// and clients show the newest connection first.
    /// </summary>
    private string? activitySortKey;
    private string? clientSortKey;
    /// <summary>
    /// Starts true so that the first click on a header sorts ascending.
    /// </summary>
    private bool activitySortAscending = true;
    private bool clientSortAscending = true;
    /// <summary>
    /// Bumped by each ReloadActivity call. A background load compares its captured value with this
    /// field and discards its results if they no longer match.
    /// </summary>
    private int activityReloadGeneration;
    /// <summary>
    /// These are counters rather than flags so suppression nests. While a counter is above zero,
    /// the matching handler ignores events raised by programmatic changes.
    /// </summary>
    private int suppressSelectionEvents;
    private int suppressTokenSelection;
    private int suppressSearchEvents;
    /// <summary>
    /// Set first thing in OnClosed. Async continuations and dispatcher callbacks check it so they
    /// do not touch a closed window.
    /// </summary>
    private bool isClosed;

    /// <summary>
    /// The order matters. Columns exist before any rows bind, and the token menu is seeded with
    /// only "all tokens" so that SelectedTokenId works. Control events are wired after setup so
    /// configuring does not start reloads, and AuditLogDidChange queues the first activity load
    /// through the dispatcher.
    /// </summary>
    public MCPIntegrationsActivityWindow() {
        InitializeComponent();
        ConfigureActivityTableColumns();
        ConfigureDetailsTextView();
        RestoreSplitPosition();
        ReloadTokenFilterMenu(null, Array.Empty<MCPAuthToken>());
        ConfigureControlEvents();
        ConfigureObservers();
        UpdateSectionVisibility();
        ReloadTheme();
        AuditLogDidChange();
    }

    /// <summary>
    /// Callers may be on any thread. Off the UI thread, the method re-posts itself to the
    /// application dispatcher and returns.
    /// </summary>
    public static void Present() {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess()) {
            dispatcher.BeginInvoke(new Action(Present));
            return;
        }

        var controller = presentedController;
        if (controller == null) {
            controller = new MCPIntegrationsActivityWindow();
            // Separate local copy so the Closed lambda compares against this exact instance.
            var createdController = controller;
            createdController.Closed += (_, _) => {
                // Guards against an older window's Closed event clearing a newer window stored in
                // the field.
                if (ReferenceEquals(presentedController, createdController)) {
                    presentedController = null;
                }
            };
            presentedController = controller;
            controller.Show();
        } else if (!controller.IsVisible) {
            controller.Show();
        }

        SystemService.ActivateWindow(controller);
        // Every Present call reloads the visible section, including when the window was already
        // open.
        controller.RefreshVisibleSection();
    }

    /// <summary>
    /// Reloads only the section in view. The hidden section is reloaded when the user switches to
    /// it, in SectionChanged.
    /// </summary>
    public void RefreshVisibleSection() {
        if (CurrentSection == Section.ActivityLog) {
            ReloadActivity();
        } else {
            ReloadClients();
        }
    }

    /// <summary>
    /// isClosed is set before anything else so callbacks already queued on the dispatcher return
    /// early. The static events are unsubscribed so a closed window is neither updated nor kept
    /// referenced by them. A failed server-status unsubscribe is logged, and the theme unsubscribe
    /// and split saving still run.
    /// </summary>
    protected override void OnClosed(EventArgs e) {
        isClosed = true;
        MCPAuditLogStorage.DidChange -= OnAuditLogDidChange;
        try {
            MCPServerManager.Shared.StatusDidChange -= OnServerStatusDidChange;
        } catch (Exception ex) {
            MelsaVel.Notice("Activity window could not unsubscribe from server status: " + ex.Message);
        }
        TPTheme.ThemeChanged -= OnThemeChanged;
        SaveSplitPosition();
        base.OnClosed(e);
    }

    /// <summary>
    /// Builds the activity columns in code from ActivityColumns. Each column binds one-time to
    /// Cells[index], so cell text is fixed when the ActivityRowItem is created. SortMemberPath is
    /// set to the column key, and ActivityGridSorting stores that key as activitySortKey.
    /// </summary>
    private void ConfigureActivityTableColumns() {
        ActivityGrid.Columns.Clear();
        var textStyle = (Style)FindResource("MCPCellTextStyle");
        var monoTextStyle = (Style)FindResource("MCPMonoCellTextStyle");
        var statusTextStyle = (Style)FindResource("MCPStatusCellTextStyle");
        var headerTemplate = (DataTemplate)FindResource("MCPPlainHeaderTemplate");
        for (var index = 0; index < ActivityColumns.Length; index++) {
            var column = ActivityColumns[index];
            Style style;
            // "status" gets its own style. Fixed-pitch columns get the mono style, and every other
            // column gets the plain text style.
            if (column == "status") {
                style = statusTextStyle;
            } else if (FixedPitchActivityColumns.Contains(column)) {
                style = monoTextStyle;
            } else {
                style = textStyle;
            }
            var dataGridColumn = new DataGridTextColumn {
                Header = column,
                HeaderTemplate = headerTemplate,
                Binding = new System.Windows.Data.Binding("Cells[" + index.ToString(CultureInfo.InvariantCulture) + "]") {
                    Mode = System.Windows.Data.BindingMode.OneTime,
                },
                Width = new DataGridLength(ActivityColumnWidths.TryGetValue(column, out var width) ? width : 140.0),
                MinWidth = 80,
                MaxWidth = 1000,
                SortMemberPath = column,
                CanUserSort = true,
                IsReadOnly = true,
                ElementStyle = style,
            };
            ActivityGrid.Columns.Add(dataGridColumn);
        }
    }
    /// <summary>
    /// Turns the shared query editor into a read-only, word-wrapped viewer with SQL assistance,
    /// line numbers, whitespace markers and current-query highlighting switched off.
    /// </summary>
    private void ConfigureDetailsTextView() {
        var textView = DetailsEditor.QueryEditor;
        DetailsEditor.EnableSqlIntelligence = false;
        textView.IsReadOnly = true;
        textView.ShowLineNumbers = false;
        textView.EnableHighlightCurrentQuery = false;
        textView.Options.ShowEndOfLine = false;
        textView.Options.ShowSpaces = false;
        textView.Options.ShowTabs = false;
        DetailsEditor.SetEditorWordWrap(true);
    }

    /// <summary>
    /// Wires the UI handlers after construction has set initial state. Both grids share
    /// TableSelectionChanged, which filters out bubbled events by source.
    /// </summary>
    private void ConfigureControlEvents() {
        ActivitySectionRadio.Checked += SectionChanged;
        ClientSectionRadio.Checked += SectionChanged;
        TimeRangeComboBox.SelectionChanged += ActivityFilterChanged;
        TokenComboBox.SelectionChanged += TokenFilterChanged;
        SearchTextBox.TextChanged += SearchTextChanged;
        ClearActivityButton.Click += ShowClearActivityMenu;
        ExportButton.Click += ExportCSV;
        DisconnectButton.Click += DisconnectSelectedClient;
        ActivityGrid.SelectionChanged += TableSelectionChanged;
        ClientGrid.SelectionChanged += TableSelectionChanged;
        ActivityGrid.Sorting += ActivityGridSorting;
        ClientGrid.Sorting += ClientGridSorting;
    }

    /// <summary>
    /// Subscribes to the static events that OnClosed unsubscribes from. All of the handlers marshal
    /// their work to this window's dispatcher.
    /// </summary>
    private void ConfigureObservers() {
        MCPAuditLogStorage.DidChange += OnAuditLogDidChange;
        MCPServerManager.Shared.StatusDidChange += OnServerStatusDidChange;
        TPTheme.ThemeChanged += OnThemeChanged;
    }

    /// <summary>
    /// Theme changes only need the details pane redrawn, because SetDetailsJSON and
    /// SetDetailsMessage choose highlighting and foreground from the current theme.
    /// </summary>
    private void ReloadTheme() {
        UpdateDetailsPane();
    }

    /// <summary>
    /// The saved height is accepted only when it is finite and positive, and it is never set below
    /// DetailsRow.MinHeight. For example, 0 becomes 312, and then the larger of 312 and the minimum
    /// height is used.
    /// </summary>
    private void RestoreSplitPosition() {
        var height = AppDelegate.AppSetting.MCPActivityDetailsHeight;
        if (double.IsNaN(height) || double.IsInfinity(height) || height <= 0) {
            height = DefaultDetailsHeight;
        }
        DetailsRow.Height = new GridLength(Math.Max(DetailsRow.MinHeight, height));
    }
    /// <summary>
    /// Saves only a measured height that is positive and finite, so a pane that never got laid out
    /// (ActualHeight 0) keeps the earlier setting. Errors are logged rather than thrown so closing
    /// continues.
    /// </summary>
    private void SaveSplitPosition() {
        try {
            var height = DetailsRow.ActualHeight;
            if (height > 0 && !double.IsNaN(height) && !double.IsInfinity(height)) {
                AppDelegate.AppSetting.MCPActivityDetailsHeight = height;
                AppDelegate.AppSetting.Save();
            }
        } catch (Exception e) {
            MelsaVel.Notice("Could not save the activity window split position: " + e.Message);
        }
    }

    /// <summary>
    /// Keeps the details row from pushing the tables below TablesRow.MinHeight. It returns early
    /// for star or auto heights, and when fewer than five row definitions exist, since rows 0, 1
    /// and 3 are read by index.
    /// </summary>
    private void ContentGridSizeChanged(object sender, SizeChangedEventArgs e) {
        if (!DetailsRow.Height.IsAbsolute || ContentGrid.RowDefinitions.Count < 5) {
            return;
        }

        // Worked example: a grid 700 high, rows 0, 1 and 3 measuring 40, 30 and 6, and a tables
        // minimum of 150 give a limit of 474.
        var maximumDetailsHeight = ContentGrid.ActualHeight
                                   - ContentGrid.RowDefinitions[0].ActualHeight
                                   - ContentGrid.RowDefinitions[1].ActualHeight
                                   - ContentGrid.RowDefinitions[3].ActualHeight
                                   - TablesRow.MinHeight;
        // Shrinks the details row only when the limit is still at least the details minimum.
        // Otherwise the current height is kept even if the tables are squeezed.
        if (maximumDetailsHeight >= DetailsRow.MinHeight && DetailsRow.Height.Value > maximumDetailsHeight) {
            DetailsRow.Height = new GridLength(maximumDetailsHeight);
        }
    }

    private void OnAuditLogDidChange(object? sender, EventArgs e) {
        AuditLogDidChange();
    }

    /// <summary>
    /// The change event may arrive on any thread, so the work is posted to the dispatcher. It
    /// reloads only while the activity section is showing. Exceptions are logged inside the
    /// callback so they do not escape onto the dispatcher.
    /// </summary>
    private void AuditLogDidChange() {
        Dispatcher.BeginInvoke(() => {
            try {
                if (isClosed || CurrentSection != Section.ActivityLog) {
                    return;
                }
                ReloadActivity();
            } catch (Exception e) {
                MelsaVel.Notice("Activity window reload failed: " + e.Message);
            }
        });
    }
    /// <summary>
    /// Same pattern as AuditLogDidChange, for the clients section. Status changes reload the client
    /// table only while that section is visible.
    /// </summary>
    private void OnServerStatusDidChange(object? sender, EventArgs e) {
        Dispatcher.BeginInvoke(() => {
            try {
                if (isClosed || CurrentSection != Section.ConnectedClients) {
                    return;
                }
                ReloadClients();
            } catch (Exception ex) {
                MelsaVel.Notice("Activity window client reload failed: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Reloads the editor's own theme before re-rendering the details text, so the highlighting
    /// picked in SetDetailsJSON matches the new theme.
    /// </summary>
    private void OnThemeChanged(object? sender, EventArgs e) {
        Dispatcher.BeginInvoke(() => {
            try {
                if (isClosed) {
                    return;
                }
                DetailsEditor.ReloadTheme();
                ReloadTheme();
            } catch (Exception ex) {
                MelsaVel.Notice("Activity window theme reload failed: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Clears the search box under suppressSearchEvents so TextChanged does not re-filter the
    /// section being left. The reload of the new section then applies the empty search.
    /// </summary>
    private void SectionChanged(object sender, RoutedEventArgs e) {
        suppressSearchEvents++;
        try {
            SearchTextBox.Text = "";
        } finally {
            suppressSearchEvents--;
        }
        UpdateSectionVisibility();
        RefreshVisibleSection();
    }

    private void ActivityFilterChanged(object sender, SelectionChangedEventArgs e) {
        // SelectionChanged bubbles up from inner elements. Only events raised by the combo box
        // itself cause a reload.
        if (!ReferenceEquals(e.OriginalSource, sender)) {
            return;
        }
        ReloadActivity();
    }

    private void TokenFilterChanged(object sender, SelectionChangedEventArgs e) {
        // ReloadTokenFilterMenu raises selection events while rebuilding items during a reload.
        // Without this guard, each reload would start another.
        if (suppressTokenSelection > 0 || !ReferenceEquals(e.OriginalSource, sender)) {
            return;
        }
        ReloadActivity();
    }

    /// <summary>
    /// Search only filters the rows already loaded in memory. It never runs a new query.
    /// </summary>
    private void SearchTextChanged(object sender, TextChangedEventArgs e) {
        if (suppressSearchEvents > 0) {
            return;
        }
        if (CurrentSection == Section.ActivityLog) {
            ApplyActivitySearchFilter();
        } else {
            ApplyClientSearchFilter();
        }
    }

    /// <summary>
    /// Any state except the client radio being checked counts as the activity log, including
    /// neither radio checked.
    /// </summary>
    private Section CurrentSection => ClientSectionRadio.IsChecked == true ? Section.ConnectedClients : Section.ActivityLog;
    /// <summary>
    /// Reads the selected item's Tag as an invariant integer and accepts it only if it names a
    /// defined ActivityTimeRange. For example, Tag "2" gives Last30Days, while a missing Tag, "abc"
    /// or "9" all fall back to Last7Days.
    /// </summary>
    private ActivityTimeRange SelectedTimeRange {
        get {
            if (TimeRangeComboBox.SelectedItem is ComboBoxItem item
                && item.Tag != null
                && int.TryParse(Convert.ToString(item.Tag, CultureInfo.InvariantCulture),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var value)
                && Enum.IsDefined(typeof(ActivityTimeRange), value)) {
                return (ActivityTimeRange)value;
            }
            return ActivityTimeRange.Last7Days;
        }
    }

    /// <summary>
    /// Returns a UTC lower bound for the query, or null for no bound (All and any undefined value).
    /// For example, Last7Days subtracts 604,800 seconds from the current UTC time.
    /// </summary>
    private static DateTime? StartDate(ActivityTimeRange range) {
        switch (range) {
            case ActivityTimeRange.Last24Hours: return DateTime.UtcNow.AddSeconds(-24 * 60 * 60);
            case ActivityTimeRange.Last7Days: return DateTime.UtcNow.AddSeconds(-7 * 24 * 60 * 60);
            case ActivityTimeRange.Last30Days: return DateTime.UtcNow.AddSeconds(-30 * 24 * 3_600);
            default: return null;
        }
    }

    /// <summary>
    /// Looks up the combo box index in tokenFilters. Index 0 ("all tokens"), no selection (-1) and
    /// an out-of-range index all give null, which means no token filter.
    /// </summary>
    private Guid? SelectedTokenId {
        get {
            var index = TokenComboBox.SelectedIndex;
            return index >= 0 && index < tokenFilters.Count ? tokenFilters[index].Id : (Guid?)null;
        }
    }

    /// <summary>
    /// Table, time range, token, clear and export controls belong to the activity section, and
    /// Disconnect to the clients section. The placeholder is set as a resource reference so it
    /// follows later resource changes.
    /// </summary>
    private void UpdateSectionVisibility() {
        var showsActivity = CurrentSection == Section.ActivityLog;
        ActivityGrid.Visibility = showsActivity ? Visibility.Visible : Visibility.Collapsed;
        ClientGrid.Visibility = showsActivity ? Visibility.Collapsed : Visibility.Visible;
        var activityVisibility = showsActivity ? Visibility.Visible : Visibility.Collapsed;
        TimeRangeComboBox.Visibility = activityVisibility;
        TokenComboBox.Visibility = activityVisibility;
        ClearActivityButton.Visibility = activityVisibility;
        ExportButton.Visibility = activityVisibility;
        DisconnectButton.Visibility = showsActivity ? Visibility.Collapsed : Visibility.Visible;
        SearchTextBox.SetResourceReference(TextBoxHooks.PlaceholderProperty, showsActivity ? "MCP_Search_activity" : "MCP_Search_client");
        UpdateStatusLabel();
        UpdateButtonStates();
        UpdateDetailsPane();
    }

    /// <summary>
    /// Reads the token and time range on the UI thread before any await, shows the loading text,
    /// and claims a new generation so that earlier loads still running are ignored.
    /// </summary>
    private void ReloadActivity() {
        if (isClosed) {
            return;
        }
        var selectedToken = SelectedTokenId;
        var since = StartDate(SelectedTimeRange);
        StatusLabel.Text = Localizer.Localized("MCP_Loading_activity");
        var generation = ++activityReloadGeneration;
        // The task is discarded on purpose. ReloadActivityAsync catches and logs its own
        // exceptions.
        _ = ReloadActivityAsync(generation, selectedToken, since);
    }

    /// <summary>
    /// Two background steps, each followed by a check that the window is open and that this is
    /// still the newest generation. The token menu is rebuilt first, so if the requested token no
    /// longer exists the selection falls back to "all tokens". The query then uses SelectedTokenId
    /// as read after the rebuild, not the token that was requested.
    /// </summary>
    private async Task ReloadActivityAsync(int generation, Guid? selectedToken, DateTime? since) {
        try {
            var store = MCPServerManager.Shared.TokenStore;
            var tokens = await Task.Run(() => TokensForActivity(store));
            if (isClosed || generation != activityReloadGeneration) {
                return;
            }
            ReloadTokenFilterMenu(selectedToken, tokens);

            var tokenId = SelectedTokenId;
            var rows = await Task.Run(() => QueryActivityRows(tokenId, since));
            if (isClosed || generation != activityReloadGeneration) {
                return;
            }

            // State is captured after the query finishes, so the restore uses the selection and
            // scroll position the user had just before the rows are replaced.
            var tableState = CaptureActivityTableState();
            allActivityRows = rows;
            ApplyActivitySearchFilter(tableState);
        } catch (Exception e) {
            MelsaVel.Notice("Activity reload failed: " + e.Message);
        }
    }

    /// <summary>
    /// Runs on a thread pool thread. When the server has no token store, a fresh store is created
    /// and loaded just for listing.
    /// </summary>
    private static IReadOnlyList<MCPAuthToken> TokensForActivity(MCPTokenStore? store) {
        try {
            var tokenStore = store;
            if (tokenStore == null) {
                tokenStore = new MCPTokenStore();
                tokenStore.Load();
            }
            // The token named "melsavel_mcp_token" is left out of the filter list; the rest are
            // shown newest first. Any failure yields an empty list and only "all tokens" remains.
            return tokenStore.List()
                .Where(token => token.Name != "melsavel_mcp_token")
                .OrderByDescending(token => token.CreatedAt)
                .ToList();
        } catch (Exception e) {
            MelsaVel.Notice("Activity token list failed: " + e.Message);
            return Array.Empty<MCPAuthToken>();
        }
    }
    /// <summary>
    /// Runs on a thread pool thread. Each audit row becomes an ActivityRowItem, which formats its
    /// cells up front. On failure the method returns an empty list, so the table is emptied instead
    /// of showing stale rows.
    /// </summary>
    private static List<ActivityRowItem> QueryActivityRows(Guid? tokenId, DateTime? since) {
        try {
            return MCPAuditLogStorage.Shared.QueryRows(null, tokenId, since, ActivityQueryLimit)
                .Select(row => new ActivityRowItem(row))
                .ToList();
        } catch (Exception e) {
            MelsaVel.Notice("Activity query failed: " + e.Message);
            return new List<ActivityRowItem>();
        }
    }

    /// <summary>
    /// Client rows are built synchronously from the manager's current snapshot. They are first put
    /// in newest-connection-first order, and that order decides ties in the user's chosen sort.
    /// </summary>
    private void ReloadClients() {
        if (isClosed) {
            return;
        }
        var tableState = CaptureClientTableState();
        allClientRows = StableSort(
            MCPServerManager.Shared.ConnectedClients.Select(snapshot => new ClientRowItem(snapshot)),
            (left, right) => left.ConnectedSince > right.ConnectedSince);
        ApplyClientSearchFilter(tableState);
    }

    /// <summary>
    /// Rebuilds both tokenFilters and the combo box items so the indices stay aligned. It reselects
    /// the entry whose Id matches selectedId, or "all tokens" when that id is null or gone. For
    /// example, with tokens A and B and B requested, the list is [all, A, B] and index 2 is
    /// selected.
    /// </summary>
    private void ReloadTokenFilterMenu(Guid? selectedId, IReadOnlyList<MCPAuthToken> tokens) {
        tokenFilters = new List<TokenFilter> { new TokenFilter(null, Localizer.Localized("MCP_All_tokens")) };
        tokenFilters.AddRange(tokens.Select(token => new TokenFilter(token.Id, token.Name)));
        suppressTokenSelection++;
        try {
            TokenComboBox.Items.Clear();
            for (var index = 0; index < tokenFilters.Count; index++) {
                var item = new ComboBoxItem();
                if (index == 0) {
                    // The first item is localized through Localizer so it follows language
                    // changes. Token names are shown as they are.
                    Localizer.SetLocalizedContent(item, "MCP_All_tokens");
                } else {
                    item.Content = tokenFilters[index].Title;
                }
                TokenComboBox.Items.Add(item);
            }
            var selectedIndex = selectedId.HasValue
                ? tokenFilters.FindIndex(filter => filter.Id == selectedId)
                : -1;
            TokenComboBox.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;
        } finally {
            suppressTokenSelection--;
        }
    }

    private TableState CaptureActivityTableState() {
        return CaptureTableState(ActivityGrid, activityRows, row => row.Id);
    }

    private TableState CaptureClientTableState() {
        return CaptureTableState(ClientGrid, clientRows, row => row.Id);
    }

    /// <summary>
    /// Records selection as row ids rather than objects, because reloads create new row instances.
    /// Only selected rows still in the current list are kept. Scroll offsets are 0 when the grid
    /// has no ScrollViewer yet.
    /// </summary>
    private static TableState CaptureTableState<T>(DataGrid grid, List<T> rows, Func<T, string> id)
        where T : class {
        var selectedItems = new HashSet<T>(grid.SelectedItems.OfType<T>());
        var selectedIds = new HashSet<string>(
            rows.Where(selectedItems.Contains).Select(id),
            StringComparer.Ordinal);
        var scrollViewer = FindScrollViewer(grid);
        return new TableState(
            selectedIds,
            scrollViewer?.HorizontalOffset ?? 0,
            scrollViewer?.VerticalOffset ?? 0);
    }

    /// <summary>
    /// Rebinds a grid and puts back what the user had. Selection is restored by id, and the current
    /// cell by the previous current row's id, falling back to the first selected row. The column is
    /// kept if it is still present and visible, otherwise the first visible one by DisplayIndex is
    /// used. Scroll position and keyboard focus come back only while the grid is visible. Selection
    /// events are suppressed throughout because rebinding and reselecting raise them.
    /// </summary>
    private void ReloadTable<T>(DataGrid grid, List<T> rows, Func<T, string> id,
        TableState state, string? sortKey, bool sortAscending) where T : class {
        var focused = grid.IsKeyboardFocusWithin;
        var currentRowId = grid.CurrentItem is T current ? id(current) : null;
        var currentColumn = grid.CurrentCell.Column;

        suppressSelectionEvents++;
        try {
            // Setting ItemsSource resets the grid's selection, which is why selection is rebuilt
            // from ids afterwards.
            grid.ItemsSource = rows;
            ApplySortDirection(grid, sortKey, sortAscending);
            // An empty id set skips scanning the rows. For example, ids {a, c} over rows [a, b, c]
            // select a and c, in table order.
            var selectedRows = state.SelectedRowIds.Count == 0
                ? new List<T>()
                : rows.Where(row => state.SelectedRowIds.Contains(id(row))).ToList();
            if (selectedRows.Count == 0) {
                grid.UnselectAll();
            } else {
                grid.SelectedItems.Clear();
                foreach (var row in selectedRows) {
                    grid.SelectedItems.Add(row);
                }
            }

            var currentRow = currentRowId == null
                ? null
                : rows.FirstOrDefault(row => string.Equals(id(row), currentRowId, StringComparison.Ordinal));
            currentRow ??= selectedRows.FirstOrDefault();
            var currentCellColumn = currentColumn != null
                                    && grid.Columns.Contains(currentColumn)
                                    && currentColumn.Visibility == Visibility.Visible
                ? currentColumn
                : grid.Columns
                    .Where(column => column.Visibility == Visibility.Visible)
                    .OrderBy(column => column.DisplayIndex)
                    .FirstOrDefault();
            if (currentRow != null && currentCellColumn != null) {
                grid.CurrentCell = new DataGridCellInfo(currentRow, currentCellColumn);
            }
            // UpdateLayout runs before scrolling so the offsets apply to the new content rather
            // than to the old extent.
            if (grid.IsVisible) {
                grid.UpdateLayout();
                var scrollViewer = FindScrollViewer(grid);
                if (scrollViewer != null) {
                    scrollViewer.ScrollToHorizontalOffset(state.HorizontalOffset);
                    scrollViewer.ScrollToVerticalOffset(state.VerticalOffset);
                }
                // Focus is restored only if it was inside the grid before the rebind. If the
                // target cell is not realized or refuses focus, the grid itself gets focus.
                if (focused) {
                    grid.UpdateLayout();
                    var cell = currentRow != null && currentCellColumn != null
                        ? FindRealizedCell(grid, currentRow, currentCellColumn)
                        : null;
                    if (cell == null || !cell.Focus()) {
                        grid.Focus();
                    }
                }
            }
        } finally {
            suppressSelectionEvents--;
        }
    }

    /// <summary>
    /// Returns null when the row has no generated container, for example when it is virtualized off
    /// screen. Otherwise it walks up the visual tree from the cell content to the DataGridCell.
    /// </summary>
    private static DataGridCell? FindRealizedCell(DataGrid grid, object item, DataGridColumn column) {
        if (grid.ItemContainerGenerator.ContainerFromItem(item) is not DataGridRow row) {
            return null;
        }
        DependencyObject? visual = column.GetCellContent(row);
        while (visual != null && visual is not DataGridCell) {
            visual = VisualTreeHelper.GetParent(visual);
        }
        return visual as DataGridCell;
    }

    /// <summary>
    /// Shows the sort arrow only on the column whose SortMemberPath matches the key and clears
    /// every other column. A null key clears all of them.
    /// </summary>
    private static void ApplySortDirection(DataGrid grid, string? sortKey, bool ascending) {
        foreach (var column in grid.Columns) {
            if (sortKey != null && string.Equals(column.SortMemberPath, sortKey, StringComparison.Ordinal)) {
                column.SortDirection = ascending ? ListSortDirection.Ascending : ListSortDirection.Descending;
            } else {
                column.SortDirection = null;
            }
        }
    }

    /// <summary>
    /// Depth-first search that returns the first ScrollViewer in the grid's template, or null
    /// before the template has been applied.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject root) {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var index = 0; index < count; index++) {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is ScrollViewer scrollViewer) {
                return scrollViewer;
            }
            var descendant = FindScrollViewer(child);
            if (descendant != null) {
                return descendant;
            }
        }
        return null;
    }

    /// <summary>
    /// A reload passes in state captured before the rows were replaced. Otherwise state is captured
    /// here, before filtering, so the selection survives the search.
    /// </summary>
    private void ApplyActivitySearchFilter(TableState? restoring = null) {
        var tableState = restoring ?? CaptureActivityTableState();
        var needle = SearchNeedle();
        IEnumerable<ActivityRowItem> rows = allActivityRows;
        if (needle.Length != 0) {
            // Plain Contains match of the lowercased needle against the row's searchable text.
            rows = rows.Where(row => row.Row.SearchableText.Contains(needle));
        }
        // Filtering runs before sorting, so the displayed list is always sorted by the current
        // key.
        activityRows = SortActivityRows(rows);
        ReloadTable(ActivityGrid, activityRows, row => row.Id, tableState, activitySortKey, activitySortAscending);
        UpdateStatusLabel();
        UpdateButtonStates();
        UpdateDetailsPane();
    }

    private void ApplyClientSearchFilter(TableState? restoring = null) {
        var tableState = restoring ?? CaptureClientTableState();
        var needle = SearchNeedle();
        IEnumerable<ClientRowItem> rows = allClientRows;
        if (needle.Length != 0) {
            // SearchableText is lowercased, and the needle is too, so client search ignores case.
            rows = rows.Where(row => row.SearchableText.Contains(needle));
        }
        clientRows = SortClientRows(rows);
        ReloadTable(ClientGrid, clientRows, row => row.Id, tableState, clientSortKey, clientSortAscending);
        UpdateStatusLabel();
        UpdateButtonStates();
        UpdateDetailsPane();
    }

    /// <summary>
    /// Trimmed and lowercased with the invariant culture. An empty result means no filter.
    /// </summary>
    private string SearchNeedle() {
        return (SearchTextBox.Text ?? "").Trim().ToLowerInvariant();
    }
    /// <summary>
    /// With no header clicked, rows are ordered by timestamp, newest first. Otherwise the stored
    /// key and direction are copied into locals for the comparison lambda.
    /// </summary>
    private List<ActivityRowItem> SortActivityRows(IEnumerable<ActivityRowItem> rows) {
        if (activitySortKey == null) {
            return StableSort(rows, (left, right) => CompareActivityValue(left, right, "timestamp", false));
        }
        var key = activitySortKey;
        var ascending = activitySortAscending;
        return StableSort(rows, (left, right) => CompareActivityValue(left, right, key, ascending));
    }

    /// <summary>
    /// Compares as numbers when both values parse, otherwise as culture-aware, case-insensitive
    /// strings. Missing values count as "". For example, "9" comes before "10" when sorting
    /// ascending, while "9" against "abc" is a string comparison.
    /// </summary>
    private static bool CompareActivityValue(ActivityRowItem left, ActivityRowItem right, string key,
        bool ascending) {
        var leftValue = left.Row.Value(key) ?? "";
        var rightValue = right.Row.Value(key) ?? "";
        var leftNumber = SwiftDouble(leftValue);
        var rightNumber = SwiftDouble(rightValue);
        // NaN is neither less nor greater than anything, so StableSort treats it as equal and
        // keeps the input order.
        if (leftNumber != null && rightNumber != null) {
            return ascending ? leftNumber < rightNumber : leftNumber > rightNumber;
        }
        return Compare(leftValue, rightValue, ascending);
    }

    /// <summary>
    /// Each supported key maps to one property, with null strings treated as "". Any unknown key
    /// falls back to newest connection first, whatever the chosen direction.
    /// </summary>
    private List<ClientRowItem> SortClientRows(IEnumerable<ClientRowItem> rows) {
        if (clientSortKey == null) {
            return StableSort(rows, (left, right) => left.ConnectedSince > right.ConnectedSince);
        }
        var key = clientSortKey;
        var ascending = clientSortAscending;
        return StableSort(rows, (left, right) => {
            return key switch {
                "client" => Compare(left.ClientName, right.ClientName, ascending),
                "version" => Compare(left.ClientVersion ?? "", right.ClientVersion ?? "", ascending),
                "token" => Compare(left.TokenName ?? "", right.TokenName ?? "", ascending),
                "tokenPrefix" => Compare(left.TokenPrefix ?? "", right.TokenPrefix ?? "", ascending),
                "clientAddress" => Compare(left.ClientAddress ?? "", right.ClientAddress ?? "", ascending),
                "connected" => Compare(left.ConnectedSince, right.ConnectedSince, ascending),
                "lastActivity" => Compare(left.LastActivityAt, right.LastActivityAt, ascending),
                _ => Compare(left.ConnectedSince, right.ConnectedSince, false),
            };
        });
    }

    /// <summary>
    /// Returns whether left belongs before right in the requested direction, using the current
    /// culture and ignoring case. Equal values give false both ways.
    /// </summary>
    private static bool Compare(string left, string right, bool ascending) {
        var comparison = string.Compare(left, right, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
        return ascending ? comparison < 0 : comparison > 0;
    }
    private static bool Compare(DateTime left, DateTime right, bool ascending) {
        return ascending ? left < right : left > right;
    }

    /// <summary>
    /// Turns a "left comes before right" predicate into a comparer: -1 if left comes before right,
    /// 1 if right comes before left, otherwise 0. Enumerable.OrderBy is stable, so items the
    /// predicate cannot order keep their input order.
    /// </summary>
    private static List<T> StableSort<T>(IEnumerable<T> items, Func<T, T, bool> areInIncreasingOrder) {
        var comparer = Comparer<T>.Create((left, right) => {
            if (areInIncreasingOrder(left, right)) {
                return -1;
            }
            return areInIncreasingOrder(right, left) ? 1 : 0;
        });
        return items.OrderBy(item => item, comparer).ToList();
    }

    /// <summary>
    /// Marked handled so DataGrid does not apply its own sort. Clicking the same column flips the
    /// direction, and a new column starts ascending. For example, clicking timestamp twice gives
    /// ascending and then descending. Only the current filtered rows are re-sorted.
    /// </summary>
    private void ActivityGridSorting(object sender, DataGridSortingEventArgs e) {
        e.Handled = true;
        if (string.IsNullOrEmpty(e.Column?.SortMemberPath)) {
            return;
        }
        var same = string.Equals(activitySortKey, e.Column!.SortMemberPath, StringComparison.Ordinal);
        activitySortKey = e.Column.SortMemberPath;
        activitySortAscending = !same || !activitySortAscending;
        var tableState = CaptureActivityTableState();
        activityRows = SortActivityRows(activityRows);
        ReloadTable(ActivityGrid, activityRows, row => row.Id, tableState, activitySortKey, activitySortAscending);
        UpdateDetailsPane();
    }

    /// <summary>
    /// Same toggle logic as ActivityGridSorting, applied to the client table.
    /// </summary>
    private void ClientGridSorting(object sender, DataGridSortingEventArgs e) {
        e.Handled = true;
        if (string.IsNullOrEmpty(e.Column?.SortMemberPath)) {
            return;
        }
        var same = string.Equals(clientSortKey, e.Column!.SortMemberPath, StringComparison.Ordinal);
        clientSortKey = e.Column.SortMemberPath;
        clientSortAscending = !same || !clientSortAscending;
        var tableState = CaptureClientTableState();
        clientRows = SortClientRows(clientRows);
        ReloadTable(ClientGrid, clientRows, row => row.Id, tableState, clientSortKey, clientSortAscending);
        UpdateDetailsPane();
    }

    /// <summary>
    /// The count is formatted with the invariant culture and inserted into the localized plural
    /// text. A count of exactly 1 uses the singular text.
    /// </summary>
    private void UpdateStatusLabel() {
        if (CurrentSection == Section.ActivityLog) {
            StatusLabel.Text = activityRows.Count == 1
                ? Localizer.Localized("MCP_One_activity_entry")
                : string.Format(Localizer.Localized("MCP_N_activity_entries"), activityRows.Count.ToString(CultureInfo.InvariantCulture));
        } else {
            StatusLabel.Text = clientRows.Count == 1
                ? Localizer.Localized("MCP_One_connected_client")
                : string.Format(Localizer.Localized("MCP_N_connected_clients"), clientRows.Count.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Export depends on the filtered activity rows, and Disconnect on the client selection. Each
    /// button is also hidden while its section is not shown.
    /// </summary>
    private void UpdateButtonStates() {
        ExportButton.IsEnabled = activityRows.Count > 0;
        DisconnectButton.IsEnabled = SelectedClientRows.Count > 0;
    }

    /// <summary>
    /// Ignores events raised during ReloadTable, events after close, and events that bubbled up
    /// from inner controls.
    /// </summary>
    private void TableSelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (suppressSelectionEvents > 0 || isClosed || !ReferenceEquals(e.OriginalSource, sender)) {
            return;
        }
        UpdateButtonStates();
        UpdateDetailsPane();
    }

    /// <summary>
    /// One selected row is shown as a JSON object, and several as a JSON array in table order. With
    /// no selection, a placeholder message is shown instead.
    /// </summary>
    private void UpdateDetailsPane() {
        switch (CurrentSection) {
            case Section.ActivityLog: {
                var rows = SelectedActivityRows;
                if (rows.Count == 0) {
                    SetDetailsMessage(Localizer.Localized("MCP_No_record_selected"));
                } else {
                    var json = rows.Count == 1
                        ? ActivityJsonString(rows[0])
                        : JsonArrayString(rows.Select(ActivityJsonString).ToList());
                    SetDetailsJSON(json);
                }
                break;
            }
            case Section.ConnectedClients: {
                var rows = SelectedClientRows;
                if (rows.Count == 0) {
                    SetDetailsMessage(Localizer.Localized("MCP_No_client_selected"));
                } else {
                    var json = rows.Count == 1 ? rows[0].JsonString : JsonArrayString(rows.Select(row => row.JsonString).ToList());
                    SetDetailsJSON(json);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Uses the column keys as JSON keys, in ActivityColumns order, and the formatted cell text as
    /// values, so timestamp appears as a local date, not raw seconds.
    /// </summary>
    private static string ActivityJsonString(ActivityRowItem row) {
        var fields = new List<KeyValuePair<string, string?>>(ActivityColumns.Length);
        for (var index = 0; index < ActivityColumns.Length; index++) {
            fields.Add(new KeyValuePair<string, string?>(ActivityColumns[index], row.Cells[index]));
        }
        return JsonString(fields);
    }
    /// <summary>
    /// Clears the foreground override set by SetDetailsMessage so the JSON highlighting colors
    /// apply. The highlighting definition is chosen from the current theme.
    /// </summary>
    private void SetDetailsJSON(string json) {
        var textView = DetailsEditor.QueryEditor;
        textView.ThemeForegroundResourceKey = "";
        textView.ApplyEditorChromeTheme();
        textView.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition(TPTheme.IsDarkTheme() ? "Json-Dark" : "Json");
        SetDetailsText(json);
    }

    private void SetDetailsMessage(string message) {
        var textView = DetailsEditor.QueryEditor;
        textView.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition("PlainText");
        textView.ThemeForegroundResourceKey = "SecondaryTextBrush";
        textView.ApplyEditorChromeTheme();
        SetDetailsText(message);
    }

    /// <summary>
    /// Puts the caret at the start and scrolls to the top, so each new selection is read from its
    /// beginning.
    /// </summary>
    private void SetDetailsText(string text) {
        var textView = DetailsEditor.QueryEditor;
        DetailsEditor.SetText(text);
        textView.Select(0, 0);
        textView.ScrollToHome();
    }

    /// <summary>
    /// Returned in the current table order, not the order rows were clicked, by filtering
    /// activityRows against the selected set.
    /// </summary>
    private List<ActivityRowItem> SelectedActivityRows {
        get {
            var selected = new HashSet<ActivityRowItem>(ActivityGrid.SelectedItems.OfType<ActivityRowItem>());
            return activityRows.Where(selected.Contains).ToList();
        }
    }

    private List<ClientRowItem> SelectedClientRows {
        get {
            var selected = new HashSet<ClientRowItem>(ClientGrid.SelectedItems.OfType<ClientRowItem>());
            return clientRows.Where(selected.Contains).ToList();
        }
    }

    /// <summary>
    /// This is an async void handler, so the whole body is in a try block to keep exceptions off
    /// the dispatcher. Clients are disconnected one at a time. A failure on one client is logged
    /// and the loop moves on. The table reloads afterwards unless the window closed during the
    /// awaits.
    /// </summary>
    private async void DisconnectSelectedClient(object sender, RoutedEventArgs e) {
        try {
            var rows = SelectedClientRows;
            if (rows.Count == 0) {
                return;
            }
            var title = rows.Count == 1
                ? Localizer.Localized("MCP_Disconnect_client")
                : Localizer.Localized("MCP_Disconnect_clients");
            var message = rows.Count == 1
                ? string.Format(Localizer.Localized("MCP_Disconnect_client_message"), rows[0].ClientName)
                : string.Format(Localizer.Localized("MCP_Disconnect_clients_message"), rows.Count.ToString(CultureInfo.InvariantCulture));
            var result = Alert.Show(message, title, new AlertOption(this) {
                ButtonType = MessageBoxButton.OKCancel,
                OkTitle = Localizer.Localized("MCP_Disconnect"),
            });
            if (result != MessageBoxResult.OK) {
                return;
            }

            foreach (var client in rows) {
                try {
                    await MCPServerManager.Shared.DisconnectClientAsync(client.Id);
                } catch (Exception ex) {
                    MelsaVel.Notice("Disconnect client " + client.Id + " failed: " + ex.Message);
                }
            }
            if (!isClosed) {
                ReloadClients();
            }
        } catch (Exception ex) {
            MelsaVel.Notice("Disconnect clients failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Exports the visible rows (filtered and sorted), not everything loaded. The suggested file
    /// name is stamped with local time.
    /// </summary>
    private void ExportCSV(object sender, RoutedEventArgs e) {
        if (activityRows.Count == 0) {
            return;
        }

        var dialog = new SaveFileDialog {
            Title = Localizer.Localized("MCP_Export_activity_log"),
            Filter = "CSV (*.csv)|*.csv",
            DefaultExt = ".csv",
            AddExtension = true,
            OverwritePrompt = true,
            FileName = "melsavel-activity-" + DateTime.Now.ToString(FileDateFormat, CultureInfo.InvariantCulture) + ".csv",
        };
        // A cancelled dialog or an empty path ends the export quietly. Write errors are shown to
        // the user in an alert.
        if (dialog.ShowDialog(this) != true || string.IsNullOrEmpty(dialog.FileName)) {
            return;
        }

        try {
            WriteAtomically(dialog.FileName, CsvString(activityRows));
        } catch (Exception ex) {
            Alert.Show(ex.Message, Localizer.Localized("MCP_Could_not_export_activity_log"), new AlertOption(this));
        }
    }

    /// <summary>
    /// Each menu item carries a day count in its Tag, and 0 means clear everything. The menu opens
    /// 5 units below the button.
    /// </summary>
    private void ShowClearActivityMenu(object sender, RoutedEventArgs e) {
        var options = new[] {
            new KeyValuePair<string, int>("MCP_Clear_older_30", 30),
            new KeyValuePair<string, int>("MCP_Clear_older_7", 7),
            new KeyValuePair<string, int>("MCP_Clear_all", 0),
        };
        var menu = new ContextMenu();
        foreach (var option in options) {
            var item = Localizer.SetLocalizedHeader(new MenuItem { Tag = option.Value }, option.Key);
            item.Click += ClearActivities;
            menu.Items.Add(item);
        }
        menu.PlacementTarget = ClearActivityButton;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menu.VerticalOffset = 5;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Confirms first, then prunes or clears on the thread pool so storage work does not block the
    /// UI. No reload is issued here, and failures are only logged.
    /// </summary>
    private void ClearActivities(object sender, RoutedEventArgs e) {
        if (!(sender is MenuItem item) || !(item.Tag is int days)) {
            return;
        }
        if (Alert.Show(
                days > 0
                    ? string.Format(Localizer.Localized("MCP_Clear_older_message"), days.ToString(CultureInfo.InvariantCulture))
                    : Localizer.Localized("MCP_Clear_all_message"),
                Localizer.Localized("MCP_Clear_activity"),
                new AlertOption(this) { ButtonType = MessageBoxButton.OKCancel, OkTitle = Localizer.Localized("MCP_Clear") }) != MessageBoxResult.OK) {
            return;
        }
        Task.Run(() => {
            try {
                if (days > 0) {
                    MCPAuditLogStorage.Shared.Prune(days);
                } else {
                    MCPAuditLogStorage.Shared.Clear();
                }
            } catch (Exception ex) {
                MelsaVel.Notice("Clear activity failed: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Writes a header row from the column keys, then one line per row from its cells. Every field
    /// is escaped, lines are separated by LF, and the text ends with a newline.
    /// </summary>
    private static string CsvString(IReadOnlyList<ActivityRowItem> rows) {
        var lines = new List<string>(rows.Count + 1);
        lines.Add(string.Join(",", ActivityColumns.Select(EscapeCSV)));
        foreach (var row in rows) {
            lines.Add(string.Join(",", row.Cells.Select(EscapeCSV)));
        }
        return string.Join("\n", lines) + "\n";
    }

    /// <summary>
    /// Writes to a hidden temporary file with a random name in the destination's directory. That
    /// file then replaces an existing destination, or is moved into place when there is none. If
    /// replacing fails with IOException or PlatformNotSupportedException, the code copies over the
    /// destination and deletes the temporary file. The finally block removes any temporary file
    /// left behind.
    /// </summary>
    private static void WriteAtomically(string path, string text) {
        var destination = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(destination) ?? ".";
        var temporary = Path.Combine(directory, "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(temporary, text, new UTF8Encoding(false));
            if (File.Exists(destination)) {
                try {
                    File.Replace(temporary, destination, null);
                } catch (IOException) {
                    File.Copy(temporary, destination, true);
                    File.Delete(temporary);
                } catch (PlatformNotSupportedException) {
                    File.Copy(temporary, destination, true);
                    File.Delete(temporary);
                }
            } else {
                File.Move(temporary, destination);
            }
        } finally {
            try {
                if (File.Exists(temporary)) {
                    File.Delete(temporary);
                }
            } catch (Exception) {
                // Best-effort cleanup.
            }
        }
    }

    /// <summary>
    /// A missing value becomes "". The timestamp column is read as Unix seconds and shown as a
    /// local date. If it cannot be parsed or converted, the raw text is shown instead.
    /// </summary>
    private static string DisplayValue(MCPAuditLogRow row, string column) {
        var value = row.Value(column);
        if (value == null) {
            return "";
        }
        if (column == "timestamp") {
            var seconds = SwiftDouble(value);
            if (seconds.HasValue) {
                var formatted = FormatUnixTimestamp(seconds.Value);
                if (formatted != null) {
                    return formatted;
                }
            }
        }
        return value;
    }
    /// <summary>
    /// Checks the tick count against DateTime's range before AddTicks, so extreme values give null
    /// instead of overflowing. For example, 1.5 seconds is 15,000,000 ticks, which is the epoch
    /// plus 1.5 seconds. Floor drops fractions of a tick.
    /// </summary>
    private static string? FormatUnixTimestamp(double seconds) {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds)) {
            return null;
        }
        var ticks = Math.Floor(seconds * TimeSpan.TicksPerSecond);
        if (ticks < DateTime.MinValue.Ticks - UnixEpoch.Ticks
            || ticks > DateTime.MaxValue.Ticks - UnixEpoch.Ticks) {
            return null;
        }
        try {
            return FormatShortDate(UnixEpoch.AddTicks((long)ticks));
        } catch (ArgumentOutOfRangeException) {
            return null;
        }
    }

    /// <summary>
    /// A Local value is used as is. Utc and Unspecified values are treated as UTC and converted to
    /// local time. If the conversion is out of range, the unconverted value is formatted instead.
    /// </summary>
    private static string FormatShortDate(DateTime date) {
        DateTime local;
        try {
            local = date.Kind == DateTimeKind.Local ? date : DateTime.SpecifyKind(date, DateTimeKind.Utc).ToLocalTime();
        } catch (ArgumentOutOfRangeException) {
            local = date;
        }
        return local.ToString(ShortDateFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Parses an optional sign followed by inf, infinity or nan (any case), or else a plain
    /// invariant decimal with optional exponent. For example, "-inf" gives negative infinity and
    /// "1e3" gives 1000. Surrounding spaces, thousands separators and hex all fail and give null.
    /// </summary>
    private static double? SwiftDouble(string? text) {
        if (string.IsNullOrEmpty(text)) {
            return null;
        }
        var body = text!;
        var negative = false;
        if (body[0] == '+' || body[0] == '-') {
            negative = body[0] == '-';
            body = body.Substring(1);
        }
        if (string.Equals(body, "inf", StringComparison.OrdinalIgnoreCase)
            || string.Equals(body, "infinity", StringComparison.OrdinalIgnoreCase)) {
            return negative ? double.NegativeInfinity : double.PositiveInfinity;
        }
        if (string.Equals(body, "nan", StringComparison.OrdinalIgnoreCase)) {
            return double.NaN;
        }
        // The full text, sign included, is parsed here. The stripped body was only needed for the
        // special words.
        if (double.TryParse(text,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture,
                out var value)) {
            return value;
        }
        return null;
    }

    /// <summary>
    /// Denied and RateLimited share the warning tone. Any status that does not parse, or has no
    /// case here, gives "unknown".
    /// </summary>
    private static string StatusToneFor(string status) {
        var parsedStatus = AuditEnumExtensions.ParseAuditStatus(status);
        if (parsedStatus.HasValue) {
            switch (parsedStatus.GetValueOrDefault()) {
                case AuditStatus.Success:
                    return "success";
                case AuditStatus.Denied:
                case AuditStatus.RateLimited:
                    return "warning";
                case AuditStatus.Error:
                    return "error";
            }
        }
        return "unknown";
    }

    /// <summary>
    /// One entry in the token filter menu. A null Id is the "all tokens" entry.
    /// </summary>
    private sealed class TokenFilter {
        public TokenFilter(Guid? id, string title) {
            Id = id;
            Title = title;
        }
        public Guid? Id { get; }
        public string Title { get; }
    }

    /// <summary>
    /// Selection ids and scroll offsets captured before a rebind and applied by ReloadTable.
    /// </summary>
    private sealed class TableState {
        public TableState(HashSet<string> selectedRowIds, double horizontalOffset, double verticalOffset) {
            SelectedRowIds = selectedRowIds;
            HorizontalOffset = horizontalOffset;
            VerticalOffset = verticalOffset;
        }
        public HashSet<string> SelectedRowIds { get; }
        public double HorizontalOffset { get; }
        public double VerticalOffset { get; }
    }

    /// <summary>
    /// The numeric values match the integer Tags that SelectedTimeRange parses from the combo box
    /// items.
    /// </summary>
    private enum ActivityTimeRange {
        Last24Hours = 0,
        Last7Days = 1,
        Last30Days = 2,
        All = 3,
    }

    private enum Section {
        ActivityLog = 0,
        ConnectedClients = 1,
    }

    /// <summary>
    /// Computes display cells once at construction, with indices aligned to ActivityColumns. The
    /// grid binds one-time, and CSV and JSON reuse the same text.
    /// </summary>
    internal sealed class ActivityRowItem {
        public ActivityRowItem(MCPAuditLogRow row) {
            Row = row;
            var cells = new string[ActivityColumns.Length];
            for (var index = 0; index < ActivityColumns.Length; index++) {
                cells[index] = DisplayValue(row, ActivityColumns[index]);
            }
            Cells = cells;
            // Tone is computed from the status display text, which is "" when the status is
            // missing and so maps to "unknown".
            StatusTone = StatusToneFor(DisplayValue(row, "status"));
        }
        public MCPAuditLogRow Row { get; }
        public string Id => Row.Id;
        public string[] Cells { get; }
        public string StatusTone { get; }
    }

    /// <summary>
    /// Copies the snapshot values so the row does not change while it is shown. The *Text
    /// properties replace missing values with "-" for display.
    /// </summary>
    internal sealed class ClientRowItem {
        public ClientRowItem(MCPServerManager.SessionSnapshot snapshot) {
            Id = snapshot.Id;
            ClientName = snapshot.ClientName;
            ClientVersion = snapshot.ClientVersion;
            ConnectedSince = snapshot.ConnectedSince;
            LastActivityAt = snapshot.LastActivityAt;
            TokenName = snapshot.TokenName;
            TokenPrefix = snapshot.TokenPrefix;
            ClientAddress = snapshot.ClientAddress;
        }
        public string Id { get; }
        public string ClientName { get; }
        public string? ClientVersion { get; }
        public DateTime ConnectedSince { get; }
        public DateTime LastActivityAt { get; }
        public string? TokenName { get; }
        public string? TokenPrefix { get; }
        public string? ClientAddress { get; }
        public string VersionText => ClientVersion ?? "-";
        public string TokenNameText => TokenName ?? "-";
        public string TokenPrefixText => TokenPrefix ?? "-";
        public string ClientAddressText => ClientAddress ?? "-";
        public string ConnectedText => FormatShortDate(ConnectedSince);
        public string LastActivityText => FormatShortDate(LastActivityAt);
        /// <summary>
        /// Non-null parts joined with spaces and lowercased. This is what client search matches
        /// against.
        /// </summary>
        public string SearchableText => string.Join(" ", new[] {
            Id, ClientName, ClientVersion, TokenName, TokenPrefix, ClientAddress,
        }.Where(part => part != null)).ToLowerInvariant();
        /// <summary>
        /// Uses "-" for missing optional values and formats both dates as local short dates,
        /// matching what the table shows.
        /// </summary>
        public string JsonString => MCPIntegrationsActivityWindow.JsonString(new List<KeyValuePair<string, string?>> {
            new KeyValuePair<string, string?>("client", ClientName),
            new KeyValuePair<string, string?>("version", ClientVersion ?? "-"),
            new KeyValuePair<string, string?>("tokenName", TokenName ?? "-"),
            new KeyValuePair<string, string?>("tokenPrefix", TokenPrefix ?? "-"),
            new KeyValuePair<string, string?>("clientAddress", ClientAddress ?? "-"),
            new KeyValuePair<string, string?>("connected", FormatShortDate(ConnectedSince)),
            new KeyValuePair<string, string?>("lastActivity", FormatShortDate(LastActivityAt)),
        });
    }
    /// <summary>
    /// Hand-built pretty JSON: one field per line with a two-space indent, and a null value written
    /// as the null literal. For example, one field gives {, then   "client": "x", then } on
    /// separate lines.
    /// </summary>
    private static string JsonString(IReadOnlyList<KeyValuePair<string, string?>> fields) {
        if (fields.Count == 0) {
            return "{}";
        }
        var lines = fields.Select(field => {
            var key = JsonStringLiteral(field.Key);
            var value = field.Value == null ? "null" : JsonStringLiteral(field.Value);
            return "  " + key + ": " + value;
        });
        return "{\n" + string.Join(",\n", lines) + "\n}";
    }

    /// <summary>
    /// Indents every line of every element by two more spaces, so the multi-line objects nest
    /// properly inside the brackets.
    /// </summary>
    private static string JsonArrayString(IReadOnlyList<string> values) {
        if (values.Count == 0) {
            return "[]";
        }
        var indented = values.Select(json => string.Join("\n", json.Split('\n').Select(line => "  " + line)));
        return "[\n" + string.Join(",\n", indented) + "\n]";
    }

    private static string JsonStringLiteral(string value) {
        var result = new StringBuilder(value.Length + 2);
        result.Append('"');
        foreach (var scalar in value) {
            switch (scalar) {
                case '"':
                    result.Append("\\\"");
                    break;
                case '\\':
                    result.Append("\\\\");
                    break;
                case '/':
                    result.Append("\\/");
                    break;
                case '\b':
                    result.Append("\\b");
                    break;
                case '\f':
                    result.Append("\\f");
                    break;
                case '\n':
                    result.Append("\\n");
                    break;
                case '\r':
                    result.Append("\\r");
                    break;
                case '\t':
                    result.Append("\\t");
                    break;
                default:
                    if (scalar < ' ') {
                        result.Append("\\u").Append(((int)scalar).ToString("x4", CultureInfo.InvariantCulture));
                    } else {
                        result.Append(scalar);
                    }
                    break;
            }
        }
        result.Append('"');
        return result.ToString();
    }

    /// <summary>
    /// Quotes a field only if it contains a comma, a quote, CR or LF, and doubles the quotes
    /// inside. For example, a"b,c becomes "a""b,c".
    /// </summary>
    private static string EscapeCSV(string value) {
        if (value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r")) {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        return value;
    }
}
