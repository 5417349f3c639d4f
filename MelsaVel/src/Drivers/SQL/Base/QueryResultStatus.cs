using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.SQL.Base
{
    /// <summary>The values of QueryResultInterface.Status, as QueryStatus gives them.</summary>
    public static class QueryResultStatus
    {
        public const int Success = QueryStatus.Success;
        public const int Error = QueryStatus.Error;
    }
}
