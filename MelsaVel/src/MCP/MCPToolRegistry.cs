/*
 * Keeps the fixed list of tool instances the server offers and looks tools up by exact,
 * case-sensitive name. Each instance is created once, when the class initializes, and is shared by
 * every call. The name index is built lazily from that list on the first lookup.
 */
using System;
using System.Collections.Generic;

namespace MelsaVel.Source.MCP;

public static class MCPToolRegistry
{
    /// <summary>
    /// A tool is reachable through Tool() and listed in AllTools only if an instance appears here.
    /// </summary>
    private static readonly IReadOnlyList<IMCPToolImplementation> allTools =
    [
        new ListConnectionsTool(),
        new ListOpenedConnectionsTool(),
        new OpenConnectionTool(),
        new DisconnectTool(),
        new ExecuteQueryTool(),
        new ExecuteReadQueryTool(),
        new ListTablesTool(),
        new DescribeTableTool(),
        new MetricsBoardListTool(),
        new MetricsBoardGetTool(),
        new MetricsBoardApplyTool(),
        new MetricsBoardCreateTool(),
        new MetricsBoardArrangeTool(),
        new MetricsBoardLogTool(),
        new MetricsBoardRunTool(),
        new MetricsBoardConnectionsTool(),
        new DiagramGetTool(),
        new DiagramApplyTool(),
        new DiagramReviewSQLTool()
    ];
    public static IReadOnlyList<IMCPToolImplementation> AllTools => allTools;
    private static readonly Lazy<Dictionary<string, IMCPToolImplementation>> toolsByName = new Lazy<Dictionary<string, IMCPToolImplementation>>(BuildToolsByName);
    public static IMCPToolImplementation? Tool(string named)
    {
        // A null name returns null rather than being passed to TryGetValue, which would throw on a
        // null key.
        if (named == null)
        {
            return null;
        }
        if (toolsByName.Value.TryGetValue(named, out IMCPToolImplementation? found))
        {
            return found;
        }
        return null;
    }
    private static Dictionary<string, IMCPToolImplementation> BuildToolsByName()
    {
        Dictionary<string, IMCPToolImplementation> byName = new Dictionary<string, IMCPToolImplementation>(StringComparer.Ordinal);
        foreach (IMCPToolImplementation tool in allTools)
        {
            string name = tool.Name;
            // Indexer assignment means a later tool with the same name replaces the earlier one in
            // lookups, while both stay in AllTools.
            byName[name] = tool;
        }
        return byName;
    }
}
