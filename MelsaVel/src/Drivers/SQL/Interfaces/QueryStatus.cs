namespace MelsaVel.Source.Drivers.SQL.Interfaces
{
    /// <summary>
    /// The values of QueryResultInterface.Status: 0 when the statement ran, 1 when it failed.
    /// </summary>
    public static class QueryStatus
    {
        public const int Success = 0;
        public const int Successfully = Success;
        public const int Ok = Success;
        public const int Error = 1;
        public const int Status_Error = Error;
    }
}
