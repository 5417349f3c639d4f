using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.InteropServices;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Drivers.LibSQL
{
    /// <summary>
    /// Serves the generic database interfaces for LibSQL, with one connection per instance and no
    /// separate databases or schemas; every table is reported under an empty schema name.
    /// </summary>
    class LSDatabase : DatabaseInterface, CheckInterface, CloneUnsupportedInterface
	{
		IntPtr db = IntPtr.Zero;
		/// <summary>
		/// Set by Connect and cleared by Close. A null value means no connection, and Escape,
		/// AddQuote, LoadPrimary, LoadTableForeignKey, LoadTableStructure and LastError each check
		/// for it before use.
		/// </summary>
		private ConnectionInterface _connection;
		/// <summary>
		/// Filled by LoadVersion with "LibSQL", or with "LibSQL " followed by the server's
		/// sqlite_version() result, and returned unchanged by ServerInfo.
		/// </summary>
		public string Version { get; set; } = "";
        /// <summary>
        /// Decided from the normalised URL in Connect. SSLCipher reports "HTTPS" only while this is
        /// true.
        /// </summary>
        private bool IsUsingHTTPS = false;
        /// <summary>
        /// Set when Connect has built a connection but the version or probe query failed. LastError
        /// then returns the connection's stored Message instead of ErrorString().
        /// </summary>
        private bool ConnectFailed = false;

        public bool EnableFunctionSection { get; set; }

        public bool EnableSequenceSection { get; set; }

        /// <summary>
        /// Treats p.Host as a URL. An empty or whitespace host returns false at once and leaves
        /// _connection as it was. Otherwise the new connection replaces _connection before any
        /// query runs, so a failed attempt still leaves it set and LastError can read its message.
        /// </summary>
        public bool Connect(ConnectionParams p)
		{
            db = IntPtr.Zero;
            ConnectFailed = false;

            if (!string.IsNullOrWhiteSpace(p.Host))
            {
                // A libsql scheme prefix is swapped for https, so such hosts always connect over
                // HTTPS.
                var url = p.Host.Replace("libsql://", "https://");

                // Any URL starting with "https" counts as secure, whether it came from the libsql
                // swap or was written that way.
                IsUsingHTTPS = url.StartsWith("https");

                var scheme = url;

                if (!IsUsingHTTPS && !scheme.StartsWith("http://"))
                {
                    scheme = "http://" + scheme;
                }

                var conn = new LSConnection(new LibSQLClient(scheme, p.Pass));

                // Must be assigned before LoadVersion, which returns null while _connection is
                // null.
                _connection = conn;

                // Runs before the status check so the version query's message can explain a
                // failure. A null result leaves the message empty.
                var loadResult = LoadVersion();

                if (!conn.Status())
		        {
                    conn.Message = loadResult?.Message ?? "";
                    ConnectFailed = true;
                    return false;
	            }

                // A minimal round-trip query. Its message replaces the connection message whether
                // it succeeds or not, so a successful connect clears any text left by the version
                // query.
                var result = conn.Execute(new QueryParams("SELECT 1;", QueryType.Data));

                conn.Message = result.Message;

                // A nonzero Status means the probe failed. ConnectFailed makes LastError report
                // the probe's message.
                if (result.Status != 0)
                {
                    ConnectFailed = true;

                    return false;
                }

                return true;
            }

            return false;
        }

		/// <summary>
		/// Drops the reference only. No method is called on the old connection here, so anything
		/// still holding it keeps a usable object.
		/// </summary>
		public void Close()
		{
            _connection = null;
            db = IntPtr.Zero;
        }

		/// <summary>
		/// Returns true without contacting the server, even when no connection exists.
		/// </summary>
		public bool Ping()
        {
            return true;
		}

		/// <summary>
		/// Three cases. No connection gives a fixed message. A failed Connect gives the stored
		/// message, or a generic one when it is blank. Otherwise the connection's own ErrorString
		/// is returned.
		/// </summary>
		public string LastError()
		{
			if (_connection == null)
			{
				return "Can't connect to database";
            }

            if (ConnectFailed)
            {
                var message = (_connection as LSConnection)?.Message;

                if (!string.IsNullOrWhiteSpace(message))
                {
                    return message;
                }
                else
                {
                    return "Could not connect to the server.";
                }
            }
            else
            {
                return _connection.ErrorString();
            }
		}

		public ConnectionInterface Connection()
		{
			return _connection;
		}

		/// <summary>
		/// Returns the single connection only while it is not busy. Callers must handle null both
		/// when it is busy and when there is no connection.
		/// </summary>
		public ConnectionInterface AvailableConnection()
		{
			return _connection != null && _connection.IsBusy == false ? _connection : null;
		}

		/// <summary>
		/// Fixed type names offered by this driver; DefaultDataType picks "text" from this list.
		/// </summary>
		public List<string> DataTypes()
		{
			return new List<string>
			{
                "datetime", "text", "varchar", "blob", "integer", "int", "num", "bigint"
			};
		}

		/// <summary>
		/// SQLOperatorUtils.Divider entries split the list into groups. The last two groups are
		/// word labels such as "Contains" rather than SQL keywords, and this class does not turn
		/// them into SQL.
		/// </summary>
		public List<object> Operators()
		{
			return new List<object>
			{
				"=", 
				"<>", 
				"<",
				">",
				"<=", 
				">=", 
				SQLOperatorUtils.Divider, 
				"IN",
				"NOT IN",
				SQLOperatorUtils.Divider,
				"IS NULL", 
				"IS NOT NULL",
				SQLOperatorUtils.Divider,
				"BETWEEN",
				"NOT BETWEEN",
				SQLOperatorUtils.Divider,
				"LIKE",
				SQLOperatorUtils.Divider,
                "Contains",
                "Not contains",

                SQLOperatorUtils.Divider,
                "Has prefix",
                "Has suffix",


            };
		}

		/// <summary>
		/// Reports the transport rather than a cipher name: null for plain HTTP and "HTTPS" when
		/// the URL was secure.
		/// </summary>
		public string SSLCipher()
		{
            if (IsUsingHTTPS == false)
            {
                return null;
            }

            return "HTTPS";
		}

		public string ServerInfo ()
		{
            return Version;
		}


		public SQLDriver Driver()
		{
            return Models.SQLDriver.LibSQL;
		}

		public string DefaultDataType()
		{
			return "text";
		}

        /// <summary>
        /// Double quote is the identifier quote used by AddQuote; the generated queries call
        /// DatabaseUtils.AddDoubleQuote directly.
        /// </summary>
        public string EscapeChar()
		{
			return "\"";
		}

		/// <summary>
		/// Without a connection the value comes back unchanged. Otherwise the connection's Escape
		/// rules apply.
		/// </summary>
		public string Escape(string value)
		{
            if (_connection == null)
            {
                return value;
            }

            return _connection.Escape(value);

        }

        /// <summary>
        /// Wraps the value in double quotes, escaping it first only when a connection exists, e.g.
        /// orders becomes "orders".
        /// </summary>
        public string AddQuote(string value)
        {
            if (_connection == null)
            {
                var ec = EscapeChar();
                return ec + value + ec;

            }

            var s = _connection.Escape(value);
            var esc = EscapeChar();
            return esc + s + esc;
        }

        /// <summary>
        /// Database and schema operations report success without running anything, because this
        /// driver exposes a single database.
        /// </summary>
        public SQLResponse UseDatabase(string database)
        {
            return new SQLResponse(true, "");
        }

        public SQLResponse CreateDatabase(string database, string encoding, string collation)
        {
            return new SQLResponse(true, "");
        }

        public SQLResponse DropDatabase(string database)
        {
            return new SQLResponse(true, "");
        }

        public SQLResponse CreateSchema(string schema)
        {
            return new SQLResponse(true, "");
        }

        /// <summary>
        /// Runs TableListingQuery and builds one SQLItem per row. databaseName, schemaName and
        /// lazyLoadItem do not change the query. The schema is always empty, so FullName has the
        /// form ".name".
        /// </summary>
        public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            List<SQLItem> tables = new List<SQLItem>();

            var query = TableListingQuery(databaseName);

            var r = conn.Execute(new QueryParams(query, QueryType.Data));

            foreach (RowInterface row in r.Rows)
            {
                // Reads table_name first and falls back to name, then to an empty string.
                string name = row.Raw("table_name") ?? row.Raw("name") ?? "";

                string schema = "";

                // For a table called users this gives ".users", matching the key LoadPrimary
                // builds when item.Schema is empty.
                string fullName = schema + "." + name;

                // The type value is lowercased before matching. Any value not listed, including
                // null, becomes "table".
                string type = row.Raw("table_type")?.ToLower() switch{
                    "view" => "view",
                    "base table" => "table",
                    "materialized view" => "materializedview",
                    _ => "table",
                };


                var item = new SQLItem(fullName, schema, name, type, this);

                tables.Add(item);
            }

            // Sorted by Name using the default string comparer, so callers get a stable
            // alphabetical list whatever order sqlite_master returned.
            return tables.OrderBy(o =>
           {
               return o.Name;
           }).ToList();
        }

        /// <summary>
        /// Returns a single "Tables" section, which holds both tables and views because LoadTables
        /// marks views by type and keeps them.
        /// </summary>
        public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            SQLItemSection tables = new SQLItemSection("Tables");
            tables.Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem);

            return new List<SQLItemSection>(1) { tables };
        }

        public SQLResponse LoadPrimary(SQLItem item)
        {
            if (_connection == null)
            {
                return new SQLResponse(false, "Connection is closed");
            }

            Dictionary<string, List<string>> primaryMap = new Dictionary<string, List<string>>();
            Dictionary<string, string> primaryConstraintMap = new Dictionary<string, string>();

            var tableName = DatabaseUtils.AddSingleQuote(item.Name);

            // Ordering by pk keeps composite key order, e.g. PRIMARY KEY(b, a) yields b (pk 1)
            // before a (pk 2).
            string query = "SELECT " + tableName + " as table_name, name AS column_name FROM pragma_table_info(" + tableName + ") WHERE pk >= 1 ORDER BY pk ASC;";

            var r = _connection.Execute(new QueryParams(query, QueryType.Data));

            // The query selects no table_schema column, so row keys come out as "." plus the name
            // when Raw returns null. They match this key when item.Schema is empty, as LoadTables
            // sets it.
            string key = item.Schema + "." + item.Name;
            foreach (var row in r.Rows)
            {
                var schemaName = row.Raw("table_schema") ?? "";
                var rowTableName = row.Raw("table_name") ?? "";
                var columnName = row.Raw("column_name") ?? "";
                // No constraint_name is selected either, so whenever a key column is found
                // PrimaryConstraint ends up as an empty string, not null.
                var constraintName = row.Raw("constraint_name") ?? "";

                var tableKey = schemaName + "." + rowTableName;
                if (primaryMap.ContainsKey(tableKey) == false)
                {
                    primaryMap[tableKey] = new List<string>();
                }
                primaryConstraintMap[tableKey] = constraintName;

                primaryMap[tableKey].Add(columnName);
            }

            // Primary is replaced only when at least one key column was found. A table with no key
            // keeps whatever Primary already held.
            if (primaryMap.Keys.Contains(key))
            {
                item.Primary = primaryMap[key];
            }

            if (primaryConstraintMap.Keys.Contains(key))
            {
                item.PrimaryConstraint = primaryConstraintMap[key];
            }

            return new SQLResponse(r.Status == 0, r.Message);
        }

        /// <summary>
        /// sqlite_master's sql column holds the stored CREATE text, returned under the column name
        /// "Create Table". The filter is by name only, so it matches any object with that name.
        /// </summary>
        public string TableCreationQuery(SQLItem item)
        {
            return "SELECT sql as \"Create Table\" FROM sqlite_master WHERE name=" + DatabaseUtils.AddSingleQuote(item.Name) + ";";
        }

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

        public string DumpDatabaseHeader()
        {
            return "";
        }

        public string DumpDatabaseFooter()
        {
            return "";
        }

        public List<string> RestoreDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            return new List<string>();
        }

        public List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            return new List<string>();
        }

        /// <summary>
        /// Sets Version to "LibSQL" first so it has a value even with no connection or an
        /// unexpected result. Returns null only when there is no connection, and otherwise the raw
        /// query result for Connect to inspect.
        /// </summary>
        private QueryResultInterface LoadVersion()
		{
            Version = "LibSQL";

            if (_connection == null)
            {
                return null;
            }

            var res = _connection.Execute(new QueryParams("select sqlite_version();", QueryType.Data));

            // Only a single-row result is used. The first column of that row is appended after
            // "LibSQL ".
            if (res.Rows.Count == 1)
            {
                var versionString = res.Rows[0]?.Raw(0) ?? "";

                Version = "LibSQL " + versionString;
            }

            return res;
        }

        public List<SQLDatabase> LoadDatabases()
        {
            return new List<SQLDatabase>();
        }

        /// <summary>
        /// A single empty schema name, matching the empty schema LoadTables gives every item.
        /// </summary>
        public List<string> LoadSchemas(string database, bool includeSystemSchema)
        {
            return new List<string>(1) { "" };
        }

        /// <summary>
        /// The schema argument is ignored. The filter compares the aliased type column, so only
        /// table and view entries are listed, not indexes or triggers.
        /// </summary>
        public string TableListingQuery(string schema)
        {
            return "SELECT name as table_name, type as table_type FROM sqlite_master WHERE table_type = 'table' OR table_type = 'view';";
        }

        public string ViewListingQuery(string schema)
        {
            return "";
        }

        public string FunctionListingQuery(string schema)
        {
            return "";
        }

        public string TableOidsQuery(string schema)
        {
            return "SELECT p.oid AS oid,p.relname AS table_name,n.nspname AS table_schema FROM pg_class AS p JOIN pg_namespace AS n ON p.relnamespace=n.oid WHERE p.relkind='r'";
        }

        /// <summary>
        /// The columns argument is ignored and every column is selected.
        /// </summary>
        public string SelectAllQuery(SQLItem item, List<string> columns)
        {
            var selectAllQuery = "SELECT * FROM " + DatabaseUtils.AddDoubleQuote(item.Name) + ";";

            return selectAllQuery;
        }

        public bool SupportPaging(SQLItem item)
        {
            return true;
        }

        /// <summary>
        /// Builds a paged SELECT. Columns are double-quoted except "*". The where text is appended
        /// as given. An empty orderBy triggers default ordering on the primary key. Negative limit
        /// or offset values leave that clause out.
        /// </summary>
        public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit, string orderBy, string where, bool allowFiltering, int defaultOrderBy)
        {
            var fields = new List<string>(1) { "*" };

            if (columns != null && columns.Count > 0)
            {
                fields = columns;
            }

            var fieldsWithEsc = string.Join(",", fields.Select(field => field != "*" ? StringUtils.DoubleQuote(field) : field));

            string query = "SELECT " + fieldsWithEsc + " FROM " + DatabaseUtils.AddDoubleQuote(item.Name);

            if (!string.IsNullOrWhiteSpace(where))
            {
                query = query + " WHERE " + where;
            }

            // Only an exact empty string selects default ordering. defaultOrderBy 0 sorts the key
            // ascending, 2 applies no ordering, and any other value sorts descending; e.g. Primary
            // ["id"] with 1 gives ORDER BY "id" DESC. item.Primary must not be null here.
            if (orderBy == "")
            {
                if (item.Primary.Count > 0 && defaultOrderBy != 2)
                {
                    var m = item.Primary.Select(column => {
                        return defaultOrderBy != 0
                        ? StringUtils.DoubleQuote(column) + " DESC"
                        : StringUtils.DoubleQuote(column);
                    });

                    var orderByStr = string.Join(",", m);

                    query = query + " ORDER BY " + orderByStr;
                }
            }
            else
            {
                query = query + " ORDER BY " + orderBy;
            }

            if (limit >= 0)
            {
                query += string.Format(" LIMIT {0}", limit);
            }

            // SQLite needs LIMIT before OFFSET, so an offset with no limit gets LIMIT -1, meaning
            // unbounded. For example, limit -1 with offset 100 gives " LIMIT -1 OFFSET 100", and
            // limit 50 with offset 0 gives " LIMIT 50 OFFSET 0".
            if (offset >= 0)
            {
                if (limit < 0)
                {
                    query += " LIMIT -1";
                }
                query += string.Format(" OFFSET {0}", offset);
            }

            query += ";";

            return new QueryParams(query, QueryType.Data);
        }

        /// <summary>
        /// Checks are reported as read-only. TableChecks reads them through the shared SQLite check
        /// loader, and the check insert and delete queries return empty text.
        /// </summary>
        public SQLCheckSupport CheckSupport => SQLCheckSupport.ReadOnly;

        public List<SQLCheck> TableChecks(ConnectionInterface connection, SQLItem item)
        {
            return SQLCheckQueries.SQLite(connection, item);
        }

        public string AlterTableInsertCheckQuery(SQLItem item, RowInterface row)
        {
            return "";
        }

        public string AlterTableDeleteCheckQuery(SQLItem item, RowInterface row)
        {
            return "";
        }

        public string TableStructureQuery(SQLItem item)
        {
            return "SELECT name AS column_name, TYPE AS data_type, CASE \"notnull\" WHEN 1 THEN 'NO' ELSE 'YES' END AS is_nullable, dflt_value as column_default, name AS foreign_key FROM pragma_table_info(" + DatabaseUtils.AddSingleQuote(item.Name) + ");";
        }

        /// <summary>
        /// Yields one row per indexed column per index on the table. is_unique is 'TRUE' or
        /// 'FALSE', and InsertIndexQuery tests only the first letter of that value.
        /// </summary>
        public string TableIndexQuery(SQLItem item)
        {
            return "SELECT il.name AS index_name, CASE il.\"unique\" WHEN 1 THEN 'TRUE' ELSE 'FALSE' END AS is_unique, ii.name AS 'column_name' FROM sqlite_master AS m, pragma_index_list (m.name) AS il, pragma_index_info (il.name) AS ii WHERE m.name = " + DatabaseUtils.AddSingleQuote(item.Name) + ";";
        }

        /// <summary>
        /// estimmate and allowFiltering have no effect. An empty condition means no WHERE clause,
        /// so every row is counted.
        /// </summary>
        public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering)
        {
            string cond = "";

            if (condition != "")
            {
                cond = " WHERE " + condition;
            }

            string query = "select count(*) from " + DatabaseUtils.AddDoubleQuote(item.Name) + cond + ";";

            return query;
        }

        /// <summary>
        /// Transaction statements are empty strings, so this driver adds no explicit BEGIN,
        /// ROLLBACK or COMMIT.
        /// </summary>
        public string BeginTransaction()
        {
            return "";
        }

        public string RollBackTransaction()
        {
            return "";
        }

        public string CommitTransaction()
        {
            return "";
        }

        /// <summary>
        /// SET takes each changed column's new value, and WHERE locates the row by its original key
        /// values, so an edit to a key column still finds the old row. For example, name edited to
        /// Bob on a row with id 7 gives UPDATE "t" SET "name" = 'Bob' WHERE "id" = '7';
        /// </summary>
        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            List<string> queries = new List<string>();

            List<ColumnInterface> primaryColumns = item.GetPrimaryKeys(row);

            List<string> columnsSets = new List<string>();

            foreach (ColumnInterface column in row.ColumnChanges(item))
            {
                // A constant, such as an SQL expression chosen by the user, is inserted unquoted
                // and takes priority over any edited value.
                var constant = row.Constant(column.Index);

                if (constant != null)
                {
                    columnsSets.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " = " + constant);
                    continue;
                }

                string? value = row.EditedRaw(column.Index);

                if (value != null)
                {
                    // A value flagged as hex after editing is written as a blob literal rather
                    // than quoted text. A null edited value becomes NULL.
                    if (row.LastIsHex(column.Index))
                    {
                        columnsSets.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " = " + BlobLiteral(value));
                    }
                    else
                    {
                        var valueEsc = Escape(value);
                        columnsSets.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " = '" + valueEsc + "'");
                    }
                }
                else
                {
                    columnsSets.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " = NULL");
                }
            }

            string query = "UPDATE " + DatabaseUtils.AddDoubleQuote(item.Name) + " SET ";
            query = query + string.Join(", ", columnsSets) + " WHERE ";

            List<string> conditions = new List<string>();
            foreach (ColumnInterface column in primaryColumns)
            {
                // Raw and IsHex give the value as loaded, not as edited. A null key value is
                // matched with IS NULL, because = NULL would match no row.
                string? value = row.Raw(column.Index);

                if (value == null)
                {
                    conditions.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " IS NULL");
                }
                else if (row.IsHex(column.Index))
                {
                    conditions.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " = " + BlobLiteral(value));
                }
                else
                {
                    var valueEsc = Escape(value);
                    conditions.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " = '" + valueEsc + "'");
                }
            }

            query = query + string.Join(" AND ", conditions) + ";";

            queries.Add(query);

            return queries;
        }

        public List<string> UpdateUserQuery(SQLUser user)
        {
            var queries = new List<string>();

            return queries;
        }

        /// <summary>
        /// Wraps a hex string unchanged, e.g. 0AFF becomes X'0AFF'. The digits are not checked
        /// here.
        /// </summary>
        private static string BlobLiteral(string hex)
        {
            return "X'" + hex + "'";
        }

        /// <summary>
        /// Folds every row into one DELETE. Each row's key test is an AND group in parentheses, and
        /// the groups are joined by OR; e.g. ids 1 and 2 give WHERE ("id" = '1') OR ("id" = '2').
        /// An empty list yields no statement.
        /// </summary>
        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            if (rows.Count == 0)
            {
                return new List<string>();
            }

            var row = rows[0];
            // The key columns are taken from the first row and applied to every row, so all rows
            // must share the same column layout.
            var primaryColumns = item.GetPrimaryKeys(row);

            var rowsSets = new List<string>();

            foreach (RowInterface r in rows)
            {
                List<string> conditions = new List<string>();

                foreach (ColumnInterface column in primaryColumns)
                {
                    string? value = r.Raw(column.Index);

                    if (value == null)
                    {
                        conditions.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " IS NULL");
                    }
                    else if (r.IsHex(column.Index))
                    {
                        conditions.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " = " + BlobLiteral(value));
                    }
                    else
                    {
                        var valueEsc = Escape(value);
                        conditions.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " = '" + valueEsc + "'");
                    }
                }

                string rowSet = "(" + string.Join(" AND ", conditions) + ")";
                rowsSets.Add(rowSet);
            }

            string query = "DELETE FROM " + DatabaseUtils.AddDoubleQuote(item.Name);
            query = query + " WHERE " + string.Join(" OR ", rowsSets) + ";";

            return new List<string>(1) { query };
        }

        /// <summary>
        /// Inserts only the columns the row reports as changed.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            var columns = row.ColumnChanges(item);

            return InsertRowQuery(item, row, columns);
        }

        /// <summary>
        /// Renders each column as an SQL literal, in this order: a constant unquoted, a null value
        /// as NULL, hex as a blob, and anything else as escaped single-quoted text. The result is
        /// passed on as a one-row batch.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns)
        {
            List<string> values = new List<string>();

            foreach (ColumnInterface column in columns)
            {
                var constant = row.Constant(column.Index);

                if (constant != null)
                {
                    values.Add(constant);
                    continue;
                }

                string? value = row.LastRaw(column.Index);

                if (value == null)
                {
                    values.Add("NULL");
                }
                else
                {
                    // An empty string in a bool or numeric column becomes NULL rather than '', so
                    // a blank number cell does not insert an empty string.
                    if (column.IsBool() || column.IsNumeric())
                    {
                        if (value == "")
                        {
                            values.Add("NULL");
                            continue;
                        }
                    }

                    if (row.LastIsHex(column.Index))
                    {
                        values.Add(BlobLiteral(value));
                    }
                    else
                    {
                        var valueEsc = Escape(value);
                        values.Add("'" + valueEsc + "'");
                    }
                }
            }

            return InsertRowsQuery(item, new List<List<string>>(1) { values }, columns, SQLOnDuplicate.ERROR);
        }

        /// <summary>
        /// Takes values already rendered as SQL literals and groups row tuples into INSERT
        /// statements of roughly 256000 bytes each, all with the same column list. An empty values
        /// list yields no statements.
        /// </summary>
        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            var columnsEsc = columns.Select(e => DatabaseUtils.AddDoubleQuote(e.Name)).ToList();

            var rowStrings = values.Select(e => {
                return "(" + string.Join(", ", e) + ")";
            });

            int currentSize = 0;
            var queries = new List<string>();
            var currentRows = new List<string>();

            foreach (var rowStr in rowStrings)
            {
                // The size counts only the row tuple's UTF-8 bytes, not the INSERT header or
                // separators, so a full statement runs slightly past the threshold.
                int rowSize = System.Text.Encoding.UTF8.GetByteCount(rowStr);

                // Kiểm tra nếu thêm dòng mới vào nhóm hiện tại vượt quá kích thước tối đa
                if (currentSize + rowSize > 256000 && currentRows.Count > 0)
                {
                    // Tạo một câu lệnh INSERT cho nhóm dòng hiện tại
                    queries.Add("INSERT INTO " + DatabaseUtils.AddDoubleQuote(item.Name) + " (" + string.Join(", ", columnsEsc) + ") VALUES\n" + string.Join(",\n", currentRows) + ";");

                    // Reset lại nhóm dòng và kích thước
                    currentRows.Clear();
                    currentSize = 0;
                }

                // Thêm dòng vào nhóm hiện tại
                currentRows.Add(rowStr);
                currentSize += rowSize;
            }

            // Tạo câu lệnh INSERT cho nhóm dòng cuối cùng nếu còn dòng
            if (currentRows.Count > 0)
            {
                queries.Add("INSERT INTO " + DatabaseUtils.AddDoubleQuote(item.Name) + " (" + string.Join(", ", columnsEsc) + ") VALUES\n" + string.Join(",\n", currentRows) + ";");
            }

            return queries;
        }

        /// <summary>
        /// SQLite has no TRUNCATE, so every row is removed with DELETE. The statement targets
        /// item.LastName rather than Name.
        /// </summary>
        public List<string> TruncateItemQuery(SQLItem item)
        {
            string query = "DELETE FROM " + DatabaseUtils.AddDoubleQuote(item.LastName) + ";";

            return new List<string>(1) { query };
        }

        /// <summary>
        /// Views are recreated as CREATE VIEW name AS plus LastCreationStatement, which is given a
        /// trailing semicolon if it lacks one. Tables are built column by column from
        /// WillInsertColumns, and that statement text is not used for them.
        /// </summary>
        public List<string> InsertItemQuery(SQLItem item)
        {
            var sql = item.LastCreationStatement?.Trim() ?? "";

            if (sql.Length == 0 || sql.Last() != ';')
            {
                sql = sql + ";";
            }

            if (item.Type == "view")
            {
                var query = "CREATE VIEW " + DatabaseUtils.AddDoubleQuote(item.LastName) + " AS " + sql;

                return new List<string>(1) { query };
            }

            string createQuery = "CREATE TABLE " + DatabaseUtils.AddDoubleQuote(item.LastName) + " (";

            foreach (RowInterface row in item.WillInsertColumns)
            {
                var currentColumnName = row.LastRaw("column_name");
                var currentColumnType = row.LastRaw("data_type");
                var currentColumnNullable = row.LastRaw("is_nullable");
                var currentColumnDefault = row.LastRaw("column_default");
                // Rows missing a name or a type are skipped entirely. NOT NULL is added only when
                // is_nullable is exactly "NO", and a default is always written as a single-quoted
                // literal, e.g. "id" integer NOT NULL DEFAULT '0'.
                if (currentColumnName != null && currentColumnType != null)
                {
                    createQuery = createQuery + DatabaseUtils.AddDoubleQuote(currentColumnName) + " " + currentColumnType;

                    if (currentColumnNullable == "NO")
                    {
                        createQuery = createQuery + " NOT NULL";
                    }

                    if (currentColumnDefault != null)
                    {
                        createQuery = createQuery + " DEFAULT " + DatabaseUtils.AddSingleQuote(currentColumnDefault);
                    }

                    // Appends any check constraint attached to this column row.
                    createQuery = createQuery + SQLCheck.ColumnClause(row);

                    createQuery = createQuery + ",";
                }
            }

            // Removes the comma left after the last column, so the optional PRIMARY KEY clause can
            // add its own leading comma.
            createQuery = createQuery.TrimEnd(new char[] { ',' });

            if (item.LastPrimary != null && item.LastPrimary.Count > 0)
            {
                var primaryKeys = DatabaseUtils.AddDoubleQuoteColumns(item.LastPrimary);
                // AddDoubleQuoteColumns already returns one joined string, so joining a
                // one-element list leaves it unchanged.
                createQuery = createQuery + ", PRIMARY KEY (" + string.Join(", ", new List<string>(1) { primaryKeys }) + ")";
            }

            createQuery = createQuery + ");";

            return new List<string>(1) { createQuery };
        }

        /// <summary>
        /// The keyword comes from item.GetTypeString(), so tables and views use the same code.
        /// CASCADE is appended when the item asks for it, and ifExist does not change the
        /// statement.
        /// </summary>
        public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
        {
            var query = "DROP " + item.GetTypeString() + " " + DatabaseUtils.AddDoubleQuote(item.Name);

            if (item.WillCascade)
            {
                query = query + " CASCADE";
            }

            query += ";";

            return new List<string>(1) { query };
        }

        /// <summary>
        /// Produces a rename only when EditedName is set; otherwise the result is an empty list.
        /// </summary>
        public List<string> RenameItemQuery(SQLItem item)
        {
            if (item.EditedName != null)
            {
                var query = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Name) + " RENAME TO " + DatabaseUtils.AddDoubleQuote(item.EditedName) + ";";

                return new List<string>(1) { query };
            }

            return new List<string>();
        }

        /// <summary>
        /// Drops the recorded primary-key constraint when one is known, then adds the edited key if
        /// it has columns. Called only when the edited key differs from the current one.
        /// </summary>
        private List<string> UpdatePrimaryItemQuery(SQLItem item)
        {
            List<string> alterQuery = new List<string>() ;

            if (item.PrimaryConstraint != null)
            {
                string dropQuery = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Name) + " DROP CONSTRAINT " + DatabaseUtils.AddDoubleQuote(item.PrimaryConstraint) + ";";
                alterQuery.Add(dropQuery);
            }

            if (item.EditedPrimary != null && item.EditedPrimary.Count > 0)
            {
                string primaryKeys = DatabaseUtils.AddDoubleQuoteColumns(item.EditedPrimary);
                var addQuery = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Name) + " ADD PRIMARY KEY (" + string.Join(",", new List<string>(1) { primaryKeys }) + ");";
                alterQuery.Add(addQuery);
            }

            return alterQuery;
        }

        /// <summary>
        /// Emits statements in a fixed order: column drops and renames, new columns, the
        /// primary-key change, index drops or rebuilds, and new indexes. For an existing column
        /// only a delete or a name change produces a statement. A row marked for deletion is only
        /// dropped, even if it was also renamed.
        /// </summary>
        public List<string> AlterItemQuery(SQLItem item)
        {
            List<string> alterQuery = new List<string>();

            foreach (RowInterface row in item.WillUpdateColumns)
            {
                if (row.WillDelete)
                {
                    var queries = AlterColumnDropColumnQuery(item, row);
                    alterQuery.AddRange(queries);
                    continue;
                }

                if (row.IsModified("column_name"))
                {
                    var queries = AlterColumnRenameColumnQuery(item, row);
                    alterQuery.AddRange(queries);
                    continue;
                }
            }

            foreach (RowInterface row in item.WillInsertColumns)
            {
                var query = AlterColumnInsertColumnQuery(item, row);
                if (!string.IsNullOrEmpty(query))
                {
                    alterQuery.Add(query);
                }
            }

            // SequenceEqual is order-sensitive, so changing the key from [a, b] to [b, a] counts
            // as a change. item.Primary must not be null here.
            if (item.EditedPrimary != null
                && !item.EditedPrimary.SequenceEqual(item.Primary))
            {
                var queries = UpdatePrimaryItemQuery(item);
                alterQuery.AddRange(queries);
            }

            // An index row whose only change is its comment produces no statement.
            List<string> skippedKeys = new List<string>() { "comment" };

            foreach (RowInterface row in item.WillUpdateIndices)
            {
                if (row.WillDelete)
                {
                    var queries = DropIndexQuery(item, row);
                    alterQuery.AddRange(queries);
                    continue;
                }

                if (row.IsModifiedExcept(skippedKeys))
                {
                    var queries = UpdateIndexQuery(item, row);
                    alterQuery.AddRange(queries);
                    continue;
                }
            }

            foreach (RowInterface row in item.WillInsertIndices)
            {
                var queries = InsertIndexQuery(item, row);
                alterQuery.AddRange(queries);
            }

            return alterQuery;
        }

        /// <summary>
        /// Reads edited values. A missing name becomes empty and a missing type becomes "unknown".
        /// is_nullable is compared case-insensitively, unlike InsertItemQuery, and an empty default
        /// is left out.
        /// </summary>
        private string AlterColumnInsertColumnQuery(SQLItem item, RowInterface row)
        {
            var columnName = row.EditedRaw("column_name") ?? "";
            var columnType = row.EditedRaw("data_type") ?? "unknown";
            var columnDefault = row.EditedRaw("column_default");

            string query = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Name) + " ADD COLUMN " + DatabaseUtils.AddDoubleQuote(columnName) + " " + columnType;

            var columnNullable = row.EditedRaw("is_nullable");
            if (columnNullable != null && columnNullable.ToUpper() == "NO")
            {
                query = query + " NOT NULL";
            }

            if (columnDefault != null && columnDefault != "")
            {
                query = query + " DEFAULT " + DatabaseUtils.AddSingleQuote(columnDefault);
            }

            // A null AfterColumn leaves the position unspecified, an empty one appends FIRST, and
            // a column name appends AFTER that column.
            string? afterColumn = row.AfterColumn;

            if (afterColumn != null)
            {
                if (string.IsNullOrEmpty(afterColumn))
                {
                    query += " FIRST";
                }
                else
                {
                    query += " AFTER " + DatabaseUtils.AddDoubleQuote(afterColumn);
                }
            }

            query += ";";

            return query;
        }

        /// <summary>
        /// Uses the name as loaded, since a row marked for deletion may also carry an edited name.
        /// </summary>
        private List<string> AlterColumnDropColumnQuery(SQLItem item, RowInterface row)
        {
            var columnName = row.Raw("column_name") ?? "";
            var query = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Name) + " DROP COLUMN " + DatabaseUtils.AddDoubleQuote(columnName) + ";";
            return new List<string>(1) { query };
        }

        /// <summary>
        /// Renames from the loaded name to the edited name; AlterItemQuery calls this only when
        /// column_name is modified.
        /// </summary>
        private List<string> AlterColumnRenameColumnQuery(SQLItem item, RowInterface row)
        {
            var columnName = row.Raw("column_name") ?? "";
            var newColumnName = row.EditedRaw("column_name") ?? "";
            var query = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Name) + " RENAME COLUMN " + DatabaseUtils.AddDoubleQuote(columnName) + " TO " + DatabaseUtils.AddDoubleQuote(newColumnName) + ";";
            return new List<string>(1) { query };
        }

        /// <summary>
        /// Drops the view, then adds the edited creation statement with a semicolon ensured.
        /// Without an edited statement only the drop is returned.
        /// </summary>
        public List<string> AlterTableUpdateViewQuery(SQLItem item)
        {
            var query = new List<string>(1);
            query.Add("DROP VIEW " + StringUtils.DoubleQuote(item.Name) + ";");

            if (item.EditedCreationStatement != null)
            {
                query.Add(item.EditedCreationStatement.SemicolonIfNeeded());
            }

            return query;
        }

        /// <summary>
        /// Drops with IF EXISTS using the uppercased item type, then adds LastCreationStatement as
        /// stored.
        /// </summary>
        public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
        {
            var alterQuery = new List<string>(2);
            var dropQuery = "DROP " + item.Type.ToUpper() + " IF EXISTS " + DatabaseUtils.AddDoubleQuote(item.Name) + ";";
            alterQuery.Add(dropQuery);

            alterQuery.Add(item.LastCreationStatement);

            return alterQuery;
        }

        /// <summary>
        /// Uses the index name as loaded, so an index renamed in the editor is dropped under its
        /// old name. The item argument does not change the statement.
        /// </summary>
        private List<string> DropIndexQuery(SQLItem item, RowInterface row)
        {
            var indexName = row.Raw("index_name") ?? "";
            string query = "DROP INDEX " + DatabaseUtils.AddDoubleQuote(indexName) + ";";

            return new List<string>(1) { query };
        }

        /// <summary>
        /// Builds the replacement first and returns nothing if it cannot be built, so an index is
        /// never dropped without a CREATE following. Drop comes before create because both may use
        /// the same name.
        /// </summary>
        private List<string> UpdateIndexQuery(SQLItem item, RowInterface row)
        {
            List<string> insertQuery = InsertIndexQuery(item, row);
            if (insertQuery.Count == 0)
            {
                return new List<string>();
            }

            List<string> updateQuery = DropIndexQuery(item, row);
            updateQuery.AddRange(insertQuery);

            return updateQuery;
        }

        /// <summary>
        /// Returns nothing when is_unique is null. column_name may list several columns separated
        /// by commas, which are trimmed. A missing index name defaults to table_columns_idx, e.g.
        /// table users with "a, b" gives users_a_b_idx.
        /// </summary>
        private List<string> InsertIndexQuery(SQLItem item, RowInterface row)
        {
            var columnName = row.LastRaw("column_name") ?? "";
            var unique = row.LastRaw("is_unique");

            if (unique == null)
            {
                return new List<string>();
            }

            List<string> columns = DatabaseUtils.Trim(columnName.Split(',').ToList());

            var indexName = row.LastRaw("index_name");
            if (indexName == null || indexName == "")
            {
                indexName = item.Name + "_" + string.Join("_", columns) + "_idx";
            }

            // Any value starting with t or T, such as TRUE or true, gives UNIQUE INDEX. Anything
            // else, including an empty string, gives a plain INDEX.
            var uniqueStr = unique.ToLower().FirstOrDefault() == 't' ? "UNIQUE INDEX" : "INDEX";

            var indexColumns = string.Join(",", new List<string>(1) { DatabaseUtils.AddDoubleQuoteColumns(columns) });

            string query = "CREATE " + uniqueStr + " " + DatabaseUtils.AddDoubleQuote(indexName) + " ON " + DatabaseUtils.AddDoubleQuote(item.Name) + " (" + indexColumns + ");";

            return new List<string>(1) { query };
        }

        /// <summary>
        /// Capability flags read by callers: no schemas, functions or sequences, but indexes and
        /// table columns are supported.
        /// </summary>
        public bool HasSchema => false;
        public bool HasFunction => false;
        public bool HasSequences => false;
        public bool HasIndex => true;
        public bool HasTableColumn => true;
        public bool CanFilterProcessesInDatabase => false;

        /// <summary>
        /// Offers a single encoding choice labelled Default, and both ChangeEncoding and
        /// CurrentEncoding return empty text.
        /// </summary>
        public List<Dictionary<string, string>> SupportedEncodings()
        {
            return new List<Dictionary<string, string>>()
            {
                new Dictionary<string, string>()  {
                    { "", "Default" }
                }
            };
        }

        public string ChangeEncoding(string encoding)
        {
            return "";
        }

        public string CurrentEncoding()
        {
            return "";
        }

        public bool CanKillQuery => false;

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

        public string TableForeignKeyQuery(SQLItem item)
        {
            return "SELECT id as constraint_name,\"table\" AS parent_name,\"to\" AS parent_column,\"from\" AS child_column,on_update,on_delete FROM pragma_foreign_key_list(" + DatabaseUtils.AddSingleQuote(item.Name) + ");";
        }

        /// <summary>
        /// Replaces item.ForeignKeys with a freshly built list, which may be empty. Without a
        /// connection the item is left untouched.
        /// </summary>
        public void LoadTableForeignKey(SQLItem item)
        {
            if (_connection == null)
            {
                return;
            }

            List<SQLForeignKey> foreignKeys = new List<SQLForeignKey>();

            var query = TableForeignKeyQuery(item);

            var result = _connection.Execute(new QueryParams(query, QueryType.Data));

            // The row processing here is keyed on constraint_name, and the loop below splits
            // parent and child columns on commas, so a multi-column key is read from one row with
            // comma-separated names.
            var rows = DatabaseHelper.PreprocesRows(result.Rows, 
                new List<string>() { "parent_column", "child_column" }, 
                new List<string>() { "constraint_name" }
            );

            foreach (var row in rows)
            {
                // Rows missing the parent table or either column list are skipped rather than
                // producing a partial key.
                if (row.Raw("parent_name") == null || row.Raw("parent_column") == null || row.Raw("child_column") == null)
                {
                    continue;
                }

                var parentName = DatabaseUtils.RemoveQuoteAndEscape(row.Raw("parent_name") ?? "");
                var parentColumns = row.Raw("parent_column")?.Split(',')?.ToList() ?? new List<string>();
                var childColumns = row.Raw("child_column")?.Split(',')?.ToList() ?? new List<string>();

                var constraintName = row.Raw("constraint_name") ?? "";
                var onUpdateRule = row.Raw("on_update") ?? "";
                var onDeleteRule = row.Raw("on_delete") ?? "";

                // Parent and child both take item.Schema, and the update and delete rules are
                // uppercased, e.g. cascade becomes CASCADE.
                var fk = new SQLForeignKey(
                       constraintName,
                       item.Schema, parentName, parentColumns,
                       item.Schema, item.Name, childColumns,
                       onUpdateRule.ToUpper(), onDeleteRule.ToUpper()
                       );

                foreignKeys.Add(fk);
            }

            item.ForeignKeys = foreignKeys;
        }

        /// <summary>
        /// CachedStructure is replaced only when the query returns rows, so an empty or failed
        /// result keeps the previous cache.
        /// </summary>
        public void LoadTableStructure(SQLItem item)
        {
            if (_connection != null)
            {
                var structureQuery = TableStructureQuery(item);

                var structureRs = _connection.Execute(new QueryParams(structureQuery, QueryType.Data));

                if (structureRs.Rows != null && structureRs.Rows.Count > 0)
                {
                    item.CachedStructure = structureRs.Rows;
                }
            }
        }

        public bool CanIgnoreForeignKeyOnDelete => false;

        public bool CanCascadeOnDelete => false;

        public bool CanRestartIdentityOnTruncate => false;

        public bool CanCascadeOnTruncate => false;

        public bool ShouldDisableForeignKeyCheck => false;

        public bool CanCreateTable => true;

        public bool CanCreateView => true;

        public bool CanCreateMaterializedView => false;

        public bool CanCreateFunction => false;

        public bool HasUserManagement => false;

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

        public bool SupportBackupAndRestore => false;

        /// <summary>
        /// Matches the FIRST and AFTER clauses AlterColumnInsertColumnQuery can emit.
        /// </summary>
        public bool AllowAlterColumnPosition => true;

        public List<string> AlterTableDeleteContraint(SQLForeignKey key)
        {
            return new List<string>();
        }

        public List<string> AlterTableInsertConstraint(SQLForeignKey key)
        {
            return new List<string>();
        }

        public bool SupportSQLExportOptions => true;

        public List<string> TableVirtualColumns(SQLItem item)
        {
            return new List<string>();
        }

        public bool SupportLimitQueryRowsReturned => true;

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

        public bool AllowCommentOnTable => false;

        /// <summary>
        /// Runs the loaders in this order and ignores LoadPrimary's response. MetaLoaded is set
        /// even when there is no connection or a load fails, so callers will not retry on that flag
        /// alone.
        /// </summary>
        public void LoadItemMetaData(SQLItem item)
        {
            LoadPrimary(item);
            LoadTableForeignKey(item);
            LoadTableStructure(item);

            item.MetaLoaded = true;
        }

        public bool HasTrigger => false;

        public List<string> TableTriggerQuery(SQLItem item)
        {
            return new List<string>();
        }

        public List<string> AlterTableInsertTrigger(SQLItem item, RowInterface row)
        {
            return new List<string>();
        }

        public List<string> AlterTableUpdateTrigger(SQLItem item, RowInterface row)
        {
            return new List<string>();
        }

        public bool HasCrossDatabaseForeignKey => false;

        public bool HasLazyLoadItems => false;
    }
}
