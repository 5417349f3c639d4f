/*
 * Routes orthogonal connectors between rectangular boxes on a square lattice of spacing Step,
 * where Top means the face at larger Y. Route drives every stage in order. First it gives each
 * arrow a pair of faces through CheapestSides, shortest arrows first, drawing on a shared per-face
 * slot budget. Ports then spreads the ends over those faces, and RoutingOrder fixes a placement
 * order. An A* search on Grid runs for each arrow over three passes, and each pass lifts the
 * arrow's old route out of the shared Usage counts and searches again against the others. The
 * corner lists are then recentred by Centred and pulled apart by Nudged, and come back in arrow
 * order, with empty lists for self-loops and arrows naming unknown ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaVel.Source.Windows.Metrics.Board
{
    /// <summary>
    /// Orthogonal router for the Metrics board arrows.
    ///
    /// Every node is a grid cell and every edge a neighbouring cell, which makes the question
    /// "where does this connector go" a standard shortest path problem. The search avoids the
    /// boxes, penalises bends and keeps connectors off tracks that others already use.
    ///
    /// Public members take and return plain language types.
    /// </summary>
    public static class MetricsBoardRouter
    {
        /// <summary>
        /// Lattice spacing in drawing units; slots, approach cells and snapped positions are
        /// multiples of it, and the search scales every weight below by 10 so one plain step costs
        /// 10.
        /// </summary>
        public const double Step = 15;
        /// <summary>
        /// Extra cost of one bend, in steps; doubled near the target or at a start cell.
        /// </summary>
        private const int BendCost = 4;
        /// <summary>
        /// Charged per placed connector already running the same way through a cell; twice
        /// AcrossCost, so sharing a track costs more than crossing one.
        /// </summary>
        private const int AlongCost = 12;
        /// <summary>
        /// Extra steps for entering a cell whose two neighbours across the direction of travel are
        /// both blocked or off the grid.
        /// </summary>
        private const int CorridorCost = 3;
        private const int AcrossCost = 6;
        /// <summary>
        /// Passes after the first, so every connector is searched ReroutePasses + 1 = 3 times.
        /// </summary>
        private const int ReroutePasses = 2;
        /// <summary>
        /// Manhattan distance in cells from the end cells' bounding box within which a bend costs
        /// double.
        /// </summary>
        private const int TargetClearance = 2;
        /// <summary>
        /// Perpendicular shift tried by Nudged; at a third of Step it moves a segment off the
        /// lattice lines the search uses.
        /// </summary>
        private const double Nudge = 5;

        /// <summary>
        /// Faces of a box; Top is the face at MaxY and points toward +Y.
        /// </summary>
        public enum Side { Left, Right, Top, Bottom }

        /// <summary>
        /// Immutable point with exact double equality, so HashSet, Contains and == lookups below
        /// only match coordinates that are equal bit for bit.
        /// </summary>
        public readonly struct Pt : IEquatable<Pt>
        {
            public Pt(double x, double y) { X = x; Y = y; }
            public double X { get; }
            public double Y { get; }
            public bool Equals(Pt other) => X == other.X && Y == other.Y;
            public override bool Equals(object obj) => obj is Pt point && Equals(point);
            public override int GetHashCode() => (X, Y).GetHashCode();
            public static bool operator ==(Pt left, Pt right) => left.Equals(right);
            public static bool operator !=(Pt left, Pt right) => !left.Equals(right);
            public override string ToString() => "(" + X + ", " + Y + ")";
        }

        /// <summary>
        /// Axis-aligned rectangle stored as its minimum corner plus size; MaxY is the Top edge.
        /// </summary>
        public readonly struct Frame
        {
            public Frame(double x, double y, double width, double height)
            {
                MinX = x; MinY = y; Width = width; Height = height;
            }

            public double MinX { get; }
            public double MinY { get; }
            public double Width { get; }
            public double Height { get; }
            public double MaxX => MinX + Width;
            public double MaxY => MinY + Height;
            public double MidX => MinX + Width / 2;
            public double MidY => MinY + Height / 2;

            /// <summary>
            /// Smallest frame covering both; Grid.Make folds it over every item to get the board
            /// bounds.
            /// </summary>
            public Frame Union(Frame other)
            {
                double x = Math.Min(MinX, other.MinX);
                double y = Math.Min(MinY, other.MinY);
                return new Frame(x, y, Math.Max(MaxX, other.MaxX) - x, Math.Max(MaxY, other.MaxY) - y);
            }

            /// <summary>
            /// Moves each edge inward by dx left and right and dy top and bottom; negative values
            /// grow the frame, as Grid.Make uses for margins.
            /// </summary>
            public Frame Inset(double dx, double dy) =>
                new Frame(MinX + dx, MinY + dy, Width - dx * 2, Height - dy * 2);
        }

        public sealed class Item
        {
            public Item(string id, Frame frame)
            {
                Id = id;
                Frame = frame;
            }

            public string Id { get; }
            public Frame Frame { get; }
        }

        /// <summary>
        /// Connector request between two item ids; a pinned side, when given, is the only face
        /// CheapestSides considers for that end.
        /// </summary>
        public sealed class Arrow
        {
            public Arrow(string source, string target,
                         Side? sourceSide = null, Side? targetSide = null)
            {
                Source = source; Target = target; SourceSide = sourceSide; TargetSide = targetSide;
            }

            public string Source { get; }
            public string Target { get; }
            public Side? SourceSide { get; }
            public Side? TargetSide { get; }
        }

        /// <summary>
        /// One connector end waiting for a slot: the arrow index, whether it is the source end, and
        /// the Order key that decides its position along the face.
        /// </summary>
        private readonly struct End
        {
            public End(int arrow, bool isSource, double order)
            {
                Arrow = arrow; IsSource = isSource; Order = order;
            }

            public int Arrow { get; }
            public bool IsSource { get; }
            public double Order { get; }
        }

        /// <summary>
        /// Lower-case face name, also embedded in Key; any value outside the first three maps to
        /// bottom.
        /// </summary>
        public static string Name(Side side) => side switch
        {
            Side.Left => "left",
            Side.Right => "right",
            Side.Top => "top",
            _ => "bottom",
        };

        /// <summary>
        /// Inverse of Name; a non-string value or unknown text gives null, which leaves the side to
        /// the router.
        /// </summary>
        public static Side? ParseSide(object value) => (value as string) switch
        {
            "left" => Side.Left,
            "right" => Side.Right,
            "top" => Side.Top,
            "bottom" => Side.Bottom,
            _ => null,
        };

        /// <summary>
        /// Unit lattice step away from the face, with Top as +Y.
        /// </summary>
        private static (int X, int Y) Outward(Side side) => side switch
        {
            Side.Left => (-1, 0),
            Side.Right => (1, 0),
            Side.Top => (0, 1),
            _ => (0, -1),
        };

        private static bool IsHorizontal(Side side) => side == Side.Left || side == Side.Right;

        /// <summary>
        /// Midpoints round away from zero, so 4.5 becomes 5 and -4.5 becomes -5, instead of
        /// Math.Round's default rounding to even.
        /// </summary>
        private static double Round(double value) =>
            Math.Round(value, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Key for one face of one item, such as "a|left"; shared by the slot budget in Route and
        /// the port groups in Ports.
        /// </summary>
        private static string Key(string id, Side side) => id + "|" + Name(side);

        public static List<List<Pt>> Route(IList<Item> items, IList<Arrow> arrows)
        {
            // When two items share an id the first frame wins here, while Grid.Make still blocks
            // the cells of both.
            Dictionary<string, Frame> frames = new Dictionary<string, Frame>();
            foreach (Item item in items)
            {
                if (!frames.ContainsKey(item.Id)) frames[item.Id] = item.Frame;
            }

            Grid grid = Grid.Make(items, Step);
            // With no items there is no grid; each arrow still gets its own empty list so the
            // result lines up with the input.
            if (grid == null) return arrows.Select(_ => new List<Pt>()).ToList();

            // Chosen (source face, target face) per arrow; stays null for arrows that never get
            // sides.
            var sides = new (Side, Side)?[arrows.Count];
            // Port pair of a straight trial route, passed to Ports as a hint; null when the best
            // trial route bends.
            var preferred = new (Pt, Pt)?[arrows.Count];

            // Each object offers roughly one port per grid cell along a face and each port takes a
            // lane, so a face with no spare slot left is avoided by the arrows that can use
            // another one. These remaining counts are what that exclusion looks at.
            Dictionary<string, int> room = new Dictionary<string, int>();
            // Reads the remaining budget for a face, starting from its free-slot count on first
            // use; the budget is decremented after every choice and may drop below zero when only
            // crowded options exist.
            Func<string, Frame, Side, int> freeSlots = (id, frame, side) =>
                room.TryGetValue(Key(id, side), out int count) ? count : FreeSlots(side, frame, grid).Count;

            // Manhattan distance between box centres; arrows naming an unknown id get
            // double.MaxValue, sort last and are skipped in the loop.
            double Span(int index)
            {
                if (!frames.TryGetValue(arrows[index].Source, out Frame from) ||
                    !frames.TryGetValue(arrows[index].Target, out Frame to)) return double.MaxValue;
                return Math.Abs(from.MidX - to.MidX) + Math.Abs(from.MidY - to.MidY);
            }

            // Self-loops are dropped; the rest choose faces shortest first, so short connectors
            // claim face slots before long ones, and the stable OrderBy keeps input order on equal
            // spans.
            List<int> routable = Enumerable.Range(0, arrows.Count)
                .Where(index => arrows[index].Source != arrows[index].Target)
                .OrderBy(Span).ToList();

            foreach (int index in routable)
            {
                Arrow arrow = arrows[index];
                if (!frames.TryGetValue(arrow.Source, out Frame source) ||
                    !frames.TryGetValue(arrow.Target, out Frame target)) continue;
                ((Side, Side), (Pt, Pt)?) chosen = CheapestSides(source, target, arrow.SourceSide, arrow.TargetSide,
                    grid,
                    (sourceSide, targetSide) => freeSlots(arrow.Source, source, sourceSide) > 0 &&
                                                freeSlots(arrow.Target, target, targetSide) > 0);
                // Charge one slot to each chosen face, reading through freeSlots so a face's first
                // charge starts from its free-slot count.
                room[Key(arrow.Source, chosen.Item1.Item1)] = freeSlots(arrow.Source, source, chosen.Item1.Item1) - 1;
                room[Key(arrow.Target, chosen.Item1.Item2)] = freeSlots(arrow.Target, target, chosen.Item1.Item2) - 1;
                sides[index] = chosen.Item1;
                preferred[index] = chosen.Item2;
            }

            // Ports are null for arrows without sides, which keeps them out of order and leaves
            // their result empty.
            var ports = Ports(arrows, sides, frames, grid, preferred);
            List<int> order = RoutingOrder(ports, sides);
            var input = arrows.Select(_ => new List<Pt>()).ToList();
            // Counts start at zero and collect every laid route, so later searches avoid earlier
            // ones.
            var usage = new Usage(grid.Columns * grid.Rows);

            // Pass 0 lays the routes in order; passes 1 and 2 lift and re-search each one against
            // everyone else's current route, so early routes also react to later ones.
            for (int pass = 0; pass <= ReroutePasses; pass++)
            {
                foreach (int index in order)
                {
                    (Pt, Pt)? pair = ports[index];
                    (Side, Side)? pairSides = sides[index];
                    if (pair == null || pairSides == null) continue;
                    (Pt Start, Pt End) ends = pair.Value;
                    (Side Leaving, Side Entering) sidesOf = pairSides.Value;

                    // Remove this arrow's previous route from the counts so the new search is not
                    // charged for overlapping itself.
                    if (pass > 0) grid.Mark(input[index], usage, -1);

                    // The search runs between the approach cells one step outside each port,
                    // because the port points lie on box faces, which are blocked cells.
                    var start = Offset(ends.Start, sidesOf.Leaving, 1);
                    var end = Offset(ends.End, sidesOf.Entering, 1);
                    // Opposite(Entering) is the direction of travel into the target's approach
                    // cell, for example Right when the target face is Left.
                    var path = grid.Path(new List<Pt> { start }, sidesOf.Leaving,
                                         new List<Pt> { end }, Opposite(sidesOf.Entering), usage);

                    var points = new List<Pt> { ends.Start };
                    if (path != null) points.AddRange(path.Value.Item1);
                    else points.AddRange(Fallback(start, end, sidesOf.Leaving));
                    points.Add(ends.End);

                    // Only corner points are kept and marked; Mark fills in the cells between
                    // consecutive corners.
                    var corners = Corners(points);
                    grid.Mark(corners, usage, 1);
                    input[index] = corners;
                }
            }

            // Centring works on lattice-aligned routes; nudging afterwards shifts overlapping
            // middle segments off the lattice.
            return Nudged(Centred(input, order, grid), order);
        }

        /// <summary>
        /// Bending a route puts the middle segment wherever the final search happened to put it,
        /// which is next to one end of the span and therefore visibly off centre. Move straight
        /// runs onto the middle of their span when everything they cross is already clear.
        /// </summary>
        private static List<List<Pt>> Centred(List<List<Pt>> input, List<int> order, Grid grid)
        {
            // Shallow copy; accepted candidates replace whole entries, so later arrows are tested
            // against routes already recentred here.
            var output = input.ToList();
            foreach (int index in order)
            {
                List<Pt> points = output[index];
                // Only a Z shape qualifies: start port, two bends, end port.
                if (points.Count != 4) continue;
                Pt start = points[0], first = points[1], second = points[2], end = points[3];
                // horizontal means horizontal, vertical, horizontal legs with the middle leg at
                // first.X; vertical is the transposed shape.
                bool horizontal = start.Y == first.Y && second.Y == end.Y && first.X == second.X;
                bool vertical = start.X == first.X && second.X == end.X && first.Y == second.Y;
                if (!horizontal && !vertical) continue;
                // Coordinate along the direction the two outer legs run.
                double position(Pt point) => horizontal ? point.X : point.Y;

                // The middle must stay between the shoulders or the connector doubles back.
                if ((position(first) - position(start)) * (position(end) - position(second)) <= 0) continue;

                // Midpoint of the ends snapped to a multiple of Step; ends at 0 and 135 give 67.5,
                // which is 4.5 steps, rounded to 5, so 75.
                double middle = Round((position(start) + position(end)) / 2 / Step) * Step;
                if (middle == position(first)) continue;
                // The middle must leave at least two steps (30 units) on each outer leg; with ends
                // at 0 and 150 it may sit between 30 and 120.
                double lowest = Math.Min(position(start), position(end)) + 30;
                double highest = Math.Max(position(start), position(end)) - 30;
                if (middle < lowest || middle > highest) continue;

                List<Pt> candidate = horizontal
                    ? new List<Pt> { start, new Pt(middle, first.Y), new Pt(middle, second.Y), end }
                    : new List<Pt> { start, new Pt(first.X, middle), new Pt(second.X, middle), end };
                // IsClear skips the port and approach cell at each end, which lie on or beside the
                // boxes.
                if (!grid.IsClear(candidate)) continue;

                // Every segment of every other current route, including ones recentred earlier in
                // this loop.
                var others = new List<(Pt, Pt)>();
                for (int other = 0; other < output.Count; other++)
                {
                    if (other != index) others.AddRange(Segments(output[other]));
                }
                // Touching or crossing is allowed; only running along the same line for some
                // length rejects the candidate.
                if (Segments(candidate).Any(segment => others.Any(o => SharesTrack(o, segment)))) continue;

                output[index] = candidate;
            }
            return output;
        }

        /// <summary>
        /// Consecutive point pairs; yields nothing for fewer than two points, such as an unrouted
        /// arrow's empty list.
        /// </summary>
        private static IEnumerable<(Pt, Pt)> Segments(List<Pt> path)
        {
            for (int index = 1; index < path.Count; index++) yield return (path[index - 1], path[index]);
        }

        /// <summary>
        /// Which connector is placed first decides what it bends around, so the order has to
        /// respect the junctions its end points create: a connector that crosses another one's
        /// port line has to be placed after it, because that port is an obstacle to it and not
        /// the other way round.
        /// </summary>
        private static List<int> RoutingOrder((Pt, Pt)?[] ports, (Side, Side)?[] sides)
        {
            // Only arrows with both ports and sides take part; others never appear in the order.
            List<int> placed = Enumerable.Range(0, ports.Length)
                .Where(index => ports[index] != null && sides[index] != null).ToList();

            // before[a] holds the arrows that must be placed before a.
            var before = new Dictionary<int, HashSet<int>>();

            foreach (int crosser in placed)
            {
                foreach (int crossed in placed)
                {
                    if (crosser == crossed) continue;
                    (Pt Start, Pt End) crosserEnds = ports[crosser].Value;
                    (Pt Start, Pt End) otherEnds = ports[crossed].Value;
                    (Side, Side) crosserSides = sides[crosser].Value;
                    (Side, Side) otherSides = sides[crossed].Value;
                    // Only connectors leaving through the same kind of face are compared: both
                    // through left or right faces, or both through top or bottom.
                    bool parallel = IsHorizontal(crosserSides.Item1) == IsHorizontal(otherSides.Item1);
                    if (!parallel) continue;
                    // Along is the coordinate across the direction of travel: Y for connectors
                    // leaving left or right, X otherwise.
                    double Along(Pt point) =>
                        IsHorizontal(crosserSides.Item1) ? point.Y : point.X;
                    double low = Math.Min(Along(crosserEnds.Start), Along(crosserEnds.End));
                    double high = Math.Max(Along(crosserEnds.Start), Along(crosserEnds.End));
                    // Strictly inside, so a port level with either end of this connector's band
                    // does not count.
                    bool Inside(Pt point) => Along(point) > low && Along(point) < high;
                    // If the other connector's start lies in this one's band, this one waits for
                    // it; otherwise, if only the other's end lies inside, the other waits for this
                    // one.
                    if (Inside(otherEnds.Start)) Insert(before, crosser, crossed);
                    else if (Inside(otherEnds.End)) Insert(before, crossed, crosser);
                }
            }

            List<int> order = new List<int>();
            // Tried shortest first by port-to-port Manhattan distance; each round takes the first
            // one whose blockers are all placed.
            List<int> remaining = placed.OrderBy(index => Manhattan(ports[index].Value)).ToList();
            while (remaining.Count > 0)
            {
                var placedSoFar = new HashSet<int>(order);
                int next = remaining.FindIndex(index =>
                    !before.TryGetValue(index, out HashSet<int> blockers) ||
                    blockers.IsSubsetOf(placedSoFar));
                if (next < 0) next = 0; // A cycle cannot be ordered; place the shortest first.
                order.Add(remaining[next]);
                remaining.RemoveAt(next);
            }
            return order;
        }

        /// <summary>
        /// Adds value to the set under key, creating the set on first use.
        /// </summary>
        private static void Insert(Dictionary<int, HashSet<int>> sets, int key, int value)
        {
            if (!sets.TryGetValue(key, out HashSet<int> set))
            {
                set = new HashSet<int>();
                sets[key] = set;
            }
            set.Add(value);
        }

        /// <summary>
        /// Walks routes in placement order and, for each interior segment, tries shifts of 0, +5,
        /// -5, +10 and -10 across its direction, keeping the first that shares no track with a
        /// segment already placed; if all five collide the -10 shift is kept. Moving both ends of a
        /// segment only lengthens or shortens its perpendicular neighbours, so the route stays
        /// orthogonal.
        /// </summary>
        private static List<List<Pt>> Nudged(List<List<Pt>> input, List<int> order)
        {
            var output = input.ToList();
            var placed = new List<(Pt, Pt)>();
            foreach (int index in order)
            {
                // Copy so the list held by input is not changed in place.
                List<Pt> points = output[index].ToList();
                // bend runs from 1 to Count - 3, so the first and last segments, which touch the
                // ports, never move; for a four-point Z only the middle segment is tried.
                for (int bend = 1; bend < points.Count - 2; bend++)
                {
                    // A segment with equal X is vertical and shifts in X; otherwise it shifts in
                    // Y.
                    bool vertical = points[bend].X == points[bend + 1].X;
                    foreach (double delta in new[] { 0.0, Nudge, -Nudge, 2 * Nudge, -2 * Nudge })
                    {
                        // Each trial reads the current points, so the shift kept for the previous
                        // segment carries into this segment's start.
                        Pt start = points[bend], end = points[bend + 1];
                        if (vertical)
                        {
                            start = new Pt(start.X + delta, start.Y);
                            end = new Pt(end.X + delta, end.Y);
                        }
                        else
                        {
                            start = new Pt(start.X, start.Y + delta);
                            end = new Pt(end.X, end.Y + delta);
                        }
                        if (!placed.Any(p => SharesTrack(p, (start, end))) || delta == -2 * Nudge)
                        {
                            points[bend] = start;
                            points[bend + 1] = end;
                            break;
                        }
                    }
                }
                // Every segment of the finished route, ports included, becomes an obstacle for the
                // routes that follow.
                for (int step = 1; step < Math.Max(1, points.Count); step++)
                {
                    placed.Add((points[step - 1], points[step]));
                }
                output[index] = points;
            }
            return output;
        }

        /// <summary>
        /// True when both segments lie on the same vertical line, or the same horizontal line, and
        /// their ranges overlap by a positive length; meeting at one point or crossing is not
        /// sharing. For example (0,0)-(0,30) and (0,15)-(0,60) overlap on 15 to 30.
        /// </summary>
        private static bool SharesTrack((Pt, Pt) first, (Pt, Pt) second)
        {
            (Pt a, Pt b) = first;
            (Pt c, Pt d) = second;
            if (a.X == b.X && c.X == d.X && a.X == c.X)
            {
                return Math.Min(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y)) >
                       Math.Max(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y));
            }
            return a.Y == b.Y && c.Y == d.Y && a.Y == c.Y &&
                   Math.Min(Math.Max(a.X, b.X), Math.Max(c.X, d.X)) >
                   Math.Max(Math.Min(a.X, b.X), Math.Min(c.X, d.X));
        }

        /// <summary>
        /// Tries up to four face pairs, the source's two forward faces against the target's two
        /// faces looking back. Each pair gets a trial search with empty usage, and the cheapest
        /// pair whose faces both have budget left is returned. The cheapest crowded pair is used
        /// only when no pair has room, and when no pair can be searched at all the pinned or facing
        /// sides come back with no port hint.
        /// </summary>
        private static ((Side, Side), (Pt, Pt)?) CheapestSides(
            Frame source, Frame target, Side? pinnedSource, Side? pinnedTarget, Grid grid,
            Func<Side, Side, bool> hasRoom)
        {
            (Side Outbound, Side Inbound) facing = FacingSides(source, target);
            // Forward faces point toward the target's centre; on equal centres the source uses
            // Right or Top.
            Side forwardX = target.MidX >= source.MidX ? Side.Right : Side.Left;
            Side forwardY = target.MidY >= source.MidY ? Side.Top : Side.Bottom;
            // A pinned side restricts that end to one candidate, so with both ends pinned only one
            // pair is tried.
            Side[] candidateSources = pinnedSource.HasValue
                ? new[] { pinnedSource.Value } : new[] { forwardX, forwardY };
            Side[] candidateTargets = pinnedTarget.HasValue
                ? new[] { pinnedTarget.Value } : new[] { Opposite(forwardX), Opposite(forwardY) };

            (Side, Side) fallback = (pinnedSource ?? facing.Outbound, pinnedTarget ?? facing.Inbound);
            (Side, Side)? roomy = null;
            (Side, Side)? roomless = null;
            (Pt, Pt)? roomyRoute = null, roomlessRoute = null;
            int roomyCost = int.MaxValue, roomlessCost = int.MaxValue;
            foreach (Side sourceSide in candidateSources)
            {
                foreach (Side targetSide in candidateTargets)
                {
                    // Every free slot on a face is a possible start or end, moved one step outward
                    // onto its approach cell, so the search itself picks the slots.
                    List<Pt> freeSource = FreeSlots(sourceSide, source, grid)
                        .Select(point => Offset(point, sourceSide, 1)).ToList();
                    List<Pt> freeTarget = FreeSlots(targetSide, target, grid)
                        .Select(point => Offset(point, targetSide, 1)).ToList();
                    (List<Pt> Path, int Cost)? measured = grid.Path(freeSource, sourceSide,
                                                                     freeTarget, Opposite(targetSide),
                                                                     new Usage(grid.Columns * grid.Rows));
                    if (measured == null) continue;

                    // Any pair other than the facing sides pays a small surcharge, so the facing
                    // sides win whenever the routes cost the same.
                    bool compass = sourceSide == facing.Outbound && targetSide == facing.Inbound;
                    // Doubling means any real difference in search cost, at least 2 after
                    // doubling, outweighs the surcharge of 1.
                    int cost = measured.Value.Cost * 2 + (compass ? 0 : 1);

                    // When the route runs straight from port to port, remember that pair of ports
                    // so the ports can be placed there.
                    (Pt Start, Pt End)? clear = null;
                    if (measured.Value.Path.Count > 0)
                    {
                        // Step back from the first and last approach cells onto the faces to
                        // recover the ports this trial route would use.
                        Pt start = Offset(measured.Value.Path[0], Opposite(sourceSide), 1);
                        Pt end = Offset(measured.Value.Path[measured.Value.Path.Count - 1],
                                        Opposite(targetSide), 1);
                        var joined = new List<Pt> { start };
                        joined.AddRange(measured.Value.Path);
                        joined.Add(end);
                        // Two corners after simplification means both ports and every cell between
                        // them lie on one line.
                        if (Corners(joined).Count == 2) clear = (start, end);
                    }

                    if (!hasRoom(sourceSide, targetSide))
                    {
                        // Only used when every candidate is crowded.
                        if (cost < roomlessCost)
                        {
                            roomless = (sourceSide, targetSide);
                            roomlessRoute = clear;
                            roomlessCost = cost;
                        }
                        continue;
                    }
                    if (cost < roomyCost)
                    {
                        roomy = (sourceSide, targetSide);
                        roomyRoute = clear;
                        roomyCost = cost;
                    }
                }
            }

            // int.MaxValue marks a bucket in which no pair was found.
            if (roomyCost == int.MaxValue && roomlessCost < int.MaxValue)
            {
                return (roomless.Value, roomlessRoute);
            }
            // When neither bucket has a pair, the fallback carries no port hint.
            return (roomy ?? fallback, roomyRoute);
        }

        /// <summary>
        /// Evenly spaced offsets one Step apart along a face, corners excluded: a face spanning 60
        /// gives round(4) - 1 = 3 slots at 15, 30 and 45, and at least one slot is always returned.
        /// Left and right slots run from MaxY downward, top and bottom slots from MinX rightward,
        /// the order Place's axis follows.
        /// </summary>
        public static List<Pt> Slots(Side side, Frame frame)
        {
            double span = IsHorizontal(side) ? frame.Height : frame.Width;
            int count = Math.Max(1, (int)Round(span / Step) - 1);
            var slots = new List<Pt>(count);
            for (int index = 1; index <= count; index++)
            {
                double offset = index * Step;
                switch (side)
                {
                    case Side.Left: slots.Add(new Pt(frame.MinX, frame.MaxY - offset)); break;
                    case Side.Right: slots.Add(new Pt(frame.MaxX, frame.MaxY - offset)); break;
                    case Side.Top: slots.Add(new Pt(frame.MinX + offset, frame.MaxY)); break;
                    default: slots.Add(new Pt(frame.MinX + offset, frame.MinY)); break;
                }
            }
            return slots;
        }

        /// <summary>
        /// Keeps the slots whose approach cell, one step outward, is on the grid and not blocked.
        /// </summary>
        private static List<Pt> FreeSlots(Side side, Frame frame, Grid grid) =>
            Slots(side, frame).Where(point => grid.IsFree(Offset(point, side, 1))).ToList();

        /// <summary>
        /// Picks the axis on which the boxes are further apart, where a gap is positive when they
        /// do not overlap on that axis; if they overlap on both, the larger centre distance
        /// decides, and ties favour horizontal. For example source x 0..60 and target x 120..180
        /// with overlapping Y give gaps 60 and a negative one, so (Right, Left).
        /// </summary>
        public static (Side, Side) FacingSides(Frame source, Frame target)
        {
            double horizontalGap = Math.Max(target.MinX - source.MaxX, source.MinX - target.MaxX);
            double verticalGap = Math.Max(target.MinY - source.MaxY, source.MinY - target.MaxY);
            bool useHorizontal = horizontalGap > 0 || verticalGap > 0
                ? horizontalGap >= verticalGap
                : Math.Abs(target.MidX - source.MidX) >= Math.Abs(target.MidY - source.MidY);

            if (useHorizontal)
                return target.MidX >= source.MidX ? (Side.Right, Side.Left) : (Side.Left, Side.Right);
            return target.MidY >= source.MidY ? (Side.Top, Side.Bottom) : (Side.Bottom, Side.Top);
        }

        /// <summary>
        /// Builds each arrow's port pair in stages. Ends are first grouped by face and given
        /// distinct slots in angular order. Ports of arrows with a straight trial route are then
        /// lined up, and connectors alone on two opposite faces are straightened. Finally the pairs
        /// are packed by arrow index, and later stages may overwrite ports set earlier.
        /// </summary>
        private static (Pt, Pt)?[] Ports(
            IList<Arrow> arrows, (Side, Side)?[] sides,
            Dictionary<string, Frame> frames, Grid grid, (Pt, Pt)?[] preferred)
        {
            // Every connector end on one face gets its own slot on that face, ordered by where its
            // other end sits around the box rather than by the order the arrows arrive in, so
            // fans of connectors do not cross.
            var groups = new Dictionary<string, (string Id, Side Side, List<End> Ends)>();
            for (int index = 0; index < arrows.Count; index++)
            {
                Arrow arrow = arrows[index];
                if (sides[index] == null) continue;
                (Side sourceSide, Side targetSide) = sides[index].Value;
                if (!frames.TryGetValue(arrow.Source, out Frame from) ||
                    !frames.TryGetValue(arrow.Target, out Frame to)) continue;
                void Add(string id, Side side, End end)
                {
                    string key = Key(id, side);
                    if (!groups.TryGetValue(key, out var group))
                    {
                        group = (id, side, new List<End>());
                        groups[key] = group;
                    }
                    group.Ends.Add(end);
                }
                // Each end is keyed by the angle to the box at its other end, seen from its own
                // box's centre.
                Add(arrow.Source, sourceSide, new End(index, true, Order(to, from, sourceSide)));
                Add(arrow.Target, targetSide, new End(index, false, Order(from, to, targetSide)));
            }

            var startPoints = new Dictionary<int, Pt>();
            var endPoints = new Dictionary<int, Pt>();
            foreach (var group in groups.Values)
            {
                if (!frames.TryGetValue(group.Id, out Frame frame)) continue;
                // Sorting by Order and handing out slots in ascending axis order keeps the ends on
                // a face in the same order as their partners around the box.
                List<End> ends = group.Ends.OrderBy(end => end.Order).ToList();
                // Each end offers its trial-route port, when there is one, as the position it
                // would like.
                List<Pt> placed = Place(ends.Select(end => preferred[end.Arrow] == null
                        ? (Pt?)null
                        : end.IsSource ? preferred[end.Arrow].Value.Item1 : preferred[end.Arrow].Value.Item2).ToList(),
                    group.Side, frame, grid);
                for (int slot = 0; slot < Math.Min(ends.Count, placed.Count); slot++)
                {
                    End end = ends[slot];
                    if (end.IsSource) startPoints[end.Arrow] = placed[slot];
                    else endPoints[end.Arrow] = placed[slot];
                }
            }

            // Where the two ports of a connector are not in line, move one of them opposite the
            // other so the connector can run straight, provided that slot is free and no other
            // connector holds it.
            for (int index = 0; index < arrows.Count; index++)
            {
                if (preferred[index] == null || sides[index] == null) continue;
                (Pt preferredFrom, Pt preferredTo) wanted = preferred[index].Value;
                (Side Out, Side In) sidesOf = sides[index].Value;
                // The start port is called moreOutward and the end port moreInward in this loop.
                if (!startPoints.TryGetValue(index, out Pt moreOutward)) continue;
                if (!endPoints.TryGetValue(index, out Pt moreInward)) continue;
                if (!frames.TryGetValue(arrows[index].Source, out Frame from) ||
                    !frames.TryGetValue(arrows[index].Target, out Frame to)) continue;
                bool horizontal = IsHorizontal(sidesOf.Out);
                double Position(Pt point) => horizontal ? point.Y : point.X;

                // Already level across the direction of travel, so nothing moves.
                if (Position(moreOutward) == Position(moreInward)) continue;
                // If the start port did not land on its hinted position, the end port moves level
                // with it; otherwise the start keeps its hint and moves level with the end.
                bool vertexFirst = Position(moreOutward) != Position(wanted.preferredFrom);
                Side side = vertexFirst ? sidesOf.In : sidesOf.Out;
                Frame frame = vertexFirst ? to : from;
                Pt incumbent = vertexFirst ? moreInward : moreOutward;

                // The moving port keeps its coordinate along the face normal and takes the other
                // port's cross coordinate; on left or right faces its X stays and its Y becomes
                // the other port's Y.
                double line = Position(vertexFirst ? moreOutward : moreInward);
                Pt vertex = horizontal
                    ? new Pt(incumbent.X, line)
                    : new Pt(line, incumbent.Y);
                // The new slot must be a slot of that face with an unblocked approach cell.
                if (!FreeSlots(side, frame, grid).Contains(vertex)) continue;
                // It must also not hold another arrow's port of the same role, nor any port of the
                // other role.
                var taken = new HashSet<Pt>(
                    (vertexFirst ? endPoints : startPoints).Where(pair => pair.Key != index)
                        .Select(pair => pair.Value));
                if (taken.Contains(vertex)) continue;
                if ((vertexFirst ? startPoints : endPoints).Values.Contains(vertex)) continue;
                if (vertexFirst) moreInward = vertex; else moreOutward = vertex;
                startPoints[index] = moreOutward;
                endPoints[index] = moreInward;
            }

            // A connector that is alone on both of its faces, with faces that look at each other,
            // is lined up across the span the two boxes share so it can run straight.
            var counts = new Dictionary<string, int>();
            foreach (var group in groups.Values)
                foreach (End end in group.Ends) counts[end.Arrow + "|" + end.IsSource] = group.Ends.Count;
            for (int index = 0; index < arrows.Count; index++)
            {
                Arrow arrow = arrows[index];
                if (sides[index] == null) continue;
                (Side leaving, Side entering) = sides[index].Value;
                if (!startPoints.TryGetValue(index, out Pt start)) continue;
                if (!endPoints.TryGetValue(index, out Pt end)) continue;
                if (!frames.TryGetValue(arrow.Source, out Frame from)) continue;
                if (!frames.TryGetValue(arrow.Target, out Frame to)) continue;
                // Only connectors alone on both faces, with faces pointing opposite ways such as
                // Right to Left, are straightened.
                if (!(counts.TryGetValue(index + "|True", out int sourceCount) && sourceCount == 1 &&
                      counts.TryGetValue(index + "|False", out int targetCount) && targetCount == 1 &&
                      leaving == Opposite(entering))) continue;
                var original = (start, end);

                if (IsHorizontal(leaving))
                {
                    // Keep the run at least a step inside the span both boxes share.
                    double lowest = Math.Max(from.MinY, to.MinY) + Step;
                    double highest = Math.Min(from.MaxY, to.MaxY) - Step;
                    if (lowest <= highest)
                    {
                        // Clamp the start's cross coordinate into the shared band, round down to a
                        // multiple of Step and keep it within the band; shared Y 0..90 and 30..150
                        // give a band of 45 to 75, and a start at 20 clamps to 45, already a
                        // multiple of 15.
                        double row = Math.Floor(Math.Min(Math.Max(start.Y, lowest), highest) / Step) * Step;
                        start = new Pt(start.X, Math.Max(row, lowest));
                        end = new Pt(end.X, start.Y);
                    }
                }
                else
                {
                    double lowest = Math.Max(from.MinX, to.MinX) + Step;
                    double highest = Math.Min(from.MaxX, to.MaxX) - Step;
                    if (lowest <= highest)
                    {
                        double column = Math.Floor(Math.Min(Math.Max(start.X, lowest), highest) / Step) * Step;
                        start = new Pt(Math.Max(column, lowest), start.Y);
                        end = new Pt(start.X, end.Y);
                    }
                }

                // If either new approach cell is blocked, the ports from the earlier stages are
                // kept.
                if (!grid.IsFree(Offset(start, leaving, 1)) || !grid.IsFree(Offset(end, entering, 1)))
                {
                    (start, end) = original;
                }
                startPoints[index] = start; endPoints[index] = end;
            }

            // Arrows missing either port stay null.
            var pairs = new (Pt, Pt)?[arrows.Count];
            for (int index = 0; index < arrows.Count; index++)
            {
                if (startPoints.TryGetValue(index, out Pt start) && endPoints.TryGetValue(index, out Pt end))
                    pairs[index] = (start, end);
            }
            return pairs;
        }

        /// <summary>
        /// Angle of the other box's centre from this box's centre via atan2 (range -π to π, Y up),
        /// negated or shifted per face so ascending keys follow the face's slot order. On Top a
        /// partner toward -X (angle near 3π/4) sorts before one toward +X (near π/4); on Left the
        /// angle moves into 0 to 2π, so a partner above (3π/4) precedes one below (5π/4).
        /// </summary>
        private static double Order(Frame other, Frame frame, Side side)
        {
            double angle = Math.Atan2(other.MidY - frame.MidY, other.MidX - frame.MidX);
            switch (side)
            {
                case Side.Top: return -angle;
                case Side.Bottom: return angle;
                case Side.Left: return angle >= 0 ? angle : angle + Math.PI * 2;
                default: return -angle;
            }
        }

        /// <summary>
        /// Maps the sorted wanted ports onto distinct slots in ascending order along the face. Free
        /// slots are used when any exist, all slots otherwise, and Spread takes over when there are
        /// more ends than slots.
        /// </summary>
        private static List<Pt> Place(List<Pt?> wanted, Side side, Frame frame, Grid grid)
        {
            List<Pt> free = FreeSlots(side, frame, grid);
            List<Pt> slots = free.Count == 0 ? Slots(side, frame) : free;
            if (wanted.Count > slots.Count) return Spread(wanted.Count, side, frame, grid);
            // axis grows in slot-list order: toward -Y on left and right faces, toward +X on top
            // and bottom.
            Func<Pt, double> axis = point => IsHorizontal(side) ? -point.Y : point.X;

            var offsets = new List<int>(wanted.Count);
            for (int index = 0; index < wanted.Count; index++)
            {
                Pt? point = wanted[index];
                if (point == null)
                {
                    // An end with no hint gets an evenly spaced slot: with 5 slots and 2 ends,
                    // indices round(6/3) - 1 = 1 and round(12/3) - 1 = 3.
                    int even = (int)Round((index + 1) * (slots.Count + 1.0) / (wanted.Count + 1)) - 1;
                    offsets.Add(Math.Min(Math.Max(0, even), slots.Count - 1));
                    continue;
                }
                // An end with a hint takes the slot nearest to it along the face; among equally
                // near slots the first wins.
                int best = 0;
                for (int slot = 1; slot < slots.Count; slot++)
                {
                    if (Math.Abs(axis(slots[slot]) - axis(point.Value)) <
                        Math.Abs(axis(slots[best]) - axis(point.Value))) best = slot;
                }
                offsets.Add(best);
            }

            // Force strictly increasing indices; if that overruns the last slot, pin the last end
            // there and push earlier ones back. With no more ends than slots this leaves every
            // index distinct and within 0 to slots.Count - 1.
            for (int index = 1; index < offsets.Count; index++)
                offsets[index] = Math.Max(offsets[index], offsets[index - 1] + 1);
            if (offsets.Count > 0 && offsets[offsets.Count - 1] >= slots.Count)
            {
                offsets[offsets.Count - 1] = slots.Count - 1;
                for (int index = offsets.Count - 2; index >= 0; index--)
                    offsets[index] = Math.Min(offsets[index], offsets[index + 1] - 1);
            }
            return offsets.Select(offset => slots[Math.Min(Math.Max(0, offset), slots.Count - 1)]).ToList();
        }

        /// <summary>
        /// For more ends than slots: spaces them evenly and bumps each past the previous one while
        /// slots remain, after which the rest share the last slot; 4 ends on 2 slots give indices
        /// 0, 1, 1, 1.
        /// </summary>
        private static List<Pt> Spread(int count, Side side, Frame frame, Grid grid)
        {
            List<Pt> free = FreeSlots(side, frame, grid);
            List<Pt> slots = free.Count == 0 ? Slots(side, frame) : free;
            var offsets = new List<int>(count);
            for (int index = 0; index < count; index++)
            {
                int offset = (int)Round((index + 1) * (slots.Count + 1.0) / (count + 1)) - 1;
                offset = Math.Min(Math.Max(0, offset), slots.Count - 1);
                if (offsets.Count > 0 && offset <= offsets[offsets.Count - 1])
                    offset = Math.Min(offsets[offsets.Count - 1] + 1, slots.Count - 1);
                offsets.Add(offset);
            }
            return offsets.Select(offset => slots[offset]).ToList();
        }

        /// <summary>
        /// Moves a point by steps lattice spacings away from the face; Offset with Opposite(side)
        /// and 1 steps back onto it.
        /// </summary>
        private static Pt Offset(Pt point, Side side, int steps)
        {
            (int x, int y) = Outward(side);
            return new Pt(point.X + x * steps * Step, point.Y + y * steps * Step);
        }

        public static Side Opposite(Side side) => side switch
        {
            Side.Left => Side.Right,
            Side.Right => Side.Left,
            Side.Top => Side.Bottom,
            _ => Side.Top,
        };

        private static double Manhattan((Pt, Pt) ends) =>
            Math.Abs(ends.Item1.X - ends.Item2.X) + Math.Abs(ends.Item1.Y - ends.Item2.Y);

        /// <summary>
        /// Dog-leg between approach cells: leave straight, cross at their midpoint rounded to a
        /// multiple of Step, then arrive straight; approach cells at x 30 and 150 give a crossing
        /// at x 90.
        /// </summary>
        private static List<Pt> Fallback(Pt start, Pt end, Side sourceSide)
        {
            if (IsHorizontal(sourceSide))
            {
                double x = Round((start.X + end.X) / 2 / Step) * Step;
                return new List<Pt> { start, new Pt(x, start.Y), new Pt(x, end.Y), end };
            }
            double y = Round((start.Y + end.Y) / 2 / Step) * Step;
            return new List<Pt> { start, new Pt(start.X, y), new Pt(end.X, y), end };
        }

        /// <summary>
        /// Removes redundant middle points so every retained corner is a real bend.
        /// </summary>
        public static List<Pt> Corners(IList<Pt> points)
        {
            var unique = new List<Pt>();
            foreach (Pt point in points)
            {
                // Consecutive duplicates go first, so zero-length segments cannot hide a bend.
                if (unique.Count == 0 || unique[unique.Count - 1] != point) unique.Add(point);
            }
            if (unique.Count <= 2) return unique;

            var result = new List<Pt> { unique[0] };
            for (int index = 1; index < unique.Count - 1; index++)
            {
                // Collinearity is tested against the last kept point, so a straight run of any
                // length collapses to its two ends.
                Pt previous = result[result.Count - 1], next = unique[index + 1], middle = unique[index];
                bool straight = previous.X == middle.X && middle.X == next.X ||
                                previous.Y == middle.Y && middle.Y == next.Y;
                if (!straight) result.Add(middle);
            }
            result.Add(unique[unique.Count - 1]);
            return result;
        }

        /// <summary>
        /// Per cell, how many placed connectors run through it horizontally and vertically.
        /// </summary>
        private sealed class Usage
        {
            /// <summary>
            /// Both arrays are indexed row * Columns + column; Mark's clamp keeps counts within 0
            /// to 250.
            /// </summary>
            public Usage(int count) { Horizontal = new byte[count]; Vertical = new byte[count]; }
            public byte[] Horizontal { get; }
            public byte[] Vertical { get; }
        }

        /// <summary>
        /// Lattice covering every box plus an eight-step margin, with a blocked flag per cell and
        /// the A* search over it; cells are indexed row * Columns + column, with row 0 at the
        /// smallest Y.
        /// </summary>
        private sealed class Grid
        {
            /// <summary>
            /// Order matters: index ^ 1 is the reverse direction (0 and 1 are +X and -X, 2 and 3
            /// are +Y and -Y), which Path uses to forbid U-turns.
            /// </summary>
            private static readonly (int X, int Y)[] Directions =
            {
                (1, 0), (-1, 0), (0, 1), (0, -1),
            };

            private readonly bool[] blocked;

            private Grid(Pt origin, int columns, int rows, double step)
            {
                Origin = origin; Columns = columns; Rows = rows; StepSize = step;
                blocked = new bool[columns * rows];
            }

            public Pt Origin { get; }
            public int Columns { get; }
            public int Rows { get; }
            public double StepSize { get; }

            /// <summary>
            /// A single item at x 0..100 widens to -120..220; the origin snaps down to -120 and
            /// columns = ceil(340 / 15) + 1 = 24, covering x -120 to 225.
            /// </summary>
            public static Grid Make(IList<Item> items, double step)
            {
                if (items.Count == 0) return null;
                Frame total = items[0].Frame;
                for (int index = 1; index < items.Count; index++) total = total.Union(items[index].Frame);
                total = total.Inset(-step * 8, -step * 8);
                // Snapping the origin to a multiple of step puts every lattice point on a multiple
                // of step, the same values Centred and Ports round to.
                var origin = new Pt(Math.Floor(total.MinX / step) * step, Math.Floor(total.MinY / step) * step);
                int columns = (int)Math.Ceiling((total.MaxX - origin.X) / step) + 1;
                int rows = (int)Math.Ceiling((total.MaxY - origin.Y) / step) + 1;
                var grid = new Grid(origin, columns, rows, step);

                foreach (Item item in items)
                {
                    // Each frame is grown by one step so routes keep their distance from every box.
                    Frame grown = item.Frame.Inset(-step, -step);
                    // A frame at x 30..90 grows to 15..105, so cells at x 30 to 90 block while x
                    // 15 and 105, one step off each face, stay free.
                    int left = Math.Max(0, (int)Math.Floor((grown.MinX - origin.X) / step));
                    int right = Math.Min(columns - 1, (int)Math.Ceiling((grown.MaxX - origin.X) / step));
                    int bottom = Math.Max(0, (int)Math.Floor((grown.MinY - origin.Y) / step));
                    int top = Math.Min(rows - 1, (int)Math.Ceiling((grown.MaxY - origin.Y) / step));
                    if (left > right || bottom > top) continue;

                    // Only cells strictly inside the grown frame block, so the cells one step off
                    // each face stay reachable for the ports.
                    for (int column = left; column <= right; column++)
                    {
                        for (int row = bottom; row <= top; row++)
                        {
                            Pt point = grid.Point(column, row);
                            if (point.X > grown.MinX && point.X < grown.MaxX &&
                                point.Y > grown.MinY && point.Y < grown.MaxY)
                                grid.blocked[row * columns + column] = true;
                        }
                    }
                }
                return grid;
            }

            public Pt Point(int column, int row) =>
                new Pt(Origin.X + column * StepSize, Origin.Y + row * StepSize);

            /// <summary>
            /// Walks every cell along each axis-parallel segment between corners, except the port
            /// and approach cell at each end; false if such a cell is blocked or a corner is off
            /// the grid. Fewer than three corners count as clear without checking.
            /// </summary>
            public bool IsClear(List<Pt> corners)
            {
                if (corners.Count < 3) return true;
                for (int index = 1; index < corners.Count; index++)
                {
                    (int, int)? a = Node(corners[index - 1]), b = Node(corners[index]);
                    if (a == null || b == null) return false;
                    int steps = Math.Max(Math.Abs(b.Value.Item1 - a.Value.Item1),
                                         Math.Abs(b.Value.Item2 - a.Value.Item2));
                    int dx = Math.Sign(b.Value.Item1 - a.Value.Item1);
                    int dy = Math.Sign(b.Value.Item2 - a.Value.Item2);
                    for (int step = 0; step <= steps; step++)
                    {
                        // The first two cells of the first segment and the last two of the last
                        // are the ports on the faces and their approach cells.
                        if (index == 1 && step <= 1) continue;
                        if (index == corners.Count - 1 && step >= steps - 1) continue;
                        if (blocked[(a.Value.Item2 + dy * step) * Columns + a.Value.Item1 + dx * step])
                            return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Narrow when both neighbours across the direction of travel are blocked or off the
            /// grid: above and below for horizontal travel, left and right for vertical.
            /// </summary>
            private bool IsNarrow(int column, int row, bool horizontal)
            {
                bool Taken(int c, int r) =>
                    c < 0 || r < 0 || c >= Columns || r >= Rows || blocked[r * Columns + c];
                return horizontal
                    ? Taken(column, row - 1) && Taken(column, row + 1)
                    : Taken(column - 1, row) && Taken(column + 1, row);
            }

            /// <summary>
            /// Off-grid points count as not free.
            /// </summary>
            public bool IsFree(Pt point)
            {
                (int column, int row)? node = Node(point);
                return node != null && !blocked[node.Value.row * Columns + node.Value.column];
            }

            /// <summary>
            /// Rounds to the nearest lattice cell, so any point within half a step of a lattice
            /// point maps to it; null outside the grid.
            /// </summary>
            public (int column, int row)? Node(Pt point)
            {
                int column = (int)Round((point.X - Origin.X) / StepSize);
                int row = (int)Round((point.Y - Origin.Y) / StepSize);
                if (column < 0 || row < 0 || column >= Columns || row >= Rows) return null;
                return (column, row);
            }

            /// <summary>
            /// Adds amount to the horizontal or vertical count of every cell on each segment, both
            /// ends included, so a bend cell counts once for each of its two segments. Off-grid and
            /// zero-length segments are skipped. Route passes +1 to lay a route and -1 to lift it
            /// before searching again.
            /// </summary>
            public void Mark(List<Pt> corners, Usage usage, int amount)
            {
                if (corners.Count <= 1) return;
                for (int index = 1; index < corners.Count; index++)
                {
                    (int, int)? a = Node(corners[index - 1]), b = Node(corners[index]);
                    if (a == null || b == null) continue;
                    // A segment on one row is horizontal; anything else is counted as vertical.
                    bool horizontal = a.Value.Item2 == b.Value.Item2;
                    int steps = Math.Max(Math.Abs(b.Value.Item1 - a.Value.Item1),
                                         Math.Abs(b.Value.Item2 - a.Value.Item2));
                    if (steps == 0) continue;
                    int dx = Math.Sign(b.Value.Item1 - a.Value.Item1);
                    int dy = Math.Sign(b.Value.Item2 - a.Value.Item2);
                    for (int step = 0; step <= steps; step++)
                    {
                        int cell = (a.Value.Item2 + dy * step) * Columns + a.Value.Item1 + dx * step;
                        byte[] keep = horizontal ? usage.Horizontal : usage.Vertical;
                        keep[cell] = (byte)Math.Max(0, Math.Min(250, keep[cell] + amount));
                    }
                }
            }

            /// <summary>
            /// Index into Directions of the face's outward step.
            /// </summary>
            private static int Heading(Side side)
            {
                (int x, int y) = Outward(side);
                for (int index = 0; index < Directions.Length; index++)
                {
                    if (Directions[index].X == x && Directions[index].Y == y) return index;
                }
                return 0;
            }

            /// <summary>
            /// A* over the grid. Node state is the cell plus the last heading so the search
            /// can penalise turns and keep segments off shared tracks.
            /// </summary>
            public (List<Pt>, int)? Path(List<Pt> starts, Side leaving, List<Pt> ends,
                                          Side entering, Usage usage)
            {
                // Off-grid points are dropped; if that empties either set there is no route.
                var startNodes = starts.Select(Node).Where(node => node != null).Select(node => node.Value).ToList();
                var endNodes = ends.Select(Node).Where(node => node != null).Select(node => node.Value).ToList();

                // Unless both ends leave in the same direction, a cell that is both a start and an
                // end would give an empty route, so such cells are dropped from both sets.
                bool endsStraight =
                    Outward(leaving).Item1 == Outward(entering).Item1 &&
                    Outward(leaving).Item2 == Outward(entering).Item2;
                var shared = new HashSet<int>();
                if (!endsStraight)
                {
                    shared.UnionWith(startNodes.Select(node => node.row * Columns + node.column));
                    shared.IntersectWith(endNodes.Select(node => node.row * Columns + node.column));
                }
                var startCells = startNodes.Where(node => !shared.Contains(node.row * Columns + node.column)).ToList();
                var endCells = endNodes.Where(node => !shared.Contains(node.row * Columns + node.column)).ToList();
                if (startCells.Count == 0 || endCells.Count == 0) return null;

                var endSet = new HashSet<int>(endCells.Select(node => node.row * Columns + node.column));
                var startSet = new HashSet<int>(startCells.Select(node => node.row * Columns + node.column));
                // Bounding box of the end cells; the heuristic is the Manhattan distance to it,
                // which never exceeds the steps to the nearest end cell.
                int endMinColumn = endCells.Min(node => node.column), endMaxColumn = endCells.Max(node => node.column);
                int endMinRow = endCells.Min(node => node.row), endMaxRow = endCells.Max(node => node.row);
                int Distance(int column, int row)
                {
                    int dx = column < endMinColumn ? endMinColumn - column
                           : column > endMaxColumn ? column - endMaxColumn : 0;
                    int dy = row < endMinRow ? endMinRow - row
                           : row > endMaxRow ? row - endMaxRow : 0;
                    return dx + dy;
                }

                // startHeading is the leaving face's outward direction; endHeading is the heading
                // the route should have when it steps onto an end cell.
                int startHeading = Heading(leaving), endHeading = Heading(entering);
                // A state is (cell, heading, has-turned flag) packed as (cell * 4 + heading) * 2 +
                // flag; the unpacking below divides by 8, which depends on Directions having four
                // entries.
                int states = Columns * Rows * Directions.Length * 2;
                var distance = new int[states];
                var previous = new int[states];
                for (int index = 0; index < states; index++) { distance[index] = int.MaxValue; previous[index] = -1; }

                var queue = new Heap();
                foreach (var node in startCells)
                {
                    // Every start cell begins with the leaving heading and no turn taken.
                    int state = ((node.row * Columns + node.column) * Directions.Length + startHeading) * 2;
                    distance[state] = 0;
                    // Priority is cost so far plus ten times the heuristic, matching the cost of
                    // 10 per step.
                    queue.Push((Distance(node.column, node.row) * 10, state));
                }

                int? reached = null;
                // A state can sit in the heap more than once; each pop expands it with its current
                // best distance.
                while (queue.Pop() is (int priority, int state) current)
                {
                    int travelled = state % 2;
                    int cell = state / 8;
                    int heading = state / 2 % Directions.Length;
                    int column = cell % Columns;
                    int row = cell / Columns;

                    // The search stops at the first end cell taken off the heap, whatever its
                    // heading; the wrong-heading charge below steers how the route arrives.
                    if (endSet.Contains(cell)) { reached = state; break; }

                    for (int next = 0; next < Directions.Length; next++)
                    {
                        (int dx, int dy) = Directions[next];
                        if (next == (heading ^ 1)) continue; // no 180-degree switchback
                        int nextColumn = column + dx;
                        int nextRow = row + dy;
                        if (nextColumn < 0 || nextRow < 0 || nextColumn >= Columns || nextRow >= Rows) continue;
                        int index = nextRow * Columns + nextColumn;
                        bool isEnd = endSet.Contains(index);
                        // Blocked cells are impassable, except end cells.
                        if (blocked[index] && !isEnd) continue;

                        // Costs are in tenths of a step: 10 per step, so an ordinary bend costs 10
                        // + 40 = 50.
                        int cost = 10;
                        if (next != heading)
                        {
                            // Every bend costs extra, and twice as much close to the target or
                            // on a start cell before the route has turned.
                            cost += BendCost * 10;
                            bool atEndpoint =
                                travelled == 0 && startSet.Contains(cell);
                            // Near the target or before leaving a start cell, a bend therefore
                            // costs 10 + 40 + 40 = 90.
                            if (Distance(column, row) <= TargetClearance || atEndpoint)
                                cost += BendCost * 10;
                        }
                        else if (travelled == 0)
                        {
                            // A small extra cost for each straight step before the first turn.
                            cost += 1;
                        }

                        // Narrow corridors between obstacles cost extra.
                        bool narrow = !isEnd && IsNarrow(nextColumn, nextRow, dy == 0);
                        if (narrow) cost += CorridorCost * 10;

                        // Cells used by connectors already placed cost extra, more when running
                        // along them than when crossing them.
                        byte[] same = dy == 0 ? usage.Horizontal : usage.Vertical;
                        byte[] across = dy == 0 ? usage.Vertical : usage.Horizontal;
                        // One other connector running the same way through the cell adds 120, one
                        // crossing it adds 60.
                        cost += (same[index] * AlongCost + across[index] * AcrossCost) * 10;
                        // Arriving on an end cell with the wrong heading costs 160, sixteen steps,
                        // so a straight approach wins even over a short detour.
                        if (isEnd && next != endHeading) cost += 160;

                        // The flag stays 0 only while the route keeps straight on in its starting
                        // heading; the first turn sets it for good.
                        int travel = travelled == 0 && heading == next ? 0 : 1;
                        int nextState = (index * Directions.Length + next) * 2 + travel;
                        int total = distance[state] + cost;
                        if (total < distance[nextState])
                        {
                            distance[nextState] = total;
                            previous[nextState] = state;
                            queue.Push((total + Distance(nextColumn, nextRow) * 10, nextState));
                        }
                    }
                }
                if (reached == null) return null;

                // The returned cost excludes the heuristic; CheapestSides compares these values
                // across face pairs.
                int pathCost = distance[reached.Value];
                var cells = new List<Pt>();
                int at = reached.Value;
                // Start states have previous -1, which ends the walk; the list is built end-first
                // and then reversed.
                while (at >= 0)
                {
                    int cell = at / 8;
                    cells.Add(Point(cell % Columns, cell / Columns));
                    at = previous[at];
                }
                cells.Reverse();
                return (cells, pathCost);
            }
        }

        /// <summary>
        /// Binary min-heap on priority; equal priorities come out in no fixed order.
        /// </summary>
        private sealed class Heap
        {
            private readonly List<(int priority, int state)> items = new List<(int, int)>();

            public void Push((int priority, int state) item)
            {
                items.Add(item);
                for (int index = items.Count - 1; index > 0;)
                {
                    int parent = (index - 1) / 2;
                    // Sift up until the parent's priority is no larger.
                    if (items[parent].priority <= items[index].priority) break;
                    (items[parent], items[index]) = (items[index], items[parent]);
                    index = parent;
                }
            }

            /// <summary>
            /// Null when empty; otherwise removes the root, moves the last item to the top and
            /// sifts it down.
            /// </summary>
            public (int priority, int state)? Pop()
            {
                if (items.Count == 0) return null;
                var top = items[0];
                var last = items[items.Count - 1];
                items.RemoveAt(items.Count - 1);
                if (items.Count == 0) return top;
                items[0] = last;
                int index = 0;
                while (true)
                {
                    int left = index * 2 + 1, right = left + 1, smallest = index;
                    if (left < items.Count && items[left].priority < items[smallest].priority) smallest = left;
                    if (right < items.Count && items[right].priority < items[smallest].priority) smallest = right;
                    if (smallest == index) break;
                    (items[index], items[smallest]) = (items[smallest], items[index]);
                    index = smallest;
                }
                return top;
            }
        }
    }
}
