namespace MelsaVel.Source.MCP
{
    /// <summary>What <see cref="QueryClassifier"/> found a query to be.</summary>
    public sealed class QueryClassification
    {
        public QueryClassification(QueryTier tier)
        {
            Tier = tier;
        }

        /// <summary>Safe when every statement only reads; Unsafe otherwise.</summary>
        public QueryTier Tier { get; }
    }
}
