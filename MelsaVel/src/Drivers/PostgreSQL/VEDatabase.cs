using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MelsaVel;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

// ReSharper disable InconsistentNaming
// ReSharper disable once CheckNamespace

namespace MelsaVel.Source.Drivers.PostgreSQL
{
    /// <summary>
    /// Driver object holding one connection plus the Version, TLS and Encoding read from it; the
    /// Has* and Can* properties further down tell callers which features to offer, and the
    /// string-returning members leave execution to them.
    /// </summary>
    internal class VEDatabase : DatabaseInterface, CheckInterface
    {
        /// <summary>
        /// TLS version text from the last successful Connect; it stays empty otherwise, and
        /// ServerInfo appends it only when it is non-empty.
        /// </summary>
        string TLS = "";
        /// <summary>
        /// Server version text trimmed by LoadVersion, or its fallback label; DropIndexQuery and
        /// CreateUpdatedIndexQuery pass it to StringUtils.GetPGVersion to choose between constraint
        /// and index syntax.
        /// </summary>
        public string Version { get; set; } = "";
        /// <summary>
        /// Encoding last confirmed by the connection; it is cleared on each Connect and replaced
        /// only after the connection's ChangeEncoding reports success.
        /// </summary>
        private string Encoding = "";
        /// <summary>
        /// The single connection that every executed query goes through; null before Connect and
        /// after Close.
        /// </summary>
        private ConnectionInterface _connection;

        public bool EnableFunctionSection { get; set; }

        public bool EnableSequenceSection { get; set; }

        /// <summary>
        /// Builds a libpq URI from p, connects, and on success loads data types, applies the
        /// requested encoding, reads the version and records the TLS version. Returns false when
        /// the handle is null or the status check fails.
        /// </summary>
        public bool Connect(ConnectionParams p)
        {
            var connString = new Dictionary<string, string> {
                { "application_name", "MelsaVel" },
            };
            // TLSMode picks the sslmode parameter: 0 prefer, 1 disable, 2 require, 3 allow, 4
            // verify-ca, 5 verify-full; any other value leaves sslmode out, so libpq's own default
            // applies.
            switch (p.TLSMode)
            {
                case 0:
                    connString["sslmode"] = "prefer";
                    break;
                case 1:
                    connString["sslmode"] = "disable";
                    break;
                case 2:
                    connString["sslmode"] = "require";
                    break;
                case 3:
                    connString["sslmode"] = "allow";
                    break;
                case 4:
                    connString["sslmode"] = "verify-ca";
                    break;
                case 5:
                    connString["sslmode"] = "verify-full";
                    break;
            }
            // Certificate paths are ignored when TLS is disabled. TLSPaths is positional: index 0
            // is the client key, 1 the client certificate, 2 the root certificate, and later
            // entries have no slot.
            if (p.TLSMode != 1 && p.TLSPaths != null)
            {
                int index = 0;
                foreach (var v in p.TLSPaths)
                {
                    var path = v.ToString();
                    if (File.Exists(path))
                    {
                        switch (index)
                        {
                            case 0:
                                connString["sslkey"] = StringUtils.EscapeUriString(path);
                                break;
                            case 1:
                                connString["sslcert"] = StringUtils.EscapeUriString(path);
                                break;
                            case 2:
                                connString["sslrootcert"] = StringUtils.EscapeUriString(path);
                                break;
                        }
                    }
                    // The index advances even for files that don't exist, so a missing key at
                    // position 0 doesn't shift the certificate at position 1 into the key slot;
                    // missing files are simply left out.
                    index++;
                }
            }
            // Joins the parameters as key=value pairs separated by '&' with no leading separator;
            // with sslmode require and one existing certificate this gives three pairs,
            // application_name first, then sslmode and sslcert.
            string connectionString = "";
            foreach (var entry in connString)
            {
                if (connectionString == "")
                {
                    connectionString = $"{entry.Key}={entry.Value}";
                }
                else
                {
                    connectionString = $"{connectionString}&{entry.Key}={entry.Value}";
                }
            }
            // Credentials, host and database name go through StringUtils.EscapeUriString before
            // being placed into the user:pass@host:port/db layout, where a raw '@', ':' or '/'
            // would split the URI in the wrong place.
            var user = StringUtils.EscapeUriString(p.User);
            var pass = StringUtils.EscapeUriString(p.Pass);
            var host = StringUtils.EscapeUriString(p.Host);
            var db = StringUtils.EscapeUriString(p.Db);
            var conn = PGDatabase.PQconnectdb($"postgresql://{user}:{pass}@{host}:{p.Port}/{db}?{connectionString}");
            var connection = new PGConnection(conn, SQLDriver.Vertica);
            connection.SetupNotice();
            // _connection is replaced before the handle is checked, so Close, Connection and
            // LastError act on this attempt even when it failed; SetupNotice has already run on
            // the wrapper by then.
            _connection = connection;
            if (conn == IntPtr.Zero)
            {
                return false;
            }
            var status = ConnectionStatus(conn);
            // Encoding is cleared so that UpdateVariables compares the requested encoding against
            // this new connection rather than a previous one.
            Encoding = "";
            if (status)
            {
                // These steps run only when the status check passed, all on the same connection;
                // UpdateVariables and LoadVersion go through AvailableConnection, so they do
                // nothing if the connection is busy.
                connection.LoadDataTypes();
                UpdateVariables(p);
                Version = LoadVersion();
                TLS = connection.TLSVersion();
            }

            return status;
        }

        /// <summary>
        /// Applies p.DatabaseEncoding only when it is set and differs from the current one; nothing
        /// happens while the connection is busy, and Encoding keeps its old value if the change is
        /// refused.
        /// </summary>
        private void UpdateVariables(ConnectionParams p)
        {
            if (p.DatabaseEncoding != null && p.DatabaseEncoding != Encoding)
            {
                var connection = AvailableConnection();
                if (connection != null && connection.ChangeEncoding(p.DatabaseEncoding))
                {
                    Encoding = p.DatabaseEncoding;
                }
            }
          
        }

        /// <summary>
        /// Finishes the libpq handle only when the connection is a PGConnection, then drops the
        /// reference either way, so later calls see no available connection.
        /// </summary>
        public void Close()
        {
            if (_connection is PGConnection connection)
            {
                PGDatabase.PQfinish(connection.Pt);
            }

            _connection = null;
        }

        /// <summary>
        /// Runs SELECT 1 and treats result status 0 as alive; a busy or closed connection, or a
        /// null result, counts as not alive.
        /// </summary>
        public bool Ping()
        {
            var connection = AvailableConnection();
            if (connection != null)
            {
                var result = connection.Execute(new QueryParams("SELECT 1;"));
                if (result != null)
                {
                    return result.Status == 0;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the connection's error text, or a fixed message when the connection is closed or
        /// busy, so a busy connection's error text is not shown here.
        /// </summary>
        public string LastError()
        {
            var connection = AvailableConnection();
            if (connection != null)
            {
                return connection.ErrorString();
            }

            return "Can't connect to database";
        }

        /// <summary>
        /// Returns the stored connection even while it is busy, unlike AvailableConnection.
        /// </summary>
        public ConnectionInterface Connection()
        {
            return _connection;
        }

        /// <summary>
        /// Yields the connection only when it exists and isn't busy. Most members treat null here
        /// as closed, so a busy connection makes them return empty results or a "Connection is
        /// closed" response instead of waiting.
        /// </summary>
        public ConnectionInterface AvailableConnection()
        {
            if (_connection is { IsBusy: false })
            {
                return _connection;
            }

            return null;
        }

        /// <summary>
        /// Fixed list of type names offered to callers; it includes text, the value returned by
        /// DefaultDataType.
        /// </summary>
        public List<string> DataTypes()
        {
            return new List<string>
            {
                "int2",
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
                "uuid"
            };
        }

        /// <summary>
        /// Filter operators for callers; null entries sit between groups: comparisons, IN lists,
        /// null tests, ranges, then four pairs of text-match operators.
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
                 "Contains - Case insensitive",
                 "Not contains - Case insensitive",
                 null,
                 "Has prefix",
                 "Has suffix",
                 null,
                 "Has prefix - Case insensitive",
                 "Has suffix - Case insensitive"
            };
        }

        /// <summary>
        /// Cipher name from the connection, or null when it is closed or busy.
        /// </summary>
        public string SSLCipher()
        {
            var connection = AvailableConnection();
            if (connection != null)
            {
                return connection.SSLCipher();
            }

            return null;
        }

        /// <summary>
        /// Combines version and TLS as "&lt;version&gt; : &lt;tls&gt;"; when no TLS version was
        /// recorded, only the version is returned.
        /// </summary>
        public string ServerInfo()
        {
            if (TLS != "")
            {
                return Version + " : " + TLS;
            }
            else
            {
                return Version;
            }
        }

        public SQLDriver Driver()
        {
            return SQLDriver.Vertica;
        }

        public string DefaultDataType()
        {
            return "text";
        }

        /// <summary>
        /// Identifiers are quoted with double quotes; AddQuote applies the same character through
        /// DatabaseUtils.AddDoubleQuote.
        /// </summary>
        public string EscapeChar()
        {
            return "\"";
        }

        /// <summary>
        /// Escapes text for use inside a single-quoted literal, preferring the connection's own
        /// escaping; UpdateRowQuery and InsertRowQuery add the surrounding quotes themselves.
        /// </summary>
        public string Escape(string value)
        {
            var connection = AvailableConnection();
            if (connection != null)
            {
                return connection.Escape(value);
            }

            // Without an idle connection libpq cannot escape, so single quotes are doubled, as a
            // literal reads them under standard_conforming_strings.
            return value.Replace("'", "''");
        }

        public string AddQuote(string value)
        {
            return DatabaseUtils.AddDoubleQuote(value);
        }

        /// <summary>
        /// Runs the listing query on the connection passed in, not on AvailableConnection, and maps
        /// every row to a SQLItem; with lazyLoadItem false the rows cover all schemas, not just
        /// schemaName.
        /// </summary>
        public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            var items = new List<SQLItem>();
            var rows = new List<RowInterface>();
            var listingQuery = TableListingQuery(schemaName, lazyLoadItem);
            var tablesRes = conn.Execute(new QueryParams(listingQuery));
            rows.AddRange(tablesRes.Rows);
            items.AddRange(rows.Select(row =>
            {
                var name = row.Raw("table_name");
                var schemaRow = row.Raw("table_schema");
                // The oid comes from table_id aliased as oid; when that value is null, the table
                // name is used instead so the SQLItem still gets an identifier.
                var oid = row.raw("oid") ?? name;
                var type = row.Raw("table_type");

                var itemType = "table";
                // Type text is lower-cased before matching, so 'BASE TABLE' and 'base table' both
                // give table; null or unrecognised types also become table.
                switch (type?.ToLower())
                {
                    case "view":
                        itemType = "view";
                        break;
                    case "base table":
                        itemType = "table";
                        break;
                    case "materialized view":
                        itemType = "materializedview";
                        break;
                    default:
                        itemType = "table";
                        break;
                }

                return new SQLItem(oid, schemaRow, name, itemType, this);
            }));

            return items;
        }

        /// <summary>
        /// Returns a single Tables section; views and materialized views land in it too and are
        /// told apart only by their item type.
        /// </summary>
        public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            var tables = new SQLItemSection("Tables");
            tables.Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem);
            return new List<SQLItemSection> { tables };
        }

        /// <summary>
        /// No SQL is sent, because the database is fixed by the URI used in Connect, so this always
        /// reports success.
        /// </summary>
        public SQLResponse UseDatabase(string database)
        {
            return new SQLResponse(true, "");
        }

        /// <summary>
        /// With encoding "Default" only the name is given; otherwise the encoding and collation are
        /// added as double-quoted names. Returns the server's status and message, or a
        /// closed-connection response while busy.
        /// </summary>
        public SQLResponse CreateDatabase(string database, string encoding, string collation)
        {
            var connection = AvailableConnection();
            if (connection != null)
            {
                string q;
                if (encoding == "Default")
                {
                    q = $"CREATE DATABASE {database.DoubleQuote()};";
                }
                else
                {
                    q = $"CREATE DATABASE {database.DoubleQuote()} DEFAULT CHARACTER SET = {encoding.DoubleQuote()} DEFAULT COLLATE = {collation.DoubleQuote()};";
                }
                var res = connection.Execute(new QueryParams(q));
                return new SQLResponse(res.Status == 0, res.Message);
            }
            return new SQLResponse(false, "Connection is closed");
        }

        public SQLResponse DropDatabase(string database)
        {
            var connection = AvailableConnection();
            if (connection != null)
            {
                var res = connection.Execute(new QueryParams($"DROP DATABASE {database.DoubleQuote()};"));
                return new SQLResponse(res.Status == 0, res.Message);
            }
            return new SQLResponse(false, "Connection is closed");
        }

        public SQLResponse CreateSchema(string schema)
        {
            var connection = AvailableConnection();
            if (connection != null)
            {
                var res = connection.Execute(new QueryParams($"CREATE SCHEMA {schema.AddDoubleQuote()};"));
                return new SQLResponse(res.Status == 0, res.Message);
            }
            return new SQLResponse(false, "Connection is closed");
        }

        /// <summary>
        /// Fills item.Primary with the key columns in ordinal order and item.PrimaryConstraint with
        /// the constraint name. Primary is reset on every call, but PrimaryConstraint keeps its old
        /// value when the table has no primary key.
        /// </summary>
        public SQLResponse LoadPrimary(SQLItem item)
        {
            var connection = AvailableConnection();
            if (connection != null)
            {
                // https://dba.stackexchange.com/a/36979/70032
                var query = "SELECT tc.constraint_name as constraint_name, kc.column_name as column_name FROM information_schema.table_constraints tc, information_schema.key_column_usage kc WHERE tc.constraint_type = 'PRIMARY KEY' AND kc.table_name = tc.table_name AND kc.table_schema = tc.table_schema AND kc.constraint_name = tc.constraint_name AND tc.table_schema = " + item.Schema.SingleQuote() + " AND tc.table_name = " + item.Name.SingleQuote() + " ORDER BY kc.ordinal_position ASC;";
                var res = connection.Execute(new QueryParams(query));
                item.Primary = new List<string>();
                foreach (var row in res.Rows)
                {
                    var constraint = row.Raw("constraint_name");
                    // All rows belong to the table's one primary key constraint, so repeated
                    // assignment leaves that name; rows with a null column name are skipped.
                    item.PrimaryConstraint = constraint;
                    var column = row.Raw("column_name");
                    if (column != null)
                    {
                        item.Primary.Add(column);
                    }
                }
                return new SQLResponse(res.Status == 0, res.Message);
            }
            return new SQLResponse(false, "Connection is closed");
        }

        /// <summary>
        /// Only tables get an export query, which asks EXPORT_TABLES for the single object
        /// schema.name; for example, schema s and table t give SELECT EXPORT_TABLES('', 's.t');.
        /// Views and other types get an empty string.
        /// </summary>
        public string TableCreationQuery(SQLItem item)
        {
            if (item.Type != "table")
            {
                return "";
            }
            return "SELECT EXPORT_TABLES('', " + StringUtils.SingleQuote(item.Schema + "." + item.Name) + ");";
        }

        /// <summary>
        /// Reads the first column of the first result row as the statement, trims it, writes the
        /// trimmed text back into that row with the label "Create Table", and returns it as the
        /// only entry. An empty result or blank text gives an empty list, and the flags don't
        /// change the outcome.
        /// </summary>
        public List<string> TableCreationStatement(
            SQLItem item,
            QueryResultInterface res,
            bool dumpCompatible,
            bool includeSequencesAndDefineTypes = true)
        {
            if (res.Rows.Count > 0)
            {
                var statement = res.Rows[0].Raw(0);
                if (statement != null && !string.IsNullOrWhiteSpace(statement))
                {
                    var trimedStatement = statement.Trim();
                    res.Rows[0].Set(trimedStatement, "Create Table");
                    return new List<string> { trimedStatement };
                }
            }

            return new List<string>();
        }

        /// <summary>
        /// No sequence or type definitions are produced; the table-info query and the dump header
        /// and footer below are empty strings as well.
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

        // https://www.postgresql.org/docs/10/app-pgdump.html
        string GetConnectionOptions(ConnectionParams p)
        {
            // Builds the query part of the URI used by the backup and restore commands, following
            // the same TLSMode and TLSPaths rules as Connect; an unknown TLSMode gives no sslmode
            // prefix.
            string prefix;
            switch (p.TLSMode)
            {
                case 0:
                    prefix = "sslmode=prefer";
                    break;
                case 1:
                    prefix = "sslmode=disable";
                    break;
                case 2:
                    prefix = "sslmode=require";
                    break;
                case 3:
                    prefix = "sslmode=allow";
                    break;
                case 4:
                    prefix = "sslmode=verify-ca";
                    break;
                case 5:
                    prefix = "sslmode=verify-full";
                    break;
                default:
                    prefix = "";
                    break;
            }

            var ext = "";
            if (p.TLSMode != 1 && p.TLSPaths != null)
            {
                // Paths are visited by position and encoded with StringUtils.UrlEncode. For
                // example, mode 2 with a missing key file and an existing certificate gives
                // sslmode=require&sslcert=<encoded path>.
                for (int index = 0; index < p.TLSPaths.Count; index++)
                {
                    var path = p.TLSPaths[index].ToString();
                    if (File.Exists(path))
                    {
                        switch (index)
                        {
                            case 0:
                                ext += $"&sslkey={StringUtils.UrlEncode(path)}";
                                break;
                            case 1:
                                ext += $"&sslcert={StringUtils.UrlEncode(path)}";
                                break;
                            case 2:
                                ext += $"&sslrootcert={StringUtils.UrlEncode(path)}";
                                break;
                        }
                    }
                }
            }
            return prefix + ext;
        }

        public List<string> RestoreDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            var connOptions = GetConnectionOptions(p);
            if (useSocket)
            {
                return new List<string>
                {
                    "restore_" + version,
                    string.Join(" ", options) + " -d " + DatabaseUtils.AddDoubleQuote(database) + " " + DatabaseUtils.AddDoubleQuote(filePath)
                };
            }
            user = StringUtils.EscapeUriString(user);
            password = StringUtils.EscapeUriString(password);
            host = StringUtils.EscapeUriString(host);
            database = StringUtils.EscapeUriString(database);
            return new List<string>
            {
                "restore_" + version,
                string.Join(" ",options) + " -d postgresql://" + user + ":" + password + "@" + host + ":" + port + "/" + database + "?" + connOptions + " " + DatabaseUtils.AddDoubleQuote(filePath)
            };
        }

        /// <summary>
        /// Same layout as RestoreDatabaseCommand with a "dump_" key. The arguments always include
        /// --file with the quoted path and --blobs, and the database comes last, either as a quoted
        /// name or as the URI.
        /// </summary>
        public List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            var connOptions = GetConnectionOptions(p);
            if (useSocket)
            {
                return new List<string>
                {
                    "dump_" + version,
                    string.Join(" ", options) + " --file=" + DatabaseUtils.AddDoubleQuote(filePath) + " --blobs " + DatabaseUtils.AddDoubleQuote(database)
                };
            }
            user = StringUtils.EscapeUriString(user);
            password = StringUtils.EscapeUriString(password);
            host = StringUtils.EscapeUriString(host);
            database = StringUtils.EscapeUriString(database);
            return new List<string>
            {
                "dump_" + version,
                string.Join(" ", options) + " --file=" + DatabaseUtils.AddDoubleQuote(filePath) + " --blobs postgresql://" + user + ":" + password + "@" + host + ":" + port + "/" + database + "?" + connOptions
            };
        }

        /// <summary>
        /// Labels the session with SET_CLIENT_LABEL and ignores its result, then reads version(). A
        /// closed or busy connection, or a result without exactly one row, gives a fixed fallback
        /// label.
        /// </summary>
        private string LoadVersion()
        {
            var conn = AvailableConnection();
            if (conn != null)
            {
                conn.Execute(new QueryParams("SELECT SET_CLIENT_LABEL('MelsaVel');"));
                var res = conn.Execute(new QueryParams("SELECT version();"));
                if (res.Rows.Count == 1)
                {
                    // Keeps the text before the first " on" and then before the first '(',
                    // trimmed, so "Server v1.2.3 (build 7) on x86_64" becomes "Server v1.2.3". A
                    // null row or value gives an empty string.
                    return (res.Rows[0]?.Raw(0) ?? "").Split(new[] { " on" }, StringSplitOptions.None)[0].Split('(')[0].Trim();
                }
            }

            return "Vertica";
        }

        /// <summary>
        /// Lists database names from the DATABASES table and skips null names; a busy or closed
        /// connection gives an empty list.
        /// </summary>
        public List<SQLDatabase> LoadDatabases()
        {
            var conn = AvailableConnection();
            if (conn != null)
            {
                string query = "SELECT database_name FROM DATABASES;";
                var items = new List<SQLDatabase>();
                var res = conn.Execute(new QueryParams(query));
                foreach (var row in res.Rows)
                {
                    var name = row.Raw(0);
                    if (name != null)
                    {
                        var db = new SQLDatabase(name);
                        items.Add(db);
                    }
                }
                return items;
            }

            return new List<SQLDatabase>();
        }

        /// <summary>
        /// Reads all schema names from v_catalog.schemata and sorts them with the default string
        /// comparer; without includeSystemSchema, names starting with v_ are dropped.
        /// </summary>
        public List<string> LoadSchemas(string database, bool includeSystemSchema)
        {
            var connection = AvailableConnection();
            if (connection != null)
            {
                var schemas = new List<string>();
                var queryParams = new QueryParams("select schema_name from v_catalog.schemata;");
                var res = connection.Execute(queryParams);
                foreach (var row in res.Rows)
                {
                    var name = row.Raw(0);
                    if (name != null)
                    {
                        schemas.Add(name);
                    }
                }

                schemas.Sort();
                if (includeSystemSchema)
                {
                    return schemas;
                }
                else
                {
                    return schemas.FindAll(schema => !schema.StartsWith("v_"));
                }
            }

            return new List<string>();
        }

        /// <summary>
        /// With lazyLoadItem the listing is limited to one schema; otherwise every schema is
        /// listed. Columns are aliased to the names LoadTables reads: oid, table_name, table_schema
        /// and table_type.
        /// </summary>
        private string TableListingQuery(string schema, bool lazyLoadItem)
        {
            if (lazyLoadItem)
            {
                return $"SELECT table_id as oid,table_name as table_name,schema_name as table_schema,table_type as table_type FROM all_tables where schema_name={schema.AddSingleQuote()};";
            }

            return "SELECT table_id as oid,table_name as table_name,schema_name as table_schema,table_type as table_type FROM all_tables;";
        }

        /// <summary>
        /// Selects every column whatever the columns argument holds.
        /// </summary>
        public string SelectAllQuery(SQLItem item, List<string> columns)
        {
            return $"SELECT * FROM {item.Schema.AddDoubleQuote()}.{item.Name.AddDoubleQuote()};";
        }

        /// <summary>
        /// Paging is always on, matching the LIMIT and OFFSET clauses that SelectQuery adds.
        /// </summary>
        public bool SupportPaging(SQLItem item) => true;

        // - https://www.postgresql.org/docs/11/queries-order.html
        // - Rollover section
        public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit, string orderBy, string where, bool allowFiltering, int defaultOrderBy)
        {
            // Builds a SELECT from the given columns or *, an optional WHERE text taken verbatim,
            // an ORDER BY, then LIMIT and OFFSET when they are not negative.
            List<string> fields = new List<string> { "*" };
            if (columns != null && columns.Count > 0)
            {
                fields = columns;
            }
            // Only the literal * stays unquoted; every other entry is double-quoted, so an
            // expression passed as a column is quoted as a single identifier.
            var listAsStr = string.Join(",", fields.Select(field => (field == "*") ? field : field.AddDoubleQuote()));
            string query = "SELECT " + listAsStr + " FROM " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote();
            if (!string.IsNullOrWhiteSpace(where))
            {
                query += " WHERE " + where;
            }
            // Only an empty orderBy brings in the default order over the primary key:
            // defaultOrderBy 2 turns it off, 0 sorts ascending and any other value sorts
            // descending. A non-empty orderBy is appended as given.
            if (orderBy == "")
            {
                if (item.Primary.Count > 0 && defaultOrderBy != 2)
                {
                    // For example, Primary [id, ts] with defaultOrderBy 1 gives ORDER BY "id"
                    // DESC,"ts" DESC; with 0 the DESC suffixes are left off.
                    var columnList = item.Primary.Select(column => defaultOrderBy != 0 ? column.DoubleQuote() + " DESC" : column.DoubleQuote());
                    var joined = string.Join(",", columnList);
                    query += " ORDER BY " + joined;
                }
            }
            else
            {
                query += " ORDER BY " + orderBy;
            }
            // A negative value leaves its clause out: limit 100 with offset -1 gives only LIMIT
            // 100, while limit 100 and offset 200 give LIMIT 100 OFFSET 200.
            if (limit >= 0)
            {
                query += $" LIMIT {limit}";
            }
            if (offset >= 0)
            {
                query += $" OFFSET {offset}";
            }

            query += ";";
            return new QueryParams(query);
        }

        /// <summary>
        /// Checks are listed by SQLCheckQueries.Vertica and edited through SQLCheck add and drop
        /// queries, which address the table by NameForQuery and quote names with AddDoubleQuote.
        /// </summary>
        public SQLCheckSupport CheckSupport => SQLCheckSupport.Editable;

        public List<SQLCheck> TableChecks(ConnectionInterface connection, SQLItem item)
        {
            return SQLCheckQueries.Vertica(connection, item);
        }

        public string AlterTableInsertCheckQuery(SQLItem item, RowInterface row)
        {
            return SQLCheck.AddQuery(row, NameForQuery(item), DatabaseUtils.AddDoubleQuote, "");
        }

        public string AlterTableDeleteCheckQuery(SQLItem item, RowInterface row)
        {
            return SQLCheck.DropQuery(row, NameForQuery(item), DatabaseUtils.AddDoubleQuote, keyword: "CONSTRAINT");
        }

        /// <summary>
        /// Chooses the column query by item type; unknown types get an empty string.
        /// </summary>
        public string TableStructureQuery(SQLItem item)
        {
            switch (item.Type)
            {
                case "table":
                    // is_nullable comes back as 'NO' for 'f' and 'YES' otherwise, the column name
                    // is repeated as foreign_key, and new_sequence is an empty string.
                    // AlterColumnSetIsNullQuery and AlterColumnCreateSeqQuery later read these
                    // columns from the edited rows.
                    return "SELECT ordinal_position,column_name,data_type AS data_type,CASE is_nullable WHEN'f'THEN'NO'ELSE'YES'END AS is_nullable,column_default AS column_default,column_name AS foreign_key, '' as new_sequence FROM columns WHERE table_name=" + item.Name.SingleQuote() + "AND table_schema=" + item.Schema.SingleQuote() + ";";

                case "view":
                    return "SELECT column_name,data_type AS data_type FROM view_columns WHERE table_name=" + item.Name.SingleQuote() + "AND table_schema=" + item.Schema.SingleQuote() + ";";

                case "materializedview":
                    // Materialized views are read from pg_attribute, resolving the quoted
                    // schema.name through ::regclass and skipping dropped columns and system
                    // columns (attnum > 0).
                    return "SELECT attname AS column_name,format_type(atttypid,atttypmod)AS data_type FROM pg_attribute WHERE attrelid=" + (item.Schema.DoubleQuote() + "." + item.Name.DoubleQuote()).SingleQuote() + "::regclass AND NOT attisdropped AND attnum>0 ORDER BY attnum;";
            }
            return "";
        }

        /// <summary>
        /// For tables, constraints are looked up by item.Oid, the table_id from the listing query;
        /// views and materialized views get their definition text instead. Any other type gives an
        /// empty string.
        /// </summary>
        public string TableIndexQuery(SQLItem item)
        {
            switch (item.Type)
            {
                case "table":
                    return "SELECT tc.constraint_name AS index_name,cc.column_name AS column_name,tc.constraint_type AS type FROM table_constraints tc JOIN constraint_columns cc ON tc.constraint_id=cc.constraint_id WHERE tc.table_id = " + item.Oid.SingleQuote() + ";";

                case "view":
                case "materializedview":
                    return "SELECT view_definition AS create_statement FROM views WHERE table_schema=" + item.Schema.SingleQuote() + "AND table_name=" + item.Name.SingleQuote() + ";";
            }
            return "";
        }

        /// <summary>
        /// Always an exact COUNT(*); estimmate and allowFiltering don't change the text, and a
        /// blank condition adds no WHERE.
        /// </summary>
        public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering)
        {
            var table = item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote();
            var conditional = string.IsNullOrWhiteSpace(condition) ? "" : " WHERE " + condition;
            return "SELECT COUNT(*) AS count FROM " + table + conditional + ";";
        }

        /// <summary>
        /// libpq reports CONNECTION_OK as status 0, so any other status counts as a failed
        /// connection.
        /// </summary>
        private bool ConnectionStatus(IntPtr conn)
        {
            if (PGDatabase.PQstatus(conn) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Transaction statements are returned as plain text for the caller to run in order.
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

        // https://www.postgresql.org/docs/12/sql-update.html
        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            // Returns a single UPDATE. SET entries come from the changed columns, and WHERE
            // entries come from the original values of the key columns chosen by GetPrimaryKeys.
            var queries = new List<string>();

            // primary: list of row values to search. Prefer primary keys, then it might come from the column list (Eg: create a table, but didn't set any primary key)
            // row: modified values
            // Comment: Update: UPDATE table_name SET column1 = value1, column2 = value2.... WHERE conditions;

            List<ColumnInterface> primaries = item.GetPrimaryKeys(row);

            List<string> sets = new List<string>();
            foreach (var column in row.ColumnChanges(item))
            {
                // A constant is SQL text placed as it is, so it takes precedence over any edited
                // value for that column.
                var constant = row.Constant(column.Index);
                if (constant != null)
                {
                    sets.Add(column.Name.AddDoubleQuote() + " = " + constant);
                }
                else
                {
                    var editedRaw = row.EditedRaw(column.Index);
                    if (editedRaw != null)
                    {
                        // Hex edits become X'..' literals and numeric literals in numeric columns
                        // go in bare; other text is escaped and single-quoted, and a null edit
                        // sets the column to NULL.
                        if (row.LastIsHex(column.Index))
                        {
                            sets.Add(column.Name.AddDoubleQuote() + " = " + "X'" + editedRaw + "'");
                        }
                        // let vertica handle the validation
                        else if (column.IsNumeric() && (editedRaw.IsNumericLiteral()))
                        {
                            sets.Add(column.Name.DoubleQuote() + $" = {editedRaw}");
                        }
                        else
                        {
                            var sanitizedStr = Escape(editedRaw);
                            sets.Add(column.Name.AddDoubleQuote() + " = '" + sanitizedStr + "'");
                        }
                    }
                    else
                    {
                        sets.Add(column.Name.AddDoubleQuote() + " = NULL");
                    }
                }
            }

            var query = "UPDATE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " SET ";
            query += string.Join(", ", sets) + " WHERE ";

            // primaries: raw value is the raw value of old rows
            List<string> wheres = new List<string>();
            // Raw gives the value from before editing, so a row whose key was changed is still
            // found by its old key, and a null key matches with IS NULL. For example, qty changed
            // to 5 on the row with id 7 gives UPDATE "s"."t" SET "qty" = 5 WHERE "id" = 7;
            foreach (var column in primaries)
            {
                var editedRaw = row.Raw(column.Index);
                if (editedRaw == null)
                {
                    wheres.Add(column.Name.AddDoubleQuote() + " IS NULL");
                }
                else if (column.IsNumeric())
                {
                    wheres.Add(column.Name.DoubleQuote() + $" = {editedRaw}");
                }
                else
                {
                    var sanitizedStr = Escape(editedRaw);
                    wheres.Add(column.Name.AddDoubleQuote() + " = '" + sanitizedStr + "'");
                }
            }

            query += string.Join(" AND ", wheres) + ";";
            queries.Add(query);
            return queries;
        }

        /// <summary>
        /// No user statements are produced, in line with HasUserManagement being false.
        /// </summary>
        public List<string> UpdateUserQuery(SQLUser user)
        {
            return new List<string>
            {
                
            };
        }

        /// <summary>
        /// Builds one DELETE for all rows, matching each row on item.Primary or, when the table has
        /// no primary key, on every column; an empty row list gives no statement.
        /// </summary>
        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            List<string> primaries = item.Primary;
            if (rows.Count == 0)
            {
                return new List<string>();
            }

            List<ColumnInterface> allColumns = rows[0].AllColumns;
            if (primaries.Count == 0)
            {
                primaries = allColumns.Select(column => column.Name).ToList();
            }

            // Key names are matched against the first row's columns, so all rows must share that
            // column layout and indexes.
            var primaryColumns = allColumns.FindAll(column => primaries.Contains(column.Name));

            var wheres = rows.Select(row =>
            {
                List<string> where = new List<string>();
                foreach (var column in primaryColumns)
                {
                    var raw = row.Raw(column.Index);
                    if (raw != null)
                    {
                        // Numeric columns use the bare value only when it parses as a finite
                        // number; any other value is single-quoted.
                        if (column.IsNumeric() && IsFiniteNumber(raw))
                        {
                            where.Add(column.Name.AddDoubleQuote() + " = " + raw);
                        }
                        else
                        {
                            where.Add(column.Name.AddDoubleQuote() + " = " + raw.AddSingleQuote());
                        }
                    }
                    else
                    {
                        where.Add(column.Name.AddDoubleQuote() + " IS NULL");
                    }
                }

                // Multi-column matches are put in parentheses so that OR joins whole rows. For
                // example, key (a, b) and rows (1, 'x') and (2, null) give WHERE (a = 1 AND b =
                // 'x') OR (a = 2 AND b IS NULL).
                if (where.Count > 1)
                {
                    return "(" + string.Join(" AND ", where) + ")";
                }
                return string.Join(" AND ", where);
            }).ToList();

            if (wheres.Count == 0)
            {
                return new List<string>();
            }

            var query = "DELETE FROM " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote();
            query += " WHERE " + string.Join(" OR ", wheres) + ";";
            return new List<string> { query };
        }

        /// <summary>
        /// Accepts an optional leading sign, a decimal point and an exponent in invariant culture,
        /// then rejects NaN and infinities: "-1.5e3" passes, while "1,000", " 1" and "NaN" fail.
        /// </summary>
        private static bool IsFiniteNumber(string value)
        {
            return double.TryParse(
                       value,
                       NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                       CultureInfo.InvariantCulture,
                       out var parsed) &&
                   !double.IsNaN(parsed) &&
                   !double.IsInfinity(parsed);
        }

        /// <summary>
        /// Inserts only the columns that the row reports as changed for this item.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            var changedColumns = row.ColumnChanges(item);

            return InsertRowQuery(item, row, changedColumns);
        }

        /// <summary>
        /// Turns one row into a value list aligned with columns and passes it to InsertRowsQuery
        /// with SQLOnDuplicate.ERROR, so the result is a one-element list.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns)
        {
            var values = new List<string>();
            foreach (var column in columns)
            {
                var constant = row.Constant(column.Index);
                if (constant != null)
                {
                    values.Add(constant);
                }
                else
                {
                    var raw = row.LastRaw(column.Index);
                    if (raw == null)
                    {
                        values.Add("NULL");
                    }
                    else
                    {
                        // An empty string in a bool or numeric column is stored as NULL rather
                        // than as an empty literal; a null raw value is NULL for every type.
                        if (column.IsBool() || column.IsNumeric())
                        {
                            if (raw == "")
                            {
                                values.Add("NULL");
                                continue;
                            }
                        }
                        // Hex values become X'..', numeric literals in numeric columns go in bare,
                        // and everything else is passed through Escape and single-quoted.
                        if (row.LastIsHex(column.Index))
                        {
                            values.Add("X'" + raw + "'");
                        }
                        // let vertica handle the validation
                        else if (column.IsNumeric() && raw.IsNumericLiteral())
                        {
                            values.Add(raw);
                        }
                        else
                        {
                            var sanitizedStr = Escape(raw);
                            values.Add("'" + sanitizedStr + "'");
                        }
                    }
                }
            }

            var list = new List<List<string>> { values };

            return InsertRowsQuery(item, list, columns, SQLOnDuplicate.ERROR);
        }

        // https://www.postgresql.org/docs/12/sql-insert.html
        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            // Writes one INSERT per value row, all with the same column list, and onDuplicate
            // doesn't change the text. Each row must hold as many entries as columns, in the same
            // order.
            var fields = columns.Select(e => e.Name.AddDoubleQuote()).ToList();
            var table = item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote();

            return values.Select(row =>
                "INSERT INTO " + table + " (" + string.Join(", ", fields) + ") VALUES (" + string.Join(", ", row) + ");").ToList();
        }

        /// <summary>
        /// Uses LastName for the table, while the schema stays as stored.
        /// </summary>
        public List<string> TruncateItemQuery(SQLItem item)
        {
            var query = "TRUNCATE TABLE " + item.Schema.AddDoubleQuote() + "." + item.LastName.AddDoubleQuote() + ";";
            return new List<string> { query };
        }

        /// <summary>
        /// Creates the item from its edited definition. Views and materialized views put
        /// LastCreationStatement, trimmed and ending with ';', after AS; tables are assembled from
        /// WillInsertColumns and LastPrimary.
        /// </summary>
        public List<string> InsertItemQuery(SQLItem item)
        {
            var originQuery = (item.LastCreationStatement?.Trim() ?? "");
            if (originQuery.Length == 0 || originQuery.Last() != ';')
            {
                originQuery += ";";
            }

            if (item.Type == "view")
            {
                return new List<string> { "CREATE VIEW " + item.Schema.AddDoubleQuote() + "." + item.LastName.AddDoubleQuote() + " AS " + originQuery };
            }
            if (item.Type == "materializedview")
            {
                return new List<string> { "CREATE MATERIALIZED VIEW " + item.Schema.AddDoubleQuote() + "." + item.LastName.AddDoubleQuote() + " AS " + originQuery };
            }

            var query = "CREATE TABLE " + item.Schema.AddDoubleQuote() + "." + item.LastName.AddDoubleQuote() + " (";

            // https://www.postgresql.org/docs/11/datatype.html

            foreach (var row in item.WillInsertColumns)
            {
                var column = row.LastRaw("column_name");
                var type = row.LastRaw("data_type");
                var nullable = row.LastRaw("is_nullable");
                var defaultValue = row.LastRaw("column_default");
                // Rows without a name or type are skipped; is_nullable "NO", matched with exact
                // case here, adds NOT NULL.
                if (column != null && type != null)
                {
                    query += column.AddDoubleQuote() + " " + type;
                    if (nullable == "NO")
                    {
                        query += " NOT NULL";
                    }

                    if (defaultValue != null)
                    {
                        // Defaults depend on the type prefix, tested case-sensitively. Numeric
                        // types take the default bare; time and date types quote it only when it
                        // starts with a digit, so "12:00:00" is quoted and now() isn't; all other
                        // types quote it.
                        if (type.StartsWith("int") || type.StartsWith("float") || type.StartsWith("numeric") || type.StartsWith("real") || type.StartsWith("integer"))
                        {
                            query += " DEFAULT " + defaultValue;
                        }
                        else if (type.Contains("time") || type.Contains("date"))
                        {
                            if (int.TryParse(defaultValue.FirstOrDefault().ToString(), out _))
                            {
                                query += " DEFAULT " + defaultValue.AddSingleQuote();
                            }
                            else
                            {
                                query += " DEFAULT " + defaultValue;
                            }
                        }
                        else
                        {
                            query += " DEFAULT " + defaultValue.AddSingleQuote();
                        }
                    }

                    // SQLCheck.ColumnClause adds any column-level check, then a comma follows, and
                    // the TrimEnd below removes the comma after the last column.
                    query += SQLCheck.ColumnClause(row);
                    query += ",";
                }
            }

            query = query.TrimEnd(',');

            // The key goes last, for example CREATE TABLE "s"."t" ("id" int8 NOT NULL, "name"
            // text, PRIMARY KEY ("id"));
            if (item.LastPrimary != null && item.LastPrimary.Count > 0)
            {
                var primary = item.LastPrimary.AddDoubleQuoteColumns();
                query += ", PRIMARY KEY (" + String.Join(", ", primary) + ")";
            }
            query += ");";
            return new List<string> { query };
        }

        /// <summary>
        /// Drops the item using the keyword from GetTypeString; a type containing "foreign" gets
        /// FOREIGN in front, and IF EXISTS and CASCADE follow ifExist and WillCascade.
        /// </summary>
        public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
        {
            string _ifExist = "";
            if (ifExist)
            {
                _ifExist = " IF EXISTS";
            }

            var typeString = item.GetTypeString();
            string query;
            if (typeString.ToLower().Contains("foreign"))
            {
                query = "DROP FOREIGN " + typeString + _ifExist + " " + item.Schema.DoubleQuote() + "." + item.Name.DoubleQuote();
            }
            else
            {
                query = "DROP " + typeString + _ifExist + " " + item.Schema.DoubleQuote() + "." + item.Name.DoubleQuote();
            }

            if (item.WillCascade)
            {
                query += " CASCADE";
            }
            query += ";";
            return new List<string> { query };
        }

        /// <summary>
        /// Renames with ALTER TABLE for every item type; a null EditedName is treated as an empty
        /// name.
        /// </summary>
        public List<string> RenameItemQuery(SQLItem item)
        {
            var query = "ALTER TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " RENAME TO " + (item.EditedName ?? "").AddDoubleQuote() + ";";
            return new List<string> { query };
        }

        /// <summary>
        /// Returns clause fragments without ALTER TABLE or ';' for AlterItemQuery's combined
        /// statement. The old constraint is dropped before the new key is added within that same
        /// statement.
        /// </summary>
        private List<string> UpdatePrimaryItemQuery(SQLItem item)
        {
            var queries = new List<string>();
            if (item.PrimaryConstraint != null)
            {
                var deletePrimaryKeyQuery = "DROP CONSTRAINT " + item.PrimaryConstraint.AddDoubleQuote();
                queries.Add(deletePrimaryKeyQuery);
            }
            if (item.EditedPrimary != null && item.EditedPrimary.Count > 0)
            {
                var primary = item.EditedPrimary.AddDoubleQuoteColumns();
                var addPrimaryKeyQuery = "ADD PRIMARY KEY (" + String.Join(",", primary) + ")";
                queries.Add(addPrimaryKeyQuery);
            }
            return queries;
        }

        /// <summary>
        /// Collects alter statements in a set order. Standalone per-column statements (rename,
        /// type, nullability, default, comment) come first, then sequences for new columns, then
        /// one combined ALTER TABLE holding dropped and added columns and key changes, then index
        /// drops, rebuilds, comments and creations.
        /// </summary>
        public List<string> AlterItemQuery(SQLItem item)
        {
            var queries = new List<string>();
            var updateItemQuery = new List<string> { };

            // columns
            foreach (var row in item.WillUpdateColumns)
            {
                // A dropped column contributes only a DROP COLUMN fragment, and every other change
                // on that row is skipped.
                if (row.WillDelete)
                { // delete column
                    var alterColumnQuery = AlterColumnDropColumnQuery(item, row);
                    if (!string.IsNullOrEmpty(alterColumnQuery))
                    {
                        updateItemQuery.Add(alterColumnQuery);
                    }
                    continue;
                }

                // The rename is listed before the type, nullability, default and comment
                // statements, which address the column through LastRaw, while the rename itself
                // pairs the original Raw name with the EditedRaw one.
                if (row.IsModified("column_name"))
                { // rename column
                    var updatedOldQuery = AlterColumnRenameColumnQuery(item, row);
                    queries.AddRange(updatedOldQuery);
                }

                if (row.IsModified("data_type"))
                { // change data type
                    var updatedOldQuery = AlterColumnDataTypeColumnQuery(item, row);
                    queries.AddRange(updatedOldQuery);
                }

                if (row.IsModified("is_nullable"))
                { // set is_nullable
                    var updatedOldQuery = AlterColumnSetIsNullQuery(item, row);
                    queries.AddRange(updatedOldQuery);
                }

                if (row.IsModified("column_default"))
                { // set column_default
                    var updatedOldQuery = AlterColumnSetDefaultQuery(item, row);
                    queries.AddRange(updatedOldQuery);
                }

                if (row.IsModified("comment"))
                { // set comment
                    var updatedOldQuery = AlterColumnSetCommentQuery(item, row);
                    queries.AddRange(updatedOldQuery);
                }
            }

            // columns
            foreach (var row in item.WillInsertColumns)
            {
                var addColumnQuery = AlterColumnInsertColumnQuery(item, row);
                if (!string.IsNullOrEmpty(addColumnQuery))
                {
                    updateItemQuery.Add(addColumnQuery);
                }

                // Sequences for new columns go into the standalone list, which comes before the
                // combined ALTER TABLE that adds the columns.
                var sequenceQuery = AlterColumnCreateSeqQuery(item, row);
                if (!string.IsNullOrEmpty(sequenceQuery))
                {
                    queries.Add(sequenceQuery);
                }
            }

            // primaries
            var editedPrimary = item.EditedPrimary;
            // SequenceEqual also compares order, so putting the same key columns in a different
            // order counts as a change and drops and recreates the key.
            if (editedPrimary != null && !editedPrimary.SequenceEqual(item.Primary))
            {
                List<string> queries_ = UpdatePrimaryItemQuery(item);
                updateItemQuery.AddRange(queries_);
            }

            // Fragments are joined with a comma and a line break each, such as ALTER TABLE "s"."t"
            // followed by DROP COLUMN "a", and ADD COLUMN "b" int8; on separate lines. Nothing is
            // emitted when there are no fragments.
            if (updateItemQuery.Count > 0)
            {
                var tableQuery = "ALTER TABLE " + NameForQuery(item) + "\n";
                tableQuery += String.Join(",\n", updateItemQuery) + ";";
                queries.Add(tableQuery);
            }

            // A change limited to the comment column doesn't rebuild an index; comments are
            // handled by CommentIndexQuery for every updated index row.
            var unsupportedColumns = new List<string> { "comment" };

            // indexes
            foreach (var row in item.WillUpdateIndices)
            {
                if (row.WillDelete)
                { // delete index
                    var deleteIndex = DropIndexQuery(item, row);
                    queries.AddRange(deleteIndex);
                    continue;
                }
                if (row.IsModifiedExcept(unsupportedColumns))
                { // update index
                    var updateIndex = UpdateIndexQuery(item, row);
                    queries.AddRange(updateIndex);
                }

                // comment
                var updateComment = CommentIndexQuery(item, row);
                // The comment statement follows any drop and rebuild, and it names the index by
                // its latest index_name.
                queries.AddRange(updateComment);
            }

            // New indexes are created last, after all column and key changes.
            foreach (var row in item.WillInsertIndices)
            {
                var insertIdx = InsertIndexQuery(item, row);
                queries.AddRange(insertIdx);
            }

            return queries;
        }

        /// <summary>
        /// Fragment for the combined ALTER TABLE: a missing name becomes empty and a missing type
        /// becomes unknown. is_nullable is compared case-insensitively here, unlike in
        /// InsertItemQuery.
        /// </summary>
        private string AlterColumnInsertColumnQuery(SQLItem item, RowInterface row)
        {
            var column = row.EditedRaw("column_name") ?? "";
            var type = row.EditedRaw("data_type") ?? "unknown";
            var defaultValue = row.EditedRaw("column_default");
            string query = "ADD COLUMN " + column.AddDoubleQuote() + " " + type;

            // Nullable
            var nullable = row.EditedRaw("is_nullable");
            if (nullable != null && nullable.ToUpper() == "NO")
            {
                query += " NOT NULL";
            }

            // Default
            if (defaultValue != null)
            {
                // Same default rules as InsertItemQuery: numeric prefixes go in bare, time or date
                // values are quoted only when they start with a digit, and everything else is
                // quoted.
                if (type.StartsWith("int") || type.StartsWith("float") || type.StartsWith("numeric") || type.StartsWith("real") || type.StartsWith("integer"))
                {
                    query += " DEFAULT " + defaultValue;
                }
                else if (type.Contains("time") || type.Contains("date"))
                {
                    if (int.TryParse(defaultValue.FirstOrDefault().ToString(), out _))
                    {
                        query += " DEFAULT " + defaultValue.AddSingleQuote();
                    }
                    else
                    {
                        query += " DEFAULT " + defaultValue;
                    }
                }
                else
                {
                    query += " DEFAULT " + defaultValue.AddSingleQuote();
                }
            }

            return query;
        }

        /// <summary>
        /// new_sequence comes from the structure query as '' for existing columns, so only a
        /// non-blank value entered for a new column creates a sequence in the table's schema; IF
        /// NOT EXISTS lets an existing name pass.
        /// </summary>
        private string AlterColumnCreateSeqQuery(SQLItem item, RowInterface row)
        {
            var sequence = row.LastRaw("new_sequence");
            if (sequence != null && !String.IsNullOrWhiteSpace(sequence))
            {
                return "CREATE SEQUENCE IF NOT EXISTS " + item.Schema.DoubleQuote() + "." + sequence.DoubleQuote() + ";";
            }
            return "";
        }

        /// <summary>
        /// Uses Raw, the column's original name, because the column being dropped still has that
        /// name on the server.
        /// </summary>
        private string AlterColumnDropColumnQuery(SQLItem item, RowInterface row)
        {
            var column = row.Raw("column_name") ?? "";
            return "DROP COLUMN " + column.AddDoubleQuote();
        }

        private List<string> AlterColumnRenameColumnQuery(SQLItem item, RowInterface row)
        {
            // https://www.postgresql.org/docs/11/sql-altertable.html
            var oldColumn = row.Raw("column_name") ?? "";
            var column = row.EditedRaw("column_name") ?? "";

            // e.g: ALTER TABLE "rename_column" RENAME COLUMN "hello" TO "hi";
            var query = "ALTER TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote();
            query += " RENAME COLUMN " + oldColumn.AddDoubleQuote() + " TO " + column.AddDoubleQuote() + ";";

            return new List<string> { query };
        }

        /// <summary>
        /// Addresses the column by LastRaw, so it depends on any rename placed earlier in the list;
        /// the type text is inserted unquoted.
        /// </summary>
        private List<string> AlterColumnDataTypeColumnQuery(SQLItem item, RowInterface row)
        {
            var column = row.LastRaw("column_name") ?? "";
            var type = row.LastRaw("data_type") ?? "";

            // e.g: ALTER TABLE "change_column_type" ALTER COLUMN "hello" SET DATA TYPE text;
            var query = "ALTER TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote();
            query += " ALTER COLUMN " + column.AddDoubleQuote() + " SET DATA TYPE " + type + ";";

            return new List<string> { query };
        }

        /// <summary>
        /// Emits nothing when the row has no column name.
        /// </summary>
        private List<string> AlterColumnSetIsNullQuery(SQLItem item, RowInterface row)
        {
            var column = row.LastRaw("column_name");
            if (column != null)
            {
                // Syntax: ALTER [ COLUMN ] column_name { SET | DROP } NOT NULL
                var query = "ALTER TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " ";
                query += "ALTER COLUMN " + column.AddDoubleQuote() + " ";

                var nullable = row.EditedRaw("is_nullable");
                // Any value starting with N, such as NO, sets NOT NULL; YES, other text or null
                // drops it.
                if (nullable != null && nullable.ToUpper().StartsWith("N"))
                {
                    query += "SET NOT NULL";
                }
                else
                {
                    query += "DROP NOT NULL";
                }
                query += ";";
                return new List<string> { query };
            }

            return new List<string>();
        }

        private List<string> AlterColumnSetDefaultQuery(SQLItem item, RowInterface row)
        {
            var column = row.LastRaw("column_name");
            if (column != null)
            {
                // Syntax: ALTER [ COLUMN ] column_name { SET DEFAULT default_expr | DROP DEFAULT }
                var query = "ALTER TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " ";
                query += "ALTER COLUMN " + column.AddDoubleQuote() + " ";

                var _default = row.LastRaw("column_default");
                var type = row.LastRaw("data_type")?.ToLower() ?? "";
                // A null default drops it. Otherwise the lower-cased type picks the form: numeric
                // prefixes go in bare, time or date values are quoted when they start with a
                // digit, and anything else is quoted.
                if (_default == null)
                {
                    query += "DROP DEFAULT";
                }
                else if (type.StartsWith("int") || type.StartsWith("float") || type.StartsWith("numeric") || type.StartsWith("real") || type.StartsWith("integer"))
                {
                    query += "SET DEFAULT " + _default + ";";
                }
                else if (type.Contains("time") || type.Contains("date"))
                {
                    if (int.TryParse(_default.FirstOrDefault().ToString(), out _))
                    {
                        query += "SET DEFAULT '" + _default + "';";
                    }
                    else
                    {
                        query += "SET DEFAULT " + _default + ";";
                    }
                }
                else
                {
                    query += "SET DEFAULT '" + _default + "';";
                }
                return new List<string> { query };
            }

            return new List<string>();
        }

        /// <summary>
        /// Returns nothing for a missing or empty column name; a missing comment becomes an empty
        /// string literal.
        /// </summary>
        private List<string> AlterColumnSetCommentQuery(SQLItem item, RowInterface row)
        {
            var queries = new List<string>();

            var column = row.LastRaw("column_name");
            var comment = row.LastRaw("comment") ?? "";
            if (column == null || column == "")
            {
                return new List<string>();
            }

            if (comment == null)
            {
                queries.Add("COMMENT ON COLUMN " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + "." + column.AddDoubleQuote() + " IS NULL");
            }
            else
            {
                queries.Add("COMMENT ON COLUMN " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + "." + column.AddDoubleQuote() + " IS " + comment.AddSingleQuote() + ";");
            }
            return queries;
        }

        /// <summary>
        /// Replaces the view with LastCreationStatement as the body, taken as it stands; unlike
        /// InsertItemQuery, no ';' is added.
        /// </summary>
        public List<string> AlterTableUpdateViewQuery(SQLItem item)
        {
            var queries = new List<string>();
            queries.Add("CREATE OR REPLACE VIEW " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " AS " + item.LastCreationStatement);
            return queries;
        }

        /// <summary>
        /// The edited function text is returned as the only statement.
        /// </summary>
        public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
        {
            return new List<string> { item.LastCreationStatement };
        }

        // https://www.postgresql.org/docs/current/sql-dropindex.html
        private List<string> DropIndexQuery(SQLItem item, RowInterface row)
        {
            var name = row.Raw("index_name") ?? "";
            // When GetPGVersion gives a version below 9, the index is dropped as a table
            // constraint; otherwise DROP INDEX is used in the item's schema.
            var query = StringUtils.GetPGVersion(Version) < 9 ? "ALTER TABLE " + NameForQuery(item) + " DROP CONSTRAINT " + name.AddDoubleQuote() + ";" : "DROP INDEX " + item.Schema.AddDoubleQuote() + "." + name.AddDoubleQuote() + ";";
            return new List<string> { query };
        }

        private List<string> UpdateIndexQuery(SQLItem item, RowInterface row)
        {
            // The replacement is built first, so a row missing name, uniqueness or method never
            // drops the existing index; when it is built, the drop comes before the create.
            var created = CreateUpdatedIndexQuery(item, row);
            if (created.Count == 0)
            {
                return new List<string> { };
            }
            var queries = DropIndexQuery(item, row);
            queries.AddRange(created);
            return queries;
        }

        // https://www.postgresql.org/docs/current/sql-createindex.html
        private List<string> InsertIndexQuery(SQLItem item, RowInterface row)
        {
            // Needs a comma-separated column list; each name is double-quoted as given, without
            // trimming.
            var _columns = row.LastRaw("column_name");
            if (_columns == null || _columns.Length == 0)
            {
                return new List<string>();
            }

            var columns = _columns.Split(',').Select(DatabaseUtils.AddDoubleQuote).ToList();
            var index = row.LastRaw("index_name");
            if (index == null)
            {
                // Without a name, one is derived from table and columns: table orders with columns
                // a,b gives orders_a_b_idx.
                index = item.Name + "_" + _columns.Replace(",", "_") + "_idx";
            }

            // Any is_unique value whose first letter is t or T, such as true or t, makes the index
            // unique; BTREE is used when no method is set.
            var isUnique = row.LastRaw("is_unique")?.ToLower().FirstOrDefault();
            var indexType = isUnique == 't' ? "UNIQUE INDEX" : "INDEX";

            var index_algorithm = row.LastRaw("index_algorithm") ?? "BTREE";
            string query = "CREATE " + indexType + " " + index.AddDoubleQuote() + " ON " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " USING " + index_algorithm + " (" + String.Join(",", columns) + ")";
            var condition = row.LastRaw("condition");
            if (condition != null && !string.IsNullOrEmpty(condition))
            {
                query += " WHERE " + condition;
            }
            query += ";";
            return new List<string> { query };
        }

        /// <summary>
        /// Builds the create half of an index rebuild from the row's latest values; index_name,
        /// is_unique and index_algorithm must all be present.
        /// </summary>
        private List<string> CreateUpdatedIndexQuery(SQLItem item, RowInterface row)
        {
            // https://www.postgresql.org/docs/current/sql-createindex.html

            var next_name = row.LastRaw("index_name");
            var next_is_unique = row.LastRaw("is_unique");
            var next_index_algorithm = row.LastRaw("index_algorithm");
            if (next_name == null || next_is_unique == null || next_index_algorithm == null)
            {
                return new List<string> { };
            }

            // Columns are split on commas, trimmed, and emptied entries are dropped, so "a, ,b"
            // gives two columns, each quoted only when needed.
            var columns = (row.LastRaw("column_name") ?? "").Split(',').ToList()
                .Trim().FindAll(column => !string.IsNullOrEmpty(column))
                .Select(DatabaseUtils.AddDoubleQuoteIfNeeded).ToList();

            string query;
            // Below version 9 the index is added back as a UNIQUE table constraint whatever
            // is_unique says; otherwise it becomes CREATE [UNIQUE] INDEX with the given method.
            if (StringUtils.GetPGVersion(Version) < 9)
            {
                query = "ALTER TABLE " + NameForQuery(item) + " ADD CONSTRAINT " + next_name.AddDoubleQuote() + " UNIQUE";
            }
            else
            {
                string idxType = next_is_unique.ToLower().FirstOrDefault() == 't' ? "UNIQUE INDEX" : "INDEX";
                query = "CREATE " + idxType + " " + next_name.AddDoubleQuote() + " ON " + NameForQuery(item) + " USING " + next_index_algorithm;
            }
            if (columns.Count > 0)
            {
                query += " (" + String.Join(",", columns) + ")";
            }

            var condition = row.LastRaw("condition");
            if (condition != null && !string.IsNullOrEmpty(condition))
            {
                // With columns the condition is added after WHERE; without columns it is appended
                // as given.
                query += columns.Count == 0 ? " " + condition : " WHERE " + condition;
            }

            query += ";";
            return new List<string> { query };
        }

        /// <summary>
        /// Comments the index named by LastRaw; nothing is emitted for a missing or empty name.
        /// </summary>
        private List<string> CommentIndexQuery(SQLItem item, RowInterface row)
        {
            var queries = new List<string>();
            var index = row.LastRaw("index_name");
            var comment = row.LastRaw("comment");
            if (index == null || index == "")
            {
                return queries;
            }

            if (comment == null)
            {
                // A null comment produces IS NULL only when comment is the row's sole change;
                // otherwise a null comment produces nothing.
                var isOnlyModified = row.ColumnChanges(item).Count == 1 && row.ColumnChanges(item).First().name == "comment";
                if (isOnlyModified)
                {
                    queries.Add("COMMENT ON INDEX " + item.Schema.AddDoubleQuote() + "." + index.AddDoubleQuote() + " IS NULL;");
                }
            }
            else
            {
                queries.Add("COMMENT ON INDEX " + item.Schema.AddDoubleQuote() + "." + index.AddDoubleQuote() + " IS " + comment.AddSingleQuote() + ";");
            }
            return queries;
        }

        /// <summary>
        /// Feature flags that callers read to decide what to show: schemas, indexes and table
        /// columns are on, functions and sequences are off.
        /// </summary>
        public bool HasSchema => true;

        public bool HasFunction => false;

        public bool HasSequences => false;

        public bool HasIndex => true;

        public bool HasTableColumn => true;

        public bool CanFilterProcessesInDatabase => false;

        /// <summary>
        /// Encodings in display groups: each key is an encoding name and each value its label, with
        /// an empty key labeled Default first.
        /// </summary>
        public List<Dictionary<string, string>> SupportedEncodings()
        {
            return new List<Dictionary<string, string>>
            {
                new Dictionary<string, string>
                {
                    {"", "Default" }
                },
                new Dictionary<string, string>
                {
                    {"UTF8", "UTF8 - all"}
                },
                new Dictionary<string, string>
                {
                    {"EUC_CN", "EUC_CN - Simplified Chinese"},
                    {"EUC_JP", "EUC_JP - Japanese"},
                    {"EUC_JIS_2004", "EUC_JIS_2004 - Japanese"},
                    {"EUC_KR", "EUC_KR - Korean"},
                    {"EUC_TW", "EUC_TW - Traditional Chinese, Taiwanese"}
                },
                new Dictionary<string, string>
                {
                    {"ISO_8859_5", "ISO_8859_5 - Latin/Cyrillic"},
                    {"ISO_8859_6", "ISO_8859_6 - Latin/Arabic"},
                    {"ISO_8859_7", "ISO_8859_7 - Latin/Greek"},
                    {"ISO_8859_8", "ISO_8859_8 - Latin/Hebrew"}
                },
                new Dictionary<string, string>
                {
                    {"KOI8R", "KOI8R - Cyrillic (Russian)"},
                    {"KOI8U", "KOI8U - Cyrillic (Ukrainian)"}
                },
                new Dictionary<string, string>
                {
                    {"LATIN1", "LATIN1 - Western European"},
                    {"LATIN2", "LATIN2 - Central European"},
                    {"LATIN3", "LATIN3 - South European"},
                    {"LATIN4", "LATIN4 - North European"},
                    {"LATIN5", "LATIN5 - Turkish"},
                    {"LATIN6", "LATIN6 - Nordic"},
                    {"LATIN7", "LATIN7 - Baltic"},
                    {"LATIN8", "LATIN8 - Celtic"},
                    {"LATIN9", "LATIN9 - LATIN1 with Euro and accents"},
                    {"LATIN10", "LATIN10 - Romanian"},
                },
                new Dictionary<string, string>
                {
                    {"WIN866", "WIN866 - Cyrillic"},
                    {"WIN1250", "WIN1250 - Central European"},
                    {"WIN1251", "WIN1251 - Cyrillic"},
                    {"WIN1252", "WIN1252 - Western European"},
                    {"WIN1253", "WIN1253 - Greek"},
                    {"WIN1254", "WIN1254 - Turkish"},
                    {"WIN1255", "WIN1255 - Hebrew"},
                    {"WIN1256", "WIN1256 - Arabic"},
                    {"WIN1257", "WIN1257 - Baltic"},
                    {"WIN1258", "WIN1258 - Vietnamese"},
                }
            };
        }

        /// <summary>
        /// Returns the new encoding once the connection accepts it; otherwise returns an empty
        /// string and leaves Encoding unchanged.
        /// </summary>
        public string ChangeEncoding(string encoding)
        {
            var connection = AvailableConnection();
            if (connection != null && connection.ChangeEncoding(encoding))
            {
                Encoding = encoding;
                return encoding;
            }
            return "";
        }

        /// <summary>
        /// Empty after Connect unless a requested encoding was applied.
        /// </summary>
        public string CurrentEncoding()
        {
            return Encoding;
        }

        /// <summary>
        /// Process listing and killing are off, so both queries below return empty lists.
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
        /// Clones through CREATE TABLE ... AS TABLE in the same schema; when WillCloneWithData is
        /// false, WITH NO DATA is added so only the structure is copied.
        /// </summary>
        public List<string> CloneItemQuery(SQLItem item)
        {
            var query = "";
            if (item.WillCloneWithData)
            {
                query = "CREATE TABLE " + item.Schema.AddDoubleQuote() + "." + item.WillCloneWithName.AddDoubleQuote() + " AS TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + ";";
            }
            else
            {
                query = "CREATE TABLE " + item.Schema.AddDoubleQuote() + "." + item.WillCloneWithName.AddDoubleQuote() + " AS TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " WITH NO DATA;";
            }

            return new List<string>
            {
                query
            };
        }

        /// <summary>
        /// Reads foreign keys whose child is schema.name from pg_constraint. Column lists are built
        /// in key order as comma-separated QUOTE_IDENT names, table names are QUOTE_IDENT as well,
        /// and the update and delete action codes are spelled out as words.
        /// </summary>
        private string TableForeignKeyQuery(SQLItem item)
        {
            return "SELECT c.conname AS constraint_name,tf.schema AS child_schema,tf.name AS child_name,(SELECT STRING_AGG(QUOTE_IDENT(a.attname),','ORDER BY t.seq)FROM(SELECT ROW_NUMBER()OVER(ROWS UNBOUNDED PRECEDING)AS seq,attnum FROM UNNEST(c.conkey)AS t(attnum))AS t INNER JOIN pg_attribute AS a ON a.attrelid=c.conrelid AND a.attnum=t.attnum)AS child_column,tt.schema as parent_schema,tt.name AS parent_name,(SELECT STRING_AGG(QUOTE_IDENT(a.attname),','ORDER BY t.seq)FROM(SELECT ROW_NUMBER()OVER(ROWS UNBOUNDED PRECEDING)AS seq,attnum FROM UNNEST(c.confkey)AS t(attnum))AS t INNER JOIN pg_attribute AS a ON a.attrelid=c.confrelid AND a.attnum=t.attnum)AS parent_column,CASE confupdtype WHEN'r'THEN'restrict'WHEN'c'THEN'cascade'WHEN'n'THEN'set null'WHEN'd'THEN'set default'WHEN'a'THEN'no action'ELSE NULL END AS on_update,CASE confdeltype WHEN'r'THEN'restrict'WHEN'c'THEN'cascade'WHEN'n'THEN'set null'WHEN'd'THEN'set default'WHEN'a'THEN'no action'ELSE NULL END AS on_delete FROM pg_catalog.pg_constraint AS c INNER JOIN(SELECT pg_class.oid,QUOTE_IDENT(pg_namespace.nspname)as schema,QUOTE_IDENT(pg_class.relname)AS name FROM pg_class INNER JOIN pg_namespace ON pg_class.relnamespace=pg_namespace.oid)AS tf ON tf.oid=c.conrelid INNER JOIN(SELECT pg_class.oid,QUOTE_IDENT(pg_namespace.nspname)as schema,QUOTE_IDENT(pg_class.relname)AS name FROM pg_class INNER JOIN pg_namespace ON pg_class.relnamespace=pg_namespace.oid)AS tt ON tt.oid=c.confrelid WHERE tf.schema=" + item.Schema.SingleQuote() + " AND tf.name=" + item.Name.SingleQuote() + " AND c.contype='f';";
        }

        // item.ForeignKeys = foreign key in table - child
        public void LoadTableForeignKey(SQLItem item)
        {
            // Fills item.ForeignKeys with the keys where this table is the child; with the
            // connection closed or busy, ForeignKeys is left as it was.
            var connection = AvailableConnection();
            if (connection != null)
            {
                var query = TableForeignKeyQuery(item);
                var res = connection.Execute(new QueryParams(query));

                var foreignKeys = new Dictionary<string, List<SQLForeignKey>>();

                foreach (var row in DatabaseHelper.PreprocesRows(
                    res.Rows,
                    new List<string> { "parent_column", "child_column" },
                    new List<string> { "constraint_name", "child_schema", "child_name", "parent_schema", "parent_name" })
                )
                {
                    // Rows missing any parent or child field are skipped.
                    if (row.Raw("parent_schema") == null ||
                        row.Raw("parent_name") == null ||
                        row.Raw("parent_column") == null ||
                        row.Raw("child_schema") == null ||
                        row.Raw("child_name") == null ||
                        row.Raw("child_column") == null)
                    {
                        continue;
                    }

                    // Names come back quoted by QUOTE_IDENT, so the quoting is stripped before
                    // they are stored.
                    var parentSchema = (row.Raw("parent_schema") ?? "").RemoveQuoteAndEscape();
                    var parentName = (row.Raw("parent_name") ?? "").RemoveQuoteAndEscape();
                    var parentColumns = (row.Raw("parent_column")?.Split(',') ?? Array.Empty<string>());
                    var childSchema = (row.Raw("child_schema") ?? "").RemoveQuoteAndEscape();
                    var childName = (row.Raw("child_name") ?? "").RemoveQuoteAndEscape();
                    var childColumns = row.Raw("child_column")?.Split(',').ToList() ?? new List<string>();
                    var constraintName = row.Raw("constraint_name") ?? "";
                    // Actions are upper-cased, so 'no action' becomes NO ACTION, the spelling that
                    // AlterTableInsertConstraint leaves out.
                    var onUpdate = row.Raw("on_update") ?? "";
                    var onDelete = row.Raw("on_delete") ?? "";

                    // Keys are grouped under the text childSchema.childName, and the group for
                    // this table is picked out below.
                    if (!foreignKeys.ContainsKey(childSchema + "." + childName))
                    {
                        foreignKeys.Add(childSchema + "." + childName, new List<SQLForeignKey>());
                    }

                    var key = new SQLForeignKey(
                        constraintName,
                        parentSchema,
                        parentName,
                        parentColumns.Select(col => col.RemoveQuoteAndEscape()).ToList(),
                        childSchema,
                        childName,
                        childColumns.Select(col => col.RemoveQuoteAndEscape()).ToList(),
                        onUpdate.ToUpper(),
                        onDelete.ToUpper());

                    foreignKeys[childSchema + "." + childName].Add(key);
                }

                if (foreignKeys.Count > 0)
                {
                    // Only keys whose child is this table are kept; item.ForeignKeys becomes empty
                    // when none match.
                    if (foreignKeys.ContainsKey(item.Schema + "." + item.Name))
                    {
                        item.ForeignKeys = foreignKeys[item.Schema + "." + item.Name];
                        return;
                    }
                }
                item.ForeignKeys = new List<SQLForeignKey>();
            }
        }

        /// <summary>
        /// Delete and truncate capabilities: of these, only cascading on delete is offered.
        /// </summary>
        public bool CanIgnoreForeignKeyOnDelete => false;

        public bool CanCascadeOnDelete => true;

        public bool CanRestartIdentityOnTruncate => false;

        public bool CanCascadeOnTruncate => false;

        public bool ShouldDisableForeignKeyCheck => false;

        public bool CanCreateTable => true;

        public bool CanCreateView => true;

        public bool CanCreateMaterializedView => true;

        public bool CanCreateFunction => false;

        public bool HasUserManagement => false;

        /// <summary>
        /// Maps display labels to version keys of the form pg_&lt;major&gt;.&lt;minor&gt;.
        /// </summary>
        public Dictionary<string, string> VersionsSupported()
        {
            return new Dictionary<string, string>
            {
                { "PostgreSQL 10.5", "pg_10.5"},
                { "PostgreSQL 11.0", "pg_11.0"},
                { "PostgreSQL 12.0", "pg_12.0"},
                { "PostgreSQL 13.0", "pg_13.0"},
                { "PostgreSQL 14.0", "pg_14.0"},
            };
        }

        #region Backup
        // https://www.postgresql.org/docs/10/app-pgdump.html
        public List<string> DumpDatabaseOptions()
        {
            // Dump options offered to callers; --format=custom is also the only default below.
            return new List<string> {
                "--data-only", "--clean", "--create", "--no-owner", "--schema-only", "--format=custom"
            };
        }
        public List<string> DumpDatabaseDefaultOptions()
        {
            return new List<string> {
                "--format=custom"
            };
        }

        // https://www.postgresql.org/docs/10/app-pgrestore.html
        public List<string> RestoreDatabaseOptions()
        {
            // Restore options offered to callers; --single-transaction is the only default below.
            return new List<string> {
                "--data-only", "--clean", "--create", "--exit-on-error", "--no-owner", "--schema-only", "--single-transaction"
            };
        }

        public List<string> RestoreDatabaseDefaultOptions()
        {
            return new List<string> {
                "--single-transaction"
            };
        }

        public bool SupportBackupAndRestore => true;

        #endregion

        public bool AllowAlterColumnPosition => false;

        /// <summary>
        /// Drops the key's constraint on the child table by its name.
        /// </summary>
        public List<string> AlterTableDeleteContraint(SQLForeignKey key)
        {
            var queries = new List<string>();
            queries.Add("ALTER TABLE " + key.ChildSchema.AddDoubleQuote() + "." + key.ChildName.AddDoubleQuote() + " DROP CONSTRAINT " + key.ConstraintName.AddDoubleQuote() + ";");
            return queries;
        }

        public List<string> AlterTableInsertConstraint(SQLForeignKey key)
        {
            var childCols = string.Join(",", key.ChildColumns.Select(column => column.AddDoubleQuote()));
            var parentCols = string.Join(",", key.ParentColumns.Select(column => column.AddDoubleQuote()));
            var query = "ALTER TABLE " + key.ChildSchema.AddDoubleQuote() + "." + key.ChildName.AddDoubleQuote() + " ADD FOREIGN KEY (" + childCols + ") REFERENCES " + key.ParentSchema.AddDoubleQuote() + "." + key.ParentName.AddDoubleQuote() + " (" + parentCols + ")";
            // ON UPDATE and ON DELETE are left out when empty or NO ACTION; a key loaded with
            // on_delete cascade and on_update no action gets only ON DELETE CASCADE.
            if (!string.IsNullOrEmpty(key.OnUpdate) && key.OnUpdate != "NO ACTION")
            {
                query += " ON UPDATE " + key.OnUpdate;
            }
            if (!string.IsNullOrEmpty(key.OnDelete) && key.OnDelete != "NO ACTION")
            {
                query += " ON DELETE " + key.OnDelete;
            }
            return new List<string> { query + ";" };
        }

        public bool SupportSQLExportOptions => true;

        public bool SupportLimitQueryRowsReturned => true;

        /// <summary>
        /// Reads total, table and index sizes for each user table in the schema from
        /// pg_statio_user_tables.
        /// </summary>
        public List<string> AllTableStatistics(string database, string schema)
        {
            return new List<string> { "SELECT relname as name,pg_total_relation_size(relid)As total_size,pg_table_size(relid)as data_size,pg_indexes_size(relid)as index_size FROM pg_catalog.pg_statio_user_tables where schemaname=" + schema.SingleQuote() + ";" };
        }

        public List<string> TableStatistic(string database, SQLItem item)
        {
            var queries = new List<string>();
            queries.Add("SELECT relname as name, pg_total_relation_size(relid) As total_size, pg_table_size(relid) as data_size, pg_indexes_size(relid) as index_size FROM pg_catalog.pg_statio_user_tables where schemaname =" + item.Schema.SingleQuote() + "AND relname=" + item.Name.SingleQuote() + ";");
            return queries;
        }

        /// <summary>
        /// Lists owner, name and the reltuples row estimate for relkind r, v and m, which are
        /// tables, views and materialized views in pg_class.
        /// </summary>
        public List<string> TableOverview(string database, string schema)
        {
            return new List<string> { "SELECT pg_catalog.pg_get_userbyid(relowner)AS OWNER,relname AS name,reltuples::int8 AS estimated_row FROM pg_class c JOIN pg_catalog.pg_namespace n ON n.oid=c.relnamespace WHERE nspname=" + schema.SingleQuote() + " AND relkind IN('r','v','m');" };
        }

        /// <summary>
        /// A null EditedComment becomes an empty string literal.
        /// </summary>
        public List<string> AlterTableCommentOnTableQuery(SQLItem item)
        {
            // https://www.postgresql.org/docs/10/sql-comment.html

            var comment = item.EditedComment ?? "";
            var type = item.GetTypeString();

            // The item type is upper-cased to form the object keyword, so TABLE and VIEW come out
            // as they are; materializedview becomes the two words MATERIALIZED VIEW.
            var query = "COMMENT ON " + type + " " + item.Schema.DoubleQuote() + "." + item.Name.DoubleQuote() + " IS " + comment.SingleQuote() + ";";
            return new List<string> { query };
        }

        public bool AllowCommentOnTable => true;

        /// <summary>
        /// Loads the primary key, then the foreign keys; MetaLoaded is set even when either load
        /// found the connection busy.
        /// </summary>
        public void LoadItemMetaData(SQLItem item)
        {
            LoadPrimary(item);
            LoadTableForeignKey(item);

            // Always set back to true, so store properties don't keep loading
            item.MetaLoaded = true;
        }

        /// <summary>
        /// Schema-qualified, double-quoted name used by the check, combined ALTER TABLE and index
        /// statements.
        /// </summary>
        private string NameForQuery(SQLItem item)
        {
            return item.Schema.DoubleQuote() + "." + item.Name.DoubleQuote();
        }

        public bool HasTrigger => false;

        /// <summary>
        /// Triggers are off; these return a list with one empty string rather than an empty list.
        /// </summary>
        public List<string> TableTriggerQuery(SQLItem item)
        {
            return new List<string> { "" };
        }

        public List<string> AlterTableInsertTrigger(SQLItem item, RowInterface row)
        {
            return new List<string> { "" };
        }

        public List<string> AlterTableUpdateTrigger(SQLItem item, RowInterface row)
        {
            return new List<string> { "" };
        }

        public bool HasCrossDatabaseForeignKey => false;

        /// <summary>
        /// Lazy loading is on, matching the lazyLoadItem path in TableListingQuery that lists one
        /// schema at a time.
        /// </summary>
        public bool HasLazyLoadItems => true;
    }
}
