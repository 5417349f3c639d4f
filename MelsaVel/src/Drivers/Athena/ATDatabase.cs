/*
 * Implements the database-driver interface for Athena. Connect builds settings and a credential
 * source from the connection parameters, creates a client, and wraps it in a single connection;
 * later calls reach that connection through AvailableConnection, which yields null while it is
 * busy. Many capability members return fixed flags or empty lists and strings. The query builders
 * emit SQL text that double-quotes names in SELECT, DML and view statements and backticks them in
 * table DDL. LoadTables records each table's storage location in a lock-guarded map, which
 * NewLocation later reads to place new or cloned tables next to existing ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Drivers.Athena
{
    internal sealed class ATDatabase : DatabaseInterface
    {
        /// <summary>
        /// Only Connect writes this, when connecting fails; LastError returns it as is.
        /// </summary>
        private string _LastError = "";
        /// <summary>
        /// Keys are item Oids such as "sales.orders" and values are storage locations. LoadTables
        /// fills the map and NewLocation reads it, and every access takes locationsGate. Entries
        /// are overwritten per Oid but never removed, so tables that are no longer listed keep
        /// their last location.
        /// </summary>
        private readonly Dictionary<string, string> locations =
            new Dictionary<string, string>();
        private readonly object locationsGate = new object();
        /// <summary>
        /// Returned by CurrentEncoding; ChangeEncoding does not write it, so it keeps its initial
        /// "".
        /// </summary>
        private string encoding = "";

        /// <summary>
        /// When Authenticator equals this value, Connect reads credentials from a profile and uses
        /// User as the profile name.
        /// </summary>
        public const string ProfileAuthenticator = "AWS_PROFILE";
        /// <summary>
        /// An OtherOptions entry with this prefix names the catalog: "catalog=mycat" selects
        /// "mycat".
        /// </summary>
        public const string CatalogOption = "catalog=";
        public const string DefaultCatalog = "AwsDataCatalog";
        /// <summary>
        /// These are SQL comment lines put in front of generated statements, so the statement still
        /// runs while other code can recognise it by its exact prefix. StructureTable checks
        /// StructurePrefix ordinally, so any change to the text must stay in step with the
        /// statements that use it.
        /// </summary>
        public const string StructurePrefix = "-- MelsaVel reads the columns from the Athena catalog\n";
        public const string CreationPrefix = "-- MelsaVel joins the lines of the statement\n";
        public const string OverviewPrefix = "-- MelsaVel reads the overview from the Athena catalog\n";

        public string Version { get; set; } = "";
        public bool EnableFunctionSection { get; set; }
        public bool EnableSequenceSection { get; set; }

        /// <summary>
        /// Null before Connect. After a failed Connect it holds a null client together with the
        /// error message.
        /// </summary>
        private ATConnection _connection;

        /// <summary>
        /// Blank fields fall back to defaults: Host to region "us-east-1", Db to "default", and a
        /// missing catalog option to DefaultCatalog. Warehouse and DatabasePath are only trimmed.
        /// The method returns false and records the message if creating the client, checking the
        /// database or loading the work group throws; in both outcomes _connection is replaced.
        /// </summary>
        public bool Connect(ConnectionParams p)
        {
            string region = (p.Host ?? "").Trim();
            string location = (p.DatabasePath ?? "").Trim();
            string database = (p.Db ?? "").Trim();
            // If OtherOptions is null or no entry matches, the ?. chain yields null and ?? turns
            // it into "", which the settings below replace with DefaultCatalog. When several
            // entries match, only the first counts.
            string catalog = p.OtherOptions?
                .FirstOrDefault(option => option.StartsWith(CatalogOption, StringComparison.Ordinal))?
                .Substring(CatalogOption.Length) ?? "";

            AthenaSettings settings = new AthenaSettings(
                region.Length == 0 ? "us-east-1" : region,
                (p.Warehouse ?? "").Trim(), location,
                catalog.Length == 0 ? DefaultCatalog : catalog,
                database.Length == 0 ? "default" : database);

            // Any other authenticator value treats User and Pass as a key pair. User is trimmed
            // and Pass is used exactly as given.
            AwsCredentialSource source =
                p.Authenticator == ProfileAuthenticator
                    ? AwsCredentialSource.FromProfile((p.User ?? "").Trim())
                    : AwsCredentialSource.Keys((p.User ?? "").Trim(),
                        p.Pass ?? "");

            HttpClient http = AwsHttp.SharedClient;
            AwsCredentialProvider sign =
                new AwsCredentialProvider(source, settings.Region, http);
            // This is set before the try, so ServerInfo reports "Athena" even after a failed
            // connect.
            Version = "Athena";
            try
            {
                AthenaClient client = new AthenaClient(settings, sign, http);
                // The connection is assigned before the checks run. If CheckDatabase or
                // LoadWorkGroup throws, the catch replaces it with an error-only connection.
                _connection = new ATConnection(client, "");
                client.CheckDatabase(settings.Database);
                client.LoadWorkGroup();
                return true;
            }
            catch (Exception ex)
            {
                _LastError = ex.Message;
                // The stored message is what UseDatabase reports when no client is available.
                _connection = new ATConnection(null, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Close releases nothing: the HttpClient came from AwsHttp.SharedClient, and _connection
        /// is kept.
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// Does nothing before Connect. Otherwise it asks the connection to stop whatever query it
        /// is running.
        /// </summary>
        public void ForceShutdown()
        {
            if (_connection != null)
            {
                _connection.StopRunningQuery();
            }
        }

        /// <summary>
        /// Reports true without contacting the service.
        /// </summary>
        public bool Ping()
        {
            return true;
        }

        public string LastError()
        {
            return _LastError;
        }

        public ConnectionInterface Connection()
        {
            return _connection;
        }

        /// <summary>
        /// A busy connection counts as no connection, so the callers below return empty lists or
        /// failure responses instead of waiting.
        /// </summary>
        public ConnectionInterface AvailableConnection()
        {
            return _connection == null || _connection.IsBusy ? null : _connection;
        }

        /// <summary>
        /// Sends a QueryType.Database command with empty query text. Rows without a database_name
        /// are skipped, and no idle connection gives an empty list.
        /// </summary>
        public List<SQLDatabase> LoadDatabases()
        {
            ATConnection connection = AvailableConnection() as ATConnection;
            if (connection == null)
            {
                return new List<SQLDatabase>();
            }

            return connection.Execute(new QueryParams("", QueryType.Database, "", null,
                    QuerySyntax.Command))
                .Rows.Select(row => row.Raw("database_name"))
                .Where(name => name != null)
                .Select(name => new SQLDatabase(name))
                .ToList();
        }

        /// <summary>
        /// Each database acts as its own single schema, so LoadTables receives the database name as
        /// schemaName.
        /// </summary>
        public List<string> LoadSchemas(string database,
            bool includeSystemSchema)
        {
            return new List<string> { database };
        }

        /// <summary>
        /// The client checks the database before Settings.Database changes, so a failed check
        /// leaves the current database in place. Without an idle client, the result carries the
        /// connection's stored message, or a fixed text when no connection exists.
        /// </summary>
        public SQLResponse UseDatabase(string database)
        {
            ATConnection connection = AvailableConnection() as ATConnection;
            AthenaClient client = connection?.Client;
            if (client == null)
            {
                return new SQLResponse(false,
                    _connection?.Message ?? "Could not connect to the database");
            }

            try
            {
                client.CheckDatabase(database);
                client.Settings.Database = database;
                return new SQLResponse(true, "");
            }
            catch (Exception ex)
            {
                return new SQLResponse(false, ex.Message);
            }
        }

        /// <summary>
        /// Encoding and collation are ignored; only the backticked name goes into the statement.
        /// </summary>
        public SQLResponse CreateDatabase(string database, string encoding,
            string collation)
        {
            return Run("CREATE DATABASE " + Backtick(database) + ";");
        }

        public SQLResponse DropDatabase(string database)
        {
            return Run("DROP DATABASE " + Backtick(database) + ";");
        }

        /// <summary>
        /// Reports success without running anything, since schemas are the same as databases here.
        /// </summary>
        public SQLResponse CreateSchema(string schema)
        {
            return new SQLResponse(true, "");
        }

        /// <summary>
        /// Success means the result's Status is 0, and the result message is passed through
        /// unchanged.
        /// </summary>
        private SQLResponse Run(string query)
        {
            ConnectionInterface connection = AvailableConnection();
            if (connection == null)
            {
                return new SQLResponse(false, "Could not connect to the database");
            }

            QueryResultInterface r = connection.Execute(new QueryParams(query,
                QueryType.Data, "", null, QuerySyntax.Command));
            return new SQLResponse(r.Status == 0, r.Message);
        }

        /// <summary>
        /// A non-empty schemaName takes precedence over databaseName. The QueryType.Item request
        /// carries that name as its query text, and each Oid is "database.name". Locations are
        /// gathered into a local dictionary and merged into the shared map under a single lock.
        /// </summary>
        public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName,
            string schemaName, bool lazyLoadItem)
        {
            string database = string.IsNullOrEmpty(schemaName) ? databaseName : schemaName;
            QueryResultInterface r = conn.Execute(new QueryParams(database,
                QueryType.Item, "", null, QuerySyntax.Command));
            Dictionary<string, string> found = new Dictionary<string, string>();
            List<SQLItem> items = r.Rows
                .Select(row =>
                {
                    string name = row.Raw("table_name") ?? "";
                    // Only a table_type of exactly "VIEW" makes a view; any other value, including
                    // null, makes a table.
                    bool isView = row.Raw("table_type") == "VIEW";
                    SQLItem item = new SQLItem(database + "." + name, database, name,
                        isView ? "view" : "table", this)
                    {
                        Engine = row.Raw("engine") ?? "--",
                        Comment = row.Raw("comment") ?? ""
                    };
                    string location = row.Raw("location");
                    if (location != null && location.Length > 0)
                    {
                        found[item.Oid] = location;
                    }
                    return item;
                })
                .OrderBy(item => item.Name)
                .ToList();
            lock (locationsGate)
            {
                foreach (KeyValuePair<string, string> e in found)
                    locations[e.Key] = e.Value;
            }
            return items;
        }

        /// <summary>
        /// The Functions section is always empty, and both tables and views go into Tables.
        /// </summary>
        public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName,
            string schemaName, bool lazyLoadItem)
        {
            SQLItemSection functions = new SQLItemSection("Functions");
            SQLItemSection tables = new SQLItemSection("Tables")
            {
                Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem)
            };
            return new List<SQLItemSection> { functions, tables };
        }

        public SQLResponse LoadPrimary(SQLItem item)
        {
            return new SQLResponse(true, "");
        }

        /// <summary>
        /// Marks the item as loaded without fetching any metadata.
        /// </summary>
        public void LoadItemMetaData(SQLItem item)
        {
            item.MetaLoaded = true;
        }

        public void LoadTableForeignKey(SQLItem item)
        {
        }

        public List<string> DataTypes()
        {
            return new List<string>
            {
                "boolean", "tinyint", "smallint", "int", "bigint", "double", "float",
                "decimal", "string", "varchar", "char", "binary", "date", "timestamp",
                "array", "map", "struct"
            };
        }

        /// <summary>
        /// The list keeps null entries between groups of operators, and callers receive them
        /// unchanged.
        /// </summary>
        public List<object> Operators()
        {
            return new List<object>
            {
                "=", "<>", "<", ">", "<=", ">=", null, "IN", "NOT IN", null,
                "IS NULL", "IS NOT NULL", null, "BETWEEN", "NOT BETWEEN", null,
                "Contains", "Not contains", null, "Has prefix", "Has suffix"
            };
        }

        public string SSLCipher()
        {
            return "HTTPS";
        }

        public string ServerInfo()
        {
            return Version;
        }

        public SQLDriver Driver()
        {
            return SQLDriver.Athena;
        }

        public string DefaultDataType()
        {
            return "varchar";
        }

        public string EscapeChar()
        {
            return "\"";
        }

        /// <summary>
        /// Escapes a value for a single-quoted SQL literal by doubling quotes, so O'Hara becomes
        /// O''Hara. It is used for LOCATION and location options.
        /// </summary>
        public string Escape(string value)
        {
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Backslash-style escaping for COMMENT text in table DDL. Backslashes are doubled first;
        /// if the order were reversed, the backslash added before each quote would be doubled too.
        /// For example, a'b\ becomes a\'b\\.
        /// </summary>
        private static string HiveEscape(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        public string AddQuote(string value)
        {
            return Quote(value);
        }

        /// <summary>
        /// The columns argument is ignored; the query always selects every column.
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
        /// A null or empty columns list selects "*", and every other field is double-quoted. The
        /// where and orderBy texts are inserted verbatim. OFFSET is added only when positive and
        /// LIMIT whenever limit &gt;= 0, so a negative limit means no limit while 0 yields LIMIT 0.
        /// For offset 20 and limit 10, the query ends "OFFSET 20 LIMIT 10".
        /// </summary>
        public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset,
            int limit, string orderBy, string where, bool allowFiltering,
            int defaultOrderBy)
        {
            List<string> selected = columns != null && columns.Count > 0
                ? columns
                : new List<string> { "*" };
            string select = string.Join(",", selected.Select(field =>
                field == "*" ? field : Quote(field)));
            string query = "SELECT " + select + " FROM " + NameForQuery(item);
            if (!string.IsNullOrWhiteSpace(where))
            {
                query += " WHERE " + where;
            }

            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                query += " ORDER BY " + orderBy;
            }

            if (offset > 0)
            {
                query += string.Format(" OFFSET {0}", offset);
            }

            if (limit >= 0)
            {
                query += string.Format(" LIMIT {0}", limit);
            }

            return new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command);
        }

        /// <summary>
        /// Produces the marker followed by DESCRIBE with double-quoted names, which is the form
        /// StructureTable parses back.
        /// </summary>
        public string TableStructureQuery(SQLItem item)
        {
            return StructurePrefix + "DESCRIBE " + NameForQuery(item);
        }

        /// <summary>
        /// Returns null unless the statement starts with the marker. It then skips the marker and
        /// "DESCRIBE " (Min keeps Substring in range for short input) and splits on dots outside
        /// double quotes. Quote characters are dropped and a doubled quote inside quotes becomes
        /// one. Only exactly two parts give a pair: "sales"."my.table" yields ("sales",
        /// "my.table"), while "a"."b"."c" yields null.
        /// </summary>
        public static (string Schema, string Table)? StructureTable(string statement)
        {
            if (!statement.StartsWith(StructurePrefix, StringComparison.Ordinal))
            {
                return null;
            }

            string argument = statement.Substring(System.Math.Min(
                statement.Length, StructurePrefix.Length + "DESCRIBE ".Length));
            List<string> parts = new List<string>();
            StringBuilder part = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < argument.Length; i++)
            {
                char ch = argument[i];
                if (ch == '"')
                {
                    // Inside quotes, "" is an escaped quote: one quote is appended and the second
                    // character is skipped. Any other quote toggles the quoted state.
                    if (quoted && i + 1 < argument.Length && argument[i + 1] == '"')
                    {
                        part.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = !quoted;
                    }
                }
                else if (ch == '.' && !quoted)
                {
                    parts.Add(part.ToString());
                    part.Clear();
                }
                else
                {
                    part.Append(ch);
                }
            }

            // The final segment has no dot after it, so it is added here. An empty argument gives
            // a single empty part and therefore null.
            parts.Add(part.ToString());
            return parts.Count == 2 ? (parts[0], parts[1]) : ((string, string)?)null;
        }

        public string TableIndexQuery(SQLItem item)
        {
            return "";
        }

        public string CountRowsQuery(SQLItem item, bool estimate, string condition,
            bool allowFiltering)
        {
            return "";
        }

        /// <summary>
        /// Views use the double-quoted name form and tables use backticks; both get CreationPrefix.
        /// </summary>
        public string TableCreationQuery(SQLItem item)
        {
            if (item.Type == "view")
            {
                return CreationPrefix + "SHOW CREATE VIEW " + NameForQuery(item);
            }

            return CreationPrefix + "SHOW CREATE TABLE " + Backtick(item.Schema) + "."
                + Backtick(item.Name);
        }

        /// <summary>
        /// Returns an empty list whatever the result holds.
        /// </summary>
        public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res,
            bool dumpCompatible, bool includeSequencesAndDefineTypes = true)
        {
            return new List<string>();
        }

        public (List<string>, List<string>)
            TableSequenceAndDefineTypeStatements(SQLItem item,
                QueryResultInterface res)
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

        public List<string> RestoreDatabaseCommand(ConnectionParams p, string user,
            string password, string host, string port, bool useSocket, string socket,
            string database, List<string> options, string filePath, string version,
            bool gzip)
        {
            return new List<string>();
        }

        public List<string> BackupDatabaseCommand(ConnectionParams p, string user,
            string password, string host, string port, bool useSocket, string socket,
            string database, List<string> options, string filePath, string version,
            bool gzip)
        {
            return new List<string>();
        }

        /// <summary>
        /// These capability properties return constants, independent of the connection or server.
        /// </summary>
        public bool HasSchema
        {
            get { return false; }
        }

        public bool HasFunction
        {
            get { return false; }
        }

        public bool HasSequences
        {
            get { return false; }
        }

        public bool HasIndex
        {
            get { return false; }
        }

        public bool HasTableColumn
        {
            get { return true; }
        }

        public bool CanFilterProcessesInDatabase
        {
            get { return false; }
        }

        /// <summary>
        /// The transaction statements are empty strings, so no transaction text is produced.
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

        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            return new List<string>();
        }

        public List<string> UpdateUserQuery(SQLUser user)
        {
            return new List<string>();
        }

        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            return new List<string>();
        }

        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            return new List<string>();
        }

        public List<string> InsertRowQuery(SQLItem item, RowInterface row,
            List<ColumnInterface> columns)
        {
            return new List<string>();
        }

        /// <summary>
        /// Builds multi-row INSERT statements from values that are joined verbatim, so the caller
        /// must pass literals that are already formatted. A new statement starts when adding a row
        /// would push the UTF-8 size of the gathered rows past 256000 bytes; headers and separators
        /// are not counted. With 100000-byte rows, the first statement gets two rows because a
        /// third would reach 300000. A single oversized row still goes out on its own, and
        /// onDuplicate is ignored.
        /// </summary>
        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values,
            List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            string head = string.Join(", ", columns.Select(column => Quote(column.Name)));
            string table = NameForQuery(item);
            List<string> statements = new List<string>();
            List<string> rows = new List<string>();
            int bytes = 0;
            foreach (string row in values.Select(row => "(" + string.Join(", ", row) + ")"))
            {
                int size = Encoding.UTF8.GetByteCount(row);
                if (bytes + size > 256000 && rows.Count > 0)
                {
                    statements.Add("INSERT INTO " + table + " (" + head + ") VALUES\n"
                        + string.Join(",\n", rows) + ";");
                    rows.Clear();
                    bytes = 0;
                }

                rows.Add(row);
                bytes += size;
            }

            // Flushes the remaining rows. Empty values produce no statements at all.
            if (rows.Count > 0)
            {
                statements.Add("INSERT INTO " + table + " (" + head + ") VALUES\n"
                    + string.Join(",\n", rows) + ";");
            }

            return statements;
        }

        /// <summary>
        /// Truncation is expressed as DELETE FROM on the quoted name.
        /// </summary>
        public List<string> TruncateItemQuery(SQLItem item)
        {
            return new List<string> { "DELETE FROM " + NameForQuery(item) + ";" };
        }

        /// <summary>
        /// For a view, a trimmed LastCreationStatement that already starts with CREATE (any case)
        /// is used as is. Otherwise that untrimmed text becomes the body after CREATE VIEW ... AS.
        /// For a table, rows with an empty name or type, or a type of "DEFAULT", are skipped, and a
        /// comment of "DEFAULT" is dropped.
        /// </summary>
        public List<string> InsertItemQuery(SQLItem item)
        {
            string name = item.LastName;
            if (item.Type == "view")
            {
                string view = item.LastCreationStatement.Trim();
                if (view.StartsWith("CREATE ", StringComparison.OrdinalIgnoreCase))
                {
                    return new List<string> { view };
                }

                return new List<string>
                {
                    "CREATE VIEW " + Quote(item.Schema) + "." + Quote(name) + " AS "
                     + item.LastCreationStatement
                };
            }

            List<string> columns = new List<string>();
            foreach (RowInterface row in item.WillInsertColumns)
            {
                string column = row.LastRaw("column_name");
                string type = row.LastRaw("data_type");
                if (string.IsNullOrEmpty(column) || string.IsNullOrEmpty(type)
                    || type == "DEFAULT")
                {
                    continue;
                }

                string definition = Backtick(column) + " " + type;
                string comment = row.LastRaw("comment");
                if (comment != null && comment.Length > 0 && comment != "DEFAULT")
                {
                    definition += " COMMENT '" + HiveEscape(comment) + "'";
                }

                columns.Add(definition);
            }

            string query = "CREATE TABLE " + Backtick(item.Schema) + "."
                + Backtick(name) + " (" + string.Join(", ", columns) + ")";
            // Passing a null oid makes NewLocation use the folder most common among known tables
            // of this schema. If none is known, LOCATION is left out.
            string location = NewLocation(name, item.Schema, null);
            if (location != null)
            {
                query += " LOCATION '" + Escape(location) + "'";
            }

            // TBLPROPERTIES always comes last, after the optional LOCATION clause.
            query += " TBLPROPERTIES ('table_type' = 'ICEBERG');";
            return new List<string> { query };
        }

        /// <summary>
        /// Views are dropped by their double-quoted name and tables by their backticked name;
        /// ifExist adds IF EXISTS.
        /// </summary>
        public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
        {
            string exist = ifExist ? "IF EXISTS " : "";
            if (item.Type == "view")
            {
                return new List<string>
                {
                    "DROP VIEW " + exist + NameForQuery(item) + ";"
                };
            }

            return new List<string>
            {
                "DROP TABLE " + exist + Backtick(item.Schema) + "." + Backtick(item.Name)
                + ";"
            };
        }

        public List<string> RenameItemQuery(SQLItem item)
        {
            return new List<string>();
        }

        public List<string> AlterItemQuery(SQLItem item)
        {
            return new List<string>();
        }

        public List<string> AlterTableUpdateViewQuery(SQLItem item)
        {
            return new List<string>();
        }

        public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
        {
            return new List<string>();
        }

        public List<string> CloneItemQuery(SQLItem item)
        {
            string target = Quote(item.Schema) + "." + Quote(item.WillCloneWithName);
            string location = NewLocation(item.WillCloneWithName, item.Schema, item.Oid);
            List<string> options = item.Engine.ToUpperInvariant() == "ICEBERG"
                ? new List<string> { "table_type = 'ICEBERG'", "is_external = false" }
                : new List<string> { "format = 'PARQUET'" };
            if (item.Engine.ToUpperInvariant() == "ICEBERG" && location != null)
            {
                options.Add("location = '" + Escape(location) + "'");
            }
            else if (location != null)
            {
                options.Add("external_location = '" + Escape(location) + "'");
            }

            string data = item.WillCloneWithData ? "" : " WITH NO DATA";
            return new List<string>
            {
                "CREATE TABLE " + target + " WITH ("
                + string.Join(", ", options) + ") AS SELECT * FROM "
                + NameForQuery(item) + data + ";"
            };
        }

        private string NewLocation(string name, string schema, string oid)
        {
            Dictionary<string, string> snapshot;
            lock (locationsGate)
            {
                snapshot = new Dictionary<string, string>(locations);
            }

            string root;
            if (oid != null)
            {
                root = snapshot.TryGetValue(oid, out string location)
                    ? ParentLocation(location)
                    : null;
            }
            else
            {
                root = snapshot.Where(pair =>
                        pair.Key.StartsWith(schema + ".", StringComparison.Ordinal))
                    .Select(pair => ParentLocation(pair.Value))
                    .Where(parent => parent != null)
                    .GroupBy(parent => parent, StringComparer.Ordinal)
                    .OrderByDescending(group => group.Count())
                    .ThenBy(group => group.Key, StringComparer.Ordinal)
                    .Select(group => group.Key)
                    .FirstOrDefault();
            }

            return root == null ? null : root + "/" + name + "/";
        }

        internal static string ParentLocation(string location)
        {
            if (!location.StartsWith("s3://", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string[] parts = location.Substring(5).Split(
                new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length <= 1)
            {
                return null;
            }

            return "s3://" + string.Join("/", parts.Take(parts.Length - 1));
        }

        public List<Dictionary<string, string>> SupportedEncodings()
        {
            return new List<Dictionary<string, string>>();
        }

        /// <summary>
        /// Returns the argument unchanged without storing it.
        /// </summary>
        public string ChangeEncoding(string encoding)
        {
            return encoding;
        }

        public string CurrentEncoding()
        {
            return encoding;
        }

        public bool CanKillQuery
        {
            get { return false; }
        }

        public List<string> ProcessListQuery(List<string> databases)
        {
            return new List<string>();
        }

        public List<string> KillProcessQuery(List<RowInterface> rows)
        {
            return new List<string>();
        }

        public bool CanIgnoreForeignKeyOnDelete
        {
            get { return false; }
        }

        public bool CanCascadeOnDelete
        {
            get { return false; }
        }

        public bool CanRestartIdentityOnTruncate
        {
            get { return false; }
        }

        public bool CanCascadeOnTruncate
        {
            get { return false; }
        }

        public bool ShouldDisableForeignKeyCheck
        {
            get { return false; }
        }

        public bool CanCreateTable
        {
            get { return true; }
        }

        public bool CanCreateView
        {
            get { return true; }
        }

        public bool CanCreateMaterializedView
        {
            get { return false; }
        }

        public bool CanCreateFunction
        {
            get { return false; }
        }

        public bool HasUserManagement
        {
            get { return false; }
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

        public bool SupportBackupAndRestore
        {
            get { return false; }
        }

        public bool AllowAlterColumnPosition
        {
            get { return false; }
        }

        public List<string> AlterTableDeleteContraint(SQLForeignKey key)
        {
            return new List<string>();
        }

        public List<string> AlterTableInsertConstraint(SQLForeignKey key)
        {
            return new List<string>();
        }

        public bool SupportSQLExportOptions
        {
            get { return false; }
        }

        public bool SupportLimitQueryRowsReturned
        {
            get { return true; }
        }

        public List<string> AllTableStatistics(string database, string schema)
        {
            return new List<string>();
        }

        public List<string> TableStatistic(string database, SQLItem item)
        {
            return new List<string>();
        }

        /// <summary>
        /// Produces one statement made of the marker followed by the unquoted schema name.
        /// </summary>
        public List<string> TableOverview(string database, string schema)
        {
            return new List<string> { OverviewPrefix + schema };
        }

        public List<string> AlterTableCommentOnTableQuery(SQLItem item)
        {
            return new List<string>();
        }

        public bool AllowCommentOnTable
        {
            get { return true; }
        }

        public bool HasTrigger
        {
            get { return false; }
        }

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

        public bool HasCrossDatabaseForeignKey
        {
            get { return false; }
        }

        public bool HasLazyLoadItems
        {
            get { return true; }
        }

        /// <summary>
        /// Doubles embedded double quotes, so my"t becomes "my""t".
        /// </summary>
        private static string Quote(string value)
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Doubles embedded backticks before wrapping the value in backticks.
        /// </summary>
        private static string Backtick(string value)
        {
            return "`" + value.Replace("`", "``") + "`";
        }

        /// <summary>
        /// Quotes schema and name separately, so a dot inside either stays part of that name.
        /// </summary>
        private static string NameForQuery(SQLItem item)
        {
            return Quote(item.Schema) + "." + Quote(item.Name);
        }
    }
}
