namespace MelsaVel.Source.Drivers.SQL.Interfaces
{
    /// <summary>The status of a query result that reports no error.</summary>
    public static class SQLInterface
    {
        public const int None = QueryStatus.Success;
    }
}
