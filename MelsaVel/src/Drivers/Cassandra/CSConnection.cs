/*
 * Runs CQL text on an open Cassandra session through the native bindings in CSDatabase and wraps
 * the outcome in CSQueryResult. The cluster, session and future (pt) handles are set from outside,
 * and the finalizer releases them together. One Execute overload returns the whole result at once.
 * The other streams it to a callback, one row per call, and ends with a call flagged as done.
 */
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using System;
using System.Collections.Generic;
using System.Text;
using System.Numerics;
using MelsaVel.Source.Windows;
using MelsaVel.Source.Drivers.SQL.Core;

namespace MelsaVel.Source.Drivers.Cassandra
{
    class CSConnection : ConnectionInterface
    {
        public nint pt { get; set; }
        public nint cluster { get; set; }
        public nint session { get; set; }
        public bool IsBusy { get; set; }

        /// <summary>
        /// Reads the driver's error message for the future held in pt, and returns an empty string
        /// when no text comes back.
        /// </summary>
        public string ErrorString()
        {
            IntPtr outMessage = IntPtr.Zero;
            int outMessageLength = 0;
            CSDatabase.cass_future_error_message(pt, ref outMessage, ref outMessageLength);
            var error = DatabaseUtils.StringFromNativeUtf8(outMessage, outMessageLength);
            return error ?? "";
        }

        public string SSLCipher()
        {
            return null;
        }
        public string TLSVersion()
        {
            return "TLS";
        }

        /// <summary>
        /// When the object is collected, releases the session, then the cluster, then the future in
        /// pt.
        /// </summary>
        ~CSConnection()
        {
            CSDatabase.cass_session_free(session);
            CSDatabase.cass_cluster_free(cluster);
            CSDatabase.cass_future_free(pt);
        }

        #region Query One
        public QueryResultInterface Execute(QueryParams q)
        {
            AppDelegate.Logger(q.Raw);
            string url = q.Raw;

            byte[] content = Encoding.UTF8.GetBytes(url);
            // The statement is built from the UTF-8 bytes of q.Raw with zero bound parameters.
            // cass_future_get_result waits for the query to finish and yields zero when it failed.
            IntPtr statement = CSDatabase.cass_statement_new(content, 0);
            IntPtr future = CSDatabase.cass_session_execute(session, statement);
            IntPtr result = CSDatabase.cass_future_get_result(future);
            CSDatabase.cass_statement_free(statement);
            // The result object is built while future and result are still alive, because both are
            // freed right after.
            CSQueryResult res = new CSQueryResult(future, result, q);
            CSDatabase.cass_future_free(future);
            if (result != IntPtr.Zero)
            {
                CSDatabase.cass_result_free(result);
            }
            return res;
        }
        #endregion

        public string Escape(string value)
        {
            return value;
        }

        public void Execute(QueryParams q, ResultDelegate cb)
        {
            AppDelegate.Logger(q.Raw);
            long startTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            string url = q.Raw;

            byte[] content = Encoding.UTF8.GetBytes(url);
            IntPtr statement = CSDatabase.cass_statement_new(content, 0);
            IntPtr future = CSDatabase.cass_session_execute(session, statement);
            IntPtr result = CSDatabase.cass_future_get_result(future);
            CSDatabase.cass_statement_free(statement);

            // The first callback carries the column metadata and no rows yet. A failed query (no
            // result) then ends at once with the done flag set.
            CSQueryResult res = new CSQueryResult(future, result, false, q);
            res.StartTime = startTime;
            res.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            cb(false, res);
            if (result == IntPtr.Zero)
            {
                cb(true, res);
                return;
            }

            IntPtr iterator = CSDatabase.cass_iterator_from_result(result);
            // Columns are keyed by their index so GetRow can read each field by position.
            Dictionary<int, ColumnInterface> columns = new Dictionary<int, ColumnInterface>();
            foreach (ColumnInterface column in res.Columns)
            {
                columns[column.Index] = column;
            }
            while (CSDatabase.cass_iterator_next(iterator) == 1)
            {
                IntPtr row = CSDatabase.cass_iterator_get_row(iterator);
                var m = CSQueryResult.GetRow(row, columns, res.CompactRows);
                // Each row is delivered alone: Rows is replaced, not appended to, before every
                // callback, so a listener must copy any rows it wants to keep.
                res.Rows = new List<RowInterface>() { m };
                res.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb(false, res);
            }
            // The closing callback has empty Rows and done set to true. Native handles are freed
            // only after it returns.
            res.Rows = new List<RowInterface>();
            res.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            cb(true, res);
            CSDatabase.cass_future_free(future);
            CSDatabase.cass_iterator_free(iterator);
            CSDatabase.cass_result_free(result);
        }

        public bool ChangeEncoding(string encoding)
        {
            return false;
        }
    }
}
