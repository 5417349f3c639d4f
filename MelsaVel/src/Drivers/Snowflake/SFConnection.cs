/*
 * Runs Snowflake SQL through an ADO.NET DbConnection and wraps each reader in an SFQueryResult.
 * The synchronous Execute builds the whole result before closing the reader. The callback overload
 * streams instead: one call with column metadata, one call per row carrying a single-row Rows
 * list, and a final call with the completion flag set. Command and read errors are caught and
 * reported as messages rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;

using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Drivers.Snowflake
{
    class SFConnection : ConnectionInterface
    {
        public string ErrorMessage;
        public DbConnection Pt { get; set; }
        public bool IsBusy { get; set; }

        public string ErrorString()
        {
            if (this.ErrorMessage != null)
            {
                return this.ErrorMessage;
            }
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
            // No connection, an empty string or a lone semicolon returns an EMPTY result without
            // contacting the server.
            if (this.Pt == null || q.Raw == "" || q.Raw == ";")
            {
                return new EmptyQueryResult()
                {
                    Status = 0,
                    Message = "EMPTY"
                };
            }
            DbDataReader result = null;
            string error = "";
            try
            {
                DbCommand cmd = Pt.CreateCommand();
                cmd.CommandText = q.Raw;
                if (q.TimeoutSeconds > 0)
                {
                    cmd.CommandTimeout = q.TimeoutSeconds;
                }
                // If creating or running the command fails, result stays null and only the
                // exception message reaches SFQueryResult.
                result = cmd.ExecuteReader();
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            // The reader is closed right after the result is built, so everything the result needs
            // from it must be read in its constructor.
            SFQueryResult qr = new SFQueryResult(result, error, true, q);
            if(result != null)
            {
                result.Close();
            }

            return qr;
        }

        /// <summary>
        /// Doubles backslashes and single quotes for use inside a quoted literal: O'Brien becomes
        /// O''Brien and a\b becomes a\\b. Null stays null.
        /// </summary>
        public string Escape(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }
        
        public void Execute(QueryParams q, ResultDelegate cb)
        {
            AppDelegate.Logger(q.Raw);
            long start = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            DbDataReader result = null;
            string error = "";
            try
            {
                // A null Pt yields a null command and a null reader, which leads to the completion
                // callback below.
                DbCommand cmd = Pt?.CreateCommand();
                if (cmd != null)
                {
                    cmd.CommandText = q.Raw;
                    if (q.TimeoutSeconds > 0)
                    {
                        cmd.CommandTimeout = q.TimeoutSeconds;
                    }
                }
                result = cmd?.ExecuteReader();
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            SFQueryResult qr = new SFQueryResult(result, error, false, q);
            qr.StartTime = start;
            qr.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            qr.Message = error;
            // The callback's first argument says whether the query is finished. With no reader (an
            // error or no connection), it finishes at once.
            if (result == null)
            {
                cb(true, qr);
                return;
            }
            // This first call hands over the column metadata before any row is read.
            cb(false, qr);
            Dictionary<int, ColumnInterface> columns = new Dictionary<int, ColumnInterface>();
            foreach (ColumnInterface c in qr.Columns)
            {
                columns[c.Index] = c;
            }

            // A single builder serves every row, so compact rows land in the same pages. It is
            // null when compact mode is off or there are no columns.
            var compactRows = q.UseCompactRows && qr.Columns.Count > 0 ? new CompactRowBuilder(qr.Columns) : null;
            try
            {
                while (result.Read())
                {
                    // Rows is replaced on each pass, so each callback sees only the current row.
                    qr.Rows = new List<RowInterface> { SFQueryResult.GetRow(result, columns, compactRows)};
                    qr.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    cb(false, qr);
                }
            }
            catch (Exception ex)
            {
                // A read failure marks the result as failed and reports it, then still goes on to
                // close the reader and finish.
                qr.Message = ex.Message;
                qr.Status = 1;
                cb(false, qr);
            }
            
            // Rows is cleared before the final call, so the completion callback carries no row
            // data.
            result.Close();
            qr.Rows.Clear();
            cb(true, qr);
        }

        public bool ChangeEncoding(string encoding)
        {
            return false;
        }
    }
}
