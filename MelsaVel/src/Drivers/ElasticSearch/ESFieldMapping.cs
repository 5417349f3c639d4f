/*
 * Holds the data type, kind string and sort field exactly as passed to its constructor, and has no
 * other behaviour.
 */
using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Drivers.ElasticSearch
{
    internal sealed class ESFieldMapping
    {
        internal DataType Type { get; }
        internal string Kind { get; }
        internal string SortField { get; }

        internal ESFieldMapping(DataType type, string kind, string sortField)
        {
            Type = type;
            Kind = kind;
            SortField = sortField;
        }
    }
}
