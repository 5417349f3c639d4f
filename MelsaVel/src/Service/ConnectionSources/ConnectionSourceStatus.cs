namespace MelsaVel.Source.Service.ConnectionSources
{
    /// <summary>What a source's folder gave at its last read.</summary>
    public enum ConnectionSourceStatus
    {
        Available,
        Empty,
        ReadOnly,
        Unavailable,
        Unreadable
    }
}
