/*
 * Builds and runs one metrics board tab for a database connection. Setup lays out the board list,
 * toolbar and canvas, wires the canvas and tree events, and shows the first board. ShowBoard saves
 * the outgoing board, then LoadSelectedBoard rebuilds the cards from the chosen file; arrows wait
 * in PendingArrows until both end cards have connectors. Edits go through NoteBoardChanged into
 * SaveData, which writes only when the serialized text differs from SavedText, and the one-second
 * Ticker ticks the cards and calls SaveData too. The public run methods follow the arrows from a
 * card to the query cards an event reaches, and report runs from the shared RunLog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MelsaVel.Source.Chart;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows.Layout;
using MelsaVel.Source.Windows.Metrics.Board;
using MelsaVel.Source.Windows.Metrics.ButtonComponent;
using MelsaVel.Source.Windows.Metrics.Chart;
using MelsaVel.Source.Windows.Metrics.ConnectionComponent;
using MelsaVel.Source.Windows.Metrics.Control;
using MelsaVel.Source.Windows.Metrics.Dropdown;
using MelsaVel.Source.Windows.Metrics.Exporter;
using MelsaVel.Source.Windows.Metrics.Importer;
using MelsaVel.Source.Windows.Metrics.InputField;
using MelsaVel.Source.Windows.Metrics.Models;
using MelsaVel.Source.Windows.Metrics.Table;
using MelsaVel.Source.Windows.Workspace;
using RalraRa;

namespace MelsaVel.Source.Windows.Metrics
{
    /// <summary>
    /// A Metrics Board tab: the connection's boards on the left (MetricsBoardTreeView), and the
    /// chosen board on a FlowCanvas on the right, one card per item, with arrows carrying events
    /// from card to card. The board is read from and saved to its .metricsboard file, the timed
    /// cards are ticked once a second, and every card's runs are kept in a run log for the
    /// assistant's metrics tools.
    /// </summary>
    public class MetricsController : UserControl
    {
        /// <summary>
        /// Each controller between Setup and Close; static, so all tabs share it, and
        /// OpenControllers hands out a copy.
        /// </summary>
        private static readonly List<MetricsController> Opened = new List<MetricsController>();

        public DatabaseService DatabaseSv { get; private set; }
        /// <summary>
        /// Raised after a save writes the file, after a rename, and after a tool change or its undo
        /// reloads the board.
        /// </summary>
        public event EventHandler BoardChanged;

        private readonly WorkspaceWindow Workspace;
        /// <summary>
        /// A card to add to the first board loaded; LoadSelectedBoard takes it once and then sets
        /// this to null.
        /// </summary>
        private MetricsObject WillAddObject;
        private readonly MetricsBoardTreeView BoardTree = new MetricsBoardTreeView();
        private readonly FlowCanvas Board = new FlowCanvas();
        private readonly ScrollViewer BoardScroller = new ScrollViewer();
        /// <summary>
        /// Filled by the cards through RunLogged and cleared whenever the canvas is cleared, so it
        /// holds only the shown board's runs.
        /// </summary>
        private readonly MetricsBoardRunLog RunLog = new MetricsBoardRunLog();
        /// <summary>
        /// Drives Tick; started at the end of Setup and stopped by Close.
        /// </summary>
        private readonly DispatcherTimer Ticker = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>The in-app toasts of this tab (ToastInAppService raises them here).</summary>
        public MelsaVel.Source.Windows.Workspace.Control.NotificationController NotificationContainer { get; } = new MelsaVel.Source.Windows.Workspace.Control.NotificationController { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom };

        /// <summary>
        /// The four toggles mirror the canvas flags: loading a board sets them from the file, and
        /// clicking one sets the flag and saves.
        /// </summary>
        private readonly ToggleButton LockBtn = new ToggleButton { Content = "Lock", Margin = new Thickness(4, 0, 0, 0) };
        private readonly ToggleButton PauseBtn = new ToggleButton { Content = "Pause refresh", Margin = new Thickness(4, 0, 0, 0) };
        private readonly ToggleButton GridBtn = new ToggleButton { Content = "Grid", Margin = new Thickness(4, 0, 0, 0) };
        private readonly ToggleButton ArrowsBtn = new ToggleButton { Content = "Arrows", Margin = new Thickness(4, 0, 0, 0) };
        /// <summary>
        /// Stays hidden until ShowBoardChangedByTool reports a tool change that comes with the
        /// earlier text.
        /// </summary>
        private readonly Button UndoToolChangeBtn = new Button { Margin = new Thickness(4, 0, 0, 0), Visibility = Visibility.Collapsed };

        /// <summary>
        /// Null while no board is shown; AddObject and SaveData return early then.
        /// </summary>
        private MetricsBoard SelectedBoard;
        // The file text last written or read, so a save only writes when the board changed.
        private string SavedText;
        // Arrows read from the file whose cards have not both loaded their connectors yet.
        private readonly List<Dictionary<string, object>> PendingArrows = new List<Dictionary<string, object>>();
        // The board text before the last change an assistant tool made, and that change's name.
        private string ToolChangeBefore;
        /// <summary>
        /// The file UndoToolChange writes ToolChangeBefore back to; both are cleared by the undo.
        /// </summary>
        private string ToolChangePath;
        /// <summary>
        /// Set by Close, so later ticks and a second Close do nothing.
        /// </summary>
        private bool IsClosed;
        /// <summary>
        /// True while LoadSelectedBoard builds the cards, so the changes raised while building are
        /// neither noted nor saved half-done.
        /// </summary>
        private bool IsLoadingBoard;

        public string SelectedBoardName => SelectedBoard?.Name;
        public string SelectedBoardPath => SelectedBoard?.FilePath;

        /// <summary>
        /// Only stores its inputs; nothing is built or shown until Setup is called.
        /// </summary>
        public MetricsController(DatabaseService databaseSv, WorkspaceWindow workspace, MetricsObject willAddObject)
        {
            DatabaseSv = databaseSv;
            Workspace = workspace;
            WillAddObject = willAddObject;
        }

        /// <summary>The boards shown in any open tab.</summary>
        public static List<MetricsController> OpenControllers()
        {
            // A copy, so a caller may iterate it while tabs open or close.
            return Opened.ToList();
        }

        #region Setup
        /// <summary>
        /// The view is built before any handler touches its buttons, and the tab joins Opened and
        /// starts ticking only after a first board has been chosen.
        /// </summary>
        public void Setup()
        {
            BuildView();

            // The canvas calls back into this class to route all arrows, preview a new one and vet
            // a new link; a rejected link shows its message in an alert owned by this window or
            // the workspace.
            Board.RelationshipRouter = RouteArrows;
            Board.RelationshipPreview = PreviewArrow;
            Board.ValidateConnectionCreation = CanConnect;
            Board.ConnectionCreationRejected = message =>
                Alert.Show(message, "Metrics", new AlertOption { Owner = Window.GetWindow(this) ?? Workspace });
            // Any change to the arrows is saved at once.
            Board.ConnectionsChanged += (o, e) => NoteBoardChanged();
            // A deleted card is prepared for removal and leaves the tree as well; any other
            // deleted item only triggers the save.
            Board.DeleteItem += item =>
            {
                if (item is MetricsObjectView view)
                {
                    view.PrepareForRemoval();
                    BoardTree.RemoveObjectWithID(view.ID);
                }
                NoteBoardChanged();
            };

            // Clicking the board already shown does nothing, so it is neither saved nor rebuilt.
            BoardTree.BoardClicked += (board, isItemSelected) =>
            {
                if (board != SelectedBoard)
                    ShowBoard(board);
            };
            // These tree handlers find the card by ID on the canvas and do nothing when it isn't
            // there.
            BoardTree.ObjectClicked += mObject =>
            {
                if (Board.FindCanvasItemWith(mObject.ID) is MetricsObjectView view)
                    Board.Select(view);
            };
            BoardTree.RequestDeleteItem += mObject =>
            {
                if (Board.FindCanvasItemWith(mObject.ID) is MetricsObjectView view)
                    Board.RemoveItem(view);
            };
            BoardTree.RequestDuplicateItem += mObject =>
            {
                if (Board.FindCanvasItemWith(mObject.ID) is MetricsObjectView view)
                    Duplicate(view);
            };
            BoardTree.RequestRenameBoard += RenameBoard;
            BoardTree.ExportBoard += ExportBoard;
            BoardTree.ImportBoard += ImportBoard;
            // Paths compare case-insensitively. Deleting the shown board clears the canvas without
            // saving it, then selects the first remaining board, if any.
            BoardTree.BoardDeleted += path =>
            {
                if (SelectedBoard != null && string.Equals(SelectedBoard.FilePath, path, StringComparison.OrdinalIgnoreCase))
                {
                    SelectedBoard = null;
                    ClearBoard();
                    var next = BoardTree.BoardsSource.FirstOrDefault();
                    if (next != null)
                        BoardTree.SelectItem(next);
                }
            };

            Ticker.Tick += (o, e) => Tick();

            // When selecting the first board didn't already show it (SelectedBoard still null), it
            // is shown directly, so an empty list is the only case with no board on screen.
            BoardTree.SetData(DatabaseSv);
            var first = BoardTree.BoardsSource.FirstOrDefault();
            if (first != null)
                BoardTree.SelectItem(first);
            if (SelectedBoard == null && first != null)
                ShowBoard(first);

            // Only now does the tab count as open and start its one-second ticks.
            Opened.Add(this);
            Ticker.Start();
        }

        private void BuildView()
        {
            // Three columns: a 220-pixel board list, a splitter for resizing it, and the rest for
            // toolbar and canvas; the toast container, added last, spans all three on top.
            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Left: the search box over the board list.
            var side = new DockPanel();
            var search = new TextBox { Margin = new Thickness(4) };
            // The tree is filtered again on every keystroke.
            search.TextChanged += (o, e) => BoardTree.FilterSource(search.Text);
            DockPanel.SetDock(search, Dock.Top);
            side.Children.Add(search);
            var newBoardBtn = new Button { Content = "New board", Margin = new Thickness(4) };
            // The tree itself creates the board; the click is only forwarded to it.
            newBoardBtn.Click += BoardTree.NewBoard;
            DockPanel.SetDock(newBoardBtn, Dock.Bottom);
            side.Children.Add(newBoardBtn);
            side.Children.Add(BoardTree);
            Grid.SetColumn(side, 0);
            root.Children.Add(side);

            var splitter = new GridSplitter { Width = 3, HorizontalAlignment = HorizontalAlignment.Stretch };
            splitter.SetResourceReference(BackgroundProperty, "ControlBorderColorBrush");
            Grid.SetColumn(splitter, 1);
            root.Children.Add(splitter);

            // Right: the toolbar over the canvas.
            var main = new DockPanel();
            var toolbar = new WrapPanel { Margin = new Thickness(4) };
            AddToolbarButton(toolbar, "Line chart", "line_chart");
            AddToolbarButton(toolbar, "Bar chart", "bar_chart");
            AddToolbarButton(toolbar, "Pie chart", "pie_chart");
            AddToolbarButton(toolbar, "Data table", "data_table");
            AddToolbarButton(toolbar, "Scoreboard", "scoreboard");
            AddToolbarButton(toolbar, "Input field", "input_field");
            AddToolbarButton(toolbar, "Dropdown", "dropdown");
            AddToolbarButton(toolbar, "Button", "button");
            AddToolbarButton(toolbar, "Connection", "connection");
            AddToolbarButton(toolbar, "Exporter", "exporter");
            AddToolbarButton(toolbar, "Importer", "importer");
            toolbar.Children.Add(new Separator { Margin = new Thickness(4, 0, 0, 0) });
            toolbar.Children.Add(LockBtn);
            toolbar.Children.Add(PauseBtn);
            toolbar.Children.Add(GridBtn);
            toolbar.Children.Add(ArrowsBtn);
            toolbar.Children.Add(UndoToolChangeBtn);
            // Each toggle writes its flag to the canvas and then saves, so the flag reaches the
            // file's settings.
            LockBtn.Click += (o, e) => { Board.IsLocked = LockBtn.IsChecked == true; NoteBoardChanged(); };
            PauseBtn.Click += (o, e) => { Board.IsBoardStopRefresh = PauseBtn.IsChecked == true; NoteBoardChanged(); };
            GridBtn.Click += (o, e) => { Board.IsShowGrid = GridBtn.IsChecked == true; NoteBoardChanged(); };
            ArrowsBtn.Click += (o, e) => { Board.IsShowConnections = ArrowsBtn.IsChecked == true; NoteBoardChanged(); };
            UndoToolChangeBtn.Click += (o, e) => UndoToolChange();
            DockPanel.SetDock(toolbar, Dock.Top);
            main.Children.Add(toolbar);

            // SizeToFit looks for the grid named CanvasContainer around the canvas.
            var canvasContainer = new Grid { Name = "CanvasContainer" };
            // A fixed 3000 by 2000 canvas anchored top-left; the scroller shows bars when it
            // outgrows the view, and Shift with the wheel scrolls sideways.
            Board.Width = 3000;
            Board.Height = 2000;
            Board.HorizontalAlignment = HorizontalAlignment.Left;
            Board.VerticalAlignment = VerticalAlignment.Top;
            canvasContainer.Children.Add(Board);
            BoardScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            BoardScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            BoardScroller.Content = canvasContainer;
            ScrollViewerHelper.SetShiftWheelScrollsHorizontally(BoardScroller, true);
            main.Children.Add(BoardScroller);
            Grid.SetColumn(main, 2);
            root.Children.Add(main);
            Grid.SetColumnSpan(NotificationContainer, 3);
            root.Children.Add(NotificationContainer);

            Content = root;
        }

        /// <summary>
        /// The type string must match a case in CreateView; for any other string AddObject adds
        /// nothing.
        /// </summary>
        private void AddToolbarButton(Panel toolbar, string title, string type)
        {
            var button = new Button { Content = title, Margin = new Thickness(0, 0, 4, 0) };
            button.Click += (o, e) => AddNewObject(type);
            toolbar.Children.Add(button);
        }
        #endregion

        #region Boards
        /// <summary>
        /// Saves the board on screen, then reads the chosen board's file and puts its cards and
        /// arrows on the canvas.
        /// </summary>
        private void ShowBoard(MetricsBoard board)
        {
            // Saving first writes the outgoing board before its cards are cleared; with no board
            // shown yet SaveData returns at once.
            SaveData();
            SelectedBoard = board;
            LoadSelectedBoard();
        }

        /// <summary>
        /// Rebuilds the canvas from the file without saving first, which is why the tool-change
        /// paths call it directly: the on-screen board must not be written over the file's new
        /// text.
        /// </summary>
        private void LoadSelectedBoard()
        {
            ClearBoard();
            if (SelectedBoard == null)
                return;
            IsLoadingBoard = true;
            // FetchData fills the board's settings and Objects, which are then copied to the
            // canvas flags and the toggles.
            SelectedBoard.FetchData();
            SelectedBoard.IsLoaded = true;
            Board.BoardID = SelectedBoard.ID;
            Board.IsShowGrid = SelectedBoard.IsShowGrid;
            Board.IsShowConnections = SelectedBoard.IsShowConnections;
            Board.IsLocked = SelectedBoard.IsLocked;
            Board.IsBoardStopRefresh = SelectedBoard.IsStopRefresh;
            LockBtn.IsChecked = SelectedBoard.IsLocked;
            PauseBtn.IsChecked = SelectedBoard.IsStopRefresh;
            GridBtn.IsChecked = SelectedBoard.IsShowGrid;
            ArrowsBtn.IsChecked = SelectedBoard.IsShowConnections;

            foreach (var mObject in SelectedBoard.Objects)
            {
                // Cards are made without editors; an item whose type has no card is skipped.
                var view = CreateView(mObject, false);
                if (view == null)
                    continue;
                // Each card joins the canvas before its data is applied; its arrows wait in
                // PendingArrows until ConnectPendingArrows links them as cards load.
                Board.Children.Add(view);
                view.SetObjectData(mObject.Raw);
                AttachView(view);
                PendingArrows.AddRange(view.Connections);
            }
            IsLoadingBoard = false;

            // Clearing WillAddObject before adding keeps a later reload from adding the card
            // again; it is added after IsLoadingBoard is reset, so the add counts as a change.
            if (WillAddObject != null)
            {
                var willAdd = WillAddObject;
                WillAddObject = null;
                AddObject(willAdd, true);
            }

            Board.ScheduleRoute();
            // What was just read counts as saved; the first save after the cards are laid out
            // writes the board in the app's own form.
            SavedText = File.Exists(SelectedBoard.FilePath) ? File.ReadAllText(SelectedBoard.FilePath) : null;
        }

        private void ClearBoard()
        {
            // Each card is prepared before Board.Cleanup removes it; the old board's pending
            // arrows and runs go too, and SavedText is reset so nothing of the old board's text is
            // compared against.
            foreach (var view in Views())
                view.PrepareForRemoval();
            PendingArrows.Clear();
            RunLog.Clear();
            Board.Cleanup();
            SavedText = null;
        }

        /// <summary>
        /// Lists a board file in the board list, and shows it when select is set.
        /// </summary>
        public void AddBoardToList(string path, bool select)
        {
            // With select set, the board is added and shown unless the same file is already shown;
            // without it, only AddBoardKeepingSelection is called and the canvas isn't touched.
            var board = new MetricsBoard(path);
            if (select)
            {
                BoardTree.AddBoard(board);
                if (SelectedBoard == null || !string.Equals(SelectedBoard.FilePath, path, StringComparison.OrdinalIgnoreCase))
                    ShowBoard(board);
            }
            else
            {
                BoardTree.AddBoardKeepingSelection(board);
            }
        }

        private void RenameBoard(MetricsBoard board)
        {
            var input = new SimpleInputWindow("Rename board", "", board.Name, null, "Rename") { Owner = Window.GetWindow(this) };
            input.ValueTextBox.Text = board.Name;
            if (!input.ShowInputDialog())
                return;
            // The trimmed name must be non-empty and differ from the old one, or the rename ends
            // silently; a name with an invalid file name character or matching an existing board
            // file is refused with an alert.
            var name = input.ValueTextBox.Text.Trim();
            if (name.Length == 0 || name == board.Name)
                return;
            var folder = Path.GetDirectoryName(board.FilePath);
            var newPath = Path.Combine(folder, name + ".metricsboard");
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || File.Exists(newPath))
            {
                Alert.Show("A board can't take that name.", "Metrics", new AlertOption { Owner = Window.GetWindow(this) });
                return;
            }
            // The shown board is saved first so the moved file holds the latest canvas; the board,
            // the tree and BoardChanged listeners then follow the new path and name.
            var wasSelected = board == SelectedBoard;
            if (wasSelected)
                SaveData();
            File.Move(board.FilePath, newPath);
            board.FilePath = newPath;
            board.Name = name;
            board.OnPropertyChanged(nameof(MetricsBoard.Name));
            BoardTree.ReloadSource();
            NotifyBoardChanged();
        }

        private void ExportBoard(MetricsBoard board)
        {
            // The shown board is saved first so the copy holds what is on screen; the copy
            // overwrites any file at the chosen path.
            if (board == SelectedBoard)
                SaveData();
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = board.Name + ".metricsboard",
                Filter = "Metrics board (*.metricsboard)|*.metricsboard"
            };
            if (dialog.ShowDialog() != true)
                return;
            File.Copy(board.FilePath, dialog.FileName, true);
        }

        /// <summary>
        /// Copies a board file into the connection's folder, under a free name, and shows it.
        /// </summary>
        private void ImportBoard()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Metrics board (*.metricsboard)|*.metricsboard" };
            if (dialog.ShowDialog() != true)
                return;
            // Imported boards go into the folder kept per connection ID.
            var folder = SystemService.GetMetricsPath($"Metrics\\{DatabaseSv.connection.ID}");
            var name = Path.GetFileNameWithoutExtension(dialog.FileName);
            var path = Path.Combine(folder, name + ".metricsboard");
            // A free name is searched by number: if Sales.metricsboard exists, Sales
            // 1.metricsboard is tried, then Sales 2.metricsboard, and so on.
            int i = 1;
            while (File.Exists(path))
            {
                path = Path.Combine(folder, $"{name} {i}.metricsboard");
                i++;
            }
            File.Copy(dialog.FileName, path);
            AddBoardToList(path, true);
        }
        #endregion

        #region Cards
        /// <summary>
        /// The card for an item type; null for a type this version has no card for, which stays in
        /// the file untouched.
        /// </summary>
        private MetricsObjectView CreateView(MetricsObject mObject, bool showEditor)
        {
            // The three chart types share one card class with a different style; these type
            // strings are the ones the toolbar and the card menus pass in.
            switch (mObject.Type)
            {
                case "data_table": return new MetricsTableObjectView(DatabaseSv, mObject, showEditor);
                case "bar_chart": return new MetricsChartObjectView(DatabaseSv, mObject, TPChartStyle.Bar, showEditor);
                case "line_chart": return new MetricsChartObjectView(DatabaseSv, mObject, TPChartStyle.Line, showEditor);
                case "pie_chart": return new MetricsChartObjectView(DatabaseSv, mObject, TPChartStyle.Pie, showEditor);
                case "scoreboard": return new MetricsScoreBoardObjectView(DatabaseSv, mObject, showEditor);
                case "input_field": return new MetricsInputFieldObjectView(DatabaseSv, mObject, showEditor);
                case "dropdown": return new MetricsDropdownObjectView(DatabaseSv, mObject, showEditor);
                case "button": return new MetricsButtonObjectView(DatabaseSv, mObject, showEditor);
                case "connection": return new MetricsConnectionObjectView(DatabaseSv, mObject, showEditor);
                case "exporter": return new MetricsExporterObjectView(DatabaseSv, mObject, showEditor);
                case "importer": return new MetricsImporterObjectView(DatabaseSv, mObject, showEditor);
                default: return null;
            }
        }

        private void AttachView(MetricsObjectView view)
        {
            // Every card, read from the file, added or duplicated, is wired the same way: its runs
            // go to RunLog, and its menu commands duplicate it, delete it or add new cards.
            view.RunLogged += (card, entry) => RunLog.Add(entry);
            // Loaded fires per card, so each card that finishes loading gives the waiting arrows
            // another chance.
            view.Loaded += (o, e) => ConnectPendingArrows();
            view.DuplicateObjectHandler += (o, e) => Duplicate(view);
            view.RequestDeleteItemHandler += (o, e) => Board.RemoveItem(view);
            view.AddInputFieldHandler += (o, e) => AddNewObject("input_field");
            view.AddLineChartHandler += (o, e) => AddNewObject("line_chart");
            view.AddPieChartHandler += (o, e) => AddNewObject("pie_chart");
            view.AddBarChartHandler += (o, e) => AddNewObject("bar_chart");
            view.AddDataTableHandler += (o, e) => AddNewObject("data_table");
            view.AddScoreBoardHandler += (o, e) => AddNewObject("scoreboard");
            view.AddDropdownHandler += (o, e) => AddNewObject("dropdown");
            view.AddConnectionHandler += (o, e) => AddNewObject("connection");
            view.AddButtonHandler += (o, e) => AddNewObject("button");
            view.AddExporterHandler += (o, e) => AddNewObject("exporter");
            view.AddImporterHandler += (o, e) => AddNewObject("importer");
        }

        private void AddNewObject(string type)
        {
            // A new card starts with only its type and an empty label; AddObject fills in the
            // type's defaults.
            var mObject = new MetricsObject(new Dictionary<string, object> { { "type", type }, { "label", "" } });
            AddObject(mObject, true);
        }

        /// <summary>
        /// Puts a new card on the board at its type's default size, with its type's default data,
        /// and opens its editor.
        /// </summary>
        private void AddObject(MetricsObject mObject, bool showEditor)
        {
            // Nothing is added without a shown board or for a type with no card.
            if (SelectedBoard == null)
                return;
            var view = CreateView(mObject, showEditor);
            if (view == null)
                return;
            // Size in grid units from the schema, 12 by 8 when the type has no entry; with a
            // PixelUnit of 20, 12 by 8 gives a 240 by 160 card.
            var size = MetricsBoardSchema.TypeInfo.TryGetValue(mObject.Type, out var info) ? info.Size : (12, 8);
            view.Width = size.Item1 * Board.PixelUnit;
            view.Height = size.Item2 * Board.PixelUnit;
            var data = mObject.ToCreateData();
            // Data handed in (a chart from a query result) wins over the type's defaults.
            foreach (var pair in mObject.Raw)
                data[pair.Key] = pair.Value;
            // Any position is dropped, so the data applied to the card carries none.
            data.Remove("position");
            Board.AddObject(view, showEditor);
            view.SetObjectData(data);
            // The size is set again after the data is applied, so the card ends at its type's size
            // whatever the data held.
            view.Width = size.Item1 * Board.PixelUnit;
            view.Height = size.Item2 * Board.PixelUnit;
            AttachView(view);
            // The model object, not the merged data, joins Objects; SaveData builds the file from
            // the cards' own data anyway.
            SelectedBoard.Objects.Add(mObject);
            NoteBoardChanged();
        }

        private void Duplicate(MetricsObjectView view)
        {
            // The card's current data is copied and given a fresh lower-case GUID, so the two
            // cards keep distinct IDs for lookups and arrows.
            var data = MetricsBoardStore.CopyItem(view.GetObjectData());
            data["id"] = Guid.NewGuid().ToString().ToLower();
            // The copy has no arrows, and sits one grid step down and right of the original.
            data["connections"] = new List<object>();
            var copy = new MetricsObject(data);
            var copyView = CreateView(copy, false);
            if (copyView == null)
                return;
            // The copy goes straight into the canvas without an editor, then is offset: with a
            // PixelUnit of 20, a card at 100,100 gets a copy at 120,120.
            Board.Children.Add(copyView);
            copyView.SetObjectData(data);
            Canvas.SetLeft(copyView, Canvas.GetLeft(view) + Board.PixelUnit);
            Canvas.SetTop(copyView, Canvas.GetTop(view) + Board.PixelUnit);
            AttachView(copyView);
            SelectedBoard?.Objects.Add(copy);
            Board.ScheduleRoute();
            NoteBoardChanged();
        }

        private IEnumerable<MetricsObjectView> Views()
        {
            // A snapshot list, so loops over it don't iterate the live children while the canvas
            // changes.
            return Board.Children.OfType<MetricsObjectView>().ToList();
        }

        private MetricsObjectView View(string id)
        {
            return Board.FindCanvasItemWith(id) as MetricsObjectView;
        }

        private static string TypeOf(MetricsObjectView view)
        {
            // Empty text when the data has no type or its type isn't a string.
            return view.GetObjectData().TryGetValue("type", out var type) ? type as string ?? "" : "";
        }

        /// <summary>
        /// Only items whose type starts arrows (inputs, dropdowns, buttons, connections) may be
        /// an arrow's source; an item is never linked to itself, nor twice to the same item.
        /// </summary>
        private bool CanConnect(Connector source, Connector sink, out string message)
        {
            // The message stays empty when either end isn't a card, so that refusal shows no text.
            // The checks run in order: same card, a source type absent from the schema or not
            // marked StartsArrows, then an existing link from source to sink; a link the other way
            // doesn't count.
            message = "";
            var from = source?.ParentDesignerItem as MetricsObjectView;
            var to = sink?.ParentDesignerItem as MetricsObjectView;
            if (from == null || to == null)
                return false;
            if (from == to)
            {
                message = "An item can't send events to itself.";
                return false;
            }
            var type = TypeOf(from);
            if (!MetricsBoardSchema.TypeInfo.TryGetValue(type, out var info) || !info.StartsArrows)
            {
                message = "Only an input field, a dropdown, a button or a connection can start an arrow.";
                return false;
            }
            if (from.GetRelationObjectsOut().Contains(to))
            {
                message = "These items are linked already.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Links the arrows read from the file once both of their cards have their connectors.
        /// </summary>
        private void ConnectPendingArrows()
        {
            // Iterates a copy since arrows are removed as they link or are dropped.
            foreach (var arrow in PendingArrows.ToList())
            {
                var sourceId = arrow.TryGetValue("source", out var s) ? s as string : null;
                var targetId = arrow.TryGetValue("target", out var t) ? t as string : null;
                var source = sourceId == null ? null : View(sourceId);
                var target = targetId == null ? null : View(targetId);
                if (source == null || target == null)
                {
                    // An arrow to a card that isn't on the board can never be linked.
                    if (source == null || (target == null && Views().All(v => v.IsLoaded)))
                        PendingArrows.Remove(arrow);
                    continue;
                }
                // A card with no connectors yet leaves the arrow waiting for a later Loaded.
                if (source.SourceConnectors.Count == 0 || target.SinkConnectors.Count == 0)
                    continue;
                PendingArrows.Remove(arrow);
                // Each end takes the connector nearest the other card's center; the sides pinned
                // in the file travel with the connection for the router.
                var sourceCenter = Center(source);
                var targetCenter = Center(target);
                var connection = new Connection(source.NearestSourceConnectorAt(targetCenter), target.NearestSinkConnectorAt(sourceCenter))
                {
                    PinnedSourceSide = arrow.TryGetValue("source_side", out var ss) ? ss as string : null,
                    PinnedTargetSide = arrow.TryGetValue("target_side", out var ts) ? ts as string : null,
                    IsShowConnections = Board.IsShowConnections
                };
                Board.AddConnection(connection);
            }
        }

        private static Point Center(FrameworkElement item)
        {
            // Reads ActualWidth and ActualHeight, so it only gives the true center once the card
            // is laid out.
            return new Point(Canvas.GetLeft(item) + item.ActualWidth / 2, Canvas.GetTop(item) + item.ActualHeight / 2);
        }
        #endregion

        #region Arrows
        /// <summary>
        /// Routes every arrow around the cards with MetricsBoardRouter. The router's frames have y
        /// growing upwards (MaxY is the top edge), so canvas y is negated going in and coming back.
        /// </summary>
        private void RouteArrows()
        {
            // Only arrows with a card at both ends are routed; routes pair with connections by
            // index, stopping at the shorter list.
            var connections = Board.Children.OfType<Connection>()
                .Where(c => c.Source?.ParentDesignerItem != null && c.Sink?.ParentDesignerItem != null)
                .ToList();
            if (connections.Count == 0)
                return;
            // Frames flip y: a card at top 100 with height 50 gives y = -150 (its bottom), so its
            // top edge MaxY is -100.
            var items = RouterItems();
            var arrows = connections.Select(c => new MetricsBoardRouter.Arrow(
                c.Source.ParentDesignerItem.ID,
                c.Sink.ParentDesignerItem.ID,
                MetricsBoardRouter.ParseSide(c.PinnedSourceSide),
                MetricsBoardRouter.ParseSide(c.PinnedTargetSide))).ToList();
            var routes = MetricsBoardRouter.Route(items, arrows);
            for (int i = 0; i < connections.Count && i < routes.Count; i++)
            {
                var points = routes[i].Select(ToCanvas).ToList();
                connections[i].SetRoute(points);
            }
        }

        /// <summary>
        /// The route a new arrow from source to target would take among the ones already there.
        /// </summary>
        private List<Point> PreviewArrow(FlowCanvasItem source, FlowCanvasItem target)
        {
            // The new arrow goes last with no pinned sides, so its route is the last one; null
            // when the router returns a different count.
            var items = RouterItems();
            var arrows = Board.Children.OfType<Connection>()
                .Where(c => c.Source?.ParentDesignerItem != null && c.Sink?.ParentDesignerItem != null)
                .Select(c => new MetricsBoardRouter.Arrow(c.Source.ParentDesignerItem.ID, c.Sink.ParentDesignerItem.ID,
                    MetricsBoardRouter.ParseSide(c.PinnedSourceSide), MetricsBoardRouter.ParseSide(c.PinnedTargetSide)))
                .ToList();
            arrows.Add(new MetricsBoardRouter.Arrow(source.ID, target.ID));
            var routes = MetricsBoardRouter.Route(items, arrows);
            return routes.Count == arrows.Count ? routes[routes.Count - 1].Select(ToCanvas).ToList() : null;
        }

        private List<MetricsBoardRouter.Item> RouterItems()
        {
            return Board.Children.OfType<FlowCanvasItem>()
                .Select(item => new MetricsBoardRouter.Item(item.ID, new MetricsBoardRouter.Frame(
                    Canvas.GetLeft(item), -(Canvas.GetTop(item) + item.ActualHeight), item.ActualWidth, item.ActualHeight)))
                .ToList();
        }

        private static Point ToCanvas(MetricsBoardRouter.Pt point)
        {
            // A router point at y -120 becomes canvas y 120.
            return new Point(point.X, -point.Y);
        }
        #endregion

        #region Saving
        private void NoteBoardChanged()
        {
            // Changes raised while a board loads are dropped; any other change saves at once.
            if (IsLoadingBoard)
                return;
            SaveData();
        }

        /// <summary>
        /// Writes the board on screen to its file, keeping what the file holds that the cards
        /// don't know; nothing is written when the text is unchanged.
        /// </summary>
        public void SaveData()
        {
            // Nothing is written without a shown board with a file path, or while loading.
            if (SelectedBoard == null || IsLoadingBoard || string.IsNullOrEmpty(SelectedBoard.FilePath))
                return;
            // A card not laid out yet has no size to save, so the board waits until all are.
            if (Views().Any(view => !view.IsLoaded))
                return;
            // The canvas flags are written, and copied back to the board only after a real write.
            var settings = new Dictionary<string, object>
            {
                { "id", SelectedBoard.ID },
                { "is_show_grid", Board.IsShowGrid },
                { "is_show_connections", Board.IsShowConnections },
                { "is_stop_refresh", Board.IsBoardStopRefresh },
                { "is_locked", Board.IsLocked },
            };
            var items = Views().Select(view => view.GetObjectData()).ToList();
            var data = MetricsBoardStore.FileData(settings, items, SelectedBoard.Document);
            // Indented JSON is compared as text: Tick calls this every second, and an unchanged
            // board writes nothing and raises no BoardChanged.
            var text = Newtonsoft.Json.JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.Indented);
            if (text == SavedText)
                return;
            File.WriteAllText(SelectedBoard.FilePath, text);
            SavedText = text;
            SelectedBoard.IsShowGrid = Board.IsShowGrid;
            SelectedBoard.IsShowConnections = Board.IsShowConnections;
            SelectedBoard.IsStopRefresh = Board.IsBoardStopRefresh;
            SelectedBoard.IsLocked = Board.IsLocked;
            NotifyBoardChanged();
        }

        private void NotifyBoardChanged()
        {
            BoardChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// An assistant tool rewrote the file of the board on screen: the board is read again, and
        /// the text before the change is kept so the change can be taken back.
        /// </summary>
        public void ShowBoardChangedByTool(string path, string before, string label)
        {
            // Full paths compare case-insensitively, so a relative or differently cased path to
            // the shown board still matches; a change to any other board is ignored here.
            if (SelectedBoard == null || !string.Equals(Path.GetFullPath(SelectedBoard.FilePath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                return;
            // Only the last tool change is kept; a null before hides the undo button, since there
            // is nothing to restore.
            ToolChangeBefore = before;
            ToolChangePath = path;
            UndoToolChangeBtn.Content = "Undo " + label;
            UndoToolChangeBtn.Visibility = before == null ? Visibility.Collapsed : Visibility.Visible;
            // Reloads without saving first, so the canvas doesn't overwrite the tool's text.
            LoadSelectedBoard();
            NotifyBoardChanged();
        }

        private void UndoToolChange()
        {
            // Writes the kept text back and reloads; both fields are cleared, so each tool change
            // can be undone once and the undo itself can't be taken back here.
            if (ToolChangeBefore == null || ToolChangePath == null)
                return;
            File.WriteAllText(ToolChangePath, ToolChangeBefore);
            ToolChangeBefore = null;
            ToolChangePath = null;
            UndoToolChangeBtn.Visibility = Visibility.Collapsed;
            LoadSelectedBoard();
            NotifyBoardChanged();
        }
        #endregion

        #region Runs
        /// <summary>
        /// Once a second: every timed card counts towards its next run, and the board is saved
        /// when a card changed.
        /// </summary>
        private void Tick()
        {
            // Ticks that arrive after Close do nothing.
            if (IsClosed)
                return;
            // Every card ticks, then SaveData writes the board if its text changed, so changes not
            // saved at once reach the file within a second of all cards being loaded.
            foreach (var view in Views())
                view.TickTack();
            SaveData();
        }

        public bool HasPendingRuns(HashSet<string> ids)
        {
            // A null ids set means every card; the board's pause flag is passed to each card's own
            // check.
            return Views().Any(view => (ids == null || ids.Contains(view.ID)) && view.HasPendingRun(Board.IsBoardStopRefresh));
        }

        /// <summary>
        /// metrics_board_log's answer: each item's latest status, or why it hasn't run, then the
        /// runs logged (since the given time, when one is given). only limits both to those items.
        /// </summary>
        public Dictionary<string, object> RunLogReport(HashSet<string> only, DateTime? since = null)
        {
            var items = new List<object>();
            // Cards are reported in canvas order; one with a logged run gets its last status, and
            // its message only when non-empty, otherwise the reason from WhyNotRun.
            foreach (var view in Views())
            {
                if (only != null && !only.Contains(view.ID))
                    continue;
                var entry = new Dictionary<string, object> { ["item"] = view.ID, ["type"] = TypeOf(view) };
                var last = RunLog.Last(view.ID);
                if (last != null)
                {
                    entry["status"] = MetricsBoardRunLog.StatusName(last.Status);
                    if (last.Message.Length > 0)
                        entry["message"] = last.Message;
                }
                else
                {
                    entry["not_run"] = WhyNotRun(view);
                }
                items.Add(entry);
            }
            // Runs use the same only filter and, with since, are kept when logged at or after that
            // time.
            var runs = RunLog.Entries
                .Where(entry => only == null || only.Contains(entry.Item))
                .Where(entry => since == null || entry.Time >= since.Value)
                .Select(entry => (object)MetricsBoardRunLog.AgentEntry(entry))
                .ToList();
            return new Dictionary<string, object> { ["items"] = items, ["runs"] = runs };
        }

        private string WhyNotRun(MetricsObjectView view)
        {
            // The checks run in order, so a pending run is reported even on a paused board, and
            // the board's pause is named before a card's own.
            if (view.HasPendingRun(Board.IsBoardStopRefresh))
                return "About to run.";
            if (Board.IsBoardStopRefresh)
                return "The board's refresh is paused.";
            if (view.Setting.StopRefresh)
                return "Its refresh is paused.";
            if (!view.HasQuery)
                return "It has no query.";
            if (view.Setting.EventType == MetricsEventType.Event)
                return "It runs on events, and no event has reached it.";
            return "It runs only when refreshed by hand.";
        }

        /// <summary>
        /// Runs an item as the user would: presses a button, submits an input field or dropdown
        /// (with value, when given), or runs a query card (on its variables, when it runs on
        /// events). The ids of the cards that run are returned.
        /// </summary>
        public List<string> RunItem(string item, string value, Dictionary<string, string> variables)
        {
            // An unknown id throws MetricsBoardFailure rather than returning an empty list.
            var view = View(item) ?? throw new MetricsBoardFailure("No item " + item + " on the board.");
            switch (view)
            {
                case MetricsButtonObjectView:
                    // Receivers are collected before the event is sent, so the ids returned are
                    // the query cards the arrows reach at that moment.
                    var receivers = EventReceivers(view);
                    view.SendEvent();
                    return receivers;
                case MetricsInputFieldObjectView input:
                    var inputReceivers = EventReceivers(view);
                    view.SendEvent(input.VariablesFor(value));
                    return inputReceivers;
                case MetricsDropdownObjectView dropdown:
                    var dropdownReceivers = EventReceivers(view);
                    // A value that isn't an option throws, and the receivers found are not
                    // returned.
                    if (!dropdown.Submit(value))
                        throw new MetricsBoardFailure(value + " isn't one of the dropdown's options.");
                    return dropdownReceivers;
                case MetricsConnectionObjectView:
                case MetricsExporterObjectView:
                case MetricsImporterObjectView:
                    throw new MetricsBoardFailure("Connection items, exporters and importers don't run.");
                default:
                    // A query card that runs on events gets the tool's variables with $ added; any
                    // other is refreshed now. Only its own id is returned.
                    if (view.Setting.EventType == MetricsEventType.Event)
                        view.OnEvent(Variables(variables));
                    else
                        view.RefreshNow();
                    return new List<string> { view.ID };
            }
        }

        /// <summary>
        /// The queries RunItem would start, with the variables they would get filled in.
        /// </summary>
        public List<string> QueriesStarted(string item, string value, Dictionary<string, string> variables)
        {
            // Mirrors RunItem without running anything: an unknown id, a dropdown value that isn't
            // an option, and connection, exporter or importer cards give an empty list instead of
            // throwing.
            var view = View(item);
            if (view == null)
                return new List<string>();
            Dictionary<string, object> sent;
            switch (view)
            {
                case MetricsButtonObjectView:
                    // A button sends its own variables; an input field or dropdown sends what the
                    // given value would make.
                    sent = view.GetVariables();
                    break;
                case MetricsInputFieldObjectView input:
                    sent = input.VariablesFor(value);
                    break;
                case MetricsDropdownObjectView dropdown:
                    sent = dropdown.VariablesFor(value);
                    if (sent == null)
                        return new List<string>();
                    break;
                case MetricsConnectionObjectView:
                case MetricsExporterObjectView:
                case MetricsImporterObjectView:
                    return new List<string>();
                default:
                    var query = QueryOf(view);
                    if (query.Length == 0)
                        return new List<string>();
                    // Only an event card's query is filled; a card refreshed by hand returns its
                    // query as written.
                    return new List<string> { view.Setting.EventType == MetricsEventType.Event ? Filled(query, Variables(variables)) : query };
            }
            // Each receiver's query is filled with what the sender would send; empty or blank
            // results are left out.
            return EventReceiverViews(view)
                .Select(receiver => Filled(QueryOf(receiver), sent))
                .Where(query => !string.IsNullOrWhiteSpace(query))
                .ToList();
        }

        /// <summary>The ids of the query cards an event from this card reaches and runs.</summary>
        private List<string> EventReceivers(MetricsObjectView view)
        {
            return EventReceiverViews(view).Select(receiver => receiver.ID).ToList();
        }

        /// <summary>
        /// Cards down the arrows from this one that run on events and have a query, each once.
        /// </summary>
        private List<MetricsObjectView> EventReceiverViews(MetricsObjectView view)
        {
            // Breadth-first from the card: seen starts with it, so a loop back ends there, and
            // each card is visited once. Cards passed through are followed even when they aren't
            // receivers: with button, then input, then chart, where only the chart runs on events
            // and has a query, the list is just the chart.
            var seen = new HashSet<FlowCanvasItem> { view };
            var receivers = new List<MetricsObjectView>();
            var queue = new Queue<FlowCanvasItem>(view.GetRelationObjectsOut());
            while (queue.Count > 0)
            {
                var next = queue.Dequeue();
                // Items that aren't cards are skipped and not followed.
                if (!seen.Add(next) || next is not MetricsObjectView card)
                    continue;
                if (card.Setting.EventType == MetricsEventType.Event && card.HasQuery)
                    receivers.Add(card);
                foreach (var further in card.GetRelationObjectsOut())
                    queue.Enqueue(further);
            }
            return receivers;
        }

        private static string QueryOf(MetricsObjectView view)
        {
            // Empty text when the data has no query or it isn't a string.
            return view.GetObjectData().TryGetValue("query", out var query) ? query as string ?? "" : "";
        }

        /// <summary>The tool's variables as cards send them: each name with its $.</summary>
        private static Dictionary<string, object> Variables(Dictionary<string, string> variables)
        {
            // Null becomes no variables; region becomes $region and $region stays. Giving both
            // region and $region makes ToDictionary throw on the duplicate key.
            return (variables ?? new Dictionary<string, string>())
                .ToDictionary(pair => pair.Key.StartsWith("$") ? pair.Key : "$" + pair.Key, pair => (object)pair.Value);
        }

        /// <summary>
        /// The query with its $variables filled in, the way the event cards fill them: a name the
        /// event lacks becomes empty text.
        /// </summary>
        private static string Filled(string query, Dictionary<string, object> variables)
        {
            var tokenizer = new MelsaVel.Source.Tokenizers.QueryParamsTokenizer(query, true);
            // Names are $ followed by word characters or dots, such as $user.id.
            var matches = tokenizer.GetVariables("\\$[\\w.]+");
            // Matches are replaced last to first so the earlier ones' start offsets stay valid as
            // lengths change: in a=$a and b=$b, replacing $b first leaves $a where it was found.
            for (int i = matches.Count - 1; i >= 0; i--)
            {
                var match = matches[i];
                // A missing name and a null value both become empty text.
                match.Value = variables.ContainsKey(match.Name) ? (variables[match.Name]?.ToString() ?? "") : "";
                query = StringUtils.Replace(query, match.Start, match.Length, match.Value);
            }
            return query;
        }
        #endregion

        #region Workspace changes
        /// <summary>Ends the cell edits under way in the table cards, so they join the changes.</summary>
        public void CommitData()
        {
            // Each table card's cell edit under way is ended.
            foreach (var table in TableControllers())
                table.Table.CommitEdit();
        }

        public void DiscardChanges()
        {
            foreach (var table in TableControllers())
                table.Table.DiscardChanges();
        }

        public void ApplyChanges()
        {
            foreach (var table in TableControllers())
                table.Table.ApplyChanges();
        }

        private IEnumerable<MetricsTableDataController> TableControllers()
        {
            // Only table cards whose content is a MetricsTableDataController take part in commit,
            // discard and apply.
            return Views().OfType<MetricsTableObjectView>()
                .Select(view => view.Content as MetricsTableDataController)
                .Where(controller => controller != null);
        }
        #endregion

        /// <summary>
        /// Saves the board and stops the ticking; the tab is closing.
        /// </summary>
        public void Close()
        {
            // A second Close does nothing. The board is saved while the tab is still open, then
            // the ticker stops, the cards are prepared for removal and the tab leaves Opened.
            if (IsClosed)
                return;
            SaveData();
            IsClosed = true;
            Ticker.Stop();
            foreach (var view in Views())
                view.PrepareForRemoval();
            Opened.Remove(this);
        }
    }
}
