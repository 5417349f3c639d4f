/*
 * Draws one WPF link between two Connector endpoints on a FlowCanvas and keeps three things in
 * step: a CanvasRelationship of routed line segments, a PathGeometry with rounded bends, and the
 * arrow anchors and label point taken from that geometry. Setting Source or Sink hooks that
 * connector's PropertyChanged and adds this connection to its Connections list. A "Position"
 * change then calls UpdatePathGeometry, which either leaves routing to the canvas or asks
 * OrthogonalPathRouter for a route itself. Routes can also be pushed in as raw points through
 * SetRoute or as a finished relationship through SetRelationship. Selection shows or hides a
 * ConnectionAdorner, and Connection_Unloaded removes the handlers, the adorner and both endpoints.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace RalraRa
{
    public class Connection : Control, ISelectable, INotifyPropertyChanged
    {
        /// <summary>
        /// Replaced as a whole, never edited in place, by SetRoute, UpdatePathGeometry and
        /// SetRelationship. The latter two leave it null until a route exists.
        /// </summary>
        public CanvasRelationship Relationship { get; private set; }

        // Visual state
        private Adorner connectionAdorner;
        /// <summary>
        /// Changed only through the Source and Sink properties, so subscribing to and unsubscribing
        /// from connector events stays paired.
        /// </summary>
        private Connector source;
        private Connector sink;
        private PathGeometry pathGeometry;
        private Point anchorPositionSource;
        private double anchorAngleSource;
        private Point anchorPositionSink;
        private double anchorAngleSink;
        private Point labelPosition;
        private DoubleCollection strokeDashArray;
        private bool isSelected;
        /// <summary>
        /// By default a circle is drawn at the source end and an arrow at the sink end.
        /// </summary>
        private ArrowSymbol sourceArrowSymbol = ArrowSymbol.Circle;
        public ArrowSymbol sinkArrowSymbol = ArrowSymbol.Arrow;

        /// <summary>
        /// Starts true, so a connection is visible unless the global toggle is switched off and
        /// neither endpoint is selected.
        /// </summary>
        private bool isShowConnections = true;

        // Canvas-space points of the last route applied through SetRoute.
        public List<Point> RoutePoints { get; private set; }

        // Pinned port sides for the source and target ends.
        public string PinnedSourceSide { get; set; }
        public string PinnedTargetSide { get; set; }

        /// <summary>
        /// Builds a relationship with one CanvasLine for each pair of consecutive points. For
        /// example, 4 points give 3 lines. It keeps the previous PixelUnit, or 30.0 when there was
        /// no relationship yet.
        /// </summary>
        public void SetRoute(List<Point> points)
        {
            // Fewer than two points cannot form a segment, so the call is ignored and the current
            // route stays.
            if (points is null || points.Count < 2) return;
            // If the points are identical to the current route, do not
            // rebuild the relationship; this keeps re-routing idempotent.
            if (RoutePoints != null && RoutePoints.SequenceEqual(points)) return;
            RoutePoints = points;
            var newRel = new CanvasRelationship(Relationship?.PixelUnit ?? 30.0);
            for (int i = 1; i < points.Count; i++)
                newRel.Lines.Add(CanvasLine.Between(points[i - 1], points[i], newRel.PixelUnit));
            // IDs fall back to empty strings when an endpoint or its parent designer item is
            // missing.
            newRel.IsSecondary = false;
            newRel.SourceID = Source?.ParentDesignerItem?.ID ?? "";
            newRel.SinkID = Sink?.ParentDesignerItem?.ID ?? "";
            Relationship = newRel;
            // Straight segments, rounded joints — same shape as the primary path.
            PathGeometry = RoundedPath(points, Constants.RouteCornerRadius);
        }

        // Rounded-corner geometry for routed connectors so they don't render
        // sharp 90-degree joints. Each bend gets a quadratic Bezier whose
        // control point is the bend itself.
        internal static PathGeometry RoundedPath(List<Point> points, double radius)
        {
            var geom = new PathGeometry();
            // Returns an empty geometry, not null, so callers can assign it directly.
            if (points is null || points.Count < 2) return geom;
            var figure = new PathFigure { StartPoint = points[0], IsFilled = false, IsClosed = false };
            var current = points[0];
            // Only interior points are bends; the first and last points join by straight lines.
            for (int i = 1; i < points.Count - 1; i++)
            {
                var prev = points[i - 1];
                var bend = points[i];
                var next = points[i + 1];

                var v1 = bend - prev;
                var v2 = next - bend;
                var len1 = v1.Length;
                var len2 = v2.Length;
                // A zero-length neighbouring segment, from repeated points, has no direction to
                // normalize, so the path just runs straight to the bend.
                if (len1 < double.Epsilon || len2 < double.Epsilon)
                {
                    // The 0.01 threshold avoids adding line segments of almost zero length.
                    if ((bend - current).Length > 0.01)
                        figure.Segments.Add(new LineSegment(bend, isStroked: true));
                    current = bend;
                    continue;
                }
                v1.Normalize();
                v2.Normalize();
                var r = Math.Min(radius, Math.Min(len1, len2) / 2.0);
                var entry = bend - v1 * r; // dock at bend minus v1*r (back along incoming direction)
                var exit = bend + v2 * r;  // dock at bend plus v2*r  (forward along outgoing direction)

                if ((entry - current).Length > 0.01)
                    figure.Segments.Add(new LineSegment(entry, isStroked: true));
                figure.Segments.Add(new QuadraticBezierSegment(bend, exit, isStroked: true));
                // current tracks where the pen is, so the next straight segment starts after the
                // curve.
                current = exit;
            }
            var last = points[points.Count - 1];
            if ((last - current).Length > 0.01)
                figure.Segments.Add(new LineSegment(last, isStroked: true));
            geom.Figures.Add(figure);
            return geom;
        }

        /// <summary>
        /// When set to false, Visibility becomes Hidden rather than Collapsed, unless the source or
        /// sink is selected.
        /// </summary>
        public bool IsShowConnections
        {
            get { return isShowConnections; }
            set
            {
                isShowConnections = value;
                Visibility = value || IsSourceOrSinkSelected ? Visibility.Visible : Visibility.Hidden;
            }
        }

        private bool isSourceOrSinkSelected;
        public bool IsSourceOrSinkSelected
        {
            get { return isSourceOrSinkSelected; }
            set
            {
                isSourceOrSinkSelected = value;
                Visibility = IsShowConnections || value ? Visibility.Visible : Visibility.Hidden;
            }
        }

        /// <summary>
        /// Until the control has a FlowCanvas parent, the UpdatePathGeometry calls made by these
        /// setters find no canvas and build nothing. The geometry arrives once the control is in a
        /// canvas.
        /// </summary>
        public Connection(Connector source, Connector sink)
        {
            Sink = sink;
            Source = source;

            Panel.SetZIndex(this, 0);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);

            // A locked canvas ignores clicks on connections. Otherwise the connection is selected
            // only if it is not selected yet.
            if (VisualTreeHelper.GetParent(this) is FlowCanvas designer)
            {
                if (designer.IsLocked)
                {
                    return;
                }
                if (!IsSelected)
                {
                    designer.Select(this, true);
                }
            }
            e.Handled = false;  // Must be false so can bubble up to the Canvas.
        }

        private void OnConnectorPositionChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only connector moves trigger a reroute; other property changes on the connector are
            // ignored.
            if (e.PropertyName.Equals("Position"))
            {
                UpdatePathGeometry();
            }
        }

        /// <summary>
        /// If the canvas routes relationships itself, this only calls ScheduleRoute and returns.
        /// Otherwise it calls FindPaths and takes the first route, then calls UpdatePaths on the
        /// result. Each step that succeeds replaces Relationship, sets its IDs again and rebuilds
        /// the geometry.
        /// </summary>
        public void UpdatePathGeometry()
        {
            if (VisualTreeHelper.GetParent(this) is FlowCanvas canvas && canvas.RoutesRelationships)
            {
                canvas.ScheduleRoute();
                return;
            }
            if (Source != null && Sink != null)
            {
                var canvas2 = VisualTreeHelper.GetParent(this) as FlowCanvas;
                if (canvas2 != null)
                {
                    var fixedRelationships = new List<CanvasRelationship>();
                    // The current route is passed in the fixed list for FindPaths.
                    if (Relationship != null)
                        {
                            fixedRelationships.Add(Relationship);
                        }
                    var paths = OrthogonalPathRouter.FindPaths(canvas2, Source.ParentDesignerItem, Sink.GetPosition(), Sink.ParentDesignerItem, fixedRelationships);
                    if (paths.Count > 0)
                    {
                        Relationship = paths[0];

                        Relationship.SourceID = Source.ParentDesignerItem.ID;
                        Relationship.SinkID = Sink.ParentDesignerItem.ID;

                        PathGeometry = BuildPathGeometry();
                    }

                    // This runs whether or not FindPaths returned anything, so it gets either the
                    // new route or the previous Relationship, which may be null.
                    var newPath = OrthogonalPathRouter.UpdatePaths(canvas2, Source.ParentDesignerItem, Sink.ParentDesignerItem, Relationship);
                    if (newPath != null)
                    {
                        Relationship = newPath;

                        Relationship.SourceID = Source.ParentDesignerItem.ID;
                        Relationship.SinkID = Sink.ParentDesignerItem.ID;

                        PathGeometry = BuildPathGeometry();
                    }
                }
            }
        }

        /// <summary>
        /// Turns the relationship's lines into a list of points: the start of the first line, then
        /// the end of every line. For example, 3 lines give 4 points. It rounds bends with
        /// ConnectionCornerRadius, while SetRoute uses RouteCornerRadius.
        /// </summary>
        private PathGeometry BuildPathGeometry()
        {
            var geom = new PathGeometry();
            if (Relationship == null || Relationship.Lines == null || Relationship.Lines.Count == 0)
                return geom;

            var points = new List<Point>();
            for (int i = 0; i < Relationship.Lines.Count; i++)
            {
                var line = Relationship.Lines[i];
                if (i == 0)
                {
                    points.Add(line.GetStart());
                    points.Add(line.GetEnd());
                }
                else
                {
                    points.Add(line.GetEnd());
                }
            }

            if (points.Count < 2)
                return geom;

            var radius = Constants.ConnectionCornerRadius;
            // A single line needs no rounding and is drawn as one straight segment.
            if (points.Count == 2)
            {
                var simple = new PathFigure { StartPoint = points[0], IsFilled = false, IsClosed = false };
                simple.Segments.Add(new LineSegment(points[1], true));
                geom.Figures.Add(simple);
                return geom;
            }

            var figure = new PathFigure { StartPoint = points[0], IsFilled = false, IsClosed = false };
            var current = points[0];

            for (int i = 1; i < points.Count - 1; i++)
            {
                var prev = points[i - 1];
                var bend = points[i];
                var next = points[i + 1];

                var v1 = bend - prev;
                var v2 = next - bend;
                var len1 = v1.Length;
                var len2 = v2.Length;
                // Unlike RoundedPath, this case adds the line segment without the 0.01 length
                // check.
                if (len1 < double.Epsilon || len2 < double.Epsilon)
                {
                    figure.Segments.Add(new LineSegment(bend, true));
                    current = bend;
                    continue;
                }

                v1.Normalize();
                v2.Normalize();
                var r = Math.Min(radius, Math.Min(len1, len2) / 2.0);
                var entry = bend - v1 * r;
                var exit = bend + v2 * r;

                if ((entry - current).Length > 0.01)
                    figure.Segments.Add(new LineSegment(entry, true));
                figure.Segments.Add(new QuadraticBezierSegment(bend, exit, isStroked: true));

                current = exit;
            }

            var finalPoint = points[points.Count - 1];
            if ((finalPoint - current).Length > 0.01)
                figure.Segments.Add(new LineSegment(finalPoint, true));
            geom.Figures.Add(figure);
            return geom;
        }

        /// <summary>
        /// Reads the tangents at the start (fraction 0) and the end (fraction 1) of the path, and
        /// the point halfway along it for the label.
        /// </summary>
        private void UpdateAnchorPosition()
        {
            // Get the end point and angle of its tangent
            PathGeometry.GetPointAtFractionLength(0, out Point startPoint, out Point startTangent);
            PathGeometry.GetPointAtFractionLength(1, out Point endPoint, out Point endTangent);
            PathGeometry.GetPointAtFractionLength(0.5, out Point midPoint, out Point _);
            // Angle is inverted because y axis goes downwards
            AnchorAngleSource = Math.Atan2(-startTangent.Y, -startTangent.X) * 180 / Math.PI;
            AnchorAngleSink = Math.Atan2(endTangent.Y, endTangent.X) * 180 / Math.PI;

            // Moves the source anchor 4 tangent lengths into the path and the sink anchor 5
            // tangent lengths beyond the end.
            startPoint.Offset(startTangent.X * 4, startTangent.Y * 4);
            endPoint.Offset(endTangent.X * 5, endTangent.Y * 5);

            AnchorPositionSource = startPoint;
            AnchorPositionSink = endPoint;
            LabelPosition = midPoint;
        }

                public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Swapping the source unhooks the old connector's PropertyChanged handler and removes this
        /// from its Connections, then hooks the new one and reroutes. Assigning the same value does
        /// nothing; assigning null just detaches.
        /// </summary>
        public Connector Source
        {
            get
            {
                return source;
            }
            set
            {
                if (source != value)
                {
                    if (source != null)
                    {
                        source.PropertyChanged -= OnConnectorPositionChanged;

                        // Remove from old source so it refreshes
                        _ = source.Connections.Remove(this);
                    }

                    source = value;

                    if (source != null)
                    {
                        // Add to new source so it refreshes
                        source.Connections.Add(this);
                        source.PropertyChanged += OnConnectorPositionChanged;
                    }
                    UpdatePathGeometry();
                }
            }
        }

        /// <summary>
        /// Works the same way as Source, for the sink end.
        /// </summary>
        public Connector Sink
        {
            get
            {
                return sink;
            }

            set
            {
                if (sink != value)
                {
                    if (sink != null)
                    {
                        sink.PropertyChanged -= OnConnectorPositionChanged;

                        // Remove from old sink so it refreshes
                        _ = sink.Connections.Remove(this);
                    }

                    sink = value;

                    if (sink != null)
                    {
                        // Add to new sink so it refreshes
                        sink.Connections.Add(this);
                        sink.PropertyChanged += OnConnectorPositionChanged;
                    }
                    UpdatePathGeometry();
                }
            }
        }

        /// <summary>
        /// Compares by reference, so each newly built geometry counts as a change. Anchors and the
        /// label are recalculated before the notification, so bound arrowheads and the label update
        /// together with the path.
        /// </summary>
        public PathGeometry PathGeometry
        {
            get
            {
                return pathGeometry;
            }

            set
            {
                if (pathGeometry != value)
                {
                    pathGeometry = value;
                    UpdateAnchorPosition();

                    OnPropertyChanged("PathGeometry");
                }
            }
        }

        /// <summary>
        /// Like the other notifying properties below, this raises PropertyChanged only when the
        /// value really changes. The name string must match the property name for bindings to pick
        /// it up.
        /// </summary>
        public Point AnchorPositionSource
        {
            get
            {
                return anchorPositionSource;
            }

            set
            {
                if (anchorPositionSource != value)
                {
                    anchorPositionSource = value;
                    OnPropertyChanged("AnchorPositionSource");
                }
            }
        }

        public double AnchorAngleSource
        {
            get
            {
                return anchorAngleSource;
            }

            set
            {
                if (anchorAngleSource != value)
                {
                    anchorAngleSource = value;
                    OnPropertyChanged("AnchorAngleSource");
                }
            }
        }

        public Point AnchorPositionSink
        {
            get
            {
                return anchorPositionSink;
            }

            set
            {
                if (anchorPositionSink != value)
                {
                    anchorPositionSink = value;
                    OnPropertyChanged("AnchorPositionSink");
                }
            }
        }

        public double AnchorAngleSink
        {
            get
            {
                return anchorAngleSink;
            }

            set
            {
                if (anchorAngleSink != value)
                {
                    anchorAngleSink = value;
                    OnPropertyChanged("AnchorAngleSink");
                }
            }
        }

        public ArrowSymbol SourceArrowSymbol
        {
            get { return sourceArrowSymbol; }
            set
            {
                if (sourceArrowSymbol != value)
                {
                    sourceArrowSymbol = value;
                    OnPropertyChanged("SourceArrowSymbol");
                }
            }
        }

        public ArrowSymbol SinkArrowSymbol
        {
            get { return sinkArrowSymbol; }
            set
            {
                if (sinkArrowSymbol != value)
                {
                    sinkArrowSymbol = value;
                    OnPropertyChanged("SinkArrowSymbol");
                }
            }
        }

        public Point LabelPosition
        {
            get
            {
                return labelPosition;
            }

            set
            {
                if (labelPosition != value)
                {
                    labelPosition = value;
                    OnPropertyChanged("LabelPosition");
                }
            }
        }

        public DoubleCollection StrokeDashArray
        {
            get
            {
                return (strokeDashArray);
            }

            set
            {
                if (strokeDashArray != value)
                {
                    strokeDashArray = value;
                    OnPropertyChanged("StrokeDashArray");
                }
            }
        }

        /// <summary>
        /// Showing and hiding the adorner is tied to the change itself, so selecting an already
        /// selected connection adds nothing.
        /// </summary>
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }

            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");

                    if (isSelected)
                    {
                        ShowAdorner();
                    }
                    else
                    {
                        HideAdorner();
                    }
                }
            }
        }

        /// <summary>
        /// Creates the adorner on first use, once a FlowCanvas parent and its adorner layer exist,
        /// and only reshows it after that. If either is missing, nothing is shown and the next call
        /// tries again.
        /// </summary>
        private void ShowAdorner()
        {
            if (connectionAdorner is null)
            {
                FlowCanvas designer = VisualTreeHelper.GetParent(this) as FlowCanvas;
                if (designer != null)
                {
                    AdornerLayer layer = AdornerLayer.GetAdornerLayer(designer);
                    if (layer != null)
                    {
                        connectionAdorner = new ConnectionAdorner(designer, this);
                        layer.Add(connectionAdorner);
                    }
                }
            }
            if (connectionAdorner != null)
            {
                connectionAdorner.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Only hides the adorner and keeps the instance, so ShowAdorner can reuse it.
        /// </summary>
        internal void HideAdorner()
        {
            if (connectionAdorner != null)
            {
                connectionAdorner.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Steps run in this order: unhook the connector handlers, then remove the adorner while
        /// the parent canvas can still be reached, then clear both endpoints. Clearing the
        /// endpoints also removes this from their Connections lists. The adorner reference is
        /// cleared only if its layer was found.
        /// </summary>
        public void Connection_Unloaded(object sender, RoutedEventArgs args)
        {
            if (source != null)
            {
                source.PropertyChanged -= OnConnectorPositionChanged;
            }
            if (sink != null)
            {
                sink.PropertyChanged -= OnConnectorPositionChanged;
            }
            if (connectionAdorner != null)
            {
                FlowCanvas designer = VisualTreeHelper.GetParent(this) as FlowCanvas;
                if (designer != null)
                {
                    AdornerLayer layer = AdornerLayer.GetAdornerLayer(designer);
                    if (layer != null)
                    {
                        layer.Remove(connectionAdorner);
                        connectionAdorner = null;
                    }
                }
            }

            Source = null;
            Sink = null;
        }

        /// <summary>
        /// Takes an already computed relationship as it is. Unlike SetRoute, it leaves RoutePoints
        /// and the relationship's IDs unchanged.
        /// </summary>
        public void SetRelationship(CanvasRelationship relationship)
        {
            Relationship = relationship;
            PathGeometry = BuildPathGeometry();
            // When selected, calls ShowAdorner again, which creates the adorner if it does not
            // exist yet.
            if (IsSelected)
            {
                ShowAdorner();
            }
        }
    }
}
