namespace MelsaVel.Source.Drivers.SQL.Interfaces
{
    /// <summary>Status codes a query result reports.</summary>
    public static class ErrorHandle
    {
        public static class StatusCode
        {
            public const int OK = QueryStatus.Success;
        }
    }
}
