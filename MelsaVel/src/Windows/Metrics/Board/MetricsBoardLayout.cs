/*
 * Computes board positions for metric nodes. Arrange drops unusable arrows, gives each node that
 * touches an arrow a level equal to its longest chain of parents, and lays each level out as one
 * column (Right) or one row (Down). Within a level, nodes are ordered by where their parents sit
 * in the earlier levels, so levels must be placed in ascending order. Nodes with no arrows are
 * then flowed into wrapped rows below the graph. FreeSlot scans a visible area on the board grid
 * for the first spot of a given size that keeps clear of existing frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace MelsaVel.Source.Windows.Metrics.Board;

public static class MetricsBoardLayout
{
    /// <summary>
    /// Gap separates neighbours within a level and wrapped orphan rows, StepGap separates levels
    /// and the orphan block, and RowWidth is the minimum wrap width for orphans.
    /// </summary>
    public const int Gap = 1;
    public const int StepGap = 3;
    public const int RowWidth = 40;

    public enum Direction
    {
        Right,
        Down
    }

    public sealed class Node
    {
        public Node(string id, int width, int height, int x, int y)
        {
            Id = id;
            Width = width;
            Height = height;
            X = x;
            Y = y;
        }

        public string Id { get; }
        public int Width { get; }
        public int Height { get; }
        public int X { get; }
        public int Y { get; }
    }

    public static Dictionary<string, (int X, int Y)> Arrange(
        IList<Node> nodes,
        IList<(string From, string To)> arrows,
        Direction direction)
    {
        var ids = new HashSet<string>(nodes.Select(node => node.Id));
        // Sorting by Y and then X makes ties within a level keep the current top-to-bottom,
        // left-to-right order; if an Id repeats, its first index is kept.
        var ordered = nodes.OrderBy(node => node.Y).ThenBy(node => node.X).ToList();
        var originalIndex = new Dictionary<string, int>();
        for (int i = 0; i < ordered.Count; i++)
            if (!originalIndex.ContainsKey(ordered[i].Id)) originalIndex[ordered[i].Id] = i;

        // Arrows that name an unknown Id or point a node at itself are ignored for levels and for
        // the connected set.
        var validArrows = arrows
            .Where(edge => ids.Contains(edge.From) && ids.Contains(edge.To) && edge.From != edge.To)
            .ToList();

        var parents = new Dictionary<string, List<string>>();
        foreach (var edge in validArrows)
        {
            if (!parents.TryGetValue(edge.To, out var values))
            {
                values = new List<string>();
                parents[edge.To] = values;
            }
            if (!values.Contains(edge.From)) values.Add(edge.From);
        }

        var joined = new HashSet<string>(validArrows.SelectMany(edge => new[] { edge.From, edge.To }));
        var levels = new Dictionary<string, int>();
        var visiting = new HashSet<string>();

        // Gives a node's longest path from a node without parents, memoized in levels. A node
        // reached again while still being visited returns -1, so a cycle edge adds 0, and each
        // result is clamped to at least 0. For example, with A→B, B→C and A→C, C gets level 2.
        int Level(string id)
        {
            if (levels.TryGetValue(id, out int cached)) return cached;
            if (visiting.Contains(id)) return -1;
            visiting.Add(id);
            int value = 0;
            if (parents.TryGetValue(id, out var values) && values.Count > 0)
            {
                value = int.MinValue;
                foreach (var parent in values) value = Math.Max(value, Level(parent) + 1);
            }
            visiting.Remove(id);
            levels[id] = Math.Max(0, value);
            return levels[id];
        }

        // Groups connected nodes by level, in reading order.
        var components = new Dictionary<int, List<Node>>();
        foreach (var node in ordered)
        {
            if (!joined.Contains(node.Id)) continue;
            int key = Level(node.Id);
            if (!components.TryGetValue(key, out var component))
            {
                component = new List<Node>();
                components[key] = component;
            }
            component.Add(node);
        }

        var result = new Dictionary<string, (int X, int Y)>();
        var order = new Dictionary<string, int>();
        int crossStart = 0;
        int maxCross = 0;
        int maxMain = 0;

        // Ascending keys ensure every parent already has a slot in order before its children are
        // sorted by ParentOrder.
        foreach (var key in components.Keys.OrderBy(key => key))
        {
            var component = components[key]
                .OrderBy(node => ParentOrder(node.Id, parents, order))
                .ThenBy(node => originalIndex.TryGetValue(node.Id, out int value) ? value : 0)
                .ToList();

            int main = 0;
            int componentCross = 0;
            for (int i = 0; i < component.Count; i++)
            {
                var node = component[i];
                order[node.Id] = i;
                if (direction == Direction.Right)
                {
                    result[node.Id] = (crossStart, main);
                    main += node.Height + Gap;
                    componentCross = Math.Max(componentCross, node.Width);
                }
                else
                {
                    result[node.Id] = (main, crossStart);
                    main += node.Width + Gap;
                    componentCross = Math.Max(componentCross, node.Height);
                }
            }

            // Whatever the direction, maxCross ends up holding the X extent of the graph and
            // maxMain its Y extent.
            if (direction == Direction.Right)
            {
                maxCross = crossStart + componentCross;
                maxMain = Math.Max(maxMain, main - Gap);
            }
            else
            {
                maxMain = crossStart + componentCross;
                maxCross = Math.Max(maxCross, main - Gap);
            }
            crossStart += componentCross + StepGap;
        }

        var orphans = ordered.Where(node => !joined.Contains(node.Id)).ToList();
        // For example, with wrap 40 and two orphans of width 20, the first goes at x 0, and the
        // second would end at 41, so it starts a new row.
        int wrap = Math.Max(maxCross, RowWidth);
        int x = 0;
        // When no node is connected, the orphans start at the top instead of below an empty graph.
        int y = result.Count == 0 ? 0 : maxMain + StepGap;
        int rowHeight = 0;
        foreach (var node in orphans)
        {
            // The x > 0 check puts a node wider than wrap on a row of its own rather than wrapping
            // forever.
            if (x > 0 && x + node.Width > wrap)
            {
                x = 0;
                y += rowHeight + Gap;
                rowHeight = 0;
            }
            result[node.Id] = (x, y);
            x += node.Width + Gap;
            rowHeight = Math.Max(rowHeight, node.Height);
        }
        return result;
    }

    /// <summary>
    /// Returns the average slot of the parents already placed, or 0 when there are none, so such
    /// nodes sort first.
    /// </summary>
    private static double ParentOrder(string id, Dictionary<string, List<string>> parents, Dictionary<string, int> order)
    {
        if (!parents.TryGetValue(id, out var values)) return 0;
        var orders = values.Where(order.ContainsKey).Select(parent => order[parent]).ToList();
        return orders.Count == 0 ? 0 : orders.Sum() / (double)orders.Count;
    }

    public static Point? FreeSlot(Size size, Rect visible, IList<Rect> frames)
    {
        const double grid = MetricsBoardSchema.GridSize;
        // Starts one grid step inside the rounded-up corner; with a grid of 10 and a left edge of
        // 15, x starts at 30.
        double startX = Math.Ceiling(visible.Left / grid) * grid + grid;
        double startY = Math.Ceiling(visible.Top / grid) * grid + grid;
        // Each frame is widened by grid - 1 on every side, so a candidate must leave at least that
        // much space around existing frames.
        var margins = frames
            .Select(frame => new Rect(frame.X - grid + 1, frame.Y - grid + 1,
                Math.Max(0, frame.Width + ((grid - 1) * 2)),
                Math.Max(0, frame.Height + ((grid - 1) * 2))))
            .ToList();

        for (double y = startY; y + size.Height <= visible.Bottom; y += grid)
        {
            for (double x = startX; x + size.Width <= visible.Right; x += grid)
            {
                var candidate = new Rect(x, y, size.Width, size.Height);
                if (!margins.Any(frame => Overlaps(frame, candidate))) return new Point(x, y);
            }
        }
        return null;
    }

    /// <summary>
    /// The strict comparisons mean that rectangles which only share an edge do not count as
    /// overlapping.
    /// </summary>
    public static bool Overlaps(Rect first, Rect second)
    {
        return first.Left < second.Right && second.Left < first.Right
            && first.Top < second.Bottom && second.Top < first.Bottom;
    }
}
