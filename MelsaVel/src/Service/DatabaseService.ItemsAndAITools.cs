/*
 * Runs table-statistic queries, splits SQL text into statements by driver, matches result columns
 * to known tables, and keeps the Tables, Functions and Sequences lists with their change counter.
 * It also stages diagram deletions with an undo entry, and serves the AI tool interface.
 * ExecuteAIReadQuery and ExecuteAIQuery both go through ExecuteAIQueryInternal. It normalizes
 * limits, validates, splits and row-limits each statement, executes them in order and builds one
 * JSON envelope. Failures use SerializeAIQueryFailure, which repeats the same context fields:
 * driver, version, database, schema, limits. Table and function list changes bump ItemModelVersion
 * and rebuild completion items; sequence changes do neither.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Text.Json;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.AIChat;
using MelsaVel.Source.Service.AIChat.Model;
using MelsaVel.Source.Tokenizers;
using DatabaseHelper = MelsaVel.Source.Service.DatabaseHelper;
using CompletionVersion = System.Int64;

namespace MelsaVel.Source.Service
{
    public partial class DatabaseService : IUndoRedo, PluginDelegate
    {
        /// <summary>
        /// Asks the database interface for the statistic statements for item, joins them with
        /// newlines and runs them as one command. With no database or no connection it returns a
        /// default EmptyQueryResult instead.
        /// </summary>
        public QueryResultInterface TableStatistic(SQLItem item)
        {
            var databaseInterface = AvailableDatabase();
            if (databaseInterface != null)
            {
                var connection = databaseInterface.AvailableConnection();
                if (connection != null)
                {
                    var queries = databaseInterface.TableStatistic(DatabaseName, item);
                    string queryString = string.Join("\n", queries);
                    // An empty statement list joins to "", so it lands here and returns Status 0
                    // with "EMPTY". That lets callers tell it apart from the no-connection result
                    // below.
                    if (string.IsNullOrWhiteSpace(queryString))
                    {
                        return new EmptyQueryResult() { Status = 0, Message = "EMPTY" };
                    }
                    else
                    {
                        var queryParams = new QueryParams(queryString, QueryType.Data, "", null, QuerySyntax.Command);
                        var result = connection.Execute(queryParams);
                        // The owner callback runs after execution and is null-conditional at both
                        // levels, so a missing owner or callback is skipped.
                        ExecutionOwner?.ExecuteCb?.Invoke(queryParams, null);
                        return result;
                    }
                }
            }
            return new EmptyQueryResult();
        }

        /// <summary>
        /// Keeps the text as one statement when there is no database, for SQL Server and Redis, and
        /// for Elasticsearch bodies that start with "{" after leading whitespace. For example, "
        /// {\"query\":{}}" on Elasticsearch returns one item.
        /// </summary>
        private List<string> GetSplitingQueries(string query)
        {
            if (database == null ||
                database.Driver() == SQLDriver.MicrosoftSQLServer || database.Driver() == SQLDriver.Redis ||
                (database.Driver() == SQLDriver.ElasticSearch && query.TrimStart().StartsWith("{")))
            {
                return [query];
            }
            // Only the first element of the tokenizer's tuple, the statement list, is used.
            var tokenizer = new Tokenizer(query, database.Driver());
            return tokenizer.SplitStringIntoQueries().Item1;
        }

        /// <summary>
        /// Finds the table a result column came from, with a fixed priority. A non-blank oid other
        /// than "0" matches only on Oid, with no name fallback. Otherwise a non-blank schema
        /// matches schema plus name case-insensitively. Otherwise the name alone is matched. The
        /// first match wins.
        /// </summary>
        public QueryTable GetQueryTable(ColumnInterface column)
        {
            var colSchema = column.Org_Schema.ToLower();
            var colTable = column.Org_Table.ToLower();
            var colTableOid = column.Org_TableOid;
            var findTable = Tables.ToList().Find(table =>
            {
                if (!string.IsNullOrWhiteSpace(colTableOid) && colTableOid != "0")
                {
                    if (table.Oid == colTableOid)
                    {
                        return true;
                    }
                }
                else if (!string.IsNullOrWhiteSpace(colSchema))
                {
                    if (table.Schema.ToLower() == colSchema && table.Name.ToLower() == colTable)
                    {
                        return true;
                    }
                }
                else
                {
                    if (table.Name.ToLower() == colTable)
                    {
                        return true;
                    }
                }
                return false;
            });
            if (findTable != null)
            {
                // A matched table yields RowType.Data; no match yields a null table with
                // RowType.Unknown.
                return new QueryTable(findTable, RowType.Data);
            }
            return new QueryTable(null, RowType.Unknown);
        }

        public ConnectionInterface DatabaseConnection()
        {
            return database?.Connection();
        }

        /// <summary>
        /// Changing Tables goes through OnItemsChanged, so the version bumps and autocompletion is
        /// rebuilt.
        /// </summary>
        public void AddTable(SQLItem item)
        {
            Tables.Add(item);
            OnItemsChanged();
        }

        public void RemoveTable(SQLItem item)
        {
            Tables.Remove(item);
            OnItemsChanged();
        }

        /// <summary>
        /// Removes null and duplicate items first. Items still pending insert are taken straight
        /// out of their list, since there is nothing on the server to delete. Existing items are
        /// only flagged for deletion with the given foreign-key and cascade options. For example,
        /// [pendingTable A, existing B, null, B] removes A from Tables and flags B once.
        /// </summary>
        public DeleteSqlItemsResult StageDeleteItemsForDiagram(
            IEnumerable<SQLItem> items,
            bool ignoreForeignKey = false,
            bool cascade = false)
        {
            var result = new DeleteSqlItemsResult();
            // Without a database nothing is changed and the empty result is returned.
            if (database == null)
            {
                return result;
            }

            var targetItems = items
                .Where(item => item != null)
                .Distinct()
                .ToList();
            if (targetItems.Count == 0)
            {
                return result;
            }

            foreach (var item in targetItems)
            {
                if (item.WillInsert)
                {
                    // ToLowerInvariant makes type matching case-insensitive, so "Table" and
                    // "TABLE" both reach RemoveTable.
                    var itemType = item.Type.ToLowerInvariant();
                    if (new List<string> { "table", "view", "materializedview" }.Contains(itemType))
                    {
                        RemoveTable(item);
                    }
                    else if (new List<string> { "function", "procedure" }.Contains(itemType))
                    {
                        RemoveFunction(item);
                    }
                    else if (itemType == "sequence")
                    {
                        RemoveSequence(item);
                    }
                    // The item is recorded as removed even when its type matches none of the lists
                    // above.
                    result.RemovedPendingItems.Add(item);
                }
                else
                {
                    item.WillDelete = true;
                    item.WillIgnoreForeignKey = ignoreForeignKey;
                    item.WillCascade = cascade;
                    result.MarkedDeleteItems.Add(item);
                }
            }

            // Removals already bumped the version through OnItemsChanged; flag changes do not, so
            // the version is bumped here.
            if (result.MarkedDeleteItems.Count > 0)
            {
                NotifyItemModelChanged();
            }
            if (result.HasChanges)
            {
                // The undo entry records the whole deduplicated list under ActionType.Delete,
                // covering both removed and flagged items.
                AddUndoStack(targetItems, ActionType.Delete);
            }
            return result;
        }

        public void AddFunction(SQLItem item)
        {
            Functions.Add(item);
            OnItemsChanged();
        }

        public void RemoveFunction(SQLItem item)
        {
            Functions.Remove(item);
            OnItemsChanged();
        }

        /// <summary>
        /// Sequences are changed without OnItemsChanged, so neither ItemModelVersion nor
        /// autocompletion reacts to them.
        /// </summary>
        public void AddSequence(SQLItem item)
        {
            Sequences.Add(item);
        }

        public void RemoveSequence(SQLItem item)
        {
            Sequences.Remove(item);
        }

        /// <summary>
        /// Increments ItemModelVersion so code that compares against it sees the item model as
        /// changed.
        /// </summary>
        public void NotifyItemModelChanged()
        {
            ItemModelVersion += 1;
        }

        /// <summary>
        /// Bumps the version before rebuilding the completion items from this service's current
        /// lists.
        /// </summary>
        private void OnItemsChanged()
        {
            NotifyItemModelChanged();

            // rebuild autocompletion items
            CompletionSource.BuildDatabaseItems(this);
        }

        // AI Vendor
        public List<ToolDefinition> GetAITools()
        {
            // Declares three tools. The two query tools share one parameter schema whose
            // descriptions vary by readOnly. The connection-status tool takes no parameters. The
            // read-only rule itself is enforced in ExecuteAIQueryInternal through
            // ValidateAIReadOnlyQuery, not by these descriptions.
            return
            [
                new ToolDefinition()
                {
                    Name = AIVendorConstant.READ_QUERY_TOOL,
                    Description = "Execute a read-only SQL query or script on the current connection. Every statement must be read-only; MelsaVel rejects the request before execution if any statement is not read-only.",
                    Parameters = BuildAIQueryToolParameters(readOnly: true)
                },
                new ToolDefinition()
                {
                    Name = AIVendorConstant.EXECUTE_QUERY_TOOL,
                    Description = "Runs a SQL query or multi-statement SQL script that may include write operations (INSERT, UPDATE, DELETE, DDL, etc.). These require explicit chat approval before execution, and then go through the workspace safe-mode handler.",
                    Parameters = BuildAIQueryToolParameters(readOnly: false)
                },
                new ToolDefinition()
                {
                    Name = AIVendorConstant.CONNECTION_STATUS_TOOL,
                    Description = "Return the current MelsaVel connection context, including current database, schema, server version, driver, and safe mode level.",
                    Parameters = new ToolParameters()
                    {
                        Properties = new Dictionary<string, ToolProperty>(),
                        Required = []
                    }
                }
            ];
        }

        /// <summary>
        /// All four properties are optional because Required is empty. The timeout is clamped later
        /// by AIQueryToolInput.ClampTimeout inside ExecuteAIQueryInternal.
        /// </summary>
        private static ToolParameters BuildAIQueryToolParameters(bool readOnly)
        {
            return new ToolParameters()
            {
                Properties = new Dictionary<string, ToolProperty>
                {
                    ["query"] = new ToolProperty()
                    {
                        Type = "string",
                        Description = readOnly
                            ? "A read-only SQL query to execute. This may contain multiple read-only statements, but use script for larger read batches."
                            : "A SQL query to execute. This may contain multiple statements, but use script for larger batches."
                    },
                    ["script"] = new ToolProperty()
                    {
                        Type = "string",
                        Description = readOnly
                            ? "A multi-statement read-only SQL script to execute as a batch. Every statement must be read-only. Prefer this when multiple read statements can be run together to improve performance. MelsaVel rejects the script before execution if any statement is non-read, and applies workspace safe-mode confirmation when safe mode is enabled."
                            : "A multi-statement SQL script to execute as a batch. Prefer this when multiple statements can be run together to improve performance. MelsaVel splits and executes the script statements sequentially after required approval and safe-mode confirmation."
                    },
                    ["database"] = new ToolProperty()
                    {
                        Type = "string",
                        Description = "Optional database name. Must match the current MelsaVel database when provided."
                    },
                    ["time_out"] = new ToolProperty()
                    {
                        Type = "integer",
                        Description = "Optional timeout in seconds, clamped between 1 and 300"
                    }
                },
                Required = []
            };
        }

        public string AIDriverName()
        {
            // Reads the class-level connection field, not the connection found through
            // AvailableDatabase.
            return connection.Driver().ToString();
        }

        public string AIServerVersion()
        {
            // Falls back to "" when there is no database or its Version is null.
            return database?.Version ?? "";
        }

        public string AICurrentDatabaseName()
        {
            // Prefers the service's DatabaseName, then the connection's database, then "".
            if (!string.IsNullOrWhiteSpace(DatabaseName))
            {
                return DatabaseName;
            }
            if (!string.IsNullOrWhiteSpace(connection.Database))
            {
                return connection.Database;
            }
            return "";
        }

        public string AICurrentSchemaName()
        {
            return SchemaName;
        }

        public string AIConnectionStatus()
        {
            // Builds the status JSON from the same helpers used in the query responses, plus both
            // safe-mode levels from the connection field.
            return JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["currentDatabase"] = AICurrentDatabaseName(),
                ["currentSchema"] = AICurrentSchemaName(),
                ["serverVersion"] = AIServerVersion(),
                ["driver"] = AIDriverName(),
                ["safeModeLevel"] = connection.SafeMode,
                ["advancedSafeModeLevel"] = connection.AdvancedSafeMode
            }, AIVendorConstant.JsonOptions);
        }

        /// <summary>
        /// Returns null when the database is acceptable and an error message otherwise. A blank
        /// name counts as not given and passes. The input is trimmed and compared ignoring case, so
        /// " Sales " matches "sales". The message quotes the untrimmed input.
        /// </summary>
        public string? ValidateAIQueryDatabase(string? databaseName)
        {
            if (string.IsNullOrWhiteSpace(databaseName))
            {
                return null;
            }
            var currentDatabaseName = AICurrentDatabaseName();
            if (string.Equals(databaseName.Trim(), currentDatabaseName, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return $"Database '{databaseName}' does not match current database '{currentDatabaseName}'.";
        }

        /// <summary>
        /// Returns null when valid. It splits with the read-only flag set and trusts the flag
        /// returned by DatabaseHelper.SplitQueries. Blank input and a split that yields no
        /// statements both report "Query is empty".
        /// </summary>
        public string? ValidateAIReadOnlyQuery(string? rawQuery)
        {
            string query = rawQuery?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(query))
            {
                return "Query is empty";
            }

            var (queries, isReadOnly) = DatabaseHelper.SplitQueries(this, query, true);
            if (queries.Count == 0)
            {
                return "Query is empty";
            }
            if (!isReadOnly)
            {
                return "read_query only accepts read-only SQL statements.";
            }
            return null;
        }

        public string ExecuteAIReadQuery(string rawQuery, int timeoutSeconds)
        {
            // The read tool always uses the default row cap, so a caller cannot raise its limit.
            return ExecuteAIQueryInternal(rawQuery, AIVendorConstant.EXECUTE_QUERY_DEFAULT_MAX_ROWS, timeoutSeconds,
                requireReadOnly: true);
        }

        public string ExecuteAIQuery(string rawQuery, int maxRows, int timeoutSeconds)
        {
            return ExecuteAIQueryInternal(rawQuery, maxRows, timeoutSeconds, requireReadOnly: false);
        }

        /// <summary>
        /// Limits are normalized first so every response, including failures, reports the effective
        /// values. Read-only validation runs before any connection lookup. The local connection
        /// shadows the field that AIDriverName and the safe-mode fields read. A statement whose
        /// result has a nonzero Status does not stop the loop. A thrown exception ends it and
        /// discards earlier results in favour of a failure response.
        /// </summary>
        private string ExecuteAIQueryInternal(string rawQuery, int maxRows, int timeoutSeconds, bool requireReadOnly)
        {
            string query = rawQuery?.Trim() ?? "";
            int normalizedMaxRows = NormalizeAIQueryMaxRows(maxRows);
            int normalizedTimeout = AIQueryToolInput.ClampTimeout(timeoutSeconds);

            if (string.IsNullOrWhiteSpace(query))
            {
                return SerializeAIQueryFailure("Query is empty", normalizedMaxRows, normalizedTimeout);
            }

            if (requireReadOnly)
            {
                var readOnlyError = ValidateAIReadOnlyQuery(query);
                if (readOnlyError != null)
                {
                    return SerializeAIQueryFailure(readOnlyError, normalizedMaxRows, normalizedTimeout);
                }
            }

            var databaseInterface = AvailableDatabase();
            var connection = databaseInterface?.AvailableConnection();
            if (connection == null)
            {
                return SerializeAIQueryFailure("Connection is disconnected", normalizedMaxRows, normalizedTimeout);
            }

            try
            {
                // Unlike validation, this split passes false, and Redis text is never split here.
                var queries = SplitAIQueriesForExecuting(query);
                if (queries.Count == 0)
                {
                    return SerializeAIQueryFailure("Query is empty", normalizedMaxRows, normalizedTimeout);
                }

                List<Dictionary<string, object?>> resultJsons = [];
                foreach (var aiQuery in queries)
                {
                    // GetQueryWithLimit may rewrite the statement; the AutoLimitQuery keeps both
                    // texts and IsLimit for the result JSON.
                    var queryWithLimit = DatabaseHelper.GetQueryWithLimit(aiQuery, normalizedMaxRows, this);
                    var queryParams = new QueryParams(queryWithLimit.FinalQuery, QueryType.Data, "", null, QuerySyntax.Command)
                    {
                        TimeoutSeconds = normalizedTimeout
                    };
                    // Elapsed time covers only the Execute call, not limit rewriting or
                    // serialization.
                    var stopwatch = Stopwatch.StartNew();
                    var result = connection.Execute(queryParams);
                    stopwatch.Stop();
                    ExecutionOwner?.ExecuteCb?.Invoke(queryParams, null);
                    resultJsons.Add(SerializeAIQueryResult(
                        queryWithLimit,
                        result,
                        normalizedMaxRows,
                        normalizedTimeout,
                        IsAIQueryTimeoutEnforced(),
                        stopwatch.ElapsedMilliseconds));
                }

                // The envelope reports ok true once every statement ran without throwing; each
                // entry in results carries its own ok from its Status.
                return JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["driver_name"] = AIDriverName(),
                    ["server_version"] = AIServerVersion(),
                    ["database"] = AICurrentDatabaseName(),
                    ["schema"] = AICurrentSchemaName(),
                    ["max_rows"] = normalizedMaxRows,
                    ["timeout_seconds"] = normalizedTimeout,
                    ["timeout_enforced"] = IsAIQueryTimeoutEnforced(),
                    ["statement_count"] = queries.Count,
                    ["results"] = resultJsons
                }, AIVendorConstant.JsonOptions);
            }
            catch (Exception ex)
            {
                return SerializeAIQueryFailure(ex.Message, normalizedMaxRows, normalizedTimeout);
            }
        }

        private List<string> SplitAIQueriesForExecuting(string query)
        {
            // With no database the driver is Unknown, which goes through
            // DatabaseHelper.SplitQueries like any non-Redis driver.
            var driver = database?.Driver() ?? SQLDriver.Unknown;
            if (new List<SQLDriver>
            {
                SQLDriver.Redis
            }.Contains(driver))
            {
                return new List<string> { query };
            }

            return DatabaseHelper.SplitQueries(this, query, false).Item1;
        }

        /// <summary>
        /// Zero or negative values fall back to the default, and larger values are capped at
        /// EXECUTE_QUERY_MAX_ROWS. For example, -5 gives the default.
        /// </summary>
        private static int NormalizeAIQueryMaxRows(int maxRows)
        {
            if (maxRows <= 0)
            {
                return AIVendorConstant.EXECUTE_QUERY_DEFAULT_MAX_ROWS;
            }
            return Math.Min(maxRows, AIVendorConstant.EXECUTE_QUERY_MAX_ROWS);
        }

        private bool IsAIQueryTimeoutEnforced()
        {
            var driver = database?.Driver() ?? SQLDriver.Unknown;
            // Only these four drivers report true; every other driver, including Unknown when
            // there is no database, reports false.
            return driver switch
            {
                SQLDriver.Snowflake => true,
                SQLDriver.DuckDB => true,
                SQLDriver.MicrosoftSQLServer => true,
                SQLDriver.ClickHouse => true,
                _ => false
            };
        }

        /// <summary>
        /// Uses the same context fields as the success envelope, but with ok false and an error
        /// message in place of statement_count and results.
        /// </summary>
        private string SerializeAIQueryFailure(string message, int maxRows, int timeoutSeconds)
        {
            return JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["ok"] = false,
                ["driver_name"] = AIDriverName(),
                ["server_version"] = AIServerVersion(),
                ["database"] = AICurrentDatabaseName(),
                ["schema"] = AICurrentSchemaName(),
                ["max_rows"] = maxRows,
                ["timeout_seconds"] = timeoutSeconds,
                ["timeout_enforced"] = IsAIQueryTimeoutEnforced(),
                ["error"] = message
            }, AIVendorConstant.JsonOptions);
        }

        /// <summary>
        /// Columns are sorted by Index and only the first 80 are output. Blank names become
        /// column_{Index}. A repeated name gets a suffix that starts at the column's Index and
        /// counts up until it is unused. For example, "id" at index 0 and "id" at index 3 become
        /// "id" and "id_3".
        /// </summary>
        private static Dictionary<string, object?> SerializeAIQueryResult(AutoLimitQuery query,
            QueryResultInterface result,
            int maxRows,
            int timeoutSeconds,
            bool timeoutEnforced,
            long elapsedMilliseconds)
        {
            var sortedColumns = result.Columns.OrderBy(o => o.Index).ToList();
            var displayColumns = sortedColumns.Take(80).ToList();
            // The default string comparer is case-sensitive, so "ID" and "id" are both kept
            // unchanged.
            var columnNames = new HashSet<string>();
            var outputColumns = displayColumns.Select(column =>
            {
                var baseName = string.IsNullOrWhiteSpace(column.Name)
                    ? $"column_{column.Index}"
                    : column.Name;
                var outputName = baseName;
                var suffix = column.Index;
                while (columnNames.Contains(outputName))
                {
                    outputName = $"{baseName}_{suffix}";
                    suffix++;
                }
                columnNames.Add(outputName);
                return new
                {
                    Source = column,
                    OutputName = outputName
                };
            }).ToList();

            List<Dictionary<string, string>> rows = [];
            // At most maxRows rows are serialized, even if the statement itself returned more.
            foreach (var row in result.Rows.Take(maxRows))
            {
                var rowJson = new Dictionary<string, string>();
                foreach (var outputColumn in outputColumns)
                {
                    // Values are read by the column's source Index, so renaming or dropping
                    // columns does not shift the data. Each value is cut to 2000 characters.
                    rowJson[outputColumn.OutputName] =
                        TruncateAIValue(row.Raw(outputColumn.Source.Index), 2000);
                }
                rows.Add(rowJson);
            }

            return new Dictionary<string, object?>
            {
                ["ok"] = result.Status == 0,
                ["status"] = result.Status,
                ["message"] = result.Message,
                ["records_affected"] = result.RecordsAffected,
                ["elapsed_ms"] = elapsedMilliseconds,
                ["timeout_seconds"] = timeoutSeconds,
                ["timeout_enforced"] = timeoutEnforced,
                ["query"] = query.FinalQuery,
                ["original_query"] = query.OriginalQuery,
                ["auto_limited"] = query.IsLimit,
                ["columns"] = outputColumns.Select(o => new Dictionary<string, object?>
                {
                    ["name"] = o.OutputName,
                    ["source_name"] = o.Source.Name,
                    ["type"] = o.Source.Type.ToString(),
                    ["index"] = o.Source.Index
                }).ToList(),
                ["rows"] = rows,
                ["row_count"] = result.Rows.Count,
                ["returned_row_count"] = rows.Count,
                ["column_count"] = sortedColumns.Count,
                ["returned_column_count"] = outputColumns.Count,
                ["truncated_rows"] = result.Rows.Count > rows.Count,
                ["truncated_columns"] = sortedColumns.Count > outputColumns.Count
            };
        }

        /// <summary>
        /// Null and short values pass through unchanged. Longer ones keep the first maxLength
        /// characters plus "...[truncated]", so a 2500-character value becomes 2000 characters plus
        /// the marker and ends up longer than maxLength.
        /// </summary>
        private static string? TruncateAIValue(string? value, int maxLength)
        {
            if (value == null || value.Length <= maxLength)
            {
                return value;
            }
            return value.Substring(0, maxLength) + "...[truncated]";
        }
    }
}
