/*
 * Implements the Cassandra side of DatabaseInterface. Connect opens one native session through the
 * Cassandra C driver bindings and wraps it in a single ConnectionInterface, and the browsing,
 * schema and editing members build CQL text and run it through that connection. Connect must
 * succeed first, because it stores _connection and loads Version. Several query builders read
 * Version through isOldVersion to choose between the system.schema_* and system_schema.* tables.
 * Row edits go through UpdateRowQuery, InsertRowQuery and DeleteRowQuery, which format each value
 * by column type; set, list and tuple text goes through ArrayTransform and its description
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using MelsaVel.Source.Drivers.RedisDB;
using MelsaVel.Source.Drivers.SQL.Base;
using MelsaVel.Source.Drivers.SQL.Core;
using MelsaVel.Source.Drivers.SQL.Interfaces;
using MelsaVel.Source.Drivers.SQL.Protocols;
using MelsaVel.Source.Models;
using MelsaVel.Source.Utils;

namespace MelsaVel.Source.Drivers.Cassandra;

/// <summary>
/// Holds the native cluster, session and SSL handles plus one wrapped connection; Connect fills
/// them and most other members read _connection or Version.
/// </summary>
internal class CSDatabase : DatabaseInterface
{
    /// <summary>
    /// Message that LastError returns while _connection is still null, as when the port check fails
    /// before any connection object exists.
    /// </summary>
    private string _LocalError = "";

    /// <summary>
    /// Upper bound in milliseconds for WaitForQueryPoolReady, compared against elapsed Stopwatch
    /// time converted to milliseconds; Connect applies it only to SSH connections.
    /// </summary>
    private const int SshQueryPoolReadyTimeoutMs = 15000;

    /// <summary>
    /// Sleep between metrics polls; with the 15000 ms limit this allows roughly 300 polls before
    /// giving up.
    /// </summary>
    private const int QueryPoolReadyPollIntervalMs = 50;

    /// <summary>
    /// The only connection this driver keeps; Connect creates it and AvailableConnection hands it
    /// out while it is not busy.
    /// </summary>
    private ConnectionInterface _connection;

    /// <summary>
    /// Native handle from cass_cluster_new, null until Connect runs.
    /// </summary>
    private IntPtr? Cluster;

    /// <summary>
    /// Native handle from cass_session_new, null until Connect runs; the same pointer is also
    /// stored on the connection wrapper.
    /// </summary>
    private IntPtr? Session;

    /// <summary>
    /// Native handle from cass_ssl_new; it is created on every connect but attached to the cluster
    /// only when TLS is requested.
    /// </summary>
    private IntPtr? Ssl;

    /// <summary>
    /// Display text of the form "Cassandra " plus the server's release_version, set at the end of
    /// Connect; isOldVersion reads its first digit to pick the schema tables.
    /// </summary>
    public string Version { get; set; } = "";



    /// <summary>
    /// Sequential layout so a native pointer-plus-length pair can be read in place; data is
    /// declared as char* here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CassByte
    {
        public unsafe char* data;

        public ulong size;
    }

    /// <summary>
    /// Sequential mirror of a decimal value: a pointer to the varint bytes, their length and a
    /// scale.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CassDecimal
    {
        public unsafe char* varint;

        public ulong varint_size;

        public int scale;
    }

    /// <summary>
    /// Two 64-bit halves matching the native uuid layout; cass_value_get_uuid fills it and
    /// cass_uuid_string takes it by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CassUuid
    {
        public ulong time_and_version;

        public ulong clock_seq_and_node;
    }

    /// <summary>
    /// Fixed buffer of 128 uints plus a length, filled by cass_value_get_inet and passed by value
    /// to cass_inet_string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CassInet
    {
        public unsafe fixed uint address[128];

        public uint address_length;
    }

    /// <summary>
    /// Filled in place by cass_session_get_metrics through a ref parameter, so the field order
    /// (requests, stats, errors) and each nested layout must match the native struct byte for byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CassMetrics
    {
        public CassMetricsRequests Requests;

        public CassMetricsStats Stats;

        public CassMetricsErrors Errors;
    }

    /// <summary>
    /// Timeout counters that sit last in the metrics block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CassMetricsErrors
    {
        public ulong ConnectionTimeouts;

        public ulong PendingRequestTimeouts;

        public ulong RequestTimeouts;
    }

    /// <summary>
    /// Request latency and rate figures; these fields are declared only so that the stats and
    /// errors blocks land at the right offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CassMetricsRequests
    {
        public ulong Min;

        public ulong Max;

        public ulong Mean;

        public ulong StdDev;

        public ulong Median;

        public ulong Percentile75th;

        public ulong Percentile95th;

        public ulong Percentile98th;

        public ulong Percentile99th;

        public ulong Percentile999th;

        public double MeanRate;

        public double OneMinuteRate;

        public double FiveMinuteRate;

        public double FifteenMinuteRate;
    }

    /// <summary>
    /// Connection counters; WaitForQueryPoolReady reads TotalConnections and AvailableConnections
    /// from here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CassMetricsStats
    {
        public ulong TotalConnections;

        public ulong AvailableConnections;

        public ulong ExceededPendingRequestsWaterMark;

        public ulong ExceededWriteBytesWaterMark;
    }

    /// <summary>
    /// Native driver entry points are loaded from an arm64 subfolder with the cdecl convention, and
    /// string parameters use the default DllImport string marshalling.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_cluster_new", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_cluster_new();

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_session_new", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_session_new();

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_ssl_new", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_ssl_new();

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_cluster_set_contact_points", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_cluster_set_contact_points(IntPtr cluster, string host);

    /// <summary>
    /// The return value is declared as a pointer and is not read by Connect.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_cluster_set_protocol_version", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_cluster_set_protocol_version(IntPtr cluster, int ver);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_cluster_set_credentials", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_cluster_set_credentials(IntPtr cluster, string user, string password);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_cluster_set_port", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_cluster_set_port(IntPtr cluster, int port);

    /// <summary>
    /// Returns a future for the connect; Connect stores it on the wrapper and checks
    /// cass_future_error_code on it.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_session_connect", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_session_connect(IntPtr session, IntPtr cluster);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_session_connect_keyspace", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_session_connect_keyspace(IntPtr session, IntPtr cluster, string keyspace);

    /// <summary>
    /// Takes the query as a byte array rather than a string, so callers must supply the encoded
    /// text themselves.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_statement_new", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_statement_new(byte[] query, int mode);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_session_execute", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_session_execute(IntPtr session, IntPtr statement);

    /// <summary>
    /// Copies the session's current metrics into the caller's struct; WaitForQueryPoolReady calls
    /// it once per poll.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_session_get_metrics", CallingConvention = CallingConvention.Cdecl)]
    private static extern void cass_session_get_metrics(IntPtr session, ref CassMetrics output);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_future_get_result", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_future_get_result(IntPtr future);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_result_column_count", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_result_column_count(IntPtr result);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_future_error_code", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_future_error_code(IntPtr result);

    /// <summary>
    /// Returns the message through a pointer and a length, so the caller copies exactly that many
    /// bytes instead of relying on a terminator.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_future_error_message", CallingConvention = CallingConvention.Cdecl)]
    public static extern void cass_future_error_message(IntPtr future, ref IntPtr buffer, ref int length);

    /// <summary>
    /// Column names also come back as a pointer plus a length.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_result_column_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_result_column_name(IntPtr result, int index, ref IntPtr buffer, ref int length);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_result_column_type", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_result_column_type(IntPtr result, int index);

    /// <summary>
    /// Advances a native iterator and returns nonzero while another item is available.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_iterator_next", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_iterator_next(IntPtr result);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_iterator_get_row", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_iterator_get_row(IntPtr result);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_value_get_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_value_get_string(IntPtr interator, ref IntPtr buffer, ref int length);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_iterator_get_user_type_field_name", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_iterator_get_user_type_field_name(IntPtr interator, ref IntPtr buffer, ref int length);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_iterator_from_map", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_iterator_from_map(IntPtr interator);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_iterator_get_user_type_field_value", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_iterator_get_user_type_field_value(IntPtr interator);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_iterator_get_map_key", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_iterator_get_map_key(IntPtr interator);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_iterator_get_map_value", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_iterator_get_map_value(IntPtr interator);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_iterator_from_collection", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_iterator_from_collection(IntPtr interator);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_iterator_from_tuple", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_iterator_from_tuple(IntPtr interator);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_iterator_fields_from_user_type", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_iterator_fields_from_user_type(IntPtr interator);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_iterator_get_value", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_iterator_get_value(IntPtr interator);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_value_type", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_value_type(IntPtr interator);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_value_is_null", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_value_is_null(IntPtr interator);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_value_get_int8", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_value_get_int8(IntPtr interator, ref sbyte num);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_value_get_int16", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_value_get_int16(IntPtr interator, ref short num);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_value_get_int32", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_value_get_int32(IntPtr interator, ref int num);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_value_get_int64", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_value_get_int64(IntPtr interator, ref long num);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_value_get_uint32", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_value_get_uint32(IntPtr interator, ref uint num);

    /// <summary>
    /// Combines a date value and a time value into epoch seconds.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_date_time_to_epoch", CallingConvention = CallingConvention.Cdecl)]
    public static extern long cass_date_time_to_epoch(uint date, long time);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_value_get_double", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_value_get_double(IntPtr interator, ref double num);

    /// <summary>
    /// Hands back a pointer to the varint bytes plus their size and scale through the out
    /// parameters.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_value_get_decimal", CallingConvention = CallingConvention.Cdecl)]
    public unsafe static extern int cass_value_get_decimal(IntPtr interator, char** varint, ref ulong size, ref int scale);

    /// <summary>
    /// Same pointer-plus-size pattern as the decimal getter, for raw bytes.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_value_get_bytes", CallingConvention = CallingConvention.Cdecl)]
    public unsafe static extern int cass_value_get_bytes(IntPtr interator, char** varint, ref ulong size);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_value_get_float", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_value_get_float(IntPtr interator, ref float num);

    /// <summary>
    /// The native boolean arrives as an int.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_value_get_bool", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_value_get_bool(IntPtr interator, ref int num);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_value_get_uuid", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_value_get_uuid(IntPtr interator, ref CassUuid uuid);

    /// <summary>
    /// Writes the textual uuid into a buffer that the caller allocates.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_uuid_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_uuid_string(CassUuid uuid, IntPtr buffer);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_value_get_inet", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_value_get_inet(IntPtr interator, ref CassInet inet);

    /// <summary>
    /// Same caller-buffer pattern as cass_uuid_string, for an inet address.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_inet_string", CallingConvention = CallingConvention.Cdecl)]
    public static extern int cass_inet_string(CassInet innet, IntPtr buffer);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_iterator_from_result", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_iterator_from_result(IntPtr interator);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_row_get_column", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr cass_row_get_column(IntPtr interator, int index);

    /// <summary>
    /// Release functions for the native objects; each handle has to be passed to its matching free
    /// call.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_session_free", CallingConvention = CallingConvention.Cdecl)]
    public static extern void cass_session_free(IntPtr session);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_cluster_free", CallingConvention = CallingConvention.Cdecl)]
    public static extern void cass_cluster_free(IntPtr cluster);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_future_free", CallingConvention = CallingConvention.Cdecl)]
    public static extern void cass_future_free(IntPtr future);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_statement_free", CallingConvention = CallingConvention.Cdecl)]
    public static extern void cass_statement_free(IntPtr statment);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_result_free", CallingConvention = CallingConvention.Cdecl)]
    public static extern void cass_result_free(IntPtr result);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_iterator_free", CallingConvention = CallingConvention.Cdecl)]
    public static extern void cass_iterator_free(IntPtr result);

    /// <summary>
    /// Request timeout for statements run on this cluster; Connect passes a fixed value before
    /// connecting.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_cluster_set_request_timeout", CallingConvention = CallingConvention.Cdecl)]
    public static extern void cass_cluster_set_request_timeout(IntPtr cluster, int timeout);

    /// <summary>
    /// Sets certificate verification on the SSL object; Connect derives the flag value from
    /// TLSMode.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_ssl_set_verify_flags", CallingConvention = CallingConvention.Cdecl)]
    public static extern void cass_ssl_set_verify_flags(IntPtr ssl, int mode);

    /// <summary>
    /// Takes the PEM text itself plus an optional passphrase, not a file path.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_ssl_set_private_key", CallingConvention = CallingConvention.Cdecl)]
    public static extern void cass_ssl_set_private_key(IntPtr ssl, string content, string pass);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_ssl_set_cert", CallingConvention = CallingConvention.Cdecl)]
    public static extern void cass_ssl_set_cert(IntPtr ssl, string content);

    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_ssl_add_trusted_cert", CallingConvention = CallingConvention.Cdecl)]
    public static extern void cass_ssl_add_trusted_cert(IntPtr ssl, string content);

    /// <summary>
    /// Attaches the SSL context to the cluster; without this call the cluster connects without TLS.
    /// </summary>
    [DllImport("arm64\\cassandra.dll", EntryPoint = "cass_cluster_set_ssl", CallingConvention = CallingConvention.Cdecl)]
    public static extern void cass_cluster_set_ssl(IntPtr cluster, IntPtr ssl);

    /// <summary>
    /// OpenSSL big-number functions from libcrypto in the same arm64 folder: BN_bin2bn builds a
    /// number from big-endian bytes and BN_bn2dec returns its decimal text.
    /// </summary>
    [DllImport("arm64\\libcrypto-3-arm64.dll", EntryPoint = "BN_bin2bn", CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe IntPtr BN_bin2bn(char* s, ulong len, IntPtr ret);

    [DllImport("arm64\\libcrypto-3-arm64.dll", EntryPoint = "BN_bn2dec", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr BN_bn2dec(IntPtr b);

    [DllImport("arm64\\libcrypto-3-arm64.dll", EntryPoint = "BN_set_negative", CallingConvention = CallingConvention.Cdecl)]
    public static extern void BN_set_negative(IntPtr b, int n);

    [DllImport("arm64\\libcrypto-3-arm64.dll", EntryPoint = "BN_sub", CallingConvention = CallingConvention.Cdecl)]
    public static extern void BN_sub(IntPtr r, IntPtr a, IntPtr b);

    [DllImport("arm64\\libcrypto-3-arm64.dll", EntryPoint = "BN_add", CallingConvention = CallingConvention.Cdecl)]
    public static extern void BN_add(IntPtr r, IntPtr a, IntPtr b);

    [DllImport("arm64\\libcrypto-3-arm64.dll", EntryPoint = "BN_free", CallingConvention = CallingConvention.Cdecl)]
    public static extern void BN_free(IntPtr r);

    /// <summary>
    /// Polls the session metrics until at least one connection exists and at least one is
    /// available, then returns true. It returns false once 15000 ms have passed since the first
    /// poll. Readiness is tested before the timeout, so a pool that becomes ready on the final poll
    /// still succeeds. The calling thread is blocked with 50 ms sleeps throughout.
    /// </summary>
    private static bool WaitForQueryPoolReady(IntPtr session)
    {
        long start = Stopwatch.GetTimestamp();
        while (true)
        {
            // A fresh zeroed struct on each pass, so counts from an earlier poll can't satisfy the
            // test.
            CassMetrics metrics = default(CassMetrics);
            cass_session_get_metrics(session, ref metrics);
            if (metrics.Stats.TotalConnections > 0 && metrics.Stats.AvailableConnections > 0)
            {
                return true;
            }

            // Converts ticks to milliseconds as ticks × 1000 / Frequency; with Frequency
            // 10,000,000, an elapsed 150,000,000 ticks gives 15000 ms and ends the wait.
            if ((Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency >= SshQueryPoolReadyTimeoutMs)
            {
                return false;
            }

            Thread.Sleep(QueryPoolReadyPollIntervalMs);
        }
    }

    public bool EnableFunctionSection { get; set; }

    public bool EnableSequenceSection { get; set; }

    /// <summary>
    /// Validates the port, creates the native objects, applies TLS, protocol version, contact
    /// points, credentials, timeout and port, then connects with or without a keyspace. Returns
    /// false on a port error, on a nonzero connect error code, or when an SSH connection's pool
    /// does not get ready in time. On success it loads Version, which later schema queries depend
    /// on.
    /// </summary>
    public bool Connect(ConnectionParams p)
    {
        // A blank port fails before any native object is created, so LastError reports _LocalError
        // here.
        if (string.IsNullOrWhiteSpace(p.Port))
        {
            _LocalError = "Port can be empty";
            return false;
        }
        int port;
        try
        {
            // int.Parse throws on text such as "90a" or on values beyond the int range; the catch
            // turns any such exception into "Invalid port".
            port = int.Parse(p.Port);
        }
        catch
        {
            _LocalError = "Invalid port";
            return false;
        }
        IntPtr cluster = cass_cluster_new();
        IntPtr session = cass_session_new();
        IntPtr ssl = cass_ssl_new();
        // The handles are stored before configuration, so the fields hold them even if a later
        // step returns false.
        Cluster = cluster;
        Session = session;
        Ssl = ssl;
        // TLSMode 1, 2, 3 and 4 set verify flags 0, 1, 2 and 4; mode 0 or any other value leaves
        // the SSL object's defaults in place.
        switch (p.TLSMode)
        {
            case 1:
                cass_ssl_set_verify_flags(ssl, 0);
                break;
            case 2:
                cass_ssl_set_verify_flags(ssl, 1);
                break;
            case 3:
                cass_ssl_set_verify_flags(ssl, 2);
                break;
            case 4:
                cass_ssl_set_verify_flags(ssl, 4);
                break;
        }
        // The SSL object is attached only when TLSMode is positive and TLSPaths is non-null, so
        // mode 0 connects in plain text.
        if (p.TLSMode > 0 && p.TLSPaths != null)
        {
            // num is the position in TLSPaths and sets each file's role: 0 is the private key, 1
            // the client certificate and 2 a trusted certificate. Entries past position 2 are
            // still read from disk but are not passed to the driver.
            int num = 0;
            foreach (object tLSPath in p.TLSPaths)
            {
                string path = tLSPath.ToString();
                // A path that does not exist is skipped, but num still advances below, so an
                // absent key file does not shift the certificate into the key slot.
                if (File.Exists(path))
                {
                    // The file's text, not its path, is what the native SSL calls receive.
                    string text = File.ReadAllText(path);
                    switch (num)
                    {
                        case 0:
                            cass_ssl_set_private_key(ssl, text, p.TLSKeyPass);
                            break;
                        case 1:
                            cass_ssl_set_cert(ssl, text);
                            break;
                        case 2:
                            cass_ssl_add_trusted_cert(ssl, text);
                            break;
                    }
                }
                num++;
            }
            cass_cluster_set_ssl(cluster, ssl);
        }
        // DriverVersion 0 and 4 both select protocol 4, while 2, 3 and 5 select themselves; other
        // values leave the driver's own default.
        switch (p.DriverVersion)
        {
            case 2:
                cass_cluster_set_protocol_version(cluster, 2);
                break;
            case 0:
            case 4:
                cass_cluster_set_protocol_version(cluster, 4);
                break;
            case 3:
                cass_cluster_set_protocol_version(cluster, 3);
                break;
            case 5:
                cass_cluster_set_protocol_version(cluster, 5);
                break;
        }
        // Host is passed through as typed.
        cass_cluster_set_contact_points(cluster, p.Host);
        cass_cluster_set_credentials(cluster, p.User, p.Pass);
        cass_cluster_set_request_timeout(cluster, 300000);
        cass_cluster_set_port(cluster, port);
        // Connects to the keyspace in p.Db when it is not blank, otherwise to no keyspace. The
        // connect call's result is stored on the wrapper together with the session and cluster
        // handles, and IsBusy starts false so that AvailableConnection returns it.
        CSConnection connection = (string.IsNullOrWhiteSpace(p.Db) ? new CSConnection
        {
            pt = cass_session_connect(session, cluster),
            session = session,
            cluster = cluster,
            IsBusy = false
        } : new CSConnection
        {
            pt = cass_session_connect_keyspace(session, cluster, p.Db),
            session = session,
            cluster = cluster,
            IsBusy = false
        });
        // _connection is set before the error check, so after a failed connect LastError returns
        // the wrapper's ErrorString instead of _LocalError.
        _connection = connection;
        if (cass_future_error_code(connection.pt) != 0)
        {
            return false;
        }
        // Only SSH connections wait for the query pool; when the wait times out, Connect returns
        // false after the connect call itself has already succeeded.
        if (p.IsOverSSH && !WaitForQueryPoolReady(session))
        {
            _LocalError = "Cassandra query connection pool is not ready";
            return false;
        }
        // LoadVersion runs last because it queries through AvailableConnection, which needs
        // _connection set and not busy.
        Version = LoadVersion();
        return true;
    }

    public void Close()
    {
    }

    /// <summary>
    /// Runs the same system.local release_version query that LoadVersion uses and treats Status 0
    /// as alive. It returns false when the connection is null or busy, or when Execute returns
    /// null.
    /// </summary>
    public bool Ping()
    {
        ConnectionInterface connectionInterface = AvailableConnection();
        if (connectionInterface != null)
        {
            QueryResultInterface queryResultInterface = connectionInterface.Execute(new QueryParams("SELECT release_version FROM system.local;", QueryType.Data, "", null));
            if (queryResultInterface != null)
            {
                return queryResultInterface.Status == 0;
            }
        }
        return false;
    }

    /// <summary>
    /// Strips the "Cassandra " prefix and reads the first remaining character as the major digit,
    /// so a release starting with 2 counts as old and one starting with 3 or 4 does not. A
    /// non-digit makes int.Parse throw, and the empty catch turns that into false. An empty
    /// Version, as before LoadVersion runs, also gives false, so the system_schema tables are the
    /// default.
    /// </summary>
    private bool isOldVersion(string version)
    {
        if (string.IsNullOrEmpty(version))
        {
            return false;
        }
        // If LoadVersion fell back to plain "Cassandra", there is no trailing space to replace, so
        // 'C' fails to parse and the result is false.
        string text = version.Replace("Cassandra ", "");
        try
        {
            // The interpolation turns the single char into a one-character string so that
            // int.Parse can read it.
            if (text.Length > 0 && int.Parse($"{text[0]}") < 3)
            {
                return true;
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>
    /// Once a connection object exists, its own error text takes precedence over _LocalError.
    /// </summary>
    public string LastError()
    {
        if (_connection == null)
        {
            return _LocalError;
        }
        return _connection.ErrorString();
    }

    public ConnectionInterface Connection()
    {
        return _connection;
    }

    /// <summary>
    /// Callers treat null as "Connection is closed"; returning null while busy keeps two queries
    /// from running on the one connection at the same time.
    /// </summary>
    public ConnectionInterface AvailableConnection()
    {
        if (_connection == null || _connection.IsBusy)
        {
            return null;
        }
        return _connection;
    }

    /// <summary>
    /// Fixed list of CQL type names offered to editors; DefaultDataType's "TEXT" is one of them.
    /// </summary>
    public List<string> DataTypes()
    {
        return new List<string>
        {
            "UNKNOWN", "CUSTOM", "ASCII", "BIGINT", "BLOB", "BOOLEAN", "COUNTER", "DECIMAL", "DOUBLE", "FLOAT",
            "INT", "TEXT", "TIMESTAMP", "UUID", "VARCHAR", "VARINT", "TIMEUUID", "INET", "DATE", "TIME", "SMALL_INT",
            "TINY_INT", "LIST", "MAP", "SET", "UDT", "TUPLE"
        };
    }

    /// <summary>
    /// The null entries split the operators into groups in the returned list.
    /// </summary>
    public List<object> Operators()
    {
        return new List<object> { "=", "<>", "<", ">", "<=", ">=", null, "IN", "NOT IN", null, "IS NULL", "IS NOT NULL", null, "BETWEEN", "NOT BETWEEN", null, "Contains", "Not contains", null, "Has prefix", "Has suffix" };
    }

    public string SSLCipher()
    {
        return null;
    }

    public string ServerInfo()
    {
        return Version;
    }

    public SQLDriver Driver()
    {
        return SQLDriver.Cassandra;
    }

    public string DefaultDataType()
    {
        return "TEXT";
    }

    /// <summary>
    /// Double quote is the identifier quote character here; AddQuote wraps values with it.
    /// </summary>
    public string EscapeChar()
    {
        return "\"";
    }

    /// <summary>
    /// Uses Connection() rather than AvailableConnection(), so escaping still works while the
    /// connection is busy; with no connection the value comes back unchanged.
    /// </summary>
    public string Escape(string value)
    {
        ConnectionInterface connectionInterface = Connection();
        if (connectionInterface != null)
        {
            return connectionInterface.Escape(value);
        }
        return value;
    }

    /// <summary>
    /// Escapes through the connection when one exists, then wraps the result in double quotes; with
    /// no connection, the text a becomes "a" with no escaping.
    /// </summary>
    public string AddQuote(string value)
    {
        string escapeChar = EscapeChar();
        ConnectionInterface connectionInterface = Connection();
        if (connectionInterface != null)
        {
            string value2 = connectionInterface.Escape(value);
            return escapeChar + value2 + escapeChar;
        }
        return escapeChar + value + escapeChar;
    }

    /// <summary>
    /// Switches keyspace with USE and the double-quoted name; Status 0 means success, and Message
    /// carries the driver's text either way.
    /// </summary>
    public SQLResponse UseDatabase(string database)
    {
        ConnectionInterface connectionInterface = AvailableConnection();
        if (connectionInterface != null)
        {
            QueryResultInterface queryResultInterface = connectionInterface.Execute(new QueryParams("USE " + DatabaseUtils.AddDoubleQuote(database) + ";", QueryType.Data, ""));
            return new SQLResponse(queryResultInterface.Status == 0, queryResultInterface.Message);
        }
        return new SQLResponse(status: false, "Connection is closed");
    }

    /// <summary>
    /// The generic create-database inputs are reused: encoding becomes the replication class and
    /// collation becomes the replication factor.
    /// </summary>
    public SQLResponse CreateDatabase(string database, string encoding, string collation)
    {
        ConnectionInterface connectionInterface = AvailableConnection();
        if (connectionInterface != null)
        {
            QueryResultInterface queryResultInterface = connectionInterface.Execute(new QueryParams(CreateKeyspaceQuery(database, encoding, collation), QueryType.Data, ""));
            return new SQLResponse(queryResultInterface.Status == 0, queryResultInterface.Message);
        }
        return new SQLResponse(status: false, "Connection is closed");
    }

    /// <summary>
    /// encoding and collation go into the text verbatim. With encoding SimpleStrategy and collation
    /// 3 the map reads {'class': 'SimpleStrategy','replication_factor': 3}, so collation must
    /// already be numeric text.
    /// </summary>
    internal static string CreateKeyspaceQuery(string name, string encoding, string collation)
    {
        return "CREATE KEYSPACE " + DatabaseUtils.AddDoubleQuote(name) + " WITH REPLICATION = {'class': '" + encoding + "','replication_factor': " + collation + "};";
    }

    /// <summary>
    /// Drops the double-quoted keyspace, with the same Status and Message handling as UseDatabase.
    /// </summary>
    public SQLResponse DropDatabase(string database)
    {
        ConnectionInterface connectionInterface = AvailableConnection();
        if (connectionInterface != null)
        {
            QueryResultInterface queryResultInterface = connectionInterface.Execute(new QueryParams("DROP KEYSPACE " + DatabaseUtils.AddDoubleQuote(database) + ";", QueryType.Data, ""));
            return new SQLResponse(queryResultInterface.Status == 0, queryResultInterface.Message);
        }
        return new SQLResponse(status: false, "Connection is closed");
    }

    /// <summary>
    /// Reports success without running anything; LoadSchemas maps each keyspace to one schema of
    /// the same name.
    /// </summary>
    public SQLResponse CreateSchema(string schema)
    {
        return new SQLResponse(status: true, "");
    }

    /// <summary>
    /// Lists the tables of the keyspace in schemaName, plus views on newer servers, as SQLItems
    /// named keyspace.name and sorted by Name. On old servers the listing reads
    /// system.schema_columns, which returns one row per column, so rows are deduplicated on the
    /// first field and the first occurrence is kept. For example, rows users, users, orders become
    /// users, orders.
    /// </summary>
    public List<SQLItem> LoadTables(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
    {
        List<SQLItem> list = new List<SQLItem>();
        string text = TableListingQuery(schemaName);
        // Uses the conn passed in, not AvailableConnection, so the caller decides which connection
        // runs the listing.
        QueryResultInterface queryResultInterface = conn.Execute(new QueryParams(text, QueryType.Data, ""));
        List<RowInterface> list2 = new List<RowInterface>();
        bool flag = isOldVersion(Version);
        if (flag)
        {
            List<string> list3 = new List<string>();
            foreach (RowInterface row in queryResultInterface.Rows)
            {
                // A null name is treated as "" for the duplicate check.
                string item = row.Raw(0) ?? "";
                if (!list3.Contains(item))
                {
                    list3.Add(item);
                    list2.Add(row);
                }
            }
        }
        else
        {
            list2.AddRange(queryResultInterface.Rows);
        }
        foreach (RowInterface item2 in list2)
        {
            string text2 = item2.Raw(0) ?? "";
            SQLItem sQLItem = new SQLItem(databaseName + "." + text2, schemaName, text2, "table", this);
            list.Add(sQLItem);
        }
        // Views come from system_schema.views, which only newer servers have. The filter uses
        // databaseName while tables use schemaName; LoadSchemas makes the two equal.
        if (!flag)
        {
            string text3 = "SELECT view_name FROM system_schema.views where keyspace_name=" + DatabaseUtils.AddSingleQuote(databaseName) + ";";
            foreach (RowInterface row2 in conn.Execute(new QueryParams(text3, QueryType.Data, "")).Rows)
            {
                string value = row2.Raw(0) ?? "";
                SQLItem item5 = new SQLItem(databaseName + "." + value, schemaName, value, "view", this);
                list.Add(item5);
            }
        }
        // Tables and views are sorted together by Name, so views appear interleaved with tables.
        return list.OrderBy((SQLItem o) => o.Name).ToList();
    }

    /// <summary>
    /// Returns a single "Tables" section; views from LoadTables are listed inside it too.
    /// </summary>
    public List<SQLItemSection> LoadItems(ConnectionInterface conn, string databaseName, string schemaName, bool lazyLoadItem)
    {
        return new List<SQLItemSection>(1)
        {
            new SQLItemSection("Tables")
            {
                Members = LoadTables(conn, databaseName, schemaName, lazyLoadItem)
            }
        };
    }

    /// <summary>
    /// Reads the column kinds for the item and keeps rows whose kind is partition_key,
    /// clustering_key or clustering, appending their column names to item.Primary in result order.
    /// The old-server query aliases type as kind, so both layouts go through the same filter.
    /// PrimaryConstraint is overwritten for each kept row and ends with the last one's value.
    /// </summary>
    public SQLResponse LoadPrimary(SQLItem item)
    {
        ConnectionInterface connectionInterface = AvailableConnection();
        if (connectionInterface != null)
        {
            string primaryQuery = GetPrimaryQuery(item);
            QueryResultInterface queryResultInterface = connectionInterface.Execute(new QueryParams(primaryQuery, QueryType.Data, ""));
            List<RowInterface> list = new List<RowInterface>();
            List<string> list2 = new List<string> { "partition_key", "clustering_key", "clustering" };
            // Primary is reset before filling, so calling this again does not add names twice.
            item.Primary = new List<string>();
            foreach (RowInterface row in queryResultInterface.Rows)
            {
                string value = row.Raw("kind") ?? "";
                if (list2.Contains(value))
                {
                    list.Add(row);
                }
            }
            foreach (RowInterface item2 in list)
            {
                string text = item2.Raw("column_name");
                if (text != null)
                {
                    item.Primary.Add(text);
                }
                item.PrimaryConstraint = item2.Raw("constraint_name");
            }
            return new SQLResponse(queryResultInterface.Status == 0, queryResultInterface.Message);
        }
        return new SQLResponse(status: false, "Connection is closed");
    }

    /// <summary>
    /// The item type is upper-cased into the statement, so a "table" item yields SHOW CREATE TABLE
    /// followed by the quoted schema and name.
    /// </summary>
    public string TableCreationQuery(SQLItem item)
    {
        return "SHOW CREATE " + item.Type.ToUpper() + " " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + ";";
    }

    public List<string> TableCreationStatement(SQLItem item, QueryResultInterface res, bool dumpCompatible, bool includeSequencesAndDefineTypes = true)
    {
        return new List<string>();
    }

    public (List<string>, List<string>) TableSequenceAndDefineTypeStatements(SQLItem item, QueryResultInterface res)
    {
        return (Sequences: new List<string>(), DefineTypes: new List<string>());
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

    /// <summary>
    /// Returns "Cassandra " plus release_version when exactly one row comes back, and plain
    /// "Cassandra" when there is no available connection or a different row count. A null first row
    /// or value gives "Cassandra " with a trailing space, which isOldVersion reduces to "" and
    /// treats as new.
    /// </summary>
    private string LoadVersion()
    {
        ConnectionInterface connectionInterface = AvailableConnection();
        if (connectionInterface != null)
        {
            QueryResultInterface queryResultInterface = connectionInterface.Execute(new QueryParams("select release_version from system.local;", QueryType.Data, ""));
            if (queryResultInterface.Rows.Count == 1)
            {
                string value = queryResultInterface.Rows[0]?.Raw(0) ?? "";
                return "Cassandra " + value;
            }
        }
        return "Cassandra";
    }

    /// <summary>
    /// Chooses the keyspace table by server age, then builds one SQLDatabase per non-null name. An
    /// unavailable connection returns an empty list rather than an error.
    /// </summary>
    public List<SQLDatabase> LoadDatabases()
    {
        string text;
        List<SQLDatabase> list = new List<SQLDatabase>();
        text = (isOldVersion(Version) ? "SELECT keyspace_name FROM system.schema_keyspaces;" : "SELECT keyspace_name FROM system_schema.keyspaces;");
        ConnectionInterface connectionInterface = AvailableConnection();
        if (connectionInterface != null)
        {
            foreach (RowInterface row in connectionInterface.Execute(new QueryParams(text, QueryType.Data, "")).Rows)
            {
                string text2 = row.Raw(0);
                if (text2 != null)
                {
                    SQLDatabase item = new SQLDatabase(text2);
                    list.Add(item);
                }
            }
        }
        return list;
    }

    /// <summary>
    /// A keyspace is its own single schema; includeSystemSchema has no effect on the result.
    /// </summary>
    public List<string> LoadSchemas(string database, bool includeSystemSchema)
    {
        return new List<string>(1) { database };
    }

    /// <summary>
    /// Old servers only expose column-level rows, which is why LoadTables deduplicates this result
    /// when isOldVersion is true.
    /// </summary>
    private string TableListingQuery(string schema)
    {
        if (isOldVersion(Version))
        {
            return "SELECT columnfamily_name FROM system.schema_columns where keyspace_name=" + DatabaseUtils.AddSingleQuote(schema) + ";";
        }
        return "SELECT table_name FROM system_schema.tables where keyspace_name=" + DatabaseUtils.AddSingleQuote(schema) + ";";
    }

    /// <summary>
    /// Selects every column of the quoted keyspace and table; the columns argument plays no part in
    /// the text.
    /// </summary>
    public string SelectAllQuery(SQLItem item, List<string> columns)
    {
        return "SELECT * FROM " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + ";";
    }

    public bool SupportPaging(SQLItem item)
    {
        return false;
    }

    /// <summary>
    /// Builds SELECT with the requested columns double-quoted and "*" left bare. WHERE and ORDER BY
    /// are appended as raw text, LIMIT is added when limit is 0 or more, and ALLOW FILTERING goes
    /// before the semicolon. For columns id and name, limit 50 and filtering on, the result is
    /// SELECT "id","name" FROM the quoted table LIMIT 50 ALLOW FILTERING;.
    /// </summary>
    public QueryParams SelectQuery(SQLItem item, List<string> columns, int offset, int limit, string orderBy, string where, bool allowFiltering, int defaultOrderBy)
    {
        // An empty or null column list falls back to "*".
        List<string> list = new List<string> { "*" };
        if (columns != null && columns.Count > 0)
        {
            list = columns;
        }
        string arg = string.Join(",", from field in list
                                      select (!(field == "*")) ? field.DoubleQuote() : field);
        string text = "SELECT " + arg + " FROM " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name);
        if (!string.IsNullOrWhiteSpace(where))
        {
            text = text + " WHERE " + where;
        }
        if (!string.IsNullOrEmpty(orderBy))
        {
            text = text + " ORDER BY " + orderBy;
        }
        // A negative limit omits LIMIT entirely, while 0 emits LIMIT 0.
        if (limit >= 0)
        {
            text += $" LIMIT {limit}";
        }
        if (allowFiltering)
        {
            text += " ALLOW FILTERING;";
        }
        else
        {
            text += ";";
        }
        return new QueryParams(text, QueryType.Data, "");
    }

    /// <summary>
    /// The old-server query aliases validator as type and type as kind; the newer one returns
    /// data_type and kind, so consumers see different column names depending on the server.
    /// </summary>
    public string TableStructureQuery(SQLItem item)
    {
        if (isOldVersion(Version))
        {
            return "SELECT column_name, validator as type, type as kind FROM system.schema_columns where keyspace_name = " + DatabaseUtils.AddSingleQuote(item.Schema) + " and columnfamily_name = " + DatabaseUtils.AddSingleQuote(item.Name) + ";";
        }
        return "SELECT column_name, type as data_type, kind FROM system_schema.columns where keyspace_name = " + DatabaseUtils.AddSingleQuote(item.Schema) + " AND table_name = " + DatabaseUtils.AddSingleQuote(item.Name) + ";";
    }

    public string TableIndexQuery(SQLItem item)
    {
        return "";
    }

    /// <summary>
    /// Returns an empty string when condition is blank, so no count query is produced for an
    /// unfiltered table; otherwise it counts with the WHERE clause and optional ALLOW FILTERING.
    /// </summary>
    public string CountRowsQuery(SQLItem item, bool estimmate, string condition, bool allowFiltering)
    {
        if (string.IsNullOrWhiteSpace(condition))
        {
            return "";
        }
        string text = "";
        if (condition != "")
        {
            text = " WHERE " + condition;
            if (allowFiltering)
            {
                text += " ALLOW FILTERING";
            }
        }
        return "select count(*) from " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + text + ";";
    }

    /// <summary>
    /// Both variants return columns named kind and column_name, which LoadPrimary reads by name.
    /// </summary>
    public string GetPrimaryQuery(SQLItem item)
    {
        if (isOldVersion(Version))
        {
            return "SELECT column_name as column_name, type as kind FROM system.schema_columns where keyspace_name = " + DatabaseUtils.AddSingleQuote(item.Schema) + " and columnfamily_name = " + DatabaseUtils.AddSingleQuote(item.Name) + ";";
        }
        return "SELECT kind as kind,column_name as column_name FROM system_schema.columns WHERE keyspace_name=" + DatabaseUtils.AddSingleQuote(item.Schema) + "AND table_name=" + DatabaseUtils.AddSingleQuote(item.Name) + ";";
    }

    /// <summary>
    /// Transaction statements are empty strings, so callers get nothing to run for begin, rollback
    /// or commit.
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
    /// Accepts only digits with an optional leading sign in invariant culture; whitespace, decimal
    /// points or values beyond the long range give null.
    /// </summary>
    private static long? SwiftInt(string text)
    {
        if (!long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var result))
        {
            return null;
        }
        return result;
    }

    /// <summary>
    /// Turns an edit of a counter cell into a relative change, because counters are updated by
    /// adding or subtracting. Old 10 and new 7 give d = -3 and return "- 3"; old 5 and new 12
    /// return "+ 7". Text that does not parse counts as 0, and equal values return "- 0". The
    /// subtraction runs in decimal, so long.MaxValue minus long.MinValue, about 1.8e19, does not
    /// overflow.
    /// </summary>
    internal static string CounterUpdateOperand(string oldText, string newText)
    {
        long num = SwiftInt(oldText) ?? 0;
        decimal d = (decimal)(SwiftInt(newText) ?? 0) - (decimal)num;
        if (d > 0m)
        {
            return "+ " + d.ToString(CultureInfo.InvariantCulture);
        }
        return "- " + (-d).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Turns edited collection text into a CQL literal. Text shorter than two text elements becomes
    /// NULL, and text not starting with { or ( is returned as typed. Otherwise the outer pair is
    /// stripped, the inside is parsed as a JSON array, and each element is rendered by
    /// SwiftObjectDescription. The results are joined inside [ ], ( ) or { } by type. A list edited
    /// as {"a","b"} becomes ['a','b'], and a tuple (1,2) stays (1,2).
    /// </summary>
    internal static string ArrayTransform(string array, DataType type)
    {
        // Counting text elements makes a combined character count as one; "{}" has two, passes,
        // and yields an empty collection.
        if (new StringInfo(array).LengthInTextElements < 2)
        {
            return "NULL";
        }
        if (array[0] != '{' && array[0] != '(')
        {
            return array;
        }
        StringInfo stringInfo = new StringInfo(array);
        // Drops the first and last text element whether or not the closing one matches the opener.
        string text = stringInfo.SubstringByTextElements(1, stringInfo.LengthInTextElements - 2);
        List<string> list;
        // The wrapping brackets make "1,2" parse as [1,2]; the using declaration disposes the
        // document once the element strings are built.
        try
        {
            using JsonDocument jsonDocument = JsonDocument.Parse("[" + text + "]");
            JsonElement rootElement = jsonDocument.RootElement;
            list = rootElement.EnumerateArray().Select(SwiftObjectDescription).ToList();
        }
        catch (Exception ex) when (ex is JsonException || ex is FormatException || ex is OverflowException)
        {
            return array;
        }
        // Quoting depends only on the first inner character, so a mixed input such as "a",1 has
        // both elements wrapped in single quotes.
        if (text.Length > 0 && text[0] == '"')
        {
            if (type == DataType.CS_LIST)
            {
                return "['" + string.Join("','", list) + "']";
            }
            if (type == DataType.CS_TUPLE)
            {
                return "('" + string.Join("','", list) + "')";
            }
            return "{'" + string.Join("','", list) + "'}";
        }
        if (type == DataType.CS_LIST)
        {
            return "[" + string.Join(",", list) + "]";
        }
        if (type == DataType.CS_TUPLE)
        {
            return "(" + string.Join(",", list) + ")";
        }
        return "{" + string.Join(",", list) + "}";
    }

    /// <summary>
    /// Entry point for top-level elements, rendered at nesting level 0.
    /// </summary>
    private static string SwiftObjectDescription(JsonElement e)
    {
        return SwiftObjectDescriptionAt(e, 0);
    }

    /// <summary>
    /// Renders a JSON value as text: strings without quotes, true and false as 1 and 0, null as
    /// &lt;null&gt;, and arrays and objects through the indented helpers. Integers that fit long or
    /// ulong print unchanged. Larger plain integers go through decimal, which holds up to about
    /// 7.9e28. Anything with a dot or an exponent prints as a double with 16 significant digits and
    /// a lowercase e: 1.5 gives 1.5, 1e3 gives 1000, and 1e20 gives 1e+20.
    /// </summary>
    private static string SwiftObjectDescriptionAt(JsonElement e, int level)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Array:
                return NSArrayDescription(e, level);
            case JsonValueKind.Object:
                return NSDictionaryDescription(e, level);
            case JsonValueKind.String:
                return e.GetString() ?? "";
            case JsonValueKind.True:
                return "1";
            case JsonValueKind.False:
                return "0";
            case JsonValueKind.Null:
                return "<null>";
            case JsonValueKind.Number:
                {
                    if (e.TryGetInt64(out var value))
                    {
                        return value.ToString(CultureInfo.InvariantCulture);
                    }
                    if (e.TryGetUInt64(out var value2))
                    {
                        return value2.ToString(CultureInfo.InvariantCulture);
                    }
                    // Raw text is checked for '.', 'e' and 'E' so that only plain integers too
                    // large for ulong take the decimal path.
                    string rawText = e.GetRawText();
                    if (rawText.IndexOfAny(new char[3] { '.', 'e', 'E' }) < 0 && decimal.TryParse(rawText, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var result))
                    {
                        return result.ToString(CultureInfo.InvariantCulture);
                    }
                    return e.GetDouble().ToString("G16", CultureInfo.InvariantCulture).Replace('E', 'e');
                }
            default:
                return e.GetRawText();
        }
    }

    /// <summary>
    /// Produces a multi-line parenthesized list, with the parentheses indented 4×level spaces and
    /// each item 4×(level+1), separated by a comma and a newline. At level 0 the array [1,"a b"]
    /// gives "(", "    1,", "    \"a b\"", ")" on four lines; an empty array gives "(" and ")" on
    /// two lines.
    /// </summary>
    private static string NSArrayDescription(JsonElement e, int level)
    {
        string text = new string(' ', 4 * level);
        string itemPad = new string(' ', 4 * (level + 1));
        List<string> list = e.EnumerateArray().Select((JsonElement x) => itemPad + NSCollectionItemDescription(x, level + 1)).ToList();
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(text).Append("(\n");
        if (list.Count > 0)
        {
            stringBuilder.Append(string.Join(",\n", list)).Append('\n');
        }
        stringBuilder.Append(text).Append(')');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Produces a multi-line brace block with one "key = value;" line per property, sorted with
    /// RDQuote.FoundationCompare. When a key repeats, the first value is kept. At level 0, {"k":"x
    /// y"} gives "{", "    k = \"x y\";", "}" on three lines.
    /// </summary>
    private static string NSDictionaryDescription(JsonElement e, int level)
    {
        string indent = new string(' ', 4 * level);
        string itemPad = new string(' ', 4 * (level + 1));
        Dictionary<string, JsonElement> values = new Dictionary<string, JsonElement>();
        List<string> list = new List<string>();
        foreach (JsonProperty item in e.EnumerateObject())
        {
            // The dictionary plus the name list drops later duplicates while remembering each name
            // once for sorting.
            if (!values.ContainsKey(item.Name))
            {
                values[item.Name] = item.Value;
                list.Add(item.Name);
            }
        }
        IEnumerable<KeyValuePair<string, JsonElement>> collection = from key in list.OrderBy((string key) => key, Comparer<string>.Create(RDQuote.FoundationCompare))
                                                                    select new KeyValuePair<string, JsonElement>(key, values[key]);
        StringBuilder stringBuilder = new StringBuilder();
        stringBuilder.Append(indent).Append("{\n");
        foreach (KeyValuePair<string, JsonElement> item2 in collection)
        {
            stringBuilder.Append(itemPad).Append(NSStringDescription(item2.Key)).Append(" = ")
                .Append(NSCollectionItemDescription(item2.Value, level + 1))
                .Append(";\n");
        }
        stringBuilder.Append(indent).Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Nested arrays and objects are rendered unquoted; scalars go through NSStringDescription, so
    /// 1 stays 1 and "x y" gains quotes.
    /// </summary>
    private static string NSCollectionItemDescription(JsonElement e, int level)
    {
        if (e.ValueKind == JsonValueKind.Array || e.ValueKind == JsonValueKind.Object)
        {
            return SwiftObjectDescriptionAt(e, level);
        }
        return NSStringDescription(SwiftObjectDescriptionAt(e, level));
    }

    /// <summary>
    /// Returns text made only of ASCII letters and digits as is. Anything else, including the empty
    /// string, is wrapped in double quotes with backslash escapes: quote, backslash and \a \b \t \n
    /// \v \f get escapes, NUL is dropped, and characters at 0x80 or above become \U plus four
    /// lowercase hex digits. So é (0xE9) becomes \U00e9, and a surrogate pair yields two such
    /// escapes.
    /// </summary>
    private static string NSStringDescription(string value)
    {
        if (value.Length > 0 && value.All((char ch) => (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')))
        {
            return value;
        }
        StringBuilder stringBuilder = new StringBuilder("\"");
        string text = value;
        // The loop walks UTF-16 code units, not code points.
        foreach (char c in text)
        {
            switch (c)
            {
                case '\0':
                    continue;
                case '"':
                    stringBuilder.Append("\\\"");
                    continue;
                case '\\':
                    stringBuilder.Append("\\\\");
                    continue;
                case '\a':
                    stringBuilder.Append("\\a");
                    continue;
                case '\b':
                    stringBuilder.Append("\\b");
                    continue;
                case '\t':
                    stringBuilder.Append("\\t");
                    continue;
                case '\n':
                    stringBuilder.Append("\\n");
                    continue;
                case '\v':
                    stringBuilder.Append("\\v");
                    continue;
                case '\f':
                    stringBuilder.Append("\\f");
                    continue;
                // Characters 1 to 6 break out of the switch and are appended like any other
                // unlisted character below 0x80, such as a carriage return.
                case '\u0001':
                case '\u0002':
                case '\u0003':
                case '\u0004':
                case '\u0005':
                case '\u0006':
                    break;
            }
            if (c >= '\u0080')
            {
                stringBuilder.Append("\\U").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
            }
            else
            {
                stringBuilder.Append(c);
            }
        }
        return stringBuilder.Append('"').ToString();
    }

    /// <summary>
    /// Text starting with a lowercase 0x passes through as a hex blob literal; anything else,
    /// including "0X1F", is wrapped as textAsBlob('...') so the server converts the text.
    /// </summary>
    internal static string BlobLiteral(string value)
    {
        if (!value.StartsWith("0x", StringComparison.Ordinal))
        {
            return "textAsBlob(" + DatabaseUtils.AddSingleQuote(value) + ")";
        }
        return value;
    }

    /// <summary>
    /// Map columns are not in this set, so map edits fall to the generic branches of the row
    /// builders.
    /// </summary>
    private static bool IsArrayTransformType(DataType type)
    {
        return type == DataType.CS_SET || type == DataType.CS_LIST || type == DataType.CS_TUPLE;
    }

    /// <summary>
    /// Builds one UPDATE for the row's changed columns, keyed by the primary key values as loaded.
    /// Each SET value is chosen in this order: a row constant verbatim; collection text through
    /// ArrayTransform; counters as name = name ± delta; blobs through BlobLiteral; unquoted types
    /// raw when numeric text qualifies; booleans from the first letter; everything else
    /// single-quoted. A null edit becomes NULL.
    /// </summary>
    public List<string> UpdateRowQuery(SQLItem item, RowInterface row)
    {
        List<string> list = new List<string>();
        // Keys are resolved before the SET loop and matched through Raw, the stored value, so
        // editing a key column still targets the original row.
        List<ColumnInterface> primaryKeys = item.GetPrimaryKeys(row);
        List<string> list2 = new List<string>();
        foreach (ColumnInterface item3 in row.ColumnChanges(item))
        {
            // A constant from the row wins over any edited text and is inserted without quoting.
            string constant = row.Constant(item3.Index);
            if (constant != null)
            {
                list2.Add(DatabaseUtils.AddDoubleQuote(item3.Name) + " = " + constant);
                continue;
            }
            string text = row.EditedRaw(item3.Index);
            if (text != null)
            {
                if (IsArrayTransformType(item3.Type))
                {
                    list2.Add(DatabaseUtils.AddDoubleQuote(item3.Name) + " = " + ArrayTransform(text, item3.Type));
                }
                else if (item3.Type == DataType.CS_COUNTER)
                {
                    string text2 = DatabaseUtils.AddDoubleQuote(item3.Name);
                    // Compares the stored Raw value with the edited text: stored 10 and edited 7
                    // give "c" = "c" - 3 for a column named c.
                    list2.Add(text2 + " = " + text2 + " " + CounterUpdateOperand(row.Raw(item3.Index), text));
                }
                else if (item3.Type == DataType.CS_BLOB)
                {
                    list2.Add(DatabaseUtils.AddDoubleQuote(item3.Name) + " = " + BlobLiteral(text));
                }
                else
                {
                    // Numeric columns go unquoted only when IsNumericLiteral accepts the text;
                    // otherwise they pass the bool check and end up single-quoted, so abc typed
                    // into an int is sent as 'abc'.
                    if (item3.NonQuoteNeeded() && (!item3.IsNumeric() || text.IsNumericLiteral()))
                    {
                        list2.Add(DatabaseUtils.AddDoubleQuote(item3.Name) + " = " + text);
                        continue;
                    }
                    if (item3.IsBool())
                    {
                        // Any text starting with t or T counts as true (true, t, TRUE); anything
                        // else, including an empty string, gives false.
                        if (text.ToLower().FirstOrDefault() == 't')
                        {
                            list2.Add(DatabaseUtils.AddDoubleQuote(item3.Name) + " = true");
                        }
                        else
                        {
                            list2.Add(DatabaseUtils.AddDoubleQuote(item3.Name) + " = false");
                        }
                    }
                    else
                    {
                        list2.Add(DatabaseUtils.AddDoubleQuote(item3.Name) + " = " + DatabaseUtils.AddSingleQuote(text));
                    }
                }
            }
            else
            {
                list2.Add(DatabaseUtils.AddDoubleQuote(item3.Name) + " = NULL");
            }
        }
        string text3 = "UPDATE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " SET ";
        text3 = text3 + string.Join(", ", list2) + " WHERE ";
        List<string> list3 = new List<string>();
        // Each key becomes a parenthesized condition joined with AND; a null stored key uses IS
        // NULL.
        foreach (ColumnInterface item4 in primaryKeys)
        {
            string text4 = row.Raw(item4.Index);
            if (text4 == null)
            {
                list3.Add("(" + DatabaseUtils.AddDoubleQuote(item4.Name) + " IS NULL)");
            }
            else if (IsArrayTransformType(item4.Type))
            {
                list3.Add("(" + DatabaseUtils.AddDoubleQuote(item4.Name) + " = " + ArrayTransform(text4, item4.Type) + ")");
            }
            else if (item4.Type == DataType.CS_BLOB)
            {
                list3.Add("(" + DatabaseUtils.AddDoubleQuote(item4.Name) + " = " + BlobLiteral(text4) + ")");
            }
            else if (item4.NonQuoteNeeded())
            {
                list3.Add("(" + DatabaseUtils.AddDoubleQuote(item4.Name) + " = " + text4 + ")");
            }
            else
            {
                list3.Add("(" + DatabaseUtils.AddDoubleQuote(item4.Name) + " = " + DatabaseUtils.AddSingleQuote(text4) + ")");
            }
        }
        text3 = text3 + string.Join(" AND ", list3) + ";";
        list.Add(text3);
        return list;
    }

    public List<string> UpdateUserQuery(SQLUser user)
    {
        return new List<string>();
    }

    /// <summary>
    /// Primary key columns are resolved once from the first row and reused for every row, so all
    /// rows must come from the same table layout. One DELETE per row is returned, and an empty
    /// input returns an empty list. Unlike UpdateRowQuery there is no blob branch, so blob keys go
    /// through NonQuoteNeeded or single quotes.
    /// </summary>
    public List<string> DeleteRowQuery(SQLItem item, List<RowInterface> rows)
    {
        if (rows.Count == 0)
        {
            return new List<string>();
        }
        RowInterface row = rows[0];
        List<ColumnInterface> primaryKeys = item.GetPrimaryKeys(row);
        List<string> list = new List<string>();
        foreach (RowInterface item2 in rows)
        {
            List<string> list2 = new List<string>();
            foreach (ColumnInterface item4 in primaryKeys)
            {
                string text = item2.Raw(item4.Index);
                if (text == null)
                {
                    list2.Add("(" + DatabaseUtils.AddDoubleQuote(item4.Name) + " IS NULL)");
                }
                else if (IsArrayTransformType(item4.Type))
                {
                    list2.Add("(" + DatabaseUtils.AddDoubleQuote(item4.Name) + " = " + ArrayTransform(text, item4.Type) + ")");
                }
                else if (item4.NonQuoteNeeded())
                {
                    list2.Add("(" + DatabaseUtils.AddDoubleQuote(item4.Name) + " = " + text + ")");
                }
                else
                {
                    list2.Add("(" + DatabaseUtils.AddDoubleQuote(item4.Name) + " = " + DatabaseUtils.AddSingleQuote(text) + ")");
                }
            }
            string item3 = string.Join(" AND ", list2);
            list.Add(item3);
        }
        List<string> list3 = new List<string>();
        foreach (string item5 in list)
        {
            string item6 = "DELETE FROM " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " WHERE " + item5 + ";";
            list3.Add(item6);
        }
        return list3;
    }

    /// <summary>
    /// Inserts only the changed columns of the row, in the order ColumnChanges returns them.
    /// </summary>
    public List<string> InsertRowQuery(SQLItem item, RowInterface row)
    {
        List<ColumnInterface> columns = row.ColumnChanges(item);
        return InsertRowQuery(item, row, columns);
    }

    /// <summary>
    /// Formats each column's LastRaw value in column order: a constant verbatim, null as NULL,
    /// empty text in bool or numeric columns as NULL, collections through ArrayTransform, blobs
    /// through BlobLiteral, qualifying numerics raw, and everything else single-quoted. It then
    /// passes the single value list to InsertRowsQuery.
    /// </summary>
    public List<string> InsertRowQuery(SQLItem item, RowInterface row, List<ColumnInterface> columns)
    {
        List<string> list = new List<string>();
        foreach (ColumnInterface item2 in columns)
        {
            string constant = row.Constant(item2.Index);
            if (constant != null)
            {
                list.Add(constant);
                continue;
            }
            string text = row.LastRaw(item2.Index);
            if (text == null)
            {
                list.Add("NULL");
            }
            else if ((item2.IsBool() || item2.IsNumeric()) && string.IsNullOrEmpty(text))
            {
                list.Add("NULL");
            }
            else if (IsArrayTransformType(item2.Type))
            {
                list.Add(ArrayTransform(text, item2.Type));
            }
            else if (item2.Type == DataType.CS_BLOB)
            {
                list.Add(BlobLiteral(text));
            }
            else if (item2.NonQuoteNeeded() && (!item2.IsNumeric() || text.IsNumericLiteral()))
            {
                list.Add(text);
            }
            else
            {
                list.Add(DatabaseUtils.AddSingleQuote(text));
            }
        }
        return InsertRowsQuery(item, new List<List<string>> { list }, columns, SQLOnDuplicate.ERROR);
    }

    /// <summary>
    /// Returns one INSERT per value list, with column names double-quoted in the order of columns;
    /// each value list must match that count and order because values are joined by position.
    /// </summary>
    public List<string> InsertRowsQuery(SQLItem item, List<List<string>> values, List<ColumnInterface> columns, SQLOnDuplicate onDuplicate)
    {
        List<string> list = columns.Select((ColumnInterface e) => DatabaseUtils.AddDoubleQuote(e.Name)).ToList();
        List<string> list2 = new List<string>();
        foreach (List<string> value in values)
        {
            string arg = "(" + string.Join(",", value) + ")";
            string statement = "INSERT INTO " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " (" + string.Join(",", list) + ") VALUES " + arg + ";";
            list2.Add(statement);
        }
        return list2;
    }

    /// <summary>
    /// Names the table by LastName rather than Name.
    /// </summary>
    public List<string> TruncateItemQuery(SQLItem item)
    {
        string item2 = "TRUNCATE TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.LastName) + ";";
        return new List<string> { item2 };
    }

    /// <summary>
    /// Views and materialized views get CREATE ... AS before LastCreationStatement, and functions
    /// return that statement alone. Otherwise a CREATE TABLE is built from WillInsertColumns using
    /// column_name, data_type, is_nullable and column_default, with PRIMARY KEY from LastPrimary.
    /// For columns id int and name text with LastPrimary [id], the result is ("id" int,"name" text,
    /// PRIMARY KEY (id)); after the quoted table name.
    /// </summary>
    public List<string> InsertItemQuery(SQLItem item)
    {
        string text;
        if (item.Type == "view")
        {
            return new List<string> { "CREATE VIEW " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.LastName) + " AS " + item.LastCreationStatement };
        }
        if (item.Type == "materializedview")
        {
            return new List<string> { "CREATE MATERIALIZED VIEW " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.LastName) + " AS " + item.LastCreationStatement };
        }
        if (item.Type == "function")
        {
            return new List<string> { item.LastCreationStatement };
        }
        text = "CREATE TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.LastName) + " (";
        foreach (RowInterface willInsertColumn in item.WillInsertColumns)
        {
            string text2 = willInsertColumn.LastRaw("column_name");
            string text3 = willInsertColumn.LastRaw("data_type");
            string text4 = willInsertColumn.LastRaw("is_nullable");
            string text5 = willInsertColumn.LastRaw("column_default");
            // Rows missing a name or a type are skipped and add no comma.
            if (text2 != null && text3 != null)
            {
                text = text + DatabaseUtils.AddDoubleQuote(text2) + " " + text3;
                if (text4 == "NO")
                {
                    text += " NOT NULL";
                }
                if (text5 != null)
                {
                    text = text + " DEFAULT " + DatabaseUtils.AddSingleQuote(text5);
                }
                text += ",";
            }
        }
        // Removes the comma left after the last column definition; with no usable columns the text
        // ends right after "(".
        text = text.TrimEnd(',');
        List<string> lastPrimary = item.LastPrimary;
        // LastPrimary names are joined without quoting.
        if (lastPrimary.Count > 0)
        {
            text = text + ", PRIMARY KEY (" + string.Join(", ", lastPrimary) + ")";
        }
        text += ");";
        return new List<string> { text };
    }

    /// <summary>
    /// Drops by the item's type string, for example a table or view, using the original Name.
    /// </summary>
    public List<string> DeleteItemQuery(SQLItem item, bool ifExist)
    {
        string item2 = "DROP " + item.GetTypeString() + " " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + ";";
        return new List<string>(1) { item2 };
    }

    /// <summary>
    /// Returns no statement unless EditedName is set.
    /// </summary>
    public List<string> RenameItemQuery(SQLItem item)
    {
        if (item.EditedName != null)
        {
            string item2 = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " RENAME TO " + DatabaseUtils.AddDoubleQuote(item.EditedName) + ";";
            return new List<string>(1) { item2 };
        }
        return new List<string>();
    }

    /// <summary>
    /// Emits a DROP CONSTRAINT when a constraint name is known, then an ADD PRIMARY KEY when
    /// EditedPrimary is non-empty.
    /// </summary>
    private List<string> UpdatePrimaryItemQuery(SQLItem item)
    {
        List<string> list = new List<string>();
        if (item.PrimaryConstraint != null)
        {
            string item2 = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " DROP CONSTRAINT " + DatabaseUtils.AddDoubleQuote(item.PrimaryConstraint) + ";";
            list.Add(item2);
        }
        if (item.EditedPrimary != null && item.EditedPrimary.Count > 0)
        {
            string arg = item.EditedPrimary.AddDoubleQuoteColumns();
            string item3 = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " ADD PRIMARY KEY (" + string.Join(",", arg) + ");";
            list.Add(item3);
        }
        return list;
    }

    /// <summary>
    /// For each updated column it emits a drop, which skips that column's other changes, or else a
    /// rename followed by a type change. New columns come next, and a primary key change last. The
    /// primary key counts as changed when EditedPrimary differs from Primary in content or order,
    /// so [a,b] against [b,a] triggers it.
    /// </summary>
    public List<string> AlterItemQuery(SQLItem item)
    {
        List<string> list = new List<string>();
        foreach (RowInterface willUpdateColumn in item.WillUpdateColumns)
        {
            if (willUpdateColumn.WillDelete)
            {
                List<string> collection = AlterColumnDropColumnQuery(item, willUpdateColumn);
                list.AddRange(collection);
                continue;
            }
            if (willUpdateColumn.IsModified("column_name"))
            {
                List<string> collection2 = AlterColumnRenameColumnQuery(item, willUpdateColumn);
                list.AddRange(collection2);
            }
            if (willUpdateColumn.IsModified("data_type"))
            {
                List<string> collection3 = AlterColumnDataTypeColumnQuery(item, willUpdateColumn);
                list.AddRange(collection3);
            }
        }
        foreach (RowInterface willInsertColumn in item.WillInsertColumns)
        {
            string text = AlterColumnInsertColumnQuery(item, willInsertColumn);
            if (!string.IsNullOrEmpty(text))
            {
                list.Add(text);
            }
        }
        List<string> editedPrimary = item.EditedPrimary;
        if (editedPrimary != null && !editedPrimary.SequenceEqual(item.Primary))
        {
            List<string> collection4 = UpdatePrimaryItemQuery(item);
            list.AddRange(collection4);
        }
        return list;
    }

    /// <summary>
    /// Missing edited values fall back to "" for the name and unknown for the type. NOT NULL is
    /// added when is_nullable is NO in any case, and a non-empty default is single-quoted.
    /// </summary>
    private string AlterColumnInsertColumnQuery(SQLItem item, RowInterface row)
    {
        string text = row.EditedRaw("column_name") ?? "";
        string text2 = row.EditedRaw("data_type") ?? "unknown";
        string text3 = row.EditedRaw("column_default");
        string text4 = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " ADD " + DatabaseUtils.AddDoubleQuote(text) + " " + text2;
        string text5 = row.EditedRaw("is_nullable");
        if (text5 != null && text5.ToUpper() == "NO")
        {
            text4 += " NOT NULL";
        }
        if (text3 != null && text3 != "")
        {
            text4 = text4 + " DEFAULT " + DatabaseUtils.AddSingleQuote(text3);
        }
        return text4 + ";";
    }

    /// <summary>
    /// Uses Raw, the stored name, so a column that was renamed in the editor and then deleted still
    /// matches its name on the server.
    /// </summary>
    private List<string> AlterColumnDropColumnQuery(SQLItem item, RowInterface row)
    {
        string text = row.Raw("column_name") ?? "";
        string item2 = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " DROP " + DatabaseUtils.AddDoubleQuote(text) + ";";
        return new List<string>(1) { item2 };
    }

    /// <summary>
    /// Old name from Raw, new name from EditedRaw.
    /// </summary>
    private List<string> AlterColumnRenameColumnQuery(SQLItem item, RowInterface row)
    {
        string text = row.Raw("column_name") ?? "";
        string text2 = row.EditedRaw("column_name") ?? "";
        string item2 = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " RENAME " + DatabaseUtils.AddDoubleQuote(text) + " TO " + DatabaseUtils.AddDoubleQuote(text2) + ";";
        return new List<string>(1) { item2 };
    }

    /// <summary>
    /// Uses LastRaw for both name and type; AlterItemQuery emits this after any rename of the same
    /// column.
    /// </summary>
    private List<string> AlterColumnDataTypeColumnQuery(SQLItem item, RowInterface row)
    {
        string text = row.LastRaw("column_name") ?? "";
        string text2 = row.LastRaw("data_type") ?? "";
        string item2 = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " ALTER " + DatabaseUtils.AddDoubleQuote(text) + " TYPE " + text2 + ";";
        return new List<string>(1) { item2 };
    }

    /// <summary>
    /// Replaces the view in place with LastCreationStatement as its body.
    /// </summary>
    public List<string> AlterTableUpdateViewQuery(SQLItem item)
    {
        List<string> list = new List<string>(1);
        list.Add("CREATE OR REPLACE VIEW " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + " AS " + item.LastCreationStatement);
        return list;
    }

    /// <summary>
    /// Drops the item by its raw Type string with IF EXISTS, then runs its LastCreationStatement,
    /// so the two statements must run in this order.
    /// </summary>
    public List<string> AlterTableUpdateFunctionQuery(SQLItem item)
    {
        List<string> list = new List<string>();
        list.Add("DROP " + item.Type + " IF EXISTS " + DatabaseUtils.AddDoubleQuote(item.Schema) + "." + DatabaseUtils.AddDoubleQuote(item.Name) + ";");
        list.Add(item.LastCreationStatement);
        return list;
    }

    public bool HasSchema => false;

    public bool HasFunction => false;

    public bool HasSequences => false;

    public bool HasIndex => false;

    public bool HasTableColumn => true;

    public bool CanFilterProcessesInDatabase => false;

    /// <summary>
    /// A single encoding entry whose key is the empty string.
    /// </summary>
    public List<Dictionary<string, string>> SupportedEncodings()
    {
        return new List<Dictionary<string, string>> { new Dictionary<string, string> { { "", "Default" } } };
    }

    public string ChangeEncoding(string encoding)
    {
        return "";
    }

    public string CurrentEncoding()
    {
        return "";
    }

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

    public void LoadTableForeignKey(SQLItem item)
    {
    }

    public bool CanIgnoreForeignKeyOnDelete => false;

    public bool CanCascadeOnDelete => false;

    public bool CanRestartIdentityOnTruncate => false;

    public bool CanCascadeOnTruncate => false;

    public bool ShouldDisableForeignKeyCheck => true;

    public bool CanCreateTable => true;

    public bool CanCreateView => true;

    public bool CanCreateMaterializedView => true;

    public bool CanCreateFunction => true;

    public bool HasUserManagement => false;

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
    /// Builds the constraint drop from the child table and constraint name.
    /// </summary>
    public List<string> AlterTableDeleteContraint(SQLForeignKey key)
    {
        List<string> list = new List<string>();
        list.Add("ALTER TABLE " + DatabaseUtils.AddDoubleQuote(key.ChildSchema) + "." + DatabaseUtils.AddDoubleQuote(key.ChildName) + " DROP FOREIGN KEY " + DatabaseUtils.AddDoubleQuote(key.ConstraintName) + ";");
        return list;
    }

    /// <summary>
    /// ON UPDATE and ON DELETE are appended only when set and not NO ACTION; child and parent
    /// column lists are joined unquoted.
    /// </summary>
    public List<string> AlterTableInsertConstraint(SQLForeignKey key)
    {
        string text = "ALTER TABLE " + DatabaseUtils.AddDoubleQuote(key.ChildSchema) + "." + DatabaseUtils.AddDoubleQuote(key.ChildName) + " ADD FOREIGN KEY (" + string.Join(",", key.ChildColumns) + ") REFERENCES " + DatabaseUtils.AddDoubleQuote(key.ParentSchema) + "." + DatabaseUtils.AddDoubleQuote(key.ParentName) + " (" + string.Join(",", key.ParentColumns) + ")";
        if (!string.IsNullOrEmpty(key.OnUpdate) && key.OnUpdate != "NO ACTION")
        {
            text = text + " ON UPDATE " + key.OnUpdate;
        }
        if (!string.IsNullOrEmpty(key.OnDelete) && key.OnDelete != "NO ACTION")
        {
            text = text + " ON DELETE " + key.OnDelete;
        }
        return new List<string> { text + ";" };
    }

    public bool SupportSQLExportOptions => false;

    public bool SupportLimitQueryRowsReturned => true;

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
    /// MetaLoaded is set after both calls, whatever response LoadPrimary returns.
    /// </summary>
    public void LoadItemMetaData(SQLItem item)
    {
        LoadPrimary(item);
        LoadTableForeignKey(item);
        item.MetaLoaded = true;
    }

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

    public bool HasCrossDatabaseForeignKey => false;

    public bool HasLazyLoadItems => false;
}
