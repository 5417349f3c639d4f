/*
 * Implements the MongoDB driver behind the shared database interface, calling the native mongoc
 * and bson C libraries through P/Invoke. Connect initializes the library once per process and
 * builds a URI from the connection parameters. Over SSH it rewrites the host and port to a local
 * tunnel, and it applies TLS options. It then opens a client, wraps it in an MGConnection, pings
 * it and reads the server version. The other members build MongoDB commands as JSON text (find
 * options, count, insert, update, delete, drop), run them through the connection or return them,
 * and report which relational features this driver lacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data;
using System.Numerics;
using System.Web;

using Newtonsoft.Json;

using System.Runtime.InteropServices;

using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Models;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Windows;

namespace MelsaVel.Source.Drivers.Mongo
{
    /// <summary>
    /// Holds at most one connection in _connection, assigned whenever Connect creates a native
    /// client, even if the ping that follows fails; Escape, AddQuote, Ping, LoadVersion and
    /// LoadDatabases all go through it, and with no connection they fall back to unescaped values,
    /// false or empty results.
    /// </summary>
    class MGDatabase : DatabaseInterface
    {
        /// <summary>
        /// Option names passed to mongoc_uri_set_option_as_bool and mongoc_uri_set_option_as_utf8
        /// in Connect; the TLS and invalid-certificate options take booleans, the two file options
        /// take a path string.
        /// </summary>
        public static string MONGOC_URI_TLS = "tls";
        public static string MONGOC_URI_TLSALLOWINVALIDCERTIFICATES = "tlsallowinvalidcertificates";
        public static string MONGOC_URI_TLSCERTIFICATEKEYFILE = "tlscertificatekeyfile";
        public static string MONGOC_URI_TLSCAFILE = "tlscafile";
        /// <summary>
        /// Static, so shared by every instance: mongoc_init runs on the first Connect in the
        /// process and is skipped afterwards.
        /// </summary>
        private static bool isInitialized = false;

        /// <summary>
        /// Managed mirror of the native error struct, filled by the native calls that take it by
        /// ref; Connect treats a nonzero code as failure and reads the message text from the
        /// buffer's address through DatabaseUtils.StringFromNativeUtf8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct BsonError
        {
            public uint domain;
            public uint code;
            public fixed uint message[504];
        }

        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct BsonT
        {
            public uint flags;
            public uint len;
            public fixed uint padding[120];
        }

        /// <summary>
        /// Flags for mongoc_client_command; each named value is a distinct power of two, so they
        /// combine with bitwise OR, and MONGOC_QUERY_NONE is 0 for no flag.
        /// </summary>
        public enum QueryFlag
        {
            MONGOC_QUERY_NONE = 0,
            MONGOC_QUERY_TAILABLE_CURSOR = 1 << 1,
            MONGOC_QUERY_SLAVE_OK = 1 << 2,
            MONGOC_QUERY_OPLOG_REPLAY = 1 << 3,
            MONGOC_QUERY_NO_CURSOR_TIMEOUT = 1 << 4,
            MONGOC_QUERY_AWAIT_DATA = 1 << 5,
            MONGOC_QUERY_EXHAUST = 1 << 6,
            MONGOC_QUERY_PARTIAL = 1 << 7,
        }

        /// <summary>
        /// Every binding loads from the DLLs in the arm64 folder with the cdecl convention; strings
        /// are marshalled as UTF-8 and native handles travel as IntPtr, and mongoc_init has to run
        /// before the client calls that Connect makes.
        /// </summary>
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mongoc_init")]
        public static extern void mongoc_init();

        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mongoc_client_new_from_uri")]
        public static extern IntPtr mongoc_client_new_from_uri(IntPtr uri);

        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mongoc_client_set_appname")]
        public static extern bool mongoc_client_set_appname(IntPtr conn, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mongoc_client_command")]
        public static extern IntPtr mongoc_client_command(IntPtr conn, [MarshalAs(UnmanagedType.LPUTF8Str)] string db, QueryFlag flags, uint skip, uint limit, uint size, IntPtr query, IntPtr fields, IntPtr read);

        /// <summary>
        /// The native C bool is one byte wide, hence the I1 return marshalling here and on
        /// mongoc_cursor_error.
        /// </summary>
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mongoc_cursor_next")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool mongoc_cursor_next(IntPtr cursor, ref IntPtr bson);

        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mongoc_cursor_error")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool mongoc_cursor_error(IntPtr cursor, ref BsonError err);

        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mongoc_cursor_destroy")]
        public static extern void mongoc_cursor_destroy(IntPtr cursor);

        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mongoc_client_get_collection")]
        public static extern IntPtr mongoc_client_get_collection(IntPtr conn, [MarshalAs(UnmanagedType.LPUTF8Str)] string db, [MarshalAs(UnmanagedType.LPUTF8Str)] string col);

        /// <summary>
        /// Both name-list bindings return the native char** unchanged, so walking the string array
        /// is left to the caller.
        /// </summary>
        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mongoc_database_get_collection_names_with_opts")]
        public unsafe static extern char** mongoc_database_get_collection_names_with_opts(IntPtr conn, IntPtr opts, ref BsonError err);

        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mongoc_client_get_database")]
        public static extern IntPtr mongoc_client_get_database(IntPtr conn, [MarshalAs(UnmanagedType.LPUTF8Str)] string db);

        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mongoc_client_get_database_names_with_opts")]
        public unsafe static extern char** mongoc_client_get_database_names_with_opts(IntPtr conn, IntPtr opts, ref BsonError err);

        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mongoc_collection_find_with_opts")]
        public static extern IntPtr mongoc_collection_find_with_opts(IntPtr conn, IntPtr filter, IntPtr opts, IntPtr prefs);

        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mongoc_collection_destroy")]
        public static extern void mongoc_collection_destroy(IntPtr collection);

        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mongoc_uri_new_with_error")]
        public static extern IntPtr mongoc_uri_new_with_error([MarshalAs(UnmanagedType.LPUTF8Str)] string url, ref BsonError err);

        /// <summary>
        /// Two bindings share the bson_as_relaxed_extended_json entry point: this one takes the
        /// length as an int, the private one below as a pointer-sized unsigned value, and
        /// CommandJson uses the latter.
        /// </summary>
        [DllImport("arm64\\bson-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "bson_as_relaxed_extended_json")]
        public static extern IntPtr bson_as_relaxed_extended_json(IntPtr bson, ref int len);

        [DllImport("arm64\\bson-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "bson_as_relaxed_extended_json", SetLastError = false)]
        private static extern IntPtr BsonAsRelaxedJson(IntPtr bson, out UIntPtr length);

        [DllImport("arm64\\bson-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "bson_free")]
        public static extern void bson_free(IntPtr memory);

        // Serializes a command bson_t to relaxed extended JSON. NULL gives "".
        // The bson_t itself is only borrowed and is not freed here.
        internal static string CommandJson(IntPtr command)
        {
            UIntPtr length;
            var buf = BsonAsRelaxedJson(command, out length);
            if (buf == IntPtr.Zero) return "";
            try
            {
                // The checked cast throws OverflowException for a length above int.MaxValue
                // instead of wrapping to a negative count, and a null decode result also becomes
                // the empty string.
                return DatabaseUtils.StringFromNativeUtf8(buf, checked((int)length.ToUInt64())) ?? "";
            }
            finally
            {
                // Runs even when decoding throws, so the JSON buffer allocated by the bson library
                // is always released.
                bson_free(buf);
            }
        }

        [DllImport("arm64\\bson-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "bson_new_from_json", SetLastError = false)]
        public static extern IntPtr bson_new_from_json([MarshalAs(UnmanagedType.LPUTF8Str)] string conn, int len, ref BsonError err);

        [DllImport("arm64\\bson-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "bson_destroy")]
        public static extern void bson_destroy(IntPtr bson);

        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mongoc_uri_set_option_as_bool", SetLastError = false)]
        public static extern IntPtr mongoc_uri_set_option_as_bool(IntPtr uri, [MarshalAs(UnmanagedType.LPUTF8Str)] string opt, bool value);

        [DllImport("arm64\\mongoc-1.0.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "mongoc_uri_set_option_as_utf8", SetLastError = false)]
        public static extern IntPtr mongoc_uri_set_option_as_utf8(IntPtr uri, [MarshalAs(UnmanagedType.LPUTF8Str)] string opt, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

        /// <summary>
        /// Set by Connect, read through Connection() and AvailableConnection(), and renamed by
        /// UseDatabase.
        /// </summary>
        private ConnectionInterface _connection;

        public bool EnableFunctionSection { get; set; }
        public bool EnableSequenceSection { get; set; }

        /// <summary>
        /// Last failure text: Connect writes the URI parse error, Ping writes the failed command's
        /// message, and LastError returns it.
        /// </summary>
        private string message = "";
        /// <summary>
        /// Starts empty; Connect fills it from LoadVersion after a successful ping, and ServerInfo
        /// returns it.
        /// </summary>
        public String Version { get; set; } = "";

        /// <summary>
        /// Returns true only when a native client is created and answers the ping; a URI parse
        /// error returns false with message set, and a failed ping returns false after _connection
        /// has already been assigned.
        /// </summary>
        public unsafe bool Connect(ConnectionParams p)
        {
            if (!isInitialized)
            {
                AppDelegate.Logger("Init mongo lib");
                mongoc_init();
                isInitialized = true;
            }

            var url = "";
            if (p.Pass != null)
            {
                url = p.Pass.Contains("://") ? p.Pass : "mongodb://" + (p.Pass);
            }

            var urlString = p.IsOverSSH ? TunnelURL(url, p.Port) : url;

            var berr = new BsonError();
            var uri = mongoc_uri_new_with_error(urlString, ref berr);

            // Failure is judged by the error code that the native call filled in, not by checking
            // the returned uri pointer.
            if (berr.code != 0)
            {
                this.message = DatabaseUtils.StringFromNativeUtf8((IntPtr)berr.message) ?? "";
                return false;
            }

            // TLSMode 1 turns TLS on, 2 also allows invalid certificates, and 0 or less leaves the
            // URI's own TLS settings as written.
            if (p.TLSMode > 0)
            {
                mongoc_uri_set_option_as_bool(uri, MONGOC_URI_TLS, true);
                if (p.TLSMode == 2)
                {
                    mongoc_uri_set_option_as_bool(uri, MONGOC_URI_TLSALLOWINVALIDCERTIFICATES, true);
                }

                if (p.TLSPaths != null)
                {
                    // Position matters: entry 0 is the certificate-key file and entry 1 the CA
                    // file, each applied only when the path exists on disk; entries from index 2
                    // on are ignored.
                    for (int i = 0; i < p.TLSPaths.Count; i++)
                    {
                        var path = p.TLSPaths[i]?.ToString();
                        if (i == 0 && path != null && File.Exists(path))
                        {
                            mongoc_uri_set_option_as_utf8(uri, MONGOC_URI_TLSCERTIFICATEKEYFILE, path);
                        }
                        else if (i == 1 && path != null && File.Exists(path))
                        {
                            mongoc_uri_set_option_as_utf8(uri, MONGOC_URI_TLSCAFILE, path);
                        }
                    }
                }
            }

            // A zero pointer means no client was created; Connect then returns false and
            // _connection keeps its previous value.
            var conn = mongoc_client_new_from_uri(uri);
            if (conn != IntPtr.Zero)
            {
                mongoc_client_set_appname(conn, "MelsaVel");
                // Name carries the database chosen in the parameters; UseDatabase overwrites it
                // later.
                _connection = new MGConnection
                {
                    Pt = conn,
                    Name = p.Db
                };

                // Ping runs through the connection just assigned, and the version is queried only
                // once the ping succeeds.
                if (Ping())
                {
                    Version = LoadVersion();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only an MGConnection has its script runtime disposed; any other connection type is left
        /// as it is.
        /// </summary>
        public void Close()
        {
            if (_connection is MGConnection connection) connection.DisposeMongoScriptRuntime();
        }

        /// <summary>
        /// Sends the ping command and requires status 0 with exactly one row back. On any other
        /// outcome the response message is stored for LastError, and a null response stores an
        /// empty string because null interpolates to nothing. Without a connection it returns false
        /// and leaves message unchanged.
        /// </summary>
        public bool Ping()
        {
            var conn = Connection();
            if (conn != null)
            {
                var res = conn.Execute(new QueryParams("{\"ping\": 1}", QueryType.Ping, syntax: QuerySyntax.Command));
                if (res != null && res.Status == 0 && res.Rows.Count == 1)
                {
                    return true;
                }
                message = $"{res?.Message}";
            }
            return false;
        }

        /// <summary>
        /// Falls back to a fixed text when message is null, empty or whitespace.
        /// </summary>
        public string LastError()
        {
            if (!string.IsNullOrWhiteSpace(message)) { return message; }
            return "Invalid iput";
        }

        public ConnectionInterface? Connection()
        {
            return _connection;
        }

        /// <summary>
        /// Returns the connection only when it exists and is not busy, so a caller such as
        /// LoadDatabases gets null instead of waiting for it.
        /// </summary>
        public ConnectionInterface? AvailableConnection()
        {
            if (_connection != null && !_connection.IsBusy)
            {
                return _connection;
            }
            return null;
        }

        /// <summary>
        /// Fixed list of type names offered for this driver; the TEXT returned by DefaultDataType
        /// is among them.
        /// </summary>
        public List<string> DataTypes()
        {
            return ["UNKNOWN",
            "CUSTOM",
            "ASCII",
            "BIGINT",
            "BLOB",
            "BOOLEAN",
            "COUNTER",
            "DECIMAL",
            "DOUBLE",
            "FLOAT",
            "INT",
            "TEXT",
            "TIMESTAMP",
            "UUID",
            "VARCHAR",
            "VARINT",
            "TIMEUUID",
            "INET",
            "DATE",
            "TIME",
            "SMALL_INT",
            "TINY_INT",
            "LIST",
            "MAP",
            "SET",
            "UDT",
            "TUPLE"];
        }

        /// <summary>
        /// Operators offered for filters in display order; the null entries sit between the groups:
        /// comparisons, IN lists, null checks, containment, and prefix or suffix tests.
        /// </summary>
        public List<object?> Operators()
        {
            return ["=",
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
            "Contains",
            "Not contains",
            null,
            "Has prefix",
            "Has suffix"];
        }

        public string? SSLCipher()
        {
            return null;
        }

        public string ServerInfo()
        {
            return Version;
        }

        public SQLDriver Driver()
        {
            return SQLDriver.MongoDB;
        }

        public string DefaultDataType()
        {
            return "TEXT";
        }

        public string EscapeChar()
        {
            return "\"";
        }

        /// <summary>
        /// Delegates escaping to the connection; with none, the value comes back unchanged.
        /// </summary>
        public string Escape(string value)
        {
            var conn = Connection();
            if (conn != null)
            {
                return conn.Escape(value);
            }
            return value;
        }

        internal static string TunnelURL(string originalURLString, string port)
        {
            var originalURL = Uri.TryCreate(originalURLString, UriKind.Absolute, out var parsed) ? parsed : null;
            var urlBits = originalURLString.Split('/');
            var db = ((urlBits.Length > 3 ? urlBits.Last() : "").Split('?').First());
            // Uri has no default port for the mongodb scheme and reports -1, so a URL without an
            // explicit port falls back to 27017.
            var originalPort = originalURL is { Port: > 0 } ? originalURL.Port : 27017;
            var originalHost = HostAsWritten(originalURLString, originalURL) ?? "127.0.0.1";
            var urlString = originalURLString.Replace(originalHost, "127.0.0.1");
            // When the original port is written in the string, swapping that text for the tunnel
            // port is enough.
            if (originalURLString.Contains($":{originalPort}"))
            {
                return urlString.Replace($":{originalPort}", ":" + port);
            }

            // With no port and no database, the tunnel port is inserted right after the host,
            // ahead of any trailing slash or options.
            if (db == "")
            {
                var schemeEnd = urlString.IndexOf("://", StringComparison.Ordinal);
                var hostEnd = urlString.IndexOfAny(new[] { '/', '?' }, schemeEnd < 0 ? 0 : schemeEnd + 3);
                return hostEnd < 0 ? urlString + ":" + port : urlString.Insert(hostEnd, ":" + port);
            }
            return urlString.Replace("/" + db, ":" + port + "/" + db);
        }

        // Returns the host exactly as it appears in the connection string, preserving
        // any IDN characters — Uri.Host is ASCII-normalized (Punycode), which would
        // otherwise make a restored host no longer literally match the original string.
        private static string? HostAsWritten(string urlString, Uri? url)
        {
            if (url == null || string.IsNullOrEmpty(url.Host)) return null;

            // Brackets are removed so an IPv6 host, which Uri.Host reports in brackets, matches
            // its bare text in the string.
            var hostNormalized = url.Host.Trim('[', ']');
            var schemeEnd = urlString.IndexOf("://", StringComparison.Ordinal);
            var authorityStart = schemeEnd < 0 ? 0 : schemeEnd + 3;
            var pathStart = urlString.IndexOf('/', authorityStart);
            var authorityEnd = pathStart < 0 ? urlString.Length : pathStart;
            // Searching after the last @ in the authority skips the user name and password, so
            // credentials that contain the host text are not matched.
            var atIndex = urlString.LastIndexOf('@', authorityEnd - 1, authorityEnd - authorityStart);
            var hostStart = atIndex < 0 ? authorityStart : atIndex + 1;
            // Case is ignored because Uri.Host can differ in letter case from what was written.
            var hostIndex = urlString.IndexOf(hostNormalized, hostStart, StringComparison.OrdinalIgnoreCase);
            if (hostIndex >= 0) return urlString.Substring(hostIndex, hostNormalized.Length);
            // If the written host can't be found, the normalized form is returned as the text to
            // replace.
            return hostNormalized;
        }

        /// <summary>
        /// Builds one sort entry for the orderBy argument of SelectQuery, which wraps it in braces:
        /// ("age", false) gives "age": -1. Double quotes inside the field name are escaped with a
        /// backslash.
        /// </summary>
        internal static string SortCondition(string field, bool ascending)
        {
            return $"\"{field.Replace("\"", "\\\"")}\": {(ascending ? 1 : -1)}";
        }

        /// <summary>
        /// Wraps the escaped value in the double quote from EscapeChar; without a connection the
        /// value is wrapped unescaped.
        /// </summary>
        public string AddQuote(string value)
        {
            var quote = EscapeChar();
            var conn = Connection();
            if (conn != null)
            {
                var escaped = conn.Escape(value);
                return $"{quote}{escaped}{quote}";
            }
            return $"{quote}{value}{quote}";
        }

        /// <summary>
        /// Only an MGConnection has its database name switched, yet the response is Ok in every
        /// case.
        /// </summary>
        public SQLResponse UseDatabase(string database)
        {
            if (_connection is MGConnection connection) connection.Name = database;
            return new SQLResponse(true, "Ok");
        }

        /// <summary>
        /// CreateDatabase, DropDatabase and CreateSchema answer with a failed response and send
        /// nothing to the server.
        /// </summary>
        public SQLResponse CreateDatabase(string database, string encoding, string collation)
        {
            return new SQLResponse(false, "Not supported");
        }

        public SQLResponse DropDatabase(string database)
        {
            return new SQLResponse(false, "Not supported");
        }

        public SQLResponse CreateSchema(string schema)
        {
            return new SQLResponse(false, "Not supported");
        }

        /// <summary>
        /// Runs an empty command of the item query type. Each result row gives the collection name
        /// in column 0 and its database in column 1, and null cells become empty strings. The
        /// resulting items are sorted by name.
        /// </summary>
        public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            var tables = new List<SQLItem>();

            var result = conn.Execute(new QueryParams("", QueryType.Item, syntax: QuerySyntax.Command));

            foreach (var row in result.Rows)
            {
                var collection = row.Raw(0) ?? "";
                var db = row.Raw(1) ?? "";

                var item = new SQLItem(db, collection, db, "table", this);
                tables.Add(item);
            }

            return tables.OrderBy(o => o.Name).ToList();
        }

        /// <summary>
        /// Puts the collections into a single Tables section, the only section this driver
        /// produces.
        /// </summary>
        public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            var tableSection = new SQLItemSection("Tables");
            tableSection.Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem);
            return [tableSection];
        }

        public SQLResponse LoadPrimary(SQLItem item)
        {
            return new SQLResponse(false, "Not supported");
        }

        /// <summary>
        /// The table definition, info and dump helpers below return empty strings or lists for this
        /// driver.
        /// </summary>
        public string TableCreationQuery(SQLItem item)
        {
            return "";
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
            return [];
        }

        public List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            return [];
        }

        /// <summary>
        /// Runs buildInfo and reads the version field of its single row; any other row count, or no
        /// connection, yields just Mongo.
        /// </summary>
        private string LoadVersion()
        {
            var conn = Connection();
            if (conn != null)
            {
                var res = conn.Execute(new QueryParams("{\"buildInfo\": 1}", QueryType.Data, syntax: QuerySyntax.Command));
                if (res.Rows.Count == 1)
                {
                    var ver = res.Rows[0].Raw("version");
                    return "Mongo " + ver;
                }
            }
            return "Mongo";
        }

        /// <summary>
        /// Uses AvailableConnection, so a busy or missing connection gives an empty list; rows
        /// whose first cell is null are skipped.
        /// </summary>
        public List<SQLDatabase> LoadDatabases()
        {
            var databases = new List<SQLDatabase>();

            var conn = AvailableConnection();
            if (conn != null)
            {
                var result = conn.Execute(new QueryParams("", QueryType.Database, syntax: QuerySyntax.Command));
                foreach (var row in result.Rows)
                {
                    var dbName = row.Raw(0);
                    if (dbName != null)
                    {
                        var database = new SQLDatabase(name: dbName);
                        databases.Add(database);
                    }
                }
            }

            return databases;
        }

        /// <summary>
        /// This driver has no separate schemas, so the database name is returned as the only
        /// schema.
        /// </summary>
        public List<string> LoadSchemas(string database, bool includeSystemSchema)
        {
            return [database];
        }

        public string SelectAllQuery(SQLItem item, List<string> columns)
        {
            return "";
        }

        public bool SupportPaging(SQLItem item)
        {
            return false;
        }

        /// <summary>
        /// Builds the find options as JSON, and a non-positive offset or limit becomes 0. Example:
        /// offset 40, limit 20 and orderBy "age": -1 give {"skip": 40, "limit": 20, "batchSize": 2,
        /// "sort": { "age": -1 }}. A where clause travels separately, wrapped in braces, so callers
        /// pass only its inner fields.
        /// </summary>
        public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit, string orderBy, string where, bool allowFiltering, int defaultOrderBy)
        {
            string cmd;

            int start = 0;
            int end = 0;
            if (offset > 0)
            {
                start = offset;
            }
            if (limit > 0)
            {
                end = limit;
            }

            if (string.IsNullOrWhiteSpace(orderBy))
            {
                cmd = $"{{\"skip\": {start}, \"limit\": {end}, \"batchSize\": 2}}";
            }
            else
            {
                cmd = $"{{\"skip\": {start}, \"limit\": {end}, \"batchSize\": 2, \"sort\": {{ {orderBy} }}}}";
            }

            if (string.IsNullOrWhiteSpace(where))
            {
                return new QueryParams(cmd, type: QueryType.Fetch, item: item, syntax: QuerySyntax.Command);
            }
            else
            {
                return new QueryParams(cmd, type: QueryType.Fetch, where: "{" + where + "}", item: item, syntax: QuerySyntax.Command);
            }
        }

        public string TableStructureQuery(SQLItem item)
        {
            return "";
        }

        public string TableIndexQuery(SQLItem item)
        {
            return "";
        }

        /// <summary>
        /// Builds a count command on the collection; a non-blank condition is inserted verbatim as
        /// the query value, so it has to be a complete JSON object such as {"age": 3}.
        /// </summary>
        public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering)
        {

            if (string.IsNullOrWhiteSpace(condition))
            {
                return "{\"count\": " + item.Name.AddDoubleQuote() + "}";
            }
            else
            {
                return "{\"count\": " + item.Name.AddDoubleQuote() + ", \"query\": " + condition + "}";
            }
        }

        /// <summary>
        /// Transaction commands are all empty strings for this driver.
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
        /// Builds one update command for the row's changed columns, matched on the original _id
        /// with multi false so at most one document changes. Changes collect into $set and $unset
        /// lists; when both stay empty, or the row has no identity, an empty list is returned.
        /// </summary>
        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            var tableName = item.Name;
            var columns = row.ColumnChanges(item);

            var setBits = new List<string>();
            var unsetBits = new List<string>();

            // Identify by the ORIGINAL _id, never the edited baseline: editing _id
            // to a new value must still target the row that has the old identity.
            // Null ⇒ no identity ⇒ skip.
            var id = OriginalDocumentIdentity(row);
                if (id != null)
                {
                    // When a document shape exists, each cell's state (such as missing, array or
                    // object) drives the encoding instead of the column type.
                    var hasShape = MongoDocumentShape.TryGet(row, out var shape);
                    foreach (var inx in columns)
                    {
                        if (hasShape)
                        {
                            // Effective gives the current state of this column's cell in the row.
                            var state = shape!.Effective(row, inx);
                            if (state.Kind == MongoValueKind.Missing && state.IsValid)
                            {
                                // Genuine removal (Scalar→Missing).
                                unsetBits.Add(inx.Name);
                            }
                            else
                            {
                                // Array/object baselines pass their original JSON so
                                // the update paths can be worked out against it.
                                var baselineKind = shape.BaselineKind(inx.Index);
                                // For a scalar baseline original stays null, so
                                // MongoUpdatePaths.Add receives only the serialized new value.
                                var original = (baselineKind == MongoValueKind.Array || baselineKind == MongoValueKind.Object)
                                    ? new MongoCellState(baselineKind, row.Raw(inx.Index),
                                                         null, MongoEditSource.LegacyTextEdit, true, false, false).Json
                                    : null;
                                // setBits and unsetBits are passed in for MongoUpdatePaths.Add to
                                // append to.
                                MongoUpdatePaths.Add(inx.Name, original, MongoDocumentShape.Serialize(state),
                                                     setBits, unsetBits);
                            }
                        }
                        else
                        {
                            // Without a document shape, encode by column type.
                            var value = row.LastRaw(inx.Index);
                            if (value != null)
                            {
                                if (inx.Type == DataType.MG_string)
                                {
                                    setBits.Add(inx.Name.JsonDoubleQuote() + ": " + value.JsonDoubleQuote());
                                }
                                else if (inx.Type == DataType.MG_bool)
                                {
                                    // Any value whose first letter is t or T counts as true, so
                                    // True and t give true, while yes, 1 and an empty string give
                                    // false.
                                    if (value.ToLower().FirstOrDefault() == 't')
                                    {
                                        setBits.Add(inx.Name.JsonDoubleQuote() + ": true");
                                    }
                                    else
                                    {
                                        setBits.Add(inx.Name.JsonDoubleQuote() + ": false");
                                    }
                                }
                                else
                                {
                                    // Numbers, dates, and object/array cells are raw JSON.
                                    MongoUpdatePaths.Add(inx.Name, row.Raw(inx.Index), value, setBits, unsetBits);
                                }
                            }
                            else
                            {
                                // A null edited value is written as an explicit JSON null, so the
                                // field stays in the document with no value.
                                setBits.Add(inx.Name.JsonDoubleQuote() + ": null");
                            }
                        }
                    }

                    // The update document becomes "u": { "$set": { ... }, "$unset": { "f": "" } },
                    // with an empty string supplied as the value of each unset field, and a side
                    // with no entries is left out.
                    if (setBits.Count > 0 || unsetBits.Count > 0)
                    {
                        var parts = new List<string>();
                        if (setBits.Count > 0) parts.Add("\"$set\": { " + String.Join(", ", setBits) + " }");
                        if (unsetBits.Count > 0)
                            parts.Add("\"$unset\": { " + String.Join(", ", unsetBits.Select(f => f.JsonDoubleQuote() + ": \"\"")) + " }");
                        // The id is spliced in as raw JSON from OriginalDocumentIdentity, so a
                        // string id arrives already quoted and a numeric one unquoted.
                        var cmd = $$"""
                    {
                        "update": {{tableName.JsonDoubleQuote()}},
                        "updates": [
                            {
                                "q": { "_id": {{id}} },
                                "u": { {{String.Join(", ", parts)}} },
                                "multi": false
                            }
                        ]
                    }

                    """;
                        return [cmd];
                    }
                }

            return [];
        }

        // The identity key for a document update/delete: the row's ORIGINAL _id
        // as JSON text. It is taken from the baseline, not the edited value, so
        // changing _id still targets the row that had the old identity. Null when
        // the document has no _id.
        internal static string? OriginalDocumentIdentity(RowInterface row)
        {
            // The _id column is found by exact name; a row without one has no identity.
            var idCol = row.AllColumns.FirstOrDefault(c => c.Name == "_id");
            if (idCol == null) return null;
            // With a shape, the baseline kind decides: Missing means the document had no _id,
            // otherwise the baseline cell is rendered as JSON.
            if (MongoDocumentShape.TryGet(row, out var shape))
            {
                var kind = shape!.BaselineKind(idCol.Index);
                return kind == MongoValueKind.Missing
                    ? null
                    : new MongoCellState(kind, row.Raw(idCol.Index),
                                         null, MongoEditSource.LegacyTextEdit, true, false, false).Json;
            }
            // Without a shape, the raw text is trimmed and quoted only for string columns: " 42 "
            // gives 42 for a numeric column and "42" in quotes for a string column.
            var raw = row.Raw("_id")?.Trim();
            return (raw != null && idCol.Type == DataType.MG_string) ? raw.JsonDoubleQuote() : raw;
        }

        public List<string> UpdateUserQuery(SQLUser user)
        {
            return new List<string>();
        }

        /// <summary>
        /// Builds one delete command with an entry per row, each limited to one document. Only the
        /// first row is checked for an _id column, and an empty list or a first row without one
        /// returns no command. Rows without an identity are left out, which can leave the deletes
        /// array empty.
        /// </summary>
        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            // db.<table name>.remove({ id: 1 })
            var tableName = item.Name;
            if (rows.FirstOrDefault() is { } row)
            {
                if (row.AllColumns.FindAll(col => col.Name == "_id").FirstOrDefault() != null)
                {
                    var reqs = new List<string>();
                    // Identify by the ORIGINAL _id, not row.WhereCondition() — the
                    // condition filters on the *current* value, so editing _id to a
                    // new value would otherwise target (and fail to find) the row
                    // that actually has the old identity.
                    foreach (var item2 in rows)
                    {
                        var id = OriginalDocumentIdentity(item2);
                        if (id != null)
                        {
                            // For example, a row whose original _id is 5 contributes { "q": {
                            // "_id": 5 }, "limit": 1 }.
                            reqs.Add("{ \"q\": { \"_id\": " + id + " }, \"limit\": 1 }");
                        }
                    }
                    var cmd = $$"""
                    {
                        "delete": {{tableName.JsonDoubleQuote()}},
                        "deletes": [
                            {{String.Join(",\n", reqs)}}
                        ]
                    }

                    """;
                    return [cmd];
                }
            }
            return [];
        }

        /// <summary>
        /// Inserts only the columns the row reports as changed for this item.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            var columns = row.ColumnChanges(item);
            return InsertRowQuery(item, row, columns);
        }

        /// <summary>
        /// Builds a single-document insert command from the given columns. Shape-aware cells are
        /// serialized from their state and valid Missing cells are left out. Otherwise null becomes
        /// JSON null, strings are quoted, booleans follow the first-letter-t rule, and the rest is
        /// raw JSON. An empty column list yields a document with no fields.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns)
        {
            // db.<table name>.insertMany({  })
            var tableName = item.Name;
            var cols = new List<string>();

            foreach (var inx in columns)
            {
                var hasShape = MongoDocumentShape.TryGet(row, out var shape);
                if (hasShape)
                {
                    // Shape-aware semantics: Missing cells are omitted.
                    var state = shape!.Effective(row, inx);
                    if (state.Kind == MongoValueKind.Missing && state.IsValid) continue;
                    cols.Add($"{inx.Name.JsonDoubleQuote()}: {MongoDocumentShape.Serialize(state)}");
                    continue;
                }

                var value = row.LastRaw(inx.Index);
                if (value == null)
                {
                    cols.Add($"{inx.Name.JsonDoubleQuote()}: null");
                    continue;
                }

                if (inx.Type == DataType.MG_string)
                {
                    cols.Add($"{inx.Name.JsonDoubleQuote()}: {value.JsonDoubleQuote()}");
                }
                else if (inx.Type == DataType.MG_bool)
                {
                    if (value.ToLower().FirstOrDefault() == 't')
                    {
                        cols.Add($"{inx.Name.JsonDoubleQuote()}: true");
                    }
                    else
                    {
                        cols.Add($"{inx.Name.JsonDoubleQuote()}: false");
                    }
                }
                else
                {
                    // Numbers, dates, and object/array cells are raw JSON.
                    cols.Add($"{inx.Name.JsonDoubleQuote()}: {value}");
                }
            }

            var cmd = $$"""
            {
                "insert": {{tableName.JsonDoubleQuote()}},
                "documents": [
                    { {{String.Join(", ", cols)}} }
                ]
            }

            """;
            return [cmd];
        }

        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            return new List<string>();
        }

        /// <summary>
        /// The empty filter matches every document and limit 0 lets the delete remove all matches,
        /// so the collection is emptied but kept.
        /// </summary>
        public List<string> TruncateItemQuery(SQLItem item)
        {
            // db.users.deleteMany({})
            string cmd = $$"""
            {
                "delete": {{item.Name.JsonDoubleQuote()}},
                "deletes":  [ { "q": { }, "limit": 0 } ]
            }

            """;
            return [cmd];
        }

        public List<string> InsertItemQuery(SQLItem item)
        {
            return new List<string>();
        }

        /// <summary>
        /// Builds a drop command that removes the collection itself, unlike TruncateItemQuery,
        /// which keeps it.
        /// </summary>
        public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
        {
            // db.users.drop()
            var cmd = $$"""
            {
                "drop": {{item.Name.JsonDoubleQuote()}}
            }

            """;
            return [cmd];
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

        /// <summary>
        /// Capability flags for this driver: in this group only index support is reported as true.
        /// </summary>
        public bool HasSchema { get => false; }
        public bool HasFunction { get => false; }
        public bool HasSequences { get => false; }
        public bool HasIndex { get => true; }
        public bool HasTableColumn { get => false; }
        public bool CanFilterProcessesInDatabase { get => false; }

        /// <summary>
        /// A single entry, an empty key labelled Default; ChangeEncoding and CurrentEncoding both
        /// return empty strings.
        /// </summary>
        public List<Dictionary<string, string>> SupportedEncodings()
        {
            return [
                new ()
                {
                    {"", "Default"},
                }
            ];
        }

        public string ChangeEncoding(string encoding)
        {
            return "";
        }

        public string CurrentEncoding()
        {
            return "";
        }

        public bool CanKillQuery { get => false; }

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

        /// <summary>
        /// In this group only ShouldDisableForeignKeyCheck is true.
        /// </summary>
        public bool CanIgnoreForeignKeyOnDelete { get => false; }
        public bool CanCascadeOnDelete { get => false; }
        public bool CanRestartIdentityOnTruncate { get => false; }
        public bool CanCascadeOnTruncate { get => false; }
        public bool ShouldDisableForeignKeyCheck { get => true; }
        public bool CanCreateTable { get => false; }
        public bool CanCreateView { get => false; }
        public bool CanCreateMaterializedView { get => false; }
        public bool CanCreateFunction { get => false; }
        public bool HasUserManagement { get => false; }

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

        /// <summary>
        /// Backup and restore are reported off, in line with the empty command and option lists
        /// above.
        /// </summary>
        public bool SupportBackupAndRestore { get => false; }
        public bool AllowAlterColumnPosition { get => true; }

        public List<string> AlterTableDeleteContraint(SQLForeignKey key)
        {
            return new List<string>();
        }

        public List<string> AlterTableInsertConstraint(SQLForeignKey key)
        {
            return new List<string>();
        }

        public bool SupportSQLExportOptions { get => false; }
        public bool SupportLimitQueryRowsReturned { get => false; }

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

        public bool AllowCommentOnTable { get => false; }

        /// <summary>
        /// LoadPrimary and LoadTableForeignKey do nothing for this driver, so the only effect is
        /// marking the item's metadata as loaded.
        /// </summary>
        public void LoadItemMetaData(SQLItem item)
        {
            LoadPrimary(item);
            LoadTableForeignKey(item);
            item.MetaLoaded = true;
        }

        public bool HasTrigger { get => false; }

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

        public bool HasCrossDatabaseForeignKey { get => false; }
        /// <summary>
        /// Items for this driver are loaded in full, not lazily.
        /// </summary>
        public bool HasLazyLoadItems => false;
    }
}
