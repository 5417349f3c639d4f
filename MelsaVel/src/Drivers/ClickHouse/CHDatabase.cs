/*
 * Adapts a ClickHouse server to the application's generic SQL driver interfaces. It opens one
 * ClickHouse connection and runs catalog queries against system.tables, system.columns and
 * system.parts to list databases, tables, columns and sorting keys. Its other methods build SQL
 * text for the caller to run: paged selects, row counts, ALTER TABLE UPDATE and DELETE mutations,
 * batched inserts, and DDL for creating, altering, renaming, cloning and dropping items. Every
 * method that runs SQL goes through AvailableConnection, which yields nothing while the single
 * connection is busy or absent. LoadItemMetaData fills an item's Primary from the sorting key, and
 * the row update and delete builders then use those keys to build WHERE filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ClickHouse.Ado;
using static MelsaVel.Source.Drivers.SQL.Base.SQLCheckQueries;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Models;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Drivers.SQL.Interfaces;

namespace MelsaVel.Source.Drivers.ClickHouse
{
    /// <summary>
    /// Holds one connection in _connection. Version is filled once per successful Connect, and
    /// Encoding only records the caller's choice.
    /// </summary>
    class CHDatabase: DatabaseInterface, CheckInterface
    {
        /// <summary>
        /// The single connection wrapper. It is assigned before Open is called, so LoadVersion can
        /// query through it during Connect, and it stays assigned even when Open throws.
        /// </summary>
        private ConnectionInterface? _connection;
        public string Version { get; set; } = "";
        /// <summary>
        /// Message of the last exception caught by Connect. Nothing here clears it after a later
        /// successful connect.
        /// </summary>
        private string _LastError = "";
        /// <summary>
        /// Reset on every Connect and set to true only after Open succeeds with a positive TLS
        /// mode. SSLCipher reads it.
        /// </summary>
        private bool IsUsingTLS = false;

        public bool EnableFunctionSection { get; set; }
        public bool EnableSequenceSection { get; set; }
        /// <summary>
        /// Returns true when the connection opened and the version query ran. On any exception it
        /// stores the message and returns false instead of throwing.
        /// </summary>
        public bool Connect(ConnectionParams p)
        {
            IsUsingTLS = false;
            // Falls back to the native-protocol port 9000 when the port text does not parse. A
            // parsed value of zero or less is replaced with 9000 in the settings below.
            int port = 9000;
            if (Int32.TryParse(p.Port, out var csPort)) 
            {
                port = csPort;
            }
            // A blank user becomes "default" and a blank host becomes 127.0.0.1. Password and
            // database are passed through as given.
            var csUser = string.IsNullOrWhiteSpace(p.User) ? "default" : p.User;
            var csHost = string.IsNullOrWhiteSpace(p.Host) ? "127.0.0.1" : p.Host;

            var csSetting = new ClickHouseConnectionSettings
            {
                Host = csHost,
                Port = port > 0 ? port : 9000,
                User = csUser,
                Password = p.Pass,
                Database = p.Db,
                TlsMode = p.TLSMode,
                RootCertificate = p.TLSPaths?.Count > 0 ? p.TLSPaths[0]?.ToString() : null,
            };

            try
            {
                var cs = new ClickHouseConnection(csSetting);
                // Wraps the driver connection as not busy so that AvailableConnection, and so
                // LoadVersion, can use it right after Open.
                _connection = new CHConnection
                {
                    Pt = cs,
                    IsBusy = false,
                };
                cs.Open();
                IsUsingTLS = p.TLSMode > 0;
                // Runs SELECT version() through the newly opened connection. This must come after
                // Open.
                Version = LoadVersion();
                return true;
            }
            catch (Exception e)
            {
                // Async driver calls can wrap the real error in an AggregateException. The
                // innermost exception's message is stored so the caller sees the server or socket
                // error.
                _LastError = ((e as AggregateException)?.GetBaseException() ?? e).Message;
                return false;
            }
        }

        public void Close()
        {
        }

        /// <summary>
        /// Sends SELECT 1 and reports success only when the result status is 0. It returns false
        /// when there is no connection, when the connection is busy, or when Execute returns null.
        /// </summary>
        public bool Ping()
        {
            if (AvailableConnection() is ConnectionInterface conn)
            {
                if (conn.Execute(new QueryParams("SELECT 1;")) is QueryResultInterface sqlResult)
                {
                    return sqlResult.Status == 0;
                }
            }
            return false;
        }

        public string LastError()
        {
            // A null connection means the wrapper was never created, for example when the settings
            // object failed to build. A fixed message is returned then instead of _LastError.
            if (_connection == null)
            {
                return "Can't connect to database";
            }
            return _LastError;
        }

        public ConnectionInterface? Connection()
        {
            return _connection;
        }

        /// <summary>
        /// Returns null while the connection is busy. Every query method here then reports
        /// "Connection is closed" or returns empty results rather than waiting.
        /// </summary>
        public ConnectionInterface? AvailableConnection()
        {
            if (_connection == null || _connection.IsBusy == true)
            {
                return null;
            }
            return _connection;
        }

        /// <summary>
        /// Type names offered to the user when editing columns.
        /// </summary>
        public List<string> DataTypes()
        {
            return new List<string>
            {
                "UInt8", "UInt16", "UInt32", "UInt64", "UInt128", "UInt256",
                "Int8", "Int16", "Int32", "Int64", "Int128", "Int256",
                "Float32", "Float64", "Single", "Double",
                "Date", "DateTime", "DateTime64", "String"
            };
        }

        public List<object> Operators()
        {
            // The operator list has null entries between its groups: comparison, IN, NULL tests,
            // BETWEEN, and the contains and prefix/suffix text matches.
            return new List<object>
            {
                "=", "<>", "<", ">", "<=", ">=", null,
                "IN", "NOT IN", null,
                "IS NULL", "IS NOT NULL", null,
                "BETWEEN", "NOT BETWEEN", null,
                "Contains", "Not contains", null,
                "Has prefix", "Has suffix"
            };
        }

        /// <summary>
        /// Returns the fixed text "Connection is secure" rather than a cipher name when TLS was
        /// requested and the connection opened, and null otherwise.
        /// </summary>
        public string? SSLCipher() {
            if (IsUsingTLS == false)
            {
                return null;
            }
            return "Connection is secure";
        }

        public string ServerInfo() => Version;
        public SQLDriver Driver() => SQLDriver.ClickHouse;
        public string DefaultDataType() => "text";
        public string EscapeChar() => "\"";
        /// <summary>
        /// Escaping is delegated to the connection. With no connection the value is returned
        /// unchanged.
        /// </summary>
        public string Escape(string value) => Connection()?.Escape(value) ?? value;
        /// <summary>
        /// Wraps a value in single quotes for mutation SQL. It uses the connection's escaping when
        /// a connection exists, and StringUtils.SingleQuote otherwise.
        /// </summary>
        private string QuoteMutationValue(string value)
        {
            if (Connection() is ConnectionInterface connection)
            {
                return "'" + connection.Escape(value) + "'";
            }
            return StringUtils.SingleQuote(value);
        }
        /// <summary>
        /// Wraps a name in square brackets. Inside the brackets it is escaped by the connection
        /// when one exists, and left raw otherwise.
        /// </summary>
        public string AddQuote(string value)
        {
            if (Connection() is ConnectionInterface connection)
            {
                string escapedValue = connection.Escape(value);
                return "[" + escapedValue + "]";
            }
            return "[" + value + "]";
        }
        /// <summary>
        /// Lists every table in one database from system.tables. The engine column decides the item
        /// type: an engine of View becomes "view", MaterializedView becomes "materializedview"
        /// (both compared lowercased), and every other engine becomes "table". The result is sorted
        /// by name.
        /// </summary>
        public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, Boolean lazyLoadItem)
        {
            var items = new List<SQLItem>();
            var q = TableListingQuery(databaseName);
            foreach (var row in conn.Execute(new QueryParams(q)).Rows)
            {
                var tableName = row.Raw("table_name") ?? "";
                var tableSchema = row.Raw("table_database") ?? "";

                // The table's UUID becomes the item id. A missing value becomes an empty string.
                var oid = row.Raw("oid") ?? ""; // uuid
                var tType = row.Raw("table_type") ?? "";

                if (tType != null && tType.ToLower() == "view")
                {
                    items.Add(new SQLItem(oid, tableSchema, tableName, "view", this));
                }
                else if (tType != null && tType.ToLower() == "materializedview")
                {
                    items.Add(new SQLItem(oid, tableSchema, tableName, "materializedview", this));
                }
                else
                {
                    items.Add(new SQLItem(oid, tableSchema, tableName, "table", this));
                }
            }
            return items.OrderBy(o => o.Name).ToList();
        }

        /// <summary>
        /// Returns only a "Tables" section. Views and materialized views from LoadTables are
        /// members of that same section.
        /// </summary>
        public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, Boolean lazyLoadItem)
        {
            var tables = new SQLItemSection("Tables");
            tables.Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem);

            return new List<SQLItemSection> { tables };
        }

        public SQLResponse UseDatabase(string database)
        {
            if (AvailableConnection() is ConnectionInterface conn)
            {
                // Backslashes are doubled before the name is wrapped in double quotes, so a\b is
                // sent as "a\\b". On failure the response carries an empty message, not the server
                // error.
                var dbName = DatabaseUtils.AddDoubleQuote(database.Replace("\\", "\\\\"));
                return new SQLResponse(conn.Execute(new QueryParams("USE " + dbName + ";")).Status == 0, "");
            }
            return new SQLResponse(false, "Connection is closed");
        }
        /// <summary>
        /// Only the database name is used. Encoding and collation are ignored.
        /// </summary>
        public SQLResponse CreateDatabase(string database, string encoding, string collation)
        {
            var conn = AvailableConnection();
            if (conn != null)
            {
                var result = conn.Execute(new QueryParams("CREATE DATABASE " + DatabaseUtils.AddDoubleQuote(database) + ";"));
                return new SQLResponse(result.Status == 0, result.Message);
            }
            return new SQLResponse(false, "Connection is closed");
        }
        public SQLResponse DropDatabase(string database)
        {
            var conn = AvailableConnection();
            if (conn != null)
            {
                var result = conn.Execute(new QueryParams("DROP DATABASE " + DatabaseUtils.AddDoubleQuote(database) + ";"));
                return new SQLResponse(result.Status == 0, result.Message);
            }
            return new SQLResponse(false, "Connection is closed");
        }
        public SQLResponse CreateSchema(string schema)
        {
            if (AvailableConnection() is ConnectionInterface conn)
            {
                var result = conn.Execute(new QueryParams("CREATE SCHEMA " + DatabaseUtils.AddDoubleQuote(schema) + ";"));
                return new SQLResponse(result.Status == 0, result.Message);
            }
            return new SQLResponse(false, "Connection is closed");
        }
        /// <summary>
        /// Reads the table's sorting_key and stores it as item.Primary. A key "id, created_at" is
        /// split on ", " into ["id", "created_at"]. When the row is missing or the key is blank,
        /// Primary is left as it was, yet the query status is still returned.
        /// </summary>
        public SQLResponse LoadPrimary(SQLItem item)
        {
            if (AvailableConnection() is ConnectionInterface conn)
            {
                var q = "SELECT sorting_key FROM system.tables WHERE database = " + StringUtils.SingleQuote(item.Schema) + " AND name = " + StringUtils.SingleQuote(item.Name) + ";";
                var pk = conn.Execute(new QueryParams(q));
                var firstRow = pk.Rows.FirstOrDefault();
                if (firstRow != null) 
                {
                    var sortingKey = firstRow.Raw(0);
                    if (sortingKey != null && sortingKey is string sortingKeyString) 
                    {
                        if (!string.IsNullOrWhiteSpace(sortingKeyString))
                        {
                            item.Primary = sortingKeyString.Split(new string[]{ ", " }, StringSplitOptions.None).ToList() ?? new List<string> { };
                        }
                    }
                }
                return new SQLResponse(pk.Status == 0, pk.Message);
            }
            return new SQLResponse(false, "Connection is closed");
        }
        /// <summary>
        /// Runs TableStructureQuery and caches the returned column rows on the item as its
        /// structure. Nothing is cached when no connection is available.
        /// </summary>
        private void LoadVirtualColumns(SQLItem item)
        {
            if (AvailableConnection() is ConnectionInterface conn)
            {
                var q = TableStructureQuery(item);
                var virtualColumnQuery = conn.Execute(new QueryParams(q));
                item.CachedStructure = virtualColumnQuery.Rows;
            }
        }
        /// <summary>
        /// Tables use SHOW CREATE TABLE. Views and materialized views read the as_select column,
        /// aliased as statement, from system.tables. Any other type yields an empty query.
        /// </summary>
        public string TableCreationQuery(SQLItem item)
        {
            if (item.Type == "table")
            {
                return "SHOW CREATE TABLE " + NameForQuery(item);
            }
            else if (item.Type == "view" || item.Type == "materializedview")
            {
                return "SELECT as_select as statement FROM system.tables WHERE database=" + StringUtils.SingleQuote(item.Schema) + " AND name=" + StringUtils.SingleQuote(item.Name) + ";";
            }
            else
            {
                return "";
            }
        }
        /// <summary>
        /// Pulls the DDL text from the first row of the TableCreationQuery result. It reads the
        /// create_statement column or, failing that, column 0, which covers the aliased view query.
        /// The text is also written back into that row under "Create Table". An empty result gives
        /// an empty list.
        /// </summary>
        public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, bool dumpCompatible, bool includeSequencesAndDefineTypes = true)
        {
            if (res.Rows.Count > 0)
            {
                var firstRow = res.Rows[0];
                if (firstRow != null)
                {
                    var statement = firstRow.Raw("create_statement") ?? firstRow.Raw(0) ?? "";
                    var createStatement = string.Join("\n", new List<string> { statement });
                    res.Rows[0].Set(createStatement, "Create Table");
                    return new List<string> { createStatement };
                }
            }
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
        public string DumpDatabaseHeader() => "";
        public string DumpDatabaseFooter() => "";
        public List<string> RestoreDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string? socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            return new List<string>();
        }
        public List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string? socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            return new List<string>();
        }
        private string LoadVersion()
        {
            if (AvailableConnection() is ConnectionInterface conn)
            {
                var result = conn.Execute(new QueryParams("SELECT version();"));
                if (result.Rows.Count == 1)
                {
                    var info = result.Rows[0]?.Raw(0);
                    if (info != null)
                    {
                        if (info.Length > 25)
                        {
                            return info.Substring(0, 25);
                        }
                        else
                        {
                            return "ClickHouse " + info;
                        }
                    }
                }
            }
            return "ClickHouse";
        }
        /// <summary>
        /// Each database name is taken from the first column of SHOW DATABASES. Rows whose first
        /// value is not a string are skipped, and a missing connection gives an empty list.
        /// </summary>
        public List<SQLDatabase> LoadDatabases()
        {
            var q = "SHOW DATABASES;";
            var databases = new List<SQLDatabase>();
            if (AvailableConnection() is ConnectionInterface conn)
            {
                foreach (var row in conn.Execute(new QueryParams(q)).Rows)
                {
                    if (row.Raw(0) is string name)
                    {
                        var db = new SQLDatabase(name);
                        databases.Add(db);
                    }
                }
            }
            return databases;
        }

        /// <summary>
        /// With no schema level (HasSchema is false), the database itself is returned as the only
        /// schema. Table queries then use item.Schema as the ClickHouse database name.
        /// </summary>
        public List<string> LoadSchemas(string database, bool includeSystemSchema)
        {
            return new List<string> { database };
        }
        /// <summary>
        /// The aliases uuid as oid, database as table_database, name as table_name and engine as
        /// table_type are the names LoadTables reads. Renaming one here requires the same change
        /// there.
        /// </summary>
        private string TableListingQuery(string database)
        {
            var q =     "SELECT uuid as oid, database as table_database,name as table_name,engine as table_type " +
                        "FROM system.tables WHERE database=" + StringUtils.SingleQuote(database) + ";";
            return q;
        }
        private string FunctionListingQuery(string schema, bool lazyLoadItem)
        {
            if (lazyLoadItem) {
                return  "SELECT o.type, s.name AS function_schema," +
                        "o.name AS function_name," +
                        "CASE WHEN o.type='P'" +
                        "THEN'PROCEDURE'" +
                        "ELSE'FUNCTION'" +
                        "END AS function_type " +
                        "FROM sys.objects o " +
                        "INNER JOIN sys.schemas s ON o.schema_id=s.schema_id " +
                        "WHERE (o.type='P' OR o.type='S' OR o.type='FN') " +
                        "AND s.name=" + StringUtils.SingleQuote(schema) + ";";
            }
            return  "SELECT o.type, s.name AS function_schema," +
                    "o.name AS function_name," +
                    "CASE WHEN o.type='P'" +
                    "THEN'PROCEDURE'" +
                    "ELSE'FUNCTION'" +
                    "END AS function_type " +
                    "FROM sys.objects o " +
                    "INNER JOIN sys.schemas s ON o.schema_id=s.schema_id " +
                    "WHERE o.type='P' OR o.type='S' OR o.type='FN';";
        }
        /// <summary>
        /// The columns argument is not used. The query always selects every column.
        /// </summary>
        public string SelectAllQuery(SQLItem item, List<string> columns)
        {
            return "SELECT * FROM " + item.Schema.AddDoubleQuote() + "."
                + item.Name.AddDoubleQuote() + ";";
        }

        public bool SupportPaging(SQLItem item)
        {
            return true;
        }
        /// <summary>
        /// Builds a data-page query. The where and orderBy texts are inserted verbatim, and a
        /// negative limit or offset omits that clause. With offset 20 and limit 10 it ends in "
        /// LIMIT 10 OFFSET 20;". An empty or null column list selects *, and named columns are
        /// double quoted.
        /// </summary>
        public QueryParams SelectQuery(SQLItem item, List<string>? columns, int offset, int limit, string orderBy, 
            string where, bool allowFiltering, int defaultOrderBy)
        {
            List<string> fields = new List<string>() { "*" };
            if (columns != null && columns.Count > 0)
            {
                fields = columns;
            }
            var publicFields = string.Join(",", fields.Select(@field => @field == "*" ? @field : StringUtils.DoubleQuote(@field)));
            var q = "SELECT " + publicFields + " FROM " + DatabaseUtils.AddDoubleQuote(item.Schema) + "."
                    + DatabaseUtils.AddDoubleQuote(item.Name);

            if (!string.IsNullOrWhiteSpace(where))
            {
                q += " WHERE " + where;
            }

            if (orderBy != "")
            {
                q += " ORDER BY " + orderBy;
            }

            if (limit >= 0)
            {
                q += string.Format(" LIMIT {0}", limit);
            }

            if (offset >= 0)
            {
                q += string.Format(" OFFSET {0}", offset);
            }
            q += ";";
            return new QueryParams(q, QueryType.Data, "", null, QuerySyntax.Command);
        }
        /// <summary>
        /// Reports checks as editable. TableChecks loads them through the shared SQLCheckQueries
        /// helper.
        /// </summary>
        public SQLCheckSupport CheckSupport => SQLCheckSupport.Editable;

        public List<SQLCheck> TableChecks(ConnectionInterface connection, SQLItem item)
        {
            return SQLCheckQueries.ClickHouse(connection, item);
        }

        /// <summary>
        /// The insert and delete check builders both target the table named by NameForQuery. Insert
        /// delegates to ClickHouseInsert, and delete emits a DROP CONSTRAINT through
        /// SQLCheck.DropQuery.
        /// </summary>
        public string AlterTableInsertCheckQuery(SQLItem item, RowInterface row)
        {
            var tableName = NameForQuery(item);
            return ClickHouseInsert(row, item, tableName);
        }
        
        public string AlterTableDeleteCheckQuery(SQLItem item, RowInterface row)
        {
            var tableName = NameForQuery(item);
            return SQLCheck.DropQuery(row, tableName, DatabaseUtils.AddDoubleQuote, "CONSTRAINT");
        }
        /// <summary>
        /// Only items of type "table" get a column query: position, name, type and comment from
        /// system.columns, aliased to the names the structure editor reads (ordinal_position,
        /// column_name, data_type, comment). Other types get an empty string.
        /// </summary>
        public string TableStructureQuery(SQLItem item)
        {
            if (item.Type == "table")
            {
                return "SELECT position as ordinal_position, name as column_name, type as data_type, comment" +
                        " FROM system.columns WHERE database=" + StringUtils.SingleQuote(item.Schema) + 
                        " AND table=" + StringUtils.SingleQuote(item.Name) + ";";
            }
            return "";
        }
        public string TableIndexQuery(SQLItem item)
        {
            return "SELECT i.name AS index_name, " +
                                        "i.type_desc AS index_algorithm, " +
                                        "CASE i.is_unique " +
                                        "WHEN 1 THEN 'TRUE' " +
                                        "ELSE 'FALSE' " +
                                        "END AS is_unique, " +
                                        "ac.Name AS column_name " +
                                        "FROM sys.tables AS t " +
                                        "INNER JOIN sys.indexes AS i ON t.object_id = i.object_id " +
                                        "INNER JOIN sys.index_columns AS ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
                                        "INNER JOIN sys.all_columns AS ac ON ic.object_id = ac.object_id AND ic.column_id = ac.column_id " +
                                        "WHERE t.name = " + item.Name.AddSingleQuote() +
                                        " AND SCHEMA_NAME(t.schema_id) = " + item.Schema.AddSingleQuote() + ";";
        }

        /// <summary>
        /// When an estimate is asked for and there is no condition, rows are summed over active
        /// parts in system.parts, with no trailing semicolon. Otherwise an exact count() is built,
        /// and a non-empty condition is appended verbatim after WHERE.
        /// </summary>
        public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering)
        {
            if (estimmate && string.IsNullOrWhiteSpace(condition))
            {
                return  "SELECT sum(rows) FROM system.parts WHERE active = 1 AND database = " 
                        + StringUtils.SingleQuote(item.Schema) + 
                        " AND table = " + StringUtils.SingleQuote(item.Name);
            }
            string conditionString = "";
            if (condition != "")
            {
                conditionString = " WHERE " + condition;
            }
            return "select count() from " + StringUtils.DoubleQuote(item.Schema) + "." 
                    + StringUtils.DoubleQuote(item.Name) + conditionString + ";";
        }

        /// <summary>
        /// These three methods return empty strings, so no transaction statements are produced for
        /// this driver.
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
        /// Builds one ALTER TABLE ... UPDATE mutation for a single edited row. SET values come from
        /// the edited data, and the WHERE filter comes from the row's original primary-key values.
        /// </summary>
        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            var queries = new List<string>();
            var primary = item.GetPrimaryKeys(row);
            var columns = row.ColumnChanges(item);
            var changes = new List<string>();
            foreach (var col in columns)
            {
                // A constant (an SQL expression chosen for the cell) is inserted verbatim, without
                // quoting.
                if (row.Constant(col.Index) is { } constant)
                {
                    changes.Add(StringUtils.DoubleQuote(col.Name) + " = " + constant);
                    continue;
                }
                if (row.EditedRaw(col.Index) is { } value)
                {
                    var stringTypes = new List<DataType>()
                    {
                        DataType.CH_Array,
                        DataType.CH_Enum,
                        DataType.CH_Tuple
                    };
                    // Numeric columns holding a numeric literal, and Array, Enum and Tuple
                    // columns, are written unquoted. Every other value is single quoted and
                    // escaped, and an edited value of null becomes NULL.
                    if (((col.IsNumeric() && DatabaseUtils.IsNumericLiteral(value)) || stringTypes.Contains(col.Type)))
                    {
                        changes.Add($"{StringUtils.DoubleQuote(col.Name)} = {value}");
                    }
                    else
                    {
                        changes.Add($"{StringUtils.DoubleQuote(col.Name)} = {QuoteMutationValue(value)}");
                    }
                }
                else
                {
                    changes.Add(StringUtils.DoubleQuote(col.Name) + " = NULL");
                }
            }
            // Example: editing name to Bob where id is 5 gives ALTER TABLE "db"."t" UPDATE "name"
            // = 'Bob' WHERE "id" = 5;
            var setClause = "ALTER TABLE " + NameForQuery(item) + " UPDATE " + string.Join(", ", changes) + " WHERE ";
            var filters = new List<string>();
            foreach (var column in primary)
            {
                // Filters use the row's original raw value, not the edited one, so changing a key
                // column still matches the stored row.
                var raw = row.Raw(column.Index);
                if (raw == null)
                {
                    filters.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " IS NULL");
                    continue;
                }
                var stringTypes = new List<DataType>()
                {
                    DataType.CH_Array,
                    DataType.CH_Enum,
                    DataType.CH_Tuple
                };
                // Numeric, Array, Enum and Tuple key values are compared unquoted. IPv4 and IPv6
                // keys are compared through toIPv4 or toIPv6 on the escaped, quoted text, and
                // everything else is compared as a quoted string.
                if (column.IsNumeric() || stringTypes.Contains(column.Type))
                {
                    filters.Add($"{StringUtils.DoubleQuote(column.Name)} = {raw}");
                    continue;
                }
                if (column.Type == DataType.CH_IPv4)
                {
                    var escapedValue = Escape(raw);
                    filters.Add($"{StringUtils.DoubleQuote(column.Name)} = toIPv4({StringUtils.SingleQuote(escapedValue)})");
                    continue;
                }
                if (column.Type == DataType.CH_IPv6)
                {
                    var escapedValue = Escape(raw);
                    filters.Add($"{StringUtils.DoubleQuote(column.Name)} = toIPv6({StringUtils.SingleQuote(escapedValue)})");
                    continue;
                }
                filters.Add($"{StringUtils.DoubleQuote(column.Name)} = {QuoteMutationValue(raw)}");
            }
            var updateQuery = setClause + string.Join(" AND ", filters) + ";";
            
            queries.Add(updateQuery);
            return queries;
        }

        public List<string> UpdateUserQuery(SQLUser user)
        {
            return new List<string>();
        }

        /// <summary>
        /// Returns an empty list for no rows. Otherwise it returns one mutation covering all rows.
        /// </summary>
        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            if (rows.Count == 0)
            {
                return new List<string>();
            }
            var firstRow = rows[0];
            // Key columns are resolved from the first row only, and the same column indexes are
            // then read from every row.
            var primary = item.GetPrimaryKeys(firstRow);

            var wheres = new List<string>();

            foreach (var row in rows)
            {
                var w = new List<string>();
                foreach (var pk in primary)
                {
                    var value = row.Raw(pk.Index);
                    if (value == null)
                    {
                        w.Add(StringUtils.DoubleQuote(pk.Name) + " IS NULL");
                        continue;
                    }
                    if (pk.IsNumeric())
                    {
                        w.Add($"{StringUtils.DoubleQuote(pk.Name)} = {value}");
                        continue;
                    }
                    w.Add(StringUtils.DoubleQuote(pk.Name) + " = " + QuoteMutationValue(value));
                }
                // Each row's key tests are joined with AND and wrapped in parentheses. Two rows
                // with ids 1 and 2 give ("id" = 1) OR ("id" = 2).
                var where = "(" + string.Join(" AND ", w) + ")";
                wheres.Add(where);
            }
            // ClickHouse doesn't support multi deletion, so will combine it all where clause into 1
            var whereClause = string.Join(" OR ", wheres);
            var deleteQuery = "ALTER TABLE " + NameForQuery(item) + " DELETE WHERE " + whereClause + ";";
            return new List<string>
            {
                deleteQuery
            };
        }

        /// <summary>
        /// Uses only the columns the row reports as changed, then hands off to the overload below.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            var columns = row.ColumnChanges(item);
            return InsertRowQuery(item, row, columns);
        }
        /// <summary>
        /// Turns one row into a literal value tuple, then passes it to InsertRowsQuery with ERROR
        /// handling, so no conflict clause is added.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns)
        {
            var values = new List<string>();

            foreach (var column in columns)
            {
                // Constants go in verbatim. A null last value becomes NULL.
                if (row.Constant(column.Index) is { } value)
                {
                    values.Add(value);
                    continue;
                }
                var raw = row.LastRaw(column.Index);
                if (raw == null)
                {
                    values.Add("NULL");
                    continue;
                }
                // An empty string in a bool or numeric column becomes NULL rather than a quoted
                // empty string.
                if (column.IsBool() || column.IsNumeric())
                {
                    if (raw == "")
                    {
                        values.Add("NULL");
                        continue;
                    }
                }

                if (column.IsNumeric() && DatabaseUtils.IsNumericLiteral(raw))
                {
                    values.Add(raw);
                    continue;
                }

                // Array values are written verbatim as array literals. An empty value or the word
                // NULL in any case becomes NULL.
                if ((column.Type == DataType.CH_Array))
                {
                    if (raw.ToUpper() == "NULL" || raw.Length == 0)
                    {
                        values.Add("NULL");
                        continue;
                    }
                    values.Add(raw);
                    continue;
                }
                // Any remaining value, including non-numeric text in a numeric column, is escaped
                // and single quoted.
                var escapedValue = Escape(raw);
                values.Add("'" + escapedValue + "'");
            }
            var query = InsertRowsQuery(item, new List<List<string>> { values }, columns, SQLOnDuplicate.ERROR);
            return query;
        }

        /// <summary>
        /// Splits the value tuples into INSERT statements of at most about 256,000 UTF-8 bytes of
        /// tuple text each. An empty values list gives an empty list.
        /// </summary>
        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            var columnString = columns.Select(e => DatabaseUtils.AddDoubleQuote(e.Name)).ToList();
            var onDuplicateString = "";
            // With UPDATE, the clause lists the item's primary columns, or every inserted column
            // when no primary is known. It then sets each column to excluded.<column>. The clause
            // is appended after the values of every batch.
            if (onDuplicate == SQLOnDuplicate.UPDATE)
            {
                var primary = item.Primary;
                if (primary.Count == 0)
                {
                    primary = columnString;
                }
                var primaryString = string.Join(", ", primary.Select(o => StringUtils.DoubleQuote(o)));
                onDuplicateString = " ON CONFLICT (" + primaryString + ")"
                    + " DO UPDATE SET " + string.Join(",", columnString.Select(field => $"{field} = excluded.{field}"));
            }
            var queries = new List<string>();
            var valueStrings = values.Select(valueGroup =>
                "(" + string.Join(", ", valueGroup) + ")"
            );
            var currentSize = 0;
            var batchValues = new List<string>();
            foreach (var valueString in valueStrings)
            {
                var valueStringSize = System.Text.Encoding.UTF8.GetByteCount(valueString);
                // Prevent the query from being too large
                if (currentSize + valueStringSize > 256_000 && batchValues.Count > 0)
                {
                    queries.Add("INSERT INTO " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote()
                        + " (" + string.Join(", ", columnString) + ") VALUES\n"
                        + string.Join(",\n", batchValues)
                        + onDuplicateString + ";");
                    batchValues.Clear();
                    currentSize = 0;
                }
                batchValues.Add(valueString);
                currentSize += valueStringSize;
            }
            // Emits the last partial batch. Without this, the tail rows would be dropped.
            if (batchValues.Count > 0)
            {
                queries.Add("INSERT INTO " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote()
                        + " (" + string.Join(", ", columnString) + ") VALUES\n"
                        + string.Join(",\n", batchValues)
                        + onDuplicateString + ";");
            }
            return queries;
        }

        /// <summary>
        /// Uses LastName, the item's current name, and adds RESTART IDENTITY and CASCADE when the
        /// item asks for them.
        /// </summary>
        public List<string> TruncateItemQuery(SQLItem item)
        {
            var truncateQuery = "TRUNCATE TABLE " + item.Schema.AddDoubleQuote() + "." + item.LastName.AddDoubleQuote();
            if (item.WillRestartIdentity)
            {
                truncateQuery += " RESTART IDENTITY";
            }
            if (item.WillCascade)
            {
                truncateQuery += " CASCADE";
            }
            truncateQuery += ";";
            return new List<string>
            {
                truncateQuery
            };
        }
        /// <summary>
        /// Builds creation DDL from the item's edited state. A trailing semicolon is ensured on the
        /// stored statement text first, so an empty statement becomes ";".
        /// </summary>
        public List<string> InsertItemQuery(SQLItem item) {
            var query = (item.LastCreationStatement?.Trim() ?? "");
            if (query.Length == 0 || query.Last() != ';')
            {
                query += ";";
            }
            // For views the stored statement is the SELECT body. It is prefixed with CREATE VIEW
            // or CREATE MATERIALIZED VIEW and the current name.
            if (item.Type == "view") 
            {
                var cmd = new List<string>();
                cmd.Add("CREATE VIEW " + item.Schema.AddDoubleQuote() + "." + item.LastName.AddDoubleQuote() + " AS " + query);
                return cmd;
            }
            if (item.Type == "materializedview")
            {
                var cmd = new List<string>();
                cmd.Add("CREATE MATERIALIZED VIEW " + item.Schema.AddDoubleQuote() + "." + item.LastName.AddDoubleQuote() + " AS " + query);
                return cmd;
            }
            // A function's stored statement is used as the whole command.
            if (item.Type == "function")
            {
                return new List<string> { query };
            }
            else {
                var queries = new List<string>();
                // Any column with a non-blank new_sequence value first gets a CREATE SEQUENCE IF
                // NOT EXISTS statement, ordered before the CREATE TABLE.
                foreach (var column in item.WillInsertColumns)
                {
                    if (column.LastRaw("new_sequence") is string seqName && !string.IsNullOrWhiteSpace(seqName))
                    {
                        var createSeqQuery = "CREATE SEQUENCE IF NOT EXISTS " + StringUtils.DoubleQuote(item.Schema) + "." + StringUtils.DoubleQuote(seqName) + ";";
                        queries.Add(createSeqQuery);
                    }
                }
                var query2s = new List<string>();
                var mainQuery = "CREATE TABLE " + StringUtils.DoubleQuote(item.Schema) + "." + StringUtils.DoubleQuote(item.LastName) + " (";
                foreach (var column in item.WillInsertColumns)
                {
                    // Only columns that have both a name and a type are written. Each column is
                    // followed by a comma, which is trimmed once all parts are joined.
                    if (column.LastRaw("column_name") is string columnName && column.LastRaw("data_type") is string columnType)
                    {
                        var comment = column.LastRaw("comment");
                        var commentString = comment == null || string.IsNullOrWhiteSpace(comment) ? "" : " COMMENT " + StringUtils.SingleQuote(comment);
                        mainQuery += StringUtils.DoubleQuote(columnName) + " " + columnType + commentString;

                        var check = column.LastRaw("check")?.Trim() ?? "";
                        if (check.Length > 0)
                        {
                            // A non-blank check becomes a table constraint named <column>_check.
                            // All constraints come after the column list.
                            query2s.Add("CONSTRAINT " + DatabaseUtils.AddDoubleQuote(columnName + "_check") + " CHECK (" + check + ")");
                        }
                        mainQuery += ",";
                    }
                }
                foreach (var q2 in query2s) {
                    mainQuery += q2 + ",";
                }
                // Example: id UInt32 and name String with check length(name)>0 give CREATE TABLE
                // "db"."t" ("id" UInt32,"name" String,CONSTRAINT "name_check" CHECK
                // (length(name)>0)) followed by ENGINE=MergeTree ORDER BY "id".
                mainQuery = mainQuery.TrimEnd(',');
                mainQuery += ")";
                mainQuery += "\nENGINE=MergeTree";
                // The MergeTree sorting key is always the first listed column's name. When there
                // are no columns, no ORDER BY is added.
                if (item.WillInsertColumns.Count > 0) 
                {
                    if (item.WillInsertColumns[0].LastRaw("column_name") is string key)
                    {
                        mainQuery += " ORDER BY " + StringUtils.DoubleQuote(key);
                    }
                }
                mainQuery += ";";
                queries.Add(mainQuery);
                return queries;
            }
        }
        /// <summary>
        /// Builds one DROP statement for the item, with IF EXISTS when asked and CASCADE when the
        /// item requests it.
        /// </summary>
        public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
        {
            var ifExistString = "";
            if (ifExist)
            {
                ifExistString = " IF EXISTS";
            }
            // Materialized views are stored as TABLE in the catalog, so DROP TABLE is the right verb.
            var typeNameForQuery = item.Type == "materializedview"
                ? "TABLE"
                : item.GetTypeString();
            string deleteQuery;
            // Functions are dropped by name plus their argument list, and the name is not quoted.
            if (typeNameForQuery == "FUNCTION")
            {
                var obj = item.Name + "(" + item.Args + ")";
                var q = new List<string>();
                q.Add("DROP " + typeNameForQuery + ifExistString + " " + StringUtils.DoubleQuote(item.Schema) + "." + obj + ";");
                return q;
            }
            if (typeNameForQuery.ToLower().Contains("foreign"))
            {
                deleteQuery = "DROP FOREIGN " + typeNameForQuery + ifExistString + " " + StringUtils.DoubleQuote(item.Schema) + "." + StringUtils.DoubleQuote(item.Name);
            }
            else
            {
                deleteQuery = "DROP " + typeNameForQuery + ifExistString + " " + StringUtils.DoubleQuote(item.Schema) + "." + StringUtils.DoubleQuote(item.Name);
            }
            if (item.WillCascade)
            {
                deleteQuery += " CASCADE";
            }
            deleteQuery += ";";
            return new List<string>
            {
                deleteQuery
            };
        }
        /// <summary>
        /// The target is only the new name, without a database prefix.
        /// </summary>
        public List<string> RenameItemQuery(SQLItem item)
        {
            var renameQuery = "RENAME TABLE " + NameForQuery(item) + " TO " + StringUtils.DoubleQuote(item.LastName) + ";";
            return new List<string>
            {
                renameQuery,
            };
        }
        private List<string> UpdatePrimaryItemQuery(SQLItem item)
        {
            return new List<string>();
        }
        /// <summary>
        /// Column changes are split in two. ADD, DROP and MODIFY clauses are gathered and emitted
        /// last as one ALTER TABLE joined by commas. Renames, type changes and comment changes each
        /// become a separate statement listed first.
        /// </summary>
        public List<string> AlterItemQuery(SQLItem item)
        {
            var alterQueries = new List<string>();

            var requests = new List<string>();
            foreach (var column in item.WillUpdateColumns)
            {
                // A column marked for deletion contributes only its DROP COLUMN clause. Its other
                // edits are ignored.
                if (column.WillDelete)
                {
                    var q = AlterColumnDropColumnQuery(item, column);
                    if (!string.IsNullOrEmpty(q))
                    {
                        requests.Add(q);
                    }
                    continue;
                }

                if (column.IsModified("column_name"))
                {
                    var renameQueries = AlterColumnRenameColumnQuery(item, column);
                    alterQueries.AddRange(renameQueries);
                }
                // A position change emits MODIFY COLUMN with the column's type, which also carries
                // any type change, so the separate type statement is built only when the position
                // did not change.
                if (column.IsModified("ordinal_position"))
                {
                    var q = AlterColumnSetOrdinalPositionQuery(item, column);
                    if (!string.IsNullOrEmpty(q))
                    {
                        requests.Add(q);
                    }
                }
                else if (column.IsModified("data_type"))
                {
                    var alterTypeQueries = AlterColumnDataTypeColumnQuery(item, column);
                    alterQueries.AddRange(alterTypeQueries);
                }
                
                if (column.IsModified("comment"))
                {
                    var setCommentQueries = AlterColumnSetCommentQuery(item, column);
                    alterQueries.AddRange(setCommentQueries);
                }
            }

            // Each new column adds an ADD COLUMN clause to the combined ALTER. A column without a
            // name yields an empty string, which is skipped.
            foreach (var column in item.WillInsertColumns)
            {
                var columnQuery = AlterColumnInsertColumnQuery(item, column);
                if (!string.IsNullOrEmpty(columnQuery))
                {
                    requests.Add(columnQuery);
                }

                var seqQuery = AlterColumnCreateSeqQuery(item, column);
                if (!string.IsNullOrEmpty(seqQuery))
                {
                    alterQueries.Append(seqQuery);
                }
            }

            var primary = item.EditedPrimary;
            if (primary != null && !primary.SequenceEqual(item.Primary))
            {
                var primaryQueries = UpdatePrimaryItemQuery(item);
                requests.AddRange(primaryQueries);
            }
            // Example: dropping a and adding b String FIRST gives ALTER TABLE "db"."t" with DROP
            // COLUMN "a" and ADD COLUMN "b" String FIRST, joined by a comma and a newline.
            if (requests.Count > 0) {
                var alterTableQuery = "ALTER TABLE " + NameForQuery(item) + "\n" + string.Join(",\n", requests) + ";";
                alterQueries.Add(alterTableQuery);
            }
            return alterQueries;
        }
        /// <summary>
        /// The type defaults to the text "unknown" when none was entered. A resolved empty
        /// after-column adds FIRST, a name adds AFTER it, and null adds no position.
        /// </summary>
        private string AlterColumnInsertColumnQuery(SQLItem item, RowInterface row)
        {
            var columnName = row.EditedRaw("column_name");
            var columnType = row.EditedRaw("data_type") ?? "unknown";
            if (columnName == null)
            {
                return "";
            }
            var alterQuery = "ADD COLUMN " + StringUtils.DoubleQuote(columnName) + " " + columnType;
            if (item.ResolveInsertedStructurePositionAfterColumn(row) is string afterColumn)
            {
                if (afterColumn.Length == 0)
                {
                    alterQuery += " FIRST";
                }
                else
                {
                    alterQuery += " AFTER " + StringUtils.DoubleQuote(afterColumn);
                }
            }
            return alterQuery;
        }

        private string AlterColumnCreateSeqQuery(SQLItem item, RowInterface row)
        {
            if (row.LastRaw("new_sequence") is string seqName && !string.IsNullOrWhiteSpace(seqName))
            {
                return "CREATE SEQUENCE IF NOT EXISTS " + StringUtils.DoubleQuote(item.Schema) + "." + StringUtils.DoubleQuote(seqName) + ";";
            }
            return "";
        }
        /// <summary>
        /// Drops by the column's original name. A missing name becomes an empty quoted identifier.
        /// </summary>
        private string  AlterColumnDropColumnQuery(SQLItem item, RowInterface row)
        {
            var columnName = row.Raw("column_name") ?? "";
            var alterQuery = "DROP COLUMN " + StringUtils.DoubleQuote(columnName);
            return alterQuery;
        }
    
        /// <summary>
        /// Uses the original raw name as the source and the edited name as the target.
        /// </summary>
        private List<string> AlterColumnRenameColumnQuery(SQLItem item, RowInterface row)
        {
            var columnName = row.Raw("column_name") ?? "";
            var newColumnName = row.EditedRaw("column_name") ?? "";
            var renameQuery = "ALTER TABLE " + NameForQuery(item) + " RENAME COLUMN " + StringUtils.DoubleQuote(columnName) + " TO " + StringUtils.DoubleQuote(newColumnName) + ";";
            return new List<string> { renameQuery };
        }
        /// <summary>
        /// Uses the column's last name and type, so a column renamed in the same edit is addressed
        /// by its new name. The rename statement is listed earlier in AlterItemQuery's output.
        /// </summary>
        private List<string> AlterColumnDataTypeColumnQuery(SQLItem item, RowInterface row)
        {
            var columnName = row.LastRaw("column_name") ?? "";
            var dataType = row.LastRaw("data_type") ?? "";
            var alterQuery = "ALTER TABLE " + NameForQuery(item) + " ALTER COLUMN " + StringUtils.DoubleQuote(columnName) + " TYPE " + dataType + ";";
            return new List<string> { alterQuery };
        }
        /// <summary>
        /// Returns an empty string when the name or type is missing, and AlterItemQuery then skips
        /// it. A null AfterColumn emits no position, an empty one emits FIRST, and otherwise the
        /// name is resolved through the item's structure. A resolution that is null or empty adds
        /// no position.
        /// </summary>
        private string AlterColumnSetOrdinalPositionQuery(SQLItem item, RowInterface row)
        {
            var columnName = row.LastRaw("column_name") ?? "";
            var dataType = row.LastRaw("data_type") ?? "";
            if (string.IsNullOrEmpty(columnName) || string.IsNullOrEmpty(dataType))
            {
                return "";
            }
            var alterQuery = "MODIFY COLUMN " + StringUtils.DoubleQuote(columnName) + " " + dataType;
            
            if (row.AfterColumn == null)
            {
                return alterQuery;
            }
            else if (string.IsNullOrEmpty(row.AfterColumn))
            {
                alterQuery += " FIRST";
            }
            else if (item.ResolveStructurePositionAfterColumn(row.AfterColumn) is string afterColumn
                     && afterColumn.Length > 0)
            {
                alterQuery += " AFTER " + StringUtils.DoubleQuote(afterColumn);
            }
            return alterQuery;
        }

        /// <summary>
        /// An empty or missing column name yields no statement. A missing comment becomes an empty
        /// quoted string, so the comment is cleared.
        /// </summary>
        private List<string> AlterColumnSetCommentQuery(SQLItem item, RowInterface row)
        {
            var alterQueries = new List<string>();
            var columnName = row.LastRaw("column_name");
            var comment = row.LastRaw("comment") ?? "";
            if (columnName == null || columnName == "")
            {
                return new List<string>();
            }
            if (comment == null)
            {
                alterQueries.Add("ALTER TABLE " + NameForQuery(item) + " COMMENT COLUMN " + StringUtils.DoubleQuote(columnName) + " IS NULL");
            }
            else
            {
                alterQueries.Add("ALTER TABLE " + NameForQuery(item) + " COMMENT COLUMN " + StringUtils.DoubleQuote(columnName) + " " + StringUtils.SingleQuote(comment));
            }
            return alterQueries;
        }
        /// <summary>
        /// Replaces the view using the stored SELECT text as its body.
        /// </summary>
        public List<string> AlterTableUpdateViewQuery(SQLItem item)
        {
            var usql = new List<string>();
            usql.Add("CREATE OR REPLACE VIEW " + NameForQuery(item) + " AS " + item.LastCreationStatement);
            return usql;
        }
        /// <summary>
        /// The stored statement is used as the whole command.
        /// </summary>
        public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
        {
            var usql = new List<string>();
            usql.Add(item.LastCreationStatement);
            return usql;
        }

        /// <summary>
        /// Capability flags the caller reads to choose which features to offer. Schemas, functions,
        /// sequences and indexes are reported absent, while table columns are supported.
        /// </summary>
        public bool HasSchema => false;
        public bool HasFunction { get; } = false;
        public bool HasSequences { get; } = false;
        public bool HasIndex { get; } = false;
        public bool HasTableColumn { get; } = true;
        public bool CanFilterProcessesInDatabase { get; } = false;
        /// <summary>
        /// Offers one choice, an empty key labelled Default.
        /// </summary>
        public List<Dictionary<string, string>> SupportedEncodings()
        {
            return [
                    new Dictionary<string, string>()
                    {
                        { "", "Default"},
                    }
            ];
        }
        /// <summary>
        /// Only records the choice for CurrentEncoding. No statement is sent to the server.
        /// </summary>
        public string ChangeEncoding(string encoding)
        {
            Encoding = encoding;
            return encoding;
        }
        public string CurrentEncoding() => Encoding;
        private string Encoding = "";
        public bool CanKillQuery { get; } = false;
        public List<string> ProcessListQuery(List<string> databases)
        {
            return new List<string>();
        }
        /// <summary>
        /// Builds KILL &lt;spid&gt; for each row whose spid value is a string, and skips other
        /// rows. The value is inserted verbatim.
        /// </summary>
        public List<string> KillProcessQuery(List<RowInterface> rows)
        {
            var queries = new List<string>();
            foreach (var row in rows)
            {
                if (row.Raw("spid") is string spid)
                {
                    var query = "KILL " + spid + ";";
                    queries.Add(query);
                }
            }
            return queries;
        }
        /// <summary>
        /// CREATE TABLE ... AS copies the source table's structure under WillCloneWithName. The
        /// INSERT ... SELECT copy of the rows is added only when data is to be cloned.
        /// </summary>
        public List<string> CloneItemQuery(SQLItem item)
        {
            var original = DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name);
            var cloned = DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.WillCloneWithName);
            var queries = new List<string>() { "CREATE TABLE " + cloned + " AS " + original + ";" };
            if (item.WillCloneWithData)
            {
                queries.Add("INSERT INTO " + cloned + " SELECT * FROM " + original + ";");
            }
            return queries;
        }
        /// <summary>
        /// Leaves the item's foreign keys untouched.
        /// </summary>
        public void LoadTableForeignKey(SQLItem item) { }
        // Clickhouse does not support foreign key according to the document
        public bool CanIgnoreForeignKeyOnDelete { get; } = false;
        public bool CanCascadeOnDelete { get; } = false;
        public bool CanRestartIdentityOnTruncate { get; } = false;
        public bool CanCascadeOnTruncate { get; } = false;
        public bool ShouldDisableForeignKeyCheck { get; } = false;
        public bool CanCreateTable { get; } = true;
        public bool CanCreateView { get; } = true;
        public bool CanCreateMaterializedView { get; } = false;
        public bool CanCreateFunction { get; } = false;
        public bool HasUserManagement { get; } = false;
        public Dictionary<string, string> VersionsSupported() => new Dictionary<string, string>();
        public List<string> DumpDatabaseOptions() => new List<string>();
        public List<string> DumpDatabaseDefaultOptions() => new List<string>();
        public List<string> RestoreDatabaseOptions() => new List<string>();
        public List<string> RestoreDatabaseDefaultOptions() => new List<string>();
        public bool SupportBackupAndRestore { get; } = false;
        public bool AllowAlterColumnPosition { get; } = true;
        /// <summary>
        /// Drops the named constraint on the child table.
        /// </summary>
        public List<string> AlterTableDeleteContraint(SQLForeignKey key)
        {
            var q = new List<string>();
            q.Add("ALTER TABLE " + key.ChildSchema.AddDoubleQuote() + "." + key.ChildName.AddDoubleQuote() + 
                " DROP CONSTRAINT " + key.ConstraintName.AddDoubleQuote() + ";");
            return q;
        }

        /// <summary>
        /// Builds ADD FOREIGN KEY from the child and parent column lists. ON UPDATE and ON DELETE
        /// are added only when set to something other than NO ACTION.
        /// </summary>
        public List<string> AlterTableInsertConstraint(SQLForeignKey key)
        {
            var childColumn = string.Join(",", key.ChildColumns.Select(column => DatabaseUtils.AddDoubleQuote(column)));
            var parentColumn = string.Join(",", key.ParentColumns.Select(column => DatabaseUtils.AddDoubleQuote(column)));
            var q = "ALTER TABLE " + key.ChildSchema.AddDoubleQuote() + "." + key.ChildName.AddDoubleQuote() +
                " ADD FOREIGN KEY (" + childColumn + ") REFERENCES " + key.ParentSchema.AddDoubleQuote() + "." + key.ParentName.AddDoubleQuote() +
                " (" + parentColumn + ")";
            if (!string.IsNullOrEmpty(key.OnUpdate) && key.OnUpdate != "NO ACTION")
            {
                q += " ON UPDATE " + key.OnUpdate;
            }
            if (!string.IsNullOrEmpty(key.OnDelete) && key.OnDelete != "NO ACTION")
            {
                q += " ON DELETE " + key.OnDelete;
            }
            return new List<string>{ q + ";" };
        }

        public bool SupportSQLExportOptions { get; } = true;
        public bool SupportLimitQueryRowsReturned { get; } = false;
        private bool IsVersionGreaterThanOrEqualWith(int version)
        {
            if (!string.IsNullOrEmpty(Version))
            {
                var allVersion = Version.Split(' ');
                for (var i = 0; i < allVersion.Length; i += 1)
                {
                    if (allVersion[i].Length == 4)
                    {
                        if (allVersion[i].StartsWith("201") || allVersion[i].StartsWith("200"))
                        {
                            if (int.TryParse(allVersion[i], out var ver))
                            {
                                return ver >= version;
                            }
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Sums bytes and rows over active parts, grouped per table. The schema argument, not the
        /// database argument, selects the ClickHouse database, following LoadSchemas.
        /// </summary>
        public List<string> AllTableStatistics(string database, string schema)
        {
            var q = new List<string>();
            q.Add("SELECT database, table as name, sum(bytes) AS total_size, sum(rows) AS estimated_row " + 
                "FROM system.parts WHERE active AND database=" + StringUtils.SingleQuote(schema) + "" 
                + "GROUP BY database, table;");
            return q;
        }
        /// <summary>
        /// Same aggregation as AllTableStatistics, limited to one table in the item's database.
        /// </summary>
        public List<string> TableStatistic(string database, SQLItem item)
        {
            var q = new List<string>();
            q.Add("SELECT database, table as name, sum(bytes) AS total_size, sum(rows) AS estimated_row " +
                "FROM system.parts WHERE active AND table=" + StringUtils.SingleQuote(item.Name) + 
                " AND database=" + StringUtils.SingleQuote(item.Schema) + "GROUP BY database, table;");
            return q;
        }
        /// <summary>
        /// Reads the owner, engine, total_rows and comment of every table in the database from
        /// system.tables.
        /// </summary>
        public List<string> TableOverview(string database, string schema)
        {
            var q = new List<string>();
            q.Add("SELECT database as owner, name, engine, total_rows as estimated_row, comment " +
                  "FROM system.tables WHERE database=" + StringUtils.SingleQuote(schema) + ";");
            return q;
        }
        /// <summary>
        /// Sets the table comment to the item's edited comment with MODIFY COMMENT.
        /// </summary>
        public List<string> AlterTableCommentOnTableQuery(SQLItem item)
        {
            var q = new List<string>();
            q.Add("ALTER TABLE " + NameForQuery(item) + " MODIFY COMMENT " + StringUtils.SingleQuote(item.LastComment));
            return q;
        }
        public bool AllowCommentOnTable { get; } = true;
        public void LoadItemMetaData(SQLItem item)
        {
            // Load primay item at first before virtual column
            // Because virtual column require
            LoadPrimary(item);
            LoadVirtualColumns(item);
            // MetaLoaded is set whether or not the two queries succeeded, or ran at all for lack
            // of a connection.
            item.MetaLoaded = true;
        }

        public bool HasTrigger { get; } = false;
        public bool HasLazyLoadItems { get; } = true;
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
        public bool HasCrossDatabaseForeignKey { get; } = false;

        /// <summary>
        /// Builds the "database"."table" form used by most generated statements, taken from the
        /// item's original Schema and Name.
        /// </summary>
        private string NameForQuery(SQLItem item)
        {
            return StringUtils.DoubleQuote(item.Schema) + "." + StringUtils.DoubleQuote(item.Name);
        }
    }
}
