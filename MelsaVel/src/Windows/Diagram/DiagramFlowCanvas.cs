/*
 * Hosts diagram items on a zoomable WPF canvas, with a relation layer behind them and a
 * pan-preview layer above them. It handles selection, snapped group dragging and foreign-key link
 * dragging between items, and raises events for these instead of changing the data model.
 * Background dragging pans an attached ScrollViewer, but the scroll is deferred to mouse-up while
 * a snapshot preview is drawn and the items are hidden. Canvas size is recomputed from item
 * positions, route bounds and the viewport. Call AttachViewport before panning can scroll, and
 * call SetRelations to insert the relation layer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalraRa;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Windows.Diagram
{
    /// <summary>
    /// Diagram surface built on FlowCanvas. Items are kept in both Children and an id-keyed
    /// dictionary, and selection is kept in both a private list and the base SelectedItems.
    /// </summary>
    public sealed class DiagramFlowCanvas : FlowCanvas
    {
        /// <summary>
        /// Smallest left/top a dragged item may take, and the origin of the snapping grid.
        /// </summary>
        public const double BoardGap = 30d;
        public const double EdgePadding = 30d;
        /// <summary>
        /// Pan preview bounds grow on each side by the larger of 0.75 × the viewport size and 900 /
        /// zoom. At zoom 1 with a 1000×600 viewport, both axes get 900.
        /// </summary>
        private const double PanPreviewMinimumOverscan = 900d;
        private const double PanPreviewViewportOverscanRatio = 0.75d;

        public event EventHandler<DiagramMoveAction>? MovementCompleted;
        public event EventHandler<DiagramCanvasItem>? ItemClicked;
        public event EventHandler? BackgroundClicked;
        public event EventHandler? BackgroundContextMenuRequested;
        public event EventHandler<DiagramObjectContextMenuRequest>? ItemContextMenuRequested;
        public event EventHandler<DiagramForeignKeyCreateRequestEventArgs>? ForeignKeyCreateRequested;
        public event EventHandler<DiagramRelationPairEventArgs>? RelationPairDetached;

        /// <summary>
        /// Keyed by model id with DiagramIdentity.Comparer; drag origin dictionaries use the same
        /// comparer so their keys line up.
        /// </summary>
        private readonly Dictionary<string, DiagramCanvasItem> _items = new(DiagramIdentity.Comparer);
        private readonly DiagramRelationLayer _relationLayer = new();
        private readonly DiagramPanPreviewLayer _panPreviewLayer = new();
        /// <summary>
        /// Kept here so that removing an item can drop its relations and hand the rest back to the
        /// relation layer.
        /// </summary>
        private readonly List<DiagramRelationModel> _relations = [];
        /// <summary>
        /// Mirrors the base SelectedItems. AddSelection and RemoveSelection update both lists
        /// together.
        /// </summary>
        private readonly List<DiagramCanvasItem> _selectedItems = [];
        /// <summary>
        /// Used as a LayoutTransform, so zoom changes the size the ScrollViewer measures. Width and
        /// Height stay in unscaled canvas units.
        /// </summary>
        private readonly ScaleTransform _zoomTransform = new(1d, 1d);
        private Point? _dragStart;
        private bool _isDragging;
        private DiagramCanvasItem? _interactionItem;
        /// <summary>
        /// Canvas positions of the selected items at drag start, keyed by model id; each move is
        /// computed from these origins plus the total pointer delta.
        /// </summary>
        private Dictionary<string, Point> _dragOrigins = [];
        private ForeignKeyDrag? _foreignKeyDrag;
        /// <summary>
        /// Set only by AttachViewport. Without it, background drags still show the preview but
        /// never scroll.
        /// </summary>
        private ScrollViewer? _panScrollViewer;
        private Point? _panStart;
        /// <summary>
        /// Scroll offsets captured at mouse-down. Pending targets are derived from them on every
        /// move.
        /// </summary>
        private double _panHorizontalOffset;
        private double _panVerticalOffset;
        /// <summary>
        /// Target scroll offsets waiting to be applied on mouse-up; null when no scroll is pending.
        /// </summary>
        private double? _pendingPanHorizontalOffset;
        private double? _pendingPanVerticalOffset;
        private bool _isPanning;
        /// <summary>
        /// While true, every item is Hidden, and items added meanwhile are hidden too.
        /// </summary>
        private bool _isPanRenderingSuspended;

        public DiagramFlowCanvas()
        {
            SetResourceReference(BackgroundProperty, "AppDiagramCanvasBackgroundBrush");
            IsShowGrid = false;
            CloseEditingsOnScroll = false;
            AllowDrop = false;
            ClipToBounds = false;
            LayoutTransform = _zoomTransform;
            // Routes can reach past item bounds, so a route change recomputes the extent.
            _relationLayer.RoutesChanged += (_, _) => UpdateExtent();
            _relationLayer.RelationPairDetached += (_, e) => RelationPairDetached?.Invoke(this, e);
            SizeChanged += (_, _) => UpdateExtent();
        }

        public double Zoom
        {
            get => _zoomTransform.ScaleX;
            private set
            {
                // Clamped to 0.35–2.5. ZoomIn from 2.45 gives 2.55, which is stored as 2.5.
                var zoom = Math.Max(0.35d, Math.Min(2.5d, value));
                _zoomTransform.ScaleX = zoom;
                _zoomTransform.ScaleY = zoom;
                UpdateExtent();
            }
        }

        /// <summary>
        /// Returns a new list on each call, so callers can keep it while items change.
        /// </summary>
        public IReadOnlyList<DiagramCanvasItem> DiagramItems => _items.Values.ToList();

        /// <summary>
        /// Children.Clear also removes the relation and pan-preview layers. They are added back by
        /// EnsureRelationLayer on the next SetRelations and by EnsurePanPreviewLayer when the next
        /// pan begins.
        /// </summary>
        public void ClearDiagram()
        {
            Children.Clear();
            _items.Clear();
            _relationLayer.ClearRoutes();
            _relations.Clear();
            _selectedItems.Clear();
            SelectedItems.Clear();
            _dragStart = null;
            CancelForeignKeyCreation();
            _panStart = null;
            _isPanning = false;
            _panPreviewLayer.Hide();
            // Rendering is restored here in case the diagram is cleared while a pan has it
            // suspended.
            _relationLayer.SetRenderSuspended(false);
            SetPanRenderingSuspended(false);
            CancelPendingPanScroll();
        }

        public void AttachViewport(ScrollViewer scrollViewer)
        {
            _panScrollViewer = scrollViewer;
        }

        /// <summary>
        /// Positions the item from its model and shows it. Relations and the extent are not updated
        /// here.
        /// </summary>
        public void AddDiagramItem(DiagramCanvasItem item)
        {
            _items[item.Model.Id] = item;
            SetLeft(item, item.Model.X);
            SetTop(item, item.Model.Y);
            item.Visibility = _isPanRenderingSuspended ? Visibility.Hidden : Visibility.Visible;
            Children.Add(item);
        }

        /// <summary>
        /// Removes the item and every relation whose source or target matches the id, then rebuilds
        /// the routes and the extent.
        /// </summary>
        public void RemoveDiagramItem(string id)
        {
            if (!_items.TryGetValue(id, out var item))
                return;

            RemoveSelection(item);
            Children.Remove(item);
            _items.Remove(id);
            _relations.RemoveAll(relation => DiagramIdentity.Same(relation.SourceId, id) || DiagramIdentity.Same(relation.TargetId, id));
            _relationLayer.SetRelations(_relations, _items);
            UpdateExtent();
        }

        public void RemoveDiagramItem(DiagramObjectModel model)
        {
            // If the model's Id is not a key, this falls back to the entry holding the same model
            // instance. With no match, FirstOrDefault yields a null key and the method returns.
            var id = _items.ContainsKey(model.Id) ? model.Id : _items.FirstOrDefault(pair => ReferenceEquals(pair.Value.Model, model)).Key;
            if (string.IsNullOrWhiteSpace(id))
                return;

            RemoveDiagramItem(id);
        }

        /// <summary>
        /// Replaces all relations and makes sure the relation layer is in Children before routes
        /// are built.
        /// </summary>
        public void SetRelations(IEnumerable<DiagramRelationModel> relations)
        {
            _relations.Clear();
            _relations.AddRange(relations);
            EnsureRelationLayer();
            _relationLayer.SetRelations(_relations, _items);
        }

        public void SetZoom(double zoom)
        {
            Zoom = zoom;
        }

        /// <summary>
        /// Both step through the clamping setter, so repeated calls stop at 0.35 or 2.5.
        /// </summary>
        public void ZoomIn() => Zoom += 0.1d;

        public void ZoomOut() => Zoom -= 0.1d;

        public void ZoomDefault() => Zoom = 1d;

        public DiagramCanvasItem? FindItem(string id)
        {
            return _items.TryGetValue(id, out var item) ? item : null;
        }

        public void SelectOnly(DiagramCanvasItem item)
        {
            DeselectAllDiagram();
            AddSelection(item);
        }

        public void SelectMany(IEnumerable<DiagramCanvasItem> items)
        {
            DeselectAllDiagram();
            foreach (var item in items)
                AddSelection(item);
        }

        public void DeselectAllDiagram()
        {
            // Iterates over a copy while clearing the selected state on each item.
            foreach (var item in _selectedItems.ToList())
                item.SetSelectedState(false);
            _selectedItems.Clear();
            SelectedItems.Clear();
        }

        /// <summary>
        /// Moves items to the given positions exactly, with no snapping or BoardGap clamp, and
        /// writes them back to the models. Unknown ids are skipped.
        /// </summary>
        public void ApplyMove(Dictionary<string, Point> positions)
        {
            foreach (var pair in positions)
            {
                if (!_items.TryGetValue(pair.Key, out var item))
                    continue;

                SetLeft(item, pair.Value.X);
                SetTop(item, pair.Value.Y);
                item.Model.X = pair.Value.X;
                item.Model.Y = pair.Value.Y;
            }
            UpdateAllRelations();
            UpdateExtent();
        }

        public void UpdateAllRelations()
        {
            _relationLayer.UpdateAll();
        }

        public void UpdateRelationsForItem(DiagramCanvasItem item)
        {
            _relationLayer.UpdateForItem(item);
        }

        public void UpdateRelationsForItems(IEnumerable<DiagramCanvasItem> items)
        {
            _relationLayer.UpdateForItems(items);
        }

        /// <summary>
        /// Size is the largest item right/bottom edge plus EdgePadding, widened by route bounds and
        /// by the viewport divided by zoom so the canvas always fills the view. For example, an
        /// item at left 400 with width 200 gives 630, but a 1200-wide viewport at zoom 0.5 raises
        /// the width to 2400.
        /// </summary>
        public void UpdateExtent()
        {
            var width = EdgePadding;
            var height = EdgePadding;
            foreach (var item in _items.Values)
            {
                var left = GetSafeLeft(item);
                var top = GetSafeTop(item);
                width = Math.Max(width, left + item.Width + EdgePadding);
                height = Math.Max(height, top + item.Height + EdgePadding);
            }

            foreach (var bounds in _relationLayer.RouteBounds)
            {
                if (bounds.IsEmpty)
                    continue;
                width = Math.Max(width, bounds.Right + EdgePadding);
                height = Math.Max(height, bounds.Bottom + EdgePadding);
            }

            if (ViewUtils.VisualUpwardSearch<ScrollViewer>(this) is { } scrollViewer)
            {
                // Guard against dividing by zero; the Zoom setter already keeps the value at 0.35
                // or more.
                var zoom = Math.Max(Zoom, 0.01d);
                width = Math.Max(width, scrollViewer.ViewportWidth / zoom);
                height = Math.Max(height, scrollViewer.ViewportHeight / zoom);
            }

            Width = width;
            Height = height;
            // The relation layer gets the same size so routes can be drawn anywhere on the canvas.
            _relationLayer.Width = width;
            _relationLayer.Height = height;
            InvalidateMeasure();
        }

        /// <summary>
        /// Called on mouse-down over an item. Ctrl or Shift toggles that item's selection and
        /// starts no drag. Otherwise, clicking an unselected item selects only it, while clicking a
        /// selected item keeps the whole selection so it is dragged as a group.
        /// </summary>
        public void BeginItemInteraction(DiagramCanvasItem item, MouseButtonEventArgs e)
        {
            if (IsLocked || e.LeftButton != MouseButtonState.Pressed)
                return;

            if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
            {
                if (_selectedItems.Contains(item)) RemoveSelection(item);
                else AddSelection(item);
                return;
            }

            if (!_selectedItems.Contains(item))
                SelectOnly(item);

            _dragStart = e.GetPosition(this);
            // Records the starting position of every selected item. ContinueItemInteraction moves
            // each one relative to this record, not relative to the last move.
            _dragOrigins = _selectedItems.ToDictionary(i => i.Model.Id, i => new Point(GetSafeLeft(i), GetSafeTop(i)), DiagramIdentity.Comparer);
            _isDragging = false;
            _interactionItem = item;
            // Capture keeps move and up events flowing to the item while the pointer leaves it.
            item.CaptureMouse();
        }

        public void RequestItemContextMenu(DiagramCanvasItem item, DiagramObjectContext context)
        {
            if (IsLocked)
                return;

            // Right-clicking an item makes it the only selected item before the menu request is
            // raised.
            SelectOnly(item);
            ItemContextMenuRequested?.Invoke(this, new DiagramObjectContextMenuRequest
            {
                Item = item,
                Context = context
            });
        }

        /// <summary>
        /// Starts a link drag from the item's handle on the given side, beginning with a
        /// zero-length preview at the handle centre in canvas coordinates. Returns false when
        /// locked or when the left button is not down, so the caller can handle the press itself.
        /// </summary>
        public bool BeginForeignKeyCreation(DiagramCanvasItem sourceItem, DiagramConnectionSide sourceSide, MouseButtonEventArgs e)
        {
            if (IsLocked || e.LeftButton != MouseButtonState.Pressed)
                return false;

            var point = sourceItem.TranslatePoint(sourceItem.ObjectView.ForeignKeyHandleCenter(sourceSide), this);
            _foreignKeyDrag = new ForeignKeyDrag(sourceItem, sourceSide, point);
            sourceItem.ObjectView.SetForeignKeyHandleActive(sourceSide);
            sourceItem.Cursor = System.Windows.Input.Cursors.Cross;
            _relationLayer.ShowForeignKeyPreview(point, point);
            sourceItem.CaptureMouse();
            return true;
        }

        /// <summary>
        /// Returns false only when no link drag is active. A released button or lock cancels the
        /// drag but still reports it handled.
        /// </summary>
        public bool ContinueForeignKeyCreation(MouseEventArgs e)
        {
            if (_foreignKeyDrag == null)
                return false;

            if (e.LeftButton != MouseButtonState.Pressed || IsLocked)
            {
                CancelForeignKeyCreation();
                return true;
            }

            var point = e.GetPosition(this);
            var dragDelta = point - _foreignKeyDrag.StartPoint;
            // The drag counts as real only after a 2-pixel move on either axis; a mere press on
            // the handle never creates a relation.
            if (!_foreignKeyDrag.IsDragging && (Math.Abs(dragDelta.X) >= 2d || Math.Abs(dragDelta.Y) >= 2d))
                _foreignKeyDrag.IsDragging = true;

            // Hit-testing runs on each move. Over a target the preview snaps to its side rect;
            // otherwise it follows the pointer.
            var target = FindForeignKeyTarget(point, _foreignKeyDrag.SourceItem);
            _foreignKeyDrag.TargetItem = target?.Item;
            _foreignKeyDrag.TargetSide = target?.Side;
            if (target != null)
                _relationLayer.ShowForeignKeyPreview(_foreignKeyDrag.StartPoint, target.Rect, target.Side);
            else
                _relationLayer.ShowForeignKeyPreview(_foreignKeyDrag.StartPoint, point);
            _foreignKeyDrag.SourceItem.Cursor = System.Windows.Input.Cursors.Cross;
            return true;
        }

        /// <summary>
        /// A relation is requested only for a real drag that ended on a target side with a
        /// left-button release. In every other case the preview is hidden.
        /// </summary>
        public bool EndForeignKeyCreation(MouseButtonEventArgs e)
        {
            if (_foreignKeyDrag == null)
                return false;

            var drag = _foreignKeyDrag;
            var target = drag.TargetItem;
            var targetSide = drag.TargetSide;
            var shouldCreateRelation = drag.IsDragging && target != null && targetSide.HasValue && e.ChangedButton == MouseButton.Left;
            // When a relation is to be created, the preview is left up and reduced with
            // KeepForeignKeyPreviewPrimaryOnly. HideForeignKeyPreview removes it later.
            ClearForeignKeyDragState(hidePreview: !shouldCreateRelation);

            if (shouldCreateRelation)
            {
                _relationLayer.KeepForeignKeyPreviewPrimaryOnly();
                ForeignKeyCreateRequested?.Invoke(this, new DiagramForeignKeyCreateRequestEventArgs(
                    drag.SourceItem,
                    drag.SourceSide,
                    target!,
                    targetSide!.Value));
            }

            return true;
        }

        public void HideForeignKeyPreview() => _relationLayer.HideForeignKeyPreview();

        /// <summary>
        /// Link drags take priority. Otherwise, returns false when no item press is active, so the
        /// caller can handle the move.
        /// </summary>
        public bool ContinueItemInteraction(MouseEventArgs e)
        {
            if (_foreignKeyDrag != null)
                return ContinueForeignKeyCreation(e);

            if (_dragStart == null || e.LeftButton != MouseButtonState.Pressed || IsLocked)
                return false;

            var point = e.GetPosition(this);
            var delta = point - _dragStart.Value;
            // Under 2 pixels on both axes nothing moves, so a slightly shaky press still ends as a
            // click.
            if (!_isDragging && Math.Abs(delta.X) < 2d && Math.Abs(delta.Y) < 2d)
                return true;

            if (!_isDragging)
            {
                _isDragging = true;
                // All routes are refreshed once when dragging starts; after that only the selected
                // items' routes are updated.
                UpdateAllRelations();
            }

            foreach (var item in _selectedItems)
            {
                if (!_dragOrigins.TryGetValue(item.Model.Id, out var origin))
                    continue;

                // The snap works on the offset from BoardGap and adds BoardGap back, so the grid
                // starts at BoardGap. The result is then kept at BoardGap or more.
                var x = Math.Max(BoardGap, SnapDiagramHorizontal(origin.X + delta.X));
                var y = Math.Max(BoardGap, SnapDiagramVertical(origin.Y + delta.Y));
                SetLeft(item, x);
                SetTop(item, y);
                item.Model.X = x;
                item.Model.Y = y;
            }
            UpdateRelationsForItems(_selectedItems);
            return true;
        }

        /// <summary>
        /// Ends an item press. A drag that really moved something raises MovementCompleted with
        /// before and after positions; a press that never passed the threshold raises ItemClicked.
        /// </summary>
        public bool EndItemInteraction(MouseButtonEventArgs e)
        {
            if (_foreignKeyDrag != null)
                return EndForeignKeyCreation(e);

            if (_dragStart == null)
                return false;

            (System.Windows.Input.Mouse.Captured as UIElement)?.ReleaseMouseCapture();
            if (_isDragging)
            {
                // Before is copied because _dragOrigins is replaced just below.
                var after = _selectedItems.ToDictionary(i => i.Model.Id, i => new Point(GetSafeLeft(i), GetSafeTop(i)), DiagramIdentity.Comparer);
                if (HasMoveDelta(_dragOrigins, after))
                {
                    MovementCompleted?.Invoke(this, new DiagramMoveAction
                    {
                        Before = new Dictionary<string, Point>(_dragOrigins, DiagramIdentity.Comparer),
                        After = after
                    });
                }
            }
            else if (_interactionItem != null)
            {
                ItemClicked?.Invoke(this, _interactionItem);
            }

            _dragStart = null;
            _dragOrigins = [];
            _isDragging = false;
            _interactionItem = null;
            UpdateRelationsForItems(_selectedItems);
            UpdateExtent();
            return true;
        }

        /// <summary>
        /// Handles only presses on the bare canvas. A left press without Ctrl or Shift clears the
        /// selection, and any left press arms a pan.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            if (e.Source != this || IsLocked)
            {
                base.OnMouseDown(e);
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) == 0)
                {
                    DeselectAllDiagram();
                    BackgroundClicked?.Invoke(this, EventArgs.Empty);
                }
                // Pan deltas are measured in the ScrollViewer's space, which matches its offset
                // units. Canvas coordinates are divided by the zoom and would not match.
                var coordinateSpace = (IInputElement?)_panScrollViewer ?? this;
                _panStart = e.GetPosition(coordinateSpace);
                _panHorizontalOffset = _panScrollViewer?.HorizontalOffset ?? 0d;
                _panVerticalOffset = _panScrollViewer?.VerticalOffset ?? 0d;
                _isPanning = false;
                // Clears any scroll left from an earlier pan that was not applied.
                CancelPendingPanScroll();
                _panPreviewLayer.Hide();
                CaptureMouse();
                e.Handled = true;
                return;
            }

            base.OnMouseDown(e);
        }

        /// <summary>
        /// Right-button release on the bare canvas asks for the background menu.
        /// </summary>
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            if (e.Source == this && !IsLocked)
            {
                BackgroundContextMenuRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                return;
            }

            base.OnMouseRightButtonUp(e);
        }

        /// <summary>
        /// Same 2-pixel threshold as item drags. The first real move swaps in the preview, and each
        /// later move updates only the queued offset and the preview shift.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_panStart == null || e.LeftButton != MouseButtonState.Pressed || IsLocked)
            {
                base.OnMouseMove(e);
                return;
            }

            var coordinateSpace = (IInputElement?)_panScrollViewer ?? this;
            var delta = e.GetPosition(coordinateSpace) - _panStart.Value;
            if (!_isPanning && Math.Abs(delta.X) < 2d && Math.Abs(delta.Y) < 2d)
            {
                e.Handled = true;
                return;
            }

            if (!_isPanning)
            {
                _isPanning = true;
                BeginPanRendering();
            }

            if (_panScrollViewer != null)
                QueuePanScroll(delta);

            e.Handled = true;
        }

        /// <summary>
        /// Pending scroll is applied before rendering is restored, so the items come back at the
        /// new offset.
        /// </summary>
        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            if (_panStart == null)
            {
                base.OnMouseUp(e);
                return;
            }

            // _panStart is cleared before ReleaseMouseCapture, so OnLostMouseCapture returns early
            // and does not cancel the scroll just applied.
            _panStart = null;
            ApplyPendingPanScroll();
            _isPanning = false;
            EndPanRendering();
            if (IsMouseCaptured)
                ReleaseMouseCapture();

            e.Handled = true;
        }

        /// <summary>
        /// Capture lost mid-pan discards the queued scroll, so the view stays where it was and the
        /// items are shown again.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            if (_panStart == null)
                return;

            _panStart = null;
            _isPanning = false;
            EndPanRendering();
            CancelPendingPanScroll();
        }

        /// <summary>
        /// Inserted at index 0 with ZIndex 0 and placed at the origin, so routes draw beneath the
        /// items and share their coordinates.
        /// </summary>
        private void EnsureRelationLayer()
        {
            if (Children.Contains(_relationLayer))
                return;

            SetLeft(_relationLayer, 0d);
            SetTop(_relationLayer, 0d);
            Panel.SetZIndex(_relationLayer, 0);
            Children.Insert(0, _relationLayer);
        }

        private void EnsurePanPreviewLayer()
        {
            if (Children.Contains(_panPreviewLayer))
                return;

            // ZIndex 4 keeps the preview above the items and relation layer.
            Panel.SetZIndex(_panPreviewLayer, 4);
            Children.Add(_panPreviewLayer);
        }

        private void CancelForeignKeyCreation()
        {
            if (_foreignKeyDrag == null)
                return;

            ClearForeignKeyDragState();
        }

        /// <summary>
        /// Clears the field first, then resets the handle, cursor and capture on the source item.
        /// Capture is released only if that item still holds it.
        /// </summary>
        private void ClearForeignKeyDragState(bool hidePreview = true)
        {
            var drag = _foreignKeyDrag;
            _foreignKeyDrag = null;

            if (hidePreview)
                _relationLayer.HideForeignKeyPreview();

            if (drag == null)
                return;

            drag.SourceItem.ObjectView.ClearForeignKeyHandleState();
            drag.SourceItem.Cursor = null;
            if (System.Windows.Input.Mouse.Captured == drag.SourceItem)
                drag.SourceItem.ReleaseMouseCapture();
        }

        /// <summary>
        /// Searches children in reverse order so the last-added item under the point wins, skipping
        /// the source. The side is the vertical edge nearer the pointer, with ties going Left. For
        /// a rect at left 100 width 200, a point at x 190 is 90 from the left edge and 110 from the
        /// right edge, so Left is chosen.
        /// </summary>
        private ForeignKeyTarget? FindForeignKeyTarget(Point point, DiagramCanvasItem sourceItem)
        {
            foreach (var item in Children.OfType<DiagramCanvasItem>().Reverse())
            {
                if (ReferenceEquals(item, sourceItem))
                    continue;

                var rect = ItemRect(item);
                if (!rect.Contains(point))
                    continue;

                var leftCenter = new Point(rect.Left, rect.Top + rect.Height / 2d);
                var rightCenter = new Point(rect.Right, rect.Top + rect.Height / 2d);
                var side = Math.Abs(point.X - leftCenter.X) <= Math.Abs(point.X - rightCenter.X)
                    ? DiagramConnectionSide.Left
                    : DiagramConnectionSide.Right;
                return new ForeignKeyTarget(item, side, rect);
            }

            return null;
        }

        private static System.Windows.Rect ItemRect(DiagramCanvasItem item)
        {
            var left = GetSafeLeft(item);
            var top = GetSafeTop(item);
            // ActualWidth is 0 before the item's first layout, so the set Width is used instead.
            var width = item.ActualWidth > 0d ? item.ActualWidth : item.Width;
            var height = item.ActualHeight > 0d ? item.ActualHeight : item.Height;
            return new System.Windows.Rect(left, top, Math.Max(0d, width), Math.Max(0d, height));
        }

        /// <summary>
        /// The preview is placed at its bounds, filled with the items and a route snapshot, and
        /// only then are live routes and items hidden. Panning then moves a single layer.
        /// </summary>
        private void BeginPanRendering()
        {
            EnsurePanPreviewLayer();
            var bounds = GetPanPreviewBounds();
            SetLeft(_panPreviewLayer, bounds.X);
            SetTop(_panPreviewLayer, bounds.Y);
            _panPreviewLayer.Show(bounds, _items.Values, _relationLayer.SnapshotRoutes(bounds));
            _relationLayer.SetRenderSuspended(true);
            SetPanRenderingSuspended(true);
        }

        private void EndPanRendering()
        {
            SetPanRenderingSuspended(false);
            _relationLayer.SetRenderSuspended(false);
            _panPreviewLayer.Hide();
        }

        /// <summary>
        /// Converts the visible viewport into unscaled canvas coordinates and adds overscan.
        /// Offsets 400,300 with a 1000×600 viewport at zoom 2 give (200,150,500,300). Overscan is
        /// max(375,450)=450 and max(225,450)=450, and the inflated rect is then clipped to the
        /// canvas extent.
        /// </summary>
        private Rect GetPanPreviewBounds()
        {
            var zoom = Math.Max(Zoom, 0.01d);
            Rect bounds;
            if (_panScrollViewer != null && _panScrollViewer.ViewportWidth > 0d && _panScrollViewer.ViewportHeight > 0d)
            {
                bounds = new Rect(
                    _panScrollViewer.HorizontalOffset / zoom,
                    _panScrollViewer.VerticalOffset / zoom,
                    _panScrollViewer.ViewportWidth / zoom,
                    _panScrollViewer.ViewportHeight / zoom);
                var overscanX = Math.Max(bounds.Width * PanPreviewViewportOverscanRatio, PanPreviewMinimumOverscan / zoom);
                var overscanY = Math.Max(bounds.Height * PanPreviewViewportOverscanRatio, PanPreviewMinimumOverscan / zoom);
                bounds.Inflate(overscanX, overscanY);
            }
            else
            {
                // With no measured viewport, the preview covers the whole canvas.
                bounds = new Rect(0d, 0d, Math.Max(ActualWidth, Width), Math.Max(ActualHeight, Height));
            }

            var extent = new Rect(0d, 0d, Math.Max(1d, Width), Math.Max(1d, Height));
            bounds.Intersect(extent);
            // If clipping leaves nothing, the whole extent is used.
            return bounds.IsEmpty ? extent : bounds;
        }

        /// <summary>
        /// Target offset is the starting offset minus the pointer delta, so dragging right scrolls
        /// left. It is clamped to the scrollable range. The preview shift is the clamped change, so
        /// it stops at the edges: start offset 100 with delta 150 clamps to 0 and shifts by 100.
        /// </summary>
        private void QueuePanScroll(Vector delta)
        {
            if (_panScrollViewer == null)
                return;

            var horizontal = Clamp(_panHorizontalOffset - delta.X, 0d, Math.Max(0d, _panScrollViewer.ScrollableWidth));
            var vertical = Clamp(_panVerticalOffset - delta.Y, 0d, Math.Max(0d, _panScrollViewer.ScrollableHeight));
            var preview = new Vector(_panHorizontalOffset - horizontal, _panVerticalOffset - vertical);

            _pendingPanHorizontalOffset = horizontal;
            _pendingPanVerticalOffset = vertical;
            _panPreviewLayer.SetPanDelta(preview, Zoom);
        }

        /// <summary>
        /// The scroll is applied only if both targets are queued. The pending values are cleared in
        /// either case.
        /// </summary>
        private void ApplyPendingPanScroll()
        {
            if (_panScrollViewer != null && _pendingPanHorizontalOffset != null && _pendingPanVerticalOffset != null)
            {
                var horizontal = _pendingPanHorizontalOffset.Value;
                var vertical = _pendingPanVerticalOffset.Value;
                ResetPendingPan();
                _panScrollViewer.ScrollToHorizontalOffset(horizontal);
                _panScrollViewer.ScrollToVerticalOffset(vertical);
                return;
            }

            ResetPendingPan();
        }

        private void CancelPendingPanScroll()
        {
            ResetPendingPan();
        }

        private void ResetPendingPan()
        {
            _pendingPanHorizontalOffset = null;
            _pendingPanVerticalOffset = null;
        }

        /// <summary>
        /// Visibility is touched only on a real change.
        /// </summary>
        private void SetPanRenderingSuspended(bool suspended)
        {
            if (_isPanRenderingSuspended == suspended)
                return;

            _isPanRenderingSuspended = suspended;
            foreach (var item in _items.Values)
                item.Visibility = suspended ? Visibility.Hidden : Visibility.Visible;
        }

        /// <summary>
        /// Adds to both selection lists once, even if the item is already selected.
        /// </summary>
        private void AddSelection(DiagramCanvasItem item)
        {
            if (_selectedItems.Contains(item))
                return;
            _selectedItems.Add(item);
            item.SetSelectedState(true);
            if (!SelectedItems.Contains(item))
                SelectedItems.Add(item);
        }

        /// <summary>
        /// Does nothing if the item was not in the private selection.
        /// </summary>
        private void RemoveSelection(DiagramCanvasItem item)
        {
            if (!_selectedItems.Remove(item))
                return;
            item.SetSelectedState(false);
            SelectedItems.Remove(item);
        }

        /// <summary>
        /// Compares only ids present in both maps, with a 0.01 tolerance, so a drag that snaps back
        /// to where it started raises no move.
        /// </summary>
        private static bool HasMoveDelta(Dictionary<string, Point> before, Dictionary<string, Point> after)
        {
            foreach (var pair in before)
            {
                if (!after.TryGetValue(pair.Key, out var current))
                    continue;
                if (Math.Abs(current.X - pair.Value.X) > 0.01d || Math.Abs(current.Y - pair.Value.Y) > 0.01d)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Public so other code can snap positions on the same BoardGap-based grid.
        /// </summary>
        public double SnapDiagramHorizontal(double value)
        {
            return BoardGap + AutoSnapHorizontal(value - BoardGap);
        }

        public double SnapDiagramVertical(double value)
        {
            return BoardGap + AutoSnapVertical(value - BoardGap);
        }

        /// <summary>
        /// An element whose Left was never set reads as NaN and is treated as 0.
        /// </summary>
        private static double GetSafeLeft(UIElement element)
        {
            var value = GetLeft(element);
            return double.IsNaN(value) ? 0d : value;
        }

        private static double GetSafeTop(UIElement element)
        {
            var value = GetTop(element);
            return double.IsNaN(value) ? 0d : value;
        }

        /// <summary>
        /// Returns min whenever value is below it. Callers pass min 0 and max at least 0.
        /// </summary>
        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// State of one link drag, from handle press to release.
        /// </summary>
        private sealed class ForeignKeyDrag
        {
            public ForeignKeyDrag(DiagramCanvasItem sourceItem, DiagramConnectionSide sourceSide, Point startPoint)
            {
                SourceItem = sourceItem;
                SourceSide = sourceSide;
                StartPoint = startPoint;
            }

            public DiagramCanvasItem SourceItem { get; }
            public DiagramConnectionSide SourceSide { get; }
            public Point StartPoint { get; }
            public bool IsDragging { get; set; }
            public DiagramCanvasItem? TargetItem { get; set; }
            public DiagramConnectionSide? TargetSide { get; set; }
        }

        /// <summary>
        /// Result of a target hit-test: the item, the side chosen and its canvas rect.
        /// </summary>
        private sealed class ForeignKeyTarget
        {
            public ForeignKeyTarget(DiagramCanvasItem item, DiagramConnectionSide side, System.Windows.Rect rect)
            {
                Item = item;
                Side = side;
                Rect = rect;
            }

            public DiagramCanvasItem Item { get; }
            public DiagramConnectionSide Side { get; }
            public System.Windows.Rect Rect { get; }
        }
    }
}
