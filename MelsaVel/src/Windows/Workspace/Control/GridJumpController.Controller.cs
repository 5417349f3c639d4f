/*
 * Shows one jump bar at a time, as a popup over a table grid, that finds columns by name, row
 * numbers and rows by content, previews the chosen result in the grid and can replace matched
 * text. Show builds a controller, and Open hooks the bar, grid, window and settings events; Close
 * unhooks every one of them and saves the typed text in static fields for the next opening. Each
 * change of text or options goes through UpdateResults, which matches columns, works out
 * row-number targets and starts a GridRowSearch; its progress callbacks feed RebuildItems, which
 * rebuilds the list and picks the selection. Keys and clicks move the selection and call Preview,
 * which scrolls the grid and may move the bar; Activate closes the bar first and then makes the
 * jump.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Dict = System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>>;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    ///     Jump To Row for the table grid.
    ///
    ///     The jump bar is a Popup anchored to the grid. It lists the matching columns and rows, previews the
    ///     selected one in the grid, moving to the other side of the grid when it would cover the previewed row,
    ///     and can replace the matched text. Escape returns the grid to where the jump began.
    /// </summary>
    internal sealed class GridJumpController
    {
        /// <summary>
        /// The one open controller, if any. Show closes it before making a new one, and Close
        /// clears it only while it still refers to the instance being closed.
        /// </summary>
        private static GridJumpController current;
        /// <summary>
        /// Held weakly so that remembering a grid does not keep it alive once it is gone.
        /// TargetGrid reads it only when a window holds several grids that can jump.
        /// </summary>
        private static WeakReference<TableContentV4> lastFocusedGrid;

        /// <summary>
        ///     Whether the bar showed the replace panel the last time. The next opening starts the same way.
        /// </summary>
        private static bool showsReplace;

        /// <summary>
        /// Widest the bar body gets. LayoutBar and RebuildItems clamp it to the grid's width less
        /// 24, but never below MinWidth.
        /// </summary>
        private const double Width = 460;
        private const double MinWidth = 260;
        /// <summary>
        /// Only this many list items count toward the bar's height; any further items scroll. The
        /// same number is also passed to the term's Ranges when column names are matched literally.
        /// </summary>
        private const int MaxVisibleItems = 10;
        private const double FieldHeight = 28;

        /// <summary>
        ///     What was on the last typed search bar. Kept across openings, so showing the bar again can
        ///     go straight to replacement without retyping the same search.
        /// </summary>
        private static string lastText = string.Empty;

        /// <summary>
        /// Text of the replace box, saved by Close and put back by Open, just like lastText.
        /// </summary>
        private static string lastReplacement = string.Empty;

        /// <summary>
        /// The popup's child. Its fields, buttons and list are wired up in Open and unwired in
        /// Close.
        /// </summary>
        private readonly GridJumpBar bar = new GridJumpBar();
        private readonly TableContentV4 grid;
        /// <summary>
        /// The grid's position before any preview. Escape passes it back to the grid through Close.
        /// </summary>
        private readonly TableContentV4.JumpOrigin origin;
        private readonly Popup popup;
        /// <summary>
        /// Limits rebuilds during a running search to one every 50 ms; see SearchDidProgress.
        /// </summary>
        private readonly Stopwatch lastSearchRefresh = new Stopwatch();
        private readonly Window window;

        /// <summary>
        /// Model of the list. Its indexes match listItems and the list box's indexes one to one, so
        /// a SelectedIndex can be used directly on items.
        /// </summary>
        private List<GridJumpItem> items = new List<GridJumpItem>();
        private List<GridJumpListItem> listItems = new List<GridJumpListItem>();
        /// <summary>
        /// Recomputed by every UpdateResults; it stays empty while replacing.
        /// </summary>
        private List<GridJumpColumn> columnMatches = new List<GridJumpColumn>();
        /// <summary>
        /// Row-number targets for the current query; empty unless the query reads as a row number.
        /// </summary>
        private List<GridJumpRowTarget> rowTargets = new List<GridJumpRowTarget>();
        /// <summary>
        /// The running or finished row search for the current query. It is cancelled and dropped
        /// before a new one starts and when the bar closes.
        /// </summary>
        private GridRowSearch search;
        /// <summary>
        /// Last query given to RebuildItems. Progress rebuilds pass null, so this keeps the query
        /// that started the search.
        /// </summary>
        private GridJumpQuery currentQuery;
        /// <summary>
        /// Set once a preview has moved the grid; without it Escape leaves the grid where it is.
        /// </summary>
        private bool didPreview;
        /// <summary>
        /// Width of the "Row N" lead column, recomputed on each rebuild from the grid's row count.
        /// </summary>
        private double leadWidth = 66;
        /// <summary>
        /// True while the bar sits at the bottom of the grid instead of under the header. Only
        /// Preview flips it.
        /// </summary>
        private bool isAtBottom;
        /// <summary>
        /// Set once by Close and never cleared, so deferred callbacks that run after closing return
        /// at once.
        /// </summary>
        private bool isClosing;
        /// <summary>
        /// Keeps ScheduleRefresh to one queued refresh at a time.
        /// </summary>
        private bool isRefreshPending;
        /// <summary>
        /// Whether the replace panel is shown for this bar. It also keeps columns out of the
        /// results and changes how the query is built.
        /// </summary>
        private bool isReplacing;

        /// <summary>
        ///     A short report that leads the list after a replacement, where "Found no results" would read like the
        ///     search found nothing.
        /// </summary>
        private string replaceNote;

        /// <summary>
        ///     After a single replacement, the replaced row. The next rebuild selects the first match below it and
        ///     previews it.
        /// </summary>
        private int? rowAfterReplace;

        /// <summary>
        ///     Where the bar sits over the grid, for working out which part of the grid it covers.
        /// </summary>
        private double barY;

        /// <summary>
        /// Height of the bar body without the popup's 32-pixel margin; Covered uses it with barY.
        /// </summary>
        private double barHeight;

        /// <summary>
        /// The origin is captured here, before any preview can move the grid. Relative placement
        /// makes the popup offsets grid coordinates, and StaysOpen leaves closing to this class's
        /// own handlers.
        /// </summary>
        private GridJumpController(TableContentV4 grid, Window window)
        {
            this.grid   = grid;
            this.window = window;
            origin      = grid.CaptureJumpOrigin();

            popup = new Popup
            {
                AllowsTransparency  = true,
                Placement           = PlacementMode.Relative,
                PlacementTarget     = grid,
                StaysOpen           = true,
                PopupAnimation      = PopupAnimation.None,
                Child               = bar
            };
        }

        /// <summary>
        /// The parameter hides the static field of the same name, so the field is reached through
        /// the class name. On the grid that already has an open bar, a different replace mode
        /// switches it and anything else refocuses the search box; a bar on another grid closes
        /// without restoring its grid. A grid that cannot jump or has no window beeps.
        /// </summary>
        internal static void Show(TableContentV4 grid, bool? showsReplace = null)
        {
            if (current != null)
            {
                if (current.grid == grid && !current.isClosing)
                {
                    if (showsReplace is {} wantsReplace && wantsReplace != current.isReplacing)
                        current.SetReplacing(wantsReplace);
                    else
                        current.FocusField();
                    return;
                }
                current.Close(false, false);
            }
            // A requested mode is kept even when the bar then fails to open, so the next opening
            // uses it.
            if (showsReplace is {} wantsConfigured)
                GridJumpController.showsReplace = wantsConfigured;
            if (!grid.CanJump || Window.GetWindow(grid) is not { } window)
            {
                SystemSounds.Beep.Play();
                return;
            }
            current = new GridJumpController(grid, window);
            current.Open();
        }

        /// <summary>
        /// Picks the grid a jump should act on, in this order: the focused grid in this window,
        /// then the grid of this window's open bar, then the jumpable grids found by walking the
        /// visual tree under root. One such grid is returned as is; with several, the last noted
        /// grid is returned if it is among them, and otherwise null.
        /// </summary>
        internal static TableContentV4 TargetGrid(Window window, DependencyObject root)
        {
            if (Keyboard.FocusedElement is DependencyObject focused)
            {
                var focusedGrid = focused.VisualUpwardSearch<TableContentV4>();
                if (focusedGrid is {CanJump: true} && Window.GetWindow(focusedGrid) == window)
                    return focusedGrid;
            }
            if (current != null && !current.isClosing && current.window == window && current.grid.CanJump)
                return current.grid;
            if (root == null)
                return null;
            var grids = new List<TableContentV4>();
            var stack = new Stack<DependencyObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node is TableContentV4 grid)
                {
                    if (grid.CanJump)
                        grids.Add(grid);
                    // The walk does not go inside a grid, so only the outermost jumpable grids are
                    // collected.
                    continue;
                }
                // VisualTreeHelper only walks Visual and Visual3D nodes, so others are skipped
                // rather than passed to it.
                if (node is not (Visual or Visual3D))
                    continue;
                var count = VisualTreeHelper.GetChildrenCount(node);
                for (var i = 0; i < count; i++)
                    stack.Push(VisualTreeHelper.GetChild(node, i));
            }
            if (grids.Count == 1)
                return grids[0];
            if (lastFocusedGrid != null && lastFocusedGrid.TryGetTarget(out var remembered) && grids.Contains(remembered))
                return remembered;
            return null;
        }

        /// <summary>
        ///     Remembered so that, with several grids in a window and none of them focused, the jump still lands on
        ///     the one used last.
        /// </summary>
        internal static void NoteFocusedGrid(TableContentV4 grid)
        {
            // Replaces any earlier note, so only the latest grid is remembered.
            lastFocusedGrid = new WeakReference<TableContentV4>(grid);
        }

        /// <summary>
        ///     New data reached the grid, so an open jump on it refreshes its results. Coalesced, because a grid may
        ///     report several reloads in a row.
        /// </summary>
        internal static void GridDidReloadData(TableContentV4 grid)
        {
            // Reloads on other grids, or once the bar is closing, are ignored.
            if (current == null || current.isClosing || current.grid != grid)
                return;
            current.ScheduleRefresh();
        }

        /// <summary>
        /// The saved texts are put back before TextChanged is hooked, so restoring them starts no
        /// search; the explicit UpdateResults(true) does that once. The bar is laid out before the
        /// popup opens, so it first appears in place.
        /// </summary>
        private void Open()
        {
            bar.SearchBox.Text  = lastText;
            bar.ReplaceBox.Text = lastReplacement;
            isReplacing = showsReplace;
            ApplyReplaceVisibility();
            UpdateReplaceAllTitle();

            bar.PreviewKeyDown       += BarPreviewKeyDown;
            bar.SearchBox.TextChanged += SearchTextChanged;
            bar.SearchBox.LostKeyboardFocus += FieldLostKeyboardFocus;
            bar.ReplaceBox.LostKeyboardFocus += FieldLostKeyboardFocus;
            bar.ReplaceToggle.Click  += ToggleReplace;
            bar.ReplaceButton.Click  += ReplaceCurrent;
            bar.ReplaceAllButton.Click += ReplaceAll;
            bar.List.PreviewMouseLeftButtonDown += ListPreviewMouseLeftButtonDown;
            RowSearchSettings.Changed            += SearchOptionsChanged;
            window.Deactivated       += WindowDeactivated;
            window.LocationChanged   += WindowLocationChanged;
            grid.SizeChanged         += GridSizeChanged;
            grid.IsVisibleChanged    += GridIsVisibleChanged;
            grid.Unloaded            += GridUnloaded;

            LayoutBar();
            popup.IsOpen = true;
            UpdateResults(true);
            FocusField();
            // Focuses the search box again after pending input-priority work has run, unless the
            // bar has closed or the replace box has focus by then.
            bar.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (!isClosing && !bar.ReplaceBox.IsKeyboardFocused)
                    FocusField();
            }));
        }

        /// <summary>
        /// Selecting all the text makes typing replace a restored search instead of adding to it.
        /// </summary>
        private void FocusField()
        {
            bar.SearchBox.Focus();
            Keyboard.Focus(bar.SearchBox);
            bar.SearchBox.SelectAll();
        }

        /// <summary>
        /// Safe to call more than once; only the first call acts. With restore, the grid returns to
        /// its origin only if a preview moved it; with focusGrid, keyboard focus goes back to the
        /// grid. Both are skipped when the grid is unloaded or hidden.
        /// </summary>
        private void Close(bool restore, bool focusGrid)
        {
            if (isClosing)
                return;
            isClosing = true;

            search?.Cancel();
            search = null;

            bar.PreviewKeyDown       -= BarPreviewKeyDown;
            bar.SearchBox.TextChanged -= SearchTextChanged;
            bar.SearchBox.LostKeyboardFocus -= FieldLostKeyboardFocus;
            bar.ReplaceBox.LostKeyboardFocus -= FieldLostKeyboardFocus;
            bar.ReplaceToggle.Click  -= ToggleReplace;
            bar.ReplaceButton.Click  -= ReplaceCurrent;
            bar.ReplaceAllButton.Click -= ReplaceAll;
            bar.List.PreviewMouseLeftButtonDown -= ListPreviewMouseLeftButtonDown;
            RowSearchSettings.Changed            -= SearchOptionsChanged;
            window.Deactivated       -= WindowDeactivated;
            window.LocationChanged   -= WindowLocationChanged;
            grid.SizeChanged         -= GridSizeChanged;
            grid.IsVisibleChanged    -= GridIsVisibleChanged;
            grid.Unloaded            -= GridUnloaded;

            // Saved so the next Open shows the same search and replacement.
            lastText        = bar.SearchBox.Text;
            lastReplacement = bar.ReplaceBox.Text;
            popup.IsOpen    = false;
            if (current == this)
                current = null;

            // A grid that has been unloaded or hidden is neither moved nor focused.
            if (grid.IsLoaded && grid.IsVisible)
            {
                if (restore && didPreview)
                    grid.ReturnToJumpOrigin(origin);
                if (focusGrid)
                    grid.FocusGridInput();
            }
        }

        /// <summary>
        /// The check is deferred so focus has settled first. Moving between the two boxes, or into
        /// a context menu such as a text box's own menu, keeps the bar open; focus going anywhere
        /// else closes it.
        /// </summary>
        private void FieldLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (isClosing)
                return;
            bar.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                if (isClosing)
                    return;
                var focused = Keyboard.FocusedElement as DependencyObject;
                if (focused == bar.SearchBox || focused == bar.ReplaceBox)
                    return;
                // Reads as a ContextMenu itself, or any element with a ContextMenu above it.
                if (focused is ContextMenu || focused != null && focused.VisualUpwardSearch<ContextMenu>() != null)
                    return;
                Close(false, false);
            }));
        }

        private void WindowDeactivated(object sender, EventArgs e)
        {
            Close(false, false);
        }

        /// <summary>
        /// Setting the offset to a new value and back makes the popup place itself again, so it
        /// follows the moved window; setting the same value alone would change nothing.
        /// </summary>
        private void WindowLocationChanged(object sender, EventArgs e)
        {
            var offset = popup.HorizontalOffset;
            popup.HorizontalOffset = offset + 1;
            popup.HorizontalOffset = offset;
        }

        private void GridSizeChanged(object sender, SizeChangedEventArgs e) => LayoutBar();

        /// <summary>
        /// Closes only when the grid turns hidden, not when it turns visible.
        /// </summary>
        private void GridIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is false)
                Close(false, false);
        }

        private void GridUnloaded(object sender, RoutedEventArgs e) => Close(false, false);

        /// <summary>
        /// Sum of the heights of the first MaxVisibleItems items.
        /// </summary>
        private double ListContentHeight =>
            items.Take(MaxVisibleItems).Sum(item => item.Height);

        /// <summary>
        /// Sizes and places the bar from the grid's size and the list's content. For a grid of 800
        /// by 600 with a 24-pixel header, no replace panel and three items of 28: width is 460,
        /// content is 84 + 10 = 94, available is 560, desired is max(308, 152) = 308, so height is
        /// min(44 + 94, 308) = 138, left is 170 and top is 32.
        /// </summary>
        private void LayoutBar()
        {
            var gridWidth  = grid.ActualWidth;
            var gridHeight = grid.ActualHeight;
            var headerTop  = grid.JumpHeaderHeight;
            // A narrow grid still gets a bar of MinWidth: at 200 wide, min(460, 176) = 176 is
            // raised to 260.
            var barWidth   = Math.Max(MinWidth, Math.Min(Width, gridWidth - 24));
            // 44 pixels for the search row, plus 34 while the replace row is shown.
            var fieldsHeight = 44 + (isReplacing ? 34 : 0);
            var contentHeight = items.Count == 0 ? 0 : ListContentHeight + 8 + 2;
            var available  = Math.Max(fieldsHeight, gridHeight - headerTop - 16);
            // The bar may grow to 55% of the free height, or to the fields plus 108 if that fits;
            // with little content it stays smaller.
            var desiredHeight = Math.Max(available * 0.55, Math.Min(fieldsHeight + 108, available));
            var barHeight  = Math.Round(Math.Max(fieldsHeight, Math.Min(fieldsHeight + contentHeight, desiredHeight)));
            var left       = Math.Round((gridWidth - barWidth) / 2);
            // At the bottom the bar keeps 8 pixels above the horizontal scrollbar; at the top it
            // sits 8 pixels below the header.
            var top        = isAtBottom
                ? gridHeight - 8 - grid.JumpHorizontalScrollBarHeight - barHeight
                : headerTop + 8;
            barY      = Math.Round(top);
            this.barHeight = barHeight;

            // The bar element is 32 larger in each direction than its body, and the popup is
            // shifted back by 16, so the body itself lands at left and barY.
            bar.Width  = Math.Round(barWidth) + 32;
            bar.Height = barHeight + 32;
            // With no items, only the fields show.
            bar.Separator.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            bar.List.Visibility      = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            popup.HorizontalOffset = left - 16;
            popup.VerticalOffset = barY - 16;
        }

        /// <summary>
        /// Height of grid rows hidden by the bar, with 6 pixels of slack: measured below the header
        /// when the bar is at the top, and up from the grid's bottom when it is at the bottom. In
        /// the LayoutBar example, (32 + 138 − 24 + 6) = 152 is covered at the top; a closed popup
        /// covers nothing.
        /// </summary>
        private (double Top, double Bottom) Covered()
        {
            if (!popup.IsOpen)
                return (0, 0);
            return isAtBottom
                ? (0, Math.Max(0, grid.ActualHeight - barY + 6))
                : (Math.Max(0, barY + barHeight - grid.JumpHeaderHeight + 6), 0);
        }

        /// <summary>
        /// The count line. Blank text shows nothing; otherwise it shows the total as matched
        /// columns plus row targets other than Beyond plus matched rows, with "…" while the search
        /// runs. With 2 columns, 1 row target and 5 matched rows, selecting the third selectable
        /// item fills Jump_count with 3 and 8.
        /// </summary>
        private void UpdateCount()
        {
            var text = bar.SearchBox.Text.Trim();
            if (text.Length == 0)
            {
                bar.CountText.Text = string.Empty;
                return;
            }
            // Beyond targets are notes rather than places to go, so they are left out of the
            // total.
            var offScreen = rowTargets.Count(target => target.Kind != GridJumpRowTargetKind.Beyond);
            var count = columnMatches.Count + offScreen + (search?.MatchedRowCount ?? 0);
            var searching = search is {IsFinished: false};
            if (count == 0)
            {
                // While the search runs, an empty line is shown rather than a premature "no
                // results".
                bar.CountText.Text = searching ? string.Empty : Localizer.Localized("Jump_no_results");
                return;
            }
            var total = Number(count) + (searching ? "…" : string.Empty);
            // Only selectable items count toward the position; headers and notes are skipped.
            var position = 0;
            // Index of the selection among selectable items only, or −1; this local hides the
            // static field of the same name.
            var current = -1;
            for (var i = 0; i < items.Count; i++)
            {
                if (!items[i].IsSelectable)
                    continue;
                if (i == bar.List.SelectedIndex)
                {
                    current = position;
                    break;
                }
                position++;
            }
            // When the selection is not on a selectable item, only the total is shown.
            bar.CountText.Text = current >= 0 ? string.Format(Localizer.Localized("Jump_count"), Number(current + 1), total) : total;
        }

        /// <summary>
        /// The cell count appears only once the search has finished and found cells to replace.
        /// Content is set only when the title differs, because this runs on every rebuild.
        /// </summary>
        private void UpdateReplaceAllTitle()
        {
            var title = Localizer.Localized("Replace_all");
            if (search is {IsFinished: true, ReplaceableCellCount: > 0})
                title = string.Format(Localizer.Localized("Jump_replace_all_count"), Number(search.ReplaceableCellCount));
            if (!Equals(bar.ReplaceAllButton.Content, title))
                bar.ReplaceAllButton.Content = title;
        }

        /// <summary>
        /// Groups digits for the current culture, such as 12345 as "12,345" in en-US.
        /// </summary>
        private static string Number(int value) => value.ToString("N0", CultureInfo.CurrentCulture);

        /// <summary>
        /// Any edit to the search drops the note left by a replace all.
        /// </summary>
        private void SearchTextChanged(object sender, TextChangedEventArgs e)
        {
            replaceNote = null;
            UpdateResults(true);
        }

        private void SearchOptionsChanged()
        {
            if (isClosing)
                return;
            UpdateResults(true);
        }

        /// <summary>
        ///     Refreshes the results once, at background priority, however many reloads arrive before then.
        /// </summary>
        private void ScheduleRefresh()
        {
            // Later reloads arriving before the queued refresh runs add nothing; that refresh
            // reads the grid as it is then.
            if (isRefreshPending)
                return;
            isRefreshPending = true;
            bar.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                isRefreshPending = false;
                if (isClosing)
                    return;
                // false keeps the current selection by its key instead of jumping to the first
                // item.
                UpdateResults(false);
            }));
        }

        /// <summary>
        /// Works out every result for the current text and options. Columns are not matched while
        /// replacing, and row targets exist only when the query holds a row number. The old search
        /// is cancelled, and the new one is stored before the first rebuild so the list shows a
        /// searching header, and started after it so progress arrives only once that list exists.
        /// </summary>
        private void UpdateResults(bool selectFirst)
        {
            var text = bar.SearchBox.Text;
            var options = RowSearchSettings.Options;
            var query = new GridJumpQuery(text, options, isReplacing);
            columnMatches = isReplacing ? new List<GridJumpColumn>() : MatchColumns(query.Text, options);
            // Paging is null unless the grid shows table data; it is passed into the row-target
            // calculation.
            rowTargets    = query.RowNumber is { } number ? GridJumpQuery.RowTargets(number, grid.ResRows.Count, Paging) : new List<GridJumpRowTarget>();
            search?.Cancel();
            search = null;
            if (query.Terms.Count > 0 && !query.IsInvalidExpression)
            {
                var next = new GridRowSearch(grid, query, SearchDidProgress);
                search = next;
                RebuildItems(selectFirst, query);
                next.Start();
            }
            else
            {
                RebuildItems(selectFirst, query);
            }
        }

        /// <summary>
        /// A running search rebuilds the list at most once every 50 ms; the finished callback
        /// always rebuilds, so the final counts are shown. Passing null keeps currentQuery and the
        /// selection.
        /// </summary>
        private void SearchDidProgress()
        {
            if (search == null || isClosing)
                return;
            if (!search.IsFinished && lastSearchRefresh.IsRunning && lastSearchRefresh.ElapsedMilliseconds < 50)
                return;
            lastSearchRefresh.Restart();
            RebuildItems(false, null);
        }

        private GridJumpPaging Paging => grid.JumpKind == GridJumpKind.TableData ? grid.JumpPages?.JumpPaging : null;

        /// <summary>
        /// Lists columns whose names fit the text. Blank text lists all of them in table order;
        /// non-default options use a literal GridJumpTerm and keep table order; otherwise the app's
        /// matching strategy scores names and sorts them best first.
        /// </summary>
        private List<GridJumpColumn> MatchColumns(string text, QuerySearchOptions options)
        {
            // Every column of the table, displayed or not, with the grid's own identifier where it has one.
            var candidates = new List<(int? GridColumn, ColumnInterface Column)>();
            for (var i = 0; i < grid.ResColumns.Count; i++)
                candidates.Add((i, grid.ResColumns[i]));
            // Hidden columns get a null grid column, which later marks them as hidden; those
            // without a name are skipped.
            foreach (var hidden in grid.JumpHiddenColumns)
                if (!string.IsNullOrEmpty(hidden.Name))
                    candidates.Add((null, hidden));

            // Counted case-insensitively so that columns sharing a name can be told apart in their
            // detail.
            var nameCounts = new Dictionary<string, int>();
            var nameTables = new Dict();
            foreach (var candidate in candidates)
            {
                var key = (candidate.Column.Name ?? string.Empty).ToLowerInvariant();
                nameCounts[key] = nameCounts.TryGetValue(key, out var n) ? n + 1 : 1;
                if (!nameTables.TryGetValue(key, out var tables))
                    nameTables[key] = tables = new HashSet<string>();
                tables.Add(candidate.Column.Org_Table ?? string.Empty);
            }

            // Detail shown beside a column. Names used once show only the type. For two "id"
            // columns from tables "users" and "orders" the details are the type plus " - users"
            // and " - orders"; if the tables repeat or this column's table is empty, the column's
            // Index + 1 is used instead, such as "#3".
            string TypeDetail((int? GridColumn, ColumnInterface Column) candidate)
            {
                if (candidate.GridColumn == null)
                    return Localizer.Localized("Jump_hidden");
                var type = DataTypeHelper.GetName(candidate.Column);
                var key = (candidate.Column.Name ?? string.Empty).ToLowerInvariant();
                if (nameCounts[key] > 1)
                {
                    var table = candidate.Column.Org_Table;
                    // Table names tell the columns apart only when each column sharing the name
                    // comes from a different table.
                    var distinct = !string.IsNullOrEmpty(table) && nameTables[key].Count == nameCounts[key];
                    type += " - " + (distinct ? table : "#" + (candidate.Column.Index + 1));
                }
                return type;
            }

            GridJumpColumn Column((int? GridColumn, ColumnInterface Column) candidate) =>
                new GridJumpColumn(candidate.GridColumn, candidate.Column, Array.Empty<QuerySearchRange>(), TypeDetail(candidate));

            // Blank search bar lists them all in order
            if (text.Length == 0)
                return candidates.Select(Column).ToList();

            if (options != default)
            {
                var query = GridJumpTerm.Create(text, options);
                // A null term means the text gives nothing to match, so no columns are listed.
                if (query == null)
                    return new List<GridJumpColumn>();
                var matches = new List<GridJumpColumn>();
                foreach (var candidate in candidates)
                {
                    // Columns with no matched range in their name are left out.
                    var ranges = query.Ranges(candidate.Column.Name ?? string.Empty, MaxVisibleItems);
                    if (ranges.Count > 0)
                        matches.Add(new GridJumpColumn(candidate.GridColumn, candidate.Column, ranges, TypeDetail(candidate)));
                }
                return matches;
            }

            // Otherwise score the names with the app's search matching strategy, best first
            var strategy = AppDelegate.AppSetting.SearchMatchingStategy;
            var scored = new List<(double Score, int Order, GridJumpColumn Column)>();
            for (var i = 0; i < candidates.Count; i++)
            {
                var candidate = candidates[i];
                var name = candidate.Column.Name ?? string.Empty;
                var score = RegexFilter.Score(name, text, strategy);
                // A score of zero or less means no match.
                if (score <= 0)
                    continue;
                scored.Add((score, i, new GridJumpColumn(candidate.GridColumn, candidate.Column, RegexFilter.Highlights(name, text, strategy), TypeDetail(candidate))));
            }
            // Order breaks ties by table order, so equally scored columns stay in the order they
            // were found.
            return scored
                .OrderByDescending(item => item.Score)
                .ThenBy(item => item.Order)
                .Select(item => item.Column)
                .ToList();
        }

        /// <summary>
        /// Rebuilds the whole list: an optional replace note, a column header with its columns,
        /// then a rows header with row targets and search matches, or a note when nothing is
        /// listed. It then picks the selection: after a single replacement, a match below the
        /// replaced row; else, when not asked to select first, the old selection by key; else the
        /// first selectable item.
        /// </summary>
        private void RebuildItems(bool selectFirst, GridJumpQuery query)
        {
            // Read before the list is replaced, while SelectedIndex still points into the old
            // items.
            var selectedKey = SelectedItem?.Key;
            var items = new List<GridJumpItem>();

            if (columnMatches.Count > 0)
            {
                items.Add(GridJumpItem.Header(string.Format(Localizer.Localized("Jump_columns_count"), Number(columnMatches.Count))));
                items.AddRange(columnMatches.Select(GridJumpItem.ForColumn));
            }

            var rowResults = rowTargets.Select(GridJumpItem.ForTarget).ToList();
            if (search != null)
                rowResults.AddRange(search.Matches.Select(GridJumpItem.ForMatch));
            // With a search still running, the rows header appears even before any match has
            // arrived.
            if (rowResults.Count > 0 || search != null)
            {
                var table = Number(grid.ResRows.Count);
                string title;
                if (search != null)
                {
                    var matched = Number(search.MatchedRowCount);
                    // A finished search with no match lists no rows, so the plain title is left
                    // unshown by the check below.
                    if (search.IsFinished && search.Matches.Count == 0)
                        title = Localizer.Localized("Jump_rows");
                    else if (search.IsFinished)
                        title = string.Format(Localizer.Localized("Jump_rows_loaded"), matched, table);
                    else
                        title = string.Format(Localizer.Localized("Jump_rows_so_far"), matched);
                }
                else
                {
                    title = Localizer.Localized("Jump_rows");
                }
                if (rowResults.Count > 0 || search is {IsFinished: false})
                {
                    items.Add(GridJumpItem.Header(title));
                    items.AddRange(rowResults);
                }
            }

            // Progress rebuilds pass null and keep the query that started the search.
            if (query != null)
                currentQuery = query;
            // Notes show only when nothing at all is listed for non-empty text. While a search is
            // running, no "no matches" note is added, since matches may still arrive.
            if (items.Count == 0 && currentQuery is {Text.Length: > 0})
            {
                if (currentQuery.IsInvalidExpression)
                    items.Add(GridJumpItem.Note(Localizer.Localized("Jump_invalid_regex")));
                else if (search is not {IsFinished: false})
                    items.Add(GridJumpItem.Note(Localizer.Localized("Jump_no_matching")));
            }
            // Goes above everything else, even when other items are listed.
            if (replaceNote != null)
                items.Insert(0, GridJumpItem.Note(replaceNote));

            // Replacing needs a valid query with terms. A finished search with zero matched rows
            // disables both buttons; a running one leaves them enabled.
            var canReplace = currentQuery is {Terms.Count: > 0} && !currentQuery.IsInvalidExpression;
            var noMatches = search is not {IsFinished: false} && (search?.MatchedRowCount ?? 0) == 0;
            bar.ReplaceButton.IsEnabled = canReplace && !noMatches;
            bar.ReplaceAllButton.IsEnabled = canReplace && !noMatches;
            UpdateReplaceAllTitle();

            this.items = items;
            // Measures the "Row N" label for the grid's row count, which is treated as the widest
            // label, then adds 4 with a floor of 50. An empty grid is measured as one row.
            leadWidth = Math.Max(50, Math.Ceiling(LeadTextWidth(string.Format(Localizer.Localized("Jump_row"), Math.Max(grid.ResRows.Count, 1)))) + 4);
            // The detail gets the same share of the bar's width for every row, whatever it holds.
            var detailMaxWidth = Math.Max(40, (Math.Max(MinWidth, Math.Min(Width, grid.ActualWidth - 24)) - 12) / 3);
            listItems = items.Select(item => MakeListItem(item, detailMaxWidth)).ToList();
            bar.List.ItemsSource = listItems;
            LayoutBar();

            // After a single replacement, select the first match below the replaced row - or, once the search has
            // finished, the first match at all - and preview it.
            int? selected = null;
            var preferReplaced = false;
            // After replacing row 7 with matches at rows 3 and 9, row 9 is chosen. With only row 3
            // left and the search finished, row 3 is chosen. With nothing below yet and the search
            // still running, rowAfterReplace is kept so a later progress rebuild can choose.
            if (rowAfterReplace is {} replaced)
            {
                var index = items.FindIndex(item => item.Kind == GridJumpItemKind.RowMatch && item.Match.Row > replaced);
                selected = index < 0 ? null : index;
                var searchDone = search is not {IsFinished: false};
                if (selected == null && searchDone)
                {
                    index = items.FindIndex(item => item.Kind == GridJumpItemKind.RowMatch);
                    selected = index < 0 ? null : index;
                }
                if (selected != null || searchDone)
                {
                    rowAfterReplace = null;
                    preferReplaced = selected != null;
                }
            }
            if (selected == null && !selectFirst && selectedKey != null)
            {
                // Identified by key rather than by index, since matches may have arrived
                // in between and the list is rebuilt from scratch every time.
                var index = items.FindIndex(item => item.Key == selectedKey && item.IsSelectable);
                selected = index < 0 ? null : index;
            }
            // Falls back to the first selectable item, which may be a column, a row target or a
            // match.
            if (selected == null)
            {
                var index = items.FindIndex(item => item.IsSelectable);
                selected = index < 0 ? null : index;
            }
            if (selected is {} row)
            {
                bar.List.SelectedIndex = row;
                // Scrolling to the top first keeps the headers in view when the chosen item is
                // near the top.
                if (selectFirst && listItems.Count > 0)
                    bar.List.ScrollIntoView(listItems[0]);
                if (selectFirst || preferReplaced)
                    bar.List.ScrollIntoView(listItems[row]);
            }
            else
            {
                bar.List.SelectedIndex = -1;
            }
            UpdateCount();

            // Only the replace flow previews from a rebuild; other rebuilds never move the grid.
            if (preferReplaced && SelectedItem is {} chosen)
                Preview(chosen);
        }

        /// <summary>
        /// Null when nothing is selected or the index is out of range.
        /// </summary>
        private GridJumpItem SelectedItem =>
            bar.List.SelectedIndex >= 0 && bar.List.SelectedIndex < items.Count ? items[bar.List.SelectedIndex] : null;

        /// <summary>
        /// Measures text in the bar's font family at size 12, normal style, using the bar's DPI.
        /// </summary>
        private double LeadTextWidth(string text)
        {
            var typeface = new Typeface(bar.FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, 12, Brushes.Black, VisualTreeHelper.GetDpi(bar).PixelsPerDip);
            return formatted.Width;
        }

        /// <summary>
        /// Turns a model item into what the list draws. A row match shows its first two cells as
        /// column-name and snippet pairs and counts the rest in the detail, so five cells show two
        /// pairs and "+3". The lead width and detail width are set on every kind.
        /// </summary>
        private GridJumpListItem MakeListItem(GridJumpItem item, double detailMaxWidth)
        {
            GridJumpListItem listItem;
            switch (item.Kind)
            {
                case GridJumpItemKind.Header:
                    listItem = new GridJumpListItem(item, GridJumpListItemStyle.Header, null, null,
                        new[] {new GridJumpTitlePart(item.Text ?? string.Empty, Array.Empty<QuerySearchRange>(), true)}, null);
                    break;
                case GridJumpItemKind.Note:
                    listItem = new GridJumpListItem(item, GridJumpListItemStyle.Note, null, null,
                        new[] {new GridJumpTitlePart(item.Text ?? string.Empty, Array.Empty<QuerySearchRange>(), true)}, null);
                    break;
                case GridJumpItemKind.Column:
                {
                    var column = item.Column;
                    listItem = new GridJumpListItem(item, GridJumpListItemStyle.Item, column.GridColumn == null ? GridJumpSymbols.Hidden : GridJumpSymbols.Column, null,
                        new[] {new GridJumpTitlePart(column.Column.Name ?? string.Empty, column.Ranges, false)},
                        column.Detail);
                    break;
                }
                case GridJumpItemKind.RowTarget:
                    listItem = MakeTargetItem(item, item.Target);
                    break;
                default:
                    var match = item.Match;
                    var parts = new List<GridJumpTitlePart>();
                    foreach (var cell in match.Cells.Take(2))
                    {
                        parts.Add(new GridJumpTitlePart(cell.ColumnName, Array.Empty<QuerySearchRange>(), true));
                        parts.Add(new GridJumpTitlePart(cell.Snippet, cell.Ranges, false));
                    }
                    var hidden = match.Cells.Count - 2;
                    listItem = new GridJumpListItem(item, GridJumpListItemStyle.Item, null,
                        string.Format(Localizer.Localized("Jump_row"), match.Row + 1),
                        parts,
                        hidden > 0 ? "+" + hidden : null);
                    break;
            }
            listItem.LeadWidth = leadWidth;
            listItem.DetailMaxWidth = detailMaxWidth;
            return listItem;
        }

        /// <summary>
        /// PageRow shows the 1-based page index and, when it knows the table row number, adds it as
        /// detail. TableRow shows the table row number with either "this page" or its page number.
        /// Any other kind becomes a note with a row count, worded for the whole table or for the
        /// loaded rows.
        /// </summary>
        private static GridJumpListItem MakeTargetItem(GridJumpItem item, GridJumpRowTarget target)
        {
            switch (target.Kind)
            {
                case GridJumpRowTargetKind.PageRow:
                    var index = (target.Index + 1).ToString(CultureInfo.InvariantCulture);
                    if (target.TableNumber is {} table)
                        return new GridJumpListItem(item, GridJumpListItemStyle.Item, GridJumpSymbols.GoToRow, null,
                            new[] {Plain(string.Format(Localizer.Localized("Jump_go_to_row_on_this_page"), index))},
                            string.Format(Localizer.Localized("Jump_row_of_the_table"), table.ToString(CultureInfo.InvariantCulture)));
                    return new GridJumpListItem(item, GridJumpListItemStyle.Item, GridJumpSymbols.GoToRow, null,
                        new[] {Plain(string.Format(Localizer.Localized("Jump_go_to_row"), index))},
                        null);
                case GridJumpRowTargetKind.TableRow:
                    return new GridJumpListItem(item, GridJumpListItemStyle.Item, GridJumpSymbols.TableRow, null,
                        new[] {Plain(string.Format(Localizer.Localized("Jump_go_to_row_of_the_table"), target.Number.ToString(CultureInfo.InvariantCulture)))},
                        target.PageIndex is {}
                            ? Localizer.Localized("Jump_this_page")
                            : string.Format(Localizer.Localized("Jump_page"), target.Page.ToString(CultureInfo.InvariantCulture)));
                default:
                    var key = target.IsTable ? "Jump_table_has_rows" : "Jump_only_rows_loaded";
                    return new GridJumpListItem(item, GridJumpListItemStyle.Note, null, null,
                        new[] {new GridJumpTitlePart(string.Format(Localizer.Localized(key), Number(target.Count)), Array.Empty<QuerySearchRange>(), true)},
                        null);
            }
        }

        private static GridJumpTitlePart Plain(string text) => new GridJumpTitlePart(text, Array.Empty<QuerySearchRange>(), false);

        // Keys handled here are marked handled, so the fields never see them.
        private void BarPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (isClosing)
                return;
            // Keys pressed anywhere other than the two fields, such as on the list or buttons, are
            // left alone.
            var inSearch = Keyboard.FocusedElement == bar.SearchBox;
            var inReplace = Keyboard.FocusedElement == bar.ReplaceBox;
            if (!inSearch && !inReplace)
                return;
            // Either the jump shortcut or its alias, as set in the keymap.
            if (KeymapService.Matches("tableGrid.jumpInGrid", e) || KeymapService.Matches("tableGrid.jumpInGridAlias", e))
            {
                // With replacement showing, the shortcut hides it; otherwise it refocuses the search.
                if (isReplacing)
                    SetReplacing(false);
                else
                    FocusField();
                e.Handled = true;
                return;
            }
            if (HandleKey(e, inReplace))
                e.Handled = true;
        }

        // Return is "replace" only while focus is in the replace bar itself; Ctrl+Return there is replace all.
        private bool HandleKey(KeyEventArgs e, bool isInReplace)
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Only these four modifiers are compared, so any other flags do not affect the checks
            // below.
            var modifiers = Keyboard.Modifiers & (ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Windows);
            switch (key)
            {
                case Key.Escape:
                    if (modifiers != ModifierKeys.None)
                        return false;
                    Close(true, true);
                    return true;
                case Key.Return:
                    if (isInReplace && modifiers == ModifierKeys.Control)
                    {
                        ReplaceAll(null, null);
                        return true;
                    }
                    if (modifiers != ModifierKeys.None)
                        return false;
                    if (isInReplace)
                        ReplaceCurrent(null, null);
                    else
                        ActivateSelectedItem();
                    return true;
                case Key.Down:
                    if (modifiers != ModifierKeys.None)
                        return false;
                    MoveSelection(1);
                    return true;
                case Key.Up:
                    if (modifiers != ModifierKeys.None)
                        return false;
                    MoveSelection(-1);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Moves to the next selectable item in the given direction and previews it. From no
        /// selection (−1), moving down lands on the first selectable item. Past either end the
        /// selection stays put and nothing is previewed; only an empty list beeps.
        /// </summary>
        private void MoveSelection(int step)
        {
            if (items.Count == 0)
            {
                SystemSounds.Beep.Play();
                return;
            }
            // Headers and notes are stepped over.
            var index = bar.List.SelectedIndex;
            do
            {
                index += step;
            } while (index >= 0 && index < items.Count && !items[index].IsSelectable);
            if (index < 0 || index >= items.Count)
                return;

            Select(index);
            bar.List.ScrollIntoView(listItems[index]);
            UpdateCount();
            Preview(items[index]);
        }

        private void Select(int row)
        {
            bar.List.SelectedIndex = row;
        }

        /// <summary>
        /// Handles clicks itself and marks them handled, so clicking a header or note selects
        /// nothing. A click on a new item selects and previews it; a double click also activates
        /// it, deferred until pending input has run.
        /// </summary>
        private void ListPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is not DependencyObject source)
                return;
            if (ItemsControl.ContainerFromElement(bar.List, source) is not ListBoxItem container)
                return;
            var index = bar.List.ItemContainerGenerator.IndexFromContainer(container);
            if (index < 0 || index >= items.Count)
                return;
            e.Handled = true;
            var item = items[index];
            if (!item.IsSelectable)
                return;
            if (bar.List.SelectedIndex != index)
            {
                Select(index);
                UpdateCount();
                Preview(item);
            }
            if (e.ClickCount == 2)
                bar.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    if (!isClosing)
                        Activate(item);
                }));
        }

        /// <summary>
        /// Where an item leads in the grid, as a row, a column and whether to show the whole row. A
        /// column keeps the current row, and a hidden column has no place yet. A table row off the
        /// loaded page and a Beyond note give null, and a search match goes to its first matched
        /// cell's column.
        /// </summary>
        private (int Row, int Column, bool WholeRow)? Destination(GridJumpItem item)
        {
            switch (item.Kind)
            {
                case GridJumpItemKind.Column:
                    return item.Column.GridColumn is {} gridColumn ? (grid.JumpCurrentRow, gridColumn, false) : ((int, int, bool)?)null;
                case GridJumpItemKind.RowTarget:
                    var target = item.Target;
                    switch (target.Kind)
                    {
                        case GridJumpRowTargetKind.PageRow: return (target.Index, grid.JumpCurrentColumn, true);
                        case GridJumpRowTargetKind.TableRow: return target.PageIndex is {} page ? (page, grid.JumpCurrentColumn, true) : ((int, int, bool)?)null;
                        default: return null;
                    }
                case GridJumpItemKind.RowMatch:
                    var match = item.Match;
                    var column = match.Cells.Count > 0 ? match.Cells[0].Column : grid.JumpCurrentColumn;
                    return (match.Row, column, true);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Scrolls the grid to the item without closing the bar, and sets didPreview so Escape can
        /// undo it. Items with no destination do nothing.
        /// </summary>
        private void Preview(GridJumpItem item)
        {
            if (Destination(item) is not {} target)
                return;
            // With no rows there is nothing to scroll to, so only the column is brought into view.
            if (grid.ResRows.Count == 0)
            {
                grid.JumpToColumn(target.Column);
                didPreview = true;
                return;
            }
            if (!target.WholeRow)
            {
                grid.JumpToCell(target.Row, target.Column, false, 0, 0);
                didPreview = true;
                return;
            }

            // If the bar would cover the row, move it to the other side of the grid; if it covers the row
            // there too, put it back.
            var covered = Covered();
            if (!grid.CanShowJumpRow(target.Row, true, covered.Top, covered.Bottom))
            {
                isAtBottom = !isAtBottom;
                LayoutBar();
                covered = Covered();
                if (!grid.CanShowJumpRow(target.Row, true, covered.Top, covered.Bottom))
                {
                    isAtBottom = !isAtBottom;
                    LayoutBar();
                    covered = Covered();
                }
            }
            grid.JumpToCell(target.Row, target.Column, true, covered.Top, covered.Bottom);
            didPreview = true;
        }

        /// <summary>
        /// Beeps when nothing selectable is selected.
        /// </summary>
        private void ActivateSelectedItem()
        {
            if (SelectedItem is not {IsSelectable: true} item)
            {
                SystemSounds.Beep.Play();
                return;
            }
            Activate(item);
        }

        /// <summary>
        /// The current row and column are read before the bar closes, so they reflect any preview.
        /// Closing without restore keeps the previewed spot and gives focus back to the grid before
        /// the final jump.
        /// </summary>
        private void Activate(GridJumpItem item)
        {
            var originRow = grid.JumpCurrentRow;
            var originColumn = grid.JumpCurrentColumn;
            Close(false, true);

            switch (item.Kind)
            {
                case GridJumpItemKind.Column:
                    // A hidden column is shown first, so the grid can be scrolled to it and the header
                    // marked just like for any other column.
                    int? shown = item.Column.GridColumn ?? grid.JumpPages?.ShowHiddenJumpColumn(item.Column.Column);
                    // Nothing happens if the column cannot be shown, or the grid has no pages
                    // object to show it.
                    if (shown is not {} column || column < 0)
                        return;
                    if (grid.ResRows.Count == 0)
                        grid.JumpToColumn(column);
                    else
                        grid.JumpToCell(originRow, column, false, 0, 0);
                    // Queued at Loaded priority, after the layout caused by the jump.
                    grid.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                    {
                        GridJumpHeaderPop.Show(grid, column);
                    }));
                    break;
                case GridJumpItemKind.RowTarget:
                    var target = item.Target;
                    switch (target.Kind)
                    {
                        case GridJumpRowTargetKind.PageRow:
                            grid.JumpToCell(target.Index, originColumn, true, 0, 0);
                            break;
                        case GridJumpRowTargetKind.TableRow:
                            if (target.PageIndex is {} page)
                                grid.JumpToCell(page, originColumn, true, 0, 0);
                            else
                            {
                                // A table row off the loaded page is loaded first; the jump and
                                // focus happen in the callback, once its index on the loaded page
                                // is known.
                                var jumpedGrid = grid;
                                grid.JumpPages?.LoadJumpPage(target.Number, loadedIndex =>
                                {
                                    jumpedGrid.JumpToCell(loadedIndex, originColumn, true, 0, 0);
                                    jumpedGrid.FocusGridInput();
                                });
                            }
                            break;
                    }
                    break;
                case GridJumpItemKind.RowMatch:
                    var match = item.Match;
                    grid.JumpToCell(match.Row, match.Cells.Count > 0 ? match.Cells[0].Column : originColumn, true, 0, 0);
                    break;
            }
        }

        private void ToggleReplace(object sender, RoutedEventArgs e)
        {
            SetReplacing(!isReplacing);
        }

        /// <summary>
        /// Stores the mode in the static field so the next opening starts the same way. Rebuilding
        /// the results drops columns when replacing and brings them back otherwise; focus then goes
        /// to the field of the new mode.
        /// </summary>
        private void SetReplacing(bool replacing)
        {
            isReplacing = replacing;
            showsReplace = replacing;
            replaceNote  = null;
            ApplyReplaceVisibility();
            UpdateResults(true);
            if (isReplacing)
            {
                bar.ReplaceBox.Focus();
                Keyboard.Focus(bar.ReplaceBox);
            }
            else
            {
                FocusField();
            }
        }

        private void ApplyReplaceVisibility()
        {
            bar.ReplacePanel.Visibility = isReplacing ? Visibility.Visible : Visibility.Collapsed;
            HookButton.SetIsSelected(bar.ReplaceToggle, isReplacing);
            // A resource reference, so the tooltip follows the resource for its key.
            bar.ReplaceToggle.SetResourceReference(FrameworkElement.ToolTipProperty, isReplacing ? "Jump_hide_replace" : "Jump_show_replace");
        }

        /// <summary>
        /// Replaces in the selected row match, or in the first row match listed when the selection
        /// is not a match. It beeps when no match is listed.
        /// </summary>
        private void ReplaceCurrent(object sender, RoutedEventArgs e)
        {
            var match = (SelectedItem?.Kind == GridJumpItemKind.RowMatch ? SelectedItem : items.FirstOrDefault(item => item.Kind == GridJumpItemKind.RowMatch))?.Match;
            if (match == null)
            {
                SystemSounds.Beep.Play();
                return;
            }
            Replace(new[] {match.Row}, match.Row);
        }

        /// <summary>
        /// Passes every row index; which cells change is decided by the grid.
        /// </summary>
        private void ReplaceAll(object sender, RoutedEventArgs e)
        {
            Replace(Enumerable.Range(0, grid.ResRows.Count).ToList(), null);
        }

        /// <summary>
        ///     Writes the replacement through the grid and rebuilds the list from what it actually did, so the count and
        ///     the enabled state always reflect the grid rather than what the bar assumed beforehand.
        ///     <paramref name="afterRow" /> is the replaced row for a single replacement; the next rebuild selects the
        ///     first match below it. For a replace all it is null, and a note reports how many cells changed.
        /// </summary>
        private void Replace(IReadOnlyList<int> rows, int? afterRow)
        {
            // Built from the boxes at the moment of replacing. An invalid expression or a query
            // without terms beeps instead of changing anything.
            var query = new GridJumpQuery(bar.SearchBox.Text, RowSearchSettings.Options, true);
            if (query.IsInvalidExpression || query.Terms.Count == 0)
            {
                SystemSounds.Beep.Play();
                return;
            }
            // Only the first term is written through the grid.
            var outcome = grid.ReplaceJumpMatches(rows, query.Terms[0], bar.ReplaceBox.Text);
            if (outcome.Changed > 0)
            {
                if (afterRow == null)
                    replaceNote = string.Format(Localizer.Localized("Jump_replaced_cells"), Number(outcome.Changed));
                rowAfterReplace = afterRow;
                // A replace all selects the first item again; a single replacement leaves the
                // selection to rowAfterReplace.
                UpdateResults(afterRow == null);
            }
            else if (outcome.Error is {} error)
            {
                Alert.ShowInMain(error, Localizer.Localized("Replace"));
            }
            else
            {
                SystemSounds.Beep.Play();
            }
            // Focus returns to the replace box, so Return can replace the next match.
            if (!isClosing)
            {
                bar.ReplaceBox.Focus();
                Keyboard.Focus(bar.ReplaceBox);
            }
        }
    }
}
