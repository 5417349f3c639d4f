/*
 * Computes diagram positions. Arrange resets each object's size, colour, component and rank, then
 * splits objects into those named by some relation and the rest. It groups the related objects
 * into connected components, ranks each component by longest path and lays the ranks out as
 * left-to-right columns, stacking components top to bottom. Unrelated objects are packed into a
 * grid to the right of the components, or at the left padding when there are none.
 * AssignLaneIndexes is separate; its orderings read the current Y positions and heights, so
 * results depend on when it runs relative to Arrange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Windows.Diagram
{
    public sealed class DiagramLayoutService
    {
        /// <summary>
        /// Spacing in diagram units: EdgePadding is the margin from the origin, ColumnGap separates
        /// rank columns and grid cells, RowGap separates stacked cards, ComponentGap separates
        /// components vertically, and OrphanGap separates the components from the unrelated grid.
        /// </summary>
        private const double EdgePadding = 30;
        private const double ColumnGap = 60;
        private const double RowGap = 30;
        private const double ComponentGap = 30;
        private const double OrphanGap = 60;

        public void Arrange(List<DiagramObjectModel> objects, List<DiagramRelationModel> relations,
            DiagramArrangeMode mode, double viewportWidth, double viewportHeight)
        {
            // An empty object list returns at once, so relation lane values are left as they were.
            if (objects.Count == 0)
                return;

            // Every object is reset first, so one that ends up unrelated keeps the default colours
            // and component index -1, and later layout math works on normalized sizes.
            foreach (var item in objects)
            {
                item.Width = DiagramObjectView.NormalizeWidth(item.Width);
                item.Height = DiagramObjectView.NormalizeHeight(item.Height, item.ColumnCount);
                item.ComponentIndex = -1;
                item.Background = DiagramColorHelper.DefaultBackground;
                item.Foreground = DiagramColorHelper.ForegroundFor(item.Background);
                item.Rank = 0;
            }

            // An object counts as related if its Id is any relation endpoint, even when the other
            // endpoint is not in objects; such an object becomes a one-object component.
            var relatedIds = new HashSet<string>(DiagramIdentity.Comparer);
            foreach (var relation in relations)
            {
                relatedIds.Add(relation.SourceId);
                relatedIds.Add(relation.TargetId);
            }
            // Ids must be unique under ordinal comparison, because ToDictionary throws on a
            // duplicate key.
            var byId = objects.ToDictionary(o => o.Id, DiagramIdentity.Comparer);
            var related = objects.Where(o => relatedIds.Contains(o.Id)).ToList();
            var unrelated = objects.Where(o => !relatedIds.Contains(o.Id)).ToList();

            var components = BuildConnectedComponents(related, relations);
            double currentY = EdgePadding;
            double arrangedRight = EdgePadding;
            for (int componentIndex = 0; componentIndex < components.Count; componentIndex++)
            {
                var component = components[componentIndex];
                foreach (var item in component)
                {
                    item.ComponentIndex = componentIndex;
                    item.Background = DiagramColorHelper.ComponentBrush(componentIndex);
                    item.Foreground = DiagramColorHelper.ForegroundFor(item.Background);
                }
                AssignRanks(component, relations);
                // Every component starts at the left padding, and currentY moves past that
                // component's lowest card plus ComponentGap. For example, a component whose bottom
                // is 400 puts the next one at Y 430.
                currentY = ArrangeComponent(component, mode, EdgePadding, currentY) + ComponentGap;
                // Tracks the rightmost card edge across all components, which decides where the
                // unrelated grid begins.
                arrangedRight = Math.Max(arrangedRight, component.Max(o => o.X + ObjectWidth(o)));
            }

            if (unrelated.Count > 0)
            {
                double startX = components.Count > 0 ? arrangedRight + OrphanGap : EdgePadding;
                ArrangeUnrelated(unrelated, mode, startX, EdgePadding, viewportWidth, viewportHeight);
            }

            // Only relations with a missing endpoint are reset to a single lane here; all other
            // relations keep whatever lane values they already carry.
            foreach (var relation in relations)
            {
                if (!byId.ContainsKey(relation.SourceId) || !byId.ContainsKey(relation.TargetId))
                {
                    relation.LaneCount = 1;
                    relation.LaneIndex = 0;
                }
            }
        }

        /// <summary>
        /// Each relation gets an index and a count under five groupings: same source and target
        /// pair, same source column, same target column, same source object, and same target
        /// object. Every grouping is sorted by vertical position before indexes are given out.
        /// </summary>
        public static void AssignLaneIndexes(List<DiagramRelationModel> relations)
        {
            // Per-relation defaults
            foreach (var relation in relations)
            {
                relation.LaneIndex = 0;
                relation.LaneCount = 1;
                relation.SourceAnchorLaneIndex = 0;
                relation.SourceAnchorLaneCount = 1;
                relation.TargetAnchorLaneIndex = 0;
                relation.TargetAnchorLaneCount = 1;
                relation.SourceObjectLaneIndex = 0;
                relation.SourceObjectLaneCount = 1;
                relation.TargetObjectLaneIndex = 0;
                relation.TargetObjectLaneCount = 1;
            }

            // 1. Relations that share the same source → target pair stack down the middle lane
            foreach (var group in relations.GroupBy(r => r.SourceId + "\x1F" + r.TargetId, DiagramIdentity.Comparer))
            {
                // Pairs are ordered by approximate anchor heights, then by column names. For
                // example, three relations between the same two tables get LaneIndex 0, 1 and 2,
                // each with LaneCount 3.
                var groupRelations = group.OrderBy(r => SourceAnchorY(r)).ThenBy(r => TargetAnchorY(r))
                    .ThenBy(r => r.SourceColumn, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => r.TargetColumn, StringComparer.OrdinalIgnoreCase).ToList();
                for (int index = 0; index < groupRelations.Count; index++)
                {
                    groupRelations[index].LaneIndex = index;
                    groupRelations[index].LaneCount = groupRelations.Count;
                }
            }

            // 2. Source anchor stacking: all relations leaving from the same column on the same table
            foreach (var group in relations.GroupBy(r => r.SourceId + "\x1F" + r.SourceColumn, DiagramIdentity.Comparer))
            {
                // Relations fanning out from one source column are ordered by where their targets
                // sit vertically, with name ties broken case-insensitively.
                var groupRelations = group.OrderBy(r => TargetCenterY(r))
                    .ThenBy(r => r.Target.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => r.TargetColumn, StringComparer.OrdinalIgnoreCase).ToList();
                for (int index = 0; index < groupRelations.Count; index++)
                {
                    groupRelations[index].SourceAnchorLaneIndex = index;
                    groupRelations[index].SourceAnchorLaneCount = groupRelations.Count;
                }
            }

            // 3. Target anchor stacking: all relations arriving at the same column on the same table
            foreach (var group in relations.GroupBy(r => r.TargetId + "\x1F" + r.TargetColumn, DiagramIdentity.Comparer))
            {
                // Relations converging on one target column are ordered by the vertical centre of
                // their sources.
                var groupRelations = group.OrderBy(r => SourceCenterY(r))
                    .ThenBy(r => r.Source.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => r.SourceColumn, StringComparer.OrdinalIgnoreCase).ToList();
                for (int index = 0; index < groupRelations.Count; index++)
                {
                    groupRelations[index].TargetAnchorLaneIndex = index;
                    groupRelations[index].TargetAnchorLaneCount = groupRelations.Count;
                }
            }

            // 4. Source object tie-breaker: all relations from the same table
            foreach (var group in relations.GroupBy(r => r.SourceId, DiagramIdentity.Comparer))
            {
                // Per-object ordering places relations by target height first and by source row
                // height second, so the same table gives a consistent order across its columns.
                var groupRelations = group.OrderBy(r => TargetCenterY(r)).ThenBy(r => SourceAnchorY(r))
                    .ThenBy(r => r.Target.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => r.SourceColumn, StringComparer.OrdinalIgnoreCase).ToList();
                for (int index = 0; index < groupRelations.Count; index++)
                {
                    groupRelations[index].SourceObjectLaneIndex = index;
                    groupRelations[index].SourceObjectLaneCount = groupRelations.Count;
                }
            }

            // 5. Target object tie-breaker: all relations arriving at the same table
            foreach (var group in relations.GroupBy(r => r.TargetId, DiagramIdentity.Comparer))
            {
                // Mirrors the source-object grouping for arrivals, ordering by source centre and
                // then by target row height.
                var groupRelations = group.OrderBy(r => SourceCenterY(r)).ThenBy(r => TargetAnchorY(r))
                    .ThenBy(r => r.Source.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => r.TargetColumn, StringComparer.OrdinalIgnoreCase).ToList();
                for (int index = 0; index < groupRelations.Count; index++)
                {
                    groupRelations[index].TargetObjectLaneIndex = index;
                    groupRelations[index].TargetObjectLaneCount = groupRelations.Count;
                }
            }
        }

        /// <summary>
        /// The centre is Y plus half the normalized height; for example, Y 100 and height 200 give
        /// 200.
        /// </summary>
        private static double SourceCenterY(DiagramRelationModel relation) =>
            relation.Source.Y + ObjectHeight(relation.Source) / 2.0;
        private static double TargetCenterY(DiagramRelationModel relation) =>
            relation.Target.Y + ObjectHeight(relation.Target) / 2.0;
        private static double SourceAnchorY(DiagramRelationModel relation) =>
            relation.Source.Y + ApproximateAnchorY(relation.Source, relation.SourceColumn);
        private static double TargetAnchorY(DiagramRelationModel relation) =>
            relation.Target.Y + ApproximateAnchorY(relation.Target, relation.TargetColumn);

        /// <summary>
        /// Gives the offset from a card's top to a column row's middle: the header, plus index
        /// rows, plus half a row. A column that is not found, or that lies past MaxVisibleColumns,
        /// anchors near the bottom at height minus HiddenAnchorInset.
        /// </summary>
        private static double ApproximateAnchorY(DiagramObjectModel model, string columnName)
        {
            int index = DiagramIdentity.FindColumnIndex(model.Columns, columnName);
            if (index < 0 || index >= DiagramObjectView.MaxVisibleColumns)
                return ObjectHeight(model) - DiagramObjectView.HiddenAnchorInset;
            return DiagramObjectView.HeaderHeight + index * DiagramObjectView.RowHeight + DiagramObjectView.RowHeight / 2;
        }

        private static List<List<DiagramObjectModel>> BuildConnectedComponents(List<DiagramObjectModel> objects, List<DiagramRelationModel> relations)
        {
            var byId = objects.ToDictionary(o => o.Id, DiagramIdentity.Comparer);
            // An undirected adjacency list is built, and relations whose endpoints fall outside
            // objects are skipped so that the lookups below cannot miss.
            var graph = objects.ToDictionary(o => o.Id, _ => new List<string>(), DiagramIdentity.Comparer);
            foreach (var relation in relations)
            {
                if (!byId.ContainsKey(relation.SourceId) || !byId.ContainsKey(relation.TargetId))
                    continue;
                graph[relation.SourceId].Add(relation.TargetId);
                graph[relation.TargetId].Add(relation.SourceId);
            }

            var visited = new HashSet<string>(DiagramIdentity.Comparer);
            var components = new List<List<DiagramObjectModel>>();
            // Starting points are visited in name order, so component membership and order stay
            // the same across runs. Objects are marked visited when pushed, so each one enters
            // only one component, once.
            foreach (var item in SortObjects(objects, DiagramArrangeMode.Name))
            {
                if (visited.Contains(item.Id))
                    continue;

                var stack = new Stack<string>();
                var component = new List<DiagramObjectModel>();
                stack.Push(item.Id);
                visited.Add(item.Id);
                while (stack.Count > 0)
                {
                    var id = stack.Pop();
                    component.Add(byId[id]);
                    foreach (var next in graph[id])
                    {
                        if (visited.Contains(next))
                            continue;
                        visited.Add(next);
                        stack.Push(next);
                    }
                }
                // Cards inside each component are sorted by name, whatever arrange mode was
                // requested.
                components.Add(SortObjects(component, DiagramArrangeMode.Name).ToList());
            }

            // Components are ordered largest first, with ties broken by the name of their first
            // object.
            return components.OrderByDescending(c => c.Count)
                .ThenBy(c => c.FirstOrDefault()?.DisplayName ?? "", StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static void AssignRanks(List<DiagramObjectModel> component, List<DiagramRelationModel> relations)
        {
            var ids = new HashSet<string>(component.Select(o => o.Id), DiagramIdentity.Comparer);
            // Only relations with both ends inside the component are used, and duplicate source
            // and target pairs are removed.
            var edges = relations.Where(r => ids.Contains(r.SourceId) && ids.Contains(r.TargetId))
                .Select(r => Tuple.Create(r.Source, r.Target)).Distinct().ToList();
            foreach (var item in component)
                item.Rank = 0;

            // Longest-path ranking handles the common left-to-right relationship layout. The number of passes is
            // bounded by the component size; if a relationship cycle remains afterwards, the guard below handles it.
            for (var pass = 0; pass < component.Count; pass++)
            {
                // Each pass relaxes every edge so that a target sits at least one rank right of
                // its source. For example, with edges A to B and B to C in that order, pass 0 sets
                // B to 1 and C to 2, and pass 1 changes nothing and returns.
                bool changed = false;
                foreach (var edge in edges)
                {
                    var from = edge.Item1;
                    var to = edge.Item2;
                    // A self-reference is skipped, since it could never be satisfied and would
                    // keep raising the rank.
                    if (ReferenceEquals(from, to))
                        continue;
                    int expectedRank = from.Rank + 1;
                    if (to.Rank >= expectedRank)
                        continue;
                    to.Rank = expectedRank;
                    changed = true;
                }
                if (!changed)
                    return;
            }

            // A cyclic relationship graph has no true depth, so collapse remaining cyclic nodes into one readable rank.
            var cyclic = new HashSet<string>(DiagramIdentity.Comparer);
            // After the pass limit, any edge whose target is still not past its source is treated
            // as cyclic, and both of its ends are collected.
            foreach (var edge in edges)
            {
                if (edge.Item2.Rank < edge.Item1.Rank + 1)
                {
                    cyclic.Add(edge.Item1.Id);
                    cyclic.Add(edge.Item2.Id);
                }
            }
            if (cyclic.Count > 0)
            {
                // All collected objects take the smallest rank among them, so they share one
                // column instead of drifting right.
                int rank = component.Where(o => cyclic.Contains(o.Id)).Min(o => o.Rank);
                foreach (var item in component.Where(o => cyclic.Contains(o.Id)))
                    item.Rank = rank;
            }
        }

        private static double ArrangeComponent(List<DiagramObjectModel> component, DiagramArrangeMode mode,
            double startX, double startY)
        {
            // Ranks become columns in ascending order. Each column starts at startY and is as wide
            // as its widest card, but never narrower than CardWidth.
            var ranks = component.GroupBy(o => o.Rank).OrderBy(g => g.Key).ToList();
            double bottom = startY;
            double x = startX;
            foreach (var rank in ranks)
            {
                double y = startY;
                double columnWidth = DiagramObjectView.CardWidth;
                foreach (var item in SortObjects(rank.ToList(), mode))
                {
                    item.X = x;
                    item.Y = y;
                    columnWidth = Math.Max(columnWidth, ObjectWidth(item));
                    y += ObjectHeight(item) + RowGap;
                    bottom = Math.Max(bottom, item.Y + ObjectHeight(item));
                }
                x += columnWidth + ColumnGap;
            }
            // The lowest card bottom across all columns is returned, which lets the caller place
            // the next component below it.
            return bottom;
        }

        private static void ArrangeUnrelated(List<DiagramObjectModel> unrelated, DiagramArrangeMode mode,
            double startX, double startY, double viewportWidth, double viewportHeight)
        {
            var sorted = SortObjects(unrelated, mode).ToList();
            // Cell width comes from the widest unrelated card, so the grid columns are evenly
            // spaced.
            double maxWidth = Math.Max(DiagramObjectView.CardWidth, sorted.Max(ObjectWidth));
            double cellWidth = maxWidth + ColumnGap;
            double averageHeight = Math.Max(DiagramObjectView.MinimumCardHeight + RowGap, sorted.Average(item => ObjectHeight(item) + RowGap));
            double availableWidth = Math.Max(maxWidth, viewportWidth - startX - EdgePadding);
            // Available height is never below 360, which keeps the balanced column estimate
            // bounded on short viewports.
            double availableHeight = Math.Max(360, viewportHeight - startY - EdgePadding);

            // Choose a stable grid from the viewport shape instead of filling below the previous card each time.
            // This gives users the compact square layout they expect when clicking Arrange repeatedly.
            int widthBasedColumns = Math.Max(1, (int)Math.Floor((availableWidth + ColumnGap) / cellWidth));
            // The balanced estimate aims for a grid whose overall height and width are in the same
            // proportion as the viewport. For example, 10 cards with cellWidth 300, averageHeight
            // 200, availableWidth 1200 and availableHeight 600 give sqrt(13.3), rounded up to 4
            // columns. The width-based count is floor(1260 / 300), which is also 4.
            int balancedColumns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt((sorted.Count * averageHeight * availableWidth) / (cellWidth * availableHeight))));
            int columns = Math.Max(widthBasedColumns, balancedColumns);
            // The column count never exceeds the number of cards, so no lane is left empty.
            columns = Math.Max(1, Math.Min(sorted.Count, columns));
            var lanes = Enumerable.Repeat(startY, columns).ToArray();

            foreach (var item in sorted)
            {
                // Each card goes to the lane with the smallest current bottom, and ties go to the
                // leftmost lane.
                int lane = 0;
                for (var index = 1; index < lanes.Length; index++)
                    if (lanes[index] < lanes[lane])
                        lane = index;

                item.X = startX + lane * cellWidth;
                item.Y = lanes[lane];
                // Unrelated cards get rank 0 and the default colours again, matching the reset
                // done in Arrange.
                item.Rank = 0;
                item.Background = DiagramColorHelper.DefaultBackground;
                item.Foreground = DiagramColorHelper.ForegroundFor(item.Background);
                lanes[lane] += ObjectHeight(item) + RowGap;
            }
        }

        /// <summary>
        /// Sizes are normalized on every read, so stale or zero stored sizes still produce usable
        /// spacing.
        /// </summary>
        private static double ObjectWidth(DiagramObjectModel item) =>
            DiagramObjectView.NormalizeWidth(item.Width);

        private static double ObjectHeight(DiagramObjectModel item) =>
            DiagramObjectView.NormalizeHeight(item.Height, item.ColumnCount);

        /// <summary>
        /// ColumnCount mode puts the objects with the most columns first. Any other mode sorts by
        /// display name, and both modes break ties by schema, case-insensitively.
        /// </summary>
        private static IEnumerable<DiagramObjectModel> SortObjects(IEnumerable<DiagramObjectModel> objects,
            DiagramArrangeMode mode) => mode == DiagramArrangeMode.ColumnCount
                ? objects.OrderByDescending(o => o.ColumnCount)
                    .ThenBy(o => o.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(o => o.Schema, StringComparer.OrdinalIgnoreCase)
                : objects.OrderBy(o => o.DisplayName, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(o => o.Schema, StringComparer.OrdinalIgnoreCase);
    }
}
