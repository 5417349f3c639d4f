/*
 * Acts as the base card for items placed on a metrics flow canvas. The right-click menu only
 * raises add, duplicate and delete events, and the hosting board does the actual work. The card
 * reads and writes its own saved state: id, refresh pause, links and position relative to the
 * canvas content offset. It starts refreshes either on a tick counter or when an upstream card
 * forwards variables; a visited set shared per variables dictionary keeps forwarding from looping.
 * Queries run against a database service resolved from at most one linked connection card, and
 * each run's outcome, duration and column mismatches go to the RunLogged event. Subclasses supply
 * the actual drawing and querying by overriding the empty virtual hooks.
 */
using MelsaVel.Source.Drivers;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service;
using MelsaVel.Source.Windows.Metrics.ConnectionComponent;
using MelsaVel.Source.Windows.Metrics.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using RalraRa;
using RalraRa.Controls;

namespace MelsaVel.Source.Windows.Metrics {
    /// <summary>
    /// Base class for every metrics card; the board talks to cards through its public events,
    /// SetObjectData/GetObjectData and the refresh entry points.
    /// </summary>
    public class MetricsObjectView : FlowCanvasItem {
        /// <summary>
        /// Service given at construction; used whenever no connection card is linked, and as the
        /// fallback in ActiveDatabaseServiceFingerprint.
        /// </summary>
        internal readonly DatabaseService DatabaseSv;
        internal readonly MetricsObject MObject;
        /// <summary>
        /// Service actually used for queries; null after a failed resolution, with the reason kept
        /// in ActiveDatabaseServiceError.
        /// </summary>
        private DatabaseService ActiveDatabaseSv;
        internal RowUpdateService RowUpdate = new();
        /// <summary>
        /// Raw link dictionaries read by SetObjectData; GetObjectData does not echo these back but
        /// rebuilds links from the live connectors.
        /// </summary>
        public List<Dictionary<string, object>> Connections = [];
        public MetricsObjectSetting Setting = new();
        /// <summary>
        /// Tag of the most recent Execute; a queued result whose tag no longer matches is dropped.
        /// </summary>
        internal string ResponseUUID = "";
        /// <summary>
        /// Keyed by dictionary instance rather than by contents, holding the cards that already
        /// forwarded it; an entry disappears once its dictionary is garbage collected.
        /// </summary>
        private static readonly ConditionalWeakTable<Dictionary<string, object>, HashSet<MetricsObjectView>> EventForwarders = new();
        private string ActiveDatabaseServiceError = "";
        /// <summary>
        /// Null means the card's height is free; otherwise the pixel height to hold.
        /// </summary>
        private double? LockedCardHeight;
        /// <summary>
        /// Re-entry guard, because EnforceLockedCardHeight changes the very sizes that raise
        /// SizeChanged.
        /// </summary>
        private bool IsRestoringLockedCardHeight;

        public MetricsObjectView(DatabaseService databaseSv, MetricsObject mObject) {
            DatabaseSv = databaseSv;
            ActiveDatabaseSv = databaseSv;
            MObject = mObject;

            // RowUpdate starts on the default service; ApplyDatabaseService moves it when a
            // connection card changes the active one.
            RowUpdate.DatabaseSv = databaseSv;

            // The Loaded handler removes itself, so the window hooks are attached only once even
            // if the card is reloaded.
            Loaded+= MetricsObjectViewLoaded;
            MouseRightButtonDown += MetricsObjectViewRightClicked;
        }

        private void MetricsObjectViewRightClicked(object sender, MouseButtonEventArgs e) {
            ShowObjectViewContextMenu(sender, e);
        }

        /// <summary>
        /// Closes any menu still open from an earlier right-click, builds a fresh one and keeps it
        /// in Menu until ContextMenuClosed clears it; each item only raises the matching public
        /// event.
        /// </summary>
        internal virtual void ShowObjectViewContextMenu(object sender, MouseButtonEventArgs e) {

            if (Menu != null) {
                Menu.IsOpen = false;
            }

            // One size shared by every menu icon so the items line up.
            double iconSize = 14;

            var menu = new ContextMenu();

            var menuAdd = Localizer.SetLocalizedHeader(new MenuItem(), "Metrics_Add");

            var addDataTable = new MenuItem {
                Header = Localizer.Localized("Metrics_Data_Table"),
                Icon = new Image {
                    Source = (DrawingImage) FindResource("TableGridIcon"),
                    Width = iconSize,
                    Height = iconSize
                }
            };
            var addScoreboard = new MenuItem {
                Header = Localizer.Localized("Scoreboard"),
                Icon = new Image {
                    Source = (DrawingImage)FindResource("SharpIcon"),
                    Width = iconSize,
                    Height = iconSize
                }
            };

            var addDropdown = new MenuItem {
                Header = Localizer.Localized("Dropdown"),
                Icon = new Image {
                    Source = (DrawingImage)FindResource("DropdownIcon"),
                    Width = iconSize,
                    Height = iconSize
                }
            };

            var addConnection = new MenuItem {
                Header = Localizer.Localized("Connection"),
                Icon = new Image {
                    Source = (DrawingImage)FindResource("ConnectionIcon"),
                    Width = iconSize,
                    Height = iconSize
                }
            };

            var addButton = new MenuItem {
                Header = Localizer.Localized("Button"),
                Icon = new Image {
                    Source = (DrawingImage)FindResource("ButtonIcon"),
                    Width = iconSize,
                    Height = iconSize
                }
            };

            var addExporter = new MenuItem {
                Header = Localizer.Localized("Exporter"),
                Icon = new Image {
                    Source = (DrawingImage)FindResource("exporterTemplateDrawingImage"),
                    Width = iconSize,
                    Height = iconSize
                }
            };

            var addImporter = new MenuItem {
                Header = Localizer.Localized("Importer"),
                Icon = new Image {
                    Source = (DrawingImage)FindResource("importerTemplateDrawingImage"),
                    Width = iconSize,
                    Height = iconSize
                }
            };

            var addBarChart = new MenuItem {
                Header = Localizer.Localized("Metrics_Bar_Chart"),
                Icon = new Image {
                    Source = (DrawingImage)FindResource("BarChartIcon"),
                    Width = iconSize,
                    Height = iconSize
                }
            };

            var addLineChart = new MenuItem {
                Header = Localizer.Localized("Metrics_Line_Chart"),
                Icon = new Image {
                    Source = (DrawingImage) FindResource("ChartIcon"),
                    Width = iconSize,
                    Height = iconSize
                }
            };

            var addPieChart = new MenuItem {
                Header = Localizer.Localized("Metrics_Pie_Chart"),
                Icon = new Image {
                    Source = (DrawingImage) FindResource("PieChartIcon"),
                    Width = iconSize,
                    Height = iconSize
                }
            };

            var addInputField = new MenuItem {
                Header = Localizer.Localized("Metrics_Input_Field"),
                Icon = new Image {
                    Source = (DrawingImage) FindResource("TextBoxIcon"),
                    Width = iconSize,
                    Height = iconSize
                }
            };

            var duplicate = Localizer.SetLocalizedHeader(new MenuItem(), "Duplicate");
            var delete = Localizer.SetLocalizedHeader(new MenuItem(), "Delete");

            // Each click is routed through a private forwarder that raises the public handler, so
            // the board decides what actually gets created.
            addDataTable.Click += AddDataTable;
            addScoreboard.Click += AddScoreboard;
            addDropdown.Click += AddDropdown;
            addConnection.Click += AddConnection;
            addButton.Click += AddButton;
            addExporter.Click += AddExporter;
            addImporter.Click += AddImporter;
            addBarChart.Click += AddBarChart;
            addLineChart.Click += AddLineChart;
            addPieChart.Click += AddPieChart;
            addInputField.Click += AddInputField;
            duplicate.Click += DuplicateObject;
            delete.Click += DeleteObjectView;

            // Grouped as tables, then charts and import/export, then input controls, with
            // separators between the groups.
            menuAdd.Items.Add(addDataTable);
            menuAdd.Items.Add(addScoreboard);
            menuAdd.Items.Add(new Separator());
            menuAdd.Items.Add(addBarChart);
            menuAdd.Items.Add(addLineChart);
            menuAdd.Items.Add(addPieChart);
            menuAdd.Items.Add(addExporter);
            menuAdd.Items.Add(addImporter);
            menuAdd.Items.Add(new Separator());
            menuAdd.Items.Add(addInputField);
            menuAdd.Items.Add(addButton);
            menuAdd.Items.Add(addConnection);
            menuAdd.Items.Add(addDropdown);

            menu.Items.Add(menuAdd);
            menu.Items.Add(new Separator());

            menu.Items.Add(duplicate);
            menu.Items.Add(delete);

            menu.Closed += ContextMenuClosed;
            menu.IsOpen = true;

            Menu = menu;
        }

        /// <summary>
        /// Gives a text block a tooltip bound to its own Text, wrapped at 640 pixels, so a
        /// truncated value can be read in full; hit testing is switched on because tooltips need
        /// it.
        /// </summary>
        internal static void AttachInspectableText(TextBlock textBlock) {
            if (textBlock == null) {
                return;
            }

            textBlock.IsHitTestVisible = true;

            var tooltip = new TextBlock {
                MaxWidth = 640,
                TextWrapping = TextWrapping.Wrap
            };
            tooltip.SetBinding(TextBlock.TextProperty, new Binding("Text") { Source = textBlock });
            textBlock.ToolTip = tooltip;
            // Cancels the tooltip while the text is blank so no empty box appears.
            textBlock.ToolTipOpening += (_, e) => {
                if (string.IsNullOrWhiteSpace(textBlock.Text)) {
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Adds a one-item Copy menu to a text block at the mouse point; canCopy lets the caller
        /// refuse certain values, and blank text never gets a menu.
        /// </summary>
        internal static void AttachCopyTextMenu(TextBlock textBlock, Predicate<string> canCopy = null) {
            if (textBlock == null) {
                return;
            }

            textBlock.IsHitTestVisible = true;
            textBlock.PreviewMouseRightButtonDown += (_, e) => {
                // The trimmed text is captured at click time, so the copy uses what was shown when
                // the menu opened.
                var text = textBlock.Text?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(text)) {
                    return;
                }
                if (canCopy != null && !canCopy(text)) {
                    return;
                }

                // Handling the preview event also marks the paired bubbling MouseRightButtonDown
                // handled, so the card's own context menu does not open on top of this one.
                e.Handled = true;

                var menu = new ContextMenu {
                    Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
                    PlacementTarget = textBlock
                };
                var copyMenuItem = new MenuItem {
                    Header = "Copy text"
                };
                copyMenuItem.Click += (_, _) => SystemService.TrySaveToClipboard(text);
                menu.Items.Add(copyMenuItem);
                menu.IsOpen = true;
            };
        }

        public event RoutedEventHandler DuplicateObjectHandler;
        /// <summary>
        /// Raises the event with the card itself as sender and no arguments; the subscriber makes
        /// the copy.
        /// </summary>
        public void DuplicateObject(object sender, RoutedEventArgs e) {
            DuplicateObjectHandler?.Invoke(this, null);
        }

        public event RoutedEventHandler RequestDeleteItemHandler;
        /// <summary>
        /// Sends the model object, not the view, as sender; nothing is raised while MObject is
        /// null.
        /// </summary>
        private void DeleteObjectView(object sender, RoutedEventArgs e) {
            if(MObject == null) {
                return;
            }
            RequestDeleteItemHandler?.Invoke(MObject, null);
        }

        public event RoutedEventHandler AddInputFieldHandler;
        /// <summary>
        /// Like the other Add forwarders below, this passes the menu item's sender and arguments
        /// through unchanged.
        /// </summary>
        private void AddInputField(object sender, RoutedEventArgs e) {
            AddInputFieldHandler?.Invoke(sender, e);
        }

        public event RoutedEventHandler AddLineChartHandler;
        private void AddLineChart(object sender, RoutedEventArgs e) {
            AddLineChartHandler?.Invoke(sender, e);
        }

        public event RoutedEventHandler AddPieChartHandler;
        private void AddPieChart(object sender, RoutedEventArgs e) {
            AddPieChartHandler?.Invoke(sender, e);
        }

        public event RoutedEventHandler AddBarChartHandler;
        private void AddBarChart(object sender, RoutedEventArgs e) {
            AddBarChartHandler?.Invoke(sender, e);
        }

        public event RoutedEventHandler AddDataTableHandler;
        private void AddDataTable(object sender, RoutedEventArgs e) {
            AddDataTableHandler?.Invoke(sender, e);
        }

        public event RoutedEventHandler AddScoreBoardHandler;
        private void AddScoreboard(object sender, RoutedEventArgs e) {
            AddScoreBoardHandler?.Invoke(sender, e);
        }

        public event RoutedEventHandler AddDropdownHandler;
        private void AddDropdown(object sender, RoutedEventArgs e) {
            AddDropdownHandler?.Invoke(sender, e);
        }

        public event RoutedEventHandler AddConnectionHandler;
        private void AddConnection(object sender, RoutedEventArgs e) {
            AddConnectionHandler?.Invoke(sender, e);
        }

        public event RoutedEventHandler AddButtonHandler;
        private void AddButton(object sender, RoutedEventArgs e) {
            AddButtonHandler?.Invoke(sender, e);
        }

        public event RoutedEventHandler AddExporterHandler;
        private void AddExporter(object sender, RoutedEventArgs e) {
            AddExporterHandler?.Invoke(sender, e);
        }

        public event RoutedEventHandler AddImporterHandler;
        private void AddImporter(object sender, RoutedEventArgs e) {
            AddImporterHandler?.Invoke(sender, e);
        }

        /// <summary>
        /// Forgetting the closed menu keeps the next right-click from trying to close a menu that
        /// is already gone.
        /// </summary>
        private void ContextMenuClosed(object sender, RoutedEventArgs e) {
            Menu = null;
        }

        /// <summary>
        /// Applies only to cards sitting directly in a FlowCanvas whose content supports in-place
        /// editing. Any open editor is then closed when the window loses focus, changes state or
        /// resizes.
        /// </summary>
        private void MetricsObjectViewLoaded(object sender, RoutedEventArgs e) {
            Loaded -= MetricsObjectViewLoaded;
            if (VisualTreeHelper.GetParent(this) is not FlowCanvas) {
                return;
            }

            var content = Content;
            if (content is not IFlowCanvasContent flowCanvasContent) {
                return;
            }

            var window = Window.GetWindow(this);
            window.Deactivated += (_, _) => flowCanvasContent.CloseEditing();
            window.StateChanged += (_, _) => flowCanvasContent.CloseEditing();
            window.SizeChanged += (_, _) => flowCanvasContent.CloseEditing();
        }

        /// <summary>
        /// Only the first call takes effect, and the card adopts the content's explicit Width and
        /// Height.
        /// </summary>
        internal void SetContent(FrameworkElement content) {
            if (Content != null) {
                return;
            }
            Content = content;
            this.Width = content.Width;
            this.Height = content.Height;
        }

        /// <summary>
        /// Removing the handler before adding it keeps exactly one subscription no matter how often
        /// the lock is applied.
        /// </summary>
        protected void LockCardHeight(double fixedHeight) {
            LockedCardHeight = fixedHeight;
            SizeChanged -= LockedCardSizeChanged;
            SizeChanged += LockedCardSizeChanged;
            EnforceLockedCardHeight(fixedHeight);
        }

        private void LockedCardSizeChanged(object sender, SizeChangedEventArgs e) {
            if (LockedCardHeight == null) {
                return;
            }
            // A half-pixel tolerance ignores layout rounding: with a lock of 120, an ActualHeight
            // of 119.7 and Height of 120 leaves things alone.
            if (Math.Abs(ActualHeight - LockedCardHeight.Value) < 0.5 &&
                Math.Abs(Height - LockedCardHeight.Value) < 0.5) {
                return;
            }
            EnforceLockedCardHeight(LockedCardHeight.Value);
        }

        /// <summary>
        /// Setting MinHeight, MaxHeight and Height to the same value pins the card, and the content
        /// gets the same pin so it cannot grow inside it.
        /// </summary>
        private void EnforceLockedCardHeight(double fixedHeight) {
            if (IsRestoringLockedCardHeight) {
                return;
            }

            try {
                IsRestoringLockedCardHeight = true;
                MinHeight = fixedHeight;
                MaxHeight = fixedHeight;
                Height = fixedHeight;
                if (Content is FrameworkElement content) {
                    content.MinHeight = fixedHeight;
                    content.MaxHeight = fixedHeight;
                    content.Height = fixedHeight;
                }
            } finally {
                IsRestoringLockedCardHeight = false;
            }
        }

        /// <summary>
        /// Shaped as a routed event handler so a subclass can attach it to an event such as Loaded.
        /// Template parts exist only after ApplyTemplate.
        /// </summary>
        protected void DisableVerticalResizeHandlesForFixedHeight(object sender, RoutedEventArgs e) {
            ApplyTemplate();
            if (Template.FindName("PART_ResizeDecorator", this) is not FrameworkElement resizeDecorator) {
                return;
            }

            resizeDecorator.ApplyTemplate();
            // Keeps only side handles, aligned left or right and stretched vertically, so width
            // stays adjustable; top, bottom and corner handles are switched off.
            foreach (var thumb in FindResizeThumbs(resizeDecorator)) {
                if (thumb.HorizontalAlignment is HorizontalAlignment.Left or HorizontalAlignment.Right &&
                    thumb.VerticalAlignment == VerticalAlignment.Stretch) {
                    continue;
                }
                DisableResizeThumb(thumb);
            }
        }

        /// <summary>
        /// Collapsed at zero size with an arrow cursor, so the handle can be neither seen, hovered
        /// nor dragged.
        /// </summary>
        private static void DisableResizeThumb(ResizeThumb thumb) {
            thumb.IsHitTestVisible = false;
            thumb.IsEnabled = false;
            thumb.Visibility = Visibility.Collapsed;
            thumb.Width = 0;
            thumb.Height = 0;
            thumb.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Writes the locked height into saved data, truncated to an int (120.8 becomes 120); data
        /// without a position dictionary is left unchanged.
        /// </summary>
        protected static void SetSerializedHeight(Dictionary<string, object> data, double fixedHeight) {
            if (data.TryGetValue("position", out var position) &&
                position is Dictionary<string, object> positionData) {
                positionData["h"] = (int)fixedHeight;
            }
        }

        /// <summary>
        /// Depth-first search that also looks inside a thumb's own children.
        /// </summary>
        private static IEnumerable<ResizeThumb> FindResizeThumbs(DependencyObject source) {
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(source); index++) {
                var child = VisualTreeHelper.GetChild(source, index);
                if (child is ResizeThumb thumb) {
                    yield return thumb;
                }
                foreach (var childThumb in FindResizeThumbs(child)) {
                    yield return childThumb;
                }
            }
        }
        
        /// <summary>
        /// Restores a card from saved data; a null dictionary changes nothing.
        /// </summary>
        public virtual void SetObjectData(Dictionary<string, object> data) {
            if(data == null) {
                return;
            }
            if (data.ContainsKey("id") && data["id"] is string id) {
                ID = id;
            }
            else {
                // A card saved without a string id gets a new lower-case GUID, so it is never left
                // without an identity.
                ID = Guid.NewGuid().ToString().ToLower();
            }

            if (data.ContainsKey("pause_refresh") && data["pause_refresh"] is bool pauseRefresh) {
                Setting.StopRefresh = pauseRefresh;
            }
            else {
                Setting.StopRefresh = false;
            }
            
            // Cleared before reading, so links from an earlier call never carry over; entries that
            // are not dictionaries are skipped.
            Connections = [];
            if (data.ContainsKey("connections") && data["connections"] is List<object> connections) {
                foreach (var connection in connections) {
                    if (connection is Dictionary<string, object> connectionData) {
                        Connections.Add(connectionData);
                    }
                }
            }
            
            // Saved coordinates are relative to the canvas content offset, e.g. x 100 with offset
            // X 40 places the card at Left 140. Values are parsed from their text, so 12 and "12"
            // both work while 12.5 does not, and a missing key keeps the current value.
            if (data.ContainsKey("position") && data["position"] is Dictionary<string, object> d) {
                var offset = GetCanvas()?.ContentOffset ?? new Vector(0, 0);
                if (d.ContainsKey("x") && int.TryParse(d["x"].ToString(), out var x)) {
                    Canvas.SetLeft(this, x + offset.X);
                }
                if (d.ContainsKey("y") && int.TryParse(d["y"].ToString(), out var y)) {
                    Canvas.SetTop(this, y + offset.Y);
                }
                if (d.ContainsKey("w") && int.TryParse(d["w"].ToString(), out var w)) {
                    Width = w;
                }
                if (d.ContainsKey("h") && int.TryParse(d["h"].ToString(), out var h)) {
                    Height = h;
                }
            }

            // Only UserControl content is resized to match the card.
            if (Content is not UserControl uc) {
                return;
            }
            uc.Width = Width;
            uc.Height = Height;
        }
        /// <summary>
        /// Inverse of SetObjectData: subtracting the offset turns Left 140 with offset X 40 back
        /// into x 100. Size comes from the rendered ActualWidth/ActualHeight, truncated to ints.
        /// Subclasses extend the returned dictionary.
        /// </summary>
        public virtual Dictionary<string, object> GetObjectData() {
            var offset = GetCanvas()?.ContentOffset ?? new Vector(0, 0);
            Dictionary<string, object> returnObject = new() {
                { "id", ID },
                { "connections", GetConnectionsData() },
                { "pause_refresh", Setting.StopRefresh },
                { "position", new Dictionary<string, object> {
                    { "x", (int)(Canvas.GetLeft(this) - offset.X) },
                    { "y", (int)(Canvas.GetTop(this) - offset.Y) },
                    { "w", (int)ActualWidth },
                    { "h", (int)ActualHeight },
                }}
            };
            return returnObject;
        }

        /// <summary>
        /// Serializes outgoing links by walking each source connector's connections; links whose
        /// far end has no designer item are skipped.
        /// </summary>
        public List<Dictionary<string, object>> GetConnectionsData() {
            var returnObject = new List<Dictionary<string, object>>();
            var offset = GetCanvas()?.ContentOffset ?? new Vector(0, 0);
            foreach (var sink in SourceConnectors) {
                foreach (var c in sink.Connections) {
                    var target = c.Sink?.ParentDesignerItem;
                    if (target == null) {
                        continue;
                    }
                    var canvas = GetCanvas();
                    // Canvases that route relationships store ids, any pinned sides and the drawn
                    // path; other canvases save the relationship's own data object.
                    if (canvas != null && canvas.RoutesRelationships) {
                        // routed canvases store the pinned sides and the route itself
                        var routeData = new Dictionary<string, object> {
                            { "source", ID },
                            { "target", target.ID },
                        };
                        if (!string.IsNullOrEmpty(c.PinnedSourceSide)) {
                            routeData["source_side"] = c.PinnedSourceSide;
                        }
                        if (!string.IsNullOrEmpty(c.PinnedTargetSide)) {
                            routeData["target_side"] = c.PinnedTargetSide;
                        }
                        // route points in content coordinates
                        var lastRoute = c.RoutePoints;
                        // At least two points are needed to form a segment; points are shifted by
                        // the offset before saving.
                        if (lastRoute != null && lastRoute.Count > 1) {
                            var mids = lastRoute.Select(point => point - offset).ToList();
                            routeData["lines"] = LinesData(mids, canvas.PixelUnit);
                        }
                        returnObject.Add(routeData);
                    } else if (c.Relationship != null) {
                        returnObject.Add(c.Relationship.GetDataObject());
                    }
                }
            }
            return returnObject;
        }

        /// <summary>
        /// Turns n route points into n-1 saved line segments, e.g. three points give two lines,
        /// each measured in the canvas pixel unit.
        /// </summary>
        private static List<object> LinesData(List<Point> route, int pixelUnit) {
            var returnList = new List<object>();
            for (var i = 1; i < route.Count; i++) {
                returnList.Add(CanvasLine.Between(route[i - 1], route[i], pixelUnit).GetDataObject());
            }
            return returnList;
        }

        /// <summary>
        /// Called once per board tick. It counts only for tick-driven cards that are not being
        /// edited and not paused, either on their own or through the board.
        /// </summary>
        public void TickTack() {
            if (Setting.EventType != MetricsEventType.Tick) {
                return;
            }
            if (Setting.IsEditing) {
                return;
            }
            if (Setting.StopRefresh || IsBoardStopRefresh) {
                return;
            }
            Setting.TickTackCounter ++;
            // Refreshes once the counter passes RefreshRate: with a rate of 5, the sixth counted
            // tick after a reset starts a run. While IsRefreshing stays set, the counter keeps
            // climbing but no new run starts.
            if (Setting.TickTackCounter > Setting.RefreshRate &&
                !Setting.IsRefreshing &&
                ShouldRefresh()) {
                UpdateStatus(Localizer.Localized("Loading_dots"));
                BeforeRefresh();
                Setting.IsRefreshing = true;
                // RefreshAsync runs on a thread-pool thread, so overrides must marshal any UI
                // work; the counter restarts only after it returns.
                Task.Run(() => {
                    RefreshAsync();
                    Setting.TickTackCounter = 0;
                });
            }
        }

        /// <summary>
        /// Hook a subclass can use to skip a due refresh; the base always allows it.
        /// </summary>
        internal virtual bool ShouldRefresh() {
            return true;
        }

        /// <summary>
        /// Runs on the calling thread before the background refresh is started.
        /// </summary>
        internal virtual void BeforeRefresh() { }

        // shows the status on the card and records it in the run log
        internal void UpdateStatus(string status) {
            ShowStatus(status);
            LogStatus(status);
        }

        internal virtual void ShowStatus(string status) {
        }

        internal virtual void UpdateMessage(string message, bool ignoreEditing) {
        }

        /// <summary>
        /// Empty in the base; subclasses do their querying here, usually through Execute.
        /// </summary>
        internal virtual void RefreshAsync() { }

        /// <summary>
        /// Forwards the variables to each downstream card exactly once per shared visited set. When
        /// downstream cards pass on ForwardedVariables built from this dictionary, a loop such as A
        /// to B to A stops at A's second visit.
        /// </summary>
        internal void SendEvent(Dictionary<string, object> variables) {
            // The first lookup creates an empty set; the lock guards the set because several cards
            // and threads can share it.
            var visited = EventForwarders.GetValue(variables, _ => []);
            lock (visited) {
                if (!visited.Add(this)) {
                    // this card already forwarded these variables
                    return;
                }
            }

            // Only outgoing relationship objects that are metrics cards receive the event; other
            // items are ignored.
            var downstreamObjects = GetRelationObjectsOut();
            foreach (var downstreamObject in downstreamObjects) {
                if (downstreamObject is MetricsObjectView metricsObjectView) {
                    metricsObjectView.OnEvent(variables);
                }
            }
        }

        // what a card forwards downstream: the variables it received, plus its own.
        // a new dictionary is allocated rather than changing the received one, so the
        // old dictionary stays intact for any other card that holds it
        internal static Dictionary<string, object> ForwardedVariables(Dictionary<string, object> variables, Dictionary<string, object> localVariables) {
            // Received values are copied first and the card's own values then win on a clash:
            // {id:1} plus {id:2, name:x} gives {id:2, name:x}.
            var forwarded = new Dictionary<string, object>(variables);
            foreach (var pair in localVariables) {
                forwarded[pair.Key] = pair.Value;
            }
            // the new dictionary shares the set of visited cards of the one it was built from
            EventForwarders.Add(forwarded, EventForwarders.GetValue(variables, _ => []));
            return forwarded;
        }

        /// <summary>
        /// Starts a new chain from this card's own variables; a dictionary not seen before gets a
        /// fresh, empty visited set.
        /// </summary>
        internal void SendEvent() {
            var variables = GetVariables();
            SendEvent(variables);
        }

        /// <summary>
        /// Event-driven counterpart of TickTack. It ignores the tick counter and the IsRefreshing
        /// flag, and it clears IsRefreshing itself once RefreshEventAsync returns on the thread
        /// pool.
        /// </summary>
        internal virtual void OnEvent(Dictionary<string, object> variables) {
            if (Setting.EventType != MetricsEventType.Event) {
                return;
            }
            if (Setting.IsEditing) {
                return;
            }
            UpdateStatus(Localizer.Localized("Loading_dots"));
            BeforeRefresh();
            Setting.IsRefreshing = true;
            Task.Run(() => {
                RefreshEventAsync(variables);
                Setting.TickTackCounter = 0;
                Setting.IsRefreshing = false;
            });
        }

        /// <summary>
        /// Base cards contribute no variables of their own.
        /// </summary>
        internal virtual Dictionary<string, object> GetVariables() {
            return [];
        }

        internal virtual void RefreshEventAsync(Dictionary<string, object> variables) { }

        internal virtual bool IsDatabaseConsumer => false;

        /// <summary>
        /// Collects the distinct connection cards feeding this card through its sink connectors, in
        /// connector order.
        /// </summary>
        internal List<MetricsConnectionObjectView> GetLinkedConnectionProviders() {
            var providers = new List<MetricsConnectionObjectView>();
            foreach (var sinkConnector in SinkConnectors) {
                foreach (var connection in sinkConnector.Connections) {
                    if (connection.Source?.ParentDesignerItem is not MetricsConnectionObjectView provider ||
                        providers.Contains(provider)) {
                        continue;
                    }
                    providers.Add(provider);
                }
            }
            return providers;
        }

        /// <summary>
        /// With no linked connection card, the default service is used; with more than one, the
        /// result is refused as ambiguous. A single provider decides, and an empty failure message
        /// is replaced with a generic one.
        /// </summary>
        internal bool TryResolveDatabaseService(out DatabaseService databaseSv, out string message) {
            var providers = GetLinkedConnectionProviders();
            if (providers.Count == 0) {
                databaseSv = DatabaseSv;
                message = "";
                return true;
            }

            if (providers.Count > 1) {
                databaseSv = null;
                message = "This card has more than one connection card. Unlink all but one connection card.";
                return false;
            }

            if (providers[0].TryGetProviderDatabaseService(out databaseSv, out message)) {
                return true;
            }
            databaseSv = null;
            message = string.IsNullOrWhiteSpace(message)
                ? "Connection card is not ready."
                : message;
            return false;
        }

        /// <summary>
        /// Caches the outcome of resolution, including the failure reason; on failure
        /// ApplyDatabaseService receives null, so RowUpdate loses its service too.
        /// </summary>
        internal void RefreshResolvedDatabaseService() {
            if (TryResolveDatabaseService(out var databaseSv, out var message)) {
                ActiveDatabaseSv = databaseSv;
                ActiveDatabaseServiceError = "";
                ApplyDatabaseService(databaseSv);
                return;
            }

            ActiveDatabaseSv = null;
            ActiveDatabaseServiceError = message;
            ApplyDatabaseService(null);
        }

        /// <summary>
        /// Returns the cached service if there is one. Resolution walks connectors, which are UI
        /// objects, so it is retried only on the UI thread; other threads get the last stored
        /// error.
        /// </summary>
        internal bool TryGetActiveDatabaseService(out DatabaseService databaseSv, out string message) {
            if (ActiveDatabaseSv != null) {
                databaseSv = ActiveDatabaseSv;
                message = "";
                return true;
            }

            if (Dispatcher.CheckAccess()) {
                RefreshResolvedDatabaseService();
                if (ActiveDatabaseSv != null) {
                    databaseSv = ActiveDatabaseSv;
                    message = "";
                    return true;
                }
            }

            databaseSv = null;
            message = string.IsNullOrWhiteSpace(ActiveDatabaseServiceError)
                ? "Connection card is not ready."
                : ActiveDatabaseServiceError;
            return false;
        }

        /// <summary>
        /// Gives equal strings while the same window mode, connection and database are in effect,
        /// so callers can compare two results to spot a switch. A missing connection leaves those
        /// parts empty.
        /// </summary>
        internal string ActiveDatabaseServiceFingerprint() {
            var databaseSv = ActiveDatabaseSv ?? DatabaseSv;
            return databaseSv.connection?.WindowMode + ":" + databaseSv.connection?.ID + ":" + databaseSv.DatabaseName;
        }

        /// <summary>
        /// An override that does not call the base leaves RowUpdate on the previous service.
        /// </summary>
        protected virtual void ApplyDatabaseService(DatabaseService databaseSv) {
            RowUpdate.DatabaseSv = databaseSv;
        }

        internal virtual void PrepareForRemoval() {
        }

        /// <summary>
        /// Ends a run that cannot reach a database. It marshals to the UI thread and does nothing
        /// once the dispatcher is shutting down. Invoke errors from shutdown races are swallowed.
        /// </summary>
        protected void FailRefreshForDatabaseService(string message) {
            // reports the problem instead of leaving the card on the loading status
            void ShowFailure() {
                Setting.IsRefreshing = false;
                Setting.TickTackCounter = 0;
                UpdateMessage(message, true);
                // NoteFailure runs before UpdateStatus("Error") so that LogStatus picks up the
                // message instead of the bare label.
                NoteFailure(message);
                UpdateStatus("Error");
            }

            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) {
                return;
            }
            if (Dispatcher.CheckAccess()) {
                ShowFailure();
                return;
            }

            try {
                Dispatcher.Invoke((Action)ShowFailure);
            } catch (TaskCanceledException) {
            } catch (InvalidOperationException) {
            }
        }

        /// <summary>
        /// A saved result-set choice applies only while it is positive and was made for the current
        /// query: index 2 saved for query Q falls back to 0 once the query changes.
        /// </summary>
        protected int ActiveResultSetIndex =>
            ResultSetIndex <= 0 || !MetricsResultSet.IsSameQuery(ResultSetQuery, Setting.Query) ? 0 : ResultSetIndex;

        protected int ResultSetIndex;
        protected string ResultSetQuery = "";
        internal event EventHandler ResultSetSelectionCleared;
        /// <summary>
        /// Lets listeners, such as a result-set picker, reset themselves when the selection is
        /// dropped.
        /// </summary>
        protected void OnResultSetSelectionCleared() {
            ResultSetSelectionCleared?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Runs a query through the active service's queue; without a usable service, the card
        /// shows the failure instead of staying on the loading status.
        /// </summary>
        public void Execute(string query) {
            if (!TryGetActiveDatabaseService(out var databaseSv, out var message) || databaseSv == null) {
                FailRefreshForDatabaseService(message);
                return;
            }
            // Each call gets a new tag, so when two runs are queued only the later one's result is
            // noted and appended.
            var responseUUID = Guid.NewGuid().ToString().ToUpper();
            ResponseUUID = responseUUID;
            // captured on the UI thread so a queued run uses the choice in effect when it
            // was queued, not whatever the picker selects by the time it executes
            var resultSetIndex = ActiveResultSetIndex;
            // Timestamped before queuing so Log can report the full wait, including time spent in
            // the queue.
            MarkRunStarted();
            databaseSv.Queue.Enqueue(() => {
                var r = databaseSv.ExecuteQuery(new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command) {
                    ResultSetIndex = resultSetIndex
                });
                if (responseUUID != ResponseUUID) {
                    return;
                }
                NoteResult(r, query);
                AppendData(r);
            });
        }

        /// <summary>
        /// Called from inside the queued work with the latest result; the base draws nothing.
        /// </summary>
        public virtual void AppendData(QueryResultInterface res) {
        }

        /// <summary>
        /// Raised once per Log call, always on the UI thread.
        /// </summary>
        internal event Action<MetricsObjectView, Board.MetricsBoardRunLog.Entry> RunLogged;

        internal bool HasLogged => LoggedAt != null;

        // ran (or tried to) since its last answer
        internal bool HasPendingRun(bool boardPaused) {
            // A started run stays pending until something is logged after its start time.
            if (RunStartedAt is DateTime started) {
                return (LoggedAt ?? DateTime.MinValue) < started;
            }
            // Before any run has started, a tick-driven, unpaused card with a query that has never
            // logged is also counted as pending.
            return LoggedAt == null &&
                   Setting.EventType == MetricsEventType.Tick &&
                   !Setting.StopRefresh &&
                   !boardPaused &&
                   HasQuery;
        }

        /// <summary>
        /// Builds the full object data on every read and is true only when a subclass stores a
        /// non-blank "query" string.
        /// </summary>
        internal bool HasQuery =>
            GetObjectData().TryGetValue("query", out var value) && !string.IsNullOrWhiteSpace(value as string);

        // records when the run started, on the UI thread
        internal void MarkRunStarted() {
            // Off the UI thread the call is re-posted asynchronously, so the recorded time can be
            // slightly later than the call.
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(MarkRunStarted);
                return;
            }
            RunStartedAt = DateTime.Now;
        }

        private DateTime? RunStartedAt;
        private DateTime? LoggedAt;

        // the card's one outcome for the run, taken over by its status: the result on
        // success, the reason on failure
        private sealed class RunResult {
            public string Query = "";
            public int? Rows;
            public List<string> Columns = [];
            public string Message = "";
        }

        /// <summary>
        /// Volatile because queued work writes it and the UI thread reads and clears it.
        /// </summary>
        private volatile RunResult NotedResult;

        /// <summary>
        /// A null or unsuccessful result keeps only its message, leaving Rows null; a success
        /// records the row count and column names.
        /// </summary>
        internal void NoteResult(QueryResultInterface result, string query) {
            NotedResult = result == null || result.Status != QueryStatus.Success
                ? new RunResult { Query = query, Message = result?.Message ?? "" }
                : new RunResult {
                    Query = query,
                    Rows = result.Rows.Count,
                    Columns = result.Columns.Select(column => column.Name).ToList()
                };
        }

        /// <summary>
        /// Failures recorded this way carry no query text.
        /// </summary>
        internal void NoteFailure(string message) {
            NotedResult = new RunResult {
                Message = message
            };
        }

        /// <summary>
        /// Maps a status label to a log outcome: only "Error" and "Cancelled" are treated as
        /// failures, and every other label counts as success.
        /// </summary>
        private void LogStatus(string label) {
            // intermediate states are no outcome, and editing has its own status
            if (string.IsNullOrEmpty(label) ||
                label == Localizer.Localized("Loading_dots") ||
                label == Localizer.Localized("Cant_edit_this_row")) {
                return;
            }
            var status = label == "Error"
                ? Board.MetricsBoardRunLog.Status.Error
                : label == "Cancelled"
                    ? Board.MetricsBoardRunLog.Status.Cancelled
                    : Board.MetricsBoardRunLog.Status.Ok;
            // Taking and clearing the noted result means each outcome is logged once; a second
            // status without a new note logs with an empty message.
            var noted = NotedResult;
            NotedResult = null;
            var message = noted?.Message ?? "";
            // Failures with no message of their own fall back to the label text.
            if (message.Length == 0 && status != Board.MetricsBoardRunLog.Status.Ok) {
                message = label;
            }
            Log(status, message, noted?.Query ?? "", noted?.Rows, noted?.Columns ?? []);
        }

        /// <summary>
        /// Re-posts itself to the UI thread with the same arguments, because it reads the card's
        /// data and timestamps.
        /// </summary>
        internal void Log(Board.MetricsBoardRunLog.Status status, string message, string query, int? rows, List<string> columns) {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(() => Log(status, message, query, rows, columns));
                return;
            }
            var data = GetObjectData();
            // The card type comes from the subclass's object data, or "" when none is given.
            var type = data.TryGetValue("type", out var typePlain) ? typePlain as string ?? "" : "";
            if (status == Board.MetricsBoardRunLog.Status.Ok) {
                // columns the card draws from yet the result lacks draw nothing, which
                // reads as a working card holding no data
                var warning = ResultWarning(data, type, columns);
                if (warning.Length > 0) {
                    status = Board.MetricsBoardRunLog.Status.Warning;
                    message = warning;
                }
                // a result without rows shows nothing, except on a dropdown
                else if (rows == 0 && message.Length == 0 && type != "dropdown") {
                    message = "No rows: the item shows no data.";
                }
            }
            var answered = DateTime.Now;
            int? milliseconds = null;
            // A duration is reported only for the first log after a run started; a second log for
            // the same run gets null.
            if (RunStartedAt is DateTime started && (LoggedAt ?? DateTime.MinValue) < started) {
                // the run was sent out, this is its answer
                milliseconds = (int)(answered - started).TotalMilliseconds;
            }
            // Updating LoggedAt closes the pending run for HasPendingRun.
            LoggedAt = answered;
            RunLogged?.Invoke(this, new Board.MetricsBoardRunLog.Entry {
                Item = ID,
                Type = type,
                Status = status,
                Message = message,
                Rows = rows,
                Columns = columns,
                Query = query,
                Milliseconds = milliseconds,
                Time = answered
            });
        }

        // the column names a type draws from; ResultWarning checks them against the
        // result. A chart's are a list, the rest are the one named by a single key
        private static string ResultWarning(Dictionary<string, object> data, string type, List<string> columns) {
            // Any non-string sequence is accepted as y_axis; each item becomes text, and null
            // items become "".
            var yAxisNames = data.TryGetValue("y_axis", out var yAxisPlain) && yAxisPlain is System.Collections.IEnumerable yAxis and not string
                ? yAxis.Cast<object>().Select(value => value?.ToString() ?? "").ToList()
                : new List<string>();
            if (type is "bar_chart" or "line_chart" or "pie_chart") {
                if (yAxisNames.Count == 0) {
                    return "y_axis is empty: the chart has no column to draw.";
                }
            }
            if (columns.Count > 0) {
                // Only keys holding strings take part, and empty names are skipped.
                var missing = new[] { "x_axis", "score", "detail", "title_key", "value_key" }
                    .Select(key => data.TryGetValue(key, out var value) ? value as string : null)
                    .Where(value => value != null)
                    .Concat(yAxisNames)
                    .Where(name => name.Length > 0 && !columns.Contains(name))
                    .ToList();
                if (missing.Count > 0) {
                    return $"Not columns of the result: {string.Join(", ", missing)}. The result has {string.Join(", ", columns)}.";
                }
            }
            return "";
        }

        // refreshes the card at once unless a refresh is already underway
        internal void RefreshNow() {
            if (Setting.IsRefreshing) {
                return;
            }
            UpdateStatus(Localizer.Localized("Loading_dots"));
            BeforeRefresh();
            Setting.IsRefreshing = true;
            Task.Run(() => {
                RefreshAsync();
                Setting.TickTackCounter = 0;
            });
        }
    }
}
