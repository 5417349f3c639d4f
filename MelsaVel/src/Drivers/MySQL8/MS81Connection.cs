/*
 * Wraps a native MySQL 8 connection handle Pt and runs queries through it. The handle must be
 * non-null for the query methods to reach the server. Execute without a callback sends one query
 * and returns a single result, while ExecuteMultiple joins a batch into one multi-statement query
 * and collects one result per result set. The callback form of Execute streams rows: the callback
 * receives false for the column header and each row batch, then true once with the final status.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Windows;
using System.Diagnostics.CodeAnalysis;

namespace MelsaVel.Source.Drivers.MySQL8 {
    internal class MS81Connection : ConnectionInterface, MultipleStatementsInterface {
        /// <summary>
        /// The maximum number of compact rows delivered per callback invocation while streaming.
        /// </summary>
        private const int CompactCallbackMaxRows = 4096;
        public nint Pt { get; set; }
        public bool IsBusy { get; set; }

        /// <summary>
        /// Prefers the library's error text. When that is empty, it falls back to the numeric error
        /// code.
        /// </summary>
        public string ErrorString() {
            if (Pt == IntPtr.Zero) {
                return "Failed to initialize or connect to MySQL.";
            }

            nint errPtr = MS81Database.mysql_error(Pt);
            if (errPtr != IntPtr.Zero) {
                string? message = DatabaseUtils.StringFromNativeUtf8(errPtr);
                if (!string.IsNullOrWhiteSpace(message)) {
                    return message;
                }
            }

            int errno = MS81Database.mysql_errno(Pt);
            return $"Unknown error (code {errno}).";
        }

        public string SSLCipher() {
            nint sslPt = MS81Database.mysql_get_ssl_cipher(Pt);
            if (sslPt != IntPtr.Zero) {
                return DatabaseUtils.StringFromNativeUtf8(sslPt);
            }

            return null!;
        }

        public string TLSVersion() => "TLS";

        public QueryResultInterface Execute(QueryParams q) {
            AppDelegate.Logger(q.Raw);

            try {
                // mysql_real_query takes a byte count, not a character count: "é" is one character
                // but two UTF-8 bytes.
                int qlen = Encoding.UTF8.GetByteCount(q.Raw);
                byte[] queryBytes = Encoding.UTF8.GetBytes(q.Raw);
                // With no connection handle, a failed result is returned without contacting the
                // server.
                if (Pt == IntPtr.Zero) {
                    return new MS81QueryResult() {
                        Status = 1,
                        Message = "Error"
                    };
                } else {
                    MS81Database.mysql_real_query(Pt, queryBytes, (uint)qlen);
                    return new MS81QueryResult(Pt);
                }
            } catch (Exception e) {
                return new MS81QueryResult() {
                    Status = 1,
                    Message = e.Message
                };
            }
        }

        /// <summary>
        /// All queries are sent as one combined statement. A failure that stops the chain adds a
        /// final error result after the results already collected.
        /// </summary>
        public List<QueryResultInterface> ExecuteMultiple(List<QueryParams> queries) {
            QueryParams q = ItemMetaDataBatch.Joined(queries);
            AppDelegate.Logger(q.Raw);

            var results = new List<QueryResultInterface>();

            if (Pt == IntPtr.Zero) {
                results.Add(new MS81QueryResult() {
                    Status = 1,
                    Message = "Error"
                });
                return results;
            }

            try {
                int qlen = Encoding.UTF8.GetByteCount(q.Raw);
                byte[] queryBytes = Encoding.UTF8.GetBytes(q.Raw);
                int executeResult = MS81Database.mysql_real_query(Pt, queryBytes, (uint)qlen);

                if (executeResult != 0) {
                    results.Add(new MS81QueryResult() {
                        Status = 1,
                        Message = MS81QueryResult.GetMessage(Pt)
                    });
                    return results;
                }

                while (true) {
                    var res = MS81Database.mysql_store_result(Pt);
                    var r = new MS81QueryResult(Pt, res);
                    results.Add(r);
                    // mysql_next_result gives -1 when no result sets remain, 0 when another one
                    // follows, and a positive value on error.
                    var nextResult = MS81Database.mysql_next_result(Pt);
                    if (nextResult == -1) {
                        break;
                    } else if (nextResult > 0) {
                        results.Add(new MS81QueryResult() {
                            Status = 1,
                            Message = MS81QueryResult.GetMessage(Pt)
                        });
                        break;
                    }
                }
            } catch (Exception e) {
                results.Add(new MS81QueryResult() {
                    Status = 1,
                    Message = e.Message
                });

                // Unread result sets are consumed and freed so the connection can accept a new
                // command afterwards.
                while (MS81Database.mysql_next_result(Pt) == 0) {
                    IntPtr res = MS81Database.mysql_store_result(Pt);
                    MS81Database.mysql_free_result(res);
                }
            }

            return results;
        }

        public string Escape(string value) {
            try {
                int qlen = Encoding.UTF8.GetByteCount(value);
                byte[] qinput = Encoding.UTF8.GetBytes(value);
                // Each input byte can expand to two escaped bytes, plus one for the terminating
                // zero.
                byte[] qoutput = new byte[qlen * 2 + 1];

                int res = MS81Database.mysql_real_escape_string(Pt, qoutput, qinput, (uint)qlen);
                // The library refuses with -1 when the server runs with NO_BACKSLASH_ESCAPES;
                // there a backslash is plain text and a quote is escaped by doubling it.
                if (res < 0) {
                    return value.Replace("'", "''");
                }

                return Encoding.UTF8.GetString(qoutput, 0, res);
            } catch {
                // Any exception returns the input unchanged.
                return value;
            }
        }

        public void Execute(QueryParams q, ResultDelegate cb) {
            AppDelegate.Logger(q.Raw);

            long startTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            int qlen = Encoding.UTF8.GetByteCount(q.Raw);
            byte[] queryBytes = Encoding.UTF8.GetBytes(q.Raw);

            // The error text is read right after sending, before mysql_use_result runs, and
            // becomes the first result's message.
            MS81Database.mysql_real_query(Pt, queryBytes, (uint)qlen);
            string errMessage = MS81QueryResult.GetMessage(Pt);

            // mysql_use_result reads rows from the server on demand. Each set must be fully read
            // and freed before mysql_next_result moves on.
            var uPt = MS81Database.mysql_use_result(Pt);
            var res = new MS81QueryResult(Pt, uPt, 1, q);
            res.StartTime = startTime;
            res.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            res.Message = errMessage;

            StreamResultSet(res, uPt, cb);

            while (MS81Database.mysql_next_result(Pt) == 0) {
                if (res.Status == 0) {
                    res.Status = MS81QueryResult.GetStatus(Pt);
                }

                uPt = MS81Database.mysql_use_result(Pt);

                // When server messages are captured, each later result set gets its own result
                // object with the next ResultSetIndex and is streamed separately. Otherwise its
                // message and affected rows are added to the current result and its handle is
                // freed unread.
                if (q.CaptureServerMessages && uPt != IntPtr.Zero) {
                    startTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    res = new MS81QueryResult(Pt, uPt, 1, q) {
                        ResultSetIndex = res.ResultSetIndex + 1,
                        StartTime = startTime
                    };
                    res.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    res.Message = MS81QueryResult.GetMessage(Pt);
                    StreamResultSet(res, uPt, cb);
                    continue;
                }

                res.Message += MS81QueryResult.GetMessage(Pt);
                res.RecordsAffected += MS81Database.mysql_affected_rows(Pt);
                MS81Database.mysql_free_result(uPt);
            }

            if (res.Status == 0) {
                int finalStatus = MS81QueryResult.GetStatus(Pt);
                // If an error follows a result set that already streamed columns, the error is
                // sent as a separate result. The streamed rows then keep their own status.
                if (finalStatus == 1 && q.CaptureServerMessages && res.Columns.Count > 0) {
                    res = new MS81QueryResult() {
                        Status = finalStatus,
                        Message = MS81QueryResult.GetMessage(Pt),
                        ResultSetIndex = res.ResultSetIndex + 1,
                        StartTime = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                        EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
                    };
                } else {
                    res.Status = finalStatus;
                    if (res.Status == 1) {
                        res.Message += MS81QueryResult.GetMessage(Pt);
                    }
                }
            }

            // The final callback with true is always the last one for this query.
            cb.Invoke(true, res);
        }

        private static void StreamResultSet(MS81QueryResult result, nint resultPt, ResultDelegate cb) {
            // The first callback announces the columns, along with any rows the constructor
            // already fetched.
            cb.Invoke(false, result);

            var columns = new Dictionary<int, ColumnInterface>();
            foreach (var c in result.Columns) {
                columns[c.Index] = c;
            }

            // In compact mode the list is cleared and refilled with up to 4096 rows per callback,
            // until a fetch appends none.
            if (result.UsesCompactRows) {
                result.Rows.Clear();
                while (result.AppendCompactRows(resultPt, result.Rows, CompactCallbackMaxRows) > 0) {
                    result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    cb.Invoke(false, result);
                    result.Rows.Clear();
                }

                MS81Database.mysql_free_result(resultPt);
                return;
            }

            // The row path fetches one row per callback and stops when a fetch returns no row. It
            // never runs if the constructor fetched no row.
            while (result.Rows.Count > 0) {
                result.Rows = MS81QueryResult.GetRows(resultPt, columns, 1);
                result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb.Invoke(false, result);
            }

            MS81Database.mysql_free_result(resultPt);
        }

        public bool ChangeEncoding(string encoding) {
            // Any nonzero return from mysql_set_character_set is reported as false.
            if (MS81Database.mysql_set_character_set(Pt, encoding) != 0) {
                return false;
            }

            return true;
        }
    }
}
