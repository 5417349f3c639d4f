/*
 * Drives a MySQL-compatible server through the native client library, which it loads with
 * DllImport, and turns editor actions into SQL text or command-line arguments for the dump and
 * restore tools. Connect sets up one native handle with timeouts, local-infile, cleartext-plugin
 * and TLS options, then wraps it in an MS8Connection that every later query goes through. After a
 * successful connect it sets the character set, raises the session timeouts and reads the TLS
 * version and server version into fields. Version then changes password syntax, geometry literals
 * and the check queries, and Encoding ends up in dump headers. Most other members only build
 * strings; the Load* and Apply* pairs fill SQLItem metadata, either by running queries at once or
 * through deferred callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using MelsaVel.Source.Drivers.MySQL;
using MelsaVel.Source.Utils;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.Sync;

namespace MelsaVel.Source.Drivers.MySQL8
{
    /// <summary>
    /// Implements the database, check and batched-metadata interfaces for one server. An instance
    /// holds at most one native handle at a time in _connection, and each new Connect closes the
    /// previous one first.
    /// </summary>
    internal class MS8Database : DatabaseInterface, CheckInterface, ItemMetaDataBatchInterface
    {
        /// <summary>
        /// Relative library path shared by every DllImport below. If the file can't be loaded, or
        /// lacks an entry point, the first call throws, which Connect catches and turns into
        /// _LocalError.
        /// </summary>
        private const string libPath = @"arm64\libmysql8.dll";

        /// <summary>
        /// These numeric values are what reach mysql_options as the option argument, so they have
        /// to line up with the native library's own option numbering. Renumbering or reordering
        /// them would silently set the wrong option.
        /// </summary>
        public enum mysql_option : int
        {
            MYSQL_OPT_CONNECT_TIMEOUT = 0,
            MYSQL_OPT_COMPRESS = 1,
            MYSQL_OPT_NAMED_PIPE = 2,
            MYSQL_INIT_COMMAND = 3,
            MYSQL_READ_DEFAULT_FILE = 4,
            MYSQL_READ_DEFAULT_GROUP = 5,
            MYSQL_SET_CHARSET_DIR = 6,
            MYSQL_SET_CHARSET_NAME = 7,
            MYSQL_OPT_LOCAL_INFILE = 8,
            MYSQL_OPT_PROTOCOL = 9,
            MYSQL_SHARED_MEMORY_BASE_NAME = 10,
            MYSQL_OPT_READ_TIMEOUT = 11,
            MYSQL_OPT_WRITE_TIMEOUT = 12,
            MYSQL_OPT_USE_RESULT = 13,
            MYSQL_REPORT_DATA_TRUNCATION = 14,
            MYSQL_OPT_RECONNECT = 15,
            MYSQL_PLUGIN_DIR = 16,
            MYSQL_DEFAULT_AUTH = 17,
            MYSQL_OPT_BIND = 18,
            MYSQL_OPT_SSL_KEY = 19,
            MYSQL_OPT_SSL_CERT = 20,
            MYSQL_OPT_SSL_CA = 21,
            MYSQL_OPT_SSL_CAPATH = 22,
            MYSQL_OPT_SSL_CIPHER = 23,
            MYSQL_OPT_SSL_CRL = 24,
            MYSQL_OPT_SSL_CRLPATH = 25,
            MYSQL_OPT_CONNECT_ATTR_RESET = 26,
            MYSQL_OPT_CONNECT_ATTR_ADD = 27,
            MYSQL_OPT_CONNECT_ATTR_DELETE = 28,
            MYSQL_SERVER_PUBLIC_KEY = 29,
            MYSQL_ENABLE_CLEARTEXT_PLUGIN = 30,
            MYSQL_OPT_CAN_HANDLE_EXPIRED_PASSWORDS = 31,
            MYSQL_OPT_MAX_ALLOWED_PACKET = 32,
            MYSQL_OPT_NET_BUFFER_LENGTH = 33,
            MYSQL_OPT_TLS_VERSION = 34,
            MYSQL_OPT_SSL_MODE = 35,
            MYSQL_OPT_GET_SERVER_PUBLIC_KEY = 36,
            MYSQL_OPT_RETRY_COUNT = 37,
            MYSQL_OPT_OPTIONAL_RESULTSET_METADATA = 38,
            MYSQL_OPT_SSL_FIPS_MODE = 39,
            MYSQL_OPT_TLS_CIPHERSUITES = 40,
            MYSQL_OPT_COMPRESSION_ALGORITHMS = 41,
            MYSQL_OPT_ZSTD_COMPRESSION_LEVEL = 42,
            MYSQL_OPT_LOAD_DATA_LOCAL_DIR = 43,
            MYSQL_OPT_USER_PASSWORD = 44,
            MYSQL_OPT_SSL_SESSION_DATA = 45,
        }

        /// <summary>
        /// Numbering starts at 1 and the later members count up from it. Connect casts the chosen
        /// member to int and passes it by reference under MYSQL_OPT_SSL_MODE.
        /// </summary>
        public enum mysql_ssl_mode : int
        {
            SSL_MODE_DISABLED = 1,
            SSL_MODE_PREFERRED,
            SSL_MODE_REQUIRED,
            SSL_MODE_VERIFY_CA,
            SSL_MODE_VERIFY_IDENTITY,
        }

        /// <summary>
        /// Mirrors a native result-field record field by field, relying on C#'s default sequential
        /// struct layout. CULong follows the width of C unsigned long on the current platform, so
        /// the pointer and length offsets stay right on both 32-bit-long and 64-bit-long systems.
        /// </summary>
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
        /// Filled by LoadVersion after a successful connect, for example "MySQL 8.0.36". It stays
        /// "" until then, which UpdateUserQuery treats as an older server.
        /// </summary>
        public string Version { get; set; } = "";

        /// <summary>
        /// Error text for failures that happen before a connection object exists. LastError returns
        /// it only while _connection is null.
        /// </summary>
        private string _LocalError = "";

        /// <summary>
        /// The one connection every executing method uses. Close nulls it and Connect replaces it,
        /// even when the connect attempt failed.
        /// </summary>
        private ConnectionInterface _connection;

        /// <summary>
        /// TLS protocol version that LoadTLS reads after connecting. ServerInfo appends it only
        /// when it isn't empty.
        /// </summary>
        private string TLS = "";
        /// <summary>
        /// Character set the session was last set to, by UpdateVariables or ChangeEncoding.
        /// DumpDatabaseHeader writes it into SET NAMES.
        /// </summary>
        private string Encoding = "";

        /// <summary>
        /// Every import below uses the cdecl calling convention and takes or returns raw native
        /// handles as IntPtr. The caller owns those handles and must release them with mysql_close
        /// or mysql_free_result.
        /// </summary>
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mysql_init(IntPtr mysql);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern void mysql_close(IntPtr mysql);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_num_fields(IntPtr result);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern ref MYSQL_FIELD mysql_fetch_field(IntPtr result);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mysql_fetch_row(IntPtr result);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mysql_fetch_lengths(IntPtr result);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern void mysql_free_result(IntPtr result);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_options(IntPtr mysql, mysql_option option, ref int value);
        /// <summary>
        /// String overload of mysql_options, used for the TLS file paths. The .NET string is
        /// marshalled with the default DllImport charset as a null-terminated C string.
        /// </summary>
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_options(IntPtr mysql, mysql_option option, string value);
        /// <summary>
        /// Returns the handle on success and a null pointer on failure. Connect checks only for
        /// non-zero and then reads the error through the connection object.
        /// </summary>
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mysql_real_connect(IntPtr mysql, string host, string user, string password, string db, uint port, string sock, ulong flag);
        /// <summary>
        /// Takes the query as bytes plus an explicit length, so the text is encoded by the caller
        /// rather than marshalled as a C string.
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
        public static extern int mysql_affected_rows (IntPtr mysql);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mysql_error(IntPtr mysql);

        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mysql_get_ssl_cipher(IntPtr mysql);

        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_errno(IntPtr mysql);

        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_set_character_set(IntPtr mysql, string charset);

        /// <summary>
        /// Writes the escaped form of utfBuffer into buffer. The caller sizes buffer and passes the
        /// input length in bytes.
        /// </summary>
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_real_escape_string(IntPtr mysql, byte[] buffer, byte[] utfBuffer, uint length);

        /// <summary>
        /// LoadItems builds the Functions section only when EnableFunctionSection is true;
        /// otherwise that section comes back empty.
        /// </summary>
        public bool EnableFunctionSection { get; set; } = false;
        public bool EnableSequenceSection { get; set; } = false;

        /// <summary>
        /// Returns true only when mysql_real_connect produced a handle. On every failure path it
        /// returns false and leaves a message reachable through LastError. The native handle is
        /// configured fully before the single connect call, because these options have to be set
        /// before that call. Exceptions from the native layer are caught here, so callers never see
        /// them.
        /// </summary>
        public bool Connect(ConnectionParams p)
        {
            // An empty port stops here before any native call. A non-empty port that doesn't parse
            // falls back to 3306 further down instead.
            if (p.Port == "")
            {
                _LocalError = "Port can be empty";
                return false;
            }

            try
            {
                // Passing IntPtr.Zero asks the library to allocate a new handle; a zero result
                // means it could not. No handle exists yet at this point, so there is nothing to
                // close.
                var mysql = mysql_init(IntPtr.Zero);
                if (mysql == IntPtr.Zero)
                {
                    _LocalError = "Cannot connect to MySQL. The native MySQL library may be missing or incompatible.";
                    return false;
                }

                // TryParse failure, for example "abc" or "-1", leaves port at 3306. The value is
                // used only on the TCP path.
                if (!uint.TryParse(p.Port, out uint port))
                {
                    port = 3306;
                }

                // The read and write timeouts share one variable, set to 6000, while the connect
                // timeout is 20. Each value is passed by reference because that overload takes ref
                // int.
                var writeTimeout = 6000;
                var connectTimeout = 20;
                mysql_options(mysql, MS8Database.mysql_option.MYSQL_OPT_CONNECT_TIMEOUT, ref connectTimeout);
                mysql_options(mysql, MS8Database.mysql_option.MYSQL_OPT_READ_TIMEOUT, ref writeTimeout);
                mysql_options(mysql, MS8Database.mysql_option.MYSQL_OPT_WRITE_TIMEOUT, ref writeTimeout);

                // Both branches set the option explicitly, 1 or 0, so the handle never falls back
                // to the library's own default for local infile.
                if (p.OtherOptions.Contains("MYSQL_OPT_LOCAL_INFILE"))
                {
                    var use = 1;
                    mysql_options(mysql, MS8Database.mysql_option.MYSQL_OPT_LOCAL_INFILE, ref use);
                }
                else
                {
                    var use = 0;
                    mysql_options(mysql, MS8Database.mysql_option.MYSQL_OPT_LOCAL_INFILE, ref use);
                }

                // Same explicit on/off pattern for the cleartext authentication plugin, driven by
                // a marker in OtherOptions.
                if (p.OtherOptions.Contains("LIBMYSQL_ENABLE_CLEARTEXT_PLUGIN"))
                {
                    var use = 1;
                    mysql_options(mysql, mysql_option.MYSQL_ENABLE_CLEARTEXT_PLUGIN, ref use);
                }
                else
                {
                    var use = 0;
                    mysql_options(mysql, mysql_option.MYSQL_ENABLE_CLEARTEXT_PLUGIN, ref use);
                }

                // The nested conditional maps four MySQLTlsMode values one-to-one. Any other
                // value, including an out-of-range integer, becomes SSL_MODE_PREFERRED.
                var tlsMode = (MySQLTlsMode)p.TLSMode;
                var sslMode = tlsMode == MySQLTlsMode.Disabled
                    ? mysql_ssl_mode.SSL_MODE_DISABLED
                    : tlsMode == MySQLTlsMode.Required
                        ? mysql_ssl_mode.SSL_MODE_REQUIRED
                        : tlsMode == MySQLTlsMode.VerifyCA
                            ? mysql_ssl_mode.SSL_MODE_VERIFY_CA
                            : tlsMode == MySQLTlsMode.VerifyIdentity
                                ? mysql_ssl_mode.SSL_MODE_VERIFY_IDENTITY
                                : mysql_ssl_mode.SSL_MODE_PREFERRED;

                var ssl = (int)sslMode;
                // A non-zero return means the library refused the mode. The handle is closed here
                // because it hasn't been stored in _connection yet, so Close would not reach it.
                if (mysql_options(mysql, MS8Database.mysql_option.MYSQL_OPT_SSL_MODE, ref ssl) != 0)
                {
                    mysql_close(mysql);
                    _LocalError = "Could not configure the MySQL SSL mode.";
                    return false;
                }

                // SyncFiles.NativeOpenPath may set this through its ref argument. Whatever it
                // holds is removed right after the connect call returns.
                string nativeOpenFolder = null;

                // ssl
                if (tlsMode != MySQLTlsMode.Disabled && p.TLSPaths != null)
                {
                    int index = 0;
                    foreach(var path in p.TLSPaths)
                    {
                        var file = path.ToString();
                        // A path that doesn't exist is skipped, but index still advances, so a
                        // missing key file does not shift the certificate into the key slot. For
                        // example, ["", "cert.pem", "ca.pem"] sets only the certificate and the
                        // CA.
                        if (File.Exists(file))
                        {
                            switch (index)
                            {
                                case 0:
                                    mysql_options(mysql, mysql_option.MYSQL_OPT_SSL_KEY, SyncFiles.NativeOpenPath(file, "ssl-key", ref nativeOpenFolder));
                                    break;
                                case 1:
                                    mysql_options(mysql, mysql_option.MYSQL_OPT_SSL_CERT, SyncFiles.NativeOpenPath(file, "ssl-cert", ref nativeOpenFolder));
                                    break;
                                case 2:
                                    mysql_options(mysql, mysql_option.MYSQL_OPT_SSL_CA, SyncFiles.NativeOpenPath(file, "ssl-ca", ref nativeOpenFolder));
                                    break;
                            }
                        }
                        index++;
                    }
                }

                var result = false;

                // With UseSock == 1, Host is read as the socket or pipe path: host is null, the
                // port is 0 and Host goes in the socket argument. Otherwise host and port are used
                // and the socket is null.
                if (p.UseSock == 1)
                {
                    if (String.IsNullOrWhiteSpace(p.Host))
                    {
                        FindSocketOrPipe();
                    }

                    // Both connect calls pass the same client flag value, 0x00010000.
                    result = mysql_real_connect(mysql, null, p.User, p.Pass, p.Db, 0, p.Host, 0x00010000) != IntPtr.Zero;
                }
                else
                {
                    result = mysql_real_connect(mysql, p.Host, p.User, p.Pass, p.Db, port, null, 0x00010000) != IntPtr.Zero;
                }

                // Runs whether the connect succeeded or failed, once the files are no longer
                // needed by the native call.
                SyncFiles.RemoveNativeOpenFolder(nativeOpenFolder);

                // Closes the previous native handle, if any, before the new one replaces it, so at
                // most one handle stays open per instance.
                Close();
                // The new handle is stored even when result is false. That lets LastError return
                // the connection's own error string for a failed login rather than _LocalError.
                _connection = new MS8Connection()
                {
                    Pt = mysql,
                    IsBusy = false
                };

                // UpdateVariables runs first so the session character set is in place before
                // LoadTLS and LoadVersion query the server.
                if (result==true)
                {
                    UpdateVariables(mysql,p);
                    TLS = LoadTLS();
                    Version = LoadVersion();
                }

                return result;
            }
            catch (Exception ex) // Entrypoint not found, native library not found, dll versions not matching, etc...
            {
                this._LocalError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sets the session character set, then reads SHOW VARIABLES and raises interactive_timeout
        /// and wait_timeout to 28800 when the server reports less. It returns early when there is
        /// no connection.
        /// </summary>
        private void UpdateVariables(IntPtr mysql, ConnectionParams p)
        {
            if (_connection == null) return;

            // Defaults to utf8mb4 unless the connection parameters name an encoding. The name is
            // passed to the native library as given.
            var charset = "utf8mb4";
            if (!string.IsNullOrEmpty(p.DatabaseEncoding))
            { 
                charset = p.DatabaseEncoding;
            }

            var result = mysql_set_character_set(mysql, charset);

            Encoding = charset;

            // A non-zero result means the requested character set was rejected. The session then
            // falls back to utf8, and Encoding records the fallback so dump headers match.
            if (result != 0)
            {
                mysql_set_character_set(mysql, "utf8");
                Encoding = "utf8";
            }

            // SHOW VARIABLES returns name and value pairs, so column 0 is read as the name and
            // column 1 as the value.
            var res = _connection.Execute(new QueryParams("SHOW VARIABLES", QueryType.Data, "", null, QuerySyntax.Command));

            var hasInteractiveTimeout = false;
            var interavtiveTimeout = 0;
            
            var waitTimeout = 0;

            // Names are compared in lowercase. Both variables set the same hasInteractiveTimeout
            // flag, and each SET below requires that flag.
            foreach (var row in res.Rows)
            {
                var name = row.Raw(0);
                var value = row.Raw(1);

                if (name?.ToLower() == "interactive_timeout")
                {
                    hasInteractiveTimeout = true;
                    try
                    {
                        // A value that doesn't parse leaves the variable at 0, which is below
                        // 28800, so the SET below is still issued.
                        interavtiveTimeout = int.Parse(value);
                    }
                    catch { }
                }

                if (name?.ToLower() == "wait_timeout")
                {
                    hasInteractiveTimeout = true;
                    try
                    {
                        waitTimeout = int.Parse(value);
                    }
                    catch { }
                }
            }

            // The non-short-circuit & evaluates both operands; for booleans the result is the same
            // as &&. For example, a reported wait_timeout of 600 issues SET wait_timeout=28800,
            // while 28800 or more issues nothing.
            if (interavtiveTimeout < 28800 & hasInteractiveTimeout)
            {
                _connection.Execute(new QueryParams("SET interactive_timeout=28800", QueryType.Data, "", null, QuerySyntax.Command));
            }

            if (waitTimeout < 28800 & hasInteractiveTimeout)
            {
                _connection.Execute(new QueryParams("SET wait_timeout=28800", QueryType.Data, "", null, QuerySyntax.Command));
            }
        } 

        /// <summary>
        /// Returns the first entry in a fixed list that File.Exists reports as present, and
        /// otherwise the TCP default string. The TCP string is also the first entry, so the
        /// fallback and the first list item agree.
        /// </summary>
        private string FindSocketOrPipe()
        {
            var list = new List<string>();
            list.Add("tcp://127.0.0.1:3306");
            list.Add("\\\\.\\pipe\\MySQL");
            list.Add("C:\\Program Files\\MySQL\\MySQL Server\\my.ini");
            list.Add("C:\\ProgramData\\MySQL\\MySQL Server\\my.ini");
            list.Add("C:\\xampp\\mysql\\bin\\mysql.exe");
            return list.Find((string o) => File.Exists(o)) ?? "tcp://127.0.0.1:3306";
        }

        /// <summary>
        /// Safe to call repeatedly: the native handle is closed only when it is non-zero, and Pt is
        /// zeroed afterwards so a second call doesn't close it again.
        /// </summary>
        public void Close()
        {
            if (_connection is MS8Connection conn && conn.Pt != IntPtr.Zero)
            {
                mysql_close(conn.Pt);
                conn.Pt = IntPtr.Zero;
            }
            _connection = null;
        }


        /// <summary>
        /// Runs SELECT 1 and treats a status of 0 as alive. No connection or a null result returns
        /// false.
        /// </summary>
        public bool Ping()
        {
            if (_connection != null)
            {
                var res = _connection.Execute(new QueryParams("SELECT 1;", QueryType.Data, "", null, QuerySyntax.Command));
                if (res != null)
                {
                    return res.Status == 0;
                }
            }
            return false;
        }

        /// <summary>
        /// Once a connection object exists, even one from a failed connect, the error comes from
        /// that connection instead of _LocalError.
        /// </summary>
        public string LastError()
        {
            if (this._connection == null) return this._LocalError;
            return this._connection.ErrorString();
        }

        public ConnectionInterface Connection()
        {
            return _connection;
        }

        /// <summary>
        /// Returns null both when there is no connection and when it is busy. Callers can't tell
        /// the two cases apart from the return value alone.
        /// </summary>
        public ConnectionInterface AvailableConnection()
        {
            if (_connection == null || _connection.IsBusy == true)
            {
                return null;
            }
            return _connection;
        }

        /// <summary>
        /// Column types offered for table editing. The capacity of 37 matches the number of
        /// entries.
        /// </summary>
        public List<string> DataTypes()
        {
            return new List<string>(37)
            {
                "TINYINT",
                "SMALLINT",
                "MEDIUMINT",
                "INT",
                "BIGINT",
                "FLOAT",
                "DOUBLE",
                "DECIMAL",
                "BIT",
                "BOOLEAN",
                "UNSIGNED",
                "ENUM",
                "TINYTEXT",
                "TEXT",
                "VARCHAR(255)",
                "MEDIUMTEXT",
                "LONGTEXT",
                "TINYBLOB",
                "MEDIUMBLOB",
                "BLOB",
                "LONGBLOB",
                "CHAR",
                "BINARY",
                "GEOMETRY",
                "POINT",
                "LINESTRING",
                "POLYGON",
                "MULTIPOINT",
                "MULTILINESTRING",
                "MULTIPOLYGON",
                "GEOMETRYCOLLECTION",
                "JSON",
                "DATE",
                "DATETIME",
                "TIMESTAMP",
                "TIME",
                "YEAR"
            };
        }

        /// <summary>
        /// The null entries sit between groups of related operators, splitting the 23 entries into
        /// seven groups. The capacity of 23 counts those nulls too.
        /// </summary>
        public List<object> Operators()
        {
            var res = new List<object>(23)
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
            return res;
        }

        /// <summary>
        /// Returns null without a connection; otherwise the connection reports the cipher.
        /// </summary>
        public string SSLCipher()
        {
            if (_connection != null)
            {
                return _connection.SSLCipher();
            }
            return null;
        }

        /// <summary>
        /// Combines the two fields LoadVersion and LoadTLS set, for example "MySQL 8.0.36 :
        /// TLSv1.3", or just the version when no TLS version was read.
        /// </summary>
        public string ServerInfo()
        {
            if (TLS != "")
            {
                return Version + " : " + TLS;
            }
            return Version;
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
        /// Backtick, the identifier quote character used by AddQuote.
        /// </summary>
        public string EscapeChar()
        {
            return "`";
        }

        /// <summary>
        /// Without a connection the value comes back unchanged, so any query text built while
        /// disconnected carries unescaped input.
        /// </summary>
        public string Escape(string value)
        {
            if (_connection == null) return value;
            return _connection.Escape(value);
        }

        /// <summary>
        /// The connection's Escape is applied before wrapping in backticks when a connection
        /// exists; otherwise the raw value is wrapped.
        /// </summary>
        public string AddQuote(string value)
        {
            string escape = this.EscapeChar();

            if (_connection != null)
            {
                string escaped = _connection.Escape(value);
                return escape + escaped + escape;
            }

            return escape + value + escape;
        }

        /// <summary>
        /// The database name goes through AddBacktickQuote. InsertRowsQuery and RenameItemQuery
        /// write unqualified table names, so they depend on the database chosen here.
        /// </summary>
        public SQLResponse UseDatabase(string database)
        {
            if (_connection == null)
            {
                return new SQLResponse(false, "Could not connection to database");
            }

            var res = _connection.Execute(new QueryParams("USE " + DatabaseUtils.AddBacktickQuote(database) + ";", QueryType.Data, "", null, QuerySyntax.Command));

            return new SQLResponse(res.Status == ExecuteStatus.Success, res.Message);
        }

        /// <summary>
        /// The encoding "Default" leaves out the character-set and collation clauses. Any other
        /// value writes both, each wrapped by AddBacktickQuote.
        /// </summary>
        public SQLResponse CreateDatabase(string database, string encoding, string collation)
        {
            if (_connection == null)
            {
                return new SQLResponse(false, "Could not connection to database");
            }
            string query;
            if (encoding == "Default")
            {
                query = "CREATE DATABASE " + DatabaseUtils.AddBacktickQuote(database) + ";";
            }
            else
            {
                query = "CREATE DATABASE " + DatabaseUtils.AddBacktickQuote(database) + " DEFAULT CHARACTER SET = " + DatabaseUtils.AddBacktickQuote(encoding) + " DEFAULT COLLATE = " + DatabaseUtils.AddBacktickQuote(collation) + ";";
            }
            var res = _connection.Execute(new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command));

            return new SQLResponse(res.Status == ExecuteStatus.Success, res.Message);
        }

        public SQLResponse DropDatabase(string database)
        {
            if (_connection == null)
            {
                return new SQLResponse(false, "Could not connection to database");
            }

            var res = _connection.Execute(new QueryParams("DROP DATABASE " + DatabaseUtils.AddBacktickQuote(database) + ";", QueryType.Data, "", null, QuerySyntax.Command));

            return new SQLResponse(res.Status == ExecuteStatus.Success, res.Message);
        }

        /// <summary>
        /// Has no SQL effect and always reports success: this driver treats a database as its own
        /// single schema, which matches HasSchema being false and LoadSchemas returning the
        /// database name.
        /// </summary>
        public SQLResponse CreateSchema(string schema)
        {
            return new SQLResponse(true, "");
        }

        /// <summary>
        /// Lists tables and views of one database as SQLItems whose identifier is "database.name",
        /// sorted by name. The schema parameter and lazyLoadItem don't affect the result.
        /// </summary>
        public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            var listQuery = TableListingQuery(databaseName);

            var res = conn.Execute(new QueryParams(listQuery, QueryType.Data, "", null, QuerySyntax.Command));

            var tables = new List<SQLItem>();

            // If SHOW FULL TABLES fails or returns no columns, the same two facts are read from
            // information_schema.tables. The rest of the method reads name from column 0 and type
            // from column 1 either way.
            if (res.Status == ExecuteStatus.Failure || res.Columns.Count == 0)
            {
                listQuery = "SELECT table_name, table_type FROM information_schema.tables WHERE table_schema = " + databaseName.SingleQuote() + ";";
                res = conn.Execute(new QueryParams(listQuery, QueryType.Data, "", null, QuerySyntax.Command));
            }

            foreach (var row in res.Rows)
            {
                var name = row.Raw(0) ?? "";
                var schema = databaseName;
                var identifier = schema + "." + name;
                var rawType = row.Raw(1) ?? "";
                // The type is lowercased before matching: "VIEW" becomes view, and "BASE TABLE"
                // and anything else, such as "SYSTEM VIEW" or an empty string, become table.
                var type = rawType?.ToLower() switch
                {
                    "view" => "view",
                    "base table" => "table",
                    _ => "table",
                };
                var item = new SQLItem(identifier, schema, name, type, this);
                tables.Add(item);
            }

            return tables.OrderBy((SQLItem o) => o.Name).ToList();
        }

        /// <summary>
        /// Always returns two sections, Functions first and Tables second. Functions stays empty
        /// unless EnableFunctionSection is set.
        /// </summary>
        public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            var functions = new SQLItemSection("Functions");
            var tables = new SQLItemSection("Tables");

            if (this.EnableFunctionSection)
            {
                var functionQuery = FunctionListingQuery(databaseName);
                var res = conn.Execute(new QueryParams(functionQuery, QueryType.Data, "", null, QuerySyntax.Command));
                foreach (var row in res.Rows)
                {
                    // Columns are read by the aliases that FunctionListingQuery gives them, so
                    // renaming an alias there breaks this mapping. Missing values become "".
                    var name = row.Raw("function_name") ?? "";
                    var schema = row.Raw("function_schema") ?? "";
                    var type = row.Raw("function_type")?.ToLower() ?? "";
                    var identifier = schema + "." + name;
                    var args = row.Raw("args") ?? string.Empty;
                    var item = new SQLItem(identifier, schema, name, type, this)
                    {
                        Args = args
                    };
                    functions.Members.Add(item);
                }
            }

            // The table list comes from LoadTables and is already sorted; the function list is
            // sorted on the next line.
            tables.Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem);

            functions.Members = functions.Members.OrderBy((SQLItem o) => o.Name).ToList();

            return new List<SQLItemSection>(2) { functions, tables };
        }

        /// <summary>
        /// Runs the primary-key query at once on the stored connection and applies it. Item.Primary
        /// is replaced even when the query failed, leaving an empty list in that case.
        /// </summary>
        public SQLResponse LoadPrimary(SQLItem item)
        {
            if (_connection == null)
            {
                return new SQLResponse(false, "Could not connection to database");
            }

            var primaryRes = _connection.Execute(new QueryParams(TablePrimaryQuery(item), QueryType.Data, "", null, QuerySyntax.Command));

            ApplyPrimary(item, primaryRes);

            return new SQLResponse(primaryRes.Status == ExecuteStatus.Success, primaryRes.Message);
        }

        /// <summary>
        /// Reads the PRIMARY index columns ordered by seq_in_index, so a composite key keeps its
        /// declared column order, for example (order_id, line_no).
        /// </summary>
        private string TablePrimaryQuery(SQLItem item)
        {
            return "SELECT column_name as column_name FROM information_schema.statistics WHERE table_schema = " + item.Schema.AddSingleQuote() + " AND table_name = " + item.Name.AddSingleQuote() + " AND index_name = " + "'PRIMARY' ORDER BY seq_in_index ASC;";
        }

        /// <summary>
        /// Rebuilds item.Primary from scratch each call, skipping rows whose column_name is null.
        /// </summary>
        private void ApplyPrimary(SQLItem item, QueryResultInterface primaryRes)
        {
            item.Primary = new List<string>();
            foreach (var row in primaryRes.Rows)
            {
                var key = row.Raw("column_name");
                if (key != null)
                {
                    item.Primary.Add(key);
                }

                var primaryConstraintName = row.Raw("constraint_name");
                item.PrimaryConstraint = primaryConstraintName; // just use the last primary key name...
            }
        }

        /// <summary>
        /// Always resets CachedUniqueIndexColumns to an empty list first, so callers never see
        /// stale data. It loads unique indexes only for tables with no primary key; a null Primary
        /// counts as none, because null &gt; 0 is false.
        /// </summary>
        private void LoadUniqueIndexColumns(SQLItem item)
        {
            item.CachedUniqueIndexColumns = new List<List<string>>();
            if (_connection == null || item.Type != "table" || item.Primary?.Count > 0)
            {
                return;
            }

            var uniqueRes = _connection.Execute(new QueryParams(TableUniqueIndexColumnsQuery(item), QueryType.Data, "", null, QuerySyntax.Command));
            ApplyUniqueIndexColumns(item, uniqueRes);
        }

        private string TableUniqueIndexColumnsQuery(SQLItem item)
        {
            return "SELECT index_name AS index_name, column_name AS column_name FROM information_schema.statistics WHERE table_schema = " + item.Schema.AddSingleQuote() + " AND table_name = " + item.Name.AddSingleQuote() + " AND non_unique = 0 AND index_name <> 'PRIMARY' ORDER BY index_name ASC, seq_in_index ASC;";
        }

        /// <summary>
        /// Rows arrive ordered by index name then position, so consecutive rows with the same name
        /// form one index. For example, (u1,a), (u1,b), (u2,null), (u2,c) yields u1 = [a,b]; u2 is
        /// emptied by the null column, c is then ignored, and the final filter drops u2, leaving
        /// [[a,b]].
        /// </summary>
        private void ApplyUniqueIndexColumns(SQLItem item, QueryResultInterface res)
        {
            // A failed query leaves the empty list set earlier rather than clearing it again.
            if (res.Status != ExecuteStatus.Success)
            {
                return;
            }

            var cachedUniqueIndexColumns = new List<List<string>>();
            string currentIndexName = null;
            List<string> currentColumns = null;

            foreach (var row in res.Rows)
            {
                var indexName = row.Raw("index_name");
                if (indexName == null || string.IsNullOrEmpty(indexName))
                {
                    continue;
                }

                // Only a change of name starts a new list. After a null column has set
                // currentColumns to null, later rows of the same index find no list to add to.
                if (indexName != currentIndexName)
                {
                    currentIndexName = indexName;
                    currentColumns = new List<string>();
                    cachedUniqueIndexColumns.Add(currentColumns);
                }

                var columnName = row.Raw("column_name");
                // A missing column name, as an expression-based index may produce, disqualifies
                // the whole index rather than keeping a partial column list.
                if (columnName == null || string.IsNullOrEmpty(columnName))
                {
                    currentColumns?.Clear();
                    currentColumns = null;
                    continue;
                }

                currentColumns?.Add(columnName);
            }

            item.CachedUniqueIndexColumns = cachedUniqueIndexColumns.FindAll((index) => index.Count > 0);
        }

        /// <summary>
        /// Views are read from INFORMATION_SCHEMA.VIEWS with the body aliased as create_statement.
        /// Any other type goes through SHOW CREATE followed by the uppercased type, for example
        /// SHOW CREATE TABLE `db`.`t`.
        /// </summary>
        public string TableCreationQuery(SQLItem item)
        {
            if (item.Type == "view")
            {
                return "SELECT VIEW_DEFINITION as create_statement FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_SCHEMA=" + item.Schema.SingleQuote() + " AND " + "TABLE_NAME=" + item.Name.SingleQuote() + ";";
            }

            return "SHOW CREATE " + item.Type.ToUpper() + " " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + ";";
        }

        /// <summary>
        /// Returns empty lists here, as does TableSequenceAndDefineTypeStatements below.
        /// </summary>
        public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, bool dumpCompatible, bool includeSequencesAndDefineTypes = true)
        {
            return new List<string>();
        }

        public (List<string>, List<string>) TableSequenceAndDefineTypeStatements(SQLItem item, QueryResultInterface res)
        {
            return (new List<string>(), new List<string>());
        }

        /// <summary>
        /// Single-quoted name and schema; the aliases comment, rows_count, auto_increment and
        /// created_at are the names the result is read by.
        /// </summary>
        public string TableInfoQuery(SQLItem item)
        {
            return "SELECT table_comment as comment,table_rows as rows_count,auto_increment as auto_increment,create_time as created_at FROM information_schema.tables WHERE TABLE_NAME = " + item.Name.SingleQuote() + " AND " + "TABLE_SCHEMA = " + item.Schema.SingleQuote() + ";";
        }

        public string DumpDatabaseHeader()
        {
            return "/*!40101 SET @OLD_CHARACTER_SET_CLIENT=@@CHARACTER_SET_CLIENT */;\n/*!40101 SET @OLD_CHARACTER_SET_RESULTS=@@CHARACTER_SET_RESULTS */;\n/*!40101 SET @OLD_COLLATION_CONNECTION=@@COLLATION_CONNECTION */;" + "\n/*!40101 " + "SET NAMES " + this.Encoding + " */;\n/*!40014 SET @OLD_UNIQUE_CHECKS=@@UNIQUE_CHECKS, UNIQUE_CHECKS=0 */;\n/*!40014 SET @OLD_FOREIGN_KEY_CHECKS=@@FOREIGN_KEY_CHECKS, FOREIGN_KEY_CHECKS=0 */;\n/*!40101 SET @OLD_SQL_MODE=@@SQL_MODE, SQL_MODE='NO_AUTO_VALUE_ON_ZERO' */;\n/*!40111 SET @OLD_SQL_NOTES=@@SQL_NOTES, SQL_NOTES=0 */;\n\n";
        }

        public string DumpDatabaseFooter()
        {
            return "\n\n/*!40101 SET SQL_MODE=@OLD_SQL_MODE */;\n/*!40014 SET FOREIGN_KEY_CHECKS=@OLD_FOREIGN_KEY_CHECKS */;\n/*!40014 SET UNIQUE_CHECKS=@OLD_UNIQUE_CHECKS */;\n/*!40101 SET CHARACTER_SET_CLIENT=@OLD_CHARACTER_SET_CLIENT */;\n/*!40101 SET CHARACTER_SET_RESULTS=@OLD_CHARACTER_SET_RESULTS */;\n/*!40101 SET COLLATION_CONNECTION=@OLD_COLLATION_CONNECTION */;\n/*!40111 SET SQL_NOTES=@OLD_SQL_NOTES */;";
        }

        /// <summary>
        /// Builds the TLS part of a command line for the client tools. It always begins with
        /// --ssl-mode and uses the same fixed positions as Connect: 0 key, 1 certificate, 2 CA.
        /// Each flag ends with a space so the caller can append further arguments.
        /// </summary>
        private string SSLMode(ConnectionParams p)
        {
            var sslMode = "--ssl-mode=" + MySQLTls.CommandLineMode(p.TLSMode) + " ";
            var args = "";
            if (p.TLSMode != (int)MySQLTlsMode.Disabled && p.TLSPaths != null)
            {
                for (int x = 0; x < p.TLSPaths.Count; x++)
                {
                    var path = p.TLSPaths[x].ToString();
                    if (File.Exists(path))
                    {
                        switch (x)
                        {
                            case 0:
                                args += "--ssl-key=" + path.SingleQuote() + " ";
                                break;
                            case 1:
                                args += "--ssl-cert=" + path.SingleQuote() + " ";
                                break;
                            case 2:
                                args += "--ssl-ca=" + path.SingleQuote() + " ";
                                break;
                        }
                    }
                }
            }
            return sslMode + args;
        }

        /// <summary>
        /// Returns two entries: a tool label of the form restore_{version}, and the argument
        /// string. The four branches differ only in whether a password is present and whether the
        /// socket or host and port are used. filePath and gzip don't appear in the arguments.
        /// </summary>
        public List<string> RestoreDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            var sslMode = SSLMode(p);

            if (string.IsNullOrEmpty(password))
            {
                if (useSocket)
                {
                    return new List<string>()
                    {
                        $"restore_{version}",
                        $"{sslMode} --protocol=socket " + $"-S {DatabaseUtils.AddSingleQuote(socket)} " + $"-u {user} " + string.Join(" ", options) + " " + $"{DatabaseUtils.AddDoubleQuote(database)}"
                    };
                }

                return new List<string>()
                {
                    $"restore_{version}",
                    $"{sslMode} " + $"-h {host} " + $"-P {port} " + $"-u {user} " + string.Join(" ", options) + " " + $"{DatabaseUtils.AddDoubleQuote(database)}"
                };
            }

            // The password follows -p with no space, as the MySQL client tools require; with a
            // space between them the tools would prompt for a password and read the next word as
            // the database.
            if (useSocket)
            {
                return new List<string>()
                {
                    $"restore_{version}",
                    $"{sslMode} --protocol=socket " + $"-S {DatabaseUtils.AddSingleQuote(socket)} " + $"-u {user} " + $"-p{DatabaseUtils.AddEscapeQuote(password)} " + string.Join(" ", options) + " " + $"{DatabaseUtils.AddDoubleQuote(database)}"
                };
            }

            return new List<string>()
            {
                $"restore_{version}",
                $"{sslMode} " + $"-h {host} " + $"-P {port} " + $"-u {user} " + $"-p{DatabaseUtils.AddEscapeQuote(password)} " + string.Join(" ", options) + " " + $"{DatabaseUtils.AddDoubleQuote(database)}"
            };
        }

        /// <summary>
        /// Same two-entry shape as RestoreDatabaseCommand, labelled dump_{version}. The output path
        /// goes in --result-file, and gzip hands the whole command over to
        /// DatabaseUtils.MySQLGzipBackupCommand.
        /// </summary>
        public List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            var sslMode = SSLMode(p);

            if (gzip)
            {
                return DatabaseUtils.MySQLGzipBackupCommand(sslMode, user, password, host, port, useSocket, socket, database, options, version);
            }

            if (string.IsNullOrEmpty(password))
            {
                if (useSocket)
                {
                    return new List<string>()
                    {
                        $"dump_{version}",
                        $"{sslMode} --result-file={DatabaseUtils.AddDoubleQuote(filePath)} --protocol=socket " + $"-S {DatabaseUtils.AddSingleQuote(socket)} " + $"-u {user} " + string.Join(" ", options) + " " + $"{DatabaseUtils.AddDoubleQuote(database)}"
                    };
                }

                return new List<string>()
                {
                    $"dump_{version}",
                    $"{sslMode} --result-file={DatabaseUtils.AddDoubleQuote(filePath)} " + $"-h {host} " + $"-P {port} " + $"-u {user} " + string.Join(" ", options) + " " + $"{DatabaseUtils.AddDoubleQuote(database)}"
                };
            }

            if (useSocket)
            {
                return new List<string>()
                {
                    $"dump_{version}",
                    $"{sslMode} --result-file={DatabaseUtils.AddDoubleQuote(filePath)} --protocol=socket " + $"-S {DatabaseUtils.AddSingleQuote(socket)} " + $"-u {user} " + $"-p{DatabaseUtils.AddEscapeQuote(password)} " + string.Join(" ", options) + " " + $"{DatabaseUtils.AddDoubleQuote(database)}"
                };
            }

            return new List<string>()
            {
                $"dump_{version}",
                $"{sslMode} --result-file={DatabaseUtils.AddDoubleQuote(filePath)} " + $"-h {host} " + $"-P {port} " + $"-u {user} " + $"-p{DatabaseUtils.AddEscapeQuote(password)} " + string.Join(" ", options) + " " + $"{DatabaseUtils.AddDoubleQuote(database)}"
            };
        }

        /// <summary>
        /// SHOW SESSION STATUS LIKE 'ssl_version' returns a name and a value row; column 1 is the
        /// value. Anything other than exactly one row, such as no row at all, yields "".
        /// </summary>
        private string LoadTLS()
        {
            if (_connection != null)
            {
                var statusRes = _connection.Execute(new QueryParams("show session status like 'ssl_version';", QueryType.Data, "", null, QuerySyntax.Command));
                if (statusRes.Rows.Count == 1)
                {
                    return (statusRes.Rows[0].Raw(1) ?? "").Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// Prefixes the server's version() text with a product name. With no connection or no
        /// single row it returns just "MySQL".
        /// </summary>
        private string LoadVersion()
        {
            if (_connection != null)
            {
                var statusRes = _connection.Execute(new QueryParams("SELECT version();", QueryType.Data, "", null, QuerySyntax.Command));

                if (statusRes.Rows.Count == 1)
                {
                    var version = statusRes.Rows[0]?.Raw(0) ?? "";

                    // For a MariaDB string such as "10.6.12-MariaDB-log", the text before the
                    // first '-' is kept, giving "MariaDB 10.6.12". MySQL strings are kept whole,
                    // for example "MySQL 8.0.36".
                    if (version.Contains("MariaDB"))
                    {
                        string suffix = version.Split('-')[0];
                        return "MariaDB " + suffix;
                    }
                    return "MySQL " + version;
                }
            }
            return "MySQL";
        }

        /// <summary>
        /// Returns an empty list without a connection. Rows whose first column is null are skipped.
        /// </summary>
        public List<SQLDatabase> LoadDatabases()
        {
            if (_connection == null)
            {
                return new List<SQLDatabase>();
            }

            string listQuery = "SHOW databases;";
            var databases = new List<SQLDatabase>();

            var res = _connection.Execute(new QueryParams(listQuery, QueryType.Data, "", null, QuerySyntax.Command));
            foreach (var row in res.Rows)
            {
                var name = row.Raw(0);
                if (name != null)
                {
                    var db = new SQLDatabase(name);
                    databases.Add(db);
                }
            }

            return databases;
        }

        /// <summary>
        /// A database and its schema are the same thing here, so the single entry is the database
        /// name and includeSystemSchema has no effect.
        /// </summary>
        public List<string> LoadSchemas(string database, bool includeSystemSchema)
        {
            return new List<string>() { database };
        }

        private string TableListingQuery(string schema)
        {
            return "show full tables from " + DatabaseUtils.AddBacktickQuote(schema) + ";";
        }

        /// <summary>
        /// The schema is escaped through the connection and then wrapped in single quotes by hand,
        /// unlike the other builders, which use the SingleQuote helpers. The aliases are what
        /// LoadItems reads.
        /// </summary>
        public string FunctionListingQuery(string schema)
        {
            return "SELECT ROUTINE_SCHEMA as function_schema,ROUTINE_NAME as " + "function_name,ROUTINE_DEFINITION as create_statement,ROUTINE_TYPE as function_type FROM information_schema.routines where ROUTINE_SCHEMA='" + Escape(schema) + "';";
        }

        /// <summary>
        /// Always selects every column; the columns argument doesn't change the query.
        /// </summary>
        public string SelectAllQuery(SQLItem item, List<string> columns)
        {
            var identifier = DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name);
            return "SELECT * FROM " + identifier + ";";
        }

        public bool SupportPaging(SQLItem item)
        {
            return true;
        }

        /// <summary>
        /// Builds SELECT with optional WHERE, ORDER BY, LIMIT and OFFSET. The where and orderBy
        /// strings are inserted as given, without escaping. When orderBy is "", item.Primary is
        /// read, so it must not be null then.
        /// </summary>
        public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit, string orderBy, string where, bool allowFiltering, int defaultOrderBy)
        {
            var tmpColumns = new List<string>() { "*" };
            if (columns != null && columns.Count > 0)
            {
                tmpColumns = columns;
            }
            // "*" stays bare while named columns are backticked. A null or empty columns list
            // selects "*".
            var escapedColumns = string.Join(",", tmpColumns.Select(field => field == "*" ? field : field.Backtick()));
            var query = "SELECT " + escapedColumns + " FROM " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name);

            if (!string.IsNullOrWhiteSpace(where))
            {
                query += " WHERE " + where;
            }

            if (orderBy == "")
            {
                // defaultOrderBy 2 means no default order, 0 ascending, and any other value
                // descending on every key column. For example, Primary [a, b] with 1 gives ORDER
                // BY `a` DESC,`b` DESC.
                if (item.Primary.Count > 0 && defaultOrderBy != 2)
                {
                    var orderByPK = item.Primary.Select(column => defaultOrderBy != 0 ? column.Backtick() + " DESC" : column.Backtick());
                    query += " ORDER BY " + string.Join(",", orderByPK);
                }
            }
            else
            {
                query += " ORDER BY " + orderBy;
            }

            // A negative value disables that clause. For example, limit 50 and offset 100 give
            // LIMIT 50 OFFSET 100; limit -1 and offset -1 give neither.
            if (limit >= 0)
            {
                query += string.Format(" LIMIT {0}", limit);
            }

            if (offset >= 0)
            {
                // MySQL takes OFFSET only after a LIMIT; this one is the largest it accepts.
                if (limit < 0)
                {
                    query += " LIMIT 18446744073709551615";
                }
                query += string.Format(" OFFSET {0}", offset);
            }

            query += ";";

            return new QueryParams(query, QueryType.Data, "", null, QuerySyntax.Command);
        }

        /// <summary>
        /// The check-support flags and every check query below are chosen by SQLCheckQueries from
        /// Version, so they depend on the version text LoadVersion stored.
        /// </summary>
        public SQLCheckSupport CheckSupport
        {
            get
            {
                return SQLCheckQueries.MySQLSupport(this.Version);
            }
        }

        public List<SQLCheck> TableChecks(ConnectionInterface connection, SQLItem item)
        {
            return SQLCheckQueries.MySQL(connection, item, this.Version);
        }

        public List<ItemMetaDataStatement> TableChecksStatements(SQLItem item, Action<List<SQLCheck>> loaded)
        {
            return SQLCheckQueries.MySQLStatements(item, this.Version, loaded);
        }

        public string AlterTableInsertCheckQuery(SQLItem item, RowInterface row)
        {
            return SQLCheckQueries.MySQLInsert(row, NameForQuery(item));
        }

        public string AlterTableDeleteCheckQuery(SQLItem item, RowInterface row)
        {
            return SQLCheckQueries.MySQLDelete(row, NameForQuery(item), Version);
        }

        /// <summary>
        /// Returns "" for any type other than table or view, which ItemMetaDataStatements takes as
        /// the signal to return null. The table form also copies column_name into foreign_key and
        /// reads charset, collation, extra and comment, while the view form adds column_type
        /// instead.
        /// </summary>
        public string TableStructureQuery(SQLItem item)
        {
            switch (item.Type)
            {
                case "table":
                    return "SELECT ordinal_position as ordinal_position,column_name as column_name,column_type AS " +
                        "data_type,character_set_name as character_set,collation_name as collation,is_nullable as " +
                        "is_nullable,column_default as column_default,extra as extra," +
                        "column_name AS foreign_key,column_comment AS comment" + " FROM information_schema.columns WHERE table_name=" + DatabaseUtils.AddSingleQuote(item.Name) + "AND table_schema=" + DatabaseUtils.AddSingleQuote(item.Schema) + " ORDER BY ordinal_position;";

                case "view":
                    return "SELECT ordinal_position as ordinal_position,column_name as column_name,data_type AS data_type,is_nullable as is_nullable,column_type as column_type FROM information_schema.columns WHERE table_schema=" + DatabaseUtils.AddSingleQuote(item.Schema) + "AND table_name=" + DatabaseUtils.AddSingleQuote(item.Name) + " ORDER BY ordinal_position;";

                default:
                    return "";
            }
        }

        /// <summary>
        /// non_unique is turned into the strings 'TRUE' and 'FALSE' under is_unique, and sub_part
        /// becomes index_length, so a prefix index reports its prefix length there.
        /// </summary>
        public string TableIndexQuery(SQLItem item)
        {
            return "SELECT sub_part AS index_length,index_name as index_name,index_type AS " + "index_algorithm,CASE non_unique WHEN 0 THEN'TRUE'ELSE'FALSE'END AS is_unique,column_name" + " as column_name" + " FROM information_schema.statistics WHERE table_schema=" + DatabaseUtils.AddSingleQuote(item.Schema) + "AND table_name=" + DatabaseUtils.AddSingleQuote(item.Name) + "ORDER BY seq_in_index ASC;";
        }

        /// <summary>
        /// The estimate comes from information_schema table_rows and is used only when no condition
        /// is given. Otherwise an exact count(*) runs, with the condition added as a raw WHERE when
        /// it isn't "".
        /// </summary>
        public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering)
        {
            if (estimmate && string.IsNullOrWhiteSpace(condition))
            {
                return "SELECT table_rows as count FROM information_schema.TABLES WHERE TABLE_SCHEMA=" + DatabaseUtils.AddSingleQuote(item.Schema) + "AND TABLE_NAME=" + DatabaseUtils.AddSingleQuote(item.Name) + ";";
            }

            string whereClause = "";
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
        /// Builds one UPDATE: SET uses the edited values of the changed columns, and WHERE matches
        /// the row's original values on the identity columns from GetRowIdentity. For example,
        /// renaming row id 5 gives UPDATE `db`.`t` SET `name` = 'Bob' WHERE `id` = 5 LIMIT 1;
        /// </summary>
        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            var queries = new List<string>();

            var rowIdentity = item.GetRowIdentity(row);
            var colValues = new List<string>();

            foreach (var column in row.ColumnChanges(item))
            {
                // A constant is written verbatim without quoting, for example NOW(), and takes
                // priority over the edited value.
                var constant = row.Constant(column.Index);
                var identifier = column.Org_Name.Backtick();
                if (constant != null)
                {
                    colValues.Add(identifier + " = " + constant);
                    continue;
                }

                var value = row.EditedRaw(column.Index);
                var isHex = row.LastIsHex(column.Index);

                // Order of checks: geometry, bit, hex, numeric, then quoted text. A numeric column
                // whose text isn't a numeric literal, such as "abc", falls through to the quoted
                // and escaped form.
                if (value != null)
                {
                    if (column.Type == DataType.MS_GEOMETRY)
                    {
                        // The geometry expression depends on whether Version is older than 8, so
                        // Version has to be loaded before updates are built.
                        colValues.Add(identifier + " = " + GeometryData.GetGeometryUpdate(value, StringExtension.IsOlderThan8(Version)));
                    }
                    else if (column.Type == DataType.MS_BIT)
                    {
                        colValues.Add(identifier + " = b'" + value + "'");
                    }
                    else if (isHex)
                    {
                        colValues.Add(identifier + " = X'" + value + "'");
                    }
                    else if (column.IsNumeric() && DatabaseUtils.IsNumericLiteral(value))
                    {
                        colValues.Add(string.Format("{0} = {1}", identifier, value));
                    }
                    else
                    {
                        var escapedValue = Escape(value);
                        colValues.Add(identifier + " = '" + escapedValue + "'");
                    }
                }
                else
                {
                    colValues.Add(identifier + " = NULL");
                }
            }

            var queryString = "UPDATE " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + " SET ";
                queryString = queryString + string.Join(", ", colValues) + " WHERE ";
            var comparisons = new List<string>();

            // The WHERE side reads Raw, the value before editing, and IsHex rather than LastIsHex.
            // Numeric values are written unquoted without the literal check used in SET.
            foreach (var column in rowIdentity.Item1)
            {
                var isHex = row.IsHex(column.Index);
                var identifier = column.Org_Name.Backtick();
                
                var value = row.Raw(column.Index);

                if (value != null)
                {
                    if (column.IsGeometry() == true)
                    {
                        comparisons.Add(string.Format("{0} = {1}", identifier, GeometryData.GetGeometryUpdate(value, StringExtension.IsOlderThan8(Version))));
                    }
                    else if (column.Type == DataType.MS_JSON)
                    {
                        comparisons.Add(string.Format("{0} LIKE '{1}'", identifier, Escape(value)));
                    }
                    else if (column.Type == DataType.MS_BIT)
                    {
                        comparisons.Add(string.Format("{0} = b'{1}'", identifier, value));
                    }
                    else if (isHex)
                    {
                        comparisons.Add(string.Format("{0} = X'{1}'", identifier, value));
                    }
                    else if (column.IsNumeric())
                    {
                        comparisons.Add(string.Format("{0} = {1}", identifier, value));
                    }
                    else
                    {
                        comparisons.Add(string.Format("{0} = '{1}'", identifier, Escape(value)));
                    }
                }
                else
                {
                    comparisons.Add(identifier + " IS NULL");
                }
            }

            queryString += string.Join(" AND ", comparisons);
            // 2020.09.30: Allow non-table base tables updating because of foreign keys
            if (rowIdentity.Item2 == false)
            {
                queryString += " LIMIT 1;";
            }
            else
            {
                queryString += ";";
            }

            queries.Add(queryString);

            return queries;
        }

        /// <summary>
        /// Turns the edits of one SQLUser into an ordered list of statements. Each modified global
        /// privilege flag lands in either the grant or the revoke list. Statement order matters:
        /// create or rename comes first, and every later statement names the account by its edited
        /// name and host.
        /// </summary>
        public List<string> UpdateUserQuery(SQLUser user)
        {
            var queries = new List<string>();
            var grant = new List<string>();
            var revoke = new List<string>();

            if (user.GlobalPrivilegesDatabaseAndTableSelect.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableSelect.EditedValue == true)
                {
                    grant.Add("SELECT");
                }
                else
                {
                    revoke.Add("SELECT");
                }
            }

            if (user.GlobalPrivilegesDatabaseAndTableInsert.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableInsert.EditedValue == true)
                {
                    grant.Add("INSERT");
                }
                else
                {
                    revoke.Add("INSERT");
                }
            }

            if (user.GlobalPrivilegesDatabaseAndTableUpdate.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableUpdate.EditedValue == true)
                {
                    grant.Add("UPDATE");
                }
                else
                {
                    revoke.Add("UPDATE");
                }
            }

            if (user.GlobalPrivilegesDatabaseAndTableDelete.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableDelete.EditedValue == true)
                {
                    grant.Add("DELETE");
                }
                else
                {
                    revoke.Add("DELETE");
                }
            }

            if (user.GlobalPrivilegesDatabaseAndTableReferences.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableReferences.EditedValue == true)
                {
                    grant.Add("REFERENCES");
                }
                else
                {
                    revoke.Add("REFERENCES");
                }
            }

            if (user.GlobalPrivilegesDatabaseAndTableCreate.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableCreate.EditedValue == true)
                {
                    grant.Add("CREATE");
                }
                else
                {
                    revoke.Add("CREATE");
                }
            }

            if (user.GlobalPrivilegesDatabaseAndTableDrop.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableDrop.EditedValue == true)
                {
                    grant.Add("DROP");
                }
                else
                {
                    revoke.Add("DROP");
                }
            }

            if (user.GlobalPrivilegesDatabaseAndTableAlter.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableAlter.EditedValue == true)
                {
                    grant.Add("ALTER");
                }
                else
                {
                    revoke.Add("ALTER");
                }
            }

            if (user.GlobalPrivilegesDatabaseAndTableIndex.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableIndex.EditedValue == true)
                {
                    grant.Add("INDEX");
                }
                else
                {
                    revoke.Add("INDEX");
                }
            }

            if (user.GlobalPrivilegesDatabaseAndTableTrigger.IsModified())
            {
                if (user.GlobalPrivilegesDatabaseAndTableTrigger.EditedValue == true)
                {
                    grant.Add("TRIGGER");
                }
                else
                {
                    revoke.Add("TRIGGER");
                }
            }

            if (user.GlobalPrivilegesReplicationClient.IsModified())
            {
                if (user.GlobalPrivilegesReplicationClient.EditedValue == true)
                {
                    grant.Add("REPLICATION CLIENT");
                }
                else
                {
                    revoke.Add("REPLICATION CLIENT");
                }
            }

            if (user.GlobalPrivilegesReplicationSlave.IsModified())
            {
                if (user.GlobalPrivilegesReplicationSlave.EditedValue == true)
                {
                    grant.Add("REPLICATION SLAVE");
                }
                else
                {
                    revoke.Add("REPLICATION SLAVE");
                }
            }

            if (user.GlobalPrivilegesReplicationCreateView.IsModified())
            {
                if (user.GlobalPrivilegesReplicationCreateView.EditedValue == true)
                {
                    grant.Add("CREATE VIEW");
                }
                else
                {
                    revoke.Add("CREATE VIEW");
                }
            }

            if (user.GlobalPrivilegesReplicationShowView.IsModified())
            {
                if (user.GlobalPrivilegesReplicationShowView.EditedValue == true)
                {
                    grant.Add("SHOW VIEW");
                }
                else
                {
                    revoke.Add("SHOW VIEW");
                }
            }

            if (user.GlobalPrivilegesReplicationCreateRoutine.IsModified())
            {
                if (user.GlobalPrivilegesReplicationCreateRoutine.EditedValue == true)
                {
                    grant.Add("CREATE ROUTINE");
                }
                else
                {
                    revoke.Add("CREATE ROUTINE");
                }
            }

            if (user.GlobalPrivilegesReplicationAlterRoutine.IsModified())
            {
                if (user.GlobalPrivilegesReplicationAlterRoutine.EditedValue == true)
                {
                    grant.Add("ALTER ROUTINE");
                }
                else
                {
                    revoke.Add("ALTER ROUTINE");
                }
            }

            if (user.GlobalPrivilegesReplicationExecute.IsModified())
            {
                if (user.GlobalPrivilegesReplicationExecute.EditedValue == true)
                {
                    grant.Add("EXECUTE");
                }
                else
                {
                    revoke.Add("EXECUTE");
                }
            }

            if (user.GlobalPrivilegesAdminReload.IsModified())
            {
                if (user.GlobalPrivilegesAdminReload.EditedValue == true)
                {
                    grant.Add("RELOAD");
                }
                else
                {
                    revoke.Add("RELOAD");
                }
            }

            if (user.GlobalPrivilegesAdminShutdown.IsModified())
            {
                if (user.GlobalPrivilegesAdminShutdown.EditedValue == true)
                {
                    grant.Add("SHUTDOWN");
                }
                else
                {
                    revoke.Add("SHUTDOWN");
                }
            }

            if (user.GlobalPrivilegesAdminFile.IsModified())
            {
                if (user.GlobalPrivilegesAdminFile.EditedValue == true)
                {
                    grant.Add("FILE");
                }
                else
                {
                    revoke.Add("FILE");
                }
            }

            if (user.GlobalPrivilegesAdminProcess.IsModified())
            {
                if (user.GlobalPrivilegesAdminProcess.EditedValue == true)
                {
                    grant.Add("PROCESS");
                }
                else
                {
                    revoke.Add("PROCESS");
                }
            }

            if (user.GlobalPrivilegesAdminSuper.IsModified())
            {
                if (user.GlobalPrivilegesAdminSuper.EditedValue == true)
                {
                    grant.Add("SUPER");
                }
                else
                {
                    revoke.Add("SUPER");
                }
            }

            if (user.GlobalPrivilegesAdminCreateTempTable.IsModified())
            {
                if (user.GlobalPrivilegesAdminCreateTempTable.EditedValue == true)
                {
                    grant.Add("CREATE TEMPORARY TABLES");
                }
                else
                {
                    revoke.Add("CREATE TEMPORARY TABLES");
                }
            }

            if (user.GlobalPrivilegesAdminLockTable.IsModified())
            {
                if (user.GlobalPrivilegesAdminLockTable.EditedValue == true)
                {
                    grant.Add("LOCK TABLES");
                }
                else
                {
                    revoke.Add("LOCK TABLES");
                }
            }

            if (user.GlobalPrivilegesAdminShowDatabases.IsModified())
            {
                if (user.GlobalPrivilegesAdminShowDatabases.EditedValue == true)
                {
                    grant.Add("SHOW DATABASES");
                }
                else
                {
                    revoke.Add("SHOW DATABASES");
                }
            }

            if (user.GlobalPrivilegesAdminCreateUsers.IsModified())
            {
                if (user.GlobalPrivilegesAdminCreateUsers.EditedValue == true)
                {
                    grant.Add("CREATE USER");
                }
                else
                {
                    revoke.Add("CREATE USER");
                }
            }

            if (user.GlobalPrivilegesAdminGrant.IsModified())
            {
                if (user.GlobalPrivilegesAdminGrant.EditedValue == true)
                {
                    grant.Add("GRANT OPTION");
                }
                else
                {
                    revoke.Add("GRANT OPTION");
                }
            }

            if (user.GlobalPrivilegesAdminEvent.IsModified())
            {
                if (user.GlobalPrivilegesAdminEvent.EditedValue == true)
                {
                    grant.Add("EVENT");
                }
                else
                {
                    revoke.Add("EVENT");
                }
            }

            if (user.GlobalPrivilegesAdminCreateTablespace.IsModified())
            {
                if (user.GlobalPrivilegesAdminCreateTablespace.EditedValue == true)
                {
                    grant.Add("CREATE TABLESPACE");
                }
                else
                {
                    revoke.Add("CREATE TABLESPACE");
                }
            }


            // Deletion returns only DROP USER with the original name and host, discarding the
            // privilege lists built above.
            if (user.WillDelete == true)
            {
                return new List<string>() { "DROP USER '" + Escape(user.Name.Value) + "'@'" + Escape(user.Host.Value) + "';" };
            }

            // Password.EditedValue is read for its Length, so it must not be null. An empty
            // password creates the account with no IDENTIFIED BY clause.
            if (user.WillCreate == true)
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

            // Rename only applies to accounts that already exist; a new account is created
            // directly under the edited name and host.
            if (user.Name.EditedValue != user.Name.Value || user.Host.EditedValue != user.Host.Value)
            {
                if (user.WillCreate != true)
                {
                    queries.Add("RENAME USER '" + Escape(user.Name.Value) + "'@'" + Escape(user.Host.Value) + "' TO '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "';");
                }
            }

            if (user.ResourceMaxUpdates.IsModified() || user.ResourceMaxConnections.IsModified() || user.ResourceMaxQuestions.IsModified())
            {
                var maxUpdates = user.ResourceMaxUpdates.EditedValue;
                var maxConnections = user.ResourceMaxConnections.EditedValue;
                var maxQuestions = user.ResourceMaxQuestions.EditedValue;

                // do not use GRANT to change resources.
                // https://dev.mysql.com/doc/refman/5.7/en/user-resources.html
                queries.Add($"UPDATE mysql.user SET max_questions = {maxQuestions}, max_updates = {maxUpdates}, max_connections = {maxConnections} WHERE User = '{Escape(user.Name.EditedValue)}' AND Host = '{Escape(user.Host.EditedValue)}';");
            }

            // Global grants and revokes each collapse into one statement on *.*. For example,
            // turning SELECT on and DROP off gives GRANT SELECT ... followed by REVOKE DROP ...
            if (grant.Count > 0)
            {
                queries.Add("GRANT " + string.Join(", ", grant) + " ON *.* TO '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "';");
            }

            if (revoke.Count > 0)
            {
                queries.Add("REVOKE " + string.Join(", ", revoke) + " ON *.* FROM '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "';");
            }

            // Password changes on existing accounts use PASSWORD() when Version is empty or older
            // than 8, and a plain string otherwise.
            if (user.WillCreate == false && user.Password.EditedValue.Length > 0)
            {
                if (string.IsNullOrEmpty(Version) || StringExtension.IsOlderThan8(Version) == true)
                {
                    queries.Add("SET PASSWORD FOR '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "' = PASSWORD('" + Escape(user.Password.EditedValue) + "');");
                }
                else
                {
                    queries.Add("SET PASSWORD FOR '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "' = '" + Escape(user.Password.EditedValue) + "';");
                }
            }

            // Only databases that are keys of DbEdited are compared; a database present only in Db
            // isn't visited. For example, Db["shop"] = [select, insert] and DbEdited["shop"] =
            // [select, update] give GRANT UPDATE ON `shop`.* and REVOKE INSERT ON `shop`.*.
            foreach (var k in user.DbEdited.Keys.ToList())
            {
                var current = user.Db.ContainsKey(k) ? user.Db[k] : new List<string>();
                var edited = user.DbEdited.ContainsKey(k) ? user.DbEdited[k] : new List<string>();
                var grant_db = edited.Except(current);
                var revoke_db = current.Except(edited);

                if (grant_db.Count() > 0)
                {
                    queries.Add("GRANT " + string.Join(", ", grant_db).ToUpper() + " ON " + DatabaseUtils.AddBacktickQuote(k) + ".* TO '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "';");
                }

                if (revoke_db.Count() > 0)
                {
                    queries.Add("REVOKE " + string.Join(", ", revoke_db).ToUpper() + " ON " + DatabaseUtils.AddBacktickQuote(k) + ".* FROM '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "';");
                }
            }

            return queries;
        }

        /// <summary>
        /// Returns no statements for an empty list. Each row is matched on its identity columns
        /// with the same comparison rules as the WHERE part of UpdateRowQuery.
        /// </summary>
        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            if (rows.Count == 0)
            {
                return new List<string>();
            }
            string tableName = DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name);
            var queries = new List<string>();
            var unknownClauses = new List<string>();

            foreach (var row in rows)
            {
                var rowIdentity = item.GetRowIdentity(row);
                var comparisons = new List<string>();

                // 2020.09.30: Allow non-table base tables updating because of foreign keys
                foreach (var column in rowIdentity.Item1)
                {
                    var isHex = row.IsHex(column.Index);
                    var identifier = column.Org_Name.Backtick();
                    var value = row.Raw(column.Index);
                    if (value != null)
                    {
                        if (column.IsGeometry() == true)
                        {
                            comparisons.Add(string.Format("{0} = {1}", identifier, GeometryData.GetGeometryUpdate(value, StringExtension.IsOlderThan8(Version))));
                        }
                        else if (column.Type == DataType.MS_JSON)
                        {
                            comparisons.Add(string.Format("{0} LIKE '{1}'", identifier, Escape(value)));
                        }
                        else if (column.Type == DataType.MS_BIT)
                        {
                            comparisons.Add(string.Format("{0} = b'{1}'", identifier, value));
                        }
                        else if (isHex)
                        {
                            comparisons.Add(string.Format("{0} = X'{1}'", identifier, value));
                        }
                        else if (column.IsNumeric())
                        {
                            comparisons.Add(string.Format("{0} = {1}", identifier, value));
                        }
                        else
                        {
                            comparisons.Add(string.Format("{0} = '{1}'", identifier, Escape(value)));
                        }
                    }
                    else
                    {
                        comparisons.Add(identifier + " IS NULL");
                    }
                }

                string clause = "(" + string.Join(" AND ", comparisons) + ")";

                // 2020.09.30: Allow non-table base tables updating because of foreign keys
                if (rowIdentity.Item2 == false)
                {
                    queries.Add("DELETE FROM " + tableName + " WHERE " + clause + " LIMIT 1;");
                }
                else
                {
                    unknownClauses.Add(clause);
                }
            }

            // The gathered clauses are joined with OR and the statement has no LIMIT. For example,
            // three rows where two have Item2 false give two single-row deletes followed by one
            // combined delete.
            if (unknownClauses.Count > 0)
            {
                queries.Add("DELETE FROM " + tableName + " WHERE " + string.Join(" OR ", unknownClauses) + ";");
            }

            return queries;
        }

        /// <summary>
        /// Inserts only the columns the row reports as changed.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            var columns = row.ColumnChanges(item);
            return InsertRowQuery(item, row, columns);
        }

        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> cols)
        {
            var values = new List<string>();
            // Generated columns recorded by ApplyVirtualColumns are dropped from both the value
            // list and the column list passed on, so the two stay aligned.
            var columns = cols.FindAll((column) => item.CachedVirtualColumns.Contains(column.name) == false);
            foreach (var column in columns)
            {
                var constant = row.Constant(column.Index);
                if (constant != null)
                {
                    values.Add(constant);
                    continue;
                }

                var value = row.LastRaw(column.Index);
                var isHex = row.LastIsHex(column.Index);
                if (value == null)
                {
                    values.Add("NULL");
                }
                else
                {
                    // An empty string in a bool or numeric column becomes NULL rather than ''.
                    if ((column.IsBool() == true || column.IsNumeric() == true) && value == "")
                    {
                        values.Add("NULL");
                        continue;
                    }

                    if (column.Type == DataType.MS_GEOMETRY)
                    {
                        values.Add(GeometryData.GetGeometryUpdate(value, StringExtension.IsOlderThan8(Version)));
                    }
                    else if (column.Type == DataType.MS_BIT)
                    {
                        values.Add("b'" + value + "'");
                    }
                    else if (isHex)
                    {
                        values.Add("X'" + value + "'");
                    }
                    else if (column.IsNumeric() && DatabaseUtils.IsNumericLiteral(value))
                    {
                        values.Add(value);
                    }
                    else if (isHex && value.ToUpper().StartsWith("X'") && value.EndsWith("'"))
                    {
                        values.Add(value);
                    }
                    else
                    {
                        var escapedValue = Escape(value);
                        values.Add("'" + escapedValue + "'");
                    }
                }
            }

            // A single row goes through the batching builder with plain INSERT, so a duplicate key
            // fails the statement.
            return InsertRowsQuery(item, new List<List<string>>() { values }, columns, SQLOnDuplicate.ERROR);
        }

        /// <summary>
        /// Builds INSERT or REPLACE statements for many rows at once. Each value list has to be
        /// pre-encoded SQL in the same order as columns. The table name is written without its
        /// schema, so the statements run against the session's current database.
        /// </summary>
        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            var escapedColumns = columns.Select((e) => e.Name.AddBacktickQuote()).ToList();
            string onDuplicateString = "";
            string insertString = "";
            // ERROR gives plain INSERT, REPLACE gives REPLACE, and UPDATE appends ON DUPLICATE KEY
            // UPDATE c = VALUES(c) for every column.
            switch (onDuplicate)
            {
                case SQLOnDuplicate.ERROR:
                    insertString = "INSERT";
                    break;

                case SQLOnDuplicate.REPLACE:
                    insertString = $"REPLACE";
                    break;

                case SQLOnDuplicate.UPDATE:
                    onDuplicateString = " ON DUPLICATE KEY UPDATE " + string.Join(",", escapedColumns.Select(field => field + " = VALUES(" + field + ")"));
                    insertString = "INSERT";
                    break;
            }

            var encoded = values.Select(e => "(" + string.Join(", ", e) + ")");

            int currentBatchSize = 0; // in bytes
            var queries = new List<string>();
            var rows = new List<string>();

            foreach (var encodedRow in encoded)
            {
                // Batch size is counted in UTF-8 bytes of the encoded rows only, not the statement
                // prefix. For example, with rows of 100000 bytes, two fit (200000), the third
                // would reach 300000 > 256000, so two are flushed and the third starts a new
                // batch.
                int rowSize = System.Text.Encoding.UTF8.GetByteCount(encodedRow); // Proper byte-level estimation

                // If adding this row would exceed 256000 bytes, split
                if (currentBatchSize + rowSize > 256000 && rows.Count > 0)
                {
                    queries.Add($"{insertString} INTO " + DatabaseUtils.AddBacktickQuote(item.Name) + " (" + string.Join(", ", escapedColumns) + ") VALUES\n" + string.Join(",\n", rows) + onDuplicateString + ";");
                    rows.Clear();
                    currentBatchSize = 0;
                }

                rows.Add(encodedRow);
                currentBatchSize += rowSize;
            }

            // Emits the remaining rows; an empty values list produces no statements.
            if (rows.Count > 0)
            {
                queries.Add($"{insertString} INTO " + DatabaseUtils.AddBacktickQuote(item.Name) + " (" + string.Join(", ", escapedColumns) + ") VALUES\n" + string.Join(",\n", rows) + onDuplicateString + ";");
            }

            return queries;
        }
        
        /// <summary>
        /// With WillCascade, the truncate is wrapped between turning foreign-key checks off and
        /// back on in the same session.
        /// </summary>
        public List<string> TruncateItemQuery(SQLItem item)
        {
            var query = "TRUNCATE TABLE " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + ";";
            
            if (item.WillCascade)
            {
                return new List<string>() { "SET FOREIGN_KEY_CHECKS = 0;", query, "SET FOREIGN_KEY_CHECKS = 1;" };
            }

            return new List<string>() { query };
        }

        /// <summary>
        /// Views are created from EditedCreationStatement, functions are taken as their whole
        /// edited statement or nothing, and anything else becomes CREATE TABLE from
        /// WillInsertColumns.
        /// </summary>
        public List<string> InsertItemQuery(SQLItem item)
        {
            if (item.Type == "view")
            {
                return new List<string>(1) { "CREATE VIEW " + EditedNameForQuery(item) + " AS " + item.EditedCreationStatement };
            }

            if (item.Type == "function")
            {
                if (item.EditedCreationStatement != null)
                {
                    return new List<string>() { item.EditedCreationStatement };
                }

                return new List<string>();
            }

            // Rows without a column name or type are skipped, and each written column ends with a
            // comma. For example, id INT NOT NULL with constant AUTO_INCREMENT and EditedPrimary
            // [id] gives `id` INT NOT NULL AUTO_INCREMENT plus whatever SQLCheck.ColumnClause
            // adds, then PRIMARY KEY (`id`).
            var rows = item.WillInsertColumns;
            List<string> collection = item.EditedPrimary ?? new List<string>();
            string query = "CREATE TABLE " + EditedNameForQuery(item) + " (";
            foreach (var row in rows)
            {
                var name = row.LastRaw("column_name");
                if (name != null)
                {
                    var dataType = row.LastRaw("data_type");
                    if (dataType != null)
                    {
                        query = query + StringUtils.Backtick(name) + " " + dataType;
                        if (row.LastRaw("is_nullable") == "NO")
                        {
                            query += " NOT NULL";
                        }

                        // The constant "DEFAULT" means no default clause, AUTO_INCREMENT in any
                        // case becomes that keyword, and other constants are written bare. Without
                        // a constant, a non-null default is escaped and quoted.
                        var constant = row.Constant("column_default");
                        if (constant != null)
                        {
                            if (!(constant == "DEFAULT"))
                            {
                                if (constant.ToUpper() == "AUTO_INCREMENT")
                                {
                                    query += " AUTO_INCREMENT";
                                }
                                else
                                {
                                    query = query + " DEFAULT " + constant;
                                }
                            }
                        }
                        else
                        {
                            var defaultValue = row.LastRaw("column_default");
                            if (defaultValue != null)
                            {
                                query = query + " DEFAULT '" + Escape(defaultValue) + "'";
                            }
                        }
                        query += SQLCheck.ColumnClause(row);
                        query += ",";
                    }
                }
            }

            // Removes the comma left by the last column before the primary key and the closing
            // parenthesis are added.
            if (query.EndsWith(","))
            {
                query = query.Substring(0, query.Length - 1);
            }

            if (collection.Count > 0)
            {
                query = query + ", PRIMARY KEY (" + string.Join(", ", collection.Select((p) => p.Backtick())) + ")";
            }

            query += ");";
            return new List<string>(1) { query };
        }

        /// <summary>
        /// The IF EXISTS form names the object without its schema. CASCADE is added only for tables
        /// when cascading is requested and foreign keys are not being ignored.
        /// </summary>
        public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
        {
            string query;
            if (ifExist)
            {
                query = "DROP " + item.GetTypeString() + " IF EXISTS " + DatabaseUtils.AddBacktickQuote(item.Name);
                if (item.WillCascade && !item.WillIgnoreForeignKey && item.Type == "table")
                {
                    query += " CASCADE";
                }

                query += ";";
                return new List<string>() { query };
            }

            query = "DROP " + item.GetTypeString() + " " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name);
            if (item.WillCascade && !item.WillIgnoreForeignKey && item.Type == "table")
            {
                query += " CASCADE";
            }

            query += ";";
            // Ignoring foreign keys is applied only on the schema-qualified path, where the drop
            // is wrapped in FOREIGN_KEY_CHECKS=0 and =1.
            if (item.WillIgnoreForeignKey && item.Type == "table")
            {
                return new List<string>()
                {
                    "SET FOREIGN_KEY_CHECKS=0;",
                    query,
                    "SET FOREIGN_KEY_CHECKS=1;"
                };
            }
            return new List<string>() { query };
        }

        /// <summary>
        /// The target name has no schema, so it resolves against the session's current database.
        /// Nothing is returned when EditedName is null.
        /// </summary>
        public List<string> RenameItemQuery(SQLItem item)
        {
            if (item.EditedName != null)
            {
                // only support table for now
                string query = "RENAME TABLE " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + " TO " + DatabaseUtils.AddBacktickQuote(item.EditedName) + ";";
                return new List<string>(1) { query };
            }

            return new List<string>();
        }

        /// <summary>
        /// Returns ALTER TABLE clauses, not full statements. An existing key is dropped before the
        /// edited one is added, and an empty edited key leaves only the drop.
        /// </summary>
        private List<string> UpdatePrimaryItemQuery(SQLItem item)
        {
            var queries = new List<string>();
            if (item.Primary.Count > 0)
            {
                // https://dev.mysql.com/doc/refman/8.0/en/alter-table.html
                string dropPrimary = "DROP PRIMARY KEY";
                queries.Add(dropPrimary);
            }

            if (item.EditedPrimary != null && item.EditedPrimary.Count > 0)
            {
                var query = DatabaseUtils.AddBacktickQuoteColumns(item.EditedPrimary);
                string addPrimary = "ADD PRIMARY KEY (" + string.Join(",", query) + ")";
                queries.Add(addPrimary);
            }

            return queries;
        }

        /// <summary>
        /// Collects every structural change as clauses and returns them as at most one ALTER TABLE
        /// joined by ",\n". An item with no changes returns an empty list.
        /// </summary>
        public List<string> AlterItemQuery(SQLItem item)
        {
            var queries = new List<string>();
            
            // MySQL supports alter multiple columns
            var statements = new List<string>();
            // Deletion wins over any other edit on the same row. A changed ordinal_position
            // produces a CHANGE clause with placement, and other edits a plain CHANGE clause.
            foreach (var row in item.WillUpdateColumns)
            {
                if (row.WillDelete == true)
                {
                    string alterDropColumnQuery = AlterColumnDropColumnQuery(item, row);
                    statements.Add(alterDropColumnQuery);
                }
                else if (row.IsModified("ordinal_position"))
                {
                    var alterSetPositionQuery = AlterColumnSetOrdinalPositionQuery(item, row);
                    if (!string.IsNullOrEmpty(alterSetPositionQuery))
                    {
                        statements.Add(alterSetPositionQuery);
                    }
                }
                else
                {
                    var alterColumnQuery = AlterColumnQuery(item, row);
                    if (string.IsNullOrEmpty(alterColumnQuery) == false)
                    {
                        statements.Add(alterColumnQuery);
                    }
                }
            }

            foreach (var row in item.WillInsertColumns)
            {
                var alterInsertColumnQuery = AlterColumnInsertColumnQuery(item, row);
                if (string.IsNullOrEmpty(alterInsertColumnQuery) == false)
                {
                    statements.Add(alterInsertColumnQuery);
                }
            }

            // The key is rebuilt only when EditedPrimary is set and differs from Primary in
            // contents or order; for example, [a,b] against [b,a] counts as a change.
            var primary = item.EditedPrimary;
            if (primary != null && !primary.SequenceEqual(item.Primary))
            {
                var editQueries = UpdatePrimaryItemQuery(item);
                statements.AddRange(editQueries);
            }

            var commentKeys = new List<string>() { "comment" };
            foreach (var row in item.WillUpdateIndices)
            {
                if (row.WillDelete == true)
                {
                    var dropIndex = DropIndexQuery(item, row);
                    if (!string.IsNullOrEmpty(dropIndex))
                    {
                        statements.Add(dropIndex);
                    }
                }
                else if (row.IsModifiedExcept(commentKeys))
                {
                    var updateIndexQuery = UpdateIndexQuery(item, row);
                    statements.AddRange(updateIndexQuery);
                }
            }

            foreach (var row in item.WillInsertIndices)
            {
                var insertIndex = InsertIndexQuery(item, row);
                if (!string.IsNullOrEmpty(insertIndex))
                {
                    statements.Add(insertIndex);
                }
            }

            // MySQL does not support multiple statement
            if (statements.Count > 0)
            {
                var queryString = "ALTER TABLE " + NameForQuery(item) + "\n" + string.Join(",\n", statements) + ";";

                queries.Add(queryString);
            }

            return queries;
        }

        /// <summary>
        /// Builds ADD COLUMN name type, then DEFAULT, NOT NULL, COMMENT and an optional FIRST or
        /// AFTER. A missing name becomes "" and a missing type "unknown".
        /// </summary>
        private string AlterColumnInsertColumnQuery(SQLItem item, RowInterface row)
        {
            var columnName = row.EditedRaw("column_name") ?? "";
            var dataType = row.EditedRaw("data_type") ?? "unknown";
            var columnComment = row.LastRaw("comment");

            var modifiedColumnLine = "ADD COLUMN " + DatabaseUtils.AddBacktickQuote(columnName) + " " + dataType;

            var column_default = row.EditedRaw("column_default");
            if (column_default != null && !string.IsNullOrEmpty(column_default))
            {
                // The default is quoted unless the type is bit, or is a date or time type whose
                // default doesn't start with a digit. For example, CURRENT_TIMESTAMP on datetime
                // stays bare, 12:00:00 on time is quoted, and 5 on int becomes '5'.
                var ops = dataType.ToLower().Split('(')[0];
                var noQuoteList = new List<string>() { "time", "date", "timestamp", "datetime", "bit" };
                var firstLetter = column_default.Trim().FirstOrDefault();

                var isBit = ops == "bit";
                var noStringQuote = noQuoteList.Contains(ops) && !char.IsNumber(firstLetter);

                if (isBit || noStringQuote)
                {
                    modifiedColumnLine += " DEFAULT " + column_default;
                }
                else
                {
                    modifiedColumnLine += " DEFAULT " + DatabaseUtils.AddSingleQuote(column_default);
                }
            }

            var is_nullable = row.EditedRaw("is_nullable");
            if (is_nullable != null && is_nullable.ToUpper() == "NO")
            {
                modifiedColumnLine += " NOT NULL";
            }

            // The comment clause is always written, using the edited comment.
            modifiedColumnLine += " COMMENT " + DatabaseUtils.AddSingleQuote(columnComment);

            // null means no placement clause, "" means FIRST, and a name gives AFTER that column.
            var after_column = item.ResolveInsertedStructurePositionAfterColumn(row);
            if (after_column != null)
            {
                if (after_column.Length == 0)
                {
                    modifiedColumnLine += " FIRST";
                }
                else
                {
                    modifiedColumnLine += " AFTER " + DatabaseUtils.AddBacktickQuote(after_column);
                }
            }

            return modifiedColumnLine;
        }

        /// <summary>
        /// Uses the original column name, through Raw, because the column still has that name on
        /// the server.
        /// </summary>
        private string AlterColumnDropColumnQuery(SQLItem item, RowInterface row)
        {
            var columnName = row.Raw("column_name") ?? "";
            var modifiedColumnLine = "DROP COLUMN " + DatabaseUtils.AddBacktickQuote(columnName);

            return modifiedColumnLine;
        }

        /// <summary>
        /// Builds CHARACTER SET and COLLATE from the edited values, skipping each when null or
        /// empty. AlterColumnQuery calls it only for text and char types.
        /// </summary>
        private string GetEncoding(RowInterface row)
        {
            var encode = "";
            var encoding = row.LastRaw("character_set");
            if (encoding != null && !string.IsNullOrEmpty(encoding))
            {
                encode += " CHARACTER SET " + encoding;
            }

            var collation = row.LastRaw("collation");
            if (collation != null && !string.IsNullOrEmpty(collation))
            {
                encode += " COLLATE " + collation;
            }
            return encode;
        }

        /// <summary>
        /// Replaces the view with LastCreationStatement appended as given, without a trailing
        /// semicolon.
        /// </summary>
        public List<string> AlterTableUpdateViewQuery(SQLItem item)
        {
            var queries = new List<string>();
            var alterViewQuery = "CREATE OR REPLACE VIEW " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + " AS " + item.LastCreationStatement;
            queries.Add(alterViewQuery);
            return queries;
        }

        /// <summary>
        /// Drops the routine by its type and unqualified name, then runs the edited creation
        /// statement as a separate query.
        /// </summary>
        public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
        {
            var queries = new List<string>();
            var deleteFunctionQuery = "DROP " + item.Type.ToUpper() + " IF EXISTS " + DatabaseUtils.AddBacktickQuote(item.Name) + ";";
            queries.Add(deleteFunctionQuery);

            var alterFunctionQuery = item.LastCreationStatement;
            queries.Add(alterFunctionQuery);

            return queries;
        }

        private string DropIndexQuery(SQLItem item, RowInterface row)
        {
            var index_name = row.Raw("index_name") ?? "";
            var query = "DROP INDEX " + DatabaseUtils.AddBacktickQuote(index_name);
            return query;
        }

        /// <summary>
        /// Returns two clauses, drop then add, for the same ALTER TABLE. The drop uses the original
        /// index name, so a renamed index is still found.
        /// </summary>
        private List<string> UpdateIndexQuery(SQLItem item, RowInterface row)
        {
            // https://stackoverflow.com/questions/14849006/mysql-change-index-column
            // https://dev.mysql.com/doc/refman/5.5/en/alter-table.html
            var queries = new List<string>();
            queries.Add(DropIndexQuery(item, row));
            queries.Add(InsertIndexQuery(item, row));
            return queries;
        }

        private string InsertIndexQuery(SQLItem item, RowInterface row)
        {
            return DatabaseUtils.BuildMySQLAddIndexClause(item, row);
        }

        /// <summary>
        /// Capability flags read by the rest of the program, all constant for this driver.
        /// </summary>
        public bool HasSchema
        {
            get { return false; }
        }

        public bool HasFunction
        {
            get { return true; }
        }

        public bool HasSequences
        {
            get { return false; }
        }

        public bool HasIndex
        {
            get { return true; }
        }

        public bool HasTableColumn
        {
            get { return true; }
        }

        public bool CanFilterProcessesInDatabase { get { return true; } }

        /// <summary>
        /// Character sets grouped into six dictionaries, each mapping the server name to a label
        /// that repeats it.
        /// </summary>
        public List<Dictionary<string, string>> SupportedEncodings()
        {
            return new List<Dictionary<string, string>>()
            {
                new Dictionary<string,string>()
                {
                    {"utf8mb4", "utf8mb4 - UTF8 Full Unicode"},
                    {"utf8", "utf8 - UTF8 Unicode BMP"},
                    {"utf16", "utf16 - UTF16 Unicode"},
                    {"utf16le", "utf16le - UTF16 Unicode little-endian"},
                    {"utf32", "utf32 - UTF32 Unicode"},
                },

                new Dictionary<string,string>()
                {
                    {"ucs2", "ucs2 - UCS_2 Unicode"},
                    {"ascii", "ascii - US ASCII"},
                    {"latin1", "latin1 - ISO Latin 1"},
                    {"macroma", "macroma - Mac Roman"},
                },

                new Dictionary<string,string>()
                {
                    {"cp1250", "cp1250 - Windows Latin 2"},
                    {"latin2", "latin2 - ISO Latin 2"},
                },

                new Dictionary<string,string>()
                {
                    {"cp1256", "cp1256 - Windows Arabic"},
                    {"greek", "greek - ISO Greek"},
                    {"hebrew", "hebrew - ISO Hebrew"},
                    {"latin5", "latin5 - ISO Turkish"},
                },

                new Dictionary<string,string>()
                {
                    {"cp1257", "cp1257 - Windows Baltic"},
                    {"cp1251", "cp1251 - Windows Cyrillic"},
                    {"cp1253", "cp1253 - Greek ANSI (WIN1253)"},
                },

                new Dictionary<string,string>()
                {
                    {"big5", "big5 - Big5 Traditional Chinese"},
                    {"sjis", "sjis - Shift_JIS Japanese"},
                    {"ujis", "ujis - EUC_JP Japanese"},
                    {"euckr", "euckr - EUC_KR Korean"},
                }
            };
        }

        /// <summary>
        /// An empty or null name is returned as given without touching the session. Encoding
        /// changes only when the connection accepts the new set; otherwise "" signals failure.
        /// </summary>
        public string ChangeEncoding(string encoding)
        {
            if(string.IsNullOrEmpty(encoding))
            {
                return encoding;
            }

            if (_connection != null  && _connection.ChangeEncoding(encoding))
            {
                this.Encoding = encoding;
                return encoding;
            }

            return "";            
        }

        public string CurrentEncoding()
        {
            return Encoding;
        }

        public bool CanKillQuery { get { return true; } }
        /// <summary>
        /// Only statements that are running are listed, because info &lt;&gt; '' leaves out idle
        /// connections. Database names are single-quoted into an IN list, for example IN('shop',
        /// 'crm').
        /// </summary>
        public List<string> ProcessListQuery(List<string> databases)
        {
            if (databases.Count == 0)
            {
                // mysql only support kill own account
                return new List<string> { "select * from information_schema.processlist where db = '' AND info <> ''" };
            }

            var dbs = databases.Select(o => o.SingleQuote()).ToList();
            var whereIn = $"IN({String.Join(", ", dbs)})";
            return new List<string> { "select * from information_schema.processlist where db " + whereIn + " AND info <> ''" };
        }

        /// <summary>
        /// Reads the process id from "ID", then from "id", and skips rows with neither. KILL QUERY
        /// stops the running statement but leaves the connection open.
        /// </summary>
        public List<string> KillProcessQuery(List<RowInterface> rows)
        {
            var queries = new List<string>();
            foreach (var row in rows)
            {
                var pid = row.Raw("ID");
                if (pid != null)
                {
                    var killProcessQuery = "KILL QUERY " + pid + ";";
                    queries.Add(killProcessQuery);
                }
                else
                {
                    pid = row.Raw("id");
                    if (pid != null)
                    {
                        var killProcessQuery = "KILL QUERY " + pid + ";";
                        queries.Add(killProcessQuery);
                    }
                }
            }
            return queries;
        }

        /// <summary>
        /// CREATE TABLE ... LIKE copies the structure and indexes; the rows are copied by a second
        /// INSERT ... SELECT only when WillCloneWithData is set.
        /// </summary>
        public List<string> CloneItemQuery(SQLItem item)
        {
            var queries = new List<string>();

            // https://www.mysqltutorial.org/mysql-basics/mysql-copy-table/
            queries.Add("CREATE TABLE " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.WillCloneWithName) + " LIKE " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + ";");
            if (item.WillCloneWithData)
            {
                queries.Add("INSERT INTO " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.WillCloneWithName) + " SELECT * FROM " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + ";");
            }
            return queries;
        }

        /// <summary>
        /// Foreign keys are read by parsing the SHOW CREATE TABLE text in ApplyTableForeignKey, not
        /// from information_schema.
        /// </summary>
        public string TableForeignKeyQuery(SQLItem item)
        {
            return "SHOW CREATE TABLE " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + ";";
        }

        public void LoadTableForeignKey(SQLItem item)
        {
            if (_connection == null)
            {
                return;
            }

            var res = _connection.Execute(new QueryParams(TableForeignKeyQuery(item), QueryType.Data, "", null, QuerySyntax.Command));
            ApplyTableForeignKey(item, res);
        }

        /// <summary>
        /// Parses each CONSTRAINT ... FOREIGN KEY line of the "Create Table" column and replaces
        /// item.ForeignKeys, leaving an empty list when there are no rows or no matches.
        /// </summary>
        private void ApplyTableForeignKey(SQLItem item, QueryResultInterface result)
        {
            var pattern = "\\s+CONSTRAINT ([^)]*) FOREIGN KEY \\([^)]*\\) REFERENCES ([^)]*\\.)?([^)]*) \\([^)]*\\)( ON DELETE (RESTRICT|CASCADE|SET NULL|NO ACTION))?( ON UPDATE (RESTRICT|CASCADE|SET NULL|SET DEFAULT|NO ACTION))?";

            var res = new List<SQLForeignKey>();

            if (result.Rows.Count > 0)
            {
                var createTable = result.Rows[0].Raw("Create Table") ?? "";
                foreach (var m in Regex.Matches(createTable, pattern))
                {
                    // Rewrites each match into '|'-separated parts. For "\n  CONSTRAINT `fk`
                    // FOREIGN KEY (`user_id`) REFERENCES `users` (`id`) ON DELETE CASCADE" it
                    // gives ["\n`fk`", "`user_id`", "`users`", "`id`", "ON_DELETE_CASCADE"].
                    // Multi-column lists stay in one part as "`a`,`b`" because ", " is collapsed
                    // first.
                    var parts = ((Match)m)
                        .Value
                        .Replace(" FOREIGN KEY ", "|")
                        .Replace("  CONSTRAINT ", "")
                        .Replace(" REFERENCES ", "|")
                        .Replace("(", "")
                        .Replace(")", "")
                        .Replace(", ", ",")
                        .Replace(" ON DELETE ", "|ON_DELETE_")
                        .Replace(" ON UPDATE ", "|ON_UPDATE_")
                        .Replace("SET NULL", "SETNULL")
                        .Replace("SET DEFAULT", "SETDEFAULT")
                        .Replace(" ", "|")
                        .Split('|');

                    // Parts 4 and 5 may each hold either rule, so both are checked for both
                    // prefixes. Substring(10) removes the ten-character "ON_DELETE_" or
                    // "ON_UPDATE_" prefix.
                    var ON_DELETE_Rule = "";
                    var ON_UPDATE_Rule = "";
                    if(parts.Count() > 4)
                    {
                        var valueIndexFour = parts[4];
                        if (valueIndexFour.StartsWith("ON_UPDATE_"))
                        {
                            ON_UPDATE_Rule = valueIndexFour.Substring(10, valueIndexFour.Length - 10);
                        }

                        if (valueIndexFour.StartsWith("ON_DELETE_"))
                        {
                            ON_DELETE_Rule = valueIndexFour.Substring(10, valueIndexFour.Length - 10);
                        }
                    }

                    if (parts.Count() > 5)
                    {
                        var valueIndexFive = parts[5];
                        if (valueIndexFive.StartsWith("ON_UPDATE_"))
                        {
                            ON_UPDATE_Rule = valueIndexFive.Substring(10, valueIndexFive.Length - 10);
                        }

                        if (valueIndexFive.StartsWith("ON_DELETE_"))
                        {
                            ON_DELETE_Rule = valueIndexFive.Substring(10, valueIndexFive.Length - 10);
                        }
                    }

                    // A missing rule becomes NO ACTION, and the SETNULL and SETDEFAULT tokens,
                    // joined earlier so the space split wouldn't break them, get their spaces
                    // back.
                    if(String.IsNullOrWhiteSpace(ON_UPDATE_Rule)==true)
                    {
                        ON_UPDATE_Rule = "NO ACTION";
                    }

                    if (ON_UPDATE_Rule == "SETNULL")
                    {
                        ON_UPDATE_Rule = "SET NULL";
                    }

                    if (ON_UPDATE_Rule == "SETDEFAULT")
                    {
                        ON_UPDATE_Rule = "SET DEFAULT";
                    }

                    if (ON_DELETE_Rule == "")
                    {
                        ON_DELETE_Rule = "NO ACTION";
                    }

                    if (ON_DELETE_Rule == "SETNULL")
                    {
                        ON_DELETE_Rule = "SET NULL";
                    }

                    if (ON_DELETE_Rule == "SETDEFAULT")
                    {
                        ON_DELETE_Rule = "SET DEFAULT";
                    }

                    // Part 0 is the constraint name with the leading newline from the \s+ match
                    // removed; part 2 is the referenced table, possibly schema-qualified.
                    var constraintName = parts.Count() > 0 ? parts[0].Replace("\n", "") : "";
                    var mixParentTable = parts.Count() > 2 ? parts[2].RemoveQuoteAndEscape() : "";

                    List<string> parentSchemaList = new List<string>();
                    // A schema-qualified reference looks like `db`.`tbl`. Splitting on "`.`" gives
                    // [schema, table], and the schema becomes the parent schema. In that case the
                    // table field keeps only the table part.
                    if (mixParentTable.Contains("`.`"))
                    {
                        parentSchemaList = mixParentTable.Split(new string[] { @"`.`" }, StringSplitOptions.None).ToList();
                        mixParentTable = parentSchemaList.Last();
                    }

                    // childColumns takes part 3, the referenced column list, and parentColumns
                    // takes part 1, the FOREIGN KEY column list. Each is split on ','.
                    var childColumns = parts.Count() > 3 ? parts[3].Split(',').ToList() : new List<string>();
                    var parentColumns = parts.Count() > 1 ? parts[1].Split(',').ToList() : new List<string>();

                    // Without a schema in the reference, the parent schema falls back to the
                    // item's own schema.
                    var key = new SQLForeignKey(constraintName.RemoveQuoteAndEscape(), parentSchemaList.FirstOrDefault() ?? item.Schema, mixParentTable, childColumns.Select((col) => col.RemoveQuoteAndEscape()).ToList(), item.Schema, item.Name, parentColumns.Select((col) => col.RemoveQuoteAndEscape()).ToList(), ON_UPDATE_Rule, ON_DELETE_Rule);
                    key.ParentNames = parentSchemaList;

                    res.Add(key);
                }
            }

            item.ForeignKeys = res;
        }

        /// <summary>
        /// Wraps the CHANGE clause from AlterColumnQuery with a placement. An empty AfterColumn
        /// gives FIRST, and a name is resolved through the item to the column's current name before
        /// AFTER is added.
        /// </summary>
        private string AlterColumnSetOrdinalPositionQuery(SQLItem item, RowInterface row)
        {
            var query = AlterColumnQuery(item, row).Trim(';');

            // Scenario 1: Setting an ordinal position will always send AfterColumn value,
            // meaning if After column is nil, it will be inserted at first
            if (row.AfterColumn == null)
            {
                return query;
            }
            else if (string.IsNullOrEmpty(row.AfterColumn))
            {
                query += " FIRST";
            }
            else // resolve old column name
            {
                // A resolved "" also means FIRST, while a null result leaves the clause without
                // placement.
                var col = item.ResolveStructurePositionAfterColumn(row.AfterColumn);
                if (col != null && col.Length > 0)
                {
                    query += " AFTER " + DatabaseUtils.AddBacktickQuote(col);
                }
                else if (col != null)
                {
                    query += " FIRST";
                }
            }

            return query;
        }

        /// <summary>
        /// Builds CHANGE old new type [charset] null/default [extra] COMMENT. It returns "" unless
        /// the original name, edited name and edited type are all present.
        /// </summary>
        private string AlterColumnQuery(SQLItem item, RowInterface row)
        {
            var comment = row.LastRaw("comment") ?? "";
            var column_name = row.Raw("column_name");
            if (column_name != null)
            {
                var ncolumn_name = row.LastRaw("column_name");
                if (ncolumn_name != null)
                {
                    var datatype = row.LastRaw("data_type");
                    if (datatype != null)
                    {
                        var query = "CHANGE " + DatabaseUtils.AddBacktickQuote(column_name) + " ";
                        var defaultOp = GetDefaultOp(row);

                        string encoding;
                        // Character set and collation are added only when the type name contains
                        // text or char, for example VARCHAR(100) or TEXT.
                        if (datatype.ToLower().Contains("text") || datatype.ToLower().Contains("char"))
                        {
                            encoding = GetEncoding(row);
                        }
                        else
                        {
                            encoding = "";
                        }

                        var extra = row.LastRaw("extra");
                        // extra, such as auto_increment or on update CURRENT_TIMESTAMP, is carried
                        // over unless it is empty, "none" or "default_generated", compared without
                        // regard to case.
                        if (extra != null && !string.IsNullOrEmpty(extra) && extra.ToLower() != "none" && extra.ToLower() != "default_generated")
                        {
                            query = query + DatabaseUtils.AddBacktickQuote(ncolumn_name) + " " + datatype + encoding + " " + defaultOp + extra + " COMMENT " + DatabaseUtils.AddSingleQuote(comment);
                        }
                        else
                        {
                            query = query + DatabaseUtils.AddBacktickQuote(ncolumn_name) + " " + datatype + encoding + " " + defaultOp + "COMMENT " + DatabaseUtils.AddSingleQuote(comment);
                        }

                        return query;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Returns the nullability, then AUTO_INCREMENT or DEFAULT, always ending with a space so
        /// COMMENT can follow directly. For example, nullable with default abc on varchar gives
        /// "NULL DEFAULT 'abc' ", and NOT NULL with no default gives "NOT NULL ".
        /// </summary>
        private string GetDefaultOp(RowInterface row)
        {
            var res = "";
            var notNullClause = "NULL ";
            var isNullableRes = row.LastRaw("is_nullable");
            if (isNullableRes != null && isNullableRes.ToUpper() == "NO")
            {
                notNullClause = "NOT NULL ";
            }

            string defaultValue = null;
            var haveQuote = false;
            // A constant is used bare unless it is blank or "DEFAULT", which both mean no default.
            // A non-constant default is quoted unless the date, time or bit rule below applies.
            var constant = row.Constant("column_default");
            if (constant != null)
            {
                if (constant.ToUpper() != "DEFAULT" && !string.IsNullOrWhiteSpace(constant))
                {
                    defaultValue = constant;
                }
            }
            else
            {
                var column_default = row.LastRaw("column_default");
                if (column_default != null)
                {
                    defaultValue = column_default;
                    haveQuote = true;
                    var data_type = row.LastRaw("data_type");
                    if (data_type != null)
                    {
                        var ops = data_type.ToLower().Split('(').FirstOrDefault();
                        if (ops != null)
                        {
                            var noQuoteList = new List<string>() { "date", "datetime", "time", "timestamp" };
                            // && binds tighter than ||, so bit is always unquoted, while date and
                            // time types are unquoted only when the value doesn't start with a
                            // digit, for example CURRENT_TIMESTAMP.
                            if (ops == "bit" || noQuoteList.Contains(ops) && !char.IsNumber(column_default.Trim().FirstOrDefault()))
                            {
                                haveQuote = false;
                            }
                        }
                    }
                }
            }

            if (haveQuote)
            {
                defaultValue = DatabaseUtils.AddSingleQuote(defaultValue);
            }

            // The auto_increment and NULL tests see the value after quoting, so in practice only
            // unquoted values, such as constants, can match them. A NULL default on a NOT NULL
            // column is left out.
            if (defaultValue != null)
            {
                if (defaultValue.ToLower() == "auto_increment")
                {
                    res = notNullClause + "AUTO_INCREMENT ";
                }
                else if (defaultValue == "NULL" && notNullClause == "NOT NULL ")
                {
                    res = notNullClause ?? "";
                }
                else
                {
                    res = notNullClause + "DEFAULT " + defaultValue + " ";
                }
            }
            else
            {
                res = notNullClause;
            }

            return res;
        }

        public bool CanIgnoreForeignKeyOnDelete
        {
            get { return true; }
        }

        public bool CanCascadeOnDelete
        {
            get { return true; }
        }

        public bool CanRestartIdentityOnTruncate { get { return false; } }
        public bool CanCascadeOnTruncate { get { return true; } }

        public bool ShouldDisableForeignKeyCheck { get { return true; } }

        public bool CanCreateTable { get { return true; } }
        public bool CanCreateView { get { return true; } }
        public bool CanCreateMaterializedView { get { return false; } }
        public bool CanCreateFunction { get { return true; } }
        public bool HasUserManagement { get { return true; } }
        /// <summary>
        /// Maps display names to the version keys used for the tool labels.
        /// </summary>
        public Dictionary<string, string> VersionsSupported()
        {
            return new Dictionary<string, string> { { "MySQL 8.0", "ms_8.0" }, { "MySQL 5.7", "ms_5.7" } };
        }

        /// <summary>
        /// Full set of dump options offered; DumpDatabaseDefaultOptions is a shorter list of three.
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
                "--no-tablespaces",
            };
        }
        public List<string> DumpDatabaseDefaultOptions()
        {
            // https://dev.mysql.com/doc/refman/5.5/en/mysqldump-sql-format.html
            return new List<string>() {
                "--compress",
                "--routines",
                "--lock-tables=false"
            };
        }

        /// <summary>
        /// Restore options offered; the default list is empty.
        /// </summary>
        public List<string> RestoreDatabaseOptions()
        {
            return new List<string>()
            {
                "--enable-cleartext-plugin",
                "--compress",
                "--force"
            };
        }

        public List<string> RestoreDatabaseDefaultOptions()
        {
            return new List<string>()
            {
            };
        }

        public bool SupportBackupAndRestore
        {
            get { return true; }
        }

        public bool AllowAlterColumnPosition
        {
            get { return true; }
        }

        /// <summary>
        /// Drops a foreign key by constraint name on the schema-qualified child table.
        /// </summary>
        public List<string> AlterTableDeleteContraint(SQLForeignKey key)
        {
            var query = new List<string>();

            query.Add("ALTER TABLE " + DatabaseUtils.AddBacktickQuote(key.ChildSchema) + "." + DatabaseUtils.AddBacktickQuote(key.ChildName) + " DROP FOREIGN KEY " + DatabaseUtils.AddBacktickQuote(key.ConstraintName) + ";");

            return query;
        }

        /// <summary>
        /// Column lists are backticked and joined without spaces. Both the child and the parent
        /// table are written schema-qualified.
        /// </summary>
        public List<string> AlterTableInsertConstraint(SQLForeignKey key)
        {
            // https://www.mysqltutorial.org/mysql-foreign-key/mysql-add-foreign-key/
            string childColumns = string.Join(",", key.ChildColumns.Select(column => DatabaseUtils.AddBacktickQuote(column)));
            string parentColumns = string.Join(",", key.ParentColumns.Select(column => DatabaseUtils.AddBacktickQuote(column)));

            var query = "ALTER TABLE " + DatabaseUtils.AddBacktickQuote(key.ChildSchema) + "." + DatabaseUtils.AddBacktickQuote(key.ChildName) + " ADD FOREIGN KEY (" + childColumns + ") REFERENCES " + DatabaseUtils.AddBacktickQuote(key.ParentSchema) + "." + DatabaseUtils.AddBacktickQuote(key.ParentName) + " (" + parentColumns + ")";
            // An empty rule and "NO ACTION" produce the same statement because the clause is left
            // out, letting the server apply its default.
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

        public bool SupportSQLExportOptions
        {
            get { return true; }
        }

        public bool SupportLimitQueryRowsReturned
        {
            get { return true; }
        }

        /// <summary>
        /// total_size is data_length plus index_length, as the server reports them. One statement
        /// covers every table in the database.
        /// </summary>
        public List<string> AllTableStatistics(string database, string schema)
        {
            return [
                "SELECT table_name AS`name`,table_comment AS `comment`,data_length AS `data_size`,index_length AS `index_size`,(data_length+index_length) AS `total_size`FROM information_schema.TABLES WHERE table_schema=" + database.SingleQuote() + ";"
            ];
        }

        public List<string> TableStatistic(string database, SQLItem item)
        {
            var queries = new List<string>();
            // https://www.mysqltutorial.org/mysql-indexes/mysql-show-index/

            queries.Add("SELECT table_name AS`name`,table_comment AS `comment`,data_length AS `data_size`,index_length AS `index_size`,(data_length+index_length) AS `total_size`FROM information_schema.TABLES WHERE table_schema=" + database.SingleQuote() + " AND table_name=" + item.Name.SingleQuote() + ";");

            return queries;
        }

        /// <summary>
        /// Joins the tables with the collation-to-charset mapping on table_collation to report each
        /// table's character set, engine and estimated rows.
        /// </summary>
        public List<string> TableOverview(string database, string schema)
        {
            return [
                "SELECT CCSA.character_set_name as charset,T.table_collation as collation,T.engine as engine,T.table_name AS name,T.table_rows AS estimated_row FROM information_schema.TABLES T,information_schema.COLLATION_CHARACTER_SET_APPLICABILITY CCSA WHERE CCSA.collation_name=T.table_collation AND T.TABLE_SCHEMA=" + schema.SingleQuote() + ";"
            ];
        }

        /// <summary>
        /// A null EditedComment sets the comment to an empty string.
        /// </summary>
        public List<string> AlterTableCommentOnTableQuery(SQLItem item)
        {
            var tableComment = item.EditedComment ?? "";
            var query = "ALTER TABLE " + StringUtils.Backtick(item.Schema) + "." + StringUtils.Backtick(item.Name) + " COMMENT = " + StringUtils.SingleQuote(tableComment) + ";";
            return new List<string>() { query };
        }

        public bool AllowCommentOnTable { get { return true; } }

        /// <summary>
        /// Runs every metadata lookup at once, one query each. LoadPrimary has to come before
        /// LoadUniqueIndexColumns, because the latter skips tables that already have a primary key.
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
        /// Deferred form of LoadItemMetaData: each statement carries a callback that applies its
        /// result. Null is returned for items that are neither tables nor views. The primary
        /// callback resets the unique-index cache, so it is listed first, and the unique callback
        /// then checks Primary.
        /// </summary>
        public List<ItemMetaDataStatement> ItemMetaDataStatements(SQLItem item)
        {
            var tableStructureQuery = TableStructureQuery(item);
            if (tableStructureQuery == "") { return null; }

            var statements = new List<ItemMetaDataStatement>()
            {
                new ItemMetaDataStatement(TablePrimaryQuery(item), (result) =>
                                                                   {
                                                                       ApplyPrimary(item, result);
                                                                       item.CachedUniqueIndexColumns = new List<List<string>>();
                                                                   }),
            };

            if (item.Type == "table")
            {
                statements.Add(new ItemMetaDataStatement(TableUniqueIndexColumnsQuery(item), (result) =>
                                                                                              {
                                                                                                  // Unique indexes are applied only when the primary
                                                                                                  // key came back empty or null, matching the
                                                                                                  // condition in LoadUniqueIndexColumns.
                                                                                                  if (item.Primary == null || (item.Primary != null && item.Primary.Count <= 0))
                                                                                                  {
                                                                                                      ApplyUniqueIndexColumns(item, result);
                                                                                                  }
                                                                                              }));
            }

            statements.Add(new ItemMetaDataStatement(TableForeignKeyQuery(item), (result) =>
                                                                                  {
                                                                                      ApplyTableForeignKey(item, result);
                                                                                  }));

            statements.Add(new ItemMetaDataStatement(TableEnumQuery(item), (result) =>
                                                                           {
                                                                               ApplyEnum(item, result);
                                                                           }));

            statements.Add(new ItemMetaDataStatement(tableStructureQuery, (result) =>
                                                                          {
                                                                              ApplyVirtualColumns(item, result);
                                                                          }));

            return statements;
        }

        /// <summary>
        /// Runs the enum query at once and applies it; without a connection DefinedTypes is left
        /// unchanged.
        /// </summary>
        private void LoadEnum(SQLItem item)
        {
            if (_connection == null)
            {
                return;
            }

            var enumRes = _connection.Execute(new QueryParams(TableEnumQuery(item), QueryType.Data, "", null, QuerySyntax.Command));
            ApplyEnum(item, enumRes);
        }

        private string TableEnumQuery(SQLItem item)
        {
            return "SELECT table_name as table_name,column_name as column_name,column_type as column_type FROM information_schema.columns WHERE table_schema=" + item.Schema.SingleQuote() + " AND table_name=" + item.Name.SingleQuote() + " AND data_type='enum';";
        }

        /// <summary>
        /// Clears DefinedTypes and adds one DatabaseType per enum column. A missing column_type
        /// falls back to enum(), which becomes an empty list.
        /// </summary>
        private void ApplyEnum(SQLItem item, QueryResultInterface enumRes)
        {
            item.DefinedTypes.Clear();
            foreach (var row in enumRes.Rows)
            {
                var tabelName = row.Raw("table_name") ?? "";
                var columnName = row.Raw("column_name") ?? "";
                var defined = row.Raw("column_type") ?? "enum()";
                // column_type such as enum('a','b') loses its five-character "enum(" prefix and
                // its closing parenthesis and is wrapped in brackets, giving ['a','b'] for
                // ToListOfString.
                var statuses = ("[" + defined.DropFirst(5).DropLast(1) + "]").ToListOfString();
                var type = new DatabaseType(item.Schema, columnName, tabelName);
                type.Define.AddRange(statuses);
                item.DefinedTypes.Add(type);
            }
        }

        /// <summary>
        /// Runs the structure query at once; the result is cached on the item along with the
        /// generated-column names.
        /// </summary>
        private void LoadVirtualColumns(SQLItem item)
        {
            if (_connection == null)
            {
                return;
            }

            var structureRes = _connection.Execute(new QueryParams(TableStructureQuery(item), QueryType.Data, "", null, QuerySyntax.Command));
            ApplyVirtualColumns(item, structureRes);
        }

        private void ApplyVirtualColumns(SQLItem item, QueryResultInterface res)
        {
            item.CachedStructure = res.Rows;

            var virtualColumns = new List<string>() { "VIRTUAL GENERATED", "STORED GENERATED" };

            // Columns whose extra field, uppercased, is VIRTUAL GENERATED or STORED GENERATED are
            // recorded by name. InsertRowQuery leaves them out because the server computes them.
            item.CachedVirtualColumns = item.CachedStructure.FindAll((column) => virtualColumns.Contains(((column.Raw("extra") ?? "").ToUpper()))).Select((column) => column.Raw("column_name") ?? "").ToList();
        }

        /// <summary>
        /// Schema-qualified backticked name for queries on the item as it exists on the server.
        /// </summary>
        private string NameForQuery(SQLItem item)
        {
            return  StringUtils.Backtick(item.Schema) + "." + StringUtils.Backtick(item.Name);
        }
        
        /// <summary>
        /// Same as NameForQuery but with LastName, the name after editing.
        /// </summary>
        private string EditedNameForQuery(SQLItem item)
        {
            return StringUtils.Backtick(item.Schema) + "." + StringUtils.Backtick(item.LastName);
        }

        public bool HasTrigger { get { return true; } }
        /// <summary>
        /// Lists triggers of one table with aliases name, event, timing, statement and created,
        /// which the trigger builders below read back.
        /// </summary>
        public List<string> TableTriggerQuery(SQLItem item)
        {
            // https://www.mysqltutorial.org/mysql-triggers/mysql-drop-trigger/

            return new List<string>()
            {
                "SELECT trigger_name as name,event_manipulation as event,action_timing as timing,action_statement as statement,created as created FROM information_schema.triggers WHERE event_object_schema=" + item.Schema.SingleQuote() + " AND event_object_table=" + item.Name.SingleQuote()
            };
        }

        /// <summary>
        /// Produces CREATE TRIGGER only when name, statement, timing and event are all present;
        /// otherwise it returns an empty list.
        /// </summary>
        public List<string> AlterTableInsertTrigger(SQLItem item, RowInterface row)
        {
            var queries = new List<string>();
            var name = row.LastRaw("name");
            if (name != null)
            {
                var statement = row.LastRaw("statement");
                if (statement != null)
                {
                    var timing = row.LastRaw("timing");
                    if (timing != null)
                    {
                        var eventName = row.LastRaw("event");
                        if (eventName != null)
                        {
                            // https://www.mysqltutorial.org/mysql-triggers/creating-triggers/
                            var trigger = "CREATE TRIGGER " + StringUtils.Backtick(name) + " " + timing + " " + eventName + " ON " + NameForQuery(item) + " FOR EACH ROW " + statement + ";";

                            queries.Add(trigger);
                        }
                    }
                }
            }
            return queries;
        }

        // https://www.mysqltutorial.org/mysql-triggers/mysql-drop-trigger/
        public List<string> AlterTableUpdateTrigger(SQLItem item, RowInterface row)
        {
            // Triggers are replaced by dropping the original one, qualified by schema, and
            // creating the edited one. A trigger marked for deletion gets only the drop. Missing
            // edited fields produce no statements at all, not even the drop.
            var queries = new List<string>();
            var originalName = row.Raw("name");
            if (originalName != null)
            {
                var name = row.LastRaw("name");
                if (name != null)
                {
                    var statement = row.LastRaw("statement");
                    if (statement != null)
                    {
                        var timing = row.LastRaw("timing");
                        if (timing != null)
                        {
                            var eventName = row.LastRaw("event");
                            if (eventName != null)
                            {
                                // https://www.mysqltutorial.org/mysql-triggers/mysql-drop-trigger/
                                // drop by original name because of name changing
                                var dropTrigger = "DROP TRIGGER " + StringUtils.Backtick(item.Schema) + "." + StringUtils.Backtick(originalName) + ";";

                                queries.Add(dropTrigger);

                                // create only if it will not be deleted.
                                if (row.WillDelete == false)
                                {
                                    // https://www.mysqltutorial.org/mysql-triggers/creating-triggers/
                                    var createTrigger = "CREATE TRIGGER " + StringUtils.Backtick(name) + " " + timing + " " + eventName + " ON " + NameForQuery(item) + " FOR EACH ROW " + statement + ";";

                                    queries.Add(createTrigger);
                                }
                            }
                        }
                    }
                }
            }
            return queries;
        }

        /// <summary>
        /// HasCrossDatabaseForeignKey is true, matching the schema split in ApplyTableForeignKey.
        /// HasLazyLoadItems is false.
        /// </summary>
        public bool HasCrossDatabaseForeignKey { get { return true; } }

        public bool HasLazyLoadItems { get { return false; } }
    }
}
