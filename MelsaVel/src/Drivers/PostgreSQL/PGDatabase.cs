using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using Google.Api.Gax;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Web;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Service;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Drivers.PostgreSQL;

internal class PGDatabase : DatabaseInterface, RowIdentInterface, CheckInterface, ItemMetaDataBatchInterface
{
    private Drivers.SQL.Interfaces.ConnectionInterface? _connection;
    
    // All referenced enums/types. Multiple rows for enums that share the same oid.
    private const string EnumTypesQuery = "SELECT t.oid AS type_oid,n.nspname AS schema_name, t.typname AS type_name,e.enumlabel AS type_define FROM pg_type t JOIN pg_enum e ON e.enumtypid=t.oid JOIN pg_namespace n ON t.typnamespace = n.oid ORDER BY e.enumsortorder;";
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint PQsetdbLogin(string pghost, string pgport,
        string pgoptions, string pgtty,
        string dbName, string login,
        string pwd);
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint PQconnectdb(string connectionInfo);

    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int PQresultStatus(nint res);

    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int PQgetisnull(nint res, int row, int index);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int PQntuples(nint res);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int PQnfields(nint res);

    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint PQfname(nint res, int index);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int PQftype(nint res, int index);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint PQgetvalue(nint res, int row, int index);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int PQgetlength(nint res, int row, int index);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint PQcmdStatus(nint res);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint PQresultErrorMessage(nint res);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint PQresultErrorField(nint res, int fieldCode);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void PQfinish(nint conn);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint PQexec(nint conn, [MarshalAs(UnmanagedType.LPUTF8Str)] string query);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint PQgetResult(nint conn);

    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int PQsendQuery(nint conn, [MarshalAs(UnmanagedType.LPUTF8Str)] string query);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int PQsetSingleRowMode(nint conn);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int PQsetChunkedRowsMode(nint conn, int chunkSize);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int PQclear(nint res);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint PQcmdTuples(nint res);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int PQstatus(nint conn);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int PQftable(nint res, int index);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint PQerrorMessage(nint conn);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint PQsslAttribute(nint conn, string attr);
    
    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint PQsetNoticeProcessor(nint conn, RaiseNoticeCallback callback, nint argv);

    [DllImport("arm64\\libpq.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int PQescapeStringConn(nint conn, byte[] buffer, byte[] value, int length, nint error);
    
    /// <summary>
    /// When false, row edits fall back to key-only WHERE clauses even on tables.
    /// </summary>
    public bool EnableRowIdent { get; init; } = true;
    public bool EnableFunctionSection { get; set; }
    public bool EnableSequenceSection { get; set; }
    public bool IsGreenplum { get; set; }
    public string Version { get; set; } = "";
    private string TLS = "";
    private string Encoding = "";
    
    public bool Connect(ConnectionParams p)
    {
        var info = new Dictionary<string, string>()
        {
            {"application_name", "MelsaVel"},
        };
        
        switch (p.TLSMode)
        {
            case 0:
                info["sslmode"] = "prefer";
                break;

            case 1:
                info["sslmode"] = "disable";
                break;

            case 2:
                info["sslmode"] = "require";
                break;

            case 3:
                info["sslmode"] = "allow";
                break;

            case 4:
                info["sslmode"] = "verify-ca";
                break;

            case 5:
                info["sslmode"] = "verify-full";
                break;
        }

        // Direct TLS negotiation is only requested when TLS is not disabled (mode 1). Sending it
        // with sslmode=disable would give libpq conflicting options.
        if (p.TLSNegotiation == 1 && p.TLSMode != 1)
        {
            info["sslnegotiation"] = "direct";
        }

        var tlsFolder = (string?)null;
        // Copies the file through SyncFiles and returns its path encoded for a URI query value.
        // Non-ASCII paths are percent-encoded in the default code page.
        string TLSFile(string path, string name)
        {
            var open = SyncFiles.NativeOpenPath(path, name, ref tlsFolder);
            return SyncCommandBuilder.IsAscii(open) ? StringUtils.EscapeUriString(open) : SyncCommandBuilder.PercentEncoded(open, System.Text.Encoding.Default);
        }

        // With TLS disabled (mode 1) no certificate options are passed at all.
        if (p.TLSMode != 1 && p.TLSPaths != null)
        {
            var index = 0;
            foreach (var tlsPath in p.TLSPaths)
            {
                var path = tlsPath.ToString()!;
                if (File.Exists(path))
                {
                    // The position in TLSPaths selects the option: 0 is the key, 1 the
                    // certificate, 2 the root certificate. The index advances even for a missing
                    // file, so later entries keep their meaning.
                    switch (index)
                    {
                        case 0:
                            info["sslkey"] = TLSFile(path, "sslkey");
                            break;

                        case 1:
                            info["sslcert"] = TLSFile(path, "sslcert");
                            break;

                        case 2:
                            info["sslrootcert"] = TLSFile(path, "sslrootcert");
                            break;
                    }
                }
                index++;
            }
        }

        var connInfo = "";
        foreach (var item in info)
        {
            if (connInfo == "")
            {
                connInfo = item.Key + "=" + item.Value;
            }
            else
            {
                connInfo = connInfo + "&" + item.Key + "=" + item.Value;
            }
        }
        
        var user = StringUtils.EscapeUriString( p.User);
        var pass = StringUtils.EscapeUriString(p.Pass);
        var host = StringUtils.EscapeUriString( p.Host);
        var _ = StringUtils.EscapeUriString(p.Pass);
        // User, password and host are URI-escaped because they sit inside the URI authority. An
        // "@" or ":" left in them would split it in the wrong place.
        var connection = PQconnectdb("postgresql://" + user + ":" + pass + "@" + host + ":" + p.Port + "/" + Uri.EscapeDataString(p.Db) + "?" + connInfo);
        
        // A non-ASCII database name may not survive the URI path intact, so the opened database is
        // checked against p.Db before the handle is used.
        if (connection != IntPtr.Zero && SyncCommandBuilder.IsAscii(p.Db) == false)
        {
            connection = OnDatabase(connection, p.Db);

            if (connection == IntPtr.Zero || !ConnectionStatus(connection))
            {
                if (SyncCommandBuilder.IsCodePageText(p.Db))
                {
                    // Retry with the database name percent-encoded in the default code page.
                    var db = SyncCommandBuilder.PercentEncoded(p.Db, System.Text.Encoding.Default);
                    var retryHandle = PQconnectdb("postgresql://" + user + ":" + pass + "@" + host + ":" + p.Port + "/" + db + "?" + connInfo);
                    var retryConnection = OnDatabase(retryHandle, p.Db);
                    // The retry handle replaces the first one when it connected, or when the first
                    // was already closed by OnDatabase. In either case the handle that is dropped
                    // is finished here, so only one handle is ever kept.
                    if (retryConnection != IntPtr.Zero && (ConnectionStatus(retryConnection) || connection == IntPtr.Zero))
                    {
                        if (connection != IntPtr.Zero)
                        {
                            PQfinish(connection);
                        }
                        connection = retryConnection;
                    }
                    else if (retryConnection != IntPtr.Zero)
                    {
                        // The retry did not help, so its handle is released and the first
                        // attempt's handle is kept for error reporting.
                        PQfinish(retryConnection);
                    }
                }
            }
        }
        
        // The certificate files are read during PQconnectdb, so the temporary folder is removed
        // only after every connect attempt is done.
        SyncFiles.RemoveNativeOpenFolder(tlsFolder);
        
        // The wrapper is created even for a failed handle, so LastError can report the libpq
        // message through it.
        var c = new PGConnection(connection, SQLDriver.PostgreSQL);
        c.SetupNotice();
        _connection = c;
        
        if (connection == IntPtr.Zero)
        {
            return false;
        }
        
        var connectionStatus = ConnectionStatus(connection);
        // The encoding is cleared on each connect so UpdateVariables compares against a fresh
        // state and reapplies p.DatabaseEncoding on the new session.
        Encoding = "";
        if (connectionStatus)
        {
            c.LoadDataTypes();
            UpdateVariables(p);
            Version = LoadVersion();
            TLS = c.TLSVersion();
        }
        
        return connectionStatus;
    }
    
    private void UpdateVariables(ConnectionParams p)
    {
        if (p.DatabaseEncoding != null && p.DatabaseEncoding != Encoding)
        {
            var conn = AvailableConnection();
            if (conn != null && conn.ChangeEncoding(p.DatabaseEncoding))
            {
                Encoding = p.DatabaseEncoding;
            }
        }
    }
    
    public void Close()
    {
        var c = _connection as PGConnection;
        if (c != null)
        {
            PQfinish(c.Pt);
            c.Close();
        }
        _connection = null;
    }
    
    public Boolean Ping()
    {
        var conn = AvailableConnection();
        if (conn != null)
        {
            var result = conn.Execute(new QueryParams("SELECT 1;"));
            if (result != null)
            {
                return result.Status == 0;
            }    
        }
        return false;
    }
    
    public string LastError()
    {
        var conn = AvailableConnection();
        return conn != null ? conn.ErrorString() : "Can't connect to database";
    }
    
    public Drivers.SQL.Interfaces.ConnectionInterface? Connection()
    {
        return this._connection;
    }
    
    public Drivers.SQL.Interfaces.ConnectionInterface? AvailableConnection()
    {
        var c = _connection;
        // A busy connection is reported as unavailable, so callers never run a second query on it
        // at the same time.
        if (c == null || c.IsBusy)
        {
            return null;
        }
        return c;
    }
    
    public List<string> DataTypes()
    {
        return new List<string>()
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
            "uuid",
        };
    }
    
    public List<object> Operators()
    {
        return new List<object>()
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
            "ILIKE",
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
    
    public string? SSLCipher()
    {
        var conn = AvailableConnection();
        return conn != null ? conn.SSLCipher() : null;
    }
    
    public string ServerInfo()
    {
        return TLS != "" ? Version + " : " + TLS : Version;
    }
    
    public SQLDriver Driver()
    {
        return SQLDriver.PostgreSQL;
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
        var conn = AvailableConnection();
        // Without an idle connection libpq cannot escape, so single quotes are doubled, as a
        // literal reads them under standard_conforming_strings.
        return conn != null ? conn.Escape(value) : value.Replace("'", "''");
    }
    
    public string AddQuote(string value)
    {
        var escaped = value;
        var conn = AvailableConnection();
        if (conn != null)
        {
            escaped = conn.Escape(value);
        }
        
        var quote = EscapeChar();

        return quote + escaped + quote;;
    }
    
    public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
    {
        var result = new List<SQLItem>();
        // We need a seperate call table oids since the information schema does not have it.
        // In order to make things simpler we query combine all the oids by the schema
        var tableOids = new Dictionary<string, string>();
        var oidCmd = TableOidsQuery(schema: schemaName, lazyLoadItem: lazyLoadItem);
        var oidRs = conn.Execute(new QueryParams(oidCmd));
        foreach (var oidRow in oidRs.Rows)
        {
            var schema = oidRow.Raw("table_schema");
            if (schema == null)
            {
                continue;
            }
            
            var name = oidRow.Raw("table_name");
            if (name == null)
            {
                continue;
            }

            var oid = oidRow.Raw("oid");
            if (oid == null)
            {
                continue;
            }
            tableOids[schema + "." + name] = oid;
        }
        
        // Support lazy load on schema/table/views level
        var tableSql = TableListingQuery(schema: schemaName, lazyLoadItem: lazyLoadItem);
        var viewSql = ViewListingQuery(schema: schemaName, lazyLoadItem: lazyLoadItem);
        
        var tableRes = conn.Execute(new QueryParams(tableSql));
        var viewRes = conn.Execute(new QueryParams(viewSql));
        
        var rows = new List<RowInterface>();
        rows.AddRange(tableRes.Rows);
        rows.AddRange(viewRes.Rows);
        
        foreach (var row in rows)
        {
            // Values has lower case name
            var name = row.Raw("table_name") ?? row.Raw("name") ?? "";
            var schema = row.Raw("table_schema") ?? row.Raw("schema_name") ?? "";
            var key = schema + "." + name;
            if (tableOids.ContainsKey(key))
            {
                key = tableOids[key];
            }

            var type = row.Raw("table_type")?.ToLower();
            string st;
            switch (type)
            {
                case "view":
                    st = "view";
                    break;
                
                case "base table":
                    st = "table";
                    break;
                
                case "materialized view":
                    st = "materializedview";
                    break;
                
                default:
                    st = "table";
                    break;
            };

            var item = new SQLItem(key, schema, name, st, this);
            result.Add(item);
        }
        return result;
    }
        
    public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
    {
        var funcSection = new SQLItemSection("Functions");
        var seqSection = new SQLItemSection("Sequences");
        var tableSection = new SQLItemSection("Tables");
        
        if (EnableFunctionSection)
        {
            // Function listing
            var funcQuery = FunctionListingQuery(schema: schemaName, lazyLoadItem: lazyLoadItem);
            var funcRes = conn.Execute(new QueryParams(funcQuery));
            foreach (var row in funcRes.Rows)
            {
                var name = row.Raw("function_name") ?? "";
                var schema = row.Raw("function_schema") ?? "";
                var type = "function";
                var key = row.Raw("oid") ?? schema + "." + name;
                var args = row.Raw("args") ?? String.Empty;
                var item = new SQLItem(key, schema, name, type, this) { Args = args };
                funcSection.Members.Add(item);
            }
        }
        
        if (HasSequences && EnableSequenceSection)
        {
            (string sequenceQuery, string sequenceRefQuery) = SequenceListingQuery(schema: schemaName, lazyLoadItem: lazyLoadItem);
            var query = conn.Execute(new QueryParams(sequenceQuery));
            var sequenceRef = conn.Execute(new QueryParams(sequenceRefQuery));
            var tableMembers = query.Rows.Select(row => {
                var name = row.Raw(1) ?? "";
                var schema = row.Raw(1) ?? "";
                var type = row.Raw(0) ?? "";

                var item = new SQLItem(name, type, schema, "sequence", this);
                item.Start = StringUtils.ToInt(row.Raw(2) ?? "0");
                item.Min = StringUtils.ToInt(row.Raw(3) ?? "0");
                // MAXVALUE can reach the bigint limit, so it is parsed as a long. A value that
                // cannot be parsed becomes 0.
                if (long.TryParse(row.Raw(4), NumberStyles.Integer, CultureInfo.InvariantCulture, out var longMax))
                {
                    item.Max = longMax;
                }
                else
                {
                    item.Max = 0;
                }
                item.Increment = StringUtils.ToInt(row.Raw(5) ?? "0");
                item.Current = StringUtils.ToInt(row.Raw(6) ?? "0");
                item.Cache = StringUtils.ToInt(row.Raw(7) ?? "0");
                item.Comment = row.Raw(8) ?? "";
                
                var defaultMatched = sequenceRef.Rows.FindAll(a => {
                    var defaultVal = a.Raw(3) ?? "";
                    return CompareSequence(item.Schema, item.Name, defaultVal);
                })
                .Select(k => 
                {
                    var tableSchema = AddQuoteForIdentifyIfNeeded(k.Raw(0) ?? "");
                    var tableName = AddQuoteForIdentifyIfNeeded(k.Raw(1) ?? "");
                    var columnName = AddQuoteForIdentifyIfNeeded(k.Raw(2) ?? "");
                    return tableSchema + "." + tableName + "." + columnName;
                }).ToList();

                item.Owner = string.Join(",", defaultMatched);
                // OWNED BY allows a single column, so only the first referencing column is used
                // even when several share the sequence.
                var ownedByClause = defaultMatched.Count == 0 ? "" : "\n\tOWNED BY " + defaultMatched[0];
                item.CreationStatement = "\n\n" +
                  "-- SEQUENCE: " + AddQuoteForIdentifyIfNeeded(item.Schema) + "." + AddQuoteForIdentifyIfNeeded(item.Name) + ";\n\n" +
                  "-- DROP SEQUENCE IF EXISTS " + AddQuoteForIdentifyIfNeeded(item.Schema) + "." + AddQuoteForIdentifyIfNeeded(item.Name) + ";\n\n" +
                  "CREATE SEQUENCE IF NOT EXISTS " + AddQuoteForIdentifyIfNeeded(item.Schema) + "." + AddQuoteForIdentifyIfNeeded(item.Name) +
                  String.Format("\n\tINCREMENT {0}", item.Increment) +
                  String.Format("\n\tSTART {0}", item.Start) +
                  String.Format("\n\tMINVALUE {0}", item.Min) +
                  "\n\tMAXVALUE " + item.Max.ToString(CultureInfo.InvariantCulture) +
                  String.Format("\n\tCACHE {0}{1};", item.Cache, ownedByClause);

                return item;
            });

            seqSection.Members.AddRange(tableMembers);
        }
        // table listing
        tableSection.Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem);
        
        // Order the result
        funcSection.Members = funcSection.Members.OrderBy(o => o.Name).ToList();
        seqSection.Members = seqSection.Members.OrderBy(o => o.Name).ToList();
        return [funcSection, seqSection, tableSection];
    }

    private bool CompareSequence(string schema, string name, string defaultVal)
    {
        var vSchema = AddQuoteForIdentifyIfNeeded(schema);
        var vName = AddQuoteForIdentifyIfNeeded(name);
        // The default can name the sequence with or without its schema, depending on the
        // search_path, so both forms are tried, ignoring case.
        if ($"nextval('{vName}'::regclass)".ToLower() == defaultVal.ToLower())
        {
            return true;    
        }
        
        if ($"nextval('{vSchema}.{vName}'::regclass)".ToLower() == defaultVal.ToLower())
        {
            return true;
        }
        
        return false;
    }

    private string AddQuoteForIdentifyIfNeeded(string val)
    {
        // Names with spaces, capitals or quote characters need quoting to match how the server
        // prints them in nextval defaults.
        if (val.Contains(" ") || val.ToLower() != val || val.Contains("\""))
        {
            return val.DoubleQuote();
        }
        
        return val;
    }
    
    public SQLResponse UseDatabase(string database)
    {
        return new SQLResponse(true, "");
    }
    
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
        var conn = AvailableConnection();
        if (conn != null)
        {
            var result = conn.Execute(new QueryParams("CREATE SCHEMA " + DatabaseUtils.AddDoubleQuote(schema) + ";"));
            return new SQLResponse(result.Status == 0, result.Message);
        }    
        return new SQLResponse(false, "Connection is closed");
    }
    
    public SQLResponse LoadPrimary(SQLItem item)
    {
        var conn = AvailableConnection();
        if (conn != null)
        {
            var res = conn.Execute(new QueryParams(TablePrimaryQuery(item)));
            ApplyPrimary(item: item, primaryRes: res);
            return new SQLResponse(res.Status == 0, res.Message);
        }
        return new SQLResponse(false, "Connection is closed");
    }
    
    private string TablePrimaryQuery(SQLItem item)
    {
        return "SELECT kc.ordinal_position AS ordinal_position," +
               "tc.constraint_name as constraint_name," +
               "kc.column_name as column_name " +
               "FROM information_schema.table_constraints tc," +
               "information_schema.key_column_usage kc " +
               "WHERE tc.constraint_type='PRIMARY KEY'" +
               "AND kc.table_name=tc.table_name AND kc.table_schema=tc.table_schema " +
               "AND kc.constraint_name=tc.constraint_name " +
               "AND tc.table_schema =" + DatabaseUtils.AddSingleQuote(item.Schema) +
               "AND tc.table_name =" + DatabaseUtils.AddSingleQuote(item.Name) +
               " ORDER BY kc.ordinal_position ASC;";
    }
    
private void ApplyPrimary(SQLItem item, QueryResultInterface primaryRes)
    {
        item.Primary = new List<string>();
        item.PrimaryConstraint = null;
        foreach (var primaryKeyRow in primaryRes.Rows)
        {
            var columnName = primaryKeyRow.Raw("column_name");
            if (columnName != null)
            {
                item.Primary.Add(columnName);
            }
            var constraintName = primaryKeyRow.Raw("constraint_name");
            item.PrimaryConstraint = constraintName;
        }
    }
    
    private void LoadUniqueIndexColumns(SQLItem item) 
    {
        item.CachedUniqueIndexColumns = new List<List<string>>();
        // Unique indexes are only needed as a row identity when there is no primary key, so the
        // cache stays empty otherwise.
        if (item.Type != "table" || item.Primary?.Count > 0) return;

        var conn = AvailableConnection();
        if (conn == null) return;

        var res = conn.Execute(new QueryParams(TableUniqueIndexColumnsQuery(item)));
        ApplyUniqueIndexColumns(item: item, res: res);
    }

    private string TableUniqueIndexColumnsQuery(SQLItem item)
    {
        var ncolumns = StringUtils.GetPGVersion(Version) < 11 ? "i.indnatts" : "i.indnkeyatts";

        return "SELECT ix.relname AS index_name," +
               "a.attname AS column_name " +
               "FROM pg_catalog.pg_index AS i " +
               "JOIN pg_catalog.pg_class AS t ON t.oid=i.indrelid " +
               "JOIN pg_catalog.pg_class AS ix ON ix.oid=i.indexrelid " +
               "JOIN pg_catalog.pg_namespace AS n ON n.oid=t.relnamespace " +
               "CROSS JOIN LATERAL pg_catalog.unnest(i.indkey) WITH ORDINALITY AS k(attnum,ordinality) " +
               "JOIN pg_catalog.pg_attribute AS a ON a.attrelid=i.indrelid AND a.attnum=k.attnum " +
               "WHERE t.relname=" + DatabaseUtils.AddSingleQuote(item.Name) + " AND n.nspname=" + DatabaseUtils.AddSingleQuote(item.Schema) + " " +
               "AND i.indisunique AND NOT i.indisprimary AND i.indisvalid " +
               "AND i.indexprs IS NULL AND i.indpred IS NULL " +
               "AND k.ordinality<=" + ncolumns + " " +
               "ORDER BY ix.relname ASC, k.ordinality ASC;";
    }

    private void ApplyUniqueIndexColumns(SQLItem item, QueryResultInterface res)
    {
        if (res.Status != 0) return;

        var candidates = new List<List<string>>();
        string? currentIndex = null;
        List<string>? currentColumns = null;
        foreach (var row in res.Rows)
        {
            var indexName = row.Raw("index_name");
            if (indexName == null || string.IsNullOrEmpty(indexName)) continue;
            if (indexName != currentIndex)
            {
                currentIndex = indexName;
                currentColumns = new List<string>();
                candidates.Add(currentColumns);
            }
            var column = row.Raw("column_name");
            if (column == null || string.IsNullOrEmpty(column))
            {
                // A row without a column name spoils its whole index. The list is emptied and
                // detached, so the rest of that index is ignored and the empty list is removed by
                // the filter below.
                currentColumns?.Clear();
                currentColumns = null;
                continue;
            }
            currentColumns?.Add(column);
        }
        item.CachedUniqueIndexColumns = candidates.FindAll(index => index.Count > 0);
    }

    public string TableCreationQuery(SQLItem item)
    {
        switch (item.Type) {
                    case "view":
                    case "materializedview":
                        return "select pg_get_viewdef('" + DatabaseUtils.AddDoubleQuote(item.Schema) + "."
                                                             + DatabaseUtils.AddDoubleQuote(item.Name) + "'::regclass) as \"View Creation\";";
                    case "function":
                    case "procedure":
                        var version = StringUtils.GetPGVersion(Version);
                        // Servers before 9 have no pg_get_functiondef, so only the function body
                        // (prosrc) can be shown.
                        if (version < 9) {
                            return "SELECT p.prosrc as create_function FROM pg_proc p JOIN pg_namespace n ON p.pronamespace=n.oid WHERE p.proname=" + item.Name.SingleQuote() + " AND n.nspname=" + item.Schema.SingleQuote() + ";";
                        }
                        break;
                    case "table":
                        return "SELECT ordinal_position,column_name,udt_name AS data_type,numeric_precision,datetime_precision,numeric_scale,character_maximum_length AS data_length,is_nullable,column_name as check,column_name as check_constraint,NULL::text as table_checks,column_default,column_name as foreign_key,pg_catalog.col_description(" + item.Oid + ",ordinal_position) as comment,column_name AS \"Create Table\" FROM information_schema.columns WHERE table_name=" + DatabaseUtils.AddSingleQuote(item.Name) + " AND table_schema=" + DatabaseUtils.AddSingleQuote(item.Schema) + ";";
                    default:
                        return "";
        }
        // Reached only for functions and procedures on version 9 or later.
        return "select pg_get_functiondef(" + item.Oid + ")AS create_function;";
    }
    
    public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, Boolean dumpCompatible, Boolean includeSequencesAndDefineTypes = true)
    {
        // No column rows means nothing to generate, so an empty list is returned rather than a
        // bare CREATE TABLE.
        if (res.Rows.Count == 0) return new List<string>();
        
        var sorted = res.Rows.ToList();
        // Rows are sorted by ordinal_position because the query has no ORDER BY. A missing
        // position counts as 0.
        sorted.Sort((lhs, rhs) => {
            var left = 0;
            var leftOid = lhs.Raw("ordinal_position");
            if (leftOid != null) {
                left = Int32.Parse(leftOid);
            }
            
            var right = 0;
            var rightOid = rhs.Raw("ordinal_position");
            if (rightOid != null) {
                right = Int32.Parse(rightOid);
            }
            return left.CompareTo(right);
        });
        
        var createStatement = "";
        var createStmts = new List<string>() {};
        var commentStmts = new List<string>() {};
        
        // Sequences and enum types come before the table that uses them, because the CREATE TABLE
        // refers to them.
        var containsSequenceOrDefineType = false;
        // Grab the sequence for the table first
        if (includeSequencesAndDefineTypes)
        {
            var usedSeqs = new List<String>();
            foreach (var result in sorted)
            {
                var defaultVal = result.Raw("column_default");
                if (defaultVal != null && defaultVal.StartsWith("nextval('") && defaultVal.EndsWith("'::regclass)")) {
                    // The default has the form nextval('name'::regclass). The prefix "nextval('"
                    // is 9 characters and the suffix "'::regclass)" is 12, so the name starts at 9
                    // and is Length - 21 long. For example, nextval('s'::regclass) has length 22,
                    // which gives Substring(9, 1) = "s". The name keeps any quoting or schema
                    // prefix the server printed.
                    var seqName = defaultVal.Substring(9, defaultVal.Length - 21);
                    var seqStmt = "CREATE SEQUENCE IF NOT EXISTS " + seqName + ";";
                    usedSeqs.Add(seqStmt);
                }
            }

            if (usedSeqs.Count > 0) {
                createStatement = createStatement + "-- Sequence and defined type\n";
                createStatement = createStatement + string.Join("\n", usedSeqs);
                createStatement = createStatement + "\n";
                containsSequenceOrDefineType = true;
            }

            foreach (var result in sorted) {
                var type = result.Raw("data_type") ?? string.Empty;
                foreach (var t in item.DefinedTypes) {
                    if (t.Name == type) {
                        createStatement = createStatement + "DROP TYPE IF EXISTS " + t.Schema.DoubleQuote() + "." + t.Name.DoubleQuote() + ";\n";
                        var quoteValues = t.Define.Select(o => o.SingleQuote()).ToList<string>();
                        createStatement = createStatement + "CREATE TYPE " + t.Schema.DoubleQuote() + "." + t.Name.DoubleQuote() + " AS ENUM (" + string.Join(", ", quoteValues) + ");\n";
                        containsSequenceOrDefineType = true;
                    };
                };
            }
        }
        
        if (containsSequenceOrDefineType) {
            createStatement += "\n";
        }

        createStatement += "-- Table Definition\n";
        createStatement += "CREATE TABLE " + item.Schema.DoubleQuote() + "." + item.Name.DoubleQuote() + " (\n";
        foreach (var result in sorted) {
            var field = result.Raw("column_name") ?? "";
            var type = result.Raw("data_type") ?? "";
            foreach (var t in item.DefinedTypes) {
                if(t.Name == type) {
                    type = t.Schema.DoubleQuote() + "." + type.DoubleQuote();
                    break;
                }
            }

            var nullable = "";
            var column = "";
            var defaultVal = result.Raw("column_default");
            if (defaultVal != null) {
                column = " DEFAULT " + defaultVal;
            }
            
            var allowNull = result.Raw("is_nullable");
            if (allowNull != null && allowNull.ToUpper() == "NO") {
                nullable = " NOT NULL";
            }
            
            createStmts.Add("    " + field.DoubleQuote() + " " + type + nullable + column);
        }
        
        // Add CONSTRAINT, PRIMARY KEY
        var foreignKeys = new List<string>();
        if (item.ForeignKeys.Count > 0) {
            // In dump form foreign keys become separate statements after the CREATE TABLE, so
            // tables can be created in any order.
            if (dumpCompatible) {
                foreach (var key in item.ForeignKeys) {
                    var childColumns = string.Join(",", key.ChildColumns.Select(o => o.DoubleQuote()));
                    var parentColumns = string.Join(",", key.ParentColumns.Select(o => o.DoubleQuote()));
                    var stmt = "ALTER TABLE " + item.Schema.DoubleQuote() + "." + item.Name.DoubleQuote() + " ADD FOREIGN KEY (" + childColumns + ") REFERENCES " + key.ParentSchema.DoubleQuote() + "." + key.ParentName.DoubleQuote() + "(" + parentColumns + ")";
                    // NO ACTION is the default, so it is left out of the generated clause.
                    if (!string.IsNullOrEmpty(key.OnDelete) && key.OnDelete != "NO ACTION") {
                        stmt = stmt + " ON DELETE " + key.OnDelete;
                    }
                    if (!string.IsNullOrEmpty(key.OnUpdate) && key.OnUpdate != "NO ACTION") {
                        stmt = stmt + " ON UPDATE " + key.OnUpdate;
                    }
                    foreignKeys.Add(stmt + ";");
                }
            } else {
                foreach (var key in item.ForeignKeys) {
                    var childColumns = string.Join(",", key.ChildColumns.Select(o => o.DoubleQuote()));
                    var parentColumns = string.Join(",", key.ParentColumns.Select(o => o.DoubleQuote()));
                    var stmt = "    CONSTRAINT " + key.ConstraintName.DoubleQuote() + " FOREIGN KEY (" + childColumns + ") REFERENCES " + key.ParentSchema.DoubleQuote() + "." + key.ParentName.DoubleQuote() + "(" + parentColumns + ")";
                    if (!string.IsNullOrEmpty(key.OnDelete) && key.OnDelete != "NO ACTION") {
                        stmt = stmt + " ON DELETE " + key.OnDelete;
                    }
                    if (!string.IsNullOrEmpty(key.OnUpdate) && key.OnUpdate != "NO ACTION") {
                        stmt = stmt + " ON UPDATE " + key.OnUpdate;
                    }
                    createStmts.Add(stmt);
                }
            }
        }
        
        if (item.Primary.Count > 0) {
            var keys = string.Join(",", item.Primary.Select(key => key.DoubleQuote()));
            createStmts.Add("    PRIMARY KEY (" + keys + ")");
        }
        
        var uniqueKeys = new List<string>();
        foreach (var row in sorted) {
            var checks = row.Raw("table_checks");
            if (checks != null) {
                // Several check clauses in one cell are separated by NUL characters.
                foreach (var check in checks.Split('\0')) {
                    // In dump form the checks become separate ALTER TABLE statements, so they run
                    // after every table exists.
                    if (dumpCompatible) {
                        uniqueKeys.Add("ALTER TABLE " + item.Schema.DoubleQuote() + "." + item.Name.DoubleQuote() + " ADD " + check + ";");
                    } else {
                        createStmts.Add("    " + check);
                    }
                }
            }
        }
        
        createStatement += string.Join(",\n", createStmts);
        createStatement += "\n);";
        
        foreach (var row in sorted) {
            var field = row.Raw("column_name") ?? "";
            var comment = row.Raw("comment");
            if (comment != null) {
                commentStmts.Add("COMMENT ON COLUMN " + item.Schema.DoubleQuote() + "." + item.Name.DoubleQuote() + "." + field.DoubleQuote() + " IS " + comment.SingleQuote() + ";");
            }
        }
        if (commentStmts.Count > 0) {
            createStatement += "\n\n";
            createStatement += "-- Column Comment\n";
            createStatement += string.Join("\n", commentStmts);
        }
        
        var ret = new List<string>();
        ret.Add(createStatement);
        ret.AddRange(foreignKeys);
        ret.AddRange(uniqueKeys);
        
        if (item.Type == "table" && !string.IsNullOrEmpty(item.Comment)) {
            ret.Add("\n\n-- Comments\nCOMMENT ON TABLE " + StringUtils.Bracket(item.Schema, "\"") + "." + StringUtils.Bracket(item.Name, "\"") + " IS " + StringUtils.Bracket(item.Comment, "'") + ";");
        }
        
        return ret;
    }
    
    public (List<string>, List<string>) TableSequenceAndDefineTypeStatements(SQLItem item, QueryResultInterface res)
    {
        var foundSequences = new List<string>();
        var foundDefineTypes = new List<string>();
        // Grab the sequence for the table first
        var sorted = res.Rows.ToList();
        sorted.Sort((lhs, rhs) => {
            var left = 0;
            var leftOid = lhs.Raw("ordinal_position");
            if (leftOid != null) {
                left = Int32.Parse(leftOid);
            }
            
            var right = 0;
            var rightOid = rhs.Raw("ordinal_position");
            if (rightOid != null) {
                right = Int32.Parse(rightOid);
            }
            return left.CompareTo(right);
        });

        foreach (var row in sorted) {
            var defaultVal = row.Raw("column_default");
            if (defaultVal != null && defaultVal.StartsWith("nextval('") && defaultVal.EndsWith("'::regclass)")) {
                // Same cut as in TableCreationStatement: 9 characters of "nextval('" plus 12 of
                // "'::regclass)" are removed, leaving the sequence name as the server printed it.
                var seqName = defaultVal.Substring(9, defaultVal.Length - 21);
                var seqStmt = "CREATE SEQUENCE IF NOT EXISTS " + seqName + ";";
                foundSequences.Add(seqStmt);
            }
        }
        
        // This is similiar to table sequence but for custom data type.
        foreach (var row in sorted) {
            var type = row.Raw("data_type") ?? string.Empty;
            foreach (var t in item.DefinedTypes) {
                if (t.Name == type) {
                    var name = t.Schema.DoubleQuote() + "." + t.Name.DoubleQuote();
                    var quoteValues = t.Define.Select(o => o.SingleQuote()).ToList();
                    foundDefineTypes.Add("DROP TYPE IF EXISTS " + name + ";\nCREATE TYPE " + name + " AS ENUM (" + string.Join(", ", quoteValues) + ");");
                }
            }
        }

        return (foundSequences, foundDefineTypes);
    }
    
    public string TableInfoQuery(SQLItem item)
    {
        return "select obj_description(" + item.Oid + ", 'pg_class') as comment;";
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
    /// Returns only the URI query part, without a leading "?". When sslMode is empty and there are
    /// paths, the result starts with "&amp;".
    /// </summary>
    private string GetConnectionOptions(ConnectionParams p)
    {
        // Convert ssl mode
        string sslMode;
        switch (p.TLSMode) {
            case 0: sslMode = "sslmode=prefer"; break;
            case 1: sslMode = "sslmode=disable"; break;
            case 2: sslMode = "sslmode=require"; break;
            case 3: sslMode = "sslmode=allow"; break;
            case 4: sslMode = "sslmode=verify-ca"; break;
            case 5: sslMode = "sslmode=verify-full"; break;
            default: sslMode = ""; break;
        }
        
        var paths = "";
        if (p.TLSMode != 1 && p.TLSPaths != null) {
            // Same index-to-option mapping as in Connect: 0 key, 1 certificate, 2 root
            // certificate. Missing files are skipped without shifting the others.
            for (var index = 0; index < p.TLSPaths.Count; index++) {
                var path = p.TLSPaths[index].ToString();
                if (File.Exists(path)) {
                    switch (index) {
                        case 0: paths = paths + "&sslkey=" + StringUtils.UrlEncode(path); break;
                        case 1: paths = paths + "&sslcert=" + StringUtils.UrlEncode(path); break;
                        case 2: paths = paths + "&sslrootcert=" + StringUtils.UrlEncode(path); break;
                    }
                }
            }
        }
        
        if (p.TLSNegotiation == 1 && p.TLSMode != 1) {
            paths = paths + "&sslnegotiation=direct";
        }
        
        var encoded = sslMode + paths;
        return encoded;
    }
    
    public List<string> RestoreDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
    {
        var connectionOption = GetConnectionOptions(p);
        
        // https://www.postgresql.org/docs/current/libpq-connect.html#LIBPQ-CONNSTRING
        if (useSocket) {
            // Over a socket the tool gets a plain database name rather than a URI, so no TLS
            // options or credentials are placed on the command line.
            return new List<string>() { "restore_" + version, string.Join(" ", options) + " -d " + DatabaseUtils.AddDoubleQuote(database) + " " + DatabaseUtils.AddDoubleQuote(filePath) };
        }
        
        var encodedUser = StringUtils.EscapeUriString(user);
        var encodedPassword = StringUtils.EscapeUriString(password);
        var encodedHost = StringUtils.EscapeUriString(host);
        var encodedDatabase = StringUtils.EscapeUriString(database);
        // The first element names the tool and version, and the second holds its arguments. The
        // credentials are URI-escaped for the same reason as in Connect.
        return new List<string>() { "restore_" + version, string.Join(" ", options) + " -d postgresql://" + encodedUser + ":" + encodedPassword + "@" + encodedHost + ":" + port + "/" + encodedDatabase + "?" + connectionOption + " " + DatabaseUtils.AddDoubleQuote(filePath) };
    }
    
    public List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
    {
        var connectionOption = GetConnectionOptions(p);
        
        if (useSocket) {
            return new List<string>() { "dump_" + version, string.Join(" ", options) + " --file=" + DatabaseUtils.AddDoubleQuote(filePath) + " --blobs " + DatabaseUtils.AddDoubleQuote(database) };
        }
        
        var encodedUser = StringUtils.EscapeUriString(user);
        var encodedPassword = StringUtils.EscapeUriString(password);
        var encodedHost = StringUtils.EscapeUriString(host);
        var encodedDatabase = StringUtils.EscapeUriString(database);
        return new List<string>() { "dump_" + version, string.Join(" ", options) + " --file=" + DatabaseUtils.AddDoubleQuote(filePath) + " --blobs postgresql://" + encodedUser + ":" + encodedPassword + "@" + encodedHost + ":" + port + "/" + encodedDatabase + "?" + connectionOption };
    }
    
    /// <summary>
    /// Runs on the available connection, so if it is busy the plain "PostgreSQL" is returned.
    /// </summary>
    private string LoadVersion()
    {
        var conn = AvailableConnection();
        if (conn != null) {
            var result = conn.Execute(new QueryParams("SELECT version();"));
            if (result.Rows.Count == 1) {
                var raw = result.Rows[0]?.Raw(0) ?? "";
                // Keeps the product and version only. For example, "PostgreSQL 16.1 (build) on
                // x86_64-pc, compiled by gcc" gives "PostgreSQL 16.1".
                return raw.Split(new[] { " on" }, StringSplitOptions.None).FirstOrDefault()!
                    .Split(',').FirstOrDefault()!
                    .Split('(').FirstOrDefault()!
                    .Trim();
            }
        }
        
        // This fallback is used with no connection or an unexpected result, and GetPGVersion then
        // sees no number.
        return "PostgreSQL";
    }

    public List<SQLDatabase> LoadDatabases()
    {
        var conn = AvailableConnection();
        if (conn != null)
        {
            var sql = "SELECT datname FROM pg_database;";
            var databases = new List<SQLDatabase>();
            var result = conn.Execute(new QueryParams(sql));
            foreach (var row in result.Rows) {
                var name = row.Raw(0);
                if (name != null) {
                    var database = new SQLDatabase(name);
                    databases.Add(database);
                }
            }
            return databases;
        }
        return new List<SQLDatabase>();
    }
    
    public List<string> LoadSchemas(string database, Boolean includeSystemSchema)
    {
        var conn = AvailableConnection();
        if (conn != null) {
            var schemas = new List<string>();
            var sql = "select nspname from pg_catalog.pg_namespace where nspname != 'pg_toast'" +
                "and nspname != 'pg_temp_1'" +
                "and nspname != 'pg_toast_temp_1';";
            var c = new QueryParams(sql);
            var result = conn.Execute(c);
            foreach (var row in result.Rows) {
                var name = row.Raw(0);
                if (name != null) {
                    schemas.Add(name);
                }
            }
            schemas.Sort();
            if (includeSystemSchema) {
                return schemas;
            }
            
            // Any schema starting with pg_ is treated as a system schema, along with
            // information_schema.
            var systemSchemas = new List<string>() { "information_schema" };
            return schemas.FindAll(schema => !systemSchemas.Contains(schema) && !schema.StartsWith("pg_"));
        }
        return new List<string>();
    }
    
    private string TableListingQuery(string schema, bool lazyLoadItem)
    {
        if (lazyLoadItem)
        {
            return "SELECT table_name, table_schema, table_type FROM information_schema.tables WHERE table_schema=" + schema.SingleQuote() + ";";
        }
        else
        {
            return "SELECT table_name, table_schema, table_type FROM information_schema.tables;";
        }
    }
    
    private string ViewListingQuery(string schema, bool lazyLoadItem)
    {
        if (lazyLoadItem)
        {
            // information_schema.tables has no materialized views, so they are listed from
            // pg_class with relkind 'm'.
            return "SELECT c.relname AS table_name, n.nspname AS table_schema, 'MATERIALIZED VIEW' as table_type FROM pg_catalog.pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relkind = 'm' AND n.nspname=" + schema.SingleQuote() + ";";
        }
        else
        {
            return "SELECT c.relname AS table_name, n.nspname AS table_schema, 'MATERIALIZED VIEW' as table_type FROM pg_catalog.pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace WHERE c.relkind = 'm';";
        }
    }
    
    private string FunctionListingQuery(string schema, bool lazyLoadItem)
    {
        var version = StringUtils.GetPGVersion(Version);
        // Before 9 there is no pg_get_function_identity_arguments. After 10, prokind replaces
        // proisagg and proiswindow.
        if (version < 9)
        {
            if (lazyLoadItem)
            {
                return "SELECT pg_catalog.pg_get_userbyid(p.proowner) as owner,p.oid AS oid,n.nspname AS function_schema,p.proname AS function_name,CASE WHEN p.proisagg THEN'aggregate'WHEN p.prorettype='pg_catalog.trigger'::pg_catalog.regtype THEN'trigger'ELSE'function'END AS function_type FROM pg_catalog.pg_proc p LEFT JOIN pg_catalog.pg_namespace n ON n.oid=p.pronamespace WHERE n.nspname=" + schema.SingleQuote() + ";";        }
            else
            {
                return "SELECT pg_catalog.pg_get_userbyid(p.proowner) as owner,p.oid AS oid,n.nspname AS function_schema,p.proname AS function_name,CASE WHEN p.proisagg THEN'aggregate'WHEN p.prorettype='pg_catalog.trigger'::pg_catalog.regtype THEN'trigger'ELSE'function'END AS function_type FROM pg_catalog.pg_proc p LEFT JOIN pg_catalog.pg_namespace n ON n.oid=p.pronamespace;";
            }
        }
        else if (version <= 10)
        {
            if (lazyLoadItem)
            {
                return "SELECT pg_catalog.pg_get_userbyid(p.proowner) as owner,p.oid AS oid,pg_get_function_identity_arguments(p.oid)AS args,n.nspname AS function_schema,p.proname AS function_name,CASE WHEN p.proisagg THEN'aggregate'WHEN p.proiswindow THEN'window'WHEN p.prorettype='pg_catalog.trigger'::pg_catalog.regtype THEN'trigger'ELSE'function'END AS function_type FROM pg_catalog.pg_proc p LEFT JOIN pg_catalog.pg_namespace n ON n.oid=p.pronamespace WHERE n.nspname=" + schema.SingleQuote() + ";";
            }
            else
            {
                return "SELECT pg_catalog.pg_get_userbyid(p.proowner) as owner,p.oid AS oid,pg_get_function_identity_arguments(p.oid)AS args,n.nspname AS function_schema,p.proname AS function_name,CASE WHEN p.proisagg THEN'aggregate'WHEN p.proiswindow THEN'window'WHEN p.prorettype='pg_catalog.trigger'::pg_catalog.regtype THEN'trigger'ELSE'function'END AS function_type FROM pg_catalog.pg_proc p LEFT JOIN pg_catalog.pg_namespace n ON n.oid=p.pronamespace;";
            }
        }
        else
        {
            if (lazyLoadItem)
            {
                return "SELECT pg_catalog.pg_get_userbyid(p.proowner) as owner,p.oid AS oid,pg_get_function_identity_arguments(p.oid)AS args,n.nspname AS function_schema,p.proname AS function_name,CASE WHEN p.prokind = 'a'THEN'aggregate'WHEN p.prokind='w'THEN'window'WHEN p.prokind='p'THEN'procedure'ELSE'function'END AS function_type FROM pg_catalog.pg_proc p LEFT JOIN pg_catalog.pg_namespace n ON n.oid=p.pronamespace WHERE n.nspname=" + schema.SingleQuote() + ";";
            }
            else
            {
                return "SELECT pg_catalog.pg_get_userbyid(p.proowner) as owner,p.oid AS oid,pg_get_function_identity_arguments(p.oid)AS args,n.nspname AS function_schema,p.proname AS function_name,CASE WHEN p.prokind = 'a'THEN'aggregate'WHEN p.prokind='w'THEN'window'WHEN p.prokind='p'THEN'procedure'ELSE'function'END AS function_type FROM pg_catalog.pg_proc p LEFT JOIN pg_catalog.pg_namespace n ON n.oid=p.pronamespace;";
            }
        }
    }
    
    private (string, string) SequenceListingQuery(string schema, bool lazyLoadItem)
    {
        if (lazyLoadItem)
        {
            // Sequence names are quoted with doubled inner quotes before the ::regclass cast, so
            // names with capitals or quotes resolve.
            return ("select s.schemaname,s.sequencename,s.start_value,s.min_value,s.max_value,s.increment_by,s.last_value,s.cache_size,obj_description(format('\"%s\".\"%s\"', REPLACE(s.schemaname, '\"', '\"\"'), REPLACE(s.sequencename, '\"', '\"\"'))::regclass::oid, 'pg_class')as comment from pg_sequences s where s.schemaname=" + schema.SingleQuote() + ";", "select i.table_schema,i.table_name,i.column_name,i.column_default from information_schema.columns i where i.table_schema = " + schema.SingleQuote() + " and i.column_default like 'nextval(%';");
        }
        else
        {
            return ("select s.schemaname,s.sequencename,s.start_value,s.min_value,s.max_value,s.increment_by,s.last_value,s.cache_size,obj_description(format('\"%s\".\"%s\"', REPLACE(s.schemaname, '\"', '\"\"'), REPLACE(s.sequencename, '\"', '\"\"'))::regclass::oid, 'pg_class')as comment from pg_sequences s;", "select i.table_schema,i.table_name,i.column_name,i.column_default from information_schema.columns i where i.column_default like 'nextval(%';");
        }
    }
    
    private string TableOidsQuery(string schema, bool lazyLoadItem)
    {
        if (lazyLoadItem)
        {
            // Relation kinds r, v and p are ordinary tables, views and partitioned tables.
            return "SELECT p.oid AS oid, p.relname AS table_name, n.nspname as table_schema FROM pg_class AS p JOIN pg_namespace AS n ON p.relnamespace=n.oid WHERE n.nspname=" + schema.SingleQuote() + " AND (p.relkind='r' OR p.relkind='v' OR p.relkind='p');";
        }
        else
        {
            return "SELECT p.oid AS oid, p.relname AS table_name, n.nspname as table_schema FROM pg_class AS p JOIN pg_namespace AS n ON p.relnamespace=n.oid WHERE p.relkind='r' OR p.relkind='v' OR p.relkind='p';";
        }
    }
    
    public string SelectAllQuery(SQLItem item, List<string>? columns)
    {
        return "SELECT * FROM " + DatabaseUtils.AddDoubleQuote(item.Schema)
            + "." + DatabaseUtils.AddDoubleQuote(item.Name) + ";";
    }
    
    public bool SupportPaging(SQLItem item)
    {
        return true;
    }
    
    public QueryParams SelectQuery(SQLItem item, List<string>? columns, int offset, int limit, string orderBy, string @where,
                            bool allowFiltering, int defaultOrderBy)
    {
        var cols = new List<string>() { "*" };
        if (columns != null && columns.Count > 0) {
            cols = columns;
        }
        var columnsStr = string.Join(",", cols.Select(field => field == "*" ? field : field.DoubleQuote()));
        
        var sql = "SELECT " + columnsStr + " FROM " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name);
        
        if (!string.IsNullOrWhiteSpace(@where)) {
            sql = sql + " WHERE " + @where;
        }
        
        if (orderBy == "") {
            // When the caller gives no order, the primary key orders the rows. defaultOrderBy 2
            // means no order, 0 ascending, and any other value descending.
            if (item.Primary.Count > 0 && defaultOrderBy != 2) {
                var keys = item.Primary.Select(column => defaultOrderBy != 0 ? column.DoubleQuote() + " DESC" : column.DoubleQuote());
                sql = sql + " ORDER BY " + string.Join(",", keys);
            }
        } else {
            sql = sql + " ORDER BY " + orderBy;
        }
        
        // A negative limit or offset leaves that clause out.
        if (limit >= 0) {
            sql += string.Format(" LIMIT {0}", limit);
        }
        
        if (offset >= 0) {
            sql += string.Format(" OFFSET {0}", offset);
        }
        
        sql += ";";
        return new QueryParams(sql);
    }
    
    public string TableConstraintsQuery(SQLItem item)
    {
        // contype 'c' limits the result to CHECK constraints.
        return "SELECT tc.constraint_name as check_constraint,pc.conkey as column_key,pg_get_expr(pc.conbin, pc.conrelid) as condition,pg_get_constraintdef(pc.oid) as definition FROM information_schema.table_constraints AS tc JOIN pg_constraint AS pc ON pc.conname=tc.constraint_name AND pc.conrelid=(quote_ident(tc.table_schema)||'.'||quote_ident(tc.table_name))::regclass WHERE tc.table_name=" + item.Name.SingleQuote() + " AND tc.table_schema=" + item.Schema.SingleQuote() + " AND pc.contype='c' ORDER BY tc.constraint_name;";
    }
    
    public SQLCheckSupport CheckSupport { get { return SQLCheckSupport.Editable; } }
    
    public List<SQLCheck> TableChecks(ConnectionInterface connection, SQLItem item)
    {
        return SQLCheckQueries.PostgreSQL(connection, item);
    }
    
    public List<ItemMetaDataStatement>? TableChecksStatements(SQLItem item, Action<List<SQLCheck>> loaded)
    {
        return null;
    }
    
    public string AlterTableInsertCheckQuery(SQLItem item, RowInterface row)
    {
        return SQLCheck.AddQuery(row, NameForQuery(item), DatabaseUtils.AddDoubleQuote, "");
    }
    
    public string AlterTableDeleteCheckQuery(SQLItem item, RowInterface row)
    {
        return SQLCheck.DropQuery(row, NameForQuery(item), DatabaseUtils.AddDoubleQuote, "CONSTRAINT");
    }
    
    private string GreenplumColumnOrder
    {
        get
        {
            if (!IsGreenplum)
            {
                return "";
            }
            else
            {
                // Greenplum returns columns in a different order, so ordinal_position is requested
                // there only.
                return " ORDER BY ordinal_position";
            }
        }
    }
    
    public string TableStructureQuery(SQLItem item)
    {
        switch (item.Type) {
        case "table":
            // The oid lets format_type and col_description run. When it is not an integer, the
            // simpler query at the end is used.
            if (int.TryParse(item.Oid, out var oid)) {
                return string.Format("SELECT ordinal_position,column_name,udt_name AS data_type,format_type(atttypid, atttypmod) as format_type,numeric_precision,datetime_precision,numeric_scale,character_maximum_length AS data_length,is_nullable,column_name as check,column_name as check_constraint,column_default,column_name AS foreign_key,pg_catalog.col_description({0},ordinal_position) as comment FROM information_schema.columns JOIN pg_attribute pa ON attrelid={1} AND attname=column_name WHERE table_name={2}AND table_schema={3}{4};", oid, oid, item.Name.SingleQuote(), item.Schema.SingleQuote(), GreenplumColumnOrder);
            }
            break;
        case "view":
            return "SELECT column_name,udt_name AS data_type FROM information_schema.columns WHERE table_name=" + DatabaseUtils.AddSingleQuote(item.Name) + "AND table_schema=" + DatabaseUtils.AddSingleQuote(item.Schema) + ";";
        case "materializedview":
            return "SELECT attname AS column_name,format_type(atttypid,atttypmod)AS data_type FROM pg_attribute WHERE attrelid='" + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + "'::regclass AND NOT attisdropped AND attnum>0 ORDER BY attnum;";
        default:
            return "";
        }
        return "SELECT ordinal_position,column_name,udt_name AS data_type,numeric_precision,datetime_precision,numeric_scale,character_maximum_length AS data_length,is_nullable,column_name as check,column_name as check_constraint,column_default,column_name AS foreign_key FROM information_schema.columns WHERE table_name=" + item.Name.SingleQuote() + "AND table_schema=" + item.Schema.SingleQuote() + GreenplumColumnOrder + ";";
    }
    
    public string TableIndexQuery(SQLItem item)
    {
        if (StringUtils.GetPGVersion(Version) < 9)
        {
            return "SELECT ix.relname as index_name, upper(am.amname) AS index_algorithm, indisunique as is_unique, pg_get_indexdef(indexrelid) as index_definition, REPLACE(REPLACE(REPLACE(REGEXP_SUBSTR(regexp_replace(pg_get_indexdef(indexrelid), ' WHERE .+|INCLUDE .+', ''), '\\\\((.*)\\\\)', '1'), ' ', ''), '(', ''), ')', '') AS column_name, CASE WHEN position(' WHERE 'in pg_get_indexdef(indexrelid))>0 THEN regexp_replace(pg_get_indexdef(indexrelid),'.+WHERE ','')ELSE''END AS condition,pg_catalog.obj_description(i.indexrelid,'pg_class')as comment FROM pg_index i JOIN pg_class t ON t.oid = i.indrelid JOIN pg_class ix ON ix.oid = i.indexrelid JOIN pg_namespace n ON t.relnamespace = n.oid JOIN pg_am as am ON ix.relam = am.oid WHERE t.relname = " + item.Name.SingleQuote() + " " + "AND n.nspname = " + item.Schema.SingleQuote() + ";";
        }
        else
        {
            return "SELECT ix.relname as index_name, upper(am.amname) AS index_algorithm, indisunique as is_unique, pg_get_indexdef(indexrelid) as index_definition, replace(regexp_replace(regexp_replace(regexp_replace(pg_get_indexdef(indexrelid), ' WHERE .+|INCLUDE .+', ''), ' WITH .+', ''), '^[^(]*[(]|[)][^)]*$', '', 'g'), ' ', '') AS column_name, CASE WHEN position(' WHERE 'in pg_get_indexdef(indexrelid))>0 THEN regexp_replace(pg_get_indexdef(indexrelid),'.+WHERE ','') ELSE''END AS condition," +
            (IsGreenplum ? "" : " CASE WHEN position(' INCLUDE 'in pg_get_indexdef(indexrelid))>0 THEN regexp_replace(regexp_replace(pg_get_indexdef(indexrelid),' WITH .+',''),'.+INCLUDE ','') ELSE''END AS include,") +
            " pg_catalog.obj_description(i.indexrelid,'pg_class')as comment FROM pg_index i JOIN pg_class t ON t.oid = i.indrelid JOIN pg_class ix ON ix.oid = i.indexrelid JOIN pg_namespace n ON t.relnamespace = n.oid JOIN pg_am as am ON ix.relam = am.oid WHERE t.relname = " + item.Name.SingleQuote() + " " + "AND n.nspname = " + item.Schema.SingleQuote() + ";";
        }
    }
    
    public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering)
    {
        // The estimate reads reltuples from the planner statistics. It is only used without a
        // filter, since statistics cannot account for a condition.
        if (estimmate && string.IsNullOrWhiteSpace(condition)) {
            return "select reltuples::int8 as count from pg_class c JOIN pg_catalog.pg_namespace n ON n.oid=c.relnamespace where nspname=" + DatabaseUtils.AddSingleQuote(item.Schema) + "AND relname=" + DatabaseUtils.AddSingleQuote(item.Name) + ";";
        }
        var cond = "";
        if (condition != "") {
            cond = " WHERE " + condition;
        }
        
        return "select count(*) from " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + cond + ";";
    }

    /// <summary>
    /// Returns conn unchanged when it is zero, not connected, or the probe query cannot be read. It
    /// only closes a connection that is proven to be on a different database.
    /// </summary>
    private nint OnDatabase(nint conn, string database)
    {
        if (conn == IntPtr.Zero || !ConnectionStatus(conn))
        {
            return conn;
        }

        // Asks the server which database it actually opened. The name comes back hex-encoded from
        // UTF8 bytes, so the check does not depend on the client or server encoding.
        var res = PQexec(conn, "SELECT encode(convert_to(current_database()::text, 'UTF8'), 'hex')");
        try
        {
            if (res == IntPtr.Zero || PQresultStatus(res) != 2 || PQntuples(res) != 1)
            {
                return conn;
            }
            
            var currentDatabase = Marshal.PtrToStringAnsi(PQgetvalue(res, 0, 0));
            if (currentDatabase == null)
            {
                currentDatabase = "";
            }

            // BitConverter gives uppercase hex while encode() gives lowercase, so the comparison
            // must ignore case. For example, "db" becomes "6462" on both sides.
            var hexDatabase = BitConverter.ToString(System.Text.Encoding.UTF8.GetBytes(database)).Replace("-", "");
            if (currentDatabase.Equals(hexDatabase, StringComparison.OrdinalIgnoreCase))
            {
                return conn;
            }
        }
        finally
        {
            if (res != IntPtr.Zero)
            {
                PQclear(res);
            }
        }

        // A live connection to a database other than the one asked for is closed, and zero is
        // returned, so callers treat it as a failed connect.
        PQfinish(conn);
        return IntPtr.Zero;
    }

    private bool ConnectionStatus(nint conn)
    {
        if (PQstatus(conn) == 0)
        {
            return true;
        }
        return false;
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
    
    public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
    {
        var queries = new List<string>();
        
        var (ctids, hasDup) = item.GetRowIdentity(row);
        var _keyVals = new List<string>();
        foreach (var ckeyVal in row.ColumnChanges(item)) {
            var constant = row.Constant(ckeyVal.Index);
            // A constant is an SQL expression chosen by the user, such as DEFAULT or now(), and is
            // inserted without quoting.
            if (constant != null) {
                _keyVals.Add(DatabaseUtils.AddDoubleQuote(ckeyVal.Name) + " = " + constant);
            } else {
                var raw = row.EditedRaw(ckeyVal.Index);
                if (raw != null) {
                    //edge case: data like E'10.1'::numeric will cause exception when bind as text/nvarchar
                    if (ckeyVal.IsNumeric() && DatabaseUtils.IsNumericLiteral(raw)) {
                        _keyVals.Add(string.Format("{0} = {1}", ckeyVal.Name.DoubleQuote(), raw));
                    } else {
                        var escaped = Escape(raw);
                        _keyVals.Add(DatabaseUtils.AddDoubleQuote(ckeyVal.Name) + " = '" + escaped + "'");
                    }
                } else {
                    _keyVals.Add(DatabaseUtils.AddDoubleQuote(ckeyVal.Name) + " = NULL");
                }
            }
        }
        
        var sql = "UPDATE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " SET ";
        sql = sql + string.Join(", ", _keyVals) + " WHERE ";
        
        var items = new List<string>();
        foreach (var ckey in ctids) {
            var val = row.Raw(ckey.Index);
            if (val == null) {
                items.Add(DatabaseUtils.AddDoubleQuote(ckey.Name) + " IS NULL");
            } else if (ckey.IsNumeric()) {
                items.Add(string.Format("{0} = {1}", ckey.Name.DoubleQuote(), val));
            } else if (ckey.Type == DataType.PG_json) {
                // JSON has no equality operator, so the column is compared as text. This relies on
                // the stored text matching the shown value exactly.
                items.Add(DatabaseUtils.AddDoubleQuote(ckey.Name) + "::text = '" + Escape(val) + "'");
            } else {
                var escaped = Escape(val);
                items.Add(DatabaseUtils.AddDoubleQuote(ckey.Name) + " = '" + escaped + "'");
            }
        }
        
        // Row identity is only used when the row is known to be unique. When duplicates exist, the
        // plain condition is used and touches all matching rows.
        if (!hasDup && item.UsesRowIdent(row) && SupportsRowIdent(item)) {
            sql = sql + RowIdentCondition(item, string.Join(" AND ", items)) + ";";
        } else {
            sql = sql + string.Join(" AND ", items) + ";";
        }
        
        queries.Add(sql);
        
        return queries;
    }
    
    public bool SupportsRowIdent(SQLItem item)
    {
        return EnableRowIdent && item.Type == "table";
    }

    private static string RowIdentCondition(SQLItem item, string conditions)
    {
        var table = DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name);
        // The ctid subquery with LIMIT 1 pins the statement to one physical row. Without it, rows
        // that share the same key values would all be changed.
        return "(tableoid, ctid) = (SELECT tableoid, ctid FROM " + table + " WHERE " + conditions + " LIMIT 1)";
    }

    public List<string> UpdateUserQuery(SQLUser user)
    {
        var queries = new List<string>();
        var permission = new List<string>();
        
        // Deletion returns right away and ignores any other edits to the same user.
        if (user.WillDelete) {
            queries.Add("DROP USER IF EXISTS " + user.Name.Value.DoubleQuote() + ";");
            return queries;
        }
        
        if (user.GlobalPrivilegesAdminCreateDatabase.IsModified()) {
            if (user.GlobalPrivilegesAdminCreateDatabase.EditedValue) {
                permission.Add("CREATEDB");
            } else {
                permission.Add("NOCREATEDB");
            }
        }
        
        if (user.GlobalPrivilegesAdminSuperuser.IsModified()) {
            if (user.GlobalPrivilegesAdminSuperuser.EditedValue) {
                permission.Add("SUPERUSER");
            } else {
                permission.Add("NOSUPERUSER");
            }
        }
        
        if (user.GlobalPrivilegesAdminReplicate.IsModified()) {
            if (user.GlobalPrivilegesAdminReplicate.EditedValue) {
                permission.Add("REPLICATION");
            } else {
                permission.Add("NOREPLICATION");
            }
        }
        
        if (user.GlobalPrivilegesAdminByPass.IsModified()) {
            if (user.GlobalPrivilegesAdminByPass.EditedValue) {
                permission.Add("BYPASSRLS");
            } else {
                permission.Add("NOBYPASSRLS");
            }
        }
        
        if (user.WillCreate) {
            if (String.IsNullOrEmpty(user.Password.EditedValue)) {
                queries.Add("CREATE USER " + user.Name.EditedValue.DoubleQuote() + " WITH " + string.Join(" ", permission) + ";");
            } else {
                queries.Add("CREATE USER " + user.Name.EditedValue.DoubleQuote() + " WITH " + string.Join(" ", permission) + " PASSWORD " + user.Password.EditedValue.SingleQuote() + ";");
            }
        } else {
            if (user.Name.IsModified()) {
                // The rename is issued first, so the later ALTER USER statements use the edited
                // name.
                queries.Add("ALTER USER " + user.Name.Value.DoubleQuote() + " RENAME TO " + user.Name.EditedValue.DoubleQuote() + ";");
            }
            
            if (permission.Count > 0) {
                queries.Add("ALTER USER " + user.Name.EditedValue.DoubleQuote() + " WITH " + string.Join(" ", permission) + ";");
            }
            
            if (user.Password.IsModified()) {
                queries.Add("ALTER USER " + user.Name.EditedValue.DoubleQuote() + " PASSWORD " + user.Password.EditedValue.SingleQuote() + ";");
            }
        }
        return queries;
    }

    public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
    {
        if (rows.Count == 0) {
            return new List<string>();
        }
        
        var table = DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name);
        var query = new List<string>();
        var conditions = new List<string>();
        foreach (var row in rows) {
            var (ctids, hasDup) = item.GetRowIdentity(row);
            var _keyVals = new List<string>();
            foreach (var ck in ctids) {
                var val = row.Raw(ck.Index);
                if (val == null) {
                    _keyVals.Add(DatabaseUtils.AddDoubleQuote(ck.Name) + " IS NULL");
                } else if (ck.IsNumeric()) {
                    _keyVals.Add(string.Format("{0} = {1}", ck.Name.DoubleQuote(), val));
                } else if (ck.Type == DataType.PG_json) {
                    // Same text comparison as in UpdateRowQuery, because json values cannot be
                    // compared with "=".
                    _keyVals.Add(DatabaseUtils.AddDoubleQuote(ck.Name) + "::text = '" + Escape(val) + "'");
                } else {
                    var escaped = Escape(val);
                    _keyVals.Add(DatabaseUtils.AddDoubleQuote(ck.Name) + " = '" + escaped + "'");
                }
            }

            var condition = "(" + string.Join(" AND ", _keyVals) + ")";
            // Rows flagged as duplicates are collected and deleted together in one statement with
            // OR. The other rows each get their own DELETE.
            if (hasDup) {
                conditions.Add(condition);
            } else if (item.UsesRowIdent(row) && SupportsRowIdent(item)) {
                query.Add("DELETE FROM " + table + " WHERE " + RowIdentCondition(item, condition) + ";");
            } else {
                query.Add("DELETE FROM " + table + " WHERE " + condition + ";");
            }
        }
        if (conditions.Count > 0) {
            query.Add("DELETE FROM " + table + " WHERE " + string.Join(" OR ", conditions) + ";");
        }
        return query;
    }

    public List<string> InsertRowQuery(SQLItem item, RowInterface row)
    {
        var columns = row.ColumnChanges(item);
        return InsertRowQuery(item, row, columns);
    }
    
    public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns)
    {
        // A row with no changed columns is inserted with DEFAULT VALUES, because "INSERT ... ()
        // VALUES ()" is not valid PostgreSQL.
        if (columns.Count == 0) {
            var table = DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name);
            return new List<string>() { "INSERT INTO " + table + " DEFAULT VALUES;" };
        }
        // Since query a batch insert is weird (schema change), we just handle single row case
        var values = new List<string>();
        foreach (var ckey in columns) {
            var constant = row.Constant(ckey.Index);
            if (constant != null) {
                values.Add(constant);
                continue;
            }
            var raw = row.LastRaw(ckey.Index);
            if (raw == null) {
                values.Add("NULL");
            } else if ((ckey.IsBool() || ckey.IsNumeric()) && raw == "") {
                values.Add("NULL");
            } else if (ckey.IsNumeric() && DatabaseUtils.IsNumericLiteral(raw)) {
                values.Add(raw);
            } else {
                var escaped = Escape(raw);
                values.Add("'" + escaped + "'");
            }
        }
        return InsertRowsQuery(item, new List<List<string>>() { values }, columns, SQLOnDuplicate.ERROR);
    }

    public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns,
                                SQLOnDuplicate onDuplicate)
    {
        var fields = columns.Select(e => DatabaseUtils.AddDoubleQuote(e.Name)).ToList();
        var upsert = "";
        // ON CONFLICT needs a unique or primary key target. Without a primary key, every inserted
        // column is used as the conflict target, which only works if a matching unique index
        // exists.
        if (onDuplicate == SQLOnDuplicate.UPDATE) {
            //Postgres 9.5+ supports upsert with on conflict
            var keys = item.Primary;
            if (keys.Count == 0) {
                // When table doesn't have primary key, we just update all the received rows
                keys = columns.Select(e => e.Name).ToList();
            }
            
            var conflict = string.Join(", ", keys.Select(o => o.DoubleQuote()));
            // "excluded" is the row that was proposed for insert, so each column takes the
            // incoming value on conflict.
            var doUpdate = fields.Select(field => field + " = excluded." + field);
            upsert = " ON CONFLICT (" + conflict + ") DO UPDATE SET " + string.Join(",", doUpdate);
        }
        // Each inner list already holds SQL literals (quoted strings, numbers, NULL or constants),
        // so the values are joined as they are.
        var mapped = values.Select(e => "(" + string.Join(", ", e) + ")");
        var MaxBytes = 256000;
        var results = new List<string>();
        var bufferLength = 0;
        var bufferRows = new List<string>();
        foreach (var row in mapped) {
            var currentLength = System.Text.Encoding.UTF8.GetByteCount(row);
            // A batch is flushed before it would pass 256000 UTF-8 bytes. A batch is never empty
            // when flushed, so a single row larger than the limit still goes out alone in its own
            // statement.
            if (bufferLength + currentLength > MaxBytes && bufferRows.Count > 0) {
                results.Add("INSERT INTO " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name)
                                 + " (" + string.Join(", ", fields) + ") VALUES\n" + string.Join(",\n", bufferRows)
                                 + upsert + ";");
                bufferRows.Clear();
                bufferLength = 0;
            }
            bufferRows.Add(row);
            bufferLength += currentLength;
        }

        if (bufferRows.Count > 0) {
            results.Add("INSERT INTO " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name)
                             + " (" + string.Join(", ", fields) + ") VALUES\n" + string.Join(",\n", bufferRows)
                             + upsert + ";");
        }
        
        return results;
    }

    public List<string> TruncateItemQuery(SQLItem item)
    {
        var result = "TRUNCATE TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name);

        if (item.WillRestartIdentity) {
            result += " RESTART IDENTITY";
        }

        if (item.WillCascade) {
            result += " CASCADE";
        }
        result += ";";

        return new List<string>() { result };
    }

    public List<string> InsertItemQuery(SQLItem item)
    {
        // The create table statement code
        var _stmt = item.LastCreationStatement?.Trim() ?? "";
        
        // A trailing semicolon is ensured because the text is used as a full statement or as the
        // body after AS.
        if (_stmt.Length == 0 || _stmt.Last() != ';')
        {
            _stmt += ";";
        }
        
        if (item.Type == "view")
        {
            var stmts = new List<string>();
            stmts.Add("CREATE VIEW " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.LastName) + " AS " + _stmt);
            return stmts;
        }
        else if (item.Type == "materializedview")
        {
            var stmts = new List<string>();
            stmts.Add("CREATE MATERIALIZED VIEW " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.LastName) + " AS " + _stmt);
            return stmts;
        }
        else if (item.Type == "function")
        {
            return new List<string>() { _stmt };
        }
        
        var _seqStmts = new List<string>();
        foreach (var row in item.WillInsertColumns) {
            var key = row.LastRaw("new_sequence");
            if (key != null && !String.IsNullOrWhiteSpace(key))
            {
                var seqStmt = "CREATE SEQUENCE IF NOT EXISTS " + item.Schema.DoubleQuote() + "." + key.DoubleQuote() + ";";
                _seqStmts.Add(seqStmt);
            }
        }
        
        var _create_stmt = "CREATE TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.LastName) + " (";
        foreach (var row in item.WillInsertColumns) {
            var name = row.LastRaw("column_name");
            var type = row.LastRaw("data_type");
            var nullable = row.LastRaw("is_nullable");
            var edefault = row.LastRaw("column_default");
            if (name == null || type == null) {
                continue;
            }
            
            _create_stmt += DatabaseUtils.AddDoubleQuote(name) + " " + type;
            if (nullable == "NO") {
                _create_stmt += " NOT NULL";
            }
            
            var def = row.Constant("column_default");
            if (def != null)
            {
                if (def != "DEFAULT")
                {
                    // nextval defaults are expressions and stay unescaped. Other constants go
                    // through Escape.
                    _create_stmt += def.StartsWith("nextval('") ? " DEFAULT " + def : " DEFAULT " + Escape(def);
                }
            }
            else if (edefault != null)
            {
                var iOrFloat = type.StartsWith("int") || type.StartsWith("float") || type.StartsWith("numeric") || type.StartsWith("real") || type.StartsWith("integer");
                if (iOrFloat) {
                    _create_stmt += " DEFAULT " + edefault;
                } else if (type.Contains("time") || type.Contains("date")) {
                    // Avoid sql error in temporal date/timestamp field.
                    var isNumberDefined = int.TryParse(edefault.FirstOrDefault().ToString(), out _);
                    if (isNumberDefined)
                    {
                        _create_stmt += " DEFAULT " + DatabaseUtils.AddSingleQuote(edefault);
                    }
                    else
                    {
                        _create_stmt += " DEFAULT " + edefault;
                    }
                } else {
                    _create_stmt += " DEFAULT " + DatabaseUtils.AddSingleQuote(edefault);
                }
            }

            _create_stmt += SQLCheck.ColumnClause(row);
            _create_stmt += ",";
        }
        _create_stmt = _create_stmt.TrimEnd(',');
        if (item.LastPrimary != null && item.LastPrimary.Count > 0) {
            var quotePrimaries = DatabaseUtils.AddDoubleQuoteColumns(item.LastPrimary);
            // AddDoubleQuoteColumns returns one joined string, so the one-element array joins to
            // that string unchanged.
            _create_stmt = _create_stmt + ", PRIMARY KEY (" + string.Join(", ", new[] { quotePrimaries }) + ")";
        }
        _create_stmt += ");";
        _seqStmts.Add(_create_stmt);
        
        return _seqStmts;
    }

    public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
    {
        var ifExistsStmt = "";
        if (ifExist) {
            ifExistsStmt = " IF EXISTS";
        }
        // The sequence type is mapped here. Other types use the item's own type string.
        var type_str = string.Equals(item.Type, "sequence", StringComparison.OrdinalIgnoreCase) ? "SEQUENCE" : item.GetTypeString();
        if (type_str == "FUNCTION")
        {
            // Functions can be overloaded, so the argument list from
            // pg_get_function_identity_arguments picks the right one. The name is used without
            // quoting.
            var name = item.Name + "(" + item.Args + ")";
            return new List<string>() { "DROP " + type_str + ifExistsStmt + " " + item.Schema.DoubleQuote() + "." + name + ";" };
        }
        
        string stmt;
        if (type_str.ToLower().Contains("foreign"))
        {
            stmt = "DROP FOREIGN " + type_str + ifExistsStmt + " " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name);
        }
        else
        {
            stmt = "DROP " + type_str + ifExistsStmt + " " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name);
        }
        
        if (item.WillCascade) {
            stmt += " CASCADE";
        }
        stmt += ";";
        
        return new List<string>() { stmt };
    }
    
    public List<string> RenameItemQuery(SQLItem item)
    {
        if (item.EditedName != null) {
            var query = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " RENAME TO " + DatabaseUtils.AddDoubleQuote(item.EditedName) + ";";
            return new List<string>() { query };
        }
        return new List<string>();
    }
    
    private List<string> UpdatePrimaryItemQuery(SQLItem item)
    {
        var results = new List<string>();
        if (item.PrimaryConstraint != null) {
            var dropConstraintQuery = "DROP CONSTRAINT " + DatabaseUtils.AddDoubleQuote(item.PrimaryConstraint);
            results.Add(dropConstraintQuery);
        }

        if (item.EditedPrimary != null && item.EditedPrimary.Count > 0) {
            var quotedEditedPrimaries = DatabaseUtils.AddDoubleQuoteColumns(item.EditedPrimary);
            var addPrimaryKeyQuery = "ADD PRIMARY KEY (" + string.Join(",", new[] { quotedEditedPrimaries }) + ")";
            results.Add(addPrimaryKeyQuery);
        }
        
        return results;
    }
    
    public List<string> AlterItemQuery(SQLItem item)
    {
        var results = new List<string>();
        var columnQueries = new List<string>();
        
        foreach (var row in item.WillUpdateColumns) {
            if (row.WillDelete) {
                var query = AlterColumnDropColumnQuery(item, row);
                if (!string.IsNullOrEmpty(query)) {
                    columnQueries.Add(query);
                }
            } else {
                if (row.IsModified("column_name")) {
                    var query = AlterColumnRenameColumnQuery(item, row);
                    results.AddRange(query);
                }
                if (row.IsModified("check")) {
                    var query = AlterColumnUpdateCheckQuery(item, row);
                    if (!string.IsNullOrEmpty(query)) {
                        results.Add(query);
                    }
                }
                if (row.IsModified("data_type")) {
                    var query = AlterColumnDataTypeColumnQuery(item, row);
                    results.AddRange(query);
                }
                if (row.IsModified("is_nullable")) {
                    var query = AlterColumnSetIsNullQuery(item, row);
                    results.AddRange(query);
                }
                if (row.IsModified("column_default")) {
                    var query = AlterColumnSetDefaultQuery(item, row);
                    results.AddRange(query);
                }
                if (row.IsModified("comment")) {
                    var query = AlterColumnSetCommentQuery(item, row);
                    results.AddRange(query);
                }
            }
        }
        
        var commentQueries = new List<string>();
        foreach (var row in item.WillInsertColumns) {
            var query = AlterColumnInsertColumnQuery(item, row);
            if (!string.IsNullOrEmpty(query)) {
                columnQueries.Add(query);
            }
            var commentQuery = AddColumnCommentQuery(item, row);
            if (!string.IsNullOrEmpty(commentQuery)) {
                commentQueries.Add(commentQuery);
            }
            var createSqlQuery = AlterColumnCreateSeqQuery(item, row);
            if (!string.IsNullOrEmpty(createSqlQuery)) {
                // The sequence statement is added to results before the ALTER TABLE, so a nextval
                // default can refer to it.
                results.Add(createSqlQuery);
            }
        }
        
        var editedPrimary = item.EditedPrimary;
        // A changed primary key drops the old constraint and adds the new one. Both clauses go
        // into the single ALTER TABLE built below, so the table is never left without a key in
        // between.
        if (editedPrimary != null && !editedPrimary.SequenceEqual(item.Primary)) {
            var query = UpdatePrimaryItemQuery(item);
            columnQueries.AddRange(query);
        }
        
        // Sequence options are changed only when the edited value differs from the loaded one.
        if (item.EditedCurrent.HasValue) {
            if (item.EditedCurrent.Value != item.Current) {
                results.Add(string.Format("ALTER SEQUENCE {0} RESTART WITH {1};", NameForQuery(item), item.EditedCurrent));
            }
        }
        
        if (item.EditedMin.HasValue) {
            if (item.EditedMin.Value != item.Min) {
                results.Add(string.Format("ALTER SEQUENCE {0} MINVALUE {1};", NameForQuery(item), item.EditedMin));
            }
        }
        
        if (item.EditedMax.HasValue) {
            if (item.EditedMax.Value != item.Max) {
                results.Add("ALTER SEQUENCE " + NameForQuery(item) + " MAXVALUE " + item.EditedMax.Value.ToString(CultureInfo.InvariantCulture) + ";");
            }
        }
        
        if (item.EditedStart.HasValue) {
            if (item.EditedStart.Value != item.Start) {
                results.Add(string.Format("ALTER SEQUENCE {0} START WITH {1};", NameForQuery(item), item.EditedStart));
            }
        }
        
        if (item.EditedIncrement.HasValue) {
            if (item.EditedIncrement.Value != item.Increment) {
                results.Add(string.Format("ALTER SEQUENCE {0} INCREMENT BY {1};", NameForQuery(item), item.EditedIncrement));
            }
        }
        
        // DROP and ADD COLUMN plus the key changes are joined with commas into one ALTER TABLE and
        // applied together.
        if (columnQueries.Count > 0) {
            var query = "ALTER TABLE " + NameForQuery(item) + "\n" + string.Join(",\n", columnQueries) + ";";
            results.Add(query);
        }
        // Column comments come after the ALTER TABLE, because the new columns must exist before
        // they can be commented.
        results.AddRange(commentQueries);
        
        var editedCommand = new List<string>() { "comment" };
        foreach (var row in item.WillUpdateIndices) {
            if (row.WillDelete) {
                var query = DropIndexQuery(item, row);
                results.AddRange(query);
            } else {
                // Comment-only edits do not rebuild the index. The comment is always handled
                // separately just below.
                if (row.IsModifiedExcept(editedCommand)) {
                    var query = UpdateIndexQuery(item, row);
                    results.AddRange(query);
                }
                var commentQuery = CommentIndexQuery(item, row);
                results.AddRange(commentQuery);
            }
        }
        foreach (var row in item.WillInsertIndices) {
            var query = InsertIndexQuery(item, row, false);
            results.AddRange(query);
        }
        
        return results;
    }

    private string AlterColumnInsertColumnQuery(SQLItem item, RowInterface row)
    {
        var name = row.EditedRaw("column_name") ?? "";
        var type = row.EditedRaw("data_type") ?? "unknown";
        var defaultVal = row.EditedRaw("column_default");
        var str = "ADD COLUMN " + DatabaseUtils.AddDoubleQuote(name) + " " + type;
        var nullable = row.EditedRaw("is_nullable");
        if (nullable != null && nullable.ToUpper() == "NO") {
            str += " NOT NULL";
        }
        var def = row.Constant("column_default");
        if (def != null)
        {
            if (def != "DEFAULT")
            {
                str = str + " DEFAULT " + def;
            }
        }
        else if (defaultVal != null)
        {
            var iOrFloat = type.StartsWith("int") || type.StartsWith("float") || type.StartsWith("numeric") || type.StartsWith("real") || type.StartsWith("integer");
            if (iOrFloat) {
                str = str + " DEFAULT " + defaultVal;
            } else if (type.Contains("time") || type.Contains("date")) {
                // Avoid sql error in temporal date/timestamp field.
                var isNumberDefined = int.TryParse(defaultVal.FirstOrDefault().ToString(), out _);
                if (isNumberDefined) {
                    str = str + " DEFAULT " + DatabaseUtils.AddSingleQuote(defaultVal);
                } else {
                    str = str + " DEFAULT " + defaultVal;
                }
            } else {
                str = str + " DEFAULT " + DatabaseUtils.AddSingleQuote(defaultVal);
            }
        }
        return str;
    }
    
    private string AlterColumnCreateSeqQuery(SQLItem item, RowInterface row)
    {
        var key = row.LastRaw("new_sequence");
        if (key != null && !String.IsNullOrWhiteSpace(key))
        {
            return "CREATE SEQUENCE IF NOT EXISTS " + item.Schema.DoubleQuote() + "." + key.DoubleQuote() + ";";
        }
        return "";
    }

    private string AlterColumnDropColumnQuery(SQLItem item, RowInterface row)
    {
        var name = row.Raw("column_name") ?? "";
        return "DROP COLUMN " + DatabaseUtils.AddDoubleQuote(name);
    }
    
    private List<string> AlterColumnRenameColumnQuery(SQLItem item, RowInterface row)
    {
        var name = row.Raw("column_name") ?? "";
        var newName = row.EditedRaw("column_name") ?? "";
        var query = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " RENAME COLUMN " + DatabaseUtils.AddDoubleQuote(name) + " TO " + DatabaseUtils.AddDoubleQuote(newName) + ";";
        return new List<string>() { query };
    }

    private List<string> AlterColumnDataTypeColumnQuery(SQLItem item, RowInterface row)
    {
        var name = row.LastRaw("column_name") ?? "";
        var type = row.LastRaw("data_type") ?? "";
        var query = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " ALTER COLUMN " + DatabaseUtils.AddDoubleQuote(name) + " SET DATA TYPE " + type + ";";
        return new List<string>() { query };
    }
    
    private List<string> AlterColumnSetIsNullQuery(SQLItem item, RowInterface row)
    {
        var name = row.LastRaw("column_name");
        if (name != null) {
            var query = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " ";
            query = query + "ALTER COLUMN " + DatabaseUtils.AddDoubleQuote(name) + " ";
            var allowNull = row.EditedRaw("is_nullable");
            // Any value starting with N ("NO") means NOT NULL. Anything else, including null,
            // drops the constraint.
            if (allowNull != null && allowNull.ToUpper().StartsWith("N")) {
                query = query + "SET NOT NULL";
            } else {
                query = query + "DROP NOT NULL";
            }
            query = query + ";";
            return new List<string>() { query };
        }
        return new List<string>();
    }
    
    private List<string> AlterColumnSetDefaultQuery(SQLItem item, RowInterface row)
    {
        var results = new List<string>();
        var name = row.LastRaw("column_name");
        if (name != null) {
            var key = row.LastRaw("new_sequence");
            if (key != null && !String.IsNullOrWhiteSpace(key))
            {
                var createSeqStmt = "CREATE SEQUENCE IF NOT EXISTS " + item.Schema.DoubleQuote() + "." + key.DoubleQuote() + ";";
                results.Add(createSeqStmt);
            }
            var query = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " ";
            query = query + "ALTER COLUMN " + DatabaseUtils.AddDoubleQuote(name) + " ";
            var defaultVal = row.LastRaw("column_default");
            var defaultValRaw = row.Constant("column_default");
            var datatype = row.LastRaw("data_type")?.ToLower() ?? "";
            // A constant other than DEFAULT is written as it is. A plain DEFAULT with no value
            // falls through to the checks below.
            if (defaultValRaw != null && defaultValRaw != "DEFAULT")
            {
                query = query + "SET DEFAULT " + defaultValRaw;
            }
            else if (defaultVal == null)
            {
                query += "DROP DEFAULT";
            }
            else if (datatype.StartsWith("int") || datatype.StartsWith("float")
                || datatype.StartsWith("numeric") || datatype.StartsWith("real")
                || datatype.StartsWith("integer"))
            {
                query = query + "SET DEFAULT " + defaultVal + ";";
            }
            else if (datatype.Contains("time") || datatype.Contains("date"))
            {
                // Avoid sql error in temporal date/timestamp field.
                var isNumberDefined = int.TryParse(defaultVal.FirstOrDefault().ToString(), out _);
                if (isNumberDefined)
                {
                     query = query + "SET DEFAULT " + DatabaseUtils.AddSingleQuote(defaultVal) + ";";
                }
                else
                {
                     query = query + "SET DEFAULT " + defaultVal + ";";
                }
            }
            else
            {
                query = query + "SET DEFAULT " + DatabaseUtils.AddSingleQuote(defaultVal) + ";";
            }
            results.Add(query);
        }
        return results;
    }
    
    private string AlterColumnUpdateCheckQuery(SQLItem item, RowInterface row)
    {
        var check = row.LastRaw("check") ?? "";
        var table = DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name);
        
        var name = row.Raw("column_name");
        if (name != null && item.CachedCheckConstraints.TryGetValue(name, out var checkConstraintName))
        {
            var returnStr = "ALTER TABLE " + table + " DROP CONSTRAINT " + DatabaseUtils.AddDoubleQuote(checkConstraintName);
            // An empty check removes the existing constraint without adding a new one. With no
            // existing constraint, an empty check produces no statement.
            if (check == "")
            {
                return returnStr + ";";
            }
            return returnStr + ", ADD CONSTRAINT " + DatabaseUtils.AddDoubleQuote(checkConstraintName) + " CHECK (" + check + ");";
        }

        if (check == "")
        {
            return "";
        }

        return "ALTER TABLE " + table + " ADD CHECK (" + check + ");";
    }

    private string AddColumnCommentQuery(SQLItem item, RowInterface row)
    {
        var comment = row.LastRaw("comment");
        var colName = row.EditedRaw("column_name");
        if (string.IsNullOrEmpty(comment) || colName == null) return "";
        return "COMMENT ON COLUMN " + NameForQuery(item) + "." + DatabaseUtils.AddDoubleQuote(colName) + " IS " + DatabaseUtils.AddSingleQuote(comment) + ";";
    }
    
    private List<string> AlterColumnSetCommentQuery(SQLItem item, RowInterface row)
    {
        var results = new List<string>();
        var columnName = row.LastRaw("column_name");
        var comment = row.LastRaw("comment") ?? "";
        if (columnName == null || columnName == "") return new List<string>();
        results.Add("COMMENT ON COLUMN " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + "." + DatabaseUtils.AddDoubleQuote(columnName) + " IS " + DatabaseUtils.AddSingleQuote(comment) + ";");
        return results;
    }
    
    public List<string> AlterTableUpdateViewQuery(SQLItem item)
    {
        var stmts = new List<string>();
        var stmt = "CREATE OR REPLACE VIEW " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " AS " + item.LastCreationStatement;
        stmts.Add(stmt);
        return stmts;
    }
    
    public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
    {
        return new List<string>() { item.LastCreationStatement };
    }
    
    private List<string> DropIndexQuery(SQLItem item, RowInterface row)
    {
        var indexName = row.Raw("index_name") ?? "";
        var query = "DROP INDEX " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(indexName) + ";";
        return new List<string>() { query };
    }
    
    private List<string> UpdateIndexQuery(SQLItem item, RowInterface row)
    {
        // PostgreSQL cannot change an index in place, so an edit drops it and creates it again.
        // The loaded flag keeps expression columns unquoted.
        var results = DropIndexQuery(item, row);
        results.AddRange(InsertIndexQuery(item, row, true));
        return results;
    }

    private static string IndexColumnPart(string column, bool loaded)
    {
        if (loaded) {
            if (column.Length >= 2 && column[0] == '"' && column[column.Length - 1] == '"') {
                return column;
            }
            // Values loaded from the server may already be quoted identifiers or expressions.
            // Quoting them again would turn "lower(x)" into a column name.
            if (column.IndexOfAny(new [] {'(', ')'}) >= 0 || column.Contains("::")) {
                return column;
            }
        }
        return column.DoubleQuote();
    }

    private List<string> InsertIndexQuery(SQLItem item, RowInterface row, bool loaded = false)
    {
        var schemaName = item.Schema;
        var tableName = item.Name;
        var columnList = row.LastRaw("column_name") ?? "";
        var index = columnList
            .Replace(" ", "_")
            .Replace(",", "_")
            .Replace("\"", "");
        // Without a stored name, one is derived from the table and columns. For example, table t
        // with "a,b" gives t_a_b_idx.
        var indexName = row.LastRaw("index_name") ?? (tableName + "_" + index + "_idx");
        var indexUnique = row.LastRaw("is_unique") ?? "f";
        var indexAlgo = row.LastRaw("index_algorithm") ?? "BTREE";
        var indexColumn = columnList
            .Split(',')
            .ToList()
            .FindAll(column => !String.IsNullOrEmpty(column))
            .Select(column => IndexColumnPart(column, loaded))
            .ToList();
        
        // For servers before 9 the index is written as a UNIQUE table constraint, whatever
        // is_unique holds.
        if (StringUtils.GetPGVersion(Version) < 9) {
            var stmt = "ALTER TABLE " + schemaName.DoubleQuote() + "." + tableName.DoubleQuote() + " ADD CONSTRAINT " + indexName.DoubleQuote() + " UNIQUE";
            if (indexColumn.Count > 0) {
                stmt = stmt + " (" + string.Join(",", indexColumn) + ")";
            }
            var condition = row.LastRaw("condition");
            if (condition != null && !String.IsNullOrEmpty(condition)) {
                if (indexColumn.Count == 0) {
                    stmt = stmt + " " + condition;
                } else {
                    stmt = stmt + " WHERE " + condition;
                }
            }
            if (IsGreenplum == false) {
                var include = row.LastRaw("include");
                if (include != null && !String.IsNullOrEmpty(include)) {
                    if (indexColumn.Count == 0) {
                        stmt = stmt + " " + include;
                    } else {
                        stmt = stmt + " INCLUDE " + include;
                    }
                }
            }
            stmt = stmt + ";";
            return new List<string>() { stmt };
        }

        // is_unique comes from the server as "t"/"f", or from the editor as "true"/"false". Any
        // value starting with t counts as unique.
        var indexType = indexUnique.StartsWith("t", StringComparison.OrdinalIgnoreCase) ? "UNIQUE INDEX" : "INDEX";
        var query = "CREATE " + indexType.ToUpper() + " " + indexName.DoubleQuote() + " ON " + schemaName.DoubleQuote() + "." + tableName.DoubleQuote() + " ";
        query = query + "USING " + indexAlgo;
        if (indexColumn.Count > 0) { query = query + " (" + string.Join(",", indexColumn) + ")"; }
        var indexCondition = row.LastRaw("condition");
        if (indexCondition != null && !String.IsNullOrEmpty(indexCondition)) {
            // With no column list the condition or include text is appended as it is, on the
            // assumption that it already carries its own keyword.
            if (indexColumn.Count == 0) { query = query + " " + indexCondition; }
            else { query = query + " WHERE " + indexCondition; }
        }
        if (IsGreenplum == false) {
            var include = row.LastRaw("include");
            if (include != null && !String.IsNullOrEmpty(include)) {
                if (indexColumn.Count == 0) { query = query + " " + include; }
                else { query = query + " INCLUDE " + include; }
            }
        }
        if (IsGreenplum == true) {
            var storage = IndexStorageClause(row.Raw("index_definition"));
            if (storage != null && storage.Length > 0) {
                var at = -1;
                if (indexColumn.Count > 0) {
                    var condition = row.LastRaw("condition");
                    if (condition != null && !String.IsNullOrEmpty(condition)) {
                        at = query.IndexOf(" WHERE " + condition);
                    }
                }
                // CREATE INDEX needs WITH before WHERE, so the storage clause is inserted just in
                // front of the condition when one is present, and appended otherwise.
                query = at >= 0 ? query.Insert(at, storage) : query + storage;
            }
        }
        query = query + ";";
        return new List<string>() { query };
    }

    // Storage options (WITH (fillfactor=70, ...)) parsed from pg_get_indexdef output.
    private static string IndexStorageClause(string? definition)
    {
        if (string.IsNullOrEmpty(definition)) {
            return "";
        }
        // Captures ") WITH (...)" only when it is followed by " WHERE " or the end of the
        // definition, so the text does not match inside a nested parenthesis. The leading ")" is
        // removed, which leaves " WITH (...)". For example, "... (a) WITH (fillfactor=70)" gives "
        // WITH (fillfactor=70)".
        var match = Regex.Match(definition, @"\) WITH \([^()]*\)(?= WHERE |$)");
        if (!match.Success) {
            return "";
        }
        return match.Value.Substring(1);
    }
    
    private List<string> CommentIndexQuery(SQLItem item, RowInterface row)
    {
        var results = new List<string>();
        var index = row.LastRaw("index_name");
        var comment = row.LastRaw("comment");
        if (index == null || index == "") {
            return results;
        }
        if (comment == null) {
            // A NULL comment is only written when the comment is the single changed field, so
            // other edits that clear nothing do not wipe the comment.
            if (row.ColumnChanges(item).Count == 1 && row.ColumnChanges(item).First().name == "comment") {
                results.Add("COMMENT ON INDEX " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(index) + " IS NULL;");
            }
        } else {
            results.Add("COMMENT ON INDEX " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(index) + " IS " + DatabaseUtils.AddSingleQuote(comment) + ";");
        }
        return results;
    }
    
    public bool HasSchema { get { return true; } }
    
    public bool HasFunction { get { return true; } }
    
    public bool HasSequences { get { return true; } }
    
    public bool HasIndex { get { return true; } }
    
    public bool HasTableColumn { get { return true; } }
    
    public bool CanFilterProcessesInDatabase { get { return false; } }
    
    public List<Dictionary<string, string>> SupportedEncodings()
    {
        return new List<Dictionary<string, string>>()
        {
            new Dictionary<string, string>()
            {
                { "", "Default" }
            },
            new Dictionary<string, string>()
            {
                { "UTF8", "UTF8 - all" }
            },
            new Dictionary<string, string>()
            {
                { "EUC_CN", "EUC_CN - Simplified Chinese" },
                { "EUC_JP", "EUC_JP - Japanese" },
                { "EUC_JIS_2004", "EUC_JIS_2004 - Japanese" },
                { "EUC_KR", "EUC_KR - Korean" },
                { "EUC_TW", "EUC_TW - Traditional Chinese, Taiwanese" }
            },
            new Dictionary<string, string>()
            {
                { "ISO_8859_5", "ISO_8859_5 - Latin/Cyrillic" },
                { "ISO_8859_6", "ISO_8859_6 - Latin/Arabic" },
                { "ISO_8859_7", "ISO_8859_7 - Latin/Greek" },
                { "ISO_8859_8", "ISO_8859_8 - Latin/Hebrew" }
            },
            new Dictionary<string, string>()
            {
                { "KOI8R", "KOI8R - Cyrillic (Russian)" },
                { "KOI8U", "KOI8U - Cyrillic (Ukrainian)" }
            },
            new Dictionary<string, string>()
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
            new Dictionary<string, string>()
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
    /// Encoding is updated only when the server accepted the change, and "" is returned on failure.
    /// </summary>
    public string ChangeEncoding(string encoding)
    {
        var conn = AvailableConnection();
        if (conn != null && conn.ChangeEncoding(encoding)) {
            Encoding = encoding;
            return encoding;
        }
        
        return "";
    }
    
    public string CurrentEncoding()
    {
        return Encoding;
    }
    
    public bool CanKillQuery { get { return true; } }
    
    public List<string> ProcessListQuery(List<string> databases)
    {
        var version = StringUtils.GetPGVersion(Version);
        if (version < 9) {
            return new List<string>() { "select * from stv_recents where status='Running';" };
        }
        
        // The listing query excludes itself by filtering out text that mentions pg_stat_activity.
        return new List<string>() { "select * from pg_stat_activity where state!='idle' and query not ilike'%pg_stat_activity%' order by query_start desc;" };
    }
    
    public List<string> KillProcessQuery(List<RowInterface> rows)
    {
        var results = new List<string>();
        foreach (var row in rows) {
            var pid = row.Raw("pid");
            if (pid == null) {
                continue;
            }
            // pg_cancel_backend stops the running query but keeps the session open.
            var processQuery = "SELECT pg_cancel_backend(" + pid + ");";
            results.Add(processQuery);
        }
        return results;
    }
    
    public List<string> CloneItemQuery(SQLItem item)
    {
        string Literal(string value) {
            // An E'' literal treats backslash as an escape, so backslashes are doubled along with
            // single quotes.
            return "E'" + value.Replace("\\", "\\\\").Replace("'", "''") + "'";
        }

        string cloneQuery;
        // CREATE TABLE AS copies columns and data only, not keys, defaults or indexes. Table and
        // column comments are copied by the statements added below.
        if (item.WillCloneWithData) {
            cloneQuery =
                "CREATE TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema)
                + "." + DatabaseUtils.AddDoubleQuote(item.WillCloneWithName)
                + " AS TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema)
                + "." + DatabaseUtils.AddDoubleQuote(item.Name) + ";";
        } else {
            cloneQuery =
                "CREATE TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.WillCloneWithName)
                + " AS TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name)
                + " WITH NO DATA;";
        }

        var clone = new List<string>() { cloneQuery };
        var clonedTable = DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.WillCloneWithName);
        if (!string.IsNullOrEmpty(item.Comment)) {
            clone.Add("COMMENT ON TABLE " + clonedTable + " IS " + Literal(item.Comment) + ";");
        }
        // Cached columns come first and edited rows after, so GroupBy with Last takes the edited
        // version of each column. New and deleted columns are left out because the clone copies
        // the existing table.
        var columnRows = item.CachedStructure.Concat(item.WillUpdateColumns)
            .Where(row => !row.WillInsert)
            .GroupBy(row => row.Raw("column_name"))
            .Select(group => group.Last())
            .Where(row => !row.WillDelete);
        foreach (var row in columnRows) {
            var name = row.LastRaw("column_name");
            if (name == null) {
                continue;
            }
            var comment = row.LastRaw("comment");
            if (comment != null && !string.IsNullOrEmpty(comment)) {
                clone.Add("COMMENT ON COLUMN " + clonedTable + "." + DatabaseUtils.AddDoubleQuote(name) + " IS " + Literal(comment) + ";");
            }
        }
        return clone;
    }
    
    private string TableForeignKeyQuery(SQLItem item)
    {
        var version = StringUtils.GetPGVersion(Version);
        if (version < 9) {
            return "SELECT kcu.table_schema AS child_schema,kcu.table_name AS child_name,rel_kcu.table_schema parent_schema,rel_kcu.table_name AS parent_name,kcu.column_name AS child_column,rel_kcu.column_name AS parent_column,kcu.constraint_name AS constraint_name FROM information_schema.table_constraints tco LEFT JOIN information_schema.key_column_usage kcu ON tco.constraint_schema=kcu.constraint_schema AND tco.constraint_name=kcu.constraint_name LEFT JOIN information_schema.referential_constraints rco ON tco.constraint_schema=rco.constraint_schema AND tco.constraint_name=rco.constraint_name LEFT JOIN information_schema.key_column_usage rel_kcu ON rco.unique_constraint_schema=rel_kcu.constraint_schema AND rco.unique_constraint_name=rel_kcu.constraint_name AND kcu.ordinal_position=rel_kcu.ordinal_position WHERE kcu.table_schema=" + DatabaseUtils.AddSingleQuote(item.Schema) + " AND kcu.table_name=" + DatabaseUtils.AddSingleQuote(item.Name) + " AND tco.constraint_type='FOREIGN KEY' ORDER BY kcu.ordinal_position;";
        }
        
        return "SELECT c.conname AS constraint_name,tf.schema AS child_schema,tf.name AS child_name,(SELECT STRING_AGG(QUOTE_IDENT(a.attname),','ORDER BY t.seq)FROM(SELECT ROW_NUMBER()OVER(ROWS UNBOUNDED PRECEDING)AS seq,attnum FROM UNNEST(c.conkey)AS t(attnum))AS t INNER JOIN pg_attribute AS a ON a.attrelid=c.conrelid AND a.attnum=t.attnum)AS child_column,tt.schema as parent_schema,tt.name AS parent_name,(SELECT STRING_AGG(QUOTE_IDENT(a.attname),','ORDER BY t.seq)FROM(SELECT ROW_NUMBER()OVER(ROWS UNBOUNDED PRECEDING)AS seq,attnum FROM UNNEST(c.confkey)AS t(attnum))AS t INNER JOIN pg_attribute AS a ON a.attrelid=c.confrelid AND a.attnum=t.attnum)AS parent_column,CASE confupdtype WHEN'r'THEN'restrict'WHEN'c'THEN'cascade'WHEN'n'THEN'set null'WHEN'd'THEN'set default'WHEN'a'THEN'no action'ELSE NULL END AS on_update,CASE confdeltype WHEN'r'THEN'restrict'WHEN'c'THEN'cascade'WHEN'n'THEN'set null'WHEN'd'THEN'set default'WHEN'a'THEN'no action'ELSE NULL END AS on_delete FROM pg_catalog.pg_constraint AS c INNER JOIN(SELECT pg_class.oid,QUOTE_IDENT(pg_namespace.nspname)as schema,QUOTE_IDENT(pg_class.relname)AS name FROM pg_class INNER JOIN pg_namespace ON pg_class.relnamespace=pg_namespace.oid)AS tf ON tf.oid=c.conrelid INNER JOIN(SELECT pg_class.oid,QUOTE_IDENT(pg_namespace.nspname)as schema,QUOTE_IDENT(pg_class.relname)AS name FROM pg_class INNER JOIN pg_namespace ON pg_class.relnamespace=pg_namespace.oid)AS tt ON tt.oid=c.confrelid WHERE tf.oid=" + DatabaseUtils.AddSingleQuote(item.Oid) + " AND c.contype='f';";
    }
    
    public void LoadTableForeignKey(SQLItem item)
    {
        var conn = AvailableConnection();
        if (conn != null) {
            var res = conn.Execute(new QueryParams(TableForeignKeyQuery(item)));
            ApplyTableForeignKey(item, res);
        }
    }
    
    private void ApplyTableForeignKey(SQLItem item, QueryResultInterface res) 
    {
        var tables = new Dictionary<string, List<SQLForeignKey>>();
        var rows = DatabaseHelper.PreprocesRows(res.Rows, new List<string> {"parent_column", "child_column"},
                                                new List<string> {"constraint_name", "child_schema", "child_name", "parent_schema", "parent_name"});
        foreach (var row in rows) {
            if (row.Raw("parent_schema") != null && row.Raw("parent_name") != null && row.Raw("parent_column") != null
                && row.Raw("child_schema") != null && row.Raw("child_name") != null && row.Raw("child_column") != null) {
                var parentSchema = DatabaseUtils.RemoveQuoteAndEscape(row.Raw("parent_schema") ?? "");
                var parentName = DatabaseUtils.RemoveQuoteAndEscape(row.Raw("parent_name") ?? "");
                var parentColumns = row.Raw("parent_column")?.Split(',') ?? Array.Empty<string>();
                var childSchema = DatabaseUtils.RemoveQuoteAndEscape(row.Raw("child_schema") ?? "");
                var childName = DatabaseUtils.RemoveQuoteAndEscape(row.Raw("child_name") ?? "");
                var childColumns = row.Raw("child_column")?.Split(',').ToList() ?? new List<string>();
                var constraintName = row.Raw("constraint_name") ?? "";
                var onUpdate = row.Raw("on_update") ?? "";
                var onDelete = row.Raw("on_delete") ?? "";
                // Foreign keys are grouped by child table. Only the group for this item is kept.
                if (!tables.ContainsKey(childSchema + "." + childName)) {
                    tables.Add(childSchema + "." + childName, new List<SQLForeignKey>());
                }
                var val = tables[childSchema + "." + childName];
                var foreignKey = new SQLForeignKey(constraintName, parentSchema,
                                               parentName, parentColumns.Select(col => DatabaseUtils.RemoveQuoteAndEscape(col)).ToList(),
                                               childSchema, childName,
                                               childColumns.Select(col => DatabaseUtils.RemoveQuoteAndEscape(col)).ToList(),
                                               onUpdate.ToUpper(), onDelete.ToUpper());
                val.Add(foreignKey);
            }
        }
        
        // When this table has no foreign keys, item.ForeignKeys becomes empty, so a dropped key
        // does not stay from the previous load.
        if (tables.Count > 0 && tables.ContainsKey(item.Schema + "." + item.Name)) {
            item.ForeignKeys = tables[item.Schema + "." + item.Name];
        } else {
            item.ForeignKeys = new List<SQLForeignKey>();
        }
    }
    
    public bool CanIgnoreForeignKeyOnDelete { get { return false; } }
    public bool CanCascadeOnDelete { get { return true; } }
    public bool CanRestartIdentityOnTruncate { get { return true; } }
    public bool CanCascadeOnTruncate { get { return true; } }
    public bool ShouldDisableForeignKeyCheck { get { return false; } }
    public bool CanCreateTable { get { return true; } }
    public bool CanCreateView { get { return true; } }
    public bool CanCreateMaterializedView { get { return true; } }
    public bool CanCreateFunction { get { return true; } }
    public bool HasUserManagement { get { return true; } }
    
    public Dictionary<string, string> VersionsSupported()
    {
        return new Dictionary<string, string>()
        {
            { "PostgreSQL 18.1", "pg_18.1" },
            { "PostgreSQL 17.0", "pg_17.0" },
            { "PostgreSQL 16.1", "pg_16.1" },
            { "PostgreSQL 15.1", "pg_15.1" },
            { "PostgreSQL 14.0", "pg_14.0" },
            { "PostgreSQL 13.0", "pg_13.0" },
            { "PostgreSQL 12.1", "pg_12.1" },
            { "PostgreSQL 11.6", "pg_11.6" }
        };
    }
    
    public List<string> DumpDatabaseOptions()
    {
        return new List<string>() { "--data-only", "--clean", "--create", "--no-owner", "--schema-only", "--format=custom" };
    }
    
    public List<string> DumpDatabaseDefaultOptions()
    {
        return new List<string>() { "--format=custom" };
    }
    
    public List<string> RestoreDatabaseOptions()
    {
        return new List<string>() { "--data-only", "--clean", "--create", "--exit-on-error", "--no-owner", "--schema-only", "--single-transaction" };
    }
    
    public List<string> RestoreDatabaseDefaultOptions()
    {
        return new List<string>() { "--single-transaction" };
    }
    
    public bool SupportBackupAndRestore { get { return true; } }
    public bool AllowAlterColumnPosition { get { return false; } }
    
    public List<string> AlterTableDeleteContraint(SQLForeignKey key)
    {
        var queries = new List<string>();
        queries.Add("ALTER TABLE " + DatabaseUtils.AddDoubleQuote(key.ChildSchema) + "." + DatabaseUtils.AddDoubleQuote(key.ChildName) + " DROP CONSTRAINT " + DatabaseUtils.AddDoubleQuote(key.ConstraintName) + ";");
        return queries;
    }
    
    public List<string> AlterTableInsertConstraint(SQLForeignKey key)
    {
        var childColumns = string.Join(",", key.ChildColumns.Select(column => DatabaseUtils.AddDoubleQuote(column)));
        var parentColumns = string.Join(",", key.ParentColumns.Select(column => DatabaseUtils.AddDoubleQuote(column)));
        var query = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(key.ChildSchema) + "." + DatabaseUtils.AddDoubleQuote(key.ChildName) + " ADD FOREIGN KEY (" + childColumns + ") REFERENCES " + DatabaseUtils.AddDoubleQuote(key.ParentSchema) + "." + DatabaseUtils.AddDoubleQuote(key.ParentName) + " (" + parentColumns + ")";
        if (!string.IsNullOrEmpty(key.OnUpdate) && key.OnUpdate != "NO ACTION") {
            query = query + " ON UPDATE " + key.OnUpdate;
        }
        if (!string.IsNullOrEmpty(key.OnDelete) && key.OnDelete != "NO ACTION") {
            query = query + " ON DELETE " + key.OnDelete;
        }
        query = query + ";";
        return new List<string>() { query };
    }
    
    public bool SupportSQLExportOptions { get { return true; } }
    public bool SupportLimitQueryRowsReturned { get { return true; } }
    
    public List<string> AllTableStatistics(string database, string schema)
    {
        var queries = new List<string>();
        queries.Add("SELECT relname as name,obj_description(relid, 'pg_class') as comment,pg_total_relation_size(relid)As total_size,pg_table_size(relid)as data_size,pg_indexes_size(relid)as index_size FROM pg_catalog.pg_statio_user_tables where schemaname=" + schema.SingleQuote() + " UNION SELECT p.proname as name,obj_description(p.oid, 'pg_proc') as comment, NULL as total_size, NULL as data_size, NULL as index_size FROM pg_catalog.pg_proc p LEFT JOIN pg_catalog.pg_namespace n ON n.oid=p.pronamespace WHERE n.nspname=" + schema.SingleQuote() + " UNION SELECT p.relname AS name,obj_description(p.oid,'pg_class')AS COMMENT,NULL AS total_size,NULL AS data_size,NULL AS index_size FROM pg_catalog.pg_class p LEFT JOIN pg_catalog.pg_namespace n ON n.oid=p.relnamespace WHERE n.nspname=" + schema.SingleQuote() + " AND p.relkind='v';");
        return queries;
    }
    
    public List<string> TableStatistic(string database, SQLItem item)
    {
        var stmts = new List<string>();
        stmts.Add("SELECT relname as name, obj_description(relid,'pg_class') as comment, pg_total_relation_size(relid) As total_size, pg_table_size(relid) as data_size, pg_indexes_size(relid) as index_size FROM pg_catalog.pg_statio_user_tables where schemaname =" + item.Schema.SingleQuote() + "AND relname =" + item.Name.SingleQuote() + "UNION SELECT p.proname as name, obj_description(p.oid,'pg_proc') as comment, NULL as total_size, NULL as data_size, NULL as index_size FROM pg_catalog.pg_proc p LEFT JOIN pg_catalog.pg_namespace n ON n.oid = p.pronamespace WHERE n.nspname =" + item.Schema.SingleQuote() + "AND p.proname =" + item.Name.SingleQuote() + "UNION SELECT p.relname AS name, obj_description(p.oid,'pg_class') AS COMMENT, NULL AS total_size, NULL AS data_size, NULL AS index_size FROM pg_catalog.pg_class p LEFT JOIN pg_catalog.pg_namespace n ON n.oid = p.relnamespace WHERE n.nspname =" + item.Schema.SingleQuote() + "AND p.relkind ='v'AND p.relname =" + item.Name.SingleQuote() + ";");
        return stmts;
    }
    
    public List<string> TableOverview(string database, string schema)
    {
        return new List<string>() { "SELECT pg_catalog.pg_get_userbyid(relowner)AS owner,relname AS name,reltuples::int8 AS estimated_row FROM pg_class c JOIN pg_catalog.pg_namespace n ON n.oid=c.relnamespace WHERE nspname=" + schema.SingleQuote() + "AND relkind IN('r','v','m');" };
    }
    
    public List<string> AlterTableCommentOnTableQuery(SQLItem item)
    {
        var comment = item.EditedComment ?? "";
        // The item's DDL keyword: materializedview becomes the two words MATERIALIZED VIEW.
        var type = item.GetTypeString();
        var query = "COMMENT ON " + type + " " + item.Schema.DoubleQuote() + "." + item.Name.DoubleQuote() + " IS " + comment.SingleQuote() + ";";
        return new List<string>() { query };
    }
    
    public bool AllowCommentOnTable { get { return true; } }

    public void LoadItemMetaData(SQLItem item)
    {
        LoadPrimary(item);
        LoadUniqueIndexColumns(item);
        LoadTableForeignKey(item);
        // Enum types are not loaded for Greenplum, so DefinedTypes stays empty there.
        if (IsGreenplum == false) {
            LoadEnum(item);
        }

        item.MetaLoaded = true;
    }

    public List<ItemMetaDataStatement>? ItemMetaDataStatements(SQLItem item)
    {
        uint foundOid;
        // The batch path needs a numeric oid for the foreign key query. It returns null for
        // Greenplum and for any other oid, so the caller falls back to LoadItemMetaData.
        if (IsGreenplum == true || uint.TryParse(item.Oid, out foundOid) == false) {
            return null;
        }

        var statements = new List<ItemMetaDataStatement>() { new ItemMetaDataStatement(TablePrimaryQuery(item), result => {
            ApplyPrimary(item, result);
            // Reset here so stale candidates from an earlier load never survive when a primary key
            // now exists.
            item.CachedUniqueIndexColumns = new List<List<string>>();
        }) };
        if (item.Type == "table") {
            statements.Add(new ItemMetaDataStatement(TableUniqueIndexColumnsQuery(item), result => {
                // Same rule as in LoadUniqueIndexColumns. The primary statement runs first and has
                // just filled item.Primary.
                if (item.Primary == null || item.Primary.Count <= 0) {
                    ApplyUniqueIndexColumns(item, result);
                }
            }));
        }
        statements.Add(new ItemMetaDataStatement(TableForeignKeyQuery(item), result => {
            ApplyTableForeignKey(item, result);
        }));

        statements.Add(new ItemMetaDataStatement(EnumTypesQuery, result => {
            ApplyEnum(item, result);
        }));
        return statements;
    }
    
    private void LoadEnum(SQLItem item)
    {
        var conn = AvailableConnection();
        if (conn != null) {
            var res = conn.Execute(new QueryParams(EnumTypesQuery));
            ApplyEnum(item, res);
        }
    }
    
    private void ApplyEnum(SQLItem item, QueryResultInterface enumRes)
    {
        // Cleared first so a reload does not append labels to the types from the last load.
        item.DefinedTypes.Clear();
        foreach (var row in enumRes.Rows)
        {
            var schemaName = row.Raw("schema_name") ?? "";
            var typeName = row.Raw("type_name") ?? "";
            var oidText = row.Raw("type_oid") ?? "";
            // A non-numeric oid becomes 0, so such rows would all merge into one type.
            int.TryParse(oidText, out var oid);
            var define = row.Raw("type_define") ?? "";
            // EnumTypesQuery returns one row per label. Rows sharing an oid are merged into one
            // type, and the labels stay in enumsortorder.
            var result = item.DefinedTypes.FindAll(t => t.Oid == oid);
            if (result.Count > 0)
            {
                result.ForEach(t => t.Define.Add(define));
            }
            else
            {
                var type = new DatabaseType(schemaName, typeName, oid);
                type.Define.Add(define);
                item.DefinedTypes.Add(type);
            }
        }
    }

    private string NameForQuery(SQLItem item)
    {
        return DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name);
    }
    
    public bool HasTrigger { get { return true; } }
    
    public List<string> TableTriggerQuery(SQLItem item)
    {
        var r = new List<string>();
        r.Add("SELECT trigger_name as name,event_manipulation as event,action_timing as timing,action_statement as statement FROM information_schema.triggers as t WHERE event_object_table=" + item.Name.SingleQuote() + " AND event_object_schema=" + item.Schema.SingleQuote() + ";");
        return r;
    }
    
    public List<string> AlterTableInsertTrigger(SQLItem item, RowInterface row)
    {
        var r = new List<string>();
        var name = row.LastRaw("name");
        var statement = row.LastRaw("statement");
        var timing = row.LastRaw("timing");
        var eventName = row.LastRaw("event");
        if (name == null || statement == null || timing == null || eventName == null) {
            return r;
        }
        // FOR EACH ROW is always added, so statement-level triggers are not produced here.
        r.Add("CREATE TRIGGER " + name.DoubleQuote() + " " + timing + " " + eventName + " ON " + NameForQuery(item) + " FOR EACH ROW " + statement + ";");
        return r;
    }

    public List<string> AlterTableUpdateTrigger(SQLItem item, RowInterface row)
    {
        var r = new List<string>();
        var oldName = row.Raw("name");
        var newName = row.LastRaw("name");
        var statement = row.LastRaw("statement");
        var timing = row.LastRaw("timing");
        var eventName = row.LastRaw("event");
        if (oldName == null || newName == null || statement == null || timing == null || eventName == null) {
            return r;
        }
        var dropOldTriggerQuery = "DROP TRIGGER " + oldName.DoubleQuote() + " ON " + NameForQuery(item) + ";";
        r.Add(dropOldTriggerQuery);
        // The old trigger is always dropped. It is created again only when the row is not marked
        // for deletion.
        if (!row.WillDelete)
        {
            var newTriggerQuery = "CREATE TRIGGER " + newName.DoubleQuote() + " " + timing + " " + eventName + " ON " + NameForQuery(item) + " FOR EACH ROW " + statement + ";";
            r.Add(newTriggerQuery);
        }
        return r;
    }
    
    public bool HasCrossDatabaseForeignKey { get { return false; } }
    
    public bool HasLazyLoadItems { get { return true; } }

    /// <summary>
    /// Signature for the notice callback passed to PQsetNoticeProcessor. Both arguments are native
    /// pointers owned by libpq.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void RaiseNoticeCallback(nint argv, nint notice);
}
