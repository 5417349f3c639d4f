/*
 * Implements the application's SQL driver interface for an InfluxDB server reached through
 * InfluxDBClient, with all reads issued as SQL text. Connect builds the client, reads the version
 * with Ping, picks a database, probes it, and stores the result in _connection; on failure it
 * stores the error message and a classified IXErrorKind instead. UseDatabase later replaces
 * _connection after probing the new database, and the other members read _connection rather than
 * change it. Queries are built as strings: SelectQuery and CountRowsQuery read a table, and
 * StructureQuery reads information_schema.columns. TableCreationQuery wraps StructureQuery behind
 * a marker prefix that CreationTable detects to recover the table name. Most editing, dump,
 * transaction and management members return empty lists or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Drivers.InfluxDB
{
    internal sealed class IXDatabase : DatabaseInterface, TruncateUnsupportedInterface
    {
        /// <summary>
        /// Skipped when Connect chooses a default database, but still chosen when it is the only
        /// database the server lists.
        /// </summary>
        public const string InternalDatabase = "_internal";
        public string Version { get; set; } = "";

        // Marks the table creation query so CreationTable can recognize it.
        public const string CreationPrefix = "-- MelsaVel describes the InfluxDB table from its columns\n";
        /// <summary>
        /// Written only by Connect: the message of the last failed attempt, cleared after a
        /// successful one.
        /// </summary>
        private string _LastError = "";
        /// <summary>
        /// Null until the first Connect; after a failed Connect it holds an IXConnection that
        /// carries Message and ErrorKind, with or without a client.
        /// </summary>
        private IXConnection _connection;
        private string encoding = "";

        /// <summary>
        /// Byte budget for one INSERT statement in InsertRowsQuery, counted over the UTF-8 tuple
        /// text only, not the INSERT header or the separators.
        /// </summary>
        private const int ChunkLimit = 256000;

        /// <summary>
        /// Captures the quoted table name at the end of StructureQuery's text; the group accepts
        /// doubled single quotes, which CreationTable turns back into one.
        /// </summary>
        private static readonly Regex CreationTablePattern =
            new Regex("table_name = '((?:[^']|'')*)' ORDER BY ordinal_position$", RegexOptions.Singleline);

        public bool EnableFunctionSection { get; set; }
        public bool EnableSequenceSection { get; set; }

        /// <summary>
        /// Empty before the first Connect.
        /// </summary>
        public string DatabaseName => _connection?.Database ?? "";
        /// <summary>
        /// Filled by Connect on failure; Unknown when there is no connection at all.
        /// </summary>
        public IXErrorKind ErrorKind => _connection?.ErrorKind ?? IXErrorKind.Unknown;

        /// <summary>
        /// Returns true only after the ping, the database choice and a SELECT 1 probe all succeed.
        /// Example: with Db blank and databases ["_internal","metrics"], "metrics" is chosen; with
        /// only ["_internal"], "_internal" is chosen; with none, the 404 message contains
        /// "database", so ErrorKindOf yields NotExistingDatabase.
        /// </summary>
        public bool Connect(ConnectionParams p)
        {
            // Only the first TLS path is used, and a first entry that is not a string gives "".
            var tlsPath = p.TLSPaths?.FirstOrDefault() as string ?? "";
            var tlsMode = p.TLSMode;
            // The password field is used as the API token after trimming.
            var token = (p.Pass ?? "").Trim();
            // Disposes any earlier client and clears _connection, so a failure below cannot report
            // on the previous connection.
            _connection?.Client?.Dispose();
            _connection = null;
            // Remains the reported version if the client cannot be built or Ping throws.
            Version = "InfluxDB";
            InfluxDBClient client = null;
            try
            {
                client = new InfluxDBClient(p.Host ?? "", p.Port ?? "", token,
                    InfluxDBClient.ResolveTLSMode(tlsMode, tlsPath), tlsPath);
                // Set before any server call so that the catch block keeps this client if a later
                // step throws.
                _connection = new IXConnection(client, "", "");
                Version = client.Ping();
                var db = (p.Db ?? "").Trim();
                if (db.Length == 0)
                {
                    // Prefer the first database other than the internal one.
                    var names = client.Databases();
                    db = names.FirstOrDefault(name => name != InternalDatabase)
                         ?? names.FirstOrDefault() ?? "";
                    if (db.Length == 0)
                        throw InfluxDBException.Http(404, "The server has no database yet");
                }
                // Replaces the temporary connection with one bound to the chosen database before
                // the probe runs.
                _connection = new IXConnection(client, db, "");
                // Probe the selected database before reporting success.
                client.Query(db, "SELECT 1", InfluxDBClient.ShortTimeout);
                _LastError = "";
                return true;
            }
            catch (Exception error)
            {
                _LastError = error.Message;
                // Keeps whatever connection was built so far; if the client constructor threw,
                // client is null and the new connection has no client.
                var connection = _connection ?? new IXConnection(client, "", "");
                connection.Message = error.Message;
                connection.ErrorKind = ErrorKindOf(error);
                _connection = connection;
                return false;
            }
        }

        /// <summary>
        /// Maps client exceptions to the UI error kinds. Example: HTTP 401 or 403 gives
        /// AuthenticationFailed, a network or bad endpoint error gives InvalidHostName, and any
        /// non-InfluxDBException gives Unknown.
        /// </summary>
        private static IXErrorKind ErrorKindOf(Exception error)
        {
            if (!(error is InfluxDBException outcome))
                return IXErrorKind.Unknown;
            switch (outcome.Kind)
            {
                case InfluxDBErrorKind.InvalidEndpoint:
                case InfluxDBErrorKind.Network:
                    return IXErrorKind.InvalidHostName;
                case InfluxDBErrorKind.InvalidCACertificate:
                case InfluxDBErrorKind.TLSValidationFailed:
                case InfluxDBErrorKind.TLS:
                    return IXErrorKind.InvalidSSL;
                case InfluxDBErrorKind.Http:
                    if (outcome.Status == 401 || outcome.Status == 403)
                        return IXErrorKind.AuthenticationFailed;
                    // The message is lower-cased, so "Database not found" and "database not found"
                    // both match.
                    if (outcome.Status == 404 && outcome.Message.ToLowerInvariant().Contains("database"))
                        return IXErrorKind.NotExistingDatabase;
                    return IXErrorKind.Unknown;
                default:
                    return IXErrorKind.Unknown;
            }
        }

        /// <summary>
        /// Disposes the client but keeps _connection, so DatabaseName and ErrorKind still report
        /// the last state.
        /// </summary>
        public void Close() => _connection?.Client?.Dispose();
        /// <summary>
        /// Reports success without contacting the server.
        /// </summary>
        public bool Ping() => true;
        public string LastError() => _LastError;
        public ConnectionInterface Connection() => _connection;
        /// <summary>
        /// Returns null both while the connection is busy and when there is no connection.
        /// </summary>
        public ConnectionInterface AvailableConnection() => _connection?.IsBusy == true ? null : _connection;

        /// <summary>
        /// Runs a Database-type query with empty text and reads its database_name column; rows
        /// without that value are dropped, and an empty list is returned before any Connect.
        /// </summary>
        public List<SQLDatabase> LoadDatabases()
        {
            if (_connection == null) return new List<SQLDatabase>();
            return _connection.Execute(new QueryParams("",
                    QueryType.Database, "", null, QuerySyntax.Command)).Rows
                .Select(row => row.Raw("database_name"))
                .Where(name => name != null)
                .Select(name => new SQLDatabase(name))
                .ToList();
        }

        /// <summary>
        /// The database itself stands in as the only schema, since HasSchema is false.
        /// </summary>
        public List<string> LoadSchemas(string database, bool includeSystemSchema) =>
            new List<string> { database };

        /// <summary>
        /// An empty name or the current database succeeds with no server call; otherwise the target
        /// is probed first, and on failure the current connection is kept unchanged.
        /// </summary>
        public SQLResponse UseDatabase(string database)
        {
            var client = _connection?.Client;
            if (client == null)
                return new SQLResponse(false, _connection?.Message ?? "Could not connect to the database");
            if (string.IsNullOrEmpty(database) || database == _connection.Database)
                return new SQLResponse(true, "");
            try
            {
                client.Query(database, "SELECT 1", InfluxDBClient.ShortTimeout);
                // The new connection object reuses the same client, bound to the new database.
                _connection = new IXConnection(client, database, "");
                return new SQLResponse(true, "");
            }
            catch (Exception error)
            {
                return new SQLResponse(false, error.Message);
            }
        }

        public SQLResponse CreateDatabase(string database, string encoding, string collation) =>
            new SQLResponse(false, Localizer.Localized("This_feature_is_not_available_for_this_driver"));
        public SQLResponse DropDatabase(string database) =>
            new SQLResponse(false, Localizer.Localized("This_feature_is_not_available_for_this_driver"));
        public SQLResponse CreateSchema(string schema) => new SQLResponse(true, "");

        /// <summary>
        /// schemaName wins over databaseName when set. A table_type of "VIEW" becomes "view" and
        /// any other value becomes "table"; a missing name becomes "". Each item id is
        /// "database.name".
        /// </summary>
        public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName,
                                        string schemaName, bool lazyLoadItem)
        {
            var database = string.IsNullOrEmpty(schemaName) ? databaseName : schemaName;
            return conn.Execute(new QueryParams(database, QueryType.Item, "", null,
                    QuerySyntax.Command)).Rows
                .Select(row =>
                {
                    var name = row.Raw("table_name") ?? "";
                    var type = row.Raw("table_type") == "VIEW" ? "view" : "table";
                    return new SQLItem(database + "." + name, database, name, type, this);
                }).ToList();
        }

        /// <summary>
        /// The Functions section always stays empty. lazyLoadItem is passed through, but LoadTables
        /// ignores it.
        /// </summary>
        public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName,
                                              string schemaName, bool lazyLoadItem) =>
            new List<SQLItemSection>
            {
                new SQLItemSection("Functions"),
                new SQLItemSection("Tables")
                {
                    Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem)
                }
            };

        public SQLResponse LoadPrimary(SQLItem item) => new SQLResponse(true, "");

        /// <summary>
        /// Marks the item as loaded without fetching anything.
        /// </summary>
        public void LoadItemMetaData(SQLItem item)
        {
            item.MetaLoaded = true;
        }

        public void LoadTableForeignKey(SQLItem item)
        {
        }

        /// <summary>
        /// The first entry, Utf8, is also what DefaultDataType returns.
        /// </summary>
        public List<string> DataTypes() => new List<string>
        {
            "Utf8", "Int64", "UInt64", "Float64", "Boolean",
            "Timestamp(ns)", "Dictionary(Int32, Utf8)"
        };

        // Null entries are separators.
        public List<object> Operators() => new List<object>
        {
            "=", "<>", "<", ">", "<=", ">=", null, "IN", "NOT IN", null,
            "IS NULL", "IS NOT NULL", null, "BETWEEN", "NOT BETWEEN", null,
            "Contains", "Not contains", null, "Has prefix", "Has suffix"
        };

        public string SSLCipher() => _connection?.SSLCipher() ?? "";
        public string ServerInfo() => Version;
        public SQLDriver Driver() => SQLDriver.InfluxDB;
        public string DefaultDataType() => "Utf8";
        /// <summary>
        /// Identifiers are wrapped in double quotes by Quote, while Escape handles single-quoted
        /// string literals.
        /// </summary>
        public string EscapeChar() => "\"";
        /// <summary>
        /// Doubles single quotes for string literals, e.g. O'Brien becomes O''Brien.
        /// </summary>
        public string Escape(string value) => value.Replace("'", "''");
        public string AddQuote(string value) => Quote(value);
        /// <summary>
        /// Ignores columns and always selects every column.
        /// </summary>
        public string SelectAllQuery(SQLItem item, List<string> columns) => "SELECT * FROM " + Quote(item.Name);
        public bool SupportPaging(SQLItem item) => true;

        /// <summary>
        /// Example: columns ["*","temp"], table cpu, empty where and orderBy, defaultOrderBy 1,
        /// limit 100, offset 200 gives SELECT "temp" FROM "cpu" ORDER BY "time" DESC LIMIT 100
        /// OFFSET 200. where and orderBy are inserted verbatim. A defaultOrderBy other than 0 or 1
        /// adds no ORDER BY.
        /// </summary>
        public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit,
                                       string orderBy, string where, bool allowFiltering, int defaultOrderBy)
        {
            // "*" entries are removed so that only named columns are quoted. Argv carries this
            // list, which is empty when every column is wanted.
            var selected = (columns ?? new List<string>()).Where(column => column != "*").ToList();
            var selection = selected.Count == 0 ? "*" : string.Join(", ", selected.Select(Quote));
            var query = "SELECT " + selection + " FROM " + Quote(item.Name);
            if (!string.IsNullOrWhiteSpace(where))
                query += " WHERE " + where;
            if (!string.IsNullOrWhiteSpace(orderBy))
                query += " ORDER BY " + orderBy;
            else if (defaultOrderBy == 0)
                query += " ORDER BY \"time\"";
            else if (defaultOrderBy == 1)
                query += " ORDER BY \"time\" DESC";
            // A limit of 0 still emits LIMIT 0; only a negative limit omits it, and OFFSET appears
            // only for positive offsets.
            if (limit >= 0)
                query += string.Format(" LIMIT {0}", limit);
            if (offset > 0)
                query += string.Format(" OFFSET {0}", offset);
            return new QueryParams(query, QueryType.Fetch, "", item, QuerySyntax.Command)
            {
                Argv = selected.ToArray()
            };
        }

        public string TableStructureQuery(SQLItem item) => StructureQuery(item.Name);

        // Dictionary columns are reported as tags, a timestamp "time" column as time.
        public static string StructureQuery(string table) =>
            "SELECT column_name, data_type, CASE WHEN data_type LIKE 'Dictionary%' THEN 'tag' "
            + "WHEN column_name = 'time' AND data_type LIKE 'Timestamp%' THEN 'time' ELSE 'field' END AS column_kind, "
            + "is_nullable FROM information_schema.columns WHERE table_schema = 'iox' AND table_name = '"
            + table.Replace("'", "''") + "' ORDER BY ordinal_position";

        // Returns the table name of a query built by TableCreationQuery, or null.
        public static string CreationTable(string statement)
        {
            // An ordinal comparison, so the prefix must match exactly, including its trailing
            // newline.
            if (!statement.StartsWith(CreationPrefix, StringComparison.Ordinal))
                return null;
            var match = CreationTablePattern.Match(statement);
            // Example: table o'k appears as 'o''k' in StructureQuery, and the match returns o'k
            // again.
            return match.Success ? match.Groups[1].Value.Replace("''", "'") : null;
        }

        public string TableIndexQuery(SQLItem item) => "";

        /// <summary>
        /// estimate and allowFiltering are ignored, and condition is appended verbatim.
        /// </summary>
        public string CountRowsQuery(SQLItem item, bool estimate, string condition, bool allowFiltering)
        {
            var countQuery = "SELECT COUNT(*) AS count FROM " + Quote(item.Name);
            if (!string.IsNullOrWhiteSpace(condition))
                countQuery += " WHERE " + condition;
            return countQuery;
        }

        /// <summary>
        /// Returns the column-structure query behind the marker instead of DDL, so CreationTable on
        /// this text yields item.Name.
        /// </summary>
        public string TableCreationQuery(SQLItem item) => CreationPrefix + StructureQuery(item.Name);

        public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, bool dumpCompatible,
                                                   bool includeSequencesAndDefineTypes = true) =>
            new List<string>();

        public (List<string>, List<string>) TableSequenceAndDefineTypeStatements(SQLItem item, QueryResultInterface res) =>
            (new List<string>(), new List<string>());

        public string TableInfoQuery(SQLItem item) => "";
        public string DumpDatabaseHeader() => "";

        public string DumpDatabaseFooter() => "";

        public List<string> RestoreDatabaseCommand(ConnectionParams p, string user, string password, string host,
                                                   string port, bool useSocket, string socket, string database,
                                                   List<string> options, string filePath, string version, bool gzip) =>
            new List<string>();

        public List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host,
                                                  string port, bool useSocket, string socket, string database,
                                                  List<string> options, string filePath, string version, bool gzip) =>
            new List<string>();

        public bool HasSchema => false;
        public bool HasFunction => false;
        public bool HasSequences => false;
        public bool HasIndex => false;
        public bool HasTableColumn => true;
        public bool CanFilterProcessesInDatabase => false;

        public string BeginTransaction() => "";
        public string RollBackTransaction() => "";
        public string CommitTransaction() => "";

        public List<string> UpdateRowQuery(SQLItem item, RowInterface row) => new List<string>();
        public List<string> UpdateUserQuery(SQLUser user) => new List<string>();
        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows) => new List<string>();
        public List<string> InsertRowQuery(SQLItem item, RowInterface row) => new List<string>();
        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns) => new List<string>();

        // Split into statements of about 256 KB each.
        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns,
                                            SQLOnDuplicate onDuplicate)
        {
            // Column names are quoted, but row values are joined exactly as given, with no quoting
            // or escaping.
            var columnList = string.Join(", ", columns.Select(column => Quote(column.Name)));
            var table = Quote(item.Name);
            var statements = new List<string>();
            var chunk = new List<string>();
            var chunkSize = 0;
            foreach (var tuple in values.Select(row => "(" + string.Join(", ", row) + ")"))
            {
                // Size is measured in UTF-8 bytes, so non-ASCII text counts for more than its
                // character length.
                var size = Encoding.UTF8.GetByteCount(tuple);
                // Flushes before adding a tuple that would pass the limit. The Count check makes a
                // single oversized tuple its own statement. Example: tuples of 200000 and 100000
                // bytes give two statements, and empty values give an empty list.
                if (chunkSize + size > ChunkLimit && chunk.Count > 0)
                {
                    statements.Add("INSERT INTO " + table + " (" + columnList + ") VALUES\n"
                                   + string.Join(",\n", chunk) + ";");
                    chunk.Clear();
                    chunkSize = 0;
                }
                chunk.Add(tuple);
                chunkSize += size;
            }
            if (chunk.Count > 0)
                statements.Add("INSERT INTO " + table + " (" + columnList + ") VALUES\n"
                               + string.Join(",\n", chunk) + ";");
            return statements;
        }

        public List<string> TruncateItemQuery(SQLItem item) => new List<string>();
        public List<string> InsertItemQuery(SQLItem item) => new List<string>();
        public List<string> DeleteItemQuery(SQLItem item, bool ifExist) => new List<string>();
        public List<string> RenameItemQuery(SQLItem item) => new List<string>();
        public List<string> AlterItemQuery(SQLItem item) => new List<string>();
        public List<string> AlterTableUpdateViewQuery(SQLItem item) => new List<string>();
        public List<string> AlterTableUpdateFunctionQuery(SQLItem item) => new List<string>();
        public List<string> CloneItemQuery(SQLItem item) => new List<string>();

        public List<Dictionary<string, string>> SupportedEncodings() => new List<Dictionary<string, string>>();
        /// <summary>
        /// Returns the argument without storing it, so CurrentEncoding is unaffected.
        /// </summary>
        public string ChangeEncoding(string encoding) => encoding;
        public string CurrentEncoding() => encoding;
        public bool CanKillQuery => false;
        public List<string> ProcessListQuery(List<string> databases) => new List<string>();
        public List<string> KillProcessQuery(List<RowInterface> rows) => new List<string>();
        public bool CanIgnoreForeignKeyOnDelete => false;
        public bool CanCascadeOnDelete => false;
        public bool CanRestartIdentityOnTruncate => false;
        public bool CanCascadeOnTruncate => false;
        public bool ShouldDisableForeignKeyCheck => false;
        public bool CanCreateTable => false;
        public bool CanCreateView => false;
        public bool CanCreateMaterializedView => false;
        public bool CanCreateFunction => false;
        public bool HasUserManagement => false;
        public Dictionary<string, string> VersionsSupported() => new Dictionary<string, string>();
        public List<string> DumpDatabaseOptions() => new List<string>();
        public List<string> DumpDatabaseDefaultOptions() => new List<string>();
        public List<string> RestoreDatabaseOptions() => new List<string>();
        public List<string> RestoreDatabaseDefaultOptions() => new List<string>();
        public bool SupportBackupAndRestore => false;
        public bool AllowAlterColumnPosition => false;
        public List<string> AlterTableDeleteContraint(SQLForeignKey key) => new List<string>();
        public List<string> AlterTableInsertConstraint(SQLForeignKey key) => new List<string>();
        public bool SupportSQLExportOptions => false;
        public bool SupportLimitQueryRowsReturned => true;
        public List<string> AllTableStatistics(string database, string schema) => new List<string>();
        public List<string> TableStatistic(string database, SQLItem item) => new List<string>();
        public List<string> TableOverview(string database, string schema) => new List<string>();
        public List<string> AlterTableCommentOnTableQuery(SQLItem item) => new List<string>();
        public bool AllowCommentOnTable => false;
        public bool HasTrigger => false;
        public List<string> TableTriggerQuery(SQLItem item) => new List<string>();
        public List<string> AlterTableInsertTrigger(SQLItem item, RowInterface row) => new List<string>();
        public List<string> AlterTableUpdateTrigger(SQLItem item, RowInterface row) => new List<string>();
        public bool HasCrossDatabaseForeignKey => false;

        public bool HasLazyLoadItems => false;

        /// <summary>
        /// Doubles embedded double quotes, e.g. a"b becomes "a""b".
        /// </summary>
        public static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
