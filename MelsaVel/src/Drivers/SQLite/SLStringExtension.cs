/*
 * Appends a semicolon to a non-empty string unless it already ends with one; null or empty input
 * comes back unchanged.
 */
using System;
using System.Linq;

namespace MelsaVel.Source.Drivers.SQLite
{ 
    public static class SLStringExtension
    {
        public static String SemicolonIfNeeded(this String value)
        {
            if (String.IsNullOrEmpty(value))
                return value;
            if (value.LastOrDefault() == ';')
                return value;
            
            return $"{value};";
        }
    }
}
