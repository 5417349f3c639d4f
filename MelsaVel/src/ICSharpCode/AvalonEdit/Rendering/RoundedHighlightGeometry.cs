/*
 * Builds one frozen WPF geometry with rounded corners around a set of row rectangles, such as the
 * per-line pieces of a highlight. CreateOutline cleans and sorts the rows with MergeSpans. If no
 * two rows overlap vertically, it walks each stack of edge-sharing rows into a clockwise list of
 * Corner values; otherwise CreateBranchedOutline lets WPF union the rectangles. Both paths feed
 * their points through AddCorner, which drops redundant points, and then through DrawOutline,
 * which turns each corner into an arc sized by its limit and its two edges.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Rendering
{
	/// <summary>
	/// Computes one outline for a document highlight's visual lines.
	/// </summary>
	internal static class RoundedHighlightGeometry
	{
		internal static Geometry CreateOutline(
			IList<Rect> rows, double maximumRadius)
		{
			if (rows.Count == 0)
				return null;

			// A NaN or negative radius becomes 0, which gives square corners.
			maximumRadius = double.IsNaN(maximumRadius) ? 0
				: Math.Max(0, maximumRadius);

			rows = MergeSpans(rows);
			if (rows.Count == 0)
				return null;

			// The rows are sorted by top, so a top above the previous bottom means two rows share
			// vertical space and cannot be traced as a simple stack.
			for (int i = 1; i < rows.Count; i++)
				if (rows[i].Top < rows[i - 1].Bottom)
					return CreateBranchedOutline(rows, maximumRadius);

			StreamGeometry geometry = new StreamGeometry {
				FillRule = FillRule.Nonzero,
			};
			List<Corner> outline = new List<Corner>(rows.Count * 4 + 4);
			using (StreamGeometryContext context = geometry.Open()) {
				int start = 0;
				while (start < rows.Count) {
					// Rows are grouped while each one's top equals the previous bottom and they
					// overlap horizontally; each group becomes a separate closed figure.
					int end = start;
					while (end + 1 < rows.Count
						&& CanJoin(rows[end], rows[end + 1]))
						end++;

					outline.Clear();
					Rect first = rows[start];
					AddCorner(outline, maximumRadius, first.TopLeft,
						first.Width / 2);
					AddCorner(outline, maximumRadius, first.TopRight,
						first.Width / 2);

					// Walks down the right side. A step between rows is limited to half their
					// overlap, so for rows (0,0,100,20) and (0,20,60,20) the corners (100,20) and
					// (60,20) get limit 30.
					for (int i = start; i <= end; i++) {
						Rect row = rows[i];
						double halfWidth = i < end
							? Overlap(row, rows[i + 1]) / 2
							: row.Width / 2;
						AddCorner(outline, maximumRadius, row.BottomRight,
							halfWidth);
						if (i < end)
							AddCorner(outline, maximumRadius,
								rows[i + 1].TopRight, halfWidth);
					}

					AddCorner(outline, maximumRadius,
						rows[end].BottomLeft, rows[end].Width / 2);

					// Walks back up the left side. In the example above, the outline ends as
					// (0,0),(100,0),(100,20),(60,20),(60,40),(0,40), because AddCorner drops the
					// duplicate and collinear left-edge points.
					for (int i = end; i >= start; i--) {
						Rect row = rows[i];
						double halfWidth = i > start
							? Overlap(rows[i - 1], row) / 2
							: row.Width / 2;
						AddCorner(outline, maximumRadius, row.TopLeft,
							halfWidth);
						if (i > start)
							AddCorner(outline, maximumRadius,
								rows[i - 1].BottomLeft, halfWidth);
					}

					// The final corner repeats the starting top-left corner.
					outline.RemoveAt(outline.Count - 1);
					DrawOutline(context, outline);
					start = end + 1;
				}
			}
			geometry.Freeze();
			return geometry;
		}

		/// <summary>
		/// Returns a new list without empty or non-positive rows, sorted by CompareRows, with rows
		/// in the same band joined. The caller's list is not changed.
		/// </summary>
		private static IList<Rect> MergeSpans(IList<Rect> source)
		{
			List<Rect> spans = new List<Rect>(source.Count);
			bool ordered = true;
			int write;
			foreach (Rect row in source) {
				if (row.IsEmpty || row.Width <= 0 || row.Height <= 0)
					continue;
				if (spans.Count > 0 && CompareRows(spans[spans.Count - 1], row) > 0)
					ordered = false;
				spans.Add(row);
			}
			// The sort is skipped when the input already arrives in order.
			if (!ordered)
				spans.Sort(CompareRows);

			write = 0;
			for (int read = 0; read < spans.Count; read++) {
				Rect item = spans[read];
				if (write > 0) {
					Rect previous = spans[write - 1];
					// Touching counts as joinable: (0,0,10,20) and (10,0,5,20) become (0,0,15,20).
					if (previous.Top == item.Top
						&& previous.Bottom == item.Bottom
						&& item.Left <= previous.Right) {
						// Rect is a struct, so the widened copy must be written back.
						previous.Union(item);
						spans[write - 1] = previous;
						continue;
					}
				}
				spans[write++] = item;
			}
			spans.RemoveRange(write, spans.Count - write);
			return spans;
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

		/// <summary>
		/// Each row is drawn as its own rectangle figure, and WPF computes the union outline; every
		/// corner then gets the same radius.
		/// </summary>
		private static Geometry CreateBranchedOutline(IList<Rect> rows,
			double maximumRadius)
		{
			StreamGeometry source = new StreamGeometry {
				FillRule = FillRule.Nonzero,
			};
			List<double> xs = new List<double>(rows.Count * 2);
			List<double> ys = new List<double>(rows.Count * 2);
			using (StreamGeometryContext context = source.Open()) {
				foreach (Rect row in rows) {
					context.BeginFigure(row.TopLeft, true, true);
					context.LineTo(row.TopRight, true, false);
					context.LineTo(row.BottomRight, true, false);
					context.LineTo(row.BottomLeft, true, false);
					xs.Add(row.Left);
					xs.Add(row.Right);
					ys.Add(row.Top);
					ys.Add(row.Bottom);
				}
			}
			// The radius is capped at half the smallest positive gap between any two edge
			// coordinates, so arcs cannot span a narrow step. If there is no positive gap,
			// MinimumStep returns infinity and the cap has no effect.
			maximumRadius = Math.Min(maximumRadius,
				Math.Min(MinimumStep(xs), MinimumStep(ys)) / 2);

			// Flattening leaves only straight segments, which is why just LineSegment and
			// PolyLineSegment are read below.
			PathGeometry path = source.GetOutlinedPathGeometry()
				.GetFlattenedPathGeometry();
			StreamGeometry geometry = new StreamGeometry {
				FillRule = path.FillRule,
			};
			using (StreamGeometryContext context = geometry.Open()) {
				foreach (PathFigure figure in path.Figures) {
					List<Corner> outline = new List<Corner>();
					AddCorner(outline, maximumRadius,
						figure.StartPoint, maximumRadius);
					foreach (PathSegment segment in figure.Segments) {
						if (segment is LineSegment line)
							AddCorner(outline, maximumRadius, line.Point,
								maximumRadius);
						else if (segment is PolyLineSegment poly)
							foreach (Point point in poly.Points)
								AddCorner(outline, maximumRadius, point,
									maximumRadius);
					}
					// A closing point equal to the start is removed so that the start point is not
					// rounded twice.
					if (outline.Count > 1
						&& outline[0].Point == outline[outline.Count - 1].Point)
						outline.RemoveAt(outline.Count - 1);
					if (outline.Count >= 3)
						DrawOutline(context, outline);
				}
			}
			geometry.Freeze();
			return geometry;
		}

		/// <summary>
		/// Sorts the given list in place.
		/// </summary>
		private static double MinimumStep(List<double> coordinates)
		{
			coordinates.Sort();
			double result = double.PositiveInfinity;
			for (int i = 1; i < coordinates.Count; i++) {
				double step = coordinates[i] - coordinates[i - 1];
				if (step > 0)
					result = Math.Min(result, step);
			}
			return result;
		}

		private static double Overlap(Rect previous, Rect next)
		{
			return Math.Min(previous.Right, next.Right)
				- Math.Max(previous.Left, next.Left);
		}

		/// <summary>
		/// Exact equality is required; rows that meet only at a corner (overlap 0) stay apart.
		/// </summary>
		private static bool CanJoin(Rect previous, Rect next)
		{
			return previous.Bottom == next.Top && Overlap(previous, next) > 0;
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

		/// <summary>
		/// Skips a repeated point, and removes the last corner when the new point continues in the
		/// same direction (cross product 0, dot product positive). Each corner's limit is capped by
		/// maximumRadius.
		/// </summary>
		private static void AddCorner(List<Corner> outline, double maximumRadius,
			Point point, double limit)
		{
			int count = outline.Count;
			if (count > 0 && outline[count - 1].Point == point)
				return;
			if (count > 1) {
				Vector direction = outline[count - 1].Point - outline[count - 2].Point;
				Vector next = point - outline[count - 1].Point;
				if (Vector.CrossProduct(direction, next) == 0
					&& Vector.Multiply(direction, next) > 0)
					outline.RemoveAt(count - 1);
			}
			outline.Add(new Corner(point, Math.Min(maximumRadius, limit)));
		}

		private static void DrawOutline(StreamGeometryContext context,
			List<Corner> outline)
		{
			for (int i = 0; i < outline.Count; i++) {
				Corner corner = outline[i];
				// The indices wrap, so the first corner's previous point is the last one.
				Point previous = outline[(i + outline.Count - 1) % outline.Count].Point;
				Point next = outline[(i + 1) % outline.Count].Point;
				Vector before = corner.Point - previous;
				Vector after = next - corner.Point;
				double beforeLength = before.Length;
				double afterLength = after.Length;
				// Half the shorter edge keeps neighbouring arcs apart. For corner (100,0) between
				// (0,0) and (100,20) with limit 4, the radius is min(4, 10) = 4, and the arc runs
				// from (96,0) to (100,4).
				double radius = Math.Min(corner.Limit,
					Math.Min(beforeLength, afterLength) / 2);
				Point start = corner.Point - before * (radius / beforeLength);
				Point end = corner.Point + after * (radius / afterLength);

				if (i == 0)
					context.BeginFigure(start, true, true);
				else
					context.LineTo(start, true, false);

				if (radius > 0) {
					// Corners that turn right in screen coordinates (convex) arc clockwise, and
					// concave steps such as (60,20) arc counterclockwise.
					SweepDirection direction = Vector.CrossProduct(before, after) > 0
						? SweepDirection.Clockwise
						: SweepDirection.Counterclockwise;
					context.ArcTo(end, new Size(radius, radius), 0,
						false, direction, true, false);
				} else {
					context.LineTo(corner.Point, true, false);
				}
			}
		}
	}
}
