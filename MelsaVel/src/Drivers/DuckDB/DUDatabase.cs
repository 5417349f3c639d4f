/*
 * Connects to DuckDB through DuckDB.NET and turns the application's generic table, row, column and
 * index edits into DuckDB SQL text. Connect opens either a database file, optionally read-only,
 * or, for a .parquet path, an in-memory database holding a view over that file, and wraps the
 * DuckDBConnection in a DUConnection. LoadPrimary, LoadTableForeignKey, LoadSchemas and
 * LoadVersion run SQL through that stored wrapper, while LoadTables uses the connection it is
 * given, and the many query builders only return strings for the caller to run. LoadTables hands
 * out CatalogItem objects, so QualifiedName can put the catalog in front of the schema and name in
 * every generated statement. TableCreationStatement and SelectQuery read item.Primary, so
 * LoadPrimary, usually through LoadItemMetaData, has to run before them.
 */
using DuckDB.NET.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Drivers.DuckDB
{
    /// <summary>
    /// Implements the database, check and clone-unsupported interfaces for DuckDB around one
    /// connection. Most members that execute SQL use the stored connection set by Connect, while
    /// LoadTables and LoadItems use the connection passed in.
    /// </summary>
    class DUDatabase : DatabaseInterface, CheckInterface, CloneUnsupportedInterface
    {
        /// <summary>
        /// Wrapper around db that SQL runs through; it stays null until Connect succeeds, and
        /// LastError, Escape, AddQuote, LoadVersion, LoadPrimary and LoadTableForeignKey all take a
        /// different path while it is null.
        /// </summary>
        ConnectionInterface _connection;
        /// <summary>
        /// Underlying DuckDB.NET connection, created and opened by Connect and closed and set to
        /// null by Close.
        /// </summary>
        DuckDBConnection db;

        public bool EnableFunctionSection { get; set; }
        public bool EnableSequenceSection { get; set; }

        /// <summary>
        /// multi databases concept, takes 2 different meaning in core and driver
        /// </summary>
        sealed class CatalogItem : SQLItem
        {
            /// <summary>
            /// Catalog part of the three-part name; QualifiedName puts it in front of the schema in
            /// every statement built for this item.
            /// </summary>
            public string Catalog { get; }

            /// <summary>
            /// The base class receives the quoted catalog, schema and name joined by dots as its
            /// first argument, e.g. catalog mem, schema main and name t give the three quoted parts
            /// as mem.main.t, alongside the plain schema and name.
            /// </summary>
            public CatalogItem(string catalog, string schema, string name, string type, DUDatabase database)
                : base(QuoteIdentifier(catalog) + "." + QuoteIdentifier(schema) + "." + QuoteIdentifier(name), schema, name, type, database)
            {
                // This Catalog is effectively 'database' in other perspective (another instance of concept multi-database
                Catalog = catalog;
            }
        }
        /// <summary>
        /// Returns true once the connection is open and the version has been read; any exception
        /// along the way is caught, its message kept in Message, and false returned.
        /// </summary>
        public bool Connect(ConnectionParams p)
        {
            // A blank host returns false without touching Message, so LastError then shows its
            // fixed fallback text unless an earlier attempt left a message.
            if (!string.IsNullOrWhiteSpace(p.Host))
            {
                try
                {
                // A .parquet host is not a DuckDB database file — DuckDB reads it directly
                // as an in-memory analytical source. Anything else (or "" for a new
                // in-memory database) is passed straight through as the DataSource.
                if (string.Equals(System.IO.Path.GetExtension(p.Host), ".parquet", StringComparison.OrdinalIgnoreCase))
                {
                    // A parquet file needs a database to hold the view over it, so an in-memory
                    // one is opened here instead of the file itself.
                    db = new DuckDBConnection("DataSource=:memory:");
                    db.Open();

                    // The view is named after the file without its extension, with double quotes
                    // doubled so they fit inside the quoted identifier; a host of
                    // /data/sales.parquet gives a view called sales.
                    string viewName = System.IO.Path.GetFileNameWithoutExtension(p.Host).Replace("\"", "\"\"");
                    // Single quotes are doubled because the path goes inside a SQL string literal
                    // passed to read_parquet.
                    string escapedPath = p.Host.Replace("'", "''");

                    try
                    {
                        using (var cmd = db.CreateCommand())
                        {
                            cmd.CommandText = $"CREATE VIEW \"{viewName}\" AS SELECT * FROM read_parquet('{escapedPath}');";
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch
                    {
                        // If the view can't be created, the freshly opened connection is disposed
                        // and cleared before rethrowing, so the outer catch records the message
                        // and db is not left pointing at it.
                        db.Dispose();
                        db = null;
                        throw;
                    }

                    // _connection has to be assigned before LoadVersion, which returns only the
                    // bare DuckDB label while _connection is null.
                    _connection = new DUConnection
                    {
                        Pt = db,
                        IsBusy = false,
                    };

                    Version = LoadVersion();
                    return true;
                }

                // The connection string is built from parts joined by semicolons; a host of /x.db
                // with a read_only type gives DataSource=/x.db;ACCESS_MODE=READ_ONLY.
                List<string> parts = new() { "DataSource=" + p.Host };
                // The type is trimmed and compared without case, so " Read_Only " also selects
                // read-only mode; any other value, null included, opens the file normally.
                if (string.Equals(p.DatabaseType?.Trim(), "read_only", StringComparison.OrdinalIgnoreCase))
                {
                    parts.Add("ACCESS_MODE=READ_ONLY");
                }
                db = new DuckDBConnection(string.Join(";", parts));
                db.Open();

                    _connection = new DUConnection
                    {
                        Pt = db,
                        IsBusy = false,
                    };

                Version = LoadVersion();
                return true;
                }
                catch (Exception ex)
                {
                    // The inner exception's message is preferred when there is one; LastError
                    // returns this text only while _connection is still null.
                    if(ex.InnerException != null)
                    {
                        Message = ex.InnerException.Message;
                    }
                    else
                    {
                        Message = ex.Message;
                    }
                    return false;
                }
            } else
            {
                return false;
            }
        }

        public void Close()
        {
            if (db != null && db.State != System.Data.ConnectionState.Closed)
            {
                db.Close();
            }

            db = null;
        }

        /// <summary>
        /// Reports success without running anything against the database.
        /// </summary>
        public bool Ping()
        {
            return true;
        }

        public string LastError()
        {
           // Before any successful Connect the stored Message is returned, or a fixed text when it
           // is blank; after that the error comes from the connection wrapper.
           if(_connection == null)
            {
                if (string.IsNullOrWhiteSpace(Message))
                {
                    return "Can't connect to database";
                }
                else
                {
                    return Message;
                }
            }
            return _connection.ErrorString();
        }

        public ConnectionInterface Connection()
        {
            return _connection;
        }

        public ConnectionInterface AvailableConnection()
        {
            // Returns null both when there is no connection and when the single connection is
            // busy, so callers must check for null.
            if (_connection == null || _connection.IsBusy)
            {
                return null;
            }

            return _connection;
        }

        public List<string> DataTypes()
        {
            List<string> results = new()
            {
                "datetime",
                "text",
                "varchar",
                "blob",
                "integer",
                "int",
                "num",
                "bigint"
            };

            return results;
        }

        public List<object> Operators()
        {
            // The six null entries split the operators into seven groups of related comparisons.
            List<object> result = new()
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
                "LIKE",
                null,
                "Contains",
                "Not contains",
                null,
                "Has prefix",
                "Has suffix",
            };
            return result;
        }

        public string SSLCipher()
        {
            return null;
        }

        public string ServerInfo()
        {
            // Holds what LoadVersion produced at connect time, or an empty string before any
            // connection.
            return Version;
        }

        public SQLDriver Driver()
        {
            return SQLDriver.DuckDB;
        }

        public string DefaultDataType()
        {
            return "text";
        }

        public string EscapeChar()
        {
            return "\"";
        }

        public string Escape(string value)
        {
            // Without a connection the value comes back unchanged, so strings built before Connect
            // are not escaped.
            if (_connection == null)
            {
                return value;
            }

            return _connection.Escape(value);
        }

        /// <summary>
        /// Wraps the value in the driver's double-quote character, escaping it through the
        /// connection first when one exists.
        /// </summary>
        public string AddQuote(string value)
        {
            string connQuote;
            if (_connection == null)
            {
                connQuote = EscapeChar();
                return connQuote + value + connQuote;
            }

            string escapedValue = _connection.Escape(value);
            connQuote = EscapeChar();
            return connQuote + escapedValue + connQuote;
        }

        public SQLResponse UseDatabase(string database)
        {
            // These database and schema operations run no SQL and report success with an empty
            // message.
            return new(true, "");
        }

        public SQLResponse CreateDatabase(string database, string encoding, string collation)
        {
            return new(true, "");
        }

        public SQLResponse DropDatabase(string database)
        {
            return new(true, "");
        }

        public SQLResponse CreateSchema(string schema)
        {
            return new(true, "");
        }

        /// <summary>
        /// Reads every table and view into CatalogItem objects so later statements carry the
        /// catalog, schema and name.
        /// </summary>
        public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            List<SQLItem> _result = new();
            // The listing query does not depend on its argument, so tables and views from all
            // catalogs and schemas come back, not only the requested ones.
            string sql = TableListingQuery(databaseName);
            QueryParams q = new(sql, QueryType.Data, "", null, QuerySyntax.Command);
            QueryResultInterface r = conn.Execute(q);
            foreach (RowInterface row in r.Rows)
            {
                // Column positions follow TableListingQuery: schema, name, type, catalog; null
                // cells become empty strings.
                string schema = row.Raw(0) ?? "";
                string name = row.Raw(1) ?? "";
                // Only a type of VIEW in any case becomes view; any other value, such as BASE
                // TABLE, becomes table.
                string type = row.Raw(2)?.ToUpper() == "VIEW" ? "view" : "table";
                string catalogName = row.Raw(3) ?? "";

                _result.Add(new CatalogItem(catalogName, schema, name, type, this));
            }

            // Sorting is by bare name only; OrderBy is stable, so items sharing a name across
            // schemas keep the order the query returned them in.
            return _result.OrderBy(o => o.Name).ToList();
        }

        public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            // Assign initial list of section
            SQLItemSection tableSection = new("Tables");

            // Load table first
            tableSection.Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem);

            // Returns a single Tables section, which also holds views because LoadTables lists
            // both.
            return new List<SQLItemSection>
            {
                tableSection
            };
        }

        /// <summary>
        /// Fills item.Primary from the key column of DESCRIBE; TableCreationStatement and
        /// SelectQuery depend on this having run.
        /// </summary>
        public SQLResponse LoadPrimary(SQLItem item)
        {
            if (_connection == null)
            {
                return new(false, "Connection is closed");
            }

            // Old keys are cleared first so a failed or empty query leaves no stale key columns;
            // PrimaryConstraint is reset to null, so UpdatePrimaryItemQuery emits no DROP
            // CONSTRAINT for this item unless something sets it again.
            item.Primary.Clear();
            item.PrimaryConstraint = null;

            // DESCRIBE runs as a subquery so its key column can be filtered; the cast and trim
            // compare key as text without padding, and a composite key yields one row per key
            // column.
            string sql = "SELECT column_name FROM (DESCRIBE " + QualifiedName(item, item.Name)
                + ") WHERE upper(trim(cast(key AS VARCHAR))) = 'PRI';";

            QueryResultInterface result = _connection.Execute(new QueryParams(sql, QueryType.Data, "", null, QuerySyntax.Command));
            foreach (RowInterface row in result.Rows)
            {
                // Reads by column name and falls back to the first column; empty names are
                // skipped.
                string columnName = row.Raw("column_name") ?? row.Raw(0) ?? "";
                if (columnName.Length > 0)
                {
                    item.Primary.Add(columnName);
                }
            }

            // Success means the query status was zero; the message is passed along either way.
            return new(result.Status == 0, result.Message);
        }

        /// <summary>
        /// Views and base tables need different queries, and TableCreationStatement branches on the
        /// same item.Type check to read the result.
        /// </summary>
        public string TableCreationQuery(SQLItem item)
        {
            // Views reconstruct from duckdb_views(); base tables reconstruct from DESCRIBE.
            if (item.Type == "view")
            {
                // The view's stored SQL is returned under a Create Table alias; the schema filter
                // is added only when the item has a schema, otherwise a view name shared by two
                // schemas matches both.
                return "SELECT sql as 'Create Table' FROM duckdb_views() WHERE view_name = "
                    + DatabaseUtils.AddSingleQuote(item.Name)
                    + (string.IsNullOrEmpty(item.Schema) ? "" : " AND schema_name = " + DatabaseUtils.AddSingleQuote(item.Schema))
                    + ";";
            }

            // is_nullable comes from DESCRIBE's "null" column (YES/NO), so TableCreationStatement
            // emits NOT NULL for columns that carry it.
            return "SELECT column_name, column_type as data_type, \"null\" as is_nullable, key, \"default\", \"extra\", column_name as \"Create Table\" FROM (DESCRIBE "
                + QualifiedName(item, item.Name) + ");";
        }

        /// <summary>
        /// Rebuilds a CREATE TABLE statement from the DESCRIBE rows of TableCreationQuery, or
        /// returns the stored SQL for a view. With columns id INTEGER whose null value is NO and
        /// name VARCHAR whose null value is YES, plus a primary key on id, it yields CREATE TABLE,
        /// the qualified name, then the lines id INTEGER NOT NULL, name VARCHAR and PRIMARY KEY
        /// (id), each indented four spaces, joined by comma-newline and closed with );.
        /// </summary>
        public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, bool dumpCompatible, bool includeSequencesAndDefineTypes = true)
        {
            string result;
            List<string> columns;

            if (item.Type == "view")
            {
                if (res.Rows.Count > 0)
                {
                    // Only the first row is used; the value is read by its Create Table alias,
                    // falling back to the first column, and a blank value gives an empty list.
                    string viewDefinition = res.Rows[0].Raw("Create Table") ?? res.Rows[0].Raw(0) ?? "";
                    if (!string.IsNullOrWhiteSpace(viewDefinition))
                    {
                        return new List<string> { viewDefinition };
                    }
                }

                return new List<string>();
            }

            result = "CREATE TABLE " + QualifiedName(item, item.Name) + " (\n";
            columns = new();
            foreach (RowInterface row in res.Rows)
            {
                string cName = row.Raw("column_name") ?? "";
                string cType = row.Raw("data_type") ?? "";
                // TableCreationQuery aliases DESCRIBE's null column as is_nullable; only an exact
                // NO adds NOT NULL.
                string nullable = row.Raw("is_nullable") == "NO" ? " NOT NULL" : "";
                string defaultValue = row.Raw("default");
                // The default text is appended without quoting, unlike InsertItemQuery, which
                // single-quotes it; a null cell means no DEFAULT clause.
                string defaultClause = defaultValue == null ? "" : " DEFAULT " + defaultValue;
                columns.Add("    " + QuoteIdentifier(cName) + " " + cType + nullable + defaultClause);
            }

            // Key columns come from item.Primary, so without a prior LoadPrimary the PRIMARY KEY
            // line is left out.
            if (item.Primary.Count > 0)
            {
                IEnumerable<string> quoted = item.Primary.Select(QuoteIdentifier);
                columns.Add("    PRIMARY KEY (" + string.Join(",", quoted) + ")");
            }

            result += string.Join(",\n", columns);
            result += "\n);";

            // With no rows no statement is returned at all, not even an empty CREATE TABLE.
            if (res.Rows.Count > 0)
            {
                // The statement is written into the first row's Create Table cell, which
                // TableCreationQuery filled with a column name as a placeholder.
                res.Rows[0].Set(result, "Create Table");
                return new List<string> { result };
            }

            return new List<string>();
        }

        public (List<string>, List<string>) TableSequenceAndDefineTypeStatements(SQLItem item, QueryResultInterface res)
        {
            // Returns two empty lists: no sequence or type statements are generated for DuckDB
            // tables.
            return (new List<string>(), new List<string>());
        }

        public string TableInfoQuery(SQLItem item)
        {
            // No separate info query: TableStructureQuery reconstructs column metadata
            // directly from DESCRIBE.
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
        /// Reads the engine version through the stored connection; Connect calls it right after
        /// assigning _connection.
        /// </summary>
        string LoadVersion()
        {
            if (_connection != null)
            {
                QueryResultInterface res = _connection.Execute(new QueryParams("SELECT version();", QueryType.Data, "", null, QuerySyntax.Command));
                // Any row count other than exactly one, including a failed query with no rows,
                // falls back to the bare label.
                if (res.Rows.Count == 1)
                {
                    string ver = res.Rows[0]?.Raw(0) ?? "";
                    return "DuckDB " + ver;
                }
            }
            return "DuckDB";
        }

        public List<SQLDatabase> LoadDatabases()
        {
            // Returns an empty list; catalogs reach the rest of the driver through CatalogItem on
            // each table.
            List<SQLDatabase> result = new();
            return result;
        }

        public List<string> LoadSchemas(string database, bool includeSystemSchema)
        {
            // Goes through AvailableConnection, so an empty list comes back both when disconnected
            // and when the connection is busy.
            ConnectionInterface conn = AvailableConnection();
            if (conn != null)
            {
                // DISTINCT keeps each schema name once even when several rows of schemata carry
                // it.
                QueryParams q = new("SELECT DISTINCT schema_name FROM information_schema.schemata;", QueryType.Data, "", null, QuerySyntax.Command);
                QueryResultInterface r = conn.Execute(q);

                return r.Rows.Select(o => o.Raw(0) ?? "").ToList();
            }

            return new List<string>();
        }

        public string TableListingQuery(string schema)
        {
            // The schema argument is not used; the column order here is what LoadTables reads by
            // position.
            return $"select table_schema, table_name, table_type, table_catalog from information_schema.tables;";
        }

        public string ViewListingQuery(string schema)
        {
            // Accessors
            return "";
        }

        public string FunctionListingQuery(string schema)
        {
            // Accessors
            return "";
        }

        public string TableOidsQuery(string schema)
        {
            // Accessors
            return "SELECT p.oid AS oid,p.relname AS table_name,n.nspname AS table_schema FROM pg_class AS p JOIN pg_namespace AS n ON p.relnamespace=n.oid WHERE p.relkind='r'";
        }

        /// <summary>
        /// The column list is not used; every column of the qualified table is selected.
        /// </summary>
        public string SelectAllQuery(SQLItem item, List<string> columns)
        {
            // Accessors
            //Optional
            return "SELECT * FROM " + QualifiedName(item, item.Name) + ";";
        }

        public bool SupportPaging(SQLItem item)
        {
            return true;
        }

        /// <summary>
        /// Builds a paged SELECT. With no columns, primary key id, defaultOrderBy 1, limit 100 and
        /// offset 200 it gives SELECT * FROM the qualified table ORDER BY id DESC LIMIT 100 OFFSET
        /// 200; as a data query.
        /// </summary>
        public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit, string orderBy, string where, bool allowFiltering, int defaultOrderBy)
        {
            // Default columns select
            List<string> _columns = new()
            {
                "*"
            };

            if (columns != null && columns.Count > 0)
            {
                _columns = columns;
            }

            // Column names are quoted except the * wildcard; a null or empty list means all
            // columns.
            string c = string.Join(",", _columns.Select(field =>
            {
                return field == "*" ? field : QuoteIdentifier(field);
            }));

            string q = "SELECT " + c + " FROM " + QualifiedName(item, item.Name);
            if (!string.IsNullOrWhiteSpace(where))
            {
                // The filter text is appended verbatim, so it must already be valid DuckDB SQL.
                q += " WHERE " + where;
            }

            // Only an empty orderBy triggers the default order by primary key: defaultOrderBy 0
            // sorts ascending, 2 turns the default order off, and any other value sorts each key
            // column descending.
            if (orderBy == "")
            {
                if (item.Primary.Count > 0 && defaultOrderBy != 2)
                {
                    IEnumerable<string> primaryQuoted = item.Primary.Select(column =>
                    {
                        if (defaultOrderBy != 0)
                        {
                            return QuoteIdentifier(column) + " DESC";
                        }
                        else
                        {
                            return QuoteIdentifier(column);
                        }
                    });

                    string orderByColumn = string.Join(",", primaryQuoted);
                    q += " ORDER BY " + orderByColumn;
                }
            }
            else
            {
                //Deprecated
                q += " ORDER BY " + orderBy;
            }

            // A negative limit or offset leaves that clause out, so -1 for both returns every
            // matching row.
            if (limit >= 0)
            {
                q += string.Format(" LIMIT {0}", limit);
            }

            if (offset >= 0)
            {
                q += string.Format(" OFFSET {0}", offset);
            }

            q += ";";
            return new(q, QueryType.Data, "", null, QuerySyntax.Command);
        }

        /// <summary>
        /// Takes the name apart from the item so callers can qualify either the current Name or the
        /// LastName with the same catalog and schema.
        /// </summary>
        private static string QualifiedName(SQLItem item, string name)
        {
            // The schema part is dropped when empty and the catalog part appears only for
            // CatalogItem, so a plain SQLItem gives schema.name or just name.
            string schemaPart = string.IsNullOrEmpty(item.Schema) ? "" : QuoteIdentifier(item.Schema) + ".";

            string catalogPart = "";
            if (item is CatalogItem ci)
            {
                catalogPart = QuoteIdentifier(ci.Catalog) + ".";
            }

            return catalogPart + schemaPart + QuoteIdentifier(name);
        }

        /// <summary>
        /// Quotes identifiers for QualifiedName, CatalogItem and the key and column lists; the row
        /// and alter builders call DatabaseUtils.AddDoubleQuote directly.
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return DatabaseUtils.AddDoubleQuote(name);
        }
        /// <summary>
        /// Checks are reported as read-only; the insert and delete check query builders return
        /// empty strings.
        /// </summary>
        public SQLCheckSupport CheckSupport => SQLCheckSupport.ReadOnly;

        public List<SQLCheck> TableChecks(ConnectionInterface connection, SQLItem item)
        {
            return SQLCheckQueries.DuckDB(connection, item);
        }

        public string AlterTableInsertCheckQuery(SQLItem item, RowInterface row)
        {
            return "";
        }

        public string AlterTableDeleteCheckQuery(SQLItem item, RowInterface row)
        {
            return "";
        }

        /// <summary>
        /// Same DESCRIBE projection as TableCreationQuery minus the Create Table column, except
        /// that is_nullable here is an unquoted null rather than DESCRIBE's quoted null column.
        /// </summary>
        public string TableStructureQuery(SQLItem item)
        {
            return "SELECT column_name, column_type as data_type, null as is_nullable, key,\"default\", \"extra\" FROM (DESCRIBE " + QualifiedName(item, item.Name) + ");";
        }

        public string TableIndexQuery(SQLItem item)
        {
            return "SELECT il.name AS index_name, CASE il.\"unique\" WHEN 1 THEN 'TRUE' ELSE 'FALSE' END AS is_unique, ii.name AS 'column_name' FROM sqlite_master AS m, pragma_index_list (m.name) AS il, pragma_index_info (il.name) AS ii WHERE m.name = " + DatabaseUtils.AddDoubleQuote(item.Name) + ";";
        }

        public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering)
        {
            string whereClause = "";
            // An empty condition means no WHERE clause; any other text is inserted verbatim after
            // WHERE.
            if (condition != "")
            {
                whereClause = " WHERE " + condition;
            }
            return "select count(*) from " + QualifiedName(item, item.Name) + whereClause + ";";
        }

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
        /// Builds one UPDATE that sets the changed columns and locates the row by its primary key
        /// values. Changing name to Bob on a row keyed by id 7 gives UPDATE the table SET name =
        /// 'Bob' WHERE id = '7'; with the identifiers quoted.
        /// </summary>
        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            List<string> result = new();

            List<ColumnInterface> primaries = item.GetPrimaryKeys(row);
            List<string> columns = new();

            // Only changed columns are set, each in one of four forms: a raw constant, a from_hex
            // blob literal, an escaped single-quoted string, or NULL when the edited value is
            // null.
            foreach (ColumnInterface col in row.ColumnChanges(item))
            {
                // A constant is inserted without quoting or escaping, so it is treated as an SQL
                // expression.
                string constRaw = row.Constant(col.Index);
                if (constRaw != null)
                {
                    columns.Add(DatabaseUtils.AddDoubleQuote(col.Name) + " = " + constRaw);
                    continue;
                }

                string valRaw = row.EditedRaw(col.Index);
                if (valRaw != null)
                {
                    // When LastIsHex is true the edited text is passed through from_hex so it is
                    // written as a blob.
                    if (row.LastIsHex(col.Index))
                    {
                        columns.Add(DatabaseUtils.AddDoubleQuote(col.Name) + " = " + BlobLiteral(valRaw));
                    }
                    else
                    {
                        string escapedStr = Escape(valRaw);
                        columns.Add(DatabaseUtils.AddDoubleQuote(col.Name) + " = '" + escapedStr + "'");
                    }
                }
                else
                {
                    columns.Add(DatabaseUtils.AddDoubleQuote(col.Name) + " = NULL");
                }
            }

            string m = "UPDATE " + QualifiedName(item, item.Name) + " SET ";
            m += string.Join(", ", columns) + " WHERE ";

            // The WHERE clause reads Raw and IsHex while SET used EditedRaw and LastIsHex, so the
            // row is located by its Raw values, not the edited text.
            List<string> primaryCondition = new();
            foreach (ColumnInterface primary in primaries)
            {
                string valRaw = row.Raw(primary.Index);
                // A null key value is matched with IS NULL, because comparing with = NULL matches
                // no row in SQL.
                if (valRaw == null)
                {
                    primaryCondition.Add(DatabaseUtils.AddDoubleQuote(primary.Name) + " IS NULL");
                }
                else if (row.IsHex(primary.Index))
                {
                    primaryCondition.Add(DatabaseUtils.AddDoubleQuote(primary.Name) + " = " + BlobLiteral(valRaw));
                }
                else
                {
                    string escapedStr = Escape(valRaw);
                    primaryCondition.Add(DatabaseUtils.AddDoubleQuote(primary.Name) + " = '" + escapedStr + "'");
                }
            }
            m += string.Join(" AND ", primaryCondition) + ";";
            result.Add(m);

            return result;
        }

        public List<string> UpdateUserQuery(SQLUser user)
        {
            return new();
        }

        /// <summary>
        /// Produces a from_hex call so hex text from a cell is sent as a blob value.
        /// </summary>
        private static string BlobLiteral(string hex)
        {
            return "from_hex('" + hex + "')";
        }

        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            // No rows gives no statement, which also keeps the rows[0] read below from failing.
            if (rows.Count == 0)
            {
                return new();
            }

            RowInterface row0 = rows[0];
            // Key columns are worked out once from the first row and reused for every row, so all
            // rows must share that column layout.
            List<ColumnInterface> oldPrimaries = item.GetPrimaryKeys(row0);

            List<string> primaryConditions = new();
            foreach (RowInterface row in rows)
            {
                List<string> conditions = new();
                foreach (ColumnInterface primary in oldPrimaries)
                {
                    string valRaw = row.Raw(primary.Index);
                    if (valRaw == null)
                    {
                        conditions.Add(DatabaseUtils.AddDoubleQuote(primary.Name) + " IS NULL");
                    }
                    else if (row.IsHex(primary.Index))
                    {
                        conditions.Add(DatabaseUtils.AddDoubleQuote(primary.Name) + " = " + BlobLiteral(valRaw));
                    }
                    else
                    {
                        string escapedStr = Escape(valRaw);
                        conditions.Add(DatabaseUtils.AddDoubleQuote(primary.Name) + " = '" + escapedStr + "'");
                    }
                }

                // Each row becomes an AND group and the groups are joined with OR, so rows with id
                // 1 and 2 give DELETE FROM the table WHERE (id = '1') OR (id = '2'); in one
                // statement.
                string perRow = "(" + string.Join(" AND ", conditions) + ")";
                primaryConditions.Add(perRow);
            }

            string q = "DELETE FROM " + QualifiedName(item, item.Name);
            q += " WHERE " + string.Join(" OR ", primaryConditions) + ";";

            return new() { q };
        }

        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            // Inserts only the columns the row reports as changed.
            List<ColumnInterface> columns = row.ColumnChanges(item);
            return InsertRowQuery(item, row, columns);
        }

        /// <summary>
        /// Turns one row into a value tuple in the given column order and hands it to
        /// InsertRowsQuery.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns)
        {
            List<string> values = new();

            foreach (ColumnInterface col in columns)
            {
                string constRaw = row.Constant(col.Index);
                if (constRaw != null)
                {
                    values.Add(constRaw);
                    continue;
                }

                // Uses LastRaw for the cell's value; null becomes NULL.
                string valRaw = row.LastRaw(col.Index);
                if (valRaw == null)
                {
                    values.Add("NULL");
                    continue;
                }

                // An empty string in a bool or numeric column becomes NULL instead of an empty
                // quoted string.
                if ((col.IsBool() || col.IsNumeric()) && valRaw == "")
                {
                    values.Add("NULL");
                    continue;
                }

                if (row.LastIsHex(col.Index))
                {
                    values.Add(BlobLiteral(valRaw));
                }
                else
                {
                    string escapedStr = Escape(valRaw);
                    values.Add("'" + escapedStr + "'");
                }
            }

            // Reuses the batching builder with a single tuple, so the result is one INSERT
            // statement.
            return InsertRowsQuery(item, new List<List<string>> { values }, columns, SQLOnDuplicate.ERROR);
        }

        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            List<string> columnEscaped = columns.Select(e => DatabaseUtils.AddDoubleQuote(e.Name)).ToList();
            // Each value list is already SQL text, so tuples are joined without further escaping.
            IEnumerable<string> rows = values.Select(e => "(" + string.Join(", ", e) + ")");

            int bufferSize = 0;
            List<string> result = new();
            List<string> currRows = new();
            foreach (string row in rows)
            {
                int size = Encoding.UTF8.GetByteCount(row);
                // A statement is flushed when the next tuple would push its tuples past 256000
                // UTF-8 bytes; the Count check lets an oversized tuple go out alone instead of
                // producing an empty INSERT. With 100000-byte tuples the first two total 200000
                // and the third would reach 300000, so two go in the first statement and the third
                // starts the next.
                if ((bufferSize + size) > 256000 && currRows.Count > 0)
                {
                    result.Add("INSERT INTO " + QualifiedName(item, item.Name) + " (" + string.Join(", ", columnEscaped) + ") VALUES\n" + string.Join(",\n", currRows) + ";");
                    currRows.Clear();
                    bufferSize = 0;
                }

                currRows.Add(row);
                bufferSize += size;
            }

            // Flushes the remainder; empty input gives an empty list.
            if (currRows.Count > 0)
            {
                result.Add("INSERT INTO " + QualifiedName(item, item.Name) + " (" + string.Join(", ", columnEscaped) + ") VALUES\n" + string.Join(",\n", currRows) + ";");
            }

            return result;
        }

        public List<string> TruncateItemQuery(SQLItem item)
        {
            // Empties the table with DELETE, addressing it by LastName.
            string sql = "DELETE FROM " + QualifiedName(item, item.LastName) + ";";
            return new List<string> { sql };
        }

        public List<string> InsertItemQuery(SQLItem item)
        {
            // Guarantees a trailing semicolon; a null or blank statement becomes a lone semicolon.
            string normalized = item.LastCreationStatement?.Trim() ?? "";
            if (normalized.Length == 0 || normalized.Last() != ';')
            {
                normalized = normalized + ";";
            }

            if (item.Type == "view")
            {
                // For a view the stored statement becomes the body after CREATE VIEW and the
                // qualified LastName.
                return new() { "CREATE VIEW " + QualifiedName(item, item.LastName) + " AS " + normalized };
            }

            string sql = "CREATE TABLE " + QualifiedName(item, item.LastName) + " (";
            // Columns missing either a name or a type are skipped without error.
            foreach (RowInterface row in item.WillInsertColumns)
            {
                string name = row.LastRaw("column_name");
                string type = row.LastRaw("data_type");
                string nullable = row.LastRaw("is_nullable");
                string defaultVal = row.LastRaw("column_default");
                if (name != null && type != null)
                {
                    sql += DatabaseUtils.AddDoubleQuote(name) + " " + type;
                    if (nullable == "NO")
                    {
                        sql += " NOT NULL";
                    }
                    if (defaultVal != null)
                    {
                        // The default is single-quoted here, whereas TableCreationStatement
                        // appends DESCRIBE's default unquoted.
                        sql += " DEFAULT " + DatabaseUtils.AddSingleQuote(defaultVal);
                    }
                    // Appends the text from SQLCheck.ColumnClause for this column before the
                    // separating comma.
                    sql += SQLCheck.ColumnClause(row);
                    sql += ",";
                }
            }
            // Removes the comma left after the last column.
            sql = sql.TrimEnd(new char[] { ',' });

            // The key comes from LastPrimary, not Primary.
            if (item.LastPrimary != null && item.LastPrimary.Count > 0)
            {
                string keys = DatabaseUtils.AddDoubleQuoteColumns(item.LastPrimary);
                sql += ", PRIMARY KEY (" + string.Join(", ", keys) + ")";
            }

            sql += ");";
            return new List<string> { sql };
        }

        public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
        {
            string isExist = ifExist ? $" IF EXISTS" : "";
            // GetTypeString supplies the object kind after DROP; CASCADE is added only when
            // WillCascade is set.
            string sql = "DROP " + item.GetTypeString() + isExist + " " + QualifiedName(item, item.Name);
            if (item.WillCascade)
            {
                sql += " CASCADE";
            }
            sql += ";";
            return new() { sql };
        }

        public List<string> RenameItemQuery(SQLItem item)
        {
            // No statement unless a new name is set; the new name is quoted but not qualified, and
            // ALTER TABLE is used for views as well.
            if (item.EditedName != null)
            {
                string sql = "ALTER TABLE " + QualifiedName(item, item.Name) + " RENAME TO " + DatabaseUtils.AddDoubleQuote(item.EditedName) + ";";
                return new() { sql };
            }

            return new();
        }

        /// <summary>
        /// Replaces the primary key with a drop followed by an add; AlterItemQuery calls it only
        /// when EditedPrimary differs from Primary.
        /// </summary>
        List<string> UpdatePrimaryItemQuery(SQLItem item)
        {
            List<string> result = new();

            // The old key is dropped only when a constraint name is known; LoadPrimary resets it
            // to null, so after loading only the ADD is emitted.
            if (item.PrimaryConstraint != null)
            {
                string sql = "ALTER TABLE " + QualifiedName(item, item.Name) + " DROP CONSTRAINT " + DatabaseUtils.AddDoubleQuote(item.PrimaryConstraint) + ";";
                result.Add(sql);
            }

            // A null or empty EditedPrimary yields no ADD, leaving only the drop, if any.
            if (item.EditedPrimary != null && item.EditedPrimary.Count > 0)
            {
                string keys = DatabaseUtils.AddDoubleQuoteColumns(item.EditedPrimary);
                string sql = "ALTER TABLE " + QualifiedName(item, item.Name) + " ADD PRIMARY KEY (" + string.Join(",", new string[] { keys }) + ");";
                result.Add(sql);
            }

            return result;
        }

        /// <summary>
        /// Emits statements in a fixed order: column drops, type changes and renames, then new
        /// columns, then the primary key, then index drops and rebuilds, then new indices.
        /// </summary>
        public List<string> AlterItemQuery(SQLItem item)
        {
            List<string> result = new();

            //Column
            foreach (RowInterface row in item.WillUpdateColumns)
            {
                // A deleted column produces only its DROP; any pending type or name change for it
                // is skipped.
                if (row.WillDelete)
                {
                    List<string> dropCol = AlterColumnDropColumnQuery(item, row);
                    result.AddRange(dropCol);
                    continue;
                }
                // The type change comes before the rename because AlterColumnTypeQuery addresses
                // the column by its Raw name, which no longer exists once the rename has run.
                if (row.IsModified("data_type"))
                {
                    List<string> curr = AlterColumnTypeQuery(item, row);
                    result.AddRange(curr);
                }
                if (row.IsModified("column_name"))
                {
                    List<string> rename = AlterColumnRenameColumnQuery(item, row);
                    result.AddRange(rename);
                }
            }

            foreach (RowInterface row in item.WillInsertColumns)
            {
                string query = AlterColumnInsertColumnQuery(item, row);
                if (!string.IsNullOrEmpty(query))
                {
                    result.Add(query);
                }
            }

            // SequenceEqual is order-sensitive, so reordering the same key columns, e.g. (a,b) to
            // (b,a), counts as a change and rebuilds the key.
            List<string> primary = item.EditedPrimary;
            if (primary != null && !primary.SequenceEqual(item.Primary))
            {
                List<string> alterQueryPrimary = UpdatePrimaryItemQuery(item);
                result.AddRange(alterQueryPrimary);
            }

            // Edits that touch only the comment field don't rebuild an index.
            List<string> ignoredIndexColumn = new() { "comment" };
            //Indices
            foreach (RowInterface row in item.WillUpdateIndices)
            {
                if (row.WillDelete)
                {
                    List<string> dropIdxQueries = DropIndexQuery(item, row);
                    result.AddRange(dropIdxQueries);
                }
                else if (row.IsModifiedExcept(ignoredIndexColumn))
                {
                    // A modified index is rebuilt by UpdateIndexQuery as a DROP followed by a
                    // CREATE.
                    List<string> idxQs = UpdateIndexQuery(item, row);
                    result.AddRange(idxQs);
                }
            }

            foreach (var row in item.WillInsertIndices)
            {
                List<string> idxQs = InsertIndexQuery(item, row);
                result.AddRange(idxQs);
            }

            return result;
        }

        /// <summary>
        /// Builds one ADD COLUMN statement from the edited values of a new column row.
        /// </summary>
        private string AlterColumnInsertColumnQuery(SQLItem item, RowInterface row)
        {
            string colName = row.EditedRaw("column_name") ?? "";
            // A missing name or type falls back to an empty name and the word unknown, so a
            // statement is still produced.
            string type = row.EditedRaw("data_type") ?? "unknown";
            string defaultValue = row.EditedRaw("column_default");

            string query = "ALTER TABLE " + QualifiedName(item, item.Name)
                + " ADD COLUMN " + DatabaseUtils.AddDoubleQuote(colName) + " " + type;

            string isNullable = row.EditedRaw("is_nullable");
            // NO is matched without case here, unlike the exact match in TableCreationStatement.
            if (isNullable != null && isNullable.ToUpper() == "NO")
            {
                query += " NOT NULL";
            }

            // An empty default is treated the same as none.
            if (defaultValue != null && defaultValue != "")
            {
                query += " DEFAULT " + DatabaseUtils.AddSingleQuote(defaultValue);
            }

            // AfterColumn has three states: null means no position clause, empty means FIRST, and
            // a column name means AFTER that column.
            string? target = row.AfterColumn;
            if (target != null)
            {
                if (string.IsNullOrEmpty(target))
                {
                    query += " FIRST";
                }
                else
                {
                    query += " AFTER " + DatabaseUtils.AddDoubleQuote(target);
                }
            }

            query += ";";
            return query;
        }

        private List<string> AlterColumnDropColumnQuery(SQLItem item, RowInterface row)
        {
            string colName = row.Raw("column_name") ?? "";
            string query = "ALTER TABLE " + QualifiedName(item, item.Name) + " DROP COLUMN " + DatabaseUtils.AddDoubleQuote(colName) + ";";
            return new() { query };
        }

        private List<string> AlterColumnTypeQuery(SQLItem item, RowInterface row)
        {
            string? colName = row.Raw("column_name");
            // Returns nothing when the Raw column name is missing or, below, when the new type is
            // empty.
            if (colName == null)
            {
                return new();
            }

            string dataType = row.EditedRaw("data_type") ?? "";

            if (string.IsNullOrEmpty(dataType))
            {
                return new();
            }

            // For ENUM, the edited column_type text replaces the bare type name when it is
            // present.
            if (dataType == "ENUM")
            {
                string? typ = row.EditedRaw("column_type");
                if (typ != null)
                {
                    dataType = typ;
                }
            }

            string query = "ALTER TABLE " + QualifiedName(item, item.Name)
                + " ALTER COLUMN " + DatabaseUtils.AddDoubleQuote(colName) + " TYPE " + dataType + ";";
            return new() { query };
        }

        List<string> AlterColumnRenameColumnQuery(SQLItem item, RowInterface row)
        {
            // Renames from the Raw name to the edited name; both fall back to empty strings.
            string from = row.Raw("column_name") ?? "";
            string to = row.EditedRaw("column_name") ?? "";

            string query = "ALTER TABLE " + QualifiedName(item, item.Name)
                + " RENAME COLUMN " + DatabaseUtils.AddDoubleQuote(from) + " TO " + DatabaseUtils.AddDoubleQuote(to) + ";";

            return new List<string> { query };
        }

        public List<string> AlterTableUpdateViewQuery(SQLItem item)
        {
            // Views are changed by dropping and recreating them; without an edited statement only
            // the DROP is returned.
            string name = QualifiedName(item, item.Name);
            List<string> result = new();
            result.Add("DROP VIEW " + name + ";");
            if (item.EditedCreationStatement != null)
            {
                result.Add(item.EditedCreationStatement.SemicolonIfNeeded());
            }
            return result;
        }

        /// <summary>
        /// Sequences/functions
        /// </summary>
        public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
        {
            // Drops the object with its type uppercased and IF EXISTS, then replays
            // LastCreationStatement unchanged.
            List<string> queries = new(2);

            queries.Add("DROP " + item.Type.ToUpper() + " IF EXISTS " + QualifiedName(item, item.Name) + ";");
            queries.Add(item.LastCreationStatement);

            return queries;
        }

        private List<string> DropIndexQuery(SQLItem item, RowInterface row)
        {
            string index = row.Raw("index_name") ?? "";
            // The index name is quoted but not qualified with schema or catalog.
            string sql = "DROP INDEX " + QuoteIdentifier(index) + ";";
            return new() { sql };
        }

        private List<string> UpdateIndexQuery(SQLItem item, RowInterface row)
        {
            // The CREATE is built first so that, when it can't be built, nothing is returned and
            // the existing index is not dropped without a replacement.
            List<string> insertIdx = InsertIndexQuery(item, row);

            if (insertIdx.Count == 0)
            {
                return new();
            }

            List<string> result = DropIndexQuery(item, row);

            result.AddRange(insertIdx);
            return result;
        }

        /// <summary>
        /// Builds a CREATE INDEX or CREATE UNIQUE INDEX from an index row's latest values.
        /// </summary>
        private List<string> InsertIndexQuery(SQLItem item, RowInterface row)
        {
            string? columns = row.LastRaw("column_name");
            // No column list or no is_unique value means no statement.
            if (columns == null || columns.Length == 0)
            {
                return new();
            }

            string? unique = row.LastRaw("is_unique");
            if (unique == null)
            {
                return new();
            }

            // column_name holds a comma-separated list; the parts are passed through
            // DatabaseUtils.Trim.
            List<string> columnList = DatabaseUtils.Trim(columns.Split(',').ToList());

            string? index = row.LastRaw("index_name");
            if (index == null || index == "")
            {
                // An unnamed index gets table_columns_idx, so table orders on a and b becomes
                // orders_a_b_idx.
                index = item.Name + "_" + string.Join("_", columnList) + "_idx";
            }

            // Unique when the first character, lowercased, is t, so TRUE, true and t all count;
            // anything else, an empty string included, gives a plain index.
            string type = unique.ToLower().FirstOrDefault() == 't' ? "UNIQUE INDEX" : "INDEX";
            string fields = string.Join(",", new string[] { DatabaseUtils.AddDoubleQuoteColumns(columnList) });
            string sql = "CREATE " + type + " " + DatabaseUtils.AddDoubleQuote(index) + " ON " + QualifiedName(item, item.Name) + " (" + fields + ");";
            return new() { sql };
        }
        #region misc
        public bool HasSchema => true;
        public bool HasFunction => false;
        public bool HasSequences => false;
        public bool HasIndex => false;
        public bool HasTableColumn => true;
        public bool CanFilterProcessesInDatabase => false;
        public List<Dictionary<string, string>> SupportedEncodings()
        {
            // A single entry whose empty key is labelled Default.
            List<Dictionary<string, string>> result = new()
            {
                new Dictionary<string, string> { { "", "Default" } }
            };
            return result;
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
        /// <summary>
        /// Set by Connect from LoadVersion and returned by ServerInfo.
        /// </summary>
        public string Version { get; set; } = "";
        /// <summary>
        /// Last connection error text, written by Connect and read by LastError.
        /// </summary>
        public string Message = "";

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
            return new();
        }

        public string TableForeignKeyQuery(SQLItem item)
        {
            // Both unnest calls sit in one select, so a two-column key yields two rows pairing
            // each referenced column with its constraint column; the constraint index cast to text
            // serves as the name, on_update and on_delete are empty, and the filter is on table
            // name only.
            return "SELECT cast(constraint_index AS VARCHAR) AS constraint_name, referenced_table AS parent_name, unnest(referenced_column_names) AS parent_column, unnest(constraint_column_names) AS child_column, '' AS on_update, '' AS on_delete FROM duckdb_constraints() WHERE constraint_type = 'FOREIGN KEY' AND table_name = " + DatabaseUtils.AddSingleQuote(item.Name) + ";";
        }

        public void LoadTableForeignKey(SQLItem item)
        {
            if (_connection == null)
            {
                // Without a connection the item's existing foreign keys are left as they were.
                return;
            }

            List<SQLForeignKey> listKeys = new();

            string sql = TableForeignKeyQuery(item);
            var r = _connection.Execute(new QueryParams(sql, QueryType.Data, "", null, QuerySyntax.Command));
            List<RowInterface> rows = r.Rows;

            // parent_column and child_column go to PreprocesRows as the columns to gather, with
            // constraint_name and parent_name as the grouping columns.
            List<string> columns = new();
            columns.Add("parent_column");
            columns.Add("child_column");

            List<string> uniqueColumn = new();

            uniqueColumn.Add("constraint_name");
            uniqueColumn.Add("parent_name");

            foreach (RowInterface row in DatabaseHelper.PreprocesRows(rows, columns, uniqueColumn))
            {
                // Rows missing a parent name or either column are skipped.
                if (row.Raw("parent_name") != null && row.Raw("parent_column") != null && row.Raw("child_column") != null)
                {
                    string parentName = DatabaseUtils.RemoveQuoteAndEscape(row.Raw("parent_name") ?? "");
                    // Column values are split on commas into parent and child column lists.
                    List<string> parentColumn = row.Raw("parent_column")?.Split(',').ToList() ?? new();

                    List<string> childColumn = row.Raw("child_column")?.Split(',').ToList() ?? new();

                    string constraintName = row.Raw("constraint_name") ?? "";
                    string onUpdate = row.Raw("on_update") ?? "";
                    string onDelete = row.Raw("on_delete") ?? "";
                        
                    // Both sides of the key use the item's schema; the empty on_update and
                    // on_delete values stay empty after ToUpper.
                    SQLForeignKey key = new SQLForeignKey(constraintName, item.Schema, parentName, parentColumn, item.Schema, item.Name, childColumn, onUpdate.ToUpper(), onDelete.ToUpper());
                    listKeys.Add(key);
                }
            }

            // The new list replaces any previous foreign keys.
            item.ForeignKeys = listKeys;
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
            return new();
        }

        public List<string> DumpDatabaseOptions()
        {
            return new();
        }

        public List<string> DumpDatabaseDefaultOptions()
        {
            return new();
        }

        public List<string> RestoreDatabaseOptions()
        {
            return new();
        }

        public List<string> RestoreDatabaseDefaultOptions()
        {
            return new();
        }

        public bool SupportBackupAndRestore => false;
        public bool AllowAlterColumnPosition => false;

        public List<string> AlterTableDeleteContraint(SQLForeignKey key)
        {
            return new();
        }

        public List<string> AlterTableInsertConstraint(SQLForeignKey key)
        {
            return new();
        }

        public bool SupportSQLExportOptions => true;

        public List<string> TableVirtualColumns(SQLItem item)
        {
            return new();
        }

        public bool SupportLimitQueryRowsReturned => true;
        public List<string> AllTableStatistics(string database, string schema)
        {
            return new();
        }

        public List<string> TableStatistic(string database, SQLItem item)
        {
            return new();
        }

        public List<string> TableOverview(string database, string schema)
        {
            return new();
        }
        public List<string> AlterTableCommentOnTableQuery(SQLItem item)
        {
            return new();
        }

        public bool AllowCommentOnTable => false;

        public void LoadItemMetaData(SQLItem item)
        {
            // Primary keys load before foreign keys; MetaLoaded is set even when LoadPrimary
            // reports failure or finds no connection.
            LoadPrimary(item);
            LoadTableForeignKey(item);

            item.MetaLoaded = true;
        }
        public bool HasTrigger => false;
        public List<string> TableTriggerQuery(SQLItem item)
        {
            return new();
        }

        public List<string> AlterTableInsertTrigger(SQLItem item, RowInterface row)
        {
            return new();
        }

        public List<string> AlterTableUpdateTrigger(SQLItem item, RowInterface row)
        {
            return new();
        }
        #endregion

        public bool HasCrossDatabaseForeignKey => false;
        public bool HasLazyLoadItems => false;
    }
}
