using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.MySQL;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Drivers.CloudflareD1
{
    /// <summary>
    /// Implements the database, check and no-clone driver interfaces over one optional connection;
    /// items loaded here always carry an empty schema, which the primary-key lookup relies on.
    /// </summary>
    internal class CLDatabase: DatabaseInterface, CheckInterface, CloneUnsupportedInterface
    {
        // MARK: state

        private ConnectionInterface? _connection = null;

        public bool EnableFunctionSection { get; set; }
        public bool EnableSequenceSection { get; set; }

        // MARK: connection

        public string Version { get; set; } = "";
        
        /// <summary>
        /// Builds the D1 query endpoint from p.Host as the account segment and p.Db as the database
        /// segment, with p.Pass as the credential, then, if the connection reports a usable status,
        /// runs a trivial SELECT and keeps its message on the connection; the method itself returns
        /// true whatever happens.
        /// </summary>
        public bool Connect(ConnectionParams p)
        {
            _connection = new CLConnection(new CloudflareD1Client("https://api.cloudflare.com/client/v4/accounts/" + p.Host + "/d1/database/" + p.Db + "/query", p.Pass), p);
            // Version comes from a fixed string rather than a server query, so it is set before
            // any request is made.
            Version = LoadVersion();
            if (_connection is CLConnection connection)
            {
                if (connection.Status())
                {
                    var response = connection.Execute(new QueryParams("SELECT 1;"));
                    connection.Message = response.Message;
                }
            }
            return true;
        }
        
        /// <summary>
        /// Only drops the reference; nothing is sent to the server, and later calls see a null
        /// connection.
        /// </summary>
        public void Close()
        {
            _connection = null;
        }
        
        /// <summary>
        /// Reports success without contacting the server, since the HTTP client holds no open
        /// session to check.
        /// </summary>
        public bool Ping()
        {
            return true;
        }

        /// <summary>
        /// Without a connection a fixed message is returned; otherwise the connection's own error
        /// text is passed through.
        /// </summary>
        public string LastError()
        {
            if (_connection is null) { return "Can't connect to database"; }
            return _connection.ErrorString();
        }

        public ConnectionInterface? Connection()
        {
            return _connection;
        }

        /// <summary>
        /// Returns null both when there is no connection and when the existing one is busy, so
        /// callers must handle null as "try later" as well as "not connected".
        /// </summary>
        public ConnectionInterface? AvailableConnection()
        {
            if (_connection is null || _connection.IsBusy) { return null; }
            return _connection;
        }

        // MARK: attributes

        public List<string> DataTypes()
        {
            // Type names offered for new columns; "text" from DefaultDataType is among them.
            List<string> list = new List<string>(8) {"datetime", "text", "varchar", "blob", "integer", "int", "num", "bigint"};
            return list;
        }

        /// <summary>
        /// The null entries sit between groups of related operators; with them the list holds 23
        /// entries, matching the capacity passed to the constructor.
        /// </summary>
        public List<object> Operators()
        {
            return new List<object>(23) {
                "=", "<>", "<", ">", "<=", ">=", null,
                "IN", "NOT IN", null,
                "IS NULL", "IS NOT NULL", null,
                "BETWEEN", "NOT BETWEEN", null,
                "LIKE", null,
                "Contains", "Not contains", null,
                "Has prefix", "Has suffix"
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
            return SQLDriver.CloudflareD1;
        }

        public string DefaultDataType()
        {
            return "text";
        }

        /// <summary>
        /// The double quote is the SQLite identifier quote, and AddQuote wraps values with it.
        /// </summary>
        public string EscapeChar()
        {
            return "\"";
        }
        
        /// <summary>
        /// Delegates to the connection's escaping; with no connection the value comes back
        /// unchanged.
        /// </summary>
        public string Escape(string value)
        {
            if (_connection is null) { return value; }
            return _connection.Escape(value);
        }

        /// <summary>
        /// Escapes through the connection when one exists and wraps the result in double quotes;
        /// with no connection the raw value is wrapped, e.g. users becomes "users" in both cases
        /// when nothing needs escaping.
        /// </summary>
        public string AddQuote(string value)
        {
            if (_connection is null)
            {
                string quote = EscapeChar();
                return quote + value + quote;
            }
            string escaped = _connection.Escape(value);
            string quote2 = EscapeChar();
            return quote2 + escaped + quote2;
        }

        /// <summary>
        /// D1 exposes one database per endpoint, so database and schema operations return success
        /// without sending any statement.
        /// </summary>
        public SQLResponse UseDatabase(string database)
        {
            return new SQLResponse(true, "");
        }

        public SQLResponse CreateDatabase(string database, string encoding, string collation)
        {
            return new SQLResponse(true, "");;
        }

        public SQLResponse DropDatabase(string database)
        {
            return new SQLResponse(true, "");;
        }

        public SQLResponse CreateSchema(string schema)
        {
            return new SQLResponse(true, "");;
        }
        // MARK: load tables

        public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            // Lists tables and views of the connected database through the given connection and
            // turns each row into an item with an empty database and schema.
            var tables = new List<SQLItem>();
            string query = TableListingQuery(databaseName);
            var response = conn.Execute(new QueryParams(query));
            foreach (RowInterface row in response.Rows)
            {
                // Reads the table_name alias produced by TableListingQuery, falling back to a
                // plain name column and then to an empty string.
                string tableName = row.Raw("table_name") ?? row.Raw("name") ?? "";
                string database = "";
                string schema = "";
                // With the database always empty, the original name becomes a leading dot plus the
                // table name, e.g. ".users".
                string originalName = database + "." + tableName;
                string tableType = row.Raw("table_type") ?? "";
                SQLItem item;
                // sqlite_master reports "table" or "view"; "view" maps to a view item, and "table"
                // falls through to the default branch, which also yields a table item.
                switch (tableType.ToLower())
                {
                    case "view":
                        item = new SQLItem(originalName, schema, tableName, "view", this);
                        break;
                    case "base table":
                        item = new SQLItem(originalName, schema, tableName, "table", this);
                        break;
                    case "materialized view":
                        item = new SQLItem(originalName, schema, tableName, "materializedview", this);
                        break;
                    default:
                        item = new SQLItem(originalName, schema, tableName, "table", this);
                        break;
                }
                tables.Add(item);
            }
            // Sorted by item name so the list order does not depend on the server's row order.
            return tables.OrderBy(o => o.Name).ToList();
        }

        /// <summary>
        /// Wraps the tables and views in a single "Tables" section, because this driver has no
        /// function or sequence sections.
        /// </summary>
        public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            var tables = new SQLItemSection("Tables");
            tables.Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem);
            return new List<SQLItemSection>(1) { tables };
        }

        public SQLResponse LoadPrimary(SQLItem item)
        {
            if (_connection is null) { return new SQLResponse(false, "Connection is closed"); }
            var constraints = new Dictionary<string, List<string>>();
            var constraintNames = new Dictionary<string, string>();

            // The table name is selected back as a literal so each row carries table_name,
            // mirroring the shape of multi-table key queries.
            string query = "SELECT " + DatabaseUtils.AddSingleQuote(item.Name) + " as table_name, name AS column_name FROM pragma_table_info(" + DatabaseUtils.AddSingleQuote(item.Name) + ") WHERE pk >= 1 ORDER BY pk ASC;";
            var columnsRes = _connection.Execute(new QueryParams(query));
            string fullTableName = item.Schema + "." + item.Name;
            foreach (var row in columnsRes.Rows)
            {
                // table_schema and constraint_name are not selected by this query, so both fall
                // back to an empty string for every row.
                var tableSchema = row.Raw("table_schema") ?? "";
                var tableName = row.Raw("table_name") ?? "";
                var colName = row.Raw("column_name") ?? "";
                var constraintName = row.Raw("constraint_name") ?? "";


                // The grouping key is therefore "." plus the table name, e.g. ".users", which
                // matches fullTableName only because items from LoadTables have an empty schema.
                string fglTable = tableSchema + "." + tableName;
                if (!constraints.ContainsKey(fglTable))
                {
                    constraints[fglTable] = new List<string>();
                }
                constraintNames[fglTable] = constraintName;
                constraints[fglTable].Add(colName);
            }
            
            // Primary is replaced only when at least one key column was found; a table without a
            // primary key keeps its previous list.
            if (constraints.Keys.Contains(fullTableName)) { item.Primary = constraints[fullTableName]; }
            if (constraintNames.Keys.Contains(fullTableName)) { item.PrimaryConstraint = constraintNames[fullTableName]; }
            // Success is reported when the query status is 0, with the query's message passed back
            // either way.
            return new SQLResponse(columnsRes.Status == 0, columnsRes.Message);
        }

        // MARK: query

        public string TableCreationQuery(SQLItem item)
        {
            // Reads the stored CREATE statement from sqlite_master under the column name "Create
            // Table".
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

        // MARK: attributes
        private string LoadVersion()
        {
            return "Cloudflare D1";
        }

        public List<SQLDatabase> LoadDatabases()
        {
            var databases = new List<SQLDatabase>();
            return databases;
        }

        public List<string> LoadSchemas(string database, bool includeSystemSchema)
        {
            return new List<string>(1) {
                ""
            };
        }

        /// <summary>
        /// The schema argument is ignored; SQLite accepts the result aliases in WHERE, so only
        /// table and view entries are listed and indexes and triggers are left out.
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
        /// Always selects every column; the column list is not used.
        /// </summary>
        public string SelectAllQuery(SQLItem item, List<string> columns)
        {
            return "SELECT * FROM " + DatabaseUtils.AddDoubleQuote(item.Name) + ";";
        }
        
        public bool SupportPaging(SQLItem item)
        {
            return true;
        }

        /// <summary>
        /// Builds a paged SELECT: chosen columns are double-quoted (a lone "*" stays bare), the
        /// where text is appended verbatim, and ordering falls back to the primary key when orderBy
        /// is empty. defaultOrderBy 0 orders ascending, 2 disables the default order, and any other
        /// value orders descending. Example: columns id and name, primary [id], defaultOrderBy 1,
        /// limit 100, offset 200 gives SELECT "id","name" FROM "t" ORDER BY "id" DESC LIMIT 100
        /// OFFSET 200;
        /// </summary>
        public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit, string orderBy, string where, bool allowFiltering, int defaultOrderBy)
        {
            List<string> result = new List<string>(){"*"};
            if (columns != null && columns.Count > 0)
            {
                result = columns;
            }
            string fields = string.Join(",", result.Select(field => field == "*" ? field : field.DoubleQuote()));
            string query = "SELECT " + fields + " FROM " + DatabaseUtils.AddDoubleQuote(item.Name);
            if (!string.IsNullOrWhiteSpace(where))
            {
                query = query + " WHERE " + where;
            }
            if (orderBy == "")
            {
                if ((item.Primary.Count > 0) && (defaultOrderBy != 2))
                {
                    IEnumerable<string> orderColumns = item.Primary.Select(delegate (string column) {
                        return (defaultOrderBy != 0) ? (column.DoubleQuote() + " DESC") : column.DoubleQuote();
                    });
                    query = query + " ORDER BY " + string.Join(",", orderColumns);
                }
            }
            else
            {
                query = query + " ORDER BY " + orderBy;
            }
            // A negative limit means no LIMIT clause; a limit of 0 is still written and returns no
            // rows.
            if (limit >= 0)
            {
                query += string.Format(" LIMIT {0}", limit);
            }
            if (offset >= 0)
            {
                // SQLite only accepts OFFSET after a LIMIT, and LIMIT -1 means no upper bound, so
                // an offset without a limit still works, e.g. limit -1 and offset 50 give LIMIT -1
                // OFFSET 50.
                if (limit < 0)
                {
                    query += " LIMIT -1";
                }
                query +=  string.Format(" OFFSET {0}", offset);
            }
            // Every generated query ends with a semicolon, like the other builders here.
            query = $"{query};";
            return new QueryParams(query);
        }

        // MARK: Checks
        public SQLCheckSupport CheckSupport => SQLCheckSupport.ReadOnly;

        /// <summary>
        /// Check constraints are read with the shared SQLite helper, and CheckSupport marks them
        /// read-only, so the insert and delete check builders below return empty strings.
        /// </summary>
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
            return "SELECT name AS column_name, TYPE AS data_type, CASE \"notnull\" WHEN 1 THEN 'NO' ELSE 'YES' END AS is_nullable, dflt_value as column_default, name AS foreign_key FROM pragma_table_info (" + DatabaseUtils.AddSingleQuote(item.Name) + ");";
        }

        public string TableIndexQuery(SQLItem item)
        {
            // Joins every index of the table with its columns, so a multi-column index produces
            // one row per column, and turns the unique flag into 'TRUE' or 'FALSE'.
            return "SELECT il.name AS index_name, CASE il.\"unique\" WHEN 1 THEN 'TRUE' ELSE 'FALSE' END AS is_unique, ii.name AS 'column_name' FROM sqlite_master AS m, pragma_index_list (m.name) AS il, pragma_index_info (il.name) AS ii WHERE m.name = " + DatabaseUtils.AddSingleQuote(item.Name) + ";";
        }

        /// <summary>
        /// The estimate and filtering flags are ignored; an empty condition omits WHERE, e.g.
        /// condition "age &gt; 3" on users gives select count(*) from "users" WHERE age &gt; 3;
        /// </summary>
        public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering)
        {
            string whereClause = "";
            if (condition != "")
            {
                whereClause = " WHERE " + condition;
            }
            string query = $"select count(*) from {DatabaseUtils.AddDoubleQuote(item.Name)}" + whereClause + ";";
            return query;
        }

        /// <summary>
        /// The transaction builders return empty strings, so callers get no BEGIN, ROLLBACK or
        /// COMMIT text from this driver.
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
        /// Produces one UPDATE whose SET list covers only the changed columns and whose WHERE
        /// clause matches the row's original primary-key values, so a key column can itself be
        /// edited.
        /// </summary>
        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            var sqlQueries = new List<string>();
            List<ColumnInterface> primaryKeys = item.GetPrimaryKeys(row);
            List<string> assignments = new List<string>();

            foreach (var column in row.ColumnChanges(item))
            {
                // A constant such as a SQL function call is inserted verbatim, unquoted.
                var constant = row.Constant(column.Index);
                if (constant != null)
                {
                    assignments.Add($"{DatabaseUtils.AddDoubleQuote(column.Name)} = {constant}");
                }
                else
                {
                    // The edited value decides the literal: hex-flagged values become X'..' blobs,
                    // other text is escaped and single-quoted, and a null edit becomes NULL.
                    var lastRaw = row.EditedRaw(column.Index);
                    if (lastRaw != null)
                    {
                        if (row.LastIsHex(column.Index))
                        {
                            assignments.Add($"{DatabaseUtils.AddDoubleQuote(column.Name)} = {BlobLiteral(lastRaw)}");
                        }
                        else
                        {
                            var escaped = Escape(lastRaw);
                            assignments.Add($"{DatabaseUtils.AddDoubleQuote(column.Name)} = '{escaped}'");
                        }
                    }
                    else
                    {
                        assignments.Add($"{DatabaseUtils.AddDoubleQuote(column.Name)} = NULL");
                    }
                }
            }

            string sql = "UPDATE " + DatabaseUtils.AddDoubleQuote(item.Name) + " SET ";
            sql += string.Join(", ", assignments) + " WHERE ";
            var conditions = new List<string>();
            foreach (var pk in primaryKeys)
            {
                // Conditions use the unedited raw value; a null key value needs IS NULL because =
                // NULL never matches in SQL.
                var raw = row.Raw(pk.Index);
                if (raw == null)
                {
                    conditions.Add($"{DatabaseUtils.AddDoubleQuote(pk.Name)} IS NULL");
                }
                else if (row.IsHex(pk.Index))
                {
                    conditions.Add($"{DatabaseUtils.AddDoubleQuote(pk.Name)} = {BlobLiteral(raw)}");
                }
                else
                {
                    var escaped = Escape(raw);
                    conditions.Add($"{DatabaseUtils.AddDoubleQuote(pk.Name)} = '{escaped}'");
                }
            }
            sql += string.Join(" AND ", conditions) + ";";

            sqlQueries.Add(sql);
            return sqlQueries;
        }

        public List<string> UpdateUserQuery(SQLUser user)
        {
            List<string> list = new List<string>();
            return list;
        }
        
        /// <summary>
        /// Wraps a hex string as a SQLite blob literal, e.g. 0A1B becomes X'0A1B'; the text is not
        /// checked for hex digits.
        /// </summary>
        private static string BlobLiteral(string hex)
        {
            return $"X'{hex}'";
        }

        /// <summary>
        /// Deletes several rows in one statement by OR-ing one parenthesised AND group per row,
        /// e.g. two rows with id 1 and 2 give DELETE FROM "t" WHERE ("id" = '1') OR ("id" = '2');
        /// an empty row list yields no statement.
        /// </summary>
        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            if (rows.Count == 0) return new List<string>();
            var firstRow = rows[0];
            // The key columns are taken from the first row and applied to every row, so all rows
            // must come from the same table layout.
            var primaryKeys = item.GetPrimaryKeys(firstRow);
            var rowConditions = new List<string>();
            foreach(var row in rows)
            {
                var singleRowConditions = new List<string>();
                foreach(var pk in primaryKeys)
                {
                    var raw = row.Raw(pk.Index);
                    if (raw == null)
                    {
                        singleRowConditions.Add($"{DatabaseUtils.AddDoubleQuote(pk.Name)} IS NULL");
                    }
                    else if (row.IsHex(pk.Index))
                    {
                        singleRowConditions.Add($"{DatabaseUtils.AddDoubleQuote(pk.Name)} = {BlobLiteral(raw)}");
                    }
                    else
                    {
                        var escaped = Escape(raw);
                        singleRowConditions.Add($"{DatabaseUtils.AddDoubleQuote(pk.Name)} = '{escaped}'");
                    }
                }
                string rowCond = "(" + string.Join(" AND ", singleRowConditions) + ")";
                rowConditions.Add(rowCond);
            }

            var sql = "DELETE FROM " + DatabaseUtils.AddDoubleQuote(item.Name);
            sql += " WHERE " + string.Join(" OR ", rowConditions) + ";";
            return new List<string>() { sql };
        }

        /// <summary>
        /// Inserts only the columns the row has changes for.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            var columns = row.ColumnChanges(item);
            return InsertRowQuery(item, row, columns);
        }

        /// <summary>
        /// Turns one row into a list of SQL literals in column order and passes it to the batch
        /// builder as a single value line.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns)
        {
            List<string> list = new List<string>();
            foreach (ColumnInterface column in columns)
            {
                string? str = row.Constant(column.Index);
                if (str != null)
                {
                    list.Add(str);
                }
                else
                {
                    // LastRaw is the latest value of the cell; null becomes NULL.
                    string? raw = row.LastRaw(column.Index);
                    if (raw == null)
                    {
                        list.Add("NULL");
                    }
                    else
                    {
                        if (column.IsBool() || column.IsNumeric())
                        {
                            // An empty string cannot be stored as a boolean or number literal, so
                            // for those columns it becomes NULL instead of ''.
                            if (raw == "")
                            {
                                list.Add("NULL");
                                continue;
                            }
                        }
                        if (row.LastIsHex(column.Index))
                        {
                            list.Add(BlobLiteral(raw));
                        }
                        else
                        {
                            var escaped = this.Escape(raw);
                            list.Add("'" + escaped + "'");
                        }
                    }
                }
            }
            return InsertRowsQuery(item, new List<List<string>>{list}, columns, SQLOnDuplicate.ERROR);
        }

        /// <summary>
        /// Packs value lines into INSERT statements of at most about 256,000 bytes of UTF-8 value
        /// text each. Example: lines of 150,000 and 120,000 bytes give 270,000, which is over the
        /// limit, so the first line is written alone and the second starts a new statement,
        /// producing two INSERTs.
        /// </summary>
        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            var cols = columns.Select(e => DatabaseUtils.AddDoubleQuote(e.Name)).ToList();
            var valueLines = values.Select(e => $"({string.Join(", ", e)})");
            var maxBytes = 256_000;
            var currentBytes = 0;
            var queries = new List<string>();
            var currentValues = new List<string>();
            foreach (var valueLine in valueLines)
            {
                var lineBytes = Encoding.UTF8.GetByteCount(valueLine);
                // The Count check keeps a single line that exceeds the limit from producing an
                // empty INSERT; such a line is still emitted, alone in its own statement.
                if (currentBytes + lineBytes > maxBytes && currentValues.Count > 0)
                {
                    queries.Add($"INSERT INTO {DatabaseUtils.AddDoubleQuote(item.Name)} ({string.Join(", ", cols)}) VALUES\n{string.Join(",\n", currentValues)};");
                    currentValues.Clear();
                    currentBytes = 0;
                }
                currentValues.Add(valueLine);
                currentBytes += lineBytes;
            }
            // Flushes the final partial batch; an empty values list returns no queries.
            if (currentValues.Count > 0)
            {
                queries.Add($"INSERT INTO {DatabaseUtils.AddDoubleQuote(item.Name)} ({string.Join(", ", cols)}) VALUES\n{string.Join(",\n", currentValues)};");
            }
            return queries;
        }

        /// <summary>
        /// SQLite has no TRUNCATE statement, so the table is emptied with a DELETE without a WHERE
        /// clause, using the item's LastName.
        /// </summary>
        public List<string> TruncateItemQuery(SQLItem item)
        {
            var query = "DELETE FROM " + DatabaseUtils.AddDoubleQuote(item.LastName) + ";";
            return new List<string> { query };
        }

        /// <summary>
        /// Creates a view from the stored creation statement, or a table from the planned column
        /// rows. A missing statement becomes an empty string, and a trailing semicolon is added
        /// when missing so the view text always ends a statement.
        /// </summary>
        public List<string> InsertItemQuery(SQLItem item)
        {
            var query = item.LastCreationStatement?.Trim() ?? "";
            if (query.Length == 0 || query.Last() != ';') query += ";";

            if (item.Type == "view")
            {
                return new List<string> { "CREATE VIEW " + DatabaseUtils.AddDoubleQuote(item.LastName) + " AS " + query };
            }

            // Example: rows id/integer/NO and name/text/YES with default x, and primary [id], give
            // CREATE TABLE "t" ("id" integer NOT NULL,"name" text DEFAULT 'x', PRIMARY KEY
            // ("id")); plus whatever SQLCheck.ColumnClause adds for each column.
            string sql = "CREATE TABLE " + DatabaseUtils.AddDoubleQuote(item.LastName) + " (";
            foreach (RowInterface row in item.WillInsertColumns)
            {
                string? column_name = row.LastRaw("column_name");
                string? data_type = row.LastRaw("data_type");
                string? is_nullable = row.LastRaw("is_nullable");
                string? column_default = row.LastRaw("column_default");
                // Rows without a name or a type are skipped instead of producing an incomplete
                // column definition.
                if (column_name != null && data_type != null)
                {
                    sql += DatabaseUtils.AddDoubleQuote(column_name) + " " + data_type;
                    if (is_nullable == "NO")
                    {
                        sql += " NOT NULL";
                    }
                    if (column_default != null)
                    {
                        // Defaults are always written as single-quoted strings, so numeric
                        // defaults end up as text literals.
                        sql += " DEFAULT " + DatabaseUtils.AddSingleQuote(column_default);
                    }
                    sql += SQLCheck.ColumnClause(row);
                    sql += ",";
                }
            }
            // Removes the comma left after the last column before the primary key clause and the
            // closing parenthesis.
            sql = sql.TrimEnd(',');
            if (item.LastPrimary != null && item.LastPrimary.Count > 0)
            {
                string pk = DatabaseUtils.AddDoubleQuoteColumns(item.LastPrimary);
                sql += ", PRIMARY KEY (" + string.Join(", ", new string[]{pk}) + ")";
            }
            sql += ");";
            return new List<string> { sql };
        }

        /// <summary>
        /// The DROP keyword comes from the item's type string; CASCADE is appended only when the
        /// item asks for it.
        /// </summary>
        public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
        {
            string sql = "DROP " + item.GetTypeString() + " " + DatabaseUtils.AddDoubleQuote(item.Name);
            if (item.WillCascade)
            {
                sql += " CASCADE";
            }
            sql += ";";
            return new List<string> { sql };
        }

        /// <summary>
        /// Produces a rename only when a new name has been set; otherwise nothing is returned.
        /// </summary>
        public List<string> RenameItemQuery(SQLItem item)
        {
            if (item.EditedName != null)
            {
                string sql = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Name) + " RENAME TO " + DatabaseUtils.AddDoubleQuote(item.EditedName) + ";";
                return new List<string>(1) { sql };
            }
            return new List<string>();
        }

        /// <summary>
        /// Builds the primary-key change as a drop of the recorded constraint followed by an add of
        /// the edited key columns; each step is added only when its input is present.
        /// </summary>
        private List<string> UpdatePrimaryItemQuery(SQLItem item)
        {
            List<string> queries = new List<string>();
            if (item.PrimaryConstraint != null)
            {
                string dropQuery = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Name) + " DROP CONSTRAINT " + DatabaseUtils.AddDoubleQuote(item.PrimaryConstraint) + ";";
                queries.Add(dropQuery);
            }
            if (item.EditedPrimary != null && item.EditedPrimary.Count > 0)
            {
                string pk = DatabaseUtils.AddDoubleQuoteColumns(item.EditedPrimary);
                string updateQuery = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Name) + " ADD PRIMARY KEY (" + string.Join(",", new string[]{pk}) + ");";
                queries.Add(updateQuery);
            }
            return queries;
        }

        /// <summary>
        /// Collects the structure edits in a fixed order: column drops and renames, new columns, a
        /// primary-key change, index drops or rebuilds, then new indexes. Columns therefore exist
        /// or are renamed before the key and index statements that may name them.
        /// </summary>
        public List<string> AlterItemQuery(SQLItem item)
        {
            List<string> queries = new List<string>();
            // All drop column change in column browser
            foreach (RowInterface row in item.WillUpdateColumns)
            {
                // A row marked for deletion is dropped even if it was also renamed; a rename is
                // used only for rows that are kept.
                if (row.WillDelete)
                {
                    var dropQuery = AlterColumnDropColumnQuery(item, row);
                    queries.AddRange(dropQuery);
                }
                else if (row.IsModified("column_name"))
                {
                    var renameQuery = AlterColumnRenameColumnQuery(item, row);
                    queries.AddRange(renameQuery);
                }
            }
            foreach (RowInterface row in item.WillInsertColumns)
            {
                string insertQuery = AlterColumnInsertColumnQuery(item, row);
                if (!string.IsNullOrEmpty(insertQuery))
                {
                    queries.Add(insertQuery);
                }
            }
            
            List<string>? tmpPrimaryKeys = item.EditedPrimary;
            // The key statements are produced only when an edited key exists and differs from the
            // loaded one in content or order.
            if (tmpPrimaryKeys != null && !tmpPrimaryKeys.SequenceEqual(item.Primary))
            {
                List<string> updatePkQueries = UpdatePrimaryItemQuery(item);
                queries.AddRange(updatePkQueries);
            }
            // An index row whose only change is in the comment column is not rebuilt.
            List<string> list = new List<string>{"comment"};
            foreach (RowInterface row in item.WillUpdateIndices)
            {
                if (row.WillDelete)
                {
                    var indexQuery = DropIndexQuery(item, row);
                    queries.AddRange(indexQuery);
                }
                else if (row.IsModifiedExcept(list))
                {
                    List<string> indexQueries = UpdateIndexQuery(item, row);
                    queries.AddRange(indexQueries);
                }
            }
            foreach (RowInterface row in item.WillInsertIndices)
            {
                var insertQuery = InsertIndexQuery(item, row);
                queries.AddRange(insertQuery);
            }
            return queries;
        }

        /// <summary>
        /// Builds ADD COLUMN from the edited values: a missing name becomes empty and a missing
        /// type becomes "unknown", NOT NULL is added for "no" in any case, and an empty default is
        /// omitted. AfterColumn picks the position: an empty string appends FIRST and a name
        /// appends AFTER that column.
        /// </summary>
        private string AlterColumnInsertColumnQuery(SQLItem item, RowInterface row)
        {
            string name = row.EditedRaw("column_name") ?? "";
            string type = row.EditedRaw("data_type") ?? "unknown";
            string def = row.EditedRaw("column_default");
            string query = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Name) + " ADD COLUMN " + DatabaseUtils.AddDoubleQuote(name) + " " + type;
            string isNullable = row.EditedRaw("is_nullable");
            if (isNullable != null && isNullable.ToUpper() == "NO")
            {
                query += " NOT NULL";
            }
            if (def != null && def != "")
            {
                query += " DEFAULT " + DatabaseUtils.AddSingleQuote(def);
            }
            var newAfter = row.AfterColumn;
            if (newAfter != null)
            {
                if (string.IsNullOrEmpty(newAfter))
                {
                    query += " FIRST";
                }
                else
                {
                    query += " AFTER " + DatabaseUtils.AddDoubleQuote(newAfter);
                }
            }
            query += ";";
            return query;
        }

        /// <summary>
        /// Uses the original column name, so the drop targets the column as it exists on the
        /// server.
        /// </summary>
        private List<string> AlterColumnDropColumnQuery(SQLItem item, RowInterface row)
        {
            var columnName = row.Raw("column_name");
            if (columnName != null)
            {
                string query = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Name) + " DROP COLUMN " + DatabaseUtils.AddDoubleQuote(columnName) + ";";
                return new List<string>(1) { query };
            }
            return new List<string>();
        }

        /// <summary>
        /// Renames from the original name to the edited one and returns nothing when either name is
        /// missing.
        /// </summary>
        private List<string> AlterColumnRenameColumnQuery(SQLItem item, RowInterface row)
        {
            string? originalName = row.Raw("column_name");
            if (originalName != null)
            {
                string? newName = row.EditedRaw("column_name");
                if (newName != null)
                {
                    string query = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Name) + " RENAME COLUMN " + DatabaseUtils.AddDoubleQuote(originalName) + " TO " + DatabaseUtils.AddDoubleQuote(newName) + ";";
                    return new List<string>(1) { query };
                }
            }
            return new List<string>();
        }

        /// <summary>
        /// Replaces a view by dropping it and running the edited creation statement, which gets a
        /// semicolon if needed; with no edit, nothing is returned.
        /// </summary>
        public List<string> AlterTableUpdateViewQuery(SQLItem item)
        {
            if (item.EditedCreationStatement != null)
            {
                return new List<string>(2){
                    "DROP VIEW " + StringUtils.DoubleQuote(item.Name) + ";",
                    item.EditedCreationStatement!.SemicolonIfNeeded()
                };
            }
            return new List<string>();
        }

        /// <summary>
        /// Drops the routine by its upper-cased type name if it exists, then re-runs the stored
        /// creation statement as is.
        /// </summary>
        public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
        {
            var queries = new List<string>(2);
            queries.Add("DROP " + item.Type.ToUpper() + " IF EXISTS " + DatabaseUtils.AddDoubleQuote(item.Name) + ";");
            queries.Add(item.LastCreationStatement);
            return queries;
        }

        /// <summary>
        /// Uses the original index name, and returns nothing when the row has none.
        /// </summary>
        private List<string> DropIndexQuery(SQLItem item, RowInterface row)
        {
            string? origIndexName = row.Raw("index_name");
            if (origIndexName != null)
            {
                string query = "DROP INDEX " + DatabaseUtils.AddDoubleQuote(origIndexName) + ";";
                return new List<string>(1) { query };
            }
            return new List<string>();
        }

        /// <summary>
        /// Rebuilds an index as drop then create; if no create statement can be built, the old
        /// index is not dropped either.
        /// </summary>
        private List<string> UpdateIndexQuery(SQLItem item, RowInterface row)
        {
            List<string> updateQueries = InsertIndexQuery(item, row);
            if (updateQueries.Count == 0)
            {
                return new List<string>();
            }
            List<string> queries = DropIndexQuery(item, row);
            queries.AddRange(updateQueries);
            return queries;
        }

        /// <summary>
        /// Creates an index from the row's comma-separated column list; a row without is_unique
        /// produces nothing. Without a name, one is derived, e.g. table users and columns a,b give
        /// users_a_b_idx.
        /// </summary>
        private List<string> InsertIndexQuery(SQLItem item, RowInterface row)
        {
            string columns = row.LastRaw("column_name") ?? "";
            string? col_is_unique = row.LastRaw("is_unique");
            if (col_is_unique == null)
            {
                return new List<string>();
            }

            List<string> colList = columns.Split(',').ToList().Trim();
            string col_index_name = row.LastRaw("index_name") ?? "";
            if (col_index_name == null || col_index_name == "")
            {
                col_index_name = item.Name + "_" + string.Join("_", colList) + "_idx";
            }
            // Any is_unique value starting with t in any case, such as 'TRUE' from
            // TableIndexQuery, makes the index unique.
            string unique = col_is_unique.ToLower().FirstOrDefault() == 't' ? "UNIQUE INDEX" : "INDEX";
            string cols = string.Join(",", new string[]{DatabaseUtils.AddDoubleQuoteColumns(colList)});
            string query = $"CREATE {unique} {DatabaseUtils.AddDoubleQuote(col_index_name)} ON {DatabaseUtils.AddDoubleQuote(item.Name)} ({cols});";
            return new List<string>(1) { query };
        }

        // MARK: capability
        public bool HasSchema => false;
        /// <summary>
        /// Capability flags the caller reads to decide which features to offer for this database.
        /// </summary>
        public bool HasFunction => false;
        public bool HasSequences => false;
        public bool HasIndex => true;
        public bool HasTableColumn => true;
        public bool CanFilterProcessesInDatabase => false;

        /// <summary>
        /// Offers one encoding entry, an empty key labelled "Default"; the change and current
        /// encoding calls return empty strings.
        /// </summary>
        public List<Dictionary<string, string>> SupportedEncodings()
        {
            List<Dictionary<string, string>> encodings = new List<Dictionary<string, string>>(1);
            encodings.Add(new Dictionary<string, string>() { { "", "Default" } });
            return encodings;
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
        /// There is no process list or kill support, so both builders return empty lists.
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

        public List<string> CloneItemQuery(SQLItem item)
        {
            return new List<string>();
        }

        public string TableForeignKeyQuery(SQLItem item)
        {
            return "SELECT id as constraint_name,\"table\" AS parent_name,\"to\" AS parent_column,\"from\" AS child_column,on_update,on_delete FROM pragma_foreign_key_list(" + DatabaseUtils.AddSingleQuote(item.Name) + ");";
        }

        /// <summary>
        /// Replaces item.ForeignKeys with the table's foreign keys; it does nothing while there is
        /// no connection.
        /// </summary>
        public void LoadTableForeignKey(SQLItem item)
        {
            if (_connection is null) return;
            var keys = new List<SQLForeignKey>();

            string query = TableForeignKeyQuery(item);
            var foreignRows = _connection.Execute(new QueryParams(query)).Rows;

            var splitColumns = new List<string> { "parent_column", "child_column", };
            var distinctColumns = new List<string> { "constraint_name", };

            // Rows are passed through the shared helper with the column lists split out and
            // constraint_name as the distinct key, because the split below expects parent_column
            // and child_column as comma-separated lists.
            var mergedRows = DatabaseHelper.PreprocesRows(foreignRows, splitColumns, distinctColumns);

            foreach (RowInterface row in mergedRows)
            {
                // Rows missing the parent table or either column list are skipped.
                if (row.Raw("parent_name") != null && row.Raw("parent_column") != null && row.Raw("child_column") != null)
                {
                    string tableName = DatabaseUtils.RemoveQuoteAndEscape(row.Raw("parent_name") ?? "");
                    List<string> parentColumns = row.Raw("parent_column")?.Split(',').ToList() ?? [];
                    List<string> childColumns = row.Raw("child_column")?.Split(',').ToList() ?? [];
                    string constraintName = row.Raw("constraint_name") ?? "";
                    string onUpdate = row.Raw("on_update") ?? "";
                    string onDelete = row.Raw("on_delete") ?? "";
                    // Both ends of the key get the item's schema, which is empty for this driver,
                    // and the update and delete actions are upper-cased.
                    var foreignKey = new SQLForeignKey(constraintName, item.Schema, tableName, parentColumns, item.Schema, item.Name, childColumns, onUpdate.ToUpper(), onDelete.ToUpper());
                    keys.Add(foreignKey);
                }
            }
            item.ForeignKeys = keys;
        }

        /// <summary>
        /// Caches the rows from TableStructureQuery on the item; an empty or failed result leaves
        /// any earlier cache in place.
        /// </summary>
        public void LoadTableStructure(SQLItem item)
        {
            if (_connection is null) return;
            string query = TableStructureQuery(item);
            var response = _connection.Execute(new QueryParams(query));
            if (response.Rows is { Count: > 0 })
            {
                item.CachedStructure = response.Rows;
            }
        }

        /// <summary>
        /// Further capability flags for delete and truncate behaviour, object creation and user
        /// management.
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
        /// With no versions, dump or restore options, backup and restore stay off through
        /// SupportBackupAndRestore.
        /// </summary>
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
        /// <summary>
        /// Foreign key constraint changes produce no statements.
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
        /// Statistics and overview queries are not provided, so each returns an empty list.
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
        /// Loads the primary key, foreign keys and column structure in that order, then marks the
        /// item loaded even if any of those steps returned early or failed.
        /// </summary>
        public void LoadItemMetaData(SQLItem item)
        {
            this.LoadPrimary(item);
            this.LoadTableForeignKey(item);
            this.LoadTableStructure(item);
            item.MetaLoaded = true;
        }
        /// <summary>
        /// Triggers are not supported, so the trigger builders return empty lists.
        /// </summary>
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
        /// <summary>
        /// Foreign keys never cross databases, and items are loaded whole rather than lazily.
        /// </summary>
        public bool HasCrossDatabaseForeignKey => false;
        public bool HasLazyLoadItems => false;
    }
}
