/*
 * Connects to a MySQL or MariaDB server through native client-library calls and turns the
 * application's edits to tables, rows, users and structure into MySQL SQL text. Connect prepares a
 * native handle with timeouts and TLS options, wraps it in an MSConnection held in _connection,
 * and then reads the charset, timeouts, TLS version and server version into fields that later
 * builders use. Many methods only return SQL text or QueryParams; the ones that run SQL go through
 * _connection.Execute. Escape, Version and Encoding all depend on the state Connect left behind.
 * Item metadata is loaded either directly by LoadItemMetaData or as query-and-callback pairs from
 * ItemMetaDataStatements, and both fill the caches that the row-editing builders read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Drivers.MySQL
{
    class MSDatabase : DatabaseInterface, CheckInterface, ItemMetaDataBatchInterface
    {
        /// <summary>
        /// Filled by LoadVersion after a successful connect, with a "MySQL " or "MariaDB " prefix.
        /// Geometry literals, the check helpers and UpdateUserQuery all pass it on, and an empty
        /// value makes UpdateUserQuery use the PASSWORD() form.
        /// </summary>
        public string Version { get; set; } = "";

        /// <summary>
        /// Holds the message for failures that happen before a connection wrapper exists; LastError
        /// returns it only while _connection is null.
        /// </summary>
        private string _LocalError = "";
        /// <summary>
        /// Every native import below loads from this relative path, and Connect builds the client
        /// plugin folder under the same arm64 directory of the application base.
        /// </summary>
        private const string libPath = "arm64\\libmariadb.dll";

        /// <summary>
        /// Set by LoadTLS to the session's ssl_version value, or to an empty string; ServerInfo
        /// appends it to Version only when it is non-empty.
        /// </summary>
        private string TLS = "";

        /// <summary>
        /// The single connection wrapper that all queries run on. It is null before Connect and
        /// after Close, and many methods return early or fall back when it is null.
        /// </summary>
        private ConnectionInterface _connection;

        public MSDatabase() { }

        /// <summary>
        /// Charset name in effect on the session, written by UpdateVariables and ChangeEncoding and
        /// emitted into the dump header's SET NAMES line.
        /// </summary>
        private string Encoding = "";

        /// <summary>
        /// Managed mirror of the native field descriptor returned by mysql_fetch_field. The fields
        /// are laid out in declaration order, so their order and widths must match the native
        /// structure exactly, with CULong covering the platform-sized unsigned long members.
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
        /// Option codes passed straight to mysql_options. The numeric values belong to the native
        /// library, so entries must not be renumbered.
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
            MYSQL_OPT_USE_REMOTE_CONNECTION = 14,
            MYSQL_OPT_USE_EMBEDDED_CONNECTION = 15,
            MYSQL_OPT_GUESS_CONNECTION = 16,
            MYSQL_SET_CLIENT_IP = 17,
            MYSQL_SECURE_AUTH = 18,
            MYSQL_REPORT_DATA_TRUNCATION = 19,
            MYSQL_OPT_RECONNECT = 20,
            MYSQL_OPT_SSL_VERIFY_SERVER_CERT = 21,
            MYSQL_PLUGIN_DIR = 22,
            MYSQL_DEFAULT_AUTH = 23,
            MYSQL_OPT_BIND = 24,
            MYSQL_OPT_SSL_KEY = 25,
            MYSQL_OPT_SSL_CERT = 26,
            MYSQL_OPT_SSL_CA = 27,
            MYSQL_OPT_SSL_CAPATH = 28,
            MYSQL_OPT_SSL_CIPHER = 29,
            MYSQL_OPT_SSL_CRL = 30,
            MYSQL_OPT_SSL_CRLPATH = 31,
            MYSQL_OPT_CONNECT_ATTR_RESET = 32,
            MYSQL_OPT_CONNECT_ATTR_ADD = 33,
            MYSQL_OPT_CONNECT_ATTR_DELETE = 34,
            MYSQL_SERVER_PUBLIC_KEY = 35,
            MYSQL_ENABLE_CLEARTEXT_PLUGIN = 36,
            MYSQL_OPT_CAN_HANDLE_EXPIRED_PASSWORDS = 37,
            MYSQL_OPT_SSL_ENFORCE = 38,
            MYSQL_OPT_MAX_ALLOWED_PACKET = 39,
            MYSQL_OPT_NET_BUFFER_LENGTH = 40,
            MYSQL_OPT_TLS_VERSION = 41,
            MYSQL_OPT_SSL_MODE = 42,
            MYSQL_OPT_GET_SERVER_PUBLIC_KEY = 43,
        }

        /// <summary>
        /// Connect casts p.TLSMode to MySQLTlsMode, not to this enum, when it decides which SSL
        /// options to set.
        /// </summary>
        public enum mysql_ssl_mode : int
        {
            SSL_MODE_DISABLED = 1,
            SSL_MODE_PREFERRED = 2,
            SSL_MODE_REQUIRED = 3,
            SSL_MODE_VERIFY_CA = 4,
            SSL_MODE_VERIFY_IDENTITY = 5,
        }

        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mysql_init(IntPtr mysql);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern void mysql_close(IntPtr mysql);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_num_fields(IntPtr result);
        /// <summary>
        /// Returns a reference into memory owned by the native result, so the struct is valid only
        /// until that result is released with mysql_free_result.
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
        /// Two overloads of the same native entry point: numeric options pass an int by reference,
        /// and path or name options pass a string that is marshalled for the duration of the call.
        /// </summary>
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_options(IntPtr mysql, mysql_option option, ref int value);
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_options(IntPtr mysql, mysql_option option, string value);

        /// <summary>
        /// The password is taken as a raw pointer so Connect can hand over its own UTF-8 buffer
        /// from StringUtils.EncodeToPointer; the other strings use default marshalling.
        /// </summary>
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr mysql_real_connect(IntPtr mysql, string host, string user, IntPtr password, string db, uint port, string sock, ulong flag);
        /// <summary>
        /// The query is passed as a byte array with an explicit length, so the caller controls the
        /// encoding and an embedded zero byte does not end the text early.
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
        /// Escapes length bytes of the source buffer into the destination buffer. Under the
        /// library's contract, the destination needs room for twice the input length plus a
        /// terminator.
        /// </summary>
        [DllImport(libPath, CallingConvention = CallingConvention.Cdecl)]
        public static extern int mysql_real_escape_string(IntPtr mysql, byte[] buffer, byte[] utfBuffer, uint length);



        /// <summary>
        /// When true, LoadItems also queries information_schema.routines and fills the Functions
        /// section; otherwise that section comes back empty.
        /// </summary>
        public bool EnableFunctionSection { get; set; }
        public bool EnableSequenceSection { get; set; }

        /// <summary>
        /// Builds a new native handle, applies options, connects over a socket file or TCP and
        /// checks TLS where the mode demands it, and only then replaces the previous connection.
        /// Setup failures return false with _LocalError set. After a failed connect the handle is
        /// still wrapped, so LastError reports the native error.
        /// </summary>
        public bool Connect(ConnectionParams p)
        {
            

            // An empty port string is rejected before any native call. A non-empty but non-numeric
            // port falls through to the 3306 default below.
            if (p.Port == "")
            {
                _LocalError = "Port can be empty";
                return false;
            }

            try
            {
                // This environment variable and the MYSQL_PLUGIN_DIR option below both point at
                // the bundled plugin folder, so authentication plugins are loaded from the
                // application directory.
                string pluginDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "arm64", "plugin");
                Environment.SetEnvironmentVariable("MARIADB_PLUGIN_DIR", pluginDir);

                // Passing a zero pointer makes mysql_init allocate the handle. A zero result means
                // allocation failed, so there is nothing to close on this exit.
                var mysql = mysql_init(IntPtr.Zero);
                if (mysql == IntPtr.Zero)
                {
                    _LocalError = "Cannot connect to MySQL. The native MySQL library may be missing or incompatible.";
                    return false;
                }

                if (!uint.TryParse(p.Port, out uint port))
                {
                    port = 3306;
                }

                // Options only take effect when set before mysql_real_connect. The connect timeout
                // is 20 and the read and write timeouts are 6000, in the units the library defines
                // for these options.
                int timeout = 6000;
                int connectTimeout = 20;
                mysql_options(mysql, mysql_option.MYSQL_OPT_CONNECT_TIMEOUT, ref connectTimeout);
                mysql_options(mysql, mysql_option.MYSQL_OPT_READ_TIMEOUT, ref timeout);
                mysql_options(mysql, mysql_option.MYSQL_OPT_WRITE_TIMEOUT, ref timeout);

                // Both branches set the flag explicitly, so the handle always carries a definite 0
                // or 1 rather than the library default; the cleartext plugin option below follows
                // the same pattern.
                if (p.OtherOptions.Contains("MYSQL_OPT_LOCAL_INFILE"))
                {
                    int declare = 1;
                    mysql_options(mysql, mysql_option.MYSQL_OPT_LOCAL_INFILE, ref declare);
                }
                else
                {
                    int declare = 0;
                    mysql_options(mysql, mysql_option.MYSQL_OPT_LOCAL_INFILE, ref declare);
                }

                if (p.OtherOptions.Contains("LIBMYSQL_ENABLE_CLEARTEXT_PLUGIN"))
                {
                    int declare = 1;
                    mysql_options(mysql, mysql_option.MYSQL_ENABLE_CLEARTEXT_PLUGIN, ref declare);
                }
                else
                {
                    int declare = 0;
                    mysql_options(mysql, mysql_option.MYSQL_ENABLE_CLEARTEXT_PLUGIN, ref declare);
                }

                // p.TLSMode is cast directly to MySQLTlsMode, so its integer values must line up
                // with that enum. SSLMode passes the same integer to MySQLTls.CommandLineMode.
                var tlsMode = (MySQLTlsMode)p.TLSMode;

                mysql_options(mysql, mysql_option.MYSQL_PLUGIN_DIR, pluginDir);

                // flag is reused by reference for both options. Every mode except Disabled forces
                // SSL, and only VerifyIdentity also asks the library to check the server
                // certificate. If the library rejects either option, the handle is closed at once.
                int flag = 1;
                if (tlsMode != MySQLTlsMode.Disabled &&
                    mysql_options(mysql, mysql_option.MYSQL_OPT_SSL_ENFORCE, ref flag) != 0)
                {
                    mysql_close(mysql);
                    _LocalError = "Could not enable MySQL SSL.";
                    return false;
                }

                if (tlsMode == MySQLTlsMode.VerifyIdentity &&
                    mysql_options(mysql, mysql_option.MYSQL_OPT_SSL_VERIFY_SERVER_CERT, ref flag) != 0)
                {
                    mysql_close(mysql);
                    _LocalError = "Could not enable MySQL server certificate verification.";
                    return false;
                }

                string pOpen = null;
                bool caApplied = false;
                // TLSPaths is positional: index 0 is the client key, 1 the client certificate and
                // 2 the CA. A missing file is skipped but still advances pathIndex, so a blank key
                // path does not shift the certificate into the key slot. Entries past index 2 are
                // ignored.
                if (tlsMode != MySQLTlsMode.Disabled && p.TLSPaths != null)
                {
                    int pathIndex = 0;
                    foreach (var item in p.TLSPaths)
                    {
                        string filePath = item.ToString();
                        if (System.IO.File.Exists(filePath))
                        {
                            switch (pathIndex)
                            {
                                case 0:
                                    // Each option receives the path returned by
                                    // SyncFiles.NativeOpenPath, which also records a folder in
                                    // pOpen. That folder is removed after connecting and on the CA
                                    // failure exits.
                                    mysql_options(mysql, mysql_option.MYSQL_OPT_SSL_KEY, SyncFiles.NativeOpenPath(filePath, "ssl-key", ref pOpen));
                                    break;
                                case 1:
                                    mysql_options(mysql, mysql_option.MYSQL_OPT_SSL_CERT, SyncFiles.NativeOpenPath(filePath, "ssl-cert", ref pOpen));
                                    break;
                                case 2:
                                    int caResult = mysql_options(mysql, mysql_option.MYSQL_OPT_SSL_CA, SyncFiles.NativeOpenPath(filePath, "ssl-ca", ref pOpen));
                                    // caApplied records only whether the library accepted the CA
                                    // option. A CA failure is fatal only when
                                    // MySQLTls.VerifiesCertificate reports that the mode checks
                                    // certificates; otherwise connecting continues without a CA.
                                    caApplied = caResult == 0;
                                    if (caResult != 0 && MySQLTls.VerifiesCertificate(tlsMode))
                                    {
                                        SyncFiles.RemoveNativeOpenFolder(pOpen);
                                        mysql_close(mysql);
                                        _LocalError = "Could not configure the MySQL CA certificate.";
                                        return false;
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }

                        pathIndex += 1;
                    }
                }

                // VERIFY-CA stops here when the CA file is missing, absent from TLSPaths or
                // rejected by the library, because caApplied stays false in all three cases.
                if (tlsMode == MySQLTlsMode.VerifyCA && !caApplied)
                {
                    SyncFiles.RemoveNativeOpenFolder(pOpen);
                    mysql_close(mysql);
                    _LocalError = "MySQL VERIFY-CA requires a readable CA certificate file.";
                    return false;
                }

                // The password is encoded into an unmanaged UTF-8 buffer and freed right after
                // both connect branches, whether or not the connect succeeded.
                var pass = StringUtils.EncodeToPointer(p.Pass);
                bool isOK;

                // A host that ends in ".sock" and exists as a file is treated as a Unix socket
                // path, so host is null and port is 0. Any other host, including a socket path
                // whose file is missing, connects over TCP with the parsed port.
                if (!string.IsNullOrEmpty(p.Host) && p.Host.EndsWith(".sock") && System.IO.File.Exists(p.Host))
                {
                    isOK = mysql_real_connect(mysql, null, p.User, pass, p.Db, 0, p.Host, 0x00010000) != IntPtr.Zero;
                }
                else
                {
                    isOK = mysql_real_connect(mysql, p.Host, p.User, pass, p.Db, port, null, 0x00010000) != IntPtr.Zero;
                }

                StringUtils.FreeUtf8Pointer(pass);
                SyncFiles.RemoveNativeOpenFolder(pOpen);

                // An established connection can still be unencrypted. For Required and
                // certificate-verifying modes, a connection with no negotiated cipher is closed
                // and reported as an error.
                if (isOK &&
                    (tlsMode == MySQLTlsMode.Required || MySQLTls.VerifiesCertificate(tlsMode)) &&
                    mysql_get_ssl_cipher(mysql) == IntPtr.Zero)
                {
                    mysql_close(mysql);
                    _LocalError = "SSL connection error: SSL is required but the server doesn't support it";
                    return false;
                }

                // The previous connection is closed only at this point, so every earlier failure
                // return leaves it open. The new handle is wrapped even when isOK is false, which
                // lets LastError read the native failure through ErrorString.
                Close();
                this._connection = new MSConnection() {Pt = mysql, IsBusy = false};

                if (isOK)
                {
                    // Post-connect setup runs in this order on the new wrapper: charset and
                    // timeouts first, then the TLS query, then the version query.
                    this.UpdateVariables(mysql, p);
                    this.TLS = this.LoadTLS();
                    this.Version = this.LoadVersion();
                }

                return isOK;
            }
            catch (Exception e)
            {
                _LocalError = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Applies the requested charset and falls back to utf8 if the server rejects it, then
        /// raises interactive_timeout and wait_timeout to at least 28800. Example: SHOW VARIABLES
        /// returns interactive_timeout 600 and no wait_timeout row. founded is true and both values
        /// are below 28800, because the missing one stays 0, so both SET statements run.
        /// </summary>
        private void UpdateVariables(IntPtr mysql, ConnectionParams p)
        {
            if (_connection == null) return;

            string encoding = "utf8mb4";
            if (!string.IsNullOrEmpty(p.DatabaseEncoding))
            {
                encoding = p.DatabaseEncoding;
            }

            // Encoding is recorded before the result is checked so the fallback can overwrite it.
            // On success it keeps the requested name, which is utf8mb4 when DatabaseEncoding is
            // empty.
            var set = mysql_set_character_set(mysql, encoding);

            Encoding = encoding;

            if (set != 0)
            {
                mysql_set_character_set(mysql, "utf8");
                Encoding = "utf8";
            }

            var res = this._connection.Execute(new QueryParams("SHOW VARIABLES", QueryType.Data));
            var founded = false;

            // A value that fails int.Parse stays 0, so it also triggers the SET below as long as
            // either variable name was seen.
            int waitTimeout = 0;
            int interactiveTimeout = 0;

            foreach (var row in res.Rows)
            {
                string name = row.Raw(0);
                string value = row.Raw(1);
                if (name != null && name.ToLower() == "interactive_timeout")
                {
                    founded = true;
                    try
                    {
                        interactiveTimeout = int.Parse(value);
                    }
                    catch { }
                }
                if (name != null && name.ToLower() == "wait_timeout")
                {
                    founded = true;
                    try
                    {
                        waitTimeout = int.Parse(value);
                    }
                    catch { }
                }
            }

            // When neither variable appears in the result, founded stays false and no SET is sent.
            if ((interactiveTimeout < 28800) & founded)
            {
                this._connection.Execute(new QueryParams("SET interactive_timeout=28800", QueryType.Data));
            }

            if ((waitTimeout < 28800) & founded)
            {
                this._connection.Execute(new QueryParams("SET wait_timeout=28800", QueryType.Data));
            }
        }

        /// <summary>
        /// Closes the native handle once and zeroes the stored pointer, so a second Close does
        /// nothing. It then drops the wrapper so later calls see no connection. A wrapper of any
        /// other type is dropped without a native close.
        /// </summary>
        public void Close()
        {
            if (_connection is MSConnection conn && conn.Pt != IntPtr.Zero)
            {
                mysql_close(conn.Pt);
                conn.Pt = IntPtr.Zero;
            }
            _connection = null;
        }

        /// <summary>
        /// Runs a trivial SELECT and treats Status 0 as alive. A null result or a missing
        /// connection both report false.
        /// </summary>
        public bool  Ping()
        {
            if (this._connection != null)
            {
                var res = this._connection.Execute(new QueryParams("SELECT 1;", QueryType.Data));
                if (res != null)
                    return res.Status == 0;
            }

            return false;

        }

        /// <summary>
        /// Errors raised before a connection wrapper exists live in _LocalError. Once a wrapper
        /// exists, its ErrorString takes over, even after a connect that failed.
        /// </summary>
        public string LastError()
        {
            if (_connection == null)
                return this._LocalError;

            return _connection.ErrorString();
        }


        public ConnectionInterface Connection()
        {
            return this._connection;
        }

        /// <summary>
        /// Returns null both when there is no connection and when the single connection is marked
        /// busy, so the result alone does not tell the two cases apart.
        /// </summary>
        public ConnectionInterface AvailableConnection()
        {
            if (_connection == null)
                return null;

            if (_connection.IsBusy)
                return null;

            return _connection;
        }

        public List<string> DataTypes()
        {
            return new List<string>()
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
                "YEAR",
            };
        }

        /// <summary>
        /// The null entries sit between groups of related operators. Contains, Not contains, Has
        /// prefix and Has suffix are labels rather than SQL keywords. Callers receive the list
        /// exactly as built.
        /// </summary>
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
                null,
                "Contains",
                "Not contains",
                null,
                "Has prefix",
                "Has suffix"
            };
        }

        public string SSLCipher()
        {
            if (_connection != null)
                return this._connection.SSLCipher();

            return null;
        }

        /// <summary>
        /// With Version V and a non-empty TLS value T the result is "V : T"; with no TLS value only
        /// Version is returned.
        /// </summary>
        public string ServerInfo()
        {
            if (this.TLS != "")
            {
                return this.Version + " : " + this.TLS;
            }

            return this.Version;
        }

        public SQLDriver Driver()
        {
            return SQLDriver.MySQL;
        }

        public string DefaultDataType()
        {
            return "TEXT";
        }

        public string EscapeChar()
        {
            return "`";
        }

        /// <summary>
        /// Without a connection the value is returned unescaped. Every builder below that places
        /// Escape output inside quotes therefore embeds the raw text in that state.
        /// </summary>
        public string Escape(string value)
        {
            if (_connection == null)
                return value;

            return _connection.Escape(value);
        }

        /// <summary>
        /// Wraps the value in backticks after passing it through the connection's string escaping.
        /// With no connection, the value is wrapped as is.
        /// </summary>
        public string AddQuote(string value)
        {
            var escapedChar = EscapeChar();

            if (_connection != null)
            {
                var value2 = _connection.Escape(value);
                return escapedChar + value2 + escapedChar;
            }

            return escapedChar + value + escapedChar;
        }


        /// <summary>
        /// Changes the session's current database. InsertRowsQuery, RenameItemQuery and the IF
        /// EXISTS drop name their targets without a schema, so those statements act on whichever
        /// database was selected here last.
        /// </summary>
        public SQLResponse UseDatabase(string database)
        {
            if (_connection == null)
                return new SQLResponse(false, "Could not connection to database");

            var sql = this._connection.Execute(new QueryParams("USE " + DatabaseUtils.AddBacktickQuote(database) + ";", QueryType.Data));
            return new SQLResponse(sql.Status == 0, sql.Message);
        }

        /// <summary>
        /// The literal "Default" for encoding means no charset or collation clause is added. Any
        /// other value emits both clauses, with each name backtick-quoted.
        /// </summary>
        public SQLResponse CreateDatabase(string database, string encoding, string collation)
        {
            if (_connection == null)
                return new SQLResponse(false, "Could not connection to database");

            string sql;
            if (encoding == "Default")
            {
                sql = "CREATE DATABASE " + DatabaseUtils.AddBacktickQuote(database) + ";";
            }
            else
            {
                sql = "CREATE DATABASE " + DatabaseUtils.AddBacktickQuote(database) + " DEFAULT CHARACTER SET = " + DatabaseUtils.AddBacktickQuote(encoding) + " DEFAULT COLLATE = " + DatabaseUtils.AddBacktickQuote(collation) + ";";
            }

            QueryResultInterface res = this._connection.Execute(new QueryParams(sql, QueryType.Data));
            return new SQLResponse(res.Status == 0, res.Message);
        }

        public SQLResponse DropDatabase(string database)
        {
            if (_connection == null)
                return new SQLResponse(false, "Could not connection to database");

            var sql = "DROP DATABASE " + DatabaseUtils.AddBacktickQuote(database) + ";";
            var res = this._connection.Execute(new QueryParams(sql, QueryType.Data));

            return new SQLResponse(res.Status == 0, res.Message);
        }

        /// <summary>
        /// Runs no SQL, because HasSchema is false; LoadSchemas likewise reports the database
        /// itself as the only schema.
        /// </summary>
        public SQLResponse CreateSchema(string schema)
        {
            return new SQLResponse(true, "");
        }

        /// <summary>
        /// Tries SHOW FULL TABLES first and re-queries information_schema.tables when that errors
        /// or returns no columns; both queries put the name in column 0 and the type in column 1.
        /// Each item gets the database as its schema and "database.name" as its full name. A type
        /// of "view" stays a view, any other type becomes a table, and the result is sorted by
        /// name.
        /// </summary>
        public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            var tables = new List<SQLItem>();
            var sql = TableListingQuery(databaseName);

            var res = conn.Execute(new QueryParams(sql, QueryType.Data));

            if (res.Status == QueryResultStatus.Error || res.Columns.Count == 0)
            {
                sql = "SELECT table_name, table_type FROM information_schema.tables WHERE table_schema = " + StringUtils.SingleQuote(databaseName) + ";";
                res = conn.Execute(new QueryParams(sql, QueryType.Data));
            }

            foreach (var row in res.Rows)
            {
                var name = row.Raw(0) ?? "";
                var schema = databaseName;
                var fullName = schema + "." + name;
                var type = row.Raw(1) ?? "";

                var table = new SQLItem(fullName, schema, name, type.ToLower() switch
                {
                    "view" => "view",
                    "base table" => "table",
                    _ => "table",
                }, this);
                tables.Add(table);

            }

            return tables.OrderBy(o => o.Name).ToList();
        }

        /// <summary>
        /// Always returns Functions first and Tables second, with Functions empty unless
        /// EnableFunctionSection is set. Routine rows are read by column alias, so
        /// FunctionListingQuery's aliases must stay function_name, function_schema and
        /// function_type.
        /// </summary>
        public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
        {
            var function = new SQLItemSection("Functions");
            var tables = new SQLItemSection("Tables");

            if (this.EnableFunctionSection)
            {
                var sql = FunctionListingQuery(databaseName);
                var res = conn.Execute(new QueryParams(sql, QueryType.Data));
                foreach (var row in res.Rows)
                {
                    var name = row.Raw("function_name") ?? "";
                    var schema = row.Raw("function_schema") ?? "";
                    var type = (row.Raw("function_type")?.ToLower()) ?? "";

                    var fullName = schema + "." + name;
                    var args = row.Raw("args") ?? string.Empty;

                    var item = new SQLItem(fullName, schema, name, type, this)
                    {
                        Args = args
                    };

                    function.Members.Add(item);
                }
            }

            tables.Members = this.LoadTables(conn, databaseName, schemaName, lazyLoadItem);

            function.Members = function.Members.OrderBy(o => o.Name).ToList();

            return new List<SQLItemSection>() { function, tables };

        }

        /// <summary>
        /// Runs the primary key query on the stored connection and applies whatever rows came back
        /// before reporting the status, so Primary is rebuilt even when the query failed.
        /// </summary>
        public SQLResponse LoadPrimary(SQLItem item)
        {
            if (_connection == null)
                return new SQLResponse(false, "Could not connection to database");

            var sql = TablePrimaryQuery(item);
            var res = this._connection.Execute(new QueryParams(sql, QueryType.Data));

            ApplyPrimary(item, res);

            return new SQLResponse(res.Status == 0, res.Message);
        }

        /// <summary>
        /// Reading the index named PRIMARY from information_schema.statistics, ordered by
        /// seq_in_index, yields the key columns in key order. SelectQuery relies on that order for
        /// its default ORDER BY.
        /// </summary>
        private string TablePrimaryQuery(SQLItem item)
        {
            var sql = "SELECT column_name as column_name FROM information_schema.statistics WHERE table_schema = " + DatabaseUtils.AddSingleQuote(item.Schema) + " AND table_name = " + DatabaseUtils.AddSingleQuote(item.Name) + " AND index_name = 'PRIMARY' ORDER BY seq_in_index ASC;";
            return sql;
        }

        /// <summary>
        /// Replaces Primary with a fresh list, so keys from an earlier load never survive a reload.
        /// Null column names are skipped. PrimaryConstraint ends up holding the constraint_name of
        /// the last row, and it is left untouched when there are no rows.
        /// </summary>
        private void ApplyPrimary(SQLItem item, QueryResultInterface primaryRes)
        {
            item.Primary = new List<string>();

            foreach (var row in primaryRes.Rows)
            {
                var name = row.Raw("column_name");
                if (name != null)
                    item.Primary.Add(name);

                var constraintName = row.Raw("constraint_name");
                item.PrimaryConstraint = constraintName;
            }
        }


        /// <summary>
        /// The cache is reset to empty before the guard. Views, tables with a primary key and a
        /// missing connection therefore all leave an empty list instead of old data. Only tables
        /// without a primary key query unique indexes.
        /// </summary>
        private void LoadUniqueIndexColumns(SQLItem item)
        {
            item.CachedUniqueIndexColumns = new List<List<string>>();

            if (_connection == null || item.Type != "table" || item.Primary?.Count > 0)
                return;

            var res = this._connection.Execute(new QueryParams(TableUniqueIndexColumnsQuery(item), QueryType.Data));
            ApplyUniqueIndexColumns(item, res);
        }

        /// <summary>
        /// Rows are sorted by index name and then by column sequence. ApplyUniqueIndexColumns needs
        /// this order because it groups consecutive rows of the same index.
        /// </summary>
        private string TableUniqueIndexColumnsQuery(SQLItem item)
        {
            return "SELECT index_name AS index_name, column_name AS column_name " +
                "FROM information_schema.statistics " +
                "WHERE table_schema = " + DatabaseUtils.AddSingleQuote(item.Schema) + " AND table_name = " + DatabaseUtils.AddSingleQuote(item.Name) +
                " AND non_unique = 0 AND index_name <> 'PRIMARY' ORDER BY index_name ASC, seq_in_index ASC;";
        }

        /// <summary>
        /// Groups consecutive rows into one column list per unique index. A row with no column name
        /// empties its index's list and ignores that index's remaining columns, and empty lists are
        /// dropped at the end. Example: rows (uk_a,a), (uk_a,b), (uk_f,null), (uk_f,c), (uk_g,d)
        /// give [[a,b],[d]]. An unsuccessful query leaves the existing cache untouched.
        /// </summary>
        private void ApplyUniqueIndexColumns(SQLItem item, QueryResultInterface res)
        {
            if (res.Status != QueryResultStatus.Success) return;

            var caches = new List<List<string>>();
            string curIndex = null;
            List<string> curCache = null;
            foreach (var row in res.Rows)
            {
                var indexName = row.Raw("index_name");
                if (indexName == null || string.IsNullOrEmpty(indexName)) continue;
                if (indexName != curIndex)
                {
                    curIndex = indexName;
                    curCache = new List<string>();
                    caches.Add(curCache);
                }
                var columnName = row.Raw("column_name");
                if (columnName == null || string.IsNullOrEmpty(columnName))
                {
                    curCache?.Clear();
                    curCache = null;
                    continue;
                }
                curCache?.Add(columnName);
            }
            item.CachedUniqueIndexColumns = caches.FindAll(index => index.Count > 0);
        }

        /// <summary>
        /// Views read VIEW_DEFINITION from information_schema, which holds only the view's query
        /// body. Other types use SHOW CREATE with the item type upper-cased, for example SHOW
        /// CREATE TABLE.
        /// </summary>
        public string TableCreationQuery(SQLItem item)
        {
            if (item.Type == "view")
            {
                return "SELECT VIEW_DEFINITION as create_statement FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_SCHEMA=" + item.Schema.SingleQuote() + " AND TABLE_NAME=" + item.Name.SingleQuote() + ";";
            }
            else
            {
                return "SHOW CREATE " + item.Type.ToUpper() + " " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + ";";
            }
        }

        public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, bool dumpCompatible, bool includeSequencesAndDefineTypes = true)
        {
            var extras = new List<string>();
            return extras;
        }

        public (List<string>, List<string>) TableSequenceAndDefineTypeStatements(SQLItem item, QueryResultInterface res)
        {
            return (new List<string>(), new List<string>());
        }



        /// <summary>
        /// The aliases comment, rows_count, auto_increment and created_at are the names callers
        /// read. table_rows can be an estimate rather than an exact count for some storage engines.
        /// </summary>
        public string TableInfoQuery(SQLItem item)
        {
            var sql = "SELECT table_comment as comment,table_rows as rows_count,auto_increment as auto_increment,create_time as created_at FROM information_schema.tables WHERE TABLE_NAME = " + item.Name.SingleQuote() + " AND TABLE_SCHEMA = " + item.Schema.SingleQuote() + ";";
            return sql;
        }

        public string DumpDatabaseHeader()
        {
            return "/*!40101 SET @OLD_CHARACTER_SET_CLIENT=@@CHARACTER_SET_CLIENT */;\n" +
                "/*!40101 SET @OLD_CHARACTER_SET_RESULTS=@@CHARACTER_SET_RESULTS */;\n" +
                "/*!40101 SET @OLD_COLLATION_CONNECTION=@@COLLATION_CONNECTION */;\n" +
                "/*!40101 SET NAMES " + Encoding + " */;\n" +
                "/*!40014 SET @OLD_UNIQUE_CHECKS=@@UNIQUE_CHECKS, UNIQUE_CHECKS=0 */;\n" +
                "/*!40014 SET @OLD_FOREIGN_KEY_CHECKS=@@FOREIGN_KEY_CHECKS, FOREIGN_KEY_CHECKS=0 */;\n" +
                "/*!40101 SET @OLD_SQL_MODE=@@SQL_MODE, SQL_MODE='NO_AUTO_VALUE_ON_ZERO' */;\n" +
                "/*!40111 SET @OLD_SQL_NOTES=@@SQL_NOTES, SQL_NOTES=0 */;\n\n";
        }

        public string DumpDatabaseFooter()
        {
            return "\n\n/*!40101 SET SQL_MODE=@OLD_SQL_MODE */;\n" +
                "/*!40014 SET FOREIGN_KEY_CHECKS=@OLD_FOREIGN_KEY_CHECKS */;\n" +
                "/*!40014 SET UNIQUE_CHECKS=@OLD_UNIQUE_CHECKS */;\n" +
                "/*!40101 SET CHARACTER_SET_CLIENT=@OLD_CHARACTER_SET_CLIENT */;\n" +
                "/*!40101 SET CHARACTER_SET_RESULTS=@OLD_CHARACTER_SET_RESULTS */;\n" +
                "/*!40101 SET COLLATION_CONNECTION=@OLD_COLLATION_CONNECTION */;\n" +
                "/*!40111 SET SQL_NOTES=@OLD_SQL_NOTES */;";
        }

        /// <summary>
        /// Builds command-line TLS flags for the dump and restore tools, using the same positional
        /// TLSPaths layout as Connect: key, certificate, CA. Each existing file is single-quoted
        /// and followed by a space. Example: with the certificate file missing, the result is
        /// "--ssl-mode=M --ssl-key='k' --ssl-ca='c' ", where M comes from MySQLTls.CommandLineMode.
        /// </summary>
        private string SSLMode(ConnectionParams p)
        {
            string command = "--ssl-mode=" + MySQLTls.CommandLineMode(p.TLSMode) + " ";
            string requiredPath = "";
            // With TLSMode 1 or no TLSPaths no file flags are added.
            if (p.TLSMode != 1 && p.TLSPaths != null)
            {
                for (int i = 0; i < p.TLSPaths.Count; i++)
                {
                    string filePath = p.TLSPaths[i].ToString();
                    if (System.IO.File.Exists(filePath))
                    {
                        switch (i)
                        {
                            case 0:
                                requiredPath += "--ssl-key=" + filePath.SingleQuote() + " ";
                                break;
                            case 1:
                                requiredPath += "--ssl-cert=" + filePath.SingleQuote() + " ";
                                break;
                            case 2:
                                requiredPath += "--ssl-ca=" + filePath.SingleQuote() + " ";
                                break;
                            default:
                                break;
                        }
                    }
                }
            }

            return command + requiredPath;
        }

        /// <summary>
        /// Returns two entries: a tool key made of "restore_" plus version, and the argument
        /// string. The four branches differ only in socket versus host and port, and in whether a
        /// password is added. The password follows -p with no space and is quoted by
        /// AddEscapeQuote; the database name comes last in double quotes.
        /// </summary>
        public List<string> RestoreDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {

            var sslConfig = SSLMode(p);
            if (password == null || password == "")
            {
                if (useSocket)
                    return new List<string>() {
                        "restore_" + version,
                        sslConfig + " --protocol=socket -S " + socket.AddSingleQuote() + " -u " + user + " " + string.Join(" ", options) + " " + database.AddDoubleQuote()
                    };
                else
                    return new List<string>() {
                        "restore_" + version,
                        sslConfig + " -h " + host + " -P " + port + " -u " + user + " " + string.Join(" ", options) + " " + database.AddDoubleQuote()
                    };
            }
            else
            {
                if (useSocket)
                    return new List<string>() {
                        "restore_" + version,
                        sslConfig + " --protocol=socket -S " + socket.AddSingleQuote() + " -u " + user + " -p" + password.AddEscapeQuote() + " " + string.Join(" ", options) + " " + database.AddDoubleQuote()
                    };
                else
                    return new List<string>() {
                        "restore_" + version,
                        sslConfig + " -h " + host + " -P " + port + " -u " + user + " -p" + password.AddEscapeQuote() + " " + string.Join(" ", options) + " " + database.AddDoubleQuote()
                    };
            }
        }

        /// <summary>
        /// Same layout as RestoreDatabaseCommand, but keyed "dump_" plus version and with
        /// --result-file set to the double-quoted target path. When gzip is set, the whole command
        /// comes from DatabaseUtils.MySQLGzipBackupCommand instead.
        /// </summary>
        public List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host, string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
        {
            var sslConfig = SSLMode(p);

            if (gzip)
            {
                return DatabaseUtils.MySQLGzipBackupCommand(sslConfig, user, password, host, port, useSocket, socket, database, options, version);
            }

            if (password == null || password == "")
            {
                if (useSocket)
                    return new List<string>() {
                        "dump_" + version,
                        sslConfig + " --result-file="+ filePath.AddDoubleQuote() +" --protocol=socket -S " + socket.AddSingleQuote() + " -u " + user + " " + string.Join(" ", options) + " " + database.AddDoubleQuote()
                    };
                else
                    return new List<string>() {
                        "dump_" + version,
                        sslConfig + " --result-file="+ filePath.AddDoubleQuote() +" -h " + host + " -P " + port + " -u " + user + " " + string.Join(" ", options) + " " + database.AddDoubleQuote()
                    };
            }
            else
            {
                if (useSocket)
                    return new List<string>() {
                        "dump_" + version,
                        sslConfig + " --result-file="+ filePath.AddDoubleQuote() +" --protocol=socket -S " + socket.AddSingleQuote() + " -u " + user + " -p" + password.AddEscapeQuote() + " " + string.Join(" ", options) + " " + database.AddDoubleQuote()
                    };
                else
                    return new List<string>() {
                        "dump_" + version,
                        sslConfig + " --result-file="+ filePath.AddDoubleQuote() +" -h " + host + " -P " + port + " -u " + user + " -p" + password.AddEscapeQuote() + " " + string.Join(" ", options) + " " + database.AddDoubleQuote()
                    };
            }
        }

        /// <summary>
        /// SHOW SESSION STATUS returns name and value columns, so column 1 of the single
        /// ssl_version row holds the protocol. Any other row count gives an empty string, which
        /// ServerInfo treats as no TLS.
        /// </summary>
        private string LoadTLS()
        {
            if (_connection != null)
            {
                var res = _connection.Execute(new QueryParams("show session status like 'ssl_version';", QueryType.Data));

                if (res.Rows.Count == 1)
                {
                    return (res.Rows[0].Raw(1) ?? "").Trim();
                }
            }

            return "";
        }

        /// <summary>
        /// MariaDB reports its version with hyphen-joined suffixes, so only the text before the
        /// first hyphen is kept: "X.Y.Z-MariaDB-log" becomes "MariaDB X.Y.Z". Any other text is
        /// kept whole after "MySQL ". Without exactly one row the result is the bare "MySQL".
        /// </summary>
        private string LoadVersion()
        {
            if (_connection != null)
            {
                var res = _connection.Execute(new QueryParams("SELECT version();", QueryType.Data));

                if (res.Rows.Count == 1)
                {
                    var v = res.Rows[0]?.Raw(0) ?? "";

                    if (v.Contains("MariaDB"))
                    {
                        var mariadbVersion = v.Split('-')[0];
                        return "MariaDB " + mariadbVersion;
                    }
                    
                    return "MySQL " + v;
                   
                     
                }
            }

            return "MySQL";
        }

        #region Override Base Class

        /// <summary>
        /// Returns an empty list when disconnected. Otherwise it returns one entry per SHOW
        /// DATABASES row, in server order, skipping rows whose first column is null.
        /// </summary>
        public List<SQLDatabase> LoadDatabases()
        {
            if (this._connection == null) return new List<SQLDatabase>();

            var sql = "SHOW databases;";
            var res = this._connection.Execute(new QueryParams(sql, QueryType.Data));

            var databases = new List<SQLDatabase>();

            foreach (var row in res.Rows)
            {
                var name = row.Raw(0);

                if (name == null)
                    continue;

                var d = new SQLDatabase(name);
                databases.Add(d);
            }

            return databases;
        }

        public List<string> LoadSchemas(string database, bool includeSystemSchema)
        {
            return new List<string>() { database };
        }

        private string TableListingQuery(string schema)
        {
            return "show full tables from " + DatabaseUtils.AddBacktickQuote(schema) + ";";
        }

        /// <summary>
        /// The schema is escaped through the connection and then single-quoted, so with no
        /// connection it is embedded exactly as given.
        /// </summary>
        public string FunctionListingQuery(string schema)
        {
            return "SELECT ROUTINE_SCHEMA as function_schema,ROUTINE_NAME as function_name,ROUTINE_DEFINITION as create_statement,ROUTINE_TYPE as function_type FROM information_schema.routines where ROUTINE_SCHEMA='" + Escape(schema) + "';";
        }

        /// <summary>
        /// Builds a plain SELECT * over the schema-qualified table.
        /// </summary>
        public string SelectAllQuery(SQLItem item, List<string> columns)
        {
            return "SELECT * FROM " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + ";";
        }

        public bool SupportPaging(SQLItem item) => true;

        /// <summary>
        /// Builds the paged select: the chosen columns, an optional raw WHERE text, an ORDER BY
        /// from orderBy or else from the primary key, then LIMIT and OFFSET. Example: no columns,
        /// empty where and orderBy, Primary [id], defaultOrderBy DESC, limit 100 and offset 200
        /// give "SELECT * FROM `db`.`t` ORDER BY `id` DESC LIMIT 100 OFFSET 200;".
        /// </summary>
        public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit, string orderBy, string where, bool allowFiltering, int defaultOrderBy)
        {
            var cls = new List<string>() { "*" };
            if (columns != null && columns.Count > 0)
            {
                cls = columns;
            }

            // "*" passes through unquoted so the default list stays SELECT *; every other name is
            // backticked.
            var cls2 = string.Join(",", cls.Select(field => field == "*" ? field : field.Backtick()));

            var sql = "SELECT " + cls2 + " FROM " + item.Schema.AddBacktickQuote() + "." + item.Name.AddBacktickQuote();

            if (!string.IsNullOrWhiteSpace(where))
            {
                sql = sql + " WHERE " + where;
            }

            // Only an empty string counts as no explicit order. item.Primary is read here, so it
            // must be loaded and non-null before paging without an order. Default ordering is
            // skipped when defaultOrderBy equals OrderByState.Non, and any value other than DESC
            // sorts ascending.
            if (orderBy == "")
            {
                if (item.Primary.Count > 0 && defaultOrderBy != (int)OrderByState.Non)
                {
                    var cs = item.Primary.Select((string column) => defaultOrderBy != (int)OrderByState.DESC ? column.Backtick() : column.Backtick() + " DESC");
                    sql = sql + " ORDER BY " + string.Join(",", cs);
                }
            }
            else
            {
                sql = sql + " ORDER BY " + orderBy;
            }

            // A negative limit or offset means none is given. For example, limit -1 with offset 50
            // yields " LIMIT 18446744073709551615 OFFSET 50".
            if (limit >= 0)
            {
                sql += string.Format(" LIMIT {0}", limit);
            }

            if (offset >= 0)
            {
                // MySQL takes OFFSET only after a LIMIT; this one is the largest it accepts.
                if (limit < 0)
                {
                    sql += " LIMIT 18446744073709551615";
                }
                sql += string.Format(" OFFSET {0}", offset);
            }

            sql += ";";
            return new QueryParams(sql, QueryType.Data);
        }

        /// <summary>
        /// Check support and the check queries are chosen from the Version string that Connect
        /// loaded, so they reflect the server only after a successful connect.
        /// </summary>
        public SQLCheckSupport CheckSupport => SQLCheckQueries.MySQLSupport(Version);

        public List<SQLCheck> TableChecks(ConnectionInterface connection, SQLItem item)
        {
            return SQLCheckQueries.MySQL(connection, item, this.Version);
        }

        public List<ItemMetaDataStatement> TableChecksStatements(SQLItem item, Action<List<SQLCheck>> loaded)
        {
            // Passes the item, the loaded Version and the callback to SQLCheckQueries, which
            // builds the check statements for batch loading.
            return SQLCheckQueries.MySQLStatements(item, this.Version, loaded);
        }

        public string AlterTableInsertCheckQuery(SQLItem item, RowInterface row)
        {
            return SQLCheckQueries.MySQLInsert(row, this.NameForQuery(item));
        }

        public string AlterTableDeleteCheckQuery(SQLItem item, RowInterface row)
        {
            return SQLCheckQueries.MySQLDelete(row, this.NameForQuery(item), this.Version);
        }

        /// <summary>
        /// Tables and views select different columns, and only the table query returns charset,
        /// collation, default, extra and comment. These aliases are the keys that AlterColumnQuery,
        /// GetDefaultOp, GetEncoding and ApplyVirtualColumns read. Any other item type yields an
        /// empty string, which ItemMetaDataStatements treats as nothing to load.
        /// </summary>
        public string TableStructureQuery(SQLItem item)
        {
            switch (item.Type)
            {
                case "table":
                    return "SELECT ordinal_position as ordinal_position,column_name as column_name,column_type AS data_type,character_set_name as character_set,collation_name as collation,is_nullable as is_nullable,column_default as column_default,extra as extra,column_name AS foreign_key,column_comment AS comment FROM information_schema.columns WHERE table_name=" + item.Name.AddSingleQuote() + "AND table_schema=" + item.Schema.AddSingleQuote() + " ORDER BY ordinal_position;";

                case "view":
                    return "SELECT ordinal_position as ordinal_position,column_name as column_name,data_type AS data_type,is_nullable as is_nullable,column_type as column_type FROM information_schema.columns WHERE table_schema=" + item.Schema.AddSingleQuote() + "AND table_name=" + item.Name.AddSingleQuote() + " ORDER BY ordinal_position;";
            }

            return "";
        }

        /// <summary>
        /// Rows are ordered by seq_in_index only, so the columns of different indexes interleave.
        /// is_unique is the text TRUE or FALSE, derived from non_unique.
        /// </summary>
        public string TableIndexQuery(SQLItem item)
        {
            return "SELECT sub_part AS index_length,index_name as index_name,index_type AS index_algorithm,CASE non_unique WHEN 0 THEN'TRUE'ELSE'FALSE'END AS is_unique,column_name as column_name FROM information_schema.statistics WHERE table_schema=" + item.Schema.AddSingleQuote() + "AND table_name=" + item.Name.AddSingleQuote() + "ORDER BY seq_in_index ASC;";
        }

        /// <summary>
        /// The cheap estimate from information_schema is used only when requested and no condition
        /// is given. Otherwise an exact count(*) runs, with the condition as raw WHERE text.
        /// </summary>
        public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering)
        {
            if (estimmate && string.IsNullOrWhiteSpace(condition))
                return "SELECT table_rows as count FROM information_schema.TABLES WHERE TABLE_SCHEMA=" + item.Schema.AddSingleQuote() + "AND TABLE_NAME=" + item.Name.AddSingleQuote() + ";";

            var whereStr = "";
            if (condition != "")
            {
                whereStr = " WHERE " + condition;
            }

            return "select count(*) from " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + whereStr + ";";
        }

        /// <summary>
        /// The transaction statements are returned as text, and they only take effect if the caller
        /// runs them on the same session as the statements they wrap.
        /// </summary>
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
        /// Builds one UPDATE. The SET part uses the edited values, and the WHERE part uses the
        /// row's original values for the identity columns from GetRowIdentity, so the row is found
        /// as it was before editing. Example: renaming a row with id 5 under a unique identity
        /// gives "UPDATE `db`.`t` SET `name` = 'x' WHERE `id` = 5;".
        /// </summary>
        public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
        {
            var queries = new List<string>();

            (var idCols, var anyUnique) = item.GetRowIdentity(row);

            List<string> cls = new List<string> { };
            // Each changed column takes its value in this order of precedence: a constant
            // expression verbatim, a null edit as NULL, then geometry, bit, hex, a numeric literal
            // unquoted, and anything else escaped inside single quotes.
            foreach (var c in row.ColumnChanges(item))
            {
                var constant = row.Constant(c.Index);
                var key = c.Org_Name.Backtick();
                if (constant != null)
                {
                    cls.Add(key + " = " + constant);
                    continue;
                }

                var changed = row.EditedRaw(c.Index);
                var isHex = row.LastIsHex(c.Index);

                if (changed == null)
                {
                    cls.Add(key + " = NULL");
                    continue;
                }

                if (c.Type == DataType.MS_GEOMETRY)
                {
                    cls.Add(key + " = " + GeometryData.GetGeometryUpdate(changed, Version.IsOlderThan8()));
                }
                else if (c.Type == DataType.MS_BIT)
                {
                    cls.Add(key + " = b'" + changed + "'");
                }
                else if (isHex)
                {
                    cls.Add(key + " = X'" + changed + "'");
                }
                else if (c.IsNumeric() && DatabaseUtils.IsNumericLiteral(changed))
                {
                    // A numeric column is left unquoted only when its text parses as a numeric
                    // literal; a non-numeric edit falls through to the quoted branch.
                    cls.Add($"{key} = {changed}");
                }
                else
                {
                    var val = Escape(changed);
                    cls.Add(key + " = '" + val + "'");
                }
            }

            var sql = "UPDATE " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + " SET ";
            sql = sql + string.Join(", ", cls) + " WHERE ";

            var wheres = new List<string>();
            // The WHERE part reads row.Raw and row.IsHex, the unedited values, while SET used
            // EditedRaw and LastIsHex. A null original is matched with IS NULL, because = NULL
            // never matches in SQL.
            foreach (var col in idCols)
            {
                var isHex = row.IsHex(col.Index);

                var key = col.Org_Name.Backtick();

                var raw = row.Raw(col.Index);

                if (raw == null)
                {
                    wheres.Add(key + " IS NULL");
                    continue;
                }

                if (col.IsGeometry())
                {
                    wheres.Add($"{key} = {GeometryData.GetGeometryUpdate(raw, Version.IsOlderThan8())}");
                }
                else if (col.Type == DataType.MS_JSON)
                {
                    // JSON columns are compared with LIKE on the escaped text instead of =.
                    wheres.Add($"{key} LIKE '{Escape(raw)}'");
                }
                else if (col.Type == DataType.MS_BIT)
                {
                    wheres.Add($"{key} = b'{raw}'");
                }
                else if (isHex)
                {
                    wheres.Add($"{key} = X'{raw}'");
                }
                else if (col.IsNumeric())
                {
                    wheres.Add($"{key} = {raw}");
                }
                else
                {
                    wheres.Add($"{key} = '{Escape(raw)}'");
                }
            }

            sql += string.Join(" AND ", wheres);

            // When GetRowIdentity reports no unique identity, LIMIT 1 stops the statement from
            // changing more than one of several identical rows.
            if (!anyUnique)
                sql += " LIMIT 1;";
            else
                sql += ";";

            queries.Add(sql);

            return queries;
        }

        /// <summary>
        /// Turns edited user fields into statements. Each modified global privilege flag goes into
        /// grants or revokes. Deletion short-circuits to a lone DROP USER. Otherwise the order is
        /// create, rename, resource limits, global GRANT and REVOKE, password, then per-database
        /// privileges. Every statement after the rename names the edited user and host, so the
        /// rename must run before them.
        /// </summary>
        public List<string> UpdateUserQuery(SQLUser user)
        {
            var queries = new List<string>();

            List<string> grants = new List<string>();
            List<string> revokes = new List<string>();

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

            // For a user being deleted, the grants and revokes collected above are discarded, and
            // only the original name and host are used.
            if (user.WillDelete)
                return new List<string> { "DROP USER '" + Escape(user.Name.Value) + "'@'" + Escape(user.Host.Value) + "';" };

            if (user.WillCreate)
            {
                // A new user with an empty password is created without IDENTIFIED BY.
                // Password.EditedValue must be non-null here, because its Length is read.
                if (user.Password.EditedValue.Length == 0)
                {
                    queries.Add("CREATE USER '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "';");
                }
                else
                {
                    queries.Add("CREATE USER '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "' IDENTIFIED BY '" + Escape(user.Password.EditedValue) + "';");
                }
            }

            var changedHost = user.Host.EditedValue != user.Host.Value;
            var changedName = user.Name.EditedValue != user.Name.Value;
            // A new user is created under the edited name directly, so RENAME is issued only for
            // existing users.
            if (changedName || changedHost)
            {
                if (!user.WillCreate)
                {
                    queries.Add("RENAME USER '" + Escape(user.Name.Value) + "'@'" + Escape(user.Host.Value) + "' TO " + "'" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "';");
                }
            }

            // A change to any one of the limits rewrites all three columns in mysql.user with the
            // current edited values, matching the user by edited name and host.
            if (user.ResourceMaxUpdates.IsModified() || user.ResourceMaxConnections.IsModified() || user.ResourceMaxQuestions.IsModified())
            {
                int maxUpdates = user.ResourceMaxUpdates.EditedValue;
                int maxConnections = user.ResourceMaxConnections.EditedValue;
                int maxQuestions = user.ResourceMaxQuestions.EditedValue;
                queries.Add($"UPDATE mysql.user SET max_questions = {maxQuestions}, max_updates = {maxUpdates}, max_connections = {maxConnections} WHERE User = '{Escape(user.Name.EditedValue)}' AND Host = '{Escape(user.Host.EditedValue)}';");
            }

            if (grants.Count > 0)
            {
                queries.Add("GRANT " + string.Join(", ", grants) + " ON *.* TO " + "'" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "';");
            }

            if (revokes.Count > 0)
            {
                queries.Add("REVOKE " + string.Join(", ", revokes) + " ON *.* FROM " + "'" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "';");
            }

            if (!user.WillCreate)
            {
                if (user.Password.EditedValue.Length > 0)
                {
                    // An empty or pre-8 Version uses the PASSWORD() function form; any other
                    // version passes the password text directly. New users are skipped because
                    // their password was set by CREATE USER.
                    if (string.IsNullOrEmpty(this.Version) || this.Version.IsOlderThan8())
                    {
                        queries.Add("SET PASSWORD FOR '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "' = PASSWORD('" + Escape(user.Password.EditedValue) + "');");
                    }
                    else
                    {
                        queries.Add("SET PASSWORD FOR '" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "' = '" + Escape(user.Password.EditedValue) + "';");
                    }
                }
            }

            // Per-database privileges are set differences between the original and edited lists
            // for each edited database key. Example: old [select, insert] and new [select, update]
            // on db give "GRANT UPDATE ON `db`.* ..." and "REVOKE INSERT ON `db`.* ...". Databases
            // present only in the original map are not visited.
            foreach (var dbKey in user.DbEdited.Keys.ToList())
            {
                var oldDbList = user.Db.ContainsKey(dbKey) ? user.Db[dbKey] : new List<string>();
                var newDbList = user.DbEdited.ContainsKey(dbKey) ? user.DbEdited[dbKey] : new List<string>();

                var databaseGrants = newDbList.Except(oldDbList);
                var databaseRevokes = oldDbList.Except(newDbList);
                if (databaseGrants.Count() > 0)
                {
                    queries.Add("GRANT" + " " + string.Join(", ", databaseGrants).ToUpper() + " ON " + DatabaseUtils.AddBacktickQuote(dbKey) + ".*" + " TO " + "'" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "';");
                }
                if (databaseRevokes.Count() > 0)
                {
                    queries.Add("REVOKE" + " " + string.Join(", ", databaseRevokes).ToUpper() + " ON " + DatabaseUtils.AddBacktickQuote(dbKey) + ".*" + " FROM " + "'" + Escape(user.Name.EditedValue) + "'@'" + Escape(user.Host.EditedValue) + "';");
                }
            }

            return queries;
        }

        /// <summary>
        /// Returns nothing for an empty selection. Each row is matched on its identity columns with
        /// the same value rules as UpdateRowQuery's WHERE part. Rows whose identity GetRowIdentity
        /// marks unique are merged into one DELETE joined by OR, and each other row gets its own
        /// DELETE ... LIMIT 1. Example: unique rows with id 1 and 2 give "DELETE FROM `db`.`t`
        /// WHERE (`id` = 1) OR (`id` = 2);".
        /// </summary>
        public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
        {
            if (rows.Count == 0)
                return new List<string>();

            var schemaName = DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name);
            var queries = new List<string>();
            var unindexedWheres = new List<string>();

            foreach (var row in rows)
            {
                (var idCols, var anyUnique) = item.GetRowIdentity(row);

                var wheres = new List<string>();
                foreach (var col in idCols)
                {
                    var isHex = row.IsHex(col.Index);

                    var key = col.Org_Name.Backtick();

                    var raw = row.Raw(col.Index);

                    if (raw == null)
                    {
                        wheres.Add(key + " IS NULL");
                        continue;
                    }


                    if (col.IsGeometry())
                    {
                        wheres.Add($"{key} = {GeometryData.GetGeometryUpdate(raw, Version.IsOlderThan8())}");
                    }
                    else if (col.Type == DataType.MS_JSON)
                    {
                        wheres.Add($"{key} LIKE '{Escape(raw)}'");
                    }
                    else if (col.Type == DataType.MS_BIT)
                    {
                        wheres.Add($"{key} = b'{raw}'");
                    }
                    else if (isHex)
                    {
                        wheres.Add($"{key} = X'{raw}'");
                    }
                    else if (col.IsNumeric())
                    {
                        wheres.Add($"{key} = {raw}");
                    }
                    else
                    {
                        wheres.Add($"{key} = '{Escape(raw)}'");
                    }
                }

                // The parentheses keep each row's AND group intact once the groups are joined with
                // OR.
                var whereClause = "(" + string.Join(" AND ", wheres) + ")";

                if (anyUnique)
                {
                    unindexedWheres.Add(whereClause);
                }
                else
                {
                    var query = "DELETE FROM " + schemaName + " WHERE " + whereClause + " LIMIT 1;";
                    queries.Add(query);
                }
            }

            if (unindexedWheres.Count > 0)
            {
                var query = "DELETE FROM " + schemaName + " WHERE " + string.Join(" OR ", unindexedWheres) + ";";
                queries.Add(query);
            }

            return queries;
        }

        /// <summary>
        /// Uses the row's changed columns as the column list for the insert.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row)
        {
            var cols = row.ColumnChanges(item);

            return this.InsertRowQuery(item, row, cols);
        }

        /// <summary>
        /// Builds the VALUES tuple for one row and hands it to InsertRowsQuery with
        /// SQLOnDuplicate.ERROR, which produces a plain INSERT. Columns named in
        /// item.CachedVirtualColumns are left out of both the column list and the values, so that
        /// cache must be loaded and non-null first.
        /// </summary>
        public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> cols)
        {
            var edited = new List<string>();

            var regularCols = cols.FindAll(column => !item.CachedVirtualColumns.Contains(column.name));

            foreach (var col in regularCols)
            {
                var constant = row.Constant(col.Index);
                if (constant != null)
                {
                    edited.Add(constant);
                    continue;
                }

                var changed = row.LastRaw(col.Index);
                var isHex = row.LastIsHex(col.Index);

                // An empty string in a boolean or numeric column also becomes NULL, rather than a
                // quoted empty string.
                if (changed == null)
                {
                    edited.Add("NULL");
                    continue;
                } else if ((col.IsBool() || col.IsNumeric()) && changed == "")
                {
                    edited.Add("NULL");
                    continue;
                }

                if (col.Type == DataType.MS_GEOMETRY)
                {
                    edited.Add(GeometryData.GetGeometryUpdate(changed, Version.IsOlderThan8()));
                }
                else if (col.Type == DataType.MS_BIT)
                {
                    edited.Add("b'" + changed + "'");
                }
                else if (isHex)
                {
                    edited.Add("X'" + changed + "'");
                }
                else if (col.IsNumeric() && DatabaseUtils.IsNumericLiteral(changed))
                {
                    edited.Add(changed);
                }
                else if (isHex && changed.ToUpper().StartsWith("X'") && changed.EndsWith("'"))
                {
                    edited.Add(changed);
                }
                else
                {
                    var val = Escape(changed);
                    edited.Add("'" + val + "'");
                }
            }

            return this.InsertRowsQuery(item, new List<List<string>> { edited }, regularCols, SQLOnDuplicate.ERROR);
        }

        /// <summary>
        /// Builds one or more multi-row statements and starts a new one when the UTF-8 size of the
        /// collected value tuples would pass 256000 bytes. Example: three tuples of 100000 bytes
        /// give two statements, the first holding two tuples, because adding the third would reach
        /// 300000. A single tuple over the limit still forms its own statement. The table name has
        /// no schema, so the session's current database is targeted.
        /// </summary>
        public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
        {
            var columnNames = columns.Select((ColumnInterface e) => DatabaseUtils.AddBacktickQuote(e.Name)).ToList();
            string act = "";
            string verb = "";
            // ERROR gives a plain INSERT, and REPLACE gives REPLACE INTO. UPDATE appends ON
            // DUPLICATE KEY UPDATE, copying every listed column from the incoming row.
            switch (onDuplicate)
            {
                case SQLOnDuplicate.ERROR:
                    verb = "INSERT";
                    break;
                case SQLOnDuplicate.REPLACE:
                    verb = "REPLACE";
                    break;
                case SQLOnDuplicate.UPDATE:
                    {
                        act = " ON DUPLICATE KEY UPDATE " + string.Join(",", columnNames.Select(field => field + " = VALUES(" + field + ")"));
                        verb = "INSERT";
                        break;
                    }
            }

            var valueLists = values.Select((List<string> e) => "(" + string.Join(", ", e) + ")");
            var queries = new List<string>();
            int bytes = 0;
            var chunk = new List<string>();

            foreach (var str in valueLists)
            {
                int length = System.Text.Encoding.UTF8.GetByteCount(str);
                if (bytes + length > 256000 && chunk.Count > 0)
                {
                    queries.Add(verb + " INTO " + DatabaseUtils.AddBacktickQuote(item.Name) + " (" + string.Join(", ", columnNames) + ") VALUES\n" + string.Join(",\n", chunk) + act + ";");
                    chunk.Clear();
                    bytes = 0;
                }
                chunk.Add(str);
                bytes += length;
            }

            if (chunk.Count > 0)
            {
                queries.Add(verb + " INTO " + DatabaseUtils.AddBacktickQuote(item.Name) + " (" + string.Join(", ", columnNames) + ") VALUES\n" + string.Join(",\n", chunk) + act + ";");
            }

            return queries;
        }

        /// <summary>
        /// With cascade, the truncate is wrapped between turning FOREIGN_KEY_CHECKS off and back
        /// on. That is a session setting, so all three statements must run in order on the same
        /// connection.
        /// </summary>
        public List<string> TruncateItemQuery(SQLItem item)
        {
            var schemaName = DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name);
            var truncate = "TRUNCATE TABLE " + schemaName + ";";

            if (item.WillCascade)
            {
                return new List<string>() { "SET FOREIGN_KEY_CHECKS = 0;", truncate, "SET FOREIGN_KEY_CHECKS = 1;" };
            }

            return new List<string>() { truncate };
        }

        /// <summary>
        /// A view becomes CREATE VIEW over the edited statement. A function runs its edited
        /// statement verbatim, or nothing when that is null. A table gets a CREATE TABLE built from
        /// the inserted column rows, skipping columns without a name or type and adding a PRIMARY
        /// KEY clause for a non-empty edited key.
        /// </summary>
        public List<string> InsertItemQuery(SQLItem item)
        {
            if (item.Type == "view")
            {
                return new List<string>() { "CREATE VIEW " + EditedNameForQuery(item) + " AS " + item.EditedCreationStatement };
            }

            if (item.Type == "function")
            {
                if (item.EditedCreationStatement != null)
                {
                    return new List<string>() { item.EditedCreationStatement };
                }
                return new List<string>() { };
            }

            var columns = item.WillInsertColumns;

            var primary = item.EditedPrimary ?? new List<string>();

            var sql = "CREATE TABLE " + EditedNameForQuery(item) + " (";

            foreach (var row in columns)
            {
                var columnName = row.LastRaw("column_name");
                if (columnName == null)
                {
                    continue;
                }

                var dataType = row.LastRaw("data_type");
                if (dataType == null)
                {
                    continue;
                }

                sql = sql + columnName.Backtick() + " " + dataType;

                if (row.LastRaw("is_nullable") == "NO")
                {
                    sql += " NOT NULL";
                }

                // A constant of DEFAULT means no default clause. AUTO_INCREMENT in any letter case
                // is emitted as that keyword, and any other constant goes in unquoted. A plain
                // default value is escaped and single-quoted.
                var constant = row.Constant("column_default");
                if (constant != null)
                {
                    if (constant != "DEFAULT")
                    {
                        if (constant.ToUpper() == "AUTO_INCREMENT")
                        {
                            sql = sql + " AUTO_INCREMENT";
                        } else
                        {
                            sql = sql + " DEFAULT " + constant;
                        }
                    }
                }
                else
                {
                    var defaultValue = row.LastRaw("column_default");
                    if (defaultValue != null)
                    {
                        sql = sql + " DEFAULT '" + Escape(defaultValue) + "'";
                    }
                } ;

                sql += SQLCheck.ColumnClause(row);

                sql += ",";
            }

            // Every column adds a trailing comma, so the last comma is trimmed before the primary
            // key clause and the closing parenthesis are appended.
            if (sql.EndsWith(","))
            {
                sql = sql.Substring(0, sql.Length - 1);
            }

            if (primary.Count > 0)
            {
                sql = sql + ", PRIMARY KEY (" + string.Join(", ", primary.Select(p => p.Backtick())) + ")";
            }

            sql += ");";

            return new List<string>() { sql };
        }

        /// <summary>
        /// With ifExist, only the item name is given, so the drop targets the current database, and
        /// the statement is never wrapped in foreign key check toggles. Otherwise the name is
        /// schema-qualified. CASCADE is added for tables when cascading without ignoring foreign
        /// keys, and ignoring foreign keys wraps the drop in turning the checks off and back on.
        /// </summary>
        public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
        {
            if (ifExist)
            {
                var isql = "DROP " + item.GetTypeString() + " IF EXISTS " + DatabaseUtils.AddBacktickQuote(item.Name);
                if (item.WillCascade && !item.WillIgnoreForeignKey && item.Type == "table")
                {
                    isql += " CASCADE";
                }

                isql += ";";
                return new List<string>() { isql };
            }


            var sql = "DROP " + item.GetTypeString() + " " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name);
            if (item.WillCascade && !item.WillIgnoreForeignKey && item.Type == "table")
            {
                sql += " CASCADE";
            }

            sql += ";";

            if (item.WillIgnoreForeignKey && item.Type == "table")
            {
                return new List<string>() { "SET FOREIGN_KEY_CHECKS=0;", sql, "SET FOREIGN_KEY_CHECKS=1;" };
            }

            return new List<string>() { sql };
        }

        /// <summary>
        /// Produces a statement only when EditedName is set. The new name carries no schema, so it
        /// is resolved against the session's current database.
        /// </summary>
        public List<string> RenameItemQuery(SQLItem item)
        {
            if (item.EditedName != null)
            {
                var sql = "RENAME TABLE " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + " TO " + DatabaseUtils.AddBacktickQuote(item.EditedName) + ";";
                return new List<string>() { sql };
            }

            return new List<string>();
        }

        /// <summary>
        /// Returns ALTER TABLE clauses rather than statements: DROP PRIMARY KEY when a key exists,
        /// then ADD PRIMARY KEY when the edited key is non-empty, so clearing the key only drops
        /// it. AddBacktickQuoteColumns already returns one joined string, and joining the one-item
        /// list leaves it unchanged.
        /// </summary>
        private List<string> UpdatePrimaryItemQuery(SQLItem item)
        {
            var queries = new List<string>();

            if (item.Primary.Count > 0)
            {
                var dropPrimary = "DROP PRIMARY KEY";
                queries.Add(dropPrimary);
            }

            if (item.EditedPrimary != null && item.EditedPrimary.Count > 0)
            {
                var colStr = DatabaseUtils.AddBacktickQuoteColumns(item.EditedPrimary);
                var createPrimary = "ADD PRIMARY KEY (" + string.Join(",", new List<string>() { colStr }) + ")";
                queries.Add(createPrimary);
            }

            return queries;
        }

        /// <summary>
        /// Collects every structural change as a clause and sends them all in one ALTER TABLE, in
        /// this order: column drops and changes, added columns, primary key, index drops and
        /// rebuilds, then new indexes. An item with no changes yields an empty list rather than an
        /// empty ALTER TABLE.
        /// </summary>
        public List<string> AlterItemQuery(SQLItem item)
        {

            var queries = new List<string>();
            var alters = new List<string>();

            foreach (var row in item.WillUpdateColumns)
            {
                if (row.WillDelete)
                {
                    var q0 = this.AlterColumnDropColumnQuery(item, row);
                    alters.Add(q0);
                }
                else
                {
                    // A moved column goes through AlterColumnSetOrdinalPositionQuery, which
                    // already contains the full CHANGE clause, so the plain change is not added a
                    // second time.
                    if (row.IsModified("ordinal_position"))
                    {
                        var q1 = this.AlterColumnSetOrdinalPositionQuery(item, row);
                        if (!string.IsNullOrEmpty(q1))
                        {
                            alters.Add(q1);
                        }
                    }
                    else
                    {
                        var q1 = this.AlterColumnQuery(item, row);
                        if (!string.IsNullOrEmpty(q1))
                        {
                            alters.Add(q1);
                        }
                    }
                }
            }

            foreach (var row in item.WillInsertColumns)
            {
                var q2 = this.AlterColumnInsertColumnQuery(item, row);
                if (!string.IsNullOrEmpty(q2))
                {
                    alters.Add(q2);
                }
            }

            // SequenceEqual is order-sensitive, so going from [a,b] to [b,a] counts as a change
            // and rebuilds the key. item.Primary must be non-null whenever EditedPrimary is set.
            var primaryChanged = item.EditedPrimary != null && !item.EditedPrimary.SequenceEqual(item.Primary);
            if (primaryChanged)
            {
                var primaryQueries = this.UpdatePrimaryItemQuery(item);
                alters.AddRange(primaryQueries);
            }

            // An index row whose only change is its comment is skipped. Any other change drops and
            // re-adds the index inside the same ALTER.
            var skip = new List<string> { "comment" };
            foreach (var row in item.WillUpdateIndices)
            {
                if (row.WillDelete)
                {
                    var q3 = this.DropIndexQuery(item, row);
                    if (!string.IsNullOrEmpty(q3))
                    {
                        alters.Add(q3);
                    }
                }
                else if (row.IsModifiedExcept(skip))
                {
                    var q4 = this.UpdateIndexQuery(item, row);
                    alters.AddRange(q4);
                }

            }

            foreach (var row in item.WillInsertIndices)
            {
                var q5 = this.InsertIndexQuery(item, row);
                if (!string.IsNullOrEmpty(q5))
                {
                    alters.Add(q5);
                }
            }

            if (alters.Count > 0)
            {
                var alter = "ALTER TABLE " + NameForQuery(item) + "\n" + string.Join(",\n", alters) + ";";
                queries.Add(alter);
            }

            return queries;

        }

        /// <summary>
        /// Builds an ADD COLUMN clause with default, NOT NULL, comment and position. A missing name
        /// gives an empty identifier, and a missing type becomes the text unknown. From
        /// ResolveInsertedStructurePositionAfterColumn, null adds no position, an empty string adds
        /// FIRST, and a column name adds AFTER that column.
        /// </summary>
        private string AlterColumnInsertColumnQuery(SQLItem item, RowInterface row)
        {
            var name = row.EditedRaw("column_name") ?? "";
            var type = row.EditedRaw("data_type") ?? "unknown";
            var comment = row.LastRaw("comment");

            var sql = "ADD COLUMN " + DatabaseUtils.AddBacktickQuote(name) + " " + type;

            var defaultValue = row.EditedRaw("column_default");
            if (defaultValue != null && !string.IsNullOrEmpty(defaultValue))
            {
                var baseType = type.ToLower().Split('(')[0];
                var noSingleQuoteTypes = new List<string> { "time", "date", "timestamp", "datetime", "bit" };

                // Bit defaults, and date or time defaults that do not start with a digit, stay
                // unquoted so that expressions such as CURRENT_TIMESTAMP work. Everything else is
                // single-quoted: a datetime default CURRENT_TIMESTAMP stays bare, while an int
                // default 5 becomes '5'.
                if (baseType == "bit" || (noSingleQuoteTypes.Contains(baseType) && !char.IsNumber(defaultValue.Trim().FirstOrDefault())))
                {
                    sql += " DEFAULT " + defaultValue;
                }
                else
                {
                    sql += " DEFAULT " + DatabaseUtils.AddSingleQuote(defaultValue);
                }
            }

            var isNullable = row.EditedRaw("is_nullable");
            if (isNullable != null && isNullable.ToUpper() == "NO")
            {
                sql += " NOT NULL";
            }

            sql = sql + " COMMENT " + DatabaseUtils.AddSingleQuote(comment);

            var position = item.ResolveInsertedStructurePositionAfterColumn(row);
            if (position != null)
            {
                if (position.Length == 0)
                {
                    sql += " FIRST";
                }
                else
                {
                    sql = sql + " AFTER " + DatabaseUtils.AddBacktickQuote(position);
                }
            }

            return sql;
        }

        private string AlterColumnDropColumnQuery(SQLItem item, RowInterface row)
        {
            var name = row.Raw("column_name") ?? "";

            var sql = "DROP COLUMN " + DatabaseUtils.AddBacktickQuote(name);
            return sql;
        }

        /// <summary>
        /// Each clause starts with a space, as in " CHARACTER SET utf8mb4 COLLATE utf8mb4_bin", and
        /// null or empty values are left out, so the result can follow a data type directly.
        /// </summary>
        private string GetEncoding(RowInterface row)
        {
            var enc = "";
            var charset = row.LastRaw("character_set");
            if (charset != null && !string.IsNullOrEmpty(charset))
            {
                enc = enc + " CHARACTER SET " + charset;
            }

            var collation = row.LastRaw("collation");
            if (collation != null && !string.IsNullOrEmpty(collation))
            {
                enc = enc + " COLLATE " + collation;
            }

            return enc;
        }

        /// <summary>
        /// CREATE OR REPLACE redefines the view in one statement from its last creation text,
        /// keeping its schema and name.
        /// </summary>
        public List<string> AlterTableUpdateViewQuery(SQLItem item)
        {
            var queries = new List<string>();

            queries.Add("CREATE OR REPLACE VIEW " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + " AS " + item.LastCreationStatement);

            return queries;
        }

        /// <summary>
        /// Drops the routine by its unqualified name, with the item type upper-cased after DROP,
        /// and then runs the last creation statement, which must itself be a complete CREATE.
        /// </summary>
        public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
        {
            var queries = new List<string>();

            queries.Add("DROP " + item.Type.ToUpper() + " IF EXISTS " + DatabaseUtils.AddBacktickQuote(item.Name) + ";");

            queries.Add(item.LastCreationStatement);

            return queries;
        }

        private string DropIndexQuery(SQLItem item, RowInterface row)
        {
            var name = row.Raw("index_name") ?? "";
            string sql = "DROP INDEX " + DatabaseUtils.AddBacktickQuote(name);
            return sql;
        }

        /// <summary>
        /// An index is changed by recreating it: a drop clause followed by an add clause, both
        /// inside the same ALTER TABLE.
        /// </summary>
        private List<string> UpdateIndexQuery(SQLItem item, RowInterface row)
        {
            List<string> queries = new List<string> {
                this.DropIndexQuery(item, row),
                this.InsertIndexQuery(item, row)
            };
            return queries;
        }

        private string InsertIndexQuery(SQLItem item, RowInterface row)
        {
            return DatabaseUtils.BuildMySQLAddIndexClause(item, row);
        }

        public bool HasSchema => false;

        public bool HasFunction => true;

        public bool HasSequences => false;

        public bool HasIndex => true;

        public bool HasTableColumn => true;

        public bool CanFilterProcessesInDatabase => true;

        /// <summary>
        /// Returns six groups, each mapping a charset name to a label, with the Unicode charsets in
        /// the first group.
        /// </summary>
        public List<Dictionary<string, string>> SupportedEncodings()
        {
            var list = new List<Dictionary<string, string>>();
            var first = new Dictionary<string, string>() {
                { "utf8mb4", "utf8mb4 - UTF8 Full Unicode" },{ "utf8", "utf8 - UTF8 Unicode BMP" },{ "utf16", "utf16 - UTF16 Unicode" },{ "utf16le", "utf16le - UTF16 Unicode little-endian" },{ "utf32", "utf32 - UTF32 Unicode" },
            };
            list.Add(first);

            var second = new Dictionary<string, string>() {
                { "ucs2", "ucs2 - UCS_2 Unicode" },{ "ascii", "ascii - US ASCII" },{ "latin1", "latin1 - ISO Latin 1" },{ "macroma", "macroma - Mac Roman" },
            };
            list.Add(second);

            var third = new Dictionary<string, string>()
            {
                { "cp1250", "cp1250 - Windows Latin 2" },{ "latin2",  "latin2 - ISO Latin 2" },
            };
            list.Add(third);

            var four = new Dictionary<string, string>()
            {
                {"cp1256", "cp1256 - Windows Arabic" },{ "greek", "greek - ISO Greek" },{ "hebrew", "hebrew - ISO Hebrew" },{ "latin5", "latin5 - ISO Turkish" }
            };
            list.Add(four);

            var five = new Dictionary<string, string>()
            {
                {"cp1257", "cp1257 - Windows Baltic" },{ "cp1251", "cp1251 - Windows Cyrillic" },{ "cp1253", "cp1253 - Greek ANSI (WIN1253)" }
            };
            list.Add(five);

            var six = new Dictionary<string, string>()
            {
                {"big5", "big5 - Big5 Traditional Chinese" },{ "sjis", "sjis - Shift_JIS Japanese" },{ "ujis", "ujis - EUC_JP Japanese" },{ "euckr", "euckr - EUC_KR Korean" }
            };
            list.Add(six);

            return list;
        }

        /// <summary>
        /// An empty or null request is echoed back without contacting the server. On success
        /// Encoding is updated and the name is returned. On failure, or with no connection, the
        /// result is an empty string and Encoding keeps its old value.
        /// </summary>
        public string ChangeEncoding(string encoding)
        {
            if (string.IsNullOrEmpty(encoding))
            {
                return encoding;
            }


            if (this._connection != null && this._connection.ChangeEncoding(encoding))
            {
                this.Encoding = encoding;

                return encoding;
            }

            return "";
        }

        public string CurrentEncoding()
        {
            return this.Encoding;
        }

        public bool CanKillQuery => true;

        /// <summary>
        /// With no databases, it lists sessions whose db is empty; otherwise it filters by the
        /// given names. Both forms keep only sessions whose info, the running statement, is
        /// non-empty.
        /// </summary>
        public List<string> ProcessListQuery(List<string> databases)
        {
            if (databases.Count == 0)
            {
                return new List<string>() { "select * from information_schema.processlist where db = '' AND info <> ''" };
            }

            var list = databases.Select(o => o.SingleQuote()).ToList();

            var databaseStr = "IN(" + string.Join(", ", list) + ")";

            return new List<string>() { "select * from information_schema.processlist where db " + databaseStr + " AND info <> ''" };
        }

        /// <summary>
        /// Reads the id from the ID column and falls back to id. KILL QUERY stops the running
        /// statement but leaves the session open. Rows with neither column are skipped.
        /// </summary>
        public List<string> KillProcessQuery(List<RowInterface> rows)
        {
            var query = new List<string>();

            foreach (var row in rows)
            {
                var id = row.Raw("ID");
                if (id != null)
                {
                    var q = "KILL QUERY " + id + ";";
                    query.Add(q);
                }
                else
                {
                    var nId = row.Raw("id");
                    if (nId != null)
                    {
                        var q = "KILL QUERY " + nId + ";";
                        query.Add(q);
                    }
                }
            }

            return query;

        }

        /// <summary>
        /// CREATE TABLE ... LIKE copies the structure and indexes but no rows. The optional INSERT
        /// ... SELECT that copies the data must run after it.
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
        /// Foreign keys are read from the SHOW CREATE TABLE text rather than from
        /// information_schema; ApplyTableForeignKey parses its Create Table column.
        /// </summary>
        public string TableForeignKeyQuery(SQLItem item)
        {
            return "SHOW CREATE TABLE " + DatabaseUtils.AddBacktickQuote(item.Schema) + "." + DatabaseUtils.AddBacktickQuote(item.Name) + ";";
        }

        public void LoadTableForeignKey(SQLItem item)
        {
            if (_connection == null)
                return;


            var res = this._connection.Execute(new QueryParams(this.TableForeignKeyQuery(item), QueryType.Data));

            this.ApplyTableForeignKey(item, res);
        }

        /// <summary>
        /// Finds each CONSTRAINT ... FOREIGN KEY line with the regex, rewrites it into
        /// pipe-separated fields and reads them by position. Example: "\n  CONSTRAINT `fk` FOREIGN
        /// KEY (`a`) REFERENCES `p` (`id`) ON DELETE CASCADE" becomes
        /// "\n`fk`|`a`|`p`|`id`|ON_DELETE_CASCADE", which gives onDelete CASCADE and onUpdate NO
        /// ACTION. item.ForeignKeys is always replaced, with an empty list when no row came back.
        /// </summary>
        private void ApplyTableForeignKey(SQLItem item, QueryResultInterface result)
        {
            string pattern = "\\s+CONSTRAINT ([^)]*) FOREIGN KEY \\([^)]*\\) REFERENCES ([^)]*\\.)?([^)]*) \\([^)]*\\)( ON DELETE (RESTRICT|CASCADE|SET NULL|NO ACTION))?( ON UPDATE (RESTRICT|CASCADE|SET NULL|SET DEFAULT|NO ACTION))?";

            var keys = new List<SQLForeignKey>();

            if (result.Rows.Count > 0)
            {
                var allMatches = Regex.Matches(result.Rows[0].Raw("Create Table") ?? "", pattern);

                foreach (var match in allMatches)
                {
                    // SET NULL and SET DEFAULT are joined into single words before spaces become
                    // separators, so each action stays in one field; they are restored after
                    // parsing. Collapsing ", " to "," likewise keeps a multi-column list in one
                    // field. The fields are, in order: constraint, columns after FOREIGN KEY,
                    // referenced table, referenced columns, then up to two ON clauses.
                    var raw = (match as System.Text.RegularExpressions.Match).Value.
                        Replace(" FOREIGN KEY ", "|").
                        Replace("  CONSTRAINT ", "").
                        Replace(" REFERENCES ", "|").
                        Replace("(", "").
                        Replace(")", "").
                        Replace(", ", ",").
                        Replace(" ON DELETE ", "|ON_DELETE_").
                        Replace(" ON UPDATE ", "|ON_UPDATE_").
                        Replace("SET NULL", "SETNULL").
                        Replace("SET DEFAULT", "SETDEFAULT").
                        Replace(" ", "|");

                    var names = raw.Split('|');

                    var onUpdate = "";
                    var onDelete = "";

                    // "ON_UPDATE_" and "ON_DELETE_" are both 10 characters long, which is why
                    // Substring starts at 10. Either ON clause can sit in field 4 or field 5, so
                    // both fields are checked for both prefixes.
                    if (names.Count() > 4)
                    {
                        var four = names[4];
                        if (four.StartsWith("ON_UPDATE_"))
                        {
                            onUpdate = four.Substring(10, four.Length - 10);
                        }

                        if (four.StartsWith("ON_DELETE_"))
                        {
                            onDelete = four.Substring(10, four.Length - 10);
                        }
                    }

                    if (names.Count() > 5)
                    {
                        var five = names[5];
                        if (five.StartsWith("ON_UPDATE_"))
                        {
                            onUpdate = five.Substring(10, five.Length - 10);
                        }

                        if (five.StartsWith("ON_DELETE_"))
                        {
                            onDelete = five.Substring(10, five.Length - 10);
                        }
                    }

                    if (string.IsNullOrWhiteSpace(onUpdate))
                    {
                        onUpdate = "NO ACTION";
                    }

                    if (onUpdate == "SETNULL")
                    {
                        onUpdate = "SET NULL";
                    }

                    if (onUpdate == "SETDEFAULT")
                    {
                        onUpdate = "SET DEFAULT";
                    }

                    if (onDelete == "")
                    {
                        onDelete = "NO ACTION";
                    }

                    if (onDelete == "SETNULL")
                    {
                        onDelete = "SET NULL";
                    }

                    if (onDelete == "SETDEFAULT")
                    {
                        onDelete = "SET DEFAULT";
                    }

                    var constraint_name = names.Count() > 0 ? names[0].Replace("\n", "") : "";

                    var tableName = names.Count() > 2 ? DatabaseUtils.RemoveQuoteAndEscape(names[2]) : "";

                    var parentNames = new List<string>();
                    // For a schema-qualified reference, parentNames takes the schema and table
                    // parts, and the first part becomes the parent schema. Otherwise the parent
                    // schema falls back to the item's own schema. In the qualified case tableName
                    // keeps only the table part.
                    if (tableName.Contains("`.`"))
                    {
                        parentNames = tableName.Split(new string[] { "`.`" }, StringSplitOptions.None).ToList();
                        tableName = parentNames.Last();
                    }

                    // childColumns is read from field 3 and parentColumns from field 1, each split
                    // on commas and then unquoted.
                    var childColumns = names.Count() > 3 ? names[3].Split(',').ToList() : new List<string>();
                    var parentColumns = names.Count() > 1 ? names[1].Split(',').ToList() : new List<string>();

                    SQLForeignKey sQLForeignKey = new(DatabaseUtils.RemoveQuoteAndEscape(constraint_name), parentNames.FirstOrDefault() ?? item.Schema, tableName, childColumns.Select(col => { return DatabaseUtils.RemoveQuoteAndEscape(col); }).ToList(), item.Schema, item.Name, parentColumns.Select(col => { return DatabaseUtils.RemoveQuoteAndEscape(col); }).ToList(), onUpdate, onDelete)
                    {
                        ParentNames = parentNames
                    };

                    keys.Add(sQLForeignKey);
                }
            }

            item.ForeignKeys = keys;
        }

        /// <summary>
        /// Takes the CHANGE clause from AlterColumnQuery and appends a position. A null AfterColumn
        /// adds nothing and an empty one adds FIRST. Otherwise the resolved column decides: a name
        /// adds AFTER it, an empty result also means FIRST, and null adds no position.
        /// </summary>
        private string AlterColumnSetOrdinalPositionQuery(SQLItem item, RowInterface row)
        {
            var changeClause = this.AlterColumnQuery(item, row).Trim(';');

            if (row.AfterColumn == null)
            {
                return changeClause;
            }

            if (string.IsNullOrEmpty(row.AfterColumn))
            {
                changeClause += " FIRST";
            }
            else
            {
                var repositionedColumnPosition = item.ResolveStructurePositionAfterColumn(row.AfterColumn);

                if (repositionedColumnPosition != null && repositionedColumnPosition.Length > 0)
                {
                    changeClause += " AFTER " + DatabaseUtils.AddBacktickQuote(repositionedColumnPosition);
                }
                else if (repositionedColumnPosition != null)
                {
                    changeClause += " FIRST";
                }
            }

            return changeClause;
        }

        /// <summary>
        /// Builds a full CHANGE clause restating the new name, the type, the charset for text or
        /// char types, nullability and default, extra, and the comment, because CHANGE replaces the
        /// whole column definition. It returns an empty string when the old name, new name or type
        /// is missing, and AlterItemQuery skips such clauses. Example: "CHANGE `a` `b` varchar(10)
        /// CHARACTER SET utf8mb4 NOT NULL DEFAULT 'x' COMMENT ''".
        /// </summary>
        private string AlterColumnQuery(SQLItem item, RowInterface row)
        {
            var comment = row.LastRaw("comment") ?? "";

            var oldname = row.Raw("column_name");

            if (oldname != null)
            {
                var name = row.LastRaw("column_name");
                if (name != null)
                {
                    var dataType = row.LastRaw("data_type");
                    if (dataType != null)
                    {
                        var change = "CHANGE " + DatabaseUtils.AddBacktickQuote(oldname) + " ";

                        var def = this.GetDefaultOp(row);

                        var encoding = dataType.ToLower().Contains("text") || dataType.ToLower().Contains("char") ? this.GetEncoding(row) : "";

                        var extra = row.LastRaw("extra");
                        // Extra values of none and default_generated are left out. Any other extra
                        // value is appended after the default part, which already ends with a
                        // space.
                        if (extra != null && !string.IsNullOrEmpty(extra) && extra.ToLower() != "none" && extra.ToLower() != "default_generated")
                        {
                            change = change + DatabaseUtils.AddBacktickQuote(name) + " " + dataType + encoding + " " + def + extra + " COMMENT " + DatabaseUtils.AddSingleQuote(comment);
                        }
                        else
                        {
                            change = change + DatabaseUtils.AddBacktickQuote(name) + " " + dataType + encoding + " " + def + "COMMENT " + DatabaseUtils.AddSingleQuote(comment);
                        }

                        return change;
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Returns nullability plus any default, always ending with a space. Example: is_nullable
        /// NO, no constant and default x on varchar(10) gives "NOT NULL DEFAULT 'x' "; a constant
        /// auto_increment gives "NOT NULL AUTO_INCREMENT ". A null default with no constant gives
        /// only the nullability.
        /// </summary>
        private string GetDefaultOp(RowInterface row)
        {
            var sql = "";

            var nullable = "NULL ";
            var isNullable = row.LastRaw("is_nullable");
            if (isNullable != null && isNullable.ToUpper() == "NO")
            {
                nullable = "NOT NULL ";
            }

            string val = null;
            bool hasQuote = false;
            var constant = row.Constant("column_default");
            if (constant != null)
            {
                // A constant that is blank or the word DEFAULT means no default value.
                if (constant.ToUpper() != "DEFAULT" && !string.IsNullOrWhiteSpace(constant))
                {
                    val = constant;
                }
            }
            else
            {
                var defaultValue = row.LastRaw("column_default");
                if (defaultValue != null)
                {
                    val = defaultValue;
                    var dataType = row.LastRaw("data_type");
                    if (dataType != null)
                    {
                        var p = dataType.ToLower().Split('(').FirstOrDefault();
                        // Same quoting rule as AlterColumnInsertColumnQuery: bit defaults, and
                        // date or time defaults not starting with a digit, are left bare.
                        if (p != null && (p == "bit" || new List<string> { "date", "datetime", "time", "timestamp" }.Contains(p) && !char.IsNumber(defaultValue.Trim().FirstOrDefault())))
                        {
                            hasQuote = false;
                        }
                        else
                        {
                            hasQuote = true;
                        }
                    }
                    else
                    {
                        hasQuote = true;
                    }
                }
            }

            if (hasQuote)
            {
                val = DatabaseUtils.AddSingleQuote(val);
            }

            // The NULL test runs after quoting, so only an unquoted constant NULL on a NOT NULL
            // column is dropped. A text default of NULL has already become 'NULL' and is kept as a
            // literal.
            if (val != null)
            {
                if (val.ToLower() == "auto_increment")
                {
                    sql = nullable + "AUTO_INCREMENT ";
                }
                else if (val == "NULL" && nullable == "NOT NULL ")
                {
                    sql = nullable;
                }
                else
                {
                    sql = nullable + "DEFAULT " + val + " ";
                }
            }
            else
            {
                sql = nullable;
            }

            return sql;
        }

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

        public Dictionary<string, string> VersionsSupported()
        {
            return new Dictionary<string, string>()
            {
                
                { "MySQL 8.0", "ms_8.0" },
                { "MySQL 5.7", "ms_5.7" }
            };
        }

        /// <summary>
        /// DumpDatabaseDefaultOptions below returns three of these flags: --compress, --routines
        /// and --lock-tables=false.
        /// </summary>
        public List<string> DumpDatabaseOptions()
        {
            return new List<string>()
            {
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
            return new List<string>()
            {
                "--compress",
                "--routines",
                "--lock-tables=false"
            };
        }

        public List<string> RestoreDatabaseOptions()
        {
            return new List<string>() { "--enable-cleartext-plugin", "--compress", "--force" };
        }

        public List<string> RestoreDatabaseDefaultOptions()
        {
            return new List<string>() { };
        }

        public bool SupportBackupAndRestore => true;

        public bool AllowAlterColumnPosition => true;

        public List<string> AlterTableDeleteContraint(SQLForeignKey key)
        {
            var queries = new List<string>();

            // Drops the constraint by ConstraintName on the schema-qualified child table.
            queries.Add("ALTER TABLE " + DatabaseUtils.AddBacktickQuote(key.ChildSchema) + "." + DatabaseUtils.AddBacktickQuote(key.ChildName) + " DROP FOREIGN KEY " + DatabaseUtils.AddBacktickQuote(key.ConstraintName) + ";");

            return queries;
        }

        /// <summary>
        /// No constraint name is given, so the server generates one. Empty and NO ACTION actions
        /// are omitted, leaving the server's default behaviour.
        /// </summary>
        public List<string> AlterTableInsertConstraint(SQLForeignKey key)
        {
            var cols = string.Join(",", key.ChildColumns.Select((column) => DatabaseUtils.AddBacktickQuote(column)).ToList());

            var refcols = string.Join(",", key.ParentColumns.Select((column) => DatabaseUtils.AddBacktickQuote(column)).ToList());

            var sql = "ALTER TABLE " + DatabaseUtils.AddBacktickQuote(key.ChildSchema) + "." + DatabaseUtils.AddBacktickQuote(key.ChildName) + " ADD FOREIGN KEY (" + cols + ") REFERENCES " + DatabaseUtils.AddBacktickQuote(key.ParentSchema) + "." + DatabaseUtils.AddBacktickQuote(key.ParentName) + " (" + refcols + ")";

            if (!string.IsNullOrEmpty(key.OnUpdate) && key.OnUpdate != "NO ACTION")
            {
                sql += " ON UPDATE " + key.OnUpdate;
            }

            if (!string.IsNullOrEmpty(key.OnDelete) && key.OnDelete != "NO ACTION")
            {
                sql += " ON DELETE " + key.OnDelete;
            }


            return new List<string>() { sql + ";" };
        }

        public bool SupportSQLExportOptions => true;

        public bool SupportLimitQueryRowsReturned => true;

        /// <summary>
        /// total_size adds data_length and index_length for each table in the given database.
        /// </summary>
        public List<string> AllTableStatistics(string database, string schema)
        {
            return new List<string>()
            {
                "SELECT table_name AS`name`," +
                    "table_comment AS `comment`," +
                    "data_length AS `data_size`," +
                    "index_length AS `index_size`," +
                    "(data_length+index_length) AS `total_size`" +
                    "FROM information_schema.TABLES " +
                    "WHERE table_schema="+ StringUtils.SingleQuote(database) +";",
            };
        }

        public List<string> TableStatistic(string database, SQLItem item)
        {
            List<string> queries = new List<string>()
            {
                "SELECT table_name AS`name`," +
                    "table_comment AS `comment`," +
                    "data_length AS `data_size`," +
                    "index_length AS `index_size`," +
                    "(data_length+index_length) AS `total_size`" +
                    "FROM information_schema.TABLES " +
                    "WHERE table_schema=" + StringUtils.SingleQuote(database) + 
                    " AND table_name=" + StringUtils.SingleQuote(item.Name) + ";"
            };

            return queries;
        }

        /// <summary>
        /// Joins each table to the collation applicability view on its collation, so the charset is
        /// reported next to collation, engine and estimated rows. The filter uses the schema
        /// argument.
        /// </summary>
        public List<string> TableOverview(string database, string schema)
        {
            return new List<string>()
            {
                "SELECT CCSA.character_set_name as charset," +
                    "T.table_collation as collation," +
                    "T.engine as engine," +
                    "T.table_name AS name," +
                    "T.table_rows AS estimated_row " +
                    "FROM information_schema.TABLES T,information_schema.COLLATION_CHARACTER_SET_APPLICABILITY CCSA " +
                    "WHERE CCSA.collation_name=T.table_collation " +
                    "AND T.TABLE_SCHEMA="+StringUtils.SingleQuote(schema) +";",
            };
        }

        /// <summary>
        /// A null edited comment becomes an empty string, which clears the table comment.
        /// </summary>
        public List<string> AlterTableCommentOnTableQuery(SQLItem item)
        {
            var comment = item.EditedComment ?? "";
            string sql = "ALTER TABLE " + StringUtils.Backtick(item.Schema) + "." + StringUtils.Backtick(item.Name) + " COMMENT = " + StringUtils.SingleQuote(comment) + ";";

            return new List<string> { sql };
        }

        public bool AllowCommentOnTable => true;

        /// <summary>
        /// Runs each metadata query on the stored connection in turn. LoadPrimary must come before
        /// LoadUniqueIndexColumns, which skips tables that already have a primary key. MetaLoaded
        /// is set even if some of the queries failed.
        /// </summary>
        public void LoadItemMetaData(SQLItem item)
        {
            this.LoadPrimary(item);
            this.LoadUniqueIndexColumns(item);
            this.LoadTableForeignKey(item);
            this.LoadEnum(item);
            this.LoadVirtualColumns(item);
            item.MetaLoaded = true;
        }

        /// <summary>
        /// Returns the same loads as LoadItemMetaData as query-and-callback pairs for batch
        /// execution, or null for item types with no structure query. The primary callback clears
        /// the unique-index cache and the unique-index callback reads item.Primary, so the results
        /// only line up when the callbacks run in list order.
        /// </summary>
        public List<ItemMetaDataStatement> ItemMetaDataStatements(SQLItem item)
        {
            var structureSql = this.TableStructureQuery(item);
            if (structureSql == "") return null;

            var statements = new List<ItemMetaDataStatement>
            {
                new ItemMetaDataStatement(this.TablePrimaryQuery(item), result =>
                {
                    this.ApplyPrimary(item, result);
                    item.CachedUniqueIndexColumns = new List<List<string>>();
                })
            };

            if (item.Type == "table")
            {
                statements.Add(new ItemMetaDataStatement(this.TableUniqueIndexColumnsQuery(item), result =>
                {
                    if (item.Primary == null || item.Primary.Count <= 0)
                    {
                        this.ApplyUniqueIndexColumns(item, result);
                    }
                }));
            }

            statements.Add(new ItemMetaDataStatement(this.TableForeignKeyQuery(item), result =>
            {
                this.ApplyTableForeignKey(item, result);
            }));

            statements.Add(new ItemMetaDataStatement(this.TableEnumQuery(item), result =>
            {
                this.ApplyEnum(item, result);
            }));

            statements.Add(new ItemMetaDataStatement(structureSql, result =>
            {
                this.ApplyVirtualColumns(item, result);
            }));

            return statements;
        }

        private void LoadEnum(SQLItem item)
        {
            if (_connection == null)
                return;

            var enumRes = this._connection.Execute(new QueryParams(this.TableEnumQuery(item), QueryType.Data));
            this.ApplyEnum(item, enumRes);
        }

        private string TableEnumQuery(SQLItem item)
        {
            var sql = "SELECT table_name as table_name,column_name as column_name,column_type as column_type FROM information_schema.columns WHERE table_schema=" + StringUtils.SingleQuote(item.Schema) + " AND table_name=" + StringUtils.SingleQuote(item.Name) + " AND data_type='enum';";
            return sql;
        }

        /// <summary>
        /// Replaces DefinedTypes with one entry per enum column. Each column_type loses its first
        /// five characters, "enum(", and its last character, ")". The rest, such as 'a','b', is
        /// wrapped in brackets for StringUtils.ToListOfString. A null column_type is treated as
        /// enum() and yields an empty inner list.
        /// </summary>
        private void ApplyEnum(SQLItem item, QueryResultInterface enumRes)
        {
            item.DefinedTypes.Clear();

            foreach (var row2 in enumRes.Rows)
            {
                var tableName = row2.Raw("table_name") ?? "";
                var columnName = row2.Raw("column_name") ?? "";
                var enumStr = row2.Raw("column_type") ?? "enum()";
                var items = StringUtils.ToListOfString("[" + StringUtils.DropLast(StringUtils.DropFirst(enumStr, 5), 1) + "]");

                DatabaseType newEnum = new DatabaseType(item.Schema, columnName, tableName);
                newEnum.Define.AddRange(items);
                item.DefinedTypes.Add(newEnum);
            }
        }

        private void LoadVirtualColumns(SQLItem item)
        {
            if (_connection == null)
                return;

            var structure = _connection.Execute(new QueryParams(this.TableStructureQuery(item), QueryType.Data));
            this.ApplyVirtualColumns(item, structure);

        }

        /// <summary>
        /// Caches the whole structure result and the names of generated columns, matching the extra
        /// column case-insensitively. InsertRowQuery leaves these names out because generated
        /// columns cannot take explicit values. The view structure query has no extra column, so no
        /// view column is marked virtual.
        /// </summary>
        private void ApplyVirtualColumns(SQLItem item, QueryResultInterface res)
        {
            var structure = res.Rows;

            var virtualColumns = new List<string> { "VIRTUAL GENERATED", "STORED GENERATED" };
            var columns = structure.FindAll(column => virtualColumns.Contains((column.Raw("extra") ?? "").ToUpper()));

            item.CachedStructure = structure;
            item.CachedVirtualColumns = columns.Select(column => column.Raw("column_name") ?? "").ToList();

        }

        /// <summary>
        /// NameForQuery uses the current name, while EditedNameForQuery uses LastName for
        /// statements that create the item under its new name.
        /// </summary>
        private string NameForQuery(SQLItem item)
        {
            return StringUtils.Backtick(item.Schema) + "." + StringUtils.Backtick(item.Name);
        }

        private string EditedNameForQuery(SQLItem item)
        {
            return StringUtils.Backtick(item.Schema) + "." + StringUtils.Backtick(item.LastName);
        }

        public bool HasTrigger => true;

        /// <summary>
        /// The aliases name, event, timing and statement are the keys that AlterTableInsertTrigger
        /// and AlterTableUpdateTrigger read from edited rows.
        /// </summary>
        public List<string> TableTriggerQuery(SQLItem item)
        {
            return new List<string>
            {
                "SELECT trigger_name as name" +
                ",event_manipulation as event" +
                ",action_timing as timing" +
                ",action_statement as statement" +
                ",created as created" +
                " FROM information_schema.triggers" +
                " WHERE event_object_schema=" + StringUtils.SingleQuote(item.Schema) +
                " AND event_object_table=" + StringUtils.SingleQuote(item.Name)
            };
        }

        /// <summary>
        /// Emits CREATE TRIGGER only when name, statement, timing and event are all present;
        /// otherwise the list is empty. The statement text is used verbatim as the trigger body.
        /// </summary>
        public List<string> AlterTableInsertTrigger(SQLItem item, RowInterface row)
        {
            var queries = new List<string>();

            var name = row.LastRaw("name");
            if (name != null)
            {
                var action = row.LastRaw("statement");
                if (action != null)
                {
                    var timing = row.LastRaw("timing");
                    if (timing != null)
                    {
                        var events = row.LastRaw("event");
                        if (events != null)
                        {
                            queries.Add("CREATE TRIGGER " + name.Backtick() + " " + timing + " " + events + " ON " + NameForQuery(item) + " FOR EACH ROW " + action + ";");
                        }
                    }
                }
            }

            return queries;
        }

        /// <summary>
        /// MySQL has no in-place trigger alter, so the trigger is dropped by its original name and
        /// recreated from the last values unless the row is marked for deletion. The original name
        /// and all four last values must be present, even for a deletion, or no statement is
        /// produced.
        /// </summary>
        public List<string> AlterTableUpdateTrigger(SQLItem item, RowInterface row)
        {
            var queries = new List<string>();

            var nname = row.Raw("name");
            if (nname != null)
            {
                var name = row.LastRaw("name");
                if (name != null)
                {
                    var action = row.LastRaw("statement");
                    if (action != null)
                    {
                        var timing = row.LastRaw("timing");
                        if (timing != null)
                        {
                            var events = row.LastRaw("event");
                            if (events != null)
                            {
                                var drop = "DROP TRIGGER " + StringUtils.Backtick(item.Schema) + "." + StringUtils.Backtick(nname) + ";";
                                queries.Add(drop);
                                if (!row.WillDelete)
                                {
                                    var create = "CREATE TRIGGER " + name.Backtick() + " " + timing + " " + events + " ON " + NameForQuery(item) + " FOR EACH ROW " + action + ";";
                                    queries.Add(create);
                                }
                            }
                        }
                    }
                }
            }

            return queries;
        }

        public bool HasCrossDatabaseForeignKey => true;

        public bool HasLazyLoadItems => false;


        #endregion
    }
}
