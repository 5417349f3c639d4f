using System;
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
