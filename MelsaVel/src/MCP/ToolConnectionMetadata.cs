/*
 * Gathers a saved connection's database type, safe-mode levels and names for tool code, resolving
 * them from a connection id inside a thread-pool task.
 */
using System;
using System.Threading.Tasks;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.MCP;

internal sealed class ToolConnectionMetadata
{
    public ToolConnectionMetadata(MCPDatabaseType databaseType, int safeModeLevel, int advancedSafeModeLevel, string databaseName, string connectionName)
    {
        DatabaseType = databaseType;
        SafeModeLevel = safeModeLevel;
        AdvancedSafeModeLevel = advancedSafeModeLevel;
        DatabaseName = databaseName;
        ConnectionName = connectionName;
    }
    public MCPDatabaseType DatabaseType { get; }
    public int SafeModeLevel { get; }
    public int AdvancedSafeModeLevel { get; }
    public string DatabaseName { get; }
    public string ConnectionName { get; }
    public static Task<ToolConnectionMetadata> ResolveAsync(Guid connectionId)
    {
        return Task.Run(() =>
        {
            // An unknown id surfaces as an invalid-params protocol error through the returned
            // task, rather than as a null result.
            Connection? connection = MCPConnectionResolver.ConnectionFor(connectionId);
            if (connection == null)
            {
                throw MCPProtocolError.InvalidParams("Connection not found: " + MCPUuid.Format(connectionId));
            }
            // Null database or connection names become empty strings, so these properties never
            // hold null.
            return new ToolConnectionMetadata(MCPDatabaseType.FromDriver(connection.Driver()), connection.SafeMode, connection.AdvancedSafeMode, connection.Database ?? string.Empty, connection.Name ?? string.Empty);
        });
    }
}
