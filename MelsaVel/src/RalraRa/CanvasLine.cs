/*
 * Models one horizontal or vertical segment of a connector drawn on a WPF Canvas. It stores the
 * segment's ends as pixel points and also as whole-cell counts on a grid whose cell size is
 * PixelUnit. A line is built from two arbitrary points by Between, which picks the dominant axis
 * and drops the other, or from a start point and length by SnapToPixelFrom, which rounds both onto
 * the grid. Direction records which end drawing began at, so GetStart and GetEnd recover the drawn
 * order. The hit tests and the dictionary round trip work from the unit counts rather than the raw
 * points.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
namespace RalraRa
{
    /// <summary>
    /// The unit counts drive Length, both IsCrossedObject overloads and GetDataObject, while Source
    /// and Sink feed only GetStart, GetEnd, GetHead and GetTail.
    /// </summary>
    public class CanvasLine
    {
        /// <summary>
        /// Between and SnapToPixelFrom put this at the left or upper end, and Sink shares its
        /// cross-axis coordinate, so the pair forms a flat or upright segment.
        /// </summary>
        Point Source;
        Point Sink;

        public LineOrientation Orientation { get; private set; }
        /// <summary>
        /// True when the line was drawn from Source toward Sink, that is rightward or downward;
        /// false when it was drawn toward Source.
        /// </summary>
        public bool Direction { get; private set; }
        public double PixelUnit { get; private set; }
        /// <summary>
        /// Grid cell of the line's position; WUnit and HUnit are the span along the axis, and
        /// Between and SnapToPixelFrom set the cross-axis span to zero.
        /// </summary>
        public int XUnit { get; private set; }
        public int YUnit { get; private set; }
        public int WUnit { get; private set; }
        public int HUnit { get; private set; }
        public string Name { get; set; }
        /// <summary>
        /// Leaves Source, Sink and every unit count at zero; Between, SnapToPixelFrom or
        /// SetObjectData must place the line before it is measured or hit tested.
        /// </summary>
        public CanvasLine(LineOrientation orientation, bool direction, double pixelUnit,  string name="")
        {
            Orientation = orientation;
            Direction = direction;
            PixelUnit = pixelUnit;
            Name = name;
        }

        /// <summary>
        /// Returns the point where drawing began: Source when Direction is true, otherwise Sink;
        /// GetEnd is the mirror image of this.
        /// </summary>
        public Point GetStart()
        {
            if(Direction)
            {
                return GetTail();
            }
            else
            {
                return GetHead();
            }
        }

        public Point GetEnd()
        {
            if (Direction)
            {
                return GetHead();
            }
            else
            {
                return GetTail();
            }
        }

        public static CanvasLine Between(Point start, Point end, double pixelUnit)
        {
            // The test is strict, so equal spans become vertical; for example (0,0) to (10,10) is
            // treated as a vertical line.
            bool orientation = Math.Abs(end.Y - start.Y) < Math.Abs(end.X - start.X);
            bool direction = orientation ? end.X >= start.X : end.Y >= start.Y;
            CanvasLine line = new CanvasLine(orientation ? LineOrientation.Horizontal : LineOrientation.Vertical,
                direction, pixelUnit);
            line.Source = new Point(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y));
            // The cross-axis offset is discarded, so a slightly slanted pair such as (25,10) and
            // (5,12) becomes the flat segment from (5,10) to (25,10), with Direction false.
            line.Sink = orientation? new Point(Math.Max(start.X, end.X), line.Source.Y): new Point(line.Source.X, Math.Max(start.Y, end.Y));
            // Position is floored but span is rounded: with pixelUnit 10 and Source (5,10), XUnit
            // is 0 and YUnit is 1, while the 20-pixel span gives WUnit 2, so the grid rectangle
            // can start left of Source.
            line.XUnit = (int)Math.Floor(line.Source.X / pixelUnit);
            line.YUnit = (int)Math.Floor(line.Source.Y / pixelUnit);
            line.WUnit = orientation ? (int)Math.Round((line.Sink.X - line.Source.X) / pixelUnit) : 0;
            line.HUnit = orientation ? 0 : (int)Math.Round((line.Sink.Y - line.Source.Y) / pixelUnit);

            return line;
        }

        public Point GetHead()
        {
            return Sink;
        }

        public Point GetTail()
        {
            return Source;
        }

        public double Length()
        {
            // The result comes from the rounded unit span and not from Source and Sink, so the
            // example above gives 2 × 10 = 20.
            return Orientation == LineOrientation.Horizontal ? WUnit * PixelUnit : HUnit * PixelUnit;
        }

        public bool IsCrossedObject(FrameworkElement obj)
        {
            // Canvas.GetLeft and GetTop return NaN for an element with no position set, and every
            // comparison with NaN is false, so such an element is never reported as crossed.
            Rect rectA = new Rect(Canvas.GetLeft(obj), Canvas.GetTop(obj), obj.ActualWidth, obj.ActualHeight);
            Rect rectB = new Rect(XUnit * PixelUnit, YUnit * PixelUnit, WUnit * PixelUnit, HUnit * PixelUnit);
            // A horizontal line crosses when its Y lies within the element's height, edges
            // included, and the X intervals overlap. With PixelUnit 10, units (0,1,2,0) give the
            // span 0–20 at y 10; a 10×10 rect at (15,5) has centres 10 and 20, and 10 < 10 + 5, so
            // it crosses. Because the comparison is strict, touching an edge does not count.
            if(Orientation == LineOrientation.Horizontal)
            {
                if (rectB.Y <= (rectA.Y + rectA.Height) && rectB.Y >= rectA.Y)
                {
                    return (Math.Abs(rectB.X + rectB.Width / 2 - (rectA.X + rectA.Width / 2))) < (rectB.Width / 2 + rectA.Width / 2);
                }
            }
            else if (rectB.X <= (rectA.X + rectA.Width) && rectB.X >= rectA.X)
            {
                // The vertical case mirrors the horizontal one: X must lie within the element's
                // width, then the Y intervals must overlap strictly.
                return (Math.Abs(rectB.Y + rectB.Height / 2 - (rectA.Y + rectA.Height / 2))) < (rectB.Height / 2 + rectA.Height / 2);
            }
            return false;
        }

        /// <summary>
        /// Applies the same test as the element overload, but takes the rectangle directly instead
        /// of reading Canvas attached positions.
        /// </summary>
        public bool IsCrossedObject(Rect rect)
        {
            Rect rectA = rect;
            Rect rectB = new Rect(XUnit * PixelUnit, YUnit * PixelUnit, WUnit * PixelUnit, HUnit * PixelUnit);
            if (Orientation == LineOrientation.Horizontal)
            {
                if (rectB.Y <= (rectA.Y + rectA.Height) && rectB.Y >= rectA.Y)
                {
                    return (Math.Abs(rectB.X + rectB.Width / 2 - (rectA.X + rectA.Width / 2))) < (rectB.Width / 2 + rectA.Width / 2);
                }
            }
            else if (rectB.X <= (rectA.X + rectA.Width) && rectB.X >= rectA.X)
            {
                return (Math.Abs(rectB.Y + rectB.Height / 2 - (rectA.Y + rectA.Height / 2))) < (rectB.Height / 2 + rectA.Height / 2);
            }
            return false;
        }

        /// <summary>
        /// Transform turns the drawn start point into the left or upper end, then the private
        /// overloads snap position and span. With PixelUnit 10, a horizontal line with Direction
        /// false, origin (56,20) and length 34 first gets Source (22,20). It then rounds to XUnit 2
        /// and WUnit 3, ending with Source (20,20) and Sink (50,20).
        /// </summary>
        public void SnapToPixelFrom(Point origin, int length)
        {
            Source = Transform(origin, length);
            SnapToPixelFrom(Source, length, false, false);
        }

        void SnapToPixelFrom(Point origin, double length, bool freezeX, bool freezeY)
        {
            // Expresses the line as a zero-thickness rectangle so that the size overload rounds
            // position and span the same way.
            Rect rect = TranformFrom(origin, length);
            SnapToPixelFrom(rect.Location, rect.Size, freezeX, freezeY);
        }

        void SnapToPixelFrom(Point origin, Size size, bool freezeX, bool freezeY)
        {
            // Expects PixelUnit of at least 1, because its truncated value is the divisor;
            // fractional pixels in every input are dropped before rounding.
            int unit = (int)PixelUnit;
            int x = (int)origin.X;
            int y = (int)origin.Y;
            int width = (int)size.Width;
            int height = (int)size.Height;

            // yr holds the x remainder and xr the y remainder, while hr is the width remainder and
            // wr the height remainder; each test below reads the matching one.
            int yr = x % unit;
            int xr = y % unit;
            int hr = width % unit;
            int wr = height % unit;

            // Rounds to the nearest cell with halves going down: for unit 10, 16 has remainder 6
            // and becomes 26, which is cell 2, while 15 stays in cell 1. Negative coordinates give
            // negative remainders, so they never round up and the division truncates toward zero.
            if (yr > unit / 2)
            {
                x = x + unit;
            }
            if (xr > unit / 2)
            {
                y = y + unit;
            }
            if (hr > unit / 2)
            {
                width = width + unit;
            }
            if (wr > unit / 2)
            {
                height = height + unit;
            }
            XUnit = x / unit;
            YUnit = y / unit;
            WUnit = width / unit;
            HUnit = height / unit;
           
            // Source and Sink are built from the unit counts, so both ends sit on the grid.
            Source = new Point(XUnit * PixelUnit, YUnit * PixelUnit);
            if (Orientation == LineOrientation.Horizontal)
            {
                Sink = new Point(Source.X + WUnit * PixelUnit, Source.Y);
            }
            else
            {
                Sink = new Point(Source.X, Source.Y + HUnit * PixelUnit);
            }
        }

        Point Transform(Point origin, int length)
        {
            // Returns the left or upper end. It is unchanged when Direction is true and otherwise
            // moved back by length along the axis; for example, vertical (30,80) with length 50
            // gives (30,30).
            if (Orientation == LineOrientation.Horizontal)
            {
                if (Direction)
                {
                    return new Point(origin.X, origin.Y);
                }
                else
                {
                    return new Point(origin.X - length, origin.Y);
                }
            }
            else
            {
                if (Direction)
                {
                    return new Point(origin.X, origin.Y);
                }
                else
                {
                    return new Point(origin.X, origin.Y - length);
                }
            }
        }

        Rect TranformFrom(Point origin, double length)
        {
            if (Orientation == LineOrientation.Horizontal)
            {
                return new Rect(origin.X, origin.Y, length, 0);
            }
            else
            {
                return new Rect(origin.X, origin.Y, 0, length);
            }
        }

        public Dictionary<string, object> GetDataObject()
        {
            // Saves grid-aligned pixels derived from the units, not the raw Source and Sink, so a
            // line built by Between records its floored position.
            return new Dictionary<string, object>()
            {
                { "direction", Direction },
                { "orientation", Orientation.ToInt() },
                { "position", new  Dictionary<string, object>()
                    {
                        { "x", (int)(XUnit * PixelUnit) },
                        { "y", (int)(YUnit * PixelUnit) },
                        { "w", (int)(WUnit * PixelUnit) },
                        { "h", (int)(HUnit * PixelUnit) },
                    }
                }
            };
        }

        public void SetObjectData(Dictionary<string, object> data)
        {

            // Entries of the wrong type are ignored and keep the previous value, except
            // orientation, which resets to Horizontal when it is absent or not a long; any value
            // other than 1 also means Horizontal.
            if (data.ContainsKey("direction"))
            {
                var value = data["direction"];
                if (value is bool b)
                {
                    Direction = b;
                }
            }
            if (data.ContainsKey("orientation") && data["orientation"] is long o)
            {
                Orientation = o == 1 ? LineOrientation.Vertical : LineOrientation.Horizontal;
            }
            else
            {
                Orientation = LineOrientation.Horizontal;
            }
            if (data.ContainsKey("position"))
            {
                if (data["position"] is Dictionary<string, object> dict)
                {
                    if (dict.ContainsKey("x"))
                    {
                        var value = dict["x"];
                        // Only boxed long values are accepted, so an int or double is skipped.
                        // Pixels map back by truncating division, so x 25 with PixelUnit 10 gives
                        // XUnit 2.
                        if (value is long l)
                        {
                            XUnit = (int)(l / PixelUnit);
                        }
                    }
                    if (dict.ContainsKey("y"))
                    {
                        var value = dict["y"];
                        if (value is long l)
                        {
                            YUnit = (int)(l / PixelUnit);
                        }
                    }
                    if (dict.ContainsKey("w"))
                    {
                        var value = dict["w"];
                        if (value is long l)
                        {
                            WUnit = (int)(l / PixelUnit);
                        }
                    }
                    if (dict.ContainsKey("h"))
                    {
                        var value = dict["h"];
                        if (value is long l)
                        {
                            HUnit = (int)(l / PixelUnit);
                        }
                    }
                }
            }
            // Rebuilds the endpoints from the units; the cross-axis span is not used, so a
            // horizontal line stays flat even if h was nonzero.
            Source = new Point(XUnit * PixelUnit, YUnit * PixelUnit);
            if (Orientation == LineOrientation.Horizontal)
            {
                Sink = new Point(Source.X + WUnit * PixelUnit, Source.Y);
            }
            else
            {
                Sink = new Point(Source.X, Source.Y + HUnit * PixelUnit);
            }
        }
    }
}
