/*
 * Connects the app's query interface to Athena through an AthenaClient, sending each request to a
 * catalog listing, a table structure read, joined creation text, overview rows or a real query
 * run, based on the query type and marker prefixes in the text. The synchronous Execute chooses
 * the route and stamps start and end times. The callback Execute pages only plain Data and Fetch
 * text and hands every other request to the synchronous path. Run starts the query through Start,
 * which records the execution ID under a lock so StopRunningQuery can cancel it from another
 * thread, and then pulls result pages by continuation token. Exceptions inside the fetch methods
 * are caught and returned as error results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

using static MelsaVel.Source.Windows.AppDelegate;

namespace MelsaVel.Source.Drivers.Athena
{
    internal sealed class ATConnection : ConnectionInterface
    {
        /// <summary>
        /// Guards runningQuery and stopRequested, which StopRunningQuery reads and sets while Start
        /// is waiting on the query.
        /// </summary>
        private readonly object gate = new();
        /// <summary>
        /// Execution ID of the query Start is waiting on, or null when nothing is waiting; Start's
        /// finally block clears it.
        /// </summary>
        private string runningQuery;
        /// <summary>
        /// Set by StopRunningQuery and returned by the wait predicate in Start; Start resets it
        /// first, so a stop aimed at an earlier run cannot cancel the next one.
        /// </summary>
        private bool stopRequested;

        public ATConnection(AthenaClient client, string message = "")
        {
            Client = client;
            Message = message;
        }

        public AthenaClient Client { get; }
        public string Message { get; set; }
        public bool IsBusy { get; set; }

        public string ErrorString() => Message;
        /// <summary>
        /// Doubles single quotes, the SQL string-literal escape, so it's becomes it''s.
        /// </summary>
        public string Escape(string value) => value.Replace("'", "''");
        public string SSLCipher() => "HTTPS";
        public string TLSVersion() => "HTTPS";
        /// <summary>
        /// Reports success without changing anything.
        /// </summary>
        public bool ChangeEncoding(string encoding) => true;

        /// <summary>
        /// Copies the ID under the lock and calls StopQuery outside it, so the lock is not held
        /// during the client call. A stop that arrives after Start resets the flag but before the
        /// ID is recorded is still caught, through the flag, by the wait predicate.
        /// </summary>
        public void StopRunningQuery()
        {
            string execution;
            lock (gate)
            {
                execution = runningQuery;
                stopRequested = true;
            }

            if (execution != null)
                Client?.StopQuery(execution);
        }

        /// <summary>
        /// The order of checks matters: Item and Database types are tested before the text, then
        /// structure requests, then the two marker prefixes. Marker text therefore reaches Creation
        /// or Overview only when it is not an Item or Database request. Blank text returns an empty
        /// success without calling Athena.
        /// </summary>
        public QueryResultInterface Execute(QueryParams q)
        {
            Logger(q.Raw);
            long start = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            ATQueryResult result;
            // With no client, the stored Message is reported as a credentials error.
            if (Client == null)
                result = new ATQueryResult(new AwsException(AwsErrorKind.Credentials, Message, ""));
            else if (q.Type == QueryType.Item)
                result = Tables(q, Client);
            else if (q.Type == QueryType.Database)
                result = Databases(q, Client);
            else if (ATDatabase.StructureTable(q.Raw) is (var database, var table))
                result = Structure(q, database, table, Client);
            else if (q.Raw.StartsWith("-- MelsaVel joins the lines of the statement\n", StringComparison.Ordinal))
                result = Creation(q, Client);
            else if (q.Raw.StartsWith("-- MelsaVel reads the overview from the Athena catalog\n", StringComparison.Ordinal))
                result = Overview(q, Client);
            else if (string.IsNullOrWhiteSpace(q.Raw))
                result = new ATQueryResult { Status = Status.None };
            else
                result = Run(q, Client, null);

            result.StartTime = start;
            result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            return result;
        }

        public void Execute(QueryParams q, ResultDelegate cb)
        {
            var client = Client;
            // Only Command and Fetch text can be paged; everything else, including structure,
            // creation and overview requests, goes through the synchronous Execute and reaches the callback
            // once as the final result.
            if (client == null || q.Type is not QueryType.Data and not QueryType.Fetch
                || string.IsNullOrWhiteSpace(q.Raw)
                || ATDatabase.StructureTable(q.Raw) != null
                || q.Raw.StartsWith("-- MelsaVel joins the lines of the statement\n", StringComparison.Ordinal)
                || q.Raw.StartsWith("-- MelsaVel reads the overview from the Athena catalog\n", StringComparison.Ordinal))
            {
                // The true flag marks the final result; the paged route below also ends with one
                // true call.
                cb(true, Execute(q));
                return;
            }

            Logger(q.Raw);
            long start = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            // Each page reaches the callback with false, and all pages share one result object
            // whose Rows are replaced each time, so the callback must use a page before returning.
            var result = Run(q, client, page =>
            {
                page.StartTime = start;
                page.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb(false, page);
            });
            result.StartTime = start;
            result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            cb(true, result);
        }

        private AthenaExecution Start(string sql, AthenaClient client)
        {
            lock (gate) stopRequested = false;

            // If StartQuery throws, runningQuery stays null and the exception reaches Run's catch.
            string executionID = client.StartQuery(sql);
            lock (gate) runningQuery = executionID;
            try
            {
                // WaitForQuery receives a predicate that returns the stop flag; the finally block
                // clears the ID whether the wait completes, fails or is stopped.
                return client.WaitForQuery(executionID, () =>
                {
                    lock (gate) return stopRequested;
                });
            }
            finally
            {
                lock (gate) runningQuery = null;
            }
        }

        /// <summary>
        /// With a page callback, each page's rows go to the callback and are not collected, so the
        /// returned result ends with an empty Rows list. Without one, all pages are gathered into a
        /// single list.
        /// </summary>
        private ATQueryResult Run(QueryParams q, AthenaClient client, Action<ATQueryResult> page)
        {
            var result = new ATQueryResult();
            try
            {
                var execution = Start(q.Raw, client);
                string token = null;
                AthenaPage last = null;
                var all = new List<RowInterface>();

                do
                {
                    var current = client.Results(execution, token);
                    // Columns are set from the first page only; later pages supply rows alone.
                    if (last == null)
                        result.SetColumns(current.Columns, q.GuessTableName());

                    var rows = result.MakeRows(current.Rows);
                    token = current.NextToken;
                    last = current;

                    if (page != null)
                    {
                        result.Status = Status.None;
                        result.Rows = rows;
                        page(result);
                    }
                    else
                        all.AddRange(rows);
                } while (token != null);

                result.Rows = all;
                result.Status = Status.None;
                result.Message = Summary(execution);
                // The update count is read from the last page and capped at int.MaxValue before
                // narrowing to int.
                if (last?.UpdateCount is long count && count > 0)
                    result.RecordsAffected = (int)Math.Min(count, int.MaxValue);
                return result;
            }
            catch (Exception ex)
            {
                return new ATQueryResult(ex);
            }
        }

        private static string Summary(AthenaExecution execution)
            => $"Scanned {ByteCount(execution.ScannedBytes)}";

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or reaches PB. KB is rounded to a whole
        /// number, MB to one decimal and larger units to two decimals. For example, 1536 gives 1.5
        /// at unit 0, and Math.Round's to-even rounding makes that "2 KB"; 1610612736 gives "1.5
        /// GB". Values past 1024 PB stay in PB.
        /// </summary>
        internal static string ByteCount(long bytes)
        {
            if (bytes == 0)
                return "Zero KB";
            if (bytes == 1)
                return "1 byte";
            if (bytes < 1024)
                return $"{bytes.ToString(CultureInfo.InvariantCulture)} bytes";

            string[] units = { "KB", "MB", "GB", "TB", "PB" };
            double value = bytes;
            int unit = -1;
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }

            string number = unit switch
            {
                0 => Math.Round(value).ToString(CultureInfo.InvariantCulture),
                1 => Math.Round(value, 1).ToString("0.#", CultureInfo.InvariantCulture),
                _ => Math.Round(value, 2).ToString("0.##", CultureInfo.InvariantCulture)
            };
            return number + " " + units[unit];
        }

        /// <summary>
        /// The raw text is passed to ListTables as its argument. The engine column prefers the
        /// table_type parameter and falls back to TableType, while location and comment are null
        /// when absent.
        /// </summary>
        private static ATQueryResult Tables(QueryParams q, AthenaClient client)
        {
            var result = new ATQueryResult();
            try
            {
                var tables = client.ListTables(q.Raw);
                result.SetColumns(
                [
                    ("table_name", "varchar"),
                    ("table_type", "varchar"),
                    ("engine", "varchar"),
                    ("location", "varchar"),
                    ("comment", "varchar")
                ], q.GuessTableName());
                result.Rows = result.MakeRows(tables.Select(table => new List<string>
                {
                    table.Name,
                    table.IsView ? "VIEW" : "TABLE",
                    table.Parameters.TryGetValue("table_type", out var type) ? type : table.TableType,
                    table.Parameters.TryGetValue("location", out var location) ? location : null,
                    table.Parameters.TryGetValue("comment", out var comment) ? comment : null
                }));
                result.Status = Status.None;
                return result;
            }
            catch (Exception ex)
            {
                return new ATQueryResult(ex);
            }
        }

        private static ATQueryResult Overview(QueryParams q, AthenaClient client)
        {
            // Strips the marker and reuses Tables on the remaining text as an Item request; a
            // failed listing is returned unchanged.
            var listed = Tables(new QueryParams(q.Raw.Substring("-- MelsaVel reads the overview from the Athena catalog\n".Length),
                QueryType.Item, "", null, QuerySyntax.Command), client);
            if (listed.Status != Status.None)
                return listed;

            var result = new ATQueryResult();
            result.SetColumns(
            [
                ("name", "varchar"),
                ("engine", "varchar"),
                ("comment", "varchar")
            ], q.GuessTableName());
            // A missing engine is shown as "--" and a missing comment as an empty string.
            result.Rows = result.MakeRows(listed.Rows.Select(row => new List<string>
            {
                row.Raw("table_name"),
                row.Raw("engine") ?? "--",
                row.Raw("comment") ?? ""
            }));
            result.Status = Status.None;
            return result;
        }

        /// <summary>
        /// Returns one varchar column holding each database name from the client.
        /// </summary>
        private static ATQueryResult Databases(QueryParams q, AthenaClient client)
        {
            var result = new ATQueryResult();
            try
            {
                var databases = client.ListDatabases();
                result.SetColumns([("database_name", "varchar")], q.GuessTableName());
                result.Rows = result.MakeRows(databases.Select(name => new List<string> { name }));
                result.Status = Status.None;
                return result;
            }
            catch (Exception ex)
            {
                return new ATQueryResult(ex);
            }
        }

        /// <summary>
        /// The result's item is set directly to the given database and table instead of being
        /// guessed from the text. An empty column comment becomes null.
        /// </summary>
        private static ATQueryResult Structure(QueryParams q, string database, string table, AthenaClient client)
        {
            var result = new ATQueryResult();
            try
            {
                var definition = client.Table(database, table);
                result.SetColumns(
                [
                    ("column_name", "varchar"),
                    ("data_type", "varchar"),
                    ("partition_key", "varchar"),
                    ("comment", "varchar")
                ], new QueryItem(database, table));
                result.Rows = result.MakeRows(definition.Columns.Select(column => new List<string>
                {
                    column.Name,
                    column.Type,
                    column.IsPartitionKey ? "YES" : "NO",
                    column.Comment.Length == 0 ? null : column.Comment
                }));
                result.Status = Status.None;
                return result;
            }
            catch (Exception ex)
            {
                return new ATQueryResult(ex);
            }
        }
        
        /// <summary>
        /// Strips the marker, runs the remaining SQL without paging, then joins the first column of
        /// every row with newlines into one cell, skipping null lines. Rows "CREATE TABLE t (" and
        /// "  a int)" become a single cell "CREATE TABLE t (\n  a int)". A failed run is returned
        /// as it stands.
        /// </summary>
        private ATQueryResult Creation(QueryParams q, AthenaClient client)
        {
            string sql = q.Raw.Substring("-- MelsaVel joins the lines of the statement\n".Length);
            var result = Run(new QueryParams(sql, q.Type, "", null, QuerySyntax.Command), client, null);
            if (result.Status != Status.None)
                return result;

            var creation = new ATQueryResult();
            creation.SetColumns([("create_statement", "varchar")], q.GuessTableName());
            string text = string.Join("\n", result.Rows.Select(row => row.Raw(0)).Where(line => line != null));
            creation.Rows = creation.MakeRows([new List<string> { text }]);
            creation.Status = Status.None;
            return creation;
        }
    }
}
