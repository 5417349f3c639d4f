/*
 * Adds a semicolon unless the string is null, empty or already ends with one; "a; " still gains
 * one.
 */
using System.Linq;

namespace MelsaVel.Source.Drivers.CloudflareD1;

public static class SLStringExtension
{
    public static string SemicolonIfNeeded(this string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        if (value.LastOrDefault() == ';')
        {
            return value;
        }

        return value + ";";
    }
}
