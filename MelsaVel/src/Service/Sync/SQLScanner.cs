/*
 * Scans a SQL dump as bytes arriving in chunks: Feed cuts each chunk at newline bytes, Line
 * classifies every finished line, and Comment reads "--" header comments. The lists and flags fill
 * up during the scan, and Finish must be called once, after the last chunk, to flush the final
 * line and copy deduplicated results into the facts. Two modes carry over from one line to the
 * next: the body of an unterminated CREATE TABLE, where only foreign keys are read, and COPY data
 * rows, which are skipped until their end marker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MelsaVel.Source.Service.Sync;

/// <summary>
/// Reads a SQL text dump line by line, fed in chunks, and gathers what labels it: which server
/// wrote it, which tables, views and sequences it creates, which tables it only writes into,
/// the definers and foreign keys it carries, other databases it switches to, and whether it ends
/// the way a finished dump ends. Handles mysqldump / mariadb-dump and pg_dump plain output.
/// </summary>
internal sealed class SQLScanner
{
    /// <summary>
    /// An identifier is one of three forms: backtick-quoted with doubled backticks inside,
    /// double-quoted with doubled quotes inside, or a bare run of letters, digits, "_", "$" or
    /// non-ASCII characters.
    /// </summary>
    private const string Identifier = @"(?:`(?:[^`]|``)+`|""(?:[^""]|"""")+""|[A-Za-z0-9_$\u0080-\uFFFF]+)";
    /// <summary>
    /// Group 1 is the first identifier and group 2 the optional one after a dot; with two parts,
    /// ParseName reads them as schema and name.
    /// </summary>
    private static readonly Regex Name = new Regex(@"^(" + Identifier + @")(?:\.(" + Identifier + @"))?", RegexOptions.Compiled);
    private static readonly Regex CreateTable = new Regex(@"^CREATE\s+(?:UNLOGGED\s+|TEMPORARY\s+)?TABLE\s+(?:IF\s+NOT\s+EXISTS\s+)?(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CreateView = new Regex(@"(?:^|\s|\*/)(?:CREATE\s+(?:OR\s+REPLACE\s+)?(?:MATERIALIZED\s+)?)?VIEW\s+(?:IF\s+NOT\s+EXISTS\s+)?(" + Identifier + @"(?:\." + Identifier + @")?)\s+AS\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CreateSequence = new Regex(@"^CREATE\s+SEQUENCE\s+(?:IF\s+NOT\s+EXISTS\s+)?(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CreateSchema = new Regex(@"^CREATE\s+SCHEMA\s+(?:IF\s+NOT\s+EXISTS\s+)?(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CreateExtension = new Regex(@"^CREATE\s+EXTENSION\s+(?:IF\s+NOT\s+EXISTS\s+)?(" + Identifier + ")", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CreateType = new Regex(@"^CREATE\s+TYPE\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CreateFunction = new Regex(@"^CREATE\s+(?:OR\s+REPLACE\s+)?(?:FUNCTION|PROCEDURE)\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the rest of the line; ParseName keeps only the leading name from it.
    /// </summary>
    private static readonly Regex Writes = new Regex(@"^(?:INSERT\s+(?:IGNORE\s+)?INTO|REPLACE\s+INTO|LOCK\s+TABLES|COPY|ALTER\s+TABLE\s+(?:ONLY\s+)?)\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// This covers USE, CREATE DATABASE (including a versioned IF NOT EXISTS comment) and a psql
    /// \connect line, and captures one identifier.
    /// </summary>
    private static readonly Regex Use = new Regex(@"^(?:USE\s+|CREATE\s+DATABASE\s+(?:/\*!32312\s+)?(?:IF\s+NOT\s+EXISTS\s*(?:\*/)?\s*)?|\\connect\s+(?:-reuse-previous=on\s+)?""?(?:dbname=)?)(" + Identifier + ")", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// It captures user@host, where each side may be backtick-quoted, single-quoted or bare, such
    /// as `app`@`%`.
    /// </summary>
    private static readonly Regex Definer = new Regex(@"DEFINER\s*=\s*((?:`(?:[^`]|``)*`|'[^']*'|[^\s@*]+)@(?:`(?:[^`]|``)*`|'[^']*'|[^\s*]+))", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ForeignKey = new Regex(@"FOREIGN\s+KEY\s*\(([^)]*)\)\s*REFERENCES\s+(" + Identifier + @"(?:\." + Identifier + @")?)\s*\(([^)]*)\)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex ConstraintName = new Regex(@"CONSTRAINT\s+(" + Identifier + ")", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// It takes the first major.minor pair; "10.11.6-MariaDB" gives 10 and 11.
    /// </summary>
    private static readonly Regex Version = new Regex(@"(\d+)\.(\d+)", RegexOptions.Compiled);

    /// <summary>
    /// The current line is kept as raw bytes, so a multibyte UTF-8 character split across two
    /// chunks is only decoded once its line is whole.
    /// </summary>
    private readonly MemoryStream pending = new MemoryStream();
    private readonly List<SyncObjectName> tables = new();
    private readonly List<SyncObjectName> views = new();
    private readonly List<SyncObjectName> sequences = new();
    private readonly List<SyncObjectName> schemas = new();
    private readonly List<SyncObjectName> types = new();
    private readonly List<SyncObjectName> functions = new();
    private readonly List<string> extensions = new();
    private readonly List<SyncObjectName> written = new();
    private readonly List<string> definers = new();
    private readonly List<string> otherDatabases = new();
    private readonly List<SyncDumpForeignKey> foreignKeys = new();
    /// <summary>
    /// Non-null while inside a CREATE TABLE body that did not end on its own line; a line starting
    /// with ")" closes it.
    /// </summary>
    private SyncObjectName openTable;
    private bool isInCopyData;
    private bool isFirstLine = true;
    private bool startsWithSandboxLine;
    private bool isMySQLDump;
    private bool isPostgreSQLDump;
    private bool isComplete;
    private SyncEngine? engine;
    private string serverVersionText = "";
    private string dumpedByText;
    private string encoding;

    /// <summary>Takes the next chunk of the file.</summary>
    public void Feed(byte[] buffer, int offset, int count)
    {
        var start = offset;
        // For example, a chunk "ab\ncd" processes "ab" as a line and keeps "cd" pending for the
        // next chunk or for Finish.
        for (var index = offset; index < offset + count; index++)
        {
            if (buffer[index] != (byte)'\n') continue;
            pending.Write(buffer, start, index - start);
            Line();
            start = index + 1;
        }
        pending.Write(buffer, start, offset + count - start);
    }

    /// <summary>Reads the last line and writes what was found into the facts.</summary>
    public void Finish(SyncDumpFileFacts facts)
    {
        // A last line with no trailing newline is only processed here.
        if (pending.Length > 0) Line();
        var viewNames = new HashSet<SyncObjectName>(views);
        // mysqldump first creates a stand-in table for each view; the view replaces it.
        facts.Tables = Unique(tables.Where(name => !viewNames.Contains(name)));
        facts.Views = Unique(views);
        facts.Sequences = Unique(sequences);
        facts.Schemas = Unique(schemas);
        facts.Types = Unique(types);
        facts.Functions = Unique(functions);
        facts.Extensions = extensions.Distinct().ToList();
        // Written tables exclude every table, view or sequence the dump creates itself, so what
        // remains are writes into objects it does not create.
        var created = new HashSet<SyncObjectName>(facts.Tables.Concat(facts.Views).Concat(facts.Sequences));
        facts.WrittenTables = Unique(written.Where(name => !created.Contains(name)));
        facts.Definers = definers.Distinct().ToList();
        facts.ForeignKeys = foreignKeys;
        facts.OtherDatabases = otherDatabases.Distinct().ToList();
        facts.StartsWithSandboxLine = startsWithSandboxLine;
        // The engine already in the facts is kept when the dump revealed none.
        facts.Engine = engine ?? facts.Engine;
        if (serverVersionText.Length > 0)
        {
            facts.ServerVersionText = serverVersionText;
            facts.ServerVersion = VersionOf(serverVersionText);
        }
        // The pg_dump version is only set when its comment was seen.
        if (dumpedByText != null) facts.DumpedBy = VersionOf(dumpedByText);
        if (encoding != null) facts.Encoding = encoding;
        // Only a file that says which tool wrote it can be known to be cut short.
        facts.IsComplete = isComplete || (!isMySQLDump && !isPostgreSQLDump);
    }

    private void Line()
    {
        // Stripping "\r" makes CRLF files read like LF files.
        var text = Encoding.UTF8.GetString(pending.GetBuffer(), 0, (int)pending.Length).TrimEnd('\r');
        pending.SetLength(0);
        if (isFirstLine)
        {
            isFirstLine = false;
            // A byte order mark can only come at the very start, so it is stripped from the first
            // line alone.
            text = text.TrimStart('\uFEFF');
            if (text.StartsWith("/*M!999999", StringComparison.Ordinal) && text.Contains("sandbox mode"))
            {
                startsWithSandboxLine = true;
                engine = SyncEngine.MariaDB;
                // This line is consumed here and is not treated as a statement or comment.
                return;
            }
        }
        // The rows of a COPY ... FROM stdin run until a line of "\." and are data, not statements.
        if (isInCopyData)
        {
            // The untrimmed text is compared, so only a line that is exactly "\." ends the data.
            if (text == "\\.") isInCopyData = false;
            return;
        }
        var line = text.Trim();
        if (line.Length == 0) return;
        // Only "--" comments are read as comments; header facts come from them alone.
        if (line.StartsWith("--", StringComparison.Ordinal))
        {
            Comment(line.Substring(2).Trim());
            return;
        }

        if (openTable != null)
        {
            // Any line starting with ")" ends the body, including one like ") ENGINE=InnoDB;".
            if (line.StartsWith(")", StringComparison.Ordinal))
            {
                openTable = null;
            }
            else if (ForeignKey.Match(line) is { Success: true } key)
            {
                // The referenced table may be schema-qualified, for example "public"."orgs".
                var referenced = ParseName(key.Groups[2].Value);
                foreignKeys.Add(new SyncDumpForeignKey
                {
                    Table = openTable.Name,
                    Name = ConstraintName.Match(line) is { Success: true } constraint ? Unquote(constraint.Groups[1].Value) : "",
                    Columns = Columns(key.Groups[1].Value),
                    ReferencedSchema = referenced.Schema,
                    ReferencedTable = referenced.Name,
                    ReferencedColumns = Columns(key.Groups[3].Value),
                });
            }
            // Every line inside a body returns here, so column lines never reach the statement
            // patterns below.
            return;
        }

        // Definers are collected before the versioned-comment prefix is removed, and from every
        // statement line.
        foreach (Match definer in Definer.Matches(line)) definers.Add(definer.Groups[1].Value);
        var statement = Regex.Replace(line, @"^/\*!\d+\s*", "");
        // Views are tested before tables, and each match returns, so a line is counted under the
        // first pattern it fits.
        if (CreateView.Match(statement) is { Success: true } view)
        {
            views.Add(ParseName(view.Groups[1].Value));
            return;
        }
        if (CreateTable.Match(statement) is { Success: true } table)
        {
            var name = ParseName(table.Groups[1].Value);
            tables.Add(name);
            // A CREATE TABLE that ends with ";" on the same line opens no body.
            if (!statement.TrimEnd().EndsWith(";", StringComparison.Ordinal)) openTable = name;
            return;
        }
        if (CreateSequence.Match(statement) is { Success: true } sequence) { sequences.Add(ParseName(sequence.Groups[1].Value)); return; }
        // Only the name part of a schema is kept, with an empty schema.
        if (CreateSchema.Match(statement) is { Success: true } schema) { schemas.Add(new SyncObjectName("", ParseName(schema.Groups[1].Value).Name)); return; }
        if (CreateExtension.Match(statement) is { Success: true } extension) { extensions.Add(Unquote(extension.Groups[1].Value)); return; }
        if (CreateType.Match(statement) is { Success: true } type) { types.Add(ParseName(type.Groups[1].Value)); return; }
        if (CreateFunction.Match(statement) is { Success: true } function) { functions.Add(ParseName(function.Groups[1].Value)); return; }
        if (Use.Match(statement) is { Success: true } use) { otherDatabases.Add(Unquote(use.Groups[1].Value)); return; }
        if (Writes.Match(statement) is { Success: true } write)
        {
            written.Add(ParseName(write.Groups[1].Value));
            // Data mode starts only for COPY ... FROM stdin; other writes leave it off.
            isInCopyData = statement.StartsWith("COPY", StringComparison.OrdinalIgnoreCase) && statement.EndsWith("FROM stdin;", StringComparison.OrdinalIgnoreCase);
            return;
        }
        // The client encoding is read only after a PostgreSQL header has been seen, from the first
        // single-quoted value on the line.
        if (isPostgreSQLDump && statement.StartsWith("SET client_encoding", StringComparison.OrdinalIgnoreCase)
            && Regex.Match(statement, "'([^']*)'") is { Success: true } value)
            encoding = value.Groups[1].Value;
    }

    private void Comment(string comment)
    {
        if (comment.StartsWith("MySQL dump", StringComparison.Ordinal) || comment.StartsWith("MariaDB dump", StringComparison.Ordinal))
        {
            isMySQLDump = true;
            // "??=" keeps MariaDB when the sandbox line already set it.
            engine ??= comment.StartsWith("MariaDB", StringComparison.Ordinal) ? SyncEngine.MariaDB : SyncEngine.MySQL;
        }
        else if (comment.StartsWith("Server version", StringComparison.Ordinal))
        {
            serverVersionText = comment.Substring("Server version".Length).Trim();
            // A server version mentioning MariaDB always wins; otherwise any engine found earlier
            // is kept.
            engine = serverVersionText.Contains("MariaDB", StringComparison.OrdinalIgnoreCase) ? SyncEngine.MariaDB : engine ?? SyncEngine.MySQL;
        }
        else if (comment.StartsWith("Dump completed", StringComparison.Ordinal) || comment.StartsWith("PostgreSQL database dump complete", StringComparison.Ordinal))
        {
            // This branch is tested before the plain PostgreSQL header, because the closing
            // comment also starts with "PostgreSQL database dump"; if the order were swapped, the
            // end line would be taken for a header and completion would never be set.
            isComplete = true;
        }
        else if (comment.StartsWith("PostgreSQL database dump", StringComparison.Ordinal))
        {
            isPostgreSQLDump = true;
            engine = SyncEngine.PostgreSQL;
        }
        else if (comment.StartsWith("Dumped from database version", StringComparison.Ordinal))
        {
            // For PostgreSQL, the server version comes from this comment instead of "Server
            // version".
            serverVersionText = comment.Substring("Dumped from database version".Length).Trim();
        }
        else if (comment.StartsWith("Dumped by pg_dump version", StringComparison.Ordinal))
        {
            dumpedByText = comment.Substring("Dumped by pg_dump version".Length).Trim();
        }
    }

    /// <summary>
    /// Text with no digits-dot-digits pair gives null.
    /// </summary>
    private static SyncVersion? VersionOf(string text) =>
        Version.Match(text) is { Success: true } match
            ? new SyncVersion(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture))
            : null;

    /// <summary>
    /// For example, "`shop`.`order` (" gives schema "shop" and name "order", while "users (" gives
    /// "" and "users". If nothing matches, the whole trimmed text becomes the name.
    /// </summary>
    private static SyncObjectName ParseName(string text)
    {
        var match = Name.Match(text.Trim());
        if (!match.Success) return new SyncObjectName("", text.Trim());
        return match.Groups[2].Success
            ? new SyncObjectName(Unquote(match.Groups[1].Value), Unquote(match.Groups[2].Value))
            : new SyncObjectName("", Unquote(match.Groups[1].Value));
    }

    private static string Unquote(string identifier)
    {
        // A doubled backtick inside becomes a single one: "`a``b`" gives a`b.
        if (identifier.Length >= 2 && identifier[0] == '`' && identifier[^1] == '`') return identifier[1..^1].Replace("``", "`");
        if (identifier.Length >= 2 && identifier[0] == '"' && identifier[^1] == '"') return identifier[1..^1].Replace("\"\"", "\"");
        return identifier;
    }

    /// <summary>
    /// For example, "`id`, `org_id`" gives id and org_id; empty entries are dropped.
    /// </summary>
    private static IReadOnlyList<string> Columns(string list) =>
        list.Split(',').Select(column => Unquote(column.Trim())).Where(column => column.Length > 0).ToList();

    private static List<SyncObjectName> Unique(IEnumerable<SyncObjectName> names)
    {
        var seen = new HashSet<SyncObjectName>();
        // HashSet.Add returns false for a repeat, so the first of each equal name is kept in its
        // original order.
        return names.Where(seen.Add).ToList();
    }
}
