using System.Collections.Generic;

namespace MelsaVel.Source.Windows.Workspace
{
    /// <summary>
    /// AddRange for the collections that lack it (sets, observable collections), as the export
    /// window fills its key sets and tree groups.
    /// </summary>
    internal static class CollectionRangeExtensions
    {
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                collection.Add(item);
            }
        }
    }
}
