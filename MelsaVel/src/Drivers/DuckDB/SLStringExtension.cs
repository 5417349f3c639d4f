/*
 * Appends a semicolon to non-empty text that does not already end with one, so "SELECT 1" becomes
 * "SELECT 1;".
 */
using System.Linq;

namespace MelsaVel.Source.Drivers.DuckDB;

public static class SLStringExtension {
    public static string SemicolonIfNeeded(this string value) {
        if (string.IsNullOrEmpty(value))
            return value;

        if (value.LastOrDefault() == ';')
            return value;

        return value + ";";
    }
}
