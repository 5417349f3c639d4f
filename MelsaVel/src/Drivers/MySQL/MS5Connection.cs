/*
 * Wraps a native MySQL client handle, kept as the pointer Pt, to run SQL text, escape values,
 * change the character set and read error and cipher strings. Every method passes Pt to the native
 * library, and strings cross the boundary as UTF-8 bytes with explicit byte counts. The callback
 * form of Execute streams rows in batches, frees the result, then drains any further result sets
 * for status, messages and affected rows before a final callback.
 */
using System;
using System.Text;
using System.Collections.Generic;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Windows;
using static MelsaVel.Source.Drivers.MySQL.MS5Database;

namespace MelsaVel.Source.Drivers.MySQL
{
    class MS5Connection : ConnectionInterface
    {
        public nint Pt { get; set; }
        public bool IsBusy { get; set; }



        /*---------
		 * Protocol Support
		 */

        public string ErrorString()
        {
            // Code 2026 gets a fixed SSL message instead of the library's text.
            uint err = mysql_errno((IntPtr)Pt);
            if (err == 2026)
            {
                return "Invalid SSL";
            }

            nint errp = mysql_error((IntPtr)Pt);
            // A null pointer from mysql_error falls back to a fixed string.
            if (errp == 0)
            {
                return "Unknow error";
            }

            string errStr = RowData.StringFromNativeUtf8((IntPtr)errp);
            return errStr;
        }

        public string SSLCipher()
        {
            nint ciperStrP = mysql_get_ssl_cipher((IntPtr)Pt);
            // A null pointer from the library yields null rather than an empty string.
            if (ciperStrP != (nint)0)
            {
                return RowData.StringFromNativeUtf8((IntPtr)ciperStrP);
            }

            return null;
        }

        public string TLSVersion()
        {
            return "TLS";
        }

        public QueryResultInterface Execute(QueryParams q)
        {
            AppDelegate.Logger(q.Raw);
            // The byte count, not the character count, is passed because multibyte characters take
            // more bytes; "é" counts as 2.
            int queryLen = Encoding.UTF8.GetByteCount(q.Raw);
            byte[] query = Encoding.UTF8.GetBytes(q.Raw);
            mysql_real_query((IntPtr)Pt, query, (uint)queryLen);

            var qr = new MS5QueryResult(Pt);
            return qr;
        }

        public string Escape(string value)
        {
            int valueLen = Encoding.UTF8.GetByteCount(value);
            byte[] data = Encoding.UTF8.GetBytes(value);
            // Each input byte can become two escaped bytes plus a terminator, so 5 bytes need 11;
            // len is the escaped length actually written.
            byte[] escaped = new byte[valueLen * 2 + 1];

            int len = mysql_real_escape_string((IntPtr)Pt, escaped, data, (uint)valueLen);
            string res = Encoding.UTF8.GetString(escaped, 0, len);
            return res;
        }
        public void Execute(QueryParams q, ResultDelegate cb)
        {
            AppDelegate.Logger(q.Raw);
            long startTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            int queryLen = Encoding.UTF8.GetByteCount(q.Raw);
            byte[] query = Encoding.UTF8.GetBytes(q.Raw);
            mysql_real_query((IntPtr)Pt, query, (uint)queryLen);
            // mysql_use_result streams rows from the server instead of buffering them all.
            IntPtr result_ = mysql_use_result((IntPtr)Pt);

            var qr = new MS5QueryResult(Pt, result_, 1);
            qr.StartTime = startTime;
            qr.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();

            // false tells the callback more data may follow.
            cb(false, qr);

            var colMap = new Dictionary<int, ColumnInterface>();
            foreach (var col in qr.Columns)
            {
                colMap[col.Index] = col;
            }
            // The loop stops after a fetch returns no rows, so the last callback in it reports an
            // empty batch.
            while (qr.Rows.Count > 0)
            {
                qr.Rows = MS5QueryResult.GetRows(result_, colMap, 1);
                qr.EndTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                cb(false, qr);
            }
            mysql_free_result(result_);

            // A zero return means another result set is available; status is taken from the first
            // one only while it is still 0.
            while (mysql_next_result((IntPtr)Pt) == 0)
            {
                if (qr.Status == 0)
                {
                    qr.Status = MS5QueryResult.GetStatus(Pt);
                }

                result_ = mysql_use_result((IntPtr)Pt);
                qr.Message += MS5QueryResult.GetMessage(Pt);

                qr.RecordsAffected += mysql_affected_rows((IntPtr)Pt);
                mysql_free_result(result_);
            }


            // Status is read here if no result set supplied one, and the message is appended only
            // when it is 1.
            if (qr.Status == 0)
            {
                qr.Status = MS5QueryResult.GetStatus(Pt);

                if (qr.Status == 1)
                {
                    qr.Message += MS5QueryResult.GetMessage(Pt);
                }
            }

            // true marks the final callback.
            cb(true, qr);
        }

        public bool ChangeEncoding(string encoding)
        {
            // Any nonzero status from the library means the change failed.
            int status = mysql_set_character_set((IntPtr)Pt, encoding);
            if (status != 0)
            {
                return false;
            }

            return true;
        }
    }
}
