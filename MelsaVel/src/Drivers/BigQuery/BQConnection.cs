/*
 * Adapts a BigQuery client to ConnectionInterface. Execute logs the raw query, runs it
 * synchronously through the client, and wraps either the rows or an error message in a
 * BQQueryResult, so callers see failures as results rather than exceptions. The callback overload
 * does the same work on the calling thread before invoking the callback.
 */
using System;
using Google.Cloud.BigQuery.V2;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.BigQuery
{
    class BQConnection : ConnectionInterface
    {
        public BigQueryClient Pt { get; set; }
        public bool IsBusy { get; set; }

        public BQConnection(BigQueryClient pt)
        {
            Pt = pt;
            IsBusy = false;
        }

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
            MelsaVel.Source.Windows.AppDelegate.Logger(q.Raw);
            // With no client, returns a disconnected message without attempting the query.
            if (Pt == null)
            {
                return new BQQueryResult(null, Localizer.Localized("Connection_is_disconnected_press_control_shift_r_to_reconnect_dots"), q);
            }
            try
            {
                var result = Pt.ExecuteQuery(q.Raw, null);
                return new BQQueryResult(result, "", q);
            }
            catch (Google.GoogleApiException e)
            {
                return new BQQueryResult(null, BQExtension.ErrorMessage(e), q);
            }
            catch (Exception e)
            {
                return new BQQueryResult(null, e.Message, q);
            }
        }

        public string Escape(string value)
        {
            // Doubles each backtick, so a`b becomes a``b.
            return value.Replace("`", "``");
        }

        public void Execute(QueryParams q, ResultDelegate cb)
        {
            // The callback always receives true, even when the result carries an error message.
            cb(true, Execute(q));
        }

        public bool ChangeEncoding(string encoding)
        {
            return true;
        }
    }
}
