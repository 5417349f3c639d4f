/*
 * A WPF Canvas that hosts FlowCanvasItem children and the Connection elements between their
 * connectors, and handles selection, deletion, the dotted grid, grid snapping and fitting the
 * canvas around its items. Selection state is kept in two places, the SelectedItems list and each
 * ISelectable's IsSelected flag; the selection and removal methods update both and usually raise
 * SelectionChanged, while DeleteItem and ConnectionsChanged report removed items and connection
 * edits. Changes to items and connections call ScheduleRoute, which batches them into one deferred
 * call to the host-supplied RelationshipRouter. Scrolling uses the nearest ancestor ScrollViewer,
 * and fitting also needs an ancestor Grid named CanvasContainer; without these, camera adjustment
 * and fitting do nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Xml;
using MelsaVel.Source.Utils;

namespace RalraRa
{
    public class FlowCanvas: Canvas
    {
        /// <summary>
        /// Signature for the host's check on a proposed connection: it returns false to refuse and
        /// fills message with the reason, which can then be passed to RejectConnectionCreation.
        /// </summary>
        public delegate bool FlowCanvasConnectionValidator(Connector source, Connector sink, out string message);

        public delegate void FlowCanvasDeleteItem(FlowCanvasItem item);
        public delegate void FlowCanvasSelectionChanged(List<ISelectable> selectables);

        public event FlowCanvasSelectionChanged SelectionChanged;
        public event FlowCanvasDeleteItem DeleteItem;

        public Vector ContentOffset { get; private set; } = new Vector(0, 0);
        public string BoardID { get; set; } = "";

        public FlowCanvasConnectionValidator ValidateConnectionCreation { get; set; }
        public Action<string> ConnectionCreationRejected { get; set; }

        /// <summary>
        /// With no validator set, the null-conditional falls through to true, so every connection
        /// is allowed and message stays empty.
        /// </summary>
        internal bool CanCreateConnection(Connector source, Connector sink, out string message)
        {
            message = "";
            return ValidateConnectionCreation?.Invoke(source, sink, out message) ?? true;
        }

        internal void RejectConnectionCreation(string message)
        {
            ConnectionCreationRejected?.Invoke(message);
        }

        public event EventHandler ConnectionsChanged;

        /// <summary>
        /// ConnectionsChanged passes the connection itself as the sender, both here and on removal,
        /// so handlers can tell which link changed.
        /// </summary>
        public void AddConnection(Connection connection)
        {
            Children.Add(connection);
            ConnectionsChanged?.Invoke(connection, EventArgs.Empty);
            ScheduleRoute();
        }

        /// <summary>
        /// Each step tolerates a connection that is already gone: the Contains check skips a
        /// missing child, and List.Remove does nothing when the connection isn't selected. Even
        /// then the event and a reroute still follow.
        /// </summary>
        void RemoveConnection(Connection connection)
        {
            if (connection == null) return;
            // Runs the connection's own unload handler directly with null arguments, before the
            // connection leaves the tree.
            connection.Connection_Unloaded(null, null);
            if (this.Children.Contains(connection))
                this.Children.Remove(connection);
            SelectedItems.Remove(connection);
            ConnectionsChanged?.Invoke(connection, EventArgs.Empty);
            ScheduleRoute();
        }

        public Action RelationshipRouter { get; set; }
        public Func<FlowCanvasItem, FlowCanvasItem, List<Point>> RelationshipPreview { get; set; }
        public bool RoutesRelationships => RelationshipRouter != null;
        bool isRouteScheduled;

        /// <summary>
        /// Coalesces requests: the first call queues one dispatcher callback at Loaded priority,
        /// which runs after layout, and later calls return early while it is pending. For example,
        /// three AddConnection calls in one handler produce a single router run. The flag is
        /// cleared before the router runs, so the router can schedule a new pass itself.
        /// </summary>
        public void ScheduleRoute()
        {
            if (RelationshipRouter == null || isRouteScheduled) return;
            isRouteScheduled = true;

            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                isRouteScheduled = false;
                RelationshipRouter?.Invoke();
            }));
        }

        bool isLocked, isBoardStopRefresh;

        public bool KeepsObjectPositions { get; set; }
        public Func<Size, Point?> NewItemPlacement { get; set; }
        /// <summary>
        /// Setting this pushes the same value to every current FlowCanvasItem child. Locking also
        /// clears the selection, and most input and selection methods check the flag and return
        /// early while it is set.
        /// </summary>
        public bool IsLocked {
            get { return isLocked; }
            set
            {
                isLocked = value;
                foreach (var child in Children)
                {
                    if (child is FlowCanvasItem item)
                        item.IsLocked = value;
                }
                if (value)
                    DeselectAll();
            }
        }

        /// <summary>
        /// Only forwards the flag to current FlowCanvasItem children; the canvas itself does not
        /// read it anywhere else.
        /// </summary>
        public bool IsBoardStopRefresh {
            get { return isBoardStopRefresh;}
            set
            {
                isBoardStopRefresh = value;
                foreach (var child in Children)
                {
                    if (child is FlowCanvasItem item)
                        item.IsBoardStopRefresh = value;
                }
            }
        }

        public event EventHandler MouseRightClicked;

        Point? rubberbandSelectionStartPoint = null;
        List<ISelectable> selectedItems;
        /// <summary>
        /// Created lazily, so the getter never returns null, even after the setter has been given
        /// null.
        /// </summary>
        public List<ISelectable> SelectedItems {
            get {
                if (selectedItems == null)
                    selectedItems = new List<ISelectable>();
                return selectedItems;
            }
            set
            {
                selectedItems = value;
            }
        }

        /// <summary>
        /// Grid spacing in device-independent pixels. It sets the dot spacing, the snap step, and
        /// the padding that camera adjustment and SizeToFit use.
        /// </summary>
        public int PixelUnit { get; private set; } = 30;
        public double Radius { get; private set; }  = 0.75;

        bool isGridShowed = true;
        public bool IsShowGrid {
            get { return isGridShowed;  }
            set
            {
                isGridShowed = value;
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Reaches connections only through the connectors of FlowCanvasItem children. A connection
        /// attached at both ends is set twice with the same value.
        /// </summary>
        public bool IsShowConnections
        {
            get { return isConnectionsShowed; }
            set
            {
                isConnectionsShowed = value;
                foreach (var child in Children)
                {
                    if (child is FlowCanvasItem item)
                    {
                        foreach (Connector connector in item.SourceConnectors)
                            foreach (Connection connection in connector.Connections)
                                connection.IsShowConnections = value;
                        foreach (Connector connector in item.SinkConnectors)
                            foreach (Connection connection in connector.Connections)
                                connection.IsShowConnections = value;
                    }
                }
                InvalidateVisual();
            }
        }
        bool isConnectionsShowed = true;
        /// <summary>
        /// The scroll handler can only be attached after load, because the ancestor ScrollViewer is
        /// found by walking the visual tree, and that tree isn't built before then.
        /// </summary>
        public FlowCanvas() {
            Loaded += (object o, RoutedEventArgs e) => {
                ScrollViewer scrollViewer = ViewUtils.VisualUpwardSearch<ScrollViewer>(this);

                if (scrollViewer == null) return;
                scrollViewer.ScrollChanged += ScrollViewDidScroll;

            };
        }

        protected override void OnMouseDown(MouseButtonEventArgs e) {
            base.OnMouseDown(e);
            // Only clicks on the empty canvas itself are handled; clicks on items or connections
            // have a different Source and pass through.
            if (e.Source != this) return;
            if (IsLocked) return;
            if (e.LeftButton == MouseButtonState.Pressed) {
                // Records where a left-button drag began and clears the current selection.
                rubberbandSelectionStartPoint = e.GetPosition(this);
                DeselectAll();
                e.Handled = true;
            } else if (e.RightButton == MouseButtonState.Pressed) {
                MouseRightClicked?.Invoke(this, e);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (IsLocked) return;
            // When the left button is released during a move, the recorded drag start is dropped.
            // While the canvas is unlocked, every move is marked handled.
            if (e.LeftButton != MouseButtonState.Pressed)
                rubberbandSelectionStartPoint = null;
            e.Handled = true;
        }

        protected override void OnDrop(DragEventArgs e) {
            base.OnDrop(e);
            if (IsLocked) return;
            // Only DragObject payloads whose Xaml parses as markup with a root element create an
            // item. Other non-empty payloads are still marked handled.
            var data = e.Data.GetData(typeof(DragObject)) as DragObject;
            if (data != null && !string.IsNullOrEmpty(data.Xaml)) {
                if (IsXamlMarkup(data.Xaml)) {
                    var item = new FlowCanvasItem();
                    // The new item shows a fixed green rectangle, not the dropped Xaml. Hit
                    // testing is off on the rectangle, so mouse input reaches the item instead.
                    item.Content = new Rectangle { Width = 100, Height = 200, Fill = Brushes.Green, IsHitTestVisible = false };
                    var dropPosition = e.GetPosition(this);
                    if (data.DesiredSize.HasValue) {
                        var size = data.DesiredSize.Value;
                        item.Width = size.Width;
                        item.Height = size.Height;

                        // With a desired size, the item is centred on the drop point and clamped
                        // to the canvas origin. For example, a 100x200 item dropped at (40, 300)
                        // goes to left max(0, -10) = 0 and top 200.
                        SetLeft(item, Math.Max(0, dropPosition.X - item.Width / 2));
                        SetTop(item, Math.Max(0, dropPosition.Y - item.Height / 2));
                    } else {
                        SetLeft(item, Math.Max(0, dropPosition.X));
                        SetTop(item, Math.Max(0, dropPosition.Y));
                    }
                    Children.Add(item);
                    Select(item);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// Returns true only when the first content node is an element. The whole string is read,
        /// so malformed XML returns false.
        /// </summary>
        private static bool IsXamlMarkup(string xaml) {
            try {
                using (var reader = XmlReader.Create(new System.IO.StringReader(xaml))) {
                    bool hasRoot = reader.MoveToContent() == XmlNodeType.Element;
                    while (reader.Read()) { }
                    return hasRoot;
                }
            } catch (XmlException) {
                return false;
            }
        }

        /// <summary>
        /// The desired size is the bottom-right corner of the furthest child, found as the largest
        /// position plus desired size, so an enclosing ScrollViewer can scroll to every child. A
        /// child with no Left or Top counts as being at 0.
        /// </summary>
        protected override Size MeasureOverride(Size constraint) {
            var size = new Size();
            foreach (UIElement child in InternalChildren) {
                double left = GetLeft(child);
                double top = GetTop(child);
                left = double.IsNaN(left) ? 0 : left;
                top = double.IsNaN(top) ? 0 : top;

                child.Measure(constraint);

                Size desiredSize = child.DesiredSize;
                if (!double.IsNaN(desiredSize.Width) && !double.IsNaN(desiredSize.Height)) {
                    size.Width = Math.Max(size.Width, left + desiredSize.Width);
                    size.Height = Math.Max(size.Height, top + desiredSize.Height);
                }
            }

            // add margin
            size.Width += 10;
            // The fixed 10-pixel margin is added even when there are no children, which gives a
            // 10x10 result.
            size.Height += 10;
            return size;
        }

        /// <summary>
        /// A NewItemPlacement hook decides the position when it returns a point, clamped to
        /// non-negative values. Otherwise the item is centred in the canvas's current size and
        /// snapped to the grid. For example, ActualWidth 900 with item width 200 gives 350, which
        /// snaps to 360.
        /// </summary>
        public void AddObject(FlowCanvasItem item, bool showEditor) {
            var placementHook = NewItemPlacement?.Invoke(new Size(item.Width, item.Height));
            if (placementHook.HasValue) {
                var point = placementHook.Value;
                SetLeft(item, Math.Max(point.X, 0));
                SetTop(item, Math.Max(point.Y, 0));
            } else {
                SetLeft(item, Math.Max(AutoSnapHorizontal((ActualWidth / 2) - (item.Width / 2)), 0));
                SetTop(item, Math.Max(AutoSnapVertical((ActualHeight / 2) - (item.Height / 2)), 0));
            }
            Children.Add(item);
            // The item is added and routed even when the canvas is locked; only the selection
            // below depends on IsLocked and showEditor.
            ScheduleRoute();

            if (IsLocked) return;
            if (!showEditor) return;
            Select(item);

        }

        /// <summary>
        /// The grid is drawn before the base Panel rendering in the same drawing context.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext) {
            if (isGridShowed) {
                DrawBackground(drawingContext, PixelUnit, PixelUnit, Radius);
            }
            base.OnRender(drawingContext);
        }

        /// <summary>
        /// Draws one gray dot at every multiple of the padding, starting at (0, 0). The actual size
        /// is truncated to int, so there are no dots beyond the rendered area.
        /// </summary>
        private void DrawBackground(DrawingContext drawingContext, int xPadding, int yPadding, double radius) {
            int height = (int)ActualHeight;
            int width = (int)ActualWidth;

            for (var y = 0; y < height; y += yPadding) {
                for (var x = 0; x < width; x += xPadding) {
                    drawingContext.DrawEllipse(Brushes.Gray, null, new Point(x, y), radius, radius);
                }
            }
        }

        /// <summary>
        /// Rounds to the nearest multiple of PixelUnit after truncating to an int, and an exact
        /// half rounds down. For example, with 30: 47 has remainder 17, which is above 15, so the
        /// result is 60, while 45 gives 30. A negative input has a negative remainder, so it never
        /// rounds up: -40 gives -30 and -20 gives 0.
        /// </summary>
        public double AutoSnapHorizontal(double value) {

            var unit = PixelUnit;

            int roundValue = (int)value;
            int surplus = roundValue % unit;
            roundValue -= surplus;

            if (surplus > unit / 2)
                roundValue += unit;

            return roundValue;
        }

        /// <summary>
        /// Same rounding as AutoSnapHorizontal, for the vertical axis.
        /// </summary>
        public double AutoSnapVertical(double value) {

            var unit = PixelUnit;

            int roundValue = (int)value;
            int surplus = roundValue % unit;
            roundValue -= surplus;

            if (surplus > unit / 2)
                roundValue += unit;

            return roundValue;
        }
        /// <summary>
        /// Snaps each coordinate on its own with the same truncate-and-round rule as
        /// AutoSnapHorizontal.
        /// </summary>
        public Point AutoSnapPoint(Point point) {

            var unit = PixelUnit;

            int roundXValue = (int)point.X;
            int roundYValue = (int)point.Y;
            int xSurplus = roundXValue % unit;
            int ySurplus = roundYValue % unit;
            roundXValue -= xSurplus;
            roundYValue -= ySurplus;

            if (xSurplus > unit / 2)
                roundXValue += unit;

            if (ySurplus > unit / 2)
                roundYValue += unit;

            return new Point(roundXValue, roundYValue);
        }

        /// <summary>
        /// SelectionChanged receives the now-empty list, not a copy.
        /// </summary>
        public void DeselectAll() {
            foreach (var item in SelectedItems)
                item.IsSelected = false;
            SelectedItems.Clear();
            SelectionChanged?.Invoke(SelectedItems);
        }

        /// <summary>
        /// Selects every ISelectable child, which includes connections. When locked, the old
        /// selection is cleared but no event is raised.
        /// </summary>
        public void SelectAll() {
            foreach (var item in SelectedItems)
                item.IsSelected = false;
            SelectedItems.Clear();
            if (IsLocked) return;
            foreach (var child in Children) {
                var item = child as ISelectable;
                if (item == null) continue;
                item.IsSelected = true;
                SelectedItems.Add(item);
            }
            SelectionChanged?.Invoke(SelectedItems);
        }

        /// <summary>
        /// Loops over a snapshot, because RemoveConnection and the removals below change
        /// SelectedItems during the loop.
        /// </summary>
        public void RemoveCurrentSelection() {
            if (SelectedItems.Count == 0) return;

            foreach (var selectedItem in SelectedItems.ToList()) {
                // A selected connection is removed through RemoveConnection, which raises
                // ConnectionsChanged and queues a reroute.
                if (selectedItem is Connection connection) {
                    RemoveConnection(connection);
                } else {
                    if (selectedItem is UIElement element && this.Children.Contains(element)) {
                        this.Children.Remove(element);
                        SelectedItems.Remove(element as ISelectable);
                    }
                    // Deleting an item also removes every connection on its connectors. Each
                    // connection list is copied first so the loop doesn't depend on whether
                    // removal edits it. DeleteItem is raised once per deleted item.
                    if (selectedItem is FlowCanvasItem item) {
                        foreach (var connector in item.SourceConnectors)
                            foreach (Connection c in connector.Connections.ToList())
                                RemoveConnection(c);
                        foreach (var connector in item.SinkConnectors)
                            foreach (Connection c in connector.Connections.ToList())
                                RemoveConnection(c);

                        DeleteItem?.Invoke(item);
                    }
                }
            }

            SelectionChanged?.Invoke(SelectedItems);
            ScheduleRoute();
        }

        /// <summary>
        /// Collects the connections first so SelectedItems isn't enumerated while RemoveConnection
        /// edits it. No SelectionChanged is raised here; each removal raises ConnectionsChanged.
        /// </summary>
        public void RemoveSelectedConnections()
        {
            if (SelectedItems.Count == 0) return;

            var selectedConnections = new List<Connection>();
            foreach (var selectedItem in SelectedItems)
            {
                if (selectedItem is Connection connection)
                    selectedConnections.Add(connection);
            }
            if (selectedConnections.Count == 0) return;

            foreach (var connection in selectedConnections)
                RemoveConnection(connection);
        }

        /// <summary>
        /// Works like deleting a selected item. DeleteItem and SelectionChanged are raised even
        /// when the item was not a child.
        /// </summary>
        public void RemoveItem(FlowCanvasItem item)
        {
            if (item == null) return;

            foreach (var connector in item.SourceConnectors)
                foreach (Connection connection in connector.Connections.ToList())
                    RemoveConnection(connection);

            foreach (var connector in item.SinkConnectors)
                foreach (Connection connection in connector.Connections.ToList())
                    RemoveConnection(connection);

            if (Children.Contains(item))
            {
                Children.Remove(item);
                SelectedItems.Remove(item);
            }

            DeleteItem?.Invoke(item);
            SelectionChanged?.Invoke(SelectedItems);
            ScheduleRoute();
        }


        /// <summary>
        /// Replaces the selection with a single element. An element that isn't loaded yet is
        /// selected later by its Loaded handler, and until then the current selection stays as it
        /// is. Setting reverseTrigger to false only suppresses this method's own event; the delayed
        /// path in AddSelectable raises one anyway.
        /// </summary>
        public void Select(ISelectable selectable, bool reverseTrigger = true) {
            if (selectable is FrameworkElement element && !element.IsLoaded) {
                element.Loaded += MakeSelectionWaingForItemLoaded;
                return;
            }
            foreach (var item in SelectedItems)
                item.IsSelected = false;
            SelectedItems.Clear();
            if (IsLocked) return;
            AddSelectable(selectable);

            if (reverseTrigger) SelectionChanged?.Invoke(SelectedItems);

        }

        /// <summary>
        /// When the camera had to scroll, selection waits 23 ms on a background continuation and is
        /// then applied on the UI thread through Dispatcher.Invoke. That delayed step raises its
        /// own SelectionChanged, so a caller's immediate event sees an empty list first.
        /// </summary>
        void AddSelectable(object obj) {
            bool needWaiting = false;
            if (obj is FlowCanvasItem item) {
                needWaiting = AdjustCameraIfNeededToObject(item);
            }

            if (obj is ISelectable selectable) {
                if (needWaiting) {
                    Task.Delay(23).ContinueWith(_ =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            selectable.IsSelected = true;
                            SelectedItems.Add(selectable);
                            SelectionChanged?.Invoke(SelectedItems);
                        });
                    });
                } else {
                    selectable.IsSelected = true;
                    SelectedItems.Add(selectable);
                }
            }
        }

        /// <summary> Returns True if it needs to wait. </summary>
        private bool AdjustCameraIfNeededToObject(FrameworkElement element) {
            double top = GetTop(element);
            double left = GetLeft(element);
            double width = element.ActualWidth;
            double height = element.ActualHeight;

            ScrollViewer scrollViewer = ViewUtils.VisualUpwardSearch<ScrollViewer>(this);
            if (scrollViewer == null) return false;
            var extentWdith = scrollViewer.ExtentWidth;
            var extentHeigth = scrollViewer.ExtentHeight;
            var scrollX = scrollViewer.HorizontalOffset;
            var scrollY = scrollViewer.VerticalOffset;
            bool needToWait = false;
            // ScrollViewDidScroll is detached while the offsets are requested and reattached
            // before returning.
            scrollViewer.ScrollChanged -= ScrollViewDidScroll;
            if ((left + width) > (scrollX + scrollViewer.ActualWidth)) {
                var value = Math.Min(left + width + PixelUnit - scrollViewer.ActualWidth, extentWdith - scrollViewer.ActualWidth);
                scrollViewer.ScrollToHorizontalOffset(value);
                needToWait = true;
            }

            // Checked after the right-edge case against the original offset, so when both apply,
            // this later call decides the final offset.
            if (left < scrollX) {
                var value = Math.Max(left - PixelUnit, 0);
                scrollViewer.ScrollToHorizontalOffset(value);
                needToWait = true;
            }

            if ((top + height) > scrollY + scrollViewer.ActualHeight) {
                var value = Math.Min(top + height + PixelUnit - scrollViewer.ActualHeight, extentHeigth - scrollViewer.ActualHeight);
                scrollViewer.ScrollToVerticalOffset(value);
                needToWait = true;
            }

            if (top < scrollY) {
                var value = Math.Max(top - PixelUnit, 0);
                scrollViewer.ScrollToVerticalOffset(value);
                needToWait = true;
            }
            scrollViewer.ScrollChanged += ScrollViewDidScroll;
            return needToWait;
        }

        /// <summary>
        /// Raises SelectionChanged even when the selectable wasn't in the list.
        /// </summary>
        public void Deselect(ISelectable selectable) {
            selectable.IsSelected = false;
            if (SelectedItems.Contains(selectable))
                SelectedItems.Remove(selectable);
            SelectionChanged?.Invoke(SelectedItems);
        }

        /// <summary>
        /// One-shot Loaded handler used by Select. It clears the selection first, and it only
        /// unsubscribes itself after the lock check, so while the canvas is locked it stays
        /// attached and runs again on the next Loaded.
        /// </summary>
        void MakeSelectionWaingForItemLoaded(object sender, RoutedEventArgs e) {
            foreach (var item in SelectedItems)
                item.IsSelected = false;
            SelectedItems.Clear();
            if (isLocked) return;
            if (!(sender is FrameworkElement)) return;
            (sender as FrameworkElement).Loaded -= MakeSelectionWaingForItemLoaded;
            if (sender is ISelectable) {
                var item = sender as ISelectable;
                AddSelectable(item);
                SelectionChanged?.Invoke(SelectedItems);
            }
        }

        /// <summary>
        /// Calls CloseEditing on each FlowCanvasItem child except the given one; a null except
        /// closes all of them.
        /// </summary>
        public void CloseAllEditings(FlowCanvasItem except = null) {
            foreach (var child in Children) {
                if (child != except) {
                    if (child is FlowCanvasItem item)
                        CloseEditing(item);
                }
            }
        }

        /// <summary>
        /// Only content that implements IFlowCanvasContent takes part; other content is ignored
        /// here and in CloseEditing.
        /// </summary>
        public void ShowEditing(FlowCanvasItem item)
        {
            if (item == null) return;
            if (item.Content is IFlowCanvasContent content)
                content.ShowEditing();
        }

        public void CloseEditing(FlowCanvasItem item) {
            if (item == null) return;
            if (item.Content is IFlowCanvasContent content)
                content.CloseEditing();
        }

        /// <summary>
        /// Linear search that returns the first child whose ID matches exactly, or null.
        /// </summary>
        public FlowCanvasItem FindCanvasItemWith(string id)  {
            foreach (var child in Children) {
                if (child is FlowCanvasItem item)
                    if (item.ID == id) return item;
            }
            return null;
        }

        /// <summary>
        /// Clears the list and children without resetting IsSelected flags or raising any event,
        /// and returns ContentOffset to zero.
        /// </summary>
        public void Cleanup() {
            SelectedItems.Clear();
            Children.Clear();
            ContentOffset = new Vector(0, 0);
        }

        public bool CloseEditingsOnScroll { get; set; } = true;
        /// <summary>
        /// Acts only when the sender is the current nearest ancestor ScrollViewer and an offset
        /// actually moved. Extent-only or viewport-only changes report zero change and are ignored.
        /// </summary>
        void ScrollViewDidScroll(object sender, ScrollChangedEventArgs e) {
            if (!CloseEditingsOnScroll) return;
            ScrollViewer scrollViewer = ViewUtils.VisualUpwardSearch<ScrollViewer>(this);
            if (sender != scrollViewer) return;
            if (e.HorizontalChange == 0 && e.VerticalChange == 0) return;
            CloseAllEditings(null);
        }

        /// <summary>
        /// Fits the canvas to the items' bounding box and then shifts every item so the box is
        /// centred in the CanvasContainer grid. The canvas size is set first, and ScheduleRoute
        /// runs after the items have moved.
        /// </summary>
        public void SizeToFit() {

            var containerGrid = ViewUtils.VisualUpwardSearchStartsWithName<Grid>(this, "CanvasContainer");
            ScrollViewer scrollViewer = ViewUtils.VisualUpwardSearch<ScrollViewer>(this);
            if (containerGrid == null || scrollViewer == null) return;

            //set these to default value
            var unit = PixelUnit;
            // width and height start at the container size and end up as the smallest item left
            // and top, capped at that size, so afterwards they hold the content's top-left corner
            // rather than a size.
            var width = containerGrid.ActualWidth;
            var height = containerGrid.ActualHeight;

            var canvasMaxRight = 0.0;
            var canvasMaxBottom = 0.0;

            foreach (var child in this.Children) {
                if (child is FlowCanvasItem) {
                    var curItem = child as FlowCanvasItem;

                    var curItemLeft = GetLeft(curItem);
                    var curItemTop = GetTop(curItem);
                    var curItemRight = curItemLeft + curItem.GetElementWidth();
                    var curItemBottom = curItemTop + curItem.GetElementHeight();

                    if (canvasMaxBottom < curItemBottom)
                        canvasMaxBottom = curItemBottom;
                    if (height > curItemTop)
                        height = curItemTop;
                    if (canvasMaxRight < curItemRight)
                        canvasMaxRight = curItemRight;
                    if (width > curItemLeft)
                        width = curItemLeft;
                }
            }

            // Despite the names, these are the content span: the furthest right minus the smallest
            // left, and the same vertically.
            var mostLeft = canvasMaxRight - width;
            var mostTop = canvasMaxBottom - height;

            //fit Canvas Size
            if (mostLeft > containerGrid.ActualWidth || mostTop > containerGrid.ActualHeight) {
                // Content larger than the container gets a canvas two grid units bigger than its
                // span, never smaller than the container, with scrollbars shown. For example, a
                // container of 800x600 and a span of 1000x400 give 1060x600.
                var newWidth = Math.Max(mostLeft + unit * 2, containerGrid.ActualWidth);
                var newHeight = Math.Max(mostTop + unit * 2, containerGrid.ActualHeight);

                this.Width = newWidth;
                this.Height = newHeight;

                scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
                scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;

            } else {
                this.Width = containerGrid.ActualWidth;
                this.Height = containerGrid.ActualHeight;

                scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }

            //canvas fit, Then Remeasure canvas item position to make center.
            foreach (var child in this.Children) {
                if (child is FlowCanvasItem) {
                    var curItem = child as FlowCanvasItem;

                    var curItemLeft = GetLeft(curItem);
                    var curItemTop = GetTop(curItem);
                    var curItemRight = curItemLeft + curItem.GetElementWidth();
                    var curItemBottom = curItemTop + curItem.GetElementHeight();

                    if (canvasMaxBottom < curItemBottom)
                        canvasMaxBottom = curItemBottom;
                    if (height > curItemTop)
                        height = curItemTop;
                    if (canvasMaxRight < curItemRight)
                        canvasMaxRight = curItemRight;
                    if (width > curItemLeft)
                        width = curItemLeft;
                }
            }

            // Centres by splitting the total free space equally. For example, in a 600-wide
            // container with items from 100 to 300, the free space is 300 + 100 = 400, the new
            // left is 200, and the shift is +100.
            var restWidth = containerGrid.ActualWidth - canvasMaxRight;
            var mostLeftAfterSubtration = width;
            var centeredLeft = (restWidth + mostLeftAfterSubtration) / 2;

            var xSubtractionValue = centeredLeft - width;

            var restHeight = containerGrid.ActualHeight - canvasMaxBottom;
            var mostCenterAfterSubtraction = height;

            var centeredTop = (mostCenterAfterSubtraction + restHeight) / 2;

            var ySubtractionValue = centeredTop - height;

            // When the content is wider or taller than the container, the shift instead puts the
            // leftmost or topmost edge one grid unit from the origin.
            if (centeredLeft < 0) {
                xSubtractionValue = unit - width;
            }

            if (centeredTop < 0) {
                ySubtractionValue = unit - height;
            }

            // Rounds the shift to whole grid units so items stay on the grid; it rounds up when
            // the content overflows. The rounded shift is added to ContentOffset. For example, a
            // shift of 100 with unit 30 becomes 90.
            if (KeepsObjectPositions) {
                var x = centeredLeft < 0 ? Math.Ceiling(xSubtractionValue / unit) * unit : Math.Round(xSubtractionValue / unit) * unit;
                var y = centeredTop < 0 ? Math.Ceiling(ySubtractionValue / unit) * unit : Math.Round(ySubtractionValue / unit) * unit;

                ContentOffset += new Vector(
                    x,
                    y
                );
                xSubtractionValue = x;
                ySubtractionValue = y;
            }

            foreach (var child in this.Children) {
                if (child is FlowCanvasItem)
                    (child as FlowCanvasItem).ShiftObject(xSubtractionValue, ySubtractionValue);
            }

            ScheduleRoute();
        }

        /// <summary>
        /// Triggers SizeToFit only when some item lies partly outside the container's rectangle,
        /// checking from the first item and stopping at the first one found. Without the container
        /// it does nothing.
        /// </summary>
        public void CheckAndSizeToFitIfNeeded()
        {
            var isOutOfBounds = false;
            var containerGrid = ViewUtils.VisualUpwardSearchStartsWithName<Grid>(this, "CanvasContainer");
            if (containerGrid != null)
            {
                foreach (var child in this.Children)
                {
                    if (child is FlowCanvasItem)
                    {
                        var curItem = child as FlowCanvasItem;
                        var containerRect = new Rect(0, 0, containerGrid.ActualWidth, containerGrid.ActualHeight);
                        var childRect = new Rect(GetLeft(curItem), GetTop(curItem), curItem.ActualWidth, curItem.ActualHeight);

                        if (childRect.X < 0 || childRect.Y < 0 ||
                            (childRect.X + childRect.Width) > containerGrid.ActualWidth ||
                            (childRect.Y + childRect.Height) > containerGrid.ActualHeight)
                        {
                            isOutOfBounds = true;
                            break;
                        }
                    }
                }
            }

            if (isOutOfBounds)
                this.SizeToFit();
        }
    }
}
