using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.Athena
{
    /// <summary>The status an Athena result reports when nothing went wrong.</summary>
    internal static class Status
    {
        public const int None = QueryStatus.Success;
    }
}
