/*
 * Implements a MySQL driver that opens one session through the native client library via P/Invoke
 * and otherwise builds SQL text for browsing, editing, user management and command-line backup and
 * restore. Connect configures a native handle (timeouts, local infile, cleartext plugin, TLS mode
 * and key, cert and CA files), connects over TCP or a socket, and then wraps the handle in an
 * MS81Connection that later queries go through. After a successful connect it sets the character
 * set, raises short session timeouts, and caches the TLS version and the server version; later
 * methods read the version to choose syntax for older servers. Most other methods only return
 * statement strings for the caller to run. The Load and Apply method pairs fill an SQLItem's
 * cached metadata, either by running queries at once or through the callbacks returned by
 * ItemMetaDataStatements.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using MelsaVel.Source.Drivers.MySQL;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Drivers.MySQL8
{
    /// <summary>
    /// Holds at most one native session in _connection: Close releases it and Connect replaces it.
    /// Most members that talk to the server check that field first and fall back to an empty or
    /// failing result when it is null.
    /// </summary>
    class MS81Database : DatabaseInterface, CheckInterface, ItemMetaDataBatchInterface
    {
        /// <summary>
        /// Relative path of the native client library that every DllImport below binds to. It is
        /// resolved on the first native call, so a missing or unloadable file raises an exception
        /// there, which Connect catches.
        /// </summary>
        private const string libPath = "arm64\\libmysql81.dll";

        /// <summary>
        /// The single open session, null before Connect and after Close. Connect assigns it even
        /// when the native connect fails, so LastError can read the native error text from it.
        /// </summary>
        private ConnectionInterface _connection;

        /// <summary>
        /// Managed mirror of the native result-field record that mysql_fetch_field points to. With
        /// sequential layout the field order and sizes must match the native struct exactly, and
        /// CULong keeps the two length fields at the platform's C unsigned long width.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MYSQL_FIELD
        {
            public IntPtr name;
            public IntPtr org_name;
            public IntPtr table;
            public IntPtr org_table;
            public IntPtr db;
            public IntPtr catalog;
            public IntPtr def;
            public CULong length;
            public CULong max_length;
            public uint name_length;
            public uint org_name_length;
            public uint table_length;
            public uint org_table_length;
            public uint db_length;
            public uint catalog_length;
            public uint def_length;
            public uint flags;
            public uint decimals;
            public uint charsetnr;
            public uint type;
            public IntPtr extension;
        }

        /// <summary>
        /// Native entry points use cdecl. IntPtr values are opaque handles owned by the native
        /// library: a session handle goes back through mysql_close and a result handle through
        /// mysql_free_result.
        /// </summary>
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mysql_init(IntPtr mysql);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern void mysql_close(IntPtr mysql);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_num_fields(IntPtr result);
        /// <summary>
        /// Returned by reference into native memory, so the field data is only valid while the
        /// result handle that owns it is alive.
        /// </summary>
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern ref MYSQL_FIELD mysql_fetch_field(IntPtr result);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mysql_fetch_row(IntPtr result);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mysql_fetch_lengths(IntPtr result);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern void mysql_free_result(IntPtr result);

        /// <summary>
        /// Members take implicit ordinals starting at zero and are passed straight to
        /// mysql_options, so they must keep the native enum's order. Inserting or removing one
        /// would shift every later option, including the SSL mode and SNI options that Connect
        /// sets.
        /// </summary>
        public enum mysql_option
        {
            MYSQL_OPT_CONNECT_TIMEOUT,
            MYSQL_OPT_COMPRESS,
            MYSQL_OPT_NAMED_PIPE,
            MYSQL_INIT_COMMAND,
            MYSQL_READ_DEFAULT_FILE,
            MYSQL_READ_DEFAULT_GROUP,
            MYSQL_SET_CHARSET_DIR,
            MYSQL_SET_CHARSET_NAME,
            MYSQL_OPT_LOCAL_INFILE,
            MYSQL_OPT_PROTOCOL,
            MYSQL_SHARED_MEMORY_BASE_NAME,
            MYSQL_OPT_READ_TIMEOUT,
            MYSQL_OPT_WRITE_TIMEOUT,
            MYSQL_OPT_USE_RESULT,
            MYSQL_REPORT_DATA_TRUNCATION,
            MYSQL_OPT_RECONNECT,
            MYSQL_PLUGIN_DIR,
            MYSQL_DEFAULT_AUTH,
            MYSQL_OPT_BIND,
            MYSQL_OPT_SSL_KEY,
            MYSQL_OPT_SSL_CERT,
            MYSQL_OPT_SSL_CA,
            MYSQL_OPT_SSL_CAPATH,
            MYSQL_OPT_SSL_CIPHER,
            MYSQL_OPT_SSL_CRL,
            MYSQL_OPT_SSL_CRLPATH,
            MYSQL_OPT_CONNECT_ATTR_RESET,
            MYSQL_OPT_CONNECT_ATTR_ADD,
            MYSQL_OPT_CONNECT_ATTR_DELETE,
            MYSQL_SERVER_PUBLIC_KEY,
            MYSQL_ENABLE_CLEARTEXT_PLUGIN,
            MYSQL_OPT_CAN_HANDLE_EXPIRED_PASSWORDS,
            MYSQL_OPT_MAX_ALLOWED_PACKET,
            MYSQL_OPT_NET_BUFFER_LENGTH,
            MYSQL_OPT_TLS_VERSION,
            MYSQL_OPT_SSL_MODE,
            MYSQL_OPT_GET_SERVER_PUBLIC_KEY,
            MYSQL_OPT_RETRY_COUNT,
            MYSQL_OPT_OPTIONAL_RESULTSET_METADATA,
            MYSQL_OPT_SSL_FIPS_MODE,
            MYSQL_OPT_TLS_CIPHERSUITES,
            MYSQL_OPT_COMPRESSION_ALGORITHMS,
            MYSQL_OPT_ZSTD_COMPRESSION_LEVEL,
            MYSQL_OPT_LOAD_DATA_LOCAL_DIR,
            MYSQL_OPT_USER_PASSWORD,
            MYSQL_OPT_SSL_SESSION_DATA,
            MYSQL_OPT_TLS_SNI_SERVERNAME,
        };
        /// <summary>
        /// The ref int overload passes a pointer to an integer option value. The string overload
        /// marshals a C string, which SNI and the TLS file paths need.
        /// </summary>
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_options(IntPtr mysql, mysql_option option, ref int value);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_options(IntPtr mysql, mysql_option option, string value);

        /// <summary>
        /// Returns the handle on success and zero on failure; Connect only compares the result with
        /// zero and reads any error text later through the connection.
        /// </summary>
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mysql_real_connect(IntPtr mysql, string host, string user, string password, string db, uint port, string sock, ulong flag);
        /// <summary>
        /// The query arrives as bytes plus an explicit length, so the caller encodes the text and
        /// passes its byte count instead of relying on a terminator.
        /// </summary>
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_real_query(IntPtr mysql, byte[] query, uint length);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mysql_use_result(IntPtr mysql);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mysql_store_result(IntPtr mysql);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_next_result(IntPtr mysql);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_affected_rows(IntPtr mysql);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mysql_error(IntPtr mysql);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mysql_get_ssl_cipher(IntPtr mysql);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_errno(IntPtr mysql);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_set_character_set(IntPtr mysql, string charset);
        /// <summary>
        /// The first buffer receives the escaped output and the second is the source of the given
        /// length; the integer result is the escaped length.
        /// </summary>
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_real_escape_string(IntPtr mysql, byte[] buffer, byte[] utfBuffer, uint length);

        /// <summary>
        /// Display version text built by LoadVersion and prefixed with MySQL or MariaDB; it is
        /// empty until a connect succeeds. Check, geometry and password code read it to choose the
        /// syntax for servers older than 8.
        /// </summary>
        public string Version { get; set; } = "";
        /// <summary>
        /// Error text for failures that happen when no connection object exists; LastError returns
        /// it only while _connection is null.
        /// </summary>
        private string _LocalError = "";
        /// <summary>
        /// TLS version the server reports for this session, or empty; ServerInfo appends it after
        /// the version.
        /// </summary>
        private string TLS = "";
        /// <summary>
        /// Character set currently applied to the session. UpdateVariables and ChangeEncoding set
        /// it, and the dump header writes it into SET NAMES.
        /// </summary>
        private string Encoding = "";

        public bool EnableFunctionSection { get; set; }
        public bool EnableSequenceSection { get; set; }

        /// <summary>
        /// Native SSL mode constants start at 1, so the explicit first value keeps the later
        /// members aligned with them.
        /// </summary>
        public enum mysql_ssl_mode
        {
            SSL_MODE_DISABLED = 1,
            SSL_MODE_PREFERRED,
            SSL_MODE_REQUIRED,
            SSL_MODE_VERIFY_CA,
            SSL_MODE_VERIFY_IDENTITY
        }

        /// <summary>
        /// Works in this order: create a handle, set options, apply TLS files, connect, remove the
        /// temporary TLS location, close any previous session, then store the new handle. It
        /// returns false with _LocalError set for an empty port, a failed init, a rejected SSL mode
        /// or an exception. A failed native connect also returns false, but it leaves the new
        /// connection in place so LastError reports the native error.
        /// </summary>
        public bool Connect(ConnectionParams p)
        {
            // An empty port is rejected here, while a port that is not a number falls back to 3306
            // further down.
            if (p.Port == "")
            {
                _LocalError = "Port can be empty";
                return false;
            }
            try
            {
                // Passing zero asks the library to allocate a new handle; a zero result means
                // allocation failed.
                var mysql = mysql_init(IntPtr.Zero);
                if (mysql == IntPtr.Zero)
                {
                    _LocalError = "Cannot connect to MySQL. The native MySQL library may be missing or incompatible.";
                    return false;
                }

                // Any text that is not a valid unsigned integer, such as "abc", connects on port
                // 3306.
                if (!uint.TryParse(p.Port, out var port))
                {
                    port = 3306;
                }
                // These timeouts are in seconds, like the connect timeout. A single read or write
                // may take up to 6000 s, which is 100 minutes, while a server that does not answer
                // the initial connection is given up after 20 s.
                var timeout = 6000;
                var connectTimeout = 20; // Separate shorter timeout for initial connection (seconds)
                var secureServerName = p.ServerNameIndication;
                mysql_options(mysql, mysql_option.MYSQL_OPT_CONNECT_TIMEOUT, ref connectTimeout);
                mysql_options(mysql, mysql_option.MYSQL_OPT_READ_TIMEOUT, ref timeout);
                mysql_options(mysql, mysql_option.MYSQL_OPT_WRITE_TIMEOUT, ref timeout);
                // SNI is set only when a server name is given; a blank or whitespace value sends
                // none.
                if (!string.IsNullOrWhiteSpace(secureServerName))
                {
                    mysql_options(mysql, mysql_option.MYSQL_OPT_TLS_SNI_SERVERNAME, secureServerName);
                }

                // Both branches set the option explicitly, so the library default never applies.
                // Local infile is enabled only when OtherOptions contains this option name.
                if (p.OtherOptions.Contains("MYSQL_OPT_LOCAL_INFILE"))
                {
                    int state = 1;
                    mysql_options(mysql, mysql_option.MYSQL_OPT_LOCAL_INFILE, ref state);
                }
                else
                {
                    int state = 0;
                    mysql_options(mysql, mysql_option.MYSQL_OPT_LOCAL_INFILE, ref state);
                }

                // Same pattern as local infile: the cleartext plugin is enabled only when
                // OtherOptions contains this name, and it is disabled explicitly otherwise.
                if (p.OtherOptions.Contains("LIBMYSQL_ENABLE_CLEARTEXT_PLUGIN"))
                {
                    int isEnable = 1;
                    mysql_options(mysql, mysql_option.MYSQL_ENABLE_CLEARTEXT_PLUGIN, ref isEnable);
                }
                else
                {
                    int isEnable = 0;
                    mysql_options(mysql, mysql_option.MYSQL_ENABLE_CLEARTEXT_PLUGIN, ref isEnable);
                }

                // The stored integer is cast to the app's TLS enum. Any value other than Disabled,
                // Required, VerifyCA or VerifyIdentity, including out-of-range numbers, maps to
                // PREFERRED.
                var tlsMode = (MySQLTlsMode) p.TLSMode;
                var sslMode = tlsMode switch
                {
                    MySQLTlsMode.Disabled => mysql_ssl_mode.SSL_MODE_DISABLED,
                    MySQLTlsMode.Required => mysql_ssl_mode.SSL_MODE_REQUIRED,
                    MySQLTlsMode.VerifyCA => mysql_ssl_mode.SSL_MODE_VERIFY_CA,
                    MySQLTlsMode.VerifyIdentity => mysql_ssl_mode.SSL_MODE_VERIFY_IDENTITY,
                    _ => mysql_ssl_mode.SSL_MODE_PREFERRED
                };
                var mode = (int) sslMode;
                // A non-zero return means the library rejected the mode. The handle is closed here
                // because no connection object owns it yet.
                if (mysql_options(mysql, mysql_option.MYSQL_OPT_SSL_MODE, ref mode) != 0)
                {
                    mysql_close(mysql);
                    _LocalError = "Could not configure the MySQL SSL mode.";
                    return false;
                }

                // SyncFiles.NativeOpenPath fills this in, and it is passed to
                // RemoveNativeOpenFolder after the connect attempt. It stays null when no TLS file
                // is applied.
                var nativeSecurityLocation = (string?) null;
                // TLS files are not applied at all when TLS is disabled or no paths are set.
                if (tlsMode != MySQLTlsMode.Disabled && p.TLSPaths != null)
                {
                    // The position in TLSPaths decides the file's role: 0 is the key, 1 the
                    // certificate and 2 the CA, and later entries are ignored. index also advances
                    // for missing files, so a missing key at position 0 still leaves position 1
                    // treated as the certificate.
                    var index = 0;
                    foreach (var path in p.TLSPaths)
                    {
                        var filePath = path.ToString();
                        if (!File.Exists(filePath))
                        {
                            index++;
                            continue;
                        }
                        switch (index)
                        {
                            case 0:
                                mysql_options(mysql, mysql_option.MYSQL_OPT_SSL_KEY, SyncFiles.NativeOpenPath(filePath, "ssl-key", ref nativeSecurityLocation));
                                break;
                            case 1:
                                mysql_options(mysql, mysql_option.MYSQL_OPT_SSL_CERT, SyncFiles.NativeOpenPath(filePath, "ssl-cert", ref nativeSecurityLocation));
                                break;
                            case 2:
                                mysql_options(mysql, mysql_option.MYSQL_OPT_SSL_CA, SyncFiles.NativeOpenPath(filePath, "ssl-ca", ref nativeSecurityLocation));
                                break;
                            default: break;
                        }
                        index++;
                    }
                }

                bool connected;
                // UseSock equal to 1 means Host holds a socket or pipe path. The host argument is
                // then null, the port is 0, and the path goes into the socket argument.
                if (p.UseSock == 1)
                {
                    if (string.IsNullOrWhiteSpace(p.Host))
                    {
                        FindSocketOrPipe();
                    }
                    connected = mysql_real_connect(mysql, null, p.User, p.Pass, p.Db, 0, p.Host, 65536) != IntPtr.Zero;
                }
                else
                {
                    connected = mysql_real_connect(mysql, p.Host, p.User, p.Pass, p.Db, port, null, 65536) != IntPtr.Zero;
                }
                // Runs after the connect attempt, whether or not it succeeded.
                SyncFiles.RemoveNativeOpenFolder(nativeSecurityLocation);
                // Releases any earlier session before the new handle replaces it. The new handle
                // is not affected because it is not yet stored in _connection.
                Close();
                _connection = new MS81Connection()
                {
                    Pt = mysql,
                    IsBusy = false,
                };
                // The setup below needs _connection assigned, because UpdateVariables, LoadTLS and
                // LoadVersion all run their queries through it.
                if (connected)
                {
                    UpdateVariables(mysql, p);
                    TLS = LoadTLS();
                    Version = LoadVersion();
                }
                return connected;
            }
            catch (Exception e)
            {
                // Native load failures and marshalling errors end up here. The message becomes
                // _LocalError, which LastError reports only if _connection is null at that point.
                _LocalError = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Sets the client character set, then raises the server's interactive and wait timeouts
        /// for this session to at least 28800 s (8 * 3600, eight hours), so an idle session is not
        /// dropped sooner.
        /// </summary>
        private void UpdateVariables(IntPtr mysql, ConnectionParams p)
        {
            if (_connection == null)
                return;

            // Uses the configured encoding, or utf8mb4 when none is set. If the server rejects it
            // with a non-zero result, the session falls back to utf8, and Encoding holds the name
            // that was applied last.
            const string defaultCharset = "utf8mb4";
            var charset = defaultCharset;
            if (!string.IsNullOrEmpty(p.DatabaseEncoding))
            {
                charset = p.DatabaseEncoding;
            }
            var error = mysql_set_character_set(mysql, charset);
            Encoding = charset;
            if (error != 0)
            {
                mysql_set_character_set(mysql, "utf8");
                Encoding = "utf8";
            }

            // Query all variable
            var results = _connection.Execute(new QueryParams("SHOW VARIABLES", QueryType.Data));
            // hasTimeout becomes true when either variable appears, and both thresholds then
            // apply. A value that fails to parse leaves its counter at 0, so that variable is
            // raised too. Example: wait_timeout 600 and interactive_timeout 28800 lead only to SET
            // wait_timeout=28800.
            var hasTimeout = false;
            var waitTimeout = 0;
            var interactiveTimeout = 0;
            // Each SHOW VARIABLES row holds the name in column 0 and the value in column 1; names
            // are compared case-insensitively.
            foreach (var row in results.Rows)
            {
                var variable = row.Raw(0);
                var value = row.Raw(1);
                if (variable != null && variable.ToLower() == "interactive_timeout")
                {
                    hasTimeout = true;
                    try
                    {
                        interactiveTimeout = int.Parse(value);
                    }
                    catch { }
                }
                if (variable != null && variable.ToLower() == "wait_timeout")
                {
                    hasTimeout = true;
                    try
                    {
                        waitTimeout = int.Parse(value);
                    }
                    catch { }
                }
            }

            if (interactiveTimeout < 8 * 3600 && hasTimeout)
            {
                //This is to avoid timedout
                _connection.Execute(new QueryParams("SET interactive_timeout=28800", QueryType.Data));
            }
            if (waitTimeout < 8 * 3600 && hasTimeout)
            {
                //This is to avoid timedout
                _connection.Execute(new QueryParams("SET wait_timeout=28800", QueryType.Data));
            }
        }

        /// <summary>
        /// Returns the first listed path that File.Exists reports, or the TCP address text when
        /// none of them does.
        /// </summary>
        private string FindSocketOrPipe()
        {
            var list = new List<string>
            {
                "tcp://127.0.0.1:3306",
                @"\\.\pipe\MySQL",
                @"C:\Program Files\MySQL\MySQL Server\my.ini",
                @"C:\ProgramData\MySQL\MySQL Server\my.ini",
                @"C:\xampp\mysql\bin\mysql.exe"
            };
            return list.Find(o => File.Exists(o)) ?? "tcp://127.0.0.1:3306";
        }

        /// <summary>
        /// Closes the native handle at most once, because the pointer is zeroed after mysql_close.
        /// _connection is cleared either way, so later calls see no session.
        /// </summary>
        public void Close()
        {
            if (_connection is MS81Connection conn && conn.Pt != IntPtr.Zero)
            {
                mysql_close(conn.Pt);
                conn.Pt = IntPtr.Zero;
            }
            _connection = null!;
        }

        /// <summary>
        /// The session counts as alive only when SELECT 1 comes back with status 0; no connection
        /// or a null result gives false.
        /// </summary>
        public bool Ping()
        {
            if (_connection != null)
            {
                var params_ = new QueryParams("SELECT 1;");
                var res = _connection.Execute(params_);
                if (res != null)
                {
                    return res.Status == 0;
                }
            }
            return false;
        }

        /// <summary>
        /// With no connection, whether before any connect or after Close, the locally recorded
        /// message is returned; otherwise the connection supplies the native error text.
        /// </summary>
        public string LastError()
        {
            if (_connection == null)
                return _LocalError;
            return _connection.ErrorString();
        }

        public ConnectionInterface Connection()
        {
            return _connection;
        }

        /// <summary>
        /// Returns the session only while it is not marked busy, so callers get null instead of
        /// sharing a session that is running a query.
        /// </summary>
        public ConnectionInterface? AvailableConnection()
        {
            if (_connection != null && !_connection.IsBusy)
                return _connection;
            return null;
        }

        /// <summary>
        /// Type names offered to the user. VARCHAR carries a default length because MySQL requires
        /// one.
        /// </summary>
        public List<string> DataTypes()
        {
            return new List<string>
            {
                "TINYINT", "SMALLINT", "MEDIUMINT",
                "INT", "BIGINT", "FLOAT", "DOUBLE",
                "DECIMAL", "BIT", "BOOLEAN", "UNSIGNED", "ENUM",
                "TINYTEXT", "TEXT", "VARCHAR(255)", "MEDIUMTEXT", "LONGTEXT",
                "TINYBLOB", "MEDIUMBLOB", "BLOB", "LONGBLOB",
                "CHAR", "BINARY",
                "GEOMETRY", "POINT", "LINESTRING", "POLYGON", "MULTIPOINT", "MULTILINESTRING", "MULTIPOLYGON", "GEOMETRYCOLLECTION",
                "JSON", "DATE", "DATETIME", "TIMESTAMP", "TIME", "YEAR"
            };
        }

        /// <summary>
        /// Filter operators in display order, with null entries between groups. Entries such as
        /// Contains and Has prefix are labels rather than SQL operators.
        /// </summary>
        public List<object?> Operators()
        {
            return new List<object?>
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
                "Has suffix"
            };
        }

        /// <summary>
        /// Cipher of the live session, taken from the connection; null when there is no connection.
        /// </summary>
        public string? SSLCipher()
        {
            if (_connection != null)
                return _connection.SSLCipher();
            return null;
        }

        /// <summary>
        /// Joins the two as Version, then " : ", then TLS. With no TLS version only Version is
        /// returned, and that is empty before the first successful connect.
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
            return SQLDriver.MySQL;
        }

        public string DefaultDataType()
        {
            return "TEXT";
        }

        /// <summary>
        /// Identifier quote character; AddQuote wraps values in it.
        /// </summary>
        public string EscapeChar()
        {
            return "`";
        }

        /// <summary>
        /// Escaping goes through the live connection; without a connection the value is returned
        /// unchanged.
        /// </summary>
        public string Escape(string value)
        {
            if (_connection == null)
                return value;
            return _connection.Escape(value);
        }
        /// <summary>
        /// Wraps the value in backticks. The content is escaped through the connection when one
        /// exists and left as is otherwise.
        /// </summary>
        public string AddQuote(string value)
        {
            var escapeChar = EscapeChar();
            if (_connection != null)
            {
                var newValue = _connection.Escape(value);
                return escapeChar + newValue + escapeChar;
            }
            return escapeChar + value + escapeChar;
        }

        /// <summary>
        /// Switches the session's default database. Statements that name a table without its
        /// schema, such as those from InsertRowsQuery and the target of RenameItemQuery, resolve
        /// against it.
        /// </summary>
        public SQLResponse UseDatabase(string database)
        {
            if (_connection == null)
                return new SQLResponse(false, "Could not connection to database");

            var res = _connection.Execute(new QueryParams($"USE {DatabaseUtils.AddBacktickQuote(database)};"));
            return new SQLResponse(res.Status == 0, res.Message);
        }

        /// <summary>
        /// An encoding of "Default" gives a bare CREATE DATABASE, so the server picks the charset
        /// and collation. Any other value sets both, and the collation must then belong to that
        /// charset.
        /// </summary>
        public SQLResponse CreateDatabase(string database, string encoding, string collation)
        {
            if (_connection == null)
                return new SQLResponse(false, "Could not connection to database");

            string query;
            if (encoding == "Default")
            {
                query = "CREATE DATABASE " + DatabaseUtils.AddBacktickQuote(database) + ";";
            }
            else
            {
                query = "CREATE DATABASE " + DatabaseUtils.AddBacktickQuote(database) + " DEFAULT CHARACTER SET = " + DatabaseUtils.AddBacktickQuote(encoding) + " DEFAULT COLLATE = " + DatabaseUtils.AddBacktickQuote(collation) + ";";
            }

            var res = _connection.Execute(new QueryParams(query));
            return new SQLResponse(res.Status == 0, res.Message);
        }

        public SQLResponse DropDatabase(string database)
        {
            if (_connection == null)
                return new SQLResponse(false, "Could not connection to database");
            var res = _connection.Execute(new QueryParams($"DROP DATABASE {DatabaseUtils.AddBacktickQuote(database)};"));
            return new SQLResponse(res.Status == 0, res.Message);
        }

        /// <summary>
        /// HasSchema is false for this driver, so this reports success without sending anything.
        /// </summary>
        public SQLResponse CreateSchema(string schema)
        {
            return new SQLResponse(true, "");
        }

        /// <summary>
        /// Lists tables and views with SHOW FULL TABLES. If that fails (status 1) or returns no
        /// columns, it retries with information_schema; both forms give the name in column 0 and
        /// the type in column 1.
        /// </summary>
        public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            var items = new List<SQLItem>();
            var query = TableListingQuery(databaseName);
            var tables = conn.Execute(new QueryParams(query));
            if (tables.Status == 1 || tables.Columns.Count == 0)
            {
                query = "SELECT table_name, table_type FROM information_schema.tables WHERE table_schema = " + StringUtils.SingleQuote(databaseName) + ";";
                tables = conn.Execute(new QueryParams(query));
            }
            foreach (var row in tables.Rows)
            {
                var tableName = row.Raw(0) ?? "";
                var dbName = databaseName;
                var itemName = $"{dbName}.{tableName}";
                // The type text is lower-cased: "view" stays a view, and every other value,
                // including "base table", becomes a table.
                var type = row.Raw(1)?.ToLower() switch
                {
                    "view" => "view",
                    "base table" => "table",
                    _ => "table"
                };
                var item = new SQLItem(itemName, dbName, tableName, type, this);
                items.Add(item);
            }
            // The result is sorted by each item's Name.
            return items.OrderBy(o => o.Name).ToList();
        }

        /// <summary>
        /// Returns exactly two sections, Functions then Tables. Functions stays empty unless
        /// EnableFunctionSection is set.
        /// </summary>
        public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            var functions = new SQLItemSection("Functions");
            var tables = new SQLItemSection("Tables");
            if (EnableFunctionSection)
            {
                var functionListing = FunctionListingQuery(databaseName);
                var functionResult = conn.Execute(new QueryParams(functionListing));
                foreach (var row in functionResult.Rows)
                {
                    // Routine rows are read by the aliases from FunctionListingQuery. A null
                    // column becomes an empty string, and function_type is lower-cased to become
                    // the item type.
                    var functionName = row.Raw("function_name") ?? "";
                    var dbName = row.Raw("function_schema") ?? "";
                    var type = row.Raw("function_type")?.ToLower() ?? "";
                    var name = $"{dbName}.{functionName}";
                    var args = row.Raw("args") ?? string.Empty;
                    var item = new SQLItem(name, dbName, functionName, type, this)
                    {
                        Args = args,
                    };
                    functions.Members.Add(item);
                }
            }
            tables.Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem);

            functions.Members = functions.Members.OrderBy(o => o.Name).ToList();
            return new List<SQLItemSection>
            {
                functions,
                tables
            };
        }

        /// <summary>
        /// Runs the primary-key query at once. ApplyPrimary runs whatever the status, and the
        /// response carries that status and the message.
        /// </summary>
        public SQLResponse LoadPrimary(SQLItem item)
        {
            if (_connection == null)
                return new SQLResponse(false, "Could not connection to database");
            var query = TablePrimaryQuery(item);
            var primaryRes = _connection.Execute(new QueryParams(query));
            ApplyPrimary(item, primaryRes);
            return new SQLResponse(primaryRes.Status == 0, primaryRes.Message);
        }

        /// <summary>
        /// Columns of the index named PRIMARY in seq_in_index order, so a composite key keeps the
        /// column order it was declared with.
        /// </summary>
        private string TablePrimaryQuery(SQLItem item)
        {
            return "SELECT column_name as column_name FROM information_schema.statistics WHERE table_schema = " + DatabaseUtils.AddSingleQuote(item.Schema) + " AND table_name = " + DatabaseUtils.AddSingleQuote(item.Name) + " AND index_name = 'PRIMARY' ORDER BY seq_in_index ASC;";
        }

        /// <summary>
        /// Starts from a new empty list, so keys from an earlier load never survive.
        /// PrimaryConstraint takes the constraint_name of the last row read.
        /// </summary>
        private void ApplyPrimary(SQLItem item, QueryResultInterface primaryRes)
        {
            item.Primary = new List<string>();
            foreach (var row in primaryRes.Rows)
            {
                var colName = row.Raw("column_name");
                if (colName != null)
                {
                    item.Primary.Add(colName);
                }
                var constraintName = row.Raw("constraint_name");
                item.PrimaryConstraint = constraintName;
            }
        }

        /// <summary>
        /// Unique indexes are only looked up for tables without a primary key, so LoadPrimary must
        /// run first. In every other case the cache stays the empty list set on the first line.
        /// </summary>
        private void LoadUniqueIndexColumns(SQLItem item)
        {
            item.CachedUniqueIndexColumns = new List<List<string>>();
            if (_connection == null || item.Type != "table" || item.Primary?.Count > 0)
                return;
            var query = TableUniqueIndexColumnsQuery(item);
            var queryResult = _connection.Execute(new QueryParams(query));
            ApplyUniqueIndexColumns(item, queryResult);
        }

        /// <summary>
        /// Rows come sorted by index name and then column position. ApplyUniqueIndexColumns relies
        /// on that to group consecutive rows of one index.
        /// </summary>
        private string TableUniqueIndexColumnsQuery(SQLItem item)
        {
            return "SELECT index_name AS index_name, column_name AS column_name"
                + " FROM information_schema.statistics"
                + " WHERE table_schema = " + DatabaseUtils.AddSingleQuote(item.Schema)
                + " AND table_name = " + DatabaseUtils.AddSingleQuote(item.Name)
                + " AND non_unique = 0 AND index_name <> 'PRIMARY'"
                + " ORDER BY index_name ASC, seq_in_index ASC;";
        }

        /// <summary>
        /// Builds one column list per unique index, starting a new list whenever index_name
        /// changes. A row with a null or empty column_name discards its whole index: the list is
        /// cleared and cols set to null, so later rows of that index are skipped. Example:
        /// (u1,a),(u1,b),(u2,null),(u2,c) gives [[a,b]], because u2 is emptied and then filtered
        /// out.
        /// </summary>
        private void ApplyUniqueIndexColumns(SQLItem item, QueryResultInterface res)
        {
            // A failed query leaves the cache unchanged; both callers set it to an empty list
            // before this runs.
            if (res.Status != 0)
                return;
            var results = new List<List<string>>();
            string? lastIndex = null;
            List<string>? cols = null;
            foreach (var row in res.Rows)
            {
                var indexName = row.Raw("index_name");
                if (indexName == null || string.IsNullOrEmpty(indexName))
                    continue;
                if (indexName != lastIndex)
                {
                    lastIndex = indexName;
                    cols = new List<string>();
                    results.Add(cols);
                }
                var colName = row.Raw("column_name");
                if (colName == null || string.IsNullOrEmpty(colName))
                {
                    cols?.Clear();
                    cols = null;
                    continue;
                }
                cols?.Add(colName);
            }
            // Removes the indexes that were emptied above.
            item.CachedUniqueIndexColumns = results.FindAll(index => index.Count > 0);
        }

        /// <summary>
        /// A view reads its definition from INFORMATION_SCHEMA.VIEWS as a create_statement column.
        /// Every other type uses SHOW CREATE with the upper-cased type, for example SHOW CREATE
        /// TABLE or SHOW CREATE FUNCTION.
        /// </summary>
        public string TableCreationQuery(SQLItem item)
        {
            if (item.Type == "view")
            {
                return "SELECT VIEW_DEFINITION as create_statement FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_SCHEMA=" + StringUtils.SingleQuote(item.Schema) + " AND TABLE_NAME=" + StringUtils.SingleQuote(item.Name) + ";";
            }
            return "SHOW CREATE " + item.Type.ToUpper() + " " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + ";";
        }

        /// <summary>
        /// Always an empty list for this driver.
        /// </summary>
        public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, bool dumpCompatible, bool includeSequencesAndDefineTypes = true)
        {
            return new List<string>();
        }

        /// <summary>
        /// Always a pair of empty lists; HasSequences is false for this driver.
        /// </summary>
        public (List<string>, List<string>) TableSequenceAndDefineTypeStatements(SQLItem item, QueryResultInterface res)
        {
            return (new List<string>(), new List<string>());
        }

        /// <summary>
        /// Aliases give fixed column names: comment, rows_count, auto_increment and created_at.
        /// </summary>
        public string TableInfoQuery(SQLItem item)
        {
            return "SELECT table_comment as comment,table_rows as rows_count,auto_increment as auto_increment,create_time as created_at FROM information_schema.tables WHERE TABLE_NAME = " + StringUtils.SingleQuote(item.Name) + " AND TABLE_SCHEMA = " + StringUtils.SingleQuote(item.Schema) + ";";
        }

        public string DumpDatabaseHeader()
        {
            return "/*!40101 SET @OLD_CHARACTER_SET_CLIENT=@@CHARACTER_SET_CLIENT */;" +
                "\n/*!40101 SET @OLD_CHARACTER_SET_RESULTS=@@CHARACTER_SET_RESULTS */;" +
                "\n/*!40101 SET @OLD_COLLATION_CONNECTION=@@COLLATION_CONNECTION */;" +
                "\n/*!40101 SET NAMES " + Encoding + " */;" +
                "\n/*!40014 SET @OLD_UNIQUE_CHECKS=@@UNIQUE_CHECKS, UNIQUE_CHECKS=0 */;" +
                "\n/*!40014 SET @OLD_FOREIGN_KEY_CHECKS=@@FOREIGN_KEY_CHECKS, FOREIGN_KEY_CHECKS=0 */;" +
                "\n/*!40101 SET @OLD_SQL_MODE=@@SQL_MODE, SQL_MODE='NO_AUTO_VALUE_ON_ZERO' */;" +
                "\n/*!40111 SET @OLD_SQL_NOTES=@@SQL_NOTES, SQL_NOTES=0 */;" +
                "\n\n";
        }

        public string DumpDatabaseFooter()
        {
            return "\n\n/*!40101 SET SQL_MODE=@OLD_SQL_MODE */;" +
                "\n/*!40014 SET FOREIGN_KEY_CHECKS=@OLD_FOREIGN_KEY_CHECKS */;" +
                "\n/*!40014 SET UNIQUE_CHECKS=@OLD_UNIQUE_CHECKS */;" +
                "\n/*!40101 SET CHARACTER_SET_CLIENT=@OLD_CHARACTER_SET_CLIENT */;" +
                "\n/*!40101 SET CHARACTER_SET_RESULTS=@OLD_CHARACTER_SET_RESULTS */;" +
                "\n/*!40101 SET COLLATION_CONNECTION=@OLD_COLLATION_CONNECTION */;" +
                "\n/*!40111 SET SQL_NOTES=@OLD_SQL_NOTES */;";
        }

        /// <summary>
        /// Builds mysql client flags: --ssl-mode from MySQLTls.CommandLineMode, then key, cert and
        /// CA flags for list positions 0, 1 and 2, the same mapping Connect uses. Missing files are
        /// skipped without moving the other roles, and no file flags are added when TLS is
        /// disabled. The result ends with a space.
        /// </summary>
        string SSLMode(ConnectionParams p)
        {
            var sslCommand = "--ssl-mode=" + MySQLTls.CommandLineMode(p.TLSMode) + " ";
            var sslCertificateCommand = "";
            if (p.TLSMode != (int) MySQLTlsMode.Disabled && p.TLSPaths != null)
            {
                for (var i = 0; i < p.TLSPaths.Count; i++)
                {
                    var path = p.TLSPaths[i].ToString();
                    if (!File.Exists(path))
                        continue;
                    switch (i)
                    {
                        case 0:
                            sslCertificateCommand += "--ssl-key=" + StringUtils.SingleQuote(path) + " ";
                            break;
                        case 1:
                            sslCertificateCommand += "--ssl-cert=" + StringUtils.SingleQuote(path) + " ";
                            break;
                        case 2:
                            sslCertificateCommand += "--ssl-ca=" + StringUtils.SingleQuote(path) + " ";
                            break;
                        default:
                            break;
                    }
                }
            }
            return sslCommand + sslCertificateCommand;
        }

        /// <summary>
        /// Returns two strings: a tool key made of "restore_" and the version, and one argument
        /// string. Socket mode uses --protocol=socket -S, while TCP mode uses -h and -P. -p with
        /// the escaped password is added only when a password is given, attached to the flag with
        /// no space as the client expects. The database name comes last.
        /// </summary>
        public List<string> RestoreDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            var sslCommand = SSLMode(p);
            if (password == null || password == "")
            {
                if (useSocket)
                {
                    return new List<string>
                    {
                        "restore_" + version,
                        sslCommand
                        + " --protocol=socket -S " + DatabaseUtils.AddSingleQuote(socket) + " -u " + user + " " + string.Join(" ", options)
                        + " " + DatabaseUtils.AddDoubleQuote(database),
                    };
                }
                else
                {
                    return new List<string>
                    {
                        "restore_" + version,
                        sslCommand + " -h " + host + " -P " + port + " -u " + user + " " + string.Join(" ", options) + " " + DatabaseUtils.AddDoubleQuote(database)
                    };
                }
            }
            else
            {
                if (useSocket)
                {
                    return new List<string>
                    {
                        "restore_" + version,
                        sslCommand
                        + " --protocol=socket -S " + DatabaseUtils.AddSingleQuote(socket) + " -u " + user + " -p" + DatabaseUtils.AddEscapeQuote(password) + " " + string.Join(" ", options)
                        + " " + DatabaseUtils.AddDoubleQuote(database),
                    };
                }
                else
                {
                    return new List<string>
                    {
                        "restore_" + version,
                        sslCommand + " -h " + host + " -P " + port + " -u " + user + " -p" + DatabaseUtils.AddEscapeQuote(password) + " " + string.Join(" ", options) + " " + DatabaseUtils.AddDoubleQuote(database)
                    };
                }
            }
        }

        /// <summary>
        /// Follows the layout of RestoreDatabaseCommand with a "dump_" key and --result-file
        /// pointing at filePath. A gzip request is handed whole to
        /// DatabaseUtils.MySQLGzipBackupCommand, which does not receive filePath.
        /// </summary>
        public List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            var sslCommand = SSLMode(p);
            if (gzip)
            {
                return DatabaseUtils.MySQLGzipBackupCommand(sslCommand, user, password, host, port, useSocket, socket, database, options, version);
            }

            if (password == null || password == "")
            {
                if (useSocket)
                {
                    return new List<string>
                    {
                        "dump_" + version,
                        sslCommand
                        + " --result-file=" + DatabaseUtils.AddDoubleQuote(filePath) + " --protocol=socket -S " + DatabaseUtils.AddSingleQuote(socket) + " -u " + user + " " + string.Join(" ", options)
                        + " " + DatabaseUtils.AddDoubleQuote(database),
                    };
                }
                else
                {
                    return new List<string>
                    {
                        "dump_" + version,
                        sslCommand + " --result-file=" + DatabaseUtils.AddDoubleQuote(filePath) + " -h " + host + " -P " + port + " -u " + user + " " + string.Join(" ", options) + " " + DatabaseUtils.AddDoubleQuote(database)
                    };
                }
            }
            else
            {
                if (useSocket)
                {
                    return new List<string>
                    {
                        "dump_" + version,
                        sslCommand
                        + " --result-file=" + DatabaseUtils.AddDoubleQuote(filePath) + " --protocol=socket -S " + DatabaseUtils.AddSingleQuote(socket) + " -u " + user + " -p" + DatabaseUtils.AddEscapeQuote(password) + " " + string.Join(" ", options)
                        + " " + DatabaseUtils.AddDoubleQuote(database),
                    };
                }
                else
                {
                    return new List<string>
                    {
                        "dump_" + version,
                        sslCommand + " --result-file=" + DatabaseUtils.AddDoubleQuote(filePath) + " -h " + host + " -P " + port + " -u " + user + " -p" + DatabaseUtils.AddEscapeQuote(password) + " " + string.Join(" ", options) + " " + DatabaseUtils.AddDoubleQuote(database)
                    };
                }
            }
        }

        /// <summary>
        /// Reads the session's ssl_version status, whose value is in column 1. Any result other
        /// than exactly one row gives empty, which ServerInfo treats as no TLS.
        /// </summary>
        private string LoadTLS()
        {
            if (_connection != null)
            {
                var res = _connection.Execute(new QueryParams("show session status like 'ssl_version';"));
                if (res.Rows.Count == 1)
                {
                    return (res.Rows[0].Raw(1) ?? "").Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// Prefixes the text of version() with "MySQL". For text that contains MariaDB it keeps
        /// only the part before the first hyphen and prefixes "MariaDB". Without a single result
        /// row it returns just "MySQL", which carries no version number.
        /// </summary>
        private string LoadVersion()
        {
            if (_connection != null)
            {
                var res = _connection.Execute(new QueryParams("SELECT version();"));
                if (res.Rows.Count == 1)
                {
                    var version = (res.Rows[0]?.Raw(0) ?? "");
                    if (version.Contains("MariaDB"))
                    {
                        var mdbVersion = version.Split('-')[0];
                        return "MariaDB " + mdbVersion;
                    }
                    return "MySQL " + version;
                }
            }
            return "MySQL";
        }

        /// <summary>
        /// Each SHOW databases row holds the name in column 0. Null names are skipped, and with no
        /// connection the list is empty.
        /// </summary>
        public List<SQLDatabase> LoadDatabases()
        {
            if (_connection == null)
                return new List<SQLDatabase>();
            var query = "SHOW databases;";
            var res = _connection.Execute(new QueryParams(query));
            var databases = new List<SQLDatabase>();
            foreach (var row in res.Rows)
            {
                var name = row.Raw(0);
                if (name != null)
                {
                    var item = new SQLDatabase(name);
                    databases.Add(item);
                }
            }
            return databases;
        }

        /// <summary>
        /// Databases act as schemas here, so the only schema listed is the database itself.
        /// </summary>
        public List<string> LoadSchemas(string database, bool includeSystemSchema)
        {
            return new List<string>() { database };
        }

        /// <summary>
        /// SHOW FULL TABLES adds the table type as a second column, which LoadTables reads.
        /// </summary>
        private string TableListingQuery(string schema)
        {
            return "show full tables from " + DatabaseUtils.AddBacktickQuote(schema) + ";";
        }

        /// <summary>
        /// Lists routines of both kinds; ROUTINE_TYPE is FUNCTION or PROCEDURE, and LoadItems
        /// lower-cases it to make the item type.
        /// </summary>
        public string FunctionListingQuery(string schema)
        {
            return "SELECT ROUTINE_SCHEMA as function_schema,"
                   + "ROUTINE_NAME as function_name,"
                   + "ROUTINE_DEFINITION as create_statement,"
                   + "ROUTINE_TYPE as function_type "
                   + "FROM information_schema.routines where ROUTINE_SCHEMA=" + StringUtils.SingleQuote(schema) + ";";
        }

        /// <summary>
        /// Full, unpaged read of every column of the table.
        /// </summary>
        public string SelectAllQuery(SQLItem item, List<string> columns)
        {
            return "SELECT * FROM " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + ";";
        }

        public bool SupportPaging(SQLItem item)
        {
            return true;
        }

        /// <summary>
        /// Null or empty columns mean *, and every other column name is backticked. The where text
        /// and any orderBy are inserted verbatim, so callers must pass ready SQL for them.
        /// </summary>
        public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit, string orderBy, string where, bool allowFiltering, int defaultOrderBy)
        {
            var uColumns = new List<string> { "*" };
            if (columns != null && columns.Count > 0)
            {
                uColumns = columns;
            }
            var colString = string.Join(",", uColumns.Select(field => field == "*" ? field : field.Backtick()));
            var query = "SELECT " + colString + " FROM " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name);
            if (!string.IsNullOrWhiteSpace(where))
            {
                query += " WHERE " + where;
            }

            // Without orderBy the primary key orders the rows: defaultOrderBy 0 sorts ascending, 2
            // adds no ordering, and any other value sorts descending. A table without a primary
            // key gets no ORDER BY.
            if (orderBy == "")
            {
                if (item.Primary.Count > 0 && defaultOrderBy != 2)
                {
                    var rev = item.Primary.Select(column =>
                    {
                        return defaultOrderBy != 0 ? column.Backtick() + " DESC" : column.Backtick();
                    });
                    query += " ORDER BY " + string.Join(",", rev);
                }
            }
            else
            {
                query += " ORDER BY " + orderBy;
            }

            // A negative limit or offset means none. Example: limit 100 with offset 200 gives "
            // LIMIT 100 OFFSET 200"; limit -1 with offset 50 gives the maximum LIMIT and then "
            // OFFSET 50".
            if (limit >= 0)
                query += string.Format(" LIMIT {0}", limit);
            if (offset >= 0)
            {
                // MySQL takes OFFSET only after a LIMIT; this one is the largest it accepts.
                if (limit < 0)
                    query += " LIMIT 18446744073709551615";
                query += string.Format(" OFFSET {0}", offset);
            }
            query += ";";
            return new QueryParams(query);
        }

        /// <summary>
        /// Check-constraint support and queries depend on the Version text, so they are only
        /// accurate after a successful connect has set it.
        /// </summary>
        public SQLCheckSupport CheckSupport => SQLCheckQueries.MySQLSupport(Version);

        public List<SQLCheck> TableChecks(ConnectionInterface connection, SQLItem item)
        {
            return SQLCheckQueries.MySQL(connection, item, Version);
        }

        public List<ItemMetaDataStatement> TableChecksStatements(SQLItem item, Action<List<SQLCheck>> loaded)
        {
            return SQLCheckQueries.MySQLStatements(item, Version, loaded);
        }

        /// <summary>
        /// Check insert and delete statements address the table by its current schema and name
        /// through NameForQuery.
        /// </summary>
        public string AlterTableInsertCheckQuery(SQLItem item, RowInterface row)
        {
            return SQLCheckQueries.MySQLInsert(row, NameForQuery(item));
        }

        public string AlterTableDeleteCheckQuery(SQLItem item, RowInterface row)
        {
            return SQLCheckQueries.MySQLDelete(row, NameForQuery(item), Version);
        }

        /// <summary>
        /// For a table, data_type carries the full column_type, along with charset, collation,
        /// default, extra and comment. A view reports fewer columns. Other item types get an empty
        /// string, which ItemMetaDataStatements treats as having no metadata.
        /// </summary>
        public string TableStructureQuery(SQLItem item)
        {
            return item.Type switch
            {
                "table" => "SELECT ordinal_position as ordinal_position,"
                           + "column_name as column_name,"
                           + "column_type AS data_type,"
                           + "character_set_name as character_set,"
                           + "collation_name as collation,"
                           + "is_nullable as is_nullable,"
                           + "column_default as column_default,"
                           + "extra as extra,"
                           + "column_name AS foreign_key,"
                           + "column_comment AS comment FROM "
                           + "information_schema.columns WHERE "
                           + "table_name=" + DatabaseUtils.AddSingleQuote(item.Name)
                           + "AND table_schema=" + DatabaseUtils.AddSingleQuote(item.Schema) + " ORDER BY ordinal_position;",
                "view" => "SELECT ordinal_position as ordinal_position,"
                          + "column_name as column_name,"
                          + "data_type AS data_type,"
                          + "is_nullable as is_nullable,"
                          + "column_type as column_type FROM "
                          + "information_schema.columns WHERE "
                          + "table_schema=" + DatabaseUtils.AddSingleQuote(item.Schema)
                          + "AND table_name=" + DatabaseUtils.AddSingleQuote(item.Name) + " ORDER BY ordinal_position;",
                _ => ""
            };
        }

        /// <summary>
        /// One row per index column, ordered by seq_in_index. is_unique is the text TRUE or FALSE
        /// derived from non_unique, and sub_part gives the prefix length.
        /// </summary>
        public string TableIndexQuery(SQLItem item)
        {
            return "SELECT sub_part AS index_length,"
                   + "index_name as index_name,"
                   + "index_type AS index_algorithm,"
                   + "CASE non_unique WHEN 0 THEN'TRUE'ELSE'FALSE'END AS is_unique,"
                   + "column_name as column_name"
                   + " FROM information_schema.statistics WHERE "
                   + "table_schema=" + DatabaseUtils.AddSingleQuote(item.Schema)
                   + "AND table_name=" + DatabaseUtils.AddSingleQuote(item.Name)
                   + "ORDER BY seq_in_index ASC;";
        }

        /// <summary>
        /// The estimate path reads table_rows from information_schema and is used only when no
        /// condition is given. Otherwise an exact COUNT(*) runs, with the condition inserted
        /// verbatim as the WHERE clause.
        /// </summary>
        public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering)
        {
            if (estimmate && string.IsNullOrWhiteSpace(condition))
            {
                return "SELECT table_rows as count FROM information_schema.TABLES WHERE "
                       + "TABLE_SCHEMA=" + DatabaseUtils.AddSingleQuote(item.Schema)
                       + "AND TABLE_NAME=" + DatabaseUtils.AddSingleQuote(item.Name) + ";";
            }
            var whereClause = "";
            if (condition != "")
            {
                whereClause = " WHERE " + condition;
            }
            return "select count(*) from " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + whereClause + ";";
        }

        public string BeginTransaction()
        {
            return "START TRANSACTION;";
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
        /// Builds a single UPDATE. SET covers only the columns that ColumnChanges reports, and
        /// WHERE matches the row's original values in the identity columns from GetRowIdentity.
        /// When that identity is not unique, LIMIT 1 keeps the update to one matching row.
        /// </summary>
        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            var queries = new List<string>();
            var (primaries, unique) = item.GetRowIdentity(row);
            var colUpdates = new List<string>();
            var changedCols = row.ColumnChanges(item);
            foreach (var col in changedCols)
            {
                // A constant, meaning a raw SQL expression set for the cell, goes in as is.
                // Otherwise the edited text is formatted by column kind: geometry through
                // GeometryData, BIT as b'...', hex input as X'...', numeric literals bare,
                // anything else escaped and single-quoted. A null edit becomes NULL.
                var constant = row.Constant(col.Index);
                var columnName = col.Org_Name.Backtick();
                if (constant != null)
                {
                    colUpdates.Add(columnName + " = " + constant);
                }
                else
                {
                    var changedString = row.EditedRaw(col.Index);
                    var isInputHex = row.LastIsHex(col.Index);
                    if (changedString != null)
                    {
                        if (col.Type == DataType.MS_GEOMETRY)
                        {
                            // GeometryData is told whether Version is older than 8, so Version
                            // must be set before rows are edited.
                            colUpdates.Add(columnName + " = " + GeometryData.GetGeometryUpdate(changedString, Version.IsOlderThan8()));
                        }
                        else if (col.Type == DataType.MS_BIT)
                        {
                            colUpdates.Add(columnName + " = b'" + changedString + "'");
                        }
                        else if (isInputHex)
                        {
                            colUpdates.Add(columnName + " = X'" + changedString + "'");
                        }
                        else if (col.IsNumeric() && DatabaseUtils.IsNumericLiteral(changedString))
                        {
                            colUpdates.Add($"{columnName} = {changedString}");
                        }
                        else
                        {
                            var escapedString = Escape(changedString);
                            colUpdates.Add(columnName + " = '" + escapedString + "'");
                        }
                    }
                    else
                    {
                        colUpdates.Add(columnName + " = NULL");
                    }
                }
            }
            var query = "UPDATE " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + " SET ";

            // The WHERE clause uses the original raw values, not the edits, so it still matches
            // the row as stored. JSON is compared with LIKE against the escaped text, and a null
            // value uses IS NULL because = NULL never matches.
            query += string.Join(", ", colUpdates) + " WHERE ";
            var conditions = new List<string>();
            foreach (var col in primaries)
            {
                // IsHex refers to the stored value, unlike LastIsHex above, which refers to the
                // edited one.
                var isHex = row.IsHex(col.Index);
                var columnName = col.Org_Name.Backtick();
                var value = row.Raw(col.Index);
                if (value != null)
                {
                    if (col.IsGeometry())
                    {
                        conditions.Add($"{columnName} = {GeometryData.GetGeometryUpdate(value, Version.IsOlderThan8())}");
                    }
                    else if (col.Type == DataType.MS_JSON)
                    {
                        conditions.Add($"{columnName} LIKE '{Escape(value)}'");
                    }
                    else if (col.Type == DataType.MS_BIT)
                    {
                        conditions.Add($"{columnName} = b'{value}'");
                    }
                    else if (isHex)
                    {
                        conditions.Add($"{columnName} = X'{value}'");
                    }
                    else if (col.IsNumeric())
                    {
                        conditions.Add($"{columnName} = {value}");
                    }
                    else
                    {
                        conditions.Add($"{columnName} = '{Escape(value)}'");
                    }

                }
                else
                {
                    conditions.Add(columnName + " IS NULL");
                }
            }
            query += string.Join(" AND ", conditions);
            // Example: a unique identity id = 5 ends the statement with "WHERE id = 5;" (with the
            // column quoted), while a non-unique identity ends it with " LIMIT 1;".
            if (!unique)
            {
                query += " LIMIT 1;";
            }
            else
            {
                query += ";";
            }
            queries.Add(query);
            return queries;
        }

        /// <summary>
        /// Turns the edited state of a SQLUser into statements in a fixed order: CREATE USER,
        /// RENAME USER, resource limits, global GRANT, global REVOKE, password, then per-database
        /// GRANT and REVOKE. Each global privilege flag that changed goes into grants when it is
        /// now true and into revokes when it is now false; unchanged flags produce nothing.
        /// </summary>
        public List<string> UpdateUserQuery(SQLUser user)
        {
            var queries = new List<string>();
            var grants = new List<string>();
            var revokes = new List<string>();
            if (user.GlobalPrivilegesDatabaseAndTableSelect.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableSelect.EditedValue)
                {
                    grants.Add("SELECT");
                }
                else
                {
                    revokes.Add("SELECT");
                }
            }
            if (user.GlobalPrivilegesDatabaseAndTableInsert.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableInsert.EditedValue)
                {
                    grants.Add("INSERT");
                }
                else
                {
                    revokes.Add("INSERT");
                }
            }
            if (user.GlobalPrivilegesDatabaseAndTableUpdate.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableUpdate.EditedValue)
                {
                    grants.Add("UPDATE");
                }
                else
                {
                    revokes.Add("UPDATE");
                }
            }
            if (user.GlobalPrivilegesDatabaseAndTableDelete.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableDelete.EditedValue)
                {
                    grants.Add("DELETE");
                }
                else
                {
                    revokes.Add("DELETE");
                }
            }
            if (user.GlobalPrivilegesDatabaseAndTableReferences.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableReferences.EditedValue)
                {
                    grants.Add("REFERENCES");
                }
                else
                {
                    revokes.Add("REFERENCES");
                }
            }
            if (user.GlobalPrivilegesDatabaseAndTableCreate.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableCreate.EditedValue)
                {
                    grants.Add("CREATE");
                }
                else
                {
                    revokes.Add("CREATE");
                }
            }
            if (user.GlobalPrivilegesDatabaseAndTableDrop.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableDrop.EditedValue)
                {
                    grants.Add("DROP");
                }
                else
                {
                    revokes.Add("DROP");
                }
            }
            if (user.GlobalPrivilegesDatabaseAndTableAlter.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableAlter.EditedValue)
                {
                    grants.Add("ALTER");
                }
                else
                {
                    revokes.Add("ALTER");
                }
            }
            if (user.GlobalPrivilegesDatabaseAndTableIndex.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableIndex.EditedValue)
                {
                    grants.Add("INDEX");
                }
                else
                {
                    revokes.Add("INDEX");
                }
            }
            if (user.GlobalPrivilegesDatabaseAndTableTrigger.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableTrigger.EditedValue)
                {
                    grants.Add("TRIGGER");
                }
                else
                {
                    revokes.Add("TRIGGER");
                }
            }
            if (user.GlobalPrivilegesReplicationClient.IsModified())
            {
                if (user.GlobalPrivilegesReplicationClient.EditedValue)
                {
                    grants.Add("REPLICATION CLIENT");
                }
                else
                {
                    revokes.Add("REPLICATION CLIENT");
                }
            }
            if (user.GlobalPrivilegesReplicationSlave.IsModified())
            {
                if (user.GlobalPrivilegesReplicationSlave.EditedValue)
                {
                    grants.Add("REPLICATION SLAVE");
                }
                else
                {
                    revokes.Add("REPLICATION SLAVE");
                }
            }
            if (user.GlobalPrivilegesReplicationCreateView.IsModified())
            {
                if (user.GlobalPrivilegesReplicationCreateView.EditedValue)
                {
                    grants.Add("CREATE VIEW");
                }
                else
                {
                    revokes.Add("CREATE VIEW");
                }
            }
            if (user.GlobalPrivilegesReplicationShowView.IsModified())
            {
                if (user.GlobalPrivilegesReplicationShowView.EditedValue)
                {
                    grants.Add("SHOW VIEW");
                }
                else
                {
                    revokes.Add("SHOW VIEW");
                }
            }
            if (user.GlobalPrivilegesReplicationCreateRoutine.IsModified())
            {
                if (user.GlobalPrivilegesReplicationCreateRoutine.EditedValue)
                {
                    grants.Add("CREATE ROUTINE");
                }
                else
                {
                    revokes.Add("CREATE ROUTINE");
                }
            }
            if (user.GlobalPrivilegesReplicationAlterRoutine.IsModified())
            {
                if (user.GlobalPrivilegesReplicationAlterRoutine.EditedValue)
                {
                    grants.Add("ALTER ROUTINE");
                }
                else
                {
                    revokes.Add("ALTER ROUTINE");
                }
            }
            if (user.GlobalPrivilegesReplicationExecute.IsModified())
            {
                if (user.GlobalPrivilegesReplicationExecute.EditedValue)
                {
                    grants.Add("EXECUTE");
                }
                else
                {
                    revokes.Add("EXECUTE");
                }
            }
            if (user.GlobalPrivilegesAdminReload.IsModified())
            {
                if (user.GlobalPrivilegesAdminReload.EditedValue)
                {
                    grants.Add("RELOAD");
                }
                else
                {
                    revokes.Add("RELOAD");
                }
            }
            if (user.GlobalPrivilegesAdminShutdown.IsModified())
            {
                if (user.GlobalPrivilegesAdminShutdown.EditedValue)
                {
                    grants.Add("SHUTDOWN");
                }
                else
                {
                    revokes.Add("SHUTDOWN");
                }
            }
            if (user.GlobalPrivilegesAdminFile.IsModified())
            {
                if (user.GlobalPrivilegesAdminFile.EditedValue)
                {
                    grants.Add("FILE");
                }
                else
                {
                    revokes.Add("FILE");
                }
            }
            if (user.GlobalPrivilegesAdminProcess.IsModified())
            {
                if (user.GlobalPrivilegesAdminProcess.EditedValue)
                {
                    grants.Add("PROCESS");
                }
                else
                {
                    revokes.Add("PROCESS");
                }
            }
            if (user.GlobalPrivilegesAdminSuper.IsModified())
            {
                if (user.GlobalPrivilegesAdminSuper.EditedValue)
                {
                    grants.Add("SUPER");
                }
                else
                {
                    revokes.Add("SUPER");
                }
            }
            if (user.GlobalPrivilegesAdminCreateTempTable.IsModified())
            {
                if (user.GlobalPrivilegesAdminCreateTempTable.EditedValue)
                {
                    grants.Add("CREATE TEMPORARY TABLES");
                }
                else
                {
                    revokes.Add("CREATE TEMPORARY TABLES");
                }
            }
            if (user.GlobalPrivilegesAdminLockTable.IsModified())
            {
                if (user.GlobalPrivilegesAdminLockTable.EditedValue)
                {
                    grants.Add("LOCK TABLES");
                }
                else
                {
                    revokes.Add("LOCK TABLES");
                }
            }
            if (user.GlobalPrivilegesAdminShowDatabases.IsModified())
            {
                if (user.GlobalPrivilegesAdminShowDatabases.EditedValue)
                {
                    grants.Add("SHOW DATABASES");
                }
                else
                {
                    revokes.Add("SHOW DATABASES");
                }
            }
            if (user.GlobalPrivilegesAdminCreateUsers.IsModified())
            {
                if (user.GlobalPrivilegesAdminCreateUsers.EditedValue)
                {
                    grants.Add("CREATE USER");
                }
                else
                {
                    revokes.Add("CREATE USER");
                }
            }
            if (user.GlobalPrivilegesAdminGrant.IsModified())
            {
                if (user.GlobalPrivilegesAdminGrant.EditedValue)
                {
                    grants.Add("GRANT OPTION");
                }
                else
                {
                    revokes.Add("GRANT OPTION");
                }
            }
            if (user.GlobalPrivilegesAdminEvent.IsModified())
            {
                if (user.GlobalPrivilegesAdminEvent.EditedValue)
                {
                    grants.Add("EVENT");
                }
                else
                {
                    revokes.Add("EVENT");
                }
            }
            if (user.GlobalPrivilegesAdminCreateTablespace.IsModified())
            {
                if (user.GlobalPrivilegesAdminCreateTablespace.EditedValue)
                {
                    grants.Add("CREATE TABLESPACE");
                }
                else
                {
                    revokes.Add("CREATE TABLESPACE");
                }
            }
            // Deletion overrides every other edit: only DROP USER with the original name and host
            // is returned.
            if (user.WillDelete)
            {
                return new List<string>() { "DROP USER '" + Escape(user.Name.Value) + "'@'" + Escape(user.Host.Value) + "';" };
            }
            // An empty password creates the account without IDENTIFIED BY.
            if (user.WillCreate)
            {
                if (user.Password.EditedValue.Length == 0)
                {
                    queries.Add("CREATE USER '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "';");
                }
                else
                {
                    queries.Add("CREATE USER '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "' IDENTIFIED BY '" + Escape(user.Password.EditedValue) + "';");
                }
            }
            // A rename is only emitted for an existing user, since a new user is already created
            // under the edited name. It uses the old name and host and comes before the statements
            // below, which all address the edited name.
            if (user.Name.EditedValue != user.Name.Value || user.Host.EditedValue != user.Host.Value)
            {
                if (!user.WillCreate)
                {
                    queries.Add("RENAME USER '" + Escape(user.Name.Value) + "'@'" + Escape(user.Host.Value) + "' TO '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "';");
                }
            }
            // All three limits are written together whenever any of them changed. mysql.user is
            // updated directly, with the edited values inserted unquoted.
            if (user.ResourceMaxUpdates.IsModified() || user.ResourceMaxConnections.IsModified() || user.ResourceMaxQuestions.IsModified())
            {
                var updates = user.ResourceMaxUpdates.EditedValue;
                var connections = user.ResourceMaxConnections.EditedValue;
                var questions = user.ResourceMaxQuestions.EditedValue;
                queries.Add($"UPDATE mysql.user SET max_questions = {questions}, max_updates = {updates}, max_connections = {connections} WHERE User = '{Escape(user.Name.EditedValue)}' AND Host = '{Escape(user.Host.EditedValue)}';");
            }
            // Global privileges apply ON *.*. For example, granting SELECT and INSERT gives "GRANT
            // SELECT, INSERT ON *.* TO" followed by the account.
            if (grants.Count > 0)
            {
                queries.Add("GRANT " + string.Join(", ", grants) + " ON *.* TO '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "';");
            }
            if (revokes.Count > 0)
            {
                queries.Add("REVOKE " + string.Join(", ", revokes) + " ON *.* FROM '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "';");
            }
            // A password change for an existing user uses PASSWORD() when Version is empty or
            // older than 8 and a plain string otherwise. A new user's password was already set by
            // CREATE USER.
            if (!user.WillCreate && user.Password.EditedValue.Length > 0)
            {
                // 5.7 or older
                if (string.IsNullOrEmpty(Version) || Version.IsOlderThan8())
                {
                    queries.Add("SET PASSWORD FOR '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "' = PASSWORD('" + Escape(user.Password.EditedValue) + "');");
                }
                else
                {
                    queries.Add("SET PASSWORD FOR '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "' = '" + Escape(user.Password.EditedValue) + "';");
                }
            }
            // Per-database privileges are compared as sets between Db and DbEdited for every
            // database in DbEdited. Example: old [select, insert] and new [select, update] give
            // GRANT UPDATE and REVOKE INSERT on that database's tables, with the names
            // upper-cased.
            var dbChanges = user.DbEdited.Keys.ToList();
            foreach (var dbname in dbChanges)
            {
                var olderValue = user.Db.ContainsKey(dbname) ? user.Db[dbname] : new List<string>();
                var newValue = user.DbEdited.ContainsKey(dbname) ? user.DbEdited[dbname] : new List<string>();
                var grant = newValue.Except(olderValue);
                var revoke = olderValue.Except(newValue);
                if (grant.Count() > 0)
                {
                    queries.Add("GRANT " + string.Join(", ", grant).ToUpper() + " ON " + DatabaseUtils.AddBacktickQuote(dbname) + ".* TO '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "';");
                }
                if (revoke.Count() > 0)
                {
                    queries.Add("REVOKE " + string.Join(", ", revoke).ToUpper() + " ON " + DatabaseUtils.AddBacktickQuote(dbname) + ".* FROM '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "';");
                }
            }
            return queries;
        }

        /// <summary>
        /// Rows with a unique identity are combined into one DELETE whose conditions are joined
        /// with OR. Each row without a unique identity gets its own DELETE ... LIMIT 1, so only one
        /// of several identical rows goes. Example: three rows, two of them unique, give the
        /// single-row delete first and then one DELETE that matches both unique rows. An empty list
        /// gives no statements.
        /// </summary>
        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            if (rows.Count == 0)
                return new List<string>();
            var itemName = DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name);
            var queries = new List<string>();
            var multipleList = new List<string>();
            foreach (var row in rows)
            {
                var (primaries, unique) = item.GetRowIdentity(row);
                var conditions = new List<string>();
                // Conditions match original values using the same column-kind rules as the WHERE
                // clause in UpdateRowQuery.
                foreach (var column in primaries)
                {
                    var columnName = column.Org_Name.Backtick();
                    var value = row.Raw(column.Index);
                    var isHex = row.IsHex(column.Index);
                    if (value != null)
                    {
                        if (column.IsGeometry())
                        {
                            conditions.Add($"{columnName} = {GeometryData.GetGeometryUpdate(value, Version.IsOlderThan8())}");
                        }
                        else if (column.Type == DataType.MS_JSON)
                        {
                            conditions.Add($"{columnName} LIKE '{Escape(value)}'");
                        }
                        else if (column.Type == DataType.MS_BIT)
                        {
                            conditions.Add($"{columnName} = b'{value}'");
                        }
                        else if (isHex)
                        {
                            conditions.Add($"{columnName} = X'{value}'");
                        }
                        else if (column.IsNumeric())
                        {
                            conditions.Add($"{columnName} = {value}");
                        }
                        else
                        {
                            conditions.Add($"{columnName} = '{Escape(value)}'");
                        }
                    }
                    else
                    {
                        conditions.Add(columnName + " IS NULL");
                    }
                }
                var query = "(" + string.Join(" AND ", conditions) + ")";
                if (unique)
                {
                    multipleList.Add(query);
                }
                else
                {
                    queries.Add("DELETE FROM " + itemName + " WHERE " + query + " LIMIT 1;");
                }
            }
            if (multipleList.Count > 0)
            {
                queries.Add("DELETE FROM " + itemName + " WHERE " + string.Join(" OR ", multipleList) + ";");
            }
            return queries;
        }

        /// <summary>
        /// Inserts only the columns that ColumnChanges reports for the row.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            var cols = row.ColumnChanges(item);
            return InsertRowQuery(item, row, cols);
        }

        /// <summary>
        /// Generated columns listed in CachedVirtualColumns are removed first, because MySQL
        /// rejects explicit values for them. ApplyVirtualColumns fills that list during metadata
        /// loading.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> cols)
        {
            var vals = new List<string>();
            var filteredCols = cols.FindAll(column => !item.CachedVirtualColumns.Contains(column.name));
            foreach (var col in filteredCols)
            {
                // Values are built in the order of filteredCols, which is also passed to
                // InsertRowsQuery as the column list.
                var constant = row.Constant(col.Index);
                if (constant != null)
                {
                    vals.Add(constant);
                    continue;
                }
                var value = row.LastRaw(col.Index);
                var isInputHex = row.LastIsHex(col.Index);
                if (value == null)
                {
                    vals.Add("NULL");
                }
                else
                {
                    // An empty string in a boolean or numeric column becomes NULL rather than a
                    // quoted empty string.
                    if ((col.IsBool() || col.IsNumeric()) && value == "")
                    {
                        vals.Add("NULL");
                        continue;
                    }
                    if (col.Type == DataType.MS_GEOMETRY)
                    {
                        vals.Add(GeometryData.GetGeometryUpdate(value, Version.IsOlderThan8()));
                    }
                    else if (col.Type == DataType.MS_BIT)
                    {
                        vals.Add("b'" + value + "'");
                    }
                    else if (isInputHex)
                    {
                        vals.Add("X'" + value + "'");
                    }
                    else if (col.IsNumeric() && DatabaseUtils.IsNumericLiteral(value))
                    {
                        vals.Add(value);
                    }
                    else if (isInputHex && value.ToUpper().StartsWith("X'") && value.EndsWith("'"))
                    {
                        vals.Add(value);
                    }
                    else
                    {
                        var escapedString = Escape(value);
                        vals.Add("'" + escapedString + "'");
                    }
                }
            }

            // A single row goes through the batched builder with ERROR handling, which gives a
            // plain INSERT.
            var values = new List<List<string>>() { vals };
            return InsertRowsQuery(item, values, filteredCols, SQLOnDuplicate.ERROR);
        }

        /// <summary>
        /// Values must already be SQL literals, one list per row in column order. ERROR gives
        /// INSERT, REPLACE gives REPLACE, and UPDATE gives INSERT with ON DUPLICATE KEY UPDATE col
        /// = VALUES(col) for every column. Any other value leaves the operation word empty.
        /// </summary>
        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            var cols = columns.Select(e => DatabaseUtils.AddBacktickQuote(e.Name)).ToList();
            var colString = string.Join(", ", cols);

            var onDuplicateSQL = "";
            string operation;
            switch (onDuplicate)
            {
                case SQLOnDuplicate.ERROR:
                    operation = "INSERT";
                    break;
                case SQLOnDuplicate.REPLACE:
                    operation = "REPLACE";
                    break;
                case SQLOnDuplicate.UPDATE:
                    onDuplicateSQL = " ON DUPLICATE KEY UPDATE " + string.Join(",", cols.Select(field =>
                    {
                        return field + " = VALUES(" + field + ")";
                    }));
                    operation = "INSERT";
                    break;
                default:
                    operation = "";
                    break;
            }

            var valueStrings = values.Select(e =>
            {
                return "(" + string.Join(", ", e) + ")";
            });
            // We limit each query to around 250kb (ASCII)
            var count = 0;
            var queries = new List<string>();
            var lines = new List<string>();

            // Rows are packed into statements of about 256000 UTF-8 bytes of tuple text, not
            // counting the header. A new statement starts when the next tuple would pass the limit
            // and at least one tuple is pending, so a single larger tuple still goes out on its
            // own. Example: tuples of 200000, 100000 and 50000 bytes give two statements, the
            // first alone and the other two together.
            foreach (var valueString in valueStrings)
            {
                var size = System.Text.Encoding.UTF8.GetByteCount(valueString);
                // Check if we are at the limit
                if (count + size > 256000 && lines.Count > 0)
                {
                    // Only the table name is used, so the statement targets the session's current
                    // database.
                    queries.Add(operation + " INTO " + DatabaseUtils.AddBacktickQuote(item.Name) + " (" + colString + ") VALUES\n" + string.Join(",\n", lines) + onDuplicateSQL + ";");
                    lines.Clear();
                    count = 0;
                }
                lines.Add(valueString);
                count += size;
            }
            if (lines.Count > 0)
            {
                queries.Add(operation + " INTO " + DatabaseUtils.AddBacktickQuote(item.Name) + " (" + colString + ") VALUES\n" + string.Join(",\n", lines) + onDuplicateSQL + ";");
            }
            return queries;
        }

        /// <summary>
        /// With WillCascade, foreign key checks are switched off around TRUNCATE and back on
        /// afterwards, because MySQL refuses to truncate a table that a foreign key references
        /// while checks are on.
        /// </summary>
        public List<string> TruncateItemQuery(SQLItem item)
        {
            var query = "TRUNCATE TABLE " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + ";";
            if (item.WillCascade)
            {
                //https://stackoverflow.com/questions/5452760/how-to-truncate-a-foreign-key-constrained-table
                return new List<string>() { "SET FOREIGN_KEY_CHECKS = 0;", query, "SET FOREIGN_KEY_CHECKS = 1;" };
            }
            return new List<string>() { query };
        }

        /// <summary>
        /// A view becomes CREATE VIEW under the edited name from the edited creation statement. A
        /// function returns its edited statement as is, or nothing when none is set. Any other type
        /// builds a CREATE TABLE from WillInsertColumns.
        /// </summary>
        public List<string> InsertItemQuery(SQLItem item)
        {
            if (item.Type == "view")
            {
                return new List<string>(1) { "CREATE VIEW " + EditedNameForQuery(item) + " AS " + item.EditedCreationStatement};
            }
            else if (item.Type == "function")
            {
                if (item.EditedCreationStatement != null)
                {
                    return new List<string>(1) { item.EditedCreationStatement };
                }
                return new List<string>();
            }
            else
            {
                var cols = item.WillInsertColumns;
                var primary = item.EditedPrimary ?? new List<string>();
                var queries = new List<string>();
                var query = "CREATE TABLE " + EditedNameForQuery(item) + " (";
                // Rows missing a name or data type are skipped. A default constant of DEFAULT adds
                // nothing, AUTO_INCREMENT adds that keyword, and any other constant goes in raw; a
                // plain default value is escaped and quoted.
                foreach (RowInterface row in cols)
                {
                    var colName = row.LastRaw("column_name");
                    if (colName == null)
                        continue;
                    var colType = row.LastRaw("data_type");
                    if (colType == null)
                        continue;
                    query += colName.Backtick() + " " + colType;
                    if (row.LastRaw("is_nullable") == "NO")
                    {
                        query += " NOT NULL";
                    }
                    var defOp = row.Constant("column_default");
                    if (defOp != null)
                    {
                        if (defOp != "DEFAULT")
                        {
                            if (defOp.ToUpper() == "AUTO_INCREMENT")
                            {
                                query += " AUTO_INCREMENT";
                            }
                            else
                            {
                                query += " DEFAULT " + defOp;
                            }
                        }
                    }
                    else
                    {
                        var defValue = row.LastRaw("column_default");
                        if (defValue != null)
                        {
                            query += $" DEFAULT '{Escape(defValue)}'";
                        }
                    }
                    query += SQLCheck.ColumnClause(row);
                    query += ",";
                }
                // Removes the comma left after the last column.
                if (query.EndsWith(","))
                {
                    query = query.Substring(0, query.Length - 1);
                }
                if (primary.Count > 0)
                {
                    // Example: columns id INT NOT NULL AUTO_INCREMENT and name TEXT with primary
                    // [id] give CREATE TABLE s.t (id INT NOT NULL AUTO_INCREMENT,name TEXT,
                    // PRIMARY KEY (id)); with identifiers quoted, plus any clause that
                    // SQLCheck.ColumnClause adds.
                    query += ", PRIMARY KEY (" + string.Join(", ", primary.Select(p => p.Backtick())) + ")";
                }
                query += ");";
                queries.Add(query);
                return queries;
            }
        }

        /// <summary>
        /// GetTypeString supplies the keyword after DROP. With ifExist the name is unqualified and
        /// resolves in the current database; otherwise schema.name is used. CASCADE is added only
        /// for tables when cascading is requested and foreign keys are not ignored. When foreign
        /// keys are ignored, the DROP is wrapped in FOREIGN_KEY_CHECKS off and on.
        /// </summary>
        public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
        {
            if (ifExist)
            {
                var query = "DROP " + item.GetTypeString() + " IF EXISTS " + DatabaseUtils.AddBacktickQuote(item.Name);
                if (item.WillCascade && !item.WillIgnoreForeignKey && item.Type == "table")
                {
                    query += " CASCADE";
                }
                query += ";";
                return new List<string>() { query };
            }
            else
            {
                var query = "DROP " + item.GetTypeString() + " " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name);
                if (item.WillCascade && !item.WillIgnoreForeignKey && item.Type == "table")
                {
                    query += " CASCADE";
                }
                query += ";";
                if (item.WillIgnoreForeignKey && item.Type == "table")
                {
                    return new List<string>() { "SET FOREIGN_KEY_CHECKS=0;", query, "SET FOREIGN_KEY_CHECKS=1;" };
                }
                return new List<string>() { query };
            }
        }

        /// <summary>
        /// The target name is unqualified. No statement is returned when there is no edited name.
        /// </summary>
        public List<string> RenameItemQuery(SQLItem item)
        {
            if (item.EditedName != null)
            {
                var query = $"RENAME TABLE {DatabaseUtils.AddBacktickQuote(item.Schema)}.{DatabaseUtils.AddBacktickQuote(item.Name)} TO {DatabaseUtils.AddBacktickQuote(item.EditedName)};";
                return new List<string>(1) { query };
            }
            return new List<string>();
        }

        /// <summary>
        /// Drops the existing primary key when there is one, then adds the edited key when it is
        /// not empty. AddBacktickQuoteColumns returns one string, so the join over a one-element
        /// list returns that string unchanged.
        /// </summary>
        private List<string> UpdatePrimaryItemQuery(SQLItem item)
        {
            var queries = new List<string>();
            if (item.Primary.Count > 0)
            {
                // By default, SQL will try to drop primary key constraint
                var dropSQL = "DROP PRIMARY KEY";
                queries.Add(dropSQL);
            }
            if (item.EditedPrimary != null && item.EditedPrimary.Count > 0)
            {
                var primaryKeysSQLString = DatabaseUtils.AddBacktickQuoteColumns(item.EditedPrimary);
                var addConstraintSQL = "ADD PRIMARY KEY (" + string.Join(",", new List<string> { primaryKeysSQLString }) + ")";
                queries.Add(addConstraintSQL);
            }
            return queries;
        }

        /// <summary>
        /// Collects ALTER TABLE clauses in a fixed order: column drops, moves and changes, then
        /// added columns, then the primary key change, then index drops and rebuilds, then new
        /// indexes. All of them go into one statement separated by commas and newlines. Builders
        /// that return an empty string are skipped, and with no changes the list is empty.
        /// </summary>
        public List<string> AlterItemQuery(SQLItem item)
        {
            var queries = new List<string>();
            var cols = new List<string>();
            foreach (RowInterface row in item.WillUpdateColumns)
            {
                // A deleted column is only dropped. A column whose ordinal_position changed is
                // rebuilt with a position suffix, and any other updated row gets a CHANGE clause.
                if (row.WillDelete)
                {
                    var colChange = AlterColumnDropColumnQuery(item, row);
                    cols.Add(colChange);
                }
                else if (row.IsModified("ordinal_position"))
                {
                    var colChange = AlterColumnSetOrdinalPositionQuery(item, row);
                    if (!string.IsNullOrEmpty(colChange))
                        cols.Add(colChange);
                }
                else
                {
                    var colChange = AlterColumnQuery(item, row);
                    if (!string.IsNullOrEmpty(colChange))
                        cols.Add(colChange);
                }
            }
            foreach (RowInterface row in item.WillInsertColumns)
            {
                var colChange = AlterColumnInsertColumnQuery(item, row);
                if (!string.IsNullOrEmpty(colChange))
                    cols.Add(colChange);
            }
            // The primary key is rewritten only when the edited list differs from the current one
            // in content or order.
            if (item.EditedPrimary != null && !item.EditedPrimary.SequenceEqual(item.Primary))
            {
                var constraintChanges = UpdatePrimaryItemQuery(item);
                cols.AddRange(constraintChanges);
            }
            // Index edits that touch only the comment are ignored; any other edit drops the index
            // and adds it again.
            var ignoreComment = new List<string>() { "comment" };
            foreach (RowInterface row in item.WillUpdateIndices)
            {
                if (row.WillDelete)
                {
                    var indexChange = DropIndexQuery(item, row);
                    if (!string.IsNullOrEmpty(indexChange))
                        cols.Add(indexChange);
                }
                else if (row.IsModifiedExcept(ignoreComment))
                {
                    var indexChanges = UpdateIndexQuery(item, row);
                    cols.AddRange(indexChanges);
                }
            }
            foreach (RowInterface row in item.WillInsertIndices)
            {
                var indexChange = InsertIndexQuery(item, row);
                if (!string.IsNullOrEmpty(indexChange))
                    cols.Add(indexChange);
            }
            if (cols.Count > 0)
            {
                var query = "ALTER TABLE " + NameForQuery(item) + "\n" + string.Join(",\n", cols) + ";";
                queries.Add(query);
            }
            return queries;
        }

        /// <summary>
        /// Builds ADD COLUMN with name and type, an optional DEFAULT, optional NOT NULL, a COMMENT
        /// and an optional FIRST or AFTER. A missing name gives an empty quoted name, and a missing
        /// type gives "unknown".
        /// </summary>
        private string AlterColumnInsertColumnQuery(SQLItem item, RowInterface row)
        {
            var name = row.EditedRaw("column_name") ?? "";
            var type = row.EditedRaw("data_type") ?? "unknown";
            var comment = row.LastRaw("comment");
            var query = "ADD COLUMN " + DatabaseUtils.AddBacktickQuote(name) + " " + type;
            var defaultSQL = row.EditedRaw("column_default");
            if (defaultSQL != null && !string.IsNullOrEmpty(defaultSQL))
            {
                // The base type before any "(" decides quoting. Bit defaults, and date or time
                // defaults that do not start with a digit such as CURRENT_TIMESTAMP, go in bare;
                // everything else is quoted. Example: datetime(6) with CURRENT_TIMESTAMP(6) stays
                // bare, while varchar(20) with abc becomes quoted.
                var lastType = type.ToLower().Split('(')[0];
                var specialType = new List<string> { "time", "date", "timestamp", "datetime", "bit" };
                if (lastType == "bit" || (specialType.Contains(lastType) && !char.IsNumber(defaultSQL.Trim().FirstOrDefault())))
                {
                    query += " DEFAULT " + defaultSQL;
                }
                else
                {
                    query += " DEFAULT " + DatabaseUtils.AddSingleQuote(defaultSQL);
                }
            }

            var columnIsNullable = row.EditedRaw("is_nullable");
            if (columnIsNullable != null && columnIsNullable.ToUpper() == "NO")
            {
                query += " NOT NULL";
            }
            query += " COMMENT " + DatabaseUtils.AddSingleQuote(comment);
            // A null position adds no clause, an empty one means FIRST, and a column name means
            // AFTER that column.
            var position = item.ResolveInsertedStructurePositionAfterColumn(row);
            if (position != null)
            {
                if (position.Length == 0)
                {
                    query += " FIRST";
                }
                else
                {
                    query += " AFTER " + DatabaseUtils.AddBacktickQuote(position);
                }
            }
            return query;
        }

        /// <summary>
        /// Uses the column's original name, not the edited one.
        /// </summary>
        private string AlterColumnDropColumnQuery(SQLItem item, RowInterface row)
        {
            var name = row.Raw("column_name") ?? "";
            var query = "DROP COLUMN " + DatabaseUtils.AddBacktickQuote(name);
            return query;
        }

        /// <summary>
        /// Returns " CHARACTER SET x COLLATE y" from the edited values, leaving out either part
        /// when it is empty. AlterColumnQuery calls it only for text and char types.
        /// </summary>
        private string GetEncoding(RowInterface row)
        {
            var query = "";
            var charSet = row.LastRaw("character_set");
            if (charSet != null && !string.IsNullOrEmpty(charSet))
            {
                query += " CHARACTER SET " + charSet;
            }
            var collation = row.LastRaw("collation");
            if (collation != null && !string.IsNullOrEmpty(collation))
            {
                query += " COLLATE " + collation;
            }
            return query;
        }

        /// <summary>
        /// Replaces the view in place using the latest creation statement, which gets no semicolon
        /// added.
        /// </summary>
        public List<string> AlterTableUpdateViewQuery(SQLItem item)
        {
            var queries = new List<string>();
            queries.Add("CREATE OR REPLACE VIEW " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + " AS " + item.LastCreationStatement);
            return queries;
        }

        /// <summary>
        /// MySQL cannot change a routine's body with ALTER, so the routine is dropped if it exists
        /// and recreated from the latest creation statement. The DROP uses only the unqualified
        /// name.
        /// </summary>
        public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
        {
            var queries = new List<string>();
            queries.Add("DROP " + item.Type.ToUpper() + " IF EXISTS " + DatabaseUtils.AddBacktickQuote(item.Name) + ";");
            queries.Add(item.LastCreationStatement);
            return queries;
        }

        /// <summary>
        /// Uses the index's original name.
        /// </summary>
        private string DropIndexQuery(SQLItem item, RowInterface row)
        {
            var name = row.Raw("index_name") ?? "";
            return "DROP INDEX " + DatabaseUtils.AddBacktickQuote(name);
        }

        /// <summary>
        /// An edited index is replaced by dropping it and adding it again within the same ALTER
        /// TABLE.
        /// </summary>
        private List<string> UpdateIndexQuery(SQLItem item, RowInterface row)
        {
            return new List<string>() { DropIndexQuery(item, row), InsertIndexQuery(item, row) };
        }

        private string InsertIndexQuery(SQLItem item, RowInterface row)
        {
            return DatabaseUtils.BuildMySQLAddIndexClause(item, row);
        }

        /// <summary>
        /// Capability flags that the rest of the program reads: there is no schema level and no
        /// sequences, while functions, indexes, table columns and per-database process filtering
        /// are available.
        /// </summary>
        public bool HasSchema => false;
        public bool HasFunction => true;
        public bool HasSequences => false;
        public bool HasIndex => true;
        public bool HasTableColumn => true;
        public bool CanFilterProcessesInDatabase => true;

        /// <summary>
        /// Character sets in groups; each dictionary maps the charset name used in SQL to a display
        /// label.
        /// </summary>
        public List<Dictionary<string, string>> SupportedEncodings()
        {
            //https://www.unicode.org/Public/UCA/4.0/mysql_utf_chars.html
            return new List<Dictionary<string, string>>() {
                new Dictionary<string,string>() {
                    {"utf8mb4", "utf8mb4 - UTF8 Full Unicode"},
                    {"utf8", "utf8 - UTF8 Unicode BMP"},
                    {"utf16", "utf16 - UTF16 Unicode"},
                    {"utf16le","utf16le - UTF16 Unicode little-endian"},
                    {"utf32", "utf32 - UTF32 Unicode"},
                },
                new Dictionary<string,string>() {
                    {"ucs2", "ucs2 - UCS_2 Unicode"},
                    {"ascii", "ascii - US ASCII"},
                    {"latin1", "latin1 - ISO Latin 1"},
                    {"macroma", "macroma - Mac Roman"},
                },
                new Dictionary<string,string>() {
                    {"cp1250", "cp1250 - Windows Latin 2"},
                    {"latin2", "latin2 - ISO Latin 2"},
                },
                new Dictionary<string,string>() {
                    {"cp1256", "cp1256 - Windows Arabic"},
                    {"greek", "greek - ISO Greek"},
                    {"hebrew", "hebrew - ISO Hebrew"},
                    {"latin5", "latin5 - ISO Turkish" },
                },
                new Dictionary<string, string>() {
                    {"cp1257", "cp1257 - Windows Baltic"},
                    {"cp1251", "cp1251 - Windows Cyrillic"},
                    {"cp1253", "cp1253 - Greek ANSI (WIN1253)" },
                },
                new Dictionary<string, string>() {
                    {"big5", "big5 - Big5 Traditional Chinese"},
                    {"sjis", "sjis - Shift_JIS Japanese"},
                    {"ujis", "ujis - EUC_JP Japanese"},
                    {"euckr", "euckr - EUC_KR Korean"},
                }
            };
        }

        /// <summary>
        /// Returns the requested name when the connection switched to it, returns the input
        /// unchanged when it is empty, and returns an empty string when there is no connection or
        /// the switch failed. Encoding changes only on success.
        /// </summary>
        public string ChangeEncoding(string encoding)
        {
            if (string.IsNullOrEmpty(encoding))
            {
                return encoding;
            }
            if (_connection != null && _connection.ChangeEncoding(encoding))
            {
                Encoding = encoding;
                return encoding;
            }
            return "";
        }

        public string CurrentEncoding()
        {
            return Encoding;
        }

        public bool CanKillQuery => true;
        /// <summary>
        /// Filters information_schema.processlist to sessions running a statement (info not empty)
        /// in the given databases. With no databases it matches sessions whose db is the empty
        /// string.
        /// </summary>
        public List<string> ProcessListQuery(List<string> databases)
        {
            if (databases.Count == 0)
            {
                return new List<string>() { "select * from information_schema.processlist where db = '' AND info <> ''" };
            }
            var databaseSQL = databases.Select(o => StringUtils.SingleQuote(o)).ToList();
            var inside = "IN(" + string.Join(", ", databaseSQL) + ")";
            return new List<string>() { "select * from information_schema.processlist where db " + inside + " AND info <> ''" };
        }

        /// <summary>
        /// Reads the process id from an ID column, or from id when that is null; rows with neither
        /// produce nothing. KILL QUERY stops the running statement but keeps the session.
        /// </summary>
        public List<string> KillProcessQuery(List<RowInterface> rows)
        {
            var queries = new List<string>();
            foreach (var row in rows)
            {
                var id = row.Raw("ID");
                if (id != null)
                {
                    var query = $"KILL QUERY {id};";
                    queries.Add(query);
                }
                else
                {
                    id = row.Raw("id");
                    if (id != null)
                    {
                        var query = $"KILL QUERY {id};";
                        queries.Add(query);
                    }
                }
            }
            return queries;
        }

        /// <summary>
        /// CREATE TABLE ... LIKE copies the table definition including its indexes. With
        /// WillCloneWithData the rows are then copied with INSERT ... SELECT.
        /// </summary>
        public List<string> CloneItemQuery(SQLItem item)
        {
            var queries = new List<string>();
            queries.Add("CREATE TABLE " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.WillCloneWithName) + " LIKE " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + ";");
            if (item.WillCloneWithData)
            {
                queries.Add("INSERT INTO " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.WillCloneWithName) + " SELECT * FROM " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + ";");
            }
            return queries;
        }

        /// <summary>
        /// Foreign keys are parsed from SHOW CREATE TABLE output rather than read from
        /// information_schema.
        /// </summary>
        public string TableForeignKeyQuery(SQLItem item)
        {
            return "SHOW CREATE TABLE " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + ";";
        }

        /// <summary>
        /// Runs the SHOW CREATE TABLE query at once and parses its result into item.ForeignKeys.
        /// </summary>
        public void LoadTableForeignKey(SQLItem item)
        {
            if (_connection == null)
                return;
            var query = TableForeignKeyQuery(item);
            var result = _connection.Execute(new QueryParams(query));
            ApplyTableForeignKey(item, result);
        }

        private void ApplyTableForeignKey(SQLItem item, QueryResultInterface result)
        {
            // Matches each CONSTRAINT ... FOREIGN KEY ... REFERENCES ... clause in the Create
            // Table text of the first row. Each match is then flattened into pipe-separated fields
            // by turning keywords into "|", removing parentheses and turning the remaining spaces
            // into "|".
            var re = @"\s+CONSTRAINT ([^)]*) FOREIGN KEY \([^)]*\) REFERENCES ([^)]*\.)?([^)]*) \([^)]*\)( ON DELETE (RESTRICT|CASCADE|SET NULL|NO ACTION))?( ON UPDATE (RESTRICT|CASCADE|SET NULL|SET DEFAULT|NO ACTION))?";
            var constraints = new List<SQLForeignKey>();
            if (result.Rows.Count > 0)
            {
                foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(result.Rows[0].Raw("Create Table") ?? "", re))
                {
                    // Example: "\n  CONSTRAINT `fk` FOREIGN KEY (`a`, `b`) REFERENCES `p` (`x`,
                    // `y`) ON DELETE CASCADE" becomes s[0] "\n`fk`", s[1] "`a`,`b`", s[2] "`p`",
                    // s[3] "`x`,`y`" and s[4] "ON_DELETE_CASCADE". SET NULL and SET DEFAULT lose
                    // their inner space first, so each stays one field.
                    var s = match.Value.Replace(" FOREIGN KEY ", "|").Replace("  CONSTRAINT ", "").Replace(" REFERENCES ", "|").Replace("(", "").Replace(")", "").Replace(", ", ",").Replace(" ON DELETE ", "|ON_DELETE_").Replace(" ON UPDATE ", "|ON_UPDATE_").Replace("SET NULL", "SETNULL").Replace("SET DEFAULT", "SETDEFAULT").Replace(" ", "|").Split('|');
                    var update_rule = "";
                    var delete_rule = "";
                    // Fields 4 and 5 hold the optional rules in either order, and the
                    // ten-character ON_UPDATE_ or ON_DELETE_ prefix is cut off. A missing rule
                    // becomes NO ACTION, and SETNULL and SETDEFAULT get their space back.
                    if (s.Count() > 4)
                    {
                        var rule1 = s[4];
                        if (rule1.StartsWith("ON_UPDATE_"))
                        {
                            update_rule = rule1.Substring(10);
                        }
                        if (rule1.StartsWith("ON_DELETE_"))
                        {
                            delete_rule = rule1.Substring(10);
                        }
                    }
                    if (s.Count() > 5)
                    {
                        var rule2 = s[5];
                        if (rule2.StartsWith("ON_UPDATE_"))
                        {
                            update_rule = rule2.Substring(10);
                        }
                        if (rule2.StartsWith("ON_DELETE_"))
                        {
                            delete_rule = rule2.Substring(10);
                        }
                    }
                    if (string.IsNullOrWhiteSpace(update_rule))
                    {
                        update_rule = "NO ACTION";
                    }
                    if (update_rule == "SETNULL")
                    {
                        update_rule = "SET NULL";
                    }
                    if (update_rule == "SETDEFAULT")
                    {
                        update_rule = "SET DEFAULT";
                    }
                    if (delete_rule == "")
                    {
                        delete_rule = "NO ACTION";
                    }
                    if (delete_rule == "SETNULL")
                    {
                        delete_rule = "SET NULL";
                    }
                    if (delete_rule == "SETDEFAULT")
                    {
                        delete_rule = "SET DEFAULT";
                    }
                    // s[0] is the constraint name with the newline removed, and s[2] the
                    // referenced table. s[1] holds the FOREIGN KEY column list and s[3] the
                    // REFERENCES column list. A missing field gives an empty value.
                    var childName = s.Count() > 0 ? s[0].Replace("\n", "") : "";
                    var parentName = s.Count() > 2 ? DatabaseUtils.RemoveQuoteAndEscape(s[2]) : "";
                    var parentNames = new List<string>();
                    // A schema-qualified parent such as `db`.`p` is split into its schema and
                    // table names. parentName then keeps only the table name.
                    if (parentName.Contains("`.`"))
                    {
                        parentNames = parentName.Split(new[] { "`.`" }, StringSplitOptions.None).ToList();
                        parentName = parentNames.Last();
                    }

                    var childColumns = s.Count() > 3 ? s[3].Split(',').ToList() : new List<string>();
                    var parentColumns = s.Count() > 1 ? s[1].Split(',').ToList() : new List<string>();

                    // The referenced schema is the first part of a qualified parent name, or the
                    // item's own schema when the parent is unqualified.
                    var constraint = new SQLForeignKey(
                        DatabaseUtils.RemoveQuoteAndEscape(childName),
                        parentNames.FirstOrDefault() ?? item.Schema,
                        parentName,
                        childColumns.Select(col => DatabaseUtils.RemoveQuoteAndEscape(col)).ToList(),
                        item.Schema,
                        item.Name,
                        parentColumns.Select(col => DatabaseUtils.RemoveQuoteAndEscape(col)).ToList(),
                        update_rule,
                        delete_rule)
                    {
                        ParentNames = parentNames,
                    };
                    constraints.Add(constraint);
                }
            }
            // Replaces the item's list as a whole; with no rows it becomes empty.
            item.ForeignKeys = constraints;
        }

        /// <summary>
        /// Adds a position to the CHANGE clause. A null AfterColumn adds none and an empty one
        /// means FIRST. A name is resolved through ResolveStructurePositionAfterColumn, where an
        /// empty result also means FIRST and null adds nothing.
        /// </summary>
        private string AlterColumnSetOrdinalPositionQuery(SQLItem item, RowInterface row)
        {
            // MySQL column ordinal positions are written as "AFTER column_name" or "FIRST".
            var query = AlterColumnQuery(item, row).Trim(';');
            if (row.AfterColumn == null)
            {
                return query;
            }
            if (string.IsNullOrEmpty(row.AfterColumn))
            {
                query += " FIRST";
            }
            else
            {
                var resolvedPosition = item.ResolveStructurePositionAfterColumn(row.AfterColumn);
                if (resolvedPosition != null && resolvedPosition.Length > 0)
                {
                    query += " AFTER " + DatabaseUtils.AddBacktickQuote(resolvedPosition);
                }
                else if (resolvedPosition != null)
                {
                    query += " FIRST";
                }
            }
            return query;
        }

        /// <summary>
        /// Builds a CHANGE clause: old name, new name, type, optional charset and collation, the
        /// null and default part, optional extra, then COMMENT. The original name finds the column
        /// and the edited values supply everything else. A missing original name, new name or type
        /// gives an empty string, which AlterItemQuery skips.
        /// </summary>
        private string AlterColumnQuery(SQLItem item, RowInterface row)
        {
            var comment = row.LastRaw("comment") ?? "";
            var orgColName = row.Raw("column_name");
            if (orgColName == null)
                return "";
            var newColName = row.LastRaw("column_name");
            if (newColName == null)
                return "";
            var colType = row.LastRaw("data_type");
            if (colType == null)
                return "";
            var query = "CHANGE " + DatabaseUtils.AddBacktickQuote(orgColName) + " ";
            var defaultOp = GetDefaultOp(row);
            string encoding;
            if (colType.ToLower().Contains("text") || colType.ToLower().Contains("char"))
            {
                encoding = GetEncoding(row);
            }
            else
            {
                encoding = "";
            }

            var extra = row.LastRaw("extra");
            // CHANGE redefines the whole column, so extra text such as an on update clause is
            // copied back unless it is empty, none or default_generated. The default part ends in
            // a space, so COMMENT follows it directly.
            if (extra != null && !string.IsNullOrEmpty(extra) && extra.ToLower() != "none" && extra.ToLower() != "default_generated")
            {
                query += DatabaseUtils.AddBacktickQuote(newColName) + " " + colType + encoding + " " + defaultOp + extra + " COMMENT " + DatabaseUtils.AddSingleQuote(comment);
            }
            else
            {
                query += DatabaseUtils.AddBacktickQuote(newColName) + " " + colType + encoding + " " + defaultOp + "COMMENT " + DatabaseUtils.AddSingleQuote(comment);
            }

            return query;
        }

        /// <summary>
        /// Returns the NULL or NOT NULL part plus any DEFAULT or AUTO_INCREMENT, always ending in a
        /// space.
        /// </summary>
        private string GetDefaultOp(RowInterface row)
        {
            var query = "";
            var nullOp = "NULL ";
            var isNullable = row.LastRaw("is_nullable");
            if (isNullable != null && isNullable.ToUpper() == "NO")
            {
                nullOp = "NOT NULL ";
            }
            string? defaultValue = null;
            var needQuote = false;
            // A constant of DEFAULT, or a blank one, means no default; any other constant is used
            // raw. A plain value is quoted unless the type is bit or a date or time type whose
            // default does not start with a digit; when the type is missing, the value is quoted.
            var defaultKW = row.Constant("column_default");
            if (defaultKW != null)
            {
                if (defaultKW.ToUpper() != "DEFAULT" && !string.IsNullOrWhiteSpace(defaultKW))
                {
                    defaultValue = defaultKW;
                }
            }
            else
            {
                var colDef = row.LastRaw("column_default");
                if (colDef != null)
                {
                    defaultValue = colDef;
                    var type = row.LastRaw("data_type");
                    if (type != null)
                    {
                        var lastType = type.ToLower().Split('(').FirstOrDefault();
                        if (lastType != null)
                        {
                            var specialType = new List<string> { "date", "datetime", "time", "timestamp" };
                            if (lastType == "bit" || (specialType.Contains(lastType) && !char.IsNumber(colDef.Trim().FirstOrDefault())))
                            {
                                needQuote = false;
                            }
                            else
                            {
                                needQuote = true;
                            }
                        }
                    }
                    else
                    {
                        needQuote = true;
                    }
                }
            }
            if (needQuote)
            {
                defaultValue = DatabaseUtils.AddSingleQuote(defaultValue);
            }
            // Example: a NOT NULL int with plain value 5 gives "NOT NULL DEFAULT " with 5 quoted
            // and a trailing space. Constant auto_increment gives "NOT NULL AUTO_INCREMENT ".
            // Constant NULL on a NOT NULL column gives just "NOT NULL ". A plain value NULL is
            // quoted above, so only a constant reaches that case.
            if (defaultValue != null)
            {
                if (defaultValue.ToLower() == "auto_increment")
                {
                    query = nullOp + "AUTO_INCREMENT ";
                }
                else if (defaultValue == "NULL" && nullOp == "NOT NULL ")
                {
                    query = nullOp ?? "";
                }
                else
                {
                    query = nullOp + "DEFAULT " + defaultValue + " ";
                }
            }
            else
            {
                query = nullOp;
            }
            return query;
        }
        /// <summary>
        /// Capability flags for delete, truncate, creation and user management that the rest of the
        /// program reads.
        /// </summary>
        public bool CanIgnoreForeignKeyOnDelete => true;

        public bool CanCascadeOnDelete => true;

        public bool CanRestartIdentityOnTruncate => false;

        public bool CanCascadeOnTruncate => true;
        public bool ShouldDisableForeignKeyCheck => true;
        public bool CanCreateTable => true;
        public bool CanCreateView => true;
        public bool CanCreateMaterializedView => false;
        public bool CanCreateFunction => true;
        public bool HasUserManagement => true;

        /// <summary>
        /// Maps display labels to version keys.
        /// </summary>
        public Dictionary<string, string> VersionsSupported()
        {
            return new Dictionary<string, string>() {
                { "MySQL 8.0", "ms_8.0"},
                { "MySQL 5.7", "ms_5.7"}
            };
        }

        /// <summary>
        /// Every dump option on offer; the three returned by DumpDatabaseDefaultOptions are a
        /// subset of these.
        /// </summary>
        public List<string> DumpDatabaseOptions()
        {
            return new List<string>() {
                "--enable-cleartext-plugin",
                "--lock-tables=false",
                "--default-character-set=utf8mb4",
                "--add-drop-database",
                "--add-drop-table",
                "--no-data",
                "--single-transaction",
                "--compress",
                "--routines",
                "--column-statistics=0",
                "--no-tablespaces"
            };
        }

        public List<string> DumpDatabaseDefaultOptions()
        {
            return new List<string>() {
                "--compress",
                "--routines",
                "--lock-tables=false"
            };
        }

        /// <summary>
        /// Restore options on offer; the default set is empty.
        /// </summary>
        public List<string> RestoreDatabaseOptions()
        {
            return new List<string>() {
                "--enable-cleartext-plugin",
                "--compress",
                "--force"
            };
        }

        public List<string> RestoreDatabaseDefaultOptions()
        {
            return new List<string>() {
            };
        }

        public bool SupportBackupAndRestore => true;

        public bool AllowAlterColumnPosition => true;

        /// <summary>
        /// Drops the key by its constraint name on the child table, qualified by the child's
        /// schema.
        /// </summary>
        public List<string> AlterTableDeleteContraint(SQLForeignKey key)
        {
            var queries = new List<string>();
            queries.Add($"ALTER TABLE {DatabaseUtils.AddBacktickQuote(key.ChildSchema)}.{DatabaseUtils.AddBacktickQuote(key.ChildName)} DROP FOREIGN KEY {DatabaseUtils.AddBacktickQuote(key.ConstraintName)};");
            return queries;
        }

        /// <summary>
        /// A rule that is empty or NO ACTION adds no clause, which leaves the server default in
        /// place.
        /// </summary>
        public List<string> AlterTableInsertConstraint(SQLForeignKey key)
        {
            var childCols = string.Join(",", key.ChildColumns.Select(column => DatabaseUtils.AddBacktickQuote(column)));
            var parentCols = string.Join(",", key.ParentColumns.Select(column => DatabaseUtils.AddBacktickQuote(column)));
            var query = $"ALTER TABLE {DatabaseUtils.AddBacktickQuote(key.ChildSchema)}.{DatabaseUtils.AddBacktickQuote(key.ChildName)} ADD FOREIGN KEY ({childCols}) REFERENCES {DatabaseUtils.AddBacktickQuote(key.ParentSchema)}.{DatabaseUtils.AddBacktickQuote(key.ParentName)} ({parentCols})";
            if (!string.IsNullOrEmpty(key.OnUpdate) && key.OnUpdate != "NO ACTION")
            {
                query += " ON UPDATE " + key.OnUpdate;
            }
            if (!string.IsNullOrEmpty(key.OnDelete) && key.OnDelete != "NO ACTION")
            {
                query += " ON DELETE " + key.OnDelete;
            }
            return new List<string>() { query + ";" };
        }
        public bool SupportSQLExportOptions => true;
        public bool SupportLimitQueryRowsReturned => true;

        /// <summary>
        /// Sizes in bytes from information_schema for every table in the database; total_size is
        /// data length plus index length.
        /// </summary>
        public List<string> AllTableStatistics(string database, string schema)
        {
            return new List<string>() {
                "SELECT " +
                "table_name AS`name`," +
                "table_comment AS `comment`," +
                "data_length AS `data_size`," +
                "index_length AS `index_size`," +
                "(data_length+index_length) AS `total_size`" +
                "FROM information_schema.TABLES " +
                "WHERE table_schema=" + StringUtils.SingleQuote(database) + ";"
            };
        }
        public List<string> TableStatistic(string database, SQLItem item)
        {
            var queries = new List<string>();
            queries.Add("SELECT " +
                "table_name AS`name`," +
                "table_comment AS `comment`," +
                "data_length AS `data_size`," +
                "index_length AS `index_size`," +
                "(data_length+index_length) AS `total_size`" +
                "FROM information_schema.TABLES " +
                "WHERE table_schema=" + StringUtils.SingleQuote(database) + " AND table_name=" + StringUtils.SingleQuote(item.Name) + ";");
            return queries;
        }

        /// <summary>
        /// Joins tables to COLLATION_CHARACTER_SET_APPLICABILITY on the table collation to get each
        /// table's charset, together with engine and estimated row count. schema is the database
        /// name here.
        /// </summary>
        public List<string> TableOverview(string database, string schema)
        {
            return new List<string>() {
                "SELECT CCSA.character_set_name as charset,T.table_collation as collation,T.engine as engine,T.table_name AS name," +
                "T.table_rows AS estimated_row FROM information_schema.TABLES T,information_schema.COLLATION_CHARACTER_SET_APPLICABILITY CCSA " +
                "WHERE CCSA.collation_name=T.table_collation AND T.TABLE_SCHEMA=" + StringUtils.SingleQuote(schema) + ";"
            };
        }

        /// <summary>
        /// A null edited comment writes an empty string, which clears the comment.
        /// </summary>
        public List<string> AlterTableCommentOnTableQuery(SQLItem item)
        {
            var comment = item.EditedComment ?? "";
            var query = "ALTER TABLE " + StringUtils.Backtick(item.Schema) + "." + StringUtils.Backtick(item.Name) + " " +
                "COMMENT = " + StringUtils.SingleQuote(comment) + ";";
            return new List<string>() { query };
        }
        public bool AllowCommentOnTable => true;

        /// <summary>
        /// Runs the metadata loads one after another on the session. LoadPrimary comes first
        /// because LoadUniqueIndexColumns only looks for unique indexes when no primary key was
        /// found. MetaLoaded is set even when a query failed.
        /// </summary>
        public void LoadItemMetaData(SQLItem item)
        {
            LoadPrimary(item);
            LoadUniqueIndexColumns(item);
            LoadTableForeignKey(item);
            LoadEnum(item);
            LoadVirtualColumns(item);
            item.MetaLoaded = true;
        }

        /// <summary>
        /// Batch form of LoadItemMetaData: it returns queries with callbacks instead of running
        /// them, or null for item types that TableStructureQuery does not cover. The callbacks must
        /// run in list order, because the primary-key callback resets the unique-index cache that
        /// the next callback fills only when no primary key was found.
        /// </summary>
        public List<ItemMetaDataStatement>? ItemMetaDataStatements(SQLItem item)
        {
            var query = TableStructureQuery(item);
            if (query == "")
                return null;

            var queries = new List<ItemMetaDataStatement>();
            queries.Add(
                new ItemMetaDataStatement(
                    TablePrimaryQuery(item),
                    result =>
                    {
                        ApplyPrimary(item, result);
                        item.CachedUniqueIndexColumns = new List<List<string>>();
                    }
                )
            );
            // Unique indexes are queried only for tables.
            if (item.Type == "table")
            {
                queries.Add(new ItemMetaDataStatement(TableUniqueIndexColumnsQuery(item), result =>
                {
                    if (item.Primary == null || item.Primary.Count <= 0)
                    {
                        ApplyUniqueIndexColumns(item, result);
                    }
                }));
            }
            queries.Add(new ItemMetaDataStatement(TableForeignKeyQuery(item), result =>
            {
                ApplyTableForeignKey(item, result);
            }));
            queries.Add(new ItemMetaDataStatement(TableEnumQuery(item), result =>
            {
                ApplyEnum(item, result);
            }));
            // The structure query's result both caches the structure rows and yields the
            // generated-column list.
            queries.Add(new ItemMetaDataStatement(query, result =>
            {
                ApplyVirtualColumns(item, result);
            }));
            return queries;
        }

        private void LoadEnum(SQLItem item)
        {
            if (_connection == null)
                return;
            var query = TableEnumQuery(item);
            var enumRes = _connection.Execute(new QueryParams(query));
            ApplyEnum(item, enumRes);
        }

        private string TableEnumQuery(SQLItem item)
        {
            return "SELECT table_name as table_name,column_name as column_name,column_type as column_type FROM information_schema.columns WHERE table_schema=" + StringUtils.SingleQuote(item.Schema) + " AND table_name=" + StringUtils.SingleQuote(item.Name) + " AND data_type='enum';";
        }

        /// <summary>
        /// Rebuilds DefinedTypes with one entry per enum column. Column_type text such as
        /// enum('a','b') loses its first five characters and its last one, is wrapped in brackets
        /// as ['a','b'], and is parsed into the allowed values. A null type counts as enum() and
        /// gives an empty list.
        /// </summary>
        private void ApplyEnum(SQLItem item, QueryResultInterface enumRes)
        {
            item.DefinedTypes.Clear();
            foreach (RowInterface row in enumRes.Rows)
            {
                var tableName = row.Raw("table_name") ?? "";
                var columnName = row.Raw("column_name") ?? "";
                var columnType = row.Raw("column_type") ?? "enum()";
                var define = StringUtils.ToListOfString("[" + StringUtils.DropLast(StringUtils.DropFirst(columnType, 5), 1) + "]");
                var type = new DatabaseType(item.Schema, columnName, tableName);
                type.Define.AddRange(define);
                item.DefinedTypes.Add(type);
            }
        }

        private void LoadVirtualColumns(SQLItem item)
        {
            if (_connection == null)
                return;
            var query = TableStructureQuery(item);
            var res = _connection.Execute(new QueryParams(query));
            ApplyVirtualColumns(item, res);
        }

        /// <summary>
        /// Stores the structure rows and records the names of generated columns, matched
        /// case-insensitively against VIRTUAL GENERATED and STORED GENERATED in extra.
        /// InsertRowQuery leaves these columns out.
        /// </summary>
        private void ApplyVirtualColumns(SQLItem item, QueryResultInterface res)
        {
            item.CachedStructure = res.Rows;
            var virtualColumns = new List<string> { "VIRTUAL GENERATED", "STORED GENERATED" };
            item.CachedVirtualColumns = item.CachedStructure.FindAll(column =>
            {
                var extra = column.Raw("extra") ?? "";
                return virtualColumns.Contains(extra.ToUpper());
            }).Select(column => column.Raw("column_name") ?? "").ToList();
        }

        /// <summary>
        /// Current schema.name, for statements that address the existing item.
        /// </summary>
        private string NameForQuery(SQLItem item)
        {
            return StringUtils.Backtick(item.Schema) + "." + StringUtils.Backtick(item.Name);
        }

        /// <summary>
        /// Uses LastName, the item's latest name, for statements that create the item.
        /// </summary>
        private string EditedNameForQuery(SQLItem item)
        {
            return StringUtils.Backtick(item.Schema) + "." + StringUtils.Backtick(item.LastName);
        }

        public bool HasTrigger => true;

        /// <summary>
        /// Trigger rows with fixed aliases (name, event, timing, statement, created), which
        /// AlterTableInsertTrigger and AlterTableUpdateTrigger read back.
        /// </summary>
        public List<string>? TableTriggerQuery(SQLItem item)
        {
            var query = "SELECT trigger_name as name,event_manipulation as event,action_timing as timing,action_statement as statement,created as created " +
                "FROM information_schema.triggers WHERE event_object_schema=" + StringUtils.SingleQuote(item.Schema) + " AND event_object_table=" + StringUtils.SingleQuote(item.Name);
            return new List<string>() { query };
        }

        /// <summary>
        /// Creates the trigger only when name, statement, timing and event are all present;
        /// otherwise the list is empty.
        /// </summary>
        public List<string>? AlterTableInsertTrigger(SQLItem item, RowInterface row)
        {
            var queries = new List<string>();
            var name = row.LastRaw("name");
            if (name == null)
                return queries;
            var statement = row.LastRaw("statement");
            if (statement == null)
                return queries;
            var timing = row.LastRaw("timing");
            if (timing == null)
                return queries;
            var evt = row.LastRaw("event");
            if (evt == null)
                return queries;
            var query = "CREATE TRIGGER " + StringUtils.Backtick(name) + " " + timing + " " + evt + " ON " + NameForQuery(item) + " FOR EACH ROW " + statement + ";";
            queries.Add(query);
            return queries;
        }

        /// <summary>
        /// MySQL has no statement that alters a trigger, so the old one is dropped by its original
        /// name and recreated from the edited values unless the row is marked for deletion. If any
        /// field is missing, the list is empty and nothing is dropped.
        /// </summary>
        public List<string>? AlterTableUpdateTrigger(SQLItem item, RowInterface row)
        {
            var queries = new List<string>();
            var orgName = row.Raw("name");
            if (orgName == null)
                return queries;
            var newName = row.LastRaw("name");
            if (newName == null)
                return queries;
            var statement = row.LastRaw("statement");
            if (statement == null)
                return queries;
            var timing = row.LastRaw("timing");
            if (timing == null)
                return queries;
            var evt = row.LastRaw("event");
            if (evt == null)
                return queries;
            var delQuery = "DROP TRIGGER " + StringUtils.Backtick(item.Schema) + "." + StringUtils.Backtick(orgName) + ";";
            queries.Add(delQuery);
            if (!row.WillDelete)
            {
                var query = "CREATE TRIGGER " + StringUtils.Backtick(newName) + " " + timing + " " + evt + " ON " + NameForQuery(item) + " FOR EACH ROW " + statement + ";";
                queries.Add(query);
            }
            return queries;
        }

        /// <summary>
        /// Foreign keys may reference tables in other databases, and items are loaded in full
        /// rather than lazily.
        /// </summary>
        public bool HasCrossDatabaseForeignKey => true;
        public bool HasLazyLoadItems => false;
    }
}
