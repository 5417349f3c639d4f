/*
 * Runs raw Redis commands through a CSRedis client and wraps the replies as query results. The
 * synchronous Execute returns one result. The callback Execute calls the delegate with false for
 * each partial result and once with true to finish. For fetch queries the reply is treated as a
 * key listing: the first row is dropped, the remaining keys get key, value, type and ttl columns,
 * string values load in one MGET, and the other keys then load one by one according to their type.
 * Every client call goes through Pt with null propagation, so with no client the calls are skipped
 * and yield null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CSRedis;
using SimpleJSON;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Drivers.RedisDB
{
    class RDConnection : ConnectionInterface
    {
        /// <summary>
        /// Caps list and sorted-set reads. The ranges stop at index ListReadLimit - 1, and Redis
        /// stop indexes are inclusive, so at most 501 elements are returned.
        /// </summary>
        internal const int ListReadLimit = 501;        
        public bool IsBusy { get; set; }
        public RedisClient Pt { get; set; }
        public string Message { get; set; } = "";

        public string ErrorString()
        {
            return Message ?? "";
        }

        public string SSLCipher()
        {
            return null;
        }

        public string TLSVersion()
        {
            return "TLS";
        }

        public string Escape(string value)
        {
            return "\"";
        }

        public QueryResultInterface Execute(QueryParams q)
        {
            AppDelegate.Logger(q.Raw);

            // Special case for query storage
            if (q.Raw == "")
            {
                return new EmptyQueryResult { Status = 0, Message = "EMPTY" };
            }

            try
            {
                if (q.Item != null)
                {
                    // The item's Oid is parsed as the Redis database number and selected before
                    // the command. A non-numeric Oid throws, and the catch below reports it as a
                    // status-1 result.
                    int db = int.Parse(q.Item.Oid);
                    Pt?.Select(db);
                }

                var res = Pt?.Call(q.Raw, q.Argv);
                                
                return new RDQueryResult(res, 0, q.UseCompactRows);
            }
            catch (Exception e)
            {
                return new RDQueryResult(null, 1, q.UseCompactRows) { Message = e.Message };
            }
        }

        public void Execute(QueryParams q, ResultDelegate cb)
        {
            AppDelegate.Logger(q.Raw);

            try
            {
                if (q.Item != null)
                {
                    int db = int.Parse(q.Item.Oid);
                    Pt?.Select(db);
                }

                var res = Pt?.Call(q.Raw, q.Argv);
                // Fetch queries never get compact rows; their rows are extended with columns below
                // through Add.
                var data = new RDQueryResult(res, 0, q.UseCompactRows && q.Type != QueryType.Fetch);

                // Return values in chunks
                if (q.Type == QueryType.Fetch && data.Rows.Count > 0)
                {
                    // Remove the first "iterator" row
                    data.Rows.RemoveAt(0);
                    // Copy of the remaining rows. data.Rows is cleared and later reassigned to
                    // single-row lists, so iteration must use this copy.
                    var rows = new List<RowInterface>();
                    rows.AddRange(data.Rows);

                    // A listing with nothing after the first row finishes at once with the done
                    // flag and empty rows.
                    if (rows.Count == 0)
                    {
                        cb(true, data);
                        return;
                    }

                    // Clear all rows
                    data.Rows.Clear();
                    var mgetKeys = new List<string>();

                    // Return keys first, then load value
                    foreach (var r in rows)
                    {
                        // Column 0 of each listed row holds the key name. A null becomes an empty
                        // string, so MGET gets one argument per row and reply positions stay
                        // aligned with rows.
                        var c = r.Raw(0) ?? "";
                        mgetKeys.Add(c);
                        r.Add("key", 0, -1, DataType.RD_string);
                        r.Add("value", 1, -1, DataType.RD_raw);
                        r.Add("type", 2, -1, DataType.RD_option);
                        r.Add("ttl", 3, -1, DataType.RD_second);

                        r.Set(c, 0);
                        r.Set("LOADING...", 3);
                    }

                    // The whole result takes its column list from the first row; this matches
                    // every row, since each got the same four columns just above.
                    data.Columns = rows[0].AllColumns;
                    // One MGET fetches all values. Redis answers nil for keys that are missing or
                    // hold non-string types, so only byte[] entries are string values that can be
                    // shown now.
                    var mgetVals = Pt?.Call("MGET", mgetKeys.ToArray());
                    var mgetIndexPos = 0;
                    if (mgetVals is object[] mgetValResults)
                    {
                        foreach (var value in mgetValResults)
                        {
                            var row = rows[mgetIndexPos];
                            if (value is byte[] bytes)
                            {
                                var v = System.Text.Encoding.UTF8.GetString(bytes);
                                var k = row.Raw(0) ?? "";
                                var t = GetKeyTTL(k);
                                row.Set(v, 1);
                                row.Set("STRING", 2);
                                row.Set(t, 3);
                                // Each loaded row is sent alone as a partial result. The same data
                                // object is reused, so its Rows are replaced before every
                                // callback.
                                data.Rows = new List<RowInterface> { row };
                                cb(false, data);
                            }
                            mgetIndexPos++;
                        }
                    }

                    // No MGET value (k, v)
                    foreach (var r in rows)
                    {
                        // Rows already marked STRING by the MGET pass are skipped. The rest need
                        // TYPE, TTL and a type-specific read, one round trip each.
                        if (r.Raw(2) == "STRING")
                        {
                            continue;
                        }                        
                        var k = r.Raw(0) ?? "";
                        var ttl = GetKeyTTL(k);
                        r.Set(ttl, 3);
                        var type = GetKeyType(k);
                        var v = GetKeyValue(k, type);
                        r.Set(v, 1);
                        r.Set(type, 2);
                        data.Rows = new List<RowInterface> { r };
                        cb(false, data);
                    }
                }
                else
                {
                    // Non-fetch replies are sent whole as one partial result before the finishing
                    // call.
                    cb(false, data);
                }
                // Clear all rows
                data.Rows.Clear();
                // Finishing signal: done is true and the row list is empty, so rows already
                // delivered are not sent again.
                cb(true, data);
            }
            catch (Exception e)
            {
                // On any failure, one status-1 result with the exception message is sent with done
                // set, and no further callbacks follow.
                var data = new RDQueryResult(null, 1, q.UseCompactRows) { Message = e.Message };
                cb(true, data);
            }
        }

        /// <summary>
        /// Types arrive upper-cased from GetKeyType. Anything not listed, such as NONE for a
        /// missing key or UNKNOWN, becomes UNSUPPORTED.
        /// </summary>
        private string GetKeyValue(string key, string type)
        {
            switch (type)
            {
                case "STRING":
                    return GetKeyString(key);
                case "HASH":
                    return GetKeyHash(key);
                case "LIST":
                    return GetKeyList(key);
                case "SET":
                    return GetKeySet(key);
                case "ZSET":
                    return GetKeyZSet(key);
                case "STREAM":
                    return GetKeyStream(key);
                default:
                    return "UNSUPPORTED";
            }
        }

        private string GetKeySet(string key)
        {
            var elements = Pt?.SMembers(key);
            return elements != null ? JSONEncoder.Encode(elements).ToString() : "";
        }

        private string GetKeyZSet(string key)
        {
            var elements = Pt?.ZRange(key, 0, RDConnection.ListReadLimit - 1, true);
            return elements != null ? JSONEncoder.Encode(elements).ToString() : "";
        }

        private string GetKeyString(string key)
        {
            return Pt?.Get(key)??"";
        }

        private string GetKeyHash(string key)
        {
            var elements = Pt?.HGetAll(key);
            return elements != null ? JSONEncoder.Encode(elements).ToString() : "";
        }

        private string GetKeyList(string key)
        {
            var elements = Pt?.LRange(key, 0, RDConnection.ListReadLimit - 1);
            return elements != null ? JSONEncoder.Encode(elements).ToString() : "";
        }

        private string GetKeyStream(string key)
        {
            // Only the first stream entry is read (COUNT 1). The reply is parsed through
            // RDQueryResult, and each row's first column becomes an element of a JSON array.
            var response = Pt?.Call("XRANGE", new string[] { key, "-", "+" , "COUNT", "1" });
            var res = new RDQueryResult(response, 0, false);

            return JSONEncoder.Encode(res.Rows.Select(e => e.Raw(0)).ToArray()).ToString();
        }

        private string GetKeyTTL(string key)
        {
            // Redis TTL answers the seconds left, -1 for no expiry and -2 for a missing key. The
            // reply is formatted as is, and a null reply with no client gives an empty string.
            var res = Pt?.Call("TTL", new string[] { key });
            return String.Format("{0}", res);
        }

        private string GetKeyType(string key)
        {
            // Redis names the type in lower case, such as string or hash. Upper-casing matches the
            // cases in GetKeyValue, and a non-string reply becomes UNKNOWN.
            var res = Pt?.Call("TYPE", new string[] { key }) as string;           
            return (res is string)?res.ToUpper():"UNKNOWN";
        }

        public bool ChangeEncoding(string encoding)
        {
            // Redis always use UTF-8
            return false;
        }
    }
}
