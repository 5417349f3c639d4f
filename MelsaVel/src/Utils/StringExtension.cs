/*
 * Small string helpers that read a version number from the second space-separated token, add or
 * remove a leading '#', and detect or replace line breaks.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Windows.Media.Media3D;

namespace MelsaVel.Source.Utils;

public static class StringExtension
{
    /// <summary>
    /// Takes the second space-separated token, keeps its first three characters and removes dots:
    /// "X 5.7.40" gives 57, so true, while "X 8.0.1" gives 80, so false. Tokens of three characters
    /// or fewer, such as "8.0", return false, and a non-numeric prefix makes int.Parse throw
    /// FormatException.
    /// </summary>
    public static bool IsOlderThan8(this string value)
    {
        var values = value.Split(' ');
        if (values.Length > 1)
        {
            var version = values[1];
            if (version.Length > 3)
            {
                version = version.Substring(0, 3).Replace(".","");
                var number = int.Parse(version);
                if (number <= 57)
                {
                        return true;
                }
            }
        }

        return false;
    }
    /// <summary>
    /// Uses the same parsing as IsOlderThan8 with the opposite threshold, so values 58 to 79 pass
    /// neither check.
    /// </summary>
    public static bool Is8(this string value)
    {
        var values = value.Split(' ');
        if (values.Length > 1)
        {
            var version = values[1];
            if (version.Length > 3)
            {
                version = version.Substring(0, 3).Replace(".","");
                var number = int.Parse(version);
                // A value of 80 or more is true, meaning 8.0 and above in this encoding, so
                // "5.7.4" (57) does not pass.
                if (number >= 80)
                {
                        return true;
                }
            }
        }

        return false;
    }

    public static string RemoveNumberSignIfNeeded(this string value)
    {
        if (value.StartsWith("#"))
        {
            // A lone "#" becomes empty rather than being passed on.
            if (value.Length == 1)
            {
                return "";
            }

            return value.DropFirst();
        }

        return value;
    }

    public static string AddNumberSignIfNeeded(this string value)
    {
        if (value.StartsWith("#"))
        {
            return value;
        }

        return $"#{value}";
    }

    public static bool HasLineBreak(this string value)
    {
        // Unicode line and paragraph separators count as breaks too.
        List<string> lineBreaks = ["\r\n", "\r", "\n", "\u2028", "\u2029"];
        foreach (var s in lineBreaks)
        {
            if (value.Contains(s))
            {
                return true;
            }
        }
        return false;
    }

    public static string ReplaceLineBreak(this string value, string replacing)
    {
        // "\r\n" is listed first so a CRLF pair becomes one replacement: "a\r\nb" with " " becomes
        // "a b", not "a  b".
        List<string> lineBreaks = ["\r\n", "\r", "\n", "\u2028", "\u2029"];
        var new_ = value;
        foreach (var s in lineBreaks)
        {
            new_ = new_.Replace(s, replacing);
        }
        return new_;
    }
}
