/*
 * Connects to a ClickHouse server over HTTP or HTTPS and turns table, row and column operations
 * into ClickHouse SQL text. Connect builds a base URL and stores the credentials. Open then wraps
 * a new client in the single shared connection, reads the server version and confirms the link
 * with a "SELECT 1" round trip. Methods that run queries go through AvailableConnection, which
 * yields nothing while the connection is busy or absent, so they fall back to "Connection is
 * closed" responses or empty lists; most other methods only return statements for callers to
 * execute. Databases double as schemas: LoadSchemas returns the database itself, and each item's
 * Schema is used as the database name in system table filters and qualified names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Drivers.HTTPClickHouse
{
    /// <summary>
    /// Implements both the general driver contract and the check-constraint contract. The instance
    /// keeps one connection, the credentials needed to rebuild it, and the last version and error
    /// text, so its calls depend on earlier ones.
    /// </summary>
    class HTTPCHDatabase : DatabaseInterface, CheckInterface
    {
        private nint db = 0;
        /// <summary>
        /// Holds the message from the most recent Open, either the "SELECT 1" result message or the
        /// version query message; LastError returns it only once a connection object exists.
        /// </summary>
        private string _LastError = "";
        /// <summary>
        /// Null until the first Open; each Open, including those made by UseDatabase, replaces it
        /// with a fresh connection bound to the requested database.
        /// </summary>
        private ConnectionInterface _connection;
        /// <summary>
        /// The scheme-prefixed "host:port" text, kept with the user and password so Open can build
        /// new clients later without the original ConnectionParams.
        /// </summary>
        private string _url = "";
        private string _user = "";
        private string _pass = "";
        /// <summary>
        /// Set by Connect from the host text; SSLCipher reports "HTTPS" only while it is true.
        /// </summary>
        private bool IsUsingHTTPS = false;
        /// <summary>
        /// Written on every Open from LoadVersion and returned unchanged by ServerInfo; it falls
        /// back to the bare text "ClickHouse" when the version query yields no single value.
        /// </summary>
        public string Version { get; set; } = "";
        /// <summary>
        /// Only stored by ChangeEncoding and read back by CurrentEncoding; no query in this class
        /// sends it to the server.
        /// </summary>
        private string Encoding = "";
        public bool EnableFunctionSection { get; set; } = false;
        public bool EnableSequenceSection { get; set; } = false;

        /// <summary>
        /// Builds the URL from host and port, records the scheme and credentials, then delegates to
        /// Open for the database in the params; the return value is Open's connection status.
        /// </summary>
        public bool Connect(ConnectionParams p)
        {
            var url = p.Host + ":" + p.Port;
            IsUsingHTTPS = url.StartsWith("https");
            var hostScheme = url;
            if (!IsUsingHTTPS && !hostScheme.StartsWith("http://"))
            {
                hostScheme = "http://" + hostScheme;
            }

            var host = hostScheme;
            var user = p.User;
            var pass = p.Pass;

            _url = host;
            _user = user;
            _pass = pass;

            // Open reads the stored fields rather than p, which is what lets UseDatabase call it
            // later with only a database name.
            return Open(p.Db);
        }

        /// <summary>
        /// Replaces the shared connection with a new one for the given database, then probes it.
        /// The result is the connection's own status after the probes, and _LastError receives the
        /// message that explains it.
        /// </summary>
        bool Open(string database)
        {
            var conn = new HTTPCHConnection(new HTTPClickHouseClient(_url, _user, _pass, database));
            // Must be assigned before LoadVersion, because LoadVersion reaches the server through
            // AvailableConnection, which reads this field. If the two lines were swapped, the
            // version query would run on the previous connection, or on none before the first
            // Open.
            _connection = conn;

            // The version query's message is kept aside so it can become the error text when the
            // status check below fails.
            Version = LoadVersion(out string message);
            // When the connection reports a good status, a "SELECT 1" round trip sets IsError from
            // a nonzero result status and replaces the message; otherwise the version query's
            // message is recorded instead.
            if (conn.Status())
            {
                var res = conn.Execute(new QueryParams("SELECT 1;"));
                conn.IsError = res.Status != 0;
                conn.Message = res.Message;
            }
            else
            {
                conn.Message = message;
            }

            // Copies the final message so LastError and UseDatabase can report it after this
            // method returns.
            _LastError = conn.Message;
            return conn.Status();
        }

        public void Close()
        {
        }

        public bool Ping()
        {
            // Returns false when no connection exists, when the only connection is busy, and when
            // "SELECT 1" comes back with no result object or a nonzero status.
            var conn = AvailableConnection();
            if(conn != null)
            {
                var res = conn.Execute(new QueryParams("SELECT 1;"));
                if (res != null)
                {
                    return res.Status == 0;
                }
            }
            return false;
        }

        public string LastError()
        {
            // Before any Open has run there is no connection and this fixed text is returned;
            // afterwards the stored message is returned, which may be empty after a successful
            // probe.
            if (_connection == null)
            {
                return $"Can't connect to database";
            }
            return _LastError;
        }

        public SQL.Interfaces.ConnectionInterface Connection()
        {
            return _connection;
        }

        public SQL.Interfaces.ConnectionInterface AvailableConnection()
        {
            // There is only one connection, and while it reports IsBusy every caller gets null.
            // Methods such as UseDatabase or CreateDatabase therefore answer "Connection is
            // closed" even though the connection exists.
            if (_connection != null && !_connection.IsBusy)
            {
                return _connection;
            }
            return null;
        }

        public List<string> DataTypes()
        {
            // A new list is built on each call, so a caller may change its copy without affecting
            // later calls. DefaultDataType returns "text", which is not among these names.
            return new List<string>()
            {
                "UInt8",
                "UInt16",
                "UInt32",
                "UInt64",
                "UInt128",
                "UInt256",
                "Int8",
                "Int16",
                "Int32",
                "Int64",
                "Int128",
                "Int256",
                "Float32",
                "Float64",
                "Single",
                "Double",
                "Date",
                "DateTime",
                "DateTime64",
                "String",
            };
        }

        public List<object> Operators()
        {
            // The null entries sit between groups: comparisons, IN forms, null tests, BETWEEN
            // forms, contains forms, then prefix and suffix.
            return new List<object>()
            {
                "=",
                "<>",
                "<",
                ">",
                "<=",
                ">=",
                null,
                "IN",
                "NOT IN",
                null,
                "IS NULL",
                "IS NOT NULL",
                null,
                "BETWEEN",
                "NOT BETWEEN",
                null,
                "Contains",
                "Not contains",
                null,
                "Has prefix",
                "Has suffix",
            };
        }

        public string SSLCipher()
        {
            // Reports the scheme label "HTTPS" rather than a cipher name; a plain HTTP connection
            // yields null.
            if (IsUsingHTTPS)
            {
               return "HTTPS";
            }

            return null;
        }

        public string ServerInfo()
        {
            return Version;
        }

        public SQLDriver Driver()
        {
            return SQLDriver.ClickHouse;
        }

        public string DefaultDataType()
        {
            return "text";
        }

        public string EscapeChar()
        {
            // The double quote character, matching the identifier quoting used by the statement
            // builders below.
            return "\"";
        }

        public string Escape(string value)
        {
            // Without a connection the value is returned as given, so statements built before
            // Connect carry the text unescaped.
            return Connection()?.Escape(value) ?? value;
        }

        public string AddQuote(string value)
        {
            var conn = Connection();
            if (conn != null)
            {
                var escaped = conn.Escape(value);
                return $"[{escaped}]";
            }
            return $"[{value}]";
        }

        /// <summary>
        /// Lists each entry of system.tables in the given database through the connection passed
        /// in, not the shared one, and maps each engine name to an item type. The result is sorted
        /// by table name.
        /// </summary>
        public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            var items = new List<SQLItem>();

            var tableQuery = TableListingQuery(databaseName);
            var rTables = conn.Execute(new QueryParams(tableQuery));
            foreach (var row in rTables.Rows)
            {
                // Absent columns become empty strings, so an item can still be created with an
                // empty name or schema rather than being skipped.
                var tableName = row.Raw("table_name") ?? "";
                var schema = row.Raw("table_database") ?? "";
                var type = row.Raw("table_type") ?? "";

                // Engine names compare case-insensitively: "View" becomes a view,
                // "MaterializedView" a materialized view, and every other engine, such as
                // MergeTree or Log, a plain table.
                if (type != null && type.ToLower() == "view")
                {
                    items.Add(new SQLItem("", schema, tableName, "view", this));
                }
                else if (type != null && type.ToLower() == "materializedview")
                {
                    items.Add(new SQLItem("", schema, tableName, "materializedview", this));
                }
                else
                {
                    items.Add(new SQLItem("", schema, tableName, "table", this));
                }
            }

            // Sorting is by Name alone, so views and tables share one alphabetical order.
            return items.OrderBy(o => o.Name).ToList();
        }

        public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            var items = new List<SQLItemSection>();

            // Views and materialized views go into the same single "Tables" section, because
            // LoadTables returns all three kinds together.
            var tableSection = new SQLItemSection("Tables");
            tableSection.Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem);
            items.Add(tableSection);
            return items;
        }

        public SQLResponse UseDatabase(string database)
        {
            // Switching databases rebuilds the connection through Open with the stored URL and
            // credentials. The current connection must be free first, and the response carries
            // Open's status and message.
            if (AvailableConnection() != null)
            {
                return new SQLResponse(Open(database), _LastError);
            }

            return new SQLResponse(false, "Connection is closed");
        }

        public SQLResponse CreateDatabase(string database, string encoding, string collation)
        {
            var conn = AvailableConnection();
            if (conn != null)
            {
                // The name passes through DatabaseUtils.AddDoubleQuote; a zero result status
                // counts as success, and the server message is passed on either way.
                var createQuery = "CREATE DATABASE " + DatabaseUtils.AddDoubleQuote(database) + ";";
                var res = conn.Execute(new QueryParams(createQuery));
                return new SQLResponse(res.Status == 0, res.Message);
            }

            return new SQLResponse(false, "Connection is closed");
        }

        public SQLResponse DropDatabase(string database)
        {
            var conn = AvailableConnection();
            if (conn != null)
            {
                var createQuery = "DROP DATABASE " + DatabaseUtils.AddDoubleQuote(database) + ";";
                var res = conn.Execute(new QueryParams(createQuery));
                return new SQLResponse(res.Status == 0, res.Message);
            }

            return new SQLResponse(false, "Connection is closed");
        }

        public SQLResponse CreateSchema(string schema)
        {
            var conn = AvailableConnection();
            if (conn != null)
            {
                var createQuery = "CREATE SCHEMA " + DatabaseUtils.AddDoubleQuote(schema) + ";";
                var res = conn.Execute(new QueryParams(createQuery));
                return new SQLResponse(res.Status == 0, res.Message);
            }

            return new SQLResponse(false, "Connection is closed");
        }

        /// <summary>
        /// Reads the table's sorting key from system.tables, using item.Schema as the database, and
        /// stores it as item.Primary. The response reports the query status even when no row
        /// matched.
        /// </summary>
        public SQLResponse LoadPrimary(SQLItem item)
        {
            var conn = AvailableConnection();
            if (conn != null)
            {
                var schema = item.Schema;
                var query = "SELECT sorting_key FROM system.tables WHERE database = " + StringUtils.SingleQuote(schema)
                    + " AND name = " + StringUtils.SingleQuote(item.Name) + ";";
                var result = conn.Execute(new QueryParams(query));

                var row = result.Rows.FirstOrDefault();
                if (row != null)
                {
                    var sortingKey = row.Raw(0);
                    // A null or blank sorting key leaves item.Primary as it was.
                    if (sortingKey != null && (sortingKey != null && !string.IsNullOrWhiteSpace(sortingKey)))
                    {
                        // The key text is split on exactly ", ", so "id, ts" gives ["id", "ts"],
                        // and "toDate(ts), id" gives "toDate(ts)" as one entry.
                        item.Primary = sortingKey.Split(new string[]{ ", " }, StringSplitOptions.None).ToList() ?? new List<string>();
                    }
                }
                return new SQLResponse(result.Status == 0, result.Message);
            }

            return new SQLResponse(false, "Connection is closed");
        }

        void LoadVirtualColumns(SQLItem item)
        {
            // Runs TableStructureQuery and caches the returned rows on the item; if the connection
            // is busy, nothing is cached and the item keeps whatever structure it had.
            var conn = AvailableConnection();
            if (conn != null)
            {
                var query = this.TableStructureQuery(item);
                var result = conn.Execute(new QueryParams(query));
                item.CachedStructure = result.Rows;
            }
        }

        public string TableCreationQuery(SQLItem item)
        {
            // Tables get SHOW CREATE TABLE, which returns the full DDL. Both view kinds fetch only
            // the stored SELECT body from as_select, aliased to statement, and other item types
            // get an empty query.
            switch (item.Type)
            {
                case "table":
                {
                    return "SHOW CREATE TABLE " + NameForQuery(item);
                }

                case "view":
                case "materializedview":
                {
                    var query = "SELECT as_select as statement FROM system.tables WHERE database=" + StringUtils.SingleQuote(item.Schema)
                        + " AND name=" + StringUtils.SingleQuote(item.Name) + ";";
                    return query;
                }

                default: return "";
            }
        }

        public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, bool dumpCompatible, bool includeSequencesAndDefineTypes = true)
        {
            if (res.Rows.Count > 0 &&
                res.Rows[0] is {} row)
            {
                // Reads the "create_statement" column if present, else the first column, so both
                // the SHOW CREATE TABLE row and the as_select row are handled. The text is then
                // written back into the first row under "Create Table" and returned as a
                // one-element list.
                var stmt = row.Raw("create_statement") ?? row.Raw(0) ?? "";
                // Joining a one-element array returns that element unchanged, so stm equals stmt.
                var stm = String.Join("\n", new string[]{stmt});
                res.Rows[0].Set(stm, "Create Table");
                return new List<string>() {stm};
            }

            // An empty result gives an empty list and leaves the rows untouched.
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

        public List<string> RestoreDatabaseCommand(ConnectionParams p, string? user, string? password, string? host, string? port, bool useSocket, string socket, string? database, List<string> options, string? filePath, string? version, bool gzip)
        {
            return new List<string>();
        }

        public List<string> BackupDatabaseCommand(ConnectionParams p, string? user, string? password, string? host, string? port, bool useSocket, string? socket, string? database, List<string> options, string? filePath, string? version, bool gzip)
        {
            return new List<string>();
        }

        /// <summary>
        /// Builds the display version label. The message receives the query's message, or stays
        /// empty when no free connection exists.
        /// </summary>
        string LoadVersion(out string message)
        {
            message = "";
            var conn = AvailableConnection();
            if (conn != null)
            {
                var result = conn.Execute(new QueryParams("SELECT version();"));
                message = result.Message;
                // Only a single-row answer is used; zero or several rows, or a null first value,
                // give the bare "ClickHouse".
                if (result.Rows.Count == 1)
                {
                    var val = result.Rows[0]?.Raw(0);
                    if (val != null)
                    {
                        // A value longer than 25 characters is cut to its first 25 with no prefix.
                        // A shorter one gets "ClickHouse " in front, so a 10-character value
                        // yields a 21-character label.
                        if (val.Length > 25)
                        {
                            return val.Substring(0, 25);
                        }
                        else
                        {
                            return "ClickHouse " + val;
                        }
                    }
                }
            }

            return "ClickHouse";
        }

        public List<SQLDatabase> LoadDatabases()
        {
            // Each row's first column is taken as a database name, and rows with a null name are
            // dropped; a busy connection yields an empty list instead of an error.
            var sql = "SHOW DATABASES;";

            var databases = new List<SQLDatabase>();

            var conn = AvailableConnection();
            if (conn != null)
            {
                var result = conn.Execute(new QueryParams(sql));
                foreach (var row in result.Rows)
                {
                    var name = row.Raw(0);
                    if (name != null)
                    {
                        var db = new SQLDatabase(name);
                        databases.Add(db);
                    }
                }
            }

            return databases;
        }

        public List<string> LoadSchemas(string database, bool includeSystemSchema)
        {
            // The database is returned as its only schema, which is why item.Schema holds a
            // database name throughout this class.
            return new List<string>() { database };
        }

        string TableListingQuery(string database)
        {
            // The column aliases match what LoadTables reads: database becomes table_database,
            // name becomes table_name and engine becomes table_type.
            return "SELECT uuid as oid, database as table_database,name as table_name,engine as table_type FROM system.tables WHERE database=" + StringUtils.SingleQuote(database) + ";";
        }

        string FunctionListingQuery(string schema, bool lazyLoadItem)
        {
            var initQuery = "SELECT o.type, s.name AS function_schema,o.name AS function_name,CASE WHEN o.type='P'THEN'PROCEDURE'ELSE'FUNCTION'END AS function_type FROM sys.objects o INNER JOIN sys.schemas s ON o.schema_id=s.schema_id WHERE ";
            if (lazyLoadItem)
            {
                var query = initQuery + "(o.type='P' OR o.type='S' OR o.type='FN') AND s.name=" + StringUtils.SingleQuote(schema) + ";";
                return query;
            }
            else
            {
                var query = initQuery + "o.type='P' OR o.type='S' OR o.type='FN';";
                return query;
            }
        }

        public string SelectAllQuery(SQLItem item, List<string> columns)
        {
            var query = "SELECT * FROM " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + ";";
            return query;
        }
        
        public bool SupportPaging(SQLItem item)
        {
            // Always true, so any item can be paged through SelectQuery's LIMIT and OFFSET.
            return true;
        }
        
        /// <summary>
        /// Builds a paged SELECT by appending optional clauses in the fixed order WHERE, ORDER BY,
        /// LIMIT, OFFSET. With columns a and b, where "a &gt; 1", orderBy "a", limit 100 and offset
        /// 200, it yields SELECT "a","b" FROM db.t WHERE a &gt; 1 ORDER BY a LIMIT 100 OFFSET 200;
        /// with the table quoting omitted.
        /// </summary>
        public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit, string orderBy, string where, bool allowFiltering, int defaultOrderBy)
        {
            var fields = new List<string> { "*" };
            if (columns != null && columns.Count > 0)
            {
                fields = columns;
            }
            // Named columns are double-quoted, but "*" is kept bare so the default select list
            // stays valid; a null or empty column list falls back to "*".
            string fieldString = String.Join(",", fields.Select(field => field != "*" ? StringUtils.DoubleQuote(field) : field));

            string query = $"SELECT {fieldString} FROM {DatabaseUtils.AddDoubleQuote(item.Schema)}.{DatabaseUtils.AddDoubleQuote(item.Name)}";
            if (!string.IsNullOrWhiteSpace(where))
            {
                // The filter and ordering text are inserted verbatim, so they must already be
                // valid ClickHouse expressions.
                query = query + $" WHERE {where}";
            }

            if (orderBy != "")
            {
                query = query + $" ORDER BY {orderBy}";
            }

            // A negative limit or offset drops that clause entirely, while zero keeps it, so limit
            // 0 returns no rows and offset 0 still adds "OFFSET 0".
            if (limit >= 0)
            {
                query = query + $" LIMIT {limit}";
            }

            if (offset >= 0)
            {
                query = query + $" OFFSET {offset}";
            }
            query = query + ";";

            return new QueryParams(query);
        }

        public SQLCheckSupport CheckSupport
        {
            // Check constraints are reported as editable. Loading them and building their
            // statements is handed to SQLCheckQueries and SQLCheck.
            get{ return SQLCheckSupport.Editable; }
        }

        public List<SQLCheck> TableChecks(ConnectionInterface connection, SQLItem item)
        {
            return SQLCheckQueries.ClickHouse(connection, item);
        }

        public string AlterTableInsertCheckQuery(SQLItem item, RowInterface row)
        {
            return SQLCheckQueries.ClickHouseInsert(row, item, this.NameForQuery(item));
        }

        public string AlterTableDeleteCheckQuery(SQLItem item, RowInterface row)
        {
            // The drop text comes from SQLCheck, using the CONSTRAINT keyword and this class's
            // double-quoting helper for names.
            return SQLCheck.DropQuery(row, this.NameForQuery(item), DatabaseUtils.AddDoubleQuote, "CONSTRAINT");
        }

        public string TableStructureQuery(SQLItem item)
        {
            if(item.Type == "table")
            {
                // The aliases ordinal_position, column_name, data_type and comment are the same
                // keys AlterItemQuery and InsertItemQuery read from structure rows. Only plain
                // tables get a query; views and other kinds get an empty string.
                return "SELECT position as ordinal_position, name as column_name, type as data_type, comment FROM system.columns WHERE database=" + StringUtils.SingleQuote(item.Schema) + " AND table=" + StringUtils.SingleQuote(item.Name) + ";";
            }
            return "";
        }

        public string TableIndexQuery(SQLItem item)
        {
            var query = @"SELECT i.name AS index_name, i.type_desc AS index_algorithm, CASE i.is_unique WHEN 1 THEN 'TRUE' ELSE 'FALSE' END AS is_unique, ac.Name AS column_name FROM sys.tables AS t INNER JOIN sys.indexes AS i ON t.object_id = i.object_id INNER JOIN sys.index_columns AS ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id INNER JOIN sys.all_columns AS ac ON ic.object_id = ac.object_id AND ic.column_id = ac.column_id WHERE t.name = " +
            DatabaseUtils.AddSingleQuote(item.Name) + " AND SCHEMA_NAME(t.schema_id) = " + DatabaseUtils.AddSingleQuote(item.Schema) + ";";
            return query;
        }

        public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering)
        {
            // With an estimate requested and no condition, the count is the sum of rows over
            // active parts in system.parts, read from part metadata instead of the table. Any
            // condition forces the exact count() below.
            if (estimmate && string.IsNullOrWhiteSpace(condition))
            {
                return "SELECT sum(rows) FROM system.parts WHERE active = 1 AND database = "
                    + StringUtils.SingleQuote(item.Schema) + " AND table = " + StringUtils.SingleQuote(item.Name);
            }

            var whereCndition = "";
            // Only an empty condition omits WHERE, so "x > 5" gives select count() from db.t WHERE
            // x > 5; with the quoting omitted.
            if (condition != "")
            {
                whereCndition = " WHERE " + condition;
            }

            var query = "select count() from " + StringUtils.DoubleQuote(item.Schema) + "." + StringUtils.DoubleQuote(item.Name)
                + whereCndition + ";";
            return query;
        }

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
        /// Emits one ClickHouse mutation, ALTER TABLE ... UPDATE, covering all changed columns. The
        /// row is located by its primary key values as they were before editing.
        /// </summary>
        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            var queries = new List<string>();

            var primaryFields = item.GetPrimaryKeys(row);

            // update
            var updateFields = new List<string>();

            foreach (var field in row.ColumnChanges(item))
            {
                // A constant is inserted verbatim as an SQL expression and skips the value
                // handling below.
                var c = row.Constant(field.Index);
                if (c != null)
                {
                    updateFields.Add(StringUtils.DoubleQuote(field.Name) + " = " + c);
                    continue;
                }
                // A null edited value writes NULL; otherwise the column type decides the quoting.
                var r = row.EditedRaw(field.Index);
                if (r != null)
                {
                    var possibleStringFields = new List<DataType>()
                                    {
                                        DataType.CH_Array,
                                        DataType.CH_Tuple,
                                    };
                    // Numeric columns holding a numeric literal go in unquoted, and Array or Tuple
                    // columns go in unquoted as their text stands; everything else is
                    // single-quoted. So an Int32 edit "42" gives = 42, while "42a" on the same
                    // column gives = '42a'.
                    if ((field.IsNumeric() && DatabaseUtils.IsNumericLiteral(r)) ||
                        possibleStringFields.Contains(field.Type))
                    {
                        updateFields.Add($"{StringUtils.DoubleQuote(field.Name)} = {r}");
                    }
                    else
                    {
                        updateFields.Add($"{StringUtils.DoubleQuote(field.Name)} = {StringUtils.SingleQuote(r)}");
                    }
                }
                else
                {
                    updateFields.Add(StringUtils.DoubleQuote(field.Name) + " = NULL");
                }
            }

            var updateString = "ALTER TABLE " + NameForQuery(item) + " UPDATE ";
            updateString += string.Join(", ", updateFields) + " WHERE ";

            var whereFieldStrings = new List<string>();
            // Key values come from Raw, the unedited values, so an edit to a key column still
            // matches the stored row. A null key becomes IS NULL, because = NULL would match
            // nothing.
            foreach (var pkey in primaryFields)
            {
                var v = row.Raw(pkey.Index);
                if (v == null)
                {
                    whereFieldStrings.Add(DatabaseUtils.AddDoubleQuote(pkey.Name) + " IS NULL");
                }
                else
                {
                    var possibleStringFields = new List<DataType>()
                                    {
                                        DataType.CH_Array,
                                        DataType.CH_Tuple,
                                    };
                    // Numeric keys are inserted without the literal check used for SET values, and
                    // Array or Tuple keys are likewise left unquoted.
                    if (pkey.IsNumeric() || possibleStringFields.Contains(pkey.Type))
                    {
                        whereFieldStrings.Add($"{StringUtils.DoubleQuote(pkey.Name)} = {v}");
                    }
                    else if (pkey.Type == DataType.CH_IPv4)
                    {
                        // IPv4 and IPv6 keys are escaped, single-quoted and wrapped in toIPv4 or
                        // toIPv6, so the comparison is made between address values rather than
                        // between text and an address.
                        var x = Escape(v);
                        whereFieldStrings.Add($"{StringUtils.DoubleQuote(pkey.Name)} = toIPv4({StringUtils.SingleQuote(x)})");
                    }
                    else if (pkey.Type == DataType.CH_IPv6)
                    {
                        var x = Escape(v);
                        whereFieldStrings.Add($"{StringUtils.DoubleQuote(pkey.Name)} = toIPv6({StringUtils.SingleQuote(x)})");
                    }
                    else
                    {
                        whereFieldStrings.Add($"{StringUtils.DoubleQuote(pkey.Name)} = {StringUtils.SingleQuote(v)}");
                    }
                }
            }
            // With key id 7 and edited name "x", the whole statement reads ALTER TABLE db.t UPDATE
            // name = 'x' WHERE id = 7; with the quoting omitted.
            updateString += string.Join(" AND ", whereFieldStrings) + ";";
            queries.Add(updateString);

            return queries;
        }

        public List<string> UpdateUserQuery(SQLUser user)
        {
            return new List<string>();
        }

        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            // An empty row list produces no statement at all.
            if (rows.Count == 0)
            {
                return new List<string>();
            }

            // Get primary key from first row
            var first = rows[0];
            // The key columns are taken from the first row and reused for every row, so the rows
            // are expected to belong to the same item.
            var primaryKeys = item.GetPrimaryKeys(first);

            var whereCases = new List<string>();

            // Each row becomes a parenthesized AND group, and the groups are joined with OR below.
            // Rows with id 1 and 2 give one statement: ALTER TABLE db.t DELETE WHERE (id = 1) OR
            // (id = 2); with the quoting omitted.
            foreach (var row in rows)
            {
                List<string> whereFieldStrings = new List<string>();

                foreach (var pkey in primaryKeys)
                {
                    var v = row.Raw(pkey.Index);
                    if (v == null)
                    {
                        whereFieldStrings.Add(StringUtils.DoubleQuote(pkey.Name) + " IS NULL");
                    }
                    else if (pkey.IsNumeric())
                    {
                        whereFieldStrings.Add($"{StringUtils.DoubleQuote(pkey.Name)} = {v}");
                    }
                    else
                    {
                        whereFieldStrings.Add($"{StringUtils.DoubleQuote(pkey.Name)} = {StringUtils.SingleQuote(v)}");
                    }
                }

                var whereCase = $"({string.Join(" AND ", whereFieldStrings)})";
                whereCases.Add(whereCase);
            }

            // Combine the where statements with OR
            var whereStatement = string.Join(" OR ", whereCases);

            // Build the delete statement
            var query = $"ALTER TABLE {NameForQuery(item)} DELETE WHERE {whereStatement};";

            return new List<string> { query };
        }

        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            // Only the columns reported as changed by ColumnChanges are written; the other columns
            // are left to the table's defaults.
            var columns = row.ColumnChanges(item);
            return InsertRowQuery(item, row, columns);
        }

        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns)
        {
            var valueStrings = new List<string>();

            foreach (var c in columns)
            {
                // Constants go in verbatim as SQL expressions.
                var constant = row.Constant(c.Index);
                if (constant != null)
                {
                    valueStrings.Add(constant);
                    continue;
                }

                var v = row.LastRaw(c.Index);

                if (v == null)
                {
                    valueStrings.Add("NULL");
                }
                else
                {
                    if (c.IsBool() || c.IsNumeric())
                    {
                        // An empty string on a bool or numeric column becomes NULL, because an
                        // empty numeric literal would not parse.
                        if (v == "")
                        {
                            valueStrings.Add("NULL");
                            continue;
                        }
                    }
                    // Numeric text that passes IsNumericLiteral goes in bare. Anything else,
                    // including non-empty bool text, is escaped through the connection and wrapped
                    // in single quotes.
                    if (c.IsNumeric() && DatabaseUtils.IsNumericLiteral(v))
                    {
                        valueStrings.Add($"{v}");
                    }
                    else
                    {
                        var escaped = Escape(v);
                        valueStrings.Add($"'{escaped}'");
                    }
                }
            }

            // The single row is passed as a one-row batch with the ERROR policy, so no conflict
            // clause is added.
            return InsertRowsQuery(item, new List<List<string>>() { valueStrings }, columns, SQLOnDuplicate.ERROR);
        }

        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            // The column names are double-quoted once here and reused in every batched INSERT.
            var allFields = columns.Select(e => DatabaseUtils.AddDoubleQuote(e.Name)).ToList();

            string updateCase = "";

            if (onDuplicate == SQLOnDuplicate.UPDATE)
            {
                var _primary = item.Primary;
                if (_primary.Count == 0)
                {
                    _primary = allFields;
                }

                var primaries = string.Join(", ", _primary.Select(o => StringUtils.DoubleQuote(o)));
                updateCase = " ON CONFLICT (" + primaries + ") DO UPDATE SET " 
                    + string.Join(",", allFields.Select(field => field + " = excluded." + field));
            }

            // Each row's value strings are joined into one parenthesized tuple, so ["1", "'a'"]
            // becomes (1, 'a').
            var valueStrings = values.Select(e => "(" + string.Join(", ", e) + ")");
            // Batches are capped by the UTF-8 byte size of the tuples alone. The INSERT header and
            // the ",\n" separators are not counted, so each statement is slightly longer than the
            // tally.
            var sqlIntLimit = 256000;
            var count = 0;
            var queries = new List<string>();
            var current = new List<string>();
            foreach (var e in valueStrings)
            {
                var valueLen = System.Text.Encoding.UTF8.GetByteCount(e);
                // A tuple that would push the tally past the cap flushes the batch built so far
                // and starts a new one. With tuples of 100000 bytes each, the first two share one
                // INSERT and the third begins the next. A single tuple above the cap still gets
                // its own statement, because an empty batch is never flushed.
                if ((count + valueLen) > sqlIntLimit && current.Count > 0)
                {
                    queries.Add("INSERT INTO " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) 
                        + " (" + string.Join(", ", allFields) + ") VALUES\n" + string.Join(",\n", current) + updateCase + ";");
                    current.Clear();
                    count = 0;
                }
                current.Add(e);
                count += valueLen;
            }

            // Flushes the last batch; an empty values list yields no statements at all.
            if (current.Count > 0)
            {
                queries.Add("INSERT INTO " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) 
                    + " (" + string.Join(", ", allFields) + ") VALUES\n" + string.Join(",\n", current) + updateCase + ";");
            }

            return queries;
        }

        public List<string> TruncateItemQuery(SQLItem item)
        {
            var query = "TRUNCATE TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.LastName);
            if (item.WillRestartIdentity) query = query + " RESTART IDENTITY";
            if (item.WillCascade) query = query + " CASCADE";
            query = query + ";";
            return new List<string> { query };
        }

        /// <summary>
        /// Returns the statements that create a new item from its edited definition, chosen by item
        /// type.
        /// </summary>
        public List<string> InsertItemQuery(SQLItem item)
        {
            // The stored text is trimmed and given a trailing semicolon if it lacks one, so an
            // absent statement becomes just ";".
            var stmtRaw = item.LastCreationStatement?.Trim() ?? "";
            if(stmtRaw.Length == 0 || stmtRaw.Last() != ';')
            {
                stmtRaw += ";";
            }
            // Both view kinds put the stored SELECT text after CREATE VIEW or CREATE MATERIALIZED
            // VIEW under the new name LastName; functions return the text as it is.
            if(item.Type == "view")
            {
                return new List<string>(){"CREATE VIEW "
                    + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.LastName) + " AS " + stmtRaw};
            }
            else if(item.Type == "materializedview")
            {
                return new List<string>(){"CREATE MATERIALIZED VIEW "
                    + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.LastName) + " AS " + stmtRaw};
            }
            else if(item.Type == "function")
            {
                return new List<string>(){stmtRaw};
            }
            var results = new List<string>();

            foreach (var row in item.WillInsertColumns)
            {
                var sequenceName = row.LastRaw("new_sequence");
                if (sequenceName != null && !string.IsNullOrWhiteSpace(sequenceName))
                {
                    var stm = "CREATE SEQUENCE IF NOT EXISTS "
                        + $"{StringUtils.DoubleQuote(item.Schema)}.{StringUtils.DoubleQuote(sequenceName)};";
                    results.Add(stm);
                }
            }

            var constraints = new List<string>();
            var query = "CREATE TABLE " + $"{StringUtils.DoubleQuote(item.Schema)}.{StringUtils.DoubleQuote(item.LastName)} (";

            foreach (var row in item.WillInsertColumns)
            {
                var colName = row.LastRaw("column_name");
                var dataType = row.LastRaw("data_type");
                var comment = row.LastRaw("comment");
                // Rows lacking a name or a type are skipped without notice. Each kept column is
                // followed by a comma that is trimmed at the end.
                if (colName != null&& dataType != null)
                {
                    var commentString = (comment == null || string.IsNullOrWhiteSpace(comment)) ? "" : " COMMENT " + StringUtils.SingleQuote(comment);
                    query = query + StringUtils.DoubleQuote(colName) + " " + dataType + commentString;
                    // A non-empty check becomes a table-level constraint named after the column
                    // with "_check" appended, placed after all column definitions.
                    var constraint = row.LastRaw("check")?.Trim() ?? "";
                    if(constraint.Length > 0)
                    {
                        constraints.Add("CONSTRAINT " + DatabaseUtils.AddDoubleQuote(colName + "_check") + " CHECK (" + constraint + ")");
                    }
                    query = query + ",";
                }
            }
            foreach(var c in constraints)
            {
                query = query + c + ",";
            }
            // Removes the trailing comma left by the last column or constraint, so "(a UInt8,b
            // String," closes as "(a UInt8,b String)".
            query = query.TrimEnd(',');
            query = query + ")";

            // Every new table uses the MergeTree engine with the first column as its sorting key.
            // The result reads like CREATE TABLE db.t (id UInt64,name String)\nENGINE=MergeTree
            // ORDER BY id; with the quoting omitted.
            query = query + "\nENGINE=MergeTree";

            // use the first column as default sorting key
            if (item.WillInsertColumns.Count > 0)
            {
                var col = item.WillInsertColumns[0];
                var colName = col.LastRaw("column_name");
                if (colName != null)
                {
                    query = query + " ORDER BY " + StringUtils.DoubleQuote(colName);
                }
            }

            query = query + ";";
            results.Add(query);

            return results;
        }

        public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
        {
            var ifExistString = "";

            if (ifExist) ifExistString = " IF EXISTS";

            var type = item.GetTypeString();

            // A materialized view is dropped with the keyword TABLE.
            if (type == "MATERIALIZED VIEW")
            {
                type = "TABLE";
            }

            if (type == "FUNCTION")
            {
                var funcName = item.Name + "(" + item.Args + ")";
                return new List<string>() { $"DROP " + type + ifExistString + " " + StringUtils.DoubleQuote(item.Schema) + "." + funcName + ";" };
            }

            string query;
            if (type.ToLower().Contains("foreign"))
            {
                query = "DROP FOREIGN " + type + ifExistString + " " + StringUtils.DoubleQuote(item.Schema) + "." + StringUtils.DoubleQuote(item.Name);
            }
            else
            {
                query = "DROP " + type + ifExistString + " " + StringUtils.DoubleQuote(item.Schema) + "." + StringUtils.DoubleQuote(item.Name);
            }
            
            if (item.WillCascade)
                query = query + " CASCADE";

            query = query + ";";

            return new List<string> { query };
        }

        public List<string> RenameItemQuery(SQLItem item)
        {
            // Renames from the current Name to LastName; the target name carries no database
            // prefix.
            var query = "RENAME TABLE " + NameForQuery(item) + " TO " + StringUtils.DoubleQuote(item.LastName) + ";";
            return new List<string> { query };
        }

        List<string> UpdatePrimaryItemQuery(SQLItem item)
        {
            return new List<string>();
        }

        /// <summary>
        /// Sorts column edits into two outputs. Rename, type and comment changes go straight into
        /// queries as standalone statements. Drop, position and add clauses are gathered and
        /// emitted last as one combined ALTER TABLE, so the standalone statements run first.
        /// </summary>
        public List<string> AlterItemQuery(SQLItem item)
        {
            var queries = new List<string>();

            var alterContents = new List<string>();

            foreach (var row in item.WillUpdateColumns)
            {
                // A deleted row yields only its DROP COLUMN clause; any other edit on the same row
                // is ignored.
                if (row.WillDelete)
                {
                    var line3 = AlterColumnDropColumnQuery(item, row);
                    if (!string.IsNullOrEmpty(line3)) alterContents.Add(line3);
                    continue;
                }
                // A rename is emitted as its own statement, ahead of the combined ALTER that
                // carries this row's position clause.
                if (row.IsModified("column_name"))
                {
                    var lines2 = AlterColumnRenameColumnQuery(item, row);
                    queries.AddRange(lines2);
                }
                // If the MODIFY COLUMN clause comes back empty because the name or type is blank,
                // this row gets neither a position clause nor a standalone type statement.
                if (row.IsModified("ordinal_position"))
                {
                    // ClickHouse uses MODIFY COLUMN to change column type and position together
                    var line2 = AlterColumnSetOrdinalPositionQuery(item, row);
                    if (!string.IsNullOrEmpty(line2)) alterContents.Add(line2);
                }
                else if (row.IsModified("data_type"))
                {
                    // Only handle data_type change if ordinal_position wasn't modified
                    var lines2 = AlterColumnDataTypeColumnQuery(item, row);
                    queries.AddRange(lines2);
                }
                if (row.IsModified("comment"))
                {
                    var lines2 = AlterColumnSetCommentQuery(item, row);
                    queries.AddRange(lines2);
                }
            }

            // Each inserted column becomes an ADD COLUMN clause in the combined statement, placed
            // after the drop and position clauses.
            foreach (var row in item.WillInsertColumns)
            {
                var line2 = AlterColumnInsertColumnQuery(item, row);
                if (!string.IsNullOrEmpty(line2)) alterContents.Add(line2);

                var line3 = AlterColumnCreateSeqQuery(item, row);
                if (!string.IsNullOrEmpty(line3)) queries.Append(line3);
            }

            var editedPrimary = item.EditedPrimary;
            if (editedPrimary != null && !editedPrimary.SequenceEqual(item.Primary))
            {
                var lines3 = UpdatePrimaryItemQuery(item);
                alterContents.AddRange(lines3);
            }

            // No combined statement is added when there are no clauses. With a dropped column a
            // and a new column b after c, the output is ALTER TABLE db.t\nDROP COLUMN a,\nADD
            // COLUMN b String AFTER c; with the quoting omitted.
            if (alterContents.Count > 0)
            {
                var alterQuery = "ALTER TABLE " + NameForQuery(item) + "\n" + string.Join(",\n", alterContents) + ";";
                
                queries.Add(alterQuery);
            }

            return queries;
        }

        string AlterColumnInsertColumnQuery(SQLItem item, RowInterface row)
        {
            // Builds one ADD COLUMN clause, or an empty string when the row has no edited name,
            // which the caller skips.
            var columnName = row.EditedRaw("column_name");
            // An absent type is written literally as the word unknown.
            var dataType = row.EditedRaw("data_type") ?? "unknown";

            if (columnName == null) return "";

            var line = "ADD COLUMN " + StringUtils.DoubleQuote(columnName) + " " + dataType;

            // Find the position to insert the new column after
            var afterColumn = item.ResolveInsertedStructurePositionAfterColumn(row);
            // The position resolver has three outcomes: null adds no position clause, an empty
            // string gives FIRST, and a column name gives AFTER that column.
            if (afterColumn != null)
            {
                if (afterColumn.Length == 0)
                {
                    line += " FIRST";
                }
                else
                {
                    line += " AFTER " + StringUtils.DoubleQuote(afterColumn);
                }
            }

            return line;
        }

        string AlterColumnCreateSeqQuery(SQLItem item, RowInterface row)
        {
            if (row.LastRaw("new_sequence") is {} v and var sequenceName &&
                !string.IsNullOrWhiteSpace(v))
            {
                var line = "CREATE SEQUENCE IF NOT EXISTS "
                    + StringUtils.DoubleQuote(item.Schema) + "."
                    + StringUtils.DoubleQuote(sequenceName) + ";";
                return line;
            }
            return "";
        }

        string AlterColumnDropColumnQuery(SQLItem item, RowInterface row)
        {
            // Uses the pre-edit name from Raw, so edits made to a row marked for deletion do not
            // change which column is dropped.
            var oldColumnName = row.Raw("column_name") ?? "";

            var query = "DROP COLUMN " + StringUtils.DoubleQuote(oldColumnName);
            return query;
        }

        List<string> AlterColumnRenameColumnQuery(
            SQLItem item,
            RowInterface row
        )
        {
            // Pairs the unedited name with the edited one in a standalone statement, such as ALTER
            // TABLE db.t RENAME COLUMN a TO b; with the quoting omitted.
            var oldColumnName = row.Raw("column_name") ?? "";
            var newColumnName = row.EditedRaw("column_name") ?? "";

            var query = "ALTER TABLE " + NameForQuery(item)
                                     + " RENAME COLUMN "
                                     + StringUtils.DoubleQuote(oldColumnName)
                                     + " TO "
                                     + StringUtils.DoubleQuote(newColumnName) + ";";
            return new List<string>(1){query};
        }

        List<string> AlterColumnDataTypeColumnQuery(SQLItem item, RowInterface row)
        {
            // Builds a standalone ALTER COLUMN ... TYPE statement from the LastRaw name and type.
            // It is reached only when the position was not modified.
            var columnName = row.LastRaw("column_name") ?? "";
            var newDataType = row.LastRaw("data_type") ?? "";

            var query = "ALTER TABLE " + NameForQuery(item)
                + " ALTER COLUMN " + StringUtils.DoubleQuote(columnName)
                + " TYPE " + newDataType + ";";

            return new List<string>(1){query};
        }

        // ClickHouse MODIFY COLUMN (for type and/or position change)
        string AlterColumnSetOrdinalPositionQuery(SQLItem item, RowInterface row)
        {
            // Builds a MODIFY COLUMN clause for the combined ALTER TABLE, such as MODIFY COLUMN
            // price Float64 AFTER id.
            var columnName = row.LastRaw("column_name") ?? "";

            // ClickHouse requires data_type to be specified when changing position
            var dataType = row.LastRaw("data_type") ?? "";
            
            // Without both a name and a type no clause is built, and the caller adds nothing for
            // this row.
            if (string.IsNullOrEmpty(columnName) || string.IsNullOrEmpty(dataType))
            {
                return "";
            }

            // Build MODIFY COLUMN clause with data type
            var modifyClause = "MODIFY COLUMN " + StringUtils.DoubleQuote(columnName) + " " + dataType;

            // Handle position change (after_column)
            if (row.AfterColumn is {} afterColumn)
            {
                // Reached only when AfterColumn is set; with no AfterColumn, the clause restates
                // the type alone.
                if (string.IsNullOrEmpty(afterColumn))
                {
                    // Move to first position
                    modifyClause += " FIRST";
                }
                else
                {
                    // Move after specific column
                    var resolvedAfterColumn = item.ResolveStructurePositionAfterColumn(afterColumn);
                    // An after-column that does not resolve, or resolves to an empty name, leaves
                    // the clause with no position part.
                    if (resolvedAfterColumn != null && resolvedAfterColumn.Length > 0)
                    {
                        modifyClause += " AFTER " + StringUtils.DoubleQuote(resolvedAfterColumn);
                    }
                }
            }

            return modifyClause;
        }

        List<string> AlterColumnSetCommentQuery(
            SQLItem item,
            RowInterface row
        )
        {
            var queries = new List<string>();
            var columnName = row.LastRaw("column_name");
            // An absent comment becomes empty text, so the statement sets the column comment to an
            // empty quoted string.
            var newComment = row.LastRaw("comment") ?? "";
            
            // A blank or absent column name yields no statement.
            if (columnName == null || columnName == "")
            {
                return new List<string>();
            }

            if(newComment == null)
            {
                queries.Add("ALTER TABLE " + NameForQuery(item)
                    + " COMMENT COLUMN " + StringUtils.DoubleQuote(columnName) + " IS NULL");
            }
            else
            {
                queries.Add("ALTER TABLE " + NameForQuery(item)
                    + " COMMENT COLUMN " + StringUtils.DoubleQuote(columnName) + " " + StringUtils.SingleQuote(newComment));
            }
            return queries;
        }

        public List<string> AlterTableUpdateViewQuery(SQLItem item)
        {
            // Replaces the view in place with CREATE OR REPLACE VIEW, using the stored SELECT text
            // after AS, so no separate drop is needed.
            return new List<string>(){"CREATE OR REPLACE VIEW " + NameForQuery(item) + " AS " + item.LastCreationStatement};
        }

        public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
        {
            return new List<string> { item.LastCreationStatement };
        }

        /// <summary>
        /// No schema, function, sequence or index layer is exposed, but table columns are.
        /// </summary>
        public bool HasSchema => false;

        public bool HasFunction => false;

        public bool HasSequences => false;

        public bool HasIndex => false;

        public bool HasTableColumn => true;

        public bool CanFilterProcessesInDatabase => false;

        public List<Dictionary<string, string>> SupportedEncodings()
        {
            // The only encoding choice is a single entry with an empty key, labelled "Default".
            return new List<Dictionary<string, string>> { new Dictionary<string, string>{ { "", "Default" } } };
        }

        public string ChangeEncoding(string encoding)
        {
            // Only records the value for CurrentEncoding and echoes it back; the connection is not
            // told.
            Encoding = encoding;
            return encoding;
        }

        public string CurrentEncoding()
        {
            return Encoding;
        }

        public bool CanKillQuery => false;

        public List<string> ProcessListQuery(List<string> databases)
        {
            return new List<string>();
        }

        public List<string> KillProcessQuery(List<RowInterface> rows)
        {
            var rs = new List<string>();
            foreach (var row in rows)
            {
                // Rows without an spid value are skipped, and each value is inserted bare, giving
                // one KILL statement per row.
                if (row.Raw("spid") is { } spid)
                {
                    var col = $"KILL {spid};";
                    rs.Add(col);
                }
            }
            return rs;
        }

        public List<string> CloneItemQuery(SQLItem item)
        {
            return new List<string>();
        }

        public void LoadTableForeignKey(SQLItem item)
        {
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

        public bool AllowAlterColumnPosition => true;

        public List<string> AlterTableDeleteContraint(SQLForeignKey key)
        {
            var query = new List<string>();
            // Builds the drop on the child table, naming the constraint by key.ConstraintName.
            query.Add("ALTER TABLE " + DatabaseUtils.AddDoubleQuote(key.ChildSchema) + "." + DatabaseUtils.AddDoubleQuote(key.ChildName) 
                + " DROP CONSTRAINT " + DatabaseUtils.AddDoubleQuote(key.ConstraintName) + ";");
            return query;
        }

        public List<string> AlterTableInsertConstraint(SQLForeignKey key)
        {
            // Both column lists are double-quoted and comma-joined in their given order, so child
            // and parent columns pair up by position.
            var childColumns = string.Join(",", key.ChildColumns.Select(column => DatabaseUtils.AddDoubleQuote(column)));
            var parentColumns = string.Join(",", key.ParentColumns.Select(column => DatabaseUtils.AddDoubleQuote(column)));

            var query = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(key.ChildSchema) + "." + DatabaseUtils.AddDoubleQuote(key.ChildName)
                + " ADD FOREIGN KEY (" + childColumns + ") "
                + "REFERENCES " + DatabaseUtils.AddDoubleQuote(key.ParentSchema) + "." + DatabaseUtils.AddDoubleQuote(key.ParentName)
                + " (" + parentColumns + ")";

            // Empty rules and NO ACTION are left out, so only other rules, such as CASCADE, add ON
            // UPDATE or ON DELETE text.
            if (!string.IsNullOrEmpty(key.OnUpdate) && key.OnUpdate != "NO ACTION")
            {
                query = query + " ON UPDATE " + key.OnUpdate;
            }
            if (!string.IsNullOrEmpty(key.OnDelete)&& key.OnDelete != "NO ACTION")
            {
                query = query + " ON DELETE " + key.OnDelete;
            }
            query = query + ";";

            return new List<string>() { query };
        }

        public bool SupportSQLExportOptions { get; } = true;

        public bool SupportLimitQueryRowsReturned => false;

        private bool IsVersionGreaterThanOrEqualWith(int version)
        {
            // Splits Version on spaces and compares the first 4-character part that starts with
            // "200" or "201" and parses as an integer. An empty Version, or one without such a
            // part, gives false.
            if (!string.IsNullOrEmpty(this.Version))
            {
                var components = this.Version.Split(new char[]{ ' ' });
                for(var i = 0; i < components.Length; i++)
                {
                    if(components[i].Length == 4)
                    {
                        if(components[i].StartsWith("201") || components[i].StartsWith("200"))
                        {
                            if(Int32.TryParse(components[i], out int v))
                            {
                                return v >= version;
                            }
                        }
                    }
                }
            }
            return false;
        }

        public List<string> AllTableStatistics(string database, string schema)
        {
            // Sums bytes and rows over active parts, grouped per table, for the database passed as
            // schema; since schemas are databases here, schema carries the database name.
            var query = $"SELECT database, table as name, sum(bytes) AS total_size, sum(rows) AS estimated_row "
            + $"FROM system.parts WHERE active AND database=" + StringUtils.SingleQuote(schema) + "GROUP BY database, table;";
            return new List<string> { query };
        }

        public List<string> TableStatistic(string database, SQLItem item)
        {
            var queries = new List<string>();

            // The same aggregation, narrowed to one table by item.Name and item.Schema.
            var query = $"SELECT database, table as name, sum(bytes) AS total_size, sum(rows) AS estimated_row "
                + $"FROM system.parts WHERE active AND table=" + StringUtils.SingleQuote(item.Name)
                + " AND database=" + StringUtils.SingleQuote(item.Schema) + "GROUP BY database, table;";
            queries.Add(query);

            return queries;
        }

        public List<string> TableOverview(string database, string schema)
        {
            // Reads total_rows and comment straight from system.tables, one row per table in the
            // database.
            var query = $"SELECT database as owner, name, engine, total_rows as estimated_row, comment "
                + $"FROM system.tables WHERE database=" + StringUtils.SingleQuote(schema) + ";";
            return new List<string> { query };
        }

        public List<string> AlterTableCommentOnTableQuery(SQLItem item)
        {
            // Sets the table comment from LastComment with MODIFY COMMENT.
            var query = "ALTER TABLE " + NameForQuery(item) + " MODIFY COMMENT " +
                        StringUtils.SingleQuote(item.LastComment);
            return new List<string> { query };
        }

        public bool AllowCommentOnTable => true;

        public void LoadItemMetaData(SQLItem item)
        {
            // Loads the sorting key first, then caches the column structure, and marks the item
            // loaded whether or not either query ran or succeeded. A busy connection at this point
            // leaves the item flagged as loaded with no new metadata.
            LoadPrimary(item);
            LoadVirtualColumns(item);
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

        string NameForQuery(SQLItem item)
        {
            // Qualifies by the current Name, not LastName, so renames and alters address the table
            // as it exists before the change. Schema db and name t give db.t, with each part
            // double-quoted.
            return $"{StringUtils.DoubleQuote(item.Schema)}.{StringUtils.DoubleQuote(item.Name)}";
        }

        public bool HasLazyLoadItems => true;
    }
}
