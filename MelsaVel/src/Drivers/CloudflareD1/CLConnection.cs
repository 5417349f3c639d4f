/*
 * Adapts a query client to the connection interface. Each Execute call logs the raw SQL, sends it
 * through the client as a one-statement batch, blocks until the response arrives, and converts it
 * into a CLQueryResult. A success response fills columns and rows. An empty response, an error
 * response or any thrown exception yields an empty result with status 1 and a message. The two
 * Execute overloads build results the same way; one returns the result and the other passes it to
 * a callback.
 */
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Windows;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaVel.Source.Drivers.CloudflareD1
{
    internal class CLConnection : ConnectionInterface
    {
        public nint Pt { get; set; }

        public bool IsBusy { get; set; }

        private CloudflareD1Client Client { get; }

        public string Message = "";

        /// <summary>
        /// Only the client is kept, so Status and both Execute methods depend entirely on it.
        /// </summary>
        public CLConnection(CloudflareD1Client client, ConnectionParams p)
        {
            Client = client;
        }

        /// <summary>
        /// Reports usable only when a client exists and it does not report that its token needs
        /// refreshing.
        /// </summary>
        public bool Status()
        {
            if (Client == null)
            {
                return false;
            }
            if (Client.NeedRefreshToken)
            {
                return false;
            }
            return true;
        }
        public string ErrorString()
        {
            return "";
        }

        public string SSLCipher()
        {
            return null;
        }

        /// <summary>
        /// The version string is a constant, not read from a live connection.
        /// </summary>
        public string TLSVersion()
        {
            return "TLS";
        }

        /// <summary>
        /// Doubling single quotes lets the value sit inside a single-quoted SQL literal; for
        /// example, O'Neil becomes O''Neil.
        /// </summary>
        public string Escape(string value)
        {
            return value.Replace("'", "''");
        }
        /// <summary>
        /// GetAwaiter().GetResult() blocks the calling thread and rethrows the task's own
        /// exception, which the catch block turns into a failed result.
        /// </summary>
        public QueryResultInterface Execute(SQL.Base.QueryParams q)
        {
            AppDelegate.Logger(q.Raw);

            // Captured before the request, so the recorded duration includes the full round trip.
            var startTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var result = new CLQueryResult();

            try
            {
                if (Client != null)
                {
                    List<string> queries = [q.Raw];
                    var response = Client.Query(queries).GetAwaiter().GetResult();
                    if (response is QueryCallResponseSuccess success)
                    {
                        var columns = success.Columns;
                        // When the response carries no column names, names are taken from the
                        // item's cached structure, but only if its metadata has been loaded;
                        // otherwise the empty list is kept.
                        if (q.Item != null && columns.Count == 0 && q.Item.MetaLoaded)
                        {
                            columns = [.. CLQueryResult.GetColumns(q.Item.CachedStructure, q).Select(o => o.Name)];
                        }
                        // Status 0 marks success; the empty and error branches use 1.
                        result.Status = 0;
                        result.Parse(columns, success.Rows, q.UseCompactRows);
                        result.Message = "";
                    }
                    else if (response is QueryCallResponseEmpty empty)
                    {
                        result.Status = 1;
                        // Parsing empty lists gives the result zero columns and zero rows instead
                        // of leaving it unparsed.
                        result.Parse([], [], false);
                        result.Message = "Empty";
                    }
                    else if (response is QueryCallResponseError err)
                    {
                        result.Status = 1;
                        result.Parse([], [], false);
                        result.Message = err.Error;
                    }
                }
                // Reached even when the client is null, so timestamps are always set before the
                // result is returned.
                result.StartTime = startTime;
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                return result;
            }
            catch (Exception ex)
            {
                // Any exception from the request or from parsing becomes a status-1 result
                // carrying the exception message, so callers get a result instead of an exception.
                result.Status = 1;
                result.Parse([], [], false);
                result.Message = ex.Message;
                result.StartTime = startTime;
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                return result;
            }
        }
        /// <summary>
        /// Same conversion as the returning overload; the callback receives true as its first
        /// argument on both the success and exception paths.
        /// </summary>
        public void Execute(SQL.Base.QueryParams q, ResultDelegate cb)
        {
            AppDelegate.Logger(q.Raw);

            var startTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            var result = new CLQueryResult();

            try
            {
                if (Client != null)
                {
                    List<string> queries = [q.Raw];
                    var response = Client.Query(queries).GetAwaiter().GetResult();
                    if (response is QueryCallResponseSuccess success)
                    {
                        var columns = success.Columns;
                        if (q.Item != null && columns.Count == 0 && q.Item.MetaLoaded)
                        {
                            columns = [.. CLQueryResult.GetColumns(q.Item.CachedStructure, q).Select(o => o.Name)];
                        }
                        result.Status = 0;
                        result.Parse(columns, success.Rows, q.UseCompactRows);
                        result.Message = "";
                    }
                    else if (response is QueryCallResponseEmpty empty)
                    {
                        result.Status = 1;
                        result.Parse([], [], false);
                        result.Message = "Empty";
                    }
                    else if (response is QueryCallResponseError err)
                    {
                        result.Status = 1;
                        result.Parse([], [], false);
                        result.Message = err.Error;
                    }
                }
                result.StartTime = startTime;
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb.Invoke(true, result);
            }
            catch (Exception ex)
            {
                result.Status = 1;
                result.Parse([], [], false);
                result.Message = ex.Message;
                result.StartTime = startTime;
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb.Invoke(true, result);
            }
        }


        /// <summary>
        /// Returns false without doing anything, so the encoding is never changed.
        /// </summary>
        public bool ChangeEncoding(string encoding)
        {
            return false;
        }
    }
}
