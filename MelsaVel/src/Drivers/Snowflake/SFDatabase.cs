/*
 * Implements the Snowflake driver behind the shared database interface. It opens one Snowflake
 * connection from the connection parameters and runs catalog commands (SHOW, DESC) to list
 * databases, schemas, tables and views and to find primary keys. It also builds SQL text for
 * browsing and editing rows. Connect must run first: it stores the single connection that Ping,
 * UseDatabase, CreateDatabase, DropDatabase, LoadPrimary, LoadVersion, LoadDatabases and
 * LoadSchemas reach through AvailableConnection. LoadTables and LoadItems instead use the
 * connection passed to them. Statement builders such as SelectQuery, InsertRowQuery,
 * UpdateRowQuery and DeleteRowQuery only return strings for a caller to execute; the primary key
 * columns LoadPrimary stores on an item drive the default ordering in SelectQuery.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Drivers.SQL.Base;
using System.Linq;
using MelsaVel.Source.Models;
using MelsaVel.Source.Utils;
using System.IO.Packaging;
using System.Text.Json;
using System.Data.Common;

namespace MelsaVel.Source.Drivers.Snowflake
{
    /// <summary>
    /// The only state is the connection, the Version string and the two section flags, so the
    /// statement builders depend only on their arguments.
    /// </summary>
    class SFDatabase : DatabaseInterface
    {
        /// <summary>
        /// The one connection this driver holds. Connect sets it before opening, so it is kept even
        /// when opening fails. Close clears it, and AvailableConnection hands it out only while it
        /// is not busy.
        /// </summary>
        private ConnectionInterface? _connection;
        public bool EnableFunctionSection { get; set; }
        public bool EnableSequenceSection { get; set; }
        /// <summary>
        /// Account comes from the part of Host before the first dot. For Host "ab12345.eu-west-1"
        /// the string gets ACCOUNT=ab12345 and HOST=ab12345.eu-west-1.snowflakecomputing.com. A
        /// Host with no dot sets only ACCOUNT and leaves the host to the client library. Returns
        /// false when Open throws, after recording a readable message on the connection.
        /// </summary>
        public bool Connect(ConnectionParams p)
        {
            string[] hostParts = p.Host.Split('.');
            // User and password go through ConnPair, so each is encoded as a single key/value pair
            // even if it contains characters such as ';' or '='.
            string connectionString = $"ACCOUNT={hostParts[0]};{ConnPair("USER", p.User)};{ConnPair("PASSWORD", p.Pass)};MINPOOLSIZE=0";

            if (hostParts.Length > 1)
            {
                connectionString += $";HOST={p.Host}.snowflakecomputing.com";
            }
                    

            // Role, warehouse and authenticator are appended only when non-blank; omitted keys
            // fall back to the client library's defaults.
            if (!string.IsNullOrWhiteSpace(p.DbUserRole))
            {
                connectionString += $";{ConnPair("ROLE", p.DbUserRole)}";
            }

            if (!string.IsNullOrWhiteSpace(p.Warehouse))
            {
                connectionString += $";{ConnPair("WAREHOUSE", p.Warehouse)}";
            }

            if (!string.IsNullOrWhiteSpace(p.Authenticator))
            {
                connectionString += $";{ConnPair("AUTHENTICATOR", p.Authenticator)}";
            }
            
            var sqlConn = new global::Snowflake.Data.Client.SnowflakeDbConnection();
            sqlConn.ConnectionString = connectionString;
            var conn = new SFConnection()
            {
                Pt = sqlConn
            };

            // Assigned before Open so that a failed attempt still leaves this connection, with its
            // ErrorMessage, as the one LastError asks.
            _connection = conn;
            try
            {
                sqlConn.Open();
            }
            catch (Exception e)
            {
                conn.ErrorMessage = GetConnectionErrorMessage(e);
                return false;
            }
            // LoadVersion reaches the connection through AvailableConnection, so it depends on
            // _connection having been assigned above.
            var state = sqlConn.IsOpen();
            if (state)
            {
                Version = LoadVersion();
            }
            return state;
        }

        /// <summary>
        /// DbConnectionStringBuilder.AppendKeyValuePair quotes the value when needed, keeping a
        /// value with separators from leaking into other keys.
        /// </summary>
        private static string ConnPair(string key, string value)
        {
            var sb = new StringBuilder();
            DbConnectionStringBuilder.AppendKeyValuePair(sb, key, value);
            return sb.ToString();
        }
        /// <summary>
        /// Walks the exception chain for at most 100 levels and keeps the last non-blank message
        /// seen, so the innermost readable cause wins. For example, an outer "Error opening
        /// connection" wrapping "Incorrect username or password" returns the inner text. A null
        /// exception gives "Connection failed".
        /// </summary>
        private static string GetConnectionErrorMessage(Exception e)
        {
            if (e == null)
            {
                return "Connection failed";
            }

            Exception? current = e;
            string? bestMessage = null;

            for (int depth = 0; current != null && depth < 100; depth++)
            {
                if (!string.IsNullOrWhiteSpace(current.Message))
                {
                    bestMessage = current.Message;
                }

                Exception? next = null;
                // For an AggregateException only the first inner exception is followed; the others
                // are not examined.
                if (current is AggregateException aggregate && aggregate.InnerExceptions?.Count > 0)
                {
                    next = aggregate.InnerExceptions[0];
                }
                else
                {
                    next = current.InnerException;
                }

                // Stops when the chain ends or an exception points to itself, which would
                // otherwise loop until the depth cap.
                if (next == null || ReferenceEquals(next, current))
                {
                    break;
                }

                current = next;
            }

            if (bestMessage != null && !string.IsNullOrWhiteSpace(bestMessage))
            {
                return bestMessage;
            }

            // Reached only when no level had a non-blank message; it falls back to the top message
            // or a fixed text.
            return string.IsNullOrWhiteSpace(e.Message) ? "Connection failed" : e.Message;
        }
        /// <summary>
        /// Disposes the client connection and drops the reference, after which AvailableConnection
        /// returns null and LastError returns its fixed text.
        /// </summary>
        public void Close()
        {
            if (_connection is SFConnection sfPtConn)
            {
                sfPtConn.Pt?.Dispose();
            }
            _connection = null;
        }
        /// <summary>
        /// True only when a connection is free and "SELECT 1;" comes back with Status 0. A busy,
        /// closed or failing connection gives false.
        /// </summary>
        public bool Ping()
        {
            var conn = AvailableConnection();
            if (conn != null)
            {
                var r = conn.Execute(new QueryParams(
                    "SELECT 1;",
                    QueryType.Data
                    ));
                if (r != null)
                {
                    return r.Status == 0; // success
                }
            }
            return false;
        }
        public ConnectionInterface? Connection()
        {
            return _connection;
        }
        /// <summary>
        /// Returns null both when no connection exists and when the existing one is busy, so
        /// callers cannot tell the two apart.
        /// </summary>
        public ConnectionInterface? AvailableConnection()
        {
            if (_connection != null && !_connection.IsBusy)
            {
                return _connection;
            }
            return null;
        }
        public string AddQuote(string value)
        {
            return DatabaseUtils.AddDoubleQuote(value);
        }
        /// <summary>
        /// Emits a single CREATE OR REPLACE VIEW with the edited body, so the view is swapped
        /// without a separate DROP. The name is built by NameForQuery.
        /// </summary>
        public List<string> AlterTableUpdateViewQuery(SQLItem item)
        {
            return new List<string>()
            {
                "CREATE OR REPLACE VIEW " + NameForQuery(item) + " AS " + item.EditedCreationStatement
            };
        }
        public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
        {
            return new List<string>();
        }
        public List<string> AlterItemQuery(SQLItem item)
        {
            return new List<string>();
        }
        public string BeginTransaction()
        {
            return "BEGIN;";
        }
        public string CommitTransaction()
        {
            return "COMMIT;";
        }
        public string CountRowsQuery(
            SQLItem item,
            bool estimate,
            string condition,
            bool allowFiltering
        )
        {
            return ";";
        }
        /// <summary>
        /// A busy connection gets the same "Connection is closed" response as a missing one,
        /// because AvailableConnection returns null in both cases.
        /// </summary>
        public SQLResponse UseDatabase(string database)
        {
            var conn = AvailableConnection();
            if (conn != null)
            {
                var res = conn.Execute(new QueryParams(
                    "USE " + DatabaseUtils.AddDoubleQuote(database) + ";",
                    QueryType.Data
                ));
                return new SQLResponse(
                    res.Status == 0,
                    res.Message
                );
            }
            return new SQLResponse(
                false,
                "Connection is closed"
            );
        }
        /// <summary>
        /// Success mirrors the execution status: Status 0 maps to true, anything else to false with
        /// the result's message.
        /// </summary>
        public SQLResponse CreateDatabase(string database, string encoding, string collation)
        {
            var conn = AvailableConnection();
            if (conn != null)
            {
                var res = conn.Execute(new QueryParams(
                    "CREATE DATABASE " + DatabaseUtils.AddDoubleQuote(database) + ";",
                    QueryType.Data
                ));
                return new SQLResponse(
                    res.Status == 0,
                    res.Message
                );
            }
            return new SQLResponse(
                false,
                "Connection is closed"
            );
        }
        public SQLResponse DropDatabase(string database)
        {
            var conn = AvailableConnection();
            if (conn != null)
            {
                var res = conn.Execute(new QueryParams(
                    "DROP DATABASE " + DatabaseUtils.AddDoubleQuote(database) + ";",
                    QueryType.Data
                ));
                return new SQLResponse(
                    res.Status == 0,
                    res.Message
                );
            }
            return new SQLResponse(
                false,
                "Connection is closed"
            );
        }
        /// <summary>
        /// Reports success without running any statement.
        /// </summary>
        public SQLResponse CreateSchema(string schema)
        {
            return new SQLResponse(true, "");
        }
        /// <summary>
        /// Runs two SHOW commands on the given connection, tables first and then views, and appends
        /// both to one list. Each row is read by column name ("name", "schema_name"). The item's
        /// full name is schema + "." + name; a missing column value becomes an empty string, so
        /// such an item would be named ".".
        /// </summary>
        public List<SQLItem> LoadTables(
            ConnectionInterface conn,
            string databaseName,
            string schemaName,
            bool lazyLoadItem
        )
        {
            List<SQLItem> ls = new List<SQLItem>();
            string tableListingQuery = TableListingQuery(databaseName, schemaName, lazyLoadItem);
            foreach (var r in conn.Execute(new QueryParams(
                tableListingQuery,
                QueryType.Data
            )).Rows)
            {
                var tableName = r.Raw("name") ?? "";
                var schema = r.Raw("schema_name") ?? "";
                var name = schema + "." + tableName;
                var type = "table";
                var item = new SQLItem(
                    name,
                    schema,
                    tableName,
                    type,
                    this
                );
                ls.Add(item);
            }

            string viewListingQuery = ViewListingQuery(databaseName, schemaName, lazyLoadItem);
            foreach (var r in conn.Execute(new QueryParams(
                viewListingQuery,
                QueryType.Data
            )).Rows)
            {
                var name = r.Raw("name") ?? "";
                var schema = r.Raw("schema_name") ?? "";
                // Only the exact string "true" marks a materialized view; any other value,
                // including null, yields "view".
                var type = r.Raw("is_materialized") == "true" ? "materializedview" : "view";
                var item = new SQLItem(
                    schema + "." + name,
                    schema,
                    name,
                    type,
                    this
                );
                ls.Add(item);
            }

            return ls;
        }
        /// <summary>
        /// Returns a single section titled "Tables" whose members include the views found by
        /// LoadTables as well.
        /// </summary>
        public List<SQLItemSection> LoadItems(
            ConnectionInterface conn,
            string databaseName,
            string schemaName,
            bool lazyLoadItem
        )
        {
            SQLItemSection tableSection = new SQLItemSection("Tables");
            tableSection.Members = LoadTables(
                conn,
                databaseName,
                schemaName,
                lazyLoadItem
            );
            return new List<SQLItemSection>()
            {
                tableSection
            };
        }
        /// <summary>
        /// Reads DESC TABLE output and keeps rows whose "primary key" column is exactly "Y". Their
        /// column names become item.Primary, in the order DESC returns them. If no row is marked,
        /// item.Primary and item.PrimaryConstraint are left as they were. The returned status
        /// reflects the DESC query only.
        /// </summary>
        public SQLResponse LoadPrimary(SQLItem item)
        {
            var conn = AvailableConnection();
            if (conn != null)
            {
                Dictionary<string, List<string>> publicPrimaries = new Dictionary<string, List<string>>();
                Dictionary<string, string> publicConstraints = new Dictionary<string, string>();
                var res = conn.Execute(new QueryParams(
                    "DESC TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + ";",
                    QueryType.Data
                ));
                List<RowInterface> pks = new List<RowInterface>();
                // Both dictionaries are keyed only by this one schema.name string, so each holds
                // at most one entry.
                string loadedName = item.Schema + "." + item.Name;
                foreach (var row in res.Rows)
                {
                    if (row.Raw("primary key") == "Y")
                    {
                        pks.Add(row);
                    }
                }
                foreach (var row in pks)
                {
                    var colName = row.Raw("name") ?? "";

                    if (!publicPrimaries.ContainsKey(loadedName))
                    {
                        publicPrimaries[loadedName] = new List<string>();
                    }
                    // No constraint name is read from DESC output; an empty string records only
                    // that a primary key exists.
                    publicConstraints[loadedName] = "";
                    publicPrimaries[loadedName].Add(colName);
                }
                if (publicPrimaries.Keys.Contains(loadedName))
                {
                    item.Primary = publicPrimaries[loadedName];
                }
                if (publicConstraints.Keys.Contains(loadedName))
                {
                    item.PrimaryConstraint = publicConstraints[loadedName];
                }

                return new SQLResponse(
                    res.Status == 0,
                    res.Message
                );
            }
            return new SQLResponse(
                false,
                "Connection is closed"
            );
        }
        public List<string> DataTypes()
        {
            return new List<string>();
        }
        /// <summary>
        /// The null entries sit between groups of related operators: comparisons, IN lists, null
        /// checks, ranges, containment and prefix/suffix matching.
        /// </summary>
        public List<object> Operators()
        {
            return [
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
                    ];
        }
        public string DefaultDataType()
        {
            return "";
        }
        public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
        {
            return new List<string>();
        }
        /// <summary>
        /// Builds one DELETE that matches every given row by its primary key values. Each row
        /// becomes a parenthesized AND of key predicates, and the rows are joined with OR. For keys
        /// id and region and two rows it yields WHERE (id = '1' AND region = 'eu') OR (id = '2' AND
        /// region = 'us'), with names passed through AddDoubleQuote. An empty row list yields no
        /// statements.
        /// </summary>
        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            if (rows.Count == 0)
            {
                return new List<string>();
            }

            var row = rows[0];
            // The key columns come from the first row only and are reused for every row, so all
            // rows are expected to share one column layout.
            List<ColumnInterface> pathDatas = item.GetPrimaryKeys(row);
            List<string> wheres = new List<string>();
            foreach (var k in rows)
            {
                List<string> rowWheres = new List<string>();
                foreach (var p in pathDatas)
                {
                    // Values are compared as escaped string literals; a null value becomes IS
                    // NULL, since "= NULL" would match nothing.
                    var colVal = k.Raw(p.Index);
                    if (colVal == null)
                    {
                        rowWheres.Add(DatabaseUtils.AddDoubleQuote(p.Name) + " IS NULL");
                    }
                    else
                    {
                        string escapeV = Escape(colVal);
                        rowWheres.Add(DatabaseUtils.AddDoubleQuote(p.Name) + " = '" + escapeV + "'");
                    }
                }
                string wv = "(" + string.Join(" AND ", rowWheres) + ")";
                wheres.Add(wv);
            }
            string q = "DELETE FROM " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name);
            q += " WHERE " + string.Join(" OR ", wheres) + ";";

            return new List<string>()
            {
                q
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
            return SQLDriver.Snowflake;
        }
        /// <summary>
        /// Doubles backslashes and single quotes so a value can sit inside a '...' literal. For
        /// example, a'b\c becomes a''b\\c.
        /// </summary>
        public string Escape(string value)
        {
            var escapedValue = value.Replace("\\", "\\\\").Replace("'", "''");
            return escapedValue;
        }
        public string EscapeChar()
        {
            return "\"";
        }
        public List<string> InsertItemQuery(SQLItem item)
        {
            return new List<string>()
            {
            };
        }
        /// <summary>
        /// Inserts only the columns reported by row.ColumnChanges for this item.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            List<ColumnInterface> columns = row.ColumnChanges(item);
            return InsertRowQuery(item, row, columns);
        }
        /// <summary>
        /// Turns one row into a value list and delegates to InsertRowsQuery. A constant expression
        /// is inserted verbatim, without quotes. A null value becomes NULL, and anything else
        /// becomes an escaped quoted literal.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns)
        {
            List<string> values = new List<string>();

            foreach (var c in columns)
            {
                // constant expression
                var cv = row.Constant(c.Index);
                if (cv != null)
                {
                    values.Add(cv);
                    continue;
                }
                var val = row.LastRaw(c.Index);
                if (val == null)
                {
                    values.Add("NULL");
                }
                else
                {
                    // An empty string in a boolean or numeric column is sent as NULL rather than
                    // as the literal '', which such a column would have to convert.
                    bool isnull = c.IsBool() || c.IsNumeric();
                    if (isnull && val == "")
                    {
                        values.Add("NULL");
                        continue;
                    }
                    string escapeV = Escape(val);
                    values.Add("'" + escapeV + "'");
                }
            }
            return InsertRowsQuery(item, new List<List<string>>() { values }, columns, SQLOnDuplicate.ERROR);
        }
        /// <summary>
        /// Splits the value groups into several INSERT statements so that no statement's VALUES
        /// part exceeds 256000 UTF-8 bytes. For groups of 100000 bytes each, the first two share a
        /// statement (200000). The third would reach 300000, so the first statement is flushed and
        /// the third starts a new one. Only the groups are counted, not the INSERT prefix or the
        /// separating commas. An empty values list returns no statements.
        /// </summary>
        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            List<string> keys = columns.Select(e => DatabaseUtils.AddDoubleQuote(e.Name)).ToList();
            var vgs = values.Select(e => "(" + string.Join(",", e) + ")");
            int byteCount = 0;
            List<string> commands = new List<string>();
            List<string> valueGroups = new List<string>();
            foreach (var vg in vgs)
            {
                var count = Encoding.UTF8.GetByteCount(vg);
                // The Count > 0 check means a single group larger than the limit is never held
                // back; it still gets a statement of its own.
                if (byteCount + count > 256000 && valueGroups.Count > 0)
                {
                    commands.Add("INSERT INTO " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " (" + string.Join(",", keys) + ") VALUES " + string.Join(",", valueGroups) + ";");
                    valueGroups.Clear();
                    byteCount = 0;
                }
                valueGroups.Add(vg);
                byteCount += count;
            }

            // Flushes the last partial batch, which the loop never emits.
            if (valueGroups.Count > 0)
            {
                commands.Add("INSERT INTO " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " (" + string.Join(",", keys) + ") VALUES " + string.Join(",", valueGroups) + ";");
            }
            return commands;
        }
        /// <summary>
        /// The table is named by Schema and LastName.
        /// </summary>
        public List<string> TruncateItemQuery(SQLItem item)
        {
            string query =
                "TRUNCATE TABLE ";
            query +=
                DatabaseUtils.AddDoubleQuote(item.Schema) +
                "." +
                DatabaseUtils.AddDoubleQuote(item.LastName) +
                ";";
            return new List<string>()
            {
                query
            };
        }
        /// <summary>
        /// Without a connection the message is fixed; otherwise it comes from the connection,
        /// including one kept after a failed Connect.
        /// </summary>
        public string LastError()
        {
            if (_connection == null)
            {
                return "Can't connect to database";
            }
            return _connection.ErrorString();
        }
        public List<string> RenameItemQuery(SQLItem item)
        {
            return new List<string>();
        }
        public string RollBackTransaction()
        {
            return "ROLLBACK;";
        }
        /// <summary>
        /// Called from Connect once the connection is open. It uses the first column of
        /// CURRENT_VERSION() only when exactly one row returns; otherwise, or with no free
        /// connection, it gives just "Snowflake". ServerInfo returns the stored result.
        /// </summary>
        string LoadVersion()
        {
            var conn = AvailableConnection();
            if (conn != null)
            {
                var res = conn.Execute(new QueryParams(
                    "SELECT CURRENT_VERSION();",
                    QueryType.Data
                ));
                if (res.Rows.Count == 1)
                {

                    var val = res.Rows[0]?.Raw(0) ?? "";
                    return "Snowflake " + val;
                }
            }
            return "Snowflake";
        }
        /// <summary>
        /// Lists databases from the "name" column of SHOW DATABASES, skipping rows where that
        /// column is missing. A busy or closed connection gives an empty list.
        /// </summary>
        public List<SQLDatabase> LoadDatabases()
        {
            var query = "show databases;";
            var ls = new List<SQLDatabase>();
            var conn = AvailableConnection();
            if (conn != null)
            {
                var res = conn.Execute(new QueryParams(
                    query,
                    QueryType.Data
                ));
                foreach (var r in res.Rows)
                {
                    var name = r.Raw("name");
                    if (name != null)
                    {
                        var db = new SQLDatabase(name); ;
                        ls.Add(db);
                    }
                }
            }

            return ls;
        }
        /// <summary>
        /// Collects the "name" column of SHOW SCHEMAS and sorts the names. A busy or closed
        /// connection gives an empty list.
        /// </summary>
        public List<string> LoadSchemas(string database, bool includeSystemSchema)
        {
            List<string> sch = new List<string>();
            var conn = AvailableConnection();
            if (conn != null)
            {
                var q = new QueryParams(
                    "show schemas;",
                    QueryType.Data
                );
                var res = conn.Execute(q);
                foreach (var r in res.Rows)
                {
                    var s = r.Raw("name");
                    if (s != null)
                    {
                        sch.Add(s);
                    }
                }
                sch.Sort();
            }
            return sch;
        }
        public string SelectAllQuery(SQLItem item, List<string> columns)
        {
            return ";";
        }
        public bool SupportPaging(SQLItem item)
        {
            return true;
        }
        /// <summary>
        /// Builds a paged SELECT. Requested columns are quoted, but "*" stays bare. The where and
        /// orderBy texts are appended as given. With an empty orderBy and known primary keys,
        /// defaultOrderBy 0 sorts the keys ascending, 2 adds no ordering, and any other value sorts
        /// them descending. For primary [id], defaultOrderBy 1, limit 50 and offset 100, the query
        /// ends ORDER BY id DESC LIMIT 50 OFFSET 100; with id passed through
        /// StringUtils.DoubleQuote.
        /// </summary>
        public QueryParams SelectQuery(
            SQLItem item,
            List<string> columns,
            int offset,
            int limit,
            string orderBy,
            string where,
            bool allowFiltering,
            int defaultOrderBy
        )
        {
            List<string> fields = new List<string>
            {
                "*"
            };
            // A null or empty column list means all columns.
            if (columns != null && columns.Count > 0)
            {
                fields = columns;
            }
            string cols = string.Join(
                ",",
                fields.Select(
                    field => field == "*" ? field : StringUtils.DoubleQuote(field)
                )
            );
            string query =
                "SELECT " +
                cols +
                " FROM " +
                DatabaseUtils.AddDoubleQuote(item.Schema) +
                "." +
                DatabaseUtils.AddDoubleQuote(item.Name);
            // The filter is raw SQL from the caller; no escaping is applied here.
            if (!string.IsNullOrWhiteSpace(where))
            {
                query += " WHERE " + where;
            }

            if (orderBy == "")
            {
                // item.Primary is filled by LoadPrimary, so the default ordering appears only
                // after metadata has been loaded.
                if (item.Primary.Count > 0 && defaultOrderBy != 2)
                {
                    var fs = item.Primary.Select(
                        column =>
                        {
                            return defaultOrderBy == 0
                            ? StringUtils.DoubleQuote(column)
                            : StringUtils.DoubleQuote(column) + " DESC";
                        }
                    );
                    string vb = string.Join(",", fs);
                    query +=
                        " ORDER BY " +
                        vb;
                }
            }
            else
            {
                query += " ORDER BY " + orderBy;
            }

            // A negative limit or offset drops that clause, so passing -1 for both returns the
            // unpaged query.
            if (limit >= 0)
            {
                query += string.Format(" LIMIT {0}", limit);
            }

            if (offset >= 0)
            {
                query += string.Format(" OFFSET {0}", offset);
            }

            query += ";";

            return new QueryParams(
                query,
                QueryType.Data
            );
        }
        /// <summary>
        /// GET_DDL takes the item type and the name as string literals, so the double-quoted name
        /// is escaped with Escape.
        /// </summary>
        public string TableCreationQuery(SQLItem item)
        {
            return
            "SELECT GET_DDL('" + item.Type + "', '" + Escape(NameForQuery(item)) + "');";
        }
        public List<string> TableCreationStatement(
            SQLItem item,
            QueryResultInterface res,
            bool dumpCompatible,
            bool includeSequencesAndDefineTypes = true
        )
        {
            return new List<string>();
        }
        public (List<string>, List<string>) TableSequenceAndDefineTypeStatements(
            SQLItem item,
            QueryResultInterface res
        )
        {
            return (sequences: new List<string>(), defineTypes: new List<string>());
        }
        public string TableInfoQuery(SQLItem item)
        {
            return "";

        }
        /// Database Dump
        public string DumpDatabaseHeader()
        {
            return "";

        }
        public string DumpDatabaseFooter()
        {
            return "";

        }
        public List<string> RestoreDatabaseCommand(
            ConnectionParams p,
            string user,
            string password,
            string host,
            string port,
            bool useSocket,
            string socket,
            string database,
            List<string> options,
            string filePath,
            string version,
            bool gzip
        )
        {
            return new List<string>();
        }
        public List<string> BackupDatabaseCommand(
            ConnectionParams p,
            string user,
            string password,
            string host,
            string port,
            bool useSocket,
            string socket,
            string database,
            List<string> options,
            string filePath,
            string version,
            bool gzip
        )
        {
            return new List<string>();
        }

        public string TableIndexQuery(SQLItem item)
        {
            return ";";
        }

        /// <summary>
        /// With lazyLoadItem the listing is limited to one schema; otherwise it covers the whole
        /// database. ViewListingQuery below follows the same rule.
        /// </summary>
        string TableListingQuery(string database, string schema, bool lazyLoadItem)
        {
            if (lazyLoadItem)
            {
                return $"SHOW TABLES IN SCHEMA {DatabaseUtils.AddDoubleQuote(schema)};";
            }
            return $"SHOW TABLES IN DATABASE {DatabaseUtils.AddDoubleQuote(database)};";
        }
        string ViewListingQuery(string database, string schema, bool lazyLoadItem)
        {
            if (lazyLoadItem)
            {
                return $"SHOW VIEWS IN SCHEMA {DatabaseUtils.AddDoubleQuote(schema)};";
            }
            return $"SHOW VIEWS IN DATABASE {DatabaseUtils.AddDoubleQuote(database)};";
        }
        /// <summary>
        /// The same DESC TABLE statement that LoadPrimary runs to find primary key columns.
        /// </summary>
        public string TableStructureQuery(SQLItem item)
        {
            return
            "DESC TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + ";";
        }
        /// <summary>
        /// Builds one UPDATE. The SET list covers the changed columns: a constant is written
        /// verbatim, a null edited value becomes NULL, and any other value becomes an escaped
        /// literal. The WHERE clause matches primary key columns using Raw, while SET uses
        /// EditedRaw, so an edited key column is still located by its Raw value.
        /// </summary>
        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            List<string> q = new List<string>();
            List<ColumnInterface> pathDatas = item.GetPrimaryKeys(row);
            List<string> updatedValues = new List<string>();
            foreach (ColumnInterface col in row.ColumnChanges(item))
            {
                var constant = row.Constant(col.Index);
                if (constant != null)
                {
                    updatedValues.Add(DatabaseUtils.AddDoubleQuote(col.Name) + " = " + constant);
                    continue;
                }
                var newVal = row.EditedRaw(col.Index);
                if (newVal != null)
                {
                    string escapeV = Escape(newVal);
                    updatedValues.Add(DatabaseUtils.AddDoubleQuote(col.Name) + " = '" + escapeV + "'");
                }
                else
                {
                    updatedValues.Add(DatabaseUtils.AddDoubleQuote(col.Name) + " = NULL");
                }

            }
            string query = "UPDATE " +
                    DatabaseUtils.AddDoubleQuote(item.Schema) +
                    "." +
                    DatabaseUtils.AddDoubleQuote(item.Name);
            query += " SET ";
            query += string.Join(", ", updatedValues);
            query += " WHERE ";
            var wheres = new List<string>();
            // Key predicates are joined with AND. A null key value uses IS NULL, as in
            // DeleteRowQuery.
            foreach (ColumnInterface p in pathDatas)
            {
                var colVal = row.Raw(p.Index);
                if (colVal == null)
                {
                    wheres.Add(DatabaseUtils.AddDoubleQuote(p.Name) + " IS NULL");
                }
                else
                {
                    string escapeV = Escape(colVal);
                    wheres.Add(DatabaseUtils.AddDoubleQuote(p.Name) + " = '" + escapeV + "'");
                }
            }
            query += string.Join(" AND ", wheres);

            query += ";";
            q.Add(query);
            return q;
        }
        public List<string> UpdateUserQuery(SQLUser user)
        {
            return new List<string>();
        }
        /// <summary>
        /// The fixed flags from here on report which features this driver offers; for example,
        /// schemas and table creation are reported, but indexes, triggers, sequences and backup are
        /// not.
        /// </summary>
        public bool HasSchema
        {
            get
            {
                return true;
            }
        }
        public bool HasFunction
        {
            get
            {
                return false;
            }
        }
        public bool HasSequences
        {
            get
            {
                return false;
            }
        }
        public bool HasIndex
        {
            get
            {
                return false;
            }
        }
        public bool HasTableColumn
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Set by Connect through LoadVersion and returned by ServerInfo; empty until a connection
        /// succeeds.
        /// </summary>
        public string Version { get; set; } = "";
        public bool CanFilterProcessesInDatabase
        {
            get
            {
                return false;
            }
        }
        public List<Dictionary<string, string>> SupportedEncodings()
        {
            return new List<Dictionary<string, string>>();
        }
        public string ChangeEncoding(string encoding)
        {
            return "";
        }
        public string CurrentEncoding()
        {
            return "";
        }
        public bool CanKillQuery
        {
            get
            {
                return false;
            }
        }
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
        public void LoadTableForeignKey(SQLItem item)
        {
        }
        public bool CanIgnoreForeignKeyOnDelete
        {
            get
            {
                return false;
            }
        }
        public bool CanCascadeOnDelete
        {
            get
            {
                return false;
            }
        }
        public bool CanRestartIdentityOnTruncate
        {
            get
            {
                return false;
            }
        }
        public bool CanCascadeOnTruncate
        {
            get
            {
                return false;
            }
        }
        public bool ShouldDisableForeignKeyCheck
        {
            get
            {
                return false;
            }
        }
        public bool CanCreateTable
        {
            get
            {
                return true;
            }
        }
        public bool CanCreateView
        {
            get
            {
                return true;
            }
        }
        public bool CanCreateMaterializedView
        {
            get
            {
                return false;
            }
        }
        public bool CanCreateFunction
        {
            get
            {
                return true;
            }
        }
        public bool HasUserManagement
        {
            get
            {
                return false;
            }
        }
        public Dictionary<string, string> VersionsSupported()
        {
            return new();
        }
        public List<string> DumpDatabaseOptions()
        {
            return [];
        }
        public List<string> DumpDatabaseDefaultOptions()
        {
            return [];
        }
        public List<string> RestoreDatabaseOptions()
        {
            return [];
        }
        public List<string> RestoreDatabaseDefaultOptions()
        {
            return [];
        }
        public bool SupportBackupAndRestore
        {
            get
            {
                return false;
            }
        }
        public bool AllowAlterColumnPosition
        {
            get
            {
                return true;
            }
        }
        public List<string> AlterTableDeleteContraint(SQLForeignKey key)
        {
            return [];

        }
        public List<string> AlterTableInsertConstraint(SQLForeignKey key)
        {
            return [];
        }
        public bool SupportSQLExportOptions
        {
            get
            {
                return false;
            }
        }
        public bool SupportLimitQueryRowsReturned
        {
            get
            {
                return true;
            }
        }
        public List<string> AllTableStatistics(string database, string schema)
        {
            return [];
        }
        public List<string> TableStatistic(string database, SQLItem item)
        {
            return [];
        }
        public List<string> TableOverview(string database, string schema)
        {
            return [];
        }
        public List<string> AlterTableCommentOnTableQuery(SQLItem item)
        {
            return [];
        }
        public bool AllowCommentOnTable
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Loads primary keys and then foreign keys, and marks the item as loaded whatever
        /// LoadPrimary's response was.
        /// </summary>
        public void LoadItemMetaData(SQLItem item)
        {
            LoadPrimary(item);
            LoadTableForeignKey(item);
            item.MetaLoaded = true;
        }
        public bool HasTrigger
        {
            get
            {
                return false;
            }
        }
        public List<string> TableTriggerQuery(SQLItem item)
        {
            return [];
        }
        public List<string> AlterTableInsertTrigger(SQLItem item, RowInterface row)
        {
            return [];
        }
        public List<string> AlterTableUpdateTrigger(SQLItem item, RowInterface row)
        {
            return [];
        }
        public bool HasCrossDatabaseForeignKey
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Quotes schema and name with StringUtils.DoubleQuote for the view replacement and the
        /// GET_DDL call.
        /// </summary>
        private string NameForQuery(
            SQLItem item
        )
        {
            return StringUtils.DoubleQuote(item.Schema) + "." + StringUtils.DoubleQuote(item.Name);
        }
        public bool HasLazyLoadItems
        {
            get
            {
                return false;
            }
        }
    }
}
