/*
 * Runs SQL text against the ClickHouse connection held in Pt and turns the reader's output into
 * CHQueryResult objects. The blocking Execute gathers every row into one result. The async
 * overload sends each row to a callback as it is read, then makes a final call flagged true. Both
 * overloads return early for blank or lone-semicolon text or a closed connection. When execution
 * fails, no data block comes back, or reading throws, they release Pt's DialogueLock through
 * UnlockConnection before reporting. Escape prepares values for single-quoted literals.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Drivers.ClickHouse;

internal class CHConnection : ConnectionInterface
{
    public global::ClickHouse.Ado.ClickHouseConnection? Pt { get; set; }
    public bool IsBusy { get; set; } = false;

    /// <summary>
    /// Always empty; in this driver, error text is carried in each result's Message instead.
    /// </summary>
    public string ErrorString()
    {
        return "";
    }

    /// <summary>
    /// No cipher is reported, so callers get null rather than an empty string.
    /// </summary>
    public string? SSLCipher()
    {
        return null;
    }

    public string TLSVersion()
    {
        return "TLS";
    }

    /// <summary>
    /// Blocking form: logs q.Raw, runs it once and returns a single CHQueryResult holding the rows
    /// of every result set.
    /// </summary>
    public QueryResultInterface? Execute(QueryParams q)
    {
        AppDelegate.Logger(q.Raw);
        // Nothing is sent when Pt is missing or closed, or the text is blank or just ";"; an
        // EmptyQueryResult comes back instead.
        if (Pt is null || Pt.State == System.Data.ConnectionState.Closed || string.IsNullOrWhiteSpace(q.Raw) ||
            q.Raw == ";")
            return new EmptyQueryResult();

        var startTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

        var command = Pt.CreateCommand();
        command.CommandText = q.Raw;
        // A TimeoutSeconds of zero or less falls back to 28800 seconds, which is eight hours.
        command.CommandTimeout = q.TimeoutSeconds > 0 ? q.TimeoutSeconds : 28800;

        global::ClickHouse.Ado.ClickHouseDataReader? reader = null;
        var message = "";

        // Execution errors are caught so their text can go into the result; reader then stays
        // null.
        try
        {
            reader = (global::ClickHouse.Ado.ClickHouseDataReader)command.ExecuteReader();
        }
        catch (Exception err)
        {
            message = err.Message;
        }

        if (reader is null)
        {
            UnlockConnection();
            return new CHQueryResult(null, new List<ColumnInterface>(), message!)
            {
                StartTime = startTime, EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(), Message = message
            };
        }

        // No data block means the statement succeeded without a result set, so it is reported as
        // "Ok" with Status 0 and no columns.
        if (!reader.HasBlock)
        {
            // unlock immediately
            UnlockConnection();
            // Close failures are ignored because the result to return is already decided.
            try
            {
                reader?.Close();
            }
            catch
            {
            }

            return new CHQueryResult(null, new List<ColumnInterface>(), message!)
            {
                StartTime = startTime, EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(), Message = "Ok", Status = 0
            };
        }

        try
        {
            var cols = CHQueryResult.GetColumns(reader, q);
            CHQueryResult query = new(reader, cols, message);
            // The compact builder is made only when compact rows are requested and there is at
            // least one column; otherwise null is passed to GetRow.
            CompactRowBuilder? rowBuilder = q.UseCompactRows && cols.Count > 0 ? new CompactRowBuilder(cols) : null;

            // Lets GetRow find a column by its Index; if two columns share an Index, the later one
            // wins.
            Dictionary<int, ColumnInterface> columnsByIndex = new();
            foreach (var column in query.Columns)
            {
                columnsByIndex[column.Index] = column;
            }

            List<RowInterface> rows = new();
            // EndTime follows the time of the last row read, so with no rows it stays equal to
            // startTime.
            var endTime = startTime;

            // Each NextResult moves to the next result and Read walks its rows, so rows from every
            // result land in one list.
            while (reader.NextResult())
            {
                while (reader.Read())
                {
                    rows.Add(CHQueryResult.GetRow(reader, columnsByIndex, rowBuilder));
                    endTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                }
            }

            query.Rows = rows;
            query.EndTime = endTime;

            try
            {
                reader?.Close();
            }
            catch
            {
            }

            return query;
        }
        catch (Exception err)
        {
            // Any error while reading columns or rows releases the lock and returns Status 1 with
            // the exception text; rows already read are dropped.
            UnlockConnection();
            try
            {
                reader?.Close();
            }
            catch
            {
            }

            return new CHQueryResult(null, new List<ColumnInterface>(), err.Message) { Status = 1 };
        }
    }

    /// <summary>
    /// As async void it cannot be awaited, so output reaches the caller only through cb: the flag
    /// is false for each streamed row and true for the closing call, whether it reports success, no
    /// data or an error.
    /// </summary>
    public async void Execute(QueryParams q, ResultDelegate cb)
    {
        AppDelegate.Logger(q.Raw);
        if (Pt is null || Pt.State == System.Data.ConnectionState.Closed || string.IsNullOrWhiteSpace(q.Raw) ||
            q.Raw == ";")
        {
            cb.Invoke(true, new CHQueryResult(null, new List<ColumnInterface>(), "") { Status = 0 });
            return;
        }

        var startTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

        var command = Pt.CreateCommand();
        command.CommandText = q.Raw;
        command.CommandTimeout = q.TimeoutSeconds > 0 ? q.TimeoutSeconds : 28800;

        global::ClickHouse.Ado.ClickHouseDataReader? reader = null;
        var message = "";

        // Only an Open connection goes ahead; states that passed the Closed check, such as
        // Connecting, end with an "EMPTY" message.
        if (command.Connection?.State != System.Data.ConnectionState.Open)
        {
            cb.Invoke(true, new EmptyQueryResult { Status = 0, Message = "EMPTY" });
            return;
        }

        try
        {
            var x = await command.ExecuteReaderAsync();
            reader = (global::ClickHouse.Ado.ClickHouseDataReader)x;
        }
        catch (Exception err)
        {
            message = err.Message;
        }

        if (reader is null)
        {
            UnlockConnection();
            cb.Invoke(true, new CHQueryResult(null, new List<ColumnInterface>(), message!)
            {
                StartTime = startTime, EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(), Message = message
            });
            return;
        }

        if (!reader.HasBlock)
        {
            // unlock immediately
            UnlockConnection();
            try
            {
                reader?.Close();
            }
            catch
            {
            }

            cb.Invoke(true, new CHQueryResult(null, new List<ColumnInterface>(), message!)
            {
                StartTime = startTime, EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(), Message = "Ok", Status = 0
            });
            return;
        }

        try
        {
            var cols = CHQueryResult.GetColumns(reader, q);
            // The same object is passed to every callback, so its Rows changes between calls.
            CHQueryResult query = new(reader, cols, message)
            {
                StartTime = startTime, EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(), Message = message
            };
            CompactRowBuilder? rowBuilder = q.UseCompactRows && cols.Count > 0 ? new CompactRowBuilder(cols) : null;

            if (reader is null)
            {
                cb.Invoke(true, query);
                return;
            }

            Dictionary<int, ColumnInterface> columnsByIndex = new();
            foreach (var column in query.Columns)
            {
                columnsByIndex[column.Index] = column;
            }

            while (reader.NextResult())
            {
                while (reader.Read())
                {
                    // Rows is replaced by a fresh one-row list on each read, so every false
                    // callback sees only the current row.
                    query.Rows = new List<RowInterface>(1)
                    {
                        CHQueryResult.GetRow(reader, columnsByIndex, rowBuilder)
                    };
                    query.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    cb.Invoke(false, query);
                }
            }

            try
            {
                reader?.Close();
            }
            catch
            {
            }

            // Clearing the last one-row list means the final true callback carries columns and
            // timings but no rows.
            query.Rows.Clear();
            cb.Invoke(true, query);
        }
        catch (Exception err)
        {
            // Errors while reading release the lock and finish with Status 1 and the exception
            // text.
            UnlockConnection();
            try
            {
                reader?.Close();
            }
            catch
            {
            }

            cb.Invoke(true, new CHQueryResult(null, new List<ColumnInterface>(), message!)
                { Message = err.Message, Status = 1 });
        }
    }

    public string Escape(string value)
    {
        // Backslashes are doubled before quotes are escaped; reversing the order would double the
        // backslashes just added. Example: O'Brien becomes O\'Brien.
        return value.Replace("\\", "\\\\").Replace("'", "\\'");
    }

    public bool ChangeEncoding(string encoding)
    {
        return false;
    }

    /// <summary>
    /// Releases Pt's DialogueLock; any exception is only written to the log file, so it cannot
    /// escape into the result paths above.
    /// </summary>
    private void UnlockConnection()
    {
        try
        {
            // ReSharper disable once NullSafeOperatorInConditionalAccessChain
            Pt?.DialogueLock.Release();
        }
        catch (Exception err)
        {
            AppDelegate.LogFile("Unlock ClickHouse connection: " + err.Message);
        }
    }
}
