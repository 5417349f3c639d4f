namespace MelsaVel.Source.Windows.MCP
{
    /// <summary>
    /// The look of an MCP approval prompt; the window takes it but no caller names one yet.
    /// </summary>
    public enum MCPApprovalStyle
    {
    }
}
