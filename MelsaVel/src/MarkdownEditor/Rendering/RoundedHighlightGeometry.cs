/*
 * Turns highlight rectangles, such as one per text row, into one frozen geometry whose corners are
 * rounded by up to maximumRadius. MergeSpans drops empty rectangles, sorts by top, bottom and
 * left, and fuses touching pieces of the same row. Cleanly stacked rows are grouped into runs and
 * traced clockwise as polygons of Corner points; vertically overlapping rows instead get WPF's
 * union outline, whose vertices are rounded the same way. DrawOutline turns each Corner into an
 * arc capped by its limit and by half its shorter edge.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace MelsaVel.Source.MarkdownEditor.Rendering
{
	internal static class RoundedHighlightGeometry
	{
		internal static Geometry CreateOutline(IList<Rect> rows, double maximumRadius)
		{
			if (rows.Count == 0)
				return null;
			// NaN or a negative radius becomes 0, which gives square corners.
			maximumRadius = double.IsNaN(maximumRadius) ? 0 : Math.Max(0, maximumRadius);
			rows = MergeSpans(rows);
			if (rows.Count == 0)
				return null;

			// After sorting, a row that starts above the previous row's bottom overlaps it
			// vertically and cannot be traced as one stacked column.
			for (int i = 1; i < rows.Count; i++)
			{
				if (rows[i].Top < rows[i - 1].Bottom)
					return CreateBranchedOutline(rows, maximumRadius);
			}

			var result = new StreamGeometry { FillRule = FillRule.Nonzero };
			var outline = new List<Corner>(rows.Count * 4 + 4);
			using (StreamGeometryContext context = result.Open())
			{
				int start = 0;
				while (start < rows.Count)
				{
					int end = start;
					// Extends the run while the next row starts exactly at this row's bottom and
					// shares some width with it.
					while (end + 1 < rows.Count && CanJoin(rows[end], rows[end + 1]))
						end++;

					outline.Clear();
					Rect first = rows[start];
					// Down the right side, each joint adds this row's bottom-right and the next
					// row's top-right; up the left side adds the mirrored pair, so the path runs
					// clockwise on screen.
					AddCorner(outline, maximumRadius, first.TopLeft, first.Width / 2);
					AddCorner(outline, maximumRadius, first.TopRight, first.Width / 2);
					for (int row = start; row <= end; row++)
					{
						Rect current = rows[row];
						// At a joint, both corners share the overlap, so each may use half of it.
						// Example: rows spanning 0..100 and 20..60 overlap by 40, capping those
						// corners at 20.
						double limit = row < end ? Overlap(current, rows[row + 1]) / 2 : current.Width / 2;
						AddCorner(outline, maximumRadius, current.BottomRight, limit);
						if (row < end)
							AddCorner(outline, maximumRadius, rows[row + 1].TopRight, limit);
					}
					AddCorner(outline, maximumRadius, rows[end].BottomLeft, rows[end].Width / 2);
					for (int row = end; row >= start; row--)
					{
						Rect current = rows[row];
						double limit = row > start ? Overlap(rows[row - 1], current) / 2 : current.Width / 2;
						AddCorner(outline, maximumRadius, current.TopLeft, limit);
						if (row > start)
							AddCorner(outline, maximumRadius, rows[row - 1].BottomLeft, limit);
					}
					// The last corner added is the first row's top-left again, which is already at
					// index 0 of the closed figure.
					outline.RemoveAt(outline.Count - 1);

					DrawOutline(context, outline);
					start = end + 1;
				}
			}
			result.Freeze();
			return result;
		}

		private static IList<Rect> MergeSpans(IList<Rect> source)
		{
			var rows = new List<Rect>(source.Count);
			bool sorted = true;
			foreach (Rect row in source)
			{
				if (row.IsEmpty || row.Width <= 0 || row.Height <= 0)
					continue;
				if (rows.Count > 0 && CompareRows(rows[rows.Count - 1], row) > 0)
					sorted = false;
				rows.Add(row);
			}
			// Sorting is skipped when the input already arrives in order.
			if (!sorted)
				rows.Sort(CompareRows);

			int rowCount = 0;
			for (int i = 0; i < rows.Count; i++)
			{
				Rect row = rows[i];
				if (rowCount > 0)
				{
					Rect previous = rows[rowCount - 1];
					// Same band and touching or overlapping horizontally (lefts ascend after
					// sorting), so the union is one contiguous span.
					if (previous.Top == row.Top && previous.Bottom == row.Bottom && row.Left <= previous.Right)
					{
						previous.Union(row);
						rows[rowCount - 1] = previous;
						continue;
					}
				}
				rows[rowCount++] = row;
			}
			rows.RemoveRange(rowCount, rows.Count - rowCount);
			return rows;
		}

		private static int CompareRows(Rect a, Rect b)
		{
			int result = a.Top.CompareTo(b.Top);
			if (result == 0)
				result = a.Bottom.CompareTo(b.Bottom);
			if (result == 0)
				result = a.Left.CompareTo(b.Left);
			return result;
		}

		private static Geometry CreateBranchedOutline(IList<Rect> rows, double maximumRadius)
		{
			var source = new StreamGeometry { FillRule = FillRule.Nonzero };
			var horizontalCoordinates = new List<double>(rows.Count * 2);
			var verticalCoordinates = new List<double>(rows.Count * 2);
			using (StreamGeometryContext context = source.Open())
			{
				foreach (Rect row in rows)
				{
					context.BeginFigure(row.TopLeft, true, true);
					context.LineTo(row.TopRight, true, false);
					context.LineTo(row.BottomRight, true, false);
					context.LineTo(row.BottomLeft, true, false);
					horizontalCoordinates.Add(row.Left);
					horizontalCoordinates.Add(row.Right);
					verticalCoordinates.Add(row.Top);
					verticalCoordinates.Add(row.Bottom);
				}
			}

			// Caps the radius at half the smallest gap between distinct edge coordinates, so arcs
			// from nearby edges cannot cross. Example: edges at x 0, 10 and 13 give a gap of 3 and
			// a cap of 1.5.
			maximumRadius = Math.Min(maximumRadius,
				Math.Min(MinimumStep(horizontalCoordinates), MinimumStep(verticalCoordinates)) / 2);
			// The outlined geometry is the union boundary of the rectangles; flattening leaves
			// only straight segments, whose end points become corners.
			PathGeometry flattened = source.GetOutlinedPathGeometry().GetFlattenedPathGeometry();
			var result = new StreamGeometry { FillRule = flattened.FillRule };
			using (StreamGeometryContext context = result.Open())
			{
				foreach (PathFigure figure in flattened.Figures)
				{
					var outline = new List<Corner>();
					AddCorner(outline, maximumRadius, figure.StartPoint, maximumRadius);
					foreach (PathSegment segment in figure.Segments)
					{
						if (segment is LineSegment line)
						{
							AddCorner(outline, maximumRadius, line.Point, maximumRadius);
							continue;
						}
						if (segment is PolyLineSegment polyline)
						{
							foreach (Point point in polyline.Points)
								AddCorner(outline, maximumRadius, point, maximumRadius);
						}
					}
					// A closing point equal to the start would make a zero-length edge.
					if (outline.Count > 1 && outline[0].Point == outline[outline.Count - 1].Point)
						outline.RemoveAt(outline.Count - 1);
					if (outline.Count >= 3)
						DrawOutline(context, outline);
				}
			}
			result.Freeze();
			return result;
		}

		private static double MinimumStep(List<double> coordinates)
		{
			coordinates.Sort();
			double result = double.PositiveInfinity;
			for (int i = 1; i < coordinates.Count; i++)
			{
				double step = coordinates[i] - coordinates[i - 1];
				if (step > 0)
					result = Math.Min(result, step);
			}
			return result;
		}

		private static double Overlap(Rect previous, Rect next)
		{
			return Math.Min(previous.Right, next.Right) - Math.Max(previous.Left, next.Left);
		}

		private static bool CanJoin(Rect previous, Rect next)
		{
			return previous.Bottom == next.Top && Overlap(previous, next) > 0;
		}

		private static void AddCorner(List<Corner> outline, double maximumRadius, Point point, double limit)
		{
			int count = outline.Count;
			if (count > 0 && outline[count - 1].Point == point)
				return;
			if (count > 1)
			{
				Vector incoming = outline[count - 1].Point - outline[count - 2].Point;
				Vector outgoing = point - outline[count - 1].Point;
				// Parallel edges in the same direction mean the previous point lies on a straight
				// edge, so that point is dropped instead of being rounded.
				if (Vector.CrossProduct(incoming, outgoing) == 0 && Vector.Multiply(incoming, outgoing) > 0)
					outline.RemoveAt(count - 1);
			}
			outline.Add(new Corner(point, Math.Min(maximumRadius, limit)));
		}

		private static void DrawOutline(StreamGeometryContext context, List<Corner> outline)
		{
			for (int i = 0; i < outline.Count; i++)
			{
				Corner corner = outline[i];
				Point previous = outline[(i + outline.Count - 1) % outline.Count].Point;
				Point next = outline[(i + 1) % outline.Count].Point;
				Vector before = corner.Point - previous;
				Vector after = next - corner.Point;
				double beforeLength = before.Length;
				double afterLength = after.Length;
				// Half the shorter edge keeps this arc from meeting its neighbour's. Example:
				// limit 4 with edges of 6 and 20 gives radius 3.
				double radius = Math.Min(corner.Limit, Math.Min(beforeLength, afterLength) / 2);
				Point entry = corner.Point - before * (radius / beforeLength);
				Point exit = corner.Point + after * (radius / afterLength);

				if (i == 0)
					context.BeginFigure(entry, true, true);
				else
					context.LineTo(entry, true, false);

				if (radius > 0)
				{
					// With y pointing down in WPF, a positive cross product is a clockwise turn on
					// screen.
					SweepDirection sweep = Vector.CrossProduct(before, after) > 0
						? SweepDirection.Clockwise : SweepDirection.Counterclockwise;
					context.ArcTo(exit, new Size(radius, radius), 0, false, sweep, true, false);
				}
				else
				{
					context.LineTo(corner.Point, true, false);
				}
			}
		}

		private readonly struct Corner
		{
			internal readonly Point Point;
			internal readonly double Limit;

			internal Corner(Point point, double limit)
			{
				Point = point;
				Limit = limit;
			}
		}
	}
}
