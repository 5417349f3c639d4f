/*
 * Draws the relation lines between diagram items as rounded, right-angled paths with a dot at the
 * source end and an arrowhead at the target end, and lets the user drag individual line segments.
 * Each relation becomes a Route that recomputes its points from the current canvas position, size
 * and column anchor of its two items, then rebuilds its frozen path, marker geometries and padded
 * bounds together. Callers must call SetRelations first and then call the Update methods whenever
 * items move or resize. A left-button press on a segment starts a drag that reshapes the route
 * from a snapshot of its points, and on release an endpoint segment snaps back to its computed
 * shape. When an endpoint segment is pulled far enough, RelationPairDetached is raised. A separate
 * foreign key preview draws one or two faint candidate paths on top of the real routes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelsaVel.Source.Windows.Diagram
{
    /// <summary>
    /// Hit tests only succeed over a route segment, so pointer input elsewhere passes through to
    /// whatever lies beneath the layer.
    /// </summary>
    internal sealed class DiagramRelationLayer : FrameworkElement
    {
        private const double LineThickness = 3;
        private const double CornerRadius = 22;
        /// <summary>
        /// Clearance kept between a route and the item edges it leaves or goes around. It is also
        /// the smallest X or Y a dragged segment may be moved to.
        /// </summary>
        private const double RouteGap = 30;
        private const double CompactCornerRadius = 11;
        /// <summary>
        /// If any turn has an adjacent segment shorter than this, the whole route uses the compact
        /// corner radius instead of the normal one.
        /// </summary>
        private const double NormalCornerMinimumSegment = 44;
        private const double StartDotRadius = 4;
        private const double ArrowLength = 12;
        private const double ArrowWidth = 10;
        /// <summary>
        /// A segment is grabbed when the pointer is within this many units of it, measured across
        /// the segment, or within this many units past its ends along the segment.
        /// </summary>
        private const double RouteHitPadding = 7;
        /// <summary>
        /// Once an endpoint segment has been dragged at least this far across its own direction,
        /// releasing it raises RelationPairDetached.
        /// </summary>
        private const double EndpointDetachThreshold = 10;
        private const double PreviewLineThickness = 3;
        /// <summary>
        /// Routes are kept in the order they were added, which is also their draw order. The
        /// dictionary maps each object id to every route that touches that object, so one item can
        /// be updated without walking all routes.
        /// </summary>
        private readonly List<Route> _routes = new List<Route>();
        private readonly Dictionary<string, List<Route>> _routesByObjectId = new Dictionary<string, List<Route>>(DiagramIdentity.Comparer);
        /// <summary>
        /// Non-null only while a left-button segment drag is in progress and the mouse is captured.
        /// </summary>
        private RouteDrag _activeDrag;
        /// <summary>
        /// Point lists for the foreign key preview. Null means nothing is drawn. The secondary path
        /// is drawn fainter, under the primary one.
        /// </summary>
        private List<Point> _foreignKeyPreviewPrimaryPoints;
        private List<Point> _foreignKeyPreviewSecondaryPoints;
        private bool _isRenderSuspended;

        public event EventHandler RoutesChanged;
        public event EventHandler<DiagramRelationPairEventArgs> RelationPairDetached;

        public DiagramRelationLayer()
        {
            IsHitTestVisible = true;
            SnapsToDevicePixels = true;
        }

        /// <summary>
        /// Padded bounds of every route, inflated to cover rounded corners and the arrowhead.
        /// </summary>
        public IEnumerable<Rect> RouteBounds => _routes.Select(route => route.RouteBounds);

        /// <summary>
        /// Yields only routes whose padded bounds intersect the given rectangle. Evaluation is
        /// lazy, so _routes is read when the result is enumerated, not when this method is called.
        /// </summary>
        public IEnumerable<RouteSnapshot> SnapshotRoutes(Rect bounds)
        {
            foreach (Route route in _routes)
            {
                if (route.RouteBounds.IntersectsWith(bounds))
                    yield return new RouteSnapshot(route.Geometry, route.StartMarkerGeometry, route.EndMarkerGeometry, route.RouteBounds);
            }
        }

        /// <summary>
        /// Hidden rather than Collapsed, so the layer keeps its layout slot while suspended. Any
        /// drag is cancelled so mouse capture is not left held by an invisible element.
        /// </summary>
        public void SetRenderSuspended(bool suspended)
        {
            if (_isRenderSuspended == suspended)
                return;

            _isRenderSuspended = suspended;
            if (suspended)
            {
                CancelRouteDrag();
                Cursor = null;
            }
            Visibility = suspended ? Visibility.Hidden : Visibility.Visible;
        }

        public void ClearRoutes()
        {
            CancelRouteDrag();
            Cursor = null;
            _routes.Clear();
            _routesByObjectId.Clear();
            HideForeignKeyPreview();
            // Clearing routes also ends a render suspension, so the layer is visible again for the
            // next set of relations.
            SetRenderSuspended(false);
            InvalidateVisual();
        }

        /// <summary>
        /// Replaces every route. A relation is skipped when either its source id or its target id
        /// is missing from items. Each route is registered under both ids, so a relation from an
        /// item to itself appears twice in that item's list.
        /// </summary>
        public void SetRelations(IEnumerable<DiagramRelationModel> relations, IReadOnlyDictionary<string, DiagramCanvasItem> items)
        {
            CancelRouteDrag();
            Cursor = null;
            _routes.Clear();
            _routesByObjectId.Clear();
            HideForeignKeyPreview();
            foreach (DiagramRelationModel relation in relations)
            {
                if (!items.TryGetValue(relation.SourceId, out DiagramCanvasItem sourceItem) ||
                    !items.TryGetValue(relation.TargetId, out DiagramCanvasItem targetItem))
                    continue;

                Route route = new Route(relation, sourceItem, targetItem);
                // Update must run before the route is used, because a new Route starts with no
                // points and an empty geometry.
                route.Update();
                _routes.Add(route);
                RegisterRoute(relation.SourceId, route);
                RegisterRoute(relation.TargetId, route);
            }

            InvalidateVisual();
        }

        /// <summary>
        /// Builds an orthogonal preview from start to end. When alternateEnd is given, a second,
        /// fainter candidate path is built from the same start.
        /// </summary>
        public void ShowForeignKeyPreview(Point start, Point end, Point? alternateEnd = null)
        {
            _foreignKeyPreviewPrimaryPoints = BuildPreviewPoints(start, end);
            _foreignKeyPreviewSecondaryPoints = alternateEnd.HasValue
                ? BuildPreviewPoints(start, alternateEnd.Value)
                : null;
            InvalidateVisual();
        }

        /// <summary>
        /// The selected side of the target becomes the primary preview, and the opposite side is
        /// shown faintly as the alternative.
        /// </summary>
        public void ShowForeignKeyPreview(Point start, Rect targetRect, DiagramConnectionSide selectedSide)
        {
            _foreignKeyPreviewPrimaryPoints = BuildTargetPreviewPoints(start, targetRect, selectedSide);
            _foreignKeyPreviewSecondaryPoints = BuildTargetPreviewPoints(start, targetRect, OppositeSide(selectedSide));
            InvalidateVisual();
        }

        public void KeepForeignKeyPreviewPrimaryOnly()
        {
            if (_foreignKeyPreviewSecondaryPoints == null)
                return;

            _foreignKeyPreviewSecondaryPoints = null;
            InvalidateVisual();
        }

        public void HideForeignKeyPreview()
        {
            if (_foreignKeyPreviewPrimaryPoints == null && _foreignKeyPreviewSecondaryPoints == null)
                return;

            _foreignKeyPreviewPrimaryPoints = null;
            _foreignKeyPreviewSecondaryPoints = null;
            InvalidateVisual();
        }

        public void UpdateAll()
        {
            foreach (Route route in _routes)
                route.Update();
            InvalidateVisual();
        }

        /// <summary>
        /// Recomputes only the routes attached to this item's id. A self relation is listed twice
        /// for its item and is therefore rebuilt twice.
        /// </summary>
        public void UpdateForItem(DiagramCanvasItem item)
        {
            if (!_routesByObjectId.TryGetValue(item.Model.Id, out List<Route> routes))
                return;

            foreach (Route route in routes)
                route.Update();
            InvalidateVisual();
        }

        /// <summary>
        /// The HashSet makes sure a route shared by several of the given items, or listed twice for
        /// a self relation, is rebuilt only once. Nothing is invalidated when none of the items has
        /// a route.
        /// </summary>
        public void UpdateForItems(IEnumerable<DiagramCanvasItem> items)
        {
            HashSet<Route> updated = new HashSet<Route>();
            foreach (DiagramCanvasItem item in items)
            {
                if (!_routesByObjectId.TryGetValue(item.Model.Id, out List<Route> routes))
                    continue;

                foreach (Route route in routes)
                {
                    if (!updated.Add(route))
                        continue;
                    route.Update();
                }
            }

            if (updated.Count > 0)
                InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);

            if (_isRenderSuspended)
                return;

            // Falls back to gray when the resource is missing or is not a Brush. The same brush
            // fills the markers and strokes the lines, so they always share one colour.
            Brush baseBrush = TryFindResource("SecondaryTextBrush") as Brush ?? Brushes.Gray;
            Pen pen = new Pen(baseBrush, LineThickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };

            foreach (Route route in _routes)
            {
                // A route with fewer than two points has no figures and is skipped, so no stray
                // dot or arrow is drawn for it.
                if (route.Geometry.Figures.Count == 0)
                    continue;

                drawingContext.DrawGeometry(null, pen, route.Geometry);
                drawingContext.DrawGeometry(baseBrush, null, route.StartMarkerGeometry);
                drawingContext.DrawGeometry(baseBrush, null, route.EndMarkerGeometry);
            }

            // The preview is drawn last, so it appears on top of the existing routes.
            DrawForeignKeyPreview(drawingContext, baseBrush);
        }

        protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        {
            if (_isRenderSuspended || IsInteractionLocked())
                return null;

            // During a drag the whole layer reports a hit, so mouse events keep reaching it even
            // when the pointer moves off the segment.
            if (_activeDrag != null)
                return new PointHitTestResult(this, hitTestParameters.HitPoint);

            return FindSegmentHit(hitTestParameters.HitPoint) == null
                ? null
                : new PointHitTestResult(this, hitTestParameters.HitPoint);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && !IsInteractionLocked())
            {
                RouteSegmentHit hit = FindSegmentHit(e.GetPosition(this));
                if (hit != null)
                {
                    // The route's current points are copied into the drag, and every later move
                    // applies the total offset from the press point to that copy, so small
                    // rounding errors do not build up from one move to the next.
                    _activeDrag = new RouteDrag(
                        hit.Route,
                        hit.SegmentIndex,
                        hit.Orientation,
                        e.GetPosition(this),
                        hit.Route.Points,
                        hit.Route.IsEndpointSegment(hit.SegmentIndex));
                    Cursor = CursorFor(hit.Orientation);
                    CaptureMouse();
                    e.Handled = true;
                    return;
                }
            }

            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_activeDrag != null)
            {
                // The button can be released without a matching MouseUp reaching this element, for
                // example outside the window. Seeing it released during a move cancels the drag.
                if (e.LeftButton != MouseButtonState.Pressed)
                {
                    CancelRouteDrag();
                    e.Handled = true;
                    return;
                }

                Vector delta = e.GetPosition(this) - _activeDrag.StartPoint;
                if (_activeDrag.IsEndpointSegment)
                {
                    // Endpoint segments go through a separate path that also reports how far the
                    // segment has been pulled across its own direction. EndRouteDrag compares that
                    // distance with EndpointDetachThreshold.
                    _activeDrag.DetachDistance = _activeDrag.Route.DragEndpointSegment(
                        _activeDrag.StartPoints,
                        _activeDrag.SegmentIndex,
                        _activeDrag.Orientation,
                        delta);
                }
                else
                {
                    _activeDrag.Route.DragSegment(
                        _activeDrag.StartPoints,
                        _activeDrag.SegmentIndex,
                        _activeDrag.Orientation,
                        delta);
                }

                Cursor = CursorFor(_activeDrag.Orientation);
                InvalidateVisual();
                RoutesChanged?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                return;
            }

            // With no drag in progress, the cursor only shows which way the segment under the
            // pointer can be moved.
            RouteSegmentHit hit = FindSegmentHit(e.GetPosition(this));
            Cursor = hit == null ? null : CursorFor(hit.Orientation);
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            if (_activeDrag != null && e.ChangedButton == MouseButton.Left)
            {
                EndRouteDrag();
                e.Handled = true;
                return;
            }

            base.OnMouseUp(e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            if (_activeDrag == null)
                Cursor = null;
            base.OnMouseLeave(e);
        }

        /// <summary>
        /// Losing capture, for example to another element or a window switch, ends the drag as a
        /// cancel rather than as a completed drag.
        /// </summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            if (_activeDrag == null)
                return;

            CancelRouteDrag();
        }

        private void RegisterRoute(string id, Route route)
        {
            if (!_routesByObjectId.TryGetValue(id, out List<Route> routes))
            {
                routes = new List<Route>();
                _routesByObjectId[id] = routes;
            }

            routes.Add(route);
        }

        private RouteSegmentHit FindSegmentHit(Point point)
        {
            // Searches from the last route to the first, so the route drawn on top wins when
            // routes overlap.
            for (int index = _routes.Count - 1; index >= 0; index--)
            {
                RouteSegmentHit hit = _routes[index].HitTest(point, RouteHitPadding);
                if (hit != null)
                    return hit;
            }

            return null;
        }

        private bool IsInteractionLocked()
        {
            // Only the direct visual parent is checked. Any other parent type leaves interaction
            // unlocked.
            return VisualTreeHelper.GetParent(this) is DiagramFlowCanvas canvas && canvas.IsLocked;
        }

        private static Cursor CursorFor(RouteSegmentOrientation orientation)
        {
            // A horizontal segment moves up and down, so it gets the north-south cursor. A
            // vertical segment moves sideways and gets the west-east cursor.
            return orientation == RouteSegmentOrientation.Horizontal ? Cursors.SizeNS : Cursors.SizeWE;
        }

        /// <summary>
        /// The drag field is cleared before capture is released, so the OnLostMouseCapture raised
        /// by the release sees no drag and does not cancel.
        /// </summary>
        private void EndRouteDrag()
        {
            RouteDrag completedDrag = _activeDrag;
            _activeDrag = null;
            Cursor = null;
            if (IsMouseCaptured)
                ReleaseMouseCapture();

            if (completedDrag == null)
                return;

            // A dragged middle segment keeps its new shape until the route is next rebuilt by an
            // Update call.
            if (!completedDrag.IsEndpointSegment)
                return;

            // An endpoint segment always snaps back to its computed route. When it was pulled at
            // least EndpointDetachThreshold units (10), listeners are also told the relation pair
            // was detached.
            if (completedDrag.DetachDistance >= EndpointDetachThreshold)
            {
                completedDrag.Route.Update();
                InvalidateVisual();
                RoutesChanged?.Invoke(this, EventArgs.Empty);
                RelationPairDetached?.Invoke(this, new DiagramRelationPairEventArgs(completedDrag.Route.Relation));
                return;
            }

            completedDrag.Route.Update();
            InvalidateVisual();
            RoutesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void CancelRouteDrag()
        {
            RouteDrag dragToCancel = _activeDrag;
            _activeDrag = null;
            Cursor = null;
            if (IsMouseCaptured)
                ReleaseMouseCapture();

            // Only an endpoint drag is rebuilt from the item layout. A middle-segment drag keeps
            // the points it had reached.
            if (dragToCancel?.IsEndpointSegment == true)
            {
                dragToCancel.Route.Update();
                InvalidateVisual();
                RoutesChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private void DrawForeignKeyPreview(DrawingContext drawingContext, Brush baseBrush)
        {
            // The secondary path is drawn first at lower opacity, so where both overlap the
            // stronger primary path shows on top.
            DrawForeignKeyPreviewPath(drawingContext, baseBrush, _foreignKeyPreviewSecondaryPoints, 0.22);
            DrawForeignKeyPreviewPath(drawingContext, baseBrush, _foreignKeyPreviewPrimaryPoints, 0.62);
        }

        private static void DrawForeignKeyPreviewPath(DrawingContext drawingContext, Brush baseBrush, List<Point> points, double opacity)
        {
            if (points == null || points.Count < 2)
                return;

            Brush previewBrush = WithOpacity(baseBrush, opacity);
            Pen previewPen = new Pen(previewBrush, LineThickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };

            PathGeometry geometry = BuildRoundedGeometry(points, CornerRadiusFor(SelectCornerStyle(points)));
            drawingContext.DrawGeometry(null, previewPen, geometry);
            drawingContext.DrawGeometry(previewBrush, null, BuildStartMarkerGeometry(points));
            drawingContext.DrawGeometry(previewBrush, null, BuildEndMarkerGeometry(points));
        }

        /// <summary>
        /// Only solid brushes get the reduced opacity, applied on a frozen clone so the shared
        /// resource brush is untouched. Any other brush type is returned unchanged at full
        /// strength.
        /// </summary>
        private static Brush WithOpacity(Brush brush, double opacity)
        {
            if (brush is SolidColorBrush solidBrush)
            {
                SolidColorBrush opacityBrush = solidBrush.Clone();
                opacityBrush.Opacity = opacity;
                FreezeIfPossible(opacityBrush);
                return opacityBrush;
            }

            return brush;
        }

        /// <summary>
        /// Uses a straight line when the points are less than 15 units apart horizontally or on the
        /// same row. Otherwise it draws a horizontal, vertical, horizontal dogleg. For example,
        /// (0,0) to (100,50) gives (0,0), (50,0), (50,50), (100,50).
        /// </summary>
        private static List<Point> BuildPreviewPoints(Point start, Point end)
        {
            if (Math.Abs(end.X - start.X) < 15 || Math.Abs(end.Y - start.Y) < 0.01)
            {
                return NormalizePoints(new List<Point>
                {
                    start,
                    end
                });
            }

            double middleX = (start.X + end.X) / 2;
            return NormalizePoints(new List<Point>
            {
                start,
                new Point(middleX, start.Y),
                new Point(middleX, end.Y),
                end
            });
        }

        /// <summary>
        /// Ends at the middle of the chosen side of the target, arriving horizontally from RouteGap
        /// outside that side. For a target at (200,100) of size 100x80 with Left selected, the end
        /// is (200,140) and the approach is (170,140). If the first horizontal run would cross the
        /// target, the path rises or drops to a bypass row first.
        /// </summary>
        private static List<Point> BuildTargetPreviewPoints(Point start, Rect targetRect, DiagramConnectionSide side)
        {
            Point end = AnchorOnTargetSide(targetRect, side);
            int direction = side == DiagramConnectionSide.Left ? -1 : 1;
            double targetApproachX = end.X + direction * RouteGap;
            Point targetApproach = new Point(targetApproachX, end.Y);
            Point startApproach = new Point(targetApproachX, start.Y);
            Rect obstacle = targetRect;
            // Inflating by one unit makes a run lying exactly on the target's edge count as
            // crossing it.
            obstacle.Inflate(1, 1);

            if (!HorizontalSegmentIntersectsRect(start, startApproach, obstacle))
            {
                return NormalizePoints(new List<Point>
                {
                    start,
                    startApproach,
                    targetApproach,
                    end
                });
            }

            // The vertical lane normally starts at the start X. When that X lies inside the
            // target's span, the lane moves RouteGap outside the nearer side of the target.
            double laneX = start.X;
            if (laneX > obstacle.Left && laneX < obstacle.Right)
                laneX = start.X <= CenterX(obstacle)
                    ? obstacle.Left - RouteGap
                    : obstacle.Right + RouteGap;

            double bypassY = PreferredTargetBypassY(targetRect);
            return NormalizePoints(new List<Point>
            {
                start,
                new Point(laneX, start.Y),
                new Point(laneX, bypassY),
                new Point(targetApproachX, bypassY),
                targetApproach,
                end
            });
        }

        private static Point AnchorOnTargetSide(Rect targetRect, DiagramConnectionSide side)
        {
            return new Point(side == DiagramConnectionSide.Left ? targetRect.Left : targetRect.Right, targetRect.Top + targetRect.Height / 2);
        }

        private static DiagramConnectionSide OppositeSide(DiagramConnectionSide side)
        {
            return side == DiagramConnectionSide.Left ? DiagramConnectionSide.Right : DiagramConnectionSide.Left;
        }

        private static bool HorizontalSegmentIntersectsRect(Point start, Point end, Rect rect)
        {
            if (Math.Abs(start.Y - end.Y) > 0.01)
                return false;
            if (start.Y < rect.Top || start.Y > rect.Bottom)
                return false;

            double left = Math.Min(start.X, end.X);
            double right = Math.Max(start.X, end.X);
            return right > rect.Left && left < rect.Right;
        }

        /// <summary>
        /// Goes RouteGap above the target unless that row would sit within RouteGap of y = 0. For
        /// example, a top of 50 gives 20, which is too small, so the route uses the bottom plus 30
        /// instead.
        /// </summary>
        private static double PreferredTargetBypassY(Rect targetRect)
        {
            double above = targetRect.Top - RouteGap;
            if (above >= RouteGap)
                return above;
            return targetRect.Bottom + RouteGap;
        }

        /// <summary>
        /// Uses a left-to-right or right-to-left route when the two rectangles do not overlap
        /// horizontally. Otherwise it detours around the shared side.
        /// </summary>
        private static RoutePlan BuildRoute(Rect sourceRect, Rect targetRect, double sourceAnchorY, double targetAnchorY)
        {
            if (targetRect.Left >= sourceRect.Right)
                return BuildSeparatedHorizontalRoute(sourceRect, targetRect, sourceAnchorY, targetAnchorY, 1);
            if (sourceRect.Left >= targetRect.Right)
                return BuildSeparatedHorizontalRoute(sourceRect, targetRect, sourceAnchorY, targetAnchorY, -1);
            return BuildSideDetourRoute(sourceRect, targetRect, sourceAnchorY, targetAnchorY);
        }

        /// <summary>
        /// Leaves the source on the side facing the target and enters the target on its facing
        /// side. For a source right edge at 200 and a target left edge at 400, the vertical run
        /// sits at x = 300.
        /// </summary>
        private static RoutePlan BuildSeparatedHorizontalRoute(Rect sourceRect, Rect targetRect, double sourceAnchorY, double targetAnchorY, int direction)
        {
            RouteSide sourceSide = direction > 0 ? RouteSide.Right : RouteSide.Left;
            RouteSide targetSide = direction > 0 ? RouteSide.Left : RouteSide.Right;
            Point start = AnchorOnSide(sourceRect, sourceAnchorY, sourceSide);
            Point end = AnchorOnSide(targetRect, targetAnchorY, targetSide);

            // When the facing edges are less than RouteGap apart, there is no room for a middle
            // vertical run, so the route loops above or below the source instead.
            if (Math.Abs(end.X - start.X) < RouteGap)
            {
                bool routeBelow = targetRect.Top >= sourceRect.Bottom || CenterY(targetRect) >= CenterY(sourceRect);
                return BuildSourceBypassRoute(start, end, sourceRect, direction, routeBelow);
            }

            double middleX = (start.X + end.X) / 2;
            List<Point> points = new List<Point>
            {
                start,
                new Point(middleX, start.Y),
                new Point(middleX, end.Y),
                end
            };
            return new RoutePlan(points, SelectCornerStyle(points));
        }

        /// <summary>
        /// Example with direction 1 and start (200,60): outX is 230 and returnX is back at 200. The
        /// route runs out to (230,60), goes to the row RouteGap beyond the source's bottom or top,
        /// returns to x = 200, moves to the end's row and finishes at the end.
        /// </summary>
        private static RoutePlan BuildSourceBypassRoute(Point start, Point end, Rect sourceRect, int direction, bool routeBelow)
        {
            double outX = start.X + direction * RouteGap;
            double returnX = outX - direction * RouteGap;
            double routeY = routeBelow
                ? sourceRect.Bottom + RouteGap
                : sourceRect.Top - RouteGap;

            return new RoutePlan(new List<Point>
            {
                start,
                new Point(outX, start.Y),
                new Point(outX, routeY),
                new Point(returnX, routeY),
                new Point(returnX, end.Y),
                end
            }, RouteCornerStyle.Compact);
        }

        /// <summary>
        /// Both anchors sit on the same side, facing the target's centre. The vertical run goes
        /// RouteGap beyond whichever rectangle reaches farther on that side, so it clears both.
        /// </summary>
        private static RoutePlan BuildSideDetourRoute(Rect sourceRect, Rect targetRect, double sourceAnchorY, double targetAnchorY)
        {
            int direction = CenterX(targetRect) >= CenterX(sourceRect) ? 1 : -1;
            RouteSide side = direction > 0 ? RouteSide.Right : RouteSide.Left;
            Point start = AnchorOnSide(sourceRect, sourceAnchorY, side);
            Point end = AnchorOnSide(targetRect, targetAnchorY, side);
            double detourX = direction > 0
                ? Math.Max(sourceRect.Right, targetRect.Right) + RouteGap
                : Math.Min(sourceRect.Left, targetRect.Left) - RouteGap;
            List<Point> points = new List<Point>
            {
                start,
                new Point(detourX, start.Y),
                new Point(detourX, end.Y),
                end
            };
            return new RoutePlan(points, SelectCornerStyle(points));
        }

        /// <summary>
        /// A self relation leaves and re-enters the right edge. If the two anchors are less than
        /// RouteGap apart vertically, the loop goes below the rectangle, because a vertical run
        /// that short would leave no room for two rounded corners.
        /// </summary>
        private static RoutePlan BuildSelfRoute(Rect rect, double sourceAnchorY, double targetAnchorY)
        {
            Point start = AnchorOnSide(rect, sourceAnchorY, RouteSide.Right);
            Point end = AnchorOnSide(rect, targetAnchorY, RouteSide.Right);
            double outX = rect.Right + RouteGap;
            List<Point> points = new List<Point>
            {
                start,
                new Point(outX, start.Y)
            };

            if (Math.Abs(start.Y - end.Y) < RouteGap)
            {
                double routeY = rect.Bottom + RouteGap;
                points.Add(new Point(outX, routeY));
                points.Add(new Point(end.X, routeY));
            }
            else
            {
                points.Add(new Point(outX, end.Y));
            }

            points.Add(end);
            return new RoutePlan(points, RouteCornerStyle.Compact);
        }

        /// <summary>
        /// anchorY is an offset from the rectangle's top, not an absolute canvas coordinate.
        /// </summary>
        private static Point AnchorOnSide(Rect rect, double anchorY, RouteSide side)
        {
            return new Point(side == RouteSide.Right ? rect.Right : rect.Left, rect.Top + anchorY);
        }

        private static double CenterX(Rect rect)
        {
            return rect.Left + rect.Width / 2;
        }

        private static double CenterY(Rect rect)
        {
            return rect.Top + rect.Height / 2;
        }

        /// <summary>
        /// Checks only real turns, after merging duplicate and straight-through points. One short
        /// leg beside any turn is enough to make the whole route compact.
        /// </summary>
        private static RouteCornerStyle SelectCornerStyle(List<Point> points)
        {
            List<Point> normalized = NormalizePoints(points);
            for (int index = 1; index < normalized.Count - 1; index++)
            {
                Point previous = normalized[index - 1];
                Point corner = normalized[index];
                Point next = normalized[index + 1];
                if (!IsTurn(previous, corner, next))
                    continue;

                double incomingLength = (corner - previous).Length;
                double outgoingLength = (next - corner).Length;
                if (Math.Min(incomingLength, outgoingLength) < NormalCornerMinimumSegment)
                    return RouteCornerStyle.Compact;
            }

            return RouteCornerStyle.Normal;
        }

        private static double CornerRadiusFor(RouteCornerStyle style)
        {
            return style == RouteCornerStyle.Normal ? CornerRadius : CompactCornerRadius;
        }

        /// <summary>
        /// The padding is the larger of the corner radius and the arrow length, plus 8. That gives
        /// 30 for normal corners and 20 for compact ones, since max(11, 12) + 8 is 20.
        /// </summary>
        private static Rect BoundsFor(List<Point> points, double cornerRadius)
        {
            if (points.Count == 0)
                return Rect.Empty;

            double left = points.Min(point => point.X);
            double top = points.Min(point => point.Y);
            double right = points.Max(point => point.X);
            double bottom = points.Max(point => point.Y);
            Rect bounds = new Rect(new Point(left, top), new Point(right, bottom));
            bounds.Inflate(Math.Max(cornerRadius, ArrowLength) + 8, Math.Max(cornerRadius, ArrowLength) + 8);
            return bounds;
        }

        /// <summary>
        /// Drops any point within 0.01 of the previous one. It also replaces the middle of three
        /// points that share an X or a Y with the new point. For example, (0,0), (50,0), (100,0),
        /// (100,20) becomes (0,0), (100,0), (100,20).
        /// </summary>
        private static List<Point> NormalizePoints(IEnumerable<Point> points)
        {
            List<Point> normalized = new List<Point>();
            foreach (Point point in points)
            {
                if (normalized.Count > 0 && (normalized[normalized.Count - 1] - point).Length < 0.01)
                    continue;

                if (normalized.Count > 1 && AreCollinear(normalized[normalized.Count - 2], normalized[normalized.Count - 1], point))
                    normalized[normalized.Count - 1] = point;
                else
                    normalized.Add(point);
            }

            return normalized;
        }

        /// <summary>
        /// Only axis-aligned runs count as collinear. Three points on a diagonal line are kept.
        /// </summary>
        private static bool AreCollinear(Point first, Point second, Point third)
        {
            return (Math.Abs(first.X - second.X) < 0.01 && Math.Abs(second.X - third.X) < 0.01)
                || (Math.Abs(first.Y - second.Y) < 0.01 && Math.Abs(second.Y - third.Y) < 0.01);
        }

        private static bool IsTurn(Point previous, Point corner, Point next)
        {
            Vector incoming = corner - previous;
            Vector outgoing = next - corner;
            if (incoming.Length < double.Epsilon || outgoing.Length < double.Epsilon)
                return false;

            incoming.Normalize();
            outgoing.Normalize();
            // A dot product of the unit vectors near plus or minus 1 means going straight on or
            // reversing. Only other angles count as a turn.
            return Math.Abs(Vector.Multiply(incoming, outgoing)) < 0.999;
        }

        /// <summary>
        /// Only axis-aligned segments with a non-zero length can be grabbed. Diagonal or
        /// zero-length segments return false, with the orientation left at Horizontal as a default.
        /// </summary>
        private static bool TryGetSegmentOrientation(Point start, Point end, out RouteSegmentOrientation orientation)
        {
            if (Math.Abs(start.Y - end.Y) < 0.01 && Math.Abs(start.X - end.X) > 0.01)
            {
                orientation = RouteSegmentOrientation.Horizontal;
                return true;
            }

            if (Math.Abs(start.X - end.X) < 0.01 && Math.Abs(start.Y - end.Y) > 0.01)
            {
                orientation = RouteSegmentOrientation.Vertical;
                return true;
            }

            orientation = RouteSegmentOrientation.Horizontal;
            return false;
        }

        /// <summary>
        /// Returns the distance across the segment when the point lies within the segment's extent
        /// along its axis, widened by padding at both ends. Otherwise it returns MaxValue, so the
        /// segment is never chosen.
        /// </summary>
        private static double HitDistance(Point point, Point start, Point end, RouteSegmentOrientation orientation, double padding)
        {
            if (orientation == RouteSegmentOrientation.Horizontal)
            {
                double minX = Math.Min(start.X, end.X) - padding;
                double maxX = Math.Max(start.X, end.X) + padding;
                if (point.X < minX || point.X > maxX)
                    return double.MaxValue;
                return Math.Abs(point.Y - start.Y);
            }

            double minY = Math.Min(start.Y, end.Y) - padding;
            double maxY = Math.Max(start.Y, end.Y) + padding;
            if (point.Y < minY || point.Y > maxY)
                return double.MaxValue;
            return Math.Abs(point.X - start.X);
        }

        /// <summary>
        /// Moves both ends of the segment to the new row or column, so the neighbouring segments
        /// stretch and the route stays orthogonal. The coordinate is clamped to at least RouteGap,
        /// so a horizontal segment at y = 100 dragged by -90 stops at y = 30. An index out of range
        /// returns an unchanged copy.
        /// </summary>
        private static List<Point> BuildDraggedPoints(IList<Point> points, int segmentIndex, RouteSegmentOrientation orientation, Vector delta)
        {
            if (points.Count < 2 || segmentIndex < 0 || segmentIndex >= points.Count - 1)
                return points.ToList();

            double currentCoordinate = orientation == RouteSegmentOrientation.Horizontal
                ? Math.Max(RouteGap, points[segmentIndex].Y + delta.Y)
                : Math.Max(RouteGap, points[segmentIndex].X + delta.X);

            List<Point> result = points.ToList();
            result[segmentIndex] = ShiftPoint(result[segmentIndex], orientation, currentCoordinate);
            result[segmentIndex + 1] = ShiftPoint(result[segmentIndex + 1], orientation, currentCoordinate);
            return NormalizePoints(result);
        }

        private static List<Point> BuildDetachedEndpointPoints(IList<Point> points, int segmentIndex, RouteSegmentOrientation orientation, Vector delta, out double detachDistance)
        {
            // The detach distance is the raw offset across the segment, taken before the RouteGap
            // clamp is applied.
            detachDistance = orientation == RouteSegmentOrientation.Horizontal ? Math.Abs(delta.Y) : Math.Abs(delta.X);
            if (points.Count < 2 || segmentIndex < 0 || segmentIndex >= points.Count - 1)
                return points.ToList();

            double currentCoordinate = orientation == RouteSegmentOrientation.Horizontal
                ? Math.Max(RouteGap, points[segmentIndex].Y + delta.Y)
                : Math.Max(RouteGap, points[segmentIndex].X + delta.X);

            List<Point> result = points.ToList();
            // For the first or last segment, the anchor point itself moves with the segment,
            // pulling the line's end off the item's edge.
            if (segmentIndex == 0)
            {
                result[0] = ShiftPoint(result[0], orientation, currentCoordinate);
                result[1] = ShiftPoint(result[1], orientation, currentCoordinate);
            }
            else if (segmentIndex == points.Count - 2)
            {
                result[segmentIndex] = ShiftPoint(result[segmentIndex], orientation, currentCoordinate);
                result[segmentIndex + 1] = ShiftPoint(result[segmentIndex + 1], orientation, currentCoordinate);
            }
            else
            {
                return BuildDraggedPoints(points, segmentIndex, orientation, delta);
            }

            return NormalizePoints(result);
        }

        private static Point ShiftPoint(Point point, RouteSegmentOrientation orientation, double coordinate)
        {
            return orientation == RouteSegmentOrientation.Horizontal
                ? new Point(point.X, coordinate)
                : new Point(coordinate, point.Y);
        }

        /// <summary>
        /// Each interior corner is replaced by a quadratic curve whose control point is the corner.
        /// The radius is capped at half of the shorter adjacent segment, so neighbouring curves
        /// never overlap. For a corner at (100,0) between (0,0) and (100,30), the radius is min(22,
        /// 15) = 15, and the curve runs from (85,0) to (100,15).
        /// </summary>
        private static PathGeometry BuildRoundedGeometry(List<Point> points, double cornerRadius)
        {
            PathGeometry geometry = new PathGeometry();
            if (points.Count < 2)
                return geometry;

            if (points.Count == 2)
            {
                PathFigure line = new PathFigure
                {
                    StartPoint = points[0],
                    IsFilled = false,
                    IsClosed = false
                };
                line.Segments.Add(new LineSegment(points[1], true));
                geometry.Figures.Add(line);
                FreezeIfPossible(geometry);
                return geometry;
            }

            PathFigure figure = new PathFigure
            {
                StartPoint = points[0],
                IsFilled = false,
                IsClosed = false
            };

            Point current = points[0];
            for (int index = 1; index < points.Count - 1; index++)
            {
                Point previous = points[index - 1];
                Point corner = points[index];
                Point next = points[index + 1];

                Vector incoming = corner - previous;
                Vector outgoing = next - corner;
                double incomingLength = incoming.Length;
                double outgoingLength = outgoing.Length;
                if (incomingLength < double.Epsilon || outgoingLength < double.Epsilon)
                {
                    figure.Segments.Add(new LineSegment(corner, true));
                    current = corner;
                    continue;
                }

                incoming.Normalize();
                outgoing.Normalize();
                double radius = Math.Min(cornerRadius, Math.Min(incomingLength, outgoingLength) / 2);
                Point before = corner - incoming * radius;
                Point after = corner + outgoing * radius;

                // The straight line up to the curve is skipped when the previous curve already
                // ended there.
                if ((before - current).Length > 0.01)
                    figure.Segments.Add(new LineSegment(before, true));

                figure.Segments.Add(new QuadraticBezierSegment(corner, after, true));
                current = after;
            }

            Point finalPoint = points[points.Count - 1];
            if ((finalPoint - current).Length > 0.01)
                figure.Segments.Add(new LineSegment(finalPoint, true));

            geometry.Figures.Add(figure);
            FreezeIfPossible(geometry);
            return geometry;
        }

        private static Geometry BuildStartMarkerGeometry(List<Point> points)
        {
            if (points.Count == 0)
                return Geometry.Empty;

            EllipseGeometry dot = new EllipseGeometry(points[0], StartDotRadius, StartDotRadius);
            FreezeIfPossible(dot);
            return dot;
        }

        /// <summary>
        /// Walks backwards to find the first earlier point at least 0.01 units from the tip, so
        /// duplicate trailing points do not leave the arrow with no direction. If there is none, no
        /// arrow is drawn.
        /// </summary>
        private static Geometry BuildEndMarkerGeometry(List<Point> points)
        {
            if (points.Count < 2)
                return Geometry.Empty;

            Point tip = points[points.Count - 1];
            Vector direction = default(Vector);
            for (int index = points.Count - 2; index >= 0; index--)
            {
                direction = tip - points[index];
                if (direction.Length > 0.01)
                    break;
            }

            if (direction.Length <= 0.01)
                return Geometry.Empty;

            direction.Normalize();
            // The normal is the direction rotated by 90 degrees. With the direction (1,0) and the
            // tip at (200,140), the triangle's base corners are (188,145) and (188,135).
            Vector normal = new Vector(-direction.Y, direction.X);
            Point back = tip - direction * ArrowLength;
            Point left = back + normal * (ArrowWidth / 2);
            Point right = back - normal * (ArrowWidth / 2);

            PathFigure figure = new PathFigure
            {
                StartPoint = tip,
                IsFilled = true,
                IsClosed = true
            };
            figure.Segments.Add(new LineSegment(left, true));
            figure.Segments.Add(new LineSegment(right, true));

            PathGeometry geometry = new PathGeometry { Figures = { figure } };
            FreezeIfPossible(geometry);
            return geometry;
        }

        /// <summary>
        /// Frozen geometries and brushes cannot be changed afterwards, which lets WPF render them
        /// without tracking changes.
        /// </summary>
        private static void FreezeIfPossible(Freezable freezable)
        {
            if (freezable.CanFreeze)
                freezable.Freeze();
        }

        /// <summary>
        /// Holds the state of one segment drag. StartPoints is its own copy, because Route.Points
        /// is replaced on every move. DetachDistance is rewritten only while an endpoint segment is
        /// being dragged.
        /// </summary>
        private sealed class RouteDrag
        {
            public RouteDrag(Route route, int segmentIndex, RouteSegmentOrientation orientation, Point startPoint, IList<Point> startPoints, bool isEndpointSegment)
            {
                Route = route;
                SegmentIndex = segmentIndex;
                Orientation = orientation;
                StartPoint = startPoint;
                StartPoints = startPoints.ToList();
                IsEndpointSegment = isEndpointSegment;
            }

            public Route Route { get; }
            public int SegmentIndex { get; }
            public RouteSegmentOrientation Orientation { get; }
            public Point StartPoint { get; }
            public List<Point> StartPoints { get; }
            public bool IsEndpointSegment { get; }
            public double DetachDistance { get; set; }
        }

        /// <summary>
        /// Exposes a route's current geometries and padded bounds to callers of SnapshotRoutes.
        /// </summary>
        public sealed class RouteSnapshot
        {
            public RouteSnapshot(PathGeometry geometry, Geometry startMarkerGeometry, Geometry endMarkerGeometry, Rect bounds)
            {
                Geometry = geometry;
                StartMarkerGeometry = startMarkerGeometry;
                EndMarkerGeometry = endMarkerGeometry;
                Bounds = bounds;
            }

            public PathGeometry Geometry { get; }
            public Geometry StartMarkerGeometry { get; }
            public Geometry EndMarkerGeometry { get; }
            public Rect Bounds { get; }
        }

        /// <summary>
        /// Distance is the distance across the segment, used to choose the closest segment within
        /// one route.
        /// </summary>
        private sealed class RouteSegmentHit
        {
            public RouteSegmentHit(Route route, int segmentIndex, RouteSegmentOrientation orientation, double distance)
            {
                Route = route;
                SegmentIndex = segmentIndex;
                Orientation = orientation;
                Distance = distance;
            }

            public Route Route { get; }
            public int SegmentIndex { get; }
            public RouteSegmentOrientation Orientation { get; }
            public double Distance { get; }
        }

        private enum RouteSegmentOrientation
        {
            Horizontal,
            Vertical
        }

        private enum RouteSide
        {
            Left,
            Right
        }

        private enum RouteCornerStyle
        {
            Compact,
            Normal
        }

        /// <summary>
        /// All of the derived properties are rebuilt together by ApplyPoints, so the points,
        /// geometry, markers and bounds always describe the same path.
        /// </summary>
        private sealed class Route
        {
            private readonly DiagramRelationModel _relation;
            private readonly DiagramCanvasItem _sourceItem;
            private readonly DiagramCanvasItem _targetItem;

            public Rect RouteBounds { get; private set; } = Rect.Empty;
            public PathGeometry Geometry { get; private set; } = new PathGeometry();
            public Geometry StartMarkerGeometry { get; private set; } = System.Windows.Media.Geometry.Empty;
            public Geometry EndMarkerGeometry { get; private set; } = System.Windows.Media.Geometry.Empty;
            public List<Point> Points { get; private set; } = new List<Point>();

            public Route(DiagramRelationModel relation, DiagramCanvasItem sourceItem, DiagramCanvasItem targetItem)
            {
                _relation = relation;
                _sourceItem = sourceItem;
                _targetItem = targetItem;
            }

            public string SourceId => _relation.SourceId;
            public string TargetId => _relation.TargetId;
            public DiagramRelationModel Relation => _relation;

            /// <summary>
            /// Checks each axis-aligned segment in turn and keeps the closest one within padding.
            /// On a tie, the earlier segment is kept.
            /// </summary>
            public RouteSegmentHit HitTest(Point point, double padding)
            {
                RouteSegmentHit best = null;
                for (int index = 0; index < Points.Count - 1; index++)
                {
                    Point start = Points[index];
                    Point end = Points[index + 1];
                    if (!TryGetSegmentOrientation(start, end, out RouteSegmentOrientation orientation))
                        continue;

                    double distance = HitDistance(point, start, end, orientation, padding);
                    if (distance > padding)
                        continue;

                    if (best == null || distance < best.Distance)
                        best = new RouteSegmentHit(this, index, orientation, distance);
                }

                return best;
            }

            public void DragSegment(IList<Point> startPoints, int segmentIndex, RouteSegmentOrientation orientation, Vector delta)
            {
                List<Point> draggedPoints = BuildDraggedPoints(startPoints, segmentIndex, orientation, delta);
                ApplyPoints(draggedPoints, SelectCornerStyle(draggedPoints));
            }

            public double DragEndpointSegment(IList<Point> startPoints, int segmentIndex, RouteSegmentOrientation orientation, Vector delta)
            {
                List<Point> draggedPoints = BuildDetachedEndpointPoints(startPoints, segmentIndex, orientation, delta, out double detachDistance);
                ApplyPoints(draggedPoints, SelectCornerStyle(draggedPoints));
                return detachDistance;
            }

            /// <summary>
            /// The first and last segments are the endpoint segments. On a two-point route, index 0
            /// is both.
            /// </summary>
            public bool IsEndpointSegment(int segmentIndex)
            {
                return segmentIndex == 0 || segmentIndex == Points.Count - 2;
            }

            /// <summary>
            /// Rebuilds the route from the items' current placement, discarding any shape left by a
            /// drag. An unset Canvas.Left or Canvas.Top reads as NaN and is treated as 0. Before
            /// layout has run, the actual size is 0, so the declared Width and Height are used
            /// instead.
            /// </summary>
            public void Update()
            {
                double sourceX = Canvas.GetLeft(_sourceItem);
                double sourceY = Canvas.GetTop(_sourceItem);
                double targetX = Canvas.GetLeft(_targetItem);
                double targetY = Canvas.GetTop(_targetItem);

                if (double.IsNaN(sourceX))
                    sourceX = 0;
                if (double.IsNaN(sourceY))
                    sourceY = 0;
                if (double.IsNaN(targetX))
                    targetX = 0;
                if (double.IsNaN(targetY))
                    targetY = 0;

                double sourceWidth = _sourceItem.ActualWidth > 0 ? _sourceItem.ActualWidth : _sourceItem.Width;
                double sourceHeight = _sourceItem.ActualHeight > 0 ? _sourceItem.ActualHeight : _sourceItem.Height;
                double targetWidth = _targetItem.ActualWidth > 0 ? _targetItem.ActualWidth : _targetItem.Width;
                double targetHeight = _targetItem.ActualHeight > 0 ? _targetItem.ActualHeight : _targetItem.Height;

                Rect sourceRect = new Rect(sourceX, sourceY, sourceWidth, sourceHeight);
                Rect targetRect = new Rect(targetX, targetY, targetWidth, targetHeight);
                double sourceAnchorY = _sourceItem.ObjectView.GetAnchorY(_relation.SourceColumn);
                double targetAnchorY = _targetItem.ObjectView.GetAnchorY(_relation.TargetColumn);
                // A self relation is recognised by the same item instance, not by equal ids.
                RoutePlan plan = ReferenceEquals(_sourceItem, _targetItem)
                    ? BuildSelfRoute(sourceRect, sourceAnchorY, targetAnchorY)
                    : BuildRoute(sourceRect, targetRect, sourceAnchorY, targetAnchorY);

                ApplyPoints(NormalizePoints(plan.Points), plan.CornerStyle);
            }

            private void ApplyPoints(List<Point> points, RouteCornerStyle cornerStyle)
            {
                Points = points;
                double cornerRadius = CornerRadiusFor(cornerStyle);
                RouteBounds = BoundsFor(Points, cornerRadius);
                Geometry = BuildRoundedGeometry(Points, cornerRadius);
                StartMarkerGeometry = BuildStartMarkerGeometry(Points);
                EndMarkerGeometry = BuildEndMarkerGeometry(Points);
            }
        }

        /// <summary>
        /// The corner style is chosen when the points are planned. For the loop routes it is fixed
        /// at Compact, whatever the lengths of their segments.
        /// </summary>
        private sealed class RoutePlan
        {
            public RoutePlan(List<Point> points, RouteCornerStyle cornerStyle)
            {
                Points = points;
                CornerStyle = cornerStyle;
            }

            public List<Point> Points { get; }
            public RouteCornerStyle CornerStyle { get; }
        }
    }
}
