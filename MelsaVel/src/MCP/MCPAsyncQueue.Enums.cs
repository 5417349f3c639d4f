/*
 * The queue's buffering policies, plus the three outcomes of offering it an item: enqueued,
 * dropped or terminated.
 */
namespace MelsaVel.Source.MCP
{
    public enum MCPBufferingPolicy
    {
        Unbounded,
        BufferingOldest,
        BufferingNewest
    }

    public enum MCPYieldResult
    {
        Enqueued,
        Dropped,
        Terminated
    }
}
