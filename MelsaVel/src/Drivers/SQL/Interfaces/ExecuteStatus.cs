namespace MelsaVel.Source.Drivers.SQL.Interfaces
{
    /// <summary>Whether a statement ran, as a QueryResultInterface.Status value.</summary>
    public static class ExecuteStatus
    {
        public const int Success = QueryStatus.Success;
        public const int Failure = QueryStatus.Error;
    }
}
