/*
 * Connects to Amazon DynamoDB and answers the application's database-driver contract for it,
 * wrapping an AmazonDynamoDBClient in a DNConnection stored in _connection. Connect must run
 * first, because every method that runs a query reaches the connection through
 * AvailableConnection, which yields null until then and while the connection is busy. Table
 * listing, version lookup and pings are sent as typed QueryParams with empty text. Data reads are
 * JSON request text: SelectQuery merges a parsed JSON where-text, in the shape FilterCondition and
 * AnyColumnFilterCondition build, into a TableName/Limit map and serializes it with
 * GetQueryString. Row edits, trigger edits and alterations come back as statement text, and many
 * members return empty lists, empty strings, success responses or false flags, which gives callers
 * nothing to run or hides the feature.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using MelsaVel.Source.Drivers.SQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Drivers.DynamoDB
{
    /// <summary>
    /// Also implements TruncateUnsupportedInterface, so callers that check for it can tell that
    /// truncating a table does not apply to this driver.
    /// </summary>
    class DNDatabase : DatabaseInterface, TruncateUnsupportedInterface
    {
        /// <summary>
        /// Filled by LoadVersion during Connect and shown by ServerInfo; stays empty if Connect
        /// fails before that step.
        /// </summary>
        public string Version { get; set; } = "";
        /// <summary>
        /// TLS description taken from the DNConnection during Connect; when empty, ServerInfo shows
        /// the version alone.
        /// </summary>
        string TLS = "";
        /// <summary>
        /// Only connection this driver holds; set by Connect, cleared by Close, and handed out by
        /// AvailableConnection only while it is not busy.
        /// </summary>
        ConnectionInterface _connection;
        /// <summary>
        /// Reason the last Connect attempt failed before any connection object existed; LastError
        /// falls back to it only when no connection is available.
        /// </summary>
        string _connectError = "";
        /// <summary>
        /// Last encoding accepted by the connection in ChangeEncoding; returned as-is by
        /// CurrentEncoding.
        /// </summary>
        string Encoding = "";

        // MARK: - Driver

        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PQsetdbLogin(string pghost, string pgport, string pgoptions, string pgtty, string dbName, string login, string pwd);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PQconnectdb(string connectionInfo);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PQresultStatus(IntPtr res);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PQgetisnull(IntPtr res, int row, int index);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PQntuples(IntPtr res);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PQnfields(IntPtr res);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PQfname(IntPtr res, int index);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PQftype(IntPtr res, int index);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PQgetvalue(IntPtr res, int row, int index);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PQcmdStatus(IntPtr res);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PQresultErrorMessage(IntPtr res);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void PQfinish(IntPtr conn);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PQexec(IntPtr conn, [MarshalAs(UnmanagedType.LPUTF8Str)] string query);

        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PQgetResult(IntPtr conn);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PQsendQuery(IntPtr conn, [MarshalAs(UnmanagedType.LPUTF8Str)] string query);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PQsetSingleRowMode(IntPtr conn);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PQclear(IntPtr res);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PQcmdTuples(IntPtr res);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PQstatus(IntPtr conn);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PQftable(IntPtr res, int index);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PQerrorMessage(IntPtr conn);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PQsslAttribute(IntPtr conn, string attr);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void RaiseNoticeCallback(IntPtr argv, IntPtr notice);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr PQsetNoticeProcessor(IntPtr conn, RaiseNoticeCallback callback, IntPtr argv);
        [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int PQescapeStringConn(IntPtr conn, byte[] buffer, byte[] value, int length, IntPtr error);

        // MARK: - DatabaseInterface implementation

        public bool EnableFunctionSection { get; set; } = false;
        public bool EnableSequenceSection { get; set; } = false;

        /// <summary>
        /// Reuses the generic connection fields: Host carries the AWS region, User the access key
        /// and Pass the secret key. Returns false with a readable reason instead of throwing, so
        /// callers must read LastError after a false result.
        /// </summary>
        public bool Connect(ConnectionParams p)
        {
            // Clearing both first means a failed attempt never leaves the previous session's
            // connection or error visible through LastError.
            _connection = null;
            _connectError = "";
            // Region and access key are trimmed, but the secret is kept exactly as typed, so a
            // secret with intentional spaces is not altered.
            string region = (p.Host ?? "").Trim();
            string key = (p.User ?? "").Trim();
            string secret = p.Pass ?? "";
            if (region == "") { _connectError = "Enter the AWS region."; return false; }
            if (key == "" || secret == "") { _connectError = "Enter the access key and the secret key."; return false; }
            // Declared outside the try so it is still in scope after the constructor's exceptions
            // have been handled.
            Amazon.DynamoDBv2.AmazonDynamoDBClient client;
            try
            {
                // RegionEndpoint.GetBySystemName maps a region system name such as us-east-1 to an
                // endpoint; any exception from building the client becomes the connect error.
                client = new Amazon.DynamoDBv2.AmazonDynamoDBClient(key, secret, Amazon.RegionEndpoint.GetBySystemName(region));
            }
            catch (Exception ex)
            {
                _connectError = ex.Message;
                return false;
            }
            // Assigned to _connection before LoadVersion, because LoadVersion reads the connection
            // through AvailableConnection and would fall back to the plain label without it.
            DNConnection conn = new DNConnection(client);
            _connection = conn;
            try
            {
                Version = LoadVersion();
                TLS = conn.TLSVersion();
                // Running a Ping query confirms that the credentials and region really work. A
                // non-zero Status marks failure, and its Message is stored on the connection.
                QueryResultInterface res = conn.Execute(new QueryParams("", QueryType.Ping, "", null, QuerySyntax.Command));
                // _connection stays set on this path, so LastError() reports the connection's
                // error string rather than _connectError.
                if (res.Status != 0) { conn.LastError = res.Message; return false; }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from the version lookup, the TLS query or the ping are turned into
                // the connection's error so Connect still returns false instead of throwing.
                conn.LastError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Only a DNConnection is closed explicitly; the field is cleared in every case, so later
        /// calls to AvailableConnection return null.
        /// </summary>
        public void Close()
        {
            if (_connection is DNConnection c) c.Close();
            _connection = null;
        }

        /// <summary>
        /// Returns false when there is no connection, when it is busy, or when Execute returns
        /// null; only a Status of zero counts as alive.
        /// </summary>
        public bool Ping()
        {
            ConnectionInterface conn = AvailableConnection();
            if (conn != null)
            {
                QueryResultInterface res = conn.Execute(new QueryParams("", QueryType.Ping, "", null, QuerySyntax.Command));
                if (res != null) return res.Status == 0;
            }
            return false;
        }

        /// <summary>
        /// Error precedence: the available connection's own error string first, then the stored
        /// connect error, then a generic message. A busy connection is skipped here, so during a
        /// running query this can show the generic text even though a connection exists.
        /// </summary>
        public string LastError() { ConnectionInterface conn = AvailableConnection(); if (conn != null) return conn.ErrorString(); if (_connectError != "") return _connectError; return "Can't connect to database"; }
        public ConnectionInterface Connection() { return _connection; }
        /// <summary>
        /// Central gate for every query-running method here: null when not connected and also while
        /// the connection reports IsBusy.
        /// </summary>
        public ConnectionInterface AvailableConnection() { ConnectionInterface conn = _connection; if (conn != null && !conn.IsBusy) return conn; return null; }
        /// <summary>
        /// Fixed list of type names offered to the editor; it does not depend on the connection.
        /// </summary>
        public List<string> DataTypes() { return new List<string>{ "int2",
                "int4",
                "int8",
                "numeric",
                "float4",
                "float8",
                "char",
                "varchar",
                "text",
                "interval",
                "date",
                "time",
                "timetz",
                "timestamp",
                "timestamptz",
                "json",
                "jsonb",
                "xml",
                "bool",
                "bytea",
                "uuid" }; }
        /// <summary>
        /// Comparison operators offered for building filters; their text is placed into
        /// FilterExpression by FilterCondition and AnyColumnFilterCondition.
        /// </summary>
        public List<Object> Operators() { return new List<Object>{ "=", "<>", "<", ">", "<=", ">=" }; }
        public string SSLCipher() { return "HTTPS"; }
        /// <summary>
        /// Joins version and TLS with " : ". For example, Version "DynamoDB" and TLS "T" give
        /// "DynamoDB : T"; an empty TLS gives just "DynamoDB".
        /// </summary>
        public string ServerInfo() { if (TLS != "") return Version + " : " + TLS; return Version; }
        public SQLDriver Driver() { return SQLDriver.DynamoDB; }
        public string DefaultDataType() { return "text"; }
        public string EscapeChar() { return "\""; }
        /// <summary>
        /// Without an available connection the value is returned unchanged, so escaping depends on
        /// being connected and not busy.
        /// </summary>
        public string Escape(string value) { ConnectionInterface conn = AvailableConnection(); if (conn != null) return conn.Escape(value); return value; }
        /// <summary>
        /// Escapes through the connection when one is available, then wraps the value in the
        /// EscapeChar quote. For example, abc becomes "abc"; with no connection the raw value is
        /// wrapped as-is.
        /// </summary>
        public string AddQuote(string value) { string escaped = value; ConnectionInterface conn = AvailableConnection(); if (conn != null) escaped = conn.Escape(value); string q = EscapeChar(); return q + escaped + q; }

        /// <summary>
        /// Every table is placed under the fixed schema "tables", because DynamoDB has no schemas.
        /// The database and schema arguments and lazyLoadItem are not used.
        /// </summary>
        public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            List<SQLItem> items = new List<SQLItem>();
            // An Item-typed query returns one row per table, and the first column of each row
            // carries the table name.
            foreach (RowInterface row in conn.Execute(new QueryParams("", QueryType.Item, "", null, QuerySyntax.Command)).Rows)
            {
                string schma = "tables";
                // A null name becomes an empty string, so such a row still yields an item whose
                // identifier is "tables.".
                string name = row.Raw(0) ?? "";
                // The identifier joins schema and name with a dot; for a table named Orders it is
                // "tables.Orders".
                string identifer = schma + "." + name;
                string type = "table";
                SQLItem item = new SQLItem(identifer, schma, name, type, this);
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Returns exactly one section, "Tables", whose members are the result of LoadTables.
        /// </summary>
        public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            SQLItemSection table = new SQLItemSection("Tables");
            table.Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem);
            return new List<SQLItemSection> { table };
        }

        /// <summary>
        /// Database and schema operations report success without doing anything, so callers proceed
        /// as if they had worked.
        /// </summary>
        public SQLResponse UseDatabase(string database) { return new SQLResponse(true, ""); }
        public SQLResponse CreateDatabase(string database, string encoding, string collation) { return new SQLResponse(true, ""); }
        public SQLResponse DropDatabase(string database) { return new SQLResponse(true, ""); }
        public SQLResponse CreateSchema(string schema) { return new SQLResponse(true, ""); }

        /// <summary>
        /// Reports success without filling item.Primary; LoadItemMetaData calls it first.
        /// </summary>
        public SQLResponse LoadPrimary(SQLItem item)
        {
            return new SQLResponse(true, "");
        }

        public string TableCreationQuery(SQLItem item) { return ""; }

        public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, bool dumpCompatible, bool includeSequencesAndDefineTypes = true)
        {
            return new List<string>();
        }

        public (List<string>, List<string>) TableSequenceAndDefineTypeStatements(SQLItem item, QueryResultInterface res)
        {
            return (new List<string>(), new List<string>());
        }

        public string TableInfoQuery(SQLItem item)
        {
            return "";
        }

        public string DumpDatabaseHeader() { return ""; }
        public string DumpDatabaseFooter() { return ""; }

        private string GetConnectionOptions(ConnectionParams p) { return ""; }

        public List<string> RestoreDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip) { return new List<string>(); }
        public List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip) { return new List<string>(); }
        /// <summary>
        /// Reads the first column of the first row of an Info-typed query, giving "" if the result
        /// has no rows. It falls back to the label "DynamoDB" only when no connection is available.
        /// </summary>
        private string LoadVersion() { ConnectionInterface conn = AvailableConnection(); if (conn != null) return conn.Execute(new QueryParams("", QueryType.Info, "", null, QuerySyntax.Command)).Rows.FirstOrDefault()?.Raw(0) ?? ""; return "DynamoDB"; }

        public List<SQLDatabase> LoadDatabases()
        {
            return new List<SQLDatabase>();
        }

        /// <summary>
        /// Matches the single fixed schema that LoadTables assigns to every item.
        /// </summary>
        public List<string> LoadSchemas(string database, bool includeSystemSchema) { return new List<string> { "tables" }; }

        /// <summary>
        /// SQL-style text; schema and name each go through DatabaseUtils.AddDoubleQuote, and the
        /// columns list is not used.
        /// </summary>
        public string SelectAllQuery(SQLItem item, List<string> columns)
        {
            return "SELECT * FROM " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + ";";
        }


        public bool SupportPaging(SQLItem item) { return true; }

        /// <summary>
        /// Builds a JSON filter fragment that matches the value in any of the given columns. Each
        /// column gets the clause "name formula :name", joined with OR, plus one attribute-value
        /// entry keyed ":name" and typed by TypeDetail.
        /// </summary>
        internal static string AnyColumnFilterCondition(List<ColumnInterface> columns, string formula, string value)
        {
            // Column names are inserted unescaped, both in the expression and in the placeholders,
            // so names containing quotes or spaces produce text DynamoDB will not accept.
            string filterExpression = string.Join(" OR ", columns.Select(c => $"{c.Name} {formula} :{c.Name}"));
            // For columns a (type S) and b (type N), formula "=" and value 5, the result holds
            // FilterExpression "a = :a OR b = :b", with ":a" mapped to {"S": "5"} and ":b" to
            // {"N": "5"}. The value is always written as a JSON string, even for numeric types.
            string attributeValues = string.Join(",\n", columns.Select(c =>
                $"    \":{c.Name}\": {{\n        \"{TypeDetail(c)}\": {CoreDoubleQuote(value)}\n    }}"));
            return "{\n     \"FilterExpression\": \"" + filterExpression + "\",\n     \"ExpressionAttributeValues\": {\n        " + attributeValues + "\n     }\n}";
        }

        /// <summary>
        /// Builds the same JSON shape for one column. SelectQuery can merge it into a request when
        /// it is passed as the where text.
        /// </summary>
        internal static string FilterCondition(string column, ColumnInterface col, string formula, string value)
        {
            // With no column metadata the value is typed as a string ("S").
            string jsonType = col == null ? "S" : TypeDetail(col);

            // For column "age", formula ">", value 30 and type N, this gives FilterExpression "age
            // > :age" and ":age" mapped to {"N": "30"}.
            return "{\n     \"FilterExpression\": \"" + column + " " + formula + " :" + column + "\",\n" +
                "     \"ExpressionAttributeValues\": {\n        \":" + column + "\": {\n            \"" + jsonType + "\": " + CoreDoubleQuote(value) + "\n        }\n     }\n}";
        }

        /// <summary>
        /// The DynamoDB attribute type code for a column. Any column that is not a DNColumnData, or
        /// has a null TypeDetail, is treated as "S".
        /// </summary>
        private static string TypeDetail(ColumnInterface column)
        {
            return (column as DNColumnData)?.TypeDetail ?? "S";
        }

        /// <summary>
        /// Makes a JSON string literal. A null value throws here.
        /// </summary>
        private static string CoreDoubleQuote(string value)
        {
            // Backslashes are doubled before quotes are escaped; the reverse order would double
            // the backslashes added for the quotes. For example, a"b\c becomes "a\"b\\c".
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Only item.Name, limit and the where text shape the request; columns, offset, orderBy,
        /// allowFiltering and defaultOrderBy are ignored.
        /// </summary>
        public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit, string orderBy, string where, bool allowFiltering, int defaultOrderBy)
        {
            Dictionary<string, object> queryDict = new Dictionary<string, object>
            {
                { "TableName", item.Name },
                { "Limit", limit }
            };

            // The where text is expected to be a JSON object. Its keys are copied over the
            // defaults, so a where that contains TableName or Limit replaces them.
            if (!string.IsNullOrWhiteSpace(where))
            {
                // Unparseable where text does not fail: ConvertToDictionary then returns {"Limit":
                // 300}, which silently overrides the caller's limit.
                var parsedWhere = ConvertToDictionary(where);

                foreach (var kvp in parsedWhere)
                {
                    // The parsed values are JsonElement instances, which System.Text.Json writes
                    // back out as the same JSON when GetQueryString serializes the merged map.
                    queryDict[kvp.Key] = kvp.Value;
                }
            }

            // The serialized JSON becomes the query text of a Fetch query. If serialization fails
            // it is an empty string.
            return new QueryParams(GetQueryString(queryDict), QueryType.Fetch, "", item, QuerySyntax.Command);
        }

        public string TableStructureQuery(SQLItem item) { return ""; }
        public string TableIndexQuery(SQLItem item) { return ""; }
        public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering) { return ""; }

        public string BeginTransaction() { return ""; }
        public string RollBackTransaction() { return ""; }
        public string CommitTransaction() { return ""; }

        /// <summary>
        /// Decides from the type's name alone whether a value is written unquoted like a number.
        /// Because &amp;&amp; binds tighter than ||, this is true for a name with an underscore as
        /// its fourth character, such as "abc_x", or for any name that contains "array" in any
        /// case.
        /// </summary>
        private static bool CoreIsArray(DataType type)
        {
            string name = type.ToString();
            bool looksLikeArray = name.Length > 3 && name[3] == '_' || name.ToLowerInvariant().Contains("array");
            return looksLikeArray;
        }

        /// <summary>
        /// Builds a single UPDATE-style statement: SET items come from the row's changed columns,
        /// and the WHERE clause uses the row's original values of the key columns.
        /// </summary>
        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            List<string> primaries = item.Primary;
            List<ColumnInterface> columns = row.AllColumns;
            // With no declared primary key, every column becomes part of the match. This reassigns
            // only the local variable; item.Primary is unchanged.
            if (primaries.Count == 0) primaries = columns.Select(column => column.Name).ToList();
            List<ColumnInterface> primaryColumns = columns.FindAll(column => primaries.Contains(column.Name));
            IEnumerable<string> setItems = row.ColumnChanges(item).Select(column =>
            {
                // A constant set on the column is used verbatim, unquoted, before any raw value is
                // considered.
                string constant = row.Constant(column.Index);
                if (constant != null) return DatabaseUtils.AddDoubleQuote(column.Name) + " = " + constant;
                // LastRaw is the edited value. Numeric columns are written bare and all others are
                // single-quoted; a null edit becomes = NULL.
                string rawValue = row.LastRaw(column.Index);
                if (rawValue != null)
                {
                    if (column.IsNumeric()) return DatabaseUtils.AddDoubleQuote(column.Name) + " = " + rawValue;
                    return DatabaseUtils.AddDoubleQuote(column.Name) + " = " + DatabaseUtils.AddSingleQuote(rawValue);
                }
                return DatabaseUtils.AddDoubleQuote(column.Name) + " = NULL";
            });
            string query = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " UPDATE ";
            query += string.Join(", ", setItems) + " ";
            query += "WHERE ";
            List<string> whereConditions = new List<string>();
            foreach (ColumnInterface col in primaryColumns)
            {
                // Raw is the value before editing, so the row is found even when a key column
                // itself was changed. For key id = 7 (numeric) and name changed to Bob, the result
                // ends with: name = 'Bob' WHERE id = 7; with quoting applied by the DatabaseUtils
                // helpers.
                string rawValue = row.Raw(col.Index);
                if (rawValue != null)
                {
                    if (col.IsNumeric()) whereConditions.Add(DatabaseUtils.AddDoubleQuote(col.Name) + " = " + rawValue);
                    else whereConditions.Add(DatabaseUtils.AddDoubleQuote(col.Name) + " = " + DatabaseUtils.AddSingleQuote(rawValue));
                }
                else
                {
                    // A null key value is matched with IS NULL, because = NULL would not match the
                    // row.
                    whereConditions.Add(DatabaseUtils.AddDoubleQuote(col.Name) + " IS NULL");
                }
            }
            query += string.Join(" AND ", whereConditions);
            query += ";";
            return new List<string> { query };
        }

        public List<string> UpdateUserQuery(SQLUser user)
        {
            return new List<string>();
        }

        /// <summary>
        /// Deletes all given rows with one statement whose WHERE clause ORs one condition per row.
        /// An empty rows list returns no statements at all.
        /// </summary>
        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            List<string> primaries = item.Primary;
            if (rows.Count == 0) return new List<string>();
            // The column layout is taken from the first row only, so every row in the list must
            // share it.
            List<ColumnInterface> columns = rows[0].AllColumns;
            if (primaries.Count == 0) primaries = columns.Select(column => column.Name).ToList();
            List<ColumnInterface> primaryColumns = columns.FindAll(column => primaries.Contains(column.Name));
            List<string> whereClauses = rows.Select(row =>
            {
                List<string> booleanExpr = new List<string>();
                foreach (ColumnInterface col in primaryColumns)
                {
                    string rawValue = row.Raw(col.Index);
                    if (rawValue != null)
                    {
                        // Array-like types are written bare, like numbers, here, whereas
                        // UpdateRowQuery quotes them.
                        if (col.IsNumeric() || CoreIsArray(col.Type)) booleanExpr.Add(DatabaseUtils.AddDoubleQuote(col.Name) + " = " + rawValue);
                        else booleanExpr.Add(DatabaseUtils.AddDoubleQuote(col.Name) + " = " + DatabaseUtils.AddSingleQuote(rawValue));
                    }
                    else
                    {
                        booleanExpr.Add(DatabaseUtils.AddDoubleQuote(col.Name) + " IS NULL");
                    }
                }
                // Multi-column keys are parenthesized so that AND binds within one row before the
                // rows are ORed. Two rows with keys (1, x) and (2, y) give (a = 1 AND b = 'x') OR
                // (a = 2 AND b = 'y').
                if (booleanExpr.Count > 1) return "(" + string.Join(" AND ", booleanExpr) + ")";
                return string.Join(" AND ", booleanExpr);
            }).ToList();
            if (whereClauses.Count == 0) return new List<string>();
            string queryDelete = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " DELETE WHERE ";
            queryDelete += string.Join(" OR ", whereClauses);
            queryDelete += ";";
            return new List<string> { queryDelete };
        }

        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            // Only the columns the row reports as changed for this item are inserted; the overload
            // below builds the statement from them.
            List<ColumnInterface> columns = row.ColumnChanges(item);
            return InsertRowQuery(item, row, columns);
        }

        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns)
        {
            // Names and values are built in the same column order, so the two lists pair up
            // one-to-one in the statement.
            List<string> colNames = columns.Select(column => DatabaseUtils.AddDoubleQuote(column.Name)).ToList();
            List<string> colValues = columns.Select(column =>
            {
                string constant = row.Constant(column.Index);
                if (constant != null) return constant;
                string rawValue = row.LastRaw(column.Index);
                if (rawValue != null)
                {
                    // For non-string columns, an empty value or the text NULL in any letter case
                    // means SQL NULL. String columns keep such text as a literal.
                    if (!column.IsString())
                    {
                        if (rawValue.ToUpperInvariant() == "NULL" || rawValue.Length == 0) return "NULL";
                    }
                    // A changed number 42 stays 42; the text hi becomes a single-quoted literal
                    // through AddSingleQuote.
                    if (column.IsNumeric() || CoreIsArray(column.Type)) return rawValue;
                    return DatabaseUtils.AddSingleQuote(rawValue);
                }
                return "NULL";
            }).ToList();
            string query = "INSERT INTO " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " ";
            if (colNames.Count > 0) query += "(" + string.Join(", ", colNames) + ") ";
            query += "VALUES ";
            // With no changed columns the statement omits the column list and inserts VALUES
            // (DEFAULT).
            if (colValues.Count == 0) query += "(DEFAULT)";
            else query += "(" + string.Join(", ", colValues) + ")";
            query += ";";
            return new List<string> { query };
        }

        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            return new List<string>();
        }

        public List<string> TruncateItemQuery(SQLItem item) { return new List<string>(); }
        public List<string> InsertItemQuery(SQLItem item) { return new List<string>(); }
        public List<string> DeleteItemQuery(SQLItem item, bool ifExist) { return new List<string>(); }
        public List<string> RenameItemQuery(SQLItem item) { return new List<string>(); }
        private List<string> UpdatePrimaryItemQuery(SQLItem item) { return new List<string>(); }

        /// <summary>
        /// Collects the statements for pending column, key, sequence and index edits in a fixed
        /// order: per-column statements, inserted-column extras, sequence settings, then one
        /// combined ALTER TABLE for column-level clauses, and finally index statements.
        /// </summary>
        public List<string> AlterItemQuery(SQLItem item)
        {
            List<string> alterTableCols = new List<string>();
            List<string> alterColumnQueries = new List<string>();
            foreach (RowInterface row in item.WillUpdateColumns)
            {
                // Dropped columns skip every other check for that row; the drop becomes a clause
                // for the combined ALTER TABLE statement, not a statement of its own.
                if (row.WillDelete)
                {
                    string alter = AlterColumnDropColumnQuery(item, row);
                    if (!String.IsNullOrEmpty(alter)) alterColumnQueries.Add(alter);
                    continue;
                }
                // A row may change several attributes at once. Each check is independent, so one
                // row can add statements from several helpers.
                if (row.IsModified("column_name"))
                {
                    List<string> alterQueries = AlterColumnRenameColumnQuery(item, row);
                    alterTableCols.AddRange(alterQueries);
                }
                if (row.IsModified("data_type"))
                {
                    List<string> alterQueries = AlterColumnDataTypeColumnQuery(item, row);
                    alterTableCols.AddRange(alterQueries);
                }
                if (row.IsModified("is_nullable"))
                {
                    List<string> alterQueries = AlterColumnSetIsNullQuery(item, row);
                    alterTableCols.AddRange(alterQueries);
                }
                if (row.IsModified("column_default"))
                {
                    List<string> alterQueries = AlterColumnSetDefaultQuery(item, row);
                    alterTableCols.AddRange(alterQueries);
                }
                if (row.IsModified("comment"))
                {
                    List<string> alterQueries = AlterColumnSetCommentQuery(item, row);
                    alterTableCols.AddRange(alterQueries);
                }
            }
            foreach (RowInterface row in item.WillInsertColumns)
            {
                string addColumn = AlterColumnInsertColumnQuery(item, row);
                if (!String.IsNullOrEmpty(addColumn)) alterColumnQueries.Add(addColumn);
                string setSeq = AlterColumnCreateSeqQuery(item, row);
                if (!String.IsNullOrEmpty(setSeq)) alterTableCols.Append(setSeq);
            }
            List<string> editedPrimary = item.EditedPrimary;
            if (editedPrimary != null)
            {
                // A key change is queued only when the edited key differs in content or order from
                // the current one.
                if (!editedPrimary.SequenceEqual(item.Primary))
                {
                    List<string> alterQueries = UpdatePrimaryItemQuery(item);
                    alterColumnQueries.AddRange(alterQueries);
                }
            }
            // Each sequence setting yields a statement only when an edited value exists and
            // differs from the current one. The nullable value prints as its number in the text.
            if (item.EditedCurrent != null)
            {
                if (item.EditedCurrent.Value != item.Current)
                {
                    alterTableCols.Add($"ALTER SEQUENCE {NameForQuery(item)} RESTART WITH {item.EditedCurrent};");
                }
            }
            if (item.EditedMin != null)
            {
                if (item.EditedMin.Value != item.Min)
                {
                    alterTableCols.Add($"ALTER SEQUENCE {NameForQuery(item)} MINVALUE {item.EditedMin};");
                }
            }
            if (item.EditedMax != null)
            {
                if (item.EditedMax.Value != item.Max)
                {
                    alterTableCols.Add($"ALTER SEQUENCE {NameForQuery(item)} MAXVALUE {item.EditedMax};");
                }
            }
            if (item.EditedStart != null)
            {
                if (item.EditedStart.Value != item.Start)
                {
                    alterTableCols.Add($"ALTER SEQUENCE {NameForQuery(item)} START WITH {item.EditedStart};");
                }
            }
            if (item.EditedIncrement != null)
            {
                if (item.EditedIncrement.Value != item.Increment)
                {
                    alterTableCols.Add($"ALTER SEQUENCE {NameForQuery(item)} INCREMENT BY {item.EditedIncrement};");
                }
            }
            // All queued column clauses are joined, one per line and separated by commas, into a
            // single ALTER TABLE on the quoted item name. With drops of a and b this gives ALTER
            // TABLE name, then DROP COLUMN a and DROP COLUMN b on separate lines, ending with a
            // semicolon.
            if (alterColumnQueries.Count > 0)
            {
                string query = "ALTER TABLE " + NameForQuery(item) + "\n" + string.Join(",\n", alterColumnQueries) + ";";
                alterTableCols.Add(query);
            }
            // Comment-only changes do not count as an index modification here; comments are
            // handled by CommentIndexQuery, which runs for every index that is not being deleted.
            var ignoreUpdateIndicesKeys = new List<string> { "comment" };
            foreach (RowInterface row in item.WillUpdateIndices)
            {
                if (row.WillDelete)
                {
                    List<string> alterQueries = DropIndexQuery(item, row);
                    alterTableCols.AddRange(alterQueries);
                }
                else
                {
                    if (row.IsModifiedExcept(ignoreUpdateIndicesKeys))
                    {
                        List<string> alterQueries = UpdateIndexQuery(item, row);
                        alterTableCols.AddRange(alterQueries);
                    }
                    List<string> alterCommentQuery = CommentIndexQuery(item, row);
                    alterTableCols.AddRange(alterCommentQuery);
                }
            }
            foreach (RowInterface row in item.WillInsertIndices)
            {
                List<string> alterQueries = InsertIndexQuery(item, row);
                alterTableCols.AddRange(alterQueries);
            }
            return alterTableCols;
        }

        private string AlterColumnInsertColumnQuery(SQLItem item, RowInterface row) { return ""; }
        private string AlterColumnCreateSeqQuery(SQLItem item, RowInterface row) { return ""; }

        /// <summary>
        /// A row without a column_name yields a drop clause for an empty, quoted name.
        /// </summary>
        private string AlterColumnDropColumnQuery(SQLItem item, RowInterface row)
        {
            string name = row.Raw("column_name") ?? "";
            return "DROP COLUMN " + DatabaseUtils.AddDoubleQuote(name);
        }

        private List<string> AlterColumnRenameColumnQuery(SQLItem item, RowInterface row) { return new List<string>(); }
        private List<string> AlterColumnDataTypeColumnQuery(SQLItem item, RowInterface row) { return new List<string>(); }
        private List<string> AlterColumnSetIsNullQuery(SQLItem item, RowInterface row) { return new List<string>(); }
        private List<string> AlterColumnSetDefaultQuery(SQLItem item, RowInterface row) { return new List<string>(); }
        private List<string> AlterColumnSetCommentQuery(SQLItem item, RowInterface row) { return new List<string>(); }

        public List<string> AlterTableUpdateViewQuery(SQLItem item) { return new List<string>(); }

        public List<string> AlterTableUpdateFunctionQuery(SQLItem item) { return new List<string>(); }

        private List<string> DropIndexQuery(SQLItem item, RowInterface row) { return new List<string>(); }
        private List<string> UpdateIndexQuery(SQLItem item, RowInterface row) { return new List<string>(); }
        private List<string> InsertIndexQuery(SQLItem item, RowInterface row) { return new List<string>(); }
        private List<string> CommentIndexQuery(SQLItem item, RowInterface row) { return new List<string>(); }

        // MARK: - DriverInterface

        public bool HasSchema { get => false; }
        /// <summary>
        /// Capability flags report false, except SupportLimitQueryRowsReturned below, so the
        /// sections, tools and editors tied to them are hidden or skipped for this driver.
        /// </summary>
        public bool HasFunction { get => false; }
        public bool HasSequences { get => false; }
        public bool HasIndex { get => false; }
        public bool HasTableColumn { get => false; }
        public bool CanFilterProcessesInDatabase { get => false; }

        public List<Dictionary<string, string>> SupportedEncodings()
        {
            return new List<Dictionary<string, string>>();
        }

        /// <summary>
        /// The encoding is remembered only when an available connection accepts it. Otherwise this
        /// returns "" and the previous encoding stays.
        /// </summary>
        public string ChangeEncoding(string encoding)
        {
            ConnectionInterface conn = AvailableConnection();
            if (conn != null && conn.ChangeEncoding(encoding))
            {
                Encoding = encoding;
                return encoding;
            }
            return "";
        }

        public string CurrentEncoding()
        {
            return Encoding;
        }

        public bool CanKillQuery { get => false; }

        public List<string> ProcessListQuery(List<string> databases)
        {
            return new List<string>();
        }

        public List<string> KillProcessQuery(List<RowInterface> rows)
        {
            return new List<string>();
        }

        public List<string> CloneItemQuery(SQLItem item)
        {
            return new List<string>();
        }


        public void LoadTableForeignKey(SQLItem item) { }
        public bool CanIgnoreForeignKeyOnDelete { get => false; }
        public bool CanCascadeOnDelete { get => false; }
        public bool CanRestartIdentityOnTruncate { get => false; }
        public bool CanCascadeOnTruncate { get => false; }
        public bool ShouldDisableForeignKeyCheck { get => false; }
        public bool CanCreateTable { get => false; }
        public bool CanCreateView { get => false; }
        public bool CanCreateMaterializedView { get => false; }
        public bool CanCreateFunction { get => false; }
        public bool HasUserManagement { get => false; }
        public Dictionary<string, string> VersionsSupported()
        {
            return new Dictionary<string, string>();
        }
        public List<string> DumpDatabaseOptions()
        {
            return new List<string>();
        }
        public List<string> DumpDatabaseDefaultOptions()
        {
            return new List<string>();
        }
        public List<string> RestoreDatabaseOptions()
        {
            return new List<string>();
        }
        public List<string> RestoreDatabaseDefaultOptions()
        {
            return new List<string>();
        }

        public bool SupportBackupAndRestore { get => false; }

        public bool AllowAlterColumnPosition { get => false; }

        public List<string> AlterTableDeleteContraint(SQLForeignKey key)
        {
            return new List<string>();
        }

        public List<string> AlterTableInsertConstraint(SQLForeignKey key)
        {
            return new List<string>();
        }
        public bool SupportSQLExportOptions { get => false; }

        /// <summary>
        /// Reported as supported because the request built by SelectQuery always carries a Limit.
        /// </summary>
        public bool SupportLimitQueryRowsReturned { get => true; }

        public List<string> AllTableStatistics(string database, string schema)
        {
            return new List<string>();
        }

        public List<string> TableStatistic(string database, SQLItem item)
        {
            return new List<string>();
        }

        public List<string> TableOverview(string database, string schema)
        {
            return new List<string>();
        }

        public List<string> AlterTableCommentOnTableQuery(SQLItem item)
        {
            return new List<string>();
        }
        public bool AllowCommentOnTable { get => false; }

        /// <summary>
        /// Loads each kind of metadata in turn and then sets MetaLoaded, so the flag is true even
        /// though these loaders store nothing on the item.
        /// </summary>
        public void LoadItemMetaData(SQLItem item)
        {
            LoadPrimary(item);
            LoadTableForeignKey(item);
            LoadEnum(item);
            item.MetaLoaded = true;
        }

        void LoadEnum(SQLItem item) { }

        /// <summary>
        /// Quotes schema and name separately with StringUtils.DoubleQuote and joins them with a
        /// dot; used in the ALTER, SEQUENCE and TRIGGER text.
        /// </summary>
        string NameForQuery(SQLItem item)
        {
            return $"{StringUtils.DoubleQuote(item.Schema)}.{StringUtils.DoubleQuote(item.Name)}";
        }

        public bool HasTrigger { get => false; }

        /// <summary>
        /// Produces one SQL query against information_schema.triggers that lists name, event,
        /// timing and statement, filtered by the single-quoted table name and schema.
        /// </summary>
        public List<string> TableTriggerQuery(SQLItem item)
        {
            List<string> queries = new List<string>();
            queries.Add($"SELECT trigger_name as name,event_manipulation as event,action_timing as timing,action_statement as statement FROM information_schema.triggers as t WHERE event_object_table={StringUtils.SingleQuote(item.Name)} AND event_object_schema={StringUtils.SingleQuote(item.Schema)};");
            return queries;
        }

        /// <summary>
        /// Each of name, statement, timing and event must have an edited value; if any is null, no
        /// statement is produced.
        /// </summary>
        public List<string> AlterTableInsertTrigger(SQLItem item, RowInterface row)
        {
            List<string> queries = new List<string>();
            string name = row.LastRaw("name");
            if (name != null)
            {
                string statement = row.LastRaw("statement");
                if (statement != null)
                {
                    string timing = row.LastRaw("timing");
                    if (timing != null)
                    {
                        string eventName = row.LastRaw("event");
                        if (eventName != null)
                        {
                            // Assembled as CREATE TRIGGER name timing event ON table FOR EACH ROW
                            // statement; timing, event and statement are inserted verbatim,
                            // unquoted.
                            queries.Add(
        $"CREATE TRIGGER {StringUtils.DoubleQuote(name)} " +
        $"{timing} " +
        $"{eventName} ON {NameForQuery(item)} " +
        $"FOR EACH ROW " +
        $"{statement};"
    );
                        }
                    }
                }
            }
            return queries;
        }

        /// <summary>
        /// Replaces a trigger by dropping it and, unless the row is marked for deletion, recreating
        /// it with the edited values.
        /// </summary>
        public List<string> AlterTableUpdateTrigger(SQLItem item, RowInterface row)
        {
            var queries = new List<string>();

            // The pre-edit name is needed for the DROP, since a renamed trigger still exists under
            // its old name.
            string originalName = row.Raw("name");
            if (originalName == null) return queries;
            string newName = row.LastRaw("name");
            // All edited fields are required even for a deletion, so a row with any missing field
            // returns no statements, not even the DROP.
            if (newName == null) return queries;
            string statement = row.LastRaw("statement");
            if (statement == null) return queries;
            string timing = row.LastRaw("timing");
            if (timing == null) return queries;
            string eventName = row.LastRaw("event");
            if (eventName == null) return queries;

            string dropTriggerQuery =
                $"DROP TRIGGER {StringUtils.DoubleQuote(originalName)} ON {NameForQuery(item)};";
            queries.Add(dropTriggerQuery);

            if (!row.WillDelete)
            {
                string createTriggerQuery =
                    $"CREATE TRIGGER {StringUtils.DoubleQuote(newName)} " +
                    $"{timing} " +
                    $"{eventName} ON {NameForQuery(item)} " +
                    $"FOR EACH ROW " +
                    $"{statement};";
                queries.Add(createTriggerQuery);
            }

            return queries;
        }


        public bool HasCrossDatabaseForeignKey { get => false; }
        public bool HasLazyLoadItems { get => false; }

        /// <summary>
        /// Writes the request as indented JSON. On a serialization error the message is logged and
        /// "" is returned, so callers get empty query text instead of an exception.
        /// </summary>
        public string GetQueryString(Dictionary<string, object> q)
        {
            try
            {
                string jsonString = System.Text.Json.JsonSerializer.Serialize(q, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                });
                return jsonString;
            }
            catch (Exception ex)
            {
                AppDelegate.Logger("Failed to convert dictionary to JSON string. " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Parses a JSON object into a map whose values are JsonElement instances. Empty or null
        /// text, invalid JSON, and the literal null all give the fallback map {"Limit": 300}.
        /// </summary>
        public Dictionary<string, object> ConvertToDictionary(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                try
                {
                    var dictionary =
                        System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(text);
                    if (dictionary != null) return dictionary;
                }
                catch (Exception ex)
                {
                    // Parse failures are logged, not thrown, so a malformed filter in SelectQuery
                    // only changes the request's limit.
                    AppDelegate.Logger(ex.Message);
                }
            }
            return new Dictionary<string, object> { { "Limit", 300 } };
        }


    }
}
