using System.Collections.Generic;
using System.Windows;

namespace RalraRa;

/// <summary>
/// Extension methods for points to aid in pathfinding calculations.
/// </summary>
internal static class PointExtension
{
    /// <summary>
    /// Sorts a list of points by their distance from the current point, in ascending order.
    /// </summary>
    /// <param name="current">The reference point.</param>
    /// <param name="points">The list of points to sort.</param>
    /// <returns>The sorted list of points.</returns>
    public static List<Point> DistanceSorted(this Point current, List<Point> points)
    {
        // Sort points by distance from current point
        points.Sort((l, r) =>
        {
            // Calculate distance for l
            var subtract1 = Point.Subtract(current, l);
            var total1 = subtract1.Length;

            // Calculate for r
            var subtract2 = Point.Subtract(current, r);
            var total2 = subtract2.Length;

            // Closer points come first
            return total1 < total2 ? -1 : 1;
        });

        // The list passed in is sorted in place, and the same list is returned, so the caller's
        // order changes too. Points at equal distance have no fixed order.
        return points;
    }
}
