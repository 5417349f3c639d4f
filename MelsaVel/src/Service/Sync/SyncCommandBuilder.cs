using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MelsaVel.Source.Service.Sync;

/// <summary>
/// Builds the command lines of the dump and restore tools, and decides which texts can be
/// handed to a tool or a native library as they are.
/// </summary>
internal static partial class SyncCommandBuilder
{
    /// <summary>True when every character is 7-bit ASCII.</summary>
    public static bool IsAscii(string text)
    {
        if (text == null) return true;
        foreach (var c in text)
        {
            if (c > 0x7F) return false;
        }
        return true;
    }

    /// <summary>
    /// The code page a native program reads its arguments and paths in: the system's ANSI code
    /// page on Windows, UTF-8 elsewhere.
    /// </summary>
    public static Encoding CodePage
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return new UTF8Encoding(false, true);
            try
            {
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                return Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.ANSICodePage,
                    EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            }
            catch (Exception)
            {
                return Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
            }
        }
    }

    /// <summary>True when the text survives a round trip through the code page.</summary>
    public static bool IsCodePageText(string text)
    {
        if (IsAscii(text)) return true;
        try
        {
            var encoding = CodePage;
            return encoding.GetString(encoding.GetBytes(text)) == text;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>The text percent-encoded byte by byte in the encoding; unreserved URI characters stay as they are.</summary>
    public static string PercentEncoded(string text, Encoding encoding)
    {
        var builder = new StringBuilder();
        foreach (var b in encoding.GetBytes(text ?? ""))
        {
            var c = (char)b;
            if (b < 0x80 && (char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_' || c == '~'))
                builder.Append(c);
            else
                builder.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return builder.ToString();
    }
}

internal static partial class SyncCommandBuilder
{
    /// <summary>
    /// True when names in this PostgreSQL encoding must be handed to the tools as the server's
    /// own bytes: every server encoding except UTF8.
    /// </summary>
    public static bool NeedsServerCodes(string encoding) =>
        !string.IsNullOrEmpty(encoding) && !string.Equals(encoding, "UTF8", StringComparison.OrdinalIgnoreCase);
}

internal static partial class SyncCommandBuilder
{
    /// <summary>
    /// The text as a tool receives it. A tool on this PC reads its arguments in the code page, so
    /// text the code page cannot hold cannot be passed; a tool on a host reads UTF-8.
    /// </summary>
    public static string ToolText(string text, SyncToolPlace place)
    {
        if (place == SyncToolPlace.PC && !IsCodePageText(text)) throw new SyncUnpassableTextException(text);
        return text;
    }

    /// <summary>The bundled mysqldump of a tool version.</summary>
    public static string MySQLDumpExecutable(string version) => "dump_" + version + ".exe";

    /// <summary>
    /// A postgresql:// connection URI. The database is spelled by its server bytes when they are
    /// given (hex), else as UTF-8; parameter values are spelled in the code page the tool reads.
    /// </summary>
    public static string PostgreSQLURI(SyncEndpoint.Tcp endpoint, string database, string user, List<(string Name, string Value)> parameters, string databaseBytes)
    {
        var builder = new StringBuilder("postgresql://");
        if (!string.IsNullOrEmpty(user)) builder.Append(PercentEncoded(user, Encoding.UTF8)).Append('@');
        var host = endpoint.Host ?? "";
        builder.Append(host.Contains(':') && !host.StartsWith("[", StringComparison.Ordinal) ? "[" + host + "]" : PercentEncoded(host, Encoding.UTF8));
        if (!string.IsNullOrEmpty(endpoint.Port)) builder.Append(':').Append(endpoint.Port);
        builder.Append('/');
        if (!string.IsNullOrEmpty(databaseBytes))
        {
            for (var index = 0; index + 1 < databaseBytes.Length; index += 2)
                builder.Append('%').Append(databaseBytes, index, 2);
        }
        else
        {
            builder.Append(PercentEncoded(database ?? "", Encoding.UTF8));
        }
        var separator = '?';
        foreach (var (name, value) in parameters)
        {
            builder.Append(separator).Append(PercentEncoded(name, Encoding.UTF8)).Append('=').Append(PercentEncoded(value ?? "", IsCodePageText(value) ? CodePage : Encoding.UTF8));
            separator = '&';
        }
        return builder.ToString();
    }

    /// <summary>
    /// A TLS key or certificate whose path the tool cannot open, copied as a secret file into the
    /// ASCII folder under <paramref name="name"/>; the path the tool gets instead.
    /// </summary>
    public static string ToolTLSFile(string path, string name, string folder, List<SyncSecretFile> secretFiles)
    {
        var copy = System.IO.Path.Combine(folder, name);
        secretFiles.Add(new SyncSecretFile(copy, System.IO.File.ReadAllText(path)));
        return copy;
    }
}

internal static partial class SyncCommandBuilder
{
    private static readonly string[] SSLModes = ["prefer", "disable", "require", "allow", "verify-ca", "verify-full"];

    /// <summary>The first database or object name a tool on this PC could not be given; null when all can.</summary>
    public static string UnpassableName(SyncToolSpec tool)
    {
        if (!IsCodePageText(tool.Database)) return tool.Database;
        foreach (var item in tool.Objects)
        {
            if (!IsCodePageText(item.Object.Schema)) return item.Object.Schema;
            if (!IsCodePageText(item.Object.Name)) return item.Object.Name;
        }
        return null;
    }

    /// <summary>
    /// The dump of the spec's database into <paramref name="output"/>: pg_dump in the custom
    /// format, or mysqldump into a result file, with the credentials in secret files of the folder.
    /// </summary>
    public static SyncToolInvocation Dump(SyncToolSpec tool, SyncEndpoint endpoint, SyncCredentials credentials, string output, string folder, string applicationName, SyncToolPlace place, string asciiFolder)
    {
        var environment = new Dictionary<string, string>();
        var secretFiles = new List<SyncSecretFile>();
        var arguments = new List<string>();
        if (!tool.Engine.IsMySQLFamily())
        {
            arguments.Add("--format=custom");
            arguments.Add("--file=" + output);
            arguments.Add("--no-password");
            arguments.AddRange(tool.Options.PostgreSQLArguments);
            foreach (var item in tool.Objects) arguments.Add(item.Flag + "=" + PostgreSQLPattern(item.Object, place));
            arguments.Add("--dbname=" + PostgreSQLConnection(tool, endpoint, credentials, applicationName, place, folder, asciiFolder, environment, secretFiles));
            return Invocation("dump_" + tool.Tool + ".exe", arguments, environment, secretFiles, folder);
        }

        arguments.AddRange(MySQLConnection(endpoint, credentials, place, folder, asciiFolder, environment, secretFiles));
        arguments.AddRange(tool.Options.MySQLArguments(tool.IncludeRoutines));
        arguments.AddRange(tool.Options.MySQLFlagArguments);
        if (tool.SetGTIDPurgedOff) arguments.Add("--set-gtid-purged=OFF");
        if (tool.ColumnStatisticsOff) arguments.Add("--column-statistics=0");
        arguments.Add("--default-character-set=utf8mb4");
        arguments.Add("--result-file=" + output);
        arguments.Add(ToolText(tool.Database, place));
        foreach (var item in tool.Objects) arguments.Add(ToolText(item.Object.Name, place));
        return Invocation(MySQLDumpExecutable(tool.Tool), arguments, environment, secretFiles, folder);
    }

    /// <summary>
    /// The restore of <paramref name="input"/> into the spec's database: pg_restore in one
    /// transaction (following the list file when there is one), or the mysql client reading the file.
    /// </summary>
    public static SyncToolInvocation Restore(SyncToolSpec tool, SyncEndpoint endpoint, SyncCredentials credentials, string input, string listFile, string folder, string applicationName, SyncToolPlace place, string asciiFolder)
    {
        var environment = new Dictionary<string, string>();
        var secretFiles = new List<SyncSecretFile>();
        var arguments = new List<string>();
        if (!tool.Engine.IsMySQLFamily())
        {
            arguments.Add("--no-password");
            arguments.Add("--clean");
            arguments.Add("--if-exists");
            arguments.Add("--single-transaction");
            if (listFile != null) arguments.Add("--use-list=" + listFile);
            arguments.Add("--dbname=" + PostgreSQLConnection(tool, endpoint, credentials, applicationName, place, folder, asciiFolder, environment, secretFiles));
            arguments.Add(input);
            return Invocation("restore_" + tool.Tool + ".exe", arguments, environment, secretFiles, folder);
        }

        arguments.AddRange(MySQLConnection(endpoint, credentials, place, folder, asciiFolder, environment, secretFiles));
        arguments.Add("--default-character-set=utf8mb4");
        arguments.Add("--binary-mode");
        if (tool.SetNamesOnConnect) arguments.Add("--init-command=SET NAMES utf8mb4");
        arguments.Add(ToolText(tool.Database, place));
        return Invocation("restore_" + tool.Tool + ".exe", arguments, environment, secretFiles, folder) with { StdinFile = input };
    }

    /// <summary>pg_restore writing the archive's table of contents into the list file.</summary>
    public static SyncToolInvocation RestoreList(SyncToolSpec tool, string input, string listFile, string folder) =>
        Invocation("restore_" + tool.Tool + ".exe", new List<string> { "--list", "--file=" + listFile, input }, new Dictionary<string, string>(), new List<SyncSecretFile>(), folder);

    private static SyncToolInvocation Invocation(string executable, List<string> arguments, Dictionary<string, string> environment, List<SyncSecretFile> secretFiles, string folder) => new SyncToolInvocation
    {
        Executable = executable,
        Arguments = arguments,
        Environment = environment,
        SecretFiles = secretFiles,
        WorkingDirectory = folder,
    };

    private static string Join(string folder, string name, SyncToolPlace place) =>
        place == SyncToolPlace.Host ? folder.TrimEnd('/') + "/" + name : System.IO.Path.Combine(folder, name);

    /// <summary>A pg_dump pattern naming exactly the object: each part double-quoted.</summary>
    private static string PostgreSQLPattern(SyncObjectName name, SyncToolPlace place)
    {
        string Quoted(string part) => "\"" + ToolText(part, place).Replace("\"", "\"\"") + "\"";
        return name.Schema.Length == 0 ? Quoted(name.Name) : Quoted(name.Schema) + "." + Quoted(name.Name);
    }

    private static string PostgreSQLConnection(SyncToolSpec tool, SyncEndpoint endpoint, SyncCredentials credentials, string applicationName, SyncToolPlace place, string folder, string asciiFolder, Dictionary<string, string> environment, List<SyncSecretFile> secretFiles)
    {
        var parameters = new List<(string Name, string Value)>();
        if (credentials.TlsMode >= 0 && credentials.TlsMode < SSLModes.Length) parameters.Add(("sslmode", SSLModes[credentials.TlsMode]));
        if (credentials.TlsMode != 1)
        {
            string[] names = ["sslkey", "sslcert", "sslrootcert"];
            for (var index = 0; index < Math.Min(names.Length, credentials.TlsKeyPaths.Count); index++)
            {
                var path = credentials.TlsKeyPaths[index];
                if (path.Length == 0 || !System.IO.File.Exists(path)) continue;
                // A tool on a host gets its own copy; one here reads the file where it is when it can.
                parameters.Add((names[index], place == SyncToolPlace.PC && IsCodePageText(path) ? path
                    : place == SyncToolPlace.Host ? AddSecret(Join(folder, names[index], place), path, secretFiles)
                    : ToolTLSFile(path, names[index], asciiFolder ?? folder, secretFiles)));
            }
        }
        if (!string.IsNullOrEmpty(applicationName)) parameters.Add(("application_name", applicationName));
        if (credentials.TlsNegotiation == 1) environment["PGSSLNEGOTIATION"] = "direct";
        if (credentials.DisableChannelBinding) environment["PGCHANNELBINDING"] = "disable";
        Schedules.BackupDumpCommand.PostgreSQLPassword(credentials.Password, folder, environment, secretFiles);
        if (place == SyncToolPlace.Host && secretFiles.LastOrDefault() is { } written && written.Path.EndsWith("pgpass", StringComparison.Ordinal))
        {
            secretFiles[secretFiles.Count - 1] = written with { Path = Join(folder, "pgpass", place) };
        }
        return PostgreSQLURI(endpoint as SyncEndpoint.Tcp ?? new SyncEndpoint.Tcp("", ""), tool.Database, credentials.User, parameters, tool.DatabaseBytes);
    }

    private static IEnumerable<string> MySQLConnection(SyncEndpoint endpoint, SyncCredentials credentials, SyncToolPlace place, string folder, string asciiFolder, Dictionary<string, string> environment, List<SyncSecretFile> secretFiles)
    {
        var secrets = place == SyncToolPlace.PC && asciiFolder != null ? asciiFolder : folder;
        var optionFile = Join(secrets, "my.cnf", place);
        secretFiles.Add(new SyncSecretFile(optionFile, Schedules.BackupDumpCommand.MySQLOptionFile(credentials.User, credentials.Password)));
        // A login file that is never written keeps saved login paths from adding credentials.
        environment["MYSQL_TEST_LOGIN_FILE"] = Join(secrets, "no-login.cnf", place);
        var arguments = new List<string> { "--defaults-file=" + optionFile };
        if (credentials.EnableCleartextPlugin) arguments.Add("--enable-cleartext-plugin");
        arguments.Add(credentials.TlsMode switch
        {
            1 => "--ssl-mode=DISABLED",
            2 => "--ssl-mode=REQUIRED",
            4 => "--ssl-mode=VERIFY_CA",
            5 => "--ssl-mode=VERIFY_IDENTITY",
            _ => "--ssl-mode=PREFERRED",
        });
        if (credentials.TlsMode != 1)
        {
            string[] names = ["ssl-key", "ssl-cert", "ssl-ca"];
            for (var index = 0; index < Math.Min(names.Length, credentials.TlsKeyPaths.Count); index++)
            {
                var path = credentials.TlsKeyPaths[index];
                if (path.Length == 0 || !System.IO.File.Exists(path)) continue;
                arguments.Add("--" + names[index] + "=" + (place == SyncToolPlace.PC && IsCodePageText(path) ? path : AddSecret(Join(secrets, names[index], place), path, secretFiles)));
            }
        }
        switch (endpoint)
        {
            case SyncEndpoint.Tcp tcp:
                arguments.Add("--host=" + tcp.Host);
                arguments.Add("--port=" + tcp.Port);
                break;
            case SyncEndpoint.Socket socket:
                arguments.Add("--socket=" + socket.Path);
                break;
        }
        return arguments;
    }

    private static string AddSecret(string copy, string path, List<SyncSecretFile> secretFiles)
    {
        secretFiles.Add(new SyncSecretFile(copy, System.IO.File.ReadAllText(path)));
        return copy;
    }
}
