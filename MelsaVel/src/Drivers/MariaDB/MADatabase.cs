/*
 * Connects to a MariaDB or MySQL server through P/Invoke calls into libmariadb, and builds the SQL
 * and command lines that the rest of the program runs against that server. Connect configures and
 * opens a native handle and wraps it in the MAConnection kept in _connection. It then loads the
 * character set, session timeouts, TLS version and server version, which later builders read:
 * Version picks geometry and password syntax, and Encoding feeds the dump header. Most other
 * members only return SQL text for callers to run. The Load methods run their queries on the
 * connection at once, while ItemMetaDataStatements returns the same queries paired with the Apply
 * callbacks so they can run as a batch.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Service.Sync;
using MelsaVel.Source.Utils;
using static MelsaVel.Source.Drivers.SQL.Base.DatabaseUtils;
using static MelsaVel.Source.Utils.StringExtension;
using static MelsaVel.Source.Utils.StringUtils;

namespace MelsaVel.Source.Drivers.MariaDB;

/// <summary>
/// Holds at most one connection, in _connection; Connect replaces it and Close frees its native
/// handle. Without a connection, members that need the server return a failed SQLResponse, an empty
/// list or the input unchanged, and escaping is skipped. Version, TLS and Encoding are filled
/// during Connect, so any output that depends on them reflects the last successful connect.
/// </summary>
internal class MADatabase : DatabaseInterface, CheckInterface, ItemMetaDataBatchInterface, ViewDefinitionInterface
{
    /// <summary>
    /// Read only by LoadItems; when false, the Functions section is still returned but stays empty.
    /// </summary>
    public bool EnableFunctionSection { get; set; } = false;
    public bool EnableSequenceSection { get; set; } = false;

    /// <summary>
    /// Written by LoadVersion after each successful Connect, as 'MariaDB ' or 'MySQL ' followed by
    /// the server's version text. CheckSupport, the check helpers, geometry literals and the SET
    /// PASSWORD form all take it, so it has to be set before those are built.
    /// </summary>
    public string Version { get; set; } = "";

    /// <summary>
    /// Message for failures that happen before a new connection object is installed (empty port,
    /// TLS required but not negotiated). LastError returns it only while _connection is null.
    /// </summary>
    private string _LocalError = "";
    /// <summary>
    /// SSL version reported by the session status, or empty; ServerInfo appends it to Version after
    /// ' : '.
    /// </summary>
    private string TLS = "";
    /// <summary>
    /// Name of the character set last applied to the session, by UpdateVariables or ChangeEncoding.
    /// CurrentEncoding returns it and DumpDatabaseHeader writes it into SET NAMES.
    /// </summary>
    private string Encoding = "";
    /// <summary>
    /// The active connection wrapper. Its Pt field is the native handle that Close passes to
    /// mysql_close; Connect replaces the wrapper and Close clears it.
    /// </summary>
    private ConnectionInterface? _connection;

    /// <summary>
    /// Every native entry point below is bound to the same relative library path with the C calling
    /// convention; Connect points the library's plugin lookup at arm64\plugin beside it.
    /// </summary>
    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint mysql_init(nint mysql);

    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void mysql_close(nint mysql);

    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mysql_num_fields(nint result);

    /// <summary>
    /// Mirrors the client library's field descriptor. Field order, types and sizes must match the
    /// native layout exactly, because mysql_fetch_field returns a reference into native memory
    /// rather than a copy. The nint members are C string pointers whose byte lengths sit in the
    /// matching *_length fields.
    /// </summary>
    public struct MYSQL_FIELD
    {
        public nint name;
        public nint org_name;

        public nint table;
        public nint org_table;

        public nint db;
        public nint catalog;
        public nint def;

        /// <summary>
        /// CULong follows the width of C unsigned long on the running platform, 32 bits on Windows
        /// and 64 on most Unix systems, so every field after it stays at its native offset.
        /// </summary>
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

        public mysql_types type;
        public nint extension;
    }

    /// <summary>
    /// The values reach mysql_options as plain integers, so member order is the numbering. The
    /// first block counts up from 0, and after each explicit value the next members continue from
    /// it, which makes MARIADB_OPT_SSL_FP 7001. Inserting, removing or reordering a member shifts
    /// every later value and sends the wrong option.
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
        MYSQL_OPT_USE_REMOTE_CONNECTION,
        MYSQL_OPT_USE_EMBEDDED_CONNECTION,
        MYSQL_OPT_GUESS_CONNECTION,
        MYSQL_SET_CLIENT_IP,
        MYSQL_SECURE_AUTH,
        MYSQL_REPORT_DATA_TRUNCATION,
        MYSQL_OPT_RECONNECT,
        MYSQL_OPT_SSL_VERIFY_SERVER_CERT,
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
        MYSQL_OPT_SSL_ENFORCE,
        MYSQL_OPT_MAX_ALLOWED_PACKET,
        MYSQL_OPT_NET_BUFFER_LENGTH,
        MYSQL_OPT_TLS_VERSION,
        /// <summary>
        /// These explicit values restart the count; the MARIADB_ block below depends on
        /// MYSQL_DATABASE_DRIVER being 7000.
        /// </summary>
        MYSQL_PROGRESS_CALLBACK = 5999,
        MYSQL_OPT_NONBLOCK = 6000,
        MYSQL_DATABASE_DRIVER = 7000,
        MARIADB_OPT_SSL_FP,
        MARIADB_OPT_SSL_FP_LIST,
        MARIADB_OPT_TLS_PASSPHRASE,
        MARIADB_OPT_TLS_CIPHER_STRENGTH,
        MARIADB_OPT_TLS_VERSION,
        MARIADB_OPT_TLS_PEER_FP,
        MARIADB_OPT_TLS_PEER_FP_LIST,
        MARIADB_OPT_CONNECTION_READ_ONLY,
        MYSQL_OPT_CONNECT_ATTRS,
        MARIADB_OPT_USERDATA,
        MARIADB_OPT_CONNECTION_HANDLER,
        MARIADB_OPT_PORT,
        MARIADB_OPT_UNIXSOCKET,
        MARIADB_OPT_PASSWORD,
        MARIADB_OPT_HOST,
        MARIADB_OPT_USER,
        MARIADB_OPT_SCHEMA,
        MARIADB_OPT_DEBUG,
        MARIADB_OPT_FOUND_ROWS,
        MARIADB_OPT_MULTI_RESULTS,
        MARIADB_OPT_MULTI_STATEMENTS,
        MARIADB_OPT_INTERACTIVE,
        MARIADB_OPT_PROXY_HEADER,
        MARIADB_OPT_IO_WAIT,
        MARIADB_OPT_SKIP_READ_RESPONSE,
        MARIADB_OPT_RESTRICTED_AUTH,
        MARIADB_OPT_RPL_REGISTER_REPLICA,
        MARIADB_OPT_STATUS_CALLBACK,
        MARIADB_OPT_SERVER_PLUGINS
    }    
    
    /// <summary>
    /// Returns a reference into the result's own field array; the data belongs to the result and
    /// must not be read after mysql_free_result.
    /// </summary>
    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern ref MYSQL_FIELD mysql_fetch_field(nint result);

    /// <summary>
    /// Returns a pointer to an array of C string pointers for the next row, or zero when no rows
    /// remain. Values may contain zero bytes, so their lengths come from mysql_fetch_lengths.
    /// </summary>
    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint mysql_fetch_row(nint result);

    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint mysql_fetch_lengths(nint result);

    /// <summary>
    /// Frees a result taken from mysql_use_result or mysql_store_result; each such result handle
    /// has to be freed once.
    /// </summary>
    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void mysql_free_result(nint result);

    /// <summary>
    /// Integer options go through this overload, which passes the address of a local int. Connect
    /// uses it for the timeouts and for on/off switches written as 1 and 0.
    /// </summary>
    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mysql_options(
        nint mysql,
        mysql_option option,                                                
        ref int value
    );
        
    /// <summary>
    /// String options, here the TLS key, certificate and CA paths, are marshalled as single-byte C
    /// strings that live only for the duration of the call.
    /// </summary>
    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mysql_options(
        nint mysql,
        mysql_option option,              
        [MarshalAs(UnmanagedType.LPStr)] string value
    );

    /// <summary>
    /// The password is a raw pointer so Connect can encode it itself and free it right after this
    /// call; host, user, database and socket are marshalled per call. A zero return means the
    /// connect failed.
    /// </summary>
    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint mysql_real_connect(
        nint mysql,
        [MarshalAs(UnmanagedType.LPStr)] string host,
        [MarshalAs(UnmanagedType.LPStr)] string user,
        nint password,
        [MarshalAs(UnmanagedType.LPStr)] string db,
        uint port,
        [MarshalAs(UnmanagedType.LPStr)] string sock,
        ulong flag
    );

    /// <summary>
    /// Takes the statement as bytes with an explicit length, so the caller picks the encoding and
    /// the text may contain zero bytes.
    /// </summary>
    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mysql_real_query(nint mysql, [MarshalAs(UnmanagedType.LPArray)] byte[] query, uint length);

    /// <summary>
    /// Streams rows from the server one at a time, while mysql_store_result below buffers the whole
    /// result on the client before returning.
    /// </summary>
    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint mysql_use_result(nint mysql);

    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint mysql_store_result(nint mysql);

    /// <summary>
    /// Advances to the next result set of a multi-result statement; zero means another result is
    /// ready.
    /// </summary>
    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mysql_next_result(nint mysql);

    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mysql_affected_rows(nint mysql);

    /// <summary>
    /// Returns a pointer to the handle's current error text, which the handle owns and the next
    /// call on it overwrites.
    /// </summary>
    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint mysql_error(nint mysql);

    /// <summary>
    /// Returns zero when the session has no TLS; Connect relies on this to reject plain-text
    /// sessions in the stricter TLS modes.
    /// </summary>
    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern nint mysql_get_ssl_cipher(nint mysql);

    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mysql_errno(nint mysql);

    /// <summary>
    /// Returns 0 on success; UpdateVariables retries with utf8 on any other value.
    /// </summary>
    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mysql_set_character_set(nint mysql, [MarshalAs(UnmanagedType.LPStr)] string charset);

    /// <summary>
    /// The first array receives the escaped bytes and the second holds the source. Under the
    /// library's contract, the output must hold at least twice the source length plus one byte, and
    /// the return value is the escaped length.
    /// </summary>
    [DllImport("arm64\\libmariadb.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int mysql_real_escape_string(
        nint mysql,
        [MarshalAs(UnmanagedType.LPArray)] byte[] buffer,
        [MarshalAs(UnmanagedType.LPArray)] byte[] utfBuffer,
        uint length
    );

    /// <summary>
    /// Returns false with _LocalError set when the port is empty, or when a TLS mode of REQUIRED or
    /// above ends without a cipher. Any other failed connect still installs the new MAConnection,
    /// so LastError then reads the error through that object. On success, the session character
    /// set, timeouts, TLS and Version are loaded in that order.
    /// </summary>
    public bool Connect(ConnectionParams p)
    {
        // Checked before mysql_init, so this early return leaves no native handle to free.
        if (p.Port == "")
        {
            _LocalError = "Port can be empty";
            return false;
        }
        // configure the plugin folder
        var folder = new FileInfo("arm64\\plugin");
        // The variable is set for the whole process before mysql_init. The folder is resolved
        // against the current working directory, not against the executable's folder.
        Environment.SetEnvironmentVariable("MARIADB_PLUGIN_DIR", folder.FullName);
        var mysql = mysql_init(IntPtr.Zero);

        // Convert.ToUInt32 in base 10 throws for text that is not a non-negative number that fits
        // in 32 bits, and nothing here catches it, so the exception leaves Connect.
        var port = Convert.ToUInt32(p.Port, 10);
        // The value named retry, 20, is the one given as the connect timeout, and 6000 serves as
        // both read and write timeout. These options take effect only because they are set before
        // mysql_real_connect.
        var timeout = 6000;
        var retry = 20;
        mysql_options(mysql, mysql_option.MYSQL_OPT_CONNECT_TIMEOUT, ref retry);
        mysql_options(mysql, mysql_option.MYSQL_OPT_READ_TIMEOUT, ref timeout);
        mysql_options(mysql, mysql_option.MYSQL_OPT_WRITE_TIMEOUT, ref timeout);

        // Both switches are always written: 1 when the option name appears in OtherOptions and 0
        // otherwise, so the handle never falls back on the library default for them.
        if (p.OtherOptions.Contains("MYSQL_OPT_LOCAL_INFILE"))
        {
            var t = 1;
            mysql_options(mysql, mysql_option.MYSQL_OPT_LOCAL_INFILE, ref t);
        }
        else
        {
            var t = 0;
            mysql_options(mysql, mysql_option.MYSQL_OPT_LOCAL_INFILE, ref t);
        }

        if (p.OtherOptions.Contains("LIBMYSQL_ENABLE_CLEARTEXT_PLUGIN"))
        {
            var t = 1;
            mysql_options(mysql, mysql_option.MYSQL_ENABLE_CLEARTEXT_PLUGIN, ref t);
        }
        else
        {
            var t = 0;
            mysql_options(mysql, mysql_option.MYSQL_ENABLE_CLEARTEXT_PLUGIN, ref t);
        }

        // Possible TLS values: 0=PREFERRED, 1=DISABLED, 2=REQUIRED, 3=VERIFY_CA, 4=VERIFY_IDENTITY.
        // Any mode but DISABLED uses TLS; only VERIFY_IDENTITY has the server certificate checked.
        var mode = 1;
        // mode holds 1 and is the 'on' value for both options; it is passed by reference, so it
        // has to stay an int local.
        if (p.TLSMode != 1)
            mysql_options(mysql, mysql_option.MYSQL_OPT_SSL_ENFORCE, ref mode);
        if (p.TLSMode == 4)
            mysql_options(mysql, mysql_option.MYSQL_OPT_SSL_VERIFY_SERVER_CERT, ref mode);

        string? openPath = null;
        // TLSPaths is positional: entry 0 is the client key, 1 the certificate and 2 the CA, and
        // later entries are ignored. index advances even when a file is missing, so a missing key
        // still leaves the certificate at position 1 mapped to MYSQL_OPT_SSL_CERT.
        if (p.TLSMode != 1 && p.TLSPaths is not null)
        {
            var index = 0;
            foreach (var tlsPath in p.TLSPaths) {
                var path = tlsPath.ToString()!;
                if (File.Exists(path)) {
                    switch (index) {
                        case 0: 
                            // NativeOpenPath receives each path with its label, and openPath by
                            // reference, across all three calls. The value left in openPath is
                            // handed to RemoveNativeOpenFolder only after the connect attempt.
                            mysql_options(mysql, mysql_option.MYSQL_OPT_SSL_KEY, SyncFiles.NativeOpenPath(path, "ssl-key", ref openPath));
                            break;
                        case 1:
                            mysql_options(mysql, mysql_option.MYSQL_OPT_SSL_CERT, SyncFiles.NativeOpenPath(path, "ssl-cert", ref openPath));
                            break;
                        case 2:
                            mysql_options(mysql, mysql_option.MYSQL_OPT_SSL_CA, SyncFiles.NativeOpenPath(path, "ssl-ca", ref openPath));
                            break;
                    }
                }

                index++;
            }
        }

        // The password is encoded into an unmanaged buffer and freed right after
        // mysql_real_connect whatever the outcome, so the pointer must not be kept or reused.
        var pass = StringUtils.EncodeToPointer(p.Pass);
        bool ok;
        // A host that ends in .sock and exists as a file is used as a Unix socket, with host null
        // and port 0. For example, /tmp/mysql.sock connects over the socket, while any other host
        // name goes over TCP with the parsed port and no socket.
        if (!string.IsNullOrEmpty(p.Host) && p.Host.EndsWith(".sock") && File.Exists(p.Host))
            ok = mysql_real_connect(mysql, null, p.User, pass, p.Db, 0, p.Host, 0x10000) != IntPtr.Zero;
        else
            ok = mysql_real_connect(mysql, p.Host, p.User, pass, p.Db, port, null, 0x10000) != IntPtr.Zero;
        StringUtils.FreeUtf8Pointer(pass);
        SyncFiles.RemoveNativeOpenFolder(openPath);
        // The library falls back to plain text when the server has no TLS: the modes from REQUIRED
        // on are refused then.
        if (ok && p.TLSMode >= 2 && mysql_get_ssl_cipher(mysql) == IntPtr.Zero)
        {
            // Only the new handle is closed here. The previous _connection stays installed,
            // because Close() below is not reached on this path.
            mysql_close(mysql);
            _LocalError = "TLS/SSL error: SSL is required, but the server does not support it";
            return false;
        }
        // Close frees the previous handle only now that the new one exists, and the new
        // MAConnection is installed even when ok is false.
        Close();
        _connection = new MAConnection { Pt = mysql, IsBusy = false };
        if (ok)
        {
            // UpdateVariables runs first, so LoadTLS and LoadVersion, which query through
            // _connection, already use the chosen character set. All three need _connection to be
            // the new wrapper.
            UpdateVariables(mysql, p);
            TLS = LoadTLS();
            Version = LoadVersion();
        }

        return ok;
    }

    /// <summary>
    /// Sets the session character set and raises short idle timeouts. Its queries go through
    /// _connection, so it must be called after Connect has installed the wrapper; with no wrapper
    /// it does nothing.
    /// </summary>
    private void UpdateVariables(nint mysql, ConnectionParams p)
    {
        if (_connection == null) return;
        // utf8mb4 is used unless DatabaseEncoding is given. Encoding records the requested name
        // before the result is known.
        var name = "utf8mb4";
        if (!string.IsNullOrEmpty(p.DatabaseEncoding))
            name = p.DatabaseEncoding;
        var ret = mysql_set_character_set(mysql, name);
        Encoding = name;
        // When the requested set is refused, for example an unknown name, the session falls back
        // to utf8 and Encoding is overwritten to match. The fallback's own result is not checked.
        if (ret != 0)
        {
            mysql_set_character_set(mysql, "utf8");
            Encoding = "utf8";
        }

        // Each row of SHOW VARIABLES carries the variable name in column 0 and its value in column
        // 1; names are matched case-insensitively.
        var res = _connection.Execute(new QueryParams("SHOW VARIABLES", QueryType.Data, ""));
        var changed = false;
        var waitTimeout = 0;
        var interactiveTimeout = 0;
        foreach (var row in res.Rows)
        {
            var name2 = row.Raw(0);
            var value = row.Raw(1);
            if (name2 is not null && name2.ToLower() == "interactive_timeout")
            {
                changed = true;
                try
                {
                    // A value that does not parse leaves the timeout at 0, which counts as too
                    // short below.
                    interactiveTimeout = int.Parse(value!);
                }
                catch
                {
                    // ignored
                }
            }

            if (name2 is not null && name2.ToLower() == "wait_timeout")
            {
                changed = true;
                try
                {
                    waitTimeout = int.Parse(value!);
                }
                catch
                {
                    // ignored
                }
            }
        }

        // changed turns true once either variable is seen; each timeout below 28800 is then set to
        // 28800. For example, wait_timeout 600 with interactive_timeout absent sets both, since
        // the missing one stays 0. If the server lists neither, nothing is sent.
        if (interactiveTimeout < 28800 && changed)
            _connection.Execute(new QueryParams("SET interactive_timeout=28800", QueryType.Data, ""));
        if (waitTimeout < 28800 && changed)
            _connection.Execute(new QueryParams("SET wait_timeout=28800", QueryType.Data, ""));
    }


    /// <summary>
    /// Calling it twice closes the handle once: the native close happens only while Pt is non-zero,
    /// and Pt is zeroed before _connection is dropped. Connection types other than MAConnection are
    /// dropped without a native close.
    /// </summary>
    public void Close()
    {
        if (_connection is MAConnection conn && conn.Pt != IntPtr.Zero)
        {
            mysql_close(conn.Pt);
            conn.Pt = IntPtr.Zero;
        }
        _connection = null;
    }

    /// <summary>
    /// A live server answers SELECT 1 with status 0. False covers no connection, a null result and
    /// any error status.
    /// </summary>
    public bool Ping()
    {
        if (_connection != null)
        {
            var res = _connection.Execute(new QueryParams("SELECT 1;", QueryType.Data, ""));
            if (res != null)
                return res.Status == 0;
        }

        return false;
    }

    /// <summary>
    /// Reports _LocalError only while there is no connection object. Once one exists, even after a
    /// failed connect, the message comes from the connection.
    /// </summary>
    public string LastError()
    {
        if (_connection is null) return _LocalError;
        return _connection.ErrorString();
    }

    public ConnectionInterface? Connection()
    {
        return _connection;
    }

    /// <summary>
    /// Returns null while the connection is busy as well as when there is none. LoadVirtualColumns
    /// uses it and skips its work in that case, unlike the other Load methods, which use
    /// _connection directly.
    /// </summary>
    public ConnectionInterface? AvailableConnection()
    {
        if (_connection is null || _connection.IsBusy) return null;
        return _connection;
    }

    /// <summary>
    /// A fixed list of 37 names in this order, matching the list capacity. VARCHAR(255) carries a
    /// length, and UNSIGNED is a modifier rather than a standalone type.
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
    /// 23 entries in which null separates groups of related operators. The last four entries are
    /// word labels rather than SQL operator text.
    /// </summary>
    public List<object?> Operators()
    {
        return new List<object?>(23)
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
            "Has suffix",
        };
    }

    public string? SSLCipher()
    {
        if (_connection != null)
        {
            return _connection.SSLCipher();
        }

        return null;
    }

    /// <summary>
    /// Joins the two with ' : ' when TLS is known: Version 'MariaDB v' and TLS 't' give 'MariaDB v
    /// : t'. Otherwise Version is returned alone.
    /// </summary>
    public string ServerInfo()
    {
        if (TLS != "")
        {
            return Version + " : " + TLS;
        }

        return Version;
    }

    /// <summary>
    /// Reports MySQL as the driver kind, so code that branches on SQLDriver treats this class the
    /// same as MySQL.
    /// </summary>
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
    /// Delegates to the connection's escaping; with no connection the value comes back unchanged.
    /// </summary>
    public string Escape(string value)
    {
        if (_connection is null) return value;
        return _connection.Escape(value);
    }

    /// <summary>
    /// The value is escaped by the connection and then wrapped in backticks; without a connection
    /// it is wrapped as it is.
    /// </summary>
    public string AddQuote(string value)
    {
        var q = EscapeChar();
        if (_connection != null)
        {
            var escaped = _connection.Escape(value);
            return q + escaped + q;
        }

        return q + value + q;
    }

    /// <summary>
    /// The database commands share one pattern: a failed response when there is no connection,
    /// otherwise the statement runs, status 0 maps to success and the server's message is passed
    /// through.
    /// </summary>
    public SQLResponse UseDatabase(string database)
    {
        if (_connection is null) return new SQLResponse(false, "Could not connection to database");
        var res = _connection.Execute(new QueryParams(
            "USE " + AddBacktickQuote(database) + ";", QueryType.Data, ""));
        return new SQLResponse(res.Status == 0, res.Message);
    }

    public SQLResponse CreateDatabase(string database, string encoding, string collation)
    {
        if (_connection is null) return new SQLResponse(false, "Could not connection to database");
        string query;
        // Only the exact text 'Default' omits the character set and collation. Any other value,
        // such as utf8mb4 with a collation, adds DEFAULT CHARACTER SET and DEFAULT COLLATE
        // clauses, each name passed through AddBacktickQuote.
        if (encoding == "Default")
        {
            query = "CREATE DATABASE " + AddBacktickQuote(database) + ";";
        }
        else
        {
            query = "CREATE DATABASE " +
                    AddBacktickQuote(database) +
                    " DEFAULT CHARACTER SET = " +
                    AddBacktickQuote(encoding) +
                    " DEFAULT COLLATE = " +
                    AddBacktickQuote(collation) +
                    ";";
        }

        var res = _connection.Execute(new QueryParams(query, QueryType.Data, ""));
        return new SQLResponse(res.Status == 0, res.Message);
    }

    public SQLResponse DropDatabase(string database)
    {
        if (_connection is null) return new SQLResponse(false, "Could not connection to database");
        var res = _connection.Execute(new QueryParams(
            "DROP DATABASE " + AddBacktickQuote(database) + ";", QueryType.Data, ""));
        return new SQLResponse(res.Status == 0, res.Message);
    }

    /// <summary>
    /// Schemas are the databases themselves here (HasSchema is false), so there is nothing to
    /// create and success is returned.
    /// </summary>
    public SQLResponse CreateSchema(string schema)
    {
        return new SQLResponse(true, "");
    }

    /// <summary>
    /// Reads name and type by column position, so the fallback query has to keep table_name first
    /// and table_type second, like SHOW FULL TABLES. Each item's schema is the database name, and
    /// its full name is database.name.
    /// </summary>
    public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName,
        bool lazyLoadItem)
    {
        var res = new List<SQLItem>();
        var query = TableListingQuery(databaseName);
        var rowRes = conn.Execute(new QueryParams(query, QueryType.Data, ""));
        // Status 1, or a result without columns, switches to the information_schema query.
        if (rowRes.Status == 1 || rowRes.Columns.Count == 0)
        {
            // To support MySQL 5.7
            query = "SELECT table_name, table_type " +
                    "FROM information_schema.tables " +
                    "WHERE table_schema = " +
                    SingleQuote(databaseName) + ";";
            rowRes = conn.Execute(new QueryParams(query, QueryType.Data, ""));
        }

        foreach (var row in rowRes.Rows)
        {
            var name = row.Raw(0) ?? "";
            var schema = databaseName;

            var fullname = schema + "." + name;

            // Only 'view' after lower-casing becomes a view. 'base table', any other type text and
            // a null type all become 'table'; for example VIEW gives view and SYSTEM VIEW gives
            // table.
            var type = row.Raw(1)?.ToLower() switch
            {
                "view" => "view",
                "base table" => "table",
                _ => "table"
            };

            var item = new SQLItem(fullname, schema, name, type, this);
            res.Add(item);
        }

        // Sorted by Name with the default string comparer, so the order follows the current
        // culture rather than byte order.
        return res.OrderBy(o => o.Name).ToList();
    }

    /// <summary>
    /// Always returns two sections, Functions first and Tables second. Functions are listed only
    /// when EnableFunctionSection is set; the tables come from LoadTables, already sorted.
    /// </summary>
    public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName,
        bool lazyLoadItem)
    {
        var functionSection = new SQLItemSection("Functions");
        var tableSection = new SQLItemSection("Tables");
        if (EnableFunctionSection)
        {
            var functionQuery = FunctionListingQuery(databaseName);
            var functionRes = conn.Execute(new QueryParams(functionQuery, QueryType.Data, ""));
            foreach (var r in functionRes.Rows)
            {
                // Columns are read by alias, so these names must match FunctionListingQuery's
                // aliases. A missing type becomes 'function', and a type such as PROCEDURE is
                // lower-cased to 'procedure'.
                var name = r.Raw("function_name") ?? "";
                var schema = r.Raw("function_schema") ?? "";
                var type = r.Raw("function_type")?.ToLower() ?? "function";

                var fullname = schema + "." + name;
                var args = r.Raw("args") ?? string.Empty;
                var item = new SQLItem(fullname, schema, name, type, this)
                {
                    Args = args
                };
                functionSection.Members.Add(item);
            }
        }

        tableSection.Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem);
        functionSection.Members = functionSection.Members.OrderBy(o => o.Name).ToList();
        return new List<SQLItemSection> { functionSection, tableSection };
    }

    /// <summary>
    /// Runs the primary-key query on _connection and applies the result to item even when the query
    /// fails, in which case item.Primary ends up empty.
    /// </summary>
    public SQLResponse LoadPrimary(SQLItem item)
    {
        if (_connection is null) return new SQLResponse(false, "Could not connection to database");
        var res = _connection.Execute(new QueryParams(TablePrimaryQuery(item), QueryType.Data, ""));
        ApplyPrimary(item, res);
        return new SQLResponse(res.Status == 0, res.Message);
    }

    /// <summary>
    /// Ordered by seq_in_index so a composite key keeps its declared column order: PRIMARY KEY (b,
    /// a) yields [b, a].
    /// </summary>
    private string TablePrimaryQuery(SQLItem item)
    {
        return "SELECT column_name as column_name " +
               "FROM information_schema.statistics " +
               "WHERE table_schema = " +
               AddSingleQuote(item.Schema) +
               " AND table_name = " +
               AddSingleQuote(item.Name) +
               " AND index_name = 'PRIMARY' " +
               "ORDER BY seq_in_index ASC;";
    }

    /// <summary>
    /// Replaces item.Primary with a new list, so an empty or failed result leaves no primary key.
    /// Null column names are skipped. PrimaryConstraint is set from every row, so the last row's
    /// value is the one kept.
    /// </summary>
    private void ApplyPrimary(SQLItem item, QueryResultInterface primaryRes)
    {
        item.Primary = new List<string>();
        foreach (var r in primaryRes.Rows)
        {
            var column = r.Raw("column_name");

            if (column != null)
            {
                item.Primary.Add(column);
            }

            item.PrimaryConstraint = r.Raw("constraint_name");
        }
    }

    /// <summary>
    /// Resets the cache first, so stale columns never survive. It queries only for tables without a
    /// primary key, so it must run after LoadPrimary; views and tables with a key end with an empty
    /// list.
    /// </summary>
    private void LoadUniqueIndexColumns(SQLItem item)
    {
        item.CachedUniqueIndexColumns = [];

        if (_connection is null || item.Type != "table")
            return;
        if (item.Primary is not null && item.Primary.Count > 0)
            return;

        var res = _connection.Execute(new QueryParams(TableUniqueIndexColumnsQuery(item), QueryType.Data, ""));
        ApplyUniqueIndexColumns(item, res);
    }

    /// <summary>
    /// Sorted by index name and then by column position, so all rows of one index are adjacent.
    /// ApplyUniqueIndexColumns starts a new group whenever the index name changes and relies on
    /// that order.
    /// </summary>
    private string TableUniqueIndexColumnsQuery(SQLItem item)
    {
        return "SELECT " +
               "index_name AS index_name, " +
               "column_name AS column_name " +
               "FROM information_schema.statistics " +
               "WHERE table_schema = " +
               AddSingleQuote(item.Schema) +
               " AND table_name = " +
               AddSingleQuote(item.Name) +
               " AND non_unique = 0 " +
               "AND index_name <> 'PRIMARY' " +
               "ORDER BY index_name ASC, seq_in_index ASC;";
    }

    /// <summary>
    /// Groups consecutive rows into one column list per unique index; a failed result leaves the
    /// cache as it was. A row without a column name clears its index's list and drops the
    /// reference, so later rows of that index are not added and the empty list is filtered out. For
    /// example, rows (u1,a), (u1,b), (u2,null), (u2,c) give [[a,b]].
    /// </summary>
    private void ApplyUniqueIndexColumns(SQLItem item, QueryResultInterface res)
    {
        if (res.Status != 0)
            return;

        var indexGroups = new List<List<string>>();
        string? currentIndexName = null;
        List<string>? currentColumns = null;

        foreach (var row in res.Rows)
        {
            var indexName = row.Raw("index_name");
            if (indexName is null || string.IsNullOrEmpty(indexName))
                continue;

            if (indexName != currentIndexName)
            {
                currentIndexName = indexName;
                currentColumns = [];
                indexGroups.Add(currentColumns);
            }

            var column = row.Raw("column_name");
            if (column is null || string.IsNullOrEmpty(column))
            {
                currentColumns?.Clear();
                currentColumns = null;
                continue;
            }

            currentColumns?.Add(column);
        }

        item.CachedUniqueIndexColumns = indexGroups.FindAll(index => index.Count > 0);
    }

    /// <summary>
    /// Builds SHOW CREATE followed by the upper-cased item type, so a 'view' item gives SHOW CREATE
    /// VIEW and a 'table' item SHOW CREATE TABLE on the quoted schema.name.
    /// </summary>
    public string TableCreationQuery(SQLItem item)
    {
        return "SHOW CREATE " + item.Type.ToUpper() + " "
                                                    + AddBacktickQuote(item.Schema) + "."
                                                    + AddBacktickQuote(item.Name) + ";";
    }

    /// <summary>
    /// Reads the view body from information_schema under the alias create_statement.
    /// </summary>
    public string ViewDefinitionQuery(SQLItem item)
    {
        return "SELECT VIEW_DEFINITION as create_statement " +
               "FROM INFORMATION_SCHEMA.VIEWS " +
               "WHERE TABLE_SCHEMA=" +
               SingleQuote(item.Schema) + " AND TABLE_NAME=" +
               SingleQuote(item.Name) + ";";
    }

    public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, bool dumpCompatible,
        bool includeSequencesAndDefineTypes = true)
    {
        return new List<string>();
    }

    public (List<string>, List<string>) TableSequenceAndDefineTypeStatements(SQLItem item,
        QueryResultInterface res)
    {
        return (new List<string>(), new List<string>());
    }

    /// <summary>
    /// rows_count comes from table_rows, which information_schema reports as an estimate for InnoDB
    /// tables, not an exact count.
    /// </summary>
    public string TableInfoQuery(SQLItem item)
    {
        return "SELECT " +
               "table_comment as comment," +
               "table_rows as rows_count," +
               "auto_increment as auto_increment," +
               "create_time as created_at " +
               "FROM information_schema.tables " +
               "WHERE TABLE_NAME = " + SingleQuote(item.Name) +
               " AND TABLE_SCHEMA = " + SingleQuote(item.Schema) + ";";
    }

    public string DumpDatabaseHeader()
    {
        // https://github.com/sequelpro/sequelpro/blob/91e78ad8e537b877afe1062bff063b46e9aaaf09/Source/SPTablesDump.m#L1199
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
        // https://github.com/sequelpro/sequelpro/blob/91e78ad8e537b877afe1062bff063b46e9aaaf09/Source/SPTablesDump.m#L1652
        return "\n\n" +
               "/*!40101 SET SQL_MODE=@OLD_SQL_MODE */;\n" +
               "/*!40014 SET FOREIGN_KEY_CHECKS=@OLD_FOREIGN_KEY_CHECKS */;\n" +
               "/*!40014 SET UNIQUE_CHECKS=@OLD_UNIQUE_CHECKS */;\n" +
               "/*!40101 SET CHARACTER_SET_CLIENT=@OLD_CHARACTER_SET_CLIENT */;\n" +
               "/*!40101 SET CHARACTER_SET_RESULTS=@OLD_CHARACTER_SET_RESULTS */;\n" +
               "/*!40101 SET COLLATION_CONNECTION=@OLD_COLLATION_CONNECTION */;\n" +
               "/*!40111 SET SQL_NOTES=@OLD_SQL_NOTES */;";
    }

    /// <summary>
    /// Builds command-line TLS flags for the external tools, each followed by a space. For example,
    /// TLSMode 2 with a key file at index 0 and a CA at index 2 gives --ssl-mode=REQUIRED, then
    /// --ssl-key= and --ssl-ca= with the paths passed through SingleQuote. An unknown mode
    /// contributes no --ssl-mode flag.
    /// </summary>
    private string SSLMode(ConnectionParams p)
    {
        var result = p.TLSMode switch
        {
            0 => "--ssl-mode=PREFERRED ",
            1 => "--ssl-mode=DISABLED ",
            2 => "--ssl-mode=REQUIRED ",
            3 => "--ssl-mode=VERIFY_CA ",
            4 => "--ssl-mode=VERIFY_IDENTITY ",
            _ => ""
        };

        var result2 = "";
        // Uses the same positional TLSPaths mapping as Connect; null entries and paths with no
        // file are skipped without shifting the others.
        if (p.TLSMode != 1 && p.TLSPaths is not null)
        {
            var items = p.TLSPaths;
            for (var index = 0; index < items.Count; index++)
            {
                var path = items[index].ToString();
                if (path is null) continue;
                if (File.Exists(path))
                    switch (index)
                    {
                        case 0:
                            result2 += "--ssl-key=" + SingleQuote(path) + " ";
                            break;
                        case 1:
                            result2 += "--ssl-cert=" + SingleQuote(path) + " ";
                            break;
                        case 2:
                            result2 += "--ssl-ca=" + SingleQuote(path) + " ";
                            break;
                    }
            }
        }

        return result + result2;
    }

    /// <summary>
    /// Returns two strings: a tool key made of 'restore_' and version, and the argument line. The
    /// four branches differ only in socket versus host and port, and in whether -p is added; the
    /// database name always comes last.
    /// </summary>
    public List<string> RestoreDatabaseCommand(ConnectionParams p, string user, string password, string host,
        string port, bool useSocket, string socket, string database, List<string> options, string filePath, string version, bool gzip)
    {
        var ssl = SSLMode(p);
        // -p is added only for a non-empty password and is joined to it without a space. With a
        // space, the client tools would prompt for a password and take the next word as the
        // database name.
        if (string.IsNullOrEmpty(password))
        {
            if (useSocket)
                return new List<string>
                {
                    "restore_" + version,
                    ssl +
                    " --protocol=socket -S " +
                    AddSingleQuote(socket) +
                    " -u " +
                    user +
                    " " +
                    string.Join(" ", options) +
                    " " +
                    AddDoubleQuote(database)
                };
            return new List<string>
            {
                "restore_" + version,
                ssl +
                " -h " +
                host +
                " -P " +
                port +
                " -u " +
                user +
                " " +
                string.Join(" ", options) +
                " " +
                AddDoubleQuote(database)
            };
        }

        if (useSocket)
            return new List<string>
            {
                "restore_" + version,
                ssl +
                " --protocol=socket -S " +
                AddSingleQuote(socket) +
                " -u " +
                user +
                " -p" +
                AddEscapeQuote(password) +
                " " +
                string.Join(" ", options) +
                " " +
                AddDoubleQuote(database)
            };
        return new List<string>
        {
            "restore_" + version,
            ssl +
            " -h " +
            host +
            " -P " +
            port +
            " -u " +
            user +
            " -p" +
            AddEscapeQuote(password) +
            " " +
            string.Join(" ", options) +
            " " +
            AddDoubleQuote(database)
        };
    }

    /// <summary>
    /// Same layout as RestoreDatabaseCommand, with --result-file naming the output file. When gzip
    /// is set, the whole command comes from MySQLGzipBackupCommand instead, before password and
    /// socket are looked at.
    /// </summary>
    public List<string> BackupDatabaseCommand(ConnectionParams p, string user, string password, string host, string port,
        bool useSocket, string? socket, string database, List<string> options, string filePath, string version, bool gzip)
    {
        var ssl = SSLMode(p);
        if (gzip)
            return MySQLGzipBackupCommand(ssl, user, password, host, port, useSocket, socket, database, options, version);
        if (string.IsNullOrEmpty(password))
        {
            if (useSocket)
                return new List<string>
                {
                    "dump_" + version,
                    ssl +
                    " --result-file=" +
                    AddDoubleQuote(filePath) +
                    " --protocol=socket -S " +
                    AddSingleQuote(socket) +
                    " -u " +
                    user +
                    " " +
                    string.Join(" ", options) +
                    " " +
                    AddDoubleQuote(database)
                };
            return new List<string>
            {
                "dump_" + version,
                ssl +
                " --result-file=" +
                AddDoubleQuote(filePath) +
                " -h " +
                host +
                " -P " +
                port +
                " -u " +
                user +
                " " +
                string.Join(" ", options) +
                " " +
                AddDoubleQuote(database)
            };
        }

        if (useSocket)
            return new List<string>
            {
                "dump_" + version,
                ssl +
                " --result-file=" +
                AddDoubleQuote(filePath) +
                " --protocol=socket -S " +
                AddSingleQuote(socket) +
                " -u " +
                user +
                " -p" +
                AddEscapeQuote(password) +
                " " +
                string.Join(" ", options) +
                " " +
                AddDoubleQuote(database)
            };
        return new List<string>
        {
            "dump_" + version,
            ssl +
            " --result-file=" +
            AddDoubleQuote(filePath) +
            " -h " +
            host +
            " -P " +
            port +
            " -u " +
            user +
            " -p" +
            AddEscapeQuote(password) +
            " " +
            string.Join(" ", options) +
            " " +
            AddDoubleQuote(database)
        };
    }

    /// <summary>
    /// Expects exactly one row from the ssl_version status; any other row count, or no connection,
    /// gives an empty string. The value is column 1, trimmed, so an empty status value also yields
    /// an empty string.
    /// </summary>
    private string LoadTLS()
    {
        if (_connection != null)
        {
            var res = _connection.Execute(new QueryParams(
                "show session status like 'ssl_version';", QueryType.Data, ""));
            if (res.Rows.Count == 1)
            {
                return ((res.Rows[0].Raw(1) ?? "").Trim());
            }
        }

        return "";
    }

    /// <summary>
    /// Version text containing MariaDB keeps only the part before the first hyphen, so
    /// 'x.y.z-MariaDB-log' becomes 'MariaDB x.y.z'. Any other text is kept whole after 'MySQL '.
    /// Without a connection, or without exactly one row, the result is just 'MySQL'.
    /// </summary>
    private string LoadVersion()
    {
        if (_connection != null)
        {
            var res = _connection.Execute(new QueryParams(
                "SELECT version();", QueryType.Data, ""));
            if (res.Rows.Count == 1)
            {
                var version = res.Rows[0]?.Raw(0) ?? "";
                if (version.Contains("MariaDB"))
                {
                    var v = version.Split('-')[0];
                    return "MariaDB " + v;
                }

                return "MySQL " + version;
            }
        }

        return "MySQL";
    }

    /// <summary>
    /// Database names come from column 0 of SHOW DATABASES, and null names are skipped.
    /// </summary>
    public List<SQLDatabase> LoadDatabases()
    {
        if (_connection is null) return new List<SQLDatabase>();
        var query = "SHOW databases;";
        var rows = _connection.Execute(new QueryParams(query, QueryType.Data, "")).Rows;
        var result = new List<SQLDatabase>();
        foreach (var row in rows)
        {
            var name = row.Raw(0);
            if (name != null)
            {
                var database = new SQLDatabase(name);
                result.Add(database);
            }
        }

        return result;
    }

    /// <summary>
    /// The database is its own single schema, whatever includeSystemSchema is.
    /// </summary>
    public List<string> LoadSchemas(string database, bool includeSystemSchema)
    {
        return [database];
    }

    /// <summary>
    /// SHOW FULL TABLES returns name and type as the first two columns, which LoadTables reads by
    /// position.
    /// </summary>
    private string TableListingQuery(string schema)
    {
        return "show full tables from " + AddBacktickQuote(schema) + ";";
    }

    /// <summary>
    /// The schema goes through Escape inside single quotes, so it is escaped only while connected.
    /// The aliases must match the names LoadItems reads.
    /// </summary>
    public string FunctionListingQuery(string schema)
    {
        return
            "SELECT " +
            "ROUTINE_SCHEMA as function_schema," +
            "ROUTINE_NAME as function_name," +
            "ROUTINE_DEFINITION as create_statement," +
            "ROUTINE_TYPE as function_type " +
            "FROM information_schema.routines where ROUTINE_SCHEMA='" +
            Escape(schema) + "';";
    }

    /// <summary>
    /// Always selects every column of schema.name, whatever is in columns.
    /// </summary>
    public string SelectAllQuery(SQLItem item, List<string> columns)
    {
        return "SELECT * FROM " +
               AddBacktickQuote(item.Schema) + "." +
               AddBacktickQuote(item.Name) + ";";
    }

    public bool SupportPaging(SQLItem item)
    {
        return true;
    }

    /// <summary>
    /// Builds a paged SELECT; where and orderBy are inserted as given, so they must already be
    /// valid SQL. With no orderBy, the primary key orders the rows unless defaultOrderBy is 2: 0
    /// sorts ascending and any other value descending.
    /// </summary>
    public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit, string orderBy,
        string where, bool allowFiltering, int defaultOrderBy)
    {
        var columnList = new List<string> { "*" };
        if (columns != null && columns.Count > 0)
        {
            columnList = columns;
        }

        // '*' is kept as it is, since quoting it would name a column called *. Every other entry
        // goes through Backtick(), and the entries are joined with commas.
        var cols = string.Join(",", columnList.Select(@field => @field == "*" ? @field : @field.Backtick()));

        var query = "SELECT " +
                    cols +
                    " FROM " +
                    AddBacktickQuote(item.Schema) +
                    "." +
                    AddBacktickQuote(item.Name);
        if (!String.IsNullOrWhiteSpace(where))
        {
            query += " WHERE " + where;
        }

        if (orderBy == "")
        {
            // order by not exist
            if (item.Primary.Count > 0 && defaultOrderBy != 2 /*disableDefaultOrdering*/)
            {
                // For example, Primary [id, ts] with defaultOrderBy 1 gives ORDER BY id DESC, ts
                // DESC, with each name backticked; with 0 the DESC is left off.
                var orderListOfStringsc = item.Primary.Select((column) => defaultOrderBy != 0
                    ? column.Backtick() + " DESC"
                    : column.Backtick());
                var orderByColumn = string.Join(",", orderListOfStringsc);

                query += " ORDER BY " + orderByColumn;
            }
        }
        else
        {
            query += " ORDER BY " + orderBy;
        }

        // A negative limit or offset leaves that clause out, but an OFFSET needs a LIMIT before
        // it, so then the largest one the server accepts is given.
        if (limit >= 0)
        {
            query += String.Format(" LIMIT {0}", limit);
        }

        if (offset >= 0)
        {
            // For example, limit -1 with offset 40 gives LIMIT 18446744073709551615 OFFSET 40,
            // while limit 50 with offset -1 gives only LIMIT 50.
            if (limit < 0)
            {
                query += " LIMIT 18446744073709551615";
            }
            query += String.Format(" OFFSET {0}", offset);
        }

        query += ";";

        return new QueryParams(query, QueryType.Data, "");
    }

    /// <summary>
    /// Recomputed from Version on every read, so it reflects the server of the latest successful
    /// connect.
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
    /// Inserting and deleting table checks are delegated to SQLCheckQueries with the backticked
    /// schema.name; the delete form also receives Version.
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
    /// Returns a different column set for tables and views, and an empty string for any other item
    /// type, which ItemMetaDataStatements treats as 'no metadata'. Tables report column_type as
    /// data_type and add charset, collation, default, extra and comment. Views report the base
    /// data_type and column_type separately.
    /// </summary>
    public string TableStructureQuery(SQLItem item)
    {
        switch (item.Type)
        {
            case "table":
                return
                    "SELECT " +
                    "ordinal_position as ordinal_position," +
                    "column_name as column_name," +
                    "column_type AS data_type," +
                    "character_set_name as character_set," +
                    "collation_name as collation," +
                    "is_nullable as is_nullable," +
                    "column_default as column_default," +
                    "extra as extra," +
                    "column_name AS foreign_key," +
                    "column_comment AS comment " +
                    "FROM information_schema.columns " +
                    "WHERE table_name=" +
                    AddSingleQuote(item.Name) +
                    "AND table_schema=" +
                    AddSingleQuote(item.Schema) +
                    " ORDER BY ordinal_position;";
            case "view":
                return
                    "SELECT " +
                    "ordinal_position as ordinal_position," +
                    "column_name as column_name," +
                    "data_type AS data_type," +
                    "is_nullable as is_nullable," +
                    "column_type as column_type " +
                    "FROM information_schema.columns " +
                    "WHERE table_schema=" +
                    AddSingleQuote(item.Schema) +
                    "AND table_name=" +
                    AddSingleQuote(item.Name) +
                    " ORDER BY ordinal_position;";
            default:
                return "";
        }
    }

    /// <summary>
    /// is_unique comes back as the text TRUE or FALSE, derived from non_unique. Rows are ordered
    /// only by seq_in_index, so columns of different indexes are interleaved, and a reader has to
    /// group them by index_name.
    /// </summary>
    public string TableIndexQuery(SQLItem item)
    {
        return "SELECT " +
               "sub_part AS index_length," +
               "index_name as index_name," +
               "index_type AS index_algorithm," +
               "CASE non_unique WHEN 0 THEN'TRUE'ELSE'FALSE'" +
               "END AS is_unique,column_name as column_name " +
               "FROM information_schema.statistics " +
               "WHERE table_schema=" +
               AddSingleQuote(item.Schema) +
               "AND table_name=" +
               AddSingleQuote(item.Name) +
               "ORDER BY seq_in_index ASC;";
    }

    /// <summary>
    /// The estimate is used only when no condition is given; it reads table_rows, which is
    /// approximate for InnoDB. Otherwise an exact count(*) runs: condition 'a &gt; 1' gives select
    /// count(*) from schema.name WHERE a &gt; 1, with the names backticked.
    /// </summary>
    public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering)
    {
        if (estimmate && string.IsNullOrWhiteSpace(condition))
        {
            return "SELECT table_rows as count " +
                   "FROM information_schema.TABLES " +
                   "WHERE TABLE_SCHEMA=" + AddSingleQuote(item.Schema) +
                   "AND TABLE_NAME=" + AddSingleQuote(item.Name) + ";";
        }
        else
        {
            var suffix = "";
            if (condition != "")
            {
                suffix = " WHERE " + condition;
            }

            return "select count(*) from " +
                   AddBacktickQuote(item.Schema) +
                   "." +
                   AddBacktickQuote(item.Name) +
                   suffix + ";";
        }
    }

    //Transaction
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
    /// Builds one UPDATE for a single edited row. SET lists only the changed columns, and WHERE
    /// matches the row's original values on the identity columns from GetRowIdentity. When the
    /// second identity value is false, the statement ends with LIMIT 1, so at most one matching row
    /// changes.
    /// </summary>
    public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
    {
        var queries = new List<string>();
        var identity = item.GetRowIdentity(row);

        // 1. Update current changes
        var setSets = new List<string>();
        var columnChanges = row.ColumnChanges(item);
        foreach (var column in columnChanges)
        {
            // A constant is SQL text written as it is, and it takes priority over the edited
            // value.
            var constant = row.Constant(column.Index);
            var backtickName = column.Org_Name.Backtick();
            if (constant != null)
            {
                setSets.Add(backtickName + " = " + constant);
                continue;
            }

            // Edited values are tried in order: geometry, bit as b'...', hex as X'...', numeric
            // literals bare, and everything else escaped inside single quotes; a null edit writes
            // NULL. For example, '42' in an INT column gives = 42, while 'abc' in the same column
            // is quoted and escaped.
            var edited = row.EditedRaw(column.Index);
            var isHex = row.LastIsHex(column.Index);
            if (edited is not null)
            {
                if (column.Type == DataType.MS_GEOMETRY)
                {
                    setSets.Add(backtickName + " = " + GeometryData.GetGeometryUpdate(edited, false));
                    continue;
                }

                if (column.Type == DataType.MS_BIT)
                {
                    setSets.Add(backtickName + " = b'" + edited + "'");
                    continue;
                }

                if (isHex)
                {
                    setSets.Add(backtickName + " = X'" + edited + "'");
                    continue;
                }

                if (column.IsNumeric() && IsNumericLiteral(edited))
                {
                    setSets.Add($"{backtickName} = {edited}");
                    continue;
                }

                var escape = Escape(edited);
                setSets.Add(backtickName + " = '" + escape + "'");
                continue;
            }

            setSets.Add(backtickName + " = NULL");
        }

        var update = "UPDATE " +
                     AddBacktickQuote(item.Schema) +
                     "." +
                     AddBacktickQuote(item.Name) +
                     " SET ";
        update += string.Join(", ", setSets) + " WHERE ";
        var clauses = new List<string>();
        // The WHERE side uses the original values from Raw. JSON columns are compared with LIKE on
        // the escaped text, and numeric columns are written bare, without the numeric-literal
        // check that SET applies.
        foreach (var column in identity.Item1)
        {
            // isHex here comes from IsHex for the original cell, whereas SET above uses LastIsHex
            // for the edited one.
            var isHex = row.IsHex(column.Index);
            var backtickName = column.Org_Name.Backtick();
            var rawValue = row.Raw(column.Index);
            if (rawValue is not null)
            {
                if (column.IsGeometry())
                {
                    clauses.Add($"{backtickName} = {GeometryData.GetGeometryUpdate(rawValue, StringExtension.IsOlderThan8(Version))}");
                    continue;
                }

                if (column.Type == DataType.MS_JSON)
                {
                    clauses.Add($"{backtickName} LIKE '{Escape(rawValue)}'");
                    continue;
                }

                if (column.Type == DataType.MS_BIT)
                {
                    clauses.Add($"{backtickName} = b'{rawValue}'");
                    continue;
                }

                if (isHex)
                {
                    clauses.Add($"{backtickName} = X'{rawValue}'");
                    continue;
                }

                if (column.IsNumeric())
                {
                    clauses.Add($"{backtickName} = {rawValue}");
                    continue;
                }

                clauses.Add($"{backtickName} = '{Escape(rawValue)}'");
                continue;
            }

            // A missing original value is matched with IS NULL, because = NULL is never true in
            // SQL.
            clauses.Add(backtickName + " IS NULL");
        }

        update += string.Join(" AND ", clauses);
        if (!identity.Item2)
        {
            update += " LIMIT 1;";
        }
        else
        {
            update += ";";
        }

        queries.Add(update);
        return queries;
    }

    /// <summary>
    /// Turns a user's edits into statements in a fixed order: create, rename, resource limits,
    /// global GRANT, global REVOKE, password, then per-database grants and revokes. Renaming comes
    /// before the grants because the grants target the edited name and host. A user marked for
    /// deletion yields only the DROP USER, even when privileges were also edited.
    /// </summary>
    public List<string> UpdateUserQuery(SQLUser user)
    {
        // Reference https://dev.mysql.com/doc/refman/5.7/en/privileges-provided.html
        var results = new List<string>();
        // Each global privilege flag is handled the same way. An unmodified flag adds nothing, an
        // edited true joins one GRANT on *.*, and an edited false joins one REVOKE, so all changed
        // privileges share at most two statements.
        var grants = new List<string>();
        var revokes = new List<string>();
        if (user.GlobalPrivilegesDatabaseAndTableSelect.IsModified())
        {
            if (user.GlobalPrivilegesDatabaseAndTableSelect.EditedValue)
                grants.Add("SELECT");
            else
                revokes.Add("SELECT");
        }

        if (user.GlobalPrivilegesDatabaseAndTableInsert.IsModified())
        {
            if (user.GlobalPrivilegesDatabaseAndTableInsert.EditedValue)
                grants.Add("INSERT");
            else
                revokes.Add("INSERT");
        }

        if (user.GlobalPrivilegesDatabaseAndTableUpdate.IsModified())
        {
            if (user.GlobalPrivilegesDatabaseAndTableUpdate.EditedValue)
                grants.Add("UPDATE");
            else
                revokes.Add("UPDATE");
        }

        if (user.GlobalPrivilegesDatabaseAndTableDelete.IsModified())
        {
            if (user.GlobalPrivilegesDatabaseAndTableDelete.EditedValue)
                grants.Add("DELETE");
            else
                revokes.Add("DELETE");
        }

        if (user.GlobalPrivilegesDatabaseAndTableReferences.IsModified())
        {
            if (user.GlobalPrivilegesDatabaseAndTableReferences.EditedValue)
                grants.Add("REFERENCES");
            else
                revokes.Add("REFERENCES");
        }

        if (user.GlobalPrivilegesDatabaseAndTableCreate.IsModified())
        {
            if (user.GlobalPrivilegesDatabaseAndTableCreate.EditedValue)
                grants.Add("CREATE");
            else
                revokes.Add("CREATE");
        }

        if (user.GlobalPrivilegesDatabaseAndTableDrop.IsModified())
        {
            if (user.GlobalPrivilegesDatabaseAndTableDrop.EditedValue)
                grants.Add("DROP");
            else
                revokes.Add("DROP");
        }

        if (user.GlobalPrivilegesDatabaseAndTableAlter.IsModified())
        {
            if (user.GlobalPrivilegesDatabaseAndTableAlter.EditedValue)
                grants.Add("ALTER");
            else
                revokes.Add("ALTER");
        }

        if (user.GlobalPrivilegesDatabaseAndTableIndex.IsModified())
        {
            if (user.GlobalPrivilegesDatabaseAndTableIndex.EditedValue)
                grants.Add("INDEX");
            else
                revokes.Add("INDEX");
        }

        if (user.GlobalPrivilegesDatabaseAndTableTrigger.IsModified())
        {
            if (user.GlobalPrivilegesDatabaseAndTableTrigger.EditedValue)
                grants.Add("TRIGGER");
            else
                revokes.Add("TRIGGER");
        }

        if (user.GlobalPrivilegesReplicationClient.IsModified())
        {
            if (user.GlobalPrivilegesReplicationClient.EditedValue)
                grants.Add("REPLICATION CLIENT");
            else
                revokes.Add("REPLICATION CLIENT");
        }

        if (user.GlobalPrivilegesReplicationSlave.IsModified())
        {
            if (user.GlobalPrivilegesReplicationSlave.EditedValue)
                grants.Add("REPLICATION SLAVE");
            else
                revokes.Add("REPLICATION SLAVE");
        }

        if (user.GlobalPrivilegesReplicationCreateView.IsModified())
        {
            if (user.GlobalPrivilegesReplicationCreateView.EditedValue)
                grants.Add("CREATE VIEW");
            else
                revokes.Add("CREATE VIEW");
        }

        if (user.GlobalPrivilegesReplicationShowView.IsModified())
        {
            if (user.GlobalPrivilegesReplicationShowView.EditedValue)
                grants.Add("SHOW VIEW");
            else
                revokes.Add("SHOW VIEW");
        }

        if (user.GlobalPrivilegesReplicationCreateRoutine.IsModified())
        {
            if (user.GlobalPrivilegesReplicationCreateRoutine.EditedValue)
                grants.Add("CREATE ROUTINE");
            else
                revokes.Add("CREATE ROUTINE");
        }

        if (user.GlobalPrivilegesReplicationAlterRoutine.IsModified())
        {
            if (user.GlobalPrivilegesReplicationAlterRoutine.EditedValue)
                grants.Add("ALTER ROUTINE");
            else
                revokes.Add("ALTER ROUTINE");
        }

        if (user.GlobalPrivilegesReplicationExecute.IsModified())
        {
            if (user.GlobalPrivilegesReplicationExecute.EditedValue)
                grants.Add("EXECUTE");
            else
                revokes.Add("EXECUTE");
        }

        if (user.GlobalPrivilegesAdminReload.IsModified())
        {
            if (user.GlobalPrivilegesAdminReload.EditedValue)
                grants.Add("RELOAD");
            else
                revokes.Add("RELOAD");
        }

        if (user.GlobalPrivilegesAdminShutdown.IsModified())
        {
            if (user.GlobalPrivilegesAdminShutdown.EditedValue)
                grants.Add("SHUTDOWN");
            else
                revokes.Add("SHUTDOWN");
        }

        if (user.GlobalPrivilegesAdminFile.IsModified())
        {
            if (user.GlobalPrivilegesAdminFile.EditedValue)
                grants.Add("FILE");
            else
                revokes.Add("FILE");
        }

        if (user.GlobalPrivilegesAdminProcess.IsModified())
        {
            if (user.GlobalPrivilegesAdminProcess.EditedValue)
                grants.Add("PROCESS");
            else
                revokes.Add("PROCESS");
        }

        if (user.GlobalPrivilegesAdminSuper.IsModified())
        {
            if (user.GlobalPrivilegesAdminSuper.EditedValue)
                grants.Add("SUPER");
            else
                revokes.Add("SUPER");
        }

        if (user.GlobalPrivilegesAdminCreateTempTable.IsModified())
        {
            if (user.GlobalPrivilegesAdminCreateTempTable.EditedValue)
                grants.Add("CREATE TEMPORARY TABLES");
            else
                revokes.Add("CREATE TEMPORARY TABLES");
        }

        if (user.GlobalPrivilegesAdminLockTable.IsModified())
        {
            if (user.GlobalPrivilegesAdminLockTable.EditedValue)
                grants.Add("LOCK TABLES");
            else
                revokes.Add("LOCK TABLES");
        }

        if (user.GlobalPrivilegesAdminShowDatabases.IsModified())
        {
            if (user.GlobalPrivilegesAdminShowDatabases.EditedValue)
                grants.Add("SHOW DATABASES");
            else
                revokes.Add("SHOW DATABASES");
        }

        if (user.GlobalPrivilegesAdminCreateUsers.IsModified())
        {
            if (user.GlobalPrivilegesAdminCreateUsers.EditedValue)
                grants.Add("CREATE USER");
            else
                revokes.Add("CREATE USER");
        }

        if (user.GlobalPrivilegesAdminGrant.IsModified())
        {
            if (user.GlobalPrivilegesAdminGrant.EditedValue)
                grants.Add("GRANT OPTION");
            else
                revokes.Add("GRANT OPTION");
        }

        if (user.GlobalPrivilegesAdminEvent.IsModified())
        {
            if (user.GlobalPrivilegesAdminEvent.EditedValue)
                grants.Add("EVENT");
            else
                revokes.Add("EVENT");
        }

        if (user.GlobalPrivilegesAdminCreateTablespace.IsModified())
        {
            if (user.GlobalPrivilegesAdminCreateTablespace.EditedValue)
                grants.Add("CREATE TABLESPACE");
            else
                revokes.Add("CREATE TABLESPACE");
        }

        // The DROP uses the stored Name and Host values, not the edited ones, so it targets the
        // account that exists on the server.
        if (user.WillDelete)
        {
            return [
                $"DROP USER '{Escape(user.Name.Value)}'@'{Escape(user.Host.Value)}';"
            ];
        }

        if (user.WillCreate)
        {
            // An empty password leaves out IDENTIFIED BY. A new user's password is set here, which
            // is why the SET PASSWORD step below skips new users.
            if (user.Password.EditedValue.Length == 0)
                results.Add($"CREATE USER '{Escape(user.Name.EditedValue)}'@'{Escape(user.Host.EditedValue)}';");
            else
                results.Add(
                    $"CREATE USER '{Escape(user.Name.EditedValue)}'@'{Escape(user.Host.EditedValue)}' IDENTIFIED BY '{Escape(user.Password.EditedValue)}';");
        }

        // A changed name or host on an existing user becomes RENAME USER from the stored pair to
        // the edited pair; for a new user, CREATE USER already used the edited pair.
        if (user.Name.EditedValue != user.Name.Value || user.Host.EditedValue != user.Host.Value)
            if (!user.WillCreate)
                results.Add(
                    $"RENAME USER '{Escape(user.Name.Value)}'@'{Escape(user.Host.Value)}' TO '{Escape(user.Name.EditedValue)}'@'{Escape(user.Host.EditedValue)}';");

        // When any of the three limits changed, all three are written from their edited values in
        // a single UPDATE of mysql.user.
        if (user.ResourceMaxUpdates.IsModified() || user.ResourceMaxConnections.IsModified() ||
            user.ResourceMaxQuestions.IsModified())
        {
            var updates = user.ResourceMaxUpdates.EditedValue;
            var connections = user.ResourceMaxConnections.EditedValue;
            var questions = user.ResourceMaxQuestions.EditedValue;
            results.Add(
                $"UPDATE mysql.user SET max_questions = {questions}, max_updates = {updates}, max_connections = {connections} WHERE User = '{Escape(user.Name.EditedValue)}' AND Host = '{Escape(user.Host.EditedValue)}';");
        }

        if (grants.Count > 0)
            results.Add(
                $"GRANT {string.Join(", ", grants)} ON *.* TO '{Escape(user.Name.EditedValue)}'@'{Escape(user.Host.EditedValue)}';");

        if (revokes.Count > 0)
            results.Add(
                $"REVOKE {string.Join(", ", revokes)} ON *.* FROM '{Escape(user.Name.EditedValue)}'@'{Escape(user.Host.EditedValue)}';");
        // With Version empty or older than 8, the password is wrapped in PASSWORD(); otherwise the
        // literal is given directly. A MySQL 8 server gets = 'pw', an older one = PASSWORD('pw').
        if (!user.WillCreate && user.Password.EditedValue.Length > 0)
        {
            if (string.IsNullOrEmpty(Version) || StringExtension.IsOlderThan8(Version))
                results.Add(
                    $"SET PASSWORD FOR '{Escape(user.Name.EditedValue)}'@'{Escape(user.Host.EditedValue)}' = PASSWORD('{Escape(user.Password.EditedValue)}');");
            else
                results.Add(
                    $"SET PASSWORD FOR '{Escape(user.Name.EditedValue)}'@'{Escape(user.Host.EditedValue)}' = '{Escape(user.Password.EditedValue)}';");
        }

        // Per-database privileges are compared as sets for each database in DbEdited. For example,
        // Db {select, insert} and DbEdited {select, update} on db give GRANT UPDATE and REVOKE
        // INSERT on db.*. Databases present only in Db are not visited, and the key list is copied
        // before iterating.
        foreach (var key in user.DbEdited.Keys.ToList())
        {
            var privilegesNotUpdated = user.Db.ContainsKey(key) ? user.Db[key] : [];
            var privilegesUpdated = user.DbEdited.ContainsKey(key) ? user.DbEdited[key] : [];
            var grants2 = privilegesUpdated.Except(privilegesNotUpdated);
            var revokes2 = privilegesNotUpdated.Except(privilegesUpdated);
            if (grants2.Count() > 0)
            {
                results.Add("GRANT " + string.Join(", ", grants2).ToUpper() +
                            " ON " + AddBacktickQuote(key) + ".* TO '" + Escape(user.Name.EditedValue) +
                            "'@'" + Escape(user.Host.EditedValue) + "';");
            }

            if (revokes2.Count() > 0)
            {
                results.Add("REVOKE " +
                            string.Join(", ", revokes2).ToUpper() +
                            " ON " +
                            AddBacktickQuote(key) +
                            ".* FROM '" +
                            Escape(user.Name.EditedValue) +
                            "'@'" +
                            Escape(user.Host.EditedValue) +
                            "';"
                );
            }
        }

        return results;
    }

    /// <summary>
    /// Each row gets a WHERE group built like UpdateRowQuery's WHERE, so the two have to change
    /// together. Rows whose identity flag is true are joined with OR into one DELETE at the end,
    /// and every other row gets its own DELETE ... LIMIT 1. Rows r1 and r2 flagged true and r3
    /// flagged false give DELETE ... (r3) LIMIT 1, then DELETE ... (r1) OR (r2).
    /// </summary>
    public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
    {
        if (rows.Count == 0)
            return [];
        var backtickName = AddBacktickQuote(item.Schema) + "." + AddBacktickQuote(item.Name);
        var queries = new List<string>();
        var mss = new List<string>();
        foreach (var row in rows)
        {
            var identity = item.GetRowIdentity(row);
            var clause = new List<string>();
            foreach (var column in identity.Item1)
            {
                var isHex = row.IsHex(column.Index);
                var bname = column.Org_Name.Backtick();
                var rawValue = row.Raw(column.Index);
                if (rawValue is not null)
                {
                    if (column.IsGeometry())
                    {
                        clause.Add($"{bname} = {GeometryData.GetGeometryUpdate(rawValue, StringExtension.IsOlderThan8(Version))}");
                        continue;
                    }

                    if (column.Type == DataType.MS_JSON)
                    {
                        clause.Add($"{bname} LIKE '{Escape(rawValue)}'");
                        continue;
                    }

                    if (column.Type == DataType.MS_BIT)
                    {
                        clause.Add($"{bname} = b'{rawValue}'");
                        continue;
                    }

                    if (isHex)
                    {
                        clause.Add($"{bname} = X'{rawValue}'");
                        continue;
                    }

                    if (column.IsNumeric())
                    {
                        clause.Add($"{bname} = {rawValue}");
                        continue;
                    }

                    clause.Add($"{bname} = '{Escape(rawValue)}'");
                    continue;
                }

                clause.Add(bname + " IS NULL");
            }

            var ms = "(" + string.Join(" AND ", clause) + ")";
            if (identity.Item2)
            {
                mss.Add(ms);
            }
            else
            {
                queries.Add("DELETE FROM " + backtickName + " WHERE " + ms + " LIMIT 1;");
            }
        }

        if (mss.Count > 0)
        {
            queries.Add("DELETE FROM " + backtickName + " WHERE " + string.Join(" OR ", mss) + ";");
        }

        return queries;
    }

    /// <summary>
    /// Uses the row's changed columns as the column list.
    /// </summary>
    public List<string> InsertRowQuery(SQLItem item, RowInterface row)
    {
        var cols = row.ColumnChanges(item);
        return InsertRowQuery(item, row, cols);
    }

    /// <summary>
    /// Turns each column's latest value into a SQL literal, then hands the single row to
    /// InsertRowsQuery as a plain INSERT, so a duplicate key fails. Checks run in order: constant
    /// as it is, null as NULL, empty text in bool or numeric columns as NULL, geometry, bit, hex,
    /// numeric literal bare, otherwise escaped and quoted. For example, '' gives NULL in an INT
    /// column but '' in a VARCHAR column.
    /// </summary>
    public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> cols)
    {
        var values = new List<string>();
        foreach (var column in cols)
        {
            var constant = row.Constant(column.Index);
            if (constant != null)
            {
                values.Add(constant);
                continue;
            }

            var raw = row.LastRaw(column.Index);
            var isHex = row.LastIsHex(column.Index);
            if (raw is null)
            {
                values.Add("NULL");
                continue;
            }

            if ((column.IsBool() || column.IsNumeric()) && raw == "")
            {
                values.Add("NULL");
                continue;
            }

            if (column.Type == DataType.MS_GEOMETRY)
            {
                values.Add(GeometryData.GetGeometryUpdate(raw, StringExtension.IsOlderThan8(Version)));
                continue;
            }

            if (column.Type == DataType.MS_BIT)
            {
                values.Add("b'" + raw + "'");
                continue;
            }

            if (isHex)
            {
                values.Add("X'" + raw + "'");
                continue;
            }

            if (column.IsNumeric() && IsNumericLiteral(raw))
            {
                values.Add(raw);
                continue;
            }

            var escape = Escape(raw);
            values.Add("'" + escape + "'");
        }

        return InsertRowsQuery(item, [values], cols, SQLOnDuplicate.ERROR);
    }

    /// <summary>
    /// Builds multi-row INSERT or REPLACE statements, split so that the UTF-8 bytes of the value
    /// tuples in one statement stay within 256000; the statement prefix is not counted. The table
    /// is named without its schema, so the statements run against the current database.
    /// </summary>
    public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns,
        SQLOnDuplicate onDuplicate)
    {
        var columnsString = columns.Select(e => AddBacktickQuote(e.Name)).ToList();
        var preQuery = "";
        var insert = "";
        switch (onDuplicate)
        {
            case SQLOnDuplicate.ERROR:
                insert = "INSERT";
                break;
            case SQLOnDuplicate.REPLACE:
                insert = "REPLACE";
                break;
            case SQLOnDuplicate.UPDATE:
                // UPDATE mode adds ON DUPLICATE KEY UPDATE after the VALUES list and assigns every
                // column from its incoming value, as in `a` = VALUES(`a`). REPLACE only swaps the
                // verb.
                preQuery = " ON DUPLICATE KEY UPDATE " +
                           string.Join(",", columnsString.Select(field => field + " = VALUES(" + field + ")"));
                insert = "INSERT";
                break;
        }

        var lines = values.Select(e => "(" + string.Join(", ", e) + ")");
        var queryLength = 0;
        var result = new List<string>();
        var groups = new List<string>();
        foreach (var line in lines)
        {
            var lineLength = System.Text.Encoding.UTF8.GetByteCount(line);
            // A new statement starts only when the next tuple would pass the limit and the current
            // group is not empty. With tuples of 100000 bytes, the first two fit (200000) and the
            // third would reach 300000, so two go out and the third starts the next group. A
            // single tuple larger than the limit still gets a statement of its own.
            if (queryLength + lineLength > 256000 && groups.Count > 0)
            {
                result.Add(insert + " INTO " +
                           AddBacktickQuote(item.Name) +
                           " (" + string.Join(", ", columnsString) + ") VALUES\n" +
                           string.Join(",\n", groups) + preQuery + ";");
                groups.Clear();
                queryLength = 0;
            }

            groups.Add(line);
            queryLength += lineLength;
        }

        if (groups.Count > 0)
        {
            result.Add(insert + " INTO " +
                       AddBacktickQuote(item.Name) +
                       " (" + string.Join(", ", columnsString) + ") VALUES\n" +
                       string.Join(",\n", groups) + preQuery + ";");
        }

        return result;
    }

    public List<string> TruncateItemQuery(SQLItem item)
    {
        // Tips https://stackoverflow.com/questions/5452760/how-to-truncate-a-foreign-key-constrained-table
        var q = "TRUNCATE TABLE " + AddBacktickQuote(item.Schema) + "." + AddBacktickQuote(item.LastName) + ";";
        // With WillCascade, the truncate runs between turning FOREIGN_KEY_CHECKS off and on again.
        // That setting is per session, so the three statements must run in order on the same
        // connection.
        if (item.WillCascade)
        {
            return new List<string>
            {
                "SET FOREIGN_KEY_CHECKS = 0;",
                q,
                "SET FOREIGN_KEY_CHECKS = 1;"
            };
        }

        return new List<string> { q };
    }

    /// <summary>
    /// Views and functions take their creation text from EditedCreationStatement, and a function
    /// without one yields no statement. Tables are built from WillInsertColumns and EditedPrimary.
    /// </summary>
    public List<string> InsertItemQuery(SQLItem item)
    {
        if (item.Type == "view")
        {
            // The view statement has no trailing semicolon and is named by schema plus LastName.
            return [
                "CREATE VIEW " +
                EditedNameForQuery(item) +
                " AS " +
                item.EditedCreationStatement
            ];
        }

        if (item.Type == "function")
        {
            if (item.EditedCreationStatement != null)
            {
                return [item.EditedCreationStatement];
            }

            return [];
        }

        var columns = item.WillInsertColumns;
        var primaries = item.EditedPrimary ?? [];
        var query = "CREATE TABLE " + EditedNameForQuery(item) + " (";

        foreach (var row in columns)
        {
            // A column row without a name or a type is skipped entirely.
            if (row.LastRaw("column_name") is not { } name) continue;
            if (row.LastRaw("data_type") is not { } type) continue;
            query += name.Backtick() + " " + type;
            if (row.LastRaw("is_nullable") == "NO")
            {
                query += " NOT NULL";
            }

            // A constant default of DEFAULT adds nothing, AUTO_INCREMENT in any case becomes the
            // column attribute, and any other constant, such as CURRENT_TIMESTAMP, is written raw.
            // A plain default is escaped and quoted, so abc gives DEFAULT 'abc'.
            if (row.Constant("column_default") is { } constDefault)
            {
                if (constDefault != "DEFAULT")
                {
                    if (constDefault.ToUpper() == "AUTO_INCREMENT")
                        query += " AUTO_INCREMENT";
                    else
                        query += " DEFAULT " + constDefault;
                }
            }
            else if (row.LastRaw("column_default") is { } rawDefault)
            {
                query += " DEFAULT '" + Escape(rawDefault) + "'";
            }

            query += SQLCheck.ColumnClause(row);
            query += ",";
        }

        // Every column ends with a comma, so the last one is cut. Columns a INT and b TEXT with
        // key a end as (`a` INT,`b` TEXT, PRIMARY KEY (`a`)); once the key and closing are added.
        if (query.EndsWith(","))
        {
            query = query.Substring(0, query.Length - 1);
        }

        if (primaries.Count > 0)
        {
            query += ", PRIMARY KEY (" +
                     string.Join(", ", primaries.Select(p => p.Backtick())) + ")";
        }

        query += ");";
        return [query];
    }

    /// <summary>
    /// With ifExist, the statement names only the item, without its schema; otherwise it names
    /// schema.name. CASCADE is added only for tables that cascade without ignoring foreign keys.
    /// Ignoring foreign keys wraps the schema-qualified drop between FOREIGN_KEY_CHECKS off and on,
    /// and the ifExist path returns before that wrapping.
    /// </summary>
    public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
    {
        if (ifExist)
        {
            var deleteQuery = "DROP " +
                              item.GetTypeString() +
                              " IF EXISTS " +
                              AddBacktickQuote(item.Name);
            if (item.WillCascade && !item.WillIgnoreForeignKey && item.Type == "table")
            {
                deleteQuery += " CASCADE";
            }

            deleteQuery += ";";
            return [deleteQuery];
        }

        var query = "DROP " + item.GetTypeString() + " " +
                    AddBacktickQuote(item.Schema) + "." +
                    AddBacktickQuote(item.Name);
        if (item.WillCascade && !item.WillIgnoreForeignKey && item.Type == "table")
        {
            query += " CASCADE";
        }

        query += ";";
        if (item.WillIgnoreForeignKey && item.Type == "table")
        {
            return new List<string>
            {
                "SET FOREIGN_KEY_CHECKS=0;",
                query,
                "SET FOREIGN_KEY_CHECKS=1;",
            };
        }

        return [query];
    }

    /// <summary>
    /// Only a non-null EditedName produces a statement; the target is written unqualified, while
    /// the source carries its schema.
    /// </summary>
    public List<string> RenameItemQuery(SQLItem item)
    {
        if (item.EditedName is not null)
        {
            var query = "RENAME TABLE " + AddBacktickQuote(item.Schema) + "." +
                        AddBacktickQuote(item.Name) +
                        " TO " + AddBacktickQuote(item.EditedName) + ";";
            return [query];
        }

        return new List<string>();
    }

    /// <summary>
    /// Returns ALTER TABLE pieces without the ALTER prefix: DROP PRIMARY KEY when a key exists,
    /// then ADD PRIMARY KEY when the edited key is non-empty. Clearing the key therefore yields
    /// only the drop.
    /// </summary>
    private List<string> UpdatePrimaryItemQuery(SQLItem item)
    {
        var result = new List<string>();
        if (item.Primary.Count > 0)
        {
            var drop = "DROP PRIMARY KEY";
            result.Add(drop);
        }

        if (item.EditedPrimary != null && item.EditedPrimary.Count > 0)
        {
            var primaryBacktick = AddBacktickQuoteColumns(item.EditedPrimary);
            var add = "ADD PRIMARY KEY (" + string.Join(",", new[] { primaryBacktick }) + ")";
            result.Add(add);
        }

        return result;
    }

    /// <summary>
    /// Gathers every change into one ALTER TABLE with comma-separated pieces, so the changes go to
    /// the server as a single statement; with no changes nothing is returned. Order: column drops,
    /// position changes and definition changes, then added columns, primary key, index drops and
    /// rebuilds, and new indexes.
    /// </summary>
    public List<string> AlterItemQuery(SQLItem item)
    {
        var queries = new List<string>();
        // 1. Alter Columns
        var queryPieces = new List<string>();
        foreach (var row in item.WillUpdateColumns)
        {
            // A deleted column skips every other check. A column whose ordinal_position changed
            // goes only through the position path, which also restates its full definition through
            // AlterColumnQuery.
            if (row.WillDelete)
            {
                var query = AlterColumnDropColumnQuery(item, row);
                queryPieces.Add(query);
                continue;
            }

            if (row.IsModified("ordinal_position"))
            {
                var query = AlterColumnSetOrdinalPositionQuery(item, row);

                if (!string.IsNullOrEmpty(query))
                {
                    queryPieces.Add(query);
                }

                continue;
            }

            var result = AlterColumnQuery(item, row);
            if (!string.IsNullOrEmpty(result))
            {
                queryPieces.Add(result);
            }
        }

        foreach (var column in item.WillInsertColumns)
        {
            var q = AlterColumnInsertColumnQuery(item, column);
            if (!string.IsNullOrEmpty(q))
            {
                queryPieces.Add(q);
            }
        }

        // SequenceEqual is order-sensitive, so reordering [a, b] to [b, a] rebuilds the key.
        if (item.EditedPrimary != null && !item.EditedPrimary.SequenceEqual(item.Primary))
        {
            var queryResults = UpdatePrimaryItemQuery(item);
            queryPieces.AddRange(queryResults);
        }

        // 2. Alter Index
        var skippedKeys = new List<string> { "comment" };
        // Edits that touch only an index's comment are ignored; any other change drops and re-adds
        // the index inside the same ALTER.
        foreach (var row in item.WillUpdateIndices)
        {
            if (row.WillDelete)
            {
                var deletedQuery = DropIndexQuery(item, row);
                if (!String.IsNullOrEmpty(deletedQuery))
                {
                    queryPieces.Add(deletedQuery);
                }

                continue;
            }

            if (row.IsModifiedExcept(skippedKeys))
            {
                var queryResults = UpdateIndexQuery(item, row);
                queryPieces.AddRange(queryResults);
            }
        }

        foreach (var row in item.WillInsertIndices)
        {
            var query = InsertIndexQuery(item, row);
            if (!string.IsNullOrEmpty(query))
            {
                queryPieces.Add(query);
            }
        }

        if (queryPieces.Count > 0)
        {
            var query = "ALTER TABLE " + NameForQuery(item) + "\n" +
                        string.Join(",\n", queryPieces) + ";";
            queries.Add(query);
        }

        return queries;
    }

    /// <summary>
    /// Builds an ADD COLUMN piece; a missing name becomes an empty identifier and a missing type
    /// becomes 'unknown'. A constant default other than DEFAULT is written raw. A text default is
    /// written raw for bit columns, and for time, date, timestamp and datetime values that do not
    /// start with a digit; otherwise it is quoted. So CURRENT_TIMESTAMP on a datetime stays raw,
    /// while 12:00 on a time column, and any default on varchar(20), are quoted.
    /// </summary>
    private string AlterColumnInsertColumnQuery(SQLItem item, RowInterface row)
    {
        var name = row.EditedRaw("column_name") ?? "";
        var type = row.EditedRaw("data_type") ?? "unknown";
        var org_comment = row.LastRaw("comment");
        var query = "ADD COLUMN " + AddBacktickQuote(name) + " " + type;
        // Types containing text or char, such as varchar(20) or mediumtext, get CHARACTER SET and
        // COLLATE from GetEncoding.
        if (type.ToLower().Contains("text") || type.ToLower().Contains("char"))
        {
            query += GetEncoding(row);
        }

        var def = row.EditedRaw("column_default");
        // An expression default (a constant) is written as it is, as in InsertItemQuery.
        if (row.Constant("column_default") is { } constDefault && constDefault != "DEFAULT")
            query += " DEFAULT " + constDefault;
        else if (def != null && !string.IsNullOrEmpty(def))
        {
            var t = type.ToLower().Split('(')[0];
            var mysqlNumberTypes = new List<string> { "time", "date", "timestamp", "datetime", "bit" };
            if (t == "bit" || (mysqlNumberTypes.Contains(t) && !char.IsNumber(def.Trim().FirstOrDefault())))
            {
                query += " DEFAULT " + def;
            }
            else
            {
                query += " DEFAULT " + AddSingleQuote(def);
            }
        }

        var @null = row.EditedRaw("is_nullable");
        if (@null is not null && @null.ToUpper() == "NO")
        {
            query += " NOT NULL";
        }

        // A COMMENT clause is always added, taken from the latest comment value.
        query += " COMMENT " + AddSingleQuote(org_comment);

        // A null position adds nothing, an empty one gives FIRST, and a column name gives AFTER
        // that column.
        var positionAfterColumn = item.ResolveInsertedStructurePositionAfterColumn(row);
        if (positionAfterColumn != null)
        {
            if (positionAfterColumn.Length == 0)
            {
                query += " FIRST";
            }
            else
            {
                query += " AFTER " + AddBacktickQuote(positionAfterColumn);
            }

        }

        return query;
    }

    private string AlterColumnDropColumnQuery(SQLItem item, RowInterface row)
    {
        // https://mariadb.com/docs/server/reference/sql-statements/data-definition/alter/alter-table/drop-column
        var colName = row.Raw("column_name") ?? "";
        // Drops by the stored column name from Raw, the same name AlterColumnQuery treats as the
        // existing one, so a column that was renamed and then deleted is found under its old name.
        var query = "DROP COLUMN " +
                    AddBacktickQuote(colName);
        return query;
    }

    /// <summary>
    /// Returns a fragment with a leading space in which either part is optional, such as '
    /// CHARACTER SET utf8mb4 COLLATE utf8mb4_bin', or an empty string when both are missing.
    /// </summary>
    private string GetEncoding(RowInterface row)
    {
        var query = "";
        var charset = row.LastRaw("character_set");
        if (charset != null && !string.IsNullOrEmpty(charset))
        {
            query += " CHARACTER SET " + charset;
        }

        var collation = row.LastRaw("collation");
        if (collation != null && !string.IsNullOrEmpty(collation))
        {
            query += " COLLATE " + collation;
        }

        return query;
    }

    /// <summary>
    /// Replaces the view in place, with LastCreationStatement as its body; no trailing semicolon is
    /// added.
    /// </summary>
    public List<string> AlterTableUpdateViewQuery(SQLItem item)
    {
        var queries = new List<string>();
        queries.Add("CREATE OR REPLACE VIEW "
                    + AddBacktickQuote(item.Schema)
                    + "."
                    + AddBacktickQuote(item.Name)
                    + " AS "
                    + item.LastCreationStatement
        );
        return queries;
    }

    // https://mariadb.com/docs/server/reference/sql-functions/user-defined-functions/user-defined-functions-overview
    public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
    {
        // Routines are replaced by dropping and then re-creating them. The upper-cased item type
        // gives DROP FUNCTION or DROP PROCEDURE, and LastCreationStatement must be a full CREATE
        // statement. The two statements are separate, so a failing create leaves the routine
        // dropped.
        var queries = new List<string>();
        queries.Add("DROP " + item.Type.ToUpper() + " IF EXISTS " + AddBacktickQuote(item.Name) + ";");
        queries.Add(item.LastCreationStatement);
        return queries;
    }

    /// <summary>
    /// A DROP INDEX piece for AlterItemQuery's ALTER TABLE, using the stored index name.
    /// </summary>
    private string DropIndexQuery(SQLItem item, RowInterface row)
    {
        var indexName = row.Raw("index_name") ?? "";
        return "DROP INDEX " + AddBacktickQuote(indexName);
    }

    /// <summary>
    /// An index change becomes a drop of the stored index followed by an add built from the row,
    /// both as pieces of the same ALTER TABLE.
    /// </summary>
    private List<string> UpdateIndexQuery(SQLItem item, RowInterface row)
    {
        var queries = new List<string>
        {
            DropIndexQuery(item, row),
            InsertIndexQuery(item, row)
        };
        return queries;
    }

    private string InsertIndexQuery(SQLItem item, RowInterface row)
    {
        return BuildMySQLAddIndexClause(item, row);
    }

    /// <summary>
    /// With HasSchema false, the database doubles as the only schema, matching LoadSchemas and
    /// CreateSchema.
    /// </summary>
    public bool HasSchema => false;
    public bool HasFunction => true;
    public bool HasSequences => false;
    public bool HasIndex => true;
    public bool HasTableColumn => true;
    public bool CanFilterProcessesInDatabase => false;

    // https://dev.mysql.com/doc/refman/8.4/en/charset-charsets.html
    public List<Dictionary<string, string>> SupportedEncodings()
    {
        // Six groups of character sets, each a dictionary from the server's charset name to a
        // display label.
        return
        [
            new Dictionary<string, string>
            {
                { "utf8mb4", "utf8mb4 - UTF8 Full Unicode" },
                { "utf8", "utf8 - UTF8 Unicode BMP" },
                { "utf16", "utf16 - UTF16 Unicode" },
                { "utf16le", "utf16le - UTF16 Unicode little-endian" },
                { "utf32", "utf32 - UTF32 Unicode" }
            },
            new Dictionary<string, string>
            {
                { "ucs2", "ucs2 - UCS_2 Unicode" },
                { "ascii", "ascii - US ASCII" },
                { "latin1", "latin1 - ISO Latin 1" },
                { "macroma", "macroma - Mac Roman" }
            },
            new Dictionary<string, string>
            {
                { "cp1250", "cp1250 - Windows Latin 2" },
                { "latin2", "latin2 - ISO Latin 2" }
            },
            new Dictionary<string, string>
            {
                { "cp1256", "cp1256 - Windows Arabic" },
                { "greek", "greek - ISO Greek" },
                { "hebrew", "hebrew - ISO Hebrew" },
                { "latin5", "latin5 - ISO Turkish" }
            },
            new Dictionary<string, string>
            {
                { "cp1257", "cp1257 - Windows Baltic" },
                { "cp1251", "cp1251 - Windows Cyrillic" },
                { "cp1253", "cp1253 - Greek ANSI (WIN1253)" }
            },
            new Dictionary<string, string>
            {
                { "big5", "big5 - Big5 Traditional Chinese" },
                { "sjis", "sjis - Shift_JIS Japanese" },
                { "ujis", "ujis - EUC_JP Japanese" },
                { "euckr", "euckr - EUC_KR Korean" }
            }
        ];
    }

    /// <summary>
    /// An empty name comes back as it is. On success Encoding follows the new name. On failure, or
    /// with no connection, it returns an empty string and Encoding keeps its old value.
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

    public string CurrentEncoding() => Encoding;

    public bool CanKillQuery => true;

    /// <summary>
    /// With no databases, it selects processes whose db is the empty string; otherwise db must be
    /// one of the quoted names. info &lt;&gt; '' also drops rows whose info is NULL, since that
    /// comparison is not true, so idle connections are left out.
    /// </summary>
    public List<string> ProcessListQuery(List<string> databases)
    {
        if (databases.Count == 0)
        {
            return [
                $"select * from information_schema.processlist where db = '' AND info <> ''"
            ];
        }

        var dbs = databases.Select(o => SingleQuote(o)).ToList();
        var whereIn = "IN(" + string.Join(", ", dbs) + ")";
        return [
            $"select * from information_schema.processlist where db {whereIn} AND info <> ''"
        ];
    }

    /// <summary>
    /// Looks for the column ID first and then id, so either casing in the result works; rows with
    /// neither are skipped. KILL QUERY stops the running statement but leaves its connection open.
    /// </summary>
    public List<string> KillProcessQuery(List<RowInterface> rows)
    {
        var result = new List<string>();
        foreach (var row in rows)
        {
            // To support Planetscale and MySQL
            if (row.Raw("ID") is { } id0)
            {
                var q = "KILL QUERY " + id0 + ";";
                result.Add(q);
            }
            else if (row.Raw("id") is { } id1)
            {
                var q = "KILL QUERY " + id1 + ";";
                result.Add(q);
            }
        }

        return result;
    }

    /// <summary>
    /// CREATE TABLE ... LIKE copies the structure and indexes. The INSERT ... SELECT * that copies
    /// the rows is added only with WillCloneWithData, and it has to run after the create.
    /// </summary>
    public List<string> CloneItemQuery(SQLItem item)
    {
        var results = new List<string>();
        results.Add(
            "CREATE TABLE " +
            AddBacktickQuote(item.Schema) + "." +
            AddBacktickQuote(item.WillCloneWithName) + " LIKE " +
            AddBacktickQuote(item.Schema) + "." +
            AddBacktickQuote(item.Name) + ";"
        );

        if (item.WillCloneWithData)
            results.Add(
                "INSERT INTO " +
                AddBacktickQuote(item.Schema) + "." +
                AddBacktickQuote(item.WillCloneWithName) + " SELECT * FROM " +
                AddBacktickQuote(item.Schema) + "." +
                AddBacktickQuote(item.Name) + ";"
            );
        return results;
    }

    /// <summary>
    /// Foreign keys are not read from information_schema; ApplyTableForeignKey parses them out of
    /// SHOW CREATE TABLE.
    /// </summary>
    public string TableForeignKeyQuery(SQLItem item)
    {
        return "SHOW CREATE TABLE " + AddBacktickQuote(item.Schema) + "." + AddBacktickQuote(item.Name) + ";";
    }

    public void LoadTableForeignKey(SQLItem item)
    {
        if (_connection == null) return;
        var res = _connection.Execute(new QueryParams(TableForeignKeyQuery(item), QueryType.Data, ""));
        ApplyTableForeignKey(item, res);
    }

    /// <summary>
    /// Parses the Create Table column of the first result row; no rows leave item.ForeignKeys
    /// empty. Each CONSTRAINT ... FOREIGN KEY line becomes one SQLForeignKey whose child side is
    /// item's own schema and name.
    /// </summary>
    private void ApplyTableForeignKey(SQLItem item, QueryResultInterface result)
    {
        // Captures the constraint name, an optional parent prefix, the parent table, and the
        // optional ON DELETE and then ON UPDATE actions. The parenthesised column lists are
        // matched but not captured; the split below reads them.
        var pattern =
            "\\s+CONSTRAINT ([^)]*) FOREIGN KEY \\([^)]*\\) REFERENCES ([^)]*\\.)?([^)]*) \\([^)]*\\)( ON DELETE (RESTRICT|CASCADE|SET NULL|NO ACTION))?( ON UPDATE (RESTRICT|CASCADE|SET NULL|SET DEFAULT|NO ACTION))?";
        var keys = new List<SQLForeignKey>();
        if (result.Rows.Count > 0)
        {
            foreach (Match match in Regex.Matches(result.Rows[0].Raw("Create Table") ?? "", pattern))
            {
                // Turns the match into |-separated fields. '  CONSTRAINT `fk` FOREIGN KEY (`a`,
                // `b`) REFERENCES `p` (`id`, `k`) ON DELETE SET NULL' becomes
                // '`fk`|`a`,`b`|`p`|`id`,`k`|ON_DELETE_SETNULL': name, child columns, parent
                // table, parent columns, then actions. SET NULL and SET DEFAULT are joined first,
                // so the final space split does not break them.
                var props = match.Value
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
                // constraint_name|child_columns|parent.child_table|parent_columns|on_update|on_delete
                var onUpdate = "";
                // Fields 4 and 5 may each hold either action, since the server writes ON DELETE
                // before ON UPDATE; the ten-character ON_UPDATE_ or ON_DELETE_ tag is cut off. A
                // missing action becomes NO ACTION, and SETNULL and SETDEFAULT get their space
                // back, so the example above ends with ON DELETE SET NULL and ON UPDATE NO ACTION.
                var onDelete = "";
                if (props.Count() > 4)
                {
                    var part = props[4];
                    if (part.StartsWith("ON_UPDATE_"))
                    {
                        onUpdate = part.Substring(10, part.Length - 10);
                    }

                    if (part.StartsWith("ON_DELETE_"))
                    {
                        onDelete = part.Substring(10, part.Length - 10);
                    }
                }

                if (props.Count() > 5)
                {
                    var part = props[5];
                    if (part.StartsWith("ON_UPDATE_"))
                    {
                        onUpdate = part.Substring(10, part.Length - 10);
                    }

                    if (part.StartsWith("ON_DELETE_"))
                    {
                        onDelete = part.Substring(10, part.Length - 10);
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

                // The match's leading whitespace leaves a newline in front of the constraint name,
                // which is removed here.
                var constraintName = props.Count() > 0 ? props[0].Replace("\n", "") : "";
                var parentTable = props.Count() > 2 ? props[2].RemoveQuoteAndEscape() : "";
                var parentNames = new List<string>();
                // A parent reference that includes a schema is split into schema and table.
                // parentTable then keeps only the table part.
                if (parentTable.Contains("`.`"))
                {
                    // ParentNames keeps the full split, and its first element becomes the parent
                    // schema; without a prefix, the parent schema defaults to item's own schema.
                    parentNames = parentTable.Split(["`.`"], StringSplitOptions.None).ToList();
                    parentTable = parentNames.Last();
                }

                // The column lists split on the commas left by the ', ' replacement, and each name
                // is then unquoted.
                var parentColumns = props.Count() > 3 ? props[3].Split(',').ToList() : [];
                var childColumns = props.Count() > 1 ? props[1].Split(',').ToList() : [];
                var item2 = new SQLForeignKey(
                    constraintName.RemoveQuoteAndEscape(),
                    parentNames.FirstOrDefault() ?? item.Schema,
                    parentTable,
                    parentColumns.Select(col => col.RemoveQuoteAndEscape()).ToList(),
                    item.Schema,
                    item.Name,
                    childColumns.Select(col => col.RemoveQuoteAndEscape()).ToList(),
                    onUpdate,
                    onDelete
                );
                item2.ParentNames = parentNames;
                keys.Add(item2);
            }
        }

        item.ForeignKeys = keys;
    }

    /// <summary>
    /// Builds the full CHANGE clause and then positions it. A null AfterColumn leaves the position
    /// alone and an empty one gives FIRST. A column name is resolved through
    /// ResolveStructurePositionAfterColumn: an empty result there also means FIRST, and a null
    /// result adds nothing.
    /// </summary>
    private string AlterColumnSetOrdinalPositionQuery(SQLItem item, RowInterface row)
    {
        var queryStr = AlterColumnQuery(item, row).Trim([';']);
        if (row.AfterColumn is null) return queryStr;
        if (string.IsNullOrEmpty(row.AfterColumn))
        {
            queryStr += " FIRST";
        }
        else
        {
            var positionAfterColumn = item.ResolveStructurePositionAfterColumn(row.AfterColumn);
            if (positionAfterColumn != null)
            {
                if (positionAfterColumn.Length > 0)
                {
                    queryStr += " AFTER " + AddBacktickQuote(positionAfterColumn);
                }
                else
                {
                    queryStr += " FIRST";
                }
            }
        }

        return queryStr;
    }

    // https://dev.mysql.com/doc/refman/8.4/en/alter-table.html
    private string AlterColumnQuery(SQLItem item, RowInterface row)
    {
        // Builds a CHANGE clause that restates the whole column: stored name, new name, type,
        // charset for text and char types, null and default from GetDefaultOp, extra, and comment.
        // Renaming a to b on a nullable INT with no default gives CHANGE `a` `b` INT NULL COMMENT
        // ''. If the stored name, new name or type is missing, the result is an empty string,
        // which callers skip.
        var org_comment = row.LastRaw("comment") ?? "";
        if (row.Raw("column_name") is not { } org_name) return "";
        if (row.LastRaw("column_name") is not { } name) return "";
        if (row.LastRaw("data_type") is not { } type) return "";

        var query = "CHANGE " + AddBacktickQuote(org_name) + " ";
        var op = GetDefaultOp(row);
        string en;
        if (type.ToLower().Contains("text") || type.ToLower().Contains("char"))
        {
            en = GetEncoding(row);
        }
        else
        {
            en = "";
        }

        // extra, such as auto_increment or an on update clause, is appended after the default;
        // 'none' and 'default_generated', in any case, are left out.
        var extra = row.LastRaw("extra");
        if (extra is not null && !string.IsNullOrEmpty(extra) && extra.ToLower() != "none" &&
            extra.ToLower() != "default_generated")
        {
            query += AddBacktickQuote(name) + " " + type + en + " " + op + extra + " COMMENT " +
                     AddSingleQuote(org_comment);
        }
        else
        {
            query += AddBacktickQuote(name) + " " + type + en + " " + op + "COMMENT " + AddSingleQuote(org_comment);
        }

        return query;
    }

    /// <summary>
    /// Returns the nullability and default part of a column definition, always ending with a space
    /// so the caller can append directly. Nullability is NOT NULL only when is_nullable is NO;
    /// anything else, including a missing value, gives NULL.
    /// </summary>
    private string GetDefaultOp(RowInterface row)
    {
        string query;
        var nullOp = "NULL ";
        if (row.LastRaw("is_nullable") is { } nullable)
        {
            if (nullable.ToUpper() == "NO")
                nullOp = "NOT NULL ";
        }

        string? def = null;
        var isSingleQuote = false;
        // A constant default that is DEFAULT or blank counts as no default; any other constant is
        // used raw.
        if (row.Constant("column_default") is { } constDef)
        {
            if (constDef.ToUpper() != "DEFAULT" && !string.IsNullOrWhiteSpace(constDef))
            {
                def = constDef;
            }
        }
        else if (row.LastRaw("column_default") is { } colDef)
        {
            // A raw default is quoted, except for bit columns and for date and time types whose
            // value does not start with a digit: now() on a timestamp stays raw, while a value
            // starting with a digit is quoted.
            def = colDef;
            isSingleQuote = true;
            if (row.LastRaw("data_type") is { } dataType)
            {
                if (dataType.ToLower().Split('(').FirstOrDefault() is { } lower)
                {
                    if (lower == "bit")
                    {
                        isSingleQuote = false;
                    }
                    else
                    {
                        var typeString = new List<string> { "date", "datetime", "time", "timestamp" };
                        if (typeString.Contains(lower) &&
                            !char.IsNumber(colDef.Trim().FirstOrDefault()))
                        {
                            isSingleQuote = false;
                        }
                        else
                        {
                            isSingleQuote = true;
                        }
                    }
                }
            }
            // A default loaded from information_schema is already SQL (NULL, 'text', current_timestamp()).
            if (!row.IsModified("column_default")) isSingleQuote = false;
        }

        // Outcomes with is_nullable NO: a default of auto_increment gives NOT NULL AUTO_INCREMENT,
        // and a default of exactly NULL gives just NOT NULL, since DEFAULT NULL cannot sit on a
        // NOT NULL column. An edited default abc on a varchar gives NOT NULL DEFAULT 'abc'. No
        // default leaves only the null part.
        if (isSingleQuote)
            def = AddSingleQuote(def);
        if (def != null)
        {
            if (def.ToLower() == "auto_increment")
            {
                query = nullOp + "AUTO_INCREMENT ";
            }
            else if (def == "NULL" && nullOp == "NOT NULL ")
            {
                query = nullOp;
            }
            else
            {
                query = nullOp + "DEFAULT " + def + " ";
            }
        }
        else
        {
            query = nullOp;
        }

        return query;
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

    // https://mariadb.com/docs/server/clients-and-utilities/backup-restore-and-import-clients/mariadb-dump
    public Dictionary<string, string> VersionsSupported()
    {
        return new Dictionary<string, string>
        {
            { "MySQL 8.0", "ms_8.0" },
            { "MySQL 5.7", "ms_5.7" }
        };
    }

    // https://mariadb.com/docs/server/clients-and-utilities/backup-restore-and-import-clients/mariadb-dump
    public List<string> DumpDatabaseOptions()
    {
        // The full set of options offered for dumps; DumpDatabaseDefaultOptions below is a subset
        // of it.
        return
        [
            "--enable-cleartext-plugin",
            "--lock-tables=false",
            "--default-character-set=utf8mb4",
            "--add-drop-database",
            "--add-drop-table",
            "--no-data",
            "--single-transaction",
            "--compress",
            "--routines",
            "--column-statistics=0", // To fix error, mysqldump: Error: 'Access denied; you need (at least one of) the PROCESS privilege(s) for this operation' when trying to dump tables
            "--no-tablespaces" // To fix error 1231
        ];
    }

    public List<string> DumpDatabaseDefaultOptions()
    {
        return [
            "--compress",
            "--routines",
            "--lock-tables=false"
        ];
    }
    
    public List<string> RestoreDatabaseOptions()
    {
        return [
            "--enable-cleartext-plugin",
            "--compress",
            "--force"
        ];
    }

    public List<string> RestoreDatabaseDefaultOptions()
    {
        return [
        ];
    }

    public bool SupportBackupAndRestore => true;
    public bool AllowAlterColumnPosition => true;

    /// <summary>
    /// Drops the key by its constraint name, so ConstraintName has to be the name stored on the
    /// server.
    /// </summary>
    public List<string> AlterTableDeleteContraint(SQLForeignKey key)
    {
        var queryResults = new List<string>();

        queryResults.Add("ALTER TABLE "
                         + AddBacktickQuote(key.ChildSchema) + "."
                         + AddBacktickQuote(key.ChildName)
                         + " DROP FOREIGN KEY " + AddBacktickQuote(key.ConstraintName) + ";");

        return queryResults;
    }

    /// <summary>
    /// Adds the key without a constraint name, so the server generates one, and leaves out actions
    /// that are empty or NO ACTION. Child c.t(a) to parent c.p(id) with OnDelete CASCADE gives
    /// ALTER TABLE c.t ADD FOREIGN KEY (a) REFERENCES c.p (id) ON DELETE CASCADE; with the names
    /// backticked.
    /// </summary>
    public List<string> AlterTableInsertConstraint(SQLForeignKey key)
    {
        var childColumns = string.Join(",", key.ChildColumns.Select(column => AddBacktickQuote(column)));
        var parentColumns = string.Join(",", key.ParentColumns.Select(column => AddBacktickQuote(column)));
        var query = "ALTER TABLE "
                    + AddBacktickQuote(key.ChildSchema) + "."
                    + AddBacktickQuote(key.ChildName)
                    + " ADD FOREIGN KEY ("
                    + childColumns + ") REFERENCES "
                    + AddBacktickQuote(key.ParentSchema) + "."
                    + AddBacktickQuote(key.ParentName) + " ("
                    + parentColumns
                    + ")";
        if (!string.IsNullOrEmpty(key.OnUpdate) && key.OnUpdate != "NO ACTION")
        {
            query += " ON UPDATE " + key.OnUpdate;
        }

        if (!string.IsNullOrEmpty(key.OnDelete) && key.OnDelete != "NO ACTION")
        {
            query += " ON DELETE " + key.OnDelete;
        }

        return
        [
            query + ";"
        ];
    }

    public bool SupportSQLExportOptions => true;
    public bool SupportLimitQueryRowsReturned => true;
    public bool HasLazyLoadItems => false;

    public List<string> AllTableStatistics(string database, string schema)
    {
        // total_size is computed as data_length plus index_length, both of which
        // information_schema reports in bytes.
        return [
            $"SELECT table_name AS`name`,table_comment AS `comment`,data_length AS `data_size`,index_length AS `index_size`,(data_length+index_length) AS `total_size`" +
            $"FROM information_schema.TABLES " +
            "WHERE table_schema=" + SingleQuote(database) + ";"
        ];
    }

    public List<string> TableStatistic(string database, SQLItem item)
    {
        var queries = new List<string>();
        queries.Add(
            "SELECT table_name AS`name`,table_comment AS `comment`,data_length AS `data_size`,index_length AS `index_size`,(data_length+index_length) AS `total_size`" +
            "FROM information_schema.TABLES WHERE table_schema=" + SingleQuote(database) +
            " AND table_name=" + SingleQuote(item.Name) + ";"
        );
        return queries;
    }

    public List<string> TableOverview(string database, string schema)
    {
        // Each table's charset comes from joining its collation to
        // COLLATION_CHARACTER_SET_APPLICABILITY. Tables without a collation, such as views, drop
        // out of the join.
        return new()
        {
            "SELECT CCSA.character_set_name as charset,T.table_collation as collation,T.engine as engine,T.table_name AS name,T.table_rows AS estimated_row" +
            " FROM information_schema.TABLES T,information_schema.COLLATION_CHARACTER_SET_APPLICABILITY CCSA" +
            " WHERE CCSA.collation_name=T.table_collation AND T.TABLE_SCHEMA=" + SingleQuote(schema) + ";"
        };
    }

    public List<string> AlterTableCommentOnTableQuery(SQLItem item)
    {
        // A null edited comment clears the comment by setting it to ''.
        var comment = item.EditedComment ?? "";
        var query =
            "ALTER TABLE " +
            item.Schema.Backtick() + "." +
            item.Name.Backtick() +
            " COMMENT = " +
            SingleQuote(comment) + ";";
        return new List<string>
        {
            query
        };
    }

    public bool AllowCommentOnTable => true;

    /// <summary>
    /// Runs the metadata queries one after another on the live connection. LoadPrimary has to come
    /// before LoadUniqueIndexColumns, which skips tables that have a primary key. MetaLoaded is set
    /// even when some queries fail.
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
    /// Returns the same metadata queries as LoadItemMetaData, each paired with the callback that
    /// applies its result, or null when the item type has no structure query. The unique-index
    /// callback reads item.Primary, so it relies on the primary callback, which also resets the
    /// cache, running before it; the list keeps that order.
    /// </summary>
    public List<ItemMetaDataStatement>? ItemMetaDataStatements(SQLItem item)
    {
        var structureQuery = TableStructureQuery(item);
        if (structureQuery == "")
            return null;
        var result = new List<ItemMetaDataStatement>
        {
            new(TablePrimaryQuery(item), result =>
            {
                ApplyPrimary(item, result);
                item.CachedUniqueIndexColumns = [];
            })
        };
        if (item.Type == "table")
        {
            result.Add(new ItemMetaDataStatement(TableUniqueIndexColumnsQuery(item), result =>
            {
                if (item.Primary is null || item.Primary.Count <= 0)
                {
                    ApplyUniqueIndexColumns(item, result);
                }
            }));
        }

        result.Add(new ItemMetaDataStatement(TableForeignKeyQuery(item), result => { ApplyTableForeignKey(item, result); }));
        result.Add(new ItemMetaDataStatement(TableEnumQuery(item), result => { ApplyEnum(item, result); }));
        result.Add(new ItemMetaDataStatement(structureQuery, result => { ApplyVirtualColumns(item, result); }));
        return result;
    }

    private void LoadEnum(SQLItem item)
    {
        if (_connection == null) return;
        var res = _connection.Execute(new QueryParams(TableEnumQuery(item), QueryType.Data, ""));
        ApplyEnum(item, res);
    }

    private string TableEnumQuery(SQLItem item)
    {
        return "SELECT table_name as table_name,column_name as column_name,column_type as column_type " +
               "FROM information_schema.columns " +
               $"WHERE table_schema={SingleQuote(item.Schema)} AND table_name={SingleQuote(item.Name)} AND data_type='enum';";
    }

    /// <summary>
    /// Rebuilds item.DefinedTypes from scratch, with one DatabaseType per enum column holding its
    /// allowed values. 'enum(' is five characters and the closing parenthesis one, matching the
    /// counts given to DropFirst and DropLast. The rest, such as 'a','b', is wrapped in brackets
    /// and read by ToListOfString, and a missing type defaults to enum().
    /// </summary>
    private void ApplyEnum(SQLItem item, QueryResultInterface enumRes)
    {
        item.DefinedTypes.Clear();
        foreach (var r in enumRes.Rows)
        {
            var tableName = r.Raw("table_name") ?? "";
            var columnName = r.Raw("column_name") ?? "";
            var columnType = r.Raw("column_type") ?? "enum()";
            var items = "[" + DropLast(DropFirst(columnType, 5), 1) + "]";
            var itemValues = items.ToListOfString();
            var dataType = new DatabaseType(item.Schema, columnName, tableName);
            dataType.Define.AddRange(itemValues);
            item.DefinedTypes.Add(dataType);
        }
    }

    /// <summary>
    /// Uses AvailableConnection, so nothing is loaded while the connection is busy, and
    /// CachedStructure then keeps its old value.
    /// </summary>
    private void LoadVirtualColumns(SQLItem item)
    {
        var conn = AvailableConnection();
        if (conn != null)
        {
            var result =
                conn.Execute(new QueryParams(TableStructureQuery(item), QueryType.Data, ""));
            ApplyVirtualColumns(item, result);
        }
    }

    /// <summary>
    /// Caches every structure row, then keeps the names of the columns whose extra, upper-cased, is
    /// exactly VIRTUAL GENERATED or STORED GENERATED.
    /// </summary>
    private void ApplyVirtualColumns(SQLItem item, QueryResultInterface res)
    {
        item.CachedStructure = res.Rows;
        List<string> virtualColumns = ["VIRTUAL GENERATED", "STORED GENERATED"];
        item.CachedVirtualColumns = item.CachedStructure.FindAll(
            column => virtualColumns.Contains((column.Raw("extra") ?? "").ToUpper()))
            .Select(column => column.Raw("column_name") ?? "").ToList();
    }

    /// <summary>
    /// The stored name, for statements on the item as it exists; EditedNameForQuery below uses
    /// LastName for a new or renamed item.
    /// </summary>
    private string NameForQuery(SQLItem item)
    {
        return item.Schema.Backtick() + "." + item.Name.Backtick();
    }

    private string EditedNameForQuery(SQLItem item)
    {
        return item.Schema.Backtick() + "." + item.LastName.Backtick();
    }

    public bool HasTrigger => true;

    /// <summary>
    /// The aliases name, event, timing and statement are the keys that AlterTableInsertTrigger and
    /// AlterTableUpdateTrigger read from rows.
    /// </summary>
    public List<string> TableTriggerQuery(SQLItem item)
    {
        return new List<string>
        {
            "SELECT trigger_name as name,event_manipulation as event,action_timing as timing,action_statement as statement,created as created" +
            " FROM information_schema.triggers WHERE event_object_schema=" + SingleQuote(item.Schema) +
            " AND event_object_table=" + SingleQuote(item.Name)
        };
    }

    /// <summary>
    /// All four of name, statement, timing and event must be present, or no statement is built.
    /// Name t1, timing BEFORE, event INSERT and statement SET NEW.a = 1 give CREATE TRIGGER `t1`
    /// BEFORE INSERT ON schema.name FOR EACH ROW SET NEW.a = 1;.
    /// </summary>
    public List<string> AlterTableInsertTrigger(SQLItem item, RowInterface row)
    {
        var queryResults = new List<string>();
        if (row.LastRaw("name") is { } triggerName)
        {
            if (row.LastRaw("statement") is { } statement)
            {
                if (row.LastRaw("timing") is { } timing)
                {
                    // https://mariadb.com/kb/en/create-trigger/
                    if (row.LastRaw("event") is { } events)
                    {
                        queryResults.Add("CREATE TRIGGER "
                                         + triggerName.Backtick() + " " + timing + " " + events
                                         + " ON " + NameForQuery(item) + " FOR EACH ROW " + statement + ";");
                    }
                }
            }
        }

        return queryResults;
    }

    public List<string> AlterTableUpdateTrigger(SQLItem item, RowInterface row)
    {
        var queryResults = new List<string>();
        if (row.Raw("name") is { } org_name)
        {
            if (row.LastRaw("name") is { } triggerName)
            {
                if (row.LastRaw("statement") is { } statement)
                {
                    if (row.LastRaw("timing") is { } timing)
                    {
                        // https://mariadb.com/kb/en/drop-trigger/
                        if (row.LastRaw("event") is { } events)
                        {
                            // Triggers cannot be altered in place, so a trigger is dropped by its
                            // stored name and re-created from the edited values; a deleted trigger
                            // stops after the drop. All four values must still be present even for
                            // a delete, otherwise nothing is produced.
                            var query = "DROP TRIGGER " + item.Schema.Backtick() + "." + org_name.Backtick() + ";";
                            queryResults.Add(query);
                            if (!row.WillDelete)
                            {
                                // https://mariadb.com/kb/en/create-trigger/
                                var insertQuery = "CREATE TRIGGER "
                                                  + triggerName.Backtick() + " " + timing + " " + events
                                                  + " ON " + NameForQuery(item) + " FOR EACH ROW " + statement + ";";
                                queryResults.Add(insertQuery);
                            }
                        }
                    }
                }
            }
        }

        return queryResults;
    }

    public bool HasCrossDatabaseForeignKey => true;
}
