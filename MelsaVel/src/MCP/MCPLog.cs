namespace MelsaVel.Source.MCP
{
    /// <summary>
    /// The MCP code's log, for callers outside the MCP namespace; it writes to the app's log.
    /// </summary>
    public static class MCPLog
    {
        public static void Notice(string message)
        {
            MelsaVel.Notice(message);
        }
    }
}
