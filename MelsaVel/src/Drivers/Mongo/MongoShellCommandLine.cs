/*
 * Turns shell-style `use <db>` and `show <topic>` lines into function calls that the prelude
 * handles, and leaves every other statement untouched. Rewrite skips leading whitespace and
 * comments, tests the rest with Argument, and puts the skipped prefix back in front of the
 * generated call. IsCommand applies the same test without rewriting.
 */
using System;
using System.Collections.Generic;

namespace MelsaVel.Source.Drivers.Mongo;

internal static class MongoShellCommandLine
{
    /// <summary>
    /// Topics are lowercased before the lookup, so "show DBS" also matches.
    /// </summary>
    public static readonly ISet<string> ShownTopics =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "dbs", "databases", "collections", "tables",
        };

    public static string Rewrite(string statement)
    {
        int statementStart = SkipLeadingTrivia(statement);
        string text = statement.Substring(statementStart).Trim();
        // Example: "// go\nuse shop;" keeps "// go\n" and replaces the rest with a use call
        // carrying "shop" as a JSON string.
        return (UseCommand(text) ?? ShowCommand(text)) is string command
            ? statement.Substring(0, statementStart) + command
            : statement;
    }

    public static bool IsCommand(string statement)
    {
        string text = statement.Substring(SkipLeadingTrivia(statement)).Trim();
        // This is true whenever Argument accepts the text, even when Rewrite would leave it
        // unchanged, as with "show profile".
        return Argument("use", text) != null || Argument("show", text) != null;
    }

    private static string UseCommand(string statement)
    {
        return Argument("use", statement) is string database && database.Length > 0
            ? "use(" + MongoScriptJson.JsonString(database) + ")"
            : null;
    }

    private static string ShowCommand(string statement)
    {
        return Argument("show", statement)?.ToLowerInvariant() is string topic &&
            ShownTopics.Contains(topic)
            ? "show(" + MongoScriptJson.JsonString(topic) + ")"
            : null;
    }

    private static string Argument(string keyword, string statement)
    {
        // The keyword must be followed by a space, so "use\tshop" is not recognised.
        if (!statement.StartsWith(keyword + " ", StringComparison.OrdinalIgnoreCase))
            return null;
        string argument = statement.Substring(keyword.Length).Trim();
        string bare = argument.EndsWith(";", StringComparison.Ordinal)
            ? argument.Substring(0, argument.Length - 1)
            : argument;
        // Whitespace, parentheses, '=' or '.' in the argument mark it as JavaScript, so "use x =
        // 1" and "show dbs.foo" run as script.
        if (bare.Length == 0 || bare.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) >= 0 ||
            bare.Contains("(") || bare.Contains("=") || bare.Contains("."))
            return null;
        // Surrounding quote characters are stripped, so 'shop' becomes shop, and `use ""` yields
        // an empty name that UseCommand rejects.
        return bare.Trim('"', '\'', '`');
    }

    /// <summary>
    /// Returns the index of the first real character. An unterminated block comment returns the
    /// full length, which leaves empty text that is never rewritten.
    /// </summary>
    private static int SkipLeadingTrivia(string statement)
    {
        int position = 0;
        while (position < statement.Length)
        {
            if (char.IsWhiteSpace(statement[position]))
            {
                position++;
                continue;
            }
            // A lone trailing '/' or a '/' that does not start a comment ends the scan.
            if (position + 1 >= statement.Length || statement[position] != '/')
                break;
            if (statement[position + 1] == '/')
            {
                position += 2;
                while (position < statement.Length &&
                    statement[position] is not '\r' and not '\n')
                    position++;
                continue;
            }
            if (statement[position + 1] != '*')
                break;
            int end = statement.IndexOf("*/", position + 2, StringComparison.Ordinal);
            if (end < 0)
                return statement.Length;
            position = end + 2;
        }
        return position;
    }
}
