using System;
using System.Collections.Generic;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Drivers.SQLite
{
    /// <summary>
    /// Runs statements on the sqlite3 handle in Pt, which SLDatabase opens and closes. Each call
    /// prepares one statement, steps it through SLQueryResult and finalizes it.
    /// </summary>
    internal class SLConnection : ConnectionInterface
    {
        private const int SqliteOk = 0;
        private const int SqliteDone = 101;
        private const int CompactCallbackMaxRows = 4096;

        public nint Pt { get; set; }
        public bool IsBusy { get; set; }

        public string ErrorString()
        {
            return DatabaseUtils.StringFromNativeUtf8(SLDatabase.sqlite3_errmsg(Pt)) ?? "";
        }

        /// <summary>
        /// Doubles single quotes for use inside a SQL string literal, e.g. O'Brien becomes
        /// O''Brien.
        /// </summary>
        public string Escape(string value)
        {
            return value.Replace("'", "''");
        }

        // A local file has no TLS session.
        public string SSLCipher()
        {
            return null;
        }

        public string TLSVersion()
        {
            return "";
        }

        public QueryResultInterface Execute(QueryParams q)
        {
            AppDelegate.Logger(q.Raw);
            long time = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            nint statement = 0;
            int code = Prepare(q.Raw, ref statement);
            // Rows are stepped while the result is built.
            var result = new SLQueryResult(Pt, statement, code, q);
            // Finalizing reports the error of the last step, such as a failed constraint.
            int stepCode = SLDatabase.sqlite3_finalize(statement);
            if (code == SqliteOk && stepCode != SqliteOk)
            {
                result.Status = 1;
                result.Message = ErrorString();
            }
            result.StartTime = time;
            result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            return result;
        }

        /// <summary>
        /// Without compact rows the whole result is delivered in a single final callback. With
        /// compact rows, the first callback carries the columns, then each batch of up to 4096 rows
        /// follows, and a last callback passes true.
        /// </summary>
        public void Execute(QueryParams q, ResultDelegate cb)
        {
            if (!q.UseCompactRows)
            {
                cb.Invoke(true, Execute(q));
                return;
            }

            AppDelegate.Logger(q.Raw);
            long time = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            nint statement = 0;
            int code = Prepare(q.Raw, ref statement);
            var result = new SLQueryResult(Pt, statement, code, q, loadRows: false)
            {
                StartTime = time,
                EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds()
            };
            if (code == SqliteOk)
            {
                cb.Invoke(false, result);
                SLQueryResult.CompactAppendResult batch;
                do
                {
                    batch = result.AppendCompactRows(statement, result.Rows, CompactCallbackMaxRows);
                    if (batch.RowsAppended > 0)
                    {
                        result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                        cb.Invoke(false, result);
                        // The same result carries every batch, so a receiver copies the rows
                        // before returning.
                        result.Rows.Clear();
                    }
                } while (batch.HasMoreRows);
                if (batch.StepCode != SqliteDone)
                {
                    result.Status = 1;
                    result.Message = ErrorString();
                }
            }
            SLDatabase.sqlite3_finalize(statement);
            result.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            cb.Invoke(true, result);
        }

        public bool ChangeEncoding(string encoding)
        {
            return false;
        }

        private int Prepare(string query, ref nint statement)
        {
            var bytes = Encoding.UTF8.GetBytes(query);
            return SLDatabase.sqlite3_prepare_v2(Pt, bytes, bytes.Length, ref statement, 0);
        }
    }
}
