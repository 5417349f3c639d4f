/*
 * Runs SQL on the DuckDB connection held in Pt and reports each outcome as a DUQueryResult, either
 * returned or passed to a callback. The callback overload either hands the whole query to the
 * plain Execute or, when compact rows are requested, streams rows from one reader in capped
 * batches and calls back repeatedly with the same result object. Exceptions are caught and
 * reported as results with Status 1 and the exception message. Several interface members return
 * fixed values.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using DuckDB.NET.Data;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Drivers.DuckDB
{
    internal class DUConnection : ConnectionInterface
    {
        /// <summary>
        /// Row cap passed to AppendCompactRows for each streamed batch after the first callback.
        /// </summary>
        private const int CompactCallbackMaxRows = 4096;

        public DuckDBConnection? Pt
        {
            get; set;
        }

        public bool IsBusy
        {
            get; set;
        }

        public string ErrorString()
        {
            return "";
        }

        public string? SSLCipher()
        {
            return null;
        }

        public string TLSVersion()
        {
            return "TLS";
        }

        /// <summary>
        /// Doubles single quotes for SQL string literals, so it's becomes it''s; no other
        /// characters are changed.
        /// </summary>
        public string Escape(string value)
        {
            return value.Replace("'", "''");
        }

        public QueryResultInterface Execute(QueryParams q)
        {
            AppDelegate.Logger(q.Raw);

            // With no connection this path returns an empty result, while the callback path
            // reports Status 1 with a message.
            if (Pt == null)
            {
                return new EmptyQueryResult();
            }

            // The start time is taken before the command is built, and EndTime is set once
            // ExecuteReader returns.
            long time = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            try
            {
                using var cmd = Pt.CreateCommand();
                cmd.CommandText = q.Raw;
                if (q.TimeoutSeconds > 0) cmd.CommandTimeout = q.TimeoutSeconds;

                var result = new DUQueryResult(cmd.ExecuteReader(), q, true)
                {
                    StartTime       = time,
                    EndTime         = DateTimeOffset.Now.ToUnixTimeMilliseconds()
                };

                return result;
            }
            catch (Exception e)
            {
                return new DUQueryResult()
                {
                    Status = 1,
                    Message = e.Message,
                    StartTime = time,
                    EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                    Rows = new List<RowInterface>()
                };
            }
        }

        public void Execute(QueryParams q, ResultDelegate cb)
        {
            AppDelegate.Logger(q.Raw);

            // Without compact rows the query runs through the other overload and the callback
            // fires once, flagged true.
            if (!q.UseCompactRows)
            {
                var result = Execute(q);
                cb.Invoke(true, result);
                return;
            }

            long time = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            DUQueryResult? currentResult = null;
            try
            {
                if (Pt == null)
                {
                    currentResult = new DUQueryResult()
                    {
                        Status = 1,
                        Message = "DuckDB connection is unavailable.",
                        StartTime = time,
                        EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
                    };
                    cb.Invoke(true, currentResult);
                    return;
                }

                using var cmd = Pt.CreateCommand();
                cmd.CommandText = q.Raw;
                if (q.TimeoutSeconds > 0) cmd.CommandTimeout = q.TimeoutSeconds;

                using DuckDBDataReader reader = cmd.ExecuteReader();

                // The reader stays open after construction because the loop below keeps reading
                // from it; both using declarations dispose when the method exits.
                currentResult = new DUQueryResult(reader, q, false)
                {
                    StartTime = time,
                    EndTime   = DateTimeOffset.Now.ToUnixTimeMilliseconds()
                };

                // Intermediate callbacks pass false, and the true flag signals that no more rows
                // follow.
                cb.Invoke(false, currentResult);

                // Each pass appends the next batch into the same Rows list, sends it, then clears
                // it, so a receiver that keeps the list sees it emptied and must copy rows before
                // returning.
                while (currentResult.AppendCompactRows(reader, currentResult.Rows, CompactCallbackMaxRows) != 0)
                {
                    currentResult.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    cb.Invoke(false, currentResult);
                    currentResult.Rows.Clear();
                }

                currentResult.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb.Invoke(true, currentResult);
            }
            catch (Exception e)
            {
                // If a result was already created, that same object carries the error, so the
                // receiver gets it on the instance it has already seen.
                currentResult ??= new DUQueryResult()
                {
                    StartTime = time,
                    Rows = new List<RowInterface>()
                };
                currentResult.Status = 1;
                currentResult.Message = e.Message;
                currentResult.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb.Invoke(true, currentResult);
            }
        }

        public bool ChangeEncoding(string encoding)
        {
            return false;
        }
    }
}
