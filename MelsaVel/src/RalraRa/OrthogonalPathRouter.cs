using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace RalraRa;

/// <summary>
/// Provides functionality for finding and drawing orthogonal paths between flow canvas items with automatic routing and obstacle avoidance.
/// </summary>
public static class OrthogonalPathRouter
{
    /// <summary>
    /// Updates the path between two flow canvas items, finding the optimal route that avoids obstacles.
    /// </summary>
    /// <param name="canvas">The flow canvas containing the items and pixel unit information.</param>
    /// <param name="source">The source flow canvas item.</param>
    /// <param name="sink">The sink flow canvas item.</param>
    /// <param name="relationship">The existing relationship to update, or null to create a new one.</param>
    /// <returns>The new canvas relationship, or null to keep the existing one.</returns>
    public static CanvasRelationship UpdatePaths(FlowCanvas canvas, FlowCanvasItem source, FlowCanvasItem sink, CanvasRelationship relationship)
    {
        // Candidates run from each of the source's four snapped connectors to each of the sink's
        // four snapped connectors, so up to sixteen side and target pairs are tried.
        var (p0, p1, p2, p3) = sink.GetConnectorPoints();

        // Snap points to grid
        p0 = canvas.AutoSnapPoint(p0);
        p1 = canvas.AutoSnapPoint(p1);
        p2 = canvas.AutoSnapPoint(p2);
        p3 = canvas.AutoSnapPoint(p3);

        var points = new List<Point> { p0, p1, p2, p3 };

        var possibility = new List<CanvasRelationship>();

        // Try all 4 connection points to find valid paths
        foreach (var point in points)
        {
            var relationships = FindRelationships(canvas, source, point, sink);
            possibility.AddRange(relationships);
        }

        // Filter out paths that cross the current relationship
        possibility = possibility.FindAll(r => !r.IsCrossedObjects(canvas, new List<CanvasRelationship> { relationship })).ToList();

        // Sort by length
        possibility.Sort((l, r) => l.Length() < r.Length() ? -1 : 1);

        // Get the first (shortest) path
        var first = possibility.FirstOrDefault();
        // If every candidate crosses something, null is returned and the caller keeps the existing
        // path.
        if (first != null)
        {
            // Return the new path if it's shorter or the old one crosses objects
            if (relationship == null || first.Length() < relationship.Length() || relationship.IsCrossedObjects(canvas, new List<CanvasRelationship>()))
            {
                // A candidate of equal length never replaces an existing path that crosses
                // nothing. The old path's crossing test passes no relationships to ignore.
                return first;
            }
        }

        // No better path found, return null to keep the old one
        return null;
    }

    /// <summary>
    /// Finds the optimal path(s) from a source to a point or sink item, considering existing relationships to ignore.
    /// </summary>
    /// <param name="canvas">The flow canvas containing the items and pixel unit information.</param>
    /// <param name="source">The source flow canvas item.</param>
    /// <param name="point">The target point.</param>
    /// <param name="sink">The sink flow canvas item, or null if targeting a point directly.</param>
    /// <param name="ignores">List of existing relationships to avoid when routing.</param>
    /// <returns>A list of candidate relationships representing possible paths.</returns>
    internal static List<CanvasRelationship> FindPaths(FlowCanvas canvas, FlowCanvasItem source, Point point, FlowCanvasItem sink, List<CanvasRelationship> ignores)
    {
        // With no sink, candidates are not checked for crossings and at most the single shortest
        // is returned. An empty candidate list falls through to the empty result at the end.
        if (sink == null)
        {
            // Simple routing to a point, prioritizing shortest path
            var possibility = FindRelationships(canvas, source, point, sink);
            possibility.Sort((a, b) => a.Length() < b.Length() ? -1 : 1);  // Sort ascending

            if (possibility.Count > 0)
            {
                var first = possibility.FirstOrDefault();
                return first != null ?
                    new List<CanvasRelationship> { first } :
                           new List<CanvasRelationship>();
            }
        }
        else
        {
            // Routing to a sink item, evaluate points by distance
            var snappedPoint = canvas.AutoSnapPoint(point);
            // Sink connectors are snapped the same way as the target inside FindRelationships, so
            // both ends sit on the same grid.
            var (p0, p1, p2, p3) = sink.GetConnectorPoints();

            p0 = canvas.AutoSnapPoint(p0);
            p1 = canvas.AutoSnapPoint(p1);
            p2 = canvas.AutoSnapPoint(p2);
            p3 = canvas.AutoSnapPoint(p3);
            var toPoints = new List<Point> { p0, p1, p2, p3 };

            // Sort points by distance to prioritize closest connections
            var sortedPoints = snappedPoint.DistanceSorted(toPoints);
            // DistanceSorted reorders toPoints in place, nearest to the snapped point first;
            // sortedPoints is that same list.
            var possibility = new List<CanvasRelationship>();

            // Evaluate each sorted point to find valid paths
            foreach (var sPoint in sortedPoints)
            {
                // At most one route per sink connector is kept: the shortest one that passes the
                // crossing test against ignores. So possibility follows the connector order by
                // distance.
                var relationships = FindRelationships(canvas, source, sPoint, sink)
                    .FindAll(relationship => !relationship.IsCrossedObjects(canvas, ignores));
                relationships.Sort((l, r) => l.Length() < r.Length() ? -1 : 1);  // Sort by length

                if (relationships.Count > 0)
                {
                    var best = relationships.FirstOrDefault();
                    if (best != null)
                    {
                        possibility.Add(best);
                    }
                }
            }

            // Return the found paths if available
            if (possibility.Count > 0)
            {
                // Mark as secondary if not the first path
                for (int i = 0; i < possibility.Count; i++)
                {
                    // The route to the nearest connector that produced one is primary; every other
                    // route is flagged secondary.
                    possibility[i].IsSecondary = i != 0;
                }

                return possibility;
            }

            // Final fallback: only avoid the sink frame and take the closest point's candidates
            foreach (var sPoint in sortedPoints)
            {
                // This loop returns on its first pass, so only the nearest connector is used. All
                // its candidates that avoid the sink's own frame are returned, shortest first, and
                // the list may be empty.
                var relationships = FindRelationships(canvas, source, sPoint, sink)
                    .FindAll(relationship => !relationship.IsCrossedObject(sink.GetObjectFrame()));
                relationships.Sort((l, r) => l.Length() < r.Length() ? -1 : 1);

                var best = relationships.FirstOrDefault();
                if (best != null)
                {
                    // Only the first candidate is flagged primary here; IsSecondary on the rest is
                    // left as FindRelationships built it.
                    best.IsSecondary = false;
                }

                return relationships;
            }
        }

        // Reached when there is no sink and no candidate at all.
        return new List<CanvasRelationship>();
    }

    /// <summary>
    /// Finds all possible orthogonal relationships (paths) between a source item and a point in four directions (top, bottom, left, right).
    /// </summary>
    /// <param name="canvas">The flow canvas containing the items and pixel unit information.</param>
    /// <param name="source">The source flow canvas item.</param>
    /// <param name="point">The target point.</param>
    /// <param name="sink">The sink flow canvas item, or null if targeting a point directly.</param>
    /// <returns>A list of candidate canvas relationships.</returns>
    private static List<CanvasRelationship> FindRelationships(FlowCanvas canvas, FlowCanvasItem source, Point point, FlowCanvasItem sink)
    {
        var possibility = new List<CanvasRelationship>();

        // Tuple positions are used as top, bottom, left and right: p0 feeds the top router, p1 the
        // bottom, p2 the left and p3 the right.
        var (p0, p1, p2, p3) = source.GetConnectorPoints();

        p0 = canvas.AutoSnapPoint(p0);
        p1 = canvas.AutoSnapPoint(p1);
        p2 = canvas.AutoSnapPoint(p2);
        p3 = canvas.AutoSnapPoint(p3);

        var target = canvas.AutoSnapPoint(point);

        // Candidates from all four sides are pooled. Both callers sort by length, so this order is
        // not a ranking.
        possibility.AddRange(DrawFromTheBottom(canvas, p1, target));
        possibility.AddRange(DrawFromTheTop(canvas, p0, target));
        possibility.AddRange(DrawFromTheLeft(canvas, p2, target));
        possibility.AddRange(DrawFromTheRight(canvas, p3, target));

        return possibility;
    }

    /// <summary>
    /// Generates a path drawing from the top connector (vertical-horizontal-vertical, VHV) to a target point.
    /// </summary>
    /// <param name="canvas">The flow canvas containing the pixel unit information.</param>
    /// <param name="from">The point to start drawing from (top connector).</param>
    /// <param name="to">The point to end drawing to (target).</param>
    /// <returns>A list of drawable canvas relationships in VHV formation.</returns>
    private static List<CanvasRelationship> DrawFromTheTop(FlowCanvas canvas, Point from, Point to)
    {
        var list = new List<CanvasRelationship>();
        var pu = canvas.PixelUnit;

        // Distances become whole PixelUnit steps, truncated: with PixelUnit 10, a gap of 55 gives
        // 5 steps.
        var hps = (int)(Math.Abs(from.X - to.X) / pu);  // How many pixels for horizontal distances
        var vps = (int)(Math.Abs(from.Y - to.Y) / pu);  // How many pixels for vertical distances

        // vps is split as h1 + h2 = vps, h1 the smaller half, for the two vertical legs of the Z
        // route; vps 7 gives 3 and 4.
        var isMod = ((vps % 2) > 0);
        var h1 = isMod ? (vps - 1) / 2 : (vps / 2);
        var h2 = isMod ? (vps + 1) / 2 : (vps / 2);
        var h3 = hps;

        // WPF Y grows downward, so up means the target lies above the start.
        var up = from.Y > to.Y;
        var right = from.X < to.X;

        // Special case H+1 for normal point
        if (hps != 0)
        {
            // Detour whenever the target is off to one side: leave upward, cross over, finish
            // moving down onto the target. Target above: rise vps+1 steps, then drop one.
            // Otherwise: rise one, then drop vps+1. With PixelUnit 10 and vps 3 that is 40 up and
            // 10 down, or 10 up and 40 down.
            var tv = pu * vps;
            var vl = up ? (tv + pu) : pu;
            var tv2 = tv - vl + (pu * 2);

            var l1 = new CanvasLine(LineOrientation.Vertical, false, pu);
            l1.SnapToPixelFrom(from, vl);

            var l2 = new CanvasLine(LineOrientation.Horizontal, right, pu);
            l2.SnapToPixelFrom(l1.GetEnd(), pu * hps);

            var l3 = new CanvasLine(LineOrientation.Vertical, true, pu);
            l3.SnapToPixelFrom(l2.GetEnd(), tv2);

            list.Add(new CanvasRelationship(pu, l1, l2, l3));
        }

        // The remaining routes leave straight upward, so they are only built when the target is at
        // least one step above.
        if (vps < 1 || to.Y > from.Y)
        {
            return list;
        }

        if (hps == 0)
        {
            // If no horizontal distance, draw a simple vertical line
            var l1 = new CanvasLine(LineOrientation.Vertical, false, pu);
            l1.SnapToPixelFrom(from, pu * vps);

            list.Add(new CanvasRelationship(pu, l1));
        }
        else
        {
            // L route: climb the full height, then run across, ending horizontally at the target.
            var l1 = new CanvasLine(LineOrientation.Vertical, false, pu);
            l1.SnapToPixelFrom(from, pu * vps);

            var l2 = new CanvasLine(LineOrientation.Horizontal, right, pu);
            l2.SnapToPixelFrom(l1.GetEnd(), pu * hps);

            list.Add(new CanvasRelationship(pu, l1, l2));

            // The Z route needs two vertical legs of at least one step each.
            if (vps < 2)
            {
                return list;
            }

            // Z route: climb h1, cross the full width, climb h2, ending vertically at the target.
            var l3 = new CanvasLine(LineOrientation.Vertical, false, pu);
            l3.SnapToPixelFrom(from, pu * h1);

            var l4 = new CanvasLine(LineOrientation.Horizontal, right, pu);
            l4.SnapToPixelFrom(l3.GetEnd(), pu * h3);

            var l5 = new CanvasLine(LineOrientation.Vertical, false, pu);
            l5.SnapToPixelFrom(l4.GetEnd(), pu * h2);
            list.Insert(0, new CanvasRelationship(pu, l3, l4, l5));  // Insert at 0 for priority
        }

        return list;
    }

    /// <summary>
    /// Generates a path drawing from the bottom connector (vertical-horizontal-vertical, VHV) to a target point.
    /// </summary>
    /// <param name="canvas">The flow canvas containing the pixel unit information.</param>
    /// <param name="from">The point to start drawing from (bottom connector).</param>
    /// <param name="to">The point to end drawing to (target).</param>
    /// <returns>A list of drawable canvas relationships in VHV formation.</returns>
    private static List<CanvasRelationship> DrawFromTheBottom(FlowCanvas canvas, Point from, Point to)
    {
        var list = new List<CanvasRelationship>();

        var pu = canvas.PixelUnit;

        var hps = (int)(Math.Abs(from.X - to.X) / pu);  // How many pixels for horizontal distances
        var vps = (int)(Math.Abs(from.Y - to.Y) / pu);  // How many pixels for vertical distances

        var isMod = ((vps % 2) > 0);
        var h1 = isMod ? (vps - 1) / 2 : (vps / 2);
        var h2 = isMod ? (vps + 1) / 2 : (vps / 2);
        var h3 = hps;

        var up = from.Y > to.Y;
        var right = from.X < to.X;

        // Special case H+1 for normal point
        if (hps != 0)
        {
            var tv = pu * vps;
            // Mirror of the top detour. Leave downward one step when the target is above, or vps+1
            // steps when it is below, then finish moving up onto the target.
            var vl = up ? pu : (tv + pu);
            var tv2 = tv - vl + (pu * 2);

            var l1 = new CanvasLine(LineOrientation.Vertical, true, pu);
            l1.SnapToPixelFrom(from, vl);

            var l2 = new CanvasLine(LineOrientation.Horizontal, right, pu);
            l2.SnapToPixelFrom(l1.GetEnd(), pu * hps);

            var l3 = new CanvasLine(LineOrientation.Vertical, false, pu);
            l3.SnapToPixelFrom(l2.GetEnd(), tv2);

            list.Add(new CanvasRelationship(pu, l1, l2, l3));
        }

        // Direct routes leave straight downward, so they need the target at least one step below.
        if (vps < 1 || to.Y < from.Y)
        {
            return list;
        }

        if (hps == 0)
        {
            // If no horizontal distance, draw a simple vertical line
            var l1 = new CanvasLine(LineOrientation.Vertical, true, pu);
            l1.SnapToPixelFrom(from, pu * vps);

            list.Add(new CanvasRelationship(pu, l1));
        }
        else
        {
            var l1 = new CanvasLine(LineOrientation.Vertical, true, pu);
            l1.SnapToPixelFrom(from, pu * vps);

            var l2 = new CanvasLine(LineOrientation.Horizontal, right, pu);
            l2.SnapToPixelFrom(l1.GetEnd(), pu * hps);

            list.Add(new CanvasRelationship(pu, l1, l2));

            if (vps < 2)
            {
                return list;
            }

            // Z route: h1 down, across, then h2 down; vps 5 gives 2 and 3.
            var l3 = new CanvasLine(LineOrientation.Vertical, true, pu);
            l3.SnapToPixelFrom(from, pu * h1);

            var l4 = new CanvasLine(LineOrientation.Horizontal, right, pu);
            l4.SnapToPixelFrom(l3.GetEnd(), pu * h3);

            var l5 = new CanvasLine(LineOrientation.Vertical, true, pu);
            l5.SnapToPixelFrom(l4.GetEnd(), pu * h2);
            list.Insert(0, new CanvasRelationship(pu, l3, l4, l5));  // Insert at 0 for priority
        }

        return list;
    }

    /// <summary>
    /// Generates a path drawing from the left connector (horizontal-vertical-horizontal, HVH) to a target point.
    /// </summary>
    /// <param name="canvas">The flow canvas containing the pixel unit information.</param>
    /// <param name="from">The point to start drawing from (left connector).</param>
    /// <param name="to">The point to end drawing to (target).</param>
    /// <returns>A list of drawable canvas relationships in HVH formation.</returns>
    private static List<CanvasRelationship> DrawFromTheLeft(FlowCanvas canvas, Point from, Point to)
    {
        var list = new List<CanvasRelationship>();

        var pu = canvas.PixelUnit;

        var hps = (int)(Math.Abs(from.X - to.X) / pu);  // How many pixels for horizontal distances
        var vps = (int)(Math.Abs(from.Y - to.Y) / pu);  // How many pixels for vertical distances

        // Here hps is split into the Z route's two horizontal legs, h1 + h2 = hps, and h3 is the
        // vertical leg.
        var isMod = ((hps % 2) > 0);
        var h1 = isMod ? (hps - 1) / 2 : (hps / 2);
        var h2 = isMod ? (hps + 1) / 2 : (hps / 2);
        var h3 = vps;

        // True here means the target is below the start, the reverse of the top and bottom
        // routers.
        var up = from.Y < to.Y;
        var right = from.X < to.X;

        // Special case H+1 for normal point
        if (vps != 0)
        {
            // Detour when the target is off vertically. Target to the right: go left one step,
            // then finish moving right hps+1 steps. Otherwise: go left hps+1 steps, then finish
            // with one step right.
            var th = pu * hps;
            var hl = right ? (pu) : (th + pu);
            var th2 = th - hl + (pu * 2);

            var l1 = new CanvasLine(LineOrientation.Horizontal, false, pu);
            l1.SnapToPixelFrom(from, hl);

            var l2 = new CanvasLine(LineOrientation.Vertical, up, pu);
            l2.SnapToPixelFrom(l1.GetEnd(), (pu * vps));

            var l3 = new CanvasLine(LineOrientation.Horizontal, true, pu);
            l3.SnapToPixelFrom(l2.GetEnd(), th2);

            list.Add(new CanvasRelationship(pu, l1, l2, l3));
        }

        // Direct routes leave straight left, so they need the target at least one step to the
        // left.
        if (hps < 1 || to.X > from.X)
        {
            return list;
        }

        if (vps == 0)
        {
            // If no vertical distance, draw simple horizontal
            var l1 = new CanvasLine(LineOrientation.Horizontal, false, pu);
            l1.SnapToPixelFrom(from, pu * hps);

            list.Add(new CanvasRelationship(pu, l1));
        }
        else
        {
            var l1 = new CanvasLine(LineOrientation.Horizontal, false, pu);
            l1.SnapToPixelFrom(from, pu * hps);

            var l2 = new CanvasLine(LineOrientation.Vertical, up, pu);
            l2.SnapToPixelFrom(l1.GetEnd(), pu * vps);

            list.Add(new CanvasRelationship(pu, l1, l2));

            if (hps < 2)
            {
                return list;
            }

            var l3 = new CanvasLine(LineOrientation.Horizontal, false, pu);
            l3.SnapToPixelFrom(from, pu * h1);

            var l4 = new CanvasLine(LineOrientation.Vertical, up, pu);
            l4.SnapToPixelFrom(l3.GetEnd(), pu * h3);

            var l5 = new CanvasLine(LineOrientation.Horizontal, false, pu);
            l5.SnapToPixelFrom(l4.GetEnd(), pu * h2);
            list.Insert(0, new CanvasRelationship(pu, l3, l4, l5));  // Insert at 0
        }

        return list;
    }

    /// <summary>
    /// Generates a path drawing from the right connector (horizontal-vertical-horizontal, HVH) to a target point.
    /// </summary>
    /// <param name="canvas">The flow canvas containing the pixel unit information.</param>
    /// <param name="from">The point to start drawing from (right connector).</param>
    /// <param name="to">The point to end drawing to (target).</param>
    /// <returns>A list of drawable canvas relationships in HVH formation.</returns>
    private static List<CanvasRelationship> DrawFromTheRight(FlowCanvas canvas, Point from, Point to)
    {
        var list = new List<CanvasRelationship>();

        var pu = canvas.PixelUnit;

        var hps = (int)(Math.Abs(from.X - to.X) / pu);  // How many pixels for horizontal distances
        var vps = (int)(Math.Abs(from.Y - to.Y) / pu);  // How many pixels for vertical distances

        var isMod = ((hps % 2) > 0);
        var h1 = isMod ? (hps - 1) / 2 : (hps / 2);
        var h2 = isMod ? (hps + 1) / 2 : (hps / 2);
        var h3 = vps;

        var up = from.Y < to.Y;
        var right = from.X < to.X;

        // Special case H+1 for normal point
        if (vps != 0)
        {
            // Mirror of the left detour. Step right once when the target is to the left, or hps+1
            // steps when it is to the right, then finish moving left onto it.
            var th = pu * hps;
            var hl = right ? (th + pu) : (pu);
            var th2 = th - hl + (pu * 2);

            var l1 = new CanvasLine(LineOrientation.Horizontal, true, pu);
            l1.SnapToPixelFrom(from, hl);

            var l2 = new CanvasLine(LineOrientation.Vertical, up, pu);
            l2.SnapToPixelFrom(l1.GetEnd(), pu * vps);

            var l3 = new CanvasLine(LineOrientation.Horizontal, false, pu);
            l3.SnapToPixelFrom(l2.GetEnd(), th2);

            list.Add(new CanvasRelationship(pu, l1, l2, l3));
        }

        // Direct routes need the target at least one step to the right.
        if (hps < 1 || to.X < from.X)
        {
            return list;
        }

        if (vps == 0)
        {
            // If no vertical distance, draw simple horizontal
            var l1 = new CanvasLine(LineOrientation.Horizontal, true, pu);
            l1.SnapToPixelFrom(from, pu * hps);
            list.Add(new CanvasRelationship(pu, l1));
            return list;
        }

        // Same L and Z routes as the other sides, written without an else because the straight
        // case returns early.
        var line1 = new CanvasLine(LineOrientation.Horizontal, true, pu);
        line1.SnapToPixelFrom(from, pu * hps);

        var line2 = new CanvasLine(LineOrientation.Vertical, up, pu);
        line2.SnapToPixelFrom(line1.GetEnd(), pu * vps);

        list.Add(new CanvasRelationship(pu, line1, line2));

        if (hps < 2)
        {
            return list;
        }

        var line3 = new CanvasLine(LineOrientation.Horizontal, true, pu);
        line3.SnapToPixelFrom(from, pu * h1);

        var line4 = new CanvasLine(LineOrientation.Vertical, up, pu);
        line4.SnapToPixelFrom(line3.GetEnd(), pu * h3);

        var line5 = new CanvasLine(LineOrientation.Horizontal, true, pu);
        line5.SnapToPixelFrom(line4.GetEnd(), pu * h2);
        list.Insert(0, new CanvasRelationship(pu, line3, line4, line5));  // Insert at 0

        return list;
    }
}
