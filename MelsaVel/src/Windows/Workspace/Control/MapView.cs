/*
 * Decodes a spatial cell's bytes into a GeoJSON-like dictionary, keeps it, and redraws it on a
 * clipped canvas whenever the geometry or the pane's size changes. ParseGeometryBinary chooses the
 * decoder from the connection's driver and calls Reload. Reload clears the canvas and has Collect
 * flatten the shape into lists of points, lines and polygon rings. It then fits their bounding box
 * into the pane with one scale for both axes, and draws polygons first, then lines, then point
 * markers and pins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;

namespace MelsaVel.Source.Windows.Workspace.Control
{
    /// <summary>
    /// Quick look's map pane: draws a spatial cell (WKB, decoded as the connection's driver stores
    /// it) scaled to fit the pane, x to the right and y upwards. Points are dots; with pins shown
    /// every vertex gets a pin.
    /// </summary>
    public class MapView : UserControl
    {
        public DatabaseService DatabaseSv { get; set; }
        public bool IsPinShowed { get; set; }

        private readonly Canvas canvas = new Canvas { ClipToBounds = true };
        /// <summary>
        /// The decoded shape, kept so Reload can draw it again at any size; null leaves the canvas
        /// empty.
        /// </summary>
        private Dictionary<string, object> geometry;

        private const double Padding = 16;
        private const double PinRadius = 4;

        public MapView()
        {
            Content = canvas;
            SizeChanged += MapViewSizeChanged;
        }

        private void MapViewSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The scale depends on ActualWidth and ActualHeight, so every resize redraws.
            Reload();
        }

        /// <summary>
        /// MySQL and MariaDB store the SRID before the WKB; the other drivers store PostGIS' EWKB.
        /// </summary>
        public void ParseGeometryBinary(byte[] binary)
        {
            // With no service or connection the driver is null, and the PostGIS decoder is used.
            var driver = DatabaseSv?.connection?.Driver();
            var decoder = driver == SQLDriver.MySQL || driver == SQLDriver.MariaDB
                ? GeometryData.GeoDecoder.MySQL
                : GeometryData.GeoDecoder.PostGIS;
            // A null binary clears the geometry, so Reload only empties the canvas.
            geometry = binary == null ? null : new GeometryData(binary, binary.Length, decoder).Coordinates();
            Reload();
        }

        public void Reload()
        {
            canvas.Children.Clear();
            // A pane no wider or taller than both paddings (32 px) has no room to draw.
            if (geometry == null || ActualWidth <= Padding * 2 || ActualHeight <= Padding * 2)
                return;

            var points = new List<Point>();
            var lines = new List<List<Point>>();
            var polygons = new List<List<List<Point>>>();
            Collect(geometry, points, lines, polygons);

            // Every coordinate is gathered only to find the bounding box.
            var all = points.Concat(lines.SelectMany(line => line)).Concat(polygons.SelectMany(polygon => polygon.SelectMany(ring => ring))).ToList();
            if (all.Count == 0)
                return;
            double minX = all.Min(p => p.X), maxX = all.Max(p => p.X);
            double minY = all.Min(p => p.Y), maxY = all.Max(p => p.Y);
            // The 1e-9 floor avoids dividing by zero for a single point or a line along one axis.
            // For a 10 by 5 extent in a 232 by 132 pane, the drawable 200 by 100 gives min(20, 20)
            // = 20, so the shape keeps its proportions.
            double spanX = Math.Max(maxX - minX, 1e-9), spanY = Math.Max(maxY - minY, 1e-9);
            double scale = Math.Min((ActualWidth - Padding * 2) / spanX, (ActualHeight - Padding * 2) / spanY);
            // Centre the drawing; a single point lands in the middle.
            double offsetX = (ActualWidth - spanX * scale) / 2;
            double offsetY = (ActualHeight - spanY * scale) / 2;
            // Canvas y grows downwards, so y is measured up from the bottom edge to put north at
            // the top.
            Point ToView(Point p) => new Point(offsetX + (p.X - minX) * scale, ActualHeight - offsetY - (p.Y - minY) * scale);

            // The theme brush is used when it exists; otherwise steel blue.
            var stroke = (Brush)TryFindResource("CommonTextBrush") ?? Brushes.SteelBlue;
            foreach (var polygon in polygons)
            {
                // With EvenOdd, an area inside an even number of rings is left unfilled, so inner
                // rings show as holes.
                var figure = new PathGeometry { FillRule = FillRule.EvenOdd };
                // A ring needs at least two points to become a closed figure; shorter rings are
                // skipped.
                foreach (var ring in polygon.Where(ring => ring.Count > 1))
                {
                    var viewRing = ring.Select(ToView).ToList();
                    figure.Figures.Add(new PathFigure(viewRing[0], viewRing.Skip(1).Select(p => (PathSegment)new LineSegment(p, true)), true));
                }
                canvas.Children.Add(new Path { Data = figure, Stroke = stroke, StrokeThickness = 1.5, Fill = new SolidColorBrush(Color.FromArgb(0x40, 0x46, 0x82, 0xB4)) });
            }
            // A line of fewer than two points cannot be drawn and is dropped.
            foreach (var line in lines.Where(line => line.Count > 1))
            {
                canvas.Children.Add(new Polyline { Points = new PointCollection(line.Select(ToView)), Stroke = stroke, StrokeThickness = 2 });
            }
            foreach (var point in points)
            {
                // Markers are added after the shapes, so they are drawn on top of them.
                AddMarker(ToView(point), IsPinShowed ? Brushes.OrangeRed : stroke);
            }
            if (IsPinShowed)
            {
                foreach (var vertex in lines.SelectMany(line => line).Concat(polygons.SelectMany(polygon => polygon.SelectMany(ring => ring))))
                {
                    AddMarker(ToView(vertex), Brushes.OrangeRed);
                }
            }
        }

        private void AddMarker(Point at, Brush fill)
        {
            // The ellipse's corner is set back by PinRadius so that the marker is centred on the
            // point.
            var marker = new Ellipse { Width = PinRadius * 2, Height = PinRadius * 2, Fill = fill };
            Canvas.SetLeft(marker, at.X - PinRadius);
            Canvas.SetTop(marker, at.Y - PinRadius);
            canvas.Children.Add(marker);
        }

        /// <summary>
        /// Walks the GeoJSON-like dictionary of GeometryData.Coordinates.
        /// </summary>
        private static void Collect(Dictionary<string, object> shape, List<Point> points, List<List<Point>> lines, List<List<List<Point>>> polygons)
        {
            // A missing or unknown type matches no case, and nothing is collected from that shape.
            shape.TryGetValue("type", out var typeValue);
            shape.TryGetValue("coordinates", out var coordinates);
            switch (typeValue as string)
            {
                case "Point":
                    if (ToPoint(coordinates) is Point point) points.Add(point);
                    break;
                case "MultiPoint":
                    // MultiPoint coordinates are a list of positions, the same shape as a line's.
                    points.AddRange(ToLine(coordinates));
                    break;
                case "LineString":
                    lines.Add(ToLine(coordinates));
                    break;
                case "MultiLineString":
                    foreach (var line in AsList(coordinates)) lines.Add(ToLine(line));
                    break;
                case "Polygon":
                    polygons.Add(AsList(coordinates).Select(ToLine).ToList());
                    break;
                case "MultiPolygon":
                    foreach (var polygon in AsList(coordinates)) polygons.Add(AsList(polygon).Select(ToLine).ToList());
                    break;
                case "GeometryCollection":
                    if (shape.TryGetValue("geometries", out var geometries))
                    {
                        foreach (var child in AsList(geometries).OfType<Dictionary<string, object>>())
                            Collect(child, points, lines, polygons);
                    }
                    break;
            }
        }

        /// <summary>
        /// A string is an IEnumerable of chars, so it is excluded; any non-list value yields an
        /// empty sequence.
        /// </summary>
        private static IEnumerable<object> AsList(object value) => value as System.Collections.IEnumerable is { } list && value is not string
            ? list.Cast<object>()
            : Enumerable.Empty<object>();

        private static Point? ToPoint(object value)
        {
            // Only double values count, and any numbers after the first two (a Z or M value) are
            // ignored. A position with fewer than two doubles gives null.
            var numbers = AsList(value).OfType<double>().ToList();
            return numbers.Count >= 2 ? new Point(numbers[0], numbers[1]) : null;
        }

        private static List<Point> ToLine(object value)
        {
            return AsList(value).Select(ToPoint).Where(point => point.HasValue).Select(point => point.Value).ToList();
        }

        public void Cleanup()
        {
            // The size handler is detached and the shape is dropped, so the control stops
            // redrawing.
            SizeChanged -= MapViewSizeChanged;
            geometry = null;
            canvas.Children.Clear();
        }
    }
}
