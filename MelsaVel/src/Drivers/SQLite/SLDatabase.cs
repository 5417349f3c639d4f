using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Drivers.SQLite
{
    /// <summary>
    /// Holds one native database handle and at most one connection wrapper at a time. Connect fills
    /// both and Close clears both, so every member that reads _connection treats null as "not
    /// connected".
    /// </summary>
    internal class SLDatabase : DatabaseInterface, CheckInterface, CloneUnsupportedInterface
    {
        private ConnectionInterface _connection; // not clear to set null sometimes
        /// <summary>
        /// Raw sqlite3 database pointer written by sqlite3_open; 0 means no open database. The same
        /// value is handed to SLConnection as Pt, so the wrapper and this class share one handle,
        /// and Close is what releases it.
        /// </summary>
        private nint db = 0;

        //https://www.sqlite.org/versionnumbers.html
        [DllImport(@"arm64\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_open(byte[] fileName, ref nint db);

        /// <summary>
        /// sqlite3_close_v2 closes the handle, or defers the close until outstanding prepared
        /// statements are finalized, so Close can call it without first finalizing statements.
        /// </summary>
        [DllImport(@"arm64\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_close_v2(nint db);

        [DllImport(@"arm64\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_finalize(nint db);

        [DllImport(@"arm64\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_errcode(nint res);

        [DllImport(@"arm64\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_column_count(nint res);

        [DllImport(@"arm64\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint sqlite3_column_table_name(
            nint res,
            int index
        );

        [DllImport(@"arm64\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint sqlite3_column_database_name(
            nint res,
            int index
        );

        [DllImport(@"arm64\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_step(nint res);

        [DllImport(@"arm64\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint sqlite3_column_name(
            nint res,
            int index
        );

        [DllImport(@"arm64\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint sqlite3_errmsg(nint res);

        [DllImport(@"arm64\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint sqlite3_column_text(
            nint res,
            int index
        );

        [DllImport(@"arm64\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint sqlite3_column_blob(
            nint res,
            int index
        );

        [DllImport(@"arm64\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_column_bytes(
            nint res,
            int index
        );

        [DllImport(@"arm64\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_column_type(
            nint res,
            int index
        );

        [DllImport(@"arm64\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern nint sqlite3_column_decltype(
            nint res,
            int index
        );

        /// <summary>
        /// The query goes in as a byte array with an explicit length, and tail is a raw pointer, so
        /// the caller controls both encoding and how much of the buffer is compiled.
        /// </summary>
        [DllImport(@"arm64\sqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int sqlite3_prepare_v2(
            nint db,
            byte[] query,
            int length,
            ref nint statement,
            nint tail
        );

        /// <summary>
        /// The SQL string is marshalled as an ANSI LPStr, and callers in this class pass 0 for
        /// callback, argument and error-message pointer, so only the integer result code comes
        /// back.
        /// </summary>
        [DllImport(@"arm64\sqlite3.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int sqlite3_exec(
            nint db,
            [MarshalAs(UnmanagedType.LPStr)] string sql,
            nint callback,
            nint arg,
            nint errmsg
        );

        /// <summary>
        /// Bound by EntryPoint to the native sqlite3_key and sqlite3_rekey exports, while the C#
        /// names carry a sqlcipher_ prefix.
        /// </summary>
        [DllImport(@"arm64\sqlite3.dll", EntryPoint = "sqlite3_key", CallingConvention = CallingConvention.Cdecl)]
        static extern int sqlcipher_sqlite3_key(
            nint db,
            byte[] pKey,
            int nKey
        );

        [DllImport(@"arm64\sqlite3.dll", EntryPoint = "sqlite3_rekey", CallingConvention = CallingConvention.Cdecl)]
        static extern int sqlcipher_sqlite3_rekey(
            nint db,
            byte[] pKey,
            int nKey
        );

        //-----------------------------------

        public string Version { get; set; } = "";

        public bool EnableFunctionSection { get; set; }

        public bool EnableSequenceSection { get; set; }
        //-----------------------------------

        public bool Connect(ConnectionParams p)
        {
            // Cleared before opening because sqlite3_open writes the new handle into db by
            // reference.
            db = 0;
            // An empty or whitespace Host means there is no file to open, so the method returns
            // false without touching the native library.
            if(!string.IsNullOrWhiteSpace(p.Host))
            {
                // The path is passed as UTF-8 bytes, and a result code of 0 means the open
                // succeeded; any other code falls through to the final return false.
                var code = sqlite3_open(Encoding.UTF8.GetBytes(DatabaseFilePath(p)), ref db);
                if (code == 0)
                {
                    _connection = new SLConnection{
                        Pt = db,
                        IsBusy = false,
                    };

                    if (!string.IsNullOrEmpty(p.Pass))
                    {
                        string comand = "PRAGMA key = " + DatabaseUtils.AddDoubleQuote(p.Pass) + ";";
                        var state = sqlite3_exec(db, comand, 0, 0, 0);

                        if (state == 0)
                        {
                            sqlite3_exec (db, "PRAGMA cipher_migrate;", 0, 0, 0);
                        }
                        else
                        {
                            Close();
                            return false;
                        }
                    }

                    if (_connection != null)
                    {
                        Version = LoadVersion();
                        return true;
                    }
                    else
                    {
                        Close();
                        return false;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Resolves the file to open. Without Db it is Host itself; with Db it is Db placed in
        /// Host's directory. For example, Host "/data/main.db" with Db "other.db" gives
        /// "/data/other.db". A null directory from GetDirectoryName is replaced by "", which leaves
        /// Db as a relative path.
        /// </summary>
        public static string DatabaseFilePath(ConnectionParams p)
        {
            if (string.IsNullOrEmpty(p.Db))
            {
                return p.Host;
            }
            else
            {
                return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(p.Host) ?? "", p.Db);
            }
        }

        public void Close()
        {
            // The wrapper is dropped before the native close, so members that check _connection
            // see the closed state from this point on.
            _connection = null;
            sqlite3_close_v2(db);
            db = 0;
        }

        public bool Ping()
        {
            // A local file has no server to probe, so the ping always reports success.
            return true;
        }

        public string LastError()
        {
            if(_connection == null)
            {
                // Fixed message used whenever no connection wrapper exists, for example after a
                // failed Connect or after Close.
                return "Can't connect to database";
            }

            return _connection.ErrorString();
        }

        public ConnectionInterface? Connection()
        {
            return _connection;
        }

        public ConnectionInterface? AvailableConnection()
        {
            // Returns the single shared connection only when it exists and is not marked busy;
            // otherwise callers get null and must wait or retry.
            if (_connection == null
                || _connection.IsBusy)
            {
                return null;
            }

            return _connection;
        }

        public List<string> DataTypes()
        {
            // Type names offered for new columns. DefaultDataType returns "text", which is one of
            // them.
            return new List<string>{
                "datetime",
                "text",
                "varchar",
                "blob",
                "integer",
                "int",
                "num",
                "bigint",
            };
        }

        /// <summary>
        /// The element type is object? so that null entries can sit between the operator groups;
        /// consumers must accept nulls in this list.
        /// </summary>
        public List<object?> Operators()
        {
            //https://www.sqlite.org/lang_expr.html
            return new List<object?>
            {
                "=", "<>", "<", ">", "<=", ">=",
                null,
                "IN","NOT IN",
                null,
                "IS NULL","IS NOT NULL",
                null,
                "BETWEEN", "NOT BETWEEN",
                null,
                "LIKE",
                null,
                "Contains", "Not contains",
                null,
                "Has prefix", "Has suffix"
            };
        }

        //------- Driver protocol ------------------

        public string? SSLCipher()
        {
            // A local SQLite file has no TLS layer, so there is no cipher to report.
            return null;
        }

        public string ServerInfo()
        {
            // Returns the text built by LoadVersion during Connect; it is "" until a successful
            // Connect.
            return Version;
        }

        public SQLDriver Driver()
        {
            return SQLDriver.SQLite;
        }

        public string DefaultDataType()
        {
            return "text";
        }

        public string EscapeChar()
        {
            // Identifiers are quoted with a double quote, the character AddQuote wraps around
            // values.
            return "\"";
        }

        public string Escape(string value)
        {
            // With no connection the value comes back unchanged, because escaping is delegated to
            // the connection wrapper.
            if(_connection == null)
            {
                return value;
            }
            return _connection.Escape(value);
        }

        /// <summary>
        /// Wraps value in double quotes after escaping it through the connection. For example,
        /// value ab becomes "ab". When the connection is closed, the value is wrapped without any
        /// escaping.
        /// </summary>
        public string AddQuote(string value)
        {
            var esc = EscapeChar();
            if (_connection == null)
            {
                return esc + value + esc;
            }
            var escvalue = _connection.Escape(value);
            return esc + escvalue + esc;
        }

        public SQLResponse UseDatabase(string database)
        {
            // Switching, creating and dropping databases or schemas do not apply to a single-file
            // driver here, so these four members report success without running any SQL.
            return new SQLResponse(true,"");
        }

        public SQLResponse CreateDatabase(string database, string encoding, string collation)
        {
            return new SQLResponse(true,"");
        }

        public SQLResponse DropDatabase(string database)
        {
            return new SQLResponse(true,"");
        }

        public SQLResponse CreateSchema(string schema)
        {
            return new SQLResponse(true,"");
        }

        /// <summary>
        /// Runs TableListingQuery on the passed connection, not on _connection, and turns each
        /// result row into one SQLItem. databaseName is forwarded only as the ignored schema
        /// argument.
        /// </summary>
        public List<SQLItem> LoadTables(
            ConnectionInterface conn,
            string databaseName,
            string schemaName,
            bool lazyLoadItem)
        {
            var tables = new List<SQLItem>();
            var query = TableListingQuery(databaseName);

            var res = conn.Execute(new QueryParams(query, QueryType.Data));
            var rows = res.Rows;

            foreach(var row in rows)
            {
                // Reads the table_name alias first and falls back to a plain name column, with ""
                // when both are absent.
                var table_name = row.Raw("table_name") ?? row.Raw("name") ?? "";
                var database_name = "";
                // database_name is always empty, so name becomes "." followed by the table. For
                // example, table users gives ".users".
                var name = database_name + "." + table_name;

                // Lower-cased table_type decides the item type. "view" stays "view", "base table"
                // becomes "table", "materialized view" becomes "materializedview", and anything
                // else, including SQLite's own "table", becomes "table".
                var type = (row.Raw("table_type")??"").ToLower() switch
                {
                    "view" => "view",
                    "base table" => "table",
                    "materialized view" => "materializedview",
                    _ => "table",
                };

                var item = new SQLItem(name, database_name, table_name, type, this);

                tables.Add(item);
            }

            return tables;
        }

        //------- other ------------------

        public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            // A single "Tables" section is returned. Views come back inside it, tagged by their
            // type, because LoadTables returns both kinds.
            var tableSection = new SQLItemSection("Tables");

            tableSection.Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem);
            return new List<SQLItemSection>{ tableSection, };
        }

        public SQLResponse LoadPrimary(SQLItem item)
        {
            // Needs the stored connection; without it the item's Primary and PrimaryConstraint are
            // left untouched.
            if (_connection == null)
            {
                return new SQLResponse(false,"Connection is closed");
            }
            var tablePrimaryKeyMap = new Dictionary<string, List<string>>();
            var tablePrimaryConstraintMap = new Dictionary<string, string>();


            //https://stackoverflow.com/questions/26384624/sqlite-3-how-do-i-get-the-primary-key-of-a-table-and-list-the-primary-keys-of
            var query = "SELECT " + DatabaseUtils.AddSingleQuote(item.Name) + " as table_name, name AS column_name FROM pragma_table_info(" +
                DatabaseUtils.AddSingleQuote(item.Name) +
                ") WHERE pk >= 1 ORDER BY pk ASC;";

            var res = _connection.Execute(new QueryParams(query, QueryType.Data));
            var rows = res.Rows;
            // Results are keyed by "schema.table", and only an entry whose key equals item.Schema
            // + "." + item.Name is copied onto the item.
            var itemName = item.Schema + "." + item.Name;

            foreach (var row in rows)
            {
                var tableSchema = row.Raw("table_schema") ?? "";
                var tableName = row.Raw("table_name") ?? "";
                var columnName = row.Raw("column_name") ?? "";
                var constraintName = row.Raw("constraint_name") ?? "";
                // Built from table_schema and table_name read from each row, with "" for either
                // one missing, so this key must match itemName for the result to be used.
                var tableSchemaName = tableSchema + "." + tableName;

                if (!tablePrimaryKeyMap.ContainsKey(tableSchemaName))
                {
                    tablePrimaryKeyMap[tableSchemaName] = new List<string>();
                }

                // The constraint name is overwritten on every row, so the value from the last row
                // for a table is kept.
                tablePrimaryConstraintMap[tableSchemaName] = constraintName;
                tablePrimaryKeyMap[tableSchemaName].Add(columnName);
            }

            if (tablePrimaryKeyMap.Keys.Contains(itemName))
            {
                item.Primary = tablePrimaryKeyMap[itemName];
            }

            if (tablePrimaryConstraintMap.Keys.Contains(itemName))
            {
                item.PrimaryConstraint = tablePrimaryConstraintMap[itemName];
            }

            // Status 0 from the executed query counts as success, and the query's message is
            // passed through.
            return new SQLResponse(res.Status == 0, res.Message);
        }

        public string TableCreationQuery(SQLItem item)
        {
            // Returns the stored CREATE statement from sqlite_master.sql for the item's name,
            // under the column alias "Create Table".
            return "SELECT sql as \"Create Table\" FROM sqlite_master WHERE name=" + DatabaseUtils.AddSingleQuote(item.Name) + ";";
        }

        public List<string> TableCreationStatement(SQLItem item, 
            QueryResultInterface res, 
            bool dumpCompatible,
            bool includeSequencesAndDefineTypes = true)
        {
            // No statements are derived from the result here; the list is always empty.
            return new List<string>();
        }

        public (List<string>, List<string>) TableSequenceAndDefineTypeStatements(SQLItem item,
             QueryResultInterface res)
        {
            return (new List<string>(), new List<string>());
        }

        public string TableInfoQuery(SQLItem item)
        {
            // An empty string signals that there is no table-info query for this driver.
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

        /// <summary>
        /// Backup and restore produce no commands, matching SupportBackupAndRestore being false.
        /// </summary>
        public List<string> RestoreDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            return new List<string>();
        }

        public List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            return new List<string>();
        }

        /// <summary>
        /// Runs select sqlite_version() and prefixes the single value with "SQLite ". If the result
        /// does not have exactly one row, or there is no connection, the plain text "SQLite" is
        /// returned.
        /// </summary>
        private string LoadVersion()
        {
            if (_connection != null)
            {
                var res = _connection.Execute(new QueryParams("select sqlite_version();", QueryType.Data));
                if (res.Rows.Count == 1)
                {
                    var version = res.Rows[0]?.Raw(0) ?? "";
                    return "SQLite " + version;
                }
            }
            return "SQLite";
        }


        public List<SQLDatabase> LoadDatabases()
        {
            return new List<SQLDatabase>();
        }

        public List<string> LoadSchemas(string database, bool includeSystemSchema)
        {
            // One unnamed schema is reported, consistent with HasSchema being false, so callers
            // still get a single entry to iterate.
            return new List<string> { "" };
        }

        public string TableListingQuery(string schema)
        {
            // The schema argument is ignored. sqlite_master's type column is aliased to
            // table_type, and the WHERE clause filters on that alias to keep rows of type table or
            // view.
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

        public string SelectAllQuery(SQLItem item, List<string> columns)
        {
            // The column list is ignored, and every column is selected from the double-quoted
            // table name.
            return "SELECT * FROM " + DatabaseUtils.AddDoubleQuote(item.Name) + ";";
        }

        public bool SupportPaging(SQLItem item)
        {
            // Paging is always available because SelectQuery emits LIMIT and OFFSET.
            return true;
        }

        /// <summary>
        /// Builds SELECT, WHERE, ORDER BY, LIMIT and OFFSET in that order. For example, columns
        /// empty, item users with Primary ["id"], defaultOrderBy 1, limit 50 and offset 100 give:
        /// SELECT * FROM "users" ORDER BY "id" DESC LIMIT 50 OFFSET 100;
        /// </summary>
        public QueryParams SelectQuery(SQLItem item,
            List<string> columns,
            int offset,
            int limit,
            string orderBy,
            string where,
            bool allowFiltering,
            int defaultOrderBy)
        {
            var finalColumns = new List<string> { "*" };
            // A null or empty column list falls back to "*".
            if (columns != null && columns.Count > 0)
            {
                finalColumns = columns;
            }

            // Each named column is double-quoted, and a literal "*" is left unquoted so it still
            // means all columns.
            var fields = string.Join(",", finalColumns.Select(field => field != "*" ? field.DoubleQuote() : field));
            var query = "SELECT " + fields + " FROM " + DatabaseUtils.AddDoubleQuote(item.Name);

            if (!string.IsNullOrWhiteSpace(where))
            {
                // where is appended verbatim, so the caller must pass a complete, valid condition.
                query += " WHERE " + where;
            }

            if (orderBy == "")
            {
                // Default ordering uses the primary key only when defaultOrderBy is not 2. A value
                // of 0 orders ascending, and any other value orders every key column DESC.
                if (item.Primary.Count > 0 && defaultOrderBy != 2) //Not Order
                {
                    var defaultOrder = item.Primary.Select(column => defaultOrderBy != 0 ? column.DoubleQuote() + " DESC" : column.DoubleQuote());
                    var defaultOrderStr = string.Join(",", defaultOrder);
                    query += " ORDER BY " + defaultOrderStr;
                }
            }
            else
            {
                // A non-empty orderBy replaces the default ordering and is appended verbatim.
                query += " ORDER BY " + orderBy;
            }

            // A negative limit means no LIMIT clause.
            if (limit >= 0)
            {
                query += $" LIMIT {limit}";
            }
            if (offset >= 0)
            {
                if (limit < 0)
                {
                    // SQLite only accepts OFFSET after LIMIT, and LIMIT -1 means no upper bound.
                    // So offset 20 with limit -1 yields LIMIT -1 OFFSET 20.
                    query += " LIMIT -1";
                }
                query += $" OFFSET {offset}";
            }

            query += ";";

            return new QueryParams(query, QueryType.Data);
        }

        //------- Checks ------------------
        public SQLCheckSupport CheckSupport => SQLCheckSupport.ReadOnly;
        public List<SQLCheck> TableChecks(ConnectionInterface connection, SQLItem item)
        {
            // Check constraints are read by SQLCheckQueries.SQLite; CheckSupport marks them as
            // read-only here.
            return SQLCheckQueries.SQLite(connection, item);
        }

        public string AlterTableInsertCheckQuery(SQLItem item, RowInterface row)
        {
            // Check constraints cannot be added or dropped through this driver, so both builders
            // return "".
            return "";
        }

        public string AlterTableDeleteCheckQuery(SQLItem item, RowInterface row)
        {
            return "";
        }

        public string TableStructureQuery(SQLItem item)
        {
            var tableFunctionType = (item.Type == "view") ? "pragma_table_info" : "pragma_table_xinfo";
            return "SELECT name AS column_name, TYPE AS data_type, CASE \"notnull\" WHEN 1 THEN 'NO' ELSE 'YES' END AS is_nullable, dflt_value as column_default, name AS foreign_key FROM " + tableFunctionType + " (" + DatabaseUtils.AddSingleQuote(item.Name) + ");";
        }

        public string TableIndexQuery(SQLItem item)
        {
            return "SELECT il.name AS index_name, CASE il.\"unique\" WHEN 1 THEN 'TRUE' ELSE 'FALSE' END AS is_unique, ii.name AS 'column_name' FROM sqlite_master AS m, pragma_index_list (m.name) AS il, pragma_index_info (il.name) AS ii WHERE m.name = " + DatabaseUtils.AddSingleQuote(item.Name) + ";";
        }

        /// <summary>
        /// The estimate and allowFiltering flags are ignored, and counts are always exact. For
        /// example, condition "age &gt; 3" on users gives: select count(*) from "users" WHERE age
        /// &gt; 3;
        /// </summary>
        public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering)
        {
            var whereState = "";
            // Only an exactly empty condition omits WHERE; the condition text is otherwise
            // inserted verbatim.
            if(condition != "")
            {
                whereState = " WHERE " + condition;
            }
            return "select count(*) from " 
                + DatabaseUtils.AddDoubleQuote(item.Name) + whereState + ";";
        }

        /// <summary>
        /// Plain SQL transaction statements; the caller runs them around the generated edits.
        /// </summary>
        public string BeginTransaction()
        {
            return "BEGIN;";
        }

        public string RollBackTransaction()
        {
            return "ROLLBACK;";
        }

        public string CommitTransaction()
        {
            return "COMMIT;";
        }

        /// <summary>
        /// Produces one UPDATE. SET takes the edited values of changed columns, and WHERE locates
        /// the row by its primary-key values before the edit.
        /// </summary>
        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            var queries = new List<string>();
            var primaryColumns = item.GetPrimaryKeys(row);

            var setCluster = new List<string>();
            foreach (var column in row.ColumnChanges(item))
            {
                // A non-null constant is inserted verbatim, unquoted, so expressions supplied by
                // the editor reach SQL unchanged.
                var constant = row.Constant(column.Index);
                if (constant != null)
                {
                    setCluster.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " = " + constant);
                    continue;
                }

                var raw = row.EditedRaw(column.Index);
                if (raw is null)
                {
                    setCluster.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " = NULL");
                }
                else
                {
                    // A hex-flagged edited value becomes an X'..' blob literal; other text is
                    // escaped and single-quoted.
                    if (row.LastIsHex(column.Index))
                    {
                        setCluster.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " = " + BlobLiteral(raw));
                    }
                    else
                    {
                        var escaptedRaw = Escape(raw);
                        setCluster.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " = '" + escaptedRaw + "'");
                    }
                }
            }
            var query = "UPDATE " + DatabaseUtils.AddDoubleQuote(item.Name) + " SET ";
            query += string.Join(", ", setCluster) + " WHERE ";

            var whereCluster = new List<string>();
            // The WHERE side reads Raw and IsHex, while the SET side above reads EditedRaw and
            // LastIsHex, so editing a key column still matches the stored row. A null key value
            // becomes IS NULL, because = NULL never matches.
            foreach (var column in primaryColumns)
            {
                var raw = row.Raw(column.Index);
                if (raw is null)
                {
                    whereCluster.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " IS NULL");
                }
                else
                {
                    if (row.IsHex(column.Index))
                    {
                        whereCluster.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " = " + BlobLiteral(raw));
                    }
                    else
                    {
                        var escaptedRaw = Escape(raw);
                        whereCluster.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " = '" + escaptedRaw + "'");
                    }
                }
            }
            query += string.Join(" AND ", whereCluster) + ";";
            queries.Add(query);
            return queries;
        }

        public List<string> UpdateUserQuery(SQLUser user)
        {
            // There is no user management here, matching HasUserManagement being false.
            return new List<string>();
        }

        // SQLite blob literal: X'10FF' (hex without the "0x" prefix).
        static string BlobLiteral(string hex) => "X'" + hex + "'";

        /// <summary>
        /// Builds one DELETE for all rows: each row becomes a parenthesized AND of its key columns,
        /// and the groups are joined with OR. Rows with id 1 and 2 give: DELETE FROM "t" WHERE
        /// ("id" = '1') OR ("id" = '2');
        /// </summary>
        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            if (rows.Count == 0)
            {
                // An empty row list yields no statements at all, rather than a DELETE with an
                // empty WHERE.
                return new List<string>();
            }

            var firstRow = rows[0];
            // Key columns are resolved once from the first row and reused for every row, so all
            // rows must share that column layout.
            var primaryColumns = item.GetPrimaryKeys(firstRow);

            var deleteClause = new List<string>();
            foreach (var row in rows)
            {
                var whereClauses = new List<string>();
                foreach (var column in primaryColumns)
                {
                    var raw = row.Raw(column.Index);
                    // Null keys use IS NULL and hex-flagged keys use blob literals, with the same
                    // rules as UpdateRowQuery's WHERE clause.
                    if (raw is null)
                    {
                        whereClauses.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " IS NULL");
                    }
                    else
                    {
                        if (row.IsHex(column.Index))
                        {
                            whereClauses.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " = " + BlobLiteral(raw));
                        }
                        else
                        {
                            var escaptedRaw = Escape(raw);
                            whereClauses.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " = '" + escaptedRaw + "'");
                        }
                    }
                }
                var wherClause = "(" + string.Join(" AND ", whereClauses) + ")";
                deleteClause.Add(wherClause);
            }

            var query = "DELETE FROM " + DatabaseUtils.AddDoubleQuote(item.Name);
            query += " WHERE " + string.Join(" OR ", deleteClause) + ";";
            return new List<string> { query };
        }

        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            // Only columns reported by ColumnChanges are inserted, so untouched columns take their
            // table defaults.
            var columns = row.ColumnChanges(item);

            return InsertRowQuery(item, row, columns);
        }

        /// <summary>
        /// Builds the column and value lists in step. Each column that is kept adds exactly one
        /// value, so the two lists always have equal length when passed to InsertRowsQuery.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns)
        {
            var values = new List<string>();

            var finalColumns = new List<ColumnInterface>();
            foreach (var column in columns)
            {
                var constant = row.Constant(column.Index);
                // A column whose constant is "DEFAULT" is left out of both lists, so SQLite
                // applies the column's declared default.
                if (constant == "DEFAULT")
                {
                    continue;
                }

                finalColumns.Add(column); // need to duplicate empty column

                if (constant != null)
                {
                    values.Add(constant);
                    continue;
                }

                var raw = row.LastRaw(column.Index);
                if (raw is null)
                {
                    values.Add("NULL");
                }
                else
                {
                    // An empty string in a bool or numeric column is stored as NULL instead of ''.
                    if ((column.IsBool() || column.IsNumeric()) && raw == "")
                    {
                        values.Add("NULL");
                        continue;
                    }

                    if (row.LastIsHex(column.Index))
                    {
                        values.Add(BlobLiteral(raw));
                        continue;
                    }
                    var escaped = Escape(raw);
                    values.Add("'" + escaped + "'");
                }
            }

            // SQLite: INSERT INTO <t> DEFAULT VALUES;
            if (finalColumns.Count == 0)
            {
                // With every column skipped, DEFAULT VALUES is the only valid INSERT form, since
                // the column list would be empty.
                var ignoreCommand = "INSERT INTO " + DatabaseUtils.AddDoubleQuote(item.Name) + " DEFAULT VALUES;";
                return new List<string> { ignoreCommand };
            }
            // A single row goes through the batching builder, so single and multi-row inserts
            // share one statement format.
            return InsertRowsQuery(item, new List<List<string>> { values }, finalColumns, SQLOnDuplicate.ERROR);
        }

        /// <summary>
        /// Splits rows into INSERT statements whose row clauses total at most 256000 UTF-8 bytes;
        /// the INSERT header is not counted. With three 100000-byte clauses, the first two fit
        /// (200000), and the third would reach 300000, so it starts a second statement.
        /// </summary>
        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            var fields = columns.Select(e => DatabaseUtils.AddDoubleQuote(e.Name)).ToList();

            var rowClauses = values.Select(e => "(" + string.Join(", ", e) + ")");
            const int maxBytesPerStmt = 256000;

            var statements = new List<string>();
            var batchBytes = 0;
            var batchRows = new List<string>();

            foreach (var rowClause in rowClauses)
            {
                var clauseLength = Encoding.UTF8.GetByteCount(rowClause);

                // The Count > 0 guard means a single clause larger than the limit is never held
                // back; it goes out alone in its own statement.
                if (batchBytes + clauseLength > maxBytesPerStmt && batchRows.Count > 0)
                {
                    statements.Add("INSERT INTO " + DatabaseUtils.AddDoubleQuote(item.Name) + " (" + string.Join(", ", fields) + ") VALUES\n" + string.Join(",\n", batchRows) + ";");
                    batchRows.Clear();
                    batchBytes = 0;
                }

                batchRows.Add(rowClause);
                batchBytes += clauseLength;
            }

            // Flushes the last partial batch. An empty values list skips this and returns an empty
            // list.
            if (batchRows.Count > 0)
            {
                statements.Add("INSERT INTO " + DatabaseUtils.AddDoubleQuote(item.Name) + " (" + string.Join(", ", fields) + ") VALUES\n" + string.Join(",\n", batchRows) + ";");
            }

            return statements;
        }

        public List<string> TruncateItemQuery(SQLItem item)
        {
            //SQLite doesn't have truncate data. trucate == delete data with no where condition
            var deleteQuery = "DELETE FROM " + DatabaseUtils.AddDoubleQuote(item.Name) + ";";
            return new List<string> { deleteQuery };
        }

        public List<string> InsertItemQuery(SQLItem item)
        {
            // The stored definition is trimmed and given a trailing semicolon when it lacks one.
            // An empty definition becomes ";".
            var creationStatement = item.LastCreationStatement?.Trim() ?? "";
            if (creationStatement.Length == 0 || creationStatement.Last() != ';')
            {
                creationStatement += ";";
            }
            if(item.Type == "view")
            {
                // For a view, the stored definition is used as the body after AS under the new
                // name.
                return new List<string>
                {
                    "CREATE VIEW " + DatabaseUtils.AddDoubleQuote(item.LastName) + " AS " + creationStatement,
                };
            }

            var createTableQuery = "CREATE TABLE " + DatabaseUtils.AddDoubleQuote(item.LastName) + " (";
            // Each pending column row contributes a definition. Rows missing a name or data type
            // are skipped, and a trailing comma is added after each definition that is kept.
            foreach (var row in item.WillInsertColumns)
            {
                var lastColName = row.LastRaw("column_name");
                var lastDataType = row.LastRaw("data_type");
                var lastNull = row.LastRaw("is_nullable");
                var lastDefaultValue = row.LastRaw("column_default");

                if (lastColName != null && lastDataType != null)
                {
                    createTableQuery += DatabaseUtils.AddDoubleQuote(lastColName) + " " + lastDataType;
                    if (lastNull == "NO")
                    {
                        createTableQuery += " NOT NULL";
                    }

                    // A constant other than "DEFAULT" is used verbatim as the default. A "DEFAULT"
                    // constant adds nothing. Without a constant, a stored default is
                    // single-quoted.
                    var constant = row.Constant("column_default");
                    if (constant != null)
                    {
                        if (constant != "DEFAULT")//could be raw query
                        {
                            createTableQuery += " DEFAULT " + constant;
                        }
                    }
                    else if (lastDefaultValue != null)
                    {
                        createTableQuery += " DEFAULT " + DatabaseUtils.AddSingleQuote(lastDefaultValue);
                    }

                    createTableQuery += SQLCheck.ColumnClause(row);
                    createTableQuery += ",";
                }
            }

            // Removes the comma after the last column. With no usable columns this leaves an empty
            // column list in the statement.
            createTableQuery = createTableQuery.TrimEnd(new char[] { ',' });

            // For LastPrimary ["id"], columns id integer NOT NULL and name text with default x,
            // and no check clause, the result is: CREATE TABLE "t" ("id" integer NOT NULL,"name"
            // text DEFAULT 'x', PRIMARY KEY ("id"));
            if (item.LastPrimary != null && item.LastPrimary.Count > 0)
            {
                var constraintClause = DatabaseUtils.AddDoubleQuoteColumns(item.LastPrimary);
                createTableQuery += ", PRIMARY KEY (" + string.Join(", ", new List<string> { constraintClause }) + ")";
            }

            createTableQuery += ");";

            return new List<string> { createTableQuery };
        }

        public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
        {
            var ifExistState = ifExist ? " IF EXISTS" : "";
            // The DROP keyword comes from GetTypeString, so the same builder serves tables and
            // views; IF EXISTS and CASCADE are added only when requested.
            var deleteQuery = "DROP " + item.GetTypeString() + ifExistState + " " + DatabaseUtils.AddDoubleQuote(item.Name);
            if (item.WillCascade) { deleteQuery += " CASCADE"; }
            deleteQuery += ";";

            return new List<string> { deleteQuery };
        }

        public List<string> RenameItemQuery(SQLItem item)
        {
            // A null EditedName is replaced by "", which produces an empty quoted target name.
            var query =
                "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Name) + " RENAME TO " + DatabaseUtils.AddDoubleQuote(item.EditedName ?? "") + ";";
            return new List<string> { query };
        }

        /// <summary>
        /// When both apply, it emits a drop of the current key followed by an add of the edited
        /// key. It runs only when AlterItemQuery detects a change.
        /// </summary>
        List<string> UpdatePrimaryItemQuery(SQLItem item)
        {
            var queries = new List<string>();
            if (item.Primary != null && item.Primary.Count > 0)
            {
                var dropPrimaryQuery = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Name) + " DROP PRIMARY KEY;";
                queries.Add(dropPrimaryQuery);
            }
            if (item.EditedPrimary != null && item.EditedPrimary.Count > 0)
            {
                var primaryClause = DatabaseUtils.Trim(item.EditedPrimary.Select(DatabaseUtils.AddDoubleQuote).ToList());
                var updatePrimaryQuery =
                    "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Name) + " ADD PRIMARY KEY (" + string.Join(", ", primaryClause) + ");";
                queries.Add(updatePrimaryQuery);
            }
            return queries;
        }

        /// <summary>
        /// Orders the edits: dropped or renamed columns first, then added columns, then the primary
        /// key, then changed indices, then new indices. Statements run in this list order.
        /// </summary>
        public List<string> AlterItemQuery(SQLItem item)
        {
            var queries = new List<string>();
            foreach (var columnRow in item.WillUpdateColumns)
            {
                // A row marked for deletion is dropped even if its name was also edited; the
                // rename branch is not reached.
                if (columnRow.WillDelete)
                {
                    var dropColumnQueries = AlterColumnDropColumnQuery(item, columnRow);
                    queries.AddRange(dropColumnQueries);
                }
                else if (columnRow.IsModified("column_name"))
                {
                    var renameColumnQueries = AlterColumnRenameColumnQuery(item, columnRow);
                    queries.AddRange(renameColumnQueries);
                }
            }

            foreach (var columnRow in item.WillInsertColumns)
            {
                var insertHeaderQuery = AlterColumnInsertColumnQuery(item, columnRow);
                if (!string.IsNullOrEmpty(insertHeaderQuery))
                {
                    queries.Add(insertHeaderQuery);
                }
            }

            var originalPrimary = item.EditedPrimary;
            // SequenceEqual is order-sensitive, so ["a", "b"] against ["b", "a"] counts as a
            // change and rebuilds the key.
            if (originalPrimary != null && !originalPrimary.SequenceEqual(item.Primary))
            {
                var primaryQueries = UpdatePrimaryItemQuery(item);
                queries.AddRange(primaryQueries);
            }

            // Index rows whose only change is the comment are not recreated.
            var ignoreIndexAlterIfModified = new List<string> { "comment" };
            foreach (var indexRow in item.WillUpdateIndices)
            {
                if (indexRow.WillDelete)
                {
                    var dropIndexQueries = DropIndexQuery(item, indexRow);
                    queries.AddRange(dropIndexQueries);
                }
                else if (indexRow.IsModifiedExcept(ignoreIndexAlterIfModified))
                {
                    var updateIndexQueries = UpdateIndexQuery(item, indexRow);
                    queries.AddRange(updateIndexQueries);
                }
            }

            foreach (var indexRow in item.WillInsertIndices)
            {
                var insertIndexQueries = InsertIndexQuery(item, indexRow);
                queries.AddRange(insertIndexQueries);
            }

            return queries;
        }

        string AlterColumnInsertColumnQuery(SQLItem item, RowInterface row)
        {
            // A missing name becomes "" and a missing data type becomes the literal type
            // "unknown".
            var colName = row.EditedRaw("column_name") ?? "";
            var dataType = row.EditedRaw("data_type") ?? "unknown";

            var defaultValue = row.EditedRaw("column_default");

            var query =
                "ALTER TABLE " +
                DatabaseUtils.AddDoubleQuote(item.Name) +
                " ADD COLUMN " + DatabaseUtils.AddDoubleQuote(colName) + " " +
                dataType;
            var isNullable = row.EditedRaw("is_nullable");
            // is_nullable is compared case-insensitively, so "no" and "NO" both add NOT NULL.
            if (isNullable != null && isNullable.ToUpper() == "NO")
            {
                query += " NOT NULL";
            }

            var constant = row.Constant("column_default");
            // Default precedence matches InsertItemQuery. The difference is that an empty stored
            // default is ignored here instead of becoming ''.
            if (constant != null && constant != "DEFAULT")
            {
                query += " DEFAULT " + constant;
            }
            else if (defaultValue != null && defaultValue != "")
            {
                query += " DEFAULT " + DatabaseUtils.AddSingleQuote(defaultValue);
            }
            query += ";";

            return query;
        }

        List<string> AlterColumnDropColumnQuery(SQLItem item, RowInterface row)
        {
            // The column is identified by its original name from Raw, not by any edited name.
            var colName = row.Raw("column_name") ?? "";
            var query =
                "ALTER TABLE " +
                DatabaseUtils.AddDoubleQuote(item.Name) +
                   " DROP COLUMN " + DatabaseUtils.AddDoubleQuote(colName) + ";";

            return new List<string> { query };
        }

        List<string> AlterColumnRenameColumnQuery(SQLItem item, RowInterface row)
        {
            // The old name comes from Raw and the new name from EditedRaw, so the row must still
            // hold both values.
            var before = row.Raw("column_name") ?? "";
            var after = row.EditedRaw("column_name") ?? "";
            var query =
                "ALTER TABLE " +
                DatabaseUtils.AddDoubleQuote(item.Name) +
                  " RENAME COLUMN " + DatabaseUtils.AddDoubleQuote(before) +
                  " TO " + DatabaseUtils.AddDoubleQuote(after) + ";";

            return new List<string> { query };
        }

        public List<string> AlterTableUpdateViewQuery(SQLItem item)
        {
            // A view is replaced by dropping it and then running the edited CREATE statement,
            // passed through SemicolonIfNeeded. With no edited statement, only the drop is
            // returned.
            var queries = new List<string>
            {
                "DROP VIEW " + DatabaseUtils.AddDoubleQuote(item.Name) + ";",
            };
            if(item.EditedCreationStatement != null)
            {
                queries.Add(item.EditedCreationStatement!.SemicolonIfNeeded());
            }
            return queries;
        }

        public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
        {
            var queries = new List<string>();
            // The item type is upper-cased into the DROP keyword, and LastCreationStatement is
            // appended verbatim as the second statement.
            queries.Add("DROP " + item.Type.ToUpper() + " IF EXISTS " + DatabaseUtils.AddDoubleQuote(item.Name) + ";");
            queries.Add(item.LastCreationStatement);
            return queries;
        }

        List<string> DropIndexQuery(SQLItem item, RowInterface row)
        {
            // Only the index name is needed, because DROP INDEX in SQLite does not name the table.
            var index_name = row.Raw("index_name") ?? "";

            var query =
                "DROP INDEX " +
                DatabaseUtils.AddDoubleQuote(index_name) + ";";

            return new List<string> { query };
        }

        List<string> UpdateIndexQuery(SQLItem item, RowInterface row)
        {
            // The create statement is built first. If it cannot be built, the index is not dropped
            // either, so an update never removes an index without recreating it.
            var insertQueries = InsertIndexQuery(item, row);
            if (insertQueries.Count == 0)
            {
                return new List<string>();
            }
            var dropQueries = DropIndexQuery(item, row);
            dropQueries.AddRange(insertQueries);
            return dropQueries;
        }

        List<string> InsertIndexQuery(SQLItem item, RowInterface row)
        {
            // column_name holds a comma-separated list that is split and passed through
            // DatabaseUtils.Trim before use.
            var column_names = row.LastRaw("column_name") ?? "";
            var is_unique = row.LastRaw("is_unique");
            // Without an is_unique value, no statement is produced; UpdateIndexQuery relies on
            // this empty result.
            if (is_unique == null)
            {
                return new List<string> { };
            }

            var column_list = DatabaseUtils.Trim(column_names.Split(',').ToList());

            var index_name = row.LastRaw("index_name");
            if (index_name == null || index_name == "")
            {
                // A missing or empty name is generated from the table and columns. Table users
                // with columns a and b gives users_a_b_idx.
                index_name = item.Name + "_" + string.Join("_", column_list) + "_idx";
            }

            // Any value starting with t or T, such as the 'TRUE' from TableIndexQuery, makes the
            // index UNIQUE. An empty string gives '\0' from FirstOrDefault, which means a plain
            // index.
            var index_type = is_unique.ToLower().FirstOrDefault() == 't' ? "UNIQUE INDEX" : "INDEX";

            var constraintClause = DatabaseUtils.AddDoubleQuoteColumns(column_list);
            var query =
                "CREATE " + index_type + " " + DatabaseUtils.AddDoubleQuote(index_name) +
                " ON " + DatabaseUtils.AddDoubleQuote(item.Name) + " (" + string.Join(",", new List<string> { constraintClause }) + ");";

            return new List<string> { query };
        }

        /// <summary>
        /// Capability flags tell the caller which sections and editors to offer for this driver.
        /// </summary>
        public bool HasSchema => false;

        public bool HasFunction => false;

        public bool HasSequences => false;

        public bool HasIndex => true;

        public bool HasTableColumn => true;

        public bool CanFilterProcessesInDatabase => false;

        public List<Dictionary<string, string>> SupportedEncodings()
        {
            // A single entry maps the empty encoding key to the label "Default", and
            // ChangeEncoding and CurrentEncoding return "", so no encoding switch is ever issued.
            return new List<Dictionary<string, string>>{
                new Dictionary<string, string> {
                    {  "","Default" },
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

        /// <summary>
        /// There is no server process list, so the process and kill queries return empty lists.
        /// </summary>
        public bool CanKillQuery => false;

        public List<string> ProcessListQuery(List<string> databases)
        {
            return new List<string>();
        }

        public List<string> KillProcessQuery(List<RowInterface> rows)
        {
            return new List<string>();
        }

        /// <summary>
        /// Cloning yields no statements, consistent with the class implementing
        /// CloneUnsupportedInterface.
        /// </summary>
        public List<string> CloneItemQuery(SQLItem item)
        {
            return new List<string>();
        }

        public string TableForeignKeyQuery(SQLItem item)
        {
            return "SELECT id as constraint_name,\"table\" AS parent_name,\"to\" AS parent_column,\"from\" AS child_column,on_update,on_delete FROM pragma_foreign_key_list("
                    + DatabaseUtils.AddSingleQuote(item.Name)
                    +");";
        }

        public void LoadTableForeignKey(SQLItem item)
        {
            // Without a connection the item's existing ForeignKeys are left unchanged.
            if (_connection == null) { return; }

            var fk = new List<SQLForeignKey>();
            var query = TableForeignKeyQuery(item);
            var rows = _connection.Execute(new QueryParams(query, QueryType.Data)).Rows;

            var splitCompositeColumns = new List<string>();
            splitCompositeColumns.Add("parent_column");
            splitCompositeColumns.Add("child_column");
            var mergeCompositeColumns = new List<string>();
            mergeCompositeColumns.Add("constraint_name");

            // PreprocesRows receives parent_column and child_column as the columns to split and
            // constraint_name as the column to merge. The loop below then reads each column list
            // as a comma-separated value.
            var preRows = rows.PreprocesRows(splitCompositeColumns,mergeCompositeColumns);

            foreach (var row in preRows)
            {
                // Rows lacking a parent table or either column list are skipped and produce no
                // SQLForeignKey.
                if (row.Raw("parent_name") != null
                    && row.Raw("parent_column") != null
                    && row.Raw("child_column") != null)
                {
                    var parentTable = (row.Raw("parent_name") ?? "").RemoveQuoteAndEscape();
                    var parentColumn = (row.Raw("parent_column") ?? "").Split(',').ToList();
                    var childColumn = (row.Raw("child_column") ?? "").Split(',').ToList();
                    var constraintName = row.Raw("constraint_name") ?? "";
                    var updateAction = row.Raw("on_update") ?? "";
                    var deleteAction = row.Raw("on_delete") ?? "";

                    // item.Schema is used as the database for both sides, since keys in this
                    // driver never cross databases (HasCrossDatabaseForeignKey is false). The
                    // update and delete actions are upper-cased.
                    var foreignKey = new SQLForeignKey(
                        constraintName,
                        item.Schema,//child db
                        parentTable,//parent table
                        parentColumn,
                        item.Schema,//child db
                        item.Name,//child table
                        childColumn,
                        updateAction.ToUpper(),
                        deleteAction.ToUpper()
                        );

                    fk.Add(foreignKey);
                }
            }
            // The list is replaced as a whole, so keys loaded earlier for this item do not remain.
            item.ForeignKeys = fk;
        }

        /// <summary>
        /// SQLite-specific delete, truncate and foreign-key options are all turned off for this
        /// driver.
        /// </summary>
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

        /// <summary>
        /// No version choices are offered, so the dictionary is empty.
        /// </summary>
        public Dictionary<string, string> VersionsSupported()
        {
            return new Dictionary<string, string>{
            };
        }

        /// <summary>
        /// Dump and restore have no options, in line with SupportBackupAndRestore being false.
        /// </summary>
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

        /// <summary>
        /// Foreign keys cannot be added or dropped separately here, so both builders return no
        /// statements.
        /// </summary>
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

        /// <summary>
        /// No statistics or overview queries are produced for this driver.
        /// </summary>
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
        /// Loads primary keys first and foreign keys second. MetaLoaded is set whatever
        /// LoadPrimary's response says, including when there is no connection.
        /// </summary>
        public void LoadItemMetaData(SQLItem item)
        {
            LoadPrimary(item);
            LoadTableForeignKey(item);
            item.MetaLoaded = true;
        }

        public bool HasTrigger => false;

        public bool HasCrossDatabaseForeignKey => false;

        public bool HasLazyLoadItems => false;

        /// <summary>
        /// Triggers are not offered (HasTrigger is false), so all trigger builders return empty
        /// lists.
        /// </summary>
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
    }
}
