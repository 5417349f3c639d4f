/*
 * Defines a sealed policy class with a parameterless constructor and a LogQuery method taking
 * query execution details.
 */
using System;

namespace MelsaVel.Source.MCP
{
    public sealed class MCPAuthPolicy
    {
        public MCPAuthPolicy()
        {
        }

        public void LogQuery(string sql, Guid connectionId, string databaseName, double executionTime, int rowCount, bool wasSuccessful, string errorMessage)
        {
        }
    }
}
