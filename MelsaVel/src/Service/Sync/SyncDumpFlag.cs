/*
 * Holds per-engine catalogues of dump command-line presets, with the logic that keeps a checked
 * set of them consistent and a parser that splits free-typed extra arguments into options,
 * reserved options and targets. List picks the PostgreSQL or MySQL catalogue from the engine, and
 * Named finds an entry by exact flag text. Choose and Parse both go through Named, so every rule
 * depends on the catalogue strings matching character for character. Choose applies each preset's
 * Excludes and Needs when one box is toggled. Parse tokenizes text, joins values onto the options
 * that take them, and separates out the ones IsReserved matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaVel.Source.Service.Sync;

/// <summary>
/// A dump preset offered as a checkbox, in argument form with the native
/// two-dash spelling (`--no-data`, never `-no-data`).
/// </summary>
internal sealed class SyncDumpFlag
{
    /// <summary>
    /// Resource key; Summary passes it to Localizer.Localized on every read instead of storing
    /// translated text.
    /// </summary>
    private readonly string              summaryKey;
    public           string              Flag           { get; }
    public           string              Summary        => Localizer.Localized(summaryKey);
    /// <summary>
    /// False unless the catalogue sets common: true; in both catalogues those entries are placed
    /// first.
    /// </summary>
    public           bool                IsCommon       { get; }
    public           bool                Restores       { get; }
    /// <summary>
    /// Since and RestoreSince default to 0 and are only stored here; nothing in this class compares
    /// them.
    /// </summary>
    public           int                 Since          { get; }
    public           int                 RestoreSince   { get; }
    /// <summary>
    /// Flags that cannot be checked together with this one. Choose tests the relation in both
    /// directions, so an entry listed on only one side still clears the other.
    /// </summary>
    public           IReadOnlyList<string> Excludes     { get; }
    /// <summary>
    /// Alternatives of which at least one must stay checked. If none is checked, Choose adds the
    /// first when this flag is turned on, and drops this flag in its final pass otherwise.
    /// </summary>
    public           IReadOnlyList<string> Needs        { get; }

    private SyncDumpFlag(
        string          flag,
        string          summaryKey,
        bool            common       = false,
        bool            restores     = true,
        int             since        = 0,
        int             restoreSince = 0,
        string[]?       excludes     = null,
        string[]?       needs        = null)
    {
        Flag         = flag;
        this.summaryKey = summaryKey;
        IsCommon     = common;
        Restores     = restores;
        Since        = since;
        RestoreSince = restoreSince;
        // Null arrays become empty ones, so Choose can call Contains, Count and Any without null
        // checks.
        Excludes     = excludes ?? Array.Empty<string>();
        Needs        = needs ?? Array.Empty<string>();
    }

    /// <summary>
    /// Any engine outside the MySQL family gets the PostgreSQL catalogue.
    /// </summary>
    public static IReadOnlyList<SyncDumpFlag> List(SyncEngine engine)
    {
        return engine.IsMySQLFamily()
            ? MySQL
            : PostgreSQL;
    }

    /// <summary>
    /// The preset, if `flag` is one of them.
    /// </summary>
    public static SyncDumpFlag? Named(string flag, SyncEngine engine)
    {
        // Exact, case-sensitive match on the whole flag including any =value, so
        // "--lock-wait-timeout=10s" returns null while "--lock-wait-timeout=30s" is found.
        return List(engine).FirstOrDefault(item => item.Flag == flag);
    }

    /// <summary>
    /// The checked set once `flag` is toggled, in catalogue order.
    /// </summary>
    public static List<string> Choose(
        string                flag,
        bool                  on,
        IEnumerable<string>   chosen,
        SyncEngine            engine)
    {
        var lists    = List(engine);
        // chosen is materialized once because it is read again at the end to keep the order of
        // flags that are not in the catalogue.
        var given    = chosen.ToList();
        var flags    = new HashSet<string>(given);
        if (on)
        {
            flags.Add(flag);
            if (Named(flag, engine) is { } added)
            {
                // Keeps the new flag and drops every other flag it excludes or that excludes it;
                // flags not in the catalogue have no Excludes and always survive. Example
                // (PostgreSQL): chosen {--inserts, --on-conflict-do-nothing} plus --column-inserts
                // removes --inserts, which --column-inserts lists.
                flags = new HashSet<string>(flags.Where(other => other == flag
                    || (!added.Excludes.Contains(other)
                        && Named(other, engine)?.Excludes.Contains(flag) != true)));
                // Only the first need is added, and its own Excludes are not applied. In the
                // example --column-inserts is already present, so --on-conflict-do-nothing gets
                // nothing added.
                if (added.Needs.Count > 0 && !added.Needs.Any(need => flags.Contains(need)))
                {
                    flags.Add(added.Needs[0]);
                }
            }
        }
        else
        {
            // Turning a flag off re-adds nothing; presets that depended on it are handled by the
            // pass below.
            flags.Remove(flag);
        }

        // Removes any preset whose Needs are all absent; for example, unchecking --inserts drops
        // --on-conflict-do-nothing unless --column-inserts is still checked.
        var kept     = new HashSet<string>(flags.Where(other =>
            (Named(other, engine)?.Needs ?? Array.Empty<string>()).Count == 0
            || Named(other, engine)!.Needs.Any(need => flags.Contains(need))));
        var known    = lists.Select(item => item.Flag).ToList();
        // Free-text flags keep their first-seen order from chosen, with the toggled flag last;
        // Distinct stops the toggled flag appearing twice.
        var unknown  = given.Append(flag).Distinct().Where(item => !known.Contains(item) && kept.Contains(item));
        // Catalogue entries come in catalogue order, followed by the unknown ones; the example
        // yields [--column-inserts, --on-conflict-do-nothing].
        return known.Where(kept.Contains).Concat(unknown).ToList();
    }

    public static bool IsReserved(string flag, SyncEngine engine)
    {
        string[] longNames  = engine.IsMySQLFamily() ? MySQLReservedLong : PostgreSQLReservedLong;
        var shortOwns       = engine.IsMySQLFamily() ? MySQLReservedShort : PostgreSQLReservedShort;

        if (flag.StartsWith("--", StringComparison.Ordinal))
        {
            // Only the part before the first '=' is compared, so --user=root is checked as --user.
            var name    = flag.Split(new[] { '=' }, 2)[0];
            // Prefix match, so an abbreviation such as --pass matches --password; the length test
            // stops a bare "--" from matching every entry.
            return name.Length > 2 && longNames.Any(item => item.StartsWith(name, StringComparison.Ordinal));
        }

        // Short options are matched by their letter alone, so attached values count too: -Uadmin
        // is reserved for PostgreSQL. Letters are case-sensitive, and MySQL reserves both P and p.
        return flag.StartsWith("-", StringComparison.Ordinal) && flag.Length > 1 && shortOwns.Contains(flag[1]);
    }

    public static (List<string> Args, List<string> Reserved, List<string> Targets) Parse(string text, SyncEngine engine)
    {
        var          tokens    = new List<string>();
        var          current   = new System.Text.StringBuilder();
        // Holds the opening quote character while inside a quoted run; only the same character
        // closes it.
        char?        quote     = null;
        // Records that a token has started, so an empty quoted pair "" still yields an empty
        // token.
        bool         inToken   = false;

        foreach (var character in text)
        {
            if (quote is { } open)
            {
                // Quote characters themselves are never copied; the other quote kind, whitespace
                // and commas are kept literally inside quotes.
                if (character == open)
                {
                    quote = null;
                }
                else
                {
                    current.Append(character);
                }
                continue;
            }

            // Quotes can open mid-token, so a"b c" becomes the single token ab c.
            if (character is '"' or '\'')
            {
                quote   = character;
                inToken = true;
                continue;
            }

            // Commas separate tokens just like whitespace; runs of separators produce no empty
            // tokens.
            if (char.IsWhiteSpace(character) || character == ',')
            {
                if (inToken)
                {
                    tokens.Add(current.ToString());
                }
                current = new System.Text.StringBuilder();
                inToken = false;
                continue;
            }

            current.Append(character);
            inToken = true;
        }

        // An unclosed quote is not an error: everything after it becomes the last token.
        if (inToken)
        {
            tokens.Add(current.ToString());
        }

        var args        = new List<string>();
        var targets     = new List<string>();
        var valueNext   = false;
        foreach (var token in tokens)
        {
            // A lone - or -- is taken as a target, not an option, and cancels any pending value.
            if (token == "-" || token == "--")
            {
                targets.Add(token);
                valueNext = false;
                continue;
            }

            if (token.StartsWith("-", StringComparison.Ordinal))
            {
                args.Add(token);
                // A non-preset option expects the next token as its value when it is a long option
                // without '=' or a two-character short option; preset flags never take one.
                valueNext = Named(token, engine) == null
                            && (token.StartsWith("--", StringComparison.Ordinal)
                                 ? !token.Contains("=")
                                 : token.Length == 2);
                continue;
            }

            // A dash-prefixed token is never used as a value; it starts a new option instead.
            if (valueNext && args.Count > 0)
            {
                var         previous    = args[args.Count - 1];
                // Long options are joined with '=', short ones directly: --lock-wait-timeout 10s
                // becomes --lock-wait-timeout=10s and -n public becomes -npublic.
                args[args.Count - 1] = previous.StartsWith("--", StringComparison.Ordinal)
                    ? previous + "=" + token
                    : previous + token;
                valueNext   = false;
                continue;
            }

            // Anything else is a target, e.g. orders in "-n public orders".
            targets.Add(token);
        }

        // The reserved check runs after joining, so "--host db" is reported as the single entry
        // --host=db.
        var reserved    = args.Where(item => IsReserved(item, engine)).ToList();
        // Removal compares whole strings, so every copy of a reserved argument leaves Args.
        return (args.Where(item => !reserved.Contains(item)).ToList(), reserved, targets);
    }

    /// <summary>
    /// Long names that IsReserved matches by prefix for non-MySQL engines.
    /// </summary>
    static readonly string[] PostgreSQLReservedLong =
    {
        "--host", "--port", "--username", "--dbname", "--file",
        "--format", "--jobs", "--password", "--no-password",
    };

    static readonly HashSet<char> PostgreSQLReservedShort = new()
    {
        'h', 'p', 'U', 'd', 'f', 'F', 'j', 'w', 'W',
    };

    static readonly string[]     MySQLReservedLong   =
    {
        "--host", "--port", "--user", "--password", "--socket", "--protocol",
        "--result-file", "--tab", "--defaults-file", "--defaults-extra-file",
        "--defaults-group-suffix", "--no-defaults", "--login-path",
        "--skip-comments", "--compact",
    };

    static readonly HashSet<char>  MySQLReservedShort   = new() { 'h', 'P', 'u', 'p', 'S', 'r', 'T' };

    /// <summary>
    /// This order is the order Choose returns; entries with common: true are grouped at the top.
    /// </summary>
    public static readonly IReadOnlyList<SyncDumpFlag> PostgreSQL =
    [
        new SyncDumpFlag("--data-only",                            "Sync_flag_pg_data_only",                         common: true,  restores: false, excludes: new[] { "--schema-only", "--statistics", "--statistics-only" }),
        new SyncDumpFlag("--schema-only",                          "Sync_flag_pg_schema_only",                       common: true,  restores: false, excludes: new[] { "--data-only", "--statistics", "--statistics-only" }),
        new SyncDumpFlag("--inserts",                              "Sync_flag_pg_inserts",                           common: true,  restores: false, excludes: new[] { "--column-inserts" }),
        new SyncDumpFlag("--column-inserts",                       "Sync_flag_pg_column_inserts",                    common: true,  restores: false, excludes: new[] { "--inserts" }),
        new SyncDumpFlag("--no-comments",                          "Sync_flag_pg_no_comments",                       common: true,  since: 11),

        new SyncDumpFlag("--no-blobs",                             "Sync_flag_pg_no_blobs",                          common: true,  since: 10, excludes: new[] { "--blobs" }),
        new SyncDumpFlag("--blobs",                                "Sync_flag_pg_blobs",                             since: 0,  excludes: new[] { "--no-blobs" }),
        new SyncDumpFlag("--disable-dollar-quoting",               "Sync_flag_pg_disable_dollar_quoting"),
        new SyncDumpFlag("--enable-row-security",                  "Sync_flag_pg_enable_row_security"),
        new SyncDumpFlag("--load-via-partition-root",              "Sync_flag_pg_load_via_partition_root",           since: 11),
        new SyncDumpFlag("--lock-wait-timeout=30s",                "Sync_flag_pg_lock_wait_timeout_30s",             excludes: new[] { "--lock-wait-timeout=5min" }),
        new SyncDumpFlag("--lock-wait-timeout=5min",               "Sync_flag_pg_lock_wait_timeout_5min",            excludes: new[] { "--lock-wait-timeout=30s" }),
        new SyncDumpFlag("--no-policies",                          "Sync_flag_pg_no_policies",                       since: 18),
        new SyncDumpFlag("--no-publications",                      "Sync_flag_pg_no_publications",                   since: 10),
        new SyncDumpFlag("--no-security-labels",                   "Sync_flag_pg_no_security_labels"),
        new SyncDumpFlag("--no-sync",                              "Sync_flag_pg_no_sync",                           since: 10),
        new SyncDumpFlag("--no-toast-compression",                 "Sync_flag_pg_no_toast_compression",              since: 14),
        new SyncDumpFlag("--no-unlogged-table-data",               "Sync_flag_pg_no_unlogged_table_data"),
        new SyncDumpFlag("--on-conflict-do-nothing",               "Sync_flag_pg_on_conflict_do_nothing",            restores: false, since: 12, needs: new[] { "--inserts", "--column-inserts" }),
        new SyncDumpFlag("--quote-all-identifiers",                "Sync_flag_pg_quote_all_identifiers"),
        new SyncDumpFlag("--sequence-data",                        "Sync_flag_pg_sequence_data",                     since: 18),
        new SyncDumpFlag("--serializable-deferrable",              "Sync_flag_pg_serializable_deferrable"),
        new SyncDumpFlag("--statistics",                           "Sync_flag_pg_statistics",                        since: 18, restoreSince: 18, excludes: new[] { "--data-only", "--schema-only", "--statistics-only" }),
        new SyncDumpFlag("--statistics-only",                      "Sync_flag_pg_statistics_only",                   restores: false, since: 18, excludes: new[] { "--data-only", "--schema-only", "--statistics" }),
    ];

    /// <summary>
    /// Same layout for MySQL-family engines, common entries first.
    /// </summary>
    public static readonly IReadOnlyList<SyncDumpFlag> MySQL =
    [
        new SyncDumpFlag("--no-data",                              "Sync_flag_ms_no_data",                           common: true,  restores: false, excludes: new[] { "--no-create-info" }),
        new SyncDumpFlag("--no-create-info",                       "Sync_flag_ms_no_create_info",                    common: true,  restores: false, excludes: new[] { "--no-data" }),
        new SyncDumpFlag("--skip-extended-insert",                 "Sync_flag_ms_skip_extended_insert",              common: true,  restores: false),
        new SyncDumpFlag("--complete-insert",                      "Sync_flag_ms_complete_insert",                   common: true,  restores: false),
        new SyncDumpFlag("--skip-add-drop-table",                  "Sync_flag_ms_skip_add_drop_table",               common: true,  restores: false),
        new SyncDumpFlag("--insert-ignore",                        "Sync_flag_ms_insert_ignore",                     common: true,  restores: false, excludes: new[] { "--replace" }),

        new SyncDumpFlag("--add-drop-trigger",                     "Sync_flag_ms_add_drop_trigger"),
        new SyncDumpFlag("--allow-keywords",                       "Sync_flag_ms_allow_keywords"),
        new SyncDumpFlag("--compress",                             "Sync_flag_ms_compress"),
        new SyncDumpFlag("--default-character-set=utf8mb4",        "Sync_flag_ms_default_character_set"),
        new SyncDumpFlag("--max-allowed-packet=1G",                "Sync_flag_ms_max_allowed_packet"),
        new SyncDumpFlag("--no-autocommit",                        "Sync_flag_ms_no_autocommit"),
        new SyncDumpFlag("--order-by-primary",                     "Sync_flag_ms_order_by_primary"),
        new SyncDumpFlag("--replace",                              "Sync_flag_ms_replace",                           restores: false, excludes: new[] { "--insert-ignore" }),
        new SyncDumpFlag("--skip-add-locks",                       "Sync_flag_ms_skip_add_locks"),
        new SyncDumpFlag("--skip-disable-keys",                    "Sync_flag_ms_skip_disable_keys"),
        new SyncDumpFlag("--skip-dump-date",                       "Sync_flag_ms_skip_dump_date",                    restores: false),
        new SyncDumpFlag("--skip-quote-names",                     "Sync_flag_ms_skip_quote_names",                  restores: false),
        new SyncDumpFlag("--skip-set-charset",                     "Sync_flag_ms_skip_set_charset",                  restores: false),
        new SyncDumpFlag("--skip-tz-utc",                          "Sync_flag_ms_skip_tz_utc",                       restores: false),
    ];
}
