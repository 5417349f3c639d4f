/*
 * Adds a semicolon to the end of a statement unless the statement is null, empty or already ends
 * with one.
 */
using System.Linq;

namespace MelsaVel.Source.Drivers.LibSQL;

public static class SLStringExtension
{
    public static string SemicolonIfNeeded(this string value)
    {
        if (string.IsNullOrEmpty(value)) {
            return value;
        }

        if (value.LastOrDefault() == ';') {
            return value;
        }

        return value + ";";
    }
}
