/*
 * Immutable description of one table-data load: a generation number, the row window given by
 * offset and limit, optional sort and condition text, and whether filtering is allowed, all fixed
 * at construction.
 */
#nullable enable
namespace MelsaVel.Source.Windows.Workspace.Control
{
    internal sealed class TableDataLoadRequest
    {
        internal TableDataLoadRequest(int generation, int offset, int limit, string? sort, string? condition, bool allowFiltering)
        {
            Generation = generation;
            Offset = offset;
            Limit = limit;
            Sort = sort;
            Condition = condition;
            AllowFiltering = allowFiltering;
        }

        internal int Generation { get; }
        internal int Offset { get; }
        internal int Limit { get; }
        internal string? Sort { get; }
        internal string? Condition { get; }
        internal bool AllowFiltering { get; }
    }

}
