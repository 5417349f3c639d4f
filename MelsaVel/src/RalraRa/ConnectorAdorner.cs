/*
 * Draws live feedback while the user drags a new connection out of a connector, and creates the
 * connection when the mouse is released. While the left button is held, each mouse move does four
 * things. It re-picks the source item's selected source connector nearest the pointer, walks the
 * visual tree under the pointer to find a target item and sink connector, rebuilds the geometries
 * and repaints. The route comes from the canvas's RelationshipPreview delegate when a valid target
 * is hovered, cached per target, and otherwise from OrthogonalPathRouter, whose primary and
 * secondary routes are drawn with different pens. On mouse up the canvas validates and adds the
 * connection, and the adorner releases capture and removes itself from the adorner layer.
 */
namespace RalraRa {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// This Adorner class provides the visual feedback for a user drawing a Connector between two DesignerItems.
    /// </summary>
    public class ConnectorAdorner : Adorner {
        /// <summary>
        /// Primary route, stroked with drawingPen. GetGeometries replaces it on every mouse move
        /// rather than mutating it.
        /// </summary>
        PathGeometry pathGeometry;
        /// <summary>
        /// Secondary routes from the router, all merged into one geometry and stroked with the
        /// placeholder pen underneath the primary route.
        /// </summary>
        PathGeometry placeholderGeometry;

        readonly FlowCanvas flowCanvas;
        readonly Connector sourceConnector;
        readonly Pen drawingPen;
        readonly Pen drawingPlaceholderPen;

        /// <summary>
        /// Backing field for HitDesignerItem. Assign through the property so the item's
        /// IsDragConnectionOver flag stays in step.
        /// </summary>
        FlowCanvasItem hitDesignerItem;
        Connector hitConnector;
        /// <summary>
        /// Hovered item for which previewPoints was last fetched. A repeated query is skipped while
        /// the pointer stays over that item.
        /// </summary>
        FlowCanvasItem previewTarget;
        List<Point> previewPoints;

        /// <summary>
        /// The setter acts only on change: it clears IsDragConnectionOver on the previous item and
        /// sets it on the new one, so at most one item holds the flag set by this adorner.
        /// </summary>
        FlowCanvasItem HitDesignerItem {
            get {
                return hitDesignerItem;
            }
            set {
                if (hitDesignerItem != value) {
                    if (hitDesignerItem != null) {
                        hitDesignerItem.IsDragConnectionOver = false;
                    }
                    hitDesignerItem = value;
                    if (hitDesignerItem != null) {
                        hitDesignerItem.IsDragConnectionOver = true;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike HitDesignerItem, assigning this has no side effects on the connector.
        /// </summary>
        Connector HitConnector {
            get {
                return hitConnector;
            }
            set {
                if (hitConnector != value) {
                    hitConnector = value;
                }
            }
        }

        /// <summary>
        /// Create an Adorner that provides the visual feedback to draw a Connection between two DesignerItems
        /// </summary>
        public ConnectorAdorner(FlowCanvas canvas, Connector source) : base(canvas) {
            this.flowCanvas = canvas;
            this.sourceConnector = source;

            // FindResource throws if the key is missing, and the cast requires the resource to be
            // a SolidColorBrush. Both pens are 6 units wide with round joins so route corners do
            // not spike.
            drawingPen = new Pen((SolidColorBrush)FindResource("MetricsConnectorColorBrush"), 6) { LineJoin = PenLineJoin.Round };
            drawingPlaceholderPen = new Pen((SolidColorBrush)FindResource("MetricsConnectorPlaceholderColorBrush"), 6) { LineJoin = PenLineJoin.Round };
            this.Cursor = Cursors.Cross;
            pathGeometry = new PathGeometry();
            placeholderGeometry = new PathGeometry();
        }

        #region override

        /// <summary>
        /// A connection is attempted only when a connector is under the pointer and the source item
        /// has a selected source connector.
        /// </summary>
        protected override void OnMouseUp(MouseButtonEventArgs e) {
            if (this.HitConnector != null && this.sourceConnector.ParentDesignerItem.SelectedSourceConnector != null) {
                // The selected source connector is used instead of the constructor's
                // sourceConnector because OnMouseMove may have switched it to the connector
                // nearest the pointer.
                var srcConnector = this.sourceConnector.ParentDesignerItem.SelectedSourceConnector;
                var snkConnector = this.HitConnector;
                // The same CanCreateConnection check that GetGeometries uses to pick the preview
                // route, so the preview and the commit agree on validity.
                if (!flowCanvas.CanCreateConnection(srcConnector, snkConnector, out var rejectionReason)) {
                    flowCanvas.RejectConnectionCreation(rejectionReason);
                } else {
                    var newConnection = new Connection(srcConnector, snkConnector);

                    // Inherit connection-visibility from the canvas at the moment
                    // the user committed the drag.
                    var canvas = flowCanvas;
                    if (canvas != null) {
                        newConnection.IsShowConnections = canvas.IsShowConnections;
                    }

                    flowCanvas.AddConnection(newConnection);

                    newConnection.UpdatePathGeometry();
                }
            }

            // Clears the flag directly, leaving the backing field set. The adorner is removed
            // right after, so the stale reference is not used again.
            if (this.HitDesignerItem != null) {
                this.HitDesignerItem.IsDragConnectionOver = false;
            }

            // Releases the capture taken in OnMouseMove.
            if (this.IsMouseCaptured) {
                this.ReleaseMouseCapture();
            }

            // remove me from the adorner layer
            var adornerLayer = AdornerLayer.GetAdornerLayer(flowCanvas);
            // Removing itself ends the drag. A new adorner must be created for the next one.
            if (adornerLayer != null) {
                adornerLayer.Remove(this);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            // Moves without the left button only drop capture; the adorner stays in the layer
            // until a mouse up reaches it.
            if (e.LeftButton == MouseButtonState.Pressed) {
                Point hitPoint = e.GetPosition(flowCanvas);
                // Switches the source item's selected source connector to the one nearest the
                // pointer. The old one's dragStartPoint is cleared and the new one's is set to its
                // Position, so only the current one carries a start point.
                var nearest = sourceConnector.ParentDesignerItem.FindNearestConnectorAt(hitPoint);
                if (nearest != null && nearest != sourceConnector.ParentDesignerItem.SelectedSourceConnector) {
                    if (sourceConnector.ParentDesignerItem.SelectedSourceConnector != null) {
                        sourceConnector.ParentDesignerItem.SelectedSourceConnector.dragStartPoint = null;
                    }
                    sourceConnector.ParentDesignerItem.SelectedSourceConnector = nearest;
                    nearest.dragStartPoint = nearest.Position;
                }
                if (!this.IsMouseCaptured) {
                    // Capture keeps moves and the final mouse up arriving here while the pointer
                    // is over other elements.
                    this.CaptureMouse();
                }

                // find out the element under the mouse cursor
                Point pt = e.GetPosition(this);

                // Hit testing must come first: GetGeometries reads the HitDesignerItem and
                // HitConnector it sets.
                this.HitTesting(pt);
                this.GetGeometries(pt);
                this.InvalidateVisual();
            } else {
                if (this.IsMouseCaptured) {
                    this.ReleaseMouseCapture();
                }
            }
        }

        protected override void OnRender(DrawingContext dc) {
            // The placeholder is drawn before the primary route so the primary route paints on
            // top.
            base.OnRender(dc);

            // draw the trajectory
            if (this.placeholderGeometry != null && !this.placeholderGeometry.IsEmpty()) {
                dc.DrawGeometry(null, this.drawingPlaceholderPen, this.placeholderGeometry);
            }
            if (this.pathGeometry != null && !this.pathGeometry.IsEmpty()) {
                dc.DrawGeometry(null, this.drawingPen, this.pathGeometry);
            }

            // without a background the OnMouseMove event would not be fired.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(this.RenderSize));
        }

        #endregion

        #region Drawing the connection

        /// <summary>
        /// Chooses between two previews: the RelationshipPreview route with RouteCornerRadius, and
        /// the router's routes with ConnectionCornerRadius.
        /// </summary>
        private void GetGeometries(Point point) {
            var newPathGeometry = new PathGeometry();
            var newPlaceholderGeometry = new PathGeometry();

            // preview: while hovering another designer item with a valid target
            // connector the Connection rounded route is drawn instead of the
            // metrics-based OrthogonalPathRouter preview. Falls back to the metrics
            // path when no usable preview route is available.
            if (flowCanvas.RelationshipPreview != null) {
                var srcDesigner = sourceConnector.ParentDesignerItem;
                bool validTarget = false;
                // A target is valid only when both an item and a connector are hit and the canvas
                // accepts the connection.
                if (HitDesignerItem != null && HitConnector != null) {
                    var srcConnector = srcDesigner.SelectedSourceConnector;
                    string reason;
                    if (srcConnector != null &&
                        flowCanvas.CanCreateConnection(srcConnector, HitConnector, out reason)) {
                        validTarget = true;
                        // cache per hovered target so the preview is not re-queried every mouse-move pixel.
                        if (previewTarget != HitDesignerItem) {
                            previewTarget = HitDesignerItem;
                            previewPoints = flowCanvas.RelationshipPreview.Invoke(srcDesigner, HitDesignerItem);
                        }
                        // When the delegate returns fewer than two points, the code falls through
                        // to the router. The cache stays set because validTarget is true, so later
                        // moves over the same item keep using the router without re-querying.
                        if (previewPoints != null && previewPoints.Count >= 2) {
                            this.pathGeometry = Connection.RoundedPath(previewPoints, Constants.RouteCornerRadius);
                            // The placeholder is emptied while the preview route is shown, so no
                            // secondary routes appear.
                            this.placeholderGeometry = newPlaceholderGeometry;
                            return;
                        }
                    }
                }
                if (!validTarget) {
                    // Clearing the cache forces a fresh query when the pointer returns to a valid
                    // target, even the same item.
                    previewTarget = null;
                    previewPoints = null;
                }
            }

            // Routes to the pointer position, toward the hit connector's item when there is one
            // (null otherwise), with no existing relationships passed in.
            var paths = OrthogonalPathRouter.FindPaths(flowCanvas, this.sourceConnector.ParentDesignerItem, point, this.HitConnector?.ParentDesignerItem, new List<CanvasRelationship>());
            // With no routes, both geometries become empty and OnRender draws only the transparent
            // background.
            if (paths == null || paths.Count == 0) {
                this.pathGeometry = newPathGeometry;
                this.placeholderGeometry = newPlaceholderGeometry;
                return;
            }

            // Main route: build with the rounded path function
            var primary = paths.FirstOrDefault(r => !r.IsSecondary);
            // Only the first non-secondary route is drawn; any further primary routes are ignored.
            if (primary != null) {
                var points = ToPointList(primary);
                if (points.Count >= 2) {
                    newPathGeometry = BuildRoundedPath(points, Constants.ConnectionCornerRadius);
                }
            }

            // Placeholder/secondary routes
            foreach (var rel in paths.Where(r => r.IsSecondary)) {
                var points = ToPointList(rel);
                if (points.Count >= 2) {
                    // Each secondary route is built separately, and its figures are moved into the
                    // single placeholder geometry.
                    var figData = BuildRoundedPath(points, Constants.ConnectionCornerRadius);
                    foreach (var fig in figData.Figures) {
                        newPlaceholderGeometry.Figures.Add(fig);
                    }
                }
            }

            this.pathGeometry = newPathGeometry;
            this.placeholderGeometry = newPlaceholderGeometry;
        }

        /// <summary>
        /// Produces the start of the first line followed by the end of every line. For example,
        /// lines A→B and B→C give [A, B, C]. Starts of later lines are not read, so consecutive
        /// lines are taken as joined. No lines gives an empty list.
        /// </summary>
        static List<Point> ToPointList(CanvasRelationship rel) {
            // Accepts CanvasRelationship (output from OrthogonalPathRouter)
            var list = new List<Point>();
            if (rel?.Lines == null || rel.Lines.Count == 0) {
                return list;
            }
            list.Add(rel.Lines[0].GetStart());
            foreach (var ln in rel.Lines) {
                list.Add(ln.GetEnd());
            }
            return list;
        }

        /// <summary>
        /// Builds a path with rounded corners from a list of points suitable for this diagram.
        /// </summary>
        /// <param name="points">Points list</param>
        /// <param name="radius">Corner radius</param>
        /// <returns>PathGeometry</returns>
        static PathGeometry BuildRoundedPath(List<Point> points, double radius) {
            // Straight runs are joined by quadratic curves at each interior corner. For points
            // (0,0), (100,0), (100,20) with radius 30, the corner at (100,0) gets clamped =
            // min(30, min(100,20)/2) = 10. This gives a line to (90,0), a curve through (100,0) to
            // (100,10), and a final line to (100,20).
            var geo = new PathGeometry();
            if (points == null || points.Count < 2) {
                return geo;
            }

            // Two points: draw a straight segment
            if (points.Count == 2) {
                // With only two points there are no corners, so the result is a single line.
                var seg = new PathFigure {
                    StartPoint = points[0],
                    IsClosed = false,
                    IsFilled = false
                };
                seg.Segments.Add(new LineSegment(points[1], isStroked: true));
                geo.Figures.Add(seg);
                return geo;
            }

            // Begin at the first point.
            var fig = new PathFigure {
                StartPoint = points[0],
                IsClosed = false,
                IsFilled = false
            };

            // "Pen" position used to prevent zero-length LineSegments when consecutive
            // arc endpoints collapse to the same geometric point.
            Point pen = points[0];

            // Only interior points are corners. The endpoints are handled by the start point and
            // the final segment.
            for (int i = 1; i < points.Count - 1; i++) {
                Point prev = points[i - 1];
                Point curr = points[i];
                Point next = points[i + 1];

                Vector dirIn = curr - prev;
                Vector dirOut = next - curr;
                double lenIn = dirIn.Length;
                double lenOut = dirOut.Length;

                // Degenerate segment: no arc needed
                if (lenIn < double.Epsilon || lenOut < double.Epsilon) {
                    // A repeated point cannot give a direction, so the code only draws a line to
                    // it, and only if it is more than 0.01 away from the pen.
                    if ((curr - pen).Length > 0.01) {
                        fig.Segments.Add(new LineSegment(curr, isStroked: true));
                    }
                    pen = curr;
                    continue;
                }

                dirIn.Normalize();
                dirOut.Normalize();

                // Clamp radius so the arc endpoints do not exceed half of either segment
                double clamped = Math.Min(radius, Math.Min(lenIn, lenOut) / 2);
                // Clamping to half of each neighbouring segment keeps two arcs that share a
                // segment from overlapping.
                Point arcStart = curr - dirIn * clamped;
                Point arcEnd = curr + dirOut * clamped;

                // Line up to the start of the arc
                if ((arcStart - pen).Length > 0.01) {
                    fig.Segments.Add(new LineSegment(arcStart, isStroked: true));
                }

                // Curve around the corner, using the corner point as control point
                fig.Segments.Add(new QuadraticBezierSegment(curr, arcEnd, isStroked: true));
                // The next line starts from the arc's end, not from the corner.
                pen = arcEnd;
            }

            // Final segment to the last point
            Point last = points[points.Count - 1];
            // Skipped when the last arc already ended within 0.01 of the last point.
            if ((last - pen).Length > 0.01) {
                fig.Segments.Add(new LineSegment(last, isStroked: true));
            }

            geo.Figures.Add(fig);
            return geo;
        }

        #endregion

        #region Hit Testing

        /// <summary>
        /// Handle the possible DesignerItem hit during dragging the Connection
        /// </summary>
        /// <param name="hitPoint"></param>
        void HitTesting(Point hitPoint) {
            // Walks up the visual tree from the element under the pointer until it finds a
            // FlowCanvasItem, or a stop condition clears the hit.
            DependencyObject hitObject;
            if (!TryGetInputHitObject(hitPoint, out hitObject)) {
                ClearHitTarget();
                return;
            }

            // The hit connector is re-found on every call, while HitDesignerItem keeps its value
            // until replaced or cleared.
            this.HitConnector = null;

            // Hitting the source's own item or the bare canvas clears the target, so a connection
            // cannot be previewed onto its own item here.
            while (true) {
                // if mouse is not over any item then reset the connection hit
                if (hitObject == null || hitObject == this.sourceConnector.ParentDesignerItem || hitObject is FlowCanvas) {
                    ClearHitTarget();
                    return;
                }

                // drag (over) another connector
                var connector = hitObject as Connector;
                // A directly hit connector is kept only if its ancestor item has no sink
                // connectors. Otherwise the nearest sink below replaces it.
                if (connector != null) {
                    this.HitConnector = connector;
                }

                // drag (over) a connector or a designeritem
                var designer = hitObject as FlowCanvasItem;
                if (designer != null) {
                    this.HitDesignerItem = designer;

                    // find the nearest connector - needed since the sink connector can also have a parent DesignerItem
                    double minDistance = double.MaxValue;
                    foreach (var sink in designer.SinkConnectors) {
                        double xx = hitPoint.X - sink.Position.X;
                        double yy = hitPoint.Y - sink.Position.Y;
                        // Squared distance gives the same ordering as true distance without a
                        // square root.
                        double distance = xx * xx + yy * yy;
                        if (distance < minDistance) {
                            minDistance = distance;
                            this.HitConnector = sink;
                        }
                    }
                    // Stops at the first FlowCanvasItem ancestor, so an item nested inside another
                    // resolves to the innermost one.
                    return;
                }

                // A non-visual element, such as text content, has no visual parent and ends the
                // search with no target.
                if (!TryGetVisualParent(hitObject, out hitObject)) {
                    ClearHitTarget();
                    return;
                }
            }
        }

        /// <summary>
        /// Goes through the properties so the item's IsDragConnectionOver flag is cleared.
        /// </summary>
        void ClearHitTarget() {
            this.HitConnector = null;
            this.HitDesignerItem = null;
        }

        bool TryGetInputHitObject(Point hitPoint, out DependencyObject hitObject) {
            try {
                // A hit on nothing, or an InvalidOperationException from the hit test, counts as
                // no hit.
                hitObject = flowCanvas.InputHitTest(hitPoint) as DependencyObject;
                return hitObject != null;
            }
            catch (InvalidOperationException) {
                hitObject = null;
                return false;
            }
        }

        static bool TryGetVisualParent(DependencyObject hitObject, out DependencyObject parent) {
            parent = null;
            // VisualTreeHelper.GetParent throws for anything that is neither a Visual nor a
            // Visual3D, so those are rejected first. A null parent still returns true, and the
            // caller's null check then clears the target.
            if (!(hitObject is Visual) && !(hitObject is System.Windows.Media.Media3D.Visual3D)) {
                return false;
            }

            try {
                parent = VisualTreeHelper.GetParent(hitObject);
                return true;
            }
            catch (InvalidOperationException) {
                return false;
            }
        }

        #endregion
    }

    /// <summary>
    /// Corner radii for drag previews: ConnectionCornerRadius is used for router routes and
    /// RouteCornerRadius for RelationshipPreview routes. They are mutable static fields, so
    /// changing them affects every adorner from then on.
    /// </summary>
    internal static class Constants {
        public static int ConnectionCornerRadius = 30;
        public static int RouteCornerRadius = 15;
    }
}
