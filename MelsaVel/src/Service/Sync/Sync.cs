/*
 * Supports moving database dumps between local files and a database session.
 * SyncHostDownloadStream strips a host script's preamble and size line from incoming bytes.
 * SyncConnector and SyncConnectionInfo open sessions and build credentials and endpoints from a
 * Connection's settings, retrying once when a password has to be asked for. SyncDumpFile lists a
 * folder's candidate files, derives names, reads a file's head or tail and classifies its format
 * by magic bytes and first lines. SyncGzipReader decodes multi-member gzip files and checks each
 * member against its footer. The classes share no state; each call works only on the arguments it
 * is given.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using MelsaVel.Source.Models;

namespace MelsaVel.Source.Service.Sync;

/// <summary>
/// Receives a file sent by a host script: skips everything up to the marker, reads the size line that follows it,
/// and then passes the file's bytes through unchanged.
/// </summary>
internal sealed class SyncHostDownloadStream
{
    /// <summary>
    /// Upper bound, 1 MiB, on bytes buffered while waiting for the marker; past it Take sets
    /// Failure instead of buffering without limit.
    /// </summary>
    public const int MaxNoise = 1 << 20;
    /// <summary>
    /// Set once the marker has been found, so later calls skip the marker search and only look for
    /// the size line.
    /// </summary>
    private bool hasMarker;
    /// <summary>
    /// Bytes received but not yet consumed: noise before the marker, then the partial size line.
    /// Cleared once the size is parsed.
    /// </summary>
    private byte[] pending = [];

    public string Marker { get; }
    /// <summary>
    /// Null until the size line is parsed; once set, Take passes every later chunk through
    /// unchanged.
    /// </summary>
    public long? ExpectedSize { get; private set; }
    /// <summary>
    /// Localized reason the stream was abandoned; once set, Take discards all further input.
    /// </summary>
    public string Failure { get; private set; }

    public SyncHostDownloadStream(string marker)
    {
        Marker = marker;
    }

    /// <summary>
    /// Feeds one received chunk and returns the bytes that belong to the file. Chunks are appended
    /// to pending, so a marker or size line split across chunks is still found. Example: if pending
    /// holds the marker, then "1234\n" and "ABC", ExpectedSize becomes 1234 and "ABC" is returned;
    /// the next chunk is returned as is.
    /// </summary>
    public byte[] Take(byte[] data)
    {
        if (Failure != null) return [];
        if (ExpectedSize.HasValue) return data;
        var joined = new byte[pending.Length + data.Length];
        Array.Copy(pending, joined, pending.Length);
        Array.Copy(data, 0, joined, pending.Length, data.Length);
        pending = joined;
        if (!hasMarker)
        {
            // A null result is taken to mean the marker has not arrived yet; otherwise the result
            // replaces pending as the bytes after the marker.
            var marked = SyncHostScripts.AfterMarker(pending, Marker);
            if (marked == null)
            {
                if (pending.Length > MaxNoise) Failure = Localizer.Localized("Sync_host_too_much_before_file");
                return [];
            }

            hasMarker = true;
            pending = marked;
        }

        var newLine = Array.IndexOf(pending, (byte)0x0A);
        if (newLine < 0)
        {
            // The size line must end within 64 bytes after the marker; a longer run without a
            // newline is treated as a missing size.
            if (pending.Length > 64) Failure = Localizer.Localized("Sync_host_no_file_size");
            return [];
        }

        // The text before the newline, trimmed, must parse as a 64-bit integer; anything else
        // fails the stream.
        if (SyncSwiftText.ParseInt64(SyncSwiftText.TrimWhitespaces(SyncHostScripts.Text(pending, 0, newLine))) is not { } size)
        {
            Failure = Localizer.Localized("Sync_host_no_file_size");
            return [];
        }

        ExpectedSize = size;
        // Bytes after the newline are the first bytes of the file itself and are returned now,
        // since later calls pass data straight through.
        var rest = new byte[pending.Length - newLine - 1];
        Array.Copy(pending, newLine + 1, rest, 0, rest.Length);
        pending = [];
        return rest;
    }
}

/// <summary>Connects or reconnects a sync session according to the connection's password preference.</summary>
internal static class SyncConnector
{
    /// <summary>
    /// Returns a database wrapper, or null with the service's message. With asks false on an
    /// attended connection that asks for a password every time, it first tries without asking. Only
    /// if that attempt was refused for the asked password, and isWanted does not return false, does
    /// it try again with asking enabled, so one call prompts at most once. In every other case one
    /// attempt is made with the given flags.
    /// </summary>
    public static async Task<(SyncDatabase Database, string Message)> ConnectAsync(
        Connection connection,
        string database,
        bool isUnattended = false,
        bool asks = true,
        Func<bool> isWanted = null)
    {
        // Every-time and server passwords are supplied after a driver refusal. One connection attempt means one prompt.
        if (!asks && !isUnattended && AsksEveryTime(connection))
        {
            var first = await DatabaseService.OpenForSyncAsync(connection, database, false, false);
            var asksAgain = first.Service == null && RefusesAskedPassword(connection, first.Message, first.IsSSHRefused);
            // A false from isWanted stops before the prompting attempt, and the first attempt's
            // result and message are returned.
            if (first.Service != null || !asksAgain || isWanted?.Invoke() == false) return Wrap(first, database);
            return Wrap(await DatabaseService.OpenForSyncAsync(connection, database, false, true), database);
        }

        return Wrap(await DatabaseService.OpenForSyncAsync(connection, database, isUnattended, asks), database);
    }

    /// <summary>
    /// Wraps a successful service with the database name; a failed attempt yields a null database
    /// and keeps the message.
    /// </summary>
    private static (SyncDatabase Database, string Message) Wrap(SyncConnectResult result, string database)
    {
        var service = result.Service;
        return (service != null ? new SyncDatabase(service, database) : null, result.Message);
    }

    /// <summary>
    /// Reports whether the session is lost. It returns true when a trivial query faults or does not
    /// finish within timeoutSeconds (10 by default), and false when the query completes.
    /// </summary>
    public static async Task<bool> CheckLostAsync(SyncDatabase database, double timeoutSeconds = 10)
    {
        var check = database.WithSession(session =>
        {
            session.Run("SELECT 1");
        });
        if (await Task.WhenAny(check, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds))) != check)
        {
            // On timeout the query keeps running; the continuation reads its Exception so that a
            // later fault is observed and not left unobserved.
            _ = check.ContinueWith(task => _ = task.Exception, TaskScheduler.Default);
            return true;
        }

        // Reading Exception marks a fault as observed before the result is taken from IsFaulted.
        _ = check.Exception;
        return check.IsFaulted;
    }

    private static bool AsksEveryTime(Connection connection)
    {
        // Database password mode 1, or an asked server password, means the password is supplied
        // only after a refusal.
        return connection.DatabasePasswordMode == 1 || AsksForServerPassword(connection);
    }

    private static bool AsksForServerPassword(Connection connection)
    {
        // A server password is asked for only on an SSH tunnel that uses a password rather than a
        // private key, with server password mode 1.
        return connection.IsOverSSH == 1 && connection.IsUserPrivateKey == 0 && connection.ServerPasswordMode == 1;
    }

    /// <summary>
    /// Decides whether a failed first attempt failed for want of the asked password. An SSH refusal
    /// counts only when the server password is asked for. Otherwise only database password mode 1
    /// counts, and only for errors containing the PostgreSQL or MySQL password failure texts
    /// matched below.
    /// </summary>
    private static bool RefusesAskedPassword(Connection connection, string error, bool isSSHRefused)
    {
        if (isSSHRefused) return AsksForServerPassword(connection);
        if (connection.DatabasePasswordMode != 1) return false;
        return error.Contains("password authentication failed")
               || error.Contains("no password supplied")
               || (error.Contains("Access denied for user") && error.Contains("(using password:"));
    }

    /// <summary>
    /// Maps the connection's driver to a sync engine; any other driver gives null.
    /// </summary>
    public static SyncEngine? Engine(Connection connection)
    {
        return connection.Driver() switch
        {
            SQLDriver.PostgreSQL => SyncEngine.PostgreSQL,
            SQLDriver.MySQL => SyncEngine.MySQL,
            SQLDriver.MariaDB => SyncEngine.MariaDB,
            _ => null
        };
    }
}

internal static class SyncConnectionInfo
{
    /// <summary>
    /// Builds the credentials passed to the sync engine. Mode 2 sends an empty password, and mode 3
    /// treats the stored password as a command whose output becomes the password. Other modes use
    /// the stored password, or an empty one when none is stored.
    /// </summary>
    public static SyncCredentials SyncCredentials(this Connection connection)
    {
        var password = connection.DatabasePassword ?? "";
        switch (connection.DatabasePasswordMode)
        {
            case 2:
                password = "";
                break;
            case 3:
                password = RunPasswordCommand(password);
                break;
        }

        var tlsMode = connection.tLSMode;
        var paths = connection.TlsKeyPaths.Select(path => path?.ToString() ?? "").ToList();
        // MariaDB uses its own TLS mode numbers: 1 becomes 2, 2 becomes 4, and every other value
        // becomes 0. Example: tLSMode 2 maps to 4 and keeps the third key path; tLSMode 1 maps to
        // 2 and blanks it.
        if (connection.Driver() == SQLDriver.MariaDB)
        {
            tlsMode = tlsMode switch
            {
                1 => 2,
                2 => 4,
                _ => 0
            };
            if (tlsMode != 4 && paths.Count > 2) paths[2] = "";
        }

        var otherOptions = connection.GetOtherOptions();
        return new SyncCredentials
        {
            User = connection.GetTrimmedDatabaseUser(),
            Password = password,
            TlsMode = tlsMode,
            TlsKeyPaths = paths,
            EnableCleartextPlugin = otherOptions.Contains("LIBMYSQL_ENABLE_CLEARTEXT_PLUGIN"),
            TlsNegotiation = connection.tLSNegotiation,
            DisableChannelBinding = otherOptions.Contains("DISABLE_PGCHANNELBINDING")
        };
    }

    /// <summary>
    /// Endpoint for connecting straight to the database host and port.
    /// </summary>
    public static SyncEndpoint SyncDirectEndpoint(this Connection connection)
    {
        return new SyncEndpoint.Tcp(connection.GetTrimmedDatabaseHost(), connection.GetDatabasePort().ToString());
    }

    /// <summary>
    /// Same port as the direct endpoint, but with the connection's tunnel host in place of the
    /// database host.
    /// </summary>
    public static SyncEndpoint SyncHostEndpoint(this Connection connection)
    {
        return new SyncEndpoint.Tcp(connection.GetDatabaseTunnelHost(), connection.GetDatabasePort().ToString());
    }

    /// <summary>
    /// Runs the command through cmd.exe /C and returns its standard output, trimmed. Any exception
    /// while starting the process or reading its output gives an empty password.
    /// </summary>
    private static string RunPasswordCommand(string command)
    {
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "cmd.exe",
                Arguments = "/C " + command,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };
            process.Start();
            // Standard error is drained asynchronously so that a child writing a lot to it cannot
            // block while standard output is read to its end.
            process.BeginErrorReadLine();
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return output;
        }
        catch
        {
            return "";
        }
    }
}

/// <summary>File in a selected sync folder.</summary>
internal sealed record SyncFolderFile(string Name, string Path, long Size);

internal static class SyncDumpFile
{
    /// <summary>
    /// Default number of leading bytes that Head reads for Format to classify.
    /// </summary>
    public const int HeadLength = 64 * 1024;
    /// <summary>
    /// Temporary names start with a dot, so Files skips them when listing a folder.
    /// </summary>
    public const string TemporarySuffix = ".melsavel-sync-tmp";

    /// <summary>
    /// Extensions that DatabaseName strips and IsDumpExtension accepts. The set is broader than
    /// CommonExtensions and adds compression, archive and plain-text extensions.
    /// </summary>
    private static readonly HashSet<string> DumpExtensions =
    [
        "gz", "gzip", "sql", "dump", "backup", "bak", "tar", "pgdump", "pg", "psql", "pgsql",
        "mysql", "mysqldump", "txt", "out", "custom"
    ];

    /// <summary>
    /// Extensions that HasCommonExtension accepts and that Files sorts first.
    /// </summary>
    public static readonly IReadOnlyList<string> CommonExtensions =
    [
        "sql", "dump", "backup", "bak", "pgdump", "psql", "pgsql", "mysql", "mysqldump", "custom"
    ];

    /// <summary>
    /// Windows natural string comparison, so numbered names sort by value, for example dump2 before
    /// dump10.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int StrCmpLogicalW(string one, string two);

    /// <summary>Checks the file's extension, looking past a gzip extension to the one before it.</summary>
    public static bool HasCommonExtension(string name)
    {
        // Example: "shop.sql.gz" gives "gz", so the extension before it, "sql", is checked and the
        // result is true.
        var extension = PathExtension(name).ToLowerInvariant();
        if (extension is "gz" or "gzip")
            extension = PathExtension(DeletingPathExtension(name)).ToLowerInvariant();
        return CommonExtensions.Contains(extension);
    }

    /// <summary>
    /// Returns the text after the last dot. It returns an empty string when there is no dot, the
    /// name ends with a dot, the extension contains a space, or only dots come before it. Example:
    /// ".bashrc" and "a. b" both give an empty extension; "a.sql" gives "sql".
    /// </summary>
    private static string PathExtension(string name)
    {
        var dot = name.LastIndexOf('.');
        if (dot < 0) return "";
        var extension = name[(dot + 1)..];
        if (extension.Length == 0 || extension.IndexOf(' ') >= 0 || name[..dot].All(character => character == '.')) return "";
        return extension;
    }

    /// <summary>
    /// Removes the extension that PathExtension finds, together with its dot; a name without one is
    /// returned unchanged.
    /// </summary>
    private static string DeletingPathExtension(string name)
    {
        var extension = PathExtension(name);
        return extension.Length == 0 ? name : name[..^(extension.Length + 1)];
    }

    /// <summary>
    /// Lists the visible regular files of a folder with their sizes, or returns null when the
    /// folder itself cannot be enumerated. A single file that cannot be inspected is left out
    /// instead of failing the whole listing.
    /// </summary>
    public static List<SyncFolderFile> Files(string folder)
    {
        var result = new List<SyncFolderFile>();
        try
        {
            foreach (var path in Directory.EnumerateFiles(folder))
            {
                var name = Path.GetFileName(path);
                // Dot names are skipped, including the temporary files named by TemporaryName and
                // UniqueTemporaryName.
                if (name.StartsWith(".", StringComparison.Ordinal)) continue;
                long size;
                try
                {
                    var information = new FileInfo(path);
                    var attributes = information.Attributes;
                    if ((attributes & (FileAttributes.Hidden | FileAttributes.Directory)) != 0) continue;
                    // For a reparse point the size comes from an opened stream, which reports the
                    // target's length rather than the link entry's.
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        using (var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                                   FileShare.Read | FileShare.Write | FileShare.Delete))
                            size = file.Length;
                    else
                        size = information.Length;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                      or NotSupportedException or System.Security.SecurityException)
                {
                    continue;
                }

                result.Add(new SyncFolderFile(name, path, size));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or ArgumentException or System.Security.SecurityException)
        {
            return null;
        }

        // Files with a common dump extension come first; within each group, names follow natural
        // order.
        result.Sort((one, two) =>
        {
            var oneCommon = HasCommonExtension(one.Name);
            if (oneCommon != HasCommonExtension(two.Name)) return oneCommon ? -1 : 1;
            return StrCmpLogicalW(one.Name, two.Name);
        });
        return result;
    }

    public static string DisplayPath(string path)
    {
        return path;
    }

    /// <summary>
    /// Derives a database name from a file name by stripping trailing dump extensions, or else a
    /// single final extension. Example: "shop.sql.gz" loses "gz" and then "sql" to give "shop".
    /// "shop.v2" has no dump extension, so ".v2" is dropped. In ".gz" the dot is at index 0, so the
    /// name is returned unchanged.
    /// </summary>
    public static string DatabaseName(string fileName)
    {
        var trimmed = fileName;
        var removedCompression = false;
        while (trimmed.LastIndexOf('.') is var dot and > 0)
        {
            var extension = trimmed[(dot + 1)..].ToLowerInvariant();
            if (!DumpExtensions.Contains(extension)) break;
            trimmed = trimmed[..dot];
            removedCompression = true;
        }

        if (!removedCompression && trimmed.LastIndexOf('.') is var finalDot and > 0) trimmed = trimmed[..finalDot];
        return trimmed.Length == 0 ? fileName : trimmed;
    }

    /// <summary>
    /// Builds a dump file name for a database. Characters invalid in file names become '-', and
    /// leading dots are dropped so Files does not skip the result. An empty result becomes
    /// "database". The extension is .dump for PostgreSQL and .sql otherwise. Example: "a/b" on
    /// PostgreSQL gives "a-b.dump".
    /// </summary>
    public static string FileName(string database, SyncEngine engine)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(database.Select(character => invalid.Contains(character) ? '-' : character).ToArray());
        while (safe.StartsWith(".", StringComparison.Ordinal)) safe = safe[1..];
        if (safe.Length == 0) safe = "database";
        return safe + (engine == SyncEngine.PostgreSQL ? ".dump" : ".sql");
    }

    /// <summary>
    /// Returns the first name equal to name after invariant lowercasing of both, or null when none
    /// matches.
    /// </summary>
    public static string MatchingFile(string name, IEnumerable<string> names)
    {
        var lowered = name.ToLowerInvariant();
        return names.FirstOrDefault(item => item.ToLowerInvariant() == lowered);
    }

    /// <summary>
    /// Returns the first name of the form stem_N plus extension, starting at N = 2, that matches no
    /// taken name, ignoring case. The name is split at its last dot, provided that dot is not the
    /// first character. Example: "shop.sql" with "shop_2.sql" taken gives "shop_3.sql";
    /// "shop.sql.gz" gives "shop.sql_2.gz".
    /// </summary>
    public static string KeepBothFileName(string name, IReadOnlyList<string> taken)
    {
        var stem = name;
        var extension = "";
        if (name.LastIndexOf('.') is var dot and > 0)
        {
            stem = name[..dot];
            extension = name[dot..];
        }

        for (var number = 2;; number++)
        {
            var candidate = stem + "_" + number.ToString(CultureInfo.InvariantCulture) + extension;
            if (MatchingFile(candidate, taken) == null) return candidate;
        }
    }

    public static string TemporaryName(string name)
    {
        return "." + name + TemporarySuffix;
    }

    /// <summary>
    /// An uppercase GUID makes repeated calls for the same name give distinct temporary names.
    /// </summary>
    public static string UniqueTemporaryName(string name)
    {
        return "." + name + "." + Guid.NewGuid().ToString("D").ToUpperInvariant() + TemporarySuffix;
    }

    /// <summary>
    /// Case-insensitive check of an extension, given without its dot, against DumpExtensions.
    /// </summary>
    public static bool IsDumpExtension(string ext)
    {
        return DumpExtensions.Contains(ext.ToLowerInvariant());
    }

    /// <summary>
    /// Checks for the two gzip magic bytes at the start of head.
    /// </summary>
    public static bool IsGzip(byte[] head)
    {
        return head.Length >= 2 && head[0] == 0x1F && head[1] == 0x8B;
    }

    // PostgreSQL tar dumps are told apart from other tar files by their table of contents, so they are classified
    // before other tar files and compressed formats are rejected.
    public static SyncDumpFormat Format(byte[] head, string name)
    {
        var bytes = head;
        // An empty head means an empty file, which is reported as Unknown with the file's name.
        if (bytes.Length == 0) return SyncDumpFormat.Unknown(string.Format(Localizer.Localized("Sync_file_is_empty"), (object)name));
        // A PGDMP header counts as a PostgreSQL archive, unless byte 10 is 5, which is reported
        // with the directory-format message.
        if (StartsWith(bytes, Encoding.ASCII.GetBytes("PGDMP")))
        {
            if (bytes.Length > 10 && bytes[10] == 5)
                return SyncDumpFormat.Unknown(string.Format(Localizer.Localized("Sync_file_directory_format"), (object)name));
            return SyncDumpFormat.PostgreSQLArchive;
        }

        // A tar header has "ustar" at offset 257. Its first entry name, read up to the first NUL
        // within 100 bytes, must be toc.dat for the file to count as a PostgreSQL dump.
        if (bytes.Length >= 262 &&
            bytes.Skip(257).Take(5).SequenceEqual("ustar"u8.ToArray()))
        {
            var toc = bytes.Take(100).TakeWhile(value => value != 0).ToArray();
            if (toc.AsSpan().SequenceEqual("toc.dat"u8))
                return SyncDumpFormat.PostgreSQLArchive;
            return SyncDumpFormat.Unknown(string.Format(Localizer.Localized("Sync_file_other_tar"), (object)name));
        }

        (byte[] Signature, string Format)[] compressed =
        [
            ([0x50, 0x4B, 0x03, 0x04], "zip"),
            ("BZh"u8.ToArray(), "bzip2"),
            ([0xFD, 0x37, 0x7A, 0x58, 0x5A, 0x00], "xz"),
            ([0x28, 0xB5, 0x2F, 0xFD], "zstd"),
            ([0x04, 0x22, 0x4D, 0x18], "lz4")
        ];
        // The listed compressed formats are rejected by name; gzip is not among them.
        foreach (var item in compressed)
            if (StartsWith(bytes, item.Signature))
                return SyncDumpFormat.Unknown(string.Format(Localizer.Localized("Sync_file_compressed_with"), (object)name, (object)item.Format));

        // Any NUL byte in the head is taken as binary content and rejected as not a dump.
        if (Array.IndexOf(bytes, (byte)0) >= 0)
            return SyncDumpFormat.Unknown(string.Format(Localizer.Localized("Sync_file_not_a_dump"), (object)name));
        // Splits on every kind of line break, drops empty lines, and keeps at most 200 lines for
        // the checks below.
        var lines = SyncSwiftText.Decode(bytes, 0, bytes.Length)
            .Split(['\n', '\r', '\u000B', '\u000C', '\u0085', '\u2028', '\u2029'], StringSplitOptions.RemoveEmptyEntries)
            .Take(200).ToList();
        // Read the whole first 20 lines for PostgreSQL before looking for SQL on any of them.
        foreach (var line in lines.Take(20))
            if (line.StartsWith("-- PostgreSQL database dump", StringComparison.Ordinal) ||
                line.StartsWith("-- PostgreSQL database cluster dump", StringComparison.Ordinal))
                return SyncDumpFormat.PostgreSQLText;
        // Only the first line that is neither blank nor a comment decides. A block comment or a
        // known SQL keyword gives SqlText, and anything else gives Unknown with the line's first
        // 40 characters. If every line is a comment, the file is taken as SqlText.
        foreach (var item in lines)
        {
            var line = item.TrimStart([' ', '\t', '\uFEFF']);
            if (line.Length == 0 || line.StartsWith("--", StringComparison.Ordinal) || line.StartsWith("#", StringComparison.Ordinal)) continue;
            if (line.StartsWith("/*", StringComparison.Ordinal)) return SyncDumpFormat.SqlText;
            // The keyword is the run of letters at the start of the trimmed line, uppercased.
            // Example: "  insert into t" gives INSERT, which is in the set.
            var keyword = line[..SyncSwiftText.PrefixLength(line, 0, (value, index, length) => SyncSwiftText.IsLetter(value, index))].ToUpperInvariant();
            HashSet<string> sql =
            [
                "CREATE", "INSERT", "DROP", "SET", "LOCK", "UNLOCK", "ALTER", "USE", "BEGIN", "START", "COMMIT",
                "DELIMITER", "UPDATE", "DELETE", "REPLACE", "SELECT", "GRANT", "TRUNCATE", "RENAME", "CALL", "DO",
                "COMMENT", "WITH", "VALUES", "SAVEPOINT", "ROLLBACK", "PREPARE", "EXECUTE", "DEALLOCATE", "FLUSH", "SOURCE"
            ];
            if (sql.Contains(keyword)) return SyncDumpFormat.SqlText;
            return SyncDumpFormat.Unknown(string.Format(Localizer.Localized("Sync_file_not_sql"), (object)name, (object)SyncSwiftText.Prefix(line, 40)));
        }

        return SyncDumpFormat.SqlText;
    }

    public static readonly IReadOnlyList<string> SandboxLinePrefixes =
        ["/*M!999999\\-", "/*!999999\\-"];

    /// <summary>
    /// Byte prefix test; an array shorter than the prefix never matches.
    /// </summary>
    private static bool StartsWith(byte[] bytes, byte[] prefix)
    {
        if (bytes.Length < prefix.Length) return false;
        for (var i = 0; i < prefix.Length; i++)
            if (bytes[i] != prefix[i])
                return false;
        return true;
    }

    /// <summary>
    /// Estimates the decompressed size from the last four bytes of the gzip footer, which hold that
    /// size modulo 2^32. It adds 2^32 until the value reaches nine tenths of size minus 64.
    /// Example: size 5,000,000,000 and a footer value of 705,032,704 give a threshold of
    /// 4,499,999,936, and one addition yields 5,000,000,000. With fewer than four bytes, size is
    /// returned.
    /// </summary>
    public static long GzipDecompressedSize(byte[] tail, long size)
    {
        if (tail.Length < 4) return size;
        var index = tail.Length - 4;
        var length = (long)tail[index] | tail[index + 1] << 8 | (long)tail[index + 2] << 16 | (long)tail[index + 3] << 24;
        while (length < size / 10 * 9 - 64) length += 0x1_0000_0000;
        return length;
    }

    /// <summary>Opens a file for reading while others may still write to or delete it.</summary>
    private static FileStream OpenForReading(string path)
    {
        return new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
    }

    /// <summary>Reads the start of a file. Returns null when it cannot be opened and an empty array when reading fails.</summary>
    public static byte[] Head(string path, int length = HeadLength)
    {
        FileStream stream;
        try
        {
            stream = OpenForReading(path);
        }
        catch (Exception error) when (IsFileError(error))
        {
            return null;
        }

        using (stream)
        {
            var bytes = new byte[length];
            var filled = 0;
            try
            {
                // Reads in a loop because a single Read may return fewer bytes than asked for; the
                // array is shrunk when the file is shorter than length.
                while (filled < length)
                {
                    var got = stream.Read(bytes, filled, length - filled);
                    if (got <= 0) break;
                    filled += got;
                }
            }
            catch (Exception error) when (IsFileError(error))
            {
                return [];
            }

            if (filled < length) Array.Resize(ref bytes, filled);
            return bytes;
        }
    }

    /// <summary>
    /// Returns the last length bytes, or the whole file when it is shorter, and null when the file
    /// cannot be opened or read.
    /// </summary>
    public static byte[] Tail(string path, long length)
    {
        try
        {
            using var stream = OpenForReading(path);
            var size = stream.Length;
            stream.Seek(size > length ? size - length : 0, SeekOrigin.Begin);
            var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
        catch (Exception error) when (IsFileError(error))
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the whole file in one-megabyte chunks to gather the facts needed to label an .sql file. Pass a
    /// cancellation callback from background callers. It returns false when reading fails or the callback cancels
    /// the scan.
    /// </summary>
    public static bool ScanSQL(string path, SyncDumpFileFacts facts, Func<bool> isCancelled = null)
    {
        FileStream stream;
        try
        {
            stream = OpenForReading(path);
        }
        catch (Exception error) when (IsFileError(error))
        {
            return false;
        }

        using (stream)
        {
            var scanner = new SQLScanner();
            var buffer = new byte[1024 * 1024];
            while (true)
            {
                // Cancellation is checked before each one-megabyte read, so a cancel takes effect
                // within one chunk.
                if (isCancelled != null && isCancelled()) return false;
                int read;
                try
                {
                    read = stream.Read(buffer, 0, buffer.Length);
                }
                catch (Exception error) when (IsFileError(error))
                {
                    return false;
                }

                if (read <= 0) break;
                scanner.Feed(buffer, 0, read);
            }

            // Facts are filled only after the whole file has been read, so a false return leaves
            // them untouched by this call.
            scanner.Finish(facts);
            return true;
        }
    }

    /// <summary>
    /// Exception types that Head, Tail and ScanSQL treat as ordinary file failures; any other
    /// exception propagates.
    /// </summary>
    internal static bool IsFileError(Exception exception)
    {
        return exception
            is IOException
            or UnauthorizedAccessException
            or NotSupportedException
            or ArgumentException
            or System.Security.SecurityException;
    }
}

/// <summary>
/// Decodes a gzip file member by member, checking each member's footer to find where the next one starts and
/// reporting data that follows the last member.
/// </summary>
internal sealed class SyncGzipReader : IDisposable
{
    // Bounds the footer search and sizes the file buffer.
    private const int TrailerWindow = 64 * 1024;
    /// <summary>
    /// Standard reflected CRC-32 table, matching the checksum stored in gzip footers.
    /// </summary>
    private static readonly uint[] CrcTable = MakeCrcTable();

    private readonly FileStream file;
    /// <summary>
    /// File length, read once at construction; a member footer that ends at this length marks the
    /// end of the data.
    /// </summary>
    private readonly long length;
    private GZipStream gzip;
    /// <summary>
    /// Offset of the current member's header; the footer search never starts before this offset
    /// plus 10 bytes, the fixed gzip header size.
    /// </summary>
    private long memberStart;
    /// <summary>
    /// Decompressed bytes of the current member, compared modulo 2^32 with the footer's size field.
    /// </summary>
    private long memberSize;
    /// <summary>
    /// Running CRC of the current member's output; it is reset to all ones for each member and
    /// inverted when compared.
    /// </summary>
    private uint crc = 0xFFFFFFFF;
    /// <summary>
    /// Set after the last member or on failure; Read then returns 0 at once.
    /// </summary>
    private bool ended;

    public string Failure { get; private set; }

    /// <summary>
    /// Opens the file shared so that others can keep writing to or deleting it, and closes it again
    /// if the decoder cannot be created.
    /// </summary>
    public SyncGzipReader(string path)
    {
        file = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, TrailerWindow);
        try
        {
            length = file.Length;
            gzip = new GZipStream(file, CompressionMode.Decompress, leaveOpen: true);
        }
        catch
        {
            file.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns 0 at the end of the data and also when decoding fails; callers must check Failure even when the
    /// output looks complete.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        // A zero count returns 0 without reading and without ending the stream.
        if (count == 0) return 0;
        // Each pass either returns decoded bytes or, when the current member is used up, moves to
        // the next member and decodes again.
        while (!ended)
        {
            int got;
            try
            {
                got = gzip.Read(buffer, offset, count);
            }
            catch (Exception error) when (error is InvalidDataException or IOException or NotSupportedException
                                              or UnauthorizedAccessException)
            {
                return Fail(error.Message);
            }

            if (got > 0)
            {
                var next = crc;
                // Updates the CRC-32 over exactly the bytes just written to buffer.
                for (var i = offset; i < offset + got; i++)
                    next = (CrcTable[((int)next ^ buffer[i]) & 0xFF] ^ next >> 8);
                crc = next;
                memberSize += got;
                return got;
            }

            // The decoder may have read past the member's end, so it is discarded and the next
            // member is located from the footer instead of from the file position.
            gzip.Dispose();
            long found;
            try
            {
                found = NextMember();
            }
            catch (Exception error) when (error is IOException or NotSupportedException)
            {
                return Fail(error.Message);
            }

            // NextMember returns -1 both at the end and on failure; Failure tells the two apart.
            if (Failure != null) return 0;
            if (found < 0)
            {
                ended = true;
                return 0;
            }

            // A fresh decoder starts at the next member's header, with the CRC and size reset.
            file.Seek(found, SeekOrigin.Begin);
            memberStart = found;
            crc = 0xFFFFFFFF;
            memberSize = 0;
            gzip = new GZipStream(file, CompressionMode.Decompress, leaveOpen: true);
        }

        return 0;
    }

    private int Fail(string message)
    {
        ended = true;
        Failure = message;
        return 0;
    }

    /// <summary>
    /// Each member's footer holds the CRC and size of the data before it, so it is searched for near the current
    /// position. Returns the next member's offset, or -1 at the end of the file or when Failure is set.
    /// </summary>
    private long NextMember()
    {
        // The window starts up to TrailerWindow + 8 bytes before the current position, but not
        // before the header, and ends 8 bytes past it. Two more bytes are read so the next
        // member's magic bytes can be checked. Example: at position 100,000 with memberStart 0 in
        // a longer file, bytes 34,456 up to 100,010 are read.
        var position = file.Position;
        var minimum = Math.Max(memberStart + 10, position - TrailerWindow - 8);
        var end = Math.Min(length, position + 8);
        var bytes = new byte[Math.Max(0, end - minimum + 2)];
        var filled = 0;
        // A window shorter than one footer cannot hold a match, so nothing is read and the search
        // fails.
        if (end - minimum >= 8)
        {
            file.Seek(minimum, SeekOrigin.Begin);
            while (filled < bytes.Length)
            {
                var got = file.Read(bytes, filled, bytes.Length - filled);
                if (got <= 0) break;
                filled += got;
            }
        }

        // Looks for the footer of the member that was just read.
        var wantedCrc = ~crc;
        var wantedSize = (uint)memberSize;
        var garbageFollows = false;
        // Every offset is tried. A match followed by the gzip magic bytes is the next member, and
        // a match that ends at the file's end is the last member. A match followed by anything
        // else is remembered while later offsets are still tried.
        for (var index = 0; index + 8 <= filled; index++)
        {
            if (BitConverter.ToUInt32(bytes, index) != wantedCrc || BitConverter.ToUInt32(bytes, index + 4) != wantedSize)
                continue;
            var next = minimum + index + 8;
            if (next >= length) return -1;
            if (index + 10 <= filled && bytes[index + 8] == 0x1F && bytes[index + 9] == 0x8B)
                return next;
            garbageFollows = true;
        }

        // A footer followed only by other data reports trailing garbage; no match at all reports
        // an unexpected end of file.
        Fail(garbageFollows ? "trailing garbage ignored" : "unexpected end of file");
        return -1;
    }

    private static uint[] MakeCrcTable()
    {
        var result = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var next = i;
            for (var j = 0; j < 8; j++)
                next = (next & 1) != 0 ? 0xEDB88320 ^ next >> 1 : next >> 1;
            result[i] = next;
        }

        return result;
    }

    /// <summary>
    /// The decoder leaves the file open, so both are disposed here, the decoder first.
    /// </summary>
    public void Dispose()
    {
        gzip.Dispose();
        file.Dispose();
    }
}
