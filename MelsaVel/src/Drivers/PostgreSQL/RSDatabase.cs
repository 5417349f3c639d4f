using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Drivers.PostgreSQL;

/// <summary>
/// Keeps at most one libpq connection at a time. The Has*, Can* and Support* properties return
/// fixed values that describe which features this driver offers.
/// </summary>
internal class RSDatabase : DatabaseInterface
{
    /// <summary>
    /// Set only inside Connect and cleared by Close, both under _connectionLock. Null means
    /// disconnected, and most methods then return a failure response, an empty list or a fallback
    /// string.
    /// </summary>
    private PGConnection? _connection;
    /// <summary>
    /// Message from the last failed Connect. LastError falls back to it once the failed connection
    /// has been closed and _connection is null again.
    /// </summary>
    private string? _connectError;
    /// <summary>
    /// TLS version text read after a successful connect. While it is empty, ServerInfo reports the
    /// version alone.
    /// </summary>
    private string TLS = "";
    /// <summary>
    /// Name of the last client encoding that the connection accepted. Connect resets it to "" so
    /// UpdateVariables compares the requested encoding against a clean value on every new
    /// connection.
    /// </summary>
    private string Encoding = "";
    /// <summary>
    /// Filled by LoadVersion during Connect. FunctionListingQuery, DropIndexQuery,
    /// InsertIndexQuery, ProcessListQuery and TableForeignKeyQuery pass it to
    /// StringUtils.GetPGVersion to choose their SQL.
    /// </summary>
    public string                Version         { get; set; } = "";
    /// <summary>
    /// LoadItems runs the function listing query only when this is true; otherwise the Functions
    /// section comes back with no members.
    /// </summary>
    public bool                  EnableFunctionSection    { get; set; } = false;
    public bool                  EnableSequenceSection    { get; set; } = false;
    public bool HasSchema        => true;
    public bool HasFunction      => true;
    public bool HasSequences     => false;
    public bool HasIndex         => true;
    public bool HasTableColumn   => true;
    public bool CanFilterProcessesInDatabase => false;
    /// <summary>
    /// Serialises Connect, Close and LastError. Other members read _connection without taking the
    /// lock.
    /// </summary>
    private readonly object _connectionLock = new();
    /// <summary>
    /// Returns true only when the handle exists, libpq reports it as connected, and the
    /// post-connect setup completes; every other path leaves the driver closed.
    /// </summary>
    public bool Connect(ConnectionParams p)
    {
        // The option dictionary becomes the URI query string. application_name is always the first
        // entry.
        Dictionary<string, string> options = new()
        {
            ["application_name"] = "MelsaVel"
        };
        // Maps TLSMode 0 to 5 onto libpq sslmode names. Any other value adds no sslmode key, and
        // libpq then uses its own default.
        switch (p.TLSMode)
        {
            case 0:
                options["sslmode"] = "prefer";
                break;
            case 1:
                options["sslmode"] = "disable";
                break;
            case 2:
                options["sslmode"] = "require";
                break;
            case 3:
                options["sslmode"] = "allow";
                break;
            case 4:
                options["sslmode"] = "verify-ca";
                break;
            case 5:
                options["sslmode"] = "verify-full";
                break;
        }
        // TLSPaths is positional: index 0 is the client key, 1 the client certificate and 2 the
        // root certificate. TLSMode 1 (disable) skips them all. Entries past index 2 match no case
        // and are ignored.
        if (p.TLSMode != 1 && p.TLSPaths != null)
        {
            int index = 0;
            foreach (object entry in p.TLSPaths)
            {
                string path = entry.ToString();
                // A path that does not exist still advances index. A missing key file therefore
                // cannot shift the certificate into the key slot; for example, [missing, cert.pem,
                // ca.pem] yields only sslcert and sslrootcert.
                if (!File.Exists(path))
                {
                    index++;
                    continue;
                }
                switch (index)
                {
                    case 0:
                        options["sslkey"] = path.EscapeUriString();
                        break;
                    case 1:
                        options["sslcert"] = path.EscapeUriString();
                        break;
                    case 2:
                        options["sslrootcert"] = path.EscapeUriString();
                        break;
                }

                index++;
            }
        }
        // Joins the options as a URI query string. Example: prefer mode with a root certificate
        // gives "application_name=MelsaVel&sslmode=prefer&sslrootcert=...".
        string query = "";
        foreach (var option in options)
        {
            query = query == "" ? $"{option.Key}={option.Value}" : $"{query}&{option.Key}={option.Value}";
        }
        // Each URI component is escaped separately so characters such as '@', ':' or '/' in a
        // password or database name cannot be read as URI delimiters.
        string user = p.User.EscapeUriString();
        string pass = p.Pass.EscapeUriString();
        string host = p.Host.EscapeUriString();
        string db = p.Db.EscapeUriString();
        var cs = $"postgresql://{user}:{pass}@{host}:{p.Port}/{db}?{query}";
        // Close runs first, inside the same lock, so a reconnect frees the previous libpq handle
        // before replacing it and no other thread sees a half-built connection.
        lock (_connectionLock)
        {
            Close();
            _connectError = null;
            // A zero handle means libpq produced no connection object at all. A non-zero handle
            // can still be a failed connection; ConnectionStatus checks that case below.
            nint conn = PGDatabase.PQconnectdb(cs);
            if (conn == IntPtr.Zero)
            {
                _connectError = "Invalid PostgreSQL connection handle.";
                return false;
            }
            // The wrapper is stored before the status check so that ErrorString can read the
            // failure text from the live handle and the finally block can free it.
            PGConnection pgConn = new(conn, SQLDriver.Redshift);
            _connection = pgConn;
            // success becomes true only just before the successful return. An early return or an
            // exception from any setup call leaves it false, and the finally block then closes the
            // connection.
            var success = false;
            try
            {
                pgConn.SetupNotice();
                Encoding    = "";
                if(!ConnectionStatus(conn))
                {
                    // The libpq error text is copied into _connectError before finally closes the
                    // connection, because after Close LastError can only use the cached string.
                    _connectError = pgConn.ErrorString();
                    return false;
                }
                // The order matters: LoadVersion and the TLS lookup run queries through
                // _connection, so they come after the connection is verified and assigned.
                // UpdateVariables needs the fresh empty Encoding set above.
                pgConn.LoadDataTypes();
                UpdateVariables(p);
                Version     = LoadVersion();
                TLS         = pgConn.TLSVersion();
                success = true;
                return true;
            }
            finally
            {
                if (!success) { Close(); }
            }
        }
    }

    /// <summary>
    /// Changes the encoding only when one was requested and it differs from the current value.
    /// Encoding is updated only when ChangeEncoding reports success, so a rejected encoding leaves
    /// it at "" after a connect.
    /// </summary>
    private void UpdateVariables(ConnectionParams p)
    {
        if (p.DatabaseEncoding != null && p.DatabaseEncoding != Encoding)
            if (_connection != null && _connection.ChangeEncoding(p.DatabaseEncoding))
                Encoding = p.DatabaseEncoding;
    }

    /// <summary>
    /// Clears the field before finishing the handle, then zeroes Pt so the PGConnection object no
    /// longer points at the freed handle. A second call finds _connection null and does nothing.
    /// </summary>
    public void Close()
    {
        lock (_connectionLock)
            if (_connection is { } c)
            {
                _connection = null;
                PGDatabase.PQfinish(c.Pt);
                c.Pt = IntPtr.Zero;
                c.Close();
            }
    }

    /// <summary>
    /// Healthy means "SELECT 1;" returns status 0. No connection, or a null result caught by ?.,
    /// gives false.
    /// </summary>
    public bool Ping()
    {
        if (Connection() is { } c) return c.Execute(new QueryParams("SELECT 1;"))?.Status == 0;
        return false;
    }

    /// <summary>
    /// Prefers the live connection's error text, then the message cached by a failed Connect, then
    /// a fixed fallback string.
    /// </summary>
    public string LastError()
    {
        lock (_connectionLock) return _connection?.ErrorString() ?? _connectError ?? "Can't connect to database";
    }

    public ConnectionInterface? Connection() => _connection;

    /// <summary>
    /// Returns null both when there is no connection and when the existing one reports IsBusy, so
    /// callers only get a connection that is idle.
    /// </summary>
    public ConnectionInterface? AvailableConnection()
    {
        return _connection is not { IsBusy: false } ? null : _connection;
    }

    /// <summary>
    /// Fixed list of type names. DefaultDataType returns "text", which is also in this list.
    /// </summary>
    public List<string> DataTypes()
    {
        return new List<string>
        {
            "int2", "int4", "int8", "numeric", "float4", "float8",
            "char", "varchar", "text",
            "interval", "date", "time", "timetz", "timestamp", "timestamptz",
            "json", "jsonb", "xml",
            "bool", "bytea", "uuid"
        };
    }

    /// <summary>
    /// The null entries separate groups of operators, which is why the list element type is object
    /// rather than string.
    /// </summary>
    public List<object> Operators()
    {
        return new List<object>
        {
            "=", "<>", "<", ">", "<=", ">=", null,
            "IN", "NOT IN", null,
            "IS NULL", "IS NOT NULL", null,
            "BETWEEN", "NOT BETWEEN", null,
            "LIKE", "ILIKE", null,
            "Contains", "Not contains", null,
            "Contains - Case insensitive", "Not contains - Case insensitive", null,
            "Has prefix", "Has suffix", null,
            "Has prefix - Case insensitive", "Has suffix - Case insensitive"
        };
    }

    public string? SSLCipher()
    {
        if (_connection is { } conn) return conn.SSLCipher();
        return null;
    }

    /// <summary>
    /// Example: Version "Redshift 1.0.5" with TLS "TLSv1.3" gives "Redshift 1.0.5 : TLSv1.3"; an
    /// empty TLS gives just "Redshift 1.0.5".
    /// </summary>
    public string ServerInfo()
    {
        if (TLS != "") return $"{Version} : {TLS}";
        return Version;
    }

    public SQLDriver Driver() => SQLDriver.Redshift;

    public string DefaultDataType() => "text";

    public string EscapeChar() => "\"";

    /// <summary>
    /// With a connection, escaping is delegated to it. Without one, only single quotes are doubled,
    /// so O'Neil becomes O''Neil. Callers add the surrounding quotes themselves.
    /// </summary>
    public string Escape(string value)
    {
        if (_connection is { } conn) return conn.Escape(value);
        return value.Replace("'", "''");
    }

    /// <summary>
    /// Escapes through the connection when one exists, otherwise passes the value through
    /// unchanged, and then wraps the result in the double-quote character from EscapeChar.
    /// </summary>
    public string AddQuote(string value)
    {
        var v = value;
        if (_connection != null) v = _connection.Escape(value);
        var q = EscapeChar();
        return q + v + q;
    }

    /// <summary>
    /// Sends no statement and always reports success. Switching databases is therefore not done
    /// through this method.
    /// </summary>
    public SQLResponse UseDatabase(string database)
    {
        return new SQLResponse(true);
    }

    /// <summary>
    /// The encoding and collation arguments are not part of the generated statement. Status 0 from
    /// Execute is treated as success, and the server message is passed back either way.
    /// </summary>
    public SQLResponse CreateDatabase(string database, string? encoding, string? collation)
    {
        if (_connection is not { } conn) return new SQLResponse(false, "Connection is closed");
        var query = new QueryParams($"CREATE DATABASE {DatabaseUtils.AddDoubleQuote(database)};");
        QueryResultInterface result = conn.Execute(query);
        return new SQLResponse(result.Status == 0, result.Message);
    }

    public SQLResponse DropDatabase(string database)
    {
        if (_connection is not { } conn) return new SQLResponse(false, "Connection is closed");
        var query = new QueryParams($"DROP DATABASE {DatabaseUtils.AddDoubleQuote(database)};");
        QueryResultInterface result = conn.Execute(query);
        return new SQLResponse(result.Status == 0, result.Message);
    }

    public SQLResponse CreateSchema(string schema)
    {
        if (_connection is not { } conn) return new SQLResponse(false, "Connection is closed");
        var query = new QueryParams($"CREATE SCHEMA {DatabaseUtils.AddDoubleQuote(schema)};");
        QueryResultInterface result = conn.Execute(query);
        return new SQLResponse(result.Status == 0, result.Message);
    }

    /// <summary>
    /// Runs two queries. The first maps "schema.table" to the pg_class oid. The second lists
    /// tables, views and external tables. Each item's Oid becomes the numeric oid when the key
    /// matches, otherwise it stays the "schema.table" text, which TableStructureQuery later detects
    /// with its all-digits check.
    /// </summary>
    public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
    {
        var items = new List<SQLItem>();
        Dictionary<string, string> tableOids = new();
        var tableOidQuery = TableOidsQuery(schemaName, lazyLoadItem);
        var tableOidQueryResult = conn.Execute(new QueryParams(tableOidQuery));
        foreach (RowInterface row in tableOidQueryResult.Rows)
        {
            // Rows missing schema, name or oid are left out of the map, so the matching listing
            // rows keep the text key.
            if (row.Raw("table_schema") is not { } tableSchema) continue;
            if (row.Raw("table_name") is not { } tableName) continue;
            if (row.Raw("oid") is not { } oid ) continue;
            tableOids[tableSchema + "." + tableName] = oid;
        }
        var tableQuery = TableListingQuery(schemaName, lazyLoadItem);
        var tableQueryResult = conn.Execute(new QueryParams(tableQuery));
        foreach (RowInterface row in tableQueryResult.Rows)
        {
            // Accepts either naming of the name and schema columns and falls back to "" when
            // neither is present.
            var tableName = row.Raw("table_name") ?? row.Raw("name") ?? "";
            var tableSchema = row.Raw("table_schema") ?? row.Raw("schema_name") ?? "";
            var tableOID = tableSchema + "." + tableName;
            if (tableOids.ContainsKey(tableOID)) tableOID = tableOids[tableOID];
            // The listing query emits 'TABLE' or 'VIEW'. After ToLower, any value not matched by
            // an arm, including a missing one, becomes "table".
            var type = (row.Raw("table_type") ?? "").ToLower() switch
            {
                "view" => "view",
                "base table" => "table",
                "materialized view" => "materializedview",
                _ => "table"
            };
            var item = new SQLItem(tableOID, tableSchema, tableName, type, this);
            items.Add(item);
        }
        return items;
    }
    /// <summary>
    /// Returns exactly two sections, Functions first and Tables second. Functions are sorted by
    /// name, while tables keep the order the query returned them in.
    /// </summary>
    public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
    {
        var functions = new SQLItemSection("Functions");
        var tables        = new SQLItemSection("Tables");
        if (EnableFunctionSection)
        {
            var functionQuery = FunctionListingQuery(schemaName, lazyLoadItem);
            var functionQueryResult = conn.Execute(new QueryParams(functionQuery));
            foreach (RowInterface row in functionQueryResult.Rows)
            {
                var functionName    = row.Raw("function_name")   ?? "";
                var functionSchema  = row.Raw("function_schema") ?? "";
                // Without a function_type column the item type defaults to "function". Without an
                // oid column the "schema.name" text is used as the identifier.
                var type            = row.Raw("function_type")?.ToLower() ?? "function";
                var functionOID     = row.Raw("oid")             ?? functionSchema + "." + functionName;
                // The pre-9 function query selects no args column, so those items get an empty
                // Args string.
                var args            = row.Raw("args")            ?? string.Empty;
                var item = new SQLItem(functionOID, functionSchema, functionName, type, this){ Args = args };
                functions.Members.Add(item);
            }
        }
        tables.Members    = LoadTables(conn, databaseName, schemaName, lazyLoadItem);
        functions.Members   = functions.Members.OrderBy(o => o.Name).ToList();
        return new List<SQLItemSection>{ functions, tables};
    }

    /// <summary>
    /// Clears Primary and PrimaryConstraint before reading so a table without a primary key does
    /// not keep stale values. Ordering by ordinal_position keeps the column order of a composite
    /// key.
    /// </summary>
    public SQLResponse LoadPrimary(SQLItem item)
    {
        if (_connection is not { } conn) return new SQLResponse(false, "Connection is closed");
        var q = "SELECT kc.ordinal_position AS ordinal_position,tc.constraint_name as constraint_name,kc.column_name as column_name FROM information_schema.table_constraints tc,information_schema.key_column_usage kc WHERE tc.constraint_type='PRIMARY KEY'AND kc.table_name=tc.table_name AND kc.table_schema=tc.table_schema AND kc.constraint_name=tc.constraint_name AND tc.table_schema =" + DatabaseUtils.AddSingleQuote(item.Schema) + "AND tc.table_name =" + DatabaseUtils.AddSingleQuote(item.Name) + " ORDER BY kc.ordinal_position ASC;";
        QueryResultInterface result = conn.Execute(new QueryParams(q));
        item.Primary = [];
        item.PrimaryConstraint = null;
        foreach (RowInterface row in result.Rows)
        {
            if (row.Raw("column_name") is { } columnName)
                item.Primary.Add(columnName);
            // Every row of the result belongs to the same primary-key constraint, so assigning the
            // name on each row still leaves that single constraint name.
            item.PrimaryConstraint = row.Raw("constraint_name");
        }
        return new SQLResponse(result.Status == 0, result.Message);
    }

    /// <summary>
    /// Views and materialized views get a pg_get_viewdef query on the regclass of the quoted name.
    /// Functions get their stored source body from prosrc. Tables get "", and their DDL is built by
    /// TableCreationStatement from structure rows instead.
    /// </summary>
    public string? TableCreationQuery(SQLItem item)
    {
        switch (item.Type)
        {
            case "view" or "materializedview":
            {
                var command = "select pg_get_viewdef('" + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + "'::regclass) as \"View Creation\";";
                return command;
            }
            case "function":
            {
                var command = "SELECT p.prosrc as create_function FROM pg_proc p JOIN pg_namespace n ON p.pronamespace=n.oid WHERE p.proname=" + DatabaseUtils.AddSingleQuote(item.Name) + "AND n.nspname=" + DatabaseUtils.AddSingleQuote(item.Schema) + ";";
                return command;
            }
            default:
                return "";
        }
    }

    /// <summary>
    /// Builds DDL from structure rows. The first list element holds the sequences, the CREATE TABLE
    /// and the column comments as one text. Dump-mode foreign keys follow as separate elements,
    /// then the table comment. An empty result gives an empty list.
    /// </summary>
    public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, bool dumpCompatible, bool includeSequencesAndDefineTypes = true)
    {
        if (res.Rows.Count == 0) return [];
        var rows = res.Rows.ToList();
        // Rows are sorted by ordinal_position parsed as an integer. A row without one counts as 0
        // and sorts first, and int.Parse throws on text that is not an integer.
        rows.Sort((lhs, rhs) =>
        {
            var left = 0;
            if (lhs.Raw("ordinal_position") is { } o1) left = int.Parse(o1);
            var right = 0;
            if (rhs.Raw("ordinal_position") is { } o2) right = int.Parse(o2);
            return left.CompareTo(right);
        });
        var comments = "";
        List<string> lines = [];
        List<string> commentLines = [];
        List<string> sequenceLines = [];
        bool skipRest = false;
        foreach(RowInterface row in rows)
        {
            if (row.Raw("column_default") is { } columnDefault)
            {
                // Worked example: "nextval('seq_id'::regclass)" has 27 characters. The prefix
                // "nextval('" is 9 and the suffix "'::regclass)" is 12, so Substring(9, 27 - 9 -
                // 12 = 6) gives "seq_id". The name is inserted without added quoting.
                if (columnDefault.StartsWith("nextval('") && columnDefault.EndsWith("'::regclass)"))
                {
                    var sequenceName = columnDefault.Substring(9, columnDefault.Length - 9 - 12);
                    var line = $"CREATE SEQUENCE IF NOT EXISTS {sequenceName};";
                    sequenceLines.Add(line);
                }
            }
        }
        // The sequences are emitted ahead of CREATE TABLE so that the nextval defaults copied into
        // the column lines refer to sequences that already exist when the script runs.
        if (sequenceLines.Count > 0)
        {
            comments += "-- Sequence and defined type\n";
            comments += string.Join("\n", sequenceLines);
            comments += "\n";
            skipRest = true;
        }
        if (skipRest) comments += "\n";
        
        comments += "-- Table Definition\n";
        comments += "CREATE TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " (\n";
        foreach (RowInterface row in rows)
        {
            var columnName    = row.Raw("column_name") ?? "";
            var dataType      = row.Raw("data_type") ?? "";
            var notNull       = "";
            var check         = "";
            var defaultExpr   = "";
            // The default expression is copied verbatim, so a sequence default keeps its nextval
            // call.
            if (row.Raw("column_default") is { } columnDefault) defaultExpr = " DEFAULT " + columnDefault;
            // Only the value "NO" (any case) adds NOT NULL. A missing or other value leaves the
            // column nullable.
            if (row.Raw("is_nullable") is { } isNullable && isNullable.ToUpper() == "NO") notNull = " NOT NULL";
            if (row.Raw("check") is { } columnCheck) check = " CHECK (" + columnCheck + ")";
            lines.Add("    " + DatabaseUtils.AddDoubleQuote(columnName) + " " + dataType + notNull + defaultExpr + check);
        }

        List<string> postLines = [];
        // In dump mode each key becomes a separate ALTER TABLE statement after the table, which
        // can run once the referenced table exists. Otherwise named CONSTRAINT lines go inside the
        // CREATE TABLE body.
        if (item.ForeignKeys.Count > 0)
        {
            if (dumpCompatible)
            {
                foreach (SQLForeignKey key in item.ForeignKeys)
                {
                    var childColumns = string.Join(",", key.ChildColumns.Select(column => DatabaseUtils.AddDoubleQuote(column)));
                    var parentColumns = string.Join(",", key.ParentColumns.Select(column => DatabaseUtils.AddDoubleQuote(column)));
                    var command = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " ADD FOREIGN KEY (" + childColumns + ") REFERENCES " + DatabaseUtils.AddDoubleQuote(key.ParentSchema) + "." + DatabaseUtils.AddDoubleQuote(key.ParentName) + "(" + parentColumns + ")";
                    // NO ACTION is the PostgreSQL default for foreign-key actions, so it is left
                    // out, and an empty action adds nothing either.
                    if (!string.IsNullOrEmpty(key.OnDelete) && key.OnDelete != "NO ACTION")
                        command = command + " ON DELETE " + key.OnDelete;
                    if (!string.IsNullOrEmpty(key.OnUpdate) && key.OnUpdate != "NO ACTION")
                        command = command + " ON UPDATE " + key.OnUpdate;
                    postLines.Add(command + ";");
                }
            }
            else
            {
                foreach (SQLForeignKey key in item.ForeignKeys)
                {
                    var childColumns = string.Join(",", key.ChildColumns.Select(column => DatabaseUtils.AddDoubleQuote(column)));
                    var parentColumns = string.Join(",", key.ParentColumns.Select(column => DatabaseUtils.AddDoubleQuote(column)));
                    var command = "    CONSTRAINT " + DatabaseUtils.AddDoubleQuote(key.ConstraintName) + " FOREIGN KEY (" + childColumns + ") REFERENCES " + DatabaseUtils.AddDoubleQuote(key.ParentSchema) + "." + DatabaseUtils.AddDoubleQuote(key.ParentName) + "(" + parentColumns + ")";
                    if (!string.IsNullOrEmpty(key.OnDelete) && key.OnDelete != "NO ACTION")
                        command = command + " ON DELETE " + key.OnDelete;
                    if (!string.IsNullOrEmpty(key.OnUpdate) && key.OnUpdate != "NO ACTION")
                        command = command + " ON UPDATE " + key.OnUpdate;
                    lines.Add(command);
                }
            }
        }
        // The primary key is the last element inside the body. Example: Primary ["a","b"] gives
        // PRIMARY KEY ("a","b") with each name passed through AddDoubleQuote.
        if (item.Primary.Count > 0)
        {
            var primaryColumns = string.Join(",", item.Primary.Select(key => DatabaseUtils.AddDoubleQuote(key)));
            lines.Add("    PRIMARY KEY (" + primaryColumns + ")");
        }
        // Columns, inline foreign keys and the primary key are joined with ",\n", so no trailing
        // comma appears before the closing parenthesis.
        comments += string.Join(",\n", lines);
        comments += "\n);";
        foreach (RowInterface row in rows)
        {
            var columnName = row.Raw("column_name") ?? "";
            if (row.Raw("comment") is { } comment)
            {
                commentLines.Add("COMMENT ON COLUMN " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + "." + DatabaseUtils.AddDoubleQuote(columnName) + " IS " + DatabaseUtils.AddSingleQuote(comment) + ";");
            }
        }
        if(commentLines.Count > 0)
        {
            comments += "\n\n";
            comments += "-- Column Comments\n";
            comments += string.Join("\n", commentLines);
        }
        List<string> allLines = new List<string>();
        allLines.Add(comments);
        allLines.AddRange(postLines);
        // A table comment is added only for items of type "table" with a non-empty Comment. Views
        // built here never get one.
        if (item.Type == "table" && !string.IsNullOrEmpty(item.Comment))
        {
            allLines.Add("\n-- Table Comment\nCOMMENT ON TABLE " + StringUtils.Bracket(item.Schema, "\"") + "." + StringUtils.Bracket(item.Name, "\"") + " IS " + StringUtils.Bracket(item.Comment, "'") + ";");
        }
        return allLines;
    }

    /// <summary>
    /// Returns a pair of empty lists, statements first and sequence names second, regardless of the
    /// arguments.
    /// </summary>
    public (List<string>,List<string>) TableSequenceAndDefineTypeStatements(SQLItem item, QueryResultInterface res)
    {
        var sequenceNames = new List<string>();
        var statements    = new List<string>();
        return (statements, sequenceNames);
    }
    
    public string? TableInfoQuery(SQLItem item)
    {
        // item.Oid is inserted unquoted as the first argument of obj_description, so this expects
        // the numeric oid that LoadTables found.
        var command = "select obj_description(" + item.Oid + ", 'pg_class') as comment;";
        return command;
    }

    public string DumpDatabaseHeader()
    {
        return "";
    }

    public string DumpDatabaseFooter()
    {
        return "";
    }

// MARK: Backup and Restore

    private string GetConnectionOptions(ConnectionParams p)
    {
        // Uses the same TLSMode mapping as Connect but returns a URI query fragment for the backup
        // tools. An unknown mode gives no sslmode, in which case the result can begin with "&".
        var options = p.TLSMode switch
        {
            0 => "sslmode=prefer",
            1 => "sslmode=disable",
            2 => "sslmode=require",
            3 => "sslmode=allow",
            4 => "sslmode=verify-ca",
            5 => "sslmode=verify-full",
            _ => ""
        };
        var socket = "";
        // Positions are fixed as in Connect: a missing file is skipped without shifting later
        // ones. Example: TLSMode 2 with only a root certificate at index 2 gives
        // "sslmode=require&sslrootcert=" followed by the URL-encoded path.
        if (p.TLSMode != 1 && p.TLSPaths != null)
            for (var i = 0; i < p.TLSPaths.Count; i++)
            {
                // A null ToString result becomes "", which File.Exists rejects, so that slot is
                // skipped.
                var path = p.TLSPaths[i].ToString() ?? "";
                if (!File.Exists(path)) continue;
                switch (i)
                {
                    case 0:
                        socket += "&sslkey=" + StringUtils.UrlEncode(path);
                        break;
                    case 1:
                        socket += "&sslcert=" + StringUtils.UrlEncode(path);
                        break;
                    case 2:
                        socket += "&sslrootcert=" + StringUtils.UrlEncode(path);
                        break;
                }
            }
        return options + socket;
    }

    public List<string> RestoreDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
    {
        var cOptions = GetConnectionOptions(p);
        if (useSocket) return ["./restore_" + version + " -d " + database.SingleQuote() + " " + string.Join(" ", options) + " " + filePath.DoubleQuote()];
        return ["./restore_" + version + " -d postgres://" + StringUtils.UrlEncode(user) + ":" + StringUtils.UrlEncode(password) + "@" + StringUtils.UrlEncode(host) + ":" + port + "/" + StringUtils.UrlEncode(database) + "?" + cOptions + " " + string.Join(" ", options) + " " + filePath.DoubleQuote()];
    }

    /// <summary>
    /// Same URI construction as RestoreDatabaseCommand, but the output file comes first as --file
    /// and --blobs is always added before the database argument.
    /// </summary>
    public List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
    {
        var cOptions = GetConnectionOptions(p);
        if (useSocket) return ["./dump_" + version + " --file=" + filePath.DoubleQuote() + " " + string.Join(" ", options) + " --blobs " + database.SingleQuote()];
        return ["./dump_" + version + " --file=" + filePath.DoubleQuote() + " " + string.Join(" ", options) + " --blobs postgres://" + StringUtils.UrlEncode(user) + ":" + StringUtils.UrlEncode(password) + "@" + StringUtils.UrlEncode(host) + ":" + port + "/" + StringUtils.UrlEncode(database) + "?" + cOptions];
    }

// MARK: Internal functions

    private string LoadVersion()
    {
        if (_connection is { } conn)
        {
            var query = "SELECT version();";
            var res = conn.Execute(new QueryParams(query));
            if (res.Rows.Count == 1)
            {
                var columns = res.Rows.FirstOrDefault()?.Raw(0)?.Split(',') ?? [];
                foreach (var c in columns)
                {
                    if (c.ToLower().Contains("redshift"))
                    {
                        var value = c.Split(' ').LastOrDefault()?.Trim();
                        return $"Redshift {value}";
                    }
                }
            }
        }
        return "Redshift";
    }

    /// <summary>
    /// Each pg_database row becomes one SQLDatabase, with a null name turned into "". Without a
    /// connection the list is empty.
    /// </summary>
    public List<SQLDatabase> LoadDatabases()
    {
        const string query = "SELECT datname FROM pg_database;";
        var databases = new List<SQLDatabase>();
        if (_connection is { } conn)
        {
            QueryResultInterface res = conn.Execute(new QueryParams(query));
            foreach (RowInterface row in res.Rows)
            {
                var database = new SQLDatabase(row.Raw(0) ?? "");
                databases.Add(database);
            }
        }
        return databases;
    }

    /// <summary>
    /// Returns every namespace sorted. Unless includeSystemSchema is set, information_schema,
    /// catalog_history and any name starting with "pg_" are removed. No connection gives an empty
    /// list.
    /// </summary>
    public List<string> LoadSchemas(string database, bool includeSystemSchema)
    {
        var schemas = new List<string>();
        if (_connection == null) return schemas;
        {
            var func = new QueryParams("select nspname from pg_catalog.pg_namespace;");
            QueryResultInterface result = _connection.Execute(func);
            foreach (var row in result.Rows)
            {
                var schema = row.Raw(0) ?? "";
                schemas.Add(schema);
            }
            schemas.Sort();
            if (includeSystemSchema) return schemas;
            List<string> systemSchemas = [ "information_schema", "catalog_history"];
            return schemas.FindAll(schema => !systemSchemas.Contains(schema) && !schema.StartsWith("pg_"));
        }
    }

    /// <summary>
    /// Combines pg_tables, pg_views and svv_external_tables with UNION, which also drops duplicate
    /// rows. The lazy form filters every branch to one schema; the full form lists all schemas.
    /// </summary>
    private string TableListingQuery(string schema, bool lazyLoadItem)
    {
        if (lazyLoadItem) return "(SELECT tablename as table_name,schemaname as table_schema,'TABLE' as table_type FROM pg_tables WHERE schemaname=" + schema.SingleQuote() + ") UNION (SELECT viewname as table_name,schemaname as table_schema,'VIEW' as table_type FROM pg_views WHERE schemaname=" + schema.SingleQuote() + ") UNION (SELECT tablename as table_name,schemaname as table_schema,'TABLE' as table_type FROM svv_external_tables WHERE schemaname=" + schema.SingleQuote() + ");";
        return "SELECT tablename as table_name,schemaname as table_schema,'TABLE' as table_type FROM pg_tables UNION SELECT viewname as table_name,schemaname as table_schema,'VIEW' as table_type FROM pg_views UNION SELECT tablename as table_name,schemaname as table_schema,'TABLE' as table_type FROM svv_external_tables;";
    }

    /// <summary>
    /// Chooses the SQL by the number GetPGVersion parses from Version. Below 9 there is no args
    /// column and no window type. Up to 10 the aggregate and window flags are used. Above 10
    /// prokind also distinguishes procedures.
    /// </summary>
    private string FunctionListingQuery(string schema, bool lazyLoadItem)
    {
        // Old PostgreSQL doesn't have p.prokind, instead it has p.proisagg boolan
        var version = StringUtils.GetPGVersion(Version);
        if (version < 9)
        {        
            if(lazyLoadItem) return "SELECT pg_catalog.pg_get_userbyid(p.proowner) as owner,p.oid AS oid,n.nspname AS function_schema,p.proname AS function_name,CASE WHEN p.proisagg THEN'aggregate'WHEN p.prorettype='pg_catalog.trigger'::pg_catalog.regtype THEN'trigger'ELSE'function'END AS function_type FROM pg_catalog.pg_proc p LEFT JOIN pg_catalog.pg_namespace n ON n.oid=p.pronamespace WHERE n.nspname=" + schema.SingleQuote() + ";";
            return "SELECT pg_catalog.pg_get_userbyid(p.proowner) as owner,p.oid AS oid,n.nspname AS function_schema,p.proname AS function_name,CASE WHEN p.proisagg THEN'aggregate'WHEN p.prorettype='pg_catalog.trigger'::pg_catalog.regtype THEN'trigger'ELSE'function'END AS function_type FROM pg_catalog.pg_proc p LEFT JOIN pg_catalog.pg_namespace n ON n.oid=p.pronamespace;";
        }
        else    
        if (version <= 10)
        {
            // Old PostgreSQL doesn't have procedure kind
            if (lazyLoadItem) return "SELECT pg_catalog.pg_get_userbyid(p.proowner) as owner,p.oid AS oid,pg_get_function_identity_arguments(p.oid)AS args,n.nspname AS function_schema,p.proname AS function_name,CASE WHEN p.proisagg THEN'aggregate'WHEN p.proiswindow THEN'window'WHEN p.prorettype='pg_catalog.trigger'::pg_catalog.regtype THEN'trigger'ELSE'function'END AS function_type FROM pg_catalog.pg_proc p LEFT JOIN pg_catalog.pg_namespace n ON n.oid=p.pronamespace WHERE n.nspname=" + schema.SingleQuote() + ";";
            return "SELECT pg_catalog.pg_get_userbyid(p.proowner) as owner,p.oid AS oid,pg_get_function_identity_arguments(p.oid)AS args,n.nspname AS function_schema,p.proname AS function_name,CASE WHEN p.proisagg THEN'aggregate'WHEN p.proiswindow THEN'window'WHEN p.prorettype='pg_catalog.trigger'::pg_catalog.regtype THEN'trigger'ELSE'function'END AS function_type FROM pg_catalog.pg_proc p LEFT JOIN pg_catalog.pg_namespace n ON n.oid=p.pronamespace;";
        }
        else
        {
            if (lazyLoadItem) return "SELECT pg_catalog.pg_get_userbyid(p.proowner) as owner,p.oid AS oid,pg_get_function_identity_arguments(p.oid)AS args,n.nspname AS function_schema,p.proname AS function_name,CASE WHEN p.prokind = 'a'THEN'aggregate'WHEN p.prokind='w'THEN'window'WHEN p.prokind='p'THEN'procedure'ELSE'function'END AS function_type FROM pg_catalog.pg_proc p LEFT JOIN pg_catalog.pg_namespace n ON n.oid=p.pronamespace WHERE n.nspname=" + schema.SingleQuote() + ";";
            return "SELECT pg_catalog.pg_get_userbyid(p.proowner) as owner,p.oid AS oid,pg_get_function_identity_arguments(p.oid)AS args,n.nspname AS function_schema,p.proname AS function_name,CASE WHEN p.prokind = 'a'THEN'aggregate'WHEN p.prokind='w'THEN'window'WHEN p.prokind='p'THEN'procedure'ELSE'function'END AS function_type FROM pg_catalog.pg_proc p LEFT JOIN pg_catalog.pg_namespace n ON n.oid=p.pronamespace;";
        }
    }

    /// <summary>
    /// Covers ordinary tables, views and partitioned tables (relkind r, v, p). The non-lazy form
    /// has no schema filter, so LoadTables gets oids for every schema in one query.
    /// </summary>
    private string TableOidsQuery(string schema, bool lazyLoadItem)
    {
        if (lazyLoadItem) return "SELECT p.oid AS oid, p.relname AS table_name, n.nspname as table_schema FROM pg_class AS p JOIN pg_namespace AS n ON p.relnamespace=n.oid WHERE n.nspname=" + schema.SingleQuote() + " AND (p.relkind='r' OR p.relkind='v' OR p.relkind='p');";
        return "SELECT p.oid AS oid, p.relname AS table_name, n.nspname as table_schema FROM pg_class AS p JOIN pg_namespace AS n ON p.relnamespace=n.oid WHERE p.relkind='r' OR p.relkind='v' OR p.relkind='p';";
    }

    /// <summary>
    /// Always selects every column of the schema-qualified table, whatever is in the columns
    /// argument.
    /// </summary>
    public string SelectAllQuery(SQLItem item, List<string> columns)
    {
        var command = "SELECT * FROM " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + ";";
        return command;
    }

    public bool SupportPaging(SQLItem item) => true;

    /// <summary>
    /// Builds a paged SELECT. An empty or null column list means "*", and other names go through
    /// DoubleQuote. The where and orderBy texts are inserted verbatim.
    /// </summary>
    public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset,    int limit, string orderBy, string where, bool allowFiltering, int defaultOrderBy)
    {
        List<string> fields = new List<string> { "*" };
        if (columns is { Count: > 0 }) fields = columns;
        var fieldQuery = string.Join(",", fields.Select(field => field != "*" ? field.DoubleQuote() : field));
        var query = "SELECT " + fieldQuery + " FROM " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote();
        if (!string.IsNullOrWhiteSpace(where)) query      += " WHERE " + where;
        // With no explicit order, the primary key supplies one. defaultOrderBy 0 sorts ascending,
        // 2 adds no ORDER BY, and any other value sorts descending.
        if (orderBy == "")
        {
            if (item.Primary.Count > 0 && defaultOrderBy != 2)
            {
                var orderItems = item.Primary.Select(column =>
                {
                    if (defaultOrderBy == 0) return StringUtils.DoubleQuote(column);
                    return $"{StringUtils.DoubleQuote(column)} DESC";
                });
                var orderString = string.Join(",", orderItems);
                query = query + " ORDER BY " + orderString;
            }
        }
        else query = query + " ORDER BY " + orderBy;
        // A negative limit or offset leaves that clause out. Example: limit 100 and offset 200
        // append " LIMIT 100 OFFSET 200;".
        if (limit >= 0) query  += $" LIMIT {limit}";
        if (offset >= 0) query += $" OFFSET {offset}";
        query                       += ";";
        return new QueryParams(query);
    }

    /// <summary>
    /// Tables read svv_columns. The constant empty new_sequence column has the name that
    /// InsertItemQuery and AlterColumnCreateSeqQuery read. Views only get name and type.
    /// Materialized views read pg_attribute and skip dropped and system columns (attnum &gt; 0),
    /// ordered by position.
    /// </summary>
    public string? TableStructureQuery(SQLItem item)
    {
        switch (item.Type)
        {
            case "table":
            {
                if (!string.IsNullOrEmpty(item.Oid))
                {
                    // Only a purely numeric Oid can be passed to col_description. The
                    // "schema.table" fallback text from LoadTables takes the plain query below,
                    // which has no comment column.
                    if (item.Oid.All(char.IsDigit))
                    {
                        var query = $"""
                                     SELECT ordinal_position, 
                                            column_name, 
                                            data_type, 
                                            numeric_precision, 
                                            datetime_precision, 
                                            numeric_scale, 
                                                character_maximum_length AS data_length, 
                                            is_nullable,
                                                column_default,
                                                column_name AS foreign_key,
                                                pg_catalog.col_description({item.Oid},ordinal_position) as comment, '' as new_sequence 
                                     FROM svv_columns 
                                     WHERE table_name ={DatabaseUtils.AddSingleQuote(item.Name)}
                                     AND table_schema ={DatabaseUtils.AddSingleQuote(item.Schema)};
                                     """;
                        return query;
                    }
                }
                var plainQuery = "SELECT ordinal_position, column_name, data_type, numeric_precision, datetime_precision, numeric_scale, character_maximum_length AS data_length, is_nullable,column_default,column_name AS foreign_key, '' as new_sequence FROM svv_columns WHERE table_name =" + DatabaseUtils.AddSingleQuote(item.Name) + "AND table_schema =" + DatabaseUtils.AddSingleQuote(item.Schema) + ";";
                return plainQuery;
            }
            case "view":
            {
                var command = "SELECT column_name,data_type FROM svv_columns WHERE table_name=" + DatabaseUtils.AddSingleQuote(item.Name) + "AND table_schema=" + DatabaseUtils.AddSingleQuote(item.Schema) + ";";
                return command;
            }
            case "materializedview":
            {
                var command = "SELECT attname AS column_name,format_type(atttypid,atttypmod)AS data_type FROM pg_attribute WHERE attrelid='" + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + "'::regclass AND NOT attisdropped AND attnum>0 ORDER BY attnum;";
                return command;
            }
            default: return "";
        }
    }

    /// <summary>
    /// For tables, column_name is derived from the index definition. The WHERE or INCLUDE tail is
    /// cut off, the parenthesised part is kept, and spaces and parentheses are removed. Example:
    /// "... USING btree (a, b)" gives "a,b", which InsertIndexQuery later splits on commas.
    /// condition holds the text after WHERE, or ''.
    /// </summary>
    public string TableIndexQuery(SQLItem item)
    {
        switch (item.Type)
        {
            case "table":
            {
                var command = "SELECT ix.relname as index_name, upper(am.amname) AS index_algorithm, indisunique as is_unique, pg_get_indexdef(indexrelid) as index_definition, REPLACE(REPLACE(REPLACE(REGEXP_SUBSTR(regexp_replace(pg_get_indexdef(indexrelid), ' WHERE .+|INCLUDE .+', ''), '\\\\((.*)\\\\)', '1'), ' ', ''), '(', ''), ')', '') AS column_name, CASE WHEN position(' WHERE 'in pg_get_indexdef(indexrelid))>0 THEN regexp_replace(pg_get_indexdef(indexrelid),'.+WHERE ','')ELSE''END AS condition,pg_catalog.obj_description(i.indexrelid,'pg_class')as comment FROM pg_index i JOIN pg_class t ON t.oid = i.indrelid JOIN pg_class ix ON ix.oid = i.indexrelid JOIN pg_namespace n ON t.relnamespace = n.oid JOIN pg_am as am ON ix.relam = am.oid WHERE t.relname = " + item.Name.SingleQuote() + " AND n.nspname = " + item.Schema.SingleQuote() + ";";
                return command;
            }
            case "function":
            {
                var command = "SELECT p.prosrc as create_function FROM pg_proc p JOIN pg_namespace n ON p.pronamespace=n.oid WHERE p.proname=" + item.Name.SingleQuote() + "AND n.nspname=" + item.Schema.SingleQuote() + ";";
                return command;
            }
            case "view" or "materializedview":
            {
                var command = "select pg_get_viewdef('" + item.Schema.DoubleQuote() + "." + item.Name.DoubleQuote() + "'::regclass, true) as create_statement;";
                return command;
            }
            default: return "";
        }
    }

    /// <summary>
    /// The estimate reads reltuples from pg_class and is used only when the estimate flag is set
    /// and no condition is given. Otherwise an exact count(*) is built with the condition appended
    /// verbatim after WHERE.
    /// </summary>
    public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering)
    {
        if (estimmate && string.IsNullOrWhiteSpace(condition))
        {
            var estimateQuery = "select reltuples::int8 as count from pg_class c JOIN pg_catalog.pg_namespace n ON n.oid=c.relnamespace where nspname=" + item.Schema.AddSingleQuote() + "AND relname=" + item.Name.AddSingleQuote() + ";";
            return estimateQuery;
        }
        var whereQuery = "";
        if (condition != "")
            whereQuery = " WHERE " + condition;
        var query = "select count(*) from " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + whereQuery + ";";
        return query;
    }

    /// <summary>
    /// libpq reports CONNECTION_OK as status 0. Every other status counts as not connected.
    /// </summary>
    private bool ConnectionStatus(nint conn)
    {
        if (PGDatabase.PQstatus(conn) == 0) return true;
        return false;
    }

    public string BeginTransaction()    => "BEGIN;";
    public string RollBackTransaction() => "ROLLBACK;";
    public string CommitTransaction()   => "COMMIT;";

// MARK: Data

    public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
    {
        List<string> lines = new List<string>();
        List<ColumnInterface> primaries = item.GetPrimaryKeys(row);
        List<string> lhs = new List<string>();
        List<ColumnInterface> columns = row.ColumnChanges(item);
        foreach (ColumnInterface column in columns)
        {
            if (row.Constant(column.Index) is { } constant)
                lhs.Add($"{column.Name.AddDoubleQuote()} = {constant}");
            else if (row.EditedRaw(column.Index) is { } raw)
            {
                if (column.IsNumeric() && DatabaseUtils.IsNumericLiteral(raw))
                    lhs.Add($"{StringUtils.DoubleQuote(column.Name)} = {raw}");
                else if (column.Type is DataType.PG_geometry or DataType.PG_geography)
                    lhs.Add($"{DatabaseUtils.AddDoubleQuote(column.Name)} = {GeometryData.GetPostGisUpdate(raw)}");
                else
                {
                    var value = Escape(raw);
                    lhs.Add($"{DatabaseUtils.AddDoubleQuote(column.Name)} = '{value}'");
                }
            } else lhs.Add($"{DatabaseUtils.AddDoubleQuote(column.Name)} = NULL");
        }
        var query = "UPDATE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " SET ";
        query += string.Join(", ", lhs) + " WHERE ";
        List<string> rhs = [];
        // The WHERE clause uses the key columns' Raw values rather than edited ones, so the row is
        // found by its current key. Example: changing age to 42 on a row with numeric key id 7
        // gives SET age = 42 WHERE id = 7, with quoted identifiers.
        foreach (ColumnInterface key in primaries)
        {
            if (row.Raw(key.Index) is not { } keyValue)
                rhs.Add(DatabaseUtils.AddDoubleQuote(key.Name) + " IS NULL");
            else if (key.IsNumeric())
            {
                rhs.Add($"{key.Name.DoubleQuote()} = {keyValue}");
            }
            else
            {
                var value = Escape(keyValue);
                rhs.Add(DatabaseUtils.AddDoubleQuote(key.Name) + " = '" + value + "'");
            }
        }
        query += string.Join(" AND ", rhs) + ";";
        lines.Add(query);
        return lines;
    }
    /// <summary>
    /// Returns no statements; HasUserManagement is false for this driver.
    /// </summary>
    public List<string> UpdateUserQuery(SQLUser user)
    {
        return new List<string>();
    }

    /// <summary>
    /// Key columns are taken from the first row. Each row becomes a parenthesised AND group, and
    /// the groups are OR-ed into one DELETE. Example: numeric keys 1 and 2 give WHERE ("id" = 1) OR
    /// ("id" = 2). An empty list gives no statement.
    /// </summary>
    public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
    {
        if (rows.Count == 0) return [];
        var row = rows[0];
        List<ColumnInterface> primaries = item.GetPrimaryKeys(row);
        List<string> clauses = [];
        foreach (RowInterface iRow in rows)
        {
            List<string> expressions = [];
            foreach (ColumnInterface column in primaries)
            {
                if (iRow.Raw(column.Index) is not { } value)
                    expressions.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " IS NULL");
                else if (column.IsNumeric())
                {
                    expressions.Add($"{column.Name.DoubleQuote()} = {value}");
                }
                else
                {
                    var literal = Escape(value);
                    expressions.Add(DatabaseUtils.AddDoubleQuote(column.Name) + " = '" + literal + "'");
                }
            }
            var clause = "(" + string.Join(" AND ", expressions) + ")";
            clauses.Add(clause);
        }
        var query = "DELETE FROM " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name);
        query += " WHERE " + string.Join(" OR ", clauses) + ";";
        return [query];
    }

    public List<string>? InsertRowQuery(SQLItem item, RowInterface row)
    {
        List<ColumnInterface> columns = row.ColumnChanges(item);
        return InsertRowQuery(item, row, columns);
    }

    /// <summary>
    /// Uses LastRaw for each value. An empty string in a bool or numeric column becomes NULL rather
    /// than ''. The single tuple then goes through InsertRowsQuery.
    /// </summary>
    public List<string>? InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns)
    {
        List<string> values = [];
        foreach (ColumnInterface column in columns)
        {
            if (row.Constant(column.Index) is { } constant)
                values.Add(constant);
            else if (row.LastRaw(column.Index) is not { } raw)
                values.Add("NULL");
            else if ((column.IsBool() || column.IsNumeric()) && raw == "")
                values.Add("NULL");
            else if (column.IsNumeric() && DatabaseUtils.IsNumericLiteral(raw))
                values.Add(raw);
            else if (column.Type is DataType.PG_geometry or DataType.PG_geography)
                values.Add(GeometryData.GetPostGisUpdate(raw));
            else
            {
                var value = Escape(raw);
                values.Add("'" + value + "'");
            }
        }
        return InsertRowsQuery(item, [values], columns, SQLOnDuplicate.ERROR);
    }

    /// <summary>
    /// Splits the tuples into INSERT statements whose VALUES text stays near 256000 UTF-8 bytes.
    /// The budget counts only the tuple text, not the INSERT prefix or the commas between tuples.
    /// </summary>
    public List<string>? InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
    {
        List<string> columnQueries = columns.Select(e => DatabaseUtils.AddDoubleQuote(e.Name)).ToList();
        var valueQueries = values.Select(e => $"({string.Join(",", e)})");
        const int maxPacketSize = 256000;
        var currentPacketSize = 0;
        List<string> queries = [];
        List<string> currentValues = [];
        foreach (string value in valueQueries)
        {
            var valueSize = System.Text.Encoding.UTF8.GetByteCount(value);
            // A batch is emitted when adding the next tuple would pass the limit, but never while
            // it is empty, so one oversized tuple still gets its own statement. Example: sizes
            // 150000, 120000 and 50000 give [t1] and then [t2, t3].
            if (currentPacketSize + valueSize > maxPacketSize && currentValues.Count > 0)
            {
                queries.Add("INSERT INTO " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " (" + string.Join(",", columnQueries) + ") VALUES " + string.Join(",", currentValues) + ";");
                currentValues.Clear();
                currentPacketSize = 0;
            }
            currentValues.Add(value);
            currentPacketSize += valueSize;
        }
        if (currentValues.Count > 0) queries.Add("INSERT INTO " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " (" + string.Join(",", columnQueries) + ") VALUES " + string.Join(",", currentValues) + ";");
        return queries;
    }

// MARK: Database Operations

    public List<string> TruncateItemQuery(SQLItem item)
    {
        var query = "TRUNCATE TABLE " + item.Schema.AddDoubleQuote() + "." + item.LastName.AddDoubleQuote();
        if (item.WillRestartIdentity) query += " RESTART IDENTITY";
        if (item.WillCascade) query += " CASCADE";
        query += ";";
        return [query];
    }

    /// <summary>
    /// Appends a semicolon when the creation statement does not end in one. Views and materialized
    /// views wrap it in CREATE ... AS; functions return it as is. Tables get CREATE SEQUENCE lines
    /// first and CREATE TABLE last, so nextval defaults refer to sequences that already exist.
    /// </summary>
    public List<string> InsertItemQuery(SQLItem item)
    {
        var query = item.LastCreationStatement?.Trim() ?? "";
        if (query.Length == 0 || query.Last() != ';') query += ";";
        if (item.Type == "view")
        {
            return ["CREATE VIEW " + item.Schema.AddDoubleQuote() + "." + item.LastName.AddDoubleQuote() + " AS " + query];
        }
        if (item.Type == "materializedview")
        {
            return ["CREATE MATERIALIZED VIEW " + item.Schema.AddDoubleQuote() + "." + item.LastName.AddDoubleQuote() + " AS " + query];
        }
        if (item.Type == "function")
        {
            return [query];
        }
        List<string> sequences = [];
        foreach (RowInterface row in item.WillInsertColumns)
        {
            if (row.LastRaw("new_sequence") is not { } newSequence || string.IsNullOrWhiteSpace(newSequence)) continue;
            var line = "CREATE SEQUENCE IF NOT EXISTS " + StringUtils.DoubleQuote(item.Schema) + "." + StringUtils.DoubleQuote(newSequence) + ";";
            sequences.Add(line);
        }
        var createQuery = "CREATE TABLE " + item.Schema.AddDoubleQuote() + "." + item.LastName.AddDoubleQuote() + " (";
        foreach (RowInterface row in item.WillInsertColumns)
        {
            if (row.LastRaw("column_name") is not { } name) continue;
            if (row.LastRaw("data_type") is not { } dataType) continue;
            createQuery += name.AddDoubleQuote() + " " + dataType;
            if (row.LastRaw("is_nullable") is { } isNullable && isNullable == "NO") createQuery += " NOT NULL";
            // A column_default constant of "DEFAULT" means no default clause. A constant starting
            // with nextval(' is inserted verbatim; any other constant goes through Escape, which
            // adds no quotes.
            if (row.Constant("column_default") is { } columnDefaultConstant)
            {
                if (columnDefaultConstant != "DEFAULT")
                {
                    if (columnDefaultConstant.StartsWith("nextval('"))
                        createQuery += " DEFAULT " + columnDefaultConstant;
                    else createQuery += " DEFAULT " + Escape(columnDefaultConstant);
                }
            }
            else if (row.LastRaw("column_default") is { } columnDefault)
            {
                // Plain defaults are inserted unquoted for numeric types. For time or date types
                // they are quoted only when they start with a digit: "12:30:00" is quoted, while
                // "now()" stays a function call. Any other type is always quoted.
                if (dataType.StartsWith("int") || dataType.StartsWith("float") || dataType.StartsWith("numeric") ||
                    dataType.StartsWith("real") || dataType.StartsWith("integer"))
                {
                    createQuery += " DEFAULT " + columnDefault;
                }
                else if (dataType.Contains("time") || dataType.Contains("date"))
                {
                    // For an empty default, FirstOrDefault yields '\0', which does not parse as an
                    // int, so the empty text is inserted unquoted.
                    if (int.TryParse(columnDefault.FirstOrDefault().ToString(), out _))
                        createQuery += " DEFAULT " + columnDefault.AddSingleQuote();
                    else createQuery += " DEFAULT " + columnDefault;
                }
                else
                {
                    createQuery += " DEFAULT " + columnDefault.AddSingleQuote();
                }
            }
            createQuery += ",";
        }
        // Removes the comma left after the last column before the primary key and the closing
        // parenthesis are added.
        createQuery = createQuery.TrimEnd(',');
        if (item.LastPrimary?.Count > 0)
        {
            var columns = DatabaseUtils.AddDoubleQuoteColumns(item.LastPrimary);
            createQuery += ", PRIMARY KEY (" + string.Join(", ", [columns]) + ")";
        }
        createQuery += ");";
        sequences.Add(createQuery);
        return sequences;
    }

    /// <summary>
    /// The object keyword comes from GetTypeString. CASCADE is added only for tables that request
    /// it.
    /// </summary>
    public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
    {
        var query = "DROP " + item.GetTypeString() + " " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote();
        if (item.WillCascade && item.Type == "table") query += " CASCADE";
        query += ";";
        return [query];
    }

    /// <summary>
    /// Always uses ALTER TABLE ... RENAME TO. A null EditedName is turned into "" before quoting.
    /// </summary>
    public List<string> RenameItemQuery(SQLItem item)
    {
        var query = "ALTER TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " RENAME TO " + (item.EditedName ?? "").AddDoubleQuote() + ";";
        return [query];
    }

    /// <summary>
    /// Drops the existing constraint first, then adds the edited key. An empty EditedPrimary
    /// therefore only drops the key, and a table with no constraint name only gets the ADD.
    /// </summary>
    private List<string> UpdatePrimaryItemQuery(SQLItem item)
    {
        List<string> queries = [];
        if (item.PrimaryConstraint != null)
        {
            var dropQuery = "ALTER TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " DROP CONSTRAINT " + item.PrimaryConstraint.AddDoubleQuote() + ";";
            queries.Add(dropQuery);
        }
        if (item.EditedPrimary?.Count > 0)
        {
            var query  = DatabaseUtils.AddDoubleQuoteColumns(item.EditedPrimary);
            var addQuery = "ALTER TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " ADD PRIMARY KEY (" + string.Join(",", [query]) + ");";
            queries.Add(addQuery);
        }
        return queries;
    }

    /// <summary>
    /// Statement order: per updated column a DROP, or else rename, type, nullability, default and
    /// comment. Then each inserted column's sequence and ADD COLUMN, then the primary-key change,
    /// then comments on the new columns (which need the columns to exist), then index drops or
    /// rebuilds, and finally new indexes.
    /// </summary>
    public List<string> AlterItemQuery(SQLItem item)
    {
        List<string> lines = [];
        foreach (RowInterface row in item.WillUpdateColumns)
        {
            if (row.WillDelete)
            {
                List<string> drops = AlterColumnDropColumnQuery(item, row);
                lines.AddRange(drops);
            }
            else
            {
                // The rename comes first because the type, nullability and default statements that
                // follow name the column through LastRaw("column_name") rather than Raw.
                if (row.IsModified("column_name"))
                {
                    List<string> alters = AlterColumnRenameColumnQuery(item, row);
                    lines.AddRange(alters);
                }
                if (row.IsModified("data_type"))
                {
                    List<string> alters = AlterColumnDataTypeColumnQuery(item, row);
                    lines.AddRange(alters);
                }
                if (row.IsModified("is_nullable"))
                {
                    List<string> alters = AlterColumnSetIsNullQuery(item, row);
                    lines.AddRange(alters);
                }
                if (row.IsModified("column_default"))
                {
                    List<string> alters = AlterColumnSetDefaultQuery(item, row);
                    lines.AddRange(alters);
                }
                if (row.IsModified("comment"))
                {
                    List<string> alters = AlterColumnSetCommentQuery(item, row);
                    lines.AddRange(alters);
                }
            }
        }
        List<string> commentsOnInsertedColumns = [];
        foreach (RowInterface row in item.WillInsertColumns)
        {
            var newSequenceQuery = AlterColumnCreateSeqQuery(item, row);
            if (!string.IsNullOrEmpty(newSequenceQuery)) lines.Add(newSequenceQuery);
            var insert = AlterColumnInsertColumnQuery(item, row);
            if (!string.IsNullOrEmpty(insert)) lines.Add(insert);
            var commentQuery = AddColumnCommentQuery(item, row);
            if (!string.IsNullOrEmpty(commentQuery)) commentsOnInsertedColumns.Add(commentQuery);
        }
        // SequenceEqual is order-sensitive, so reordering the same key columns also counts as a
        // change and rebuilds the key.
        if (item.EditedPrimary is { } editedPrimaries && !editedPrimaries.SequenceEqual(item.Primary))
        {
            List<string> alters = UpdatePrimaryItemQuery(item);
            lines.AddRange(alters);
        }
        lines.AddRange(commentsOnInsertedColumns);
        // An index row whose only edit is its comment gets only COMMENT ON INDEX. Any other edited
        // field drops and recreates the index, and its comment is reapplied afterwards.
        List<string> noReIndexColumns = ["comment"];
        foreach (RowInterface row in item.WillUpdateIndices)
        {
            if (row.WillDelete)
            {
                List<string> drops = DropIndexQuery(item, row);
                lines.AddRange(drops);
            }
            else
            {
                if (row.IsModifiedExcept(noReIndexColumns))
                {
                    List<string> updates = UpdateIndexQuery(item, row);
                    lines.AddRange(updates);
                }
                List<string> comments = CommentIndexQuery(item, row);
                lines.AddRange(comments);
            }
        }
        foreach (RowInterface row in item.WillInsertIndices)
        {
            List<string> inserts = InsertIndexQuery(item, row);
            lines.AddRange(inserts);
        }
        return lines;
    }

    /// <summary>
    /// A missing type becomes "unknown". Default handling matches InsertItemQuery, except that a
    /// constant other than "DEFAULT" is inserted verbatim without Escape.
    /// </summary>
    private string AlterColumnInsertColumnQuery(SQLItem item, RowInterface row)
    {
        var columnName = row.EditedRaw("column_name") ?? "";
        var dataType   = row.EditedRaw("data_type") ?? "unknown";
        var defaults   = row.EditedRaw("column_default");
        var statement  = "ALTER TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " ADD COLUMN " + columnName.AddDoubleQuote() + " " + dataType;
        if (row.EditedRaw("is_nullable") is { } isNullable && isNullable.ToUpper() == "NO")
        {
            statement += " NOT NULL";
        }
        if (row.Constant("column_default") is { } constant)
        {
            if (constant != "DEFAULT")
            { 
                statement += " DEFAULT " + constant + "";      
            }
        }
        else if (defaults != null)
        {
            if (dataType.StartsWith("int") || dataType.StartsWith("float") || dataType.StartsWith("numeric") || dataType.StartsWith("real") || dataType.StartsWith("integer"))
            {
		        statement += " DEFAULT " + defaults;
            }
            else if (dataType.Contains("time") || dataType.Contains("date"))
            {
			    if (int.TryParse(defaults.FirstOrDefault().ToString(), out _))
				    statement += " DEFAULT " + DatabaseUtils.AddSingleQuote(defaults);
                else statement += " DEFAULT " + defaults;
            }
            else
            {
                statement += " DEFAULT " + DatabaseUtils.AddSingleQuote(defaults);
            }
        }
        statement += ";";
        return statement;
    }

    /// <summary>
    /// Returns "" when the row has no sequence name, and AlterItemQuery then adds nothing.
    /// </summary>
    private string AlterColumnCreateSeqQuery(SQLItem item, RowInterface row)
    {
        if (row.LastRaw("new_sequence") is { } newSequence && !string.IsNullOrWhiteSpace(newSequence))
        {
            return $"CREATE SEQUENCE IF NOT EXISTS {StringUtils.DoubleQuote(item.Schema)}.{StringUtils.DoubleQuote(newSequence)};";
        }
        return "";
    }

    private List<string> AlterColumnDropColumnQuery(SQLItem item, RowInterface row)
    {
        var columnName = row.Raw("column_name");
        var query      = "ALTER TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " DROP COLUMN " + (columnName ?? "").AddDoubleQuote() + ";";
        return [ query ];
    }

    private List<string> AlterColumnRenameColumnQuery(SQLItem item, RowInterface row)
    {
        var oldName     = row.Raw("column_name");
        var newName     = row.EditedRaw("column_name");
        var query       = "ALTER TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " RENAME COLUMN " + (oldName ?? "").AddDoubleQuote() + " TO " + (newName ?? "").AddDoubleQuote() + ";";
        return [ query ];
    }

    /// <summary>
    /// The new type text from LastRaw is inserted verbatim after SET DATA TYPE.
    /// </summary>
    private List<string> AlterColumnDataTypeColumnQuery(SQLItem item, RowInterface row)
    {
        var columnName = row.LastRaw("column_name");
        var dataType   = row.LastRaw("data_type");
        var query      = "ALTER TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " ALTER COLUMN " + (columnName ?? "").AddDoubleQuote() + " SET DATA TYPE " + dataType + ";";
        return [ query ];
    }

    /// <summary>
    /// An edited is_nullable starting with "N" (such as "NO") gives SET NOT NULL. Any other or
    /// missing value gives DROP NOT NULL. No column name gives no statement.
    /// </summary>
    private List<string> AlterColumnSetIsNullQuery(SQLItem item, RowInterface row)
    {
        if (row.LastRaw("column_name") is { } columnName)
        {
            var query = "ALTER TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " ";
            query     += "ALTER COLUMN " + columnName.AddDoubleQuote() + " ";
            if (row.EditedRaw("is_nullable") is { } isNullable && isNullable.ToUpper().StartsWith("N"))
                query += "SET NOT NULL";
            else query                                                        += "DROP NOT NULL";
            query += ";";
            return [query];
        }

        return [];
    }

    /// <summary>
    /// Creates the row's new sequence first when one is named. A constant other than "DEFAULT" is
    /// set verbatim and a null default drops it. Otherwise the same numeric, time/date and quoted
    /// rules as InsertItemQuery apply, with the type lowercased.
    /// </summary>
    private List<string> AlterColumnSetDefaultQuery(SQLItem item, RowInterface row)
    {
        List<string> lines = [];
        if (row.LastRaw("column_name") is { } columnName)
        {
            if (row.LastRaw("new_sequence") is { } newSequenceName && !string.IsNullOrWhiteSpace(newSequenceName))
            {
                var statement = $"CREATE SEQUENCE IF NOT EXISTS {StringUtils.DoubleQuote(item.Schema)}.{StringUtils.DoubleQuote(newSequenceName)};";
                lines.Add(statement);
            }
            var query     = "ALTER TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " ";
            query         += "ALTER COLUMN " + columnName.AddDoubleQuote() + " ";
            var columnDefault = row.LastRaw("column_default");
            var dataType      = row.LastRaw("data_type")?.ToLower() ?? "";
            if (row.Constant("column_default") is { } constant && constant != "DEFAULT")
            {
                query += "SET DEFAULT " + constant + ";";
            }
            else if (columnDefault == null)
            {
                query += "DROP DEFAULT";
            }
            else if (dataType.StartsWith("int") || dataType.StartsWith("float") || dataType.StartsWith("numeric") || dataType.StartsWith("real") || dataType.StartsWith("integer") || dataType.StartsWith("real") || dataType.StartsWith("integer"))
            {
                query += "SET DEFAULT " + columnDefault + ";";
            }
            else if (dataType.Contains("time") || dataType.Contains("date"))
            {
                if (int.TryParse(columnDefault.FirstOrDefault().ToString(), out _))
                    query += "SET DEFAULT " + columnDefault.AddSingleQuote() + ";";
                else query += "SET DEFAULT " + columnDefault + ";";
            }
            else
            {
                query += "SET DEFAULT " + columnDefault.AddSingleQuote() + ";";
            }
            lines.Add(query);
        }
        return lines;
    }

    /// <summary>
    /// Returns "" for an empty comment or an unnamed column, and AlterItemQuery skips it then.
    /// Otherwise the comment is single-quoted onto the column's edited name.
    /// </summary>
    private string AddColumnCommentQuery(SQLItem item, RowInterface row)
    {
        var comment    = row.LastRaw("comment");
        var columnName = row.EditedRaw("column_name");
        if (string.IsNullOrEmpty(comment) || columnName == null) return "";
        return "COMMENT ON COLUMN " + NameForQuery(item) + "." + DatabaseUtils.AddDoubleQuote(columnName) + " IS " + comment.AddSingleQuote() + ";";
    }

    /// <summary>
    /// A missing comment becomes "" through ??, so the statement sets an empty comment. A missing
    /// or empty column name produces nothing.
    /// </summary>
    private List<string> AlterColumnSetCommentQuery(SQLItem item, RowInterface row)
    {
        List<string> lines      = [];
        var columnName = row.LastRaw("column_name");
        var comment    = row.LastRaw("comment") ?? "";
        if (columnName is null or "") return [];
        if (comment is null)
        {
            lines.Add("COMMENT ON COLUMN " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + "." + columnName.AddDoubleQuote() + " IS NULL");
        }
        else
        {
            lines.Add("COMMENT ON COLUMN " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + "." + columnName.AddDoubleQuote() + " IS " + comment.AddSingleQuote() + ";");
        }
        return lines;
    }

    /// <summary>
    /// Wraps LastCreationStatement in CREATE OR REPLACE VIEW for the existing schema and name.
    /// </summary>
    public List<string>? AlterTableUpdateViewQuery(SQLItem item)
    {
        List<string> lines = [];
        lines.Add("CREATE OR REPLACE VIEW " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " AS " + item.LastCreationStatement);
        return lines;
    }

    /// <summary>
    /// The stored function statement is returned unchanged as the only command.
    /// </summary>
    public List<string>? AlterTableUpdateFunctionQuery(SQLItem item) => [item.LastCreationStatement];

    /// <summary>
    /// Uses Raw, the index's current name. Below version 9 the index is dropped as a table
    /// constraint; otherwise by a schema-qualified DROP INDEX.
    /// </summary>
    private List<string> DropIndexQuery(SQLItem item, RowInterface row)
    {
        var indexName = row.Raw("index_name") ?? "";
        var query     = StringUtils.GetPGVersion(Version) < 9 ? "ALTER TABLE " + NameForQuery(item) + " DROP CONSTRAINT " + indexName.AddDoubleQuote() + ";" :
                        "DROP INDEX " + item.Schema.AddDoubleQuote() + "." + indexName.AddDoubleQuote() + ";";
        return [query];
    }

    /// <summary>
    /// Drops under the old Raw name and recreates from the LastRaw values, so one rebuild also
    /// applies a rename.
    /// </summary>
    private List<string> UpdateIndexQuery(SQLItem item, RowInterface row)
    {
        List<string> lines  = DropIndexQuery(item, row);
        lines.AddRange(InsertIndexQuery(item, row));
        return lines;
    }

    /// <summary>
    /// Splits the comma list from TableIndexQuery. With no name given, it builds table_columns_idx:
    /// table orders with columns "a,b" gives "orders_a_b_idx". An is_unique value starting with 't'
    /// makes the index UNIQUE, and a missing algorithm becomes BTREE.
    /// </summary>
    private List<string> InsertIndexQuery(SQLItem item, RowInterface row)
    {
        List<string> columns = DatabaseUtils.Trim((row.LastRaw("column_name") ?? "").Split(',').ToList());
        var indexName    = row.LastRaw("index_name");
        if(indexName == null || indexName == "")
            indexName = item.Name + "_" + string.Join("_", columns) + "_idx";
        columns            = columns.FindAll(column => !string.IsNullOrEmpty(column)).Select(DatabaseUtils.AddDoubleQuoteIfNeeded).ToList();
        var isUnique       = row.LastRaw("is_unique");
        var modifier       = isUnique?.ToLower().FirstOrDefault() is 't' ? "UNIQUE INDEX" : "INDEX";
        var type           = row.LastRaw("index_algorithm");
        if(type == null || type == "") type = "BTREE";
        // Below version 9 the index is built as a UNIQUE table constraint. A condition is appended
        // after WHERE when columns exist, and bare otherwise.
        var query = StringUtils.GetPGVersion(Version) < 9 ? "ALTER TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " ADD CONSTRAINT " + indexName.AddDoubleQuote() + " UNIQUE" :
                    "CREATE " + modifier + " " + indexName.AddDoubleQuote() + " ON " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " USING " + type;
        if (columns.Count > 0)
            query += " (" + string.Join(",", columns) + ")";
        if (row.LastRaw("condition") is { } condition && !string.IsNullOrEmpty(condition))
            query += columns.Count == 0 ? $" {condition}" : $" WHERE {condition}";
        query += ";";
        return [ query ];
    }

    /// <summary>
    /// A null comment gives IS NULL, which clears it. A missing index name gives no statement.
    /// </summary>
    private List<string> CommentIndexQuery(SQLItem item, RowInterface row)
    {
        List<string> lines = [];
        var indexName = row.LastRaw("index_name");
        var comment = row.LastRaw("comment");
        if(indexName == null || indexName == "") return lines;
        if (comment is null)
        {
            lines.Add("COMMENT ON INDEX " + item.Schema.AddDoubleQuote() + "." + indexName.AddDoubleQuote() + " IS NULL;");
        }
        else
        {
            lines.Add("COMMENT ON INDEX " + item.Schema.AddDoubleQuote() + "." + indexName.AddDoubleQuote() + " IS " + comment.AddSingleQuote() + ";");
        }
        return lines;
    }

    /// <summary>
    /// Each dictionary is one group of encoding keys mapped to display labels. The "" key means
    /// keep the default encoding, matching the "" value Connect resets Encoding to.
    /// </summary>
    public List<Dictionary<string, string>> SupportedEncodings()
    {
        return new List<Dictionary<string, string>>
        {
            new() { { "", "Default" } },
            new() { { "UTF8", "UTF8 - all" } },
            new()
            {
                { "EUC_CN", "EUC_CN - Simplified Chinese" },
                { "EUC_JP", "EUC_JP - Japanese" },
                { "EUC_JIS_2004", "EUC_JIS_2004 - Japanese" },
                { "EUC_KR", "EUC_KR - Korean" },
                { "EUC_TW", "EUC_TW - Traditional Chinese, Taiwanese" }
            },
            new()
            {
                { "ISO_8859_5", "ISO_8859_5 - Latin/Cyrillic" },
                { "ISO_8859_6", "ISO_8859_6 - Latin/Arabic" },
                { "ISO_8859_7", "ISO_8859_7 - Latin/Greek" },
                { "ISO_8859_8", "ISO_8859_8 - Latin/Hebrew" }
            },
            new()
            {
                { "KOI8R", "KOI8R - Cyrillic (Russian)" },
                { "KOI8U", "KOI8U - Cyrillic (Ukrainian)" }
            },
            new()
            {
                { "LATIN1", "LATIN1 - Western European" },
                { "LATIN2", "LATIN2 - Central European" },
                { "LATIN3", "LATIN3 - South European" },
                { "LATIN4", "LATIN4 - North European" },
                { "LATIN5", "LATIN5 - Turkish" },
                { "LATIN6", "LATIN6 - Nordic" },
                { "LATIN7", "LATIN7 - Baltic" },
                { "LATIN8", "LATIN8 - Celtic" },
                { "LATIN9", "LATIN9 - LATIN1 with Euro and accents" },
                { "LATIN10", "LATIN10 - Romanian" }
            },
            new()
            {
                { "WIN866", "WIN866 - Cyrillic" },
                { "WIN1250", "WIN1250 - Central European" },
                { "WIN1251", "WIN1251 - Cyrillic" },
                { "WIN1252", "WIN1252 - Western European" },
                { "WIN1253", "WIN1253 - Greek" },
                { "WIN1254", "WIN1254 - Turkish" },
                { "WIN1255", "WIN1255 - Hebrew" },
                { "WIN1256", "WIN1256 - Arabic" },
                { "WIN1257", "WIN1257 - Baltic" },
                { "WIN1258", "WIN1258 - Vietnamese" }
            }
        };
    }

    /// <summary>
    /// Returns the applied encoding, or "" when there is no connection or the change is refused. In
    /// that case Encoding keeps its previous value.
    /// </summary>
    public string ChangeEncoding(string encoding)
    {
        if (_connection != null && _connection.ChangeEncoding(encoding))
        {
            Encoding = encoding;
            return encoding;
        }
        return "";
    }

    public string CurrentEncoding() => Encoding;

// MARK: Postgres has support process list views

    public bool CanKillQuery => true;

    /// <summary>
    /// Below version 9 it lists running rows from stv_recents. Otherwise it lists non-idle
    /// pg_stat_activity rows, newest first, leaving out the monitoring query itself.
    /// </summary>
    public List<string> ProcessListQuery(List<string> databases)
    {
        if (StringUtils.GetPGVersion(Version) < 9)
            return ["select * from stv_recents where status='Running';"];
        return ["select * from pg_stat_activity where state!='idle' and query not ilike'%pg_stat_activity%' order by query_start desc;"];
    }

    /// <summary>
    /// pg_cancel_backend cancels the running query of each pid but keeps the session open. Rows
    /// without a pid are skipped.
    /// </summary>
    public List<string> KillProcessQuery(List<RowInterface> rows)
    {
        List<string> queries = [];
        foreach (RowInterface row in rows)
        {
            if (row.Raw("pid") is not { } pid) continue;
            var cancelQuery = "SELECT pg_cancel_backend(" + pid + ");";
            queries.Add(cancelQuery);
        }
        return queries;
    }

// MARK: Clone item

    public List<string>? CloneItemQuery(SQLItem item)
    {
        string query;
        if (item.WillCloneWithData)
        {
            query = "CREATE TABLE " + item.Schema.AddDoubleQuote() + "." + item.WillCloneWithName.AddDoubleQuote() + " AS TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + ";";
        }
        else
        {
            query = "CREATE TABLE " + item.Schema.AddDoubleQuote() + "." + item.WillCloneWithName.AddDoubleQuote() + " AS TABLE " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " WITH NO DATA;";
        }
        return [query];
    }

    /// <summary>
    /// Below version 9 information_schema gives one row per column pair, with no on_update or
    /// on_delete columns, so those become "". Otherwise pg_constraint gives one row per constraint,
    /// with comma lists of quoted column names and action words.
    /// </summary>
    private string TableForeignKeyQuery(SQLItem item)
    {
        if (StringUtils.GetPGVersion(Version) < 9)
            return "SELECT kcu.table_schema AS child_schema,kcu.table_name AS child_name,rel_kcu.table_schema parent_schema,rel_kcu.table_name AS parent_name,kcu.column_name AS child_column,rel_kcu.column_name AS parent_column,kcu.constraint_name AS constraint_name FROM information_schema.table_constraints tco LEFT JOIN information_schema.key_column_usage kcu ON tco.constraint_schema=kcu.constraint_schema AND tco.constraint_name=kcu.constraint_name LEFT JOIN information_schema.referential_constraints rco ON tco.constraint_schema=rco.constraint_schema AND tco.constraint_name=rco.constraint_name LEFT JOIN information_schema.key_column_usage rel_kcu ON rco.unique_constraint_schema=rel_kcu.constraint_schema AND rco.unique_constraint_name=rel_kcu.constraint_name AND kcu.ordinal_position=rel_kcu.ordinal_position WHERE kcu.table_schema=" + item.Schema.AddSingleQuote() + " AND kcu.table_name=" + item.Name.AddSingleQuote() + " AND tco.constraint_type='FOREIGN KEY' ORDER BY kcu.ordinal_position;";
        return "SELECT c.conname AS constraint_name,tf.schema AS child_schema,tf.name AS child_name,(SELECT STRING_AGG(QUOTE_IDENT(a.attname),','ORDER BY t.seq)FROM(SELECT ROW_NUMBER()OVER(ROWS UNBOUNDED PRECEDING)AS seq,attnum FROM UNNEST(c.conkey)AS t(attnum))AS t INNER JOIN pg_attribute AS a ON a.attrelid=c.conrelid AND a.attnum=t.attnum)AS child_column,tt.schema as parent_schema,tt.name AS parent_name,(SELECT STRING_AGG(QUOTE_IDENT(a.attname),','ORDER BY t.seq)FROM(SELECT ROW_NUMBER()OVER(ROWS UNBOUNDED PRECEDING)AS seq,attnum FROM UNNEST(c.confkey)AS t(attnum))AS t INNER JOIN pg_attribute AS a ON a.attrelid=c.confrelid AND a.attnum=t.attnum)AS parent_column,CASE confupdtype WHEN'r'THEN'restrict'WHEN'c'THEN'cascade'WHEN'n'THEN'set null'WHEN'd'THEN'set default'WHEN'a'THEN'no action'ELSE NULL END AS on_update,CASE confdeltype WHEN'r'THEN'restrict'WHEN'c'THEN'cascade'WHEN'n'THEN'set null'WHEN'd'THEN'set default'WHEN'a'THEN'no action'ELSE NULL END AS on_delete FROM pg_catalog.pg_constraint AS c INNER JOIN(SELECT pg_class.oid,QUOTE_IDENT(pg_namespace.nspname)as schema,QUOTE_IDENT(pg_class.relname)AS name FROM pg_class INNER JOIN pg_namespace ON pg_class.relnamespace=pg_namespace.oid)AS tf ON tf.oid=c.conrelid INNER JOIN(SELECT pg_class.oid,QUOTE_IDENT(pg_namespace.nspname)as schema,QUOTE_IDENT(pg_class.relname)AS name FROM pg_class INNER JOIN pg_namespace ON pg_class.relnamespace=pg_namespace.oid)AS tt ON tt.oid=c.confrelid WHERE tf.oid=" + item.Oid.AddSingleQuote() + " AND c.contype='f';";
    }

    /// <summary>
    /// Rows first pass through DatabaseHelper.PreprocesRows with the two column-list fields and the
    /// five identity fields. Rows missing any parent or child field are skipped. Quoting is
    /// stripped from names, and actions are uppercased so "no action" matches the NO ACTION check
    /// in the statement builders.
    /// </summary>
    public void LoadTableForeignKey(SQLItem item)
    {
        if (_connection == null) return;
        var query    = TableForeignKeyQuery(item);
        var result   = _connection.Execute(new QueryParams(query));
        var fkMap = new Dictionary<string, List<SQLForeignKey>>();
        foreach (RowInterface row in DatabaseHelper.PreprocesRows(result.Rows,
                     ["parent_column","child_column"], 
                     ["constraint_name", "child_schema", "child_name", "parent_schema", "parent_name"]))
        {
            if (row.Raw("parent_schema") == null || row.Raw("parent_name") == null || row.Raw("parent_column") == null || row.Raw("child_schema") == null || row.Raw("child_name") == null || row.Raw("child_column") == null) continue;
            var parentSchema    = (row.Raw("parent_schema")?.RemoveQuoteAndEscape()) ?? "";
            var parentName      = (row.Raw("parent_name")?.RemoveQuoteAndEscape()) ?? "";
            var parentColumn    = row.Raw("parent_column")?.Split(',') ?? [];
            var childSchema     = (row.Raw("child_schema")?.RemoveQuoteAndEscape()) ?? "";
            var childName       = (row.Raw("child_name")?.RemoveQuoteAndEscape()) ?? "";
            var childColumn     = row.Raw("child_column")?.Split(',').ToList() ?? [];
            var constraintName  = row.Raw("constraint_name") ?? "";
            var onUpdate        = row.Raw("on_update") ?? "";
            var onDelete        = row.Raw("on_delete") ?? "";
            // Keys are grouped by child "schema.name", and only the group for this item is kept.
            // With no match ForeignKeys becomes empty.
            if (!fkMap.ContainsKey(childSchema + "." + childName)) fkMap.Add(childSchema + "." + childName, []);
            List<SQLForeignKey> keys = fkMap[childSchema + "." + childName];
            SQLForeignKey key = new(constraintName, parentSchema, parentName, parentColumn.Select(col => col.RemoveQuoteAndEscape()).ToList(), childSchema, childName, childColumn.Select(col => col.RemoveQuoteAndEscape()).ToList(), onUpdate.ToUpper(), onDelete.ToUpper());
            keys.Add(key);
        }
        if (fkMap.Count > 0 && fkMap.ContainsKey(item.Schema + "." + item.Name))
            item.ForeignKeys = fkMap[item.Schema + "." + item.Name];
        else
            item.ForeignKeys = [];
    }
    public bool CanIgnoreForeignKeyOnDelete           => false;
    public bool CanCascadeOnDelete                    => true;
    public bool CanRestartIdentityOnTruncate          => true;
    public bool CanCascadeOnTruncate                  => true;
    public bool ShouldDisableForeignKeyCheck          => false;
    public bool CanCreateTable                        => true;
    public bool CanCreateView                         => true;
    public bool CanCreateMaterializedView             => true;
    public bool CanCreateFunction                     => true;
    public bool HasUserManagement                     => false;

    /// <summary>
    /// Maps display names to the keys of the bundled backup tool versions.
    /// </summary>
    public Dictionary<string, string> VersionsSupported() => new()
    {
        { "PostgreSQL 14.0", "pg_14.0" },
        { "PostgreSQL 13.0", "pg_13.0" },
        { "PostgreSQL 12.1", "pg_12.1" },
        { "PostgreSQL 11.6", "pg_11.6" }
    };

    /// <summary>
    /// Options offered for dumps; DumpDatabaseDefaultOptions preselects only --format=custom.
    /// </summary>
    public List<string> DumpDatabaseOptions() => ["--data-only", "--clean", "--create", "--no-owner", "--schema-only", "--format=custom"];

    public List<string> DumpDatabaseDefaultOptions() => ["--format=custom"];

    /// <summary>
    /// Options offered for restores; the default runs the restore as a single transaction.
    /// </summary>
    public List<string> RestoreDatabaseOptions() => ["--data-only", "--clean", "--create", "--exit-on-error", "--no-owner", "--schema-only", "--single-transaction"];

    public List<string> RestoreDatabaseDefaultOptions() => ["--single-transaction"];

    public bool SupportBackupAndRestore => true;

    public bool AllowAlterColumnPosition { get; } = true;

    /// <summary>
    /// Drops the constraint by name from the child table that owns it.
    /// </summary>
    public List<string> AlterTableDeleteContraint(SQLForeignKey key)
    {
        List<string> commands =
        [
            "ALTER TABLE " + key.ChildSchema.AddDoubleQuote() + "." + key.ChildName.AddDoubleQuote() + " DROP CONSTRAINT " + key.ConstraintName.AddDoubleQuote() + ";"
        ];
        return commands;
    }

    /// <summary>
    /// Builds the foreign key on the child table. NO ACTION and empty actions are left out, as in
    /// TableCreationStatement.
    /// </summary>
    public List<string> AlterTableInsertConstraint(SQLForeignKey key)
    {
        var columns = string.Join(",", key.ChildColumns.Select(column => column.AddDoubleQuote()));
        var reference = string.Join(",", key.ParentColumns.Select(column => column.AddDoubleQuote()));
        var command = "ALTER TABLE " + key.ChildSchema.AddDoubleQuote() + "." + key.ChildName.AddDoubleQuote() + " ADD FOREIGN KEY (" + columns + ") REFERENCES " + key.ParentSchema.AddDoubleQuote() + "." + key.ParentName.AddDoubleQuote() + " (" + reference + ")";
        if (!string.IsNullOrEmpty(key.OnUpdate) && key.OnUpdate != "NO ACTION")
            command += " ON UPDATE " + key.OnUpdate;
        if (!string.IsNullOrEmpty(key.OnDelete) && key.OnDelete != "NO ACTION")
            command += " ON DELETE " + key.OnDelete;
        return [command + ";"];
    }

    public bool SupportSQLExportOptions => true;

    public bool SupportLimitQueryRowsReturned => true;

    /// <summary>
    /// Owner, name and estimated row count for tables, views and materialized views (relkind r, v,
    /// m) in one schema.
    /// </summary>
    public List<string> AllTableStatistics(string database, string schema)
    {
        return ["SELECT pg_catalog.pg_get_userbyid(relowner)AS owner,relname AS name,reltuples::int8 AS estimated_row FROM pg_class c JOIN pg_catalog.pg_namespace n ON n.oid=c.relnamespace WHERE nspname=" + schema.SingleQuote() + "AND relkind IN('r','v','m');"];
    }

    /// <summary>
    /// Same fields as AllTableStatistics, narrowed to one relation.
    /// </summary>
    public List<string> TableStatistic(string database, SQLItem item)
    {
        List<string> queries   = [];
        queries.Add("SELECT pg_catalog.pg_get_userbyid(relowner) AS owner, relname AS name, reltuples :: int8 AS estimated_row FROM pg_class c JOIN pg_catalog.pg_namespace n ON n.oid = c.relnamespace WHERE nspname = " + item.Schema.SingleQuote() + " AND relname=" + item.Name.SingleQuote() + " AND relkind IN('r','v','m');");
        return queries;
    }

    public List<string> TableOverview(string database, string schema)
    {
        return ["SELECT pg_catalog.pg_get_userbyid(relowner)AS owner,relname AS name,reltuples::int8 AS estimated_row FROM pg_class c JOIN pg_catalog.pg_namespace n ON n.oid=c.relnamespace WHERE nspname=" + schema.SingleQuote() + "AND relkind IN('r','v','m');"];
    }
    
    /// <summary>
    /// "materializedview" in any case becomes MATERIALIZED VIEW, and other types are uppercased, so
    /// "view" gives VIEW. A null edited comment is written as ''.
    /// </summary>
    public List<string>? AlterTableCommentOnTableQuery(SQLItem item)
    {
        var comment = item.EditedComment ?? "";
        var type    = string.Equals(item.Type, "materializedview", StringComparison.OrdinalIgnoreCase) ? "MATERIALIZED VIEW" : (item.Type ?? "").ToUpper();
        var query   = $"COMMENT ON {type} " + item.Schema.AddDoubleQuote() + "." + item.Name.AddDoubleQuote() + " IS " + comment.SingleQuote() + ";";
        return [query];
    }
    public bool AllowCommentOnTable => true;
    
    /// <summary>
    /// Loads the primary key and then the foreign keys, discards LoadPrimary's response, and sets
    /// MetaLoaded once both calls return.
    /// </summary>
    public void LoadItemMetaData(SQLItem item)
    {
        LoadPrimary(item);
        LoadTableForeignKey(item);
        item.MetaLoaded = true;
    }

    /// <summary>
    /// Schema-qualified name with both parts passed through DoubleQuote.
    /// </summary>
    private string NameForQuery(SQLItem item)
    {
        return item.Schema.DoubleQuote() + "." + item.Name.DoubleQuote(); 
    }

    #region Table Trigger for Redshift
    public bool HasTrigger => true;

    /// <summary>
    /// The columns are aliased to name, event, timing and statement, the fields that
    /// AlterTableInsertTrigger and AlterTableUpdateTrigger read.
    /// </summary>
    public List<string> TableTriggerQuery(SQLItem item)
    {
        var qs = "SELECT trigger_name as name,event_manipulation as event,action_timing as timing,action_statement as statement FROM information_schema.triggers as t WHERE event_object_table=" + item.Name.SingleQuote() + " AND event_object_schema=" + item.Schema.SingleQuote() + ";";
        List<string> queries = [qs];
        return queries;
    }

    /// <summary>
    /// Needs all four fields, otherwise it returns no statement. FOR EACH ROW is always used, and
    /// the statement text is inserted verbatim.
    /// </summary>
    public List<string> AlterTableInsertTrigger(SQLItem item, RowInterface row)
    {
        List<string> queries = [];
        if (row.LastRaw("name") is not { } name) return queries;
        if (row.LastRaw("statement") is not { } statement) return queries;
        if (row.LastRaw("timing") is not { } timing) return queries;
        if (row.LastRaw("event") is not { } evt) return queries;
        queries.Add("CREATE TRIGGER " + name.DoubleQuote() + " " + timing + " " + evt + " ON " + NameForQuery(item) + " FOR EACH ROW " + statement + ";");
        return queries;
    }

    /// <summary>
    /// Drops the trigger under its Raw name and recreates it from the LastRaw values unless the row
    /// is marked for deletion. All four fields must still be present even when the row is only
    /// being deleted.
    /// </summary>
    public List<string> AlterTableUpdateTrigger(SQLItem item, RowInterface row)
    {
        List<string> queries = [];
        if (row.Raw("name") is not { } oldName) return queries;
        if (row.LastRaw("name") is not { } name) return queries;
        if (row.LastRaw("statement") is not { } statement) return queries;
        if (row.LastRaw("timing") is not { } timing) return queries;
        if (row.LastRaw("event") is not { } evt) return queries;
        var dropQuery = "DROP TRIGGER " + oldName.DoubleQuote() + " ON " + NameForQuery(item) + ";";
        queries.Add(dropQuery);
        if (!row.WillDelete)
        {
            var query = "CREATE TRIGGER " + name.DoubleQuote() + " " + timing + " " + evt + " ON " + NameForQuery(item) + " FOR EACH ROW " + statement + ";";
            queries.Add(query);
        }
        return queries;
    }
    #endregion
    /// <summary>
    /// Fixed capability flags.
    /// </summary>
    public bool HasCrossDatabaseForeignKey => false;
    public bool HasLazyLoadItems           => true;
}
