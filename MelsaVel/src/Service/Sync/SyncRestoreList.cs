/*
 * Edits and reads the text listing of a PostgreSQL archive restore, one entry per line. Every step
 * goes through Entry.Parse, which keeps only lines of the form "id; catalog other text". Edit
 * makes three passes: it finds which partitioned names have attach entries, marks the entries that
 * belong to them, and then rebuilds the list. In that rebuild, extension entries are turned into
 * comment lines and the marked entries are moved in front of the first INDEX ATTACH entry. Read
 * fills a fact sink from the header lines and the entries, and Settled swaps names holding spaces
 * or line breaks for known names that share their key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MelsaVel.Source.Service.Sync;

/// <summary>
/// Rewrites and reads PostgreSQL restore lists
/// </summary>
internal static class SyncRestoreList
{
    /// <summary>Edit the restore list</summary>
    /// <param name="list">the list</param>
    /// <param name="partitionedTables">the qualified names of the partitioned tables</param>
    /// <param name="partitionedIndexes">the qualified names of the partitioned indexes</param>
    /// <returns>the edited list</returns>
    public static string Edit(
        string list, HashSet<SyncObjectName> partitionedTables,
        HashSet<SyncObjectName> partitionedIndexes)
    {
        // The list is split on '\n' only, so any '\r' stays on its line, and joining with "\n" at
        // the end keeps the original line endings.
        var lines = list.Split('\n');
        // Names are grouped by Key, which flattens line breaks, so different names can share a
        // key; for example schema public with name "a\nb" and with name "a b" both give "public a
        // b".
        var tables = partitionedTables.GroupBy(Key).ToDictionary(group => group.Key, group => group.ToList());
        var indexes = partitionedIndexes.GroupBy(Key).ToDictionary(group => group.Key, group => group.ToList());
        var tableKeys = new HashSet<string>(tables.Keys);
        var indexKeys = new HashSet<string>(indexes.Keys);
        var attachedTables = new HashSet<string>();
        var attachedIndexes = new HashSet<string>();
        var foundAttachment = false;

        foreach (var line in lines)
        {
            if (Entry.Parse(line) is not {} entry)
            {
                continue;
            }

            // Attach returns null for relation-catalog entries, so only attach entries from other
            // catalogs are counted here.
            if (entry.Attach("TABLE ATTACH") is {} table)
            {
                // The body's text ends with more words than the name, so each space-ended prefix
                // is tried against the keys; body "public p1 owner" gives "public" and "public
                // p1", and only the prefixes that are known keys are kept.
                attachedTables.UnionWith(NamePrefixes(table).Where(tableKeys.Contains));
            }

            if (entry.Attach("INDEX ATTACH") is {} index)
            {
                // Only an INDEX ATTACH entry enables the marking pass; without one, nothing is
                // moved and only extension entries change.
                foundAttachment = true;
                attachedIndexes.UnionWith(NamePrefixes(index).Where(indexKeys.Contains));
            }
        }

        // Maps a line's position to whether its owning table or index had an attach entry; the
        // value decides which group the line is moved into.
        var partitioned = new Dictionary<int, bool>();
        var commentKeys = new HashSet<string>();
        if (foundAttachment)
        {
            for (var index = 0; index < lines.Length; index++)
            {
                if (Entry.Parse(lines[index]) is not {} entry)
                {
                    continue;
                }

                // A null result leaves the line in place, and the returned keys pick the COMMENT
                // entries that move with it.
                if (PartitionedEntry(entry, tables, indexes, attachedTables, attachedIndexes)
                        is (var attached, var keys))
                {
                    partitioned[index] = attached;
                    commentKeys.UnionWith(keys);
                }
            }
        }

        var output = new List<string>();
        var attachments = new List<string>();
        var indexAttachments = new List<string>();
        var comments = new List<string>();
        int? position = null;

        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index];
            if (Entry.Parse(line) is not {} entry)
            {
                output.Add(line);
                continue;
            }

            // Prefixing ";" turns the entry into a comment line, because Entry.Parse then sees an
            // empty id and rejects the line.
            if (entry.Body("EXTENSION") != null || entry.Body("COMMENT - EXTENSION") != null)
            {
                output.Add(";" + line);
            }
            else if (partitioned.TryGetValue(index, out var attached))
            {
                // Lines whose owner was attached go first, then the other marked lines, then the
                // pulled comments, all in their original order.
                if (attached)
                {
                    attachments.Add(line);
                }
                else
                {
                    indexAttachments.Add(line);
                }
            }
            else
            {
                // Comments are pulled out only before the first INDEX ATTACH entry is reached;
                // comments after it stay where they are.
                if (position == null && commentKeys.Count > 0 && entry.Body("COMMENT") is {} comment &&
                    NamePrefixes(comment).Any(commentKeys.Contains))
                {
                    comments.Add(line);
                    continue;
                }

                if (position == null && entry.Attach("INDEX ATTACH") != null)
                {
                    // Records where the first INDEX ATTACH entry will land in the output, so the
                    // moved lines are inserted just before it.
                    position = output.Count;
                }

                output.Add(line);
            }
        }

        if (position is {} result)
        {
            output.InsertRange(result, attachments.Concat(indexAttachments).Concat(comments));
        }

        return string.Join("\n", output);
    }

    /// <summary>Get client encoding</summary>
    /// <param name="script">the script</param>
    /// <returns>the client encoding, null if none</returns>
    public static string ClientEncoding(string script)
    {
        // Returns the quoted value of the first matching statement; "SET client_encoding =
        // 'UTF8';" gives "UTF8". A line with no closing quote is skipped, and an empty value gives
        // null.
        const string prefix = "SET client_encoding = '";
        foreach (var statement in script.Split('\n'))
        {
            var trimmed = statement.Trim(' ', '\t', '\r');
            if (!trimmed.StartsWith(prefix, StringComparison.Ordinal))
            {
                continue;
            }

            var index = trimmed.IndexOf('\'', prefix.Length);
            if (index < 0)
            {
                continue;
            }

            var encoding = trimmed.Substring(prefix.Length, index - prefix.Length);
            return encoding.Length == 0 ? null : encoding;
        }

        return null;
    }

    /// <summary>Read a restore list into <paramref name="facts"/></summary>
    /// <param name="list">the list</param>
    /// <param name="facts">the fact sink</param>
    public static void Read(string list, SyncDumpFileFacts facts)
    {
        var lines = list.Split('\n');

        // Schemas having spaces in their names
        var spaced = new HashSet<string>();
        foreach (var line in lines)
        {
            // A first pass collects spaced schema names, so that the second pass can split entries
            // whose schema holds spaces.
            if (Entry.Parse(line) is not {} entry || entry.Catalog != "2615")
            {
                continue;
            }

            // Schema entries have "-" in the schema position, so "- my schema owner" gives the
            // name "my schema".
            if (entry.Body("SCHEMA") is {} body && ObjectName(body) is {} name && name.Name.Contains(" "))
            {
                spaced.Add(name.Name);
            }
        }

        var tables = new List<SyncObjectName>();
        var relations = 0;
        // Pairs each description with the catalog it must appear under; the first pair that
        // matches wins because of the break below.
        var descriptions = new (string Name, string Catalog)[]
        {
            ("TABLE", "1259"),
            ("FOREIGN TABLE", "1259"),
            ("VIEW", "1259"),
            ("MATERIALIZED VIEW", "1259"),
            ("SEQUENCE", "1259"),
            ("SCHEMA", "2615"),
            ("EXTENSION", "3079"),
            ("TYPE", "1247"),
            ("DOMAIN", "1247"),
            ("FUNCTION", "1255"),
            ("PROCEDURE", "1255"),
            ("AGGREGATE", "1255"),
        };

        foreach (var line in lines)
        {
            // Header lines start with ';' and are never entries.
            if (line.StartsWith(";", StringComparison.Ordinal))
            {
                var header = TrimSpaces(line.Substring(1));
                if (HeaderValue(header, "Dump Version:") is {} version)
                {
                    // "1.14-0" splits into 1, 14 and 0, and the second part, 14, becomes the
                    // archive version.
                    var parts = version.Split(new[] {'.', '-'}, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 1 && SwiftInt(parts[1]) is {} archive)
                    {
                        facts.ArchiveVersion = archive;
                    }
                }
                else if (HeaderValue(header, "Dumped from database version:") is {} serverText)
                {
                    facts.ServerVersionText = serverText;
                    facts.ServerVersion = Version(serverText);
                }
                else if (HeaderValue(header, "Dumped by pg_dump version:") is {} dumper)
                {
                    facts.DumpedBy = Version(dumper);
                }

                continue;
            }

            if (Entry.Parse(line) is not {} entry)
            {
                continue;
            }

            // Attach entries are recorded as partitions and skipped, so they are neither counted
            // nor matched by the TABLE description.
            if (entry.Attach("TABLE ATTACH") is {} attachBody && ObjectName(attachBody, spaced) is {} attached)
            {
                facts.Partitions.Add(attached);
                continue;
            }

            if (entry.Catalog == Entry.RelationCatalog)
            {
                // Every relation-catalog entry counts once, and tables and foreign tables add two
                // more, so one table entry adds 3 in all.
                relations++;
            }

            foreach (var entryList in descriptions)
            {
                if (entry.Catalog != entryList.Catalog || entry.Body(entryList.Name) is not {} body ||
                    ObjectName(body, spaced) is not {} name)
                {
                    continue;
                }

                switch (entryList.Name)
                {
                    case "TABLE":
                    case "FOREIGN TABLE":
                        tables.Add(name);
                        relations += 2;
                        break;
                    case "VIEW":
                    case "MATERIALIZED VIEW":
                        facts.Views.Add(name);
                        break;
                    case "SEQUENCE":
                        facts.Sequences.Add(name);
                        break;
                    case "SCHEMA":
                        // Schemas are stored with an empty schema part and their own name as the
                        // name.
                        facts.Schemas.Add(new SyncObjectName("", name.Name));
                        break;
                    case "EXTENSION":
                        facts.Extensions.Add(name.Name);
                        break;
                    case "TYPE":
                    case "DOMAIN":
                        facts.Types.Add(name);
                        break;
                    default:
                        facts.Functions.Add(name);
                        break;
                }

                break;
            }
        }

        facts.Tables = tables;
        facts.RelationCount = relations;
        facts.Engine = SyncEngine.PostgreSQL;
    }

    /// <summary>Replace names holding spaces or line breaks by the known names of the same key</summary>
    /// <param name="names">the names</param>
    /// <param name="schemas">the schemas left as they are</param>
    /// <param name="known">the known names</param>
    /// <returns>the settled names</returns>
    public static HashSet<SyncObjectName> Settled(
        HashSet<SyncObjectName> names, HashSet<string> schemas, IEnumerable<SyncObjectName> known)
    {
        // Names whose schema is in schemas are kept as they are even when they hold spaces or
        // breaks.
        var unsettled = new HashSet<SyncObjectName>(
            names.Where(name => (HasSpaceOrBreak(name.Schema) || HasSpaceOrBreak(name.Name)) &&
                                !schemas.Contains(name.Schema)));
        if (unsettled.Count == 0)
        {
            // Returns the same set instance when nothing needs settling.
            return names;
        }

        // Only known names holding spaces or breaks are indexed, by their flattened key.
        var knowns = new Dictionary<string, List<SyncObjectName>>();
        foreach (var name in known)
        {
            if (!HasSpaceOrBreak(name.Schema) && !HasSpaceOrBreak(name.Name))
            {
                continue;
            }

            var key = Key(name);
            if (!knowns.TryGetValue(key, out var list))
            {
                list = new List<SyncObjectName>();
                knowns[key] = list;
            }

            list.Add(name);
        }

        var settled = new HashSet<SyncObjectName>(names);
        settled.ExceptWith(unsettled);
        foreach (var name in unsettled)
        {
            // An unsettled name is replaced by every known name sharing its key; with no match, it
            // is kept as it is.
            if (knowns.TryGetValue(Key(name), out var list) && list.Count > 0)
            {
                settled.UnionWith(list);
            }
            else
            {
                settled.Add(name);
            }
        }

        return settled;
    }

    private static string HeaderValue(string header, string key)
    {
        if (!header.StartsWith(key, StringComparison.Ordinal))
        {
            return null;
        }

        return TrimSpaces(header.Substring(key.Length));
    }

    public static SyncVersion? Version(string text)
    {
        // Takes the leading digits and dots, so "16.2 (build info)" gives 16 and 2, and "9.6.24"
        // gives 9 and 6.
        var number = new string(text.TakeWhile(character => char.IsNumber(character) || character == '.').ToArray());
        var parts = number.Split(new[] {'.'}, StringSplitOptions.RemoveEmptyEntries).Select(part =>
            SwiftInt(part) ?? 0).ToList();
        // An empty or non-positive major part gives null; parts that fail to parse count as 0.
        if (parts.Count == 0 || parts[0] <= 0)
        {
            return null;
        }

        return new SyncVersion(parts[0], parts.Count > 1 ? parts[1] : 0);
    }

    // Object name

    private static SyncObjectName? ObjectName(string body, HashSet<string> schemas = null)
    {
        // The first space ends the schema by default, and the last space-separated word is later
        // dropped as trailing text.
        var name = body.IndexOf(' ');
        if (name < 0)
        {
            return null;
        }

        // Tries each space between the first and last ones, from the right, and takes the first
        // prefix that is a known spaced schema. For "my schema t owner" with "my schema" known,
        // the schema becomes "my schema" and the name "t".
        if (schemas != null && schemas.Count > 0)
        {
            var last = body.LastIndexOf(' ');
            for (var index = last; index > 0;)
            {
                var previous = body.LastIndexOf(' ', index - 1);
                if (previous <= name)
                {
                    break;
                }

                index = previous;
                // The index + 1 < last check keeps at least one character for the name.
                if (index + 1 < last && schemas.Contains(body.Substring(0, index)))
                {
                    name = index;
                    break;
                }
            }
        }

        var schema = body.Substring(0, name);
        var entry = body.Substring(name + 1);
        var space = entry.LastIndexOf(' ');
        if (space >= 0)
        {
            entry = entry.Substring(0, space);
        }

        // A "-" schema becomes empty, and an empty name gives null.
        return entry.Length == 0 ? null : new SyncObjectName(schema == "-" ? "" : schema, entry);
    }

    private static (bool Attached, List<string> Keys)? PartitionedEntry(
        Entry entry, Dictionary<string, List<SyncObjectName>> tables,
        Dictionary<string, List<SyncObjectName>> indexes, HashSet<string> attachedTables,
        HashSet<string> attachedIndexes)
    {
        // attached is set from the first matching table or index prefix only; later matches add
        // keys but do not change it.
        bool? attached = null;
        var keys = new List<string>();

        if (entry.Body("CONSTRAINT") is {} constraint)
        {
            var prefixes = NamePrefixes(constraint);
            for (var position = 0; position < prefixes.Count; position++)
            {
                var prefix = prefixes[position];
                if (!tables.TryGetValue(prefix, out var ownedTables))
                {
                    continue;
                }

                attached ??= attachedTables.Contains(prefix);
                var name = prefix.Length + 1;
                // Each longer prefix, with the table prefix and its space removed, is a candidate
                // constraint name; "public t pkey owner" with table key "public t" gives "pkey".
                var suffixes = prefixes.Skip(position + 1).Select(suffix => suffix.Substring(name)).ToList();
                foreach (var table in ownedTables)
                {
                    var schema = Flat(table.Schema);
                    var tags = TagNames(Flat(table.Name));
                    foreach (var suffix in suffixes)
                    {
                        if (suffix.Length == 0)
                        {
                            continue;
                        }

                        var names = TagNames(suffix);
                        for (var tag = 0; tag < names.Length; tag++)
                        {
                            var chosen = names[tag];
                            // Each key is formed in bare and quoted forms, for example "public
                            // INDEX pkey" and "public CONSTRAINT pkey ON t". Edit matches these
                            // against the prefixes of COMMENT bodies.
                            keys.Add(schema + " INDEX " + chosen);
                            keys.AddRange(tags.Select(tag => schema + " CONSTRAINT " + chosen + " ON " + tag));
                        }
                    }
                }
            }
        }

        // Index entries count only under the relation catalog, which keeps attach entries, handled
        // by Attach elsewhere, from matching here.
        if (entry.Catalog == Entry.RelationCatalog && entry.Body("INDEX") is {} index)
        {
            foreach (var prefix in NamePrefixes(index))
            {
                if (!indexes.TryGetValue(prefix, out var ownedIndexes))
                {
                    continue;
                }

                attached ??= attachedIndexes.Contains(prefix);
                foreach (var owner in ownedIndexes)
                {
                    keys.AddRange(
                        TagNames(Flat(owner.Name)).Select(tag => Flat(owner.Schema) + " INDEX " + tag));
                }
            }
        }

        // Null when no prefix matched a partitioned name.
        return attached is {} attachedValue ? (attachedValue, keys) : null;
    }

    private static string Key(SyncObjectName name) => Flat(name.Schema) + " " + Flat(name.Name);
    private static string Flat(string text) => text.Replace('\n', ' ').Replace('\r', ' ');

    /// <summary>
    /// Gives the bare name and a quoted form with inner quotes doubled; a"b gives "a""b".
    /// </summary>
    private static string[] TagNames(string name) =>
        new[] {name, "\"" + name.Replace("\"", "\"\"") + "\""}; // PostgreSQL's requote, escaping "

    /// <summary>
    /// Every prefix that ends right before a space, shortest first; "a b c" gives "a" and "a b",
    /// and text with no space gives an empty list.
    /// </summary>
    private static List<string> NamePrefixes(string body)
    {
        var prefixes = new List<string>();
        for (var index = 0; index < body.Length; index++)
        {
            if (body[index] == ' ')
            {
                prefixes.Add(body.Substring(0, index));
            }
        }

        return prefixes;
    }

    /// <summary>
    /// Uses the invariant culture and allows only a sign, so "+5" gives 5 and "1,000" gives null.
    /// </summary>
    private static int? SwiftInt(string text) =>
        int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)
            ? value
            : (int?) null;

    /// <summary>
    /// Trims tabs and Unicode space separators only, so line breaks and '\r' stay.
    /// </summary>
    private static string TrimSpaces(string text)
    {
        var start = 0;
        var end = text.Length;
        while (start < end && IsSpace(text[start]))
        {
            start++;
        }

        while (end > start && IsSpace(text[end - 1]))
        {
            end--;
        }

        return text.Substring(start, end - start);
    }

    private static bool IsSpace(char character) => character == '\t' ||
        CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.SpaceSeparator;

    internal static bool HasSpaceOrBreak(string text) => text.IndexOfAny(new[] {' ', '\n', '\r'}) >= 0;

    private readonly struct Entry
    {
        public const string RelationCatalog = "1259";

        public string Catalog {get;}
        public string Text {get;}

        private Entry(string catalog, string text)
        {
            Catalog = catalog;
            Text = text;
        }

        /// <summary>
        /// The id before the first ';' must be all ASCII digits. The rest is split on single spaces
        /// into at most three parts: the catalog, a second field that is dropped, and the text.
        /// "12; 1259 16400 TABLE public t owner" gives catalog "1259" and text "TABLE public t
        /// owner".
        /// </summary>
        public static Entry? Parse(string line)
        {
            var separator = line.IndexOf(';');
            if (separator < 0)
            {
                return null;
            }

            var id = line.Substring(0, separator);
            if (id.Length == 0 || !id.All(character => character >= '0' && character <= '9'))
            {
                return null;
            }

            var details = line.Substring(separator + 1).TrimStart(' ').Split(new[] {' '}, 3);
            return details.Length < 3 ? (Entry?) null : new Entry(details[0], details[2]);
        }

        /// <summary>
        /// Matches the description plus a space, so a longer description with the same first word
        /// also matches; on "TABLE ATTACH x", Body("TABLE") returns "ATTACH x".
        /// </summary>
        public string Body(string desc) => Text.StartsWith(desc + " ", StringComparison.Ordinal)
            ? Text.Substring(desc.Length + 1)
            : null;

        /// <summary>
        /// Entries under the relation catalog never count as attach entries.
        /// </summary>
        public string Attach(string desc) => Catalog == RelationCatalog ? null : Body(desc);
    }
}
