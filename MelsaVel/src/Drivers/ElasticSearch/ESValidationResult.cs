/*
 * An empty query result type that adds no members of its own.
 */
using MelsaVel.Source.Drivers.SQL.Base;

namespace MelsaVel.Source.Drivers.ElasticSearch
{
    internal sealed class ESValidationResult : EmptyQueryResult
    {
        public ESValidationResult()
        {
        }
    }
}
