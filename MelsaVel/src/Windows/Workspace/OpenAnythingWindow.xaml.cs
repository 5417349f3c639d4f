/*
 * Shows an overlay window over its owner where the user types a query and picks from a list of
 * quick actions from a catalog and, for a non-blank query with an open database, browse results
 * built from what OpenAnythingSearchHelper.Search returns. The window copies the owner's on-screen
 * bounds when its source is created and again on load. It re-aligns whenever the owner moves,
 * resizes or changes state, and unhooks those handlers when it closes. Each text change rebuilds
 * the row list, selects the first row and refreshes the preview icon and the ghost completion
 * text. Activating a row stores either SelectedDefinition or SelectedBrowsePayload and closes the
 * window, so callers read those properties after it closes; Escape, Ctrl+P or a backdrop click
 * close it with neither set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Workspace.Control;

namespace MelsaVel.Source.Windows.Workspace
{
    public partial class OpenAnythingWindow : Window
    {
        /// <summary>
        /// Space kept free both above and below the list, so it is subtracted twice when capping
        /// the list height.
        /// </summary>
        private const double TopGapPx = 120;

        /// <summary>
        /// Fixed height of the panel content other than the list. For a 900-unit-tall window the
        /// list cap is 900 - 120*2 - 85 = 575.
        /// </summary>
        private const double InnerChromeExcludingListHeight = 85;

        /// <summary>
        /// The owner whose events are currently subscribed, kept so the detach step unhooks from
        /// the same instance it hooked.
        /// </summary>
        private Window _ownerTracked;
        private readonly bool _showCancelRunningQueries;
        private readonly bool _showUserManagement;
        private readonly DatabaseService _databaseSv;
        /// <summary>
        /// True only while Tab completion writes a title into the search box, so TextChanged
        /// refreshes the ghost text without rebuilding the list, which would rerun the search and
        /// reset the selection.
        /// </summary>
        private bool _suppressSearchTextChangedRebuild;

        /// <summary>
        /// Set only when a catalog row is activated, just before closing; it is never set at the
        /// same time as SelectedBrowsePayload.
        /// </summary>
        public DatabaseQuickActionDefinition SelectedDefinition { get; private set; }

        public object SelectedBrowsePayload { get; private set; }

        /// <summary>
        /// The two flags and the service feed IsActionAvailable; a null service also turns off
        /// browse search in RebuildDisplayItems.
        /// </summary>
        public OpenAnythingWindow(
            bool showCancelRunningQueries,
            bool showUserManagement,
            DatabaseService databaseSv)
        {
            _showCancelRunningQueries = showCancelRunningQueries;
            _showUserManagement = showUserManagement;
            _databaseSv = databaseSv;
            InitializeComponent();
            Loaded += OpenAnythingWindow_Loaded;
            // Keeps the list cap in step with the window height.
            SizeChanged += (_, _) => UpdateListViewportCap();
            // Unhooks the owner's events so the owner stops calling into a closed window.
            Closed += (_, _) => DetachOwnerTracking();
        }

        /// <summary>
        /// Aligns as soon as the native window exists, before first display; Loaded repeats it once
        /// layout has run.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            AlignToOwner();
        }

        private void OpenAnythingWindow_Loaded(object sender, RoutedEventArgs e)
        {
            AlignToOwner();
            AttachOwnerTracking();
            RebuildDisplayItems();
            SearchTextBox.Focus();
            Keyboard.Focus(SearchTextBox);
            UpdateListViewportCap();
        }

        /// <summary>
        /// Before load ActualHeight is not yet meaningful, so nothing is done. Any window shorter
        /// than 325 units gives a cap of zero.
        /// </summary>
        private void UpdateListViewportCap()
        {
            if (!IsLoaded)
                return;

            var cap = ActualHeight - TopGapPx * 2 - InnerChromeExcludingListHeight;
            ActionsList.MaxHeight = cap > 0 ? cap : 0;
        }

        /// <summary>
        /// Public entry point for putting focus back in the search box; it does nothing while the
        /// window is not loaded or hidden.
        /// </summary>
        public void TryFocusSearch()
        {
            if (!IsLoaded || !IsVisible)
                return;

            SearchTextBox.Focus();
            Keyboard.Focus(SearchTextBox);
        }

        /// <summary>
        /// Reads the owner's native outer rectangle in device pixels and maps it to WPF units with
        /// TransformFromDevice. At 150% scaling a rect from (300,150) to (1800,1050) becomes Left
        /// 200, Top 100, Width 1000, Height 600.
        /// </summary>
        private void AlignToOwner()
        {
            var owner = Owner;
            if (owner == null)
                return;

            try
            {
                // EnsureHandle creates the owner's handle if it has none yet, so GetWindowRect has
                // something to query.
                var hwnd = new WindowInteropHelper(owner).EnsureHandle();
                if (hwnd != IntPtr.Zero && GetWindowRect(hwnd, out var rect))
                {
                    if (PresentationSource.FromVisual(owner) is HwndSource source &&
                        source.CompositionTarget is { } target)
                    {
                        var tm = target.TransformFromDevice;
                        var topLeft = tm.Transform(new Point(rect.Left, rect.Top));
                        var bottomRight = tm.Transform(new Point(rect.Right, rect.Bottom));
                        Left = topLeft.X;
                        Top = topLeft.Y;
                        Width = Math.Max(0, bottomRight.X - topLeft.X);
                        Height = Math.Max(0, bottomRight.Y - topLeft.Y);
                        return;
                    }
                }
            }
            catch
            {
                // ignore
            }

            // Reached when the handle is zero, GetWindowRect fails, the owner has no HwndSource or
            // composition target, or anything above throws.
            ApplyFallbackOwnerBounds(owner);
        }

        /// <summary>
        /// Copies the owner's WPF layout properties rather than its measured native rectangle.
        /// </summary>
        private void ApplyFallbackOwnerBounds(Window owner)
        {
            Left = owner.Left;
            Top = owner.Top;
            Width = owner.Width;
            Height = owner.Height;
        }

        private void AttachOwnerTracking()
        {
            // Detaching first keeps a second Loaded from subscribing the same handler twice.
            DetachOwnerTracking();
            var owner = Owner;
            if (owner == null)
                return;
            _ownerTracked = owner;
            owner.LocationChanged += Owner_Changed;
            owner.SizeChanged += Owner_Changed;
            owner.StateChanged += Owner_Changed;
        }

        private void DetachOwnerTracking()
        {
            if (_ownerTracked == null)
                return;
            _ownerTracked.LocationChanged -= Owner_Changed;
            _ownerTracked.SizeChanged -= Owner_Changed;
            _ownerTracked.StateChanged -= Owner_Changed;
            _ownerTracked = null;
        }

        private void Owner_Changed(object sender, EventArgs e)
        {
            AlignToOwner();
            UpdateListViewportCap();
        }

        /// <summary>
        /// A click on the dimmed area closes without storing any selection.
        /// </summary>
        private void DimBackdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// A blank query matches every action; otherwise the localized title must contain the
        /// query, ignoring case, so "tab" matches a title such as "New Table".
        /// </summary>
        private static bool Matches(DatabaseQuickActionDefinition d, string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return true;
            var title = Localizer.Localized(d.TitleResourceKey);
            return title.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Only these three ids depend on constructor inputs; every other catalog action is always
        /// listed.
        /// </summary>
        private bool IsActionAvailable(DatabaseQuickActionDefinition d)
        {
            if (d.Id == "diagram" && _databaseSv == null)
                return false;
            if (d.Id == "cancel-queries" && !_showCancelRunningQueries)
                return false;
            if (d.Id == "user-management" && !_showUserManagement)
                return false;
            return true;
        }

        /// <summary>
        /// Catalog rows always come first, ordered by CatalogOrder, followed by browse rows in the
        /// order the search helper returns them. Browse results are added only for a non-blank
        /// trimmed query while the service has a current database.
        /// </summary>
        private void RebuildDisplayItems()
        {
            var query = SearchTextBox.Text?.Trim() ?? "";
            var availableDefinitions = DatabaseQuickActionCatalog.All.Where(IsActionAvailable).ToList();
            var combined = new List<QuickActionsListRowViewModel>();

            foreach (var d in availableDefinitions
                         .Where(x => Matches(x, query))
                         .OrderBy(x => x.CatalogOrder))
            {
                combined.Add(QuickActionsListRowViewModel.FromCatalog(d));
            }

            if (!string.IsNullOrWhiteSpace(query) && _databaseSv?.database != null)
            {
                // An empty database list is loaded through the service queue rather than here; the
                // search below runs at once against whatever is already loaded.
                if (_databaseSv.Databases.Count == 0)
                {
                    _databaseSv.Queue.Enqueue(() => { _databaseSv.LoadDatabases(); });
                }

                foreach (var o in OpenAnythingSearchHelper.Search(_databaseSv, query))
                {
                    combined.Add(QuickActionsListRowViewModel.FromBrowseObject(o));
                }
            }

            // A fresh list replaces ItemsSource on every rebuild, so the first row is selected
            // again each time.
            ActionsList.ItemsSource = combined;
            if (combined.Count > 0)
            {
                ActionsList.SelectedIndex = 0;
                ActionsList.ScrollIntoView(ActionsList.SelectedItem);
            }

            UpdateListViewportCap();
            UpdateSelectionPreviewIcon();
            UpdateAutoCompleteGhost();
        }

        /// <summary>
        /// Ghost text is shown only for browse rows. With typed "cust", title "customers" and
        /// description "public" it reads "customers - public", keeping the typed casing; with no
        /// description it is "cust - customers"; when the title does not start with the typed text
        /// it is "typed - title". The typed text is not trimmed here.
        /// </summary>
        private void UpdateAutoCompleteGhost()
        {
            if (!IsLoaded)
                return;

            var raw = SearchTextBox.Text ?? "";
            if (string.IsNullOrWhiteSpace(raw))
            {
                AutoCompleteGhost.Text = "";
                return;
            }

            if (ActionsList.SelectedItem is not QuickActionsListRowViewModel row || row.Kind == QuickActionsListRowKind.Catalog)
            {
                AutoCompleteGhost.Text = "";
                return;
            }

            var title = row.Title ?? "";
            var description = row.Description ?? "";
            string ghost;
            if (raw.Length > 0 && title.StartsWith(raw, StringComparison.OrdinalIgnoreCase))
            {
                var suffix = title.Substring(raw.Length);
                ghost = !string.IsNullOrWhiteSpace(description)
                    ? raw + suffix + " - " + description
                    : raw + " - " + title;
            }
            else
            {
                ghost = raw + " - " + title;
            }

            AutoCompleteGhost.Text = ghost;
        }

        /// <summary>
        /// Mirrors the selected row's icon next to the search box, hiding the image when there is
        /// no row or no icon.
        /// </summary>
        private void UpdateSelectionPreviewIcon()
        {
            if (ActionsList.SelectedItem is QuickActionsListRowViewModel vm && vm.LeftIconSource != null)
            {
                SelectionPreviewIcon.Source = vm.LeftIconSource;
                SelectionPreviewIcon.Visibility = Visibility.Visible;
            }
            else
            {
                SelectionPreviewIcon.Source = null;
                SelectionPreviewIcon.Visibility = Visibility.Collapsed;
            }
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Tab completion changed the text to the selected row's title, so the current rows and
            // selection stay and only the ghost is redrawn.
            if (_suppressSearchTextChangedRebuild)
            {
                UpdateAutoCompleteGhost();
                return;
            }

            RebuildDisplayItems();
        }

        private void ActionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Keeps a row selected whenever the list has items; setting SelectedIndex here raises
            // this handler again with a selection.
            if (ActionsList.Items.Count > 0 && ActionsList.SelectedItem == null)
            {
                ActionsList.SelectedIndex = 0;
                ActionsList.ScrollIntoView(ActionsList.SelectedItem);
            }

            UpdateSelectionPreviewIcon();
            UpdateAutoCompleteGhost();
        }

        /// <summary>
        /// Steps the selection by delta without wrapping; at either end it stays put. With nothing
        /// selected, moving down selects the first row and moving up does nothing.
        /// returnFocusToSearch keeps typing focus in the search box while the selection moves.
        /// </summary>
        private void MoveSelection(int delta, bool returnFocusToSearch = false)
        {
            void RefocusSearchIfNeeded()
            {
                if (!returnFocusToSearch)
                    return;
                SearchTextBox.Focus();
                Keyboard.Focus(SearchTextBox);
            }

            if (ActionsList.Items.Count == 0)
                return;
            // Every row can be selected, so the bounds are simply the first and last index.
            var firstSelectable = 0;
            var lastSelectable = ActionsList.Items.Count - 1;

            var i = ActionsList.SelectedIndex;
            if (i < 0)
            {
                if (delta > 0)
                {
                    ActionsList.SelectedIndex = firstSelectable;
                    ScrollSelectedIntoView();
                }

                RefocusSearchIfNeeded();
                return;
            }

            if (delta < 0 && i <= firstSelectable)
            {
                RefocusSearchIfNeeded();
                return;
            }

            if (delta > 0 && i >= lastSelectable)
            {
                RefocusSearchIfNeeded();
                return;
            }

            var next = i + delta;
            // Catches steps larger than one that would pass either end.
            if (next < firstSelectable || next > lastSelectable)
            {
                RefocusSearchIfNeeded();
                return;
            }

            ActionsList.SelectedIndex = next;
            ScrollSelectedIntoView();
            RefocusSearchIfNeeded();
        }

        private void ScrollSelectedIntoView()
        {
            if (ActionsList.SelectedItem != null)
                ActionsList.ScrollIntoView(ActionsList.SelectedItem);
        }

        /// <summary>
        /// Walks up the visual parents of the focused element; focus on something that is not a
        /// DependencyObject counts as outside.
        /// </summary>
        private static bool KeyboardFocusIsWithin(DependencyObject element)
        {
            if (Keyboard.FocusedElement is not DependencyObject focused)
                return false;
            return IsDescendantOf(element, focused);
        }

        private static bool IsDescendantOf(DependencyObject ancestor, DependencyObject node)
        {
            for (var d = node; d != null; d = VisualTreeHelper.GetParent(d))
            {
                if (ReferenceEquals(d, ancestor))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Runs in the tunnel phase at the window, so these keys are handled before the search box
        /// or list sees them. Ctrl+P and Ctrl+F require Ctrl and no Alt, but Shift is still
        /// allowed.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.P && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && (Keyboard.Modifiers & ModifierKeys.Alt) == 0)
            {
                Close();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && (Keyboard.Modifiers & ModifierKeys.Alt) == 0)
            {
                SearchTextBox.Focus();
                Keyboard.Focus(SearchTextBox);
                e.Handled = true;
                return;
            }

            // Escape works in two stages: it first clears non-blank text, which rebuilds the list,
            // and a second press closes. Whitespace-only text counts as blank and closes at once.
            if (e.Key == Key.Escape)
            {
                if (!string.IsNullOrEmpty(SearchTextBox.Text?.Trim()))
                {
                    SearchTextBox.Text = "";
                    e.Handled = true;
                }
                else
                {
                    Close();
                    e.Handled = true;
                }

                return;
            }

            // Plain Tab from the search box is always consumed, even with no completion, so focus
            // never leaves the box.
            if (e.Key == Key.Tab && Keyboard.Modifiers == ModifierKeys.None &&
                Keyboard.FocusedElement == SearchTextBox)
            {
                TryApplyTabBrowseCompletion();
                e.Handled = true;
                SearchTextBox.Focus();
                Keyboard.Focus(SearchTextBox);
                return;
            }

            // From the search box, Enter selects the first row if none is selected and activates
            // it; from inside the list it activates the selected row. With focus elsewhere the key
            // is passed on.
            if (e.Key == Key.Return)
            {
                if (Keyboard.FocusedElement == SearchTextBox)
                {
                    if (ActionsList.Items.Count > 0)
                    {
                        if (ActionsList.SelectedIndex < 0)
                            ActionsList.SelectedIndex = 0;

                        ActivateSelection();
                    }

                    e.Handled = true;
                    return;
                }

                if (KeyboardFocusIsWithin(ActionsList))
                {
                    ActivateSelection();
                    e.Handled = true;
                }

                return;
            }

            if (e.Key == Key.Down)
            {
                if (Keyboard.FocusedElement == SearchTextBox)
                {
                    MoveSelection(1, returnFocusToSearch: true);
                    e.Handled = true;
                    return;
                }

                if (KeyboardFocusIsWithin(ActionsList))
                {
                    MoveSelection(1);
                    e.Handled = true;
                }

                return;
            }

            if (e.Key == Key.Up)
            {
                if (Keyboard.FocusedElement == SearchTextBox)
                {
                    MoveSelection(-1, returnFocusToSearch: true);
                    e.Handled = true;
                    return;
                }

                if (KeyboardFocusIsWithin(ActionsList))
                {
                    MoveSelection(-1);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Completes the search text to the selected browse row's full title only when the typed
        /// text is a strict case-insensitive prefix of it, for example "cust" becomes "customers"
        /// with the caret at the end. An exact match or empty text leaves the text alone.
        /// </summary>
        private bool TryApplyTabBrowseCompletion()
        {
            if (Keyboard.FocusedElement != SearchTextBox)
                return false;
            if (ActionsList.SelectedItem is not QuickActionsListRowViewModel row ||
                row.Kind != QuickActionsListRowKind.Browse ||
                row.BrowsePayload == null)
            {
                return false;
            }

            var raw = SearchTextBox.Text ?? "";
            var title = row.Title ?? "";
            if (raw.Length == 0 ||
                string.Equals(raw, title, StringComparison.OrdinalIgnoreCase) ||
                !title.StartsWith(raw, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The finally block clears the flag even if setting Text throws, so later typing still
            // rebuilds the list.
            _suppressSearchTextChangedRebuild = true;
            try
            {
                SearchTextBox.Text = title;
            }
            finally
            {
                _suppressSearchTextChangedRebuild = false;
            }

            SearchTextBox.CaretIndex = SearchTextBox.Text.Length;
            return true;
        }

        /// <summary>
        /// Activates only when the double-click landed inside a row, not on the scrollbar or empty
        /// list space.
        /// </summary>
        private void ActionsList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (GetRowFromSource(e.OriginalSource) != null)
                ActivateSelection();
        }

        /// <summary>
        /// Walks up from the clicked visual until an element's DataContext is a row view model;
        /// returns null when none is found.
        /// </summary>
        private static QuickActionsListRowViewModel GetRowFromSource(object source)
        {
            for (var d = source as DependencyObject; d != null; d = VisualTreeHelper.GetParent(d))
            {
                if (d is FrameworkElement fe && fe.DataContext is QuickActionsListRowViewModel vm)
                    return vm;
            }

            return null;
        }

        /// <summary>
        /// A catalog row without a definition or a browse row without a payload does nothing, and
        /// the window stays open.
        /// </summary>
        private void ActivateSelection()
        {
            if (ActionsList.SelectedItem is not QuickActionsListRowViewModel row)
                return;

            if (row.Kind == QuickActionsListRowKind.Catalog && row.CatalogDefinition != null)
            {
                SelectedDefinition = row.CatalogDefinition;
                SelectedBrowsePayload = null;
                Close();
                return;
            }

            if (row.Kind == QuickActionsListRowKind.Browse && row.BrowsePayload != null)
            {
                SelectedDefinition = null;
                SelectedBrowsePayload = row.BrowsePayload;
                Close();
            }
        }

        /// <summary>
        /// Mirrors the Win32 RECT layout; sequential layout keeps the field order for marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// Fills the window's outer bounds in screen coordinates and returns false on failure.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hwnd, out NativeRect lpRect);
    }

    /// <summary>
    /// Immutable list row; Kind tells which of CatalogDefinition or BrowsePayload is set, and the
    /// factories always leave the other null.
    /// </summary>
    public sealed class QuickActionsListRowViewModel
    {
        private QuickActionsListRowViewModel(
            QuickActionsListRowKind kind,
            DatabaseQuickActionDefinition catalogDefinition,
            object browsePayload,
            string title,
            string description,
            ImageSource leftIconSource,
            string shortcut)
        {
            Kind = kind;
            CatalogDefinition = catalogDefinition;
            BrowsePayload = browsePayload;
            Title = title;
            Description = description;
            LeftIconSource = leftIconSource;
            // A null shortcut becomes empty, so HasShortcut is false for null, empty or
            // whitespace.
            Shortcut = shortcut ?? "";
            HasShortcut = !string.IsNullOrWhiteSpace(Shortcut);
        }

        public QuickActionsListRowKind Kind { get; }

        public bool IsCatalogRow => Kind == QuickActionsListRowKind.Catalog;
        public DatabaseQuickActionDefinition CatalogDefinition { get; }
        public object BrowsePayload { get; }

        public string Title { get; }
        public string Description { get; }
        public ImageSource LeftIconSource { get; }
        public string Shortcut { get; }
        public bool HasShortcut { get; }

        /// <summary>
        /// The icon is looked up in application resources and stays null when there is no
        /// application, the key is missing or the resource is not an ImageSource. Catalog rows
        /// carry an empty description.
        /// </summary>
        public static QuickActionsListRowViewModel FromCatalog(DatabaseQuickActionDefinition definition)
        {
            ImageSource icon = null;
            if (Application.Current is { } app)
                icon = app.TryFindResource(definition.LeftIconResourceKey) as ImageSource;

            return new QuickActionsListRowViewModel(
                QuickActionsListRowKind.Catalog,
                definition,
                null,
                Localizer.Localized(definition.TitleResourceKey),
                "",
                icon,
                definition.Shortcut ?? "");
        }

        /// <summary>
        /// Maps each supported search result type to a browse row, using the object itself as the
        /// payload. Any other type throws, so every object the search returns must be one of these.
        /// Query files show DisplayName, falling back to Name, with their folder as the
        /// description.
        /// </summary>
        public static QuickActionsListRowViewModel FromBrowseObject(object o)
        {
            return o switch
            {
                SQLItem item => FromSqlItem(item),
                SQLDatabase db => new QuickActionsListRowViewModel(
                    QuickActionsListRowKind.Browse,
                    null,
                    db,
                    db.LastName,
                    Localizer.Localized("Database"),
                    db.Logo,
                    ""),
                SQLSchema schema => new QuickActionsListRowViewModel(
                    QuickActionsListRowKind.Browse,
                    null,
                    schema,
                    schema.Name,
                    Localizer.Localized("Schema"),
                    schema.Logo,
                    ""),
                Query file => new QuickActionsListRowViewModel(
                    QuickActionsListRowKind.Browse,
                    null,
                    file,
                    string.IsNullOrEmpty(file.DisplayName) ? file.Name : file.DisplayName,
                    file.ContainingFolder,
                    Application.Current?.TryFindResource("FileIcon") as ImageSource,
                    ""),
                _ => throw new ArgumentException("Unsupported browse result type", nameof(o))
            };
        }

        /// <summary>
        /// Picks the icon key from the item type, ignoring case: "VIEW" gives ViewIcon, while a
        /// null or unknown type gives TableIcon. The row shows LastName as its title and the schema
        /// as its description.
        /// </summary>
        private static QuickActionsListRowViewModel FromSqlItem(SQLItem item)
        {
            var app = Application.Current;
            var iconKey = (item.Type ?? "").ToLowerInvariant() switch
            {
                "view" => "ViewIcon",
                "materializedview" => "MaterializedViewIcon",
                "function" => "FunctionIcon",
                "procedure" => "ProcedureIcon",
                _ => "TableIcon"
            };

            ImageSource icon = null;
            if (app != null)
                icon = app.TryFindResource(iconKey) as ImageSource;

            return new QuickActionsListRowViewModel(
                QuickActionsListRowKind.Browse,
                null,
                item,
                item.LastName,
                item.Schema,
                icon,
                "");
        }
    }
}
