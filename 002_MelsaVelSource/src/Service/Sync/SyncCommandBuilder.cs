using System;
using System.Collections.Generic;
using System.Globalization;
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
