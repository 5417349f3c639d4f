/*
 * Runs a query through the connection bridge, times it, and logs each attempt with the auth
 * policy. A failure is logged with its elapsed time, zero rows and the exception message, then
 * rethrown. A success is logged with a row count and database name read from the result JSON,
 * which may be an array of per-statement objects or a single object.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelsaVel.Source.MCP.Wire;

namespace MelsaVel.Source.MCP;

internal static class ToolQueryExecutor
{
    public static async Task<JsonValue?> ExecuteAndLogAsync(MCPToolServices services, string query, Guid connectionId, string databaseName, string workspaceDatabase, int timeoutSeconds, MCPCancellationToken cancellation, bool asksApproval = false)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        JsonValue result;
        try
        {
            result = await services.ConnectionBridge.ExecuteQueryAsync(connectionId, query, workspaceDatabase, timeoutSeconds, cancellation, asksApproval).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The caller's databaseName is logged because there is no result to read a current
            // database from.
            double error = stopwatch.Elapsed.TotalSeconds;
            services.AuthPolicy.LogQuery(query, connectionId, databaseName, error, 0, false, ex.Message);
            // A bare throw keeps the original exception and its stack trace for the caller.
            throw;
        }
        double duration = stopwatch.Elapsed.TotalSeconds;
        int rowCount = RowCount(result!);
        // A database name reported in the result takes precedence, and the caller's databaseName
        // is used only when none is found.
        string effectiveDatabase = CurrentDatabaseName(result!) ?? databaseName;
        services.AuthPolicy.LogQuery(query, connectionId, effectiveDatabase, duration, rowCount, true, null);
        return result!;
    }
    private static int RowCount(JsonValue result)
    {
        // Example: an array whose statements report row_count 3 and 4 logs 7, and a missing count
        // adds 0. A single object prefers total_row_count over row_count.
        IReadOnlyList<JsonValue> statements = result.ArrayValue;
        if (statements != null)
        {
            long total = 0;
            foreach (var statement in statements)
            {
                total += statement["row_count"]?.IntValue ?? 0;
            }
            return Saturated(total);
        }
        if (result["total_row_count"]?.IntValue is long total2)
        {
            return Saturated(total2);
        }
        return Saturated(result["row_count"]?.IntValue ?? 0L);
    }
    private static string? CurrentDatabaseName(JsonValue result)
    {
        IReadOnlyList<JsonValue> statements = result.ArrayValue;
        if (statements != null)
        {
            // Scanning from the last statement backwards picks the latest current_database that
            // any statement reports.
            for (int index = statements.Count - 1; index >= 0; index--)
            {
                if (statements[index]["current_database"]?.StringValue is string name)
                {
                    return name;
                }
            }
            return null;
        }
        return result["current_database"]?.StringValue;
    }
    /// <summary>
    /// Large totals are logged as int.MaxValue rather than wrapping to a negative count.
    /// </summary>
    private static int Saturated(long value)
    {
        if (value > int.MaxValue)
        {
            return int.MaxValue;
        }
        if (value < int.MinValue)
        {
            return int.MinValue;
        }
        return (int)value;
    }
}
