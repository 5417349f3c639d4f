/*
 * Implements the Oracle driver behind the shared database interfaces. It opens one non-pooled
 * session through the Oracle managed client, reads the data dictionary (ALL_USERS, ALL_TABLES,
 * ALL_CONSTRAINTS and related views) to list schemas, objects, keys, indexes and checks, and turns
 * user edits into Oracle SQL text for callers to run. Connect must run first: it stores the
 * connection, the service name and the version string that MajorVersion parses to choose between
 * OFFSET/FETCH and ROWNUM paging. LoadSchemas fills the schema cache that OwnerCondition uses to
 * list the objects of every loaded schema in one query. SelectQuery and the row and structure
 * builders read item metadata such as Primary and PrimaryConstraint, which LoadItemMetaData fills.
 */
using System;

using System.Collections.Generic;

using System.Data;

using System.Data.Common;

using System.Globalization;

using System.IO;

using System.Linq;

using System.Web;

using Oracle.ManagedDataAccess.Client;

using MelsaVel.Source.Drivers.SQL.Base;

using MelsaVel.Source.Drivers.SQL.Core;

using MelsaVel.Source.Drivers.SQL.Interfaces;

using MelsaVel.Source.Drivers.SQL.Protocols;


using MelsaVel.Source.Models;

using MelsaVel.Source.Service;


namespace MelsaVel.Source.Drivers.Oracle
{
    /// <summary>
    /// One instance wraps at most one OCConnection, so every dictionary query and availability
    /// check goes through _connection or through a connection passed in by the caller.
    /// </summary>
    class OCDatabase: DatabaseInterface, ViewDefinitionInterface, CheckInterface, RowIdentInterface
    {
        /// <summary>
        /// Set from the connection parameters' Db value on every Connect call, whether or not the
        /// session opens. LoadDatabases reports it as the only database, and an empty value yields
        /// an empty list.
        /// </summary>
        string serviceName = "";

        /// <summary>
        /// Replaced as a whole by each LoadSchemas call, even with an empty list when no connection
        /// is free. OwnerCondition switches to bulk IN lists only while this holds at least one
        /// name.
        /// </summary>
        List<string> loadedSchemas = new List<string>();

        /// <summary>
        /// Assigned in Connect before Open is attempted, so after a failed open LastError can still
        /// read the error message stored on it. Close sets it back to null.
        /// </summary>
        OCConnection _connection = null;
        /// <summary>
        /// When false, LoadItems skips the function query and returns an empty Functions section.
        /// </summary>
        public bool EnableFunctionSection { get; set; } = false;
        public bool EnableSequenceSection { get; set; } = false;
        /// <summary>
        /// Filled only after a successful open, as "Oracle " followed by the server's version text.
        /// ServerInfo returns it and MajorVersion parses it.
        /// </summary>
        public string Version { get; set; } = "";

        /// <summary>
        /// Takes the last space-separated word of Version and parses its part before the first dot.
        /// For example, "Oracle 19.3.0.0.0" gives "19.3.0.0.0", then "19", then 19. Any text that
        /// does not parse, including the empty Version before Connect, falls back to 11, which
        /// makes SelectQuery use ROWNUM paging.
        /// </summary>
        int MajorVersion
        {
            get => int.TryParse(Version.Split(' ').LastOrDefault()?.Split('.').FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var version) ? version : 11;
        }

        /// <summary>
        /// Builds the connect descriptor and credentials, opens the session and prepares it. It
        /// returns false when Open throws, keeping the exception message on the connection object
        /// for LastError. It returns true only after Version and the session settings are in place.
        /// </summary>
        public bool Connect(ConnectionParams p)
        {
            serviceName = p.Db ?? "";
            // Pooling is off, so each OracleConnection opens its own physical session instead of
            // reusing one from the client's pool. ConnectionTimeout is in seconds.
            var oracleConnection = new OracleConnectionStringBuilder
            {
                UserID = p.User,
                Password = p.Pass,
                DataSource = DataSource(p),
                Pooling = false,
                ConnectionTimeout = 15
            };
            // The role text is upper-cased, so "sysdba" also matches. A null role or any other
            // value leaves DBAPrivilege unset and gives an ordinary user session.
            switch ((p.DbUserRole ?? "").ToUpperInvariant())
            {
                case "SYSDBA":
                    oracleConnection.DBAPrivilege = "SYSDBA";
                    break;
                case "SYSOPER":
                    oracleConnection.DBAPrivilege = "SYSOPER";
                    break;
            }

            var db = new OracleConnection(oracleConnection.ConnectionString);
            var connection = new OCConnection { Pt = db };
            // Stored before Open so that the failure branch below can attach its message to the
            // same object that LastError reads.
            _connection = connection;
            try
            {
                db.Open();
            }
            catch (Exception ex)
            {
                connection.ErrorMessage = ex.Message;
                return false;
            }
            // Version stays unchanged when Open fails, because the method has already returned.
            Version = "Oracle " + db.ServerVersion;
            // Must follow Open: it runs statements on the new session, and the date and timestamp
            // formats it sets are the text forms that Literal's conversion masks expect.
            PrepareSession(connection);
            return true;
        }

        /// <summary>
        /// Builds a full TNS descriptor instead of a host:port string. For example, Host "db",
        /// blank Port, Db "ORCL", DatabaseType "SID" and TLSMode 0 give
        /// "(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=db)(PORT=1521))(CONNECT_DATA=(SID=ORCL)))".
        /// Any DatabaseType other than "SID" uses SERVICE_NAME.
        /// </summary>
        static string DataSource(ConnectionParams p)
        {
            // Any non-zero TLSMode switches the protocol to TCPS. A wallet clause is added only
            // when the first TLS path exists on disk.
            var tls = p.TLSMode != 0;
            var port = string.IsNullOrWhiteSpace(p.Port) ? "1521" : p.Port.Trim();
            var serviceClause = p.DatabaseType == "SID" ? "(SID=" + p.Db + ")" : "(SERVICE_NAME=" + p.Db + ")";
            var wallet = "";
            if (tls)
            {
                // Only the first configured TLS path is used. A file path is reduced to its
                // directory, because MY_WALLET_DIRECTORY names a folder. A blank or missing path
                // leaves the SECURITY clause out while TCPS stays selected.
                var path = p.TLSPaths?.FirstOrDefault()?.ToString() ?? "";
                if (!string.IsNullOrWhiteSpace(path) && (Directory.Exists(path) || File.Exists(path)))
                {
                    var directory = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
                    wallet = "(SECURITY=(MY_WALLET_DIRECTORY=" + directory + "))";
                }
            }
            return "(DESCRIPTION=(ADDRESS=(PROTOCOL=" + (tls ? "TCPS" : "TCP") + ")(HOST=" + p.Host.Trim() + ")(PORT=" + port + "))(CONNECT_DATA=" + serviceClause + ")" + wallet + ")";
        }

        /// <summary>
        /// Both statements run once per connection, and their results are not checked. The NLS
        /// formats make DATE and TIMESTAMP values come back as text in the 'YYYY-MM-DD
        /// HH24:MI:SS[.FF]' shapes that Literal later converts back with TO_DATE and TO_TIMESTAMP.
        /// </summary>
        static void PrepareSession(OCConnection connection)
        {
            connection.Execute(new QueryParams("ALTER SESSION SET NLS_DATE_FORMAT='YYYY-MM-DD HH24:MI:SS' NLS_TIMESTAMP_FORMAT='YYYY-MM-DD HH24:MI:SS.FF' NLS_TIMESTAMP_TZ_FORMAT='YYYY-MM-DD HH24:MI:SS.FF TZH:TZM'"));
            // Turning SEGMENT_ATTRIBUTES off makes the DBMS_METADATA.GET_DDL output of
            // TableCreationQuery leave out storage, tablespace and logging clauses for the rest of
            // this session.
            connection.Execute(new QueryParams("BEGIN DBMS_METADATA.SET_TRANSFORM_PARAM(DBMS_METADATA.SESSION_TRANSFORM,'SEGMENT_ATTRIBUTES',FALSE); END;"));
        }

        /// <summary>
        /// The null-conditional call makes a repeated Close do nothing. Afterwards LastError
        /// reports "Can't connect to database".
        /// </summary>
        public void Close()
        {
            _connection?.Close();
            _connection = null;
        }

        /// <summary>
        /// Returns false when there is no connection or it is busy. Otherwise a status of 0 from
        /// the trivial query against DUAL counts as alive.
        /// </summary>
        public bool Ping()
        {
            var connection = AvailableConnection();
            return connection != null && connection.Execute(new QueryParams("SELECT 1 FROM dual")).Status == 0;
        }

        /// <summary>
        /// Before any Connect, or after Close, there is no connection object to ask, so a fixed
        /// message is returned instead of the driver error.
        /// </summary>
        public string LastError()
        {
            if (_connection == null)
                return "Can't connect to database";

            return _connection.ErrorString();
        }

        public ConnectionInterface Connection()
        {
            return _connection;
        }

        /// <summary>
        /// Returns null both when no connection exists and when it is busy. LoadSchemas,
        /// LoadPrimary, LoadTableForeignKey and Ping treat null as "do nothing" or failure instead
        /// of waiting.
        /// </summary>
        public ConnectionInterface AvailableConnection()
        {
            if (_connection != null && !_connection.IsBusy)
                return _connection;

            return null;
        }

        /// <summary>
        /// Oracle exposes one database per connection here: the service name or SID given at
        /// connect time.
        /// </summary>
        public List<SQLDatabase> LoadDatabases()
        {
            return string.IsNullOrEmpty(serviceName) ? new List<SQLDatabase>() : new List<SQLDatabase> { new SQLDatabase(serviceName) };
        }

        /// <summary>
        /// Returns user account names, which act as schemas in Oracle. The result is also cached in
        /// loadedSchemas for OwnerCondition. With no free connection, both the result and the cache
        /// become empty.
        /// </summary>
        public List<string> LoadSchemas(string database, bool includeSystemSchema)
        {
            var list = new List<string>();
            var connection = AvailableConnection();
            if (connection != null)
            {
                QueryResultInterface res;
                if (includeSystemSchema)
                {
                    // With system schemas included, every account visible in ALL_USERS is listed.
                    res = connection.Execute(new QueryParams("SELECT username AS \"name\" FROM all_users ORDER BY username"));
                }
                else
                {
                    /* Oracle-maintained accounts (APEX internals, OUTLN, SYS...) are flagged via ORACLE_MAINTAINED, but the flag only exists since 12.1 */
                    res = connection.Execute(new QueryParams("SELECT username AS \"name\" FROM all_users WHERE oracle_maintained='N' OR username=USER ORDER BY username"));
                    // A non-zero status from the first query triggers the name-based fallback. It
                    // drops every account whose name begins with SYS, but keeps the current user
                    // (USER) in both variants.
                    if (res.Status != 0)
                        res = connection.Execute(new QueryParams("SELECT username AS \"name\" FROM all_users WHERE username NOT LIKE 'SYS%' OR username=USER ORDER BY username"));
                }
                // Rows whose name column is null are skipped, so the list holds only real names in
                // dictionary order.
                foreach (var row in res.Rows)
                {
                    var name = row.Raw("name");
                    if (name != null)
                        list.Add(name);
                }

            }
            // The cache is overwritten even when the list is empty, which returns OwnerCondition
            // to single-schema matching.
            loadedSchemas = list;
            return list;
        }

        /// <summary>
        /// Oracle has no per-session database switch here, so this always reports success without
        /// running anything.
        /// </summary>
        public SQLResponse UseDatabase(string database)
        {
            return new SQLResponse(true, "");
        }

        /// <summary>
        /// Creating and dropping databases is refused with a message; no SQL is produced.
        /// </summary>
        public SQLResponse CreateDatabase(string database, string encoding, string collation)
        {
            return new SQLResponse(false, "Oracle databases can't be created from MelsaVel");
        }

        public SQLResponse DropDatabase(string database)
        {
            return new SQLResponse(false, "Oracle databases can't be dropped from MelsaVel");
        }

        public SQLResponse CreateSchema(string schema)
        {
            // No statement is generated: the message points the user to CREATE USER instead.
            return new SQLResponse(false, "An Oracle schema is a user: create it with CREATE USER");
        }

        /*
         * Match in bulk, in chunks of 1000 literals, to avoid the
         * ORA-01795 limit on very long schema lists
         */
        string OwnerCondition(string column, string schemaName, bool lazyLoadItem)
        {
            // When items are loaded lazily, or no schemas are cached, only the requested schema is
            // matched, for example t.owner='HR'.
            if (lazyLoadItem || loadedSchemas.Count == 0)
                return column + "=" + Quote(schemaName);
            // Otherwise the requested schemaName is ignored and every cached schema is matched.
            // Names are grouped by index / 1000, so 2500 schemas give three IN lists (1000, 1000
            // and 500 literals) joined with OR inside one pair of parentheses.
            var parts = loadedSchemas
                .Select((schema, index) => (schema, index))
                .GroupBy(pair => pair.index / 1000)
                .Select(group => column + " IN (" + string.Join(",", group.Select(pair => Quote(pair.schema))) + ")");
            return "(" + string.Join(" OR ", parts) + ")";
        }

        /// <summary>
        /// Runs the combined listing on the caller's connection rather than AvailableConnection,
        /// and maps each row to an SQLItem whose id is "owner.name".
        /// </summary>
        public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            var items = new List<SQLItem>();
            var result = conn.Execute(new QueryParams(TableListingQuery(schemaName, lazyLoadItem)));
            foreach (var row in result.Rows)
            {
                var name = row.Raw("table_name") ?? "";
                var owner = row.Raw("table_schema") ?? "";
                // The dictionary type labels become the item types used elsewhere in this class:
                // "view", "materializedview", and "table" for everything else.
                var type = (row.Raw("table_type") ?? "") switch
                {
                    "VIEW" => "view",
                    "MATERIALIZED VIEW" => "materializedview",
                    _ => "table"
                };
                items.Add(new SQLItem(owner + "." + name, owner, name, type, this));
            }
            return items;
        }

        /// <summary>
        /// The three branches share a column layout, and the first branch's aliases name the result
        /// columns, which is why the view and materialized view branches need no aliases.
        /// </summary>
        string TableListingQuery(string schemaName, bool lazyLoadItem)
        {
            /*
             * Materialized view are also present in all_tables so we need to make sure to filter out those.
             * Also, nested, secondary, IOT overflow and recycle bin tables are left out
             */
            var tables = "SELECT t.table_name AS \"table_name\",t.owner AS \"table_schema\",'TABLE' AS \"table_type\" FROM all_tables t WHERE " + OwnerCondition("t.owner", schemaName, lazyLoadItem) + " AND t.nested='NO' AND t.secondary='N' AND (t.iot_type IS NULL OR t.iot_type<>'IOT_OVERFLOW') AND t.table_name NOT LIKE 'BIN$%' AND NOT EXISTS(SELECT 1 FROM all_mviews m WHERE m.owner=t.owner AND m.mview_name=t.table_name)";
            /*
             * Simple view
             */
            var views = "SELECT view_name,owner,'VIEW' FROM all_views WHERE " + OwnerCondition("owner", schemaName, lazyLoadItem);
            /*
             * Materialized view
             */
            var materialized = "SELECT mview_name,owner,'MATERIALIZED VIEW' FROM all_mviews WHERE " + OwnerCondition("owner", schemaName, lazyLoadItem);
            // ORDER BY 1 sorts the whole union by object name, so objects of different owners are
            // mixed in name order when several schemas are matched.
            return tables + " UNION ALL " + views + " UNION ALL " + materialized + " ORDER BY 1";
        }

        /// <summary>
        /// object_type is lower-cased so that rows come back as "function" or "procedure", the same
        /// type strings that MetadataType and DeleteItemQuery switch on.
        /// </summary>
        string FunctionListingQuery(string schemaName, bool lazyLoadItem)
        {
            return "SELECT object_id AS \"oid\",LOWER(object_type) AS \"function_type\",owner AS \"function_schema\",object_name AS \"function_name\" FROM all_objects WHERE " + OwnerCondition("owner", schemaName, lazyLoadItem) + " AND object_type IN('FUNCTION','PROCEDURE') ORDER BY object_name";
        }

        /// <summary>
        /// Always returns two sections, Functions first and Tables second. Functions stays empty
        /// unless EnableFunctionSection is set.
        /// </summary>
        public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            var functionSection = new SQLItemSection("Functions");
            if (EnableFunctionSection)
            {
                var functions = conn.Execute(new QueryParams(FunctionListingQuery(schemaName, lazyLoadItem)));
                foreach (var row in functions.Rows)
                {
                    var name = row.Raw("function_name") ?? "";
                    var owner = row.Raw("function_schema") ?? "";
                    var type = row.Raw("function_type") ?? "function";
                    // The dictionary object_id is the item id when present; otherwise "owner.name"
                    // is used, as in LoadTables.
                    functionSection.Members.Add(new SQLItem(row.Raw("oid") ?? owner + "." + name, owner, name, type, this));
                }
            }
            var tableSection = new SQLItemSection("Tables") { Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem) };

            return new List<SQLItemSection>()
            {
                functionSection,
                tableSection
            };
        }

        /// <summary>
        /// Resets Primary to an empty list before querying, so a failed or empty query leaves a
        /// table with no key columns. PrimaryConstraint is only overwritten when rows arrive, so it
        /// keeps its previous value for a table without a key. Columns come in key position order.
        /// </summary>
        public SQLResponse LoadPrimary(SQLItem item)
        {
            var connection = AvailableConnection();
            if (connection == null)
                return new SQLResponse(false, "Connection is closed");
            var primaryQuery =
                "SELECT cc.column_name AS \"column_name\",c.constraint_name AS \"constraint_name\" FROM all_constraints c JOIN all_cons_columns cc ON cc.owner=c.owner AND cc.constraint_name=c.constraint_name AND cc.table_name=c.table_name WHERE c.constraint_type='P' AND c.owner=" + Quote(item.Schema) + " AND c.table_name=" + Quote(item.Name) + " ORDER BY cc.position";
            var result = connection.Execute(new QueryParams(primaryQuery));
            item.Primary = new List<string>();
            foreach (var row in result.Rows)
            {
                item.PrimaryConstraint = row.Raw("constraint_name");
                var column = row.Raw("column_name");
                if (column != null)
                    item.Primary.Add(column);
            }
            // Success reflects the query status only, even though Primary has already been reset.
            return new SQLResponse(result.Status == 0, result.Message);
        }

        /// <summary>
        /// The key lookup runs before the foreign key lookup. MetaLoaded is set even when either
        /// lookup fails or finds no free connection.
        /// </summary>
        public void LoadItemMetaData(SQLItem item)
        {
            LoadPrimary(item);
            LoadTableForeignKey(item);
            item.MetaLoaded = true;
        }

        /// <summary>
        /// Leaves ForeignKeys untouched when no connection is free. Otherwise it joins each 'R'
        /// constraint to the constraint it references, and pairs child and parent columns by equal
        /// position.
        /// </summary>
        public void LoadTableForeignKey(SQLItem item)
        {
            var connection = AvailableConnection();
            if (connection == null)
                return;
            // on_update is a constant 'NO ACTION' because Oracle foreign keys have no update rule.
            // delete_rule supplies the only real action.
            var foreignKeyQuery =
                "SELECT c.constraint_name AS \"constraint_name\",c.owner AS \"child_schema\",c.table_name AS \"child_name\",cc.column_name AS \"child_column\",r.owner AS \"parent_schema\",r.table_name AS \"parent_name\",rc.column_name AS \"parent_column\",c.delete_rule AS \"on_delete\",'NO ACTION' AS \"on_update\" "
                +
                "FROM all_constraints c JOIN all_cons_columns cc ON cc.owner=c.owner AND cc.constraint_name=c.constraint_name "
                +
                "JOIN all_constraints r ON r.owner=c.r_owner AND r.constraint_name=c.r_constraint_name "
                +
                "JOIN all_cons_columns rc ON rc.owner=r.owner AND rc.constraint_name=r.constraint_name AND rc.position=cc.position "
                + "WHERE c.constraint_type='R' AND c.owner=" + Quote(item.Schema) + " AND c.table_name=" + Quote(item.Name) + " ORDER BY c.constraint_name,cc.position";
            var result = connection.Execute(new QueryParams(foreignKeyQuery));
            // The loop below splits parent_column and child_column on commas, so a multi-column
            // key is read as one row whose column lists the helper has joined, grouped by the five
            // identity columns listed second.
            var rows = DatabaseHelper.PreprocesRows(result.Rows, new List<string>()
                {
                    "parent_column",
                    "child_column"
                },
                new List<string>()
                {
                    "constraint_name",
                    "child_schema",
                    "child_name",
                    "parent_schema",
                    "parent_name"
                });
            // Rows missing a parent or child table name are dropped. Ordering by constraint and
            // position in the query keeps the split parent and child lists aligned column for
            // column.
            var foreignKeys = new List<SQLForeignKey>();
            foreach (var row in rows)
            {
                var parentName = row.Raw("parent_name");
                if (parentName == null)
                    continue;
                var childName = row.Raw("child_name");
                if (childName == null)
                    continue;
                foreignKeys.Add(new SQLForeignKey(row.Raw("constraint_name") ?? "", row.Raw("parent_schema") ?? "", parentName, (row.Raw("parent_column") ?? "").Split(',').ToList(), row.Raw("child_schema") ?? "", childName, (row.Raw("child_column") ?? "").Split(',').ToList(), (row.Raw("on_update") ?? "").ToUpper(), (row.Raw("on_delete") ?? "").ToUpper()));
            }
            item.ForeignKeys = foreignKeys;
        }

        /// <summary>
        /// Type names offered to the user for new columns. The first entry matches DefaultDataType.
        /// </summary>
        public List<string> DataTypes()
        {
            return new List<string>
            {
                "VARCHAR2(255)",
                "NVARCHAR2(255)",
                "CHAR(1)",
                "NCHAR(1)",
                "CLOB",
                "NCLOB",
                "LONG",
                "NUMBER",
                "NUMBER(10)",
                "NUMBER(10,2)",
                "INTEGER",
                "FLOAT",
                "BINARY_FLOAT",
                "BINARY_DOUBLE",
                "DATE",
                "TIMESTAMP",
                "TIMESTAMP WITH TIME ZONE",
                "TIMESTAMP WITH LOCAL TIME ZONE",
                "INTERVAL YEAR TO MONTH",
                "INTERVAL DAY TO SECOND",
                "RAW(16)",
                "BLOB",
                "BFILE",
                "JSON",
                "XMLTYPE",
                "BOOLEAN"
            };
        }

        /// <summary>
        /// The null entries sit between operator groups and split the list into blocks.
        /// </summary>
        public List<object> Operators()
        {
            return new List<object> { "=", "<>", "<", ">", "<=", ">=", null, "IN", "NOT IN", null, "IS NULL", "IS NOT NULL", null, "BETWEEN", "NOT BETWEEN", null, "Contains", "Not contains", null, "Has prefix", "Has suffix" };
        }

        public string SSLCipher()
        {
            return null;
        }

        public string ServerInfo()
        {
            return Version;
        }

        public SQLDriver Driver()
        {
            return SQLDriver.Oracle;
        }

        public string DefaultDataType()
        {
            return "VARCHAR2(255)";
        }

        /// <summary>
        /// Identifiers are wrapped in double quotes, which in Oracle makes them case-sensitive.
        /// </summary>
        public string EscapeChar()
        {
            return "\"";
        }

        /// <summary>
        /// Only doubles single quotes and adds no surrounding quotes; for example, O'Brien becomes
        /// O''Brien.
        /// </summary>
        public string Escape(string value)
        {
            return value.Replace("'", "''");
        }

        public string AddQuote(string value)
        {
            return value.AddDoubleQuote();
        }

        /// <summary>
        /// Quote makes a string literal and is used to match dictionary values exactly. Name makes
        /// a quoted identifier. Dictionary names are stored in their exact case, so neither changes
        /// the case of its input.
        /// </summary>
        static string Quote(string value)
        {
            return value.AddSingleQuote();
        }

        static string Name(string value)
        {
            return value.AddDoubleQuote();
        }

        /// <summary>
        /// Produces "SCHEMA"."NAME". Because both parts are quoted, the stored case must be passed
        /// exactly.
        /// </summary>
        static string NameForQuery(SQLItem item)
        {
            return Name(item.Schema) + "." + Name(item.Name);
        }

        /// <summary>
        /// The column list is ignored; the whole item is always selected.
        /// </summary>
        public string SelectAllQuery(SQLItem item, List<string> columns)
        {
            return "SELECT * FROM " + NameForQuery(item);
        }

        public bool SupportPaging(SQLItem item)
        {
            return true;
        }

        /// <summary>
        /// Builds one page of rows. It relies on item.Primary having been loaded, because both the
        /// ROWID choice and the default ordering read it.
        /// </summary>
        public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit, string orderBy, string where, bool allowFiltering, int defaultOrderBy)
        {
            var selectPart = (columns == null || columns.Count == 0) ? "*" : string.Join(",", columns.Select(field => field == "*" ? field : Name(field)));
            // A keyless table gets the ROWID pseudo-column in front. Oracle rejects a bare * after
            // another select item, so the table is aliased x and * becomes x.*. The insert
            // builders later skip a column named ROWID.
            var query = item.Type == "table" && item.Primary.Count == 0
                ? "SELECT x.ROWID," + (selectPart == "*" ? "x.*" : selectPart) + " FROM " + NameForQuery(item) + " x"
                : "SELECT " + selectPart + " FROM " + NameForQuery(item);
            if (!string.IsNullOrWhiteSpace(where))
            {
                query += " WHERE " + where;
            }
            // An empty orderBy falls back to the primary key. defaultOrderBy 0 sorts ascending, 2
            // disables the default order, and any other value sorts descending. For example,
            // Primary [ID] with defaultOrderBy 1 gives ORDER BY "ID" DESC. Tables without a key
            // stay unordered.
            if (orderBy == "")
            {
                if (item.Primary.Count > 0 && defaultOrderBy != 2)
                {
                    query += " ORDER BY " + string.Join(",", item.Primary.Select(column => defaultOrderBy == 0 ? Name(column) : Name(column) + " DESC"));
                }
            }
            else
            {
                query += " ORDER BY " + orderBy;
            }
            // A negative limit means no paging, so the query is returned without OFFSET or ROWNUM
            // wrapping.
            if (limit < 0)
                return new QueryParams(query);
            // From version 12 on, the row-limiting clause is appended. Offset 100 and limit 50
            // give OFFSET 100 ROWS FETCH NEXT 50 ROWS ONLY, and a negative offset is clamped to 0.
            if (MajorVersion >= 12)
            {
                /*
                 * Oracle 12c provides the OFFSET,LIMIT like syntax
                 */
                query += $" OFFSET {Math.Max(offset, 0)} ROWS FETCH NEXT {limit} ROWS ONLY";
            }
            else
            {
                /*
                 * Very old Oracle database doesn't support OFFSET, LIMIT syntax so we have to use the old school method
                 */
                var limitRows = Math.Max(offset, 0) + limit;
                // ROWNUM is assigned to the already ordered inner query. With offset 100 and limit
                // 50, limitRows is 150: the middle level keeps ROWNUM<=150 and the outer level
                // keeps TP_ROWNUM>100, so rows 101 to 150 are returned along with the extra
                // TP_ROWNUM column.
                query = string.Format("SELECT * FROM (SELECT tp_page.*,ROWNUM AS \"TP_ROWNUM\" FROM ({0}) tp_page WHERE ROWNUM<={1}) WHERE \"TP_ROWNUM\">{2}", query, limitRows, Math.Max(offset, 0));
            }

            return new QueryParams(query);
        }

        /// <summary>
        /// An estimate with no filter reads NUM_ROWS from the dictionary. That value comes from
        /// optimizer statistics and can be null or out of date, and views have no ALL_TABLES row at
        /// all. Any filter forces an exact COUNT(*).
        /// </summary>
        public string CountRowsQuery(SQLItem item, bool estimate, string condition, bool allowFiltering)
        {
            if (estimate && string.IsNullOrWhiteSpace(condition))
            {
                return "SELECT num_rows AS \"count\" FROM all_tables WHERE owner=" + Quote(item.Schema) + " AND table_name=" + Quote(item.Name);
            }
            var whereClause = string.IsNullOrWhiteSpace(condition) ? "" : " WHERE " + condition;
            return "SELECT COUNT(*) AS \"count\" FROM " + NameForQuery(item) + whereClause;
        }

        /// <summary>
        /// Rebuilds declarable type strings from the dictionary columns. For example, VARCHAR2 of
        /// 20 characters with char_used 'C' gives VARCHAR2(20 CHAR); NUMBER with precision 10 and
        /// scale 2 gives NUMBER(10,2); NUMBER with no precision and scale 0 gives INTEGER; FLOAT
        /// with precision 126 stays plain FLOAT. Item types other than tables and views get an
        /// empty query.
        /// </summary>
        public string TableStructureQuery(SQLItem item)
        {
            if (item.Type != "table" && item.Type != "view" && item.Type != "materializedview")
                return "";
            return "SELECT c.column_id AS \"ordinal_position\",c.column_name AS \"column_name\",CASE WHEN c.data_type IN('VARCHAR2','CHAR') THEN c.data_type||'('||c.char_length||CASE c.char_used WHEN 'C' THEN ' CHAR' ELSE '' END||')' WHEN c.data_type IN('NVARCHAR2','NCHAR') THEN c.data_type||'('||c.char_length||')' WHEN c.data_type='RAW' THEN 'RAW('||c.data_length||')' WHEN c.data_type='NUMBER' AND c.data_precision IS NOT NULL AND c.data_scale>0 THEN 'NUMBER('||c.data_precision||','||c.data_scale||')' WHEN c.data_type='NUMBER' AND c.data_precision IS NOT NULL THEN 'NUMBER('||c.data_precision||')' WHEN c.data_type='NUMBER' AND c.data_scale=0 THEN 'INTEGER' WHEN c.data_type='FLOAT' AND c.data_precision IS NOT NULL AND c.data_precision<>126 THEN 'FLOAT('||c.data_precision||')' ELSE c.data_type END AS \"data_type\",CASE c.nullable WHEN 'N' THEN 'NO' ELSE 'YES' END AS \"is_nullable\",c.data_default AS \"column_default\",c.column_name AS \"foreign_key\",m.comments AS \"comment\" FROM all_tab_columns c LEFT JOIN all_col_comments m ON m.owner=c.owner AND m.table_name=c.table_name AND m.column_name=c.column_name WHERE c.owner=" + Quote(item.Schema) + " AND c.table_name=" + Quote(item.Name) + " ORDER BY c.column_id";
        }

        /// <summary>
        /// Only tables get an index query. It returns one row per indexed column in column position
        /// order, with uniqueness as the text TRUE or FALSE, which InsertIndexQuery later reads by
        /// its first letter.
        /// </summary>
        public string TableIndexQuery(SQLItem item)
        {
            if (item.Type != "table")
                return "";
            return "SELECT i.index_name AS \"index_name\",i.index_type AS \"index_algorithm\",CASE i.uniqueness WHEN 'UNIQUE' THEN 'TRUE' ELSE 'FALSE' END AS \"is_unique\",c.column_name AS \"column_name\" FROM all_indexes i JOIN all_ind_columns c ON c.index_owner=i.owner AND c.index_name=i.index_name WHERE i.table_owner=" + Quote(item.Schema) + " AND i.table_name=" + Quote(item.Name) + " ORDER BY i.index_name,c.column_position";
        }

        /// <summary>
        /// Maps item types to DBMS_METADATA object type names. MATERIALIZED_VIEW needs the
        /// underscore there, and unknown types are treated as TABLE.
        /// </summary>
        static string MetadataType(SQLItem item)
        {
            switch (item.Type)
            {
                case "view":
                    return "VIEW";
                case "materializedview":
                    return "MATERIALIZED_VIEW";
                case "function":
                    return "FUNCTION";
                case "procedure":
                    return "PROCEDURE";
                default:
                    return "TABLE";
            }
        }

        /// <summary>
        /// GET_DDL takes the object name before the owner. The single result column is read back by
        /// TableCreationStatement through column index 0.
        /// </summary>
        public string TableCreationQuery(SQLItem item)
        {
            return "SELECT DBMS_METADATA.GET_DDL('" + MetadataType(item) + "'," + Quote(item.Name) + "," + Quote(item.Schema) + ") AS \"create_statement\" FROM dual";
        }

        /// <summary>
        /// Uses only the first cell of the result. A null or blank statement gives an empty list. A
        /// PL/SQL block is kept as is, because its ending semicolon belongs to END. Any other
        /// statement loses all trailing semicolons and gets exactly one, so "CREATE TABLE t
        /// (...);;" ends with a single ";".
        /// </summary>
        public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, bool dumpCompatible, bool includeSequencesAndDefineTypes = true)
        {
            var statement = res.Rows.FirstOrDefault()?.Raw(0);
            if (statement == null || string.IsNullOrWhiteSpace(statement))
                return new List<string>();
            var trimmed = statement.Trim();
            return new List<string>
            {
                OCConnection.IsPLSQLBlock(trimmed) ? trimmed : trimmed.TrimEnd(';') + ";"
            };
        }

        /// <summary>
        /// Returns only the stored SELECT text (QUERY for materialized views, TEXT for views).
        /// InsertItemQuery and AlterTableUpdateViewQuery add the CREATE ... AS prefix themselves.
        /// </summary>
        public string ViewDefinitionQuery(SQLItem item)
        {
            if (item.Type == "materializedview")
                return "SELECT query AS \"create_statement\" FROM all_mviews WHERE owner=" + Quote(item.Schema) + " AND mview_name=" + Quote(item.Name);
            return "SELECT text AS \"create_statement\" FROM all_views WHERE owner=" + Quote(item.Schema) + " AND view_name=" + Quote(item.Name);
        }

        /// <summary>
        /// No sequences or type definitions are produced alongside a table's DDL.
        /// </summary>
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

        /// <summary>
        /// Checks can be listed, added and dropped through the three check methods below.
        /// </summary>
        public SQLCheckSupport CheckSupport { get; } = SQLCheckSupport.Editable;

        /// <summary>
        /// Type 'C' constraints include the NOT NULL constraints behind NOT NULL columns, so those
        /// are filtered out after grouping. The left join gives one row per constraint column, or
        /// one row with a null column for a check without column entries.
        /// </summary>
        public List<SQLCheck> TableChecks(ConnectionInterface connection, SQLItem item)
        {
            var query = "SELECT c.constraint_name AS \"check_name\",c.search_condition_vc AS \"definition\",cc.column_name AS \"column_name\" FROM all_constraints c LEFT JOIN all_cons_columns cc ON cc.owner=c.owner AND cc.constraint_name=c.constraint_name AND cc.table_name=c.table_name WHERE c.owner=" + Quote(item.Schema) + " AND c.table_name=" + Quote(item.Name) + " AND c.constraint_type='C' ORDER BY c.constraint_name,cc.column_name";
            var result = connection.Execute(new QueryParams(query));
            // SEARCH_CONDITION_VC exists only since 12.1. When the query fails, older servers are
            // read through the SEARCH_CONDITION column instead.
            if (result.Status != 0)
                result = connection.Execute(new QueryParams(query.Replace("c.search_condition_vc", "c.search_condition")));
            // order keeps each check's first appearance in the query's name ordering. defined and
            // columns gather each check's condition text and every column named in its rows.
            var order = new List<string>();
            var defined = new Dictionary<string, string>();
            var columns = new Dictionary<string, List<string>>();
            foreach (var row in result.Rows)
            {
                var name = row.Raw("check_name");
                if (name == null)
                    continue;
                if (!defined.ContainsKey(name))
                {
                    order.Add(name);
                    defined[name] = row.Raw("definition") ?? "";
                    columns[name] = new List<string>();
                }
                var column = row.Raw("column_name");
                if (column != null)
                    columns[name].Add(column);
            }
            var checks = new List<SQLCheck>();
            foreach (var name in order)
            {
                // For example, "EMAIL" IS NOT NULL has two double quotes and the suffix, so it is
                // skipped; "A" IS NOT NULL OR "B" IS NOT NULL has four quotes and is kept.
                var condition = defined[name].Trim();
                /*
                 * A single quoted column 'IS NOT NULL' check is the constraint behind a NOT NULL column: it is not listed
                 */
                if (condition.EndsWith(" IS NOT NULL", StringComparison.OrdinalIgnoreCase) && condition.StartsWith("\"") && condition.Count(c => c == '"') == 2)
                    continue;
                // The untrimmed definition is stored; the trimmed copy is used only for the NOT
                // NULL test.
                checks.Add(new SQLCheck(name, columns[name], defined[name], false));
            }
            return checks;
        }

        /// <summary>
        /// Check add and drop statements are built by SQLCheck with the double-quoted table name
        /// and Oracle's double-quote identifier function; dropping uses the CONSTRAINT keyword.
        /// </summary>
        public string AlterTableInsertCheckQuery(SQLItem item, RowInterface row)
        {
            return SQLCheck.AddQuery(row, NameForQuery(item), DatabaseUtils.AddDoubleQuote, "");
        }

        public string AlterTableDeleteCheckQuery(SQLItem item, RowInterface row)
        {
            return SQLCheck.DropQuery(row, NameForQuery(item), DatabaseUtils.AddDoubleQuote, "CONSTRAINT");
        }

        /// <summary>
        /// Backup, restore and dump options all return empty results, in line with
        /// SupportBackupAndRestore being false.
        /// </summary>
        public List<string> RestoreDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            return new List<string>();
        }

        public List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            return new List<string>();
        }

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
        /// Driver capability flags: each one is a fixed answer that callers read instead of probing
        /// the server.
        /// </summary>
        public bool HasSchema => true;

        public bool HasFunction => true;

        public bool HasSequences => false;

        public bool HasIndex => true;

        public bool HasTableColumn => true;

        public bool CanFilterProcessesInDatabase => false;

        public bool CanIgnoreForeignKeyOnDelete => false;

        /// <summary>
        /// Cascading delete is offered because DeleteItemQuery adds CASCADE CONSTRAINTS to DROP
        /// TABLE when the item asks for it.
        /// </summary>
        public bool CanCascadeOnDelete => true;

        public bool CanRestartIdentityOnTruncate => false;

        public bool CanCascadeOnTruncate => false;

        public bool ShouldDisableForeignKeyCheck => false;

        public bool CanCreateTable => true;

        public bool CanCreateView => true;

        public bool CanCreateMaterializedView => true;

        public bool CanCreateFunction => false;

        public bool HasUserManagement => false;

        public bool AllowAlterColumnPosition => false;

        public bool SupportSQLExportOptions => false;

        public bool SupportLimitQueryRowsReturned => true;

        public bool AllowCommentOnTable => true;

        public bool HasTrigger => false;

        public bool HasCrossDatabaseForeignKey => false;

        /// <summary>
        /// With lazy loading off, listings receive lazyLoadItem false, so OwnerCondition can match
        /// all cached schemas at once.
        /// </summary>
        public bool HasLazyLoadItems => false;

        public bool CanKillQuery => false;

        /// <summary>
        /// No begin statement is needed: Oracle opens a transaction on the first data change, which
        /// COMMIT or ROLLBACK then ends.
        /// </summary>
        public string BeginTransaction()
        {
            return "";
        }

        public String RollBackTransaction()
        {
            return "ROLLBACK";
        }

        public String CommitTransaction()
        {
            return "COMMIT";
        }

        /*
         * Renders a cell value as an SQL literal suited to its column type.
         */
        internal string Literal(ColumnInterface column, string value, bool isHex)
        {
            // Hex values become HEXTORAW literals: either the caller marks the value as hex, or
            // the column is binary and the value is even-length hex text, such as 0A1B giving
            // HEXTORAW('0A1B').
            if (isHex || (column.IsBytea() && IsHex(value)))
            {
                return "HEXTORAW(" + Quote(value) + ")";
            }
            // Date and timestamp values already wrapped in TO_DATE or TO_TIMESTAMP leave here
            // untouched, before the second switch could wrap them again.
            switch (column.Type)
            {
                /* Values already wrapped in a conversion function are used as they are */
                case DataType.OC_date:
                case DataType.OC_timestamp:
                case DataType.OC_timestamp_tz:
                case DataType.OC_timestamp_ltz:
                    if (value.Contains("TO_DATE(") || value.Contains("TO_TIMESTAMP"))
                        return value;
                    break;
            }
            switch (column.Type)
            {
                // A numeric text that parses as a double gets Oracle's BINARY literal suffix, so
                // 1.5 becomes 1.5f for BINARY_FLOAT and 1.5d for BINARY_DOUBLE. A numeric literal
                // that does not parse is left bare, and any other text is quoted for Oracle to
                // convert.
                case DataType.OC_binary_float:
                case DataType.OC_binary_double:
                    var unquoted = value.Trim();
                    if (DatabaseUtils.IsNumericLiteral(unquoted))
                    {
                        if (!double.TryParse(unquoted, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                            return unquoted;
                        return unquoted + (column.Type == DataType.OC_binary_float ? "f" : "d");
                    }
                    return Quote(value);
                // The mask matches the session NLS_DATE_FORMAT set in PrepareSession. DatePart
                // removes the fractional part first, so "...:05.123" is sent as "...:05".
                case DataType.OC_date:
                    /* TO_DATE does not accept sub-second precision while the column stores up to second precision */
                    return "TO_DATE(" + Quote(DatePart(value)) + ",'YYYY-MM-DD HH24:MI:SS')";
                case DataType.OC_timestamp:
                case DataType.OC_timestamp_ltz:
                    /* TIMESTAMP/TIMESTAMP WITH LOCAL TIME ZONE columns do not accept a timezone in the value */
                    return "TO_TIMESTAMP(" + Quote(value) + ",'YYYY-MM-DD HH24:MI:SS.FF')";
                // TZR in the mask reads the zone part at the end of the value.
                case DataType.OC_timestamp_tz:
                    return "TO_TIMESTAMP_TZ(" + Quote(value) + ",'YYYY-MM-DD HH24:MI:SS.FF TZR')";
                // Other numeric columns take numeric text unquoted; every remaining value becomes
                // a quoted string literal.
                default:
                    if (column.IsNumeric() && DatabaseUtils.IsNumericLiteral(value))
                        return value;
                    return Quote(value);
            }
        }

        /// <summary>
        /// Cuts at the first dot only when it is not the first character; text without a dot is
        /// returned whole.
        /// </summary>
        static string DatePart(string value)
        {
            var dot = value.IndexOf('.');
            return dot > 0 ? value.Substring(0, dot) : value;
        }

        /// <summary>
        /// Requires an even number of characters, all hexadecimal, so each pair of characters forms
        /// one byte.
        /// </summary>
        static bool IsHex(string value)
        {
            return value.Length % 2 == 0 && value.All(Uri.IsHexDigit);
        }

        /* WHERE clause conditions identifying a row: NULL values are matched with IS NULL */
        List<string> RowConditions(SQLItem item, RowInterface row, List<ColumnInterface> columns)
        {
            var conditions = new List<string>();
            foreach (var column in columns)
            {
                // Uses the row's original value, not the edited one, so the condition finds the
                // row as it is currently stored. A null value becomes IS NULL, because "=NULL"
                // never matches in SQL.
                var value = row.Raw(column.Index);
                if (value == null)
                {
                    conditions.Add(Name(column.Name) + " IS NULL");
                    continue;
                }
                conditions.Add(Name(column.Name) + "=" + Literal(column, value, row.IsHex(column.Index)));
            }
            return conditions;
        }

        /// <summary>
        /// Identity columns come from item.GetRowIdentity. SET covers only changed columns: a
        /// constant is written as raw SQL, a null edit writes NULL, and other edits go through
        /// Literal. WHERE uses the original values through RowConditions.
        /// </summary>
        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            var originIdentity = item.GetRowIdentity(row);
            var values = new List<string>();
            foreach (var column in row.ColumnChanges(item))
            {
                var constant = row.Constant(column.Index);
                if (constant != null)
                {
                    values.Add(Name(column.Name) + "=" + constant);
                    continue;
                }
                var edited = row.EditedRaw(column.Index);
                values.Add(edited == null ? Name(column.Name) + "=NULL" : Name(column.Name) + "=" + Literal(column, edited, row.LastIsHex(column.Index)));
            }
            var conditions = RowConditions(item, row, originIdentity.Item1);
            return new List<string> { "UPDATE " + NameForQuery(item) + " SET " + string.Join(",", values) + " WHERE " + string.Join(" AND ", conditions) + ";" };
        }

        public bool SupportsRowIdent(SQLItem item)
        {
            return false;
        }

        /// <summary>
        /// Rows whose identity flag (Item2) is set are merged into one DELETE whose per-row
        /// conditions are joined with OR, and that statement is placed first. Other rows get one
        /// DELETE each. For example, key rows ID 1 and 2 give WHERE ("ID"=1) OR ("ID"=2). A flagged
        /// row with no conditions adds nothing.
        /// </summary>
        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            if (rows.Count == 0)
                return new List<string>();
            var queries = new List<string>();
            var groupedConditions = new List<string>();
            foreach (var row in rows)
            {
                var identity = item.GetRowIdentity(row);
                var conditions = RowConditions(item, row, identity.Item1);
                if (identity.Item2)
                {
                    if (conditions.Count > 0)
                        groupedConditions.Add("(" + string.Join(" AND ", conditions) + ")");
                    continue;
                }
                queries.Add("DELETE FROM " + NameForQuery(item) + " WHERE " + string.Join(" AND ", conditions) + ";");
            }
            if (groupedConditions.Count > 0)
                queries.Insert(0, "DELETE FROM " + NameForQuery(item) + " WHERE " + string.Join(" OR ", groupedConditions) + ";");
            return queries;
        }

        /// <summary>
        /// Uses only the columns the row has changed.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            return InsertRowQuery(item, row, row.ColumnChanges(item));
        }

        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns)
        {
            var names = new List<string>();
            var values = new List<string>();
            // The ROWID pseudo-column added by SelectQuery cannot be inserted and is skipped. A
            // column whose constant is DEFAULT is left out entirely, so the table's default
            // applies.
            foreach (var column in columns.Where(column => column.Name != "ROWID"))
            {
                var constant = row.Constant(column.Index);
                if (constant == "DEFAULT")
                    continue;
                names.Add(Name(column.Name));
                if (constant != null)
                {
                    values.Add(constant);
                    continue;
                }
                // Values are taken from the latest state of the row; constants other than DEFAULT
                // are written as raw SQL instead.
                var value = row.LastRaw(column.Index);
                /* Oracle treats '' as NULL: numeric columns inserted from an empty string would fail */
                if (value == null || ((column.IsBool() || column.IsNumeric()) && value == ""))
                    values.Add("NULL");
                else
                    values.Add(Literal(column, value, row.LastIsHex(column.Index)));
            }
            // When every column was skipped, the statement inserts a row of defaults.
            if (names.Count == 0)
                return new List<string> { "INSERT INTO " + NameForQuery(item) + " VALUES (DEFAULT);" };
            return new List<string> { "INSERT INTO " + NameForQuery(item) + " (" + string.Join(",", names) + ") VALUES (" + string.Join(",", values) + ");" };
        }

        /* Oracle has no multi-row VALUES: rows go into INSERT ALL statements of at most 256000 bytes of branches */
        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            // Each value list is indexed by the position in the full column list, so removing
            // ROWID keeps the original indexes. For example, columns [ROWID, ID, NAME] keep
            // entries with index 1 and 2 and read value[1] and value[2]. Values are inserted as
            // given, already in literal form.
            var valueColumns = columns.Select((column, index) => (column, index)).Where(entry => entry.column.Name != "ROWID").ToList();
            var columnList = "(" + string.Join(",", valueColumns.Select(entry => Name(entry.column.Name))) + ")";
            var queries = new List<string>();
            var branches = new List<string>();
            var size = 0;
            foreach (var value in values)
            {
                var branch = "INTO " + NameForQuery(item) + " " + columnList + " VALUES (" + string.Join(",", valueColumns.Select(entry => value[entry.index])) + ")";
                var branchSize = System.Text.Encoding.UTF8.GetByteCount(branch);
                // A batch is closed before a branch that would push its UTF-8 size past 256000
                // bytes, but only when the batch already has a branch. So a single oversized
                // branch still gets a statement of its own.
                if (size + branchSize > 256_000 && branches.Count > 0)
                {
                    // INSERT ALL needs a driving subquery; the one row of DUAL makes each INTO
                    // branch run once.
                    queries.Add("INSERT ALL\n" + string.Join("\n", branches) + "\nSELECT * FROM dual;");
                    branches.Clear();
                    size = 0;
                }
                branches.Add(branch);
                size += branchSize;
            }
            if (branches.Count > 0)
                queries.Add("INSERT ALL\n" + string.Join("\n", branches) + "\nSELECT * FROM dual;");
            return queries;
        }

        /// <summary>
        /// No user statements are produced, in line with HasUserManagement being false.
        /// </summary>
        public List<string> UpdateUserQuery(SQLUser user)
        {
            return new List<string>();
        }

        /// <summary>
        /// Emptying a table is done with DELETE, which, unlike TRUNCATE, is transactional and
        /// follows the ROLLBACK and COMMIT statements above. The item's LastName is used instead of
        /// Name.
        /// </summary>
        public List<string> TruncateItemQuery(SQLItem item)
        {
            return new List<string>() { "DELETE FROM " + Name(item.Schema) + "." + Name(item.LastName) + ";" };
        }

        /// <summary>
        /// Views and materialized views are created from the stored SELECT body with its trailing
        /// semicolons removed. Tables are built from WillInsertColumns rows, skipping rows without
        /// a name or type, and the PRIMARY KEY clause from LastPrimary comes last.
        /// </summary>
        public List<string> InsertItemQuery(SQLItem item)
        {
            var qualified = Name(item.Schema) + "." + Name(item.LastName);
            var body = (item.LastCreationStatement ?? "").Trim().TrimEnd(';');
            if (item.Type == "view")
                return new List<string> { "CREATE VIEW " + qualified + " AS " + body + ";" };
            if (item.Type == "materializedview")
                return new List<string> { "CREATE MATERIALIZED VIEW " + qualified + " AS " + body + ";" };

            var columnDefinitions = new List<string>();
            foreach (var row in item.WillInsertColumns)
            {
                var name = row.LastRaw("column_name");
                if (name == null)
                    continue;
                var type = row.LastRaw("data_type");
                if (type == null)
                    continue;
                columnDefinitions.Add(ColumnDefinition(name, type, row));
            }
            var primary = item.LastPrimary;
            if (primary != null && primary.Count > 0)
                columnDefinitions.Add("PRIMARY KEY (" + primary.AddDoubleQuoteColumns() + ")");
            return new List<string> { "CREATE TABLE " + qualified + " (" + string.Join(", ", columnDefinitions) + ");" };
        }

        /// <summary>
        /// An explicit constant default takes precedence. The constant DEFAULT means no clause, and
        /// otherwise the raw value goes through DefaultLiteral, with an empty value giving no
        /// clause. NOT NULL is added for is_nullable "NO" in any case, then any check clause from
        /// SQLCheck.
        /// </summary>
        string ColumnDefinition(string column, string type, RowInterface row)
        {
            var definition = Name(column) + " " + type;
            var defaultValue = row.Constant("column_default");
            if (defaultValue != null)
            {
                /* DEFAULT is a keyword and cannot be used as a literal */
                if (defaultValue != "DEFAULT")
                    definition += " DEFAULT " + defaultValue;
            }
            else
            {
                var value = row.LastRaw("column_default");
                if (value != null && value != "")
                    definition += " DEFAULT " + DefaultLiteral(type, value);
            }
            if ((row.LastRaw("is_nullable") ?? "").ToUpper() == "NO")
                definition += " NOT NULL";
            definition += SQLCheck.ColumnClause(row);
            return definition;
        }

        /* Quotes a default value unless it is a number for a numeric type, a quoted literal, an expression or a keyword */
        static string DefaultLiteral(string type, string value)
        {
            // For example, "5" on a NUMBER(10) column stays 5, while "5" on VARCHAR2 becomes '5'.
            // A value already in quotes, anything containing "(" such as TRUNC(SYSDATE), and the
            // listed keywords are kept as written; other text like abc becomes 'abc'.
            var trimmed = value.Trim();
            var upperType = type.ToUpperInvariant();
            var numericTypes = new[] { "NUMBER", "INTEGER", "FLOAT", "BINARY_" };
            if (DatabaseUtils.IsNumericLiteral(trimmed) && numericTypes.Any(numeric => upperType.StartsWith(numeric)))
                return trimmed;
            var isExpression = trimmed.StartsWith("'") || trimmed.Contains("(");
            if (!isExpression)
            {
                var keyword = trimmed.ToUpperInvariant();
                isExpression = keyword == "SYSDATE" || keyword == "SYSTIMESTAMP" || keyword == "CURRENT_DATE" || keyword == "CURRENT_TIMESTAMP" || keyword == "USER" || keyword == "NULL";
            }
            return isExpression ? trimmed : Quote(trimmed);
        }

        /// <summary>
        /// The if-exists flag is not used. CASCADE CONSTRAINTS, which also drops foreign keys
        /// pointing at the table, is added only for tables whose item asks for cascading.
        /// </summary>
        public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
        {
            var keyword = item.Type switch
            {
                "view" => "VIEW",
                "materializedview" => "MATERIALIZED VIEW",
                "function" => "FUNCTION",
                "procedure" => "PROCEDURE",
                _ => "TABLE"
            };
            var query = "DROP " + keyword + " " + NameForQuery(item);
            if (item.WillCascade && keyword == "TABLE")
                query += " CASCADE CONSTRAINTS";
            return new List<string> { query + ";" };
        }

        /// <summary>
        /// Views and materialized views get no rename statement. For tables, the new name is
        /// unqualified, because ALTER TABLE ... RENAME TO keeps the table in its own schema.
        /// </summary>
        public List<string> RenameItemQuery(SQLItem item)
        {
            if (item.Type == "view" || item.Type == "materializedview")
                return new List<string>();
            return new List<string> { "ALTER TABLE " + NameForQuery(item) + " RENAME TO " + Name(item.EditedName ?? "") + ";" };
        }

        /// <summary>
        /// Each updated column is handled in a fixed order: drop, rename, type, default,
        /// nullability, then comment. New columns follow, then the primary key, then index drops
        /// and recreations. After a rename, the remaining clauses for that column use the new name,
        /// so the rename must come first.
        /// </summary>
        public List<string> AlterItemQuery(SQLItem item)
        {
            var queries = new List<string>();
            var table = NameForQuery(item);
            foreach (var row in item.WillUpdateColumns)
            {
                var column = row.Raw("column_name") ?? "";
                if (row.WillDelete)
                {
                    queries.Add("ALTER TABLE " + table + " DROP COLUMN " + Name(column) + ";");
                    continue;
                }
                if (row.IsModified("column_name"))
                {
                    var edited = row.EditedRaw("column_name");
                    if (edited != null)
                    {
                        queries.Add("ALTER TABLE " + table + " RENAME COLUMN " + Name(column) + " TO " + Name(edited) + ";");
                        column = edited;
                    }
                }
                if (row.IsModified("data_type"))
                {
                    var type = row.LastRaw("data_type");
                    if (type != null)
                        queries.Add("ALTER TABLE " + table + " MODIFY (" + Name(column) + " " + type + ");");
                }
                if (row.IsModified("column_default"))
                {
                    var defaultValue = row.Constant("column_default");
                    // A cleared default is written as DEFAULT NULL, which removes the column's
                    // default; other values are rendered by DefaultLiteral using the row's latest
                    // type.
                    if (defaultValue == null)
                    {
                        var value = row.LastRaw("column_default");
                        defaultValue = value == null || value == "" ? "NULL" : DefaultLiteral(row.LastRaw("data_type") ?? "", value);
                    }
                    queries.Add("ALTER TABLE " + table + " MODIFY (" + Name(column) + " DEFAULT " + defaultValue + ");");
                }
                if (row.IsModified("is_nullable"))
                {
                    // Any nullability text starting with N, such as "NO", means NOT NULL; anything
                    // else makes the column nullable.
                    var notNull = (row.LastRaw("is_nullable") ?? "").ToUpper().StartsWith("N");
                    queries.Add("ALTER TABLE " + table + " MODIFY (" + Name(column) + " " + (notNull ? "NOT NULL" : "NULL") + ");");
                }
                if (row.IsModified("comment"))
                {
                    queries.Add("COMMENT ON COLUMN " + table + "." + Name(column) + " IS " + Quote(row.LastRaw("comment") ?? "") + ";");
                }
            }
            foreach (var row in item.WillInsertColumns)
            {
                var column = row.EditedRaw("column_name");
                if (column == null)
                    continue;
                // An added column with no type falls back to VARCHAR2(255), the driver's default
                // type. Its comment needs a separate COMMENT ON COLUMN statement.
                queries.Add("ALTER TABLE " + table + " ADD (" + ColumnDefinition(column, row.EditedRaw("data_type") ?? "VARCHAR2(255)", row) + ");");
                var comment = row.LastRaw("comment");
                if (!string.IsNullOrEmpty(comment))
                    queries.Add("COMMENT ON COLUMN " + table + "." + Name(column) + " IS " + Quote(comment) + ";");
            }
            var editedPrimary = item.EditedPrimary;
            // SequenceEqual compares order too, so reordering the key columns also drops and
            // recreates the key. The constraint is dropped by name when LoadPrimary found one,
            // otherwise with DROP PRIMARY KEY.
            if (editedPrimary != null && !editedPrimary.SequenceEqual(item.Primary))
            {
                if (item.Primary.Count > 0)
                {
                    queries.Add(string.IsNullOrEmpty(item.PrimaryConstraint) ? "ALTER TABLE " + table + " DROP PRIMARY KEY;" : "ALTER TABLE " + table + " DROP CONSTRAINT " + Name(item.PrimaryConstraint) + ";");
                }
                if (editedPrimary.Count > 0)
                {
                    queries.Add("ALTER TABLE " + table + " ADD PRIMARY KEY (" + editedPrimary.AddDoubleQuoteColumns() + ");");
                }
            }
            foreach (var row in item.WillUpdateIndices)
            {
                // A changed index is dropped and then recreated from its edited row, unless it is
                // marked for deletion. The drop is qualified with the table's schema.
                var index = row.Raw("index_name");
                if (index != null)
                    queries.Add("DROP INDEX " + Name(item.Schema) + "." + Name(index) + ";");
                if (!row.WillDelete)
                    queries.AddRange(InsertIndexQuery(item, row));
            }
            foreach (var row in item.WillInsertIndices)
            {
                queries.AddRange(InsertIndexQuery(item, row));
            }
            return queries;
        }

        List<string> InsertIndexQuery(SQLItem item, RowInterface row)
        {
            // Column names come from a comma-separated list. When all of them are blank, no index
            // statement is produced.
            var columns = (row.LastRaw("column_name") ?? "").Split(',').ToList().Trim();
            if (columns.Count == 0 || columns.All(string.IsNullOrWhiteSpace))
                return new List<string>();
            var name = row.LastRaw("index_name");
            if (string.IsNullOrWhiteSpace(name))
            {
                // Without a name, one is derived from the table and its columns; for example,
                // table ORDERS with columns A and B gives ORDERS_A_B_IDX.
                name = item.Name + "_" + string.Join("_", columns) + "_IDX";
            }
            // Only the first letter of is_unique matters, case-insensitively, so "TRUE" and "true"
            // both produce UNIQUE.
            var unique = (row.LastRaw("is_unique")?.ToLower().FirstOrDefault() == 't') ? "UNIQUE " : "";
            /* Index names live in the schema namespace */
            return new List<string> { "CREATE " + unique + "INDEX " + Name(item.Schema) + "." + Name(name) + " ON " + NameForQuery(item) + " (" + columns.AddDoubleQuoteColumns() + ");" };
        }

        /* Views cannot be altered piecemeal: materialized ones must be recreated */
        public List<string> AlterTableUpdateViewQuery(SQLItem item)
        {
            // A materialized view is dropped and created again from the edited SELECT. A plain
            // view uses CREATE OR REPLACE, which keeps the view's existing grants.
            var statement = (item.LastCreationStatement ?? "").Trim().TrimEnd(';');
            if (item.Type == "materializedview")
                return new List<string> { "DROP MATERIALIZED VIEW " + NameForQuery(item) + ";", "CREATE MATERIALIZED VIEW " + NameForQuery(item) + " AS " + statement + ";" };
            return new List<string> { "CREATE OR REPLACE VIEW " + NameForQuery(item) + " AS " + statement + ";" };
        }

        public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
        {
            // The function source is run as written, only trimmed, so it must already be a
            // complete statement. Empty text produces no statement.
            var statement = (item.LastCreationStatement ?? "").Trim();
            if (statement != "")
                return new List<string>() { statement };
            return new List<string>();
        }

        /* Uses CREATE TABLE AS SELECT under the hood.
           Warning: complicated structure like primary key, index ... will NOT be copied.
           This method will return error if the destinated table already exists. */
        public List<string> CloneItemQuery(SQLItem item)
        {
            if (item.Type != "table")
                return new List<string>();
            // Only tables are cloned. Without a chosen name, the copy is called NAME_COPY. WHERE
            // 1=0 copies the column layout without any rows when data is not wanted.
            var newName = string.IsNullOrEmpty(item.WillCloneWithName) ? item.Name + "_COPY" : item.WillCloneWithName;
            var qualifiedNewTable = Name(item.Schema) + "." + Name(newName);
            return new List<string> { "CREATE TABLE " + qualifiedNewTable + " AS SELECT * FROM " + NameForQuery(item) + (item.WillCloneWithData ? "" : " WHERE 1=0") + ";" };
        }

        /// <summary>
        /// The foreign key is dropped by name from the child table, where it is defined.
        /// </summary>
        public List<string> AlterTableDeleteContraint(SQLForeignKey key)
        {
            return new List<string>() { "ALTER TABLE " + Name(key.ChildSchema) + "." + Name(key.ChildName) + " DROP CONSTRAINT " + Name(key.ConstraintName) + ";" };
        }

        public List<string> AlterTableInsertConstraint(SQLForeignKey key)
        {
            var query = "ALTER TABLE " + Name(key.ChildSchema) + "." + Name(key.ChildName) + " ADD";
            // Without a constraint name, the CONSTRAINT clause is left out and Oracle names the
            // constraint itself.
            if (!string.IsNullOrWhiteSpace(key.ConstraintName))
                query += " CONSTRAINT " + Name(key.ConstraintName);
            query += " FOREIGN KEY (" + key.ChildColumns.AddDoubleQuoteColumns() + ") REFERENCES " + Name(key.ParentSchema) + "." + Name(key.ParentName) + " (" + key.ParentColumns.AddDoubleQuoteColumns() + ")";
            /* Only CASCADE and SET NULL are valid for delete: other values mean 'do nothing' (the default) */
            if (key.OnDelete == "CASCADE" || key.OnDelete == "SET NULL")
                query += " ON DELETE " + key.OnDelete;
            return new List<string> { query + ";" };
        }

        public List<System.Collections.Generic.Dictionary<string, string>> SupportedEncodings()
        {
            return new List<System.Collections.Generic.Dictionary<string, string>>();
        }

        public string ChangeEncoding(string encoding)
        {
            return "";
        }

        public string CurrentEncoding()
        {
            return "";
        }

        public List<string> ProcessListQuery(List<string> databases)
        {
            return new List<string>();
        }

        public List<string> KillProcessQuery(List<RowInterface> rows)
        {
            return new List<string>();
        }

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

        /// <summary>
        /// The table comment is written as a string literal; an empty comment clears it.
        /// </summary>
        public List<string> AlterTableCommentOnTableQuery(SQLItem item)
        {
            return new List<string> { "COMMENT ON TABLE " + NameForQuery(item) + " IS " + Quote(item.LastComment) + ";" };
        }

        /// <summary>
        /// Trigger statements are empty, in line with HasTrigger being false.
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
