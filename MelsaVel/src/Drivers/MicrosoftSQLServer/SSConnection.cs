/*
 * Runs SQL text against the SqlConnection in Pt and returns results either as one SSQueryResult or
 * as a series of callbacks. The synchronous Execute skips ahead to the result set chosen by
 * ResultSetIndex and wraps the reader. The callback Execute can attach handlers that collect PRINT
 * output, row counts and errors. StreamBatch then walks each result set through StreamRows or
 * StreamCompactRows and ends with FinishBatch. Error 596 sets the sessionKilled flag through
 * NoteSessionKilled, and ReopenAfterKill runs after a batch to reopen the connection a KILL
 * closed. Partial callbacks pass false and the final one passes true.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Drivers.MicrosoftSQLServer
{
    /// <summary>
    /// Pt must be assigned and opened by the caller; until then both Execute overloads return an
    /// empty result without sending anything.
    /// </summary>
    class SSConnection : ConnectionInterface
    {
        // Cap rows per callback so progressively rendered results
        // show early rows while the rest are still fetching.
        private const int CompactCallbackMaxRows = 4096;
        // Also flush at this interval.
        private const int CompactCallbackMaxDelayMilliseconds = 100;
        // Error 596: "<spid> is being killed". Raised by a KILL statement
        // once it has terminated the session, closing the shared connection.
        private const int SessionKilledError = 596;

        /// <summary>
        /// Set when any error in a caught SqlException has number 596; cleared by the next
        /// ReopenAfterKill call, whether or not the reopen works.
        /// </summary>
        private bool sessionKilled;

        public SqlConnection Pt { get; set; }
        
        public bool IsBusy { get; set; }
        
        /// <summary>
        /// No driver error text is kept here; the cipher is reported as null and the TLS version as
        /// a fixed label.
        /// </summary>
        public string ErrorString()
        {
            return "";
        }

        public string SSLCipher()
        {
            return null;
        }

        public string TLSVersion()
        {
            return "TLS";
        }
        
        public QueryResultInterface Execute(QueryParams q)
        {
            AppDelegate.Logger(q.Raw);
            // Blank text or a lone semicolon is answered at once with Status 0 and no command is
            // sent.
            if (string.IsNullOrWhiteSpace(q.Raw) || q.Raw == ";")
            {
                return new EmptyQueryResult { Status = 0, Message = "EMPTY" };
            }
            
            if (Pt==null || Pt.State != ConnectionState.Open)
            {
                return new EmptyQueryResult();
            }
            
            SqlCommand _cmd = new SqlCommand();
            _cmd.CommandText = q.Raw;
            _cmd.CommandType = CommandType.Text;
            _cmd.Connection = Pt;
            // A timeout of zero or less falls back to 28800 seconds, which is eight hours.
            _cmd.CommandTimeout = q.TimeoutSeconds > 0 ? q.TimeoutSeconds : 28800;

            // Fetch the requested result set instead of always the first one.
            // A statement like USE or CREATE must not hide the result set the
            // client asked for by its index.
            SqlDataReader reader = null;
            string error = "";
            try
            {
                reader = _cmd.ExecuteReader();
                // Example: ResultSetIndex 2 calls NextResult twice; if the batch has only two
                // result sets, the second call returns false and the error names result set 3.
                for (int i = 0; i < q.ResultSetIndex; i++)
                {
                    if (!reader.NextResult())
                    {
                        error = $"The query returned no result set {q.ResultSetIndex + 1}.";
                        break;
                    }
                }
            }
            catch (SqlException ex)
            {
                error = ex.Message;
                NoteSessionKilled(ex);
            }

            // On any error the reader is closed and nulled, so SSQueryResult receives only the
            // message.
            if (reader != null && error.Length > 0)
            {
                try
                {
                    reader.Close();
                }
                catch {}

                reader = null;
            }

            // The result is built while the reader is still open; the reader is closed only after
            // the constructor returns.
            var result = new SSQueryResult(reader, error, true, q, true);
            if (reader != null)
            {
                try
                {
                    reader.Close();
                }
                catch {}
            }

            // Runs after the reader is closed, so a connection dropped by KILL is reopened before
            // the next query.
            ReopenAfterKill();
            return result;
        }
        
        public string Escape(string value)
        {
            // Doubles single quotes for use inside a quoted T-SQL literal, so it's becomes it''s.
            return value.Replace("'", "''");
        }
        
        public void Execute(QueryParams q, ResultDelegate cb)
        {
            AppDelegate.Logger(q.Raw);
            if (string.IsNullOrWhiteSpace(q.Raw) || q.Raw == ";")
            {
                // An empty query still gets one final callback, carrying a result built with no
                // reader and Status 0.
                cb(true, new SSQueryResult(null, "", false, q, true) { Status = 0 });
                return;
            }
            
            if (Pt==null || Pt.State != ConnectionState.Open)
            {
                cb(true, new EmptyQueryResult());
                return;
            }
            
            // Unix milliseconds taken before the command is built; this becomes StartTime of the
            // first result set.
            long time = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            SqlCommand _cmd = new SqlCommand();
            _cmd.CommandText = q.Raw;
            _cmd.CommandType = CommandType.Text;
            _cmd.Connection = Pt;
            _cmd.CommandTimeout = q.TimeoutSeconds > 0 ? q.TimeoutSeconds : 28800;

            var connection = _cmd.Connection;
            List<BatchMessageEntry> batchMessages = null;
            SqlInfoMessageEventHandler infoHandler = null;
            StatementCompletedEventHandler completedHandler = null;
            if (q.CaptureServerMessages)
            {
                batchMessages = new List<BatchMessageEntry>();
                // The lambdas capture this local, so each batch writes only to its own list.
                var collected = batchMessages;
                // PRINT output and user level errors (RAISERROR severity 1-10).
                infoHandler = (_, e) => AddServerMessages(collected, e.Errors);
                // A row count for every statement that ran without rows.
                completedHandler = (_, e) => collected.Add(BatchMessageEntry.RowCount(e.RecordCount));
                connection.InfoMessage += infoHandler;
                // With this flag, SqlClient reports user errors through InfoMessage instead of
                // throwing, so they land in the batch messages and the batch keeps running.
                connection.FireInfoMessageEventOnUserErrors = true;
                _cmd.StatementCompleted += completedHandler;
            }

            try
            {
                StreamBatch(_cmd, q, time, batchMessages, cb);
            }
            finally
            {
                // The connection is shared, so the handlers and flag are removed even if streaming
                // throws; otherwise later batches would keep writing into this list.
                if (batchMessages != null)
                {
                    _cmd.StatementCompleted -= completedHandler;
                    connection.FireInfoMessageEventOnUserErrors = false;
                    connection.InfoMessage -= infoHandler;
                }
            }
        }

        // Streams every result set the batch returns: rows while the reader
        // is open, and the server messages once it is complete.
        private void StreamBatch(
            SqlCommand cmd,
            QueryParams q,
            long startTime,
            List<BatchMessageEntry> batchMessages,
            ResultDelegate cb)
        {
            SqlDataReader reader = null;
            string error = "";
            // If the connection closed since the earlier check, the reader stays null and only the
            // final callback is sent.
            if (cmd.Connection.State == ConnectionState.Open)
            {
                try
                {
                    reader = cmd.ExecuteReader();
                }
                catch (SqlException ex)
                {
                    error = ex.Message;
                    AddError(batchMessages, ex);
                }
            }

            SSQueryResult result;
            try
            {
                // Intermediate callbacks carry an empty message array when capturing and null when
                // not; FinishBatch fills in the real list.
                result = new SSQueryResult(reader, error, false, q, true)
                {
                    StartTime = startTime,
                    EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    Message = error,
                    ResultSetIndex = 0,
                    BatchMessages = batchMessages == null ? null : NoBatchMessages
                };

                while (reader != null)
                {
                    // Announces each result set before any of its rows are sent.
                    cb(false, result);
                    if (!StreamRows(reader, result, batchMessages, cb))
                    {
                        break;
                    }

                    // Without message capture only the first result set is streamed.
                    if (!q.CaptureServerMessages)
                    {
                        break;
                    }

                    bool advanced;
                    try
                    {
                        advanced = reader.NextResult();
                    }
                    catch (Exception ex)
                    {
                        AddError(batchMessages, ex);
                        result.Message = ex.Message;
                        result.Status = 1;
                        // A failure while moving to the next result set is reported as this set's
                        // error, with its rows dropped.
                        result.Rows.Clear();
                        cb(false, result);
                        advanced = false;
                    }

                    if (!advanced)
                    {
                        break;
                    }

                    // Each later result set gets a new result object with the index one higher, so
                    // the third set carries 2.
                    result = new SSQueryResult(reader, "", false, q, false)
                    {
                        StartTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                        EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                        ResultSetIndex = result.ResultSetIndex + 1,
                        BatchMessages = batchMessages == null ? null : NoBatchMessages
                    };
                }
            }
            finally
            {
                if (reader != null)
                {
                    try
                    {
                        reader.Close();
                    }
                    catch {}
                }
            }

            if (reader != null)
            {
                // The compact rows were emitted as they were read.
                result.Rows.Clear();
                // EndTime of the last result set is taken after the reader is closed.
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            }

            // Reopens before the final callback, so a caller that issues its next query from that
            // callback sees an open connection.
            ReopenAfterKill();
            FinishBatch(result, batchMessages, cb);
        }

        // Final callback: tag the last result set with the batch messages
        // and report a failed batch.
        private static void FinishBatch(
            SSQueryResult result,
            List<BatchMessageEntry> batchMessages,
            ResultDelegate cb)
        {
            if (batchMessages != null)
            {
                // Only the final callback carries the full message list.
                result.BatchMessages = batchMessages.ToArray();
                result.IsLastOfBatch = true;
                // If any collected entry counts as an error, the whole batch is reported with
                // Status 1.
                if (batchMessages.Exists(entry => entry.IsError))
                {
                    result.Status = 1;
                }
            }

            cb(true, result);
        }

        // PRINT output and RAISERROR severity 1-10 messages.
        private static void AddServerMessages(
            List<BatchMessageEntry> batchMessages,
            SqlErrorCollection errors)
        {
            if (batchMessages == null)
            {
                return;
            }

            // One entry per SqlError, carrying its number, line, state, severity class and text.
            foreach (SqlError error in errors)
            {
                batchMessages.Add(BatchMessageEntry.ServerMessage(
                    error.Number,
                    error.LineNumber,
                    error.State,
                    error.Class,
                    error.Message));
            }
        }

        private void AddError(List<BatchMessageEntry> batchMessages, Exception error)
        {
            NoteSessionKilled(error);
            if (batchMessages == null)
            {
                return;
            }

            // A SqlException with server errors records each of them; any other exception, or one
            // without errors, becomes a single client error holding its message.
            if (error is SqlException sqlException && sqlException.Errors.Count > 0)
            {
                AddServerMessages(batchMessages, sqlException.Errors);
                return;
            }

            batchMessages.Add(BatchMessageEntry.ClientError(error.Message));
        }
        
        // Reads the rows of one result set. `compact` sends rows in batches
        // as they are read against a shared columns list; the default path
        // snapshots every row into its own dictionary.
        //
        // Returns false when reading the rows failed.
        private bool StreamRows(
            SqlDataReader reader,
            SSQueryResult result,
            List<BatchMessageEntry> batchMessages,
            ResultDelegate callback)
        {
            // Columns keyed by their Index, for the row readers to look up each field.
            Dictionary<int, ColumnInterface> columnMap = new Dictionary<int, ColumnInterface>();
            foreach (ColumnInterface column in result.Columns)
            {
                columnMap[column.Index] = column;
            }

            if (result.UsesCompactRows)
            {
                return StreamCompactRows(reader, result, columnMap, batchMessages, callback);
            }

            try
            {
                while (reader.Read())
                {
                    // Default path: Rows is replaced by a one-row list and a callback fires for
                    // every row read.
                    result.Rows = new List<RowInterface>()
                    {
                        SSQueryResult.GetRow(reader, columnMap)
                    };
                    result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    callback(false, result);
                }
            }
            catch (Exception error)
            {
                AddError(batchMessages, error);
                result.Message = error.Message;
                result.Status = 1;
                result.Rows = new List<RowInterface>();
                callback(false, result);
                return false;
            }

            // Leaves Rows empty so later callbacks for this result set do not repeat the last row.
            result.Rows = new List<RowInterface>();
            return true;
        }
        
        private bool StreamCompactRows(
            SqlDataReader reader,
            SSQueryResult result,
            Dictionary<int, ColumnInterface> columnMap,
            List<BatchMessageEntry> batchMessages,
            ResultDelegate callback)
        {
            // Clears any rows the result holds before reading, so the first batch starts empty.
            result.Rows.Clear();
            var batchTimer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                while (reader.Read())
                {
                    result.Rows.Add(result.MaterializeRow(reader, columnMap));
                    // Flushes when 4096 rows build up or 100 ms pass since the last flush; 10,000
                    // quickly read rows arrive as 4096, 4096, then 1808 at the end.
                    if (result.Rows.Count >= CompactCallbackMaxRows ||
                        batchTimer.ElapsedMilliseconds >= CompactCallbackMaxDelayMilliseconds)
                    {
                        result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                        callback(false, result);
                        result.Rows.Clear();
                        batchTimer.Restart();
                    }
                }
            }
            catch (Exception error)
            {
                AddError(batchMessages, error);
                result.Message = error.Message;
                result.Status = 1;
                // Rows read but not yet flushed go out with the error, then are cleared.
                callback(false, result);
                result.Rows.Clear();
                return false;
            }

            result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            // Sends the leftover rows only when some remain; an empty result set gets no row
            // callback here.
            if (result.Rows.Count > 0)
            {
                callback(false, result);
                result.Rows.Clear();
            }

            return true;
        }
        
        // A KILL statement ends the reader with error 596 and closes the
        // shared connection. Remember it and reopen on the next run.
        private void NoteSessionKilled(Exception error)
        {
            if (!(error is SqlException sqlException))
            {
                return;
            }

            foreach (SqlError server in sqlException.Errors)
            {
                // Any matching error in the collection is enough; the flag is never cleared here.
                if (server.Number == SessionKilledError)
                {
                    sessionKilled = true;
                }
            }
        }

        private void ReopenAfterKill()
        {
            if (!sessionKilled)
            {
                return;
            }

            // Cleared before the checks, so each kill leads to at most one reopen attempt.
            sessionKilled = false;
            // Nothing to do when there is no connection or it is still open.
            if (Pt == null || Pt.State == ConnectionState.Open)
            {
                return;
            }

            try
            {
                AppDelegate.Logger("Reopen the SQL Server session ended by KILL");
                // Close then Open resets the connection that the server ended.
                Pt.Close();
                Pt.Open();
            }
            catch (Exception error)
            {
                // A failed reopen is only logged; Pt stays closed and later Execute calls return
                // empty results.
                AppDelegate.Logger(error.Message);
            }
        }

        /// <summary>
        /// One shared empty array used for every intermediate callback.
        /// </summary>
        private static readonly BatchMessageEntry[] NoBatchMessages =
            System.Array.Empty<BatchMessageEntry>();

        /// <summary>
        /// Changing the encoding is not supported and always reports false.
        /// </summary>
        public bool ChangeEncoding(string encoding)
        {
            return false;
        }
    }
}
