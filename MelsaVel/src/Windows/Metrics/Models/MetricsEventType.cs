namespace MelsaVel.Source.Windows.Metrics.Models
{
    /// <summary>
    /// What runs a board card: its refresh timer (Tick, saved as "tick"), events from other cards
    /// ("event"), or nothing ("none"). Unknown marks a stored value that names none of them.
    /// </summary>
    public enum MetricsEventType
    {
        Tick,
        Event,
        None,
        Unknown
    }
}
